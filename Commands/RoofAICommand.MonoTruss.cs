/*
 * Draws timber truss members into a Revit section view for a mono-pitch roof, and asks the user
 * how to treat the view when its orientation is unclear. ClassifyMonoSectionView scores how
 * closely the roof's slope runs along the view. The two prompts turn a command-link choice into a
 * view kind or cancel the command. DrawMonoSection01Truss builds the across-slope section: it
 * finds a pitched top chord line, clamps and snaps it to the roof cut, then places webs,
 * diagonals, chords, purlins and a finish outline. DrawMonoSideRepeatView draws the along-slope
 * view from a roof cut rectangle and learns whether it succeeded from the monoSideTrussDrawn
 * field, which its helper sets.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using MonoDrawResult = RevitAIPlugin.Commands.RoofAICommand.MonoSectionDrawResult;
using MonoOrientationCase = RevitAIPlugin.Commands.RoofAICommand.MonoSectionViewKind;
using MonoSectionChoice = RevitAIPlugin.Commands.RoofAICommand.GableSectionViewKind;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>
        /// Scores the view by the absolute dot product of the slope direction and the view's right
        /// direction, both passed through FlattenHorizontal. A score of 0.70 or more gives A, 0.30
        /// or less gives B, and the band between gives Unknown; null inputs also give Unknown and
        /// leave alignment at 0. For unit-length flattened directions: slope along the view's right
        /// gives 1.0 (A), a perpendicular slope gives 0 (B), a slope 60° off gives 0.5 (Unknown),
        /// and a slope 45° off gives about 0.707, which still counts as A.
        /// </summary>
        private MonoOrientationCase ClassifyMonoSectionView(View view, XYZ dominantSlopeDirection, out double alignment)
        {
            // alignment is assigned first so the out parameter has a value even on the early
            // Unknown return.
            alignment = 0.0;
            if (view == null || dominantSlopeDirection == null) return MonoOrientationCase.Unknown;
            XYZ slopeFlat = FlattenHorizontal(dominantSlopeDirection);
            XYZ viewHoriz = FlattenHorizontal(view.RightDirection);
            alignment = Math.Abs(slopeFlat.DotProduct(viewHoriz));
            if (alignment >= 0.70)
                return MonoOrientationCase.A;
            if (alignment <= 0.30)
                return MonoOrientationCase.B;
            return MonoOrientationCase.Unknown;
        }

        /// <summary>
        /// Command link 1 maps to A and link 2 maps to B. Any other result, such as the Cancel
        /// button or closing the dialog, throws OperationCanceledException so the calling command
        /// stops rather than guessing. The return type is GableSectionViewKind (aliased here as
        /// MonoSectionChoice), not the MonoSectionViewKind that ClassifyMonoSectionView produces.
        /// </summary>
        private MonoSectionChoice PromptMonoSectionView()
        {
            TaskDialog td = new TaskDialog("GALROLIA Roof - Mono View")
            {
                MainInstruction = "Mono section orientation is uncertain.",
                MainContent = "Use Mono Section 01 (across slope) or Mono Section 02 (along/repeat)?",
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Mono Section 01");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Mono Section 02");
            TaskDialogResult res = td.Show();
            if (res == TaskDialogResult.CommandLink2) return MonoSectionChoice.B;
            if (res == TaskDialogResult.CommandLink1) return MonoSectionChoice.A;
            throw new OperationCanceledException();
        }

        /// <summary>
        /// Works in view-plane coordinates: U runs along view.RightDirection and V along
        /// view.UpDirection, both measured from view.Origin. Returns the result object it was
        /// given, or a new one, and writes Message on each early exit without setting Valid there.
        /// Members are placed in this order: vertical webs, diagonals, the two chords, purlins,
        /// then the finish outline.
        /// </summary>
        private MonoDrawResult DrawMonoSection01Truss(
            Document doc,
            View view,
            XYZ left,
            XYZ right,
            XYZ low,
            XYZ high,
            Element roof,
            double pitchRad,
            XYZ dominantSlopeDirXY,
            MonoDrawResult result)
        {
            if (result == null) result = new MonoDrawResult();
            XYZ bearingLeft = left;
            XYZ bearingRight = right;
            // The span is the straight 3D distance between the bearings and later drives web
            // spacing. A span shorter than one purlin size stops the drawing, with the length
            // reported in millimetres.
            double supportSpan = bearingLeft.DistanceTo(bearingRight);
            if (supportSpan < MmToFeet(PurlinSizeMm))
            {
                result.Message = "Support span is too short (" + Math.Round(ToMm(supportSpan), 0) + " mm).";
                return result;
            }
            // Top mono chord: parallel to the lower roof boundary; falls back to the 3D pitch line, then to the bearing rise.
            XYZ topChordCoverLowerEnd, topChordCoverHigherEnd;
            double pitchMeasuredDeg;
            string pitchTopChordSource;
            // The top chord reference line is found in this order: the least-squares
            // lower-boundary fit, which is rejected if its pitch disagrees with pitchRad; then a
            // line rebuilt from the pitch and the bearing span; then the low and high points
            // projected into the view. The detect-method string from the first source is kept only
            // when that source succeeds.
            if (TryGetMonoLowerRoofBoundaryLine(roof, view, pitchRad, out topChordCoverLowerEnd, out topChordCoverHigherEnd, out pitchMeasuredDeg, out pitchTopChordSource))
            {
                result.TopChordLineSource = "Lower roof boundary";
                result.TopChordDetectMethod = pitchTopChordSource;
            }
            else if (TryBuildMonoPitchLineFrom3DFallback(view, bearingLeft, bearingRight, roof, pitchRad, dominantSlopeDirXY,
                out topChordCoverLowerEnd, out topChordCoverHigherEnd))
            {
                result.TopChordLineSource = "3D roof-plane fallback";
                result.TopChordDetectMethod = "3D pitch + bearing span";
            }
            else
            {
                topChordCoverLowerEnd = ProjectPointToViewPlane(view, low);
                topChordCoverHigherEnd = ProjectPointToViewPlane(view, high);
                result.TopChordLineSource = "3D roof-plane fallback";
                result.TopChordDetectMethod = "bearing rise fallback";
            }
            // The first two sources order their ends from lower to higher V, so in those cases
            // topSegAlongU points up the slope.
            XYZ topSegRaw = topChordCoverHigherEnd - topChordCoverLowerEnd;
            // A line under 2 mm has no usable direction to normalise, so drawing stops here.
            if (topSegRaw.GetLength() < MmToFeet(2.0))
            {
                result.Message = "Top chord pitch line is too short in this view.";
                return result;
            }
            XYZ topSegAlongU = topSegRaw.Normalize();

            // Offset direction in the view plane: along × view direction, turned to point up.
            XYZ viewDir0 = view.ViewDirection.Normalize();
            // Crossing with the view direction gives a vector in the view plane that is
            // perpendicular to the chord; it is zero only when the chord runs along the view
            // direction. Flipping it to agree with UpDirection makes every later offset along
            // nVerBare go upward, above the roof line.
            XYZ nVerBare = topSegAlongU.CrossProduct(viewDir0);
            if (nVerBare.GetLength() < 1e-9)
            {
                result.Message = "Cannot resolve top chord offset direction in this view.";
                return result;
            }
            nVerBare = nVerBare.Normalize();
            XYZ upViewN = view.UpDirection.Normalize();
            if (nVerBare.DotProduct(upViewN) < 0.0)
                nVerBare = -nVerBare;
            // The chord centreline is moved MonoTopChordOffsetMm off the reference line along that
            // upward normal.
            XYZ topOffsetVec = nVerBare * MmToFeet(MonoTopChordOffsetMm);
            XYZ topChordClampLeft = topChordCoverLowerEnd + topOffsetVec;
            XYZ topChordClampRight = topChordCoverHigherEnd + topOffsetVec;

            // Clamp the top chord ends to the roof's extents along the view's right direction
            if (TryGetMonoRoofSectionUExtents(doc, roof, view, out double roofProjUMin, out double roofProjUMax))
            {
                XYZ originMain = view.Origin;
                XYZ rightDir = view.RightDirection.Normalize();
                XYZ lowerLeft = topChordClampLeft;
                double uLow = ((lowerLeft - originMain).DotProduct(rightDir));
                double slopeAlong = topSegAlongU.DotProduct(rightDir);
                if (Math.Abs(slopeAlong) > 1e-6)
                {
                    // Solves for the parameters t along topSegAlongU at which the chord reaches
                    // roofProjUMin and roofProjUMax, measured from the clamp-left point. Example:
                    // a chord starting at U 2 with slopeAlong 0.9 and a roof U range of 0 to 9
                    // gives tLow -2.22 and tHigh 7.78. The chord is therefore extended back past
                    // its start to U 0 and ends at U 9. A chord nearly perpendicular to
                    // RightDirection keeps its current ends.
                    double tLow = (roofProjUMin - uLow) / slopeAlong;
                    double tHigh = (roofProjUMax - uLow) / slopeAlong;
                    double tMin = Math.Min(tLow, tHigh);
                    double tMax = Math.Max(tLow, tHigh);
                    topChordClampLeft = lowerLeft + topSegAlongU * tMin;
                    topChordClampRight = lowerLeft + topSegAlongU * tMax;
                }
            }
            double chordHalfDepth = MmToFeet(ChordHalfDepthMm);
            // When the roof cut band is found, the chord is moved along nVerBare so that its lower
            // face (centreline minus chordHalfDepth) lands on the band's bottom edge. The gaps at
            // both ends are averaged and the same shift is applied to both ends, so the chord
            // keeps its slope rather than being tilted to fit. Example: gaps of +0.04 ft at the
            // start and +0.02 ft at the end move the whole chord up 0.03 ft.
            if (TryGetMonoRoofCutBandEdges(roof, view, topChordClampLeft, topChordClampRight, topSegAlongU, nVerBare,
                out XYZ cutTopA, out XYZ cutTopB, out XYZ cutBottomA, out XYZ cutBottomB))
            {
                double shiftTop = (cutBottomA - (topChordClampLeft - nVerBare * chordHalfDepth)).DotProduct(nVerBare);
                double shiftBottom = (cutBottomB - (topChordClampRight - nVerBare * chordHalfDepth)).DotProduct(nVerBare);
                double sharedShift = (shiftTop + shiftBottom) * 0.5;
                XYZ snapOffset = nVerBare * sharedShift;
                topChordClampLeft += snapOffset;
                topChordClampRight += snapOffset;
            }

            double frameSpacing = MmToFeet(SideFrameSpacingMm);
            double webHalfDepth = MmToFeet(WebHalfDepthMm);
            XYZ alongVec = (right - left).Normalize();
            // Frame positions are centred on the span. Example: a 10 ft span with 3 ft spacing
            // gives floor(3.33)+1 = 4 positions and firstInterior = (10 - 3*3)/2 = 0.5. Webs
            // therefore fall at 0.5, 3.5, 6.5 and 9.5 ft, and each is then tested against
            // endClearance.
            int interiorCount = Math.Max(1, (int)Math.Floor(supportSpan / frameSpacing) + 1);
            double firstInterior = (supportSpan - (interiorCount - 1) * frameSpacing) * 0.5;
            double endClearance = MmToFeet(DefaultPitchDeg);
            XYZ uOriginMain = view.Origin;
            XYZ uRightMain = view.RightDirection.Normalize();
            XYZ vUpMain = view.UpDirection.Normalize();
            // These V values belong to the chord's lower face, because both ends are shifted by
            // chordHalfDepth against nVerBare before projection. Web heads are interpolated on
            // that line.
            XYZ topChordCoverLowerUV = ProjectPointToViewPlane(view, topChordClampLeft - nVerBare * chordHalfDepth);
            XYZ topChordCoverHigherUV = ProjectPointToViewPlane(view, topChordClampRight - nVerBare * chordHalfDepth);
            double topChordCoverLowerU = (topChordCoverLowerUV - uOriginMain).DotProduct(uRightMain);
            double topChordCoverHigherU = (topChordCoverHigherUV - uOriginMain).DotProduct(uRightMain);
            double topChordCoverLowerCenterlineV = (topChordCoverLowerUV - uOriginMain).DotProduct(vUpMain);
            double topChordCoverHigherCenterlineV = (topChordCoverHigherUV - uOriginMain).DotProduct(vUpMain);
            double topChordCoverUSpan = topChordCoverHigherU - topChordCoverLowerU;
            List<Tuple<XYZ, XYZ>> monoWebChainEndpoints = new List<Tuple<XYZ, XYZ>>();
            double monoFaceBearingToleranceFeet = MmToFeet(MonoFaceBearingToleranceMm);

            for (int fcIdx = 0; fcIdx < interiorCount; fcIdx++)
            {
                double fcAlong = firstInterior + fcIdx * frameSpacing;
                if (fcAlong <= endClearance || fcAlong >= supportSpan - endClearance)
                    continue;
                XYZ fcP = bearingLeft + alongVec * fcAlong;
                double fcU_proj = (ProjectPointToViewPlane(view, fcP) - uOriginMain).DotProduct(uRightMain);
                // The web foot sits chordHalfDepth above the bearing line point in V.
                double fcV_proj = (fcP - uOriginMain).DotProduct(vUpMain) + chordHalfDepth;

                // UV on pitched top-chord cover line, clamped between its ends
                double fcT = Math.Abs(topChordCoverUSpan) < 1e-9 ? 0.5 : (fcU_proj - topChordCoverLowerU) / topChordCoverUSpan;
                // fcT is the web's fraction along the chord's U range, clamped to 0–1 so that webs
                // beyond the chord take the height of its nearest end; a chord of zero width uses
                // the midpoint. Example: chord U from 0 to 10 and a web at U 2.5 give fcT 0.25, so
                // fcChordV lies a quarter of the way from the lower-end V to the higher-end V.
                if (fcT < 0.0) fcT = 0.0;
                else if (fcT > 1.0) fcT = 1.0;
                double fcChordV = topChordCoverLowerCenterlineV + (topChordCoverHigherCenterlineV - topChordCoverLowerCenterlineV) * fcT;
                // Where the chord line is no more than MonoFaceBearingToleranceMm above the web
                // foot, there is no room for a web. The position is only counted as a phantom and
                // skipped, so it also drops out of the diagonal chain.
                if (fcChordV - fcV_proj <= monoFaceBearingToleranceFeet)
                {
                    result.HasPhantoms = true;
                    result.Phantoms++;
                    continue;
                }

                // Vertical web from the bearing chord face up to the top chord centreline.
                XYZ webBot = uOriginMain + uRightMain * fcU_proj + vUpMain * fcV_proj;
                XYZ webTop = uOriginMain + uRightMain * fcU_proj + vUpMain * fcChordV;
                CreateTimberOpaqueMember(doc, view, webBot, webTop, webHalfDepth);
                result.WebCount++;
                // Drawn webs are recorded in order of increasing distance from the left bearing,
                // and the diagonal loop relies on that order.
                monoWebChainEndpoints.Add(Tuple.Create(webBot, webTop));
            }

            // Diagonals zig-zag between neighbouring recorded webs: for even i the bar runs from
            // web i's foot to web i+1's head, and for odd i from web i's head to web i+1's foot.
            // Example with webs W0 to W3: W0 foot to W1 head, W1 head to W2 foot, W2 foot to W3
            // head. Fewer than two webs give no diagonals, and bars no longer than
            // MonoPickInsetBelowTopMm are skipped.
            for (int i = 0; i < monoWebChainEndpoints.Count - 1; i++)
            {
                XYZ wA = monoWebChainEndpoints[i].Item1;
                XYZ wB = monoWebChainEndpoints[i].Item2;
                XYZ wC = monoWebChainEndpoints[i + 1].Item1;
                XYZ wD = monoWebChainEndpoints[i + 1].Item2;
                XYZ bottomOuter = (i % 2 == 0) ? wA : wB;
                XYZ topInner = (i % 2 == 0) ? wD : wC;
                double minBarLength = MmToFeet(MonoPickInsetBelowTopMm);
                if (bottomOuter.DistanceTo(topInner) <= minBarLength)
                    continue;
                CreateTimberOpaqueMember(doc, view, bottomOuter, topInner, webHalfDepth);
                result.WebCount++;
            }

            // Main chords: bearing line + top chord
            CreateTimberOpaqueMember(doc, view, left,  right,  chordHalfDepth);
            // The bearing chord above uses the raw left and right points, while the top chord uses
            // the clamped and snapped ends.
            CreateTimberOpaqueMember(doc, view, topChordClampLeft,  topChordClampRight,  chordHalfDepth);
            result.ChordCount = 2;

            // ================================================= PURLIN ROW ABOVE THE TOP CHORD
            double halfPurlin = MmToFeet(PurlinSizeMm) * 0.5;
            double purlinSize = MmToFeet(PurlinSizeMm);
            double purlinLen          = topChordClampLeft.DistanceTo(topChordClampRight);
            XYZ     beamAlongDir  = (topChordClampRight - topChordClampLeft).Normalize(); // toward apex

            // Purlin centre line: just above the top chord.
            XYZ     purlinDatum       = topChordClampLeft + nVerBare * (chordHalfDepth + halfPurlin);

            // Spacing along the top chord between successive purlin centres
            double purlinSpacingA      = MmToFeet(PurlinSpacingMm);

            var visiblePurlinIds = new List<ElementId>();

            // Purlins start one spacing from the chord's left end and stop once less than 0.4 of a
            // spacing would remain before the right end. Example: a 10 ft chord with 3 ft spacing
            // gets centres at 3 and 6 ft; 9 ft is rejected because 9 > 10 - 1.2 = 8.8. Chords
            // shorter than 0.75 of a spacing get none. Each centre sits chordHalfDepth +
            // halfPurlin along nVerBare, so the square's lower side touches the chord's upper
            // face.
            if (purlinLen >= purlinSpacingA * 0.75)
            {
                for (double ruA = purlinSpacingA; ruA <= purlinLen - purlinSpacingA * 0.4; ruA += purlinSpacingA)
                {
                    XYZ sqCenter = purlinDatum + beamAlongDir * ruA;
                    DrawMonoPurlinSquare(doc, view, sqCenter, beamAlongDir, nVerBare, halfPurlin, visiblePurlinIds);
                    result.PurlinCount++;
                }
            }

            // Purlin ids are collected while drawing and sent to the back only afterwards; null
            // and invalid ids are skipped.
            foreach (ElementId purlinId in visiblePurlinIds)
            {
                if (purlinId == null || purlinId == ElementId.InvalidElementId)
                    continue;
                DetailElementOrderUtils.SendToBack(doc, view, purlinId);
            }

            // Finish thin detail lines
            double FinishThin = MmToFeet(40.0);
            // The finish band starts chordHalfDepth + purlinSize above the chord centreline, which
            // is the upper side of the purlin squares, and is 40 mm thick. The four lines form a
            // closed strip: the lower edge, the upper edge, and two end ticks at the clamped chord
            // ends.
            double finishEdgeOffset   = chordHalfDepth + purlinSize;
            XYZ     finishLowerLineA = topChordClampLeft  + nVerBare * finishEdgeOffset;
            XYZ     finishLowerLineB = topChordClampRight + nVerBare * finishEdgeOffset;
            XYZ     finishUpperLineA = finishLowerLineA   + nVerBare * FinishThin;
            XYZ     finishUpperLineB = finishLowerLineB   + nVerBare * FinishThin;
            CreateMonoFinishThinDetailLine(doc, view, finishLowerLineA, finishLowerLineB);
            CreateMonoFinishThinDetailLine(doc, view, finishUpperLineA, finishUpperLineB);
            CreateMonoFinishThinDetailLine(doc, view, finishLowerLineA, finishUpperLineA);
            CreateMonoFinishThinDetailLine(doc, view, finishLowerLineB, finishUpperLineB);

            // Valid depends only on ChordCount; webs, purlins and phantoms do not affect it.
            result.Valid = (result.ChordCount >= 2);
            if (!result.Valid)
                result.Message = "Essential mono chords were not created.";
            return result;
        }

        /// <summary>
        /// Cut-band edges for Mono 01: projects the roof cut-profile points into the view, measures each one's
        /// offset from the top chord (position along the chord clamped to its ends), and takes the smallest and
        /// largest offsets near each chord end as the bottom and top band edges.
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
            // All outputs are nulled first so that every false return leaves them defined.
            topA = topB = bottomA = bottomB = null;
            if (roof == null || view == null)
                return false;

            List<XYZ> profilePoints;
            int maxComponents, maxUnion;
            // The profile helper must report a count of at least 2; otherwise the caller leaves
            // the chord where it was.
            if (!TryGetRoofCutProfilePoints(roof, view, out profilePoints, out maxComponents, out maxUnion, out int uCount)
                || uCount < 2)
            {
                return false;
            }

            XYZ alongN = chordAlong.Normalize();
            XYZ offN = offsetN.Normalize();
            double span = tcA.DistanceTo(tcB);
            if (span < MmToFeet(1.0))
                return false;

            // The end bands cover the first and last max(100 mm, 12% of the chord length) of the
            // chord. Example: a 5 m chord gives 600 mm bands, and a 0.5 m chord gives 100 mm bands
            // because 12% would be only 60 mm. On chords shorter than twice the band, a point can
            // fall in both bands.
            double endBandFeet = Math.Max(MmToFeet(100.0), span * 0.12);
            double minOffsetAll = double.MaxValue, maxOffsetAll = double.MinValue;
            double minOffsetStart = double.MaxValue, maxOffsetStart = double.MinValue;
            double minOffsetEnd = double.MaxValue, maxOffsetEnd = double.MinValue;
            bool hasStart = false, hasEnd = false;

            foreach (XYZ src in profilePoints)
            {
                XYZ modelPt = ProjectPointToViewPlane(view, src);
                // The along position is clamped to the chord, so profile points beyond either end
                // are measured from that end. Offsets are signed distances in offsetN's direction.
                double along = (modelPt - tcA).DotProduct(alongN);
                if (along < 0.0) along = 0.0;
                else if (along > span) along = span;

                XYZ samplePtOnChord = tcA + alongN * along;
                double off = (modelPt - samplePtOnChord).DotProduct(offN);

                if (off < minOffsetAll) minOffsetAll = off;
                if (off > maxOffsetAll) maxOffsetAll = off;

                if (along <= endBandFeet)
                {
                    hasStart = true;
                    if (off < minOffsetStart) minOffsetStart = off;
                    if (off > maxOffsetStart) maxOffsetStart = off;
                }
                if (along >= span - endBandFeet)
                {
                    hasEnd = true;
                    if (off < minOffsetEnd) minOffsetEnd = off;
                    if (off > maxOffsetEnd) maxOffsetEnd = off;
                }
            }

            // This test fails only when the profile list is empty, because any single point
            // updates both values.
            if (minOffsetAll == double.MaxValue || maxOffsetAll == double.MinValue)
                return false;

            // Bottom edge takes the smallest offsets, top edge the largest; an empty end band uses the whole profile.
            double bottomOffsetStart = hasStart ? minOffsetStart : minOffsetAll;
            double bottomOffsetEnd = hasEnd ? minOffsetEnd : minOffsetAll;
            double topOffsetStart = hasStart ? maxOffsetStart : maxOffsetAll;
            double topOffsetEnd = hasEnd ? maxOffsetEnd : maxOffsetAll;

            bottomA = tcA + offN * bottomOffsetStart;
            bottomB = tcB + offN * bottomOffsetEnd;
            topA = tcA + offN * topOffsetStart;
            topB = tcB + offN * topOffsetEnd;

            // The start-band offsets are laid out from tcA and the end-band offsets from tcB, and
            // both resulting edges must be at least 2 mm long.
            return bottomA.DistanceTo(bottomB) >= MmToFeet(2.0) && topA.DistanceTo(topB) >= MmToFeet(2.0);
        }

        /// <summary>
        /// Succeeds only when a roof cut rectangle is found and the helper then reports success
        /// through monoSideTrussDrawn. That field must be read straight after the call, because the
        /// helper resets it on entry. On failure the message includes the solid, intersection and
        /// unique-curve counts from TryComputeRoofCutRectangle. An existing TopChordLineSource is
        /// kept; only a null value is replaced.
        /// </summary>
        private MonoDrawResult DrawMonoSideRepeatView(
            Document doc,
            View view,
            XYZ left,
            XYZ right,
            Element roof,
            MonoDrawResult result)
        {
            if (result == null) result = new MonoDrawResult();
            if (!TryComputeRoofCutRectangle(roof, view, out XYZ topLeft, out XYZ topRight, out XYZ bottomLeft, out XYZ bottomRight,
                out int roofSolids, out int roofIntersections, out int roofUniqueCurves))
            {
                result.Message = "Could not build roof cut rectangle from roof geometry. Solids=" + roofSolids
                    + ", intersections=" + roofIntersections + ", unique=" + roofUniqueCurves + ".";
                result.Valid = false;
                return result;
            }

            DrawMonoSideTrussFromRoofCut(doc, view, left, right, topLeft, topRight, bottomLeft, bottomRight);
            result.Valid = monoSideTrussDrawn;
            if (!result.Valid)
            {
                result.Message = "Side repeat truss could not be drawn from the roof cut.";
                return result;
            }
            result.ChordCount = 2;
            result.TopChordLineSource = result.TopChordLineSource ?? "Side roof-cut rectangle";
            result.TopChordDetectMethod = "DrawMonoSideRepeatView";
            result.TopChordStatus = "Along slope";
            return result;
        }

        /// <summary>
        /// Set to false at the start of each DrawMonoSideTrussFromRoofCut call and to true once all
        /// spans are found, before any member is created; nothing else in this file writes it.
        /// </summary>
        private bool monoSideTrussDrawn;

        /// <summary>
        /// Builds horizontal V levels downward from the top of the roof cut. With band thickness b,
        /// the levels are originV (the higher top corner), originV - 40 mm for the ceiling line,
        /// originV - 40 mm - b, and originV - 40 mm - 2b. The bearing chord sits b above the
        /// average V of the projected bearings, and webs run from b above that up to the lowest of
        /// those levels.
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
            const double monoSideSpacingMm = SideFrameSpacingMm;
            monoSideTrussDrawn = false;

            XYZ uOriginMain = view.Origin;
            XYZ uRightMain = view.RightDirection.Normalize();
            XYZ vUpMain = view.UpDirection.Normalize();
            double ceilingOffset = MmToFeet(40.0);
            double cutBandThickness = MmToFeet(ChordHalfDepthMm);
            double webT = MmToFeet(19.05); // 3/4" sq timber web (Side Repeat)
            double originV = Math.Max((topLeft - uOriginMain).DotProduct(vUpMain), (topRight - uOriginMain).DotProduct(vUpMain));
            double bottomChordCenterlineV = originV - ceilingOffset;
            double innerChordCenterlineV = bottomChordCenterlineV - cutBandThickness;
            double outerChordCenterlineV = innerChordCenterlineV - cutBandThickness;
            XYZ leftInView = ProjectPointToViewPlane(view, left);
            XYZ rightInView = ProjectPointToViewPlane(view, right);
            double bearingChordV = ((leftInView - uOriginMain).DotProduct(vUpMain) + (rightInView - uOriginMain).DotProduct(vUpMain)) * 0.5 + cutBandThickness;
            double bearingChordTopV = bearingChordV + cutBandThickness;

            // If any of the three horizontal spans cannot be found, the method returns without
            // drawing anything, and the caller reports failure.
            if (!TryGetHorizontalSpanAtV(uOriginMain, uRightMain, vUpMain, bottomLeft, topLeft, bottomRight, topRight, originV, out double topLeftU, out double topRightU))
                return;
            if (!TryGetHorizontalSpanAtV(uOriginMain, uRightMain, vUpMain, bottomLeft, topLeft, bottomRight, topRight, bottomChordCenterlineV, out double innerLeftU, out double innerRightU))
                return;
            if (!TryGetHorizontalSpanAtV(uOriginMain, uRightMain, vUpMain, bottomLeft, topLeft, bottomRight, topRight, innerChordCenterlineV, out double outerLeftU, out double outerRightU))
                return;
            // The bearing clear span is requested around the midpoint of the outer span and must
            // be wider than MonoPickInsetBelowTopMm. All spans are checked before
            // monoSideTrussDrawn is set, so a failure at any check draws nothing.
            if (!TryGetBearingInnerClearSpanU(doc, view, left, right, (outerLeftU + outerRightU) * 0.5, out double bearingInnerClearLeftU, out double bearingInnerClearRightU)
                || bearingInnerClearRightU <= bearingInnerClearLeftU + MmToFeet(MonoPickInsetBelowTopMm))
                return;

            monoSideTrussDrawn = true;
            double bearingSpanAlongV = bearingInnerClearRightU - bearingInnerClearLeftU;
            double frameSpacing = MmToFeet(monoSideSpacingMm);
            // Uses the same centred layout as the across-slope truss, measured inside the bearing
            // clear span. Example: a 7 ft clear span with 2 ft spacing gives floor(3.5)+1 = 4 webs
            // and firstInterior (7 - 6)/2 = 0.5. That places webs at 0.5, 2.5, 4.5 and 6.5 ft from
            // the left clear edge, before endClearance filtering.
            int interiorCount = Math.Max(1, (int)Math.Floor(bearingSpanAlongV / frameSpacing) + 1);
            double firstInterior = (bearingSpanAlongV - (interiorCount - 1) * frameSpacing) * 0.5;
            double endClearance = MmToFeet(DefaultPitchDeg);
            for (int trIndex = 0; trIndex < interiorCount; trIndex++)
            {
                double trU = bearingInnerClearLeftU + firstInterior + trIndex * frameSpacing;
                if (trU <= bearingInnerClearLeftU + endClearance || trU >= bearingInnerClearRightU - endClearance)
                    continue;
                // webChordV does not change with trIndex, so the height test gives the same answer
                // for every position: either every position that passes the end clearance gets a
                // web, or none does.
                double webChordV = outerChordCenterlineV;
                if (webChordV - bearingChordTopV <= MmToFeet(MonoPickInsetBelowTopMm))
                    continue;

                XYZ webBearingPt = PointFromViewUv(uOriginMain, uRightMain, vUpMain, trU, bearingChordTopV);
                XYZ webChordPt = PointFromViewUv(uOriginMain, uRightMain, vUpMain, trU, webChordV);
                // Webs here are drawn with webT rather than webHalfDepth, and this helper keeps no
                // counts.
                CreateTimberOpaqueMember(doc, view, webBearingPt, webChordPt, webT);
            }
            // Bearing chord across the inner clear span, then the inner cut band chord,
            // then thin members at the cut top and at the ceiling offset.
            XYZ bearingChordA = PointFromViewUv(uOriginMain, uRightMain, vUpMain, bearingInnerClearLeftU, bearingChordV);
            XYZ bearingChordB = PointFromViewUv(uOriginMain, uRightMain, vUpMain, bearingInnerClearRightU, bearingChordV);
            CreateTimberOpaqueMember(doc, view, bearingChordA, bearingChordB, cutBandThickness);
            XYZ innerCapMainA = PointFromViewUv(uOriginMain, uRightMain, vUpMain, outerLeftU, innerChordCenterlineV);
            XYZ innerCapMainB = PointFromViewUv(uOriginMain, uRightMain, vUpMain, outerRightU, innerChordCenterlineV);
            CreateTimberOpaqueMember(doc, view, innerCapMainA, innerCapMainB, cutBandThickness);
            // The top and ceiling lines use the spans found at their own V levels, so each follows
            // the rectangle's width at its height; both are drawn with a 1 mm depth value.
            XYZ topCapMainA = PointFromViewUv(uOriginMain, uRightMain, vUpMain, topLeftU, originV);
            XYZ topCapMainB = PointFromViewUv(uOriginMain, uRightMain, vUpMain, topRightU, originV);
            XYZ ceilingLineA = PointFromViewUv(uOriginMain, uRightMain, vUpMain, innerLeftU, bottomChordCenterlineV);
            XYZ ceilingLineB = PointFromViewUv(uOriginMain, uRightMain, vUpMain, innerRightU, bottomChordCenterlineV);
            CreateTimberOpaqueMember(doc, view, topCapMainA, topCapMainB, MmToFeet(1.0));
            CreateTimberOpaqueMember(doc, view, ceilingLineA, ceilingLineB, MmToFeet(1.0));
        }

        /// <summary>
        /// Fits a straight line to the lower edge of the roof cut profile in view UV coordinates.
        /// It needs at least three profile points and a U range of at least 100 mm. It returns
        /// fitted endpoints at the profile's U extremes, ordered by V.
        /// </summary>
        private bool TryGetMonoLowerRoofBoundaryLine(Element roof, View view, double detectedPitchRad,
            out XYZ lineStart, out XYZ lineEnd, out double fittedPitchRad, out string method)
        {
            lineStart = lineEnd = null;
            fittedPitchRad = 0;
            method = null;
            if (roof == null || view == null)
                return false;

            List<XYZ> profilePoints;
            int maxComponents, maxUnion;
            if (!TryGetRoofCutProfilePoints(roof, view, out profilePoints, out maxComponents, out maxUnion, out int uCount)
                || uCount < 3)
            {
                return false;
            }

            XYZ uOrigin = view.Origin;
            XYZ uRight = view.RightDirection.Normalize();
            XYZ vUp = view.UpDirection.Normalize();

            var projected = new List<Tuple<double, double, XYZ>>();
            double xMin = double.MaxValue, xMax = double.MinValue;
            foreach (XYZ p in profilePoints)
            {
                XYZ mp = ProjectPointToViewPlane(view, p);
                double u = (mp - uOrigin).DotProduct(uRight);
                double v = (mp - uOrigin).DotProduct(vUp);
                projected.Add(Tuple.Create(u, v, mp));
                if (u < xMin) xMin = u;
                if (u > xMax) xMax = u;
            }
            double span = xMax - xMin;
            if (span < MmToFeet(100.0))
                return false;

            // The bin count is half the point count, clamped to 6–24: 8 points give 6 bins, 30
            // give 15 and 100 give 24. Each bin keeps its lowest-V point, which traces the
            // underside of the cut; empty bins add nothing.
            int bins = Math.Max(6, Math.Min(24, projected.Count / 2));
            double binWidth = span / bins;
            var profile = new List<Tuple<double, double>>();
            for (int b = 0; b < bins; b++)
            {
                double binStart = xMin + b * binWidth;
                double binEnd = binStart + binWidth;
                double minV = double.MaxValue;
                double minU = 0;
                bool hasPoint = false;
                for (int i = 0; i < projected.Count; i++)
                {
                    double u = projected[i].Item1;
                    // Bins share their edges and the upper test allows a tiny tolerance, so a
                    // point on a boundary can be picked by both neighbouring bins.
                    if (u < binStart || u > binEnd + 1e-12)
                        continue;
                    double v = projected[i].Item2;
                    if (v < minV)
                    {
                        minV = v;
                        minU = u;
                        hasPoint = true;
                    }
                }
                if (hasPoint)
                    profile.Add(Tuple.Create(minU, minV));
            }

            // Remove near-vertical outliers between adjacent bins; these were causing wrong slope picks.
            var slopeFiltered = new List<Tuple<double, double>>();
            // tan 75° is about 3.73, so a point is dropped when it rises or falls by more than
            // 3.73 units of V per unit of U from the previous bin's point. The comparison is
            // always with the previous unfiltered bin, not with the last kept point.
            double maxAllowedSlope = Math.Tan(DegToRad(75.0));
            for (int i = 0; i < profile.Count; i++)
            {
                if (i > 0)
                {
                    double du = profile[i].Item1 - profile[i - 1].Item1;
                    double dv = profile[i].Item2 - profile[i - 1].Item2;
                    if (Math.Abs(du) > 1e-9 && Math.Abs(dv / du) > maxAllowedSlope)
                        continue;
                }
                slopeFiltered.Add(profile[i]);
            }
            if (slopeFiltered.Count < 2)
                return false;

            // Ordinary least squares of V on U: slope = (nΣuv − ΣuΣv)/(nΣu² − (Σu)²) and intercept
            // = (Σv − slope·Σu)/n. Example: points (0,0), (1,1), (2,2) give denominator 3·5 − 9 =
            // 6, slope (15 − 9)/6 = 1, intercept 0 and a fitted pitch of 45°. When every kept
            // point has the same U, the denominator is zero and the fit fails.
            double sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
            int n = slopeFiltered.Count;
            for (int i = 0; i < n; i++)
            {
                double x = slopeFiltered[i].Item1;
                double y = slopeFiltered[i].Item2;
                sumX += x;
                sumY += y;
                sumXX += x * x;
                sumXY += x * y;
            }

            double denom = n * sumXX - sumX * sumX;
            if (Math.Abs(denom) < 1e-18)
                return false;

            double slope = (n * sumXY - sumX * sumY) / denom;
            double intercept = (sumY - slope * sumX) / n;
            fittedPitchRad = Math.Atan(Math.Abs(slope));

            double detPitchDeg = RadToDeg(Math.Max(detectedPitchRad, 0.0));
            double fitPitchDeg = RadToDeg(fittedPitchRad);
            // The fitted pitch must lie within max(1.5°, 20% of the detected pitch) of the
            // detected pitch. Example: detected 30° allows 24°–36°, and detected 5° allows
            // 3.5°–6.5°. A detected pitch of 0.5° or less skips the check. On rejection, method is
            // still set even though false is returned.
            double pitchTol = Math.Max(1.5, detPitchDeg * 0.20);
            if (detectedPitchRad > DegToRad(0.5) && Math.Abs(fitPitchDeg - detPitchDeg) > pitchTol)
            {
                method = "lower-boundary fit rejected (pitch mismatch)";
                return false;
            }

            // Endpoints of the fitted lower boundary line, ordered from lower to higher V.
            double v0 = slope * xMin + intercept;
            double v1 = slope * xMax + intercept;
            XYZ pointAtMinU = PointFromViewUv(uOrigin, uRight, vUp, xMin, v0);
            XYZ pointAtMaxU = PointFromViewUv(uOrigin, uRight, vUp, xMax, v1);

            if (v1 >= v0)
            {
                lineStart = pointAtMinU;
                lineEnd = pointAtMaxU;
            }
            else
            {
                lineStart = pointAtMaxU;
                lineEnd = pointAtMinU;
            }

            // A fit whose ends are under 2 mm apart fails; otherwise lineStart is the lower-V end,
            // which the truss drawing uses as the chord's lower end.
            if (lineStart.DistanceTo(lineEnd) < MmToFeet(2.0))
                return false;

            method = "lower roof boundary bins + LS fit";
            return true;
        }

        /// <summary>When the cut-section profile gives no usable boundary line, reconstruct the pitch
        /// line from the horizontal support span: same pitch as <paramref name="pitchRad"/>, starting at the
        /// lowest roof V in the view and rising over the bearing span.</summary>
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
            if (view == null || left == null || right == null)
                return false;
            // Pitches under 0.5° fail, so a near-flat roof falls through to the bearing-rise
            // fallback in DrawMonoSection01Truss.
            if (pitchRad < DegToRad(0.5))
                return false;

            XYZ uOrigin = view.Origin;
            XYZ uRight = view.RightDirection.Normalize();
            XYZ vUp = view.UpDirection.Normalize();
            double supportSpan = left.DistanceTo(right);
            // Example: a 6 ft bearing span at 15° rises 6 × tan 15° ≈ 1.61 ft across the span.
            double rise = supportSpan * Math.Tan(pitchRad);
            // Order the bearing ends by the slope direction as seen in this section.
            int slopeSign = GetMonoSlopeSignInSection(view, dominantSlopeDirXY);
            // When slopeSign is zero or more, left is the low end; otherwise the ends swap, so the
            // rise is applied toward the end the slope climbs to.
            XYZ leftEnd = slopeSign >= 0 ? left : right;
            XYZ rightEnd = slopeSign >= 0 ? right : left;
            // The base V starts at the low bearing end. It is then replaced by the lowest
            // projected profile point, or, when there is no profile, by the lowest of the eight
            // projected bounding-box corners.
            double vBase = (ProjectPointToViewPlane(view, leftEnd) - uOrigin).DotProduct(vUp);
            if (TryGetRoofCutProfilePoints(roof, view, out List<XYZ> profilePointsForY, out int _, out int _, out int profileUCount) && profileUCount > 0)
            {
                double profileMinV = double.MaxValue;
                foreach (XYZ p in profilePointsForY)
                {
                    double vv = (ProjectPointToViewPlane(view, p) - uOrigin).DotProduct(vUp);
                    if (vv < profileMinV) profileMinV = vv;
                }
                if (profileMinV < double.MaxValue)
                    vBase = profileMinV;
            }
            else if (roof != null && roof.get_BoundingBox(view) != null)
            {
                BoundingBoxXYZ roofBb = roof.get_BoundingBox(view);
                double bbMinV = double.MaxValue;
                XYZ[] corners =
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
                    double vv = (ProjectPointToViewPlane(view, corners[i]) - uOrigin).DotProduct(vUp);
                    if (vv < bbMinV) bbMinV = vv;
                }
                if (bbMinV < double.MaxValue)
                    vBase = bbMinV;
            }

            // pLow and pHigh keep the U of their bearing ends but take their V from vBase, so the
            // line rises by exactly rise between them regardless of the bearings' own heights.
            double uLow = (ProjectPointToViewPlane(view, leftEnd) - uOrigin).DotProduct(uRight);
            double uHigh = (ProjectPointToViewPlane(view, rightEnd) - uOrigin).DotProduct(uRight);
            pLow = PointFromViewUv(uOrigin, uRight, vUp, uLow, vBase);
            pHigh = PointFromViewUv(uOrigin, uRight, vUp, uHigh, vBase + rise);
            return pLow.DistanceTo(pHigh) >= MmToFeet(2.0);
        }

        /// <summary>Slope-plane ends from the lower roof boundary line fit, without a pitch check.</summary>
        private bool TryGetMonoRoofSlopePlaneEnds(Element roof, View view, out XYZ pLowPlane, out XYZ pHighPlane)
        {
            // Passing 0.0 as the detected pitch turns off the pitch agreement check; the fitted
            // pitch and the method string are discarded.
            return TryGetMonoLowerRoofBoundaryLine(roof, view, 0.0, out pLowPlane, out pHighPlane, out double _, out string _);
        }

        /// <summary>
        /// Gives the roof's U range along the view's right direction. Profile points are used when
        /// there are at least three and they span more than 1 mm. Otherwise
        /// GetRoofHorizontalExtentsAlong supplies the range, and the result is true only when that
        /// range has positive width.
        /// </summary>
        private bool TryGetMonoRoofSectionUExtents(Document doc, Element roof, View view, out double uMin, out double uMax)
        {
            uMin = 0;
            uMax = 0;
            if (roof == null || view == null)
                return false;
            XYZ origin = view.Origin;
            XYZ ur = view.RightDirection.Normalize();

            if (TryGetRoofCutProfilePoints(roof, view, out List<XYZ> profilePoints, out _, out _, out int uCount)
                && uCount >= 3)
            {
                uMin = double.MaxValue;
                uMax = double.MinValue;
                foreach (XYZ p in profilePoints)
                {
                    // Points are dotted with the right direction directly; an offset along the
                    // view direction does not change U, so no projection is needed.
                    double u = (p - origin).DotProduct(ur);
                    if (u < uMin) uMin = u;
                    if (u > uMax) uMax = u;
                }
                if (uMax - uMin > MmToFeet(1.0))
                    return true;
            }

            // Fall back to the roof's horizontal extents along the view's right direction.
            GetRoofHorizontalExtentsAlong(doc, view, roof, origin, ur, out uMin, out uMax);
            return uMax > uMin;
        }

        /// <summary>
        /// Uses the same mapping as PromptMonoSectionView: link 1 (Front Truss View) gives A and
        /// link 2 (Side Repeat View) gives B. Cancel or closing the dialog throws
        /// OperationCanceledException.
        /// </summary>
        private MonoSectionChoice PromptGableSectionView()
        {
            TaskDialog td = new TaskDialog("GALROLIA Roof - Gable View")
            {
                MainInstruction = "Section orientation is uncertain.",
                MainContent = "Use Front Truss View or Side Repeat View?",
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Front Truss View");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Side Repeat View");

            TaskDialogResult res = td.Show();
            if (res == TaskDialogResult.CommandLink2)
                return MonoSectionChoice.B;
            if (res == TaskDialogResult.CommandLink1)
                return MonoSectionChoice.A;
            throw new OperationCanceledException();
        }
    }
}
