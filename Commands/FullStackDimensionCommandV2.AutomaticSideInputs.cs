/*
 * Prepares the inputs for automatic dimensioning of one side of a building's exterior walls. Side
 * 0 is south, 1 east, 2 north and any other value west. For that side it picks reference walls
 * perpendicular to the side and keeps only those joined to facade walls that outward rays from
 * sample points show to be visible. It then gathers the walls that host openings and places two
 * rough pick points outside the bounding box. Other helpers find the outer extent of an opening
 * run, build the opening dimension from prepared candidates, and format one-line debug summaries.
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
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Projects each wall's plan segment onto alongDir to get the run's min and max
        /// along-coordinates. It averages the segment midpoints and moves that average by halfWidth
        /// along outwardDir. The extent points lie on the line through that point parallel to
        /// alongDir, at alongMin and alongMax. End faces are attached only when they sit at those
        /// extremes, so the method can return true with both face outs null.
        /// </summary>
        private static bool TryGetOpeningRunOuterExtentPoints(
            List<Wall> runWalls,
            XYZ alongDir,
            XYZ outwardDir,
            double halfWidth,
            out XYZ extentStart,
            out XYZ extentEnd,
            out FaceRefInfo extentFaceA,
            out FaceRefInfo extentFaceB,
            out double alongMin,
            out double alongMax)
        {
            // The outs are set first because every early return below still has to assign them.
            extentStart = extentEnd = null;
            extentFaceA = extentFaceB = null;
            alongMin = alongMax = 0;

            if (runWalls == null || runWalls.Count < 1 || alongDir == null || outwardDir == null)
                return false;

            // Sentinels: the first usable segment overwrites both. If no wall yields a segment,
            // segCount stays 0 and the method returns false.
            alongMin = double.MaxValue;
            alongMax = double.MinValue;

            XYZ centroidSum = XYZ.Zero;
            int segCount = 0;

            foreach (var w in runWalls)
            {
                XYZ a, b;
                if (!TryGetWallPlanSegment(w, out a, out b))
                    continue;
                // Z is dropped so that wall elevation does not shift the along-coordinates or the
                // centroid.
                var a2 = new XYZ(a.X, a.Y, 0);
                var b2 = new XYZ(b.X, b.Y, 0);
                double ta = a2.DotProduct(alongDir);
                double tb = b2.DotProduct(alongDir);
                alongMin = Math.Min(alongMin, Math.Min(ta, tb));
                alongMax = Math.Max(alongMax, Math.Max(ta, tb));
                centroidSum += (a2 + b2) * 0.5;
                segCount++;
            }

            // A run whose projected span is under 0.01 has no usable length to dimension.
            if (segCount < 1 || alongMax - alongMin < 0.01)
                return false;

            // Example: midpoints (0,0) and (10,0) average to (5,0). With outwardDir (0,-1) and
            // halfWidth 0.5, lineApprox becomes (5,-0.5).
            XYZ avg = new XYZ(centroidSum.X / segCount, centroidSum.Y / segCount, 0);
            XYZ lineApprox = avg + outwardDir * halfWidth;
            double along0 = lineApprox.DotProduct(alongDir);
            // Removes the along component, so with a unit alongDir the point orig has
            // along-coordinate 0. Example: alongDir (1,0,0) and lineApprox (5,-0.5) give along0 5
            // and orig (0,-0.5). With alongMin 0 and alongMax 10 the extent runs from (0,-0.5) to
            // (10,-0.5).
            XYZ orig = lineApprox - alongDir * along0;

            extentStart = orig + alongDir * alongMin;
            extentEnd = orig + alongDir * alongMax;

            var faces = new List<FaceRefInfo>();
            foreach (var w in runWalls)
            {
                foreach (var vf in GetWallVerticalPlanarFaces(w))
                {
                    if (vf == null || vf.Normal == null || vf.Origin == null)
                        continue;
                    // Keeps only faces whose normal is nearly parallel to alongDir, meaning the
                    // run's end faces, and skips the long side faces.
                    if (Math.Abs(vf.Normal.DotProduct(alongDir)) < 0.95)
                        continue;
                    faces.Add(vf);
                }
            }

            if (faces.Count >= 2)
            {
                // Sorts the faces by their position along the run, so the first and last entries
                // are the outermost end faces.
                faces = faces.OrderBy(delegate (FaceRefInfo f) { return f.Origin.DotProduct(alongDir); }).ToList();
                var lo = faces.First();
                var hi = faces.Last();
                double planLo = lo.Origin.DotProduct(alongDir);
                double planHi = hi.Origin.DotProduct(alongDir);
                // A face is used only when it lies within tolerance of the extent computed from
                // the wall segments. Otherwise that face out stays null.
                if (Math.Abs(planLo - alongMin) <= MainOpeningWallLineToleranceFt)
                    extentFaceA = lo;
                if (Math.Abs(planHi - alongMax) <= MainOpeningWallLineToleranceFt)
                    extentFaceB = hi;
            }

            return true;
        }

        /// <summary>
        /// Builds one reference list for all opening candidates of a prepared run and creates a
        /// single linear dimension along StartPoint to EndPoint. Each candidate is tried in order:
        /// its preferred window reference, then the family's own far and near references, then two
        /// marker references at center ± half width, then one marker at MarkerPoint. On failure it
        /// returns false and failReason names the cause.
        /// </summary>
        private static bool TryCreateOpeningDimensionForPreparedRun(
            Document doc,
            View activeView,
            CleanOpeningRunDimensionData prepared,
            DimensionType dimensionType,
            ref int realOpeningRefsUsed,
            ref int fallbackMarkerRefsUsed,
            out string failReason)
        {
            failReason = null;
            // The run needs at least two candidates and all direction and end points; anything
            // less cannot produce a dimension.
            if (prepared == null || prepared.OpeningRefs == null || prepared.OpeningRefs.Count < 2 ||
                prepared.AlongDir == null || prepared.OutwardDir == null || prepared.StartPoint == null || prepared.EndPoint == null)
            {
                failReason = "invalid prepared run";
                return false;
            }

            var openingRefs = new List<Reference>();
            // Tracks instance ids so that several candidates for the same family instance add
            // references only once. Candidates with a PreferredWindowRef skip this check.
            var addedFamilyKeys = new HashSet<long>();
            foreach (OpeningRefCandidate oc in prepared.OpeningRefs)
            {
                if (oc.PreferredWindowRef != null)
                {
                    openingRefs.Add(oc.PreferredWindowRef);
                    continue;
                }
                var fi = oc.Instance;
                if (fi != null)
                {
                    long fk = fi.Id.GetValue();
                    // HashSet.Add returns false for an id already seen, so the duplicate candidate
                    // is dropped entirely.
                    if (!addedFamilyKeys.Add(fk))
                        continue;
                    Reference rFar = null, rNear = null;
                    if (TryGetFamilyOpeningReferences(fi, prepared.AlongDir, out rFar, out rNear))
                    {
                        openingRefs.Add(rFar);
                        openingRefs.Add(rNear);
                        // Counts the family's own references separately from marker fallbacks so
                        // the caller can report how each was obtained.
                        realOpeningRefsUsed += 2;
                        continue;
                    }
                    // Fallback when the family gives no references: two markers at the opening
                    // edges. Example: center (5,0), width 3 and alongDir (1,0) give markers at
                    // (3.5,0) and (6.5,0).
                    double w = GetFamilyWidth(fi);
                    if (w > 0)
                    {
                        LocationPoint lp = fi.Location as LocationPoint;
                        if (lp != null)
                        {
                            XYZ c = new XYZ(lp.Point.X, lp.Point.Y, 0);
                            XYZ h = prepared.AlongDir * (w / 2.0);
                            XYZ p1 = c - h;
                            XYZ p2 = c + h;
                            TryAddOpeningMarkerRef(doc, activeView, p1, prepared.OutwardDir, openingRefs, ref fallbackMarkerRefsUsed);
                            TryAddOpeningMarkerRef(doc, activeView, p2, prepared.OutwardDir, openingRefs, ref fallbackMarkerRefsUsed);
                            continue;
                        }
                    }
                }
                // Reached when the candidate has no instance, or the instance gave neither
                // references nor a width with a point location.
                TryAddOpeningMarkerRef(doc, activeView, oc.MarkerPoint, prepared.OutwardDir, openingRefs, ref fallbackMarkerRefsUsed);
            }

            // Marker creation can add nothing, so the count is checked after the loop; a linear
            // dimension needs at least two references.
            if (openingRefs.Count < 2)
            {
                failReason = "opening refs < 2";
                return false;
            }
            var openingsArr = new ReferenceArray();
            foreach (Reference r in openingRefs)
                openingsArr.Append(r);

            Line dimLine = Line.CreateBound(prepared.StartPoint, prepared.EndPoint);
            var openingDim = CreateLinearDimension(doc, activeView, dimLine, openingsArr, dimensionType);
            // A null dimension means creation failed, and the run is reported as not created.
            if (openingDim == null)
            {
                failReason = "CreateLinearDimension returned null";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a one-line, comma-separated diagnostic for a side. Count arguments of -1 mean the
        /// value was not supplied, and that part is left out. Station values are printed in
        /// millimetres, rounded to whole numbers.
        /// </summary>
        private static string BuildSideGeomDebug(List<Wall> walls, List<Wall> openingsWalls, XYZ wallDir, int facesBeforeDedup, int facesAfterStableDedup, int facesAfterGeomDedup, double? firstStationMm, double? lastStationMm, string earlyFail, int inputWallCount = -1, int usableWallCount = -1, int skippedWallCount = -1)
        {
            var sb = new StringBuilder();
            // When inputWallCount is supplied, the input, usable and skipped counts replace the
            // plain walls count.
            if (inputWallCount >= 0)
            {
                sb.Append("input walls=").Append(inputWallCount);
                sb.Append(", usable walls=").Append(usableWallCount);
                sb.Append(", skipped unusable walls=").Append(skippedWallCount);
            }
            else
            {
                sb.Append("walls=").Append(walls != null ? walls.Count : 0);
            }
            // Wall ids are listed only for 1 to 40 walls, so large selections do not flood the
            // message.
            if (walls != null && walls.Count > 0 && walls.Count <= 40)
            {
                sb.Append(" ids=[");
                for (int i = 0; i < walls.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(walls[i].Id.GetValue());
                }
                sb.Append("]");
            }
            // Only the plan components of wallDir are printed, rounded to three decimals.
            if (wallDir != null)
                sb.Append(", wallDir=(")
                  .Append(Math.Round(wallDir.X, 3)).Append(",")
                  .Append(Math.Round(wallDir.Y, 3)).Append(")");
            sb.Append(", face stations before dedup=").Append(facesBeforeDedup);
            if (facesAfterStableDedup >= 0)
                sb.Append(", after stable-dedup=").Append(facesAfterStableDedup);
            if (facesAfterGeomDedup >= 0)
                sb.Append(", unique stations after dedup=").Append(facesAfterGeomDedup);
            if (firstStationMm != null)
                sb.Append(", first=").Append(Math.Round(firstStationMm.Value, 0)).Append(" mm");
            if (lastStationMm != null)
                sb.Append(", last=").Append(Math.Round(lastStationMm.Value, 0)).Append(" mm");
            sb.Append(", openingsWalls=").Append(openingsWalls != null ? openingsWalls.Count : 0);
            if (!string.IsNullOrEmpty(earlyFail))
                sb.Append(", failed before create — ").Append(earlyFail);
            return sb.ToString();
        }

        /// <summary>
        /// Example: "walls=3" with op "X" gives "walls=3, failedOp=X". A null or empty geomDebug
        /// gives just "failedOp=X".
        /// </summary>
        private static string AppendFailedOp(string geomDebug, string op)
        {
            if (string.IsNullOrEmpty(geomDebug)) return "failedOp=" + op;
            return geomDebug + ", failedOp=" + op;
        }

        // ---- automatic ----

        private static bool TryBuildAutomaticSideInputs(
            List<Wall> exteriorWalls, int side,
            double minX, double maxX, double minY, double maxY,
            out List<Wall> referenceWalls,
            out XYZ roughPt1, out XYZ roughPt2,
            out List<Wall> openingsWalls,
            out string autoDebug, out string skipReason)
        {
            referenceWalls = null;
            roughPt1 = roughPt2 = null;
            openingsWalls = null;
            autoDebug = null;
            skipReason = null;

            // Minimum opening segment length: 4% of the larger bounding-box dimension, but never
            // below 1. Example: a 60 × 30 box gives 2.4, while a 20 × 10 box gives 0.8, raised to
            // 1.0.
            double autoMinSeg = Math.Max(1.0, Math.Max(maxX - minX, maxY - minY) * 0.04);
            double tol = ProjectionSpanTolFt;
            var perpCandidates = CollectAutomaticReferenceWalls(exteriorWalls, side, minX, maxX, minY, maxY, tol);
            int perpRaw = perpCandidates.Count;

            string exposureDebug;
            int rejectedCount;
            List<Wall> visibleFacade;
            // The filter also returns the visible facade walls, and these become the host
            // candidates for openings below.
            referenceWalls = FilterReferenceWallsByVisibleFacadeConnectivity(
                perpCandidates, exteriorWalls, side, out exposureDebug, out rejectedCount, out visibleFacade);

            // Two reference walls are the minimum for a dimension string. The side is skipped, and
            // the debug text still reports the raw and rejected counts and the exposure details.
            if (referenceWalls.Count < 2)
            {
                skipReason = "need at least 2 perpendicular reference walls for this side (after facade-connectivity filter: " +
                              referenceWalls.Count + " of " + perpRaw + ")";
                autoDebug = FullStackDimensionCommandV3.SideName(side) + ": perpCandidates=" + perpRaw +
                            ", acceptedConnected=" + referenceWalls.Count +
                            ", rejected=" + rejectedCount +
                            ", openingsWalls=0, visibleFacadeOpeningWalls=" +
                            (visibleFacade != null ? visibleFacade.Count : 0) + Environment.NewLine + exposureDebug;
                return false;
            }

            int openingRunCount, openingSegTot;
            string openingHostDiag;
            openingsWalls = CollectAutomaticOpeningWalls(
                visibleFacade, exteriorWalls, side, minX, maxX, minY, maxY, autoMinSeg,
                out openingRunCount, out openingSegTot, out openingHostDiag);
            // Normalizes a null result so the counting loop and the debug text can use Count.
            if (openingsWalls == null)
                openingsWalls = new List<Wall>();
            int openingsFoundCount = 0;
            // The opening total feeds only the debug text and does not affect the result.
            foreach (var ow in openingsWalls)
                openingsFoundCount += FullStackDimensionCommandV3.CountSupportedOpenings(ow);

            // referenceWalls holds at least two walls here, so reading its first wall for the
            // perpendicular direction has an element to use.
            GenerateAutomaticRoughPoints(referenceWalls, side, minX, maxX, minY, maxY, out roughPt1, out roughPt2);
            string sideName = FullStackDimensionCommandV3.SideName(side);
            autoDebug = sideName + ": perpCandidates=" + perpRaw +
                        ", acceptedConnected=" + referenceWalls.Count +
                        ", rejected=" + rejectedCount +
                        ", visibleOpeningFacadeWalls=" + openingsWalls.Count +
                        ", openingFacadeRuns=" + openingRunCount + ", segments=" + openingSegTot + ", openingsFound=" + openingsFoundCount +
                        Environment.NewLine + exposureDebug + (string.IsNullOrEmpty(openingHostDiag) ? string.Empty : (Environment.NewLine + openingHostDiag));
            return true;
        }

        private static void GenerateAutomaticRoughPoints(
            List<Wall> referenceWalls, int side,
            double minX, double maxX, double minY, double maxY,
            out XYZ roughPt1, out XYZ roughPt2)
        {
            // Both points start at the middle of the side's bounding-box edge and are pushed
            // outward by two different offsets, off1 and off2.
            double off1 = AutoOutsideOffsetFt;
            double off2 = AutoOutsideOffset2Ft;

            double midX = (minX + maxX) / 2.0;
            double midY = (minY + maxY) / 2.0;

            switch (side)
            {
                case 0: // SOUTH
                    roughPt1 = new XYZ(midX, minY - off1, 0);
                    roughPt2 = new XYZ(midX, minY - off2, 0);
                    break;
                case 1: // EAST
                    roughPt1 = new XYZ(maxX + off1, midY, 0);
                    roughPt2 = new XYZ(maxX + off2, midY, 0);
                    break;
                case 2: // NORTH
                    roughPt1 = new XYZ(midX, maxY + off1, 0);
                    roughPt2 = new XYZ(midX, maxY + off2, 0);
                    break;
                default: // WEST
                    roughPt1 = new XYZ(minX - off1, midY, 0);
                    roughPt2 = new XYZ(minX - off2, midY, 0);
                    break;
            }

            // Shift pt2 along perp-to-wall
            XYZ perpDir = GetPerpDirFromSideWalls(referenceWalls);
            // For south and north the reference walls are vertical, so the perpendicular of the
            // first one is horizontal. That moves pt2 along the facade rather than away from it,
            // and the same holds for east and west. The sign follows the first wall's direction.
            roughPt2 = roughPt2 + perpDir * AutoPerpPickSepFt;
        }

        /// <summary>
        /// Perpendicular to this side's wall set (from first wall curve).
        /// </summary>
        private static XYZ GetPerpDirFromSideWalls(List<Wall> wallsOnSide)
        {
            // Uses only the first wall's location line as the direction of the whole set.
            var lc = wallsOnSide[0].Location as LocationCurve;
            var line = lc.Curve as Line;
            XYZ wDir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            // Normalized again after Z is dropped, because a sloped direction would otherwise
            // leave a plan vector shorter than 1.
            wDir = new XYZ(wDir.X, wDir.Y, 0).Normalize();
            // A 90° counter-clockwise rotation in plan: direction (1,0) gives (0,1), and (0,1)
            // gives (-1,0).
            XYZ perp = new XYZ(-wDir.Y, wDir.X, 0);
            // A zero-length perpendicular is returned as it is instead of being normalized.
            if (perp.GetLength() < 1e-9) return perp;
            return perp.Normalize();
        }

        /// <summary>Side 2D unit direction (from first wall curve).</summary>
        private static XYZ GetWallDir2D(List<Wall> wallsOnSide)
        {
            var lc = wallsOnSide[0].Location as LocationCurve;
            var line = lc.Curve as Line;
            // Same first-wall rule as the perpendicular helper, without the rotation.
            XYZ wDir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            return new XYZ(wDir.X, wDir.Y, 0).Normalize();
        }

        /// <summary>
        /// Sums the midpoints of walls that have straight location lines and divides the total by
        /// the full list count.
        /// </summary>
        private static XYZ GetWallsAvgMid2D(List<Wall> wallsOnSide)
        {
            XYZ s = XYZ.Zero;
            foreach (var w in wallsOnSide)
            {
                var lc = w.Location as LocationCurve;
                if (lc == null || !(lc.Curve is Line)) continue;
                var ln = lc.Curve as Line;
                s = s + (ln.GetEndPoint(0) + ln.GetEndPoint(1)) * 0.5;
            }
            return s / wallsOnSide.Count;
        }

        private static string FormatPlanPoint(XYZ p)
        {
            // Uses the default ToString of the rounded values, so the decimal separator follows
            // the current culture.
            return Math.Round(p.X, 3).ToString() + ", " + Math.Round(p.Y, 3).ToString();
        }

        /// <summary>Расстояние от края габарита здания до точки rough (ось по наружной нормали стороны), мм.</summary>
        private static double DistanceFromBuildingEdgeMm(int side, XYZ p, double minX, double maxX, double minY, double maxY)
        {
            // Signed distance from the bounding-box edge along the side's outward axis, with
            // points inside clamped to 0. Feet are converted to mm by 304.8. Example: side 1, maxX
            // 50 and p.X 53 give 3 ft, which is 914.4 mm.
            double d;
            switch (side)
            {
                case 0: d = minY - p.Y; break;
                case 1: d = p.X - maxX; break;
                case 2: d = p.Y - maxY; break;
                default: d = minX - p.X; break;
            }
            return Math.Max(0, d) * 304.8;
        }

        // ---- collect perpendicular reference walls ----
        // For SOUTH/NORTH: only vertical walls whose X and Y ranges overlap the span.
        // For EAST/WEST: only horizontal walls whose X and Y ranges overlap the span.

        private static List<Wall> CollectAutomaticReferenceWalls(
            List<Wall> exteriorWalls, int side,
            double minX, double maxX, double minY, double maxY, double spanTol)
        {
            var candidates = new List<Wall>();

            foreach (Wall w in exteriorWalls)
            {
                // The side's own facade walls run along it, so the reference walls are those
                // across it. For south and north these are vertical walls.
                if (side == 0 || side == 2)
                {
                    // SOUTH or NORTH: reference = VERTICAL walls
                    if (!FullStackDimensionCommandV3.IsVerticalWall(w)) continue;
                    if (!FullStackDimensionCommandV3.OverlapsXRange(w, minX, maxX, spanTol)) continue; // must overlap in X
                    if (!FullStackDimensionCommandV3.OverlapsYRange(w, minY, maxY, spanTol)) continue;
                    candidates.Add(w);
                }
                else
                {
                    // EAST or WEST: reference = HORIZONTAL walls
                    if (!FullStackDimensionCommandV3.IsHorizontalWall(w)) continue;
                    if (!FullStackDimensionCommandV3.OverlapsXRange(w, minX, maxX, spanTol)) continue;
                    if (!FullStackDimensionCommandV3.OverlapsYRange(w, minY, maxY, spanTol)) continue;
                    candidates.Add(w);
                }
            }

            // Orders the walls along the side: south by ascending X, east by ascending Y, north by
            // descending X and west by descending Y.
            switch (side)
            {
                case 0: return candidates.OrderBy(w => WallMidX(w)).ToList();
                case 1: return candidates.OrderBy(w => WallMidY(w)).ToList();
                case 2: return candidates.OrderByDescending(w => WallMidX(w)).ToList();
                default: return candidates.OrderByDescending(w => WallMidY(w)).ToList();
            }
        }

        /// <summary>
        /// Keeps only perpendicular walls that connect to the *visible* facade
        /// (not the hidden back-end).
        /// </summary>
        private static List<Wall> FilterReferenceWallsByVisibleFacadeConnectivity(
            List<Wall> perpCandidates,
            List<Wall> blockWalls,
            int side,
            out string exposureDebug,
            out int rejectedCount,
            out List<Wall> visibleFacade)
        {
            rejectedCount = 0;
            var accepted = new List<Wall>();
            var sb = new System.Text.StringBuilder();
            // Walls parallel to this side are the facade candidates. Only those judged visible can
            // qualify a perpendicular wall.
            var facadeParallel = CollectFacadeParallelWallsForSide(blockWalls, side);
            List<Wall> visible;
            List<Wall> hidden;
            string facadeDiag;
            BuildVisibleFacadeSet(facadeParallel, blockWalls, side, out visible, out hidden, out facadeDiag);
            visibleFacade = visible;
            sb.AppendLine(facadeDiag);
            sb.AppendLine("  facadeParallel=" + facadeParallel.Count + ", visibleFacade=" + visibleFacade.Count + ", hiddenFacade=" + hidden.Count + ", perpCandidates=" + (perpCandidates != null ? perpCandidates.Count : 0));
            if (visibleFacade.Count > 0)
            {
                sb.Append("  visibleFacadeIds=[");
                for (int vi = 0; vi < visibleFacade.Count; vi++)
                {
                    if (vi > 0) sb.Append(",");
                    sb.Append(visibleFacade[vi].Id.GetValue());
                }
                sb.AppendLine("]");
            }

            if (perpCandidates != null)
            {
                foreach (var w in perpCandidates)
                {
                    List<long> connIds;
                    // A candidate is kept when it connects to at least one visible facade wall;
                    // the connected ids are logged.
                    if (DoesPerpendicularWallConnectToVisibleFacade(w, visibleFacade, out connIds))
                    {
                        accepted.Add(w);
                        sb.AppendLine("  accepted id=" + w.Id.GetValue() + ", connectedToVisible=[" + string.Join(",", connIds) + "]");
                    }
                    else
                    {
                        rejectedCount++;
                        // The hidden facade set is searched only to explain a rejection in the
                        // debug text.
                        var hiddenIds = FindConnectedFacadeIds(w, hidden);
                        if (hiddenIds.Count > 0)
                        {
                            sb.AppendLine("  rejected id=" + w.Id.GetValue() + ", reason=connected only to hidden facade, hiddenIds=[" + string.Join(",", hiddenIds) + "]");
                        }
                        else
                        {
                            sb.AppendLine("  rejected id=" + w.Id.GetValue() + ", reason=not connected to visible facade");
                        }
                    }
                }
            }

            exposureDebug = sb.ToString().TrimEnd();
            if (visibleFacade == null)
                visibleFacade = new List<Wall>();
            // Re-sorts the accepted walls into the same side order that
            // CollectAutomaticReferenceWalls uses.
            if (side == 0)
                return accepted.OrderBy(delegate (Wall w) { return WallMidX(w); }).ToList();
            if (side == 1)
                return accepted.OrderBy(delegate (Wall w) { return WallMidY(w); }).ToList();
            if (side == 2)
                return accepted.OrderByDescending(delegate (Wall w) { return WallMidX(w); }).ToList();
            return accepted.OrderByDescending(delegate (Wall w) { return WallMidY(w); }).ToList();
        }

        private static List<Wall> CollectFacadeParallelWallsForSide(List<Wall> blockWalls, int side)
        {
            var list = new List<Wall>();
            // A null block list gives an empty facade list, not an exception.
            if (blockWalls == null) return list;

            foreach (Wall w in blockWalls)
            {
                // For south and north the facade runs horizontally, so horizontal walls are taken;
                // vertical walls are taken for east and west.
                if (side == 0 || side == 2)
                {
                    if (FullStackDimensionCommandV3.IsHorizontalWall(w))
                        list.Add(w);
                }
                else
                {
                    if (FullStackDimensionCommandV3.IsVerticalWall(w))
                        list.Add(w);
                }
            }

            return list;
        }

        private static void BuildVisibleFacadeSet(
            List<Wall> facadeParallel,
            List<Wall> blockWalls,
            int side,
            out List<Wall> visible,
            out List<Wall> hidden,
            out string facadeDiag)
        {
            // Puts each facade wall in exactly one of visible or hidden and logs its
            // exposed/sample counts.
            visible = new List<Wall>();
            hidden = new List<Wall>();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("  facade visibility:");

            foreach (Wall w in facadeParallel)
            {
                int exposed;
                int samples;
                bool ok = IsFacadeSegmentVisibleFromSide(w, blockWalls, side, out exposed, out samples);
                if (ok)
                {
                    visible.Add(w);
                    sb.AppendLine("    visible id=" + w.Id.GetValue() + " (exposed " + exposed + "/" + samples + " samples)");
                }
                else
                {
                    hidden.Add(w);
                    sb.AppendLine("    hidden id=" + w.Id.GetValue() + " (exposed " + exposed + "/" + samples + " samples)");
                }
            }
            facadeDiag = sb.ToString().TrimEnd();
        }

        private static bool IsFacadeSegmentVisibleFromSide(
            Wall facade,
            List<Wall> blockWalls,
            int side,
            out int exposedCount,
            out int sampleCount)
        {
            exposedCount = 0;
            sampleCount = 0;

            XYZ a0, b0;
            // A wall without a plan segment counts as hidden, with 0/0 samples.
            if (!TryGetWallPlanSegment(facade, out a0, out b0))
                return false;

            double seg = a0.DistanceTo(b0);
            // Roughly one sample per 2 units of length, clamped to 5..21. Example: length 10 gives
            // 5, 30 gives 15, 60 gives 21, and 4 is raised to 5.
            int maxSlots = Math.Max(5, (int)Math.Ceiling(seg / 2.0));
            if (maxSlots > 21)
                maxSlots = 21;
            // A segment shorter than the foreground tolerance gets a single sample at its
            // midpoint.
            if (seg < ExposureForegroundTolFt)
                maxSlots = 1;

            XYZ outward = FullStackDimensionCommandV3.FacadeCardinalOutward(side);
            for (int k = 0; k < maxSlots; k++)
            {
                // Samples are spaced evenly and include both ends. Example: 5 slots give t = 0,
                // 0.25, 0.5, 0.75 and 1.
                double t = maxSlots == 1 ? 0.5 : (double)k / (maxSlots - 1);
                XYZ stat = a0 + (b0 - a0) * t;
                sampleCount++;
                if (IsOutwardRayBlocked(stat, outward, facade, blockWalls, side))
                    continue;
                exposedCount++;
            }

            if (sampleCount == 0)
                return false;

            // Two unblocked samples make any wall visible, whatever its length. Otherwise the
            // exposed fraction must reach FacadeVisibilityMinFraction; for example 1 of 5 gives
            // 0.2. A single-sample wall with its sample exposed has a fraction of 1.0.
            if (exposedCount >= 2)
                return true;

            double frac = (double)exposedCount / sampleCount;
            return frac >= FacadeVisibilityMinFraction;
        }

        private static bool IsOutwardRayBlocked(
            XYZ sample,
            XYZ outward,
            Wall self,
            List<Wall> blockWalls,
            int side)
        {
            // The ray starts at Z 0, pushed outward by the wall's half width or the foreground
            // tolerance, whichever is larger. This puts its origin at or beyond the wall's outer
            // face.
            XYZ p = new XYZ(sample.X, sample.Y, 0) + outward * Math.Max(GetWallHalfWidth(self), ExposureForegroundTolFt);
            foreach (Wall other2 in blockWalls)
            {
                // The wall being tested is skipped so it cannot block its own rays.
                if (other2 == null || other2.Id == self.Id) continue;
                XYZ a0, b0;
                if (!TryGetWallPlanSegment(other2, out a0, out b0)) continue;
                // The first wall hit blocks the ray. A sample is exposed only when no other wall
                // in the block crosses its outward path.
                if (DoesOutwardRayHitWall(p, outward, side, a0, b0, GetWallHalfWidth(other2)))
                    return true;
            }

            return false;
        }
    }
}
