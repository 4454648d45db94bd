/*
 * Turns approved opening edge punches into plan dimension data and writes a text trace of each
 * step. Punches are filtered by approval, facade index, usable references and positive width. They
 * are then either grouped by facade depth into clusters or expanded into start and end stations.
 * The stations are deduplicated by stable reference string and passed as one ReferenceArray to
 * FtNewDimension. Every station is a plan position measured along stationAxis, so Z plays no part
 * in any comparison. FtResetDebugDump overwrites the temp trace file with a header and
 * FtAppendDebugBlock adds to it, so a reset discards any blocks written earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Orders two references by their plan station along stationAxis. It returns false when
        /// either reference is null, has no readable point, or sits within 0.01 of the other along
        /// the axis. For example, if first projects to 3.0 and second to 1.5, left becomes second
        /// and right becomes first.
        /// </summary>
        private static bool FtTryOrderedVerticalEdgeReferences(
            Reference first,
            Reference second,
            XYZ stationAxis,
            out Reference leftReference,
            out Reference rightReference)
        {
            // The out values are cleared first so that every false return leaves both as null.
            leftReference = null;
            rightReference = null;
            if (first == null || second == null) return false;

            XYZ p = FtEdgePlanForStation(first);
            XYZ q = FtEdgePlanForStation(second);
            if (p == null || q == null) return false;

            double sp = p.DotProduct(stationAxis);
            double sq = q.DotProduct(stationAxis);
            // Two edges this close along the axis count as one station and are rejected rather
            // than given an arbitrary order; because of this check, the equal case of the
            // comparison below never runs.
            if (Math.Abs(sq - sp) < 0.01) return false;

            if (sp <= sq)
            {
                leftReference = first;
                rightReference = second;
            }
            else
            {
                leftReference = second;
                rightReference = first;
            }
            return true;
        }

        /// <summary>
        /// Gives the reference's GlobalPoint flattened to Z = 0. Any exception while reading it,
        /// including a null GlobalPoint failing on pt.X, yields null.
        /// </summary>
        private static XYZ FtEdgePlanForStation(Reference reference)
        {
            if (reference == null) return null;
            try
            {
                XYZ pt = reference.GlobalPoint;
                return new XYZ(pt.X, pt.Y, 0);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Groups ready punches by FacadeIndex in ascending order, then walks each group in
        /// StationMm order. A punch joins the current cluster unless it is further than asl from
        /// the previous punch, comes from a different host, and no depth-group wall spans the gap.
        /// The result is ordered by depth index, then by station.
        /// </summary>
        private static List<FtDimensionCluster> FtBuildDimensionClusters(
            List<VirtualOpeningEdgePunch> readyPunches,
            List<DepthGroup> depthGroups,
            List<Wall> orderedWalls,
            XYZ stationAxis)
        {
            List<FtDimensionCluster> clusters = new List<FtDimensionCluster>();
            if (readyPunches == null || readyPunches.Count == 0 || stationAxis == null)
                return clusters;

            // Null punches and negative facade indices are skipped here, so they never reach a
            // cluster.
            Dictionary<int, List<VirtualOpeningEdgePunch>> punchesByDepth =
                new Dictionary<int, List<VirtualOpeningEdgePunch>>();
            foreach (VirtualOpeningEdgePunch p in readyPunches)
            {
                if (p == null || p.FacadeIndex < 0) continue;
                int d = p.FacadeIndex;
                if (!punchesByDepth.ContainsKey(d))
                    punchesByDepth[d] = new List<VirtualOpeningEdgePunch>();
                punchesByDepth[d].Add(p);
            }

            foreach (KeyValuePair<int, List<VirtualOpeningEdgePunch>> entry in
                punchesByDepth.OrderBy(kv => kv.Key))
            {
                int depthIndex = entry.Key;
                List<VirtualOpeningEdgePunch> punches = entry.Value.OrderBy(p => p.StationMm).ToList();
                if (punches.Count == 0) continue;

                DepthGroup depthGroup = null;
                // FacadeIndex is used directly as an index into depthGroups. An index out of range
                // leaves depthGroup null, so the depth falls back to the first punch and wall
                // coverage is always false.
                if (depthGroups != null && depthIndex >= 0 && depthIndex < depthGroups.Count)
                    depthGroup = depthGroups[depthIndex];

                double repDepth = depthGroup != null
                    ? depthGroup.DepthMm
                    : punches[0].DepthMm;

                FtDimensionCluster current = null;
                foreach (VirtualOpeningEdgePunch punch in punches)
                {
                    if (current == null)
                    {
                        current = FtNewCluster(depthIndex, repDepth, punch);
                        continue;
                    }

                    // The gap is measured from the right edge of the last punch added, not from
                    // the cluster's furthest edge. Overlapping punches give a negative gap. For
                    // example, a previous right edge of 1000 and a next left edge of 1600 give a
                    // gap of 600.
                    VirtualOpeningEdgePunch prev = current.Punches[current.Punches.Count - 1];
                    double gap = punch.UWorldLeftMm - prev.UWorldRightMm;
                    bool sameSource = punch.HostElementId == prev.HostElementId;
                    bool wallSegment =
                        FtHasWallCoverage(depthGroup, orderedWalls, stationAxis,
                            prev.UWorldRightMm, punch.UWorldLeftMm);

                    // All three conditions must hold to split. A punch from the same host, or one
                    // bridged by a wall, stays in the cluster however far away it is.
                    if (gap > asl && !sameSource && !wallSegment)
                    {
                        FtFinalizeCluster(current);
                        clusters.Add(current);
                        current = FtNewCluster(depthIndex, repDepth, punch);
                    }
                    else
                    {
                        current.Punches.Add(punch);
                        if (wallSegment || sameSource || gap <= asl)
                            current.ContinuousFacadeCoverage = true;
                    }
                }

                // Flushes the last open cluster of this depth, which the loop never closes itself.
                if (current != null)
                {
                    FtFinalizeCluster(current);
                    clusters.Add(current);
                }
            }

            return clusters;
        }

        /// <summary>
        /// Starts a cluster whose bounds are those of its first punch. Later punches do not update
        /// the bounds until FtFinalizeCluster runs.
        /// </summary>
        private static FtDimensionCluster FtNewCluster(int depthIndex, double repDepthMm, VirtualOpeningEdgePunch first)
        {
            FtDimensionCluster c = new FtDimensionCluster();
            c.DepthGroupIndex = depthIndex;
            c.RepresentativeDepthMm = repDepthMm;
            c.ClusterStartMm = first.UWorldLeftMm;
            c.ClusterEndMm = first.UWorldRightMm;
            c.Punches = new List<VirtualOpeningEdgePunch> { first };
            c.ContinuousFacadeCoverage = true;
            return c;
        }

        /// <summary>
        /// Recomputes the bounds as the lowest left and highest right edge over all punches. For
        /// example, punches [1000,1800], [1500,1700] and [2000,2600] give 1000..2600. An empty or
        /// null punch list leaves the bounds unchanged.
        /// </summary>
        private static void FtFinalizeCluster(FtDimensionCluster c)
        {
            if (c == null || c.Punches == null || c.Punches.Count == 0) return;
            double lo = c.Punches[0].UWorldLeftMm;
            double hi = c.Punches[0].UWorldRightMm;
            for (int i = 1; i < c.Punches.Count; i++)
            {
                VirtualOpeningEdgePunch p = c.Punches[i];
                if (p.UWorldLeftMm < lo) lo = p.UWorldLeftMm;
                if (p.UWorldRightMm > hi) hi = p.UWorldRightMm;
            }
            c.ClusterStartMm = lo;
            c.ClusterEndMm = hi;
        }

        /// <summary>
        /// Tells whether one wall of the depth group spans the segment from segStart to segEnd
        /// along stationAxis, within asw at each end. A missing group or empty WallIds gives false.
        /// A null axis, or a segment no longer than ask (including an inverted one), counts as
        /// covered.
        /// </summary>
        private static bool FtHasWallCoverage(
            DepthGroup depthGroup,
            List<Wall> orderedWalls,
            XYZ stationAxis,
            double segStart,
            double segEnd)
        {
            if (depthGroup == null || depthGroup.WallIds == null || depthGroup.WallIds.Count == 0)
                return false;
            if (stationAxis == null || segEnd <= segStart + ask)
                return true;

            HashSet<long> idSet = new HashSet<long>(depthGroup.WallIds);
            if (orderedWalls == null)
                return false;
            foreach (Wall wall in orderedWalls)
            {
                if (wall == null || wall.Id == null) continue;
                // Walls are matched by the long value of their ElementId against WallIds; walls
                // outside the group or without plan endpoints are skipped.
                if (!idSet.Contains(GalroLiaElementIdCompat.GetValue(wall.Id))) continue;
                if (!TryGetWallCenterlineEndpointsPlan(wall, out XYZ start, out XYZ end))
                    continue;
                // Both endpoints are projected onto stationAxis and ordered, so the wall's drawing
                // direction does not matter. For example, a wall from 5000 to 0 covers a segment
                // from 1800 to 2000.
                double openStart = start.DotProduct(stationAxis);
                double openEnd = end.DotProduct(stationAxis);
                double wlo = Math.Min(openStart, openEnd);
                double whi = Math.Max(openStart, openEnd);
                if (wlo <= segStart + asw
                    && whi >= segEnd - asw)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a bound line parallel to openingsLine that covers the cluster's station range
        /// widened by padMm on each side, at the Z of openingsLine's start. Failures return false
        /// with a message in lineError instead of throwing.
        /// </summary>
        private static bool FtTryMakeOpeningsDirectionLine(
            Line openingsLine,
            XYZ stationAxis,
            double clusterStart,
            double clusterEnd,
            double padMm,
            out Line direction,
            out string lineError)
        {
            direction = null;
            lineError = null;
            if (openingsLine == null || stationAxis == null)
            {
                lineError = "missing openingsLine or stationAxis";
                return false;
            }

            XYZ originalStart = openingsLine.GetEndPoint(0);
            XYZ rawDir = openingsLine.GetEndPoint(1) - originalStart;
            // Direction is flattened before normalising, so a sloped openings line still gives a
            // plan direction; a purely vertical line fails the length check.
            rawDir = new XYZ(rawDir.X, rawDir.Y, 0);
            if (rawDir.GetLength() < 1e-9)
            {
                lineError = "openingsLine has zero length";
                return false;
            }
            XYZ axisDir = rawDir.Normalize();
            XYZ stationDir = FtUnitPlanXYZ(stationAxis);
            if (stationDir == null)
            {
                lineError = "invalid stationAxis";
                return false;
            }
            // Flips the line direction when needed, so that moving along it raises the station and
            // lo maps to the start point.
            if (axisDir.DotProduct(stationDir) < 0)
                axisDir = axisDir.Negate();

            XYZ origin = new XYZ(originalStart.X, originalStart.Y, 0);
            // offset0 is the station of the line's origin. Points are placed at origin + axisDir ×
            // (station − offset0). For example, with offset0 = 10, lo = 12 and hi = 20, the ends
            // lie 2 and 10 along the axis. They hit those stations exactly only when axisDir
            // matches stationDir.
            double offset0 = origin.DotProduct(stationDir);
            // Min and max make the order of clusterStart and clusterEnd irrelevant. For example, 5
            // and 3 with padMm 1 give lo = 2 and hi = 6.
            double lo = Math.Min(clusterStart, clusterEnd) - padMm;
            double hi = Math.Max(clusterStart, clusterEnd) + padMm;
            if (hi - lo < OpeningPunchMinWidthFt)
            {
                lineError = "cluster station span too small";
                return false;
            }

            XYZ startPoint = origin + axisDir * (lo - offset0);
            XYZ endPoint = origin + axisDir * (hi - offset0);
            // Puts the ends back at the original Z, which the plan arithmetic dropped.
            startPoint = new XYZ(startPoint.X, startPoint.Y, originalStart.Z);
            endPoint = new XYZ(endPoint.X, endPoint.Y, originalStart.Z);

            try
            {
                // Exceptions from Line.CreateBound, for example for a line too short for Revit,
                // come back as the error message.
                direction = Line.CreateBound(startPoint, endPoint);
                return direction != null;
            }
            catch (Exception dirEx)
            {
                lineError = dirEx.Message;
                return false;
            }
        }

        /// <summary>
        /// Formats each cluster as key=value lines with its index, depth, station range, punch
        /// count, source ids and coverage flag. An empty list gives a single "(none)".
        /// </summary>
        private static string FtBuildClusterFullStackDump(List<FtDimensionCluster> clusters)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("OPENING DIMENSION CLUSTERS");
            sb.AppendLine("--------------------------");
            if (clusters == null || clusters.Count == 0)
            {
                sb.AppendLine("(none)");
                return sb.ToString();
            }

            for (int ci = 0; ci < clusters.Count; ci++)
            {
                FtDimensionCluster c = clusters[ci];
                sb.AppendLine("clusterIndex=" + ci);
                sb.AppendLine("depthGroupIndex=" + c.DepthGroupIndex);
                sb.AppendLine("representativeDepthMm=" + FtToMmInt(c.RepresentativeDepthMm));
                sb.AppendLine("clusterStartStationMm=" + FtToMmInt(c.ClusterStartMm));
                sb.AppendLine("clusterEndStationMm=" + FtToMmInt(c.ClusterEndMm));
                sb.AppendLine("punchCount=" + (c.Punches != null ? c.Punches.Count : 0));
                sb.Append("punchSourceElementIds=[");
                if (c.Punches != null)
                {
                    for (int ai = 0; ai < c.Punches.Count; ai++)
                    {
                        if (ai > 0) sb.Append(",");
                        sb.Append(c.Punches[ai].SourceElementId);
                    }
                }
                sb.AppendLine("]");
                sb.AppendLine("continuousFacadeCoverage=" + (c.ContinuousFacadeCoverage ? "yes" : "no"));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends one segment for each pair of neighbouring stations in station order. For
        /// example, stations at 100, 400 and 900 give segment 0 from 100 to 400 (length 300) and
        /// segment 1 from 400 to 900 (length 500). Fewer than two stations give "(none)".
        /// </summary>
        private static void FtAppendExpectedStationsDump(
            StringBuilder sb,
            List<FtExpectedStation> stations)
        {
            sb.AppendLine("EXPECTED DIMENSION SEGMENTS");
            sb.AppendLine("----------------------------");
            if (stations == null || stations.Count < 2)
            {
                sb.AppendLine("(none)");
                sb.AppendLine();
                return;
            }

            List<FtExpectedStation> sorted = stations.OrderBy(s => s.StationMm).ToList();
            for (int i = 0; i < sorted.Count - 1; i++)
            {
                FtExpectedStation a = sorted[i];
                FtExpectedStation b = sorted[i + 1];
                sb.AppendLine("segmentIndex=" + i);
                sb.AppendLine("startStationMm=" + FtToMmInt(a.StationMm));
                sb.AppendLine("endStationMm=" + FtToMmInt(b.StationMm));
                sb.AppendLine("lengthMm=" + FtToMmInt(b.StationMm - a.StationMm));
                sb.AppendLine("startSourceElementId=" + a.SourceElementId);
                sb.AppendLine("endSourceElementId=" + b.SourceElementId);
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Keeps punches that are non-null, facade approved, ready, and have a non-negative facade
        /// index and two usable references. The result is sorted by StationMm.
        /// </summary>
        private static List<VirtualOpeningEdgePunch> FtFilterReadyPunches(
            Document doc,
            List<VirtualOpeningEdgePunch> all)
        {
            List<VirtualOpeningEdgePunch> ready = new List<VirtualOpeningEdgePunch>();
            if (all == null) return ready;
            foreach (VirtualOpeningEdgePunch p in all)
            {
                if (p == null) continue;
                if (!p.FacadeApproved || !p.IsReady) continue;
                if (p.FacadeIndex < 0) continue;
                if (!FtIsUsableDimensionReference(doc, p.LeftReference)) continue;
                if (!FtIsUsableDimensionReference(doc, p.RightReference)) continue;
                // Punches whose left station is not strictly below the right one, or whose width is
                // at most OpeningPunchMinWidthFt, are dropped; this also drops a NaN width, since
                // the negated comparison lets it through only when WidthMm is a number above
                // OpeningPunchMinWidthFt.
                if (p.UWorldLeftMm < p.UWorldRightMm
                    && !(p.WidthMm <= OpeningPunchMinWidthFt))
                {
                    ready.Add(p);
                }
            }
            return ready.OrderBy(p => p.StationMm).ToList();
        }

        /// <summary>
        /// Gives two stations per punch: the left edge with LeftReference as "opening-start" and
        /// the right edge with RightReference as "opening-end". Sorting is by station only, so two
        /// punches sharing an edge give two stations at one place, left for
        /// FtSortAndDeduplicateExpectedStations to merge.
        /// </summary>
        private static List<FtExpectedStation> FtBuildExpectedStations(List<VirtualOpeningEdgePunch> readyPunches)
        {
            List<FtExpectedStation> raw = new List<FtExpectedStation>();
            if (readyPunches == null) return raw;

            foreach (VirtualOpeningEdgePunch p in readyPunches)
            {
                if (p == null) continue;
                raw.Add(new FtExpectedStation
                {
                    StationMm = p.UWorldLeftMm,
                    RevitReference = p.LeftReference,
                    SourceElementId = p.SourceElementId,
                    PunchType = p.PunchType,
                    PointRole = "opening-start"
                });
                raw.Add(new FtExpectedStation
                {
                    StationMm = p.UWorldRightMm,
                    RevitReference = p.RightReference,
                    SourceElementId = p.SourceElementId,
                    PunchType = p.PunchType,
                    PointRole = "opening-end"
                });
            }

            return raw.OrderBy(s => s.StationMm).ToList();
        }

        /// <summary>
        /// Keeps only the lowest-station entry for each stable reference string. For example, A at
        /// 100, B at 400 and A at 400 keep A at 100 and B at 400. Entries with a null reference are
        /// dropped. An empty or null key never matches, so such entries are always kept.
        /// </summary>
        private static List<FtExpectedStation> FtSortAndDeduplicateExpectedStations(
            Document doc,
            List<FtExpectedStation> stations)
        {
            List<FtExpectedStation> result = new List<FtExpectedStation>();
            if (stations == null || stations.Count == 0) return result;
            foreach (FtExpectedStation s in stations.OrderBy(x => x.StationMm).ToList())
            {
                if (s == null || s.RevitReference == null) continue;
                string key = FtStableReferenceString(doc, s.RevitReference);
                bool duplicate = false;
                foreach (FtExpectedStation kept in result)
                {
                    // Kept keys are recomputed for each candidate, so the work grows with the
                    // square of the station count.
                    string keptKey = FtStableReferenceString(doc, kept.RevitReference);
                    if (!string.IsNullOrEmpty(key)
                        && !string.IsNullOrEmpty(keptKey)
                        && string.Equals(key, keptKey, StringComparison.Ordinal))
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                    result.Add(s);
            }
            return result;
        }

        /// <summary>
        /// Needs doc, view, line and at least two stations. It builds a ReferenceArray in station
        /// order, skipping null or unusable references. It then calls FtNewDimension only if two or
        /// more usable references remain.
        /// </summary>
        private static bool FtAddExpectedStationDimension(
            Document doc,
            ViewPlan planView,
            Line openingsLine,
            List<FtExpectedStation> stations,
            DimensionType dimType,
            out Dimension dimension,
            out string dimensionError)
        {
            dimension = null;
            dimensionError = null;
            if (doc == null || planView == null || openingsLine == null)
            {
                dimensionError = "missing doc/plan/openingsLine";
                return false;
            }
            if (stations == null || stations.Count < 2)
            {
                dimensionError = "need at least 2 deduplicated opening references";
                return false;
            }

            ReferenceArray dimRefArrayV4 = new ReferenceArray();
            foreach (FtExpectedStation s in stations.OrderBy(x => x.StationMm))
            {
                if (s == null || s.RevitReference == null) continue;
                if (!FtIsUsableDimensionReference(doc, s.RevitReference)) continue;
                dimRefArrayV4.Append(s.RevitReference);
            }

            // Usable references are counted again here because stations that passed the earlier
            // count can still be dropped by the usability check.
            if (dimRefArrayV4.Size < 2)
            {
                dimensionError = "ReferenceArray has fewer than 2 usable references";
                return false;
            }

            try
            {
                dimension = FtNewDimension(doc, planView, openingsLine, dimRefArrayV4, dimType);
                if (dimension == null)
                {
                    dimensionError = "NewDimension returned null";
                    return false;
                }
                return true;
            }
            catch (Exception dimEx)
            {
                dimensionError = dimEx.Message;
                dimension = null;
                return false;
            }
        }

        /// <summary>
        /// Lists every station in station order with its source, punch type, role and stable
        /// reference. Null values print as empty text.
        /// </summary>
        private static string FtBuildExpectedPointsDump(
            Document doc,
            List<FtExpectedStation> stations)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("OPENING DIMENSION POINTS");
            sb.AppendLine("------------------------");
            if (stations == null || stations.Count == 0)
            {
                sb.AppendLine("(none)");
                return sb.ToString();
            }

            List<FtExpectedStation> sorted = stations.OrderBy(s => s.StationMm).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                FtExpectedStation s = sorted[i];
                sb.AppendLine("index=" + i);
                sb.AppendLine("StationMm=" + FtToMmInt(s.StationMm));
                sb.AppendLine("SourceElementId=" + s.SourceElementId);
                sb.AppendLine("PunchType=" + s.PunchType);
                sb.AppendLine("PointRole=" + (s.PointRole ?? string.Empty));
                sb.AppendLine("StableReference=" + (FtStableReferenceString(doc, s.RevitReference) ?? string.Empty));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the summary counts and outcome, then the neighbouring-pair segments in the same
        /// layout as FtAppendExpectedStationsDump. The element id is printed only when the
        /// dimension was created and the id is positive.
        /// </summary>
        private static string FtBuildExpectedStationsDump(
            List<VirtualOpeningEdgePunch> readyPunches,
            List<FtExpectedStation> rawStations,
            List<FtExpectedStation> dedupedStations,
            bool dimensionCreated,
            long dimensionElementId,
            string dimensionError)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("OPENING DIMENSION RESULT");
            sb.AppendLine("------------------------");
            sb.AppendLine("readyPunches=" + (readyPunches != null ? readyPunches.Count : 0));
            sb.AppendLine("rawReferencePoints=" + (rawStations != null ? rawStations.Count : 0));
            sb.AppendLine("deduplicatedReferencePoints=" + (dedupedStations != null ? dedupedStations.Count : 0));
            sb.AppendLine("dimensionCreated=" + (dimensionCreated ? "yes" : "no"));
            sb.AppendLine("dimensionElementId=" + (dimensionCreated && dimensionElementId > 0 ? dimensionElementId.ToString() : "none"));
            sb.AppendLine("failureReason=" + (dimensionError ?? string.Empty));
            sb.AppendLine();

            sb.AppendLine("EXPECTED DIMENSION SEGMENTS");
            sb.AppendLine("----------------------------");
            if (dedupedStations == null || dedupedStations.Count < 2)
            {
                sb.AppendLine("(none)");
            }
            else
            {
                List<FtExpectedStation> sorted = dedupedStations.OrderBy(s => s.StationMm).ToList();
                for (int i = 0; i < sorted.Count - 1; i++)
                {
                    FtExpectedStation a = sorted[i];
                    FtExpectedStation b = sorted[i + 1];
                    sb.AppendLine("segmentIndex=" + i);
                    sb.AppendLine("startStationMm=" + FtToMmInt(a.StationMm));
                    sb.AppendLine("endStationMm=" + FtToMmInt(b.StationMm));
                    sb.AppendLine("lengthMm=" + FtToMmInt(b.StationMm - a.StationMm));
                    sb.AppendLine("startSourceElementId=" + a.SourceElementId);
                    sb.AppendLine("endSourceElementId=" + b.SourceElementId);
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        private static string FtDebugDumpPath()
        {
            // The trace file lives in a subfolder of the current user's temp directory.
            return Path.Combine(Path.GetTempPath(), "RevitAIPlugin", "OpeningPunchesV4.txt");
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the file with a header and a local
        /// timestamp. IO errors are swallowed, so tracing never stops the command.
        /// </summary>
        private static void FtResetDebugDump()
        {
            try
            {
                string path = FtDebugDumpPath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.WriteAllText(path,
                    "Opening Engine V4 — Phase 2D (vertical boundary-edge stations)" + Environment.NewLine +
                    "Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Appends the text and adds a newline if it lacks one, then a blank line as a separator.
        /// For example, both "abc" and "abc" followed by a newline end as "abc" plus two newlines.
        /// Null text writes just the two newlines. IO errors are swallowed.
        /// </summary>
        private static void FtAppendDebugBlock(string text)
        {
            try
            {
                string path = FtDebugDumpPath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.AppendAllText(path, text ?? string.Empty);
                if (text == null || !text.EndsWith(Environment.NewLine))
                    File.AppendAllText(path, Environment.NewLine);
                File.AppendAllText(path, Environment.NewLine);
            }
            catch { }
        }
    }
}
