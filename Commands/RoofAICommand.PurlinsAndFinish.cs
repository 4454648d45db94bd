/*
 * Draws a roof section's purlins and roof-finish bands as view-specific detail geometry, and works
 * out the support bearing points those drawings start from. TryResolveRoofAndBearingsForOneClick
 * picks a roof and two raw bearing points. NormalizeBearingsToLevel puts both points on one shared
 * elevation in the view plane, optionally snapping them to nearby wall centerlines. The purlin and
 * finish routines then offset copies of each chord along a normal that points toward the view's up
 * side. GetRoofBelowWrapThickness limits that offset, and GetRoofExtentBeyondEave decides how far
 * finish lines run past the eaves. Every drawing call adds elements to the document, so these
 * methods assume the caller already has a Revit transaction open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>
        /// Readonly only fixes the list reference; its contents can still be added to or cleared
        /// during a run.
        /// </summary>
        private readonly List<string> _filledRegionFailureMessages = new List<string>();
        private string _gableKingpostAlignmentReport = "n/a";
        private string _lastRoofDrawFailureReason = "";
        private readonly StringBuilder _lastRoofDrawAuditExtras = new StringBuilder();
        /// <summary>
        /// Static, so one value is shared by every instance of this command in the Revit session,
        /// not reset per command object.
        /// </summary>
        private static string s_lastMultiRoofAudit = "";

        private void NormalizeBearingsToLevel(
            Document doc,
            View view,
            XYZ leftRaw,
            XYZ rightRaw,
            bool snapToNearestWall,
            out XYZ left,
            out XYZ right)
        {
            // Keep both support points on the same logical level axis in elevation and clip to the
            // wall network when a support point drifted outside. This prevents outlier chord runs.
            XYZ origin = view.Origin;
            // The view axes are normalized so the dot products below give distances in feet along
            // each axis.
            XYZ right0 = view.RightDirection.Normalize();
            XYZ up0 = view.UpDirection.Normalize();

            // Projecting first removes any depth along the view direction, so both bearings are
            // compared in the same 2D section frame.
            XYZ leftProjected = ProjectPointToViewPlane(view, leftRaw);
            XYZ rightProjected = ProjectPointToViewPlane(view, rightRaw);

            // u is the horizontal position and v the vertical position of each bearing, both
            // measured from view.Origin.
            double leftU = (leftProjected - origin).DotProduct(right0);
            double leftV = (leftProjected - origin).DotProduct(up0);
            double rightU = (rightProjected - origin).DotProduct(right0);
            double rightV = (rightProjected - origin).DotProduct(up0);

            // Both outputs reuse this single v, so the chord between them is always horizontal in
            // the view. Example: leftV 10 ft and rightV 12 ft give levelV 11 ft.
            double levelV = (leftV + rightV) * 0.5;
            // Only used below to spot a wide run that wall snapping squashed to almost nothing.
            double horizontalGap = Math.Abs(rightU - leftU);

            double clippedLeftU;
            double clippedRightU;
            if (snapToNearestWall)
            {
                // Each side snaps on its own; a side with no wall in range keeps its original u.
                double clippedLeftByWallU = TryGetNearestWallCenterlineX(doc, view, leftProjected, leftU);
                double clippedRightByWallU = TryGetNearestWallCenterlineX(doc, view, rightProjected, rightU);
                // Min/Max reorders the pair so the left output never lies to the right of the
                // right output, even if the inputs arrive swapped.
                clippedLeftU = Math.Min(clippedLeftByWallU, clippedRightByWallU);
                clippedRightU = Math.Max(clippedLeftByWallU, clippedRightByWallU);

                // If wall snapping collapsed a valid wide support run, preserve the original
                // horizontal extents so far wall-crossing members can still be materialized.
                if (horizontalGap >= MmToFeet(300.0) && (clippedRightU - clippedLeftU) < MmToFeet(100.0))
                {
                    // Example: bearings 3000 mm apart that both snap to the same wall end up 0 mm
                    // apart; since 3000 ≥ 300 and 0 < 100, the original u values are restored.
                    clippedLeftU = Math.Min(leftU, rightU);
                    clippedRightU = Math.Max(leftU, rightU);
                }
            }
            else
            {
                // Even without snapping the pair is reordered, so left u 5 and right u 2 come out
                // as left 2 and right 5.
                clippedLeftU = Math.Min(leftU, rightU);
                clippedRightU = Math.Max(leftU, rightU);
                // Without wall snapping the bearings keep their horizontal positions on the mean level.
                levelV = (leftV + rightV) * 0.5;
            }

            // Rebuilt from view coordinates, so the outputs always lie in the view plane, whatever
            // the raw points' depth.
            left = origin + right0 * clippedLeftU + up0 * levelV;
            right = origin + right0 * clippedRightU + up0 * levelV;
        }

        /// <summary>
        /// Returns the view-horizontal coordinate of the closest wall location-curve point within
        /// MaxWallSearchDistanceMm of the given point, or fallbackX when no wall is close enough.
        /// Walls without a curve location are skipped.
        /// </summary>
        private double TryGetNearestWallCenterlineX(Document doc, View view, XYZ point, double fallbackX)
        {
            double best = double.MaxValue;
            double bestX = fallbackX;
            double maxDistance = MmToFeet(MaxWallSearchDistanceMm);
            XYZ origin = view.Origin;
            XYZ right = view.RightDirection.Normalize();

            // The collector has no view filter, so it scans every wall in the document, including
            // walls that are not visible in this view.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Wall)))
            {
                Wall wall = e as Wall;
                if (wall == null)
                {
                    continue;
                }
                LocationCurve lc = wall.Location as LocationCurve;
                if (lc == null || lc.Curve == null)
                {
                    continue;
                }
                // Distance is measured in 3D from a view-plane point to the wall's centerline, so
                // a wall that lies far along the view depth can fall outside the search range even
                // if it lines up in the section.
                IntersectionResult ir = lc.Curve.Project(point);
                if (ir == null)
                {
                    continue;
                }
                double dist = ir.Distance;
                // The >= comparison means that when two walls are equally close, the first one
                // found keeps the match.
                if (dist > maxDistance || dist >= best)
                {
                    continue;
                }
                best = dist;
                XYZ projected = ir.XYZPoint;
                // Only the wall point's horizontal view coordinate is kept; its height is ignored
                // because the caller keeps its own level.
                bestX = (projected - origin).DotProduct(right);
            }

            return bestX;
        }

        /// <summary>
        /// Both rafters get the same spacing and offset. Finish lines are turned off here, so only
        /// the purlin squares are drawn.
        /// </summary>
        private void DrawPurlinsOnTopChords(
            Document doc,
            View view,
            XYZ rafterLeftStart,
            XYZ rafterLeftEnd,
            XYZ rafterRightStart,
            XYZ rafterRightEnd,
            Element roof)
        {
            double purlinSize = MmToFeet(PurlinSizeMm);
            double half = purlinSize * 0.5;
            double spacing = MmToFeet(PurlinSpacingMm);
            // Zero when the roof has no compound structure with a membrane layer; in that case the
            // chord half-depth offset alone decides how high the purlins sit.
            double roofBuildUpOffset = GetRoofBelowWrapThickness(roof);

            DrawPurlinsOnChordSegment(
                doc,
                view,
                rafterLeftStart,
                rafterLeftEnd,
                spacing,
                half,
                roofBuildUpOffset,
                includeRoofFinish: false,
                roof: roof);
            DrawPurlinsOnChordSegment(
                doc,
                view,
                rafterRightStart,
                rafterRightEnd,
                spacing,
                half,
                roofBuildUpOffset,
                includeRoofFinish: false,
                roof: roof);
        }

        /// <summary>
        /// Places purlin squares along the chord at whole multiples of spacing from start, shifted
        /// to the chord's upper side, and can optionally draw the finish band over them.
        /// </summary>
        private void DrawPurlinsOnChordSegment(
            Document doc,
            View view,
            XYZ start,
            XYZ end,
            double spacing,
            double purlinHalf,
            double roofBuildUpOffset,
            bool includeRoofFinish,
            Element roof)
        {
            XYZ chord = (end - start).Normalize();
            double chordLength = start.DistanceTo(end);
            // Chords shorter than three quarters of one spacing get no purlins at all.
            if (chordLength < spacing * 0.75)
            {
                return;
            }

            // The cross product with the view direction gives a vector in the view plane that is
            // perpendicular to the chord. It is zero when the chord runs along the view direction.
            XYZ topNormal = chord.CrossProduct(view.ViewDirection.Normalize());
            if (topNormal.GetLength() < 0.0001)
            {
                return;
            }
            topNormal = topNormal.Normalize();
            // Flipping toward view up makes the squares always land on the top face of the chord,
            // whichever way start and end are ordered.
            if (topNormal.DotProduct(view.UpDirection.Normalize()) < 0.0)
            {
                topNormal = -topNormal;
            }

            // Chord half-depth plus purlin half-size puts the square's bottom face on the chord's
            // top face.
            double offsetDistance = MmToFeet(ChordHalfDepthMm) + purlinHalf;
            if (roofBuildUpOffset > 0.0)
            {
                // The roof build-up can only pull purlins closer to the chord. Example: half-depth
                // 50 mm, purlin half 25 mm, build-up 20 mm gives min(75, 45) = 45 mm.
                offsetDistance = Math.Min(offsetDistance, roofBuildUpOffset + purlinHalf);
            }

            // Starts one spacing in from start and stops once fewer than 0.4 spacings remain.
            // Example: spacing 600 mm on a 2000 mm chord allows up to 1760 mm, so purlins sit at
            // 600 and 1200 mm.
            for (double along = spacing; along <= chordLength - spacing * 0.4; along += spacing)
            {
                XYZ center = start + chord * along + topNormal * offsetDistance;
                DrawPurlinSquare(doc, view, center, chord, topNormal, purlinHalf);
            }

            if (includeRoofFinish)
            {
                // The finish band uses the same normal and offset as the purlins, so it sits on
                // their top faces.
                DrawMonoRoofFinishClosed(doc, view, roof, start, end, topNormal, offsetDistance, purlinHalf);
            }
        }

        /// <summary>
        /// Returns the point distanceFeet from 'from' in the direction of 'toward'. It can go past
        /// 'toward'. When the two points coincide, 'from' is returned unchanged.
        /// </summary>
        private static XYZ MoveAlong(XYZ from, XYZ toward, double distanceFeet)
        {
            XYZ delta = toward - from;
            if (delta.GetLength() < 1e-9)
            {
                return from;
            }
            return from + delta.Normalize() * distanceFeet;
        }

        /// <summary>
        /// Unit vector pointing from the ridge back past the eave, which is the direction the
        /// finish overhang extends.
        /// </summary>
        private static XYZ GetChordOutwardEaveDir(XYZ eave, XYZ ridge)
        {
            return -(ridge - eave).Normalize();
        }

        /// <summary>
        /// Draws a closed two-line finish band over both gable slopes: each slope is extended past
        /// its eave, offset upward, and capped at the eave ends. A ridge join is added when the
        /// offset lines do not meet.
        /// </summary>
        private void DrawGableRoofFinishClosed(
            Document doc,
            View view,
            Element roof,
            XYZ bearingLeft,
            XYZ ridge,
            XYZ bearingRight)
        {
            double purlinHalf = MmToFeet(PurlinSizeMm) * 0.5;
            double roofBuildUpOffset = GetRoofBelowWrapThickness(roof);
            double offsetDistance = MmToFeet(ChordHalfDepthMm) + purlinHalf;
            if (roofBuildUpOffset > 0.0)
            {
                offsetDistance = Math.Min(offsetDistance, roofBuildUpOffset + purlinHalf);
            }

            // Both slope directions point from their bearing toward the ridge.
            XYZ left = (ridge - bearingLeft).Normalize();
            XYZ right = (ridge - bearingRight).Normalize();

            // As in the purlin routine, each slope gets its own upward normal; if either slope
            // runs along the view direction the whole finish is skipped.
            XYZ normalLeft = left.CrossProduct(view.ViewDirection.Normalize());
            if (normalLeft.GetLength() < 1e-9)
            {
                return;
            }
            normalLeft = normalLeft.Normalize();
            if (normalLeft.DotProduct(view.UpDirection.Normalize()) < 0.0)
            {
                normalLeft = -normalLeft;
            }

            XYZ normalRight = right.CrossProduct(view.ViewDirection.Normalize());
            if (normalRight.GetLength() < 1e-9)
            {
                return;
            }
            normalRight = normalRight.Normalize();
            if (normalRight.DotProduct(view.UpDirection.Normalize()) < 0.0)
            {
                normalRight = -normalRight;
            }

            // How far each slope extends past its eave comes from the roof's bounding box in this
            // view, not from the chord length.
            double extendLeft = GetRoofExtentBeyondEave(view, roof, bearingLeft, GetChordOutwardEaveDir(bearingLeft, ridge));
            double extendRight = GetRoofExtentBeyondEave(view, roof, bearingRight, GetChordOutwardEaveDir(bearingRight, ridge));
            XYZ leftOuter = bearingLeft + GetChordOutwardEaveDir(bearingLeft, ridge) * extendLeft;
            XYZ rightOuter = bearingRight + GetChordOutwardEaveDir(bearingRight, ridge) * extendRight;
            
            // Thickness of the finish band between its inner and outer lines.
            double shiftedInboardGap = MmToFeet(40.0);
            // Minimum gap between the two slope offsets at the ridge before a closing line is drawn.
            double closeActionThickness = MmToFeet(1.0);

            // offsetDistance is where purlin centers sit, so adding purlinHalf places the inner
            // finish line on the purlin tops. Example: 45 + 25 = 70 mm, and the outer line is at
            // 110 mm.
            double shiftedClearance = offsetDistance + purlinHalf;
            double shiftedSpan = shiftedClearance + shiftedInboardGap;
            // Inner line first, then outer line. Each call joins its two slopes at the ridge on
            // its own.
            DrawGableShiftedRoofFinishPair(doc, view, leftOuter, ridge, rightOuter, normalLeft, normalRight, shiftedClearance, closeActionThickness);
            DrawGableShiftedRoofFinishPair(doc, view, leftOuter, ridge, rightOuter, normalLeft, normalRight, shiftedSpan, closeActionThickness);

            // Close the finish band at both outer eave ends.
            CreateDetailLine(
                doc,
                view,
                ProjectPointToViewPlane(view, leftOuter + normalLeft * shiftedClearance),
                ProjectPointToViewPlane(view, leftOuter + normalLeft * shiftedSpan));
            // Right-hand eave cap, matching the left one above, so the band is closed at both
            // ends.
            CreateDetailLine(
                doc,
                view,
                ProjectPointToViewPlane(view, rightOuter + normalRight * shiftedClearance),
                ProjectPointToViewPlane(view, rightOuter + normalRight * shiftedSpan));
        }

        /// <summary>
        /// Same band as DrawGableRoofFinishClosed, but it starts exactly at the bearings with no
        /// eave extension. The two slopes meet at a mitred peak found by line intersection instead
        /// of a flat ridge join.
        /// </summary>
        private void DrawGableSection01RoofFinishTrimmed(
            Document doc,
            View view,
            Element roof,
            XYZ bearingLeft,
            XYZ ridge,
            XYZ bearingRight)
        {
            double purlinHalf = MmToFeet(PurlinSizeMm) * 0.5;
            double roofBuildUpOffset = GetRoofBelowWrapThickness(roof);
            double offsetDistance = MmToFeet(ChordHalfDepthMm) + purlinHalf;
            if (roofBuildUpOffset > 0.0)
            {
                offsetDistance = Math.Min(offsetDistance, roofBuildUpOffset + purlinHalf);
            }
            // These slope directions are also passed on as line directions for the apex
            // intersection, so they must point from each bearing toward the ridge.
            XYZ left = (ridge - bearingLeft).Normalize();
            XYZ right = (ridge - bearingRight).Normalize();
            XYZ normalLeft = left.CrossProduct(view.ViewDirection.Normalize());
            if (normalLeft.GetLength() < 1e-9)
            {
                return;
            }
            normalLeft = normalLeft.Normalize();
            if (normalLeft.DotProduct(view.UpDirection.Normalize()) < 0.0)
            {
                // Negate gives the same result as the unary minus used in the other routines.
                normalLeft = normalLeft.Negate();
            }
            XYZ normalRight = right.CrossProduct(view.ViewDirection.Normalize());
            if (normalRight.GetLength() < 1e-9)
            {
                return;
            }
            normalRight = normalRight.Normalize();
            if (normalRight.DotProduct(view.UpDirection.Normalize()) < 0.0)
            {
                normalRight = normalRight.Negate();
            }
            // The bearings are used as they are, so the finish stops flush with the supports.
            XYZ out0 = bearingLeft;
            XYZ outN = bearingRight;
            XYZ vo = view.Origin;
            XYZ vr = view.RightDirection.Normalize();
            XYZ vu = view.UpDirection.Normalize();
            double finalInboardGap = MmToFeet(40.0);
            double clearance = offsetDistance + purlinHalf;
            double span = clearance + finalInboardGap;
            // Held at zero, so the clearance and span offsets below pass through unchanged.
            double slopeVerticalOffset = 0.0;
            // Inner line of the band, sitting on the purlin tops.
            DrawGableSection01ShiftedRoofFinishPair(
                doc,
                view,
                out0,
                ridge,
                outN,
                left,
                right,
                normalLeft,
                normalRight,
                clearance + slopeVerticalOffset,
                vo,
                vr,
                vu);
            // Outer line, finalInboardGap (40 mm) further out along each normal.
            DrawGableSection01ShiftedRoofFinishPair(
                doc,
                view,
                out0,
                ridge,
                outN,
                left,
                right,
                normalLeft,
                normalRight,
                span + slopeVerticalOffset,
                vo,
                vr,
                vu);

            double clearanceOffset = clearance + slopeVerticalOffset;
            double spanOffset = span + slopeVerticalOffset;
            // Caps at each bearing join the inner and outer lines, so the band is closed at both
            // ends.
            CreateDetailLine(
                doc,
                view,
                ProjectPointToViewPlane(view, out0 + normalLeft * clearanceOffset),
                ProjectPointToViewPlane(view, out0 + normalLeft * spanOffset));
            CreateDetailLine(
                doc,
                view,
                ProjectPointToViewPlane(view, outN + normalRight * clearanceOffset),
                ProjectPointToViewPlane(view, outN + normalRight * spanOffset));
        }

        /// <summary>
        /// Works out the upward normal and the purlin offset for a single-slope chord, then hands
        /// off to the overload that draws the band. It does nothing if the chord runs along the
        /// view direction.
        /// </summary>
        private void DrawMonoRoofFinishClosed(
            Document doc,
            View view,
            Element roof,
            XYZ chordLow,
            XYZ chordHigh)
        {
            double purlinHalf = MmToFeet(PurlinSizeMm) * 0.5;
            double roofBuildUpOffset = GetRoofBelowWrapThickness(roof);
            double offsetDistance = MmToFeet(ChordHalfDepthMm) + purlinHalf;
            if (roofBuildUpOffset > 0.0)
            {
                offsetDistance = Math.Min(offsetDistance, roofBuildUpOffset + purlinHalf);
            }

            // Low-to-high order only sets which way the chord runs; the flip below makes the
            // normal point toward view up either way.
            XYZ normal = (chordHigh - chordLow).Normalize().CrossProduct(view.ViewDirection.Normalize());
            if (normal.GetLength() < 1e-9)
            {
                return;
            }
            normal = normal.Normalize();
            if (normal.DotProduct(view.UpDirection.Normalize()) < 0.0)
            {
                normal = -normal;
            }

            DrawMonoRoofFinishClosed(doc, view, roof, chordLow, chordHigh, normal, offsetDistance, purlinHalf);
        }

        /// <summary>
        /// Extends the chord past both ends by the roof's extent in each direction. It then draws a
        /// four-line closed band: two offset lines parallel to the chord plus a cap at each end.
        /// </summary>
        private void DrawMonoRoofFinishClosed(
            Document doc,
            View view,
            Element roof,
            XYZ chordStart,
            XYZ chordEnd,
            XYZ normal,
            double normalOffset,
            double purlinHalf)
        {
            XYZ chordDir = (chordEnd - chordStart).Normalize();
            // Coincident end points give no direction, so nothing is drawn.
            if (chordStart.DistanceTo(chordEnd) < 1e-6)
            {
                return;
            }

            // The start end extends backward and the end end extends forward, each measured
            // against the roof's own bounding box.
            double extendLow = GetRoofExtentBeyondEave(view, roof, chordStart, -chordDir);
            double extendHigh = GetRoofExtentBeyondEave(view, roof, chordEnd, chordDir);
            XYZ chordLow = chordStart - chordDir * extendLow;
            XYZ chordHigh = chordEnd + chordDir * extendHigh;

            // Band thickness. Example: normalOffset 45 mm and purlinHalf 25 mm put the lines at 70
            // mm and 110 mm off the chord.
            double shiftedInboardGap = MmToFeet(40.0);
            double surfaceOffset = normalOffset + purlinHalf;
            double action = surfaceOffset + shiftedInboardGap;

            // Lower and upper finish lines, closed at both ends.
            CreateDetailLine(doc, view, ProjectPointToViewPlane(view, chordLow + normal * surfaceOffset), ProjectPointToViewPlane(view, chordHigh + normal * surfaceOffset));
            // Outer line of the band; the next two lines cap its low and high ends.
            CreateDetailLine(doc, view, ProjectPointToViewPlane(view, chordLow + normal * action), ProjectPointToViewPlane(view, chordHigh + normal * action));
            CreateDetailLine(doc, view, ProjectPointToViewPlane(view, chordLow + normal * surfaceOffset), ProjectPointToViewPlane(view, chordLow + normal * action));
            CreateDetailLine(doc, view, ProjectPointToViewPlane(view, chordHigh + normal * surfaceOffset), ProjectPointToViewPlane(view, chordHigh + normal * action));
        }

        /// <summary>
        /// Draws one offset line per slope from the outer eave point to the ridge, then joins the
        /// two ridge ends when they are further apart than closeActionThickness.
        /// </summary>
        private void DrawGableShiftedRoofFinishPair(
            Document doc,
            View view,
            XYZ leftOuter,
            XYZ ridge,
            XYZ rightOuter,
            XYZ normalLeft,
            XYZ normalRight,
            double offset,
            double closeActionThickness)
        {
            XYZ p1l = ProjectPointToViewPlane(view, leftOuter + normalLeft * offset);
            // Both slope lines end above the same ridge point but along different normals, so on a
            // pitched gable their ends do not meet.
            XYZ p2l = ProjectPointToViewPlane(view, ridge + normalLeft * offset);
            XYZ q1r = ProjectPointToViewPlane(view, ridge + normalRight * offset);
            XYZ q2r = ProjectPointToViewPlane(view, rightOuter + normalRight * offset);
            CreateDetailLine(doc, view, p1l, p2l);
            CreateDetailLine(doc, view, q1r, q2r);

            // Join the two slope offsets at the ridge when they do not meet.
            if (p2l.DistanceTo(q1r) > closeActionThickness)
            {
                // For symmetric slopes at angle θ the gap is 2·offset·sinθ. Example: at 30° with a
                // 70 mm offset the ends are 70 mm apart, so a flat join is drawn across the ridge.
                CreateDetailLine(doc, view, p2l, q1r);
            }
        }

        /// <summary>
        /// Offsets both slope lines from their bearings and draws each one up to a shared apex.
        /// Where the offset lines can be intersected in the section, they meet in a sharp peak.
        /// </summary>
        private void DrawGableSection01ShiftedRoofFinishPair(
            Document doc,
            View view,
            XYZ bearingLeft,
            XYZ ridge,
            XYZ bearingRight,
            XYZ leftDir,
            XYZ rightDir,
            XYZ normalLeft,
            XYZ normalRight,
            double offset,
            XYZ viewOrigin,
            XYZ viewRight,
            XYZ viewUp)
        {
            XYZ leftStart = bearingLeft + normalLeft * offset;
            XYZ rightStart = bearingRight + normalRight * offset;
            // Fallback apex: the midpoint of the two ridge-offset points, used when the lines
            // cannot be intersected.
            XYZ apex = (ridge + normalLeft * offset + (ridge + normalRight * offset)) * 0.5;
            // The intersection is computed in section coordinates from each offset start along its
            // slope direction. Example: symmetric 30° slopes with a 70 mm offset meet about 70 /
            // cos 30° ≈ 81 mm above the ridge.
            if (TryIntersectLinesInSection(viewOrigin, viewRight, viewUp, leftStart, leftDir, rightStart, rightDir, out XYZ hit))
            {
                apex = hit;
            }

            XYZ leftProjected = ProjectPointToViewPlane(view, leftStart);
            XYZ rightProjected = ProjectPointToViewPlane(view, rightStart);
            XYZ apexProjected = ProjectPointToViewPlane(view, apex);
            // Only two lines per call, so no separate ridge join is needed.
            CreateDetailLine(doc, view, leftProjected, apexProjected);
            CreateDetailLine(doc, view, rightProjected, apexProjected);
        }

        /// <summary>
        /// Returns, in feet, how far the roof reaches past an eave point along an outward direction
        /// in this view. It uses RoofFinishDefaultEaveExtendMm when that distance cannot be
        /// measured or is under 1 mm, and caps the result at 12000 mm.
        /// </summary>
        private double GetRoofExtentBeyondEave(
            View view,
            Element roof,
            XYZ eavePoint,
            XYZ outwardUnit)
        {
            double defaultExtend = MmToFeet(RoofFinishDefaultEaveExtendMm);
            // A missing roof or zero-length direction skips the measurement and uses the default.
            if (roof == null || outwardUnit == null || outwardUnit.GetLength() < 1e-9)
            {
                return defaultExtend;
            }

            outwardUnit = outwardUnit.Normalize();
            XYZ eaveOnView = ProjectPointToViewPlane(view, eavePoint);

            // The view-specific box is tried first; a null or disabled box falls back to the model
            // box.
            BoundingBoxXYZ box = roof.get_BoundingBox(view);
            if (box == null || box.Enabled != true)
            {
                box = roof.get_BoundingBox(null);
            }
            if (box == null || box.Enabled != true)
            {
                return defaultExtend;
            }

            // Outward extent in this view: max dot of roof AABB corners against outward unit.
            // Bounding box can be loose or view-clipped; fall back to the default extension
            // when the solid does not protrude past the eave.
            double bestDot = 0.0;
            // All eight corner combinations of the axis-aligned box are tested.
            double[] xs = { box.Min.X, box.Max.X };
            double[] ys = { box.Min.Y, box.Max.Y };
            double[] zs = { box.Min.Z, box.Max.Z };
            foreach (double x in xs)
            {
                foreach (double y in ys)
                {
                    foreach (double z in zs)
                    {
                        XYZ corner = new XYZ(x, y, z);
                        // Corners are projected into the view plane so the distance is compared in
                        // the same section frame as the eave point.
                        XYZ cornerView = ProjectPointToViewPlane(view, corner);
                        double d = (cornerView - eaveOnView).DotProduct(outwardUnit);
                        // bestDot starts at zero, so corners on the inward side never count.
                        // Example: if corners project up to 600 mm beyond the eave, 600 mm in feet
                        // is returned.
                        if (d > bestDot)
                        {
                            bestDot = d;
                        }
                    }
                }
            }

            if (bestDot < MmToFeet(1.0))
            {
                return defaultExtend;
            }

            // Long diagonals on large plans can exaggerate extent; cap keeps finish lines near roof.
            double maxExtend = MmToFeet(12000.0);
            if (bestDot > maxExtend)
            {
                return maxExtend;
            }
            return bestDot;
        }

        /// <summary>
        /// Convenience overload: brings the fill to the front and does not collect any element ids.
        /// </summary>
        private void DrawPurlinSquare(Document doc, View view, XYZ center, XYZ chordDir, XYZ normalDir, double halfSize)
        {
            DrawPurlinSquare(doc, view, center, chordDir, normalDir, halfSize, true, trackIdsForSendToBack: null);
        }

        /// <summary>
        /// Draws one purlin cross-section as a square with a solid fill and an outline. When a list
        /// is given, it collects the created ids so the caller can reorder them later.
        /// </summary>
        private void DrawPurlinSquare(
            Document doc,
            View view,
            XYZ center,
            XYZ chordDir,
            XYZ normalDir,
            double halfSize,
            bool bringFilledRegionToFront,
            List<ElementId> trackIdsForSendToBack)
        {
            XYZ c = chordDir.Normalize();
            XYZ n = normalDir.Normalize();

            // The corners go round the square in order in the chord/normal frame, so the four
            // lines below join end to start and form a closed loop.
            XYZ p1 = ProjectPointToViewPlane(view, center - c * halfSize - n * halfSize);
            XYZ p2 = ProjectPointToViewPlane(view, center + c * halfSize - n * halfSize);
            XYZ p3 = ProjectPointToViewPlane(view, center + c * halfSize + n * halfSize);
            XYZ p4 = ProjectPointToViewPlane(view, center - c * halfSize + n * halfSize);

            CurveLoop loop = new CurveLoop();
            // Line.CreateBound rejects segments shorter than Revit's short-curve tolerance, so
            // halfSize must stay above that.
            loop.Append(Line.CreateBound(p1, p2));
            loop.Append(Line.CreateBound(p2, p3));
            loop.Append(Line.CreateBound(p3, p4));
            loop.Append(Line.CreateBound(p4, p1));

            // An invalid ElementId return is treated as "no fill created" and is not tracked.
            ElementId solidFilledRegionId = ApplySolidWhiteTimberFill(doc, view, loop, true, bringFilledRegionToFront);
            if (trackIdsForSendToBack != null && solidFilledRegionId != ElementId.InvalidElementId)
            {
                trackIdsForSendToBack.Add(solidFilledRegionId);
            }
            // The outline receives the same tracking list, so the outline can be reordered
            // together with the fill.
            DrawRectangleOutlineFromLoop(doc, view, loop, trackIdsForSendToBack);
        }

        /// <summary>
        /// Same square as DrawPurlinSquare, but the fill is not brought to the front and no outline
        /// is drawn; only the fill id is tracked.
        /// </summary>
        private void DrawMonoPurlinSquare(
            Document doc,
            View view,
            XYZ center,
            XYZ chordDir,
            XYZ normalDir,
            double halfSize,
            List<ElementId> trackIdsForSendToBack)
        {
            XYZ c = chordDir.Normalize();
            XYZ n = normalDir.Normalize();

            XYZ p1 = ProjectPointToViewPlane(view, center - c * halfSize - n * halfSize);
            XYZ p2 = ProjectPointToViewPlane(view, center + c * halfSize - n * halfSize);
            XYZ p3 = ProjectPointToViewPlane(view, center + c * halfSize + n * halfSize);
            XYZ p4 = ProjectPointToViewPlane(view, center - c * halfSize + n * halfSize);

            CurveLoop loop = new CurveLoop();
            loop.Append(Line.CreateBound(p1, p2));
            loop.Append(Line.CreateBound(p2, p3));
            loop.Append(Line.CreateBound(p3, p4));
            loop.Append(Line.CreateBound(p4, p1));

            ElementId solidFilledRegionId = ApplySolidWhiteTimberFill(doc, view, loop, true, false);
            if (trackIdsForSendToBack != null && solidFilledRegionId != ElementId.InvalidElementId)
            {
                trackIdsForSendToBack.Add(solidFilledRegionId);
            }
        }

        /// <summary>
        /// Returns, in feet, the total width of the roof type's compound layers after its first
        /// membrane layer. Returns 0 for non-RoofBase elements and for types without a compound
        /// structure, layers or a membrane.
        /// </summary>
        private double GetRoofBelowWrapThickness(Element roof)
        {
            RoofBase roofBase = roof as RoofBase;
            if (roofBase == null)
            {
                return 0.0;
            }

            RoofType roofType = roofBase.RoofType;
            if (roofType == null)
            {
                return 0.0;
            }

            CompoundStructure cs = roofType.GetCompoundStructure();
            if (cs == null)
            {
                return 0.0;
            }

            IList<CompoundStructureLayer> layers = cs.GetLayers();
            if (layers == null || layers.Count == 0)
            {
                return 0.0;
            }

            // The below-side thickness is the sum of all layers listed after the first membrane layer.
            int membraneIndex = -1;
            // Only the first membrane counts; any later membrane widths are added into the sum.
            for (int i = 0; i < layers.Count; i++)
            {
                CompoundStructureLayer layer = layers[i];
                if (layer != null && layer.Function == MaterialFunctionAssignment.Membrane)
                {
                    membraneIndex = i;
                    break;
                }
            }
            if (membraneIndex < 0)
            {
                return 0.0;
            }

            double below = 0.0;
            for (int i = membraneIndex + 1; i < layers.Count; i++)
            {
                // Example: layers finish 20, membrane 0, insulation 100, deck 25 mm give 125 mm.
                // Negative widths are treated as zero.
                below += Math.Max(0.0, layers[i].Width);
            }

            return below;
        }

        /// <summary>
        /// Revit stores lengths internally in feet. Example: 304.8 mm converts to 1.0.
        /// </summary>
        private static double MmToFeet(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

        /// <summary>
        /// Inverse of MmToFeet: 1.0 internal foot gives 304.8 mm.
        /// </summary>
        private double ToMm(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);

        /// <summary>
        /// π radians gives 180.
        /// </summary>
        private double RadToDeg(double rad) => rad * 180.0 / Math.PI;

        private static double DegToRad(double deg) => deg * Math.PI / 180.0;

        /// <summary>
        /// Places a text note at the point using whichever text note type the collector returns
        /// first. It silently does nothing when the document has no text note types.
        /// </summary>
        private void AddNote(Document doc, View view, XYZ point, string text)
        {
            TextNoteType type = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .FirstOrDefault();
            if (type == null)
            {
                return;
            }

            // TextNote.Create must run inside an open Revit transaction.
            TextNote.Create(doc, view.Id, point, text, type.Id);
        }

        /// <summary>
        /// A2 one-click: chooses the roof to materialize and resolves support bearing world points
        /// (sloped chord rays through gable, or wall cut rectangle / cut profile for other modeled roofs).
        /// If several roofs have valid cut polylines on this view, picks the one with the most
        /// visible cut vertices (ties: earliest ElementId).
        /// </summary>
        private bool TryResolveRoofAndBearingsForOneClick(
            Document doc,
            View view,
            out Element roof,
            out XYZ leftRaw,
            out XYZ rightRaw,
            out string failureReason)
        {
            // Outputs start null so a false return leaves nothing half-set for the caller.
            roof = null;
            leftRaw = null;
            rightRaw = null;
            failureReason = "";
            if (doc == null || view == null)
            {
                failureReason = "nullDocumentOrView";
                return false;
            }

            // Only roofs whose Name matches the fixed marker name, ignoring case, are candidates;
            // every other roof in the project is ignored.
            List<Element> roofs = new FilteredElementCollector(doc)
                .OfClass(typeof(RoofBase))
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(r => string.Equals(r.Name, "00_UNIVERSAL_ONE_CLICK_DUMMY_ROOF", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The category query catches roof elements that the RoofBase class filter missed. It
            // applies the same name filter.
            if (roofs.Count == 0)
            {
                // Some roof family types are category-only in this environment and do not derive from RoofBase.
                roofs = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Roofs)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(r => string.Equals(r.Name, "00_UNIVERSAL_ONE_CLICK_DUMMY_ROOF", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            if (roofs.Count == 0)
            {
                failureReason = "No modeled roof found in project";
                return false;
            }

            Element bestRoof = null;
            int bestScore = -1;
            // Score is the yw value from the cut profile. Because the comparison is strict, the
            // first candidate in collector order keeps the lead on ties.
            for (int i = 0; i < roofs.Count; i++)
            {
                Element r = roofs[i];
                // Roofs whose profile fails, has yw below 2, or has fewer than two points cannot
                // win.
                if (!TryGetRoofCutProfilePoints(
                    r,
                    view,
                    out List<XYZ> pointsUv,
                    out int segW,
                    out int segH,
                    out int yw) || yw < 2 || pointsUv == null || pointsUv.Count < 2)
                {
                    continue;
                }

                int score = yw;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestRoof = r;
                }
            }

            // If no candidate has a usable profile, the first collected roof is still chosen, so
            // the fallbacks below run for it.
            if (bestRoof == null)
            {
                bestRoof = roofs[0];
            }
            roof = bestRoof;

            // First choice: the west and east points of the cut rectangle become left and right.
            if (TryComputeRoofCutRectangle(
                roof,
                view,
                out _,
                out _,
                out XYZ cutEast,
                out XYZ cutWest,
                out _,
                out _,
                out _))
            {
                if (cutWest != null && cutEast != null)
                {
                    leftRaw = cutWest;
                    rightRaw = cutEast;
                    return true;
                }
            }

            // Second choice: the first and last cut-profile points, in the order the profile
            // returns them.
            if (TryGetRoofCutProfilePoints(
                roof,
                view,
                out List<XYZ> fallbackRoofPoints,
                out _,
                out _,
                out _)
                && fallbackRoofPoints != null
                && fallbackRoofPoints.Count >= 2)
            {
                leftRaw = fallbackRoofPoints[0];
                rightRaw = fallbackRoofPoints[fallbackRoofPoints.Count - 1];
                return true;
            }

            // Last resort: bearings are taken from the roof bounding box; the view box is
            // preferred when it is not null.
            BoundingBoxXYZ bb = roof.get_BoundingBox(view) ?? roof.get_BoundingBox(null);
            if (bb == null)
            {
                failureReason = "Could not resolve roof cut bearings";
                return false;
            }

            XYZ origin = view.Origin;
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            double minU = double.MaxValue;
            double maxU = double.MinValue;
            double minV = double.MaxValue;
            // All eight box corners are needed because the view may be rotated against the model
            // axes.
            XYZ[] corners = new XYZ[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
            };
            for (int i = 0; i < corners.Length; i++)
            {
                XYZ projected = ProjectPointToViewPlane(view, corners[i]);
                double u = (projected - origin).DotProduct(right);
                double v = (projected - origin).DotProduct(up);
                if (u < minU) { minU = u; }
                if (u > maxU) { maxU = u; }
                if (v < minV) { minV = v; }
            }
            // Both bearings sit at the lowest projected height, at the horizontal extremes.
            // Example: corners spanning u −2 to 8 ft with lowest v 10 ft give left (−2, 10) and
            // right (8, 10) in view coordinates.
            leftRaw = origin + right * minU + up * minV;
            rightRaw = origin + right * maxU + up * minV;
            return true;
        }

    }
}
