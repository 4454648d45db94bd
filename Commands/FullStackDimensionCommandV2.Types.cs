using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    // The nested data types the FullStackDimensionCommandV2 pieces use and no piece defines.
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
        private struct UnionFindState
        {
            public int[] Parent;
        }

        /// <summary>One planar face of a wall: its reference, a point on it and its plan normal.</summary>
        private class FaceRefInfo
        {
            public Reference Reference;
            public XYZ Origin;
            public XYZ Normal;
            public PlanarFace Face;
            public FamilyInstance Inst;
        }

        /// <summary>A vertical boundary edge found on a face (TryGetVerticalBoundaryStationFromPlanarFaceV4).</summary>
        private class BoundaryStationResultV4
        {
            public bool Found;
            public double Station;
            public XYZ Point;
            public Reference Reference;
            public double EdgeLength;
            public string EdgeSourceKind;
            public string FailureReason;
            public int EdgeCount;
            public string LineRoleUsed;
        }

        /// <summary>Resolver diagnostics of one host-wall jamb search.</summary>
        private class JambSearchDiagnostics
        {
            public int WallSolidCount;
            public int WallPlanarFaceCount;
            public int VerticalJambCandidateCount;
            public int StartJambCandidateCount;
            public int EndJambCandidateCount;
            public int StartJambStationClusters;
            public int EndJambStationClusters;
            public int StartBoundaryEdgeCount;
            public int EndBoundaryEdgeCount;
            public double SelectedStartFaceArea;
            public double SelectedEndFaceArea;
            public double SelectedStartBoundaryEdgeStation;
            public double SelectedEndBoundaryEdgeStation;
            public double SelectedStartBoundaryEdgeLength;
            public double SelectedEndBoundaryEdgeLength;
            public double StartBoundaryStationDifference;
            public double EndBoundaryStationDifference;
        }

        /// <summary>
        /// The approximate station window of an opening (Start..End, IsWideDoor for a wide door)
        /// and its tests for jamb faces near its start and near its end.
        /// </summary>
        private class JambStationWindow
        {
            public double Start;
            public bool IsWideDoor;
            public double End;

            public bool IsNearStart(JambFaceCandidateV4 face) { return Math.Abs(face.Station - Start) <= OpeningJambSearchToleranceFt; }
            public bool IsNearEnd(JambFaceCandidateV4 face) { return Math.Abs(face.Station - End) <= OpeningJambSearchToleranceFt; }
        }

        /// <summary>A jamb face of a host wall cut by an opening.</summary>
        private class JambFaceCandidateV4
        {
            public PlanarFace Face;
            public Transform Transform;
            public Reference Reference;
            public XYZ Point;
            public double Station;
            public double Dot;
            public double Area;
            public double VerticalOverlap;
            public double SolidVolume;
            public int PointCount;
            public bool PreferExterior;
        }

        /// <summary>Jamb faces within the cluster tolerance of one station.</summary>
        private class JambFaceClusterV4
        {
            public double Station;
            public List<JambFaceCandidateV4> Faces = new List<JambFaceCandidateV4>();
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
        }

        /// <summary>
        /// One door, window or curtain-wall opening ("punch") on a side: its source and host, its
        /// approximate span from collection (Raw*), the span and references found for it (Start,
        /// End, StartRef, EndRef) and what the resolvers and the visibility test found.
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
        }
    }
}
