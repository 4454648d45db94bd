/*
 * Works out which walls and openings on one side of a plan show in a straight-on view along an
 * outward direction, and checks whether a placed opening dimension ends on the planned exterior
 * corner of each opening run. The façade pass collects straight walls into a lookup with station
 * ranges along the station axis, Depth values and parallel/perpendicular flags. It then samples
 * each parallel wall against deeper parallel walls to get visible intervals, derives a closing
 * station range, and evaluates every curtain wall and wall insert as an opening. The audit pass
 * projects the dimension's references onto the same station axis and compares them with each run's
 * planned corner. Both passes append key=value blocks to a shared StringBuilder, and the façade
 * pass fills one OpeningVisibilityClassification in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// For each run that has openings, finds the planned exterior corner among the references
        /// of the dimension whose id sideResult holds, and writes one audit block per run. An empty
        /// run list gets a single passing block instead. Nothing is returned; log is the only
        /// output.
        /// </summary>
        private static void LogActualOpeningRunEndExteriorCornerAuditAuto(Document doc, string sideName, XYZ stationAxis, FullStackDimensionCommandV5.SideDimensionResultV5 sideResult, List<OpeningBearingRunAuto> bearingRuns, List<PlannedExteriorEdgeAuto> plannedEdges, StringBuilder log)
        {
            // The method writes to log and nothing else, so without a log there is no work to do.
            if (log == null)
            {
                return;
            }

            // When the id is missing or invalid this stays null and actualRefs stays empty, so
            // every run with a planned corner reports "not found".
            Dimension actualDimension = null;
            if (doc != null && sideResult != null && sideResult.OpeningDimensionId != null && sideResult.OpeningDimensionId != ElementId.InvalidElementId)
            {
                actualDimension = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;
            }

            // One tolerance drives three bands. A reference on the planned element matches if
            // within 2× of the planned station, counts as the exterior face within 1×, and counts
            // as an interior face between 1× and 20×. Example at 0.05 ft: match ≤0.1, exterior
            // ≤0.05, interior 0.05–1.0.
            double openingWidthTolFt = (double)OpeningWidthTolFt;

            // Each tuple holds the reference, its station along stationAxis, and its position in
            // Dimension.References.
            List<Tuple<Reference, double, int>> actualRefs = new List<Tuple<Reference, double, int>>();
            // This flag is never reset. Once any pair sets it, every run audited afterwards fails
            // and reports the wall-thickness reason.
            bool wallThicknessPairRemainingBroad = false;

            if (actualDimension != null && actualDimension.References != null && stationAxis != null)
            {
                // idx also advances past null references, so Item3 stays equal to the reference's
                // position in the dimension.
                int idx = 0;
                foreach (Reference r in actualDimension.References)
                {
                    if (r == null)
                    {
                        idx++;
                        continue;
                    }
                    XYZ q;
                    // A reference whose point cannot be resolved still goes into the list, with
                    // station 0.0.
                    double station = 0.0;
                    if (TryGetReferenceStationPointAuto(doc, r, out q) && q != null)
                    {
                        // Flattening to plan and taking the dot product with the axis gives the
                        // signed distance along the façade.
                        station = Flatten(q).DotProduct(stationAxis);
                    }
                    actualRefs.Add(Tuple.Create(r, station, idx));
                    idx++;
                }
            }

            // Only neighbours in reference order are compared. Two references on the same wall
            // whose station gap equals the wall type's width within WallThicknessMatchTolFt mean
            // the dimension measures across both faces of that wall. Example: width 0.656 ft with
            // stations 10.0 and 10.656 gives a gap of 0.656, so the flag is set.
            for (int i = 0; i < actualRefs.Count - 1; i++)
            {
                Reference r0 = actualRefs[i].Item1;
                Reference r1 = actualRefs[i + 1].Item1;
                if (r0 == null || r1 == null || r0.ElementId == null || r1.ElementId == null)
                {
                    continue;
                }
                // Element ids are compared as long values obtained through GetValue.
                if (RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r0.ElementId) != RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r1.ElementId))
                {
                    continue;
                }
                Wall wall = doc.GetElement(r0.ElementId) as Wall;
                if (wall == null)
                {
                    continue;
                }
                double wt = 0.0;
                // A width that cannot be read is taken as 0, and the pair is then skipped.
                try { wt = wall.WallType.Width; } catch { wt = 0.0; }
                if (wt <= 1e-9)
                {
                    continue;
                }
                double gap = Math.Abs(actualRefs[i + 1].Item2 - actualRefs[i].Item2);
                if (Math.Abs(gap - wt) <= WallThicknessMatchTolFt)
                {
                    wallThicknessPairRemainingBroad = true;
                }
            }

            // A null list is replaced by an empty one, so the Count check below still writes the
            // "no runs" block.
            if (bearingRuns == null)
            {
                bearingRuns = new List<OpeningBearingRunAuto>();
            }

            foreach (OpeningBearingRunAuto run in bearingRuns)
            {
                // Runs with no openings produce no block. If every run is skipped this way, no run
                // block is written at all, because the later check looks at the list count.
                if (run == null || run.OpeningCount <= 0)
                {
                    continue;
                }
                string plannedStable = run.ExteriorCornerStableRepresentation ?? string.Empty;
                long plannedElementId = run.ExteriorCornerElementId;
                double plannedStation = run.ExteriorCornerStation;

                bool actualFound = false;
                int actualIndex = -1;
                long actualElementId = 0L;
                string actualStable = string.Empty;
                double actualStation = 0.0;
                bool actualIsExteriorFace = false;
                bool actualIsInteriorFace = false;

                // The first matching reference wins. A reference matches when its stable string is
                // ordinally identical to the planned one, or when it is on the planned element id
                // and within twice the opening tolerance of the planned station. Example at 0.05
                // ft: planned 20.0, reference on the same wall at 20.08 matches by id and station.
                for (int i = 0; i < actualRefs.Count; i++)
                {
                    Reference r = actualRefs[i].Item1;
                    if (r == null)
                    {
                        continue;
                    }
                    string stable = StableRefAuto(doc, r);
                    bool sameStable = !string.IsNullOrEmpty(plannedStable) && string.Equals(stable, plannedStable, StringComparison.Ordinal);
                    bool sameIdStation = plannedElementId != 0L &&
                        r.ElementId != null &&
                        RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId) == plannedElementId &&
                        Math.Abs(actualRefs[i].Item2 - plannedStation) <= openingWidthTolFt * 2.0;

                    if (!sameStable && !sameIdStation)
                    {
                        continue;
                    }

                    actualFound = true;
                    actualIndex = actualRefs[i].Item3;
                    actualElementId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId);
                    actualStable = stable;
                    actualStation = actualRefs[i].Item2;
                    // Continuing the example: the gap of 0.08 exceeds 0.05, so the reference is
                    // not the exterior face. It falls between 0.05 and 1.0, so it is marked as an
                    // interior face. A stable-string match always counts as exterior.
                    actualIsExteriorFace = sameStable || (Math.Abs(actualStation - plannedStation) <= openingWidthTolFt);
                    actualIsInteriorFace = !actualIsExteriorFace && (Math.Abs(actualStation - plannedStation) > openingWidthTolFt && Math.Abs(actualStation - plannedStation) < openingWidthTolFt * 20.0);
                    break;
                }

                // A second scan looks at other references on the planned element whose stable
                // string differs from the planned one. If such a reference sits one wall width
                // from the planned station, both faces of the wall are still dimensioned.
                if (actualFound && plannedElementId != 0L)
                {
                    for (int i = 0; i < actualRefs.Count; i++)
                    {
                        Reference r = actualRefs[i].Item1;
                        if (r == null || r.ElementId == null || RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId) != plannedElementId)
                        {
                            continue;
                        }
                        string stable = StableRefAuto(doc, r);
                        if (string.Equals(stable, plannedStable, StringComparison.Ordinal))
                        {
                            continue;
                        }
                        double gap = Math.Abs(actualRefs[i].Item2 - plannedStation);
                        Wall w = doc.GetElement(r.ElementId) as Wall;
                        double wt2 = 0.0;
                        if (w != null)
                        {
                            try { wt2 = w.WallType.Width; } catch { wt2 = 0.0; }
                        }
                        if (wt2 > 1e-9 && Math.Abs(gap - wt2) <= WallThicknessMatchTolFt)
                        {
                            wallThicknessPairRemainingBroad = true;
                            // Here the interior flag becomes true only when this reference's
                            // stable string equals the matched one and that string differs from
                            // the planned one; otherwise it is cleared.
                            actualIsInteriorFace = string.Equals(StableRefAuto(doc, r), actualStable, StringComparison.Ordinal) && !string.Equals(actualStable, plannedStable, StringComparison.Ordinal);
                        }
                    }
                }

                // The distance from the last opening's end to the planned corner is logged only
                // and takes no part in the pass test.
                double endOffset = Math.Abs(run.ExteriorCornerStation - run.LastOpeningEndStation);
                // The audit passes only with a planned corner present, a match found on its
                // exterior face, no interior-face flag and no wall-thickness pair.
                bool passed = actualFound && run.ExteriorCornerReference != null && !string.IsNullOrEmpty(plannedStable) && actualIsExteriorFace && !actualIsInteriorFace && !wallThicknessPairRemainingBroad;

                List<string> failureReasons = new List<string>();
                if (run.ExteriorCornerReference == null || string.IsNullOrEmpty(plannedStable)) failureReasons.Add("planned exterior corner missing");
                if (!actualFound) failureReasons.Add("planned exterior corner not found in Dimension.References");
                if (actualIsInteriorFace) failureReasons.Add("actual reference is an inside face");
                if (wallThicknessPairRemainingBroad) failureReasons.Add("wall-thickness pair remaining in opening dimension");
                // A reference matched by element id and station but carrying a different stable
                // string fails the audit even when it lies inside the exterior band.
                if (actualFound && !string.IsNullOrEmpty(plannedStable) && !string.Equals(actualStable, plannedStable, StringComparison.Ordinal))
                {
                    failureReasons.Add("actual reference differs from planned physical exterior face");
                    passed = false;
                }

                log.AppendLine();
                log.AppendLine("ACTUAL OPENING RUN-END EXTERIOR CORNER AUDIT");
                log.AppendLine("--------------------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("runIndex=" + run.RunIndex.ToString());
                // The last entry in OpeningIds is reported as the run's last opening.
                log.AppendLine("lastOpeningId=" + (run.OpeningIds != null && run.OpeningIds.Count > 0 ? run.OpeningIds[run.OpeningIds.Count - 1].ToString() : "n/a"));
                // Stations are held in feet and written in millimetres through FtToMm.
                log.AppendLine("lastOpeningEndStationMm=" + FtToMm(run.LastOpeningEndStation).ToString());
                log.AppendLine("plannedExteriorCornerElementId=" + plannedElementId.ToString());
                log.AppendLine("plannedExteriorCornerStableRepresentation=" + plannedStable);
                log.AppendLine("plannedExteriorCornerStationMm=" + FtToMm(plannedStation).ToString());
                log.AppendLine("actualReferenceFound=" + (actualFound ? "yes" : "no"));
                log.AppendLine("actualReferenceIndex=" + actualIndex.ToString());
                log.AppendLine("actualElementId=" + actualElementId.ToString());
                log.AppendLine("actualStableRepresentation=" + actualStable);
                log.AppendLine("actualStationMm=" + FtToMm(actualStation).ToString());
                log.AppendLine("actualIsExteriorFace=" + (actualIsExteriorFace ? "yes" : "no"));
                log.AppendLine("actualIsInteriorFace=" + (actualIsInteriorFace ? "yes" : "no"));
                log.AppendLine("wallThicknessPairRemaining=" + (wallThicknessPairRemainingBroad ? "yes" : "no"));
                log.AppendLine("endOffsetMm=" + FtToMm(endOffset).ToString());
                log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
                // All reasons collected for the run are joined with " | " into one line.
                log.AppendLine("failureReason=" + (failureReasons.Count > 0 ? string.Join(" | ", failureReasons) : string.Empty));
            }

            // A side without runs still gets an audit entry, marked passed, with a note explaining
            // why.
            if (bearingRuns.Count == 0)
            {
                log.AppendLine();
                log.AppendLine("ACTUAL OPENING RUN-END EXTERIOR CORNER AUDIT");
                log.AppendLine("--------------------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("runIndex=n/a");
                log.AppendLine("actualReferenceFound=no");
                log.AppendLine("auditPassed=yes");
                log.AppendLine("failureReason=");
                log.AppendLine("note=no opening-bearing runs on this side");
            }

            // plannedEdges is used only here: its non-null entries are counted once, after all the
            // run blocks.
            if (plannedEdges != null)
            {
                int plannedRunEnds = plannedEdges.Count(pr => pr != null);
                log.AppendLine("plannedExteriorRunEndCornerCount=" + plannedRunEnds.ToString());
            }
        }

        /// <summary>
        /// Classifies walls on one side as visible, partly visible, hidden, connector or not
        /// projected, then evaluates openings on the parallel walls. Parallel walls are split into
        /// visible station intervals, and fully or partly visible intervals go into
        /// VisibleSegments. Perpendicular walls contribute only their ids, and only when they
        /// belong to a traversal list. The visible segments give the closing station range. Opening
        /// evaluation runs last and writes into the same result.
        /// </summary>
        private static OpeningVisibilityClassification AnalyzeOrthographicFacadeVisibilityAuto(Document doc, ViewPlan plan, string sideName, XYZ stationAxis, XYZ outwardDirection, IList<Wall> traversalChainWalls, IList<Wall> traversalOpeningWalls, StringBuilder log)
        {
            OpeningVisibilityClassification result = new OpeningVisibilityClassification();
            result.SideName = sideName ?? string.Empty;
            result.StationAxis = stationAxis;
            result.FacadeProjectionDirection = outwardDirection;
            // Projection and view direction are both the outward direction; opening evaluation
            // uses the projection direction and falls back to the view direction.
            result.FacadeViewDirection = outwardDirection;
            // With missing inputs the result carries only the side name and directions, and
            // nothing is logged.
            if (doc == null || plan == null || stationAxis == null || outwardDirection == null)
            {
                return result;
            }

            List<FacadeWallInfo> allWalls = CollectStraightWallsAuto(doc, plan);
            result.TotalEligibleWallCount = allWalls.Count;
            // The lookup items supply the station range, Depth and IsParallel/IsPerpendicular
            // flags that every later step reads.
            List<WallExteriorEdgeLookupItem> lookup = BuildFacadeWallLookup(allWalls, stationAxis, outwardDirection);
            // Ids from both traversal lists share one set. It decides which perpendicular
            // connectors count as visible, which segments are preferred for the closing range, and
            // each segment's role.
            HashSet<long> traversalWallIds = new HashSet<long>();
            if (traversalChainWalls != null)
            {
                foreach (Wall w in traversalChainWalls)
                {
                    if (w != null)
                    {
                        traversalWallIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(w.Id));
                    }
                }
            }
            if (traversalOpeningWalls != null)
            {
                foreach (Wall w in traversalOpeningWalls)
                {
                    if (w != null)
                    {
                        traversalWallIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(w.Id));
                    }
                }
            }

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("FACADE VISIBILITY ANALYSIS");
                log.AppendLine("--------------------------");
                log.AppendLine("side=" + result.SideName);
                log.AppendLine("facadeViewDirection=" + FormatXyz(result.FacadeViewDirection));
                log.AppendLine("stationAxis=" + FormatXyz(stationAxis));
                log.AppendLine("candidateWallCount=" + result.TotalEligibleWallCount.ToString());
            }

            // idx numbers the logged candidates; a parallel wall split into several intervals
            // takes one number per interval.
            int idx = 0;
            foreach (WallExteriorEdgeLookupItem wall in lookup)
            {
                if (wall == null || wall.WallInfo == null)
                {
                    continue;
                }

                bool isParallel = wall.IsParallel;
                bool isPerpendicular = wall.IsPerpendicular;

                // A wall that is neither parallel nor perpendicular is logged as not projected and
                // adds nothing to the result.
                if (!isParallel && !isPerpendicular)
                {
                    LogWallVisibilityCandidate(log, wall, ++idx, false, FacadeVisibilityCategoryAuto.FacadeNotProjected, wall.StationStart, wall.StationEnd, wall.StationStart, wall.StationEnd, 0.0, null, false, "not parallel to façade projection");
                    continue;
                }

                // Perpendicular walls never produce segments. Their id joins VisibleWallIds only
                // when the wall is on a traversal list.
                if (isPerpendicular)
                {
                    LogWallVisibilityCandidate(log, wall, ++idx, false,
                        FacadeVisibilityCategoryAuto.PerpendicularConnector,
                        wall.StationStart, wall.StationEnd, wall.StationStart, wall.StationEnd, 0.0,
                        null, false, "perpendicular return/connector — traversal only");
                    if (traversalWallIds.Contains(wall.WallId))
                    {
                        result.VisibleWallIds.Add(wall.WallId);
                    }
                    continue;
                }

                List<FacadeVisibilitySegmentAuto> intervals = BuildVisibleIntervalsForParallelWall(
                    wall, lookup, stationAxis, outwardDirection);
                // No intervals means the wall is fully covered or shorter than
                // OrthoVisibilityTolFt. It is logged as hidden only when a deeper overlapping
                // parallel wall can be named, otherwise as unresolved. Either way nothing is added
                // to the result.
                if (intervals.Count == 0)
                {
                    List<long> occludingIds;
                    string reason;
                    if (TryExplainFullWallOcclusion(
                            wall, lookup, outwardDirection, out occludingIds, out reason) && occludingIds != null && occludingIds.Count > 0)
                    {
                        LogWallVisibilityCandidate(log, wall, ++idx, true,
                            FacadeVisibilityCategoryAuto.HiddenByNearerFacade,
                            wall.StationStart, wall.StationEnd, wall.StationStart, wall.StationEnd,
                            Math.Max(0.0, Math.Abs(wall.StationEnd - wall.StationStart)),
                            occludingIds, false, reason);
                    }
                    else
                    {
                        LogWallVisibilityCandidate(log, wall, ++idx, true,
                            FacadeVisibilityCategoryAuto.VisibilityUnresolved,
                            wall.StationStart, wall.StationEnd, wall.StationStart, wall.StationEnd,
                            0.0, occludingIds, false,
                            "VisibilityUnresolved — no nearer occluder identified for claimed full hide");
                    }
                    continue;
                }

                // Both FullyVisible and VisibleInterval count as visible. The logged hidden length
                // is the wall length minus the interval length; for example, a 10 ft wall with a 6
                // ft interval logs 4 ft hidden.
                foreach (FacadeVisibilitySegmentAuto interval in intervals)
                {
                    idx++;
                    bool fullyVisible = interval.Category == FacadeVisibilityCategoryAuto.FullyVisible ||
                                        interval.Category == FacadeVisibilityCategoryAuto.VisibleInterval;
                    if (fullyVisible)
                    {
                        result.VisibleSegments.Add(interval);
                        result.VisibleWallIds.Add(interval.WallId);
                    }
                    LogWallVisibilityCandidate(log, wall, idx, true,
                        interval.Category,
                        interval.StationStart, interval.StationEnd,
                        interval.StationStart, interval.StationEnd,
                        Math.Max(0.0, Math.Abs(wall.StationEnd - wall.StationStart) - Math.Abs(interval.StationEnd - interval.StationStart)),
                        interval.OccludingWallIds,
                        fullyVisible,
                        fullyVisible ? "visible façade-parallel interval" : "hidden façade-parallel interval");
                }
            }

            // The closing range prefers fully visible segments of traversal walls. If there are
            // none, it falls back to every visible segment, including partial intervals and walls
            // outside the traversal set.
            List<FacadeVisibilitySegmentAuto> orthogonalCloseWalls = result.VisibleSegments.Where(s => s.Category == FacadeVisibilityCategoryAuto.FullyVisible && traversalWallIds.Contains(s.WallId)).ToList();
            if (orthogonalCloseWalls.Count == 0)
            {
                orthogonalCloseWalls = result.VisibleSegments;
            }
            if (orthogonalCloseWalls.Count > 0)
            {
                // The closing range spans from the smallest StationMin to the largest StationMax.
                // For example, segments 0–8 and 12–20 give 0–20. With no visible segments both
                // values are left untouched.
                result.ClosingStationStart = orthogonalCloseWalls.Min(s => s.StationMin);
                result.ClosingStationEnd = orthogonalCloseWalls.Max(s => s.StationMax);
            }

            // Role and usage flags are assigned inside this logging block, so they are set only
            // when a log is supplied.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("VISIBLE FACADE SEGMENTS");
                log.AppendLine("-----------------------");
                int segIdx = 0;
                foreach (FacadeVisibilitySegmentAuto segment in result.VisibleSegments.OrderBy(s => s.StationMin))
                {
                    segIdx++;
                    segment.Role = ClassifyVisibleSegmentRole(segment, traversalWallIds);
                    segment.UsedForWallChain = true;
                    // Only fully visible segments are marked for the opening chain; partial
                    // intervals still serve the wall chain and the overall dimension.
                    segment.UsedForOpeningChain = segment.Category == FacadeVisibilityCategoryAuto.FullyVisible;
                    segment.UsedForOverallDimension = true;
                    log.AppendLine("index=" + segIdx.ToString());
                    log.AppendLine("sourceWallId=" + segment.WallId.ToString());
                    log.AppendLine("startStationMm=" + FtToMm(Math.Min(segment.StationStart, segment.StationEnd)).ToString());
                    log.AppendLine("endStationMm=" + FtToMm(Math.Max(segment.StationStart, segment.StationEnd)).ToString());
                    log.AppendLine("depthMm=" + FtToMm(segment.Depth).ToString());
                    log.AppendLine("role=" + segment.Role);
                    log.AppendLine("usedByWallChain=" + (segment.UsedForWallChain ? "yes" : "no"));
                    log.AppendLine("usedByOpeningChain=" + (segment.UsedForOpeningChain ? "yes" : "no"));
                    log.AppendLine("usedByOverall=" + (segment.UsedForOverallDimension ? "yes" : "no"));
                }
            }

            // This runs after the segments are final and uses the same lookup, adding its findings
            // to the same result.
            AnalyzeOpeningVisibilityAuto(doc, plan, lookup, stationAxis, result, log);

            return result;
        }

        /// <summary>
        /// The role depends only on whether the segment's wall is in the traversal id set; a null
        /// segment returns "unknown".
        /// </summary>
        private static string ClassifyVisibleSegmentRole(FacadeVisibilitySegmentAuto segment, HashSet<long> traversalIds)
        {
            if (segment == null)
            {
                return "unknown";
            }
            if (traversalIds != null && traversalIds.Contains(segment.WallId))
            {
                return "envelope-or-courtyard-visible";
            }
            return "visible-parallel";
        }

        /// <summary>
        /// Samples 25 evenly spaced stations (24 steps) across the wall, marks each one visible
        /// unless a deeper parallel wall covers it, and merges consecutive visible samples into
        /// intervals. Interval ends snap to sample positions, so the resolution is length/24.
        /// Example: for a 0–12 ft wall, samples fall every 0.5 ft. If samples 0–8 are visible and
        /// 9–24 hidden, the result is one interval from 0 to 4 ft, categorised as VisibleInterval.
        /// </summary>
        private static List<FacadeVisibilitySegmentAuto> BuildVisibleIntervalsForParallelWall(WallExteriorEdgeLookupItem wall, List<WallExteriorEdgeLookupItem> lookup, XYZ stationAxis, XYZ outwardDirection)
        {
            List<FacadeVisibilitySegmentAuto> intervals = new List<FacadeVisibilitySegmentAuto>();
            double min = Math.Min(wall.StationStart, wall.StationEnd);
            double max = Math.Max(wall.StationStart, wall.StationEnd);
            // A wall shorter than the tolerance returns no intervals; the caller then reports it
            // as hidden or unresolved.
            if (max - min < (double)OrthoVisibilityTolFt)
            {
                return intervals;
            }

            const int subSamples = 24;
            bool[] visible = new bool[subSamples + 1];
            List<long>[] occluders = new List<long>[subSamples + 1];
            for (int i = 0; i <= subSamples; i++)
            {
                double station = min + ((max - min) * (i / (double)subSamples));
                List<long> occIds;
                visible[i] = !IsStationOccludedByNearerParallelWall(wall, station, lookup, outwardDirection, out occIds);
                occluders[i] = occIds ?? new List<long>();
            }

            // runStart is -1 while no visible run is open. A run closes on the first hidden
            // sample, excluding it, or at the last sample, which it includes if that sample is
            // visible.
            int runStart = -1;
            for (int i = 0; i <= subSamples; i++)
            {
                if (visible[i] && runStart < 0)
                {
                    runStart = i;
                }
                if (!visible[i] || i == subSamples)
                {
                    if (runStart >= 0)
                    {
                        int runEndInclusive = visible[i] && i == subSamples ? i : i - 1;
                        if (runEndInclusive >= runStart)
                        {
                            double intervalMin = min + ((max - min) * (runStart / (double)subSamples));
                            double intervalMax = min + ((max - min) * (runEndInclusive / (double)subSamples));
                            // Runs shorter than the tolerance are dropped. A single isolated
                            // visible sample has zero length and is therefore always dropped.
                            if (intervalMax - intervalMin >= (double)OrthoVisibilityTolFt)
                            {
                                HashSet<long> occSet = new HashSet<long>();
                                // Occluders are gathered from one sample beyond each end of the
                                // run, because those neighbouring hidden samples hold the walls
                                // that bound the interval.
                                int occFrom = Math.Max(0, runStart - 1);
                                int occTo = Math.Min(subSamples, runEndInclusive + 1);
                                for (int o = occFrom; o <= occTo; o++)
                                {
                                    if (occluders[o] != null)
                                    {
                                        foreach (long id in occluders[o])
                                        {
                                            occSet.Add(id);
                                        }
                                    }
                                }
                                double wallLength = max - min;
                                // An interval within one tolerance of the full wall length counts
                                // as FullyVisible; anything shorter is a partial VisibleInterval.
                                FacadeVisibilityCategoryAuto cat =
                                    (intervalMax - intervalMin) >= wallLength - (double)OrthoVisibilityTolFt
                                        ? FacadeVisibilityCategoryAuto.FullyVisible
                                        : FacadeVisibilityCategoryAuto.VisibleInterval;
                                intervals.Add(new FacadeVisibilitySegmentAuto
                                {
                                    WallId = wall.WallId,
                                    SourceWall = wall.WallInfo != null ? wall.WallInfo.Wall : null,
                                    StationStart = intervalMin,
                                    StationEnd = intervalMax,
                                    WallStationMin = min,
                                    WallStationMax = max,
                                    StationMin = intervalMin,
                                    StationMax = intervalMax,
                                    Depth = wall.Depth,
                                    Category = cat,
                                    OccludingWallIds = occSet.ToList()
                                });
                            }
                        }
                        runStart = -1;
                    }
                }
            }

            // A single interval reaching both wall ends within tolerance is forced to
            // FullyVisible.
            if (intervals.Count == 1 &&
                Math.Abs(intervals[0].StationStart - min) <= (double)OrthoVisibilityTolFt &&
                Math.Abs(intervals[0].StationEnd - max) <= (double)OrthoVisibilityTolFt)
            {
                intervals[0].Category = FacadeVisibilityCategoryAuto.FullyVisible;
            }

            return intervals;
        }

        /// <summary>
        /// Gathers occluders for a wall that produced no visible interval. It combines walls found
        /// by 13 evenly spaced probes with every parallel wall that is deeper by more than the
        /// depth tolerance and overlaps in station. It returns false when none are found. The
        /// reason names the deepest overlapping wall and the largest overlap length.
        /// </summary>
        private static bool TryExplainFullWallOcclusion(WallExteriorEdgeLookupItem wall, List<WallExteriorEdgeLookupItem> lookup, XYZ outwardDirection, out List<long> occludingIds, out string reason)
        {
            occludingIds = new List<long>();
            reason = string.Empty;
            if (wall == null || lookup == null)
            {
                return false;
            }

            double min = Math.Min(wall.StationStart, wall.StationEnd);
            double max = Math.Max(wall.StationStart, wall.StationEnd);
            HashSet<long> ids = new HashSet<long>();
            double nearerDepth = double.MinValue;
            long nearerId = 0;
            double overlapLength = 0.0;

            const int probes = 12;
            for (int i = 0; i <= probes; i++)
            {
                double station = min + ((max - min) * (i / (double)probes));
                List<long> local;
                if (IsStationOccludedByNearerParallelWall(wall, station, lookup, outwardDirection, out local))
                {
                    if (local != null)
                    {
                        foreach (long id in local)
                        {
                            ids.Add(id);
                        }
                    }
                }
            }

            foreach (WallExteriorEdgeLookupItem other in lookup)
            {
                if (other == null || other.WallId == wall.WallId || !other.IsParallel)
                {
                    continue;
                }
                // Another wall counts as in front only when its Depth exceeds this wall's by more
                // than OrthoOcclusionDepthTolFt.
                if (other.Depth <= wall.Depth + (double)OrthoOcclusionDepthTolFt)
                {
                    continue;
                }
                double ovMin = Math.Min(other.StationStart, other.StationEnd);
                double ovMax = Math.Max(other.StationStart, other.StationEnd);
                // Overlap is the shared length of the two station ranges; touching or disjoint
                // ranges give ≤0 and are skipped. Example: wall 0–10 and other 8–15 overlap by 2.
                double overlap = Math.Min(max, ovMax) - Math.Max(min, ovMin);
                if (overlap <= 0)
                {
                    continue;
                }
                overlapLength = Math.Max(overlapLength, overlap);
                if (other.Depth > nearerDepth)
                {
                    nearerDepth = other.Depth;
                    nearerId = other.WallId;
                }
                ids.Add(other.WallId);
            }

            occludingIds = ids.ToList();
            if (occludingIds.Count == 0)
            {
                return false;
            }

            reason = "fully occluded by nearer façade geometry; occludingWallId=" + nearerId.ToString()
                + "; nearerDepthMm=" + FtToMm(nearerDepth).ToString()
                + "; hiddenDepthMm=" + FtToMm(wall.Depth).ToString()
                + "; overlapLengthMm=" + FtToMm(overlapLength).ToString()
                + "; viewDirection=outward";
            return true;
        }

        /// <summary>
        /// A station is covered when another parallel wall's station range, widened by
        /// OrthoVisibilityTolFt on each side, contains it and that wall is deeper by more than the
        /// depth tolerance. All such walls are returned, not just the first one found.
        /// </summary>
        private static bool IsStationOccludedByNearerParallelWall(WallExteriorEdgeLookupItem wall, double station, List<WallExteriorEdgeLookupItem> lookup, XYZ outwardDirection, out List<long> occludingIds)
        {
            occludingIds = new List<long>();
            if (wall == null || lookup == null)
            {
                return false;
            }

            double depth = wall.Depth;
            foreach (WallExteriorEdgeLookupItem other in lookup)
            {
                if (other == null || other.WallId == wall.WallId || !other.IsParallel)
                {
                    continue;
                }
                double omin = Math.Min(other.StationStart, other.StationEnd);
                double omax = Math.Max(other.StationStart, other.StationEnd);
                // The widening lets coverage reach slightly past a wall's ends. Example: with a
                // range of 5–10 and a tolerance of 0.03, station 10.02 is still covered.
                if (station < omin - (double)OrthoVisibilityTolFt || station > omax + (double)OrthoVisibilityTolFt)
                {
                    continue;
                }
                if (other.Depth <= depth + (double)OrthoOcclusionDepthTolFt)
                {
                    continue;
                }
                occludingIds.Add(other.WallId);
            }

            return occludingIds.Count > 0;
        }

        /// <summary>
        /// Visits parallel walls only. A curtain wall is evaluated as one opening spanning the
        /// whole wall, using the wall id as the opening id. Other walls have each insert's station
        /// range, clipped to the host, evaluated separately. Walls whose inserts cannot be read are
        /// skipped.
        /// </summary>
        private static void AnalyzeOpeningVisibilityAuto(Document doc, ViewPlan plan, List<WallExteriorEdgeLookupItem> lookup, XYZ stationAxis, OpeningVisibilityClassification result, StringBuilder log)
        {
            if (doc == null || plan == null || result == null || stationAxis == null)
            {
                return;
            }

            foreach (WallExteriorEdgeLookupItem host in lookup)
            {
                if (host == null || host.WallInfo == null || host.WallInfo.Wall == null || !host.IsParallel)
                {
                    continue;
                }

                Wall wall = host.WallInfo.Wall;
                bool isCurtain = false;
                try
                {
                    // A wall type whose Kind cannot be read is treated as not curtain.
                    isCurtain = wall.WallType != null && wall.WallType.Kind == WallKind.Curtain;
                }
                catch
                {
                    isCurtain = false;
                }

                if (isCurtain)
                {
                    EvaluateOneOpeningVisibility(doc, host.WallId, host.WallId, "CurtainWall",
                        Math.Min(host.StationStart, host.StationEnd), Math.Max(host.StationStart, host.StationEnd),
                        host.Depth, lookup, result.FacadeProjectionDirection ?? result.FacadeViewDirection, result, log);
                    continue;
                }

                IList<ElementId> inserts = null;
                try
                {
                    // The flags request rectangular openings, shadows, embedded walls and shared
                    // embedded inserts.
                    inserts = wall.FindInserts(true, true, true, true);
                }
                catch
                {
                    inserts = null;
                }

                if (inserts == null)
                {
                    continue;
                }

                foreach (ElementId insertId in inserts)
                {
                    if (insertId == null || insertId == ElementId.InvalidElementId)
                    {
                        continue;
                    }
                    Element insert = doc.GetElement(insertId);
                    if (insert == null)
                    {
                        continue;
                    }

                    // The label defaults to "Insert". Two category values switch it to "Door" or
                    // "Window", and any failure reading the category keeps the default.
                    string insertType = "Insert";
                    try
                    {
                        if (insert.Category != null)
                        {
                            long catVal = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(insert.Category.Id);
                            if (catVal == -2000023L)
                            {
                                insertType = "Door";
                            }
                            else if (catVal == -2000014L)
                            {
                                insertType = "Window";
                            }
                        }
                    }
                    catch
                    {
                    }

                    double start;
                    double end;
                    // Inserts with no usable station range on the host are left out of the
                    // classification.
                    if (!TryGetInsertStationRangeAuto(insert, host, stationAxis, out start, out end))
                    {
                        continue;
                    }

                    EvaluateOneOpeningVisibility(doc,
                        RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(insertId),
                        host.WallId,
                        insertType,
                        start, end,
                        host.Depth, lookup, result.FacadeProjectionDirection ?? result.FacadeViewDirection, result, log);
                }
            }
        }

        /// <summary>
        /// Computes an insert's station range along the axis, clipped to its host wall's range. If
        /// the clipped range is narrower than half the tolerance, it is rebuilt as ±tolerance
        /// around its centre, or around the host midpoint when that centre lies outside the host,
        /// then clipped again.
        /// </summary>
        private static bool TryGetInsertStationRangeAuto(Element insert, WallExteriorEdgeLookupItem host, XYZ stationAxis, out double start, out double end)
        {
            start = 0.0;
            end = 0.0;
            if (insert == null || host == null || stationAxis == null)
            {
                return false;
            }

            double hostMin = Math.Min(host.StationStart, host.StationEnd);
            double hostMax = Math.Max(host.StationStart, host.StationEnd);

            BoundingBoxXYZ bb = null;
            try
            {
                // Passing a null view returns the element's model bounding box.
                bb = insert.get_BoundingBox(null);
            }
            catch
            {
                bb = null;
            }

            double minS = double.MaxValue;
            double maxS = double.MinValue;
            if (bb != null)
            {
                // Z is zeroed and all four plan corners are projected, so the range holds even
                // when the station axis is not aligned with X or Y.
                XYZ[] corners = new XYZ[]
                {
                    new XYZ(bb.Min.X, bb.Min.Y, 0.0),
                    new XYZ(bb.Min.X, bb.Max.Y, 0.0),
                    new XYZ(bb.Max.X, bb.Min.Y, 0.0),
                    new XYZ(bb.Max.X, bb.Max.Y, 0.0)
                };
                foreach (XYZ c in corners)
                {
                    double s = Flatten(c).DotProduct(stationAxis);
                    minS = Math.Min(minS, s);
                    maxS = Math.Max(maxS, s);
                }
            }
            else
            {
                // Without a bounding box the insert's location point is widened by one tolerance
                // on each side to form a small range.
                LocationPoint lp = insert.Location as LocationPoint;
                if (lp == null || lp.Point == null)
                {
                    return false;
                }
                double s = Flatten(lp.Point).DotProduct(stationAxis);
                minS = s - (double)OrthoVisibilityTolFt;
                maxS = s + (double)OrthoVisibilityTolFt;
            }

            start = Math.Max(hostMin, minS);
            end = Math.Min(hostMax, maxS);
            // Example: host 0–10, insert 12–13 clips to start 12 and end 10. The centre, 11, lies
            // outside the host, so the range becomes host midpoint 5 ± tolerance.
            if (end - start < (double)OrthoVisibilityTolFt * 0.5)
            {
                double center = 0.5 * (start + end);
                if (center < hostMin || center > hostMax)
                {
                    center = 0.5 * (hostMin + hostMax);
                }
                start = center - (double)OrthoVisibilityTolFt;
                end = center + (double)OrthoVisibilityTolFt;
                start = Math.Max(hostMin, start);
                end = Math.Min(hostMax, end);
            }

            // After the rebuild, this fails only when the host range is narrower than the rebuilt
            // span allows.
            return end > start;
        }
    }
}
