/*
 * Lays out elevation views on plugin sheets in grid pages and writes a diagnostic report on how
 * floor plans were sheeted. PlaceElevations2x2 orders the elevations and picks a sheet, either one
 * already holding a remaining view or a reused or newly numbered plugin sheet. It then places up
 * to four viewports at the usable centre through CreateElevationSlot, or reuses ones already on
 * that sheet, and measures them. TryElevationGridAttempt tries the 2x2, 1x2, 2x1 and 1x1 layouts
 * in that order. Viewports the chosen layout leaves out are deleted, the rest are moved to their
 * computed centres, and each move is recorded in the output lists and the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Shared
{
    public static partial class ArchitecturalSheetEngine
    {
        /// <summary>Diagnostic: every viewport on plugin floor plan sheets plus every registered plan.</summary>
        private static void AppendFloorPlanSheetingCompleteness(
            Document doc,
            List<View> allPlanViews,
            List<PlacedViewportInfo> placements,
            List<FloorPlanRowAlignmentRow> rowAlign,
            int pageIndex,
            int registeredPlanCount,
            StringBuilder log)
        {
            // With no log there is nothing to report into, so the sheet scan below is skipped
            // entirely.
            if (log == null)
                return;

            log.AppendLine();
            log.AppendLine("FLOOR PLAN SHEETING COMPLETENESS");
            log.AppendLine("--------------------------------");
            log.AppendLine("RegisteredFloorPlans=" + registeredPlanCount.ToString());
            log.AppendLine("PagesUsed=" + pageIndex.ToString());

            // Keyed by the numeric value of the viewport's view id; if the same view id turns up
            // again on a later matching sheet, the later viewport replaces the earlier entry.
            Dictionary<long, Viewport> viewIdToViewport = new Dictionary<long, Viewport>();
            IList<Element> sheetRaw = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).ToElements();
            int si;
            for (si = 0; si < sheetRaw.Count; si += 1)
            {
                ViewSheet sh = sheetRaw[si] as ViewSheet;
                if (sh == null || sh.IsTemplate)
                    continue;
                string shName = sh.Name ?? "";
                string shNum = sh.SheetNumber ?? "";
                // A sheet counts as a plugin floor plan sheet when its name starts with the floor
                // plan name prefix, ignoring case, or when its number matches one of the three
                // floor sheet-number prefixes passed here.
                bool pluginFlp = shName.StartsWith(SheetNameFloorPlans, StringComparison.OrdinalIgnoreCase) ||
                                 GalroLiaSheetGroupOrder.SheetNumberMatchesAnyPrefix(shNum, new string[]
                                 {
                                     SheetNumberPrefixFloor,
                                     LegacySheetNumberPrefixFloor,
                                     LegacyAiSheetNumberPrefixFloor
                                 });
                if (!pluginFlp)
                    continue;
                foreach (ElementId vpId in sh.GetAllViewports())
                {
                    Viewport vp = doc.GetElement(vpId) as Viewport;
                    if (vp == null)
                        continue;
                    viewIdToViewport[GalroLiaElementIdCompat.GetValue(vp.ViewId)] = vp;
                    double w;
                    double h;
                    XYZ c;
                    TryMeasureViewport(vp, out w, out h, out c);
                    Outline box = null;
                    // GetBoxOutline may throw for some viewports; the failure is swallowed and the
                    // BoxMin/BoxMax lines are simply left out for that viewport.
                    try
                    {
                        box = vp.GetBoxOutline();
                    }
                    catch
                    {
                    }

                    log.AppendLine();
                    log.AppendLine("ViewportId=" + GalroLiaElementIdCompat.GetValue(vp.Id).ToString());
                    log.AppendLine("ViewId=" + GalroLiaElementIdCompat.GetValue(vp.ViewId).ToString());
                    View vpView = doc.GetElement(vp.ViewId) as View;
                    log.AppendLine("ViewName=" + (vpView != null ? vpView.Name : ""));
                    log.AppendLine("SheetId=" + GalroLiaElementIdCompat.GetValue(sh.Id).ToString());
                    log.AppendLine("SheetNumber=" + shNum);
                    if (box != null)
                    {
                        log.AppendLine("BoxMin=" + box.MinimumPoint.X.ToString("0.####") + "," + box.MinimumPoint.Y.ToString("0.####"));
                        log.AppendLine("BoxMax=" + box.MaximumPoint.X.ToString("0.####") + "," + box.MaximumPoint.Y.ToString("0.####"));
                    }
                }
            }

            int placed = 0;
            int k;
            // Second pass: each plan is checked three ways by numeric id value: is it on a
            // matching sheet (the map above), does it have a placement record, and does it have a
            // row alignment entry. The first match in each list wins.
            for (k = 0; k < allPlanViews.Count; k += 1)
            {
                View plan = allPlanViews[k];
                if (plan == null)
                    continue;
                Viewport hit;
                bool found = viewIdToViewport.TryGetValue(GalroLiaElementIdCompat.GetValue(plan.Id), out hit);
                // The placed count comes from presence on a matching sheet, not from a placement
                // record, so the two can disagree for the same plan.
                if (found)
                    placed += 1;
                PlacedViewportInfo pinfo = null;
                if (placements != null)
                {
                    for (int p = 0; p < placements.Count; p += 1)
                    {
                        if (placements[p] != null && GalroLiaElementIdCompat.GetValue(placements[p].ViewId) == GalroLiaElementIdCompat.GetValue(plan.Id))
                        {
                            pinfo = placements[p];
                            break;
                        }
                    }
                }
                FloorPlanRowAlignmentRow rowInfo = null;
                if (rowAlign != null)
                {
                    for (int ra = 0; ra < rowAlign.Count; ra += 1)
                    {
                        if (rowAlign[ra] != null && GalroLiaElementIdCompat.GetValue(rowAlign[ra].ViewId) == GalroLiaElementIdCompat.GetValue(plan.Id))
                        {
                            rowInfo = rowAlign[ra];
                            break;
                        }
                    }
                }

                log.AppendLine();
                log.AppendLine("RegisteredViewId=" + GalroLiaElementIdCompat.GetValue(plan.Id).ToString());
                log.AppendLine("ViewName=" + plan.Name);
                log.AppendLine("FoundOnCdFpSheet=" + (found ? "yes" : "no"));
                if (pinfo != null)
                {
                    log.AppendLine("DestinationSheet=" + pinfo.SheetNumber + " / " + pinfo.SheetName);
                    log.AppendLine("ViewportId=" + GalroLiaElementIdCompat.GetValue(pinfo.ViewportId).ToString());
                    log.AppendLine("ActualWidthMm=" + pinfo.ViewportWidthMm.ToString("0.###"));
                    log.AppendLine("ActualHeightMm=" + pinfo.ViewportHeightMm.ToString("0.###"));
                    log.AppendLine("InsideSafeDrawingRect=" + (pinfo.CollisionCheckPassed ? "yes" : "no"));
                    // PlacementPassed only reflects that a placement record exists; it does not
                    // look at FoundOnCdFpSheet.
                    log.AppendLine("PlacementPassed=yes");
                }
                else
                {
                    log.AppendLine("DestinationSheet=(none)");
                    log.AppendLine("PlacementPassed=no");
                }

                log.AppendLine("TopAligned=" + ((rowInfo != null && rowInfo.Aligned) ? "yes" : "no"));
            }

            log.AppendLine();
            log.AppendLine("PlacedFloorPlans=" + placed.ToString());
            // "yes" needs at least registeredPlanCount plans found and a positive count, zero
            // registered gives "n/a", and anything else "no". For example, 3 registered with 2
            // found gives "no". The found count is taken over allPlanViews, which is a separate
            // input from registeredPlanCount.
            log.AppendLine("AllRegisteredFloorPlansPlaced=" + (placed >= registeredPlanCount && registeredPlanCount > 0 ? "yes" : (registeredPlanCount == 0 ? "n/a" : "no")));
            log.AppendLine("registeredFloorPlanCount=" + registeredPlanCount.ToString());
            log.AppendLine("placedFloorPlanCount=" + placed.ToString());
            // An empty or null rowAlign list reports "no"; "yes" needs at least one entry and
            // every entry aligned.
            log.AppendLine(
                "commonTopAppliedToAll=" +
                ((rowAlign != null && rowAlign.Count > 0 && rowAlign.All(a => a.Aligned)) ? "yes" : "no"));
        }

        /// <summary>Elevation views only. Uses always 2x2 per sheet (or what fits). Adds more sheets as needed.</summary>
        public static void PlaceElevations2x2(
            Document doc,
            FamilySymbol titleBlock,
            TitleBlockSelection tbSelection,
            IList<View> views,
            List<SheetInfo> sheetsOut,
            List<PlacedViewportInfo> placementsOut,
            List<ElevationGridRow> gridOut,
            List<string> skipLog,
            StringBuilder log,
            Action regenerate)
        {
            // Missing doc, title block or views leaves the document untouched. A null output list
            // is swapped for a local one so the code below can add to it freely, but the caller
            // never sees what goes into that local list.
            if (doc == null || titleBlock == null || views == null)
                return;
            if (sheetsOut == null)
                sheetsOut = new List<SheetInfo>();
            if (placementsOut == null)
                placementsOut = new List<PlacedViewportInfo>();
            if (gridOut == null)
                gridOut = new List<ElevationGridRow>();
            if (skipLog == null)
                skipLog = new List<string>();

            // Non-elevation views are dropped by the ordering step, so the audit's registered
            // count covers only elevations.
            List<View> remaining = OrderElevationViewsForPlacement(views);
            int registeredElevationCount = remaining.Count;
            int pageIndex = 0;
            List<string> elevationLayoutLogs = new List<string>();

            // Gaps are converted to feet so they can be compared directly with the usable
            // rectangle and with the measured viewport sizes.
            double horizGap = MmToFt(ElevationHorizontalGapPreferredMm);
            double preferredVertGap = MmToFt(ElevationVerticalGapPreferredMm);
            double minHorizGap = MmToFt(ElevationHorizontalGapMinMm);
            double minVertGap = MmToFt(ElevationVerticalGapMinMm);

            // Each pass fills one sheet page, then removes from remaining the views it placed, or
            // the one view it gave up on.
            while (remaining.Count > 0)
            {
                // A sheet whose name has the elevations prefix and already holds one of the
                // remaining views is preferred. Otherwise an empty plugin sheet is reused, or a
                // new one is numbered.
                ViewSheet sheet = FindReusableElevationSheet(doc, remaining, SheetNameElevations);
                SheetInfo sheetInfo;
                if (sheet == null)
                {
                    sheet = GetOrCreatePluginSheet(doc, titleBlock, tbSelection, SheetNameElevations, SheetNumberPrefixElev, sheetsOut, out sheetInfo);
                }
                else
                {
                    // A sheet found this way is recorded as reused, not created, and goes into
                    // sheetsOut only if that sheet id is not listed yet, because later pages can
                    // find the same sheet again.
                    sheetInfo = new SheetInfo
                    {
                        SheetId = sheet.Id,
                        SheetNumber = sheet.SheetNumber,
                        SheetName = sheet.Name,
                        TitleBlockType = tbSelection != null ? tbSelection.FamilyName + " : " + tbSelection.TypeName : "",
                        Created = false,
                        Reused = true
                    };
                    if (sheetsOut != null && !sheetsOut.Any(s => s != null && s.SheetId == sheet.Id))
                        sheetsOut.Add(sheetInfo);
                }

                // Sheet creation can yield null; pagination then stops and every view still
                // remaining is left unplaced.
                if (sheet == null)
                {
                    skipLog.Add("elevations=sheetCreateFailed");
                    break;
                }

                TitleBlockGeometry geo = new TitleBlockGeometry();
                // geo is filled as a side effect of detecting the usable area, and then written to
                // the log.
                SheetRectFt usable = ComputeUsableAreaDetected(doc, sheet, geo);
                AppendTitleBlockGeometry(log, geo);

                // At most the first four remaining views in placement order are tried on a page.
                int batch = Math.Min(4, remaining.Count);
                List<EElevationGridPending> pending = new List<EElevationGridPending>();
                for (int i = 0; i < batch; i += 1)
                {
                    View view = remaining[i];
                    ViewSheet alreadyOnSheet;
                    Viewport alreadyPlaced;
                    EElevationGridPending slot;
                    // A view already on this same sheet keeps its viewport, which is measured as
                    // it is. A view on any other sheet is logged and left out of this page's
                    // batch.
                    if (TryGetViewPlacement(doc, view.Id, out alreadyOnSheet, out alreadyPlaced))
                    {
                        double alreadyW;
                        double alreadyH;
                        XYZ alreadyCentre;
                        if (alreadyOnSheet == null || GalroLiaElementIdCompat.GetValue(alreadyOnSheet.Id) != GalroLiaElementIdCompat.GetValue(sheet.Id))
                        {
                            skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id).ToString() + " skipped=alreadyOnOtherSheet");
                        }
                        else if (!TryMeasureViewport(alreadyPlaced, out alreadyW, out alreadyH, out alreadyCentre))
                        {
                            skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id).ToString() + " skipped=existingMeasureFailed");
                        }
                        else
                        {
                            // The existing viewport id is carried along so the layout below moves
                            // that viewport instead of placing a duplicate.
                            pending.Add(new EElevationGridPending
                            {
                                ViewId = view.Id,
                                ViewportId = alreadyPlaced.Id,
                                ViewName = view.Name ?? "",
                                UnshrunkW = alreadyW,
                                ViewportHeight = alreadyH,
                                CentreX = alreadyCentre != null ? alreadyCentre.X : 0,
                                CentreY = alreadyCentre != null ? alreadyCentre.Y : 0
                            });
                        }
                    }
                    else if (CreateElevationSlot(
                        doc, sheet, usable,
                        view, regenerate, out slot,
                        skipLog))
                    {
                        pending.Add(slot);
                    }
                }

                // When no view in the batch could be prepared, only the first remaining view is
                // dropped, and the others are retried on the next pass.
                if (pending.Count == 0)
                {
                    remaining.RemoveAt(0);
                    continue;
                }

                // These arrays are overwritten by every TryElevationGridAttempt call, including
                // failed ones, so they hold a usable layout only when placed ends up true.
                EElevationGridPending[] cells = new EElevationGridPending[4];
                XYZ[] centres = new XYZ[4];
                int[] rows = { 0, 0, 1, 1 };
                int[] cols = { 0, 1, 0, 1 };
                string chosenLayout = "";
                bool placed = false;

                // Prefer 2x2; fall back to 1x2 / 2x1 / 1x1 when fewer views remain or 2x2 does not fit.
                if (pending.Count >= 4 && TryElevationGridAttempt(
                    pending, 4, usable, horizGap, preferredVertGap, minHorizGap, minVertGap,
                    "2x2", out cells, out centres, out rows, out cols, out chosenLayout))
                {
                    placed = true;
                }
                else if (pending.Count >= 2 && TryElevationGridAttempt(
                    pending, 2, usable, horizGap, preferredVertGap, minHorizGap, minVertGap,
                    "1x2_vertical", out cells, out centres, out rows, out cols, out chosenLayout))
                {
                    placed = true;
                }
                else if (pending.Count >= 2 && TryElevationGridAttempt(
                    pending, 2, usable, horizGap, preferredVertGap, minHorizGap, minVertGap,
                    "2x1_horizontal", out cells, out centres, out rows, out cols, out chosenLayout))
                {
                    placed = true;
                }
                else if (TryElevationGridAttempt(
                    pending, 1, usable, horizGap, preferredVertGap, minHorizGap, minVertGap,
                    "1x1", out cells, out centres, out rows, out cols, out chosenLayout))
                {
                    placed = true;
                }

                // Every pending viewport from this page is deleted, including ones reused from the
                // sheet. Only the first view, the one that failed the 1x1 fit, is dropped from
                // remaining.
                if (!placed)
                {
                    // Keep original scale - defer to next sheet rather than shrinking.
                    for (int i = 0; i < pending.Count; i += 1)
                    {
                        try
                        {
                            doc.Delete(pending[i].ViewportId);
                        }
                        catch
                        {
                        }
                    }

                    skipLog.Add("elevations=cannotFitSingle scalePreserved view=" + pending[0].ViewName);
                    remaining.RemoveAt(0);
                    continue;
                }

                // Viewports prepared but not used by the chosen layout are deleted, and their
                // views stay in remaining for a later page. For example, with 4 pending where 2x2
                // does not fit but 1x2_vertical does, the viewports of pending[2] and pending[3]
                // are removed.
                HashSet<long> placedViewportIds = new HashSet<long>();
                for (int ci = 0; ci < 4; ci += 1)
                {
                    if (cells[ci] != null)
                        placedViewportIds.Add(GalroLiaElementIdCompat.GetValue(cells[ci].ViewportId));
                }
                for (int i = 0; i < pending.Count; i += 1)
                {
                    if (!placedViewportIds.Contains(GalroLiaElementIdCompat.GetValue(pending[i].ViewportId)))
                    {
                        try
                        {
                            doc.Delete(pending[i].ViewportId);
                        }
                        catch
                        {
                        }
                    }
                }

                // Records which views landed on this page, so that the log section and the
                // remaining filter below cover only them.
                HashSet<long> viewIdsPlacedOnThisSheetPage = new HashSet<long>();
                pageIndex += 1;
                elevationLayoutLogs.Add(chosenLayout);
                for (int i = 0; i < 4; i += 1)
                {
                    if (cells[i] == null)
                        continue;
                    Viewport vp = doc.GetElement(cells[i].ViewportId) as Viewport;
                    if (vp == null)
                        continue;
                    try
                    {
                        // A failed move is swallowed; the measurement taken after regeneration
                        // then records where the viewport actually sits.
                        vp.SetBoxCenter(centres[i]);
                    }
                    catch
                    {
                    }

                    // Regenerating after each move lets the following measurement read the updated
                    // viewport geometry.
                    if (regenerate != null)
                    {
                        try
                        {
                            regenerate.Invoke();
                        }
                        catch
                        {
                        }
                    }

                    double finalW;
                    double finalH;
                    XYZ finalC;
                    // When measuring returns no centre, the recorded centre falls back to the
                    // computed grid centre.
                    TryMeasureViewport(vp, out finalW, out finalH, out finalC);
                    gridOut.Add(new ElevationGridRow
                    {
                        ViewId = cells[i].ViewId,
                        ViewName = cells[i].ViewName,
                        Row = rows[i],
                        Column = cols[i],
                        ViewportWidthMm = finalW * MmPerFoot,
                        ViewportHeightMm = finalH * MmPerFoot,
                        FinalCentreX = finalC != null ? finalC.X : centres[i].X,
                        FinalCentreY = finalC != null ? finalC.Y : centres[i].Y
                    });
                    viewIdsPlacedOnThisSheetPage.Add(GalroLiaElementIdCompat.GetValue(cells[i].ViewId));
                    if (sheetInfo != null)
                    {
                        sheetInfo.ViewsPlaced.Add(cells[i].ViewId);
                        // Refreshed from the sheet on every cell, so the count ends up as the
                        // sheet's full viewport total, including viewports not placed in this run.
                        sheetInfo.ViewportCount = sheet.GetAllViewports().Count;
                    }

                    // CollisionCheckPassed is set without a separate check; the layout was
                    // accepted only after its total width and height fitted the usable rectangle.
                    placementsOut.Add(new PlacedViewportInfo
                    {
                        ViewId = cells[i].ViewId,
                        ViewportId = vp.Id,
                        SheetId = sheet.Id,
                        SheetNumber = sheet.SheetNumber,
                        SheetName = sheet.Name,
                        ViewportWidthMm = finalW * MmPerFoot,
                        ViewportHeightMm = finalH * MmPerFoot,
                        CentreXFt = finalC != null ? finalC.X : centres[i].X,
                        CentreYFt = finalC != null ? finalC.Y : centres[i].Y,
                        CollisionCheckPassed = true
                    });
                }

                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("ELEVATION GRID");
                    log.AppendLine("--------------");
                    log.AppendLine("sheet=" + sheet.SheetNumber + " / " + sheet.Name);
                    log.AppendLine("selectedLayout=" + chosenLayout);
                    // gridOut accumulates rows across all pages, so only this page's views are
                    // printed here.
                    for (int ri = 0; ri < gridOut.Count; ri += 1)
                    {
                        ElevationGridRow erow = gridOut[ri];
                        if (erow == null || !viewIdsPlacedOnThisSheetPage.Contains(GalroLiaElementIdCompat.GetValue(erow.ViewId)))
                            continue;
                        log.AppendLine();
                        log.AppendLine("ViewId=" + GalroLiaElementIdCompat.GetValue(erow.ViewId).ToString());
                        log.AppendLine("ViewName=" + erow.ViewName);
                        log.AppendLine("row=" + erow.Row.ToString());
                        log.AppendLine("column=" + erow.Column.ToString());
                        log.AppendLine("viewportWidthMm=" + erow.ViewportWidthMm.ToString("0.###"));
                        log.AppendLine("viewportHeightMm=" + erow.ViewportHeightMm.ToString("0.###"));
                    }

                    log.AppendLine("compositionCentered=yes");
                }

                // Placed views are removed while the remaining views keep their order, so the next
                // page starts with the next unplaced view.
                remaining = remaining.Where(v => !viewIdsPlacedOnThisSheetPage.Contains(GalroLiaElementIdCompat.GetValue(v.Id))).ToList();
            }

            if (log != null)
            {
                // Counts grid rows over all pages. The skipped count is registered minus placed,
                // floored at zero.
                int placedElev = gridOut != null ? gridOut.Count : 0;
                log.AppendLine();
                log.AppendLine("ELEVATION PAGINATION AUDIT");
                log.AppendLine("--------------------------");
                log.AppendLine("registeredElevationCount=" + registeredElevationCount.ToString());
                log.AppendLine("placedElevationCount=" + placedElev.ToString());
                log.AppendLine("pagesUsed=" + pageIndex.ToString());
                log.AppendLine("selectedLayoutPerPage=" + string.Join(",", elevationLayoutLogs.ToArray()));
                // Both lines are fixed strings and are not counted from anything.
                log.AppendLine("sourceScalesChanged=0");
                log.AppendLine("sourceCropsChanged=0");
                log.AppendLine("skippedElevationCount=" + Math.Max(0, registeredElevationCount - placedElev).ToString());
                log.AppendLine("allRegisteredElevationsPlaced=" + ((placedElev >= registeredElevationCount && registeredElevationCount > 0) ? "yes" : (registeredElevationCount == 0 ? "n/a" : "no")));
            }
        }

        /// <summary>Measured elevation viewport waiting for its grid cell.</summary>
        private sealed class EElevationGridPending
        {
            /// <summary>
            /// Id of the elevation view shown by the viewport, used to record placement and to
            /// filter the remaining list.
            /// </summary>
            public ElementId ViewId;
            /// <summary>
            /// Id of the viewport on the sheet; it is the one that gets moved, or deleted when the
            /// layout does not use it.
            /// </summary>
            public ElementId ViewportId;
            public string ViewName;
            /// <summary>
            /// Width measured as placed, in sheet feet, used as is for column widths.
            /// </summary>
            public double UnshrunkW;
            /// <summary>
            /// Measured height in sheet feet, used for row heights.
            /// </summary>
            public double ViewportHeight;
            /// <summary>
            /// Centre at measurement time in sheet feet, or the usable centre when the measurement
            /// gave none.
            /// </summary>
            public double CentreX;
            public double CentreY;
        }

        /// <summary>
        /// The grid is fitted into the usable sheet rectangle, in feet. Unused cells come back
        /// null, with row and column set to -1.
        /// </summary>
        private static bool TryElevationGridAttempt(
            List<EElevationGridPending> pending,
            int count,
            SheetRectFt usable,
            double horizGap,
            double preferredVertGap,
            double minHorizGap,
            double minVertGap,
            string layoutLabel,
            out EElevationGridPending[] cells,
            out XYZ[] centres,
            out int[] rows,
            out int[] cols,
            out string chosenLayout)
        {
            // The out values are reset on every call, so a failed attempt still overwrites
            // whatever the caller held before.
            cells = new EElevationGridPending[4];
            centres = new XYZ[4];
            rows = new[] { 0, 0, 1, 1 };
            cols = new[] { 0, 1, 0, 1 };
            chosenLayout = layoutLabel;

            // Fails when there are fewer pending viewports than the layout needs, or no usable
            // rectangle.
            if (pending == null || pending.Count < count || usable == null)
                return false;

            // The first count pending viewports fill cells in order; cell i takes its grid
            // position from rows[i] and cols[i].
            for (int i = 0; i < count; i += 1)
                cells[i] = pending[i];

            if (string.Equals(layoutLabel, "2x2", StringComparison.Ordinal))
            {
                rows = new[] { 0, 0, 1, 1 };
                cols = new[] { 0, 1, 0, 1 };

                double c0w = cells[0].UnshrunkW, c0h = cells[0].ViewportHeight;
                double c1w = cells[1].UnshrunkW, c1h = cells[1].ViewportHeight;
                double c2w = cells[2].UnshrunkW, c2h = cells[2].ViewportHeight;
                double c3w = cells[3].UnshrunkW, c3h = cells[3].ViewportHeight;

                // Each row is as tall as its taller cell and each column as wide as its wider
                // cell. For example, widths 0.6/0.7 on top and 0.5/0.4 below give columns of 0.6
                // and 0.7; with a 0.03 gap the total width is 1.33.
                double row0H = Math.Max(c0h, c1h);
                double row1H = Math.Max(c2h, c3h);
                double col0W = Math.Max(c0w, c2w);
                double col1W = Math.Max(c1w, c3w);

                double horiz = horizGap;
                double vert = preferredVertGap;
                double totalW = col0W + horiz + col1W;
                double totalH = row0H + vert + row1H;

                // Preferred gaps are tried first. If either dimension overflows, both gaps drop to
                // their minimums together before the final check.
                if (totalW > usable.Width || totalH > usable.Height)
                {
                    horiz = minHorizGap;
                    vert = minVertGap;
                    totalW = col0W + horiz + col1W;
                    totalH = row0H + vert + row1H;
                }

                // The 1e-6 ft tolerance keeps rounding error from rejecting an exact fit.
                if (totalW > usable.Width + 1e-6 || totalH > usable.Height + 1e-6)
                    return false;

                // The block is centred in the usable area. Y runs upward, so startY is the block's
                // top edge and rows are stacked downward from it. In the example above, with MinX
                // 0 and width 2, startX is 0.335.
                double startX = usable.MinX + Math.Max(0, (usable.Width - totalW) * 0.5);
                double startY = usable.MaxY - Math.Max(0, (usable.Height - totalH) * 0.5);

                // Each viewport is centred within its own row and column cell, so a smaller view
                // sits in the middle of its cell. Continuing the example, cell 0 is at x 0.635 and
                // cell 1 at 0.335 + 0.6 + 0.03 + 0.35 = 1.315.
                centres[0] = new XYZ(startX + col0W * 0.5, startY - row0H * 0.5, 0);
                centres[1] = new XYZ(startX + col0W + horiz + col1W * 0.5, startY - row0H * 0.5, 0);
                centres[2] = new XYZ(startX + col0W * 0.5, startY - row0H - vert - row1H * 0.5, 0);
                centres[3] = new XYZ(startX + col0W + horiz + col1W * 0.5, startY - row0H - vert - row1H * 0.5, 0);

                return true;
            }

            if (string.Equals(layoutLabel, "1x2_vertical", StringComparison.Ordinal))
            {
                // Two views stacked in one column with pending[0] on top; the unused slots are
                // marked -1 and nulled.
                rows = new[] { 0, 1, -1, -1 };
                cols = new[] { 0, 0, -1, -1 };
                cells[2] = null;
                cells[3] = null;

                double c0w = cells[0].UnshrunkW, c0h = cells[0].ViewportHeight;
                double c1w = cells[1].UnshrunkW, c1h = cells[1].ViewportHeight;
                double colW = Math.Max(c0w, c1w);
                double vert = preferredVertGap;
                double totalW = colW;
                double totalH = c0h + vert + c1h;

                // Only the vertical gap applies here, so only it falls back to its minimum; the
                // column width is just the wider view.
                if (totalH > usable.Height)
                {
                    vert = minVertGap;
                    totalH = c0h + vert + c1h;
                }

                if (totalW > usable.Width + 1e-6 || totalH > usable.Height + 1e-6)
                    return false;

                double startX = usable.MinX + Math.Max(0, (usable.Width - totalW) * 0.5);
                double startY = usable.MaxY - Math.Max(0, (usable.Height - totalH) * 0.5);

                centres[0] = new XYZ(startX + colW * 0.5, startY - c0h * 0.5, 0);
                centres[1] = new XYZ(startX + colW * 0.5, startY - c0h - vert - c1h * 0.5, 0);

                return true;
            }

            if (string.Equals(layoutLabel, "2x1_horizontal", StringComparison.Ordinal))
            {
                // Two views side by side in one row with pending[0] on the left; the unused slots
                // are marked -1 and nulled.
                rows = new[] { 0, 0, -1, -1 };
                cols = new[] { 0, 1, -1, -1 };
                cells[2] = null;
                cells[3] = null;

                double c0w = cells[0].UnshrunkW, c0h = cells[0].ViewportHeight;
                double c1w = cells[1].UnshrunkW, c1h = cells[1].ViewportHeight;
                double rowH = Math.Max(c0h, c1h);
                double horiz = horizGap;
                double totalW = c0w + horiz + c1w;
                double totalH = rowH;

                // Only the horizontal gap can shrink; the row height is just the taller view.
                if (totalW > usable.Width)
                {
                    horiz = minHorizGap;
                    totalW = c0w + horiz + c1w;
                }

                if (totalW > usable.Width + 1e-6 || totalH > usable.Height + 1e-6)
                    return false;

                double startX = usable.MinX + Math.Max(0, (usable.Width - totalW) * 0.5);
                double startY = usable.MaxY - Math.Max(0, (usable.Height - totalH) * 0.5);

                centres[0] = new XYZ(startX + c0w * 0.5, startY - rowH * 0.5, 0);
                centres[1] = new XYZ(startX + c0w + horiz + c1w * 0.5, startY - rowH * 0.5, 0);

                return true;
            }

            if (string.Equals(layoutLabel, "1x1", StringComparison.Ordinal))
            {
                // A single view with no gaps, centred on the usable rectangle if it fits at its
                // measured size.
                rows = new[] { 0, -1, -1, -1 };
                cols = new[] { 0, -1, -1, -1 };
                cells[1] = null;
                cells[2] = null;
                cells[3] = null;

                double c0w = cells[0].UnshrunkW, c0h = cells[0].ViewportHeight;
                if (c0w > usable.Width + 1e-6 || c0h > usable.Height + 1e-6)
                    return false;

                centres[0] = usable.Centre;
                return true;
            }

            // An unknown layout label never fits.
            return false;
        }

        private static bool CreateElevationSlot(
            Document doc,
            ViewSheet sheet,
            SheetRectFt usable,
            View view,
            Action regenerate,
            out EElevationGridPending pending,
            List<string> skipLog)
        {
            // Stays null on every failure path.
            pending = null;
            Viewport placed;
            string placeError;
            // The view is first dropped at the usable centre only so its size can be measured; the
            // grid layout sets its final position later.
            if (!TryPlaceViewAtCentre(doc, sheet, view, usable.Centre, out placed, out placeError))
            {
                if (skipLog != null)
                    skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id).ToString() + " skipped=" + (placeError ?? "placeFailed"));
                return false;
            }

            // Regenerating before measuring lets the new viewport's extents reflect the placed
            // view.
            if (regenerate != null)
            {
                try
                {
                    regenerate.Invoke();
                }
                catch
                {
                }
            }

            double w;
            double h;
            XYZ centre;
            // A viewport that cannot be measured is deleted again, so no unmeasured viewport is
            // left on the sheet, and the skip is logged.
            if (!TryMeasureViewport(placed, out w, out h, out centre))
            {
                try
                {
                    doc.Delete(placed.Id);
                }
                catch
                {
                }

                if (skipLog != null)
                    skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id).ToString() + " skipped=measureFailed");
                return false;
            }

            // The centre falls back to the usable centre when the measurement returned none.
            pending = new EElevationGridPending
            {
                ViewId = view.Id,
                ViewportId = placed.Id,
                ViewName = view.Name ?? "",
                UnshrunkW = w,
                ViewportHeight = h,
                CentreX = centre != null ? centre.X : usable.Centre.X,
                CentreY = centre != null ? centre.Y : usable.Centre.Y
            };
            return true;
        }

        private static List<View> OrderElevationViewsForPlacement(IList<View> views)
        {
            // The position is the index of the first entry the uppercased name starts with: CD
            // north, east, south and west, then AI in the same order. For example, "cd east
            // elevation - level 1" gets 1. Names matching no entry get 100 and sort last; OrderBy
            // is stable, so ties keep their input order.
            string[] elevationOrder =
            {
                "CD NORTH ELEVATION", "CD EAST ELEVATION", "CD SOUTH ELEVATION", "CD WEST ELEVATION",
                "AI NORTH ELEVATION", "AI EAST ELEVATION", "AI SOUTH ELEVATION", "AI WEST ELEVATION"
            };
            // Null views and non-elevation views are dropped here.
            return views.Where(v => v != null && v.ViewType == ViewType.Elevation)
                .OrderBy(v =>
                {
                    string n = (v.Name ?? "").ToUpperInvariant();
                    for (int i = 0; i < elevationOrder.Length; i += 1)
                    {
                        if (n.StartsWith(elevationOrder[i]))
                            return i;
                    }

                    return 100;
                })
                .ToList();
        }

        public static ViewSheet GetOrCreatePluginSheet(
            Document doc,
            FamilySymbol titleBlock,
            TitleBlockSelection tbSelection,
            string sheetNamePrefix,
            string sheetNumberPrefix,
            List<SheetInfo> sheetsOut,
            out SheetInfo info)
        {
            // Stays null when creation fails.
            info = null;
            // An empty plugin sheet with this name prefix, not yet handed out in this run, is reused
            // before a new one is numbered.
            ViewSheet existing = FindPluginOwnedSheetsByNamePrefix(doc, sheetNamePrefix)
                .FirstOrDefault(s => s != null && s.GetAllViewports().Count == 0
                    && (sheetsOut == null || !sheetsOut.Any(o => o != null && o.SheetId == s.Id)));
            if (existing != null)
            {
                info = new SheetInfo
                {
                    SheetId = existing.Id,
                    SheetNumber = existing.SheetNumber,
                    SheetName = existing.Name,
                    TitleBlockType = tbSelection != null ? tbSelection.FamilyName + " : " + tbSelection.TypeName : "",
                    Created = false,
                    Reused = true
                };
                if (sheetsOut != null)
                    sheetsOut.Add(info);
                return existing;
            }

            // The new index is one above the highest existing "prefix NN" index. For example, a
            // highest of 3 gives the name prefix + " 04" and the number prefix + "04". Indices of
            // 100 and above print with three digits.
            int nextIndex = GetHighestPluginSheetIndex(doc, sheetNamePrefix) + 1;
            string sheetName = sheetNamePrefix + " " + nextIndex.ToString("00");
            string sheetNumber = sheetNumberPrefix + nextIndex.ToString("00");
            // The new sheet is added to sheetsOut only when creation succeeded and produced info.
            ViewSheet created = CreateSheet(doc, titleBlock, sheetNumber, sheetName, out info);
            if (created != null && sheetsOut != null && info != null)
                sheetsOut.Add(info);
            return created;
        }

        /// <summary>
        /// The highest two-digit index among the plugin's sheets named "prefix NN"; 0 when there are none.
        /// </summary>
        private static int GetHighestPluginSheetIndex(Document doc, string sheetNamePrefix)
        {
            // Stays 0 when no plugin sheet has a numeric suffix.
            int highest = 0;
            foreach (ViewSheet s in FindPluginOwnedSheetsByNamePrefix(doc, sheetNamePrefix))
            {
                // The text after the prefix is trimmed and parsed. A name like "prefix 07" yields
                // 7, and any suffix that is not a number is ignored.
                string rest = (s.Name ?? "").Substring(sheetNamePrefix.Length).Trim();
                int index;
                if (int.TryParse(rest, out index) && index > highest) highest = index;
            }
            return highest;
        }

        private static ViewSheet FindReusableElevationSheet(Document doc, IList<View> elevationViews, string sheetNamePrefix)
        {
            // With no document, no views or an empty prefix, no sheet is offered and the caller
            // falls back to getting or creating one.
            if (doc == null || elevationViews == null || string.IsNullOrEmpty(sheetNamePrefix))
                return null;

            // The first view in placement order that is already on a sheet whose name starts with
            // the prefix, ignoring case, decides the sheet. Views placed elsewhere or not placed
            // at all are passed over.
            for (int vi = 0; vi < elevationViews.Count; vi += 1)
            {
                View view = elevationViews[vi];
                if (view == null)
                    continue;
                Viewport existing;
                ViewSheet ownerSheet;
                if (!TryGetViewPlacement(doc, view.Id, out ownerSheet, out existing))
                    continue;
                if (ownerSheet == null || ownerSheet.Name == null)
                    continue;
                if (ownerSheet.Name.StartsWith(sheetNamePrefix, StringComparison.OrdinalIgnoreCase))
                    return ownerSheet;
            }

            return null;
        }
    }
}
