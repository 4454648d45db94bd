/*
 * Declares the private record types that carry picked faces, wall groups, opening candidates,
 * stations along a dimension line, wall sides and per-run counters between the other parts of the
 * partial command class, along with offset and tolerance lengths in feet. A wall-only selection
 * filter limits interactive picks. A union-find pair merges integer indices into groups through a
 * UnionFindState passed by ref: FindRoot compresses paths and Union links roots. The record types
 * hold no behavior of their own, and their list members stay null until a caller assigns them.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Keeps a picked reference together with a point and a normal vector. All three are plain
        /// settable properties, with no check that the point lies on the referenced face.
        /// </summary>
        private class FacePick
        {
            public Reference Reference { get; set; }
            public XYZ Point { get; set; }
            public XYZ Normal { get; set; }
        }
        /// <summary>
        /// Groups a list of walls under one integer index and one coordinate value. Walls is null
        /// until a caller assigns a list.
        /// </summary>
        private class WallBand
        {
            public int Index { get; set; }
            public double Coordinate { get; set; }
            public List<Wall> Walls { get; set; }
        }
        /// <summary>
        /// Pairs a WallBand with its openings and the geometry of one dimension line. Start, end,
        /// direction, normal, offset and length are stored separately, so nothing here keeps Length
        /// equal to the distance from LineStart to LineEnd.
        /// </summary>
        private class BandLayout
        {
            public WallBand Band { get; set; }
            public List<OpeningInfo> Openings { get; set; }
            public XYZ LineStart { get; set; }
            public XYZ LineEnd { get; set; }
            public XYZ Direction { get; set; }
            public XYZ Normal { get; set; }
            public double Offset { get; set; }
            public double Length { get; set; }
            public string Label { get; set; }
        }
        /// <summary>
        /// A single reference point measured as a station, which is a distance along the dimension
        /// direction. HostWallId links the point to its wall.
        /// </summary>
        private class OpeningStation
        {
            public Reference Reference { get; set; }
            public double Station { get; set; }
            public string Kind { get; set; }
            public long ElementId { get; set; }
            public long HostWallId { get; set; }
            public string Source { get; set; }
            /// <summary>
            /// Starts at -1 instead of the int default 0, so a record whose position was never set
            /// can be told apart from one at index 0.
            /// </summary>
            public int SequenceIndex { get; set; } = -1;
            public XYZ Pt { get; set; }
            public string Rm { get; set; }
            public FamilyInstance Inst { get; set; }
            public int RunIndex { get; set; }
        }
        /// <summary>
        /// Per-opening record keyed by a string Key alongside the element id. SequenceIndex uses
        /// the same -1 convention for an unset position as OpeningStation.
        /// </summary>
        private class OpeningInfo
        {
            public XYZ Point { get; set; }
            public FamilyInstance Instance { get; set; }
            public string Key { get; set; }
            public long ElementId { get; set; }
            public Reference Reference { get; set; }
            public int SequenceIndex { get; set; } = -1;
        }
        /// <summary>
        /// Mutable record of public fields for one opening, carrying several competing left/right
        /// station pairs (raw, boundary, family, face, jamb, envelope, projected) next to counters
        /// and notes. Because it is a class, lists such as OpeningRow.Members hold references, so a
        /// field changed through one list shows in every list holding that candidate. Numeric
        /// fields default to 0 and bools to false, so an unset LeftStation reads as station 0
        /// rather than as missing.
        /// </summary>
        private class OpeningCandidate
        {
            public OpeningPunchType Kind;
            public Element Element;
            public long ElementId;
            public Wall HostWall;
            public long HostWallId;
            public XYZ Center;
            public XYZ Direction;
            public Reference LeftReference;
            public Reference RightReference;
            public double Station;
            public double Width;
            public double LeftStation;
            public double RightStation;
            public double Depth;
            public bool IsValid;
            public long GroupId;
            public string GroupKey;
            public int GroupIndex;
            public string Source;
            public double MinStation;
            public double MaxStation;
            public double Elevation;
            public int Rank;
            public double Distance;
            public double FaceOffset;
            public double ExteriorOffset;
            public double InteriorOffset;
            public double WallThickness;
            public bool IsCurtain;
            public string FamilyName;
            public string TypeName;
            public bool IsDoor;
            public string Category;
            public string LeftSource;
            public string RightSource;
            public int LeftEdgeCount;
            public int RightEdgeCount;
            public int FaceCount;
            public int HitCount;
            public int MissCount;
            public int ClusterIndex;
            public int RunIndex;
            public double ApproxWidth;
            public double ExactWidth;
            public bool HasExactWidth;
            public int LeftMullionIndex;
            public int RightMullionIndex;
            public bool IsExposed;
            public int FirstPanelIndex;
            public int LastPanelIndex;
            public double ProjectedLeft;
            public double ProjectedRight;
            public double EnvelopeLeft;
            public double EnvelopeRight;
            public double JambLeft;
            public double JambRight;
            public bool UseJambs;
            public string JambNote;
            public bool IsWide;
            public double RawLeft;
            public double RawRight;
            public double BoundaryLeft;
            public double BoundaryRight;
            public double FamilyLeft;
            public double FamilyRight;
            public double FaceLeft;
            public double FaceRight;
            public double Score;
            public string Notes;
        }
        /// <summary>
        /// Lighter record tying an opening kind and element id to its host wall id, a string key
        /// and a free-text note.
        /// </summary>
        private class OpeningLink
        {
            public OpeningPunchType Kind;
            public long ElementId;
            public long HostWallId;
            public string Key;
            public string Note;
        }
        /// <summary>
        /// Start, End, Center and Width are independent fields. Nothing in the class derives Center
        /// or Width from Start and End, so code that edits one leaves the others unchanged.
        /// ElementIds is null until assigned.
        /// </summary>
        private class StationSpan
        {
            public double Start;
            public double End;
            public double Center;
            public double Width;
            public double Offset;
            public List<long> ElementIds;
        }
        /// <summary>
        /// One reference to place on a dimension line at a given station, tagged with the element,
        /// opening kind and source text it came from.
        /// </summary>
        private class DimensionStation
        {
            public double Station;
            public Reference Reference;
            public long ElementId;
            public OpeningPunchType Kind;
            public string Source;
        }
        /// <summary>
        /// A row of opening candidates spanning Start to End at one Offset. IsMain marks a row
        /// apart from the rest, and Members is null until assigned.
        /// </summary>
        private class OpeningRow
        {
            public int Index;
            public double Start;
            public double End;
            public double Offset;
            public List<OpeningCandidate> Members;
            public bool IsMain;
        }
        private class WallExtent
        {
            public long WallId;
            public double Start;
            public double End;
            public double Thickness;
        }
        /// <summary>
        /// Per-run tallies and ranges. Every field starts at 0, including the Min and Max station
        /// and offset values.
        /// </summary>
        private class RunStats
        {
            public int TotalCount;
            public int DoorCount;
            public int WindowCount;
            public int CurtainCount;
            public int SkippedCount;
            public int MergedCount;
            public int DimensionCount;
            public double MinStation;
            public double MaxStation;
            public int ChainCount;
            public int OverallCount;
            public double MinOffset;
            public double MaxOffset;
            public double ChainOffset;
            public double OverallOffset;
            public double OpeningsOffset;
            public double TotalLength;
        }
        /// <summary>
        /// A planar face with the Transform stored alongside it, its Reference, and the station,
        /// depth, area and min/max extent recorded for it.
        /// </summary>
        private class FaceCandidate
        {
            public PlanarFace Face;
            public Transform Transform;
            public Reference Reference;
            public XYZ Normal;
            public double Station;
            public double Depth;
            public double Area;
            public double MinExtent;
            public double MaxExtent;
        }
        /// <summary>
        /// Outcome of an edge search. Found is a separate flag, so a Station or Distance of 0 does
        /// not by itself signal a miss.
        /// </summary>
        private class EdgeMatch
        {
            public bool Found;
            public double Station;
            public XYZ Point;
            public Reference Reference;
            public Reference OtherReference;
            public double Distance;
            public string Source;
            public string Note;
            public int Rank;
        }
        /// <summary>
        /// Collects faces under one Depth value. Faces is null until assigned.
        /// </summary>
        private class FaceGroup
        {
            public double Depth;
            public List<FaceCandidate> Faces;
        }
        /// <summary>
        /// Geometry of one wall as seen along the dimension: a start and end station, exterior and
        /// interior face references, and an origin, direction, normal and exterior point.
        /// </summary>
        private class WallSide
        {
            public Wall Wall;
            public long WallId;
            public double Thickness;
            public double StartStation;
            public double EndStation;
            public Reference ExteriorReference;
            public Reference InteriorReference;
            public XYZ Origin;
            public XYZ Direction;
            public XYZ Normal;
            public XYZ ExteriorPoint;
        }
        /// <summary>
        /// Pairs a station and distance with a WallSide. It holds a reference, so several hits can
        /// point at one WallSide object.
        /// </summary>
        private class WallSideHit
        {
            public double Station;
            public double Distance;
            public WallSide Side;
        }
        /// <summary>
        /// Lengths are in feet, Revit's internal length unit, and each equals a round metric value:
        /// 2.4606299212598426 ft is 750 mm, because 750 / 304.8 = 2.46063. These are static
        /// readonly fields, not const, so fields with equal values stay independent. For example,
        /// StackChainOffsetFt matches this one and LaunchWallOffsetFt matches StackOverallOffsetFt
        /// (1200 mm), but changing one leaves its twin as it is.
        /// </summary>
        private static readonly double AutoOutsideOffsetFt = 2.4606299212598426;
        private static readonly double AutoOutsideOffset2Ft = 4.429133858267717;
        private static readonly double AutoPerpPickSepFt = 3.2808398950131235;
        private static readonly double StackOpeningsOffsetFt = 1.1482939632545932;
        private static readonly double LocalOpeningRunClearOffsetFt = 2.1325459317585302;
        private static readonly double StackChainOffsetFt = 2.4606299212598426;
        private static readonly double StackOverallOffsetFt = 3.9370078740157477;
        private static readonly double LaunchWallOffsetFt = 3.9370078740157477;
        private static readonly double LaunchOverallOffsetFt = 5.905511811023622;
        /// <summary>
        /// 35 mm. Small tolerances follow the same conversion: FaceStationDedupTolFt and
        /// OpeningEnvelopeBreakpointTolFt are 4 mm, and OpeningDimPointDedupTolFt is 2 mm.
        /// </summary>
        private static readonly double OpeningMarkerLengthFt = 0.11482939632545931;
        private static readonly double BlockLinkDistanceFt = 1.6404199475065617;
        private static readonly double BlockMinSeparationFt = 4.921259842519685;
        private static readonly double FaceStationDedupTolFt = 0.013123359580052493;
        /// <summary>
        /// Exactly 1 / 304.8 ft, one millimetre. V2TerminalThicknessMatchTolFt and
        /// OpeningJambStationClusterTolFt below are 5 mm.
        /// </summary>
        private static readonly double V2TerminalOneMmFt = 0.0032808398950131233;
        private static readonly double V2TerminalThicknessMatchTolFt = 0.016404199475065617;
        private static readonly double OpeningEnvelopeMinSpanFt = 0.16404199475065617;
        private static readonly double OpeningEnvelopeBreakpointTolFt = 0.013123359580052493;
        private static readonly double OpeningPunchMinWidthFt = 0.16404199475065617;
        private static readonly double OpeningDepthGroupToleranceFt = 1.3123359580052494;
        private static readonly double OpeningJambTargetToleranceFt = 0.8202099737532809;
        private static readonly double OpeningJambSearchToleranceFt = 1.1482939632545932;
        private static readonly double OpeningJambStationClusterTolFt = 0.016404199475065617;
        private static readonly double OpeningWideDoorMinWidthFt = 5.905511811023622;
        private static readonly double OpeningFamilyFallbackOvershootFt = 0.32808398950131235;
        private static readonly double OpeningCurtainAdjacentSearchFt = 1.3123359580052494;
        private static readonly double OpeningDimPointDedupTolFt = 0.006561679790026247;
        private static readonly double OpeningClusterSplitGapFt = 4.921259842519685;
        private static readonly double OpeningClusterLineExtendFt = 0.9842519685039369;
        private static readonly double OpeningVerticalEdgeMinLengthFt = 0.32808398950131235;
        /// <summary>
        /// A plain ratio, not a length; read as a cosine, 0.98 corresponds to an angle of about
        /// 11.5 degrees.
        /// </summary>
        private static readonly double OpeningVerticalEdgeDotMin = 0.98d;
        private static readonly double OpeningBoundaryEdgeTargetTolFt = 1.3123359580052494;
        private static readonly double OpeningBoundaryEdgeTieTolFt = 0.03280839895013123;
        private static readonly double OpeningDoorExactStationMatchTolFt = 1.6404199475065617;
        private static readonly double OpeningDoorExactWidthOverApproxTolFt = 1.6404199475065617;
        private static readonly double CurtainWallExactWidthDifferenceToleranceFt = 1.6404199475065617;
        /// <summary>
        /// Being static, one set is shared by every instance of the command for as long as the
        /// class is loaded, not created fresh per run. Keys compare by exact ordinal string
        /// equality.
        /// </summary>
        private static readonly HashSet<string> UsedCurtainBoundaryMullionPairsV4 = new HashSet<string>(StringComparer.Ordinal);
        private static readonly double ProjectionSpanTolFt = 0.16404199475065617;
        private static readonly double ExposureForegroundTolFt = 0.13123359580052493;
        private static readonly double FacadeConnectTolFt = 0.24606299212598423;
        private static readonly double MainOpeningWallLineToleranceFt = 0.9842519685039369;
        /// <summary>
        /// Lets interactive picks highlight and select only walls. AllowReference accepts every
        /// reference, so for reference picks the element test is the only restriction.
        /// </summary>
        private class WallSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is Wall;
            public bool AllowReference(Reference reference, XYZ position) => true;
        }
        /// <summary>
        /// Finds the set root and uses path compression, pointing each visited node straight at the
        /// root so later lookups stay short. The recursion depth is the chain length before
        /// compression. Indices must lie within state.Parent.
        /// </summary>
        private static int FindRoot(int i, ref UnionFindState state) {
            // A node is a root exactly when it is its own parent.
            if (state.Parent[i] != i) {
                // With Parent = {0,0,1,2}, FindRoot(3) recurses through 2 and 1 to 0 and rewrites
                // Parent to {0,0,0,0}.
                state.Parent[i] = FindRoot(state.Parent[i], ref state);
            }
            return state.Parent[i];
        }
        /// <summary>
        /// Merges the sets of a and b by hanging b's root under a's root. There is no rank or size
        /// check, so argument order decides which root survives. For example, with Parent =
        /// {0,1,1}, Union(0,2) finds roots 0 and 1 and sets Parent[1] = 0.
        /// </summary>
        private static void Union(int a, int b, ref UnionFindState state) {
            int rootA = FindRoot(a, ref state);
            int rootB = FindRoot(b, ref state);
            if (rootA != rootB) {
                state.Parent[rootB] = rootA;
            }
        }
    }
}
