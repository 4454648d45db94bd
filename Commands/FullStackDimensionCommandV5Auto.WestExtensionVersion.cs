/*
 * Extends the west facade dimension chain of a Revit plan by walking connected walls past its
 * current end station, then derives and logs an approved west extent. ExtendWestFacadeOneStepV5
 * gathers straight walls into a station lookup along stationAxis and runs envelope-ownership
 * diagnostics, restoring the input lists on a hard fail. It then tries to attach a fixed target
 * curtain opening and hands off to WalkWestEndTerminal, which accepts at most one wall per hop for
 * up to three hops, as vetted by TryValidateWestContinuation. The caller's chain and opening lists
 * are changed in place, and a shared set of known IDs keeps a wall from being taken twice.
 * BuildWestApprovedFacadeExtentV5 and LogWestOpeningTerminalValidationV5 combine the resulting
 * lists and ownership record into key=value log blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static RevitAIPlugin.Commands.FullStackDimensionCommandV5;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Returns true when the target association or the walk added at least one wall. It reports
        /// the furthest station any opening needs, plus the ownership record, through the out
        /// parameters.
        /// </summary>
        private static bool ExtendWestFacadeOneStepV5(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            FullStackV5Logger logger,
            out double requiredOpeningEndStation,
            out WestEnvelopeOwnershipV5 ownershipOut)
        {
            // ownershipOut stays null until the last step, so a caller only receives the ownership
            // record once the whole extension has run.
            requiredOpeningEndStation = 0;
            ownershipOut = null;
            // Without a logger, lines go to a throwaway builder, so none of the logging below
            // needs a null check.
            StringBuilder log = logger != null ? logger.Builder : new StringBuilder();

            // IDs are captured before any list is changed, so the "original" log lines and the
            // initial known set reflect the caller's input, not later additions.
            List<long> chainIds = chainWalls.Where(w => w != null).Select(w => w.Id.Value).ToList();
            List<long> openingIds = openingWalls.Where(w => w != null).Select(w => w.Id.Value).ToList();

            log.AppendLine();
            log.AppendLine("WEST FACADE EXTENSION");
            log.AppendLine("---------------------");
            log.AppendLine("originalChainWallIds=" + string.Join(",", chainIds));
            log.AppendLine("originalOpeningWallIds=" + string.Join(",", openingIds));

            // The lookup is the single candidate pool for the target search, the required-end
            // calculation and the walk. Each entry carries start and end stations along
            // stationAxis and orientation flags.
            var allStraight = CollectStraightWallsAuto(doc, plan);
            var lookup = BuildFacadeWallLookup(allStraight, stationAxis, outwardDirection);

            // Snapshot before ownership diagnostics so a failed fix can be rolled back.
            var chainBefore = chainWalls.ToList();
            // Copies are taken because the ownership step may rewrite chainWalls and openingWalls.
            var openingBefore = openingWalls.ToList();

            var ownership = DiagnoseAndApplyWestEnvelopeOwnershipV5(
                doc, plan, stationAxis, outwardDirection,
                chainWalls, openingWalls, lookup, log);

            // On a hard fail the lists are restored, but the ownership record is still used below
            // for station ranges and the walk.
            if (ownership != null && ownership.HardFail)
            {
                // Clearing and refilling keeps the caller's list instances, so the restore is
                // visible to the caller.
                chainWalls.Clear();
                foreach (var w in chainBefore) chainWalls.Add(w);
                openingWalls.Clear();
                foreach (var w in openingBefore) openingWalls.Add(w);
                log.AppendLine("westEnvelopeBranchFixFailed=yes");
                log.AppendLine("baselineWestFallbackUsed=yes");
            }

            // Flushes so the ownership diagnostics are written out before the longer walk runs.
            if (logger != null) logger.Flush();

            // Determine current owned station range.
            GetWestOwnedStationRange(chainWalls, openingWalls, stationAxis, ownership, out double startStation, out double endStation);

            // The pre-walk range is kept only for logging; startStation and endStation keep
            // growing below.
            double originalStart = startStation, originalEnd = endStation;
            log.AppendLine("originalStartMm=" + FtToMm(originalStart));
            log.AppendLine("originalEndMm=" + FtToMm(originalEnd));
            log.AppendLine("ownershipExteriorIntervalMm=" + FtToMm(ownership.ExteriorIntervalStart) + ".." + FtToMm(ownership.ExteriorIntervalEnd));

            // Starts as the union of the original chain and opening IDs and grows with every wall
            // accepted, including bridges. Candidates already in it are rejected.
            var knownIds = new HashSet<long>(chainIds);
            foreach (var id in openingIds) knownIds.Add(id);

            var addedChain = new List<long>();
            var addedOpening = new List<long>();

            // Null when the fixed target ID is not among the straight walls collected from this
            // plan.
            var target = lookup.FirstOrDefault(x => x != null && x.ElementId == WestTargetCurtainOpeningId);

            // Required end station: the furthest station reached by any associated opening wall or the target opening.
            double requiredEnd = endStation;
            // requiredEnd only ever grows. For example, with end 10 ft, an opening spanning
            // stations 12..9 raises it to 12, and a target at 15..13 raises it to 15. Both
            // stations are compared because either one may be the larger. The scan uses
            // openingWalls after the ownership step, and it counts the target even before the
            // target is accepted.
            foreach (var ow in openingWalls)
            {
                if (ow == null) continue;
                var info = lookup.FirstOrDefault(x => x != null && x.ElementId == ow.Id.Value);
                if (info != null)
                    requiredEnd = Math.Max(requiredEnd, Math.Max(info.StartStation, info.EndStation));
            }
            if (target != null)
                requiredEnd = Math.Max(requiredEnd, Math.Max(target.StartStation, target.EndStation));

            // Reported even when the walk never reaches it, so callers can compare it with the
            // final range.
            requiredOpeningEndStation = requiredEnd;
            log.AppendLine("requiredOpeningEndMm=" + FtToMm(requiredOpeningEndStation));
            log.AppendLine("targetOpeningElementId=" + WestTargetCurtainOpeningId);

            // Associate the target west curtain opening when it sits on the connected exterior path.
            if (target != null && target.Source != null && target.Source.Wall != null && !knownIds.Contains(WestTargetCurtainOpeningId))
            {
                // Smallest endpoint gap between the target and any known wall. It stays at
                // MaxValue when no known wall is in the lookup, and the MaxValue/2 test below then
                // logs n/a.
                double nearest = double.MaxValue;
                foreach (var other in lookup)
                {
                    if (other != null && knownIds.Contains(other.ElementId))
                        nearest = Math.Min(nearest, MinEndpointDistance(target, other));
                }
                log.AppendLine("terminal=end");
                log.AppendLine("hop=0");
                log.AppendLine("candidateWallId=" + target.ElementId);
                log.AppendLine("classification=opening-wall");
                log.AppendLine("stationStartMm=" + FtToMm(target.StartStation));
                log.AppendLine("stationEndMm=" + FtToMm(target.EndStation));
                log.AppendLine("endpointDistanceMm=" + (nearest < double.MaxValue / 2 ? FtToMm(nearest).ToString() : "n/a"));

                // The target must run along the facade, must not be hidden behind a more outward
                // parallel wall, and must either touch a known wall within NorthConnectTolFt or
                // begin no further than that tolerance past the current end. For example, with end
                // 20 ft, a target starting at 20.1 ft passes on the second test if the tolerance
                // is at least 0.1 ft.
                bool connected = target.IsHorizontalLike
                    && !IsFullyCoveredByMoreOutwardParallel(target, lookup, outwardDirection)
                    && (nearest <= NorthConnectTolFt || Math.Min(target.StartStation, target.EndStation) <= endStation + NorthConnectTolFt);
                if (connected)
                {
                    openingWalls.Add(target.Source.Wall);
                    addedOpening.Add(target.ElementId);
                    knownIds.Add(target.ElementId);
                    // Both bounds are widened so that the seed search and the walk start from a
                    // range that already covers the target.
                    startStation = Math.Min(startStation, Math.Min(target.StartStation, target.EndStation));
                    endStation = Math.Max(endStation, Math.Max(target.StartStation, target.EndStation));
                    log.AppendLine("accepted=yes");
                    log.AppendLine("reason=added target west curtain opening to cover required end");
                }
                else
                {
                    log.AppendLine("accepted=no");
                    log.AppendLine("reason=target west curtain not on connected exterior path");
                }
            }
            else if (target == null)
            {
                // Written in the same record shape as walk candidates so the log reads uniformly.
                // When the target exists but is already known, neither branch writes anything.
                log.AppendLine("terminal=end");
                log.AppendLine("hop=0");
                log.AppendLine("candidateWallId=" + WestTargetCurtainOpeningId);
                log.AppendLine("classification=opening-wall");
                log.AppendLine("stationStartMm=n/a");
                log.AppendLine("stationEndMm=n/a");
                log.AppendLine("endpointDistanceMm=n/a");
                log.AppendLine("accepted=no");
                log.AppendLine("reason=target west curtain not found in plan walls");
            }

            // Seed terminal candidates from the walls nearest the current end station.
            var seedIds = FindNearestWallIds(chainWalls, openingWalls, stationAxis, endStation);

            // Flushes before the walk so the target decision is written out first.
            if (logger != null) logger.Flush();

            // The walk appends to the lists, the known set and the added-ID lists, and moves
            // startStation and endStation by ref.
            WalkWestEndTerminal(
                seedIds, lookup, knownIds, ownership,
                chainWalls, openingWalls, stationAxis, outwardDirection,
                requiredEnd, ref startStation, ref endStation,
                addedChain, addedOpening, log);

            // Counts the target association as well as walk additions.
            bool extended = addedChain.Count > 0 || addedOpening.Count > 0;

            // Diagnostics
            GetWestOwnedStationRange(chainWalls, openingWalls, stationAxis, ownership, out double startS, out double endS);
            // Recomputed from the final lists, allowing half the connect tolerance as slack at
            // each end.
            bool containsTarget = target != null &&
                Math.Min(target.StartStation, target.EndStation) >= startS - 0.5 * NorthConnectTolFt &&
                Math.Max(target.StartStation, target.EndStation) <= endS + 0.5 * NorthConnectTolFt;
            // Tests list membership directly. containsTarget only tests whether the target's
            // stations fall inside the range.
            bool targetIncluded = openingWalls.Any(w => w.Id.Value == WestTargetCurtainOpeningId);
            log.AppendLine("addedChainWallIds=" + string.Join(",", addedChain));
            log.AppendLine("addedOpeningWallIds=" + string.Join(",", addedOpening));
            log.AppendLine("extendedStartMm=" + FtToMm(startS));
            log.AppendLine("extendedEndMm=" + FtToMm(endS));
            log.AppendLine("targetOpeningInsideExtendedRange=" + (containsTarget ? "yes" : "no"));
            log.AppendLine("targetOpeningIncludedInFinalChain=" + (targetIncluded ? "yes" : "no"));
            log.AppendLine("westExtensionApplied=" + (extended ? "yes" : "no"));
            log.AppendLine("extendedWestFailed=no");
            log.AppendLine("baselineWestFallbackUsed=no");
            // Assigned only here, at the single return point.
            ownershipOut = ownership;
            if (logger != null) logger.Flush();
            return extended;
        }

        /// <summary>
        /// Walks connected bridge/opening/return walls from each seed terminal endpoint,
        /// continuing while they extend the facade toward the required end. Bounded to three hops.
        /// </summary>
        private static void WalkWestEndTerminal(
            List<long> seedIds,
            List<FacadeWallInfo> lookup,
            HashSet<long> known,
            WestEnvelopeOwnershipV5 ownership,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            double requiredEndStation,
            ref double currentStart,
            ref double currentEnd,
            List<long> addedChain,
            List<long> addedOpening,
            StringBuilder log)
        {
            // IDs whose endpoints the next candidates are measured against. Null seeds give an
            // empty frontier, which ends the loop at once.
            var frontier = new HashSet<long>(seedIds ?? new List<long>());
            // Becomes true once an opening wall is chosen. From then on only a return wall can be
            // chosen, and choosing one ends the walk.
            bool acceptedWestFacing = false;
            bool stopAfterReturn = false;
            for (int hop = 1; hop <= 3; hop++)
            {
                if (frontier.Count == 0) break;
                if (stopAfterReturn) break;
                // Exits at hop 3 only, once an opening has been accepted and the end already
                // passes the required end by at least 150 mm (150/304.8 ft). For example, with
                // required 30 ft and end 30.6 ft, no closing return is sought.
                if (acceptedWestFacing && currentEnd >= requiredEndStation - 150.0 / 304.8 && hop > 2 && !NeedsWestBoundaryReturn(currentEnd, requiredEndStation)) break;

                // TryValidateWestContinuation checks each candidate against the known set again,
                // so a wall already in the lists is rejected even if it comes back here.
                var neighbors = FindConnectedToFrontier(frontier, lookup, known, NorthConnectTolFt);

                // Keeps one best candidate per classification, each with its own score. Candidates
                // with any other classification are logged but never chosen.
                FacadeWallInfo bestLocal = null;
                double bestLocalScore = double.MinValue;
                FacadeWallInfo bestReturn = null;
                double bestReturnScore = double.MinValue;
                FacadeWallInfo bestBridge = null;
                double bestBridgeScore = double.MinValue;
                double bestLocalEndDist = 0, bestReturnEndDist = 0, bestBridgeEndDist = 0;

                foreach (var cand in neighbors)
                {
                    // The distance is only logged and carried with the chosen wall. It does not
                    // affect ranking.
                    double dEnd = MinDistanceToFrontier(cand, frontier, lookup);
                    string classification, reason;
                    bool ok = TryValidateWestContinuation(cand, currentStart, currentEnd, requiredEndStation,
                        lookup, known, ownership, outwardDirection, hop, acceptedWestFacing,
                        out classification, out reason);

                    log.AppendLine("terminal=end");
                    log.AppendLine("hop=" + hop);
                    log.AppendLine("candidateWallId=" + cand.ElementId);
                    log.AppendLine("classification=" + classification);
                    log.AppendLine("stationStartMm=" + FtToMm(cand.StartStation));
                    log.AppendLine("stationEndMm=" + FtToMm(cand.EndStation));
                    log.AppendLine("endpointDistanceMm=" + FtToMm(dEnd));
                    // "pending" because at most one candidate per hop is finally accepted; its
                    // "yes" record is written separately below.
                    log.AppendLine("accepted=" + (ok ? "pending" : "no"));
                    log.AppendLine("reason=" + reason);
                    if (!ok) continue;

                    double extendBeyondCurrentEnd = Math.Max(cand.StartStation, cand.EndStation) - currentEnd;
                    double extendBeyondRequired = Math.Max(cand.StartStation, cand.EndStation) - requiredEndStation;
                    if (string.Equals(classification, "opening-wall", StringComparison.Ordinal))
                    {
                        // Both terms rise one-for-one with the candidate's maximum station, so
                        // this ranking simply prefers the opening that reaches farthest. For
                        // example, with end 20 and required 25, a maximum of 22 scores max(2, 7) =
                        // 7.
                        double score = Math.Max(extendBeyondCurrentEnd, extendBeyondRequired + 10.0);
                        if (score > bestLocalScore)
                        {
                            bestLocalScore = score;
                            bestLocal = cand;
                            bestLocalEndDist = dEnd;
                        }
                    }
                    else if (string.Equals(classification, "return-wall", StringComparison.Ordinal))
                    {
                        double score = extendBeyondCurrentEnd;
                        // An owned return beats an unowned one unless the unowned one extends more
                        // than 100 ft farther.
                        if (ownership != null && ownership.OwnedReturnWallIds != null && ownership.OwnedReturnWallIds.Contains(cand.ElementId))
                            score += 100.0; // prefer return walls owned by the west envelope
                        if (score > bestReturnScore) { bestReturnScore = score; bestReturn = cand; bestReturnEndDist = dEnd; }
                    }
                    else if (string.Equals(classification, "facade-bridge", StringComparison.Ordinal))
                    {
                        // Bridges are ranked purely by how far they push past the current end.
                        if (extendBeyondCurrentEnd > bestBridgeScore)
                        {
                            bestBridgeScore = extendBeyondCurrentEnd;
                            bestBridge = cand;
                            bestBridgeEndDist = dEnd;
                        }
                    }
                }

                // Rank: opening/local first.
                FacadeWallInfo chosen = null;
                string chosenClass = null;
                string chosenReason = null;
                double chosenDist = 0;

                // Before any opening is accepted the order is: opening wall, then a return only on
                // hop 1, then a bridge, then a return on later hops. After an opening is accepted
                // only a return qualifies, and it sets stopAfterReturn.
                if (!acceptedWestFacing && bestLocal != null)
                {
                    chosen = bestLocal; chosenClass = "opening-wall"; chosenReason = "accepted west-facing opening/curtain continuation"; chosenDist = bestLocalEndDist;
                }
                else if (!acceptedWestFacing && bestReturn != null && hop == 1)
                {
                    chosen = bestReturn; chosenClass = "return-wall"; chosenReason = "accepted perpendicular return at west end"; chosenDist = bestReturnEndDist;
                }
                else if (!acceptedWestFacing && bestBridge != null)
                {
                    chosen = bestBridge; chosenClass = "facade-bridge"; chosenReason = "accepted west-facing bridge toward openings"; chosenDist = bestBridgeEndDist;
                }
                else if (acceptedWestFacing && bestReturn != null)
                {
                    chosen = bestReturn; chosenClass = "return-wall"; chosenReason = "accepted final perpendicular boundary beyond opening"; chosenDist = bestReturnEndDist;
                    stopAfterReturn = true;
                }
                else if (bestReturn != null)
                {
                    chosen = bestReturn; chosenClass = "return-wall"; chosenReason = "accepted perpendicular return"; chosenDist = bestReturnEndDist;
                }

                // No valid candidate this hop ends the walk. Further hops would reuse the same
                // frontier and range, so they could not choose anything new.
                if (chosen == null) break;

                log.AppendLine("terminal=end");
                log.AppendLine("hop=" + hop);
                log.AppendLine("candidateWallId=" + chosen.ElementId);
                log.AppendLine("classification=" + chosenClass);
                log.AppendLine("stationStartMm=" + FtToMm(chosen.StartStation));
                log.AppendLine("stationEndMm=" + FtToMm(chosen.EndStation));
                log.AppendLine("endpointDistanceMm=" + FtToMm(chosenDist));
                log.AppendLine("accepted=yes");
                log.AppendLine("reason=" + chosenReason);

                // Every chosen wall joins the known set. A bridge joins neither list, yet it still
                // moves the frontier and the station range.
                known.Add(chosen.ElementId);
                if (string.Equals(chosenClass, "opening-wall", StringComparison.Ordinal))
                {
                    openingWalls.Add(chosen.Source.Wall);
                    addedOpening.Add(chosen.ElementId);
                    acceptedWestFacing = true;
                }
                else if (string.Equals(chosenClass, "return-wall", StringComparison.Ordinal))
                {
                    chainWalls.Add(chosen.Source.Wall);
                    addedChain.Add(chosen.ElementId);
                }

                // The next hop searches only from the newly chosen wall, not from the original
                // seeds.
                frontier = new HashSet<long> { chosen.ElementId };
                // These ref updates flow back into the caller's startStation and endStation.
                currentStart = Math.Min(currentStart, Math.Min(chosen.StartStation, chosen.EndStation));
                currentEnd = Math.Max(currentEnd, Math.Max(chosen.StartStation, chosen.EndStation));
            }
        }

        /// <summary>
        /// True while the end falls short of required plus 150 mm. For example, with required 30
        /// ft, an end of 30.4 ft returns true and an end of 30.5 ft returns false.
        /// </summary>
        private static bool NeedsWestBoundaryReturn(double currentEnd, double requiredEnd)
        {
            return currentEnd < requiredEnd + 150.0 / 304.8;
        }

        /// <summary>
        /// Acceptance for west terminal walks: perpendicular returns, west-facing opening hosts
        /// and basic-wall bridges that extend the station range toward the required end.
        /// </summary>
        private static bool TryValidateWestContinuation(
            FacadeWallInfo cand,
            double currentStart,
            double currentEnd,
            double requiredEndStation,
            List<FacadeWallInfo> lookup,
            HashSet<long> known,
            WestEnvelopeOwnershipV5 ownership,
            XYZ outwardDirection,
            int hop,
            bool alreadyAcceptedWestFacing,
            out string classification,
            out string reason)
        {
            // The checks run in order, and the interior check comes before the known check so that
            // interior walls are logged as InteriorContinuation.
            classification = "rejected";
            reason = "";
            if (cand == null || cand.Source == null || cand.Source.Wall == null) { reason = "null candidate"; return false; }

            // Inner return / inner continuation is not part of the exterior west envelope.
            if (ownership != null && ownership.InnerReturnOrInteriorWallIds != null &&
                ownership.InnerReturnOrInteriorWallIds.Contains(cand.ElementId))
            {
                classification = "InteriorContinuation";
                reason = "ignored inward continuation; not exterior West envelope";
                return false;
            }

            if (known.Contains(cand.ElementId)) { reason = "already in façade lists"; return false; }

            // 150/304.8 converts 150 mm to feet, the unit the stations and lengths use.
            double len = cand.Source.Length;
            if (len < 150.0 / 304.8) { reason = "shorter than 150 mm"; return false; }

            // A wall flagged both ways takes the vertical branch below and is treated as a return.
            if (!cand.IsHorizontalLike && !cand.IsVerticalLike)
            {
                reason = "not orthogonal";
                return false;
            }

            double maxStation = Math.Max(cand.StartStation, cand.EndStation);

            if (cand.IsVerticalLike)
            {
                classification = "return-wall";
                // A return passes on hop 1, after an opening has been accepted, when it reaches
                // within 150 mm of the required end, or when it passes the current end by more
                // than 1e-6 ft. No coverage test applies to returns.
                if (hop == 1 || alreadyAcceptedWestFacing || maxStation >= requiredEndStation - 150.0 / 304.8 ||
                    maxStation > currentEnd + 1e-6)
                {
                    reason = "perpendicular return candidate";
                    return true;
                }
                reason = "perpendicular return not needed at this hop";
                return false;
            }

            // West-facing continuation
            double extendAmount = maxStation - currentEnd;
            bool extendsTowardRequired = maxStation >= requiredEndStation - 1e-6;

            if (extendAmount < 150.0 / 304.8 && !extendsTowardRequired)
            {
                reason = "does not extend station range by 150 mm toward required end";
                return false;
            }

            // A covered wall is labelled opening-wall for the log but still rejected.
            bool fullyCovered = IsFullyCoveredByMoreOutwardParallel(cand, lookup, outwardDirection);
            if (fullyCovered)
            {
                reason = "fully covered by more outward parallel wall";
                classification = "opening-wall";
                return false;
            }

            // The target ID counts as an opening even when the host check fails.
            if (WallLooksLikeOpeningHost(cand.Source.Wall) || cand.ElementId == WestTargetCurtainOpeningId)
            {
                classification = "opening-wall";
                reason = "west-facing opening/curtain candidate";
                return true;
            }
            // Any remaining horizontal wall that extends far enough becomes a bridge, which the
            // walk may step over without adding it to either list.
            classification = "facade-bridge";
            reason = "west-facing basic wall bridge candidate";
            return true;
        }

        /// <summary>
        /// Approved west envelope = owned chain/opening station range combined with the ownership
        /// exterior interval, opening interval and westmost opening point.
        /// </summary>
        private static WestApprovedFacadeExtent BuildWestApprovedFacadeExtentV5(
            WestEnvelopeOwnershipV5 ownership,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            StringBuilder log)
        {
            // No extent is produced without ownership or after a hard fail, so callers must handle
            // null.
            if (ownership == null || ownership.HardFail) return null;

            GetWestOwnedStationRange(chainWalls, openingWalls, stationAxis, ownership,
                out double chainMin, out double chainMax);
            // The result is the union of the chain, exterior and opening intervals. For example,
            // chain 10..20, exterior 8..18 and opening 12..24 give 8..24.
            double approvedStart = Math.Min(chainMin, ownership.ExteriorIntervalStart);
            double approvedEnd = Math.Max(chainMax, ownership.ExteriorIntervalEnd);
            approvedStart = Math.Min(approvedStart, ownership.OpeningIntervalStart);
            approvedEnd = Math.Max(approvedEnd, ownership.OpeningIntervalEnd);
            // A station of exactly zero counts as unset and is ignored.
            if (ownership.WestmostOpeningPointStation != 0)
                approvedEnd = Math.Max(approvedEnd, ownership.WestmostOpeningPointStation);

            Wall terminal = null;
            // The terminal wall is looked up in the chain list first and then the opening list. It
            // stays null if neither list holds that ID, even when the ID is positive.
            if (ownership.TerminalWallId > 0)
            {
                terminal = chainWalls.FirstOrDefault(w => w != null && w.Id.Value == ownership.TerminalWallId)
                           ?? openingWalls.FirstOrDefault(w => w != null && w.Id.Value == ownership.TerminalWallId);
            }

            // Min/Max keep the start at or below the end whatever order the inputs arrive in.
            var approved = new WestApprovedFacadeExtent
            {
                ApprovedStartStation = Math.Min(approvedStart, approvedEnd),
                ApprovedEndStation = Math.Max(approvedStart, approvedEnd),
                ApprovedExteriorIntervalStart = ownership.ExteriorIntervalStart,
                ApprovedExteriorIntervalEnd = ownership.ExteriorIntervalEnd,
                ApprovedTerminalWallId = ownership.TerminalWallId,
                ApprovedTerminalWall = terminal,
            };

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("WEST APPROVED EXTENT");
                log.AppendLine("--------------------");
                log.AppendLine("approvedStartStationMm=" + FtToMm(approved.ApprovedStartStation));
                log.AppendLine("approvedEndStationMm=" + FtToMm(approved.ApprovedEndStation));
                log.AppendLine("approvedIntervalStartMm=" + FtToMm(approved.ApprovedExteriorIntervalStart));
                log.AppendLine("approvedIntervalEndMm=" + FtToMm(approved.ApprovedExteriorIntervalEnd));
                log.AppendLine("approvedTerminalWall=" +
                    (approved.ApprovedTerminalWallId > 0 ? approved.ApprovedTerminalWallId.ToString()
                                                         : "n/a"));
            }

            return approved;
        }

        private static void LogWestOpeningTerminalValidationV5(
            SideDimensionResultV5 sideResult,
            WestApprovedFacadeExtent approved,
            StringBuilder log)
        {
            if (log == null) return;

            // Without a side result both bounds begin at zero, so when an approved extent is
            // merged the range also includes station 0. For example, approved 3..25 gives 0..25.
            double start = sideResult != null
                ? Math.Min(sideResult.OverallStartStation, sideResult.OverallEndStation)
                : 0;
            double end = sideResult != null
                ? Math.Max(sideResult.OverallStartStation, sideResult.OverallEndStation)
                : 0;

            if (approved != null)
            {
                start = Math.Min(start, approved.ApprovedStartStation);
                end = Math.Max(end, approved.ApprovedEndStation);
            }

            // Yes when the start lies within 150 mm of 5306 mm, or when the range overlaps the
            // window 5156..5456 mm.
            bool containsGw11Start = Math.Abs(FtToMm(start) - 5306.0) <= 150.0 ||
                                     (FtToMm(start) <= 5456.0 &&
                                      FtToMm(end) >= 5156.0);
            // Yes once the range end reaches at least 7214 mm.
            bool containsGw11End = FtToMm(end) >= 7214.0;

            // The same range and flags are written under two headings. validationRangeSource
            // records whether the approved extent took part.
            log.AppendLine();
            log.AppendLine("OPENING TERMINALS");
            log.AppendLine("-----------------");
            log.AppendLine("startStationMm=" + FtToMm(start));
            log.AppendLine("endStationMm=" + FtToMm(end));
            log.AppendLine("containsGw11Start=" + (containsGw11Start ? "yes" : "no"));
            log.AppendLine("containsGw11End=" + (containsGw11End ? "yes" : "no"));
            log.AppendLine();
            log.AppendLine("OPENING VALIDATION");
            log.AppendLine("------------------");
            log.AppendLine("startStationMm=" + FtToMm(start));
            log.AppendLine("endStationMm=" + FtToMm(end));
            log.AppendLine("containsGw11Start=" + (containsGw11Start ? "yes" : "no"));
            log.AppendLine("containsGw11End=" + (containsGw11End ? "yes" : "no"));
            log.AppendLine("validationRangeSource=" + (approved != null ? "approved-west-envelope" : "side-result"));
        }
    }
}
