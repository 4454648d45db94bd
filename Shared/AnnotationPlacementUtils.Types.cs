/*
 * Plain mutable data records for annotation placement. An obstacle is a rectangle on U/V axes with
 * an element id and kind. A candidate is a point with a method name and a preference order. There
 * are records for a placement result and for a door's local region, and an enum of door tag
 * placement modes. Only the statistics class has behaviour: it turns its counters into
 * newline-separated report text for doors, windows or curtain-wall labels.
 */
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// The bounds are public fields with no validation, so nothing here keeps MinU at or below
    /// MaxU, or MinV at or below MaxV; any code that tests overlaps depends on whoever fills these
    /// fields.
    /// </summary>
    public class AnnotationObstacle
    {
        public double MinU;
        public double MaxU;
        public double MinV;
        public double MaxV;
        public ElementId ElementId;
        public string Kind;
        public bool IsAnnotation;
    }

    public class AnnotationCandidate
    {
        public XYZ Point;
        public string Method;
        public int PreferenceOrder;
    }

    public class AnnotationPlacementResult
    {
        public bool Success;
        public XYZ FinalPoint;
        public int CandidatesTested;
        public double FinalOverlapArea;
        public bool UsedFallback;
        public string PlacementMethod;
        public bool InsidePreferredZone;
        public int RemoteCandidatesRejected;
        public double DistanceFromOpeningFeet;
        public bool RetainedWithoutMove;
        public string DoorPlacementMode;
        public bool UsedVisibleSwingGeometry;
        public bool UsedOrientationFallback;
        public bool OutsideLocalRegionAfterPlacement;
    }

    /// <summary>
    /// Uses the same U/V bounds layout as AnnotationObstacle, plus reference points and a distance
    /// limit. None of these values are computed or checked inside this class.
    /// </summary>
    public class DoorLocalPlacementRegion
    {
        public double MinU;
        public double MaxU;
        public double MinV;
        public double MaxV;

        public XYZ OpeningCentre;
        public XYZ PreferredPoint;
        public XYZ VisibleGraphicCentre;
        public double MaximumDistance;
        public bool SwingGeometryDetected;
        public string Method;
    }

    public class AnnotationPlacementStats
    {
        public int VisibleElements;
        public int TagsCreated;
        public int ExistingRepositioned;
        /// <summary>Existing tag was already clean — left untouched.</summary>
        public int ExistingCleanRetained;
        public int DuplicatesPrevented;
        public int CleanPlacements;
        public int LeastOverlapFallbacks;
        public int FailedPlacements;
        public bool TaggingSkippedNoType;

        /// <summary>
        /// Joins the lines with "\n" rather than Environment.NewLine and adds no trailing newline.
        /// The report leaves out CleanPlacements and FailedPlacements; for example,
        /// TaggingSkippedNoType = true with 3 visible doors yields "- Doors visible: 3" ... "-
        /// Tagging skipped because no tag type: Yes".
        /// </summary>
        public string FormatDoorReport()
        {
            return "- Doors visible: " + VisibleElements
                + "\n- Door tags created: " + TagsCreated
                + "\n- Door tags repositioned: " + ExistingRepositioned
                + "\n- Existing clean tags retained: " + ExistingCleanRetained
                + "\n- Duplicate door tags prevented: " + DuplicatesPrevented
                + "\n- Fallback placements: " + LeastOverlapFallbacks
                + "\n- Tagging skipped because no tag type: "
                + (TaggingSkippedNoType ? "Yes" : "No");
        }

        public string FormatWindowReport()
        {
            return "- Windows visible: " + VisibleElements
                + "\n- Window tags created: " + TagsCreated
                + "\n- Window tags repositioned: " + ExistingRepositioned
                + "\n- Existing clean tags retained: " + ExistingCleanRetained
                + "\n- Duplicate window tags prevented: " + DuplicatesPrevented
                + "\n- Fallback placements: " + LeastOverlapFallbacks
                + "\n- Tagging skipped because no tag type: "
                + (TaggingSkippedNoType ? "Yes" : "No");
        }

        /// <summary>
        /// Unlike the door and window reports, this one has no visible-element count and no
        /// tag-type line, because curtain-wall labels are counted only by created, repositioned,
        /// retained, duplicate and fallback totals.
        /// </summary>
        public string FormatCurtainWallLabelReport()
        {
            return "- Curtain-wall text labels created: " + TagsCreated
                + "\n- Existing labels repositioned: " + ExistingRepositioned
                + "\n- Existing clean labels retained: " + ExistingCleanRetained
                + "\n- Duplicate labels prevented: " + DuplicatesPrevented
                + "\n- Fallback placements: " + LeastOverlapFallbacks;
        }
    }

    /// <summary>
    /// Uncertain is the first member, so an unassigned field or default(DoorTagPlacementMode) reads
    /// as Uncertain rather than any concrete door style.
    /// </summary>
    public enum DoorTagPlacementMode
    {
        Uncertain,
        SingleHinged,
        DoubleHinged,
        Sliding,
        Bifold,
        Garage
    }
}
