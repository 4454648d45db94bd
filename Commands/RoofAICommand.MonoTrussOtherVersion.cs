/*
 * Draws mono-pitch roof trusses as detail members in a Revit section or elevation view, inside a
 * partial command class whose other members supply the geometry helpers and size constants. A view
 * is first classified against the roof's dominant slope, and a dialog settles ambiguous cases. The
 * across-slope path builds a pitched top chord from a fitted lower roof boundary or a 3D fallback,
 * clips and shifts it onto the roof cut, then adds webs, diagonals, a bottom chord, purlins and a
 * finish band. The along-slope path reads a roof-cut rectangle and draws repeated vertical webs
 * between two horizontal chords. Both paths report counts and reasons through a GableDrawResult,
 * and the side path passes its success back through an instance field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>
        /// Compares the slope with the view's right direction using only their plan components; the
        /// result is the absolute cosine of the angle between them, so the sign of the slope does
        /// not matter. For example, a view turned 45° from the slope gives about 0.707 and counts
        /// as parallel, while 80° gives about 0.17 and counts as perpendicular.
        /// </summary>
        private SectionAlignment ClassifyMonoSectionView(View view, XYZ dominantSlopeDirection, out double alignment)
        {
            alignment = 0d;
            // Null input leaves alignment at zero and asks the caller to resolve the case, for
            // instance through the prompt below.
            if (view == null || dominantSlopeDirection == null) return SectionAlignment.Ambiguous;
            XYZ slopeXY = FlattenHorizontal(dominantSlopeDirection);
            XYZ viewRight = FlattenHorizontal(view.RightDirection);
            alignment = Math.Abs(slopeXY.DotProduct(viewRight));
            // Between 0.3 and 0.7 (roughly 45° to 73° apart) neither drawing mode is clearly
            // right, so the case is left ambiguous.
            if (alignment >= 0.7) return SectionAlignment.ParallelToSlope;
            if (alignment <= 0.3) return SectionAlignment.PerpendicularToSlope;
            return SectionAlignment.Ambiguous;
        }

        /// <summary>
        /// Asks the user which mono drawing to use; Mono Section 01 maps to the front-truss mode
        /// and Mono Section 02 to the side-repeat mode.
        /// </summary>
        private GableSectionMode PromptMonoSectionView()
        {
            TaskDialog dialog = new TaskDialog("GALROLIA Roof - Mono View")
            {
                MainInstruction = "Mono section orientation is uncertain.",
                MainContent = "Use Mono Section 01 (across slope) or Mono Section 02 (along/repeat)?",
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel
            };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Mono Section 01");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Mono Section 02");
            TaskDialogResult result = dialog.Show();
            if (result == TaskDialogResult.CommandLink2) return GableSectionMode.SideRepeat;
            if (result == TaskDialogResult.CommandLink1) return GableSectionMode.FrontTruss;
            // Cancel, closing the dialog or any other result aborts the command by throwing, so
            // callers never receive a default mode.
            throw new OperationCanceledException();
        }

        /// <summary>
        /// Draws the across-slope mono truss. The top chord line comes from one of three sources in
        /// turn, is offset above the pitch line, clipped to the roof cut's U extents and slid onto
        /// the cut's lower edge; webs are then spaced along the bearing span and diagonals zigzag
        /// between them. Counts and source labels are written into the given result, which is
        /// created when null.
        /// </summary>
        private GableDrawResult DrawMonoSection01Truss(
            Document doc,
            View view,
            XYZ left,
            XYZ right,
            XYZ low,
            XYZ high,
            Element roof,
            double pitchRad,
            XYZ dominantSlopeDirXY,
            GableDrawResult result)
        {
            if (result == null) result = new GableDrawResult();

            XYZ bearingA = left;
            XYZ bearingB = right;
            double span = bearingA.DistanceTo(bearingB);
            // A span shorter than one purlin width leaves no room for a truss; the result is
            // returned with Created still unset.
            if (span < MmToFeet(PurlinSizeMm))
            {
                result.Reason = "Support span is too short (" + Math.Round(ToMm(span), 0) + " mm).";
                return result;
            }

            XYZ pitchP0;
            XYZ pitchP1;
            double fittedPitchRad;
            string monoLineMethod;
            // First choice is a line fitted to the lower roof-cut boundary; if that fails, a line
            // is rebuilt from the pitch angle over the bearings; if that fails as well, the
            // supplied low and high points are projected into the view.
            if (TryGetMonoLowerRoofBoundaryLine(roof, view, pitchRad, out pitchP0, out pitchP1, out fittedPitchRad, out monoLineMethod))
            {
                result.SlopeSource = "Lower roof boundary";
                result.PitchDirectionSource = monoLineMethod;
            }
            else if (!TryBuildMonoPitchLineFrom3DFallback(view, bearingA, bearingB, roof, pitchRad, dominantSlopeDirXY, out pitchP0, out pitchP1))
            {
                pitchP0 = ProjectPointToViewPlane(view, low);
                pitchP1 = ProjectPointToViewPlane(view, high);
                result.SlopeSource = "3D roof-plane fallback";
                result.PitchDirectionSource = "bearing rise fallback";
            }
            else
            {
                result.SlopeSource = "3D roof-plane fallback";
                result.PitchDirectionSource = "3D pitch + bearing span";
            }
            XYZ pitchDelta = pitchP1 - pitchP0;
            // A pitch line under 2 mm cannot yield a stable direction when normalised.
            if (pitchDelta.GetLength() < MmToFeet(2))
            {
                result.Reason = "Top chord pitch line is too short in this view.";
                return result;
            }

            XYZ chordDirX = pitchDelta.Normalize();
            XYZ viewDir = view.ViewDirection.Normalize();
            // Crossing the chord direction with the view direction gives a vector that lies in the
            // view plane and is perpendicular to the chord; it is zero only when the chord runs
            // along the view direction.
            XYZ outward = chordDirX.CrossProduct(viewDir);
            if (outward.GetLength() < 1e-9)
            {
                result.Reason = "Cannot resolve top chord offset direction in this view.";
                return result;
            }

            outward = outward.Normalize();
            XYZ viewUp = view.UpDirection.Normalize();
            // Flipping against the view's up direction makes outward point above the chord on
            // screen, whichever way the chord runs.
            if (outward.DotProduct(viewUp) < 0)
                outward = -outward;

            XYZ offset = outward * MmToFeet(MonoTopChordOffsetMm);
            XYZ tcA = pitchP0 + offset;
            XYZ tcB = pitchP1 + offset;

            // Clip the top chord to the roof section's horizontal U extents.
            double cutUMin2;
            double cutUMax2;
            // Each end is moved along the chord to the parameter t where its U coordinate reaches
            // the cut's minimum or maximum. Ordering tA and tB keeps tcA at the lower parameter.
            // When the chord is nearly vertical in the view (chordU close to zero) no clipping is
            // done.
            if (TryGetMonoRoofSectionUExtents(doc, roof, view, out cutUMin2, out cutUMax2))
            {
                XYZ vOrigin = view.Origin;
                XYZ vU = view.RightDirection.Normalize();
                XYZ tcAOnPlane = tcA;
                double tcAU = (tcAOnPlane - vOrigin).DotProduct(vU);
                double chordU = chordDirX.DotProduct(vU);
                if (Math.Abs(chordU) > 1e-6)
                {
                    double tA = (cutUMin2 - tcAU) / chordU;
                    double tB = (cutUMax2 - tcAU) / chordU;
                    double tLo = Math.Min(tA, tB);
                    double tHi = Math.Max(tA, tB);
                    tcA = tcAOnPlane + chordDirX * tLo;
                    tcB = tcAOnPlane + chordDirX * tHi;
                }
            }

            double topCh = MmToFeet(ChordHalfDepthMm);
            XYZ cutA;
            XYZ cutB;
            XYZ cutBottomA;
            XYZ cutBottomB;
            // When the roof cut's band edges are found, the chord is moved along outward so that
            // its underside (centre minus the half depth) sits on the cut's lower edge, averaged
            // over both ends. For example, if the cut bottom is 30 mm above the underside at one
            // end and 50 mm at the other, the chord moves up 40 mm.
            if (TryGetMonoRoofCutBandEdges(
                    roof,
                    view,
                    tcA,
                    tcB,
                    chordDirX,
                    outward,
                    out cutA,
                    out cutB,
                    out cutBottomA,
                    out cutBottomB))
            {
                double bottomInnerOffset = ((cutBottomA - (tcA - outward * topCh)).DotProduct(outward)
                                            + (cutBottomB - (tcB - outward * topCh)).DotProduct(outward)) * 0.5;
                XYZ chordShift = outward * bottomInnerOffset;
                tcA += chordShift;
                tcB += chordShift;
            }

            double sideSpacingStep = MmToFeet(SideFrameSpacingMm);
            double webHalf = MmToFeet(WebHalfDepthMm);
            XYZ dirSpan = (right - left).Normalize();
            // Spaces the webs evenly and centres the pattern in the span. For example, a 3.0 ft
            // span with a 0.9 ft step gives floor(3.33)+1 = 4 positions covering 2.7 ft, so the
            // first sits 0.15 ft from the left bearing.
            int bayCount = Math.Max(1, (int)Math.Floor(span / sideSpacingStep) + 1);
            double usedSpan = (bayCount - 1) * sideSpacingStep;
            double bayStart = (span - usedSpan) * 0.5;
            double endInset = MmToFeet(DefaultPitchDeg);

            XYZ refOrigin = view.Origin;
            XYZ refU = view.RightDirection.Normalize();
            XYZ refV = view.UpDirection.Normalize();
            // The top chord underside, projected into the view and expressed in view U/V, is the
            // line each web reaches; the bays interpolate along it below.
            XYZ innerA = ProjectPointToViewPlane(view, tcA - outward * topCh);
            XYZ innerB = ProjectPointToViewPlane(view, tcB - outward * topCh);
            double uInnerA = (innerA - refOrigin).DotProduct(refU);
            double uInnerB = (innerB - refOrigin).DotProduct(refU);
            double vInnerA = (innerA - refOrigin).DotProduct(refV);
            double vInnerB = (innerB - refOrigin).DotProduct(refV);
            double innerDu = uInnerB - uInnerA;
            double innerDv = vInnerB - vInnerA;

            List<Tuple<XYZ, XYZ>> placedInnerSegments = new List<Tuple<XYZ, XYZ>>();
            double bearingFaceTol = MmToFeet(MonoFaceBearingToleranceMm);

            for (int bay = 0; bay < bayCount; bay++)
            {
                double alongSpan = bayStart + bay * sideSpacingStep;
                // Positions at or inside the inset from either bearing get no web.
                if (alongSpan <= endInset || alongSpan >= span - endInset) continue;

                XYZ longPoint = left + dirSpan * alongSpan;
                XYZ longPointInView = ProjectPointToViewPlane(view, longPoint);
                double u = (longPointInView - refOrigin).DotProduct(refU);
                // V of the bearing line plus the chord half depth, which is the top face of the
                // bottom chord drawn between the bearings later in this method.
                double vProfile = (longPoint - refOrigin).DotProduct(refV) + topCh;

                // Linear position of this web along the underside, clamped to 0..1 so webs outside
                // the chord's U range use the nearer end. For example, u halfway between uInnerA
                // and uInnerB gives 0.5 and a V halfway between the end heights. A chord with no U
                // extent uses its midpoint.
                double innerFrac = Math.Abs(innerDu) < 1e-9 ? 0.5 : (u - uInnerA) / innerDu;
                if (innerFrac < 0d) innerFrac = 0d;
                else if (innerFrac > 1d) innerFrac = 1d;
                double vInnerAtBay = vInnerA + (vInnerB - vInnerA) * innerFrac;
                // Where the underside comes within the bearing-face tolerance of the bottom chord
                // top, no web fits; the omission is counted instead.
                if (vInnerAtBay - vProfile <= bearingFaceTol)
                {
                    result.WebOmitted = true;
                    result.WebOmittedCount++;
                    continue;
                }

                XYZ s = refOrigin + refU * u + refV * vProfile;
                XYZ i = refOrigin + refU * u + refV * vInnerAtBay;
                CreateTimberOpaqueMember(doc, view, s, i, webHalf);
                result.WebsCreated++;
                // Only drawn webs are kept, so the diagonals below connect neighbours that both
                // exist.
                placedInnerSegments.Add(Tuple.Create(s, i));
            }

            // Diagonals: snake only across the placed webs
            for (int d = 0; d < placedInnerSegments.Count - 1; d++)
            {
                XYZ aStart = placedInnerSegments[d].Item1;
                XYZ aEnd = placedInnerSegments[d].Item2;
                XYZ bStart = placedInnerSegments[d + 1].Item1;
                XYZ bEnd = placedInnerSegments[d + 1].Item2;
                XYZ pickA = (d % 2 == 0) ? aStart : aEnd;
                XYZ pickB = (d % 2 == 0) ? bEnd : bStart;
                if (pickA.DistanceTo(pickB) > MmToFeet(MonoPickInsetBelowTopMm))
                {
                    CreateTimberOpaqueMember(doc, view, pickA, pickB, webHalf);
                    result.WebsCreated++;
                }
            }

            // The bottom chord runs between the bearing points as given, using the same half depth
            // as the top chord.
            CreateTimberOpaqueMember(doc, view, left, right, topCh);            // bottom chord
            CreateTimberOpaqueMember(doc, view, tcA, tcB, topCh);              // top chord
            // Both chords are counted here as drawn; Created below is derived from this count.
            result.RafterMembersCreated = 2;

            double purlinHalf = MmToFeet(PurlinSizeMm) * 0.5;
            double purlinFootprint = MmToFeet(PurlinSizeMm);
            double topChordLength = tcA.DistanceTo(tcB);
            XYZ topChordDir = (tcB - tcA).Normalize();
            // The purlin row sits outward of the chord centre by the chord half depth plus half a
            // purlin, so each square rests on the chord's upper face.
            XYZ purlinReferencePoint = tcA + outward * (topCh + purlinHalf);
            double purlinSpacing = MmToFeet(600);
            List<ElementId> placedPurlinShapes = new List<ElementId>();
            // Purlins start one spacing (600 mm) from tcA and stop at least 0.4 spacing short of
            // tcB. For example, a 3000 mm chord gets purlins at 600, 1200, 1800 and 2400 mm, since
            // 3000 exceeds the 2760 mm limit; chords under 450 mm get none.
            if (topChordLength >= purlinSpacing * 0.75)
            {
                for (double dist = purlinSpacing; dist <= topChordLength - purlinSpacing * 0.4; dist += purlinSpacing)
                {
                    XYZ p = purlinReferencePoint + topChordDir * dist;
                    DrawMonoPurlinSquare(doc, view, p, topChordDir, outward, purlinHalf, placedPurlinShapes);
                    result.PurlinsCreated++;
                }
            }

            // Purlin shapes are sent behind the other detail elements; ids that are null or
            // invalid are skipped.
            foreach (ElementId purlinShapeId in placedPurlinShapes)
            {
                if (purlinShapeId != null && purlinShapeId != ElementId.InvalidElementId)
                    DetailElementOrderUtils.SendToBack(doc, view, purlinShapeId);
            }

            // A thin closed band for the roof finish: its inner edge lies on the purlin tops
            // (chord half depth plus one purlin size above the chord centre), its outer edge 40 mm
            // further out, and two end lines close it.
            double finishClearance = MmToFeet(40);
            double innerRefOffset = topCh + purlinFootprint;
            XYZ innerTopA = tcA + outward * innerRefOffset;
            XYZ innerTopB = tcB + outward * innerRefOffset;
            XYZ finishTopA = innerTopA + outward * finishClearance;
            XYZ finishTopB = innerTopB + outward * finishClearance;
            CreateMonoFinishThinDetailLine(doc, view, innerTopA, innerTopB);
            CreateMonoFinishThinDetailLine(doc, view, finishTopA, finishTopB);
            CreateMonoFinishThinDetailLine(doc, view, innerTopA, finishTopA);
            CreateMonoFinishThinDetailLine(doc, view, innerTopB, finishTopB);

            result.Created = result.RafterMembersCreated >= 2;
            if (!result.Created)
                result.Reason = "Essential mono chords were not created.";
            return result;
        }

        /// <summary>
        /// Project cut vertices onto the current elevation/section plane, then return the lowest
        /// and highest roof-cut offsets from the chord near each end of the span.
        /// </summary>
        private bool TryGetMonoRoofCutBandEdges(
            Element roof,
            View view,
            XYZ tcA,
            XYZ tcB,
            XYZ chordAlong,
            XYZ offsetN,
            out XYZ topA,
            out XYZ topB,
            out XYZ bottomA,
            out XYZ bottomB)
        {
            topA = topB = bottomA = bottomB = null;
            if (roof == null || view == null) return false;

            List<XYZ> vertices;
            int profileSegs;
            int solids;
            int unique;
            // At least two distinct cut points are needed to form any band.
            if (!TryGetRoofCutProfilePoints(roof, view, out vertices, out solids, out profileSegs, out unique) || unique < 2)
                return false;

            XYZ alongHat = chordAlong.Normalize();
            XYZ offHat = offsetN.Normalize();
            double spanLen = tcA.DistanceTo(tcB);
            if (spanLen < MmToFeet(1)) return false;

            double endBandLen = Math.Max(MmToFeet(100), spanLen * 0.12);

            double perpMin = double.MaxValue;
            double perpMax = double.MinValue;
            double perpMinEdgeA = double.MaxValue;
            double perpMaxEdgeA = double.MinValue;
            double perpMinEdgeB = double.MaxValue;
            double perpMaxEdgeB = double.MinValue;
            bool hasA = false;
            bool hasB = false;

            foreach (XYZ w in vertices)
            {
                XYZ wView = ProjectPointToViewPlane(view, w);
                double tRel = (wView - tcA).DotProduct(alongHat);
                if (tRel < 0d) tRel = 0d; else if (tRel > spanLen) tRel = spanLen;
                XYZ chordPt = tcA + alongHat * tRel;
                double offsetO = (wView - chordPt).DotProduct(offHat);

                if (offsetO < perpMin) perpMin = offsetO;
                if (offsetO > perpMax) perpMax = offsetO;
                if (tRel <= endBandLen && tRel >= 0d)
                {
                    hasA = true;
                    if (offsetO < perpMinEdgeA) perpMinEdgeA = offsetO;
                    if (offsetO > perpMaxEdgeA) perpMaxEdgeA = offsetO;
                }
                if (tRel >= spanLen - endBandLen && tRel <= spanLen)
                {
                    hasB = true;
                    if (offsetO < perpMinEdgeB) perpMinEdgeB = offsetO;
                    if (offsetO > perpMaxEdgeB) perpMaxEdgeB = offsetO;
                }
            }

            // Both extremes remain at their sentinels only when the profile has no vertices.
            if (perpMin == double.MaxValue || perpMax == double.MinValue) return false;

            // When no vertex falls inside an end band, that end uses the extreme over the whole
            // cut.
            double bottomAO = hasA ? perpMinEdgeA : perpMin;
            double bottomBO = hasB ? perpMinEdgeB : perpMin;
            double topAO = hasA ? perpMaxEdgeA : perpMax;
            double topBO = hasB ? perpMaxEdgeB : perpMax;

            bottomA = tcA + offHat * bottomAO;
            bottomB = tcB + offHat * bottomBO;
            topA = tcA + offHat * topAO;
            topB = tcB + offHat * topBO;

            // Both edges must be at least 2 mm long to count as a usable band.
            return bottomA.DistanceTo(bottomB) >= MmToFeet(2) && topA.DistanceTo(topB) >= MmToFeet(2);
        }

        /// <summary>
        /// Draws the along-slope mono view from the roof-cut rectangle and fills in the result.
        /// Created is read from monoSideTrussChordsDrawn, so it depends on that field having been
        /// set by the drawing call just above it.
        /// </summary>
        private GableDrawResult DrawMonoSideRepeatView(
            Document doc,
            View view,
            XYZ left,
            XYZ right,
            Element roof,
            GableDrawResult result)
        {
            if (result == null) result = new GableDrawResult();

            XYZ rectTopLeft;
            XYZ rectTopRight;
            XYZ rectBottomLeft;
            XYZ rectBottomRight;
            int cutSolids;
            int cutIntersections;
            int cutUnique;
            if (!TryComputeRoofCutRectangle(
                    roof,
                    view,
                    out rectTopLeft,
                    out rectTopRight,
                    out rectBottomLeft,
                    out rectBottomRight,
                    out cutSolids,
                    out cutIntersections,
                    out cutUnique))
            {
                // The solid, intersection and unique-point counts are written into the reason so a
                // failed cut can be diagnosed from the message.
                result.Reason = "Could not build roof cut rectangle from roof geometry. Solids=" + cutSolids
                                + ", intersections=" + cutIntersections + ", unique=" + cutUnique + ".";
                result.Created = false;
                return result;
            }

            DrawMonoSideTrussFromRoofCut(
                doc,
                view,
                left,
                right,
                rectTopLeft,
                rectTopRight,
                rectBottomLeft,
                rectBottomRight);

            result.Created = monoSideTrussChordsDrawn;
            result.RafterMembersCreated = result.Created ? 2 : 0;
            if (!result.Created)
                result.Reason = "Essential mono side chords were not created.";
            // An existing slope source is kept and only a missing one is filled in; the pitch and
            // chord-axis labels are always overwritten.
            result.SlopeSource = result.SlopeSource ?? "Side roof-cut rectangle";
            result.PitchDirectionSource = "DrawMonoSideRepeatView";
            result.ChordAxisSource = "Along slope";
            return result;
        }

        // Set by DrawMonoSideTrussFromRoofCut once both chords have been drawn.
        private bool monoSideTrussChordsDrawn;

        /// <summary>
        /// Mono side elevation built from the roof-cut rectangle: repeated webs between the bottom
        /// chord and the chord below the rafter, the chords themselves, and thin roof-cut outlines.
        /// </summary>
        private void DrawMonoSideTrussFromRoofCut(
            Document doc,
            View view,
            XYZ left,
            XYZ right,
            XYZ topLeft,
            XYZ topRight,
            XYZ bottomLeft,
            XYZ bottomRight)
        {
            // Cleared before any early return, so every failed span lookup below leaves the flag
            // false and no chords drawn.
            monoSideTrussChordsDrawn = false;
            XYZ refOrigin = view.Origin;
            XYZ refU = view.RightDirection.Normalize();
            XYZ refV = view.UpDirection.Normalize();

            double purlinHalf = MmToFeet(40);
            double bcHalf = MmToFeet(ChordHalfDepthMm); // chord half depth
            double ecHalf = MmToFeet(19.05);            // web half depth

            double vTopBc = Math.Max((topLeft - refOrigin).DotProduct(refV), (topRight - refOrigin).DotProduct(refV));
            double vTopEc = vTopBc - purlinHalf;
            double vTopWc = vTopEc - bcHalf;
            double vWebTop = vTopWc - bcHalf;

            XYZ leftP = ProjectPointToViewPlane(view, left);
            XYZ rightP = ProjectPointToViewPlane(view, right);
            // The bottom chord centre sits one half depth above the mean bearing height, so its
            // underside rests on the bearings; webs start from its top face.
            double vSupport = ((leftP - refOrigin).DotProduct(refV) + (rightP - refOrigin).DotProduct(refV)) * 0.5 + bcHalf;
            double vBottomBcInner = vSupport + bcHalf;

            double uTopL, uTopR, uBottomLOuter, uBottomROuter, uBottomLInner, uBottomRInner;
            // Each of the three horizontal levels needs a left and right U on the rectangle; any
            // failure stops drawing with nothing created.
            if (!TryGetHorizontalSpanAtV(
                    refOrigin,
                    refU,
                    refV,
                    bottomLeft,
                    topLeft,
                    bottomRight,
                    topRight,
                    vTopBc,
                    out uTopL,
                    out uTopR)) return;

            if (!TryGetHorizontalSpanAtV(
                    refOrigin,
                    refU,
                    refV,
                    bottomLeft,
                    topLeft,
                    bottomRight,
                    topRight,
                    vTopEc,
                    out uBottomLOuter,
                    out uBottomROuter)) return;

            if (!TryGetHorizontalSpanAtV(
                    refOrigin,
                    refU,
                    refV,
                    bottomLeft,
                    topLeft,
                    bottomRight,
                    topRight,
                    vTopWc,
                    out uBottomLInner,
                    out uBottomRInner)) return;

            double uSlideMin;
            double uSlideMax;
            // The clear span between the bearings, looked up at the top chord's mid U, bounds the
            // webs and the bottom chord; a span no wider than MonoPickInsetBelowTopMm is treated
            // as too narrow.
            if (!TryGetBearingInnerClearSpanU(doc, view, left, right, (uBottomLInner + uBottomRInner) * 0.5, out uSlideMin, out uSlideMax)
                || uSlideMax <= uSlideMin + MmToFeet(MonoPickInsetBelowTopMm))
                return;

            double sideSlideSpan = uSlideMax - uSlideMin;
            double sideSpacingStep = MmToFeet(SideFrameSpacingMm);
            // Same centred spacing as the across-slope view, measured from uSlideMin across the
            // clear span.
            int bayCount = Math.Max(1, (int)Math.Floor(sideSlideSpan / sideSpacingStep) + 1);
            double usedSlideSpan = (bayCount - 1) * sideSpacingStep;
            double sideBayStart = (sideSlideSpan - usedSlideSpan) * 0.5;
            double sideEndInset = MmToFeet(DefaultPitchDeg);

            for (int bay = 0; bay < bayCount; bay++)
            {
                double uPos = uSlideMin + sideBayStart + bay * sideSpacingStep;
                if (uPos <= uSlideMin + sideEndInset || uPos >= uSlideMax - sideEndInset) continue;

                double topWebV = vWebTop;
                // Web top and bottom heights are the same for every bay, so this test either skips
                // all webs or none.
                if (topWebV - vBottomBcInner <= MmToFeet(MonoPickInsetBelowTopMm)) continue; // bearing face — skip

                XYZ sBottom = PointFromViewUv(refOrigin, refU, refV, uPos, vBottomBcInner);
                XYZ sTop = PointFromViewUv(refOrigin, refU, refV, uPos, topWebV);
                CreateTimberOpaqueMember(doc, view, sBottom, sTop, ecHalf);
            }

            // Bottom chord across the clear span between the bearings.
            XYZ tl = PointFromViewUv(refOrigin, refU, refV, uSlideMin, vSupport);
            XYZ tr = PointFromViewUv(refOrigin, refU, refV, uSlideMax, vSupport);
            // bottom chord on the bearings
            CreateTimberOpaqueMember(doc, view, tl, tr, bcHalf);

            // Top chord at the inner U extents, one chord half depth below the purlin line.
            XYZ zl = PointFromViewUv(refOrigin, refU, refV, uBottomLInner, vTopWc);
            XYZ zr = PointFromViewUv(refOrigin, refU, refV, uBottomRInner, vTopWc);
            CreateTimberOpaqueMember(doc, view, zl, zr, bcHalf);
            // Set after both chords, before the thin outlines, so the flag reflects the chords
            // only.
            monoSideTrussChordsDrawn = true;

            // thin outlines along the roof-cut top and the purlin line
            XYZ tcEndA = PointFromViewUv(refOrigin, refU, refV, uTopL, vTopBc);
            XYZ tcEndB = PointFromViewUv(refOrigin, refU, refV, uTopR, vTopBc);
            CreateTimberOpaqueMember(doc, view, tcEndA, tcEndB, MmToFeet(1d));
            XYZ ajA = PointFromViewUv(refOrigin, refU, refV, uBottomLOuter, vTopEc);
            XYZ ajB = PointFromViewUv(refOrigin, refU, refV, uBottomROuter, vTopEc);
            CreateTimberOpaqueMember(doc, view, ajA, ajB, MmToFeet(1d));
        }

        /// <summary>
        /// Fits a line through the lowest roof-cut point of each horizontal bin in the view plane
        /// (least squares). The fit is rejected when its pitch differs too much from the detected pitch.
        /// </summary>
        private bool TryGetMonoLowerRoofBoundaryLine(
            Element roof,
            View view,
            double detectedPitchRad,
            out XYZ lineStart,
            out XYZ lineEnd,
            out double fittedPitchRad,
            out string method)
        {
            lineStart = lineEnd = null;
            fittedPitchRad = 0d;
            method = null;
            if (roof == null || view == null) return false;

            List<XYZ> boundary3d;
            int solids;
            int profileSegs;
            int unique;
            // At least three distinct cut points are needed for a meaningful fit.
            if (!TryGetRoofCutProfilePoints(roof, view, out boundary3d, out solids, out profileSegs, out unique) || unique < 3)
                return false;

            XYZ refOrigin = view.Origin;
            XYZ refU = view.RightDirection.Normalize();
            XYZ refV = view.UpDirection.Normalize();

            // Project all boundary points into the section/elevation plane (u along slope, v height).
            var vertices = new List<Tuple<double, double, XYZ>>();
            double uMin = double.MaxValue;
            double uMax = double.MinValue;
            foreach (XYZ p3 in boundary3d)
            {
                XYZ pView = ProjectPointToViewPlane(view, p3);
                double u = (pView - refOrigin).DotProduct(refU);
                double v = (pView - refOrigin).DotProduct(refV);
                vertices.Add(Tuple.Create(u, v, pView));
                if (u < uMin) uMin = u;
                if (u > uMax) uMax = u;
            }
            double uRange = uMax - uMin;
            // Cut profiles under 100 mm wide in U are too short to fit a slope.
            if (uRange < MmToFeet(100)) return false;

            int binCount = Math.Max(6, Math.Min(24, vertices.Count / 2));
            double binWidth = uRange / binCount;

            var boundaryPts = new List<Tuple<double, double>>();
            for (int bi = 0; bi < binCount; bi++)
            {
                double uLo = uMin + bi * binWidth;
                double uHi = uLo + binWidth;
                double minV = double.MaxValue;
                double bestU = 0d;
                bool any = false;
                for (int i = 0; i < vertices.Count; i++)
                {
                    double u = vertices[i].Item1;
                    // The tiny allowance past uHi lets the point at uMax fall into the last bin
                    // despite rounding; points exactly on an inner bin edge can appear in both
                    // neighbours.
                    if (u < uLo || u > uHi + 1e-12) continue;
                    if (vertices[i].Item2 < minV)
                    {
                        minV = vertices[i].Item2;
                        bestU = u;
                        any = true;
                    }
                }
                if (any) boundaryPts.Add(Tuple.Create(bestU, minV));
            }

            // Drop steep kinks between neighbouring bins.
            var filtered = new List<Tuple<double, double>>();
            // tan 75° is about 3.73: a point whose rise over run from the previous bin's point
            // exceeds this is left out. The comparison uses the unfiltered previous point, so a
            // point just after a dropped one is still judged against it.
            double maxUphill = Math.Tan(DegToRad(75d));
            for (int i = 0; i < boundaryPts.Count; i++)
            {
                if (i > 0)
                {
                    double du = boundaryPts[i].Item1 - boundaryPts[i - 1].Item1;
                    double dv = boundaryPts[i].Item2 - boundaryPts[i - 1].Item2;
                    if (Math.Abs(du) > 1e-9 && Math.Abs(dv / du) > maxUphill) continue;
                }
                filtered.Add(boundaryPts[i]);
            }
            if (filtered.Count < 2) return false;

            double sumU = 0d, sumV = 0d, sumUU = 0d, sumUV = 0d;
            int n = filtered.Count;
            for (int i = 0; i < n; i++)
            {
                sumU += filtered[i].Item1;
                sumV += filtered[i].Item2;
                sumUU += filtered[i].Item1 * filtered[i].Item1;
                sumUV += filtered[i].Item1 * filtered[i].Item2;
            }
            // Ordinary least squares v = a + b·u; the denominator is zero only when every point
            // shares one U, which rules out a slope.
            double denom = n * sumUU - sumU * sumU;
            if (Math.Abs(denom) < 1e-18) return false;
            double b = (n * sumUV - sumU * sumV) / denom;
            double a = (sumV - b * sumU) / n;
            // Pitch is taken from the absolute slope, so a roof falling either way across the view
            // gives a positive angle.
            fittedPitchRad = Math.Atan(Math.Abs(b));

            double roofPitchRad = Math.Max(detectedPitchRad, 0d);
            double expectedDeg = RadToDeg(roofPitchRad);
            double fittedDeg = RadToDeg(fittedPitchRad);
            // Tolerance is 20% of the expected pitch with a 1.5° floor; for an expected 20° the
            // limit is 4°, so a fitted 25° is rejected. The check is skipped when the detected
            // pitch is 0.5° or less.
            double tol = Math.Max(1.5, expectedDeg * 0.2);
            if (detectedPitchRad > DegToRad(0.5) && Math.Abs(fittedDeg - expectedDeg) > tol)
            {
                method = "lower-boundary fit rejected (pitch mismatch)";
                return false;
            }

            // The fitted line is evaluated at the full U range of the cut, not only at the bin
            // points.
            double vAtLeftEdge = b * uMin + a;
            double vAtRightEdge = b * uMax + a;

            XYZ pLeft = PointFromViewUv(refOrigin, refU, refV, uMin, vAtLeftEdge);
            XYZ pRight = PointFromViewUv(refOrigin, refU, refV, uMax, vAtRightEdge);

            // The output always runs from the lower end to the higher end of the fitted line.
            if (vAtRightEdge >= vAtLeftEdge)
            {
                lineStart = pLeft;
                lineEnd = pRight;
            }
            else
            {
                lineStart = pRight;
                lineEnd = pLeft;
            }

            if (lineStart.DistanceTo(lineEnd) < MmToFeet(2)) return false;
            method = "lower roof boundary bins + LS fit";
            return true;
        }

        /// <summary>
        /// One sloped line in the view plane for mono chord alignment, rising across the bearing
        /// span at the primary slope angle from the lowest roof-cut level.
        /// </summary>
        private bool TryBuildMonoPitchLineFrom3DFallback(
            View view,
            XYZ left,
            XYZ right,
            Element roof,
            double pitchRad,
            XYZ dominantSlopeDirXY,
            out XYZ pLow,
            out XYZ pHigh)
        {
            pLow = pHigh = null;
            if (view == null || left == null || right == null) return false;

            XYZ refOrigin = view.Origin;
            XYZ refU = view.RightDirection.Normalize();
            XYZ refV = view.UpDirection.Normalize();

            // Near-flat pitches give no usable slope, so the caller moves on to its last fallback.
            if (pitchRad < DegToRad(0.5)) return false;

            // Rise over the bearing span at the roof pitch.
            double span = left.DistanceTo(right);
            double dropOnPlane = span * Math.Tan(pitchRad);

            int lowSign = GetMonoSlopeSignInSection(view, dominantSlopeDirXY);
            XYZ lowBearing = lowSign >= 0 ? left : right;
            XYZ highBearing = lowSign >= 0 ? right : left;

            double vRef = (ProjectPointToViewPlane(view, lowBearing) - refOrigin).DotProduct(refV);

            List<XYZ> sectionPts;
            int ps3, psegs3, pu3;
            // The lowest projected cut point is preferred as the line's starting height.
            if (TryGetRoofCutProfilePoints(roof, view, out sectionPts, out ps3, out psegs3, out pu3) && pu3 > 0)
            {
                double vMinCut = double.MaxValue;
                for (int i = 0; i < sectionPts.Count; i++)
                {
                    double v = (ProjectPointToViewPlane(view, sectionPts[i]) - refOrigin).DotProduct(refV);
                    if (v < vMinCut) vMinCut = v;
                }
                if (vMinCut < double.MaxValue) vRef = vMinCut;
            }
            else if (roof != null)
            {
                // Without a cut profile, all eight corners of the roof's view bounding box are
                // projected and the lowest V is used.
                BoundingBoxXYZ roofBb = roof.get_BoundingBox(view);
                if (roofBb != null)
                {
                    double vMin = double.MaxValue;
                    XYZ[] corners = new[]
                    {
                        new XYZ(roofBb.Min.X, roofBb.Min.Y, roofBb.Min.Z),
                        new XYZ(roofBb.Max.X, roofBb.Min.Y, roofBb.Min.Z),
                        new XYZ(roofBb.Min.X, roofBb.Max.Y, roofBb.Min.Z),
                        new XYZ(roofBb.Max.X, roofBb.Max.Y, roofBb.Min.Z),
                        new XYZ(roofBb.Min.X, roofBb.Min.Y, roofBb.Max.Z),
                        new XYZ(roofBb.Max.X, roofBb.Min.Y, roofBb.Max.Z),
                        new XYZ(roofBb.Min.X, roofBb.Max.Y, roofBb.Max.Z),
                        new XYZ(roofBb.Max.X, roofBb.Max.Y, roofBb.Max.Z)
                    };
                    for (int i = 0; i < corners.Length; i++)
                    {
                        double v = (ProjectPointToViewPlane(view, corners[i]) - refOrigin).DotProduct(refV);
                        if (v < vMin) vMin = v;
                    }
                    if (vMin < double.MaxValue) vRef = vMin;
                }
            }

            // Only the U of each bearing is kept; both ends take their heights from vRef and the
            // computed rise.
            double uLow = (ProjectPointToViewPlane(view, lowBearing) - refOrigin).DotProduct(refU);
            double uHigh = (ProjectPointToViewPlane(view, highBearing) - refOrigin).DotProduct(refU);
            pLow = PointFromViewUv(refOrigin, refU, refV, uLow, vRef);
            pHigh = PointFromViewUv(refOrigin, refU, refV, uHigh, vRef + dropOnPlane);
            return pLow.DistanceTo(pHigh) >= MmToFeet(2);
        }

        /// <summary>
        /// Passes a pitch of zero, which skips the pitch-mismatch check in the fit, so any fitted
        /// lower-boundary line that passes the other checks is returned.
        /// </summary>
        private bool TryGetMonoRoofSlopePlaneEnds(Element roof, View view, out XYZ pLowPlane, out XYZ pHighPlane)
        {
            double fittedPitchRad;
            string method;
            return TryGetMonoLowerRoofBoundaryLine(roof, view, 0d, out pLowPlane, out pHighPlane, out fittedPitchRad, out method);
        }

        /// <summary>
        /// Horizontal U extents of the current mono section roof cut. Prefer the roof's own
        /// cut-profile points in the view plane; fall back to the roof's horizontal extents when
        /// the cut profile is unavailable.
        /// </summary>
        private bool TryGetMonoRoofSectionUExtents(Document doc, Element roof, View view, out double uMin, out double uMax)
        {
            uMin = 0d;
            uMax = 0d;
            if (roof == null || view == null) return false;

            XYZ vOrigin = view.Origin;
            XYZ vU = view.RightDirection.Normalize();

            List<XYZ> profile;
            int segs;
            int solids;
            int unique;
            // Profile points are used when there are at least three distinct ones and they span
            // more than 1 mm in U; otherwise the roof's horizontal extents along U are used.
            if (TryGetRoofCutProfilePoints(roof, view, out profile, out solids, out segs, out unique) && unique >= 3)
            {
                uMin = double.MaxValue;
                uMax = double.MinValue;
                foreach (XYZ p in profile)
                {
                    double u = (p - vOrigin).DotProduct(vU);
                    if (u < uMin) uMin = u;
                    if (u > uMax) uMax = u;
                }
                if (uMax - uMin > MmToFeet(1)) return true;
            }

            GetRoofHorizontalExtentsAlong(doc, view, roof, vOrigin, vU, out uMin, out uMax);
            return uMax > uMin;
        }

        /// <summary>
        /// Same dialog pattern as the mono prompt: the first link maps to the front-truss mode, the
        /// second to the side-repeat mode, and any other result cancels the command.
        /// </summary>
        private GableSectionMode PromptGableSectionView()
        {
            TaskDialog dialog = new TaskDialog("GALROLIA Roof - Gable View")
            {
                MainInstruction = "Section orientation is uncertain.",
                MainContent = "Use Front Truss View or Side Repeat View?",
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel
            };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Front Truss View");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Side Repeat View");
            TaskDialogResult result = dialog.Show();
            if (result == TaskDialogResult.CommandLink2) return GableSectionMode.SideRepeat;
            if (result == TaskDialogResult.CommandLink1) return GableSectionMode.FrontTruss;
            throw new OperationCanceledException();
        }
    }
}
