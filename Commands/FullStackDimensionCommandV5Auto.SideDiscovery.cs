/*
 * Finds the straight plan walls that form one side of a building facade, and extends the North
 * facade at its two ends. CollectStraightWallsAuto turns the view's walls into axis-aligned
 * FacadeWallInfo records, and ComputeEnvelopeAuto bounds them. TryDiscoverSideWallsAuto uses those
 * bounds to pick a side's chain walls, sorted along its station axis, and the walls hosting
 * openings. ExtendNorthFacadeOneStepV5 walks outward from the start and end terminals through
 * WalkNorthTerminal and TryValidateNorthContinuation, appends accepted walls to the caller's
 * lists, and restores them if the station range did not grow. Lengths are in feet, with millimetre
 * limits divided by 304.8.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Builds one record for each wall visible in the plan view that is basic or curtain,
        /// straight, at least 150 mm long and running near the X or Y axis. Each record keeps the
        /// flattened unit direction and the midpoint at Z = 0, so later dot products work in plan
        /// only.
        /// </summary>
        private static List<FacadeWallInfo> CollectStraightWallsAuto(Document doc, ViewPlan plan)
        {
            var result = new List<FacadeWallInfo>();

            // Collecting with the view id limits the set to walls visible in this plan, not every
            // wall in the document.
            var walls = new FilteredElementCollector(doc, plan.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>();

            foreach (var w in walls)
            {
                if (w is null) continue;
                // While the runtime context is active, a wall whose id it does not allow is
                // skipped before any geometry is read.
                if (FacadeDimeRuntimeContext.IsActive &&
                    !FacadeDimeRuntimeContext.AllowsWall(GalroLiaElementIdCompat.GetValue(w.Id))) continue;

                try
                {
                    // Walls of a kind other than basic or curtain are dropped. A wall whose type
                    // is null, or whose type read throws, is kept because the empty catch lets it
                    // fall through.
                    if (w.WallType != null &&
                        w.WallType.Kind != WallKind.Basic &&
                        w.WallType.Kind != WallKind.Curtain) continue;
                }
                catch
                {
                }

                // Only location-curve walls whose curve is a straight line pass; arcs and other
                // curve types are skipped.
                if (!(w.Location is LocationCurve lc) || lc.Curve == null) continue;
                if (!(lc.Curve is Line line)) continue;

                // Dropping Z makes a line that is vertical in 3D give a zero vector, which the
                // next check rejects rather than normalising.
                var dir = new XYZ(line.Direction.X, line.Direction.Y, 0);
                if (dir.GetLength() < 1e-9) continue;
                dir = dir.Normalize();

                double len = line.Length;
                // 150 mm in feet is about 0.492 ft; shorter walls are ignored.
                if (len < 150.0 / 304.8) continue;

                var mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
                mid = new XYZ(mid.X, mid.Y, 0);

                // Both flags use the same threshold on the unit direction, so a wall is kept only
                // when at least one component reaches ParallelDotMin.
                bool isXDir = Math.Abs(dir.X) >= ParallelDotMin;
                bool isYDir = Math.Abs(dir.Y) >= ParallelDotMin;
                if (!isXDir && !isYDir) continue;

                result.Add(new FacadeWallInfo
                {
                    Wall = w,
                    Line = line,
                    Direction = dir,
                    Midpoint = mid,
                    Length = len,
                    IsXDirection = isXDir,
                    IsYDirection = isYDir
                });
            }

            return result;
        }

        /// <summary>
        /// Returns the plan bounding box of every wall end point. With an empty list the minimums
        /// stay at double.MaxValue and the maximums at double.MinValue.
        /// </summary>
        private static void ComputeEnvelopeAuto(
            List<FacadeWallInfo> walls,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY)
        {
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;

            foreach (var w in walls)
            {
                // Both end points are used rather than the midpoint, so a long wall widens the box
                // to its full extent.
                var p0 = w.Line.GetEndPoint(0);
                var p1 = w.Line.GetEndPoint(1);

                minX = Math.Min(minX, Math.Min(p0.X, p1.X));
                maxX = Math.Max(maxX, Math.Max(p0.X, p1.X));
                minY = Math.Min(minY, Math.Min(p0.Y, p1.Y));
                maxY = Math.Max(maxY, Math.Max(p0.Y, p1.Y));
            }
        }

        /// <summary>
        /// Splits the candidate walls for one side into chain walls, sorted along the side's
        /// station axis, and opening hosts that lie within the chain's station span. Returns false
        /// with a reason when fewer than two chain walls remain after the outermost-band filter; on
        /// success failureReason stays null. Both output lists are new on every call and are empty
        /// on failure.
        /// </summary>
        private static bool TryDiscoverSideWallsAuto(
            List<FacadeWallInfo> all,
            FacadeSideContext side,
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

            // Chain candidates must lie within SideDepthTolFt of the envelope edge, while opening
            // candidates may lie within a wider fixed 1800 mm of it.
            var sideChainDiscovery = new List<FacadeWallInfo>();
            var sideOpeningDiscovery = new List<FacadeWallInfo>();

            foreach (var w in all)
            {
                // Vertical sides (North/South) chain along Y-running walls, while opening hosts are
                // searched among X-running walls, and the reverse holds for East/West.
                if (side.IsVertical)
                {
                    if (w.IsYDirection && IsNearEnvelopeBand(w, side.Name, minX, maxX, minY, maxY))
                        sideChainDiscovery.Add(w);

                    if (w.IsXDirection && OpeningWallMatchesSide(w, side, minX, maxX, minY, maxY))
                        sideOpeningDiscovery.Add(w);
                }
                else
                {
                    if (w.IsXDirection && IsNearEnvelopeBand(w, side.Name, minX, maxX, minY, maxY))
                        sideChainDiscovery.Add(w);

                    if (w.IsYDirection && OpeningWallMatchesSide(w, side, minX, maxX, minY, maxY))
                        sideOpeningDiscovery.Add(w);
                }
            }

            // Inner parallel walls whose station span lies inside a wall further out are removed
            // before the count check, so a doubled wall layer counts once.
            sideChainDiscovery = FilterChainByOutermostBand(sideChainDiscovery, side);

            if (sideChainDiscovery.Count < 2)
            {
                failureReason = $"Side {side.Name}: fewer than 2 chain walls near envelope.";
                return false;
            }

            // Sorting by midpoint projection orders the chain along the side; for example,
            // midpoints at stations 12, 3 and 7 give the order 3, 7, 12.
            var axisChainSorted = sideChainDiscovery
                .OrderBy(x => x.Midpoint.DotProduct(side.StationAxis))
                .ToList();

            foreach (var w in axisChainSorted)
                chainWalls.Add(w.Wall);

            // sideMin and sideMax are the station extent of all chain end points, not just
            // midpoints, and they bound the opening search below.
            double sideMin = sideChainDiscovery.Min(x => Math.Min(
                x.Line.GetEndPoint(0).DotProduct(side.StationAxis),
                x.Line.GetEndPoint(1).DotProduct(side.StationAxis)));
            double sideMax = sideChainDiscovery.Max(x => Math.Max(
                x.Line.GetEndPoint(0).DotProduct(side.StationAxis),
                x.Line.GetEndPoint(1).DotProduct(side.StationAxis)));
            var seen = new HashSet<long>();
            foreach (var w in sideOpeningDiscovery)
            {
                double d0 = w.Line.GetEndPoint(0).DotProduct(side.StationAxis);
                double d1 = w.Line.GetEndPoint(1).DotProduct(side.StationAxis);
                double depthMin = Math.Min(d0, d1);
                double depthMax = Math.Max(d0, d1);
                // An opening candidate is kept if its station span overlaps the chain extent
                // widened by SideDepthTolFt at each end. For example, with a chain extent of 0 to
                // 40 and tolerance t, a wall spanning 41 to 45 passes only when t is at least 1.
                if (depthMax < sideMin - SideDepthTolFt || depthMin > sideMax + SideDepthTolFt)
                    continue;
                // The host test runs before the id check, and the seen set keeps each element id
                // only once in openingWalls.
                if (!WallLooksLikeOpeningHost(w.Wall)) continue;
                if (!seen.Add(GalroLiaElementIdCompat.GetValue(w.Wall.Id))) continue;
                openingWalls.Add(w.Wall);
            }

            return true;
        }

        /// <summary>
        /// Tests whether a wall lies in the tolerance band along the named envelope edge. For North
        /// with maxY = 50 and tolerance t, a wall passes if its higher end reaches 50 − t; South,
        /// East and West mirror this on minY, maxX and minX. Any other name returns false, so side
        /// names must match these four strings exactly.
        /// </summary>
        private static bool IsNearEnvelopeBand(
            FacadeWallInfo w,
            string sideName,
            double minX,
            double maxX,
            double minY,
            double maxY)
        {
            var p0 = w.Line.GetEndPoint(0);
            var p1 = w.Line.GetEndPoint(1);

            double wMinX = Math.Min(p0.X, p1.X);
            double wMaxX = Math.Max(p0.X, p1.X);
            double wMinY = Math.Min(p0.Y, p1.Y);
            double wMaxY = Math.Max(p0.Y, p1.Y);

            switch (sideName)
            {
                case "North":
                    return wMaxY >= maxY - SideDepthTolFt || wMinY >= maxY - SideDepthTolFt;

                case "South":
                    return wMinY <= minY + SideDepthTolFt || wMaxY <= minY + SideDepthTolFt;

                case "East":
                    return wMaxX >= maxX - SideDepthTolFt || wMinX >= maxX - SideDepthTolFt;

                case "West":
                    return wMinX <= minX + SideDepthTolFt || wMaxX <= minX + SideDepthTolFt;

                default:
                    return false;
            }
        }

        /// <summary>
        /// A looser side test for opening hosts that uses only the midpoint, with a fixed 1800 mm
        /// (about 5.9 ft) band inside the envelope edge. For East with maxX = 100, a midpoint at X
        /// 94.2 passes and one at 94.0 does not.
        /// </summary>
        private static bool OpeningWallMatchesSide(
            FacadeWallInfo w,
            FacadeSideContext side,
            double minX,
            double maxX,
            double minY,
            double maxY)
        {
            var mid = w.Midpoint;
            double tol = 1800.0 / 304.8;

            switch (side.Name)
            {
                case "North": return mid.Y >= maxY - tol;
                case "South": return mid.Y <= minY + tol;
                case "East": return mid.X >= maxX - tol;
                case "West": return mid.X <= minX + tol;
                default: return false;
            }
        }

        /// <summary>
        /// Keeps candidates whose station span is not fully covered by a parallel wall further out
        /// in the set; the computed outer value is passed on but the coverage test does not read it.
        /// </summary>
        private static List<FacadeWallInfo> FilterChainByOutermostBand(List<FacadeWallInfo> candidates, FacadeSideContext side)
        {
            // Returning early here also keeps Max below from throwing on an empty sequence.
            if (candidates == null || candidates.Count == 0)
                return new List<FacadeWallInfo>();

            double outer = candidates.Max(x => side.IsVertical ? x.Midpoint.X : x.Midpoint.Y);

            return candidates
                .Where(x => StationSpanNotCoveredByOutermost(x, candidates, side, outer))
                .ToList();
        }

        /// <summary>
        /// Returns false when another wall running along the side, with its midpoint further along
        /// OutwardDirection, spans the candidate's whole station interval; otherwise returns true.
        /// </summary>
        private static bool StationSpanNotCoveredByOutermost(
            FacadeWallInfo candidate,
            List<FacadeWallInfo> all,
            FacadeSideContext side,
            double outer)
        {
            // Filters to the other walls that run along the side, as chain discovery does, and lie
            // further out; the candidate itself is left out so it cannot cover its own span, and
            // of two walls on one span only the inner one is dropped.
            double cDepth = candidate.Midpoint.DotProduct(side.OutwardDirection);
            var parallel = all.Where(w => !ReferenceEquals(w, candidate) &&
                (side.IsVertical ? w.IsYDirection : w.IsXDirection) &&
                w.Midpoint.DotProduct(side.OutwardDirection) > cDepth).ToList();
            double cd0 = candidate.Line.GetEndPoint(0).DotProduct(side.StationAxis);
            double cd1 = candidate.Line.GetEndPoint(1).DotProduct(side.StationAxis);
            double cMin = Math.Min(cd0, cd1);
            double cMax = Math.Max(cd0, cd1);

            foreach (var other in parallel)
            {
                double o0 = other.Line.GetEndPoint(0).DotProduct(side.StationAxis);
                double o1 = other.Line.GetEndPoint(1).DotProduct(side.StationAxis);
                double omin = Math.Min(o0, o1);
                double omaj = Math.Max(o0, o1);

                // Containment allows 1e-6 ft of slack, so shared end points count as covered. A
                // candidate spanning 2 to 8 inside an outer wall spanning 0 to 10 returns false,
                // while a candidate spanning 2 to 12 stays because no single outer wall spans it.
                if (cMin >= omin - 1e-6 && cMax <= omaj + 1e-6)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Treats a wall as an opening host when it is a curtain wall or has at least one insert,
        /// with rectangular openings included and shadows and embedded walls excluded. Errors from
        /// either check are swallowed, and the result falls through to false.
        /// </summary>
        private static bool WallLooksLikeOpeningHost(Wall wall)
        {
            if (wall == null) return false;
            try
            {
                // Curtain is checked first, so curtain walls qualify without an insert lookup.
                if (wall.WallType != null && wall.WallType.Kind == WallKind.Curtain)
                    return true;
            }
            catch
            {
            }

            try
            {
                var inserts = wall.FindInserts(true, false, false, false);
                if (inserts != null && inserts.Count > 0)
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Tries to lengthen the North facade by one step at each end. It snapshots the lists and
        /// ids, measures the current station range, and seeds each terminal with the walls nearest
        /// its end. It then runs the start walk and the end walk against a lookup built from every
        /// straight wall in the plan. It mutates chainWalls and openingWalls in place and returns
        /// true only when walls were added and kept.
        /// </summary>
        private static bool ExtendNorthFacadeOneStepV5(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            FullStackDimensionCommandV5.FullStackV5Logger logger)
        {
            // With no logger, lines go into a local builder that is dropped on return, so the
            // appends below need no null check.
            var log = logger != null ? logger.Builder : new StringBuilder();

            var originalChainIds = chainWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)).ToList();
            var originalOpeningIds = openingWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)).ToList();

            // The wall snapshots are taken before any walk so that rollback can put the lists back
            // exactly; null entries are left out of them.
            var originalChainWalls = chainWalls.Where(w => w != null).ToList();
            var originalOpeningWalls = openingWalls.Where(w => w != null).ToList();

            log.AppendLine();
            log.AppendLine("NORTH FACADE EXTENSION");
            log.AppendLine("----------------------");
            log.AppendLine("originalChainWallIds=" + string.Join(",", originalChainIds));
            log.AppendLine("originalOpeningWallIds=" + string.Join(",", originalOpeningIds));

            // The lookup is built from a fresh wall collection, so its candidates include walls
            // that are in neither list yet.
            var lookup = BuildNorthWallLookup(CollectStraightWallsAuto(doc, plan), stationAxis, outwardDirection);
            GetWallsStationRange(chainWalls, openingWalls, stationAxis, out double currentStart, out double currentEnd);
            double originalStart = currentStart;
            double originalEnd = currentEnd;

            var startSeedIds = FindNearestWallIds(chainWalls, openingWalls, stationAxis, currentStart);
            var endSeedIds = FindNearestWallIds(chainWalls, openingWalls, stationAxis, currentEnd);
            log.AppendLine("currentNorthStartMm=" + FtToMm(currentStart));
            log.AppendLine("currentNorthEndMm=" + FtToMm(currentEnd));
            log.AppendLine("currentStartElementIds=" + string.Join(",", startSeedIds));
            log.AppendLine("currentEndElementIds=" + string.Join(",", endSeedIds));
            if (logger != null) logger.Flush();

            // Seeding the known set with every original id stops a walk from re-adding a facade
            // wall. The walks add each accepted id, so the end walk cannot take a wall the start
            // walk already took.
            var knownWallIds = new HashSet<long>(originalChainIds);
            foreach (var id in originalOpeningIds)
                knownWallIds.Add(id);

            var addedChainIds = new List<long>();
            var addedOpeningIds = new List<long>();

            // Start runs before end, and both share currentStart and currentEnd by ref, so the end
            // walk validates against any range the start walk already widened.
            WalkNorthTerminal("start", true, startSeedIds, lookup, knownWallIds, chainWalls, openingWalls,
                stationAxis, outwardDirection, ref currentStart, ref currentEnd, addedChainIds, addedOpeningIds, log);

            WalkNorthTerminal("end", false, endSeedIds, lookup, knownWallIds, chainWalls, openingWalls,
                stationAxis, outwardDirection, ref currentStart, ref currentEnd, addedChainIds, addedOpeningIds, log);

            // The range is measured again from the lists rather than taken from the ref values, so
            // only walls actually added to a list count toward expansion.
            GetWallsStationRange(chainWalls, openingWalls, stationAxis, out double extStart, out double extEnd);
            double attemptedStart = extStart;
            double attemptedEnd = extEnd;

            // Expansion must pass the original ends by more than 150 mm (about 0.492 ft). With an
            // original start of 10.0 ft, a new start of 9.6 ft is not an expansion, but 9.4 ft is.
            double tol = 150.0 / 304.8;
            bool expandedAtStart = extStart < originalStart - tol;
            bool expandedAtEnd = extEnd > originalEnd + tol;

            // No-op guard: if both terminal expansions failed to move the station range,
            // roll back added walls and keep baseline ranges so a plain
            // straight-span facade is returned unchanged.
            bool extensionRolledBack = false;
            // Rollback is considered only when something was added; with nothing added the lists
            // are untouched and applied is false anyway.
            if (addedChainIds.Count > 0 || addedOpeningIds.Count > 0)
            {
                if (!expandedAtStart && !expandedAtEnd)
                {
                    RestoreWallListExact(chainWalls, originalChainWalls);
                    RestoreWallListExact(openingWalls, originalOpeningWalls);
                    extensionRolledBack = true;
                    GetWallsStationRange(chainWalls, openingWalls, stationAxis, out extStart, out extEnd);
                }
            }

            // Applied needs both at least one addition and no rollback.
            bool applied = !extensionRolledBack && (addedChainIds.Count > 0 || addedOpeningIds.Count > 0);

            log.AppendLine("addedChainWallIds=" + (extensionRolledBack ? string.Empty : string.Join(",", addedChainIds)));
            log.AppendLine("addedOpeningWallIds=" + (extensionRolledBack ? string.Empty : string.Join(",", addedOpeningIds)));
            log.AppendLine("extendedChainWallIds=" + string.Join(",", chainWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
            log.AppendLine("extendedOpeningWallIds=" + string.Join(",", openingWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
            log.AppendLine("extendedStartMm=" + FtToMm(extStart));
            log.AppendLine("extendedEndMm=" + FtToMm(extEnd));
            log.AppendLine("northExtensionApplied=" + (applied ? "yes" : "no"));
            if (!applied)
            {
                log.AppendLine(extensionRolledBack
                    ? "northExtensionReason=no-op extension rolled back (no terminal station expansion)"
                    : "northExtensionReason=no valid local continuation");
            }
            log.AppendLine("extentExpandedAtStart=" + (expandedAtStart ? "yes" : "no"));
            log.AppendLine("extentExpandedAtEnd=" + (expandedAtEnd ? "yes" : "no"));
            log.AppendLine();
            // The attempted values are the range before any rollback, while extendedStartMm and
            // extendedEndMm above reflect the range after it.
            log.AppendLine("NO-OP FACADE EXTENSION GUARD");
            log.AppendLine("---------------------------");
            log.AppendLine("side=North");
            log.AppendLine("originalStartStationMm=" + FtToMm(originalStart));
            log.AppendLine("originalEndStationMm=" + FtToMm(originalEnd));
            log.AppendLine("attemptedStartStationMm=" + FtToMm(attemptedStart));
            log.AppendLine("attemptedEndStationMm=" + FtToMm(attemptedEnd));
            log.AppendLine("stationExpandedAtStart=" + (expandedAtStart ? "yes" : "no"));
            log.AppendLine("stationExpandedAtEnd=" + (expandedAtEnd ? "yes" : "no"));
            log.AppendLine("addedWallsRolledBack=" + (extensionRolledBack ? "yes" : "no"));
            log.AppendLine("noOpExtensionRolledBack=" + (extensionRolledBack ? "yes" : "no"));
            log.AppendLine("extendedNorthFailed=no");
            log.AppendLine("baselineNorthFallbackUsed=no");
            if (logger != null) logger.Flush();

            return applied;
        }

        /// <summary>
        /// Walks from one terminal for at most two hops. Each hop collects unknown walls connected
        /// to the frontier within NorthConnectTolFt and validates each one. It keeps the best of
        /// each class by how far that wall pushes this terminal outward, then accepts one by
        /// priority as the sole frontier for the next hop. The walk stops early when a hop finds
        /// nothing, or once an opening wall is accepted.
        /// </summary>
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
            var frontierIds = new HashSet<long>(seedIds);
            bool addedOpeningForTerminal = false;

            for (int hop = 1; hop <= 2; hop++)
            {
                // After an opening host is added for this terminal the walk ends, so each terminal
                // adds at most one opening wall.
                if (addedOpeningForTerminal || frontierIds.Count == 0)
                    break;

                var connected = FindConnectedToFrontier(frontierIds, lookup, known, NorthConnectTolFt);
                WallExteriorEdgeLookupItem bestOpening = null;
                string bestOpeningClass = null;
                double bestOpeningDist = 0.0;
                // Seeding with double.MinValue lets the first valid candidate of each class win
                // even with a zero or negative extension, as can happen for perpendicular returns,
                // which skip the extension check.
                double bestOpeningExtension = double.MinValue;

                WallExteriorEdgeLookupItem bestReturn = null;
                string bestReturnClass = null;
                double bestReturnDist = 0.0;
                double bestReturnExtension = double.MinValue;

                WallExteriorEdgeLookupItem bestBridge = null;
                string bestBridgeClass = null;
                double bestBridgeDist = 0.0;
                double bestBridgeExtension = double.MinValue;

                foreach (var cand in connected)
                {
                    double dist = MinDistanceToFrontier(cand, frontierIds, lookup);
                    string classification;
                    string reason;
                    bool ok = TryValidateNorthContinuation(cand, isStart, currentStart, currentEnd,
                        lookup, known, outwardDirection, out classification, out reason);

                    log.AppendLine("terminal=" + terminalLabel);
                    log.AppendLine("hop=" + hop);
                    log.AppendLine("candidateWallId=" + cand.WallId);
                    log.AppendLine("candidateDirection=" + FormatXyz(cand._direction));
                    log.AppendLine("candidateStationStartMm=" + FtToMm(cand._stationMin));
                    log.AppendLine("candidateStationEndMm=" + FtToMm(cand._stationMax));
                    log.AppendLine("candidateDepthMm=" + FtToMm(cand._depth));
                    log.AppendLine("endpointDistanceMm=" + FtToMm(dist));
                    log.AppendLine("classification=" + classification);
                    // "pending" marks a candidate that passed validation but still has to win the
                    // class and priority choice below.
                    log.AppendLine("accepted=" + (ok ? "pending" : "no"));
                    log.AppendLine("reason=" + reason);

                    if (!ok) continue;

                    // Extension is measured at this terminal only. With currentStart 10 ft, a
                    // candidate spanning 7 to 11 extends the start by 3 ft; at the end with
                    // currentEnd 30 ft, the same wall scores −19.
                    double ext = isStart
                        ? (currentStart - Math.Min(cand._stationMin, cand._stationMax))
                        : (Math.Max(cand._stationMin, cand._stationMax) - currentEnd);

                    if (string.Equals(classification, "opening-wall", StringComparison.Ordinal))
                    {
                        if (ext > bestOpeningExtension)
                        {
                            bestOpeningExtension = ext;
                            bestOpening = cand;
                            bestOpeningClass = classification;
                            bestOpeningDist = dist;
                        }
                    }
                    else if (string.Equals(classification, "return-wall", StringComparison.Ordinal))
                    {
                        if (ext > bestReturnExtension)
                        {
                            bestReturnExtension = ext;
                            bestReturn = cand;
                            bestReturnClass = classification;
                            bestReturnDist = dist;
                        }
                    }
                    else if (string.Equals(classification, "facade-bridge", StringComparison.Ordinal))
                    {
                        if (ext > bestBridgeExtension)
                        {
                            bestBridgeExtension = ext;
                            bestBridge = cand;
                            bestBridgeClass = classification;
                            bestBridgeDist = dist;
                        }
                    }
                }

                WallExteriorEdgeLookupItem best = null;
                string bestClass = null;
                string bestReason = null;
                double bestDist = 0.0;
                // The priority is an opening wall, then a return on the first hop, then a bridge,
                // then a return on a later hop, so on hop 2 a bridge beats a return.
                if (bestOpening != null)
                {
                    best = bestOpening;
                    bestClass = bestOpeningClass;
                    bestReason = "accepted north-facing opening/curtain continuation";
                    bestDist = bestOpeningDist;
                }
                else if (bestReturn != null && hop == 1)
                {
                    best = bestReturn;
                    bestClass = bestReturnClass;
                    bestReason = "accepted perpendicular return at terminal";
                    bestDist = bestReturnDist;
                }
                else if (bestBridge != null)
                {
                    best = bestBridge;
                    bestClass = bestBridgeClass;
                    bestReason = "accepted north-facing bridge toward openings";
                    bestDist = bestBridgeDist;
                }
                else if (bestReturn != null)
                {
                    best = bestReturn;
                    bestClass = bestReturnClass;
                    bestReason = "accepted perpendicular return";
                    bestDist = bestReturnDist;
                }

                if (best == null) break;

                log.AppendLine("terminal=" + terminalLabel);
                log.AppendLine("hop=" + hop);
                log.AppendLine("candidateWallId=" + best.WallId);
                log.AppendLine("candidateDirection=" + FormatXyz(best._direction));
                log.AppendLine("candidateStationStartMm=" + FtToMm(best._stationMin));
                log.AppendLine("candidateStationEndMm=" + FtToMm(best._stationMax));
                log.AppendLine("candidateDepthMm=" + FtToMm(best._depth));
                log.AppendLine("endpointDistanceMm=" + FtToMm(bestDist));
                log.AppendLine("classification=" + bestClass);
                log.AppendLine("accepted=yes");
                log.AppendLine("reason=" + bestReason);

                // The wall is marked known whatever its class, so neither this walk nor the other
                // terminal's walk can pick it again.
                known.Add(best.WallId);

                // Only opening and return walls go into the caller's lists. A bridge is not added,
                // but it still becomes the frontier and widens the working range, so the next hop
                // can reach walls beyond it.
                if (string.Equals(bestClass, "opening-wall", StringComparison.Ordinal))
                {
                    openingWalls.Add(best.Info.Wall);
                    addedOpening.Add(best.WallId);
                    addedOpeningForTerminal = true;
                }
                else if (string.Equals(bestClass, "return-wall", StringComparison.Ordinal))
                {
                    chainWalls.Add(best.Info.Wall);
                    addedChain.Add(best.WallId);
                }

                frontierIds = new HashSet<long> { best.WallId };
                // The working range takes the union: currentStart 10 with a wall spanning 7 to 11
                // becomes 7, while currentEnd changes only if the wall passes it.
                currentStart = Math.Min(currentStart, Math.Min(best._stationMin, best._stationMax));
                currentEnd = Math.Max(currentEnd, Math.Max(best._stationMin, best._stationMax));
            }
        }

        /// <summary>
        /// Classifies one connected candidate and decides whether it may join the walk. The checks
        /// run in order: present, not known, at least 150 mm long, then parallel or perpendicular,
        /// and a perpendicular wall is accepted at once as a return. A parallel wall must extend
        /// this terminal's range by 150 mm and not be covered by a more outward parallel wall. It
        /// is then an opening wall if it hosts openings, otherwise a bridge.
        /// </summary>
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
            // These defaults make every early rejection report the classification "rejected".
            classification = "rejected";
            reason = "";

            if (cand == null || cand.Info == null || cand.Info.Wall == null)
            {
                reason = "null candidate";
                return false;
            }

            if (known.Contains(cand.WallId))
            {
                reason = "already in façade lists";
                return false;
            }

            if (cand.Info.Length < 150.0 / 304.8)
            {
                reason = "shorter than 150 mm";
                return false;
            }

            if (!cand.IsParallel && !cand.IsPerpendicular)
            {
                reason = "not orthogonal";
                return false;
            }

            double candMin = Math.Min(cand._stationMin, cand._stationMax);
            double candMax = Math.Max(cand._stationMin, cand._stationMax);

            // Returns skip the extension and coverage tests, so a return can be accepted even when
            // it adds no station length.
            if (cand.IsPerpendicular)
            {
                classification = "return-wall";
                reason = "perpendicular return candidate";
                return true;
            }

            // At the end with currentEnd 30 ft, a parallel wall reaching 30.3 ft extends the range
            // by 0.3 ft and is rejected, while one reaching 31 ft passes.
            double stationExtension = isStart
                ? (currentStart - candMin)
                : (candMax - currentEnd);

            if (stationExtension < 150.0 / 304.8)
            {
                reason = "does not extend station range by 150 mm";
                return false;
            }

            // The classification is set to opening-wall although the result is false; the walk
            // skips rejected candidates after logging them, so this label appears only in the log.
            if (IsFullyCoveredByMoreOutwardParallel(cand, lookup, outwardDirection))
            {
                reason = "fully covered by more outward parallel wall";
                classification = "opening-wall";
                return false;
            }

            if (WallLooksLikeOpeningHost(cand.Info.Wall))
                classification = "opening-wall";
            else
                classification = "facade-bridge";

            reason = classification == "opening-wall"
                ? "north-facing opening/curtain candidate"
                : "north-facing basic wall bridge candidate";

            return true;
        }
    }
}
