/*
 * Builds a dimension chain plan for one facade run. It keeps the run's accepted facade walls and
 * takes a planar axis from one straight wall, then chooses an outward side. It gathers door and
 * window edges, plus curtain-wall span ends, whose outward ray is not blocked by other accepted
 * walls, and places a dimension line beyond the widest wall face. The ref counters belong to the
 * caller and grow in place. The out skipReason carries the diagnostic log on every return path,
 * including success. The helpers below cast an outward ray from a point, sample that ray along a
 * curtain span, and project wall axes to find the run's extent along the axis.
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
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// A plan is returned on every path, and a skipped run is marked by a non-null
        /// plan.SkipReason. A door or window is counted as a candidate once it passes the category
        /// filter, and a curtain wall is counted on entry. Each candidate then ends in exactly one
        /// accepted or one rejected increment.
        /// </summary>
        private static FullStackRunChainPlan BuildFullStackRunChainPlan(
            Document doc,
            FullStackFacadeDirectionRun run,
            XYZ facadeOuterNormal,
            int ownerSide,
            HashSet<long> acceptedFacadeWallIds,
            List<Wall> allAcceptedWalls,
            ref int openingCandidateCount,
            ref int openingAcceptedCount,
            ref int openingRejectedCount,
            out string skipReason)
        {
            // enumLog holds the run-level diagnostics returned through skipReason. On the early
            // exits it is the only output besides plan.SkipReason.
            StringBuilder enumLog = new StringBuilder();
            FullStackRunChainPlan plan = new FullStackRunChainPlan();
            plan.Run = run;

            // Null collections are replaced with empty ones so the Contains and foreach calls
            // below need no null checks. With no accepted IDs, every run wall is filtered out at
            // the next step.
            if (acceptedFacadeWallIds == null)
            {
                acceptedFacadeWallIds = new HashSet<long>();
            }

            if (allAcceptedWalls == null)
            {
                allAcceptedWalls = new List<Wall>();
            }

            // A null run, or a run with no walls, exits before RunIndex can be read, which is why
            // the log prints run[?].
            if (run == null || run.Walls == null || run.Walls.Count < 1)
            {
                plan.SkipReason = "empty run";
                enumLog.AppendLine("  run[?] skipped: empty run");
                skipReason = enumLog.ToString();
                return plan;
            }

            // Null entries and walls not in acceptedFacadeWallIds are dropped here. The list order
            // is kept, and the first and last entries later supply the run-extent wall IDs.
            var facadeWallsInRun = run.Walls.Where(wall => wall != null && acceptedFacadeWallIds.Contains(GalroLiaElementIdCompat.GetValue(wall.Id))).ToList();
            if (facadeWallsInRun.Count < 1)
            {
                plan.SkipReason = "no accepted facade walls in run";
                enumLog.AppendLine("  run[" + run.RunIndex + "] skipped: no accepted facade walls in run");
                skipReason = enumLog.ToString();
                return plan;
            }

            // When ResolvePlanningWall returns null, the first accepted wall is used instead. The
            // location line of this single wall sets the axis for the whole run.
            var planningWall = ResolvePlanningWall(facadeWallsInRun) ?? facadeWallsInRun[0];
            // The axis and both side vectors need a straight segment, so a planning wall with an
            // arc location or no location curve skips the run.
            if (!(planningWall.Location is LocationCurve locationCurve) || !(locationCurve.Curve is Line straightWallLine))
            {
                plan.SkipReason = "run wall not straight";
                enumLog.AppendLine("  run[" + run.RunIndex + "] skipped: run wall not straight");
                skipReason = enumLog.ToString();
                return plan;
            }

            // The axis is the wall's start-to-end direction, flattened to XY and renormalised so
            // it is a unit plan vector.
            XYZ rawAxis = (straightWallLine.GetEndPoint(1) - straightWallLine.GetEndPoint(0)).Normalize();
            rawAxis = new XYZ(rawAxis.X, rawAxis.Y, 0d).Normalize();
            // rawLeft is the axis turned 90 degrees counter-clockwise in plan. For an axis of
            // (1,0) it is (0,1), and rawRight is (0,-1).
            XYZ rawLeft = new XYZ(-rawAxis.Y, rawAxis.X, 0d).Normalize();
            XYZ rawRight = -rawLeft;
            XYZ runSideHint = GetSideOutwardDirection(ownerSide);
            // The outward direction is whichever perpendicular points more toward the side hint,
            // and a tie picks rawLeft. With axis (1,0) and hint (0,-1), rawLeft scores -1 and
            // rawRight scores 1, so rawRight is chosen.
            XYZ outwardDimensionDirection = rawLeft.DotProduct(runSideHint) >= rawRight.DotProduct(runSideHint) ? rawLeft : rawRight;
            // mapSideDirection ignores the side hint. It starts as rawLeft and is turned to agree
            // with the wall's Orientation, and it is the side passed to the extent resolver.
            XYZ mapSideDirection = rawLeft;
            XYZ wallOrientation = planningWall.Orientation;
            XYZ wallOrientationPlanar = new XYZ(wallOrientation.X, wallOrientation.Y, 0d);
            // Orientation is used only when its planar part is not near zero. A vertical or
            // degenerate orientation leaves mapSideDirection as rawLeft.
            if (wallOrientationPlanar.GetLength() >= 0.0001)
            {
                wallOrientationPlanar = wallOrientationPlanar.Normalize();
                if (mapSideDirection.DotProduct(wallOrientationPlanar) < 0d)
                {
                    mapSideDirection = -mapSideDirection;
                }
            }

            // When the axis is nearly parallel to the facade normal (|dot| above 0.9) but points
            // against it, the axis is reversed. Every direction derived from it is then recomputed
            // by the same rules. For axis (1,0) and normal (-1,0) the dot is -1, so the axis
            // becomes (-1,0).
            if (facadeOuterNormal != null && (Math.Abs(rawAxis.DotProduct(facadeOuterNormal)) > 0.9d) && rawAxis.DotProduct(facadeOuterNormal) < 0d)
            {
                rawAxis = -rawAxis;
                rawLeft = new XYZ(-rawAxis.Y, rawAxis.X, 0d).Normalize();
                rawRight = -rawLeft;
                outwardDimensionDirection = rawLeft.DotProduct(runSideHint) >= rawRight.DotProduct(runSideHint) ? rawLeft : rawRight;
                mapSideDirection = rawLeft;
                if (wallOrientationPlanar.GetLength() >= 0.0001 && mapSideDirection.DotProduct(wallOrientationPlanar) < 0d)
                {
                    mapSideDirection = -mapSideDirection;
                }
            }

            // Stored after the possible reversal, so the plan always holds the final axis and
            // outward direction.
            plan.AxisDirection = rawAxis;
            plan.OutwardDirection = outwardDimensionDirection;

            // The widest half width among the run walls sets how far the dimension line sits from
            // the centreline. A wall whose Width read throws is skipped by the empty catch.
            double maxBasicWallHalfWidth = 0d;
            foreach (Wall runWall in facadeWallsInRun)
            {
                if (runWall == null)
                {
                    continue;
                }

                try
                {
                    maxBasicWallHalfWidth = Math.Max(maxBasicWallHalfWidth, runWall.Width * 0.5d);
                }
                catch
                {
                }
            }

            // If every Width read failed or gave zero, the planning wall's half width is used
            // instead, and that read is not guarded.
            if (maxBasicWallHalfWidth <= 0d)
            {
                maxBasicWallHalfWidth = planningWall.Width * 0.5d;
            }

            // These counters feed only the log lines.
            int basicExamined = 0;
            int findInsertsTotal = 0;
            int doorCount = 0;
            int windowCount = 0;
            int curtainSpanCount = 0;
            List<RunChainPoint> candidates = new List<RunChainPoint>();
            StringBuilder perOpeningLog = new StringBuilder();

            // runWallIds is the membership test for opening hosts and for the final candidate
            // filter. An opening hosted outside this run is therefore dropped even when
            // FindInserts reports it.
            HashSet<long> runWallIds = new HashSet<long>(facadeWallsInRun.Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));

            foreach (Wall facadeWall in facadeWallsInRun)
            {
                if (facadeWall == null)
                {
                    continue;
                }

                long facadeWallId = GalroLiaElementIdCompat.GetValue(facadeWall.Id);
                if (!acceptedFacadeWallIds.Contains(facadeWallId))
                {
                    perOpeningLog.AppendLine("  openingType=wall, elementId=" + facadeWallId + ", hostWallId=" + facadeWallId +
                        ", hostAccepted=false, directlyVisible=false, blockingWallId=none, decision=rejected, reason=wall not in acceptedFacadeWallIds");
                    continue;
                }

                // A curtain wall is handled as a single opening whose two span ends become chain
                // points. It is not searched for inserts.
                if (IsCurtainWall(facadeWall))
                {
                    openingCandidateCount += 1;

                    if (!runWallIds.Contains(facadeWallId))
                    {
                        openingRejectedCount += 1;
                        perOpeningLog.AppendLine("  openingType=curtainSpan, elementId=" + facadeWallId + ", hostWallId=" + facadeWallId +
                            ", hostAccepted=false, directlyVisible=false, blockingWallId=none, decision=rejected, reason=curtain wall not in runWallIds");
                        continue;
                    }

                    // Only straight-line curtain walls contribute a chain point.
                    if (!(facadeWall.Location is LocationCurve curtainCurve) || !(curtainCurve.Curve is Line curtainLine))
                    {
                        openingRejectedCount += 1;
                        perOpeningLog.AppendLine("  openingType=curtainSpan, elementId=" + facadeWallId + ", hostWallId=" + facadeWallId +
                            ", hostAccepted=true, directlyVisible=false, blockingWallId=none, decision=rejected, reason=no straight LocationCurve");
                        continue;
                    }

                    // The span counts as visible if its midpoint, or at least two of its quarter
                    // points, has an unblocked outward ray. On rejection, blockingId holds the
                    // last blocking wall found, or -1 if no wall was named.
                    if (!TryGetBlockingWallIdAlongCurtainSpan(curtainLine, facadeWall, allAcceptedWalls, facadeWallsInRun, ownerSide, out long blockingId))
                    {
                        openingRejectedCount += 1;
                        perOpeningLog.AppendLine("  openingType=curtainSpan, elementId=" + facadeWallId + ", hostWallId=" + facadeWallId +
                            ", hostAccepted=true, directlyVisible=false, blockingWallId=" + (blockingId > 0L ? blockingId.ToString() : "none") +
                            ", decision=rejected, reason=outward ray blocked");
                        continue;
                    }

                    // Span ends are flattened to Z=0, matching the other chain points.
                    XYZ spanStart = new XYZ(curtainLine.GetEndPoint(0).X, curtainLine.GetEndPoint(0).Y, 0d);
                    XYZ spanEnd = new XYZ(curtainLine.GetEndPoint(1).X, curtainLine.GetEndPoint(1).Y, 0d);

                    candidates.Add(new RunChainPoint { Point = spanStart, Kind = "curtain-span", WallId = facadeWallId, RunIndex = run.RunIndex });
                    candidates.Add(new RunChainPoint { Point = spanEnd, Kind = "curtain-span", WallId = facadeWallId, RunIndex = run.RunIndex });

                    curtainSpanCount += 1;
                    openingAcceptedCount += 1;
                    perOpeningLog.AppendLine("  openingType=curtainSpan, elementId=" + facadeWallId + ", hostWallId=" + facadeWallId +
                        ", hostAccepted=true, directlyVisible=true, blockingWallId=none, decision=accepted");
                    continue;
                }

                // basicExamined counts the non-curtain walls searched for inserts.
                basicExamined += 1;
                // FindInserts is called with all four flags set to true. Only FamilyInstance
                // results in the Doors or Windows categories go on to be counted.
                ICollection<ElementId> insertIds = facadeWall.FindInserts(true, true, true, true);
                int insertCount = insertIds?.Count ?? 0;
                findInsertsTotal += insertCount;

                // A null result is treated as an empty collection, which matches the zero count
                // above.
                foreach (ElementId insertId in insertIds ?? Enumerable.Empty<ElementId>())
                {
                    if (!(doc.GetElement(insertId) is FamilyInstance insert) || insert.Category == null)
                    {
                        continue;
                    }

                    bool isDoor = GalroLiaElementIdCompat.CategoryIdEquals(insert.Category.Id, BuiltInCategory.OST_Doors);
                    bool isWindow = GalroLiaElementIdCompat.CategoryIdEquals(insert.Category.Id, BuiltInCategory.OST_Windows);
                    // An insert in neither category is skipped without touching any counter.
                    if (!isDoor && !isWindow)
                    {
                        continue;
                    }

                    openingCandidateCount += 1;
                    string openingKind = isDoor ? "door" : "window";
                    // The host is read from the insert itself, not taken from the wall being
                    // searched. An insert reported by a run wall but hosted elsewhere is rejected
                    // unless that host is also in the run.
                    Wall hostWall = insert.Host as Wall;
                    long hostWallId = hostWall != null ? GalroLiaElementIdCompat.GetValue(hostWall.Id) : 0L;
                    bool hostIsInRun = hostWall != null && runWallIds.Contains(hostWallId);
                    if (hostWall == null)
                    {
                        openingRejectedCount += 1;
                        perOpeningLog.AppendLine("  openingType=" + openingKind + ", elementId=" + GalroLiaElementIdCompat.GetValue(insert.Id) + ", hostWallId=n/a, hostAccepted=false, directlyVisible=false, blockingWallId=none, decision=rejected, reason=Host is not a Wall");
                        continue;
                    }

                    if (!hostIsInRun)
                    {
                        openingRejectedCount += 1;
                        perOpeningLog.AppendLine("  openingType=" + openingKind + ", elementId=" + GalroLiaElementIdCompat.GetValue(insert.Id) + ", hostWallId=" + hostWallId + ", hostAccepted=false, directlyVisible=false, blockingWallId=none, decision=rejected, reason=host not in runWallIds");
                        continue;
                    }

                    if (!(insert.Location is LocationPoint openingLocation))
                    {
                        openingRejectedCount += 1;
                        perOpeningLog.AppendLine("  openingType=" + openingKind + ", elementId=" + GalroLiaElementIdCompat.GetValue(insert.Id) + ", hostWallId=" + hostWallId + ", hostAccepted=true, directlyVisible=false, blockingWallId=none, decision=rejected, reason=no LocationPoint");
                        continue;
                    }

                    // A zero or negative width rejects the opening, because its two edges are
                    // placed from this width.
                    double openingWidth = GetOpeningWidth(insert);
                    if (openingWidth <= 0d)
                    {
                        openingRejectedCount += 1;
                        perOpeningLog.AppendLine("  openingType=" + openingKind + ", elementId=" + GalroLiaElementIdCompat.GetValue(insert.Id) + ", hostWallId=" + hostWallId + ", hostAccepted=true, directlyVisible=false, blockingWallId=none, decision=rejected, reason=width<=0");
                        continue;
                    }

                    XYZ openingPoint = new XYZ(openingLocation.Point.X, openingLocation.Point.Y, 0d);
                    // Visibility is tested only at the opening's centre, whereas curtain spans
                    // sample up to three points.
                    if (!TryGetBlockingWallIdNearPoint(openingPoint, hostWall, allAcceptedWalls, facadeWallsInRun, ownerSide, out long outwardOcclusionBlockingId))
                    {
                        openingRejectedCount += 1;
                        perOpeningLog.AppendLine("  openingType=" + openingKind + ", elementId=" + GalroLiaElementIdCompat.GetValue(insert.Id) +
                            ", hostWallId=" + hostWallId + ", hostAccepted=true, directlyVisible=false, blockingWallId=" +
                            (outwardOcclusionBlockingId > 0L ? outwardOcclusionBlockingId.ToString() : "none") + ", decision=rejected, reason=outward ray blocked");
                        continue;
                    }

                    if (isDoor)
                    {
                        doorCount += 1;
                    }
                    else
                    {
                        windowCount += 1;
                    }

                    // The edges are the centre moved half the width each way along the axis. A
                    // centre at 10 ft along the axis with a 3 ft width gives edges at 8.5 ft and
                    // 11.5 ft.
                    XYZ openingStart = openingPoint - rawAxis * (openingWidth / 2d);
                    XYZ openingEnd = openingPoint + rawAxis * (openingWidth / 2d);

                    candidates.Add(new RunChainPoint { Point = openingStart, Opening = insert, Kind = openingKind, WallId = hostWallId, RunIndex = run.RunIndex });
                    candidates.Add(new RunChainPoint { Point = openingEnd, Opening = insert, Kind = openingKind, WallId = hostWallId, RunIndex = run.RunIndex });

                    openingAcceptedCount += 1;
                    perOpeningLog.AppendLine("  openingType=" + openingKind + ", elementId=" + GalroLiaElementIdCompat.GetValue(insert.Id) +
                        ", hostWallId=" + hostWallId + ", hostAccepted=true, directlyVisible=true, blockingWallId=none, decision=accepted");
                }
            }

            // Keeps only the candidates whose WallId is a run wall, so every station point comes
            // from this run.
            candidates = candidates.Where(candidate => candidate != null && runWallIds.Contains(candidate.WallId)).ToList();

            // The exterior-face offset passed here uses only the planning wall's half width, while
            // the dimension line below uses the widest half width.
            double planningWallHalfWidth = planningWall.Width / 2d;
            // This step fails when no run wall yields an axis or the projected length is under
            // 0.01 ft. The log then still includes the counters and the per-opening lines.
            if (!TryResolveFullStackedDimensionBlockExtentsStraight(
                facadeWallsInRun,
                rawAxis,
                mapSideDirection,
                planningWallHalfWidth,
                out XYZ exteriorStartPoint,
                out XYZ exteriorEndPoint,
                out FullStackExteriorFaceLocalEndpoint startEndpoint,
                out FullStackExteriorFaceLocalEndpoint endEndpoint,
                out double minAlong,
                out double maxAlong))
            {
                plan.SkipReason = "could not resolve run extents";
                enumLog.AppendLine("  run[" + run.RunIndex + "] facadeLineMm=" + Math.Round(run.FacadeLineOffset * 304.8d, 0) +
                    ", wallIds=[" + string.Join(",", runWallIds.OrderBy(x => x)) + "], skipped: could not resolve run extents, basic=" + basicExamined +
                    ", FindInserts=" + findInsertsTotal + ", doors=" + doorCount + ", windows=" + windowCount + ", curtainSpans=" + curtainSpanCount);
                enumLog.Append(perOpeningLog.ToString());
                skipReason = enumLog.ToString();
                return plan;
            }

            // The plan stores these in millimetres (feet × 304.8). The local minAlong and maxAlong
            // stay in feet for the geometry below.
            plan.MinAlong = minAlong * 304.8d;
            plan.MaxAlong = maxAlong * 304.8d;

            XYZ originCenterline = XYZ.Zero;
            int centerlineCount = 0;
            // The origin is the average of the wall-axis midpoints. A wall whose axis cannot be
            // read is left out of both the sum and the count.
            foreach (Wall facadeWall in facadeWallsInRun)
            {
                if (TryGetWallAxis(facadeWall, out XYZ start, out XYZ end))
                {
                    originCenterline += new XYZ((start.X + end.X) * 0.5d, (start.Y + end.Y) * 0.5d, 0d);
                    centerlineCount += 1;
                }
            }

            // Guards the division below against a zero count.
            if (centerlineCount < 1)
            {
                plan.SkipReason = "could not resolve run centreline";
                enumLog.AppendLine("  run[" + run.RunIndex + "] skipped: could not resolve run centreline");
                enumLog.Append(perOpeningLog.ToString());
                skipReason = enumLog.ToString();
                return plan;
            }

            originCenterline /= centerlineCount;
            double originCenterlineAlong = originCenterline.DotProduct(rawAxis);
            // Removing the along-axis part leaves only the centreline's perpendicular offset.
            // Adding rawAxis times minAlong and maxAlong then places the line ends exactly at the
            // run extents.
            XYZ originCenterlinePerp = originCenterline - rawAxis * originCenterlineAlong;
            // The line sits at the widest half width plus LocalOpeningRunClearOffsetFt from the
            // centreline, which puts it LocalOpeningRunClearOffsetFt beyond the outermost face.
            // For example, a half width of 0.5 ft with LocalOpeningRunClearOffsetFt at 2 ft gives
            // 2.5 ft.
            double chainCentreOffsetTotal = maxBasicWallHalfWidth + LocalOpeningRunClearOffsetFt;
            // The line is pushed along outwardDimensionDirection, which follows the side hint, not
            // along mapSideDirection.
            XYZ stationLineOnCenterline = originCenterlinePerp + outwardDimensionDirection * chainCentreOffsetTotal;
            plan.DimLineStart = stationLineOnCenterline + rawAxis * minAlong;
            plan.DimLineEnd = stationLineOnCenterline + rawAxis * maxAlong;

            // Summary line: directions are rounded to three decimals, and lengths are converted to
            // whole millimetres.
            enumLog.AppendLine("  run[" + run.RunIndex + "] side=" + SideLabel(ownerSide) +
                ", wallIds=[" + string.Join(",", runWallIds.OrderBy(x => x)) + "]" +
                ", localWallDir=(" + Math.Round(rawAxis.X, 3) + "," + Math.Round(rawAxis.Y, 3) + ")" +
                ", outwardDir=(" + Math.Round(outwardDimensionDirection.X, 3) + "," + Math.Round(outwardDimensionDirection.Y, 3) + ")" +
                ", facadeCentrelineMm=" + Math.Round(run.FacadeLineOffset * 304.8d, 0) +
                ", clearFromExteriorFaceMm=" + Math.Round(LocalOpeningRunClearOffsetFt * 304.8d, 0) +
                ", maxHalfWidthMm=" + Math.Round(maxBasicWallHalfWidth * 304.8d, 0) +
                ", totalCentrelineOffsetMm=" + Math.Round(chainCentreOffsetTotal * 304.8d, 0) +
                ", dimStart=(" + Math.Round(plan.DimLineStart.X * 304.8d, 0) + "," + Math.Round(plan.DimLineStart.Y * 304.8d, 0) + ")mm" +
                ", dimEnd=(" + Math.Round(plan.DimLineEnd.X * 304.8d, 0) + "," + Math.Round(plan.DimLineEnd.Y * 304.8d, 0) + ")mm" +
                ", projectedStartMm=" + Math.Round(plan.MinAlong, 0) + ", projectedEndMm=" + Math.Round(plan.MaxAlong, 0) +
                ", basicExamined=" + basicExamined + ", FindInserts=" + findInsertsTotal + ", doors=" + doorCount + ", windows=" + windowCount + ", curtainSpans=" + curtainSpanCount);
            if (perOpeningLog.Length > 0)
            {
                enumLog.Append(perOpeningLog.ToString());
            }

            // A run with valid extents but no accepted openings is still skipped, after its
            // summary is logged. DimLineStart and DimLineEnd are already set at this point.
            if (candidates.Count < 1)
            {
                plan.SkipReason = "no openings in run";
                enumLog.AppendLine("  run[" + run.RunIndex + "] opening chain skipped: no openings in run");
                skipReason = enumLog.ToString();
                return plan;
            }

            // Stations are measured from exteriorStartPoint. The two run-extent points go first,
            // and their Reference is null when no matching exterior-face endpoint was found.
            XYZ stationOrigin = exteriorStartPoint;
            List<RunChainPoint> stationCandidates = new List<RunChainPoint>();
            stationCandidates.Add(new RunChainPoint { Point = exteriorStartPoint, Kind = "run-extent", WallId = GalroLiaElementIdCompat.GetValue(facadeWallsInRun[0].Id), Reference = startEndpoint?.Reference, RunIndex = run.RunIndex });
            // The end extent's WallId comes from the last wall in list order, not necessarily from
            // the wall that reaches maxAlong.
            stationCandidates.Add(new RunChainPoint { Point = exteriorEndPoint, Kind = "run-extent", WallId = GalroLiaElementIdCompat.GetValue(facadeWallsInRun[facadeWallsInRun.Count - 1].Id), Reference = endEndpoint?.Reference, RunIndex = run.RunIndex });
            stationCandidates.AddRange(candidates);
            // The list returned by CollapseMergedJointDraftStations replaces the candidates, and
            // it is what both the log and plan.FinalStations report.
            stationCandidates = CollapseMergedJointDraftStations(stationCandidates, rawAxis, stationOrigin);

            enumLog.Append("  run[" + run.RunIndex + "] finalStationsMm=[");
            for (int index = 0; index < stationCandidates.Count; index++)
            {
                if (index > 0)
                {
                    enumLog.Append(",");
                }

                // Each station is logged as its distance from stationOrigin along the axis, in
                // millimetres. A point 2 ft past the origin prints 610.
                double projectedMm = (stationCandidates[index].Point - stationOrigin).DotProduct(rawAxis) * 304.8d;
                enumLog.Append(Math.Round(projectedMm, 0));
                if (!string.IsNullOrEmpty(stationCandidates[index].Kind))
                {
                    enumLog.Append("(").Append(stationCandidates[index].Kind).Append(")");
                }
            }

            enumLog.AppendLine("]");
            plan.FinalStations = stationCandidates;
            // A null SkipReason marks success, while skipReason still returns the full log.
            plan.SkipReason = null;
            skipReason = enumLog.ToString();
            return plan;
        }

        /// <summary>
        /// Returns true when the outward ray from the point reaches no accepted wall other than the
        /// host and the run walls, and returns false with the first blocker's ID otherwise. A null
        /// point or host returns false with ID -1, and a null wall list returns true.
        /// </summary>
        private static bool TryGetBlockingWallIdNearPoint(XYZ point, Wall hostWall, List<Wall> allAcceptedWalls, List<Wall> runWalls, int ownerSide, out long blockingWallId)
        {
            blockingWallId = -1L;
            if (point == null || hostWall == null)
            {
                return false;
            }

            // The ray follows the owner side's outward direction, not the host wall's own
            // orientation.
            XYZ outwardDirection = GetSideOutwardDirection(ownerSide);
            double wallHalfWidth = GetWallHalfWidth(hostWall);
            // The ray starts just past the host's outer face, offset by half width plus
            // ExposureForegroundTolFt, so the host itself isn't hit.
            XYZ rayOrigin = new XYZ(point.X, point.Y, 0d) + outwardDirection * (wallHalfWidth + ExposureForegroundTolFt);
            // Run walls are excluded, so other segments of the same facade never count as
            // blockers.
            HashSet<long> runWallIdSet = new HashSet<long>();
            if (runWalls != null)
            {
                foreach (Wall runWall in runWalls)
                {
                    if (runWall != null)
                    {
                        runWallIdSet.Add(GalroLiaElementIdCompat.GetValue(runWall.Id));
                    }
                }
            }
            if (allAcceptedWalls == null)
            {
                return true;
            }

            // Walls are checked in list order, and the first one the ray touches is reported.
            // Later walls are not checked.
            foreach (Wall candidateWall in allAcceptedWalls)
            {
                if (candidateWall == null || candidateWall.Id == hostWall.Id)
                {
                    continue;
                }

                if (runWallIdSet.Contains(GalroLiaElementIdCompat.GetValue(candidateWall.Id)))
                {
                    continue;
                }

                if (!TryGetWallAxis(candidateWall, out XYZ candidateStart, out XYZ candidateEnd))
                {
                    continue;
                }

                if (TryOutwardRayTouchesWall(rayOrigin, outwardDirection, ownerSide, candidateStart, candidateEnd, GetWallHalfWidth(candidateWall)))
                {
                    blockingWallId = GalroLiaElementIdCompat.GetValue(candidateWall.Id);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Samples the span at its 25, 50 and 75 percent points in plan. A span from (0,0) to (8,0)
        /// gives (2,0), (4,0) and (6,0).
        /// </summary>
        private static bool TryGetBlockingWallIdAlongCurtainSpan(Line spanLine, Wall hostWall, List<Wall> allAcceptedWalls, List<Wall> runWalls, int ownerSide, out long blockingWallId)
        {
            blockingWallId = -1L;
            if (spanLine == null || hostWall == null)
            {
                return false;
            }

            XYZ spanStart = spanLine.GetEndPoint(0);
            XYZ spanEnd = spanLine.GetEndPoint(1);
            XYZ[] testPoints = new XYZ[]
            {
                new XYZ(spanStart.X + (spanEnd.X - spanStart.X) * 0.25d, spanStart.Y + (spanEnd.Y - spanStart.Y) * 0.25d, 0d),
                new XYZ(spanStart.X + (spanEnd.X - spanStart.X) * 0.50d, spanStart.Y + (spanEnd.Y - spanStart.Y) * 0.50d, 0d),
                new XYZ(spanStart.X + (spanEnd.X - spanStart.X) * 0.75d, spanStart.Y + (spanEnd.Y - spanStart.Y) * 0.75d, 0d)
            };

            // A clear midpoint alone accepts the span, and the quarter points are then not tested.
            if (TryGetBlockingWallIdNearPoint(testPoints[1], hostWall, allAcceptedWalls, runWalls, ownerSide, out long blockingForMid))
            {
                return true;
            }

            // Once the midpoint is blocked, the loop tests it again along with the quarter points.
            // At most two of the three can then pass, so both quarter points must be clear.
            int okCount = 0;
            long lastBlocking = -1L;
            foreach (XYZ testPoint in testPoints)
            {
                if (TryGetBlockingWallIdNearPoint(testPoint, hostWall, allAcceptedWalls, runWalls, ownerSide, out long blocking))
                {
                    okCount += 1;
                }
                else if (blocking > 0L)
                {
                    lastBlocking = blocking;
                }
            }

            if (okCount >= 2)
            {
                return true;
            }

            // The reported blocker comes from the last blocked sample in 25-50-75 order, so a
            // blocked 75 percent point takes precedence over the midpoint.
            blockingWallId = lastBlocking;
            return false;
        }

        /// <summary>
        /// Projects each wall's axis ends onto axisDir to find the run's extent along the axis. The
        /// exterior-face start and end are then built by moving the averaged midpoint by
        /// wallHalfWidth along outwardDirection. The along values are measured from the world
        /// origin, in feet.
        /// </summary>
        private static bool TryResolveFullStackedDimensionBlockExtentsStraight(List<Wall> facadeWallsInRun, XYZ axisDir, XYZ outwardDirection, double wallHalfWidth, out XYZ startPlan, out XYZ endPlan, out FullStackExteriorFaceLocalEndpoint startEndpoint, out FullStackExteriorFaceLocalEndpoint endEndpoint, out double minAlong, out double maxAlong)
        {
            startPlan = null;
            endPlan = null;
            startEndpoint = null;
            endEndpoint = null;
            minAlong = 0d;
            maxAlong = 0d;

            if (facadeWallsInRun == null || facadeWallsInRun.Count < 1 || axisDir == null || outwardDirection == null)
            {
                return false;
            }

            // The bounds are seeded with MaxValue and MinValue so the first readable wall sets
            // both.
            minAlong = double.MaxValue;
            maxAlong = double.MinValue;
            XYZ midpointSum = XYZ.Zero;
            int midpointCount = 0;
            foreach (Wall facadeWall in facadeWallsInRun)
            {
                if (!TryGetWallAxis(facadeWall, out XYZ globalStart, out XYZ globalEnd))
                {
                    continue;
                }

                XYZ localStart = new XYZ(globalStart.X, globalStart.Y, 0d);
                XYZ localEnd = new XYZ(globalEnd.X, globalEnd.Y, 0d);
                double startAlong = localStart.DotProduct(axisDir);
                double endAlong = localEnd.DotProduct(axisDir);
                minAlong = Math.Min(minAlong, Math.Min(startAlong, endAlong));
                maxAlong = Math.Max(maxAlong, Math.Max(startAlong, endAlong));
                midpointSum += (localStart + localEnd) * 0.5d;
                midpointCount += 1;
            }

            // Fails when no wall gave an axis or when the projected span is under 0.01 ft.
            if (midpointCount < 1 || (maxAlong - minAlong) < 0.01d)
            {
                return false;
            }

            // Example: wall midpoints averaging (5,0), outwardDirection (0,1) and a 0.5 ft half
            // width give an origin of (5,0.5). With axis (1,0) its perpendicular part is (0,0.5),
            // so the ends become (minAlong,0.5) and (maxAlong,0.5).
            XYZ origin = new XYZ(midpointSum.X / midpointCount, midpointSum.Y / midpointCount, 0d) + outwardDirection * wallHalfWidth;
            double originAlong = origin.DotProduct(axisDir);
            XYZ originPerp = origin - axisDir * originAlong;
            startPlan = originPerp + axisDir * minAlong;
            endPlan = originPerp + axisDir * maxAlong;

            List<FullStackExteriorFaceLocalEndpoint> endpoints =
                new List<FullStackExteriorFaceLocalEndpoint>();
            // An exterior-face endpoint is kept only when its UnitXY is within about 18 degrees of
            // the axis, that is, when |dot| is at least 0.95.
            foreach (Wall facadeWall in facadeWallsInRun)
            {
                foreach (FullStackExteriorFaceLocalEndpoint candidateEndpoint in TryEnumerateFullStackExteriorFaceLocalEndpoints(facadeWall))
                {
                    if (candidateEndpoint == null || candidateEndpoint.UnitXY == null || candidateEndpoint.ExteriorFaceWorldEndpoint == null)
                    {
                        continue;
                    }

                    if (Math.Abs(candidateEndpoint.UnitXY.DotProduct(axisDir)) < 0.95d)
                    {
                        continue;
                    }

                    endpoints.Add(candidateEndpoint);
                }
            }

            // With at least two endpoints, the lowest and highest along the axis are matched
            // against the extents. Each is kept only when it lies within ata of minAlong or
            // maxAlong, otherwise its out value stays null.
            if (endpoints.Count >= 2)
            {
                endpoints = endpoints.OrderBy(endpointEntry => endpointEntry.ExteriorFaceWorldEndpoint.DotProduct(axisDir)).ToList();
                FullStackExteriorFaceLocalEndpoint startL = endpoints.First();
                FullStackExteriorFaceLocalEndpoint endL = endpoints.Last();
                double exposedStart = startL.ExteriorFaceWorldEndpoint.DotProduct(axisDir);
                double exposedEnd = endL.ExteriorFaceWorldEndpoint.DotProduct(axisDir);
                if (Math.Abs(exposedStart - minAlong) <= ata)
                {
                    startEndpoint = startL;
                }

                if (Math.Abs(exposedEnd - maxAlong) <= ata)
                {
                    endEndpoint = endL;
                }
            }

            // Returns true once the extents exist, whether or not any endpoints were matched.
            return true;
        }
    }
}
