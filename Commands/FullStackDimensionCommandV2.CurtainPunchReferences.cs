/*
 * Finds a pair of dimension references and flattened plan points that mark the two ends of a
 * straight curtain wall along a station axis. The main resolver turns the wall's location-line
 * endpoints into a low and high station, then tries three sources in turn. These are the curtain
 * wall's own planar end faces, the side faces of neighbouring non-curtain walls that reach either
 * end, and the outer faces of boundary mullions from the curtain grid. A source is accepted only
 * if its reference pair passes ValidateExactReferencePairV4 and its measured width matches the
 * location-line length within tolerance. The first accepted source wins, writes its diagnostics to
 * the punch when one is given, and names itself in method. Mullion pairs that have been accepted
 * are kept in the static UsedCurtainBoundaryMullionPairsV4 set, so a later call cannot use the
 * same pair again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Returns true with both references, flattened points and the name of the winning source,
        /// or false with failureReason set. punch may be null, and then its diagnostics are
        /// skipped. depthGroups and blockExteriorWalls are read only by the adjacent-wall stage.
        /// </summary>
        private static bool TryResolveCurtainWallPunchReferencesV4(
            Document doc,
            ViewPlan plan,
            Wall curtainWall,
            List<Wall> blockExteriorWalls,
            List<OpeningDepthGroupV4> depthGroups,
            OpeningPunchCandidateV4 punch,
            XYZ stationAxis,
            bool enhancedRetry,
            out Reference startReference,
            out Reference endReference,
            out XYZ startPoint,
            out XYZ endPoint,
            out string method,
            out string failureReason)
        {
            // Every out value is cleared first, so each early return leaves the references and
            // points null.
            startReference = null;
            endReference = null;
            startPoint = null;
            endPoint = null;
            method = null;
            failureReason = null;

            // A missing wall, axis or document fails at once, with the same message used for an
            // unreadable location line.
            if (curtainWall == null || stationAxis == null || doc == null)
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            // Only straight walls are handled here: an arc or other curve leaves cwLine null, and
            // the call fails.
            Line cwLine = curtainWall.Location as LocationCurve != null
                ? (curtainWall.Location as LocationCurve).Curve as Line
                : null;
            if (cwLine == null)
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            // Endpoints are flattened to Z = 0 before projection, so a station depends only on
            // plan position.
            XYZ cwStart = new XYZ(cwLine.GetEndPoint(0).X, cwLine.GetEndPoint(0).Y, 0);
            XYZ cwEnd = new XYZ(cwLine.GetEndPoint(1).X, cwLine.GetEndPoint(1).Y, 0);
            // A station is the dot product with stationAxis. Ordering the two stations as low and
            // high removes any dependence on the direction the wall was drawn. Example: with axis
            // (1,0,0) and endpoints at X = 12 and X = 4, lowStation is 4 and highStation is 12.
            double cwStA = cwStart.DotProduct(stationAxis);
            double cwStB = cwEnd.DotProduct(stationAxis);
            double lowStation = Math.Min(cwStA, cwStB);
            double highStation = Math.Max(cwStA, cwStB);

            XYZ hostDir;
            // The boolean result is ignored. If hostDir comes back null, the end-face search below
            // is skipped and the code goes straight to the adjacent-wall stage.
            TryGetHostDirectionAlignedToStationV4(curtainWall, stationAxis, out hostDir);

            // References must be computed for faces to be usable in a dimension. Hidden geometry
            // is included, and when a plan is given, geometry is taken as it appears in that view.
            Options geomOpt = new Options();
            geomOpt.ComputeReferences = true;
            geomOpt.IncludeNonVisibleObjects = true;
            if (plan != null)
            {
                geomOpt.View = plan;
            }

            GeometryElement wallGeom = null;
            // A geometry failure is swallowed so that the adjacent-wall and mullion stages still
            // get a chance.
            try
            {
                wallGeom = curtainWall.get_Geometry(geomOpt);
            }
            catch
            {
                wallGeom = null;
            }

            List<JambFaceCandidateV4> jambs = new List<JambFaceCandidateV4>();
            if (wallGeom != null && hostDir != null)
            {
                List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
                // Solids are gathered with their accumulated transforms, because nested instance
                // geometry is in local coordinates. A fresh HashSet<long> is passed for each call.
                CollectSolidsRecursiveV4(wallGeom, Transform.Identity, solids, new HashSet<long>());

                // A face counts as an end face only if its plan normal lies within 5 degrees of
                // the host direction, in either sign. cos 5° is about 0.9962.
                double parallelCos = Math.Cos(5.0 * Math.PI / 180.0);
                for (int si = 0; si < solids.Count; si++)
                {
                    Solid solid = solids[si].Item1;
                    // A null transform is treated as identity, so the later OfVector and OfPoint
                    // calls have something to apply.
                    Transform solidTransform = solids[si].Item2 ?? Transform.Identity;
                    if (solid.Faces == null) continue;

                    foreach (object faceObj in solid.Faces)
                    {
                        PlanarFace face = faceObj as PlanarFace;
                        if (face == null) continue;

                        Reference r = null;
                        // A face whose reference cannot be read cannot be dimensioned to, so it is
                        // dropped.
                        try { r = face.Reference; } catch { r = null; }
                        if (r == null) continue;

                        XYZ wn = face.FaceNormal;
                        try
                        {
                            // Normals are mapped to model space before testing. Otherwise, faces
                            // of transformed instance geometry would be judged by their local
                            // orientation.
                            wn = solidTransform.OfVector(wn);
                        }
                        catch
                        {
                            // If the transform cannot be applied, keep the raw normal instead of dropping the candidate.
                        }
                        // Faces with |Z| above 0.30 in their normal are tops, bottoms or steep
                        // slopes and are skipped. Only near-vertical faces can bound a plan
                        // dimension.
                        if (Math.Abs(wn.Z) > 0.30) continue;

                        XYZ nPlan = new XYZ(wn.X, wn.Y, 0);
                        // Z is dropped and the plan normal is normalized. The near-zero length
                        // guard stops a horizontal face from being normalized from a zero vector.
                        if (nPlan.GetLength() < 1e-9) continue;
                        nPlan = nPlan.Normalize();

                        // Example: a face whose normal runs along the wall gives |dot| = 1 and is
                        // kept. A long side face, with its normal across the wall, gives about 0
                        // and is skipped.
                        if (Math.Abs(nPlan.DotProduct(hostDir)) < parallelCos) continue;

                        XYZ wOrigin = face.Origin;
                        try
                        {
                            wOrigin = solidTransform.OfPoint(wOrigin);
                        }
                        catch
                        {
                            // Keep raw face origin as a best-effort fallback.
                        }
                        // The candidate's station comes from the flattened, transformed face
                        // origin. Dot stores the same value as Station.
                        XYZ p = new XYZ(wOrigin.X, wOrigin.Y, 0);
                        double stA = p.DotProduct(stationAxis);
                        double area = 0.0;
                        try { area = face.Area; } catch { area = 0.0; }
                        // Faces smaller than 0.02 in area are dropped as slivers. A failed area
                        // read counts as 0, so that face is dropped too.
                        if (area < 0.02) continue;

                        jambs.Add(new JambFaceCandidateV4
                        {
                            Face = face,
                            Transform = solidTransform,
                            Reference = r,
                            Point = p,
                            Station = stA,
                            Dot = stA,
                            Area = area,
                            SolidVolume = solid.Volume
                        });
                    }
                }
            }

            if (punch != null)
            {
                // The candidate count is recorded even when this stage goes on to fail, so
                // diagnostics show whether any end faces were found.
                punch.CurtainEndFaceCandidates = jambs.Count;
            }

            // Candidates are grouped by station. At least two groups are needed before a distinct
            // start face and end face can exist.
            List<JambFaceClusterV4> jambClusters = ClusterJambFacesByStationV4(jambs);
            if (jambClusters.Count >= 2)
            {
                jambClusters = jambClusters.OrderBy(c => c.Station).ToList();
                // By default, the start comes from the lowest-station cluster and the end from the
                // highest, each picking its face against its own target station.
                JambFaceCandidateV4 startJamb = SelectBestJambFromClustersV4(new List<JambFaceClusterV4> { jambClusters[0] }, lowStation);
                JambFaceCandidateV4 endJamb = SelectBestJambFromClustersV4(new List<JambFaceClusterV4> { jambClusters[jambClusters.Count - 1] }, highStation);

                JambFaceClusterV4 bestStartCluster = null;
                JambFaceClusterV4 bestEndCluster = null;
                double bestStartDiff = double.MaxValue;
                double bestEndDiff = double.MaxValue;
                // Each cluster is then measured against both targets. The nearest clusters replace
                // the defaults only when they are different clusters, so one cluster closest to
                // both ends can never supply both faces.
                for (int ci = 0; ci < jambClusters.Count; ci++)
                {
                    double startDiff = Math.Abs(jambClusters[ci].Station - lowStation);
                    double endDiff = Math.Abs(jambClusters[ci].Station - highStation);
                    if (startDiff < bestStartDiff)
                    {
                        bestStartDiff = startDiff;
                        bestStartCluster = jambClusters[ci];
                    }
                    if (endDiff < bestEndDiff)
                    {
                        bestEndDiff = endDiff;
                        bestEndCluster = jambClusters[ci];
                    }
                }
                if (bestStartCluster != null && bestEndCluster != null && !object.ReferenceEquals(bestStartCluster, bestEndCluster))
                {
                    startJamb = SelectBestJambFromClustersV4(new List<JambFaceClusterV4> { bestStartCluster }, lowStation);
                    endJamb = SelectBestJambFromClustersV4(new List<JambFaceClusterV4> { bestEndCluster }, highStation);
                }

                // The face pair is validated twice: here with the face origins, and again in the
                // acceptance test with the boundary points actually found on the faces.
                if (startJamb != null && endJamb != null &&
                    ValidateExactReferencePairV4(doc, stationAxis, startJamb.Reference, endJamb.Reference, startJamb.Point, endJamb.Point))
                {
                    // Each face is searched for a vertical boundary station near its target. The
                    // true or false flag tells the helper whether the start end or the end end is
                    // being sought.
                    BoundaryStationResultV4 sInt = TryGetVerticalBoundaryStationFromPlanarFaceV4(
                        doc, startJamb.Face, stationAxis, lowStation, true, startJamb.Transform);
                    BoundaryStationResultV4 eInt = TryGetVerticalBoundaryStationFromPlanarFaceV4(
                        doc, endJamb.Face, stationAxis, highStation, false, endJamb.Transform);
                    if (sInt != null && sInt.Found && eInt != null && eInt.Found)
                    {
                        // Min and Max order the two found stations even if the faces came out
                        // reversed along the axis.
                        double actOpenMinSt = Math.Min(sInt.Station, eInt.Station);
                        double actOpenMaxSt = Math.Max(sInt.Station, eInt.Station);
                        double actualOpeningWOnAxis = actOpenMaxSt - actOpenMinSt;
                        double hostWallDepthOnAxis = highStation - lowStation;
                        // To be accepted, the width must exceed the minimum, each end must sit
                        // within the edge tolerance of its location-line station, and the
                        // face-to-face width must match the location-line length within the
                        // curtain tolerance. Example: stations 4 and 12 give a length of 8. Found
                        // stations 4.01 and 11.99 give 7.98, a difference of 0.02, which must not
                        // exceed CurtainWallExactWidthDifferenceToleranceFt.
                        if (actualOpeningWOnAxis > OpeningPunchMinWidthFt &&
                            Math.Abs(sInt.Station - lowStation) <= OpeningBoundaryEdgeTargetTolFt &&
                            Math.Abs(eInt.Station - highStation) <= OpeningBoundaryEdgeTargetTolFt &&
                            Math.Abs(actualOpeningWOnAxis - hostWallDepthOnAxis) <= CurtainWallExactWidthDifferenceToleranceFt &&
                            ValidateExactReferencePairV4(doc, stationAxis, startJamb.Reference, endJamb.Reference,
                                FlattenPlanPointV4(sInt.Point), FlattenPlanPointV4(eInt.Point)))
                        {
                            if (punch != null)
                            {
                                // Approximate values come from the location line and resolved
                                // values from the faces, so CurtainWidthDifference shows how far
                                // the geometry drifts from the line.
                                ApplyBoundaryStationDiagToPunchV4(punch, sInt, eInt, lowStation, highStation);
                                punch.ApproximateCurtainStart = lowStation;
                                punch.ApproximateCurtainEnd = highStation;
                                punch.ApproximateCurtainWidth = hostWallDepthOnAxis;
                                punch.ResolvedCurtainStart = actOpenMinSt;
                                punch.ResolvedCurtainEnd = actOpenMaxSt;
                                punch.ResolvedCurtainWidth = actualOpeningWOnAxis;
                                punch.CurtainWidthDifference = Math.Abs(actualOpeningWOnAxis - hostWallDepthOnAxis);
                            }
                            startReference = startJamb.Reference;
                            endReference = endJamb.Reference;
                            // The returned points are the flattened boundary points rather than
                            // the face origins, which matches the points validated in the
                            // acceptance test.
                            startPoint = FlattenPlanPointV4(sInt.Point);
                            endPoint = FlattenPlanPointV4(eInt.Point);
                            method = "curtain-wall-end-faces";
                            return true;
                        }
                    }
                }
            }

            Reference adjStartRef = null;
            Reference adjEndRef = null;
            XYZ adjStartPt = null;
            XYZ adjEndPt = null;
            BoundaryStationResultV4 adjStartInt = null;
            BoundaryStationResultV4 adjEndInt = null;
            int adjCandidateCount = 0;
            // When the punch matched a depth group, the ids of that group's walls are collected so
            // that those walls get preference in the adjacent search.
            HashSet<long> openingHostWallIdSet = null;
            if (punch != null
                && depthGroups != null
                && punch.MatchedDepthGroupIndex >= 0
                && punch.MatchedDepthGroupIndex < depthGroups.Count
                && depthGroups[punch.MatchedDepthGroupIndex].WallIds != null)
            {
                openingHostWallIdSet = new HashSet<long>(depthGroups[punch.MatchedDepthGroupIndex].WallIds);
            }
            if (blockExteriorWalls != null)
            {
                // Both best gaps start at the search distance, so a face is taken only if its gap
                // does not exceed it.
                double bestStartGap = OpeningCurtainAdjacentSearchFt;
                double bestEndGap = OpeningCurtainAdjacentSearchFt;
                for (int adjI = 0; adjI < blockExteriorWalls.Count; adjI++)
                {
                    Wall adjWall = blockExteriorWalls[adjI];
                    // The curtain wall itself is skipped here, and curtain walls are skipped just
                    // below, leaving only basic walls in the search.
                    if (adjWall == null || adjWall.Id == curtainWall.Id)
                    {
                        continue;
                    }
                    if (IsCurtainWall(adjWall))
                    {
                        continue;
                    }
                    LocationCurve lc = adjWall.Location as LocationCurve;
                    Line l = lc != null ? lc.Curve as Line : null;
                    if (l == null)
                    {
                        continue;
                    }
                    XYZ aw0 = new XYZ(l.GetEndPoint(0).X, l.GetEndPoint(0).Y, 0);
                    XYZ aw1 = new XYZ(l.GetEndPoint(1).X, l.GetEndPoint(1).Y, 0);
                    double adjMin = Math.Min(aw0.DotProduct(stationAxis), aw1.DotProduct(stationAxis));
                    double adjMax = Math.Max(aw0.DotProduct(stationAxis), aw1.DotProduct(stationAxis));
                    // A wall qualifies when its station range, widened by the edge tolerance,
                    // contains lowStation (coverStart) or highStation (coverEnd), and one wall may
                    // cover both. Example with lowStation 4: a wall from 0 to 4 covers the start,
                    // while one from 5 to 9 covers it only if the tolerance is at least 1.
                    bool coverStart = adjMax >= lowStation - OpeningBoundaryEdgeTargetTolFt &&
                                      adjMin <= lowStation + OpeningBoundaryEdgeTargetTolFt;
                    bool coverEnd = adjMax >= highStation - OpeningBoundaryEdgeTargetTolFt &&
                                    adjMin <= highStation + OpeningBoundaryEdgeTargetTolFt;
                    if (!coverStart && !coverEnd)
                    {
                        continue;
                    }

                    FaceRefInfo aExt, aInt;
                    int aExtCand, aIntCand;
                    string aSideStatus;
                    // The wall's two side faces are both tried as possible end references. A wall
                    // whose sides cannot be resolved is skipped.
                    if (!TryGetWallDimensionSideFaces(adjWall, stationAxis, out aExt, out aInt, out aExtCand, out aIntCand, out aSideStatus))
                    {
                        continue;
                    }

                    FaceRefInfo[] sideFaces = new FaceRefInfo[] { aExt, aInt };
                    for (int sr = 0; sr < sideFaces.Length; sr++)
                    {
                        FaceRefInfo sideFace = sideFaces[sr];
                        if (sideFace == null || sideFace.Reference == null || sideFace.Face == null ||
                            !IsUsablePunchReferenceV4(doc, sideFace.Reference))
                        {
                            continue;
                        }
                        Reference adjRef = sideFace.Reference;

                        // Every usable side face is counted, whether or not it later gives a
                        // boundary within tolerance.
                        adjCandidateCount++;
                        bool isOpeningHostWall = openingHostWallIdSet != null &&
                            openingHostWallIdSet.Contains(GalroLiaElementIdCompat.GetValue(adjWall.Id));

                        if (coverStart)
                        {
                            BoundaryStationResultV4 res;
                            if (TryGetVerticalBoundaryStationFromFaceReferenceV4(
                                    doc, plan, adjRef, stationAxis, lowStation, true, out res) &&
                                res != null &&
                                res.Found &&
                                Math.Abs(res.Station - lowStation) <= OpeningBoundaryEdgeTargetTolFt)
                            {
                                // Faces on walls of the matched depth group have 0.5 taken off
                                // their gap, so they win unless another wall is more than 0.5
                                // closer. Example: a group wall at 0.3 scores -0.2 and beats
                                // another wall at 0.05. Because the test is <=, a later face
                                // replaces an earlier one on an equal gap.
                                double gap = Math.Abs(res.Station - lowStation) - (isOpeningHostWall ? 0.5 : 0.0);
                                if (gap <= bestStartGap)
                                {
                                    bestStartGap = gap;
                                    adjStartRef = adjRef;
                                    adjStartPt = FlattenPlanPointV4(res.Point);
                                    adjStartInt = res;
                                }
                            }
                        }

                        if (coverEnd)
                        {
                            BoundaryStationResultV4 res;
                            if (TryGetVerticalBoundaryStationFromFaceReferenceV4(
                                    doc, plan, adjRef, stationAxis, highStation, false, out res) &&
                                res != null &&
                                res.Found &&
                                Math.Abs(res.Station - highStation) <= OpeningBoundaryEdgeTargetTolFt)
                            {
                                // The end side uses the same scoring as the start. A wall covering
                                // both ends can therefore supply the start from one side face and
                                // the end from the other, or from the same face.
                                double gap = Math.Abs(res.Station - highStation) - (isOpeningHostWall ? 0.5 : 0.0);
                                if (gap <= bestEndGap)
                                {
                                    bestEndGap = gap;
                                    adjEndRef = adjRef;
                                    adjEndPt = FlattenPlanPointV4(res.Point);
                                    adjEndInt = res;
                                }
                            }
                        }
                    }
                }
            }
            if (punch != null)
            {
                // The adjacent candidate count is stored whether or not this stage succeeds.
                punch.AdjacentWallFaceCandidates = adjCandidateCount;
            }
            // Both ends must have been found, possibly on different walls, and the pair must
            // validate. The per-end tolerance is not checked again because it was enforced while
            // the faces were picked.
            if (adjStartRef != null && adjEndRef != null && adjStartInt != null && adjEndInt != null &&
                ValidateExactReferencePairV4(doc, stationAxis, adjStartRef, adjEndRef, adjStartPt, adjEndPt))
            {
                double adjActMinSt = Math.Min(adjStartInt.Station, adjEndInt.Station);
                double adjActMaxSt = Math.Max(adjStartInt.Station, adjEndInt.Station);
                double adjActualWidth = adjActMaxSt - adjActMinSt;
                double adjHostWidth = highStation - lowStation;
                // Only the width is checked here: it must exceed the minimum and match the
                // location-line length within the curtain tolerance.
                if (adjActualWidth > OpeningPunchMinWidthFt &&
                    Math.Abs(adjActualWidth - adjHostWidth) <= CurtainWallExactWidthDifferenceToleranceFt)
                {
                    if (punch != null)
                    {
                        ApplyBoundaryStationDiagToPunchV4(punch, adjStartInt, adjEndInt, lowStation, highStation);
                        punch.ApproximateCurtainStart = lowStation;
                        punch.ApproximateCurtainEnd = highStation;
                        punch.ApproximateCurtainWidth = adjHostWidth;
                        punch.ResolvedCurtainStart = adjActMinSt;
                        punch.ResolvedCurtainEnd = adjActMaxSt;
                        punch.ResolvedCurtainWidth = adjActualWidth;
                        punch.CurtainWidthDifference = Math.Abs(adjActualWidth - adjHostWidth);
                    }
                    startReference = adjStartRef;
                    endReference = adjEndRef;
                    startPoint = adjStartPt;
                    endPoint = adjEndPt;
                    method = "adjacent-basic-wall-end-faces";
                    return true;
                }
            }

            if (punch != null)
            {
                // The mullion attempt is flagged before the call, so diagnostics show it even when
                // it fails.
                punch.BoundaryMullionFallbackAttempted = true;
            }
            Reference mStartRef, mEndRef;
            XYZ mStartPt, mEndPt;
            BoundaryStationResultV4 mStartEdge, mEndEdge;
            string mIds;
            // On success, this call adds the chosen mullion pair to the used-pair set. It is
            // reached only after the end-face and adjacent-wall stages have both failed to return.
            if (TryResolveCurtainBoundaryMullionFacesV4(
                    doc, plan, curtainWall, stationAxis, lowStation, highStation,
                    out mStartRef, out mEndRef, out mStartPt, out mEndPt, out mStartEdge, out mEndEdge, out mIds))
            {
                double mActMinSt = Math.Min(mStartEdge.Station, mEndEdge.Station);
                double mActMaxSt = Math.Max(mStartEdge.Station, mEndEdge.Station);
                double mActualWidth = mActMaxSt - mActMinSt;
                double mHostWidth = highStation - lowStation;
                if (mActualWidth > OpeningPunchMinWidthFt &&
                    Math.Abs(mActualWidth - mHostWidth) <= CurtainWallExactWidthDifferenceToleranceFt)
                {
                    if (punch != null)
                    {
                        ApplyBoundaryStationDiagToPunchV4(punch, mStartEdge, mEndEdge, lowStation, highStation);
                        // mIds holds the start and end mullion ids joined by a comma, in that
                        // order.
                        punch.BoundaryMullionIds = mIds;
                        punch.ApproximateCurtainStart = lowStation;
                        punch.ApproximateCurtainEnd = highStation;
                        punch.ApproximateCurtainWidth = mHostWidth;
                        punch.ResolvedCurtainStart = mActMinSt;
                        punch.ResolvedCurtainEnd = mActMaxSt;
                        punch.ResolvedCurtainWidth = mActualWidth;
                        punch.CurtainWidthDifference = Math.Abs(mActualWidth - mHostWidth);
                    }
                    startReference = mStartRef;
                    endReference = mEndRef;
                    startPoint = mStartPt;
                    endPoint = mEndPt;
                    method = "boundary-mullion-outer-faces";
                    return true;
                }
            }

            // All three stages failed, and this one message is reported whichever stage came
            // closest.
            startReference = null;
            endReference = null;
            failureReason = "recovered curtain references inconsistent with location-curve endpoints";
            return false;
        }

        /// <summary>
        /// Picks, from the curtain grid, the mullion faces whose boundaries lie nearest targetStart
        /// and targetEnd. It succeeds only if both ends are found, the two references differ, the
        /// mullion pair has not been used before and the pair validates. On success the pair is
        /// recorded, so later calls will refuse it.
        /// </summary>
        private static bool TryResolveCurtainBoundaryMullionFacesV4(
            Document doc,
            ViewPlan plan,
            Wall curtainWall,
            XYZ stationAxis,
            double targetStart,
            double targetEnd,
            out Reference startReference,
            out Reference endReference,
            out XYZ startPoint,
            out XYZ endPoint,
            out BoundaryStationResultV4 startEdge,
            out BoundaryStationResultV4 endEdge,
            out string mullionIds)
        {
            startReference = null;
            endReference = null;
            startPoint = null;
            endPoint = null;
            startEdge = null;
            endEdge = null;
            mullionIds = null;

            if (curtainWall == null || doc == null || stationAxis == null)
            {
                return false;
            }

            // A wall with no curtain grid, or whose grid or mullion ids throw on reading, has
            // nothing to offer and returns false.
            CurtainGrid cg = null;
            try
            {
                cg = curtainWall.CurtainGrid;
            }
            catch
            {
                cg = null;
            }
            if (cg == null)
            {
                return false;
            }

            ICollection<ElementId> mulIds = null;
            try
            {
                mulIds = cg.GetMullionIds();
            }
            catch
            {
                mulIds = null;
            }
            if (mulIds == null || mulIds.Count == 0)
            {
                return false;
            }

            // tgt1 to tgt2 is the target span widened by the tolerance on both sides. It is used
            // to drop mullions that lie wholly outside it.
            double tgt1 = Math.Min(targetStart, targetEnd) - OpeningBoundaryEdgeTargetTolFt;
            double tgt2 = Math.Max(targetStart, targetEnd) + OpeningBoundaryEdgeTargetTolFt;

            Mullion bestStartMull = null;
            Mullion bestEndMull = null;
            BoundaryStationResultV4 bestStartEdge = null;
            BoundaryStationResultV4 bestEndEdge = null;
            Reference bestStartRef = null;
            Reference bestEndRef = null;
            XYZ bestStartPt = null;
            XYZ bestEndPt = null;
            double bestStartErr = double.MaxValue;
            double bestEndErr = double.MaxValue;

            foreach (ElementId mid in mulIds)
            {
                Mullion m = doc.GetElement(mid) as Mullion;
                if (m == null) continue;

                double mSt1, mSt2;
                if (!TryGetMullionPlanStationSpanV4(doc, plan, m, stationAxis, out mSt1, out mSt2)) continue;

                // A mullion is a start or end candidate when its centre, or either end of its
                // station span, lies within tolerance of that target. In a narrow span, one
                // mullion can be a candidate for both ends.
                double mC = (mSt1 + mSt2) * 0.5;
                bool needStart = Math.Abs(mC - targetStart) <= OpeningBoundaryEdgeTargetTolFt ||
                                 Math.Abs(mSt1 - targetStart) <= OpeningBoundaryEdgeTargetTolFt ||
                                 Math.Abs(mSt2 - targetStart) <= OpeningBoundaryEdgeTargetTolFt;
                bool needEnd = Math.Abs(mC - targetEnd) <= OpeningBoundaryEdgeTargetTolFt ||
                               Math.Abs(mSt1 - targetEnd) <= OpeningBoundaryEdgeTargetTolFt ||
                               Math.Abs(mSt2 - targetEnd) <= OpeningBoundaryEdgeTargetTolFt;
                if (!needStart && !needEnd) continue;

                // Example with targets 4 and 12 and a tolerance of 0.1: the window is 3.9 to 12.1,
                // and a mullion spanning 12.2 to 12.4 is dropped here.
                if (mSt2 < tgt1 || mSt1 > tgt2) continue;

                if (needStart)
                {
                    Reference sRef;
                    XYZ sPt;
                    BoundaryStationResultV4 sEdge;
                    // The outer face on the start side is fetched, and its edge must also lie
                    // within tolerance of the target. The smallest error over all mullions wins,
                    // and the first one found keeps a tie because the comparison is strict.
                    if (TryGetOuterMullionFaceV4(doc, plan, m, stationAxis, targetStart, true, out sRef, out sPt, out sEdge) &&
                        sEdge != null && sEdge.Found &&
                        Math.Abs(sEdge.Station - targetStart) <= OpeningBoundaryEdgeTargetTolFt)
                    {
                        double err = Math.Abs(sEdge.Station - targetStart);
                        if (err < bestStartErr)
                        {
                            bestStartErr = err;
                            bestStartMull = m;
                            bestStartEdge = sEdge;
                            bestStartRef = sRef;
                            bestStartPt = sPt;
                        }
                    }
                }

                if (needEnd)
                {
                    Reference eRef;
                    XYZ ePt;
                    BoundaryStationResultV4 eEdge;
                    // The end side mirrors the start. It passes false so that the helper looks for
                    // the boundary on the end side of the mullion.
                    if (TryGetOuterMullionFaceV4(doc, plan, m, stationAxis, targetEnd, false, out eRef, out ePt, out eEdge) &&
                        eEdge != null && eEdge.Found &&
                        Math.Abs(eEdge.Station - targetEnd) <= OpeningBoundaryEdgeTargetTolFt)
                    {
                        double err = Math.Abs(eEdge.Station - targetEnd);
                        if (err < bestEndErr)
                        {
                            bestEndErr = err;
                            bestEndMull = m;
                            bestEndEdge = eEdge;
                            bestEndRef = eRef;
                            bestEndPt = ePt;
                        }
                    }
                }
            }

            // If either end found no mullion face, there is no pair to return.
            if (bestStartMull == null || bestEndMull == null ||
                bestStartRef == null || bestEndRef == null ||
                bestStartEdge == null || bestEndEdge == null)
            {
                return false;
            }

            // When one mullion supplies both ends, its two face references must have different,
            // non-empty stable strings. Otherwise the dimension would run from a face to itself.
            if (bestStartMull.Id == bestEndMull.Id)
            {
                string startIdentity = TryGetStableReferenceStringV4(doc, bestStartRef);
                string endIdentity = TryGetStableReferenceStringV4(doc, bestEndRef);
                if (string.IsNullOrEmpty(startIdentity) || string.Equals(startIdentity, endIdentity, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            long idA = GalroLiaElementIdCompat.GetValue(bestStartMull.Id);
            long idB = GalroLiaElementIdCompat.GetValue(bestEndMull.Id);
            // The key orders the ids so that the pairs (A,B) and (B,A) match. For example, ids 812
            // and 305 give "305|812".
            string key = Math.Min(idA, idB) + "|" + Math.Max(idA, idB);
            if (UsedCurtainBoundaryMullionPairsV4.Contains(key))
            {
                return false;
            }

            if (!ValidateExactReferencePairV4(doc, stationAxis, bestStartRef, bestEndRef, bestStartPt, bestEndPt))
            {
                return false;
            }

            // The pair is recorded only after it validates, so a rejected pair can still be tried
            // on a later call.
            UsedCurtainBoundaryMullionPairsV4.Add(key);
            startReference = bestStartRef;
            endReference = bestEndRef;
            startPoint = bestStartPt;
            endPoint = bestEndPt;
            startEdge = bestStartEdge;
            endEdge = bestEndEdge;
            // mullionIds keeps the start-then-end order, unlike the sorted key.
            mullionIds = idA + "," + idB;
            return true;
        }

        /// <summary>
        /// Finds the mullion's plan extent along the axis as the minimum and maximum of every
        /// station it can gather. These come from its location point or location-curve endpoints,
        /// plus the midpoints of near-vertical straight edges of its planar solid faces. It returns
        /// false only when no station was gathered at all.
        /// </summary>
        private static bool TryGetMullionPlanStationSpanV4(
            Document doc,
            ViewPlan plan,
            Mullion mullion,
            XYZ stationAxis,
            out double stationMin,
            out double stationMax)
        {
            stationMin = 0.0;
            stationMax = 0.0;
            if (mullion == null || stationAxis == null)
            {
                return false;
            }

            List<double> st = new List<double>();
            // Errors while reading the location are ignored, because the geometry below can still
            // supply stations.
            try
            {
                LocationPoint lp = mullion.Location as LocationPoint;
                if (lp != null && lp.Point != null)
                {
                    // A point location adds a single station. The mullion's width along the axis
                    // appears only through the edges added below.
                    XYZ pp = new XYZ(lp.Point.X, lp.Point.Y, 0.0);
                    double sp = pp.DotProduct(stationAxis);
                    st.Add(sp);
                }
                else
                {
                    LocationCurve lc = mullion.Location as LocationCurve;
                    if (lc != null && lc.Curve != null)
                    {
                        XYZ a = lc.Curve.GetEndPoint(0);
                        XYZ b = lc.Curve.GetEndPoint(1);
                        st.Add(new XYZ(a.X, a.Y, 0.0).DotProduct(stationAxis));
                        st.Add(new XYZ(b.X, b.Y, 0.0).DotProduct(stationAxis));
                    }
                }
            }
            catch
            {
            }

            // The same geometry options as the wall search are used, so the mullion is read as it
            // appears in the plan when one is given.
            Options opt = new Options();
            opt.ComputeReferences = true;
            opt.IncludeNonVisibleObjects = true;
            if (plan != null)
            {
                opt.View = plan;
            }

            GeometryElement ge = null;
            try
            {
                ge = mullion.get_Geometry(opt);
            }
            catch
            {
                ge = null;
            }

            if (ge != null)
            {
                List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
                CollectSolidsRecursiveV4(ge, Transform.Identity, solids, new HashSet<long>());
                for (int si = 0; si < solids.Count; si++)
                {
                    Solid so = solids[si].Item1;
                    Transform tf = solids[si].Item2 ?? Transform.Identity;
                    if (so.Faces == null) continue;
                    foreach (object fo in so.Faces)
                    {
                        PlanarFace pf = fo as PlanarFace;
                        if (pf == null) continue;
                        IList<CurveLoop> loops = null;
                        try
                        {
                            loops = pf.GetEdgesAsCurveLoops();
                        }
                        catch
                        {
                            loops = null;
                        }
                        if (loops == null) continue;
                        foreach (CurveLoop cl in loops)
                        {
                            if (cl == null) continue;
                            foreach (Curve cur in cl)
                            {
                                Line line = cur as Line;
                                if (line == null) continue;
                                // Edge ends are mapped by the solid's transform first, so the
                                // vertical test and the station both use model coordinates.
                                XYZ p0 = tf.OfPoint(line.GetEndPoint(0));
                                XYZ p1 = tf.OfPoint(line.GetEndPoint(1));
                                XYZ dir = p1 - p0;
                                // Edges that are too short, or not close enough to vertical, are
                                // skipped using the shared opening thresholds. Horizontal profile
                                // edges therefore add nothing.
                                if (dir.GetLength() < OpeningVerticalEdgeMinLengthFt) continue;
                                if (Math.Abs(dir.Normalize().DotProduct(XYZ.BasisZ)) < OpeningVerticalEdgeDotMin) continue;
                                // Each remaining vertical edge adds the station of its midpoint.
                                XYZ mid = (p0 + p1) * 0.5;
                                double sm = mid.DotProduct(stationAxis);
                                st.Add(sm);
                            }
                        }
                    }
                }
            }

            if (st.Count == 0)
            {
                return false;
            }

            // Example: a location station of 10, with vertical edges at 9.9 and 10.1, gives a span
            // from 9.9 to 10.1 and a centre of 10 in the caller.
            stationMin = st.Min();
            stationMax = st.Max();
            return true;
        }
    }
}
