/*
 * Works out where a sheet's title block sits, a usable drawing rectangle clear of it, a reserved
 * logo rectangle beside it, and places floor plan views on sheets in top-aligned horizontal rows.
 * DetectTitleBlockGeometry takes the first title block instance on the sheet and calls
 * ClassifyTitleBlockPlacement to get its side. It then trims the margin rectangle on that side, or
 * falls back to ComputeUsableAreaLegacy. TryComputeReservedBrandingZone reuses that geometry, or
 * detects it live when pieces are missing. PlaceFloorPlansHorizontalRow filters and sorts views,
 * then fills one sheet per pass until no pending views remain or a pass makes no progress. Results
 * go to the caller's output lists and the shared log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    public static partial class ArchitecturalSheetEngine
    {
        /// <summary>
        /// Returns a logo rectangle in sheet feet. For a "Right" title block it sits against the
        /// column's inner edge at the sheet bottom; for "Bottom" it sits just above the band at the
        /// right. Every other placement fails. The preferred logo width may shrink to fit, but
        /// never below 100 mm. On failure, reason holds one of two codes.
        /// </summary>
        public static bool TryComputeReservedBrandingZone(
            Document doc,
            ViewSheet sheet,
            TitleBlockGeometry tbGeoOrNull,
            SheetRectFt drawingUsableOrNull,
            out SheetRectFt brandRect,
            out string orientation,
            out string reason)
        {
            // The outs are set first so every early return leaves an empty rectangle and empty
            // strings rather than unassigned values.
            brandRect = new SheetRectFt();
            orientation = "";
            reason = "";
            // A null sheet is reported with the orientation code, not a separate code.
            if (sheet == null)
            {
                reason = "UnsupportedTitleBlockOrientation";
                return false;
            }

            TitleBlockGeometry tbGeo = tbGeoOrNull;
            SheetRectFt usable = drawingUsableOrNull;
            // Live detection runs only when something is missing. A supplied geometry object is
            // updated in place, so the caller's object gains the detected placement.
            if (tbGeo == null || string.IsNullOrEmpty(tbGeo.DetectedPlacement) || usable == null)
            {
                TitleBlockGeometry geoLive = DetectTitleBlockGeometry(doc, sheet);
                if (tbGeo == null)
                    tbGeo = geoLive;
                else if (string.IsNullOrEmpty(tbGeo.DetectedPlacement))
                    tbGeo.DetectedPlacement = geoLive.DetectedPlacement;
                // Only the usable rectangle is taken from the live result here. A caller-supplied
                // rectangle is never replaced.
                if (usable == null)
                    usable = geoLive?.UsableDrawing;
            }

            // With no geometry at all, orientation stays empty and the method ends at the
            // unsupported-orientation return.
            orientation = tbGeo?.DetectedPlacement ?? "";
            BoundingBoxUV so = sheet.Outline;
            double sMinU = so.Min.U, sMinV = so.Min.V, sMaxU = so.Max.U, sMaxV = so.Max.V;

            // Sheet outline coordinates are in Revit's internal feet, so every millimetre constant
            // is converted before it is compared with them.
            double clr = MmToFt(BrandingClearOfTitleBlockMm);
            double bottomClear = MmToFt(BrandingClearOfBottomBorderMm), rightPad = MmToFt(BrandingClearOfRightBorderMm);
            double logoW = MmToFt(PreferredLogoWidthMm);
            // Height follows width through the fixed aspect ratio, so any later change to logoW
            // must recompute logoH.
            double logoH = logoW * LogoAspectHeightOverWidth;

            if (string.Equals(orientation, "Right", StringComparison.OrdinalIgnoreCase))
            {
                // The column's inner edge is taken as the usable rectangle's right side. Without
                // one, a default column width is measured in from the sheet edge.
                double innerTbEdgeMaxX = usable != null
                    ? usable.MaxX
                    : (sMaxU - MmToFt(DefaultRightColumnWidthMm));
                // A gap under 40 mm means the usable edge does not reflect a real column. The
                // title block width is then trusted only between 40 mm and 45% of the sheet width.
                // For example, 180 mm on an 841 mm sheet passes (limit 378.45), and anything else
                // uses the default width.
                if (sMaxU - innerTbEdgeMaxX < MmToFt(40))
                    innerTbEdgeMaxX = sMaxU - MmToFt((tbGeo != null && tbGeo.TitleBlockWidthMm > 40
                        && tbGeo.TitleBlockWidthMm < tbGeo.SheetWidthMm * 0.45)
                        ? tbGeo.TitleBlockWidthMm
                        : DefaultRightColumnWidthMm);
                // The logo's right edge keeps the title block clearance to the left of the column.
                double drawingMaxX = innerTbEdgeMaxX - clr;
                double mLeft = drawingMaxX - logoW;
                // The logo is anchored to the sheet bottom plus the border clearance, not to the
                // usable rectangle's bottom.
                double mBottom = sMinV + bottomClear;
                double mTop = mBottom + logoH;
                // The left limit is the usable left edge, or 10 mm in from the sheet edge. A
                // further 2 mm is kept free when testing fit.
                double floorMinX = usable != null ? usable.MinX : sMinU + MmToFt(10);
                // When the preferred width overruns the left limit, the logo is narrowed to the
                // available span. If only 120 mm is free, logoW becomes 120 mm and the height is
                // recomputed. Anything under 99.9 mm fails.
                if (mLeft < floorMinX + MmToFt(2))
                {
                    logoW = drawingMaxX - (floorMinX + MmToFt(2));
                    if (MmPerFoot * logoW < 99.9)
                    {
                        reason = "NoSafe100mmBrandingRegion";
                        return false;
                    }
                    logoH = logoW * LogoAspectHeightOverWidth;
                    mLeft = drawingMaxX - logoW;
                    mTop = mBottom + logoH;
                }
                // A final check requires a non-empty rectangle lying wholly inside the sheet
                // outline.
                if (drawingMaxX <= mLeft || mTop <= mBottom || mLeft < sMinU || drawingMaxX > sMaxU || mBottom < sMinV || mTop > sMaxV)
                {
                    reason = "NoSafe100mmBrandingRegion";
                    return false;
                }
                brandRect = new SheetRectFt { MinX = mLeft, MaxX = drawingMaxX, MinY = mBottom, MaxY = mTop };
                return true;
            }

            if (string.Equals(orientation, "Bottom", StringComparison.OrdinalIgnoreCase))
            {
                // The band's inner edge is the usable bottom, or 80 mm above the sheet bottom. An
                // edge under 40 mm from the bottom is treated as unreliable and reset to that 80
                // mm default.
                double innerEdgeMinY = usable != null ? usable.MinY : sMinV + MmToFt(80);
                if (innerEdgeMinY - sMinV < MmToFt(40))
                    innerEdgeMinY = sMinV + MmToFt(80);
                // In the bottom case the logo stands a clearance above the band instead of on the
                // sheet border.
                double mBottom = innerEdgeMinY + clr;
                double mTop = mBottom + logoH;
                // The right edge starts a pad in from the sheet edge. It is pulled in to the
                // usable right side less the clearance when the usable area ends sooner.
                double drawingMaxX = sMaxU - rightPad;
                if (usable != null && usable.MaxX < drawingMaxX)
                    drawingMaxX = usable.MaxX - clr;
                double mLeft = drawingMaxX - logoW;
                double floorMinX = usable != null ? usable.MinX : sMinU + MmToFt(10);
                if (mLeft < floorMinX + MmToFt(2))
                {
                    logoW = drawingMaxX - (floorMinX + MmToFt(2));
                    if (MmPerFoot * logoW < 99.9)
                    {
                        reason = "NoSafe100mmBrandingRegion";
                        return false;
                    }
                    logoH = logoW * LogoAspectHeightOverWidth;
                    mLeft = drawingMaxX - logoW;
                    mTop = mBottom + logoH;
                }
                // The bottom case only checks that the top stays 5 mm under the sheet top and that
                // the rectangle is non-empty. It does not test the outline's left or bottom.
                if (mTop > sMaxV - MmToFt(5) || drawingMaxX <= mLeft || mTop <= mBottom)
                {
                    reason = "NoSafe100mmBrandingRegion";
                    return false;
                }
                brandRect = new SheetRectFt { MinX = mLeft, MaxX = drawingMaxX, MinY = mBottom, MaxY = mTop };
                return true;
            }

            // Left, Top, Ambiguous or empty placements all end here.
            reason = "UnsupportedTitleBlockOrientation";
            return false;
        }

        // ---------------------------------------------------------------- TitleBlock detection

        /// <summary>
        /// Detect the title block instance on the given sheet, compute its
        /// bounding box, derive its placement (Right/Left/Bottom/Top/Ambiguous),
        /// and return a usable-drawing rectangle that excludes the TB plus the
        /// existing top/bottom/left/right margins.
        ///
        /// Failure modes are non-fatal: a missing TB just yields the legacy
        /// margin-only rectangle.
        /// </summary>
        public static TitleBlockGeometry DetectTitleBlockGeometry(Document doc, ViewSheet sheet)
        {
            // A fresh geometry object is filled and returned on every path, so callers never
            // receive null.
            TitleBlockGeometry geo = new TitleBlockGeometry();
            // With no sheet there is no outline to measure, so an empty usable rectangle is
            // returned.
            if (sheet == null)
            {
                geo.Method = "noSheet";
                geo.UsableDrawing = new SheetRectFt();
                return geo;
            }

            BoundingBoxUV outline = sheet.Outline;
            double sMinU = outline.Min.U;
            double sMinV = outline.Min.V;
            double sMaxU = outline.Max.U;
            double sMaxV = outline.Max.V;
            // Abs keeps the sizes positive even if the outline's min and max come reversed.
            geo.SheetWidthMm = Math.Abs(sMaxU - sMinU) * MmPerFoot;
            geo.SheetHeightMm = Math.Abs(sMaxV - sMinV) * MmPerFoot;

            FamilyInstance tbInst = null;
            if (doc != null)
            {
                // The collector is scoped to elements owned by the sheet view. Only the first
                // title block it yields is used when a sheet holds several.
                tbInst = new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .FirstOrDefault();
            }

            // Without a title block, placement is Ambiguous and the usable area comes from margins
            // alone.
            if (tbInst == null)
            {
                geo.DetectionSucceeded = false;
                geo.Method = "legacyMarginFallback:noTitleBlockInstance";
                geo.DetectedPlacement = "Ambiguous";
                geo.UsableDrawing = ComputeUsableAreaLegacy(sheet);
                return geo;
            }

            BoundingBoxXYZ bb = null;
            // The box is requested in the sheet view's coordinates, so it compares directly with
            // the outline. Any exception is handled the same way as a missing box.
            try { bb = tbInst.get_BoundingBox(sheet); }
            catch { bb = null; }

            if (bb == null)
            {
                geo.DetectionSucceeded = false;
                geo.Method = "legacyMarginFallback:titleBlockBBoxNull";
                geo.DetectedPlacement = "Ambiguous";
                geo.UsableDrawing = ComputeUsableAreaLegacy(sheet);
                return geo;
            }

            geo.DetectionSucceeded = true;
            geo.TitleBlockInstanceId = tbInst.Id;
            geo.TitleBlockBBoxMin = bb.Min;
            geo.TitleBlockBBoxMax = bb.Max;
            // Widths in millimetres are kept so the branding code can judge whether the title
            // block is a plausible column.
            geo.TitleBlockWidthMm = Math.Abs(bb.Max.X - bb.Min.X) * MmPerFoot;
            geo.TitleBlockHeightMm = Math.Abs(bb.Max.Y - bb.Min.Y) * MmPerFoot;

            geo.DetectedPlacement = ClassifyTitleBlockPlacement(sMinU, sMinV, sMaxU, sMaxV, bb);
            geo.Method = "titleBlockInstanceBoundingBox";

            // The title block box is inflated by a safety pad on all sides before it trims the
            // usable area.
            double tbPadFt = MmToFt(TitleBlockSafetyPadMm);
            double mLeftFt = MmToFt(LeftMarginMm);
            double mRightFt = MmToFt(RightMarginMm);
            double mTopFt = MmToFt(TopMarginMm);
            // The bottom margin is a fixed 10 mm here, while the other three sides use the shared
            // margin constants.
            double mBotFt = MmToFt(10);

            // The usable area starts as the sheet minus margins and is then trimmed on one side
            // only.
            SheetRectFt usable = new SheetRectFt
            {
                MinX = sMinU + mLeftFt,
                MaxX = sMaxU - mRightFt,
                MinY = sMinV + mBotFt,
                MaxY = sMaxV - mTopFt
            };

            double tbMinUInflated = bb.Min.X - tbPadFt;
            double tbMaxUInflated = bb.Max.X + tbPadFt;
            double tbMinVInflated = bb.Min.Y - tbPadFt;
            double tbMaxVInflated = bb.Max.Y + tbPadFt;

            string p = geo.DetectedPlacement;
            // Min and Max ensure the trim can only shrink the usable area, never enlarge it past
            // the margins.
            if (string.Equals(p, "Right", StringComparison.OrdinalIgnoreCase))
                usable.MaxX = Math.Min(usable.MaxX, tbMinUInflated);
            else if (string.Equals(p, "Left", StringComparison.OrdinalIgnoreCase))
                usable.MinX = Math.Max(usable.MinX, tbMaxUInflated);
            else if (string.Equals(p, "Bottom", StringComparison.OrdinalIgnoreCase))
                usable.MinY = Math.Max(usable.MinY, tbMaxVInflated);
            else if (string.Equals(p, "Top", StringComparison.OrdinalIgnoreCase))
                usable.MaxY = Math.Min(usable.MaxY, tbMinVInflated);
            else
            {
                // For Ambiguous placement, each value measures how far the padded title block
                // reaches past a usable edge, clamped at zero. The side with the largest intrusion
                // is trimmed. Ties go Right, Left, Bottom, Top, and with no intrusion the right
                // trim leaves MaxX unchanged.
                double dRight = Math.Max(0, usable.MaxX - tbMinUInflated);
                double dLeft = Math.Max(0, tbMaxUInflated - usable.MinX);
                double dBot = Math.Max(0, tbMaxVInflated - usable.MinY);
                double dTop = Math.Max(0, usable.MaxY - tbMinVInflated);
                double worst = Math.Max(Math.Max(dRight, dLeft), Math.Max(dBot, dTop));
                if (worst <= dRight) usable.MaxX = Math.Min(usable.MaxX, tbMinUInflated);
                else if (worst <= dLeft) usable.MinX = Math.Max(usable.MinX, tbMaxUInflated);
                else if (worst <= dBot) usable.MinY = Math.Max(usable.MinY, tbMaxVInflated);
                else usable.MaxY = Math.Min(usable.MaxY, tbMinVInflated);
            }

            // If the trimmed area is under 50 mm in either direction, the legacy rectangle is used
            // instead. The detected placement and title block sizes are still kept on the result.
            if (usable.Width < MmToFt(50) || usable.Height < MmToFt(50))
            {
                geo.DetectionSucceeded = false;
                geo.Method = "legacyMarginFallback:usableTooSmallAfterTbExclusion";
                geo.UsableDrawing = ComputeUsableAreaLegacy(sheet);
                return geo;
            }

            geo.UsableDrawing = usable;
            return geo;
        }

        /// <summary>
        /// Decide which side of the sheet the TB sits on, based on min distance
        /// to each sheet edge. Tie-break order: Right, Left, Bottom, Top.
        /// </summary>
        private static string ClassifyTitleBlockPlacement(
            double sMinU, double sMinV, double sMaxU, double sMaxV,
            BoundingBoxXYZ bb)
        {
            // A degenerate sheet cannot give ratios, so it is Ambiguous.
            double sheetWFt = sMaxU - sMinU;
            double sheetHFt = sMaxV - sMinV;
            if (sheetWFt < 1e-9 || sheetHFt < 1e-9)
                return "Ambiguous";

            double tMinU = bb.Min.X, tMaxU = bb.Max.X;
            double tMinV = bb.Min.Y, tMaxV = bb.Max.Y;
            double tbWFt = Math.Abs(tMaxU - tMinU);
            double tbHFt = Math.Abs(tMaxV - tMinV);

            // Distances become negative when the title block extends past the sheet outline.
            double distRight = sMaxU - tMaxU;
            double distLeft = tMinU - sMinU;
            double distBottom = tMinV - sMinV;
            double distTop = sMaxV - tMaxV;

            // A side column must be over 45% of the sheet height, under 45% of its width, and
            // within 8% of the width from that edge. On an 841×594 sheet, a 180×574 block 10 mm
            // from the right passes: 574>267.3, 10<67.28, 180<378.45.
            if (tbHFt > sheetHFt * 0.45 && distRight < sheetWFt * 0.08 && tbWFt < sheetWFt * 0.45)
                return "Right";
            if (tbHFt > sheetHFt * 0.45 && distLeft < sheetWFt * 0.08 && tbWFt < sheetWFt * 0.45)
                return "Left";
            // Bands use the same test with width and height swapped and the gap measured against
            // the sheet height.
            if (tbWFt > sheetWFt * 0.45 && distBottom < sheetHFt * 0.08 && tbHFt < sheetHFt * 0.45)
                return "Bottom";
            if (tbWFt > sheetWFt * 0.45 && distTop < sheetHFt * 0.08 && tbHFt < sheetHFt * 0.45)
                return "Top";

            // Otherwise the nearest edge wins, with ties in the same order. minEdge always equals
            // one of the four distances, so Ambiguous is reached only if a distance is NaN.
            double minEdge = Math.Min(Math.Min(distRight, distLeft), Math.Min(distBottom, distTop));
            if (Math.Abs(minEdge - distRight) < 1e-9) return "Right";
            if (Math.Abs(minEdge - distLeft) < 1e-9) return "Left";
            if (Math.Abs(minEdge - distBottom) < 1e-9) return "Bottom";
            if (Math.Abs(minEdge - distTop) < 1e-9) return "Top";
            return "Ambiguous";
        }

        /// <summary>
        /// Delegates to ComputeUsableArea. Callers use this name for the margin-only fallback.
        /// </summary>
        public static SheetRectFt ComputeUsableAreaLegacy(ViewSheet sheet)
        {
            return ComputeUsableArea(sheet);
        }

        /// <summary>
        /// Places floor plans in a centred horizontal row with aligned tops, opening further sheets as needed.
        /// Views already on the target sheet measure at their current size; views on other non-floor-plan sheets are skipped.
        /// </summary>
        public static void PlaceFloorPlansHorizontalRow(
            Document doc,
            FamilySymbol titleBlock,
            TitleBlockSelection tbSelection,
            IList<View> views,
            List<SheetInfo> sheetsOut,
            List<PlacedViewportInfo> placementsOut,
            List<FloorPlanRowAlignmentRow> alignmentOut,
            List<string> skipLog,
            StringBuilder log,
            Action regenerate)
        {
            // Missing inputs end the call silently, with nothing written to the log or skip list.
            if (doc == null || titleBlock == null || views == null) return;
            // Null output lists are replaced with local lists, so the work still runs but those
            // results stay inside the method.
            if (sheetsOut == null) sheetsOut = new List<SheetInfo>();
            if (placementsOut == null) placementsOut = new List<PlacedViewportInfo>();
            if (alignmentOut == null) alignmentOut = new List<FloorPlanRowAlignmentRow>();
            if (skipLog == null) skipLog = new List<string>();

            double gapFt = MmToFt(FloorPlanHorizontalGapMm);
            // Only plain architectural floor plans are kept, ordered by level elevation, then
            // name, then id. This order decides which views share a sheet.
            List<View> ordered = FloorPlanViewsForHorizontalRow(doc, views);
            // The initial count is kept for the completeness report at the end, because pending
            // shrinks each pass.
            int floorPlanViewsConsidered = ordered.Count;
            List<View> pending = new List<View>(ordered);
            int passIndex = 0;

            // Each pass fills one sheet. Views that do not fit stay pending for the next pass.
            while (pending.Count > 0)
            {
                SheetInfo sheetMeta;
                ViewSheet sheet = GetOrCreatePluginSheet(
                    doc,
                    titleBlock,
                    tbSelection,
                    SheetNameFloorPlans, SheetNumberPrefixFloor,
                    sheetsOut, out sheetMeta);
                if (sheet == null)
                {
                    skipLog.Add("floorPlans=sheetCreateFailed");
                    break;
                }

                // ComputeUsableAreaDetected fills tbGeo, which is then written to the log.
                TitleBlockGeometry tbGeo = new TitleBlockGeometry();
                SheetRectFt usable = ComputeUsableAreaDetected(doc, sheet, tbGeo);
                AppendTitleBlockGeometry(log, tbGeo);
                passIndex++;

                List<EElevationGridPending> prepared = new List<EElevationGridPending>();
                List<View> deferThisSheet = new List<View>();

                // Each pending view is reused, freed from another floor plan sheet, deferred, or
                // given a new viewport.
                for (int i = 0; i < pending.Count; i++)
                {
                    View v = pending[i];
                    if (v == null) continue;

                    ViewSheet priorSheet = null;
                    Viewport priorVp = null;
                    if (TryGetViewPlacement(doc, v.Id, out priorSheet, out priorVp))
                    {
                        // Ids are compared through GetValue as integers, not as ElementId objects.
                        if (priorSheet != null
                            && GalroLiaElementIdCompat.GetValue(priorSheet.Id) == GalroLiaElementIdCompat.GetValue(sheet.Id))
                        {
                            // A view already on this sheet keeps its viewport; only its current
                            // size and centre are read.
                            if (TryMeasureViewport(priorVp, out double pvW, out double pvH, out XYZ pvCtr))
                            {
                                prepared.Add(new EElevationGridPending
                                {
                                    ViewId = v.Id,
                                    ViewportId = priorVp.Id,
                                    ViewName = v.Name ?? "",
                                    UnshrunkW = pvW,
                                    ViewportHeight = pvH,
                                    CentreX = pvCtr != null ? pvCtr.X : 0,
                                    CentreY = pvCtr != null ? pvCtr.Y : 0
                                });
                                continue;
                            }

                            // If measuring fails, the code falls through to create a new slot for
                            // the view.
                            skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(v.Id)
                                + " note=existingMeasureFailed_willReplace");
                        }
                        else if (priorSheet != null && priorSheet.Name != null
                            && priorSheet.Name.StartsWith(SheetNameFloorPlans, StringComparison.OrdinalIgnoreCase))
                        {
                            // A viewport on another floor plan sheet is deleted so the view can be
                            // placed here. A failed delete is ignored, and slot creation can then
                            // fail and defer the view.
                            try { doc.Delete(priorVp.Id); }
                            catch { }
                        }
                        else
                        {
                            // Views on any other sheet are never moved; they are deferred and
                            // later dropped from pending.
                            skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(v.Id)
                                + " skipped=alreadyOnNonCdSheet");
                            deferThisSheet.Add(v);
                            continue;
                        }
                    }

                    EElevationGridPending preparedRow;
                    // CreateElevationSlot places a viewport in the usable area and measures it. On
                    // failure the view is deferred instead of retried.
                    if (!CreateElevationSlot(
                            doc,
                            sheet,
                            usable,
                            v,
                            regenerate,
                            out preparedRow,
                            skipLog))
                    {
                        deferThisSheet.Add(v);
                        continue;
                    }

                    prepared.Add(preparedRow);
                }

                // If nothing could be prepared, every pending view is logged as failed and all
                // passes stop.
                if (prepared.Count == 0)
                {
                    for (int d = 0; d < pending.Count; d++)
                    {
                        if (pending[d] != null)
                            skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(pending[d].Id) + " skipped=measureFailed");
                    }
                    break;
                }

                // Greedy row packing: the first view always goes in, even if oversized. Packing
                // stops at the first view that does not fit, with no skipping ahead. With 700 mm
                // usable width, an 8 mm gap and widths 300, 300, 200, the row holds two (608 mm).
                // The third would reach 816 mm.
                List<EElevationGridPending> row = new List<EElevationGridPending>();
                double accW = 0.0;
                for (int ir = 0; ir < prepared.Count; ir++)
                {
                    EElevationGridPending c = prepared[ir];
                    double trial = accW + c.UnshrunkW + (row.Count > 0 ? gapFt : 0);
                    bool heightOk = c.ViewportHeight <= usable.Height + 1e-6;
                    bool widthOk = trial <= usable.Width + 1e-6;
                    if (row.Count == 0)
                    {
                        row.Add(c);
                        accW = c.UnshrunkW;
                        if (!heightOk || c.UnshrunkW > usable.Width + 1e-6)
                            skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(c.ViewId) + " note=singlePlanExceedsSafeArea_placedAnyway");
                        continue;
                    }
                    if (!(widthOk && heightOk))
                        break;
                    row.Add(c);
                    accW = trial;
                }

                double maxH = row.Max(r => r.ViewportHeight);
                // This is the common top edge of the row, half a gap below the
                // usable top. It is pulled up if the tallest view would drop below the usable
                // bottom. For example, with an 8 mm gap, the top starts 4 mm below MaxY.
                double commonTop = usable.MaxY - gapFt * 0.5;
                if (commonTop - maxH < usable.MinY + gapFt * 0.5)
                    commonTop = usable.MinY + gapFt * 0.5 + maxH;

                // The row is centred using pre-move widths. When it is wider than the usable area,
                // it starts at the left edge.
                double totalWidth = row.Sum(r => r.UnshrunkW) + gapFt * Math.Max(0, row.Count - 1);
                double xStart = usable.MinX + Math.Max(0.0, (usable.Width - totalWidth) * 0.5);
                // NaN marks that no viewport has been placed yet, so the first gap is reported as
                // zero.
                double prevXEnd = double.NaN;
                HashSet<long> placedThisSheet = new HashSet<long>();

                for (int j = 0; j < row.Count; j++)
                {
                    EElevationGridPending p = row[j];
                    Viewport vp = doc.GetElement(p.ViewportId) as Viewport;
                    if (vp == null) continue;

                    // The top before the move comes from the earlier measurement, for the
                    // before/after report.
                    double topBefore = p.CentreY + p.ViewportHeight * 0.5;
                    double desiredCenterX = xStart + p.UnshrunkW * 0.5;
                    double desiredCenterY = commonTop - p.ViewportHeight * 0.5;

                    try
                    {
                        // A failed move leaves the viewport where it was. The alignment check
                        // below then reports it as not aligned.
                        vp.SetBoxCenter(new XYZ(desiredCenterX, desiredCenterY, 0));
                    }
                    catch
                    {
                        // keep current position if move fails
                    }

                    // Regeneration runs before re-measuring so the box reflects the move.
                    if (regenerate != null)
                    {
                        try { regenerate(); }
                        catch { }
                    }

                    // Measured centres are preferred; the desired centre is used only when none
                    // comes back.
                    TryMeasureViewport(vp, out double vw, out double vh, out XYZ vc);
                    double topAfter = (vc != null ? vc.Y : desiredCenterY) + vh * 0.5;
                    double gapFromPrev = double.IsNaN(prevXEnd) ? double.NaN : (vc != null ? vc.X : desiredCenterX) - vw * 0.5 - prevXEnd;
                    prevXEnd = (vc != null ? vc.X : desiredCenterX) + vw * 0.5;
                    // The next slot advances by the measured width, so a viewport that changed
                    // size on moving shifts its neighbours.
                    xStart += vw + gapFt;

                    // The collision flag tests the measured box against the usable area with a 1
                    // mm tolerance.
                    bool inside = IsInsideSafeRect(vc != null ? vc.X : desiredCenterX,
                                                  vc != null ? vc.Y : desiredCenterY,
                                                  vw, vh, usable);
                    FloorPlanRowAlignmentRow alignRow = new FloorPlanRowAlignmentRow
                    {
                        ViewId = p.ViewId,
                        ViewName = p.ViewName,
                        ViewportWidthMm = vw * MmPerFoot,
                        ViewportHeightMm = vh * MmPerFoot,
                        TopBeforeMm = topBefore * MmPerFoot,
                        TopAfterMm = topAfter * MmPerFoot,
                        CommonTopMm = commonTop * MmPerFoot,
                        HorizontalGapToPreviousMm = double.IsNaN(gapFromPrev) ? 0.0 : gapFromPrev * MmPerFoot,
                        Aligned = Math.Abs(topAfter - commonTop) * MmPerFoot <= 1.0
                    };
                    alignmentOut.Add(alignRow);

                    if (sheetMeta != null)
                    {
                        sheetMeta.ViewsPlaced.Add(p.ViewId);
                        // The viewport count is re-read after each placement, so it counts every
                        // viewport on the sheet.
                        sheetMeta.ViewportCount = sheet.GetAllViewports().Count;
                    }

                    placementsOut.Add(new PlacedViewportInfo
                    {
                        ViewId = p.ViewId,
                        ViewportId = vp.Id,
                        SheetId = sheet.Id,
                        SheetNumber = sheet.SheetNumber,
                        SheetName = sheet.Name,
                        ViewportWidthMm = vw * MmPerFoot,
                        ViewportHeightMm = vh * MmPerFoot,
                        CentreXFt = vc != null ? vc.X : desiredCenterX,
                        CentreYFt = vc != null ? vc.Y : desiredCenterY,
                        CollisionCheckPassed = inside
                    });
                    placedThisSheet.Add(GalroLiaElementIdCompat.GetValue(p.ViewId));
                }

                // Prepared viewports left out of the row are deleted, including reused ones
                // already on this sheet. Their views stay pending and get fresh slots on a later
                // pass.
                for (int k = 0; k < prepared.Count; k++)
                {
                    if (!placedThisSheet.Contains(GalroLiaElementIdCompat.GetValue(prepared[k].ViewId)))
                    {
                        try { doc.Delete(prepared[k].ViewportId); }
                        catch { }
                    }
                }

                // Placed and deferred views leave pending. Deferred ones are logged as failed and
                // are not tried again.
                pending = pending.Where(v => !deferThisSheet.Contains(v)
                    && !placedThisSheet.Contains(GalroLiaElementIdCompat.GetValue(v.Id))).ToList();
                for (int dd = 0; dd < deferThisSheet.Count; dd++)
                    skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(deferThisSheet[dd].Id) + " failed=couldNotPlaceOrMeasure");

                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("FLOOR PLAN ROW ALIGNMENT");
                    log.AppendLine("------------------------");
                    log.AppendLine("sheet=" + sheet.SheetNumber + " / " + sheet.Name);
                    // alignmentOut accumulates across passes, so only rows placed on this sheet
                    // are printed.
                    for (int ai = 0; ai < alignmentOut.Count; ai++)
                    {
                        FloorPlanRowAlignmentRow ar = alignmentOut[ai];
                        if (ar == null || !placedThisSheet.Contains(GalroLiaElementIdCompat.GetValue(ar.ViewId))) continue;
                        log.AppendLine();
                        log.AppendLine("ViewId=" + GalroLiaElementIdCompat.GetValue(ar.ViewId));
                        log.AppendLine("ViewName=" + ar.ViewName);
                        log.AppendLine("viewportWidthMm=" + ar.ViewportWidthMm.ToString("0.###"));
                        log.AppendLine("viewportHeightMm=" + ar.ViewportHeightMm.ToString("0.###"));
                        log.AppendLine("aligned=" + (ar.Aligned ? "yes" : "no"));
                    }
                }

                // A pass that placed nothing would repeat forever, so the loop stops.
                if (placedThisSheet.Count == 0)
                    break;
            }

            // The report compares the original ordered views with what was placed over all passes.
            AppendFloorPlanSheetingCompleteness(doc, ordered, placementsOut, alignmentOut, passIndex, floorPlanViewsConsidered, log);
        }

        private static bool IsInsideSafeRect(double centerX, double centerY, double width, double height, SheetRectFt safe)
        {
            if (safe == null) return false;
            // The tolerance is 1 mm in feet, which absorbs rounding after viewport moves.
            double tolFt = 1.0 / MmPerFoot;
            double left = centerX - width * 0.5;
            double right = centerX + width * 0.5;
            double bottom = centerY - height * 0.5;
            double top = centerY + height * 0.5;
            return left >= safe.MinX - tolFt && right <= safe.MaxX + tolFt
                && bottom >= safe.MinY - tolFt && top <= safe.MaxY + tolFt;
        }

        private static List<View> FloorPlanViewsForHorizontalRow(Document doc, IList<View> views)
        {
            if (views == null) return new List<View>();
            // Views without a level sort at elevation 0. Name and then id break ties, so the order
            // is stable for identical names.
            return views.Where(v => v != null && IsAllowedFloorPlanForCdGroundFloorSheet(v))
                .OrderBy(v => ViewplanElevationForSortOrder(doc, v))
                .ThenBy(v => v.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(v => GalroLiaElementIdCompat.GetValue(v.Id))
                .ToList();
        }

        /// <summary>
        /// Floor plan sheets take architectural floor plans only: no templates, and no site plans, which go on
        /// their own site sheet.
        /// </summary>
        private static bool IsAllowedFloorPlanForCdGroundFloorSheet(View v)
        {
            return v is ViewPlan && !v.IsTemplate && v.ViewType == ViewType.FloorPlan
                && !GalroLiaOneClickPreflight.IsSitePlanView(v);
        }

        private static double ViewplanElevationForSortOrder(Document doc, View v)
        {
            // Zero is the neutral sort key for missing input, views without a generating level,
            // and read failures.
            if (doc == null || v == null) return 0;

            try
            {
                ViewPlan vp = v as ViewPlan;
                if (vp == null || vp.GenLevel == null)
                    return 0;

                return vp.GenLevel.Elevation;
            }
            catch
            {
                return 0;
            }
        }
    }
}
