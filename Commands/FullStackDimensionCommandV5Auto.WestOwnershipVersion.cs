/*
 * Works out which walls form the west exterior envelope around the curtain opening
 * WestTargetCurtainOpeningId, and edits the caller's dimension wall lists to match. Walls
 * connected to that opening are gathered from the resolved side-wall lookup, and each is cut into
 * virtual pieces where it crosses the others. Each piece is scored by how many sample points face
 * outward and is labelled as exterior envelope or interior continuation. A junction point and its
 * branches then pick the exterior path. The shared WestEnvelopeOwnershipDiagnostic records every
 * decision, and the method removes walls from chainWalls and adds walls to chainWalls and
 * openingWalls in place.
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
        /// <summary>
        /// West GW11 envelope: explicit Interior Continuation vs Exterior Envelope classification,
        /// junction on the exterior path(s), and virtual-interval chain for graph tracing.
        /// </summary>
        private static WestEnvelopeOwnershipDiagnostic DiagnoseAndApplyWestEnvelopeOwnershipV5(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            List<ResolvedSideWall> lookup,
            StringBuilder log)
        {
            // The diagnostic is returned on every path, including the early failure exits, so
            // callers always get the flags and the log values.
            var d = new WestEnvelopeOwnershipDiagnostic();
            if (log == null) log = new StringBuilder();
            // The opening is found by its fixed id in the lookup. Without it there is no station
            // span or depth to measure against, so the method stops with the failure flag set.
            var gw11 = lookup.FirstOrDefault(c => c.WallId == WestTargetCurtainOpeningId);
            d.Gw11WallId = WestTargetCurtainOpeningId;
            if (gw11 == null)
            {
                d.WestEnvelopeBranchFixFailed = true;
                log.AppendLine();
                log.AppendLine("WEST ENVELOPE JUNCTION");
                log.AppendLine("----------------------");
                log.AppendLine("gw11WallId=" + WestTargetCurtainOpeningId);
                log.AppendLine("ownershipStatus=gw11-not-found");
                log.AppendLine("westEnvelopeBranchFixFailed=yes");
                return d;
            }

            // The opening's station span is normalised so GiStart is never greater than GiEnd,
            // whichever end is interior. Its depth is the reference for all later depth
            // tolerances.
            d.GiStart = Math.Min(gw11.InteriorStation, gw11.ExteriorStation);
            d.GiEnd = Math.Max(gw11.InteriorStation, gw11.ExteriorStation);
            d.GiDepth = gw11.Depth;

            // The known host wall id is tried first. FindBestGw11HostWall is only a fallback, and
            // when both fail the opening itself stands in as GiWallId.
            var selectedGw = lookup.FirstOrDefault(c => c.WallId == WestKnownGw11HostWallId);
            if (selectedGw == null)
                selectedGw = FindBestGw11HostWall(gw11, lookup);
            d.GiWallId = selectedGw != null ? selectedGw.WallId : gw11.WallId;

            // The seed set holds the opening, its known host, the chosen host and every non-null
            // wall already in the chain and opening lists, compared by numeric id value.
            var executionRelevantWallIds = new HashSet<long> { WestTargetCurtainOpeningId, WestKnownGw11HostWallId, d.GiWallId };
            foreach (var w in chainWalls)
            {
                if (w != null) executionRelevantWallIds.Add(GalroLiaElementIdCompat.GetValue(w.Id));
            }
            foreach (var w in openingWalls)
            {
                if (w != null) executionRelevantWallIds.Add(GalroLiaElementIdCompat.GetValue(w.Id));
            }

            // Keeps one lookup entry per wall id, the first in lookup order. Ids in the seed set
            // that have no lookup entry are left out.
            var relevant = lookup.Where(c => executionRelevantWallIds.Contains(c.WallId))
                .GroupBy(c => c.WallId)
                .Select(g => g.First())
                .ToList();

            // Fixed-point growth: each pass adds lookup walls that touch an already relevant wall
            // and look like part of the west envelope. Passes repeat until one adds nothing. A
            // wall is added at most once because its id goes into the set, so the loop ends when
            // the lookup runs out of candidates.
            var more = true;
            while (more)
            {
                more = false;
                // The snapshot copy lets walls be appended to relevant while it is being walked.
                // Walls added in this pass are visited in the next pass.
                foreach (var wall in relevant.ToList())
                {
                    foreach (var other in lookup)
                    {
                        if (other == null) continue;
                        if (executionRelevantWallIds.Contains(other.WallId)) continue;
                        // Touching means the curves cross, within the 2% end extension of the
                        // intersection test, or the nearest endpoints are within
                        // NorthConnectTolFt.
                        if (!TryFindWallCurveIntersectionXy(wall, other, out _) && MinEndpointDistance(wall, other) > NorthConnectTolFt) continue;
                        // A touching wall joins if its depth is close to the opening's depth, or
                        // if its station span overlaps the opening's span widened by 5 feet on
                        // each side.
                        if (Math.Abs(other.Depth - d.GiDepth) <= 3.9370078740157477 ||
                            StationsOverlap(other.InteriorStation, other.ExteriorStation, d.GiStart - 5.0, d.GiEnd + 5.0, NorthConnectTolFt))
                        {
                            executionRelevantWallIds.Add(other.WallId);
                            relevant.Add(other);
                            more = true;
                        }
                    }
                }
            }

            var virtualIntervals = new List<WestVirtualInterval>();
            foreach (var wall in relevant)
            {
                // Each relevant wall is split only at crossings with other relevant walls. The
                // growth loop must therefore finish first, or later walls would create no cuts.
                var localVirtual = BuildWestVirtualIntervalsForWall(
                    wall,
                    relevant,
                    lookup,
                    stationAxis,
                    outwardDirection,
                    d.GiStart,
                    d.GiEnd,
                    d.GiDepth);
                // Set when any wall was cut into two or more pieces. It is logged as
                // continuousWallWasVirtuallySplit.
                if (localVirtual.Count > 1) d.MultipleVirtualIntervalsPerWall = true;
                virtualIntervals.AddRange(localVirtual);
                d.PerWallVirtualIntervals.AddRange(localVirtual);
                // The wall's best envelope piece has the highest exposure score. Ties go to a
                // piece overlapping the opening, because true sorts above false in descending
                // order. Its station range is stored per wall and may be overwritten below for the
                // chosen exterior wall.
                var envelopeCandidate = localVirtual
                    .Where(v => v.IsExteriorEnvelopeCandidate)
                    .OrderByDescending(v => v.OutwardExposureScore)
                    .ThenByDescending(v => v.OverlapsGw11Envelope)
                    .FirstOrDefault();
                if (envelopeCandidate != null)
                    d.PerWallTerminalParameterRange[wall.WallId] = Tuple.Create(Math.Min(envelopeCandidate.StartStation, envelopeCandidate.EndStation), Math.Max(envelopeCandidate.StartStation, envelopeCandidate.EndStation));
                foreach (var intv in localVirtual)
                {
                    // A wall is marked as interior continuation if any one of its pieces got that
                    // label, even when other pieces of the same wall are exterior. The opening is
                    // never marked here.
                    if (intv == null || !string.Equals(intv.ClassificationLabel, "InteriorContinuation", StringComparison.Ordinal)) continue;
                    if (wall.WallId != WestTargetCurtainOpeningId) d.ExplicitInteriorContinuationWallIds.Add(wall.WallId);
                }
            }

            XYZ junction;
            // The junction search gets every virtual piece and the shared diagnostic. It starts
            // from the host wall, or from the opening if no host was found.
            if (!TryLocateWestGw11Junction(selectedGw ?? gw11, gw11, relevant, virtualIntervals, stationAxis, outwardDirection, d, out junction))
            {
                // If no junction is found, the opening endpoint whose station is nearest GiEnd is
                // used. A tie goes to PointB.
                junction = Math.Abs(gw11.PointB.DotProduct(stationAxis) - d.GiEnd) <= Math.Abs(gw11.PointA.DotProduct(stationAxis) - d.GiEnd) ? gw11.PointB : gw11.PointA;
            }
            d.JunctionPoint = Flatten(junction);
            d.JunctionStation = d.JunctionPoint.DotProduct(stationAxis);
            d.JunctionDepth = d.JunctionPoint.DotProduct(outwardDirection);

            // Branches are built from the flattened junction, so junction station and depth must
            // be set before this call.
            var branches = BuildWestJunctionBranches(d.JunctionPoint, virtualIntervals, stationAxis, outwardDirection, d);
            var bestExteriorBranch = SelectWestExteriorBranch(branches, d);

            log.AppendLine();
            log.AppendLine("WEST ENVELOPE JUNCTION");
            log.AppendLine("----------------------");
            log.AppendLine("junctionPoint=" + FormatXyz(d.JunctionPoint));
            log.AppendLine("junctionStationMm=" + FtToMm(d.JunctionStation));
            log.AppendLine("junctionDepthMm=" + FtToMm(d.JunctionDepth));
            log.AppendLine("gw11WallId=" + gw11.WallId);
            log.AppendLine("continuousWallWasVirtuallySplit=" + (d.MultipleVirtualIntervalsPerWall ? "yes" : "no"));
            var branchIndex = 0;
            foreach (var br in branches)
            {
                branchIndex++;
                // The branch returned by the selector is matched again by wall id and both
                // endpoints within 1e-6. The flag is then set on that branch in the list.
                var selected = bestExteriorBranch != null && br.WallId == bestExteriorBranch.WallId &&
                               br.StartPoint != null && bestExteriorBranch.StartPoint != null &&
                               br.StartPoint.DistanceTo(bestExteriorBranch.StartPoint) < 1e-6 &&
                               br.EndPoint.DistanceTo(bestExteriorBranch.EndPoint) < 1e-6;
                br.SelectedAsExteriorPath = selected;
                log.AppendLine("branchIndex=" + branchIndex);
                log.AppendLine("wallId=" + br.WallId);
                log.AppendLine("virtualIntervalStart=" + FormatXyz(br.StartPoint));
                log.AppendLine("virtualIntervalEnd=" + FormatXyz(br.EndPoint));
                log.AppendLine("directionFromJunction=" + FormatXyz(br.Direction));
                log.AppendLine("stationStartMm=" + FtToMm(Math.Min(br.StartStation, br.EndStation)));
                log.AppendLine("stationEndMm=" + FtToMm(Math.Max(br.StartStation, br.EndStation)));
                log.AppendLine("depthStartMm=" + FtToMm(br.StartDepth));
                log.AppendLine("depthEndMm=" + FtToMm(br.EndDepth));
                log.AppendLine("lengthMm=" + br.Length.ToString("0"));
                log.AppendLine("outwardExposureSamples=" + br.ExposedSampleCount + "/" + br.TotalSampleCount);
                log.AppendLine("outwardExposureScore=" + br.OutwardExposureScore.ToString("0.000"));
                log.AppendLine("classification=" + (br.ClassificationLabel ?? string.Empty));
                log.AppendLine("reason=" + (br.ClassificationReason ?? string.Empty));
                log.AppendLine("selectedAsExteriorPath=" + (selected ? "yes" : "no"));
                // Branch classification can add more interior-continuation ids beyond the
                // per-piece pass above. Oversized-summation ids are recorded only for exterior
                // envelope branches.
                if (br.IsInteriorContinuationBranch) d.ExplicitInteriorContinuationWallIds.Add(br.WallId);
                if (br.DependentOnOversizedSummation && br.IsExteriorEnvelopeBranch)
                    d.SegmentsDependentOnOversizedSummationIds.Add(br.WallId);
            }

            // Without an exterior branch nothing is removed from or added to the wall lists, and
            // the log gets n/a placeholders.
            if (bestExteriorBranch == null)
            {
                d.WestEnvelopeBranchFixFailed = true;
                log.AppendLine("selectedExteriorBranchWallId=n/a");
                log.AppendLine("selectedExteriorIntervalStartMm=n/a");
                log.AppendLine("selectedExteriorIntervalEndMm=n/a");
                log.AppendLine("ignoredInteriorContinuationWallId=n/a");
                log.AppendLine("finalWestTerminalWallId=n/a");
                log.AppendLine("finalWestTerminalStationMm=n/a");
                log.AppendLine("westEnvelopeBranchFixFailed=yes");
                return d;
            }

            d.SelectedExteriorBranchWallId = bestExteriorBranch.WallId;
            d.ExteriorIntervalStart = Math.Min(bestExteriorBranch.StartStation, bestExteriorBranch.EndStation);
            d.ExteriorIntervalEnd = Math.Max(bestExteriorBranch.StartStation, bestExteriorBranch.EndStation);
            // The exterior interval is widened to always contain the opening's span. For example,
            // a branch spanning 10 to 20 ft with the opening at 18 to 25 ft gives 10 to 25 ft.
            d.ExteriorIntervalStart = Math.Min(d.ExteriorIntervalStart, d.GiStart);
            d.ExteriorIntervalEnd = Math.Max(d.ExteriorIntervalEnd, d.GiEnd);
            // The branch wall and the host wall both take the widened range, replacing any range
            // stored by the per-wall pass.
            d.PerWallTerminalParameterRange[bestExteriorBranch.WallId] = Tuple.Create(d.ExteriorIntervalStart, d.ExteriorIntervalEnd);
            if (d.GiWallId > 0)
                d.PerWallTerminalParameterRange[d.GiWallId] = Tuple.Create(d.ExteriorIntervalStart, d.ExteriorIntervalEnd);

            var exteriorVirtual = branches
                .Where(b => string.Equals(b.ClassificationLabel, "ExteriorEnvelopeInterval", StringComparison.Ordinal))
                .OrderByDescending(b => b.OutwardExposureScore)
                .FirstOrDefault();
            if (exteriorVirtual != null)
            {
                d.SelectedExteriorWallId = exteriorVirtual.WallId;
                // The exterior wall's id is kept out of the interior-continuation set, so the
                // chain pass below does not remove it on that ground.
                d.ExplicitInteriorContinuationWallIds.Remove(exteriorVirtual.WallId);
            }
            else if (d.GiWallId > 0 && d.ExplicitInteriorContinuationWallIds.Contains(d.GiWallId))
            {
                // Used when no branch is labelled exterior but the host wall was marked as
                // interior continuation. The id stays in that set, so the log line below reports
                // it as ignored.
                d.SelectedExteriorWallId = d.GiWallId;
            }

            var removedIds = new List<long>();
            // The list is walked backwards so RemoveAt does not shift entries that are not yet
            // visited.
            for (var ri = chainWalls.Count - 1; ri >= 0; ri--)
            {
                var w = chainWalls[ri];
                if (w == null) continue;
                var id = GalroLiaElementIdCompat.GetValue(w.Id);
                // Interior-continuation walls and the host wall leave the chain. A wall that
                // depends on oversized summation is kept unless it is the host wall.
                var remove = d.ExplicitInteriorContinuationWallIds.Contains(id) || id == d.GiWallId;
                if (d.SegmentsDependentOnOversizedSummationIds.Contains(id) && id != d.GiWallId)
                    remove = false;
                if (remove)
                {
                    chainWalls.RemoveAt(ri);
                    removedIds.Add(id);
                }
            }

            // The opening and its host are added to the opening walls if they are not there
            // already. Presence is checked by element id.
            EnsureWallInList(openingWalls, gw11.Wall != null ? gw11.Wall.Wall : null);
            if (selectedGw != null && selectedGw.Wall != null)
                EnsureWallInList(openingWalls, selectedGw.Wall.Wall);

            // The terminal is the exterior branch with the widest station coverage; ties go to the
            // larger far station. If no branch is labelled exterior, any branch is used.
            var maxExteriorBranch = branches
                .Where(b => string.Equals(b.ClassificationLabel, "ExteriorEnvelopeInterval", StringComparison.Ordinal))
                .OrderByDescending(b => b.BranchStationCoverage)
                .ThenByDescending(b => Math.Max(b.StartStation, b.EndStation))
                .FirstOrDefault();
            if (maxExteriorBranch == null)
            {
                maxExteriorBranch = branches
                    .Where(b => b != null)
                    .OrderByDescending(b => b.BranchStationCoverage)
                    .FirstOrDefault();
            }
            if (maxExteriorBranch != null && maxExteriorBranch.Wall != null)
            {
                d.FinalWestTerminalWallId = maxExteriorBranch.WallId;
                d.FinalWestTerminalStation = Math.Max(maxExteriorBranch.StartStation, maxExteriorBranch.EndStation);
                if (maxExteriorBranch.DependentOnOversizedSummation)
                {
                    // A terminal that depends on oversized summation is put back into the chain
                    // even if the removal pass took it out.
                    EnsureWallInList(chainWalls, maxExteriorBranch.Wall);
                    d.SegmentsDependentOnOversizedSummationIds.Add(maxExteriorBranch.WallId);
                }
            }
            else
            {
                // Last fallback: the lookup entry for the host wall whose depth is nearest the
                // opening's. Its wall is always put back into the chain and marked as dependent on
                // oversized summation.
                var maxGw = lookup
                    .Where(c => c.WallId == d.GiWallId)
                    .OrderBy(c => Math.Abs(c.Depth - d.GiDepth))
                    .FirstOrDefault();
                if (maxGw != null && maxGw.Wall != null && maxGw.Wall.Wall != null)
                {
                    d.FinalWestTerminalWallId = maxGw.WallId;
                    d.FinalWestTerminalStation = Math.Max(maxGw.InteriorStation, maxGw.ExteriorStation);
                    EnsureWallInList(chainWalls, maxGw.Wall.Wall);
                    d.SegmentsDependentOnOversizedSummationIds.Add(maxGw.WallId);
                }
            }

            log.AppendLine("selectedExteriorBranchWallId=" + d.SelectedExteriorBranchWallId);
            log.AppendLine("selectedExteriorIntervalStartMm=" + FtToMm(d.ExteriorIntervalStart));
            log.AppendLine("selectedExteriorIntervalEndMm=" + FtToMm(d.ExteriorIntervalEnd));
            // An id is printed only when the selected exterior wall is still in the
            // interior-continuation set. That happens only through the host-wall case, because the
            // exterior-virtual case removed the id.
            log.AppendLine("ignoredInteriorContinuationWallId=" + (d.SelectedExteriorWallId > 0 && d.ExplicitInteriorContinuationWallIds.Contains(d.SelectedExteriorWallId) ? d.SelectedExteriorWallId.ToString() : "n/a"));
            log.AppendLine("finalWestTerminalWallId=" + (d.FinalWestTerminalWallId > 0 ? d.FinalWestTerminalWallId.ToString() : "n/a"));
            log.AppendLine("finalWestTerminalStationMm=" + (d.FinalWestTerminalWallId > 0 ? FtToMm(d.FinalWestTerminalStation).ToString() : "n/a"));
            log.AppendLine("removedInteriorControllingChainWallIds=" + string.Join(",", removedIds));
            log.AppendLine("westEnvelopeBranchFixFailed=no");
            // Reaching this point counts as success. The flag is written here explicitly instead
            // of relying on its earlier state.
            d.WestEnvelopeBranchFixFailed = false;
            return d;
        }

        /// <summary>
        /// Adds the wall to the list in place unless an entry with the same numeric id is already
        /// there. Null entries in the list are skipped during the check.
        /// </summary>
        private static void EnsureWallInList(IList<Wall> list, Wall wall)
        {
            if (list == null || wall == null) return;
            var id = GalroLiaElementIdCompat.GetValue(wall.Id);
            if (list.Any(w => w != null && GalroLiaElementIdCompat.GetValue(w.Id) == id)) return;
            list.Add(wall);
        }

        /// <summary>
        /// Splits a wall's curve at normalised parameters where it crosses the other relevant
        /// walls. Each resulting piece becomes an interval with stations, depths and an exposure
        /// label.
        /// </summary>
        private static List<WestVirtualInterval> BuildWestVirtualIntervalsForWall(
            ResolvedSideWall wall,
            List<ResolvedSideWall> relevant,
            List<ResolvedSideWall> lookup,
            XYZ stationAxis,
            XYZ outwardDirection,
            double gw11Start,
            double gw11End,
            double gw11Depth)
        {
            var intervals = new List<WestVirtualInterval>();
            if (wall == null || wall.Wall == null || wall.Wall.Curve == null) return intervals;
            var line = wall.Wall.Curve;
            // The cuts always start with both curve ends, so the sorted list spans the whole wall.
            var cuts = new List<double> { 0.0, 1.0 };
            var cutOrder = 0;
            // Records the order in which each cut parameter was found: the ends are 0 and 1, and
            // crossings follow from 2 in discovery order. The exact stored double is the key, so
            // lookups after sorting hit.
            var cutOrderMap = new Dictionary<double, int>();
            cutOrderMap[0.0] = cutOrder++;
            cutOrderMap[1.0] = cutOrder++;
            foreach (var other in relevant)
            {
                XYZ p;
                double param;
                if (other == null || other.WallId == wall.WallId) continue;
                if (!TryFindWallCurveIntersectionXy(wall, other, out p, out param)) continue;
                // Crossings beyond the curve ends are ignored, and values just inside the
                // tolerance are clamped to the range 0 to 1.
                if (param < -1e-6 || param > 1.0 + 1e-6) continue;
                param = Math.Max(0d, Math.Min(1d, param));
                var exists = false;
                foreach (var c in cuts)
                {
                    // A crossing within 1e-4 of an existing cut is treated as the same cut, so
                    // walls meeting at one point add only one split.
                    if (Math.Abs(c - param) <= 1e-4) { exists = true; break; }
                }
                if (exists) continue;
                cuts.Add(param);
                cutOrderMap[param] = cutOrder++;
            }
            // Sorting after collection turns consecutive cuts into adjacent, non-overlapping
            // pieces.
            cuts.Sort();

            for (var i = 0; i < cuts.Count - 1; i++)
            {
                var t0 = cuts[i];
                var t1 = cuts[i + 1];
                if (t1 - t0 < 1e-5) continue;
                var p0 = Flatten(line.Evaluate(t0, true));
                var p1 = Flatten(line.Evaluate(t1, true));
                var iv = new WestVirtualInterval
                {
                    Wall = wall.Wall.Wall,
                    WallId = wall.WallId,
                    StartPoint = p0,
                    EndPoint = p1,
                    StartParameter = t0,
                    EndParameter = t1,
                    StartStation = p0.DotProduct(stationAxis),
                    EndStation = p1.DotProduct(stationAxis),
                    StartDepth = p0.DotProduct(outwardDirection),
                    EndDepth = p1.DotProduct(outwardDirection),
                    IsExterior = wall.IsExterior,
                    IsInterior = wall.IsInterior
                };
                // For example, crossings found at 0.6 and then 0.3 give sorted cuts 0, 0.3, 0.6
                // and 1 with orders 0, 3, 2 and 1. The pieces then carry spans (0,3), (3,2) and
                // (2,1).
                iv.ParameterOrderSpan.Add(cutOrderMap.ContainsKey(t0) ? cutOrderMap[t0] : -1);
                iv.ParameterOrderSpan.Add(cutOrderMap.ContainsKey(t1) ? cutOrderMap[t1] : -1);
                // A piece overlaps the opening envelope only if its stations overlap the opening's
                // span and its mid depth is within SideDepthTolFt of the opening's depth.
                iv.OverlapsGw11Envelope = StationsOverlap(iv.StartStation, iv.EndStation, gw11Start, gw11End, NorthConnectTolFt)
                    && Math.Abs(((iv.StartDepth + iv.EndDepth) * 0.5) - gw11Depth) <= SideDepthTolFt;
                ScoreWestVirtualIntervalExposure(iv, line, lookup, stationAxis, outwardDirection, gw11Depth);
                intervals.Add(iv);
            }

            // This single whole-wall interval takes its ends, stations and depths from the
            // resolved wall, not from evaluating the curve. The opening itself always counts as
            // overlapping.
            if (intervals.Count == 0)
            {
                var fallback = new WestVirtualInterval
                {
                    Wall = wall.Wall.Wall,
                    WallId = wall.WallId,
                    StartPoint = wall.PointA,
                    EndPoint = wall.PointB,
                    StartParameter = 0d,
                    EndParameter = 1d,
                    StartStation = wall.InteriorStation,
                    EndStation = wall.ExteriorStation,
                    StartDepth = wall.InteriorDepth,
                    EndDepth = wall.ExteriorDepth,
                    IsExterior = wall.IsExterior,
                    IsInterior = wall.IsInterior,
                    OverlapsGw11Envelope = wall.WallId == WestTargetCurtainOpeningId || StationsOverlap(wall.InteriorStation, wall.ExteriorStation, gw11Start, gw11End, NorthConnectTolFt)
                };
                ScoreWestVirtualIntervalExposure(fallback, line, lookup, stationAxis, outwardDirection, gw11Depth);
                intervals.Add(fallback);
            }

            return intervals;
        }

        private static void ScoreWestVirtualIntervalExposure(
            WestVirtualInterval iv,
            Line line,
            List<ResolvedSideWall> lookup,
            XYZ stationAxis,
            XYZ outwardDirection,
            double gw11Depth)
        {
            // Samples at 20%, 50% and 80% of the piece, so the score is always 0, 1/3, 2/3 or 1.
            // 2/3 reaches the exterior threshold of 2/3, and 1/3 falls within the interior
            // threshold of 1/3. As a result, Ambiguous is never produced with three samples.
            var ts = new[] { 0.2, 0.5, 0.8 };
            var exposed = 0;
            var total = ts.Length;
            foreach (var t in ts)
            {
                // Sample fractions are taken within the piece's own parameter span and then mapped
                // to whole-curve parameters. A piece from 0.5 to 1.0 is sampled at 0.6, 0.75 and
                // 0.9.
                var tp = iv.StartParameter + (iv.EndParameter - iv.StartParameter) * t;
                var p = Flatten(line.Evaluate(Math.Max(0d, Math.Min(1d, tp)), true));
                var sta = p.DotProduct(stationAxis);
                var dep = p.DotProduct(outwardDirection);
                if (IsWestSampleOutwardlyExposed(p, sta, dep, iv.WallId, lookup, outwardDirection, gw11Depth)) exposed++;
            }

            iv.ExposedSampleCount = exposed;
            iv.TotalSampleCount = total;
            iv.OutwardExposureScore = total > 0 ? (double)exposed / total : 0d;
            // The label depends only on the sample fraction. The interior rule below can still
            // relabel a piece that fell short of the exterior threshold.
            if (iv.OutwardExposureScore >= 2.0 / 3.0)
            {
                iv.ClassificationLabel = "ExteriorEnvelopeInterval";
                iv.ClassificationReason = "outward exposure score >= 0.67";
            }
            else if (iv.OutwardExposureScore <= 1.0 / 3.0)
            {
                iv.ClassificationLabel = "InteriorContinuation";
                iv.ClassificationReason = "outward exposure score <= 0.33";
            }
            else
            {
                iv.ClassificationLabel = "Ambiguous";
                iv.ClassificationReason = "outward exposure between 0.33 and 0.67";
            }

            // A piece whose mid depth lies more than NorthConnectTolFt inward of the opening's
            // depth is forced to interior continuation. Pieces scoring at least 2/3 are left as
            // they are.
            if (((iv.StartDepth + iv.EndDepth) * 0.5) < gw11Depth - NorthConnectTolFt && iv.OutwardExposureScore < 2.0 / 3.0)
            {
                iv.ClassificationLabel = "InteriorContinuation";
                iv.ClassificationReason = "moves materially inward from West envelope depth";
            }
        }

        /// <summary>
        /// A sample counts as exposed only if it is not far inward of the envelope depth, no
        /// exterior wall lies further out over it, and the local station check passes.
        /// </summary>
        private static bool IsWestSampleOutwardlyExposed(
            XYZ samplePoint,
            double station,
            double depth,
            long wallId,
            List<ResolvedSideWall> lookup,
            XYZ outwardDirection,
            double envelopeDepth)
        {
            if (samplePoint == null) return false;
            // Depth grows along outwardDirection. A point more than SideDepthTolFt inward of the
            // envelope is never exposed.
            if (depth < envelopeDepth - SideDepthTolFt) return false;

            foreach (var peer in lookup)
            {
                // Only other walls marked exterior can shadow the sample, and only when the
                // sample's station falls within their station span widened by NorthConnectTolFt.
                if (peer == null || peer.WallId == wallId || !peer.IsExterior) continue;
                var peerMin = Math.Min(peer.InteriorStation, peer.ExteriorStation);
                var peerMax = Math.Max(peer.InteriorStation, peer.ExteriorStation);
                if (station < peerMin - NorthConnectTolFt || station > peerMax + NorthConnectTolFt) continue;
                // A peer shadows the sample only when it lies further out by more than this small
                // margin. Peers at about the same depth are ignored.
                if (peer.Depth <= depth + 0.08202099737532809) continue;
                return false;
            }

            // The local station check runs only after no peer shadowed the sample.
            return IsWestStationLocallyExposed(station, depth, wallId, lookup, envelopeDepth);
        }

        /// <summary>
        /// Overload for callers that need only the crossing point. The parameter on the first wall
        /// is discarded.
        /// </summary>
        private static bool TryFindWallCurveIntersectionXy(ResolvedSideWall a, ResolvedSideWall b, out XYZ point)
        {
            double paramOnA;
            return TryFindWallCurveIntersectionXy(a, b, out point, out paramOnA);
        }

        /// <summary>
        /// Intersects the two wall curves as 2D segments after flattening their endpoints. It
        /// returns the point and its clamped normalised parameter along the first wall.
        /// </summary>
        private static bool TryFindWallCurveIntersectionXy(
            ResolvedSideWall a,
            ResolvedSideWall b,
            out XYZ point,
            out double paramOnA)
        {
            point = null;
            paramOnA = 0d;
            if (a == null || b == null || a.Wall == null || b.Wall == null) return false;
            var wa = a.Wall.Curve;
            var wb = b.Wall.Curve;
            if (wa == null || wb == null) return false;
            // Only the endpoints are used, so each curve is treated as the straight segment
            // between its ends.
            var p1 = Flatten(wa.GetEndPoint(0));
            var p2 = Flatten(wa.GetEndPoint(1));
            var p3 = Flatten(wb.GetEndPoint(0));
            var p4 = Flatten(wb.GetEndPoint(1));
            var d1 = p2 - p1;
            var d2 = p4 - p3;
            // The 2D cross product of the directions is zero for parallel segments. Those cases go
            // to TryClosestApproachInterior instead of dividing.
            var denom = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(denom) < 1e-9)
                return TryClosestApproachInterior(p1, p2, p3, p4, out point, out paramOnA);
            var w = p3 - p1;
            // t is the fraction along the first segment and u the fraction along the second. For
            // example, A from (0,0) to (10,0) and B from (5,-1) to (5,1) give denom 20, t 0.5 and
            // u 0.5, so the point is (5,0).
            var t = (w.X * d2.Y - w.Y * d2.X) / denom;
            var u = (w.X * d1.Y - w.Y * d1.X) / denom;
            // A crossing up to 2% past either end of either segment still counts, so near-miss
            // corners join.
            if (t < -0.02 || t > 1.02 || u < -0.02 || u > 1.02) return false;
            // The parameter is clamped so the reported point always lies on the first segment,
            // even for crossings within the 2% extension.
            paramOnA = Math.Max(0d, Math.Min(1d, t));
            point = Flatten(p1 + d1 * paramOnA);
            return true;
        }
    }
}
