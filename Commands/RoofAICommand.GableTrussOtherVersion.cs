/*
 * Classifies a gable section view and draws a Fink-style gable truss into it. Classification
 * compares the horizontal direction between the two bearing points with a ridge direction taken
 * from the roof's largest non-horizontal planar face. Drawing works in the view's 2D frame, with u
 * along RightDirection and v along UpDirection. In boundary-aligned mode the top chords are first
 * rebuilt from the roof cut profile, and any failed geometry step stops the draw. The chord-line
 * intersection is then found, the kingpost may be snapped to the bearing midpoint, web tops are
 * located on the chords, and members, purlins and roof finish are drawn. Outcomes go into the
 * shared fields _lastRoofDrawFailureReason, _lastRoofDrawAuditExtras and
 * _gableKingpostAlignmentReport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using RevitAIPlugin.Rebar;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>
        /// Shows a modal Revit TaskDialog with the chosen kind and the three orientation measures,
        /// each rounded to three decimals.
        /// </summary>
        private void ShowGableClassificationDebug(
            TrussElevationViewKind kind,
            double dotSupportRidge,
            double crossSupportRidge,
            double dotViewRidge)
        {
            // Any kind other than the two named ones is labelled as uncertain.
            var label =
                kind == TrussElevationViewKind.SideElevationRulePath
                    ? "Side (repeat)"
                    : kind == TrussElevationViewKind.EndElevationTriangularTruss
                        ? "Front (triangular truss)"
                        : "Uncertain";
            var td = new TaskDialog("GALROLIA Roof - Gable section classification")
            {
                MainInstruction = "Gable section classification (debug)",
                MainContent =
                    $"Classified view type: {label}\n" +
                    $"|support·ridge| (dot): {Math.Round(dotSupportRidge, 3)}\n" +
                    $"|support×ridge| (cross): {Math.Round(crossSupportRidge, 3)}\n" +
                    $"|viewDir·ridge| (ref): {Math.Round(dotViewRidge, 3)}",
                CommonButtons = TaskDialogCommonButtons.Ok
            };
            td.Show();
        }

        /// <summary>
        /// Prompt 19 — determines whether the opened elevation is repeating truss (support line
        /// parallel to ridge) or the expected triangular end section (support line nearly
        /// perpendicular to ridge). Planar dimension text is not used.
        /// Thresholds are ORIENTATION ONLY — no roof dimensions, LRF dimensions, heel locations,
        /// or bearing separation values may affect these classification thresholds.
        /// </summary>
        private TrussElevationViewKind ClassifyGableSectionView(
            View view,
            Element roof,
            XYZ left,
            XYZ right,
            out double debugDotSupportRidge,
            out double debugCrossSupportRidge,
            out double debugDotViewRidge)
        {
            // Outputs are zeroed first, so every early Uncertain return reports zeros. The view
            // measure also stays zero when the view looks straight along world up.
            debugDotSupportRidge = 0.0;
            debugCrossSupportRidge = 0.0;
            debugDotViewRidge = 0.0;

            if (view == null || roof == null || left == null || right == null)
                return TrussElevationViewKind.Uncertain;

            // The view's up direction serves as world up, with Z as the fallback when its length
            // is zero. Every later "horizontal" projection removes the component along this
            // vector.
            XYZ wv = view.UpDirection;
            if (wv.GetLength() < 1e-9)
                wv = XYZ.BasisZ;
            wv = wv.Normalize();

            // Bearings closer together than one purlin size give Uncertain, because such a short
            // support line has no usable direction.
            XYZ suppRaw = right - left;
            if (suppRaw.GetLength() < MmToFeet(PurlinSizeMm))
                return TrussElevationViewKind.Uncertain;

            // Removing the vertical component compares only plan directions. A support line that
            // runs vertically gives Uncertain.
            XYZ suppDir = suppRaw - (wv * suppRaw.DotProduct(wv));
            if (suppDir.GetLength() < 1e-6)
                return TrussElevationViewKind.Uncertain;
            suppDir = suppDir.Normalize();

            XYZ ridgeDir;
            if (!TryGetRoofRidgeDirectionHorizontal(roof, wv, out ridgeDir))
                return TrussElevationViewKind.Uncertain;

            // The ridge direction is flattened again against the same up vector, so both vectors
            // lie in one horizontal plane before the dot product.
            ridgeDir = ridgeDir - (wv * ridgeDir.DotProduct(wv));
            if (ridgeDir.GetLength() < 1e-6)
                return TrussElevationViewKind.Uncertain;
            ridgeDir = ridgeDir.Normalize();

            // Both vectors are unit and horizontal, so d is |cos| and the cross length is |sin| of
            // the angle between them. For example, parallel gives d=1 and cross=0, and
            // perpendicular gives d=0 and cross=1. Only d and dv drive the decision; the cross
            // value is reported and not used.
            debugDotSupportRidge = Math.Abs(suppDir.DotProduct(ridgeDir));
            debugCrossSupportRidge = suppDir.CrossProduct(ridgeDir).GetLength();

            XYZ vd0 = view.ViewDirection;
            if (vd0.GetLength() < 1e-9)
                return TrussElevationViewKind.Uncertain;
            XYZ vd = vd0.Normalize();

            // The view direction is flattened too. When the view looks straight down, vdT has no
            // length and dv stays 0.
            XYZ vdT = vd - (wv * vd.DotProduct(wv));
            if (vdT.GetLength() > 1e-6)
            {
                vdT = vdT.Normalize();
                debugDotViewRidge = Math.Abs(vdT.DotProduct(ridgeDir));
            }

            double d = debugDotSupportRidge;
            double dv = debugDotViewRidge;

            // A strong parallel reading means a side elevation, unless the view also looks almost
            // along the ridge while d is below 0.9. Example: d=0.85 and dv=0.9 give Uncertain,
            // while d=0.95 and dv=0.9 give Side.
            const double relStrong = 0.78;
            const double relMustNotBeParallelCap = 0.9;
            if (d > relStrong)
            {
                if (dv > 0.82 && d < relMustNotBeParallelCap)
                    return TrussElevationViewKind.Uncertain;
                return TrussElevationViewKind.SideElevationRulePath;
            }

            // A strong perpendicular reading means an end section, except in the band d 0.22–0.38
            // when dv is also below 0.32. Example: d=0.3 and dv=0.1 give Uncertain, while d=0.1
            // gives End whatever dv is.
            const double perpWeakCap = 0.38;
            if (d < perpWeakCap)
            {
                if (dv < 0.32 && d > 0.22)
                    return TrussElevationViewKind.Uncertain;
                return TrussElevationViewKind.EndElevationTriangularTruss;
            }

            // In the middle band (0.38–0.78) the view direction breaks the tie. Example: d=0.6 and
            // dv=0.4 give Side, d=0.5 and dv=0.7 give End, and d=0.6 and dv=0.7 match neither rule
            // and give Uncertain.
            if (d >= 0.55 && dv < 0.52)
                return TrussElevationViewKind.SideElevationRulePath;

            if (d <= 0.55 && dv >= 0.58)
                return TrussElevationViewKind.EndElevationTriangularTruss;

            return TrussElevationViewKind.Uncertain;
        }

        /// <summary>
        /// Unit horizontal (⊥ <paramref name="worldUp"/>) from the largest-area slope face of the roof.
        /// </summary>
        private bool TryGetRoofRidgeDirectionHorizontal(Element roof, XYZ worldUp, out XYZ ridgeDir)
        {
            // ridgeDir stays zero whenever false is returned.
            ridgeDir = XYZ.Zero;
            if (roof == null || worldUp == null || worldUp.GetLength() < 1e-9)
                return false;

            worldUp = worldUp.Normalize();

            // Solids are collected through EnumerateSolidsRecursive from the visible geometry
            // only. Faces from all solids compete for the single largest area.
            var geOpt = new Options { IncludeNonVisibleObjects = false };
            var ge = roof.get_Geometry(geOpt);
            if (ge == null)
                return false;

            double bestArea = 0.0;
            XYZ best = null;

            foreach (var s in EnumerateSolidsRecursive(ge))
            {
                if (s == null || s.Faces == null || s.Faces.Size == 0)
                    continue;

                foreach (var fo in s.Faces)
                {
                    var pf = fo as PlanarFace;
                    // Non-planar faces and faces under 0.05 square feet (Revit internal units) are
                    // ignored.
                    if (pf == null || pf.Area < 0.05)
                        continue;

                    var fn = pf.FaceNormal;
                    if (fn.GetLength() < 1e-9)
                        continue;
                    fn = fn.Normalize();

                    // Faces whose normal is nearly parallel to up are skipped, which removes
                    // near-horizontal faces. Vertical and sloped faces all remain candidates.
                    if (Math.Abs(fn.DotProduct(worldUp)) > 0.94)
                        continue;

                    // up × normal is horizontal and lies in the face plane, so for a sloped plane
                    // it runs along the face's level lines. Its sign depends on which way the face
                    // points, but callers only use absolute dot products.
                    var rd = worldUp.CrossProduct(fn);
                    if (rd.GetLength() < 1e-6)
                        continue;
                    rd = rd.Normalize();

                    // The second flattening and normalisation only guard against rounding drift.
                    rd = rd - (worldUp * rd.DotProduct(worldUp));
                    if (rd.GetLength() < 1e-5)
                        continue;
                    rd = rd.Normalize();

                    // The strict comparison keeps the first face found when two faces have equal
                    // areas.
                    if (pf.Area <= bestArea)
                        continue;

                    bestArea = pf.Area;
                    best = rd;
                }
            }

            if (best == null)
                return false;

            ridgeDir = best;
            return true;
        }

        /// <summary>
        /// Builds the gable boundary chain from the roof cut profile, resolves its interior peak,
        /// takes the bottom-chord level as the mean chain height at the clamped bearing stations,
        /// and offsets the heel and ridge points of both top chords by <paramref name="chordHalfF"/>.
        /// </summary>
        private bool TryGableSection01TryPrepareFromLowerBoundary(
            View view,
            Element roof,
            XYZ bearingLeft,
            XYZ bearingRight,
            double chordHalfF,
            out List<Tuple<double, double, XYZ>> orderedChain,
            out int peakIdx,
            out double vBottomChordMid,
            out XYZ leftHeelCenter,
            out XYZ leftRidgeCenter,
            out XYZ rightHeelCenter,
            out XYZ rightRidgeCenter)
        {
            // All outputs are cleared so a false return never leaves partial geometry.
            orderedChain = null;
            peakIdx = -1;
            vBottomChordMid = 0.0;
            leftHeelCenter = leftRidgeCenter = rightHeelCenter = rightRidgeCenter = null;

            if (roof == null || chordHalfF < 1e-9)
                return false;

            // The roof's cut profile in this view must supply at least three points to form two
            // chords.
            if (!TryGetRoofCutProfilePoints(
                roof,
                view,
                out var uniquePts,
                out _,
                out _,
                out int fullPts)
                || fullPts < 3)
                return false;

            var vOrigin = view.Origin;
            var vRight = view.RightDirection.Normalize();
            var vUp = view.UpDirection.Normalize();

            // Each unique profile point becomes (u, v, original point) after projection onto the
            // view plane. The 3D point is kept so offsets can be applied in model space.
            var uvRaw = uniquePts.Select(p =>
            {
                var proj = ProjectPointToViewPlane(view, p);
                var d = proj - vOrigin;
                return Tuple.Create(d.DotProduct(vRight), d.DotProduct(vUp), p);
            }).ToList();

            // Points within 0.5 mm of each other in uv are merged before chain building.
            var uv = CollapseUvDuplicatePoints(uvRaw, MmToFeet(0.5));

            // Only the merged boundary chain is used, and it needs at least three points: two ends
            // and a peak.
            if (!TryBuildHipBoundaryChains(
                    uv,
                    out _,
                    out var mergedChain,
                    out _)
                || mergedChain == null
                || mergedChain.Count < 3)
                return false;

            // Sorting by u runs the chain left to right. The peak must be strictly interior,
            // otherwise one of the two chords would have zero length.
            var ordered = mergedChain.OrderBy(t => t.Item1).ToList();
            orderedChain = ordered;
            peakIdx = HipSection02ResolveFallbackInteriorPeakIndex(ordered);

            if (peakIdx < 1 || peakIdx > ordered.Count - 2)
                return false;

            // Bearing stations are clamped into the chain's u range. Example: with the chain
            // spanning u 0..10 and bearings at -1 and 8, the stations become 0 and 8.
            double uL = (ProjectPointToViewPlane(view, bearingLeft) - vOrigin).DotProduct(vRight);
            double uR = (ProjectPointToViewPlane(view, bearingRight) - vOrigin).DotProduct(vRight);
            double uBMin = Math.Min(uL, uR);
            double uBMax = Math.Max(uL, uR);
            double uChainLo = ordered[0].Item1;
            double uChainHi = ordered[ordered.Count - 1].Item1;
            double uMin = Math.Min(Math.Max(uBMin, uChainLo), uChainHi);
            double uMax = Math.Min(Math.Max(uBMax, uChainLo), uChainHi);

            if (!TryInterpolateChainVAtU(ordered, uMin, out double vMin)
                || !TryInterpolateChainVAtU(ordered, uMax, out double vMax))
                return false;

            // The bottom chord level is the mean chain height at the two clamped stations.
            // Example: heights 2.0 and 2.4 give 2.2.
            vBottomChordMid = (vMin + vMax) * 0.5;

            // Each top chord runs from a chain end (leftmost W0 or rightmost W1) to the peak WP.
            XYZ W0 = ordered[0].Item3;
            XYZ W1 = ordered[ordered.Count - 1].Item3;
            XYZ WP = ordered[peakIdx].Item3;
            XYZ vdir = view.ViewDirection.Normalize();

            XYZ dirL = (WP - W0).Normalize();
            if (dirL.GetLength() < 1e-9)
                return false;

            // Crossing the chord with the view direction gives an in-plane normal, which is
            // flipped to point up. The boundary therefore becomes the chord's lower edge, and the
            // centreline sits half a chord depth above it.
            XYZ nL = dirL.CrossProduct(vdir);
            if (nL.GetLength() < 1e-9)
                return false;
            nL = nL.Normalize();
            if (nL.DotProduct(vUp) < 0)
                nL = nL.Negate();

            XYZ dirR = (WP - W1).Normalize();
            if (dirR.GetLength() < 1e-9)
                return false;

            XYZ nR = dirR.CrossProduct(vdir);
            if (nR.GetLength() < 1e-9)
                return false;
            nR = nR.Normalize();
            if (nR.DotProduct(vUp) < 0)
                nR = nR.Negate();

            // Heel and ridge centres are offset by the same normal per side, so each offset chord
            // stays parallel to its boundary segment.
            leftHeelCenter = W0 + (nL * chordHalfF);
            leftRidgeCenter = WP + (nL * chordHalfF);
            rightHeelCenter = W1 + (nR * chordHalfF);
            rightRidgeCenter = WP + (nR * chordHalfF);

            return true;
        }

        /// <summary>
        /// Prompt 12 — single consolidated gable fail-closed diagnostics (returned audit only).
        /// Does not change geometry or classification.
        /// </summary>
        private void AppendGableFailClosedDrawAudit(
            Element gableRoof,
            bool physicalBoundaryPreparationPassed,
            bool physicalRidgeResolutionPassed,
            bool leftRequiredWebPointPassed,
            bool rightRequiredWebPointPassed,
            bool websOk,
            bool firstDrawMemberReached,
            bool gableFullDrawSucceeded,
            bool gableSkipped,
            string failureReason)
        {
            // Each call appends a new block to the shared audit buffer. The roof id prints 0 for a
            // null roof, each flag prints yes or no, and a null reason prints as empty.
            _lastRoofDrawAuditExtras.AppendLine("GABLE FAIL-CLOSED DRAW AUDIT");
            _lastRoofDrawAuditExtras.AppendLine(
                "RoofId=" + (gableRoof != null ? GalroLiaElementIdCompat.GetValue(gableRoof.Id).ToString() : "0"));
            _lastRoofDrawAuditExtras.AppendLine($"PhysicalBoundaryPreparationPassed={(physicalBoundaryPreparationPassed ? "yes" : "no")}");
            _lastRoofDrawAuditExtras.AppendLine($"PhysicalRidgeResolutionPassed={(physicalRidgeResolutionPassed ? "yes" : "no")}");
            _lastRoofDrawAuditExtras.AppendLine($"LeftRequiredWebPointPassed={(leftRequiredWebPointPassed ? "yes" : "no")}");
            _lastRoofDrawAuditExtras.AppendLine($"RightRequiredWebPointPassed={(rightRequiredWebPointPassed ? "yes" : "no")}");
            _lastRoofDrawAuditExtras.AppendLine($"WebsOk={(websOk ? "yes" : "no")}");
            _lastRoofDrawAuditExtras.AppendLine($"FirstDrawMemberReached={(firstDrawMemberReached ? "yes" : "no")}");
            _lastRoofDrawAuditExtras.AppendLine($"GableFullDrawSucceeded={(gableFullDrawSucceeded ? "yes" : "no")}");
            _lastRoofDrawAuditExtras.AppendLine($"GableSkipped={(gableSkipped ? "yes" : "no")}");
            _lastRoofDrawAuditExtras.AppendLine($"FailureReason={failureReason ?? ""}");
        }

        /// <summary>
        /// Draws a Fink gable truss in the section view: bottom chord, both top chords, two vertical
        /// webs, two diagonal webs to the bottom-chord centre, kingpost, purlins and roof finish.
        /// When <paramref name="alignTopChordsToLowerRoofCutBoundary"/> is set, every geometry step
        /// fails closed and the audit is appended.
        /// </summary>
        private bool TryDrawFinkGableTruss(
            Document doc,
            View view,
            XYZ left,
            XYZ right,
            XYZ ridge,
            Element roof,
            bool alignTopChordsToLowerRoofCutBoundary,
            out string failureReason)
        {
            // The reason stays empty on success, and every failure path also copies it into
            // _lastRoofDrawFailureReason.
            failureReason = "";

            XYZ vOrigin = view.Origin;
            XYZ vRight = view.RightDirection.Normalize();
            XYZ vUp = view.UpDirection.Normalize();
            // The half depths are passed to DrawMember as member half-widths: the chord value for
            // chords and the web value for webs and the kingpost.
            double chordHalfF = MmToFeet(ChordHalfDepthMm);
            double webHalfF = MmToFeet(WebHalfDepthMm);

            // Sorting the stations keeps uLo/uHi correct even when "left" lies to the right of
            // "right" in this view.
            double uLeft = GetSectionU(view, left);
            double uRight = GetSectionU(view, right);
            double uLo = Math.Min(uLeft, uRight);
            double uHi = Math.Max(uLeft, uRight);
            double uMid = (uLo + uHi) * 0.5;

            // By default the top chords run from each bearing to the given ridge point, and the
            // bottom chord sits at the mean bearing height in v.
            XYZ topLeft0 = left;
            XYZ topLeft1 = ridge;
            XYZ topRight0 = right;
            XYZ topRight1 = ridge;
            double vBottom =
                ((ProjectPointToViewPlane(view, left) - vOrigin).DotProduct(vUp)
                 + (ProjectPointToViewPlane(view, right) - vOrigin).DotProduct(vUp)) * 0.5;

            // Without alignment the boundary step does not run, so it is recorded as passed.
            bool boundaryPassed = !alignTopChordsToLowerRoofCutBoundary;
            bool ridgePassed = false;
            bool leftWebPassed = false;
            bool rightWebPassed = false;

            // Alignment mode replaces the chords and bottom level with boundary-derived values. If
            // that fails, nothing is drawn and the audit records the skip.
            if (alignTopChordsToLowerRoofCutBoundary)
            {
                if (!TryGableSection01TryPrepareFromLowerBoundary(
                        view,
                        roof,
                        left,
                        right,
                        chordHalfF,
                        out _,
                        out _,
                        out double vPrepared,
                        out XYZ leftHeelCenter,
                        out XYZ leftRidgeCenter,
                        out XYZ rightHeelCenter,
                        out XYZ rightRidgeCenter))
                {
                    failureReason = "GablePhysicalBoundaryPreparationFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, false, false, false, false, false, false, false, true, failureReason);
                    return false;
                }

                boundaryPassed = true;
                vBottom = vPrepared;
                topLeft0 = leftHeelCenter;
                topLeft1 = leftRidgeCenter;
                topRight0 = rightHeelCenter;
                topRight1 = rightRidgeCenter;
            }

            bool actualRidgeUsed = true;
            XYZ ridgePoint;
            // The ridge is where the two infinite chord lines cross, and IsValidActualRidge checks
            // it against the bearing range and bottom level. Without alignment, a failure falls
            // back to the midpoint of the two chord ridge ends.
            if (!TryIntersectInfiniteLinesInSectionPlane(view, topLeft0, topLeft1, topRight0, topRight1, out ridgePoint)
                || !IsValidActualRidge(view, ridgePoint, uLo, uHi, vBottom, topLeft1, topRight1))
            {
                if (alignTopChordsToLowerRoofCutBoundary)
                {
                    failureReason = "GablePhysicalRidgeResolutionFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, boundaryPassed, false, false, false, false, false, false, true, failureReason);
                    return false;
                }

                actualRidgeUsed = false;
                ridgePoint = (ProjectPointToViewPlane(view, topLeft1) + ProjectPointToViewPlane(view, topRight1)) * 0.5;
            }

            ridgePassed = actualRidgeUsed;

            // The ridge's offset from the bearing midpoint feeds both the symmetry test and the
            // report.
            XYZ ridgeProj = ProjectPointToViewPlane(view, ridgePoint);
            double uActualRidge = (ridgeProj - vOrigin).DotProduct(vRight);
            double vActualRidge = (ridgeProj - vOrigin).DotProduct(vUp);

            bool symmetricalUsed = false;
            double uApex = uActualRidge;
            double vApex = vActualRidge;
            XYZ apex = ridgePoint;
            double ridgeOffsetFromMid = Math.Abs(uActualRidge - uMid);

            // When the symmetry checks pass, the apex moves to the bearing midpoint at the mean
            // chord height there. Otherwise the actual ridge stays the apex.
            if (TryApplySymmetricalGableKingpostNormalisation(
                    view,
                    topLeft0,
                    topLeft1,
                    topRight0,
                    topRight1,
                    uLo,
                    uHi,
                    uMid,
                    uActualRidge,
                    ridgeOffsetFromMid,
                    out double uSymmetrical,
                    out double vSymmetrical))
            {
                symmetricalUsed = true;
                uApex = uSymmetrical;
                vApex = vSymmetrical;
                apex = PointFromViewUv(vOrigin, vRight, vUp, uApex, vApex);
            }

            // The bottom chord spans the bearing stations at vBottom. The kingpost rises from the
            // bottom chord at the apex station up to the apex.
            XYZ bottomLeft = PointFromViewUv(vOrigin, vRight, vUp, uLo, vBottom);
            XYZ bottomRight = PointFromViewUv(vOrigin, vRight, vUp, uHi, vBottom);
            XYZ bottomCentre = PointFromViewUv(vOrigin, vRight, vUp, uApex, vBottom);
            XYZ kingpostBottom = bottomCentre;
            XYZ kingpostTop = PointFromViewUv(vOrigin, vRight, vUp, uApex, vApex);

            // Each vertical web sits halfway between its bearing and the apex. Example: uLo=0,
            // uApex=6 and uHi=12 place webs at 3 and 9.
            double uLeftWeb = uLo + (uApex - uLo) * 0.5;
            double uRightWeb = uApex + (uHi - uApex) * 0.5;
            XYZ leftWebBottom = PointFromViewUv(vOrigin, vRight, vUp, uLeftWeb, vBottom);
            XYZ rightWebBottom = PointFromViewUv(vOrigin, vRight, vUp, uRightWeb, vBottom);

            XYZ leftWebTop;
            // The web top is read off the left chord line at the web station. Outside alignment
            // mode a failure puts the top at apex height instead.
            if (!TryGetPointOnChordAtSectionU(view, topLeft0, topLeft1, uLeftWeb, out leftWebTop))
            {
                if (alignTopChordsToLowerRoofCutBoundary)
                {
                    failureReason = "GableRequiredWebGeometryFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, boundaryPassed, ridgePassed, false, false, false, false, false, true, failureReason);
                    return false;
                }

                leftWebTop = PointFromViewUv(vOrigin, vRight, vUp, uLeftWeb, vApex);
            }

            leftWebPassed = true;

            XYZ rightWebTop;
            if (!TryGetPointOnChordAtSectionU(view, topRight0, topRight1, uRightWeb, out rightWebTop))
            {
                if (alignTopChordsToLowerRoofCutBoundary)
                {
                    failureReason = "GableRequiredWebGeometryFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, boundaryPassed, ridgePassed, leftWebPassed, false, false, false, false, true, failureReason);
                    return false;
                }

                rightWebTop = PointFromViewUv(vOrigin, vRight, vUp, uRightWeb, vApex);
            }

            rightWebPassed = true;

            // A top more than 2 mm off its bottom station is looked up again at the bottom's u. In
            // alignment mode a failed lookup aborts; otherwise the top keeps its height at the
            // bottom's u.
            double stationToleranceF = MmToFeet(2.0);
            if (Math.Abs(GetSectionU(view, leftWebBottom) - GetSectionU(view, leftWebTop)) > stationToleranceF
                && !TryGetPointOnChordAtSectionU(view, topLeft0, topLeft1, GetSectionU(view, leftWebBottom), out leftWebTop))
            {
                if (alignTopChordsToLowerRoofCutBoundary)
                {
                    failureReason = "GableRequiredWebGeometryFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, boundaryPassed, ridgePassed, false, rightWebPassed, false, false, false, true, failureReason);
                    return false;
                }

                leftWebTop = PointFromViewUv(vOrigin, vRight, vUp, GetSectionU(view, leftWebBottom), GetSectionV(view, leftWebTop));
            }

            if (Math.Abs(GetSectionU(view, rightWebBottom) - GetSectionU(view, rightWebTop)) > stationToleranceF
                && !TryGetPointOnChordAtSectionU(view, topRight0, topRight1, GetSectionU(view, rightWebBottom), out rightWebTop))
            {
                if (alignTopChordsToLowerRoofCutBoundary)
                {
                    failureReason = "GableRequiredWebGeometryFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, boundaryPassed, ridgePassed, leftWebPassed, false, false, false, false, true, failureReason);
                    return false;
                }

                rightWebTop = PointFromViewUv(vOrigin, vRight, vUp, GetSectionU(view, rightWebBottom), GetSectionV(view, rightWebTop));
            }

            // Both web tops are forced onto their exact stations while keeping their heights, so
            // the vertical webs are truly vertical in the section.
            leftWebTop = PointFromViewUv(vOrigin, vRight, vUp, uLeftWeb, GetSectionV(view, leftWebTop));
            rightWebTop = PointFromViewUv(vOrigin, vRight, vUp, uRightWeb, GetSectionV(view, rightWebTop));

            // Offsets convert from feet to millimetres at 304.8 mm per foot. After the snapping
            // above they measure the remaining top-to-bottom horizontal drift.
            double leftWebOffsetMm = Math.Abs(GetSectionU(view, leftWebBottom) - GetSectionU(view, leftWebTop)) * 304.8;
            double rightWebOffsetMm = Math.Abs(GetSectionU(view, rightWebBottom) - GetSectionU(view, rightWebTop)) * 304.8;

            // The report is built only in alignment mode and replaces any earlier report. The
            // kingpost offset is measured from the actual ridge, so with symmetry applied it
            // equals the shift to the midpoint.
            if (alignTopChordsToLowerRoofCutBoundary)
            {
                double ridgeOffsetMm = ridgeOffsetFromMid * 304.8;
                double kingpostOffsetMm = Math.Abs(GetSectionU(view, kingpostTop) - uActualRidge) * 304.8;

                var report = new StringBuilder();
                report.AppendLine("Kingpost alignment:");
                report.AppendLine(actualRidgeUsed ? "- Actual ridge intersection used" : "- Ridge endpoint fallback used");
                report.AppendLine($"Ridge offset from bearing midpoint: {Math.Round(ridgeOffsetMm, 1)} mm");
                report.AppendLine($"Kingpost offset from actual ridge: {Math.Round(kingpostOffsetMm, 1)} mm");
                report.AppendLine("Expected kingpost offset from actual ridge:");
                report.AppendLine("0–5 mm");
                // The asymmetry note appears only when the ridge lies more than 100 mm from the
                // bearing midpoint.
                if (ridgeOffsetMm > 100.0)
                    report.AppendLine("Bearing points are not symmetrical around the detected ridge.");
                report.AppendLine("Gable web distribution:");
                report.AppendLine("- Bearing-to-apex stations used");
                report.AppendLine("Left vertical web offset:");
                report.AppendLine($"{Math.Round(leftWebOffsetMm, 1)} mm");
                report.AppendLine("Right vertical web offset:");
                report.AppendLine($"{Math.Round(rightWebOffsetMm, 1)} mm");
                report.AppendLine("Symmetry mode:");
                report.AppendLine(symmetricalUsed ? "- Symmetrical midpoint used" : "- Actual apex used");
                report.AppendLine("Expected successful vertical-web offsets:");
                report.AppendLine("0–2 mm");
                _gableKingpostAlignmentReport = report.ToString().TrimEnd();
            }

            // In alignment mode each chord starts at its heel and ends one purlin size past the
            // apex along its own direction. This makes the two chords overlap at the top. Both
            // chords must have non-zero length for the trim to apply.
            bool trimTopChordsAtApex = alignTopChordsToLowerRoofCutBoundary;
            double purlinF = MmToFeet(PurlinSizeMm);
            XYZ leftChordStart = topLeft0;
            XYZ leftChordEnd = topLeft1;
            XYZ rightChordStart = topRight0;
            XYZ rightChordEnd = topRight1;
            XYZ leftHeel = GetChordHeelEndpoint(view, topLeft0, topLeft1, apex);
            XYZ rightHeel = GetChordHeelEndpoint(view, topRight0, topRight1, apex);

            if (trimTopChordsAtApex && topLeft0.DistanceTo(topLeft1) > 1e-6 && topRight0.DistanceTo(topRight1) > 1e-6)
            {
                XYZ leftDir = (apex - leftHeel).Normalize();
                XYZ rightDir = (apex - rightHeel).Normalize();
                leftChordStart = leftHeel;
                leftChordEnd = apex + (leftDir * purlinF);
                rightChordStart = rightHeel;
                rightChordEnd = apex + (rightDir * purlinF);
            }

            // Every web and the kingpost must have non-zero length. For example, an apex at the
            // bottom level gives a zero kingpost, and the method fails without drawing anything in
            // either mode.
            bool geometryComplete =
                leftWebBottom.DistanceTo(leftWebTop) > 1e-6
                && leftWebTop.DistanceTo(bottomCentre) > 1e-6
                && bottomCentre.DistanceTo(rightWebTop) > 1e-6
                && rightWebTop.DistanceTo(rightWebBottom) > 1e-6
                && kingpostBottom.DistanceTo(kingpostTop) > 1e-6;

            if (!geometryComplete)
            {
                failureReason = "IncompleteGableTrussGeometry";
                _lastRoofDrawFailureReason = failureReason;
                AppendGableFailClosedDrawAudit(roof, boundaryPassed, ridgePassed, leftWebPassed, rightWebPassed, false, false, false, true, failureReason);
                return false;
            }

            // Webs are drawn before chords. Purlins below use the untrimmed chord lines, not the
            // trimmed chord ends.
            DrawMember(doc, view, leftWebTop, bottomCentre, webHalfF);
            DrawMember(doc, view, bottomCentre, rightWebTop, webHalfF);
            DrawMember(doc, view, leftWebBottom, leftWebTop, webHalfF);
            DrawMember(doc, view, rightWebBottom, rightWebTop, webHalfF);
            DrawMember(doc, view, kingpostBottom, kingpostTop, webHalfF);
            DrawMember(doc, view, bottomLeft, bottomRight, chordHalfF);
            DrawMember(doc, view, leftChordStart, leftChordEnd, chordHalfF);
            DrawMember(doc, view, rightChordStart, rightChordEnd, chordHalfF);

            DrawPurlinsOnTopChords(doc, view, topLeft0, topLeft1, topRight0, topRight1, roof);

            // The finish runs from the left heel through the apex to the right heel, with the
            // trimmed variant in alignment mode and the closed variant otherwise.
            XYZ finishApex = apex;
            if (alignTopChordsToLowerRoofCutBoundary)
                DrawGableSection01RoofFinishTrimmed(doc, view, roof, topLeft0, finishApex, topRight0);
            else
                DrawGableRoofFinishClosed(doc, view, roof, topLeft0, finishApex, topRight0);

            // A success audit block is appended only in alignment mode.
            if (alignTopChordsToLowerRoofCutBoundary)
                AppendGableFailClosedDrawAudit(roof, boundaryPassed, ridgePassed, leftWebPassed, rightWebPassed, true, true, true, false, "");

            return true;
        }

        /// <summary>
        /// Moves the kingpost to the bearing midpoint when the ridge lies within tolerance of it and
        /// both top chords have opposite, near-equal slopes meeting at about the same height there.
        /// </summary>
        private bool TryApplySymmetricalGableKingpostNormalisation(
            View view,
            XYZ topLeft0,
            XYZ topLeft1,
            XYZ topRight0,
            XYZ topRight1,
            double uLo,
            double uHi,
            double selectedBearingMidU,
            double uActualRidge,
            double ridgeOffsetFromMid,
            out double uFinalRidge,
            out double vFinalRidge)
        {
            // When false is returned the u output keeps the actual ridge and v is 0. The caller
            // uses neither value in that case.
            uFinalRidge = uActualRidge;
            vFinalRidge = 0.0;

            if (view == null)
                return false;

            // The ridge must lie within MonoFaceBearingToleranceMm of the bearing midpoint.
            double toleranceF = MmToFeet(MonoFaceBearingToleranceMm);
            if (ridgeOffsetFromMid > toleranceF)
                return false;

            // The spans either side of the ridge must match within the same tolerance. Example:
            // with bearings at 0 and 10 and the ridge at 5.01, the spans are 5.01 and 4.99, so
            // they differ by 0.02.
            double leftSpan = Math.Abs(uActualRidge - uLo);
            double rightSpan = Math.Abs(uHi - uActualRidge);
            if (Math.Abs(leftSpan - rightSpan) > toleranceF)
                return false;

            if (!TryGetChordSlopeDuDv(view, topLeft0, topLeft1, out double leftSlope)
                || !TryGetChordSlopeDuDv(view, topRight0, topRight1, out double rightSlope))
                return false;

            // The chord slopes must have opposite signs, one rising and one falling in u. A zero
            // slope on either chord also fails here.
            if (leftSlope * rightSlope >= 0.0)
                return false;

            double leftSlopeAbs = Math.Abs(leftSlope);
            double rightSlopeAbs = Math.Abs(rightSlope);
            double meanSlope = 0.5 * (leftSlopeAbs + rightSlopeAbs);
            if (meanSlope < 1e-6)
                return false;

            // The slope magnitudes may differ by at most 15% of their mean. Example: 0.5 and 0.45
            // differ by 10.5% and pass, while 0.5 and 0.4 differ by 22% and fail.
            if (Math.Abs(leftSlopeAbs - rightSlopeAbs) / meanSlope > 0.15)
                return false;

            // Both chord lines evaluated at the midpoint must agree within
            // MonoPickInsetBelowTopMm, and the new apex height is their average.
            if (!TryGetChordVAtSectionU(view, topLeft0, topLeft1, selectedBearingMidU, out double vLeft)
                || !TryGetChordVAtSectionU(view, topRight0, topRight1, selectedBearingMidU, out double vRight))
                return false;

            if (Math.Abs(vLeft - vRight) > MmToFeet(MonoPickInsetBelowTopMm))
                return false;

            uFinalRidge = selectedBearingMidU;
            vFinalRidge = 0.5 * (vLeft + vRight);
            return true;
        }

        /// <summary>
        /// Returns dv/du between two points in section coordinates. Chords spanning less than 5 mm
        /// in u are rejected, which avoids dividing by a near-zero du.
        /// </summary>
        private bool TryGetChordSlopeDuDv(View view, XYZ a, XYZ b, out double slopeDvDu)
        {
            slopeDvDu = 0.0;
            if (view == null || a == null || b == null)
                return false;

            double uA = GetSectionU(view, a);
            double vA = GetSectionV(view, a);
            double uB = GetSectionU(view, b);
            double vB = GetSectionV(view, b);
            double du = uB - uA;
            if (Math.Abs(du) < MmToFeet(5.0))
                return false;

            slopeDvDu = (vB - vA) / du;
            return true;
        }

        /// <summary>
        /// Combines the chord lookup with GetSectionV to return only the height at the given
        /// station.
        /// </summary>
        private bool TryGetChordVAtSectionU(View view, XYZ chordStart, XYZ chordEnd, double targetU, out double vAtU)
        {
            vAtU = 0.0;
            if (!TryGetPointOnChordAtSectionU(view, chordStart, chordEnd, targetU, out XYZ point))
                return false;

            vAtU = GetSectionV(view, point);
            return true;
        }

        /// <summary>
        /// Linear interpolation along the chord in uv, allowing targets up to 5 mm beyond either
        /// endpoint. Example: from (0,0) to (10,5) at u=4, t=0.4 and v=2.
        /// </summary>
        private bool TryGetPointOnChordAtSectionU(View view, XYZ chordStart, XYZ chordEnd, double targetU, out XYZ point)
        {
            point = null;
            if (view == null || chordStart == null || chordEnd == null)
                return false;

            XYZ vOrigin = view.Origin;
            XYZ vRight = view.RightDirection.Normalize();
            XYZ vUp = view.UpDirection.Normalize();

            double uStart = GetSectionU(view, chordStart);
            double vStart = GetSectionV(view, chordStart);
            double uEnd = GetSectionU(view, chordEnd);
            double vEnd = GetSectionV(view, chordEnd);
            double du = uEnd - uStart;
            if (Math.Abs(du) < MmToFeet(5.0))
                return false;

            double uMin = Math.Min(uStart, uEnd);
            double uMax = Math.Max(uStart, uEnd);
            double slackF = MmToFeet(5.0);
            if (targetU < uMin - slackF || targetU > uMax + slackF)
                return false;

            double t = (targetU - uStart) / du;
            double vAtU = vStart + t * (vEnd - vStart);
            // The result lies on the view plane, rebuilt from u and v, not at the chord's original
            // model depth.
            point = PointFromViewUv(vOrigin, vRight, vUp, targetU, vAtU);
            return true;
        }

        /// <summary>
        /// u is the projected point's offset along the normalised right direction. A null view or
        /// point returns 0, the same value as a point at the view origin.
        /// </summary>
        private double GetSectionU(View view, XYZ point)
        {
            if (view == null || point == null)
                return 0.0;

            XYZ vOrigin = view.Origin;
            XYZ vRight = view.RightDirection.Normalize();
            return (ProjectPointToViewPlane(view, point) - vOrigin).DotProduct(vRight);
        }

        /// <summary>
        /// v is the projected point's offset along the normalised up direction. A null view or
        /// point returns 0, the same value as a point at the view origin.
        /// </summary>
        private double GetSectionV(View view, XYZ point)
        {
            if (view == null || point == null)
                return 0.0;

            XYZ vOrigin = view.Origin;
            XYZ vUp = view.UpDirection.Normalize();
            return (ProjectPointToViewPlane(view, point) - vOrigin).DotProduct(vUp);
        }

        /// <summary>
        /// Chord endpoint farther from the ridge along the section's horizontal axis.
        /// </summary>
        private XYZ GetChordHeelEndpoint(View view, XYZ a, XYZ b, XYZ ridge)
        {
            // A null input returns a unchanged, and on equal u distances a is also chosen.
            if (view == null || a == null || b == null || ridge == null)
                return a;

            if (DistanceInSectionU(view, a, ridge) >= DistanceInSectionU(view, b, ridge))
                return a;

            return b;
        }
    }
}
