/*
 * Decides which openings on one facade side count as recessed exterior openings, writes a
 * plain-text audit of each decision, and builds the wall list that feeds the stable wall-chain
 * stage. The first-hit exterior depth and its wall ids come from the station windows or the
 * straight-wall lookup. EvaluateRecessReturnTopologyAuto then uses that depth and that id set to
 * judge whether an opening's host wall reaches the outer face through perpendicular return walls.
 * EnforceFullyHiddenOneStepRecessMouthInvariant runs over the side's opening authority before
 * reference assembly and strips acceptance from fully hidden one-step recesses that lack a mouth.
 * The wall-input routine narrows straight walls to reference walls connected to the visible facade
 * and fails when fewer than two remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WPFColor = System.Windows.Media.Color;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        #region Fully hidden / recessed opening perpendicular classifier fix

        /// <summary>
        /// Returns how many openings were rejected, or 0 with nothing logged when the side or its
        /// authority list is null. Only openings that are perpendicular, fully hidden and one step
        /// inward of the first hit are examined. Openings with a mouth are left unchanged and only
        /// logged. Openings without one lose their acceptance.
        /// </summary>
        private static int EnforceFullyHiddenOneStepRecessMouthInvariant(SideVisibility visibility, StringBuilder log)
        {
            int rejected = 0;
            if (visibility == null || visibility.OpeningAuthority == null)
                return 0;

            for (int i = 0; i < visibility.OpeningAuthority.Count; i++)
            {
                OpeningVisibility ov = visibility.OpeningAuthority[i];
                if (ov == null)
                    continue;

                // The class is checked on the enum, but visibility is checked by comparing the
                // Visibility string with the enum member's name. Both string tests are ordinal and
                // case-sensitive, so a differently cased value never matches.
                bool isPerp = ov.OpeningClass == OpeningAxisClass.Perpendicular;
                bool fullyHidden = string.Equals(ov.Visibility, OpeningAxisClass.FullyHidden.ToString(), StringComparison.Ordinal);
                bool oneStepRecessed = string.Equals(ov.FirstHitRelation, "inwardOfFirstHitWithinOneStep", StringComparison.Ordinal);

                if (!isPerp || !fullyHidden || !oneStepRecessed)
                    continue;

                // A mouth exists when the flag is already set, or when at least one return wall
                // was found and those returns touch the exterior envelope. Example: flag false,
                // returns [12], touches true gives a mouth. Flag false, empty returns, touches
                // true gives none.
                bool hasMouth = ov.ExteriorRecessMouth ||
                                (ov.ReturnConnectionIds != null && ov.ReturnConnectionIds.Count > 0 && ov.ReturnTouchesExteriorEnvelope);

                // The accepting branch mutates nothing. The logged set membership reflects
                // whatever an earlier stage left in AcceptedOpeningIds.
                if (hasMouth)
                {
                    if (log != null)
                    {
                        log.AppendLine();
                        log.AppendLine("ONE STEP RECESSED ACCEPTANCE GATE");
                        log.AppendLine("---------------------------------");
                        log.AppendLine("Side=" + visibility.SideName);
                        log.AppendLine("OpeningId=" + ov.OpeningId.ToString());
                        log.AppendLine("OpeningType=" + ov.OpeningType);
                        log.AppendLine("HostWallId=" + ov.HostWallId.ToString());
                        log.AppendLine("OriginalVisibility=" + ov.Visibility);
                        log.AppendLine("ReturnConnectionIds=" +
                                (ov.ReturnConnectionIds != null
                                    ? string.Join(",", ov.ReturnConnectionIds)
                                    : ""));
                        log.AppendLine("ReturnTouchesExteriorEnvelope=" + (ov.ReturnTouchesExteriorEnvelope ? "yes" : "no"));
                        log.AppendLine("ConnectedToExteriorComponent=" + (ov.ConnectedToExteriorComponent ? "yes" : "no"));
                        log.AppendLine("OccluderIsFirstHitExteriorEdge=" + (ov.OccluderIsFirstHitExteriorEdge ? "yes" : "no"));
                        log.AppendLine("HasExteriorRecessMouth=yes");
                        log.AppendLine("AcceptedAfterRecessMouthGate=yes");
                        log.AppendLine("AddedToAcceptedOpeningIdSet=" +
                                (visibility.AcceptedOpeningIds != null && visibility.AcceptedOpeningIds.Contains(ov.OpeningId) ? "yes" : "no"));
                        log.AppendLine("AddedToFinalReferenceArray=pending");
                        log.AppendLine("FinalRejectionReason=");
                        log.AppendLine("InvariantStage=preReferenceAssembly");
                    }
                }
                else
                {
                    // Enforce no-mouth invariant: purge fallback acceptance.
                    ov.OpeningClass = OpeningAxisClass.FullyHidden;
                    ov.Accepted = false;
                    ov.AcceptedRelationOccurrence = false;
                    ov.ExteriorRecessMouth = false;
                    ov.FinalRejectionReason = "fullyHiddenWithoutExteriorRecessMouth";

                    // The removal is attempted whether or not the id is present, so after this
                    // line the id is out of the accepted set either way.
                    if (visibility.AcceptedOpeningIds != null)
                        visibility.AcceptedOpeningIds.Remove(ov.OpeningId);

                    rejected++;

                    if (log != null)
                    {
                        log.AppendLine();
                        log.AppendLine("ONE STEP RECESSED ACCEPTANCE GATE");
                        log.AppendLine("---------------------------------");
                        log.AppendLine("Side=" + visibility.SideName);
                        log.AppendLine("OpeningId=" + ov.OpeningId.ToString());
                        log.AppendLine("OpeningType=" + ov.OpeningType);
                        log.AppendLine("HostWallId=" + ov.HostWallId.ToString());
                        log.AppendLine("OriginalVisibility=" + ov.Visibility);
                        log.AppendLine("ReturnConnectionIds=" +
                                (ov.ReturnConnectionIds != null
                                    ? string.Join(",", ov.ReturnConnectionIds)
                                    : ""));
                        log.AppendLine("ReturnTouchesExteriorEnvelope=" + (ov.ReturnTouchesExteriorEnvelope ? "yes" : "no"));
                        log.AppendLine("ConnectedToExteriorComponent=" + (ov.ConnectedToExteriorComponent ? "yes" : "no"));
                        log.AppendLine("OccluderIsFirstHitExteriorEdge=" + (ov.OccluderIsFirstHitExteriorEdge ? "yes" : "no"));
                        log.AppendLine("HasExteriorRecessMouth=no");
                        log.AppendLine("AcceptedAfterRecessMouthGate=no");
                        log.AppendLine("AddedToAcceptedOpeningIdSet=no");
                        log.AppendLine("AddedToFinalReferenceArray=no");
                        log.AppendLine("FinalRejectionReason=fullyHiddenWithoutExteriorRecessMouth");
                        log.AppendLine("InvariantStage=preReferenceAssembly");
                    }
                }
            }

            // The total is written even when it is zero, so every logged run ends with a count
            // line.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("FullyHiddenOneStepRecessMouthInvariantRejectedCount=" + rejected.ToString());
            }

            return rejected;
        }

        /// <summary>
        /// Writes the acceptance-gate record for an opening evaluated in the mutating acceptance
        /// branch, reading its values from the audit rather than from the opening. Nothing is
        /// written when the log or the audit is null. The stage label separates these records from
        /// the ones the invariant pass writes.
        /// </summary>
        private static void LogOneStepRecessedAcceptanceGate(
            StringBuilder log,
            SideProofWallInput side,
            RecessedExteriorOpeningAudit audit,
            OpeningVisibility ov,
            bool accepted)
        {
            if (log == null || audit == null)
                return;

            // The set-membership line reads yes only when the gate accepted and the opening object
            // exists and is itself marked Accepted. Example: accepted true with ov.Accepted false
            // gives no.
            bool addedToAcceptedIds = accepted && ov != null && ov.Accepted;

            log.AppendLine();
            log.AppendLine("ONE STEP RECESSED ACCEPTANCE GATE");
            log.AppendLine("---------------------------------");
            // The audit's side name wins. The side input's name is used only when the audit has
            // none, and an empty string is used when both are missing.
            log.AppendLine("Side=" + (audit.SideName ?? (side != null ? side.SideName : "")));
            log.AppendLine("OpeningId=" + audit.OpeningElementId.ToString());
            log.AppendLine("OpeningType=" + audit.OpeningType);
            log.AppendLine("HostWallId=" + audit.HostWallId.ToString());
            log.AppendLine("OriginalVisibility=" + audit.OriginalVisibility);
            log.AppendLine("RecessDepthMm=" + audit.RecessDepthMm.ToString("0.###"));
            log.AppendLine("ReturnConnectionIds=" + audit.ReturnConnectionIds);
            log.AppendLine("ReturnTouchesExteriorEnvelope=" + (audit.ReturnTouchesExteriorEnvelope ? "yes" : "no"));
            log.AppendLine("ConnectedToExteriorComponent=" + (audit.ConnectedToExteriorComponent ? "yes" : "no"));
            log.AppendLine("OccluderIsFirstHitExteriorEdge=" + (audit.OccluderIsFirstHitExteriorEdge ? "yes" : "no"));
            log.AppendLine("HasExteriorRecessMouth=" + (audit.HasExteriorRecessMouth ? "yes" : "no"));
            log.AppendLine("AcceptedAfterRecessMouthGate=" + (accepted ? "yes" : "no"));
            log.AppendLine("AddedToAcceptedOpeningIdSet=" + (addedToAcceptedIds ? "yes" : "no"));
            // Accepted openings are not yet in the reference array at this point, so they are
            // logged as pending. Rejected ones are logged as no, together with the audit's
            // rejection reason or an empty string.
            log.AppendLine("AddedToFinalReferenceArray=" + (accepted ? "pending" : "no"));
            log.AppendLine("FinalRejectionReason=" + (accepted ? "" : (audit.RejectionReason ?? "")));
            log.AppendLine("InvariantStage=mutatingAcceptanceBranch");
        }

        /// <summary>
        /// Finds the outward depth of the first exterior face seen from this side and the straight
        /// walls lying on it. Visible or partially visible station windows are preferred. Without
        /// them, the outermost straight wall in the lookup sets the depth. With neither, the depth
        /// is 0 and the id set is empty.
        /// </summary>
        private static void ComputeFirstHitExteriorEnvelopeAuto(
            SideVisibility visibility,
            List<ExteriorClassWall> lookup,
            XYZ outwardDirection,
            out double firstHitDepth,
            out HashSet<long> firstHitWallIds)
        {
            // Negative infinity works as a "nothing found yet" marker, so any real depth replaces
            // it in the max scans below.
            firstHitDepth = double.NegativeInfinity;
            firstHitWallIds = new HashSet<long>();

            if (visibility == null)
                return;

            if (visibility.StationWindows != null)
            {
                for (int i = 0; i < visibility.StationWindows.Count; i++)
                {
                    StationWindow sw = visibility.StationWindows[i];
                    if (sw == null)
                        continue;

                    // Hidden windows are ignored. The deepest window that can be seen defines the
                    // first hit.
                    if (sw.State == EdgeVisibility.Visible || sw.State == EdgeVisibility.PartiallyVisible)
                    {
                        if (sw.OutwardDepth > firstHitDepth)
                            firstHitDepth = sw.OutwardDepth;
                    }
                }
            }

            // The two branches exclude each other. This one runs only when a window supplied the
            // depth, and it collects the walls within SideDepthTolFt of that depth. With a null
            // lookup, the depth stays but the id set stays empty.
            if (!double.IsNegativeInfinity(firstHitDepth) && lookup != null)
            {
                for (int i = 0; i < lookup.Count; i++)
                {
                    ExteriorClassWall w = lookup[i];
                    if (w == null || !w.IsStraight)
                        continue;

                    if (Math.Abs(w.OutwardOffsetFeet - firstHitDepth) <= SideDepthTolFt)
                        firstHitWallIds.Add(w.Id);
                }
            }

            // Fallback when no window was visible. The first loop picks the largest
            // OutwardOffsetFeet among straight walls, and the second collects every straight wall
            // near it. Example: offsets 1.5, 3.2 and 3.21 with a tolerance of at least 0.01 ft
            // give depth 3.21 and put both outer walls in the set.
            if (double.IsNegativeInfinity(firstHitDepth) && lookup != null)
            {
                for (int i = 0; i < lookup.Count; i++)
                {
                    ExteriorClassWall w = lookup[i];
                    if (w == null || !w.IsStraight)
                        continue;

                    if (w.OutwardOffsetFeet > firstHitDepth)
                        firstHitDepth = w.OutwardOffsetFeet;
                }

                for (int i = 0; i < lookup.Count; i++)
                {
                    ExteriorClassWall w = lookup[i];
                    if (w == null || !w.IsStraight)
                        continue;

                    if (Math.Abs(w.OutwardOffsetFeet - firstHitDepth) <= SideDepthTolFt)
                        firstHitWallIds.Add(w.Id);
                }
            }

            // Reached only when there were no usable windows and no straight walls in the lookup.
            if (double.IsNegativeInfinity(firstHitDepth))
                firstHitDepth = 0.0;
        }

        /// <summary>
        /// Returns the facade's station range with start no greater than end. The complete facade
        /// extent is used when it was found and has nonzero length. Otherwise the side's own facade
        /// stations are used. Otherwise both are 0. Example: StartStation 40 and EndStation 10 give
        /// 10 to 40.
        /// </summary>
        private static void ResolveFacadeExtentStationsAuto(
            SideVisibility visibility,
            CompleteFacadeExtent completeFacadeExtent,
            out double extentStart,
            out double extentEnd)
        {
            extentStart = 0.0;
            extentEnd = 0.0;

            if (completeFacadeExtent != null && completeFacadeExtent.Found &&
                Math.Abs(completeFacadeExtent.EndStation - completeFacadeExtent.StartStation) > 1e-6)
            {
                extentStart = Math.Min(completeFacadeExtent.StartStation, completeFacadeExtent.EndStation);
                extentEnd = Math.Max(completeFacadeExtent.StartStation, completeFacadeExtent.EndStation);
                return;
            }

            if (visibility != null && Math.Abs(visibility.FacadeEndStation - visibility.FacadeStartStation) > 1e-6)
            {
                extentStart = Math.Min(visibility.FacadeStartStation, visibility.FacadeEndStation);
                extentEnd = Math.Max(visibility.FacadeStartStation, visibility.FacadeEndStation);
            }
        }

        /// <summary>
        /// Works out how a host wall's opening connects to the outer face. It reports which
        /// occluder sits on the first-hit face, which perpendicular walls meet the host as returns,
        /// whether a return or the host itself reaches the first-hit face, and whether anything
        /// ties the host into the exterior component. The caller's firstHitWallIds set can gain an
        /// id here, so later calls in the same pass see it.
        /// </summary>
        private static void EvaluateRecessReturnTopologyAuto(
            ExteriorClassWall host,
            List<ExteriorClassWall> lookup,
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
            // The host alone can make the connection true, even before any return wall is found.
            connectedToExteriorComponent = host != null && exteriorComponent != null && exteriorComponent.Contains(host.Id);
            occluderIsFirstHit = false;

            // An occluder counts as the first-hit edge if its id is already in the set. If not,
            // the second loop accepts a straight occluder whose offset lies within SideDepthTolFt
            // of the first-hit depth.
            if (occludingIds != null && firstHitWallIds != null)
            {
                for (int i = 0; i < occludingIds.Count; i++)
                {
                    if (firstHitWallIds.Contains(occludingIds[i]))
                    {
                        occluderIsFirstHit = true;
                        break;
                    }
                }

                if (!occluderIsFirstHit && lookup != null)
                {
                    for (int i = 0; i < occludingIds.Count; i++)
                    {
                        long occId = occludingIds[i];
                        ExteriorClassWall occWall = lookup.FirstOrDefault(w => w.Id == occId);
                        if (occWall != null && occWall.IsStraight &&
                            Math.Abs(occWall.OutwardOffsetFeet - firstHitDepth) <= SideDepthTolFt)
                        {
                            occluderIsFirstHit = true;
                            // The id is added to the shared set so the return checks below, and
                            // later openings, treat this wall as part of the first-hit face.
                            firstHitWallIds.Add(occId);
                            break;
                        }
                    }
                }
            }

            if (host == null || lookup == null)
                return;

            for (int i = 0; i < lookup.Count; i++)
            {
                ExteriorClassWall rw = lookup[i];
                // Returns are perpendicular walls other than the host whose nearest endpoint lies
                // within RecessReturnConnectTolFt of the host's nearest endpoint.
                if (rw == null || rw.Id == host.Id || !rw.IsPerpendicular)
                    continue;

                if (MinEndpointDistance(host, rw) > RecessReturnConnectTolFt)
                    continue;

                returnIds.Add(rw.Id);

                if (exteriorComponent != null && exteriorComponent.Contains(rw.Id))
                    connectedToExteriorComponent = true;

                // For each return, the search stops at the first wall that touches it and is
                // either in the first-hit set or straight at the first-hit depth. The outer loop
                // still goes on to collect every return.
                for (int j = 0; j < lookup.Count; j++)
                {
                    ExteriorClassWall other = lookup[j];
                    if (other == null)
                        continue;

                    if (firstHitWallIds != null && firstHitWallIds.Contains(other.Id) &&
                        MinEndpointDistance(rw, other) <= RecessReturnConnectTolFt)
                    {
                        returnTouchesFirstHit = true;
                        connectedToExteriorComponent = true;
                        break;
                    }

                    if (other.IsStraight &&
                        Math.Abs(other.OutwardOffsetFeet - firstHitDepth) <= SideDepthTolFt &&
                        MinEndpointDistance(rw, other) <= RecessReturnConnectTolFt)
                    {
                        returnTouchesFirstHit = true;
                        connectedToExteriorComponent = true;
                        break;
                    }
                }
            }

            if (!connectedToExteriorComponent && exteriorComponent != null && exteriorComponent.Contains(host.Id))
                connectedToExteriorComponent = true;

            // When no return reached the first-hit face, the host itself may. Its endpoints are
            // tested against first-hit walls with 1.5 times the return tolerance. Example: a
            // tolerance of 0.5 ft allows 0.75 ft.
            if (!returnTouchesFirstHit && firstHitWallIds != null)
            {
                for (int j = 0; j < lookup.Count; j++)
                {
                    ExteriorClassWall other = lookup[j];
                    if (other == null || !firstHitWallIds.Contains(other.Id))
                        continue;

                    if (MinEndpointDistance(host, other) <= RecessReturnConnectTolFt * 1.5)
                    {
                        returnTouchesFirstHit = true;
                        connectedToExteriorComponent = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes one audit block for an opening. Nothing is written when the log or the audit is
        /// null. Distances are formatted to at most three decimals, and the CurrentVisibility line
        /// prints the audit's OriginalVisibility value.
        /// </summary>
        private static void LogRecessedExteriorOpeningAudit(
            StringBuilder log,
            RecessedExteriorOpeningAudit a)
        {
            if (log == null || a == null)
                return;

            log.AppendLine();
            log.AppendLine("RECESSED EXTERIOR OPENING AUDIT");
            log.AppendLine("------------------------------");
            log.AppendLine("Side=" + a.SideName);
            log.AppendLine("OpeningId=" + a.OpeningElementId.ToString());
            log.AppendLine("OpeningType=" + a.OpeningType);
            log.AppendLine("HostWallId=" + a.HostWallId.ToString());
            log.AppendLine("OpeningStartStationMm=" + a.OpeningStartStationMm.ToString("0.###"));
            log.AppendLine("OpeningEndStationMm=" + a.OpeningEndStationMm.ToString("0.###"));
            log.AppendLine("OpeningDepthMm=" + a.OpeningDepthMm.ToString("0.###"));
            log.AppendLine("FirstHitExteriorDepthMm=" + a.FirstHitExteriorDepthMm.ToString("0.###"));
            log.AppendLine("RecessDepthMm=" + a.RecessDepthMm.ToString("0.###"));
            log.AppendLine("ParallelToFacade=" + (a.ParallelToFacade ? "yes" : "no"));
            log.AppendLine("OpeningSpanInsideCompleteFacadeExtent=" + (a.OpeningSpanInsideCompleteFacadeExtent ? "yes" : "no"));
            log.AppendLine("ReturnConnectionIds=" + a.ReturnConnectionIds);
            log.AppendLine("ReturnTouchesExteriorEnvelope=" + (a.ReturnTouchesExteriorEnvelope ? "yes" : "no"));
            log.AppendLine("ConnectedToExteriorComponent=" + (a.ConnectedToExteriorComponent ? "yes" : "no"));
            log.AppendLine("OccludingElementIds=" + a.OccludingElementIds);
            log.AppendLine("OccluderIsFirstHitExteriorEdge=" + (a.OccluderIsFirstHitExteriorEdge ? "yes" : "no"));
            log.AppendLine("HasExteriorRecessMouth=" + (a.HasExteriorRecessMouth ? "yes" : "no"));
            log.AppendLine("CurrentVisibility=" + a.OriginalVisibility);
            log.AppendLine("SideOwnershipPassed=" + (a.SideOwnershipPassed ? "yes" : "no"));
            log.AppendLine("SideOwnershipReason=" + a.SideOwnershipReason);
            log.AppendLine("ClassifiedAsRecessedExterior=" + (a.ClassifiedAsRecessedExterior ? "yes" : "no"));
            log.AppendLine("AcceptedIntoOpeningChain=" + (a.AcceptedIntoOpeningChain ? "yes" : "no"));
            log.AppendLine("RejectionReason=" + a.RejectionReason);
        }

        #endregion

        #region Automatic V2 wall-input routing

        /// <summary>
        /// Builds the ordered input walls for the stable wall-chain stage of one side, and returns
        /// false with a reason when it cannot. Straight walls with a valid location curve are first
        /// narrowed to reference walls inside the given bounds and span tolerance. Those are then
        /// filtered by connectivity to the side's visible facade. At least two walls must remain.
        /// </summary>
        private static bool TryBuildExactStableWallChainInputWallsAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            double minX,
            double maxX,
            double minY,
            double maxY,
            IList<Wall> openingEngineChainWalls,
            XYZ stationAxis,
            StringBuilder log,
            out List<Wall> stableWallChainInputWalls,
            out string failureReason)
        {
            stableWallChainInputWalls = new List<Wall>();
            failureReason = null;

            // Only the four compass names map to an index, and any other name fails before the
            // model is queried.
            int sideIndex = SideNameToStableSideIndexAuto(sideName);
            if (sideIndex < 0)
            {
                failureReason = "unknown side for stable wall input: " + sideName;
                return false;
            }

            // Wrappers with no wall, walls that are no longer valid, and walls without a curve
            // location are dropped before any side logic runs.
            List<Wall> allCandidates = CollectStraightWallsAuto(doc, plan)
                .Where(w => w != null && w.Wall != null && w.Wall.IsValidObject && w.Wall.Location is LocationCurve)
                .Select(w => w.Wall)
                .ToList();

            if (allCandidates.Count == 0)
            {
                failureReason = "no exterior/straight walls available for stable wall input";
                return false;
            }

            double broadTol = StableWallProjectionSpanTolFt;
            List<Wall> broadReference = CollectAutomaticReferenceWallsStableV2(
                allCandidates, sideIndex, minX, maxX, minY, maxY, broadTol);

            List<Wall> facadeParallelWalls = CollectFacadeParallelWallsForSideStableV2(allCandidates, sideIndex);
            List<Wall> visibleFacadeWalls;
            List<Wall> visibleFacadeEndCaps;
            string visibleFacadeDebug;
            BuildVisibleFacadeSetStableV2(
                facadeParallelWalls, allCandidates, sideIndex,
                out visibleFacadeWalls, out visibleFacadeEndCaps, out visibleFacadeDebug);

            string connectivityDebug;
            int connectivityAccepted;
            // The filter's out parameter replaces visibleFacadeWalls, so the logs below show the
            // filter's set, not the one returned by BuildVisibleFacadeSetStableV2.
            List<Wall> filtered = FilterReferenceWallsByVisibleFacadeConnectivityStableV2(
                broadReference, allCandidates, sideIndex,
                out connectivityDebug, out connectivityAccepted, out visibleFacadeWalls);

            stableWallChainInputWalls = filtered;

            // A chain needs at least two walls. With fewer, the discovery log is still written so
            // the shortfall can be traced, and its rejected list is passed empty.
            if (stableWallChainInputWalls.Count < 2)
            {
                failureReason = "stable wall input collector returned fewer than 2 walls (" +
                                stableWallChainInputWalls.Count.ToString() + ")";
                LogStableWallChainInputDiscoveryAuto(
                    sideName,
                    allCandidates,
                    facadeParallelWalls,
                    visibleFacadeWalls,
                    visibleFacadeEndCaps,
                    broadReference,
                    filtered,
                    new List<Wall>(),
                    openingEngineChainWalls,
                    stationAxis,
                    connectivityAccepted,
                    log);
                return false;
            }

            // On success, the rejected list holds the broad reference walls that the connectivity
            // filter dropped.
            LogStableWallChainInputDiscoveryAuto(
                sideName,
                allCandidates,
                facadeParallelWalls,
                visibleFacadeWalls,
                visibleFacadeEndCaps,
                broadReference,
                filtered,
                BuildRejectedList(broadReference, filtered),
                openingEngineChainWalls,
                stationAxis,
                connectivityAccepted,
                log);

            if (log != null)
            {
                log.AppendLine("stableWallChainInputSource=CollectAutomaticReferenceWalls+FilterReferenceWallsByVisibleFacadeConnectivity");
                log.AppendLine("stableWallInputSourceFile=FullStackDimensionCommandV2.cs");
                log.AppendLine("stableWallInputBackupFolder=Backups/V5_AUTO_PRE_SOUTH_LOCAL_TERMINAL_AND_STABLE_WALL_INPUT_RESTORE");
                if (!string.IsNullOrEmpty(visibleFacadeDebug))
                    log.AppendLine(visibleFacadeDebug);
                if (!string.IsNullOrEmpty(connectivityDebug))
                    log.AppendLine(connectivityDebug);
            }

            return true;
        }

        /// <summary>
        /// Returns the candidates whose element id value is not among the accepted walls, keeping
        /// candidate order and any duplicates. Null lists are treated as empty, and null entries
        /// are skipped on both sides.
        /// </summary>
        private static List<Wall> BuildRejectedList(List<Wall> candidates, List<Wall> accepted)
        {
            HashSet<long> acceptedIds = new HashSet<long>(
                (accepted ?? new List<Wall>())
                .Where(w => w != null)
                .Select(w => w.Id.Value));

            return (candidates ?? new List<Wall>())
                   .Where(w => w != null && !acceptedIds.Contains(w.Id.Value))
                   .ToList();
        }

        /// <summary>
        /// Maps South, East, North and West to 0 to 3, ignoring case. Null, blank or any other name
        /// gives -1, which the caller treats as failure.
        /// </summary>
        private static int SideNameToStableSideIndexAuto(string sideName)
        {
            if (string.Equals(sideName, "South", StringComparison.OrdinalIgnoreCase))
                return 0;
            if (string.Equals(sideName, "East", StringComparison.OrdinalIgnoreCase))
                return 1;
            if (string.Equals(sideName, "North", StringComparison.OrdinalIgnoreCase))
                return 2;
            if (string.Equals(sideName, "West", StringComparison.OrdinalIgnoreCase))
                return 3;
            return -1;
        }

        #endregion
    }
}
