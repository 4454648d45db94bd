/*
 * Finds dimensionable mullion faces, decides whether opening punches on one facade side can be
 * seen past other exterior walls, and writes diagnostic report text. TryGetOuterMullionFaceV4
 * walks a mullion's solids and picks the planar, near-vertical face whose vertical boundary edge
 * lands closest to a target station along the side's station axis. For visibility,
 * IsOpeningPunchVisibleFromSideV4 samples three plan points across a punch and hands each to
 * IsPunchSampleClearV4, which uses ComputeHostDepthV4 to ignore walls that are not in front of the
 * punch's host before casting an outward ray. The report helpers turn candidates and totals into
 * key=value lines in millimetres. ResetOpeningEnvelopeV3ReportFile overwrites the temp report, so
 * it must run before any AppendOpeningEnvelopeV3SideReport call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitAIPlugin.GeometryNormalization;
using RevitAIPlugin.ExteriorFaçade;
using RevitAIPlugin.Services;
using System.Windows.Input;
using RevitAIPlugin.ExteriorDimensions;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Returns the reference, flattened plan point and edge result of the best mullion face
        /// whose vertical boundary edge lies within OpeningBoundaryEdgeTargetTolFt of
        /// targetStation, or false when no face qualifies.
        /// </summary>
        private static bool TryGetOuterMullionFaceV4(
            Document doc,
            ViewPlan plan,
            Mullion mullion,
            XYZ stationAxis,
            double targetStation,
            bool preferMinimumStation,
            out Reference reference,
            out XYZ point,
            out BoundaryStationResultV4 edgeResult)
        {
            // Outputs are cleared first, so every early false return leaves all three null.
            reference = null;
            point = null;
            edgeResult = null;

            if (mullion == null || stationAxis == null)
                return false;

            // ComputeReferences is required for faces to carry a Reference that a dimension can
            // use, and IncludeNonVisibleObjects keeps faces the view would hide; the view is set
            // only when a plan is given.
            Options opt = new Options();
            opt.ComputeReferences = true;
            opt.IncludeNonVisibleObjects = true;
            if (plan != null)
                opt.View = plan;

            GeometryElement geometryElement = null;
            // A failure while extracting geometry is treated the same as having no geometry, which
            // ends in a false return.
            try
            {
                geometryElement = mullion.get_Geometry(opt);
            }
            catch
            {
                geometryElement = null;
            }

            if (geometryElement == null)
                return false;

            List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
            // Flattens nested geometry into solid and transform pairs, starting from identity,
            // with a fresh id set on each call.
            CollectSolidsRecursiveV4(geometryElement, Transform.Identity, solids, new HashSet<long>());

            MullionFaceCandidate bestMullion = null;
            BoundaryStationResultV4 bestEdge = null;
            // The MaxValue start has no effect on the first pick, because the first qualifying
            // face is taken on the null check below.
            double bestTargetDiff = double.MaxValue;

            for (int solidIndex = 0; solidIndex < solids.Count; solidIndex++)
            {
                Solid solid = solids[solidIndex].Item1;
                // A solid with no transform is treated as already being in outer coordinates.
                Transform transform = solids[solidIndex].Item2 ?? Transform.Identity;
                if (solid.Faces == null)
                    continue;

                foreach (object faceObj in solid.Faces)
                {
                    PlanarFace planarFace = faceObj as PlanarFace;
                    if (planarFace == null)
                        continue;

                    Reference faceReference = null;
                    try { faceReference = planarFace.Reference; }
                    catch { faceReference = null; }
                    // Faces whose reference cannot be read or fails the usability check are
                    // skipped, because they could not anchor a dimension.
                    if (faceReference == null || !IsUsablePunchReferenceV4(doc, faceReference))
                        continue;

                    XYZ normal = planarFace.FaceNormal;
                    // The face normal is moved into the outer frame by the solid's transform; if
                    // that throws, the untransformed normal is used.
                    try { normal = transform.OfVector(normal); }
                    catch { }
                    // Rejects top, bottom and sloped faces: |Z| above 0.3 means the normal is
                    // tilted more than about 17.5 degrees from horizontal.
                    if (Math.Abs(normal.Z) > 0.3)
                        continue;

                    // The face's vertical boundary station is found with the same axis, target and
                    // direction preference used for the ranking below.
                    BoundaryStationResultV4 candidateEdge = TryGetVerticalBoundaryStationFromPlanarFaceV4(
                        doc,
                        planarFace,
                        stationAxis,
                        targetStation,
                        preferMinimumStation,
                        transform);
                    if (candidateEdge == null || !candidateEdge.Found)
                        continue;

                    // A face whose edge misses the target by more than the target tolerance is
                    // dropped outright, whatever its area.
                    double edgeDiff = Math.Abs(candidateEdge.Station - targetStation);
                    if (edgeDiff > OpeningBoundaryEdgeTargetTolFt)
                        continue;

                    double area = 0.0;
                    try { area = planarFace.Area; }
                    catch { area = 0.0; }

                    // tierCompare 1 means the candidate replaces the current best. A candidate
                    // closer to the target by more than the tie tolerance wins. Within the tie
                    // tolerance, the station further in the preferred direction wins. At an equal
                    // station (within 1e-9), the larger face area wins. For example, with target
                    // 10.01, stations 10.00 and 10.02 have equal differences, so with
                    // preferMinimumStation the face at 10.00 wins.
                    int tierCompare = 0;
                    if (bestMullion != null && bestEdge != null)
                    {
                        double diff = edgeDiff - bestTargetDiff;
                        // A candidate worse than the best by no more than the tie tolerance can
                        // still win on direction or area, so the best difference can grow
                        // slightly.
                        if (diff < -OpeningBoundaryEdgeTieTolFt)
                            tierCompare = 1;
                        else if (Math.Abs(diff) <= OpeningBoundaryEdgeTieTolFt)
                        {
                            if (preferMinimumStation && candidateEdge.Station < bestEdge.Station)
                                tierCompare = 1;
                            else if (!preferMinimumStation && candidateEdge.Station > bestEdge.Station)
                                tierCompare = 1;
                            else if (Math.Abs(candidateEdge.Station - bestEdge.Station) <= 1e-9 && area > bestMullion.Area)
                                tierCompare = 1;
                        }
                    }

                    // The first face to pass every filter is taken unconditionally; later faces
                    // must win the tier comparison.
                    if (bestMullion == null || tierCompare > 0)
                    {
                        bestTargetDiff = edgeDiff;
                        bestEdge = candidateEdge;
                        MullionFaceCandidate wrap = new MullionFaceCandidate();
                        wrap.Face = planarFace;
                        wrap.FaceTransform = transform;
                        wrap.FaceReference = faceReference;
                        // The point is flattened to plan, and both station fields hold the same
                        // edge station.
                        wrap.PlanPoint = FlattenPlanPointV4(candidateEdge.Point);
                        wrap.Station = candidateEdge.Station;
                        wrap.BoundaryStation = candidateEdge.Station;
                        wrap.Area = area;
                        bestMullion = wrap;
                    }
                }
            }

            if (bestMullion == null || bestEdge == null)
                return false;

            reference = bestMullion.FaceReference;
            point = bestMullion.PlanPoint;
            edgeResult = bestEdge;
            return true;
        }

        /// <summary>
        /// Accepts a reference only when its element id is valid, the element exists in the
        /// document and a non-empty stable representation can be produced. Any exception gives
        /// false.
        /// </summary>
        private static bool IsUsablePunchReferenceV4(Document doc, Reference reference)
        {
            if (reference == null || doc == null)
                return false;

            try
            {
                ElementId elementId = reference.ElementId;
                if (elementId == null || elementId == ElementId.InvalidElementId)
                    return false;

                Element owner = doc.GetElement(elementId);
                if (owner == null)
                    return false;

                // The stable string is produced only as a check that the reference can be
                // serialized; the string itself is discarded.
                string stable = reference.ConvertToStableRepresentation(doc);
                return !string.IsNullOrEmpty(stable);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the stable representation, or null for null input or on any exception, so
        /// callers can record it without their own try block.
        /// </summary>
        private static string TryGetStableReferenceStringV4(Document doc, Reference reference)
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
        /// Convenience overload that discards the count of clear samples.
        /// </summary>
        private static bool IsOpeningPunchVisibleFromSideV4(
            OpeningPunchCandidateV4 punch,
            List<Wall> blockExteriorWalls,
            XYZ cardinalOutward,
            XYZ stationAxis,
            out long blockingWallId,
            out string reason)
        {
            int clearSamples;
            return IsOpeningPunchVisibleFromSideV4(
                punch,
                blockExteriorWalls,
                cardinalOutward,
                stationAxis,
                out blockingWallId,
                out reason,
                out clearSamples);
        }

        /// <summary>
        /// Samples the opening at three fractions of the way from CandidateEdgeA to CandidateEdgeB
        /// and calls it visible when at least two of the three are clear. Any missing input counts
        /// as blocked with no blocking wall id.
        /// </summary>
        private static bool IsOpeningPunchVisibleFromSideV4(
            OpeningPunchCandidateV4 punch,
            List<Wall> blockExteriorWalls,
            XYZ cardinalOutward,
            XYZ stationAxis,
            out long blockingWallId,
            out string reason,
            out int clearSamples)
        {
            // Defaults mean "no blocker", with no reason and zero clear samples, until a result is
            // reached.
            blockingWallId = 0L;
            reason = null;
            clearSamples = 0;

            // Missing input uses the same "blocked from side" reason as a real blockage, so the
            // reason alone cannot tell the two apart.
            if (punch == null || punch.HostWall == null || punch.CandidateEdgeA == null || punch.CandidateEdgeB == null
                || cardinalOutward == null || stationAxis == null)
            {
                reason = "blocked from side";
                return false;
            }

            XYZ edgeA = punch.CandidateEdgeA;
            XYZ edgeB = punch.CandidateEdgeB;
            // The samples lie along the plan line from edge A to edge B with Z forced to 0. For
            // example, edge A (0,0) and edge B (10,0) at t = 0.5 give the sample (5,0,0).
            double[] fractions = new double[] { FacadeVisibilityMinFraction, 0.5, 0.75 };
            int clearCount = 0;
            Dictionary<long, int> blockerHits = new Dictionary<long, int>();

            for (int i = 0; i < fractions.Length; i++)
            {
                double t = fractions[i];
                XYZ sample = new XYZ(
                    edgeA.X + (edgeB.X - edgeA.X) * t,
                    edgeA.Y + (edgeB.Y - edgeA.Y) * t,
                    0.0);

                long blockerId;
                // A blocked sample that reports no wall id (0) counts against visibility but adds
                // nothing to the blocker tally.
                if (IsPunchSampleClearV4(sample, punch, blockExteriorWalls, cardinalOutward, stationAxis, out blockerId))
                    clearCount++;
                else if (blockerId > 0L)
                {
                    if (!blockerHits.ContainsKey(blockerId))
                        blockerHits[blockerId] = 0;
                    blockerHits[blockerId]++;
                }
            }

            clearSamples = clearCount;
            if (clearCount >= 2)
            {
                reason = "visible from side";
                return true;
            }

            // Reports the wall that blocked the most samples. The comparison is strictly greater,
            // so on a tie the wall enumerated first stays. If no blocked sample carried an id,
            // blockingWallId stays 0.
            long worstBlocker = 0L;
            int worstHits = 0;
            foreach (KeyValuePair<long, int> kv in blockerHits)
            {
                if (kv.Value > worstHits)
                {
                    worstHits = kv.Value;
                    worstBlocker = kv.Key;
                }
            }

            blockingWallId = worstBlocker;
            reason = "blocked from side";
            return false;
        }

        /// <summary>
        /// Decides whether one plan sample can see outward. It returns false at the first other
        /// exterior wall that overlaps the sample in station, stands further out than the punch's
        /// host, and is hit by the outward ray. It returns true when no wall does.
        /// </summary>
        private static bool IsPunchSampleClearV4(
            XYZ sample,
            OpeningPunchCandidateV4 punch,
            List<Wall> blockExteriorWalls,
            XYZ cardinalOutward,
            XYZ stationAxis,
            out long blockingWallId)
        {
            blockingWallId = 0L;
            // A null sample, host or axis counts as blocked with no blocking wall id.
            if (sample == null || punch.HostWall == null || stationAxis == null)
                return false;

            double hostHalfWidth = GetWallHalfWidth(punch.HostWall);
            // The ray starts just outside the host wall's outer surface: the sample is moved
            // outward by the host's half width plus the foreground tolerance.
            XYZ originPlan = new XYZ(sample.X, sample.Y, 0.0) + cardinalOutward * (hostHalfWidth + ExposureForegroundTolFt);
            long punchHostId = punch.HostWallId;
            long punchSourceId = punch.SourceId;
            int punchSideIndex = GuessSideIndexFromOutwardV4(cardinalOutward);
            double sampleStation = sample.DotProduct(stationAxis);

            // With no wall list there is nothing that can block, so the sample is clear.
            if (blockExteriorWalls == null)
                return true;

            foreach (Wall other in blockExteriorWalls)
            {
                if (other == null || other.Id == null)
                    continue;

                long otherId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(other.Id);
                // The punch's own source element and its host wall are never treated as blockers.
                if (otherId == punchSourceId || otherId == punchHostId)
                    continue;

                XYZ sA;
                XYZ sB;
                if (!TryGetWallPlanSegment(other, out sA, out sB))
                    continue;

                double sA0 = sA.DotProduct(stationAxis);
                double sB0 = sB.DotProduct(stationAxis);
                double s0 = Math.Min(sA0, sB0);
                double s1 = Math.Max(sA0, sB0);

                // The sample's station must fall within the other wall's station span, widened by
                // FaceStationDedupTolFt at each end.
                if (sampleStation < s0 - FaceStationDedupTolFt || sampleStation > s1 + FaceStationDedupTolFt)
                    continue;

                // The wall's span must also overlap the punch span by more than the tolerance. For
                // example, a punch at 10 to 14 and a wall at 13 to 20 overlap by 1 ft, so the wall
                // is kept when the tolerance is below 1.
                double overlapLo = Math.Max(punch.Start, s0);
                double overlapHi = Math.Min(punch.End, s1);
                if (overlapHi - overlapLo <= FaceStationDedupTolFt)
                    continue;

                // Only a wall whose outermost depth exceeds the host depth plus the foreground
                // tolerance is in front of the punch and can block it.
                double otherDepth = ComputeHostDepthV4(other, stationAxis, cardinalOutward);
                if (otherDepth <= punch.HostDepth + ExposureForegroundTolFt)
                    continue;

                // For a curtain wall punch, a non-curtain wall whose depth is within both half
                // widths plus the tolerance is treated as lying in the same plane, not as a
                // blocker.
                if (punch.Kind == OpeningPunchType.CurtainWall && !IsCurtainWall(other))
                {
                    double mutualTol = GetWallHalfWidth(other) + hostHalfWidth + ExposureForegroundTolFt;
                    if (Math.Abs(otherDepth - punch.HostDepth) <= mutualTol)
                        continue;
                }

                // The ray test uses the other wall's half width as its thickness, and the first
                // hit decides the result.
                if (DoesOutwardRayHitWall(originPlan, cardinalOutward, punchSideIndex, sA, sB, GetWallHalfWidth(other)))
                {
                    blockingWallId = otherId;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps an outward direction to a side index: 0 when mostly -Y, 1 when +X, 2 when +Y, and 3
        /// otherwise. The checks run in order, so (0.7,-0.7) gives 0, an exact diagonal such as
        /// (0.5,0.5) gives 3, and null gives 1.
        /// </summary>
        private static int GuessSideIndexFromOutwardV4(XYZ outward)
        {
            if (outward == null)
                return 1;

            if (outward.Y < -0.5)
                return 0;
            if (outward.X > 0.5)
                return 1;
            if (outward.Y > 0.5)
                return 2;
            return 3;
        }

        /// <summary>
        /// Returns the wall's outermost extent along cardinalOutward. It offsets the location-line
        /// midpoint by half the width both ways along the flattened Orientation and keeps the
        /// larger projection, or returns 0 when the wall or its segment is missing. For example, a
        /// midpoint depth of 20 and a half width of 0.5 give max(20.5, 19.5) = 20.5.
        /// </summary>
        private static double ComputeHostDepthV4(Wall w, XYZ stationAxis, XYZ cardinalOutward)
        {
            if (w == null || cardinalOutward == null)
                return 0.0;

            XYZ s0;
            XYZ s1;
            if (!TryGetWallPlanSegment(w, out s0, out s1))
                return 0.0;

            XYZ mid = (s0 + s1) * 0.5;
            double half = GetWallHalfWidth(w);

            XYZ orientation = null;
            // Orientation is read defensively; any failure falls through to the simpler estimate
            // below.
            try { orientation = w.Orientation; }
            catch { orientation = null; }

            if (orientation != null)
            {
                XYZ axis = new XYZ(orientation.X, orientation.Y, 0.0);
                if (axis.GetLength() > 1e-9)
                {
                    axis = axis.Normalize();
                    double depthP = (mid + axis * half).DotProduct(cardinalOutward);
                    double depthN = (mid - axis * half).DotProduct(cardinalOutward);
                    return Math.Max(depthP, depthN);
                }
            }

            // Without a usable orientation, the far face is taken as the midpoint depth plus the
            // half width.
            return mid.DotProduct(cardinalOutward) + half;
        }

        /// <summary>
        /// True only for walls with a straight-line location whose plan direction is within 5
        /// degrees of the axis, in either sense. Curved or zero-length walls give false.
        /// </summary>
        private static bool IsWallApproxParallelToAxisV4(Wall w, XYZ axis)
        {
            if (w == null || axis == null)
                return false;

            LocationCurve loc = w.Location as LocationCurve;
            Line line = loc != null ? loc.Curve as Line : null;
            if (line == null)
                return false;

            XYZ dir = line.GetEndPoint(1) - line.GetEndPoint(0);
            dir = new XYZ(dir.X, dir.Y, 0.0);
            if (dir.GetLength() < 1e-9)
                return false;

            dir = dir.Normalize();
            XYZ normalizedAxis = NormalizePlanAxisV4(axis);
            if (normalizedAxis == null)
                return false;

            double maxAngleDeg = 5.0;
            // cos 5 degrees is about 0.9962, and the absolute value accepts antiparallel walls.
            double minCos = Math.Cos(maxAngleDeg * Math.PI / 180.0);
            return Math.Abs(dir.DotProduct(normalizedAxis)) >= minCos;
        }

        /// <summary>
        /// Tests closed-interval overlap with tolerance after ordering both endpoint pairs. For
        /// example, span 5 to 3 becomes 3 to 5, and against a side of 5.1 to 8 with tol 0.2 it
        /// overlaps because 5 &gt;= 4.9.
        /// </summary>
        private static bool ProjectedSpanOverlapsSideRangeV4(
            double startStation,
            double endStation,
            double sideStart,
            double sideEnd,
            double tol)
        {
            double spanLo = Math.Min(startStation, endStation);
            double spanHi = Math.Max(startStation, endStation);
            double sideLo = Math.Min(sideStart, sideEnd);
            double sideHi = Math.Max(sideStart, sideEnd);
            return spanHi >= sideLo - tol && spanLo <= sideHi + tol;
        }

        /// <summary>
        /// Flattens to XY and normalizes. It returns null for null input or a vector that is
        /// vertical or near zero in plan.
        /// </summary>
        private static XYZ NormalizePlanAxisV4(XYZ v)
        {
            if (v == null)
                return null;

            XYZ flat = new XYZ(v.X, v.Y, 0.0);
            if (flat.GetLength() < 1e-9)
                return null;

            return flat.Normalize();
        }

        /// <summary>
        /// Adds one rejection record with its reason and optional edge method; a null list makes
        /// this a no-op.
        /// </summary>
        private static void RejectNoteV4(
            List<RejectedOpeningPunchV4> rejects,
            OpeningPunchType type,
            long sourceId,
            long hostId,
            string reason,
            string edgeResolutionMethod = null)
        {
            if (rejects == null)
                return;

            rejects.Add(new RejectedOpeningPunchV4
            {
                PunchType = type,
                SourceElementId = sourceId,
                HostWallId = hostId,
                Reason = reason,
                EdgeResolutionMethod = edgeResolutionMethod
            });
        }

        /// <summary>
        /// Writes one block of key=value lines for a candidate, with stations, widths and depths in
        /// whole millimetres, and ends the block with a blank line. The curtain-specific fields
        /// appear only for curtain wall punches.
        /// </summary>
        private static void AppendPunchCandidateLinesV4(StringBuilder sb, OpeningPunchCandidateV4 p)
        {
            sb.AppendLine("PunchType=" + p.Kind.ToString());
            sb.AppendLine("SourceElementId=" + p.SourceId);
            sb.AppendLine("HostWallId=" + p.HostWallId);
            sb.AppendLine("EdgeA XYZ mm=" + FormatXyzMmV4(p.CandidateEdgeA));
            sb.AppendLine("EdgeB XYZ mm=" + FormatXyzMmV4(p.CandidateEdgeB));
            sb.AppendLine("StartStationMm=" + FtToMmRoundV4(p.Start));
            sb.AppendLine("EndStationMm=" + FtToMmRoundV4(p.End));
            sb.AppendLine("WidthMm=" + FtToMmRoundV4(p.Width));
            sb.AppendLine("edgeReferenceAResolved=" + (p.CandidateEdgeRefA != null ? "yes" : "no"));
            sb.AppendLine("edgeReferenceBResolved=" + (p.CandidateEdgeRefB != null ? "yes" : "no"));
            sb.AppendLine("edgeResolutionMethod=" + (p.EdgeDetectionMethod ?? "unresolved"));
            sb.AppendLine("hostDepthMm=" + FtToMmRoundV4(p.HostDepth));
            sb.AppendLine("matchedDepthGroupIndex=" + p.MatchedDepthGroupIndex);
            sb.AppendLine("matchedDepthGroupRepresentativeMm=" + FtToMmRoundV4(p.RepresentativeDepth));
            sb.AppendLine("hostDepthDifferenceMm=" + FtToMmRoundV4(p.HostDepthDifferenceFt));
            sb.AppendLine("ApproximateStartStationMm=" + FtToMmRoundV4(p.RawStart));
            sb.AppendLine("ApproximateEndStationMm=" + FtToMmRoundV4(p.RawEnd));
            sb.AppendLine("ApproximateWidthMm=" + FtToMmRoundV4(p.RawWidth));
            sb.AppendLine("ExactReferenceResolutionAttempted=" + (p.ExactReferenceResolutionAttempted ? "yes" : "no"));
            sb.AppendLine("ExactReferenceResolutionMethod=" + (p.ResolutionMethod ?? string.Empty));
            sb.AppendLine("HasExactDimensionReferences=" + (p.HasResolvedExactOpening ? "yes" : "no"));
            sb.AppendLine("ExactReferenceRecoveryPass=" + (p.ResolutionPass ?? string.Empty));
            sb.AppendLine("wallSolidCount=" + p.WallSolidCount);
            sb.AppendLine("wallPlanarFaceCount=" + p.WallPlanarFaceCount);
            sb.AppendLine("verticalJambCandidateCount=" + p.VerticalJambCandidateCount);
            sb.AppendLine("startJambCandidateCount=" + p.StartJambCandidateCount);
            sb.AppendLine("endJambCandidateCount=" + p.EndJambCandidateCount);
            sb.AppendLine("startJambStationClusters=" + p.StartJambStationClusters);
            sb.AppendLine("endJambStationClusters=" + p.EndJambStationClusters);
            sb.AppendLine("selectedStartFaceArea=" + Math.Round(p.SelectedStartFaceArea, 4));
            sb.AppendLine("selectedEndFaceArea=" + Math.Round(p.SelectedEndFaceArea, 4));
            sb.AppendLine("familyFallbackAttempted=" + (p.FamilyFallbackAttempted ? "yes" : "no"));
            sb.AppendLine("curtainEndFaceCandidates=" + p.CurtainEndFaceCandidates);
            sb.AppendLine("adjacentWallFaceCandidates=" + p.AdjacentWallFaceCandidates);
            sb.AppendLine("boundaryMullionFallbackAttempted=" + (p.BoundaryMullionFallbackAttempted ? "yes" : "no"));
            sb.AppendLine("startBoundaryEdgeCount=" + p.StartBoundaryEdgeCount);
            sb.AppendLine("endBoundaryEdgeCount=" + p.EndBoundaryEdgeCount);
            sb.AppendLine("selectedStartBoundaryEdgeStationMm=" + FtToMmRoundV4(p.SelectedStartBoundaryEdgeStation));
            sb.AppendLine("selectedEndBoundaryEdgeStationMm=" + FtToMmRoundV4(p.SelectedEndBoundaryEdgeStation));
            sb.AppendLine("selectedStartBoundaryEdgeLengthMm=" + FtToMmRoundV4(p.SelectedStartBoundaryEdgeLength));
            sb.AppendLine("selectedEndBoundaryEdgeLengthMm=" + FtToMmRoundV4(p.SelectedEndBoundaryEdgeLength));
            sb.AppendLine("startBoundaryStationDifferenceMm=" + FtToMmRoundV4(p.StartBoundaryStationDifference));
            sb.AppendLine("endBoundaryStationDifferenceMm=" + FtToMmRoundV4(p.EndBoundaryStationDifference));
            sb.AppendLine("stationValidationPassed=" + (p.StationValidationPassed ? "yes" : "no"));
            sb.AppendLine("stationValidationFailureReason=" + (p.StationValidationFailureReason ?? string.Empty));
            if (p.Kind == OpeningPunchType.CurtainWall)
            {
                sb.AppendLine("approximateCurtainStartMm=" + FtToMmRoundV4(p.ApproximateCurtainStart));
                sb.AppendLine("approximateCurtainEndMm=" + FtToMmRoundV4(p.ApproximateCurtainEnd));
                sb.AppendLine("approximateCurtainWidthMm=" + FtToMmRoundV4(p.ApproximateCurtainWidth));
                sb.AppendLine("resolvedCurtainStartMm=" + FtToMmRoundV4(p.ResolvedCurtainStart));
                sb.AppendLine("resolvedCurtainEndMm=" + FtToMmRoundV4(p.ResolvedCurtainEnd));
                sb.AppendLine("resolvedCurtainWidthMm=" + FtToMmRoundV4(p.ResolvedCurtainWidth));
                sb.AppendLine("curtainWidthDifferenceMm=" + FtToMmRoundV4(p.CurtainWidthDifference));
                sb.AppendLine("boundaryMullionIds=" + (p.BoundaryMullionIds ?? string.Empty));
            }
            // The Exact fields are left empty unless an exact opening was resolved, while the
            // start, end and width station lines above are always written.
            sb.AppendLine("ExactStartStationMm=" + (p.HasResolvedExactOpening ? FtToMmRoundV4(p.Start).ToString() : ""));
            sb.AppendLine("ExactEndStationMm=" + (p.HasResolvedExactOpening ? FtToMmRoundV4(p.End).ToString() : ""));
            sb.AppendLine("ExactWidthMm=" + (p.HasResolvedExactOpening ? FtToMmRoundV4(p.Width).ToString() : ""));
            sb.AppendLine("startStableReference=" + (p.StartStableReference ?? string.Empty));
            sb.AppendLine("endStableReference=" + (p.EndStableReference ?? string.Empty));
            sb.AppendLine("ExactReferenceFailureReason=" + (p.ResolutionReason ?? string.Empty));
            sb.AppendLine("visibilitySamplesClear=" + p.VisibilityHitCount);
            sb.AppendLine("IsVisible=" + (p.IsVisible ? "yes" : "no"));
            // Any id of 0 or below is written as "none".
            sb.AppendLine("BlockingWallId=" + (p.BlockingElementId > 0L ? p.BlockingElementId.ToString() : "none"));
            sb.AppendLine("DecisionReason=" + (p.CandidateResultCategory ?? string.Empty));
            sb.AppendLine();
        }

        /// <summary>
        /// Tallies candidates by kind and writes the TOTALS block. Exact-reference counts include
        /// only visible candidates. Visible candidates split into dimension-ready (exact opening
        /// resolved) and geometry-only. Null entries are skipped, and candidates of any other kind
        /// still count toward the visible totals.
        /// </summary>
        private static void AppendPunchTotalsV4(
            StringBuilder sb,
            List<OpeningPunchCandidateV4> candidates,
            List<RejectedOpeningPunchV4> rejects,
            List<OpeningDepthGroupV4> depthGroups)
        {
            int doorCount = 0;
            int windowCount = 0;
            int curtainCount = 0;
            int doorVis = 0;
            int windowVis = 0;
            int curtainVis = 0;
            int visTotal = 0;
            int readyTotal = 0;
            int geometryOnly = 0;
            int doorExact = 0;
            int windowExact = 0;
            int curtainExact = 0;

            if (candidates != null)
            {
                foreach (OpeningPunchCandidateV4 c in candidates)
                {
                    if (c == null)
                        continue;

                    if (c.Kind == OpeningPunchType.Door)
                    {
                        doorCount++;
                        if (c.IsVisible)
                            doorVis++;
                        if (c.IsVisible && c.HasResolvedExactOpening)
                            doorExact++;
                    }
                    else if (c.Kind == OpeningPunchType.Window)
                    {
                        windowCount++;
                        if (c.IsVisible)
                            windowVis++;
                        if (c.IsVisible && c.HasResolvedExactOpening)
                            windowExact++;
                    }
                    else if (c.Kind == OpeningPunchType.CurtainWall)
                    {
                        curtainCount++;
                        if (c.IsVisible)
                            curtainVis++;
                        if (c.IsVisible && c.HasResolvedExactOpening)
                            curtainExact++;
                    }

                    if (c.IsVisible)
                    {
                        visTotal++;
                        if (c.HasResolvedExactOpening)
                            readyTotal++;
                        else
                            geometryOnly++;
                    }
                }
            }

            sb.AppendLine("TOTALS");
            sb.AppendLine("------");
            sb.AppendLine("depthGroups=" + (depthGroups != null ? depthGroups.Count : 0));
            sb.AppendLine("doorCandidates=" + doorCount);
            sb.AppendLine("windowCandidates=" + windowCount);
            sb.AppendLine("curtainWallCandidates=" + curtainCount);
            sb.AppendLine("visibleDoors=" + doorVis);
            sb.AppendLine("visibleWindows=" + windowVis);
            sb.AppendLine("visibleCurtainWalls=" + curtainVis);
            sb.AppendLine("visiblePunches=" + visTotal);
            sb.AppendLine("dimensionReadyPunches=" + readyTotal);
            sb.AppendLine("geometryOnlyVisiblePunches=" + geometryOnly);
            sb.AppendLine("exactDoorReferences=" + doorExact);
            sb.AppendLine("exactWindowReferences=" + windowExact);
            sb.AppendLine("exactCurtainWallReferences=" + curtainExact);
            sb.AppendLine("rejectedCandidates=" + (rejects != null ? rejects.Count : 0));
        }

        /// <summary>
        /// Rounds each component to 4 decimals and drops trailing zeros; the decimal separator
        /// follows the current culture.
        /// </summary>
        private static string FormatAxisV4(XYZ v)
        {
            if (v == null)
                return "null";
            return "[" + Math.Round(v.X, 4).ToString("0.####") + ", "
                + Math.Round(v.Y, 4).ToString("0.####") + ", "
                + Math.Round(v.Z, 4).ToString("0.####") + "]";
        }

        private static string FormatXyzMmV4(XYZ p)
        {
            if (p == null)
                return "null";
            return "X=" + FtToMmRoundV4(p.X)
                + ", Y=" + FtToMmRoundV4(p.Y)
                + ", Z=" + FtToMmRoundV4(p.Z);
        }

        /// <summary>
        /// Converts feet to millimetres at exactly 304.8 per foot, rounding halves away from zero.
        /// For example, 1 ft gives 304.8 and then 305, and -1 ft gives -305.
        /// </summary>
        private static long FtToMmRoundV4(double ft)
        {
            return (long)Math.Round(ft * 304.8, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The report lives in a RevitAIPlugin subfolder of the user's temp directory.
        /// </summary>
        private static string GetOpeningEnvelopeV3ReportPath()
        {
            return Path.Combine(Path.GetTempPath(), "RevitAIPlugin", OpeningEnvelopeV3ReportFileName);
        }

        /// <summary>
        /// Overwrites the report with a header and the local timestamp, creating the folder if
        /// needed. Any I/O error is swallowed, so a reporting failure never propagates.
        /// </summary>
        private static void ResetOpeningEnvelopeV3ReportFile()
        {
            try
            {
                string path = GetOpeningEnvelopeV3ReportPath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(path,
                    "Opening Envelope V3 — Phase 1" + Environment.NewLine +
                    "Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Appends one side's text and makes sure it ends with a newline, then adds a blank
        /// separator line. Null text writes only the newlines, and errors are swallowed.
        /// </summary>
        private static void AppendOpeningEnvelopeV3SideReport(int sideIndex, string sideReport)
        {
            try
            {
                string path = GetOpeningEnvelopeV3ReportPath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.AppendAllText(path, sideReport ?? string.Empty);
                // A text that already ends with a newline gets no extra newline here, so each side
                // is always followed by exactly one blank line.
                if (sideReport == null || !sideReport.EndsWith(Environment.NewLine))
                    File.AppendAllText(path, Environment.NewLine);
                File.AppendAllText(path, Environment.NewLine);
            }
            catch { }
        }
    }
}
