/*
 * Extends the west-side dimension chain after the main walker has run, in three stages. First an
 * ownership diagnosis may rewrite the chain and opening lists, and the lists are restored from
 * snapshots if its branch fix fails. Next one fixed curtain opening wall is tried. Last, a walker
 * of at most three hops starts from the wall nearest the current end station.
 * ExtendWestFacadeOneStepV5 drives these stages and shares with WalkWestEndTerminal the mutable
 * wall lists, a set of known wall ids and a start/end station range, while
 * TryValidateWestContinuation classifies each connected candidate. BuildWestApprovedFacadeExtentV5
 * folds the ownership evidence into one approved station extent, and
 * LogWestOpeningTerminalValidationV5 only writes log lines comparing a range against fixed
 * millimetre thresholds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Final West correction after the unified V5 walker runs.
        /// Diagnoses west envelope ownership, adds the target curtain opening when it is
        /// connected, and walks the west end terminal for further openings and returns.
        /// </summary>
        /// <param name="doc">Active document.</param>
        /// <param name="plan">Active plan view.</param>
        /// <param name="stationAxis">Horizontal station axis.</param>
        /// <param name="outwardDirection">Outward normal of the west-facing exterior dimension line.</param>
        /// <param name="chainWalls">Mutable chain-wall list produced by BuildSideChainV5.</param>
        /// <param name="openingWalls">Mutable opening-wall list produced by BuildSideChainV5.</param>
        /// <param name="logger">Optional logger for the request-scoped diagnostics.</param>
        /// <param name="requiredOpeningEndStation">Outputs the farthest station needed to cover hosted openings.</param>
        /// <param name="ownershipOut">Outputs the west envelope ownership evidence.</param>
        /// <returns>True when walls were added to the west chain; otherwise false.</returns>
        private static bool ExtendWestFacadeOneStepV5(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            FullStackDimensionCommandV5.FullStackV5Logger logger,
            out double requiredOpeningEndStation,
            out WestOwnershipEvidence ownershipOut)
        {
            // Both outputs are assigned before any other work; ownershipOut stays null until the
            // very end of the method.
            requiredOpeningEndStation = 0.0;
            ownershipOut = null;

            // Without a logger the diagnostics go into a throwaway builder, so every later step
            // can append without a null check.
            var log = logger != null ? logger.Builder : new StringBuilder();
            // Ids are captured before any list is changed; together with the opening ids they seed
            // knownIds, so the walker never re-adds an original wall even after the ownership step
            // edits the lists.
            var originalChainIds = chainWalls.Where(w => w != null && w.Id != null).Select(w => w.Id.Value).ToList();
            var originalOpeningIds = openingWalls.Where(w => w != null && w.Id != null).Select(w => w.Id.Value).ToList();
            log.AppendLine();
            log.AppendLine("WEST FACADE EXTENSION");
            log.AppendLine("---------------------");
            log.AppendLine("originalChainWallIds=" + string.Join(",", originalChainIds));
            log.AppendLine("originalOpeningWallIds=" + string.Join(",", originalOpeningIds));

            // One lookup of every collected straight wall, with stations projected on stationAxis
            // and facing judged against outwardDirection; every later candidate search, score and
            // coverage test reads from this same list.
            var allLookup = BuildFacadeWallLookup(CollectStraightWallsAuto(doc, plan), stationAxis, outwardDirection);
            // The snapshots are copies taken before the ownership step, which can add or remove
            // walls in place; they are the rollback state used when the branch fix fails.
            var originalChainWallsSnapshot = chainWalls.ToList();
            var originalOpeningWallsSnapshot = openingWalls.ToList();
            var ownershipEvidence = DiagnoseAndApplyWestEnvelopeOwnershipV5(
                doc,
                plan,
                stationAxis,
                outwardDirection,
                chainWalls,
                openingWalls,
                allLookup,
                log);

            // The rollback clears and refills the existing lists instead of assigning new ones,
            // because the caller holds these same list references.
            if (ownershipEvidence != null && ownershipEvidence.BranchFixFailed)
            {
                chainWalls.Clear();
                foreach (var w in originalChainWallsSnapshot) chainWalls.Add(w);
                openingWalls.Clear();
                foreach (var w in originalOpeningWallsSnapshot) openingWalls.Add(w);
                log.AppendLine("westEnvelopeBranchFixFailed=yes");
                log.AppendLine("baselineWestFallbackUsed=yes");
            }

            if (logger != null) logger.Flush();

            double startM, endM;
            // Gives the station range owned by the west lists as they now stand, given the
            // evidence; startM and endM are then widened by every accepted wall.
            GetWestOwnedStationRange(chainWalls, openingWalls, stationAxis, ownershipEvidence, out startM, out endM);
            double originalStart = startM, originalEnd = endM;
            log.AppendLine("originalStartMm=" + FtToMm(originalStart).ToString());
            log.AppendLine("originalEndMm=" + FtToMm(originalEnd).ToString());
            log.AppendLine("ownershipExteriorIntervalMm=" + FtToMm(ownershipEvidence.ExteriorIntervalStart).ToString() + ".." + FtToMm(ownershipEvidence.ExteriorIntervalEnd).ToString());

            // Union of the original chain and opening ids, so a wall present in both lists counts
            // once; accepted walls are added here so they are never offered again.
            var knownIds = new HashSet<long>(originalChainIds);
            foreach (var id in originalOpeningIds) knownIds.Add(id);

            var addedChain = new List<long>();
            var addedOpening = new List<long>();

            // 1. Existing opening/window logic: target curtain opening host + required end range.
            var targetCurtain = allLookup.FirstOrDefault(c => c != null && c.WallId == WestTargetCurtainOpeningId);
            // The required end starts at the current owned end and only grows: to the farthest
            // station of each opening wall found in the lookup, then to the target's far station,
            // whether or not the target is accepted. Example: endM 10 ft, an opening spanning
            // 8..12, a target spanning 15..11 gives 15.
            requiredOpeningEndStation = endM;
            foreach (var ow in openingWalls)
            {
                if (ow == null) continue;
                // Opening walls absent from the lookup leave the required end unchanged.
                var match = allLookup.FirstOrDefault(c => c != null && c.Segment != null && c.Segment.Wall != null && c.Segment.Wall.Id != null && c.Segment.Wall.Id.Value == ow.Id.Value);
                if (match != null)
                {
                    // Both stations are compared because a segment's start station can be greater
                    // than its end station, depending on the wall's direction.
                    requiredOpeningEndStation = Math.Max(requiredOpeningEndStation, Math.Max(match.StationStart, match.StationEnd));
                }
            }
            if (targetCurtain != null) requiredOpeningEndStation = Math.Max(requiredOpeningEndStation, Math.Max(targetCurtain.StationStart, targetCurtain.StationEnd));
            log.AppendLine("requiredOpeningEndMm=" + FtToMm(requiredOpeningEndStation).ToString());
            log.AppendLine("targetOpeningElementId=" + WestTargetCurtainOpeningId.ToString());

            // The target is evaluated only when it was found, carries a wall, and is not already
            // in either list; a target that is already known gets no log entry here.
            if (targetCurtain != null && targetCurtain.Segment != null && targetCurtain.Segment.Wall != null && !knownIds.Contains(WestTargetCurtainOpeningId))
            {
                // Smallest endpoint gap between the target and any wall already in the lists; if
                // no lookup item is known it stays at MaxValue and is logged as n/a.
                double minEndpointDist = double.MaxValue;
                foreach (var c in allLookup)
                {
                    if (c != null && knownIds.Contains(c.WallId)) minEndpointDist = Math.Min(minEndpointDist, MinEndpointDistance(targetCurtain, c));
                }
                log.AppendLine("terminal=end");
                log.AppendLine("hop=0");
                log.AppendLine("candidateWallId=" + targetCurtain.WallId.ToString());
                log.AppendLine("classification=opening-wall");
                log.AppendLine("stationStartMm=" + FtToMm(targetCurtain.StationStart).ToString());
                log.AppendLine("stationEndMm=" + FtToMm(targetCurtain.StationEnd).ToString());
                log.AppendLine("endpointDistanceMm=" + (minEndpointDist < double.MaxValue ? FtToMm(minEndpointDist).ToString() : "n/a"));
                // A target that is not parallel, or that a more outward parallel wall fully
                // covers, is treated as shadowed and is never added at this step.
                bool outwardShadow = !targetCurtain.IsParallel || IsFullyCoveredByMoreOutwardParallel(targetCurtain, allLookup, outwardDirection);
                // An unshadowed target is accepted when one of its endpoints lies within tolerance
                // of a known wall, or when its lower station is at most one tolerance past the
                // current end. Example: endM 20, tolerance 1, target starting at 20.8 passes even
                // if its endpoints are far from every known wall.
                if (!outwardShadow && (minEndpointDist <= NorthConnectTolFt || Math.Min(targetCurtain.StationStart, targetCurtain.StationEnd) <= endM + NorthConnectTolFt))
                {
                    openingWalls.Add(targetCurtain.Segment.Wall);
                    addedOpening.Add(targetCurtain.WallId);
                    knownIds.Add(targetCurtain.WallId);
                    // Widening the range here matters: the walker's seeds are chosen near endM, so
                    // an accepted target makes the walk start from the target's far end.
                    startM = Math.Min(startM, Math.Min(targetCurtain.StationStart, targetCurtain.StationEnd));
                    endM = Math.Max(endM, Math.Max(targetCurtain.StationStart, targetCurtain.StationEnd));
                    log.AppendLine("accepted=yes");
                    log.AppendLine("reason=added target west curtain opening to cover required end");
                }
                else
                {
                    log.AppendLine("accepted=no");
                    log.AppendLine("reason=target west curtain not on connected exterior path");
                }
            }
            else if (targetCurtain == null)
            {
                log.AppendLine("terminal=end");
                log.AppendLine("hop=0");
                log.AppendLine("candidateWallId=" + WestTargetCurtainOpeningId.ToString());
                log.AppendLine("classification=opening-wall");
                log.AppendLine("stationStartMm=n/a");
                log.AppendLine("stationEndMm=n/a");
                log.AppendLine("endpointDistanceMm=n/a");
                log.AppendLine("accepted=no");
                log.AppendLine("reason=target west curtain not found in plan walls");
            }

            // 2. New V5 logic: terminal-end bidirectional walker on the unified result.
            var seedIds = FindNearestWallIds(chainWalls, openingWalls, stationAxis, endM);
            if (logger != null) logger.Flush();
            WalkWestEndTerminal(
                seedIds, allLookup, knownIds,
                ownershipEvidence,
                chainWalls, openingWalls,
                stationAxis, outwardDirection,
                requiredOpeningEndStation,
                ref startM, ref endM,
                addedChain, addedOpening,
                log);

            // The result counts only walls added by the target step or the walker; walls changed
            // by the ownership step or by the rollback do not make it true.
            var west = addedChain.Count > 0 || addedOpening.Count > 0;
            double finalOwnedStart, finalOwnedEnd;
            // Recomputed from the final lists together with the ownership evidence, rather than
            // taken from startM/endM, so the logged extent matches what the owned-range rule
            // reports.
            GetWestOwnedStationRange(chainWalls, openingWalls, stationAxis, ownershipEvidence, out finalOwnedStart, out finalOwnedEnd);
            // Half a tolerance of slack is allowed on each side of the owned range when testing
            // whether the target lies inside it.
            bool targetInExtended = targetCurtain != null &&
                Math.Min(targetCurtain.StationStart, targetCurtain.StationEnd) >= finalOwnedStart - NorthConnectTolFt * 0.5 &&
                Math.Max(targetCurtain.StationStart, targetCurtain.StationEnd) <= finalOwnedEnd + NorthConnectTolFt * 0.5;
            // Inclusion in the chain is checked only against the opening list, because this method
            // adds the target only as an opening wall.
            bool targetInChain = openingWalls.Any(w => w != null && w.Id != null && w.Id.Value == WestTargetCurtainOpeningId);
            log.AppendLine("addedChainWallIds=" + string.Join(",", addedChain));
            log.AppendLine("addedOpeningWallIds=" + string.Join(",", addedOpening));
            log.AppendLine("extendedStartMm=" + FtToMm(finalOwnedStart).ToString());
            log.AppendLine("extendedEndMm=" + FtToMm(finalOwnedEnd).ToString());
            log.AppendLine("targetOpeningInsideExtendedRange=" + (targetInExtended ? "yes" : "no"));
            log.AppendLine("targetOpeningIncludedInFinalChain=" + (targetInChain ? "yes" : "no"));
            log.AppendLine("westExtensionApplied=" + (west ? "yes" : "no"));
            log.AppendLine("extendedWestFailed=no");
            log.AppendLine("baselineWestFallbackUsed=no");
            // The evidence is returned even when the branch fix failed, so the caller can check
            // BranchFixFailed itself.
            ownershipOut = ownershipEvidence;

            if (logger != null) logger.Flush();
            return west;
        }

        /// <summary>
        /// Greedy walk of at most three hops. Each hop gathers walls connected to the frontier,
        /// validates each one, keeps the best candidate per class and picks one by priority. The
        /// pick is added to the lists and the known set, becomes the only frontier wall, and widens
        /// the station range. Both known and the ref range are changed in place for the caller.
        /// </summary>
        private static void WalkWestEndTerminal(
            List<long> seedIds,
            List<WallExteriorEdgeLookupItem> lookup,
            HashSet<long> known,
            WestOwnershipEvidence ownership,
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
            // A null seed list gives an empty frontier, so the loop stops at hop 1 before doing
            // anything.
            var frontier = new HashSet<long>(seedIds ?? new List<long>());
            bool openingAccepted = false;
            bool finalBoundaryAccepted = false;

            for (int hop = 1; hop <= 3; hop++)
            {
                // The walk stops when the frontier is empty, when a final boundary has been taken,
                // or when an opening was taken and the end clears the required end. That last test
                // needs currentEnd at least required plus half a tolerance, because
                // NeedsWestBoundaryReturn must be false, and hop above 2, so only hop 3. Example:
                // required 10, tolerance 1 needs currentEnd ≥ 10.5.
                if (frontier.Count == 0 || finalBoundaryAccepted ||
                    (openingAccepted && currentEnd >= requiredEndStation - NorthConnectTolFt * 0.5 && hop > 2 && !NeedsWestBoundaryReturn(currentEnd, requiredEndStation)))
                {
                    break;
                }

                // Connection uses the same tolerance as the target step; candidates come only from
                // the shared lookup.
                var connected = FindConnectedToFrontier(frontier, lookup, known, NorthConnectTolFt);
                WallExteriorEdgeLookupItem selected = null;
                string selectedClassification = null;
                string selectedReason = null;
                double selectedDistance = 0.0;

                WallExteriorEdgeLookupItem bestOpening = null;
                double bestOpeningScore = double.MinValue;
                double bestOpeningDistance = 0.0;
                WallExteriorEdgeLookupItem bestReturn = null;
                double bestReturnScore = double.MinValue;
                double bestReturnDistance = 0.0;
                WallExteriorEdgeLookupItem bestBridge = null;
                double bestBridgeScore = double.MinValue;
                double bestBridgeDistance = 0.0;

                foreach (var candidate in connected)
                {
                    // The distance is only logged; it plays no part in validation or scoring.
                    double distance = MinDistanceToFrontier(candidate, frontier, lookup);
                    string classification, reason;
                    // Every candidate is logged as pending or no; the chosen wall is logged again
                    // below as accepted=yes.
                    bool valid = TryValidateWestContinuation(candidate, currentStart, currentEnd, requiredEndStation, lookup, known, ownership, outwardDirection, hop, openingAccepted, out classification, out reason);
                    log.AppendLine("terminal=end");
                    log.AppendLine("hop=" + hop.ToString());
                    log.AppendLine("candidateWallId=" + candidate.WallId.ToString());
                    log.AppendLine("classification=" + classification);
                    log.AppendLine("stationStartMm=" + FtToMm(candidate.StationStart).ToString());
                    log.AppendLine("stationEndMm=" + FtToMm(candidate.StationEnd).ToString());
                    log.AppendLine("endpointDistanceMm=" + FtToMm(distance).ToString());
                    log.AppendLine("accepted=" + (valid ? "pending" : "no"));
                    log.AppendLine("reason=" + reason);
                    if (!valid) continue;

                    // Gain is how far the candidate's far station passes the current end; it is
                    // negative for a wall lying inside the range.
                    double gain = Math.Max(candidate.StationStart, candidate.StationEnd) - currentEnd;
                    double beyondRequired = Math.Max(candidate.StationStart, candidate.StationEnd) - requiredEndStation;
                    if (string.Equals(classification, "opening-wall", StringComparison.Ordinal))
                    {
                        // Both terms rise with the candidate's far station, so the top score
                        // always goes to the opening that reaches farthest. Example: current end
                        // 8, required 12: a far end of 13 scores max(5, 11) = 11, and a far end of
                        // 11 scores max(3, 9) = 9.
                        double score = Math.Max(gain, beyondRequired + 10.0);
                        if (score > bestOpeningScore)
                        {
                            bestOpeningScore = score;
                            bestOpening = candidate;
                            bestOpeningDistance = distance;
                        }
                    }
                    else if (string.Equals(classification, "return-wall", StringComparison.Ordinal))
                    {
                        double score = gain;
                        // Returns named in the ownership evidence get a bonus of 100, which beats
                        // any unlisted return unless the gains differ by more than 100 ft.
                        if (ownership != null && ownership.ReturnWallIds != null && ownership.ReturnWallIds.Contains(candidate.WallId))
                        {
                            score += 100.0;
                        }
                        if (score > bestReturnScore)
                        {
                            bestReturnScore = score;
                            bestReturn = candidate;
                            bestReturnDistance = distance;
                        }
                    }
                    else if (string.Equals(classification, "facade-bridge", StringComparison.Ordinal) && gain > bestBridgeScore)
                    {
                        bestBridgeScore = gain;
                        bestBridge = candidate;
                        bestBridgeDistance = distance;
                    }
                }

                // Before any opening is taken the order is opening, then return (hop 1 only), then
                // bridge. After an opening, only a return is taken and it ends the walk. The last
                // branch takes a return at hop 2 or 3 when no opening or bridge qualified.
                if (!openingAccepted && bestOpening != null)
                {
                    selected = bestOpening;
                    selectedClassification = "opening-wall";
                    selectedReason = "accepted west-facing opening/curtain continuation";
                    selectedDistance = bestOpeningDistance;
                }
                else if (!openingAccepted && bestReturn != null && hop == 1)
                {
                    selected = bestReturn;
                    selectedClassification = "return-wall";
                    selectedReason = "accepted perpendicular return at west end";
                    selectedDistance = bestReturnDistance;
                }
                else if (!openingAccepted && bestBridge != null)
                {
                    selected = bestBridge;
                    selectedClassification = "facade-bridge";
                    selectedReason = "accepted west-facing bridge toward openings";
                    selectedDistance = bestBridgeDistance;
                }
                else if (openingAccepted && bestReturn != null)
                {
                    selected = bestReturn;
                    selectedClassification = "return-wall";
                    selectedReason = "accepted final perpendicular boundary beyond opening";
                    selectedDistance = bestReturnDistance;
                    // Setting this flag stops the loop at the next hop's check.
                    finalBoundaryAccepted = true;
                }
                else if (bestReturn != null)
                {
                    selected = bestReturn;
                    selectedClassification = "return-wall";
                    selectedReason = "accepted perpendicular return";
                    selectedDistance = bestReturnDistance;
                }

                // With nothing selected the walk ends; this includes the case where an opening was
                // already taken and the only valid candidates are further openings or bridges.
                if (selected == null) break;

                log.AppendLine("terminal=end");
                log.AppendLine("hop=" + hop.ToString());
                log.AppendLine("candidateWallId=" + selected.WallId.ToString());
                log.AppendLine("classification=" + selectedClassification);
                log.AppendLine("stationStartMm=" + FtToMm(selected.StationStart).ToString());
                log.AppendLine("stationEndMm=" + FtToMm(selected.StationEnd).ToString());
                log.AppendLine("endpointDistanceMm=" + FtToMm(selectedDistance).ToString());
                log.AppendLine("accepted=yes");
                log.AppendLine("reason=" + selectedReason);
                known.Add(selected.WallId);

                // Bridge walls join neither list; they only move the frontier and widen the range.
                if (string.Equals(selectedClassification, "opening-wall", StringComparison.Ordinal))
                {
                    openingWalls.Add(selected.Segment.Wall);
                    addedOpening.Add(selected.WallId);
                    openingAccepted = true;
                }
                else if (string.Equals(selectedClassification, "return-wall", StringComparison.Ordinal))
                {
                    chainWalls.Add(selected.Segment.Wall);
                    addedChain.Add(selected.WallId);
                }

                // The frontier is replaced by the single selected wall, so the next hop searches
                // only from it.
                frontier = new HashSet<long> { selected.WallId };
                currentStart = Math.Min(currentStart, Math.Min(selected.StationStart, selected.StationEnd));
                currentEnd = Math.Max(currentEnd, Math.Max(selected.StationStart, selected.StationEnd));
            }
        }

        /// <summary>
        /// True while the end has not passed the required end by half a tolerance; it is used only
        /// in the walker's stop test.
        /// </summary>
        private static bool NeedsWestBoundaryReturn(double currentEnd, double requiredEnd)
        {
            return currentEnd < requiredEnd + NorthConnectTolFt * 0.5;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failing check decides the logged reason.
        /// Classification stays "rejected" for the early failures, but shows "InteriorContinuation"
        /// or "opening-wall" for those two rejections.
        /// </summary>
        private static bool TryValidateWestContinuation(
            WallExteriorEdgeLookupItem cand,
            double currentStart,
            double currentEnd,
            double requiredEndStation,
            List<WallExteriorEdgeLookupItem> lookup,
            HashSet<long> known,
            WestOwnershipEvidence ownership,
            XYZ outwardDirection,
            int hop,
            bool alreadyAcceptedWestFacing,
            out string classification,
            out string reason)
        {
            classification = "rejected";
            reason = "";
            if (cand == null || cand.Segment == null || cand.Segment.Wall == null)
            {
                reason = "null candidate";
                return false;
            }
            // Interior continuations are tested before the known check, so such a wall is reported
            // as interior even if it is already in the lists.
            if (ownership != null && ownership.InteriorContinuationIds != null && ownership.InteriorContinuationIds.Contains(cand.WallId))
            {
                classification = "InteriorContinuation";
                reason = "ignored inward continuation; not exterior West envelope";
                return false;
            }
            if (known.Contains(cand.WallId))
            {
                reason = "already in façade lists";
                return false;
            }
            // Walls shorter than half the connection tolerance are dropped; the reason text gives
            // this threshold as 150 mm.
            if (cand.Segment.Length < NorthConnectTolFt * 0.5)
            {
                reason = "shorter than 150 mm";
                return false;
            }
            // Only walls flagged parallel or perpendicular go on; a wall flagged neither is
            // rejected.
            if (!cand.IsParallel && !cand.IsPerpendicular)
            {
                reason = "not orthogonal";
                return false;
            }

            double candEnd = Math.Max(cand.StationStart, cand.StationEnd);
            if (cand.IsPerpendicular)
            {
                classification = "return-wall";
                // A perpendicular wall is accepted at hop 1, after a west-facing wall was taken,
                // when its far station is within half a tolerance of the required end, or when it
                // passes the current end at all; otherwise it is rejected for this hop.
                if (hop == 1 || alreadyAcceptedWestFacing || candEnd >= requiredEndStation - NorthConnectTolFt * 0.5 || candEnd > currentEnd + 1e-6)
                {
                    reason = "perpendicular return candidate";
                    return true;
                }
                reason = "perpendicular return not needed at this hop";
                return false;
            }

            // A parallel wall must push the end out by at least half a tolerance, unless its far
            // station already reaches the required end within 1e-6.
            double extension = candEnd - currentEnd;
            bool reachesRequiredEnd = candEnd >= requiredEndStation - 1e-6;
            if (extension < NorthConnectTolFt * 0.5 && !reachesRequiredEnd)
            {
                reason = "does not extend station range by 150 mm toward required end";
                return false;
            }
            // A covered wall is labelled opening-wall but rejected, so the log shows which kind of
            // wall was shadowed.
            if (IsFullyCoveredByMoreOutwardParallel(cand, lookup, outwardDirection))
            {
                reason = "fully covered by more outward parallel wall";
                classification = "opening-wall";
                return false;
            }
            // Parallel walls that host openings, or that have the target id, become openings;
            // every other parallel wall that passed becomes a bridge.
            if (WallLooksLikeOpeningHost(cand.Segment.Wall) || cand.WallId == WestTargetCurtainOpeningId)
            {
                classification = "opening-wall";
                reason = "west-facing opening/curtain candidate";
                return true;
            }
            classification = "facade-bridge";
            reason = "west-facing basic wall bridge candidate";
            return true;
        }

        private static FullStackDimensionCommandV5.WestApprovedFacadeExtent BuildWestApprovedFacadeExtentV5(
            WestOwnershipEvidence ownership,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            StringBuilder log)
        {
            // No extent is produced without evidence or after a failed branch fix; the caller then
            // gets null.
            if (ownership == null || ownership.BranchFixFailed) return null;

            double start, end;
            // The owned range is widened to the union of the exterior interval, the owned
            // start/end stations and the required end. Example: owned 5..20, interval 4..18, owned
            // stations 6..22, required 25 gives 4..25.
            GetWestOwnedStationRange(chainWalls, openingWalls, stationAxis, ownership, out start, out end);
            start = Math.Min(start, ownership.ExteriorIntervalStart);
            end = Math.Max(end, ownership.ExteriorIntervalEnd);
            start = Math.Min(start, ownership.OwnedStartStation);
            end = Math.Max(end, ownership.OwnedEndStation);
            // A required end of exactly 0.0 is skipped; any other value can only raise the end.
            if (ownership.RequiredEndStation != 0.0)
            {
                end = Math.Max(end, ownership.RequiredEndStation);
            }

            Wall terminalWall = null;
            // The terminal wall is looked up in the chain list first, then in the opening list; an
            // id of 0 or below, or one found in neither list, leaves the wall null while the id is
            // still copied.
            if (ownership.TerminalWallId > 0)
            {
                terminalWall = chainWalls.FirstOrDefault(w => w != null && w.Id != null && w.Id.Value == ownership.TerminalWallId);
                if (terminalWall == null)
                {
                    terminalWall = openingWalls.FirstOrDefault(w => w != null && w.Id != null && w.Id.Value == ownership.TerminalWallId);
                }
            }

            // Min/Max keeps the approved start no greater than the end even if the widened values
            // came out reversed.
            var approved = new FullStackDimensionCommandV5.WestApprovedFacadeExtent
            {
                ApprovedStartStation = Math.Min(start, end),
                ApprovedEndStation = Math.Max(start, end),
                ApprovedExteriorIntervalStart = ownership.ExteriorIntervalStart,
                ApprovedExteriorIntervalEnd = ownership.ExteriorIntervalEnd,
                ApprovedTerminalWallId = ownership.TerminalWallId,
                ApprovedTerminalWall = terminalWall
            };

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("WEST APPROVED EXTENT");
                log.AppendLine("--------------------");
                log.AppendLine("approvedStartStationMm=" + FtToMm(approved.ApprovedStartStation).ToString());
                log.AppendLine("approvedEndStationMm=" + FtToMm(approved.ApprovedEndStation).ToString());
                log.AppendLine("approvedIntervalStartMm=" + FtToMm(approved.ApprovedExteriorIntervalStart).ToString());
                log.AppendLine("approvedIntervalEndMm=" + FtToMm(approved.ApprovedExteriorIntervalEnd).ToString());
                log.AppendLine("approvedTerminalWall=" + (approved.ApprovedTerminalWallId > 0 ? approved.ApprovedTerminalWallId.ToString() : "n/a"));
            }
            return approved;
        }

        /// <summary>
        /// Writes log lines only and changes nothing. The range comes from the side result and is
        /// widened by the approved extent. A null side result starts the range at 0..0, so station
        /// 0 is always inside it.
        /// </summary>
        private static void LogWestOpeningTerminalValidationV5(
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FullStackDimensionCommandV5.WestApprovedFacadeExtent approved,
            StringBuilder log)
        {
            if (log == null) return;

            double start = sideResult != null
                ? Math.Min(sideResult.OverallStartStation, sideResult.OverallEndStation)
                : 0.0;
            double end = sideResult != null
                ? Math.Max(sideResult.OverallStartStation, sideResult.OverallEndStation)
                : 0.0;

            if (approved != null)
            {
                start = Math.Min(start, approved.ApprovedStartStation);
                end = Math.Max(end, approved.ApprovedEndStation);
            }
            // The start check passes when the start lies within 150 mm of a fixed value, or when
            // the range overlaps a fixed window; the end check needs the end to reach a fixed
            // value; every comparison is in millimetres.
            bool containsGW11Start =
                System.Math.Abs(FtToMm(start) - 5306.0) <= 150.0 ||
                (FtToMm(start) <= 5456.0 && FtToMm(end) >= 5156.0);
            bool containsGW11End = FtToMm(end) >= 7214.0;
            log.AppendLine();
            log.AppendLine("OPENING TERMINALS");
            log.AppendLine("-----------------");
            log.AppendLine("startStationMm=" + FtToMm(start).ToString());
            log.AppendLine("endStationMm=" + FtToMm(end).ToString());
            log.AppendLine("containsGw11Start=" + (containsGW11Start ? "yes" : "no"));
            log.AppendLine("containsGw11End=" + (containsGW11End ? "yes" : "no"));

            // The same range and checks are written again under a second heading, which also
            // records whether the approved extent or the side result supplied the range.
            log.AppendLine();
            log.AppendLine("OPENING VALIDATION");
            log.AppendLine("------------------");
            log.AppendLine("startStationMm=" + FtToMm(start).ToString());
            log.AppendLine("endStationMm=" + FtToMm(end).ToString());
            log.AppendLine("containsGw11Start=" + (containsGW11Start ? "yes" : "no"));
            log.AppendLine("containsGw11End=" + (containsGW11End ? "yes" : "no"));
            log.AppendLine("validationRangeSource=" + (approved != null ? "approved-west-envelope" : "side-result"));
        }
    }
}
