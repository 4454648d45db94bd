/*
 * Finds dimension references for opening jambs on mullions, decides whether each opening punch can
 * be seen from one side of the plan, and writes diagnostic text about both. Jamb lookup pulls the
 * mullion's solids with their transforms, keeps planar faces that are close to vertical and carry
 * a usable reference, and asks FindVerticalBoundaryEdge for each face's station. It then keeps the
 * face nearest the target station, with tie-breaks. Visibility samples three points across the
 * punch and casts each from in front of the host wall against the other walls, filtering them by
 * station overlap and depth before calling RayHitsFacadeCluster. The remaining methods format
 * key=value records and per-side interval reports, and write them to one log file under the temp
 * folder, which BeginLogging clears and AppendLog extends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        // Picks the vertical mullion face whose station lies closest to the target station.
        private static bool TryResolveMullionJambReference(
            Document doc,
            ViewPlan plan,
            Mullion mullion,
            XYZ anchorPoint,
            double targetStation,
            bool isStartJamb,
            out Reference reference,
            out XYZ referencePoint,
            out BoundaryStationResultV4 resolution)
        {
            // The outputs are cleared first, so every early return of false leaves all three null.
            reference = null;
            referencePoint = null;
            resolution = null;

            // Without a mullion or an anchor point there is nothing to measure from, so no
            // geometry is read.
            if (mullion == null || anchorPoint == null)
                return false;

            // ComputeReferences makes Revit attach a Reference to each face, and a dimension
            // cannot use a face without one. IncludeNonVisibleObjects also brings in geometry that
            // would otherwise be left out.
            Options options = new Options();
            options.ComputeReferences = true;
            options.IncludeNonVisibleObjects = true;
            // With a plan, the geometry is taken as that view shows it. Without one, model
            // geometry is used.
            if (plan != null)
                options.View = plan;

            GeometryElement geometry = null;
            try
            {
                // A failure to read the geometry is treated the same as having none, and the
                // method returns false.
                geometry = mullion.get_Geometry(options);
            }
            catch
            {
                geometry = null;
            }

            if (geometry == null)
                return false;

            List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
            // CollectSolids flattens the geometry tree into solids, each paired with the transform
            // that places it. Each call starts with a fresh empty set.
            CollectSolids(geometry, Transform.Identity, solids, new HashSet<long>());

            JambFaceCandidateV4 bestFace = null;
            BoundaryStationResultV4 bestResolution = null;
            // Starting at double.MaxValue makes the first face that passes every filter become the
            // best one.
            double bestDistance = double.MaxValue;
            for (int i = 0; i < solids.Count; i++)
            {
                Solid solid = solids[i].Item1;
                // A missing transform is treated as identity, so the face data is used as it
                // stands.
                Transform transform = solids[i].Item2 ?? Transform.Identity;
                if (solid.Faces == null)
                    continue;

                foreach (Face face in solid.Faces)
                {
                    // Only planar faces can give a jamb plane, so curved faces are skipped.
                    PlanarFace planarFace = face as PlanarFace;
                    if (planarFace == null)
                        continue;

                    Reference faceReference = null;
                    try
                    {
                        // Reading the reference is guarded, and a face whose reference throws, is
                        // null or fails IsResolvableReference cannot be dimensioned, so it is
                        // skipped.
                        faceReference = planarFace.Reference;
                    }
                    catch
                    {
                        faceReference = null;
                    }

                    if (faceReference == null || !IsResolvableReference(doc, faceReference))
                        continue;

                    XYZ normal = planarFace.FaceNormal;
                    try
                    {
                        // The normal is moved into the same coordinates as the anchor. If the
                        // transform throws, the untransformed normal is kept.
                        normal = transform.OfVector(normal);
                    }
                    catch
                    {
                    }

                    // A unit normal with an absolute Z above 0.3 belongs to a top, a bottom or a
                    // steep slope. Since asin(0.3) is about 17.5 degrees, faces tilted more than
                    // that from vertical are dropped.
                    if (Math.Abs(normal.Z) > 0.3)
                        continue;

                    // FindVerticalBoundaryEdge supplies the face's station along the axis and its
                    // point. Faces where it reports nothing found are ignored.
                    BoundaryStationResultV4 candidate = FindVerticalBoundaryEdge(doc, planarFace, anchorPoint, targetStation, isStartJamb, transform);
                    if (candidate == null || !candidate.Found)
                        continue;

                    // For example, a target of 10.00 ft and a candidate station of 10.02 ft give a
                    // distance of 0.02 ft.
                    double distance = Math.Abs(candidate.Station - targetStation);
                    // Faces whose station lies farther than OpeningBoundaryEdgeTargetTolFt from the
                    // target are rejected outright, even when nothing better exists, and the method
                    // then returns false.
                    if (distance > OpeningBoundaryEdgeTargetTolFt)
                        continue;

                    double area = 0.0;
                    try
                    {
                        area = planarFace.Area;
                    }
                    catch
                    {
                        area = 0.0;
                    }

                    bool isBetter = false;
                    // A candidate must beat the current best by more than
                    // OpeningBoundaryEdgeTieTolFt to win on distance alone. Smaller gaps count as a
                    // tie.
                    if (bestFace == null || distance < bestDistance - OpeningBoundaryEdgeTieTolFt)
                    {
                        isBetter = true;
                    }
                    else if (Math.Abs(distance - bestDistance) <= OpeningBoundaryEdgeTieTolFt)
                    {
                        // Inside the tie band, a start jamb prefers the smaller station and an end
                        // jamb the larger, so the outermost face wins. When the stations are equal
                        // within 1e-9, the larger face area wins. For example, a start jamb with a
                        // best station of 5.000 loses to a tied candidate at 4.999.
                        if (isStartJamb && candidate.Station < bestResolution.Station)
                            isBetter = true;
                        else if (!isStartJamb && candidate.Station > bestResolution.Station)
                            isBetter = true;
                        else if (Math.Abs(candidate.Station - bestResolution.Station) <= 1e-9 && area > bestFace.Area)
                            isBetter = true;
                    }

                    if (isBetter)
                    {
                        bestDistance = distance;
                        bestResolution = candidate;
                        // The stored point is flattened into the plan, and Dot is filled with the
                        // same station value.
                        bestFace = new JambFaceCandidateV4
                        {
                            Face = planarFace,
                            Transform = transform,
                            Reference = faceReference,
                            Point = FlattenToPlan(candidate.Point),
                            Station = candidate.Station,
                            Dot = candidate.Station,
                            Area = area
                        };
                    }
                }
            }

            // If no face passed the filters, the method returns false with the outputs still null.
            if (bestFace == null || bestResolution == null)
                return false;

            // Only the winning face's reference, its plan point and its boundary result leave the
            // method.
            reference = bestFace.Reference;
            referencePoint = bestFace.Point;
            resolution = bestResolution;
            return true;
        }

        /// <summary>
        /// A reference counts as usable only when its element id is valid, the element exists in
        /// the document and the reference turns into a non-empty stable string. Any exception along
        /// the way gives false.
        /// </summary>
        private static bool IsResolvableReference(Document doc, Reference reference)
        {
            if (reference == null || doc == null)
                return false;

            try
            {
                ElementId elementId = reference.ElementId;
                if (elementId == null || elementId == ElementId.InvalidElementId)
                    return false;

                if (doc.GetElement(elementId) == null)
                    return false;

                if (string.IsNullOrEmpty(reference.ConvertToStableRepresentation(doc)))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null in place of an exception, so callers can store the result directly, such as
        /// the start and end stable references written to the log.
        /// </summary>
        private static string GetStableRepresentation(Document doc, Reference reference)
        {
            if (doc == null || reference == null)
                return null;

            try
            {
                return reference.ConvertToStableRepresentation(doc);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This overload runs the full check and drops the count of clear samples.
        /// </summary>
        private static bool IsPunchVisible(OpeningPunchCandidateV4 punch, List<Wall> walls, XYZ depthDirection, XYZ stationAxis, out long blockingWallId, out string reason)
        {
            int clearSamples;
            return IsPunchVisible(punch, walls, depthDirection, stationAxis, out blockingWallId, out reason, out clearSamples);
        }

        // Samples the punch at 25%, 50% and 75% of its span; visible when at least two samples are clear.
        private static bool IsPunchVisible(OpeningPunchCandidateV4 punch, List<Wall> walls, XYZ depthDirection, XYZ stationAxis, out long blockingWallId, out string reason, out int clearSamples)
        {
            // The outputs are set before any return: no blocker, no reason, zero clear samples.
            blockingWallId = 0L;
            reason = null;
            clearSamples = 0;

            // Missing data is reported with the same "blocked from side" reason as a real block,
            // but blockingWallId stays 0.
            if (punch == null || punch.HostWall == null || punch.CandidateEdgeA == null || punch.CandidateEdgeB == null || depthDirection == null || stationAxis == null)
            {
                reason = "blocked from side";
                return false;
            }

            XYZ edgeA = punch.CandidateEdgeA;
            XYZ edgeB = punch.CandidateEdgeB;
            double[] sampleFractions = new double[] { 0.25, 0.5, 0.75 };
            int clearCount = 0;
            Dictionary<long, int> blockerCounts = new Dictionary<long, int>();
            for (int i = 0; i < sampleFractions.Length; i++)
            {
                double t = sampleFractions[i];
                // Samples are interpolated in plan with Z forced to 0. For example, edges at (0,0)
                // and (4,0) give samples at x = 1, 2 and 3.
                XYZ samplePoint = new XYZ(edgeA.X + (edgeB.X - edgeA.X) * t, edgeA.Y + (edgeB.Y - edgeA.Y) * t, 0.0);
                long sampleBlockerId;
                if (IsSampleVisible(samplePoint, punch, walls, depthDirection, stationAxis, out sampleBlockerId))
                {
                    clearCount++;
                }
                else if (sampleBlockerId > 0L)
                {
                    if (!blockerCounts.ContainsKey(sampleBlockerId))
                        blockerCounts[sampleBlockerId] = 0;
                    blockerCounts[sampleBlockerId]++;
                }
            }

            clearSamples = clearCount;
            if (clearCount >= 2)
            {
                reason = "visible from side";
                return true;
            }

            // The blocker reported is the wall that blocked the most samples. Only a strictly
            // larger count replaces it, so on a tie the first entry enumerated stays. For example,
            // counts {12:1, 30:2} give 30. If no blocked sample had an id, the result stays 0.
            long mostFrequentBlocker = 0L;
            int mostFrequentCount = 0;
            foreach (KeyValuePair<long, int> entry in blockerCounts)
            {
                if (entry.Value > mostFrequentCount)
                {
                    mostFrequentCount = entry.Value;
                    mostFrequentBlocker = entry.Key;
                }
            }

            blockingWallId = mostFrequentBlocker;
            reason = "blocked from side";
            return false;
        }

        private static bool IsSampleVisible(XYZ samplePoint, OpeningPunchCandidateV4 punch, List<Wall> walls, XYZ depthDirection, XYZ stationAxis, out long blockingWallId)
        {
            blockingWallId = 0L;
            // A missing sample point, host wall or station axis makes the sample count as blocked
            // with no blocker id.
            if (samplePoint == null || punch.HostWall == null || stationAxis == null)
                return false;

            double hostHalfWidth = GetWallHalfWidth(punch.HostWall);
            // The ray starts past the host wall's half width plus ExposureForegroundTolFt along the
            // viewing depth, so the host wall's own faces cannot block it.
            XYZ rayOrigin = new XYZ(samplePoint.X, samplePoint.Y, 0.0) + depthDirection * (hostHalfWidth + ExposureForegroundTolFt);
            long hostWallId = punch.HostWallId;
            long sourceElementId = punch.SourceId;
            // The side index passed to RayHitsFacadeCluster comes from the depth direction through
            // SideByNormal.
            int side = SideByNormal(depthDirection);
            double sampleStation = samplePoint.DotProduct(stationAxis);
            // With no wall list there is nothing that can block, so the sample is clear.
            if (walls == null)
                return true;

            foreach (Wall wall in walls)
            {
                if (wall == null || wall.Id == null)
                    continue;

                // Element ids are read as longs through GalroLiaElementIdCompat. The host wall,
                // the opening's own source element and walls whose flat endpoints cannot be read
                // are never treated as blockers.
                long wallId = GalroLiaElementIdCompat.GetValue(wall.Id);
                XYZ wallStart, wallEnd;
                if (wallId == hostWallId || wallId == sourceElementId || !TryGetFlatEndpoints(wall, out wallStart, out wallEnd))
                    continue;

                // For example, with a punch spanning 10 to 14 ft and a wall spanning 13 to 20 ft,
                // a sample at 13.5 lies inside the wall's range. The overlap with the punch is
                // min(20,14) - max(13,10) = 1 ft, so the wall is tested further.
                double startStation = wallStart.DotProduct(stationAxis);
                double endStation = wallEnd.DotProduct(stationAxis);
                double minStation = Math.Min(startStation, endStation);
                double maxStation = Math.Max(startStation, endStation);
                // A wall must span the sample's station, within FaceStationDedupTolFt, to block it.
                if (sampleStation < minStation - FaceStationDedupTolFt || sampleStation > maxStation + FaceStationDedupTolFt)
                    continue;
                // It must also overlap the opening's own station range by more than
                // FaceStationDedupTolFt. Walls that only touch an end of the opening are ignored.
                if (Math.Min(maxStation, punch.End) - Math.Max(minStation, punch.Start) <= FaceStationDedupTolFt)
                    continue;

                // The depth used here is the wall's most forward face along the viewing direction.
                double wallDepth = GetWallForegroundDepth(wall, stationAxis, depthDirection);
                // Only walls whose near face lies in front of the host depth by more than
                // ExposureForegroundTolFt can block. Walls level with or behind the opening are
                // skipped.
                if (wallDepth <= punch.HostDepth + ExposureForegroundTolFt)
                    continue;

                // For a curtain wall punch, a non-curtain wall whose depth is within both half
                // widths plus ExposureForegroundTolFt of the host is treated as part of the same
                // run and is not a blocker.
                if (punch.Kind == OpeningPunchType.CurtainWall && !IsCurtainWall(wall))
                {
                    // For example, half widths of 0.5 and 0.4 ft with a tolerance t give a band of
                    // 0.9 + t ft. A basic wall whose front sits within that band of the curtain
                    // host's depth is skipped.
                    double depthTolerance = GetWallHalfWidth(wall) + hostHalfWidth + ExposureForegroundTolFt;
                    if (Math.Abs(wallDepth - punch.HostDepth) <= depthTolerance)
                        continue;
                }

                // The first wall in list order that the ray hits decides the result. The wall
                // reported is therefore the first one hit in the list, not necessarily the
                // nearest.
                if (RayHitsFacadeCluster(rayOrigin, depthDirection, side, wallStart, wallEnd, GetWallHalfWidth(wall)))
                {
                    blockingWallId = wallId;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps a plan direction to a side index: Y below -0.5 gives 0, X above 0.5 gives 1, Y
        /// above 0.5 gives 2, and everything else gives 3, including a zero vector. A null
        /// direction gives 1. Because the Y test comes first, (0.6, -0.6) gives 0.
        /// </summary>
        private static int SideByNormal(XYZ normal)
        {
            if (normal == null)
                return 1;
            if (normal.Y < -0.5)
                return 0;
            if (normal.X > 0.5)
                return 1;
            if (normal.Y > 0.5)
                return 2;
            return 3;
        }

        /// <summary>
        /// Returns 0 when the wall or direction is null or the endpoints cannot be read.
        /// </summary>
        private static double GetWallForegroundDepth(Wall wall, XYZ stationAxis, XYZ depthDirection)
        {
            if (wall == null || depthDirection == null)
                return 0.0;

            XYZ wallStart, wallEnd;
            if (!TryGetFlatEndpoints(wall, out wallStart, out wallEnd))
                return 0.0;

            // The wall's two faces are found by offsetting its midpoint by half the wall width
            // along the orientation, both ways, and the more forward face is returned.
            XYZ midpoint = (wallStart + wallEnd) * 0.5;
            double halfWidth = GetWallHalfWidth(wall);
            XYZ orientation = null;
            try
            {
                orientation = wall.Orientation;
            }
            catch
            {
                orientation = null;
            }

            if (orientation != null)
            {
                XYZ planOrientation = new XYZ(orientation.X, orientation.Y, 0.0);
                if (planOrientation.GetLength() > 1e-9)
                {
                    planOrientation = planOrientation.Normalize();
                    double frontDepth = (midpoint + planOrientation * halfWidth).DotProduct(depthDirection);
                    double backDepth = (midpoint - planOrientation * halfWidth).DotProduct(depthDirection);
                    // For example, a midpoint depth of 20 ft with a 0.5 ft half width facing along
                    // the depth gives max(20.5, 19.5) = 20.5. A wall perpendicular to the depth
                    // gives 20 on both faces.
                    return Math.Max(frontDepth, backDepth);
                }
            }

            // Without a usable plan orientation, the wall is assumed to face straight along the
            // depth, giving the midpoint depth plus the half width.
            return midpoint.DotProduct(depthDirection) + halfWidth;
        }

        private static bool IsWallParallelToAxis(Wall wall, XYZ axis)
        {
            if (wall == null || axis == null)
                return false;

            // Only walls located by a straight line can be judged. Arcs and other curves return
            // false.
            LocationCurve locationCurve = wall.Location as LocationCurve;
            Line line = locationCurve != null ? locationCurve.Curve as Line : null;
            if (line == null)
                return false;

            // The direction is flattened to plan, and a wall with no plan length returns false.
            XYZ direction = line.GetEndPoint(1) - line.GetEndPoint(0);
            direction = new XYZ(direction.X, direction.Y, 0.0);
            if (direction.GetLength() < 1e-9)
                return false;

            direction = direction.Normalize();
            XYZ planAxis = ToPlanUnit(axis);
            if (planAxis == null)
                return false;

            // 5 degrees
            double minCosine = Math.Cos(0.08726646259971647);
            // The absolute dot product makes walls drawn in either direction match. For example, a
            // wall 3 degrees off has cos 3° ≈ 0.9986, which is at least cos 5° ≈ 0.9962, so it
            // counts as parallel.
            return Math.Abs(direction.DotProduct(planAxis)) >= minCosine;
        }

        /// <summary>
        /// The ends of each range may come in either order. Touching counts as overlapping, and the
        /// tolerance widens the check. For example, [0,5] and [5.01,8] with a tolerance of 0.02
        /// overlap, because 5 ≥ 4.99.
        /// </summary>
        private static bool RangesOverlap(double startA, double endA, double startB, double endB, double tolerance)
        {
            double minA = Math.Min(startA, endA);
            double maxA = Math.Max(startA, endA);
            double minB = Math.Min(startB, endB);
            double maxB = Math.Max(startB, endB);
            return maxA >= minB - tolerance && minA <= maxB + tolerance;
        }

        /// <summary>
        /// Returns null for a vertical vector or one whose plan part is shorter than 1e-9.
        /// Otherwise the plan part is scaled to unit length.
        /// </summary>
        private static XYZ ToPlanUnit(XYZ vector)
        {
            if (vector == null)
                return null;

            XYZ planVector = new XYZ(vector.X, vector.Y, 0.0);
            if (planVector.GetLength() < 1e-9)
                return null;

            return planVector.Normalize();
        }

        /// <summary>
        /// A null list drops the record without error. The optional detail text is stored in
        /// EdgeResolutionMethod.
        /// </summary>
        private static void AddSkip(List<RejectedOpeningPunchV4> skipped, OpeningPunchType punchType, long candidateId, long hostWallId, string reason, string detail = null)
        {
            if (skipped == null)
                return;

            skipped.Add(new RejectedOpeningPunchV4
            {
                PunchType = punchType,
                SourceElementId = candidateId,
                HostWallId = hostWallId,
                Reason = reason,
                EdgeResolutionMethod = detail
            });
        }

        /// <summary>
        /// Writes one key=value line per field, with lengths converted from feet to whole
        /// millimetres by FtToMm. A blank line ends the record so records can be told apart in the
        /// log.
        /// </summary>
        private static void AppendPunchRecord(StringBuilder sb, OpeningPunchCandidateV4 punch)
        {
            sb.AppendLine("PunchType=" + punch.Kind.ToString());
            sb.AppendLine("SourceElementId=" + punch.SourceId.ToString());
            sb.AppendLine("HostWallId=" + punch.HostWallId.ToString());
            sb.AppendLine("EdgeA XYZ mm=" + FormatPoint(punch.CandidateEdgeA));
            sb.AppendLine("EdgeB XYZ mm=" + FormatPoint(punch.CandidateEdgeB));
            sb.AppendLine("StartStationMm=" + FtToMm(punch.Start).ToString());
            sb.AppendLine("EndStationMm=" + FtToMm(punch.End).ToString());
            sb.AppendLine("WidthMm=" + FtToMm(punch.Width).ToString());
            sb.AppendLine("edgeReferenceAResolved=" + (punch.CandidateEdgeRefA != null ? "yes" : "no"));
            sb.AppendLine("edgeReferenceBResolved=" + (punch.CandidateEdgeRefB != null ? "yes" : "no"));
            sb.AppendLine("edgeResolutionMethod=" + (punch.EdgeDetectionMethod ?? "unresolved"));
            sb.AppendLine("hostDepthMm=" + FtToMm(punch.HostDepth).ToString());
            sb.AppendLine("matchedDepthGroupIndex=" + punch.MatchedDepthGroupIndex.ToString());
            sb.AppendLine("matchedDepthGroupRepresentativeMm=" + FtToMm(punch.RepresentativeDepth).ToString());
            sb.AppendLine("hostDepthDifferenceMm=" + FtToMm(punch.HostDepthDifferenceFt).ToString());
            sb.AppendLine("ApproximateStartStationMm=" + FtToMm(punch.RawStart).ToString());
            sb.AppendLine("ApproximateEndStationMm=" + FtToMm(punch.RawEnd).ToString());
            sb.AppendLine("ApproximateWidthMm=" + FtToMm(punch.RawWidth).ToString());
            sb.AppendLine("ExactReferenceResolutionAttempted=" + (punch.ExactReferenceResolutionAttempted ? "yes" : "no"));
            sb.AppendLine("ExactReferenceResolutionMethod=" + (punch.ResolutionMethod ?? string.Empty));
            sb.AppendLine("HasExactDimensionReferences=" + (punch.HasResolvedExactOpening ? "yes" : "no"));
            sb.AppendLine("ExactReferenceRecoveryPass=" + (punch.ResolutionPass ?? string.Empty));
            sb.AppendLine("wallSolidCount=" + punch.WallSolidCount.ToString());
            sb.AppendLine("wallPlanarFaceCount=" + punch.WallPlanarFaceCount.ToString());
            sb.AppendLine("verticalJambCandidateCount=" + punch.VerticalJambCandidateCount.ToString());
            sb.AppendLine("startJambCandidateCount=" + punch.StartJambCandidateCount.ToString());
            sb.AppendLine("endJambCandidateCount=" + punch.EndJambCandidateCount.ToString());
            sb.AppendLine("startJambStationClusters=" + punch.StartJambStationClusters.ToString());
            sb.AppendLine("endJambStationClusters=" + punch.EndJambStationClusters.ToString());
            sb.AppendLine("selectedStartFaceArea=" + Math.Round(punch.SelectedStartFaceArea, 4).ToString());
            sb.AppendLine("selectedEndFaceArea=" + Math.Round(punch.SelectedEndFaceArea, 4).ToString());
            sb.AppendLine("familyFallbackAttempted=" + (punch.FamilyFallbackAttempted ? "yes" : "no"));
            sb.AppendLine("curtainEndFaceCandidates=" + punch.CurtainEndFaceCandidates.ToString());
            sb.AppendLine("adjacentWallFaceCandidates=" + punch.AdjacentWallFaceCandidates.ToString());
            sb.AppendLine("boundaryMullionFallbackAttempted=" + (punch.BoundaryMullionFallbackAttempted ? "yes" : "no"));
            sb.AppendLine("startBoundaryEdgeCount=" + punch.StartBoundaryEdgeCount.ToString());
            sb.AppendLine("endBoundaryEdgeCount=" + punch.EndBoundaryEdgeCount.ToString());
            sb.AppendLine("selectedStartBoundaryEdgeStationMm=" + FtToMm(punch.SelectedStartBoundaryEdgeStation).ToString());
            sb.AppendLine("selectedEndBoundaryEdgeStationMm=" + FtToMm(punch.SelectedEndBoundaryEdgeStation).ToString());
            sb.AppendLine("selectedStartBoundaryEdgeLengthMm=" + FtToMm(punch.SelectedStartBoundaryEdgeLength).ToString());
            sb.AppendLine("selectedEndBoundaryEdgeLengthMm=" + FtToMm(punch.SelectedEndBoundaryEdgeLength).ToString());
            sb.AppendLine("startBoundaryStationDifferenceMm=" + FtToMm(punch.StartBoundaryStationDifference).ToString());
            sb.AppendLine("endBoundaryStationDifferenceMm=" + FtToMm(punch.EndBoundaryStationDifference).ToString());
            sb.AppendLine("stationValidationPassed=" + (punch.StationValidationPassed ? "yes" : "no"));
            sb.AppendLine("stationValidationFailureReason=" + (punch.StationValidationFailureReason ?? string.Empty));
            // The curtain fields are written only for curtain wall punches.
            if (punch.Kind == OpeningPunchType.CurtainWall)
            {
                sb.AppendLine("approximateCurtainStartMm=" + FtToMm(punch.ApproximateCurtainStart).ToString());
                sb.AppendLine("approximateCurtainEndMm=" + FtToMm(punch.ApproximateCurtainEnd).ToString());
                sb.AppendLine("approximateCurtainWidthMm=" + FtToMm(punch.ApproximateCurtainWidth).ToString());
                sb.AppendLine("resolvedCurtainStartMm=" + FtToMm(punch.ResolvedCurtainStart).ToString());
                sb.AppendLine("resolvedCurtainEndMm=" + FtToMm(punch.ResolvedCurtainEnd).ToString());
                sb.AppendLine("resolvedCurtainWidthMm=" + FtToMm(punch.ResolvedCurtainWidth).ToString());
                sb.AppendLine("curtainWidthDifferenceMm=" + FtToMm(punch.CurtainWidthDifference).ToString());
                sb.AppendLine("boundaryMullionIds=" + (punch.BoundaryMullionIds ?? string.Empty));
            }
            // The exact station and width fields hold the same Start, End and Width as above, but
            // are left empty unless exact references were resolved.
            sb.AppendLine("ExactStartStationMm=" + (punch.HasResolvedExactOpening ? FtToMm(punch.Start).ToString() : ""));
            sb.AppendLine("ExactEndStationMm=" + (punch.HasResolvedExactOpening ? FtToMm(punch.End).ToString() : ""));
            sb.AppendLine("ExactWidthMm=" + (punch.HasResolvedExactOpening ? FtToMm(punch.Width).ToString() : ""));
            sb.AppendLine("startStableReference=" + (punch.StartStableReference ?? string.Empty));
            sb.AppendLine("endStableReference=" + (punch.EndStableReference ?? string.Empty));
            sb.AppendLine("ExactReferenceFailureReason=" + (punch.ResolutionReason ?? string.Empty));
            // visibilitySamplesClear records VisibilityHitCount, and BlockingWallId prints "none"
            // for any id that is not positive.
            sb.AppendLine("visibilitySamplesClear=" + punch.VisibilityHitCount.ToString());
            sb.AppendLine("IsVisible=" + (punch.IsVisible ? "yes" : "no"));
            sb.AppendLine("BlockingWallId=" + (punch.BlockingElementId > 0L ? punch.BlockingElementId.ToString() : "none"));
            sb.AppendLine("DecisionReason=" + (punch.CandidateResultCategory ?? string.Empty));
            sb.AppendLine();
        }

        /// <summary>
        /// Null punches are skipped, and null lists count as zero. Each visible punch adds to
        /// exactly one of dimensionReadyPunches and geometryOnlyVisiblePunches, so those two sum to
        /// visiblePunches.
        /// </summary>
        private static void AppendCandidateBreakdown(StringBuilder sb, List<OpeningPunchCandidateV4> punches, List<RejectedOpeningPunchV4> skipped, List<OpeningDepthGroupV4> depthGroups)
        {
            int doorCandidates = 0;
            int windowCandidates = 0;
            int curtainWallCandidates = 0;
            int visibleDoors = 0;
            int visibleWindows = 0;
            int visibleCurtainWalls = 0;
            int visiblePunches = 0;
            int dimensionReadyPunches = 0;
            int geometryOnlyVisiblePunches = 0;
            int exactDoorReferences = 0;
            int exactWindowReferences = 0;
            int exactCurtainWallReferences = 0;

            if (punches != null)
            {
                foreach (OpeningPunchCandidateV4 punch in punches)
                {
                    if (punch == null)
                        continue;

                    if (punch.Kind == OpeningPunchType.Door)
                    {
                        doorCandidates++;
                        if (punch.IsVisible)
                            visibleDoors++;
                        if (punch.IsVisible && punch.HasResolvedExactOpening)
                            exactDoorReferences++;
                    }
                    else if (punch.Kind == OpeningPunchType.Window)
                    {
                        windowCandidates++;
                        if (punch.IsVisible)
                            visibleWindows++;
                        if (punch.IsVisible && punch.HasResolvedExactOpening)
                            exactWindowReferences++;
                    }
                    else if (punch.Kind == OpeningPunchType.CurtainWall)
                    {
                        curtainWallCandidates++;
                        if (punch.IsVisible)
                            visibleCurtainWalls++;
                        if (punch.IsVisible && punch.HasResolvedExactOpening)
                            exactCurtainWallReferences++;
                    }

                    // visiblePunches counts visible punches of every kind, while the per-kind
                    // totals above cover only doors, windows and curtain walls.
                    if (punch.IsVisible)
                    {
                        visiblePunches++;
                        if (punch.HasResolvedExactOpening)
                            dimensionReadyPunches++;
                        else
                            geometryOnlyVisiblePunches++;
                    }
                }
            }

            sb.AppendLine("TOTALS");
            sb.AppendLine("------");
            sb.AppendLine("depthGroups=" + (depthGroups != null ? depthGroups.Count : 0).ToString());
            sb.AppendLine("doorCandidates=" + doorCandidates.ToString());
            sb.AppendLine("windowCandidates=" + windowCandidates.ToString());
            sb.AppendLine("curtainWallCandidates=" + curtainWallCandidates.ToString());
            sb.AppendLine("visibleDoors=" + visibleDoors.ToString());
            sb.AppendLine("visibleWindows=" + visibleWindows.ToString());
            sb.AppendLine("visibleCurtainWalls=" + visibleCurtainWalls.ToString());
            sb.AppendLine("visiblePunches=" + visiblePunches.ToString());
            sb.AppendLine("dimensionReadyPunches=" + dimensionReadyPunches.ToString());
            sb.AppendLine("geometryOnlyVisiblePunches=" + geometryOnlyVisiblePunches.ToString());
            sb.AppendLine("exactDoorReferences=" + exactDoorReferences.ToString());
            sb.AppendLine("exactWindowReferences=" + exactWindowReferences.ToString());
            sb.AppendLine("exactCurtainWallReferences=" + exactCurtainWallReferences.ToString());
            sb.AppendLine("rejectedCandidates=" + (skipped != null ? skipped.Count : 0).ToString());
        }

        /// <summary>
        /// Keeps coordinates in feet, rounded to four decimals with trailing zeros dropped, so 1.5
        /// prints as "1.5".
        /// </summary>
        private static string FormatPointXYZ(XYZ point)
        {
            if (point == null)
                return "null";
            return "[" + Math.Round(point.X, 4).ToString("0.####") + ", " +
                   Math.Round(point.Y, 4).ToString("0.####") + ", " +
                   Math.Round(point.Z, 4).ToString("0.####") + "]";
        }

        /// <summary>
        /// Unlike FormatPointXYZ, this converts each coordinate to whole millimetres.
        /// </summary>
        private static string FormatPoint(XYZ point)
        {
            if (point == null)
                return "null";
            return "X=" + FtToMm(point.X).ToString() +
                   ", Y=" + FtToMm(point.Y).ToString() +
                   ", Z=" + FtToMm(point.Z).ToString();
        }

        /// <summary>
        /// One foot is 304.8 mm, and halves round away from zero. For example, 0.25 ft is 76.2 mm
        /// and becomes 76, and 1 ft becomes 305.
        /// </summary>
        private static long FtToMm(double value) => (long)Math.Round(value * 304.8, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Every call returns the same file in the user's temp folder, so BeginLogging and
        /// AppendLog always write to one shared log.
        /// </summary>
        private static string GetLogPath()
        {
            return Path.Combine(Path.GetTempPath(), "RevitAIPlugin", "OpeningEnvelopeV3.txt");
        }

        /// <summary>
        /// Overwrites the log with a header stamped in local time, so text from an earlier run is
        /// discarded. All file errors are swallowed so logging cannot stop the command.
        /// </summary>
        private static void BeginLogging()
        {
            try
            {
                string logPath = GetLogPath();
                string directory = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                File.WriteAllText(
                    logPath,
                    "Opening Envelope V3 — Phase 1" + Environment.NewLine +
                    "Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                    Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the folder itself, so it works even if BeginLogging was not called first, though
        /// the file is then appended to rather than restarted.
        /// </summary>
        private static void AppendLog(int level, string line)
        {
            try
            {
                string logPath = GetLogPath();
                string directory = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Each entry is closed with its own newline if it lacks one, then one more. For
                // example, "abc" is written as "abc" plus two newlines, leaving a blank line
                // between entries. A null line writes just the two newlines.
                File.AppendAllText(logPath, line ?? string.Empty);
                if (line == null || !line.EndsWith(Environment.NewLine))
                    File.AppendAllText(logPath, Environment.NewLine);
                File.AppendAllText(logPath, Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The report is assigned on every path, including the two error returns, which give an
        /// empty interval list.
        /// </summary>
        private static List<ExteriorForegroundInterval> BuildSideVisibleIntervals(List<Wall> walls, XYZ viewDirection, XYZ stationAxis, int sideIndex, out string report)
        {
            StringBuilder sb = new StringBuilder();
            List<ExteriorForegroundInterval> intervals = new List<ExteriorForegroundInterval>();
            sb.AppendLine("==================================================");
            sb.AppendLine("SIDE: " + GetSideName(sideIndex));
            sb.AppendLine("==================================================");
            sb.AppendLine();

            if (stationAxis == null || stationAxis.GetLength() < 1e-9)
            {
                sb.AppendLine("ERROR: invalid stationAxis");
                report = sb.ToString();
                return intervals;
            }

            // The station axis is flattened and normalised so stations are plan distances in feet.
            XYZ planAxis = new XYZ(stationAxis.X, stationAxis.Y, 0.0);
            if (planAxis.GetLength() < 1e-9)
            {
                sb.AppendLine("ERROR: stationAxis has no plan component");
                report = sb.ToString();
                return intervals;
            }

            planAxis = planAxis.Normalize();
            // The depth direction used for candidates comes from the side index.
            XYZ depthDirection = GetAxisVectorForSide(sideIndex);
            List<ExteriorEnvelopeCandidate> candidates = new List<ExteriorEnvelopeCandidate>();
            if (walls != null)
            {
                foreach (Wall wall in walls)
                {
                    ExteriorEnvelopeCandidate wallInfo;
                    // TryBuildOpeningEnvelopeCandidateV3 decides which walls take part. Walls it
                    // rejects do not appear anywhere in the report.
                    if (TryBuildOpeningEnvelopeCandidateV3(wall, planAxis, depthDirection, out wallInfo))
                        candidates.Add(wallInfo);
                }
            }

            sb.AppendLine("CANDIDATES");
            sb.AppendLine("----------");
            if (candidates.Count == 0)
            {
                sb.AppendLine("(none)");
            }
            else
            {
                // Sorting by wall id keeps the candidate list in the same order from one run to
                // the next.
                foreach (ExteriorEnvelopeCandidate candidate in candidates.OrderBy(item => item.WallId))
                {
                    sb.AppendLine("WallId=" + candidate.WallId.ToString() + ", kind=" + (IsCurtainWall(candidate.Wall) ? "CurtainWall" : "BasicWall"));
                    sb.AppendLine("  endpoint0=[" + FormatPoint(candidate.RefP0) + "]");
                    sb.AppendLine("  endpoint1=[" + FormatPoint(candidate.RefP1) + "]");
                    sb.AppendLine("  StartStationMm=" + FtToMm(candidate.StartStation).ToString() + ", EndStationMm=" + FtToMm(candidate.EndStation).ToString());
                    sb.AppendLine("  ForegroundDepthMm=" + FtToMm(candidate.ForegroundDepth).ToString());
                    sb.AppendLine("  startBoundaryRefResolved=" + (candidate.StartBoundaryRef != null ? "yes" : "no") + ", endBoundaryRefResolved=" + (candidate.EndBoundaryRef != null ? "yes" : "no"));
                }
            }
            sb.AppendLine();

            // Stations and depths are reported in millimetres through FtToMm, and lengths are taken
            // as end minus start.
            intervals = MergeVisibleIntervalsV3(BuildRawVisibleIntervalsV3(candidates));
            sb.AppendLine("VISIBLE INTERVALS");
            sb.AppendLine("-----------------");
            if (intervals.Count == 0)
            {
                sb.AppendLine("(none)");
            }
            else
            {
                for (int i = 0; i < intervals.Count; i++)
                {
                    ExteriorForegroundInterval interval = intervals[i];
                    ExteriorEnvelopeCandidate owner = interval.Owner;
                    sb.AppendLine(
                        "interval[" + i.ToString() + "] StartStationMm=" + FtToMm(interval.StartStation).ToString() +
                        ", EndStationMm=" + FtToMm(interval.EndStation).ToString() +
                        ", lengthMm=" + FtToMm(interval.EndStation - interval.StartStation).ToString() +
                        ", OwnerWallId=" + (owner != null ? owner.WallId : 0L).ToString() +
                        ", kind=" + (owner != null && IsCurtainWall(owner.Wall) ? "CurtainWall" : "BasicWall") +
                        ", ForegroundDepthMm=" + (owner != null ? FtToMm(owner.ForegroundDepth) : 0L).ToString());
                }
            }
            sb.AppendLine();

            // A wall counts as visible when it owns at least one merged interval. The set also
            // gives the number of distinct visible walls in the totals.
            HashSet<long> visibleOwnerIds = new HashSet<long>();
            foreach (ExteriorForegroundInterval interval in intervals)
            {
                if (interval.Owner != null)
                    visibleOwnerIds.Add(interval.Owner.WallId);
            }

            sb.AppendLine("REJECTED / FULLY HIDDEN WALLS");
            sb.AppendLine("-----------------------------");
            int hiddenCount = 0;
            // Any candidate that owns no merged interval is listed as fully covered by walls in
            // front of it.
            foreach (ExteriorEnvelopeCandidate candidate in candidates.OrderBy(item => item.WallId))
            {
                if (visibleOwnerIds.Contains(candidate.WallId))
                    continue;

                hiddenCount++;
                sb.AppendLine(
                    "WallId=" + candidate.WallId.ToString() +
                    ", StartStationMm=" + FtToMm(candidate.StartStation).ToString() +
                    ", EndStationMm=" + FtToMm(candidate.EndStation).ToString() +
                    ", ForegroundDepthMm=" + FtToMm(candidate.ForegroundDepth).ToString() +
                    ", reason=fully covered by foreground wall(s)");
            }
            if (hiddenCount == 0)
                sb.AppendLine("(none)");
            sb.AppendLine();

            sb.AppendLine("TOTALS");
            sb.AppendLine("------");
            sb.AppendLine("candidates=" + candidates.Count.ToString());
            sb.AppendLine("visibleIntervals=" + intervals.Count.ToString());
            sb.AppendLine("visibleOwnerWalls=" + visibleOwnerIds.Count.ToString());
            sb.AppendLine("fullyHiddenWalls=" + hiddenCount.ToString());
            report = sb.ToString();
            return intervals;
        }
    }
}
