/*
 * Gathers the window, door and curtain openings ("punches") on one picked façade side of a
 * building block, works out their exact width references where it can, and writes a sectioned text
 * report about them. Stepped-façade depth groups are built first from the block's straight
 * exterior walls. Each host wall then goes to either a curtain-wall or a basic-wall collector, and
 * both append to the same candidate and rejection lists. Every candidate is tested for visibility
 * from the side's cardinal outward direction; visible ones get a primary exact-reference
 * resolution, and any still unresolved get one enhanced retry. The candidates and depth groups are
 * returned, while the report is built from the final state of each candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        // Collects the opening punches on the picked side and resolves each opening width
        // from jambs, mullions or wall end faces.
        private static List<OpeningPunchCandidateV4> CollectOpeningPunchCandidatesV4(
            Document doc,
            ViewPlan plan,
            List<Wall> blockExteriorWalls,
            List<Wall> currentSideWalls,
            XYZ sideWallDir,
            XYZ stationAxis,
            int sideIndex,
            double sideStart,
            double sideEnd,
            out string diagnostic,
            out List<OpeningDepthGroupV4> depthGroupsOut)
        {
            // One builder collects the whole report; every section below, including the
            // depth-group text, is appended to it in a fixed order and handed back through the
            // diagnostic out parameter.
            StringBuilder diagnosticBuilder = new StringBuilder();
            List<OpeningPunchCandidateV4> candidates = new List<OpeningPunchCandidateV4>();
            List<RejectedOpeningPunchV4> rejectedCandidates = new List<RejectedOpeningPunchV4>();
            // The out parameter is assigned immediately so it is set on every return path; it is
            // reassigned once the depth groups exist.
            depthGroupsOut = new List<OpeningDepthGroupV4>();
            // This is shared static state cleared at the start of every run, so pairs recorded
            // while collecting an earlier side do not carry over into this one.
            UsedCurtainBoundaryMullionPairsV4.Clear();
            // Both directions are normalized before any projection, so dot products with them give
            // station and depth distances in the same units as the model.
            XYZ axis = NormalizePlanAxisV4(stationAxis);
            XYZ wallDir = NormalizePlanAxisV4(sideWallDir);
            // The outward direction comes from the side index alone, not from sideWallDir, so the
            // visibility tests and depth measurements use a cardinal direction.
            XYZ outward = FullStackDimensionCommandV3.FacadeCardinalOutward(sideIndex);

            // Element ids are stored as long values in a set, so the later host and depth-group
            // membership checks are simple lookups.
            HashSet<long> blockWallIds = new HashSet<long>();
            if (blockExteriorWalls != null)
            {
                foreach (Wall w in blockExteriorWalls)
                {
                    if (w != null && w.Id != null)
                        blockWallIds.Add(GalroLiaElementIdCompat.GetValue(w.Id));
                }
            }

            // Depth groups for stepped façades are collected before the punches.
            string depthDiag;
            // The builder runs before the doc/plan guard below, so even an aborted run returns
            // depth groups; the builder checks its own plan, axis and outward inputs and returns
            // an empty list if they are missing.
            List<OpeningDepthGroupV4> depthGroups = BuildOpeningSideDepthGroupsV4(
                blockExteriorWalls, plan, wallDir, axis, outward, sideStart, sideEnd, out depthDiag);
            // The null-coalescing fallback ensures callers never receive a null depth-group list.
            depthGroupsOut = depthGroups ?? new List<OpeningDepthGroupV4>();

            diagnosticBuilder.AppendLine("==================================================");
            diagnosticBuilder.AppendLine("SIDE: " + FullStackDimensionCommandV3.SideName(sideIndex));
            diagnosticBuilder.AppendLine("==================================================");
            diagnosticBuilder.AppendLine();
            diagnosticBuilder.AppendLine("SIDE RANGE");
            diagnosticBuilder.AppendLine("----------");
            diagnosticBuilder.AppendLine("sideStartMm=" + FtToMmRoundV4(sideStart));
            diagnosticBuilder.AppendLine("sideEndMm=" + FtToMmRoundV4(sideEnd));
            diagnosticBuilder.AppendLine("stationAxis=" + FormatAxisV4(axis));
            diagnosticBuilder.AppendLine("cardinalOutward=" + FormatAxisV4(outward));
            diagnosticBuilder.AppendLine("blockWallCount=" + blockWallIds.Count);
            diagnosticBuilder.AppendLine();
            diagnosticBuilder.Append(depthDiag ?? string.Empty);
            // A blank line is added only when the depth text does not already end with a newline,
            // so the next section always starts on a fresh line.
            if (depthDiag == null || !depthDiag.EndsWith(Environment.NewLine))
                diagnosticBuilder.AppendLine();

            // The remaining work needs the document, the plan's generating level and a station
            // axis; without them the report records the abort and returns the still-empty
            // candidate list.
            if (doc == null || plan == null || plan.GenLevel == null || axis == null)
            {
                diagnosticBuilder.AppendLine("OPENING PUNCH CANDIDATES");
                diagnosticBuilder.AppendLine("------------------------");
                diagnosticBuilder.AppendLine("(collector aborted: missing doc/plan/stationAxis)");
                diagnosticBuilder.AppendLine();
                // The totals are written even on the aborted path, so the report always ends with
                // the same closing block; here the candidate and rejection lists are both empty.
                AppendPunchTotalsV4(diagnosticBuilder, candidates, rejectedCandidates, depthGroups);
                diagnostic = diagnosticBuilder.ToString();
                depthGroupsOut = depthGroups ?? new List<OpeningDepthGroupV4>();
                return candidates;
            }

            ElementId levelId = plan.GenLevel.Id;

            // The same set is passed to every collector call across the loop, so hosts recorded by
            // one call are visible to every later call.
            HashSet<long> processedHostIds = new HashSet<long>();

            // --- Collect punches per host wall. ---
            if (blockExteriorWalls != null)
            {
                foreach (Wall hostWall in blockExteriorWalls)
                {
                    if (hostWall == null || hostWall.Id == null)
                        continue;
                    if (!blockWallIds.Contains(GalroLiaElementIdCompat.GetValue(hostWall.Id)))
                        continue;

                    // Curtain walls and basic walls need different punch collectors; both receive
                    // the same output lists, so candidates from either kind end up mixed in one
                    // list.
                    if (IsCurtainWall(hostWall))
                    {
                        TryCollectCurtainPunchV4(
                            hostWall, levelId, axis, sideIndex, sideStart, sideEnd, blockWallIds,
                            depthGroups, outward, processedHostIds, candidates, rejectedCandidates);
                    }
                    else
                    {
                        CollectBasicWallInsertPunchesV4(
                            doc, plan, hostWall, levelId, axis, sideIndex, sideStart, sideEnd,
                            blockWallIds, depthGroups, outward, processedHostIds, candidates, rejectedCandidates);
                    }
                }
            }

            // --- Visibility from this picked side (not whole station) ---
            int visibleGeometryOnlyBeforeRetry = 0;
            int recoveredByEnhancedWallFaces = 0;
            int recoveredByFamilyFallback = 0;
            int recoveredCurtainEndFaces = 0;
            int recoveredAdjacentWallFaces = 0;
            int recoveredBoundaryMullions = 0;

            // Visibility pass: each candidate is tested from this side's outward direction, not
            // from the whole station, and the hit count and blocking element are stored on it
            // whatever the result.
            foreach (OpeningPunchCandidateV4 cand in candidates)
            {
                if (cand == null)
                    continue;
                long blockingId;
                string visibilityDetail;
                int visibilityHitCount;
                bool visible = IsOpeningPunchVisibleFromSideV4(
                    cand, blockExteriorWalls, outward, axis, out blockingId, out visibilityDetail, out visibilityHitCount);
                cand.VisibilityHitCount = visibilityHitCount;
                cand.BlockingElementId = blockingId;
                cand.IsVisible = visible;
                // Blocked candidates stay in the candidate list but are excluded from
                // dimensioning, have no resolution pass, and are also logged as rejected with the
                // edge method they were detected by.
                if (!visible)
                {
                    cand.VisibilityReason = "blocked from side";
                    cand.IncludeInDimension = false;
                    cand.ResolutionPass = null;
                    rejectedCandidates.Add(new RejectedOpeningPunchV4
                    {
                        PunchType = cand.Kind,
                        SourceElementId = cand.SourceId,
                        HostWallId = cand.HostWallId,
                        Reason = "blocked from side",
                        EdgeResolutionMethod = cand.EdgeDetectionMethod
                    });
                    continue;
                }
                // A visibility reason that a collector has already set is kept; the default is
                // filled in only when none exists.
                if (string.IsNullOrEmpty(cand.VisibilityReason))
                    cand.VisibilityReason = "visible from side";
                cand.ResolutionPass = "primary";
                // First resolution attempt, with the final flag false; candidates it cannot
                // resolve are the ones the enhanced retry below handles.
                TryResolveExactPunchReferencesV4(doc, plan, cand, blockExteriorWalls, depthGroups, axis, false);
            }

            // --- Enhanced full-width reference retry on geometry-only punches. ---
            foreach (OpeningPunchCandidateV4 cand in candidates)
            {
                if (cand == null || !cand.IsVisible)
                    continue;
                if (cand.HasResolvedExactOpening)
                    continue;
                visibleGeometryOnlyBeforeRetry++;
            }

            // The retry repeats the resolution with the final flag true, only for visible punches
            // the primary pass left unresolved, and marks those punches with the "enhanced-retry"
            // pass.
            foreach (OpeningPunchCandidateV4 cand in candidates)
            {
                if (cand == null || !cand.IsVisible)
                    continue;
                if (cand.HasResolvedExactOpening)
                    continue;

                cand.ResolutionPass = "enhanced-retry";
                TryResolveExactPunchReferencesV4(doc, plan, cand, blockExteriorWalls, depthGroups, axis, true);
                if (cand.HasResolvedExactOpening)
                {
                    string method = cand.ResolutionMethod ?? string.Empty;
                    if (string.Equals(method, "host-wall-cut-jamb-faces", StringComparison.Ordinal))
                        recoveredByEnhancedWallFaces++;
                    else if (string.Equals(method, "family-reference-fallback", StringComparison.Ordinal))
                        recoveredByFamilyFallback++;
                    else if (string.Equals(method, "curtain-wall-end-faces", StringComparison.Ordinal))
                        recoveredCurtainEndFaces++;
                    else if (string.Equals(method, "adjacent-basic-wall-end-faces", StringComparison.Ordinal))
                        recoveredAdjacentWallFaces++;
                    else if (string.Equals(method, "boundary-mullion-outer-faces", StringComparison.Ordinal))
                        recoveredBoundaryMullions++;
                }
            }

            int stillGeometryOnly = 0;
            foreach (OpeningPunchCandidateV4 cand in candidates)
            {
                if (cand != null && cand.IsVisible && !cand.HasResolvedExactOpening)
                    stillGeometryOnly++;
            }

            diagnosticBuilder.AppendLine("OPENING PUNCH CANDIDATES");
            diagnosticBuilder.AppendLine("------------------------");
            if (candidates.Count == 0)
            {
                diagnosticBuilder.AppendLine("(none)");
            }
            else
            {
                // The full candidate listing is ordered by source element id, so repeated runs
                // produce the same order whatever order the collectors added candidates in.
                foreach (OpeningPunchCandidateV4 cand in candidates.OrderBy(c => c.SourceId))
                {
                    AppendPunchCandidateLinesV4(diagnosticBuilder, cand);
                }
            }
            diagnosticBuilder.AppendLine();

            diagnosticBuilder.AppendLine("VISIBLE PUNCHES");
            diagnosticBuilder.AppendLine("---------------");
            // Visible punches are ordered by start station, so the index printed in the two
            // subsets below follows the punches along the side.
            var visiblePunches = candidates.Where(c => c != null && c.IsVisible).OrderBy(c => c.Start).ToList();
            if (visiblePunches.Count == 0)
            {
                diagnosticBuilder.AppendLine("(none)");
            }
            else
            {
                for (int i = 0; i < visiblePunches.Count; i++)
                {
                    OpeningPunchCandidateV4 p = visiblePunches[i];
                    diagnosticBuilder.AppendLine("index=" + i);
                    diagnosticBuilder.AppendLine("PunchType=" + p.Kind);
                    diagnosticBuilder.AppendLine("SourceElementId=" + p.SourceId);
                    diagnosticBuilder.AppendLine("HostWallId=" + p.HostWallId);
                    diagnosticBuilder.AppendLine("StartStationMm=" + FtToMmRoundV4(p.Start));
                    diagnosticBuilder.AppendLine("EndStationMm=" + FtToMmRoundV4(p.End));
                    diagnosticBuilder.AppendLine("WidthMm=" + FtToMmRoundV4(p.Width));
                    diagnosticBuilder.AppendLine("HasExactDimensionReferences=" + (p.HasResolvedExactOpening ? "yes" : "no"));
                    diagnosticBuilder.AppendLine();
                }
            }

            diagnosticBuilder.AppendLine("DIMENSION-READY PUNCHES");
            diagnosticBuilder.AppendLine("-----------------------");
            // Dimension-ready punches are the visible ones whose exact opening was resolved in
            // either pass; filtering keeps the station order and reports the resolved
            // Start/End/Width.
            var exactPunches = visiblePunches.Where(c => c.HasResolvedExactOpening).ToList();
            if (exactPunches.Count == 0)
            {
                diagnosticBuilder.AppendLine("(none)");
            }
            else
            {
                for (int i = 0; i < exactPunches.Count; i++)
                {
                    OpeningPunchCandidateV4 p = exactPunches[i];
                    diagnosticBuilder.AppendLine("index=" + i);
                    diagnosticBuilder.AppendLine("PunchType=" + p.Kind);
                    diagnosticBuilder.AppendLine("SourceElementId=" + p.SourceId);
                    diagnosticBuilder.AppendLine("HostWallId=" + p.HostWallId);
                    diagnosticBuilder.AppendLine("ExactStartStationMm=" + FtToMmRoundV4(p.Start));
                    diagnosticBuilder.AppendLine("ExactEndStationMm=" + FtToMmRoundV4(p.End));
                    diagnosticBuilder.AppendLine("ExactWidthMm=" + FtToMmRoundV4(p.Width));
                    diagnosticBuilder.AppendLine("ExactReferenceResolutionMethod=" + (p.ResolutionMethod ?? string.Empty));
                    diagnosticBuilder.AppendLine("HasExactDimensionReferences=yes");
                    diagnosticBuilder.AppendLine();
                }
            }

            diagnosticBuilder.AppendLine("GEOMETRY-ONLY VISIBLE PUNCHES");
            diagnosticBuilder.AppendLine("-----------------------------");
            // Geometry-only punches report RawStart/RawEnd rather than Start/End, since no exact
            // references were found, together with the reason the resolution failed.
            var geometryOnlyPunches = visiblePunches.Where(c => !c.HasResolvedExactOpening).ToList();
            if (geometryOnlyPunches.Count == 0)
            {
                diagnosticBuilder.AppendLine("(none)");
            }
            else
            {
                for (int i = 0; i < geometryOnlyPunches.Count; i++)
                {
                    OpeningPunchCandidateV4 p = geometryOnlyPunches[i];
                    diagnosticBuilder.AppendLine("index=" + i);
                    diagnosticBuilder.AppendLine("PunchType=" + p.Kind);
                    diagnosticBuilder.AppendLine("SourceElementId=" + p.SourceId);
                    diagnosticBuilder.AppendLine("HostWallId=" + p.HostWallId);
                    diagnosticBuilder.AppendLine("ApproximateStartStationMm=" + FtToMmRoundV4(p.RawStart));
                    diagnosticBuilder.AppendLine("ApproximateEndStationMm=" + FtToMmRoundV4(p.RawEnd));
                    diagnosticBuilder.AppendLine("ExactReferenceFailureReason=" + (p.ResolutionReason ?? string.Empty));
                    diagnosticBuilder.AppendLine();
                }
            }

            diagnosticBuilder.AppendLine("REJECTED PUNCHES");
            diagnosticBuilder.AppendLine("----------------");
            // Rejections are deduplicated on the source id and reason together, keeping the first
            // entry seen. For example, two "blocked from side" entries for one source print once,
            // but the same source rejected for two different reasons prints twice.
            var rejectedDistinct = new List<RejectedOpeningPunchV4>();
            var rejectedSeen = new HashSet<string>();
            foreach (RejectedOpeningPunchV4 r in rejectedCandidates)
            {
                if (r == null)
                    continue;
                string key = r.SourceElementId + "|" + r.Reason;
                if (rejectedSeen.Add(key))
                    rejectedDistinct.Add(r);
            }
            if (rejectedDistinct.Count == 0)
            {
                diagnosticBuilder.AppendLine("(none)");
            }
            else
            {
                foreach (RejectedOpeningPunchV4 r in rejectedDistinct.OrderBy(x => x.SourceElementId))
                {
                    diagnosticBuilder.AppendLine(
                        "SourceElementId=" + r.SourceElementId +
                        ", PunchType=" + r.PunchType +
                        ", HostWallId=" + r.HostWallId +
                        ", reason=" + r.Reason +
                        ", edgeResolutionMethod=" + (string.IsNullOrEmpty(r.EdgeResolutionMethod) ? "n/a" : r.EdgeResolutionMethod));
                }
            }
            diagnosticBuilder.AppendLine();

            diagnosticBuilder.AppendLine("REFERENCE RECOVERY SUMMARY");
            diagnosticBuilder.AppendLine("--------------------------");
            // All tallies are reset and recounted from the final candidate state, so each recovery
            // count covers every visible resolved punch by method, whether it was resolved in the
            // primary pass or the retry.
            recoveredByEnhancedWallFaces = 0;
            recoveredByFamilyFallback = 0;
            recoveredCurtainEndFaces = 0;
            recoveredAdjacentWallFaces = 0;
            recoveredBoundaryMullions = 0;
            stillGeometryOnly = 0;
            foreach (OpeningPunchCandidateV4 cand in candidates)
            {
                if (cand == null || !cand.IsVisible)
                    continue;
                // Visible punches still lacking an exact opening are counted here, so
                // stillGeometryOnlyAfterRetry equals the length of the geometry-only list above.
                if (!cand.HasResolvedExactOpening)
                {
                    stillGeometryOnly++;
                    continue;
                }
                // A resolution method not matching any of these five strings is not counted in any
                // recovery bucket.
                string method = cand.ResolutionMethod ?? string.Empty;
                if (string.Equals(method, "host-wall-cut-jamb-faces", StringComparison.Ordinal))
                    recoveredByEnhancedWallFaces++;
                else if (string.Equals(method, "family-reference-fallback", StringComparison.Ordinal))
                    recoveredByFamilyFallback++;
                else if (string.Equals(method, "curtain-wall-end-faces", StringComparison.Ordinal))
                    recoveredCurtainEndFaces++;
                else if (string.Equals(method, "adjacent-basic-wall-end-faces", StringComparison.Ordinal))
                    recoveredAdjacentWallFaces++;
                else if (string.Equals(method, "boundary-mullion-outer-faces", StringComparison.Ordinal))
                    recoveredBoundaryMullions++;
            }
            diagnosticBuilder.AppendLine("visibleGeometryOnlyBeforeRetry=" + visibleGeometryOnlyBeforeRetry);
            diagnosticBuilder.AppendLine("recoveredByEnhancedWallFaces=" + recoveredByEnhancedWallFaces);
            diagnosticBuilder.AppendLine("recoveredByFamilyFallback=" + recoveredByFamilyFallback);
            diagnosticBuilder.AppendLine("recoveredCurtainEndFaces=" + recoveredCurtainEndFaces);
            diagnosticBuilder.AppendLine("recoveredAdjacentWallFaces=" + recoveredAdjacentWallFaces);
            diagnosticBuilder.AppendLine("recoveredBoundaryMullions=" + recoveredBoundaryMullions);
            diagnosticBuilder.AppendLine("stillGeometryOnlyAfterRetry=" + stillGeometryOnly);
            diagnosticBuilder.AppendLine();

            diagnosticBuilder.AppendLine("INVALID RECOVERED REFERENCES");
            diagnosticBuilder.AppendLine("----------------------------");
            // This list is filtered only on the approximate-boundary fallback flag, with no
            // visibility check, so blocked candidates that carry the flag also appear.
            var invalidRecovered = candidates
                .Where(c => c != null && c.UsedApproximateBoundaryFallback)
                .OrderBy(c => c.SourceId)
                .ToList();
            if (invalidRecovered.Count == 0)
            {
                diagnosticBuilder.AppendLine("(none)");
            }
            else
            {
                foreach (OpeningPunchCandidateV4 p in invalidRecovered)
                {
                    diagnosticBuilder.AppendLine("PunchType=" + p.Kind);
                    diagnosticBuilder.AppendLine("SourceElementId=" + p.SourceId);
                    diagnosticBuilder.AppendLine("ApproximateStartMm=" + FtToMmRoundV4(p.RawStart));
                    diagnosticBuilder.AppendLine("ApproximateEndMm=" + FtToMmRoundV4(p.RawEnd));
                    diagnosticBuilder.AppendLine("ResolvedStartMm=" + FtToMmRoundV4(p.ResolvedStartStationFt));
                    diagnosticBuilder.AppendLine("ResolvedEndMm=" + FtToMmRoundV4(p.ResolvedEndStationFt));
                    // The station-validation reason is preferred; if it is null the resolution
                    // reason is used, and an empty string if both are null.
                    diagnosticBuilder.AppendLine("FailureReason=" + (p.StationValidationFailureReason ?? p.ResolutionReason ?? string.Empty));
                    diagnosticBuilder.AppendLine();
                }
            }

            diagnosticBuilder.AppendLine();
            // The totals here use the deduplicated rejections, so each source-and-reason pair
            // counts once.
            AppendPunchTotalsV4(diagnosticBuilder, candidates, rejectedDistinct, depthGroups);

            diagnostic = diagnosticBuilder.ToString();
            // The out list is assigned again just before returning, with the same null fallback as
            // the early return.
            depthGroupsOut = depthGroups ?? new List<OpeningDepthGroupV4>();
            return candidates;
        }

        /// <summary>
        /// Returns true only for an exact, case-sensitive match with one of five fixed reason
        /// strings; null, empty or any other text gives false.
        /// </summary>
        private static bool IsEdgeResolutionDecisionReasonV4(string reason)
        {
            if (string.IsNullOrEmpty(reason))
                return false;
            return string.Equals(reason, "family-refs resolved", StringComparison.Ordinal)
                || string.Equals(reason, "bounding-box geometry candidate", StringComparison.Ordinal)
                || string.Equals(reason, "parameter-width geometry candidate", StringComparison.Ordinal)
                || string.Equals(reason, "geometry-face candidate", StringComparison.Ordinal)
                || string.Equals(reason, "geometry-only candidate", StringComparison.Ordinal);
        }

        /// <summary>
        /// Groups the straight exterior walls that face this side into depth bands measured along
        /// the outward direction, so punches on a stepped façade can be told apart by how far out
        /// their host wall sits. Each returned group holds a depth range, its midpoint, the station
        /// range covered and its member wall ids.
        /// </summary>
        private static List<OpeningDepthGroupV4> BuildOpeningSideDepthGroupsV4(
            List<Wall> blockExteriorWalls,
            ViewPlan plan,
            XYZ sideWallDir,
            XYZ stationAxis,
            XYZ cardinalOutward,
            double sideStart,
            double sideEnd,
            out string diagnostic)
        {
            StringBuilder depthDiagnostic = new StringBuilder();
            List<OpeningDepthGroupV4> groups = new List<OpeningDepthGroupV4>();

            depthDiagnostic.AppendLine("STEPPED FACADE DEPTH GROUPS");
            depthDiagnostic.AppendLine("---------------------------");
            // Without a plan level, station axis or outward direction no projection is possible,
            // so an empty list is returned with a note in the diagnostic text.
            if (plan == null || plan.GenLevel == null || stationAxis == null || cardinalOutward == null)
            {
                depthDiagnostic.AppendLine("(none — missing plan/station/outward)");
                depthDiagnostic.AppendLine();
                diagnostic = depthDiagnostic.ToString();
                return groups;
            }

            ElementId levelId = plan.GenLevel.Id;
            // The side index is derived from the outward direction and is used only as the second
            // parallelism test for each wall.
            int sideIndex = GuessSideIndexFromOutwardV4(cardinalOutward);

            // Depth-level candidates for each basic wall on this level that runs parallel
            // to this side and whose span overlaps the side range.
            List<DepthLevelCandidateV4> levelCandidates = new List<DepthLevelCandidateV4>();
            if (blockExteriorWalls != null)
            {
                foreach (Wall w in blockExteriorWalls)
                {
                    // Basic walls are collected first, so when the curtain pass below checks for
                    // duplicate depths, basic walls already present take precedence.
                    if (w == null || w.Id == null || IsCurtainWall(w))
                        continue;
                    if (w.LevelId != levelId)
                        continue;
                    LocationCurve lc = w.Location as LocationCurve;
                    if (lc == null || !(lc.Curve is Line))
                        continue;
                    // A wall passes if either test accepts it, that is, if it is roughly parallel
                    // to the station axis or counts as parallel to the side.
                    if (!IsWallApproxParallelToAxisV4(w, stationAxis) && !FullStackDimensionCommandV3.IsParallelToSide(w, sideIndex))
                        continue;
                    Line line = lc.Curve as Line;
                    // Endpoints are flattened to Z = 0 and projected onto the station axis. For
                    // example, if the endpoints project to u0 = 12 and u1 = 4, the span is 4 to
                    // 12, which is 8 ft long whatever the wall's direction.
                    XYZ p0 = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, 0);
                    XYZ p1 = new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, 0);
                    double u0 = p0.DotProduct(stationAxis);
                    double u1 = p1.DotProduct(stationAxis);
                    double spanMin = System.Math.Min(u0, u1);
                    double spanMax = System.Math.Max(u0, u1);
                    // Walls whose projected span is no longer than the minimum punch width are
                    // skipped, which also drops walls that project to almost a point.
                    if ((spanMax - spanMin) <= OpeningPunchMinWidthFt)
                        continue;
                    // Only walls whose span overlaps the side's station range, widened by the
                    // projection tolerance, can take part in this side's depth groups.
                    if (!ProjectedSpanOverlapsSideRangeV4(spanMin, spanMax,
                            sideStart, sideEnd, ProjectionSpanTolFt))
                        continue;
                    double depth = ComputeHostDepthV4(w, stationAxis, cardinalOutward);
                    levelCandidates.Add(new DepthLevelCandidateV4
                    {
                        HostId = GalroLiaElementIdCompat.GetValue(w.Id),
                        DepthFt = depth,
                        SpanMinFt = spanMin,
                        SpanMaxFt = spanMax
                    });
                }

                // Curtain walls also contribute, unless a candidate at the same depth
                // already covers their span.
                foreach (Wall w in blockExteriorWalls)
                {
                    if (w == null || w.Id == null || !IsCurtainWall(w))
                        continue;
                    if (w.LevelId != levelId)
                        continue;
                    LocationCurve lc = w.Location as LocationCurve;
                    if (lc == null || !(lc.Curve is Line))
                        continue;
                    if (!IsWallApproxParallelToAxisV4(w, stationAxis) && !FullStackDimensionCommandV3.IsParallelToSide(w, sideIndex))
                        continue;
                    Line line = lc.Curve as Line;
                    XYZ p0 = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, 0);
                    XYZ p1 = new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, 0);
                    double u0 = p0.DotProduct(stationAxis);
                    double u1 = p1.DotProduct(stationAxis);
                    double spanMin = System.Math.Min(u0, u1);
                    double spanMax = System.Math.Max(u0, u1);
                    if ((spanMax - spanMin) <= OpeningPunchMinWidthFt)
                        continue;
                    if (!ProjectedSpanOverlapsSideRangeV4(spanMin, spanMax,
                            sideStart, sideEnd, ProjectionSpanTolFt))
                        continue;
                    double depth = ComputeHostDepthV4(w, stationAxis, cardinalOutward);
                    bool dupDepth = false;
                    for (int di = 0; di < levelCandidates.Count; di++)
                    {
                        // The side-range overlap helper is reused here to compare two wall spans:
                        // this curtain span against an earlier candidate's span.
                        if (System.Math.Abs(levelCandidates[di].DepthFt - depth) <= OpeningDepthGroupToleranceFt &&
                            ProjectedSpanOverlapsSideRangeV4(spanMin, spanMax,
                                levelCandidates[di].SpanMinFt, levelCandidates[di].SpanMaxFt,
                                ProjectionSpanTolFt))
                        {
                            dupDepth = true;
                            break;
                        }
                    }
                    if (!dupDepth)
                    {
                        levelCandidates.Add(new DepthLevelCandidateV4
                        {
                            HostId = GalroLiaElementIdCompat.GetValue(w.Id),
                            DepthFt = depth,
                            SpanMinFt = spanMin,
                            SpanMaxFt = spanMax
                        });
                    }
                }
            }
            // Sorting by ascending depth before the first-fit clustering below means each group
            // grows only outward, so a later candidate is compared against ranges already built
            // from shallower walls.
            levelCandidates = levelCandidates.OrderBy(c => c.DepthFt).ToList();

            // Cluster candidates into depth groups: a candidate joins the first group whose
            // depth range (widened by the tolerance) contains it; the representative depth
            // is the middle of the group's depth range.
            for (int i = 0; i < levelCandidates.Count; i++)
            {
                DepthLevelCandidateV4 c = levelCandidates[i];
                OpeningDepthGroupV4 hit = null;
                for (int g = 0; g < groups.Count; g++)
                {
                    OpeningDepthGroupV4 fg = groups[g];
                    // A candidate joins a group if it lies within the tolerance T of the group's
                    // range. Depths 0, 0.8T and 1.6T all chain into one group whose range, 0 to
                    // 1.6T, is wider than T.
                    if (c.DepthFt >= (fg.MinDepth - OpeningDepthGroupToleranceFt) &&
                        c.DepthFt <= (fg.MaxDepth + OpeningDepthGroupToleranceFt))
                    {
                        hit = fg;
                        break;
                    }
                }
                if (hit == null)
                {
                    // A new group starts with a zero-width depth range at this candidate's depth
                    // and takes its station range from the wall's projected span.
                    groups.Add(new OpeningDepthGroupV4
                    {
                        RepresentativeDepth = c.DepthFt,
                        MinDepth = c.DepthFt,
                        MaxDepth = c.DepthFt,
                        StartStation = c.SpanMinFt,
                        EndStation = c.SpanMaxFt,
                        WallIds = new List<long> { c.HostId }
                    });
                }
                else
                {
                    if (c.DepthFt < hit.MinDepth) hit.MinDepth = c.DepthFt;
                    if (c.DepthFt > hit.MaxDepth) hit.MaxDepth = c.DepthFt;
                    // The representative depth is the midpoint of the range, not an average of the
                    // members. For example, depths 2, 2.1 and 3 give min 2, max 3 and a
                    // representative depth of 2.5.
                    hit.RepresentativeDepth = 0.5 * (hit.MinDepth + hit.MaxDepth);
                    if (c.SpanMinFt < hit.StartStation) hit.StartStation = c.SpanMinFt;
                    if (c.SpanMaxFt > hit.EndStation) hit.EndStation = c.SpanMaxFt;
                    // A host id is added only once, so each group's WallIds list has no
                    // duplicates.
                    if (!hit.WallIds.Contains(c.HostId))
                        hit.WallIds.Add(c.HostId);
                }
            }
            // The groups are sorted again by representative depth, so callers receive them from
            // the shallowest band to the deepest.
            groups = groups.OrderBy(g => g.RepresentativeDepth).ToList();

            if (groups.Count == 0)
            {
                depthDiagnostic.AppendLine("(none)");
            }
            else
            {
                for (int i = 0; i < groups.Count; i++)
                {
                    depthDiagnostic.AppendLine("groupIndex=" + i);
                    depthDiagnostic.AppendLine("RepresentativeDepthMm=" + FtToMmRoundV4(groups[i].RepresentativeDepth));
                    depthDiagnostic.AppendLine("MinDepthMm=" + FtToMmRoundV4(groups[i].MinDepth));
                    depthDiagnostic.AppendLine("MaxDepthMm=" + FtToMmRoundV4(groups[i].MaxDepth));
                    depthDiagnostic.AppendLine("StartStationMm=" + FtToMmRoundV4(groups[i].StartStation));
                    depthDiagnostic.AppendLine("EndStationMm=" + FtToMmRoundV4(groups[i].EndStation));
                    // Wall ids are sorted only for the printed line; the stored WallIds list keeps
                    // its insertion order.
                    depthDiagnostic.AppendLine("WallIds=[" + string.Join(",",
                        groups[i].WallIds.OrderBy(w => w)) + "]");
                    depthDiagnostic.AppendLine();
                }
            }

            diagnostic = depthDiagnostic.ToString();
            return groups;
        }
    }
}
