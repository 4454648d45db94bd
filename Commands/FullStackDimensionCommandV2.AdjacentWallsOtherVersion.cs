/*
 * Plan-geometry helpers that choose straight exterior walls for each side of a building outline,
 * merge nearby walls into stacks, and prepare the dimension type used to dimension them.
 * CollectExteriorWalls and FilterOrthogonalWalls yield straight, axis-aligned walls.
 * TryGetWallsBounds yields the min/max extents that GetBoundaryWallsForSide and
 * GetSideWallsWithinExtents take for each side, where 0 is South, 1 East, 2 North and 3 West.
 * Stacks are formed by a union-find over pairwise box and segment-distance tests, and separate
 * stacks that stay close are flagged as ambiguous. Most helpers read only the XY end points of the
 * wall's location line, and several assume that line exists and is a Line.
 * GetOrCreateDimensionType and CreateDimension change the document, so Revit requires an open
 * transaction when they run.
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
        // Integer setting on the dimension type that is switched on when the type is prepared.
        private const long DimensionTypeSettingParameterId = -1006432;

        # region AccidentalStackUtilities
        /// <summary>
        /// Orders walls for a side: side 0 ascending by ProjectI, 1 ascending by ProjectJ, 2
        /// descending by ProjectI, and any other index descending by ProjectJ. LINQ ordering is
        /// stable, so walls with equal keys keep their input order. The result is always a new
        /// list, and a null input gives an empty list rather than an exception.
        /// </summary>
        private static List<Wall> AdjacentWalls_SortForKeyChain(List<Wall> walls, int sideIndex)
        {
            if (walls == null)
            {
                return new List<Wall>();
            }

            if (sideIndex == 0)
            {
                return walls.OrderBy(ProjectI).ToList();
            }
            if (sideIndex == 1)
            {
                return walls.OrderBy(ProjectJ).ToList();
            }
            if (sideIndex == 2)
            {
                return walls.OrderByDescending(ProjectI).ToList();
            }

            return walls.OrderByDescending(ProjectJ).ToList();
        }

        // Walls running along the given side whose extent overlaps the outline extents.
        private static List<Wall> GetSideWallsWithinExtents(
            List<Wall> walls,
            int sideIndex,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double toleranceFt)
        {
            // Both tests must pass: the wall's orientation must match the side, and its span along
            // that side must reach the outline extents.
            List<Wall> candidates = new List<Wall>();
            foreach (Wall wall in walls)
            {
                if (IsPerpendicular(wall, sideIndex) && OverlapsExtentsForSide(wall, sideIndex, minX, maxX, minY, maxY, toleranceFt))
                {
                    candidates.Add(wall);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Gives one key for a whole group of walls on a side: side 0 takes the smallest ProjectJ,
        /// 2 the largest ProjectJ, 3 the smallest ProjectI, and 1 or any other index the largest
        /// ProjectI. The list must not be empty, because Enumerable.Min and Max throw
        /// InvalidOperationException on an empty sequence of doubles.
        /// </summary>
        private static double AdjacentWalls_SortKeyForSide(List<Wall> walls, int sideIndex)
        {
            if (sideIndex == 0)
            {
                return walls.Min(ProjectJ);
            }
            if (sideIndex == 2)
            {
                return walls.Max(ProjectJ);
            }
            if (sideIndex == 3)
            {
                return walls.Min(ProjectI);
            }

            return walls.Max(ProjectI);
        }

        /// <summary>
        /// South and North (0, 2) compare on ProjectJ; every other side compares on ProjectI.
        /// </summary>
        private static double ProjectForFamilyKeyChainOnMergeableKind(Wall wall, int sideIndex)
        {
            if (sideIndex == 0 || sideIndex == 2)
            {
                return ProjectJ(wall);
            }

            return ProjectI(wall);
        }

        private static bool Project_ValueWithinMergedKeyChainTolerance(
            Wall wall,
            int sideIndex,
            double keyChainValue,
            double keyChainTolFt)
        {
            // The tolerance is inclusive. For example, with a key value of 10.00, a wall
            // projecting to 10.03 and a tolerance of 0.05, the difference is 0.03 and the wall
            // matches; a wall at 10.06 does not.
            return Math.Abs(ProjectForFamilyKeyChainOnMergeableKind(wall, sideIndex) - keyChainValue) <= keyChainTolFt;
        }

        private static bool OverlapsExtentsForSide(
            Wall wall,
            int sideIndex,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double toleranceFt)
        {
            // South and North walls run along X, so only their X span is tested against
            // minX..maxX. East and West walls are tested on Y. IsXWithinRange and IsYWithinRange
            // cast the location line without null checks, so each wall must have a straight
            // location line.
            if (sideIndex == 0 || sideIndex == 2)
            {
                return IsXWithinRange(wall, minX, maxX, toleranceFt);
            }

            return IsYWithinRange(wall, minY, maxY, toleranceFt);
        }

        // Walls lying on the outline edge of the given side (South: min Y, North: max Y, West: min X, East: max X).
        private static List<Wall> GetBoundaryWallsForSide(
            List<Wall> walls,
            int sideIndex,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double toleranceFt)
        {
            // A wall qualifies by the position of its mid-point, not by its ends. With minY = 0
            // and a tolerance of 0.5, a wall from (0, 0.2) to (10, 0.4) has a mid-point Y of 0.3
            // and counts as South. The same wall from (0, 0.2) to (10, 1.0) has a mid-point of 0.6
            // and is left out.
            List<Wall> boundaryWalls = new List<Wall>();
            foreach (Wall wall in walls)
            {
                if (sideIndex == 0 || sideIndex == 2)
                {
                    if (IsHorizontalWallNearY(wall, sideIndex == 0 ? minY : maxY, toleranceFt))
                    {
                        boundaryWalls.Add(wall);
                    }
                }
                else if (IsVerticalWallNearX(wall, sideIndex == 3 ? minX : maxX, toleranceFt))
                {
                    boundaryWalls.Add(wall);
                }
            }

            return boundaryWalls;
        }

        // Minimum distance between XY AABBs: 0 if they overlap or touch; else gap between nearest edges
        private static double MinimumGapBetweenTwoWallBoundingBoxes(List<Wall> walls, List<Wall> candidates)
        {
            // A list with no straight-line walls gives double.MaxValue, so it is never treated as
            // close to another stack.
            if (!TryGetStackBounds(walls, out double minXA, out double maxXA, out double minYA, out double maxYA))
            {
                return double.MaxValue;
            }

            if (!TryGetStackBounds(candidates, out double minXB, out double maxXB, out double minYB, out double maxYB))
            {
                return double.MaxValue;
            }

            // gapX stays 0 when the X spans overlap or touch; otherwise it is the positive
            // distance between the nearer edges. gapY is found the same way.
            double gapX = 0.0;
            if (maxXA < minXB)
            {
                gapX = minXB - maxXA;
            }
            else if (maxXB < minXA)
            {
                gapX = minXA - maxXB;
            }

            double gapY = 0.0;
            if (maxYA < minYB)
            {
                gapY = minYB - maxYA;
            }
            else if (maxYB < minYA)
            {
                gapY = minYA - maxYB;
            }

            if (gapX <= 0.0 && gapY <= 0.0)
            {
                return 0.0;
            }

            if (gapX <= 0.0)
            {
                return gapY;
            }

            if (gapY <= 0.0)
            {
                return gapX;
            }

            // Both axes are separated, so the nearest points are two box corners. For example, A
            // spans X 0..10 and Y 0..5, and B spans X 13..20 and Y 9..12. That gives gapX = 3 and
            // gapY = 4, so the result is 5.
            return Math.Sqrt((gapX * gapX) + (gapY * gapY));
        }

        // AABB for all walls in the stack. Returns false if none qualified.
        private static bool TryGetStackBounds(
            List<Wall> walls,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY)
        {
            // Outputs stay 0 when no wall qualifies. The return value is the only way to tell that
            // case apart from a real box at the origin.
            minX = 0d;
            maxX = 0d;
            minY = 0d;
            maxY = 0d;
            bool hasAny = false;

            foreach (Wall wall in walls)
            {
                // Walls without a straight location line are skipped rather than causing failure,
                // unlike in TryGetWallsBounds.
                if (!TryGetWallBounds(wall, out double wminX, out double wmaxX, out double wminY, out double wmaxY))
                {
                    continue;
                }

                // The first usable wall seeds the box, so a starting value of 0 never widens it by
                // mistake.
                if (!hasAny)
                {
                    minX = wminX;
                    maxX = wmaxX;
                    minY = wminY;
                    maxY = wmaxY;
                    hasAny = true;
                    continue;
                }

                if (wminX < minX)
                {
                    minX = wminX;
                }

                if (wmaxX > maxX)
                {
                    maxX = wmaxX;
                }

                if (wminY < minY)
                {
                    minY = wminY;
                }

                if (wmaxY > maxY)
                {
                    maxY = wmaxY;
                }
            }

            return hasAny;
        }

        private static bool TryGetWallBounds(
            Wall wall,
            out double wallMinX,
            out double wallMaxX,
            out double wallMinY,
            out double wallMaxY)
        {
            wallMinX = 0d;
            wallMaxX = 0d;
            wallMinY = 0d;
            wallMaxY = 0d;
            // Arcs, splines and walls without a location curve give false. Z is ignored, so the
            // box is a plan rectangle.
            if (wall.Location is not LocationCurve locationCurve || locationCurve.Curve is not Line line)
            {
                return false;
            }

            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            wallMinX = Math.Min(p0.X, p1.X);
            wallMaxX = Math.Max(p0.X, p1.X);
            wallMinY = Math.Min(p0.Y, p1.Y);
            wallMaxY = Math.Max(p0.Y, p1.Y);
            return true;
        }

        // true if the boxes overlap or are within toleranceFt on both axes
        private static bool BoundsOverlap(
            double minXA,
            double maxXA,
            double minYA,
            double maxYA,
            double minXB,
            double maxXB,
            double minYB,
            double maxYB,
            double toleranceFt)
        {
            // Each box is grown by the tolerance on every side. For example, A with X 0..10 and B
            // with X 10.005..15 overlap with a tolerance of 0.01, because 10.005 <= 10 + 0.01.
            // Boxes that only touch at an edge always count as overlapping.
            return minXA <= maxXB + toleranceFt
                   && minXB <= maxXA + toleranceFt
                   && minYA <= maxYB + toleranceFt
                   && minYB <= maxYA + toleranceFt;
        }

        #endregion AccidentalStackUtilities

        #region Adjacent Wall Finding V2

        // Detect if a wall runs along the given side
        // South/North are horizontal walls, East/West are vertical walls
        private static bool IsPerpendicular(Wall wall, int sideIndex)
        {
            // Sides other than 0 and 2 are treated as vertical sides, including indexes outside
            // 0..3.
            if (sideIndex == 0 || sideIndex == 2)
            {
                // South (0) or North (2) - check if wall is horizontal
                return IsHorizontal(wall);
            }
            else
            {
                // East (1) or West (3) - check if wall is vertical
                return IsVertical(wall);
            }
        }

        // Check if wall runs mainly along the X axis
        private static bool IsHorizontal(Wall wall)
        {
            LocationCurve locationCurve = wall.Location as LocationCurve;
            // Arcs and walls without a location curve are never horizontal.
            if (locationCurve == null || !(locationCurve.Curve is Line)) return false;

            Line wallLine = locationCurve.Curve as Line;
            XYZ p0 = wallLine.GetEndPoint(0);
            XYZ p1 = wallLine.GetEndPoint(1);

            // The direction is normalized, its Z part is dropped, and it is normalized again, so
            // the test uses only the plan direction. |X| > 0.9 accepts walls within about 25.8
            // degrees of the X axis. A wall cannot be both horizontal and vertical, because both
            // components cannot exceed 0.9 at once.
            XYZ normalized = (p1 - p0).Normalize();
            XYZ horizontal = new XYZ(normalized.X, normalized.Y, 0).Normalize();

            // Wall is horizontal if X component is dominant
            return Math.Abs(horizontal.X) > 0.9;
        }

        // Check if wall runs mainly along the Y axis
        private static bool IsVertical(Wall wall)
        {
            LocationCurve locationCurve = wall.Location as LocationCurve;
            if (locationCurve == null || !(locationCurve.Curve is Line)) return false;

            Line wallLine = locationCurve.Curve as Line;
            XYZ p0 = wallLine.GetEndPoint(0);
            XYZ p1 = wallLine.GetEndPoint(1);

            // Same plan-direction method as IsHorizontal, with Y as the dominant component.
            XYZ normalized = (p1 - p0).Normalize();
            XYZ vertical = new XYZ(normalized.X, normalized.Y, 0).Normalize();

            // Wall is vertical if Y component is dominant
            return Math.Abs(vertical.Y) > 0.9;
        }

        // Check if wall Y range reaches a specific Y value
        private static bool IsYNearValue(Wall wall, double yValue, double tolerance)
        {
            // This needs a straight location line, because there are no null checks before the end
            // points are read.
            LocationCurve locationCurve = wall.Location as LocationCurve;
            Line wallLine = locationCurve.Curve as Line;
            double minY = Math.Min(wallLine.GetEndPoint(0).Y, wallLine.GetEndPoint(1).Y);
            double maxY = Math.Max(wallLine.GetEndPoint(0).Y, wallLine.GetEndPoint(1).Y);

            // This is an inclusive range test widened by the tolerance. For example, a wall
            // spanning Y 2..8 reaches 8.2 with a tolerance of 0.25, but it does not reach 8.3.
            return (minY <= yValue + tolerance && maxY >= yValue - tolerance);
        }

        // Check if wall X range reaches a specific X value
        private static bool IsXNearValue(Wall wall, double xValue, double tolerance)
        {
            LocationCurve locationCurve = wall.Location as LocationCurve;
            Line wallLine = locationCurve.Curve as Line;
            double minX = Math.Min(wallLine.GetEndPoint(0).X, wallLine.GetEndPoint(1).X);
            double maxX = Math.Max(wallLine.GetEndPoint(0).X, wallLine.GetEndPoint(1).X);

            // This is the X counterpart of IsYNearValue, with the same inclusive,
            // tolerance-widened test.
            return (minX <= xValue + tolerance && maxX >= xValue - tolerance);
        }

        // Check if wall X range overlaps the given X range (within tolerance)
        private static bool IsXWithinRange(Wall wall, double minValue, double maxValue, double tolerance)
        {
            LocationCurve locationCurve = wall.Location as LocationCurve;
            Line wallLine = locationCurve.Curve as Line;
            double minX = Math.Min(wallLine.GetEndPoint(0).X, wallLine.GetEndPoint(1).X);
            double maxX = Math.Max(wallLine.GetEndPoint(0).X, wallLine.GetEndPoint(1).X);

            // This is an interval-overlap test. The wall fails only when it lies wholly below
            // minValue - tolerance or wholly above maxValue + tolerance.
            return (maxX >= minValue - tolerance && minX <= maxValue + tolerance);
        }

        // Check if wall Y range overlaps the given Y range (within tolerance)
        private static bool IsYWithinRange(Wall wall, double minValue, double maxValue, double tolerance)
        {
            LocationCurve locationCurve = wall.Location as LocationCurve;
            Line wallLine = locationCurve.Curve as Line;
            double minY = Math.Min(wallLine.GetEndPoint(0).Y, wallLine.GetEndPoint(1).Y);
            double maxY = Math.Max(wallLine.GetEndPoint(0).Y, wallLine.GetEndPoint(1).Y);

            // This is the Y counterpart of IsXWithinRange, and it also needs a straight location
            // line.
            return (maxY >= minValue - tolerance && minY <= maxValue + tolerance);
        }

        // Get axis vector for a given side index
        private static XYZ GetAxisVectorForSide(int sideIndex)
        {
            // These are outward unit normals in plan. Any index outside 0..2 falls through to
            // West.
            switch (sideIndex)
            {
                case 0: return new XYZ(0, -1, 0); // South - points out (-Y)
                case 1: return new XYZ(1, 0, 0); // East - points out (+X)
                case 2: return new XYZ(0, 1, 0); // North - points out (+Y)
                default: return new XYZ(-1, 0, 0); // West - points out (-X)
            }
        }

        // Pick the wall with the most doors and windows; ties go to the longest wall
        private static Wall GetPrimaryWall(List<Wall> walls)
        {
            // The starting priority of -1 is below any real count of 0 or more, so the first wall
            // with a straight line is always taken as the starting choice.
            Wall targetWall = null;
            int maxWallTypePriority = -1;
            double maxWallLength = 0;

            foreach (var wall in walls)
            {
                Line wallLine = (wall.Location as LocationCurve)?.Curve as Line;
                // Walls without a straight location line are never chosen. If none qualify, or the
                // list is empty, the result is null.
                if (wallLine == null) continue;

                double wallLength = wallLine.Length;
                int wallTypePriority = GetWallTypePriority(wall);

                // Example: A has 2 inserts and is 10 ft long, B has 2 and is 15 ft, C has 1 and is
                // 30 ft; B wins. The comparison is strict, so with equal counts and equal lengths
                // the earlier wall is kept.
                if (wallTypePriority > maxWallTypePriority || (wallTypePriority == maxWallTypePriority && wallLength > maxWallLength))
                {
                    maxWallTypePriority = wallTypePriority;
                    maxWallLength = wallLength;
                    targetWall = wall;
                }
            }

            return targetWall;
        }

        // Count of door and window inserts (higher = better)
        private static int GetWallTypePriority(Wall wall)
        {
            int priority = 0;

            // All four flags are set, which asks Revit for rectangular openings, shadows, embedded
            // walls and shared embedded inserts. Only the door and window family instances among
            // them are counted below.
            IList<ElementId> inserts = wall.FindInserts(true, true, true, true);
            if (inserts == null) return 0;

            foreach (ElementId insertId in inserts)
            {
                FamilyInstance insertFamily = wall.Document.GetElement(insertId) as FamilyInstance;
                // Elements that are not FamilyInstance, or have no category, are ignored. This is
                // how openings and embedded walls drop out of the count.
                if (insertFamily?.Category == null) continue;

                long categoryId = GalroLiaElementIdCompat.GetValue(insertFamily.Category.Id);
                if (categoryId == (long)BuiltInCategory.OST_Doors || categoryId == (long)BuiltInCategory.OST_Windows)
                {
                    priority += 1; // Higher = better
                }
            }

            return priority;
        }

        // Check if wall type is a curtain wall
        private static bool IsCurtainWall(Wall wall)
        {
            if (wall == null) return false;

            // Any exception while reading the type is treated as "not a curtain wall".
            try
            {
                WallType wallType = wall.WallType;
                return wallType != null && wallType.Kind == WallKind.Curtain;
            }
            catch
            {
                return false;
            }
        }

        // Get side name from side index
        private static string GetSideName(int sideIndex)
        {
            switch (sideIndex)
            {
                case 0: return "South";
                case 1: return "East";
                case 2: return "North";
                case 3: return "West";
                // Unknown indexes still give a readable label, for example "Side 5".
                default: return "Side " + sideIndex;
            }
        }

        # endregion Adjacent Wall Finding V2

        # region stack cleaning V3

        // Group walls that touch or lie close together into stacks; flags ambiguity when separate stacks are still close
        private static bool SortAdjacentWallsToMergeAccidentalStacks(
            List<Wall> walls,
            out List<List<Wall>> resultGroups,
            out bool ambiguous)
        {
            resultGroups = new List<List<Wall>>();
            ambiguous = false;
            // Returns false with an empty group list when the input is null or empty. In that case
            // ambiguous stays false.
            if (walls == null || walls.Count == 0)
            {
                return false;
            }

            try
            {
                int n = walls.Count;
                // parent[i] == i marks a root. Every wall starts in its own group.
                int[] parent = Enumerable.Range(0, n).ToArray(); // store group entry for each wall

                // Every unordered pair is tested once, which is O(n²) tests. Pairing is transitive
                // through the union. For example, if walls 0-1 and 1-2 pair but 0-2 do not,
                // union(0,1) sets parent[1] = 0. Union(1,2) then finds roots 0 and 2 and sets
                // parent[2] = 0, so all three walls share root 0.
                for (int i = 0; i < n; i++)
                {
                    for (int j = i + 1; j < n; j++)
                    {
                        if (AdjacentWallFaceSpacings_SawStackPair(walls[i], walls[j]))
                        {
                            AdjacentWallBin_ApplyOpeningOrderingSupport(i, j, ref parent);
                        }
                    }
                }

                // Groups are keyed by root index. Within each group, walls keep their input order.
                var groups = new Dictionary<long, List<Wall>>();
                for (int i = 0; i < n; i++)
                {
                    int root = AdjacentWallBin_GroupIdsByParent(i, ref parent);
                    if (!groups.ContainsKey(root))
                    {
                        groups[root] = new List<Wall>();
                    }
                    groups[root].Add(walls[i]);
                }

                // Stacks are ordered by their smallest ProjectI, and ties are broken by their
                // smallest ProjectJ. Every wall must therefore be valid for ProjectI and ProjectJ.
                resultGroups = groups.Values
                    .OrderBy(g => g.Min(ProjectI))
                    .ThenBy(g => g.Min(ProjectJ)).ToList();

                if (resultGroups.Count > 1)
                {
                    for (int a = 0; a < resultGroups.Count; a++)
                    {
                        for (int b = a + 1; b < resultGroups.Count; b++)
                        {
                            // The pair test uses the plan gap between stack boxes and the
                            // threshold ars. Any single close pair marks the whole result as
                            // ambiguous, while the groups themselves stay separate.
                            if (MinimumGapBetweenTwoWallBoundingBoxes(resultGroups[a], resultGroups[b]) <= ars)
                            {
                                ambiguous = true;
                            }
                        }
                    }
                }

                // A non-empty input always produces at least one group, so this path returns true
                // whenever it is reached.
                return resultGroups.Count > 0;
            }
            catch
            {
                // On any exception the caller still gets every wall in a single group, with
                // ambiguous set and false returned. Callers can then tell this fallback from a
                // real single stack.
                resultGroups = new List<List<Wall>> { walls };
                ambiguous = true;
                return false;
            }
        }

        private static void AdjacentWallBin_ApplyOpeningOrderingSupport(
            int wallIndexOne,
            int wallIndexTwo,
            ref int[] parent)
        {
            // The second root is attached under the first. There is no rank and no path
            // compression, so a chain can grow up to n deep, and each find follows it recursively.
            int rootOne = AdjacentWallBin_GroupIdsByParent(wallIndexOne, ref parent);
            int rootTwo = AdjacentWallBin_GroupIdsByParent(wallIndexTwo, ref parent);
            if (rootOne != rootTwo)
            {
                parent[rootTwo] = rootOne;
            }
        }

        private static int AdjacentWallBin_GroupIdsByParent(int index, ref int[] parent)
        {
            // This follows parent links up to the root, meaning the index that points to itself.
            // It does not rewrite the links it passes.
            return parent[index] == index ? index : AdjacentWallBin_GroupIdsByParent(parent[index], ref parent);
        }

        // Two walls belong to one stack if their boxes touch or their segments come close enough
        private static bool AdjacentWallFaceSpacings_SawStackPair(Wall wallOne, Wall wallTwo)
        {
            // A wall without a straight location line never pairs, so it ends up as a stack of its
            // own.
            if (!TryGetWallBounds(wallOne, out double minXA, out double maxXA, out double minYA, out double maxYA))
            {
                return false;
            }

            if (!TryGetWallBounds(wallTwo, out double minXB, out double maxXB, out double minYB, out double maxYB))
            {
                return false;
            }

            // A 0.01 tolerance lets boxes that are separated by rounding noise still count as
            // touching. Crossing or touching walls are caught here.
            if (BoundsOverlap(minXA, maxXA, minYA, maxYA, minXB, maxXB, minYB, maxYB, 0.01))
            {
                return true;
            }

            // Walls whose boxes are apart join only when their nearest plan points are within arr.
            return MinimumDistanceBetweenWalls(wallOne, wallTwo) <= arr;
        }

        // Shortest XY distance between the location lines of two walls
        private static double MinimumDistanceBetweenWalls(Wall wallOne, Wall wallTwo)
        {
            // double.MaxValue means one of the walls has no straight line, and no finite threshold
            // accepts that distance.
            if (!TryGetFlatEndpoints(wallOne, out XYZ startOne, out XYZ endOne) ||
                !TryGetFlatEndpoints(wallTwo, out XYZ startTwo, out XYZ endTwo))
            {
                return double.MaxValue;
            }

            double distance = double.MaxValue;
            // Four end-to-end distances plus four end-to-segment distances give the exact minimum
            // for segments that do not cross. Segments that cross have overlapping boxes, so in
            // the pairing check they are accepted before this distance is needed.
            distance = Math.Min(distance, startOne.DistanceTo(startTwo));
            distance = Math.Min(distance, startOne.DistanceTo(endTwo));
            distance = Math.Min(distance, endOne.DistanceTo(startTwo));
            distance = Math.Min(distance, endOne.DistanceTo(endTwo));
            distance = Math.Min(distance, DistancePointToSegment(startOne, startTwo, endTwo));
            distance = Math.Min(distance, DistancePointToSegment(endOne, startTwo, endTwo));
            distance = Math.Min(distance, DistancePointToSegment(startTwo, startOne, endOne));
            distance = Math.Min(distance, DistancePointToSegment(endTwo, startOne, endOne));
            return distance;
        }

        // Location line end points projected to Z = 0
        private static bool TryGetFlatEndpoints(Wall wall, out XYZ start, out XYZ end)
        {
            start = null;
            end = null;
            if (wall.Location is not LocationCurve locationCurve || locationCurve.Curve is not Line line)
            {
                return false;
            }

            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            // Z is set to 0 so walls on different base heights are compared in plan only.
            start = new XYZ(p0.X, p0.Y, 0);
            end = new XYZ(p1.X, p1.Y, 0);
            return true;
        }

        // Distance from a point to the segment between start and end
        private static double DistancePointToSegment(XYZ point, XYZ start, XYZ end)
        {
            XYZ segment = end - start;
            double lengthSquared = segment.DotProduct(segment);
            // A degenerate segment shorter than 1e-6 in length is treated as a single point.
            if (lengthSquared < 1e-12)
            {
                return point.DistanceTo(start);
            }

            // t is the position of the point's projection along the segment, clamped to the ends.
            // For point (5,3) and segment (0,0)-(10,0), t = 0.5 and the distance is 3. For point
            // (-4,3), t = -0.4 is clamped to 0, so the closest point is (0,0) and the distance is
            // 5.
            double t = (point - start).DotProduct(segment) / lengthSquared;
            t = Math.Max(0.0, Math.Min(1.0, t));
            XYZ closest = start + segment * t;
            return point.DistanceTo(closest);
        }

        #endregion stack cleaning V3

        #region Other Utilities

        private static Dimension CreateDimension(Document doc, View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            // With a null type, Revit's overload that takes no dimension type is used, so the
            // document default style applies.
            if (dimensionType != null)
            {
                return doc.Create.NewDimension(view, line, references, dimensionType);
            }

            return doc.Create.NewDimension(view, line, references);
        }

        // Reuse the add-in's dimension type, or duplicate a linear one under that name
        private static DimensionType GetOrCreateDimensionType(Document doc)
        {
            try
            {
                // The lookup uses the exact, case-sensitive name. An existing type is configured
                // again on every call, so the setting is reapplied even if it was changed in the
                // model.
                DimensionType existing = new FilteredElementCollector(doc)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .FirstOrDefault(t => t.Name == "GALROLIA FullStack Dimension");
                if (existing != null)
                {
                    ConfigureDimensionType(existing);
                    return existing;
                }

                // The document's default linear dimension type is preferred as the source. If
                // there is none, the first type with Linear style is used.
                DimensionType baseType = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType;
                if (baseType == null)
                {
                    baseType = new FilteredElementCollector(doc)
                        .OfClass(typeof(DimensionType))
                        .Cast<DimensionType>()
                        .FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear);
                }

                if (baseType == null)
                {
                    return null;
                }

                // Duplicate creates a new element, so this step needs an open transaction.
                DimensionType created = baseType.Duplicate("GALROLIA FullStack Dimension") as DimensionType;
                if (created == null)
                {
                    return null;
                }

                ConfigureDimensionType(created);
                return created;
            }
            catch
            {
                return null;
            }
        }

        private static void ConfigureDimensionType(DimensionType dimensionType)
        {
            if (dimensionType == null)
            {
                return;
            }

            try
            {
                // The numeric id is cast to BuiltInParameter. The value is written only when the
                // parameter exists, is writable and stores an integer.
                Parameter parameter = dimensionType.get_Parameter((BuiltInParameter)DimensionTypeSettingParameterId);
                if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Integer)
                {
                    parameter.Set(1);
                }
            }
            catch
            {
            }
        }

        // Straight exterior walls on the given level that are visible in the view
        private static List<Wall> CollectExteriorWalls(Document doc, ViewPlan view, ElementId levelId)
        {
            List<Wall> walls = new List<Wall>();
            // The collector is scoped to the view, so only walls visible in that view are
            // returned.
            foreach (Wall wall in new FilteredElementCollector(doc, view.Id)
                         .OfCategory(BuiltInCategory.OST_Walls)
                         .WhereElementIsNotElementType()
                         .OfType<Wall>())
            {
                if (wall == null || wall.LevelId != levelId)
                {
                    continue;
                }

                WallType wallType = doc.GetElement(wall.GetTypeId()) as WallType;
                // Only walls whose type Function is Exterior are kept. Interior, foundation and
                // other functions are dropped.
                if (wallType == null || wallType.Function != WallFunction.Exterior)
                {
                    continue;
                }

                // Curved walls are excluded here, so later helpers that cast to Line without
                // checks can rely on this list.
                if (wall.Location is LocationCurve locationCurve && locationCurve.Curve is Line)
                {
                    walls.Add(wall);
                }
            }

            return walls;
        }

        // Keeps walls aligned with X or Y; counts the rest as skipped
        private static List<Wall> FilterOrthogonalWalls(List<Wall> walls, out int skippedCount)
        {
            // skippedCount counts only walls rejected as not orthogonal, and it is 0 for a null
            // list.
            skippedCount = 0;
            List<Wall> result = new List<Wall>();
            if (walls == null)
            {
                return result;
            }

            foreach (Wall wall in walls)
            {
                if (IsOrthogonal(wall))
                {
                    result.Add(wall);
                }
                else
                {
                    skippedCount++;
                }
            }

            return result;
        }

        // true if the wall is within 5 degrees of the X or Y axis
        private static bool IsOrthogonal(Wall wall)
        {
            Line line = (wall?.Location as LocationCurve)?.Curve as Line;
            if (line == null)
            {
                return false;
            }

            // Only the plan direction matters. A direction shorter than 1e-6 after Z is dropped,
            // such as a purely vertical line, is rejected.
            XYZ direction = line.GetEndPoint(1) - line.GetEndPoint(0);
            direction = new XYZ(direction.X, direction.Y, 0);
            if (direction.GetLength() < 1e-6)
            {
                return false;
            }

            direction = direction.Normalize();
            // cos 5° ≈ 0.9962. A direction of (1, 0.05) normalizes to X ≈ 0.99875, about 2.9°, and
            // is kept. A direction of (1, 0.1) gives X ≈ 0.99504, about 5.7°, and is skipped.
            double cosTolerance = Math.Cos(5.0 * Math.PI / 180.0);
            bool alongX = Math.Abs(direction.X) >= cosTolerance;
            bool alongY = Math.Abs(direction.Y) >= cosTolerance;
            return alongX || alongY;
        }

        private static bool TryGetWallsBounds(
            List<Wall> walls,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY,
            out string error)
        {
            // Outputs stay 0 unless the method succeeds, and error is set only when no wall was
            // processed.
            minX = maxX = minY = maxY = 0.0;
            error = null;
            bool hasAny = false;
            double boundsMinX = 0.0;
            double boundsMaxX = 0.0;
            double boundsMinY = 0.0;
            double boundsMaxY = 0.0;

            foreach (Wall wall in walls)
            {
                // There are no null checks: every wall must have a straight location line, as
                // CollectExteriorWalls ensures.
                Line line = (wall.Location as LocationCurve).Curve as Line;
                XYZ p0 = line.GetEndPoint(0);
                XYZ p1 = line.GetEndPoint(1);
                double wallMinX = Math.Min(p0.X, p1.X);
                double wallMaxX = Math.Max(p0.X, p1.X);
                double wallMinY = Math.Min(p0.Y, p1.Y);
                double wallMaxY = Math.Max(p0.Y, p1.Y);

                if (!hasAny)
                {
                    boundsMinX = wallMinX;
                    boundsMaxX = wallMaxX;
                    boundsMinY = wallMinY;
                    boundsMaxY = wallMaxY;
                    hasAny = true;
                    continue;
                }

                if (wallMinX < boundsMinX)
                {
                    boundsMinX = wallMinX;
                }

                if (wallMaxX > boundsMaxX)
                {
                    boundsMaxX = wallMaxX;
                }

                if (wallMinY < boundsMinY)
                {
                    boundsMinY = wallMinY;
                }

                if (wallMaxY > boundsMaxY)
                {
                    boundsMaxY = wallMaxY;
                }
            }

            // This branch is reached only for an empty list.
            if (!hasAny)
            {
                error = "No wall geometry for bounding box.";
                return false;
            }

            minX = boundsMinX;
            maxX = boundsMaxX;
            minY = boundsMinY;
            maxY = boundsMaxY;
            return true;
        }

        // Horizontal wall whose mid-point Y is within tolerance of the given Y
        private static bool IsHorizontalWallNearY(Wall wall, double yValue, double tolerance)
        {
            Line line = (wall.Location as LocationCurve).Curve as Line;
            // Uses the same plan-direction method and the same 0.9 threshold as IsHorizontal, so
            // non-horizontal walls are rejected before the mid-point test.
            XYZ direction = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            direction = new XYZ(direction.X, direction.Y, 0).Normalize();
            if (Math.Abs(direction.X) < 0.9)
            {
                return false;
            }

            double midY = (line.GetEndPoint(0).Y + line.GetEndPoint(1).Y) * 0.5;
            return Math.Abs(midY - yValue) <= tolerance;
        }

        // Vertical wall whose mid-point X is within tolerance of the given X
        private static bool IsVerticalWallNearX(Wall wall, double xValue, double tolerance)
        {
            Line line = (wall.Location as LocationCurve).Curve as Line;
            XYZ direction = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            direction = new XYZ(direction.X, direction.Y, 0).Normalize();
            // The Y component must dominate; otherwise the wall is not vertical and is rejected
            // before its mid-point is tested.
            if (Math.Abs(direction.Y) < 0.9)
            {
                return false;
            }

            // Example: with xValue = 50 and a tolerance of 0.5, a wall from (50.3, 0) to (50.3,
            // 20) has a mid-point X of 50.3 and matches.
            double midX = (line.GetEndPoint(0).X + line.GetEndPoint(1).X) * 0.5;
            return Math.Abs(midX - xValue) <= tolerance;
        }

        #endregion Other Utilities
    }
}
