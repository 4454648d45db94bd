/*
 * Classifies a gable section view and draws a Fink-style gable truss in it, working in the view's
 * 2D frame where u runs along the view's right direction and v along its up direction.
 * ClassifyGableSectionView takes a ridge direction from the roof's largest sloped planar face and
 * compares it with the horizontal bearing direction and the view direction;
 * ShowGableClassificationDebug displays the numbers it measured. TryDrawFinkGableTruss places the
 * chords and optionally rebuilds them from the lower roof cut boundary. It then intersects the
 * chords to find the ridge and may snap the apex to the bearing midpoint. It samples web stations
 * on the chords and draws the webs, chords, purlins and roof finish. Failures and results are
 * written into the shared fields _lastRoofDrawFailureReason, _lastRoofDrawAuditExtras and
 * _gableKingpostAlignmentReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Kind = RevitAIPlugin.Commands.RoofAICommand.GableSectionViewKind;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>Gable truss-plane / section orientation debug dialog.</summary>
        private void ShowGableClassificationDebug(Kind kind, double dotSupportRidge,
            double crossSupportRidge, double dotViewRidge)
        {
            // Maps the classification to a label; the default branch covers Uncertain and any
            // other enum value.
            string classified;
            switch (kind)
            {
                case Kind.Side:
                    classified = "Side (repeat)";
                    break;
                case Kind.Front:
                    classified = "Front (triangular truss)";
                    break;
                default:
                    classified = "Uncertain";
                    break;
            }

            // Diagnostic only: it shows the three measures rounded to three decimals, returns
            // nothing and changes no state.
            var td = new TaskDialog("GALROLIA Roof - Gable section classification");
            td.MainInstruction = "Gable section classification (debug)";
            td.MainContent = "Classified view type: " + classified + "\n"
                + "|support·ridge| (dot): " + Math.Round(dotSupportRidge, 3) + "\n"
                + "|support×ridge| (cross): " + Math.Round(crossSupportRidge, 3) + "\n"
                + "|viewDir·ridge| (ref): " + Math.Round(dotViewRidge, 3);
            td.CommonButtons = TaskDialogCommonButtons.Ok;
            td.Show();
        }

        /// <summary>
        /// Front = truss principal plane (symmetrical triangular); Side = repeated 2D section; Uncertain = non-rect or no bearing direction.
        /// </summary>
        private Kind ClassifyGableSectionView(View view, Element roof, XYZ left, XYZ right,
            out double debugDotSupportRidge, out double debugCrossSupportRidge, out double debugDotViewRidge)
        {
            // The measures are zeroed first, so every early Uncertain return leaves all three at 0
            // for the debug dialog.
            debugDotSupportRidge = 0;
            debugCrossSupportRidge = 0;
            debugDotViewRidge = 0;

            if (view == null || roof == null || left == null || right == null)
                return Kind.Uncertain;

            // A zero-length view up direction falls back to world Z, so the horizontal projections
            // below always have an axis.
            XYZ up = view.UpDirection;
            if (up.GetLength() < 1e-9)
                up = XYZ.BasisZ;
            up = up.Normalize();

            // s is the span between the two bearing picks; a span shorter than one purlin size is
            // too short to give a reliable direction.
            XYZ s = right - left;
            if (s.GetLength() < MmToFeet(PurlinSizeMm))
                return Kind.Uncertain;

            // Removing the component along up leaves the horizontal bearing direction; two picks
            // stacked vertically give a zero vector and end as Uncertain.
            XYZ supportHorizontal = s - up * s.DotProduct(up);
            if (supportHorizontal.GetLength() < 1e-6)
                return Kind.Uncertain;
            supportHorizontal = supportHorizontal.Normalize();

            // The ridge direction is flattened and normalised again here, so the dot and cross
            // products below are true cosine and sine values.
            if (!TryGetRoofRidgeDirectionHorizontal(roof, up, out XYZ ridgeH))
                return Kind.Uncertain;

            ridgeH = ridgeH - up * ridgeH.DotProduct(up);
            if (ridgeH.GetLength() < 1e-6)
                return Kind.Uncertain;
            ridgeH = ridgeH.Normalize();

            // dr is |cos| and the cross length is |sin| of the angle between bearing and ridge;
            // bearings parallel to the ridge give 1 and 0, perpendicular bearings give 0 and 1.
            debugDotSupportRidge = Math.Abs(supportHorizontal.DotProduct(ridgeH));
            debugCrossSupportRidge = supportHorizontal.CrossProduct(ridgeH).GetLength();

            XYZ viewDir = view.ViewDirection;
            if (viewDir.GetLength() < 1e-9)
                return Kind.Uncertain;
            viewDir = viewDir.Normalize();

            // If the view looks straight along up, the flattened direction vanishes and dv stays
            // 0, so only dr decides.
            XYZ vDirP = viewDir - up * viewDir.DotProduct(up);
            if (vDirP.GetLength() > 1e-6)
            {
                vDirP = vDirP.Normalize();
                debugDotViewRidge = Math.Abs(vDirP.DotProduct(ridgeH));
            }

            double dr = debugDotSupportRidge;
            double dv = debugDotViewRidge;

            // A high dr means the bearings run along the ridge, which is the repeated side
            // section, unless dv is also high in the lower part of the band; e.g. dr=0.85, dv=0.9
            // gives Uncertain, while dr=0.95, dv=0.9 gives Side.
            if (dr > 0.78)
            {
                if (dv > 0.82 && dr < 0.9)
                    return Kind.Uncertain;
                return Kind.Side;
            }

            // A low dr means the bearings cross the ridge, which is the truss plane; e.g. dr=0.3,
            // dv=0.1 gives Uncertain, while dr=0.1, dv=0.1 gives Front.
            if (dr < 0.38)
            {
                if (dv < 0.32 && dr > 0.22)
                    return Kind.Uncertain;
                return Kind.Front;
            }

            // For dr between 0.38 and 0.78, dv breaks the tie; e.g. dr=0.6, dv=0.4 gives Side,
            // dr=0.5, dv=0.7 gives Front, and dr=0.5, dv=0.4 falls through to Uncertain.
            if (dr >= 0.55 && dv < 0.52)
                return Kind.Side;
            if (dr <= 0.55 && dv >= 0.58)
                return Kind.Front;

            return Kind.Uncertain;
        }

        /// <summary>Horizontal projection of a sloped roof plane normal cross world-up = ridge line direction.</summary>
        private bool TryGetRoofRidgeDirectionHorizontal(Element roof, XYZ worldUp, out XYZ ridgeDir)
        {
            // ridgeDir stays zero whenever the method returns false.
            ridgeDir = XYZ.Zero;
            if (roof == null || worldUp == null || worldUp.GetLength() < 1e-9)
                return false;

            worldUp = worldUp.Normalize();

            // Only visible geometry is read; a roof with no geometry fails at once.
            var opt = new Options { IncludeNonVisibleObjects = false };
            var geom = roof.get_Geometry(opt);
            if (geom == null)
                return false;

            double bestArea = 0;
            XYZ best = null;

            // Every planar, non-near-horizontal face votes with its horizontal direction, and the
            // face with the largest area wins.
            foreach (var solid in EnumerateSolidsRecursive(geom))
            {
                if (solid == null || solid.Faces == null || solid.Faces.Size == 0)
                    continue;

                foreach (Face f in solid.Faces)
                {
                    // Faces under 0.05 square feet are ignored (Revit areas are in internal square
                    // feet), so slivers and edges cannot set the direction.
                    if (!(f is PlanarFace pf) || pf.Area < 0.05)
                        continue;

                    XYZ n = pf.FaceNormal;
                    if (n.GetLength() < 1e-9)
                        continue;
                    n = n.Normalize();

                    // A face whose normal lies within about 20 degrees of up is treated as flat
                    // and skipped, because a flat face has no slope to define a ridge.
                    double dot = Math.Abs(n.DotProduct(worldUp));
                    if (dot > 0.94)
                        continue;

                    // up × n is horizontal and lies in the sloped face, which is the ridge
                    // direction; e.g. up=(0,0,1) and n=(0.6,0,0.8) give (0,0.6,0), so the ridge
                    // runs along Y.
                    XYZ cr = worldUp.CrossProduct(n);
                    if (cr.GetLength() < 1e-6)
                        continue;
                    cr = cr.Normalize();

                    // Keeps the result strictly horizontal before normalising.
                    XYZ ridge = cr - worldUp * cr.DotProduct(worldUp);
                    if (ridge.GetLength() < 1e-5)
                        continue;

                    ridge = ridge.Normalize();

                    // A strict greater-than keeps the first face on equal areas; the sign of the
                    // direction depends on the face normal, which is why callers compare absolute
                    // dot products.
                    if (pf.Area > bestArea)
                    {
                        bestArea = pf.Area;
                        best = ridge;
                    }
                }
            }

            if (best == null)
                return false;

            ridgeDir = best;
            return true;
        }

        /// <summary>Bottom chain through side pick points; vBottomChordMid = (vLeft+vRight)/2.</summary>
        private bool TryGableSection01TryPrepareFromLowerBoundary(View view, Element roof,
            XYZ bearingLeft, XYZ bearingRight, double chordHalfF,
            out List<Tuple<double, double, XYZ>> orderedChain,
            out int peakIdx,
            out double vBottomChordMid,
            out XYZ leftHeelCenter, out XYZ leftRidgeCenter,
            out XYZ rightHeelCenter, out XYZ rightRidgeCenter)
        {
            // All outputs are reset so every false return leaves null points, peakIdx -1 and a
            // zero midpoint.
            orderedChain = null;
            peakIdx = -1;
            vBottomChordMid = 0;
            rightRidgeCenter = null;
            leftHeelCenter = leftRidgeCenter = rightHeelCenter = null;
            if (roof == null || chordHalfF < 1e-9)
                return false;

            // The roof cut in this view must give at least three profile points to form a boundary
            // with a peak.
            if (!TryGetRoofCutProfilePoints(roof, view, out var raw, out _, out _, out int nProf) || nProf < 3)
                return false;

            XYZ vOrigin = view.Origin;
            XYZ dR = view.RightDirection.Normalize();
            XYZ uU = view.UpDirection.Normalize();
            // Each point becomes a (u, v, point) tuple measured from the view origin along the
            // view's right and up axes.
            var pts = raw.Select(p => new Tuple<double, double, XYZ>((p - vOrigin).DotProduct(dR), (p - vOrigin).DotProduct(uU), p)).ToList();
            // Points closer than 0.5 mm in uv are merged so duplicate vertices do not create
            // zero-length segments.
            var chain = CollapseUvDuplicatePoints(pts, MmToFeet(0.5));
            // Only the second chain output is kept and used as the lower boundary, and it must
            // hold at least three points.
            if (!TryBuildHipBoundaryChains(chain, out _, out var sortedChain, out _) || sortedChain == null || sortedChain.Count < 3)
                return false;

            // Sorting by u puts the left eave at index 0 and the right eave last, which the peak
            // search and the interpolation rely on.
            orderedChain = sortedChain.OrderBy(t => t.Item1).ToList();
            // The peak must be an interior point; a peak at either end means the boundary has only
            // one slope, so preparation fails.
            peakIdx = HipSection02ResolveFallbackInteriorPeakIndex(orderedChain);
            if (peakIdx <= 0 || peakIdx >= orderedChain.Count - 1)
                return false;

            // Bearing picks are projected to u and clamped into the chain's u range; e.g. a chain
            // from u=2 to u=20 with bearings at 1 and 15 gives uLo=2 and uHi=15.
            double bLu = (ProjectPointToViewPlane(view, bearingLeft) - vOrigin).DotProduct(dR);
            double bRu = (ProjectPointToViewPlane(view, bearingRight) - vOrigin).DotProduct(dR);
            double bLo = Math.Min(bLu, bRu);
            double bHi = Math.Max(bLu, bRu);
            double uStart = orderedChain[0].Item1;
            double uEnd = orderedChain[orderedChain.Count - 1].Item1;
            double uLo = Math.Min(Math.Max(bLo, uStart), uEnd);
            double uHi = Math.Min(Math.Max(bHi, uStart), uEnd);
            if (!TryInterpolateChainVAtU(orderedChain, uLo, out double vLeft)
                || !TryInterpolateChainVAtU(orderedChain, uHi, out double vRight))
                return false;
            // The bottom chord height is the mean of the boundary heights at the two bearings.
            vBottomChordMid = 0.5 * (vLeft + vRight);

            // The chain ends act as heels and the peak acts as the ridge; the chord centre lines
            // are offset from these points on the lower boundary.
            XYZ e0 = orderedChain[0].Item3;
            XYZ e1 = orderedChain[orderedChain.Count - 1].Item3;
            XYZ ridge = orderedChain[peakIdx].Item3;
            XYZ vn = view.ViewDirection.Normalize();

            // The cross product of the slope with the view normal lies in the view plane,
            // perpendicular to the slope. It is flipped to point upward, so the offset raises the
            // chord centre line by half the chord depth.
            XYZ ℓ = (ridge - e0).Normalize();
            if (ℓ.GetLength() < 1e-9)
                return false;
            XYZ u0L = ℓ.CrossProduct(vn);
            if (u0L.GetLength() < 1e-9)
                return false;
            u0L = u0L.Normalize();
            if (u0L.DotProduct(uU) < 0)
                u0L = u0L.Negate();

            // Same construction for the right slope, measured from the right eave to the ridge.
            XYZ r = (ridge - e1).Normalize();
            if (r.GetLength() < 1e-9)
                return false;
            XYZ u1R = r.CrossProduct(vn);
            if (u1R.GetLength() < 1e-9)
                return false;
            u1R = u1R.Normalize();
            if (u1R.DotProduct(uU) < 0)
                u1R = u1R.Negate();

            // These four points give two chord centre lines, each parallel to its lower boundary
            // segment; both start from the same ridge point but use different offset directions.
            leftHeelCenter = e0 + u0L * chordHalfF;
            leftRidgeCenter = ridge + u0L * chordHalfF;
            rightHeelCenter = e1 + u1R * chordHalfF;
            rightRidgeCenter = ridge + u1R * chordHalfF;
            return true;
        }

        /// <summary>
        /// Writes one audit block of key=value lines, with each flag as yes/no and the roof id as 0
        /// when roof is null.
        /// </summary>
        private void AppendGableFailClosedDrawAudit(Element roof,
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
            // The shared builder is appended to and never cleared here, so each call adds another
            // block after any earlier ones.
            _lastRoofDrawAuditExtras.AppendLine("GABLE FAIL-CLOSED DRAW AUDIT");
            _lastRoofDrawAuditExtras.AppendLine("RoofId=" + (roof != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(roof.Id).ToString() : "0"));
            _lastRoofDrawAuditExtras.AppendLine("PhysicalBoundaryPreparationPassed=" + (physicalBoundaryPreparationPassed ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("PhysicalRidgeResolutionPassed=" + (physicalRidgeResolutionPassed ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("LeftRequiredWebPointPassed=" + (leftRequiredWebPointPassed ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("RightRequiredWebPointPassed=" + (rightRequiredWebPointPassed ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("WebsOk=" + (websOk ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("FirstDrawMemberReached=" + (firstDrawMemberReached ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("GableFullDrawSucceeded=" + (gableFullDrawSucceeded ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("GableSkipped=" + (gableSkipped ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("FailureReason=" + failureReason);
        }

        /// <summary>
        /// When alignTopChordsToLowerRoofCutBoundary is true, any geometry failure stores a reason,
        /// appends an audit and returns false before anything is drawn. When it is false, fallback
        /// points are used instead and no audit is written.
        /// </summary>
        private bool TryDrawFinkGableTruss(Document doc, View view,
            XYZ left, XYZ right, XYZ ridge, Element roof, bool alignTopChordsToLowerRoofCutBoundary,
            out string failureReason)
        {
            failureReason = "";
            var leftIn = left;
            var rightIn = right;
            var ridgeIn = ridge;
            // Member half-depths are converted from millimetres to feet once; they are passed to
            // every DrawMember call below.
            double chordHalf = MmToFeet(ChordHalfDepthMm);
            double webHalf = MmToFeet(WebHalfDepthMm);

            XYZ viewOrigin = view.Origin;
            XYZ viewRight = view.RightDirection.Normalize();
            XYZ viewUp = view.UpDirection.Normalize();

            // The bearing u range defines the bottom chord ends, and its midpoint is the target
            // for the symmetry snap.
            double leftU = GetSectionU(view, leftIn);
            double rightU = GetSectionU(view, rightIn);
            double minU = Math.Min(leftU, rightU);
            double maxU = Math.Max(leftU, rightU);
            double topBearingMidU = (minU + maxU) * 0.5;

            // By default each top chord runs from its bearing pick to the picked ridge point.
            XYZ leftChordStart = leftIn;
            XYZ leftChordEnd = ridgeIn;
            XYZ rightChordStart = rightIn;
            XYZ rightChordEnd = ridgeIn;

            // The default bottom chord height is the mean v of the two bearings after projection
            // onto the view plane.
            double topBearingMidV = ((ProjectPointToViewPlane(view, leftIn) - viewOrigin).DotProduct(viewUp)
                                     + (ProjectPointToViewPlane(view, rightIn) - viewOrigin).DotProduct(viewUp)) * 0.5;
            // Preparation counts as passed when it is not required.
            bool preparationOk = !alignTopChordsToLowerRoofCutBoundary;
            bool ridgeResolutionOk = false;
            bool leftRequiredWebPointPassed = false;
            bool rightRequiredWebPointPassed = false;
            if (alignTopChordsToLowerRoofCutBoundary)
            {
                // In aligned mode the boundary-derived chord lines and bottom chord height replace
                // the picked ones.
                if (!TryGableSection01TryPrepareFromLowerBoundary(view, roof, leftIn, rightIn, chordHalf,
                    out _, out _, out double vBottomChordMidMain,
                    out XYZ leftHeelMain, out XYZ leftRidgeMain,
                    out XYZ rightHeelMain, out XYZ rightRidgeMain))
                {
                    failureReason = "GablePhysicalBoundaryPreparationFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, false, false, false, false, false, false, false, true, failureReason);
                    return false;
                }

                preparationOk = true;
                topBearingMidV = vBottomChordMidMain;
                leftChordStart = leftHeelMain;
                leftChordEnd = leftRidgeMain;
                rightChordStart = rightHeelMain;
                rightChordEnd = rightRidgeMain;
            }

            // The ridge is where the two chord lines cross when both are extended without limit;
            // IsValidActualRidge then checks that point against the bearing span and the chord
            // ends.
            bool ridgeIntersectionPassed = true;
            if (!TryIntersectInfiniteLinesInSectionPlane(view, leftChordStart, leftChordEnd,
                rightChordStart, rightChordEnd, out var actualRidge)
                || !IsValidActualRidge(view, actualRidge, minU, maxU, topBearingMidV, leftChordEnd, rightChordEnd))
            {
                if (alignTopChordsToLowerRoofCutBoundary)
                {
                    failureReason = "GablePhysicalRidgeResolutionFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, preparationOk, false, false, false, false, false, false, true, failureReason);
                    return false;
                }

                // Midpoint fallback only when not aligning to the lower roof cut boundary.
                ridgeIntersectionPassed = false;
                // Fallback ridge: the midpoint of the two projected chord ends, with
                // ridgeResolutionOk left false.
                actualRidge = (ProjectPointToViewPlane(view, leftChordEnd) + ProjectPointToViewPlane(view, rightChordEnd)) * 0.5;
            }
            ridgeResolutionOk = ridgeIntersectionPassed;

            XYZ actualRidgeProjected = ProjectPointToViewPlane(view, actualRidge);

            double ridgeU = (actualRidgeProjected - viewOrigin).DotProduct(viewRight);
            double ridgeV = (actualRidgeProjected - viewOrigin).DotProduct(viewUp);
            bool kingpostSymNormalised = false;

            double uFinalRidge = ridgeU;
            double vFinalRidge = ridgeV;
            XYZ finalRidge = actualRidge;
            // This distance feeds both the symmetry test and the alignment report.
            double ridgeOffsetFromMid = Math.Abs(ridgeU - topBearingMidU);
            // On a near-symmetric gable the apex may move to the bearing midpoint; finalRidge is
            // rebuilt from uv so it lies on the view plane.
            if (TryApplySymmetricalGableKingpostNormalisation(view,
                leftChordStart, leftChordEnd, rightChordStart, rightChordEnd,
                minU, maxU, topBearingMidU, ridgeU, ridgeOffsetFromMid, out double uFinalRd, out double vFinalRd))
            {
                kingpostSymNormalised = true;
                uFinalRidge = uFinalRd;
                vFinalRidge = vFinalRd;
                finalRidge = PointFromViewUv(viewOrigin, viewRight, viewUp, uFinalRidge, vFinalRidge);
            }

            // All bottom anchors share v = topBearingMidV, and the kingpost foot sits directly
            // below the final ridge u.
            XYZ bottomLeftAnchor = PointFromViewUv(viewOrigin, viewRight, viewUp, minU, topBearingMidV);
            XYZ bottomRightAnchor = PointFromViewUv(viewOrigin, viewRight, viewUp, maxU, topBearingMidV);
            XYZ bottomKingPostAnchor = PointFromViewUv(viewOrigin, viewRight, viewUp, uFinalRidge, topBearingMidV);
            XYZ bottomRidgeAnchor = bottomKingPostAnchor;
            XYZ ridgeAnchor = PointFromViewUv(viewOrigin, viewRight, viewUp, uFinalRidge, vFinalRidge);

            // Web stations sit at the middle of each half span; e.g. minU=0, ridge at 6 and
            // maxU=12 give stations at 3 and 9.
            double zoneMidU = minU + (uFinalRidge - minU) * 0.5;
            double rightZoneMidU = uFinalRidge + (maxU - uFinalRidge) * 0.5;
            XYZ bottomLeftWeb = PointFromViewUv(viewOrigin, viewRight, viewUp, zoneMidU, topBearingMidV);
            XYZ bottomRightWeb = PointFromViewUv(viewOrigin, viewRight, viewUp, rightZoneMidU, topBearingMidV);

            // The top end of the left vertical web is sampled on the left chord; outside aligned
            // mode a failure falls back to the ridge height.
            if (!TryGetPointOnChordAtSectionU(view, leftChordStart, leftChordEnd, zoneMidU, out XYZ topLeftMid))
            {
                if (alignTopChordsToLowerRoofCutBoundary)
                {
                    failureReason = "GableRequiredWebGeometryFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, preparationOk, ridgeResolutionOk, false, false, false, false, false, true, failureReason);
                    return false;
                }

                topLeftMid = PointFromViewUv(viewOrigin, viewRight, viewUp, zoneMidU, vFinalRidge);
            }
            // The flag is set even when the fallback point was used.
            leftRequiredWebPointPassed = true;
            if (!TryGetPointOnChordAtSectionU(view, rightChordStart, rightChordEnd, rightZoneMidU, out XYZ topRightMid))
            {
                if (alignTopChordsToLowerRoofCutBoundary)
                {
                    failureReason = "GableRequiredWebGeometryFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, preparationOk, ridgeResolutionOk, leftRequiredWebPointPassed, false, false, false, false, true, failureReason);
                    return false;
                }

                topRightMid = PointFromViewUv(viewOrigin, viewRight, viewUp, rightZoneMidU, vFinalRidge);
            }
            rightRequiredWebPointPassed = true;

            // If a top web point's u differs by more than 2 mm from its bottom station, it is
            // sampled again on the chord at the bottom point's u.
            double uTolFeet = MmToFeet(2.0);
            if (Math.Abs(GetSectionU(view, bottomLeftWeb) - GetSectionU(view, topLeftMid)) > uTolFeet
                && !TryGetPointOnChordAtSectionU(view, leftChordStart, leftChordEnd, GetSectionU(view, bottomLeftWeb), out topLeftMid))
            {
                if (alignTopChordsToLowerRoofCutBoundary)
                {
                    failureReason = "GableRequiredWebGeometryFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, preparationOk, ridgeResolutionOk, false, rightRequiredWebPointPassed, false, false, false, true, failureReason);
                    return false;
                }

                topLeftMid = PointFromViewUv(viewOrigin, viewRight, viewUp, GetSectionU(view, bottomLeftWeb), GetSectionV(view, topLeftMid));
            }
            if (Math.Abs(GetSectionU(view, bottomRightWeb) - GetSectionU(view, topRightMid)) > uTolFeet
                && !TryGetPointOnChordAtSectionU(view, rightChordStart, rightChordEnd, GetSectionU(view, bottomRightWeb), out topRightMid))
            {
                if (alignTopChordsToLowerRoofCutBoundary)
                {
                    failureReason = "GableRequiredWebGeometryFailed";
                    _lastRoofDrawFailureReason = failureReason;
                    AppendGableFailClosedDrawAudit(roof, preparationOk, ridgeResolutionOk, leftRequiredWebPointPassed, false, false, false, false, true, failureReason);
                    return false;
                }

                topRightMid = PointFromViewUv(viewOrigin, viewRight, viewUp, GetSectionU(view, bottomRightWeb), GetSectionV(view, topRightMid));
            }
            // Both top points are forced to the exact station u while keeping their v, so the
            // vertical webs stay vertical in the view.
            topLeftMid = PointFromViewUv(viewOrigin, viewRight, viewUp, zoneMidU, GetSectionV(view, topLeftMid));
            topRightMid = PointFromViewUv(viewOrigin, viewRight, viewUp, rightZoneMidU, GetSectionV(view, topRightMid));

            // A factor of 304.8 mm per foot converts these u differences for the report; after the
            // step above they measure only leftover drift.
            double preLeftGeomMm = Math.Abs(GetSectionU(view, bottomLeftWeb) - GetSectionU(view, topLeftMid)) * 304.8;
            double preRightGeomMm = Math.Abs(GetSectionU(view, bottomRightWeb) - GetSectionU(view, topRightMid)) * 304.8;

            // The kingpost report is built only in aligned mode and replaces any earlier value of
            // _gableKingpostAlignmentReport.
            if (alignTopChordsToLowerRoofCutBoundary)
            {
                // Kingpost alignment summary.
                double ridgeOffsetMm = ridgeOffsetFromMid * 304.8;
                // Shows how far the drawn kingpost moved from the intersected ridge; it is nonzero
                // only when the symmetry snap moved the apex.
                double apexDevMm = Math.Abs(GetSectionU(view, ridgeAnchor) - ridgeU) * 304.8;
                var sbKp = new System.Text.StringBuilder();
                sbKp.AppendLine("Kingpost alignment:");
                sbKp.AppendLine(ridgeIntersectionPassed ? "- Actual ridge intersection used" : "- Ridge endpoint fallback used");
                sbKp.AppendLine("Ridge offset from bearing midpoint: " + Math.Round(ridgeOffsetMm, 1) + " mm");
                sbKp.AppendLine("Kingpost offset from actual ridge: " + Math.Round(apexDevMm, 1) + " mm");
                sbKp.AppendLine("Expected kingpost offset from actual ridge:");
                sbKp.AppendLine("0–5 mm");
                // A ridge offset over 100 mm adds an asymmetry warning line.
                if (ridgeOffsetMm > 100.0)
                    sbKp.AppendLine("Bearing points are not symmetrical around the detected ridge.");
                sbKp.AppendLine("Gable web distribution:");
                sbKp.AppendLine("- Bearing-to-apex stations used");
                sbKp.AppendLine("Left vertical web offset:");
                sbKp.AppendLine(Math.Round(preLeftGeomMm, 1) + " mm");
                sbKp.AppendLine("Right vertical web offset:");
                sbKp.AppendLine(Math.Round(preRightGeomMm, 1) + " mm");
                sbKp.AppendLine("Symmetry mode:");
                sbKp.AppendLine(kingpostSymNormalised ? "- Symmetrical midpoint used" : "- Actual apex used");
                sbKp.AppendLine("Expected successful vertical-web offsets:");
                sbKp.AppendLine("0–2 mm");
                _gableKingpostAlignmentReport = sbKp.ToString().TrimEnd();
            }

            // Top chords are trimmed only in aligned mode; otherwise they are drawn exactly as
            // given.
            bool trimTopChords = alignTopChordsToLowerRoofCutBoundary;

            double purlinSize = MmToFeet(PurlinSizeMm);

            XYZ leftTopStart = leftChordStart;
            XYZ leftTopEnd = leftChordEnd;
            XYZ rightTopStart = rightChordStart;
            XYZ rightTopEnd = rightChordEnd;
            // The heel is whichever chord end lies farther in u from the final ridge, so the
            // chord's point order does not matter.
            XYZ leftHeel = GetChordHeelEndpoint(view, leftChordStart, leftChordEnd, finalRidge);
            XYZ rightHeel = GetChordHeelEndpoint(view, rightChordStart, rightChordEnd, finalRidge);
            // Trimmed top chords run from heel to ridge and carry on past the ridge by one purlin
            // size along the slope.
            if (trimTopChords && leftChordStart.DistanceTo(leftChordEnd) > 1e-6 && rightChordStart.DistanceTo(rightChordEnd) > 1e-6)
            {
                XYZ dirLeftInc = (finalRidge - leftHeel).Normalize();
                XYZ dirRightInc = (finalRidge - rightHeel).Normalize();
                leftTopStart = leftHeel;
                leftTopEnd = finalRidge + dirLeftInc * purlinSize;
                rightTopStart = rightHeel;
                rightTopEnd = finalRidge + dirRightInc * purlinSize;
            }

            // Each of the five webs must have nonzero length; a station that coincides with the
            // kingpost or a chord point fails the draw.
            bool websOk = bottomLeftWeb.DistanceTo(topLeftMid) > 1e-6
                            && topLeftMid.DistanceTo(bottomKingPostAnchor) > 1e-6
                            && bottomKingPostAnchor.DistanceTo(topRightMid) > 1e-6
                            && topRightMid.DistanceTo(bottomRightWeb) > 1e-6
                            && bottomRidgeAnchor.DistanceTo(ridgeAnchor) > 1e-6;

            if (!websOk)
            {
                failureReason = "IncompleteGableTrussGeometry";
                _lastRoofDrawFailureReason = failureReason;
                AppendGableFailClosedDrawAudit(roof, preparationOk, ridgeResolutionOk, leftRequiredWebPointPassed, rightRequiredWebPointPassed, false, false, false, true, failureReason);
                return false;
            }

            // Webs are drawn first: two diagonals from the kingpost foot, the two verticals and
            // the kingpost. The bottom chord and the two top chords follow.
            DrawMember(doc, view, topLeftMid, bottomKingPostAnchor, webHalf);
            DrawMember(doc, view, bottomKingPostAnchor, topRightMid, webHalf);
            DrawMember(doc, view, bottomLeftWeb, topLeftMid, webHalf);
            DrawMember(doc, view, bottomRightWeb, topRightMid, webHalf);
            DrawMember(doc, view, bottomRidgeAnchor, ridgeAnchor, webHalf);

            DrawMember(doc, view, bottomLeftAnchor, bottomRightAnchor, chordHalf);
            DrawMember(doc, view, leftTopStart, leftTopEnd, chordHalf);
            DrawMember(doc, view, rightTopStart, rightTopEnd, chordHalf);

            // Purlins use the untrimmed chord lines, not the trimmed and extended top chord
            // members.
            DrawPurlinsOnTopChords(doc, view, leftChordStart, leftChordEnd, rightChordStart, rightChordEnd, roof);

            XYZ ridgeLine = finalRidge;
            // Aligned mode uses the trimmed finish; otherwise the closed finish is drawn. Both use
            // the final ridge.
            if (alignTopChordsToLowerRoofCutBoundary)
                DrawGableSection01RoofFinishTrimmed(doc, view, roof, leftChordStart, ridgeLine, rightChordStart);
            else
                DrawGableRoofFinishClosed(doc, view, roof, leftChordStart, ridgeLine, rightChordStart);

            // A success audit is written only in aligned mode; success in the other mode leaves
            // failureReason empty.
            if (alignTopChordsToLowerRoofCutBoundary)
            {
                AppendGableFailClosedDrawAudit(roof, preparationOk, ridgeResolutionOk, leftRequiredWebPointPassed, rightRequiredWebPointPassed, true,
                    true, true, false, "");
            }

            return true;
        }

        /// <summary>
        /// Near-symmetric gable only. Snaps the apex to <paramref name="selectedBearingMidU"/> when the ridge lies close to
        /// the bearing midpoint, both bearing spans are about equal and the two top chords have opposite, similar slopes.
        /// </summary>
        private bool TryApplySymmetricalGableKingpostNormalisation(View view,
            XYZ topLeft0, XYZ topLeft1, XYZ topRight0, XYZ topRight1,
            double uLo, double uHi, double selectedBearingMidU,
            double uActualRidge, double ridgeOffsetFromMid,
            out double uFinalRidge, out double vFinalRidge)
        {
            // If any check fails, uFinalRidge stays at the actual ridge and false is returned.
            uFinalRidge = uActualRidge;
            vFinalRidge = 0;
            if (view == null)
                return false;

            // The ridge must lie within MonoFaceBearingToleranceMm of the bearing midpoint.
            double uFaceTol = MmToFeet(MonoFaceBearingToleranceMm);
            if (ridgeOffsetFromMid > uFaceTol)
                return false;

            // The two half spans must also match within that tolerance; e.g. uLo=0, uHi=10 and a
            // ridge at 5.02 give half spans of 5.02 and 4.98, a difference of 0.04 ft.
            double dLo = Math.Abs(uActualRidge - uLo);
            double dHi = Math.Abs(uHi - uActualRidge);
            if (Math.Abs(dLo - dHi) > uFaceTol)
                return false;

            if (!TryGetChordSlopeDuDv(view, topLeft0, topLeft1, out double slopeL)
                || !TryGetChordSlopeDuDv(view, topRight0, topRight1, out double slopeR))
                return false;

            // The slopes must have opposite signs, so one chord rises and the other falls as u
            // increases; two chords leaning the same way are not a gable.
            if (slopeL * slopeR >= 0)
                return false;

            double absL = Math.Abs(slopeL);
            double absR = Math.Abs(slopeR);
            double meanAbs = 0.5 * (absL + absR);
            if (meanAbs < 1e-6)
                return false;
            // The slopes must agree within 15% of their mean magnitude; 0.5 and -0.55 pass at
            // about 9.5%, while 0.5 and -0.7 fail at about 33%.
            if (Math.Abs(absL - absR) / meanAbs > 0.15)
                return false;

            // Both chords are sampled at the bearing midpoint. Their heights must agree within
            // MonoPickInsetBelowTopMm, and the apex is placed at their mean.
            if (!TryGetChordVAtSectionU(view, topLeft0, topLeft1, selectedBearingMidU, out double vTopL)
                || !TryGetChordVAtSectionU(view, topRight0, topRight1, selectedBearingMidU, out double vTopR))
                return false;

            double topVx = MmToFeet(MonoPickInsetBelowTopMm);
            if (Math.Abs(vTopL - vTopR) > topVx)
                return false;

            uFinalRidge = selectedBearingMidU;
            vFinalRidge = 0.5 * (vTopL + vTopR);
            return true;
        }

        /// <summary>
        /// Returns dv/du for the chord in view coordinates; chords spanning under 5 mm in u are
        /// rejected so the division stays well defined.
        /// </summary>
        private bool TryGetChordSlopeDuDv(View view, XYZ a, XYZ b, out double slopeDvDu)
        {
            slopeDvDu = 0;
            if (view == null || a == null || b == null)
                return false;

            double u0 = GetSectionU(view, a);
            double v0 = GetSectionV(view, a);
            double u1 = GetSectionU(view, b);
            double v1 = GetSectionV(view, b);
            double du = u1 - u0;
            if (Math.Abs(du) < MmToFeet(5.0))
                return false;

            slopeDvDu = (v1 - v0) / du;
            return true;
        }

        /// <summary>
        /// Gives only the v coordinate of the chord point at targetU, with the same failure cases.
        /// </summary>
        private bool TryGetChordVAtSectionU(View view, XYZ chordStart, XYZ chordEnd, double targetU, out double vAtU)
        {
            vAtU = 0;
            if (!TryGetPointOnChordAtSectionU(view, chordStart, chordEnd, targetU, out XYZ p))
                return false;
            vAtU = GetSectionV(view, p);
            return true;
        }

        /// <summary>
        /// Interpolates linearly in uv and allows up to 5 mm of extrapolation past either end. For
        /// example, a chord from (0,0) to (10,5) sampled at u=4 gives t=0.4 and v=2.
        /// </summary>
        private bool TryGetPointOnChordAtSectionU(View view, XYZ chordStart, XYZ chordEnd, double targetU, out XYZ point)
        {
            point = null;
            if (view == null || chordStart == null || chordEnd == null)
                return false;

            XYZ viewOrigin = view.Origin;
            XYZ viewRight = view.RightDirection.Normalize();
            XYZ viewUp = view.UpDirection.Normalize();
            double u0 = GetSectionU(view, chordStart);
            double v0 = GetSectionV(view, chordStart);
            double u1 = GetSectionU(view, chordEnd);
            double v1 = GetSectionV(view, chordEnd);
            double du = u1 - u0;
            if (Math.Abs(du) < MmToFeet(5.0))
                return false;

            double lo = Math.Min(u0, u1);
            double hi = Math.Max(u0, u1);
            double uTol = MmToFeet(5.0);
            if (targetU < lo - uTol || targetU > hi + uTol)
                return false;

            double t = (targetU - u0) / du;
            double v = v0 + t * (v1 - v0);
            point = PointFromViewUv(viewOrigin, viewRight, viewUp, targetU, v);
            return true;
        }

        /// <summary>
        /// Measures u after projecting onto the view plane; a null input gives 0, which is the same
        /// value as a point at the origin.
        /// </summary>
        private double GetSectionU(View view, XYZ point)
        {
            if (view == null || point == null)
                return 0;

            XYZ viewOrigin = view.Origin;
            XYZ viewRight = view.RightDirection.Normalize();
            return (ProjectPointToViewPlane(view, point) - viewOrigin).DotProduct(viewRight);
        }

        /// <summary>
        /// Counterpart of GetSectionU along the view's up direction, also returning 0 for a null
        /// input.
        /// </summary>
        private double GetSectionV(View view, XYZ point)
        {
            if (view == null || point == null)
                return 0;

            XYZ viewOrigin = view.Origin;
            XYZ viewUp = view.UpDirection.Normalize();
            return (ProjectPointToViewPlane(view, point) - viewOrigin).DotProduct(viewUp);
        }

        /// <summary>
        /// Picks the chord end farther in u from the ridge as the heel; on a tie, or for any null
        /// input, it returns a.
        /// </summary>
        private XYZ GetChordHeelEndpoint(View view, XYZ a, XYZ b, XYZ ridge)
        {
            if (view == null || a == null || b == null || ridge == null)
                return a;
            double auL = DistanceInSectionU(view, a, ridge);
            double auR = DistanceInSectionU(view, b, ridge);
            return auL >= auR ? a : b;
        }
    }
}
