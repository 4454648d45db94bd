/*
 * Classifies the straight walls that run roughly perpendicular to one side of a plan by whether
 * they reach the outermost visible layer of façade-parallel walls on that side, and writes a
 * detailed text log of the reasoning while only reading the model. SelectWallsForSide first
 * validates the side's station axis and outward direction. It then gathers façade-parallel walls
 * and curved curtain footprints visible in the plan and slices the side's station range into
 * intervals, each owned by the wall whose exterior lies furthest outward.
 * EvaluateFirstHitCandidate checks each perpendicular wall at its midpoint station against those
 * intervals and assigns one of eight classifications, three of which are accepted. Lengths are in
 * feet on points flattened to Z = 0, and the log reports them in millimetres through Mm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// All members are static and keep no mutable state between calls; each call builds its own
    /// wall lists and intervals, so runs for different sides do not affect each other.
    /// </summary>
    public static class FirstHitExteriorEnvelopeDiagnostics
    {
        /// <summary>
        /// Neither flag is read inside this class; the SelectWallsForSide and audit logs print
        /// their settings as literal text.
        /// </summary>
        public const bool UseFirstHitEnvelopeForWallChain = true;
        public const bool UseLegacyV2WallCandidatesForEmergencyRollback = false;

        /// <summary>
        /// Minimum absolute cosine between a wall's flattened direction and the station axis for
        /// the wall to count as façade-parallel; 0.95 admits walls within about 18° of the axis.
        /// </summary>
        private const double FacadeParallelDotMinimum = 0.95;
        /// <summary>
        /// Maximum absolute cosine for a perpendicular candidate; 0.25 admits walls at least about
        /// 75.5° from the axis. Walls between this limit and the façade limit are neither occluders
        /// nor candidates.
        /// </summary>
        private const double PerpendicularDotMaximum = 0.25;
        /// <summary>
        /// Probe length for near-miss contact, 100 mm in feet (100 / 304.8); the fallback curve
        /// sampling also takes a 25 mm step from a quarter of it.
        /// </summary>
        private const double ContactToleranceFeet = 0.32808398950131235;
        /// <summary>
        /// About 4 mm: breakpoints closer than this collapse into one, and interval coverage and
        /// adjacency tests are widened by it.
        /// </summary>
        private const double IntervalMergeToleranceFeet = 0.013123359580052493;
        /// <summary>
        /// About 25 mm: adjacent intervals with the same controller merge only if their controlling
        /// exterior depths differ by no more than this.
        /// </summary>
        private const double DepthMergeToleranceFeet = 0.08202099737532809;
        /// <summary>
        /// About 1 mm: general slack for depth comparisons, segment contact and the minimum station
        /// span of a curved footprint.
        /// </summary>
        private const double GeometryToleranceFeet = 0.0032808398950131233;
        /// <summary>
        /// About 1 mm: how far a candidate's midpoint station may lie outside an interval and still
        /// be found in it.
        /// </summary>
        private const double StationToleranceFeet = 0.0032808398950131233;

        /// <summary>
        /// Acceptance depends on the classification string alone, compared ordinally and
        /// case-sensitively; SelectWallsForSide uses it to split every candidate between
        /// AcceptedWallIds and RejectedWallIds, so a new accepted class must be added here.
        /// </summary>
        public static bool IsAcceptedWallChainClassification(string classification)
        {
            return string.Equals(classification, "DirectIntersectionWithFirstHitEnvelope", StringComparison.Ordinal)
                || string.Equals(classification, "Within100mmOfFirstHitEnvelope", StringComparison.Ordinal)
                || string.Equals(classification, "PartiallyVisibleEnvelopeTransition", StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs the full selection for its logging effect and discards the returned result; with a
        /// null log it does the geometry work and leaves no trace.
        /// </summary>
        public static void RunSideDiagnostic(
            Document doc,
            ViewPlan plan,
            string sideName,
            int sideIndex,
            XYZ stationAxis,
            XYZ outwardDirection,
            double completeStartStation,
            double completeEndStation,
            ICollection<long> originalV2InputWallIds,
            StringBuilder log)
        {
            SelectWallsForSide(
                doc,
                plan,
                sideName,
                sideIndex,
                stationAxis,
                outwardDirection,
                completeStartStation,
                completeEndStation,
                originalV2InputWallIds,
                log);
        }

        /// <summary>
        /// Returns a populated result even on failure: bad side vectors or a null document or plan
        /// end early with SelectionSucceeded false and a FailureReason. Otherwise the steps run in
        /// a fixed order, because the intervals need the collected façade walls and each candidate
        /// evaluation needs both. The log is optional and the model is only read.
        /// </summary>
        public static FirstHitWallSelectionResult SelectWallsForSide(
            Document doc,
            ViewPlan plan,
            string sideName,
            int sideIndex,
            XYZ stationAxis,
            XYZ outwardDirection,
            double completeStartStation,
            double completeEndStation,
            ICollection<long> originalV2InputWallIds,
            StringBuilder log)
        {
            FirstHitWallSelectionResult selection = new FirstHitWallSelectionResult();
            // The raw passed vectors are stored first so that a result returned after a vector
            // failure still shows what was handed in; after validation they are replaced by the
            // flattened, normalized copies.
            selection.SideName = sideName ?? string.Empty;
            selection.StationAxis = stationAxis;
            selection.OutwardDirection = outwardDirection;

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("FIRST-HIT EXTERIOR ENVELOPE DIAGNOSTIC");
                log.AppendLine("-------------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("UseFirstHitEnvelopeForWallChain=yes");
                log.AppendLine("UseLegacyV2WallCandidatesForEmergencyRollback=no");
                log.AppendLine("diagnosticMode=sharedClassifier");
                log.AppendLine("mutatesDocument=no");
                log.AppendLine("mutatesDimensions=no");
            }

            XYZ canonicalStationAxis;
            XYZ canonicalOutwardDirection;
            string vectorHandoffFailure;
            // Flattens both vectors to the plan, normalizes them, and checks that they are nearly
            // orthogonal and match the side label; all later geometry uses the normalized copies.
            bool vectorHandoffPassed = ValidatePassedSideVectors(
                sideName,
                stationAxis,
                outwardDirection,
                out canonicalStationAxis,
                out canonicalOutwardDirection,
                out vectorHandoffFailure);

            // The handoff audit is written before the pass or fail branch, so a rejected side
            // still logs the vectors it received.
            if (log != null)
            {
                AppendFirstHitVectorHandoffAudit(
                    log,
                    sideName,
                    sideIndex,
                    stationAxis,
                    outwardDirection,
                    canonicalStationAxis,
                    canonicalOutwardDirection,
                    vectorHandoffPassed,
                    vectorHandoffFailure);
            }

            if (!vectorHandoffPassed)
            {
                selection.SelectionSucceeded = false;
                // Each failing path of ValidatePassedSideVectors sets a non-empty reason, so this
                // fallback only covers a null string.
                selection.FailureReason = vectorHandoffFailure ?? "vectorHandoffFailed";
                if (log != null)
                {
                    log.AppendLine("diagnosticSideAborted=yes");
                    log.AppendLine("failureReason=" + selection.FailureReason);
                    log.AppendLine("diagnosticPassed=no");
                }
                return selection;
            }

            selection.StationAxis = canonicalStationAxis;
            selection.OutwardDirection = canonicalOutwardDirection;

            // The document and plan are checked after the vector audit, so a null plan combined
            // with bad vectors reports the vector failure rather than missingInputs.
            if (doc == null || plan == null)
            {
                selection.SelectionSucceeded = false;
                selection.FailureReason = "missingInputs";
                if (log != null)
                {
                    log.AppendLine("diagnosticSideAborted=yes");
                    log.AppendLine("failureReason=missingInputs");
                    log.AppendLine("diagnosticPassed=no");
                }
                return selection;
            }

            XYZ sa = canonicalStationAxis;
            XYZ od = canonicalOutwardDirection;

            // Copying into a HashSet gives constant-time membership tests, collapses duplicate ids
            // and turns a null input into an empty set; with an empty set every wall the rule
            // expects is reported as a missing upstream candidate.
            HashSet<long> originalIds = new HashSet<long>();
            if (originalV2InputWallIds != null)
            {
                foreach (long wid in originalV2InputWallIds)
                {
                    originalIds.Add(wid);
                }
            }

            // Holds straight walls nearly parallel to the station axis plus any non-linear curtain
            // walls, taken from the elements the collector returns for the plan view.
            List<FacadeParallelWall> facadeWalls = CollectFacadeParallelWalls(doc, plan, sa, od);
            if (log != null)
            {
                AppendCurvedOcclusionDiagnostics(log, sideName, facadeWalls);
            }

            // An empty façade list yields no intervals, which leaves every candidate without an
            // envelope and makes the selection fail with noFirstHitEnvelopeIntervals.
            List<FirstHitEnvelopeInterval> intervals = BuildFirstHitEnvelopeIntervals(
                sideName,
                facadeWalls,
                completeStartStation,
                completeEndStation);

            if (log != null)
            {
                AppendFirstHitEnvelopeMap(
                    log,
                    sideName,
                    sa,
                    od,
                    completeStartStation,
                    completeEndStation,
                    intervals,
                    facadeWalls);
            }

            // Candidates are straight walls from the same plan collector that run roughly
            // perpendicular to the station axis, each flagged with whether its id was in the
            // original input set.
            List<PerpendicularCandidate> candidates = CollectPerpendicularCandidates(doc, plan, sa, originalIds);
            List<long> ignoredOutward = new List<long>();
            // Counts only ParallelToFacade results; it is logged as
            // parallelToFacadeCandidateCount.
            int classifiedIgnoredCount = 0;
            int ordinaryInteriorStationCount = 0;
            int boundaryStationCandidateCount = 0;
            int singleFirstHitOwnerCount = 0;
            int multipleFirstHitOwnerCount = 0;

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("FIRST-HIT WALL OWNERSHIP");
                log.AppendLine("------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
            }

            // Each candidate is evaluated on its own against the same intervals and façade walls;
            // its classification then files its id in one bucket list and in exactly one of
            // AcceptedWallIds and RejectedWallIds.
            foreach (PerpendicularCandidate candidate in candidates)
            {
                if (candidate == null)
                {
                    continue;
                }

                selection.AllCandidateWallIds.Add(candidate.WallId);
                FirstHitCandidateEvaluation evaluation = EvaluateFirstHitCandidate(candidate, intervals, facadeWalls, sa, od);
                // Evaluations that stop early on missing or degenerate geometry keep the default
                // UnresolvedGeometry; the fallback here maps a null string the same way.
                string classification = evaluation.Classification ?? "UnresolvedGeometry";
                // Indexer assignment means a repeated wall id would keep its last classification
                // instead of throwing.
                selection.ClassificationByWallId[candidate.WallId] = classification;

                int ownerCount = evaluation.FirstHitOwnerIds != null ? evaluation.FirstHitOwnerIds.Count : 0;
                // A candidate counts as a boundary station when its midpoint touches more than one
                // interval, lies within about 1 mm of an interval end, or has more than one
                // first-hit owner; all others, including candidates with no owner or an early
                // exit, count as ordinary interior stations.
                if (evaluation.IsBoundaryStation)
                {
                    boundaryStationCandidateCount++;
                }
                else
                {
                    ordinaryInteriorStationCount++;
                }

                if (ownerCount > 1)
                {
                    multipleFirstHitOwnerCount++;
                }
                else if (ownerCount == 1)
                {
                    singleFirstHitOwnerCount++;
                }

                // Set when the winning owner hit shows the candidate running more than about 1 mm
                // outward past that owner's exterior depth; the candidate is still classified
                // normally and its id is only logged.
                if (evaluation.OutwardOverrunIgnored)
                {
                    ignoredOutward.Add(candidate.WallId);
                }

                // Missing upstream means the first-hit rule accepts the wall but the original
                // input lacked it; false positive means the original input had it but it is hidden
                // or detached. Other rejections of original walls, such as NoEnvelopeAtStation,
                // count as neither.
                bool missingUpstream = evaluation.ExpectedByFirstHitRule && !candidate.WasInOriginalV2Input;
                bool falsePositive = candidate.WasInOriginalV2Input
                    && (string.Equals(classification, "HiddenBehindFirstHitEnvelope", StringComparison.Ordinal)
                        || string.Equals(classification, "DetachedInternalWall", StringComparison.Ordinal));

                // The chain covers all eight strings EvaluateFirstHitCandidate produces, so each
                // candidate lands in exactly one list; a string outside the chain would match no
                // list and still be rejected below.
                if (string.Equals(classification, "DirectIntersectionWithFirstHitEnvelope", StringComparison.Ordinal))
                {
                    selection.DirectIntersectionWallIds.Add(candidate.WallId);
                }
                else if (string.Equals(classification, "Within100mmOfFirstHitEnvelope", StringComparison.Ordinal))
                {
                    selection.Within100mmWallIds.Add(candidate.WallId);
                }
                else if (string.Equals(classification, "PartiallyVisibleEnvelopeTransition", StringComparison.Ordinal))
                {
                    selection.PartiallyVisibleTransitionWallIds.Add(candidate.WallId);
                }
                else if (string.Equals(classification, "HiddenBehindFirstHitEnvelope", StringComparison.Ordinal))
                {
                    selection.HiddenBehindFirstHitWallIds.Add(candidate.WallId);
                }
                else if (string.Equals(classification, "DetachedInternalWall", StringComparison.Ordinal))
                {
                    selection.DetachedInternalWallIds.Add(candidate.WallId);
                }
                else if (string.Equals(classification, "ParallelToFacade", StringComparison.Ordinal))
                {
                    selection.ParallelWallIds.Add(candidate.WallId);
                    classifiedIgnoredCount++;
                }
                else if (string.Equals(classification, "NoEnvelopeAtStation", StringComparison.Ordinal))
                {
                    selection.NoEnvelopeWallIds.Add(candidate.WallId);
                }
                else if (string.Equals(classification, "UnresolvedGeometry", StringComparison.Ordinal))
                {
                    selection.UnresolvedWallIds.Add(candidate.WallId);
                }

                // ExpectedByFirstHitRule is true only for the same three classes accepted here, so
                // every accepted wall is also an expected one.
                if (IsAcceptedWallChainClassification(classification))
                {
                    selection.AcceptedWallIds.Add(candidate.WallId);
                }
                else
                {
                    selection.RejectedWallIds.Add(candidate.WallId);
                }

                if (missingUpstream)
                {
                    selection.MissingUpstreamCandidateWallIds.Add(candidate.WallId);
                }

                if (falsePositive)
                {
                    selection.FalsePositiveOriginalV2WallIds.Add(candidate.WallId);
                }

                if (log != null)
                {
                    AppendFirstHitBoundaryDiagnostic(
                        log,
                        sideName,
                        candidate,
                        evaluation,
                        missingUpstream,
                        falsePositive);
                }
            }

            // Gap and first-hit counts are taken from the merged intervals, so adjacent pieces
            // with one owner count once.
            int exteriorGapCount = intervals.Count(
                delegate (FirstHitEnvelopeInterval i)
                {
                    return i != null && string.Equals(i.Classification, "ExteriorGap", StringComparison.Ordinal);
                });

            int firstHitIntervalCount = intervals.Count(
                delegate (FirstHitEnvelopeInterval i)
                {
                    return i != null && string.Equals(i.Classification, "FirstHitEnvelope", StringComparison.Ordinal);
                });

            // ownershipPassed is stricter than SelectionSucceeded: it also fails on any unresolved
            // candidate or any disagreement with the original input, yet it drives only the logged
            // pass flags, not the returned result.
            bool ownershipPassed = selection.UnresolvedWallIds.Count == 0
                && firstHitIntervalCount > 0
                && selection.MissingUpstreamCandidateWallIds.Count == 0
                && selection.FalsePositiveOriginalV2WallIds.Count == 0;

            // Success needs at least one first-hit interval and one accepted wall. For example, a
            // side with façade intervals but only detached perpendicular walls fails with
            // noAcceptedFirstHitWalls.
            selection.SelectionSucceeded = firstHitIntervalCount > 0 && selection.AcceptedWallIds.Count > 0;
            if (!selection.SelectionSucceeded && string.IsNullOrEmpty(selection.FailureReason))
            {
                selection.FailureReason = firstHitIntervalCount == 0
                    ? "noFirstHitEnvelopeIntervals"
                    : "noAcceptedFirstHitWalls";
            }

            // Three summary blocks repeat many of the same lists for different readers of the log;
            // Distinct keeps repeated ids out of the printed lists.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("TRIMMED ENVELOPE INTERSECTION SUMMARY");
                log.AppendLine("-------------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("perpendicularCandidateCount=" + candidates.Count.ToString());
                log.AppendLine("directIntersectionWallIds=" + string.Join(",", selection.DirectIntersectionWallIds.Distinct()));
                log.AppendLine("within100mmWallIds=" + string.Join(",", selection.Within100mmWallIds.Distinct()));
                log.AppendLine("partiallyVisibleTransitionWallIds=" + string.Join(",", selection.PartiallyVisibleTransitionWallIds.Distinct()));
                log.AppendLine("hiddenBehindFirstHitWallIds=" + string.Join(",", selection.HiddenBehindFirstHitWallIds.Distinct()));
                log.AppendLine("detachedInternalWallIds=" + string.Join(",", selection.DetachedInternalWallIds.Distinct()));
                log.AppendLine("outwardExtensionIgnoredWallIds=" + string.Join(",", ignoredOutward.Distinct()));
                log.AppendLine("missingUpstreamCandidateWallIds=" + string.Join(",", selection.MissingUpstreamCandidateWallIds.Distinct()));
                log.AppendLine("falsePositiveOriginalV2WallIds=" + string.Join(",", selection.FalsePositiveOriginalV2WallIds.Distinct()));
                log.AppendLine("intersectionOwnershipPassed=" + (ownershipPassed ? "yes" : "no"));

                log.AppendLine();
                log.AppendLine("FIRST-HIT BOUNDARY OWNERSHIP SUMMARY");
                log.AppendLine("------------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("candidateCount=" + candidates.Count.ToString());
                log.AppendLine("ordinaryInteriorStationCount=" + ordinaryInteriorStationCount.ToString());
                log.AppendLine("boundaryStationCandidateCount=" + boundaryStationCandidateCount.ToString());
                log.AppendLine("singleFirstHitOwnerCount=" + singleFirstHitOwnerCount.ToString());
                log.AppendLine("multipleFirstHitOwnerCount=" + multipleFirstHitOwnerCount.ToString());
                log.AppendLine("missingUpstreamCandidateWallIds=" + string.Join(",", selection.MissingUpstreamCandidateWallIds.Distinct()));
                log.AppendLine("falsePositiveOriginalV2WallIds=" + string.Join(",", selection.FalsePositiveOriginalV2WallIds.Distinct()));
                log.AppendLine("boundaryOwnershipPassed=" + (ownershipPassed ? "yes" : "no"));

                log.AppendLine();
                log.AppendLine("FIRST-HIT ENVELOPE SUMMARY");
                log.AppendLine("--------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("firstHitIntervalCount=" + firstHitIntervalCount.ToString());
                log.AppendLine("exteriorGapCount=" + exteriorGapCount.ToString());
                log.AppendLine("perpendicularCandidateCount=" + candidates.Count.ToString());
                log.AppendLine("directIntersectionWallIds=" + string.Join(",", selection.DirectIntersectionWallIds.Distinct()));
                log.AppendLine("within100mmFirstHitWallIds=" + string.Join(",", selection.Within100mmWallIds.Distinct()));
                log.AppendLine("partiallyVisibleTransitionWallIds=" + string.Join(",", selection.PartiallyVisibleTransitionWallIds.Distinct()));
                log.AppendLine("hiddenBehindFirstHitWallIds=" + string.Join(",", selection.HiddenBehindFirstHitWallIds.Distinct()));
                log.AppendLine("detachedInternalWallIds=" + string.Join(",", selection.DetachedInternalWallIds.Distinct()));
                log.AppendLine("missingUpstreamCandidateWallIds=" + string.Join(",", selection.MissingUpstreamCandidateWallIds.Distinct()));
                log.AppendLine("falsePositiveOriginalV2WallIds=" + string.Join(",", selection.FalsePositiveOriginalV2WallIds.Distinct()));
                log.AppendLine("unresolvedWallIds=" + string.Join(",", selection.UnresolvedWallIds.Distinct()));
                log.AppendLine("parallelToFacadeCandidateCount=" + classifiedIgnoredCount.ToString());
                log.AppendLine("acceptedFirstHitWallIds=" + string.Join(",", selection.AcceptedWallIds.Distinct()));
                log.AppendLine("rejectedFirstHitWallIds=" + string.Join(",", selection.RejectedWallIds.Distinct()));
                log.AppendLine("diagnosticPassed=" + (ownershipPassed ? "yes" : "no"));
            }

            return selection;
        }

        /// <summary>
        /// Null inputs give an empty list rather than an exception.
        /// </summary>
        public static List<Wall> ResolveAcceptedWalls(Document doc, FirstHitWallSelectionResult selection)
        {
            List<Wall> walls = new List<Wall>();
            if (doc == null || selection == null || selection.AcceptedWallIds == null)
            {
                return walls;
            }

            // Duplicates are skipped and the order follows AcceptedWallIds, which is the candidate
            // collection order.
            foreach (long wid in selection.AcceptedWallIds.Distinct())
            {
                // Ids that no longer resolve to a Wall are dropped silently, so the returned count
                // can be smaller than AcceptedWallIds.
                Wall w = doc.GetElement(GalroLiaElementIdCompat.Create(wid)) as Wall;
                if (w != null)
                {
                    walls.Add(w);
                }
            }

            return walls;
        }

        /// <summary>
        /// Compares dimension reference counts taken before and after the diagnostic; a difference
        /// in any of the three pairs marks the output changed and fails the audit. A null log makes
        /// the call a no-op.
        /// </summary>
        public static void LogNonMutationAudit(
            StringBuilder log,
            string sideName,
            int openingRefsBefore,
            int openingRefsAfter,
            int wallRefsBefore,
            int wallRefsAfter,
            int overallRefsBefore,
            int overallRefsAfter)
        {
            if (log == null)
            {
                return;
            }

            // Example: wall references 6 before and 7 after give dimensionOutputChanged=yes and
            // auditPassed=no even when the other two pairs match.
            bool mutated = openingRefsBefore != openingRefsAfter
                || wallRefsBefore != wallRefsAfter
                || overallRefsBefore != overallRefsAfter;

            log.AppendLine();
            log.AppendLine("DIAGNOSTIC NON-MUTATION AUDIT");
            log.AppendLine("-----------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("UseFirstHitEnvelopeForWallChain=yes");
            log.AppendLine("openingReferenceCountBefore=" + openingRefsBefore.ToString());
            log.AppendLine("openingReferenceCountAfter=" + openingRefsAfter.ToString());
            log.AppendLine("wallReferenceCountBefore=" + wallRefsBefore.ToString());
            log.AppendLine("wallReferenceCountAfter=" + wallRefsAfter.ToString());
            log.AppendLine("overallReferenceCountBefore=" + overallRefsBefore.ToString());
            log.AppendLine("overallReferenceCountAfter=" + overallRefsAfter.ToString());
            log.AppendLine("dimensionOutputChanged=" + (mutated ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (mutated ? "no" : "yes"));
        }

        /// <summary>
        /// Returns 0 for a null or invalid id, a non-Dimension element or a missing reference
        /// array, so callers cannot tell "no references" from "not found".
        /// </summary>
        public static int CountDimensionReferences(Document doc, ElementId dimId)
        {
            if (doc == null || dimId == null || dimId == ElementId.InvalidElementId)
            {
                return 0;
            }

            Dimension dim = doc.GetElement(dimId) as Dimension;
            if (dim == null || dim.References == null)
            {
                return 0;
            }

            // Counts every reference the dimension holds, including any repeated ones.
            return dim.References.Size;
        }

        /// <summary>
        /// Builds the façade-parallel records for one side with station ranges and depths along the
        /// given axes. Straight walls need the parallel test; non-linear walls are kept only when
        /// they are curtain walls, as occlusion footprints and without any direction test. The
        /// result keeps the collector's order.
        /// </summary>
        private static List<FacadeParallelWall> CollectFacadeParallelWalls(
            Document doc,
            ViewPlan plan,
            XYZ sa,
            XYZ od)
        {
            List<FacadeParallelWall> result = new List<FacadeParallelWall>();
            // Every record is stamped with the plan's generating level rather than the wall's own
            // level; a view without one gets InvalidElementId.
            ElementId levelId = plan.GenLevel != null ? plan.GenLevel.Id : ElementId.InvalidElementId;

            foreach (Wall wall in new FilteredElementCollector(doc, plan.Id).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (wall == null)
                {
                    continue;
                }

                // Kind defaults to Basic so that a wall whose type cannot be read is kept rather
                // than dropped; any kind other than Basic or Curtain is skipped.
                WallKind kind = WallKind.Basic;
                try
                {
                    if (wall.WallType != null)
                    {
                        kind = wall.WallType.Kind;
                    }

                    if (kind != WallKind.Basic && kind != WallKind.Curtain)
                    {
                        continue;
                    }
                }
                catch
                {
                }

                // Walls without a curve location, such as those placed by point, are skipped.
                LocationCurve lc = wall.Location as LocationCurve;
                if (lc == null || lc.Curve == null)
                {
                    continue;
                }

                Line line = lc.Curve as Line;
                if (line != null)
                {
                    // The direction is flattened before the parallel test so any vertical
                    // component is ignored; a purely vertical direction flattens to zero length
                    // and the wall is skipped.
                    XYZ axis = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
                    if (axis.GetLength() < 1e-9)
                    {
                        continue;
                    }

                    axis = axis.Normalize();
                    // Abs makes the test independent of drawing direction: a wall drawn either way
                    // along the façade passes.
                    if (Math.Abs(axis.DotProduct(sa)) < FacadeParallelDotMinimum)
                    {
                        continue;
                    }

                    XYZ ss0 = ProjectToPlanXY(line.GetEndPoint(0));
                    XYZ ss1 = ProjectToPlanXY(line.GetEndPoint(1));

                    // Stations are coordinates along sa; with sa = (1,0,0), endpoints at x = 12
                    // and x = 2 give stations 12 and 2, stored as StationMin 2 and StationMax 12.
                    double station0 = ss0.DotProduct(sa);
                    double station1 = ss1.DotProduct(sa);

                    XYZ mid = (ss0 + ss1) * 0.5;
                    // Depth is measured along od from the location line's midpoint, so a larger
                    // depth is further outward.
                    double centerDepth = mid.DotProduct(od);

                    // Width falls back to 0 if reading it throws, which makes the exterior depth
                    // equal the centre depth.
                    double width = 0.0;
                    try
                    {
                        width = wall.Width;
                    }
                    catch
                    {
                        width = 0.0;
                    }

                    // Adding half the width outward means a 0.8 ft wall centred at depth 20 ft
                    // ranks at 20.4 ft; this value decides which wall owns each interval.
                    double canonicalExteriorDepth = centerDepth + width * 0.5;

                    result.Add(new FacadeParallelWall
                    {
                        WallId = GalroLiaElementIdCompat.GetValue(wall.Id),
                        Wall = wall,
                        Start = ss0,
                        End = ss1,
                        Axis = axis,
                        StationMin = Math.Min(station0, station1),
                        StationMax = Math.Max(station0, station1),
                        CenterDepth = centerDepth,
                        ExteriorDepth = canonicalExteriorDepth,
                        PlanarWidth = width,
                        LevelId = levelId,
                        IsOcclusionFootprint = false,
                        IsCurvedCurtain = false,
                        GeometryMethod = "location-line"
                    });
                    // Straight walls never reach the curved path, so straight curtain walls become
                    // physical occluders while only non-linear curtain walls become occlusion-only
                    // footprints.
                    continue;
                }

                // Non-linear basic walls fall through this test and are left out entirely.
                if (kind == WallKind.Curtain)
                {
                    FacadeParallelWall curved;
                    if (TryCollectCurvedCurtainOcclusionFootprint(doc, plan, wall, sa, od, levelId, out curved)
                        && curved != null)
                    {
                        result.Add(curved);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a station and depth box for a non-linear curtain wall from sampled plan points,
        /// preferring the view's triangulated solid geometry and falling back to points along the
        /// location curve. Returns false when too few points remain or their station span is under
        /// about 1 mm.
        /// </summary>
        private static bool TryCollectCurvedCurtainOcclusionFootprint(
            Document doc,
            ViewPlan plan,
            Wall wall,
            XYZ sa,
            XYZ od,
            ElementId levelId,
            out FacadeParallelWall footprint)
        {
            footprint = null;
            if (wall == null || sa == null || od == null)
            {
                return false;
            }

            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null || lc.Curve == null)
            {
                return false;
            }

            Curve curve = lc.Curve;
            string geometryMethod = "tessellated-fallback";
            int tessellatedSegmentCount = 0;

            double physicalThickness = 0.0;
            // Thickness falls back to 0 when Width throws, so the footprint then adds nothing
            // beyond the sampled depth.
            try
            {
                physicalThickness = wall.Width;
            }
            catch
            {
                physicalThickness = 0.0;
            }

            List<XYZ> sampledPoints = new List<XYZ>();

            try
            {
                // View-specific geometry without references limits the sample to what the plan
                // shows; every face is triangulated and its vertices flattened, giving a point
                // cloud whose extremes bound the footprint.
                Options geometryOptions = new Options();
                geometryOptions.ComputeReferences = false;
                geometryOptions.IncludeNonVisibleObjects = false;
                if (plan != null)
                {
                    geometryOptions.View = plan;
                }

                GeometryElement geometry = wall.get_Geometry(geometryOptions);
                if (geometry != null)
                {
                    foreach (GeometryObject geometryObject in geometry)
                    {
                        // Only top-level solids with faces are read; other geometry objects, such
                        // as instances or curves, are skipped.
                        Solid solid = geometryObject as Solid;
                        if (solid == null || solid.Faces == null || solid.Faces.Size == 0)
                        {
                            continue;
                        }

                        foreach (Face face in solid.Faces)
                        {
                            Mesh mesh = null;
                            // A face that fails to triangulate is skipped rather than failing the
                            // whole wall.
                            try
                            {
                                mesh = face.Triangulate();
                            }
                            catch
                            {
                                mesh = null;
                            }

                            if (mesh == null)
                            {
                                continue;
                            }

                            for (int i = 0; i < mesh.Vertices.Count; i++)
                            {
                                XYZ point = ProjectToPlanXY(mesh.Vertices[i]);
                                if (point != null)
                                {
                                    sampledPoints.Add(point);
                                }
                            }
                        }
                    }

                    // Two points are enough to label the result solid-footprint.
                    if (sampledPoints.Count >= 2)
                    {
                        geometryMethod = "solid-footprint";
                    }
                }
            }
            catch
            {
                // Any exception while reading geometry discards the partial samples, so the
                // fallback starts from an empty list.
                sampledPoints.Clear();
            }

            if (sampledPoints.Count < 2)
            {
                // The fallback step is 25 mm, a quarter of the 100 mm contact length.
                double targetSegmentLength = 0.25 * ContactToleranceFeet;
                try
                {
                    // The curve's own tessellation is tried first; an exception leaves whatever
                    // points were already added.
                    IList<XYZ> tess = curve.Tessellate();
                    if (tess != null)
                    {
                        foreach (XYZ point in tess)
                        {
                            if (point != null)
                            {
                                sampledPoints.Add(ProjectToPlanXY(point));
                            }
                        }
                    }
                }
                catch
                {
                }

                // Fewer than four tessellated points are discarded in favour of uniform parameter
                // sampling.
                if (sampledPoints.Count < 4)
                {
                    sampledPoints.Clear();
                    double t0r = curve.GetEndParameter(0);
                    double t1r = curve.GetEndParameter(1);
                    // Steps are max(8, ceil(length / 25 mm)) capped at 256; a 10 ft arc gives
                    // ceil(10 / 0.082) = 122 steps and so 123 points, and a very long arc stops at
                    // 257 points.
                    int maxSub = Math.Max(8, (int)Math.Ceiling(curve.Length / targetSegmentLength));
                    if (maxSub > 256)
                    {
                        maxSub = 256;
                    }

                    for (int i = 0; i <= maxSub; i++)
                    {
                        double t = t0r + (t1r - t0r) * ((double)i / (double)maxSub);
                        try
                        {
                            sampledPoints.Add(ProjectToPlanXY(curve.Evaluate(t, true)));
                        }
                        catch
                        {
                        }
                    }
                }

                // Whichever path produced the points, the stored segment count is taken from the
                // point count.
                tessellatedSegmentCount = sampledPoints.Count;
                geometryMethod = "tessellated-fallback";
            }
            else
            {
                tessellatedSegmentCount = sampledPoints.Count;
            }

            if (sampledPoints.Count < 2)
            {
                return false;
            }

            // The extreme initial values let the first point set all four bounds; bestStart and
            // bestEnd are just the first and last samples in gathering order, not the station
            // extremes.
            double sMin = double.MaxValue;
            double sMax = double.MinValue;
            double dMin = double.MaxValue;
            double dMax = double.MinValue;
            XYZ bestStart = sampledPoints[0];
            XYZ bestEnd = sampledPoints[sampledPoints.Count - 1];

            foreach (XYZ point in sampledPoints)
            {
                if (point == null)
                {
                    continue;
                }

                double s = point.DotProduct(sa);
                double d = point.DotProduct(od);

                if (s < sMin)
                {
                    sMin = s;
                }

                if (s > sMax)
                {
                    sMax = s;
                }

                if (d < dMin)
                {
                    dMin = d;
                }

                if (d > dMax)
                {
                    dMax = d;
                }
            }

            // A footprint with no usable point or a station span under about 1 mm is rejected, as
            // it would add breakpoints with no width.
            if (sMin == double.MaxValue || (sMax - sMin) < GeometryToleranceFeet)
            {
                return false;
            }

            // Exterior depth takes the outermost sampled depth and adds half the thickness on top,
            // with a negative thickness treated as zero.
            double exteriorDepth = dMax + Math.Max(0.0, physicalThickness * 0.5);
            // The chord between first and last samples serves as the footprint's axis; if they
            // coincide the station axis is used instead.
            XYZ chord = bestEnd - bestStart;
            if (chord.GetLength() < 1e-9)
            {
                chord = sa;
            }
            else
            {
                chord = new XYZ(chord.X, chord.Y, 0.0).Normalize();
            }

            // CenterDepth is the midpoint of the sampled depth range; IsOcclusionFootprint lets
            // the record own intervals while keeping it out of the physical intersection tests.
            footprint = new FacadeParallelWall
            {
                WallId = GalroLiaElementIdCompat.GetValue(wall.Id),
                Wall = wall,
                Start = bestStart,
                End = bestEnd,
                Axis = chord,
                StationMin = sMin,
                StationMax = sMax,
                CenterDepth = 0.5 * (dMin + dMax),
                ExteriorDepth = exteriorDepth,
                PlanarWidth = physicalThickness,
                LevelId = levelId,
                IsOcclusionFootprint = true,
                IsCurvedCurtain = true,
                GeometryMethod = geometryMethod,
                TessellatedSegmentCount = Math.Max(0, tessellatedSegmentCount - 1)
            };

            return true;
        }

        /// <summary>
        /// Writes one block per curved curtain footprint; the counts and pass flags in it are fixed
        /// text.
        /// </summary>
        private static void AppendCurvedOcclusionDiagnostics(StringBuilder log, string sideName, List<FacadeParallelWall> wallsByExteriority)
        {
            if (log == null || wallsByExteriority == null)
            {
                return;
            }

            foreach (FacadeParallelWall wall in wallsByExteriority)
            {
                if (wall == null || !wall.IsCurvedCurtain)
                {
                    continue;
                }

                log.AppendLine();
                log.AppendLine("CURVED CURTAIN OCCLUSION FOOTPRINT");
                log.AppendLine("----------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("curvedCurtainWallId=" + wall.WallId.ToString());
                log.AppendLine("locationCurveType=non-linear");
                log.AppendLine("geometryMethod=" + (wall.GeometryMethod ?? string.Empty));
                log.AppendLine("tessellatedSegmentCount=" + wall.TessellatedSegmentCount.ToString());
                log.AppendLine("physicalThicknessMm=" + Mm(wall.PlanarWidth).ToString());
                log.AppendLine("stationRangeMm=" + Mm(wall.StationMin).ToString() + ".." + Mm(wall.StationMax).ToString());
                // The printed depth range runs from CenterDepth to ExteriorDepth rather than from
                // the sampled minimum depth.
                log.AppendLine("depthRangeMm=" + Mm(wall.CenterDepth).ToString() + ".." + Mm(wall.ExteriorDepth).ToString());
                log.AppendLine("occlusionIntervalCount=1");
                log.AppendLine("usedAsFirstHitOccluder=yes");
                log.AppendLine("usedAsV2WallCandidate=no");
                log.AppendLine("footprintPassed=yes");
                log.AppendLine("failureReason=");
            }
        }

        /// <summary>
        /// Builds contiguous station intervals across the side, each owned by the covering wall
        /// with the greatest ExteriorDepth at its midpoint or marked ExteriorGap. Example: side
        /// 0–20 ft, wall A over 0–12 at depth 10 and wall B over 8–20 at depth 10.5 give pieces
        /// [0,8] A, [8,12] B with A as deeper layer, and [12,20] B; the last two merge, leaving
        /// [0,8] A as index 0 and [8,20] B as index 1.
        /// </summary>
        private static List<FirstHitEnvelopeInterval> BuildFirstHitEnvelopeIntervals(
            string sideName,
            List<FacadeParallelWall> wallsByExteriority,
            double completeStartStation,
            double completeEndStation)
        {
            List<FirstHitEnvelopeInterval> built = new List<FirstHitEnvelopeInterval>();
            if (wallsByExteriority == null || wallsByExteriority.Count == 0)
            {
                return built;
            }

            double sideStartStation = completeStartStation;
            double sideEndStation = completeEndStation;

            // A start and end closer than about 4 mm are treated as no range, and the side range
            // becomes the union of the façade walls' station ranges.
            if (Math.Abs(sideEndStation - sideStartStation) < IntervalMergeToleranceFeet)
            {
                sideStartStation = wallsByExteriority.Min(
                    delegate (FacadeParallelWall w)
                    {
                        return w.StationMin;
                    });
                sideEndStation = wallsByExteriority.Max(
                    delegate (FacadeParallelWall w)
                    {
                        return w.StationMax;
                    });
            }

            // Swapping makes the range ascending whichever way the caller measured it.
            if (sideStartStation > sideEndStation)
            {
                double swapStation = sideStartStation;
                sideStartStation = sideEndStation;
                sideEndStation = swapStation;
            }

            // Breakpoints are the side ends plus every wall end; ends more than 4 mm outside the
            // side range are dropped, so walls reaching past the side are clipped to it.
            List<double> breakpoints = new List<double> { sideStartStation, sideEndStation };
            foreach (FacadeParallelWall wall in wallsByExteriority)
            {
                breakpoints.Add(wall.StationMin);
                breakpoints.Add(wall.StationMax);
            }

            breakpoints = breakpoints
                .Distinct()
                .OrderBy(delegate (double station)
                {
                    return station;
                })
                .Where(
                delegate (double station)
                {
                    return station >= sideStartStation - IntervalMergeToleranceFeet
                        && station <= sideEndStation + IntervalMergeToleranceFeet;
                })
                .ToList();

            // Each breakpoint is compared with the last one kept, so 0, 0.01 and 0.02 ft keep 0
            // and 0.02 and drop 0.01.
            List<double> mergedBreakpoints = new List<double>();
            foreach (double station in breakpoints)
            {
                if (mergedBreakpoints.Count == 0
                    || Math.Abs(station - mergedBreakpoints[mergedBreakpoints.Count - 1]) > IntervalMergeToleranceFeet)
                {
                    mergedBreakpoints.Add(station);
                }
            }

            List<FirstHitEnvelopeInterval> rawIntervals = new List<FirstHitEnvelopeInterval>();
            for (int i = 0; i < mergedBreakpoints.Count - 1; i++)
            {
                double startStation = mergedBreakpoints[i];
                double endStation = mergedBreakpoints[i + 1];
                // Pieces shorter than about 2 mm are skipped.
                if (endStation - startStation < 0.006561679790026247)
                {
                    continue;
                }

                // Coverage is decided at the piece midpoint only, so each piece has a single
                // owner; wall ranges are widened by about 4 mm at each end for this test.
                double midStation = 0.5 * (startStation + endStation);

                List<FacadeParallelWall> coveringWalls = wallsByExteriority
                    .Where(
                        delegate (FacadeParallelWall wall)
                        {
                            return midStation >= wall.StationMin - IntervalMergeToleranceFeet
                                && midStation <= wall.StationMax + IntervalMergeToleranceFeet;
                        })
                    .OrderByDescending(
                        delegate (FacadeParallelWall wall)
                        {
                            return wall.ExteriorDepth;
                        })
                    .ToList();

                FirstHitEnvelopeInterval interval = new FirstHitEnvelopeInterval();
                interval.SideName = sideName;
                interval.StartStation = startStation;
                interval.EndStation = endStation;

                // Gaps use controller 0 and depth 0; later code treats controller 0 as no owner.
                if (coveringWalls.Count == 0)
                {
                    interval.Classification = "ExteriorGap";
                    interval.ControllingWallId = 0;
                    interval.ControllingDepth = 0.0;
                }
                else
                {
                    FacadeParallelWall controller = coveringWalls[0];
                    interval.Classification = "FirstHitEnvelope";
                    interval.ControllingWallId = controller.WallId;
                    interval.ControllingDepth = controller.ExteriorDepth;
                    interval.CoveringWallIds = coveringWalls.Select(
                        delegate (FacadeParallelWall w)
                        {
                            return w.WallId;
                        }).ToList();
                    // The deeper-layer list is the covering list without the controller, still
                    // ordered from outermost inward.
                    interval.DeeperFacadeLayerWallIds = coveringWalls.Skip(1).Select(
                        delegate (FacadeParallelWall w)
                        {
                            return w.WallId;
                        }).ToList();
                }

                rawIntervals.Add(interval);
            }

            // Adjacent pieces merge while they share classification and controller, their
            // controlling depths differ by no more than 25 mm, and they touch within 4 mm.
            int canonicalIntervalIndex = 0;
            int currentIndex = 0;
            while (currentIndex < rawIntervals.Count)
            {
                FirstHitEnvelopeInterval currentInterval = rawIntervals[currentIndex];
                int nextIndex = currentIndex + 1;
                for (; nextIndex < rawIntervals.Count; nextIndex++)
                {
                    FirstHitEnvelopeInterval next = rawIntervals[nextIndex];
                    // Neighbouring gaps also merge, because both carry controller 0 and depth 0.
                    bool mergeable = string.Equals(currentInterval.Classification, next.Classification, StringComparison.Ordinal)
                        && currentInterval.ControllingWallId == next.ControllingWallId
                        && Math.Abs(currentInterval.ControllingDepth - next.ControllingDepth) <= DepthMergeToleranceFeet
                        && Math.Abs(next.StartStation - currentInterval.EndStation) <= IntervalMergeToleranceFeet;
                    if (!mergeable)
                    {
                        break;
                    }

                    currentInterval.EndStation = next.EndStation;
                    foreach (long id in next.CoveringWallIds)
                    {
                        if (!currentInterval.CoveringWallIds.Contains(id))
                        {
                            currentInterval.CoveringWallIds.Add(id);
                        }
                    }

                    foreach (long id in next.DeeperFacadeLayerWallIds)
                    {
                        if (!currentInterval.DeeperFacadeLayerWallIds.Contains(id))
                        {
                            currentInterval.DeeperFacadeLayerWallIds.Add(id);
                        }
                    }
                }

                // Indexes are renumbered from 0 in station order, one per merged interval, so they
                // are unique within a side.
                currentInterval.IntervalIndex = canonicalIntervalIndex++;
                built.Add(currentInterval);
                currentIndex = nextIndex;
            }

            return built;
        }

        /// <summary>
        /// Collects straight walls whose flattened direction is at least about 75.5° from the
        /// station axis; non-linear walls are never candidates.
        /// </summary>
        private static List<PerpendicularCandidate> CollectPerpendicularCandidates(
            Document doc,
            ViewPlan plan,
            XYZ sa,
            HashSet<long> originalIds)
        {
            List<PerpendicularCandidate> result = new List<PerpendicularCandidate>();

            foreach (Wall wall in new FilteredElementCollector(doc, plan.Id).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (wall == null)
                {
                    continue;
                }

                try
                {
                    // Unlike the façade collector, a wall with no type is kept here, and an
                    // exception while reading the type also keeps it.
                    if (wall.WallType != null
                        && wall.WallType.Kind != WallKind.Basic
                        && wall.WallType.Kind != WallKind.Curtain)
                    {
                        continue;
                    }
                }
                catch
                {
                }

                LocationCurve lc = wall.Location as LocationCurve;
                if (lc == null || lc.Curve == null)
                {
                    continue;
                }

                Line line = lc.Curve as Line;
                if (line == null)
                {
                    continue;
                }

                XYZ axis = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
                if (axis.GetLength() < 1e-9)
                {
                    continue;
                }

                axis = axis.Normalize();
                // The same 0.25 limit is applied again in EvaluateFirstHitCandidate on the
                // flattened endpoints.
                if (Math.Abs(axis.DotProduct(sa)) > PerpendicularDotMaximum)
                {
                    continue;
                }

                XYZ start = ProjectToPlanXY(line.GetEndPoint(0));
                XYZ end = ProjectToPlanXY(line.GetEndPoint(1));

                double width = 0.0;
                try
                {
                    width = wall.Width;
                }
                catch
                {
                    width = 0.0;
                }

                // WasInOriginalV2Input is fixed here from the id set and later drives the
                // missing-upstream and false-positive checks.
                long wallId = GalroLiaElementIdCompat.GetValue(wall.Id);
                result.Add(new PerpendicularCandidate
                {
                    WallId = wallId,
                    Wall = wall,
                    Start = start,
                    End = end,
                    Axis = axis,
                    Width = width,
                    WasInOriginalV2Input = originalIds != null && originalIds.Contains(wallId)
                });
            }

            return result;
        }

        /// <summary>
        /// Classifies one candidate by a fixed order of tests, returning at the first that applies:
        /// degenerate geometry (UnresolvedGeometry), not perpendicular (ParallelToFacade), no owner
        /// at its station (NoEnvelopeAtStation), a physical owner face reached
        /// (PartiallyVisibleEnvelopeTransition or DirectIntersectionWithFirstHitEnvelope), an
        /// outward probe touching an owner face (Within100mmOfFirstHitEnvelope), occlusion-only
        /// owners or a hit on an inner layer (HiddenBehindFirstHitEnvelope), otherwise
        /// DetachedInternalWall. The order matters: a wall that reaches an owner face and also an
        /// inner layer is accepted.
        /// </summary>
        private static FirstHitCandidateEvaluation EvaluateFirstHitCandidate(
            PerpendicularCandidate candidate,
            List<FirstHitEnvelopeInterval> intervals,
            List<FacadeParallelWall> wallsByExteriority,
            XYZ stationAxis,
            XYZ outwardDirection)
        {
            FirstHitCandidateEvaluation evaluation = new FirstHitCandidateEvaluation();
            // This field is only a reported figure matching the 1 mm station tolerance; the
            // lookups below use StationToleranceFeet.
            evaluation.BoundaryToleranceMm = 1.0;

            if (candidate == null || candidate.Start == null || candidate.End == null || candidate.Axis == null
                || stationAxis == null || outwardDirection == null)
            {
                evaluation.FailureReason = "missingCandidateGeometry";
                return evaluation;
            }

            // Both axes are flattened and normalized again so the evaluation does not depend on
            // the caller having done it; a zero-length vector ends the evaluation as unresolved.
            XYZ od = outwardDirection;
            if (od.GetLength() > 1e-9)
            {
                od = new XYZ(od.X, od.Y, 0.0).Normalize();
            }
            else
            {
                evaluation.FailureReason = "invalidOutwardDirection";
                return evaluation;
            }

            XYZ sa = stationAxis;
            if (sa.GetLength() > 1e-9)
            {
                sa = new XYZ(sa.X, sa.Y, 0.0).Normalize();
            }
            else
            {
                evaluation.FailureReason = "invalidStationAxis";
                return evaluation;
            }

            evaluation.CandidateStart = ProjectToPlanXY(candidate.Start);
            evaluation.CandidateEnd = ProjectToPlanXY(candidate.End);
            XYZ candidateSegment = evaluation.CandidateEnd - evaluation.CandidateStart;
            double candidateLength = candidateSegment.GetLength();
            evaluation.CandidateLengthMm = candidateLength * 304.8;
            // A zero-length candidate stays UnresolvedGeometry, which fails ownershipPassed for
            // the whole side.
            if (candidateLength < 1e-9)
            {
                evaluation.FailureReason = "zeroLengthCandidate";
                return evaluation;
            }

            evaluation.CandidateAxis = candidateSegment.Normalize();
            // A failure here gives ParallelToFacade, which is rejected.
            evaluation.IsPerpendicular = Math.Abs(evaluation.CandidateAxis.DotProduct(sa)) <= PerpendicularDotMaximum;
            if (!evaluation.IsPerpendicular)
            {
                evaluation.Classification = "ParallelToFacade";
                evaluation.ExpectedByFirstHitRule = false;
                evaluation.FailureReason = "candidate is not perpendicular to selected façade";
                return evaluation;
            }

            evaluation.StartDepth = evaluation.CandidateStart.DotProduct(od);
            evaluation.EndDepth = evaluation.CandidateEnd.DotProduct(od);
            // Whichever endpoint is not more than about 1 mm shallower than the other is stored as
            // InteriorPoint, with near-ties going to the start.
            if (evaluation.StartDepth >= evaluation.EndDepth - GeometryToleranceFeet)
            {
                evaluation.InteriorEndIndex = 0;
                evaluation.InteriorPoint = evaluation.CandidateStart;
                evaluation.ExteriorPoint = evaluation.CandidateEnd;
            }
            else
            {
                evaluation.InteriorEndIndex = 1;
                evaluation.InteriorPoint = evaluation.CandidateEnd;
                evaluation.ExteriorPoint = evaluation.CandidateStart;
            }

            // The candidate is placed on the side by its midpoint station; endpoints at stations
            // 9.9 and 10.1 ft give 10.0 ft, logged as 3048 mm.
            double stationMid = ((evaluation.CandidateStart + evaluation.CandidateEnd) * 0.5).DotProduct(sa);
            evaluation.CandidateStationMm = Mm(stationMid);
            evaluation.CandidateStationFeet = stationMid;

            // A station sitting on a shared breakpoint returns both neighbouring intervals.
            List<FirstHitEnvelopeInterval> stationIntervals = FindIntervalsAtStation(intervals, stationMid, StationToleranceFeet);
            foreach (FirstHitEnvelopeInterval interval in stationIntervals)
            {
                if (interval != null)
                {
                    evaluation.CandidateEnvelopeIntervalIndexes.Add(interval.IntervalIndex);
                }
            }

            // Only first-hit intervals with a real controller can supply owners; gaps are dropped
            // here.
            List<FirstHitEnvelopeInterval> firstHits = stationIntervals
                .Where(
                    delegate (FirstHitEnvelopeInterval i)
                    {
                        return i != null
                            && string.Equals(i.Classification, "FirstHitEnvelope", StringComparison.Ordinal)
                            && i.ControllingWallId != 0;
                    })
                .ToList();

            // Owners are deduplicated in interval order, so the first id belongs to the
            // lowest-station first-hit interval; the depths are recorded alongside.
            HashSet<long> seenOwnerIds = new HashSet<long>();
            foreach (FirstHitEnvelopeInterval firstHit in firstHits)
            {
                if (seenOwnerIds.Add(firstHit.ControllingWallId))
                {
                    evaluation.FirstHitOwnerIds.Add(firstHit.ControllingWallId);
                    evaluation.FirstHitOwnerDepthsMm.Add(Mm(firstHit.ControllingDepth));
                }
            }

            // More than one owner makes the station a boundary even when the interval test alone
            // does not.
            evaluation.IsBoundaryStation = IsIntervalBoundaryStation(stationMid, stationIntervals, StationToleranceFeet)
                || evaluation.FirstHitOwnerIds.Count > 1;

            // Deeper owners gather every non-owner wall covering the station in a first-hit
            // interval, first from the interval's deeper-layer list and then from its covering
            // list, without duplicates.
            HashSet<long> firstHitOwnerSet = new HashSet<long>(evaluation.FirstHitOwnerIds);
            foreach (FirstHitEnvelopeInterval firstHit in firstHits)
            {
                if (firstHit == null)
                {
                    continue;
                }

                if (firstHit.DeeperFacadeLayerWallIds != null)
                {
                    foreach (long deeperId in firstHit.DeeperFacadeLayerWallIds)
                    {
                        if (!firstHitOwnerSet.Contains(deeperId) && !evaluation.DeeperFacadeOwnerIds.Contains(deeperId))
                        {
                            evaluation.DeeperFacadeOwnerIds.Add(deeperId);
                        }
                    }
                }

                if (firstHit.CoveringWallIds != null)
                {
                    foreach (long coveringId in firstHit.CoveringWallIds)
                    {
                        if (!firstHitOwnerSet.Contains(coveringId)
                            && !evaluation.DeeperFacadeOwnerIds.Contains(coveringId)
                            && !evaluation.FirstHitOwnerIds.Contains(coveringId))
                        {
                            evaluation.DeeperFacadeOwnerIds.Add(coveringId);
                        }
                    }
                }
            }

            // With no owner the candidate lies over an exterior gap or outside every interval; the
            // first interval found, if any, is still recorded for the log.
            if (evaluation.FirstHitOwnerIds.Count == 0)
            {
                evaluation.Classification = "NoEnvelopeAtStation";
                evaluation.ExpectedByFirstHitRule = false;
                evaluation.FailureReason = "no first-hit envelope at candidate station";
                evaluation.EnvelopeIntervalIndex = stationIntervals.Count > 0 ? stationIntervals[0].IntervalIndex : -1;
                evaluation.PrimaryIntervalIndex = evaluation.EnvelopeIntervalIndex;
                return evaluation;
            }

            // The primary interval is the lowest-station first-hit interval at the station; later
            // branches may replace the controlling owner but not this index.
            FirstHitEnvelopeInterval primaryFirstHit = firstHits[0];
            evaluation.EnvelopeIntervalIndex = primaryFirstHit.IntervalIndex;
            evaluation.EnvelopeControllingWallId = primaryFirstHit.ControllingWallId;
            evaluation.PrimaryIntervalIndex = primaryFirstHit.IntervalIndex;
            evaluation.ControllingOwnerId = primaryFirstHit.ControllingWallId;
            evaluation.ControllingDepth = primaryFirstHit.ControllingDepth;

            // Each physical owner is tried for a hit on its face nearer the candidate; occlusion
            // footprints are skipped.
            FirstHitOwnerHit bestOwnerHit = null;
            foreach (long firstHitOwnerId in evaluation.FirstHitOwnerIds)
            {
                FacadeParallelWall firstHitOwner = FindWallById(wallsByExteriority, firstHitOwnerId);
                // FindWallById can return null, in which case TryIntersectCandidateWithOwner
                // returns false and the owner is skipped.
                if (firstHitOwner != null && firstHitOwner.IsOcclusionFootprint)
                {
                    continue;
                }

                FirstHitOwnerHit ownerHit;
                if (!TryIntersectCandidateWithOwner(
                        evaluation.CandidateStart,
                        evaluation.CandidateEnd,
                        evaluation.CandidateAxis,
                        od,
                        firstHitOwner,
                        out ownerHit))
                {
                    continue;
                }

                // The hit with the least outward overrun wins; TieBreakDistance is always 0, so an
                // exact tie keeps the earlier owner. Overruns of 0.2 ft and 0 ft pick the second
                // owner.
                if (bestOwnerHit == null
                    || ownerHit.OutwardOverrunFeet < bestOwnerHit.OutwardOverrunFeet
                    || (Math.Abs(ownerHit.OutwardOverrunFeet - bestOwnerHit.OutwardOverrunFeet) < 1e-9
                        && ownerHit.TieBreakDistance < bestOwnerHit.TieBreakDistance))
                {
                    bestOwnerHit = ownerHit;
                }
            }

            // A returned hit always has OnFiniteFacadeRun set, so this branch runs whenever any
            // physical owner face was reached; both outcomes inside it are accepted.
            if (bestOwnerHit != null && bestOwnerHit.OnFiniteFacadeRun)
            {
                ApplyOwnerHit(evaluation, bestOwnerHit, od);
                evaluation.TransitionHasPhysicalOwnerIntersection = true;
                // A next owner counts only if it exists and differs from the owner that was hit.
                long nextOwnerId = FindNextEnvelopeOwner(intervals, stationMid, bestOwnerHit.WallId, GeometryToleranceFeet);
                evaluation.NextEnvelopeOwnerId = nextOwnerId;
                evaluation.TransitionHasValidNextOwner = nextOwnerId != 0 && nextOwnerId != bestOwnerHit.WallId;

                // A transition needs at least 50 mm of visible candidate, a different owner nearby
                // along the side, a hit on a deeper covering layer, and more visible than blocked
                // samples.
                bool visibleSpanLongEnough = evaluation.VisibleCandidateLengthMm >= 50.0;
                bool hasValidNextOwner = evaluation.TransitionHasValidNextOwner;
                // Only walls covering the station in first-hit intervals are tested here, not the
                // wider hidden-layer search used later.
                bool intersectsDeeperLayer = IntersectsAnyOwner(
                    evaluation.CandidateStart,
                    evaluation.CandidateEnd,
                    evaluation.CandidateAxis,
                    od,
                    evaluation.DeeperFacadeOwnerIds,
                    wallsByExteriority);
                bool continuityPassed = ValidateTransitionVisibility(
                    evaluation,
                    candidate,
                    bestOwnerHit,
                    wallsByExteriority,
                    od,
                    intersectsDeeperLayer);
                evaluation.TransitionPhysicalContinuityPassed = continuityPassed;

                if (visibleSpanLongEnough && hasValidNextOwner && continuityPassed && !evaluation.VisibilityGapOnlyRejected)
                {
                    evaluation.Classification = "PartiallyVisibleEnvelopeTransition";
                    evaluation.ExpectedByFirstHitRule = true;
                    evaluation.FailureReason = string.Empty;
                    evaluation.TransitionAtBoundary = evaluation.IsBoundaryStation;
                    return evaluation;
                }

                // Records that a next owner existed but continuity failed;
                // ValidateTransitionVisibility may already have set this flag.
                if (hasValidNextOwner && !continuityPassed)
                {
                    evaluation.VisibilityGapOnlyRejected = true;
                }

                // Any hit that does not qualify as a transition is still accepted as a direct
                // intersection.
                evaluation.Classification = "DirectIntersectionWithFirstHitEnvelope";
                evaluation.ExpectedByFirstHitRule = true;
                evaluation.FailureReason = string.Empty;
                evaluation.TransitionAtBoundary = evaluation.IsBoundaryStation;
                return evaluation;
            }

            XYZ interiorPoint;
            XYZ extensionDirection;
            double interiorShortfall;
            // Reached when no physical owner face was hit; it applies when the candidate's outer
            // end stops more than about 1 mm short of the outermost owner depth.
            if (TryMeasureInteriorShortfall(
                    evaluation.CandidateStart,
                    evaluation.CandidateEnd,
                    evaluation.CandidateAxis,
                    od,
                    evaluation.FirstHitOwnerIds,
                    wallsByExteriority,
                    out interiorPoint,
                    out extensionDirection,
                    out interiorShortfall))
            {
                evaluation.CandidateStopsShortInside = true;
                evaluation.InteriorShortfallMm = interiorShortfall * 304.8;
                evaluation.IntersectionDirection = extensionDirection;

                double bestContactDistance = double.MaxValue;
                long bestContactOwnerId = 0;
                bool contactFound = false;
                // The probe runs 100 mm outward from the outer end along the candidate's own axis;
                // an outer end 0.1 ft (about 30 mm) from an owner face reaches it, while one 0.6
                // ft away does not.
                XYZ extensionEnd = interiorPoint + extensionDirection * ContactToleranceFeet;

                foreach (long ownerId in evaluation.FirstHitOwnerIds)
                {
                    evaluation.ExtensionTestedOwnerIds.Add(ownerId);
                    FacadeParallelWall owner = FindWallById(wallsByExteriority, ownerId);
                    // Footprints and ids not found among the façade walls are still listed as
                    // tested but cannot give contact.
                    if (owner == null || owner.IsOcclusionFootprint)
                    {
                        continue;
                    }

                    XYZ faceStart;
                    XYZ faceEnd;
                    // The face tested is the one on the side facing the outer end, and the contact
                    // distance is the plain distance from that end to the face segment.
                    GetExteriorFaceSegment(owner, interiorPoint, out faceStart, out faceEnd);
                    double contactDistance = DistanceToSegment2D(interiorPoint, faceStart, faceEnd);
                    // Contact counts on a proper crossing of probe and face, when they come within
                    // about 1 mm, or when the probe tip lies within about 1 mm of the face; the
                    // nearest such owner is kept.
                    if (SegmentsIntersect2D(interiorPoint, extensionEnd, faceStart, faceEnd)
                        || SegmentToSegmentDistance2D(interiorPoint, extensionEnd, faceStart, faceEnd) <= GeometryToleranceFeet
                        || DistanceToSegment2D(extensionEnd, faceStart, faceEnd) <= GeometryToleranceFeet)
                    {
                        contactFound = true;
                        if (contactDistance < bestContactDistance)
                        {
                            bestContactDistance = contactDistance;
                            bestContactOwnerId = ownerId;
                        }
                    }
                }

                evaluation.ExtensionContactFound = contactFound;
                evaluation.ContactToleranceMatched = contactFound;
                // The contact distance must also be at most about 100 mm; the owner found then
                // replaces the controlling owner.
                if (contactFound && bestContactDistance <= 0.3280839905013124)
                {
                    evaluation.ExtensionContactDistanceMm = bestContactDistance * 304.8;
                    evaluation.ExtensionContactOwnerId = bestContactOwnerId;
                    evaluation.EnvelopeIntersectionOwnerId = bestContactOwnerId;
                    evaluation.ControllingOwnerId = bestContactOwnerId;
                    evaluation.Classification = "Within100mmOfFirstHitEnvelope";
                    evaluation.ExpectedByFirstHitRule = true;
                    evaluation.FailureReason = string.Empty;
                    return evaluation;
                }
            }

            // Sorts the owners into occlusion footprints and physical walls to decide whether only
            // curved footprints control this station.
            bool hasPhysicalOwner = false;
            bool hasOcclusionOwner = false;
            foreach (long ownerId in evaluation.FirstHitOwnerIds)
            {
                FacadeParallelWall owner = FindWallById(wallsByExteriority, ownerId);
                if (owner == null)
                {
                    continue;
                }

                if (owner.IsOcclusionFootprint)
                {
                    hasOcclusionOwner = true;
                }
                else
                {
                    hasPhysicalOwner = true;
                }
            }

            // When every owner found is an occlusion-only footprint, the candidate is hidden
            // whatever it touches.
            if (hasOcclusionOwner && !hasPhysicalOwner)
            {
                evaluation.NearestOccludingWallIds = evaluation.FirstHitOwnerIds.ToList();
                evaluation.Classification = "HiddenBehindFirstHitEnvelope";
                evaluation.ExpectedByFirstHitRule = false;
                evaluation.FailureReason = "candidate station controlled by occlusion-only curved curtain footprint";
                return evaluation;
            }

            // Tests the covering walls that are not owners first; a hit on one means the candidate
            // reaches only an inner layer.
            bool intersectsHiddenLayer = IntersectsAnyOwner(
                evaluation.CandidateStart,
                evaluation.CandidateEnd,
                evaluation.CandidateAxis,
                od,
                evaluation.DeeperFacadeOwnerIds,
                wallsByExteriority);

            // If none is hit, the search widens to every façade wall on the side, at any station,
            // whose exterior depth lies more than about 1 mm inside every owner's depth.
            if (!intersectsHiddenLayer)
            {
                List<long> hiddenWallIds = new List<long>();
                if (wallsByExteriority != null)
                {
                    foreach (FacadeParallelWall wall in wallsByExteriority)
                    {
                        if (wall == null || firstHitOwnerSet.Contains(wall.WallId))
                        {
                            continue;
                        }

                        bool behindAllFirstHits = true;
                        foreach (FirstHitEnvelopeInterval firstHit in firstHits)
                        {
                            // A wall at or outward of any one owner's depth, within about 1 mm, is
                            // left out of the hidden set.
                            if (wall.ExteriorDepth >= firstHit.ControllingDepth - GeometryToleranceFeet)
                            {
                                behindAllFirstHits = false;
                                break;
                            }
                        }

                        if (behindAllFirstHits)
                        {
                            hiddenWallIds.Add(wall.WallId);
                        }
                    }
                }

                intersectsHiddenLayer = IntersectsAnyOwner(
                    evaluation.CandidateStart,
                    evaluation.CandidateEnd,
                    evaluation.CandidateAxis,
                    od,
                    hiddenWallIds,
                    wallsByExteriority);

                // On a hit, all hidden-set ids are added to DeeperFacadeOwnerIds for the log, not
                // only the one hit.
                if (intersectsHiddenLayer)
                {
                    foreach (long hiddenWallId in hiddenWallIds)
                    {
                        if (!evaluation.DeeperFacadeOwnerIds.Contains(hiddenWallId))
                        {
                            evaluation.DeeperFacadeOwnerIds.Add(hiddenWallId);
                        }
                    }
                }
            }

            // Hidden candidates are rejected and, when they were in the original input, flagged as
            // false positives.
            if (intersectsHiddenLayer && evaluation.FirstHitOwnerIds.Count > 0)
            {
                evaluation.NearestOccludingWallIds = evaluation.FirstHitOwnerIds.ToList();
                evaluation.Classification = "HiddenBehindFirstHitEnvelope";
                evaluation.ExpectedByFirstHitRule = false;
                evaluation.FailureReason = "candidate intersects only a deeper façade wall hidden by nearer first-hit envelope";
                return evaluation;
            }

            // Reached when no face, probe or inner layer was met; this is rejected as well.
            evaluation.Classification = "DetachedInternalWall";
            evaluation.ExpectedByFirstHitRule = false;
            evaluation.FailureReason = "candidate does not intersect or reach visible first-hit envelope";
            return evaluation;
        }

        /// <summary>
        /// Linear search returning the first record with the id, or null for a null list or an
        /// unknown id.
        /// </summary>
        private static FacadeParallelWall FindWallById(List<FacadeParallelWall> walls, long wallId)
        {
            if (walls == null)
            {
                return null;
            }

            return walls.FirstOrDefault(
                delegate (FacadeParallelWall wall)
                {
                    return wall != null && wall.WallId == wallId;
                });
        }

        /// <summary>
        /// Copies the winning hit into the evaluation; the hidden length equals the overrun, and
        /// both overrun flags use the 1 mm tolerance.
        /// </summary>
        private static void ApplyOwnerHit(
            FirstHitCandidateEvaluation evaluation,
            FirstHitOwnerHit ownerHit,
            XYZ outwardDirection)
        {
            evaluation.EnvelopeIntersectionOwnerId = ownerHit.WallId;
            evaluation.EnvelopeIntersectionPoint = ownerHit.Point;
            evaluation.IntersectionOnFiniteFacadeRun = ownerHit.OnFiniteFacadeRun;
            evaluation.IntersectionParameterOnCandidate = ownerHit.ParameterOnCandidate;
            evaluation.CandidateCrossesEnvelope = ownerHit.CrossesEnvelope;
            evaluation.OutwardOverrunMm = ownerHit.OutwardOverrunFeet * 304.8;
            // An overrun of 0.2 ft logs a hidden length of 60.96 mm and sets both
            // OutwardOverrunIgnored and TrimmedAtEnvelope.
            evaluation.OutwardOverrunIgnored = ownerHit.OutwardOverrunFeet > GeometryToleranceFeet;
            evaluation.TrimmedAtEnvelope = ownerHit.CrossesEnvelope || ownerHit.OutwardOverrunFeet > GeometryToleranceFeet;
            evaluation.VisibleCandidateStart = ownerHit.VisibleStart;
            evaluation.VisibleCandidateEnd = ownerHit.VisibleEnd;
            evaluation.VisibleCandidateLengthMm = ownerHit.VisibleLengthFeet * 304.8;
            evaluation.HiddenCandidateLengthMm = ownerHit.OutwardOverrunFeet * 304.8;
            evaluation.ControllingOwnerId = ownerHit.WallId;
            evaluation.ControllingDepth = ownerHit.ExteriorDepth;
            evaluation.IntersectionDirection = outwardDirection;
        }

        /// <summary>
        /// Intersects the candidate with the owner face nearer its midpoint and measures how far
        /// the candidate passes outward beyond the owner's exterior depth. A strict segment
        /// crossing is tried first; failing that, segments within about 1 mm are accepted if the
        /// face midpoint's projection onto the candidate lies within about 3 mm of the face.
        /// Returns false for null inputs or when neither holds.
        /// </summary>
        private static bool TryIntersectCandidateWithOwner(
            XYZ candidateStart,
            XYZ candidateEnd,
            XYZ candidateAxis,
            XYZ outwardDirection,
            FacadeParallelWall wall,
            out FirstHitOwnerHit ownerHit)
        {
            ownerHit = null;
            if (candidateStart == null || candidateEnd == null || wall == null || outwardDirection == null)
            {
                return false;
            }

            XYZ midpoint = (candidateStart + candidateEnd) * 0.5;
            XYZ faceStart;
            XYZ faceEnd;
            GetExteriorFaceSegment(wall, midpoint, out faceStart, out faceEnd);
            // Null face ends fall back to the owner's location line.
            if (faceStart == null || faceEnd == null)
            {
                faceStart = wall.Start;
                faceEnd = wall.End;
            }

            XYZ hitPoint;
            double parameterOnCandidate;
            bool intersects = TryIntersectSegments2D(candidateStart, candidateEnd, faceStart, faceEnd, out hitPoint, out parameterOnCandidate);
            if (!intersects)
            {
                if (SegmentToSegmentDistance2D(candidateStart, candidateEnd, faceStart, faceEnd) > GeometryToleranceFeet)
                {
                    return false;
                }

                // The hit point becomes the projection of the face midpoint onto the candidate,
                // clamped to its ends.
                XYZ candidateSegment = candidateEnd - candidateStart;
                parameterOnCandidate = Clamp01(
                    ((faceStart + faceEnd) * 0.5 - candidateStart).DotProduct(candidateSegment)
                    / Math.Max(1e-18, candidateSegment.DotProduct(candidateSegment)));
                hitPoint = candidateStart + candidateSegment * parameterOnCandidate;
                // About 3 mm: the projected point must lie this close to the face for a near miss
                // to count.
                if (DistanceToSegment2D(hitPoint, faceStart, faceEnd) > 0.00984251968503937)
                {
                    return false;
                }

                intersects = true;
            }

            double exteriorDepth = wall.ExteriorDepth;
            double startDepth = candidateStart.DotProduct(outwardDirection);
            double endDepth = candidateEnd.DotProduct(outwardDirection);
            double outerDepth = Math.Max(startDepth, endDepth);
            double innerDepth = Math.Min(startDepth, endDepth);

            // Since intersects is true at this point, crosses ends up true exactly when the
            // candidate's outer end is more than about 1 mm past the exterior depth.
            bool crosses = outerDepth > exteriorDepth + GeometryToleranceFeet
                && innerDepth < exteriorDepth - GeometryToleranceFeet;
            if (!crosses && outerDepth > exteriorDepth + GeometryToleranceFeet && intersects)
            {
                crosses = true;
            }

            // Endpoints at depths 19.5 and 20.2 ft against an exterior depth of 20.0 ft give an
            // overrun of 0.2 ft, and the visible part runs from the 19.5 ft end to the hit point.
            double outwardOverrun = Math.Max(0.0, outerDepth - exteriorDepth);
            XYZ visibleStart = startDepth <= endDepth ? candidateStart : candidateEnd;
            XYZ visibleEnd = hitPoint;
            double visibleLength = visibleStart.DistanceTo(visibleEnd);

            ownerHit = new FirstHitOwnerHit
            {
                WallId = wall.WallId,
                Point = hitPoint,
                ParameterOnCandidate = parameterOnCandidate,
                OnFiniteFacadeRun = intersects,
                CrossesEnvelope = crosses || outwardOverrun > GeometryToleranceFeet,
                OutwardOverrunFeet = outwardOverrun,
                VisibleLengthFeet = visibleLength,
                TieBreakDistance = 0.0,
                ExteriorDepth = exteriorDepth,
                VisibleStart = visibleStart,
                VisibleEnd = visibleEnd
            };
            return true;
        }

        /// <summary>
        /// True as soon as any listed owner yields a hit; unknown ids make
        /// TryIntersectCandidateWithOwner return false and are passed over.
        /// </summary>
        private static bool IntersectsAnyOwner(
            XYZ candidateStart,
            XYZ candidateEnd,
            XYZ candidateAxis,
            XYZ outwardDirection,
            List<long> ownerIds,
            List<FacadeParallelWall> wallsByExteriority)
        {
            if (ownerIds == null || ownerIds.Count == 0)
            {
                return false;
            }

            foreach (long ownerId in ownerIds)
            {
                FacadeParallelWall owner = FindWallById(wallsByExteriority, ownerId);
                FirstHitOwnerHit ownerHit;
                if (TryIntersectCandidateWithOwner(candidateStart, candidateEnd, candidateAxis, outwardDirection, owner, out ownerHit)
                    && ownerHit != null
                    && ownerHit.OnFiniteFacadeRun)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Measures how far the candidate's outer end stops inside the outermost listed owner's
        /// ExteriorDepth. Candidate depths 18.0 and 19.7 ft against owner depth 20.0 ft give a
        /// shortfall of 0.3 ft, the 19.7 ft end as interiorPoint, and the candidate axis turned
        /// outward.
        /// </summary>
        private static bool TryMeasureInteriorShortfall(
            XYZ candidateStart,
            XYZ candidateEnd,
            XYZ candidateAxis,
            XYZ outwardDirection,
            List<long> ownerIds,
            List<FacadeParallelWall> wallsByExteriority,
            out XYZ interiorPoint,
            out XYZ extensionDirection,
            out double shortfallFeet)
        {
            interiorPoint = null;
            extensionDirection = null;
            shortfallFeet = double.MaxValue;

            if (ownerIds == null || ownerIds.Count == 0)
            {
                return false;
            }

            double startDepth = candidateStart.DotProduct(outwardDirection);
            double endDepth = candidateEnd.DotProduct(outwardDirection);
            double ownerDepth = double.MinValue;
            foreach (long ownerId in ownerIds)
            {
                FacadeParallelWall owner = FindWallById(wallsByExteriority, ownerId);
                if (owner != null && owner.ExteriorDepth > ownerDepth)
                {
                    ownerDepth = owner.ExteriorDepth;
                }
            }

            if (ownerDepth == double.MinValue)
            {
                return false;
            }

            // Returns false when the outer end is within about 1 mm of, or beyond, the owner
            // depth, since that case belongs to the intersection tests.
            if (Math.Max(startDepth, endDepth) >= ownerDepth - GeometryToleranceFeet)
            {
                return false;
            }

            // The end with the greater outward depth is the one the probe starts from.
            interiorPoint = startDepth >= endDepth ? candidateStart : candidateEnd;
            extensionDirection = candidateAxis;
            // The axis is flipped when needed so the probe always heads outward.
            if (extensionDirection.DotProduct(outwardDirection) < 0.0)
            {
                extensionDirection = extensionDirection.Negate();
            }

            shortfallFeet = ownerDepth - Math.Max(startDepth, endDepth);
            return shortfallFeet > GeometryToleranceFeet;
        }

        /// <summary>
        /// Samples five points along the visible span and counts one as blocked when another façade
        /// wall covering the candidate's station has its exterior more than about 1 mm outward of
        /// the sample; the first blocker per sample is filed by kind.
        /// </summary>
        private static bool ValidateTransitionVisibility(
            FirstHitCandidateEvaluation evaluation,
            PerpendicularCandidate candidate,
            FirstHitOwnerHit ownerHit,
            List<FacadeParallelWall> wallsByExteriority,
            XYZ outwardDirection,
            bool intersectsDeeperLayer)
        {
            if (evaluation == null || ownerHit == null || candidate == null)
            {
                return false;
            }

            evaluation.TransitionHasPhysicalOwnerIntersection = ownerHit.OnFiniteFacadeRun;
            evaluation.TransitionUsesContactTolerance = false;

            // Without a hit on a deeper layer the transition fails at once and no samples are
            // taken.
            if (!intersectsDeeperLayer)
            {
                evaluation.VisibilityGapOnlyRejected = true;
                evaluation.TransitionPhysicalContinuityPassed = false;
                return false;
            }

            // Falls back to the candidate start and the hit point when no visible span was
            // recorded.
            XYZ rayStart = evaluation.VisibleCandidateStart ?? candidate.Start;
            XYZ rayEnd = evaluation.VisibleCandidateEnd ?? ownerHit.Point;
            if (rayStart == null || rayEnd == null || outwardDirection == null)
            {
                return false;
            }

            int visibleRayCount = 0;
            int blockedRayCount = 0;
            // Samples sit at 10, 30, 50, 70 and 90 % of the span, so the ends are not tested.
            for (int rayIndex = 0; rayIndex < 5; rayIndex++)
            {
                double fraction = (rayIndex + 0.5) / 5.0;
                XYZ samplePoint = rayStart + (rayEnd - rayStart) * fraction;
                double sampleDepth = samplePoint.DotProduct(outwardDirection);
                bool blocked = false;

                if (wallsByExteriority != null)
                {
                    foreach (FacadeParallelWall wall in wallsByExteriority)
                    {
                        // The owner that was hit never blocks, and only walls whose exterior lies
                        // outward of the sample can.
                        if (wall == null || wall.WallId == ownerHit.WallId || wall.ExteriorDepth <= sampleDepth + GeometryToleranceFeet)
                        {
                            continue;
                        }

                        // Every sample uses the candidate's midpoint station, so only the sample
                        // depth changes between samples.
                        double station = evaluation.CandidateStationFeet;
                        if (station < wall.StationMin - GeometryToleranceFeet || station > wall.StationMax + GeometryToleranceFeet)
                        {
                            continue;
                        }

                        blocked = true;
                        // Curved footprints are checked first; a straight wall is then filed as
                        // curtain or basic by its type, with Basic as the default when the type
                        // cannot be read.
                        if (wall.IsCurvedCurtain)
                        {
                            if (!evaluation.TransitionOccludingCurvedCurtainIds.Contains(wall.WallId))
                            {
                                evaluation.TransitionOccludingCurvedCurtainIds.Add(wall.WallId);
                            }
                            break;
                        }

                        WallKind kind = WallKind.Basic;
                        try
                        {
                            if (wall.Wall != null && wall.Wall.WallType != null)
                            {
                                kind = wall.Wall.WallType.Kind;
                            }
                        }
                        catch
                        {
                        }

                        // Each branch breaks after filing, so only the first blocking wall in list
                        // order is recorded per sample.
                        if (kind == WallKind.Curtain)
                        {
                            if (!evaluation.TransitionOccludingStraightCurtainIds.Contains(wall.WallId))
                            {
                                evaluation.TransitionOccludingStraightCurtainIds.Add(wall.WallId);
                            }
                            break;
                        }

                        if (!evaluation.TransitionOccludingBasicWallIds.Contains(wall.WallId))
                        {
                            evaluation.TransitionOccludingBasicWallIds.Add(wall.WallId);
                        }
                        break;
                    }
                }

                if (blocked)
                {
                    blockedRayCount++;
                }
                else
                {
                    visibleRayCount++;
                }
            }

            evaluation.TransitionVisibleRayCount = visibleRayCount;
            evaluation.TransitionBlockedRayCount = blockedRayCount;
            // Fails with no visible samples or more blocked than visible: 3 blocked and 2 visible
            // fails, 2 blocked and 3 visible passes; five samples rule out a tie.
            if (visibleRayCount <= 0 || blockedRayCount > visibleRayCount)
            {
                evaluation.VisibilityGapOnlyRejected = true;
                return false;
            }

            // Passing also needs the physical hit and a valid next owner; the caller sets
            // TransitionHasValidNextOwner before calling, so this check sees the real value.
            return evaluation.TransitionHasPhysicalOwnerIntersection
                && evaluation.TransitionHasValidNextOwner
                && intersectsDeeperLayer;
        }

        /// <summary>
        /// Finds the first interval in station order controlled by another wall that contains the
        /// station within tolerance or ends within 25 × tolerance of it. Failing that, it takes the
        /// other owner whose interval midpoint is nearest, if that is at most about 500 mm away,
        /// and otherwise returns 0.
        /// </summary>
        private static long FindNextEnvelopeOwner(
            List<FirstHitEnvelopeInterval> intervals,
            double station,
            long currentOwnerId,
            double tolerance)
        {
            if (intervals == null)
            {
                return 0;
            }

            List<FirstHitEnvelopeInterval> ordered = intervals
                .Where(
                    delegate (FirstHitEnvelopeInterval i)
                    {
                        return i != null
                            && string.Equals(i.Classification, "FirstHitEnvelope", StringComparison.Ordinal)
                            && i.ControllingWallId != 0;
                    })
                .OrderBy(
                    delegate (FirstHitEnvelopeInterval i)
                    {
                        return Math.Min(i.StartStation, i.EndStation);
                    })
                .ToList();

            if (ordered.Count == 0)
            {
                return 0;
            }

            foreach (FirstHitEnvelopeInterval interval in ordered)
            {
                if (interval.ControllingWallId == currentOwnerId)
                {
                    continue;
                }

                double low = Math.Min(interval.StartStation, interval.EndStation);
                double high = Math.Max(interval.StartStation, interval.EndStation);
                // With the 1 mm tolerance passed in, the end reach is about 25 mm: against A over
                // [0,8] ft, station 8.05 ft is 15 mm from A's end and returns A.
                if (Math.Abs(station - low) <= tolerance * 25.0
                    || Math.Abs(station - high) <= tolerance * 25.0
                    || (station >= low - tolerance && station <= high + tolerance))
                {
                    return interval.ControllingWallId;
                }
            }

            // Fallback by interval midpoint: with A over [0,8] ft its midpoint is 4 ft, so a
            // station at 10 ft is 6 ft away and gets no owner.
            long nearestOwnerId = 0;
            double nearestDistance = double.MaxValue;
            foreach (FirstHitEnvelopeInterval interval in ordered)
            {
                if (interval.ControllingWallId == currentOwnerId)
                {
                    continue;
                }

                double distance = Math.Abs(0.5 * (interval.StartStation + interval.EndStation) - station);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestOwnerId = interval.ControllingWallId;
                }
            }

            // About 500 mm is the furthest a midpoint may be for the fallback owner.
            if (nearestDistance <= 1.6404199475065617)
            {
                return nearestOwnerId;
            }

            return 0;
        }

        /// <summary>
        /// Solves a0 + λA·(a1 − a0) = b0 + λB·(b1 − b0) with 2D cross products and accepts both
        /// parameters within a 1e-6 slack of [0,1], clamping λA for the hit point.
        /// </summary>
        private static bool TryIntersectSegments2D(
            XYZ a0,
            XYZ a1,
            XYZ b0,
            XYZ b1,
            out XYZ hitPoint,
            out double parameterOnA)
        {
            hitPoint = null;
            parameterOnA = 0.0;
            if (a0 == null || a1 == null || b0 == null || b1 == null)
            {
                return false;
            }

            XYZ directionA = a1 - a0;
            XYZ directionB = b1 - b0;
            double denominator = Cross2D(directionA, directionB);
            XYZ offset = b0 - a0;

            // Near-parallel pairs accept when the segments come within about 1 mm and A's midpoint
            // lies within about 3 mm of B, reporting λA = 0.5.
            if (Math.Abs(denominator) < 1e-14)
            {
                if (SegmentToSegmentDistance2D(a0, a1, b0, b1) > GeometryToleranceFeet)
                {
                    return false;
                }

                parameterOnA = 0.5;
                hitPoint = a0 + directionA * parameterOnA;
                return DistanceToSegment2D(hitPoint, b0, b1) <= 0.00984251968503937;
            }

            // Example: A from (0,0) to (0,2) and B from (−1,1) to (1,1) give a denominator of −4
            // and λA = λB = 0.5, so the hit is (0,1).
            double lambdaA = Cross2D(offset, directionB) / denominator;
            double lambdaB = Cross2D(offset, directionA) / denominator;
            double lambdaClamp = 1e-6;
            if (lambdaA < -lambdaClamp || lambdaA > 1.0 + lambdaClamp || lambdaB < -lambdaClamp || lambdaB > 1.0 + lambdaClamp)
            {
                return false;
            }

            parameterOnA = Clamp01(lambdaA);
            hitPoint = a0 + directionA * parameterOnA;
            return true;
        }

        private static double Clamp01(double value)
        {
            if (value < 0.0)
            {
                return 0.0;
            }

            if (value > 1.0)
            {
                return 1.0;
            }

            return value;
        }

        /// <summary>
        /// A station is on a boundary when it falls in more than one interval or within tolerance
        /// of the single interval's start or end; no intervals means not a boundary.
        /// </summary>
        private static bool IsIntervalBoundaryStation(double station, List<FirstHitEnvelopeInterval> stationIntervals, double tolerance)
        {
            if (stationIntervals == null || stationIntervals.Count == 0)
            {
                return false;
            }

            // Two intervals at one station mean the station sits on their shared breakpoint.
            if (stationIntervals.Count > 1)
            {
                return true;
            }

            foreach (FirstHitEnvelopeInterval interval in stationIntervals)
            {
                if (interval == null)
                {
                    continue;
                }

                double low = Math.Min(interval.StartStation, interval.EndStation);
                double high = Math.Max(interval.StartStation, interval.EndStation);
                if (Math.Abs(station - low) <= tolerance || Math.Abs(station - high) <= tolerance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the intervals covering a station in list order, which is station order for
        /// intervals from BuildFirstHitEnvelopeIntervals.
        /// </summary>
        private static List<FirstHitEnvelopeInterval> FindIntervalsAtStation(
            List<FirstHitEnvelopeInterval> intervals,
            double station,
            double tolerance)
        {
            List<FirstHitEnvelopeInterval> result = new List<FirstHitEnvelopeInterval>();
            if (intervals == null)
            {
                return result;
            }

            // Deduplicates by IntervalIndex, which BuildFirstHitEnvelopeIntervals makes unique.
            HashSet<long> seenIndexes = new HashSet<long>();
            foreach (FirstHitEnvelopeInterval interval in intervals)
            {
                if (interval == null)
                {
                    continue;
                }

                double low = Math.Min(interval.StartStation, interval.EndStation);
                double high = Math.Max(interval.StartStation, interval.EndStation);
                bool nearStart = Math.Abs(station - low) <= tolerance;
                bool nearEnd = Math.Abs(station - high) <= tolerance;
                bool strictlyInside = station > low + tolerance && station < high - tolerance;
                bool withinTolerance = station >= low - tolerance && station <= high + tolerance;
                // The widened-range test contains the other three, so the result is every interval
                // whose range widened by the tolerance on each side contains the station.
                if ((nearStart || nearEnd || strictlyInside || withinTolerance) && seenIndexes.Add(interval.IntervalIndex))
                {
                    result.Add(interval);
                }
            }

            return result;
        }

        /// <summary>
        /// Checks whether otherWallId is among the elements joined at the given end, 0 or 1, of the
        /// wall's location curve, ignoring the wall itself; an exception reading the joins gives
        /// false.
        /// </summary>
        private static bool IsJoinedToWallAtEnd(Wall wall, int endIndex, long otherWallId)
        {
            if (wall == null)
            {
                return false;
            }

            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null)
            {
                return false;
            }

            ElementArray joinedElements = null;
            try
            {
                joinedElements = lc.get_ElementsAtJoin(endIndex);
            }
            catch
            {
                joinedElements = null;
            }

            if (joinedElements == null)
            {
                return false;
            }

            foreach (Element element in joinedElements)
            {
                // The wall's own id is excluded before the match, so passing the wall's own id
                // returns false.
                if (element != null
                    && element.Id != null
                    && GalroLiaElementIdCompat.GetValue(element.Id) != GalroLiaElementIdCompat.GetValue(wall.Id)
                    && GalroLiaElementIdCompat.GetValue(element.Id) == otherWallId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lists the ids of façade-parallel walls joined at the given end of the wall's location
        /// curve, excluding the wall itself; an exception reading the joins gives an empty list.
        /// </summary>
        private static List<long> GetJoinedFacadeWallIdsAtEnd(Wall wall, int endIndex, List<FacadeParallelWall> facadeWalls)
        {
            List<long> result = new List<long>();
            if (wall == null || facadeWalls == null)
            {
                return result;
            }

            // The id set turns each joined-element check into a constant-time lookup.
            HashSet<long> facadeIds = new HashSet<long>(facadeWalls.Select(
                delegate (FacadeParallelWall w)
                {
                    return w.WallId;
                }));

            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null)
            {
                return result;
            }

            ElementArray joinedElements = null;
            try
            {
                joinedElements = lc.get_ElementsAtJoin(endIndex);
            }
            catch
            {
                joinedElements = null;
            }

            if (joinedElements == null)
            {
                return result;
            }

            foreach (Element element in joinedElements)
            {
                if (element == null || element.Id == null)
                {
                    continue;
                }

                long joinedId = GalroLiaElementIdCompat.GetValue(element.Id);
                if (joinedId != GalroLiaElementIdCompat.GetValue(wall.Id) && facadeIds.Contains(joinedId))
                {
                    result.Add(joinedId);
                }
            }

            return result;
        }

        /// <summary>
        /// Standalone form of the probe test: returns false when the nearer face is further than
        /// maximumDistance from the point, otherwise probes that far along the flattened direction
        /// and reports contact on a crossing or a gap of about 1 mm or less. The out flag always
        /// equals the return value.
        /// </summary>
        private static bool TryFindExtensionContact(
            XYZ interiorPoint,
            XYZ extensionDirection,
            FacadeParallelWall wall,
            double maximumDistance,
            out double contactDistance,
            out bool contactFound)
        {
            contactDistance = double.MaxValue;
            contactFound = false;
            if (interiorPoint == null || extensionDirection == null || wall == null)
            {
                return false;
            }

            XYZ faceStart;
            XYZ faceEnd;
            GetExteriorFaceSegment(wall, interiorPoint, out faceStart, out faceEnd);
            contactDistance = DistanceToSegment2D(interiorPoint, faceStart, faceEnd);
            // The 1e-9 slack lets a face exactly at maximumDistance pass this gate.
            if (contactDistance > maximumDistance + 1e-9)
            {
                return false;
            }

            XYZ direction = extensionDirection;
            if (direction.GetLength() > 1e-9)
            {
                direction = new XYZ(direction.X, direction.Y, 0.0).Normalize();
            }
            else
            {
                return false;
            }

            XYZ extensionEnd = interiorPoint + direction * maximumDistance;
            if (SegmentsIntersect2D(interiorPoint, extensionEnd, faceStart, faceEnd))
            {
                contactFound = true;
                return true;
            }

            if (SegmentToSegmentDistance2D(interiorPoint, extensionEnd, faceStart, faceEnd) <= GeometryToleranceFeet)
            {
                contactFound = true;
                return true;
            }

            if (DistanceToSegment2D(extensionEnd, faceStart, faceEnd) <= GeometryToleranceFeet)
            {
                contactFound = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Offsets the wall's Start–End segment sideways by half its PlanarWidth toward
        /// towardPoint, giving the face on that point's side. Zero width or a point on the wall's
        /// axis line leaves the location line unchanged.
        /// </summary>
        private static void GetExteriorFaceSegment(
            FacadeParallelWall wall,
            XYZ towardPoint,
            out XYZ faceStart,
            out XYZ faceEnd)
        {
            faceStart = wall.Start;
            faceEnd = wall.End;
            if (wall == null || towardPoint == null)
            {
                return;
            }

            double halfWidth = wall.PlanarWidth * 0.5;
            if (halfWidth <= 1e-9)
            {
                return;
            }

            // Example: a wall along x centred on y = 0 with width 0.8 ft and a point at y = −3
            // gives a face at y = −0.4.
            XYZ center = (wall.Start + wall.End) * 0.5;
            XYZ offset = towardPoint - center;
            // The offset's component along the wall axis is removed, so only which side the point
            // lies on matters.
            if (wall.Axis != null)
            {
                offset -= wall.Axis * offset.DotProduct(wall.Axis);
            }

            // A point on the axis line leaves no sideways offset to normalize, so the location
            // line is kept.
            if (offset.GetLength() > 1e-9)
            {
                XYZ normal = offset.Normalize();
                faceStart = wall.Start + normal * halfWidth;
                faceEnd = wall.End + normal * halfWidth;
            }
        }

        /// <summary>
        /// Writes the side vectors, the requested station range and one block per interval.
        /// </summary>
        private static void AppendFirstHitEnvelopeMap(
            StringBuilder log,
            string sideName,
            XYZ sa,
            XYZ od,
            double completeStartStation,
            double completeEndStation,
            List<FirstHitEnvelopeInterval> intervals,
            List<FacadeParallelWall> wallsByExteriority)
        {
            log.AppendLine();
            log.AppendLine("FIRST-HIT EXTERIOR ENVELOPE MAP");
            log.AppendLine("-------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("stationAxis=" + FormatVectorForLog(sa));
            log.AppendLine("outwardDirection=" + FormatVectorForLog(od));
            log.AppendLine("completeStartStationMm=" + Mm(completeStartStation).ToString());
            log.AppendLine("completeEndStationMm=" + Mm(completeEndStation).ToString());
            log.AppendLine("facadeParallelWallCount=" + (wallsByExteriority != null ? wallsByExteriority.Count : 0).ToString());

            if (intervals == null)
            {
                return;
            }

            foreach (FirstHitEnvelopeInterval interval in intervals)
            {
                if (interval == null)
                {
                    continue;
                }

                log.AppendLine("intervalIndex=" + interval.IntervalIndex.ToString());
                log.AppendLine("intervalStartStationMm=" + Mm(interval.StartStation).ToString());
                log.AppendLine("intervalEndStationMm=" + Mm(interval.EndStation).ToString());
                log.AppendLine("classification=" + interval.Classification);
                log.AppendLine("controllingWallId=" + interval.ControllingWallId.ToString());
                log.AppendLine("controllingExteriorDepthMm=" + Mm(interval.ControllingDepth).ToString());
                log.AppendLine("coveringWallIds=" + string.Join(",", interval.CoveringWallIds));
                log.AppendLine("deeperFacadeLayerWallIds=" + string.Join(",", interval.DeeperFacadeLayerWallIds));
                // The selection reason text depends only on the interval's classification.
                log.AppendLine("selectionReason=" + (string.Equals(interval.Classification, "FirstHitEnvelope", StringComparison.Ordinal)
                    ? "greatest physical exterior depth at interval midpoint"
                    : "no covering façade-parallel wall"));
            }
        }

        /// <summary>
        /// Prints the full evaluation of one candidate; ids with no value print as 0, unset points
        /// as empty text, and numbers are rounded for display.
        /// </summary>
        private static void AppendFirstHitBoundaryDiagnostic(
            StringBuilder log,
            string sideName,
            PerpendicularCandidate candidate,
            FirstHitCandidateEvaluation evaluation,
            bool missingUpstreamCandidate,
            bool falsePositiveOriginalV2Candidate)
        {
            if (log == null || candidate == null || evaluation == null)
            {
                return;
            }

            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("candidateWallId=" + candidate.WallId.ToString());
            log.AppendLine("candidateStartPoint=" + VectorFormat(evaluation.CandidateStart ?? candidate.Start));
            log.AppendLine("candidateEndPoint=" + VectorFormat(evaluation.CandidateEnd ?? candidate.End));
            log.AppendLine("candidateAxis=" + (evaluation.CandidateAxis != null
                ? "(" + Math.Round(evaluation.CandidateAxis.X, 3).ToString()
                    + "," + Math.Round(evaluation.CandidateAxis.Y, 3).ToString() + ")"
                : string.Empty));
            log.AppendLine("candidateLengthMm=" + Math.Round(evaluation.CandidateLengthMm, 0).ToString());
            log.AppendLine("candidateIsPerpendicular=" + (evaluation.IsPerpendicular ? "yes" : "no"));
            log.AppendLine("candidateStationMm=" + Math.Round(evaluation.CandidateStationMm, 0).ToString());
            log.AppendLine("candidateEnvelopeIntervalIndexes=" + string.Join(",", evaluation.CandidateEnvelopeIntervalIndexes));
            log.AppendLine("candidateFirstHitOwnerIds=" + string.Join(",", evaluation.FirstHitOwnerIds));
            log.AppendLine("candidateDeeperFacadeOwnerIds=" + string.Join(",", evaluation.DeeperFacadeOwnerIds));
            log.AppendLine("envelopeIntersectionOwnerId=" + evaluation.EnvelopeIntersectionOwnerId.ToString());
            log.AppendLine("envelopeIntersectionPoint=" + VectorFormat(evaluation.EnvelopeIntersectionPoint));
            log.AppendLine("intersectionOnFiniteFacadeRun=" + (evaluation.IntersectionOnFiniteFacadeRun ? "yes" : "no"));
            log.AppendLine("intersectionParameterOnCandidate=" + Math.Round(evaluation.IntersectionParameterOnCandidate, 4).ToString());
            log.AppendLine("candidateCrossesEnvelope=" + (evaluation.CandidateCrossesEnvelope ? "yes" : "no"));
            log.AppendLine("candidateStopsShortInside=" + (evaluation.CandidateStopsShortInside ? "yes" : "no"));
            log.AppendLine("interiorShortfallMm=" + Math.Round(evaluation.InteriorShortfallMm, 0).ToString());
            log.AppendLine("outwardOverrunLengthMm=" + Math.Round(evaluation.OutwardOverrunMm, 0).ToString());
            log.AppendLine("outwardOverrunIgnored=" + (evaluation.OutwardOverrunIgnored ? "yes" : "no"));
            log.AppendLine("trimmedAtEnvelope=" + (evaluation.TrimmedAtEnvelope ? "yes" : "no"));
            log.AppendLine("visibleCandidateStartPoint=" + VectorFormat(evaluation.VisibleCandidateStart));
            log.AppendLine("visibleCandidateEndPoint=" + VectorFormat(evaluation.VisibleCandidateEnd));
            log.AppendLine("visibleCandidateLengthMm=" + Math.Round(evaluation.VisibleCandidateLengthMm, 0).ToString());
            log.AppendLine("hiddenCandidateLengthMm=" + Math.Round(evaluation.HiddenCandidateLengthMm, 0).ToString());
            log.AppendLine("nextEnvelopeOwnerId=" + evaluation.NextEnvelopeOwnerId.ToString());
            log.AppendLine("nearestOccludingWallIds=" + string.Join(",", evaluation.NearestOccludingWallIds));
            log.AppendLine("transitionHasPhysicalOwnerIntersection=" + (evaluation.TransitionHasPhysicalOwnerIntersection ? "yes" : "no"));
            log.AppendLine("transitionUses100mmContact=" + (evaluation.TransitionUsesContactTolerance ? "yes" : "no"));
            log.AppendLine("transitionVisibleRayCount=" + evaluation.TransitionVisibleRayCount.ToString());
            log.AppendLine("transitionBlockedRayCount=" + evaluation.TransitionBlockedRayCount.ToString());
            log.AppendLine("transitionOccludingBasicWallIds=" + string.Join(",", evaluation.TransitionOccludingBasicWallIds));
            log.AppendLine("transitionOccludingStraightCurtainIds=" + string.Join(",", evaluation.TransitionOccludingStraightCurtainIds));
            log.AppendLine("transitionOccludingCurvedCurtainIds=" + string.Join(",", evaluation.TransitionOccludingCurvedCurtainIds));
            log.AppendLine("transitionHasValidNextOwner=" + (evaluation.TransitionHasValidNextOwner ? "yes" : "no"));
            log.AppendLine("transitionPhysicalContinuityPassed=" + (evaluation.TransitionPhysicalContinuityPassed ? "yes" : "no"));
            log.AppendLine("visibilityGapOnlyRejected=" + (evaluation.VisibilityGapOnlyRejected ? "yes" : "no"));
            log.AppendLine("stationIsIntervalBoundary=" + (evaluation.IsBoundaryStation ? "yes" : "no"));
            log.AppendLine("stationBoundaryToleranceMm=" + Math.Round(evaluation.BoundaryToleranceMm, 3).ToString());
            log.AppendLine("extensionTestedOwnerIds=" + string.Join(",", evaluation.ExtensionTestedOwnerIds));
            log.AppendLine("extensionContactOwnerId=" + evaluation.ExtensionContactOwnerId.ToString());
            log.AppendLine("extensionContactDistanceMm=" + Math.Round(evaluation.ExtensionContactDistanceMm, 0).ToString());
            log.AppendLine("classification=" + evaluation.Classification);
            log.AppendLine("expectedByFirstHitRule=" + (evaluation.ExpectedByFirstHitRule ? "yes" : "no"));
            log.AppendLine("includedInOriginalV2Input=" + (candidate.WasInOriginalV2Input ? "yes" : "no"));
            log.AppendLine("MissingUpstreamCandidate=" + (missingUpstreamCandidate ? "yes" : "no"));
            log.AppendLine("FalsePositiveInOriginalV2Input=" + (falsePositiveOriginalV2Candidate ? "yes" : "no"));
            log.AppendLine("failureReason=" + (evaluation.FailureReason ?? string.Empty));
        }

        /// <summary>
        /// Formats only X and Y to three decimals; null gives empty text.
        /// </summary>
        private static string VectorFormat(XYZ point)
        {
            if (point == null)
            {
                return string.Empty;
            }

            return "(" + Math.Round(point.X, 3).ToString() + "," + Math.Round(point.Y, 3).ToString() + ")";
        }

        /// <summary>
        /// Example: stationAxis (2,0,5) and outward (0,−3,0) flatten and normalize to (1,0,0) and
        /// (0,−1,0) with dot 0, which passes the |dot| ≤ 0.05 limit and agrees with a South label.
        /// </summary>
        private static bool ValidatePassedSideVectors(
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            out XYZ canonicalStationAxis,
            out XYZ canonicalOutwardDirection,
            out string failureReason)
        {
            canonicalStationAxis = null;
            canonicalOutwardDirection = null;
            failureReason = string.Empty;

            if (stationAxis == null || outwardDirection == null)
            {
                failureReason = "missingPassedSideVectors";
                return false;
            }

            XYZ sa = ProjectToPlanXY(stationAxis);
            XYZ od = ProjectToPlanXY(outwardDirection);

            if (sa.GetLength() < 1e-9 || od.GetLength() < 1e-9)
            {
                failureReason = "zeroLengthSideVector";
                return false;
            }

            canonicalStationAxis = sa.Normalize();
            canonicalOutwardDirection = od.Normalize();

            // A limit of 0.05 on the dot product allows roughly 87° to 93° between the two
            // vectors.
            if (Math.Abs(canonicalStationAxis.DotProduct(canonicalOutwardDirection)) > 0.05)
            {
                failureReason = "stationAxisAndOutwardNotOrthogonal";
                return false;
            }

            // The label check runs last, so a non-orthogonal pair reports that failure even if the
            // label would also disagree.
            if (!SideAndOutwardDirectionAgree(sideName, canonicalOutwardDirection))
            {
                failureReason = "side label and passed outward direction disagree";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares the label's compass word with the dominant component of the outward direction,
        /// case-insensitively. "North (rear)" with outward (0.6, 0.8) passes because Y &gt; 0 and
        /// 0.8 ≥ 0.6; the same vector fails for East. Blank labels, null vectors and words other
        /// than the four compass names always agree.
        /// </summary>
        private static bool SideAndOutwardDirectionAgree(string sideName, XYZ outwardDirection)
        {
            if (outwardDirection == null || string.IsNullOrWhiteSpace(sideName))
            {
                return true;
            }

            string side = sideName.Trim();
            int paren = side.IndexOf('(');
            // A label starting with "(" keeps it, so it matches no compass word and passes.
            if (paren > 0)
            {
                side = side.Substring(0, paren).Trim();
            }

            double ax = Math.Abs(outwardDirection.X);
            double ay = Math.Abs(outwardDirection.Y);

            if (string.Equals(side, "North", StringComparison.OrdinalIgnoreCase))
            {
                return outwardDirection.Y > 0.0 && ay >= ax;
            }

            if (string.Equals(side, "South", StringComparison.OrdinalIgnoreCase))
            {
                return outwardDirection.Y < 0.0 && ay >= ax;
            }

            if (string.Equals(side, "East", StringComparison.OrdinalIgnoreCase))
            {
                return outwardDirection.X > 0.0 && ax >= ay;
            }

            if (string.Equals(side, "West", StringComparison.OrdinalIgnoreCase))
            {
                return outwardDirection.X < 0.0 && ax >= ay;
            }

            return true;
        }

        /// <summary>
        /// Logs the passed and normalized vectors of the handoff; sideIndex is printed only, and
        /// the dot product is 0 when normalization did not happen.
        /// </summary>
        private static void AppendFirstHitVectorHandoffAudit(
            StringBuilder log,
            string sideName,
            int sideIndex,
            XYZ passedStationAxis,
            XYZ passedOutwardDirection,
            XYZ normalizedStationAxis,
            XYZ normalizedOutwardDirection,
            bool vectorHandoffPassed,
            string vectorHandoffFailure)
        {
            if (log == null)
            {
                return;
            }

            double dot = 0.0;
            if (normalizedStationAxis != null && normalizedOutwardDirection != null)
            {
                dot = normalizedStationAxis.DotProduct(normalizedOutwardDirection);
            }

            log.AppendLine();
            log.AppendLine("FIRST-HIT SIDE VECTOR HANDOFF");
            log.AppendLine("-----------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("source=V2-active-side-input");
            log.AppendLine("passedStationAxis=" + FormatVectorForLog(passedStationAxis));
            log.AppendLine("passedOutwardDirection=" + FormatVectorForLog(passedOutwardDirection));
            log.AppendLine("normalizedStationAxis=" + FormatVectorForLog(normalizedStationAxis));
            log.AppendLine("normalizedOutwardDirection=" + FormatVectorForLog(normalizedOutwardDirection));
            log.AppendLine("dotProduct=" + Math.Round(dot, 6).ToString());
            log.AppendLine("sideIndex=" + sideIndex.ToString());
            log.AppendLine("sideIndexUsedForGeometry=no");
            log.AppendLine("vectorHandoffPassed=" + (vectorHandoffPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (vectorHandoffFailure ?? string.Empty));
        }

        /// <summary>
        /// Null maps to the origin rather than null, so callers always get a point at Z = 0.
        /// </summary>
        private static XYZ ProjectToPlanXY(XYZ point)
        {
            if (point == null)
            {
                return XYZ.Zero;
            }

            return new XYZ(point.X, point.Y, 0.0);
        }

        /// <summary>
        /// Includes Z, unlike VectorFormat, so the handoff log shows any vertical component that
        /// was flattened away.
        /// </summary>
        private static string FormatVectorForLog(XYZ value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            return "("
                + Math.Round(value.X, 3).ToString() + ","
                + Math.Round(value.Y, 3).ToString() + ","
                + Math.Round(value.Z, 3).ToString() + ")";
        }

        /// <summary>
        /// Converts feet to whole millimetres at 304.8 mm per foot, rounding halves away from zero:
        /// 1 ft gives 305 and 0.5 ft gives 152.
        /// </summary>
        private static long Mm(double feet)
        {
            return (long)Math.Round(feet * 304.8, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Distance from a point to a segment by projecting and clamping the parameter; null inputs
        /// give MaxValue so every tolerance test on the result fails.
        /// </summary>
        private static double DistanceToSegment2D(XYZ point, XYZ start, XYZ end)
        {
            if (point == null || start == null || end == null)
            {
                return double.MaxValue;
            }

            XYZ segment = end - start;
            double len2 = segment.DotProduct(segment);
            // A degenerate segment is treated as its start point.
            if (len2 < 1e-18)
            {
                return point.DistanceTo(start);
            }

            // Point (1,1) against segment (0,0)–(2,0) gives t = 0.5 and distance 1; point (3,1)
            // clamps t to 1 and gives √2.
            double t = (point - start).DotProduct(segment) / len2;
            if (t < 0.0)
            {
                t = 0.0;
            }
            else if (t > 1.0)
            {
                t = 1.0;
            }

            XYZ projected = start + segment * t;
            return point.DistanceTo(projected);
        }

        /// <summary>
        /// Zero on a proper crossing; otherwise the smallest endpoint-to-segment distance, which
        /// equals the true minimum for non-crossing segments in the plane.
        /// </summary>
        private static double SegmentToSegmentDistance2D(XYZ a0, XYZ a1, XYZ b0, XYZ b1)
        {
            if (SegmentsIntersect2D(a0, a1, b0, b1))
            {
                return 0.0;
            }

            return Math.Min(
                Math.Min(DistanceToSegment2D(a0, b0, b1), DistanceToSegment2D(a1, b0, b1)),
                Math.Min(DistanceToSegment2D(b0, a0, a1), DistanceToSegment2D(b1, a0, a1)));
        }

        /// <summary>
        /// True only for a proper crossing: touching at an endpoint or collinear overlap returns
        /// false and is left to the distance-based tolerance checks.
        /// </summary>
        private static bool SegmentsIntersect2D(XYZ a0, XYZ a1, XYZ b0, XYZ b1)
        {
            return SegmentsIntersectStrict2D(a0, a1, b0, b1) && SegmentsIntersectStrict2D(b0, b1, a0, a1);
        }

        /// <summary>
        /// Each segment's endpoints must lie strictly on opposite sides of the other's line,
        /// checked through the signs of four cross products.
        /// </summary>
        private static bool SegmentsIntersectStrict2D(XYZ a, XYZ b, XYZ c, XYZ d)
        {
            double d1 = Cross2D(b - a, c - a);
            double d2 = Cross2D(b - a, d - a);
            double d3 = Cross2D(d - c, a - c);
            double d4 = Cross2D(d - c, b - c);

            if (d1 * d2 < 0.0 && d3 * d4 < 0.0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Z component of the cross product of the flattened vectors; its sign tells on which side
        /// of left the right vector points.
        /// </summary>
        private static double Cross2D(XYZ left, XYZ right)
        {
            return (left.X * right.Y) - (left.Y * right.X);
        }

        /// <summary>
        /// Result handed back to callers: each evaluated candidate id appears in
        /// AllCandidateWallIds, in ClassificationByWallId, in one classification list, and in
        /// exactly one of AcceptedWallIds and RejectedWallIds.
        /// </summary>
        public sealed class FirstHitWallSelectionResult
        {
            /// <summary>
            /// Normalized plan vectors after a passed handoff, otherwise the raw vectors passed in.
            /// </summary>
            public XYZ StationAxis;
            public XYZ OutwardDirection;
            public bool SelectionSucceeded;
            public string SideName = string.Empty;
            public List<long> AllCandidateWallIds = new List<long>();
            public List<long> AcceptedWallIds = new List<long>();
            public List<long> RejectedWallIds = new List<long>();
            public List<long> DirectIntersectionWallIds = new List<long>();
            public List<long> Within100mmWallIds = new List<long>();
            public List<long> PartiallyVisibleTransitionWallIds = new List<long>();
            public List<long> HiddenBehindFirstHitWallIds = new List<long>();
            public List<long> DetachedInternalWallIds = new List<long>();
            public List<long> ParallelWallIds = new List<long>();
            public List<long> NoEnvelopeWallIds = new List<long>();
            public List<long> UnresolvedWallIds = new List<long>();
            public List<long> MissingUpstreamCandidateWallIds = new List<long>();
            public List<long> FalsePositiveOriginalV2WallIds = new List<long>();
            public Dictionary<long, string> ClassificationByWallId = new Dictionary<long, string>();
            public string FailureReason = string.Empty;

            /// <summary>
            /// Linear search; false for a null list.
            /// </summary>
            public bool IsAccepted(long wallId)
            {
                return AcceptedWallIds != null && AcceptedWallIds.Contains(wallId);
            }

            /// <summary>
            /// Returns empty text, never null, for unknown ids or a null map.
            /// </summary>
            public string GetClassification(long wallId)
            {
                string classification;
                if (ClassificationByWallId != null && ClassificationByWallId.TryGetValue(wallId, out classification))
                {
                    return classification ?? string.Empty;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Plan record of one façade-parallel wall or curved curtain footprint, with stations along
        /// the side's axis and depths along its outward direction, in feet.
        /// </summary>
        private class FacadeParallelWall
        {
            public long WallId;
            public Wall Wall;
            public XYZ Start;
            public XYZ End;
            public XYZ Axis;
            public double StationMin;
            public double StationMax;
            public double CenterDepth;
            /// <summary>
            /// Outermost depth including half the width; it ranks walls within each interval and is
            /// compared against candidate ends.
            /// </summary>
            public double ExteriorDepth;
            public double PlanarWidth;
            public ElementId LevelId;
            /// <summary>
            /// True only for curved curtain footprints, which can own intervals but are left out of
            /// the physical intersection tests.
            /// </summary>
            public bool IsOcclusionFootprint;
            public bool IsCurvedCurtain;
            /// <summary>
            /// Sample count minus one, set only for curved footprints.
            /// </summary>
            public int TessellatedSegmentCount;
            public string GeometryMethod = "location-line";
        }

        /// <summary>
        /// One contiguous stretch of the side between merged breakpoints, either a first-hit
        /// interval with an owner or an exterior gap.
        /// </summary>
        private class FirstHitEnvelopeInterval
        {
            public string SideName;
            public int IntervalIndex;
            public double StartStation;
            public double EndStation;
            /// <summary>
            /// 0 marks an exterior gap with no owner.
            /// </summary>
            public long ControllingWallId;
            public double ControllingDepth;
            public string Classification;
            /// <summary>
            /// Begins with the controller, followed by inner walls; merging appends new ids without
            /// reordering.
            /// </summary>
            public List<long> CoveringWallIds = new List<long>();
            public List<long> DeeperFacadeLayerWallIds = new List<long>();
        }

        /// <summary>
        /// One straight, roughly perpendicular wall in flattened plan coordinates.
        /// </summary>
        private class PerpendicularCandidate
        {
            public long WallId;
            public Wall Wall;
            public XYZ Start;
            public XYZ End;
            public XYZ Axis;
            public double Width;
            /// <summary>
            /// True when the wall's id was in the set passed to SelectWallsForSide.
            /// </summary>
            public bool WasInOriginalV2Input;
        }

        /// <summary>
        /// Working record for one candidate, filled step by step by EvaluateFirstHitCandidate and
        /// printed by the boundary diagnostic; fields a branch never reaches keep their defaults.
        /// </summary>
        private class FirstHitCandidateEvaluation
        {
            public bool ExpectedByFirstHitRule;
            public XYZ CandidateStart;
            public XYZ CandidateEnd;
            public XYZ CandidateAxis;
            public double CandidateLengthMm;
            public bool IsPerpendicular;
            public double CandidateStationMm;
            public long EnvelopeIntersectionOwnerId;
            public XYZ EnvelopeIntersectionPoint;
            public bool IntersectionOnFiniteFacadeRun;
            public double IntersectionParameterOnCandidate;
            public bool CandidateCrossesEnvelope;
            public bool CandidateStopsShortInside;
            public double InteriorShortfallMm;
            public double OutwardOverrunMm;
            public bool OutwardOverrunIgnored;
            public bool TrimmedAtEnvelope;
            public XYZ VisibleCandidateStart;
            public XYZ VisibleCandidateEnd;
            public double VisibleCandidateLengthMm;
            public double HiddenCandidateLengthMm;
            public long NextEnvelopeOwnerId;
            public long ExtensionContactOwnerId;
            public double ExtensionContactDistanceMm;
            public bool ExtensionContactFound;
            public bool TransitionHasPhysicalOwnerIntersection;
            public bool TransitionUsesContactTolerance;
            public int TransitionVisibleRayCount;
            public int TransitionBlockedRayCount;
            public bool TransitionHasValidNextOwner;
            public bool TransitionPhysicalContinuityPassed;
            public bool VisibilityGapOnlyRejected;
            public XYZ InteriorPoint;
            public XYZ ExteriorPoint;
            public double StartDepth;
            public double EndDepth;
            public double CandidateStationFeet;
            public bool IsBoundaryStation;
            public long EnvelopeControllingWallId;
            public long ControllingOwnerId;
            public double ControllingDepth;
            public bool TransitionAtBoundary;
            public XYZ IntersectionDirection;
            public bool ContactToleranceMatched;
            /// <summary>
            /// Kept when evaluation stops on missing or degenerate geometry.
            /// </summary>
            public string Classification = "UnresolvedGeometry";
            public string FailureReason = string.Empty;
            public List<int> CandidateEnvelopeIntervalIndexes = new List<int>();
            public List<long> FirstHitOwnerIds = new List<long>();
            public List<double> FirstHitOwnerDepthsMm = new List<double>();
            public List<long> DeeperFacadeOwnerIds = new List<long>();
            public List<long> NearestOccludingWallIds = new List<long>();
            public List<long> ExtensionTestedOwnerIds = new List<long>();
            public List<long> TransitionOccludingBasicWallIds = new List<long>();
            public List<long> TransitionOccludingStraightCurtainIds = new List<long>();
            public List<long> TransitionOccludingCurvedCurtainIds = new List<long>();
            /// <summary>
            /// -1 until an interior end is chosen; the interval indexes below use -1 for none
            /// found.
            /// </summary>
            public int InteriorEndIndex = -1;
            public double BoundaryToleranceMm = 1.0;
            public int EnvelopeIntervalIndex = -1;
            public int PrimaryIntervalIndex = -1;
        }

        /// <summary>
        /// One candidate-to-owner hit as measured by TryIntersectCandidateWithOwner.
        /// </summary>
        private class FirstHitOwnerHit
        {
            public long WallId;
            public XYZ Point;
            public double ParameterOnCandidate;
            /// <summary>
            /// Always true on a hit that method returns.
            /// </summary>
            public bool OnFiniteFacadeRun;
            public bool CrossesEnvelope;
            public double OutwardOverrunFeet;
            public double VisibleLengthFeet;
            /// <summary>
            /// Always 0 where it is set, so it never breaks a tie.
            /// </summary>
            public double TieBreakDistance;
            public double ExteriorDepth;
            /// <summary>
            /// The visible span runs from the candidate's shallower end to the hit point.
            /// </summary>
            public XYZ VisibleStart;
            public XYZ VisibleEnd;
        }
    }
}
