/*
 * Works out the full station range of one side's exterior façade run in a plan view, so that a
 * stepped or broken façade is measured end to end and not only over its explicit chain.
 * DiscoverCompleteFacadeRunExtentAuto first builds an explicit range, a façade range and a
 * baseline band (ComputeCurrentBandCompleteFacadeExtentAuto). It then seeds a set of wall ids,
 * grows them into a connected component (ExpandConnectedExteriorFacadeComponentAuto,
 * IsExteriorEnvelopeExtentCandidateAuto, FacadeExtentWallsConnectedAuto) and keeps only terminal
 * candidates as START/END owners. The id lists it writes into the result are read back by
 * IsLegitimateExtentTerminalControllerAuto, so they must be filled before that check runs.
 * Stations are positions along stationAxis, in feet, as the Ft-named tolerances and the FtToMm
 * conversions imply.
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
        /// Plan 2 stepped-facade support: expand the exterior continuous measurement line to the complete
        /// elevation/facade run. Terminal valley, semicircular, recessed, projecting, stepped, and mixed
        /// elastic facades may occur at either terminus. Start and end are discovered independently; ducts,
        /// P Shafts, nibs, parapets, retaining walls, canopies, internal returns, and short/local projections do
        /// not become global facade extents unless connected to the exterior façade component.
        /// </summary>
        private static CompleteFacadeExtentResult DiscoverCompleteFacadeRunExtentAuto(
            Document doc,
            ViewPlan plan,
            FacadeSideContext side,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<FacadeWallInfo> allStraightWalls,
            double minX,
            double maxX,
            double minY,
            double maxY,
            List<Wall> chainWalls,
            List<Wall> openingWalls,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facade,
            OpeningVisibilityClassification visibility,
            StringBuilder log)
        {
            // The result starts undiscovered with Reason "unresolved", and every early return
            // leaves Discovered false. Callers must therefore check Discovered and Reason before
            // using any of the station fields.
            var result = new CompleteFacadeExtentResult
            {
                Side = side != null ? side.Axis : string.Empty,
                StationAxis = stationAxis,
                OutwardDirection = outwardDirection,
                Source = "connected exterior façade component geometric extent (stepped-facade inheritance)",
                RetainedHelpersSource =
                    "TryDiscoverCompleteSteppedFacadeAuto.BuildFacadeConnectedComponents+geometricExtents",
                Discovered = false,
                Reason = "unresolved"
            };

            // chainWalls, openingWalls, facade and visibility may still be null after this check;
            // each later use guards them or replaces them with an empty list.
            if (doc == null || plan == null || side == null || stationAxis == null || outwardDirection == null ||
                allStraightWalls == null)
            {
                result.Reason = "missing inputs for complete façade discovery";
                return result;
            }

            // The sentinels stay in place when neither list yields a station. That case is
            // detected by the start alone and collapsed to the valid façade run, or else to 0..0,
            // which the later unions then treat as a real range that includes 0.
            double explicitSta = double.MaxValue;
            double explicitEnd = double.MinValue;
            // Both lists widen the same running min/max, because the two sentinels are passed by
            // ref, so the explicit range covers chain and opening walls together.
            ExpandStationRangeFromWalls(chainWalls, stationAxis, ref explicitSta, ref explicitEnd);
            ExpandStationRangeFromWalls(openingWalls, stationAxis, ref explicitSta, ref explicitEnd);
            if (explicitSta == double.MaxValue)
            {
                explicitSta = facade != null && facade.IsValid ? facade.StartStation : 0.0;
                explicitEnd = facade != null && facade.IsValid ? facade.EndStation : 0.0;
            }

            // Min/Max put start ≤ end whatever order the values came in; for example, 30 and 10
            // give 10..30.
            result.ExplicitStationStart = Math.Min(explicitSta, explicitEnd);
            result.ExplicitStationEnd = Math.Max(explicitSta, explicitEnd);

            // When the façade run is missing or invalid, the façade range copies the explicit
            // range, so later unions never see a sentinel here.
            if (facade != null && facade.IsValid)
            {
                result.FacadeStationStart = Math.Min(facade.StartStation, facade.EndStation);
                result.FacadeStationEnd = Math.Max(facade.StartStation, facade.EndStation);
            }
            else
            {
                result.FacadeStationStart = result.ExplicitStationStart;
                result.FacadeStationEnd = result.ExplicitStationEnd;
            }

            // Record every straight wall considered for this side.
            foreach (FacadeWallInfo wi in allStraightWalls)
            {
                // Ids come from the whole straight-wall list, not only this side's walls.
                if (wi != null && wi.Wall != null)
                    result.ScannedWallIds.Add(GalroLiaElementIdCompat.GetValue(wi.Wall.Id));
            }

            // The baseline band is needed before the component is built, because the terminal
            // tests, the guard and the empty-set fallbacks below all compare against it. The
            // façade range is passed as "reconstructed" and the explicit range as "previous".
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
                result.FacadeStationStart,
                result.ExplicitStationStart,
                result.FacadeStationEnd,
                result.ExplicitStationEnd,
                out double currentBandStart,
                out double currentBandEnd);
            result.CurrentBandStationStart = currentBandStart;
            result.CurrentBandStationEnd = currentBandEnd;

            // byId keeps the first lookup entry for each WallId, so a later duplicate is never
            // used in id lookups. The full lookup list, duplicates included, is still scanned
            // during component growth.
            List<WallExteriorEdgeLookupItem> lookup = BuildFacadeWallLookup(allStraightWalls, stationAxis, outwardDirection);
            var byId = new Dictionary<long, WallExteriorEdgeLookupItem>();
            foreach (WallExteriorEdgeLookupItem wl in lookup)
            {
                if (wl != null && !byId.ContainsKey(wl.WallId))
                    byId[wl.WallId] = wl;
            }

            // envelopeDepth sets the distance thresholds for adding candidates, and it is the
            // fallback terminal band when the component has no run-like wall.
            double envelopeDepth = GetEnvelopeDepthForSideAuto(side.Axis, minX, maxX, minY, maxY);

            // Seed from explicit measureableWallIds / chain / opening plus same-side facade members.
            var seedIds = new HashSet<long>();
            foreach (Wall ow in openingWalls ?? new List<Wall>())
            {
                if (ow != null)
                    seedIds.Add(GalroLiaElementIdCompat.GetValue(ow.Id));
            }

            foreach (Wall cw in chainWalls ?? new List<Wall>())
            {
                if (cw != null)
                    seedIds.Add(GalroLiaElementIdCompat.GetValue(cw.Id));
            }

            // Only walls classed as measurable exterior (accessible or violating) become seeds;
            // entries with id 0 are skipped.
            if (visibility != null && visibility.ChainWalls != null)
            {
                foreach (ChainWallVisibilityDecision cv in visibility.ChainWalls)
                {
                    if (cv != null && cv.WallId != 0)
                    {
                        if (cv.Class == ChainWallClass.MeasurableExteriorAccessible ||
                            cv.Class == ChainWallClass.MeasurableExteriorViolating)
                        {
                            seedIds.Add(cv.WallId);
                        }
                    }
                }
            }

            // Every parallel member of this side is seeded as well, so the component grows from
            // the whole side and not only from the chain.
            foreach (FacadeWallInfo wi in allStraightWalls)
            {
                if (wi != null && wi.Wall != null &&
                    (side.PrimaryX ? wi.IsXPrimary : wi.IsYPrimary) &&
                    IsFacadeParallelMemberOfSideAuto(wi, side, minX, maxX, minY, maxY))
                {
                    seedIds.Add(GalroLiaElementIdCompat.GetValue(wi.Wall.Id));
                }
            }

            // This sorted snapshot of the seeds is checked later by
            // IsLegitimateExtentTerminalControllerAuto, so any seed counts as a legitimate
            // terminal owner.
            result.ExplicitControllerWallIds = seedIds
                .OrderBy(x => x)
                .ToList();

            // Seeds that have no entry in byId are dropped inside, so the component can be empty
            // even when seedIds is not.
            HashSet<long> component = ExpandConnectedExteriorFacadeComponentAuto(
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

            // Robust per-wall geometric extent in station.
            var wallStaStart = new Dictionary<long, double>();
            var wallStaEnd = new Dictionary<long, double>();
            double geoMin = double.MaxValue;
            double geoMax = double.MinValue;
            long geoMinId = 0;
            long geoMaxId = 0;

            // isNs turns on the return-wall band filtering below only for North and South sides;
            // the match ignores case, and East/West skip it entirely.
            bool isNs = string.Equals(side.Axis, "North", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(side.Axis, "South", StringComparison.OrdinalIgnoreCase);

            // The terminal band is the deepest point reached by any run-like component wall; for
            // example, run walls reaching depths 12 and 15 give 15.
            double exteriorFacadeTerminalBand = double.MinValue;
            foreach (long id in component)
            {
                if (!byId.TryGetValue(id, out WallExteriorEdgeLookupItem w1) || w1 == null || !w1.IsRunLike)
                    continue;
                double hi = Math.Max(w1.DepthMin, w1.DepthMax);
                if (hi > exteriorFacadeTerminalBand)
                    exteriorFacadeTerminalBand = hi;
            }

            if (exteriorFacadeTerminalBand == double.MinValue)
                exteriorFacadeTerminalBand = envelopeDepth;

            // Component ids with no usable lookup entry get no station entry here, and the later
            // loops skip them.
            foreach (long id in component)
            {
                if (!byId.TryGetValue(id, out WallExteriorEdgeLookupItem w) || w == null || w.Info == null || w.Info.Wall == null)
                    continue;
                // Measured geometry is preferred, and the lookup's stored stations, put in order,
                // are used only when that measurement fails.
                if (!TryGetWallGeometricStationExtentAuto(
                    doc, plan, w.Info.Wall, stationAxis, out double geoLo, out double geoHi))
                {
                    geoLo = Math.Min(w.StationMin, w.StationMax);
                    geoHi = Math.Max(w.StationMin, w.StationMax);
                }

                wallStaStart[id] = geoLo;
                wallStaEnd[id] = geoHi;
            }

            // Raw geometric extremes of the whole component, kept for the North/South audit.
            double unionStart = double.MaxValue;
            double unionEnd = double.MinValue;
            long unionStartId = 0L;
            long unionEndId = 0L;

            foreach (KeyValuePair<long, double> kvGeo in wallStaStart)
            {
                double loG = kvGeo.Value;
                double hiG = wallStaEnd[kvGeo.Key];
                if (loG < unionStart)
                {
                    unionStart = loG;
                    unionStartId = kvGeo.Key;
                }

                if (hiG > unionEnd)
                {
                    unionEnd = hiG;
                    unionEndId = kvGeo.Key;
                }
            }

            // North/South: return walls that do not reach the exterior facade band never own START/END.
            foreach (KeyValuePair<long, double> kv in wallStaStart)
            {
                // This first pass sets geoMin/geoMax, the reference extremes that the lowEq/hiEq
                // tests in the next loop compare against.
                if (!byId.TryGetValue(kv.Key, out WallExteriorEdgeLookupItem wb) || wb == null)
                    continue;
                bool returnOnly = wb.IsReturnLike && !wb.IsRunLike;
                if (isNs && returnOnly && !ReturnWallTouchesExteriorFacadeBandAuto(wb, exteriorFacadeTerminalBand))
                    continue;

                double loC = kv.Value;
                double hiC = wallStaEnd[kv.Key];
                if (loC < geoMin)
                {
                    geoMin = loC;
                    geoMinId = kv.Key;
                }

                if (hiC > geoMax)
                {
                    geoMax = hiC;
                    geoMaxId = kv.Key;
                }
            }

            // If no wall passed the filter, fall back to the baseline band so that the comparisons
            // below use real numbers.
            if (geoMin == double.MaxValue)
            {
                geoMin = currentBandStart;
                geoMax = currentBandEnd;
            }

            // participants gathers the terminal candidates that decide START/END. inwardReturnIds
            // is used only by the North/South audit log.
            var participants = new HashSet<long>();
            var inwardReturnIds = new HashSet<long>();

            foreach (long id in component)
            {
                if (!byId.TryGetValue(id, out WallExteriorEdgeLookupItem w) || w == null || w.Info == null)
                    continue;

                // Every id reaching this line has a station entry unless its wall was null, in
                // which case the lookup stations are used instead.
                double loC = wallStaStart.ContainsKey(id) ? wallStaStart[id] : w.StationMin;
                double hiC = wallStaEnd.ContainsKey(id) ? wallStaEnd[id] : w.StationMax;
                bool returnLike = w.IsReturnLike && !w.IsRunLike;
                bool runLike = w.IsRunLike;
                double spanP = Math.Abs(hiC - loC);
                // A return wall runs across the station axis, so its span is measured in depth
                // instead; this is what decides whether it counts as a short piece.
                if (returnLike)
                    spanP = Math.Abs(w.DepthMax - w.DepthMin);
                // ancillary marks short pieces: a short span, or a positive overlap no longer than
                // the short-piece limit. It only affects SupplementWallIds and the log.
                bool ancillary = spanP <= CompleteFacadeShortPieceFt ||
                                 (w.Info.OverlapLength > 0 && w.Info.OverlapLength <= CompleteFacadeShortPieceFt);
                bool hostLike = w.Info.Wall != null && !WallLooksLikeOpeningHost(w.Info.Wall);
                // lowExt/highExt are only written to the log; they do not affect the decision.
                bool lowExt = loC < currentBandStart - CompleteFacadeExtremeTolFt ||
                              loC < geoMin + CompleteFacadeExtremeTolFt;
                bool highExt = hiC > currentBandEnd + CompleteFacadeExtremeTolFt ||
                               hiC > geoMax - CompleteFacadeExtremeTolFt;
                // For example, with geoMin 10 a wall starting at 10.3 counts as low-equal if 0.3
                // is within either tolerance. Walls filtered out in the pass above can start below
                // geoMin and also count.
                bool lowEq = Math.Abs(loC - geoMin) <= CompleteFacadeComponentConnectTolFt ||
                             loC <= geoMin + CompleteFacadeExtremeTolFt;
                bool hiEq = Math.Abs(hiC - geoMax) <= CompleteFacadeComponentConnectTolFt ||
                            hiC >= geoMax - CompleteFacadeExtremeTolFt;

                // An intermediate projection can never become a candidate, whatever its seed, run
                // or return status, because of the override just below.
                bool intermediateProjection = IsIntermediateFacadeProjectionAuto(
                    w,
                    loC,
                    hiC,
                    geoMin,
                    geoMax,
                    currentBandStart,
                    currentBandEnd,
                    byId,
                    component);

                // Any non-intermediate seed becomes a candidate wherever it lies, so seeds can own
                // START/END even when they are not at an extreme.
                bool candidateTerminal = !intermediateProjection &&
                                         (lowEq || hiEq ||
                                          seedIds.Contains(id) ||
                                          (returnLike && (lowEq || hiEq)));
                if (seedIds.Contains(id) && runLike && !intermediateProjection)
                    candidateTerminal = true;
                if (intermediateProjection)
                    candidateTerminal = false;

                // NS: a return/jog only gates START/END ownership when it reaches the exterior
                // facade band (not inward P Shaft / duct returns).
                bool returnInFacadeBand = true;
                if (isNs && returnLike)
                {
                    returnInFacadeBand = ReturnWallTouchesExteriorFacadeBandAuto(w, exteriorFacadeTerminalBand);
                    if (!returnInFacadeBand)
                    {
                        candidateTerminal = false;
                        inwardReturnIds.Add(id);
                    }
                }

                // The reason text is filled only for rejected walls and is used only for logging.
                string candidateReason = string.Empty;
                if (!candidateTerminal)
                {
                    if (isNs && returnLike && !returnInFacadeBand)
                        candidateReason = "inward continuation — does not touch exterior facade band";
                    else
                        candidateReason = intermediateProjection
                            ? "intermediate projection / mid-façade duct or nib"
                            : "does not control exterior terminal extreme";

                    // Only intermediate projections are recorded as ignored; walls rejected for
                    // any other reason leave no id in the result.
                    if (intermediateProjection)
                    {
                        if (!result.IntermediateIgnoredWallIds.Contains(id))
                            result.IntermediateIgnoredWallIds.Add(id);
                    }
                }
                else
                {
                    participants.Add(id);
                }

                // This is a linear search of the chain decisions for each wall, and its result is
                // only logged.
                bool sourceVis = visibility != null && visibility.ChainWalls != null &&
                                 visibility.ChainWalls.Any(delegate (ChainWallVisibilityDecision d) { return d != null && d.WallId == id; });

                // These lists are what IsLegitimateExtentTerminalControllerAuto reads later. The
                // Contains checks keep each id in a list only once.
                if (runLike && candidateTerminal && !result.RunLikeWallIds.Contains(id))
                    result.RunLikeWallIds.Add(id);
                if (returnLike && candidateTerminal && !result.ReturnWallIds.Contains(id))
                {
                    result.ReturnWallIds.Add(id);
                    result.ReturnWalls.Add(w.Info.Wall);
                }
                // Supplement ids must be short pieces that are also at one of the extremes.
                if (ancillary && candidateTerminal && (lowEq || hiEq) && !result.SupplementWallIds.Contains(id))
                    result.SupplementWallIds.Add(id);
                if (hostLike && candidateTerminal && !result.HostWallIds.Contains(id))
                    result.HostWallIds.Add(id);

                // The label is "Start" when the wall is low-equal and either not high-equal or
                // exactly at geoMin; every other wall, including one at neither extreme, is logged
                // as "End".
                LogFacadeTerminalCandidateAuto(
                    log,
                    side.Axis,
                    lowEq && (!hiEq || loC <= geoMin + 1e-9) ? "Start" : "End",
                    id,
                    returnLike ? "return-wall" : runLike ? "facade-parallel" : "other",
                    true,
                    sourceVis,
                    returnLike,
                    ancillary && (lowEq || hiEq),
                    intermediateProjection,
                    loC,
                    hiC,
                    lowExt || highExt,
                    candidateTerminal,
                    candidateReason);
            }

            // Rebuild START/END owners from terminal candidates only.
            geoMin = double.MaxValue;
            geoMax = double.MinValue;
            geoMinId = 0;
            geoMaxId = 0;
            // The extremes are computed again over participants only, so geoMinId/geoMaxId now
            // name walls that passed the candidate test.
            foreach (long id in participants)
            {
                if (!wallStaStart.ContainsKey(id))
                    continue;

                double loC = wallStaStart[id];
                double hiC = wallStaEnd[id];
                if (loC < geoMin)
                {
                    geoMin = loC;
                    geoMinId = id;
                }

                if (hiC > geoMax)
                {
                    geoMax = hiC;
                    geoMaxId = id;
                }

                if (byId.TryGetValue(id, out WallExteriorEdgeLookupItem wp) && wp != null && wp.Info != null && wp.Info.Wall != null &&
                    !result.ParticipantWallIds.Contains(id))
                {
                    result.ParticipantWallIds.Add(id);
                    result.ParticipantWalls.Add(wp.Info.Wall);
                }
            }

            result.FacadeComponentWallIds = component
                .OrderBy(x => x)
                .ToList();

            // No participants leaves the sentinels, so the baseline band is used again.
            if (geoMin == double.MaxValue)
            {
                geoMin = currentBandStart;
                geoMax = currentBandEnd;
            }

            // Decided exterior boundaries can widen geoMin/geoMax, but they do not change the
            // controller ids, so the owner id may belong to a wall that no longer sets that
            // extreme.
            if (visibility != null && visibility.ExteriorBoundaries != null)
            {
                foreach (ExteriorBoundaryDecision ed in visibility.ExteriorBoundaries)
                {
                    if (ed != null && ed.Decided)
                    {
                        double ddA = Math.Min(ed.StationA, ed.StationB);
                        double ddB = Math.Max(ed.StationA, ed.StationB);
                        if (ddA < geoMin)
                            geoMin = ddA;
                        if (ddB > geoMax)
                            geoMax = ddB;
                    }
                }
            }

            result.GeometricMinStation = geoMin;
            result.GeometricMaxStation = geoMax;

            // Union: axis geometry plus current/explicit extents — NEVER shrink current/explicit extent.
            double stationStart = Math.Min(geoMin, currentBandStart);
            double stationEnd = Math.Max(geoMax, currentBandEnd);
            // For example, geoMin 5, band start 8, façade start 7 and explicit start 6 give a
            // start of 5; the smallest candidate always wins.
            stationStart = Math.Min(stationStart, result.FacadeStationStart);
            stationStart = Math.Min(stationStart, result.ExplicitStationStart);
            stationEnd = Math.Max(stationEnd, result.FacadeStationEnd);
            stationEnd = Math.Max(stationEnd, result.ExplicitStationEnd);

            // A controller id is 0 when there were no participants, and
            // IsLegitimateExtentTerminalControllerAuto rejects 0.
            long controllerLowId = geoMinId;
            long controllerHighId = geoMaxId;

            // A violation means the final range reaches beyond the baseline by more than the
            // extreme tolerance; a range that stays within the baseline never triggers the guard.
            bool globalStartViolation = stationStart < currentBandStart - CompleteFacadeExtremeTolFt;
            bool globalEndViolation = stationEnd > currentBandEnd + CompleteFacadeExtremeTolFt;
            bool startOwnerLegit = IsLegitimateExtentTerminalControllerAuto(
                controllerLowId,
                byId,
                result,
                visibility,
                isStart: true);
            bool endOwnerLegit = IsLegitimateExtentTerminalControllerAuto(
                controllerHighId,
                byId,
                result,
                visibility,
                isStart: false);

            // If either end has an illegitimate owner, both ends go back to the baseline. The
            // controller ids are still recorded below.
            if ((globalStartViolation && !startOwnerLegit) ||
                (globalEndViolation && !endOwnerLegit))
            {
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("PLAN2 EXTENT GUARD CONFLICT");
                    log.AppendLine("---------------------------");
                    log.AppendLine("side=" + side.Axis);
                    log.AppendLine("currentStartStationMm=" + FtToMm(currentBandStart).ToString());
                    log.AppendLine("currentEndStationMm=" + FtToMm(currentBandEnd).ToString());
                    log.AppendLine("candidateStartStationMm=" + FtToMm(geoMin).ToString());
                    log.AppendLine("candidateEndStationMm=" + FtToMm(geoMax).ToString());
                    log.AppendLine("conflictingStartControllerId=" + controllerLowId.ToString());
                    log.AppendLine("conflictingEndControllerId=" + controllerHighId.ToString());
                    log.AppendLine("startControllerLegit=" + (startOwnerLegit ? "yes" : "no"));
                    log.AppendLine("endControllerLegit=" + (endOwnerLegit ? "yes" : "no"));
                    log.AppendLine("action=retain-current-baseline");
                }

                stationStart = currentBandStart;
                stationEnd = currentBandEnd;
                result.GlobalExtremeConflictWithoutController = true;
            }

            // A span under 1e-6 ft is treated as empty: the result returns undiscovered, though
            // the id lists and geometric fields are already filled.
            if (stationEnd - stationStart < 1e-6)
            {
                result.Reason = "complete façade station span is empty";
                return result;
            }

            result.CompleteFacadeStationStart = stationStart;
            result.CompleteFacadeStationEnd = stationEnd;
            result.GlobalStartControllerWallId = controllerLowId;
            result.GlobalEndControllerWallId = controllerHighId;
            // These flags compare against the façade range, not the baseline band.
            result.GlobalStartExtendedBeyondExplicit =
                stationStart < result.FacadeStationStart - CompleteFacadeExtremeTolFt;
            result.GlobalEndExtendedBeyondExplicit =
                stationEnd > result.FacadeStationEnd + CompleteFacadeExtremeTolFt;
            // Expansion is how far the range grew past the baseline; the clamp keeps it at zero or
            // more. For example, band start 10 and final start 8 give 2 ft, converted to mm.
            result.FacadeExpansionStartMm = FtToMm(Math.Max(0, currentBandStart - stationStart));
            result.FacadeExpansionEndMm = FtToMm(Math.Max(0, stationEnd - currentBandEnd));
            result.StationBoundaryDeltaPresent =
                Math.Abs(stationStart - currentBandStart) > CompleteFacadeExtremeTolFt ||
                Math.Abs(stationEnd - currentBandEnd) > CompleteFacadeExtremeTolFt;
            result.Discovered = true;
            result.Reason = string.Empty;

            LogCompleteFacadeComponentExpansionAuto(
                log,
                result,
                currentBandStart,
                currentBandEnd,
                geoMin,
                geoMax);

            // Start refinement runs only after a successful discovery and gets the filled result
            // together with the same lookup, byId and component.
            TryRefineGlobalStartTerminalReturnAuto(
                doc,
                plan,
                side,
                stationAxis,
                outwardDirection,
                allStraightWalls,
                byId,
                lookup,
                component,
                minX,
                maxX,
                minY,
                maxY,
                result,
                log);

            if (isNs)
            {
                // The audit gets the raw union extremes of the component, or the final range when
                // no component wall had station data.
                LogNorthSouthTerminalAuthorityAuditAuto(
                    log,
                    side.Axis,
                    byId,
                    exteriorFacadeTerminalBand,
                    unionStart == double.MaxValue ? result.CompleteFacadeStationStart : unionStart,
                    unionEnd == double.MinValue ? result.CompleteFacadeStationEnd : unionEnd,
                    unionStartId,
                    unionEndId,
                    result.CompleteFacadeStationStart,
                    result.CompleteFacadeStationEnd,
                    result.GlobalStartControllerWallId,
                    result.GlobalEndControllerWallId,
                    inwardReturnIds);
            }

            return result;
        }

        /// <summary>
        /// Band baseline from explicit/case geometry; expand only from wall geometric extents (same as guarded merge).
        /// </summary>
        private static void ComputeCurrentBandCompleteFacadeExtentAuto(
            Document doc,
            ViewPlan plan,
            FacadeSideContext side,
            XYZ stationAxis,
            List<FacadeWallInfo> allStraightWalls,
            double minX,
            double maxX,
            double minY,
            double maxY,
            List<Wall> chainWalls,
            List<Wall> openingWalls,
            OpeningVisibilityClassification visibility,
            double reconstructedStart,
            double previousStart,
            double reconstructedEnd,
            double previousEnd,
            out double completeStart,
            out double completeEnd)
        {
            // Sentinels: if no probe wall can be measured, both stay as they are and the façade
            // range replaces them.
            completeStart = double.MaxValue;
            completeEnd = double.MinValue;

            // probeSeen.Add returns false for repeats, so each wall is measured once: parallel
            // members first, then opening walls, then chain walls.
            var geometryProbe = new List<Wall>();
            var probeSeen = new HashSet<long>();
            foreach (FacadeWallInfo wi in allStraightWalls ?? new List<FacadeWallInfo>())
            {
                if (wi == null || wi.Wall == null)
                    continue;
                if ((side.PrimaryX ? wi.IsXPrimary : wi.IsYPrimary) &&
                    IsFacadeParallelMemberOfSideAuto(wi, side, minX, maxX, minY, maxY) &&
                    probeSeen.Add(GalroLiaElementIdCompat.GetValue(wi.Wall.Id)))
                {
                    geometryProbe.Add(wi.Wall);
                }
            }

            foreach (Wall ow in openingWalls ?? new List<Wall>())
            {
                if (ow != null && probeSeen.Add(GalroLiaElementIdCompat.GetValue(ow.Id)))
                    geometryProbe.Add(ow);
            }

            foreach (Wall cw in chainWalls ?? new List<Wall>())
            {
                if (cw != null && probeSeen.Add(GalroLiaElementIdCompat.GetValue(cw.Id)))
                    geometryProbe.Add(cw);
            }

            // Walls whose geometric extent can't be measured are left out of the range.
            foreach (Wall probe in geometryProbe)
            {
                if (TryGetWallGeometricStationExtentAuto(doc, plan, probe, stationAxis, out double lo, out double hi))
                {
                    if (lo < completeStart)
                        completeStart = lo;
                    if (hi > completeEnd)
                        completeEnd = hi;
                }
            }

            // Falls back to the reconstructed (façade) range only when none of the probe walls
            // gave a measurement.
            if (completeStart == double.MaxValue)
            {
                completeStart = reconstructedStart;
                completeEnd = reconstructedEnd;
            }

            // Second pass: walls perpendicular to the side that lie near the envelope band widen
            // the range if they sit near, or straddle, the current start or end. The range grows
            // while the loop runs, so a wall taken in early can move an endpoint and let a later
            // wall match.
            foreach (FacadeWallInfo wi in allStraightWalls ?? new List<FacadeWallInfo>())
            {
                if (wi == null || wi.Wall == null)
                    continue;
                if (!(side.PrimaryX ? wi.IsYPrimary : wi.IsXPrimary))
                    continue;
                if (!IsNearEnvelopeBand(wi, side.Axis, minX, maxX, minY, maxY))
                    continue;

                if (!TryGetWallGeometricStationExtentAuto(doc, plan, wi.Wall, stationAxis, out double lo, out double hi))
                    continue;

                // band/bandEnd test whether the wall's midpoint or either end lies within
                // SideDepthTolFt of the start or end station.
                double lineMid = 0.5 * (lo + hi);
                bool band =
                    Math.Abs(lineMid - completeStart) <= SideDepthTolFt ||
                    Math.Abs(lo - completeStart) <= SideDepthTolFt ||
                    Math.Abs(hi - completeStart) <= SideDepthTolFt;
                bool bandEnd =
                    Math.Abs(lineMid - completeEnd) <= SideDepthTolFt ||
                    Math.Abs(lo - completeEnd) <= SideDepthTolFt ||
                    Math.Abs(hi - completeEnd) <= SideDepthTolFt;
                // coversStart/coversEnd catch walls whose station range spans the endpoint, with
                // CompleteFacadeExtremeTolFt slack on each side.
                bool coversStart = lo <= completeStart + CompleteFacadeExtremeTolFt && hi >= completeStart - CompleteFacadeExtremeTolFt;
                bool coversEnd = lo <= completeEnd + CompleteFacadeExtremeTolFt && hi >= completeEnd - CompleteFacadeExtremeTolFt;
                if (!band && !bandEnd && !coversStart && !coversEnd)
                    continue;

                if (lo < completeStart)
                    completeStart = lo;
                if (hi > completeEnd)
                    completeEnd = hi;
            }

            // Union with both given ranges, so the baseline is never narrower than the façade or
            // explicit range.
            completeStart = Math.Min(completeStart, reconstructedStart);
            completeStart = Math.Min(completeStart, previousStart);
            completeEnd = Math.Max(completeEnd, reconstructedEnd);
            completeEnd = Math.Max(completeEnd, previousEnd);

            // Decided exterior boundaries widen the baseline in the same way as in the main
            // method, so the two stay comparable.
            if (visibility != null && visibility.ExteriorBoundaries != null)
            {
                foreach (ExteriorBoundaryDecision ed in visibility.ExteriorBoundaries)
                {
                    if (ed == null)
                        continue;
                    if (!ed.Decided)
                        continue;
                    double a = Math.Min(ed.StationA, ed.StationB);
                    double b = Math.Max(ed.StationA, ed.StationB);
                    if (a < completeStart)
                        completeStart = a;
                    if (b > completeEnd)
                        completeEnd = b;
                }
            }
        }

        /// <summary>
        /// Any recorded participant/control may anchor a terminus — not just dims-visible rows.
        /// </summary>
        private static bool IsLegitimateExtentTerminalControllerAuto(
            long wallId,
            Dictionary<long, WallExteriorEdgeLookupItem> byId,
            CompleteFacadeExtentResult extent,
            OpeningVisibilityClassification visibility,
            bool isStart)
        {
            // Id 0 means no owner, and a missing extent means nothing has been recorded, so
            // neither can anchor a terminus. The checks run from the cheapest list lookups to the
            // chain-decision scan.
            if (wallId == 0 || extent == null)
                return false;
            if (extent.ReturnWallIds != null && extent.ReturnWallIds.Contains(wallId))
                return true;
            if (extent.SupplementWallIds != null && extent.SupplementWallIds.Contains(wallId))
                return true;
            if (extent.ExplicitControllerWallIds != null && extent.ExplicitControllerWallIds.Contains(wallId))
                return true;
            if (visibility != null && visibility.ChainWalls != null &&
                visibility.ChainWalls.Any(delegate (ChainWallVisibilityDecision cw) { return cw != null && cw.WallId == wallId; }))
            {
                return true;
            }
            // A host wall counts only if it is also run-like in the lookup; a host id without a
            // lookup entry is rejected.
            if (byId != null && byId.TryGetValue(wallId, out WallExteriorEdgeLookupItem wl) && wl != null && wl.IsRunLike)
            {
                if (extent.HostWallIds != null && extent.HostWallIds.Contains(wallId))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Union the qualified exterior façade member with same-side perimeter members reached by component
        /// adjacency or shared envelope band.
        /// </summary>
        private static HashSet<long> ExpandConnectedExteriorFacadeComponentAuto(
            HashSet<long> seedIds,
            Dictionary<long, WallExteriorEdgeLookupItem> byId,
            List<WallExteriorEdgeLookupItem> lookup,
            FacadeSideContext side,
            double envelopeDepth,
            double minX,
            double maxX,
            double minY,
            double maxY,
            StringBuilder log)
        {
            // Breadth-first growth from the seeds over the lookup entries; an empty seed set or a
            // null lookup gives an empty component.
            var result = new HashSet<long>();
            if (seedIds == null || seedIds.Count == 0 || lookup == null)
                return result;

            var queue = new Queue<long>();
            foreach (long id in seedIds)
            {
                // Seeds without a lookup entry are neither added nor expanded.
                if (!byId.ContainsKey(id))
                    continue;
                if (result.Add(id))
                    queue.Enqueue(id);
            }

            int guard = 0;
            // The guard caps the search at 5000 dequeues; when it is hit, the component keeps
            // whatever has been reached by then.
            while (queue.Count > 0 && guard++ < 5000)
            {
                long cur = queue.Dequeue();
                if (!byId.TryGetValue(cur, out WallExteriorEdgeLookupItem curW) || curW == null)
                    continue;

                // The component's station range is rebuilt from every member on each dequeue, so
                // it always reflects all walls added so far.
                double compMin = double.MaxValue;
                double compMax = double.MinValue;
                foreach (long id in result)
                {
                    if (!byId.TryGetValue(id, out WallExteriorEdgeLookupItem cw) || cw == null)
                        continue;
                    double lo = Math.Min(cw.StationMin, cw.StationMax);
                    double hi = Math.Max(cw.StationMin, cw.StationMax);
                    if (lo < compMin)
                        compMin = lo;
                    if (hi > compMax)
                        compMax = hi;
                }

                // Every lookup entry not yet in the component is tested against the current wall:
                // envelope eligibility first, then connection, then extension.
                foreach (WallExteriorEdgeLookupItem cand in lookup)
                {
                    if (cand == null || result.Contains(cand.WallId))
                        continue;
                    if (!IsExteriorEnvelopeExtentCandidateAuto(cand, side, envelopeDepth, minX, maxX, minY, maxY, seedIds))
                        continue;
                    if (!FacadeExtentWallsConnectedAuto(curW, cand))
                        continue;

                    double candLo = Math.Min(cand.StationMin, cand.StationMax);
                    double candHi = Math.Max(cand.StationMax, cand.StationMin);
                    // A connected candidate joins only if it extends the component's station
                    // range, or if its endpoints lie within the connect tolerance. For example, a
                    // component at 0..20 and a candidate at 5..15 need close endpoints to join.
                    bool extends = candLo < compMin - 1e-9 || candHi > compMax + 1e-9;
                    bool endpointConn = !(MinEndpointDistance(curW, cand) > CompleteFacadeComponentConnectTolFt);
                    if (!extends && !endpointConn)
                        continue;

                    if (result.Add(cand.WallId))
                        queue.Enqueue(cand.WallId);
                }
            }

            return result;
        }

        private static bool IsExteriorEnvelopeExtentCandidateAuto(
            WallExteriorEdgeLookupItem cand,
            FacadeSideContext side,
            double envelopeDepth,
            double minX,
            double maxX,
            double minY,
            double maxY,
            HashSet<long> seedIds)
        {
            if (cand == null || cand.Info == null || side == null)
                return false;
            // Seeds are always eligible, whatever their depth or kind.
            if (seedIds != null && seedIds.Contains(cand.WallId))
                return true;

            // A return is eligible if it lies near the envelope band, or if its distance is within
            // a fixed margin of the envelope depth.
            if (cand.IsReturnLike)
            {
                return IsNearEnvelopeBand(cand.Info, side.Axis, minX, maxX, minY, maxY) ||
                       cand.Distance >= envelopeDepth - 5.905511811023621;
            }

            // Walls that are neither run-like nor return-like are never eligible unless they are
            // seeds.
            if (!cand.IsRunLike)
                return false;

            if (IsFacadeParallelMemberOfSideAuto(cand.Info, side, minX, maxX, minY, maxY))
                return true;

            // Run-like walls that are not parallel members of the side need a distance within a
            // wider fixed margin of the envelope depth.
            return cand.Distance >= envelopeDepth - 7.874015748031495;
        }

        private static bool FacadeExtentWallsConnectedAuto(WallExteriorEdgeLookupItem a, WallExteriorEdgeLookupItem b)
        {
            if (a == null || b == null)
                return false;
            // Close endpoints connect any two walls, whatever their kind.
            if (MinEndpointDistance(a, b) <= CompleteFacadeComponentConnectTolFt)
                return true;

            // Two runs whose station ranges overlap (or nearly touch) connect if their endpoints
            // are within 1.5× the connect tolerance, or if they overlap by more than a short piece
            // at depths that differ by more than a short piece, as at a step in the façade.
            if (a.IsRunLike && b.IsRunLike)
            {
                double aLo = Math.Min(a.StationMin, a.StationMax);
                double aHi = Math.Max(a.StationMin, a.StationMax);
                double bLo = Math.Min(b.StationMin, b.StationMax);
                double bHi = Math.Max(b.StationMin, b.StationMax);
                if (!(aHi < bLo - CompleteFacadeComponentConnectTolFt) && !(bHi < aLo - CompleteFacadeComponentConnectTolFt))
                {
                    if (MinEndpointDistance(a, b) <= CompleteFacadeComponentConnectTolFt * 1.5)
                        return true;
                    if (Math.Min(aHi, bHi) - Math.Max(aLo, bLo) > CompleteFacadeShortPieceFt &&
                        Math.Abs(a.Distance - b.Distance) > CompleteFacadeShortPieceFt)
                    {
                        return true;
                    }
                }
            }

            // A run and a return connect when the return's station midpoint falls within the run's
            // span and their endpoints lie within 1.5× the connect tolerance.
            if ((a.IsRunLike && b.IsReturnLike) || (b.IsRunLike && a.IsReturnLike))
            {
                WallExteriorEdgeLookupItem run = a.IsRunLike ? a : b;
                WallExteriorEdgeLookupItem ret = a.IsReturnLike ? a : b;
                double apexLo = Math.Min(run.StationMin, run.StationMax);
                double apexHi = Math.Max(run.StationMin, run.StationMax);
                double retMid = 0.5 * (ret.StationMin + ret.StationMax);
                if (retMid >= apexLo - CompleteFacadeComponentConnectTolFt &&
                    retMid <= apexHi + CompleteFacadeComponentConnectTolFt &&
                    MinEndpointDistance(run, ret) <= CompleteFacadeComponentConnectTolFt * 1.5)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
