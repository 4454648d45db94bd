/*
 * Classifies hip roof cross-sections from boundary points expressed in view coordinates (u along
 * the view's right direction, v along its up direction) and draws timber truss members into a
 * Revit view. Each point is a tuple of u, v and a world point, as
 * DrawHipSection01ChordsFromValidatedBoundary builds them. ClassifyHipTrussSectionForSection02
 * sorts the upper points by u and runs an ordered series of checks that returns the first
 * classification reached; ArgMaxVIndex, TriangleSpanBalanceRatio and
 * DetectHipUpperHorizontalOrPlateau feed it. PromptHipSection01Versus02Truss lets the user pick a
 * mode and throws on cancel. Section 02 draws from a lower chain it is given, while Section 01
 * derives its own chain from the roof cut profile; both finish with the continuous roof finish
 * band.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>
        /// Deterministic Section 02 hip classification (view UV: v = vertical, +v up).
        /// Valid hip triangle requires 3 upper points: eaves, apex, eaves with apex above both bases.
        /// </summary>
        private static HipSection02ValidationResult ClassifyHipTrussSectionForSection02(
            List<Tuple<double, double, XYZ>> upperPts)
        {
            // The result starts as Uncertain with a zero ratio, and each early return overwrites
            // only the fields its branch needs, so UpperPointCount and HasUpperFlatTop keep
            // whatever was computed before that return.
            var result = new HipSection02ValidationResult
            {
                Classification = HipSectionClassification.Uncertain,
                Reason = "Uncertain",
                TriangleSpanRatio = 0.0
            };

            // Fewer than three points cannot form eaves, apex and eaves; the count is recorded (0
            // for null) and Uncertain is returned with HasUpperFlatTop left at its default.
            if (upperPts == null || upperPts.Count < 3)
            {
                result.UpperPointCount = upperPts?.Count ?? 0;
                return result;
            }

            // Sorting by u puts the two eaves at the first and last index and, with three points,
            // the candidate apex at index 1; the caller's list is not reordered.
            var ordered = upperPts.OrderBy(p => p.Item1).ToList();
            result.UpperPointCount = ordered.Count;

            var uMin = ordered[0].Item1;
            var uMax = ordered[ordered.Count - 1].Item1;
            var spanU = uMax - uMin;
            var maxV = ordered.Max(p => p.Item2);
            var eavesV0 = ordered[0].Item2;
            var eavesV1 = ordered[ordered.Count - 1].Item2;

            // Flat-top detection runs before any branch so the flag is reported even on the
            // span-too-small return.
            result.HasUpperFlatTop = DetectHipUpperHorizontalOrPlateau(ordered, maxV);

            // A section whose u extent is narrower than one purlin size is too small to judge and
            // stays Uncertain.
            if (spanU < MmToFeet(PurlinSizeMm))
            {
                result.Classification = HipSectionClassification.Uncertain;
                result.Reason = "Uncertain (span too small)";
                result.TriangleSpanRatio = 0.0;
                return result;
            }

            // Order matters: more than three points means Type 2 before the flat-top or apex tests
            // are reached, and the ratio is measured at the highest point.
            if (ordered.Count > 3)
            {
                result.Classification = HipSectionClassification.HipSection01Type2;
                result.Reason = "Hip Section 01 / Type 2 (>3 upper boundary points)";
                var peakIdx = ArgMaxVIndex(ordered);
                result.TriangleSpanRatio = TriangleSpanBalanceRatio(ordered, peakIdx, spanU, uMin, uMax);
                return result;
            }

            // Even with exactly three points, a level or plateau top is treated as Type 2 rather
            // than a triangle.
            if (result.HasUpperFlatTop)
            {
                result.Classification = HipSectionClassification.HipSection01Type2;
                result.Reason = "Hip Section 01 / Type 2 (horizontal / plateau top)";
                var peakIdx = ArgMaxVIndex(ordered);
                result.TriangleSpanRatio = TriangleSpanBalanceRatio(ordered, peakIdx, spanU, uMin, uMax);
                return result;
            }

            if (ordered.Count != 3)
            {
                result.Classification = HipSectionClassification.Uncertain;
                result.Reason = "Uncertain (need 3 upper points for full triangle)";
                int peakIdx = ArgMaxVIndex(ordered);
                result.TriangleSpanRatio = TriangleSpanBalanceRatio(ordered, peakIdx, spanU, uMin, uMax);
                return result;
            }

            // The middle point must sit at least 1 mm above each eave; for example, eaves at v 0
            // and 0.5 ft with the middle at 0.5 ft fail because it is not above the right eave.
            var vMiddle = ordered[1].Item2;
            if (vMiddle < eavesV0 + MmToFeet(1.0) || vMiddle < eavesV1 + MmToFeet(1.0))
            {
                result.Classification = HipSectionClassification.HipSection01Type2;
                result.Reason = "Hip Section 01 / Type 2 (no single middle apex)";
                result.TriangleSpanRatio = TriangleSpanBalanceRatio(ordered, ArgMaxVIndex(ordered), spanU, uMin, uMax);
                return result;
            }

            var uApex = ordered[1].Item1;
            var uMid = (uMin + uMax) * 0.5;
            // The apex may sit at most 16% of the span from mid-span; with uMin 0 and uMax 10, an
            // apex at u 6.5 gives 1.5 / 10 = 0.15 and passes, while u 7 gives 0.2 and becomes Type
            // 2.
            if (Math.Abs(uApex - uMid) / spanU > 0.16)
            {
                result.Classification = HipSectionClassification.HipSection01Type2;
                result.Reason = "Hip Section 01 / Type 2 (apex not centered on span)";
                result.TriangleSpanRatio = TriangleSpanBalanceRatio(ordered, 1, spanU, uMin, uMax);
                return result;
            }

            // The ratio is the shorter side over the whole span, so 0.5 is centred; an apex at u
            // 6.5 on a 0–10 span gives 3.5 / 10 = 0.35.
            double leftSpan = uApex - uMin;
            double rightSpan = uMax - uApex;
            result.TriangleSpanRatio = Math.Min(leftSpan, rightSpan) / spanU;
            if (result.TriangleSpanRatio < 0.32)
            {
                result.Classification = HipSectionClassification.HipSection01Type2;
                result.Reason = "Hip Section 01 / Type 2 (triangle does not span roof width)";
                return result;
            }

            var apexV = ordered[1].Item2;
            // The required rise is the larger of 200 mm and 7% of the span; for a 10 ft span that
            // is 0.7 ft, and an apex lower than that above either eave is Uncertain, not Type 2.
            var minRise = Math.Max(MmToFeet(200.0), spanU * 0.07);
            if (apexV - eavesV0 < minRise || apexV - eavesV1 < minRise)
            {
                result.Classification = HipSectionClassification.Uncertain;
                result.Reason = "Uncertain (apex rise vs eaves marginal)";
                return result;
            }

            // Within an 8 mm tolerance the left side must rise to the apex and the right side must
            // fall from it.
            var monoTol = MmToFeet(8.0);
            if (ordered[1].Item2 < ordered[0].Item2 - monoTol || ordered[2].Item2 > ordered[1].Item2 + monoTol)
            {
                result.Classification = HipSectionClassification.Uncertain;
                result.Reason = "Uncertain (slopes not monotonic)";
                return result;
            }

            // Each side needs a rise-over-run of at least 0.04; the run is floored at 1 mm so an
            // apex sharing u with an eave does not divide by zero. For example, a 0.3 ft rise over
            // a 10 ft run gives 0.03 and is Uncertain.
            const double minSlopeRiseOverRun = 0.04;
            double leftRun = leftSpan;
            double rightRun = rightSpan;
            if ((ordered[1].Item2 - ordered[0].Item2) / Math.Max(leftRun, MmToFeet(1.0)) < minSlopeRiseOverRun
                || (ordered[1].Item2 - ordered[2].Item2) / Math.Max(rightRun, MmToFeet(1.0)) < minSlopeRiseOverRun)
            {
                result.Classification = HipSectionClassification.Uncertain;
                result.Reason = "Uncertain (slopes too shallow for full triangle)";
                return result;
            }

            // This is the only path that yields HipSection02, and the only one that sets
            // DominantApexPoint, to the middle vertex's world point.
            result.Classification = HipSectionClassification.HipSection02;
            result.Reason = "Hip Section 02 (full dominant triangle)";
            result.DominantApexPoint = ordered[1].Item3;
            return result;
        }

        /// <summary>
        /// Returns the first index of the highest v, so ties keep the earliest; an empty list
        /// yields 0, which TriangleSpanBalanceRatio's range check then turns into a ratio of 0.
        /// </summary>
        private static int ArgMaxVIndex(List<Tuple<double, double, XYZ>> ordered)
        {
            int j = 0;
            for (int i = 1; i < ordered.Count; i++)
            {
                if (ordered[i].Item2 > ordered[j].Item2)
                    j = i;
            }

            return j;
        }

        /// <summary>Apex centering / span usage: 0.5 = apex centered on the span, 0 = apex at one end of the span along u.</summary>
        private static double TriangleSpanBalanceRatio(List<Tuple<double, double, XYZ>> ordered, int peakIdx, double uSpan, double uMin, double uMax)
        {
            // An index out of range or a near-zero span returns 0 instead of indexing or dividing.
            if (peakIdx < 0 || peakIdx >= ordered.Count || uSpan < 1e-9)
                return 0.0;
            var u = ordered[peakIdx].Item1;
            var left = u - uMin;
            var right = uMax - u;
            // Example: uMin 0, uMax 10 and a peak at u 3 give min(3, 7) / 10 = 0.3.
            return Math.Min(left, right) / uSpan;
        }

        /// <summary>True when the top of the upper chain is approximately horizontal in view u/v (flat or plateau top).</summary>
        private static bool DetectHipUpperHorizontalOrPlateau(List<Tuple<double, double, XYZ>> ordered, double maxV)
        {
            // Two independent tests: any adjacent pair near the top that is nearly level, or a
            // group of near-top points spread widely in u.
            double plateauAtTopTol = MmToFeet(22.0);
            const double maxVSpanSlope = 0.11;

            for (int i = 0; i + 1 < ordered.Count; i++)
            {
                double du = Math.Abs(ordered[i + 1].Item1 - ordered[i].Item1);
                double dv = Math.Abs(ordered[i + 1].Item2 - ordered[i].Item2);
                // Pairs closer than 12 mm in u are skipped so tiny steps do not count as level,
                // and a pair whose midpoint v is more than 22 mm below the top is ignored.
                if (du < MmToFeet(12.0))
                    continue;
                if ((ordered[i].Item2 + ordered[i + 1].Item2) * 0.5 < maxV - plateauAtTopTol)
                    continue;
                // A pair counts as flat when its slope is under 0.11 and it is at least 30 mm
                // long; du 0.5 ft with dv 0.04 ft gives 0.08 and returns true.
                if (dv / du < maxVSpanSlope && du >= MmToFeet(30.0))
                    return true;
            }

            // Fallback: points within 22 mm of the top that spread more than 55 mm in u count as a
            // plateau even when they are not adjacent.
            var atTop = ordered.Where(p => p.Item2 >= maxV - plateauAtTopTol).ToList();
            if (atTop.Count >= 2)
            {
                double spanU = atTop.Max(p => p.Item1) - atTop.Min(p => p.Item1);
                if (spanU > MmToFeet(55.0))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Among points within the tolerance of the highest v, picks the one closest to the middle
        /// of the chain's end u values, with ties keeping the earlier; it returns false only for
        /// null or empty input.
        /// </summary>
        private static bool TryGetDominantUpperApexForHipSection02(List<Tuple<double, double, XYZ>> upperPts, out XYZ ridgeWorld)
        {
            ridgeWorld = null;
            if (upperPts == null || upperPts.Count == 0)
                return false;

            var ordered = upperPts.OrderBy(p => p.Item1).ToList();
            double maxV = ordered.Max(p => p.Item2);
            double uC = (ordered[0].Item1 + ordered[ordered.Count - 1].Item1) * 0.5;
            double tol = MmToFeet(MonoFaceBearingToleranceMm);

            int bestIdx = -1;
            double bestU = double.MaxValue;
            for (int i = 0; i < ordered.Count; i++)
            {
                if (ordered[i].Item2 < maxV - tol)
                    continue;
                double du = Math.Abs(ordered[i].Item1 - uC);
                if (bestIdx < 0 || du < bestU)
                {
                    bestU = du;
                    bestIdx = i;
                }
            }

            // If no point passed the tolerance filter, the first point with the highest v is used
            // instead.
            if (bestIdx < 0)
            {
                bestIdx = 0;
                for (int i = 1; i < ordered.Count; i++)
                {
                    if (ordered[i].Item2 > ordered[bestIdx].Item2)
                        bestIdx = i;
                }
            }

            ridgeWorld = ordered[bestIdx].Item3;
            return true;
        }

        /// <summary>
        /// Delegates to the gable Fink drawing with the flag set to false, discarding its out
        /// value, and passes the ridge taken from the roof profile as the apex.
        /// </summary>
        private void DrawHipSection02FinkGableStyleWrapper(
            Document doc,
            View view,
            XYZ left,
            XYZ right,
            XYZ ridgeFromRoofProfile,
            Element roof)
        {
            TryDrawFinkGableTruss(doc, view, left, right, ridgeFromRoofProfile, roof, false, out _);
        }

        /// <summary>
        /// Section 02 hip: truss along the lower boundary chain — bottom chord, king post from bottom center to the peak height,
        /// V-web from bottom center to the slope midpoints, sloping chords, purlins and roof finish band.
        /// </summary>
        private bool TryDrawHipSection02TrussFromLowerBoundary(
            Document doc,
            View view,
            XYZ left,
            XYZ right,
            Element roof,
            List<Tuple<double, double, XYZ>> lowerPts)
        {
            // At least three lower points are needed so an interior peak can exist between the two
            // ends.
            if (lowerPts == null || lowerPts.Count < 3 || roof == null)
                return false;

            var chain = lowerPts.OrderBy(p => p.Item1).ToList();
            int peakIdx;
            // The strict rule needs an interior peak more than 2 mm above both ends; otherwise the
            // highest interior vertex is accepted anyway, and the debug dialog reports which rule
            // was used.
            bool usedStrictPeak = TryGetHipSection02LowerChainApexIndex(chain, out peakIdx);
            if (!usedStrictPeak)
            {
                peakIdx = HipSection02ResolveFallbackInteriorPeakIndex(chain);
                if (peakIdx < 1 || peakIdx > chain.Count - 2)
                    return false;
            }

            var origin = view.Origin;
            var viewRight = view.RightDirection.Normalize();
            var viewUp = view.UpDirection.Normalize();
            // The u extents come from the left and right arguments projected into the view, not
            // from the chain, and the bottom chord spans exactly these extents.
            double uLeftExt = (ProjectPointToViewPlane(view, left) - origin).DotProduct(viewRight);
            double uRightExt = (ProjectPointToViewPlane(view, right) - origin).DotProduct(viewRight);
            double uMin = Math.Min(uLeftExt, uRightExt);
            double uMax = Math.Max(uLeftExt, uRightExt);
            if (uMax - uMin < MmToFeet(PurlinSizeMm))
                return false;

            double uf = chain[0].Item1;
            double uHi = chain[chain.Count - 1].Item1;
            // Clamping keeps the u values handed to TryInterpolateChainVAtU inside the chain's own
            // u range when the extents reach past the chain.
            double ClampToChainU(double u)
            {
                return Math.Min(Math.Max(u, uf), uHi);
            }

            double uLeftChord = ClampToChainU(uMin);
            double uRightChord = ClampToChainU(uMax);
            if (!TryInterpolateChainVAtU(chain, uLeftChord, out double innerVAtMinU)
                || !TryInterpolateChainVAtU(chain, uRightChord, out double innerVAtMaxU))
                return false;

            // The bottom chord is horizontal at the mean of the chain's v at both ends; for
            // example, v 1.0 and 1.4 give 1.2.
            double bottomChordV = (innerVAtMinU + innerVAtMaxU) * 0.5;
            var chordLeft = PointFromViewUv(origin, viewRight, viewUp, uMin, bottomChordV);
            var chordRight = PointFromViewUv(origin, viewRight, viewUp, uMax, bottomChordV);
            var peakPoint = chain[peakIdx].Item3;
            double chordDepth = MmToFeet(ChordHalfDepthMm);
            double webDepth = MmToFeet(WebHalfDepthMm);

            double uMid = (uMin + uMax) * 0.5;
            var bottomCenter = PointFromViewUv(origin, viewRight, viewUp, uMid, bottomChordV);
            double peakV = (ProjectPointToViewPlane(view, peakPoint) - origin).DotProduct(viewUp);
            // The king post is vertical at mid-span and reaches the peak's height, not the peak
            // point itself, so an off-centre peak leaves its top beside the apex.
            var kingPostTop = PointFromViewUv(origin, viewRight, viewUp, uMid, peakV);
            // Web targets are the arc-length midpoints of each side, measured along the chain from
            // its end to the peak.
            var leftSlopeMid = HipPointAtArcLengthFractionAlongChainSubchain(chain, 0, peakIdx, 0.5);
            var rightSlopeMid = HipPointAtArcLengthFractionAlongChainSubchain(chain, peakIdx, chain.Count - 1, 0.5);
            double minWebLength = MmToFeet(5.0);
            // Webs are drawn only when both would be at least 5 mm long.
            bool webDrawn = bottomCenter.DistanceTo(leftSlopeMid) >= minWebLength
                && bottomCenter.DistanceTo(rightSlopeMid) >= minWebLength
                && peakIdx > 0
                && peakIdx < chain.Count - 1;

            double purlinHalfSize = MmToFeet(PurlinSizeMm) * 0.5;
            var verticalSpacing = MmToFeet(PurlinSpacingMm);
            var roofBelowThickness = GetRoofBelowWrapThickness(roof);

            // The two loops together visit every chain segment exactly once, left of the peak and
            // then from the peak rightward.
            for (int i = 0; i < peakIdx; i++)
                DrawPurlinsOnChordSegment(doc, view, chain[i].Item3, chain[i + 1].Item3, verticalSpacing, purlinHalfSize, roofBelowThickness, false, roof);
            for (int i = peakIdx; i + 1 < chain.Count; i++)
                DrawPurlinsOnChordSegment(doc, view, chain[i].Item3, chain[i + 1].Item3, verticalSpacing, purlinHalfSize, roofBelowThickness, false, roof);

            if (webDrawn)
            {
                DrawMember(doc, view, bottomCenter, leftSlopeMid, webDepth);
                DrawMember(doc, view, bottomCenter, rightSlopeMid, webDepth);
            }

            // The king post and bottom chord are drawn whether or not the webs were.
            DrawMember(doc, view, bottomCenter, kingPostTop, webDepth);
            DrawMember(doc, view, chordLeft, chordRight, chordDepth);

            bool leftSlopingChordDrawn = false;
            bool rightSlopingChordDrawn = false;
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                var p1 = chain[i].Item3;
                var p2 = chain[i + 1].Item3;
                // Zero-length segments are skipped; the flags record whether each side, split at
                // the peak index, received at least one chord for the debug dialog.
                if (p1.DistanceTo(p2) < 1e-6)
                    continue;
                DrawMember(doc, view, p1, p2, chordDepth);
                if (i < peakIdx)
                    leftSlopingChordDrawn = true;
                else
                    rightSlopingChordDrawn = true;
            }

            var outerSlopeWorldsLower = chain.Select(p => p.Item3).ToList();
            // The finish band is offset by the chord half depth plus one purlin size and drawn 40
            // mm thick along the chain's world points.
            var roofBandOuterWorldZLower = chordDepth + MmToFeet(PurlinSizeMm);
            DrawHipSection01ContinuousRoofFinishBand(
                doc,
                view,
                origin,
                viewRight,
                viewUp,
                outerSlopeWorldsLower,
                roofBandOuterWorldZLower,
                MmToFeet(40.0));

            // A debug dialog is shown after every successful draw, before returning true.
            ShowRoofDebugDialog(
                "Roof AI - Hip Section 02 (debug)",
                $"lowerBoundaryPointCount: {chain.Count}\nstrictPeakRuleUsed: {usedStrictPeak}\npeakIdx: {peakIdx}\nleftSlopingChordDrawn: {leftSlopingChordDrawn}\nrightSlopingChordDrawn: {rightSlopingChordDrawn}\nwebDrawn: {webDrawn}");
            return true;
        }

        /// <summary>
        /// Fallback peak index for the Section 02 truss: largest V among the interior points of the U-sorted chain.
        /// </summary>
        private static int HipSection02ResolveFallbackInteriorPeakIndex(List<Tuple<double, double, XYZ>> chainOrderedByU)
        {
            // Null gives n = 0 and -1; otherwise only indices 1 to n-2 are scanned and ties keep
            // the lowest index, so the ends can never be chosen.
            int n = chainOrderedByU?.Count ?? 0;
            if (n < 3)
                return -1;

            int best = 1;
            for (int i = 2; i < n - 1; i++)
            {
                if (chainOrderedByU[i].Item2 > chainOrderedByU[best].Item2)
                    best = i;
            }

            return best;
        }

        /// <summary>
        /// Walks the polyline of world points between the two indices and returns the point at the
        /// given fraction of its total 3D length; with segments of 3 and 5 and a fraction of 0.5,
        /// the target 4 lands in the second segment at t = (4 - 3) / 5 = 0.2.
        /// </summary>
        private static XYZ HipPointAtArcLengthFractionAlongChainSubchain(
            List<Tuple<double, double, XYZ>> chainOrderedByU,
            int iStart,
            int iEndInclusive,
            double fraction01)
        {
            // An invalid range returns the first point, or XYZ.Zero for an empty list, instead of
            // throwing.
            if (chainOrderedByU == null || chainOrderedByU.Count == 0 || iStart < 0 || iEndInclusive >= chainOrderedByU.Count || iStart > iEndInclusive)
                return chainOrderedByU != null && chainOrderedByU.Count > 0 ? chainOrderedByU[0].Item3 : XYZ.Zero;

            // The fraction is clamped to the range 0 to 1.
            double f = Math.Min(Math.Max(fraction01, 0.0), 1.0);
            if (iStart == iEndInclusive)
                return chainOrderedByU[iStart].Item3;

            double L = 0.0;
            for (int i = iStart; i < iEndInclusive; i++)
                L += chainOrderedByU[i].Item3.DistanceTo(chainOrderedByU[i + 1].Item3);
            // A subchain of coincident points has no length, so its end point is returned.
            if (L < 1e-9)
                return chainOrderedByU[iEndInclusive].Item3;

            double target = L * f;
            double accumulated = 0.0;
            for (int i = iStart; i < iEndInclusive; i++)
            {
                var a = chainOrderedByU[i].Item3;
                var b = chainOrderedByU[i + 1].Item3;
                double d = a.DistanceTo(b);
                if (d < 1e-9)
                    continue;
                // The small tolerance keeps rounding in the running sum from skipping past the
                // last segment; the final return covers any remainder.
                if (accumulated + d >= target - 1e-9)
                {
                    double t = (target - accumulated) / d;
                    return a + (b - a) * t;
                }

                accumulated += d;
            }

            return chainOrderedByU[iEndInclusive].Item3;
        }

        /// <summary>
        /// Hip Section 02 only: interior apex of the lower chain — at least three U-sorted vertices,
        /// with the highest interior vertex more than 2 mm above both end points.
        /// </summary>
        private static bool TryGetHipSection02LowerChainApexIndex(List<Tuple<double, double, XYZ>> chainOrderedByU, out int peakIdx)
        {
            peakIdx = -1;
            if (chainOrderedByU == null || chainOrderedByU.Count < 3)
                return false;

            int n = chainOrderedByU.Count;
            // Only interior vertices are scanned, and a strict comparison makes ties keep the
            // earliest; the variable name stands as is.
            double lightestMaxV = double.MinValue;
            for (int i = 1; i < n - 1; i++)
            {
                double vi = chainOrderedByU[i].Item2;
                if (vi > lightestMaxV)
                {
                    lightestMaxV = vi;
                    peakIdx = i;
                }
            }

            if (peakIdx < 0)
                return false;

            // The peak must exceed each end's v by more than 2 mm, or no strict apex is reported.
            double eps = MmToFeet(2.0);
            if (lightestMaxV <= chainOrderedByU[0].Item2 + eps
                || lightestMaxV <= chainOrderedByU[n - 1].Item2 + eps)
                return false;

            return true;
        }

        /// <summary>
        /// Asks whether to use Hip Section 01 or Hip Section 02; true for Section 02, false for Section 01.
        /// Throws <see cref="OperationCanceledException"/> when the dialog is cancelled.
        /// </summary>
        private bool PromptHipSection01Versus02Truss()
        {
            // Cancel is both the only common button and the default, so only an explicit
            // command-link choice picks a section.
            var dlg = new TaskDialog("GALROLIA Roof - Hip section type")
            {
                MainInstruction = "Use Hip Section 01 or Hip Section 02?",
                MainContent =
                    "Section 01: hip jack truss along the lower roof boundary (current stable mode).\n" +
                    "Section 02: gable-like triangular cut — king post, V-web from bottom center, purlins, roof finish (same style as Gable Section 01).\n\n" +
                    "Choose based on whether this section is a true triangular gable cut or a hip/jack profile.",
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel
            };
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Hip Section 01");
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Hip Section 02 (gable-style)");
            var r = dlg.Show();
            if (r == TaskDialogResult.CommandLink2)
                return true;
            if (r == TaskDialogResult.CommandLink1)
                return false;
            // Any other result, including closing the dialog, throws, so callers must catch
            // OperationCanceledException to abort cleanly.
            throw new OperationCanceledException();
        }

        /// <summary>
        /// Hip Section 01: vertical members at side-frame spacing, bottom chord, purlins and chord segments along the
        /// validated lower boundary, and the continuous roof finish band.
        /// </summary>
        private void DrawHipSection01ChordsFromValidatedBoundary(
            Document doc,
            View view,
            XYZ left,
            XYZ right,
            Element roof)
        {
            // If the cut profile cannot be derived, the diagnostic counts are shown and nothing is
            // drawn.
            if (!TryGetRoofCutProfilePoints(roof, view, out var cutPts, out var solidsCount, out var intersectionsCount, out var reachedPointsCount))
            {
                TaskDialog.Show(
                    "Roof AI - Hip Section 01",
                    $"Could not derive roof cut profile points.\nSolids: {solidsCount}\nIntersections: {intersectionsCount}\nPoints: {reachedPointsCount}");
                return;
            }

            var origin = view.Origin;
            var viewRight = view.RightDirection.Normalize();
            var viewUp = view.UpDirection.Normalize();

            var chordDepth = MmToFeet(ChordHalfDepthMm);
            // Each cut point is projected onto the view plane and stored as u, v and the projected
            // point, so Item3 here is the projected point rather than the raw cut point.
            var raw = cutPts.Select(p =>
            {
                var q = ProjectPointToViewPlane(view, p);
                return Tuple.Create((q - origin).DotProduct(viewRight), (q - origin).DotProduct(viewUp), q);
            }).ToList();
            // Points within 0.5 mm of each other in u and v are collapsed before the chains are
            // built.
            var cuts = CollapseUvDuplicatePoints(raw, MmToFeet(0.5));
            // Only the lower chain (hipCorner) and the rejected count are used from the chain
            // builder.
            if (TryBuildHipBoundaryChains(cuts, out _, out var hipCorner, out var hipBoundaryRejected))
            {
                if (hipCorner.Count < 2)
                {
                    TaskDialog.Show(
                        "Roof AI - Hip Section 01",
                        $"Validated lower boundary is too short for chord creation.\nretained lower point count: {hipCorner.Count}");
                    return;
                }

                var leftPts = ProjectPointToViewPlane(view, left);
                var rightPts = ProjectPointToViewPlane(view, right);
                double uLeftExt = (leftPts - origin).DotProduct(viewRight);
                double uRightExt = (rightPts - origin).DotProduct(viewRight);
                double uMin = Math.Min(uLeftExt, uRightExt);
                double uMax = Math.Max(uLeftExt, uRightExt);

                // The sorted copy is used only for end interpolation; the later loops walk
                // hipCorner in the order the chain builder produced.
                var ordered = hipCorner.OrderBy(p => p.Item1).ToList();

                var minU = ordered[0].Item1;
                var maxU = ordered[ordered.Count - 1].Item1;
                double uLeftChord = Math.Min(Math.Max(uMin, minU), maxU);
                double uRightChord = Math.Min(Math.Max(uMax, minU), maxU);
                double innerVAtLeft, innerVAtRight;
                double innerVTop;
                // If either end interpolation fails, the chord height falls back to the mean v of
                // the projected left and right points.
                if (TryInterpolateChainVAtU(ordered, uLeftChord, out innerVAtLeft)
                    && TryInterpolateChainVAtU(ordered, uRightChord, out innerVAtRight))
                    innerVTop = (innerVAtLeft + innerVAtRight) * 0.5;
                else
                {
                    var orias = origin;
                    innerVTop = ((leftPts - orias).DotProduct(viewUp) + (rightPts - orias).DotProduct(viewUp)) * 0.5;
                }

                // chordCenterV sits 2 mm above the bottom chord; segments whose mid v is at or
                // below it count as lying on the chord line and get no purlins or sloping chord.
                var chordCenterV = innerVTop + MmToFeet(2.0);
                var wChordK = MmToFeet(19.05);
                var stepK = MmToFeet(SideFrameSpacingMm);
                double bandUWidth = Math.Max(0.0, uMax - uMin);
                // Vertical lines are floor(width / step) + 1, at least one, centred on the band; a
                // width of 10 with a step of 3 gives 4 lines, an offset of 0.5 and u values of
                // 0.5, 3.5, 6.5 and 9.5 from uMin.
                int folkLinesCount = Math.Max(1, (int)Math.Floor(bandUWidth / stepK) + 1);
                double firstUOffset = (bandUWidth - ((folkLinesCount - 1) * stepK)) * 0.5;

                var topChordCenter = innerVTop + chordDepth;
                for (int lineIdx = 0; lineIdx < folkLinesCount; lineIdx++)
                {
                    double uCurrent = uMin + firstUOffset + (lineIdx * stepK);
                    if (uCurrent < uMin - MmToFeet(1.0) || uCurrent > uMax + MmToFeet(1.0))
                        continue;

                    double chordTopCenter;
                    // Each vertical runs from one chord depth above the bottom chord up to one
                    // chord depth below the chain, and is skipped where that length would be 1 mm
                    // or less, such as near the eaves.
                    if (!TryInterpolateChainVAtU(hipCorner, uCurrent, out chordTopCenter))
                        continue;
                    double chordBottomCenter = chordTopCenter - chordDepth;
                    if (chordBottomCenter <= topChordCenter + MmToFeet(1.0))
                        continue;

                    var start = PointFromViewUv(origin, viewRight, viewUp, uCurrent, topChordCenter);
                    var end = PointFromViewUv(origin, viewRight, viewUp, uCurrent, chordBottomCenter);
                    CreateTimberOpaqueMember(doc, view, start, end, wChordK);
                }

                var bottomChordLeft = PointFromViewUv(origin, viewRight, viewUp, uMin, innerVTop);
                var bottomChordRight = PointFromViewUv(origin, viewRight, viewUp, uMax, innerVTop);
                // The bottom chord spans the full left-to-right extents at innerVTop.
                CreateTimberOpaqueMember(doc, view, bottomChordLeft, bottomChordRight, chordDepth);

                var purlinHalfSize = MmToFeet(PurlinSizeMm) * 0.5;
                var purlinSpacing = MmToFeet(PurlinSpacingMm);
                var chordFinishThickness = MmToFeet(40.0);
                var minPurlinRise = MmToFeet(3.0);
                var purlinIds = new List<ElementId>();
                for (int i = 0; i + 1 < hipCorner.Count; i++)
                {
                    var p1 = hipCorner[i].Item3;
                    var p2 = hipCorner[i + 1].Item3;
                    double v1 = (p1 - origin).DotProduct(viewUp);
                    double v2 = (p2 - origin).DotProduct(viewUp);
                    if (((v1 + v2) * 0.5) <= chordCenterV)
                        continue;

                    var segDir = p2 - p1;
                    var segLen = segDir.GetLength();
                    if (segLen < 1e-6)
                        continue;

                    var segUnit = segDir / segLen;
                    // The outward normal lies in the view plane and is flipped to point upward, so
                    // purlins sit on the top face of each slope.
                    var outward = segUnit.CrossProduct(view.ViewDirection.Normalize());
                    if (outward.GetLength() < 1e-9)
                        continue;

                    outward = outward.Normalize();
                    if (outward.DotProduct(viewUp) < 0.0)
                        outward = outward.Negate();

                    // Segments rising 3 mm or less, or shorter than three-quarters of the spacing,
                    // get no purlins.
                    if (Math.Abs(v2 - v1) <= minPurlinRise || segLen < purlinSpacing * 0.75)
                        continue;

                    var purlinBase = p1 + outward * (chordDepth + purlinHalfSize);
                    // Purlins start one spacing from p1 and stop 0.4 spacing short of p2; a
                    // segment of 10 with a spacing of 3 places them at 3 and 6, since 9 exceeds
                    // 8.8.
                    for (double s = purlinSpacing; s <= segLen - purlinSpacing * 0.4; s += purlinSpacing)
                    {
                        var purlinCenter = purlinBase + segUnit * s;
                        DrawMonoPurlinSquare(doc, view, purlinCenter, segUnit, outward, purlinHalfSize, purlinIds);
                    }
                }

                // Boundary chord segments above the chord line, extended past interior joints.
                var boundaryTol = MmToFeet(40);
                for (int i = 0; i + 1 < hipCorner.Count; i++)
                {
                    var p1 = hipCorner[i].Item3;
                    var p2 = hipCorner[i + 1].Item3;
                    double v1 = (p1 - origin).DotProduct(viewUp);
                    double v2 = (p2 - origin).DotProduct(viewUp);
                    if (((v1 + v2) * 0.5) <= chordCenterV)
                        continue;

                    var segDir = p2 - p1;
                    var segLen = segDir.GetLength();
                    if (segLen < 1e-6)
                        continue;

                    var segUnit = segDir / segLen;

                    // Interior joints are extended past the joint by 40 mm or 45% of the segment,
                    // whichever is smaller, so neighbouring chords overlap; the chain's outer ends
                    // are not extended.
                    if (i > 0)
                    {
                        var shift = segUnit * Math.Min(boundaryTol, segLen * 0.45);
                        p1 = p1 - shift;
                    }

                    if (i + 1 < hipCorner.Count - 1)
                    {
                        var shift = segUnit * Math.Min(boundaryTol, segLen * 0.45);
                        p2 = p2 + shift;
                    }

                    CreateTimberOpaqueMember(doc, view, p1, p2, chordDepth);
                }

                // The top chain is built with the same chordCenterV filter, and the finish band is
                // drawn only when it yields at least two points.
                var chordPoints = BuildHipSection01TopChain(hipCorner, origin, viewUp, chordCenterV);
                if (chordPoints.Count >= 2)
                {
                    var roofChordCenterToBandDepthWorldZ = chordDepth + MmToFeet(PurlinSizeMm);

                    DrawHipSection01ContinuousRoofFinishBand(
                        doc,
                        view,
                        origin,
                        viewRight,
                        viewUp,
                        chordPoints,
                        roofChordCenterToBandDepthWorldZ,
                        chordFinishThickness);
                }
            }
            else
            {
                // When no validated chain can be built, the diagnostic counts are shown and
                // nothing is drawn.
                TaskDialog.Show(
                    "Roof AI - Hip Section 01",
                    $"Could not build validated upper boundary chain.\ncut point count: {intersectionsCount}\nunique point count: {reachedPointsCount}\nrejected/mixed points count: {hipBoundaryRejected}");
            }
        }
    }
}
