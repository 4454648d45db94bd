/*
 * Resolves the two dimension references that bound an opening or a curtain wall along a plan axis,
 * placing every candidate by its station, the dot product of its plan point with the axis. The
 * family fallback gathers an instance's references of four types through
 * CollectFamilyRefsAlongStation, filters them against a target station range and scores every
 * pair. The curtain wall resolver tries the host wall's end faces, then end faces of adjoining
 * non-curtain walls, then boundary mullions. It returns the first pair whose span matches the
 * projected length of the host's location line, and fills in the pass record's counts and, on
 * success, its span diagnostics. The mullion stage places each mullion with
 * TryGetMullionPlanStationSpan and records each accepted mullion pair in
 * UsedCurtainBoundaryMullionPairsV4, a set shared across calls, so the order in which walls are
 * resolved affects which pairs remain available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Picks two references on the instance whose stations along axis best bracket
        /// station0..station1. A pair must be further apart than OpeningPunchMinWidthFt, must come
        /// from different stable strings, and is limited by maxSeparation when that exceeds
        /// OpeningPunchMinWidthFt. Returns false with a fixed reason when no such pair exists.
        /// </summary>
        private static bool TryResolveFamilyReferenceFallback(
            Document doc,
            FamilyInstance instance,
            Wall hostWall,
            XYZ axis,
            double station0,
            double station1,
            double maxSeparation,
            out Reference leftRef,
            out Reference rightRef,
            out XYZ leftPoint,
            out XYZ rightPoint,
            out string failureReason)
        {
            // Every out value is cleared first, so each early return leaves them null with only
            // failureReason set.
            leftRef = null;
            rightRef = null;
            leftPoint = null;
            rightPoint = null;
            failureReason = null;

            // Every failure path in this method sets the same reason text.
            if (doc == null || instance == null || hostWall == null || axis == null)
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            XYZ dir;
            // The search goes on only when GetParallelWallDirection succeeds for this wall and
            // axis.
            if (!GetParallelWallDirection(hostWall, axis, out dir))
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            // Station order does not matter: for example, station0 12 and station1 4 give
            // targetMin 4, targetMax 12 and targetMid 8.
            double targetMin = Math.Min(station0, station1);
            double targetMax = Math.Max(station0, station1);
            double targetMid = 0.5 * (targetMin + targetMax);
            // Each tuple holds a reference, its plan point and its station along axis.
            List<Tuple<Reference, XYZ, double>> candidates = new List<Tuple<Reference, XYZ, double>>();
            // Reference types are gathered in this fixed order: Left, Right, NotAReference, then
            // StrongReference. That order becomes the pool order that breaks score ties below.
            CollectFamilyRefsAlongStation(instance, FamilyInstanceReferenceType.Left, axis, candidates);
            CollectFamilyRefsAlongStation(instance, FamilyInstanceReferenceType.Right, axis, candidates);
            CollectFamilyRefsAlongStation(instance, FamilyInstanceReferenceType.NotAReference, axis, candidates);
            CollectFamilyRefsAlongStation(instance, FamilyInstanceReferenceType.StrongReference, axis, candidates);

            List<Tuple<Reference, XYZ, double>> pool = new List<Tuple<Reference, XYZ, double>>();
            foreach (Tuple<Reference, XYZ, double> candidate in candidates)
            {
                // Entries without a reference or point are skipped, as are references that
                // IsResolvableReference rejects for this document.
                if (candidate == null || candidate.Item1 == null || candidate.Item2 == null)
                {
                    continue;
                }
                if (!IsResolvableReference(doc, candidate.Item1))
                {
                    continue;
                }

                // Drops a reference that sits within OpeningPunchMinWidthFt*0.25 of the midpoint
                // unless it is also within OpeningJambSearchToleranceFt of one end. This keeps a
                // centre reference from being paired as a jamb. For example, with targetMin 4 and
                // targetMax 12, a reference at 8.0 is dropped.
                if (Math.Abs(candidate.Item3 - targetMid) < OpeningPunchMinWidthFt * 0.25
                    && (Math.Abs(candidate.Item3 - targetMin) > OpeningJambSearchToleranceFt
                        && Math.Abs(candidate.Item3 - targetMax) > OpeningJambSearchToleranceFt))
                {
                    continue;
                }

                // Candidates outside the target range widened by OpeningJambSearchToleranceFt on
                // each side are dropped. For example, with targetMin 4, targetMax 12 and a
                // tolerance of 0.25, stations from 3.75 to 12.25 are kept.
                if (candidate.Item3 < targetMin - OpeningJambSearchToleranceFt
                    || candidate.Item3 > targetMax + OpeningJambSearchToleranceFt)
                {
                    continue;
                }

                pool.Add(candidate);
            }

            // At least two survivors are needed to form a pair.
            if (pool.Count < 2)
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            Tuple<Reference, XYZ, double> left = null;
            Tuple<Reference, XYZ, double> right = null;
            // Lower scores are better, and the loop keeps the best pair seen.
            double bestScore = double.MaxValue;

            // Every unordered pair is tested once with i before j, so left always comes from
            // earlier in the pool than right and is not necessarily the lower station.
            for (int i = 0; i < pool.Count; i++)
            {
                for (int j = i + 1; j < pool.Count; j++)
                {
                    double separation = Math.Abs(pool[i].Item3 - pool[j].Item3);
                    // Pairs no further apart than OpeningPunchMinWidthFt are skipped.
                    if (separation <= OpeningPunchMinWidthFt)
                    {
                        continue;
                    }
                    // The upper bound applies only when maxSeparation exceeds
                    // OpeningPunchMinWidthFt. A zero or small maxSeparation turns the cap off, so
                    // any wider pair may compete.
                    if (maxSeparation > OpeningPunchMinWidthFt && separation > maxSeparation + OpeningFamilyFallbackOvershootFt)
                    {
                        continue;
                    }

                    // GetStableRepresentation is called for every pair tested, so the number of
                    // calls grows with the square of the pool size.
                    string leftStable = GetStableRepresentation(doc, pool[i].Item1);
                    string rightStable = GetStableRepresentation(doc, pool[j].Item1);
                    // Equal, non-empty strings from GetStableRepresentation mean the same face is
                    // used twice, so the pair is skipped. Empty strings do not block a pair.
                    if (!string.IsNullOrEmpty(leftStable) && string.Equals(leftStable, rightStable, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // minErr is the distance from targetMin to whichever member is nearer it, and
                    // maxErr works the same way for targetMax, so one member may be the nearest to
                    // both. For example, with targetMin 4 and targetMax 12, stations 4.1 and 11.8
                    // give minErr 0.1, maxErr 0.2 and a score of 0.3.
                    double minErr = Math.Min(
                        Math.Abs(pool[i].Item3 - targetMin),
                        Math.Abs(pool[j].Item3 - targetMin));
                    double maxErr = Math.Min(
                        Math.Abs(pool[i].Item3 - targetMax),
                        Math.Abs(pool[j].Item3 - targetMax));
                    double score = minErr + maxErr;

                    // A pair that fits strictly within maxSeparation gets a 1.0 bonus. A pair that
                    // exceeds it by no more than OpeningFamilyFallbackOvershootFt is still allowed
                    // but gets no bonus, so it only wins when no pair fits.
                    if (maxSeparation > OpeningPunchMinWidthFt && separation <= maxSeparation)
                    {
                        // Continuing that example with maxSeparation 8, the separation of 7.7
                        // fits. When OpeningPunchMinWidthFt is below 7.7, the score drops from 0.3
                        // to -0.7.
                        score -= 1.0;
                    }

                    // Ties keep the earlier pair, because only a strictly lower score replaces it.
                    if (score >= bestScore)
                    {
                        continue;
                    }

                    bestScore = score;
                    left = pool[i];
                    right = pool[j];
                }
            }

            // Reached when the width, cap or same-face tests filtered out every pair.
            if (left == null || right == null)
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            // On success failureReason stays null, and the points are returned as
            // CollectFamilyRefsAlongStation produced them.
            leftRef = left.Item1;
            rightRef = right.Item1;
            leftPoint = left.Item2;
            rightPoint = right.Item2;
            return true;
        }

        /// <summary>
        /// Appends one tuple per reference of the requested type that has a plan point, with the
        /// station measured against axis. Entries added to results by earlier calls are kept.
        /// </summary>
        private static void CollectFamilyRefsAlongStation(FamilyInstance instance, FamilyInstanceReferenceType referenceType, XYZ axis, List<Tuple<Reference, XYZ, double>> results)
        {
            if (instance == null || results == null)
            {
                return;
            }

            IList<Reference> refs;
            // Any exception from GetReferences is swallowed and adds nothing, so the caller still
            // goes on to the other reference types.
            try
            {
                refs = instance.GetReferences(referenceType);
            }
            catch
            {
                return;
            }

            if (refs == null)
            {
                return;
            }

            foreach (Reference reference in refs)
            {
                // References for which GetReferencePlanPoint gives no point cannot be placed on
                // the axis and are skipped.
                XYZ origin = GetReferencePlanPoint(reference);
                if (origin == null)
                {
                    continue;
                }

                // The station is the dot product of the plan point with axis. For example, with
                // axis (1,0,0), a point at (7.5, 3, 0) gives station 7.5.
                results.Add(Tuple.Create(reference, origin, origin.DotProduct(axis)));
            }
        }

        /// <summary>
        /// Tries three sources in order: the host's own end faces, end faces of adjacent walls,
        /// then boundary mullion faces. Each source must span the host's projected length within
        /// CurtainWallExactWidthDifferenceToleranceFt. On success, source names the strategy used.
        /// When all three fail, failureReason is the inconsistency message.
        /// </summary>
        private static bool TryResolveCurtainWallPunchReferences(
            Document doc,
            ViewPlan view,
            Wall hostWall,
            List<Wall> walls,
            List<OpeningDepthGroupV4> hostRecords,
            OpeningPunchCandidateV4 pass,
            XYZ axis,
            bool flag,
            out Reference minRef,
            out Reference maxRef,
            out XYZ minPoint,
            out XYZ maxPoint,
            out string source,
            out string failureReason)
        {
            // All outputs start null, and source stays null on every failure path.
            minRef = null;
            maxRef = null;
            minPoint = null;
            maxPoint = null;
            source = null;
            failureReason = null;

            if (hostWall == null || axis == null || doc == null)
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            // Only a wall whose location curve is a straight Line is handled. Arcs or missing
            // locations fail at once.
            LocationCurve lc = hostWall.Location as LocationCurve;
            Line hostLine = lc != null ? lc.Curve as Line : null;
            if (hostLine == null)
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            // Endpoints are flattened to Z 0 and projected onto axis, so hostMin and hostMax are
            // the wall's ends as stations. For example, endpoints at x 20 and x 5 with axis
            // (1,0,0) give hostMin 5 and hostMax 20. Every later stage is measured against these
            // two values.
            XYZ hostStart = new XYZ(hostLine.GetEndPoint(0).X, hostLine.GetEndPoint(0).Y, 0.0);
            XYZ hostEnd = new XYZ(hostLine.GetEndPoint(1).X, hostLine.GetEndPoint(1).Y, 0.0);
            double hostProjStart = hostStart.DotProduct(axis);
            double hostProjEnd = hostEnd.DotProduct(axis);
            double hostMin = Math.Min(hostProjStart, hostProjEnd);
            double hostMax = Math.Max(hostProjStart, hostProjEnd);

            XYZ hostDir;
            // The return value is not checked. If hostDir is null, the end-face stage is skipped
            // and the search moves straight to adjacent walls.
            GetParallelWallDirection(hostWall, axis, out hostDir);
            // Geometry is read with references computed so faces can be dimensioned, with
            // non-visible objects included, and as the given view shows it when a view is passed.
            Options opt = new Options();
            opt.ComputeReferences = true;
            opt.IncludeNonVisibleObjects = true;
            if (view != null)
            {
                opt.View = view;
            }

            GeometryElement host = null;
            // A geometry exception leaves host null, which skips this stage rather than failing
            // the method.
            try
            {
                host = hostWall.get_Geometry(opt);
            }
            catch
            {
                host = null;
            }

            List<JambFaceCandidateV4> hostEndFaces = new List<JambFaceCandidateV4>();
            if (host != null && hostDir != null)
            {
                List<Tuple<Solid, Transform>> hostSolids = new List<Tuple<Solid, Transform>>();
                // CollectSolids gathers solids from the geometry tree together with the transform
                // that maps each one into model space. A fresh empty HashSet is passed for this
                // walk.
                CollectSolids(host, Transform.Identity, hostSolids, new HashSet<long>());
                // perpCos is cos 5°, about 0.996. The test below keeps only faces whose horizontal
                // normal lies within 5° of the wall direction, pointing either way, so each kept
                // face stands across the wall's length.
                const double perpThresholdRad = 5.0 * Math.PI / 180.0;
                double perpCos = Math.Cos(perpThresholdRad);

                for (int s = 0; s < hostSolids.Count; s++)
                {
                    Solid hostSolid = hostSolids[s].Item1;
                    Transform chain = hostSolids[s].Item2 ?? Transform.Identity;
                    if (hostSolid.Faces == null)
                    {
                        continue;
                    }

                    foreach (Face faceObj in hostSolid.Faces)
                    {
                        PlanarFace planarFace = faceObj as PlanarFace;
                        if (planarFace == null)
                        {
                            continue;
                        }

                        Reference faceRef = null;
                        try
                        {
                            faceRef = planarFace.Reference;
                        }
                        catch
                        {
                            faceRef = null;
                        }
                        if (faceRef == null)
                        {
                            continue;
                        }

                        // The face normal is moved into model space with the solid's transform. If
                        // that throws, the untransformed normal is used.
                        XYZ localOutward = planarFace.FaceNormal;
                        try
                        {
                            localOutward = chain.OfVector(localOutward);
                        }
                        catch
                        {
                        }

                        // Faces whose normal has a Z component above 0.3 are skipped, and the rest
                        // are judged by their horizontal direction.
                        if (Math.Abs(localOutward.Z) > 0.3)
                        {
                            continue;
                        }
                        XYZ localXY = new XYZ(localOutward.X, localOutward.Y, 0.0);
                        // Guards the Normalize call against a zero-length horizontal part.
                        if (localXY.GetLength() < 1e-9)
                        {
                            continue;
                        }
                        localXY = localXY.Normalize();
                        if (Math.Abs(localXY.DotProduct(hostDir)) < perpCos)
                        {
                            continue;
                        }

                        // As with the normal, the origin falls back to its local value if the
                        // transform throws.
                        XYZ worldOrigin = planarFace.Origin;
                        try
                        {
                            worldOrigin = chain.OfPoint(worldOrigin);
                        }
                        catch
                        {
                        }

                        // The station comes from the face origin flattened to Z 0.
                        XYZ outPlaneOrigin = new XYZ(worldOrigin.X, worldOrigin.Y, 0.0);
                        double outPlaneProj = outPlaneOrigin.DotProduct(axis);

                        double faceArea = 0.0;
                        try
                        {
                            faceArea = planarFace.Area;
                        }
                        catch
                        {
                            faceArea = 0.0;
                        }
                        // Faces smaller than 0.02 in area, in the document's internal square feet,
                        // are dropped. A face whose Area throws is dropped too, since its area
                        // falls back to 0.
                        if (faceArea < 0.02)
                        {
                            continue;
                        }

                        // Here Dot repeats the station and VerticalOverlap repeats the area.
                        // Transform is kept so FindVerticalBoundaryEdge can map the face into
                        // model space later.
                        hostEndFaces.Add(new JambFaceCandidateV4
                        {
                            Face = planarFace,
                            Transform = chain,
                            Reference = faceRef,
                            Point = outPlaneOrigin,
                            Station = outPlaneProj,
                            Dot = outPlaneProj,
                            Area = faceArea,
                            VerticalOverlap = faceArea,
                            SolidVolume = hostSolid.Volume
                        });
                    }
                }
            }

            if (pass != null)
            {
                // The raw face count is recorded before clustering, whether or not this stage
                // succeeds.
                pass.CurtainEndFaceCandidates = hostEndFaces.Count;
            }

            // Faces are grouped by ClusterFaces, and at least two groups are needed to give
            // distinct faces for the two ends.
            List<JambFaceClusterV4> collectorSurfaces = ClusterFaces(hostEndFaces);
            if (collectorSurfaces.Count >= 2)
            {
                // Sorting by station makes the first cluster the lowest and the last the highest,
                // and these are the default picks for hostMin and hostMax.
                collectorSurfaces = collectorSurfaces
                    .OrderBy(surface => surface.Station)
                    .ToList();

                JambFaceCandidateV4 geometrySurface = PickBestFace(new List<JambFaceClusterV4> { collectorSurfaces[0] }, hostMin);
                JambFaceCandidateV4 touchedSurface = PickBestFace(new List<JambFaceClusterV4> { collectorSurfaces[collectorSurfaces.Count - 1] }, hostMax);

                JambFaceClusterV4 surfaceAtMin = null;
                JambFaceClusterV4 surfaceAtMax = null;
                double bestMin = double.MaxValue;
                double bestMax = double.MaxValue;
                // The scan finds the cluster nearest each wall end. Because the test is strict <,
                // a tie goes to the lower-station cluster.
                for (int k = 0; k < collectorSurfaces.Count; k++)
                {
                    double errMin = Math.Abs(collectorSurfaces[k].Station - hostMin);
                    double errMax = Math.Abs(collectorSurfaces[k].Station - hostMax);
                    if (errMin < bestMin)
                    {
                        bestMin = errMin;
                        surfaceAtMin = collectorSurfaces[k];
                    }
                    if (errMax < bestMax)
                    {
                        bestMax = errMax;
                        surfaceAtMax = collectorSurfaces[k];
                    }
                }

                // The nearest clusters replace the defaults only when they differ; if one cluster
                // is nearest to both ends, the lowest and highest clusters are kept. For example,
                // clusters at 5.0, 5.4 and 19.9 with hostMin 5 and hostMax 20 pick 5.0 and 19.9
                // either way.
                if (surfaceAtMin != null && surfaceAtMax != null &&
                    !ReferenceEquals(surfaceAtMin, surfaceAtMax))
                {
                    geometrySurface = PickBestFace(new List<JambFaceClusterV4> { surfaceAtMin }, hostMin);
                    touchedSurface = PickBestFace(new List<JambFaceClusterV4> { surfaceAtMax }, hostMax);
                }

                // AreJambReferencesValid is checked twice: first on the face origins here, and
                // again below on the boundary edge points.
                if (geometrySurface != null && touchedSurface != null &&
                    AreJambReferencesValid(doc, axis, geometrySurface.Reference, touchedSurface.Reference, geometrySurface.Point, touchedSurface.Point))
                {
                    // Boundary edges are sought on each chosen face near its wall end, with true
                    // marking the min end and false the max end. The returned stations, not the
                    // face origins, are what the span test below uses.
                    BoundaryStationResultV4 faceAtMin = FindVerticalBoundaryEdge(doc, geometrySurface.Face, axis, hostMin, true, geometrySurface.Transform);
                    BoundaryStationResultV4 faceAtMax = FindVerticalBoundaryEdge(doc, touchedSurface.Face, axis, hostMax, false, touchedSurface.Transform);
                    if (faceAtMin != null && faceAtMin.Found && faceAtMax != null && faceAtMax.Found)
                    {
                        // Min and Max reorder the stations so the width is never negative.
                        double surfaceMin = Math.Min(faceAtMin.Station, faceAtMax.Station);
                        double surfaceMax = Math.Max(faceAtMin.Station, faceAtMax.Station);
                        double surfaceWidth = surfaceMax - surfaceMin;
                        double hostWidth = hostMax - hostMin;

                        // Accepts the faces only if the span is non-zero, each face lies within
                        // OpeningBoundaryEdgeTargetTolFt of its wall end, and the span differs from
                        // the wall length by at most CurtainWallExactWidthDifferenceToleranceFt.
                        if (surfaceWidth > OpeningPunchMinWidthFt
                            && Math.Abs(faceAtMin.Station - hostMin) <= OpeningBoundaryEdgeTargetTolFt
                            && Math.Abs(faceAtMax.Station - hostMax) <= OpeningBoundaryEdgeTargetTolFt
                            && Math.Abs(surfaceWidth - hostWidth) <= CurtainWallExactWidthDifferenceToleranceFt
                            && AreJambReferencesValid(doc, axis, geometrySurface.Reference, touchedSurface.Reference, FlattenToPlan(faceAtMin.Point), FlattenToPlan(faceAtMax.Point)))
                        {
                            // Diagnostics are written to pass only on success, and they record
                            // both the location-curve span and the resolved span.
                            if (pass != null)
                            {
                                ApplyBoundaryEdgeDiagnostics(pass, faceAtMin, faceAtMax, hostMin, hostMax);
                                pass.ApproximateCurtainStart = hostMin;
                                pass.ApproximateCurtainEnd = hostMax;
                                pass.ApproximateCurtainWidth = hostWidth;
                                pass.ResolvedCurtainStart = surfaceMin;
                                pass.ResolvedCurtainEnd = surfaceMax;
                                pass.ResolvedCurtainWidth = surfaceWidth;
                                pass.CurtainWidthDifference = Math.Abs(surfaceWidth - hostWidth);
                            }
                            // The returned points are the boundary edge points flattened to plan,
                            // not the face origins used for clustering.
                            minRef = geometrySurface.Reference;
                            maxRef = touchedSurface.Reference;
                            minPoint = FlattenToPlan(faceAtMin.Point);
                            maxPoint = FlattenToPlan(faceAtMax.Point);
                            source = "curtain-wall-end-faces";
                            return true;
                        }
                    }
                }
            }

            // This second stage uses end faces of neighbouring non-curtain walls. The variables
            // named ...Normal hold flattened boundary points, which are returned as minPoint and
            // maxPoint.
            Reference matchedVerticalMinRef = null;
            Reference matchedVerticalMaxRef = null;
            XYZ matchedVerticalMinRefNormal = null;
            XYZ matchedVerticalMaxRefNormal = null;
            BoundaryStationResultV4 matchedVerticalMinFace = null;
            BoundaryStationResultV4 matchedVerticalMaxFace = null;
            // Counts every resolvable side face examined, for the diagnostic recorded after the
            // loop.
            int candidateFacesSeen = 0;
            HashSet<long> minTieIds = null;
            // Ids are read only when pass.MatchedDepthGroupIndex indexes a valid record with a
            // list.
            if (pass != null && hostRecords != null && pass.MatchedDepthGroupIndex >= 0 && pass.MatchedDepthGroupIndex < hostRecords.Count && hostRecords[pass.MatchedDepthGroupIndex].WallIds != null)
            {
                // Walls listed in the matched depth group get a 0.5 cost bonus below.
                minTieIds = new HashSet<long>(hostRecords[pass.MatchedDepthGroupIndex].WallIds);
            }

            if (walls != null)
            {
                // Each end keeps its own running limit, starting at
                // OpeningCurtainAdjacentSearchFt, so the min and max matches may come from
                // different walls.
                double minErrorDeviation = OpeningCurtainAdjacentSearchFt;
                double maxErrorDeviation = OpeningCurtainAdjacentSearchFt;
                foreach (Wall other in walls)
                {
                    // Skips the host wall itself and any curtain wall.
                    if (other == null || other.Id == hostWall.Id || IsCurtainWall(other))
                    {
                        continue;
                    }

                    LocationCurve oc = other.Location as LocationCurve;
                    Line otherLine = oc != null ? oc.Curve as Line : null;
                    if (otherLine == null)
                    {
                        continue;
                    }

                    // The other wall is flattened and projected the same way as the host, giving
                    // its extent along the axis.
                    XYZ os = new XYZ(otherLine.GetEndPoint(0).X, otherLine.GetEndPoint(0).Y, 0.0);
                    XYZ oe = new XYZ(otherLine.GetEndPoint(1).X, otherLine.GetEndPoint(1).Y, 0.0);
                    double otherMin = Math.Min(os.DotProduct(axis), oe.DotProduct(axis));
                    double otherMax = Math.Max(os.DotProduct(axis), oe.DotProduct(axis));
                    // Tests whether this wall's projected extent overlaps the host end within
                    // OpeningBoundaryEdgeTargetTolFt. For example, with hostMin 10 and
                    // OpeningBoundaryEdgeTargetTolFt 0.1, a wall spanning 9.5 to 10.05 counts as
                    // ending at hostMin.
                    bool endAtMin = otherMax >= hostMin - OpeningBoundaryEdgeTargetTolFt && otherMin <= hostMin + OpeningBoundaryEdgeTargetTolFt;
                    // A wall that overlaps both ends within tolerance is tried for both. A wall
                    // that overlaps neither is skipped.
                    bool endAtMax = otherMax >= hostMax - OpeningBoundaryEdgeTargetTolFt && otherMin <= hostMax + OpeningBoundaryEdgeTargetTolFt;
                    if (!endAtMin && !endAtMax)
                    {
                        continue;
                    }

                    FaceRefInfo leg1;
                    FaceRefInfo leg2;
                    int leg1EditKey;
                    int leg2EditKey;
                    string leg1Reason;
                    // TryGetWallDimensionSideFaces supplies up to two faces per wall, and walls it
                    // cannot read are skipped.
                    if (!TryGetWallDimensionSideFaces(other, axis, out leg1, out leg2, out leg1EditKey, out leg2EditKey, out leg1Reason))
                    {
                        continue;
                    }

                    foreach (FaceRefInfo leg in new FaceRefInfo[] { leg1, leg2 })
                    {
                        if (leg == null || leg.Reference == null || leg.Origin == null || !IsResolvableReference(doc, leg.Reference))
                        {
                            continue;
                        }

                        candidateFacesSeen++;

                        // matchEmitted is true when this wall's numeric id, read through
                        // GalroLiaElementIdCompat.GetValue, is in the matched depth group. When
                        // minTieIds is null, no wall gets the bonus.
                        bool matchEmitted = minTieIds != null && minTieIds.Contains(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(other.Id));

                        BoundaryStationResultV4 legMinFace;
                        // The min end needs three things: the wall must reach hostMin, a boundary
                        // edge must be found on this face for hostMin, and that edge must lie
                        // within OpeningBoundaryEdgeTargetTolFt of hostMin.
                        if (endAtMin &&
                            TryFindVerticalBoundaryEdgeForReference(doc, view, leg.Reference, axis, hostMin, true, out legMinFace) &&
                            legMinFace != null && legMinFace.Found &&
                            Math.Abs(legMinFace.Station - hostMin) <= OpeningBoundaryEdgeTargetTolFt)
                        {
                            // Cost is the edge's distance from hostMin, less 0.5 for a depth-group
                            // wall. For example, an edge 0.05 off costs 0.05, or -0.45 on a
                            // depth-group wall. So when OpeningBoundaryEdgeTargetTolFt is under
                            // 0.5, any passing depth-group wall outranks every other wall.
                            double legMinCost = Math.Abs(legMinFace.Station - hostMin) - (matchEmitted ? 0.5 : 0.0);
                            // The limit starts at OpeningCurtainAdjacentSearchFt, so legs costing
                            // more than OpeningCurtainAdjacentSearchFt never match. Because the
                            // test is <=, a later leg with the same cost replaces the earlier one.
                            if (legMinCost <= minErrorDeviation)
                            {
                                minErrorDeviation = legMinCost;
                                matchedVerticalMinRef = leg.Reference;
                                matchedVerticalMinRefNormal = FlattenToPlan(legMinFace.Point);
                                matchedVerticalMinFace = legMinFace;
                            }
                        }

                        BoundaryStationResultV4 legMaxFace;
                        // The max end is tested the same way against hostMax with false, and it
                        // keeps its own limit in maxErrorDeviation.
                        if (endAtMax &&
                            TryFindVerticalBoundaryEdgeForReference(doc, view, leg.Reference, axis, hostMax, false, out legMaxFace) &&
                            legMaxFace != null && legMaxFace.Found &&
                            Math.Abs(legMaxFace.Station - hostMax) <= OpeningBoundaryEdgeTargetTolFt)
                        {
                            double legMaxCost = Math.Abs(legMaxFace.Station - hostMax) - (matchEmitted ? 0.5 : 0.0);
                            if (legMaxCost <= maxErrorDeviation)
                            {
                                maxErrorDeviation = legMaxCost;
                                matchedVerticalMaxRef = leg.Reference;
                                matchedVerticalMaxRefNormal = FlattenToPlan(legMaxFace.Point);
                                matchedVerticalMaxFace = legMaxFace;
                            }
                        }
                    }
                }
            }

            if (pass != null)
            {
                // Recorded whether or not this stage succeeds.
                pass.AdjacentWallFaceCandidates = candidateFacesSeen;
            }

            // Both ends must have matched, possibly on different walls, and the pair must pass the
            // same AreJambReferencesValid check used for the host faces.
            if (matchedVerticalMinRef != null
                && matchedVerticalMaxRef != null
                && matchedVerticalMinFace != null
                && matchedVerticalMaxFace != null
                && AreJambReferencesValid(doc, axis, matchedVerticalMinRef, matchedVerticalMaxRef, matchedVerticalMinRefNormal, matchedVerticalMaxRefNormal))
            {
                // The span runs between the two matched boundary stations. For example, stations
                // 5.02 and 19.97 give a span of 14.95 against a host length of 15, a difference of
                // 0.05.
                double geometrySpanMin = Math.Min(matchedVerticalMinFace.Station, matchedVerticalMaxFace.Station);
                double geometrySpanMax = Math.Max(matchedVerticalMinFace.Station, matchedVerticalMaxFace.Station);
                double geometrySpan = geometrySpanMax - geometrySpanMin;
                double hostLength = hostMax - hostMin;

                // The two faces must be apart by more than OpeningPunchMinWidthFt and must match
                // the host length within CurtainWallExactWidthDifferenceToleranceFt.
                if (geometrySpan > OpeningPunchMinWidthFt
                    && Math.Abs(geometrySpan - hostLength) <= CurtainWallExactWidthDifferenceToleranceFt)
                {
                    if (pass != null)
                    {
                        ApplyBoundaryEdgeDiagnostics(pass, matchedVerticalMinFace, matchedVerticalMaxFace, hostMin, hostMax);
                        pass.ApproximateCurtainStart = hostMin;
                        pass.ApproximateCurtainEnd = hostMax;
                        pass.ApproximateCurtainWidth = hostLength;
                        pass.ResolvedCurtainStart = geometrySpanMin;
                        pass.ResolvedCurtainEnd = geometrySpanMax;
                        pass.ResolvedCurtainWidth = geometrySpan;
                        pass.CurtainWidthDifference = Math.Abs(geometrySpan - hostLength);
                    }

                    minRef = matchedVerticalMinRef;
                    maxRef = matchedVerticalMaxRef;
                    minPoint = matchedVerticalMinRefNormal;
                    maxPoint = matchedVerticalMaxRefNormal;
                    source = "adjacent-basic-wall-end-faces";
                    return true;
                }
            }

            if (pass != null)
            {
                // Set before the mullion attempt, so diagnostics show that it ran even when it
                // fails.
                pass.BoundaryMullionFallbackAttempted = true;
            }

            {
                Reference bxMin;
                Reference bxMax;
                XYZ bxMinN;
                XYZ bxMaxN;
                BoundaryStationResultV4 bxFaceMin;
                BoundaryStationResultV4 bxFaceMax;
                string bxSource;
                // TryResolveCurtainBoundaryMullionFaces receives the unpadded host stations. On
                // success it records the mullion pair in the shared set, so the pair stays used
                // even if the span test below then rejects it.
                if (TryResolveCurtainBoundaryMullionFaces(doc, view, hostWall, axis, hostMin, hostMax,
                      out bxMin, out bxMax, out bxMinN, out bxMaxN, out bxFaceMin, out bxFaceMax, out bxSource))
                {
                    double boundaryMin = Math.Min(bxFaceMin.Station, bxFaceMax.Station);
                    double boundaryMax = Math.Max(bxFaceMin.Station, bxFaceMax.Station);
                    double boundarySpan = boundaryMax - boundaryMin;
                    double hostLength = hostMax - hostMin;

                    if (boundarySpan > OpeningPunchMinWidthFt
                        && Math.Abs(boundarySpan - hostLength) <= CurtainWallExactWidthDifferenceToleranceFt)
                    {
                        if (pass != null)
                        {
                            ApplyBoundaryEdgeDiagnostics(pass, bxFaceMin, bxFaceMax, hostMin, hostMax);
                            // BoundaryMullionIds receives the driving and opposite mullion ids as
                            // a comma-separated string.
                            pass.BoundaryMullionIds = bxSource;
                            pass.ApproximateCurtainStart = hostMin;
                            pass.ApproximateCurtainEnd = hostMax;
                            pass.ApproximateCurtainWidth = hostLength;
                            pass.ResolvedCurtainStart = boundaryMin;
                            pass.ResolvedCurtainEnd = boundaryMax;
                            pass.ResolvedCurtainWidth = boundarySpan;
                            pass.CurtainWidthDifference = Math.Abs(boundarySpan - hostLength);
                        }

                        minRef = bxMin;
                        maxRef = bxMax;
                        minPoint = bxMinN;
                        maxPoint = bxMaxN;
                        source = "boundary-mullion-outer-faces";
                        return true;
                    }
                }

                // Every path that reaches here, from any stage, ends with this single reason, and
                // source stays null.
                minRef = null;
                maxRef = null;
                failureReason = "recovered curtain references inconsistent with location-curve endpoints";
                return false;
            }
        }

        /// Boundary-mullion-outer-faces fallback. Resolves the faces of the
        /// mullions that sit at either end of the host wall along the given
        /// axis, each pair of mullions being used only once.
        private static bool TryResolveCurtainBoundaryMullionFaces(
            Document doc,
            ViewPlan view,
            Wall hostWall,
            XYZ axis,
            double minStation,
            double maxStation,
            out Reference drivingRef,
            out Reference oppositeRef,
            out XYZ drivingNormal,
            out XYZ oppositeNormal,
            out BoundaryStationResultV4 drivingFace,
            out BoundaryStationResultV4 oppositeFace,
            out string pairSource)
        {
            // All outputs start null, and every failure returns false without any reason text.
            drivingRef = null;
            oppositeRef = null;
            drivingNormal = null;
            oppositeNormal = null;
            drivingFace = null;
            oppositeFace = null;
            pairSource = null;

            if (hostWall == null || doc == null || axis == null)
            {
                return false;
            }

            // An exception while reading CurtainGrid is treated the same as a wall without a grid.
            CurtainGrid grid = null;
            try
            {
                grid = hostWall.CurtainGrid;
            }
            catch
            {
                grid = null;
            }
            if (grid == null)
            {
                return false;
            }

            ICollection<ElementId> mullionIds = null;
            try
            {
                // Having no mullions, or an exception while listing them, ends the search.
                mullionIds = grid.GetMullionIds();
            }
            catch
            {
                mullionIds = null;
            }
            if (mullionIds == null || mullionIds.Count == 0)
            {
                return false;
            }

            // A padded range used only for the overlap test below. For example, stations 20 and 5
            // with an OpeningBoundaryEdgeTargetTolFt of 0.1 give a range of 4.9 to 20.1. The
            // proximity tests use the unpadded stations.
            double hostMin = Math.Min(minStation, maxStation) - OpeningBoundaryEdgeTargetTolFt;
            double hostMax = Math.Max(minStation, maxStation) + OpeningBoundaryEdgeTargetTolFt;

            // driving tracks the best mullion at the min station and opposite the best at the max
            // station. Each keeps the smallest edge error seen so far.
            Mullion driving = null;
            Mullion opposite = null;
            BoundaryStationResultV4 drivingFaceBest = null;
            BoundaryStationResultV4 oppositeFaceBest = null;
            Reference bestDrivingRef = null;
            Reference bestOppositeRef = null;
            XYZ bestDrivingNormal = null;
            XYZ bestOppositeNormal = null;
            double bestDrivingCenterErr = double.MaxValue;
            double bestOppositeCenterErr = double.MaxValue;

            foreach (ElementId midId in mullionIds)
            {
                // Ids that do not resolve to a Mullion are skipped.
                Mullion mullion = doc.GetElement(midId) as Mullion;
                if (mullion == null)
                {
                    continue;
                }
                double mStart;
                double mEnd;
                // The mullion's extent along axis comes from TryGetMullionPlanStationSpan, and
                // mullions with no measurable extent are skipped.
                if (!TryGetMullionPlanStationSpan(doc, view, mullion, axis, out mStart, out mEnd))
                {
                    continue;
                }

                // For example, a mullion spanning 4.85 to 5.05 has mMid 4.95. With minStation 5
                // and a tolerance of 0.1, both its middle and its end are near, so nearHostMin is
                // true.
                double mMid = 0.5 * (mStart + mEnd);
                // A mullion counts as near an end if its middle, start or end projection lies
                // within OpeningBoundaryEdgeTargetTolFt of that station.
                bool nearHostMin = Math.Abs(mMid - minStation) <= OpeningBoundaryEdgeTargetTolFt
                    || Math.Abs(mStart - minStation) <= OpeningBoundaryEdgeTargetTolFt
                    || Math.Abs(mEnd - minStation) <= OpeningBoundaryEdgeTargetTolFt;
                bool nearHostMax = Math.Abs(mMid - maxStation) <= OpeningBoundaryEdgeTargetTolFt
                    || Math.Abs(mStart - maxStation) <= OpeningBoundaryEdgeTargetTolFt
                    || Math.Abs(mEnd - maxStation) <= OpeningBoundaryEdgeTargetTolFt;

                if (!nearHostMin && !nearHostMax)
                {
                    continue;
                }

                if (mEnd < hostMin || mStart > hostMax)
                {
                    continue;
                }

                Reference mRef;
                XYZ mRefNormal;
                BoundaryStationResultV4 startFace;
                // TryResolveMullionJambReference gives the reference, a plan point and the
                // boundary edge for the min end, marked by true. That edge must be found and must
                // lie within OpeningBoundaryEdgeTargetTolFt of minStation.
                if (nearHostMin
                    && TryResolveMullionJambReference(doc, view, mullion, axis, minStation, true, out mRef, out mRefNormal, out startFace)
                    && startFace != null && startFace.Found
                    && Math.Abs(startFace.Station - minStation) <= OpeningBoundaryEdgeTargetTolFt)
                {
                    double err = Math.Abs(startFace.Station - minStation);
                    // Because the test is strict <, the first mullion in GetMullionIds order is
                    // kept when two tie.
                    if (err < bestDrivingCenterErr)
                    {
                        bestDrivingCenterErr = err;
                        driving = mullion;
                        drivingFaceBest = startFace;
                        bestDrivingRef = mRef;
                        bestDrivingNormal = mRefNormal;
                    }
                }

                Reference endRef;
                XYZ endRefNormal;
                BoundaryStationResultV4 endFace;
                // The same mullion may also qualify for the max end. It is tested independently
                // against maxStation, with false.
                if (nearHostMax
                    && TryResolveMullionJambReference(doc, view, mullion, axis, maxStation, false, out endRef, out endRefNormal, out endFace)
                    && endFace != null && endFace.Found
                    && Math.Abs(endFace.Station - maxStation) <= OpeningBoundaryEdgeTargetTolFt)
                {
                    double err = Math.Abs(endFace.Station - maxStation);
                    if (err < bestOppositeCenterErr)
                    {
                        bestOppositeCenterErr = err;
                        opposite = mullion;
                        oppositeFaceBest = endFace;
                        bestOppositeRef = endRef;
                        bestOppositeNormal = endRefNormal;
                    }
                }
            }

            // Only the single best mullion for each end is kept, so if that pair is refused below,
            // no other pairing is tried and the method returns false.
            if (driving == null || opposite == null || bestDrivingRef == null || bestOppositeRef == null || drivingFaceBest == null || oppositeFaceBest == null)
            {
                return false;
            }

            // One mullion may supply both ends only if its two references give different, non-empty
            // strings from GetStableRepresentation. An empty string here counts as a match and
            // rejects the pair.
            if (driving.Id == opposite.Id)
            {
                string drivingStable = GetStableRepresentation(doc, bestDrivingRef);
                string oppositeStable = GetStableRepresentation(doc, bestOppositeRef);
                if (string.IsNullOrEmpty(drivingStable) || string.Equals(drivingStable, oppositeStable, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            // The key does not depend on which mullion drives: ids 812 and 455 in either role give
            // "455|812".
            long driveIdNumeric = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(driving.Id);
            long oppositeIdNumeric = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(opposite.Id);
            string pairKey = Math.Min(driveIdNumeric, oppositeIdNumeric).ToString()
                + "|"
                + Math.Max(driveIdNumeric, oppositeIdNumeric).ToString();
            if (UsedCurtainBoundaryMullionPairsV4.Contains(pairKey))
            {
                return false;
            }
            // The validity check uses the plan points returned with the mullion references.
            if (!AreJambReferencesValid(doc, axis, bestDrivingRef, bestOppositeRef, bestDrivingNormal, bestOppositeNormal))
            {
                return false;
            }
            // The key is stored only after the check above has passed, so a pair that fails that
            // check can still be tried on a later call. UsedCurtainBoundaryMullionPairsV4 is
            // reached from a static method and so is shared by every call; while a key is in it,
            // that mullion pair is refused.
            UsedCurtainBoundaryMullionPairsV4.Add(pairKey);

            drivingRef = bestDrivingRef;
            oppositeRef = bestOppositeRef;
            drivingNormal = bestDrivingNormal;
            oppositeNormal = bestOppositeNormal;
            drivingFace = drivingFaceBest;
            oppositeFace = oppositeFaceBest;
            // pairSource puts the driving id first, so the same example gives "812,455" when 812
            // is driving.
            pairSource = driveIdNumeric.ToString() + "," + oppositeIdNumeric.ToString();
            return true;
        }

        /// <summary>
        /// Returns the lowest and highest stations found for the mullion along axis, taken from its
        /// location and from the midpoints of its vertical straight edges. It returns false only
        /// when no station at all was found. For example, a location point at station 10 and
        /// vertical edges at 9.9 and 10.1 give a span of 9.9 to 10.1.
        /// </summary>
        private static bool TryGetMullionPlanStationSpan(Document doc, ViewPlan view, Mullion mullion, XYZ axis, out double minProjection, out double maxProjection)
        {
            minProjection = 0.0;
            maxProjection = 0.0;

            if (mullion == null || axis == null)
            {
                return false;
            }

            List<double> projections = new List<double>();

            try
            {
                // A point location adds one station and a curve location adds both endpoints. Any
                // exception here is swallowed, and geometry alone is used.
                LocationPoint mullionPoint = mullion.Location as LocationPoint;
                if (mullionPoint != null && mullionPoint.Point != null)
                {
                    double p = new XYZ(mullionPoint.Point.X, mullionPoint.Point.Y, 0.0).DotProduct(axis);
                    projections.Add(p);
                }
                else
                {
                    LocationCurve mullionCurve = mullion.Location as LocationCurve;
                    if (mullionCurve != null && mullionCurve.Curve != null)
                    {
                        XYZ s = mullionCurve.Curve.GetEndPoint(0);
                        XYZ e = mullionCurve.Curve.GetEndPoint(1);
                        projections.Add(new XYZ(s.X, s.Y, 0.0).DotProduct(axis));
                        projections.Add(new XYZ(e.X, e.Y, 0.0).DotProduct(axis));
                    }
                }
            }
            catch
            {
            }

            // The geometry options match those used for the host wall, including the view when one
            // is given.
            Options opt = new Options();
            opt.ComputeReferences = true;
            opt.IncludeNonVisibleObjects = true;
            if (view != null)
            {
                opt.View = view;
            }

            GeometryElement geom = null;
            try
            {
                geom = mullion.get_Geometry(opt);
            }
            catch
            {
                geom = null;
            }

            if (geom != null)
            {
                List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
                // Solids are collected with their model-space transforms, so edge points can be
                // mapped before they are projected.
                CollectSolids(geom, Transform.Identity, solids, new HashSet<long>());

                for (int s = 0; s < solids.Count; s++)
                {
                    Solid solid = solids[s].Item1;
                    Transform chain = solids[s].Item2 ?? Transform.Identity;
                    if (solid.Faces == null)
                    {
                        continue;
                    }

                    foreach (Face faceObj in solid.Faces)
                    {
                        PlanarFace planarFace = faceObj as PlanarFace;
                        if (planarFace == null)
                        {
                            continue;
                        }

                        // A face whose edge loops cannot be read is skipped.
                        IList<CurveLoop> loops = null;
                        try
                        {
                            loops = planarFace.GetEdgesAsCurveLoops();
                        }
                        catch
                        {
                            loops = null;
                        }

                        if (loops == null)
                        {
                            continue;
                        }

                        foreach (CurveLoop loop in loops)
                        {
                            if (loop == null)
                            {
                                continue;
                            }
                            foreach (Curve curve in loop)
                            {
                                // Only straight edges count, so curved edges are skipped.
                                Line edge = curve as Line;
                                if (edge == null)
                                {
                                    continue;
                                }

                                // Edge ends are mapped into model space before length and
                                // direction are tested. A station added twice does not change the
                                // min or max.
                                XYZ w0 = chain.OfPoint(edge.GetEndPoint(0));
                                XYZ w1 = chain.OfPoint(edge.GetEndPoint(1));
                                XYZ ed = w1 - w0;
                                // Edges shorter than OpeningVerticalEdgeMinLengthFt are skipped.
                                if (ed.GetLength() < OpeningVerticalEdgeMinLengthFt)
                                {
                                    continue;
                                }
                                // Only edges whose direction is at least OpeningVerticalEdgeDotMin
                                // along Z count, which keeps the vertical edges that bound the
                                // mullion in plan.
                                if (Math.Abs(ed.Normalize().DotProduct(XYZ.BasisZ)) < OpeningVerticalEdgeDotMin)
                                {
                                    continue;
                                }

                                // The edge midpoint is projected onto axis as it is, without being
                                // flattened.
                                XYZ mid = (w0 + w1) * 0.5;
                                double proj = mid.DotProduct(axis);
                                projections.Add(proj);
                            }
                        }
                    }
                }
            }

            if (projections.Count == 0)
            {
                return false;
            }

            // The span is the min and max over all gathered stations, so a single outlying edge
            // widens it.
            minProjection = projections.Min();
            maxProjection = projections.Max();
            return true;
        }
    }
}
