/*
 * Builds the Hip Section 01 drawing in a Revit section view by working in the view's own 2D frame,
 * where U is the offset along RightDirection and V the offset along UpDirection, both measured
 * from the view origin. DrawHipSection01Boundary places the bottom chord and the members above it
 * from the bearing positions and from V values interpolated on the roof cut profile, falling back
 * to the projected cut rectangle. DrawHipBoundaryDebug splits the cut points into upper and lower
 * chains through CollapseUvDuplicatePoints and TryBuildHipBoundaryChains and overlays them with
 * labels. BuildHipSection01TopChain, TryInterpolateChainVAtU and
 * DrawHipSection01ContinuousRoofFinishBand operate on such chains, and TryIntersectLinesInSection
 * mitres the offset finish band at each interior vertex. The tuple lists are treated as (U, V,
 * model point).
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
        /// <summary>
        /// Returns V on the polyline through chainPts (Item1 = U, Item2 = V) at the given U by
        /// linear interpolation; for points (0, 10) and (2, 14) and u = 0.5, t = 0.25 and v = 11.
        /// It returns false for fewer than two points, for u more than 1 mm outside the U range, or
        /// when no segment brackets u within 1e-9, so a u inside the 1 mm margin but beyond the end
        /// points still returns false.
        /// </summary>
        bool TryInterpolateChainVAtU(List<Tuple<double, double, XYZ>> chainPts, double u, out double v)
        {
            // v stays 0 on every false return.
            v = 0;
            if (chainPts == null || chainPts.Count < 2)
                return false;
            // Sorting by U makes consecutive pairs neighbours in U whatever order the caller used;
            // the caller's list itself is not reordered.
            var o = chainPts.OrderBy(t => t.Item1).ToList();
            if (u < o[0].Item1 - MmToFeet(1) || u > o[o.Count - 1].Item1 + MmToFeet(1))
                return false;
            for (var i = 0; i + 1 < o.Count; i++)
            {
                var u0 = o[i].Item1;
                var u1 = o[i + 1].Item1;
                // Pairs with the same U are vertical steps that cannot be interpolated and would
                // divide by zero, so they are skipped.
                if (Math.Abs(u1 - u0) < 1e-9)
                    continue;
                if (u < Math.Min(u0, u1) - 1e-9 || u > Math.Max(u0, u1) + 1e-9)
                    continue;
                // The first bracketing segment wins, so at a shared vertex the segment on the
                // lower-U side supplies the value.
                var t = (u - u0) / (u1 - u0);
                v = o[i].Item2 + (o[i + 1].Item2 - o[i].Item2) * t;
                return true;
            }
            return false;
        }

        /// <summary>Hip Section 01: keep only lower-chain segments whose mid V lies above vMinTopSegment.</summary>
        static List<XYZ> BuildHipSection01TopChain(
            List<Tuple<double, double, XYZ>> lowerPts,
            XYZ origin,
            XYZ uDir,
            double vMinTopSegment)
        {
            var chain = new List<XYZ>();
            if (lowerPts == null || lowerPts.Count < 2)
                return chain;
            // Each segment is judged by the mean of its two end points' offsets along uDir; a mean
            // exactly equal to vMinTopSegment drops the segment.
            for (var i = 0; i + 1 < lowerPts.Count; i++)
            {
                var a = lowerPts[i].Item3;
                var b = lowerPts[i + 1].Item3;
                double segV = 0.5 * ((a - origin).DotProduct(uDir) + (b - origin).DotProduct(uDir));
                if (segV <= vMinTopSegment)
                    continue;
                // A start point is added only if it is more than 0.5 mm from the last kept point,
                // so touching segments share one vertex; after a dropped segment the next kept
                // start is appended and joined straight to the previous end.
                if (chain.Count == 0)
                    chain.Add(a);
                else if (chain[chain.Count - 1].DistanceTo(a) > MmToFeet(0.5))
                    chain.Add(a);
                chain.Add(b);
            }
            return chain;
        }

        /// <summary>
        /// Draws the roof finish band as two thin polylines offset from roofTopChain along its outward normal
        /// (at baseOffsetFromChordCenter and at baseOffsetFromChordCenter + finishThickness), closed at both ends.
        /// </summary>
        void DrawHipSection01ContinuousRoofFinishBand(Document doc, View view, XYZ origin, XYZ rDir, XYZ uDir,
            List<XYZ> roofTopChain,
            double baseOffsetFromChordCenter, double finishThickness)
        {
            if (roofTopChain == null || roofTopChain.Count < 2)
                return;

            // The view direction is the section's depth axis, so crossing a segment direction with
            // it yields a normal lying in the section plane.
            var p = view.ViewDirection.Normalize();
            int n = roofTopChain.Count;
            var dChain = new XYZ[n - 1];
            var outChain = new XYZ[n - 1];
            for (var i = 0; i + 1 < n; i++)
            {
                var sa = roofTopChain[i];
                var sb = roofTopChain[i + 1];
                var seg = sb - sa;
                double ln = seg.GetLength();
                // A zero-length segment, or one parallel to the view direction, has no usable
                // normal, and the whole band is abandoned before anything is drawn.
                if (ln < 1e-9)
                    return;
                var dH = seg / ln;
                dChain[i] = dH;
                var outw = dH.CrossProduct(p);
                if (outw.GetLength() < 1e-9)
                    return;
                outw = outw.Normalize();
                // Normals are flipped toward +uDir so the band lies on the upper side of the chain
                // whichever way the chain runs.
                if (outw.DotProduct(uDir) < 0)
                    outw = outw.Negate();
                outChain[i] = outw;
            }

            var pIn = new List<XYZ>(n);
            var pEx = new List<XYZ>(n);
            // End vertices touch only one segment, so they are offset along that segment's normal;
            // interior vertices are mitred in the loop below.
            pIn.Add(roofTopChain[0] + outChain[0] * baseOffsetFromChordCenter);
            pEx.Add(roofTopChain[0] + outChain[0] * (baseOffsetFromChordCenter + finishThickness));
            // At interior vertex k the offset lines of segments k-1 and k are intersected, keeping
            // the band at constant distance from both; at a right-angle corner with a 20 mm offset
            // the point lands 20√2 mm from the vertex.
            for (var k = 1; k < n - 1; k++)
            {
                var aIn = roofTopChain[k - 1] + outChain[k - 1] * baseOffsetFromChordCenter;
                var bIn = roofTopChain[k] + outChain[k] * baseOffsetFromChordCenter;
                XYZ xi;
                // Parallel adjacent segments give no intersection, so the midpoint of the two
                // offset points is used; for collinear segments both points equal the offset
                // vertex.
                if (!TryIntersectLinesInSection(origin, rDir, uDir, aIn, dChain[k - 1], bIn, dChain[k], out xi))
                    xi = (aIn + bIn) * 0.5;
                pIn.Add(xi);
                var aEx = roofTopChain[k - 1] + outChain[k - 1] * (baseOffsetFromChordCenter + finishThickness);
                var bEx = roofTopChain[k] + outChain[k] * (baseOffsetFromChordCenter + finishThickness);
                XYZ x2;
                if (!TryIntersectLinesInSection(origin, rDir, uDir, aEx, dChain[k - 1], bEx, dChain[k], out x2))
                    x2 = (aEx + bEx) * 0.5;
                pEx.Add(x2);
            }
            pIn.Add(roofTopChain[n - 1] + outChain[n - 2] * baseOffsetFromChordCenter);
            pEx.Add(roofTopChain[n - 1] + outChain[n - 2] * (baseOffsetFromChordCenter + finishThickness));

            // Draws n-1 lines along each offset polyline plus two end caps, 2n thin lines in
            // total.
            for (var i = 0; i + 1 < pIn.Count; i++)
                CreateMonoFinishThinDetailLine(doc, view, pIn[i], pIn[i + 1]);
            for (var i = 0; i + 1 < pEx.Count; i++)
                CreateMonoFinishThinDetailLine(doc, view, pEx[i], pEx[i + 1]);
            CreateMonoFinishThinDetailLine(doc, view, pIn[0], pEx[0]);
            CreateMonoFinishThinDetailLine(doc, view, pIn[pIn.Count - 1], pEx[pEx.Count - 1]);
        }

        /// <summary>
        /// Projects both lines onto the section plane, with x along rDir and z along uDir about
        /// origin, and solves pointA + t·dirA = pointB + s·dirB by Cramer's rule, needing only t.
        /// Example: A at (0,0) with direction (1,0) and B at (2,-1) with direction (0,1) give det =
        /// -1, t = 2 and hit (2,0).
        /// </summary>
        static bool TryIntersectLinesInSection(XYZ origin, XYZ rDir, XYZ uDir,
            XYZ pointA, XYZ dirA, XYZ pointB, XYZ dirB, out XYZ hit)
        {
            hit = null;
            double px1 = (pointA - origin).DotProduct(rDir);
            double pz1 = (pointA - origin).DotProduct(uDir);
            double px2 = (pointB - origin).DotProduct(rDir);
            double pz2 = (pointB - origin).DotProduct(uDir);
            double dx1 = dirA.DotProduct(rDir);
            double dz1 = dirA.DotProduct(uDir);
            double dx2 = dirB.DotProduct(rDir);
            double dz2 = dirB.DotProduct(uDir);
            // det is the determinant of [[dx1, -dx2], [dz1, -dz2]]; below 1e-12 the projected
            // directions are treated as parallel and hit stays null.
            double det = dx1 * (-dz2) - (-dx2) * dz1;
            if (Math.Abs(det) < 1e-12)
                return false;
            double rhsX = px2 - px1;
            double rhsZ = pz2 - pz1;
            double t = (rhsX * (-dz2) - (-dx2) * rhsZ) / det;
            // hit is built from the 3D pointA and dirA, so any component of dirA off the section
            // plane is carried into the result.
            hit = pointA + dirA * t;
            return true;
        }

        /// <summary>
        /// Asks which hip section to draw: CommandLink1 maps to Section01Jack and CommandLink2 to
        /// Section02Repeat, while Cancel or closing the dialog throws OperationCanceledException,
        /// so cancelling leaves through an exception instead of a return value.
        /// </summary>
        Hip01ChordResolution PromptHipSectionView()
        {
            var d = new TaskDialog("GALROLIA Roof - Hip View");
            d.MainInstruction = "Hip section orientation is uncertain.";
            d.MainContent = "Use Hip Section 01 (sloped/jack zone) or Hip Section 02 (repeat zone)?";
            d.CommonButtons = TaskDialogCommonButtons.Cancel;
            d.DefaultButton = TaskDialogResult.Cancel;
            d.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Hip Section 01");
            d.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Hip Section 02");
            var r = d.Show();
            if (r == TaskDialogResult.CommandLink2)
                return Hip01ChordResolution.Section02Repeat;
            if (r == TaskDialogResult.CommandLink1)
                return Hip01ChordResolution.Section01Jack;
            throw new OperationCanceledException();
        }

        /// <summary>
        /// Draws four timber members: the bottom chord between the bearing lines, one member rising
        /// from each bearing line to the points at 35% and 65% of the span, and a member joining
        /// those two points. Their end points come from V interpolated on the roof cut profile, or
        /// from the projected cut rectangle when that fails.
        /// </summary>
        void DrawHipSection01Boundary(Document doc, View view, XYZ left, XYZ right, Element roof)
        {
            XYZ outU, outL, inU, inL;
            int cGeo, cInt, cRaw;
            // If the cut rectangle cannot be computed, nothing is drawn; the counters in the
            // message show which stage of the geometry came up short.
            if (!TryComputeRoofCutRectangle(roof, view, out outU, out outL, out inU, out inL, out cGeo, out cInt, out cRaw))
            {
                TaskDialog.Show("Roof AI - Hip Section 01",
                    "Could not build roof cut rectangle from roof geometry.\n" +
                    "Solids: " + cGeo + "\nEdge intersections: " + cInt + "\nUnique cut points: " + cRaw +
                    "\nHIP / JACK RAFTERS TO SPECIALIST DESIGN");
                return;
            }

            var origin = view.Origin;
            var rDir = view.RightDirection.Normalize();
            var uDir = view.UpDirection.Normalize();
            // This half depth is passed to every CreateTimberOpaqueMember call below.
            double half = MmToFeet(ChordHalfDepthMm);

            var leftP = ProjectPointToViewPlane(view, left);
            var rightP = ProjectPointToViewPlane(view, right);
            // The chord V is the mean V of the two projected input points; chordUCenter, their
            // mean U, is used only for the bearing lookup.
            double bottomChordV = ((leftP - origin).DotProduct(uDir) + (rightP - origin).DotProduct(uDir)) * 0.5;
            double chordUCenter = ((leftP - origin).DotProduct(rDir) + (rightP - origin).DotProduct(rDir)) * 0.5;

            double bearingMinU;
            double bearingMaxU;
            // Without a bearing clear span, the left and right U values are ordered so that
            // bearingMinU <= bearingMaxU.
            if (!TryGetBearingInnerClearSpanU(doc, view, left, right, chordUCenter, out bearingMinU, out bearingMaxU))
            {
                bearingMinU = Math.Min((leftP - origin).DotProduct(rDir), (rightP - origin).DotProduct(rDir));
                bearingMaxU = Math.Max((leftP - origin).DotProduct(rDir), (rightP - origin).DotProduct(rDir));
            }

            // Bottom chord on the bearing U-lines
            var p1 = PointFromViewUv(origin, rDir, uDir, bearingMinU, bottomChordV);
            var p2 = PointFromViewUv(origin, rDir, uDir, bearingMaxU, bottomChordV);

            bool outlineFallback = false;
            var outUpperBottomHere = outU;
            var outLowerBottomHere = outL;
            var inUpperHere = inU;
            var inLowerHere = inL;
            double roofBandBottomMinV = 0;
            double roofBandBottomMaxV = 0;
            // Sample positions sit at 35% and 65% of the bearing span; bearings at U 0 and 10 ft
            // give 3.5 and 6.5 ft.
            double cUa = bearingMinU + (bearingMaxU - bearingMinU) * 0.35;
            double cUb = bearingMinU + (bearingMaxU - bearingMinU) * 0.65;
            double boundaryBandUPad = MmToFeet(1.0);

            List<XYZ> rawCut;
            int contG, intCt, rawCt;
            if (TryGetRoofCutProfilePoints(roof, view, out rawCut, out contG, out intCt, out rawCt) && rawCt >= 3)
            {
                // Both Hip 01 bottom lines must lie on the roof cut profile (not far-field extrapolations).
                var uvCutPoints = rawCut.Select(c => Hip01ViewUv(origin, rDir, uDir, c)).ToList();
                // Only points at or beyond the left bearing, less a 1 mm pad, are kept; no limit
                // is applied on the right.
                var nearField = uvCutPoints.Where(t => t.Item1 >= bearingMinU - boundaryBandUPad).ToList();
                // The strip width is the larger of 100 mm and 12% of the span, so 100 mm governs
                // for spans below about 833 mm.
                double strip = Math.Max(MmToFeet(100.0), (bearingMaxU - bearingMinU) * 0.12);

                double v0, v1, v2, v3;
                // Non-short-circuit & makes every call run, so all four out values are definitely
                // assigned before the branch reads them; ok is true only if all four succeed.
                bool ok =
                    TryInterpolateVAtUOnCutPoints(nearField, bearingMinU, strip, out v0) &
                    TryInterpolateVAtUOnCutPoints(nearField, bearingMaxU, strip, out v1) &
                    TryInterpolateVAtUOnCutPoints(nearField, cUa, strip, out v2) &
                    TryInterpolateVAtUOnCutPoints(nearField, cUb, strip, out v3);

                if (ok)
                {
                    inUpperHere = PointFromViewUv(origin, rDir, uDir, bearingMinU, v0);
                    inLowerHere = PointFromViewUv(origin, rDir, uDir, bearingMaxU, v1);
                    // Both top points use the mean of v2 and v3, which makes the member between
                    // them level in the view.
                    double vS = (v2 + v3) * 0.5;
                    outUpperBottomHere = PointFromViewUv(origin, rDir, uDir, cUa, vS);
                    outLowerBottomHere = PointFromViewUv(origin, rDir, uDir, cUb, vS);
                    // These band limits feed the debug dialog below.
                    roofBandBottomMinV = Math.Min(Math.Min(v0, v1), Math.Min(v2, v3));
                    roofBandBottomMaxV = Math.Max(Math.Max(v0, v1), Math.Max(v2, v3));
                }
                else
                    outlineFallback = true;
            }
            else
                outlineFallback = true;

            // The fallback uses the projected rectangle corners; an inner corner outside the
            // bearing span is moved to the nearest bearing U at its own V, while the outer corners
            // stay as projected.
            if (outlineFallback)
            {
                outUpperBottomHere = ProjectPointToViewPlane(view, outU);
                outLowerBottomHere = ProjectPointToViewPlane(view, outL);
                inUpperHere = ProjectPointToViewPlane(view, inU);
                inLowerHere = ProjectPointToViewPlane(view, inL);

                double uInUpper = (inUpperHere - origin).DotProduct(rDir);
                double uInLower = (inLowerHere - origin).DotProduct(rDir);
                if (uInUpper < bearingMinU)
                    inUpperHere = PointFromViewUv(origin, rDir, uDir, bearingMinU, (inUpperHere - origin).DotProduct(uDir));
                if (uInLower > bearingMaxU)
                    inLowerHere = PointFromViewUv(origin, rDir, uDir, bearingMaxU, (inLowerHere - origin).DotProduct(uDir));

                // In the fallback the lower band limit comes from the inner corners and the upper
                // limit from the outer corners.
                roofBandBottomMinV = Math.Min((inUpperHere - origin).DotProduct(uDir), (inLowerHere - origin).DotProduct(uDir));
                roofBandBottomMaxV = Math.Max((outUpperBottomHere - origin).DotProduct(uDir), (outLowerBottomHere - origin).DotProduct(uDir));
            }

            // This dialog appears on every run that reaches this point, before the members are
            // drawn, with values converted to mm.
            TaskDialog.Show(
                "Roof AI - Hip Section 01 Debug",
                "bottomChordV (mm): " + Math.Round(ToMm(bottomChordV), 1) + "\n" +
                "chosen roofBandBottomMinV (mm): " + Math.Round(ToMm(roofBandBottomMinV), 1) + "\n" +
                "chosen roofBandBottomMaxV (mm): " + Math.Round(ToMm(roofBandBottomMaxV), 1) + "\n" +
                "fallback used: " + outlineFallback);

            // Order: left slope from inUpper to outUpper, right slope from outLower to inLower,
            // the member between the 35% and 65% points, then the bottom chord.
            CreateTimberOpaqueMember(doc, view, inUpperHere, outUpperBottomHere, half);
            CreateTimberOpaqueMember(doc, view, outLowerBottomHere, inLowerHere, half);
            CreateTimberOpaqueMember(doc, view, outUpperBottomHere, outLowerBottomHere, half);
            CreateTimberOpaqueMember(doc, view, p1, p2, half);
        }

        /// <summary>
        /// Overlays the roof cut profile for inspection: the points are split into upper and lower
        /// chains, end returns are trimmed from the upper chain, the chains are drawn red and blue
        /// with U and L numbers, trimmed points get X labels and markers, and a dialog reports the
        /// counts and the classified type.
        /// </summary>
        void DrawHipBoundaryDebug(Document doc, View view, Element roof)
        {
            List<XYZ> rawCut;
            int contG, intCt, rawCt;
            if (!TryGetRoofCutProfilePoints(roof, view, out rawCut, out contG, out intCt, out rawCt))
            {
                TaskDialog.Show(
                    "Roof AI - Hip Boundary Debug",
                    "Could not derive roof cut profile points.\n" +
                    "Solids: " + contG + "\nIntersections: " + intCt + "\nPoints: " + rawCt);
                return;
            }

            var origin = view.Origin;
            var rDir = view.RightDirection.Normalize();
            var uDir = view.UpDirection.Normalize();

            // These counters come from TryGetRoofCutProfilePoints unchanged; intCt is shown as the
            // cut point count and rawCt as the unique point count.
            int cutPointCount = intCt;
            int uniquePointCount = rawCt;

            var rawUv = rawCut.Select(p => Hip01ViewUv(origin, rDir, uDir, p)).ToList();
            // Points within 0.5 mm of each other in both U and V are merged before the chains are
            // binned.
            var uvPts = CollapseUvDuplicatePoints(rawUv, MmToFeet(0.5));

            List<Tuple<double, double, XYZ>> upperPts;
            List<Tuple<double, double, XYZ>> lowerPts;
            int rejectedMixedCount;
            bool fallbackUsed = false;
            // When no chains can be built, the raw points are projected, sorted by U then V,
            // joined in that order and numbered, and upper and lower counts are reported as zero.
            if (!TryBuildHipBoundaryChains(uvPts, out upperPts, out lowerPts, out rejectedMixedCount))
            {
                fallbackUsed = true;
                // Fallback: ordered polyline around whole outline.
                var ordered = rawCut
                    .Select(p => ProjectPointToViewPlane(view, p))
                    .OrderBy(p => (p - origin).DotProduct(rDir))
                    .ThenBy(p => (p - origin).DotProduct(uDir))
                    .ToList();
                for (int i = 0; i + 1 < ordered.Count; i++)
                    CreateRedDebugDetailLine(doc, view, ordered[i], ordered[i + 1]);
                for (int i = 0; i < ordered.Count; i++)
                    AddNote(doc, view, ordered[i] + uDir * MmToFeet(MonoFaceBearingToleranceMm), (i + 1).ToString());

                // The reported edge count equals the lines drawn: one fewer than the points, and
                // zero when there are none.
                int edgeCountFallback = Math.Max(0, ordered.Count - 1);
                TaskDialog.Show(
                    "Roof AI - Hip Boundary Debug",
                    "cut point count: " + cutPointCount +
                    "\nunique point count: " + uniquePointCount +
                    "\nupper point count: 0" +
                    "\nlower point count: 0" +
                    "\nrejected/mixed points count: " + rejectedMixedCount +
                    "\nboundary edge count: " + edgeCountFallback +
                    "\nclassified type: Unknown" +
                    "\nfallback used: true");
                return;
            }

            // Remove short horizontal return lips on the upper (sloped) chain.
            upperPts = TrimUpperBoundaryEndReturns(upperPts, out List<Tuple<double, double, XYZ>> lipTrimXs);

            // Draw separated upper/lower chains clearly (no connector lines).
            for (int i = 0; i + 1 < upperPts.Count; i++)
                CreateRedDebugDetailLine(doc, view, upperPts[i].Item3, upperPts[i + 1].Item3);
            for (int i = 0; i + 1 < lowerPts.Count; i++)
                CreateBlueDebugDetailLine(doc, view, lowerPts[i].Item3, lowerPts[i + 1].Item3);

            for (int i = 0; i < upperPts.Count; i++)
                AddNote(doc, view, upperPts[i].Item3 + uDir * MmToFeet(MonoFaceBearingToleranceMm), "U" + (i + 1).ToString());
            // Lower labels sit below their points and upper labels above, so labels of both chains
            // at the same U stay apart.
            for (int i = 0; i < lowerPts.Count; i++)
                AddNote(doc, view, lowerPts[i].Item3 - uDir * MmToFeet(MonoFaceBearingToleranceMm), "L" + (i + 1).ToString());

            // Each trimmed point gets an X label 40 mm above it plus a marker drawn on the point.
            for (int i = 0; i < lipTrimXs.Count; i++)
            {
                AddNote(doc, view, lipTrimXs[i].Item3 + uDir * MmToFeet(40), "X" + (i + 1).ToString());
                DrawDebugXMarker(doc, view, lipTrimXs[i].Item3, MmToFeet(DefaultPitchDeg));
            }

            // Classification sees the trimmed upper chain, matching what was drawn.
            var classified = ClassifyHipBoundaryTypeFromChains(upperPts, lowerPts);
            TaskDialog.Show(
                "Roof AI - Hip Boundary Debug",
                "cut point count: " + cutPointCount +
                "\nunique point count: " + uniquePointCount +
                "\nupper point count: " + upperPts.Count +
                "\nlower point count: " + lowerPts.Count +
                "\nrejected/mixed points count: " + rejectedMixedCount +
                "\nboundary edge count: " + (Math.Max(0, upperPts.Count - 1) + Math.Max(0, lowerPts.Count - 1)) +
                "\nclassified type: " + classified +
                "\nfallback used: " + fallbackUsed);
        }

        /// <summary>
        /// Removes near-duplicates: after sorting by U then V, a point is kept only if no kept
        /// point lies within tol in both U and V, a box test and not a distance. The earlier point
        /// in sort order survives, so with tol 0.5 mm, (10.0, 5.0) and (10.3, 5.4) mm keep only the
        /// first. Null or empty input gives a new empty list.
        /// </summary>
        List<Tuple<double, double, XYZ>> CollapseUvDuplicatePoints(List<Tuple<double, double, XYZ>> pts, double tol)
        {
            if (pts == null || pts.Count == 0)
                return new List<Tuple<double, double, XYZ>>();
            var ord = pts.OrderBy(p => p.Item1).ThenBy(p => p.Item2).ToList();
            var outPts = new List<Tuple<double, double, XYZ>>();
            foreach (var p in ord)
            {
                // Each point is checked against every kept point, so the cost grows with the
                // square of the point count.
                bool dup = outPts.Any(q => Math.Abs(q.Item1 - p.Item1) <= tol && Math.Abs(q.Item2 - p.Item2) <= tol);
                if (!dup) outPts.Add(p);
            }
            return outPts;
        }

        /// <summary>
        /// Splits an outline into upper and lower chains by slicing it into U bins, each usable bin
        /// adding its highest point to the upper chain and its lowest to the lower chain. Fewer
        /// than four points or a U span under 5 mm returns false with both chains empty.
        /// </summary>
        bool TryBuildHipBoundaryChains(
            List<Tuple<double, double, XYZ>> uvPts,
            out List<Tuple<double, double, XYZ>> upperPts,
            out List<Tuple<double, double, XYZ>> lowerPts,
            out int rejectedMixedCount)
        {
            upperPts = new List<Tuple<double, double, XYZ>>();
            lowerPts = new List<Tuple<double, double, XYZ>>();
            rejectedMixedCount = 0;
            if (uvPts == null || uvPts.Count < 4)
                return false;

            double uMin = uvPts.Min(t => t.Item1);
            double uMax = uvPts.Max(t => t.Item1);
            double span = uMax - uMin;
            if (span < MmToFeet(5))
                return false;

            // Slice the outline into U bins; each bin yields its highest (upper) and lowest (lower) point.
            double step = Math.Max(MmToFeet(1.0), span * 0.025);
            int n = Math.Max(3, (int)Math.Ceiling(span / step));
            // The loop runs to k = n inclusive, so the bin starting at uMin + n·step catches the
            // point at uMax despite the half-open bin test.
            for (int k = 0; k <= n; k++)
            {
                double lo = uMin + k * step;
                var bin = uvPts.Where(p => p.Item1 >= lo && p.Item1 < lo + step).ToList();
                if (bin.Count == 0)
                    continue;
                // A lone point cannot supply both a top and a bottom point, so it counts as
                // rejected.
                if (bin.Count == 1)
                {
                    rejectedMixedCount++;
                    continue;
                }

                var binSorted = bin.OrderByDescending(p => p.Item2).ToList();
                var a = binSorted[0];
                var b = binSorted[binSorted.Count - 1];
                // A bin whose highest and lowest points differ by under 2 mm in V yields no
                // separate upper and lower point, and all of its points count as rejected.
                if (Math.Abs(a.Item2 - b.Item2) < MmToFeet(2))
                {
                    rejectedMixedCount += binSorted.Count;
                    continue;
                }

                upperPts.Add(a);
                lowerPts.Add(b);
                // Points between the top and bottom of a bin count as rejected.
                rejectedMixedCount += Math.Max(0, binSorted.Count - 2);
            }

            // Ensure monotonic stable chains.
            upperPts = upperPts.OrderBy(p => p.Item1).GroupBy(p => Math.Round(p.Item1 / MmToFeet(1.0))).Select(g => g.OrderByDescending(t => t.Item2).First()).ToList();
            lowerPts = lowerPts.OrderBy(p => p.Item1).GroupBy(p => Math.Round(p.Item1 / MmToFeet(1.0))).Select(g => g.OrderBy(t => t.Item2).First()).ToList();
            upperPts = RetainKinkPoints(upperPts, 0.08);
            lowerPts = RetainKinkPoints(lowerPts, 0.08);

            // Success needs at least two points left in each chain after filtering, even though
            // the lists are returned filled either way.
            return upperPts.Count >= 2 && lowerPts.Count >= 2;
        }
    }
}
