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
            out I resolution)
        {
            // The out values are cleared first so that every early false return leaves the caller
            // with nulls, never with partial data.
            reference = null;
            referencePoint = null;
            resolution = null;

            if (mullion == null || anchorPoint == null)
                return false;

            // References must be computed, or planarFace.Reference comes back null and no face
            // could ever be chosen. Non-visible geometry is included because the jamb faces of a
            // mullion may not be drawn in this plan.
            Options options = new Options();
            options.ComputeReferences = true;
            options.IncludeNonVisibleObjects = true;
            if (plan != null)
                options.View = plan;

            GeometryElement geometry = null;
            // If geometry extraction throws, the mullion is treated like one without geometry and
            // the method returns false.
            try
            {
                geometry = mullion.get_Geometry(options);
            }
            catch
            {
                geometry = null;
            }

            if (geometry == null)
                return false;

            List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
            // A fresh set is passed on each call, so nothing collected from an earlier mullion
            // carries over.
            A(geometry, Transform.Identity, solids, new HashSet<long>());

            h bestFace = null;
            I bestResolution = null;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < solids.Count; i++)
            {
                Solid solid = solids[i].Item1;
                // A null transform counts as identity, so faces from untransformed solids still
                // get a usable normal.
                Transform transform = solids[i].Item2 ?? Transform.Identity;
                if (solid.Faces == null)
                    continue;

                foreach (Face face in solid.Faces)
                {
                    PlanarFace planarFace = face as PlanarFace;
                    if (planarFace == null)
                        continue;

                    Reference faceReference = null;
                    try
                    {
                        faceReference = planarFace.Reference;
                    }
                    catch
                    {
                        faceReference = null;
                    }

                    // A face whose reference cannot be turned back into an element and a stable
                    // string is skipped, since it could not be used for a dimension.
                    if (faceReference == null || !IsResolvableReference(doc, faceReference))
                        continue;

                    XYZ normal = planarFace.FaceNormal;
                    try
                    {
                        // If the transform throws, the untransformed normal is kept and the face
                        // is still tested.
                        normal = transform.OfVector(normal);
                    }
                    catch
                    {
                    }

                    // Only near-vertical faces can be jambs. A normal with |Z| above 0.3 is tilted
                    // more than about 17 degrees from horizontal, so tops, sills and sloped faces
                    // are dropped here.
                    if (Math.Abs(normal.Z) > 0.3)
                        continue;

                    I candidate = A(doc, planarFace, anchorPoint, targetStation, isStartJamb, transform);
                    if (candidate == null || !candidate.A)
                        continue;

                    // The distance is measured along the station axis only. Depth plays no part in
                    // the choice.
                    double distance = Math.Abs(candidate.awo - targetStation);
                    // Faces whose station lies farther than asp from the target are rejected
                    // outright, even when nothing better exists, and the method then returns
                    // false.
                    if (distance > asp)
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
                    // A candidate must beat the current best by more than asq to win on distance
                    // alone. Smaller gaps count as a tie.
                    if (bestFace == null || distance < bestDistance - asq)
                    {
                        isBetter = true;
                    }
                    else if (Math.Abs(distance - bestDistance) <= asq)
                    {
                        // On a tie, the start jamb prefers the smaller station and the end jamb
                        // the larger one, which picks the outer face of the mullion. Only when the
                        // stations match within 1e-9 does the larger face area decide.
                        if (isStartJamb && candidate.awo < bestResolution.awo)
                            isBetter = true;
                        else if (!isStartJamb && candidate.awo > bestResolution.awo)
                            isBetter = true;
                        else if (Math.Abs(candidate.awo - bestResolution.awo) <= 1e-9 && area > bestFace.B)
                            isBetter = true;
                    }

                    if (isBetter)
                    {
                        bestDistance = distance;
                        bestResolution = candidate;
                        bestFace = new h
                        {
                            A = planarFace,
                            awk = transform,
                            awl = faceReference,
                            awm = B(candidate.awp),
                            awn = candidate.awo,
                            a = candidate.awo,
                            B = area
                        };
                    }
                }
            }

            // No face within tolerance means false, and the out parameters stay null.
            if (bestFace == null || bestResolution == null)
                return false;

            reference = bestFace.awl;
            referencePoint = bestFace.awm;
            resolution = bestResolution;
            return true;
        }

        /// <summary>
        /// A reference counts as resolvable only when it has a valid element id, that element
        /// exists in this document, and it converts to a non-empty stable string. Any exception
        /// from the API also gives false.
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
        /// Returns null rather than throwing when either argument is null or the conversion fails.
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
        /// Overload for callers that do not need the number of clear samples.
        /// </summary>
        private static bool IsPunchVisible(be punch, List<Wall> walls, XYZ depthDirection, XYZ stationAxis, out long blockingWallId, out string reason)
        {
            int clearSamples;
            return IsPunchVisible(punch, walls, depthDirection, stationAxis, out blockingWallId, out reason, out clearSamples);
        }

        // Samples the punch at 25%, 50% and 75% of its span; visible when at least two samples are clear.
        private static bool IsPunchVisible(be punch, List<Wall> walls, XYZ depthDirection, XYZ stationAxis, out long blockingWallId, out string reason, out int clearSamples)
        {
            blockingWallId = 0L;
            reason = null;
            clearSamples = 0;

            // Missing punch geometry or directions are reported as blocked, with blocking id 0,
            // rather than visible.
            if (punch == null || punch.auf == null || punch.aug == null || punch.auh == null || depthDirection == null || stationAxis == null)
            {
                reason = "blocked from side";
                return false;
            }

            XYZ edgeA = punch.aug;
            XYZ edgeB = punch.auh;
            double[] sampleFractions = new double[] { 0.25, 0.5, 0.75 };
            int clearCount = 0;
            Dictionary<long, int> blockerCounts = new Dictionary<long, int>();
            for (int i = 0; i < sampleFractions.Length; i++)
            {
                double t = sampleFractions[i];
                // Samples are taken in plan at Z = 0, interpolated between the two edges. For
                // edges at X = 0 and X = 4, the samples fall at X = 1, 2 and 3.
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
            // Two of the three samples clear is enough, so a wall that hides only one end of the
            // opening does not hide it.
            if (clearCount >= 2)
            {
                reason = "visible from side";
                return true;
            }

            long mostFrequentBlocker = 0L;
            int mostFrequentCount = 0;
            foreach (KeyValuePair<long, int> entry in blockerCounts)
            {
                // The comparison is strict, so on a tie the first entry reached in the enumeration
                // is kept. When no sample named a blocker, the id stays 0.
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

        private static bool IsSampleVisible(XYZ samplePoint, be punch, List<Wall> walls, XYZ depthDirection, XYZ stationAxis, out long blockingWallId)
        {
            blockingWallId = 0L;
            // A null sample point, host or axis counts as hidden.
            if (samplePoint == null || punch.auf == null || stationAxis == null)
                return false;

            double hostHalfWidth = A(punch.auf);
            // The ray starts past the host wall's half width plus asx along the viewing depth, so
            // the host wall's own faces cannot block it.
            XYZ rayOrigin = new XYZ(samplePoint.X, samplePoint.Y, 0.0) + depthDirection * (hostHalfWidth + asx);
            long hostWallId = punch.a;
            long sourceElementId = punch.aue;
            int side = SideByNormal(depthDirection);
            double sampleStation = samplePoint.DotProduct(stationAxis);
            // With no wall list there is nothing to block the view, so the sample is visible.
            if (walls == null)
                return true;

            foreach (Wall wall in walls)
            {
                if (wall == null || wall.Id == null)
                    continue;

                long wallId = GalroLiaElementIdCompat.GetValue(wall.Id);
                XYZ wallStart, wallEnd;
                // The host wall and the source element never block their own opening. Walls whose
                // end points cannot be read are ignored.
                if (wallId == hostWallId || wallId == sourceElementId || !A(wall, out wallStart, out wallEnd))
                    continue;

                double startStation = wallStart.DotProduct(stationAxis);
                double endStation = wallEnd.DotProduct(stationAxis);
                double minStation = Math.Min(startStation, endStation);
                double maxStation = Math.Max(startStation, endStation);
                // A wall must span the sample's station, within arw, to block it.
                if (sampleStation < minStation - arw || sampleStation > maxStation + arw)
                    continue;
                // It must also overlap the opening's own station range by more than arw. Walls
                // that only touch an end of the opening are ignored.
                if (Math.Min(maxStation, punch.aul) - Math.Max(minStation, punch.auk) <= arw)
                    continue;

                double wallDepth = GetWallForegroundDepth(wall, stationAxis, depthDirection);
                // Only walls whose near face lies in front of the host depth by more than asx can
                // block. Walls level with or behind the opening are skipped.
                if (wallDepth <= punch.b + asx)
                    continue;

                // For the bd.B punch type, a non-C wall whose depth is within both half widths
                // plus asx of the host is treated as part of the same run and is not a blocker.
                if (punch.A == bd.B && !C(wall))
                {
                    double depthTolerance = A(wall) + hostHalfWidth + asx;
                    if (Math.Abs(wallDepth - punch.b) <= depthTolerance)
                        continue;
                }

                // The first wall that the ray hits is returned as the blocker. Later walls are not
                // checked.
                if (A(rayOrigin, depthDirection, side, wallStart, wallEnd, A(wall)))
                {
                    blockingWallId = wallId;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps a plan direction to a side index: Y below -0.5 gives 0, X above 0.5 gives 1, Y
        /// above 0.5 gives 2, and anything else gives 3. Y is tested before X, so a diagonal such
        /// as (0.7, -0.7) maps to 0. Null maps to 1.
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
        /// Returns the depth of whichever wall face lies farther along depthDirection. When the end
        /// points cannot be read it returns 0.0, which the visibility test then reads as not in
        /// front of the opening.
        /// </summary>
        private static double GetWallForegroundDepth(Wall wall, XYZ stationAxis, XYZ depthDirection)
        {
            if (wall == null || depthDirection == null)
                return 0.0;

            XYZ wallStart, wallEnd;
            if (!A(wall, out wallStart, out wallEnd))
                return 0.0;

            XYZ midpoint = (wallStart + wallEnd) * 0.5;
            double halfWidth = A(wall);
            XYZ orientation = null;
            try
            {
                orientation = wall.Orientation;
            }
            catch
            {
                orientation = null;
            }

            // Only the plan part of the orientation is used, so a tilted orientation still gives a
            // horizontal offset.
            if (orientation != null)
            {
                XYZ planOrientation = new XYZ(orientation.X, orientation.Y, 0.0);
                if (planOrientation.GetLength() > 1e-9)
                {
                    planOrientation = planOrientation.Normalize();
                    double frontDepth = (midpoint + planOrientation * halfWidth).DotProduct(depthDirection);
                    double backDepth = (midpoint - planOrientation * halfWidth).DotProduct(depthDirection);
                    // Example: a midpoint at depth 10 ft with half width 0.5 ft and orientation
                    // along the depth direction gives faces at 10.5 and 9.5, so the result is
                    // 10.5.
                    return Math.Max(frontDepth, backDepth);
                }
            }

            // Without a usable orientation, the wall is assumed to face straight along the depth
            // direction, which gives midpoint depth plus half width.
            return midpoint.DotProduct(depthDirection) + halfWidth;
        }

        private static bool IsWallParallelToAxis(Wall wall, XYZ axis)
        {
            if (wall == null || axis == null)
                return false;

            LocationCurve locationCurve = wall.Location as LocationCurve;
            Line line = locationCurve != null ? locationCurve.Curve as Line : null;
            // Arc or other curved walls, and walls without a location line, never count as
            // parallel.
            if (line == null)
                return false;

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
            return Math.Abs(direction.DotProduct(planAxis)) >= minCosine;
        }

        /// <summary>
        /// Either range may be given end-first. Ranges that touch or miss by no more than the
        /// tolerance count as overlapping: [0,1] and [1.05,2] with tolerance 0.1 overlap.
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
        /// Returns null for a vertical or zero vector, so callers must check before using the
        /// result.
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

        private static void AddSkip(List<e> skipped, bd punchType, long candidateId, long hostWallId, string reason, string detail = null)
        {
            // A null list turns skip recording off without error.
            if (skipped == null)
                return;

            skipped.Add(new e
            {
                A = punchType,
                avq = candidateId,
                a = hostWallId,
                avr = reason,
                avs = detail
            });
        }

        private static void AppendPunchRecord(StringBuilder sb, be punch)
        {
            sb.AppendLine("PunchType=" + punch.A.ToString());
            sb.AppendLine("SourceElementId=" + punch.aue.ToString());
            sb.AppendLine("HostWallId=" + punch.a.ToString());
            sb.AppendLine("EdgeA XYZ mm=" + FormatPoint(punch.aug));
            sb.AppendLine("EdgeB XYZ mm=" + FormatPoint(punch.auh));
            sb.AppendLine("StartStationMm=" + FtToMm(punch.auk).ToString());
            sb.AppendLine("EndStationMm=" + FtToMm(punch.aul).ToString());
            sb.AppendLine("WidthMm=" + FtToMm(punch.C).ToString());
            sb.AppendLine("edgeReferenceAResolved=" + (punch.aui != null ? "yes" : "no"));
            sb.AppendLine("edgeReferenceBResolved=" + (punch.auj != null ? "yes" : "no"));
            sb.AppendLine("edgeResolutionMethod=" + (punch.auq ?? "unresolved"));
            sb.AppendLine("hostDepthMm=" + FtToMm(punch.b).ToString());
            sb.AppendLine("matchedDepthGroupIndex=" + punch.aur.ToString());
            sb.AppendLine("matchedDepthGroupRepresentativeMm=" + FtToMm(punch.E).ToString());
            sb.AppendLine("hostDepthDifferenceMm=" + FtToMm(punch.e).ToString());
            sb.AppendLine("ApproximateStartStationMm=" + FtToMm(punch.F).ToString());
            sb.AppendLine("ApproximateEndStationMm=" + FtToMm(punch.f).ToString());
            sb.AppendLine("ApproximateWidthMm=" + FtToMm(punch.G).ToString());
            sb.AppendLine("ExactReferenceResolutionAttempted=" + (punch.auv ? "yes" : "no"));
            sb.AppendLine("ExactReferenceResolutionMethod=" + (punch.aut ?? string.Empty));
            sb.AppendLine("HasExactDimensionReferences=" + (punch.aus ? "yes" : "no"));
            sb.AppendLine("ExactReferenceRecoveryPass=" + (punch.auy ?? string.Empty));
            sb.AppendLine("wallSolidCount=" + punch.auz.ToString());
            sb.AppendLine("wallPlanarFaceCount=" + punch.ava.ToString());
            sb.AppendLine("verticalJambCandidateCount=" + punch.avb.ToString());
            sb.AppendLine("startJambCandidateCount=" + punch.avc.ToString());
            sb.AppendLine("endJambCandidateCount=" + punch.avd.ToString());
            sb.AppendLine("startJambStationClusters=" + punch.ave.ToString());
            sb.AppendLine("endJambStationClusters=" + punch.avf.ToString());
            sb.AppendLine("selectedStartFaceArea=" + Math.Round(punch.g, 4).ToString());
            sb.AppendLine("selectedEndFaceArea=" + Math.Round(punch.H, 4).ToString());
            sb.AppendLine("familyFallbackAttempted=" + (punch.avg ? "yes" : "no"));
            sb.AppendLine("curtainEndFaceCandidates=" + punch.avh.ToString());
            sb.AppendLine("adjacentWallFaceCandidates=" + punch.avi.ToString());
            sb.AppendLine("boundaryMullionFallbackAttempted=" + (punch.avj ? "yes" : "no"));
            sb.AppendLine("startBoundaryEdgeCount=" + punch.avk.ToString());
            sb.AppendLine("endBoundaryEdgeCount=" + punch.avl.ToString());
            sb.AppendLine("selectedStartBoundaryEdgeStationMm=" + FtToMm(punch.h).ToString());
            sb.AppendLine("selectedEndBoundaryEdgeStationMm=" + FtToMm(punch.I).ToString());
            sb.AppendLine("selectedStartBoundaryEdgeLengthMm=" + FtToMm(punch.i).ToString());
            sb.AppendLine("selectedEndBoundaryEdgeLengthMm=" + FtToMm(punch.J).ToString());
            sb.AppendLine("startBoundaryStationDifferenceMm=" + FtToMm(punch.j).ToString());
            sb.AppendLine("endBoundaryStationDifferenceMm=" + FtToMm(punch.K).ToString());
            sb.AppendLine("stationValidationPassed=" + (punch.avm ? "yes" : "no"));
            sb.AppendLine("stationValidationFailureReason=" + (punch.avn ?? string.Empty));
            // The curtain fields are written only for the bd.B punch type.
            if (punch.A == bd.B)
            {
                sb.AppendLine("approximateCurtainStartMm=" + FtToMm(punch.l).ToString());
                sb.AppendLine("approximateCurtainEndMm=" + FtToMm(punch.M).ToString());
                sb.AppendLine("approximateCurtainWidthMm=" + FtToMm(punch.m).ToString());
                sb.AppendLine("resolvedCurtainStartMm=" + FtToMm(punch.N).ToString());
                sb.AppendLine("resolvedCurtainEndMm=" + FtToMm(punch.n).ToString());
                sb.AppendLine("resolvedCurtainWidthMm=" + FtToMm(punch.O).ToString());
                sb.AppendLine("curtainWidthDifferenceMm=" + FtToMm(punch.o).ToString());
                sb.AppendLine("boundaryMullionIds=" + (punch.avp ?? string.Empty));
            }
            // The exact station fields stay empty unless exact references were found. The same
            // station values appear above as approximate or plain values either way.
            sb.AppendLine("ExactStartStationMm=" + (punch.aus ? FtToMm(punch.auk).ToString() : ""));
            sb.AppendLine("ExactEndStationMm=" + (punch.aus ? FtToMm(punch.aul).ToString() : ""));
            sb.AppendLine("ExactWidthMm=" + (punch.aus ? FtToMm(punch.C).ToString() : ""));
            sb.AppendLine("startStableReference=" + (punch.auw ?? string.Empty));
            sb.AppendLine("endStableReference=" + (punch.aux ?? string.Empty));
            sb.AppendLine("ExactReferenceFailureReason=" + (punch.auu ?? string.Empty));
            sb.AppendLine("visibilitySamplesClear=" + punch.aup.ToString());
            sb.AppendLine("IsVisible=" + (punch.aum ? "yes" : "no"));
            sb.AppendLine("BlockingWallId=" + (punch.aun > 0L ? punch.aun.ToString() : "none"));
            sb.AppendLine("DecisionReason=" + (punch.auo ?? string.Empty));
            sb.AppendLine();
        }

        private static void AppendCandidateBreakdown(StringBuilder sb, List<be> punches, List<e> skipped, List<F> depthGroups)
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
                // Null entries are skipped and do not count toward any total.
                foreach (be punch in punches)
                {
                    if (punch == null)
                        continue;

                    if (punch.A == bd.A)
                    {
                        doorCandidates++;
                        if (punch.aum)
                            visibleDoors++;
                        if (punch.aum && punch.aus)
                            exactDoorReferences++;
                    }
                    else if (punch.A == bd.a)
                    {
                        windowCandidates++;
                        if (punch.aum)
                            visibleWindows++;
                        if (punch.aum && punch.aus)
                            exactWindowReferences++;
                    }
                    else if (punch.A == bd.B)
                    {
                        curtainWallCandidates++;
                        if (punch.aum)
                            visibleCurtainWalls++;
                        if (punch.aum && punch.aus)
                            exactCurtainWallReferences++;
                    }

                    // Every visible punch counts as either dimension-ready or geometry-only, so
                    // these two always sum to visiblePunches, including types outside the three
                    // named ones.
                    if (punch.aum)
                    {
                        visiblePunches++;
                        if (punch.aus)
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

        private static string FormatPointXYZ(XYZ point)
        {
            if (point == null)
                return "null";
            return "[" + Math.Round(point.X, 4).ToString("0.####") + ", " +
                   Math.Round(point.Y, 4).ToString("0.####") + ", " +
                   Math.Round(point.Z, 4).ToString("0.####") + "]";
        }

        private static string FormatPoint(XYZ point)
        {
            if (point == null)
                return "null";
            return "X=" + FtToMm(point.X).ToString() +
                   ", Y=" + FtToMm(point.Y).ToString() +
                   ", Z=" + FtToMm(point.Z).ToString();
        }

        /// <summary>
        /// Converts feet to millimetres at 304.8 mm per foot, rounding halves away from zero: 1 ft
        /// gives 305 and -1 ft gives -305.
        /// </summary>
        private static long FtToMm(double value) => (long)Math.Round(value * 304.8, MidpointRounding.AwayFromZero);

        private static string GetLogPath()
        {
            return Path.Combine(Path.GetTempPath(), "RevitAIPlugin", "OpeningEnvelopeV3.txt");
        }

        /// <summary>
        /// Each run overwrites the log, so only the latest run's report remains.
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

        private static void AppendLog(int level, string line)
        {
            try
            {
                string logPath = GetLogPath();
                string directory = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // The file is opened once per write. A newline is added when the line lacks one,
                // and one more follows, so each entry ends with a blank line.
                File.AppendAllText(logPath, line ?? string.Empty);
                if (line == null || !line.EndsWith(Environment.NewLine))
                    File.AppendAllText(logPath, Environment.NewLine);
                File.AppendAllText(logPath, Environment.NewLine);
            }
            catch
            {
            }
        }

        private static List<j> BuildSideVisibleIntervals(List<Wall> walls, XYZ viewDirection, XYZ stationAxis, int sideIndex, out string report)
        {
            StringBuilder sb = new StringBuilder();
            List<j> intervals = new List<j>();
            sb.AppendLine("==================================================");
            sb.AppendLine("SIDE: " + a(sideIndex));
            sb.AppendLine("==================================================");
            sb.AppendLine();

            // Invalid axes still produce a report with the error text and an empty list, and never
            // throw.
            if (stationAxis == null || stationAxis.GetLength() < 1e-9)
            {
                sb.AppendLine("ERROR: invalid stationAxis");
                report = sb.ToString();
                return intervals;
            }

            // The station axis is flattened to plan and normalised, so a tilted axis gives the
            // same stations as its horizontal part.
            XYZ planAxis = new XYZ(stationAxis.X, stationAxis.Y, 0.0);
            if (planAxis.GetLength() < 1e-9)
            {
                sb.AppendLine("ERROR: stationAxis has no plan component");
                report = sb.ToString();
                return intervals;
            }

            planAxis = planAxis.Normalize();
            XYZ depthDirection = A(sideIndex);
            List<J> candidates = new List<J>();
            if (walls != null)
            {
                foreach (Wall wall in walls)
                {
                    J wallInfo;
                    if (A(wall, planAxis, depthDirection, out wallInfo))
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
                // Candidates are listed by wall id so the report order stays the same from run to
                // run.
                foreach (J candidate in candidates.OrderBy(item => item.aww))
                {
                    sb.AppendLine("WallId=" + candidate.aww.ToString() + ", kind=" + (C(candidate.A) ? "CurtainWall" : "BasicWall"));
                    sb.AppendLine("  endpoint0=[" + d(candidate.axc) + "]");
                    sb.AppendLine("  endpoint1=[" + d(candidate.b) + "]");
                    sb.AppendLine("  StartStationMm=" + a(candidate.awx).ToString() + ", EndStationMm=" + a(candidate.a).ToString());
                    sb.AppendLine("  ForegroundDepthMm=" + a(candidate.B).ToString());
                    sb.AppendLine("  startBoundaryRefResolved=" + (candidate.awy != null ? "yes" : "no") + ", endBoundaryRefResolved=" + (candidate.awz != null ? "yes" : "no"));
                }
            }
            sb.AppendLine();

            // Stations and depths are reported in millimetres through a(), and lengths are taken
            // as end minus start.
            intervals = A(A(candidates));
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
                    j interval = intervals[i];
                    J owner = interval.axd;
                    sb.AppendLine(
                        "interval[" + i.ToString() + "] StartStationMm=" + a(interval.A).ToString() +
                        ", EndStationMm=" + a(interval.a).ToString() +
                        ", lengthMm=" + a(interval.a - interval.A).ToString() +
                        ", OwnerWallId=" + (owner != null ? owner.aww : 0L).ToString() +
                        ", kind=" + (owner != null && C(owner.A) ? "CurtainWall" : "BasicWall") +
                        ", ForegroundDepthMm=" + (owner != null ? a(owner.B) : 0L).ToString());
                }
            }
            sb.AppendLine();

            // A wall counts as visible when it owns at least one interval. All other candidates
            // are reported as fully hidden.
            HashSet<long> visibleOwnerIds = new HashSet<long>();
            foreach (j interval in intervals)
            {
                if (interval.axd != null)
                    visibleOwnerIds.Add(interval.axd.aww);
            }

            sb.AppendLine("REJECTED / FULLY HIDDEN WALLS");
            sb.AppendLine("-----------------------------");
            int hiddenCount = 0;
            foreach (J candidate in candidates.OrderBy(item => item.aww))
            {
                if (visibleOwnerIds.Contains(candidate.aww))
                    continue;

                hiddenCount++;
                sb.AppendLine(
                    "WallId=" + candidate.aww.ToString() +
                    ", StartStationMm=" + a(candidate.awx).ToString() +
                    ", EndStationMm=" + a(candidate.a).ToString() +
                    ", ForegroundDepthMm=" + a(candidate.B).ToString() +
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
