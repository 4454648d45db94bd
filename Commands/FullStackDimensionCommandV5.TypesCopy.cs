/*
 * Supports dimensioning work with diagnostic helpers, shared tuning constants and the plain data
 * classes the command's other parts pass between each other. V5LogEdge writes one WorkingEdge as
 * key=value lines into a StringBuilder. The two comparison helpers decide whether two working
 * edges point at the same geometry or form a marker/physical pair on one host. The result,
 * facade-run and candidate classes carry stations, references and element ids between steps.
 * FullStackV5Logger buffers log text and writes it out on Flush. WallSelectionFilter limits
 * interactive picking to walls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        #region Diagnostics helpers for door/window tuning

        /// <summary>
        /// Writes eight lines, each prefixed with "Edge" plus the given name, so several edges can
        /// share one log without their keys clashing. When the edge is null, most lines log empty,
        /// 0 or "no" instead of reading members. The edge is still passed as is to V5 for the
        /// SourceKind line.
        /// </summary>
        private static void V5LogEdge(Document doc, StringBuilder sb, string name, WorkingEdge edge)
        {
            // These defaults are what gets logged when the edge, its reference or the document is
            // missing, so every key always appears.
            long referenceElementId = 0;
            string stableRepresentation = "";

            if (edge != null && edge.Reference != null && doc != null)
            {
                // An exception while reading the id is swallowed so the rest of the edge still
                // gets logged, and the id stays 0.
                try { referenceElementId = GalroLiaElementIdCompat.GetValue(edge.Reference.ElementId); }
                catch { }

                // A null stable representation is logged as an empty value rather than the text
                // "null".
                stableRepresentation = GetV5ReferenceStableRepresentation(doc, edge.Reference) ?? "";
            }

            sb.AppendLine("Edge" + name + ".Role=" + ((edge == null) ? "" : edge.Role ?? ""));
            // Invariant culture keeps the decimal separator as '.', whatever the user's locale.
            // The format keeps at most three decimals, so a value of 1234.56789 is logged as
            // 1234.568 and 1200 as 1200.
            sb.AppendLine("Edge" + name + ".StationMm=" + (edge != null ? V5E(edge.Station).ToString("0.###", CultureInfo.InvariantCulture) : ""));
            sb.AppendLine("Edge" + name + ".ReferenceElementId=" + referenceElementId);
            sb.AppendLine("Edge" + name + ".StableRepresentation=" + stableRepresentation);
            // A null source id is logged as "0", matching the default used for the reference
            // element id.
            sb.AppendLine("Edge" + name + ".SourceElementId=" + ((edge != null && edge.SourceElementId != null) ? GalroLiaElementIdCompat.GetValue(edge.SourceElementId).ToString() : "0"));
            sb.AppendLine("Edge" + name + ".FromMarker=" + ((edge != null && edge.FromMarker) ? "yes" : "no"));
            sb.AppendLine("Edge" + name + ".IsFacadeTerminal=" + ((edge != null && edge.IsFacadeTerminal) ? "yes" : "no"));
            sb.AppendLine("Edge" + name + ".SourceKind=" + V5(doc, edge));
        }

        /// <summary>
        /// Compares the references' stable representation strings instead of the Reference objects
        /// themselves. This lets two separately obtained references to the same geometry count as
        /// equal. Any null edge or reference gives false.
        /// </summary>
        private static bool V5SameStableReference(Document doc, WorkingEdge a, WorkingEdge b)
        {
            if (a == null || b == null || a.Reference == null || b.Reference == null)
                return false;

            string aStable = GetV5ReferenceStableRepresentation(doc, a.Reference) ?? "";
            string bStable = GetV5ReferenceStableRepresentation(doc, b.Reference) ?? "";

            // An empty string means the representation could not be obtained. Rejecting it stops
            // two unknown references from matching each other.
            if (string.IsNullOrEmpty(aStable) || string.IsNullOrEmpty(bStable))
                return false;

            // Ordinal comparison, so the strings must match exactly, including case.
            return string.Equals(aStable, bStable, StringComparison.Ordinal);
        }

        /// <summary>
        /// True only when both edges have the same non-null source element, exactly one of them has
        /// FromMarker set, and one kind is "OpeningMarker" while the other is "PhysicalJamb",
        /// "FamilyFrame" or "HostFace".
        /// </summary>
        private static bool V5SameHostMarkerRole(Document doc, WorkingEdge a, WorkingEdge b)
        {
            if (a == null || b == null)
                return false;

            if (a.SourceElementId == null || b.SourceElementId == null)
                return false;

            if (a.SourceElementId != b.SourceElementId)
                return false;

            bool aMarker = a.FromMarker;
            bool bMarker = b.FromMarker;

            // Two markers, or two non-markers, from one host are never a pair, so false is
            // returned before the kinds are computed.
            if (aMarker == bMarker)
                return false;

            string aKind = V5(doc, a);
            string bKind = V5(doc, b);

            // The check is written both ways so the result does not depend on argument order. The
            // kind strings are tested separately from the FromMarker flags, so both conditions
            // must hold.
            bool markerPair =
                (aKind == "OpeningMarker" &&
                    (bKind == "PhysicalJamb" ||
                     bKind == "FamilyFrame" ||
                     bKind == "HostFace")) ||

                (bKind == "OpeningMarker" &&
                    (aKind == "PhysicalJamb" ||
                     aKind == "FamilyFrame" ||
                     aKind == "HostFace"));

            return markerPair;
        }

        #endregion

        private static readonly double RefVisibleWallMinApan = 0.98;
        private static readonly double RefJambCapThickness = 1.6404199475065617;
        private static readonly double RefFramingDepth = 0.9842519685039369;
        private static readonly double EXTERIOR_HORIZONTAL_SIDE_OVERALL_LABEL_INSET = 1.1482939632545932;
        private static readonly double BOX_EdgeY = 0.016404199475065617;
        private static readonly double BOX_EdgeX = 0.016404199475065617;
        private static readonly double JUMP_DistW = 0.16404199475065617;
        private static readonly double JUMP_StudZoneD = 0.32808398950131235;
        private static readonly double SelectionD = 0.98;
        private static readonly double OpeningTextHeight = 1.6404199475065617;
        private static readonly double OpeningTextOffset = 1.6404199475065617;
        private static readonly double PromptJoinWidth = 1.3123359580052494;
        private static readonly double CalloutBoxBottomHeight = 1.6404199475065617;
        private static readonly double WallFaceVerticalNubBottomOffset = 0.16404199475065617;
        private static readonly double WallFaceMinExposure = 0.08202099737532809;
        private static readonly double HorizontalStep = 1.3123359580052494;
        private static readonly double DraftStep = 0.95;
        private static readonly double CumulativeDistanceStep = 1.9685039370078738;
        /// <summary>
        /// BoardStep is defined from CumulativeDistanceStep, so changing one changes both.
        /// </summary>
        private static readonly double BoardStep = CumulativeDistanceStep;
        private static readonly double LeaderConnect = 0.2;
        /// <summary>
        /// StationTolerance is one tenth of ChainTolerance and equal to BOX_EdgeX and BOX_EdgeY.
        /// </summary>
        private static readonly double StationTolerance = 0.016404199475065617;
        private static readonly double ChainTolerance = 0.16404199475065617;
        private static readonly double ZoneDepth = 0.9842519685039369;
        private static readonly double SideOverallExtension = 0.49212598425196846;
        private static readonly double LeaderRise = 4.921259842519685;

        /// <summary>
        /// Outcome of dimensioning one side. The facade marker ids start as InvalidElementId so an
        /// unset marker can be told apart from a real one. The lists start empty, never null, so
        /// callers can add to them without checks.
        /// </summary>
        public class SideDimensionResultV5
        {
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
            public ElementId OpeningFacadeStartMarkerId = ElementId.InvalidElementId;
            public Reference OpeningFacadeStartMarkerReference;
            public double OpeningFacadeStartStation;
            public ElementId OpeningFacadeEndMarkerId = ElementId.InvalidElementId;
            public Reference OpeningFacadeEndMarkerReference;
            public double OpeningFacadeEndStation;
            public XYZ StationAxis;
            public XYZ OutwardDirection;
            public List<ElementId> MarkerIds = new List<ElementId>();
            public List<long> ChainWallIds = new List<long>();
            public List<long> OpeningWallIds = new List<long>();
        }

        /// <summary>
        /// One candidate point on a facade, with its source wall, reference, position, station
        /// along the run axis, depth and the method that produced it.
        /// </summary>
        public class AutoFacadeStationV5
        {
            public Wall SourceWall;
            public Reference Reference;
            public XYZ Point;
            public double Station;
            public double Depth;
            public string Method;
        }

        /// <summary>
        /// A facade run along StationAxis, bounded by StartReference/EndReference at
        /// StartStation/EndStation. IsValid and FailureReason report whether the run can be used.
        /// The source wall and station lists start empty, never null.
        /// </summary>
        public class AutoFacadeRunV5
        {
            public string SideName;
            public XYZ StationAxis;
            public XYZ OutwardDirection;
            public Reference StartReference;
            public Reference EndReference;
            public double StartStation;
            public double EndStation;
            public bool IsValid;
            public string FailureReason;
            public List<Wall> SourceWalls = new List<Wall>();
            public List<AutoFacadeStationV5> Stations = new List<AutoFacadeStationV5>();
        }

        /// <summary>
        /// Approved extent for the side named West: start and end stations with their references,
        /// an exterior interval, and the terminal wall given both as an id and as an element.
        /// </summary>
        public class WestApprovedFacadeExtent
        {
            public double ApprovedStartStation;
            public double ApprovedEndStation;
            public Reference ApprovedStartReference;
            public Reference ApprovedEndReference;
            public double ApprovedExteriorIntervalStart;
            public double ApprovedExteriorIntervalEnd;
            public long ApprovedTerminalWallId;
            public Wall ApprovedTerminalWall;
        }

        /// <summary>
        /// Collects log lines in memory and writes them only when Flush is called.
        /// </summary>
        public class FullStackV5Logger
        {
            private readonly StringBuilder _sb;
            private readonly string _path;

            public FullStackV5Logger(StringBuilder sb, string path)
            {
                // A null builder is replaced with a new one, so AppendLine and Flush never work on
                // null.
                _sb = sb ?? new StringBuilder();
                _path = path;
            }

            public StringBuilder Builder { get { return _sb; } }
            public string Path { get { return _path; } }

            public void AppendLine(string line)
            {
                // A null line is written as an empty line instead of being skipped, so the line
                // count is kept.
                _sb.AppendLine(line ?? string.Empty);
            }

            public void Flush()
            {
                // Passes the stored path and the whole buffer to WriteLog. Nothing in this method
                // clears the buffer.
                FullStackDimensionCommandV5.WriteLog(_path, _sb);
            }
        }

        /// <summary>
        /// Working record for one door, window or marker opening: its span as start and end
        /// stations, points and references, its host wall, and flags for markers, recess, clusters
        /// and fallbacks used while building dimensions.
        /// </summary>
        private class OpeningCandidate
        {
            public ElementId Id;
            public ElementId HostId;
            public string Kind;
            public double Station;
            public double StartStation;
            public double EndStation;
            public double Width;
            public XYZ Point;
            public XYZ StartPoint;
            public XYZ EndPoint;
            public XYZ Normal;
            public Reference StartReference;
            public Reference EndReference;
            public bool IsVisible;
            public bool IsMarker;
            public string Name;
            public string TypeName;
            public string Method;
            public string FailureReason;
            public int Rank;
            public int Order;
            public bool IsWallMarker;
            public bool UsedMarkerFallback;
            public XYZ StartMarkerPoint;
            public XYZ EndMarkerPoint;
            public double StartDepth;
            public double EndDepth;
            public XYZ HostDirection;
            public XYZ HostNormal;
            public bool IsRecessed;
            public string StartMarkerKey;
            public string EndMarkerKey;
            public bool HasSiblingOpening;
            public double HeadHeight;
            public double SillHeight;
            public bool IsInCluster;
            public string ClusterKey;
            public long HostWallId;
            public long RelatedWallId;
        }

        private class StationedReference
        {
            public Reference Reference;
            public XYZ Point;
            public double Station;
        }

        private class FacadeFace
        {
            public PlanarFace Face;
            public Transform Transform;
            public Reference Reference;
            public double Station;
            public double Depth;
            public double Area;
        }

        /// <summary>
        /// One dimension reference placed at a station. It records where the reference came from
        /// (wall, marker, facade terminal) and its role, which the helpers above log and compare.
        /// </summary>
        private class WorkingEdge
        {
            public Reference Reference;
            public double Station;
            public XYZ Point;
            public ElementId SourceElementId;
            public string Key;
            public string Role;
            public bool IsWallReference;
            public bool FromMarker;
            public bool IsFacadeTerminal;
            public bool IsBaselineCandidate;
        }

        /// <summary>
        /// Used during interactive selection so only Wall elements can be picked.
        /// </summary>
        private class WallSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Wall;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Every reference is accepted, so AllowElement alone decides what can be picked.
                return true;
            }
        }
    }
}
