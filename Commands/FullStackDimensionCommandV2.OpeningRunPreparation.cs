/*
 * Builds the dimension stations for one continuity run of facade walls seen from one cardinal
 * side. It flattens the run's reference wall into a plan direction and outward normal. It then
 * collects door and window edges, plus curtain wall endpoints, that have a clear outward ray.
 * Finally it places a dimension line outside the thickest wall and merges the run's two extent
 * points with the opening stations. Callers pass shared counters by ref; they accumulate across
 * runs. The per-run diagnostic text comes back through runDiag on every exit path. Success is
 * signalled by a null FailureReason on the returned OpeningDim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Every return path sets runDiag and a FailureReason, which is null only on full success.
        /// The ref counters are only incremented, never reset, so one set of counters can total
        /// many runs. Early failures still return a result whose Run is set, and any later failure
        /// keeps whatever WallDir, OutwardDir, projections or dimension line were already filled
        /// in.
        /// </summary>
        private static OpeningDim PrepareOpeningDimensionForRun(
            Document doc,
            ContinuityRun run,
            XYZ sideWallDir,
            int sideIndex,
            HashSet<long> acceptedFacadeWallIds,
            List<Wall> blockExteriorWalls,
            ref int candidateOpeningCount,
            ref int acceptedDirectlyVisibleCount,
            ref int rejectedBlockedCount,
            out string runDiag)
        {
            var localAcceptedFacadeWallIds = acceptedFacadeWallIds;
            var diag = new StringBuilder();
            var result = new OpeningDim { Run = run };
            // Null inputs are replaced with empty collections so later lookups cannot throw. An
            // empty accepted set still makes the run fail at the filter below.
            if (localAcceptedFacadeWallIds == null) localAcceptedFacadeWallIds = new HashSet<long>();
            if (blockExteriorWalls == null) blockExteriorWalls = new List<Wall>();

            if (run == null || run.Walls == null || run.Walls.Count < 1)
            {
                result.FailureReason = "empty run";
                diag.AppendLine("  run[?] skipped: empty run");
                runDiag = diag.ToString();
                return result;
            }

            // Only walls whose ids are in the accepted facade set take part; the run's own wall
            // list order is kept, which later decides the first and last wall used for the extent
            // stations.
            var runWalls = run.Walls.Where(w => localAcceptedFacadeWallIds.Contains(w.Id.GetValue())).ToList();
            if (runWalls.Count < 1)
            {
                result.FailureReason = "no accepted facade walls in run";
                diag.AppendLine("  run[" + run.Index + "] skipped: no accepted facade walls in run");
                runDiag = diag.ToString();
                return result;
            }

            // The preferred wall comes from a helper on the V3 command; if it returns null, the
            // first accepted wall is used, so the run always has a reference wall here.
            var referenceWall = FullStackDimensionCommandV3.SelectPreferredAlternateWall(runWalls) ?? runWalls[0];
            var loc = referenceWall.Location as LocationCurve;
            if (loc == null || !(loc.Curve is Line))
            {
                result.FailureReason = "run wall not straight";
                diag.AppendLine("  run[" + run.Index + "] skipped: run wall not straight");
                runDiag = diag.ToString();
                return result;
            }

            var line = loc.Curve as Line;
            // The direction is flattened to plan by dropping Z and renormalizing, so sloped
            // location lines still give a horizontal unit vector.
            var localWallDir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            localWallDir = new XYZ(localWallDir.X, localWallDir.Y, 0).Normalize();
            // Rotating the direction 90 degrees counter-clockwise gives the left-hand normal, e.g.
            // wall direction (1,0,0) gives (0,1,0).
            var localPerp = new XYZ(-localWallDir.Y, localWallDir.X, 0).Normalize();
            var localPerpOpp = -localPerp;
            var outward = FullStackDimensionCommandV3.FacadeCardinalOutward(sideIndex);
            // Whichever normal points more along the side's cardinal outward vector is chosen, and
            // ties go to localPerp. Example: localPerp (0,1,0) with outward (0,-1,0) gives dots -1
            // and 1, so (0,-1,0) is used.
            var localOutward = localPerp.DotProduct(outward) >= localPerpOpp.DotProduct(outward)
                ? localPerp
                : localPerpOpp;

            // The host orientation starts as the left normal and is flipped to agree with the
            // wall's own Orientation projected to plan. If that projection is shorter than 0.0001,
            // the wall's orientation is ignored.
            var localHostOrient = localPerp;
            var orient = referenceWall.Orientation;
            var hostOrient = new XYZ(orient.X, orient.Y, 0);
            if (hostOrient.GetLength() >= 0.0001)
            {
                hostOrient = hostOrient.Normalize();
                if (localHostOrient.DotProduct(hostOrient) < 0) localHostOrient = -localHostOrient;
            }

            // When the wall runs nearly parallel to the side direction (|dot| above 0.9) but
            // opposite to it, the direction is reversed. This makes stations increase the same way
            // for every run on this side, and the normal, the outward pick and the host
            // orientation are all recomputed from the flipped direction.
            if (sideWallDir != null && Math.Abs(localWallDir.DotProduct(sideWallDir)) > 0.9 && localWallDir.DotProduct(sideWallDir) < 0)
            {
                localWallDir = -localWallDir;
                localPerp = new XYZ(-localWallDir.Y, localWallDir.X, 0).Normalize();
                localPerpOpp = -localPerp;
                localOutward = localPerp.DotProduct(outward) >= localPerpOpp.DotProduct(outward)
                    ? localPerp
                    : localPerpOpp;
                localHostOrient = localPerp;
                if (hostOrient.GetLength() >= 0.0001 && localHostOrient.DotProduct(hostOrient) < 0)
                    localHostOrient = -localHostOrient;
            }

            result.WallDir = localWallDir;
            result.OutwardDir = localOutward;

            // The thickest wall in the run sets how far the dimension line sits from the
            // centreline. A wall whose Width throws is skipped, and if no positive width is found
            // the reference wall's half width is used.
            var maxHalfWidth = 0.0;
            foreach (var w in runWalls)
            {
                if (w == null) continue;
                try { maxHalfWidth = Math.Max(maxHalfWidth, w.Width * 0.5); } catch { }
            }
            if (maxHalfWidth <= 0) maxHalfWidth = referenceWall.Width * 0.5;

            var openingCount = 0;
            var basicCount = 0;
            var doorCount = 0;
            var windowCount = 0;
            var curtainSpanCount = 0;
            var opDiags = new List<OpeningStation>();
            var opDiag = new StringBuilder();

            // Ids of the run's accepted walls; insert hosts and final stations are both checked
            // against this set.
            var runWallIds = new HashSet<long>(runWalls.Select(w => w.Id.GetValue()));

            foreach (var host in runWalls)
            {
                if (host == null) continue;
                long hostId = host.Id.GetValue();
                if (!localAcceptedFacadeWallIds.Contains(hostId))
                {
                    opDiag.AppendLine("  openingType=wall, elementId=" + hostId
                        + ", hostWallId=" + hostId + ", hostAccepted=false, directlyVisible=false, blockingWallId=none"
                        + ", decision=rejected, reason=wall not in acceptedFacadeWallIds");
                    continue;
                }
                // A curtain wall is treated as a single span rather than searched for inserts. Its
                // two plan endpoints become stations if the span is visible from this side.
                if (IsCurtainWall(host))
                {
                    candidateOpeningCount++;

                    if (!runWallIds.Contains(hostId))
                    {
                        rejectedBlockedCount++;
                        opDiag.AppendLine("  openingType=curtainSpan, elementId=" + hostId
                            + ", hostWallId=" + hostId + ", hostAccepted=false, directlyVisible=false, blockingWallId=none"
                            + ", decision=rejected, reason=curtain wall not in runWallIds");
                        continue;
                    }

                    var cl = host.Location as LocationCurve;
                    var curtainLine = cl?.Curve as Line;
                    if (curtainLine == null)
                    {
                        rejectedBlockedCount++;
                        opDiag.AppendLine("  openingType=curtainSpan, elementId=" + hostId
                            + ", hostWallId=" + hostId + ", hostAccepted=true, directlyVisible=false, blockingWallId=none"
                            + ", decision=rejected, reason=no straight LocationCurve");
                        continue;
                    }

                    long curtainBlockingWallId;
                    if (!IsCurtainSpanDirectlyVisibleFromSide(curtainLine, host, blockExteriorWalls, runWalls, sideIndex, out curtainBlockingWallId))
                    {
                        rejectedBlockedCount++;
                        opDiag.AppendLine("  openingType=curtainSpan, elementId=" + hostId
                            + ", hostWallId=" + hostId + ", hostAccepted=true, directlyVisible=false"
                            + ", blockingWallId=" + (curtainBlockingWallId > 0 ? curtainBlockingWallId.ToString() : "none")
                            + ", decision=rejected, reason=outward ray blocked");
                        continue;
                    }

                    // Endpoints are flattened to Z=0 so all stations share one plan elevation.
                    // These stations carry no Inst, only the host id and a curtain-span label.
                    var start = new XYZ(curtainLine.GetEndPoint(0).X, curtainLine.GetEndPoint(0).Y, 0.0);
                    var end = new XYZ(curtainLine.GetEndPoint(1).X, curtainLine.GetEndPoint(1).Y, 0.0);
                    opDiags.Add(new OpeningStation { Pt = start, Rm = "curtain-span", HostWallId = hostId, RunIndex = run.Index });
                    opDiags.Add(new OpeningStation { Pt = end, Rm = "curtain-span", HostWallId = hostId, RunIndex = run.Index });
                    curtainSpanCount++;
                    acceptedDirectlyVisibleCount++;
                    opDiag.AppendLine("  openingType=curtainSpan, elementId=" + hostId
                        + ", hostWallId=" + hostId + ", hostAccepted=true, directlyVisible=true"
                        + ", blockingWallId=none, decision=accepted");
                    continue;
                }

                // basicCount counts non-curtain hosts examined. openingCount adds every insert
                // returned, including ones that are not doors or windows. The four flags ask Revit
                // to include rectangular openings, shadows, embedded walls and shared embedded
                // inserts.
                basicCount++;
                var inserts = host.FindInserts(true, true, true, true);
                var insertCount = inserts != null ? inserts.Count : 0;
                openingCount += insertCount;
                if (inserts == null) continue;

                foreach (var insertId in inserts)
                {
                    // Non-family inserts and family instances outside the door and window
                    // categories are skipped without touching candidateOpeningCount.
                    var inst = doc.GetElement(insertId) as FamilyInstance;
                    if (inst?.Category == null) continue;
                    bool isDoor = inst.Category.Id.CategoryIdEquals(BuiltInCategory.OST_Doors);
                    bool isWin = inst.Category.Id.CategoryIdEquals(BuiltInCategory.OST_Windows);
                    if (!isDoor && !isWin) continue;

                    candidateOpeningCount++;
                    var openingType = isDoor ? "door" : "window";
                    // The insert's own Host is checked, not the wall being looped over, because
                    // shared embedded inserts can belong to a different wall. A host outside this
                    // run is rejected.
                    var insertHostWall = inst.Host as Wall;
                    long insertHostWallId = insertHostWall != null ? insertHostWall.Id.GetValue() : 0L;
                    bool hostInRunWallIds = insertHostWall != null && runWallIds.Contains(insertHostWallId);

                    if (insertHostWall == null)
                    {
                        rejectedBlockedCount++;
                        opDiag.AppendLine("  openingType=" + openingType + ", elementId=" + inst.Id.GetValue()
                            + ", hostWallId=n/a, hostAccepted=false, directlyVisible=false, blockingWallId=none"
                            + ", decision=rejected, reason=Host is not a Wall");
                        continue;
                    }
                    if (!hostInRunWallIds)
                    {
                        rejectedBlockedCount++;
                        opDiag.AppendLine("  openingType=" + openingType + ", elementId=" + inst.Id.GetValue()
                            + ", hostWallId=" + insertHostWallId + ", hostAccepted=false, directlyVisible=false, blockingWallId=none"
                            + ", decision=rejected, reason=host not in runWallIds");
                        continue;
                    }

                    var lp = inst.Location as LocationPoint;
                    if (lp == null)
                    {
                        rejectedBlockedCount++;
                        opDiag.AppendLine("  openingType=" + openingType + ", elementId=" + inst.Id.GetValue()
                            + ", hostWallId=" + insertHostWallId + ", hostAccepted=true, directlyVisible=false, blockingWallId=none"
                            + ", decision=rejected, reason=no LocationPoint");
                        continue;
                    }

                    // A non-positive width would collapse the two edge stations onto one point, so
                    // such inserts are rejected.
                    var width = GetFamilyWidth(inst);
                    if (width <= 0)
                    {
                        rejectedBlockedCount++;
                        opDiag.AppendLine("  openingType=" + openingType + ", elementId=" + inst.Id.GetValue()
                            + ", hostWallId=" + insertHostWallId + ", hostAccepted=true, directlyVisible=false, blockingWallId=none"
                            + ", decision=rejected, reason=width<=0");
                        continue;
                    }

                    // Visibility is tested from the insert's location point flattened to plan,
                    // against the insert's actual host wall.
                    var pt3 = new XYZ(lp.Point.X, lp.Point.Y, 0.0);
                    long openingBlockingWallId;
                    if (!IsOpeningDirectlyVisibleFromSide(pt3, insertHostWall, blockExteriorWalls, runWalls, sideIndex, out openingBlockingWallId))
                    {
                        rejectedBlockedCount++;
                        opDiag.AppendLine("  openingType=" + openingType + ", elementId=" + inst.Id.GetValue()
                            + ", hostWallId=" + insertHostWallId + ", hostAccepted=true, directlyVisible=false"
                            + ", blockingWallId=" + (openingBlockingWallId > 0 ? openingBlockingWallId.ToString() : "none")
                            + ", decision=rejected, reason=outward ray blocked");
                        continue;
                    }

                    if (isDoor) doorCount++;
                    if (isWin) windowCount++;
                    // The opening edges are centre minus and plus half the family width along the
                    // run direction. Example: a centre at x=10 ft with width 3 ft and direction
                    // (1,0,0) gives edges at 8.5 and 11.5 ft.
                    var leftPt = pt3 - localWallDir * (width / 2.0);
                    var rightPt = pt3 + localWallDir * (width / 2.0);
                    opDiags.Add(new OpeningStation { Pt = leftPt, Inst = inst, Rm = openingType, HostWallId = insertHostWallId, RunIndex = run.Index });
                    opDiags.Add(new OpeningStation { Pt = rightPt, Inst = inst, Rm = openingType, HostWallId = insertHostWallId, RunIndex = run.Index });
                    acceptedDirectlyVisibleCount++;
                    opDiag.AppendLine("  openingType=" + openingType + ", elementId=" + inst.Id.GetValue()
                        + ", hostWallId=" + insertHostWallId + ", hostAccepted=true, directlyVisible=true"
                        + ", blockingWallId=none, decision=accepted");
                }
            }

            // Only stations that have a point and a host wall inside this run survive into the
            // merge.
            opDiags = opDiags.Where(d => d.Pt != null && runWallIds.Contains(d.HostWallId)).ToList();

            // The extent helper works from the reference wall's half width, not the run maximum.
            // The projections it returns are in feet along localWallDir and are stored in
            // millimetres using 304.8 mm per foot.
            var referenceHalfWidth = referenceWall.Width / 2.0;
            if (!TryGetOpeningRunOuterExtentPoints(
                    runWalls,
                    localWallDir,
                    localHostOrient,
                    referenceHalfWidth,
                    out var startPt,
                    out var endPt,
                    out var startLabelSrc,
                    out var endLabelSrc,
                    out var startProjFt,
                    out var endProjFt))
            {
                result.FailureReason = "could not resolve run extents";
                diag.AppendLine("  run[" + run.Index + "] facadeLineMm=" + Math.Round(run.FacadeLineFt * 304.8, 0)
                    + ", wallIds=[" + string.Join(",", runWallIds.OrderBy(x => x)) + "]"
                    + ", skipped: could not resolve run extents"
                    + ", basic=" + basicCount + ", FindInserts=" + openingCount + ", doors=" + doorCount
                    + ", windows=" + windowCount + ", curtainSpans=" + curtainSpanCount);
                diag.Append(opDiag.ToString());
                runDiag = diag.ToString();
                return result;
            }
            result.ProjectedStartMm = startProjFt * 304.8;
            result.ProjectedEndMm = endProjFt * 304.8;

            // The run centre is the average of the plan midpoints of every wall whose segment can
            // be resolved. Walls without a segment are left out of both the sum and the count.
            var centroid = XYZ.Zero;
            var wallCount = 0;
            foreach (var w in runWalls)
            {
                XYZ segStart, segEnd;
                if (TryGetWallPlanSegment(w, out segStart, out segEnd))
                {
                    centroid += new XYZ((segStart.X + segEnd.X) * 0.5, (segStart.Y + segEnd.Y) * 0.5, 0.0);
                    wallCount++;
                }
            }
            if (wallCount < 1)
            {
                result.FailureReason = "could not resolve run centreline";
                diag.AppendLine("  run[" + run.Index + "] skipped: could not resolve run centreline");
                diag.Append(opDiag.ToString());
                runDiag = diag.ToString();
                return result;
            }

            centroid /= wallCount;
            // Subtracting the along-wall component leaves the point on the run's line nearest the
            // plan origin. Adding a projection along localWallDir then recovers positions on that
            // line. Example: direction (1,0,0) and centroid (20,5,0) give a base of (0,5,0).
            var centroidProj = centroid.DotProduct(localWallDir);
            var centroidLineBase = centroid - localWallDir * centroidProj;
            // Offsetting by the largest half width plus the clear distance keeps the line that
            // clear distance beyond the thickest wall's face, measured from the averaged
            // centreline. Example: a 0.5 ft half width with direction (1,0,0) and outward (0,-1,0)
            // moves the base from (0,5,0) to y = 5 - (0.5 + clear).
            var totalCentrelineOffset = maxHalfWidth + LocalOpeningRunClearOffsetFt;
            var dimBaseLine = centroidLineBase + localOutward * totalCentrelineOffset;

            result.DimLineStart = dimBaseLine + localWallDir * startProjFt;
            result.DimLineEnd = dimBaseLine + localWallDir * endProjFt;

            diag.AppendLine("  run[" + run.Index + "] side=" + FullStackDimensionCommandV3.SideName(sideIndex)
                + ", wallIds=[" + string.Join(",", runWallIds.OrderBy(x => x)) + "]"
                + ", localWallDir=(" + Math.Round(localWallDir.X, 3) + "," + Math.Round(localWallDir.Y, 3) + ")"
                + ", outwardDir=(" + Math.Round(localOutward.X, 3) + "," + Math.Round(localOutward.Y, 3) + ")"
                + ", facadeCentrelineMm=" + Math.Round(run.FacadeLineFt * 304.8, 0)
                + ", clearFromExteriorFaceMm=" + Math.Round(LocalOpeningRunClearOffsetFt * 304.8, 0)
                + ", maxHalfWidthMm=" + Math.Round(maxHalfWidth * 304.8, 0)
                + ", totalCentrelineOffsetMm=" + Math.Round(totalCentrelineOffset * 304.8, 0)
                + ", dimStart=(" + Math.Round(result.DimLineStart.X * 304.8, 0) + "," + Math.Round(result.DimLineStart.Y * 304.8, 0) + ")mm"
                + ", dimEnd=(" + Math.Round(result.DimLineEnd.X * 304.8, 0) + "," + Math.Round(result.DimLineEnd.Y * 304.8, 0) + ")mm"
                + ", projectedStartMm=" + Math.Round(result.ProjectedStartMm, 0)
                + ", projectedEndMm=" + Math.Round(result.ProjectedEndMm, 0)
                + ", basicExamined=" + basicCount + ", FindInserts=" + openingCount
                + ", doors=" + doorCount + ", windows=" + windowCount + ", curtainSpans=" + curtainSpanCount);
            if (opDiag.Length > 0) diag.Append(opDiag.ToString());

            // The dimension line and projections are already stored here, so a run without
            // openings still returns usable geometry alongside its failure reason.
            if (opDiags.Count < 1)
            {
                result.FailureReason = "no openings in run";
                diag.AppendLine("  run[" + run.Index + "] opening chain skipped: no openings in run");
                runDiag = diag.ToString();
                return result;
            }

            // The two run extent points bracket the opening stations, and the start point is the
            // origin for station distances. Deduplication runs on the combined list, so an opening
            // edge that lands on an extent can merge with it.
            var originPt = startPt;
            var merged = new List<OpeningStation>();
            merged.Add(new OpeningStation { Pt = startPt, Rm = "run-extent", HostWallId = runWalls[0].Id.GetValue(), Inst = startLabelSrc?.Inst, RunIndex = run.Index });
            merged.Add(new OpeningStation { Pt = endPt, Rm = "run-extent", HostWallId = runWalls[runWalls.Count - 1].Id.GetValue(), Inst = endLabelSrc?.Inst, RunIndex = run.Index });
            merged.AddRange(opDiags);
            merged = DeduplicateOpeningPositions(merged, localWallDir, originPt);

            diag.Append("  run[" + run.Index + "] finalStationsMm=[");
            for (var i = 0; i < merged.Count; i++)
            {
                if (i > 0) diag.Append(",");
                // Each logged station is its signed distance from the start point along the run
                // direction, converted from feet to millimetres.
                var station = (merged[i].Pt - originPt).DotProduct(localWallDir) * 304.8;
                diag.Append(Math.Round(station, 0));
                if (!string.IsNullOrEmpty(merged[i].Rm)) diag.Append("(" + merged[i].Rm + ")");
            }
            diag.AppendLine("]");

            result.Openings = merged;
            result.FailureReason = null;
            runDiag = diag.ToString();
            return result;
        }

        /// <summary>True if a ray from the opening point (Z=0), started just past the host
        /// wall face and shot along the side's outward direction, does not hit any other
        /// exterior wall. Walls in the current run (sameRunWalls) are excluded.</summary>
        private static bool IsOpeningDirectlyVisibleFromSide(
            XYZ openingPoint,
            Wall hostWall,
            List<Wall> blockExteriorWalls,
            List<Wall> sameRunWalls,
            int side,
            out long blockingWallId)
        {
            // The out value stays -1 unless a specific blocking wall is found, so callers test it
            // for a positive value before reporting it.
            blockingWallId = -1L;
            if (openingPoint == null || hostWall == null) return false;

            var outward = FullStackDimensionCommandV3.FacadeCardinalOutward(side);
            var hostHalf = GetWallHalfWidth(hostWall);
            // The ray starts beyond the host wall's half width plus a tolerance, measured along
            // the side's cardinal outward vector rather than the wall's own normal.
            var rayOrigin = new XYZ(openingPoint.X, openingPoint.Y, 0.0) + outward * (hostHalf + ExposureForegroundTolFt);

            var sameRunIds = new HashSet<long>();
            if (sameRunWalls != null)
            {
                foreach (var w in sameRunWalls)
                {
                    if (w != null) sameRunIds.Add(w.Id.GetValue());
                }
            }

            // With no walls to test against, the opening counts as visible; only null inputs
            // return false.
            if (blockExteriorWalls == null) return true;

            foreach (var other in blockExteriorWalls)
            {
                if (other == null) continue;
                // The host wall and every wall in the same run are skipped, so only walls outside
                // this run can block.
                if (other.Id == hostWall.Id) continue;
                long oid = other.Id.GetValue();
                if (sameRunIds.Contains(oid)) continue;

                XYZ oa, ob;
                if (!TryGetWallPlanSegment(other, out oa, out ob)) continue;
                // The first wall hit stops the search, so only one blocking id is reported even if
                // several walls lie in the ray's path.
                if (DoesOutwardRayHitWall(rayOrigin, outward, side, oa, ob, GetWallHalfWidth(other)))
                {
                    blockingWallId = oid;
                    return false;
                }
            }
            return true;
        }

        /// <summary>True if the curtain span's midpoint, or at least two of its sample points
        /// at 25%, 50% and 75% of its length, pass IsOpeningDirectlyVisibleFromSide.</summary>
        private static bool IsCurtainSpanDirectlyVisibleFromSide(
            Line curtainLine,
            Wall hostWall,
            List<Wall> blockExteriorWalls,
            List<Wall> sameRunWalls,
            int side,
            out long blockingWallId)
        {
            blockingWallId = -1L;
            if (curtainLine == null || hostWall == null) return false;

            var start = curtainLine.GetEndPoint(0);
            var end = curtainLine.GetEndPoint(1);
            var samplePoints = new XYZ[]
            {
                new XYZ(
                    start.X + (end.X - start.X) * FacadeVisibilityMinFraction,
                    start.Y + (end.Y - start.Y) * FacadeVisibilityMinFraction,
                    0.0),
                new XYZ(
                    start.X + (end.X - start.X) * 0.5,
                    start.Y + (end.Y - start.Y) * 0.5,
                    0.0),
                new XYZ(
                    start.X + (end.X - start.X) * 0.75,
                    start.Y + (end.Y - start.Y) * 0.75,
                    0.0)
            };
            // The midpoint alone decides visibility first; its blocking id is discarded because a
            // visible midpoint ends the check.
            long reuseSinkBlockId;
            if (IsOpeningDirectlyVisibleFromSide(samplePoints[1], hostWall, blockExteriorWalls, sameRunWalls, side, out reuseSinkBlockId))
            {
                return true;
            }

            // The loop tests the midpoint again, and it is known to be blocked at this point. So
            // two visible samples means both the first and last sample must be visible.
            var visibleCount = 0;
            long lastBlockingWallId = -1L;
            foreach (var samplePoint in samplePoints)
            {
                long sampleBlockingWallId;
                if (IsOpeningDirectlyVisibleFromSide(samplePoint, hostWall, blockExteriorWalls, sameRunWalls, side, out sampleBlockingWallId))
                {
                    visibleCount++;
                    continue;
                }

                // The reported blocker is the last sample's blocking wall with a positive id, or
                // -1 if none was recorded.
                if (sampleBlockingWallId > 0)
                {
                    lastBlockingWallId = sampleBlockingWallId;
                }
            }

            if (visibleCount >= 2) return true;

            blockingWallId = lastBlockingWallId;
            return false;
        }

    } // class FullStackDimensionCommandV2
} // namespace RevitAIPlugin.Commands
