using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    // The nested data types the FullStackDimensionCommandV2 pieces use and no piece defines. Where
    // pieces spell one value differently, the other spellings read and write the same member.
    public partial class FullStackDimensionCommandV2
    {
        private static bool IsCurtainWall(Wall wall)
        {
            if (wall == null) return false;
            try
            {
                WallType wallType = wall.WallType;
                return wallType != null && wallType.Kind == WallKind.Curtain;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The walls of a side's visible facade that can hold its openings: those running along the
        /// side, over the side span and at least minSegmentFt long, in order along the side. A run is
        /// one facade line (walls at one depth); hostDiag lists each wall with its door and window
        /// count.
        /// </summary>
        private static List<Wall> CollectAutomaticOpeningWalls(
            List<Wall> visibleFacade, List<Wall> exteriorWalls, int side,
            double minX, double maxX, double minY, double maxY, double minSegmentFt,
            out int runCount, out int segmentTotal, out string hostDiag)
        {
            runCount = 0;
            segmentTotal = 0;
            hostDiag = string.Empty;
            List<Wall> walls = new List<Wall>();
            List<double> lines = new List<double>();
            StringBuilder diag = new StringBuilder();
            bool alongX = side == 0 || side == 2;
            foreach (Wall w in visibleFacade ?? new List<Wall>())
            {
                Line line = (w?.Location as LocationCurve)?.Curve as Line;
                if (line == null || line.Length < minSegmentFt || !FullStackDimensionCommandV3.IsParallelToSide(w, side)) continue;
                if (alongX ? !FullStackDimensionCommandV3.OverlapsXRange(w, minX, maxX, ProjectionSpanTolFt) : !FullStackDimensionCommandV3.OverlapsYRange(w, minY, maxY, ProjectionSpanTolFt)) continue;
                walls.Add(w);
                XYZ mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
                double depth = alongX ? mid.Y : mid.X;
                if (!lines.Any(d => Math.Abs(d - depth) <= MainOpeningWallLineToleranceFt)) lines.Add(depth);
                diag.Append(GalroLiaElementIdCompat.GetValue(w.Id)).Append(':').Append(FullStackDimensionCommandV3.CountSupportedOpenings(w)).Append(' ');
            }
            runCount = lines.Count;
            segmentTotal = walls.Count;
            hostDiag = diag.ToString().Trim();
            return walls.OrderBy(w => { XYZ p = (((LocationCurve)w.Location).Curve.GetEndPoint(0) + ((LocationCurve)w.Location).Curve.GetEndPoint(1)) * 0.5; return alongX ? p.X : p.Y; }).ToList();
        }

        private enum Outcome
        {
            Success,
            Cancelled,
            Invalid,
            Failed,
            Full = Success
        }

        private enum OpeningPunchType
        {
            Door,
            Window,
            CurtainWall,
            Curtain = CurtainWall,
            CurtainWallPanel = CurtainWall,
            A = Door,
            B = CurtainWall
        }

        /// <summary>Union-find parents, one per wall index (see FindRoot and Union).</summary>
        private struct l
        {
            public int[] A;
        }

        /// <summary>One planar face of a wall: its reference, a point on it and its plan normal.</summary>
        private class FaceRefInfo
        {
            public Reference Reference;
            public XYZ Origin;
            public XYZ Normal;
            public PlanarFace Face;
            public FamilyInstance Inst;

            public Reference Ref { get { return Reference; } set { Reference = value; } }
            public XYZ Point { get { return Origin; } set { Origin = value; } }
            public XYZ P { get { return Origin; } set { Origin = value; } }
            public XYZ Pos { get { return Origin; } set { Origin = value; } }
            public Reference A() { return Reference; }
            public Reference ToReference() { return Reference; }
            public Reference GetReference() { return Reference; }
            public XYZ a() { return Origin; }
            public XYZ Station() { return Origin; }
            public PlanarFace GetFace() { return Face; }
        }

        /// <summary>A vertical boundary edge found on a face (TryGetVerticalBoundaryStationFromPlanarFaceV4).</summary>
        private class BoundaryStationResultV4
        {
            public bool A;
            public double ami;
            public XYZ amj;
            public Reference amk;
            public double aml;
            public string amm;
            public string amn;
            public int amo;
            public string a;

            public bool Success { get { return A; } set { A = value; } }
            public bool Found { get { return A; } set { A = value; } }
            public bool found { get { return A; } set { A = value; } }
            public double Station { get { return ami; } set { ami = value; } }
            public double station { get { return ami; } set { ami = value; } }
            public XYZ Point { get { return amj; } set { amj = value; } }
            public XYZ point { get { return amj; } set { amj = value; } }
            public string FailureReason { get { return amn; } set { amn = value; } }
            public string EdgeSourceKind { get { return amm; } set { amm = value; } }
            public string LineRoleUsed { get { return a; } set { a = value; } }
        }

        /// <summary>Resolver diagnostics of one host-wall jamb search.</summary>
        private class H
        {
            public int A;
            public int a;
            public int B;
            public int b;
            public int C;
            public int c;
            public int D;
            public int d;
            public int E;
            public double alw;
            public double alx;
            public double aly;
            public double alz;
            public double ama;
            public double amb;
            public double amc;
            public double amd;
        }

        /// <summary>
        /// The approximate station window of an opening (aqm..aqo, aqn for a wide door) and its
        /// tests for jamb faces near its start (A) and near its end (a).
        /// </summary>
        private class O
        {
            public double aqm;
            public bool aqn;
            public double aqo;

            public bool A(JambFaceCandidateV4 face) { return Math.Abs(face.amh - aqm) <= OpeningJambSearchToleranceFt; }
            public bool a(JambFaceCandidateV4 face) { return Math.Abs(face.amh - aqo) <= OpeningJambSearchToleranceFt; }
        }

        /// <summary>A jamb face of a host wall cut by an opening.</summary>
        private class JambFaceCandidateV4
        {
            public PlanarFace A;
            public Transform ame;
            public Reference amf;
            public XYZ amg;
            public double amh;
            public double a;
            public double B;
            public double b;
            public double C;
            public int PointCount;
            public bool PreferExterior;

            public PlanarFace face { get { return A; } set { A = value; } }
            public Transform transform { get { return ame; } set { ame = value; } }
            public Reference reference { get { return amf; } set { amf = value; } }
            public XYZ point { get { return amg; } set { amg = value; } }
            public double Station { get { return amh; } set { amh = value; } }
            public double station { get { return amh; } set { amh = value; } }
            public double dot { get { return a; } set { a = value; } }
            public double area { get { return B; } set { B = value; } }
            public double faceArea { get { return B; } set { B = value; } }
            public double Area { get { return B; } set { B = value; } }
            public double solidVolume { get { return C; } set { C = value; } }
        }

        /// <summary>Jamb faces within the cluster tolerance of one station.</summary>
        private class JambFaceClusterV4
        {
            public double Station;
            public List<JambFaceCandidateV4> Faces = new List<JambFaceCandidateV4>();

            public double A { get { return Station; } set { Station = value; } }
            public List<JambFaceCandidateV4> amp { get { return Faces; } set { Faces = value; } }
        }

        /// <summary>Openings of one depth group whose dimension is drawn as one chain.</summary>
        private class OpeningDimGroupV4
        {
            public int GroupIndex;
            public double RepresentativeDepth;
            public double StartStation;
            public double EndStation;
            public bool IsContinuous;
            public List<OpeningPunchCandidateV4> Punches = new List<OpeningPunchCandidateV4>();

            public int DepthGroupIndex { get { return GroupIndex; } set { GroupIndex = value; } }
            public double RepresentativeDepthFt { get { return RepresentativeDepth; } set { RepresentativeDepth = value; } }
            public double ClusterStartStationFt { get { return StartStation; } set { StartStation = value; } }
            public double ClusterEndStationFt { get { return EndStation; } set { EndStation = value; } }
            public double StationStartMeters { get { return StartStation; } set { StartStation = value; } }
            public double StationEndMeters { get { return EndStation; } set { EndStation = value; } }
            public bool HasContinuousFacadeCoverage { get { return IsContinuous; } set { IsContinuous = value; } }
        }

        /// <summary>Walls of one side at about the same depth, with their station span.</summary>
        private class OpeningDepthGroupV4
        {
            public double StartStation;
            public double EndStation;
            public double MinDepth;
            public double MaxDepth;
            public double RepresentativeDepth;
            public List<long> WallIds = new List<long>();

            public double StartStationFt { get { return StartStation; } set { StartStation = value; } }
            public double EndStationFt { get { return EndStation; } set { EndStation = value; } }
            public double MinDepthFt { get { return MinDepth; } set { MinDepth = value; } }
            public double MaxDepthFt { get { return MaxDepth; } set { MaxDepth = value; } }
            public double RepresentativeDepthFt { get { return RepresentativeDepth; } set { RepresentativeDepth = value; } }
            public List<long> wallIdSet { get { return WallIds; } set { WallIds = value; } }
        }

        /// <summary>One wall's depth and station span, before walls are grouped by depth.</summary>
        private class DepthLevelCandidateV4
        {
            public long HostId;
            public double DepthFt;
            public double SpanMinFt;
            public double SpanMaxFt;
        }

        /// <summary>A wall's exterior face span along a side, with its depth in front of the side.</summary>
        private class ExteriorEnvelopeCandidate
        {
            public Wall Wall;
            public double StartStation;
            public double EndStation;
            public double ForegroundDepth;
            public Reference StartBoundaryRef;
            public Reference EndBoundaryRef;
            public XYZ StartBoundaryPoint;
            public XYZ EndBoundaryPoint;
            public XYZ RefP0;
            public XYZ RefP1;
            public long WallId;
        }

        /// <summary>A station interval of a side and the foremost wall candidate that owns it.</summary>
        private class ExteriorForegroundInterval
        {
            public double StartStation;
            public double EndStation;
            public ExteriorEnvelopeCandidate Owner;
        }

        /// <summary>A run of connected walls along a side.</summary>
        private class ContinuityRun
        {
            public int Index;
            public double FacadeLineFt;
            public List<Wall> Walls = new List<Wall>();
        }

        /// <summary>The opening dimension prepared for one run.</summary>
        private class OpeningDim
        {
            public ContinuityRun Run;
            public XYZ WallDir;
            public XYZ OutwardDir;
            public XYZ DimLineStart;
            public XYZ DimLineEnd;
            public double ProjectedStartMm;
            public double ProjectedEndMm;
            public List<OpeningStation> Openings;
            public string FailureReason;
        }

        /// <summary>An opening of a run and the references to dimension it by.</summary>
        private class OpeningRefCandidate
        {
            public FamilyInstance Instance;
            public Reference PreferredWindowRef;
            public XYZ MarkerPoint;
        }

        /// <summary>A run's opening references and dimension line, ready to create.</summary>
        private class CleanOpeningRunDimensionData
        {
            public List<OpeningRefCandidate> OpeningRefs = new List<OpeningRefCandidate>();
            public XYZ AlongDir;
            public XYZ OutwardDir;
            public XYZ StartPoint;
            public XYZ EndPoint;
        }

        /// <summary>One station of a side opening dimension.</summary>
        private class OpeningStationRecord
        {
            public Reference Ref;
            public double Station;
            public string Source;
            public long HostWallId;
            public long CurtainWallId;
            public string OriginType;
            public int FacadeRunIndex;
        }

        /// <summary>A door, window or run end on a side, for the side opening dimension.</summary>
        private class SideOpeningInsert
        {
            public FamilyInstance HostElement;
            public long HostWallId;
            public XYZ Position;
            public Reference Reference;
            public string SourceKind;
            public int FacadeRunIndex;
        }

        /// <summary>An end face of a side chain.</summary>
        private class WallFace
        {
            public Reference Reference;
            public XYZ Position;
        }

        /// <summary>A mullion face whose vertical boundary edge is nearest the wanted station.</summary>
        private class MullionFaceCandidate
        {
            public PlanarFace Face;
            public Transform FaceTransform;
            public Reference FaceReference;
            public XYZ PlanPoint;
            public double Station;
            public double BoundaryStation;
            public double Area;
        }

        /// <summary>One reference point of an opening dimension chain.</summary>
        private class OpeningDimPointV4
        {
            public Reference Ref;
            public double StationFt;
            public long SourceElementId;
            public OpeningPunchType PunchType;
            public string PointRole;
        }

        /// <summary>An opening left out of the opening dimensions, and why.</summary>
        private class RejectedOpeningPunchV4
        {
            public long SourceElementId;
            public long HostWallId;
            public OpeningPunchType PunchType;
            public string Reason;
            public string EdgeResolutionMethod;

            public OpeningPunchType Type { get { return PunchType; } set { PunchType = value; } }
        }

        /// <summary>
        /// One door, window or curtain-wall opening ("punch") on a side: its source and host, its
        /// approximate span from collection (Raw*), the span and references found for it (Start,
        /// End, StartRef, EndRef) and what the resolvers and the visibility test found. The pieces
        /// spell several of these values differently; those spellings follow the fields.
        /// </summary>
        private class OpeningPunchCandidateV4
        {
            public OpeningPunchType Kind;
            public Element Source;
            public long SourceId;
            public Wall HostWall;
            public long HostWallId;
            public double Start;
            public double End;
            public double Center;
            public double Width;
            public double RawStart;
            public double RawEnd;
            public double RawWidth;
            public XYZ CandidateEdgeA;
            public XYZ CandidateEdgeB;
            public Reference CandidateEdgeRefA;
            public Reference CandidateEdgeRefB;
            public string EdgeDetectionMethod;
            public string CandidateResultCategory;
            public double HostDepth;
            public double RepresentativeDepth;
            public double DepthDimensionPlaneOffsetFt;
            public double HostDepthDifferenceFt;
            public double MatchedDepthDifferenceFt;
            public int MatchedDepthGroupIndex;
            public bool CurtainFallback;
            public long CurtainPanelId;
            public int CurtainCellIndex;
            public bool DecimalClean;
            public XYZ DecimalCleanEdgeA;
            public XYZ DecimalCleanEdgeB;
            public bool DecimalSanitizeApplied;
            public XYZ CandidateEdgeADecimalSanitized;
            public XYZ CandidateEdgeBDecimalSanitized;
            public bool IsVisible;
            public bool IncludeInDimension;
            public string VisibilityReason;
            public int VisibilityHitCount;
            public long BlockingElementId;
            public string ResolutionPass;
            public bool ExactReferenceResolutionAttempted;
            public bool HasResolvedExactOpening;
            public string ResolutionMethod;
            public string ResolutionReason;
            public Reference StartRef;
            public Reference EndRef;
            public XYZ ExactBoundaryStartPoint;
            public XYZ ExactBoundaryEndPoint;
            public string StartStableReference;
            public string EndStableReference;
            public bool FamilyFallbackAttempted;
            public bool BoundaryMullionFallbackAttempted;
            public bool ExactBoundaryHostFaceVerified;
            public bool StationValidationPassed;
            public string StationValidationFailureReason;
            public bool UsedApproximateBoundaryFallback;
            public double ResolvedStartStationFt;
            public double ResolvedEndStationFt;
            public double ApproximateCurtainStart;
            public double ApproximateCurtainEnd;
            public double ApproximateCurtainWidth;
            public double ResolvedCurtainStart;
            public double ResolvedCurtainEnd;
            public double ResolvedCurtainWidth;
            public double CurtainWidthDifference;
            public string BoundaryMullionIds;
            public int AdjacentWallFaceCandidates;
            public int CurtainEndFaceCandidates;
            public int WallSolidCount;
            public int WallPlanarFaceCount;
            public int VerticalJambCandidateCount;
            public int StartJambCandidateCount;
            public int EndJambCandidateCount;
            public int StartJambStationClusters;
            public int EndJambStationClusters;
            public double SelectedStartFaceArea;
            public double SelectedEndFaceArea;
            public int StartBoundaryEdgeCount;
            public int EndBoundaryEdgeCount;
            public double SelectedStartBoundaryEdgeStation;
            public double SelectedEndBoundaryEdgeStation;
            public double SelectedStartBoundaryEdgeLength;
            public double SelectedEndBoundaryEdgeLength;
            public double StartBoundaryStationDifference;
            public double EndBoundaryStationDifference;
            public string StartBoundarySourceKind;
            public string EndBoundarySourceKind;
            public string StartBoundaryLineRole;
            public string EndBoundaryLineRole;
            public double SillDepthFt;

            public OpeningPunchType Type { get { return Kind; } set { Kind = value; } }
            public OpeningPunchType PunchType { get { return Kind; } set { Kind = value; } }
            public OpeningPunchType A { get { return Kind; } set { Kind = value; } }
            public Element ajv { get { return Source; } set { Source = value; } }
            public long SourceElementId { get { return SourceId; } set { SourceId = value; } }
            public Wall ajx { get { return HostWall; } set { HostWall = value; } }
            public double StartStation { get { return Start; } set { Start = value; } }
            public double StartStationFt { get { return Start; } set { Start = value; } }
            public double N_UsedStartFt { get { return Start; } set { Start = value; } }
            public double ExactStart { get { return Start; } set { Start = value; } }
            public double akc { get { return Start; } set { Start = value; } }
            public double EndStation { get { return End; } set { End = value; } }
            public double EndStationFt { get { return End; } set { End = value; } }
            public double N_UsedEndFt { get { return End; } set { End = value; } }
            public double ExactEnd { get { return End; } set { End = value; } }
            public double akd { get { return End; } set { End = value; } }
            public double B { get { return Center; } set { Center = value; } }
            public double C { get { return Width; } set { Width = value; } }
            public double WidthFt { get { return Width; } set { Width = value; } }
            public double WindowWidthFt { get { return Width; } set { Width = value; } }
            public double ApproxStart { get { return RawStart; } set { RawStart = value; } }
            public double ApproximateStartStation { get { return RawStart; } set { RawStart = value; } }
            public double ApproximateStartStationFt { get { return RawStart; } set { RawStart = value; } }
            public double F { get { return RawStart; } set { RawStart = value; } }
            public double ApproxEnd { get { return RawEnd; } set { RawEnd = value; } }
            public double ApproximateEndStation { get { return RawEnd; } set { RawEnd = value; } }
            public double ApproximateEndStationFt { get { return RawEnd; } set { RawEnd = value; } }
            public double f { get { return RawEnd; } set { RawEnd = value; } }
            public double ApproxWidth { get { return RawWidth; } set { RawWidth = value; } }
            public double ApproximateWidth { get { return RawWidth; } set { RawWidth = value; } }
            public double G { get { return RawWidth; } set { RawWidth = value; } }
            public string EdgeResolutionMethod { get { return EdgeDetectionMethod; } set { EdgeDetectionMethod = value; } }
            public string DecisionReason { get { return CandidateResultCategory; } set { CandidateResultCategory = value; } }
            public double Depth { get { return HostDepth; } set { HostDepth = value; } }
            public double MatchedDepthGroupRepresentative { get { return RepresentativeDepth; } set { RepresentativeDepth = value; } }
            public double HostDepthMatchedRepresentativeFt { get { return RepresentativeDepth; } set { RepresentativeDepth = value; } }
            public double HostDepthDifference { get { return HostDepthDifferenceFt; } set { HostDepthDifferenceFt = value; } }
            public int DepthGroupIndex { get { return MatchedDepthGroupIndex; } set { MatchedDepthGroupIndex = value; } }
            public int selectedOpeningGroupIndex { get { return MatchedDepthGroupIndex; } set { MatchedDepthGroupIndex = value; } }
            public bool ake { get { return IsVisible; } set { IsVisible = value; } }
            public int VisibilitySamplesClear { get { return VisibilityHitCount; } set { VisibilityHitCount = value; } }
            public long BlockingWallId { get { return BlockingElementId; } set { BlockingElementId = value; } }
            public string ExactReferenceRecoveryPass { get { return ResolutionPass; } set { ResolutionPass = value; } }
            public bool ako { get { return ExactReferenceResolutionAttempted; } set { ExactReferenceResolutionAttempted = value; } }
            public bool akl { get { return HasResolvedExactOpening; } set { HasResolvedExactOpening = value; } }
            public bool IsValid { get { return HasResolvedExactOpening; } set { HasResolvedExactOpening = value; } }
            public bool HasExactDimensionReferences { get { return HasResolvedExactOpening; } set { HasResolvedExactOpening = value; } }
            public bool ExactBoundaryValidated { get { return HasResolvedExactOpening; } set { HasResolvedExactOpening = value; } }
            public string akm { get { return ResolutionMethod; } set { ResolutionMethod = value; } }
            public string ExactReferenceResolutionMethod { get { return ResolutionMethod; } set { ResolutionMethod = value; } }
            public string ExactBoundaryReferenceUsed { get { return ResolutionMethod; } set { ResolutionMethod = value; } }
            public string akn { get { return ResolutionReason; } set { ResolutionReason = value; } }
            public string ExactReferenceFailureReason { get { return ResolutionReason; } set { ResolutionReason = value; } }
            public string ExactBoundaryFailureReason { get { return ResolutionReason; } set { ResolutionReason = value; } }
            public Reference aka { get { return StartRef; } set { StartRef = value; } }
            public Reference ExactBoundaryStartReference { get { return StartRef; } set { StartRef = value; } }
            public Reference EdgeReferenceA { get { return CandidateEdgeRefA; } set { CandidateEdgeRefA = value; } }
            public Reference akb { get { return EndRef; } set { EndRef = value; } }
            public Reference ExactBoundaryEndReference { get { return EndRef; } set { EndRef = value; } }
            public Reference EdgeReferenceB { get { return CandidateEdgeRefB; } set { CandidateEdgeRefB = value; } }
            public XYZ ajy { get { return ExactBoundaryStartPoint; } set { ExactBoundaryStartPoint = value; } }
            public XYZ EdgeA { get { return CandidateEdgeA; } set { CandidateEdgeA = value; } }
            public XYZ ajz { get { return ExactBoundaryEndPoint; } set { ExactBoundaryEndPoint = value; } }
            public XYZ EdgeB { get { return CandidateEdgeB; } set { CandidateEdgeB = value; } }
            public string akp { get { return StartStableReference; } set { StartStableReference = value; } }
            public string akq { get { return EndStableReference; } set { EndStableReference = value; } }
            public bool akz { get { return FamilyFallbackAttempted; } set { FamilyFallbackAttempted = value; } }
            public bool alc { get { return BoundaryMullionFallbackAttempted; } set { BoundaryMullionFallbackAttempted = value; } }
            public bool fallbackUsedCurtainBoundaryMullion { get { return BoundaryMullionFallbackAttempted; } set { BoundaryMullionFallbackAttempted = value; } }
            public bool alf { get { return StationValidationPassed; } set { StationValidationPassed = value; } }
            public bool IsBoundaryEdgeMethod { get { return StationValidationPassed; } set { StationValidationPassed = value; } }
            public string alg { get { return StationValidationFailureReason; } set { StationValidationFailureReason = value; } }
            public string ExactBoundaryValidationFailure { get { return StationValidationFailureReason; } set { StationValidationFailureReason = value; } }
            public string InvalidRecoveredReason { get { return StationValidationFailureReason; } set { StationValidationFailureReason = value; } }
            public bool alh { get { return UsedApproximateBoundaryFallback; } set { UsedApproximateBoundaryFallback = value; } }
            public bool InvalidRecoveredReferences { get { return UsedApproximateBoundaryFallback; } set { UsedApproximateBoundaryFallback = value; } }
            public double k { get { return ResolvedStartStationFt; } set { ResolvedStartStationFt = value; } }
            public double L { get { return ResolvedEndStationFt; } set { ResolvedEndStationFt = value; } }
            public double l { get { return ApproximateCurtainStart; } set { ApproximateCurtainStart = value; } }
            public double hostStart { get { return ApproximateCurtainStart; } set { ApproximateCurtainStart = value; } }
            public double M { get { return ApproximateCurtainEnd; } set { ApproximateCurtainEnd = value; } }
            public double hostEnd { get { return ApproximateCurtainEnd; } set { ApproximateCurtainEnd = value; } }
            public double m { get { return ApproximateCurtainWidth; } set { ApproximateCurtainWidth = value; } }
            public double hostWidth { get { return ApproximateCurtainWidth; } set { ApproximateCurtainWidth = value; } }
            public double N { get { return ResolvedCurtainStart; } set { ResolvedCurtainStart = value; } }
            public double actualOpeningMinStation { get { return ResolvedCurtainStart; } set { ResolvedCurtainStart = value; } }
            public double n { get { return ResolvedCurtainEnd; } set { ResolvedCurtainEnd = value; } }
            public double actualOpeningMaxStation { get { return ResolvedCurtainEnd; } set { ResolvedCurtainEnd = value; } }
            public double O { get { return ResolvedCurtainWidth; } set { ResolvedCurtainWidth = value; } }
            public double actualOpeningWidth { get { return ResolvedCurtainWidth; } set { ResolvedCurtainWidth = value; } }
            public double o { get { return CurtainWidthDifference; } set { CurtainWidthDifference = value; } }
            public double widthDifference { get { return CurtainWidthDifference; } set { CurtainWidthDifference = value; } }
            public string curtainMullionIds { get { return BoundaryMullionIds; } set { BoundaryMullionIds = value; } }
            public int adjacentExteriorWallCandidates { get { return AdjacentWallFaceCandidates; } set { AdjacentWallFaceCandidates = value; } }
            public int jambFaceCandidates { get { return CurtainEndFaceCandidates; } set { CurtainEndFaceCandidates = value; } }
            public int aks { get { return WallSolidCount; } set { WallSolidCount = value; } }
            public int akt { get { return WallPlanarFaceCount; } set { WallPlanarFaceCount = value; } }
            public int aku { get { return VerticalJambCandidateCount; } set { VerticalJambCandidateCount = value; } }
            public int akv { get { return StartJambCandidateCount; } set { StartJambCandidateCount = value; } }
            public int akw { get { return EndJambCandidateCount; } set { EndJambCandidateCount = value; } }
            public int akx { get { return StartJambStationClusters; } set { StartJambStationClusters = value; } }
            public int aky { get { return EndJambStationClusters; } set { EndJambStationClusters = value; } }
            public double g { get { return SelectedStartFaceArea; } set { SelectedStartFaceArea = value; } }
            public double H { get { return SelectedEndFaceArea; } set { SelectedEndFaceArea = value; } }
            public int ald { get { return StartBoundaryEdgeCount; } set { StartBoundaryEdgeCount = value; } }
            public int ale { get { return EndBoundaryEdgeCount; } set { EndBoundaryEdgeCount = value; } }
            public double h { get { return SelectedStartBoundaryEdgeStation; } set { SelectedStartBoundaryEdgeStation = value; } }
            public double StartBoundaryStation { get { return SelectedStartBoundaryEdgeStation; } set { SelectedStartBoundaryEdgeStation = value; } }
            public double I { get { return SelectedEndBoundaryEdgeStation; } set { SelectedEndBoundaryEdgeStation = value; } }
            public double EndBoundaryStation { get { return SelectedEndBoundaryEdgeStation; } set { SelectedEndBoundaryEdgeStation = value; } }
            public double i { get { return SelectedStartBoundaryEdgeLength; } set { SelectedStartBoundaryEdgeLength = value; } }
            public double J { get { return SelectedEndBoundaryEdgeLength; } set { SelectedEndBoundaryEdgeLength = value; } }
            public double j { get { return StartBoundaryStationDifference; } set { StartBoundaryStationDifference = value; } }
            public double StartBoundaryDev { get { return StartBoundaryStationDifference; } set { StartBoundaryStationDifference = value; } }
            public double K { get { return EndBoundaryStationDifference; } set { EndBoundaryStationDifference = value; } }
            public double EndBoundaryDev { get { return EndBoundaryStationDifference; } set { EndBoundaryStationDifference = value; } }
        }
    }
}
