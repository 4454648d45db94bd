/*
 * For one named side of a plan, this code picks the exterior straight walls that run across that
 * side, lie inside the given X/Y span, and touch a facade wall exposed from that side, and returns
 * them ordered along the side. The entry method turns the side name into an index from 0 to 3,
 * gathers exterior walls, narrows them by orientation and span, then filters them by connection to
 * the visible facade set. Facade walls parallel to the side are split into visible and hidden by
 * sampled exposure against all the block walls. Diagnostics go into a shared StringBuilder, and a
 * result with fewer than two walls fails with a reason.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using RevitAIPlugin.Core;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Builds the stable wall-chain input wall list for one side: walls across
        /// the side that connect to a facade wall visible from that side.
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
            // Both out values are set before any check, so every return path, including the early
            // failures, leaves a non-null list and a defined reason.
            stableWallChainInputWalls = new List<Wall>();
            failureReason = null;

            // The index order is South=0, East=1, North=2, West=3, and it drives every orientation
            // and sort choice further down. An unrecognized name gives -1 and fails here, before
            // any walls are collected.
            int side = SideNameToStableSideIndexAuto(sideName);
            if (side < 0)
            {
                failureReason = "unknown side for stable wall input: " + sideName;
                return false;
            }

            // The explicit == true comparison keeps only entries flagged exterior that also carry
            // a wall. This list serves as the candidate pool and as the block walls used for
            // facade visibility.
            var exteriorWalls = CollectStraightWallsAuto(doc, plan)
                .Where(b => b.Wall != null && b.Exterior == true)
                .Select(b => b.Wall)
                .ToList();

            if (exteriorWalls.Count == 0)
            {
                failureReason = "no exterior/straight walls available for stable wall input";
                return false;
            }

            double spanTol = StableWallProjectionSpanTolFt;

            // Despite its name, this list holds only the walls crossing the side inside the span,
            // already ordered along it. It is the candidate set for the connectivity filter and
            // the base for the rejected list.
            List<Wall> allExterior = CollectAutomaticReferenceWallsStableV2(
                exteriorWalls, side, minX, maxX, minY, maxY, spanTol);

            string allDebug;
            int rejectedCount;
            List<Wall> visibleFacade;
            List<Wall> hiddenFacade;
            // The parallel facade walls and the hidden set are computed here only for the
            // discovery log. The filter below derives its own copies from the same inputs.
            List<Wall> facadeParallel = CollectFacadeParallelWallsForSideStableV2(exteriorWalls, side);
            string facadeDiag;
            BuildVisibleFacadeSetStableV2(facadeParallel, exteriorWalls, side, out visibleFacade, out hiddenFacade, out facadeDiag);
            // The visibleFacade computed by BuildVisibleFacadeSetStableV2 is overwritten here by the
            // filter's own result; the filter recomputes the facade split from the same walls and
            // side, so the logged visible set is the one actually used for acceptance, while
            // hiddenFacade still comes from BuildVisibleFacadeSetStableV2.
            List<Wall> stableInput = FilterReferenceWallsByVisibleFacadeConnectivityStableV2(
                allExterior, exteriorWalls, side, out allDebug, out rejectedCount, out visibleFacade);

            stableWallChainInputWalls = stableInput;

            // A chain needs at least two walls. On failure the discovery block is still written,
            // with an empty rejected list, so the per-wall reasons stay visible in the log.
            if (stableWallChainInputWalls.Count < 2)
            {
                failureReason = "stable wall input collector returned fewer than 2 walls ("
                    + stableWallChainInputWalls.Count + ")";

                LogStableWallChainInputDiscoveryAuto(
                    sideName, exteriorWalls, facadeParallel,
                    visibleFacade, hiddenFacade,
                    allExterior, stableInput, new List<Wall>(),
                    openingEngineChainWalls, stationAxis, rejectedCount, log);

                return false;
            }

            // Rejected walls are the candidates the filter did not accept, matched by numeric
            // element id.
            List<Wall> rejected = BuildRejectedList(allExterior, stableInput);
            LogStableWallChainInputDiscoveryAuto(
                sideName, exteriorWalls, facadeParallel,
                visibleFacade, hiddenFacade,
                allExterior, stableInput, rejected,
                openingEngineChainWalls, stationAxis, rejectedCount, log);

            // The summary keys follow the discovery block. The facade and filter diagnostics are
            // appended only when they are non-empty.
            if (log != null)
            {
                log.AppendLine("stableWallChainInputSource=CollectAutomaticReferenceWalls+FilterReferenceWallsByVisibleFacadeConnectivity");
                log.AppendLine("stableWallInputSourceFile=FullStackDimensionCommandV2.cs");
                log.AppendLine("stableWallInputBackupFolder=Backups/V5_AUTO_PRE_SOUTH_LOCAL_TERMINAL_AND_STABLE_WALL_INPUT_RESTORE");
                if (!string.IsNullOrEmpty(facadeDiag))
                    log.AppendLine(facadeDiag);
                if (!string.IsNullOrEmpty(allDebug))
                    log.AppendLine(allDebug);
            }

            return true;
        }

        /// <summary>
        /// Returns the set difference of candidates minus accepted, compared by element id value.
        /// Candidate order and any duplicate candidates are kept, null lists count as empty, and
        /// null entries are skipped.
        /// </summary>
        private static List<Wall> BuildRejectedList(
            List<Wall> candidates,
            List<Wall> accepted)
        {
            var acceptedSet = new HashSet<long>(
                (accepted ?? new List<Wall>())
                    .Where(w => w != null)
                    .Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));

            return
                (candidates ?? new List<Wall>())
                    .Where(w => w != null && !acceptedSet.Contains(GalroLiaElementIdCompat.GetValue(w.Id)))
                    .ToList();
        }

        /// <summary>
        /// Matching ignores case, so "south" and "SOUTH" both give 0. Any other text, including
        /// null, gives -1.
        /// </summary>
        private static int SideNameToStableSideIndexAuto(string sideName)
        {
            if (string.Equals(sideName, "South", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(sideName, "East", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(sideName, "North", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(sideName, "West", StringComparison.OrdinalIgnoreCase)) return 3;
            return -1;
        }

        /// <summary>
        /// Does nothing without a log. Otherwise it writes the id lists for each stage, then one
        /// detail block per candidate wall with its station, its facade connections and its accept
        /// or reject outcome.
        /// </summary>
        private static void LogStableWallChainInputDiscoveryAuto(
            string sideName,
            List<Wall> allExterior,
            List<Wall> facadeParallel,
            List<Wall> visibleFacade,
            List<Wall> hiddenFacade,
            List<Wall> perpCandidates,
            List<Wall> accepted,
            List<Wall> rejected,
            IList<Wall> openingEngineChainWalls,
            XYZ stationAxis,
            int rejectedCount,
            StringBuilder log)
        {
            if (log == null) return;

            // These are the ids of the chain walls the opening engine currently uses. They are
            // compared against the accepted ids to show what the stable input adds.
            var engineIds = new HashSet<long>(
                (openingEngineChainWalls ?? new List<Wall>())
                    .Where(w => w != null)
                    .Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));

            var acceptedIds = (accepted ?? new List<Wall>())
                .Where(w => w != null)
                .Select(w => GalroLiaElementIdCompat.GetValue(w.Id))
                .ToList();

            // Keeps accepted ids that are not in the engine chain, in accepted order. For example,
            // accepted 10,11,12 against engine 11 gives 10,12.
            var addedBeyondEngine = acceptedIds
                .Where(id => !engineIds.Contains(id))
                .ToList();

            log.AppendLine();
            log.AppendLine("STABLE WALL-CHAIN INPUT DISCOVERY");
            log.AppendLine("---------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("allExteriorWallCount=" + (allExterior != null ? allExterior.Count : 0));
            log.AppendLine("facadeParallelCandidateIds="
                + string.Join(",", (facadeParallel ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id).ToString())));
            log.AppendLine("visibleFacadeWallIds="
                + string.Join(",", (visibleFacade ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id).ToString())));
            log.AppendLine("hiddenFacadeWallIds="
                + string.Join(",", (hiddenFacade ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id).ToString())));
            log.AppendLine("perpendicularCandidateIds="
                + string.Join(",", (perpCandidates ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id).ToString())));
            log.AppendLine("acceptedReferenceWallIds="
                + string.Join(",", acceptedIds));
            log.AppendLine("rejectedReferenceWallIds="
                + string.Join(",", (rejected ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id).ToString())));
            // The engine ids are sorted ascending so the line reads the same however the set is
            // enumerated.
            log.AppendLine("currentOpeningEngineChainWallIds="
                + string.Join(",", engineIds.OrderBy(id => id)));
            log.AppendLine("wallsAddedBeyondCurrentChainWalls="
                + string.Join(",", addedBeyondEngine));
            log.AppendLine("acceptedReferenceWallCount=" + acceptedIds.Count);
            log.AppendLine("rejectedCount=" + rejectedCount);

            // The accepted-id set makes the per-wall yes/no lookup cheap. The loop walks the
            // candidates, so accepted and rejected walls are both reported.
            var acceptedSet = new HashSet<long>(acceptedIds);
            foreach (var w in perpCandidates ?? new List<Wall>())
            {
                if (w == null) continue;
                XYZ s;
                XYZ e;
                // A wall without a plan segment is skipped silently, so there can be fewer detail
                // blocks than candidates.
                if (!TryGetWallPlanSegmentStableV2(w, out s, out e)) continue;
                var mid = (s + e) * 0.5;
                // The station is the segment midpoint, passed through Flatten and projected onto
                // stationAxis, in feet, and it is converted to millimetres when logged. Without an
                // axis it is 0.
                double stationFt = stationAxis != null ? Flatten(mid).DotProduct(stationAxis) : 0.0;

                // Connections are checked against the visible and hidden sets the caller passes
                // in, which are the filter's visible set and the caller's own hidden set.
                var connectedVisible = FindConnectedFacadeIdsStableV2(w, visibleFacade ?? new List<Wall>());
                var connectedHidden = FindConnectedFacadeIdsStableV2(w, hiddenFacade ?? new List<Wall>());
                bool insideSide = true;
                bool isAccepted = acceptedSet.Contains(GalroLiaElementIdCompat.GetValue(w.Id));

                log.AppendLine("wallId=" + GalroLiaElementIdCompat.GetValue(w.Id));
                log.AppendLine("wallDirection=" + FormatXyz((e - s).Normalize()));
                log.AppendLine("stationMm=" + FtToMm(stationFt));
                log.AppendLine("connectedVisibleFacadeIds=" + string.Join(",", connectedVisible));
                log.AppendLine("connectedHiddenFacadeIds=" + string.Join(",", connectedHidden));
                log.AppendLine("insideSideProjection=" + (insideSide ? "yes" : "no"));
                log.AppendLine("acceptedIntoStableWallChainInput=" + (isAccepted ? "yes" : "no"));
                // The reason follows the filter's wording: a wall touching any hidden facade wall
                // is reported as hidden-only, otherwise as not connected. Accepted walls get an
                // empty reason.
                log.AppendLine("rejectionReason=" + (isAccepted ? string.Empty : (connectedHidden.Count > 0 ? "connected only to hidden facade" : "not connected to visible facade")));
            }
        }

        /// <summary>
        /// Collects the walls running across the side that overlap the span,
        /// ordered along the side.
        /// </summary>
        private static List<Wall> CollectAutomaticReferenceWallsStableV2(
            List<Wall> exteriorWalls,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double spanTol)
        {
            // For South and North (0, 2) the candidates are vertical walls, and for East and West
            // horizontal ones. In both cases the wall must overlap the X span and the Y span
            // within spanTol.
            var cand = new List<Wall>();
            foreach (var wall in exteriorWalls)
            {
                if (side == 0 || side == 2)
                {
                    if (!WallIsVerticalStableV2(wall))
                        continue;
                    if (!WallOverlapsSpanInXStableV2(wall, minX, maxX, spanTol))
                        continue;
                    if (!WallOverlapsSpanInYStableV2(wall, minY, maxY, spanTol))
                        continue;
                }
                else
                {
                    if (!WallIsHorizontalStableV2(wall))
                        continue;
                    if (!WallOverlapsSpanInXStableV2(wall, minX, maxX, spanTol))
                        continue;
                    if (!WallOverlapsSpanInYStableV2(wall, minY, maxY, spanTol))
                        continue;
                }

                cand.Add(wall);
            }

            // Sort rules: South by ascending mid X, East by ascending mid Y, North by descending
            // mid X, West by descending mid Y.
            if (side == 0)
                return cand.OrderBy(WallMidXStableV2).ToList();
            if (side == 1)
                return cand.OrderBy(WallMidYStableV2).ToList();
            if (side == 2)
                return cand.OrderByDescending(WallMidXStableV2).ToList();

            return cand.OrderByDescending(WallMidYStableV2).ToList();
        }

        /// <summary>
        /// Keeps only the candidate walls that connect to a facade wall visible
        /// from the side.
        /// </summary>
        private static List<Wall> FilterReferenceWallsByVisibleFacadeConnectivityStableV2(
            List<Wall> perpCandidates,
            List<Wall> blockWalls,
            int side,
            out string exposureDebug,
            out int rejectedCount,
            out List<Wall> visibleFacade)
        {
            // The count grows once for every candidate that fails the connection test. It is
            // reported separately from the list of rejected walls.
            rejectedCount = 0;
            var accepted = new List<Wall>();
            var diag = new StringBuilder();

            // The facade split is recomputed from the block walls rather than taken from the
            // caller. The visible half goes out to the caller, and the hidden half is used here
            // only to word rejection reasons.
            var facadeParallel = CollectFacadeParallelWallsForSideStableV2(blockWalls, side);
            List<Wall> hiddenFacade;
            BuildVisibleFacadeSetStableV2(facadeParallel, blockWalls, side, out visibleFacade, out hiddenFacade, out string facadeDiag);
            diag.AppendLine(facadeDiag);
            diag.AppendLine("  facadeParallel=" + facadeParallel.Count + ", visibleFacade=" + visibleFacade.Count + ", hiddenFacade=" + hiddenFacade.Count + ", perpCandidates=" + (perpCandidates?.Count ?? 0));

            // The visible id list is written only when at least one facade wall is exposed.
            if (visibleFacade.Count > 0)
            {
                diag.Append("  visibleFacadeIds=[");
                for (int i = 0; i < visibleFacade.Count; i++)
                {
                    if (i > 0) diag.Append(",");
                    diag.Append(GalroLiaElementIdCompat.GetValue(visibleFacade[i].Id));
                }
                diag.AppendLine("]");
            }

            if (perpCandidates != null)
            {
                foreach (var w in perpCandidates)
                {
                    // Acceptance depends only on connection to a visible facade wall. The ids of
                    // the connected visible walls are logged with each accepted wall.
                    if (DoesPerpendicularWallConnectToVisibleFacadeStableV2(w, visibleFacade, out var connectedVisibleIds))
                    {
                        accepted.Add(w);
                        diag.AppendLine("  accepted id=" + GalroLiaElementIdCompat.GetValue(w.Id) + ", connectedToVisible=[" + string.Join(",", connectedVisibleIds) + "]");
                    }
                    else
                    {
                        rejectedCount++;
                        // A failed wall is checked against the hidden facade only to choose its
                        // reason text. This never changes the outcome.
                        var connectedHiddenIds = FindConnectedFacadeIdsStableV2(w, hiddenFacade);
                        if (connectedHiddenIds.Count > 0)
                            diag.AppendLine("  rejected id=" + GalroLiaElementIdCompat.GetValue(w.Id) + ", reason=connected only to hidden facade, hiddenIds=[" + string.Join(",", connectedHiddenIds) + "]");
                        else
                            diag.AppendLine("  rejected id=" + GalroLiaElementIdCompat.GetValue(w.Id) + ", reason=not connected to visible facade");
                    }
                }
            }

            exposureDebug = diag.ToString().TrimEnd();
            // This is a guard so the caller never receives a null visible list.
            if (visibleFacade == null) visibleFacade = new List<Wall>();

            // The accepted walls are sorted again with the same side rules as the collector, so
            // the output is ordered along the side even if the candidates were not.
            if (side == 0)
                return accepted.OrderBy(WallMidXStableV2).ToList();
            if (side == 1)
                return accepted.OrderBy(WallMidYStableV2).ToList();
            if (side == 2)
                return accepted.OrderByDescending(WallMidXStableV2).ToList();
            return accepted.OrderByDescending(WallMidYStableV2).ToList();
        }

        /// <summary>
        /// Facade walls run along the side, the opposite orientation to the candidates: horizontal
        /// for South and North, vertical for East and West. A null input yields an empty list.
        /// </summary>
        private static List<Wall> CollectFacadeParallelWallsForSideStableV2(List<Wall> blockWalls, int side)
        {
            var facadeParallel = new List<Wall>();
            if (blockWalls == null) return facadeParallel;

            foreach (var w in blockWalls)
            {
                if (side == 0 || side == 2)
                {
                    if (!WallIsHorizontalStableV2(w)) continue;
                    facadeParallel.Add(w);
                }
                else
                {
                    if (!WallIsVerticalStableV2(w)) continue;
                    facadeParallel.Add(w);
                }
            }

            return facadeParallel;
        }

        /// <summary>
        /// Every facade wall lands in exactly one of visible or hidden, as decided by
        /// IsFacadeSegmentVisibleFromSideStableV2 against all the block walls. Its exposed and
        /// total sample counts are logged, for example "exposed 3/5 samples".
        /// </summary>
        private static void BuildVisibleFacadeSetStableV2(
            List<Wall> facadeParallel,
            List<Wall> blockWalls,
            int side,
            out List<Wall> visible,
            out List<Wall> hidden,
            out string facadeDiag)
        {
            visible = new List<Wall>();
            hidden = new List<Wall>();
            var diag = new StringBuilder();
            // This header line is always present, so the returned diagnostic is never empty even
            // when there are no facade walls.
            diag.AppendLine("  facade visibility:");

            foreach (var f in facadeParallel)
            {
                if (IsFacadeSegmentVisibleFromSideStableV2(f, blockWalls, side, out var exposed, out var total))
                {
                    visible.Add(f);
                    diag.AppendLine("    visible id=" + GalroLiaElementIdCompat.GetValue(f.Id) + " (exposed " + exposed + "/" + total + " samples)");
                }
                else
                {
                    hidden.Add(f);
                    diag.AppendLine("    hidden id=" + GalroLiaElementIdCompat.GetValue(f.Id) + " (exposed " + exposed + "/" + total + " samples)");
                }
            }

            // The trailing newline is trimmed so callers can append the text as a single log
            // entry.
            facadeDiag = diag.ToString().TrimEnd();
        }
    }
}
