using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// The section command's helper types. The pieces spell each of them several ways; each is
    /// defined once here (FloorCandidate and FloorSelectionFilter with the wall records) and the
    /// other spellings are aliases in the pieces that use them, with the members those pieces read.
    /// </summary>
    public partial class SectionEnhancementCommand : IExternalCommand
    {
        /// <summary>The section's frame: the view origin and its right and up directions.</summary>
        internal sealed class ViewAxes
        {
            public XYZ Origin;
            public XYZ Right;
            public XYZ Up;
        }

        /// <summary>A model box projected onto the section's right (U) and up (V) axes.</summary>
        internal sealed class ProjectedBox
        {
            public double U0;
            public double U1;
            public double V0;
            public double V1;

            public double MinU { get { return U0; } }
            public double MaxU { get { return U1; } }
            public double MinV { get { return V0; } }
        }

        /// <summary>A span along the section's right axis (U), in feet; a gap keeps the reason it was made.</summary>
        internal sealed class StationInterval
        {
            public double Start;
            public double End;
            public string Reason = "";

            public double MinU { get { return Start; } set { Start = value; } }
            public double MaxU { get { return End; } set { End = value; } }
        }

        /// <summary>
        /// A wall's place along the section: its projected extent, centre and the station that
        /// bounds the slab (the inner face for the outermost walls).
        /// </summary>
        internal sealed class FoundationWallStation
        {
            public long Id;
            public double MinU;
            public double MaxU;
            public double CenterU;
            public double Station;
            public double Width;

            public long WallElementId { get { return Id; } set { Id = value; } }
            public long WallId { get { return Id; } }
            public double CenterlineU { get { return CenterU; } set { CenterU = value; } }
            public double AnchorU { get { return Station; } set { Station = value; } }
            public double ProjectedHalfHeight { get { return Width; } set { Width = value; } }
            public double InnerFaceStation { get { return Station; } }
        }

        /// <summary>One candidate wall of the build-up cutout filter and why it was used or rejected.</summary>
        internal sealed class WallStationAudit
        {
            public long WallElementId;
            public string WallTypeName = "";
            public double IntervalMinU;
            public double IntervalMaxU;
            public string IntervalSource = "";
            public bool IntersectsBuildUpVerticalZone;
            public bool IntersectsSectionPlaneStrict;
            public bool OverlapsMasterSlabInterval;
            public double MinSignedDistanceFt;
            public double MaxSignedDistanceFt;
            public double HalfProjectedThicknessFt;
            public string LocationCurveType = "";
            public string RejectReason = "";
            public bool UsedAsCutout;

            public long WallId { get { return WallElementId; } }
            public string WallType { get { return WallTypeName; } }
            public double WallStationStartFeet { get { return IntervalMinU; } }
            public double WallStationEndFeet { get { return IntervalMaxU; } }
            public string BoundarySource { get { return IntervalSource; } }
            public bool CrossesBuildUpElevation { get { return IntersectsBuildUpVerticalZone; } }
            public bool IntersectsSectionPlane { get { return IntersectsSectionPlaneStrict; } }
            public bool ShouldUseAsCutout { get { return OverlapsMasterSlabInterval; } }
        }

        /// <summary>What the section cut shows of one floor: its box, projected extent and whether the plane crosses it.</summary>
        internal sealed class SlabSegmentProbe
        {
            public long FloorId;
            public string LevelName = "";
            public double LevelElevationFt;
            public double BBoxMinZ;
            public double BBoxMaxZ;
            public double BBoxMidZ;
            public double ProjectedMin;
            public double ProjectedMax;
            public bool PlaneCrossed;
            public string Failure = "";

            public bool IsFloorSegment { get { return PlaneCrossed; } }
        }

        /// <summary>A wall that may bound a compaction bay, with its extent along the section and its kind.</summary>
        internal sealed class WallCandidate
        {
            public long Id;
            public double MinU;
            public double MaxU;
            public double CentreU;
            public double Width;
            public string Kind = "";
            public Wall Wall;
            public string ThicknessSource = "";
            public double MinSignedDistance;
            public double MaxSignedDistance;
            public string WallTypeName = "";
            public XYZ StartPoint;
            public XYZ EndPoint;
            public double MinZ;
            public double MaxZ;
            public bool IsCutBySectionSolid;

            public bool IsGroundFoundation { get { return Kind == "GroundFoundation"; } }
        }

        /// <summary>The floor a ground slab pick names: true when the candidate holds the picked element.</summary>
        internal sealed class PickedFloorMatch
        {
            public Element Picked;

            public bool Matches(FloorCandidate candidate)
            {
                return candidate != null && candidate.Floor != null && Picked != null && candidate.Floor.Id == Picked.Id;
            }
        }
    }
}
