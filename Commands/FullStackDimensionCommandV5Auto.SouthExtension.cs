/*
 * Widens a south facade's dimension chain along the station axis by walking from each end of its
 * current range to neighbouring walls. BuildNorthWallLookup projects every collected straight wall
 * onto the station axis and the outward direction. ExtendSouthFacadeOneStepV5 gets seed wall IDs
 * for both ends and runs WalkSouthTerminal for the start, then for the end. Each walk uses
 * FindConnectedToFrontier to gather touching walls and TryValidateSouthContinuation to classify
 * them, then adds at most one wall per hop, for up to two hops. The walks change chainWalls and
 * openingWalls in place and share the known-ID set and the running range. If neither end grows by
 * more than 150 mm, both lists are put back to their original contents.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Scans the whole lookup and returns the smallest endpoint distance between cand and any
        /// item whose WallId is in the frontier, or double.MaxValue when none match. The caller
        /// uses the value only for logging.
        /// </summary>
        private static double MinDistanceToFrontier(WallExteriorEdgeLookupItem cand, HashSet<long> frontier, List<WallExteriorEdgeLookupItem> lookup)
        {
            double best = double.MaxValue;
            foreach (var other in lookup)
            {
                if (other == null || !frontier.Contains(other.WallId)) continue;
                best = System.Math.Min(best, MinEndpointDistance(cand, other));
            }
            return best;
        }

        /// <summary>
        /// Returns true when another parallel item lies strictly further outward and its station
        /// interval contains cand's interval, with a 1e-06 ft tolerance on each bound. For example,
        /// cand spans 2–5 ft and a more outward parallel wall spans 1–6 ft, so cand is covered.
        /// </summary>
        private static bool IsFullyCoveredByMoreOutwardParallel(WallExteriorEdgeLookupItem cand, List<WallExteriorEdgeLookupItem> lookup, XYZ outwardDirection)
        {
            double min = System.Math.Min(cand.StationStartFt, cand.StationEndFt);
            double max = System.Math.Max(cand.StationStartFt, cand.StationEndFt);
            foreach (var other in lookup)
            {
                if (other == null || other.WallId == cand.WallId || !other.IsParallelToStation) continue;
                // Compares the precomputed midpoint outward values, so equal or less outward walls
                // never cover the candidate.
                if (other.OutwardValue <= cand.OutwardValue + 1e-06) continue;
                double oMin = System.Math.Min(other.StationStartFt, other.StationEndFt);
                double oMax = System.Math.Max(other.StationStartFt, other.StationEndFt);
                if (min >= oMin - 1e-06 && max <= oMax + 1e-06) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns lookup items that are neither known nor already in the frontier and whose
        /// nearest endpoint lies within tol of some frontier wall.
        /// </summary>
        private static List<WallExteriorEdgeLookupItem> FindConnectedToFrontier(HashSet<long> frontier, List<WallExteriorEdgeLookupItem> lookup, HashSet<long> known, double tol)
        {
            var frontierWalls = lookup.Where(w => frontier.Contains(w.WallId)).ToList();
            var connected = new List<WallExteriorEdgeLookupItem>();
            var seen = new HashSet<long>();
            foreach (var cand in lookup)
            {
                // seen.Add returns false for a repeated WallId, so only the first lookup item for
                // each wall is tested.
                if (cand == null || known.Contains(cand.WallId) || frontier.Contains(cand.WallId) || !seen.Add(cand.WallId)) continue;
                double best = double.MaxValue;
                // With an empty frontierWalls list, best stays double.MaxValue and nothing counts
                // as connected.
                foreach (var f in frontierWalls) best = System.Math.Min(best, MinEndpointDistance(cand, f));
                if (best <= tol) connected.Add(cand);
            }
            return connected;
        }

        /// <summary>
        /// Takes the minimum over all four start/end pairings, so the result does not depend on
        /// which way either curve runs.
        /// </summary>
        private static double MinEndpointDistance(WallExteriorEdgeLookupItem a, WallExteriorEdgeLookupItem b)
        {
            return System.Math.Min(System.Math.Min(a.Start.DistanceTo(b.Start), a.Start.DistanceTo(b.End)), System.Math.Min(a.End.DistanceTo(b.Start), a.End.DistanceTo(b.End)));
        }

        /// <summary>
        /// Builds one lookup item per wall that has a wall and a curve, storing its station
        /// interval, its outward offsets and an orientation class relative to the station axis.
        /// </summary>
        private static List<WallExteriorEdgeLookupItem> BuildNorthWallLookup(List<FacadeWallInfo> all, XYZ stationAxis, XYZ outwardDirection)
        {
            var lookup = new List<WallExteriorEdgeLookupItem>();
            if (all == null) return lookup;
            foreach (var info in all)
            {
                if (info == null || info.Wall == null || info.Curve == null) continue;
                XYZ a = Flatten(info.Curve.GetEndPoint(0));
                XYZ b = Flatten(info.Curve.GetEndPoint(1));
                // Station values are the endpoint projections on stationAxis. For example,
                // projections of 10 and 4 give StationStartFt 4 and StationEndFt 10, whatever the
                // curve's direction.
                double s1 = a.DotProduct(stationAxis);
                double s2 = b.DotProduct(stationAxis);
                double o1 = a.DotProduct(outwardDirection);
                double o2 = b.DotProduct(outwardDirection);
                // A wall counts as parallel when its direction is within the ParallelDotMin
                // dot-product threshold of the station axis, in either sense.
                bool isParallel = System.Math.Abs(info.Direction.DotProduct(stationAxis)) >= ParallelDotMin;
                // A wall counts as perpendicular when it aligns with the outward direction, or
                // when it is not parallel and its dot product with the station axis is below 0.2.
                bool isPerp = System.Math.Abs(info.Direction.DotProduct(outwardDirection)) >= ParallelDotMin || (!isParallel && System.Math.Abs(info.Direction.DotProduct(stationAxis)) < 0.2);
                // These flags override the geometry. Curtain walls always count as parallel.
                // Unsupported walls always count as perpendicular, so validation later treats them
                // as return candidates.
                if (info.IsCurtainWall)
                {
                    isParallel = true;
                    isPerp = false;
                }
                else if (info.IsUnsupported)
                {
                    isParallel = false;
                    isPerp = true;
                }
                // Start, End, LOStart and LOEnd keep curve order, while the station bounds are
                // sorted. OutwardValue is the midpoint of the two outward projections.
                lookup.Add(new WallExteriorEdgeLookupItem
                {
                    Info = info,
                    WallId = (long)GalroLiaElementIdCompat.GetValue(info.Wall.Id),
                    Direction = info.Direction,
                    Start = a,
                    End = b,
                    StationStartFt = System.Math.Min(s1, s2),
                    StationEndFt = System.Math.Max(s1, s2),
                    LOStart = o1,
                    LOEnd = o2,
                    OutwardValue = (o1 + o2) * 0.5,
                    IsParallelToStation = isParallel,
                    IsPerpendicularToStation = isPerp
                });
            }
            return lookup;
        }

        /// <summary>
        /// Returns true only when at least one wall was added to chainWalls or openingWalls and
        /// that addition was not rolled back. The two lists are modified in place.
        /// </summary>
        private static bool ExtendSouthFacadeOneStepV5(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            FullStackDimensionCommandV5.FullStackV5Logger logger)
        {
            // Without a logger, the text goes to a throwaway builder, so the logging calls below
            // need no null checks.
            var log = logger != null ? logger.Builder : new StringBuilder();
            // These ID and reference snapshots are taken before the walks change the lists. The ID
            // sets seed the known set, and the wall lists are what rollback restores.
            var originalChainWallIds = chainWalls.Where(w => w != null).Select(w => (long)GalroLiaElementIdCompat.GetValue(w.Id)).ToList();
            var originalOpeningWallIds = openingWalls.Where(w => w != null).Select(w => (long)GalroLiaElementIdCompat.GetValue(w.Id)).ToList();
            var originalChainIds = chainWalls.Where(w => w != null).ToList();
            var originalOpeningList = openingWalls.Where(w => w != null).ToList();
            log.AppendLine();
            log.AppendLine("SOUTH FACADE EXTENSION");
            log.AppendLine("----------------------");
            log.AppendLine("originalChainWallIds=" + string.Join(",", originalChainWallIds));
            log.AppendLine("originalOpeningWallIds=" + string.Join(",", originalOpeningWallIds));

            // The lookup holds every collected straight wall in the plan, not just the facade's
            // walls, so continuations can be found outside the current lists.
            var lookup = BuildNorthWallLookup(CollectStraightWallsAuto(doc, plan), stationAxis, outwardDirection);
            double startStation, endStation;
            GetWallsStationRange(chainWalls, openingWalls, stationAxis, out startStation, out endStation);
            double origStartStation = startStation;
            double origEndStation = endStation;
            log.AppendLine("originalStartMm=" + FtToMm(origStartStation));
            log.AppendLine("originalEndMm=" + FtToMm(origEndStation));
            log.AppendLine("unsupportedCurtainWallIds=" + SouthUnsupportedCurtainWallId);

            // The blacklist is removed from the seed IDs and refused again during validation.
            var blacklist = new HashSet<long> { SouthUnsupportedCurtainWallId };
            var startSeed = FindNearestWallIdsExcluding(chainWalls, openingWalls, stationAxis, startStation, blacklist);
            var endSeed = FindNearestWallIdsExcluding(chainWalls, openingWalls, stationAxis, endStation, blacklist);
            if (logger != null) logger.Flush();

            // The known set holds all original chain and opening IDs. Both walks share it, so a
            // wall taken at the start terminal cannot be taken again at the end.
            var knownBefore = new HashSet<long>(originalChainWallIds);
            foreach (long x in originalOpeningWallIds) knownBefore.Add(x);
            var frontierAdded = new List<long>();
            var addedOpening = new List<long>();

            // The start walk runs first and updates startStation and endStation by ref. The end
            // walk then checks its candidates against that already widened range.
            WalkSouthTerminal("start", true, startSeed, lookup, knownBefore, blacklist, chainWalls, openingWalls, stationAxis, outwardDirection, ref startStation, ref endStation, frontierAdded, addedOpening, log);
            WalkSouthTerminal("end", false, endSeed, lookup, knownBefore, blacklist, chainWalls, openingWalls, stationAxis, outwardDirection, ref startStation, ref endStation, frontierAdded, addedOpening, log);

            double finalStartStation, finalEndStation;
            // The range is recomputed from the modified lists rather than taken from the ref
            // values. Bridge walls widen the ref values but are never added to a list.
            GetWallsStationRange(chainWalls, openingWalls, stationAxis, out finalStartStation, out finalEndStation);
            double attemptedStartStation = finalStartStation;
            double attemptedEndStation = finalEndStation;
            // The constant 150.0 / 304.8 converts 150 mm to feet (about 0.492). For example, an
            // original start of 10.0 ft and a final start of 9.6 ft is not an expansion, because
            // 9.6 is not below 9.508.
            bool stationExpandedAtStart = finalStartStation < origStartStation - 150.0 / 304.8;
            bool stationExpandedAtEnd = finalEndStation > origEndStation + 150.0 / 304.8;

            bool noOpRollback = false;
            // Rollback only matters when something was added.
            if ((frontierAdded.Count > 0 || addedOpening.Count > 0))
            {
                // Rollback entirely if the extension did little or no real station expansion.
                if (!stationExpandedAtStart && !stationExpandedAtEnd)
                {
                    // The lists are restored to the snapshots taken before the walks. That undoes
                    // both chain and opening additions, even if one end did gain a few walls.
                    RestoreWallListExact(chainWalls, originalChainIds);
                    RestoreWallListExact(openingWalls, originalOpeningList);
                    noOpRollback = true;
                    // The range is recomputed after rollback, so the logged extended range matches
                    // the restored lists.
                    GetWallsStationRange(chainWalls, openingWalls, stationAxis, out finalStartStation, out finalEndStation);
                }
            }

            // A run that added only bridge walls leaves both counters at zero and so reports no
            // extension.
            bool extendedApplied = !noOpRollback && (frontierAdded.Count > 0 || addedOpening.Count > 0);
            log.AppendLine("addedChainWallIds=" + (noOpRollback ? string.Empty : string.Join(",", frontierAdded)));
            log.AppendLine("addedOpeningWallIds=" + (noOpRollback ? string.Empty : string.Join(",", addedOpening)));
            log.AppendLine("extendedStartMm=" + FtToMm(finalStartStation));
            log.AppendLine("extendedEndMm=" + FtToMm(finalEndStation));
            log.AppendLine("southExtensionApplied=" + (extendedApplied ? "yes" : "no"));
            // The reason separates a rollback from a walk that found no acceptable candidate at
            // either end.
            if (!extendedApplied)
                log.AppendLine(noOpRollback ? "southExtensionReason=no-op extension rolled back (no terminal station expansion)" : "southExtensionReason=no valid local continuation");
            log.AppendLine("extentExpandedAtStart=" + (stationExpandedAtStart ? "yes" : "no"));
            log.AppendLine("extentExpandedAtEnd=" + (stationExpandedAtEnd ? "yes" : "no"));

            log.AppendLine();
            log.AppendLine("NO-OP FACADE EXTENSION GUARD");
            log.AppendLine("---------------------------");
            log.AppendLine("side=South");
            log.AppendLine("originalStartStationMm=" + FtToMm(origStartStation));
            log.AppendLine("originalEndStationMm=" + FtToMm(origEndStation));
            // The attempted values are the range before any rollback, kept so the guard section
            // can show what was undone.
            log.AppendLine("attemptedStartStationMm=" + FtToMm(attemptedStartStation));
            log.AppendLine("attemptedEndStationMm=" + FtToMm(attemptedEndStation));
            log.AppendLine("stationExpandedAtStart=" + (stationExpandedAtStart ? "yes" : "no"));
            log.AppendLine("stationExpandedAtEnd=" + (stationExpandedAtEnd ? "yes" : "no"));
            log.AppendLine("addedWallsRolledBack=" + (noOpRollback ? "yes" : "no"));
            log.AppendLine("noOpExtensionRolledBack=" + (noOpRollback ? "yes" : "no"));
            log.AppendLine("extendedSouthFailed=no");
            log.AppendLine("baselineSouthFallbackUsed=no");
            // Flushes the accumulated text once more at the end, matching the flush done after
            // seeding.
            if (logger != null) logger.Flush();
            return extendedApplied;
        }

        /// <summary>
        /// Walks outward from one terminal for at most two hops. Each hop picks no more than one
        /// candidate, and the walk stops early after adding an opening wall, when the frontier is
        /// empty, or when no candidate is valid.
        /// </summary>
        private static void WalkSouthTerminal(
            string terminalLabel,
            bool isStart,
            List<long> seedIds,
            List<WallExteriorEdgeLookupItem> lookup,
            HashSet<long> known,
            HashSet<long> blacklist,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            ref double currentStart,
            ref double currentEnd,
            List<long> addedChain,
            List<long> addedOpening,
            StringBuilder log)
        {
            // Blacklisted seeds are dropped, so a terminal seeded only by the unsupported curtain
            // wall does not walk at all.
            var frontier = new HashSet<long>((seedIds ?? new List<long>()).Where(x => !blacklist.Contains(x)));
            bool addedOpeningAtTerminal = false;

            for (int hop = 1; hop <= 2; hop++)
            {
                // An opening wall ends the walk, so nothing is added past the first opening found
                // at this terminal.
                if (addedOpeningAtTerminal || frontier.Count == 0) break;

                // The candidates are walls whose endpoints lie within NorthConnectTolFt of the
                // current frontier.
                var connected = FindConnectedToFrontier(frontier, lookup, known, NorthConnectTolFt);
                WallExteriorEdgeLookupItem chooseOpening = null;
                double bestOpeningScore = double.MinValue;
                double chosenOpeningDist = 0;

                WallExteriorEdgeLookupItem chooseReturn = null;
                double bestReturnScore = double.MinValue;
                double chosenReturnDist = 0;

                WallExteriorEdgeLookupItem chooseBridge = null;
                double bestBridgeScore = double.MinValue;
                double chosenBridgeDist = 0;

                foreach (var cand in connected)
                {
                    double endpointDist = MinDistanceToFrontier(cand, frontier, lookup);
                    string classification;
                    string reason;
                    // Validation uses the current range, which may already include earlier hops
                    // and, for the end walk, the start walk's growth.
                    bool ok = TryValidateSouthContinuation(cand, isStart, currentStart, currentEnd, lookup, known, blacklist, outwardDirection, out classification, out reason);

                    log.AppendLine("terminal=" + terminalLabel);
                    log.AppendLine("hop=" + hop);
                    log.AppendLine("candidateWallId=" + cand.WallId);
                    log.AppendLine("classification=" + classification);
                    log.AppendLine("stationStartMm=" + FtToMm(cand.StationStartFt));
                    log.AppendLine("stationEndMm=" + FtToMm(cand.StationEndFt));
                    log.AppendLine("endpointDistanceMm=" + FtToMm(endpointDist));
                    // The value is "pending" because the final pick is made only after every
                    // candidate has been scanned and logged.
                    log.AppendLine("accepted=" + (ok ? "pending" : "no"));
                    log.AppendLine("reason=" + reason);

                    if (!ok) continue;
                    // extendMag measures how far a candidate reaches past the active terminal. For
                    // example, currentStart 20 ft and a candidate minimum of 17 ft give 3 ft.
                    // Return walls skip the extension check in validation, so their value may be
                    // zero or negative.
                    double extendMag = isStart ? (currentStart - System.Math.Min(cand.StationStartFt, cand.StationEndFt)) : (System.Math.Max(cand.StationStartFt, cand.StationEndFt) - currentEnd);

                    // Within each class, the largest extension wins. On a tie, the first candidate
                    // seen is kept, because the comparison is strict.
                    if (string.Equals(classification, "opening-wall", System.StringComparison.Ordinal))
                    {
                        if (extendMag > bestOpeningScore)
                        {
                            bestOpeningScore = extendMag;
                            chooseOpening = cand;
                            chosenOpeningDist = endpointDist;
                        }
                    }
                    else if (string.Equals(classification, "return-wall", System.StringComparison.Ordinal))
                    {
                        if (extendMag > bestReturnScore)
                        {
                            bestReturnScore = extendMag;
                            chooseReturn = cand;
                            chosenReturnDist = endpointDist;
                        }
                    }
                    else if (string.Equals(classification, "facade-bridge", System.StringComparison.Ordinal))
                    {
                        if (extendMag > bestBridgeScore)
                        {
                            bestBridgeScore = extendMag;
                            chooseBridge = cand;
                            chosenBridgeDist = endpointDist;
                        }
                    }
                }

                WallExteriorEdgeLookupItem chosen = null;
                string chosenClass = null;
                string chosenReason = null;
                double chosenDist = 0;
                
                // The priority order is: an opening wall first, then a return wall on hop 1, then
                // a bridge, then a return wall on later hops.
                if (chooseOpening != null)
                {
                    chosen = chooseOpening;
                    chosenClass = "opening-wall";
                    chosenReason = "accepted south-facing opening/curtain continuation";
                    chosenDist = chosenOpeningDist;
                }
                else if (chooseReturn != null && hop == 1)
                {
                    chosen = chooseReturn;
                    chosenClass = "return-wall";
                    chosenReason = "accepted perpendicular return at terminal";
                    chosenDist = chosenReturnDist;
                }
                else if (chooseBridge != null)
                {
                    chosen = chooseBridge;
                    chosenClass = "facade-bridge";
                    chosenReason = "accepted south-facing bridge toward openings";
                    chosenDist = chosenBridgeDist;
                }
                else if (chooseReturn != null)
                {
                    chosen = chooseReturn;
                    chosenClass = "return-wall";
                    chosenReason = "accepted perpendicular return";
                    chosenDist = chosenReturnDist;
                }

                // With no candidate in any class, this terminal's walk stops.
                if (chosen == null) break;

                log.AppendLine("terminal=" + terminalLabel);
                log.AppendLine("hop=" + hop);
                log.AppendLine("candidateWallId=" + chosen.WallId);
                log.AppendLine("classification=" + chosenClass);
                log.AppendLine("stationStartMm=" + FtToMm(chosen.StationStartFt));
                log.AppendLine("stationEndMm=" + FtToMm(chosen.StationEndFt));
                log.AppendLine("endpointDistanceMm=" + FtToMm(chosenDist));
                log.AppendLine("accepted=yes");
                log.AppendLine("reason=" + chosenReason);

                // The chosen wall is marked known even when it is a bridge, so later hops and the
                // other terminal skip it.
                known.Add(chosen.WallId);
                // Only opening and return walls join the facade lists. A bridge wall joins neither
                // and only serves as the next frontier and widens the running range.
                if (string.Equals(chosenClass, "opening-wall", System.StringComparison.Ordinal))
                {
                    openingWalls.Add(chosen.Info.Wall);
                    addedOpening.Add(chosen.WallId);
                    addedOpeningAtTerminal = true;
                }
                else if (string.Equals(chosenClass, "return-wall", System.StringComparison.Ordinal))
                {
                    chainWalls.Add(chosen.Info.Wall);
                    addedChain.Add(chosen.WallId);
                }

                // The frontier is replaced by the chosen wall alone, so the next hop searches only
                // from it.
                frontier = new HashSet<long> { chosen.WallId };
                // These are the caller's ref variables, so the widened range carries over to the
                // other terminal's walk.
                currentStart = System.Math.Min(currentStart, System.Math.Min(chosen.StationStartFt, chosen.StationEndFt));
                currentEnd = System.Math.Max(currentEnd, System.Math.Max(chosen.StationStartFt, chosen.StationEndFt));
            }
        }

        /// <summary>
        /// Classifies a candidate as return-wall, opening-wall or facade-bridge, or rejects it,
        /// with the reason used in the log. The checks run in a fixed order, and the first failing
        /// check decides the reason.
        /// </summary>
        private static bool TryValidateSouthContinuation(
            WallExteriorEdgeLookupItem cand,
            bool isStart,
            double currentStart,
            double currentEnd,
            List<WallExteriorEdgeLookupItem> lookup,
            HashSet<long> known,
            HashSet<long> blacklist,
            XYZ outwardDirection,
            out string classification,
            out string reason)
        {
            classification = "rejected";
            reason = "";

            // A missing item, info or wall is rejected before any other check.
            if (cand == null || cand.Info == null || cand.Info.Wall == null) { reason = "null candidate"; return false; }
            if (blacklist != null && blacklist.Contains(cand.WallId)) { classification = "unsupported-curtain"; reason = "unsupported stair curtain wall; intentionally skipped"; return false; }
            if (known.Contains(cand.WallId)) { reason = "already in façade lists"; return false; }
            // The same 150 mm threshold (in feet) filters out short wall segments.
            if (cand.Info.Length < 150.0 / 304.8) { reason = "shorter than 150 mm"; return false; }
            if (!cand.IsParallelToStation && !cand.IsPerpendicularToStation) { reason = "not orthogonal"; return false; }

            double minS = System.Math.Min(cand.StationStartFt, cand.StationEndFt);
            double maxS = System.Math.Max(cand.StationStartFt, cand.StationEndFt);

            // A wall flagged both parallel and perpendicular is treated as a return. Returns are
            // accepted without requiring any extension of the range.
            if (cand.IsPerpendicularToStation)
            {
                classification = "return-wall";
                reason = "perpendicular return candidate";
                return true;
            }

            // Parallel walls must push the active terminal out by at least 150 mm. For example,
            // currentEnd 30 ft and maxS 30.3 ft give 0.3 ft, below 0.492 ft, so the wall is
            // rejected.
            double extend = isStart ? (currentStart - minS) : (maxS - currentEnd);
            if (extend < 150.0 / 304.8) { reason = "does not extend station range by 150 mm"; return false; }

            // A covered wall is labelled opening-wall for the log but returns false, so it is
            // never chosen.
            if (IsFullyCoveredByMoreOutwardParallel(cand, lookup, outwardDirection))
            {
                reason = "fully covered by more outward parallel wall";
                classification = "opening-wall";
                return false;
            }

            // A remaining parallel wall that WallLooksLikeOpeningHost accepts becomes an opening
            // candidate, which ends the walk if it is chosen.
            if (WallLooksLikeOpeningHost(cand.Info.Wall))
            {
                classification = "opening-wall";
                reason = "south-facing opening/curtain candidate";
                return true;
            }

            // Any other orthogonal parallel wall that extends the range becomes a bridge. A bridge
            // can carry the walk toward openings without joining a list.
            classification = "facade-bridge";
            reason = "south-facing basic wall bridge candidate";
            return true;
        }
    }
}
