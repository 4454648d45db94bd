/*
 * Provides plan-view geometry helpers for placing full-stack dimensions on walls. Walls are
 * collected when they are exterior, straight and on the requested level, then kept only if they
 * lie within a small angle of the X or Y axis. Their location lines feed the bounding-box,
 * edge-membership and midpoint tests. Face references gathered elsewhere are reduced to one
 * reference per station along the dimension axis, chosen by foreground position or by the longest
 * owning wall, and opening stations are collapsed by element and rounded station. The dimension
 * type is found or duplicated by name, and its witness-line control is set before dimensions are
 * created with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Unions the XY extents of every wall whose location is a straight line and skips all
        /// other walls. It returns false, with all outputs zero, when no wall qualifies, so callers
        /// must test the result before using the bounds. Example: walls spanning X 0..10 and X
        /// 4..20 give minX 0 and maxX 20.
        /// </summary>
        private static bool TryGetWallsPlanExtents(
            List<Wall> walls,
            out double minX, out double maxX,
            out double minY, out double maxY)
        {
            minX = maxX = minY = maxY = 0;
            bool any = false;
            foreach (var w in walls)
            {
                if (!TryGetWallPlanExtents(w, out double x0, out double x1, out double y0, out double y1)) continue;
                // The first qualifying wall seeds the bounds; starting from the zero defaults
                // would stretch the box to the origin.
                if (!any)
                {
                    minX = x0; maxX = x1; minY = y0; maxY = y1; any = true;
                }
                else
                {
                    if (x0 < minX) minX = x0;
                    if (x1 > maxX) maxX = x1;
                    if (y0 < minY) minY = y0;
                    if (y1 > maxY) maxY = y1;
                }
            }
            return any;
        }

        /// <summary>
        /// Reads only the two end points of the location line, so Z is ignored and the wall's
        /// thickness is not part of the box.
        /// </summary>
        private static bool TryGetWallPlanExtents(Wall wall, out double minX, out double maxX, out double minY, out double maxY)
        {
            minX = maxX = minY = maxY = 0;
            if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line line)) return false;
            XYZ a = line.GetEndPoint(0);
            XYZ b = line.GetEndPoint(1);
            minX = Math.Min(a.X, b.X);
            maxX = Math.Max(a.X, b.X);
            minY = Math.Min(a.Y, b.Y);
            maxY = Math.Max(a.Y, b.Y);
            return true;
        }

        private static bool PlanBboxesOverlap(
            double ax0, double ax1, double ay0, double ay1,
            double bx0, double bx1, double by0, double by1,
            double tol)
        {
            // Each box is widened by tol, so boxes that touch or sit within tol of each other
            // count as overlapping. The test expects each min to be no greater than its max.
            // Example: A spans X 0..10 and B spans X 10.5..15 with tol 1; 0 <= 16 and 10.5 <= 11,
            // so the X test passes.
            return ax0 <= bx1 + tol && bx0 <= ax1 + tol && ay0 <= by1 + tol && by0 <= ay1 + tol;
        }

        /// <summary>
        /// The candidates are the four endpoint-to-endpoint distances and each endpoint's distance
        /// to the other segment. Returns double.MaxValue when either wall lacks a straight location
        /// line, so such pairs compare as far apart.
        /// </summary>
        private static double MinPlanDistanceBetweenWalls(Wall a, Wall b)
        {
            if (!TryGetWallPlanSegment(a, out XYZ a0, out XYZ a1) ||
                !TryGetWallPlanSegment(b, out XYZ b0, out XYZ b1))
                return double.MaxValue;

            double d = double.MaxValue;
            d = Math.Min(d, a0.DistanceTo(b0));
            d = Math.Min(d, a0.DistanceTo(b1));
            d = Math.Min(d, a1.DistanceTo(b0));
            d = Math.Min(d, a1.DistanceTo(b1));
            d = Math.Min(d, DistancePointToSegmentPlan(a0, b0, b1));
            d = Math.Min(d, DistancePointToSegmentPlan(a1, b0, b1));
            d = Math.Min(d, DistancePointToSegmentPlan(b0, a0, a1));
            d = Math.Min(d, DistancePointToSegmentPlan(b1, a0, a1));
            return d;
        }

        private static bool TryGetWallPlanSegment(Wall wall, out XYZ p0, out XYZ p1)
        {
            p0 = p1 = null;
            if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line line)) return false;
            XYZ a = line.GetEndPoint(0);
            XYZ b = line.GetEndPoint(1);
            // Both end points are flattened to Z = 0, so later distance calls measure plan
            // separation only, whatever the walls' base elevations.
            p0 = new XYZ(a.X, a.Y, 0);
            p1 = new XYZ(b.X, b.Y, 0);
            return true;
        }

        /// <summary>
        /// Projects the point onto the segment's line and clamps the parameter t into 0..1, so the
        /// nearest point stays on the segment. Example: for segment (0,0)-(10,0) and point (12,3),
        /// t = 12/10 clamps to 1, the projection is (10,0) and the distance is sqrt(4+9) ≈ 3.61.
        /// </summary>
        private static double DistancePointToSegmentPlan(XYZ point, XYZ segA, XYZ segB)
        {
            XYZ ab = segB - segA;
            double ab2 = ab.DotProduct(ab);
            // A segment shorter than 1e-6 ft (squared length below 1e-12) is treated as a point,
            // which avoids dividing by a near-zero length.
            if (ab2 < 1e-12)
                return point.DistanceTo(segA);
            double t = (point - segA).DotProduct(ab) / ab2;
            t = Math.Max(0, Math.Min(1, t));
            XYZ proj = segA + ab * t;
            return point.DistanceTo(proj);
        }

        private static Dimension CreateLinearDimension(
            Document doc,
            View view,
            Line line,
            ReferenceArray references,
            DimensionType dimensionType)
        {
            // Uses the given dimension type when there is one; otherwise the overload without a
            // type lets Revit apply its default type.
            return dimensionType != null
                ? doc.Create.NewDimension(view, line, references, dimensionType)
                : doc.Create.NewDimension(view, line, references);
        }

        private static DimensionType TryGetAiFullStackDimensionType(Document doc)
        {
            // Looks up FullStackDimensionTypeName case-insensitively. If it is missing, the
            // document's default linear dimension type, or failing that a type named Linear, is
            // duplicated under that name. Duplicate changes the document, so it only succeeds
            // inside an open transaction. Any exception returns null, which CreateLinearDimension
            // handles by using the default type.
            try
            {
                var all = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().ToList();
                var existing = all.FirstOrDefault(dt => string.Equals(dt.Name, FullStackDimensionTypeName, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    // The witness-line setting is also applied to a type that already exists, so
                    // it holds for types created earlier.
                    TrySetWitnessLineFixedToDimensionLine(existing);
                    return existing;
                }

                var defaultDimType = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType;
                if (defaultDimType == null)
                    defaultDimType = all.FirstOrDefault(dt => string.Equals(dt.Name, "Linear", StringComparison.OrdinalIgnoreCase));
                if (defaultDimType == null)
                    return null;

                var dup = defaultDimType.Duplicate(FullStackDimensionTypeName) as DimensionType;
                if (dup == null)
                    return null;

                TrySetWitnessLineFixedToDimensionLine(dup);
                return dup;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Witness line control = Dimension Line.</summary>
        private static void TrySetWitnessLineFixedToDimensionLine(DimensionType dimensionType)
        {
            // Only a writable integer parameter is set, and any failure is swallowed so the type
            // can still be used unchanged.
            if (dimensionType == null)
                return;

            try
            {
                var wp = dimensionType.get_Parameter(BuiltInParameter.DIM_WITNESS_LINE_CONTROL);
                if (wp != null && !wp.IsReadOnly && wp.StorageType == StorageType.Integer)
                    wp.Set(1); // Dimension Line
            }
            catch
            {
                // optional — some types are read-only
            }
        }

        private static List<Wall> CollectExteriorStraightWalls(Document doc, ViewPlan plan, ElementId levelId)
        {
            var list = new List<Wall>();
            // The collector is scoped to plan.Id, so only walls visible in that view are
            // considered. Walls whose type cannot be resolved are skipped along with non-exterior
            // and curved walls.
            foreach (Element e in new FilteredElementCollector(doc, plan.Id)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType())
            {
                if (!(e is Wall w))
                    continue;
                // Compares the wall's own level, so a wall visible in the view but based on
                // another level is excluded.
                if (w.LevelId != levelId)
                    continue;
                var wt = doc.GetElement(w.GetTypeId()) as WallType;
                if (wt == null || wt.Function != WallFunction.Exterior)
                    continue;
                if (!(w.Location is LocationCurve lc) || !(lc.Curve is Line))
                    continue; // straight walls only
                list.Add(w);
            }
            return list;
        }


        private static List<Wall> FilterApproximatelyOrthogonalWalls(List<Wall> walls, out int nonOrthogonalSkippedCount)
        {
            // A null list gives an empty result and a zero skipped count; otherwise every wall
            // lands either in the result or in the count.
            nonOrthogonalSkippedCount = 0;
            var kept = new List<Wall>();
            if (walls == null)
                return kept;

            foreach (var wall in walls)
            {
                if (IsApproximatelyOrthogonalWall(wall))
                    kept.Add(wall);
                else
                    nonOrthogonalSkippedCount++;
            }

            return kept;
        }

        /// <summary>
        /// Accepts a wall whose plan direction is within about 5 degrees (0.0873 rad) of the X or Y
        /// axis, so one unit-direction component must reach cos 5° ≈ 0.9962. Example: (1, 0.05)
        /// normalizes to X ≈ 0.99875 and passes; (1, 0.1) gives ≈ 0.995 and fails.
        /// </summary>
        private static bool IsApproximatelyOrthogonalWall(Wall wall)
        {
            var line = (wall?.Location as LocationCurve)?.Curve as Line;
            if (line == null)
                return false;

            XYZ dir = line.GetEndPoint(1) - line.GetEndPoint(0);
            // Z is dropped so a sloped line is judged by its plan direction; a vertical or
            // zero-length line has no plan direction and is rejected.
            dir = new XYZ(dir.X, dir.Y, 0);
            if (dir.GetLength() < 1e-6)
                return false;

            dir = dir.Normalize();
            double cosThreshold = Math.Cos(0.08726646259971647);
            bool xAxisLike = Math.Abs(dir.X) >= cosThreshold;
            bool yAxisLike = Math.Abs(dir.Y) >= cosThreshold;
            return xAxisLike || yAxisLike;
        }

        /// <summary>Planar bbox of all center-line wall geometry in model feet.</summary>
        private static bool TryComputeBoundingBox(List<Wall> walls, out double minX, out double maxX, out double minY, out double maxY, out string msg)
        {
            // Each wall is cast straight to a line location without checks, so every wall passed
            // in must have one, such as those CollectExteriorStraightWalls returns. An empty list
            // returns false with msg set and the bounds at zero.
            minX = maxX = minY = maxY = 0;
            msg = null;
            bool any = false;
            double Xmin = 0, Xmax = 0, Ymin = 0, Ymax = 0;
            foreach (var w in walls)
            {
                Line ln = (w.Location as LocationCurve).Curve as Line;
                XYZ a = ln.GetEndPoint(0);
                XYZ b = ln.GetEndPoint(1);
                double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X);
                double y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
                if (!any)
                {
                    Xmin = x0; Xmax = x1; Ymin = y0; Ymax = y1; any = true;
                }
                else
                {
                    if (x0 < Xmin) Xmin = x0;
                    if (x1 > Xmax) Xmax = x1;
                    if (y0 < Ymin) Ymin = y0;
                    if (y1 > Ymax) Ymax = y1;
                }
            }
            if (!any)
            {
                msg = "No wall geometry for bounding box.";
                return false;
            }
            minX = Xmin; maxX = Xmax; minY = Ymin; maxY = Ymax;
            return true;
        }

        /// <summary>
        /// Requires the unit plan direction's X component to be at least 0.9 (within about 25.8
        /// degrees of X) and the midpoint Y to lie within tol of yEdge. Example: a wall from (0,10)
        /// to (20,10.2) with yEdge 10 and tol 0.5 has midpoint Y 10.1, a difference of 0.1, so it
        /// belongs.
        /// </summary>
        private static bool WallBelongsToHorizontalEdge(Wall w, double yEdge, double tol)
        {
            Line ln = (w.Location as LocationCurve).Curve as Line;
            XYZ dir = (ln.GetEndPoint(1) - ln.GetEndPoint(0)).Normalize();
            dir = new XYZ(dir.X, dir.Y, 0).Normalize();
            if (Math.Abs(dir.X) < 0.9)
                return false; // not along X
            double mid = (ln.GetEndPoint(0).Y + ln.GetEndPoint(1).Y) * 0.5;
            return Math.Abs(mid - yEdge) <= tol;
        }

        /// <summary>
        /// Mirrors the horizontal test for walls running mostly along Y, checking the midpoint X
        /// against xEdge. Like the other helpers below, it needs a straight location line.
        /// </summary>
        private static bool WallBelongsToVerticalEdge(Wall w, double xEdge, double tol)
        {
            Line ln = (w.Location as LocationCurve).Curve as Line;
            XYZ dir = (ln.GetEndPoint(1) - ln.GetEndPoint(0)).Normalize();
            dir = new XYZ(dir.X, dir.Y, 0).Normalize();
            if (Math.Abs(dir.Y) < 0.9)
                return false;
            double mid = (ln.GetEndPoint(0).X + ln.GetEndPoint(1).X) * 0.5;
            return Math.Abs(mid - xEdge) <= tol;
        }

        private static double WallMidX(Wall w)
        {
            Line ln = (w.Location as LocationCurve).Curve as Line;
            return (ln.GetEndPoint(0).X + ln.GetEndPoint(1).X) * 0.5;
        }

        private static double WallMidY(Wall w)
        {
            Line ln = (w.Location as LocationCurve).Curve as Line;
            return (ln.GetEndPoint(0).Y + ln.GetEndPoint(1).Y) * 0.5;
        }

        /// <summary>
        /// Shifts both end points by the same vector, which gives a parallel line of the same
        /// length.
        /// </summary>
        private static Line OffsetLine(Line source, XYZ offset)
        {
            XYZ a = source.GetEndPoint(0) + offset;
            XYZ b = source.GetEndPoint(1) + offset;
            return Line.CreateBound(a, b);
        }

        /// <summary>
        /// Groups faces whose stations (the origin projected on stationAxis) lie within
        /// FaceStationDedupTolFt of the group's first face. A lone face is kept. Exactly two faces
        /// of one element are both kept. Otherwise the face farthest along outwardTowardViewer wins
        /// and the others are logged as removed. Stations are logged in millimetres (feet × 304.8).
        /// Null inputs or an empty list return an empty list.
        /// </summary>
        private static List<FaceRefInfo> PolishFaceStationsPreferForeground(
            Document doc,
            List<FaceRefInfo> faces,
            XYZ stationAxis,
            XYZ outwardTowardViewer,
            List<long> removedElementIds,
            List<int> removedStationsMm,
            List<long> retainedElementIds,
            List<int> retainedStationsMm,
            out int uniqueStationReferencesRemoved,
            out int wallThicknessPairsRemoved)
        {
            uniqueStationReferencesRemoved = 0;
            wallThicknessPairsRemoved = 0;
            if (faces == null || faces.Count == 0 || stationAxis == null || outwardTowardViewer == null)
                return new List<FaceRefInfo>();

            // Faces without a reference are dropped before sorting, so the later ElementId reads
            // need no null check.
            var sorted = faces
                .Where(f => f != null && f.Reference != null)
                .OrderBy(f => f.Origin.DotProduct(stationAxis))
                .ToList();

            var resultFinal = new List<FaceRefInfo>();
            int i = 0;
            while (i < sorted.Count)
            {
                var group = new List<FaceRefInfo> { sorted[i] };
                // Tolerance is measured from the group's first station, not from the previous
                // face. Example with a tolerance of 0.01 ft: stations 0, 0.006 and 0.012 form {0,
                // 0.006} and {0.012}.
                double stationGroup = sorted[i].Origin.DotProduct(stationAxis);
                int j = i + 1;
                while (j < sorted.Count)
                {
                    double sj = sorted[j].Origin.DotProduct(stationAxis);
                    if (Math.Abs(sj - stationGroup) > FaceStationDedupTolFt)
                        break;
                    group.Add(sorted[j]);
                    j++;
                }

                if (group.Count == 1)
                {
                    var single = group[0];
                    resultFinal.Add(single);
                    retainedElementIds?.Add(single.Reference.ElementId.GetValue());
                    // Example: a station of 10 ft is logged as 3048 mm.
                    retainedStationsMm?.Add((int)Math.Round(stationGroup * 304.8));
                }
                else
                {
                    FaceRefInfo winner = group[0];
                    double best = winner.Origin.DotProduct(outwardTowardViewer);
                    for (int k = 1; k < group.Count; k++)
                    {
                        double pk = group[k].Origin.DotProduct(outwardTowardViewer);
                        // The 1e-9 margin means a tie keeps the earlier face in station order.
                        if (pk > best + 1e-9)
                        {
                            winner = group[k];
                            best = pk;
                        }
                    }

                    var uniqueElementIdsInGroup = new HashSet<long>();
                    foreach (var fr in group)
                    {
                        if (fr.Reference != null && fr.Reference.ElementId != null)
                            uniqueElementIdsInGroup.Add(fr.Reference.ElementId.GetValue());
                    }

                    // Two faces of a single element at one station are both kept, and neither is
                    // logged as removed.
                    if (uniqueElementIdsInGroup.Count == 1 && group.Count == 2)
                    {
                        wallThicknessPairsRemoved += 0;
                        foreach (var fr in group)
                        {
                            resultFinal.Add(fr);
                            retainedElementIds?.Add(fr.Reference.ElementId.GetValue());
                            retainedStationsMm?.Add((int)Math.Round(fr.Origin.DotProduct(stationAxis) * 304.8));
                        }
                    }
                    else
                    {
                        resultFinal.Add(winner);
                        retainedElementIds?.Add(winner.Reference.ElementId.GetValue());
                        // The winner is logged at the group's first station, not at its own
                        // station.
                        retainedStationsMm?.Add((int)Math.Round(stationGroup * 304.8));

                        foreach (var fr in group)
                        {
                            if (!ReferenceEquals(fr, winner))
                            {
                                removedElementIds?.Add(fr.Reference.ElementId.GetValue());
                                removedStationsMm?.Add((int)Math.Round(fr.Origin.DotProduct(stationAxis) * 304.8));
                            }
                        }
                    }
                }

                i = j;
            }

            // Re-sort by station for downstream use.
            return resultFinal.OrderBy(f => f.Origin.DotProduct(stationAxis)).ToList();
        }

        private static List<FaceRefInfo> DeduplicateFaceRefs(Document doc, List<FaceRefInfo> faces)
        {
            // Keeps the first FaceRefInfo seen for each reference, keyed by its stable
            // representation string; null entries are skipped.
            var map = new Dictionary<string, FaceRefInfo>();
            foreach (var fr in faces)
            {
                if (fr == null || fr.Reference == null)
                    continue;

                string key;
                try
                {
                    key = fr.Reference.ConvertToStableRepresentation(doc);
                }
                catch
                {
                    // If the stable representation throws, the key falls back to the element id
                    // plus the origin to six decimals, so repeated faces of one element at one
                    // origin still collapse.
                    key = fr.Reference.ElementId.GetValue() + "|" + fr.Origin.X.ToString("F6") + "|" + fr.Origin.Y.ToString("F6") + "|" + fr.Origin.Z.ToString("F6");
                }

                if (!map.ContainsKey(key))
                    map[key] = fr;
            }

            return map.Values.ToList();
        }

        /// <summary>
        /// Walks faces in station order and merges any face within FaceStationDedupTolFt of one
        /// already kept, comparing against every kept face. On a clash, the face whose owning wall
        /// has the longer straight location line replaces the kept one; ties keep the earlier face.
        /// A replacement is appended at the end, so the result is not strictly in station order.
        /// </summary>
        private static List<FaceRefInfo> DeduplicateFaceRefsByDimensionAxis(Document doc, List<FaceRefInfo> faces, XYZ axisDir)
        {
            if (faces == null || faces.Count == 0)
                return new List<FaceRefInfo>();

            var filtered = faces
                .Where(f => f != null && f.Reference != null)
                .OrderBy(f => f.Origin.DotProduct(axisDir))
                .ToList();

            var result = new List<FaceRefInfo>();
            foreach (var fr in filtered)
            {
                double station = fr.Origin.DotProduct(axisDir);
                FaceRefInfo found = null;
                foreach (var existing in result)
                {
                    if (Math.Abs(existing.Origin.DotProduct(axisDir) - station) <= FaceStationDedupTolFt)
                    {
                        found = existing;
                        break;
                    }
                }

                if (found == null)
                {
                    result.Add(fr);
                }
                else
                {
                    double currentWallLength = GetWallLengthForFace(doc, fr);
                    double existingWallLength = GetWallLengthForFace(doc, found);
                    if (currentWallLength > existingWallLength)
                    {
                        result.Remove(found);
                        result.Add(fr);
                    }
                }
            }

            return result;
        }

        private static double GetWallLengthForFace(Document doc, FaceRefInfo face)
        {
            // Returns 0 for a null document, a face without a reference, a non-wall element or a
            // wall without a straight line. Such faces therefore never displace a real wall's
            // face.
            if (doc == null || face?.Reference == null)
                return 0;

            var wall = doc.GetElement(face.Reference.ElementId) as Wall;
            if (wall == null)
                return 0;

            var line = (wall.Location as LocationCurve)?.Curve as Line;
            return line != null ? line.Length : 0;
        }

        private static List<OpeningStation> DeduplicateOpeningPositions(List<OpeningStation> positions, XYZ alongDir, XYZ origin)
        {
            // Openings merge when they share an ElementId and a station along alongDir from
            // origin, rounded to six decimals; the first in station order survives. Example:
            // points of one element at 3.0000001 and 3.0000004 ft both round to 3 and merge, while
            // different elements at the same station stay separate.
            return positions
                .OrderBy(p => (p.Pt - origin).DotProduct(alongDir))
                .GroupBy(p => p.ElementId + "@" + Math.Round((p.Pt - origin).DotProduct(alongDir), 6).ToString())
                .Select(g => g.First())
                .ToList();
        }
    }
}
