/*
 * Finds the full station range of one exterior facade side in a plan view, allowing a stepped or
 * mixed-depth envelope to widen it. DiscoverCompleteFacadeRunExtentAuto first builds a fallback
 * band with ComputeCurrentBandCompleteFacadeExtentAuto. It then gathers seed walls and grows them
 * breadth-first into a connected component with ExpandConnectedExteriorFacadeComponentAuto, which
 * uses IsExteriorEnvelopeExtentCandidateAuto for membership and FacadeExtentWallsConnectedAuto for
 * adjacency. Each component wall is accepted or rejected as a terminal controller, and the
 * accepted extremes are merged with the fallback, chain and facade ranges.
 * IsLegitimateExtentTerminalControllerAuto guards any widening beyond the fallback, and all
 * findings are collected in one CompleteBandExtentResult, with stations in feet along the station
 * axis.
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
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Complete exterior façade extent discovery (stepped-facade inheritance).
        /// Terminal extremes are not restricted to the widest exact-depth shelf: a stepped /
        /// mixed-depth envelope may expand the station range. Intermediate projections and
        /// return walls that do not touch the exterior facade band are rejected.
        /// </summary>
        private static CompleteBandExtentResult DiscoverCompleteFacadeRunExtentAuto(
            Document doc,
            ViewPlan plan,
            SidePickResult side,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<StraightWallInfo> allStraightWalls,
            double minX,
            double maxX,
            double minY,
            double maxY,
            List<Wall> chainWalls,
            List<Wall> openingWalls,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facade,
            FacadeVisibilityResult visibility,
            StringBuilder log)
        {
            // The result starts with Ok false and a reason, so every early return reports failure
            // without further setup. When side is null, Side is set to an empty string.
            var result = new CompleteBandExtentResult
            {
                Side = side != null ? side.Side : string.Empty,
                StationAxis = stationAxis,
                Outward = outwardDirection,
                EffectiveMethod = "connected exterior façade component geometric extent (stepped-facade inheritance)",
                HostProbe = "TryDiscoverCompleteSteppedFacadeAuto.BuildFacadeConnectedComponents+geometricExtents",
                Ok = false,
                ReasonIfNot = "unresolved"
            };

            // These inputs are required. If any is null, the method returns at once, with Ok false
            // and this reason.
            if (doc == null || plan == null || side == null || stationAxis == null || outwardDirection == null ||
                allStraightWalls == null)
            {
                result.ReasonIfNot = "missing inputs for complete façade discovery";
                return result;
            }

            // Chain / opening station context (diagnostics + terminal tie-break).
            double chainMinS = double.MaxValue, chainMaxS = double.MinValue;
            // Both calls share the same ref pair, so the second call continues from the range left
            // by the first and the result spans chain and opening walls together.
            ExpandStationRangeFromWalls(chainWalls, stationAxis, ref chainMinS, ref chainMaxS);
            ExpandStationRangeFromWalls(openingWalls, stationAxis, ref chainMinS, ref chainMaxS);
            // With no chain or opening walls the range stays at its sentinels. It is pinned to the
            // facade run's range (or 0 without a valid run) so later Min and Max merges are not
            // poisoned by MaxValue.
            if (chainMinS == double.MaxValue)
            {
                bool hasFacadeRange = facade != null && facade.IsValid;
                // Math.Min and Math.Max order the pinned range even when the run's StartStation is
                // greater than its EndStation. For example, a start of 40 and an end of 12 gives
                // 12..40.
                chainMinS = hasFacadeRange ? Math.Min(facade.StartStation, facade.EndStation) : 0;
                chainMaxS = hasFacadeRange ? Math.Max(facade.StartStation, facade.EndStation) : 0;
            }

            // Stored in order, so ChainStationMinFt is never above ChainStationMaxFt.
            result.ChainStationMinFt = Math.Min(chainMinS, chainMaxS);
            result.ChainStationMaxFt = Math.Max(chainMinS, chainMaxS);

            // Without a valid run, the facade range copies the chain range, so later merges with
            // both ranges act like a merge with the chain range alone.
            if (facade != null && facade.IsValid)
            {
                result.FacadeStationMinFt = Math.Min(facade.StartStation, facade.EndStation);
                result.FacadeStationMaxFt = Math.Max(facade.StartStation, facade.EndStation);
            }
            else
            {
                result.FacadeStationMinFt = result.ChainStationMinFt;
                result.FacadeStationMaxFt = result.ChainStationMaxFt;
            }

            // FullWallIdsUsed records each non-null wall that was supplied, whether or not it
            // later joins the component.
            foreach (StraightWallInfo s in allStraightWalls)
            {
                if (s != null && s.Wall != null)
                    result.FullWallIdsUsed.Add(s.Wall.Id.GetValue());
            }

            // Current reconstructed band (fallback whenever discovery is weaker).
            double reconstructedStart;
            double reconstructedEnd;
            // The fallback band is computed before any discovery. The facade range is passed as
            // the reconstructed bounds and the chain range as the previous bounds, so the fallback
            // always contains both ranges.
            ComputeCurrentBandCompleteFacadeExtentAuto(
                doc,
                plan,
                side,
                stationAxis,
                allStraightWalls,
                minX,
                maxX,
                minY,
                maxY,
                chainWalls,
                openingWalls,
                visibility,
                result.FacadeStationMinFt,
                result.ChainStationMinFt,
                result.FacadeStationMaxFt,
                result.ChainStationMaxFt,
                out reconstructedStart,
                out reconstructedEnd);

            // The fallback ends are stored for reporting. The locals stay the baseline for the
            // widening tests, the acceptance tests and the extent guard below.
            result.ReconstructedStartStationFt = reconstructedStart;
            result.ReconstructedEndStationFt = reconstructedEnd;

            // byId keeps the first lookup item for each wall id and ignores later duplicates. The
            // list itself is still passed on for candidate scanning.
            List<WallLookupItem> lookup = BuildFacadeWallLookup(allStraightWalls, stationAxis, outwardDirection);
            var byId = new Dictionary<long, WallLookupItem>();
            foreach (WallLookupItem it in lookup)
            {
                if (it != null && !byId.ContainsKey(it.WallIdLong))
                    byId[it.WallIdLong] = it;
            }

            // Envelope depth context.
            double envelopeDepth = GetEnvelopeDepthForSideAuto(side.Side, minX, maxX, minY, maxY);

            // Seeds: opening walls, chain walls, accepted visibility results and
            // facade-parallel members of the side.
            var seedIds = new HashSet<long>();
            // Seeds go into a HashSet, so a wall from several sources counts once. A null opening
            // or chain list is treated as empty.
            foreach (Wall w in (openingWalls ?? new List<Wall>()))
                if (w != null) seedIds.Add(w.Id.GetValue());
            foreach (Wall w in (chainWalls ?? new List<Wall>()))
                if (w != null) seedIds.Add(w.Id.GetValue());

            if (visibility != null && visibility.Results != null)
            {
                foreach (WallTerminalResult r in visibility.Results)
                {
                    // Only visibility results with a nonzero id and a status of Success or
                    // Accepted become seeds. Other statuses are ignored.
                    if (r != null && r.WallIdLong != 0L &&
                        (r.Status == WallTerminalEnvelopeStatus.Success ||
                         r.Status == WallTerminalEnvelopeStatus.Accepted))
                    {
                        seedIds.Add(r.WallIdLong);
                    }
                }
            }

            // Facade-parallel envelope members (not strictly required to be outwardmost — stepped/mixed-depth).
            foreach (StraightWallInfo s in allStraightWalls)
            {
                if (s == null || s.Wall == null)
                    continue;
                // On a side whose IsX is true, Y-direction walls are facade-parallel. On other
                // sides, X-direction walls are.
                bool facadeParallel = side.IsX ? s.IsYDir : s.IsXDir;
                if (!facadeParallel)
                    continue;
                if (IsFacadeParallelMemberOfSideAuto(s, side, minX, maxX, minY, maxY))
                    seedIds.Add(s.Wall.Id.GetValue());
            }

            // This sorted copy is for reporting. The seedIds set itself drives component
            // expansion, acceptance and the legitimacy check.
            result.SeedWallIds = seedIds.OrderBy(x => x).ToList();

            // Connected exterior façade component on the true facade plane/direction.
            HashSet<long> componentIds = ExpandConnectedExteriorFacadeComponentAuto(
                seedIds,
                byId,
                lookup,
                side,
                envelopeDepth,
                minX,
                maxX,
                minY,
                maxY,
                log);

            // Two caches keyed by wall id hold each component wall's lower and upper station. A
            // wall missing from byId, or without a Wall object, gets no entry. startCtrlId and
            // endCtrlId record which wall set the raw extremes.
            var endpointCache = new Dictionary<long, double>();
            var endpointCacheMax = new Dictionary<long, double>();
            double geomMinStation = double.MaxValue;
            double geomMaxStation = double.MinValue;
            long startCtrlId = 0, endCtrlId = 0;

            // The exterior-band test for return walls applies only to sides named North or South,
            // compared case-insensitively. Other side names skip it entirely.
            bool facadeParallelCollection =
                string.Equals(side.Side, "North", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(side.Side, "South", StringComparison.OrdinalIgnoreCase);

            // Exterior band baseline: deepest facade-parallel member of the component.
            double exteriorBaselineA = double.MinValue;
            // The baseline is the largest depth among facade-parallel component walls, using the
            // larger of each wall's DepthMinFt and DepthMaxFt. For example, depths (10, 10.5) and
            // (12, 12.4) give a baseline of 12.4.
            foreach (long componentId in componentIds)
            {
                WallLookupItem wiComp;
                if (!byId.TryGetValue(componentId, out wiComp) || wiComp == null || !wiComp.IsFacadeParallelWall)
                    continue;
                double depthi = Math.Max(wiComp.DepthMinFt, wiComp.DepthMaxFt);
                if (depthi > exteriorBaselineA)
                    exteriorBaselineA = depthi;
            }

            // When the component has no facade-parallel member, the side's envelope depth becomes
            // the baseline.
            if (exteriorBaselineA == double.MinValue)
                exteriorBaselineA = envelopeDepth;

            foreach (long componentId in componentIds)
            {
                WallLookupItem wi;
                if (!byId.TryGetValue(componentId, out wi) || wi == null || wi.Straight == null || wi.Straight.Wall == null)
                    continue;

                double s0, s1;
                // The plan geometry is tried first. If it cannot be measured, the lookup's station
                // pair is used instead, put in order so that s0 is not above s1.
                if (!TryGetWallGeometricStationExtentAuto(doc, plan, wi.Straight.Wall, stationAxis, out s0, out s1))
                {
                    s0 = Math.Min(wi.StationMinFt, wi.StationMaxFt);
                    s1 = Math.Max(wi.StationMinFt, wi.StationMaxFt);
                }

                endpointCache[componentId] = s0;
                endpointCacheMax[componentId] = s1;
            }

            // These start at sentinels. They are filled by the tie-break pass below and later
            // recomputed from accepted walls only.
            double bestStartStation = double.MaxValue;
            double bestEndStation = double.MinValue;
            long bestStartId = 0;
            long bestEndId = 0;

            // Raw geometric extremes over every component member.
            foreach (KeyValuePair<long, double> entry in endpointCache)
            {
                // These raw extremes and their controller ids are used only by the North/South
                // authority audit at the end.
                double e0 = entry.Value;
                double e1 = endpointCacheMax[entry.Key];
                if (e0 < geomMinStation) { geomMinStation = e0; startCtrlId = entry.Key; }
                if (e1 > geomMaxStation) { geomMaxStation = e1; endCtrlId = entry.Key; }
            }

            // Terminal tie-break extremes: inward return walls only count when they touch the exterior band.
            foreach (KeyValuePair<long, double> entry in endpointCache)
            {
                WallLookupItem wi;
                if (!byId.TryGetValue(entry.Key, out wi) || wi == null)
                    continue;

                // A return wall here is one flagged as a return and not as facade-parallel. On
                // North and South sides, such a wall that misses the exterior band cannot set a
                // tie-break extreme.
                bool isReturn = wi.IsReturnWall && !wi.IsFacadeParallelWall;
                if (facadeParallelCollection && isReturn && !ReturnWallTouchesExteriorFacadeBandAuto(wi, exteriorBaselineA))
                    continue;

                double e0 = entry.Value;
                double e1 = endpointCacheMax[entry.Key];
                if (e0 < bestStartStation) { bestStartStation = e0; bestStartId = entry.Key; }
                if (e1 > bestEndStation) { bestEndStation = e1; bestEndId = entry.Key; }
            }

            // If every cached wall was skipped, or the component was empty, the fallback band
            // stands in, so the acceptance tests below compare against finite values. Both ids
            // then stay 0.
            if (bestStartStation == double.MaxValue)
            {
                bestStartStation = reconstructedStart;
                bestEndStation = reconstructedEnd;
            }

            var acceptedIds = new HashSet<long>();
            var returnWallsRejectedByBandSet = new HashSet<long>();

            foreach (long componentId in componentIds)
            {
                WallLookupItem wi;
                if (!byId.TryGetValue(componentId, out wi) || wi == null || wi.Straight == null)
                    continue;

                // A wall without a Wall object has no cache entry. It uses the lookup stations as
                // given, without reordering them.
                double s0 = endpointCache.ContainsKey(componentId) ? endpointCache[componentId] : wi.StationMinFt;
                double s1 = endpointCacheMax.ContainsKey(componentId) ? endpointCacheMax[componentId] : wi.StationMaxFt;

                bool isReturnExtent = wi.IsReturnWall && !wi.IsFacadeParallelWall;
                bool facadeParallel = wi.IsFacadeParallelWall;
                double pieceSpan = Math.Abs(s1 - s0);
                // For a return wall, the piece size is its depth span, not its station span,
                // because its length lies in depth.
                if (isReturnExtent)
                    pieceSpan = Math.Abs(wi.DepthMaxFt - wi.DepthMinFt);
                // A piece is short when its span, or its straight length, is at most
                // CompleteFacadeShortPieceFt. A LengthFt of zero or less is ignored by the second
                // test.
                bool isShortPiece = pieceSpan <= CompleteFacadeShortPieceFt ||
                                      (wi.Straight.LengthFt > 0.0 &&
                                       wi.Straight.LengthFt <= CompleteFacadeShortPieceFt);
                // notOpeningHost only controls entry into WallIdsAccepted. A wall that hosts
                // openings can still be accepted and can still control an extreme.
                bool notOpeningHost = wi.Straight.Wall != null && !WallLooksLikeOpeningHost(wi.Straight.Wall);

                // wouldWidenStart and wouldWidenEnd are only passed to the log. They do not affect
                // acceptance.
                bool wouldWidenStart = s0 < reconstructedStart - CompleteFacadeExtremeTolFt ||
                                       s0 < bestStartStation + CompleteFacadeExtremeTolFt;
                bool wouldWidenEnd = s1 > reconstructedEnd + CompleteFacadeExtremeTolFt ||
                                     s1 > bestEndStation - CompleteFacadeExtremeTolFt;
                // agrees holds when s0 is within the connect tolerance of the tie-break start, or
                // is at most the extreme tolerance above it. For example, with a best start of 0
                // and both tolerances at 0.1, s0 = 0.05 agrees and s0 = 3 does not. agreesEnd
                // mirrors this at the end.
                bool agrees = Math.Abs(s0 - bestStartStation) <= CompleteFacadeComponentConnectTolFt ||
                              s0 <= bestStartStation + CompleteFacadeExtremeTolFt;
                bool agreesEnd = Math.Abs(s1 - bestEndStation) <= CompleteFacadeComponentConnectTolFt ||
                                 s1 >= bestEndStation - CompleteFacadeExtremeTolFt;

                // The projection check receives the tie-break extremes, the fallback extremes and
                // the whole component alongside this wall's own stations.
                bool intermediateProjection = IsIntermediateFacadeProjectionAuto(
                    wi,
                    s0,
                    s1,
                    bestStartStation,
                    bestEndStation,
                    reconstructedStart,
                    reconstructedEnd,
                    byId,
                    componentIds);

                // Acceptance needs no intermediate projection, plus either agreement with a
                // tie-break extreme or membership in the seed set.
                bool accepted = !intermediateProjection &&
                                 (agrees || agreesEnd || seedIds.Contains(componentId) ||
                                  (isReturnExtent && (agrees || agreesEnd)));

                // Neither the seed override for facade-parallel walls nor anything else can accept
                // an intermediate projection; the next check enforces that again.
                if (seedIds.Contains(componentId) && facadeParallel && !intermediateProjection)
                    accepted = true;

                if (intermediateProjection)
                    accepted = false;

                // Inward-direction continuations must connect to the exterior band even if
                // their centerline station is beyond the other component extreme.
                bool returnBandOk = true;
                // The band test runs after the other rules, so it can revoke an acceptance. Walls
                // it rejects are kept for the North/South audit.
                if (facadeParallelCollection && isReturnExtent)
                {
                    returnBandOk = ReturnWallTouchesExteriorFacadeBandAuto(wi, exteriorBaselineA);
                    if (!returnBandOk)
                    {
                        accepted = false;
                        returnWallsRejectedByBandSet.Add(componentId);
                    }
                }

                string reasonR = string.Empty;
                // The reason is chosen in this order: band failure, then intermediate projection,
                // then the generic text. Projections are also recorded once in
                // IntermediateProjectionIdsIgnored.
                if (!accepted)
                {
                    if ((facadeParallelCollection && isReturnExtent) && !returnBandOk)
                        reasonR = "inward continuation — does not touch exterior facade band";
                    else
                        reasonR = intermediateProjection
                            ? "intermediate projection / mid-façade duct or nib"
                            : "does not control exterior terminal extreme";
                    if (intermediateProjection && !result.IntermediateProjectionIdsIgnored.Contains(componentId))
                        result.IntermediateProjectionIdsIgnored.Add(componentId);
                }
                else
                {
                    acceptedIds.Add(componentId);
                }

                // visOverride only marks the log line. Only Success counts here, unlike seeding
                // and the legitimacy check, which also take Accepted.
                bool visOverride = visibility != null && visibility.Results != null &&
                                   visibility.Results.Any(r => r != null && r.WallIdLong == componentId &&
                                       r.Status == WallTerminalEnvelopeStatus.Success);

                // Each result list is checked with Contains before adding, so every id appears at
                // most once.
                if (facadeParallel && accepted && !result.FacadeParallelWallIdsAccepted.Contains(componentId))
                    result.FacadeParallelWallIdsAccepted.Add(componentId);

                if (isReturnExtent && accepted && !result.ReturnWallIdsAccepted.Contains(componentId))
                {
                    result.ReturnWallIdsAccepted.Add(componentId);
                    // The Wall object is stored alongside its id for accepted return walls.
                    result.ReturnWallStationsAccepted.Add(wi.Straight.Wall);
                }

                // An accepted short piece enters SmallPartitionAndLedgeIds only when it agrees
                // with an extreme. Acceptance through seeding alone does not qualify.
                if (isShortPiece && accepted && (agrees || agreesEnd) && !result.SmallPartitionAndLedgeIds.Contains(componentId))
                    result.SmallPartitionAndLedgeIds.Add(componentId);

                if (notOpeningHost && accepted && !result.WallIdsAccepted.Contains(componentId))
                    result.WallIdsAccepted.Add(componentId);

                // The candidate is labelled Start when it agrees at the start and either does not
                // agree at the end or lies at or before the tie-break start. Every other candidate
                // is labelled End.
                LogFacadeTerminalCandidateAuto(
                    log,
                    side.Side,
                    agrees && (!agreesEnd || s0 <= bestStartStation + 1e-09) ? "Start" : "End",
                    componentId,
                    isReturnExtent ? "return-wall" : facadeParallel ? "facade-parallel" : "other",
                    true,
                    visOverride,
                    isReturnExtent,
                    isShortPiece && (agrees || agreesEnd),
                    intermediateProjection,
                    s0,
                    s1,
                    wouldWidenStart || wouldWidenEnd,
                    accepted,
                    reasonR);
            }

            // Recompute component-wide extents from accepted members only.
            bestStartStation = double.MaxValue;
            bestEndStation = double.MinValue;
            bestStartId = 0;
            bestEndId = 0;
            // Only accepted walls with cached stations set the new extremes and controller ids.
            // ComponentWallIds and ComponentWalls are filled in the same pass, once each.
            foreach (long cid in acceptedIds)
            {
                if (!endpointCache.ContainsKey(cid))
                    continue;
                double e0 = endpointCache[cid];
                double e1 = endpointCacheMax[cid];
                if (e0 < bestStartStation) { bestStartStation = e0; bestStartId = cid; }
                if (e1 > bestEndStation) { bestEndStation = e1; bestEndId = cid; }

                WallLookupItem wiAcc;
                if (byId.TryGetValue(cid, out wiAcc) && wiAcc != null && wiAcc.Straight != null &&
                    wiAcc.Straight.Wall != null && !result.ComponentWallIds.Contains(cid))
                {
                    result.ComponentWallIds.Add(cid);
                    result.ComponentWalls.Add(wiAcc.Straight.Wall);
                }
            }

            // This list covers the whole expanded component, sorted, including walls that were
            // rejected.
            result.ExpandedComponentWallIds = componentIds.OrderBy(x => x).ToList();

            // With no accepted wall, the fallback band is used and both controller ids stay 0.
            // IsLegitimateExtentTerminalControllerAuto rejects 0, so any widening is then refused
            // by the guard.
            if (bestStartStation == double.MaxValue)
            {
                bestStartStation = reconstructedStart;
                bestEndStation = reconstructedEnd;
            }

            // Visibility geometric covers remain part of the widest exact-plane span.
            if (visibility != null && visibility.GeometricCovers != null)
            {
                // Accepted covers can widen the discovered extremes without changing the
                // controller ids. An extreme set by a cover therefore keeps the id of the wall
                // that held it before.
                foreach (FacadeGeometricCover cover in visibility.GeometricCovers)
                {
                    if (cover == null || !cover.IsAccepted)
                        continue;
                    double cMin = Math.Min(cover.StationMinFt, cover.StationMaxFt);
                    double cMax = Math.Max(cover.StationMinFt, cover.StationMaxFt);
                    if (cMin < bestStartStation)
                        bestStartStation = cMin;
                    if (cMax > bestEndStation)
                        bestEndStation = cMax;
                }
            }

            // The discovered values are stored before the merge and the guard, so they can differ
            // from the final stations.
            result.DiscoveredMinStationFt = bestStartStation;
            result.DiscoveredMaxStationFt = bestEndStation;

            // Merge with the reconstructed band and chain/facade stations (never shrinks).
            double completeStart = Math.Min(bestStartStation, reconstructedStart);
            // Taking the minimum for the start and the maximum for the end means the merged span
            // contains every input range. For example, discovered 5..50, fallback 8..48, facade
            // 6..52 and chain 7..49 give 5..52.
            double completeEnd = Math.Max(bestEndStation, reconstructedEnd);
            completeStart = Math.Min(completeStart, result.FacadeStationMinFt);
            completeStart = Math.Min(completeStart, result.ChainStationMinFt);
            completeEnd = Math.Max(completeEnd, result.FacadeStationMaxFt);
            completeEnd = Math.Max(completeEnd, result.ChainStationMaxFt);

            // Widening beyond the current band requires a legitimate terminal controller.
            bool widensStart = completeStart < reconstructedStart - CompleteFacadeExtremeTolFt;
            // Widening is measured only against the fallback band, and only beyond the extreme
            // tolerance.
            bool widensEnd = completeEnd > reconstructedEnd + CompleteFacadeExtremeTolFt;
            bool startLegit = IsLegitimateExtentTerminalControllerAuto(bestStartId, byId, result, visibility, true);
            bool endLegit = IsLegitimateExtentTerminalControllerAuto(bestEndId, byId, result, visibility, false);
            // If either end widens without a legitimate controller, both ends revert to the
            // fallback band, even when the other end was legitimate. The conflict is logged only
            // when a log is given.
            if ((widensStart && !startLegit) || (widensEnd && !endLegit))
            {
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("PLAN2 EXTENT GUARD CONFLICT");
                    log.AppendLine("---------------------------");
                    log.AppendLine("side=" + side.Side);
                    // Stations are logged in millimetres through FtToMm.
                    log.AppendLine("currentStartStationMm=" + FtToMm(reconstructedStart).ToString());
                    log.AppendLine("currentEndStationMm=" + FtToMm(reconstructedEnd).ToString());
                    log.AppendLine("candidateStartStationMm=" + FtToMm(bestStartStation).ToString());
                    log.AppendLine("candidateEndStationMm=" + FtToMm(bestEndStation).ToString());
                    log.AppendLine("conflictingStartControllerId=" + bestStartId.ToString());
                    log.AppendLine("conflictingEndControllerId=" + bestEndId.ToString());
                    log.AppendLine("startControllerLegit=" + (startLegit ? "yes" : "no"));
                    log.AppendLine("endControllerLegit=" + (endLegit ? "yes" : "no"));
                    log.AppendLine("action=retain-current-baseline");
                }

                completeStart = reconstructedStart;
                completeEnd = reconstructedEnd;
                result.GuardRetainedBaseline = true;
            }

            // A span below 1e-06 feet, including an inverted one, leaves Ok false with this
            // reason.
            if (completeEnd - completeStart < 1e-06)
            {
                result.ReasonIfNot = "complete façade station span is empty";
                return result;
            }

            result.StartStationFt = completeStart;
            result.EndStationFt = completeEnd;
            result.StartControllerWallId = bestStartId;
            result.EndControllerWallId = bestEndId;
            // The extension flags compare against the facade run range. The millimetre extensions
            // compare against the fallback band and are clamped at zero.
            result.ExtendedBeyondMinStation = completeStart < result.FacadeStationMinFt - CompleteFacadeExtremeTolFt;
            result.ExtendedBeyondMaxStation = completeEnd > result.FacadeStationMaxFt + CompleteFacadeExtremeTolFt;
            result.StartExtensionMm = FtToMm(Math.Max(0.0, reconstructedStart - completeStart));
            result.EndExtensionMm = FtToMm(Math.Max(0.0, completeEnd - reconstructedEnd));
            // CompleteExtentChanged is true when either end moved more than the extreme tolerance
            // away from the fallback band.
            result.CompleteExtentChanged =
                Math.Abs(completeStart - reconstructedStart) > CompleteFacadeExtremeTolFt ||
                Math.Abs(completeEnd - reconstructedEnd) > CompleteFacadeExtremeTolFt;
            // The result is marked successful before refinement and auditing, so both later calls
            // see Ok true.
            result.Ok = true;
            result.ReasonIfNot = string.Empty;

            LogCompleteFacadeComponentExpansionAuto(
                log,
                result,
                reconstructedStart,
                reconstructedEnd,
                bestStartStation,
                bestEndStation);

            // The start-terminal refinement receives the completed result and runs after the
            // expansion log is written. Any change it makes to the result is not reflected in that
            // log.
            TryRefineGlobalStartTerminalReturnAuto(
                doc,
                plan,
                side,
                stationAxis,
                outwardDirection,
                allStraightWalls,
                byId,
                lookup,
                componentIds,
                minX,
                maxX,
                minY,
                maxY,
                result,
                log);

            // The North/South audit gets the raw geometric extremes, using the final stations when
            // the component produced none. It also gets the final stations, both sets of
            // controller ids and the walls rejected by the band test.
            if (facadeParallelCollection)
            {
                LogNorthSouthTerminalAuthorityAuditAuto(
                    log,
                    side.Side,
                    byId,
                    exteriorBaselineA,
                    geomMinStation == double.MaxValue ? result.StartStationFt : geomMinStation,
                    geomMaxStation == double.MinValue ? result.EndStationFt : geomMaxStation,
                    startCtrlId,
                    endCtrlId,
                    result.StartStationFt,
                    result.EndStationFt,
                    result.StartControllerWallId,
                    result.EndControllerWallId,
                    returnWallsRejectedByBandSet);
            }

            return result;
        }

        /// <summary>
        /// Local exact-band reconstruction + visibility geometric covers.
        /// Used as the stepped-facade fallback. Never shrinks the reconstructed / previous band.
        /// </summary>
        private static void ComputeCurrentBandCompleteFacadeExtentAuto(
            Document doc,
            ViewPlan plan,
            SidePickResult side,
            XYZ stationAxis,
            List<StraightWallInfo> allStraightWalls,
            double minX,
            double maxX,
            double minY,
            double maxY,
            List<Wall> chainWalls,
            List<Wall> openingWalls,
            FacadeVisibilityResult visibility,
            double reconstructedStart,
            double previousStart,
            double reconstructedEnd,
            double previousEnd,
            out double completeStart,
            out double completeEnd)
        {
            // Both ends start at sentinels. Every path assigns both out parameters before the
            // method returns.
            completeStart = double.MaxValue;
            completeEnd = double.MinValue;

            // Seed from facade-parallel members, opening walls and chain walls.
            var seedWalls = new List<Wall>();
            var seenLocal = new HashSet<long>();
            // Facade-parallel side members are seeded first, then opening walls, then chain walls.
            // seenLocal drops a wall id already seen in any earlier source.
            foreach (StraightWallInfo s in (allStraightWalls ?? new List<StraightWallInfo>()))
            {
                if (s == null || s.Wall == null)
                    continue;
                // This is the same orientation rule as in the caller: Y-direction walls for an IsX
                // side, X-direction walls otherwise.
                if (!(side.IsX ? s.IsYDir : s.IsXDir))
                    continue;
                if (!IsFacadeParallelMemberOfSideAuto(s, side, minX, maxX, minY, maxY))
                    continue;
                if (!seenLocal.Add(s.Wall.Id.GetValue()))
                    continue;
                seedWalls.Add(s.Wall);
            }

            foreach (Wall w in (openingWalls ?? new List<Wall>()))
            {
                if (w == null || !seenLocal.Add(w.Id.GetValue()))
                    continue;
                seedWalls.Add(w);
            }

            foreach (Wall w in (chainWalls ?? new List<Wall>()))
            {
                if (w == null || !seenLocal.Add(w.Id.GetValue()))
                    continue;
                seedWalls.Add(w);
            }

            foreach (Wall w in seedWalls)
            {
                double a, b;
                // A seed whose geometry cannot be measured is skipped. Unlike the caller, there is
                // no lookup fallback here.
                if (!TryGetWallGeometricStationExtentAuto(doc, plan, w, stationAxis, out a, out b))
                    continue;
                if (a < completeStart)
                    completeStart = a;
                if (b > completeEnd)
                    completeEnd = b;
            }

            // When no seed could be measured, the reconstructed bounds start the band; the caller
            // passes its facade range for these.
            if (completeStart == double.MaxValue)
            {
                completeStart = reconstructedStart;
                completeEnd = reconstructedEnd;
            }

            // Walls near the exterior band that touch or straddle the current ends.
            foreach (StraightWallInfo s in (allStraightWalls ?? new List<StraightWallInfo>()))
            {
                if (s == null || s.Wall == null)
                    continue;
                // This pass uses the opposite orientation to the seed pass: X-direction walls for
                // an IsX side, Y-direction walls otherwise.
                if (!(side.IsX ? s.IsXDir : s.IsYDir))
                    continue;
                // Only walls that IsNearEnvelopeBand reports for this side are considered.
                if (!IsNearEnvelopeBand(s, side.Side, minX, maxX, minY, maxY))
                    continue;

                double tLo, tHi;
                if (!TryGetWallGeometricStationExtentAuto(doc, plan, s.Wall, stationAxis, out tLo, out tHi))
                    continue;

                // A wall counts when its midpoint or either end lies within SideDepthTolFt of a
                // current end, or when its range straddles an end within the extreme tolerance.
                // For example, with a current start of 10, a wall spanning 8..12 straddles it and
                // moves the start to 8.
                double mid = 0.5 * (tLo + tHi);
                bool touchesStart = Math.Abs(mid - completeStart) <= SideDepthTolFt ||
                                    Math.Abs(tLo - completeStart) <= SideDepthTolFt ||
                                    Math.Abs(tHi - completeStart) <= SideDepthTolFt;
                bool touchesEnd = Math.Abs(mid - completeEnd) <= SideDepthTolFt ||
                                  Math.Abs(tLo - completeEnd) <= SideDepthTolFt ||
                                  Math.Abs(tHi - completeEnd) <= SideDepthTolFt;
                bool extendsStart = tLo <= completeStart + CompleteFacadeExtremeTolFt && tHi >= completeStart - CompleteFacadeExtremeTolFt;
                bool extendsEnd = tLo <= completeEnd + CompleteFacadeExtremeTolFt && tHi >= completeEnd - CompleteFacadeExtremeTolFt;

                if (!(touchesStart || touchesEnd || extendsStart || extendsEnd))
                    continue;

                // The ends are updated inside the loop, so later walls are tested against ends
                // already widened by earlier ones. The result can therefore depend on the order of
                // allStraightWalls.
                if (tLo < completeStart)
                    completeStart = tLo;
                if (tHi > completeEnd)
                    completeEnd = tHi;
            }

            // Never shrink the reconstructed / previous band.
            completeStart = Math.Min(completeStart, reconstructedStart);
            // Merging with both pairs makes the output contain the reconstructed and previous
            // ranges, which are the caller's facade and chain ranges.
            completeStart = Math.Min(completeStart, previousStart);
            completeEnd = Math.Max(completeEnd, reconstructedEnd);
            completeEnd = Math.Max(completeEnd, previousEnd);

            // Visibility geometric covers may widen the ends.
            if (visibility != null && visibility.GeometricCovers != null)
            {
                // An accepted cover widens the ends whichever way round its min and max fields are
                // stored.
                foreach (FacadeGeometricCover cover in visibility.GeometricCovers)
                {
                    if (cover == null || !cover.IsAccepted)
                    {
                        continue;
                    }

                    double rMin = Math.Min(cover.StationMinFt, cover.StationMaxFt);
                    double rMax = Math.Max(cover.StationMinFt, cover.StationMaxFt);
                    if (rMin < completeStart)
                        completeStart = rMin;
                    if (rMax > completeEnd)
                        completeEnd = rMax;
                }
            }
        }

        /// <summary>
        /// True when a wall is a legitimate façade terminal extreme controller
        /// (accepted return leg, accepted short piece, seed wall, visibility result,
        /// or accepted facade-parallel member). Used by the plan-2 extent guard.
        /// </summary>
        private static bool IsLegitimateExtentTerminalControllerAuto(
            long wallId,
            Dictionary<long, WallLookupItem> byId,
            CompleteBandExtentResult extent,
            FacadeVisibilityResult visibility,
            bool isStart)
        {
            // An id of 0 means no controller was found and is never legitimate.
            if (wallId == 0L || extent == null)
                return false;

            // The checks run through accepted return walls, short pieces, seeds and visibility
            // results, then accepted facade-parallel members; the first match returns true.
            // isStart is not read, so both ends use the same rules.
            if (extent.ReturnWallIdsAccepted != null && extent.ReturnWallIdsAccepted.Contains(wallId))
                return true;
            if (extent.SmallPartitionAndLedgeIds != null && extent.SmallPartitionAndLedgeIds.Contains(wallId))
                return true;
            if (extent.SeedWallIds != null && extent.SeedWallIds.Contains(wallId))
                return true;

            // A visibility result legitimises a wall when its status is Success or Accepted.
            if (visibility != null && visibility.Results != null &&
                visibility.Results.Any(r => r != null && r.WallIdLong == wallId &&
                    (r.Status == WallTerminalEnvelopeStatus.Success ||
                     r.Status == WallTerminalEnvelopeStatus.Accepted)))
            {
                return true;
            }

            WallLookupItem wi;
            // A wall absent from byId can pass only through the list checks above.
            if (byId != null && byId.TryGetValue(wallId, out wi) && wi != null)
            {
                // Facade-parallel member of the accepted exterior band for either end terminal.
                if (wi.IsFacadeParallelWall &&
                    extent.WallIdsAccepted != null &&
                    extent.WallIdsAccepted.Contains(wallId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Expand a seed set to the connected exterior façade component on the given side.
        /// A candidate joins when it qualifies as an exterior envelope member, connects to the
        /// current wall, and either widens the component's station range or touches the current
        /// wall at an endpoint.
        /// </summary>
        private static HashSet<long> ExpandConnectedExteriorFacadeComponentAuto(
            HashSet<long> seedIds,
            Dictionary<long, WallLookupItem> byId,
            List<WallLookupItem> lookup,
            SidePickResult side,
            double envelopeDepth,
            double minX,
            double maxX,
            double minY,
            double maxY,
            StringBuilder log)
        {
            var component = new HashSet<long>();
            // A null or empty seed set, or a null lookup, gives an empty component.
            if (seedIds == null || seedIds.Count == 0 || lookup == null)
                return component;

            var queue = new Queue<long>();
            // Seeds missing from byId are dropped, so chain or visibility ids that are not in the
            // lookup never enter the component.
            foreach (long sid in seedIds)
            {
                if (!byId.ContainsKey(sid))
                    continue;
                if (component.Add(sid))
                    queue.Enqueue(sid);
            }

            int safety = 0;
            // The expansion is breadth-first and stops after 5000 dequeues, returning whatever
            // component has been found by then.
            while (queue.Count > 0 && safety++ < 5000)
            {
                long wid = queue.Dequeue();
                WallLookupItem cur;
                if (!byId.TryGetValue(wid, out cur) || cur == null)
                    continue;

                // The component's station range is recomputed for each dequeued wall from all
                // current members, so it includes walls added earlier in this expansion.
                double minAcc = double.MaxValue;
                double maxAcc = double.MinValue;
                foreach (long mid in component)
                {
                    WallLookupItem w;
                    if (!byId.TryGetValue(mid, out w) || w == null)
                        continue;
                    double a = Math.Min(w.StationMinFt, w.StationMaxFt);
                    double b = Math.Max(w.StationMinFt, w.StationMaxFt);
                    if (a < minAcc) minAcc = a;
                    if (b > maxAcc) maxAcc = b;
                }

                foreach (WallLookupItem cand in lookup)
                {
                    // Every lookup item is scanned for each dequeued wall, so the work grows with
                    // component size times lookup size.
                    if (cand == null || component.Contains(cand.WallIdLong))
                        continue;

                    if (!IsExteriorEnvelopeExtentCandidateAuto(
                        cand,
                        side,
                        envelopeDepth,
                        minX,
                        maxX,
                        minY,
                        maxY,
                        seedIds))
                    {
                        continue;
                    }

                    // Connection is tested only against the dequeued wall, not against the whole
                    // component.
                    if (!FacadeExtentWallsConnectedAuto(cur, cand))
                        continue;

                    double candMin = Math.Min(cand.StationMinFt, cand.StationMaxFt);
                    double candMax = Math.Max(cand.StationMinFt, cand.StationMaxFt);
                    // A connected candidate lying wholly inside the current range is still added
                    // when one of its endpoints is within the connect tolerance of the current
                    // wall's endpoints. For example, with a range of 0..30, a candidate at 10..12
                    // joins only under that endpoint condition.
                    if (candMin >= minAcc - 1e-9 && candMax <= maxAcc + 1e-9 &&
                        MinEndpointDistance(cur, cand) > CompleteFacadeComponentConnectTolFt)
                    {
                        continue;
                    }

                    // Add returns false for existing members, so no wall is enqueued twice.
                    if (component.Add(cand.WallIdLong))
                        queue.Enqueue(cand.WallIdLong);
                }
            }

            return component;
        }

        private static bool IsExteriorEnvelopeExtentCandidateAuto(
            WallLookupItem cand,
            SidePickResult side,
            double envelopeDepth,
            double minX,
            double maxX,
            double minY,
            double maxY,
            HashSet<long> seedIds)
        {
            if (cand == null || cand.Straight == null || side == null)
                return false;

            // Seeds always qualify, bypassing the return, orientation and depth tests.
            if (seedIds != null && seedIds.Contains(cand.WallIdLong))
                return true;

            // Return status is tested before the facade-parallel flag, so a wall with both flags
            // takes this branch. Its fixed depth margin is smaller than the one used for
            // facade-parallel walls.
            if (cand.IsReturnWall)
            {
                // A return wall qualifies when it is near the envelope band or deep enough.
                return IsNearEnvelopeBand(cand.Straight, side.Side, minX, maxX, minY, maxY) ||
                       cand.DepthFt >= envelopeDepth - 5.905511811023621;
            }

            // A wall that is neither a return nor facade-parallel never qualifies unless it is a
            // seed.
            if (!cand.IsFacadeParallelWall)
                return false;

            if (IsFacadeParallelMemberOfSideAuto(cand.Straight, side, minX, maxX, minY, maxY))
                return true;

            // A facade-parallel wall that fails the side-member test still qualifies when its
            // depth is within a fixed margin of the envelope depth. For example, an envelope depth
            // of 100 admits depths from about 92.13 upward.
            return cand.DepthFt >= envelopeDepth - 7.874015748031495;
        }

        /// <summary>
        /// True when two façade-run walls meet end-to-end, when two facade-parallel walls
        /// overlap in station, or when a return wall's centerline lands on a facade wall's
        /// station range near its endpoints.
        /// </summary>
        private static bool FacadeExtentWallsConnectedAuto(WallLookupItem a, WallLookupItem b)
        {
            if (a == null || b == null)
                return false;
            // Endpoints within the connect tolerance connect any pair of walls, whatever their
            // type.
            if (MinEndpointDistance(a, b) <= CompleteFacadeComponentConnectTolFt)
                return true;

            // Parallel facade-plane members whose station ranges overlap or are adjacent.
            if (a.IsFacadeParallelWall && b.IsFacadeParallelWall)
            {
                double aLo = Math.Min(a.StationMinFt, a.StationMaxFt);
                double aHi = Math.Max(a.StationMinFt, a.StationMaxFt);
                double bLo = Math.Min(b.StationMinFt, b.StationMaxFt);
                double bHi = Math.Max(b.StationMinFt, b.StationMaxFt);
                bool stationsOverlapOrAdjacent =
                    !(aHi < bLo - CompleteFacadeComponentConnectTolFt ||
                      bHi < aLo - CompleteFacadeComponentConnectTolFt);
                if (stationsOverlapOrAdjacent)
                {
                    double secGap = MinEndpointDistance(a, b);
                    // Overlapping or adjacent facade-parallel walls connect with a looser endpoint
                    // gap of 1.5 times the tolerance. They also connect when they overlap by more
                    // than the short-piece length and their depths differ by more than that same
                    // length.
                    if (secGap <= CompleteFacadeComponentConnectTolFt * 1.5)
                        return true;

                    double overlap = Math.Min(aHi, bHi) - Math.Max(aLo, bLo);
                    // For example, with a short-piece length of 1, walls at 0..10 and 5..20 with
                    // depths 3 and 6 overlap by 5 and differ in depth by 3, so they connect.
                    if (overlap > CompleteFacadeShortPieceFt &&
                        Math.Abs(a.DepthFt - b.DepthFt) > CompleteFacadeShortPieceFt)
                        return true;
                }
            }

            // Return / stem wall meeting the exterior face.
            if ((a.IsReturnWall && b.IsFacadeParallelWall) ||
                (b.IsReturnWall && a.IsFacadeParallelWall))
            {
                WallLookupItem fac = a.IsFacadeParallelWall ? a : b;
                WallLookupItem ret = a.IsReturnWall ? a : b;
                double fLo = Math.Min(fac.StationMinFt, fac.StationMaxFt);
                double fHi = Math.Max(fac.StationMinFt, fac.StationMaxFt);
                // The return wall's midpoint station must fall within the facade wall's range
                // widened by the tolerance. In addition, an endpoint pair must lie within 1.5
                // times the tolerance for the two walls to connect.
                double retMid = 0.5 * (ret.StationMinFt + ret.StationMaxFt);
                bool centerlineOnFacade = retMid >= fLo - CompleteFacadeComponentConnectTolFt &&
                                           retMid <= fHi + CompleteFacadeComponentConnectTolFt;
                if (centerlineOnFacade && MinEndpointDistance(fac, ret) <= CompleteFacadeComponentConnectTolFt * 1.5)
                    return true;
            }

            return false;
        }
    }
}
