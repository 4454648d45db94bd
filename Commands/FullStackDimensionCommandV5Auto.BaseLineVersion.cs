/*
 * Builds a straight base line for exterior dimensions, placed just outside a run of walls on one
 * side of a plan view. Each wall is reduced to its straight location line flattened to Z=0, and
 * positions are read as dot products: the station along stationAxis and the depth along
 * outwardDirection. The West builder merges station ranges from the ownership result and from the
 * chain and opening walls, then passes them to BuildExteriorBaseLineFromStationsV5, which takes
 * the largest candidate depth, adds clearance and checks length and direction. The other helpers
 * pick the walls nearest a station, measure wall station ranges and refill a wall list from a
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Returns the ids of the walls closest to targetStation along stationAxis, leaving out any
        /// id in excludeIds. Chain and opening walls are scored by CollectNearestWallScores into
        /// one list of (id, score) pairs, so a wall that appears in both lists is scored twice and
        /// collapsed later by Distinct.
        /// </summary>
        private static List<long> FindNearestWallIdsExcluding(
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            double targetStation,
            HashSet<long> excludeIds)
        {
            var scored = new List<Tuple<long, double>>();
            CollectNearestWallScores(chainWalls, stationAxis, targetStation, scored);
            CollectNearestWallScores(openingWalls, stationAxis, targetStation, scored);
            // Exclusion runs after scoring, so an excluded wall can never set the minimum score; a
            // null or empty set keeps every scored wall.
            if (excludeIds != null && excludeIds.Count > 0)
            {
                scored = scored.Where(s => !excludeIds.Contains(s.Item1)).ToList();
            }

            // Returns an empty list when no usable wall is left, which also keeps Min from
            // throwing on an empty sequence.
            if (scored.Count == 0)
            {
                return new List<long>();
            }

            // All walls within 1e-6 of the best score count as ties. Example: with the target
            // inside two walls' spans, both score 0 and both ids are returned.
            var minScore = scored.Min(s => s.Item2);
            return scored
                .Where(s => Math.Abs(s.Item2 - minScore) <= 1e-06)
                .Select(s => s.Item1)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Reports the smallest and largest station covered by the straight walls in both lists.
        /// When neither list has a usable wall, start and end are both set to 0.
        /// </summary>
        private static void GetWallsStationRange(
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            out double start,
            out double end)
        {
            // Sentinels ensure the first usable endpoint replaces both bounds.
            start = double.MaxValue;
            end = double.MinValue;
            ExpandStationRangeFromWalls(chainWalls, stationAxis, ref start, ref end);
            ExpandStationRangeFromWalls(openingWalls, stationAxis, ref start, ref end);
            // start is still greater than end only when no wall widened the range.
            if (start > end)
            {
                start = 0.0;
                end = 0.0;
            }
        }

        /// <summary>
        /// Refills target with the non-null walls from snapshot, in snapshot order. A null target
        /// does nothing and a null snapshot leaves target empty. snapshot must be a separate list
        /// from target, because target is cleared before it is read.
        /// </summary>
        private static void RestoreWallListExact(IList<Wall> target, List<Wall> snapshot)
        {
            if (target == null)
            {
                return;
            }

            target.Clear();
            if (snapshot == null)
            {
                return;
            }

            for (var i = 0; i < snapshot.Count; i++)
            {
                if (snapshot[i] != null)
                {
                    target.Add(snapshot[i]);
                }
            }
        }
        /// <summary>
        /// Widens the ref range [start, end] to include both endpoint stations of every straight
        /// wall in walls. The range is only ever widened, never narrowed, so callers can chain
        /// several calls on the same pair of values.
        /// </summary>
        private static void ExpandStationRangeFromWalls(IList<Wall> walls, XYZ stationAxis, ref double start, ref double end)
        {
            if (walls == null)
            {
                return;
            }

            foreach (var wall in walls)
            {
                if (wall == null)
                {
                    continue;
                }

                var curve = wall.Location as LocationCurve;
                if (curve == null || curve.Curve == null)
                {
                    continue;
                }

                // Arc and other non-line wall curves are skipped and do not affect the range.
                var line = curve.Curve as Line;
                if (line == null)
                {
                    continue;
                }

                // Z is dropped so that a wall's elevation cannot change its station.
                var p0 = Flatten(line.GetEndPoint(0));
                var p1 = Flatten(line.GetEndPoint(1));
                var s0 = p0.DotProduct(stationAxis);
                var s1 = p1.DotProduct(stationAxis);
                start = Math.Min(start, Math.Min(s0, s1));
                end = Math.Max(end, Math.Max(s0, s1));
            }
        }

        /// <summary>
        /// Same scoring as FindNearestWallIdsExcluding but with no exclusion. An empty score list
        /// yields an empty result, because the Where clause has nothing to filter.
        /// </summary>
        private static List<long> FindNearestWallIds(
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            double targetStation)
        {
            var scored = new List<Tuple<long, double>>();
            CollectNearestWallScores(chainWalls, stationAxis, targetStation, scored);
            CollectNearestWallScores(openingWalls, stationAxis, targetStation, scored);
            // 0.0 is only a placeholder when the list is empty; it never selects any wall.
            var minScore = scored.Count > 0 ? scored.Min(s => s.Item2) : 0.0;
            return scored
                .Where(s => Math.Abs(s.Item2 - minScore) <= 1e-06)
                .Select(s => s.Item1)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Appends one (wall id, score) pair for each straight wall. The score is the gap along
        /// stationAxis from targetStation to the wall's station span, or 0 if the target lies
        /// inside the span. Null lists, null walls and walls without a straight location line add
        /// nothing.
        /// </summary>
        private static void CollectNearestWallScores(
            IList<Wall> walls,
            XYZ stationAxis,
            double targetStation,
            List<Tuple<long, double>> scored)
        {
            if (walls == null || scored == null)
            {
                return;
            }

            foreach (var wall in walls)
            {
                if (wall == null)
                {
                    continue;
                }

                var curve = wall.Location as LocationCurve;
                if (curve == null || curve.Curve == null)
                {
                    continue;
                }

                var line = curve.Curve as Line;
                if (line == null)
                {
                    continue;
                }

                var p0 = Flatten(line.GetEndPoint(0));
                var p1 = Flatten(line.GetEndPoint(1));
                var s0 = p0.DotProduct(stationAxis);
                var s1 = p1.DotProduct(stationAxis);
                var minS = Math.Min(s0, s1);
                var maxS = Math.Max(s0, s1);
                double score;
                // Example: a span of 5 to 12 with target 10 scores 0; a span of 13 to 20 scores
                // min(|13-10|, |20-10|) = 3.
                if (targetStation >= minS && targetStation <= maxS)
                {
                    score = 0.0;
                }
                else
                {
                    score = Math.Min(Math.Abs(minS - targetStation), Math.Abs(maxS - targetStation));
                }

                // The id is stored as the long returned by GalroLiaElementIdCompat.GetValue, which
                // matches the type of the id sets used for exclusion and rejection.
                scored.Add(Tuple.Create(GalroLiaElementIdCompat.GetValue(wall.Id), score));
            }
        }

        /// <summary>
        /// Projects a point onto Z=0 and maps null to the origin, so later dot products never
        /// receive null.
        /// </summary>
        private static XYZ Flatten(XYZ p)
        {
            if (p == null)
            {
                return XYZ.Zero;
            }

            return new XYZ(p.X, p.Y, 0.0);
        }

        /// <summary>
        /// Builds a base line covering the chain walls' station span, pushed to the bounding box
        /// side that outwardDirection faces and then offset outward by a clearance. Returns false
        /// with a reason when no straight wall is found or the span is zero. diagnosticLog and
        /// inputSide only affect logging.
        /// </summary>
        private static bool TryBuildExteriorBaseLineAuto(
            List<Wall> chainWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            double minX,
            double maxX,
            double minY,
            double maxY,
            out Line baseLine,
            out string failureReason,
            StringBuilder diagnosticLog = null,
            string inputSide = null)
        {
            baseLine = null;
            failureReason = null;
            // Diagnostics are written only when a builder is supplied, and the success path adds
            // no further lines.
            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine("baseLineBuilder=TryBuildExteriorBaseLineAuto");
                diagnosticLog.AppendLine("inputSide=" + (inputSide ?? string.Empty));
                diagnosticLog.AppendLine("inputStationAxis=" + FormatXyz(stationAxis));
                diagnosticLog.AppendLine("inputOutwardDirection=" + FormatXyz(outwardDirection));
                diagnosticLog.AppendLine("inputChainWallIds=" + string.Join(",", (chainWalls ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
            }
            // Sentinels mark that no wall has contributed yet. The failure log below checks for
            // them when deciding whether to print n/a.
            var startStation = double.MaxValue;
            var endStation = double.MinValue;
            XYZ referencePoint = null;
            foreach (var wall in chainWalls ?? new List<Wall>())
            {
                if (wall == null)
                {
                    continue;
                }

                var curve = wall.Location as LocationCurve;
                if (curve == null || curve.Curve == null)
                {
                    continue;
                }

                var line = curve.Curve as Line;
                if (line == null)
                {
                    continue;
                }

                var p0 = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, 0.0);
                var p1 = new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, 0.0);
                var s0 = p0.DotProduct(stationAxis);
                var s1 = p1.DotProduct(stationAxis);
                startStation = Math.Min(startStation, Math.Min(s0, s1));
                endStation = Math.Max(endStation, Math.Max(s0, s1));
                // Only the first usable wall's midpoint is kept; it fixes the cross-axis
                // coordinate of the exterior point.
                if (referencePoint == null)
                {
                    referencePoint = (p0 + p1) * 0.5;
                }
            }

            // Fails when no straight wall was found, or when the walls span less than 1e-6 ft of
            // station, for example a wall set exactly across the axis.
            if (referencePoint == null || endStation - startStation < 1e-06)
            {
                failureReason = "Could not build exterior base line.";
                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("failureCheckpoint=no-usable-chain-wall-location-curve-sample");
                    diagnosticLog.AppendLine("failureReasonDetailed=chainWalls produced no straight LocationCurve sample or zero station span");
                    // A bound still at its sentinel fails the half-of-MaxValue test, so n/a is
                    // printed instead of a huge number.
                    diagnosticLog.AppendLine("inputReconstructedStartStationMm=" + (startStation < double.MaxValue * 0.5 ? FtToMm(startStation).ToString() : "n/a"));
                    diagnosticLog.AppendLine("inputReconstructedEndStationMm=" + (endStation > double.MinValue * 0.5 ? FtToMm(endStation).ToString() : "n/a"));
                }
                return false;
            }
            XYZ exteriorPoint;
            // The larger component of outwardDirection picks the side. Example: outward (0,-1)
            // gives |Y| >= |X| and Y < 0, so the point moves to minY while keeping the reference
            // X.
            if (Math.Abs(outwardDirection.Y) >= Math.Abs(outwardDirection.X))
            {
                var y = outwardDirection.Y >= 0.0 ? maxY : minY;
                exteriorPoint = new XYZ(referencePoint.X, y, 0.0);
            }
            else
            {
                var x = outwardDirection.X >= 0.0 ? maxX : minX;
                exteriorPoint = new XYZ(x, referencePoint.Y, 0.0);
            }

            // Clearance of 0.25 ft, which is 76.2 mm, beyond the bounding box side.
            var clearance = 0.25;
            // Subtracting the station component leaves a point with station 0. Adding stationAxis
            // times startStation and endStation then gives the two endpoints at the walls' station
            // extremes, as long as stationAxis is a unit vector.
            var localOrigin = exteriorPoint - stationAxis * (exteriorPoint.DotProduct(stationAxis)) + outwardDirection * clearance;
            var p0c = localOrigin + stationAxis * startStation;
            var p1c = localOrigin + stationAxis * endStation;
            // This guards against a degenerate line before Line.CreateBound is called.
            if ((p1c - p0c).GetLength() < 1e-06)
            {
                failureReason = "Base line length is degenerate.";
                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("failureCheckpoint=degenerate-base-line-length");
                    diagnosticLog.AppendLine("failureReasonDetailed=p0 and p1 coincident after envelope projection");
                }
                return false;
            }

            baseLine = Line.CreateBound(p0c, p1c);
            return true;
        }

        /// <summary>
        /// Builds the West-side base line from station ranges and ownership data, logging each step
        /// to logger's builder. newBaseLineSucceeded is true only when a line is returned. Every
        /// exit path after logging starts flushes the logger when one is given.
        /// </summary>
        private static bool TryBuildWestExteriorBaseLineAuto(
            Autodesk.Revit.DB.Document doc,
            ViewPlan plan,
            string sideName,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            DoorBoundaryOwnershipResult ownership,
            XYZ stationAxis,
            XYZ outwardDirection,
            double minX,
            double maxX,
            double minY,
            double maxY,
            FullStackDimensionCommandV5.FullStackV5Logger logger,
            out Line baseLine,
            out string failureReason,
            out bool newBaseLineSucceeded)
        {
            baseLine = null;
            failureReason = null;
            newBaseLineSucceeded = false;
            // Without a logger the lines go to a builder that is then discarded, so the later
            // AppendLine calls never need null checks.
            var log = logger != null ? logger.Builder : new StringBuilder();
            log.AppendLine();
            log.AppendLine("WEST BASE LINE BUILDER");
            log.AppendLine("----------------------");
            log.AppendLine("inputSide=" + (sideName ?? "West"));
            log.AppendLine("inputStationAxis=" + FormatXyz(stationAxis));
            log.AppendLine("inputOutwardDirection=" + FormatXyz(outwardDirection));
            log.AppendLine("inputChainWallIds=" + string.Join(",", (chainWalls ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
            log.AppendLine("inputOpeningWallIds=" + string.Join(",", (openingWalls ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));

            double startStation;
            double endStation;
            // The range returned here is widened by the steps that follow; none of them can make
            // it narrower.
            GetWestOwnedStationRange(chainWalls, openingWalls, stationAxis, ownership, out startStation, out endStation);
            if (ownership != null)
            {
                // The global ownership range is merged only when it is ordered. The farthest
                // profile stations below are merged without that check.
                if (ownership.GlobalStartStationFt <= ownership.GlobalEndStationFt)
                {
                    startStation = Math.Min(startStation, ownership.GlobalStartStationFt);
                    endStation = Math.Max(endStation, ownership.GlobalEndStationFt);
                }
                startStation = Math.Min(startStation, ownership.FarthestProfileLowStationFt);
                endStation = Math.Max(endStation, ownership.FarthestProfileHighStationFt);
            }

            // Both wall lists are merged last, so every straight chain or opening wall lies within
            // the final range.
            ExpandStationRangeFromWalls(openingWalls, stationAxis, ref startStation, ref endStation);
            ExpandStationRangeFromWalls(chainWalls, stationAxis, ref startStation, ref endStation);

            log.AppendLine("inputReconstructedStartStationMm=" + FtToMm(startStation).ToString());
            log.AppendLine("inputReconstructedEndStationMm=" + FtToMm(endStation).ToString());
            log.AppendLine("inputVirtualExteriorIntervals=" + (ownership != null && ownership.ComputedVirtualIntervals != null ? ownership.ComputedVirtualIntervals.Count.ToString() : "0"));

            // 0.32808398950131235 ft equals 100 mm. Spans shorter than that fail before any
            // geometry is built.
            if (endStation - startStation < 0.32808398950131235)
            {
                failureReason = "Could not build exterior base line.";
                log.AppendLine("failureCheckpoint=insufficient-station-span");
                log.AppendLine("failureReasonDetailed=approved West station span shorter than 100 mm");
                // The logger is flushed here because this early return skips the flush at the end
                // of the method.
                if (logger != null) logger.Flush();
                return false;
            }

            // The line is placed at the view's level elevation. It falls back to 0 when the plan,
            // its level or the elevation read is missing or throws.
            var planElevation = 0.0;
            try
            {
                if (plan != null && plan.GenLevel != null)
                {
                    planElevation = plan.GenLevel.Elevation;
                }
            }
            catch
            {
                planElevation = 0.0;
            }

            string diag;
            double exteriorDepthUsed;
            // 0.25 ft is the clearance beyond the deepest exterior candidate, the same value used
            // by TryBuildExteriorBaseLineAuto.
            var mathLine = BuildExteriorBaseLineFromStationsV5(
                chainWalls,
                openingWalls,
                ownership != null ? ownership.ComputedVirtualIntervals : null,
                ownership,
                stationAxis,
                outwardDirection,
                startStation,
                endStation,
                0.25,
                minX,
                maxX,
                minY,
                maxY,
                planElevation,
                log,
                out diag,
                out exteriorDepthUsed);

            // When the line fails, diag carries the specific reason from the builder into the log.
            if (mathLine == null)
            {
                failureReason = "Could not build exterior base line.";
                log.AppendLine("failureCheckpoint=mathematical-base-line-failed");
                log.AppendLine("failureReasonDetailed=" + (diag ?? string.Empty));
                if (logger != null) logger.Flush();
                return false;
            }

            // On success the reason is reset to null, and the chosen depth and endpoints are
            // logged before the flush.
            baseLine = mathLine;
            newBaseLineSucceeded = true;
            failureReason = null;
            log.AppendLine("newBaseLineSucceeded=yes");
            log.AppendLine("selectedExteriorDepthMm=" + FtToMm(exteriorDepthUsed).ToString());
            log.AppendLine("baseLineStart=" + FormatXyz(mathLine.GetEndPoint(0)));
            log.AppendLine("baseLineEnd=" + FormatXyz(mathLine.GetEndPoint(1)));
            if (logger != null) logger.Flush();
            return true;
        }

        /// <summary>
        /// Computes a base line from stations. Its depth is the largest candidate exterior depth
        /// plus baseClearanceFt, and its span is the given stations widened by non-rejected opening
        /// walls and ownership stations. Returns null with failureReasonDetailed when the span or
        /// the line length is under 100 mm, or when the line is not parallel enough to stationAxis.
        /// </summary>
        private static Line BuildExteriorBaseLineFromStationsV5(
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            IList<DoorBoundaryResolvedInterval> virtualIntervals,
            DoorBoundaryOwnershipResult ownership,
            XYZ stationAxis,
            XYZ outwardDirection,
            double startStation,
            double endStation,
            double baseClearanceFt,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double planElevation,
            StringBuilder log,
            out string failureReasonDetailed,
            out double exteriorDepthUsed)
        {
            failureReasonDetailed = null;
            exteriorDepthUsed = 0.0;
            // Walls listed in ownership.RejectWallIds add neither depth candidates nor span
            // coverage.
            var rejectIds = ownership != null && ownership.RejectWallIds != null
                ? new HashSet<long>(ownership.RejectWallIds)
                : new HashSet<long>();
            var depthCandidates = new List<double>();
            // Each non-rejected straight wall adds three depth values: its midpoint and both
            // endpoints.
            CollectExteriorDepthCandidates(chainWalls, stationAxis, outwardDirection, rejectIds, depthCandidates);
            CollectExteriorDepthCandidates(openingWalls, stationAxis, outwardDirection, rejectIds, depthCandidates);
            if (virtualIntervals != null)
            {
                foreach (var vi in virtualIntervals)
                {
                    // Intervals scoring 0.33 or less are always skipped. Above that, an interval
                    // counts if its type is ExteriorEnvelopeInterval or its score is at least
                    // 0.67. Example: score 0.5 with another type is skipped, while 0.5 with
                    // ExteriorEnvelopeInterval is kept.
                    if (vi == null || vi.Score <= 0.33)
                    {
                        continue;
                    }

                    if (rejectIds.Contains(vi.WallId))
                    {
                        continue;
                    }

                    if (string.Equals(vi.IntervalType, "ExteriorEnvelopeInterval", StringComparison.Ordinal)
                        || vi.Score >= 0.67)
                    {
                        // The value added for an interval is the midpoint of its SMin and SMax.
                        depthCandidates.Add((vi.SMin + vi.SMax) * 0.5);
                    }
                }
            }

            if (ownership != null)
            {
                // The ownership exterior face depth is always a candidate when ownership is
                // present, so the fallback below runs only without ownership and without usable
                // walls or intervals.
                depthCandidates.Add(ownership.ExteriorFaceDepthFt);
            }

            // Fallback: the depth of the middle of the bounding box side that outwardDirection
            // faces, with side selection matching TryBuildExteriorBaseLineAuto.
            if (depthCandidates.Count == 0)
            {
                XYZ referencePoint;
                if (Math.Abs(outwardDirection.Y) >= Math.Abs(outwardDirection.X))
                {
                    var y = outwardDirection.Y >= 0.0 ? maxY : minY;
                    referencePoint = new XYZ(0.5 * (minX + maxX), y, 0.0);
                }
                else
                {
                    var x = outwardDirection.X >= 0.0 ? maxX : minX;
                    referencePoint = new XYZ(x, 0.5 * (minY + maxY), 0.0);
                }

                depthCandidates.Add(referencePoint.DotProduct(outwardDirection));
            }

            // Taking the maximum places the line beyond the farthest candidate in the outward
            // direction.
            exteriorDepthUsed = depthCandidates.Max();
            var depth = exteriorDepthUsed + baseClearanceFt;
            // Reordering lets callers pass the stations in either order.
            var s0 = Math.Min(startStation, endStation);
            var s1 = Math.Max(startStation, endStation);
            ExpandStationRangeForBaseLineCoverage(openingWalls, stationAxis, rejectIds, ref s0, ref s1);
            // Unlike the West builder, the global ownership range is merged here without checking
            // that it is ordered.
            if (ownership != null)
            {
                s0 = Math.Min(s0, ownership.GlobalStartStationFt);
                s1 = Math.Max(s1, ownership.GlobalEndStationFt);
                s0 = Math.Min(s0, ownership.FarthestProfileLowStationFt);
                s1 = Math.Max(s1, ownership.FarthestProfileHighStationFt);
            }

            // The same 100 mm limit is applied again after the span has been widened.
            if (s1 - s0 < 0.32808398950131235)
            {
                failureReasonDetailed = "mathematical station span shorter than 100 mm";
                return null;
            }

            // Each endpoint is built as station times stationAxis plus depth times
            // outwardDirection. Its dot products recover s and depth when the two vectors are
            // perpendicular and of unit length.
            var p0 = Flatten(stationAxis * s0 + outwardDirection * depth);
            var p1 = Flatten(stationAxis * s1 + outwardDirection * depth);
            // Z is set to the plan elevation only after flattening, so any Z component in the axes
            // is discarded.
            p0 = new XYZ(p0.X, p0.Y, planElevation);
            p1 = new XYZ(p1.X, p1.Y, planElevation);
            // This check catches axes that shrink the 3D length below 100 mm even when the station
            // span passed.
            if (p0.DistanceTo(p1) < 0.32808398950131235)
            {
                failureReasonDetailed = "p1/p2 distance shorter than 100 mm";
                return null;
            }

            // The absolute dot product accepts a line running either way along the axis;
            // ParallelDotMin sets the lower limit.
            var lineDir = (p1 - p0).Normalize();
            var axisDot = Math.Abs(lineDir.DotProduct(Flatten(stationAxis).Normalize()));
            if (axisDot < ParallelDotMin)
            {
                failureReasonDetailed = "base line direction not aligned with stationAxis (dot=" + axisDot.ToString("F4") + ")";
                return null;
            }

            var line = Line.CreateBound(p0, p1);
            // Both checks allow 1e-6 tolerance, count as passed when there is no ownership, and
            // only feed the log.
            var openingStartOk = ownership == null || (ownership.FarthestProfileLowStationFt >= s0 - 1e-06 && ownership.FarthestProfileLowStationFt <= s1 + 1e-06);
            var openingEndOk = ownership == null || (ownership.FarthestProfileHighStationFt >= s0 - 1e-06 && ownership.FarthestProfileHighStationFt <= s1 + 1e-06);
            if (log != null)
            {
                log.AppendLine("lineLengthMm=" + FtToMm(line.Length).ToString());
                log.AppendLine("directionDotStationAxis=" + axisDot.ToString("F4"));
                // These log lines report whether the opening walls' lowest and highest stations
                // fall within the line's span.
                log.AppendLine("openingStartInsideLineRange=" + (StationRangeCoveredBy(openingWalls, stationAxis, s0, s1, true) ? "yes" : "no"));
                log.AppendLine("openingEndInsideLineRange=" + (StationRangeCoveredBy(openingWalls, stationAxis, s0, s1, false) ? "yes" : "no"));
                log.AppendLine("gw11StartInsideLineRange=" + (openingStartOk ? "yes" : "no"));
                log.AppendLine("gw11EndInsideLineRange=" + (openingEndOk ? "yes" : "no"));
                log.AppendLine("baseLineOutsideEnvelope=yes");
                log.AppendLine("stationStartMm=" + FtToMm(s0).ToString());
                log.AppendLine("stationEndMm=" + FtToMm(s1).ToString());
                log.AppendLine("exteriorDepthMm=" + FtToMm(exteriorDepthUsed).ToString());
                log.AppendLine("clearanceMm=" + FtToMm(baseClearanceFt).ToString());
            }

            return line;
        }

        /// <summary>
        /// Adds outward depths for the midpoint and both endpoints of every non-rejected straight
        /// wall. A null wall list or a null candidate list adds nothing.
        /// </summary>
        private static void CollectExteriorDepthCandidates(
            IList<Wall> walls,
            XYZ stationAxis,
            XYZ outwardDirection,
            HashSet<long> rejectIds,
            List<double> depthCandidates)
        {
            if (walls == null || depthCandidates == null)
            {
                return;
            }

            foreach (var wall in walls)
            {
                if (wall == null)
                {
                    continue;
                }

                if (rejectIds != null && rejectIds.Contains(GalroLiaElementIdCompat.GetValue(wall.Id)))
                {
                    continue;
                }

                var curve = wall.Location as LocationCurve;
                if (curve == null || curve.Curve == null)
                {
                    continue;
                }

                var line = curve.Curve as Line;
                if (line == null)
                {
                    continue;
                }

                var p0 = Flatten(line.GetEndPoint(0));
                var p1 = Flatten(line.GetEndPoint(1));
                // The midpoint never exceeds the larger endpoint. It is included so the candidate
                // list still holds three values for each wall.
                var mid = (p0 + p1) * 0.5;
                depthCandidates.Add(mid.DotProduct(outwardDirection));
                depthCandidates.Add(p0.DotProduct(outwardDirection));
                depthCandidates.Add(p1.DotProduct(outwardDirection));
            }
        }

        /// <summary>
        /// Widens [s0, s1] like ExpandStationRangeFromWalls but skips walls whose id is in
        /// rejectIds. Rejected opening walls therefore never extend the base line.
        /// </summary>
        private static void ExpandStationRangeForBaseLineCoverage(
            IList<Wall> walls,
            XYZ stationAxis,
            HashSet<long> rejectIds,
            ref double s0,
            ref double s1)
        {
            if (walls == null)
            {
                return;
            }

            foreach (var wall in walls)
            {
                if (wall == null)
                {
                    continue;
                }

                if (rejectIds != null && rejectIds.Contains(GalroLiaElementIdCompat.GetValue(wall.Id)))
                {
                    continue;
                }

                var curve = wall.Location as LocationCurve;
                if (curve == null || curve.Curve == null)
                {
                    continue;
                }

                var line = curve.Curve as Line;
                if (line == null)
                {
                    continue;
                }

                var a0 = Flatten(line.GetEndPoint(0));
                var a1 = Flatten(line.GetEndPoint(1));
                var sa = a0.DotProduct(stationAxis);
                var sb = a1.DotProduct(stationAxis);
                s0 = Math.Min(s0, Math.Min(sa, sb));
                s1 = Math.Max(s1, Math.Max(sa, sb));
            }
        }

        /// <summary>
        /// Reports whether the lowest station (checkMin true) or the highest station (checkMin
        /// false) of the straight walls lies within [lineS0, lineS1], allowing 1e-6 tolerance.
        /// </summary>
        private static bool StationRangeCoveredBy(
            IList<Wall> walls,
            XYZ stationAxis,
            double lineS0,
            double lineS1,
            bool checkMin)
        {
            double extent = checkMin ? double.MaxValue : double.MinValue;
            var found = false;
            // A null wall list counts as covered.
            if (walls == null)
            {
                return true;
            }

            foreach (var wall in walls)
            {
                if (wall == null)
                {
                    continue;
                }

                var curve = wall.Location as LocationCurve;
                if (curve == null || curve.Curve == null)
                {
                    continue;
                }

                var line = curve.Curve as Line;
                if (line == null)
                {
                    continue;
                }

                var p0 = Flatten(line.GetEndPoint(0));
                var p1 = Flatten(line.GetEndPoint(1));
                var s0 = p0.DotProduct(stationAxis);
                var s1 = p1.DotProduct(stationAxis);
                found = true;
                if (checkMin)
                {
                    extent = Math.Min(extent, Math.Min(s0, s1));
                }
                else
                {
                    extent = Math.Max(extent, Math.Max(s0, s1));
                }
            }

            // A list with no straight wall also counts as covered, because there is no extent to
            // test.
            if (!found)
            {
                return true;
            }

            // Example: with checkMin, walls spanning stations 3 to 9 give an extent of 3. The
            // result is true for a line span of 2 to 10 and false for 4 to 10.
            return extent >= lineS0 - 1e-06 && extent <= lineS1 + 1e-06;
        }
    }
}
