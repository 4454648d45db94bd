/*
 * Works out which wall branch at a target curtain opening's junction follows the west exterior
 * envelope, then edits the dimension chain and opening-wall lists to match. The main method
 * resolves the target and its host wall from the lookup. It grows a set of connected walls by
 * repeated touch tests and cuts each wall into virtual intervals where other connected walls cross
 * it. Each interval is scored by sampling for outward exposure; helpers then locate the junction
 * and build and select branches. chainWalls and openingWalls are changed in place, and each
 * decision goes both to the returned WestOwnershipEvidence and to key=value lines in the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto
    {
        /// <summary>
        /// The evidence object is always returned, with FixFailed set when the target is missing
        /// from the lookup or no branch is selected. Both failure returns come before any edit to
        /// chainWalls or openingWalls, so those lists are left untouched on failure. lookup,
        /// chainWalls and openingWalls are enumerated directly and must not be null.
        /// </summary>
        private static WestOwnershipEvidence DiagnoseAndApplyWestEnvelopeOwnershipV5(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            List<WallExteriorEdgeLookupItem> lookup,
            StringBuilder log)
        {
            var result = new WestOwnershipEvidence();
            // A null log is swapped for a local builder so the logging below needs no null checks;
            // that text is then discarded.
            if (log == null)
                log = new StringBuilder();

            var gw11 = lookup.FirstOrDefault(x => x != null && x.WallId == WestTargetCurtainOpeningId);
            result.TargetCurtainOpeningId = WestTargetCurtainOpeningId;
            if (gw11 == null)
            {
                result.FixFailed = true;
                log.AppendLine();
                log.AppendLine("WEST ENVELOPE JUNCTION");
                log.AppendLine("----------------------");
                log.AppendLine("gw11WallId=" + WestTargetCurtainOpeningId);
                log.AppendLine("ownershipStatus=gw11-not-found");
                log.AppendLine("westEnvelopeBranchFixFailed=yes");
                return result;
            }

            // Stations are stored as min and max because the wall's start can lie at either end
            // along the axis. For example, start 12.0 and end 4.0 give the range 4.0 to 12.0.
            result.GW11StationMin = Math.Min(gw11.StartStation, gw11.EndStation);
            result.GW11StationMax = Math.Max(gw11.StartStation, gw11.EndStation);
            result.GW11Depth = gw11.Depth;

            // The host is resolved in three steps: the known host id is tried first, then
            // FindBestGw11HostWall, and if both fail GW11WallId falls back to the target opening's
            // own id.
            var actualGw11 = lookup.FirstOrDefault(x =>
                x != null && x.WallId == WestKnownGw11HostWallId);
            if (actualGw11 == null)
                actualGw11 = FindBestGw11HostWall(gw11, lookup);
            result.GW11WallId = actualGw11 != null ? actualGw11.WallId : gw11.WallId;

            // The seed set holds the target, the known host, the resolved host and every chain and
            // opening wall. sourceIds also acts as the visited set for the growth loop, so no wall
            // is added twice.
            var sourceIds = new HashSet<long> { WestTargetCurtainOpeningId, WestKnownGw11HostWallId, result.GW11WallId };
            foreach (var sourceWall in chainWalls)
                if (sourceWall != null)
                    sourceIds.Add(GalroLiaElementIdCompat.GetValue(sourceWall.Id));
            foreach (var sourceWall in openingWalls)
                if (sourceWall != null)
                    sourceIds.Add(GalroLiaElementIdCompat.GetValue(sourceWall.Id));

            // One lookup entry is kept per id. Seed ids with no lookup entry simply do not appear
            // in connected.
            var connected = lookup
                .Where(x => x != null && sourceIds.Contains(x.WallId))
                .GroupBy(x => x.WallId)
                .Select(g => g.First())
                .ToList();

            // Fixed-point expansion repeats until a full pass adds nothing. Each pass walks a
            // snapshot of connected because the loop appends to it, so walls added in one pass are
            // tested as current only on the next. The loop ends because each addition puts a new
            // id into sourceIds, and lookup is finite.
            var changed = true;
            while (changed)
            {
                changed = false;
                foreach (var current in connected.ToList())
                {
                    foreach (var other in lookup)
                    {
                        if (other == null || sourceIds.Contains(other.WallId))
                            continue;

                        // Walls count as touching when their plan lines intersect or when their
                        // nearest endpoints lie within NorthConnectTolFt.
                        XYZ raw;
                        if (!TryFindWallCurveIntersectionXy(current, other, out raw) &&
                            MinEndpointDistance(current, other) > NorthConnectTolFt)
                            continue;

                        // Touching is not enough on its own. The other wall must also sit near the
                        // target's depth, or overlap the target's station range widened by 5.0 on
                        // each side. For example, a target range of 10 to 14 is tested as 5 to 19.
                        if (Math.Abs(other.Depth - result.GW11Depth) <= 3.9370078740157477 ||
                            StationsOverlap(other.StartStation, other.EndStation, result.GW11StationMin - 5.0, result.GW11StationMax + 5.0, NorthConnectTolFt))
                        {
                            sourceIds.Add(other.WallId);
                            connected.Add(other);
                            changed = true;
                        }
                    }
                }
            }

            // allIntervals feeds junction location and branch building. result.AllIntervals
            // receives the same interval objects for the caller.
            var allIntervals = new List<WestIntervalInfo>();
            foreach (var wall in connected)
            {
                var intervals = BuildWestVirtualIntervalsForWall(
                    wall,
                    connected,
                    lookup,
                    stationAxis,
                    outwardDirection,
                    result.GW11StationMin,
                    result.GW11StationMax,
                    result.GW11Depth);

                // More than one interval means at least one connected wall crosses this wall
                // between its ends.
                if (intervals.Count > 1)
                    result.ContinuousWallWasSplit = true;

                allIntervals.AddRange(intervals);
                result.AllIntervals.AddRange(intervals);
                // The per-wall exterior range comes from the highest-scoring exterior interval,
                // with ties going to an interval that overlaps the target (true sorts first).
                // Walls without any exterior interval get no entry here.
                var selectedByWall = intervals
                    .Where(x => x != null && string.Equals(x.Classification, "ExteriorEnvelopeInterval", StringComparison.Ordinal))
                    .OrderByDescending(x => x.ExteriorScore)
                    .ThenByDescending(x => x.OverlapsGw11)
                    .FirstOrDefault();
                if (selectedByWall != null)
                    result.ExteriorRangeByWall[wall.WallId] = Tuple.Create(
                        Math.Min(selectedByWall.StationStart, selectedByWall.StationEnd),
                        Math.Max(selectedByWall.StationStart, selectedByWall.StationEnd));

                foreach (var interval in intervals)
                {
                    if (interval == null || !string.Equals(interval.Classification, "InteriorContinuation", StringComparison.Ordinal))
                        continue;
                    // The target opening itself is never listed as an interior continuation at
                    // this step, even when one of its intervals scores as interior.
                    if (wall.WallId != WestTargetCurtainOpeningId)
                        result.InteriorContinuationBranchWallIds.Add(wall.WallId);
                }
            }

            XYZ raw2;
            // If no junction is located, the fallback is the target endpoint whose station is
            // nearer GW11StationMax. For example, start station 4, end station 12 and max 12 pick
            // EndPoint; a tie also picks EndPoint.
            if (!TryLocateWestGw11Junction(actualGw11 ?? gw11, gw11, connected, allIntervals, stationAxis, outwardDirection, result, out raw2))
            {
                raw2 = Math.Abs(gw11.EndPoint.DotProduct(stationAxis) - result.GW11StationMax) <= Math.Abs(gw11.StartPoint.DotProduct(stationAxis) - result.GW11StationMax)
                    ? gw11.EndPoint
                    : gw11.StartPoint;
            }

            result.JunctionPoint = Flatten(raw2);
            result.JunctionStation = result.JunctionPoint.DotProduct(stationAxis);
            result.JunctionDepth = result.JunctionPoint.DotProduct(outwardDirection);

            var branches = BuildWestJunctionBranches(result.JunctionPoint, allIntervals, stationAxis, outwardDirection, result);
            var selected = SelectWestExteriorBranch(branches, result);
            log.AppendLine();
            log.AppendLine("WEST ENVELOPE JUNCTION");
            log.AppendLine("----------------------");
            log.AppendLine("junctionPoint=" + FormatXyz(result.JunctionPoint));
            log.AppendLine("junctionStationMm=" + FtToMm(result.JunctionStation));
            log.AppendLine("junctionDepthMm=" + FtToMm(result.JunctionDepth));
            log.AppendLine("gw11WallId=" + gw11.WallId);
            log.AppendLine("continuousWallWasVirtuallySplit=" + (result.ContinuousWallWasSplit ? "yes" : "no"));

            // branchIndex is 1-based and is used only in the log.
            var branchIndex = 0;
            foreach (var branch in branches)
            {
                branchIndex++;
                // One wall can yield several branches after splitting, so a branch is matched to
                // the selected one by wall id plus start and end points within 1e-6.
                var isSelected = selected != null &&
                    branch.WallId == selected.WallId &&
                    branch.StartPoint != null && selected.StartPoint != null &&
                    branch.StartPoint.DistanceTo(selected.StartPoint) < 1e-6 &&
                    branch.EndPoint.DistanceTo(selected.EndPoint) < 1e-6;
                branch.SelectedAsExteriorPath = isSelected;

                log.AppendLine("branchIndex=" + branchIndex);
                log.AppendLine("wallId=" + branch.WallId);
                log.AppendLine("virtualIntervalStart=" + FormatXyz(branch.StartPoint));
                log.AppendLine("virtualIntervalEnd=" + FormatXyz(branch.EndPoint));
                log.AppendLine("directionFromJunction=" + FormatXyz(branch.DirectionFromJunction));
                log.AppendLine("stationStartMm=" + FtToMm(Math.Min(branch.StationStart, branch.StationEnd)));
                log.AppendLine("stationEndMm=" + FtToMm(Math.Max(branch.StationStart, branch.StationEnd)));
                log.AppendLine("depthStartMm=" + FtToMm(branch.DepthStart));
                log.AppendLine("depthEndMm=" + FtToMm(branch.DepthEnd));
                log.AppendLine("lengthMm=" + branch.Length.ToString("0"));
                log.AppendLine("outwardExposureSamples=" + branch.ExteriorSamples + "/" + branch.TotalSamples);
                log.AppendLine("outwardExposureScore=" + branch.ExteriorScore.ToString("0.000"));
                log.AppendLine("classification=" + (branch.Classification ?? string.Empty));
                log.AppendLine("reason=" + (branch.Reason ?? string.Empty));
                log.AppendLine("selectedAsExteriorPath=" + (isSelected ? "yes" : "no"));

                // These flags can put the same wall in both the interior set and the strict
                // exterior set. Strict exterior needs both ExteriorConfidence and
                // PassesDepthTolerance.
                if (branch.ConfidenceIsInterior)
                    result.InteriorContinuationBranchWallIds.Add(branch.WallId);
                if (branch.ExteriorConfidence && branch.PassesDepthTolerance)
                    result.StrictExteriorWallIds.Add(branch.WallId);
            }

            if (selected == null)
            {
                result.FixFailed = true;
                log.AppendLine("selectedExteriorBranchWallId=n/a");
                log.AppendLine("selectedExteriorIntervalStartMm=n/a");
                log.AppendLine("selectedExteriorIntervalEndMm=n/a");
                log.AppendLine("ignoredInteriorContinuationWallId=n/a");
                log.AppendLine("finalWestTerminalWallId=n/a");
                log.AppendLine("finalWestTerminalStationMm=n/a");
                log.AppendLine("westEnvelopeBranchFixFailed=yes");
                return result;
            }

            result.SelectedWallId = selected.WallId;
            result.SelectedIntervalStationMin = Math.Min(selected.StationStart, selected.StationEnd);
            result.SelectedIntervalStationMax = Math.Max(selected.StationStart, selected.StationEnd);
            // The selected range is widened to cover the target's range. For example, selected 8
            // to 20 with target 4 to 12 gives 4 to 20. That range is then stored for both the
            // selected wall and the resolved host.
            result.SelectedIntervalStationMin = Math.Min(result.SelectedIntervalStationMin, result.GW11StationMin);
            result.SelectedIntervalStationMax = Math.Max(result.SelectedIntervalStationMax, result.GW11StationMax);
            result.ExteriorRangeByWall[selected.WallId] = Tuple.Create(result.SelectedIntervalStationMin, result.SelectedIntervalStationMax);
            if (result.GW11WallId > 0)
                result.ExteriorRangeByWall[result.GW11WallId] = Tuple.Create(result.SelectedIntervalStationMin, result.SelectedIntervalStationMax);

            // The longest interior-continuation branch is reported as the ignored one. If there is
            // none, the host is reported only when it was already flagged as interior.
            var ignoredBranch = branches
                .Where(x => string.Equals(x.Classification, "InteriorContinuation", StringComparison.Ordinal))
                .OrderByDescending(x => x.Length)
                .FirstOrDefault();
            if (ignoredBranch != null)
            {
                result.IgnoredInteriorContinuationWallId = ignoredBranch.WallId;
                result.InteriorContinuationBranchWallIds.Add(ignoredBranch.WallId);
            }
            else if (result.GW11WallId > 0 && result.InteriorContinuationBranchWallIds.Contains(result.GW11WallId))
            {
                result.IgnoredInteriorContinuationWallId = result.GW11WallId;
            }

            var removedChainWallIds = new List<long>();
            // The loop runs backwards so that RemoveAt does not shift indices that are still to be
            // visited.
            for (var i = chainWalls.Count - 1; i >= 0; i--)
            {
                var wall = chainWalls[i];
                if (wall == null)
                    continue;

                var id = GalroLiaElementIdCompat.GetValue(wall.Id);
                // Interior walls and the resolved host are removed. Being in the strict exterior
                // set saves an interior wall but never the host; for example, a non-host id in
                // both sets is kept.
                var shouldRemove = result.InteriorContinuationBranchWallIds.Contains(id) || id == result.GW11WallId;
                if (result.StrictExteriorWallIds.Contains(id) && id != result.GW11WallId)
                    shouldRemove = false;
                if (!shouldRemove)
                    continue;

                chainWalls.RemoveAt(i);
                removedChainWallIds.Add(id);
            }

            // The target and host walls move into openingWalls; EnsureWallInList skips any wall
            // whose id is already present.
            EnsureWallInList(openingWalls, gw11.Wall != null ? gw11.Wall.Wall : null);
            if (actualGw11 != null && actualGw11.Wall != null)
                EnsureWallInList(openingWalls, actualGw11.Wall.Wall);

            // The terminal is chosen from non-interior branches, so ambiguous ones are included.
            // It is the branch reaching farthest along stationAxis, with ties going to the greater
            // depth. If there is none, the selected wall's farthest-reaching branch is used
            // whatever its classification.
            var terminalByFinal = branches
                .Where(x => !string.Equals(x.Classification, "InteriorContinuation", StringComparison.Ordinal))
                .OrderByDescending(x => Math.Max(x.StationStart, x.StationEnd))
                .ThenByDescending(x => Math.Max(x.DepthStart, x.DepthEnd))
                .FirstOrDefault();
            if (terminalByFinal == null)
                terminalByFinal = branches
                    .Where(x => x.WallId == result.SelectedWallId)
                    .OrderByDescending(x => Math.Max(x.StationStart, x.StationEnd))
                    .FirstOrDefault();

            if (terminalByFinal != null && terminalByFinal.Wall != null)
            {
                result.FinalWestTerminalWallId = terminalByFinal.WallId;
                result.FinalWestTerminalStationEnd = Math.Max(terminalByFinal.StationStart, terminalByFinal.StationEnd);
                // The terminal goes back into the chain only when it is exterior-confident. This
                // can re-add a host wall that was removed above.
                if (terminalByFinal.ExteriorConfidence)
                {
                    EnsureWallInList(chainWalls, terminalByFinal.Wall);
                    result.StrictExteriorWallIds.Add(terminalByFinal.WallId);
                }
            }
            else
            {
                // When no terminal branch carries a Wall, the choice falls to the host or
                // known-host entry whose depth is closest to the target's. That wall is added to
                // the chain and the strict set without any exposure check.
                var gwCandidate = lookup
                    .Where(x => x != null && (x.WallId == result.GW11WallId || x.WallId == WestKnownGw11HostWallId))
                    .OrderBy(x => Math.Abs(x.Depth - result.GW11Depth))
                    .FirstOrDefault();

                if (gwCandidate != null && gwCandidate.Wall != null && gwCandidate.Wall.Wall != null)
                {
                    result.FinalWestTerminalWallId = gwCandidate.WallId;
                    result.FinalWestTerminalStationEnd = Math.Max(gwCandidate.StartStation, gwCandidate.EndStation);
                    EnsureWallInList(chainWalls, gwCandidate.Wall.Wall);
                    result.StrictExteriorWallIds.Add(gwCandidate.WallId);
                }
            }

            log.AppendLine("selectedExteriorBranchWallId=" + result.SelectedWallId);
            log.AppendLine("selectedExteriorIntervalStartMm=" + FtToMm(result.SelectedIntervalStationMin));
            log.AppendLine("selectedExteriorIntervalEndMm=" + FtToMm(result.SelectedIntervalStationMax));
            // Ids of zero or below print n/a, so 0 is treated as unset.
            log.AppendLine("ignoredInteriorContinuationWallId=" + (result.IgnoredInteriorContinuationWallId > 0 ? result.IgnoredInteriorContinuationWallId.ToString() : "n/a"));
            log.AppendLine("finalWestTerminalWallId=" + (result.FinalWestTerminalWallId > 0 ? result.FinalWestTerminalWallId.ToString() : "n/a"));
            log.AppendLine("finalWestTerminalStationMm=" + (result.FinalWestTerminalWallId > 0 ? FtToMm(result.FinalWestTerminalStationEnd).ToString() : "n/a"));
            log.AppendLine("removedInteriorControllingChainWallIds=" + string.Join(",", removedChainWallIds));
            log.AppendLine("westEnvelopeBranchFixFailed=no");
            result.FixFailed = false;

            return result;
        }

        /// <summary>
        /// Membership is tested by element id value rather than by reference, so another Wall
        /// instance for the same element is not added twice. A null list or null wall is ignored.
        /// </summary>
        private static void EnsureWallInList(IList<Wall> list, Wall wall)
        {
            if (list == null || wall == null)
                return;

            var id = GalroLiaElementIdCompat.GetValue(wall.Id);
            if (list.Any(x => GalroLiaElementIdCompat.GetValue(x.Id) == id))
                return;

            list.Add(wall);
        }

        /// <summary>
        /// Cuts one wall's line at each normalized parameter (0 to 1) where another relevant wall
        /// crosses it. Each piece becomes an interval carrying station, depth, overlap with the
        /// target and an exposure classification.
        /// </summary>
        private static List<WestIntervalInfo> BuildWestVirtualIntervalsForWall(
            WallExteriorEdgeLookupItem wall,
            List<WallExteriorEdgeLookupItem> relevant,
            List<WallExteriorEdgeLookupItem> lookup,
            XYZ stationAxis,
            XYZ outwardDirection,
            double gw11Start,
            double gw11End,
            double gw11Depth)
        {
            var results = new List<WestIntervalInfo>();
            if (wall == null || wall.Wall == null || wall.Wall.Curve == null)
                return results;

            var line = wall.Wall.Curve;
            // Parameters 0 and 1 are always present, with tags 0 and 1. New cut points get
            // increasing tags in the order they are found, and each interval records the tags of
            // its two ends in SourceParameterIndices.
            var parameters = new List<double> { 0.0, 1.0 };
            var paramTag = 0;
            var paramTagMap = new Dictionary<double, int>();
            paramTagMap[0.0] = paramTag++;
            paramTagMap[1.0] = paramTag++;

            foreach (var other in relevant)
            {
                if (other == null || other.WallId == wall.WallId)
                    continue;

                XYZ point;
                double paramOnWall;
                if (!TryFindWallCurveIntersectionXy(wall, other, out point, out paramOnWall))
                    continue;
                // Crossings just outside [0, 1] by up to 1e-6 are snapped to the nearest end;
                // crossings farther out are dropped.
                if (paramOnWall < -1e-6 || paramOnWall > 1.0 + 1e-6)
                    continue;

                paramOnWall = Math.Max(0.0, Math.Min(1.0, paramOnWall));
                var exists = false;
                // A cut within 1e-4 of an existing parameter is skipped, so crossings that nearly
                // coincide do not produce sliver intervals.
                foreach (var existing in parameters)
                {
                    if (Math.Abs(existing - paramOnWall) <= 1e-4)
                    {
                        exists = true;
                        break;
                    }
                }

                if (exists)
                    continue;

                parameters.Add(paramOnWall);
                paramTagMap[paramOnWall] = paramTag++;
            }

            // After sorting, each pair of neighbouring parameters forms one interval, and pairs
            // closer than 1e-5 are skipped. For example, cuts {0, 1, 0.4} sort to 0, 0.4, 1 and
            // give intervals [0, 0.4] and [0.4, 1].
            parameters.Sort();
            for (var i = 0; i < parameters.Count - 1; i++)
            {
                var p0 = parameters[i];
                var p1 = parameters[i + 1];
                if ((p1 - p0) < 1e-5)
                    continue;

                var p0Point = Flatten(line.Evaluate(p0, true));
                var p1Point = Flatten(line.Evaluate(p1, true));
                var intervalInfo = new WestIntervalInfo
                {
                    Wall = wall.Wall.Wall,
                    WallId = wall.WallId,
                    StartPoint = p0Point,
                    EndPoint = p1Point,
                    ParameterStart = p0,
                    ParameterEnd = p1,
                    StationStart = p0Point.DotProduct(stationAxis),
                    StationEnd = p1Point.DotProduct(stationAxis),
                    DepthStart = p0Point.DotProduct(outwardDirection),
                    DepthEnd = p1Point.DotProduct(outwardDirection),
                    WallIsVertical = wall.IsVertical,
                    WallServicePositiveDepth = wall.ServicePositiveDepthSense
                };

                intervalInfo.SourceParameterIndices.Add(paramTagMap.ContainsKey(p0) ? paramTagMap[p0] : -1);
                intervalInfo.SourceParameterIndices.Add(paramTagMap.ContainsKey(p1) ? paramTagMap[p1] : -1);
                // Overlap with the target needs both station overlap within NorthConnectTolFt and
                // a mean depth within SideDepthTolFt of the target depth.
                intervalInfo.OverlapsGw11 =
                    StationsOverlap(intervalInfo.StationStart, intervalInfo.StationEnd, gw11Start, gw11End, NorthConnectTolFt) &&
                    Math.Abs((intervalInfo.DepthStart + intervalInfo.DepthEnd) * 0.5 - gw11Depth) <= SideDepthTolFt;

                ScoreWestVirtualIntervalExposure(intervalInfo, line, lookup, stationAxis, outwardDirection, gw11Depth);
                results.Add(intervalInfo);
            }

            // The whole-wall fallback uses the lookup's precomputed stations and depths. Its
            // overlap test checks stations only, and the target opening always counts as
            // overlapping.
            if (results.Count == 0)
            {
                var single = new WestIntervalInfo
                {
                    Wall = wall.Wall.Wall,
                    WallId = wall.WallId,
                    StartPoint = wall.StartPoint,
                    EndPoint = wall.EndPoint,
                    ParameterStart = 0.0,
                    ParameterEnd = 1.0,
                    StationStart = wall.StartStation,
                    StationEnd = wall.EndStation,
                    DepthStart = wall.StartDepth,
                    DepthEnd = wall.EndDepth,
                    WallIsVertical = wall.IsVertical,
                    WallServicePositiveDepth = wall.ServicePositiveDepthSense,
                    OverlapsGw11 = wall.WallId == WestTargetCurtainOpeningId || StationsOverlap(wall.StartStation, wall.EndStation, gw11Start, gw11End, NorthConnectTolFt)
                };
                ScoreWestVirtualIntervalExposure(single, line, lookup, stationAxis, outwardDirection, gw11Depth);
                results.Add(single);
            }

            return results;
        }

        /// <summary>
        /// Counts exposed samples, turns the count into a classification and reason, then applies a
        /// depth rule that can demote the interval to interior.
        /// </summary>
        private static void ScoreWestVirtualIntervalExposure(
            WestIntervalInfo interval,
            Line line,
            List<WallExteriorEdgeLookupItem> lookup,
            XYZ stationAxis,
            XYZ outwardDirection,
            double gw11Depth)
        {
            // Three interior samples at 20%, 50% and 80% give scores of 0, 1/3, 2/3 or 1. With the
            // 2/3 and 1/3 cut-offs, 2 of 3 exposed samples make an interval exterior and at most
            // 1 of 3 make it interior, so Ambiguous cannot arise from these samples.
            var samples = new[] { 0.2, 0.5, 0.8 };
            var score = 0;
            var total = samples.Length;

            for (var index = 0; index < samples.Length; index++)
            {
                var t = samples[index];
                // Samples are placed in the wall's own normalized parameter. For example, an
                // interval from 0.4 to 1.0 at t = 0.5 samples parameter 0.7.
                var param = interval.ParameterStart + (interval.ParameterEnd - interval.ParameterStart) * t;
                var point = Flatten(line.Evaluate(Math.Max(0.0, Math.Min(1.0, param)), true));
                var station = point.DotProduct(stationAxis);
                var depth = point.DotProduct(outwardDirection);

                if (IsWestSampleOutwardlyExposed(point, station, depth, interval.WallId, lookup, outwardDirection, gw11Depth))
                    score++;
            }

            interval.ExteriorSamples = score;
            interval.TotalSamples = total;
            interval.ExteriorScore = total > 0 ? (double)score / total : 0.0;

            if (interval.ExteriorScore >= 2.0 / 3.0)
            {
                interval.Classification = "ExteriorEnvelopeInterval";
                interval.Reason = "outward exposure score >= 0.67";
            }
            else if (interval.ExteriorScore <= 1.0 / 3.0)
            {
                interval.Classification = "InteriorContinuation";
                interval.Reason = "outward exposure score <= 0.33";
            }
            else
            {
                interval.Classification = "Ambiguous";
                interval.Reason = "outward exposure between 0.33 and 0.67";
            }

            // An interval whose mean depth lies more than NorthConnectTolFt inward of the target
            // depth is forced to interior unless it already scored exterior. Exterior intervals
            // are never demoted by this rule.
            var depthAverage = (interval.DepthStart + interval.DepthEnd) * 0.5;
            if (depthAverage < gw11Depth - NorthConnectTolFt && interval.ExteriorScore < 2.0 / 3.0)
            {
                interval.Classification = "InteriorContinuation";
                interval.Reason = "moves materially inward from West envelope depth";
            }
        }

        /// <summary>
        /// A sample is exposed only if it passes three checks in order. First, it must not lie more
        /// than SideDepthTolFt inward of the envelope depth. Next, no other wall flagged IsVertical
        /// whose station range (widened by NorthConnectTolFt) covers the sample may sit farther
        /// outward than the sample by more than a small fixed margin. Finally,
        /// IsWestStationLocallyExposed must agree.
        /// </summary>
        private static bool IsWestSampleOutwardlyExposed(
            XYZ samplePoint,
            double station,
            double depth,
            long wallId,
            List<WallExteriorEdgeLookupItem> lookup,
            XYZ outwardDirection,
            double envelopeDepth)
        {
            if (samplePoint == null)
                return false;

            if (depth < envelopeDepth - SideDepthTolFt)
                return false;

            foreach (var wall in lookup)
            {
                if (wall == null || wall.WallId == wallId)
                    continue;

                if (!wall.IsVertical)
                    continue;

                var minStation = Math.Min(wall.StartStation, wall.EndStation);
                var maxStation = Math.Max(wall.StartStation, wall.EndStation);
                if (station < minStation - NorthConnectTolFt || station > maxStation + NorthConnectTolFt)
                    continue;

                if (wall.Depth > depth + 0.08202099737532809)
                    return false;
            }

            return IsWestStationLocallyExposed(station, depth, wallId, lookup, envelopeDepth);
        }

        /// <summary>
        /// Same intersection test, with the parameter on the first wall discarded.
        /// </summary>
        private static bool TryFindWallCurveIntersectionXy(WallExteriorEdgeLookupItem a, WallExteriorEdgeLookupItem b, out XYZ point)
        {
            double ignored;
            return TryFindWallCurveIntersectionXy(a, b, out point, out ignored);
        }

        /// <summary>
        /// Intersects the two walls' lines in plan by solving p0 + t·da = p2 + u·db with 2D cross
        /// products; nearly parallel lines go to TryClosestApproachInterior instead. For example,
        /// with p0 = (0,0), da = (10,0), p2 = (5,−5) and db = (0,10), the denominator is 100 and t
        /// = u = 0.5, so the point is (5,0).
        /// </summary>
        private static bool TryFindWallCurveIntersectionXy(WallExteriorEdgeLookupItem a, WallExteriorEdgeLookupItem b, out XYZ point, out double paramOnA)
        {
            point = null;
            paramOnA = 0.0;
            if (a == null || b == null || a.Wall == null || b.Wall == null)
                return false;

            var pa = a.Wall.Curve;
            var pb = b.Wall.Curve;
            if (pa == null || pb == null)
                return false;

            var p0 = Flatten(pa.GetEndPoint(0));
            var p1 = Flatten(pa.GetEndPoint(1));
            var p2 = Flatten(pb.GetEndPoint(0));
            var p3 = Flatten(pb.GetEndPoint(1));

            var da = p1 - p0;
            var db = p3 - p2;
            var denominator = da.X * db.Y - da.Y * db.X;
            if (Math.Abs(denominator) < 1e-9)
                return TryClosestApproachInterior(p0, p1, p2, p3, out point, out paramOnA);

            var dc = p2 - p0;
            var t = (dc.X * db.Y - dc.Y * db.X) / denominator;
            var u = (dc.X * da.Y - dc.Y * da.X) / denominator;
            // t and u may run 2% of each segment's length past its ends, so walls that just meet
            // at their ends still count. t is then clamped into [0, 1].
            if (t < -0.02 || t > 1.02 || u < -0.02 || u > 1.02)
                return false;

            paramOnA = Math.Max(0.0, Math.Min(1.0, t));
            point = Flatten(p0 + da * paramOnA);
            return true;
        }
    }
}
