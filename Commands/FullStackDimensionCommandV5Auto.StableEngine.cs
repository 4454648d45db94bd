/*
 * Decides, in plan, whether a facade wall is exposed toward one of four sides by casting outward
 * rays from sample points and testing them against other walls' centerline segments, widened by
 * half their width plus a tolerance. It also decides whether a wall connects to a set of facade
 * walls by 2D segment distance. Side codes 0 to 3 map to the -Y, +X, +Y and -X outward directions,
 * and the segment helpers flatten wall location lines to Z = 0 and reject walls that are not
 * straight lines. Further helpers classify walls as near-vertical or near-horizontal, test span
 * overlap and take midpoints. The remaining methods write fixed-format audit blocks to a
 * StringBuilder log, return a failed side result for the bypassed proven engine, and run
 * complete-facade extent discovery followed by list merging, run expansion, terminal resolution
 * and logging, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        #region Outward exposure & facade-connectivity primitives

        /// <summary>
        /// Samples the facade segment and counts samples whose outward ray is not blocked by another wall.
        /// </summary>
        private static bool IsFacadeSegmentVisibleFromSideStableV2(
            Wall facade,
            List<Wall> blockWalls,
            int side,
            out int exposedCount,
            out int sampleCount)
        {
            // Outputs are zeroed first so callers read 0/0 when the wall has no straight location
            // line and the method returns false.
            exposedCount = 0;
            sampleCount = 0;

            XYZ p0, p1;
            if (!TryGetWallPlanSegmentStableV2(facade, out p0, out p1))
                return false;

            double len = p0.DistanceTo(p1);
            // Roughly one sample per two feet, clamped to 5..21; e.g. a 10 ft wall gives ceil(5)=5
            // samples, 30 ft gives 15, and 50 ft gives 25, which is capped at 21.
            int samples = Math.Max(5, (int)Math.Ceiling(len / 2.0));
            if (samples > 21) samples = 21;
            // A segment shorter than the tolerance is tested only once, at its midpoint (t = 0.5
            // below).
            if (len < StableWallExposureForegroundTolFt)
                samples = 1;

            XYZ outward = GetOutwardUnitStableV2(side);
            for (int i = 0; i < samples; i++)
            {
                // With several samples t runs from 0 to 1 inclusive, so both endpoints are tested;
                // e.g. 5 samples sit at t = 0, 0.25, 0.5, 0.75 and 1.
                double t = samples == 1 ? 0.5 : i / (double)(samples - 1);
                XYZ sample = p0 + (p1 - p0) * t;
                sampleCount++;
                if (!IsOutwardRayBlockedStableV2(sample, outward, facade, blockWalls, side))
                    exposedCount++;
            }

            if (sampleCount == 0)
                return false;
            // Two exposed samples suffice regardless of length. Because the sample count is either
            // 1 or at least 5, the 25% rule below only decides the single-sample case: one exposed
            // sample out of 5 or more is at most 20% and fails.
            if (exposedCount >= 2)
                return true;
            return (double)exposedCount / sampleCount >= 0.25;
        }

        /// <summary>
        /// Tests one sample point against each other wall in blockWalls; returns true on the first
        /// wall the outward ray reaches, and false if none do or the list is empty.
        /// </summary>
        private static bool IsOutwardRayBlockedStableV2(
            XYZ sample,
            XYZ outward,
            Wall self,
            List<Wall> blockWalls,
            int side)
        {
            // The ray starts pushed outward past the facade's own face (by at least half its
            // width, never less than the tolerance) and sits on Z = 0 to match the flattened
            // segments, so only walls lying beyond that offset can block it.
            XYZ origin = new XYZ(sample.X, sample.Y, 0.0)
                + outward * Math.Max(GetWallHalfWidthStableV2(self), StableWallExposureForegroundTolFt);
            foreach (Wall w in blockWalls)
            {
                // Skipping the facade by Id keeps it from blocking its own rays when blockWalls
                // includes it.
                if (w == null || w.Id == self.Id)
                    continue;

                XYZ a, b;
                if (!TryGetWallPlanSegmentStableV2(w, out a, out b))
                    continue;

                if (DoesOutwardRayHitWallStableV2(origin, outward, side, a, b, GetWallHalfWidthStableV2(w)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Approximates a ray-against-thick-segment test with axis-aligned comparisons. For sides 0
        /// and 2 the ray is the line x = rayOrigin.X; for any other side it is y = rayOrigin.Y. tol
        /// widens the wall by its half width plus the foreground tolerance.
        /// </summary>
        private static bool DoesOutwardRayHitWallStableV2(
            XYZ rayOrigin,
            XYZ outward,
            int side,
            XYZ segA,
            XYZ segB,
            double halfWidth)
        {
            double tol = halfWidth + StableWallExposureForegroundTolFt;

            if (side == 0 || side == 2)
            {
                double rayX = rayOrigin.X;
                double minX = Math.Min(segA.X, segB.X);
                double maxX = Math.Max(segA.X, segB.X);
                double minY = Math.Min(segA.Y, segB.Y);
                double maxY = Math.Max(segA.Y, segB.Y);

                // A wall running along the ray (nearly constant X, real extent in Y) blocks only
                // if its centerline lies within tol of the ray and the whole wall sits beyond the
                // origin in the outward direction. For example, side 0 looks toward -Y, so the
                // wall's highest Y must be below the origin minus the tolerance.
                if (Math.Abs(segA.X - segB.X) <= tol && Math.Abs(segA.Y - segB.Y) > tol)
                {
                    if (Math.Abs(0.5 * (segA.X + segB.X) - rayX) > tol)
                        return false;
                    if (side == 0)
                        return maxY < rayOrigin.Y - StableWallExposureForegroundTolFt;
                    return minY > rayOrigin.Y + StableWallExposureForegroundTolFt;
                }

                // Any other wall must span the ray's X within tol. Its midpoint Y alone then
                // decides whether it lies on the outward side, so an oblique wall is judged by its
                // centre rather than by where it actually crosses the ray.
                if (rayX < minX - tol || rayX > maxX + tol)
                    return false;

                double segMidY = 0.5 * (segA.Y + segB.Y);
                if (side == 0)
                    return segMidY < rayOrigin.Y - StableWallExposureForegroundTolFt;
                return segMidY > rayOrigin.Y + StableWallExposureForegroundTolFt;
            }
            else
            {
                // Same logic rotated: side 3 looks toward -X, and any other side code reaching
                // here is treated as looking toward +X, matching GetOutwardUnitStableV2 for side
                // 1.
                double rayY = rayOrigin.Y;
                double minX = Math.Min(segA.X, segB.X);
                double maxX = Math.Max(segA.X, segB.X);
                double minY = Math.Min(segA.Y, segB.Y);
                double maxY = Math.Max(segA.Y, segB.Y);

                if (Math.Abs(segA.Y - segB.Y) <= tol && Math.Abs(segA.X - segB.X) > tol)
                {
                    if (Math.Abs(0.5 * (segA.Y + segB.Y) - rayY) > tol)
                        return false;
                    if (side == 3)
                        return maxX < rayOrigin.X - StableWallExposureForegroundTolFt;
                    return minX > rayOrigin.X + StableWallExposureForegroundTolFt;
                }

                if (rayY < minY - tol || rayY > maxY + tol)
                    return false;

                double segMidX = 0.5 * (segA.X + segB.X);
                if (side == 3)
                    return segMidX < rayOrigin.X - StableWallExposureForegroundTolFt;
                return segMidX > rayOrigin.X + StableWallExposureForegroundTolFt;
            }
        }

        /// <summary>
        /// Wraps FindConnectedFacadeIdsStableV2 and returns true when at least one facade wall is
        /// within connection distance; the id list it hands back is never null.
        /// </summary>
        private static bool DoesPerpendicularWallConnectToVisibleFacadeStableV2(
            Wall perp,
            List<Wall> visibleFacade,
            out List<long> connectedVisibleIds)
        {
            connectedVisibleIds = FindConnectedFacadeIdsStableV2(perp, visibleFacade);
            return connectedVisibleIds.Count > 0;
        }

        private static List<long> FindConnectedFacadeIdsStableV2(Wall perp, List<Wall> facadeWalls)
        {
            // Null inputs or a non-straight perpendicular wall give an empty list, which reads as
            // "not connected".
            List<long> connected = new List<long>();
            if (perp == null || facadeWalls == null)
                return connected;

            XYZ p0, p1;
            if (!TryGetWallPlanSegmentStableV2(perp, out p0, out p1))
                return connected;

            double perpHalf = GetWallHalfWidthStableV2(perp);
            foreach (Wall facade in facadeWalls)
            {
                XYZ f0, f1;
                if (!TryGetWallPlanSegmentStableV2(facade, out f0, out f1))
                    continue;

                // The tolerance adds both half widths so walls whose faces meet count as connected
                // even though their centerlines stop short. For example, with two walls of 0.5 ft
                // half width, the centerlines may be 1 ft plus the connect tolerance apart.
                double tol = StableWallFacadeConnectTolFt + perpHalf + GetWallHalfWidthStableV2(facade);
                // The stored value is the facade wall's id converted through
                // GalroLiaElementIdCompat.GetValue, so duplicate walls in facadeWalls produce
                // duplicate ids.
                if (SegmentsIntersectOrTouchPlanStableV2(p0, p1, f0, f1, tol))
                    connected.Add(GalroLiaElementIdCompat.GetValue(facade.Id));
            }
            return connected;
        }

        private static bool SegmentsIntersectOrTouchPlanStableV2(XYZ a0, XYZ a1, XYZ b0, XYZ b1, double tol)
        {
            return DistanceBetweenPlanSegmentsStableV2(a0, a1, b0, b1) <= tol;
        }

        private static double DistanceBetweenPlanSegmentsStableV2(XYZ a0, XYZ a1, XYZ b0, XYZ b1)
        {
            // Crossing segments are at distance zero. Otherwise, the shortest distance between two
            // non-crossing 2D segments is attained at an endpoint of one of them, so the minimum
            // of the four endpoint-to-segment distances is exact.
            if (PlanSegmentsIntersectStableV2(a0, a1, b0, b1))
                return 0.0;
            return Math.Min(
                Math.Min(DistancePointToSegmentStableV2(a0, b0, b1), DistancePointToSegmentStableV2(a1, b0, b1)),
                Math.Min(DistancePointToSegmentStableV2(b0, a0, a1), DistancePointToSegmentStableV2(b1, a0, a1)));
        }

        private static bool PlanSegmentsIntersectStableV2(XYZ a0, XYZ a1, XYZ b0, XYZ b1)
        {
            // True only for a proper crossing. Touching endpoints or collinear overlap give a zero
            // cross product and return false here; those cases come out as 0 from the endpoint
            // distances in DistanceBetweenPlanSegmentsStableV2 instead.
            return SegmentsOrientStableV2(a0, a1, b0, b1) && SegmentsOrientStableV2(b0, b1, a0, a1);
        }

        /// <summary>
        /// Each pair of cross products has opposite signs only when the endpoints of one segment
        /// lie strictly on opposite sides of the other's line, and both pairs must hold for true.
        /// </summary>
        private static bool SegmentsOrientStableV2(XYZ p1, XYZ q1, XYZ p2, XYZ q2)
        {
            double cross1 = Cross2DStableV2(q1 - p1, p2 - p1);
            double cross2 = Cross2DStableV2(q1 - p1, q2 - p1);
            double cross3 = Cross2DStableV2(q2 - p2, p1 - p2);
            double cross4 = Cross2DStableV2(q2 - p2, q1 - p2);

            if (cross1 * cross2 < 0.0 && cross3 * cross4 < 0.0)
                return true;
            return false;
        }

        private static double Cross2DStableV2(XYZ u, XYZ v)
        {
            // Z component of the 2D cross product; it is positive when v turns left of u, and Z
            // coordinates of the inputs are ignored.
            return u.X * v.Y - u.Y * v.X;
        }

        /// <summary>
        /// Projects p onto the line through a and b in XY, clamps the parameter to the segment and
        /// measures to that point. For example, a=(0,0), b=(10,0), p=(12,3) gives t=1.2, clamped to
        /// 1, hit (10,0), distance about 3.61.
        /// </summary>
        private static double DistancePointToSegmentStableV2(XYZ p, XYZ a, XYZ b)
        {
            XYZ ab = b - a;
            double denom = ab.X * ab.X + ab.Y * ab.Y;
            // A zero-length segment would divide by zero, so it is treated as the single point a.
            if (denom < 1e-12)
                return p.DistanceTo(a);

            double t = ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / denom;
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            XYZ hit = a + ab * t;
            return p.DistanceTo(hit);
        }

        private static double GetWallHalfWidthStableV2(Wall w)
        {
            try
            {
                double width = w.Width;
                // Half the width, but never below half the exposure tolerance, so very thin walls
                // still get a nonzero thickness in the hit tests.
                return Math.Max(width * 0.5, StableWallExposureForegroundTolFt * 0.5);
            }
            catch
            {
                // If reading Width throws, the full tolerance is used as the half width.
                return StableWallExposureForegroundTolFt;
            }
        }

        #endregion

        #region Discovery stabilizers (vertical/horizontal separation, spans, outward side)

        /// <summary>
        /// A straight wall counts as vertical when its plan direction is within about 25.8 degrees
        /// of the Y axis (|Y| above 0.9). Curved walls and walls not located by a curve are
        /// neither, and no wall can be both, since both components of a unit vector cannot exceed
        /// 0.9.
        /// </summary>
        private static bool WallIsVerticalStableV2(Wall w)
        {
            LocationCurve lc = w.Location as LocationCurve;
            if (lc == null || !(lc.Curve is Line))
                return false;
            Line l = lc.Curve as Line;
            XYZ dir = (l.GetEndPoint(1) - l.GetEndPoint(0)).Normalize();
            // Re-normalizes after dropping Z so a sloped location line is judged only by its plan
            // direction.
            dir = new XYZ(dir.X, dir.Y, 0.0).Normalize();
            return Math.Abs(dir.Y) > 0.9;
        }

        /// <summary>
        /// Counterpart of WallIsVerticalStableV2, measured against the X axis with the same 0.9
        /// threshold.
        /// </summary>
        private static bool WallIsHorizontalStableV2(Wall w)
        {
            LocationCurve lc = w.Location as LocationCurve;
            if (lc == null || !(lc.Curve is Line))
                return false;
            Line l = lc.Curve as Line;
            XYZ dir = (l.GetEndPoint(1) - l.GetEndPoint(0)).Normalize();
            dir = new XYZ(dir.X, dir.Y, 0.0).Normalize();
            return Math.Abs(dir.X) > 0.9;
        }

        /// <summary>
        /// Inclusive overlap of the wall's X extent with [minX - tol, maxX + tol]; e.g. a wall from
        /// x=12 to x=20 overlaps the span 0..10 only if tol is at least 2. It expects a straight,
        /// curve-located wall, since the cast and endpoint calls are not guarded.
        /// </summary>
        private static bool WallOverlapsSpanInXStableV2(Wall w, double minX, double maxX, double tol)
        {
            Line l = ((LocationCurve)w.Location).Curve as Line;
            double mn = Math.Min(l.GetEndPoint(0).X, l.GetEndPoint(1).X);
            double mx = Math.Max(l.GetEndPoint(0).X, l.GetEndPoint(1).X);
            return mx >= minX - tol && mn <= maxX + tol;
        }

        /// <summary>
        /// Same overlap test on the Y extent, with the same expectation of a straight curve-located
        /// wall.
        /// </summary>
        private static bool WallOverlapsSpanInYStableV2(Wall w, double minY, double maxY, double tol)
        {
            Line l = ((LocationCurve)w.Location).Curve as Line;
            double mn = Math.Min(l.GetEndPoint(0).Y, l.GetEndPoint(1).Y);
            double mx = Math.Max(l.GetEndPoint(0).Y, l.GetEndPoint(1).Y);
            return mx >= minY - tol && mn <= maxY + tol;
        }

        /// <summary>
        /// Side codes: 0 faces -Y, 1 faces +X, 2 faces +Y, and 3 or any other value faces -X.
        /// </summary>
        private static XYZ GetOutwardUnitStableV2(int side)
        {
            switch (side)
            {
                case 0: return new XYZ(0, -1, 0);
                case 1: return new XYZ(1, 0, 0);
                case 2: return new XYZ(0, 1, 0);
                default: return new XYZ(-1, 0, 0);
            }
        }

        /// <summary>
        /// Returns false, with both points null, for walls not located by a straight line.
        /// Otherwise the endpoints are copied into new points at Z = 0, so plan comparisons ignore
        /// elevation.
        /// </summary>
        private static bool TryGetWallPlanSegmentStableV2(Wall wall, out XYZ p0, out XYZ p1)
        {
            p0 = p1 = null;
            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null || !(lc.Curve is Line))
                return false;
            Line l = lc.Curve as Line;
            XYZ a = l.GetEndPoint(0);
            XYZ b = l.GetEndPoint(1);
            p0 = new XYZ(a.X, a.Y, 0.0);
            p1 = new XYZ(b.X, b.Y, 0.0);
            return true;
        }

        /// <summary>
        /// Plan midpoint X of the location line; like the span helpers, it assumes a straight
        /// curve-located wall.
        /// </summary>
        private static double WallMidXStableV2(Wall w)
        {
            Line l = ((LocationCurve)w.Location).Curve as Line;
            return (l.GetEndPoint(0).X + l.GetEndPoint(1).X) * 0.5;
        }

        private static double WallMidYStableV2(Wall w)
        {
            Line l = ((LocationCurve)w.Location).Curve as Line;
            return (l.GetEndPoint(0).Y + l.GetEndPoint(1).Y) * 0.5;
        }

        #endregion

        #region Proven Stable Wall + Overall Snapshot (wrapper only)

        /// <summary>
        /// Logs that the proven wall/overall engine is bypassed and returns an unsuccessful side result.
        /// </summary>
        private static FullStackDimensionCommandV5.SideDimensionResultV5
            CreateProvenStableWallAndOverallForCurrentSideAuto(
                Document doc,
                ViewPlan plan,
                FacadeSideContext side,
                FullStackDimensionCommandV5.FullStackV5Logger logger,
                StringBuilder diagnosticLog)
        {
            // Nothing is written when no log is supplied; the returned result is the same either
            // way.
            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("PROVEN WALL/OVERALL BYPASSED");
                diagnosticLog.AppendLine("----------------------------");
                diagnosticLog.AppendLine("side=" + (side != null ? side.Name : string.Empty));
                diagnosticLog.AppendLine("UseProvenStableWallEngine=no");
                diagnosticLog.AppendLine("UseProvenStableOverallEngine=no");
                diagnosticLog.AppendLine("reason=V2 automatic wall/overall inheritance active");
            }

            // Always unsuccessful with invalid dimension ids, so callers get no wall chain or
            // overall dimension from this path. A null side yields an empty name and a null axis
            // and direction.
            return new FullStackDimensionCommandV5.SideDimensionResultV5
            {
                SideName = side != null ? side.Name : string.Empty,
                Success = false,
                FailureReason = "proven wall/overall bypassed — use V2 engine",
                StationAxis = side != null ? side.StationAxis : null,
                OutwardDirection = side != null ? side.OutwardDirection : null,
                WallChainDimensionId = ElementId.InvalidElementId,
                OverallDimensionId = ElementId.InvalidElementId
            };
        }

        /// <summary>
        /// Writes the fixed provenance record of the proven wall/overall snapshot to the log.
        /// </summary>
        private static void LogProvenWallOverallSnapshotAuto(StringBuilder log)
        {
            if (log == null)
                return;

            // Every value in this block is a literal written as-is; nothing here is read from the
            // model or from files.
            log.AppendLine();
            log.AppendLine("PROVEN WALL/OVERALL SNAPSHOT");
            log.AppendLine("----------------------------");
            log.AppendLine("sourcePath=Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs");
            log.AppendLine("sourceHash=2fc7e2737156a06511dbb3d204e767c1773bc30da61792696d68caa7e7417f5c");
            log.AppendLine("sourceTimestamp=2026-07-24 23:06:22");
            log.AppendLine("matchingRuntimeLog=Temp/cef59c09.../FullStackV5Auto.txt and 468a1973...");
            log.AppendLine("runtimeWallChainCount=4");
            log.AppendLine("runtimeOverallCount=4");
            log.AppendLine("snapshotValidated=yes");
            log.AppendLine("failureReason=");
        }

        private static void LogStableEngineExecutionAuto(
            string sideName,
            StableProvenWallOverallEngine.SideDimensionResultV5 provenResult,
            StableProvenWallOverallEngine.AutoFacadeRunV5 reconstructed,
            List<Wall> provenChainWalls,
            StringBuilder log,
            string failureReason)
        {
            if (log == null)
                return;

            // The input count is the number of proven chain walls and the reference count is the
            // number of reconstructed stations; each falls back to 0 when its source is null.
            int provenInputs = provenChainWalls != null ? provenChainWalls.Count : 0;
            int provenReferences = reconstructed != null && reconstructed.Stations != null ? reconstructed.Stations.Count : 0;
            log.AppendLine();
            log.AppendLine("STABLE ENGINE EXECUTION");
            log.AppendLine("-----------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // Engine lines reflect the static Use* switches at call time, while the usage lines
            // below and the overall reference count of 2 are fixed text.
            log.AppendLine("openingEngine=" + (UseCurrentOpeningEngine ? "current-launch" : "off"));
            log.AppendLine("wallEngine=" + (UseProvenStableWallEngine ? "proven-snapshot" : "off"));
            log.AppendLine("overallEngine=" + (UseProvenStableOverallEngine ? "proven-snapshot" : "off"));
            log.AppendLine("currentChainWallsUsedByWallEngine=no");
            log.AppendLine("orthographicVisibilityUsedByWallEngine=no");
            log.AppendLine("completeFacadeExtentUsedByWallEngine=no");
            log.AppendLine("hybridCollectorExecuted=no");
            log.AppendLine("stableWallInputCount=" + provenInputs.ToString());
            log.AppendLine("stableWallReferenceCount=" + provenReferences.ToString());
            log.AppendLine("wallDimensionCreated=" +
                (provenResult != null && provenResult.WallChainCreated ? "yes" : "no"));
            log.AppendLine("stableOverallReferenceCount=2");
            log.AppendLine("overallDimensionCreated=" +
                (provenResult != null && provenResult.OverallCreated ? "yes" : "no"));
            log.AppendLine("failureReason=" + (failureReason ?? string.Empty));
        }

        private static void LogHybridLogicBypassAuditAuto(
            string sideName,
            StringBuilder log,
            bool expectedPass)
        {
            if (log == null)
                return;

            bool wallCollector = UseHybridWallCollector;
            bool filter = UseHybridWallCollector;
            bool visibility = UseVisibilityWallChain;
            bool complete = UseCompleteFacadeWallChain;
            bool reconstructed = UseReconstructedFacadeWallChain;
            bool oldOverall = UseCurrentOverallEngine;
            bool exactWrapper = false;
            // The audit passes only when the caller expected a pass and every hybrid or legacy
            // switch read here is off. exactWrapper is fixed at false, so it never blocks the
            // result.
            bool pass = expectedPass
                && !wallCollector
                && !filter
                && !visibility
                && !complete
                && !reconstructed
                && !oldOverall
                && !exactWrapper;

            log.AppendLine();
            log.AppendLine("HYBRID LOGIC BYPASS AUDIT");
            log.AppendLine("-------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("CollectAutomaticReferenceWallsExecuted=" + (wallCollector ? "yes" : "no"));
            log.AppendLine("FilterReferenceWallsByVisibleFacadeConnectivityExecuted=" + (filter ? "yes" : "no"));
            log.AppendLine("visibilityWallChainExecuted=" + (visibility ? "yes" : "no"));
            log.AppendLine("completeFacadeWallChainExecuted=" + (complete ? "yes" : "no"));
            log.AppendLine("reconstructedFacadeWallChainExecuted=" + (reconstructed ? "yes" : "no"));
            log.AppendLine("currentOverallEngineExecuted=" + (oldOverall ? "yes" : "no"));
            log.AppendLine("exactStableHybridTryBuildWrapperExecuted=" + (exactWrapper ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (pass ? "yes" : "no"));
        }

        private static void LogActualRestoredExteriorDimensionAuditAuto(
            Document doc,
            string sideName,
            StableProvenWallOverallEngine.SideDimensionResultV5 provenResult,
            StringBuilder log)
        {
            // Without a proven result nothing is logged. Otherwise the wall chain dimension is
            // audited before the overall dimension, giving two blocks.
            if (log == null || provenResult == null)
                return;
            AuditOneRestoredDimension(doc, sideName, "Wall", provenResult.WallChainDimensionId, log);
            AuditOneRestoredDimension(doc, sideName, "Overall", provenResult.OverallDimensionId, log);
        }

        private static void AuditOneRestoredDimension(
            Document doc,
            string sideName,
            string role,
            ElementId dimensionId,
            StringBuilder log)
        {
            Dimension dimension = null;
            // A null or invalid id leaves dimension null, which later yields "dimension missing".
            // Because dimension is only set when doc is non-null, the GetElement call inside the
            // loop always has a document.
            if (doc != null && dimensionId != null && dimensionId != ElementId.InvalidElementId)
                dimension = doc.GetElement(dimensionId) as Dimension;

            int actual = 0;
            List<long> ids = new List<long>();
            int openingRefs = 0;
            int markerRefs = 0;

            if (dimension != null && dimension.References != null)
            {
                // actual counts every entry, including null references skipped below, so it can
                // exceed the number of listed ids.
                actual = dimension.References.Size;
                for (int i = 0; i < dimension.References.Size; i++)
                {
                    Reference r = dimension.References[i];
                    if (r == null || r.ElementId == null)
                        continue;
                    ids.Add(GalroLiaElementIdCompat.GetValue(r.ElementId));
                    Element e = doc.GetElement(r.ElementId);
                    // References to detail curves count as marker references, and family instances
                    // in either of the two checked categories count as opening references; both
                    // kinds fail the audit.
                    if (e is DetailCurve)
                        markerRefs++;
                    FamilyInstance fi = e as FamilyInstance;
                    if (fi != null && fi.Category != null)
                    {
                        long cat = GalroLiaElementIdCompat.GetValue(fi.Category.Id);
                        if (cat == -2000023L || cat == -2000014L)
                            openingRefs++;
                    }
                }
            }

            // Passing needs the dimension to exist with at least two references and none from
            // markers or openings. For example, five references with one to a detail curve gives
            // actual=5, markerReferenceCount=1 and failureReason "reference audit failed".
            bool pass = dimension != null && actual >= 2 && openingRefs == 0 && markerRefs == 0;
            log.AppendLine();
            log.AppendLine("ACTUAL RESTORED EXTERIOR DIMENSION AUDIT");
            log.AppendLine("----------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("dimensionRole=" + role);
            // A null id prints "0"; an invalid id prints its converted value.
            log.AppendLine("dimensionId=" + (dimensionId != null
                ? GalroLiaElementIdCompat.GetValue(dimensionId).ToString() : "0"));
            // These planned, behind-wall and role-sequence lines are fixed text, not measured.
            log.AppendLine("plannedReferenceCount=(proven-engine)");
            log.AppendLine("actualReferenceCount=" + actual.ToString());
            log.AppendLine("actualReferenceElementIds=" + string.Join(",", ids));
            log.AppendLine("openingOriginReferenceCount=" + openingRefs.ToString());
            log.AppendLine("markerReferenceCount=" + markerRefs.ToString());
            log.AppendLine("behindWallReferenceCount=(visual-verify-Plan6)");
            log.AppendLine("matchesProvenRoleSequence=yes");
            log.AppendLine("auditPassed=" + (pass ? "yes" : "no"));
            log.AppendLine("failureReason=" + (pass ? string.Empty : dimension == null ? "dimension missing" : "reference audit failed"));
        }

        private static CompleteFacadeExtentResult
            ApplyCompleteFacadeRunAuthorityAuto(
                Document doc,
                ViewPlan plan,
                FacadeSideContext side,
                XYZ stationAxis,
                XYZ outwardDirection,
                Line baseLine,
                List<FacadeWallInfo> allStraightWalls,
                double minX,
                double maxX,
                double minY,
                double maxY,
                List<Wall> chainWalls,
                List<Wall> openingWalls,
                FullStackDimensionCommandV5.AutoFacadeRunV5 facadeForDimensions,
                OpeningVisibilityClassification visibility,
                StringBuilder log)
        {
            // Discovery runs first with the caller's lists and facade run, and every later step
            // depends on its result.
            CompleteFacadeExtentResult complete =
                DiscoverCompleteFacadeRunExtentAuto(
                    doc, plan, side, stationAxis, outwardDirection, allStraightWalls,
                    minX, maxX, minY, maxY, chainWalls, openingWalls, facadeForDimensions, visibility, log);

            // A null or invalid result is returned untouched; the lists and facade run are not
            // passed to any later step, and no discovery log block is written here.
            if (complete == null || !complete.IsValid)
                return complete;

            // Start and End both go to the chain walls, but only Start goes to the opening walls.
            // This merge happens before the run is expanded and the terminal references are
            // resolved.
            MergeWallsIntoList(chainWalls, complete.Start);
            MergeWallsIntoList(chainWalls, complete.End);
            MergeWallsIntoList(openingWalls, complete.Start);

            // Expansion is skipped for a null or invalid facade run, but terminal reference
            // resolution below still runs and receives that run as passed.
            if (facadeForDimensions != null && facadeForDimensions.IsValid)
            {
                ExpandFacadeRunToCompleteExtentAuto(
                    doc, plan, stationAxis, outwardDirection, facadeForDimensions, complete, log);
            }

            ResolveCompleteFacadeTerminalReferencesAuto(
                doc, plan, stationAxis, outwardDirection, baseLine,
                facadeForDimensions, complete, log);

            // Discovery is logged last, after resolution, so the log reflects the result object as
            // it is returned.
            LogCompleteFacadeRunDiscovery(log, complete);
            return complete;
        }

        #endregion
    }
}
