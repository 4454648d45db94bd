/*
 * Replaces an opening's approximate start and end stations along a station axis with stations
 * taken from real faces, so dimensions can attach to exact references.
 * TryResolveExactPunchReferencesV4 drives the work. Curtain-wall openings use their own resolver.
 * Other family openings first search the host wall's cut jamb faces and then try a
 * family-reference fallback. The winning face pair is validated, its stations are refined from
 * vertical face edges and checked against the approximate extent, and the results and diagnostics
 * are written onto the punch. A failure records a reason and either returns early or restores the
 * approximate values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Works on punch in place and returns nothing, so callers read HasResolvedExactOpening,
        /// ResolutionMethod and ResolutionReason to learn the outcome. enhancedRetry is only passed
        /// on to the curtain-wall resolver.
        /// </summary>
        private static void TryResolveExactPunchReferencesV4(Document doc, ViewPlan plan, OpeningPunchCandidateV4 punch, List<Wall> blockExteriorWalls, List<OpeningDepthGroupV4> depthGroups, XYZ stationAxis, bool enhancedRetry)
        {
            // A null argument returns before any flag is written, so
            // ExactReferenceResolutionAttempted keeps whatever value it had.
            if (punch == null || doc == null || stationAxis == null) return;
            // When IsVisible is false, ExactReferenceResolutionAttempted is cleared and nothing is
            // resolved. Otherwise the result flags are reset so an earlier run leaves no stale
            // state.
            if (!punch.IsVisible)
            {
                punch.ExactReferenceResolutionAttempted = false;
                return;
            }
            punch.ExactReferenceResolutionAttempted = true;
            punch.HasResolvedExactOpening = false;
            punch.FamilyFallbackAttempted = false;
            punch.BoundaryMullionFallbackAttempted = false;
            // Whichever resolver runs fills these locals through its out parameters.
            // exactResolverPath names the path that succeeded and later decides whether the
            // resolver's own points may stand when edge refinement fails.
            Reference exactStartRef = null, exactEndRef = null;
            XYZ exactStartPtRaw = null, exactEndPtRaw = null;
            string exactResolverPath = null, exactFailure = null;
            double approxStart, approxEnd;
            BoundaryStationResultV4 ss, se;
            string refSigStart, refSigEnd;
            if (punch.Kind == OpeningPunchType.CurtainWall)
            {
                Wall host = punch.HostWall;
                // A null host wall short-circuits before the resolver is called, so exactFailure
                // stays null and the generic reason is stored.
                if (host == null || !TryResolveCurtainWallPunchReferencesV4(doc, plan, host, blockExteriorWalls, depthGroups, punch, stationAxis, enhancedRetry, out exactStartRef, out exactEndRef, out exactStartPtRaw, out exactEndPtRaw, out exactResolverPath, out exactFailure))
                {
                    punch.ResolutionReason = string.IsNullOrEmpty(exactFailure) ? "could not resolve host wall cut jamb references" : exactFailure;
                    punch.ResolutionMethod = null;
                    return;
                }
            }
            else
            {
                // The cast yields null for a source that is not a FamilyInstance, and both the
                // cut-face search and the fallback need inst and hostw, so that case goes straight
                // to the failure branch.
                FamilyInstance inst = punch.Source as FamilyInstance;
                Wall hostw = punch.HostWall;
                // A new diagnostics object is made on each call, so counts from an earlier punch
                // can't carry over into this one.
                JambSearchDiagnostics dgh = new JambSearchDiagnostics();
                // The host-wall cut-face path is tried first. If it fails, its diagnostics are
                // still copied, FamilyFallbackAttempted is set, and the family-reference fallback
                // is tried.
                if (inst == null || hostw == null || !TryResolveHostWallCutJambReferencesV4(doc, plan, inst, hostw, stationAxis, punch.RawStart, punch.RawEnd, punch.RawWidth, punch.Kind == OpeningPunchType.Door, dgh, out exactStartRef, out exactEndRef, out exactStartPtRaw, out exactEndPtRaw, out exactFailure))
                {
                    ApplyExactRefDiagToPunchV4(punch, dgh);
                    punch.FamilyFallbackAttempted = true;
                    // The fallback assigns every out value again, replacing whatever the failed
                    // cut-face attempt left, including exactFailure.
                    if (inst != null && hostw != null && TryResolveFamilyReferenceFallbackV4(doc, inst, hostw, stationAxis, punch.RawStart, punch.RawEnd, punch.RawWidth, out exactStartRef, out exactEndRef, out exactStartPtRaw, out exactEndPtRaw, out exactFailure))
                    {
                        exactResolverPath = "family-reference-fallback";
                        // exactFailure is reset so that, on success, only the path name describes
                        // the outcome.
                        exactFailure = null;
                    }
                    else
                    {
                        punch.ResolutionReason = string.IsNullOrEmpty(exactFailure) ? "could not resolve host wall cut jamb references" : exactFailure;
                        punch.ResolutionMethod = null;
                        return;
                    }
                }
                else
                {
                    // Diagnostics are copied on success as well, so the punch always shows the
                    // counts from the latest cut-face search.
                    ApplyExactRefDiagToPunchV4(punch, dgh);
                    exactResolverPath = "host-wall-cut-jamb-faces";
                }
            }

            // Both paths must pass the same checks: usable references, non-empty and distinct
            // stable strings, and a station gap above OpeningPunchMinWidthFt.
            if (!ValidateExactReferencePairV4(doc, stationAxis, exactStartRef, exactEndRef, exactStartPtRaw, exactEndPtRaw))
            {
                punch.ResolutionReason = "could not resolve host wall cut jamb references";
                punch.ResolutionMethod = null;
                return;
            }

            // The approximate range is ordered so approxStart ≤ approxEnd. For example, RawStart
            // 15 and RawEnd 11 give 11 and 15. These values are the target stations for refinement
            // and the bounds used by station validation.
            approxStart = Math.Min(punch.RawStart, punch.RawEnd);
            approxEnd = Math.Max(punch.RawStart, punch.RawEnd);
            ss = null;
            se = null;
            // Refinement is used only when both references yield a Found result. The start side
            // prefers the lower station on ties and the end side the higher. The refined points,
            // flattened to Z = 0, replace the resolver's points.
            if (TryGetVerticalBoundaryStationFromFaceReferenceV4(doc, plan, exactStartRef, stationAxis, approxStart, true, out ss) && TryGetVerticalBoundaryStationFromFaceReferenceV4(doc, plan, exactEndRef, stationAxis, approxEnd, false, out se) && ss != null && se != null && ss.Found && se.Found)
            {
                exactStartPtRaw = FlattenPlanPointV4(ss.Point);
                exactEndPtRaw = FlattenPlanPointV4(se.Point);
                ApplyBoundaryStationDiagToPunchV4(punch, ss, se, approxStart, approxEnd);
            }
            else if (punch.Kind == OpeningPunchType.CurtainWall || string.Equals(exactResolverPath, "host-wall-cut-jamb-faces", StringComparison.Ordinal) || string.Equals(exactResolverPath, "curtain-wall-end-faces", StringComparison.Ordinal) || string.Equals(exactResolverPath, "adjacent-basic-wall-end-faces", StringComparison.Ordinal) || string.Equals(exactResolverPath, "boundary-mullion-outer-faces", StringComparison.Ordinal))
            {
                // When refinement does not succeed, the resolver's points are kept. For curtain
                // walls and the named resolver paths, a missing point instead restores the
                // approximate values with a reason.
                if (exactStartPtRaw == null || exactEndPtRaw == null)
                {
                    ClearExactPunchReferencesRestoreApproximateV4(punch, "no suitable vertical boundary edge");
                    return;
                }
            }

            // Stable strings are read here but are stored on the punch only after station
            // validation passes.
            refSigStart = TryGetStableReferenceStringV4(doc, exactStartRef);
            refSigEnd = TryGetStableReferenceStringV4(doc, exactEndRef);
            // Stations are projections onto stationAxis. Min and max give the recovered extent no
            // matter which reference was labeled start.
            double ds = exactStartPtRaw.DotProduct(stationAxis), de = exactEndPtRaw.DotProduct(stationAxis);
            double minSt = Math.Min(ds, de), maxSt = Math.Max(ds, de);
            string slFail = null;
            // On station validation failure, the measured min and max are still stored in
            // ResolvedStartStationFt and ResolvedEndStationFt before the approximate values are
            // restored.
            if (!ValidateRecoveredPunchStationsV4(punch, approxStart, approxEnd, minSt, maxSt, out slFail))
            {
                punch.ResolvedStartStationFt = minSt;
                punch.ResolvedEndStationFt = maxSt;
                ClearExactPunchReferencesRestoreApproximateV4(punch, slFail);
                return;
            }
            // For curtain wall openings, both approximate and recovered extents are recorded, with
            // CurtainWidthDifference holding the absolute width difference.
            if (punch.Kind == OpeningPunchType.CurtainWall)
            {
                punch.ApproximateCurtainStart = approxStart;
                punch.ApproximateCurtainEnd = approxEnd;
                punch.ApproximateCurtainWidth = approxEnd - approxStart;
                punch.ResolvedCurtainStart = minSt;
                punch.ResolvedCurtainEnd = maxSt;
                punch.ResolvedCurtainWidth = maxSt - minSt;
                // Example: approximate 10 to 16 (width 6) and resolved 10.2 to 15.9 (width 5.7)
                // give a difference of 0.3.
                punch.CurtainWidthDifference = Math.Abs((maxSt - minSt) - (approxEnd - approxStart));
            }

            // References and points are swapped when needed, so the first pair always has the
            // lower station. Example: ds = 12, de = 8 stores end as first, with Start = 8, End = 12,
            // Center = 10, Width = 4.
            if (ds <= de)
            {
                punch.StartRef = exactStartRef;
                punch.EndRef = exactEndRef;
                punch.ExactBoundaryStartPoint = exactStartPtRaw;
                punch.ExactBoundaryEndPoint = exactEndPtRaw;
            }
            else
            {
                punch.StartRef = exactEndRef;
                punch.EndRef = exactStartRef;
                punch.ExactBoundaryStartPoint = exactEndPtRaw;
                punch.ExactBoundaryEndPoint = exactStartPtRaw;
            }
            // Start, End, Center and Width now describe the exact extent and replace the
            // approximate values.
            punch.Start = minSt;
            punch.End = maxSt;
            punch.Center = 0.5 * (minSt + maxSt);
            punch.Width = (maxSt - minSt);
            punch.HasResolvedExactOpening = true;
            // Success fields are written and failure fields are cleared together, so no reason or
            // fallback flag from an earlier attempt survives a success.
            punch.ResolutionMethod = exactResolverPath;
            punch.ResolutionReason = null;
            punch.StartStableReference = refSigStart;
            punch.EndStableReference = refSigEnd;
            punch.StationValidationPassed = true;
            punch.StationValidationFailureReason = null;
            punch.UsedApproximateBoundaryFallback = false;
        }

        /// <summary>
        /// Copies every jamb-search counter and selection value from diag onto the punch. If either
        /// argument is null, the punch is left untouched.
        /// </summary>
        private static void ApplyExactRefDiagToPunchV4(OpeningPunchCandidateV4 punch, JambSearchDiagnostics diag)
        {
            if (punch == null || diag == null) return;
            punch.WallSolidCount = diag.WallSolidCount;
            punch.WallPlanarFaceCount = diag.WallPlanarFaceCount;
            punch.VerticalJambCandidateCount = diag.VerticalJambCandidateCount;
            punch.StartJambCandidateCount = diag.StartJambCandidateCount;
            punch.EndJambCandidateCount = diag.EndJambCandidateCount;
            punch.StartJambStationClusters = diag.StartJambStationClusters;
            punch.EndJambStationClusters = diag.EndJambStationClusters;
            punch.SelectedStartFaceArea = diag.SelectedStartFaceArea;
            punch.SelectedEndFaceArea = diag.SelectedEndFaceArea;
            punch.StartBoundaryEdgeCount = diag.StartBoundaryEdgeCount;
            punch.EndBoundaryEdgeCount = diag.EndBoundaryEdgeCount;
            punch.SelectedStartBoundaryEdgeStation = diag.SelectedStartBoundaryEdgeStation;
            punch.SelectedEndBoundaryEdgeStation = diag.SelectedEndBoundaryEdgeStation;
            punch.SelectedStartBoundaryEdgeLength = diag.SelectedStartBoundaryEdgeLength;
            punch.SelectedEndBoundaryEdgeLength = diag.SelectedEndBoundaryEdgeLength;
            punch.StartBoundaryStationDifference = diag.StartBoundaryStationDifference;
            punch.EndBoundaryStationDifference = diag.EndBoundaryStationDifference;
        }

        /// <summary>
        /// Returns false at the first failed check: an unusable reference, a null point or axis, an
        /// empty stable string, the same stable string on both sides (one face used twice), or a
        /// station gap that is too small.
        /// </summary>
        private static bool ValidateExactReferencePairV4(Document doc, XYZ stationAxis, Reference startRef, Reference endRef, XYZ startPt, XYZ endPt)
        {
            if (!IsUsablePunchReferenceV4(doc, startRef) || !IsUsablePunchReferenceV4(doc, endRef)) return false;
            if (startPt == null || endPt == null || stationAxis == null) return false;
            string sig1 = TryGetStableReferenceStringV4(doc, startRef);
            string sig2 = TryGetStableReferenceStringV4(doc, endRef);
            if (string.IsNullOrEmpty(sig1) || string.IsNullOrEmpty(sig2)) return false;
            // Ordinal comparison means two references count as the same face only when their
            // stable strings match exactly.
            if (string.Equals(sig1, sig2, StringComparison.Ordinal)) return false;
            double ds = startPt.DotProduct(stationAxis), de = endPt.DotProduct(stationAxis);
            // The comparison is strict, so a gap exactly equal to OpeningPunchMinWidthFt is
            // rejected. Example: stations 4.0 and 7.5 give a gap of 3.5, which passes only if it
            // exceeds that constant.
            return Math.Abs(ds - de) > OpeningPunchMinWidthFt;
        }

        // Collect Solids from a GeometryElement. Recursively expand GeometryInstance with their Transform applied
        // so face Origin/Normal are in model space; symbol geometry is used only when instance geometry is missing.
        // Solids are deduplicated by a hash key of the solid and its transform.
        private static void CollectSolidsRecursiveV4(GeometryElement geometry, Transform accumulatedTransform,
            List<Tuple<Solid, Transform>> results, HashSet<long> seenSolidKeys)
        {
            // A null results list makes the call do nothing. A null seen set is created here and
            // then shared by the whole recursion below this call.
            if (geometry == null || results == null) return;
            if (accumulatedTransform == null) accumulatedTransform = Transform.Identity;
            if (seenSolidKeys == null) seenSolidKeys = new HashSet<long>();
            foreach (GeometryObject gObj in geometry)
            {
                Solid s = gObj as Solid;
                if (s != null)
                {
                    try
                    {
                        // Solids with no faces or with volume at or below 1e-9 are skipped, and so
                        // is any solid whose faces or volume throw when read.
                        if (s.Faces == null || s.Faces.Size == 0) continue;
                        if (s.Volume <= 1e-9) continue;
                    }
                    catch { continue; }
                    // The key XORs the solid's hash with the transform's hash, and the int widens
                    // into the long set. A key that is already present stops the solid from being
                    // added twice.
                    int dedupKey = s.GetHashCode() ^ (accumulatedTransform != null ? accumulatedTransform.GetHashCode() : 0);
                    if (seenSolidKeys.Add(dedupKey))
                        results.Add(Tuple.Create(s, accumulatedTransform));
                }
                else
                {
                    GeometryInstance gi = gObj as GeometryInstance;
                    if (gi == null) continue;
                    // childTransform is the accumulated transform composed with the instance's
                    // own. If reading or multiplying the transform throws, it stays the parent
                    // transform.
                    Transform childTransform = accumulatedTransform;
                    try { if (gi.Transform != null) childTransform = accumulatedTransform.Multiply(gi.Transform); }
                    catch { childTransform = accumulatedTransform; }
                    GeometryElement childGeom = null;
                    try { childGeom = gi.GetInstanceGeometry(); } catch { childGeom = null; }
                    // GetInstanceGeometry returns geometry already placed by the instance
                    // transform, so only the parent transform goes down with it. A null childGeom
                    // makes this call return at once.
                    CollectSolidsRecursiveV4(childGeom, accumulatedTransform, results, seenSolidKeys);
                    if (childGeom == null)
                    {
                        GeometryElement symbolGeom = null;
                        try { symbolGeom = gi.GetSymbolGeometry(); } catch { symbolGeom = null; }
                        // Symbol geometry is in the symbol's own coordinates, so childTransform is
                        // stored with each solid to map its faces into model space.
                        CollectSolidsRecursiveV4(symbolGeom, childTransform, results, seenSolidKeys);
                    }
                }
            }
        }

        /// <summary>
        /// Searches the host wall's own solids for the planar faces at each jamb, keeps one face
        /// per side, and takes a vertical edge on each as the boundary point. Every early exit sets
        /// failureReason and leaves the out values null. diag is filled step by step, so counts
        /// gathered before a failure are kept.
        /// </summary>
        private static bool TryResolveHostWallCutJambReferencesV4(Document doc, ViewPlan plan, FamilyInstance openingInstance, Wall hostWall, XYZ stationAxis, double approximateStartStation, double approximateEndStation, double approximateWidth, bool isDoor, JambSearchDiagnostics diag,
            out Reference startReference, out Reference endReference, out XYZ startPoint, out XYZ endPoint, out string failureReason)
        {
            JambStationWindow stationWindow = new JambStationWindow();
            startReference = null;
            endReference = null;
            startPoint = null;
            endPoint = null;
            failureReason = null;
            // A null diag is replaced only locally, so in that case the caller receives no counts.
            if (diag == null) diag = new JambSearchDiagnostics();
            if (doc == null || hostWall == null || stationAxis == null || openingInstance == null) { failureReason = "could not resolve host wall cut jamb references"; return false; }
            XYZ hostDir;
            // hostDir is the wall direction oriented to the station axis. Jamb faces must have
            // normals parallel to it.
            if (!TryGetHostDirectionAlignedToStationV4(hostWall, stationAxis, out hostDir)) { failureReason = "could not resolve host wall cut jamb references"; return false; }

            // Stations of the wall's endpoints are used below to drop the wall's own end faces.
            // When the location is not a Line, both stay 0.0.
            double wallMinStation = 0.0, wallMaxStation = 0.0;
            LocationCurve lc = hostWall.Location as LocationCurve;
            Line wallCurve = lc != null ? lc.Curve as Line : null;
            if (wallCurve != null)
            {
                XYZ e0 = new XYZ(wallCurve.GetEndPoint(0).X, wallCurve.GetEndPoint(0).Y, 0);
                XYZ e1 = new XYZ(wallCurve.GetEndPoint(1).X, wallCurve.GetEndPoint(1).Y, 0);
                wallMinStation = Math.Min(e0.DotProduct(stationAxis), e1.DotProduct(stationAxis));
                wallMaxStation = Math.Max(e0.DotProduct(stationAxis), e1.DotProduct(stationAxis));
            }
            BoundingBoxXYZ bb = null;
            try { bb = plan != null ? openingInstance.get_BoundingBox(plan) : openingInstance.get_BoundingBox(null); } catch { bb = null; }
            // When no bounding box is available, the Z range defaults to 0 to 10. Faces must
            // overlap this range in height to count as jambs.
            double openingBBMinZ = 0.0, openingBBMaxZ = 10.0;
            if (bb != null && bb.Min != null && bb.Max != null)
            {
                openingBBMinZ = Math.Min(bb.Min.Z, bb.Max.Z);
                openingBBMaxZ = Math.Max(bb.Min.Z, bb.Max.Z);
            }
            // ComputeReferences is needed so that faces carry References usable for dimensioning.
            // Setting the plan view makes the geometry match that view.
            Options go = new Options(); go.ComputeReferences = true; go.IncludeNonVisibleObjects = true;
            if (plan != null) go.View = plan;
            GeometryElement ge = null;
            try { ge = hostWall.get_Geometry(go); } catch { ge = null; }
            if (ge == null) { failureReason = "could not resolve host wall cut jamb references"; return false; }

            List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
            CollectSolidsRecursiveV4(ge, Transform.Identity, solids, new HashSet<long>());
            diag.WallSolidCount = solids.Count;

            XYZ hostPerpendicular = null;
            try
            {
                XYZ o = hostWall.Orientation;
                hostPerpendicular = new XYZ(o.X, o.Y, 0);
                if (hostPerpendicular.GetLength() > 1e-9) hostPerpendicular = hostPerpendicular.Normalize(); else hostPerpendicular = null;
            }
            catch { hostPerpendicular = null; }
            // alignCos is cos 5°, about 0.9962, the smallest |dot| at which two plan directions
            // count as parallel.
            double alignCos = Math.Cos(5.0 * Math.PI / 180.0);

            // The approximate ends are ordered so that Start ≤ End whichever way the input stations
            // run.
            stationWindow.Start = Math.Min(approximateStartStation, approximateEndStation);
            stationWindow.End = Math.Max(approximateStartStation, approximateEndStation);
            stationWindow.IsWideDoor = isDoor && approximateWidth > OpeningWideDoorMinWidthFt;

            List<JambFaceCandidateV4> candidateFaces = new List<JambFaceCandidateV4>();
            int totalFacesExamined = 0;
            for (int si = 0; si < solids.Count; si++)
            {
                Solid s = solids[si].Item1;
                Transform t = solids[si].Item2 ?? Transform.Identity;
                if (s.Faces == null) continue;
                foreach (object faceObj in s.Faces)
                {
                    PlanarFace pf = faceObj as PlanarFace;
                    if (pf == null) continue;
                    totalFacesExamined++;
                    Reference faceRef = null;
                    try { faceRef = pf.Reference; } catch { faceRef = null; }
                    if (faceRef == null) continue;
                    XYZ worldNormal = pf.FaceNormal;
                    try { worldNormal = t.OfVector(worldNormal); } catch { }
                    // Normals with |Z| above 0.3 tilt too far from horizontal to be jamb faces and
                    // are dropped before flattening.
                    if (Math.Abs(worldNormal.Z) > 0.3) continue;
                    XYZ flatNormal = new XYZ(worldNormal.X, worldNormal.Y, 0);
                    if (flatNormal.GetLength() < 1e-9) continue;
                    flatNormal = flatNormal.Normalize();
                    // A jamb face must face along the wall within 5°. When Orientation is
                    // readable, faces that face across the wall (its side faces) are dropped as
                    // well.
                    if (Math.Abs(flatNormal.DotProduct(hostDir)) < alignCos) continue;
                    if (hostPerpendicular != null && Math.Abs(flatNormal.DotProduct(hostPerpendicular)) > alignCos) continue;
                    XYZ originWorld = pf.Origin;
                    try { originWorld = t.OfPoint(originWorld); } catch { }
                    XYZ originFlat = new XYZ(originWorld.X, originWorld.Y, 0);
                    double station = originFlat.DotProduct(stationAxis);
                    // Faces within OpeningJambTargetToleranceFt of either wall end station are the
                    // wall's end faces, not jambs.
                    if (Math.Abs(station - wallMinStation) <= OpeningJambTargetToleranceFt
                        || Math.Abs(station - wallMaxStation) <= OpeningJambTargetToleranceFt) continue;
                    double distStart = Math.Abs(station - stationWindow.Start);
                    double distEnd = Math.Abs(station - stationWindow.End);
                    // A face must lie within OpeningJambSearchToleranceFt of one approximate end.
                    // A wide door also accepts any face between the two ends widened by that
                    // tolerance.
                    if (!(distStart <= OpeningJambSearchToleranceFt || distEnd <= OpeningJambSearchToleranceFt))
                    {
                        if (!(stationWindow.IsWideDoor && station >= stationWindow.Start - OpeningJambSearchToleranceFt && station <= stationWindow.End + OpeningJambSearchToleranceFt)) continue;
                    }
                    double faceMinZ, faceMaxZ, faceArea;
                    GetPlanarFaceZRangeAndAreaV4(pf, t, out faceMinZ, out faceMaxZ, out faceArea);
                    // overlaps is the shared Z length of the face and the opening box. For
                    // example, face 0–8 and box 1–7 give 6. Gaps up to 0.1 still pass, and a
                    // negative overlap is stored as 0.
                    double overlaps = Math.Min(faceMaxZ, openingBBMaxZ) - Math.Max(faceMinZ, openingBBMinZ);
                    if (overlaps < -0.1) continue;
                    // Faces with an area under 0.05 are dropped.
                    if (faceArea < 0.05) continue;
                    candidateFaces.Add(new JambFaceCandidateV4 { Face = pf, Transform = t, Reference = faceRef, Point = originFlat, Station = station, Dot = station, Area = faceArea, VerticalOverlap = Math.Max(0.0, overlaps), SolidVolume = s.Volume });
                }
            }

            diag.WallPlanarFaceCount = totalFacesExamined;
            diag.VerticalJambCandidateCount = candidateFaces.Count;
            // Two candidates are the minimum, one for each jamb.
            if (candidateFaces.Count < 2) { failureReason = "could not resolve host wall cut jamb references"; return false; }

            List<JambFaceCandidateV4> startFaces = candidateFaces.Where(stationWindow.IsNearStart).ToList();
            List<JambFaceCandidateV4> endFaces = candidateFaces.Where(stationWindow.IsNearEnd).ToList();
            // For a wide door where one side found no faces, the clusters at the lowest and
            // highest stations of all candidates become the start and end sets. With fewer than
            // two clusters, the empty side stays empty and fails below.
            if (stationWindow.IsWideDoor)
            {
                if (startFaces.Count == 0 || endFaces.Count == 0)
                {
                    List<JambFaceClusterV4> allClusters = ClusterJambFacesByStationV4(candidateFaces);
                    if (allClusters.Count >= 2)
                    {
                        allClusters = allClusters.OrderBy(c => c.Station).ToList();
                        JambFaceClusterV4 cl1 = allClusters[0], cl2 = allClusters[allClusters.Count - 1];
                        startFaces = cl1.Faces;
                        endFaces = cl2.Faces;
                    }
                }
            }
            diag.StartJambCandidateCount = startFaces.Count;
            diag.EndJambCandidateCount = endFaces.Count;
            List<JambFaceClusterV4> startClusters = ClusterJambFacesByStationV4(startFaces);
            List<JambFaceClusterV4> endClusters = ClusterJambFacesByStationV4(endFaces);
            diag.StartJambStationClusters = startClusters.Count;
            diag.EndJambStationClusters = endClusters.Count;
            JambFaceCandidateV4 chosenStart = SelectBestJambFromClustersV4(startClusters, stationWindow.Start);
            JambFaceCandidateV4 chosenEnd = SelectBestJambFromClustersV4(endClusters, stationWindow.End);
            // Each side needs a chosen face that carries a reference.
            if (chosenStart == null || chosenEnd == null || chosenStart.Reference == null || chosenEnd.Reference == null)
            { failureReason = "could not resolve host wall cut jamb references"; return false; }
            // The chosen faces must be more than OpeningPunchMinWidthFt apart. When a stable
            // string is available, they must also not be the same face.
            if (Math.Abs(chosenStart.Station - chosenEnd.Station) <= OpeningPunchMinWidthFt)
            { failureReason = "could not resolve host wall cut jamb references"; return false; }
            string csigStart = TryGetStableReferenceStringV4(doc, chosenStart.Reference);
            string csigEnd = TryGetStableReferenceStringV4(doc, chosenEnd.Reference);
            if (!string.IsNullOrEmpty(csigStart) && string.Equals(csigStart, csigEnd, StringComparison.Ordinal))
            { failureReason = "could not resolve host wall cut jamb references"; return false; }
            diag.SelectedStartFaceArea = chosenStart.Area;
            diag.SelectedEndFaceArea = chosenEnd.Area;

            // Face origins give only a rough station. A vertical edge on each chosen face gives
            // the station and point that are returned, with the start side preferring the lower
            // station on ties and the end side the higher.
            BoundaryStationResultV4 boundaryStart = TryGetVerticalBoundaryStationFromPlanarFaceV4(doc, chosenStart.Face, stationAxis, stationWindow.Start, preferMinimumStation: true, chosenStart.Transform);
            BoundaryStationResultV4 boundaryEnd = TryGetVerticalBoundaryStationFromPlanarFaceV4(doc, chosenEnd.Face, stationAxis, stationWindow.End, preferMinimumStation: false, chosenEnd.Transform);
            diag.StartBoundaryEdgeCount = (boundaryStart != null) ? boundaryStart.EdgeCount : 0;
            diag.EndBoundaryEdgeCount = (boundaryEnd != null) ? boundaryEnd.EdgeCount : 0;
            if (boundaryStart == null || !boundaryStart.Found || boundaryEnd == null || !boundaryEnd.Found)
            { failureReason = (boundaryStart != null && !string.IsNullOrEmpty(boundaryStart.FailureReason)) ? boundaryStart.FailureReason : ((boundaryEnd != null && !string.IsNullOrEmpty(boundaryEnd.FailureReason)) ? boundaryEnd.FailureReason : "no suitable vertical boundary edge"); return false; }
            double recoveredMin = Math.Min(boundaryStart.Station, boundaryEnd.Station);
            double recoveredWidth = Math.Max(boundaryStart.Station, boundaryEnd.Station) - recoveredMin;
            if (recoveredWidth <= OpeningPunchMinWidthFt) { failureReason = "could not resolve host wall cut jamb references"; return false; }
            // The recovered width may exceed the approximate width by at most
            // OpeningDoorExactWidthOverApproxTolFt, and a narrower result passes here. Example:
            // approximate 3.0 with recovered 3.0 plus that tolerance plus 0.1 fails.
            if (recoveredWidth > approximateWidth + OpeningDoorExactWidthOverApproxTolFt)
            { failureReason = "vertical boundary edges inconsistent with approximate opening"; return false; }
            diag.SelectedStartBoundaryEdgeStation = boundaryStart.Station;
            diag.SelectedEndBoundaryEdgeStation = boundaryEnd.Station;
            diag.SelectedStartBoundaryEdgeLength = boundaryStart.EdgeLength;
            diag.SelectedEndBoundaryEdgeLength = boundaryEnd.EdgeLength;
            diag.StartBoundaryStationDifference = Math.Abs(boundaryStart.Station - stationWindow.Start);
            diag.EndBoundaryStationDifference = Math.Abs(boundaryEnd.Station - stationWindow.End);

            // References come from the chosen faces, while points come from their boundary edges,
            // flattened to Z = 0.
            startReference = chosenStart.Reference;
            endReference = chosenEnd.Reference;
            startPoint = FlattenPlanPointV4(boundaryStart.Point);
            endPoint = FlattenPlanPointV4(boundaryEnd.Point);
            return true;
        }

        private static XYZ FlattenPlanPointV4(XYZ p)
        {
            // Keeps plan X and Y, sets Z to 0, and passes null through.
            return p == null ? null : new XYZ(p.X, p.Y, 0);
        }

        /// <summary>
        /// Finds the vertical edge of the face nearest the target station. When none qualifies, it
        /// returns a result with Found false and a reason. EdgeCount always holds the count of
        /// vertical edges found.
        /// </summary>
        private static BoundaryStationResultV4 TryGetVerticalBoundaryStationFromPlanarFaceV4(Document doc, PlanarFace face, XYZ stationAxis, double targetStation, bool preferMinimumStation, Transform geometryTransform)
        {
            BoundaryStationResultV4 result = new BoundaryStationResultV4();
            result.Found = false;
            result.FailureReason = "no suitable vertical boundary edge";
            result.EdgeCount = 0;
            result.EdgeSourceKind = null;
            if (face == null || stationAxis == null) return result;
            // Edge endpoints are mapped into model space with the solid's transform so their
            // stations are comparable with stationAxis.
            Transform tx = geometryTransform ?? Transform.Identity;
            IList<CurveLoop> loops = null;
            try { loops = face.GetEdgesAsCurveLoops(); } catch { loops = null; }
            if (loops == null || loops.Count == 0) return result;
            List<Tuple<double, XYZ, double>> vertical = new List<Tuple<double, XYZ, double>>();
            Tuple<double, XYZ, double> bestPair = null;
            double bestD = Double.MaxValue;
            for (int li = 0; li < loops.Count; li++)
            {
                CurveLoop loop = loops[li];
                if (loop == null) continue;
                foreach (Curve crv in loop)
                {
                    Line ln = crv as Line;
                    if (ln == null) continue;
                    XYZ wp, wq;
                    // Only straight Line edges are considered. Other curve types, and edges whose
                    // endpoints throw when transformed, are skipped.
                    try { wp = tx.OfPoint(ln.GetEndPoint(0)); wq = tx.OfPoint(ln.GetEndPoint(1)); } catch { continue; }
                    XYZ d = wq - wp;
                    double len = d.GetLength();
                    // Edges shorter than OpeningVerticalEdgeMinLengthFt, or whose unit direction
                    // has a Z component below OpeningVerticalEdgeDotMin in magnitude, are not
                    // treated as vertical boundaries.
                    if (len < OpeningVerticalEdgeMinLengthFt) continue;
                    XYZ dUnit = d.Normalize();
                    if (Math.Abs(dUnit.DotProduct(XYZ.BasisZ)) < OpeningVerticalEdgeDotMin) continue;
                    // The station is taken at the edge's midpoint, which for a truly vertical edge
                    // matches either endpoint's station.
                    XYZ mid = (wp + wq) * 0.5;
                    double st = mid.DotProduct(stationAxis);
                    vertical.Add(Tuple.Create(st, mid, len));
                }
            }
            result.EdgeCount = vertical.Count;
            if (vertical.Count == 0) return result;
            for (int i = 0; i < vertical.Count; i++)
            {
                // Edges farther than OpeningBoundaryEdgeTargetTolFt from the target are ignored. A
                // closer edge wins only if it is closer by more than OpeningBoundaryEdgeTieTolFt.
                // Within that tie band the side preference decides: for target 10, edges at 9.98
                // and 10.02 tie, so the start side picks 9.98 and the end side picks 10.02.
                double dist = Math.Abs(vertical[i].Item1 - targetStation);
                if (dist > OpeningBoundaryEdgeTargetTolFt) continue;
                bool improve = false;
                if (bestPair == null || dist < bestD - OpeningBoundaryEdgeTieTolFt) improve = true;
                else if (Math.Abs(dist - bestD) <= OpeningBoundaryEdgeTieTolFt)
                {
                    if (preferMinimumStation && vertical[i].Item1 < bestPair.Item1) improve = true;
                    else if (!preferMinimumStation && vertical[i].Item1 > bestPair.Item1) improve = true;
                }
                if (improve) { bestPair = vertical[i]; bestD = dist; }
            }
            if (bestPair == null) return result;
            result.Found = true;
            result.Station = bestPair.Item1;
            result.Point = bestPair.Item2;
            result.EdgeLength = bestPair.Item3;
            result.EdgeSourceKind = "vertical-boundary-edge";
            result.FailureReason = null;
            // The reference is the face's, not the edge's, so a dimension built from this result
            // attaches to the face.
            try { result.Reference = face.Reference; } catch { result.Reference = null; }
            result.LineRoleUsed = null;
            return result;
        }
    }
}
