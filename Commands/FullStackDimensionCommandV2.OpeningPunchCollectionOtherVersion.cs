/*
 * Gathers the opening punches on the walls selected for one facade side and decides which of them
 * can be seen from that side. It then tries in two passes to attach exact dimension references to
 * the visible ones and writes a sectioned text log of the outcome. CollectOpeningPunches drives
 * the flow. It first groups the same walls by outward depth with BuildDepthGroups. Each wall then
 * goes to the curtain-wall collector or the hosted-opening collector, which fill one shared punch
 * list and one shared rejection list, and visibility and reference resolution run over every
 * punch. TryFindDepthGroup matches a depth and station span to the closest of those groups within
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Returns every punch found, including blocked ones, which are marked invisible rather
        /// than removed. The out parameter logLines receives the whole report, starting with the
        /// depth-group section. The out parameter depthGroups is never null: an empty list stands
        /// in when BuildDepthGroups yields null. The walls passed as allWalls are not read by this
        /// method.
        /// </summary>
        private static List<OpeningPunch> CollectOpeningPunches(
            Document doc,
            ViewPlan plan,
            List<Wall> selectedWalls,
            List<Wall> allWalls,
            XYZ outward,
            XYZ stationAxis,
            int side,
            double sideStartMm,
            double sideEndMm,
            out string logLines,
            out List<DepthGroup> depthGroups)
        {
            StringBuilder log = new StringBuilder();
            // The collectors append to punches and rejected. A rejection can be recorded more than
            // once for the same element, and the duplicates are removed only when the REJECTED
            // PUNCHES section is written.
            List<OpeningPunch> punches = new List<OpeningPunch>();
            List<RejectedPunch> rejected = new List<RejectedPunch>();
            // This static set of curtain boundary mullion pairs is emptied on every call. Pairs
            // recorded while collecting one side are therefore not seen when the next side is
            // collected.
            UsedCurtainBoundaryMullionPairsV4.Clear();

            // The station axis and outward vector are flattened to plan before use. The side's
            // cardinal outward is taken from the side index and is what the depth and visibility
            // steps actually measure against.
            XYZ axis = FlattenToPlan(stationAxis);
            XYZ outwardFlat = FlattenToPlan(outward);
            XYZ cardinalOutward = CardinalOutwardForSide(side);

            // Holds the ids of the selected walls. Null walls and walls with a null Id are left
            // out, and the set is handed to both collectors.
            HashSet<long> blockWallIds = new HashSet<long>();
            if (selectedWalls != null)
            {
                foreach (Wall wall in selectedWalls)
                {
                    if (wall != null && wall.Id != null)
                    {
                        blockWallIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id));
                    }
                }
            }

            string depthLog;
            // Depth groups are built before the header is written, but their log text is appended
            // after the side range block, so the report reads side range first, then depth groups.
            List<DepthGroup> groups = BuildDepthGroups(
                selectedWalls,
                plan,
                outwardFlat,
                axis,
                cardinalOutward,
                sideStartMm,
                sideEndMm,
                out depthLog);
            // The out parameter is assigned here, before the abort check, so every return path
            // leaves it non-null.
            depthGroups = groups ?? new List<DepthGroup>();

            log.AppendLine("==================================================");
            log.AppendLine("SIDE: " + SideName(side));
            log.AppendLine("==================================================");
            log.AppendLine();
            log.AppendLine("SIDE RANGE");
            log.AppendLine("----------");
            log.AppendLine("sideStartMm=" + RoundMm(sideStartMm));
            log.AppendLine("sideEndMm=" + RoundMm(sideEndMm));
            log.AppendLine("stationAxis=" + FormatVector(axis));
            log.AppendLine("cardinalOutward=" + FormatVector(cardinalOutward));
            log.AppendLine("blockWallCount=" + blockWallIds.Count);
            log.AppendLine();
            log.Append(depthLog ?? string.Empty);
            // Ensures a blank line separates the depth-group text from the next section, even when
            // depthLog is null or lacks a trailing newline.
            if (depthLog == null || !depthLog.EndsWith(Environment.NewLine))
            {
                log.AppendLine();
            }

            // When the document, plan, plan level or flattened axis is missing, no walls are
            // visited. An empty punch list is still returned, together with a log holding the side
            // header, the depth groups and an empty summary.
            if (doc == null || plan == null || plan.GenLevel == null || axis == null)
            {
                log.AppendLine("OPENING PUNCH CANDIDATES");
                log.AppendLine("------------------------");
                log.AppendLine("(collector aborted: missing doc/plan/stationAxis)");
                log.AppendLine();
                AppendOpeningHorizontalSummary(log, punches, rejected, groups);
                logLines = log.ToString();
                depthGroups = groups ?? new List<DepthGroup>();
                return punches;
            }

            ElementId levelId = plan.GenLevel.Id;
            // One set shared by the whole wall loop and passed to both collectors, so whatever
            // they record in it persists from one wall to the next.
            HashSet<long> seenSourceIds = new HashSet<long>();

            if (selectedWalls != null)
            {
                foreach (Wall wall in selectedWalls)
                {
                    if (wall == null || wall.Id == null)
                    {
                        continue;
                    }

                    if (!blockWallIds.Contains(GalroLiaElementIdCompat.GetValue(wall.Id)))
                    {
                        continue;
                    }

                    // Curtain wall instances go to the curtain collector. Every other wall goes to
                    // the hosted-opening collector, which also receives the document and plan.
                    if (IsCurtainWallInstance(wall))
                    {
                        CollectCurtainWallPunches(
                            wall, levelId, axis, side, sideStartMm, sideEndMm,
                            blockWallIds, groups, cardinalOutward, seenSourceIds, punches, rejected);
                    }
                    else
                    {
                        CollectHostedOpeningPunches(
                            doc, plan, wall, levelId, axis, side, sideStartMm, sideEndMm,
                            blockWallIds, groups, cardinalOutward, seenSourceIds, punches, rejected);
                    }
                }
            }

            // Visibility pass: each punch is tested against the selected walls along the cardinal
            // outward. The blocker count and blocking wall id are stored on the punch whether or
            // not it turns out to be visible.
            foreach (OpeningPunch punch in punches)
            {
                if (punch == null)
                {
                    continue;
                }

                long blockingWallId;
                string blockingReason;
                int blockerCount;
                bool visible = EvaluatePunchVisibility(
                    punch,
                    selectedWalls,
                    cardinalOutward,
                    axis,
                    out blockingWallId,
                    out blockingReason,
                    out blockerCount);
                punch.visibilityBlockerCount = blockerCount;
                punch.blockingWallId = blockingWallId;
                punch.isVisible = visible;

                // A blocked punch loses its dimension-candidate flag and reference stage and is
                // recorded as rejected. It skips reference resolution entirely, so
                // hasExactDimensionReferences is left as the collector set it.
                if (!visible)
                {
                    punch.visibilityCondition = "blocked from side";
                    punch.isDimensionCandidate = false;
                    punch.referenceAttemptStage = null;
                    rejected.Add(new RejectedPunch
                    {
                        punchType = punch.punchType,
                        sourceElementId = punch.sourceElementId,
                        hostWallId = punch.hostWallId,
                        reason = "blocked from side",
                        edgeResolutionMethod = punch.edgeResolutionMethod
                    });
                    continue;
                }

                // A condition already written by a collector is kept. The default text is filled
                // in only when none was set.
                if (string.IsNullOrEmpty(punch.visibilityCondition))
                {
                    punch.visibilityCondition = "visible from side";
                }

                punch.referenceAttemptStage = "primary";
                // The first resolution attempt passes false as the last argument. Only punches
                // still lacking exact references afterwards get the second attempt with true.
                ResolveExactReferences(doc, plan, punch, selectedWalls, groups, axis, false);
            }

            // Counted before the retry loop because the retry changes hasExactDimensionReferences.
            // This number feeds visibleGeometryOnlyBeforeRetry in the recovery summary.
            int geometryOnlyBeforeRetry = 0;
            foreach (OpeningPunch punch in punches)
            {
                if (punch != null && punch.isVisible && !punch.hasExactDimensionReferences)
                {
                    geometryOnlyBeforeRetry++;
                }
            }

            // Enhanced retry: it runs only for visible punches that the primary attempt left
            // without exact references, and it marks their stage as enhanced-retry.
            foreach (OpeningPunch punch in punches)
            {
                if (punch != null && punch.isVisible && !punch.hasExactDimensionReferences)
                {
                    punch.referenceAttemptStage = "enhanced-retry";
                    ResolveExactReferences(doc, plan, punch, selectedWalls, groups, axis, true);
                }
            }

            log.AppendLine("OPENING PUNCH CANDIDATES");
            log.AppendLine("------------------------");
            if (punches.Count == 0)
            {
                log.AppendLine("(none)");
            }
            else
            {
                // Every punch is listed here in source element id order, whatever its visibility.
                // The later sections use only visible punches ordered by start station.
                foreach (OpeningPunch punch in punches.OrderBy(p => p.sourceElementId))
                {
                    AppendPunchCandidate(log, punch);
                }
            }

            log.AppendLine();
            log.AppendLine("VISIBLE PUNCHES");
            log.AppendLine("---------------");
            List<OpeningPunch> visiblePunches = punches
                .Where(p => p != null && p.isVisible)
                .OrderBy(p => p.startStationMm)
                .ToList();
            if (visiblePunches.Count == 0)
            {
                log.AppendLine("(none)");
            }
            else
            {
                for (int i = 0; i < visiblePunches.Count; i++)
                {
                    OpeningPunch punch = visiblePunches[i];
                    log.AppendLine("index=" + i);
                    log.AppendLine("PunchType=" + punch.punchType);
                    log.AppendLine("SourceElementId=" + punch.sourceElementId);
                    log.AppendLine("HostWallId=" + punch.hostWallId);
                    log.AppendLine("StartStationMm=" + RoundMm(punch.startStationMm));
                    log.AppendLine("EndStationMm=" + RoundMm(punch.endStationMm));
                    log.AppendLine("WidthMm=" + RoundMm(punch.widthMm));
                    log.AppendLine("HasExactDimensionReferences=" + (punch.hasExactDimensionReferences ? "yes" : "no"));
                    log.AppendLine();
                }
            }

            log.AppendLine("DIMENSION-READY PUNCHES");
            log.AppendLine("-----------------------");
            // Subset of the visible list, so it keeps the start-station order, and its index
            // values restart at zero.
            List<OpeningPunch> readyPunches = visiblePunches
                .Where(p => p.hasExactDimensionReferences)
                .ToList();
            if (readyPunches.Count == 0)
            {
                log.AppendLine("(none)");
            }
            else
            {
                for (int i = 0; i < readyPunches.Count; i++)
                {
                    OpeningPunch punch = readyPunches[i];
                    log.AppendLine("index=" + i);
                    log.AppendLine("PunchType=" + punch.punchType);
                    log.AppendLine("SourceElementId=" + punch.sourceElementId);
                    log.AppendLine("HostWallId=" + punch.hostWallId);
                    log.AppendLine("ExactStartStationMm=" + RoundMm(punch.startStationMm));
                    log.AppendLine("ExactEndStationMm=" + RoundMm(punch.endStationMm));
                    log.AppendLine("ExactWidthMm=" + RoundMm(punch.widthMm));
                    log.AppendLine("ExactReferenceResolutionMethod=" + (punch.exactReferenceResolutionMethod ?? string.Empty));
                    log.AppendLine("HasExactDimensionReferences=yes");
                    log.AppendLine();
                }
            }

            log.AppendLine("GEOMETRY-ONLY VISIBLE PUNCHES");
            log.AppendLine("-----------------------------");
            // Visible punches still lacking exact references are reported with their approximate
            // stations and the failure reason, not with the exact station fields.
            List<OpeningPunch> geometryOnlyPunches = visiblePunches
                .Where(p => !p.hasExactDimensionReferences)
                .ToList();
            if (geometryOnlyPunches.Count == 0)
            {
                log.AppendLine("(none)");
            }
            else
            {
                for (int i = 0; i < geometryOnlyPunches.Count; i++)
                {
                    OpeningPunch punch = geometryOnlyPunches[i];
                    log.AppendLine("index=" + i);
                    log.AppendLine("PunchType=" + punch.punchType);
                    log.AppendLine("SourceElementId=" + punch.sourceElementId);
                    log.AppendLine("HostWallId=" + punch.hostWallId);
                    log.AppendLine("ApproximateStartStationMm=" + RoundMm(punch.approximateStartStationMm));
                    log.AppendLine("ApproximateEndStationMm=" + RoundMm(punch.approximateEndStationMm));
                    log.AppendLine("ExactReferenceFailureReason=" + (punch.exactReferenceFailureReason ?? string.Empty));
                    log.AppendLine();
                }
            }

            log.AppendLine("REJECTED PUNCHES");
            log.AppendLine("----------------");
            // Duplicates are removed on the pair of source id and reason. For example, two entries
            // for element 500 with reason "blocked from side" print once, while an entry for 500
            // with a different reason still prints. The first entry seen for a key is the one
            // kept.
            List<RejectedPunch> uniqueRejected = new List<RejectedPunch>();
            HashSet<string> rejectedKeys = new HashSet<string>();
            foreach (RejectedPunch item in rejected)
            {
                if (item == null)
                {
                    continue;
                }

                string key = item.sourceElementId + "|" + item.reason;
                if (rejectedKeys.Add(key))
                {
                    uniqueRejected.Add(item);
                }
            }

            if (uniqueRejected.Count == 0)
            {
                log.AppendLine("(none)");
            }
            else
            {
                foreach (RejectedPunch item in uniqueRejected.OrderBy(r => r.sourceElementId))
                {
                    log.AppendLine(
                        "SourceElementId=" + item.sourceElementId +
                        ", PunchType=" + item.punchType +
                        ", HostWallId=" + item.hostWallId +
                        ", reason=" + item.reason +
                        ", edgeResolutionMethod=" + (string.IsNullOrEmpty(item.edgeResolutionMethod) ? "n/a" : item.edgeResolutionMethod));
                }
            }

            log.AppendLine();
            log.AppendLine("REFERENCE RECOVERY SUMMARY");
            log.AppendLine("--------------------------");
            // Only visible punches are counted. Each punch with exact references is bucketed by
            // its resolution method name.
            int recoveredByWallFaces = 0;
            int recoveredByFamilyFallback = 0;
            int recoveredCurtainEndFaces = 0;
            int recoveredAdjacentWallFaces = 0;
            int recoveredBoundaryMullions = 0;
            int stillGeometryOnly = 0;
            foreach (OpeningPunch punch in punches)
            {
                if (punch == null || !punch.isVisible)
                {
                    continue;
                }

                if (!punch.hasExactDimensionReferences)
                {
                    stillGeometryOnly++;
                    continue;
                }

                string method = punch.exactReferenceResolutionMethod ?? string.Empty;
                // Ordinal, exact matches on method names. A visible punch resolved by a method not
                // in this chain falls into no bucket and is not counted in stillGeometryOnly
                // either, so the buckets need not add up to the visible count.
                if (string.Equals(method, "host-wall-cut-jamb-faces", StringComparison.Ordinal))
                {
                    recoveredByWallFaces++;
                }
                else if (string.Equals(method, "family-reference-fallback", StringComparison.Ordinal))
                {
                    recoveredByFamilyFallback++;
                }
                else if (string.Equals(method, "curtain-wall-end-faces", StringComparison.Ordinal))
                {
                    recoveredCurtainEndFaces++;
                }
                else if (string.Equals(method, "adjacent-basic-wall-end-faces", StringComparison.Ordinal))
                {
                    recoveredAdjacentWallFaces++;
                }
                else if (string.Equals(method, "boundary-mullion-outer-faces", StringComparison.Ordinal))
                {
                    recoveredBoundaryMullions++;
                }
            }

            log.AppendLine("visibleGeometryOnlyBeforeRetry=" + geometryOnlyBeforeRetry);
            log.AppendLine("recoveredByEnhancedWallFaces=" + recoveredByWallFaces);
            log.AppendLine("recoveredByFamilyFallback=" + recoveredByFamilyFallback);
            log.AppendLine("recoveredCurtainEndFaces=" + recoveredCurtainEndFaces);
            log.AppendLine("recoveredAdjacentWallFaces=" + recoveredAdjacentWallFaces);
            log.AppendLine("recoveredBoundaryMullions=" + recoveredBoundaryMullions);
            log.AppendLine("stillGeometryOnlyAfterRetry=" + stillGeometryOnly);
            log.AppendLine();

            log.AppendLine("INVALID RECOVERED REFERENCES");
            log.AppendLine("----------------------------");
            // Punches whose recovered references were flagged invalid are listed in source id
            // order. This list is not filtered by visibility.
            List<OpeningPunch> invalidPunches = punches
                .Where(p => p != null && p.recoveredReferenceInvalid)
                .OrderBy(p => p.sourceElementId)
                .ToList();
            if (invalidPunches.Count == 0)
            {
                log.AppendLine("(none)");
            }
            else
            {
                foreach (OpeningPunch punch in invalidPunches)
                {
                    log.AppendLine("PunchType=" + punch.punchType);
                    log.AppendLine("SourceElementId=" + punch.sourceElementId);
                    log.AppendLine("ApproximateStartMm=" + RoundMm(punch.approximateStartStationMm));
                    log.AppendLine("ApproximateEndMm=" + RoundMm(punch.approximateEndStationMm));
                    log.AppendLine("ResolvedStartMm=" + RoundMm(punch.resolvedStartMm));
                    log.AppendLine("ResolvedEndMm=" + RoundMm(punch.resolvedEndMm));
                    // Uses the invalid-reference reason when present, otherwise the
                    // exact-reference failure reason, otherwise an empty string.
                    log.AppendLine("FailureReason=" + (punch.invalidReferenceReason ?? punch.exactReferenceFailureReason ?? string.Empty));
                    log.AppendLine();
                }
            }

            log.AppendLine();
            // The summary on this path receives the deduplicated rejections, while the abort path
            // passes the raw list, which is empty at that point.
            AppendOpeningHorizontalSummary(log, punches, uniqueRejected, groups);
            logLines = log.ToString();
            depthGroups = groups ?? new List<DepthGroup>();
            return punches;
        }

        /// <summary>
        /// Returns true only for five exact, case-sensitive condition strings. Null, empty or any
        /// other text returns false, including "visible from side" and "blocked from side" as set
        /// above.
        /// </summary>
        private static bool VisibilityConditionIndicatesSkip(string visibility)
        {
            if (string.IsNullOrEmpty(visibility))
            {
                return false;
            }

            return string.Equals(visibility, "family-refs resolved", StringComparison.Ordinal)
                || string.Equals(visibility, "bounding-box geometry candidate", StringComparison.Ordinal)
                || string.Equals(visibility, "parameter-width geometry candidate", StringComparison.Ordinal)
                || string.Equals(visibility, "geometry-face candidate", StringComparison.Ordinal)
                || string.Equals(visibility, "geometry-only candidate", StringComparison.Ordinal);
        }


        /// <summary>
        /// Detects plan-stacked facade wall segments that visually form one terraced depth.
        /// </summary>
        private static List<DepthGroup> BuildDepthGroups(
            List<Wall> selectedWalls,
            ViewPlan plan,
            XYZ outward,
            XYZ stationAxis,
            XYZ cardinalOutward,
            double sideStartMm,
            double sideEndMm,
            out string logLines)
        {
            // Builds its own log section, which CollectOpeningPunches appends after the side range
            // block.
            StringBuilder log = new StringBuilder();
            List<DepthGroup> final = new List<DepthGroup>();

            log.AppendLine("STEPPED FACADE DEPTH GROUPS");
            log.AppendLine("---------------------------");

            // With no plan, level, station axis or cardinal outward, an empty list is returned
            // with a note, and no walls are examined.
            if (plan == null || plan.GenLevel == null || stationAxis == null || cardinalOutward == null)
            {
                log.AppendLine("(none — missing plan/station/outward)");
                log.AppendLine();
                logLines = log.ToString();
                return final;
            }

            ElementId levelId = plan.GenLevel.Id;
            // This sign is what IsOutwardPerpendicularLine uses to decide which walls
            // perpendicular to the axis qualify.
            int outwardSign = CardinalOutwardSign(cardinalOutward);

            List<DepthCandidate> raw = new List<DepthCandidate>();

            // Two passes over the selection: non-curtain walls first, then curtain walls. Because
            // basic walls are added first, a curtain wall is dropped when a basic wall already
            // covers the same depth and station span.
            if (selectedWalls != null)
            {
                foreach (Wall wall in selectedWalls)
                {
                    if (wall == null || wall.Id == null)
                    {
                        continue;
                    }

                    // Curtain walls are skipped in this pass and handled in the second loop.
                    if (IsCurtainWallInstance(wall))
                    {
                        continue;
                    }

                    // Walls on a level other than the plan's generating level are ignored.
                    if (wall.LevelId != levelId)
                    {
                        continue;
                    }

                    LocationCurve lc = wall.Location as LocationCurve;
                    if (lc == null || !(lc.Curve is Line))
                    {
                        continue;
                    }

                    // A wall is kept if it runs along the station axis, or if it is a
                    // perpendicular line that passes the outward-sign test. Other walls and
                    // non-line location curves are dropped.
                    if (!LineAlignedWithAxis(wall, stationAxis) && !IsOutwardPerpendicularLine(wall, outwardSign))
                    {
                        continue;
                    }

                    Line line = lc.Curve as Line;
                    // Endpoints are flattened to Z = 0 before being projected on the axis, so wall
                    // elevation cannot shift the station values.
                    XYZ a = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, 0);
                    XYZ b = new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, 0);
                    double wa = a.DotProduct(stationAxis);
                    double wb = b.DotProduct(stationAxis);
                    double minStation = Math.Min(wa, wb);
                    double maxStation = Math.Max(wa, wb);
                    // Segments whose station extent is OpeningPunchMinWidthFt or less are dropped.
                    // A return perpendicular to the axis usually projects to almost nothing on the
                    // axis and is removed here.
                    if (maxStation - minStation <= OpeningPunchMinWidthFt)
                    {
                        continue;
                    }

                    // The wall's station span must overlap the side's start and end, within the
                    // asw tolerance.
                    if (!StationRangesOverlap(minStation, maxStation, sideStartMm, sideEndMm, asw))
                    {
                        continue;
                    }

                    // The face depth along the cardinal outward becomes the candidate's depth, and
                    // the candidate's span is the projected min and max station.
                    double depth = ComputeOutwardDepthFaceMm(wall, stationAxis, cardinalOutward);
                    raw.Add(new DepthCandidate
                    {
                        referenceWallId = GalroLiaElementIdCompat.GetValue(wall.Id),
                        representativeDepthMm = depth,
                        startStationMm = minStation,
                        endStationMm = maxStation
                    });
                }

                // Second pass, curtain walls only, with the same level, shape, alignment, extent
                // and side-range filters as the first pass.
                foreach (Wall wall in selectedWalls)
                {
                    if (wall == null || wall.Id == null)
                    {
                        continue;
                    }

                    if (!IsCurtainWallInstance(wall))
                    {
                        continue;
                    }

                    if (wall.LevelId != levelId)
                    {
                        continue;
                    }

                    LocationCurve lc = wall.Location as LocationCurve;
                    if (lc == null || !(lc.Curve is Line))
                    {
                        continue;
                    }

                    if (!LineAlignedWithAxis(wall, stationAxis) && !IsOutwardPerpendicularLine(wall, outwardSign))
                    {
                        continue;
                    }

                    Line line = lc.Curve as Line;
                    XYZ a = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, 0);
                    XYZ b = new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, 0);
                    double wa = a.DotProduct(stationAxis);
                    double wb = b.DotProduct(stationAxis);
                    double minStation = Math.Min(wa, wb);
                    double maxStation = Math.Max(wa, wb);
                    if (maxStation - minStation <= OpeningPunchMinWidthFt)
                    {
                        continue;
                    }

                    if (!StationRangesOverlap(minStation, maxStation, sideStartMm, sideEndMm, asw))
                    {
                        continue;
                    }

                    double depth = ComputeOutwardDepthFaceMm(wall, stationAxis, cardinalOutward);
                    // A curtain wall is claimed when an earlier candidate lies within asd of its
                    // depth and also overlaps its station span. A claimed curtain wall adds no new
                    // candidate.
                    bool alreadyClaimed = false;
                    for (int gi = 0; gi < raw.Count; gi++)
                    {
                        if (Math.Abs(raw[gi].representativeDepthMm - depth) <= asd)
                        {
                            if (StationRangesOverlap(minStation, maxStation, raw[gi].startStationMm, raw[gi].endStationMm, asw))
                            {
                                alreadyClaimed = true;
                                break;
                            }
                        }
                    }

                    if (alreadyClaimed)
                    {
                        continue;
                    }

                    raw.Add(new DepthCandidate
                    {
                        referenceWallId = GalroLiaElementIdCompat.GetValue(wall.Id),
                        representativeDepthMm = depth,
                        startStationMm = minStation,
                        endStationMm = maxStation
                    });
                }
            }

            // Sorting by depth lets merging run from the shallowest candidate outward, so each
            // group can only grow toward greater depth as candidates arrive.
            raw = raw.OrderBy(g => g.representativeDepthMm).ToList();

            for (int ri = 0; ri < raw.Count; ri++)
            {
                DepthCandidate cand = raw[ri];
                DepthGroup merge = null;
                // A candidate joins the first group whose depth range, widened by asd on both
                // ends, contains its depth.
                for (int fi = 0; fi < final.Count; fi++)
                {
                    DepthGroup fin = final[fi];
                    if (cand.representativeDepthMm >= fin.minDepthMm - asd &&
                        cand.representativeDepthMm <= fin.maxDepthMm + asd)
                    {
                        merge = fin;
                        break;
                    }
                }

                // With no matching group, the candidate starts a new one. Its range collapses to
                // the single depth and its wall list holds only its own id.
                if (merge == null)
                {
                    DepthGroup created = new DepthGroup
                    {
                        representativeDepthMm = cand.representativeDepthMm,
                        minDepthMm = cand.representativeDepthMm,
                        maxDepthMm = cand.representativeDepthMm,
                        startStationMm = cand.startStationMm,
                        endStationMm = cand.endStationMm,
                        wallIds = new List<long>(new[] { cand.referenceWallId })
                    };
                    merge = created;
                    final.Add(merge);
                }

                // Widening can chain. With a tolerance of 50, depths 1000, 1040 and 1085 form one
                // group: 1040 fits within 1000 ± 50, the range becomes 1000–1040, then 1085 ≤ 1090
                // joins. The resulting group spans more than the tolerance.
                if (cand.representativeDepthMm < merge.minDepthMm)
                {
                    merge.minDepthMm = cand.representativeDepthMm;
                }

                if (cand.representativeDepthMm > merge.maxDepthMm)
                {
                    merge.maxDepthMm = cand.representativeDepthMm;
                }

                // The representative depth is the midpoint of min and max, not the mean of the
                // members. In the example above it is 0.5 × (1000 + 1085) = 1042.5.
                merge.representativeDepthMm = 0.5 * (merge.minDepthMm + merge.maxDepthMm);

                // The group's station span becomes the union of its members' spans.
                if (cand.startStationMm < merge.startStationMm)
                {
                    merge.startStationMm = cand.startStationMm;
                }

                if (cand.endStationMm > merge.endStationMm)
                {
                    merge.endStationMm = cand.endStationMm;
                }

                // A wall id is added to a group once only.
                if (!merge.wallIds.Contains(cand.referenceWallId))
                {
                    merge.wallIds.Add(cand.referenceWallId);
                }
            }

            // Re-sorted by representative depth. The group index values logged here and returned
            // by TryFindDepthGroup refer to this order.
            final = final.OrderBy(g => g.representativeDepthMm).ToList();

            if (final.Count == 0)
            {
                log.AppendLine("(none)");
            }
            else
            {
                for (int i = 0; i < final.Count; i++)
                {
                    DepthGroup g = final[i];
                    log.AppendLine("groupIndex=" + i);
                    log.AppendLine("RepresentativeDepthMm=" + RoundMm(g.representativeDepthMm));
                    log.AppendLine("MinDepthMm=" + RoundMm(g.minDepthMm));
                    log.AppendLine("MaxDepthMm=" + RoundMm(g.maxDepthMm));
                    log.AppendLine("StartStationMm=" + RoundMm(g.startStationMm));
                    log.AppendLine("EndStationMm=" + RoundMm(g.endStationMm));
                    // Wall ids are printed in ascending order, whatever the order in which they
                    // joined.
                    log.AppendLine("WallIds=[" + string.Join(",", g.wallIds.OrderBy(x => x)) + "]");
                    log.AppendLine();
                }
            }

            logLines = log.ToString();
            return final;
        }

        /// <summary>
        /// Finds the group closest in depth among those whose station span overlaps the given span.
        /// Returns false, leaving index -1 and zero outputs, when none is within asd or the list is
        /// null or empty.
        /// </summary>
        private static bool TryFindDepthGroup(
            double depthMm,
            double startStationMm,
            double endStationMm,
            List<DepthGroup> groups,
            out int groupIndex,
            out double representativeDepthMm,
            out double distanceMm)
        {
            groupIndex = -1;
            representativeDepthMm = 0;
            distanceMm = 0;

            if (groups == null || groups.Count == 0)
            {
                return false;
            }

            double best = double.MaxValue;
            int bestIndex = -1;
            double bestDepth = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                DepthGroup g = groups[i];
                if (g == null)
                {
                    continue;
                }

                // Groups whose span does not overlap the query span, within asw, are never
                // candidates, however close their depth.
                if (!StationRangesOverlap(startStationMm, endStationMm, g.startStationMm, g.endStationMm, asw))
                {
                    continue;
                }

                double d;
                // Distance is zero inside the group's depth range, otherwise the gap to the nearer
                // bound. For a group from 1000 to 1100, a depth of 1120 gives d = 20.
                if (depthMm < g.minDepthMm)
                {
                    d = g.minDepthMm - depthMm;
                }
                else
                {
                    if (depthMm > g.maxDepthMm)
                    {
                        d = depthMm - g.maxDepthMm;
                    }
                    else
                    {
                        d = 0;
                    }
                }

                // The distance to the representative depth is used if it is smaller. In the
                // example, |1120 − 1050| = 70, so d stays 20.
                double alt = Math.Abs(depthMm - g.representativeDepthMm);
                if (alt < d)
                {
                    d = alt;
                }

                // Accepted only within asd. The strict comparison means that, on equal distances,
                // the group with the lower index wins.
                if (d <= asd && d < best)
                {
                    best = d;
                    bestIndex = i;
                    bestDepth = g.representativeDepthMm;
                }
            }

            if (bestIndex < 0)
            {
                return false;
            }

            // On success, the outputs give the chosen group's index, its representative depth and
            // the distance that was measured.
            groupIndex = bestIndex;
            representativeDepthMm = bestDepth;
            distanceMm = best;
            return true;
        }
    }
}
