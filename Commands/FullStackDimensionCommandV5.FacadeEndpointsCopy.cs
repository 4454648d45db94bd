/*
 * Diagnostic and geometry helpers for the facade dimensioning command. One method writes a
 * fixed-format key=value report on the wall identified by TraceElementIdA into a caller-supplied
 * StringBuilder. The others pick a station axis, test for facade endpoints, merge stations, place
 * the dimension line and measure station ranges, all from wall location lines. Wall lines come
 * from TryGetWallLine and TryGetWallDirection, and points pass through SanitizeXYZ. Positions
 * along a facade are dot products with a station axis, so stations and ranges can only be compared
 * when they were built on the same axis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI.Events;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        /// <summary>
        /// Writes the inspection report for the wall whose id comes from TraceElementIdA.
        /// southSucceeded is only echoed in the status block, and stationAxis is only used to ask
        /// ExtractAutoFacadeStationsV5ForWall for candidates. Each Revit call that can throw is
        /// wrapped, so a partial report is still written, with unreadable fields left empty, "null"
        /// or zero.
        /// </summary>
        public static void LogSouthCurvedWallConfirmationV5(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            bool southSucceeded,
            StringBuilder diagnosticLog)
        {
            // With no log there is nowhere to write, and with no document the wall cannot be
            // looked up, so the method returns without writing anything.
            if (diagnosticLog == null || doc == null)
            {
                return;
            }

            // A GetElement exception is caught and treated the same as an id that resolves to
            // nothing.
            ElementId wallId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(TraceElementIdA);
            Element element = null;
            try
            {
                element = doc.GetElement(wallId);
            }
            catch
            {
                element = null;
            }

            Wall wall = element as Wall;
            bool wallExists = wall != null;
            // The header and existence flag are written before the null check, so a missing wall
            // still leaves a visible record.
            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("SOUTH CURVED WALL INSPECTION");
            diagnosticLog.AppendLine("----------------------------");
            diagnosticLog.AppendLine("wallId=" + TraceElementIdA.ToString(CultureInfo.InvariantCulture));
            diagnosticLog.AppendLine("elementExists=" + (wallExists ? "yes" : "no"));

            // When the id does not resolve to a Wall, only the status block is written, with the
            // curve, curtain and stair fields left blank.
            if (wall == null)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("CURVED FACADE SUPPORT STATUS");
                diagnosticLog.AppendLine("----------------------------");
                diagnosticLog.AppendLine("side=South");
                diagnosticLog.AppendLine("wallId=" + TraceElementIdA.ToString(CultureInfo.InvariantCulture));
                diagnosticLog.AppendLine("isCurved=");
                diagnosticLog.AppendLine("isCurtainWall=");
                diagnosticLog.AppendLine("nearStair=");
                diagnosticLog.AppendLine("supportedByV5Auto=no");
                diagnosticLog.AppendLine("skippedIntentionally=yes");
                diagnosticLog.AppendLine("southStillSucceeded=" + (southSucceeded ? "yes" : "no"));
                return;
            }

            string category = "";
            try
            {
                category = wall.Category != null ? wall.Category.Name : "";
            }
            catch
            {
                category = "";
            }

            string wallTypeName = "";
            string wallKindText = "";
            bool isCurtainWall = false;
            // An exception here leaves the type name and kind empty and isCurtainWall false
            // instead of aborting the report.
            try
            {
                if (wall.WallType != null)
                {
                    wallTypeName = wall.WallType.Name;
                    wallKindText = wall.WallType.Kind.ToString();
                    isCurtainWall = wall.WallType.Kind == WallKind.Curtain;
                }
            }
            catch
            {
            }

            Curve locationCurve;
            string locationCurveType;
            GetLocationCurveInfo(wall, out locationCurve, out locationCurveType);
            // Any curve that is not a Line counts as curved, so arcs and other curve types all
            // report isCurved=yes; a null curve counts as neither line nor curved.
            bool isLine = locationCurve is Line;
            bool isArc = locationCurve is Arc;
            bool isCurved = locationCurve != null && !isLine;

            double curveLength = 0.0;
            double curveRadius = 0.0;
            string curveStart = "null";
            string curveEnd = "null";
            string curveMidPoint = "null";
            if (locationCurve != null)
            {
                // Evaluate with normalized=true reads 0.5 as halfway through the curve's parameter
                // range, which for an arc is halfway around it. If an endpoint or the midpoint
                // throws, all three point strings stay "null" while curveLength may already be
                // set.
                try
                {
                    curveLength = FootToMm(locationCurve.Length);
                    XYZ start = SanitizeXYZ(locationCurve.GetEndPoint(0));
                    XYZ end = SanitizeXYZ(locationCurve.GetEndPoint(1));
                    XYZ mid = SanitizeXYZ(locationCurve.Evaluate(0.5, true));
                    curveStart = FormatPoint(start);
                    curveEnd = FormatPoint(end);
                    curveMidPoint = FormatPoint(mid);
                }
                catch
                {
                }

                // Radius is reported only for arcs; lines and other curves keep 0.
                Arc arc = locationCurve as Arc;
                if (arc != null)
                {
                    try
                    {
                        curveRadius = FootToMm(arc.Radius);
                    }
                    catch
                    {
                        curveRadius = 0.0;
                    }
                }
            }

            string orientationText = "null";
            try
            {
                // Orientation is flattened to Z=0, so the log shows only its plan direction.
                XYZ o = wall.Orientation;
                orientationText = FormatPoint(new XYZ(o.X, o.Y, 0.0));
            }
            catch
            {
            }

            string bboxMin = "null";
            string bboxMax = "null";
            BoundingBoxXYZ bbox = null;
            // The view-specific box is tried first and the model box from get_BoundingBox(null)
            // second; when plan is null, both attempts are the same call.
            try
            {
                bbox = wall.get_BoundingBox(plan);
            }
            catch
            {
                bbox = null;
            }

            if (bbox == null)
            {
                try
                {
                    bbox = wall.get_BoundingBox(null);
                }
                catch
                {
                    bbox = null;
                }
            }

            if (bbox != null)
            {
                bboxMin = FormatPoint(bbox.Min);
                bboxMax = FormatPoint(bbox.Max);
            }

            // n is passed straight through as the clearance argument.
            bool nearStair = IsWallNearAnyStair(doc, plan, wall, n);

            diagnosticLog.AppendLine("category=" + category);
            diagnosticLog.AppendLine("wallTypeName=" + wallTypeName);
            diagnosticLog.AppendLine("wallKind=" + wallKindText);
            diagnosticLog.AppendLine("isCurtainWall=" + (isCurtainWall ? "yes" : "no"));
            diagnosticLog.AppendLine("locationCurveType=" + locationCurveType);
            diagnosticLog.AppendLine("locationCurveIsLine=" + (isLine ? "yes" : "no"));
            diagnosticLog.AppendLine("locationCurveIsArc=" + (isArc ? "yes" : "no"));
            diagnosticLog.AppendLine("curveLengthMm=" + curveLength.ToString());
            diagnosticLog.AppendLine("curveRadiusMm=" + curveRadius.ToString());
            diagnosticLog.AppendLine("curveStartPoint=" + curveStart);
            diagnosticLog.AppendLine("curveEndPoint=" + curveEnd);
            diagnosticLog.AppendLine("curveMidPoint=" + curveMidPoint);
            diagnosticLog.AppendLine("orientation=" + orientationText);
            diagnosticLog.AppendLine("boundingBoxMin=" + bboxMin);
            diagnosticLog.AppendLine("boundingBoxMax=" + bboxMax);
            diagnosticLog.AppendLine("isNearStair=" + (nearStair ? "yes" : "no"));

            int geometryObjectCount = 0;
            int solidCount = 0;
            int planarFaceCount = 0;
            int cylindricalFaceCount = 0;
            int otherFaceCount = 0;
            int verticalPlanarFaceCount = 0;
            string failureReason = "";

            // Any exception in this block replaces failureReason with its message and leaves the
            // counts at whatever they had reached, so low counts can mean the scan stopped early.
            try
            {
                Options options = CreateFacadeDimensionGeometryOptions();
                GeometryElement geomEl = wall.get_Geometry(options);
                if (geomEl == null)
                {
                    failureReason = "no geometry element";
                }
                else
                {
                    // Counts only the non-null top-level objects of the geometry element; unlike
                    // the solid collection below, nested geometry is not walked here.
                    foreach (GeometryObject geomObj in geomEl)
                    {
                        if (geomObj == null)
                        {
                            continue;
                        }
                        geometryObjectCount++;
                    }

                    List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
                    // CollectSolidsRecursive fills the list with each solid paired with a
                    // transform, and a fresh HashSet is passed so each call starts with an empty
                    // set.
                    CollectSolidsRecursive(geomEl, Transform.Identity, solids, new HashSet<long>());
                    solidCount = solids.Count;

                    foreach (Tuple<Solid, Transform> pair in solids)
                    {
                        Solid solid = pair.Item1;
                        // A null transform is treated as identity, so that solid's normals are
                        // used as they are.
                        Transform solidTransform = pair.Item2 ?? Transform.Identity;
                        if (solid == null || solid.Faces == null)
                        {
                            continue;
                        }
                        foreach (Face face in solid.Faces)
                        {
                            if (face == null)
                            {
                                continue;
                            }

                            PlanarFace planarFace = face as PlanarFace;
                            CylindricalFace cylFace = face as CylindricalFace;
                            if (planarFace != null)
                            {
                                planarFaceCount++;
                                XYZ normal = planarFace.FaceNormal;
                                // Normals are mapped through the solid's transform before testing;
                                // if that throws, the untransformed normal is tested instead.
                                try
                                {
                                    normal = solidTransform.OfVector(normal);
                                }
                                catch
                                {
                                }

                                // A planar face counts as vertical when the Z of its normal is at
                                // most 0.3 in magnitude, that is, within about 17 degrees of
                                // horizontal. A side face with normal (0,1,0) passes; a top face
                                // with (0,0,1) does not.
                                if (Math.Abs(normal.Z) <= 0.3)
                                {
                                    verticalPlanarFaceCount++;
                                }
                            }
                            else if (cylFace != null)
                            {
                                cylindricalFaceCount++;
                            }
                            else
                            {
                                otherFaceCount++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                failureReason = ex.Message;
            }

            List<FacadeStationCandidateV5> extracted = new List<FacadeStationCandidateV5>();
            // Stations are extracted only when both a plan and an axis are given; otherwise both
            // counts below stay zero.
            if (plan != null && stationAxis != null)
            {
                extracted = ExtractAutoFacadeStationsV5ForWall(doc, plan, wall, stationAxis);
            }

            int stationCompatibleFaceCount = extracted != null ? extracted.Count : 0;
            // Only candidates that carry a Reference are counted as usable.
            int usableReferenceCount = 0;
            if (extracted != null)
            {
                foreach (FacadeStationCandidateV5 item in extracted)
                {
                    if (item == null || item.Reference == null)
                    {
                        continue;
                    }
                    usableReferenceCount++;
                }
            }

            // Reasons follow a fixed precedence: a geometry exception or missing geometry comes
            // first, then a curved location line, then no usable references. A straight wall with
            // at least one usable reference reports an empty reason.
            if (string.IsNullOrEmpty(failureReason))
            {
                if (isCurved)
                {
                    failureReason = "unsupported curved facade wall";
                }
                else if (usableReferenceCount == 0)
                {
                    failureReason = "zero usable station faces";
                }
            }

            diagnosticLog.AppendLine("geometryObjectCount=" + geometryObjectCount.ToString(CultureInfo.InvariantCulture));
            diagnosticLog.AppendLine("solidCount=" + solidCount.ToString(CultureInfo.InvariantCulture));
            diagnosticLog.AppendLine("planarFaceCount=" + planarFaceCount.ToString(CultureInfo.InvariantCulture));
            diagnosticLog.AppendLine("cylindricalFaceCount=" + cylindricalFaceCount.ToString(CultureInfo.InvariantCulture));
            diagnosticLog.AppendLine("otherFaceCount=" + otherFaceCount.ToString(CultureInfo.InvariantCulture));
            diagnosticLog.AppendLine("verticalPlanarFaceCount=" + verticalPlanarFaceCount.ToString(CultureInfo.InvariantCulture));
            diagnosticLog.AppendLine("stationCompatibleFaceCount=" + stationCompatibleFaceCount.ToString(CultureInfo.InvariantCulture));
            diagnosticLog.AppendLine("usableReferenceCount=" + usableReferenceCount.ToString(CultureInfo.InvariantCulture));
            diagnosticLog.AppendLine("failureReason=" + failureReason);

            diagnosticLog.AppendLine();
            // The status block always reports supportedByV5Auto=no and skippedIntentionally=yes,
            // whatever the inspection found.
            diagnosticLog.AppendLine("CURVED FACADE SUPPORT STATUS");
            diagnosticLog.AppendLine("----------------------------");
            diagnosticLog.AppendLine("side=South");
            diagnosticLog.AppendLine("wallId=" + TraceElementIdA.ToString(CultureInfo.InvariantCulture));
            diagnosticLog.AppendLine("isCurved=" + (isCurved ? "yes" : "no"));
            diagnosticLog.AppendLine("isCurtainWall=" + (isCurtainWall ? "yes" : "no"));
            diagnosticLog.AppendLine("nearStair=" + (nearStair ? "yes" : "no"));
            diagnosticLog.AppendLine("supportedByV5Auto=no");
            diagnosticLog.AppendLine("skippedIntentionally=yes");
            diagnosticLog.AppendLine("southStillSucceeded=" + (southSucceeded ? "yes" : "no"));
        }

        /// <summary>
        /// Returns true when the wall's XY box overlaps any stair's box grown by clearance on every
        /// side. Z extents are ignored, so only overlap in plan matters.
        /// </summary>
        private static bool IsWallNearAnyStair(Document doc, ViewPlan plan, Wall wall, double clearance)
        {
            if (doc == null || wall == null)
            {
                return false;
            }

            // This uses the same view-then-model fallback as the report, and a wall with no box at
            // all counts as not near any stair.
            BoundingBoxXYZ wallBox = null;
            try
            {
                wallBox = wall.get_BoundingBox(plan);
            }
            catch
            {
                wallBox = null;
            }

            if (wallBox == null)
            {
                try
                {
                    wallBox = wall.get_BoundingBox(null);
                }
                catch
                {
                    wallBox = null;
                }
            }

            if (wallBox == null)
            {
                return false;
            }

            XYZ wallMin = SanitizeXYZ(wallBox.Min);
            XYZ wallMax = SanitizeXYZ(wallBox.Max);

            // With a plan, the collector returns only elements visible in that view, so stairs not
            // shown there are not checked; without a plan, every stair in the document is checked.
            FilteredElementCollector stairCollector = plan != null
                ? new FilteredElementCollector(doc, plan.Id)
                : new FilteredElementCollector(doc);
            IEnumerable<Stairs> stairs = stairCollector.OfClass(typeof(Stairs)).Cast<Stairs>();

            foreach (Stairs stair in stairs)
            {
                if (stair == null)
                {
                    continue;
                }

                BoundingBoxXYZ stairBox = null;
                try
                {
                    stairBox = stair.get_BoundingBox(plan);
                }
                catch
                {
                    stairBox = null;
                }

                if (stairBox == null)
                {
                    try
                    {
                        stairBox = stair.get_BoundingBox(null);
                    }
                    catch
                    {
                        stairBox = null;
                    }
                }

                if (stairBox == null)
                {
                    continue;
                }

                XYZ stairMin = SanitizeXYZ(stairBox.Min);
                XYZ stairMax = SanitizeXYZ(stairBox.Max);

                // Two intervals overlap when the larger lower bound does not exceed the smaller
                // upper bound. Example with clearance 3: wall X 0..10 and stair X 12..15, grown to
                // 9..18, give minX 9 and maxX 10, so X overlaps. Y must overlap as well.
                double minX = Math.Max(wallMin.X, stairMin.X - clearance);
                double maxX = Math.Min(wallMax.X, stairMax.X + clearance);
                double minY = Math.Max(wallMin.Y, stairMin.Y - clearance);
                double maxY = Math.Min(wallMax.Y, stairMax.Y + clearance);

                // The first overlapping stair ends the search. Equality counts, so boxes exactly
                // clearance apart are reported as near.
                if (minX <= maxX && minY <= maxY)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sorts by station and keeps only the two extremes; depth plays no part. Stations 0, 5 and
        /// 12 give 0 and 12, and 12 is dropped when it lies within l of the first. Equal stations
        /// keep pool order because OrderBy is stable.
        /// </summary>
        private static List<AutoFacadeStationV5> DeduplicateClosestDepthStationsV5(List<AutoFacadeStationV5> pool)
        {
            if (pool == null || pool.Count == 0)
            {
                return new List<AutoFacadeStationV5>();
            }

            List<AutoFacadeStationV5> sorted = pool.OrderBy(p => p.Station).ToList();
            if (sorted.Count == 1)
            {
                return sorted;
            }

            AutoFacadeStationV5 first = sorted[0];
            AutoFacadeStationV5 last = sorted[sorted.Count - 1];
            List<AutoFacadeStationV5> result = new List<AutoFacadeStationV5> { first };
            if (Math.Abs(last.Station - first.Station) > l)
            {
                result.Add(last);
            }

            return result;
        }

        /// <summary>
        /// Returns true as soon as one test passes, in this order: an endpoint of line within m of
        /// an endpoint of a visible wall; the same test against a side wall other than wall; a
        /// candidate inside the side walls' station span widened by m; the facade midpoint within
        /// 2m of, or beyond, the farthest side-wall midpoint along wallLineDir. As a last resort it
        /// returns true for any candidate at all.
        /// </summary>
        private static bool TryDetectFacadeEndpointsV5(
            Wall wall,
            Line line,
            List<AutoFacadeStationV5> candidates,
            IList<Wall> visibleWalls,
            IList<Wall> sideWalls,
            XYZ stationAxis,
            XYZ wallLineDir)
        {
            // With no line there is nothing to compare, so no endpoint is reported.
            if (line == null)
            {
                return false;
            }

            XYZ p0 = SanitizeXYZ(line.GetEndPoint(0));
            XYZ p1 = SanitizeXYZ(line.GetEndPoint(1));

            // Endpoints are compared in all four pairings, so the direction in which each wall was
            // drawn does not matter.
            if (visibleWalls != null)
            {
                foreach (Wall vw in visibleWalls)
                {
                    Line vl;
                    if (!TryGetWallLine(vw, out vl))
                    {
                        continue;
                    }

                    XYZ vp0 = SanitizeXYZ(vl.GetEndPoint(0));
                    XYZ vp1 = SanitizeXYZ(vl.GetEndPoint(1));

                    if (p0.DistanceTo(vp0) <= m || p0.DistanceTo(vp1) <= m ||
                        p1.DistanceTo(vp0) <= m || p1.DistanceTo(vp1) <= m)
                    {
                        return true;
                    }
                }
            }

            if (sideWalls != null)
            {
                foreach (Wall sw in sideWalls)
                {
                    Line sl;
                    // Null entries and the facade wall itself are skipped before the line is read.
                    if (sw == null || sw.Id == wall.Id)
                    {
                        continue;
                    }

                    if (!TryGetWallLine(sw, out sl))
                    {
                        continue;
                    }

                    XYZ sp0 = SanitizeXYZ(sl.GetEndPoint(0));
                    XYZ sp1 = SanitizeXYZ(sl.GetEndPoint(1));

                    if (p0.DistanceTo(sp0) <= m || p0.DistanceTo(sp1) <= m ||
                        p1.DistanceTo(sp0) <= m || p1.DistanceTo(sp1) <= m)
                    {
                        return true;
                    }
                }
            }

            // The starting values are inverted so that the first projected endpoint sets both
            // bounds. If no side wall yields a line, or all project to one value, the span test is
            // skipped.
            double minProj = double.MaxValue;
            double maxProj = double.MinValue;
            if (sideWalls != null)
            {
                foreach (Wall sw2 in sideWalls)
                {
                    Line sl2;
                    if (!TryGetWallLine(sw2, out sl2))
                    {
                        continue;
                    }

                    // Candidate Station values are compared directly with these projections, so
                    // they must come from the same stationAxis.
                    double proj0 = SanitizeXYZ(sl2.GetEndPoint(0)).DotProduct(stationAxis);
                    double proj1 = SanitizeXYZ(sl2.GetEndPoint(1)).DotProduct(stationAxis);
                    minProj = Math.Min(minProj, Math.Min(proj0, proj1));
                    maxProj = Math.Max(maxProj, Math.Max(proj0, proj1));
                }
            }

            if (maxProj > minProj && candidates != null)
            {
                foreach (AutoFacadeStationV5 c in candidates)
                {
                    // Example: side walls spanning stations 10 to 40 accept any candidate from 10
                    // − m up to 40 + m.
                    if (c.Station >= minProj - m && c.Station <= maxProj + m)
                    {
                        return true;
                    }
                }
            }

            // Each side wall contributes the position of its midpoint along wallLineDir, and the
            // largest value is kept; walls whose line cannot be read leave sideMax unchanged.
            if (sideWalls != null && sideWalls.Count > 0)
            {
                double sideMax = double.MinValue;
                foreach (Wall sw3 in sideWalls)
                {
                    Line sl3;
                    if (!TryGetWallLine(sw3, out sl3))
                    {
                        continue;
                    }
                    XYZ mid = SanitizeXYZ((sl3.GetEndPoint(0) + sl3.GetEndPoint(1)) * 0.5);
                    sideMax = Math.Max(sideMax, mid.DotProduct(wallLineDir));
                }

                double wallMidProj = SanitizeXYZ((p0 + p1) * 0.5).DotProduct(wallLineDir);
                // The facade counts as an endpoint when its own midpoint lies no more than 2m
                // short of the farthest side-wall midpoint along wallLineDir, or beyond it.
                if (sideMax > double.MinValue && wallMidProj >= sideMax - m * 2.0)
                {
                    return true;
                }
            }

            // Any non-empty candidate list is accepted here; only a null or empty list reaches
            // false.
            if (candidates != null)
            {
                return candidates.Count > 0;
            }

            return false;
        }

        /// <summary>
        /// Merges stations in input order and returns them sorted by station; stations itself must
        /// not be null. A candidate whose reference key was already seen is dropped. Otherwise it
        /// merges with the first kept station within l, or else the first within M, and replaces
        /// that station only if it is strictly deeper, so ties keep the earlier one. Matching takes
        /// the first station in list order, not the nearest.
        /// </summary>
        private static List<AutoFacadeStationV5> DeduplicateFacadeStationsV5(Document doc, List<AutoFacadeStationV5> stations)
        {
            List<AutoFacadeStationV5> deduped = new List<AutoFacadeStationV5>();
            HashSet<string> seenRefs = new HashSet<string>();

            foreach (AutoFacadeStationV5 candidate in stations)
            {
                if (candidate == null || candidate.Reference == null)
                {
                    continue;
                }

                // A null or empty key cannot be tracked, so such candidates skip this check. A key
                // counts as seen even when its candidate is later merged away, so any later
                // candidate with that reference is dropped.
                string key = GetReferenceCacheKey(doc, candidate.Reference);
                if (!string.IsNullOrEmpty(key) && !seenRefs.Add(key))
                {
                    continue;
                }

                int existingExactIndex = -1;
                for (int i = 0; i < deduped.Count; i++)
                {
                    if (Math.Abs(deduped[i].Station - candidate.Station) <= l)
                    {
                        existingExactIndex = i;
                        break;
                    }
                }

                if (existingExactIndex >= 0)
                {
                    // Example: a kept station 10.0 at depth 2 is replaced by a candidate at 10.0
                    // with depth 5, while one with depth 1 is discarded. The replacement takes the
                    // old slot, so later candidates are compared with its station.
                    if (candidate.Depth > deduped[existingExactIndex].Depth)
                    {
                        deduped[existingExactIndex] = candidate;
                    }
                    continue;
                }

                int snappedIndex = -1;
                // This second pass uses M, so a candidate farther than l but within M of a kept
                // station still merges instead of being added.
                for (int i = 0; i < deduped.Count; i++)
                {
                    if (Math.Abs(deduped[i].Station - candidate.Station) <= M)
                    {
                        snappedIndex = i;
                        break;
                    }
                }

                if (snappedIndex >= 0)
                {
                    if (candidate.Depth > deduped[snappedIndex].Depth)
                    {
                        deduped[snappedIndex] = candidate;
                    }
                    continue;
                }

                deduped.Add(candidate);
            }

            // Sorting happens only here, so the merging above depends on input order.
            return deduped.OrderBy(s => s.Station).ToList();
        }

        /// <summary>
        /// Fails on a null or empty list, at the first wall with no direction (reported as not
        /// straight), or at the first wall that is not parallel enough; stationAxis then stays
        /// null. On success failureReason stays null.
        /// </summary>
        private static bool AreSideWallsLineBasedV5(
            List<Wall> selectedWalls,
            out XYZ stationAxis,
            out string failureReason)
        {
            stationAxis = null;
            failureReason = null;

            if (selectedWalls == null || selectedWalls.Count == 0)
            {
                failureReason = "No walls selected.";
                return false;
            }

            XYZ refDir = null;
            foreach (Wall wall in selectedWalls)
            {
                XYZ direction;
                if (!TryGetWallDirection(wall, out direction))
                {
                    failureReason = "This version works on straight walls only.";
                    return false;
                }

                // The first wall's direction becomes the station axis. Every other wall must
                // satisfy |dot| >= ParallelDotMin against it, so walls pointing the opposite way
                // still pass.
                if (refDir == null)
                {
                    refDir = direction;
                }
                else
                {
                    if (Math.Abs(direction.DotProduct(refDir)) < ParallelDotMin)
                    {
                        failureReason = "All selected walls must be approximately parallel.";
                        return false;
                    }

                    if (direction.DotProduct(refDir) < 0.0)
                    {
                        direction = direction.Negate();
                    }
                }
            }

            stationAxis = refDir;
            return true;
        }

        /// <summary>
        /// Places the dimension from the facade direction, the picked points p1 and p2, and the
        /// centre of the selected walls, all flattened to Z=0. On failure it sets failureReason and
        /// returns false; some outputs, such as perpendicularDir, may already be filled.
        /// </summary>
        private static bool TryResolveSideDirectionsAndPosition(
            List<Wall> selectedWalls,
            XYZ wallLineDir,
            XYZ p1,
            XYZ p2,
            out XYZ visibleOutwardDir,
            out XYZ dimLineDirectionVector,
            out XYZ offsetDirection,
            out XYZ perpendicularDir,
            out XYZ sideWallCenter,
            out double visibleSideSign,
            out XYZ dimLineLocationPoint,
            out string compassDirection,
            out string failureReason)
        {
            visibleOutwardDir = null;
            dimLineDirectionVector = null;
            offsetDirection = null;
            perpendicularDir = null;
            sideWallCenter = null;
            visibleSideSign = 0.0;
            dimLineLocationPoint = null;
            compassDirection = null;
            failureReason = null;

            if (wallLineDir == null || p1 == null || p2 == null)
            {
                failureReason = "Could not determine side direction.";
                return false;
            }

            // The direction must still have length once flattened, so a vertical or zero vector
            // fails.
            XYZ planeWallLineDir = new XYZ(wallLineDir.X, wallLineDir.Y, 0.0);
            if (planeWallLineDir.GetLength() < 1e-09)
            {
                failureReason = "Could not determine side direction.";
                return false;
            }

            planeWallLineDir = planeWallLineDir.Normalize();
            // Turning the plan direction 90 degrees counterclockwise gives the perpendicular:
            // (1,0,0) becomes (0,1,0).
            perpendicularDir = new XYZ(-planeWallLineDir.Y, planeWallLineDir.X, 0.0);
            if (perpendicularDir.GetLength() < 1e-09)
            {
                failureReason = "Could not determine side direction.";
                return false;
            }

            perpendicularDir = perpendicularDir.Normalize();

            XYZ centerSum = XYZ.Zero;
            int centerCount = 0;
            // Walls without a readable line are skipped; the centre is the plan average of the
            // remaining midpoints.
            foreach (Wall wall in selectedWalls)
            {
                Line sideLine;
                if (!TryGetWallLine(wall, out sideLine))
                {
                    continue;
                }

                XYZ midpoint = (sideLine.GetEndPoint(0) + sideLine.GetEndPoint(1)) * 0.5;
                centerSum += new XYZ(midpoint.X, midpoint.Y, 0.0);
                centerCount++;
            }

            if (centerCount == 0)
            {
                failureReason = "Could not determine side mid-point.";
                return false;
            }

            sideWallCenter = centerSum / centerCount;

            XYZ planeP1 = new XYZ(p1.X, p1.Y, 0.0);
            XYZ planeP2 = new XYZ(p2.X, p2.Y, 0.0);
            // The sign of p1's offset from the side centre along the facade decides which way the
            // dimension line runs. Example: with facade (1,0,0), centre (4,0) and p1 (10,2), the
            // offset is +6, so the line runs along +X and the compass result is East.
            visibleSideSign = (planeP1 - sideWallCenter).DotProduct(planeWallLineDir);
            if (visibleSideSign >= 0.0)
            {
                dimLineDirectionVector = planeWallLineDir;
            }
            else
            {
                dimLineDirectionVector = planeWallLineDir.Negate();
            }

            // p2's offset from p1 across the facade sets both the offset side and its distance.
            // With p1 (10,2) and p2 (10,5) the offset is 3, so the offset direction is +Y. Offsets
            // under 0.1 in absolute value are rejected.
            double dimSideSign = (planeP2 - planeP1).DotProduct(perpendicularDir);
            if (Math.Abs(dimSideSign) < 0.1)
            {
                failureReason = "Second point is too close to the first in the dimension direction.";
                return false;
            }

            if (dimSideSign < 0.0)
            {
                offsetDirection = perpendicularDir.Negate();
            }
            else
            {
                offsetDirection = perpendicularDir;
            }

            visibleOutwardDir = offsetDirection;
            // Only the perpendicular part of p2's offset is used; any shift along the facade is
            // dropped, so in the example the point is (10,5,0).
            dimLineLocationPoint = planeP1 + offsetDirection * Math.Abs(dimSideSign);
            compassDirection = DetermineCompassDirection(dimLineDirectionVector);
            return true;
        }

        /// <summary>
        /// Picks the dominant plan axis, so (0.6, -0.8) gives South. A tie between |X| and |Y| goes
        /// to East or West, and a zero vector gives West.
        /// </summary>
        private static string DetermineCompassDirection(XYZ vector)
        {
            if (vector == null)
            {
                return "Unknown";
            }

            double ax = Math.Abs(vector.X);
            double ay = Math.Abs(vector.Y);
            if (ay > ax)
            {
                return vector.Y > 0.0 ? "North" : "South";
            }

            return vector.X > 0.0 ? "East" : "West";
        }

        /// <summary>
        /// Returns the lowest and highest projection of all wall endpoints onto alongAxis. A
        /// non-null list with no readable line gives 0 for both; a null list returns before that
        /// reset and leaves double.MaxValue and double.MinValue.
        /// </summary>
        private static void ComputeWallStationRange(
            List<Wall> wallSet,
            XYZ alongAxis,
            out double minAlongAxis,
            out double maxAlongAxis)
        {
            minAlongAxis = double.MaxValue;
            maxAlongAxis = double.MinValue;

            if (wallSet == null)
            {
                return;
            }

            foreach (Wall wall in wallSet)
            {
                Line line;
                if (!TryGetWallLine(wall, out line))
                {
                    continue;
                }

                // Example: along (1,0,0), walls from x 2 to 8 and from x 5 to 12 give the range 2
                // to 12, whatever direction each wall was drawn in.
                double alongStart = SanitizeXYZ(line.GetEndPoint(0)).DotProduct(alongAxis);
                double alongEnd = SanitizeXYZ(line.GetEndPoint(1)).DotProduct(alongAxis);
                minAlongAxis = Math.Min(minAlongAxis, Math.Min(alongStart, alongEnd));
                maxAlongAxis = Math.Max(maxAlongAxis, Math.Max(alongStart, alongEnd));
            }

            if (minAlongAxis > maxAlongAxis)
            {
                minAlongAxis = 0.0;
                maxAlongAxis = 0.0;
            }
        }
    }
}
