/*
 * Builds the exterior base line that a full-stack dimension is placed on, along with the station
 * helpers that feed it. Each wall is reduced to its straight location line, flattened to z = 0,
 * and its endpoints are projected by dot product onto a station axis (position along the side) or
 * an outward direction (depth away from the building). TryBuildWestExteriorBaseLineAuto gathers a
 * station range from ownership evidence and wall projections. It then hands that range to
 * BuildExteriorBaseLineFromStationsV5, which picks the most outward depth, adds clearance and
 * validates the line. TryBuildExteriorBaseLineAuto is a simpler builder driven by the bounding
 * box, and the nearest-wall helpers score walls by their station distance to a target station.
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
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        // ---------- Logging + deterministic detection ----------

        static List<long> FindNearestWallIdsExcluding(
    IList<Wall> chainWalls,
    IList<Wall> openingWalls,
    XYZ stationAxis,
    double targetStation,
    HashSet<long> excludeIds)
        {
            // Returns the ids of every wall whose station interval is closest to targetStation,
            // pooling chain and opening walls and dropping ids in excludeIds. A wall scores 0 when
            // the target lies inside its span, so with spans 3..7 and 9..12 and a target of 10 the
            // scores are 3 and 0, and only the second id comes back.
            var scored = new List<Tuple<long, double>>();

            CollectNearestWallScores(
                chainWalls,
                stationAxis,
                targetStation,
                scored);

            CollectNearestWallScores(
                openingWalls,
                stationAxis,
                targetStation,
                scored);

            // Exclusion is applied after scoring, so ties are judged only among the remaining
            // walls; a null or empty set keeps every score.
            if (excludeIds != null && excludeIds.Count > 0)
            {
                scored = scored
                    .Where(t => !excludeIds.Contains(t.Item1))
                    .ToList();
            }

            // With nothing left, an empty list is returned rather than calling Min, which throws
            // on an empty sequence.
            if (scored.Count == 0)
                return new List<long>();

            double best = scored.Min(t => t.Item2);

            // Scores within 1e-9 ft of the best count as ties, so all walls at the same distance,
            // including all walls that contain the target, are returned together.
            const double eps = 1e-9;

            // Distinct removes the repeated id that appears when the same wall is in both the
            // chain and opening lists.
            return scored
                .Where(t => t.Item2 <= best + eps)
                .Select(t => t.Item1)
                .Distinct()
                .ToList();
        }

        static void GetWallsStationRange(
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            out double start,
            out double end)
        {
            // Seeded with the extreme values so that the first usable endpoint sets both bounds.
            start = double.MaxValue;
            end = double.MinValue;

            ExpandStationRangeFromWalls(chainWalls, stationAxis, ref start, ref end);
            ExpandStationRangeFromWalls(openingWalls, stationAxis, ref start, ref end);

            // start > end means no wall had a straight location line, so the range collapses to
            // 0..0 instead of keeping the sentinel values.
            if (start > end)
            {
                start = 0;
                end = 0;
            }
        }


        static void RestoreWallListExact(
            IList<Wall> target,
            List<Wall> snapshot)
        {
            // Clears target in place and refills it from snapshot in order, skipping null entries,
            // so every holder of the target reference sees the restored content; a null target
            // does nothing and a null snapshot leaves target empty.
            if (target == null)
                return;

            target.Clear();

            if (snapshot == null)
                return;

            for (int i = 0; i < snapshot.Count; i++)
            {
                if (snapshot[i] != null)
                    target.Add(snapshot[i]);
            }
        }



        /// <summary>Updates projected start/end station with a single Min/Max pass per wall (flat station or axis-dot).</summary>
        static void ExpandStationRangeFromWalls(IList<Wall> walls, XYZ stationAxis, ref double start, ref double end)
        {
            // Only widens start/end and never narrows them, so callers seed the range with
            // MaxValue/MinValue or pass an existing range; walls without a straight LocationCurve
            // are skipped.
            if (walls == null)
                return;

            foreach (Wall w in walls)
            {
                if (w == null)
                    continue;

                LocationCurve lc = w.Location as LocationCurve;

                if (lc == null || lc.Curve == null)
                    continue;

                Line line = lc.Curve as Line;

                if (line == null)
                    continue;

                // Z is dropped before projecting, so wall elevation never contributes to the
                // station.
                XYZ p0 = Flatten(line.GetEndPoint(0));
                XYZ p1 = Flatten(line.GetEndPoint(1));

                double a = p0.DotProduct(stationAxis);
                double c = p1.DotProduct(stationAxis);

                start = Math.Min(start, Math.Min(a, c));
                end = Math.Max(end, Math.Max(a, c));
            }
        }


        static List<long> FindNearestWallIds(
    IList<Wall> chainWalls,
    IList<Wall> openingWalls,
    XYZ stationAxis,
    double targetStation)
        {
            // Same scoring as FindNearestWallIdsExcluding, without an exclusion set.
            var scored = new List<Tuple<long, double>>();

            CollectNearestWallScores(
                chainWalls,
                stationAxis,
                targetStation,
                scored);

            CollectNearestWallScores(
                openingWalls,
                stationAxis,
                targetStation,
                scored);

            // With no scores, best falls back to 0 and the query below yields an empty list.
            double best =
                scored.Count > 0
                    ? scored.Min(t => t.Item2)
                    : 0.0;

            const double eps = 1e-9;

            return scored
                .Where(t => t.Item2 <= best + eps)
                .Select(t => t.Item1)
                .Distinct()
                .ToList();
        }

        static void CollectNearestWallScores(
            IList<Wall> walls,
            XYZ stationAxis,
            double targetStation,
            List<Tuple<long, double>> scored)
        {
            // Appends one (wall id, distance) pair per straight wall; the list is shared across
            // calls, so chain and opening walls are ranked together.
            if (walls == null || scored == null)
                return;

            foreach (Wall w in walls)
            {
                if (w == null)
                    continue;

                LocationCurve lc = w.Location as LocationCurve;

                if (lc == null || lc.Curve == null)
                    continue;

                Line line = lc.Curve as Line;

                if (line == null)
                    continue;

                double s0 =
                    Flatten(line.GetEndPoint(0))
                        .DotProduct(stationAxis);

                double s1 =
                    Flatten(line.GetEndPoint(1))
                        .DotProduct(stationAxis);

                double lo = Math.Min(s0, s1);
                double hi = Math.Max(s0, s1);

                // Distance is 0 when the target is within [lo, hi], otherwise it is the gap to the
                // nearer end; for example lo 4, hi 6 and target 9 give min(5, 3) = 3.
                double dist =
                    (targetStation >= lo && targetStation <= hi)
                        ? 0.0
                        : Math.Min(
                            Math.Abs(lo - targetStation),
                            Math.Abs(hi - targetStation));

                // The stored id is the value from GalroLiaElementIdCompat.GetValue, the same form
                // that rejectIds is checked against elsewhere in this file.
                scored.Add(
                    Tuple.Create(
                        GalroLiaElementIdCompat.GetValue(w.Id),
                        dist));
            }
        }



        static XYZ Flatten(XYZ p)
        {
            // A null point maps to the origin instead of throwing, so callers need no null check
            // of their own.
            if (p == null)
                return XYZ.Zero;

            return new XYZ(p.X, p.Y, 0);
        }

        // ---------- Depth computation ----------

        static bool TryBuildExteriorBaseLineAuto(
            List<Wall> chainWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            double minX, double maxX,
            double minY, double maxY,
            out Line baseLine,
            out string failureReason,
            StringBuilder diagnosticLog = null,
            string inputSide = null)
        {
            // Bounding-box builder: the span comes from the chain walls' stations, the depth comes
            // from the box side facing outwardDirection, and the line is placed at z = 0.
            baseLine = null;
            failureReason = null;

            // Diagnostics are written only when a diagnosticLog is supplied; both failure paths
            // below append their checkpoint lines to the same builder.
            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine("baseLineBuilder=TryBuildExteriorBaseLineAuto");
                diagnosticLog.AppendLine("inputSide=" + (inputSide ?? string.Empty));
                diagnosticLog.AppendLine("inputStationAxis=" + FormatXyz(stationAxis));
                diagnosticLog.AppendLine("inputOutwardDirection=" + FormatXyz(outwardDirection));
                diagnosticLog.AppendLine("inputChainWallIds=" + string.Join(",", (chainWalls ?? new List<Wall>()).Where(w => w != null).Select(w => (long)w.Id.Value)));
            }

            double s0 = double.MaxValue;
            double s1 = double.MinValue;

            XYZ samplePoint = null;

            // A null chainWalls list is treated as empty, which leads to the failure branch below.
            foreach (Wall w in chainWalls ?? new List<Wall>())
            {
                if (w == null)
                    continue;

                LocationCurve lc = w.Location as LocationCurve;

                if (lc == null || lc.Curve == null)
                    continue;

                Line line = lc.Curve as Line;

                if (line == null)
                    continue;

                XYZ a =
                    new XYZ(
                        line.GetEndPoint(0).X,
                        line.GetEndPoint(0).Y,
                        0);

                XYZ b =
                    new XYZ(
                        line.GetEndPoint(1).X,
                        line.GetEndPoint(1).Y,
                        0);

                double da = a.DotProduct(stationAxis);
                double db = b.DotProduct(stationAxis);

                s0 = Math.Min(s0, Math.Min(da, db));
                s1 = Math.Max(s1, Math.Max(da, db));

                // samplePoint is the midpoint of the first usable wall; it only supplies the
                // cross-axis coordinate of the depth point, and its component along stationAxis is
                // removed later when d is built.
                if (samplePoint == null)
                    samplePoint = (a + b) * 0.5;
            }

            // Fails when no straight wall was found or the span is under 1e-6 ft, because a bound
            // line needs two distinct endpoints.
            if (samplePoint == null || s1 - s0 < 1e-6)
            {
                failureReason =
                    "Could not build exterior base line.";

                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("failureCheckpoint=no-usable-chain-wall-location-curve-sample");
                    diagnosticLog.AppendLine("failureReasonDetailed=chainWalls produced no straight LocationCurve sample or zero station span");
                    // n/a is logged when a bound never moved from its sentinel value.
                    diagnosticLog.AppendLine("inputReconstructedStartStationMm=" + (s0 < double.MaxValue ? FtToMm(s0).ToString() : "n/a"));
                    diagnosticLog.AppendLine("inputReconstructedEndStationMm=" + (s1 > double.MinValue ? FtToMm(s1).ToString() : "n/a"));
                }

                return false;
            }

            XYZ depthPoint;

            // The dominant component of outwardDirection picks the exterior box side: a mostly ±Y
            // direction uses maxY or minY, otherwise ±X uses maxX or minX, and a tie favours Y.
            if (Math.Abs(outwardDirection.Y) >= Math.Abs(outwardDirection.X))
            {
                double sampleValue =
                    outwardDirection.Y >= 0 ? maxY : minY;

                depthPoint =
                    new XYZ(
                        samplePoint.X,
                        sampleValue,
                        0);
            }
            else
            {
                double sampleValue =
                    outwardDirection.X >= 0 ? maxX : minX;

                depthPoint =
                    new XYZ(
                        sampleValue,
                        samplePoint.Y,
                        0);
            }

            // 0.25 ft (76.2 mm) of clearance is added beyond the box edge.
            const double clearance = 0.25;

            // Build the line of dimension from the wall station span and the exterior depth point.
            XYZ d =
                depthPoint -
                stationAxis *
                depthPoint.DotProduct(stationAxis) +
                outwardDirection * clearance;

            // d strips depthPoint's component along stationAxis and pushes it outward by the
            // clearance, so adding stationAxis * s recovers the station directly when stationAxis
            // is unit length. For example, axis (0,1,0), outward (-1,0,0), minX 10 and samplePoint
            // (12,5) give depthPoint (10,5) and d (9.75,0); with s0 2 and s1 20 this yields p0
            // (9.75,2) and p1 (9.75,20).
            XYZ p0 =
                d +
                stationAxis * s0;

            XYZ p1 =
                d +
                stationAxis * s1;

            // Checks the distance between the built points themselves before calling
            // Line.CreateBound.
            if ((p1 - p0).GetLength() < 1e-6)
            {
                failureReason =
                    "Base line length is degenerate.";

                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("failureCheckpoint=degenerate-base-line-length");
                    diagnosticLog.AppendLine("failureReasonDetailed=p0 and p1 coincident after envelope projection");
                }

                return false;
            }

            baseLine =
                Line.CreateBound(
                    p0,
                    p1);

            return true;
        }
        // ---------- West base‑line builder from validated station ownership ----------

        static bool TryBuildWestExteriorBaseLineAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            FullStackDimensionCommandV5Auto.WestOwnershipEvidence ownership,
            XYZ stationAxis,
            XYZ outwardDirection,
            double minX, double maxX,
            double minY, double maxY,
            FullStackDimensionCommandV5.FullStackV5Logger logger,
            out Line baseLine,
            out string failureReason,
            out bool newBaseLineSucceeded)
        {
            // All outputs are cleared first, so every failure path leaves baseLine null and
            // newBaseLineSucceeded false.
            baseLine = null;
            failureReason = null;
            newBaseLineSucceeded = false;

            // ---- diagnostic buffer ----
            StringBuilder bl = logger != null ? logger.Builder : new StringBuilder();
            // Without a logger, the diagnostics go to a throwaway builder so the same AppendLine
            // calls run either way; only a logger's Flush keeps them.
            bl.AppendLine();
            bl.AppendLine("WEST BASE LINE BUILDER");
            bl.AppendLine("----------------------");
            bl.AppendLine("inputSide=" + (sideName ?? "West"));
            bl.AppendLine("inputStationAxis=" + FormatXyz(stationAxis));
            bl.AppendLine("inputOutwardDirection=" + FormatXyz(outwardDirection));
            bl.AppendLine("inputChainWallIds=" + string.Join(",",
                (chainWalls ?? new List<Wall>()).Where(w => w != null)
                .Select(w => (long)w.Id.Value)));
            bl.AppendLine("inputOpeningWallIds=" + string.Join(",",
                (openingWalls ?? new List<Wall>()).Where(w => w != null)
                .Select(w => (long)w.Id.Value)));

            // ---- station range ----
            double s0;
            double s1;
            // Starts from GetWestOwnedStationRange, then only widens that range with ownership
            // stations and wall projections.
            GetWestOwnedStationRange(chainWalls, openingWalls, stationAxis, ownership, out s0, out s1);

            // Expand to cover the ownership stations
            if (ownership != null)
            {
                // MostInteriorStation and MostLeftStation are merged only when they are in that
                // order.
                if (ownership.MostInteriorStation <= ownership.MostLeftStation)
                {
                    s0 = Math.Min(s0, ownership.MostInteriorStation);
                    s1 = Math.Max(s1, ownership.MostLeftStation);
                }
                // PositiveWallNormalLength and NegativeWallNormalLength are merged
                // unconditionally, while a CommittedDimensionCoordinate of exactly 0 is skipped.
                s0 = Math.Min(s0, ownership.PositiveWallNormalLength);
                s1 = Math.Max(s1, ownership.NegativeWallNormalLength);
                // Extend to the committed dimension coordinate
                if (ownership.CommittedDimensionCoordinate != 0)
                    s1 = Math.Max(s1, ownership.CommittedDimensionCoordinate);
            }

            // Also include opening station projection
            ExpandStationRangeFromWalls(openingWalls, stationAxis, ref s0, ref s1);

            // Also expand with chain wall stations
            ExpandStationRangeFromWalls(chainWalls, stationAxis, ref s0, ref s1);

            bl.AppendLine("inputReconstructedStartStationMm=" + FtToMm(s0).ToString());
            bl.AppendLine("inputReconstructedEndStationMm=" + FtToMm(s1).ToString());
            bl.AppendLine("inputVirtualExteriorIntervals=" + (ownership != null && ownership.VirtualExteriorIntervals != null ? ownership.VirtualExteriorIntervals.Count.ToString() : "0"));

            // 0.32808398950131235 ft is 100 mm; a shorter span fails before any geometry is built,
            // and the logger is flushed on this return and on every later one.
            if (s1 - s0 < 0.32808398950131235) // 100 mm
            {
                failureReason = "Could not build exterior base line.";
                bl.AppendLine("failureCheckpoint=insufficient-station-span");
                bl.AppendLine("failureReasonDetailed=approved West station span shorter than 100 mm");
                if (logger != null) logger.Flush();
                return false;
            }

            // ---- build the line ----
            double levelElevation = 0;
            // The line is placed at the plan's generating level elevation; if the view has no
            // level or reading the elevation throws, 0 is used instead.
            try
            {
                if (plan != null && plan.GenLevel != null)
                    levelElevation = plan.GenLevel.Elevation;
            }
            catch { levelElevation = 0; }

            string localReason;
            double exteriorDepthUsed;
            // The clearance passed is 0.25 ft; the builder widens the station range again, so the
            // s0/s1 logged above can be narrower than the final line.
            Line candidateLine = BuildExteriorBaseLineFromStationsV5(
                chainWalls, openingWalls,
                ownership != null ? ownership.VirtualExteriorIntervals : null,
                ownership,
                stationAxis, outwardDirection,
                s0, s1, 0.25,
                minX, maxX, minY, maxY,
                levelElevation,
                bl, out localReason, out exteriorDepthUsed);

            if (candidateLine == null)
            {
                failureReason = "Could not build exterior base line.";
                bl.AppendLine("failureCheckpoint=mathematical-base-line-failed");
                bl.AppendLine("failureReasonDetailed=" + (localReason ?? string.Empty));
                if (logger != null) logger.Flush();
                return false;
            }

            // Only this path sets newBaseLineSucceeded, which lets callers tell a built line apart
            // from a failure reported through failureReason.
            baseLine = candidateLine;
            newBaseLineSucceeded = true;
            failureReason = null;
            bl.AppendLine("newBaseLineSucceeded=yes");
            bl.AppendLine("selectedExteriorDepthMm=" + FtToMm(exteriorDepthUsed).ToString());
            bl.AppendLine("baseLineStart=" + FormatXyz(candidateLine.GetEndPoint(0)));
            bl.AppendLine("baseLineEnd=" + FormatXyz(candidateLine.GetEndPoint(1)));

            if (logger != null) logger.Flush();
            return true;
        }

        /// <summary>
        /// Builds the base/perpendicular line from a validated station range (bounded station mathematics).
        /// </summary>
        static Line BuildExteriorBaseLineFromStationsV5(
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            IList<VirtualExteriorInterval> virtualIntervals,
            WestOwnershipEvidence ownership,
            XYZ stationAxis,
            XYZ outwardDirection,
            double startStation,
            double endStation,
            double baseClearanceFt,
            double minX, double maxX,
            double minY, double maxY,
            double planElevation,
            StringBuilder log,
            out string failureReasonDetailed,
            out double exteriorDepthUsed)
        {
            // Returns null and sets failureReasonDetailed on failure; exteriorDepthUsed still
            // holds the chosen depth on any failure after the depth has been selected.
            failureReasonDetailed = null;
            exteriorDepthUsed = 0;

            // ---- exclude rejected wall IDs from depth calculation ----
            HashSet<long> rejectIds = ownership != null && ownership.RejectedWallIds != null
                ? new HashSet<long>(ownership.RejectedWallIds)
                : new HashSet<long>();

            // ---- determine exterior envelope depth ----
            var depthCandidates = new List<double>();
            // Depth candidates are positions along outwardDirection, taken from the midpoint and
            // both endpoints of each non-rejected straight wall.
            CollectExteriorDepthCandidates(chainWalls, stationAxis, outwardDirection, rejectIds, depthCandidates);
            CollectExteriorDepthCandidates(openingWalls, stationAxis, outwardDirection, rejectIds, depthCandidates);

            if (virtualIntervals != null)
            {
                foreach (VirtualExteriorInterval vi in virtualIntervals)
                {
                    if (vi == null)
                        continue;
                    // A virtual interval adds nothing when its ProjectionDistance is at or below
                    // 0.33 or its wall id is rejected. Otherwise it adds the midpoint of
                    // CenterStation and ExclusiveEndStation, but only when it is classified
                    // ExteriorEnvelopeInterval or its ProjectionDistance is at least 0.67.
                    if (vi.ProjectionDistance <= 0.33)
                        continue;
                    if (rejectIds.Contains(vi.WallElementIdLong))
                        continue;
                    if (string.Equals(vi.Classification, "ExteriorEnvelopeInterval", StringComparison.Ordinal)
                        || vi.ProjectionDistance >= 0.67)
                    {
                        depthCandidates.Add((vi.CenterStation + vi.ExclusiveEndStation) * 0.5);
                    }
                }
            }

            // MostExteriorCoordinate joins the candidates whenever ownership is present, so the
            // fallback below runs only when there are no usable walls, no qualifying intervals and
            // no ownership.
            if (ownership != null)
                depthCandidates.Add(ownership.MostExteriorCoordinate);

            if (depthCandidates.Count == 0)
            {
                XYZ sampleDepthPoint;
                // Fallback depth is the box side facing the dominant outward component, sampled at
                // the box centre on the other axis.
                if (Math.Abs(outwardDirection.Y) >= Math.Abs(outwardDirection.X))
                {
                    double d = outwardDirection.Y >= 0 ? maxY : minY;
                    sampleDepthPoint = new XYZ(0.5 * (minX + maxX), d, 0);
                }
                else
                {
                    double d = outwardDirection.X >= 0 ? maxX : minX;
                    sampleDepthPoint = new XYZ(d, 0.5 * (minY + maxY), 0);
                }
                depthCandidates.Add(sampleDepthPoint.DotProduct(outwardDirection));
            }

            // The largest candidate is the point furthest outward, and adding clearance moves the
            // line beyond it. For example, outward (-1,0,0) and a wall at x = 10 give candidates
            // of -10, so lineStation is -9.75 and the line sits at x = 9.75, 0.25 ft west of the
            // wall.
            exteriorDepthUsed = depthCandidates.Max();
            double lineStation = exteriorDepthUsed + baseClearanceFt;

            // ---- station span covering openings and ownership stations ----
            double s0 = Math.Min(startStation, endStation);
            // Ordering the two stations here lets callers pass them either way round.
            double s1 = Math.Max(startStation, endStation);

            // Expand span covering non-rejected opening walls
            ExpandStationRangeForBaseLineCoverage(openingWalls, stationAxis, rejectIds, ref s0, ref s1);

            // These are the same ownership stations as in TryBuildWestExteriorBaseLineAuto, but
            // here MostInteriorStation and MostLeftStation are merged without the ordering check.
            if (ownership != null)
            {
                s0 = Math.Min(s0, ownership.PositiveWallNormalLength);
                s1 = Math.Max(s1, ownership.NegativeWallNormalLength);
                s0 = Math.Min(s0, ownership.MostInteriorStation);
                s1 = Math.Max(s1, ownership.MostLeftStation);
                if (ownership.CommittedDimensionCoordinate != 0)
                    s1 = Math.Max(s1, ownership.CommittedDimensionCoordinate);
            }

            // The same 100 mm floor as in the caller, applied to the widened span.
            if (s1 - s0 < 0.32808398950131235) // 100 mm
            {
                failureReasonDetailed = "mathematical station span shorter than 100 mm";
                return null;
            }

            // ---- build p0 and p1 directly from station values ----
            XYZ p0 = Flatten(stationAxis * s0 + outwardDirection * lineStation);
            // Each endpoint is stationAxis * s plus outwardDirection * lineStation, flattened;
            // this reproduces the stations and depth exactly when the two directions are unit
            // length and perpendicular.
            XYZ p1 = Flatten(stationAxis * s1 + outwardDirection * lineStation);

            // Restore plan elevation
            p0 = new XYZ(p0.X, p0.Y, planElevation);
            // Z is set to planElevation after flattening, so the line lies at the plan's level.
            p1 = new XYZ(p1.X, p1.Y, planElevation);

            // ---- validations ----
            if (p0.DistanceTo(p1) < 0.32808398950131235)
            {
                failureReasonDetailed = "p1/p2 distance shorter than 100 mm";
                return null;
            }

            XYZ lineDirection = (p1 - p0).Normalize();
            // The absolute dot product accepts either orientation of the line against the
            // flattened station axis, and the value is logged below.
            double dot = Math.Abs(lineDirection.DotProduct(Flatten(stationAxis).Normalize()));

            if (dot < ParallelDotMin)
            {
                failureReasonDetailed = "base line direction not aligned with stationAxis (dot=" + dot.ToString("F4") + ")";
                return null;
            }

            Line result = Line.CreateBound(p0, p1);

            // ---- log ----
            bool ownershipStartInRange = ownership == null ||
                (ownership.PositiveWallNormalLength >= s0 - 1e-6 && ownership.PositiveWallNormalLength <= s1 + 1e-6);
            // Both range checks use a 1e-6 ft tolerance, count as satisfied when there is no
            // ownership, and only feed the log.
            bool ownershipEndInRange = ownership == null ||
                (ownership.NegativeWallNormalLength >= s0 - 1e-6 && ownership.NegativeWallNormalLength <= s1 + 1e-6);

            if (log != null)
            {
                // StationRangeCoveredBy reports whether the opening walls' lowest and highest
                // stations fall inside the final span.
                log.AppendLine("lineLengthMm=" + FtToMm(result.Length).ToString());
                log.AppendLine("directionDotStationAxis=" + dot.ToString("F4"));
                log.AppendLine("openingStartInsideLineRange=" + (StationRangeCoveredBy(openingWalls, stationAxis, s0, s1, true) ? "yes" : "no"));
                log.AppendLine("openingEndInsideLineRange=" + (StationRangeCoveredBy(openingWalls, stationAxis, s0, s1, false) ? "yes" : "no"));
                log.AppendLine("gw11StartInsideLineRange=" + (ownershipStartInRange ? "yes" : "no"));
                log.AppendLine("gw11EndInsideLineRange=" + (ownershipEndInRange ? "yes" : "no"));
                log.AppendLine("baseLineOutsideEnvelope=yes");
                log.AppendLine("stationStartMm=" + FtToMm(s0).ToString());
                log.AppendLine("stationEndMm=" + FtToMm(s1).ToString());
                log.AppendLine("exteriorDepthMm=" + FtToMm(exteriorDepthUsed).ToString());
                log.AppendLine("clearanceMm=" + FtToMm(baseClearanceFt).ToString());
            }

            return result;
        }

        static void CollectExteriorDepthCandidates(
            IList<Wall> walls,
            XYZ stationAxis,
            XYZ outwardDirection,
            HashSet<long> rejectIds,
            List<double> depthCandidates)
        {
            // Adds three candidates per non-rejected straight wall so the later Max picks the most
            // outward endpoint; the midpoint is an average and can never exceed both endpoints.
            if (walls == null || depthCandidates == null)
                return;

            foreach (Wall w in walls)
            {
                if (w == null)
                    continue;

                if (rejectIds != null && rejectIds.Contains(GalroLiaElementIdCompat.GetValue(w.Id)))
                    continue;

                LocationCurve lc = w.Location as LocationCurve;
                if (lc == null || lc.Curve == null)
                    continue;

                Line line = lc.Curve as Line;
                if (line == null)
                    continue;

                XYZ p0 = Flatten(line.GetEndPoint(0));
                XYZ p1 = Flatten(line.GetEndPoint(1));

                depthCandidates.Add(((p0 + p1) * 0.5).DotProduct(outwardDirection));
                depthCandidates.Add(p0.DotProduct(outwardDirection));
                depthCandidates.Add(p1.DotProduct(outwardDirection));
            }
        }

        static void ExpandStationRangeForBaseLineCoverage(
            IList<Wall> walls,
            XYZ stationAxis,
            HashSet<long> rejectIds,
            ref double s0, ref double s1)
        {
            // Same widening as ExpandStationRangeFromWalls, except that walls whose id is in
            // rejectIds are skipped.
            if (walls == null)
                return;

            foreach (Wall w in walls)
            {
                if (w == null)
                    continue;

                if (rejectIds != null && rejectIds.Contains(GalroLiaElementIdCompat.GetValue(w.Id)))
                    continue;

                LocationCurve lc = w.Location as LocationCurve;
                if (lc == null || lc.Curve == null)
                    continue;

                Line line = lc.Curve as Line;
                if (line == null)
                    continue;

                XYZ p0 = Flatten(line.GetEndPoint(0));
                XYZ p1 = Flatten(line.GetEndPoint(1));

                double a = p0.DotProduct(stationAxis);
                double c = p1.DotProduct(stationAxis);

                s0 = Math.Min(s0, Math.Min(a, c));
                s1 = Math.Max(s1, Math.Max(a, c));
            }
        }

        static bool StationRangeCoveredBy(IList<Wall> walls, XYZ stationAxis, double lineS0, double lineS1, bool checkMin)
        {
            // Finds the minimum station (when checkMin is true) or the maximum station over all
            // straight walls, and tests whether it lies in [lineS0, lineS1] within 1e-6 ft.
            double range = checkMin ? double.MaxValue : double.MinValue;
            bool found = false;

            if (walls == null)
                return true;

            foreach (Wall w in walls)
            {
                if (w == null)
                    continue;

                LocationCurve lc = w.Location as LocationCurve;
                if (lc == null || lc.Curve == null)
                    continue;

                Line line = lc.Curve as Line;
                if (line == null)
                    continue;

                XYZ p0 = Flatten(line.GetEndPoint(0));
                XYZ p1 = Flatten(line.GetEndPoint(1));

                double a = p0.DotProduct(stationAxis);
                double c = p1.DotProduct(stationAxis);

                found = true;

                if (checkMin)
                    range = Math.Min(range, Math.Min(a, c));
                else
                    range = Math.Max(range, Math.Max(a, c));
            }

            // A null list, or one with no straight walls, counts as covered, so the log reads yes.
            if (!found)
                return true;

            if (range >= lineS0 - 1e-6 && range <= lineS1 + 1e-6)
                return true;

            return false;
        }
    }
}
