/*
 * Holds the tuning constants, engine switches and data records for a Revit facade dimensioning
 * command, plus helpers that decide whether a recessed opening on one facade side still counts as
 * exterior. ComputeFirstHitExteriorEnvelopeAuto finds the first-hit depth, which is the largest
 * depth among visible walls, and the lookup walls lying at it. EvaluateRecessReturnTopologyAuto
 * uses that depth and wall set to test whether an opening's host wall reaches the envelope,
 * directly or through return walls. EnforceFullyHiddenOneStepRecessMouthInvariant then sends
 * one-step recessed openings without such a mouth back to FullyHidden.
 * ResolveFacadeExtentStationsAuto picks the station range, and the two log methods append audit
 * blocks to a shared StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Lengths in this block are in feet, Revit's internal length unit. Each is an offset or a
        /// tolerance that is compared with station or depth differences.
        /// </summary>
        private static readonly double LaunchOpeningOffsetFt = 1.9685039370078738;
        /// <summary>
        /// Aliases the launch offset value when the type initialises, so changing
        /// LaunchOpeningOffsetFt moves both chains together.
        /// </summary>
        private static readonly double OpeningChainOffsetFtAuto = LaunchOpeningOffsetFt;
        private static readonly double OuterFaceTerminalMarkerTolFt = 0.0032808398950131233;
        /// <summary>
        /// Has the same value as the launch offset but is a separate field, so each can be tuned
        /// without changing the other.
        /// </summary>
        private static readonly double PhysicalTerminalGroupTolFt = 1.9685039370078738;
        private static readonly double OpeningWidthTolFt = 0.08202099737532809;
        private static readonly double WallThicknessMatchTolFt = 0.049212598425196846;
        private static readonly double OrthoVisibilityTolFt = 0.16404199475065617;
        private static readonly double OrthoOcclusionDepthTolFt = 0.08202099737532809;
        /// <summary>
        /// Unitless, unlike the feet values around it.
        /// </summary>
        private static readonly double OrthoWallEndFaceNormalDotMin = 0.95;

        // Stable wall engine tolerances
        private static readonly double StableWallProjectionSpanTolFt = 0.16404199475065617;
        /// <summary>
        /// Feet, like the other stable-engine tolerances.
        /// </summary>
        private static readonly double StableWallExposureForegroundTolFt = 0.13123359580052493;
        private static readonly double StableWallFacadeConnectTolFt = 0.24606299212598423;

        // Engine selector flags
        private static readonly bool UseCurrentOpeningEngine = true;
        /// <summary>
        /// These switches are static readonly and fixed when the type initialises, so changing the
        /// engine needs a rebuild. Of the eight, only UseCurrentOpeningEngine is true.
        /// </summary>
        private static readonly bool UseProvenStableWallEngine = false;
        private static readonly bool UseProvenStableOverallEngine = false;
        private static readonly bool UseHybridWallCollector = false;
        private static readonly bool UseVisibilityWallChain = false;
        private static readonly bool UseCompleteFacadeWallChain = false;
        private static readonly bool UseReconstructedFacadeWallChain = false;
        private static readonly bool UseCurrentOverallEngine = false;

        // Complete-facade extent constants
        private static readonly double CompleteFacadeExtremeTolFt = 0.08202099737532809;
        /// <summary>
        /// Has the same value as RecessReturnConnectTolFt, but the two are tuned separately.
        /// </summary>
        private static readonly double CompleteFacadeComponentConnectTolFt = 1.6404199475065617;
        private static readonly double CompleteFacadeShortPieceFt = 0.49212598425196846;
        /// <summary>
        /// MinRecessDepthFt and MaxRecessDepthFt bound, in feet, the recess depths kept as named
        /// limits for this class.
        /// </summary>
        private static readonly double MinRecessDepthFt = 0.16404199475065617;
        private static readonly double MaxRecessDepthFt = 8.202099737532809;
        /// <summary>
        /// Maximum endpoint gap, in feet, for EvaluateRecessReturnTopologyAuto to treat two walls
        /// as connected. Its host-only fallback allows 1.5 times this, about 2.46 ft.
        /// </summary>
        private static readonly double RecessReturnConnectTolFt = 1.6404199475065617;

        /// <summary>
        /// Public record of the plan, level and views used for one run, with opening discovery
        /// counts and accepted or rejected ids. String fields start empty rather than null,
        /// EngineUsed starts as the command name and SameAsManual starts true.
        /// </summary>
        public sealed class FullStackOneClickContextAudit
        {
            public long TargetPlanViewId;
            public string TargetPlanName = "";
            public long TargetLevelId;
            public string TargetLevelName = "";
            public long ActiveViewBeforeId;
            public string ActiveViewBeforeName = "";
            public long ActiveViewAtEngineEntryId;
            public string ActiveViewAtEngineEntryName = "";
            public long WallCollectorViewId;
            public long DoorCollectorViewId;
            public long WindowCollectorViewId;
            public long CurtainWallCollectorViewId;
            public int DiscoveredDoorCount;
            public int DiscoveredWindowCount;
            public int DiscoveredCurtainWallCount;
            public int CrossLevelOpeningRejectedCount;
            public string AcceptedOpeningIds = "";
            public string AcceptedOpeningHostIds = "";
            public string CrossLevelOpeningRejectedIds = "";
            public bool PreviousPlanStateDetected;
            public bool UsedExplicitTargetPlan;
            public string EngineUsed = "FullStackDimensionCommandV5Auto";
            public bool SameAsManual = true;
        }

        private partial class FacadeSideContext
        {
            /// <summary>
            /// One facade side: a label, the outward direction, two in-plane directions, and a
            /// validity flag.
            /// </summary>
            public string Side;
            public XYZ Outward;
            public XYZ UDirection;
            public XYZ VDirection;
            public bool IsValid;
        }

        // ------------------------
        // Wall info
        // ------------------------
        private partial class FacadeWallInfo
        {
            /// <summary>
            /// Wall element, its location line, two points, its thickness and exterior or curtain
            /// flags, bundled for one facade pass.
            /// </summary>
            public Wall Wall;
            public Line Curve;
            public XYZ P0;
            public XYZ P1;
            public double Thickness;
            public bool IsExterior;
            public bool IsCurtain;
        }

        private partial class WallExteriorEdgeLookupItem
        {
            /// <summary>
            /// Per-wall row read by the recess helpers. A row with OutwardMin set whose Depth is
            /// within SideDepthTolFt of the first-hit depth is a first-hit wall.
            /// IsExteriorCandidate decides whether the wall may act as a return wall.
            /// </summary>
            public FacadeWallInfo Info;
            public long WallId;
            public XYZ ExteriorStart;
            public XYZ ExteriorEnd;
            public XYZ Midpoint;
            public double StartStation;
            public double EndStation;
            public double DepthMin;
            public double DepthMax;
            public double Depth;
            public bool OutwardMin;
            public bool IsExteriorCandidate;
        }

        // ------------------------
        // Orthographic visibility model
        // ------------------------
        private class OrthoVisibilityWallRecord
        {
            /// <summary>
            /// One wall's result from the orthographic visibility pass: stations along the facade,
            /// depth and thickness ranges, flags for the visibility and ownership tests, and text
            /// reasons for audit logs.
            /// </summary>
            public Wall Wall;
            public ElementId WallId;
            public XYZ CurveStart;
            public XYZ CurveEnd;
            public XYZ Outward;
            public double StartAlong;
            public double EndAlong;
            public double Along;
            public double Depth;
            public double ThicknessDepthMin;
            public double ThicknessDepthMax;
            public double ThicknessEff;
            public bool IsVisible;
            public bool IsExposedExterior;
            public bool PassesOwnership;
            public bool EndFaceNormalPass;
            public string OwnershipReason;
            public string RejectReason;
            public int PlanWallType;
            public int PlanHostSide;
            public XYZ CurveStartInt;
            public XYZ CurveEndInt;
            public bool UsesResolvedMidpoint;
            public long JoinedWallId;
        }

        /// <summary>
        /// A wall piece placed on the facade by station range and depth. ConnectedWallIds starts as
        /// an empty list, so adding to it needs no null check.
        /// </summary>
        private class FacadeWallSegment
        {
            public Wall Wall;
            public long WallId;
            public XYZ Start;
            public XYZ End;
            public double StartStation;
            public double EndStation;
            public double Depth;
            public double ThicknessEff;
            public double Length;
            public double DepthMin;
            public double DepthMax;
            public int OutwardStartDot;
            public int OutwardEndDot;
            public string Source;
            public string RejectReason;
            public bool IsExposed;
            public bool PassesOwnership;
            public bool IsRecessed;
            public List<long> ConnectedWallIds = new List<long>();
        }

        /// <summary>
        /// Running state while a facade wall chain is built: the extent, the depth range and
        /// tolerances, plus sets and lists that start empty and are filled as walls are accepted.
        /// </summary>
        private class FacadeWallChainState
        {
            public long FirstWallId;
            public long LastWallId;
            public long StartTerminalWallId;
            public long EndTerminalWallId;
            public double ExtentStart;
            public double ExtentEnd;
            public double FirstHitDepth;
            public double MinDepth;
            public double MaxDepth;
            public double SpanLength;
            public XYZ Outward;
            public double StationTol;
            public double DepthTol;
            public bool HasExtent;
            public bool TraceWallFound;
            public long TraceWallId = 3466756L;
            public HashSet<long> ExteriorComponentIds = new HashSet<long>();
            public HashSet<long> RecessedWallIds = new HashSet<long>();
            /// <summary>
            /// Two doubles per wall, keyed by wall id.
            /// </summary>
            public Dictionary<long, Tuple<double, double>> WallStationRanges = new Dictionary<long, Tuple<double, double>>();
            public List<FacadeWallSegment> Segments = new List<FacadeWallSegment>();
        }

        /// <summary>
        /// Public outcome of one facade dimension group. It starts unsuccessful with an empty
        /// FailureReason and no created dimension ids.
        /// </summary>
        public sealed class FacadeDimeGroupResult
        {
            public bool Success = false;
            public string FailureReason = "";
            public string OpeningWallIds = "";
            public string CurtainWallIds = "";
            public string RecessedOpeningIds = "";
            public bool OpeningChainCreated = false;
            public bool WallChainCreated = false;
            public bool OverallChainCreated = false;
            public List<long> CreatedDimensionIds = new List<long>();
        }

        /// <summary>
        /// A reference that may go into a dimension chain, with its station, source, notes and the
        /// accept or duplicate flags set while the chain is filtered.
        /// </summary>
        private class ChainReferenceCandidate
        {
            public string Side;
            public long ElementId;
            public Reference Reference;
            public string Kind;
            public double Station;
            public XYZ Point;
            public XYZ ProjectedPoint;
            public bool IsTerminal;
            public string Source;
            public string Note;
            public bool Accepted;
            public bool IsDuplicate;
        }

        /// <summary>
        /// Audit row for one chain reference, which records whether it came from an opening or a
        /// wall, its depth, and why it was accepted or rejected.
        /// </summary>
        private class ChainReferenceAudit
        {
            public string Side;
            public Reference Reference;
            public double Station;
            public XYZ Point;
            public long ElementId;
            public long HostWallId;
            public string Kind;
            public string Source;
            public bool IsOpening;
            public bool IsWall;
            public bool IsTerminal;
            public double Depth;
            public string RejectReason;
            public bool Accepted;
        }

        /// <summary>
        /// Audit row that traces one opening through host lookup, ownership and classification,
        /// with curtain-wall grid and panel counts.
        /// </summary>
        private class OpeningSelectionAudit
        {
            public string Side;
            public long OpeningId;
            public string OpeningType;
            public string Category;
            public long HostWallId;
            public bool HostFound;
            public string HostSide;
            public bool FlipHand;
            public string Source;
            public string Classification;
            public double StartStation;
            public double EndStation;
            public double Depth;
            public bool PassesOwnership;
            public bool IsExteriorCandidate;
            public string OwnershipReason;
            public string RejectReason;
            public bool Accepted;
            public int ReferenceCount;
            public bool IsCurtainWall;
            public int GridCount;
            public int PanelCount;
            public string Note;
            public string Stage;
        }

        /// <summary>
        /// Wall span along the facade by start and end station, with depth and thickness.
        /// </summary>
        private class WallSpan
        {
            public long WallId;
            public Wall Wall;
            public double StartStation;
            public double EndStation;
            public double Depth;
            public double ThicknessEff;
            public double Length;
        }

        /// <summary>
        /// Reference tagged with an integer priority and its station, so that competing references
        /// at one station can be ranked.
        /// </summary>
        private class PrioritizedReference
        {
            public Reference Reference;
            public double Station;
            public int Priority;
            public string Kind;
            public ElementId ElementId;
            public string Source;
            public string Side;
        }

        /// <summary>
        /// Measurement record for one opening: station span, depths of the opening and its host
        /// wall, thickness check, and recess depth against the first-hit depth.
        /// </summary>
        private class OpeningMeasurementRecord
        {
            public long OpeningId;
            public string OpeningType;
            public string Side;
            public long HostWallId;
            public double OpeningStart;
            public double OpeningEnd;
            public double OpeningMid;
            public double OpeningWidth;
            public double DepthMin;
            public double DepthMax;
            public double WallDepthMin;
            public double WallDepthMax;
            public double ThicknessEff;
            public double ThicknessMismatch;
            public double FacadeOutwardCoord;
            public double OpeningExteriorDepth;
            public double WallExteriorDepth;
            public double FirstHitDepth;
            public double RecessDepth;
            public bool PassesOwnership;
            public string OwnershipReason;
            public bool PassesThickness;
            public string ExteriorEdgeSource;
            public string RejectReason;
        }

        /// <summary>
        /// One dimension segment between two references. The id lists start empty so they can
        /// gather several elements at either end.
        /// </summary>
        private class DimensionSegmentRecord
        {
            public int Index;
            public string Kind;
            public double Start;
            public double End;
            public double Length;
            public int Priority;
            public double DepthMin;
            public double DepthMax;
            public double StartDepth;
            public double EndDepth;
            public Reference StartRef;
            public Reference EndRef;
            public double Offset;
            public double Tolerance;
            public long StartElementId;
            public long EndElementId;
            public string StartSource;
            public string EndSource;
            public int SegmentCount;
            public bool IsTerminal;
            public bool IsMerged;
            public string Reason;
            public string Note;
            public List<long> StartElementIds = new List<long>();
            public List<long> EndElementIds = new List<long>();
        }

        /// <summary>
        /// A wall that may end a chain, together with its end reference, endpoints, depth and side.
        /// </summary>
        private class TerminalWallCandidate
        {
            public Wall Wall;
            public WallEndReference EndRef;
            public XYZ Start;
            public XYZ End;
            public double Depth;
            public string Side;
            public bool IsExposed;
            public string Source;
        }

        /// <summary>
        /// A face reference of a wall, with its point, station, normal and end-face check result.
        /// </summary>
        private class WallFaceReference
        {
            public Wall Wall;
            public Reference Reference;
            public string Kind;
            public XYZ Point;
            public XYZ ProjectedPoint;
            public double Station;
            public XYZ Normal;
            public bool EndFaceNormalPass;
            public string Source;
            public bool IsExposed;
        }

        /// <summary>
        /// Terminal candidate scored for one chain end, with its distance and the outcome of the
        /// outer-face, ownership and exposure checks.
        /// </summary>
        private class TerminalMarkerCandidate
        {
            public TerminalWallCandidate Candidate;
            public double Station;
            public XYZ Point;
            public bool IsStart;
            public bool IsOuterFace;
            public bool PassesOwnership;
            public bool IsExposed;
            public bool Accepted;
            public double Distance;
            public string RejectReason;
        }

        /// <summary>
        /// Per-wall visibility row for one side. ComputeFirstHitExteriorEnvelopeAuto reads only
        /// rows whose Visibility is Visible or OnFacade, and takes Depth from them.
        /// </summary>
        private class WallVisibilityItem
        {
            public long WallId;
            public Wall Wall;
            public double StartStation;
            public double EndStation;
            public double MidStation;
            public double Length;
            public double DepthMin;
            public double DepthMax;
            public double Depth;
            public WallVisibility Visibility;
            public string Reason;
            public bool IsExposed;
            public bool IsRecessed;
            public bool PassesOwnership;
            public Reference StartRef;
            public Reference EndRef;
            public string StartRefSource;
            public string EndRefSource;
            public XYZ StartPoint;
            public XYZ EndPoint;
            public string Note;
            public List<long> OccludingIds = new List<long>();
        }

        private class VisibilityReferenceEntry
        {
            public string Kind;
            public long ElementId;
            public Reference Reference;
            public string Source;
            public double Station;
            public string Note;
        }

        private partial class OpeningVisibilityItem
        {
            /// <summary>
            /// Per-opening visibility row. The recess helpers read and update its return connection
            /// ids, mouth flags, rule text, Visibility and Measurable.
            /// </summary>
            public long OpeningId;
            public long HostWallId;
            public string OpeningType;
            public double StartStation;
            public double EndStation;
            public double MidStation;
            public double Width;
            public double Depth;
            public double DepthMin;
            public double DepthMax;
            public double FirstHitDepth;
            public OpeningVisibility Visibility;
            public bool Measurable;
            public string RejectionReason;
            public bool PassesOwnership;
            public bool IsExteriorCandidate;
            public bool IsCurtainWall;
            public bool ReturnTouchesExteriorEnvelope;
            public bool ConnectedToExteriorComponent;
            public bool OccluderIsFirstHitExteriorEdge;
            public bool HasExteriorRecessMouth;
            public bool ExteriorComponentCandidate;
            public List<long> OccludingIds = new List<long>();
            public List<long> ExteriorComponentWallIds = new List<long>();
            /// <summary>
            /// Holds the text name of an OpeningVisibility value. The invariant compares it
            /// ordinally with FullyHidden.ToString(), so any other spelling stops the match.
            /// </summary>
            public string OriginalVisibility = "";
            /// <summary>
            /// The invariant only acts when this is exactly "inwardOfFirstHitWithinOneStep".
            /// </summary>
            public string RecessMouthRule = "";
            public List<long> ReturnConnectionIds = new List<long>();
        }

        private partial class OpeningVisibilityClassification
        {
            /// <summary>
            /// Classification of one facade side. WallItems feed the first-hit depth, OpeningItems
            /// and AcceptedOpeningIds are changed by the invariant, and ProjectionStart and
            /// ProjectionEnd are the fallback extent.
            /// </summary>
            public string Side;
            public XYZ Outward;
            public XYZ UDirection;
            public XYZ VDirection;
            public double ProjectionStart;
            public double ProjectionEnd;
            public int VisibleWallCount;
            public int VisibleOpeningCount;
            public int HiddenOpeningCount;
            public bool HasWalls;
            public bool HasOpenings;
            public bool UsedFallback;
            public string Source;
            public List<WallVisibilityItem> WallItems = new List<WallVisibilityItem>();
            public List<OpeningVisibilityItem> OpeningItems = new List<OpeningVisibilityItem>();
            public HashSet<long> AcceptedOpeningIds = new HashSet<long>();
            public HashSet<long> RejectedOpeningIds = new HashSet<long>();
            public HashSet<long> HiddenOpeningIds = new HashSet<long>();
            public HashSet<long> ExteriorComponentWallIds = new HashSet<long>();
            public List<VisibilityReferenceEntry> OpeningRefs = new List<VisibilityReferenceEntry>();
            public List<VisibilityReferenceEntry> WallRefs = new List<VisibilityReferenceEntry>();
            public List<VisibilityReferenceEntry> OverallRefs = new List<VisibilityReferenceEntry>();
        }

        /// <summary>
        /// Reference at one end of a wall, with its station, point and depth.
        /// </summary>
        private class WallEndReference
        {
            public Reference Reference;
            public double Station;
            public XYZ Point;
            public double Depth;
            public long WallId;
            public Wall Wall;
        }

        /// <summary>
        /// Audit of one start and end reference pair, with flags for validity, duplication,
        /// shortness and creation.
        /// </summary>
        private class DimensionPairAudit
        {
            public Reference StartRef;
            public double StartStation;
            public long StartElementId;
            public string StartKind;
            public string StartSource;
            public Reference EndRef;
            public double EndStation;
            public long EndElementId;
            public string EndKind;
            public string EndSource;
            public bool IsValid;
            public string Reason;
            public bool IsDuplicate;
            public bool IsTooShort;
            public bool Created;
        }

        private partial class CompleteFacadeExtentResult
        {
            public string Side;
            public XYZ Outward;
            public XYZ UDirection;
            public double ExtentStart;
            public double ExtentEnd;
            public Reference StartRef;
            public Reference EndRef;
            public string StartSource;
            public string EndSource;
            public string StartWallIds;
            public string EndWallIds;
            public bool Valid;
            public string FailureReason;
            public double FirstHitDepth;
            public double MinDepth;
            public double MaxDepth;
            public double StartDepth;
            public double EndDepth;
            public double ProjectionStart;
            public double ProjectionEnd;
            public double Length;
            public bool StartExtended;
            public bool EndExtended;
            public double StartOffset;
            public double EndOffset;
            public long StartWallId;
            public long EndWallId;
            public bool StartIsCorner;
            public bool EndIsCorner;
        }

        /// <summary>
        /// Walks the side's opening rows and checks only those now RecessedExterior that were first
        /// FullyHidden and were placed by the one-step mouth rule. A row with a mouth is left as it
        /// is and only logged. Any other row is demoted back to FullyHidden and removed from the
        /// accepted set. Returns how many rows were demoted. A null classification or row list
        /// returns 0 and logs nothing, while a null log still allows demotion.
        /// </summary>
        private static int EnforceFullyHiddenOneStepRecessMouthInvariant(
            OpeningVisibilityClassification visibility,
            System.Text.StringBuilder log)
        {
            int rejectedCount = 0;
            // Nothing is logged here, not even the count line.
            if (visibility == null || visibility.OpeningItems == null) return 0;
            for (int i = 0; i < visibility.OpeningItems.Count; i++)
            {
                var item = visibility.OpeningItems[i];
                // Null rows are skipped and are not counted.
                if (item == null) continue;
                // Only one-step recessed rows that were originally FullyHidden enter this invariant.
                bool isRecessedExterior = item.Visibility == OpeningVisibility.RecessedExterior;
                bool wasFullyHidden = string.Equals(item.OriginalVisibility, OpeningVisibility.FullyHidden.ToString(), StringComparison.Ordinal);
                bool mouthRuleSet = string.Equals(item.RecessMouthRule, "inwardOfFirstHitWithinOneStep", StringComparison.Ordinal);
                if (!isRecessedExterior || !wasFullyHidden || !mouthRuleSet) continue;

                // A mouth is present if the flag is already set, or if there is at least one
                // return connection and the return touches the envelope. Example: flag false,
                // ReturnConnectionIds {101} and touch true gives a mouth; the same with an empty
                // list gives none.
                bool hasExteriorRecessMouth = item.HasExteriorRecessMouth
                    || (item.ReturnConnectionIds != null
                        && item.ReturnConnectionIds.Count > 0
                        && item.ReturnTouchesExteriorEnvelope);

                if (hasExteriorRecessMouth)
                {
                    if (log != null)
                    {
                        log.AppendLine();
                        log.AppendLine("ONE STEP RECESSED ACCEPTANCE GATE");
                        log.AppendLine("---------------------------------");
                        log.AppendLine("Side=" + visibility.Side);
                        log.AppendLine("OpeningId=" + item.OpeningId);
                        log.AppendLine("OpeningType=" + item.OpeningType);
                        log.AppendLine("HostWallId=" + item.HostWallId);
                        log.AppendLine("OriginalVisibility=" + item.OriginalVisibility);
                        log.AppendLine("ReturnConnectionIds=" + (item.ReturnConnectionIds != null ? string.Join(",", item.ReturnConnectionIds) : ""));
                        log.AppendLine("ReturnTouchesExteriorEnvelope=" + (item.ReturnTouchesExteriorEnvelope ? "yes" : "no"));
                        log.AppendLine("ConnectedToExteriorComponent=" + (item.ConnectedToExteriorComponent ? "yes" : "no"));
                        log.AppendLine("OccluderIsFirstHitExteriorEdge=" + (item.OccluderIsFirstHitExteriorEdge ? "yes" : "no"));
                        log.AppendLine("HasExteriorRecessMouth=yes");
                        log.AppendLine("AcceptedAfterRecessMouthGate=yes");
                        // This branch does not add the id, so the log reports whether the set
                        // already held it.
                        log.AppendLine("AddedToAcceptedOpeningIdSet=" + ((visibility.AcceptedOpeningIds != null && visibility.AcceptedOpeningIds.Contains(item.OpeningId)) ? "yes" : "no"));
                        // Reference assembly runs after this gate, so the final array is not known
                        // yet.
                        log.AppendLine("AddedToFinalReferenceArray=pending");
                        log.AppendLine("FinalRejectionReason=");
                        log.AppendLine("InvariantStage=preReferenceAssembly");
                    }
                    continue;
                }

                // Every flag that would let later stages measure the opening is cleared, so the
                // row behaves as hidden from here on.
                item.Visibility = OpeningVisibility.FullyHidden;
                item.Measurable = false;
                item.ExteriorComponentCandidate = false;
                item.HasExteriorRecessMouth = false;
                item.RejectionReason = "fullyHiddenWithoutExteriorRecessMouth";
                if (visibility.AcceptedOpeningIds != null)
                {
                    // Keeps the accepted set in line with the demoted row. Remove does nothing if
                    // the id is absent.
                    visibility.AcceptedOpeningIds.Remove(item.OpeningId);
                }
                rejectedCount++;

                // Same block layout as the accepted branch, with every acceptance field set to no.
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("ONE STEP RECESSED ACCEPTANCE GATE");
                    log.AppendLine("---------------------------------");
                    log.AppendLine("Side=" + visibility.Side);
                    log.AppendLine("OpeningId=" + item.OpeningId);
                    log.AppendLine("OpeningType=" + item.OpeningType);
                    log.AppendLine("HostWallId=" + item.HostWallId);
                    log.AppendLine("OriginalVisibility=" + item.OriginalVisibility);
                    log.AppendLine("ReturnConnectionIds=" + (item.ReturnConnectionIds != null ? string.Join(",", item.ReturnConnectionIds) : ""));
                    log.AppendLine("ReturnTouchesExteriorEnvelope=" + (item.ReturnTouchesExteriorEnvelope ? "yes" : "no"));
                    log.AppendLine("ConnectedToExteriorComponent=" + (item.ConnectedToExteriorComponent ? "yes" : "no"));
                    log.AppendLine("OccluderIsFirstHitExteriorEdge=" + (item.OccluderIsFirstHitExteriorEdge ? "yes" : "no"));
                    log.AppendLine("HasExteriorRecessMouth=no");
                    log.AppendLine("AcceptedAfterRecessMouthGate=no");
                    log.AppendLine("AddedToAcceptedOpeningIdSet=no");
                    log.AppendLine("AddedToFinalReferenceArray=no");
                    log.AppendLine("FinalRejectionReason=fullyHiddenWithoutExteriorRecessMouth");
                    log.AppendLine("InvariantStage=preReferenceAssembly");
                }
            }
            // The summary line is written even when nothing was demoted.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("FullyHiddenOneStepRecessMouthInvariantRejectedCount=" + rejectedCount.ToString());
            }
            return rejectedCount;
        }

        /// <summary>
        /// Writes the gate block from an audit record for the branch that changes acceptance, so
        /// its output can be compared with the invariant's pre-assembly blocks. The opening counts
        /// as added to the set only when it was accepted and its row exists and is Measurable. A
        /// null log or audit writes nothing.
        /// </summary>
        private static void LogOneStepRecessedAcceptanceGate(
            System.Text.StringBuilder log,
            FacadeSideContext side,
            RecessedExteriorOpeningAudit audit,
            OpeningVisibilityItem ov,
            bool accepted)
        {
            if (log == null || audit == null) return;
            bool addedToSet = accepted && ov != null && ov.Measurable;
            log.AppendLine();
            log.AppendLine("ONE STEP RECESSED ACCEPTANCE GATE");
            log.AppendLine("---------------------------------");
            // Uses the audit's side, then the side context's label, then empty text.
            log.AppendLine("Side=" + (audit.Side ?? (side != null ? side.Side : "")));
            log.AppendLine("OpeningId=" + audit.OpeningId);
            log.AppendLine("OpeningType=" + audit.OpeningType);
            log.AppendLine("HostWallId=" + audit.HostWallId);
            log.AppendLine("OriginalVisibility=" + audit.OriginalVisibility);
            // The "0.###" format gives at most three decimals and drops trailing zeros: 1.5 prints
            // as "1.5" and 0.16404 as "0.164".
            log.AppendLine("RecessDepthMm=" + audit.RecessDepthFt.ToString("0.###"));
            log.AppendLine("ReturnConnectionIds=" + audit.ReturnConnectionIds);
            log.AppendLine("ReturnTouchesExteriorEnvelope=" + (audit.ReturnTouchesExteriorEnvelope ? "yes" : "no"));
            log.AppendLine("ConnectedToExteriorComponent=" + (audit.ConnectedToExteriorComponent ? "yes" : "no"));
            log.AppendLine("OccluderIsFirstHitExteriorEdge=" + (audit.OccluderIsFirstHitExteriorEdge ? "yes" : "no"));
            // Reported from the audit's IsExteriorCandidate flag.
            log.AppendLine("HasExteriorRecessMouth=" + (audit.IsExteriorCandidate ? "yes" : "no"));
            log.AppendLine("AcceptedAfterRecessMouthGate=" + (accepted ? "yes" : "no"));
            log.AppendLine("AddedToAcceptedOpeningIdSet=" + (addedToSet ? "yes" : "no"));
            // Accepted openings still wait for reference assembly, so the outcome is shown as
            // pending.
            log.AppendLine("AddedToFinalReferenceArray=" + (accepted ? "pending" : "no"));
            log.AppendLine("FinalRejectionReason=" + (accepted ? "" : (audit.RejectedReason ?? "")));
            log.AppendLine("InvariantStage=mutatingAcceptanceBranch");
        }

        /// <summary>
        /// Sets the first-hit depth to the largest Depth among Visible or OnFacade wall rows, then
        /// collects lookup walls with OutwardMin set whose depth is within SideDepthTolFt of it.
        /// Example: visible depths 2.0, 5.5 and 5.4 give 5.5. A lookup wall at 5.5 joins, while one
        /// at 2.0 joins only if the tolerance reaches 3.5. If no visible row qualifies, the same
        /// steps run over OutwardMin lookup rows. If neither has a depth, the result is 0 with an
        /// empty set.
        /// </summary>
        private static void ComputeFirstHitExteriorEnvelopeAuto(
            OpeningVisibilityClassification visibility,
            List<WallExteriorEdgeLookupItem> lookup,
            XYZ outwardDirection,
            out double firstHitDepth,
            out HashSet<long> firstHitWallIds)
        {
            // Negative infinity as the start value lets any real depth, negative ones included,
            // win the first comparison.
            firstHitDepth = double.NegativeInfinity;
            firstHitWallIds = new HashSet<long>();
            // A null classification returns here with negative infinity and an empty set, before
            // the 0 default further down.
            if (visibility == null) return;

            if (visibility.WallItems != null)
            {
                for (int i = 0; i < visibility.WallItems.Count; i++)
                {
                    var we = visibility.WallItems[i];
                    if (we == null) continue;
                    if (we.Visibility == WallVisibility.Visible
                        || we.Visibility == WallVisibility.OnFacade)
                    {
                        if (we.Depth > firstHitDepth) firstHitDepth = we.Depth;
                    }
                }
            }

            // Collects walls only when a visible row supplied a depth. A null lookup leaves the
            // set empty.
            if (!double.IsNegativeInfinity(firstHitDepth) && lookup != null)
            {
                for (int i = 0; i < lookup.Count; i++)
                {
                    var wl = lookup[i];
                    if (wl != null && wl.OutwardMin && Math.Abs(wl.Depth - firstHitDepth) <= SideDepthTolFt)
                        firstHitWallIds.Add(wl.WallId);
                }
            }

            // Fall back to the orthographic lookup only when the visible wall rows
            // contributed no depth for this side.
            if (double.IsNegativeInfinity(firstHitDepth) && lookup != null)
            {
                // First pass: the largest depth among OutwardMin lookup rows.
                for (int i = 0; i < lookup.Count; i++)
                {
                    var wl = lookup[i];
                    if (wl == null) continue;
                    if (wl.OutwardMin && wl.Depth > firstHitDepth) firstHitDepth = wl.Depth;
                }
                // Second pass: the walls at that depth. If no row had OutwardMin, the depth is
                // still negative infinity, the difference is infinite and no wall is added.
                for (int i = 0; i < lookup.Count; i++)
                {
                    var wlB = lookup[i];
                    if (wlB == null) continue;
                    if (wlB.OutwardMin && Math.Abs(wlB.Depth - firstHitDepth) <= SideDepthTolFt)
                    {
                        firstHitWallIds.Add(wlB.WallId);
                    }
                }
            }

            // Callers get 0 instead of the sentinel whenever neither source gave a depth.
            if (double.IsNegativeInfinity(firstHitDepth)) firstHitDepth = 0;
        }

        /// <summary>
        /// Returns stations with start at most end. A valid complete-facade extent longer than 1e-6
        /// ft is used first, so ExtentStart 30 and ExtentEnd 10 give 10 and 30. Otherwise the
        /// side's projection range is used under the same rule. If neither qualifies, both stay 0.
        /// </summary>
        private static void ResolveFacadeExtentStationsAuto(
            OpeningVisibilityClassification visibility,
            CompleteFacadeExtentResult completeFacadeExtent,
            out double extentStart,
            out double extentEnd)
        {
            extentStart = 0;
            extentEnd = 0;
            if (completeFacadeExtent != null && completeFacadeExtent.Valid
                && Math.Abs(completeFacadeExtent.ExtentEnd - completeFacadeExtent.ExtentStart) > 1e-6)
            {
                extentStart = Math.Min(completeFacadeExtent.ExtentStart, completeFacadeExtent.ExtentEnd);
                extentEnd = Math.Max(completeFacadeExtent.ExtentStart, completeFacadeExtent.ExtentEnd);
                return;
            }

            if (visibility != null && Math.Abs(visibility.ProjectionEnd - visibility.ProjectionStart) > 1e-6)
            {
                extentStart = Math.Min(visibility.ProjectionStart, visibility.ProjectionEnd);
                extentEnd = Math.Max(visibility.ProjectionStart, visibility.ProjectionEnd);
            }
        }

        /// <summary>
        /// Works out how a recessed opening's host wall relates to the first-hit envelope. It finds
        /// whether an occluder is a first-hit wall, which exterior-candidate walls meet the host as
        /// returns, whether any return touches a first-hit wall, and whether the host joins the
        /// exterior component. The results fill the OpeningVisibilityItem and audit fields that the
        /// mouth gate reads.
        /// </summary>
        private static void EvaluateRecessReturnTopologyAuto(
            WallExteriorEdgeLookupItem host,
            List<WallExteriorEdgeLookupItem> lookup,
            HashSet<long> firstHitWallIds,
            double firstHitDepth,
            HashSet<long> exteriorComponent,
            List<long> occludingIds,
            out List<long> returnIds,
            out bool returnTouchesFirstHit,
            out bool connectedToExteriorComponent,
            out bool occluderIsFirstHit)
        {
            returnIds = new List<long>();
            returnTouchesFirstHit = false;
            // Starts true when the host is already in the exterior component. The later steps can
            // only turn it on, never off.
            connectedToExteriorComponent = host != null && exteriorComponent != null
                && exteriorComponent.Contains(host.WallId);
            occluderIsFirstHit = false;
            if (occludingIds != null && firstHitWallIds != null)
            {
                for (int i = 0; i < occludingIds.Count; i++)
                {
                    // Stops at the first occluder that is already in the first-hit set.
                    if (firstHitWallIds.Contains(occludingIds[i])) { occluderIsFirstHit = true; break; }
                }

                // Occluders that sit at this side's first-hit depth are first-hit
                // geometry; qualify them so the first-hit envelope is complete.
                if (!occluderIsFirstHit && lookup != null)
                {
                    for (int oi = 0; oi < occludingIds.Count; oi++)
                    {
                        long occId = occludingIds[oi];
                        // Looks up the occluder's row by wall id. Occluders with no row are
                        // skipped.
                        var occItem = lookup.FirstOrDefault(t => t.WallId == occId);
                        if (occItem != null && occItem.OutwardMin
                            && Math.Abs(occItem.Depth - firstHitDepth) <= SideDepthTolFt)
                        {
                            occluderIsFirstHit = true;
                            // This adds to the caller's set, so later calls that share the set,
                            // and the return checks below, treat this occluder as first-hit.
                            firstHitWallIds.Add(occId);
                            break;
                        }
                    }
                }
            }
            // The occluder step above still runs when the host or lookup is null. Only the return
            // search is skipped.
            if (host == null || lookup == null) return;

            for (int k = 0; k < lookup.Count; k++)
            {
                var cand = lookup[k];
                // The host cannot be its own return, and only exterior candidates qualify.
                if (cand == null || cand.WallId == host.WallId) continue;
                if (!cand.IsExteriorCandidate) continue;
                // Example: with a tolerance of about 1.64 ft, a candidate whose nearest endpoint
                // is 1.2 ft from the host's becomes a return, and one at 2.0 ft does not.
                if (MinEndpointDistance(host, cand) > RecessReturnConnectTolFt) continue;
                returnIds.Add(cand.WallId);
                if (exteriorComponent != null && exteriorComponent.Contains(cand.WallId))
                    connectedToExteriorComponent = true;
                for (int q = 0; q < lookup.Count; q++)
                {
                    var deep = lookup[q];
                    if (deep == null) continue;
                    // A wall counts as first-hit if it is in the set or if it passes the same
                    // OutwardMin and depth test, so walls missing from the set are still found.
                    if (!((firstHitWallIds != null && firstHitWallIds.Contains(deep.WallId))
                        || (deep.OutwardMin
                            && Math.Abs(deep.Depth - firstHitDepth) <= SideDepthTolFt)))
                        continue;
                    if (MinEndpointDistance(cand, deep) <= RecessReturnConnectTolFt)
                    {
                        // One touching first-hit wall is enough for this return, so the inner scan
                        // stops. Other returns are still listed.
                        returnTouchesFirstHit = true; connectedToExteriorComponent = true; break;
                    }
                }
            }
            if (!connectedToExteriorComponent && exteriorComponent != null
                && exteriorComponent.Contains(host.WallId))
                connectedToExteriorComponent = true;
            // Return-touch fallback: a host close to a first-hit wall counts as
            // mouth-connected even when no return wall was found.
            if (!returnTouchesFirstHit && firstHitWallIds != null)
            {
                for (int fi = 0; fi < lookup.Count; fi++)
                {
                    var deep = lookup[fi];
                    if (deep == null) continue;
                    if (!firstHitWallIds.Contains(deep.WallId)) continue;
                    if (MinEndpointDistance(host, deep) <= RecessReturnConnectTolFt * 1.5)
                    {
                        returnTouchesFirstHit = true;
                        connectedToExteriorComponent = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Appends the full audit block for one recessed exterior opening: stations, depths, span
        /// and parallel checks, return and occluder links, ownership, classification and the chain
        /// decision. A null log or audit writes nothing.
        /// </summary>
        private static void LogRecessedExteriorOpeningAudit(
            System.Text.StringBuilder log,
            RecessedExteriorOpeningAudit a)
        {
            if (log == null || a == null) return;
            log.AppendLine();
            log.AppendLine("RECESSED EXTERIOR OPENING AUDIT");
            log.AppendLine("------------------------------");
            log.AppendLine("Side=" + a.Side);
            log.AppendLine("OpeningId=" + a.OpeningId);
            log.AppendLine("OpeningType=" + a.OpeningType);
            log.AppendLine("HostWallId=" + a.HostWallId);
            // Each numeric value is printed with at most three decimals, as in the gate block.
            log.AppendLine("OpeningStartStationMm=" + a.OpeningStationStart.ToString("0.###"));
            log.AppendLine("OpeningEndStationMm=" + a.OpeningStationEnd.ToString("0.###"));
            log.AppendLine("OpeningDepthMm=" + a.OpeningDepth.ToString("0.###"));
            log.AppendLine("FirstHitExteriorDepthMm=" + a.FirstHitDepth.ToString("0.###"));
            log.AppendLine("RecessDepthMm=" + a.RecessDepthFt.ToString("0.###"));
            log.AppendLine("ParallelToFacade=" + (a.ParallelToFacade ? "yes" : "no"));
            log.AppendLine("OpeningSpanInsideCompleteFacadeExtent=" + (a.SpanInsideCompleteFacadeExtent ? "yes" : "no"));
            log.AppendLine("ReturnConnectionIds=" + a.ReturnConnectionIds);
            log.AppendLine("ReturnTouchesExteriorEnvelope=" + (a.ReturnTouchesExteriorEnvelope ? "yes" : "no"));
            log.AppendLine("ConnectedToExteriorComponent=" + (a.ConnectedToExteriorComponent ? "yes" : "no"));
            log.AppendLine("OccludingElementIds=" + a.OccludingElementIds);
            log.AppendLine("OccluderIsFirstHitExteriorEdge=" + (a.OccluderIsFirstHitExteriorEdge ? "yes" : "no"));
            log.AppendLine("HasExteriorRecessMouth=" + (a.IsExteriorCandidate ? "yes" : "no"));
            log.AppendLine("CurrentVisibility=" + a.OriginalVisibility);
            log.AppendLine("SideOwnershipPassed=" + (a.PassesOwnership ? "yes" : "no"));
            log.AppendLine("SideOwnershipReason=" + a.OwnershipReason);
            log.AppendLine("ClassifiedAsRecessedExterior=" + (a.ClassifiedAsRecessedExterior ? "yes" : "no"));
            log.AppendLine("AcceptedIntoOpeningChain=" + (a.AcceptedIntoOpeningChain ? "yes" : "no"));
            log.AppendLine("RejectionReason=" + a.RejectedReason);
        }
    }
}
