/*
 * Finds, for one side of a plan view, the walls that form that side's chain and the nearby walls
 * that carry openings, then builds a line just outside the plan envelope along that side.
 * TryDiscoverProvenSideWalls collects straight, near-axis walls visible in the view and derives
 * the X/Y envelope of their end points. It passes both to DiscoverSideWalls and returns the
 * envelope through its out parameters. Callers then hand the chain walls, the same side's axes and
 * that envelope to TryBuildProvenBaseLine. Lengths are in feet, with millimetre limits converted
 * by dividing by 304.8, and failures come back as a false return with a text reason rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Discovers paired exterior wall chains on one side of a plan and builds the exterior base line for that side.
    /// </summary>
    public static class StableProvenSideDiscovery
    {
        /// <summary>
        /// A unit plan direction counts as running along an axis when its component on that axis is
        /// at least 0.98, which allows up to about 11.5 degrees off the axis.
        /// </summary>
        private const double ParallelDotMin = 0.98;
        /// <summary>
        /// 150 mm, about 0.492 ft; walls with a shorter location line are ignored.
        /// </summary>
        private const double MinWallLengthFeet = 150.0 / 304.8;
        /// <summary>
        /// 600 mm, about 1.969 ft. It is the distance from the envelope edge for chain walls, is
        /// tripled (about 5.906 ft) for opening walls, and is halved when picking the outermost
        /// chain segments.
        /// </summary>
        private const double ToleranceFeet = 600.0 / 304.8;
        /// <summary>
        /// The base line sits 0.25 ft beyond the envelope edge, on the outward side.
        /// </summary>
        private const double BaseLineOutwardOffsetFeet = 0.25;
        private const string ModuleName = "FullStackV5Auto.txt";

        /// <summary>
        /// Builds a side definition from a side name and its outward, station and wall directions.
        /// </summary>
        public static ProvenSideDefinition FromCurrentSideName(
            string sideName,
            XYZ outwardDirection,
            XYZ stationAxis,
            XYZ globalWallDirection,
            bool chainWallsVertical)
        {
            return new ProvenSideDefinition
            {
                Name = sideName,
                OutwardDirection = outwardDirection,
                StationAxis = stationAxis,
                GlobalWallDirection = globalWallDirection,
                ChainWallsVertical = chainWallsVertical,
            };
        }

        /// <summary>
        /// Discovers paired exterior wall chains and opening walls.
        /// </summary>
        public static bool TryDiscoverProvenSideWalls(
            Document doc,
            ViewPlan plan,
            ProvenSideDefinition side,
            out List<Wall> chainWalls,
            out List<Wall> openingWalls,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY,
            out string failureReason)
        {
            // Outputs are set before validation, so every path, including the early failure,
            // returns empty lists and zero extents.
            chainWalls = new List<Wall>();
            openingWalls = new List<Wall>();
            minX = maxX = minY = maxY = 0;
            failureReason = null;

            if (doc == null || plan == null || side == null)
            {
                failureReason = "missing inputs for proven side discovery";
                return false;
            }

            List<SideWallCandidate> allWalls = CollectAllPlanWalls(doc, plan);
            // The envelope spans every collected wall in the view, not just this side, so each
            // side measures from the same bounds. With no walls, min stays at double.MaxValue and
            // max at double.MinValue.
            ComputeEnvelope(allWalls, out minX, out maxX, out minY, out maxY);

            // Copies the public definition into the private type that the discovery helpers take.
            SideDefinition sideDefinition = new SideDefinition
            {
                Name = side.Name,
                OutwardDirection = side.OutwardDirection,
                StationAxis = side.StationAxis,
                GlobalWallDirection = side.GlobalWallDirection,
                ChainWallsVertical = side.ChainWallsVertical
            };

            return DiscoverSideWalls(allWalls, sideDefinition, minX, maxX, minY, maxY,
                out chainWalls, out openingWalls, out failureReason);
        }

        /// <summary>
        /// Builds the exterior base horizontal line.
        /// </summary>
        public static bool TryBuildProvenBaseLine(
            List<Wall> chainWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            double minX,
            double maxX,
            double minY,
            double maxY,
            out Line baseLine,
            out string failureReason)
        {
            // Pass the envelope produced by TryDiscoverProvenSideWalls, so the line lands on the
            // same edge the chain walls were measured against.
            return TryBuildBaseLine(chainWalls, stationAxis, outwardDirection,
                minX, maxX, minY, maxY, out baseLine, out failureReason);
        }

        private static List<SideDefinition> BuildSides()
        {
            return new List<SideDefinition>
            {
                new SideDefinition
                {
                    Name = "North",
                    OutwardDirection = XYZ.BasisY,
                    StationAxis = XYZ.BasisX,
                    GlobalWallDirection = XYZ.BasisY,
                    ChainWallsVertical = true
                },
                new SideDefinition
                {
                    Name = "East",
                    OutwardDirection = XYZ.BasisX,
                    StationAxis = XYZ.BasisY,
                    GlobalWallDirection = XYZ.BasisX,
                    ChainWallsVertical = false
                },
                new SideDefinition
                {
                    Name = "South",
                    OutwardDirection = -XYZ.BasisY,
                    StationAxis = XYZ.BasisX,
                    GlobalWallDirection = XYZ.BasisY,
                    ChainWallsVertical = true
                },
                new SideDefinition
                {
                    Name = "West",
                    OutwardDirection = -XYZ.BasisX,
                    StationAxis = XYZ.BasisY,
                    GlobalWallDirection = XYZ.BasisX,
                    ChainWallsVertical = false
                }
            };
        }

        /// <summary>
        /// Keeps walls from the view's visible elements that are basic or stacked and located by a
        /// straight line at least 150 mm long. Each must also lie within the parallel limit of the
        /// X or Y axis. Direction and center are flattened to Z = 0, while the stored Line keeps
        /// its original coordinates.
        /// </summary>
        private static List<SideWallCandidate> CollectAllPlanWalls(Document doc, ViewPlan plan)
        {
            List<SideWallCandidate> walls = new List<SideWallCandidate>();
            foreach (Wall wall in new FilteredElementCollector(doc, plan.Id).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (wall == null)
                {
                    continue;
                }

                // If reading the wall type throws, the exception is swallowed and the wall stays
                // in play; a null WallType also passes this filter.
                try
                {
                    if (wall.WallType != null &&
                        wall.WallType.Kind != WallKind.Basic &&
                        wall.WallType.Kind != WallKind.Stacked)
                    {
                        continue;
                    }
                }
                catch
                {
                }

                LocationCurve locationCurve = wall.Location as LocationCurve;
                if (locationCurve == null || locationCurve.Curve == null)
                {
                    continue;
                }

                Line line = locationCurve.Curve as Line;
                if (line == null)
                {
                    continue;
                }

                // Dropping Z before normalizing judges a sloped line by its plan direction. A line
                // with no plan extent has near-zero length here and is skipped.
                XYZ direction = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
                if (direction.GetLength() < 1e-9)
                {
                    continue;
                }
                direction = direction.Normalize();

                double length = line.Length;
                if (length < MinWallLengthFeet)
                {
                    continue;
                }

                XYZ center = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
                center = new XYZ(center.X, center.Y, 0.0);

                // IsVertical is set when the direction lies along X, and IsHorizontal when it lies
                // along Y. Example: direction (0.99, 0.14) gives IsVertical true and IsHorizontal
                // false, while (0.7, 0.7) gives both false and the wall is dropped.
                bool isVertical = Math.Abs(direction.X) >= ParallelDotMin;
                bool isHorizontal = Math.Abs(direction.Y) >= ParallelDotMin;
                if (!isVertical && !isHorizontal)
                {
                    continue;
                }

                walls.Add(new SideWallCandidate
                {
                    Wall = wall,
                    Line = line,
                    Direction = direction,
                    Center = center,
                    Length = length,
                    IsVertical = isVertical,
                    IsHorizontal = isHorizontal,
                });
            }

            return walls;
        }

        /// <summary>
        /// Plan bounding box of all candidate end points. An empty list leaves min at
        /// double.MaxValue and max at double.MinValue.
        /// </summary>
        private static void ComputeEnvelope(
            List<SideWallCandidate> walls,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY)
        {
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;

            foreach (SideWallCandidate candidate in walls)
            {
                XYZ a = candidate.Line.GetEndPoint(0);
                XYZ b = candidate.Line.GetEndPoint(1);
                minX = Math.Min(minX, Math.Min(a.X, b.X));
                maxX = Math.Max(maxX, Math.Max(a.X, b.X));
                minY = Math.Min(minY, Math.Min(a.Y, b.Y));
                maxY = Math.Max(maxY, Math.Max(a.Y, b.Y));
            }
        }

        /// <summary>
        /// Splits the candidates into chain and opening candidates, then trims the chain candidates
        /// to the outermost band plus any segment that band does not cover. At least two must
        /// remain; they are then ordered along the station axis. Opening candidates are kept when
        /// their station span reaches the chain span and the wall signals an opening.
        /// </summary>
        private static bool DiscoverSideWalls(
            List<SideWallCandidate> allWalls,
            SideDefinition side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            out List<Wall> chainWalls,
            out List<Wall> openingWalls,
            out string failureReason)
        {
            chainWalls = new List<Wall>();
            openingWalls = new List<Wall>();
            failureReason = null;

            List<SideWallCandidate> chainCandidates = new List<SideWallCandidate>();
            List<SideWallCandidate> openingCandidates = new List<SideWallCandidate>();

            foreach (SideWallCandidate candidate in allWalls)
            {
                bool vertical = candidate.IsVertical;
                bool horizontal = candidate.IsHorizontal;

                // With ChainWallsVertical, chain candidates are the IsHorizontal walls (along Y)
                // and opening candidates the IsVertical ones (along X); otherwise the roles swap.
                // Chain walls are tested by end points against the envelope edge, and opening
                // walls by their center with a wider margin.
                if (side.ChainWallsVertical)
                {
                    if (horizontal && FallsOnSide(candidate, side.Name, minX, maxX, minY, maxY))
                    {
                        chainCandidates.Add(candidate);
                    }
                    if (vertical && FallsOnSide(candidate, side, minX, maxX, minY, maxY))
                    {
                        openingCandidates.Add(candidate);
                    }
                }
                else
                {
                    if (vertical && FallsOnSide(candidate, side.Name, minX, maxX, minY, maxY))
                    {
                        chainCandidates.Add(candidate);
                    }
                    if (horizontal && FallsOnSide(candidate, side, minX, maxX, minY, maxY))
                    {
                        openingCandidates.Add(candidate);
                    }
                }
            }

            // Trimming happens before the count check, so offset segments removed here do not
            // count toward the two required.
            chainCandidates = RemoveContainedOffsetChainSegments(chainCandidates, side);
            if (chainCandidates.Count < 2)
            {
                failureReason = "Side " + side.Name + ": fewer than 2 chain walls near envelope.";
                return false;
            }

            // Sorting by each center's projection on StationAxis gives chainWalls in order along
            // the side, for example by ascending X when StationAxis is BasisX.
            chainCandidates = chainCandidates
                .OrderBy(candidate => candidate.Center.DotProduct(side.StationAxis))
                .ToList();

            foreach (SideWallCandidate candidate in chainCandidates)
            {
                chainWalls.Add(candidate.Wall);
            }

            // The chain's station span covers every chain end point and does not depend on the
            // sort.
            double chainMin = chainCandidates.Min(candidate => Math.Min(
                candidate.Line.GetEndPoint(0).DotProduct(side.StationAxis),
                candidate.Line.GetEndPoint(1).DotProduct(side.StationAxis)));
            double chainMax = chainCandidates.Max(candidate => Math.Max(
                candidate.Line.GetEndPoint(0).DotProduct(side.StationAxis),
                candidate.Line.GetEndPoint(1).DotProduct(side.StationAxis)));

            HashSet<long> addedOpenings = new HashSet<long>();
            foreach (SideWallCandidate candidate in openingCandidates)
            {
                double candidateMin = Math.Min(
                    candidate.Line.GetEndPoint(0).DotProduct(side.StationAxis),
                    candidate.Line.GetEndPoint(1).DotProduct(side.StationAxis));
                double candidateMax = Math.Max(
                    candidate.Line.GetEndPoint(0).DotProduct(side.StationAxis),
                    candidate.Line.GetEndPoint(1).DotProduct(side.StationAxis));

                // Opening candidates must overlap the chain span widened by ToleranceFeet at each
                // end. Example: with a chain span of 10 to 40 ft, a wall spanning 41 to 45 stays
                // because 41 <= 41.969. A wall spanning 42.5 to 45 is dropped.
                if (candidateMax < chainMin - ToleranceFeet)
                {
                    continue;
                }
                if (candidateMin > chainMax + ToleranceFeet)
                {
                    continue;
                }

                if (!HasOpeningOrPassOpeningSignal(candidate.Wall))
                {
                    continue;
                }

                // The value returned by GalroLiaElementIdCompat.GetValue for the wall's Id is the
                // key, so a wall already added is not listed twice.
                if (addedOpenings.Add(GalroLiaElementIdCompat.GetValue(candidate.Wall.Id)))
                {
                    openingWalls.Add(candidate.Wall);
                }
            }

            return true;
        }

        /// <summary>
        /// Chain-wall test: true when the candidate's end point extent reaches within ToleranceFeet
        /// of the named envelope edge. Example for North with maxY = 100: a wall from Y = 90 to
        /// 98.5 passes because 98.5 &gt;= 98.031, but one ending at 97.5 fails. Any other name
        /// returns false.
        /// </summary>
        private static bool FallsOnSide(SideWallCandidate candidate, string sideName, double minX, double maxX, double minY, double maxY)
        {
            XYZ a = candidate.Line.GetEndPoint(0);
            XYZ b = candidate.Line.GetEndPoint(1);
            double candidateMinX = Math.Min(a.X, b.X);
            double candidateMaxX = Math.Max(a.X, b.X);
            double candidateMinY = Math.Min(a.Y, b.Y);
            double candidateMaxY = Math.Max(a.Y, b.Y);

            switch (sideName)
            {
                case "North":
                    return candidateMaxY >= maxY - ToleranceFeet || candidateMinY >= maxY - ToleranceFeet;
                case "South":
                    return candidateMinY <= minY + ToleranceFeet || candidateMaxY <= minY + ToleranceFeet;
                case "East":
                    return candidateMaxX >= maxX - ToleranceFeet || candidateMinX >= maxX - ToleranceFeet;
                case "West":
                    return candidateMinX <= minX + ToleranceFeet || candidateMaxX <= minX + ToleranceFeet;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Opening-wall test: only the center is checked, within three tolerances (about 5.906 ft)
        /// of the named edge, so a wall counts when its center is near the edge whatever its end
        /// points do. Any other name returns false.
        /// </summary>
        private static bool FallsOnSide(SideWallCandidate candidate, SideDefinition side, double minX, double maxX, double minY, double maxY)
        {
            XYZ center = candidate.Center;

            switch (side.Name)
            {
                case "North":
                    return center.Y >= maxY - ToleranceFeet * 3.0;
                case "South":
                    return center.Y <= minY + ToleranceFeet * 3.0;
                case "East":
                    return center.X >= maxX - ToleranceFeet * 3.0;
                case "West":
                    return center.X <= minX + ToleranceFeet * 3.0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keeps the chain candidates whose center lies within ToleranceFeet of the outermost
        /// center along OutwardDirection. It also keeps those set back farther whose station span
        /// no primary segment fully covers. Example with outward +Y and centers at Y = 50, 49 and
        /// 45: 50 sets the primary value and 49 stays (1 &lt;= 1.969). 45 stays only if no
        /// candidate within half a tolerance of 50 spans its whole station range.
        /// </summary>
        private static List<SideWallCandidate> RemoveContainedOffsetChainSegments(
            List<SideWallCandidate> chainCandidates,
            SideDefinition side)
        {
            // An empty or null input gives a new empty list, which then fails the caller's
            // two-wall check.
            if (chainCandidates == null || chainCandidates.Count == 0)
            {
                return new List<SideWallCandidate>();
            }

            double primaryAxisValue = chainCandidates.Max(candidate => candidate.Center.DotProduct(side.OutwardDirection));
            return chainCandidates
                .Where(candidate => Math.Abs(candidate.Center.DotProduct(side.OutwardDirection) - primaryAxisValue) <= ToleranceFeet ||
                                    ShouldRetainAsPartialChainSegment(candidate, chainCandidates, side, primaryAxisValue))
                .ToList();
        }

        /// <summary>
        /// Primary segments here use half the tolerance (about 0.984 ft), a narrower band than the
        /// one the caller keeps directly. The 1e-6 slack treats a segment that shares end stations
        /// with a primary one as contained.
        /// </summary>
        private static bool ShouldRetainAsPartialChainSegment(
            SideWallCandidate candidate,
            List<SideWallCandidate> allChainCandidates,
            SideDefinition side,
            double primaryAxisValue)
        {
            // The primary list is rebuilt on every call, once for each candidate outside the
            // direct band.
            List<SideWallCandidate> primaryCandidates = allChainCandidates
                .Where(other => Math.Abs(other.Center.DotProduct(side.OutwardDirection) - primaryAxisValue) <= ToleranceFeet * 0.5)
                .ToList();

            double candidateMin = Math.Min(
                candidate.Line.GetEndPoint(0).DotProduct(side.StationAxis),
                candidate.Line.GetEndPoint(1).DotProduct(side.StationAxis));
            double candidateMax = Math.Max(
                candidate.Line.GetEndPoint(0).DotProduct(side.StationAxis),
                candidate.Line.GetEndPoint(1).DotProduct(side.StationAxis));

            foreach (SideWallCandidate other in primaryCandidates)
            {
                double otherMin = Math.Min(
                    other.Line.GetEndPoint(0).DotProduct(side.StationAxis),
                    other.Line.GetEndPoint(1).DotProduct(side.StationAxis));
                double otherMax = Math.Max(
                    other.Line.GetEndPoint(0).DotProduct(side.StationAxis),
                    other.Line.GetEndPoint(1).DotProduct(side.StationAxis));

                if (candidateMin >= otherMin - 1e-6 && candidateMax <= otherMax + 1e-6)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A wall signals an opening when its type is stacked or when FindInserts reports at least
        /// one insert. The call asks for rectangular openings but not shadows, embedded walls or
        /// shared embedded inserts. An exception in either check is swallowed and counts as no
        /// signal from that check.
        /// </summary>
        private static bool HasOpeningOrPassOpeningSignal(Wall wall)
        {
            if (wall == null)
            {
                return false;
            }

            try
            {
                if (wall.WallType != null && wall.WallType.Kind == WallKind.Stacked)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                IList<ElementId> inserts = wall.FindInserts(true, false, false, false);
                if (inserts != null && inserts.Count > 0)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Spans the station range of every chain wall that has a straight location line. The line
        /// is placed on the envelope edge that outwardDirection points to and pushed out by
        /// BaseLineOutwardOffsetFeet. Walls without a straight location curve are skipped, and only
        /// the first usable wall supplies centerPoint.
        /// </summary>
        private static bool TryBuildBaseLine(
            List<Wall> chainWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            double minX,
            double maxX,
            double minY,
            double maxY,
            out Line baseLine,
            out string failureReason)
        {
            baseLine = null;
            failureReason = null;

            double minStation = double.MaxValue;
            double maxStation = double.MinValue;
            XYZ centerPoint = null;

            foreach (Wall wall in chainWalls)
            {
                LocationCurve locationCurve = wall.Location as LocationCurve;
                if (locationCurve == null || locationCurve.Curve == null)
                {
                    continue;
                }

                Line curve = locationCurve.Curve as Line;
                if (curve == null)
                {
                    continue;
                }

                XYZ start = new XYZ(curve.GetEndPoint(0).X, curve.GetEndPoint(0).Y, 0.0);
                XYZ end = new XYZ(curve.GetEndPoint(1).X, curve.GetEndPoint(1).Y, 0.0);
                double startStation = start.DotProduct(stationAxis);
                double endStation = end.DotProduct(stationAxis);

                minStation = Math.Min(minStation, Math.Min(startStation, endStation));
                maxStation = Math.Max(maxStation, Math.Max(startStation, endStation));
                if (centerPoint == null)
                {
                    centerPoint = (start + end) * 0.5;
                }
            }

            // Fails when no chain wall was usable or when all end points project to one station.
            if (centerPoint == null || (maxStation - minStation) < 1e-6)
            {
                failureReason = "Could not build exterior base line.";
                return false;
            }

            XYZ offsetPoint;
            // The larger outward component picks the edge, and a tie picks the Y branch. Outward
            // +Y uses maxY and -Y uses minY, and likewise for X.
            if (Math.Abs(outwardDirection.Y) >= Math.Abs(outwardDirection.X))
            {
                double outsideY = outwardDirection.Y >= 0 ? maxY : minY;
                offsetPoint = new XYZ(centerPoint.X, outsideY, 0.0);
            }
            else
            {
                double outsideX = outwardDirection.X >= 0 ? maxX : minX;
                offsetPoint = new XYZ(outsideX, centerPoint.Y, 0.0);
            }

            // Removing offsetPoint's station component leaves only its cross-side position, so
            // adding station multiples places the ends at minStation and maxStation. Example
            // North: offsetPoint (cx, 100, 0) with StationAxis BasisX gives lineOrigin (0, 100.25,
            // 0). Stations 10 and 40 then give a line from (10, 100.25) to (40, 100.25).
            XYZ lineOrigin = offsetPoint - stationAxis * offsetPoint.DotProduct(stationAxis) + outwardDirection * BaseLineOutwardOffsetFeet;
            XYZ startPoint = lineOrigin + stationAxis * minStation;
            XYZ endPoint = lineOrigin + stationAxis * maxStation;

            if ((endPoint - startPoint).GetLength() < 1e-6)
            {
                failureReason = "Base line length is degenerate.";
                return false;
            }

            baseLine = Line.CreateBound(startPoint, endPoint);
            return true;
        }

        /// <summary>
        /// Side settings supplied by callers; TryDiscoverProvenSideWalls copies them field by field
        /// into the private SideDefinition.
        /// </summary>
        public class ProvenSideDefinition
        {
            public string Name;
            public XYZ OutwardDirection;
            public XYZ StationAxis;
            public XYZ GlobalWallDirection;
            public bool ChainWallsVertical;
        }
    private class SideDefinition
    {
        public string Name;
        public XYZ OutwardDirection;
        public XYZ StationAxis;
        public XYZ GlobalWallDirection;
        public bool ChainWallsVertical;
    }

    /// <summary>
    /// Per-wall data gathered once by CollectAllPlanWalls. Center has Z = 0 and Direction is the
    /// normalized plan direction, while Line keeps the wall's original location line.
    /// </summary>
    private class SideWallCandidate
    {
        public Wall Wall;
        public Line Line;
        public XYZ Direction;
        public XYZ Center;
        public double Length;
        public bool IsVertical;
        public bool IsHorizontal;
    }

        private static string FormatPoint(XYZ point)
        {
            if (point == null)
            {
                return "null";
            }

            return point.X.ToString("F6") + "," + point.Y.ToString("F6") + "," + point.Z.ToString("F6");
        }

        private static int ToMillimeters(double feetValue)
        {
            return (int)Math.Round(feetValue * 304.8);
        }
    }
}
