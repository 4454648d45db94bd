/*
 * Lays out window legend section views on sheets as a grid of framed cells. Each cell has a header
 * with the code, quantity and family/type, a graphic zone holding a scaled viewport, and a
 * four-row data table. Items come from the caller or from discovery of legend views keyed by
 * normalised type mark. They are then sorted and placed either on new sheets built from a title
 * block, or into cells already assigned on shared pages. Every created text note is recorded with
 * its target rectangle so one batch pass can centre them all. Work runs inside a transaction group
 * that rolls back on an uncaught exception.
 */
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RevitAIPlugin.Commands
{
    /// <summary>Composes compact window presentation sheets from window legend views.</summary>
    public static class WindowPresentationSheetEngine
    {
        /// <summary>
        /// Revit stores lengths in feet, so every millimetre figure in settings and logs is divided
        /// or multiplied by this factor. For example, a 170 mm cell is 170 / 304.8 ≈ 0.5577 ft on
        /// the sheet.
        /// </summary>
        private const double MmPerFoot = 304.8;

        /// <summary>
        /// Accepts only a W followed by digits, case-insensitively, after trimming. "w7" and "W012"
        /// match; "W7A" and "WX3" do not. Both the numeric sort key and the two-digit display
        /// format depend on this test.
        /// </summary>
        private static readonly Regex WindowCodePattern =
            new Regex(@"^W\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Entry point that picks a title block on its own and then composes with the fixed CD
        /// prefixes. It always deletes earlier plugin sheets first. If no title block type exists,
        /// the returned result has a failure reason but no log path or durations, because
        /// composition never starts.
        /// </summary>
        public static WindowPresentationRunResult CreatePresentationSheets(
            Document doc,
            View activeView,
            List<WindowPresentationItem> items,
            StringBuilder log)
        {
            var result = new WindowPresentationRunResult();
            // The resolver tries, in order, the title block already used on a plugin sheet, then
            // the one on the active sheet, then an A1-like type, then any title block type. It
            // fails only when the document has no title block types at all.
            if (!TryResolveA1TitleBlock(doc, activeView, out FamilySymbol a1TitleBlock, out string tbFailure, result))
            {
                // A null log is replaced by a local builder so the failure line has somewhere to
                // go.
                if (log == null)
                    log = new StringBuilder();
                log.AppendLine("Title block resolution failed: " + tbFailure);
                result.FailureReason = tbFailure;
                result.SummaryPassed = false;
                return result;
            }

            return ComposePresentationSheets(
                doc,
                a1TitleBlock,
                items,
                "CD WINDOW PRESENTATION",
                "CD-50-WN-",
                log,
                deletePriorPluginSheets: true);
        }

        /// <summary>
        /// Composes compact window presentation sheets on the given title block.
        /// </summary>
        public static WindowPresentationRunResult ComposePresentationSheets(
            Document doc,
            FamilySymbol titleBlock,
            List<WindowPresentationItem> items,
            string sheetNamePrefix,
            string sheetNumberPrefix,
            StringBuilder log,
            bool deletePriorPluginSheets)
        {
            // This one settings instance is passed into placement and is changed there: CellGapMm
            // is overwritten per sheet with the planner's gutter. Later batches therefore see the
            // gap chosen for the most recent sheet until it is set again.
            var settings = new WindowPresentationSettings();
            // GetLogPath also creates the temp folder, so that folder exists even when the run
            // stops at the first guard below.
            var result = new WindowPresentationRunResult {LogPath = GetLogPath()};
            if (log == null)
                log = new StringBuilder();

            // The total timer starts before any validation so that early exits also report an
            // elapsed time. Each early return writes only the performance summary, not the compose
            // summary.
            Stopwatch totalStopwatch = Stopwatch.StartNew();

            log.AppendLine("Window Presentation Sheet Engine — Compose");
            log.AppendLine("Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            log.AppendLine("sheetNamePrefix=" + sheetNamePrefix);
            log.AppendLine("sheetNumberPrefix=" + sheetNumberPrefix);
            log.AppendLine();

            if (doc == null)
            {
                result.FailureReason = "Document is null.";
                result.SummaryPassed = false;
                totalStopwatch.Stop();
                result.TotalDurationMs = totalStopwatch.ElapsedMilliseconds;
                WritePerformanceSummary(log, result);
                return result;
            }

            if (titleBlock == null)
            {
                result.FailureReason = "TitleBlock is null.";
                result.SummaryPassed = false;
                totalStopwatch.Stop();
                result.TotalDurationMs = totalStopwatch.ElapsedMilliseconds;
                WritePerformanceSummary(log, result);
                return result;
            }

            // Empty prefixes fall back to the CD defaults. This keeps sheet numbers and names
            // non-empty and keeps the later prefix-based deletion from matching every sheet.
            if (string.IsNullOrEmpty(sheetNamePrefix))
                sheetNamePrefix = "CD WINDOW PRESENTATION";

            if (string.IsNullOrEmpty(sheetNumberPrefix))
                sheetNumberPrefix = "CD-50-WN-";

            result.TitleBlockFamilyName = titleBlock.Family != null ? titleBlock.Family.Name : "";
            result.TitleBlockTypeName = titleBlock.Name ?? "";

            // An empty or null item list is not an error by itself. Items are discovered from the
            // document's window legend views, and the run fails only if discovery also finds
            // nothing.
            if (items == null || items.Count == 0)
                items = DiscoverPresentationItems(doc, log);

            if (items == null || items.Count == 0)
            {
                result.FailureReason = "No window presentation items.";
                result.SummaryPassed = false;
                totalStopwatch.Stop();
                result.TotalDurationMs = totalStopwatch.ElapsedMilliseconds;
                WritePerformanceSummary(log, result);
                return result;
            }

            // Metadata resolution only fills fields that are still empty or non-positive. Values a
            // caller supplied for family, type or size survive, and already-discovered items are
            // cheap to revisit.
            for (int r = 0; r < items.Count; r++)
                ResolveItemMetadata(doc, items[r]);

            LogWindowPresentationData(doc, items, log);

            // This transaction is committed before the transaction group starts. Dimension
            // visibility changes on both view name families therefore stay in the model even if
            // the composition below is rolled back.
            using (Transaction txDim = new Transaction(doc, "Ensure Dimensions visible on window legend views"))
            {
                txDim.Start();
                GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(doc, "CD WINDOW - ", log);
                GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(doc, "AI_WINDOW_LEGEND_", log);
                txDim.Commit();
            }

            // Every input item is reported in the result, including those SortForSheetPlacement
            // rejects for a missing or non-section source view. The rejected ones carry their
            // failure reason.
            result.Items.AddRange(items);
            // Filters out items without a usable source section view, counting each as failed, and
            // orders the rest by numeric window code. The count here is what the compose summary
            // reports as expected.
            List<WindowPresentationItem> placeable = SortForSheetPlacement(doc, items, result, log);
            int expectedPlaceable = placeable.Count;

            log.AppendLine("placeableItemCount=" + expectedPlaceable);
            log.AppendLine();

            if (expectedPlaceable == 0)
            {
                result.FailureReason = "No placeable window source views.";
                result.SummaryPassed = false;
                totalStopwatch.Stop();
                result.TotalDurationMs = totalStopwatch.ElapsedMilliseconds;
                WritePerformanceSummary(log, result);
                return result;
            }

            // Text entries are collected across all sheets and centred in a single later
            // transaction. Notes are only measured after one regeneration instead of after every
            // creation.
            var textEntries = new List<WindowTextPlacement>();
            Stopwatch viewportStopwatch = new Stopwatch();
            Stopwatch textStopwatch = new Stopwatch();

            // Grouping lets the whole composition be rolled back as one unit. After Assimilate it
            // appears as a single undo step.
            using (TransactionGroup group = new TransactionGroup(doc, "Compose Window Presentation Sheets"))
            {
                group.Start();
                try
                {
                    // The text, viewport and fill types must exist before placement, because
                    // placement only looks them up by name. A missing text type falls back to the
                    // document default type.
                    using (Transaction txTypes = new Transaction(doc, "Prepare window presentation types"))
                    {
                        txTypes.Start();
                        EnsurePresentationTextTypes(doc);
                        EnsureNoTitleViewportType(doc);
                        EnsureHiddenFillType(doc);
                        txTypes.Commit();
                    }

                    // Clears sheets matched by the built-in plugin rule, by the caller's prefix
                    // pair, and by the two fixed prefix pairs. With old sheets gone, new numbers
                    // usually start at 01 without the -2, -3 suffixes that GetUniqueSheetNumber
                    // would otherwise add.
                    if (deletePriorPluginSheets)
                    {
                        using (Transaction txDel = new Transaction(doc, "Delete prior window presentation sheets"))
                        {
                            txDel.Start();
                            DeleteExistingPresentationSheets(doc);
                            DeleteExistingPresentationSheetsByPrefix(doc, sheetNumberPrefix, sheetNamePrefix);
                            DeleteExistingPresentationSheetsByPrefix(doc, "CD-50-WN-", "CD WINDOW PRESENTATION");
                            DeleteExistingPresentationSheetsByPrefix(doc, "AI-W-", "AI Window Presentation");
                            txDel.Commit();
                        }
                    }

                    GalroLiaTitleBlockLayoutProfile tbProfile = null;
                    using (Transaction txAnalyze = new Transaction(doc, "Analyze title block for window sheets"))
                    {
                        txAnalyze.Start();
                        // A title block symbol has to be active before a sheet can be built on it.
                        // Regenerating after activation makes the symbol usable within the same
                        // transaction.
                        if (!titleBlock.IsActive)
                        {
                            titleBlock.Activate();
                            doc.Regenerate();
                        }
                        // A throwaway sheet is created only so the analyzer can measure a real
                        // title block instance. It is deleted before commit, so no probe sheet
                        // remains and only the layout profile is kept.
                        ViewSheet probe = ViewSheet.Create(doc, titleBlock.Id);
                        tbProfile = GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, probe, log);
                        doc.Delete(probe.Id);
                        txAnalyze.Commit();
                    }

                    // This timer covers sheet creation, drawing and viewport work together.
                    // Viewport time is measured separately inside placement and subtracted, so the
                    // sheet structure figure is what remains, clamped at zero.
                    Stopwatch layoutStopwatch = Stopwatch.StartNew();
                    PlaceAllPresentationSheets(
                        doc,
                        titleBlock,
                        placeable,
                        settings,
                        result,
                        log,
                        textEntries,
                        viewportStopwatch,
                        sheetNamePrefix,
                        sheetNumberPrefix,
                        tbProfile);
                    layoutStopwatch.Stop();

                    result.ViewportDurationMs = viewportStopwatch.ElapsedMilliseconds;
                    result.SheetStructureDurationMs =
                        Math.Max(0, layoutStopwatch.ElapsedMilliseconds - viewportStopwatch.ElapsedMilliseconds);

                    // Centring runs after all sheets and oversize sheets exist, so one
                    // regeneration measures every recorded note at once.
                    using (Transaction txText = new Transaction(doc, "Batch centre window presentation text"))
                    {
                        txText.Start();
                        textStopwatch.Start();
                        BatchCentreStandardTextNotes(doc, textEntries, result, log, settings);
                        textStopwatch.Stop();
                        result.TextDurationMs = textStopwatch.ElapsedMilliseconds;
                        txText.Commit();
                    }

                    // SummaryPassed needs only one placed view; individual item failures do not
                    // clear it. PerformancePassed is set true whenever the group finishes without
                    // an exception.
                    group.Assimilate();
                    result.SummaryPassed = result.PlacedViewCount > 0;
                    result.PerformancePassed = true;
                }
                catch (Exception ex)
                {
                    // Rolling back the group undoes every transaction committed inside it,
                    // including the deletion of earlier sheets. The document returns to its state
                    // from just after the dimension visibility commit.
                    if (group.GetStatus() == TransactionStatus.Started)
                        group.RollBack();

                    result.FailureReason = ex.Message;
                    result.SummaryPassed = false;
                    result.PerformancePassed = false;
                    result.PerformanceFailureReason = ex.Message;
                    log.AppendLine("FATAL=" + ex);
                }
            }

            totalStopwatch.Stop();
            result.TotalDurationMs = totalStopwatch.ElapsedMilliseconds;

            WritePerformanceSummary(log, result);
            AppendComposeSummary(log, result, expectedPlaceable);

            return result;
        }

        /// <summary>
        /// Places windows into cells another composer has already assigned on existing pages. No
        /// sheets are created, deleted or reflowed here. Cell sizes are capped at 170 × 132 mm with
        /// an 8 mm gap, and the minimums equal the preferred sizes. Windows that fit no allowed
        /// scale are failed rather than given their own sheet.
        /// </summary>
        public static WindowPresentationRunResult PlaceIntoSharedOpenings(
            Document doc,
            List<WindowPresentationItem> items,
            List<GalroLiaOpeningsComposer.PresentationSheetContext> pages,
            StringBuilder log)
        {
            var settings = new WindowPresentationSettings
            {
                PreferredCellWidthMm = 170d,
                PreferredCellHeightMm = 132d,
                MinimumCellWidthMm = 170d,
                MinimumCellHeightMm = 132d,
                CellGapMm = 8d
            };
            var result = new WindowPresentationRunResult();
            if (log == null)
                log = new StringBuilder();
            result.LogPath = GetLogPath();

            // This early exit writes no performance summary and returns no item list.
            if (doc == null || items == null || pages == null)
            {
                result.SummaryPassed = false;
                result.FailureReason = "Shared openings context null.";
                return result;
            }

            // cell.ItemIndex is looked up in this sorted and filtered list, not in items as passed
            // in. An index counts positions after items with a missing or non-section source view
            // have been dropped and the rest ordered by code.
            List<WindowPresentationItem> placeable = SortForSheetPlacement(doc, items, result, log);
            result.Items.AddRange(items);
            var textEntries = new List<WindowTextPlacement>();
            Stopwatch viewportStopwatch = new Stopwatch();

            using (TransactionGroup group = new TransactionGroup(doc, "Place Window Panels On Shared Openings"))
            {
                group.Start();
                try
                {
                    using (Transaction txTypes = new Transaction(doc, "Prepare window types for shared openings"))
                    {
                        txTypes.Start();
                        EnsurePresentationTextTypes(doc);
                        EnsureNoTitleViewportType(doc);
                        EnsureHiddenFillType(doc);
                        txTypes.Commit();
                    }

                    // The no-title viewport type is looked up once after Ensure and reused for
                    // every cell. Each viewport still first tries the shared assignment helper
                    // inside ApplyNoTitleViewportType.
                    ElementId noTitleTypeId = FindNoTitleViewportTypeId(doc);
                    var oversized = new List<WindowPresentationItem>();

                    using (Transaction txPlace = new Transaction(doc, "Place window panels into shared cells"))
                    {
                        txPlace.Start();
                        for (int p = 0; p < pages.Count; p++)
                        {
                            GalroLiaOpeningsComposer.PresentationSheetContext page = pages[p];
                            if (page == null || page.Sheet == null)
                                continue;

                            // Copies the page's safe rectangle into this engine's own rectangle
                            // type so the shared cell geometry helpers can use it.
                            var safeRect = new WindowSheetRectFt
                            {
                                MinX = page.SafeRectFt.MinX,
                                MaxX = page.SafeRectFt.MaxX,
                                MinY = page.SafeRectFt.MinY,
                                MaxY = page.SafeRectFt.MaxY
                            };
                            // Column and row counts are overwritten per page, so the result
                            // reports the values of the last non-null page. SheetCount is the
                            // number of pages supplied, null entries included.
                            result.ColumnCountPerSheet = page.Columns;
                            result.RowCountPerSheet = page.Rows;
                            result.SheetCount = Math.Max(result.SheetCount, pages.Count);

                            for (int c = 0; c < page.AssignedCells.Count; c++)
                            {
                                GalroLiaOpeningsComposer.PresentationCell cell = page.AssignedCells[c];
                                // Only cells tagged Window whose index is inside the placeable
                                // list are handled. Cells of other categories or with stale
                                // indices are skipped silently and are not counted as failed.
                                if (cell == null
                                    || !string.Equals(cell.Category, "Window", StringComparison.OrdinalIgnoreCase)
                                    || cell.ItemIndex < 0
                                    || cell.ItemIndex >= placeable.Count)
                                    continue;

                                WindowPresentationItem item = placeable[cell.ItemIndex];
                                // A panel smaller than the cap keeps its own size, while larger
                                // panels shrink to 170 × 132 mm. For example, a 200 × 120 mm panel
                                // becomes 170 × 120 mm.
                                double cellWidthMm = Math.Min(cell.PanelWidthMm, settings.PreferredCellWidthMm);
                                double cellHeightMm = Math.Min(cell.PanelHeightMm, settings.PreferredCellHeightMm);
                                // Position within the page comes from cell.CellIndex and the
                                // page's column count through ComputeCellRect. The grid top and
                                // left origin are computed here from the safe rectangle, not taken
                                // from the composer.
                                PlaceItemInCell(
                                    doc,
                                    page.Sheet,
                                    safeRect,
                                    page.Columns,
                                    page.Rows,
                                    cellWidthMm,
                                    cellHeightMm,
                                    noTitleTypeId,
                                    cell.CellIndex,
                                    item,
                                    settings,
                                    result,
                                    log,
                                    oversized,
                                    textEntries,
                                    viewportStopwatch);
                            }
                        }

                        // Windows that fit no allowed scale in their shared cell get no oversize
                        // sheet here, so they are recorded as failed.
                        foreach (WindowPresentationItem unplaced in oversized)
                        {
                            unplaced.FailureReason = "OversizedInSharedCell";
                            result.FailedCount++;
                            AppendItemLog(log, unplaced);
                        }
                        txPlace.Commit();
                    }

                    // Same single-pass centring as in Compose, limited to the notes created on
                    // these shared pages.
                    using (Transaction txText = new Transaction(doc, "Centre shared openings window text"))
                    {
                        txText.Start();
                        BatchCentreStandardTextNotes(doc, textEntries, result, log, settings);
                        txText.Commit();
                    }

                    group.Assimilate();
                    result.SummaryPassed = result.PlacedViewCount > 0;
                    result.PerformancePassed = true;
                }
                catch (Exception ex)
                {
                    if (group.GetStatus() == TransactionStatus.Started)
                        group.RollBack();

                    result.FailureReason = ex.Message;
                    result.SummaryPassed = false;
                    log.AppendLine("sharedWindowPlaceFATAL=" + ex);
                }
            }

            WritePerformanceSummary(log, result);
            return result;
        }

        /// <summary>
        /// Builds one item per normalised window code from the document's window legend section
        /// views, which are visited in name order. When several views give the same code, the
        /// preferred view wins. A view whose name matches the plugin or canonical naming beats one
        /// that does not. Next, a view recorded in the output registry beats one that is not.
        /// Finally, the lower element id wins. Quantities come from counting placed window
        /// instances by type mark.
        /// </summary>
        public static List<WindowPresentationItem> DiscoverPresentationItems(Document doc, StringBuilder log)
        {
            var items = new List<WindowPresentationItem>();
            if (doc == null)
                return items;

            List<ViewSection> legendViews = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSection))
                .Cast<ViewSection>()
                .Where(IsWindowLegendView)
                .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Registry records hold element ids. They are turned into numeric values here so they
            // can be compared with view ids in a plain hash set.
            var registeredIds = new HashSet<long>();
            List<GalroLiaOutputRegistry.OutputRecord> records = GalroLiaOutputRegistry.DiscoverByKind(doc, "WindowLegend");
            for (int i = 0; i < records.Count; i++)
            {
                if (records[i] != null)
                    registeredIds.Add(GalroLiaElementIdCompat.GetValue(records[i].ElementId));
            }

            Dictionary<string, int> quantities = CountWindowsByCode(doc);
            var byCode = new Dictionary<string, WindowPresentationItem>(StringComparer.OrdinalIgnoreCase);

            for (int v = 0; v < legendViews.Count; v++)
            {
                ViewSection view = legendViews[v];
                // The extracted code is cut at its first space and then normalised. For example,
                // "w3_2 alt" becomes "w3_2", then "W3". A space at index 0 does not trigger the
                // cut.
                string rawCode = GalroLiaLegendViewNames.ExtractWindowCode(view.Name);
                int space = rawCode.IndexOf(' ');
                if (space > 0)
                    rawCode = rawCode.Substring(0, space);

                string code = NormalizeCode(rawCode);
                if (string.IsNullOrWhiteSpace(code))
                    continue;

                // These are the two names a view can carry to count as canonical for this code.
                // For code W3 they are AI_WINDOW_LEGEND_W3 and CD WINDOW - W3.
                string pluginName = "AI_WINDOW_LEGEND_" + code;
                string canonicalName = "CD WINDOW - " + code;
                bool replace = false;

                // The first view seen for a code is always taken. Later views replace it only
                // under the preference rules below.
                if (!byCode.TryGetValue(code, out WindowPresentationItem existing))
                {
                    replace = true;
                }
                else
                {
                    bool viewIsCanonical =
                        string.Equals(view.Name, pluginName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(view.Name, canonicalName, StringComparison.OrdinalIgnoreCase);
                    bool existingIsCanonical =
                        string.Equals(existing.SourceViewName, pluginName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(existing.SourceViewName, canonicalName, StringComparison.OrdinalIgnoreCase);

                    // A canonically named view always displaces a non-canonical one, whatever
                    // their registration or ids.
                    if (viewIsCanonical && !existingIsCanonical)
                    {
                        replace = true;
                    }
                    else if (viewIsCanonical == existingIsCanonical)
                    {
                        long viewId = GalroLiaElementIdCompat.GetValue(view.Id);
                        long existingId = GalroLiaElementIdCompat.GetValue(existing.SourceViewId);
                        bool viewRegistered = registeredIds.Contains(viewId);
                        bool existingRegistered = registeredIds.Contains(existingId);

                        if (viewRegistered && !existingRegistered)
                            replace = true;
                        else if (viewRegistered == existingRegistered && viewId < existingId)
                            replace = true;
                    }
                }

                if (!replace)
                    continue;

                // The selected scale starts equal to the view's own scale. The fitting step may
                // later change both the item and the view.
                var item = new WindowPresentationItem
                {
                    Code = code,
                    SourceViewId = view.Id,
                    SourceViewName = view.Name,
                    OriginalScale = view.Scale,
                    SelectedScale = view.Scale
                };
                // A code with a legend view but no placed window instance still gets quantity 1,
                // so the header never shows Qty: 0.
                item.Quantity = quantities.TryGetValue(code, out int quantity) ? quantity : 1;
                ResolveItemMetadata(doc, item);
                byCode[code] = item;
            }

            // Dictionary order is not relied on, because SortForSheetPlacement fixes the final
            // order before any placement.
            items.AddRange(byCode.Values);

            if (log != null)
            {
                log.AppendLine("discoveredWindowLegendViews=" + legendViews.Count);
                log.AppendLine("distinctWindowLegendViews=" + items.Count);
                // Discovered items are logged here, and Compose logs the same data again after
                // resolving metadata.
                LogWindowPresentationData(doc, items, log);
            }

            return items;
        }

        /// <summary>
        /// View templates are excluded, so a template that happens to carry a legend-style name
        /// never becomes a source view.
        /// </summary>
        private static bool IsWindowLegendView(ViewSection view)
        {
            return view != null
                && !view.IsTemplate
                && view.Name != null
                && GalroLiaLegendViewNames.IsWindowLegendViewName(view.Name);
        }

        /// <summary>
        /// Copies a matching window's instance id, family name, type name and size into the item.
        /// Each field is filled only if it is still empty, and size is filled only if either
        /// dimension is not positive. A code with no matching instance leaves the item unchanged.
        /// </summary>
        private static void ResolveItemMetadata(Document doc, WindowPresentationItem item)
        {
            if (doc == null || item == null || string.IsNullOrWhiteSpace(item.Code))
                return;

            if (!TryFindWindowByCode(doc, item.Code, out FamilyInstance instance, out FamilySymbol symbol))
                return;

            if (instance != null)
                item.RepresentativeWindowId = instance.Id;

            if (symbol == null)
                return;

            if (string.IsNullOrEmpty(item.FamilyName))
                item.FamilyName = symbol.Family != null ? symbol.Family.Name : string.Empty;

            if (string.IsNullOrEmpty(item.TypeName))
                item.TypeName = symbol.Name ?? string.Empty;

            if (item.WidthMm <= 0d || item.HeightMm <= 0d)
            {
                if (TryGetSymbolSizeMm(symbol, out int widthMm, out int heightMm))
                {
                    item.WidthMm = widthMm;
                    item.HeightMm = heightMm;
                }
            }
        }

        /// <summary>
        /// Scans every window instance in the document on each call and returns the first whose
        /// type-level WINDOW_TYPE_ID value normalises to the same code. Both sides go through
        /// NormalizeCode, so "w4_2" on a type matches the code W4. Cost grows with the number of
        /// windows times the number of items.
        /// </summary>
        private static bool TryFindWindowByCode(Document doc, string code, out FamilyInstance instance, out FamilySymbol symbol)
        {
            instance = null;
            symbol = null;
            if (doc == null || string.IsNullOrWhiteSpace(code))
                return false;

            string normalized = NormalizeCode(code);
            IList<Element> windows = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Windows)
                .WhereElementIsNotElementType()
                .ToElements();

            for (int i = 0; i < windows.Count; i++)
            {
                FamilyInstance window = windows[i] as FamilyInstance;
                if (window == null || window.Symbol == null)
                    continue;

                FamilySymbol windowSymbol = window.Symbol;
                Parameter typeMark = windowSymbol.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID);
                string mark = typeMark != null ? typeMark.AsString() : null;
                if (!string.IsNullOrWhiteSpace(mark)
                    && string.Equals(NormalizeCode(mark), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    instance = window;
                    symbol = windowSymbol;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads width and height in feet from the window type and rounds each to whole
        /// millimetres. For example, 0.9 ft × 304.8 = 274.32, which gives 274. It fails if either
        /// value is missing or not positive, or if rounding leaves zero.
        /// </summary>
        private static bool TryGetSymbolSizeMm(FamilySymbol symbol, out int widthMm, out int heightMm)
        {
            widthMm = 0;
            heightMm = 0;
            if (symbol == null)
                return false;

            double? width = GetDoubleParameter(symbol, BuiltInParameter.FAMILY_WIDTH_PARAM, "Width");
            double? height = GetDoubleParameter(symbol, BuiltInParameter.FAMILY_HEIGHT_PARAM, "Height");
            if (!width.HasValue || !height.HasValue || width.Value <= 0d || height.Value <= 0d)
                return false;

            widthMm = (int)Math.Round(width.Value * MmPerFoot);
            heightMm = (int)Math.Round(height.Value * MmPerFoot);
            return widthMm > 0 && heightMm > 0;
        }

        /// <summary>
        /// Prefers the built-in parameter and falls back to a parameter looked up by name. Each
        /// candidate is accepted only if it stores a double and has a value, so a text parameter
        /// called Width is ignored.
        /// </summary>
        private static double? GetDoubleParameter(Element element, BuiltInParameter builtIn, string name)
        {
            if (element == null)
                return null;

            Parameter parameter = element.get_Parameter(builtIn);
            if (parameter != null && parameter.StorageType == StorageType.Double && parameter.HasValue)
                return parameter.AsDouble();

            parameter = element.LookupParameter(name);
            if (parameter != null && parameter.StorageType == StorageType.Double && parameter.HasValue)
                return parameter.AsDouble();

            return null;
        }

        /// <summary>
        /// Writes one block per item with code, representative id, family, type, size, scale and
        /// whether the source view shows the Dimensions category. The log is purely diagnostic and
        /// changes nothing.
        /// </summary>
        private static void LogWindowPresentationData(Document doc, List<WindowPresentationItem> items, StringBuilder log)
        {
            if (log == null || items == null)
                return;

            for (int i = 0; i < items.Count; i++)
            {
                WindowPresentationItem item = items[i];
                if (item == null)
                    continue;

                View sourceView = null;
                if (item.SourceViewId != null && item.SourceViewId != ElementId.InvalidElementId)
                    sourceView = doc.GetElement(item.SourceViewId) as View;

                bool dimensionsVisible = GalroLiaPresentationViewCategories.IsDimensionsVisible(doc, sourceView);
                string sizeText = item.WidthMm > 0d && item.HeightMm > 0d
                    ? (int)Math.Round(item.WidthMm) + " × " + (int)Math.Round(item.HeightMm) + " mm"
                    : "—";
                // Uses the selected scale when set, otherwise the view's original scale. The scale
                // shows as "—" when neither is positive.
                int scale = item.SelectedScale > 0 ? item.SelectedScale : item.OriginalScale;

                log.AppendLine("WINDOW PRESENTATION DATA");
                log.AppendLine("------------------------");
                log.AppendLine("code=" + (item.Code ?? string.Empty));
                log.AppendLine("representativeId=" + (item.RepresentativeWindowId != null
                    ? GalroLiaElementIdCompat.GetValue(item.RepresentativeWindowId).ToString()
                    : "0"));
                log.AppendLine("family=" + (item.FamilyName ?? string.Empty));
                log.AppendLine("type=" + (item.TypeName ?? string.Empty));
                log.AppendLine("widthMm=" + (int)Math.Round(item.WidthMm));
                log.AppendLine("heightMm=" + (int)Math.Round(item.HeightMm));
                log.AppendLine("sizeText=" + sizeText);
                log.AppendLine("viewScale=" + (scale > 0 ? "1:" + scale : "—"));
                log.AppendLine("dimensionsCategoryVisible=" + (dimensionsVisible ? "yes" : "no"));
                log.AppendLine();
            }
        }

        /// <summary>
        /// Trims, removes one trailing underscore-and-digits suffix and upper-cases the result.
        /// "w12_3" gives "W12" and "W4_1_2" gives "W4_1", because only the last suffix is removed.
        /// The lazy group must keep at least one character, so "_5" stays "_5". Whitespace or null
        /// gives an empty string, which callers treat as no code.
        /// </summary>
        private static string NormalizeCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return "";

            Match match = Regex.Match(code.Trim(), @"^(.+?)(?:_\d+)?$");
            if (match.Success)
                return match.Groups[1].Value.Trim().ToUpperInvariant();

            return code.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Counts placed window instances per normalised type mark in a single pass. Instances
        /// whose type has no mark are skipped. The count covers the whole document, not one level
        /// or view.
        /// </summary>
        private static Dictionary<string, int> CountWindowsByCode(Document doc)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            IList<Element> windows = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Windows)
                .WhereElementIsNotElementType()
                .ToElements();

            for (int i = 0; i < windows.Count; i++)
            {
                FamilyInstance window = windows[i] as FamilyInstance;
                if (window == null)
                    continue;

                ElementType type = doc.GetElement(window.GetTypeId()) as ElementType;
                if (type == null)
                    continue;

                Parameter typeMark = type.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID);
                string mark = typeMark != null ? typeMark.AsString() : null;
                if (string.IsNullOrEmpty(mark))
                    continue;

                string code = NormalizeCode(mark);
                if (string.IsNullOrEmpty(code))
                    continue;

                if (!counts.ContainsKey(code))
                    counts[code] = 0;
                counts[code]++;
            }

            return counts;
        }

        /// <summary>
        /// Resets the fallback flag and rejects items whose source view id is missing or does not
        /// resolve to a section view, logging and counting each rejection. The rest are ordered by
        /// the numeric part of the code, then width, height and code text. For example, W10, W2,
        /// W01, D3 and an item with no code come out as W01, W2, W10, D3, then the no-code item.
        /// </summary>
        private static List<WindowPresentationItem> SortForSheetPlacement(
            Document doc,
            List<WindowPresentationItem> items,
            WindowPresentationRunResult result,
            StringBuilder log)
        {
            var placeable = new List<WindowPresentationItem>();
            foreach (WindowPresentationItem item in items)
            {
                // Cleared here so a flag set by an earlier run on the same item object cannot leak
                // into this run's log.
                item.UsedSymbolicFallback = false;
                if (item.SourceViewId == null || item.SourceViewId == ElementId.InvalidElementId)
                {
                    item.FailureReason = "SourceViewMissing";
                    item.PlacementPassed = false;
                    result.FailedCount++;
                    AppendItemLog(log, item);
                    continue;
                }

                ViewSection view = doc.GetElement(item.SourceViewId) as ViewSection;
                if (view == null)
                {
                    item.FailureReason = "SourceViewNotSection";
                    item.PlacementPassed = false;
                    result.FailedCount++;
                    AppendItemLog(log, item);
                    continue;
                }

                if (string.IsNullOrEmpty(item.SourceViewName))
                    item.SourceViewName = view.Name;

                placeable.Add(item);
            }

            return placeable
                .OrderBy(i => GetCodeSortKey(i.Code))
                .ThenBy(i => i.WidthMm)
                .ThenBy(i => i.HeightMm)
                .ThenBy(i => i.Code ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Codes matching W plus digits sort by their number, so W2 comes before W10. Non-matching
        /// codes sort after all of them, and empty codes sort last. A digit run too large for an
        /// int also sorts with the non-matching codes.
        /// </summary>
        private static int GetCodeSortKey(string code)
        {
            if (string.IsNullOrEmpty(code))
                return int.MaxValue;

            if (!WindowCodePattern.Match(code.Trim()).Success)
                return int.MaxValue - 1;

            if (int.TryParse(code.Trim().Substring(1), out int number))
                return number;

            return int.MaxValue - 1;
        }

        /// <summary>
        /// Pads the number of a W code to at least two digits and always writes an upper-case W.
        /// "w5" gives "W05" and "W123" stays "W123". Codes that do not match are returned untrimmed
        /// and unchanged.
        /// </summary>
        private static string FormatCode(string code)
        {
            if (string.IsNullOrEmpty(code))
                return string.Empty;

            string trimmed = code.Trim();
            if (!WindowCodePattern.Match(trimmed).Success)
                return code;

            if (int.TryParse(trimmed.Substring(1), out int number))
                return "W" + number.ToString("00");

            return code;
        }

        /// <summary>
        /// Joins family and type with a dash when both are present, uses whichever one exists
        /// otherwise, and gives "—" when both are blank.
        /// </summary>
        private static string BuildTypeText(WindowPresentationItem item)
        {
            string family = string.IsNullOrEmpty(item.FamilyName) ? string.Empty : item.FamilyName.Trim();
            string type = string.IsNullOrEmpty(item.TypeName) ? string.Empty : item.TypeName.Trim();

            if (!string.IsNullOrEmpty(family) && !string.IsNullOrEmpty(type))
                return family + " — " + type;
            if (!string.IsNullOrEmpty(type))
                return type;
            if (!string.IsNullOrEmpty(family))
                return family;
            return "—";
        }

        private static bool TryResolveA1TitleBlock(
            Document doc,
            View activeView,
            out FamilySymbol titleBlock,
            out string failure,
            WindowPresentationRunResult result)
        {
            titleBlock = null;
            failure = null;

            // Reusing the title block of an existing plugin sheet keeps a rerun on the same sheet
            // format. It is read before those sheets are deleted later in the run.
            ViewSheet existingSheet = GetPluginSheets(doc).FirstOrDefault();
            if (existingSheet != null)
            {
                FamilySymbol existingSymbol = GetTitleBlockSymbol(doc, existingSheet);
                if (existingSymbol != null)
                {
                    titleBlock = existingSymbol;
                    ApplyTitleBlockNames(result, titleBlock);
                    return true;
                }
            }

            ViewSheet activeSheet = activeView as ViewSheet;
            if (activeSheet != null)
            {
                FamilySymbol activeSymbol = GetTitleBlockSymbol(doc, activeSheet);
                if (activeSymbol != null)
                {
                    titleBlock = activeSymbol;
                    ApplyTitleBlockNames(result, titleBlock);
                    return true;
                }
            }

            List<FamilySymbol> symbols = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .Where(s => s != null)
                .ToList();

            if (symbols.Count == 0)
            {
                failure = "NoTitleBlockType";
                return false;
            }

            // Takes the first type in collector order whose family or type name passes the A1
            // test. If none passes, the first title block type found is used.
            FamilySymbol a1Symbol = symbols.FirstOrDefault(IsA1TitleBlock);
            titleBlock = a1Symbol ?? symbols[0];
            ApplyTitleBlockNames(result, titleBlock);
            return true;
        }

        /// <summary>
        /// Case-insensitive substring test on family name and type name joined by a space. A family
        /// named "Sheet A1" or a type named "Landscape 841" both qualify.
        /// </summary>
        private static bool IsA1TitleBlock(FamilySymbol symbol)
        {
            string familyName = symbol.Family != null ? symbol.Family.Name : string.Empty;
            string typeName = symbol.Name ?? string.Empty;
            string combined = familyName + " " + typeName;
            return combined.IndexOf("A1", StringComparison.OrdinalIgnoreCase) >= 0
                || combined.IndexOf("841", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void ApplyTitleBlockNames(WindowPresentationRunResult result, FamilySymbol symbol)
        {
            if (result == null || symbol == null)
                return;

            result.TitleBlockTypeName = symbol.Name;
            result.TitleBlockFamilyName = symbol.Family != null ? symbol.Family.Name : string.Empty;
        }

        /// <summary>
        /// Returns the type of the first title block instance owned by the sheet. It returns null
        /// when the sheet has no title block, so the resolver moves on to its next source.
        /// </summary>
        private static FamilySymbol GetTitleBlockSymbol(Document doc, ViewSheet sheet)
        {
            if (doc == null || sheet == null)
                return null;

            Element titleBlockInstance = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .FirstOrDefault();
            if (titleBlockInstance == null)
                return null;

            return doc.GetElement(titleBlockInstance.GetTypeId()) as FamilySymbol;
        }

        private static List<ViewSheet> GetPluginSheets(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(IsPluginSheet)
                .ToList();
        }

        /// <summary>
        /// A sheet counts as plugin-made only when both its number prefix and its name prefix
        /// belong to the same pair: CD-50-WN- with CD WINDOW PRESENTATION, or AI-W- with AI Window
        /// Presentation. A matching number alone is not enough.
        /// </summary>
        private static bool IsPluginSheet(ViewSheet sheet)
        {
            return sheet != null
                && !sheet.IsTemplate
                && sheet.SheetNumber != null
                && sheet.Name != null
                && ((sheet.SheetNumber.StartsWith("CD-50-WN-", StringComparison.OrdinalIgnoreCase)
                     && sheet.Name.StartsWith("CD WINDOW PRESENTATION", StringComparison.OrdinalIgnoreCase))
                    || (sheet.SheetNumber.StartsWith("AI-W-", StringComparison.OrdinalIgnoreCase)
                        && sheet.Name.StartsWith("AI Window Presentation", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Deletes one sheet at a time and ignores each failure, so a sheet that cannot be deleted
        /// does not stop the others.
        /// </summary>
        private static void DeleteExistingPresentationSheets(Document doc)
        {
            foreach (ViewSheet sheet in GetPluginSheets(doc))
            {
                try
                {
                    doc.Delete(sheet.Id);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Deletes all sheets matching one number and name prefix pair in a single call. If that
        /// call throws, the exception is swallowed for the whole batch. Sheets already removed by
        /// the previous deletion step are no longer in the collector.
        /// </summary>
        private static void DeleteExistingPresentationSheetsByPrefix(Document doc, string numberPrefix, string namePrefix)
        {
            if (doc == null || string.IsNullOrEmpty(numberPrefix) || string.IsNullOrEmpty(namePrefix))
                return;

            List<ElementId> ids = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => s != null
                    && !s.IsTemplate
                    && s.SheetNumber != null
                    && s.Name != null
                    && s.SheetNumber.StartsWith(numberPrefix, StringComparison.OrdinalIgnoreCase)
                    && s.Name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Id)
                .ToList();

            if (ids.Count > 0)
            {
                try
                {
                    doc.Delete(ids);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Splits the ordered items into batches of the planner's per-sheet capacity and builds one
        /// sheet per batch. Each sheet gets a heading and a cell per item. The contents are then
        /// audited against an inset safe box, and if they overflow they are rebuilt with fewer
        /// columns. Items whose window fits no allowed scale in their cell are collected and each
        /// placed afterwards on its own oversize sheet at 1:100.
        /// </summary>
        private static void PlaceAllPresentationSheets(
            Document doc,
            FamilySymbol titleBlock,
            List<WindowPresentationItem> items,
            WindowPresentationSettings settings,
            WindowPresentationRunResult result,
            StringBuilder log,
            List<WindowTextPlacement> textEntries,
            Stopwatch viewportStopwatch,
            string sheetNamePrefix,
            string sheetNumberPrefix,
            GalroLiaTitleBlockLayoutProfile tbProfile)
        {
            if (items == null || items.Count == 0)
                return;

            if (string.IsNullOrEmpty(sheetNamePrefix))
                sheetNamePrefix = "CD WINDOW PRESENTATION";

            if (string.IsNullOrEmpty(sheetNumberPrefix))
                sheetNumberPrefix = "CD-50-WN-";

            // Compose already activates the title block in its analysis step, so this is normally
            // skipped. It only guards against creating sheets on an inactive symbol.
            if (!titleBlock.IsActive)
            {
                using (Transaction txActivate = new Transaction(doc, "Activate title block"))
                {
                    txActivate.Start();
                    titleBlock.Activate();
                    txActivate.Commit();
                }
            }

            // Profiles the title block on a temporary sheet when none was supplied. The probe
            // sheet is deleted in the same transaction, as in Compose.
            if (tbProfile == null)
            {
                using (Transaction txProbe = new Transaction(doc, "Probe TB for window layout"))
                {
                    txProbe.Start();
                    ViewSheet probe = ViewSheet.Create(doc, titleBlock.Id);
                    tbProfile = GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, probe, log);
                    doc.Delete(probe.Id);
                    txProbe.Commit();
                }
            }

            double safeWidthMm = tbProfile.SafeWidthMm;
            double safeHeightMm = tbProfile.SafeHeightMm;
            // Capacity is clamped to at least one so the batching loop always makes progress, even
            // when the planner reports that nothing fits.
            int capacity = GalroLiaAdaptivePanelPlanner.MaxCapacity(safeWidthMm, safeHeightMm, "Window");
            if (capacity < 1)
                capacity = 1;

            result.ColumnCountPerSheet = 0;
            result.RowCountPerSheet = 0;

            var remaining = new List<WindowPresentationItem>(items);
            var oversized = new List<WindowPresentationItem>();
            int sheetIndex = 0;
            ElementId noTitleTypeId = FindNoTitleViewportTypeId(doc);

            // Each pass takes the next batch from the front of the list. For example, 11 items
            // with capacity 6 give a sheet of 6 and then a sheet of 5.
            while (remaining.Count > 0)
            {
                sheetIndex++;
                int take = Math.Min(remaining.Count, capacity);
                List<WindowPresentationItem> batch = remaining.Take(take).ToList();
                remaining = remaining.Skip(take).ToList();
                bool isLastBatch = remaining.Count == 0;

                // The planner is told to treat the layout as partial when this is the last batch
                // or the batch is smaller than capacity.
                GalroLiaAdaptivePanelPlanner.PanelPlan plan = GalroLiaAdaptivePanelPlanner.PlanForItemCount(
                    batch.Count, safeWidthMm, safeHeightMm, isLastBatch || batch.Count < capacity, "Window");
                // Cell sizes are capped at the preferred sizes and written back into the plan,
                // which is why ExpandedAbovePreferred is cleared. For example, a 210 mm planned
                // width becomes 170 mm with default settings.
                double cellWidthMm = Math.Min(plan.CellWidthMm, settings.PreferredCellWidthMm);
                double cellHeightMm = Math.Min(plan.CellHeightMm, settings.PreferredCellHeightMm);
                plan.CellWidthMm = cellWidthMm;
                plan.CellHeightMm = cellHeightMm;
                plan.ExpandedAbovePreferred = false;
                result.ColumnCountPerSheet = plan.Columns;
                result.RowCountPerSheet = plan.Rows;

                using (Transaction txSheet = new Transaction(doc, "Create window presentation sheet " + sheetIndex))
                {
                    txSheet.Start();
                    try
                    {
                        ViewSheet sheet = ViewSheet.Create(doc, titleBlock.Id);
                        // Numbers are the prefix plus a two-digit index, such as CD-50-WN-03. If
                        // that number is already taken it becomes CD-50-WN-03-2, and so on.
                        sheet.SheetNumber = GetUniqueSheetNumber(doc, sheetNumberPrefix + sheetIndex.ToString("00"));
                        sheet.Name = sheetNamePrefix + " " + sheetIndex.ToString("00");
                        result.SheetCount++;

                        // The safe drawing rectangle is re-measured on the real sheet rather than
                        // reused from the probe. A null log keeps this second analysis out of the
                        // log.
                        GalroLiaTitleBlockLayoutProfile sheetProfile = GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, sheet, null);
                        ArchitecturalSheetEngine.SheetRectFt safeFt = sheetProfile.SafeDrawingFt;
                        var safeRect = new WindowSheetRectFt
                        {
                            MinX = safeFt.MinX,
                            MaxX = safeFt.MaxX,
                            MinY = safeFt.MinY,
                            MaxY = safeFt.MaxY
                        };
                        // The planner's horizontal gutter becomes the gap between cells for this
                        // sheet. It is written into the shared settings that ComputeCellRect
                        // reads.
                        settings.CellGapMm = plan.HorizontalGutterMm;
                        GalroLiaAdaptivePanelPlanner.AppendPlanReport(
                            log, plan, sheet.SheetNumber, "Window", sheetProfile.SafeWidthMm, sheetProfile.SafeHeightMm);

                        CreateSheetHeading(doc, sheet, safeRect, settings, sheetIndex, result, textEntries);

                        // Each item's cell index is its position within the batch, so cells fill
                        // left to right and then top to bottom.
                        for (int c = 0; c < batch.Count; c++)
                        {
                            WindowPresentationItem item = batch[c];
                            try
                            {
                                // An exception while placing one item is caught here, so one
                                // item's failure does not roll back the rest of the sheet.
                                PlaceItemInCell(
                                    doc, sheet, safeRect, plan.Columns, plan.Rows, plan.CellWidthMm, plan.CellHeightMm,
                                    noTitleTypeId, c, item, settings, result, log, oversized, textEntries, viewportStopwatch);
                            }
                            catch (Exception ex)
                            {
                                item.PlacementPassed = false;
                                item.FailureReason = "ItemPlacementException:" + ex.GetType().Name + ":" + ex.Message;
                                result.FailedCount++;
                                log.AppendLine("Window item failed: " + (item.Code ?? string.Empty) + " -> " + ex.Message);
                                AppendItemLog(log, item);
                            }
                        }

                        // Logs each viewport's margins against the unreduced safe rectangle before
                        // any reflow.
                        AppendSafeAreaAudit(doc, sheet, safeRect, log);

                        try
                        {
                            // Regeneration makes bounding boxes current for the extent audit. It
                            // is called directly, so it is not added to ExplicitRegenerateCount.
                            doc.Regenerate();
                        }
                        catch
                        {
                        }

                        int columns = plan.Columns;
                        int rows = plan.Rows;
                        bool reflowRequired = false;
                        bool fits = false;
                        bool collision = false;
                        int deletedTotal = 0;
                        int deletedViewports = 0;
                        int deletedLines = 0;
                        int deletedTexts = 0;
                        int deletedRegions = 0;
                        double minX = 0d;
                        double maxX = 0d;
                        double minY = 0d;
                        double maxY = 0d;
                        // These snapshots record the first layout's column count and width for the
                        // reflow audit.
                        int initialColumns = plan.Columns;
                        double initialGridWidthMm = 0d;
                        bool initialFits = false;

                        // Pass 0 only audits the layout already built. Each later pass deletes
                        // every viewport, detail line, text note and filled region on the sheet,
                        // drops one column and rebuilds heading and cells. The loop stops as soon
                        // as the contents fit, when one column is reached, or after four rebuilds.
                        // For example, 6 items in 3 columns go to 2 columns and 3 rows, then 1
                        // column and 6 rows.
                        for (int pass = 0; pass <= 4; pass++)
                        {
                            if (pass > 0)
                            {
                                reflowRequired = true;
                                // The total accumulates across passes, but the per-kind counts are
                                // overwritten each pass. The audit therefore shows only the last
                                // rebuild's breakdown. Text entries for deleted notes stay in the
                                // list and are skipped during centring because their ids no longer
                                // resolve.
                                deletedTotal += DeletePresentationElements(
                                    doc, sheet, out deletedViewports, out deletedLines, out deletedTexts, out deletedRegions);
                                // Rows are recomputed from the new column count. For example, 5
                                // items in 2 columns need ceil(5 / 2) = 3 rows. Cell width and
                                // height stay as planned, so only the grid shape changes.
                                columns = Math.Max(1, columns - 1);
                                rows = (int)Math.Ceiling((double)batch.Count / columns);
                                plan.Columns = columns;
                                plan.Rows = rows;
                                result.ColumnCountPerSheet = columns;
                                result.RowCountPerSheet = rows;

                                CreateSheetHeading(doc, sheet, safeRect, settings, sheetIndex, result, textEntries);

                                for (int c = 0; c < batch.Count; c++)
                                {
                                    WindowPresentationItem item = batch[c];
                                    try
                                    {
                                        PlaceItemInCell(
                                            doc, sheet, safeRect, columns, rows, plan.CellWidthMm, plan.CellHeightMm,
                                            noTitleTypeId, c, item, settings, result, log, oversized, textEntries, viewportStopwatch);
                                    }
                                    catch (Exception ex)
                                    {
                                        item.PlacementPassed = false;
                                        item.FailureReason = "ItemPlacementException:" + ex.Message;
                                        result.FailedCount++;
                                        AppendItemLog(log, item);
                                    }
                                }

                                try
                                {
                                    doc.Regenerate();
                                }
                                catch
                                {
                                }
                            }

                            // Measures every presentation element except heading text against the
                            // safe rectangle with a 20 mm inset and the heading allowance.
                            AuditPlacementExtents(doc, sheet, safeRect, out fits, out minX, out maxX, out minY, out maxY, out collision);

                            if (pass == 0)
                            {
                                initialFits = fits;
                                initialGridWidthMm = (maxX - minX) * MmPerFoot;
                            }

                            // A single column cannot be narrowed any further, so the loop stops
                            // even if the contents still overflow.
                            if (fits || columns <= 1)
                                break;
                        }

                        // In the audit, collision equals not-fits whenever extents could be
                        // measured, so stale geometry is reported only when the final layout
                        // overflows.
                        AppendPhysicalReflowAudit(
                            log,
                            sheet,
                            "Window",
                            batch.Count,
                            initialColumns,
                            initialGridWidthMm,
                            initialFits,
                            reflowRequired,
                            deletedTotal,
                            deletedViewports,
                            deletedLines,
                            deletedTexts,
                            deletedRegions,
                            columns,
                            rows,
                            (maxX - minX) * MmPerFoot,
                            minX * MmPerFoot,
                            maxX * MmPerFoot,
                            minY * MmPerFoot,
                            maxY * MmPerFoot,
                            safeRect,
                            collision,
                            !fits && collision,
                            fits);

                        result.ColumnCountPerSheet = columns;
                        result.RowCountPerSheet = rows;
                        txSheet.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Rolling back removes this sheet and everything on it. The batch goes
                        // back to the front of the remaining list, but the loop stops, so this and
                        // all later batches get no sheet. Items already added to the oversize list
                        // are still processed below.
                        if (txSheet.GetStatus() == TransactionStatus.Started)
                            txSheet.RollBack();

                        log.AppendLine("Sheet batch failed: " + ex.Message);
                        remaining.InsertRange(0, batch);
                        break;
                    }
                }
            }

            // Oversize sheets continue the sheet numbering after the last batch sheet and have
            // OVERSIZE appended to the name. Each has its own transaction, so one failure does not
            // undo another.
            foreach (WindowPresentationItem item in oversized)
            {
                using (Transaction txOversize = new Transaction(doc, "Create oversized window sheet " + item.Code))
                {
                    txOversize.Start();
                    try
                    {
                        ViewSheet sheet = ViewSheet.Create(doc, titleBlock.Id);
                        sheetIndex++;
                        sheet.SheetNumber = GetUniqueSheetNumber(doc, sheetNumberPrefix + sheetIndex.ToString("00"));
                        sheet.Name = sheetNamePrefix + " " + sheetIndex.ToString("00") + " OVERSIZE";
                        result.SheetCount++;

                        GalroLiaTitleBlockLayoutProfile sheetProfile = GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, sheet, null);
                        ArchitecturalSheetEngine.SheetRectFt safeFt = sheetProfile.SafeDrawingFt;
                        var safeRect = new WindowSheetRectFt
                        {
                            MinX = safeFt.MinX,
                            MaxX = safeFt.MaxX,
                            MinY = safeFt.MinY,
                            MaxY = safeFt.MaxY
                        };

                        // The single cell spans the full safe width and the height below the
                        // heading band, but is never shorter than the minimum cell height. For
                        // example, a 560 mm safe height with a 20 mm band gives a 540 mm cell.
                        double cellWidthMm = sheetProfile.SafeWidthMm;
                        double cellHeightMm = Math.Max(
                            settings.MinimumCellHeightMm,
                            sheetProfile.SafeHeightMm - settings.SheetHeadingBandHeightMm);
                        var cell = new WindowSheetRectFt
                        {
                            MinX = safeRect.MinX,
                            MaxX = safeRect.MaxX,
                            MaxY = safeRect.MaxY - MmToFeet(settings.SheetHeadingBandHeightMm),
                            MinY = safeRect.MaxY - MmToFeet(settings.SheetHeadingBandHeightMm) - MmToFeet(cellHeightMm)
                        };
                        // If the minimum height pushes the cell below the safe area, its bottom is
                        // clamped to the safe edge. The cell height stored on the item is
                        // therefore measured after clamping.
                        if (cell.MinY < safeRect.MinY)
                            cell.MinY = safeRect.MinY;

                        item.SheetId = sheet.Id;
                        item.SheetNumber = sheet.SheetNumber;
                        item.SheetName = sheet.Name;
                        item.CellIndex = 0;
                        item.CellWidthMm = cellWidthMm;
                        item.CellHeightMm = cell.Height * MmPerFoot;
                        item.Oversized = true;
                        item.LocalHeaderHeightMm = settings.HeaderZoneHeightMm;

                        WindowSheetRectFt header = GetHeaderZone(cell, settings, item.LocalHeaderHeightMm);
                        WindowSheetRectFt graphic = GetGraphicZone(cell, settings, item.LocalHeaderHeightMm);
                        WindowSheetRectFt data = GetDataZone(cell, settings);
                        item.GraphicZoneWidthMm = graphic.Width * MmPerFoot;
                        item.GraphicZoneHeightMm = graphic.Height * MmPerFoot;

                        CreateSheetHeading(doc, sheet, safeRect, settings, sheetIndex, result, textEntries);
                        ElementId fillId = CreateHeaderFill(doc, sheet, header);
                        DrawCellFrame(doc, sheet, cell, header, graphic, data, settings);
                        CreateHeaderText(doc, sheet, header, item, settings, result, fillId, textEntries);

                        // A blocked view still leaves a framed cell with header and data text on
                        // the sheet, and the item is counted as failed. The transaction commits,
                        // so the sheet is kept.
                        ViewSection view = doc.GetElement(item.SourceViewId) as ViewSection;
                        if (view == null || !Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                        {
                            item.FailureReason = "OversizedPlacementBlocked";
                            result.FailedCount++;
                            CreateDataText(doc, sheet, data, item, settings, result, textEntries);
                            AppendItemLog(log, item);
                            txOversize.Commit();
                            continue;
                        }

                        viewportStopwatch.Start();
                        // The viewport is placed at 1:100 without trying other scales. Whether it
                        // actually fits is recorded only for the log and does not make placement
                        // fail.
                        Viewport viewport = Viewport.Create(doc, sheet.Id, view.Id, graphic.Centre);
                        item.ViewportId = viewport.Id;
                        ApplyNoTitleViewportType(viewport, FindNoTitleViewportTypeId(doc), item);
                        item.OriginalScale = view.Scale;
                        if (view.Scale != 100)
                        {
                            // Changing Scale alters the source legend view itself, so the new
                            // scale stays in the model after the run.
                            view.Scale = 100;
                            item.ScaleChanged = true;
                        }
                        item.SelectedScale = 100;

                        WindowSheetRectFt padded = GetPaddedGraphicArea(graphic, settings);
                        item.AvailableGraphicWidthMm = padded.Width * MmPerFoot;
                        item.AvailableGraphicHeightMm = padded.Height * MmPerFoot;

                        // Regenerating before centring makes the viewport outline reflect the
                        // 1:100 scale.
                        Regenerate(doc, result, "oversizedViewport");
                        CentreViewport(doc, viewport, graphic, item, settings, result);
                        MeasureViewport(viewport, item);
                        viewportStopwatch.Stop();

                        item.ViewportFitsCell =
                            item.ViewportActualWidthMm <= item.AvailableGraphicWidthMm + settings.ViewportFitToleranceMm + 1e-06
                            && item.ViewportActualHeightMm <= item.AvailableGraphicHeightMm + settings.ViewportFitToleranceMm + 1e-06;

                        CreateDataText(doc, sheet, data, item, settings, result, textEntries);
                        item.PlacementPassed = true;
                        item.FailureReason = string.Empty;
                        item.UsedSymbolicFallback = false;
                        result.PlacedViewCount++;
                        CountScale(result, item.SelectedScale);
                        AppendItemLog(log, item);
                        txOversize.Commit();
                    }
                    catch (Exception ex)
                    {
                        if (txOversize.GetStatus() == TransactionStatus.Started)
                            txOversize.RollBack();

                        item.FailureReason = "OversizedSheetFailed:" + ex.Message;
                        result.FailedCount++;
                        AppendItemLog(log, item);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the full cell first: header fill, frame lines and header text. It then looks for
        /// the source view, so every failure still leaves a labelled cell with data text. When no
        /// allowed scale fits, the viewport is deleted and the item is queued for an oversize
        /// sheet. Its data text then shows the last scale tried.
        /// </summary>
        private static void PlaceItemInCell(
            Document doc,
            ViewSheet sheet,
            WindowSheetRectFt safeRect,
            int columns,
            int rows,
            double cellWidthMm,
            double cellHeightMm,
            ElementId noTitleTypeId,
            int cellIndex,
            WindowPresentationItem item,
            WindowPresentationSettings settings,
            WindowPresentationRunResult result,
            StringBuilder log,
            List<WindowPresentationItem> oversized,
            List<WindowTextPlacement> textEntries,
            Stopwatch viewportStopwatch)
        {
            item.SheetId = sheet.Id;
            item.SheetNumber = sheet.SheetNumber;
            item.SheetName = sheet.Name;
            item.CellIndex = cellIndex;
            item.CellWidthMm = cellWidthMm;
            item.CellHeightMm = cellHeightMm;
            item.UsedSymbolicFallback = false;
            item.LocalHeaderHeightMm = settings.HeaderZoneHeightMm;

            // Header and data zones have fixed heights from settings, and the graphic zone is
            // whatever lies between them.
            WindowSheetRectFt cell = ComputeCellRect(safeRect, columns, rows, cellWidthMm, cellHeightMm, settings, cellIndex);
            WindowSheetRectFt header = GetHeaderZone(cell, settings, item.LocalHeaderHeightMm);
            WindowSheetRectFt graphic = GetGraphicZone(cell, settings, item.LocalHeaderHeightMm);
            WindowSheetRectFt data = GetDataZone(cell, settings);
            item.GraphicZoneWidthMm = graphic.Width * MmPerFoot;
            item.GraphicZoneHeightMm = graphic.Height * MmPerFoot;

            ElementId fillId = CreateHeaderFill(doc, sheet, header);
            DrawCellFrame(doc, sheet, cell, header, graphic, data, settings);
            CreateHeaderText(doc, sheet, header, item, settings, result, fillId, textEntries);

            ViewSection view = doc.GetElement(item.SourceViewId) as ViewSection;
            if (view == null)
            {
                item.FailureReason = "SourceViewMissing";
                result.FailedCount++;
                CreateDataText(doc, sheet, data, item, settings, result, textEntries);
                AppendItemLog(log, item);
                return;
            }

            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
            {
                item.FailureReason = "CanAddViewToSheet=false";
                result.FailedCount++;
                CreateDataText(doc, sheet, data, item, settings, result, textEntries);
                AppendItemLog(log, item);
                return;
            }

            viewportStopwatch.Start();
            // The viewport starts at the graphic zone's centre. Padding is equal on all sides, so
            // recentring on the padded area later uses the same point.
            Viewport viewport = Viewport.Create(doc, sheet.Id, view.Id, graphic.Centre);
            if (viewport == null)
            {
                viewportStopwatch.Stop();
                item.FailureReason = "ViewportCreateFailed";
                result.FailedCount++;
                CreateDataText(doc, sheet, data, item, settings, result, textEntries);
                AppendItemLog(log, item);
                return;
            }

            item.ViewportId = viewport.Id;
            ApplyNoTitleViewportType(viewport, noTitleTypeId, item);
            // Tries the allowed scales against the padded graphic area, changing the source view's
            // scale along the way. The time spent is included in the viewport timer.
            bool fits = FitViewportScale(doc, sheet, view, viewport, graphic, item, settings, result);
            viewportStopwatch.Stop();

            if (!fits)
            {
                try
                {
                    // Deletion failure is ignored, but the item's viewport id is cleared either
                    // way, so the item no longer refers to it.
                    doc.Delete(viewport.Id);
                }
                catch
                {
                }

                item.ViewportId = ElementId.InvalidElementId;
                item.Oversized = true;
                // The Contains check stops a reflow pass from queueing the same window for two
                // oversize sheets.
                if (!oversized.Contains(item))
                    oversized.Add(item);
                CreateDataText(doc, sheet, data, item, settings, result, textEntries);
                AppendItemLog(log, item);
                return;
            }

            CentreViewport(doc, viewport, graphic, item, settings, result);
            CreateDataText(doc, sheet, data, item, settings, result, textEntries);
            item.PlacementPassed = true;
            item.FailureReason = string.Empty;
            result.PlacedViewCount++;
            CountScale(result, item.SelectedScale);
            AppendItemLog(log, item);
        }

        /// <summary>
        /// Positions cells row by row from a grid top that sits 20 mm below the heading band and a
        /// left origin computed by the shared panel layout. For example, cell index 4 with 3
        /// columns is column 1, row 1. With 170 mm cells and an 8 mm gap its left edge is 178 mm
        /// right of the origin. A cell that would fall below the safe bottom plus 20 mm is pushed
        /// up onto that line instead of being clipped.
        /// </summary>
        private static WindowSheetRectFt ComputeCellRect(
            WindowSheetRectFt safeRect,
            int columns,
            int rows,
            double cellWidthMm,
            double cellHeightMm,
            WindowPresentationSettings settings,
            int cellIndex)
        {
            int column = cellIndex % columns;
            int row = cellIndex / columns;
            double cellWidthFt = MmToFeet(cellWidthMm);
            double cellHeightFt = MmToFeet(cellHeightMm);
            double gapFt = MmToFeet(settings.CellGapMm);
            double gridTop = safeRect.MaxY - MmToFeet(settings.SheetHeadingBandHeightMm) - MmToFeet(20d);
            double minX = MmToFeet(PresentationPanelLayout.ComputeGridOriginLeftMm(safeRect.MinX * MmPerFoot))
                + column * (cellWidthFt + gapFt);
            double maxY = gridTop - row * (cellHeightFt + gapFt);
            double minY = maxY - cellHeightFt;
            double floorY = safeRect.MinY + MmToFeet(20d);
            if (minY < floorY)
            {
                double shift = floorY - minY;
                minY += shift;
                maxY += shift;
            }

            return new WindowSheetRectFt {MinX = minX, MaxX = minX + cellWidthFt, MinY = minY, MaxY = maxY};
        }

        /// <summary>
        /// The header is a strip at the top of the cell. The graphic zone starts directly below it.
        /// </summary>
        private static WindowSheetRectFt GetHeaderZone(WindowSheetRectFt cell, WindowPresentationSettings settings, double headerHeightMm)
        {
            double headerFt = MmToFeet(headerHeightMm);
            return new WindowSheetRectFt {MinX = cell.MinX, MaxX = cell.MaxX, MaxY = cell.MaxY, MinY = cell.MaxY - headerFt};
        }

        /// <summary>
        /// The data table is a fixed-height strip at the bottom of the cell.
        /// </summary>
        private static WindowSheetRectFt GetDataZone(WindowSheetRectFt cell, WindowPresentationSettings settings)
        {
            double dataFt = MmToFeet(settings.DataZoneHeightMm);
            return new WindowSheetRectFt {MinX = cell.MinX, MaxX = cell.MaxX, MinY = cell.MinY, MaxY = cell.MinY + dataFt};
        }

        /// <summary>
        /// Takes the cell height left after the header and data strips, using the same heights as
        /// the two zone helpers so the three zones meet edge to edge.
        /// </summary>
        private static WindowSheetRectFt GetGraphicZone(WindowSheetRectFt cell, WindowPresentationSettings settings, double headerHeightMm)
        {
            double headerFt = MmToFeet(headerHeightMm);
            double dataFt = MmToFeet(settings.DataZoneHeightMm);
            return new WindowSheetRectFt {MinX = cell.MinX, MaxX = cell.MaxX, MaxY = cell.MaxY - headerFt, MinY = cell.MinY + dataFt};
        }

        /// <summary>
        /// Shrinks the graphic zone by the padding on every side. Viewport fit is measured against
        /// this area, not the raw zone.
        /// </summary>
        private static WindowSheetRectFt GetPaddedGraphicArea(WindowSheetRectFt graphic, WindowPresentationSettings settings)
        {
            double paddingFt = MmToFeet(settings.GraphicPaddingMm);
            return new WindowSheetRectFt
            {
                MinX = graphic.MinX + paddingFt,
                MaxX = graphic.MaxX - paddingFt,
                MinY = graphic.MinY + paddingFt,
                MaxY = graphic.MaxY - paddingFt
            };
        }

        /// <summary>
        /// Centres a single heading in a band across the top of the safe rectangle. From the second
        /// sheet on, the sheet index is appended, for example "WINDOW SCHEDULE AND ELEVATIONS —
        /// SHEET 3". ComputeCellRect uses the same band height to keep cells clear of the heading.
        /// </summary>
        private static void CreateSheetHeading(
            Document doc,
            ViewSheet sheet,
            WindowSheetRectFt safeRect,
            WindowPresentationSettings settings,
            int sheetIndex,
            WindowPresentationRunResult result,
            List<WindowTextPlacement> textEntries)
        {
            TextNoteType headingType = FindTextNoteType(doc, "GALROLIA Sheet Heading 4.0mm", "AI Sheet Heading 4.0mm");
            string heading = "WINDOW SCHEDULE AND ELEVATIONS";
            if (sheetIndex > 1)
                heading = heading + " — SHEET " + sheetIndex;

            var band = new WindowSheetRectFt
            {
                MinX = safeRect.MinX,
                MaxX = safeRect.MaxX,
                MaxY = safeRect.MaxY,
                MinY = safeRect.MaxY - MmToFeet(settings.SheetHeadingBandHeightMm)
            };
            TextNote note = CreateTextNote(doc, sheet, band.Centre, heading, headingType);
            if (note != null)
            {
                result.TextNoteCount++;
                RecordTextEntry(textEntries, note, sheet, band, "SheetHeading", string.Empty, 0, false, 0d);
            }
        }

        /// <summary>
        /// Draws the cell outline, a line under the header, a line under the header's top row when
        /// the header is more than 0.5 mm taller than that row, and a line on top of the data
        /// table. It then adds three lines splitting the table into four equal rows and a vertical
        /// line after the label column. For example, a 40 mm table gets dividers 10, 20 and 30 mm
        /// below its top.
        /// </summary>
        private static void DrawCellFrame(
            Document doc,
            ViewSheet sheet,
            WindowSheetRectFt cell,
            WindowSheetRectFt header,
            WindowSheetRectFt graphic,
            WindowSheetRectFt data,
            WindowPresentationSettings settings)
        {
            DrawRectangle(doc, sheet, cell);
            DrawLine(doc, sheet, new XYZ(cell.MinX, header.MinY, 0d), new XYZ(cell.MaxX, header.MinY, 0d));

            double topRowY = header.MaxY - MmToFeet(settings.HeaderTopRowHeightMm);
            if (header.Height > MmToFeet(settings.HeaderTopRowHeightMm + 0.5))
                DrawLine(doc, sheet, new XYZ(cell.MinX, topRowY, 0d), new XYZ(cell.MaxX, topRowY, 0d));

            DrawLine(doc, sheet, new XYZ(cell.MinX, data.MaxY, 0d), new XYZ(cell.MaxX, data.MaxY, 0d));

            const int dataRows = 4;
            for (int r = 1; r < dataRows; r++)
            {
                double y = data.MaxY - data.Height * r / dataRows;
                DrawLine(doc, sheet, new XYZ(cell.MinX, y, 0d), new XYZ(cell.MaxX, y, 0d));
            }

            double labelX = cell.MinX + MmToFeet(settings.DataLabelColumnWidthMm);
            DrawLine(doc, sheet, new XYZ(labelX, data.MinY, 0d), new XYZ(labelX, data.MaxY, 0d));
        }

        /// <summary>
        /// Splits the header's top row in half, with the formatted code on the left and quantity on
        /// the right. The family/type text goes in the row below across the full width. Type text
        /// wraps at the row width minus 2 mm, but never narrower than 20 mm.
        /// </summary>
        private static void CreateHeaderText(
            Document doc,
            ViewSheet sheet,
            WindowSheetRectFt header,
            WindowPresentationItem item,
            WindowPresentationSettings settings,
            WindowPresentationRunResult result,
            ElementId fillId,
            List<WindowTextPlacement> textEntries)
        {
            TextNoteType codeType = FindTextNoteType(doc, "GALROLIA Cell Code 3.5mm", "AI Cell Code 3.5mm");
            TextNoteType textType = FindTextNoteType(doc, "GALROLIA Cell Text 2.5mm", "AI Cell Text 2.5mm");
            string codeText = FormatCode(item.Code);
            string typeText = BuildTypeText(item);
            string quantityText = "Qty: " + item.Quantity;

            double topRowFt = MmToFeet(settings.HeaderTopRowHeightMm);
            double midX = 0.5 * (header.MinX + header.MaxX);
            double splitY = header.MaxY - topRowFt;

            var codeRect = new WindowSheetRectFt {MinX = header.MinX, MaxX = midX, MaxY = header.MaxY, MinY = splitY};
            var quantityRect = new WindowSheetRectFt {MinX = midX, MaxX = header.MaxX, MaxY = header.MaxY, MinY = splitY};
            var typeRect = new WindowSheetRectFt {MinX = header.MinX, MaxX = header.MaxX, MaxY = splitY, MinY = header.MinY};

            TextNote codeNote = CreateTextNote(doc, sheet, codeRect.Centre, codeText, codeType);
            TextNote quantityNote = CreateTextNote(doc, sheet, quantityRect.Centre, quantityText, textType);
            double typeWidth = Math.Max(MmToFeet(20d), typeRect.Width - MmToFeet(2d));
            TextNote typeNote = CreateTextNote(doc, sheet, typeRect.Centre, typeText, textType, typeWidth);

            if (codeNote != null)
            {
                result.TextNoteCount++;
                RecordTextEntry(textEntries, codeNote, sheet, codeRect, "HeaderCode", item.Code, item.CellIndex, false, 0d);
            }

            if (quantityNote != null)
            {
                result.TextNoteCount++;
                RecordTextEntry(textEntries, quantityNote, sheet, quantityRect, "HeaderQty", item.Code, item.CellIndex, false, 0d);
            }

            if (typeNote != null)
            {
                result.TextNoteCount++;
                RecordTextEntry(textEntries, typeNote, sheet, typeRect, "HeaderType", item.Code, item.CellIndex, true, typeWidth);
            }
        }

        /// <summary>
        /// Covers the header zone with a filled region of the grey header type. Any failure,
        /// including a missing fill type, returns an invalid id instead of throwing, so the cell is
        /// still drawn.
        /// </summary>
        private static ElementId CreateHeaderFill(Document doc, ViewSheet sheet, WindowSheetRectFt rect)
        {
            try
            {
                FilledRegionType fillType = EnsureHiddenFillType(doc);
                if (fillType == null)
                    return ElementId.InvalidElementId;

                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(new XYZ(rect.MinX, rect.MinY, 0d), new XYZ(rect.MaxX, rect.MinY, 0d)));
                loop.Append(Line.CreateBound(new XYZ(rect.MaxX, rect.MinY, 0d), new XYZ(rect.MaxX, rect.MaxY, 0d)));
                loop.Append(Line.CreateBound(new XYZ(rect.MaxX, rect.MaxY, 0d), new XYZ(rect.MinX, rect.MaxY, 0d)));
                loop.Append(Line.CreateBound(new XYZ(rect.MinX, rect.MaxY, 0d), new XYZ(rect.MinX, rect.MinY, 0d)));
                var loops = new List<CurveLoop> {loop};

                FilledRegion region = FilledRegion.Create(doc, fillType.Id, sheet.Id, loops);
                return region != null ? region.Id : ElementId.InvalidElementId;
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>
        /// Finds the header fill type under either of its names. Otherwise it duplicates the first
        /// filled region type and makes the copy a solid light grey foreground. Duplicating changes
        /// the document, so this must run inside an open transaction. After the first creation,
        /// later calls find the copy by name. If the pattern or colour cannot be set, the copy is
        /// returned as duplicated.
        /// </summary>
        private static FilledRegionType EnsureHiddenFillType(Document doc)
        {
            FilledRegionType existing = GalroLiaNamedIdentities.FindTypeByNames<FilledRegionType>(
                doc, new[] {"GALROLIA Header Light Grey", "AI Header Light Grey"});
            if (existing != null)
                return existing;

            FilledRegionType baseType = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault();
            if (baseType == null)
                return null;

            FilledRegionType created = baseType.Duplicate("GALROLIA Header Light Grey") as FilledRegionType;
            if (created == null)
                return baseType;

            FillPatternElement solidPattern = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(IsSolidFillPattern);

            try
            {
                if (solidPattern != null)
                    created.ForegroundPatternId = solidPattern.Id;
                created.ForegroundPatternColor = new Color(230, 230, 230);
            }
            catch
            {
            }

            return created;
        }

        /// <summary>
        /// Any exception while reading a pattern counts as not solid, so one unreadable pattern
        /// does not stop the search.
        /// </summary>
        private static bool IsSolidFillPattern(FillPatternElement element)
        {
            try
            {
                FillPattern pattern = element.GetFillPattern();
                return pattern != null && pattern.IsSolidFill;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes four label/value rows (Size, Family, Type, Scale) into the data table. The row
        /// geometry matches the dividers DrawCellFrame draws. Only the Family and Type values are
        /// recorded as wrapping, and each value wraps at its column width minus 1 mm, but never
        /// narrower than 20 mm. Scale reads like "1:50", using the original scale when none was
        /// selected.
        /// </summary>
        private static void CreateDataText(
            Document doc,
            ViewSheet sheet,
            WindowSheetRectFt data,
            WindowPresentationItem item,
            WindowPresentationSettings settings,
            WindowPresentationRunResult result,
            List<WindowTextPlacement> textEntries)
        {
            TextNoteType textType = FindTextNoteType(doc, "GALROLIA Cell Text 2.5mm", "AI Cell Text 2.5mm");
            const int rowCount = 4;
            double rowHeight = data.Height / rowCount;
            double labelX = data.MinX + MmToFeet(settings.DataLabelColumnWidthMm);

            string sizeText = item.WidthMm > 0d && item.HeightMm > 0d
                ? (int)Math.Round(item.WidthMm) + " × " + (int)Math.Round(item.HeightMm) + " mm"
                : "—";
            string familyText = string.IsNullOrEmpty(item.FamilyName) ? "—" : item.FamilyName;
            string typeText = string.IsNullOrEmpty(item.TypeName) ? "—" : item.TypeName;
            string scaleText = "1:" + (item.SelectedScale > 0 ? item.SelectedScale : item.OriginalScale);

            string[] labels = {"Size", "Family", "Type", "Scale"};
            string[] values = {sizeText, familyText, typeText, scaleText};

            for (int r = 0; r < rowCount; r++)
            {
                double top = data.MaxY - rowHeight * r;
                double bottom = top - rowHeight;
                var labelRect = new WindowSheetRectFt {MinX = data.MinX, MaxX = labelX, MinY = bottom, MaxY = top};
                var valueRect = new WindowSheetRectFt {MinX = labelX, MaxX = data.MaxX, MinY = bottom, MaxY = top};

                TextNote labelNote = CreateTextNote(doc, sheet, labelRect.Centre, labels[r], textType);
                double valueWidth = Math.Max(MmToFeet(20d), valueRect.Width - MmToFeet(1d));
                TextNote valueNote = CreateTextNote(doc, sheet, valueRect.Centre, values[r], textType, valueWidth);

                if (labelNote != null)
                {
                    result.TextNoteCount++;
                    RecordTextEntry(textEntries, labelNote, sheet, labelRect, "DataLabel:" + labels[r], item.Code, item.CellIndex, false, 0d);
                }

                if (valueNote != null)
                {
                    result.TextNoteCount++;
                    RecordTextEntry(textEntries, valueNote, sheet, valueRect, "DataValue:" + labels[r], item.Code, item.CellIndex, r == 1 || r == 2, valueWidth);
                }
            }
        }

        /// <summary>
        /// Computes the move from the note's bounding box centre to the target rectangle's centre.
        /// The distance is also reported in millimetres, with 999 as the value when nothing could
        /// be measured. For example, a note centred at x = 1.00 ft with a target at x = 1.05 ft
        /// needs 0.05 ft, which is 15.24 mm.
        /// </summary>
        private static bool TryMeasureTextOffset(ViewSheet sheet, TextNote note, WindowSheetRectFt target, out XYZ offset, out double offsetMm)
        {
            offset = XYZ.Zero;
            offsetMm = 999d;
            if (note == null || target == null || sheet == null)
                return false;

            try
            {
                BoundingBoxXYZ box = note.get_BoundingBox(sheet);
                if (box == null)
                    return false;

                double noteCentreX = 0.5 * (box.Min.X + box.Max.X);
                double noteCentreY = 0.5 * (box.Min.Y + box.Max.Y);
                double targetCentreX = 0.5 * (target.MinX + target.MaxX);
                double targetCentreY = 0.5 * (target.MinY + target.MaxY);
                offset = new XYZ(targetCentreX - noteCentreX, targetCentreY - noteCentreY, 0d);
                double dxMm = offset.X * MmPerFoot;
                double dyMm = offset.Y * MmPerFoot;
                offsetMm = Math.Sqrt(dxMm * dxMm + dyMm * dyMm);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Remembers which sheet rectangle a note belongs to so the batch pass can centre it later.
        /// Nothing is recorded if the note failed to be created.
        /// </summary>
        private static void RecordTextEntry(
            List<WindowTextPlacement> entries,
            TextNote note,
            ViewSheet sheet,
            WindowSheetRectFt target,
            string role,
            string code,
            int cellIndex,
            bool wrap,
            double wrapWidthFt)
        {
            if (entries == null || note == null || sheet == null || target == null)
                return;

            entries.Add(new WindowTextPlacement
            {
                TextNoteId = note.Id,
                SheetId = sheet.Id,
                TargetRect = target,
                Role = role,
                Code = code ?? string.Empty,
                CellIndex = cellIndex,
                Wrap = wrap,
                WrapWidthFt = wrapWidthFt
            });
        }

        /// <summary>
        /// Measures every recorded note after one regeneration and collects all offsets first. It
        /// then moves them all and regenerates once more. Measuring everything before moving keeps
        /// regenerations at two per batch. Notes already deleted by a reflow are skipped, and
        /// individual move failures are ignored.
        /// </summary>
        private static void BatchCentreStandardTextNotes(
            Document doc,
            List<WindowTextPlacement> entries,
            WindowPresentationRunResult result,
            StringBuilder log,
            WindowPresentationSettings settings)
        {
            if (doc == null || entries == null || entries.Count == 0)
                return;

            Regenerate(doc, result, "textBatchMeasure");

            var moves = new List<KeyValuePair<ElementId, XYZ>>();
            foreach (WindowTextPlacement entry in entries)
            {
                TextNote note = doc.GetElement(entry.TextNoteId) as TextNote;
                ViewSheet sheet = doc.GetElement(entry.SheetId) as ViewSheet;
                if (note == null || sheet == null)
                    continue;

                if (!TryMeasureTextOffset(sheet, note, entry.TargetRect, out XYZ offset, out double offsetMm))
                    continue;

                // Offsets within 1e-12 ft on both axes are treated as already centred, so no move
                // is issued.
                if (Math.Abs(offset.X) > 1e-12 || Math.Abs(offset.Y) > 1e-12)
                    moves.Add(new KeyValuePair<ElementId, XYZ>(note.Id, offset));
            }

            foreach (KeyValuePair<ElementId, XYZ> move in moves)
            {
                try
                {
                    ElementTransformUtils.MoveElement(doc, move.Key, move.Value);
                }
                catch
                {
                }
            }

            Regenerate(doc, result, "textBatchAfterMove");
        }

        /// <summary>
        /// Counts each explicit regeneration for the performance summary. Direct doc.Regenerate
        /// calls elsewhere are not counted.
        /// </summary>
        private static void Regenerate(Document doc, WindowPresentationRunResult result, string reason)
        {
            if (doc == null)
                return;

            result.ExplicitRegenerateCount++;
            doc.Regenerate();
        }

        /// <summary>
        /// Tries allowed scales at or above an estimated minimum, in the settings' order. Each try
        /// sets the source view's scale, recentres the viewport, regenerates and measures the real
        /// box against the padded area plus tolerance, and the first fit wins. If none fits, the
        /// view is left at 1:100 and the result reports whether the box fits at that scale. Because
        /// the source view's scale is changed, the model keeps the last scale tried.
        /// </summary>
        private static bool FitViewportScale(
            Document doc,
            ViewSheet sheet,
            ViewSection view,
            Viewport viewport,
            WindowSheetRectFt graphic,
            WindowPresentationItem item,
            WindowPresentationSettings settings,
            WindowPresentationRunResult result)
        {
            item.OriginalScale = view.Scale;
            WindowSheetRectFt padded = GetPaddedGraphicArea(graphic, settings);
            double availableWidthMm = padded.Width * MmPerFoot;
            double availableHeightMm = padded.Height * MmPerFoot;
            item.AvailableGraphicWidthMm = availableWidthMm;
            item.AvailableGraphicHeightMm = availableHeightMm;
            // The clamp to at least 1 mm applies only to the item's stored values that
            // GetMinimumScale reads. The fit checks below compare against the unclamped local
            // sizes.
            if (item.AvailableGraphicWidthMm < 1d)
                item.AvailableGraphicWidthMm = 1d;
            if (item.AvailableGraphicHeightMm < 1d)
                item.AvailableGraphicHeightMm = 1d;

            int minimumScale = GetMinimumScale(item, settings);
            var candidates = new List<int>();
            foreach (int scale in settings.AllowedScales)
            {
                if (scale >= minimumScale && !candidates.Contains(scale))
                    candidates.Add(scale);
            }

            // If no allowed scale reaches the estimated minimum, every allowed scale is tried
            // rather than none. For example, this happens when the minimum falls back to 100 but
            // 100 is not in the list.
            if (candidates.Count == 0)
                candidates.AddRange(settings.AllowedScales);

            double tolerance = settings.ViewportFitToleranceMm;
            foreach (int scale in candidates)
            {
                if (view.Scale != scale)
                {
                    view.Scale = scale;
                    item.ScaleChanged = scale != item.OriginalScale;
                }

                item.SelectedScale = scale;
                // Recentring before each measurement keeps the box in the padded area while its
                // size changes with the scale.
                viewport.SetBoxCenter(padded.Centre);
                Regenerate(doc, result, "viewportScale");
                MeasureViewport(viewport, item);

                if (item.ViewportActualWidthMm <= availableWidthMm + tolerance + 1e-06
                    && item.ViewportActualHeightMm <= availableHeightMm + tolerance + 1e-06)
                {
                    item.ViewportFitsCell = true;
                    return true;
                }
            }

            item.SelectedScale = 100;
            if (view.Scale != 100)
            {
                view.Scale = 100;
                item.ScaleChanged = true;
            }

            viewport.SetBoxCenter(padded.Centre);
            Regenerate(doc, result, "viewportScaleFail");
            MeasureViewport(viewport, item);
            item.ViewportFitsCell =
                item.ViewportActualWidthMm <= availableWidthMm + tolerance + 1e-06
                && item.ViewportActualHeightMm <= availableHeightMm + tolerance + 1e-06;
            return item.ViewportFitsCell;
        }

        /// <summary>
        /// Estimates the first allowed scale, in list order, at which the window's nominal size
        /// fits the padded area. With unknown size it returns 25, and when no scale fits it returns
        /// 100. For example, with scales 25, 50, 75, 100, a 2400 × 1500 mm window in a 100 × 80 mm
        /// area fails at 25 (96 mm &gt; 80? no: 2400 / 25 = 96 mm &gt; 100? no) and fits, so 25 is
        /// returned. The measured viewport box may still differ, which is why FitViewportScale
        /// checks it.
        /// </summary>
        private static int GetMinimumScale(WindowPresentationItem item, WindowPresentationSettings settings)
        {
            if (item.WidthMm <= 0d || item.HeightMm <= 0d)
                return 25;

            foreach (int scale in settings.AllowedScales)
            {
                double scaledWidth = item.WidthMm / scale;
                double scaledHeight = item.HeightMm / scale;
                if (scaledWidth <= item.AvailableGraphicWidthMm + 1e-06 && scaledHeight <= item.AvailableGraphicHeightMm + 1e-06)
                    return scale;
            }

            return 100;
        }

        /// <summary>
        /// Moves the viewport box to the padded area's centre and marks it centred only if the
        /// resulting outline centre is within 1 mm of the target on both axes. Any exception marks
        /// it not centred.
        /// </summary>
        private static void CentreViewport(
            Document doc,
            Viewport viewport,
            WindowSheetRectFt graphic,
            WindowPresentationItem item,
            WindowPresentationSettings settings,
            WindowPresentationRunResult result)
        {
            try
            {
                WindowSheetRectFt padded = GetPaddedGraphicArea(graphic, settings);
                viewport.SetBoxCenter(padded.Centre);
                MeasureViewport(viewport, item);
                Outline outline = viewport.GetBoxOutline();
                var centre = new XYZ(
                    0.5 * (outline.MinimumPoint.X + outline.MaximumPoint.X),
                    0.5 * (outline.MinimumPoint.Y + outline.MaximumPoint.Y),
                    0d);
                double dx = Math.Abs(centre.X - padded.Centre.X);
                double dy = Math.Abs(centre.Y - padded.Centre.Y);
                item.ViewportCentred = dx < MmToFeet(1d) && dy < MmToFeet(1d);
            }
            catch
            {
                item.ViewportCentred = false;
            }
        }

        /// <summary>
        /// Records the viewport box size in millimetres from its sheet outline. A failed read
        /// records 0 × 0, which the fit comparisons treat as fitting.
        /// </summary>
        private static void MeasureViewport(Viewport viewport, WindowPresentationItem item)
        {
            try
            {
                Outline outline = viewport.GetBoxOutline();
                item.ViewportActualWidthMm = Math.Abs(outline.MaximumPoint.X - outline.MinimumPoint.X) * MmPerFoot;
                item.ViewportActualHeightMm = Math.Abs(outline.MaximumPoint.Y - outline.MinimumPoint.Y) * MmPerFoot;
            }
            catch
            {
                item.ViewportActualWidthMm = 0d;
                item.ViewportActualHeightMm = 0d;
            }
        }

        /// <summary>
        /// Records the viewport's current type name, then tries the shared assignment helper. If
        /// that does not assign, it falls back to switching to the supplied no-title type id. The
        /// item is marked title-hidden only when one of these succeeds. An exception leaves it
        /// marked as showing a title.
        /// </summary>
        private static void ApplyNoTitleViewportType(Viewport viewport, ElementId noTitleTypeId, WindowPresentationItem item)
        {
            item.ViewportTitleHidden = false;
            try
            {
                ElementType currentType = viewport != null
                    ? viewport.Document.GetElement(viewport.GetTypeId()) as ElementType
                    : null;
                item.ViewportTypeName = currentType != null ? currentType.Name : string.Empty;

                if (GalroLiaNoTitleViewportType.TryAssignToViewport(viewport))
                {
                    ElementType assignedType = viewport.Document.GetElement(viewport.GetTypeId()) as ElementType;
                    item.ViewportTypeName = assignedType != null ? assignedType.Name : item.ViewportTypeName;
                    item.ViewportTitleHidden = true;
                    return;
                }

                if (noTitleTypeId != null && noTitleTypeId != ElementId.InvalidElementId)
                {
                    viewport.ChangeTypeId(noTitleTypeId);
                    ElementType noTitleType = viewport.Document.GetElement(noTitleTypeId) as ElementType;
                    item.ViewportTypeName = noTitleType != null ? noTitleType.Name : item.ViewportTypeName;
                    item.ViewportTitleHidden = true;
                }
            }
            catch
            {
                item.ViewportTitleHidden = false;
            }
        }

        private static ElementId FindNoTitleViewportTypeId(Document doc)
        {
            ElementType type = GalroLiaNoTitleViewportType.FindExisting(doc);
            if (type == null)
                return ElementId.InvalidElementId;

            return type.Id;
        }

        private static void EnsureNoTitleViewportType(Document doc)
        {
            GalroLiaNoTitleViewportType.Ensure(doc);
        }

        /// <summary>
        /// Creates three text types by duplicating the document's default text type: 4 mm for sheet
        /// headings, 3.5 mm for cell codes and 2.5 mm for cell text. A type found under either its
        /// current or legacy name is reused.
        /// </summary>
        private static void EnsurePresentationTextTypes(Document doc)
        {
            TextNoteType baseType = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
            EnsureTextNoteType(doc, baseType, "GALROLIA Sheet Heading 4.0mm", 4d, "AI Sheet Heading 4.0mm");
            EnsureTextNoteType(doc, baseType, "GALROLIA Cell Code 3.5mm", 3.5, "AI Cell Code 3.5mm");
            EnsureTextNoteType(doc, baseType, "GALROLIA Cell Text 2.5mm", 2.5, "AI Cell Text 2.5mm");
        }

        /// <summary>
        /// An existing type is returned untouched, even if its size differs from sizeMm. TEXT_SIZE
        /// is stored in feet, so 2.5 mm is set as 2.5 / 304.8 ≈ 0.0082 ft. If duplication yields no
        /// text type, the base type is returned instead.
        /// </summary>
        private static TextNoteType EnsureTextNoteType(Document doc, TextNoteType baseType, string name, double sizeMm, string legacyName = null)
        {
            TextNoteType existing = FindTextNoteType(doc, name, legacyName);
            if (existing != null)
                return existing;

            if (baseType == null)
                return null;

            TextNoteType created = baseType.Duplicate(name) as TextNoteType;
            if (created == null)
                return baseType;

            Parameter size = created.get_Parameter(BuiltInParameter.TEXT_SIZE);
            if (size != null && !size.IsReadOnly)
                size.Set(sizeMm / MmPerFoot);

            return created;
        }

        /// <summary>
        /// The legacy name can be null; the array is passed to the lookup as built.
        /// </summary>
        private static TextNoteType FindTextNoteType(Document doc, string name, string legacyName = null)
        {
            return GalroLiaNamedIdentities.FindTypeByNames<TextNoteType>(doc, new[] {name, legacyName});
        }

        /// <summary>
        /// A null type falls back to the document's default text type. Any creation failure returns
        /// null, and callers then skip counting and recording that note.
        /// </summary>
        private static TextNote CreateTextNote(Document doc, View view, XYZ position, string text, TextNoteType type)
        {
            try
            {
                ElementId typeId = type != null ? type.Id : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                return TextNote.Create(doc, view.Id, position, text ?? string.Empty, typeId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A width above 1e-06 ft creates a wrapping note at that width. If that creation throws,
        /// it retries as an unwrapped note, so a bad width degrades to unwrapped text instead of a
        /// missing note.
        /// </summary>
        private static TextNote CreateTextNote(Document doc, View view, XYZ position, string text, TextNoteType type, double widthFt)
        {
            try
            {
                ElementId typeId = type != null ? type.Id : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                if (widthFt > 1e-06)
                    return TextNote.Create(doc, view.Id, position, widthFt, text ?? string.Empty, typeId);

                return TextNote.Create(doc, view.Id, position, text ?? string.Empty, typeId);
            }
            catch
            {
                return CreateTextNote(doc, view, position, text, type);
            }
        }

        private static void DrawRectangle(Document doc, ViewSheet sheet, WindowSheetRectFt rect)
        {
            DrawLine(doc, sheet, new XYZ(rect.MinX, rect.MinY, 0d), new XYZ(rect.MaxX, rect.MinY, 0d));
            DrawLine(doc, sheet, new XYZ(rect.MaxX, rect.MinY, 0d), new XYZ(rect.MaxX, rect.MaxY, 0d));
            DrawLine(doc, sheet, new XYZ(rect.MaxX, rect.MaxY, 0d), new XYZ(rect.MinX, rect.MaxY, 0d));
            DrawLine(doc, sheet, new XYZ(rect.MinX, rect.MaxY, 0d), new XYZ(rect.MinX, rect.MinY, 0d));
        }

        /// <summary>
        /// Skips null or near-zero-length segments, since Line.CreateBound rejects curves that
        /// short. Any failure returns false without throwing, so one bad line does not stop a cell
        /// frame.
        /// </summary>
        private static bool DrawLine(Document doc, View view, XYZ start, XYZ end)
        {
            try
            {
                if (start == null || end == null || start.DistanceTo(end) < 1e-09)
                    return false;

                return doc.Create.NewDetailCurve(view, Line.CreateBound(start, end)) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads all sheet numbers each call, case-insensitively. A taken candidate gets the first
        /// free suffix from -2 upward. For example, if CD-50-WN-01 and CD-50-WN-01-2 both exist, it
        /// returns CD-50-WN-01-3.
        /// </summary>
        private static string GetUniqueSheetNumber(Document doc, string candidate)
        {
            var existing = new HashSet<string>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => s.SheetNumber != null)
                    .Select(s => s.SheetNumber),
                StringComparer.OrdinalIgnoreCase);

            if (!existing.Contains(candidate))
                return candidate;

            int suffix = 2;
            while (existing.Contains(candidate + "-" + suffix))
                suffix++;

            return candidate + "-" + suffix;
        }

        /// <summary>
        /// Checks that the union of all presentation elements lies inside the safe rectangle inset
        /// by 20 mm on every side, with the top edge lowered a further 12 mm. For example, a safe X
        /// range of 20–820 mm allows 40–800 mm. Text notes lying entirely at or above the heading
        /// limit are left out so the sheet heading does not count as overflow. No measurable
        /// elements means it fits. If extents cannot be read, it reports no fit and a collision.
        /// </summary>
        private static void AuditPlacementExtents(
            Document doc,
            ViewSheet sheet,
            WindowSheetRectFt safeRect,
            out bool fits,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY,
            out bool collision)
        {
            fits = false;
            minX = 0d;
            maxX = 0d;
            minY = 0d;
            maxY = 0d;
            collision = true;
            if (doc == null || sheet == null || safeRect == null)
                return;

            double insetFt = 20d / MmPerFoot;
            double headingFt = 12d / MmPerFoot;
            double headingLimitY = safeRect.MaxY - headingFt;
            double allowedMinX = safeRect.MinX + insetFt;
            double allowedMaxX = safeRect.MaxX - insetFt;
            double allowedMinY = safeRect.MinY + insetFt;
            double allowedMaxY = headingLimitY - insetFt;

            List<ElementId> all = CollectPresentationElements(doc, sheet);
            var measured = new List<ElementId>();
            for (int i = 0; i < all.Count; i++)
            {
                TextNote note = doc.GetElement(all[i]) as TextNote;
                if (note != null)
                {
                    BoundingBoxXYZ box = null;
                    try
                    {
                        box = note.get_BoundingBox(sheet);
                    }
                    catch
                    {
                    }

                    if (box != null && box.Min.Y >= headingLimitY - 0.0001)
                        continue;
                }

                measured.Add(all[i]);
            }

            if (measured.Count == 0)
            {
                fits = true;
                collision = false;
                return;
            }

            if (!TryGetElementsExtents(doc, sheet, measured, out minX, out maxX, out minY, out maxY))
                return;

            fits = minX >= allowedMinX - 1e-06
                && maxX <= allowedMaxX + 1e-06
                && minY >= allowedMinY - 1e-06
                && maxY <= allowedMaxY + 1e-06;
            collision = !fits;
        }

        /// <summary>
        /// Counts each element by kind before trying to delete it, so a failed deletion is still
        /// counted by kind but not in the returned total. Every viewport, text note, detail curve
        /// and filled region owned by the sheet is removed, not just those this engine created. The
        /// title block and the views behind the viewports remain.
        /// </summary>
        private static int DeletePresentationElements(
            Document doc,
            ViewSheet sheet,
            out int viewportCount,
            out int lineCount,
            out int textCount,
            out int regionCount)
        {
            viewportCount = 0;
            lineCount = 0;
            textCount = 0;
            regionCount = 0;
            int deleted = 0;

            List<ElementId> ids = CollectPresentationElements(doc, sheet);
            for (int i = 0; i < ids.Count; i++)
            {
                Element element = doc.GetElement(ids[i]);
                if (element == null)
                    continue;

                if (element is Viewport)
                    viewportCount++;
                else if (element is DetailCurve || element is CurveElement)
                    lineCount++;
                else if (element is TextNote)
                    textCount++;
                else if (element is FilledRegion)
                    regionCount++;

                try
                {
                    doc.Delete(ids[i]);
                    deleted++;
                }
                catch
                {
                }
            }

            return deleted;
        }

        /// <summary>
        /// Gathers the sheet's viewports and the text notes, detail curves and filled regions it
        /// owns, in that order. Numeric id values are used to drop duplicates. Each collector
        /// failure is ignored, so a partial list is still returned.
        /// </summary>
        private static List<ElementId> CollectPresentationElements(Document doc, ViewSheet sheet)
        {
            var ids = new List<ElementId>();
            var seen = new HashSet<long>();
            if (doc == null || sheet == null)
                return ids;

            foreach (ElementId viewportId in sheet.GetAllViewports())
            {
                if (seen.Add(GalroLiaElementIdCompat.GetValue(viewportId)))
                    ids.Add(viewportId);
            }

            try
            {
                foreach (Element element in new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(TextNote))
                    .WhereElementIsNotElementType())
                {
                    if (element != null && seen.Add(GalroLiaElementIdCompat.GetValue(element.Id)))
                        ids.Add(element.Id);
                }
            }
            catch
            {
            }

            try
            {
                foreach (Element element in new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(CurveElement))
                    .WhereElementIsNotElementType())
                {
                    if (element is DetailCurve && seen.Add(GalroLiaElementIdCompat.GetValue(element.Id)))
                        ids.Add(element.Id);
                }
            }
            catch
            {
            }

            try
            {
                foreach (Element element in new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(FilledRegion))
                    .WhereElementIsNotElementType())
                {
                    if (element != null && seen.Add(GalroLiaElementIdCompat.GetValue(element.Id)))
                        ids.Add(element.Id);
                }
            }
            catch
            {
            }

            return ids;
        }

        /// <summary>
        /// Unions viewport box outlines with element bounding boxes in sheet view, falling back to
        /// the element's model bounding box. The extremes start at opposite limits, so the first
        /// measured element sets them. It returns false when nothing could be measured, and the out
        /// values are then meaningless.
        /// </summary>
        private static bool TryGetElementsExtents(
            Document doc,
            ViewSheet sheet,
            List<ElementId> ids,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY)
        {
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;
            bool found = false;
            if (doc == null || ids == null)
                return false;

            for (int i = 0; i < ids.Count; i++)
            {
                Element element = doc.GetElement(ids[i]);
                if (element == null)
                    continue;

                Viewport viewport = element as Viewport;
                if (viewport != null)
                {
                    try
                    {
                        Outline outline = viewport.GetBoxOutline();
                        minX = Math.Min(minX, outline.MinimumPoint.X);
                        maxX = Math.Max(maxX, outline.MaximumPoint.X);
                        minY = Math.Min(minY, outline.MinimumPoint.Y);
                        maxY = Math.Max(maxY, outline.MaximumPoint.Y);
                        found = true;
                        continue;
                    }
                    catch
                    {
                    }
                }

                BoundingBoxXYZ box = null;
                try
                {
                    if (sheet != null)
                        box = element.get_BoundingBox(sheet);
                }
                catch
                {
                }

                if (box == null)
                {
                    try
                    {
                        box = element.get_BoundingBox(null);
                    }
                    catch
                    {
                    }
                }

                if (box != null)
                {
                    minX = Math.Min(minX, box.Min.X);
                    maxX = Math.Max(maxX, box.Max.X);
                    minY = Math.Min(minY, box.Min.Y);
                    maxY = Math.Max(maxY, box.Max.Y);
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Writes one reflow record per sheet for diagnosis only. The logged safe bounds subtract
        /// the same 20 mm inset as AuditPlacementExtents. The logged safeMaxY does not include the
        /// 12 mm heading allowance that the audit also subtracts.
        /// </summary>
        private static void AppendPhysicalReflowAudit(
            StringBuilder log,
            ViewSheet sheet,
            string category,
            int itemCount,
            int initialColumns,
            double initialGridWidthMm,
            bool initialFits,
            bool reflowRequired,
            int deletedTotal,
            int deletedViewports,
            int deletedLines,
            int deletedTexts,
            int deletedRegions,
            int finalColumns,
            int finalRows,
            double finalGridWidthMm,
            double finalMinXMm,
            double finalMaxXMm,
            double finalMinYMm,
            double finalMaxYMm,
            WindowSheetRectFt safeRect,
            bool collision,
            bool staleGeometry,
            bool reflowPassed)
        {
            if (log == null)
                return;

            const double insetMm = 20d;
            log.AppendLine();
            log.AppendLine("PHYSICAL PRESENTATION REFLOW AUDIT");
            log.AppendLine("----------------------------------");
            log.AppendLine("Sheet=" + (sheet == null ? "" : sheet.SheetNumber ?? ""));
            log.AppendLine("Category=" + category);
            log.AppendLine("items=" + itemCount);
            log.AppendLine("initialColumns=" + initialColumns);
            log.AppendLine("initialActualGridWidthMm=" + initialGridWidthMm.ToString("0.###"));
            log.AppendLine("initialFits=" + (initialFits ? "yes" : "no"));
            log.AppendLine("reflowRequired=" + (reflowRequired ? "yes" : "no"));
            log.AppendLine("oldPresentationElementsDeleted=" + deletedTotal);
            log.AppendLine("oldViewportsDeleted=" + deletedViewports);
            log.AppendLine("oldDetailLinesDeleted=" + deletedLines);
            log.AppendLine("oldTextNotesDeleted=" + deletedTexts);
            log.AppendLine("oldFilledRegionsDeleted=" + deletedRegions);
            log.AppendLine("finalColumns=" + finalColumns);
            log.AppendLine("finalRows=" + finalRows);
            log.AppendLine("finalActualGridWidthMm=" + finalGridWidthMm.ToString("0.###"));
            log.AppendLine("finalActualGridMinX=" + finalMinXMm.ToString("0.###"));
            log.AppendLine("finalActualGridMaxX=" + finalMaxXMm.ToString("0.###"));
            log.AppendLine("finalActualGridMinY=" + finalMinYMm.ToString("0.###"));
            log.AppendLine("finalActualGridMaxY=" + finalMaxYMm.ToString("0.###"));
            if (safeRect != null)
            {
                log.AppendLine("safeMinX=" + (safeRect.MinX * MmPerFoot + insetMm).ToString("0.###"));
                log.AppendLine("safeMaxX=" + (safeRect.MaxX * MmPerFoot - insetMm).ToString("0.###"));
                log.AppendLine("safeMinY=" + (safeRect.MinY * MmPerFoot + insetMm).ToString("0.###"));
                log.AppendLine("safeMaxY=" + (safeRect.MaxY * MmPerFoot - insetMm).ToString("0.###"));
            }
            log.AppendLine("titleBlockCollision=" + (collision ? "yes" : "no"));
            log.AppendLine("staleGeometryRemaining=" + (staleGeometry ? "yes" : "no"));
            log.AppendLine("reflowPassed=" + (reflowPassed ? "yes" : "no"));
        }

        private static double MmToFeet(double mm)
        {
            return mm / MmPerFoot;
        }

        /// <summary>
        /// Logs each viewport's margins to the uninset safe rectangle in millimetres. A tolerance
        /// of 0.0001 ft (about 0.03 mm) absorbs rounding, and a viewport outside the rectangle is
        /// logged as a title block collision.
        /// </summary>
        private static void AppendSafeAreaAudit(Document doc, ViewSheet sheet, WindowSheetRectFt safeRect, StringBuilder log)
        {
            if (doc == null || sheet == null || safeRect == null || log == null)
                return;

            foreach (ElementId viewportId in sheet.GetAllViewports())
            {
                Viewport viewport = doc.GetElement(viewportId) as Viewport;
                if (viewport == null)
                    continue;

                Outline outline;
                try
                {
                    outline = viewport.GetBoxOutline();
                }
                catch
                {
                    continue;
                }

                double minX = outline.MinimumPoint.X;
                double maxX = outline.MaximumPoint.X;
                double minY = outline.MinimumPoint.Y;
                double maxY = outline.MaximumPoint.Y;
                bool inside = minX >= safeRect.MinX - 0.0001
                    && maxX <= safeRect.MaxX + 0.0001
                    && minY >= safeRect.MinY - 0.0001
                    && maxY <= safeRect.MaxY + 0.0001;

                log.AppendLine();
                log.AppendLine("SAFE AREA AUDIT");
                log.AppendLine("---------------");
                log.AppendLine("Element/ViewId=" + GalroLiaElementIdCompat.GetValue(viewport.ViewId));
                log.AppendLine("Sheet=" + sheet.SheetNumber);
                log.AppendLine("LeftMm=" + ((minX - safeRect.MinX) * MmPerFoot).ToString("0.###"));
                log.AppendLine("RightMm=" + ((safeRect.MaxX - maxX) * MmPerFoot).ToString("0.###"));
                log.AppendLine("TopMm=" + ((safeRect.MaxY - maxY) * MmPerFoot).ToString("0.###"));
                log.AppendLine("BottomMm=" + ((minY - safeRect.MinY) * MmPerFoot).ToString("0.###"));
                log.AppendLine("InsideSafeDrawingRect=" + (inside ? "yes" : "no"));
                log.AppendLine("TitleBlockCollision=" + (inside ? "no" : "yes"));
            }
        }

        /// <summary>
        /// Only scales 25, 50, 75 and 100 are tallied. A view placed at any other allowed scale
        /// appears in no scale count.
        /// </summary>
        private static void CountScale(WindowPresentationRunResult result, int scale)
        {
            if (scale == 25)
            {
                result.Scale25Count++;
                return;
            }

            if (scale == 50)
            {
                result.Scale50Count++;
                return;
            }

            if (scale == 75)
            {
                result.Scale75Count++;
                return;
            }

            if (scale == 100)
                result.Scale100Count++;
        }

        /// <summary>
        /// The file name carries a timestamp to the second, so two runs in the same second get the
        /// same path.
        /// </summary>
        private static string GetLogPath()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "WindowPresentationSheets_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        }

        /// <summary>
        /// Logs only items that did not pass placement and have a failure reason. Successful items
        /// produce no block.
        /// </summary>
        private static void AppendItemLog(StringBuilder log, WindowPresentationItem item)
        {
            if (string.IsNullOrEmpty(item.FailureReason) || item.PlacementPassed)
                return;

            log.AppendLine("DOOR COMPACT PRESENTATION ITEM");
            log.AppendLine("------------------------------");
            log.AppendLine("sheetNumber=" + (item.SheetNumber ?? string.Empty));
            log.AppendLine("cellIndex=" + item.CellIndex);
            log.AppendLine("windowCode=" + (item.Code ?? string.Empty));
            log.AppendLine("widthMm=" + (int)Math.Round(item.WidthMm));
            log.AppendLine("heightMm=" + (int)Math.Round(item.HeightMm));
            log.AppendLine("quantity=" + item.Quantity);
            log.AppendLine("selectedScale=" + item.SelectedScale);
            log.AppendLine("viewportBoxWidthMm=" + item.ViewportActualWidthMm.ToString("0.###"));
            log.AppendLine("viewportBoxHeightMm=" + item.ViewportActualHeightMm.ToString("0.###"));
            log.AppendLine("viewportFitsCompactCell=" + (item.ViewportFitsCell ? "yes" : "no"));
            log.AppendLine("viewportCentred=" + (item.ViewportCentred ? "yes" : "no"));
            log.AppendLine("oversized=" + (item.Oversized ? "yes" : "no"));
            log.AppendLine("usedSymbolicFallback=" + (item.UsedSymbolicFallback ? "yes" : "no"));
            log.AppendLine("placementPassed=" + (item.PlacementPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (item.FailureReason ?? string.Empty));
            log.AppendLine();
        }

        /// <summary>
        /// The log must be non-null here; every caller replaces a null log before reaching this
        /// point.
        /// </summary>
        private static void WritePerformanceSummary(StringBuilder log, WindowPresentationRunResult result)
        {
            log.AppendLine("WINDOW PRESENTATION PERFORMANCE");
            log.AppendLine("-----------------------------");
            log.AppendLine("sheetStructureDurationMs=" + result.SheetStructureDurationMs);
            log.AppendLine("viewportDurationMs=" + result.ViewportDurationMs);
            log.AppendLine("textDurationMs=" + result.TextDurationMs);
            log.AppendLine("totalDurationMs=" + result.TotalDurationMs);
            log.AppendLine("explicitRegenerateCount=" + result.ExplicitRegenerateCount);
            log.AppendLine("sheetCount=" + result.SheetCount);
            log.AppendLine("placedViewCount=" + result.PlacedViewCount);
            log.AppendLine("failedCount=" + result.FailedCount);
            log.AppendLine("textNoteCount=" + result.TextNoteCount);
            log.AppendLine("scale25Count=" + result.Scale25Count);
            log.AppendLine("scale50Count=" + result.Scale50Count);
            log.AppendLine("scale75Count=" + result.Scale75Count);
            log.AppendLine("scale100Count=" + result.Scale100Count);
            log.AppendLine("columnCountPerSheet=" + result.ColumnCountPerSheet);
            log.AppendLine("rowCountPerSheet=" + result.RowCountPerSheet);
            log.AppendLine("titleBlockFamily=" + (result.TitleBlockFamilyName ?? string.Empty));
            log.AppendLine("titleBlockType=" + (result.TitleBlockTypeName ?? string.Empty));
            log.AppendLine("performancePassed=" + (result.PerformancePassed ? "yes" : "no"));
            log.AppendLine("performanceFailureReason=" + (result.PerformanceFailureReason ?? string.Empty));
            log.AppendLine();
        }

        private static void AppendComposeSummary(StringBuilder log, WindowPresentationRunResult result, int expectedPlaceable)
        {
            log.AppendLine("WINDOW PRESENTATION SUMMARY");
            log.AppendLine("---------------------------");
            log.AppendLine("expectedPlaceable=" + expectedPlaceable);
            log.AppendLine("placedViewCount=" + result.PlacedViewCount);
            log.AppendLine("failedCount=" + result.FailedCount);
            log.AppendLine("sheetCount=" + result.SheetCount);
            log.AppendLine("summaryPassed=" + (result.SummaryPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
            log.AppendLine("logPath=" + (result.LogPath ?? string.Empty));
            log.AppendLine();
        }

        /// <summary>
        /// Links a created text note to its sheet and to the rectangle whose centre it should end
        /// up on. Role, code and cell index identify the note; wrap settings are stored with it.
        /// </summary>
        private sealed class WindowTextPlacement
        {
            public ElementId TextNoteId;
            public ElementId SheetId;
            public WindowSheetRectFt TargetRect;
            public string Role;
            public string Code;
            public int CellIndex;
            public bool Wrap;
            public double WrapWidthFt;
        }
    }
}
