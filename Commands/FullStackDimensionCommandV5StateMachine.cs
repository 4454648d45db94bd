/*
 * Static helpers of the partial command class for placing facade dimensions on one side of a plan.
 * They work out the side's axes from the selected walls and two picked points, measure wall
 * positions along a station axis as dot products, and filter facade stations by position, stable
 * reference and depth. They also decide whether a wall fragment belongs to a facade chain and test
 * stair proximity with plan bounding boxes. One method writes a diagnostic report on one fixed
 * wall id. Every method is static and only reads the document, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        /// <summary>
        /// Builds the report with defaults first: every Revit query sits in its own try/catch and
        /// leaves its default ("", "null", 0 or false) when it throws, so one failed read never
        /// stops the log. If the id does not resolve to a Wall, only the support-status block is
        /// written, with empty curve, curtain and stair fields, and the method returns early. A
        /// null log or document writes nothing.
        /// </summary>
        public static void LogSouthCurvedWallConfirmationV5(Document doc, ViewPlan plan, XYZ stationAxis, bool southSucceeded, StringBuilder diagnosticLog)
        {
            if (diagnosticLog == null || doc == null)
                return;

            // The id comes from a class constant, so the report always inspects the same single
            // element whatever walls were selected.
            var id = Shared.GalroLiaElementIdCompat.Create(SouthCurvedWallConfirmElementIdV5);
            Element e = null;
            try
            {
                e = doc.GetElement(id);
            }
            catch
            {
                e = null;
            }

            // A non-wall element with this id is treated the same as a missing one.
            Wall wall = e as Wall;

            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("SOUTH CURVED WALL INSPECTION");
            diagnosticLog.AppendLine("----------------------------");
            diagnosticLog.AppendLine("wallId=" + SouthCurvedWallConfirmElementIdV5);
            diagnosticLog.AppendLine("elementExists=" + (wall != null ? "yes" : "no"));

            if (wall == null)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("CURVED FACADE SUPPORT STATUS");
                diagnosticLog.AppendLine("----------------------------");
                diagnosticLog.AppendLine("side=South");
                diagnosticLog.AppendLine("wallId=" + SouthCurvedWallConfirmElementIdV5);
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
                category = e.Category != null ? e.Category.Name : "";
            }
            catch
            {
                category = "";
            }

            string wallTypeName = "";
            string wallKind = "";
            bool isCurtainWall = false;
            try
            {
                if (wall.WallType != null)
                {
                    wallTypeName = wall.WallType.Name;
                    wallKind = wall.WallType.Kind.ToString();
                    isCurtainWall = wall.WallType.Kind == WallKind.Curtain;
                }
            }
            catch
            {
            }

            Curve locationCurve;
            string locationCurveType;
            TryGetWallLocationCurveInfoV5(wall, out locationCurve, out locationCurveType);

            // A null curve counts as neither line nor arc and as not unsupported, so a wall with
            // no readable location curve reports isCurved=no.
            bool locationCurveIsLine = locationCurve is Line;
            bool locationCurveIsArc = locationCurve is Arc;
            bool locationCurveIsUnsupported = locationCurve != null && !locationCurveIsLine;

            double curveLengthMm = 0;
            double curveRadiusMm = 0;
            string curveStartPoint = "null";
            string curveEndPoint = "null";
            string curveMidPoint = "null";

            // Length is converted to millimetres, and the start, end and mid points (at normalized
            // parameter 0.5) go through FlattenV5 before formatting. A failure part-way keeps
            // whatever values were already set.
            if (locationCurve != null)
            {
                try
                {
                    curveLengthMm = FtToMmV5(locationCurve.Length);
                    XYZ start = FlattenV5(locationCurve.GetEndPoint(0));
                    XYZ end = FlattenV5(locationCurve.GetEndPoint(1));
                    XYZ mid = FlattenV5(locationCurve.Evaluate(0.5, true));
                    curveStartPoint = FormatXyzV5(start);
                    curveEndPoint = FormatXyzV5(end);
                    curveMidPoint = FormatXyzV5(mid);
                }
                catch
                {
                }

                // Radius is only meaningful for arcs; any other curve type keeps a radius of 0.
                if (locationCurve is Arc arc)
                {
                    try
                    {
                        curveRadiusMm = FtToMmV5(arc.Radius);
                    }
                    catch
                    {
                        curveRadiusMm = 0;
                    }
                }
            }

            string orientation = "null";
            try
            {
                XYZ ori = wall.Orientation;
                // The wall orientation is reported with its Z component dropped but not
                // renormalized.
                orientation = FormatXyzV5(new XYZ(ori.X, ori.Y, 0));
            }
            catch
            {
            }

            string boundingMin = "null";
            string boundingMax = "null";
            BoundingBoxXYZ bb = null;
            try
            {
                // The view-specific box is tried first, then the model box (null view), and the
                // bounds stay "null" if both fail.
                bb = e.get_BoundingBox(plan);
            }
            catch
            {
                bb = null;
            }

            if (bb == null)
            {
                try
                {
                    bb = e.get_BoundingBox(null);
                }
                catch
                {
                    bb = null;
                }
            }

            if (bb != null)
            {
                boundingMin = FormatXyzV5(bb.Min);
                boundingMax = FormatXyzV5(bb.Max);
            }

            bool isNearStair = IsWallNearStairsInPlanV5(doc, plan, wall, StairProximityTolFtV5);

            diagnosticLog.AppendLine("category=" + category);
            diagnosticLog.AppendLine("wallTypeName=" + wallTypeName);
            diagnosticLog.AppendLine("wallKind=" + wallKind);
            diagnosticLog.AppendLine("isCurtainWall=" + (isCurtainWall ? "yes" : "no"));
            diagnosticLog.AppendLine("locationCurveType=" + locationCurveType);
            diagnosticLog.AppendLine("locationCurveIsLine=" + (locationCurveIsLine ? "yes" : "no"));
            diagnosticLog.AppendLine("locationCurveIsArc=" + (locationCurveIsArc ? "yes" : "no"));
            diagnosticLog.AppendLine("curveLengthMm=" + curveLengthMm);
            diagnosticLog.AppendLine("curveRadiusMm=" + curveRadiusMm);
            diagnosticLog.AppendLine("curveStartPoint=" + curveStartPoint);
            diagnosticLog.AppendLine("curveEndPoint=" + curveEndPoint);
            diagnosticLog.AppendLine("curveMidPoint=" + curveMidPoint);
            diagnosticLog.AppendLine("orientation=" + orientation);
            diagnosticLog.AppendLine("boundingBoxMin=" + boundingMin);
            diagnosticLog.AppendLine("boundingBoxMax=" + boundingMax);
            diagnosticLog.AppendLine("isNearStair=" + (isNearStair ? "yes" : "no"));

            // These counters stay 0 if the geometry read throws, and failureReason then holds the
            // exception message.
            int geometryObjectCount = 0;
            int solidCount = 0;
            int planarFaceCount = 0;
            int cylindricalFaceCount = 0;
            int otherFaceCount = 0;
            int verticalPlanarFaceCount = 0;
            string failureReason = "";

            try
            {
                Options geomOptions = CreateReferenceGeometryOptions();
                GeometryElement geom = e.get_Geometry(geomOptions);
                if (geom == null)
                {
                    failureReason = "no geometry element";
                }
                else
                {
                    // Counts only top-level non-null geometry objects; nested instance geometry is
                    // not expanded here, unlike the solid collection below.
                    foreach (GeometryObject obj in geom)
                    {
                        if (obj == null)
                            continue;
                        geometryObjectCount++;
                    }

                    List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
                    // Solids come back paired with the transform to apply to them, and a null
                    // transform is treated as identity.
                    CollectSolidsRecursiveV5(geom, Transform.Identity, solids, new HashSet<long>());
                    solidCount = solids.Count;

                    foreach (Tuple<Solid, Transform> st in solids)
                    {
                        Solid solid = st.Item1;
                        Transform t = st.Item2 ?? Transform.Identity;
                        if (solid == null || solid.Faces == null)
                            continue;

                        foreach (Face face in solid.Faces)
                        {
                            if (face == null)
                                continue;

                            PlanarFace planarFace = face as PlanarFace;
                            CylindricalFace cylindricalFace = face as CylindricalFace;

                            if (planarFace != null)
                            {
                                planarFaceCount++;
                                // The face normal is moved into the solid's transform before the
                                // vertical test; if the transform fails, the untransformed normal
                                // is used.
                                XYZ n = planarFace.FaceNormal;
                                try
                                {
                                    n = t.OfVector(n);
                                }
                                catch
                                {
                                }

                                // |Z| ≤ 0.3 counts the face as vertical, meaning a unit normal
                                // tilted at most about 17.5° from horizontal. For example, a
                                // normal (0.95, 0, 0.31) is not counted.
                                if (Math.Abs(n.Z) <= 0.3)
                                {
                                    verticalPlanarFaceCount++;
                                }
                            }
                            else if (cylindricalFace != null)
                            {
                                // Any face that is neither planar nor cylindrical is counted in
                                // the "other" bucket.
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

            // Station-compatible faces are only collected when both the plan view and station axis
            // are given; otherwise both face counts report 0.
            List<FaceCandidateV5> candidateFaces = new List<FaceCandidateV5>();
            if (plan != null && stationAxis != null)
            {
                candidateFaces = CollectVerticalStationFacesV5(doc, plan, wall, stationAxis);
            }

            int stationCompatibleFaceCount = candidateFaces != null ? candidateFaces.Count : 0;
            int usableReferenceCount = 0;
            if (candidateFaces != null)
            {
                foreach (var c in candidateFaces)
                {
                    // A candidate counts as usable only if it carries a non-null Reference.
                    if (c != null && c.Reference != null)
                        usableReferenceCount++;
                }
            }

            // Reasons have a fixed precedence: a geometry exception or missing geometry wins, then
            // a non-line location curve, then zero usable references. An empty string means none
            // of these applied.
            if (string.IsNullOrEmpty(failureReason))
            {
                if (locationCurveIsUnsupported)
                    failureReason = "unsupported curved facade wall";
                else if (usableReferenceCount == 0)
                    failureReason = "zero usable station faces";
            }

            diagnosticLog.AppendLine("geometryObjectCount=" + geometryObjectCount);
            diagnosticLog.AppendLine("solidCount=" + solidCount);
            diagnosticLog.AppendLine("planarFaceCount=" + planarFaceCount);
            diagnosticLog.AppendLine("cylindricalFaceCount=" + cylindricalFaceCount);
            diagnosticLog.AppendLine("otherFaceCount=" + otherFaceCount);
            diagnosticLog.AppendLine("verticalPlanarFaceCount=" + verticalPlanarFaceCount);
            diagnosticLog.AppendLine("stationCompatibleFaceCount=" + stationCompatibleFaceCount);
            diagnosticLog.AppendLine("usableReferenceCount=" + usableReferenceCount);
            diagnosticLog.AppendLine("failureReason=" + failureReason);

            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("CURVED FACADE SUPPORT STATUS");
            diagnosticLog.AppendLine("----------------------------");
            diagnosticLog.AppendLine("side=South");
            diagnosticLog.AppendLine("wallId=" + SouthCurvedWallConfirmElementIdV5);
            // isCurved reports any non-line location curve, not only arcs.
            diagnosticLog.AppendLine("isCurved=" + (locationCurveIsUnsupported ? "yes" : "no"));
            diagnosticLog.AppendLine("isCurtainWall=" + (isCurtainWall ? "yes" : "no"));
            diagnosticLog.AppendLine("nearStair=" + (isNearStair ? "yes" : "no"));
            // These two fields are written as constants in both branches, whatever the inspection
            // found.
            diagnosticLog.AppendLine("supportedByV5Auto=no");
            diagnosticLog.AppendLine("skippedIntentionally=yes");
            diagnosticLog.AppendLine("southStillSucceeded=" + (southSucceeded ? "yes" : "no"));
        }

        /// <summary>
        /// Returns true when the wall's plan rectangle overlaps the rectangle of any stair grown by
        /// tolFt on every side. Only the stair box is grown; the wall box keeps its size. With no
        /// readable wall box, no document or no wall, the result is false.
        /// </summary>
        private static bool IsWallNearStairsInPlanV5(Document doc, ViewPlan plan, Wall wall, double tolFt)
        {
            if (doc == null || wall == null)
                return false;

            BoundingBoxXYZ wbb = null;
            try
            {
                wbb = wall.get_BoundingBox(plan);
            }
            catch
            {
                wbb = null;
            }

            if (wbb == null)
            {
                try
                {
                    wbb = wall.get_BoundingBox(null);
                }
                catch
                {
                    wbb = null;
                }
            }

            if (wbb == null)
                return false;

            XYZ wMin = FlattenV5(wbb.Min);
            XYZ wMax = FlattenV5(wbb.Max);

            // With a plan view, the collector is scoped to that view's id; otherwise every Stairs
            // element in the document is checked.
            var stairs = (plan != null ? new FilteredElementCollector(doc, plan.Id) : new FilteredElementCollector(doc))
                .OfClass(typeof(Autodesk.Revit.DB.Architecture.Stairs))
                .Cast<Autodesk.Revit.DB.Architecture.Stairs>();

            foreach (var st in stairs)
            {
                if (st == null)
                    continue;

                BoundingBoxXYZ sbb = null;
                try
                {
                    // As with the wall, the view box is tried before the model box, and a stair
                    // with neither is skipped.
                    sbb = st.get_BoundingBox(plan);
                }
                catch
                {
                    sbb = null;
                }

                if (sbb == null)
                {
                    try
                    {
                        sbb = st.get_BoundingBox(null);
                    }
                    catch
                    {
                        sbb = null;
                    }
                }

                if (sbb == null)
                    continue;

                XYZ sMin = FlattenV5(sbb.Min);
                XYZ sMax = FlattenV5(sbb.Max);

                // These are the intersection bounds of the wall box and the grown stair box.
                // Example: wall X in [0,10], stair X in [10.5,12], tol 1 gives ix0 = max(0, 9.5) =
                // 9.5 and ix1 = min(10, 13) = 10. Since 9.5 ≤ 10 the X ranges overlap, and a Y
                // overlap would return true.
                double ix0 = Math.Max(wMin.X, sMin.X - tolFt);
                double ix1 = Math.Min(wMax.X, sMax.X + tolFt);
                double iy0 = Math.Max(wMin.Y, sMin.Y - tolFt);
                double iy1 = Math.Min(wMax.Y, sMax.Y + tolFt);

                // The ≤ comparisons make boxes that only touch count as near.
                if (ix0 <= ix1 && iy0 <= iy1)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps at most two stations: the lowest and the highest along the axis. Example: stations
        /// 2, 5, 9 return 2 and 9; 5 is dropped. The last is added only if it lies more than
        /// FacadeStationDedupTolFt from the first. An empty or null input gives a new empty list,
        /// and one station is returned as it is.
        /// </summary>
        private static List<AutoFacadeStationV5> SelectWallStationFacesV5(List<AutoFacadeStationV5> wallStations)
        {
            if (wallStations == null || wallStations.Count == 0)
                return new List<AutoFacadeStationV5>();

            List<AutoFacadeStationV5> ordered = wallStations
                .OrderBy(x => x.Station)
                .ToList();

            if (ordered.Count == 1)
                return ordered;

            AutoFacadeStationV5 first = ordered[0];
            AutoFacadeStationV5 last = ordered[ordered.Count - 1];

            List<AutoFacadeStationV5> result = new List<AutoFacadeStationV5>
    {
        first
    };

            if (Math.Abs(last.Station - first.Station) > FacadeStationDedupTolFt)
            {
                result.Add(last);
            }

            return result;
        }

        /// <summary>
        /// Tests run in order, and the first that passes returns true. An endpoint of the
        /// fragment's line is within FacadeConnectivityTolFt of an opening wall's endpoint; then of
        /// another chain wall's endpoint; then any station falls inside the chain's station span
        /// widened by the tolerance. Next, the fragment's midpoint reaches at least as far outward
        /// as the outermost chain midpoint less twice the tolerance. Last, any station exists at
        /// all. Only a null wallLine, or none of these, gives false.
        /// </summary>
        private static bool IsFragmentConnectedToFacadeV5(
    Wall wall,
    Line wallLine,
    List<AutoFacadeStationV5> wallStations,
    IList<Wall> openingWalls,
    IList<Wall> chainWalls,
    XYZ stationAxis,
    XYZ outwardDirection)
        {
            if (wallLine == null)
                return false;

            // Endpoints go through FlattenV5 so the distance checks compare plan positions.
            XYZ fragStart = FlattenV5(wallLine.GetEndPoint(0));
            XYZ fragEnd = FlattenV5(wallLine.GetEndPoint(1));

            if (openingWalls != null)
            {
                foreach (Wall ow in openingWalls)
                {
                    Line line;
                    // Opening walls whose location line cannot be read as a line are skipped, not
                    // treated as failures.
                    if (!TryGetWallLocationLineV5(ow, out line))
                        continue;

                    XYZ a = FlattenV5(line.GetEndPoint(0));
                    XYZ b = FlattenV5(line.GetEndPoint(1));

                    if (fragStart.DistanceTo(a) <= FacadeConnectivityTolFt ||
                        fragStart.DistanceTo(b) <= FacadeConnectivityTolFt ||
                        fragEnd.DistanceTo(a) <= FacadeConnectivityTolFt ||
                        fragEnd.DistanceTo(b) <= FacadeConnectivityTolFt)
                    {
                        return true;
                    }
                }
            }

            if (chainWalls != null)
            {
                foreach (Wall other in chainWalls)
                {
                    if (other == null)
                        continue;
                    // The fragment's own wall is skipped by id here, so it cannot match its own
                    // endpoints.
                    if (other.Id == wall.Id)
                        continue;

                    Line otherLine;
                    if (!TryGetWallLocationLineV5(other, out otherLine))
                        continue;

                    XYZ a = FlattenV5(otherLine.GetEndPoint(0));
                    XYZ b = FlattenV5(otherLine.GetEndPoint(1));

                    if (fragStart.DistanceTo(a) <= FacadeConnectivityTolFt ||
                        fragStart.DistanceTo(b) <= FacadeConnectivityTolFt ||
                        fragEnd.DistanceTo(a) <= FacadeConnectivityTolFt ||
                        fragEnd.DistanceTo(b) <= FacadeConnectivityTolFt)
                    {
                        return true;
                    }
                }
            }

            // The station span covers every chain wall with a readable line, including the
            // fragment's own wall, because this loop does not skip it.
            double fragMin = double.MaxValue;
            double fragMax = double.MinValue;

            if (chainWalls != null)
            {
                foreach (Wall other in chainWalls)
                {
                    Line otherLine;
                    if (!TryGetWallLocationLineV5(other, out otherLine))
                        continue;

                    XYZ a = FlattenV5(otherLine.GetEndPoint(0));
                    XYZ b = FlattenV5(otherLine.GetEndPoint(1));

                    double sA = a.DotProduct(stationAxis);
                    double sB = b.DotProduct(stationAxis);

                    fragMin = Math.Min(fragMin, Math.Min(sA, sB));
                    fragMax = Math.Max(fragMax, Math.Max(sA, sB));
                }
            }

            // The strict > needs a span of non-zero length; if no chain wall had a line, the
            // sentinels leave fragMax below fragMin and this test is skipped.
            if (fragMax > fragMin && wallStations != null)
            {
                foreach (var s in wallStations)
                {
                    if (s.Station >= fragMin - FacadeConnectivityTolFt &&
                        s.Station <= fragMax + FacadeConnectivityTolFt)
                    {
                        return true;
                    }
                }
            }

            if (chainWalls != null && chainWalls.Count > 0)
            {
                double chainMaxOutward = double.MinValue;

                foreach (Wall other in chainWalls)
                {
                    Line otherLine;
                    if (!TryGetWallLocationLineV5(other, out otherLine))
                        continue;

                    // Each chain wall is represented by the midpoint of its location line,
                    // measured along the outward direction; the largest value marks the outermost
                    // wall.
                    XYZ mid = FlattenV5(
                        (otherLine.GetEndPoint(0) + otherLine.GetEndPoint(1)) * 0.5);
                    chainMaxOutward = Math.Max(chainMaxOutward, mid.DotProduct(outwardDirection));
                }

                XYZ midFrag = FlattenV5((fragStart + fragEnd) * 0.5);
                double fragOutward = midFrag.DotProduct(outwardDirection);

                // The sentinel check makes sure at least one chain line was read before the
                // outward comparison is trusted.
                if (chainMaxOutward > double.MinValue &&
                    fragOutward >= chainMaxOutward - FacadeConnectivityTolFt * 2.0)
                {
                    return true;
                }
            }

            if (wallStations != null && wallStations.Count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Walks the stations in their incoming order and keeps one per cluster. A station whose
        /// stable reference string was already seen is dropped, though an empty string skips this
        /// check. Otherwise it joins the first picked station within FacadeStationDedupTolFt, or
        /// failing that within FacadeJunctionDupTolFt. It takes that slot only if its Depth is
        /// strictly greater, and a station matching neither starts a new cluster. The result is
        /// re-sorted by Station.
        /// </summary>
        private static List<AutoFacadeStationV5> DeduplicateAndPreferOutwardStationsV5(Document doc, List<AutoFacadeStationV5> ordered)
        {
            List<AutoFacadeStationV5> picked = new List<AutoFacadeStationV5>();
            HashSet<string> stableSeen = new HashSet<string>();

            foreach (AutoFacadeStationV5 item in ordered)
            {
                if (item == null || item.Reference == null)
                    continue;

                string stable = StableRefV5(doc, item.Reference);
                if (!string.IsNullOrEmpty(stable) && !stableSeen.Add(stable))
                    continue;

                // Matches the first picked station within tolerance, not the nearest, so which
                // cluster an item joins depends on pick order.
                int clusterIndex = -1;
                for (int i = 0; i < picked.Count; i++)
                {
                    if (Math.Abs(picked[i].Station - item.Station) <= FacadeStationDedupTolFt)
                    {
                        clusterIndex = i;
                        break;
                    }
                }

                if (clusterIndex >= 0)
                {
                    // On equal Depth, the station already picked stays.
                    if (item.Depth > picked[clusterIndex].Depth)
                        picked[clusterIndex] = item;
                    continue;
                }

                int mergeIndex = -1;
                for (int i = 0; i < picked.Count; i++)
                {
                    if (Math.Abs(picked[i].Station - item.Station) <= FacadeJunctionDupTolFt)
                    {
                        mergeIndex = i;
                        break;
                    }
                }

                if (mergeIndex >= 0)
                {
                    if (item.Depth > picked[mergeIndex].Depth)
                        picked[mergeIndex] = item;
                    continue;
                }

                picked.Add(item);
            }

            return picked.OrderBy(x => x.Station).ToList();
        }

        /// <summary>
        /// Succeeds only if every wall yields a plan direction and each later wall is within
        /// ParallelDotMin of the first, by absolute dot product, so walls drawn in opposite
        /// directions still pass. The returned direction is the first wall's. Any wall whose
        /// direction cannot be read fails the whole call with the straight-walls message.
        /// </summary>
        private static bool TryGetCommonSideDirectionV5(List<Wall> walls, out XYZ sideDirection, out string failureReason)
        {
            sideDirection = null;
            failureReason = null;

            if (walls == null || walls.Count == 0)
            {
                failureReason = "No walls selected.";
                return false;
            }

            XYZ primary = null;

            foreach (Wall wall in walls)
            {
                XYZ wallDir;
                if (!TryGetWallPlanDirectionV5(wall, out wallDir))
                {
                    failureReason = "This version works on straight walls only.";
                    return false;
                }

                if (primary == null)
                {
                    primary = wallDir;
                    continue;
                }

                double dot = Math.Abs(wallDir.DotProduct(primary));
                if (dot < ParallelDotMin)
                {
                    failureReason = "All selected walls must be approximately parallel.";
                    return false;
                }

                if (wallDir.DotProduct(primary) < 0)
                {
                    wallDir = -wallDir;
                }
            }

            sideDirection = primary;
            return true;
        }

        /// <summary>
        /// Derives the side's axes from the common wall direction and two picked points, all
        /// flattened to Z = 0. Outward is ±g, with the sign set by which side of the walls' average
        /// midpoint the first point lies. The dimension direction is g turned 90° anticlockwise,
        /// with its sign set by where the second point lies relative to the first. Example: g =
        /// (1,0,0), average midpoint (0,0), p1 = (5,2), p2 = (5,10). Then outwardDot = 5, so
        /// outward is (1,0,0). aDot = 8, so the dimension direction is (0,1,0), correctedPoint2 =
        /// (5,10) and the side is East.
        /// </summary>
        private static bool TryResolveGuidedSideAxesV5(
    List<Wall> selectedWalls,
    XYZ globalWallDirection,
    XYZ roughPoint1,
    XYZ roughPoint2,
    out XYZ stationAxis,
    out XYZ outwardDirection,
    out XYZ dimensionDirection,
    out XYZ candidateDimensionDirection,
    out XYZ averageWallMidpoint,
    out double outwardDot,
    out XYZ correctedPoint2,
    out string selectedSideCardinal,
    out string failureReason)
        {
            stationAxis = null;
            outwardDirection = null;
            dimensionDirection = null;
            candidateDimensionDirection = null;
            averageWallMidpoint = null;
            outwardDot = 0;
            correctedPoint2 = null;
            selectedSideCardinal = null;
            failureReason = null;

            if (globalWallDirection == null || roughPoint1 == null || roughPoint2 == null)
            {
                failureReason = "Could not determine side direction.";
                return false;
            }

            XYZ g = new XYZ(globalWallDirection.X, globalWallDirection.Y, 0);
            if (g.GetLength() < 1e-9)
            {
                failureReason = "Could not determine side direction.";
                return false;
            }

            g = g.Normalize();

            // The perpendicular of a unit plan vector is itself unit length, so this check only
            // guards unexpected input.
            candidateDimensionDirection = new XYZ(-g.Y, g.X, 0);
            if (candidateDimensionDirection.GetLength() < 1e-9)
            {
                failureReason = "Could not determine side direction.";
                return false;
            }

            candidateDimensionDirection = candidateDimensionDirection.Normalize();

            XYZ sum = XYZ.Zero;
            int count = 0;

            // Walls without a readable location line are left out of the average; if none remain,
            // the call fails.
            foreach (Wall wall in selectedWalls)
            {
                Line line;
                if (!TryGetWallLocationLineV5(wall, out line))
                    continue;

                XYZ mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
                sum += new XYZ(mid.X, mid.Y, 0);
                count++;
            }

            if (count == 0)
            {
                failureReason = "Could not determine side mid-point.";
                return false;
            }

            averageWallMidpoint = sum / count;

            XYZ p1 = new XYZ(roughPoint1.X, roughPoint1.Y, 0);
            XYZ p2 = new XYZ(roughPoint2.X, roughPoint2.Y, 0);

            outwardDot = (p1 - averageWallMidpoint).DotProduct(g);

            // A first point exactly level with the average midpoint (dot 0) counts as outward
            // along +g.
            if (outwardDot >= 0)
            {
                outwardDirection = g;
            }
            else
            {
                outwardDirection = -g;
            }

            // The second point's offset is measured only along the dimension direction. An offset
            // below 0.1 internal units (feet) is rejected as too short to fix a direction.
            double aDot = (p2 - p1).DotProduct(candidateDimensionDirection);
            if (Math.Abs(aDot) < 0.1)
            {
                failureReason = "Second point is too close to the first in the dimension direction.";
                return false;
            }

            if (aDot < 0)
            {
                dimensionDirection = -candidateDimensionDirection;
            }
            else
            {
                dimensionDirection = candidateDimensionDirection;
            }

            stationAxis = dimensionDirection;

            // The second point is rebuilt on the dimension line through the first point, which
            // drops its sideways offset. Example: p1 = (5,2), p2 = (7,-3) with candidate (0,1,0)
            // gives aDot = -5, direction (0,-1,0) and correctedPoint2 = (5,-3).
            correctedPoint2 = p1 + dimensionDirection * Math.Abs(aDot);
            selectedSideCardinal = InterpretCardinalFromOutwardV5(outwardDirection);

            return true;
        }

        /// <summary>
        /// Names the side from the dominant plan component of the outward vector. Example: (0.6,
        /// -0.8) gives South. When |X| equals |Y| the X sign decides, so (0,0,0) gives West, and
        /// only a null vector gives "Unknown".
        /// </summary>
        private static string InterpretCardinalFromOutwardV5(XYZ outwardDirection)
        {
            if (outwardDirection == null)
                return "Unknown";

            double ax = Math.Abs(outwardDirection.X);
            double ay = Math.Abs(outwardDirection.Y);

            if (ay > ax)
            {
                return outwardDirection.Y > 0 ? "North" : "South";
            }

            return outwardDirection.X > 0 ? "East" : "West";
        }

        /// <summary>
        /// The range is the minimum and maximum of all wall endpoints projected on the station
        /// axis. Example: lines from (0,0) to (4,0) and (6,0) to (9,0) on axis (1,0,0) give 0 to 9.
        /// A null list, or walls with no readable lines (the sentinels are left crossed), give 0 to
        /// 0.
        /// </summary>
        private static void GetSelectedSideStationRangeV5(List<Wall> walls, XYZ stationAxis, out double sideStart, out double sideEnd)
        {
            sideStart = double.MaxValue;
            sideEnd = double.MinValue;

            if (walls == null)
            {
                sideStart = 0;
                sideEnd = 0;
                return;
            }

            foreach (Wall wall in walls)
            {
                Line line;
                if (!TryGetWallLocationLineV5(wall, out line))
                    continue;

                XYZ p0 = FlattenV5(line.GetEndPoint(0));
                XYZ p1 = FlattenV5(line.GetEndPoint(1));

                double s0 = p0.DotProduct(stationAxis);
                double s1 = p1.DotProduct(stationAxis);

                sideStart = Math.Min(sideStart, Math.Min(s0, s1));
                sideEnd = Math.Max(sideEnd, Math.Max(s0, s1));
            }

            if (sideStart > sideEnd)
            {
                sideStart = 0;
                sideEnd = 0;
            }
        }
    }
}
