/*
 * Holds the partial command's tuning lengths (in feet) and the data types that its dimensioning
 * steps pass between them: per-side results, facade stations and runs, opening candidates,
 * reference stations, wall-chain faces and opening-chain edges. It also holds read-only diagnostic
 * helpers that explain near-zero segments in a finished opening dimension chain.
 * AppendWindowZeroSegmentInvestigationV5 first dumps each window candidate, then each chain
 * reference, then every adjacent pair. For pairs closer than 1 mm it uses the edge classifier,
 * stable-reference comparison and the frame-plus-opening test to name a likely cause. These
 * helpers only read the document and append text to a StringBuilder; they never write to the
 * model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        private static readonly double ParallelDotMin = 0.98;
        /// <summary>
        /// Values ending in Ft are feet and most are whole millimetres converted at 304.8 mm per
        /// foot: 1.6404199475065617 ft is 500 mm, 0.9842519685039369 ft is 300 mm,
        /// 1.1482939632545932 ft is 350 mm and 0.016404199475065617 ft is 5 mm.
        /// </summary>
        private static readonly double SideRangeToleranceFt = 1.6404199475065617;
        private static readonly double SameDepthTolFt = 0.9842519685039369;
        private static readonly double JambSearchTolFt = 1.1482939632545932;
        private static readonly double JambClusterTolFt = 0.016404199475065617;
        private static readonly double EdgeDedupTolFt = 0.016404199475065617;
        /// <summary>
        /// 0.16404199475065617 ft is 50 mm and 0.32808398950131235 ft is 100 mm; the
        /// 1.3123359580052494 ft values below are 400 mm and 0.08202099737532809 ft is 25 mm.
        /// </summary>
        private static readonly double MinOpeningWidthFt = 0.16404199475065617;
        private static readonly double VerticalEdgeMinLengthFt = 0.32808398950131235;
        private static readonly double VerticalEdgeDotMin = 0.98;
        private static readonly double DoorExactStationTolFt = 1.6404199475065617;
        private static readonly double DoorExactWidthOverApproxTolFt = 1.6404199475065617;
        private static readonly double CurtainExactStationTolFt = 1.3123359580052494;
        private static readonly double CurtainExactWidthDiffTolFt = 1.6404199475065617;
        private static readonly double CurtainAuthoritativeStationTolFt = 0.08202099737532809;
        private static readonly double CurtainAuthoritativeWidthTolFt = 0.16404199475065617;
        private static readonly double AdjacentSearchTolFt = 1.3123359580052494;
        private static readonly double WallEndFaceNormalDotMin = 0.95;
        /// <summary>
        /// 1.9685039370078738 ft is 600 mm, 0.49212598425196846 ft is 150 mm and 4.921259842519685
        /// ft is 1500 mm.
        /// </summary>
        private static readonly double LaunchOpeningOffsetFt = 1.9685039370078738;
        /// <summary>
        /// Static readonly fields are initialised in textual order, so LaunchOpeningOffsetFt must
        /// stay declared above this line; moved below it, this field would copy 0.0 instead of 600
        /// mm.
        /// </summary>
        private static readonly double OpeningOffsetFtV5 = LaunchOpeningOffsetFt;
        /// <summary>
        /// Unlike its neighbours this is a plain foot value, 0.2 ft, which is 60.96 mm rather than
        /// a round millimetre figure.
        /// </summary>
        private static readonly double MarkerHalfLengthFt = 0.2;
        private static readonly double FacadeStationDedupTolFt = 0.016404199475065617;
        private static readonly double FacadeJunctionDupTolFt = 0.16404199475065617;
        private static readonly double FacadeConnectivityTolFt = 0.9842519685039369;
        private static readonly double FacadeMinFragmentLengthFt = 0.49212598425196846;
        private static readonly double StairProximityTolFtV5 = 4.921259842519685;

        // ─── Per-side result container ──────────────────────────────

        public class SideDimensionResultV5
        {
            /// <summary>
            /// Collects the outcome of one side's run: success flags with matching per-kind counts,
            /// the created dimension ids, the overall station span and any failure text.
            /// </summary>
            public string SideName;
            public bool Success;
            public bool OpeningDimensionCreated;
            public bool WallChainCreated;
            public bool OverallCreated;
            public int OpeningDimensionsCreated;
            public int WallChainDimensionsCreated;
            public int OverallDimensionsCreated;
            public int VisibleOpeningCount;
            public int OpeningReferenceCount;
            public int MarkerFallbacksUsed;
            public double OverallStartStation;
            public double OverallEndStation;
            public string FailureReason;
            public ElementId OpeningDimensionId;
            public ElementId WallChainDimensionId;
            public ElementId OverallDimensionId;
            /// <summary>
            /// Both id lists start empty rather than null, so callers can add to or count them on a
            /// freshly built result.
            /// </summary>
            public List<ElementId> MarkerIds = new List<ElementId>();
            public List<long> ChainWallIds = new List<long>();
            public List<long> OpeningWallIds = new List<long>();
            public Reference OpeningFacadeStartMarkerReference;
            public double OpeningFacadeStartStation;
            /// <summary>
            /// The facade marker ids start as InvalidElementId, while the dimension ids above start
            /// as null; checks for "not created" must match the field they test.
            /// </summary>
            public ElementId OpeningFacadeStartMarkerId = ElementId.InvalidElementId;
            public Reference OpeningFacadeEndMarkerReference;
            public double OpeningFacadeEndStation;
            public ElementId OpeningFacadeEndMarkerId = ElementId.InvalidElementId;
            /// <summary>
            /// The station axis and outward direction are stored with the result so later steps can
            /// measure stations in the same frame this side used.
            /// </summary>
            public Autodesk.Revit.DB.XYZ StationAxis;
            public Autodesk.Revit.DB.XYZ OutwardDirection;
        }

        public class AutoFacadeStationV5
        {
            /// <summary>
            /// One candidate station on a facade run: the wall that supplies it, its reference and
            /// plan point, its station along the axis, its depth, plus a method label and rank.
            /// </summary>
            public Wall SourceWall;
            public Reference Reference;
            public Autodesk.Revit.DB.XYZ Point;
            public double Station;
            public double Depth;
            public string Method;
            public int Rank;
            public double StartExtra;
            public double EndExtra;
            /// <summary>
            /// Wall is an alias for SourceWall with the same storage, so setting either one changes
            /// both.
            /// </summary>
            public Wall Wall { get { return SourceWall; } set { SourceWall = value; } }
        }

        public class AutoFacadeRunV5
        {
            /// <summary>
            /// One side's facade run: its axis and outward direction, the source walls, the ordered
            /// stations and the chosen start and end references. IsValid and FailureReason report
            /// whether a usable run was found.
            /// </summary>
            public string SideName;
            public Autodesk.Revit.DB.XYZ StationAxis;
            public Autodesk.Revit.DB.XYZ OutwardDirection;
            public List<Wall> SourceWalls = new List<Wall>();
            public List<AutoFacadeStationV5> Stations = new List<AutoFacadeStationV5>();
            public Reference StartReference;
            public Reference EndReference;
            public double StartStation;
            public double EndStation;
            public bool IsValid;
            public string FailureReason;
        }
        // ─── West approved facade extent ───

        public class WestApprovedFacadeExtent
        {
            /// <summary>
            /// An exterior interval plus the terminal wall and the start and end stations and
            /// references that bound it, carried together as one record.
            /// </summary>
            public double ApprovedExteriorIntervalStart;
            public double ApprovedExteriorIntervalEnd;
            public long ApprovedTerminalWallId;
            public Autodesk.Revit.DB.Wall ApprovedTerminalWall;
            public double ApprovedStartStation;
            public double ApprovedEndStation;
            public Reference ApprovedStartReference;
            public Reference ApprovedEndReference;
        }

        public class FullStackV5Logger
        {
            /// <summary>
            /// Wraps a StringBuilder with the path it is flushed to.
            /// </summary>
            private readonly System.Text.StringBuilder _sb;
            private readonly string _path;
            public FullStackV5Logger(System.Text.StringBuilder sb, string path)
            {
                // A null builder is replaced, so Builder and AppendLine always have a buffer to
                // use; the path is kept as given, even if null.
                _sb = sb ?? new System.Text.StringBuilder();
                _path = path;
            }
            public System.Text.StringBuilder Builder { get { return _sb; } }
            public string Path { get { return _path; } }
            /// <summary>
            /// A null line is written as an empty line rather than being passed on as null.
            /// </summary>
            public void AppendLine(string line) { _sb.AppendLine(line ?? string.Empty); }
            /// <summary>
            /// Hands the whole buffer and the stored path to FlushDiagnosticFileV5; the buffer is
            /// not cleared here, so a later Flush passes the earlier text again.
            /// </summary>
            public void Flush() { FlushDiagnosticFileV5(_path, _sb); }
        }

        private class OpeningCandidateV5
        {
            /// <summary>
            /// Working record for one door, window or curtain opening as it moves through
            /// discovery, reference resolution and acceptance. It holds approximate, exact,
            /// authoritative, curtain and constraint station pairs alongside the references and
            /// diagnostic text gathered on the way.
            /// </summary>
            public ElementId OpeningId;
            public ElementId HostWallId;
            public string CategoryName;
            /// <summary>
            /// Start and end stations are measured along the side's axis; the diagnostics take End
            /// minus Start as the opening width.
            /// </summary>
            public double StartStation;
            public double EndStation;
            public double StartDepth;
            public double EndDepth;
            public Autodesk.Revit.DB.XYZ StartPoint;
            public Autodesk.Revit.DB.XYZ EndPoint;
            public Autodesk.Revit.DB.XYZ StartProjectedPoint;
            public Autodesk.Revit.DB.XYZ EndProjectedPoint;
            public Reference StartReference;
            public Reference EndReference;
            public bool IsVisible;
            public bool HasReferences;
            public string StartSource;
            public string EndSource;
            public string ReferenceMethod;
            public string RejectionReason;
            public int StartEdgeCount;
            public int EndEdgeCount;
            public bool UsedExactGeometry;
            public bool UsedMarkerFallback;
            /// <summary>
            /// The authoritative stations are compared with StartStation and EndStation in the
            /// window diagnostic to show how far family geometry widens the opening.
            /// </summary>
            public Autodesk.Revit.DB.XYZ AuthoritativeStartPoint;
            public Autodesk.Revit.DB.XYZ AuthoritativeEndPoint;
            public double AuthoritativeStartStation;
            public double AuthoritativeEndStation;
            public Autodesk.Revit.DB.XYZ FacingOrientation;
            public Autodesk.Revit.DB.XYZ HandOrientation;
            public bool IsCurtainWall;
            public string FamilyName;
            public string TypeName;
            public bool IsFlipped;
            public double ApproxStartStation;
            public double ApproxEndStation;
            public bool IsRejected;
            public string DiagnosticNote;
            public long StartReferenceElementId;
            public long EndReferenceElementId;

            public string DiscoverySource;
            public int ClearSampleCount;
            public int BlockedSampleCount;
            public string FailureReason;
            public bool IsResolved;
            public string ResolutionWarning;
            public bool IsSupportMarker;
            public bool UsesFallbackReference;
            public Autodesk.Revit.DB.XYZ MarkerStartPoint;
            public Autodesk.Revit.DB.XYZ MarkerEndPoint;
            public bool HasCurtainStations;
            public double CurtainStartStation;
            public double CurtainEndStation;
            public Autodesk.Revit.DB.XYZ CurtainStartPoint;
            public Autodesk.Revit.DB.XYZ CurtainEndPoint;
            public bool HasConstraintStations;
            public double ConstraintStartStation;
            public double ConstraintEndStation;
            public bool CurtainAuthoritativeMeasurement;
            public bool ResolvedStationsValid;
            public double ResolvedStationMinFt;
            public double ResolvedStationMaxFt;
            public string AttemptedReferenceMethod;
            public string FinalReferenceMethod;
            public bool ReferencePairAccepted;
            public string ReferencePairRejectedReason;
            public string ReferenceAttemptLogEntry;
            public bool HasPermanentReference;
            public bool StartIsVerticalBoundaryEdgeFace;
            public bool EndIsVerticalBoundaryEdgeFace;
            /// <summary>
            /// Typed as object, so any code reading it has to cast it back to the type that was
            /// stored.
            /// </summary>
            public object RefInfo;
            public long CurtainStartFallbackWallId;
            public long CurtainEndFallbackWallId;

            // The reference pair found for an opening (exact faces, family references or markers)
            // lives in StartReference/EndReference, StartStation/EndStation and
            // StartPoint/EndPoint, which the opening chain reads.
        }

        private class ReferenceStationV5
        {
            /// <summary>
            /// A reference together with its plan point and its station along the side axis.
            /// </summary>
            public Reference Reference;
            public Autodesk.Revit.DB.XYZ Point;
            public double Station;
        }

        private class FaceCandidateV5
        {
            /// <summary>
            /// A planar face found in element geometry, with the transform that places it and its
            /// reference. Station and depth give its position along and across the side axis;
            /// length, area and vertical overlap describe its size.
            /// </summary>
            public PlanarFace Face;
            public Transform Transform;
            public Reference Reference;
            public double Station;
            public double Depth;
            public double Length;
            public double Area;
            public double VerticalOverlap;
        }

        /// <summary>
        /// One wall face of the wall-to-wall chain: its reference, its plan point and its station
        /// along the side axis.
        /// </summary>
        private class WallChainFaceV5
        {
            public Reference Reference;
            public Autodesk.Revit.DB.XYZ Point;
            public double Station;
        }

        private class OpeningEdgeV5
        {
            /// <summary>
            /// One reference in the opening dimension chain together with its station and the flags
            /// that record where it came from. The zero-segment diagnostics read these flags to
            /// explain near-coincident neighbours.
            /// </summary>
            public Reference Reference;
            public double Station;
            public Autodesk.Revit.DB.XYZ Point;
            /// <summary>
            /// The opening or element the edge was derived from; two edges with the same source are
            /// candidates for a duplicate-marker or frame-plus-opening cause.
            /// </summary>
            public ElementId SourceElementId;
            public string SourceCategory;
            public string Role;
            public bool IsExact;
            public bool FromMarker;
            public bool IsFacadeTerminal;
            public bool IsOpeningJamb;
            public bool IsStart;
        }

        /// <summary>
        /// Selection filter that admits elements only when they are walls.
        /// </summary>
        private class WallSelectionFilterV5 : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Wall;
            }

            public bool AllowReference(Reference reference, Autodesk.Revit.DB.XYZ position)
            {
                // Every reference is accepted, so for reference picks only the wall test in
                // AllowElement limits what can be chosen.
                return true;
            }
        }

        /// <summary>
        /// Appends a three-part report on the opening chain: accepted window candidates, every
        /// final chain reference, then each adjacent segment with a cause for the near-zero ones.
        /// </summary>
        private static void AppendWindowZeroSegmentInvestigationV5(
            Document doc,
            List<OpeningEdgeV5> chain,
            List<OpeningCandidateV5> candidates,
            System.Text.StringBuilder diagnosticLog)
        {
            // Nothing is written when there is no log or no chain, or when the chain has fewer
            // than two references, because no segment could exist.
            if (diagnosticLog == null || chain == null || chain.Count < 2)
                return;

            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("WINDOW ZERO SEGMENT INVESTIGATION");
            diagnosticLog.AppendLine("---------------------------------");
            // These two lines are fixed text written on every run, not values computed from the
            // model.
            diagnosticLog.AppendLine("ProductionGeometryChanged=no");
            diagnosticLog.AppendLine("OpeningEngineUnchanged=yes");

            if (candidates != null)
            {
                for (int ci = 0; ci < candidates.Count; ci++)
                {
                    var c = candidates[ci];
                    if (c == null || c.OpeningId == null) continue;
                    // A candidate counts as a window if its stored category name is "Window" in
                    // any case, or, failing that, if its element's category is OST_Windows;
                    // everything else is skipped.
                    if (!string.Equals(c.CategoryName, "Window", StringComparison.OrdinalIgnoreCase) &&
                        !IsWindowElementV5(doc, c.OpeningId))
                        continue;
                    AppendAcceptedWindowCandidateDiagV5(doc, c, diagnosticLog);
                }
            }

            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("FINAL OPENING DIMENSION REFERENCES");
            diagnosticLog.AppendLine("----------------------------------");
            int zeroSegmentCount = 0;
            for (int ri = 0; ri < chain.Count; ri++)
            {
                var e = chain[ri];
                long refId = 0;
                string stable = "";
                if (e != null && e.Reference != null && doc != null)
                {
                    // If reading the element id throws, the report shows 0 rather than stopping
                    // the whole dump.
                    try { refId = GalroLiaElementIdCompat.GetValue(e.Reference.ElementId); } catch { refId = 0; }
                    stable = StableRefV5(doc, e.Reference) ?? "";
                }
                string kind = ClassifyOpeningEdgeSourceKindV5(doc, e);
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("ReferenceIndex=" + ri.ToString());
                diagnosticLog.AppendLine("ReferenceElementId=" + refId.ToString());
                diagnosticLog.AppendLine("StableRepresentation=" + stable);
                diagnosticLog.AppendLine("StationMm=" + (e != null ? FtToMmV5(e.Station).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : ""));
                diagnosticLog.AppendLine("Role=" + (e != null ? (e.Role ?? "") : ""));
                // A window id is printed only when the edge's source category is "Window"; every
                // other source, and a null edge, prints 0.
                diagnosticLog.AppendLine("SourceWindowId=" + (e != null && e.SourceElementId != null && string.Equals(e.SourceCategory, "Window", StringComparison.OrdinalIgnoreCase) ? GalroLiaElementIdCompat.GetValue(e.SourceElementId).ToString() : "0"));
                diagnosticLog.AppendLine("SourceKind=" + kind);
                diagnosticLog.AppendLine("IsFacadeTerminal=" + (e != null && e.IsFacadeTerminal ? "yes" : "no"));
                diagnosticLog.AppendLine("FromMarker=" + (e != null && e.FromMarker ? "yes" : "no"));
            }

            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("OPENING ADJACENT SEGMENTS");
            diagnosticLog.AppendLine("------------------------");
            // Segments are consecutive pairs, so a chain of n references gives n−1 segments.
            for (int si = 0; si + 1 < chain.Count; si++)
            {
                var a = chain[si];
                var b = chain[si + 1];
                // Length is the station difference converted to millimetres; a null edge on either
                // side gives 0 and so is always reported as coincident.
                double segLen = FtToMmV5(a != null && b != null ? (b.Station - a.Station) : 0.0);
                // Example: stations 3.000 ft and 3.002 ft differ by 0.002 ft, which is 0.6096 mm,
                // within the 1 mm limit, so the pair is counted as a zero segment.
                bool isZero = Math.Abs(segLen) <= 1.0;
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("SegmentIndex=" + si.ToString());
                diagnosticLog.AppendLine("SegmentLengthMm=" + segLen.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                diagnosticLog.AppendLine("CoincidentWithin1mm=" + (isZero ? "yes" : "no"));

                if (!isZero) continue;
                zeroSegmentCount++;
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("ZERO/NEAR-ZERO OPENING SEGMENT");
                diagnosticLog.AppendLine("------------------------------");
                AppendEdgeSnapshotV5(doc, diagnosticLog, "A", a);
                AppendEdgeSnapshotV5(doc, diagnosticLog, "B", b);

                bool framePlusOpening = IsFramePlusOpeningPairV5(doc, a, b);
                // Duplicate marker needs both edges from markers with the same source element;
                // IsFramePlusOpeningPairV5 requires that not both are markers, so these two flags
                // cannot both be true.
                bool duplicateMarker = a != null && b != null && a.FromMarker && b.FromMarker &&
                    a.SourceElementId != null && b.SourceElementId != null &&
                    a.SourceElementId == b.SourceElementId;
                // True when one edge is a facade terminal and the other is an opening jamb, in
                // either order.
                bool facadeCoincident = ((a != null && a.IsFacadeTerminal && b != null && b.IsOpeningJamb) || (b != null && b.IsFacadeTerminal && a != null && a.IsOpeningJamb));
                bool sameStable = SameStableReferenceV5(doc, a, b);

                // The cause is chosen by priority: same stable reference, then duplicate marker,
                // then frame plus opening, then facade coincidence; if none holds it stays
                // Unknown.
                string cause = "Unknown";
                if (sameStable) cause = "SameStableReferenceTwice";
                else if (duplicateMarker) cause = "DuplicateOpeningMarker";
                else if (framePlusOpening) cause = "FramePlusOpeningReference";
                else if (facadeCoincident) cause = "FacadeTerminalCoincidentWithOpening";

                // Each flag is printed on its own, so more than one can read yes while ZeroCause
                // names only the highest-priority one.
                diagnosticLog.AppendLine("ZeroCausedByFramePlusOpeningReference=" + (framePlusOpening ? "yes" : "no"));
                diagnosticLog.AppendLine("ZeroCausedByDuplicateOpeningMarker=" + (duplicateMarker ? "yes" : "no"));
                diagnosticLog.AppendLine("ZeroCausedByFacadeTerminalCoincidentWithOpening=" + (facadeCoincident ? "yes" : "no"));
                diagnosticLog.AppendLine("ZeroCausedBySameStableReferenceTwice=" + (sameStable ? "yes" : "no"));
                diagnosticLog.AppendLine("ZeroCause=" + cause);
            }

            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("WindowZeroSegmentsFound=" + zeroSegmentCount.ToString());
        }

        /// <summary>
        /// Writes one window candidate's mark, instance, type and rough widths, and compares its
        /// family-geometry width with its authoritative width, all in millimetres.
        /// </summary>
        private static void AppendAcceptedWindowCandidateDiagV5(Document doc, OpeningCandidateV5 c, System.Text.StringBuilder log)
        {
            // OpeningId is read without a null check; the only caller shown skips candidates whose
            // OpeningId is null.
            if (c == null || log == null) return;
            long id = GalroLiaElementIdCompat.GetValue(c.OpeningId);
            long hostId = c.HostWallId != null ? GalroLiaElementIdCompat.GetValue(c.HostWallId) : 0;

            string mark = "";
            double instW = 0, typeW = 0, roughW = 0;
            // With no document or a non-family element, mark stays empty and all three widths stay
            // 0.
            FamilyInstance fi = doc != null ? doc.GetElement(c.OpeningId) as FamilyInstance : null;
            if (fi != null)
            {
                // Each parameter read has its own try, so a failure leaves only that value at its
                // default and the reads after it still run.
                try
                {
                    Parameter pM = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    mark = pM != null ? (pM.AsString() ?? "") : "";
                }
                catch { }
                try
                {
                    Parameter pW = fi.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM);
                    // Revit stores lengths in feet; multiplying by 304.8 gives millimetres.
                    if (pW != null && pW.HasValue) instW = pW.AsDouble() * 304.8;
                }
                catch { }
                try
                {
                    ElementType et = doc.GetElement(fi.GetTypeId()) as ElementType;
                    if (et != null)
                    {
                        Parameter pTW = et.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM);
                        if (pTW != null && pTW.HasValue) typeW = pTW.AsDouble() * 304.8;
                        // The rough width is looked up by parameter name on the type only, so an
                        // instance-level value or a differently named parameter leaves it at 0.
                        Parameter rp = et.LookupParameter("Rough Width");
                        if (rp != null && rp.HasValue) roughW = rp.AsDouble() * 304.8;
                    }
                }
                catch { }
            }

            double geoStart = FtToMmV5(c.StartStation);
            double geoEnd = FtToMmV5(c.EndStation);
            double geoW = geoEnd - geoStart;
            double authStart = FtToMmV5(c.AuthoritativeStartStation);
            double authEnd = FtToMmV5(c.AuthoritativeEndStation);
            double authW = authEnd - authStart;
            // Inflation compares absolute widths: geometry 950 mm against authoritative 900 mm
            // gives 50 mm, and a negative value means the geometry span is narrower.
            double delta = Math.Abs(geoW) - Math.Abs(authW);
            // Reported as rejected only when a method is recorded, its name does not contain
            // "frame" in any case, and the widths differ by more than 1 mm.
            bool frameRejected = !string.IsNullOrEmpty(c.ReferenceMethod) &&
                c.ReferenceMethod.IndexOf("frame", StringComparison.OrdinalIgnoreCase) < 0 &&
                Math.Abs(delta) > 1.0;

            log.AppendLine();
            log.AppendLine("WindowId=" + id.ToString());
            log.AppendLine("HostWallId=" + hostId.ToString());
            log.AppendLine("WindowMark=" + mark);
            log.AppendLine("InstanceWidthMm=" + instW.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            log.AppendLine("TypeWidthMm=" + typeW.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            log.AppendLine("RoughOpeningWidthMm=" + roughW.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            log.AppendLine("FamilyGeometryStartMm=" + geoStart.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            log.AppendLine("FamilyGeometryEndMm=" + geoEnd.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            log.AppendLine("FamilyGeometryWidthMm=" + geoW.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            log.AppendLine("AuthoritativeStartMm=" + authStart.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            log.AppendLine("AuthoritativeEndMm=" + authEnd.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            log.AppendLine("AuthoritativeWidthMm=" + authW.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            log.AppendLine("FrameInflationMm=" + delta.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            log.AppendLine("FrameGeometryRejected=" + (frameRejected ? "yes" : "no"));
            // Start and end both print the same single ReferenceMethod, because the candidate
            // stores one method for the pair.
            log.AppendLine("FinalReferenceMethodStart=" + c.ReferenceMethod);
            log.AppendLine("FinalReferenceMethodEnd=" + c.ReferenceMethod);
        }

        private static bool IsWindowElementV5(Document doc, ElementId id)
        {
            if (doc == null || id == null) return false;
            Element el = doc.GetElement(id);
            if (el == null || el.Category == null) return false;
            // Compares the category id's numeric value with the OST_Windows enum cast to long.
            return el.Category != null && GalroLiaElementIdCompat.GetValue(el.Category.Id) == (long)BuiltInCategory.OST_Windows;
        }

        /// <summary>
        /// Labels where an edge came from. The flags take priority in order: facade terminal, then
        /// marker, then the referenced element's class, then the jamb flag.
        /// </summary>
        private static string ClassifyOpeningEdgeSourceKindV5(Document doc, OpeningEdgeV5 e)
        {
            if (e == null) return "Unknown";
            if (e.IsFacadeTerminal) return "FacadeTerminal";
            if (e.FromMarker) return "OpeningMarker";
            if (e.Reference != null && doc != null)
            {
                Element el = doc.GetElement(e.Reference.ElementId);
                // A reference on a detail curve counts as a marker even when FromMarker is false.
                if (el is DetailCurve) return "OpeningMarker";
                if (el is Wall) return "HostFace";
                // Any family instance reference is labelled a physical jamb, whatever part of the
                // family the reference points to.
                if (el is FamilyInstance)
                {
                    return "PhysicalJamb";
                }
            }
            if (e.IsOpeningJamb) return "PhysicalJamb";
            return "Unknown";
        }

        /// <summary>
        /// Writes one edge under keys prefixed "EdgeA." or "EdgeB.", using the same fields as the
        /// full reference list so the two can be compared.
        /// </summary>
        private static void AppendEdgeSnapshotV5(Document doc, System.Text.StringBuilder log, string label, OpeningEdgeV5 e)
        {
            long refId = 0;
            string stable = "";
            if (e != null && e.Reference != null && doc != null)
            {
                try { refId = GalroLiaElementIdCompat.GetValue(e.Reference.ElementId); } catch { refId = 0; }
                stable = StableRefV5(doc, e.Reference) ?? "";
            }
            log.AppendLine("Edge" + label + ".Role=" + (e != null ? (e.Role ?? "") : ""));
            log.AppendLine("Edge" + label + ".StationMm=" + (e != null ? FtToMmV5(e.Station).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : ""));
            log.AppendLine("Edge" + label + ".ReferenceElementId=" + refId.ToString());
            log.AppendLine("Edge" + label + ".StableRepresentation=" + stable);
            log.AppendLine("Edge" + label + ".SourceElementId=" + (e != null && e.SourceElementId != null ? GalroLiaElementIdCompat.GetValue(e.SourceElementId).ToString() : "0"));
            log.AppendLine("Edge" + label + ".FromMarker=" + (e != null && e.FromMarker ? "yes" : "no"));
            log.AppendLine("Edge" + label + ".IsFacadeTerminal=" + (e != null && e.IsFacadeTerminal ? "yes" : "no"));
            log.AppendLine("Edge" + label + ".SourceKind=" + ClassifyOpeningEdgeSourceKindV5(doc, e));
        }

        /// <summary>
        /// Two edges match only when both stable strings are non-empty and equal by ordinal
        /// comparison. References that cannot be turned into a string are never reported as the
        /// same.
        /// </summary>
        private static bool SameStableReferenceV5(Document doc, OpeningEdgeV5 a, OpeningEdgeV5 b)
        {
            if (a == null || b == null || a.Reference == null || b.Reference == null) return false;
            string sa = StableRefV5(doc, a.Reference) ?? "";
            string sb = StableRefV5(doc, b.Reference) ?? "";
            if (string.IsNullOrEmpty(sa) || string.IsNullOrEmpty(sb)) return false;
            return string.Equals(sa, sb, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when two edges share a source element, exactly one is marked FromMarker, and their
        /// classified kinds pair an opening marker with a jamb, frame or host face.
        /// </summary>
        private static bool IsFramePlusOpeningPairV5(Document doc, OpeningEdgeV5 a, OpeningEdgeV5 b)
        {
            if (a == null || b == null) return false;
            if (a.SourceElementId == null || b.SourceElementId == null) return false;
            if (a.SourceElementId != b.SourceElementId) return false;
            bool oneFromMarker = a.FromMarker || b.FromMarker;
            // Combined with the check above, this allows exactly one marker edge: both false fails
            // the first, both true fails this one.
            bool otherFromPhysical = !(a.FromMarker && b.FromMarker);
            if (!oneFromMarker || !otherFromPhysical) return false;
            string kindA = ClassifyOpeningEdgeSourceKindV5(doc, a);
            string kindB = ClassifyOpeningEdgeSourceKindV5(doc, b);
            // Example: a marker edge and a family-instance jamb edge from the same window classify
            // as OpeningMarker and PhysicalJamb, so the pair counts.
            return (kindA == "OpeningMarker" && (kindB == "PhysicalJamb" || kindB == "FamilyFrame" || kindB == "HostFace")) ||
                   (kindB == "OpeningMarker" && (kindA == "PhysicalJamb" || kindA == "FamilyFrame" || kindA == "HostFace"));
        }
    }
}
