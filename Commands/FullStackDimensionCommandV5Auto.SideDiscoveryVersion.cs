/*
 * Finds the straight, axis-aligned walls in a plan view that make up each facade side's dimension
 * chain, and the walls hosting openings on that side, then extends the north facade by walking
 * connected walls outward from its two ends. CollectStraightWallsAuto feeds ComputeEnvelopeAuto,
 * which gives the bounding box, and TryDiscoverSideWallsAuto, which filters candidates by envelope
 * band and outermost row, sorts the chain and keeps opening walls that overlap it in station.
 * ExtendNorthFacadeOneStepV5 changes the caller's chain and opening lists in place: it walks the
 * start end first, then the end, sharing a set of known wall ids and the running station range.
 * Changes are undone when no end moved outward.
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
        // -- Replacements for baseline chain/envelope/side helpers --------

        private static List<FacadeWallInfo> CollectStraightWallsAuto(Document doc, ViewPlan plan)
        {
            // Only walls visible in the given plan view are gathered. A wall passes if the runtime
            // context allows it, it is basic or curtain, its location is a line at least 150 mm
            // long, and it runs close to the X or Y axis.
            var result = new List<FacadeWallInfo>();
            foreach (var wall in new FilteredElementCollector(doc, plan.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>())
            {
                if (wall == null)
                    continue;
                // When the runtime context is inactive, no wall is filtered out here.
                if (FacadeDimeRuntimeContext.IsActive
                    && !FacadeDimeRuntimeContext.AllowsWall(wall.Id.GetValue()))
                    continue;

                // If reading the wall type throws, or the type is null, the wall is kept. Any
                // other wall kind, such as stacked, is skipped.
                try
                {
                    if (wall.WallType != null
                        && wall.WallType.Kind != WallKind.Basic
                        && wall.WallType.Kind != WallKind.Curtain)
                        continue;
                }
                catch { }

                var lc = wall.Location as LocationCurve;
                if (lc == null || lc.Curve == null)
                    continue;
                // Arcs and other non-line location curves are skipped.
                if (!(lc.Curve is Line line))
                    continue;

                // The direction is flattened onto the XY plane, so a purely vertical line has zero
                // length here and is skipped before Normalize.
                var d = new XYZ(line.Direction.X, line.Direction.Y, 0);
                if (d.GetLength() < 1e-9)
                    continue;
                d = d.Normalize();
                double len = line.Length;
                // 150 / 304.8 converts 150 mm to feet, about 0.492 ft, since Revit works in feet
                // internally; the test uses the full 3D line length.
                if (len < 150.0 / 304.8)
                    continue;

                XYZ mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
                mid = new XYZ(mid.X, mid.Y, 0);

                // A wall is primary when its direction is mostly along X and secondary when mostly
                // along Y. For a unit vector both flags can only hold if ParallelDotMin is at most
                // about 0.707; a diagonal wall fails both tests and is dropped.
                bool isPrimaryStraight = Math.Abs(d.X) >= ParallelDotMin;
                bool isSecondaryStraight = Math.Abs(d.Y) >= ParallelDotMin;
                if (!isPrimaryStraight && !isSecondaryStraight)
                    continue;

                result.Add(new FacadeWallInfo
                {
                    Wall = wall,
                    Line = line,
                    Dir = d,
                    Mid = mid,
                    Length = len,
                    IsPrimaryStraight = isPrimaryStraight,
                    IsSecondaryStraight = isSecondaryStraight,
                });
            }
            return result;
        }

        private static void ComputeEnvelopeAuto(
            List<FacadeWallInfo> walls,
            out double minX, out double maxX, out double minY, out double maxY)
        {
            // Starting at opposite extremes lets the first wall set every bound. An empty list
            // leaves min above max.
            minX = double.MaxValue; maxX = double.MinValue;
            minY = double.MaxValue; maxY = double.MinValue;
            // The box is built from both endpoints of every wall line, not from midpoints.
            foreach (var w in walls)
            {
                XYZ a = w.Line.GetEndPoint(0);
                XYZ b = w.Line.GetEndPoint(1);
                minX = Math.Min(minX, Math.Min(a.X, b.X));
                maxX = Math.Max(maxX, Math.Max(a.X, b.X));
                minY = Math.Min(minY, Math.Min(a.Y, b.Y));
                maxY = Math.Max(maxY, Math.Max(a.Y, b.Y));
            }
        }

        /// <summary>
        /// Returns false with a reason when fewer than two chain walls survive. On success
        /// chainWalls is ordered by SideAxisValue and openingWalls holds distinct opening hosts
        /// that overlap the chain's station range.
        /// </summary>
        private static bool TryDiscoverSideWallsAuto(
            List<FacadeWallInfo> all,
            FacadeSideContext side,
            double minX, double maxX, double minY, double maxY,
            out List<Wall> chainWalls,
            out List<Wall> openingWalls,
            out string failureReason)
        {
            chainWalls = new List<Wall>();
            openingWalls = new List<Wall>();
            failureReason = null;

            var candidates = new List<FacadeWallInfo>();
            var openingCandidates = new List<FacadeWallInfo>();
            foreach (var w in all)
            {
                // On east and west sides the chain walls run along Y and the opening candidates
                // run along X. On north and south sides the roles swap.
                if (side.IsEastWest)
                {
                    if (w.IsSecondaryStraight && IsNearEnvelopeBand(w, side.Name, minX, maxX, minY, maxY))
                        candidates.Add(w);

                    if (w.IsPrimaryStraight && OpeningWallMatchesSide(w, side, minX, maxX, minY, maxY))
                        openingCandidates.Add(w);
                }
                else
                {
                    if (w.IsPrimaryStraight && IsNearEnvelopeBand(w, side.Name, minX, maxX, minY, maxY))
                        candidates.Add(w);

                    if (w.IsSecondaryStraight && OpeningWallMatchesSide(w, side, minX, maxX, minY, maxY))
                        openingCandidates.Add(w);
                }
            }

            // Keep only the walls that pass the outermost-band filter on that side.
            candidates = FilterChainByOutermostBand(candidates, side);

            // The count is taken after the outermost-band filter, so two candidates that reduce to
            // one still fail.
            if (candidates.Count < 2)
            {
                failureReason = "Side " + side.Name
                    + ": fewer than 2 chain walls near envelope.";
                return false;
            }

            candidates = candidates
                .OrderBy(w => w.SideAxisValue)
                .ToList();
            foreach (var w in candidates)
                chainWalls.Add(w.Wall);

            // The chain's station extent comes from StationAxisValue. Opening walls are measured
            // against it by projecting their endpoints onto side.StationAxis.
            double stationMin = candidates.Min(w => w.StationAxisValue);
            double stationMax = candidates.Max(w => w.StationAxisValue);
            var addedOpenings = new HashSet<long>();
            foreach (var ow in openingCandidates)
            {
                double o0 = ow.Line.GetEndPoint(0).DotProduct(side.StationAxis);
                double o1 = ow.Line.GetEndPoint(1).DotProduct(side.StationAxis);
                double oMin = Math.Min(o0, o1);
                double oMax = Math.Max(o0, o1);
                // An opening wall is dropped only when its whole span lies outside the chain range
                // widened by SideDepthTolFt. For example, with a chain range of 10..40 and a wall
                // spanning 2..8, the wall is skipped whenever the tolerance is under 2.
                if (oMax < stationMin - SideDepthTolFt || oMin > stationMax + SideDepthTolFt)
                    continue;
                if (!WallLooksLikeOpeningHost(ow.Wall))
                    continue;
                // HashSet.Add returns false for an id already seen, so each wall is added once.
                if (!addedOpenings.Add(ow.Wall.Id.GetValue()))
                    continue;
                openingWalls.Add(ow.Wall);
            }

            return true;
        }

        /// <summary>
        /// For North this is true when the wall's higher endpoint comes within SideDepthTolFt of
        /// the envelope's max Y. The other sides mirror it against min Y, max X or min X. Unknown
        /// side names return false.
        /// </summary>
        private static bool IsNearEnvelopeBand(
            FacadeWallInfo w, string sideName,
            double minX, double maxX, double minY, double maxY)
        {
            XYZ a = w.Line.GetEndPoint(0);
            XYZ b = w.Line.GetEndPoint(1);
            double minCoordX = Math.Min(a.X, b.X);
            double maxCoordX = Math.Max(a.X, b.X);
            double minCoordY = Math.Min(a.Y, b.Y);
            double maxCoordY = Math.Max(a.Y, b.Y);

            switch (sideName)
            {
                case "North": return maxCoordY >= maxY - SideDepthTolFt
                    || minCoordY >= maxY - SideDepthTolFt;
                case "South": return minCoordY <= minY + SideDepthTolFt
                    || maxCoordY <= minY + SideDepthTolFt;
                case "East": return maxCoordX >= maxX - SideDepthTolFt
                    || minCoordX >= maxX - SideDepthTolFt;
                case "West": return minCoordX <= minX + SideDepthTolFt
                    || maxCoordX <= minX + SideDepthTolFt;
                default: return false;
            }
        }

        private static bool OpeningWallMatchesSide(
            FacadeWallInfo w,
            FacadeSideContext side,
            double minX, double maxX, double minY, double maxY)
        {
            // 1800 / 304.8 is 1800 mm in feet, about 5.906 ft. Unlike the chain test, only the
            // midpoint is checked. For example, with maxY = 100, a midpoint at Y = 95 matches
            // North because 95 ≥ 94.09.
            const double envelopeTol = 1800.0 / 304.8;
            XYZ m = w.Mid;
            switch (side.Name)
            {
                case "North":
                    return m.Y >= maxY - envelopeTol;
                case "South":
                    return m.Y <= minY + envelopeTol;
                case "East":
                    return m.X >= maxX - envelopeTol;
                case "West":
                    return m.X <= minX + envelopeTol;
                default:
                    return false;
            }
        }

        private static List<FacadeWallInfo> FilterChainByOutermostBand(
            List<FacadeWallInfo> candidates,
            FacadeSideContext side)
        {
            // A null or empty input returns a new empty list rather than the input.
            if (candidates == null || candidates.Count == 0)
                return new List<FacadeWallInfo>();

            // The largest SideAxisValue is treated as the outer row. Every wall within
            // SideDepthTolFt of it is kept, and inner walls are kept only when their station span
            // is not covered.
            double outermost = candidates.Max(w => w.SideAxisValue);
            return candidates
                .Where(w => StationSpanNotCoveredByOutermost(w, candidates, side, outermost))
                .ToList();
        }

        private static bool StationSpanNotCoveredByOutermost(
            FacadeWallInfo candidate,
            List<FacadeWallInfo> all,
            FacadeSideContext side,
            double outer)
        {
            const double farTol = SideDepthTolFt;

            // Walls in the outer row itself are always kept.
            if (Math.Abs(candidate.SideAxisValue - outer) <= farTol)
                return true;

            // The outer row is rebuilt for every candidate; it always includes at least the wall
            // that set the maximum.
            var speakingRow = all
                .Where(w => Math.Abs(w.SideAxisValue - outer) <= farTol)
                .ToList();

            double candA = candidate.Line.GetEndPoint(0).DotProduct(side.StationAxis);
            double candB = candidate.Line.GetEndPoint(1).DotProduct(side.StationAxis);
            double candMin = Math.Min(candA, candB);
            double candMax = Math.Max(candA, candB);

            // Coverage is tested against each outer wall alone, not against their union. With
            // outer walls spanning 0..10 and 10..20, a candidate spanning 5..15 is kept, while one
            // spanning 5..12 under a single 0..20 wall is removed.
            foreach (var row in speakingRow)
            {
                double a = row.Line.GetEndPoint(0).DotProduct(side.StationAxis);
                double b = row.Line.GetEndPoint(1).DotProduct(side.StationAxis);
                double oMin = Math.Min(a, b);
                double oMax = Math.Max(a, b);
                // A span counts as covered when it lies entirely within one outer-row wall's
                // station span, with 1e-6 ft of slack for rounding. Candidates inside the outer
                // row are kept before this check.
                if (candMin >= oMin - 1e-6 && candMax <= oMax + 1e-6)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A curtain wall counts as an opening host. Otherwise the wall counts when FindInserts,
        /// asked for rectangular openings but not shadows or embedded walls, returns anything. An
        /// exception in either check is treated as a no and moves on.
        /// </summary>
        private static bool WallLooksLikeOpeningHost(Wall wall)
        {
            if (wall == null)
                return false;
            try
            {
                if (wall.WallType != null && wall.WallType.Kind == WallKind.Curtain)
                    return true;
            }
            catch { }
            try
            {
                IList<ElementId> inserts = wall.FindInserts(
                    true, false, false, false);
                if (inserts != null && inserts.Count > 0)
                    return true;
            }
            catch { }
            return false;
        }

        // -- North facade extension (V6.3 staged + diagnostics) -------------

        private static bool ExtendNorthFacadeOneStepV5(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            FullStackDimensionCommandV5.FullStackV5Logger logger)
        {
            // Without a logger, the log lines go to a builder that is discarded.
            var log = logger != null ? logger.Builder : new StringBuilder();

            var origChainIds = chainWalls
                .Where(w => w != null && w.IsValidObject)
                .Select(w => w.Id.GetValue()).ToList();
            var origOpenIds = openingWalls
                .Where(w => w != null && w.IsValidObject)
                .Select(w => w.Id.GetValue()).ToList();

            // Snapshots of the incoming lists, used to roll back an extension
            // that does not move either terminal outward.
            var origChainWalls = chainWalls.Where(w => w != null && w.IsValidObject).ToList();
            var origOpeningWalls = openingWalls.Where(w => w != null && w.IsValidObject).ToList();

            log.AppendLine();
            log.AppendLine("NORTH FACADE EXTENSION");
            log.AppendLine("----------------------");
            log.AppendLine("originalChainWallIds=" + string.Join(",", origChainIds));
            log.AppendLine("originalOpeningWallIds=" + string.Join(",", origOpenIds));

            // The lookup is built from a fresh scan of the view, not from the caller's lists, so
            // candidates can be any qualifying wall in the plan.
            var lookupWalls = CollectStraightWallsAuto(doc, plan);
            var lookup = BuildNorthWallLookup(lookupWalls, stationAxis, outwardDirection);

            double startBefore, endBefore;
            // startBefore and endBefore are passed by ref to the walkers and change. The copies
            // below keep the original range for the expansion test and the log.
            GetWallsStationRange(chainWalls, openingWalls, stationAxis, out startBefore, out endBefore);

            double startSeedBefore = startBefore;
            double endSeedBefore = endBefore;

            // Each walk starts from the walls nearest the current start or end station.
            var startSeedIds = FindNearestWallIds(chainWalls, openingWalls, stationAxis, startBefore);
            var endSeedIds = FindNearestWallIds(chainWalls, openingWalls, stationAxis, endBefore);

            log.AppendLine("currentNorthStartMm=" + FtToMm(startBefore));
            log.AppendLine("currentNorthEndMm=" + FtToMm(endBefore));
            log.AppendLine("currentStartElementIds=" + string.Join(",", startSeedIds));
            log.AppendLine("currentEndElementIds=" + string.Join(",", endSeedIds));
            if (logger != null)
                logger.Flush();

            // Every original id is marked known so the walkers never add a wall twice. The walkers
            // add each winner, which stops the end walk from reusing a wall taken at the start.
            var known = new HashSet<long>(origChainIds);
            foreach (var id in origOpenIds) known.Add(id);
            var addedChain = new List<long>();
            var addedOpening = new List<long>();

            // The start walk runs first, so the end walk sees any range it already widened.
            WalkNorthTerminal(
                "start", true, startSeedIds, lookup, known,
                chainWalls, openingWalls, stationAxis, outwardDirection,
                ref startBefore, ref endBefore, addedChain, addedOpening, log);
            WalkNorthTerminal(
                "end", false, endSeedIds, lookup, known,
                chainWalls, openingWalls, stationAxis, outwardDirection,
                ref startBefore, ref endBefore, addedChain, addedOpening, log);

            double startAfter, endAfter;
            GetWallsStationRange(chainWalls, openingWalls, stationAxis, out startAfter, out endAfter);
            double attemptedStart = startAfter;
            double attemptedEnd = endAfter;

            // An end counts as expanded only when it moves past half of NorthConnectTolFt. For
            // example, with a 1 ft tolerance, a start moving from 10 to 9.6 does not count, since
            // 9.6 is not below 9.5.
            bool expandedStart = startAfter < startSeedBefore - NorthConnectTolFt * 0.5;
            bool expandedEnd = endAfter > endSeedBefore + NorthConnectTolFt * 0.5;
            bool rolledBack = false;

            // Rollback is considered only when something was added. A facade-bridge winner is
            // never added to a list, so a walk that took only bridges is neither rolled back nor
            // reported as successful.
            if (addedChain.Count > 0 || addedOpening.Count > 0)
            {
                if (!expandedStart && !expandedEnd)
                {
                    // Neither terminal moved outward: restore the original lists.
                    RestoreWallListExact(chainWalls, origChainWalls);
                    RestoreWallListExact(openingWalls, origOpeningWalls);
                    rolledBack = true;
                    // The range is read again so the logged extended stations match the restored
                    // lists.
                    GetWallsStationRange(chainWalls, openingWalls, stationAxis, out startAfter, out endAfter);
                }
            }

            // Success needs at least one added wall that survived the no-op guard.
            bool extensionSucceeded = !rolledBack
                && (addedChain.Count > 0 || addedOpening.Count > 0);

            // After a rollback the added-id fields are written empty, even though the walkers
            // recorded ids.
            log.AppendLine("addedChainWallIds=" + (rolledBack
                ? string.Empty
                : string.Join(",", addedChain)));
            log.AppendLine("addedOpeningWallIds=" + (rolledBack
                ? string.Empty
                : string.Join(",", addedOpening)));
            log.AppendLine("extendedChainWallIds=" + string.Join(
                ",", chainWalls.Where(w => w != null && w.IsValidObject)
                .Select(w => w.Id.GetValue())));
            log.AppendLine("extendedOpeningWallIds=" + string.Join(
                ",", openingWalls.Where(w => w != null && w.IsValidObject)
                .Select(w => w.Id.GetValue())));
            log.AppendLine("extendedStartMm=" + FtToMm(startAfter));
            log.AppendLine("extendedEndMm=" + FtToMm(endAfter));
            log.AppendLine("northExtensionApplied=" + (extensionSucceeded ? "yes" : "no"));

            if (!extensionSucceeded)
            {
                log.AppendLine(rolledBack
                    ? "northExtensionReason=no-op extension rolled back (no terminal station expansion)"
                    : "northExtensionReason=no valid local continuation");
            }
            log.AppendLine("extentExpandedAtStart=" + (expandedStart ? "yes" : "no"));
            log.AppendLine("extentExpandedAtEnd=" + (expandedEnd ? "yes" : "no"));
            log.AppendLine();
            // The guard section logs the attempted range before any rollback, alongside the
            // original seed range.
            log.AppendLine("NO-OP FACADE EXTENSION GUARD");
            log.AppendLine("---------------------------");
            log.AppendLine("side=North");
            log.AppendLine("originalStartStationMm=" + FtToMm(startSeedBefore));
            log.AppendLine("originalEndStationMm=" + FtToMm(endSeedBefore));
            log.AppendLine("attemptedStartStationMm=" + FtToMm(attemptedStart));
            log.AppendLine("attemptedEndStationMm=" + FtToMm(attemptedEnd));
            log.AppendLine("stationExpandedAtStart=" + (expandedStart ? "yes" : "no"));
            log.AppendLine("stationExpandedAtEnd=" + (expandedEnd ? "yes" : "no"));
            log.AppendLine("addedWallsRolledBack=" + (rolledBack ? "yes" : "no"));
            log.AppendLine("noOpExtensionRolledBack=" + (rolledBack ? "yes" : "no"));
            // These two fields are written with fixed values on every run.
            log.AppendLine("extendedNorthFailed=no");
            log.AppendLine("baselineNorthFallbackUsed=no");
            if (logger != null)
                logger.Flush();

            return extensionSucceeded;
        }

        private static void WalkNorthTerminal(
            string terminalLabel,
            bool isStart,
            List<long> seedIds,
            List<WallExteriorEdgeLookupItem> lookup,
            HashSet<long> known,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            ref double currentStart,
            ref double currentEnd,
            List<long> addedChain,
            List<long> addedOpening,
            StringBuilder log)
        {
            // Follow the local facade/wall thread from the terminal, at most two hops.
            const int maxHops = 2;
            // The frontier starts as the seed walls and is replaced by each hop's winner.
            var seedSet = new HashSet<long>(seedIds);
            bool openingAccepted = false;

            // Each hop accepts at most one wall. The walk ends early after an opening wall is
            // taken, when the frontier is empty, or when no candidate wins.
            for (int hop = 1; hop <= maxHops; hop++)
            {
                if (openingAccepted)
                    break;
                if (seedSet.Count == 0)
                    break;

                // Candidates are looked up around the current frontier within NorthConnectTolFt,
                // with the known set passed along.
                var cand = FindConnectedToFrontier(
                    seedSet, lookup, known, NorthConnectTolFt);

                // Each class keeps the candidate with the largest station reach, along with its
                // distance to the frontier for logging.
                WallExteriorEdgeLookupItem open = null;
                double openReach = double.MinValue;
                double openDist = 0;
                WallExteriorEdgeLookupItem ret = null;
                double retReach = double.MinValue;
                double retDist = 0;
                WallExteriorEdgeLookupItem bridge = null;
                double bridgeReach = double.MinValue;
                double bridgeDist = 0;

                foreach (var c in cand)
                {
                    double frontierDist = MinDistanceToFrontier(c, seedSet, lookup);
                    string classification;
                    string acceptReason;
                    bool okContinuation = TryValidateNorthContinuation(
                        c, isStart, currentStart, currentEnd,
                        lookup, known, outwardDirection,
                        out classification, out acceptReason);

                    log.AppendLine("terminal=" + terminalLabel);
                    log.AppendLine("hop=" + hop);
                    log.AppendLine("candidateWallId=" + c.WallId);
                    log.AppendLine("candidateDirection=" + FormatXyz(c.DirectionOutward));
                    log.AppendLine("candidateStationStartMm=" + FtToMm(c.StationStart));
                    log.AppendLine("candidateStationEndMm=" + FtToMm(c.StationEnd));
                    log.AppendLine("candidateDepthMm=" + FtToMm(c.SideAxisValue));
                    log.AppendLine("endpointDistanceMm=" + FtToMm(frontierDist));
                    log.AppendLine("classification=" + classification);
                    // Every candidate is logged. Valid ones are marked pending because only one
                    // per hop is accepted.
                    log.AppendLine("accepted=" + (okContinuation ? "pending" : "no"));
                    log.AppendLine("reason=" + acceptReason);

                    if (!okContinuation)
                        continue;

                    // Reach is how far the candidate's low end lies before the current start, or
                    // its high end past the current end. For example, with currentStart = 20 and a
                    // candidate spanning 12..18, reach is 8; a candidate inside the range gives a
                    // negative reach.
                    double stationReach = isStart
                        ? currentStart - Math.Min(c.StationStart, c.StationEnd)
                        : Math.Max(c.StationStart, c.StationEnd) - currentEnd;

                    if (string.Equals(classification, "opening-wall", StringComparison.Ordinal))
                    {
                        // Comparisons are strict, so among equal reaches the first candidate seen
                        // wins.
                        if (stationReach > openReach)
                        {
                            openReach = stationReach;
                            open = c;
                            openDist = frontierDist;
                        }
                    }
                    else if (string.Equals(classification, "return-wall", StringComparison.Ordinal))
                    {
                        if (stationReach > retReach)
                        {
                            retReach = stationReach;
                            ret = c;
                            retDist = frontierDist;
                        }
                    }
                    else if (string.Equals(classification, "facade-bridge", StringComparison.Ordinal))
                    {
                        if (stationReach > bridgeReach)
                        {
                            bridgeReach = stationReach;
                            bridge = c;
                            bridgeDist = frontierDist;
                        }
                    }
                }

                WallExteriorEdgeLookupItem winner = null;
                string winClassification = null;
                string winReason = null;
                double winDist = 0;

                // Priority is opening wall, then return wall on the first hop only, then bridge,
                // then return wall on later hops.
                if (open != null)
                {
                    winner = open;
                    winClassification = "opening-wall";
                    winReason = "accepted north-facing opening/curtain continuation";
                    winDist = openDist;
                }
                else if (ret != null && hop == 1)
                {
                    // On the first hop a perpendicular return outranks a bridge.
                    winner = ret;
                    winClassification = "return-wall";
                    winReason = "accepted perpendicular return at terminal";
                    winDist = retDist;
                }
                else if (bridge != null)
                {
                    winner = bridge;
                    winClassification = "facade-bridge";
                    winReason = "accepted north-facing bridge toward openings";
                    winDist = bridgeDist;
                }
                else if (ret != null)
                {
                    winner = ret;
                    winClassification = "return-wall";
                    winReason = "accepted perpendicular return";
                    winDist = retDist;
                }

                if (winner == null)
                    break;

                log.AppendLine("terminal=" + terminalLabel);
                log.AppendLine("hop=" + hop);
                log.AppendLine("candidateWallId=" + winner.WallId);
                log.AppendLine("candidateDirection=" + FormatXyz(winner.DirectionOutward));
                log.AppendLine("candidateStationStartMm=" + FtToMm(winner.StationStart));
                log.AppendLine("candidateStationEndMm=" + FtToMm(winner.StationEnd));
                log.AppendLine("candidateDepthMm=" + FtToMm(winner.SideAxisValue));
                log.AppendLine("endpointDistanceMm=" + FtToMm(winDist));
                log.AppendLine("classification=" + winClassification);
                log.AppendLine("accepted=yes");
                log.AppendLine("reason=" + winReason);

                // Every winner becomes known, bridges included, so no later hop or the other end's
                // walk can pick it again.
                known.Add(winner.WallId);
                // Only opening and return winners enter the caller's lists. A bridge only moves
                // the frontier and widens the range.
                if (string.Equals(winClassification, "opening-wall", StringComparison.Ordinal))
                {
                    openingWalls.Add(winner.WallInfo.Wall);
                    addedOpening.Add(winner.WallId);
                    openingAccepted = true;
                }
                else if (string.Equals(winClassification, "return-wall", StringComparison.Ordinal))
                {
                    chainWalls.Add(winner.WallInfo.Wall);
                    addedChain.Add(winner.WallId);
                }

                seedSet = new HashSet<long> { winner.WallId };

                // currentStart and currentEnd are ref values, so the widened range reaches both
                // the caller and the other end's walk. For example, currentStart 20 and a winner
                // spanning 12..18 give 12.
                currentStart = Math.Min(currentStart,
                    Math.Min(winner.StationStart, winner.StationEnd));
                currentEnd = Math.Max(currentEnd,
                    Math.Max(winner.StationStart, winner.StationEnd));
            }
        }

        private static bool TryValidateNorthContinuation(
            WallExteriorEdgeLookupItem cand,
            bool isStart,
            double currentStart,
            double currentEnd,
            List<WallExteriorEdgeLookupItem> lookup,
            HashSet<long> known,
            XYZ outwardDirection,
            out string classification,
            out string reason)
        {
            // These defaults are what the caller logs when an early check fails.
            classification = "rejected";
            reason = "";

            if (cand == null || cand.WallInfo == null || cand.WallInfo.Wall == null)
            {
                reason = "null candidate";
                return false;
            }
            if (known.Contains(cand.WallId))
            {
                reason = "already in façade lists";
                return false;
            }
            // The same 150 mm minimum as in the wall collection, about 0.492 ft.
            if (cand.WallInfo.Length < 150.0 / 304.8)
            {
                reason = "shorter than 150 mm";
                return false;
            }

            // The candidate must lie along the station axis (primary) or across it (secondary).
            bool orthogonal = cand.IsPrimaryAxis || cand.IsSecondaryAxis;
            if (!orthogonal)
            {
                reason = "not orthogonal";
                return false;
            }

            double cStart = Math.Min(cand.StationStart, cand.StationEnd);
            double cEnd = Math.Max(cand.StationStart, cand.StationEnd);
            double stationReach = isStart
                ? currentStart - cStart
                : cEnd - currentEnd;

            // Perpendicular returns are accepted without a station-reach check.
            if (cand.IsSecondaryAxis)
            {
                classification = "return-wall";
                reason = "perpendicular return candidate";
                return true;
            }

            // For example, with currentEnd = 30, a candidate ending at 30.3 reaches only 0.3 ft,
            // below 0.492 ft, and is rejected.
            if (stationReach < 150.0 / 304.8)
            {
                reason = "does not extend station range by 150 mm";
                return false;
            }

            // The classification is set, but the false result means the caller only logs it.
            if (IsFullyCoveredByMoreOutwardParallel(cand, lookup, outwardDirection))
            {
                reason = "fully covered by more outward parallel wall";
                classification = "opening-wall";
                return false;
            }

            // A parallel wall that extends the range and hosts inserts, or is a curtain wall, is
            // an opening wall; the caller stops walking that end once one is accepted.
            if (WallLooksLikeOpeningHost(cand.WallInfo.Wall))
            {
                classification = "opening-wall";
                reason = "north-facing opening/curtain candidate";
                return true;
            }

            // Any other parallel wall that extends the range becomes a bridge. It can carry the
            // walk forward but is never added to the facade lists.
            classification = "facade-bridge";
            reason = "north-facing basic wall bridge candidate";
            return true;
        }
    }
}
