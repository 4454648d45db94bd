/*
 * Works in the 2D frame of a section view: points are projected onto the view plane and measured
 * as U along RightDirection and V along UpDirection from view.Origin, and results are rebuilt in
 * 3D with PointFromViewUv. The Section 02 drawing path starts in DrawGableSideRepeatView, which
 * calls TryComputeRoofCutRectangle. That method uses TryGetRoofCutProfilePoints to collect where
 * the roof's solid edges cross the cut plane, then keeps the two highest and two lowest points as
 * a four-corner outline. DrawGableSideTrussFromRoofCut derives horizontal levels from that outline
 * and creates chord members and evenly spaced verticals. Other helpers intersect lines, project or
 * clamp points onto segments, and check ridge candidates in the same U/V frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>Intersection of the two carrier lines using section (U,V) only.</summary>
        private bool TryIntersectInfiniteLinesInSectionPlane(
            View view,
            XYZ a0,
            XYZ a1,
            XYZ b0,
            XYZ b1,
            out XYZ intersection)
        {
            // The out value must be assigned before any early return, so it starts as null and
            // stays null on every failure.
            intersection = null;
            if (view == null || a0 == null || a1 == null || b0 == null || b1 == null)
            {
                return false;
            }

            var o = view.Origin;
            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();

            // Each endpoint is projected onto the view plane first, so depth along the view
            // direction is ignored and only the in-plane position matters.
            var p0 = ProjectPointToViewPlane(view, a0);
            var p1 = ProjectPointToViewPlane(view, a1);
            var q0 = ProjectPointToViewPlane(view, b0);
            var q1 = ProjectPointToViewPlane(view, b1);

            // U and V come from dotting the offset from the origin with the unit right and up
            // vectors; dx1/dy1 and dx2/dy2 hold the second point's coordinates, not differences.
            var ax = (p0 - o).DotProduct(right);
            var ay = (p0 - o).DotProduct(up);
            var dx1 = (p1 - o).DotProduct(right);
            var dy1 = (p1 - o).DotProduct(up);
            var bx = (q0 - o).DotProduct(right);
            var by = (q0 - o).DotProduct(up);
            var dx2 = (q1 - o).DotProduct(right);
            var dy2 = (q1 - o).DotProduct(up);

            var d1x = dx1 - ax;
            var d1y = dy1 - ay;
            var d2x = dx2 - bx;
            var d2y = dy2 - by;
            // det is the 2D cross product of the two line directions. Near zero means the lines
            // are parallel or one has zero length in the plane, so no single intersection exists.
            var det = d1x * d2y - d1y * d2x;
            if (Math.Abs(det) < 1e-14)
            {
                return false;
            }

            // Cramer's rule gives t along line A from p0, and t is not limited to [0,1], so the
            // hit may lie beyond either pair of points. Example: A from (0,0) to (1,0), B from
            // (2,-1) to (2,1): d1=(1,0), d2=(0,2), det=2, t=(2*2-(-1)*0)/2=2, intersection (2,0).
            var t = ((bx - ax) * d2y - (by - ay) * d2x) / det;
            var ix = ax + t * d1x;
            var iy = ay + t * d1y;
            // The rebuilt point lies in the plane through view.Origin, so it carries no depth
            // offset along the view direction.
            intersection = PointFromViewUv(o, right, up, ix, iy);
            return true;
        }

        /// <summary>Accept a ridge candidate above the bottom chord, within the U span, and near one of the ridge ends.</summary>
        private bool IsValidActualRidge(
            View view,
            XYZ ridgeCandidate,
            double uLo,
            double uHi,
            double vBottomChord,
            XYZ leftRidgeEnd,
            XYZ rightRidgeEnd)
        {
            if (view == null || ridgeCandidate == null)
            {
                return false;
            }

            var o = view.Origin;
            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();
            var rp = ProjectPointToViewPlane(view, ridgeCandidate);
            var u = (rp - o).DotProduct(right);
            var v = (rp - o).DotProduct(up);

            // The candidate must sit more than PurlinSizeMm above the bottom chord; a candidate
            // exactly at that clearance is rejected because the test uses <=.
            if (v <= vBottomChord + MmToFeet(PurlinSizeMm))
            {
                return false;
            }

            // The U span check allows 100 mm beyond uLo and uHi on each side.
            var uTol = MmToFeet(100.0);
            if (u < uLo - uTol || u > uHi + uTol)
            {
                return false;
            }

            var gapTol = MmToFeet(MonoBearingSearchUTolMm);
            var pl = ProjectPointToViewPlane(view, leftRidgeEnd);
            var pr = ProjectPointToViewPlane(view, rightRidgeEnd);
            // Distances are taken between view-plane projections; the candidate passes if it is
            // within MonoBearingSearchUTolMm of either ridge end and fails only when it is far
            // from both.
            if (rp.DistanceTo(pl) > gapTol && rp.DistanceTo(pr) > gapTol)
            {
                return false;
            }

            return true;
        }

        /// <summary>|ΔU| in view-plane coordinates (section).</summary>
        private double DistanceInSectionU(View view, XYZ a, XYZ b)
        {
            if (view == null || a == null || b == null)
            {
                // Missing input yields double.MaxValue, which compares as farther than any real
                // distance.
                return double.MaxValue;
            }

            var o = view.Origin;
            var right = view.RightDirection.Normalize();
            var ua = (ProjectPointToViewPlane(view, a) - o).DotProduct(right);
            var ub = (ProjectPointToViewPlane(view, b) - o).DotProduct(right);
            // Only the U difference counts: two points at the same U but different heights give 0.
            return Math.Abs(ua - ub);
        }

        /// <summary>
        /// Finds where a web running from a lower node toward a nominal point on a chord meets that
        /// chord in the section plane. Returns true on an intersection, or when the lower node is
        /// already the nominal point, and false when it falls back to the nearest chord point.
        /// </summary>
        private bool TryResolveUpperWebNodeOnFinalChord(
            View view,
            XYZ fromBottomNode,
            XYZ chord0,
            XYZ chord1,
            double chordFraction,
            out XYZ nodeOnChord)
        {
            nodeOnChord = null;
            if (view == null || fromBottomNode == null || chord0 == null || chord1 == null)
            {
                return false;
            }

            // A zero-length chord has no direction to intersect with.
            if (chord0.DistanceTo(chord1) < 1e-9)
            {
                return false;
            }

            // Nominal parametric target on the segment.
            var nominal = PointAtFractionOnSegment(chord0, chord1, chordFraction);

            // Oblique web direction: from the lower node toward the nominal target.
            var dir = nominal - fromBottomNode;
            if (dir.GetLength() < 1e-9)
            {
                // With no web direction available, the nominal point itself is used as the node.
                nodeOnChord = nominal;
                return true;
            }

            dir = dir.Normalize();
            // The second point is placed three times the node-to-target distance plus the search
            // tolerance along the web. TryIntersectLinesInSectionPlane treats the first line as
            // infinite, so this point only fixes the web direction.
            var farAlong = fromBottomNode + dir * (fromBottomNode.DistanceTo(nominal) * 3.0 + MmToFeet(MonoBearingSearchUTolMm));

            XYZ withObliqueWeb;
            if (TryIntersectLinesInSectionPlane(view, fromBottomNode, farAlong, chord0, chord1, out withObliqueWeb))
            {
                // The intersection test allows a 2% overshoot past the chord ends, so the result
                // is pulled back onto the chord segment.
                nodeOnChord = ClampPointToSegment(withObliqueWeb, chord0, chord1, MmToFeet(5.0));
                return true;
            }

            // The fallback still returns the closest chord point to the nominal target, but
            // reports false so the caller can tell the oblique intersection failed.
            nodeOnChord = ProjectPointOntoSegmentInSectionPlane(view, nominal, chord0, chord1);
            return false;
        }

        private static XYZ PointAtFractionOnSegment(XYZ a, XYZ b, double t)
        {
            if (a == null || b == null)
            {
                // A null endpoint returns a unchanged, which may itself be null.
                return a;
            }

            // t is clamped to [0,1]: t=1.5 gives b, and t=-0.2 gives a.
            if (t < 0.0)
            {
                t = 0.0;
            }

            if (t > 1.0)
            {
                t = 1.0;
            }

            return a + (b - a) * t;
        }

        /// <summary>
        /// Same solve as TryIntersectInfiniteLinesInSectionPlane, but the hit must also fall on
        /// segment b0-b1 (with slack); line a stays infinite.
        /// </summary>
        private bool TryIntersectLinesInSectionPlane(
            View view,
            XYZ a0,
            XYZ a1,
            XYZ b0,
            XYZ b1,
            out XYZ intersection)
        {
            intersection = null;
            if (view == null || a0 == null || a1 == null || b0 == null || b1 == null)
            {
                return false;
            }

            var o = view.Origin;
            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();

            var p0 = ProjectPointToViewPlane(view, a0);
            var p1 = ProjectPointToViewPlane(view, a1);
            var q0 = ProjectPointToViewPlane(view, b0);
            var q1 = ProjectPointToViewPlane(view, b1);

            var ax = (p0 - o).DotProduct(right);
            var ay = (p0 - o).DotProduct(up);
            var dx1 = (p1 - o).DotProduct(right);
            var dy1 = (p1 - o).DotProduct(up);
            var bx = (q0 - o).DotProduct(right);
            var by = (q0 - o).DotProduct(up);
            var dx2 = (q1 - o).DotProduct(right);
            var dy2 = (q1 - o).DotProduct(up);

            var d1x = dx1 - ax;
            var d1y = dy1 - ay;
            var d2x = dx2 - bx;
            var d2y = dy2 - by;
            var det = d1x * d2y - d1y * d2x;
            if (Math.Abs(det) < 1e-14)
            {
                return false;
            }

            var t = ((bx - ax) * d2y - (by - ay) * d2x) / det;
            var ix = ax + t * d1x;
            var iy = ay + t * d1y;

            double s;
            // s is recovered by dividing by the larger-magnitude component of line B's direction.
            // This avoids dividing by a near-zero component when the segment is nearly horizontal
            // or vertical in the view.
            if (Math.Abs(d2x) >= Math.Abs(d2y))
            {
                // Guards against dividing by a zero component.
                if (Math.Abs(d2x) < 1e-14)
                {
                    return false;
                }

                s = (ix - bx) / d2x;
            }
            else
            {
                s = (iy - by) / d2y;
            }

            // segTol is a fraction of the segment length, not a distance: on a 5 m chord, 0.02
            // allows 100 mm past either end.
            var segTol = 0.02;
            if (s < -segTol || s > 1.0 + segTol)
            {
                return false;
            }

            intersection = PointFromViewUv(o, right, up, ix, iy);
            return true;
        }

        /// <summary>Closest point on segment [seg0,seg1] to <paramref name="point"/> (section-plane metric).</summary>
        private XYZ ProjectPointOntoSegmentInSectionPlane(View view, XYZ point, XYZ seg0, XYZ seg1)
        {
            if (view == null || point == null || seg0 == null || seg1 == null)
            {
                // Missing input returns seg0, which may itself be null.
                return seg0;
            }

            var o = view.Origin;
            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();
            var p = ProjectPointToViewPlane(view, point);
            var a = ProjectPointToViewPlane(view, seg0);
            var b = ProjectPointToViewPlane(view, seg1);

            var px = (p - o).DotProduct(right);
            var py = (p - o).DotProduct(up);
            var ax = (a - o).DotProduct(right);
            var ay = (a - o).DotProduct(up);
            var bx = (b - o).DotProduct(right);
            var by = (b - o).DotProduct(up);

            var dx = bx - ax;
            var dy = by - ay;
            var len2 = dx * dx + dy * dy;
            // A segment seen end-on, with both ends projecting to the same spot, has no direction,
            // so seg0 is returned.
            if (len2 < 1e-18)
            {
                return seg0;
            }

            // u is the normalised in-plane projection. Example: segment (0,0)-(4,0) and point
            // (1,3) give u=(1*4+3*0)/16=0.25, a quarter of the way along.
            var u = ((px - ax) * dx + (py - ay) * dy) / len2;
            if (u < 0.0)
            {
                u = 0.0;
            }

            if (u > 1.0)
            {
                u = 1.0;
            }

            // Interpolation uses the original 3D endpoints, so the result keeps the segment's
            // depth rather than lying on the view plane.
            return PointAtFractionOnSegment(seg0, seg1, u);
        }

        private static XYZ ClampPointToSegment(XYZ point, XYZ seg0, XYZ seg1, double tol)
        {
            if (point == null || seg0 == null || seg1 == null)
            {
                return point;
            }

            // Unlike the section-plane helpers, this works in full 3D without projecting.
            var u = seg1 - seg0;
            var lenSq = u.DotProduct(u);
            if (lenSq < 1e-18)
            {
                return seg0;
            }

            // t is the projection parameter. Outside [0,1] the nearer endpoint is returned;
            // otherwise the foot of the perpendicular is returned, so an off-segment point is
            // moved onto the segment.
            var t = (point - seg0).DotProduct(u) / lenSq;
            if (t < 0.0)
            {
                return seg0;
            }

            if (t > 1.0)
            {
                return seg1;
            }

            return seg0 + u * t;
        }

        private bool IsPointNearSegmentInSectionPlane(View view, XYZ point, XYZ seg0, XYZ seg1, double tol)
        {
            if (point == null || seg0 == null || seg1 == null)
            {
                return false;
            }

            // The nearest segment point can sit off the view plane in depth, so both points are
            // projected before measuring. Only the in-plane distance is compared with tol.
            var q = ProjectPointOntoSegmentInSectionPlane(view, point, seg0, seg1);
            var clampP = ProjectPointToViewPlane(view, point);
            var clampQ = ProjectPointToViewPlane(view, q);
            return clampP.DistanceTo(clampQ) <= tol;
        }

        private void RunGableSideViewIntersectionDebug(
            Document doc,
            View view,
            XYZ A,
            XYZ E,
            XYZ up)
        {
            var origin = view.Origin;
            var right = view.RightDirection.Normalize();
            var aProj = ProjectPointToViewPlane(view, A);
            var eProj = ProjectPointToViewPlane(view, E);
            // Heights here are measured along the up argument rather than view.UpDirection. The
            // roof line is the average of the two picks; for example, picks at V 3000 mm and 3400
            // mm give 3200 mm.
            var vLeftPick = (aProj - origin).DotProduct(up);
            var vRightPick = (eProj - origin).DotProduct(up);
            var vRoofPick = (vLeftPick + vRightPick) * 0.5;

            // v is an absolute coordinate along up, made of the origin's component plus the
            // averaged offset. For a unit up, the pick midpoint is then shifted along up so that
            // its up component equals v.
            var v = origin.DotProduct(up) + vRoofPick;
            var pickCenter = (A + E) * 0.5;
            var intersectionPoint = pickCenter + up * (v - pickCenter.DotProduct(up));

            // Hairline along U for visual confirmation (section plane only).
            var halfSpan = MmToFeet(18000.0);
            // The line extends 18 m each side of the point. A pair of projected ends closer than 1
            // mm is skipped, because Revit rejects lines that are too short.
            var markStart = ProjectPointToViewPlane(view, intersectionPoint - right * halfSpan);
            var markEnd = ProjectPointToViewPlane(view, intersectionPoint + right * halfSpan);
            if (markStart.DistanceTo(markEnd) > MmToFeet(1.0))
            {
                var intersectionLine = doc.Create.NewDetailCurve(view, Line.CreateBound(markStart, markEnd));
                // The creation counter is bumped once for each detail curve actually created.
                _detailLinesCreated++;
                var intersectionDebugZOrder = new OverrideGraphicSettings();
                intersectionDebugZOrder.SetProjectionLineColor(new Autodesk.Revit.DB.Color(0, 180, 255));
                intersectionDebugZOrder.SetProjectionLineWeight(6);
                // Overrides apply to this view only: a light-blue line at weight 6 marks the
                // computed level.
                view.SetElementOverrides(intersectionLine.Id, intersectionDebugZOrder);
            }

            var labelPt = ProjectPointToViewPlane(view, intersectionPoint + up * MmToFeet(200.0));
            AddNote(doc, view, labelPt, SideViewIntersectionDebugLabel);

            var dialog = new TaskDialog("Roof AI - Section 02 intersection debug");
            dialog.MainInstruction = "Roof / wall intersection (Section 02 — pick MVP)";
            dialog.MainContent = "leftPickV: " + Math.Round(ToMm(vLeftPick), 1) + " mm\nrightPickV: " + Math.Round(ToMm(vRightPick), 1) + " mm\nroofIntersectionV (avg): " + Math.Round(ToMm(vRoofPick), 1) + " mm\nfallback used: false";
            dialog.CommonButtons = TaskDialogCommonButtons.Ok;
            dialog.Show();
        }

        private void DrawGableSideRepeatView(
            Document doc,
            View view,
            XYZ left,
            XYZ right,
            Element roof)
        {
            // On failure, the counts from the attempt are shown so the user can see which stage
            // came up short, and nothing is drawn.
            if (!TryComputeRoofCutRectangle(
                    roof,
                    view,
                    out var topLeft,
                    out var topRight,
                    out var bottomLeft,
                    out var bottomRight,
                    out var solidCount,
                    out var intersectionCount,
                    out var uniqueCount))
            {
                TaskDialog.Show(
                    "Roof AI - Section 02",
                    "Could not build roof cut rectangle from roof geometry.\nSolids: " + solidCount + "\nEdge intersections: " + intersectionCount + "\nUnique cut points: " + uniqueCount);
                return;
            }

            // left and right are the bearing picks; the truss routine uses them for the bearing
            // level and the clear span.
            DrawGableSideTrussFromRoofCut(doc, view, left, right, topLeft, topRight, bottomLeft, bottomRight);
        }

        private void DrawRoofCutProfileDebugOverlay(
            Document doc,
            View view,
            XYZ topLeft,
            XYZ topRight,
            XYZ bottomLeft,
            XYZ bottomRight,
            int solidCount,
            int intersectionCount,
            int uniqueCount)
        {
            // Draws the top, bottom, left and right sides of the four-corner outline.
            CreateDetailLine(doc, view, topLeft, topRight);
            CreateDetailLine(doc, view, bottomLeft, bottomRight);
            CreateDetailLine(doc, view, topLeft, bottomLeft);
            CreateDetailLine(doc, view, topRight, bottomRight);
            TaskDialog.Show(
                "Roof AI - Roof Cut Profile Debug",
                "Solids: " + solidCount + "\nEdge intersections: " + intersectionCount + "\nUnique cut points: " + uniqueCount + "\nDebug rectangle: 4 segments");
        }

        /// <summary>
        /// Collects the points where the roof's solid edges cross the view's cut plane, ordered
        /// left to right. Succeeds with two or more distinct points.
        /// </summary>
        private bool TryGetRoofCutProfilePoints(
            Element roof,
            View view,
            out List<XYZ> profilePoints,
            out int solidCount,
            out int intersectionCount,
            out int uniqueCount)
        {
            profilePoints = null;
            solidCount = 0;
            intersectionCount = 0;
            uniqueCount = 0;
            if (roof == null || view == null)
            {
                return false;
            }

            var origin = view.Origin;
            var normal = view.ViewDirection.Normalize();
            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();
            // planeTol is 1 mm measured along ViewDirection. pointTol is 2 mm, written directly in
            // feet as 2/304.8.
            var planeTol = MmToFeet(1.0);
            const double pointTol = 2.0 / 304.8;
            // Geometry is requested as it appears in this view, with invisible objects excluded.
            var opt = new Options { View = view, IncludeNonVisibleObjects = false };
            var geomElement = roof.get_Geometry(opt);
            if (geomElement == null)
            {
                return false;
            }

            var rawPoints = new List<XYZ>();
            foreach (var solid in EnumerateSolidsRecursive(geomElement))
            {
                // Solids with no edges are skipped and not counted in solidCount.
                if (solid == null || solid.Edges == null || solid.Edges.Size == 0)
                {
                    continue;
                }

                solidCount++;
                foreach (Edge edge in solid.Edges)
                {
                    // Curved edges are tessellated, and each consecutive pair of points is treated
                    // as a straight segment.
                    var tess = edge.Tessellate();
                    if (tess == null || tess.Count < 2)
                    {
                        continue;
                    }

                    for (var i = 0; i < tess.Count - 1; i++)
                    {
                        var a = tess[i];
                        var b = tess[i + 1];
                        // Signed distances from the cut plane along the view direction; their
                        // signs tell which side each point is on.
                        var da = (a - origin).DotProduct(normal);
                        var db = (b - origin).DotProduct(normal);
                        var aOn = Math.Abs(da) <= planeTol;
                        var bOn = Math.Abs(db) <= planeTol;

                        if (aOn)
                        {
                            AddUniquePointOnViewPlane(view, rawPoints, a, pointTol);
                            // intersectionCount grows for every point offered, whether or not
                            // AddUniquePointOnViewPlane keeps it, so it can exceed uniqueCount.
                            intersectionCount++;
                        }

                        if (bOn)
                        {
                            AddUniquePointOnViewPlane(view, rawPoints, b, pointTol);
                            intersectionCount++;
                        }

                        // Both endpoints clearly on the same side means no crossing.
                        if ((da > planeTol && db > planeTol) || (da < -planeTol && db < -planeTol))
                        {
                            continue;
                        }

                        var denom = da - db;
                        // Nearly equal distances mean the segment runs parallel to the plane; any
                        // endpoints lying on the plane were already added above.
                        if (Math.Abs(denom) < 1e-9)
                        {
                            continue;
                        }

                        // Linear interpolation of the signed distance: da=3 and db=-1 give t=0.75,
                        // three quarters of the way from a to b. The 1e-6 slack absorbs
                        // floating-point noise at the ends.
                        var t = da / denom;
                        if (t < -0.000001 || t > 1.000001)
                        {
                            continue;
                        }

                        var p = a + (b - a) * t;
                        AddUniquePointOnViewPlane(view, rawPoints, p, pointTol);
                        intersectionCount++;
                    }
                }
            }

            // Points are sorted by U, with ties broken by V, and then collapsed again with the
            // same 2 mm tolerance.
            var ordered = rawPoints
                .OrderBy(p => (p - origin).DotProduct(right))
                .ThenBy(p => (p - origin).DotProduct(up))
                .ToList();
            ordered = CollapseDuplicatePoints(ordered, pointTol);
            uniqueCount = ordered.Count;
            profilePoints = ordered;
            // Two points are enough here; TryComputeRoofCutRectangle demands at least four.
            return uniqueCount >= 2;
        }

        private bool TryComputeRoofCutRectangle(
            Element roof,
            View view,
            out XYZ topLeft,
            out XYZ topRight,
            out XYZ bottomLeft,
            out XYZ bottomRight,
            out int solidCount,
            out int intersectionCount,
            out int uniqueCount)
        {
            topLeft = topRight = bottomLeft = bottomRight = null;
            if (!TryGetRoofCutProfilePoints(
                    roof,
                    view,
                    out var ordered,
                    out solidCount,
                    out intersectionCount,
                    out uniqueCount))
            {
                return false;
            }

            if (uniqueCount < 4)
            {
                return false;
            }

            var origin = view.Origin;
            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();
            // Each tuple holds the point, its V (Item2) and its U (Item3).
            var pointsWithUp = ordered
                .Select(p => new Tuple<XYZ, double, double>(p, (p - origin).DotProduct(up), (p - origin).DotProduct(right)))
                .ToList();
            // The full list is sorted from highest to lowest V.
            var topTwo = pointsWithUp.OrderByDescending(t => t.Item2).ToList();
            // The two highest points become the top pair and the two lowest the bottom pair, each
            // ordered by U so that index 0 is the left corner. Middle points are dropped: heights
            // 5,5,3,3,0,0 keep the 5s and the 0s.
            var topPair = topTwo.Take(2).OrderBy(t => t.Item3).ToList();
            var bottomPair = topTwo.Skip(Math.Max(0, topTwo.Count - 2)).OrderBy(t => t.Item3).ToList();
            if (topPair.Count != 2 || bottomPair.Count != 2)
            {
                return false;
            }

            topLeft = topPair[0].Item1;
            topRight = topPair[1].Item1;
            bottomLeft = bottomPair[0].Item1;
            bottomRight = bottomPair[1].Item1;
            return true;
        }

        private void DrawGableSideTrussFromRoofCut(
            Document doc,
            View view,
            XYZ left,
            XYZ right,
            XYZ topLeft,
            XYZ topRight,
            XYZ bottomLeft,
            XYZ bottomRight)
        {
            var o = view.Origin;
            var right2 = view.RightDirection.Normalize();
            var up2 = view.UpDirection.Normalize();

            // The roof top level is the higher of the two top corners.
            var topLevelV = Math.Max((topLeft - o).DotProduct(up2), (topRight - o).DotProduct(up2));
            var purlinThickness = MmToFeet(20);
            var chordHalfDepth = MmToFeet(ChordHalfDepthMm);

            var a2 = ProjectPointToViewPlane(view, left);
            var b2 = ProjectPointToViewPlane(view, right);
            // The bearing level is the average V of the two bearing picks.
            var bearingV = ((a2 - o).DotProduct(up2) + (b2 - o).DotProduct(up2)) * 0.5;
            // The top member sits 20 mm below the roof top, and the lower chord sits 40 mm plus
            // the chord half-depth below it. With a top at 3000 mm, top2V is 2980 mm and bottom2V
            // is 2960 mm minus the half-depth.
            var top2V = topLevelV - purlinThickness;
            var bottom2V = topLevelV - MmToFeet(40) - chordHalfDepth;
            var bearingChordV = bearingV + chordHalfDepth;

            double lvlLeftTop;
            double lvlRightTop;
            double lvlLeftBottom;
            double lvlRightBottom;
            // Each level's width comes from interpolating the left edge (bottomLeft to topLeft)
            // and the right edge; if either level has no positive width, nothing is drawn.
            if (!TryGetHorizontalSpanAtV(o, right2, up2, bottomLeft, topLeft, bottomRight, topRight, top2V, out lvlLeftTop, out lvlRightTop) ||
                !TryGetHorizontalSpanAtV(o, right2, up2, bottomLeft, topLeft, bottomRight, topRight, bottom2V, out lvlLeftBottom, out lvlRightBottom))
            {
                return;
            }

            var top2Left = PointFromViewUv(o, right2, up2, lvlLeftTop, top2V);
            var top2Right = PointFromViewUv(o, right2, up2, lvlRightTop, top2V);
            var truss2Left = PointFromViewUv(o, right2, up2, lvlLeftBottom, bottom2V);
            var truss2Right = PointFromViewUv(o, right2, up2, lvlRightBottom, bottom2V);
            // The midpoint of the top level is passed as the span centre for the bearing
            // clear-span search.
            var spanMidU = (lvlLeftTop + lvlRightTop) * 0.5;

            double clearLeftU;
            double clearRightU;
            var hasClearSpan = TryGetBearingInnerClearSpanU(doc, view, left, right, spanMidU, out clearLeftU, out clearRightU);

            // The last argument is the member depth: the purlin thickness for the top member and
            // the chord half-depth for the chords.
            CreateSideViewOpaqueMember(doc, view, top2Left, top2Right, purlinThickness);
            CreateSideViewOpaqueMember(doc, view, truss2Left, truss2Right, chordHalfDepth);

            // The bearing chord and the verticals are created only when a clear span between
            // bearings was found.
            if (hasClearSpan)
            {
                var bearingChordLeft = PointFromViewUv(o, right2, up2, clearLeftU, bearingChordV);
                var bearingChordRight = PointFromViewUv(o, right2, up2, clearRightU, bearingChordV);
                CreateSideViewOpaqueMember(doc, view, bearingChordLeft, bearingChordRight, chordHalfDepth);
            }

            if (hasClearSpan)
            {
                // Verticals run from one full chord depth above the bearing to 40 mm plus one full
                // chord depth below the roof top.
                var verticalBottomV = bearingV + MmToFeet(SideChordFullDepthMm);
                var verticalTopV = topLevelV - MmToFeet(40) - MmToFeet(SideChordFullDepthMm);
                // With no room for verticals, the values are shown for diagnosis and drawing
                // stops; chords already created remain.
                if (verticalTopV <= verticalBottomV)
                {
                    var verticalHeightMm = ToMm(verticalTopV - verticalBottomV);
                    TaskDialog.Show(
                        "Roof AI - Section 02 vertical truss debug",
                        "topV: " + Math.Round(ToMm(verticalTopV), 2) + " mm\nbottomV: " + Math.Round(ToMm(verticalBottomV), 2) + " mm\nverticalHeightMm: " + Math.Round(verticalHeightMm, 2) + " mm\nleftU: " + Math.Round(ToMm(clearLeftU), 2) + " mm\nrightU: " + Math.Round(ToMm(clearRightU), 2) + " mm");
                    return;
                }

                var clearSpan = clearRightU - clearLeftU;
                var spacing = MmToFeet(SideFrameSpacingMm);
                var verticalWidth = MmToFeet(19.05);
                // The count is floor(span/spacing), at least 1, and the group is centred. Example:
                // a 5000 mm span at 1200 mm spacing gives 4 verticals using 3600 mm, with a 700 mm
                // margin, placed at 700, 1900, 3100 and 4300 mm. A span shorter than the spacing
                // yields one vertical at mid-span.
                var verticalCount = Math.Max(1, (int)Math.Floor(clearSpan / spacing));
                var usedSpan = (verticalCount - 1) * spacing;
                var endMargin = (clearSpan - usedSpan) / 2.0;
                var verticalsDrawn = 0;
                for (var i = 0; i < verticalCount; i++)
                {
                    var uPos = clearLeftU + endMargin + i * spacing;
                    var verticalBottom = PointFromViewUv(o, right2, up2, uPos, verticalBottomV);
                    var verticalTop = PointFromViewUv(o, right2, up2, uPos, verticalTopV);
                    CreateSideViewVerticalTrussMember(doc, view, verticalBottom, verticalTop, verticalWidth);
                    verticalsDrawn++;
                }

                TaskDialog.Show("Roof AI - Section 02 vertical truss debug", "Vertical trusses drawn: " + verticalsDrawn);
            }
        }

        private static XYZ PointFromViewUv(XYZ origin, XYZ right, XYZ up, double u, double v)
        {
            // Inverse of the U/V projection for unit, perpendicular right and up; the result lies
            // in the plane through origin.
            return origin + right * u + up * v;
        }

        private static void InterpolateUOnEdge(
            XYZ edgeBottom,
            XYZ edgeTop,
            XYZ origin,
            XYZ right,
            XYZ up,
            double vTarget,
            out double u)
        {
            var vA = (edgeBottom - origin).DotProduct(up);
            var vB = (edgeTop - origin).DotProduct(up);
            var uA = (edgeBottom - origin).DotProduct(right);
            var uB = (edgeTop - origin).DotProduct(right);
            var dv = vB - vA;
            // A horizontal edge has no unique U for a given V, so its midpoint U is used.
            if (Math.Abs(dv) < 1e-12)
            {
                u = (uA + uB) * 0.5;
                return;
            }

            // w is clamped, so targets above or below the edge take the nearer end's U. Example:
            // an edge from (U 0, V 0) to (U 1000, V 2000) mm with a target of V 500 gives w=0.25
            // and U=250.
            var w = (vTarget - vA) / dv;
            w = Math.Max(0.0, Math.Min(1.0, w));
            u = uA + w * (uB - uA);
        }

        private static bool TryGetHorizontalSpanAtV(
            XYZ origin,
            XYZ right,
            XYZ up,
            XYZ bottomLeft,
            XYZ topLeft,
            XYZ bottomRight,
            XYZ topRight,
            double v,
            out double uLo,
            out double uHi)
        {
            InterpolateUOnEdge(bottomLeft, topLeft, origin, right, up, v, out uLo);
            InterpolateUOnEdge(bottomRight, topRight, origin, right, up, v, out uHi);
            // If the corners are crossed, the values are swapped so that uLo never exceeds uHi.
            if (uLo > uHi)
            {
                var t = uLo;
                uLo = uHi;
                uHi = t;
            }

            // A level succeeds only with a positive width above 1e-9 ft.
            return uHi > uLo + 1e-9;
        }
    }
}
