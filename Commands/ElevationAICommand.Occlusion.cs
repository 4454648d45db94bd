/*
 * Decides whether a curtain wall shows as an unobstructed facade in an elevation view or is hidden
 * behind other walls. The wall's bounding box is projected onto the view's right, up and inward
 * axes, and other walls in the view are kept as occluders when they sit nearer the viewer and
 * overlap it enough on screen. Sample points on the curtain's front plane are then cast toward the
 * viewer as rays and tested against each occluder's cached solids. The counts of clear and blocked
 * samples choose a decision label and build a diagnostic detail string. The solid cache dictionary
 * is keyed by wall id and is shared across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class ElevationAICommand : IExternalCommand
    {
        /// <summary>
        /// Returns all of its results through out parameters. The occluder filter, the facade
        /// samples and the ray tests feed the counts that choose finalDecision, and detail records
        /// the numbers behind that choice. solidCache is filled as occluders are tested, so later
        /// calls reuse extracted geometry.
        /// </summary>
        private static void EvaluateCurtainWallVisibleFacade(
            Document doc,
            View view,
            Wall curtain,
            BoundingBoxXYZ bb,
            List<Wall> allViewWalls,
            ElementId embeddedHostId,
            Dictionary<long, List<Solid>> solidCache,
            out bool hostExemptionApplied,
            out int potentialOccluderCount,
            out int sampleCount,
            out int clearSampleCount,
            out int blockedSampleCount,
            out int visiblePanelsWithBb,
            out double candidateNearDepth,
            out double candidateFarDepth,
            out string detail,
            out string finalDecision)
        {
            // Every out value gets a default first, so the early return on null input still leaves
            // them assigned with the rejection label.
            hostExemptionApplied = false;
            potentialOccluderCount = 0;
            sampleCount = 0;
            clearSampleCount = 0;
            blockedSampleCount = 0;
            // Runs before the null guard because the counter checks its own arguments for null and
            // returns 0.
            visiblePanelsWithBb = CountVisibleCurtainPanelsWithBbox(doc, view, curtain);
            candidateNearDepth = 0;
            candidateFarDepth = 0;
            detail = "";
            finalDecision = "RejectedInteriorOrRear";

            if (view == null || curtain == null || bb == null || allViewWalls == null) return;

            XYZ origin = view.Origin;
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            XYZ viewDir = view.ViewDirection.Normalize();
            // Revit's ViewDirection points toward the viewer, so its negation measures depth into
            // the model: a smaller depth means nearer the viewer.
            XYZ intoBuilding = viewDir.Negate();
            // 200 mm in feet: an occluder's near face must lie at least this far in front of the
            // curtain's near face before it counts.
            double eps = 200.0 / MmPerFoot;
            double hOverlapMin = CwOcclusionHorizontalOverlapMinMm;

            double minU, maxU, minV, maxV, nearD, farD;
            GetBbUVAndDepth(bb, origin, right, up, intoBuilding, out minU, out maxU, out minV, out maxV, out nearD, out farD);
            candidateNearDepth = nearD;
            candidateFarDepth = farD;
            // Guards the horizontal-percentage division against a zero-width curtain box.
            double candW = Math.Max(1e-9, maxU - minU);

            // The curtain itself plus its grid panels and mullions, so a wall that is one of its
            // own panels is not counted as its occluder.
            var cwSelfIds = CollectCurtainSelfElementIds(doc, curtain);
            var occluders = new List<Wall>();
            var occluderNearDepths = new List<double>();
            var occlusionPairInfos = new StringBuilder();

            foreach (var cand in allViewWalls)
            {
                if (cand == null || cand.Id == curtain.Id) continue;
                if (cwSelfIds.Contains(GalroLiaElementIdCompat.GetValue(cand.Id))) continue;

                // A wall hosting this curtain as an embedded insert is exempted; it is found by
                // the supplied host id or by the curtain appearing in the wall's inserts, and
                // lookup errors are ignored.
                bool isHost = embeddedHostId != null
                    && embeddedHostId != ElementId.InvalidElementId
                    && cand.Id == embeddedHostId;
                if (!isHost)
                {
                    try
                    {
                        ICollection<ElementId> inserts = cand.FindInserts(false, false, true, true);
                        if (inserts != null)
                        {
                            foreach (ElementId ins in inserts)
                            {
                                if (ins == curtain.Id)
                                {
                                    isHost = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                }
                if (isHost)
                {
                    hostExemptionApplied = true;
                    continue;
                }

                BoundingBoxXYZ occBb = null;
                try { occBb = cand.get_BoundingBox(view); } catch { }
                // Walls with no bounding box in this view cannot overlap it on screen, so they are
                // skipped.
                if (occBb == null) continue;

                double ou0, ou1, ov0, ov1, od0, od1;
                GetBbUVAndDepth(occBb, origin, right, up, intoBuilding, out ou0, out ou1, out ov0, out ov1, out od0, out od1);
                // Keeps only walls whose nearest point is in front of the curtain's near face by
                // more than eps. For example, with the curtain's near depth at 10 ft and eps of
                // about 0.66 ft, a wall starting at depth 9.5 ft is skipped and one at 9 ft
                // continues.
                if (od0 >= nearD - eps) continue;

                // Interval overlaps on screen; either value is negative when the boxes do not
                // overlap on that axis, and the tests below then drop the wall.
                double oU = Math.Min(maxU, ou1) - Math.Max(minU, ou0);
                double oV = Math.Min(maxV, ov1) - Math.Max(minV, ov0);
                double oHMm = oU * MmPerFoot;
                double oVMm = oV * MmPerFoot;
                double uOverlapPct = hOverlapMin * oU / candW;
                if (oVMm <= CwOcclusionVerticalOverlapMinMm) continue;
                // Vertical overlap must exceed its mm minimum, while horizontal overlap passes on
                // either the absolute mm minimum or the percentage threshold.
                if (oHMm < hOverlapMin && uOverlapPct < CwOcclusionHorizontalOverlapMinPct) continue;

                // occluders and occluderNearDepths are filled in step, so the same index addresses
                // a wall and its near depth in the ray loop.
                occluders.Add(cand);
                occluderNearDepths.Add(od0);
                occlusionPairInfos.Append(
                    " potId=" + GalroLiaElementIdCompat.GetValue(cand.Id).ToString()
                    + " kind=" + (IsCurtainWallElement(cand) ? "Curtain" : "Basic")
                    + " hOverlapMm=" + oHMm.ToString("0.0")
                    + " hPct=" + uOverlapPct.ToString("0.0")
                    + " vOverlapMm=" + oVMm.ToString("0.0")
                    + " depthDiffMm=" + ((nearD - od0) * MmPerFoot).ToString("0.0") + ";");
            }

            potentialOccluderCount = occluders.Count;

            // Sample points lie on the plane at the curtain's near depth, so every ray starts at
            // the visible front of its bounding box.
            List<XYZ> facadeSamples = BuildCurtainWallFacadeSamples(
                doc, view, curtain, origin, right, up, intoBuilding, minU, maxU, minV, maxV, nearD);
            sampleCount = facadeSamples.Count;

            // With no samples nothing can be shown clear, so the default rejection is kept and
            // only occluder details are reported.
            if (sampleCount == 0)
            {
                finalDecision = "RejectedInteriorOrRear";
                detail = "samples=0 potentialOccluders=" + potentialOccluderCount.ToString() + occlusionPairInfos.ToString();
                return;
            }

            // Ray length in feet: 8 by default, stretched to reach 3 ft past the deepest-in-front
            // occluder and capped at 120. For example, nearD 10 and an occluder near depth of 1
            // give need 12, so rays run 12 ft.
            double outwardMax = 8.0;
            for (int oi = 0; oi < occluderNearDepths.Count; oi++)
            {
                double need = nearD - occluderNearDepths[oi] + 3.0;
                if (need > outwardMax) outwardMax = need;
            }
            if (outwardMax < 3.0) outwardMax = 3.0;
            if (outwardMax > 120.0) outwardMax = 120.0;

            int blockBasic = 0;
            int blockCurtain = 0;
            var sampleBlockInfos = new StringBuilder();

            for (int si = 0; si < facadeSamples.Count; si++)
            {
                XYZ sample = facadeSamples[si];
                if (sample == null) continue;
                // Rays run along viewDir, toward the viewer, starting a small epsilon off the
                // facade plane.
                XYZ rayStart = sample + viewDir * CwSightEpsilonFt;
                XYZ rayEnd = sample + viewDir * outwardMax;
                if (rayStart.DistanceTo(rayEnd) < 1e-6) continue;

                Line ray;
                try { ray = Line.CreateBound(rayStart, rayEnd); }
                catch { continue; }

                bool sampleBlocked = false;
                // Stops at the first occluder whose solids the ray hits, so each blocked sample is
                // counted once and credited to one wall class.
                for (int ok = 0; ok < occluders.Count; ok++)
                {
                    Wall occluder = occluders[ok];
                    // Geometry is extracted once per wall id and reused for every sample and every
                    // later call sharing the cache.
                    List<Solid> occSolids = GetOrCacheOccluderSolids(doc, occluder, solidCache);
                    double hitParam;
                    if (occSolids == null || occSolids.Count == 0) continue;
                    if (!TrySolidHitsAlongRay(occSolids, ray, out hitParam)) continue;

                    sampleBlocked = true;
                    blockedSampleCount++;
                    bool isCw = IsCurtainWallElement(occluder);
                    if (isCw) blockCurtain++;
                    else blockBasic++;
                    double occNearD = occluderNearDepths[ok];
                    sampleBlockInfos.Append(
                        " blockS" + (si + 1).ToString()
                        + " id=" + GalroLiaElementIdCompat.GetValue(occluder.Id).ToString()
                        + " class=" + (isCw ? "CurtainWall" : "BasicWall")
                        + " kind=" + (occluder.WallType != null ? occluder.WallType.Kind.ToString() : "?")
                        + " blockerNear=" + occNearD.ToString("0.###")
                        + " candNear=" + nearD.ToString("0.###")
                        + " distMm=" + ((nearD - occNearD) * MmPerFoot).ToString("0.0")
                        + " solidHit=Yes;");
                    break;
                }

                // A sample counts as clear when no occluder blocks it, and also when no occluder
                // has solids to test.
                if (!sampleBlocked) clearSampleCount++;
            }

            detail = "samples=" + sampleCount.ToString()
                + " clear=" + clearSampleCount.ToString()
                + " blocked=" + blockedSampleCount.ToString()
                + " potentialOccluders=" + potentialOccluderCount.ToString()
                + " visiblePanelsBb=" + visiblePanelsWithBb.ToString()
                + " travelFt=" + outwardMax.ToString("0.0")
                + occlusionPairInfos.ToString()
                + sampleBlockInfos.ToString();

            // A curtain qualifies as a facade when it has at least one panel with a bounding box
            // in the view, or it has a curtain grid at all.
            bool facadeCandidate = visiblePanelsWithBb > 0 || HasCurtainGrid(curtain);
            // Checked in order. One sample is accepted only with nothing in front and a visible
            // panel. Two or more clear samples are accepted even if others are blocked. Otherwise
            // blocking is credited to curtain walls only when they strictly outnumber basic-wall
            // blocks, so a 2-to-2 tie reports the basic wall.
            if (sampleCount == 1 && clearSampleCount == 1 && blockedSampleCount == 0
                && potentialOccluderCount == 0 && visiblePanelsWithBb >= 1)
                finalDecision = "AcceptedVisibleFacadeSingleSample";
            else if (sampleCount >= 2 && clearSampleCount >= 2 && facadeCandidate)
                finalDecision = "AcceptedVisibleFacade";
            else if (blockCurtain > blockBasic && blockCurtain > 0)
                finalDecision = "RejectedHiddenByCurtainAssembly";
            else if (blockBasic > 0)
                finalDecision = "RejectedHiddenByBasicWall";
            else
                finalDecision = "RejectedInteriorOrRear";
        }

        /// <summary>
        /// Reading CurtainGrid can throw, and any failure is read as having no grid.
        /// </summary>
        private static bool HasCurtainGrid(Wall wall)
        {
            try { return wall != null && wall.CurtainGrid != null; }
            catch { return false; }
        }

        /// <summary>
        /// Ids are converted to long values so they can be matched directly against the converted
        /// ids of candidate walls.
        /// </summary>
        private static HashSet<long> CollectCurtainSelfElementIds(Document doc, Wall curtain)
        {
            var ids = new HashSet<long>();
            if (curtain == null) return ids;
            ids.Add(GalroLiaElementIdCompat.GetValue(curtain.Id));
            if (doc == null) return ids;
            try
            {
                CurtainGrid grid = curtain.CurtainGrid;
                // Without a grid only the curtain's own id is returned, and a failure partway
                // through keeps whatever ids were added before it.
                if (grid == null) return ids;
                ICollection<ElementId> panelIds = grid.GetPanelIds();
                if (panelIds != null)
                    foreach (ElementId pid in panelIds)
                        if (pid != null && pid != ElementId.InvalidElementId)
                            ids.Add(GalroLiaElementIdCompat.GetValue(pid));
                ICollection<ElementId> mullionIds = grid.GetMullionIds();
                if (mullionIds != null)
                    foreach (ElementId mid in mullionIds)
                        if (mid != null && mid != ElementId.InvalidElementId)
                            ids.Add(GalroLiaElementIdCompat.GetValue(mid));
            }
            catch { }
            return ids;
        }

        /// <summary>
        /// Prefers panel centres that lie well inside the curtain's on-screen box, and falls back
        /// to a fixed five-point pattern when no panel yields one or grid access fails.
        /// </summary>
        private static List<XYZ> BuildCurtainWallFacadeSamples(
            Document doc,
            View view,
            Wall curtain,
            XYZ origin,
            XYZ right,
            XYZ up,
            XYZ intoBuilding,
            double minU,
            double maxU,
            double minV,
            double maxV,
            double nearDepth)
        {
            var samples = new List<XYZ>();
            try
            {
                CurtainGrid grid = curtain != null ? curtain.CurtainGrid : null;
                if (grid != null && doc != null)
                {
                    ICollection<ElementId> panelIds = grid.GetPanelIds();
                    if (panelIds != null)
                    {
                        var panelPoints = new List<XYZ>();
                        foreach (ElementId pid in panelIds)
                        {
                            Element panel = doc.GetElement(pid);
                            if (panel == null) continue;
                            BoundingBoxXYZ pbb = null;
                            try { pbb = panel.get_BoundingBox(view); } catch { }
                            if (pbb == null) continue;
                            // The panel box centre is mapped through the box transform into model
                            // coordinates before being projected onto the view axes.
                            XYZ pc = (pbb.Transform ?? Transform.Identity).OfPoint((pbb.Min + pbb.Max) * 0.5);
                            double pu = (pc - origin).DotProduct(right);
                            double pv = (pc - origin).DotProduct(up);
                            // Trims 12% off each side, so for a span of 0 to 10 ft only centres
                            // between 1.2 and 8.8 ft are kept, which drops edge panels likely to
                            // be partly covered.
                            double insetU = minU + 0.12 * (maxU - minU);
                            double insetUMax = maxU - 0.12 * (maxU - minU);
                            double insetV = minV + 0.12 * (maxV - minV);
                            double insetVMax = maxV - 0.12 * (maxV - minV);
                            if (pu < insetU || pu > insetUMax || pv < insetV || pv > insetVMax) continue;
                            // Re-placed on the curtain's near-depth plane so every sample starts
                            // at the same depth whatever the panel's own depth.
                            panelPoints.Add(origin + right * pu + up * pv + intoBuilding * nearDepth);
                        }
                        // Sorted left to right, then bottom to top, so the picks below spread
                        // across the facade.
                        panelPoints = panelPoints
                            .OrderBy(p => (p - origin).DotProduct(right))
                            .ThenBy(p => (p - origin).DotProduct(up))
                            .ToList();
                        if (panelPoints.Count > 0)
                        {
                            if (panelPoints.Count <= 5) return panelPoints;
                            int n = panelPoints.Count;
                            // Five spread indices: with n = 8 they are 0, 2, 4, 6 and 7.
                            int[] pick = new[] { 0, n / 4, n / 2, (3 * n) / 4, n - 1 };
                            var seen = new HashSet<long>();
                            for (int pi = 0; pi < pick.Length; pi++)
                            {
                                int idx = pick[pi];
                                if (!seen.Add(idx)) continue;
                                samples.Add(panelPoints[idx]);
                            }
                            return samples;
                        }
                    }
                }
            }
            catch { }

            // Fallback pattern paired by index: centre, quarter and three-quarter across at mid
            // height, then centre at 70% and 30% of the height.
            var centrality = new[] { 0.50, 0.25, 0.75, 0.5, 0.5 };
            var tOffsets = new[] { 0.50, 0.50, 0.50, 0.70, 0.30 };
            for (int si = 0; si < centrality.Length; si++)
            {
                double su = minU + centrality[si] * (maxU - minU);
                double sv = minV + tOffsets[si] * (maxV - minV);
                samples.Add(origin + right * su + up * sv + intoBuilding * nearDepth);
            }
            return samples;
        }

        /// <summary>
        /// Curtain walls are tested as a whole assembly, the wall plus panels and mullions, while
        /// other walls use only their own geometry.
        /// </summary>
        private static List<Solid> GetOrCacheOccluderSolids(Document doc, Wall wall, Dictionary<long, List<Solid>> cache)
        {
            if (wall == null) return new List<Solid>();
            long wid = GalroLiaElementIdCompat.GetValue(wall.Id);
            List<Solid> cached;
            if (cache != null && cache.TryGetValue(wid, out cached))
                return cached;

            List<Solid> solids;
            if (IsCurtainWallElement(wall))
                solids = ExtractCurtainAssemblySolids(doc, wall);
            else
                solids = ExtractWallSolids(wall);

            // Empty results are cached too, so a wall whose geometry fails is not extracted again.
            if (cache != null) cache[wid] = solids;
            return solids;
        }

        private static List<Solid> ExtractCurtainAssemblySolids(Document doc, Wall curtain)
        {
            var solids = new List<Solid>();
            if (curtain == null) return solids;
            // Solids from the curtain element come first; grid members are appended after, and an
            // exception keeps what was collected so far.
            CollectSolidsFromElement(curtain, solids);
            if (doc == null) return solids;
            try
            {
                CurtainGrid grid = curtain.CurtainGrid;
                if (grid == null) return solids;
                ICollection<ElementId> panelIds = grid.GetPanelIds();
                if (panelIds != null)
                    foreach (ElementId pid in panelIds)
                    {
                        Element pe = doc.GetElement(pid);
                        if (pe != null) CollectSolidsFromElement(pe, solids);
                    }
                ICollection<ElementId> mullionIds = grid.GetMullionIds();
                if (mullionIds != null)
                    foreach (ElementId mid in mullionIds)
                    {
                        Element me = doc.GetElement(mid);
                        if (me != null) CollectSolidsFromElement(me, solids);
                    }
            }
            catch { }
            return solids;
        }

        private static void CollectSolidsFromElement(Element e, List<Solid> solids)
        {
            if (e == null || solids == null) return;
            var geoOpt = new Options();
            geoOpt.ComputeReferences = false;
            // Non-visible objects are included and the fine detail level is used, so the solids do
            // not depend on what the current view shows.
            geoOpt.IncludeNonVisibleObjects = true;
            geoOpt.DetailLevel = ViewDetailLevel.Fine;
            GeometryElement geom = null;
            try { geom = e.get_Geometry(geoOpt); } catch { }
            if (geom != null) CollectSolidsFromGeometry(geom, solids);
        }

        /// <summary>
        /// True when any solid meets the ray past its start; hitParam ends as the smallest entry
        /// parameter over all solids, or double.MaxValue when none hit.
        /// </summary>
        private static bool TrySolidHitsAlongRay(List<Solid> solids, Line ray, out double hitParam)
        {
            hitParam = double.MaxValue;
            if (solids == null || ray == null) return false;
            bool any = false;
            for (int si = 0; si < solids.Count; si++)
            {
                double p;
                if (TrySolidCurveHitParam(solids[si], ray, out p))
                {
                    any = true;
                    if (p < hitParam) hitParam = p;
                }
            }
            return any;
        }

        /// <summary>
        /// Each intersection segment is reduced to the parameter of its nearer endpoint projected
        /// onto the ray.
        /// </summary>
        private static bool TrySolidCurveHitParam(Solid solid, Line ray, out double hitParam)
        {
            hitParam = double.MaxValue;
            if (solid == null || ray == null) return false;
            try
            {
                var opts = new SolidCurveIntersectionOptions();
                SolidCurveIntersection inter = solid.IntersectWithCurve(ray, opts);
                if (inter == null) return false;
                int n = inter.SegmentCount;
                bool any = false;
                for (int si = 0; si < n; si++)
                {
                    Curve seg = inter.GetCurveSegment(si);
                    if (seg == null) continue;
                    XYZ p0 = seg.GetEndPoint(0);
                    XYZ p1 = seg.GetEndPoint(1);
                    IntersectionResult proj0 = ray.Project(p0);
                    IntersectionResult proj1 = ray.Project(p1);
                    double t0 = proj0 != null ? proj0.Parameter : double.MaxValue;
                    double t1 = proj1 != null ? proj1.Parameter : double.MaxValue;
                    double t = Math.Min(t0, t1);
                    // Entries at the ray start or beyond its end are ignored, so a solid that
                    // already encloses the sample point does not count through that segment.
                    if (t <= 1e-4 || t >= ray.ApproximateLength + 1e-4) continue;
                    any = true;
                    if (t < hitParam) hitParam = t;
                }
                return any;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the same long-id keys as GetOrCacheOccluderSolids, so when both share one
        /// dictionary, whichever call stores a wall first decides which solid set later lookups
        /// return.
        /// </summary>
        private static List<Solid> GetOrCacheWallSolids(Wall wall, Dictionary<long, List<Solid>> cache)
        {
            if (wall == null) return new List<Solid>();
            long wid = GalroLiaElementIdCompat.GetValue(wall.Id);
            List<Solid> cached;
            if (cache != null && cache.TryGetValue(wid, out cached))
                return cached;
            List<Solid> solids = ExtractWallSolids(wall);
            if (cache != null) cache[wid] = solids;
            return solids;
        }

        /// <summary>
        /// Only the wall's own geometry, without any curtain grid members.
        /// </summary>
        private static List<Solid> ExtractWallSolids(Wall wall)
        {
            var solids = new List<Solid>();
            if (wall == null) return solids;
            CollectSolidsFromElement(wall, solids);
            return solids;
        }

        /// <summary>
        /// Recurses into instance geometry in model coordinates and keeps only solids with faces
        /// and a volume above 1e-9 cubic feet, which drops empty placeholder solids.
        /// </summary>
        private static void CollectSolidsFromGeometry(GeometryElement ge, List<Solid> solids)
        {
            if (ge == null || solids == null) return;
            foreach (GeometryObject go in ge)
            {
                Solid solid = go as Solid;
                if (solid != null)
                {
                    if (solid.Faces != null && solid.Faces.Size > 0 && solid.Volume > 1e-9)
                        solids.Add(solid);
                    continue;
                }
                GeometryInstance inst = go as GeometryInstance;
                if (inst == null) continue;
                GeometryElement instGeom = null;
                // An instance whose geometry throws is skipped and the loop continues with the
                // next object.
                try { instGeom = inst.GetInstanceGeometry(); } catch { continue; }
                CollectSolidsFromGeometry(instGeom, solids);
            }
        }

        /// <summary>
        /// True as soon as any solid meets the ray at a parameter before sampleParam.
        /// </summary>
        private static bool AnySolidHitsBefore(List<Solid> solids, Line ray, double sampleParam)
        {
            if (solids == null || ray == null) return false;
            for (int si = 0; si < solids.Count; si++)
            {
                if (SolidCurveHitsBeforeParam(solids[si], ray, sampleParam)) return true;
            }
            return false;
        }

        private static bool SolidCurveHitsBeforeParam(Solid solid, Line ray, double sampleParam)
        {
            if (solid == null || ray == null) return false;
            try
            {
                var opts = new SolidCurveIntersectionOptions();
                SolidCurveIntersection inter = solid.IntersectWithCurve(ray, opts);
                if (inter == null) return false;
                int n = inter.SegmentCount;
                for (int si = 0; si < n; si++)
                {
                    Curve seg = inter.GetCurveSegment(si);
                    if (seg == null) continue;
                    XYZ p0 = seg.GetEndPoint(0);
                    XYZ p1 = seg.GetEndPoint(1);
                    IntersectionResult proj0 = ray.Project(p0);
                    IntersectionResult proj1 = ray.Project(p1);
                    double t0 = proj0 != null ? proj0.Parameter : double.MaxValue;
                    double t1 = proj1 != null ? proj1.Parameter : double.MaxValue;
                    // A segment counts when its nearer end lies more than 1e-4 before sampleParam;
                    // errors count as no hit.
                    if (Math.Min(t0, t1) < sampleParam - 1e-4) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Projects the eight box corners onto the view axes relative to origin: minU/maxU and
        /// minV/maxV bound the on-screen footprint, and nearDepth is the corner depth closest to
        /// the viewer.
        /// </summary>
        private static void GetBbUVAndDepth(
            BoundingBoxXYZ bb,
            XYZ origin,
            XYZ right,
            XYZ up,
            XYZ inward,
            out double minU,
            out double maxU,
            out double minV,
            out double maxV,
            out double nearDepth,
            out double farDepth)
        {
            minU = double.MaxValue;
            maxU = double.MinValue;
            minV = double.MaxValue;
            maxV = double.MinValue;
            nearDepth = double.MaxValue;
            farDepth = double.MinValue;

            // Corners are built from Min and Max in box space and then transformed, so rotated
            // boxes still yield correct world extents.
            Transform tf = bb.Transform ?? Transform.Identity;
            var worldPts = new[]
            {
                bb.Min,
                new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                bb.Max
            };

            foreach (var pt in worldPts)
            {
                XYZ w = tf.OfPoint(pt) - origin;
                double u = w.DotProduct(right);
                double v = w.DotProduct(up);
                double d = w.DotProduct(inward);
                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
                if (d < nearDepth) nearDepth = d;
                if (d > farDepth) farDepth = d;
            }
        }

        /// <summary>
        /// Counts grid panels that the view's collector returns and that also have a bounding box
        /// in the view; any failure returns 0.
        /// </summary>
        private static int CountVisibleCurtainPanelsWithBbox(Document doc, View view, Wall cw)
        {
            if (doc == null || view == null || cw == null) return 0;
            CurtainGrid grid = null;
            try { grid = cw.CurtainGrid; } catch { }
            if (grid == null) return 0;
            ICollection<ElementId> panelIds = null;
            try { panelIds = grid.GetPanelIds(); } catch { }
            if (panelIds == null || panelIds.Count == 0) return 0;

            var visIds = new HashSet<long>();
            try
            {
                // A collector scoped to the view id returns only panels that are shown in that
                // view.
                var col = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_CurtainWallPanels)
                    .WhereElementIsNotElementType();
                foreach (Element e in col) visIds.Add(GalroLiaElementIdCompat.GetValue(e.Id));
            }
            catch { }

            int n = 0;
            foreach (ElementId pid in panelIds)
            {
                // Panels missing from the view's set are skipped before their bounding box is
                // read.
                if (!visIds.Contains(GalroLiaElementIdCompat.GetValue(pid))) continue;
                Element pe = doc.GetElement(pid);
                BoundingBoxXYZ pbb = null;
                try { pbb = pe != null ? pe.get_BoundingBox(view) : null; } catch { }
                if (pbb != null) n++;
            }
            return n;
        }
    }
}
