/*
 * Geometric helpers for the west side of a full-stack facade dimension: they place walls on a
 * "station" axis along the facade and a "depth" axis outward, find where the wall called gw11
 * meets its host, and choose an exterior branch from that junction. BuildFacadeWallLookup turns
 * facade walls into lookup items with plan endpoints, station extent and depth.
 * FindBestGw11HostWall, TryLocateWestGw11Junction and IsWestStationLocallyExposed read those
 * items. The junction point feeds BuildWestJunctionBranches, whose branches
 * SelectWestExteriorBranch ranks. Owned station ranges come from WestOwnershipEvidence or wall
 * location lines, and the logging methods read the created dimensions back from the document into
 * a text report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Looks for a point inside segment A lying close to segment B, testing only B's two
        /// endpoints and its midpoint. It returns the flattened point and its fraction along A.
        /// Example: a0=(0,0), a1=(10,0), b0=(5,-1), b1=(5,1); all three samples project to t=0.5,
        /// candidate (5,0), plan distance to B is 0, so it succeeds with paramOnA=0.5 when
        /// NorthConnectTolFt is not negative.
        /// </summary>
        private static bool TryClosestApproachInterior(
            XYZ a0,
            XYZ a1,
            XYZ b0,
            XYZ b1,
            out XYZ point,
            out double paramOnA)
        {
            // The outs are set before any exit, so every false return leaves a null point and a
            // zero parameter.
            point = null;
            paramOnA = 0;

            XYZ da = a1 - a0;
            double aLen = da.GetLength();
            // A zero-length A has no direction, and dividing by aLen below would fail.
            if (aLen < 1e-9)
            {
                return false;
            }

            XYZ ua = da / aLen;
            double bestD = double.MaxValue;
            XYZ best = null;
            double bestT = 0.0;

            // Only three sample points are projected, so a crossing between them is judged by the
            // nearest sampled projection, not by a true segment-to-segment solve.
            foreach (XYZ bp in new[] { b0, b1, (b0 + b1) * 0.5 })
            {
                // The dot product with the unit vector gives feet along A, and dividing by aLen
                // turns that into a 0..1 fraction of A.
                double t = (bp - a0).DotProduct(ua) / aLen;
                // Projections within 2% of a0 or above ParallelDotMin, which is used here as the
                // upper fraction limit, are discarded, and so is anything outside A.
                if (t < 0.02 || t > ParallelDotMin)
                {
                    continue;
                }

                XYZ candidate = a0 + da * t;
                // The distance is measured from the point on A to the whole of segment B, clamped
                // to its ends, not just to the sample it came from.
                double d = DistancePointToSegmentXy(candidate, b0, b1);
                if (d < bestD)
                {
                    bestD = d;
                    best = candidate;
                    bestT = t;
                }
            }

            // Fails when no sample projected into the accepted range, or when even the nearest
            // candidate is farther than NorthConnectTolFt from B.
            if (best == null || bestD > NorthConnectTolFt)
            {
                return false;
            }

            point = Flatten(best);
            paramOnA = bestT;
            return true;
        }

        /// <summary>
        /// Plan distance from p to segment ab. The projection parameter is clamped to [0,1], so
        /// points beyond an end measure to that endpoint. Example: a=(0,0), b=(4,0), p=(6,3) gives
        /// t=24/16=1.5, clamped to 1, closest (4,0), distance sqrt(4+9)≈3.61.
        /// </summary>
        private static double DistancePointToSegmentXy(XYZ p, XYZ a, XYZ b)
        {
            XYZ ab = b - a;
            double len2 = ab.DotProduct(ab);
            // A degenerate segment falls back to the direct 3D distance to a, without flattening.
            if (len2 < 1e-12)
            {
                return p.DistanceTo(a);
            }

            // The projection includes Z, and only the final distance is taken between flattened
            // points.
            double t = Math.Max(0.0, Math.Min(1.0, (p - a).DotProduct(ab) / len2));
            XYZ closest = a + ab * t;
            return Flatten(p).DistanceTo(Flatten(closest));
        }

        /// <summary>
        /// Picks the point where gw11 meets the chain, in three tiers. First comes the host's
        /// intersection with another relevant wall nearest gw11's far end, then the end of an
        /// envelope interval next to an interior one, then gw11's far endpoint. Once both walls are
        /// non-null it always returns true.
        /// </summary>
        private static bool TryLocateWestGw11Junction(
            WallExteriorEdgeLookupItem hostOrGw11,
            WallExteriorEdgeLookupItem gw11,
            List<WallExteriorEdgeLookupItem> relevant,
            List<WestIntervalInfo> intervals,
            XYZ stationAxis,
            XYZ outwardDirection,
            WestOwnershipEvidence own,
            out XYZ junctionPoint)
        {
            junctionPoint = null;
            if (hostOrGw11 == null || gw11 == null)
            {
                return false;
            }

            // The "far" end is the gw11 endpoint whose station is closer to OwnedEndStation. On a
            // tie End is chosen.
            XYZ gw11Far = Math.Abs(gw11.End.DotProduct(stationAxis) - own.OwnedEndStation) <=
                          Math.Abs(gw11.Start.DotProduct(stationAxis) - own.OwnedEndStation)
                ? gw11.End
                : gw11.Start;

            XYZ bestIx = null;
            double bestD = double.MaxValue;
            foreach (WallExteriorEdgeLookupItem candidate in relevant)
            {
                // Only the host itself is excluded, so gw11 is also tested against the host.
                if (candidate == null || candidate.WallIdValue == hostOrGw11.WallIdValue)
                {
                    continue;
                }

                // Candidates for which the helper reports no plan intersection with the host
                // contribute nothing.
                if (!TryFindWallCurveIntersectionXy(hostOrGw11, candidate, out XYZ ix))
                {
                    continue;
                }

                double d = ix.DistanceTo(gw11Far);
                double ixStation = ix.DotProduct(stationAxis);
                // An intersection is dropped only when it is more than 3 ft from OwnedEndStation
                // and also outside the window from OwnedStartStation minus NorthConnectTolFt to
                // OwnedEndStation plus 3. With owned stations 0..40, station 42 and station 20 are
                // kept, while 45 is dropped.
                if (Math.Abs(ixStation - own.OwnedEndStation) > 3.0 &&
                    (ixStation < own.OwnedStartStation - NorthConnectTolFt || ixStation > own.OwnedEndStation + 3.0))
                {
                    continue;
                }

                if (d < bestD)
                {
                    bestD = d;
                    bestIx = ix;
                }
            }

            // The nearest surviving intersection is accepted only within 10 ft of gw11's far end,
            // otherwise the interval fallback is tried.
            if (bestIx != null && bestD <= 10.0)
            {
                junctionPoint = Flatten(bestIx);
                return true;
            }

            // Intervals are sorted by start station, and the first adjacent pair that mixes
            // "ExteriorEnvelopeInterval" with "InteriorContinuation", in either order, decides.
            // The earlier interval's End is used however far the next one starts.
            var ordered = intervals.Where(i => i != null).OrderBy(i => i.StartStation).ToList();
            for (int i = 0; i < ordered.Count - 1; i++)
            {
                WestIntervalInfo a = ordered[i];
                WestIntervalInfo b = ordered[i + 1];
                bool gapBetweenEnvelopeAndInterior =
                    (string.Equals(a.Classification, "ExteriorEnvelopeInterval", StringComparison.Ordinal) &&
                     string.Equals(b.Classification, "InteriorContinuation", StringComparison.Ordinal)) ||
                    (string.Equals(a.Classification, "InteriorContinuation", StringComparison.Ordinal) &&
                     string.Equals(b.Classification, "ExteriorEnvelopeInterval", StringComparison.Ordinal));
                if (!gapBetweenEnvelopeAndInterior)
                {
                    continue;
                }

                junctionPoint = Flatten(a.End);
                return true;
            }

            // The last resort is gw11's own far endpoint, so a point is always produced.
            junctionPoint = Flatten(gw11Far);
            return true;
        }

        /// <summary>
        /// Makes one branch for each interval with an endpoint within NorthConnectTolFt of the
        /// junction. Each branch is oriented to run away from the junction and carries its station,
        /// depth and exterior/interior flags. Intervals touching nowhere near the junction, or of
        /// zero length, are left out.
        /// </summary>
        private static List<JunctionBranch> BuildWestJunctionBranches(
            XYZ junctionPoint,
            List<WestIntervalInfo> intervals,
            XYZ stationAxis,
            XYZ outwardDirection,
            WestOwnershipEvidence own)
        {
            var list = new List<JunctionBranch>();
            if (junctionPoint == null || intervals == null)
            {
                return list;
            }

            foreach (WestIntervalInfo candidate in intervals)
            {
                if (candidate == null)
                {
                    continue;
                }

                double dStart = candidate.Start.DistanceTo(junctionPoint);
                double dEnd = candidate.End.DistanceTo(junctionPoint);
                if (dStart > NorthConnectTolFt && dEnd > NorthConnectTolFt)
                {
                    continue;
                }

                // The endpoint nearer the junction becomes p0, so Direction points outward from
                // the junction. On equal distances Start is used.
                bool outwardAtStart = dStart <= dEnd;
                XYZ p0 = outwardAtStart ? candidate.Start : candidate.End;
                XYZ p1 = outwardAtStart ? candidate.End : candidate.Start;
                XYZ dir = p1 - p0;
                if (dir.GetLength() < 1e-9)
                {
                    continue;
                }

                dir = dir.Normalize();
                // Depths are dot products with outwardDirection. EndDepth is the far end and
                // StartDepth the junction end.
                double outerDepth = p1.DotProduct(outwardDirection);
                double nameplateDepth = p0.DotProduct(outwardDirection);
                // This is how far the branch's far end stays inside the envelope depth, floored at
                // zero. With EnvelopeDepth 20 and outerDepth 18.5 it is 1.5, and with outerDepth
                // 21 it is 0.
                double sideClearance = Math.Max(0.0, own.EnvelopeDepth - outerDepth);

                // IsExterior holds for the envelope classification, or for exposed walls with
                // ExteriorScore ≥ 0.67 reaching within SideDepthTolFt of envelope depth.
                // IsInterior holds for the interior classification, or for clearance above
                // NorthConnectTolFt with score ≤ 0.33.
                var branch = new JunctionBranch
                {
                    Wall = candidate.Wall,
                    WallId = candidate.Wall != null ? candidate.Wall.Id.Value : ElementId.InvalidElementId.Value,
                    Tag = candidate.Tag,
                    Start = Flatten(p0),
                    End = Flatten(p1),
                    Direction = dir,
                    StartStation = p0.DotProduct(stationAxis),
                    EndStation = p1.DotProduct(stationAxis),
                    StartDepth = nameplateDepth,
                    EndDepth = outerDepth,
                    LengthMm = FtToMm(p0.DistanceTo(p1)),
                    ExteriorScore = candidate.ExteriorScore,
                    SideClearance = sideClearance,
                    IsPrimary = candidate.IsPrimary,
                    IsExposed = candidate.IsExposed,
                    StartState = candidate.StartState,
                    EndState = candidate.EndState,
                    SourceStart = candidate.Start,
                    SourceEnd = candidate.End,
                    Classification = candidate.Classification,
                    Reason = candidate.Reason,
                    IsExterior = string.Equals(candidate.Classification, "ExteriorEnvelopeInterval", StringComparison.Ordinal) ||
                              (candidate.IsExposed && candidate.ExteriorScore >= 0.67 && outerDepth >= own.EnvelopeDepth - SideDepthTolFt),
                    IsInterior = string.Equals(candidate.Classification, "InteriorContinuation", StringComparison.Ordinal) ||
                              (sideClearance > NorthConnectTolFt && candidate.ExteriorScore <= 0.33),
                };

                // Both flags can be set when the classification and the geometric test disagree.
                // The score decides: 0.67 or more keeps exterior, anything lower keeps interior.
                if (branch.IsInterior && branch.IsExterior)
                {
                    if (candidate.ExteriorScore >= 0.67)
                    {
                        branch.IsInterior = false;
                    }
                    else
                    {
                        branch.IsExterior = false;
                    }
                }

                if (branch.IsInterior)
                {
                    // A null Reason is treated as empty, so the text then starts with "; ".
                    branch.Reason = (branch.Reason ?? string.Empty) + "; interior branch from junction";
                }
                else if (branch.IsExterior)
                {
                    branch.Reason = (branch.Reason ?? string.Empty) + "; exterior branch from junction";
                }

                list.Add(branch);
            }

            return list;
        }

        /// <summary>
        /// Ranks branches in four tiers and returns the first non-empty one, or null. First come
        /// exposed exterior branches with side clearance above NorthConnectTolFt, ordered by
        /// length, then primary, then clearance. Next is the longest envelope-classified branch,
        /// then the longest IsExterior branch, then the longest primary branch.
        /// </summary>
        private static JunctionBranch SelectWestExteriorBranch(List<JunctionBranch> branches, WestOwnershipEvidence own)
        {
            if (branches == null || branches.Count == 0)
            {
                return null;
            }

            var exteriorWithClearance = branches
                .Where(b => b.IsExterior && b.IsExposed && b.SideClearance > NorthConnectTolFt)
                .OrderByDescending(b => b.LengthMm)
                .ThenByDescending(b => b.IsPrimary ? 1 : 0)
                .ThenByDescending(b => b.SideClearance)
                .FirstOrDefault();
            if (exteriorWithClearance != null)
            {
                return exteriorWithClearance;
            }

            // This tier goes by classification alone, so it can return an envelope branch whose
            // IsExterior was cleared by the score tie-break in BuildWestJunctionBranches.
            var envelopeInterval = branches
                .Where(b => string.Equals(b.Classification, "ExteriorEnvelopeInterval", StringComparison.Ordinal))
                .OrderByDescending(b => b.LengthMm)
                .FirstOrDefault();
            if (envelopeInterval != null)
            {
                return envelopeInterval;
            }

            var exterior = branches
                .Where(b => b.IsExterior)
                .OrderByDescending(b => b.LengthMm)
                .FirstOrDefault();
            if (exterior != null)
            {
                return exterior;
            }

            var nameplate = branches
                .Where(b => b.IsPrimary)
                .OrderByDescending(b => b.LengthMm)
                .FirstOrDefault();
            return nameplate;
        }

        /// <summary>
        /// Chooses the station-parallel wall, other than gw11, that overlaps gw11's station range
        /// within tolerance or has an endpoint within NorthConnectTolFt. Returns null when none
        /// qualifies.
        /// </summary>
        private static WallExteriorEdgeLookupItem FindBestGw11HostWall(WallExteriorEdgeLookupItem gw11, List<WallExteriorEdgeLookupItem> lookup)
        {
            WallExteriorEdgeLookupItem best = null;
            double bestScore = double.MinValue;

            foreach (WallExteriorEdgeLookupItem candidate in lookup)
            {
                if (candidate == null || candidate.WallIdValue == gw11.WallIdValue || !candidate.IsStationParallel)
                {
                    continue;
                }

                double endpointDist = MinEndpointDistance(candidate, gw11);
                bool overlap = StationsOverlap(candidate.StationMin, candidate.StationMax, gw11.StationMin, gw11.StationMax, NorthConnectTolFt);
                if (endpointDist > NorthConnectTolFt && !overlap)
                {
                    continue;
                }

                // Overlap earns a bonus of 10, and the endpoint distance and depth difference are
                // subtracted. An overlapping wall with distance 0.5 and depth gap 0.2 scores 9.3,
                // which beats a touching non-overlapping one at -0.1.
                double score = (overlap ? 10.0 : 0.0) - endpointDist - Math.Abs(candidate.Depth - gw11.Depth);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Each range may be given in either order, and touching within tol counts. For example
        /// [0,5] and [5.3,8] with tol 0.5 overlap because 5.3 ≤ 5.5.
        /// </summary>
        private static bool StationsOverlap(double a0, double a1, double b0, double b1, double tol)
        {
            double aMin = Math.Min(a0, a1);
            double aMax = Math.Max(a0, a1);
            double bMin = Math.Min(b0, b1);
            double bMax = Math.Max(b0, b1);
            return aMin <= bMax + tol && bMin <= aMax + tol;
        }

        /// <summary>
        /// A station counts as exposed when its depth is no more than SideDepthTolFt inside the
        /// envelope depth. No other station-parallel wall spanning that station may sit more than
        /// about 0.082 ft farther out. With depth 10, a covering wall at 10.05 still leaves it
        /// exposed, but one at 10.1 does not.
        /// </summary>
        private static bool IsWestStationLocallyExposed(
            double station,
            double depth,
            long wallId,
            List<WallExteriorEdgeLookupItem> lookup,
            double envelopeDepth)
        {
            if (depth < envelopeDepth - SideDepthTolFt)
            {
                return false;
            }

            foreach (WallExteriorEdgeLookupItem other in lookup)
            {
                if (other == null || other.WallIdValue == wallId || !other.IsStationParallel)
                {
                    continue;
                }

                double oMin = Math.Min(other.StationMin, other.StationMax);
                double oMax = Math.Max(other.StationMin, other.StationMax);
                // Walls whose station extent does not cover this station, with a 1e-6 allowance,
                // cannot shadow it.
                if (station < oMin - 1e-6 || station > oMax + 1e-6)
                {
                    continue;
                }

                if (other.Depth > depth + 0.08202099737532809)
                {
                    return false;
                }
            }

            // An empty lookup, or one where no wall covers the station, leaves the station exposed
            // once the depth test has passed.
            return true;
        }

        /// <summary>
        /// Returns the union of station extents of the chain and opening walls. The sentinels start
        /// inverted so the first wall sets both ends.
        /// </summary>
        private static void GetWestOwnedStationRange(
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            WestOwnershipEvidence own,
            out double start,
            out double end)
        {
            start = double.MaxValue;
            end = double.MinValue;

            ExpandWestOwnedStationRange(chainWalls, stationAxis, own, ref start, ref end);
            ExpandWestOwnedStationRange(openingWalls, stationAxis, own, ref start, ref end);

            // The range is still inverted only when no wall contributed, and it is reported as
            // 0..0 rather than as the sentinels.
            if (start > end)
            {
                start = 0.0;
                end = 0.0;
            }
        }

        /// <summary>
        /// Widens start/end by each wall's station extent. A wall's recorded WallStationRanges
        /// entry is used when its id is both present there and listed in OwnedWallIds. Otherwise
        /// its location line endpoints are projected onto stationAxis.
        /// </summary>
        private static void ExpandWestOwnedStationRange(IList<Wall> walls, XYZ stationAxis, WestOwnershipEvidence own, ref double start, ref double end)
        {
            if (walls == null)
            {
                return;
            }

            foreach (Wall wall in walls)
            {
                if (wall == null)
                {
                    continue;
                }

                long wallId = GalroLiaElementIdCompat.GetValue(wall.Id);
                if (own != null &&
                    own.WallStationRanges != null &&
                    own.WallStationRanges.ContainsKey(wallId) &&
                    own.OwnedWallIds != null &&
                    own.OwnedWallIds.Contains(wallId))
                {
                    Tuple<double, double> stationRange = own.WallStationRanges[wallId];
                    start = Math.Min(start, stationRange.Item1);
                    end = Math.Max(end, stationRange.Item2);
                    continue;
                }

                LocationCurve location = wall.Location as LocationCurve;
                if (location == null || location.Curve == null)
                {
                    continue;
                }

                // Walls whose location curve is not a straight Line, such as arcs, add nothing to
                // the range.
                Line line = location.Curve as Line;
                if (line == null)
                {
                    continue;
                }

                XYZ p0 = Flatten(line.GetEndPoint(0));
                XYZ p1 = Flatten(line.GetEndPoint(1));
                double s0 = p0.DotProduct(stationAxis);
                double s1 = p1.DotProduct(stationAxis);
                start = Math.Min(start, Math.Min(s0, s1));
                end = Math.Max(end, Math.Max(s0, s1));
            }
        }

        /// <summary>
        /// Appends a report of the base line and of the opening, wall chain and overall dimensions
        /// as key=value lines. Station values are written in ascending order whatever the line's
        /// direction. When sideResult is null only the header and "sideResult=null" follow.
        /// </summary>
        private static void LogWestDimensionVerificationV5(
            Document doc,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line baseLine,
            bool newBaseLineSucceeded,
            bool previousBaseLineFallbackUsed,
            StringBuilder log)
        {
            if (log == null)
            {
                log = new StringBuilder();
            }

            log.AppendLine();
            log.AppendLine("WEST BASE LINE");
            log.AppendLine("--------------");
            if (baseLine != null)
            {
                XYZ start = baseLine.GetEndPoint(0);
                XYZ end = baseLine.GetEndPoint(1);
                log.AppendLine("startPoint=" + FormatXyz(start));
                log.AppendLine("endPoint=" + FormatXyz(end));
                log.AppendLine("lengthMm=" + FtToMm(baseLine.Length).ToString());
                log.AppendLine("direction=" + FormatXyz((end - start).Normalize()));
                log.AppendLine("stationStartMm=" + FtToMm(Math.Min(start.DotProduct(stationAxis), end.DotProduct(stationAxis))).ToString());
                log.AppendLine("stationEndMm=" + FtToMm(Math.Max(start.DotProduct(stationAxis), end.DotProduct(stationAxis))).ToString());
                // The exterior depth is the outermost endpoint depth minus a fixed 0.25 ft, and
                // the next line reports that same 0.25 ft as the clearance.
                log.AppendLine("exteriorDepthMm=" + FtToMm(Math.Max(start.DotProduct(outwardDirection), end.DotProduct(outwardDirection)) - 0.25).ToString());
                log.AppendLine("clearanceMm=" + FtToMm(0.25).ToString());
            }
            else
            {
                log.AppendLine("startPoint=n/a");
                log.AppendLine("endPoint=n/a");
                log.AppendLine("lengthMm=n/a");
                log.AppendLine("direction=n/a");
                log.AppendLine("stationStartMm=n/a");
                log.AppendLine("stationEndMm=n/a");
                log.AppendLine("exteriorDepthMm=n/a");
                log.AppendLine("clearanceMm=n/a");
            }
            log.AppendLine("newBaseLineSucceeded=" + (newBaseLineSucceeded ? "yes" : "no"));
            log.AppendLine("previousBaseLineFallbackUsed=" + (previousBaseLineFallbackUsed ? "yes" : "no"));

            log.AppendLine();
            log.AppendLine("WEST DIMENSION VERIFICATION");
            log.AppendLine("---------------------------");
            if (sideResult == null)
            {
                log.AppendLine("sideResult=null");
                return;
            }

            // Only the opening block checks for the gw11 stations. All three blocks get the same
            // overall station range as their fallback.
            LogOneWestDimensionBlock(doc, "WEST OPENING DIMENSION", sideResult.OpeningDimensionId, stationAxis, sideResult.OverallStartStation, sideResult.OverallEndStation, true, log);
            LogOneWestDimensionBlock(doc, "WEST WALL CHAIN", sideResult.WallChainDimensionId, stationAxis, sideResult.OverallStartStation, sideResult.OverallEndStation, false, log);
            LogOneWestDimensionBlock(doc, "WEST OVERALL", sideResult.OverallDimensionId, stationAxis, sideResult.OverallStartStation, sideResult.OverallEndStation, false, log);
        }

        /// <summary>
        /// Writes one dimension's block. A missing or invalid id still writes every key with "n/a",
        /// so each block has the same keys. Reference stations that cannot be resolved are simply
        /// left out of the sorted list.
        /// </summary>
        private static void LogOneWestDimensionBlock(
            Document doc,
            string title,
            ElementId dimId,
            XYZ stationAxis,
            double overallStart,
            double overallEnd,
            bool checkGw11,
            StringBuilder log)
        {
            log.AppendLine(title);
            if (dimId == null || dimId == ElementId.InvalidElementId)
            {
                log.AppendLine("dimensionId=n/a");
                log.AppendLine("referenceStationsMm=");
                log.AppendLine("existsAfterCommit=no");
                if (checkGw11)
                {
                    log.AppendLine("containsGw11Start=no");
                    log.AppendLine("containsGw11End=no");
                }
                log.AppendLine(DimensionLineKey(title) + "Start=n/a");
                log.AppendLine(DimensionLineKey(title) + "End=n/a");
                log.AppendLine("curveStart=n/a");
                log.AppendLine("curveEnd=n/a");
                return;
            }

            Dimension dim = doc.GetElement(dimId) as Dimension;
            bool exists = dim != null && dim.IsValidObject;
            log.AppendLine("dimensionId=" + GalroLiaElementIdCompat.GetValue(dimId).ToString());
            log.AppendLine("existsAfterCommit=" + (exists ? "yes" : "no"));

            var stations = new List<double>();
            if (exists && dim.References != null)
            {
                foreach (Reference reference in dim.References)
                {
                    XYZ point;
                    if (TryGetReferenceStationPointAuto(doc, reference, out point))
                    {
                        stations.Add(point.DotProduct(stationAxis));
                    }
                }
            }
            stations.Sort();

            log.AppendLine("referenceStationsMm=" + string.Join(",", stations.Select(s => FtToMm(s).ToString())));
            if (checkGw11)
            {
                // A gw11 end counts as present when any reference station lies within
                // GW11_StationTol_Ft of the matching GW11 station constant.
                bool hasStationA = stations.Any(s => Math.Abs(s - GW11_StationA_Ft) <= GW11_StationTol_Ft);
                bool hasStationB = stations.Any(s => Math.Abs(s - GW11_StationB_Ft) <= GW11_StationTol_Ft);
                log.AppendLine("containsGw11Start=" + (hasStationA ? "yes" : "no"));
                log.AppendLine("containsGw11End=" + (hasStationB ? "yes" : "no"));
            }

            if (string.Equals(title, "WEST WALL CHAIN", StringComparison.Ordinal))
            {
                // The chain's last station is its largest reference station, or the larger overall
                // station when no reference resolved.
                double finalStation = stations.Count > 0 ? stations.Max() : Math.Max(overallStart, overallEnd);
                log.AppendLine("finalReferenceStationMm=" + FtToMm(finalStation).ToString());
                log.AppendLine("finalStationMm=" + FtToMm(finalStation).ToString());
            }
            else if (string.Equals(title, "WEST OVERALL", StringComparison.Ordinal))
            {
                // The overall block reports its smallest and largest reference stations and falls
                // back to the overall range in the same way.
                double firstStation = stations.Count > 0 ? stations.Min() : Math.Min(overallStart, overallEnd);
                double lastStation = stations.Count > 0 ? stations.Max() : Math.Max(overallStart, overallEnd);
                log.AppendLine("startReferenceStationMm=" + FtToMm(firstStation).ToString());
                log.AppendLine("endReferenceStationMm=" + FtToMm(lastStation).ToString());
                log.AppendLine("startStationMm=" + FtToMm(firstStation).ToString());
                log.AppendLine("endStationMm=" + FtToMm(lastStation).ToString());
            }

            string start = "n/a";
            string end = "n/a";
            if (exists)
            {
                // Any exception while reading the dimension curve leaves both endpoints as "n/a".
                try
                {
                    Curve curve = dim.Curve;
                    if (curve != null)
                    {
                        start = FormatXyz(Flatten(curve.GetEndPoint(0)));
                        end = FormatXyz(Flatten(curve.GetEndPoint(1)));
                    }
                }
                catch { }
            }

            // The same endpoints are written under both the title-specific keys and the generic
            // curve keys.
            log.AppendLine(DimensionLineKey(title) + "Start=" + start);
            log.AppendLine(DimensionLineKey(title) + "End=" + end);
            log.AppendLine("curveStart=" + start);
            log.AppendLine("curveEnd=" + end);
        }

        /// <summary>
        /// Maps a block title to its key prefix. Any title other than the opening or wall chain
        /// titles maps to the overall prefix.
        /// </summary>
        private static string DimensionLineKey(string title)
        {
            if (string.Equals(title, "WEST OPENING DIMENSION", StringComparison.Ordinal))
            {
                return "openingDimensionLine";
            }

            if (string.Equals(title, "WEST WALL CHAIN", StringComparison.Ordinal))
            {
                return "wallChainDimensionLine";
            }

            return "overallDimensionLine";
        }

        /// <summary>
        /// Estimates a plan point for a dimension reference from its element, not from the
        /// referenced face or edge. It tries the detail curve midpoint (normalized parameter 0.5),
        /// then the wall location curve midpoint, then the bounding box centre. Any exception gives
        /// false.
        /// </summary>
        private static bool TryGetReferenceStationPointAuto(Document doc, Reference reference, out XYZ point)
        {
            point = null;
            if (doc == null || reference == null)
            {
                return false;
            }

            try
            {
                Element element = doc.GetElement(reference);
                if (element == null)
                {
                    return false;
                }

                DetailCurve detailCurve = element as DetailCurve;
                if (detailCurve != null && detailCurve.GeometryCurve != null)
                {
                    point = Flatten(detailCurve.GeometryCurve.Evaluate(0.5, true));
                    return true;
                }

                Wall wall = element as Wall;
                if (wall != null)
                {
                    LocationCurve lc = wall.Location as LocationCurve;
                    if (lc != null && lc.Curve != null)
                    {
                        point = Flatten(lc.Curve.Evaluate(0.5, true));
                        return true;
                    }
                }

                // Elements without a bounding box in the model, and walls without a location
                // curve, reach this box test. If it also fails, the result is false.
                BoundingBoxXYZ bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    point = Flatten((bb.Min + bb.Max) * 0.5);
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Converts facade walls into lookup items of flattened endpoints, station extent and
        /// depth. Entries with no wall or location line are skipped. Depth is the mean of the two
        /// endpoint depths, so a wall slightly skewed to the facade gets its midpoint depth.
        /// </summary>
        private static List<WallExteriorEdgeLookupItem> BuildFacadeWallLookup(List<FacadeWallInfo> all, XYZ stationAxis, XYZ outwardDirection)
        {
            var list = new List<WallExteriorEdgeLookupItem>();
            if (all == null)
            {
                return list;
            }

            foreach (FacadeWallInfo source in all)
            {
                if (source == null || source.Wall == null || source.LocationLine == null)
                {
                    continue;
                }

                XYZ p0 = Flatten(source.LocationLine.GetEndPoint(0));
                XYZ p1 = Flatten(source.LocationLine.GetEndPoint(1));
                double s0 = p0.DotProduct(stationAxis);
                double s1 = p1.DotProduct(stationAxis);
                double d0 = p0.DotProduct(outwardDirection);
                double d1 = p1.DotProduct(outwardDirection);

                // A wall is station-parallel when its direction's dot with stationAxis is at least
                // ParallelDotMin. It is depth-parallel when aligned with outwardDirection, or when
                // not station-parallel and nearly perpendicular to the axis (|dot| < 0.2). A
                // skewed wall can be neither.
                bool stationParallel = Math.Abs(source.Direction.DotProduct(stationAxis)) >= ParallelDotMin;
                bool depthParallel = Math.Abs(source.Direction.DotProduct(outwardDirection)) >= ParallelDotMin ||
                                     (!stationParallel && Math.Abs(source.Direction.DotProduct(stationAxis)) < 0.2);
                list.Add(new WallExteriorEdgeLookupItem
                {
                    Source = source,
                    WallIdValue = GalroLiaElementIdCompat.GetValue(source.Wall.Id),
                    Direction = source.Direction,
                    Start = p0,
                    End = p1,
                    StationMin = Math.Min(s0, s1),
                    StationMax = Math.Max(s0, s1),
                    StartDepth = d0,
                    EndDepth = d1,
                    Depth = (d0 + d1) * 0.5,
                    IsStationParallel = stationParallel,
                    IsDepthParallel = depthParallel,
                });
            }

            return list;
        }
    }
}
