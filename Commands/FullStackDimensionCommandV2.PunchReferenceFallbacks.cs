/*
 * Recovers exact boundary references and stations for wall openings ("punches"), and falls back to
 * approximate stations when recovery fails. A face reference is matched back to a planar face in
 * its owner's geometry, and the station of its vertical boundary is measured there. Recovered
 * stations are checked against the approximate ones, and the check picks between copying
 * diagnostics onto the punch and resetting it to approximate values. Jamb faces are grouped by
 * station and the best group member is picked. A separate path pairs family-instance references as
 * substitute jambs. The punch candidate is the shared object these helpers write to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;          
using ViewPlan = Autodesk.Revit.DB.ViewPlan;
using ElementLevelFilter = Autodesk.Revit.DB.ElementLevelFilter;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        static bool TryGetVerticalBoundaryStationFromFaceReferenceV4(
            Document doc,
            ViewPlan plan,
            Reference faceReference,
            XYZ stationAxis,
            double targetStation,
            bool preferMinimumStation,
            out BoundaryStationResultV4 result)
        {
            // The result starts as a failure with a generic reason, so every early return hands
            // back a non-null result that says why.
            result = new BoundaryStationResultV4 { Found = false, FailureReason = "no suitable vertical boundary edge" };
            if (doc == null || faceReference == null || stationAxis == null)
            {
                return false;
            }

            Element owner = null;
            try
            {
                // GetElement can throw for references that no longer resolve; that case is treated
                // like a missing owner.
                owner = doc.GetElement(faceReference);
            }
            catch
            {
                owner = null;
            }

            if (owner == null)
            {
                return false;
            }

            // The stable string is the matching key: a geometry face counts as the same face only
            // if its stable string is ordinally equal to this one.
            string refKey = TryGetStableReferenceStringV4(doc, faceReference);
            if (string.IsNullOrEmpty(refKey))
            {
                return false;
            }

            Options geoOpt = new Options();
            // Without ComputeReferences the planar faces would carry no Reference, and no face
            // could ever match.
            geoOpt.ComputeReferences = true;
            geoOpt.IncludeNonVisibleObjects = true;
            if (plan != null)
            {
                // With a plan, the geometry is view-specific, so faces match what that plan shows;
                // without one, model geometry is used.
                geoOpt.View = plan;
            }

            GeometryElement geom = null;
            try
            {
                geom = owner.get_Geometry(geoOpt);
            }
            catch
            {
                geom = null;
            }

            if (geom == null)
            {
                return false;
            }

            List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
            // Nested geometry is flattened into solids, each paired with its accumulated
            // transform, so stations can be measured in model coordinates.
            CollectSolidsRecursiveV4(geom, Transform.Identity, solids, new HashSet<long>());

            for (int si = 0; si < solids.Count; si++)
            {
                Solid solid = solids[si].Item1;
                // A null transform is treated as identity, so a face is measured in place.
                Transform xf = solids[si].Item2 ?? Transform.Identity;
                if (solid.Faces == null)
                {
                    continue;
                }

                foreach (object faceObj in solid.Faces)
                {
                    PlanarFace pf = faceObj as PlanarFace;
                    if (pf == null)
                    {
                        continue;
                    }

                    Reference faceRef = null;
                    try
                    {
                        faceRef = pf.Reference;
                    }
                    catch
                    {
                        faceRef = null;
                    }

                    if (faceRef == null)
                    {
                        continue;
                    }

                    string cand = TryGetStableReferenceStringV4(doc, faceRef);
                    if (string.IsNullOrEmpty(cand))
                    {
                        continue;
                    }

                    if (!string.Equals(cand, refKey, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // The matching face and its transform are passed on, and that method measures
                    // the vertical boundary station nearest the target.
                    BoundaryStationResultV4 r = TryGetVerticalBoundaryStationFromPlanarFaceV4(
                        doc,
                        pf,
                        stationAxis,
                        targetStation,
                        preferMinimumStation,
                        xf);
                    // The search ends at the first matching face, even if that face yields no
                    // station; no later face is tried.
                    result = r;
                    return r != null && r.Found;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether exact stations can replace approximate ones. Both pairs are normalised
        /// to low and high first, so either end may be passed as start. Curtain walls need both
        /// ends and the span within their tolerances. Other punches need a span above the minimum
        /// width, both ends within tolerance, and no more than a small overshoot past the
        /// approximate span.
        /// </summary>
        static bool ValidateRecoveredPunchStationsV4(
            OpeningPunchCandidateV4 punch,
            double approximateStart,
            double approximateEnd,
            double exactStart,
            double exactEnd,
            out string reason)
        {
            reason = null;
            if (punch == null)
            {
                reason = "invalid punch";
                return false;
            }

            double lo = Math.Min(approximateStart, approximateEnd);
            double hi = Math.Max(approximateStart, approximateEnd);
            double elo = Math.Min(exactStart, exactEnd);
            double ehi = Math.Max(exactStart, exactEnd);
            double approxSpan = hi - lo;
            double exactSpan = ehi - elo;

            if (punch.Kind == OpeningPunchType.CurtainWall)
            {
                // Example: approximate 2.0 to 5.0 and exact 2.01 to 4.98 pass here only if the
                // edge tolerance is at least 0.02.
                if (Math.Abs(elo - lo) > OpeningBoundaryEdgeTargetTolFt || Math.Abs(ehi - hi) > OpeningBoundaryEdgeTargetTolFt)
                {
                    reason = "recovered curtain references inconsistent with location-curve endpoints";
                    return false;
                }

                // The curtain span check is two-sided: an exact width too wide or too narrow both
                // fail.
                if (Math.Abs(exactSpan - approxSpan) > CurtainWallExactWidthDifferenceToleranceFt)
                {
                    reason = "recovered curtain references inconsistent with location-curve endpoints";
                    return false;
                }

                return true;
            }

            // A span at or below the minimum width suggests both edges came from the same jamb.
            if (exactSpan <= OpeningPunchMinWidthFt)
            {
                reason = "vertical boundary edges inconsistent with approximate opening";
                return false;
            }

            if (Math.Abs(elo - lo) > OpeningDoorExactStationMatchTolFt || Math.Abs(ehi - hi) > OpeningDoorExactStationMatchTolFt)
            {
                reason = "vertical boundary edges inconsistent with approximate opening";
                return false;
            }

            // The check is one-sided: the exact opening may be narrower than the approximate one,
            // but may exceed it only by the overshoot tolerance.
            if (exactSpan > approxSpan + OpeningDoorExactWidthOverApproxTolFt)
            {
                reason = "vertical boundary edges inconsistent with approximate opening";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records which edges were used and how far each moved from its approximate station, for
        /// diagnostics only; stations used for dimensioning are not changed here.
        /// </summary>
        static void ApplyBoundaryStationDiagToPunchV4(
            OpeningPunchCandidateV4 punch,
            BoundaryStationResultV4 startEdge,
            BoundaryStationResultV4 endEdge,
            double approxStart,
            double approxEnd)
        {
            if (punch == null)
            {
                return;
            }

            // A null edge leaves that side's diagnostic fields as they were.
            if (startEdge != null)
            {
                punch.StartBoundarySourceKind = startEdge.EdgeSourceKind;
                punch.SelectedStartBoundaryEdgeStation = startEdge.Station;
                punch.StartBoundaryLineRole = startEdge.LineRoleUsed;
                // Example: an edge station of 5.03 against an approximate 5.0 stores a difference
                // of 0.03, whichever way it moved.
                punch.StartBoundaryStationDifference = Math.Abs(startEdge.Station - approxStart);
            }

            if (endEdge != null)
            {
                punch.EndBoundarySourceKind = endEdge.EdgeSourceKind;
                punch.SelectedEndBoundaryEdgeStation = endEdge.Station;
                punch.EndBoundaryLineRole = endEdge.LineRoleUsed;
                punch.EndBoundaryStationDifference = Math.Abs(endEdge.Station - approxEnd);
            }
        }

        /// <summary>
        /// Resets every exact-boundary field so no stale exact reference or point survives with
        /// fallback values. Start is set to the midpoint of the approximate ends, not the start
        /// station: RawStart 4 and RawEnd 7 give Start 5.5.
        /// </summary>
        static void ClearExactPunchReferencesRestoreApproximateV4(OpeningPunchCandidateV4 punch, string failureReason)
        {
            if (punch == null)
            {
                return;
            }

            punch.StartRef = null;
            punch.EndRef = null;
            punch.ExactBoundaryHostFaceVerified = false;
            punch.ResolutionMethod = null;
            punch.ResolutionReason = failureReason;
            // Together with UsedApproximateBoundaryFallback, this marks the punch as dimensioned
            // from approximate values rather than exact references.
            punch.HasResolvedExactOpening = false;
            punch.StationValidationFailureReason = failureReason;
            punch.UsedApproximateBoundaryFallback = true;
            punch.Start = punch.RawStart;
            punch.End = punch.RawEnd;
            punch.Start = 0.5 * (punch.RawStart + punch.RawEnd);
            punch.Width = punch.RawWidth;
            punch.ExactBoundaryStartPoint = null;
            punch.ExactBoundaryEndPoint = null;
        }

        /// <summary>
        /// Greedy single-pass grouping. Faces are visited in ascending station order, and each
        /// joins the first cluster whose running mean lies within tolerance. Example, if the
        /// tolerance is at least 0.02: faces at 3.00 and 3.02 form one cluster at 3.01, and a face
        /// at 3.50 starts a new one.
        /// </summary>
        static List<JambFaceClusterV4> ClusterJambFacesByStationV4(List<JambFaceCandidateV4> faces)
        {
            List<JambFaceClusterV4> clusters = new List<JambFaceClusterV4>();
            if (faces == null || faces.Count == 0)
            {
                return clusters;
            }

            foreach (JambFaceCandidateV4 f in faces.OrderBy(x => x.Station))
            {
                JambFaceClusterV4 hit = null;
                for (int i = 0; i < clusters.Count; i++)
                {
                    // The comparison is with the cluster's current mean, not its first face, so
                    // the cluster centre can drift as faces join.
                    if (Math.Abs(clusters[i].Station - f.Station) <= OpeningJambStationClusterTolFt)
                    {
                        hit = clusters[i];
                        break;
                    }
                }

                if (hit == null)
                {
                    clusters.Add(new JambFaceClusterV4
                    {
                        Station = f.Station,
                        Faces = new List<JambFaceCandidateV4> { f }
                    });
                }
                else
                {
                    hit.Faces.Add(f);
                    // The mean is recomputed from all members after each addition, so Station
                    // always equals the average of Faces.
                    double sum = 0.0;
                    for (int i = 0; i < hit.Faces.Count; i++)
                    {
                        sum += hit.Faces[i].Station;
                    }
                    hit.Station = sum / hit.Faces.Count;
                }
            }

            return clusters;
        }

        /// <summary>
        /// Picks the cluster whose mean is nearest the target, then the best face inside it. When
        /// two clusters are equally close, the strict less-than keeps the earlier one.
        /// </summary>
        static JambFaceCandidateV4 SelectBestJambFromClustersV4(List<JambFaceClusterV4> clusters, double targetStation)
        {
            if (clusters == null || clusters.Count == 0)
            {
                return null;
            }

            JambFaceClusterV4 bestCl = null;
            double bestStDiff = double.MaxValue;
            for (int i = 0; i < clusters.Count; i++)
            {
                double d = Math.Abs(clusters[i].Station - targetStation);
                if (d < bestStDiff)
                {
                    bestStDiff = d;
                    bestCl = clusters[i];
                }
            }

            if (bestCl == null || bestCl.Faces == null || bestCl.Faces.Count == 0)
            {
                return null;
            }

            // Inside the cluster, a face with more points wins, then one with larger area;
            // PreferExterior only breaks ties left after those two.
            return bestCl.Faces
                .OrderByDescending(x => x.PointCount)
                .ThenByDescending(x => x.Area)
                .ThenByDescending(x => x.PreferExterior ? 1.0 : 0.0)
                .FirstOrDefault();
        }

        /// <summary>
        /// Gives the vertical extent of a planar face in model coordinates, measured from the
        /// vertices of its triangulation, along with its area. All outputs are zero for a null
        /// face.
        /// </summary>
        static void GetPlanarFaceZRangeAndAreaV4(PlanarFace pf, Transform xf, out double zMin, out double zMax, out double area)
        {
            zMin = 0.0;
            zMax = 0.0;
            area = 0.0;
            if (pf == null)
            {
                return;
            }

            try
            {
                // If the area cannot be read, it stays 0, so this face loses area-based
                // comparisons.
                area = pf.Area;
            }
            catch
            {
                area = 0.0;
            }

            bool found = false;
            try
            {
                Mesh mesh = pf.Triangulate();
                if (mesh != null)
                {
                    for (int i = 0; i < mesh.Vertices.Count; i++)
                    {
                        XYZ v = mesh.Vertices[i];
                        try
                        {
                            // If the transform throws, that vertex is kept in its untransformed
                            // coordinates rather than dropped.
                            if (xf != null)
                            {
                                v = xf.OfPoint(v);
                            }
                        }
                        catch
                        {
                        }

                        if (!found)
                        {
                            zMin = zMax = v.Z;
                            found = true;
                        }
                        else
                        {
                            if (v.Z < zMin)
                            {
                                zMin = v.Z;
                            }

                            if (v.Z > zMax)
                            {
                                zMax = v.Z;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // If triangulation failed or gave no vertices, the face origin's Z is used, so zMin
            // equals zMax and the range collapses to one height.
            if (!found)
            {
                XYZ o = pf.Origin;
                try
                {
                    if (xf != null)
                    {
                        o = xf.OfPoint(o);
                    }
                }
                catch
                {
                }

                zMin = zMax = o.Z;
            }
        }

        /// <summary>
        /// Fallback jamb resolution from the family instance's own references. References are
        /// collected along the station axis and filtered to those near or between the approximate
        /// ends. The pair whose stations best match the two ends is then chosen.
        /// </summary>
        static bool TryResolveFamilyReferenceFallbackV4(
            Document doc,
            FamilyInstance fi,
            Wall hostWall,
            XYZ stationAxis,
            double approximateStartStation,
            double approximateEndStation,
            double approximateWidth,
            out Reference startReference,
            out Reference endReference,
            out XYZ startPoint,
            out XYZ endPoint,
            out string failureReason)
        {
            startReference = null;
            endReference = null;
            startPoint = null;
            endPoint = null;
            failureReason = null;

            if (doc == null || fi == null || hostWall == null || stationAxis == null)
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            XYZ hostDir;
            if (!TryGetHostDirectionAlignedToStationV4(hostWall, stationAxis, out hostDir))
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            // Lo, hi and the midpoint are computed on normalised ends, so reversed approximate
            // stations give the same filter.
            double loStat = Math.Min(approximateStartStation, approximateEndStation);
            double hiStat = Math.Max(approximateStartStation, approximateEndStation);
            double midStat = 0.5 * (loStat + hiStat);

            List<Tuple<Reference, XYZ, double>> refs = new List<Tuple<Reference, XYZ, double>>();
            // All four reference types are pooled, so left, right, non-reference and
            // strong-reference planes all compete as candidates.
            CollectFamilyRefsAlongStationV4(fi, FamilyInstanceReferenceType.Left, stationAxis, refs);
            CollectFamilyRefsAlongStationV4(fi, FamilyInstanceReferenceType.Right, stationAxis, refs);
            CollectFamilyRefsAlongStationV4(fi, FamilyInstanceReferenceType.NotAReference, stationAxis, refs);
            CollectFamilyRefsAlongStationV4(fi, FamilyInstanceReferenceType.StrongReference, stationAxis, refs);

            List<Tuple<Reference, XYZ, double>> clean = new List<Tuple<Reference, XYZ, double>>();
            foreach (Tuple<Reference, XYZ, double> t in refs)
            {
                if (t == null || t.Item1 == null || t.Item2 == null)
                {
                    continue;
                }

                if (!IsUsablePunchReferenceV4(doc, t.Item1))
                {
                    continue;
                }

                // A reference close to the opening centre, and near neither end, is taken to be an
                // interior plane rather than a jamb, and is dropped.
                if (Math.Abs(t.Item3 - midStat) < OpeningPunchMinWidthFt * FacadeVisibilityMinFraction &&
                    Math.Abs(t.Item3 - loStat) > OpeningJambSearchToleranceFt &&
                    Math.Abs(t.Item3 - hiStat) > OpeningJambSearchToleranceFt)
                {
                    continue;
                }

                // References within the search tolerance of either end are kept outright.
                if (Math.Abs(t.Item3 - loStat) <= OpeningJambSearchToleranceFt ||
                    Math.Abs(t.Item3 - hiStat) <= OpeningJambSearchToleranceFt)
                {
                    clean.Add(t);
                    continue;
                }

                // References beyond either end by more than the tolerance are dropped; anything
                // left lies between the ends and is kept.
                if (t.Item3 < loStat - OpeningJambSearchToleranceFt ||
                    t.Item3 > hiStat + OpeningJambSearchToleranceFt)
                {
                    continue;
                }

                clean.Add(t);
            }

            if (clean.Count < 2)
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            Tuple<Reference, XYZ, double> bestLo = null;
            Tuple<Reference, XYZ, double> bestHi = null;
            double bestScore = double.MaxValue;

            for (int i = 0; i < clean.Count; i++)
            {
                for (int j = i + 1; j < clean.Count; j++)
                {
                    double sep = Math.Abs(clean[i].Item3 - clean[j].Item3);
                    // A pair must be separated by more than the minimum width, so two references
                    // at one jamb cannot form an opening.
                    if (sep <= OpeningPunchMinWidthFt)
                    {
                        continue;
                    }

                    // The width cap applies only when a usable approximate width was given;
                    // otherwise any separation above the minimum passes.
                    if (approximateWidth > OpeningPunchMinWidthFt && sep > approximateWidth + OpeningFamilyFallbackOvershootFt)
                    {
                        continue;
                    }

                    string si = TryGetStableReferenceStringV4(doc, clean[i].Item1);
                    string sj = TryGetStableReferenceStringV4(doc, clean[j].Item1);
                    // Distinct Reference objects with the same stable string are the same
                    // geometry, so they are not paired.
                    if (!string.IsNullOrEmpty(si) && string.Equals(si, sj, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Each end takes whichever member of the pair lies nearer to it. Example: lo
                    // 2.0, hi 5.0, stations 2.02 and 4.95 give lowErr 0.02 and hiErr 0.05, a score
                    // of 0.07.
                    double lowErr = Math.Min(Math.Abs(clean[i].Item3 - loStat), Math.Abs(clean[j].Item3 - loStat));
                    double hiErr = Math.Min(Math.Abs(clean[i].Item3 - hiStat), Math.Abs(clean[j].Item3 - hiStat));
                    double score = lowErr + hiErr;
                    if (approximateWidth > OpeningPunchMinWidthFt && sep <= approximateWidth)
                    {
                        // A pair no wider than the approximate width gets a fixed bonus of 1.0. In
                        // the example, with width 3.0 and separation 2.93, the score becomes
                        // -0.93, so such pairs beat wider ones with smaller end errors.
                        score -= 1.0;
                    }

                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestLo = clean[i];
                        bestHi = clean[j];
                    }
                }
            }

            if (bestLo == null || bestHi == null)
            {
                failureReason = "could not resolve host wall cut jamb references";
                return false;
            }

            // The pair keeps its order in the candidate list: start is the earlier-collected
            // member, whatever its station.
            startReference = bestLo.Item1;
            endReference = bestHi.Item1;
            startPoint = bestLo.Item2;
            endPoint = bestHi.Item2;
            return true;
        }

        /// <summary>
        /// Appends each reference of one type as a tuple of reference, plan point and station. The
        /// station is the dot product of the plan point with the axis; for example, point (3,4,0)
        /// on axis (1,0,0) gives 3.
        /// </summary>
        static void CollectFamilyRefsAlongStationV4(
            FamilyInstance fi,
            FamilyInstanceReferenceType refType,
            XYZ stationAxis,
            List<Tuple<Reference, XYZ, double>> results)
        {
            if (fi == null || results == null)
            {
                return;
            }

            IList<Reference> list;
            try
            {
                // If a family cannot report references of this type, that type adds nothing
                // instead of ending the caller's search.
                list = fi.GetReferences(refType);
            }
            catch
            {
                return;
            }

            if (list == null)
            {
                return;
            }

            foreach (Reference r in list)
            {
                // References with no plan point are skipped, since no station can be measured for
                // them.
                XYZ pt = GetReferencePlanPoint(r);
                if (pt == null)
                {
                    continue;
                }

                results.Add(Tuple.Create(r, pt, pt.DotProduct(stationAxis)));
            }
        }
    }
}
