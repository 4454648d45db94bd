/*
 * Picks, for one side of a block (side index 0 to 3), the perpendicular exterior walls that may
 * serve as dimension reference walls, and logs why each was kept or dropped. Sides 0 and 2 pair
 * horizontal facade walls with vertical reference walls; sides 1 and 3 pair vertical facade walls
 * with horizontal ones. Facade-parallel walls are first split into visible and hidden by sampling
 * rays that leave each wall in the side's outward direction. A perpendicular candidate is accepted
 * only if its centerline comes within tolerance of a visible facade wall. The accepted list is
 * then sorted along the side, and the debug report repeats the same connectivity checks against
 * the opening engine's chain walls.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json;
using RevitAIPlugin.Shared;
using RevitAPIUI = Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Debug-only deterministic block that snapshots the exact facade used by opening marker generation.
        /// The opening engine already treats WallChainWalls as the exterior facade source; this report makes that transparent.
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
            // A null log turns the whole report into a no-op, so none of the id lists below are
            // built.
            if (log == null)
            {
                return;
            }

            // Null lists and null walls are treated as empty throughout, so this report never
            // throws on partial input; ids are compared as longs from GalroLiaElementIdCompat.
            HashSet<long> openingChainIds = new HashSet<long>((openingEngineChainWalls ?? new List<Wall>())
                .Where(w => w != null)
                .Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));
            // Keeps the input order and any duplicates of the accepted list, so the accepted ids
            // and their count print exactly as passed in.
            List<long> acceptedIds = (accepted ?? new List<Wall>())
                .Where(w => w != null)
                .Select(w => GalroLiaElementIdCompat.GetValue(w.Id))
                .ToList();
            // Example: accepted ids [5,7,9] with opening-chain ids {7} gives 5,9. The result keeps
            // the accepted order.
            List<long> wallsAddedBeyondOpeningChain = acceptedIds
                .Where(id => !openingChainIds.Contains(id))
                .ToList();

            log.AppendLine();
            log.AppendLine("STABLE WALL-CHAIN INPUT DISCOVERY");
            log.AppendLine("---------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("allExteriorWallCount=" + (allExterior?.Count ?? 0));
            log.AppendLine("facadeParallelCandidateIds=" + string.Join(",", (facadeParallel ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
            log.AppendLine("visibleFacadeWallIds=" + string.Join(",", (visibleFacade ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
            log.AppendLine("hiddenFacadeWallIds=" + string.Join(",", (hiddenFacade ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
            log.AppendLine("perpendicularCandidateIds=" + string.Join(",", (perpCandidates ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
            log.AppendLine("acceptedReferenceWallIds=" + string.Join(",", acceptedIds));
            log.AppendLine("rejectedReferenceWallIds=" + string.Join(",", (rejected ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
            // The chain ids come from a HashSet, which has no defined order, so they are sorted
            // ascending. The other lists print in the order the caller gave them.
            log.AppendLine("currentOpeningEngineChainWallIds=" + string.Join(",", openingChainIds.OrderBy(id => id)));
            log.AppendLine("wallsAddedBeyondCurrentChainWalls=" + string.Join(",", wallsAddedBeyondOpeningChain));
            log.AppendLine("acceptedReferenceWallCount=" + acceptedIds.Count);
            log.AppendLine("rejectedCount=" + rejectedCount);

            HashSet<long> acceptedIdSet = new HashSet<long>(acceptedIds);

            // Connectivity is recomputed for each candidate here, while the yes/no verdict is read
            // from the accepted list. Candidates without a plan segment produce no lines at all.
            foreach (Wall wall in perpCandidates ?? new List<Wall>())
            {
                if (wall == null || !TryGetWallPlanSegmentStableV2(wall, out XYZ a0, out XYZ a1))
                {
                    continue;
                }

                XYZ mid = (a0 + a1) * 0.5;
                // The station is the projection of the flattened wall midpoint onto stationAxis,
                // in feet, and is converted to millimetres when printed. With no axis it is
                // reported as 0.
                double stationFt = stationAxis != null ? Flatten(mid).DotProduct(stationAxis) : 0.0;
                List<long> connectedVisibleIds = FindConnectedFacadeIdsStableV2(wall, visibleFacade ?? new List<Wall>());
                List<long> connectedHiddenIds = FindConnectedFacadeIdsStableV2(wall, hiddenFacade ?? new List<Wall>());
                bool insideSideProjection = true;
                bool isAccepted = acceptedIdSet.Contains(GalroLiaElementIdCompat.GetValue(wall.Id));

                log.AppendLine("wallId=" + GalroLiaElementIdCompat.GetValue(wall.Id));
                log.AppendLine("wallDirection=" + FormatXyz((a1 - a0).Normalize()));
                log.AppendLine("stationMm=" + FtToMm(stationFt));
                log.AppendLine("connectedVisibleFacadeIds=" + string.Join(",", connectedVisibleIds));
                log.AppendLine("connectedHiddenFacadeIds=" + string.Join(",", connectedHiddenIds));
                log.AppendLine("insideSideProjection=" + (insideSideProjection ? "yes" : "no"));
                log.AppendLine("acceptedIntoStableWallChainInput=" + (isAccepted ? "yes" : "no"));
                // The reason text uses the same wording as the filter's summary. A candidate
                // touching any hidden facade wall is reported as hidden-connected, otherwise as
                // not connected.
                log.AppendLine("rejectionReason=" + (isAccepted
                    ? string.Empty
                    : (connectedHiddenIds.Count > 0
                        ? "connected only to hidden facade"
                        : "not connected to visible facade")));
            }
        }

        /// <summary>Collect side-parallel exterior walls whose lateral span overlaps the current block span (no arbitrary max count).</summary>
        private static List<Wall> CollectAutomaticReferenceWallsStableV2(
            List<Wall> exteriorWalls,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double spanTol)
        {
            // exteriorWalls must not be null, since foreach on null throws. Each wall is kept only
            // if it has the right orientation and overlaps both span ranges widened by spanTol.
            List<Wall> picked = new List<Wall>();
            foreach (Wall w in exteriorWalls)
            {
                // Sides 0 and 2 take vertical walls, and sides 1 and 3 take horizontal ones. Both
                // branches apply the same X and Y overlap tests.
                if (side == 0 || side == 2)
                {
                    if (!WallIsVerticalStableV2(w)) continue;
                    if (!WallOverlapsSpanInXStableV2(w, minX, maxX, spanTol)) continue;
                    if (!WallOverlapsSpanInYStableV2(w, minY, maxY, spanTol)) continue;
                }
                else
                {
                    if (!WallIsHorizontalStableV2(w)) continue;
                    if (!WallOverlapsSpanInXStableV2(w, minX, maxX, spanTol)) continue;
                    if (!WallOverlapsSpanInYStableV2(w, minY, maxY, spanTol)) continue;
                }

                picked.Add(w);
            }

            // Sorting runs along the side: side 0 by ascending mid X, side 1 by ascending mid Y,
            // side 2 by descending mid X, side 3 by descending mid Y. OrderBy is stable, so ties
            // keep their input order.
            if (side == 0) return picked.OrderBy(WallMidXStableV2).ToList();
            if (side == 1) return picked.OrderBy(WallMidYStableV2).ToList();
            if (side == 2) return picked.OrderByDescending(WallMidXStableV2).ToList();
            return picked.OrderByDescending(WallMidYStableV2).ToList();
        }

        /// <summary>
        /// Keeps only perpendicular walls connected (within <see cref="StableWallFacadeConnectTolFt"/>) to a facade
        /// wall parallel to the side whose segment is visible from that side; discards others and
        /// logs a compact, human-readable summary of the visibility + connectivity decisions.
        /// </summary>
        private static List<Wall> FilterReferenceWallsByVisibleFacadeConnectivityStableV2(
            List<Wall> perpCandidates,
            List<Wall> blockWalls,
            int side,
            out string exposureDebug,
            out int rejectedCount,
            out List<Wall> visibleFacade)
        {
            rejectedCount = 0;
            List<Wall> accepted = new List<Wall>();
            StringBuilder summary = new StringBuilder();
            // The facade is drawn from blockWalls and not from the candidates, so blockWalls
            // decides both what counts as facade and what can block it.
            List<Wall> facadeParallel = CollectFacadeParallelWallsForSideStableV2(blockWalls, side);
            List<Wall> hidden;
            string facadeDiag;
            // The visible and hidden lists are always non-null after this call, so the counts
            // below are safe even when blockWalls is empty.
            BuildVisibleFacadeSetStableV2(facadeParallel, blockWalls, side, out visibleFacade, out hidden, out facadeDiag);
            summary.AppendLine(facadeDiag);
            summary.AppendLine(
                "  facadeParallel=" + facadeParallel.Count +
                ", visibleFacade=" + visibleFacade.Count +
                ", hiddenFacade=" + hidden.Count +
                ", perpCandidates=" + (perpCandidates?.Count ?? 0));

            // The id list is printed only when at least one facade wall is visible. With none
            // visible, every candidate below is rejected.
            if (visibleFacade.Count > 0)
            {
                summary.Append("  visibleFacadeIds=[");
                for (int i = 0; i < visibleFacade.Count; i++)
                {
                    if (i > 0) summary.Append(",");
                    summary.Append(GalroLiaElementIdCompat.GetValue(visibleFacade[i].Id));
                }
                summary.AppendLine("]");
            }

            // A null candidate list yields an empty result and rejectedCount 0, with only the
            // facade summary logged.
            if (perpCandidates != null)
            {
                foreach (Wall wall in perpCandidates)
                {
                    List<long> connectedVisible;
                    if (DoesPerpendicularWallConnectToVisibleFacadeStableV2(wall, visibleFacade, out connectedVisible))
                    {
                        accepted.Add(wall);
                        summary.AppendLine(
                            "  accepted id=" + GalroLiaElementIdCompat.GetValue(wall.Id) +
                            ", connectedToVisible=[" + string.Join(",", connectedVisible) + "]");
                    }
                    else
                    {
                        rejectedCount++;
                        // The hidden-facade lookup only chooses the rejection text. It never
                        // changes whether a wall is accepted.
                        List<long> connectedHidden = FindConnectedFacadeIdsStableV2(wall, hidden);
                        if (connectedHidden.Count > 0)
                        {
                            summary.AppendLine(
                                "  rejected id=" + GalroLiaElementIdCompat.GetValue(wall.Id) +
                                ", reason=connected only to hidden facade" +
                                ", hiddenIds=[" + string.Join(",", connectedHidden) + "]");
                        }
                        else
                        {
                            summary.AppendLine(
                                "  rejected id=" + GalroLiaElementIdCompat.GetValue(wall.Id) +
                                ", reason=not connected to visible facade");
                        }
                    }
                }
            }

            // The trailing newline is trimmed so callers can append the block as one entry.
            exposureDebug = summary.ToString().TrimEnd();
            if (visibleFacade == null) visibleFacade = new List<Wall>();

            // This uses the same side-based ordering as CollectAutomaticReferenceWallsStableV2, so
            // both lists run in the same direction.
            if (side == 0) return accepted.OrderBy(WallMidXStableV2).ToList();
            if (side == 1) return accepted.OrderBy(WallMidYStableV2).ToList();
            if (side == 2) return accepted.OrderByDescending(WallMidXStableV2).ToList();
            return accepted.OrderByDescending(WallMidYStableV2).ToList();
        }

        /// <summary>Walls parallel to the inspected side's facade (horizontal for W/E sides, vertical for S/N).</summary>
        private static List<Wall> CollectFacadeParallelWallsForSideStableV2(List<Wall> blockWalls, int side)
        {
            // A null blockWalls gives an empty facade, which in turn makes every perpendicular
            // candidate fail the connectivity test.
            List<Wall> result = new List<Wall>();
            if (blockWalls == null) return result;
            foreach (Wall wall in blockWalls)
            {
                if (side == 0 || side == 2)
                {
                    // For sides 0 and 2 the facade is horizontal, the opposite orientation from
                    // the reference walls picked for those sides.
                    if (WallIsHorizontalStableV2(wall)) result.Add(wall);
                }
                else
                {
                    if (WallIsVerticalStableV2(wall)) result.Add(wall);
                }
            }
            return result;
        }

        /// <summary>
        /// Splits facade-parallel walls into those actually visible from the given side (outward ray reaches
        /// them unblocked along enough of their span) and hidden ones. Logs a
        /// per-wall line with sample counts so the visibility cut stays auditable without drawing markers.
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
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("  facade visibility:");
            // Each facade wall lands in exactly one of the two lists, and a diagnostic line is
            // written for it either way.
            foreach (Wall w in facadeParallel)
            {
                int exposed;
                int samples;
                bool seen = IsFacadeSegmentVisibleFromSideStableV2(w, blockWalls, side, out exposed, out samples);
                if (seen)
                {
                    visible.Add(w);
                    sb.AppendLine("    visible id=" + GalroLiaElementIdCompat.GetValue(w.Id) + " (exposed " + exposed + "/" + samples + " samples)");
                }
                else
                {
                    hidden.Add(w);
                    sb.AppendLine("    hidden id=" + GalroLiaElementIdCompat.GetValue(w.Id) + " (exposed " + exposed + "/" + samples + " samples)");
                }
            }
            facadeDiag = sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Visibility test: sample span of facade wall; an outward ray from each sample is blocked if it runs
        /// through any blocking wall (paralel or perpendicular). Segment is "visible" if at least two samples
        /// survive (or ≥25 % of samples do).
        /// </summary>
        private static bool IsFacadeSegmentVisibleFromSideStableV2(
            Wall facade,
            List<Wall> blockWalls,
            int side,
            out int exposedCount,
            out int sampleCount)
        {
            exposedCount = 0;
            sampleCount = 0;
            XYZ a0, a1;
            // A wall without a plan segment counts as hidden, with 0/0 samples.
            if (!TryGetWallPlanSegmentStableV2(facade, out a0, out a1)) return false;

            double len = a0.DistanceTo(a1);
            // Takes roughly one sample per 2 ft, at least 5 and at most 21. Examples: 10 ft gives
            // 5 samples, 30 ft gives 15, and 60 ft gives 21.
            int samples = Math.Max(5, (int)Math.Ceiling(len / 2.0));
            if (samples > 21) samples = 21;
            // A wall shorter than the foreground tolerance is tested with a single sample at its
            // midpoint.
            if (len < StableWallExposureForegroundTolFt) samples = 1;

            XYZ outward = GetOutwardUnitStableV2(side);
            for (int i = 0; i < samples; i++)
            {
                // With several samples, t runs from 0 to 1 inclusive, so both wall ends are
                // tested. Example: 5 samples give t = 0, 0.25, 0.5, 0.75 and 1.
                double t = samples == 1 ? 0.5 : i / (double)(samples - 1);
                XYZ sample = a0 + (a1 - a0) * t;
                sampleCount++;
                if (!IsOutwardRayBlockedStableV2(sample, outward, facade, blockWalls, side))
                {
                    exposedCount++;
                }
            }

            if (sampleCount == 0) return false;
            // Two exposed samples always suffice. The 25 % rule only adds a case when there is one
            // sample: with 5 or more samples, a single exposed one is at most 20 %.
            if (exposedCount >= 2) return true;
            return exposedCount / (double)sampleCount >= 0.25;
        }

        /// <summary>Outward ray from a sample, treating every other wall in blockWalls as a potential blocker (including perpendicular cul-de-sac walls).</summary>
        private static bool IsOutwardRayBlockedStableV2(
            XYZ sample,
            XYZ outward,
            Wall self,
            List<Wall> blockWalls,
            int side)
        {
            double selfHalf = GetWallHalfWidthStableV2(self);
            // The ray starts at plan height z = 0 and is pushed outward by at least the wall's own
            // half thickness. This places it outside the facade wall's outer face before other
            // walls are tested.
            XYZ rayOrigin = new XYZ(sample.X, sample.Y, 0.0) + outward * Math.Max(selfHalf, StableWallExposureForegroundTolFt);

            foreach (Wall other in blockWalls)
            {
                // Only the wall being tested is skipped, by element id. Every other block wall,
                // parallel or perpendicular, can block the ray.
                if (other == null || other.Id == self.Id) continue;
                XYZ b0, b1;
                if (!TryGetWallPlanSegmentStableV2(other, out b0, out b1)) continue;
                double otherHalf = GetWallHalfWidthStableV2(other);
                if (DoesOutwardRayHitWallStableV2(rayOrigin, outward, side, b0, b1, otherHalf))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Segment–ray test for axis-parallel walls and for walls whose center segment spans the
        /// offset ray origin. Uses half-thickness + planar tolerance.
        /// </summary>
        private static bool DoesOutwardRayHitWallStableV2(
            XYZ rayOrigin,
            XYZ outward,
            int side,
            XYZ segA,
            XYZ segB,
            double halfWidth)
        {
            // Walls are treated as bands: a wall counts if its centerline lies within half its
            // thickness plus the foreground tolerance of the ray.
            double thr = halfWidth + StableWallExposureForegroundTolFt;
            if (side == 0 || side == 2)
            {
                double rayX = rayOrigin.X;
                double minX = Math.Min(segA.X, segB.X);
                double maxX = Math.Max(segA.X, segB.X);
                double minY = Math.Min(segA.Y, segB.Y);
                double maxY = Math.Max(segA.Y, segB.Y);

                // This case covers a wall running along the ray, meaning it is narrow in X and
                // long in Y. It blocks only if it lies on the ray's line and sits wholly beyond
                // the origin.
                if (Math.Abs(segA.X - segB.X) <= thr && Math.Abs(segA.Y - segB.Y) > thr)
                {
                    double wallX = 0.5 * (segA.X + segB.X);
                    if (Math.Abs(wallX - rayX) > thr) return false;
                    // For side 0 a blocker must lie entirely below the origin's Y, and for side 2
                    // entirely above it, each by more than the tolerance.
                    if (side == 0) return maxY < rayOrigin.Y - StableWallExposureForegroundTolFt;
                    return minY > rayOrigin.Y + StableWallExposureForegroundTolFt;
                }

                // Any other wall blocks if the ray's X falls within its widened X range and its
                // mid Y lies beyond the origin in the side's direction.
                if (rayX < minX - thr || rayX > maxX + thr) return false;
                double yMid = 0.5 * (segA.Y + segB.Y);
                if (side == 0) return yMid < rayOrigin.Y - StableWallExposureForegroundTolFt;
                return yMid > rayOrigin.Y + StableWallExposureForegroundTolFt;
            }

            double rayY = rayOrigin.Y;
            double minX2 = Math.Min(segA.X, segB.X);
            double maxX2 = Math.Max(segA.X, segB.X);
            double minY2 = Math.Min(segA.Y, segB.Y);
            double maxY2 = Math.Max(segA.Y, segB.Y);

            // This mirrors the sides 0 and 2 logic with the axes swapped: the ray runs along X and
            // the wall along the ray is narrow in Y.
            if (Math.Abs(segA.Y - segB.Y) <= thr && Math.Abs(segA.X - segB.X) > thr)
            {
                double wallY = 0.5 * (segA.Y + segB.Y);
                if (Math.Abs(wallY - rayY) > thr) return false;
                // For side 3 a blocker must lie at smaller X than the origin. Any other side
                // value, in practice side 1, looks toward larger X.
                if (side == 3) return maxX2 < rayOrigin.X - StableWallExposureForegroundTolFt;
                return minX2 > rayOrigin.X + StableWallExposureForegroundTolFt;
            }

            if (rayY < minY2 - thr || rayY > maxY2 + thr) return false;
            double xMid = 0.5 * (segA.X + segB.X);
            if (side == 3) return xMid < rayOrigin.X - StableWallExposureForegroundTolFt;
            return xMid > rayOrigin.X + StableWallExposureForegroundTolFt;
        }

        private static bool DoesPerpendicularWallConnectToVisibleFacadeStableV2(
            Wall perp,
            List<Wall> visibleFacade,
            out List<long> connectedVisibleIds)
        {
            // Acceptance means that at least one visible facade wall lies within connect range.
            // The ids are passed out for the summary line.
            connectedVisibleIds = FindConnectedFacadeIdsStableV2(perp, visibleFacade);
            return connectedVisibleIds.Count > 0;
        }

        /// <summary>
        /// Centerline connectivity between two wall planes. Threshold: connect tolerance
        /// plus the half-thickness of both walls.
        /// </summary>
        private static List<long> FindConnectedFacadeIdsStableV2(Wall perp, List<Wall> facadeWalls)
        {
            List<long> ids = new List<long>();
            // A null wall or a null facade list returns an empty list, which callers read as not
            // connected.
            if (perp == null || facadeWalls == null) return ids;

            XYZ p0, p1;
            if (!TryGetWallPlanSegmentStableV2(perp, out p0, out p1)) return ids;
            double perpHalf = GetWallHalfWidthStableV2(perp);

            foreach (Wall fw in facadeWalls)
            {
                XYZ f0, f1;
                if (!TryGetWallPlanSegmentStableV2(fw, out f0, out f1)) continue;
                // Example: two walls 1 ft thick each add 0.5 ft to the threshold, so centerlines
                // up to StableWallFacadeConnectTolFt + 1 ft apart still count as connected.
                double thr = StableWallFacadeConnectTolFt + perpHalf + GetWallHalfWidthStableV2(fw);
                if (!SegmentsIntersectOrTouchPlanStableV2(p0, p1, f0, f1, thr)) continue;
                ids.Add(GalroLiaElementIdCompat.GetValue(fw.Id));
            }

            return ids;
        }

        private static bool SegmentsIntersectOrTouchPlanStableV2(XYZ a0, XYZ a1, XYZ b0, XYZ b1, double tol)
        {
            return DistanceBetweenPlanSegmentsStableV2(a0, a1, b0, b1) <= tol;
        }

        private static double DistanceBetweenPlanSegmentsStableV2(XYZ a0, XYZ a1, XYZ b0, XYZ b1)
        {
            // Crossing segments are at distance 0. Otherwise the closest approach of two plan
            // segments is at an endpoint of one of them, so the minimum of the four
            // endpoint-to-segment distances is exact.
            if (PlanSegmentsIntersectStableV2(a0, a1, b0, b1)) return 0.0;
            return Math.Min(
                Math.Min(DistancePointToSegmentStableV2(a0, b0, b1), DistancePointToSegmentStableV2(a1, b0, b1)),
                Math.Min(DistancePointToSegmentStableV2(b0, a0, a1), DistancePointToSegmentStableV2(b1, a0, a1)));
        }
    }
}
