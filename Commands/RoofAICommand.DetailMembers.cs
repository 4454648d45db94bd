/*
 * Draws 2D roof and truss detailing in a section or elevation view, and measures the bearing walls
 * beneath it. Bearing walls are found near picked points, and the inner faces facing the span are
 * measured along the view's right direction. Members become thick rectangles flattened onto the
 * view plane, covered with a masking solid-white filled region, and outlined with detail curves.
 * ProjectPointToViewPlane is used throughout, so every point is flattened before any element is
 * created. The partial class's counters _detailLinesCreated, _filledRegionsCreated and
 * _filledRegionsFailed, and the list _filledRegionFailureMessages, record each creation and
 * failure. The element-creating calls change the document, so callers must run them inside an open
 * Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Services;


namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>
        /// Finds walls at each bearing pick (within MaxWallSearchDistanceMm) and uses the
        /// inner face along the view's right direction; pick the inner face closer to the span midpoint.
        /// </summary>
        private bool TryGetBearingInnerClearSpanU(
            Document doc,
            View view,
            XYZ leftPick,
            XYZ rightPick,
            double spanMidU,
            out double uBearingLo,
            out double uBearingHi)
        {
            // Out values must be set before any early return; zeros go with a false result.
            uBearingLo = uBearingHi = 0;
            Wall wL = TryFindNearestWall(doc, view, leftPick, MmToFeet(MaxWallSearchDistanceMm));
            Wall wR = TryFindNearestWall(doc, view, rightPick, MmToFeet(MaxWallSearchDistanceMm));
            if (wL == null || wR == null)
            {
                return false;
            }

            if (!TryGetInnerFaceUFromWall(view, wL, leftPick, spanMidU, out double loFace) ||
                !TryGetInnerFaceUFromWall(view, wR, rightPick, spanMidU, out double hiFace))
            {
                return false;
            }

            // Min/Max makes the result independent of which pick is the left one; loFace 12.0 and
            // hiFace 3.0 give uBearingLo 3.0 and uBearingHi 12.0.
            uBearingLo = Math.Min(loFace, hiFace);
            uBearingHi = Math.Max(loFace, hiFace);
            // Rejects coincident faces and any span no wider than MmToFeet(1.0), so callers never
            // get an empty or inverted clear span.
            if (uBearingHi <= uBearingLo + MmToFeet(1.0))
            {
                return false;
            }

            return true;
        }

        private Wall TryFindNearestWall(Document doc, View view, XYZ pick, double maxDist)
        {
            Wall best = null;
            // Starting at maxDist means only walls strictly closer than the limit qualify, and
            // null is returned when none does.
            double bestD = maxDist;
            var wallCollector = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>();
            // Use view's plane for 2D projection instead of XY plane (critical for elevation views)
            XYZ pickProjected = ProjectPointToViewPlane(view, pick);
            foreach (var wall in wallCollector)
            {
                // Walls without a curve location have no centerline to measure against and are
                // ignored.
                if (!(wall.Location is LocationCurve lc) || lc.Curve == null)
                {
                    continue;
                }

                // Distance is measured from the pick flattened onto the view plane to the wall's
                // location curve; because of the strict less-than, the first wall found wins a
                // tie.
                IntersectionResult ir = lc.Curve.Project(pickProjected);
                if (ir != null && ir.Distance < bestD)
                {
                    bestD = ir.Distance;
                    best = wall;
                }
            }

            return best;
        }

        /// <summary>
        /// Computes u, the coordinate along the view's right direction measured from the view
        /// origin, for the wall face nearer the span midpoint. It takes the centerline point
        /// closest to the pick, offsets it by half the wall width both ways along wall.Orientation,
        /// flattens both points and measures them. Example: a centerline point at u 10, a width of
        /// 0.8 and an orientation along the right direction give faces at 9.6 and 10.4; with
        /// spanMidU 15 the result is 10.4.
        /// </summary>
        private bool TryGetInnerFaceUFromWall(View view, Wall wall, XYZ pick, double spanMidU, out double innerU)
        {
            innerU = 0;
            if (wall == null)
            {
                return false;
            }

            // Only straight walls are handled; curved location curves make the method return
            // false.
            if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line wallLine))
            {
                return false;
            }

            XYZ p = view.Origin;
            XYZ right = view.RightDirection.Normalize();
            // Use view's plane for 2D projection instead of XY plane (critical for elevation views)
            XYZ pickProjected = ProjectPointToViewPlane(view, pick);
            IntersectionResult proj = wallLine.Project(pickProjected);
            // If projection yields nothing, the centerline's midpoint stands in as the measuring
            // point.
            XYZ mid = proj != null ? proj.XYZPoint : (wallLine.GetEndPoint(0) + wallLine.GetEndPoint(1)) * 0.5;

            XYZ wallDir = wall.Orientation;
            // A zero-length orientation cannot be normalized and would put both faces at the same
            // point.
            if (wallDir.GetLength() < 1e-9)
            {
                return false;
            }

            wallDir = wallDir.Normalize();
            double half = wall.Width * 0.5;
            XYZ w0 = mid - wallDir * half;
            XYZ w1 = mid + wallDir * half;
            double u0 = (ProjectPointToViewPlane(view, w0) - p).DotProduct(right);
            double u1 = (ProjectPointToViewPlane(view, w1) - p).DotProduct(right);
            // On an exact tie the face on the negative orientation side (u0) is chosen.
            innerU = Math.Abs(u0 - spanMidU) <= Math.Abs(u1 - spanMidU) ? u0 : u1;
            return true;
        }

        /// <summary>
        /// Section/elevation: truss verticals/webs — filled region + black detail lines brought to front.
        /// </summary>
        private void CreateSideViewVerticalTrussMember(Document doc, View view, XYZ p1, XYZ p2, double halfThickness)
        {
            // The rectangle is flattened a second time, and null at either stage means the member
            // is too short or degenerate, so nothing is drawn.
            var loop = BuildMemberRectangleLoop(view, p1, p2, halfThickness);
            if (loop == null)
            {
                return;
            }

            CurveLoop flat = ProjectCurveLoopOntoViewPlane(view, loop);
            if (flat == null || !flat.HasPlane())
            {
                return;
            }

            // The fill is created and brought to front first; each edge line is then brought to
            // front after it, so the black outline ends up above the masking fill.
            ApplySolidWhiteTimberFill(doc, view, flat, true, true);

            foreach (Curve c in flat)
            {
                if (!(c is Line edgeLine))
                {
                    continue;
                }

                XYZ a = ProjectPointToViewPlane(view, edgeLine.GetEndPoint(0));
                XYZ b = ProjectPointToViewPlane(view, edgeLine.GetEndPoint(1));
                // Edges shorter than 0.0001 are skipped because Line.CreateBound cannot build a
                // near-zero-length line.
                if (a.DistanceTo(b) < 0.0001)
                {
                    continue;
                }

                DetailCurve dc = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                _detailLinesCreated++;
                OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                // Projection and cut colours are both set to black so the outline stays black
                // whichever applies in the view.
                ogs.SetProjectionLineColor(new Color(0, 0, 0));
                ogs.SetCutLineColor(new Color(0, 0, 0));
                view.SetElementOverrides(dc.Id, ogs);
                DetailElementOrderUtils.BringToFront(doc, view, dc.Id);
            }
        }

        /// <summary>
        /// Section/elevation: white fill + black rectangle outline for diagonals and other thick truss members.
        /// </summary>
        private void CreateSideViewOpaqueMember(Document doc, View view, XYZ p1, XYZ p2, double halfThickness)
        {
            // Same fill as the vertical member, but its outline lines are not explicitly brought
            // to front.
            var loop = BuildMemberRectangleLoop(view, p1, p2, halfThickness);
            if (loop == null)
            {
                return;
            }

            CurveLoop flat = ProjectCurveLoopOntoViewPlane(view, loop);
            if (flat == null || !flat.HasPlane())
            {
                return;
            }

            ApplySolidWhiteTimberFill(doc, view, flat, true, true);
            DrawBlackRectangleOutlineFromLoop(doc, view, flat);
        }

        /// <summary>
        /// Draws each straight edge of the loop as a black detail curve; non-line curves and
        /// near-zero edges are skipped, and no draw order is changed.
        /// </summary>
        private void DrawBlackRectangleOutlineFromLoop(Document doc, View view, CurveLoop loop)
        {
            foreach (Curve c in loop)
            {
                if (!(c is Line edgeLine))
                {
                    continue;
                }

                XYZ a = ProjectPointToViewPlane(view, edgeLine.GetEndPoint(0));
                XYZ b = ProjectPointToViewPlane(view, edgeLine.GetEndPoint(1));
                if (a.DistanceTo(b) < 0.0001)
                {
                    continue;
                }

                DetailCurve dc = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                _detailLinesCreated++;
                OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(new Color(0, 0, 0));
                ogs.SetCutLineColor(new Color(0, 0, 0));
                view.SetElementOverrides(dc.Id, ogs);
            }
        }

        /// <summary>
        /// The candidate is flattened before comparison, and it is added only if no stored point
        /// lies within tol, inclusive. This keeps the list free of near-duplicates at the cost of a
        /// linear scan per call.
        /// </summary>
        private void AddUniquePointOnViewPlane(View view, List<XYZ> points, XYZ candidate, double tol)
        {
            XYZ p = ProjectPointToViewPlane(view, candidate);
            foreach (XYZ qExisting in points)
            {
                if (qExisting.DistanceTo(p) <= tol)
                {
                    return;
                }
            }

            points.Add(p);
        }

        /// <summary>
        /// Returns the same list object for null or empty input; otherwise it returns a new list.
        /// The scan is greedy and keeps the first point of each cluster. With tol 1, points at 0,
        /// 0.6 and 1.2 give 0 and 1.2, because 0.6 is near 0 and 1.2 is compared only with the kept
        /// point 0.
        /// </summary>
        private List<XYZ> CollapseDuplicatePoints(List<XYZ> points, double tol)
        {
            if (points == null || points.Count == 0)
            {
                return points;
            }
            List<XYZ> unique = new List<XYZ>();
            foreach (XYZ p in points)
            {
                bool duplicate = false;
                foreach (XYZ q in unique)
                {
                    if (q.DistanceTo(p) <= tol)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                {
                    unique.Add(p);
                }
            }
            return unique;
        }

        private void DrawBackPurlinSegment(
            Document doc,
            View view,
            XYZ origin,
            XYZ axis,
            XYZ up,
            double y,
            double s0,
            double s1)
        {
            // Empty or reversed ranges draw nothing.
            if (s1 <= s0)
            {
                return;
            }
            double denom = origin.DotProduct(up);
            XYZ p1 = origin + axis * s0 + up * (y - denom);
            XYZ p2 = origin + axis * s1 + up * (y - denom);
            CreateBackPurlinLine(doc, view, p1, p2);
        }

        /// <summary>
        /// Gives the span of the roof's bounding box along axis, measured from origin, by
        /// projecting all eight box corners onto the normalized axis.
        /// </summary>
        private void GetRoofHorizontalExtentsAlong(
            Document doc,
            View view,
            Element roof,
            XYZ origin,
            XYZ axis,
            out double minS,
            out double maxS)
        {
            minS = 0;
            // Default result: 0 to the length of axis as passed in, returned when there is no roof
            // or a zero-length axis.
            maxS = origin.DistanceTo(origin + axis);
            if (roof == null || axis == null || axis.GetLength() < 1e-9)
            {
                return;
            }
            axis = axis.Normalize();
            // The view-specific box is tried first, then the model box.
            BoundingBoxXYZ bb = roof.get_BoundingBox(view);
            if (bb == null || !bb.Enabled)
            {
                bb = roof.get_BoundingBox(null);
            }
            if (bb == null || !bb.Enabled)
            {
                // Here axis is already normalized, so maxS becomes 1.
                maxS = origin.DistanceTo(origin + axis);
                return;
            }
            // Sentinel extremes that every corner projection replaces.
            minS = double.MaxValue;
            maxS = double.MinValue;
            double[] xs = { bb.Min.X, bb.Max.X };
            double[] ys = { bb.Min.Y, bb.Max.Y };
            double[] zs = { bb.Min.Z, bb.Max.Z };
            for (int xi = 0; xi < 2; xi++)
            {
                for (int yi = 0; yi < 2; yi++)
                {
                    for (int zi = 0; zi < 2; zi++)
                    {
                        XYZ p = new XYZ(xs[xi], ys[yi], zs[zi]);
                        double s = (p - origin).DotProduct(axis);
                        if (s < minS) minS = s;
                        if (s > maxS) maxS = s;
                    }
                }
            }

            // If all corners project to one value, for example a box with no extent along axis,
            // the range falls back to 0 to MmToFeet(1000.0).
            if (minS >= maxS)
            {
                minS = 0;
                maxS = MmToFeet(1000.0);
            }
        }

        /// <summary>
        /// Lazily yields solids with volume above 1e-9 and recurses into nested GeometryInstance
        /// geometry. Empty solids and all other geometry types (curves, meshes, points) are
        /// ignored.
        /// </summary>
        private IEnumerable<Solid> EnumerateSolidsRecursive(GeometryElement ge)
        {
            foreach (GeometryObject go in ge)
            {
                if (go is Solid s && s.Volume > 1e-9)
                {
                    yield return s;
                }
                else if (go is GeometryInstance gi)
                {
                    GeometryElement inst = gi.GetInstanceGeometry();
                    if (inst == null)
                    {
                        continue;
                    }
                    foreach (Solid sinner in EnumerateSolidsRecursive(inst))
                    {
                        yield return sinner;
                    }
                }
            }
        }

        /// <summary>
        /// Returns half the width of the wall whose location curve is nearest to point, within
        /// MmToFeet(MaxWallSearchDistanceMm) inclusive; unlike TryFindNearestWall, point is not
        /// flattened onto the view plane. Returns fallback when no wall qualifies. A nearest wall
        /// with non-positive width still updates bestDist but leaves result at the fallback or at
        /// the previous candidate's half-width.
        /// </summary>
        private double GetNearestWallHalfThickness(Document doc, View view, XYZ point, double fallback)
        {
            double bestDist = double.MaxValue;
            double result = fallback;
            double maxDist = MmToFeet(MaxWallSearchDistanceMm);
            var wallCollector = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>();
            foreach (var wall in wallCollector)
            {
                if (!(wall.Location is LocationCurve lc) || lc.Curve == null)
                {
                    continue;
                }

                IntersectionResult ir = lc.Curve.Project(point);
                if (ir == null || ir.Distance > maxDist)
                {
                    continue;
                }

                if (ir.Distance < bestDist)
                {
                    bestDist = ir.Distance;
                    double half = wall.Width * 0.5;
                    if (half > 0)
                    {
                        result = half;
                    }
                }
            }

            return result;
        }

        private void CreateBackPurlinLine(Document doc, View view, XYZ p1, XYZ p2)
        {
            // Both ends are flattened so the detail curve lies in the view plane, as
            // NewDetailCurve needs.
            p1 = ProjectPointToViewPlane(view, p1);
            p2 = ProjectPointToViewPlane(view, p2);
            if (p1.DistanceTo(p2) < 0.0001)
            {
                return;
            }
            DetailCurve dc = doc.Create.NewDetailCurve(view, Line.CreateBound(p1, p2));
            _detailLinesCreated++;
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            // Only the projection colour is overridden, with BackPurlinLineGray used for all three
            // channels, and halftone makes the line read as behind the front members.
            ogs.SetProjectionLineColor(new Color(BackPurlinLineGray, BackPurlinLineGray, BackPurlinLineGray));
            ogs.SetHalftone(true);
            view.SetElementOverrides(dc.Id, ogs);
        }

        /// <summary>
        /// Draws a triangle through the two bearings and the ridge, with ComplexRoofNote placed 250
        /// mm above the ridge along the view's up direction.
        /// </summary>
        private void DrawComplexRoofPlaceholder(Document doc, View view, XYZ left, XYZ right, XYZ ridge)
        {
            CreateDetailLine(doc, view, left, ridge);
            CreateDetailLine(doc, view, ridge, right);
            CreateDetailLine(doc, view, left, right);
            AddNote(doc, view, ridge + view.UpDirection.Normalize() * MmToFeet(250), ComplexRoofNote);
        }

        private void DrawMember(Document doc, View view, XYZ p1, XYZ p2, double halfThickness)
        {
            // All members are drawn as white-filled rectangles with an outline
            CreateTimberOpaqueMember(doc, view, p1, p2, halfThickness);
        }

        /// <summary>
        /// Plain detail line with no graphic overrides, skipped when shorter than 0.0001 after
        /// flattening.
        /// </summary>
        private void CreateDetailLine(Document doc, View view, XYZ p1, XYZ p2)
        {
            p1 = ProjectPointToViewPlane(view, p1);
            p2 = ProjectPointToViewPlane(view, p2);
            if (p1.DistanceTo(p2) < 0.0001) return;
            Line line = Line.CreateBound(p1, p2);
            doc.Create.NewDetailCurve(view, line);
            _detailLinesCreated++;
        }

        private void CreateRedDebugDetailLine(Document doc, View view, XYZ p1, XYZ p2)
        {
            p1 = ProjectPointToViewPlane(view, p1);
            p2 = ProjectPointToViewPlane(view, p2);
            if (p1.DistanceTo(p2) < 0.0001)
            {
                return;
            }
            DetailCurve dc = doc.Create.NewDetailCurve(view, Line.CreateBound(p1, p2));
            _detailLinesCreated++;
            // Red weight-6 lines, brought to front, make the debug geometry stand out above fills
            // and other linework.
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(new Color(255, 0, 0));
            ogs.SetCutLineColor(new Color(255, 0, 0));
            ogs.SetProjectionLineWeight(6);
            ogs.SetCutLineWeight(6);
            view.SetElementOverrides(dc.Id, ogs);
            DetailElementOrderUtils.BringToFront(doc, view, dc.Id);
        }

        private void CreateMonoFinishThinDetailLine(Document doc, View view, XYZ p1, XYZ p2)
        {
            p1 = ProjectPointToViewPlane(view, p1);
            p2 = ProjectPointToViewPlane(view, p2);
            if (p1.DistanceTo(p2) < 0.0001)
            {
                return;
            }
            DetailCurve dc = doc.Create.NewDetailCurve(view, Line.CreateBound(p1, p2));
            _detailLinesCreated++;
            // Black weight-1 lines brought to front, giving a thin finish line above the fills.
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(new Color(0, 0, 0));
            ogs.SetCutLineColor(new Color(0, 0, 0));
            ogs.SetProjectionLineWeight(1);
            ogs.SetCutLineWeight(1);
            view.SetElementOverrides(dc.Id, ogs);
            DetailElementOrderUtils.BringToFront(doc, view, dc.Id);
        }

        private void CreateTimberOpaqueMember(Document doc, View view, XYZ p1, XYZ p2, double halfThickness)
        {
            // Section: white Solid Fill + plain detail line outline.
            var loop = BuildMemberRectangleLoop(view, p1, p2, halfThickness);
            if (loop == null)
            {
                return;
            }

            // The rectangle is already built on the view plane; flattening it again guarantees the
            // loop HasPlane checks and drops collapsed edges.
            CurveLoop flat = ProjectCurveLoopOntoViewPlane(view, loop);
            if (flat == null || !flat.HasPlane())
            {
                return;
            }

            ApplySolidWhiteTimberFill(doc, view, flat, true, true);

            // Outline lines use the default style with no colour override, and no ids are
            // collected.
            DrawRectangleOutlineFromLoop(doc, view, flat, null);
        }

        /// <summary>
        /// Builds a closed rectangle of width 2 × halfThickness around the flattened segment,
        /// offset perpendicular to it within the view plane. Example: with the view origin on plane
        /// y 0, p1 (0,0,0), p2 (10,0,0), view direction (0,-1,0) and halfThickness 0.1, the offset
        /// is (0,0,-0.1), giving corners (0,0,-0.1), (10,0,-0.1), (10,0,0.1) and (0,0,0.1).
        /// </summary>
        private CurveLoop BuildMemberRectangleLoop(View view, XYZ p1, XYZ p2, double halfThickness)
        {
            p1 = ProjectPointToViewPlane(view, p1);
            p2 = ProjectPointToViewPlane(view, p2);
            if (p1.DistanceTo(p2) < 0.0001)
            {
                return null;
            }
            XYZ dir = (p2 - p1).Normalize();
            XYZ viewNormal = view.ViewDirection.Normalize();
            XYZ offsetDir = dir.CrossProduct(viewNormal);
            // A direction parallel to the view normal gives no usable in-plane offset, so the
            // member is not drawn.
            if (offsetDir.GetLength() < 0.0001)
            {
                return null;
            }
            offsetDir = offsetDir.Normalize();
            XYZ offset = offsetDir * halfThickness;
            XYZ c1 = p1 + offset;
            XYZ c2 = p2 + offset;
            XYZ c3 = p2 - offset;
            XYZ c4 = p1 - offset;
            CurveLoop loop = new CurveLoop();
            // Each side starts where the previous one ends, as CurveLoop.Append requires.
            loop.Append(Line.CreateBound(c1, c2));
            loop.Append(Line.CreateBound(c2, c3));
            loop.Append(Line.CreateBound(c3, c4));
            loop.Append(Line.CreateBound(c4, c1));
            return loop;
        }

        /// <summary>
        /// Flattens each straight edge. Edges that collapse below 1e-9 and non-line curves are
        /// dropped, and if dropping one leaves a gap the loop is open and null is returned.
        /// </summary>
        private CurveLoop ProjectCurveLoopOntoViewPlane(View view, CurveLoop loop)
        {
            if (loop == null)
            {
                return null;
            }
            CurveLoop projected = new CurveLoop();
            foreach (Curve c in loop)
            {
                if (!(c is Line line))
                {
                    continue;
                }
                XYZ a = ProjectPointToViewPlane(view, line.GetEndPoint(0));
                XYZ b = ProjectPointToViewPlane(view, line.GetEndPoint(1));
                if (a.DistanceTo(b) < 1e-9)
                {
                    continue;
                }
                projected.Append(Line.CreateBound(a, b));
            }
            if (projected.IsOpen())
            {
                return null;
            }

            return projected;
        }

        /// <summary>
        /// Applies a solid white fill in a section/elevation/drafting view.
        /// When <paramref name="curveLoopAlreadyOnViewPlane"/> is true (e.g. loop built in this view), skips reprojection.
        /// </summary>
        private ElementId ApplySolidWhiteTimberFill(
            Document doc,
            View view,
            CurveLoop loop,
            bool curveLoopAlreadyOnViewPlane = false,
            bool bringFilledRegionToFront = true)
        {
            // Callers that built the loop on this view plane pass true to skip the second
            // flattening.
            CurveLoop projected = curveLoopAlreadyOnViewPlane
                ? loop
                : ProjectCurveLoopOntoViewPlane(view, loop);
            if (projected == null || !projected.HasPlane())
            {
                // Each failure adds to the count and records a message, so callers can report why
                // fills are missing.
                _filledRegionsFailed++;
                _filledRegionFailureMessages.Add(
                    "FilledRegion skipped: CurveLoop could not be projected to a closed planar loop on the active view.");
                return ElementId.InvalidElementId;
            }

            IList<CurveLoop> loops = new List<CurveLoop> { projected };
            // May duplicate or reconfigure a filled region type, which changes the document before
            // the region is created.
            FilledRegionType frType = GetOrCreateSolidWhiteTimberFilledRegionType(doc);
            if (frType == null)
            {
                _filledRegionsFailed++;
                _filledRegionFailureMessages.Add(
                    "FilledRegion.Create not called: no FilledRegionType available (template may lack filled region types).");
                return ElementId.InvalidElementId;
            }

            try
            {
                FilledRegion fr = FilledRegion.Create(doc, frType.Id, view.Id, loops);
                // The count goes up whenever Create returns without throwing, even if it returns
                // null.
                _filledRegionsCreated++;
                if (fr != null)
                {
                    if (bringFilledRegionToFront)
                    {
                        DetailElementOrderUtils.BringToFront(doc, view, fr.Id);
                    }
                    return fr.Id;
                }
            }
            catch (Exception ex)
            {
                _filledRegionsFailed++;
                // Exceptions are recorded rather than thrown, so one bad member does not stop the
                // rest of the drawing, and the caller sees InvalidElementId.
                _filledRegionFailureMessages.Add(ex.GetType().Name + ": " + (ex.Message ?? ex.ToString()));
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Draws each straight edge with the default line style; when trackIds is given, each new
        /// curve's id is added so the caller can act on the outline later.
        /// </summary>
        private void DrawRectangleOutlineFromLoop(
            Document doc,
            View view,
            CurveLoop loop,
            List<ElementId> trackIds = null)
        {
            foreach (Curve c in loop)
            {
                if (!(c is Line edgeLine))
                {
                    continue;
                }
                XYZ a = ProjectPointToViewPlane(view, edgeLine.GetEndPoint(0));
                XYZ b = ProjectPointToViewPlane(view, edgeLine.GetEndPoint(1));
                if (a.DistanceTo(b) < 0.0001)
                {
                    continue;
                }
                DetailCurve dc = doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                _detailLinesCreated++;
                if (trackIds != null)
                {
                    trackIds.Add(dc.Id);
                }
            }
        }

        /// <summary>
        /// Returns the first type named SolidWhiteTimberRegionTypeName or
        /// SolidWhiteTimberRegionTypeNameLegacy. Otherwise it duplicates the first filled region
        /// type under the new name. Returns null only when the document has no filled region types.
        /// </summary>
        private FilledRegionType GetOrCreateSolidWhiteTimberFilledRegionType(Document doc)
        {
            foreach (FilledRegionType x in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>())
            {
                if (x != null && (x.Name == SolidWhiteTimberRegionTypeName || x.Name == SolidWhiteTimberRegionTypeNameLegacy))
                {
                    // The matched type is reconfigured on every call, so manual edits to its
                    // pattern or colour are reset to solid white.
                    ConfigureSolidWhiteTimberFilledRegionType(doc, x);
                    return x;
                }
            }

            FilledRegionType template = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault();
            if (template == null)
            {
                return null;
            }

            try
            {
                FilledRegionType nt = template.Duplicate(SolidWhiteTimberRegionTypeName) as FilledRegionType;
                if (nt == null)
                {
                    // If duplication yields nothing usable or throws, the first existing type
                    // itself is turned into a white masking type and returned.
                    ConfigureSolidWhiteTimberFilledRegionType(doc, template);
                    return template;
                }

                ConfigureSolidWhiteTimberFilledRegionType(doc, nt);
                return nt;
            }
            catch
            {
                ConfigureSolidWhiteTimberFilledRegionType(doc, template);
                return template;
            }
        }

        /// <summary>
        /// Sets both foreground and background to the solid fill pattern when one exists, and
        /// always sets white colours. IsMasking makes the region hide the model and detail items
        /// beneath it.
        /// </summary>
        private static void ConfigureSolidWhiteTimberFilledRegionType(Document doc, FilledRegionType nt)
        {
            if (nt == null)
            {
                return;
            }

            ElementId solid = GetSolidFillPatternElementId(doc);
            if (solid != ElementId.InvalidElementId)
            {
                nt.ForegroundPatternId = solid;
                nt.BackgroundPatternId = solid;
            }

            nt.ForegroundPatternColor = new Color(255, 255, 255);
            nt.BackgroundPatternColor = new Color(255, 255, 255);
            nt.IsMasking = true;
        }

        /// <summary>
        /// Returns the first fill pattern, in collector order, that reports IsSolidFill, or
        /// InvalidElementId if there is none.
        /// </summary>
        private static ElementId GetSolidFillPatternElementId(Document doc)
        {
            foreach (FillPatternElement pe in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
            {
                FillPattern sample = pe.GetFillPattern();
                if (sample != null && sample.IsSolidFill)
                {
                    return pe.Id;
                }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Reuses the view's sketch plane if it has one; otherwise creates a plane through the view
        /// origin, normal to ViewDirection, and assigns it to the view, which modifies the view.
        /// </summary>
        private SketchPlane GetOrCreateSketchPlane(Document doc, View view)
        {
            if (view.SketchPlane != null)
            {
                return view.SketchPlane;
            }

            Plane plane = Plane.CreateByNormalAndOrigin(view.ViewDirection, view.Origin);
            SketchPlane sp = SketchPlane.Create(doc, plane);
            view.SketchPlane = sp;
            return sp;
        }

        /// <summary>
        /// Orthogonal projection onto the plane through view.Origin normal to ViewDirection.
        /// Example: origin (0,0,0), direction (0,-1,0) and point (3,5,2) give dist -5 and the
        /// result (3,0,2).
        /// </summary>
        private XYZ ProjectPointToViewPlane(View view, XYZ point)
        {
            XYZ n = view.ViewDirection.Normalize();
            XYZ o = view.Origin;
            double dist = (point - o).DotProduct(n);
            return point - n * dist;
        }

        private void NormalizeBearingsToLevel(
            Document doc,
            View view,
            XYZ leftRaw,
            XYZ rightRaw,
            out XYZ left,
            out XYZ right)
        {
            // Forwards to the overload that takes a bool, always passing true.
            NormalizeBearingsToLevel(doc, view, leftRaw, rightRaw, true, out left, out right);
        }
    }
}
