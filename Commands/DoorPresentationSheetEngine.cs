/*
 * Lays out door presentation sheets in which each door legend section view gets a cell: a grey
 * header with code, quantity and type name, a scaled viewport, and a four-row data table.
 * ComposePresentationSheets first finds items, discovering them from legend views when none are
 * passed. It drops unusable source views, then works inside one transaction group: it prepares
 * text, region and viewport types, optionally deletes earlier sheets, probes the title block for
 * its safe area, builds sheets in batches with a column-reducing reflow, and finally centres every
 * recorded text note in one pass. PlaceIntoSharedOpenings writes door cells into pages already
 * laid out by GalroLiaOpeningsComposer. Text notes are queued as TextPlacement entries while
 * drawing and are moved only after a regenerate, when their bounding boxes can be measured.
 * Counters, timings and per-item state build up in a DoorPresentationRunResult and a StringBuilder
 * log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public static class DoorPresentationSheetEngine
    {
        const bool PerformanceDiagnostics = false;
        /// <summary>
        /// Matches a D followed only by digits, ignoring case, such as "D7" or "d12" but not "D7A"
        /// or "D-7". ParseDoorCodeNumber and NormalizeDoorCode use it to decide whether a code has
        /// a numeric part.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex DoorCodeRegex = new System.Text.RegularExpressions.Regex(@"^D\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Records a text note created during layout, with the sheet rectangle whose centre it
        /// should end up on. Ids are stored rather than elements, so CentreTextNotesBatch can fetch
        /// each note again after later transactions and skip any that were deleted in between.
        /// </summary>
        sealed class TextPlacement
        {
            public ElementId TextNoteId;
            public ElementId SheetId;
            public DoorSheetRectFt TargetRect;
            public string FieldName;
            public string ParentCode;
            public int CellIndex;
            public bool FitToWidth;
            public double MaxWidthMm;
        }

        /// <summary>
        /// Picks a title block, then hands off to ComposePresentationSheets with the built-in name
        /// and number prefixes and prior-sheet deletion turned on. When no title block can be found
        /// it returns at once with the reason, and no log path, durations or performance report are
        /// set on that path.
        /// </summary>
        public static DoorPresentationRunResult CreatePresentationSheets(Document doc, View activeView, List<DoorPresentationItem> items, StringBuilder log)
        {
            FamilySymbol titleBlock;
            string reason;
            var runResult = new DoorPresentationRunResult();
            // The search order is: the title block on an existing door presentation sheet, then
            // the one on the active view if that view is a sheet, then a type whose names mention
            // A1 or 841, then the first title block type in the document.
            if (!TryResolveTitleBlock(doc, activeView, out titleBlock, out reason, runResult))
            {
                if (log == null) log = new StringBuilder();
                log.AppendLine("Title block resolution failed: " + reason);
                runResult.FailureReason = reason;
                runResult.SummaryPassed = false;
                return runResult;
            }

            // Passing true removes door sheets from earlier runs before the new ones are numbered,
            // so the sequence can start again at 01.
            return ComposePresentationSheets(doc, titleBlock, items, "CD DOOR PRESENTATION", "CD-50-DR-", log, true);
        }

        /// <summary>
        /// Runs the full sheet build and returns a result whose SummaryPassed is true only when at
        /// least one viewport was placed. Each early return (null document, null title block, no
        /// items, nothing placeable) still stops the total timer and appends the performance
        /// report, so the log always ends with timings. Items that fail individually are counted in
        /// FailedCount but do not by themselves clear SummaryPassed. Any exception inside the
        /// transaction group rolls back every sheet made in this run.
        /// </summary>
        public static DoorPresentationRunResult ComposePresentationSheets(Document doc, FamilySymbol titleBlock, List<DoorPresentationItem> items, string sheetNamePrefix, string sheetNumberPrefix, StringBuilder log, bool deletePriorPluginSheets)
        {
            // A fresh settings object per run matters because CreateSheetBatches overwrites
            // CellGapMm with each sheet plan's gutter, and that value would otherwise carry into
            // the next run.
            var settings = new DoorPresentationSettings();
            var runResult = new DoorPresentationRunResult();
            // Only the path is built here, which also creates the temp subfolder; the log text
            // itself builds up in the StringBuilder.
            runResult.LogPath = BuildLogPath();
            if (log == null) log = new StringBuilder();
            Stopwatch totalWatch = Stopwatch.StartNew();
            log.AppendLine("Door Presentation Sheet Engine — Compose");
            log.AppendLine("Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            log.AppendLine("sheetNamePrefix=" + sheetNamePrefix);
            log.AppendLine("sheetNumberPrefix=" + sheetNumberPrefix);
            log.AppendLine();

            if (doc == null)
            {
                runResult.FailureReason = "Document is null.";
                runResult.SummaryPassed = false;
                totalWatch.Stop();
                runResult.TotalDurationMs = totalWatch.ElapsedMilliseconds;
                AppendPerformanceReport(log, runResult);
                return runResult;
            }

            if (titleBlock == null)
            {
                runResult.FailureReason = "TitleBlock is null.";
                runResult.SummaryPassed = false;
                totalWatch.Stop();
                runResult.TotalDurationMs = totalWatch.ElapsedMilliseconds;
                AppendPerformanceReport(log, runResult);
                return runResult;
            }

            // Empty prefixes fall back to the same defaults CreatePresentationSheets passes, so
            // sheet numbering and deletion never work with a blank prefix.
            if (string.IsNullOrEmpty(sheetNamePrefix))
                sheetNamePrefix = "CD DOOR PRESENTATION";
            if (string.IsNullOrEmpty(sheetNumberPrefix))
                sheetNumberPrefix = "CD-50-DR-";

            runResult.TitleBlockFamilyName = titleBlock.Family != null ? titleBlock.Family.Name : "";
            runResult.TitleBlockTypeName = titleBlock.Name ?? "";

            // An empty or null list means the caller left the choice to the document: every door
            // legend section view yields at most one item per door code.
            if (items == null || items.Count == 0)
                items = DiscoverPresentationItems(doc, log);

            if (items == null || items.Count == 0)
            {
                runResult.FailureReason = "No door presentation items.";
                runResult.SummaryPassed = false;
                totalWatch.Stop();
                runResult.TotalDurationMs = totalWatch.ElapsedMilliseconds;
                AppendPerformanceReport(log, runResult);
                return runResult;
            }

            // Fills missing family, type and size data from a placed door whose type mark matches
            // the item code. The call is repeated for discovered items, which already ran it;
            // blanks-only filling makes that harmless, though the representative door id is set
            // again.
            for (int orderedIndex = 0; orderedIndex < items.Count; orderedIndex++)
                EnsureItemMetadata(doc, items[orderedIndex]);

            LogPresentationData(doc, items, log);

            // Committed on its own before the transaction group opens, so this visibility change
            // on the legend views stays even if the composition below is rolled back.
            using (var legendTx = new Transaction(doc, "Ensure Dimensions visible on door legend views"))
            {
                legendTx.Start();
                GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(doc, "CD DOOR - ", log);
                GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(doc, "AI_DOOR_LEGEND_", log);
                legendTx.Commit();
            }
            // Every input item goes into the result, including those about to be marked
            // SourceViewMissing or SourceViewNotSection, so callers can see why an item produced
            // nothing.
            runResult.Items.AddRange(items);
            // Returns only items with a section view as source, sorted by door number, width,
            // height and code. That sorted order fixes which cell and sheet each door lands in.
            List<DoorPresentationItem> placeable = ReclassifyUnavailableSourceViews(doc, items, runResult, log);
            int expectedPlaceable = placeable.Count;
            log.AppendLine("placeableItemCount=" + expectedPlaceable);
            log.AppendLine();

            if (expectedPlaceable == 0)
            {
                runResult.FailureReason = "No placeable door source views.";
                runResult.SummaryPassed = false;
                totalWatch.Stop();
                runResult.TotalDurationMs = totalWatch.ElapsedMilliseconds;
                AppendPerformanceReport(log, runResult);
                return runResult;
            }

            // Shared by every sheet in the run; notes are appended while drawing and centred
            // together at the end, which avoids a regenerate per note.
            List<TextPlacement> textPlacements = new List<TextPlacement>();
            Stopwatch viewportWatch = new Stopwatch();
            Stopwatch textWatch = new Stopwatch();

            // Groups every sub-transaction below into one undo step. Assimilate merges them on
            // success; the catch block rolls the whole group back, so a failure leaves no
            // half-built sheets behind.
            using (var tg = new TransactionGroup(doc, "Compose Door Presentation Sheets"))
            {
                tg.Start();
                try
                {
                    // The text note types, the untitled viewport type and the header fill type
                    // must exist before any sheet is drawn, because later code finds them by name
                    // and falls back to defaults or no fill when they are missing.
                    using (var txSetup = new Transaction(doc, "Prepare door presentation types"))
                    {
                        txSetup.Start();
                        EnsureTextTypes(doc);
                        EnsureNoTitleViewportType(doc);
                        GetOrCreateFilledRegionType(doc);
                        txSetup.Commit();
                    }

                    // Removes sheets whose number and name both start with the caller's prefixes
                    // or with either built-in pair. A sheet that matches only the number prefix or
                    // only the name prefix is kept.
                    if (deletePriorPluginSheets)
                    {
                        using (var txDel = new Transaction(doc, "Delete prior door presentation sheets"))
                        {
                            txDel.Start();
                            DeletePriorDoorSheets(doc);
                            DeletePriorCdSheetsByPrefix(doc, sheetNumberPrefix, sheetNamePrefix);
                            DeletePriorCdSheetsByPrefix(doc, "CD-50-DR-", "CD DOOR PRESENTATION");
                            DeletePriorCdSheetsByPrefix(doc, "AI-D-", "AI Door Presentation");
                            txDel.Commit();
                        }
                    }

                    GalroLiaTitleBlockLayoutProfile tbProfileDoor = null;
                    // A temporary sheet is created, analysed for the title block's safe drawing
                    // area and deleted in the same committed transaction, so the layout size is
                    // known before any real sheet exists. The symbol is activated first because
                    // ViewSheet.Create needs an active title block type.
                    using (var txAnalyze = new Transaction(doc, "Analyze title block for door sheets"))
                    {
                        txAnalyze.Start();
                        if (!titleBlock.IsActive)
                        {
                            titleBlock.Activate();
                            doc.Regenerate();
                        }
                        ViewSheet probeSheet = ViewSheet.Create(doc, titleBlock.Id);
                        tbProfileDoor = GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, probeSheet, log);
                        doc.Delete(probeSheet.Id);
                        txAnalyze.Commit();
                    }

                    // This watch also covers viewport work, which viewportWatch times separately
                    // inside. Sheet structure time is the difference, clamped at zero; for example
                    // 900 ms total with 650 ms of viewports gives 250 ms.
                    Stopwatch sheetBatchWatch = Stopwatch.StartNew();
                    CreateSheetBatches(doc, titleBlock, placeable, settings, runResult, log, textPlacements, viewportWatch, sheetNamePrefix, sheetNumberPrefix, tbProfileDoor);
                    sheetBatchWatch.Stop();
                    runResult.ViewportDurationMs = viewportWatch.ElapsedMilliseconds;
                    runResult.SheetStructureDurationMs = Math.Max(0L, sheetBatchWatch.ElapsedMilliseconds - viewportWatch.ElapsedMilliseconds);

                    // Runs after every sheet transaction has committed, so it measures final
                    // geometry. Notes deleted during a reflow still have entries in the list, and
                    // the batch skips them because their ids no longer resolve.
                    using (var txText = new Transaction(doc, "Batch centre door presentation text"))
                    {
                        txText.Start();
                        textWatch.Start();
                        CentreTextNotesBatch(doc, textPlacements, runResult, log, settings);
                        textWatch.Stop();
                        runResult.TextDurationMs = textWatch.ElapsedMilliseconds;
                        txText.Commit();
                    }

                    tg.Assimilate();
                    runResult.SummaryPassed = (runResult.PlacedViewCount > 0);
                    runResult.PerformancePassed = true;
                }
                catch (Exception ex)
                {
                    // The group may already be closed if the exception came after Assimilate,
                    // hence the status check before RollBack. The earlier dimension-visibility
                    // transaction is outside the group and is not undone.
                    if (tg.GetStatus() == TransactionStatus.Started)
                        tg.RollBack();

                    runResult.FailureReason = ex.Message;
                    runResult.SummaryPassed = false;
                    runResult.PerformancePassed = false;
                    runResult.PerformanceFailureReason = ex.Message;
                    log.AppendLine("FATAL=" + ex);
                }
            }

            totalWatch.Stop();
            runResult.TotalDurationMs = totalWatch.ElapsedMilliseconds;
            AppendPerformanceReport(log, runResult);
            // The summary block is written only on this path; the early returns above log just the
            // performance report.
            AppendSummary(log, runResult, expectedPlaceable);
            return runResult;
        }

        /// <summary>
        /// Fills door cells in pages that GalroLiaOpeningsComposer has already laid out. Each page
        /// carries its sheet, safe rectangle, grid size and assigned cells. Only cells with
        /// category "Door" whose ItemIndex falls inside the placeable list are used, and ItemIndex
        /// indexes the sorted placeable list rather than the input list. Doors that fit no scale
        /// are failed instead of getting their own sheet. Everything runs in one transaction group
        /// that is rolled back on any exception.
        /// </summary>
        public static DoorPresentationRunResult PlaceIntoSharedOpenings(
            Document doc,
            List<DoorPresentationItem> items,
            List<GalroLiaOpeningsComposer.PresentationSheetContext> pages,
            StringBuilder log,
            bool drawSharedTitles)
        {
            // Fixed cell sizes for the shared layout: 170 × 132 mm with an 8 mm gap. Cell sizes
            // from the page are capped to these below, so a larger page cell still gets a 170 ×
            // 132 mm door cell.
            var settings = new DoorPresentationSettings();
            settings.PreferredCellWidthMm = 170.0;
            settings.PreferredCellHeightMm = 132.0;
            settings.MinimumCellWidthMm = 170.0;
            settings.MinimumCellHeightMm = 132.0;
            settings.CellGapMm = 8.0;

            var runResult = new DoorPresentationRunResult();
            if (log == null) log = new StringBuilder();
            runResult.LogPath = BuildLogPath();
            // A null input returns at once, with no performance report and no log entry.
            if (doc == null || items == null || pages == null)
            {
                runResult.SummaryPassed = false;
                runResult.FailureReason = "Shared openings context null.";
                return runResult;
            }

            List<DoorPresentationItem> placeable = ReclassifyUnavailableSourceViews(doc, items, runResult, log);
            runResult.Items.AddRange(items);
            List<TextPlacement> textPlacements = new List<TextPlacement>();
            Stopwatch viewportWatch = new Stopwatch();
            // HashSet.Add returns false for a sheet that already has a heading, so several pages
            // sharing one sheet get the heading once.
            HashSet<long> drawnTitleSheetIds = new HashSet<long>();

            using (var tg = new TransactionGroup(doc, "Place Door Panels On Shared Openings"))
            {
                tg.Start();
                try
                {
                    using (var txSetup = new Transaction(doc, "Prepare door types for shared openings"))
                    {
                        txSetup.Start();
                        EnsureTextTypes(doc);
                        EnsureNoTitleViewportType(doc);
                        GetOrCreateFilledRegionType(doc);
                        txSetup.Commit();
                    }

                    // Read after the setup transaction has ensured the type. When none is found
                    // this is InvalidElementId, and AssignViewportType then leaves the viewport
                    // type unchanged unless its own helper succeeds.
                    ElementId noTitleViewportTypeIdDoor = FindNoTitleViewportType(doc);
                    List<DoorPresentationItem> assignedItems = new List<DoorPresentationItem>();

                    using (var tx = new Transaction(doc, "Place door panels into shared cells"))
                    {
                        tx.Start();
                        for (int sheetIndex = 0; sheetIndex < pages.Count; sheetIndex++)
                        {
                            GalroLiaOpeningsComposer.PresentationSheetContext page = pages[sheetIndex];
                            if (page == null || page.Sheet == null)
                                continue;

                            // A copy of the page's safe rectangle in the local rectangle type,
                            // which the grid and zone helpers expect.
                            DoorSheetRectFt region = new DoorSheetRectFt
                            {
                                MinX = page.SafeRectFt.MinX,
                                MaxX = page.SafeRectFt.MaxX,
                                MinY = page.SafeRectFt.MinY,
                                MaxY = page.SafeRectFt.MaxY
                            };

                            // The heading number is the page position plus one, so the second page
                            // reads "— SHEET 2" even if it shares a sheet with the first.
                            if (drawSharedTitles && drawnTitleSheetIds.Add(GalroLiaElementIdCompat.GetValue(page.Sheet.Id)))
                            {
                                DrawSharedSheetHeading(doc, page.Sheet, region, settings, sheetIndex + 1, runResult, textPlacements);
                            }

                            // These are overwritten on every page, so the result ends up with the
                            // last page's grid. SheetCount is the page count whatever the number
                            // of distinct sheets.
                            runResult.ColumnCountPerSheet = page.Columns;
                            runResult.RowCountPerSheet = page.Rows;
                            runResult.SheetCount = Math.Max(runResult.SheetCount, pages.Count);

                            for (int ci = 0; ci < page.AssignedCells.Count; ci++)
                            {
                                GalroLiaOpeningsComposer.PresentationCell cell = page.AssignedCells[ci];
                                if (cell == null || !string.Equals(cell.Category, "Door", StringComparison.OrdinalIgnoreCase) ||
                                    cell.ItemIndex < 0 || cell.ItemIndex >= placeable.Count)
                                {
                                    continue;
                                }

                                DoorPresentationItem item = placeable[cell.ItemIndex];
                                // A page cell of 200 × 150 mm becomes 170 × 132 mm here, while a
                                // smaller cell keeps its own size.
                                double cellW = Math.Min(cell.PanelWidthMm, settings.PreferredCellWidthMm);
                                double cellH = Math.Min(cell.PanelHeightMm, settings.PreferredCellHeightMm);

                                // assignedItems plays the oversized-list role: PlaceDoorItemBundle
                                // adds any door whose viewport does not fit even at 1:100.
                                PlaceDoorItemBundle(doc, page.Sheet, region, page.Columns, page.Rows,
                                    cellW, cellH, noTitleViewportTypeIdDoor, cell.CellIndex,
                                    item, settings, runResult, log, assignedItems, textPlacements, viewportWatch);
                            }
                        }

                        // Doors that fit no allowed scale in their shared cell get no oversize
                        // sheet here, so they are recorded as failed.
                        foreach (DoorPresentationItem unplaced in assignedItems)
                        {
                            unplaced.PlacementPassed = false;
                            unplaced.FailureReason = "OversizedInSharedCell";
                            runResult.FailedCount++;
                            AppendPresentationItemDiagnostic(log, unplaced);
                        }

                        tx.Commit();
                    }

                    // Centring needs its own transaction after the placement transaction has
                    // committed, because it regenerates and measures the final note positions.
                    using (var txText = new Transaction(doc, "Centre shared openings door text"))
                    {
                        txText.Start();
                        CentreTextNotesBatch(doc, textPlacements, runResult, log, settings);
                        txText.Commit();
                    }

                    tg.Assimilate();
                    runResult.SummaryPassed = (runResult.PlacedViewCount > 0);
                    runResult.PerformancePassed = true;
                }
                catch (Exception ex)
                {
                    // Unlike ComposePresentationSheets, this path sets neither
                    // PerformanceFailureReason nor timings, but it still appends the performance
                    // report below.
                    if (tg.GetStatus() == TransactionStatus.Started)
                        tg.RollBack();
                    runResult.FailureReason = ex.Message;
                    runResult.SummaryPassed = false;
                    log.AppendLine("sharedDoorPlaceFATAL=" + ex);
                }
            }

            AppendPerformanceReport(log, runResult);
            return runResult;
        }

        /// <summary>
        /// Draws the shared sheet title centred in a band at the top of the safe rectangle. The
        /// band height comes from settings.SheetHeadingBandHeightMm. Pages after the first get " —
        /// SHEET n" appended. The note is queued for centring with the band width as its recorded
        /// maximum width and fit-to-width off.
        /// </summary>
        static void DrawSharedSheetHeading(
            Document doc,
            ViewSheet sheet,
            DoorSheetRectFt rect,
            DoorPresentationSettings settings,
            int pageIndex,
            DoorPresentationRunResult runResult,
            List<TextPlacement> textPlacements)
        {
            TextNoteType type = GetTextNoteTypeByName(doc, "GALROLIA Sheet Heading 4.0mm", "AI Sheet Heading 4.0mm");

            string heading = "DOOR AND WINDOW SCHEDULE AND ELEVATIONS";
            if (pageIndex > 1)
                heading += " — SHEET " + pageIndex;

            DoorSheetRectFt headingBand = new DoorSheetRectFt
            {
                MinX = rect.MinX,
                MaxX = rect.MaxX,
                MaxY = rect.MaxY,
                MinY = rect.MaxY - MmToFt(settings.SheetHeadingBandHeightMm)
            };

            TextNote tn = CreateTextCentredInRegion(doc, sheet, headingBand.Centre, heading, type);
            if (tn != null)
            {
                runResult.TextNoteCount++;
                AddTextPlacement(textPlacements, tn, sheet, headingBand, "SheetHeading", string.Empty, 0, false, headingBand.Width);
            }
        }

        /// <summary>
        /// Finds door legend section views and turns them into one item per door code. Views are
        /// non-template sections whose names GalroLiaLegendViewNames accepts, ordered by name. When
        /// several views give the same code, a canonical name beats a non-canonical one. Between
        /// equally canonical views, one listed in the output registry wins, and after that the
        /// lower element id wins. Each kept item gets its quantity from the count of placed doors
        /// whose type mark has that code.
        /// </summary>
        public static List<DoorPresentationItem> DiscoverPresentationItems(Document doc, StringBuilder log)
        {
            var list = new List<DoorPresentationItem>();
            if (doc == null) return list;

            var sections = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSection))
                .Cast<ViewSection>()
                .Where(v => v != null && !v.IsTemplate && v.Name != null
                    && GalroLiaLegendViewNames.IsDoorLegendViewName(v.Name))
                .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Ids of views listed in GalroLiaOutputRegistry under the kind "DoorLegend", stored as
            // integer values so they can be compared with view ids during the tie-break.
            HashSet<long> oldDoorSourceViewUniqueIds = new HashSet<long>();
            List<GalroLiaOutputRegistry.OutputRecord> outputRecords = GalroLiaOutputRegistry.DiscoverByKind(doc, "DoorLegend");
            for (int ri = 0; ri < outputRecords.Count; ri++)
            {
                if (outputRecords[ri] != null)
                    oldDoorSourceViewUniqueIds.Add(GalroLiaElementIdCompat.GetValue(outputRecords[ri].ElementId));
            }

            // Counted once up front so each view costs a dictionary lookup rather than a new pass
            // over every door in the model.
            Dictionary<string, int> quantities = CountDoorTypeInstances(doc);
            Dictionary<string, DoorPresentationItem> byCode = new Dictionary<string, DoorPresentationItem>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < sections.Count; i++)
            {
                ViewSection section = sections[i];
                // Anything after the first space is dropped before normalising. For example a raw
                // code "d12_2 Left" becomes "d12_2", and ExtractDoorCode then turns it into "D12".
                string rawCode = GalroLiaLegendViewNames.ExtractDoorCode(section.Name);
                int sp = rawCode.IndexOf(' ');
                if (sp > 0)
                    rawCode = rawCode.Substring(0, sp);

                string code = ExtractDoorCode(rawCode);
                if (string.IsNullOrWhiteSpace(code))
                    continue;

                DoorPresentationItem existing;
                bool preferCandidate = false;
                // The first view seen for a code is always taken; later views replace it only when
                // the rules below prefer them.
                if (!byCode.TryGetValue(code, out existing))
                {
                    preferCandidate = true;
                }
                else
                {
                    string candidateName = section.Name;
                    string existingName = existing.SourceViewName;
                    // A view named exactly "AI_DOOR_LEGEND_D12" or "CD DOOR - D12", ignoring case,
                    // counts as canonical for code D12.
                    string canonicalName = "AI_DOOR_LEGEND_" + code;
                    string cdName = "CD DOOR - " + code;
                    bool candidateIsCanonical = string.Equals(candidateName, canonicalName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(candidateName, cdName, StringComparison.OrdinalIgnoreCase);
                    bool existingIsCanonical = string.Equals(existingName, canonicalName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(existingName, cdName, StringComparison.OrdinalIgnoreCase);

                    if (candidateIsCanonical && !existingIsCanonical)
                    {
                        preferCandidate = true;
                    }
                    else if (candidateIsCanonical == existingIsCanonical)
                    {
                        // Same canonical status: a registered view beats an unregistered one. If
                        // both or neither are registered, the lower element id wins, so the choice
                        // does not depend on the name order of the views.
                        bool candidateOld = oldDoorSourceViewUniqueIds.Contains(GalroLiaElementIdCompat.GetValue(section.Id));
                        bool existingOld = oldDoorSourceViewUniqueIds.Contains(GalroLiaElementIdCompat.GetValue(existing.SourceViewId));
                        if (candidateOld && !existingOld)
                            preferCandidate = true;
                        else if (candidateOld == existingOld &&
                            GalroLiaElementIdCompat.GetValue(section.Id) < GalroLiaElementIdCompat.GetValue(existing.SourceViewId))
                        {
                            preferCandidate = true;
                        }
                    }
                }

                if (preferCandidate)
                {
                    // Both scale fields start at the view's current scale. Placement later changes
                    // SelectedScale and may change the view's scale itself.
                    var item = new DoorPresentationItem
                    {
                        Code = code,
                        SourceViewId = section.Id,
                        SourceViewName = section.Name,
                        OriginalScale = section.Scale,
                        SelectedScale = section.Scale
                    };

                    int q;
                    // Doors whose code matches no placed instance show "Qty: 1" rather than zero.
                    if (quantities.TryGetValue(code, out q))
                        item.Quantity = q;
                    else
                        item.Quantity = 1;

                    EnsureItemMetadata(doc, item);
                    byCode[code] = item;
                }
            }

            // Dictionary value order is not a documented ordering, which is harmless because
            // ReclassifyUnavailableSourceViews sorts the items before layout.
            list.AddRange(byCode.Values);
            if (log != null)
            {
                log.AppendLine("discoveredDoorLegendViews=" + sections.Count);
                log.AppendLine("distinctDoorLegendViews=" + list.Count);
                LogPresentationData(doc, list, log);
            }

            return list;
        }

        /// <summary>
        /// Fills an item's representative door, family name, type name and size from the first
        /// placed door whose type mark normalises to the item code. Names are filled only when
        /// blank and sizes only when non-positive, so values set by the caller survive. The
        /// representative door id is set whenever a match is found. No match leaves the item
        /// unchanged.
        /// </summary>
        static void EnsureItemMetadata(Document doc, DoorPresentationItem item)
        {
            if (doc == null || item == null || string.IsNullOrWhiteSpace(item.Code))
                return;

            FamilyInstance repInstance;
            FamilySymbol symbol;
            if (!TryFindMatchingDoorTypeByCode(doc, item.Code, out repInstance, out symbol))
                return;

            if (repInstance != null)
                item.RepresentativeDoorId = repInstance.Id;

            if (symbol == null)
                return;

            if (string.IsNullOrEmpty(item.FamilyName))
                item.FamilyName = symbol.Family != null ? symbol.Family.Name : string.Empty;

            if (string.IsNullOrEmpty(item.TypeName))
                item.TypeName = symbol.Name ?? string.Empty;

            // Both sizes are replaced together, and only when the symbol gives both as positive
            // values.
            if (item.WidthMm <= 0.0 || item.HeightMm <= 0.0)
            {
                int w;
                int h;
                if (TryGetDoorTypeDimensionsMmFromSymbol(symbol, out w, out h))
                {
                    item.WidthMm = w;
                    item.HeightMm = h;
                }
            }
        }

        /// <summary>
        /// Scans placed door instances rather than door types, so a type with no placed instance is
        /// never found. The first instance whose type mark, after ExtractDoorCode, equals the
        /// normalised code wins. For example a type mark "D05_1" matches the code "d05", since both
        /// become "D05".
        /// </summary>
        static bool TryFindMatchingDoorTypeByCode(Document doc, string code, out FamilyInstance representativeInstance, out FamilySymbol symbol)
        {
            representativeInstance = null;
            symbol = null;
            if (doc == null || string.IsNullOrWhiteSpace(code))
                return false;

            string normalizedCode = ExtractDoorCode(code);
            var instances = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType()
                .ToElements();

            for (int i = 0; i < instances.Count; i++)
            {
                FamilyInstance fi = instances[i] as FamilyInstance;
                if (fi == null || fi.Symbol == null)
                    continue;

                FamilySymbol candidate = fi.Symbol;
                Parameter markPar = candidate.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                string raw = markPar != null ? markPar.AsString() : null;
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                if (string.Equals(ExtractDoorCode(raw), normalizedCode, StringComparison.OrdinalIgnoreCase))
                {
                    representativeInstance = fi;
                    symbol = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the door type's width and height in internal feet and converts them to whole
        /// millimetres. A width of 2.953 ft gives 2.953 × 304.8 = 900.07, which rounds to 900 mm. A
        /// missing, non-positive or zero-after-rounding value makes the method return false.
        /// </summary>
        static bool TryGetDoorTypeDimensionsMmFromSymbol(FamilySymbol symbol, out int widthMm, out int heightMm)
        {
            widthMm = 0;
            heightMm = 0;
            if (symbol == null)
                return false;

            double? wFt = TryReadDoubleLengthParameter(symbol, BuiltInParameter.DOOR_WIDTH, "Width");
            double? hFt = TryReadDoubleLengthParameter(symbol, BuiltInParameter.DOOR_HEIGHT, "Height");
            if (!wFt.HasValue || !hFt.HasValue || wFt.Value <= 0.0 || hFt.Value <= 0.0)
                return false;

            widthMm = (int)Math.Round(wFt.Value * 304.8);
            heightMm = (int)Math.Round(hFt.Value * 304.8);
            return widthMm > 0 && heightMm > 0;
        }

        /// <summary>
        /// Tries the built-in parameter first and falls back to a parameter looked up by name. Each
        /// one counts only if it stores a double and has a value, so a text-typed "Width" parameter
        /// is ignored.
        /// </summary>
        static double? TryReadDoubleLengthParameter(Element owner, BuiltInParameter bip, string fallbackName)
        {
            if (owner == null)
                return null;

            Parameter p = owner.get_Parameter(bip);
            if (p != null && p.StorageType == StorageType.Double && p.HasValue)
                return p.AsDouble();

            p = owner.LookupParameter(fallbackName);
            if (p != null && p.StorageType == StorageType.Double && p.HasValue)
                return p.AsDouble();

            return null;
        }

        /// <summary>
        /// Writes one "DOOR PRESENTATION DATA" block per item with its metadata and whether the
        /// Dimensions category is visible in its source view. Missing sizes and scales print as
        /// "—". Null items are skipped, and a null log or list writes nothing.
        /// </summary>
        static void LogPresentationData(Document doc, List<DoorPresentationItem> items, StringBuilder log)
        {
            if (log == null || items == null)
                return;

            for (int i = 0; i < items.Count; i++)
            {
                DoorPresentationItem item = items[i];
                if (item == null) continue;

                View sourceView = null;
                if (item.SourceViewId != null && item.SourceViewId != ElementId.InvalidElementId)
                    sourceView = doc.GetElement(item.SourceViewId) as View;

                bool dimVisible = GalroLiaPresentationViewCategories.IsDimensionsVisible(doc, sourceView);
                string sizeText = item.WidthMm > 0.0 && item.HeightMm > 0.0
                    ? ((int)Math.Round(item.WidthMm)) + " × " + ((int)Math.Round(item.HeightMm)) + " mm"
                    : "—";
                // SelectedScale is shown when set, so the log reflects the scale chosen for the
                // sheet; otherwise the scale the view had when found is shown.
                int displayScale = item.SelectedScale > 0 ? item.SelectedScale : item.OriginalScale;

                log.AppendLine("DOOR PRESENTATION DATA");
                log.AppendLine("----------------------");
                log.AppendLine("code=" + (item.Code ?? string.Empty));
                log.AppendLine("representativeId=" + (item.RepresentativeDoorId != null ? GalroLiaElementIdCompat.GetValue(item.RepresentativeDoorId).ToString() : "0"));
                log.AppendLine("family=" + (item.FamilyName ?? string.Empty));
                log.AppendLine("type=" + (item.TypeName ?? string.Empty));
                log.AppendLine("widthMm=" + ((int)Math.Round(item.WidthMm)));
                log.AppendLine("heightMm=" + ((int)Math.Round(item.HeightMm)));
                log.AppendLine("sizeText=" + sizeText);
                log.AppendLine("viewScale=" + (displayScale > 0 ? "1:" + displayScale : "—"));
                log.AppendLine("dimensionsCategoryVisible=" + (dimVisible ? "yes" : "no"));
                log.AppendLine();
            }
        }

        /// <summary>
        /// Normalises a type mark or view-derived code. The text is trimmed, one trailing "_digits"
        /// suffix is removed and the rest is upper-cased. "D07_3" gives "D07", " d2 " gives "D2"
        /// and "D07_A" stays "D07_A". Blank input gives an empty string.
        /// </summary>
        static string ExtractDoorCode(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            // The lazy group keeps as little as possible while still letting the optional suffix
            // reach the end, so only the last "_digits" run is removed: "D1_2_3" gives "D1_2".
            var m = System.Text.RegularExpressions.Regex.Match(raw.Trim(), @"^(.+?)(?:_\d+)?$");
            if (m.Success)
                return m.Groups[1].Value.Trim().ToUpperInvariant();

            // Reached only when the pattern fails, for example on text with a line break, because
            // "." does not match a newline.
            return raw.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Counts placed door instances per normalised type mark. Keys ignore case, so marks "d05"
        /// and "D05_2" both add to the count for D05. Instances without a type or a type mark are
        /// skipped.
        /// </summary>
        static Dictionary<string, int> CountDoorTypeInstances(Document doc)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var instances = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType()
                .ToElements();

            for (int i = 0; i < instances.Count; i++)
            {
                FamilyInstance fi = instances[i] as FamilyInstance;
                if (fi == null) continue;
                ElementType et = doc.GetElement(fi.GetTypeId()) as ElementType;
                if (et == null) continue;
                Parameter tmPar = et.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                string raw = (tmPar != null) ? tmPar.AsString() : null;
                if (string.IsNullOrEmpty(raw)) continue;
                string code = ExtractDoorCode(raw);
                if (string.IsNullOrEmpty(code)) continue;
                if (!counts.ContainsKey(code))
                    counts[code] = 0;
                counts[code]++;
            }

            return counts;
        }

        /// <summary>
        /// Splits items into failures and placeable ones. Items with no source view id, or whose id
        /// does not resolve to a section view, are marked failed, counted and logged. The rest are
        /// returned sorted by door number, then width, height and code. It also clears
        /// UsedSymbolicFallback on every item and fills a blank SourceViewName from the view.
        /// </summary>
        static List<DoorPresentationItem> ReclassifyUnavailableSourceViews(
            Document doc,
            List<DoorPresentationItem> items,
            DoorPresentationRunResult runResult,
            StringBuilder log)
        {
            List<DoorPresentationItem> placeable = new List<DoorPresentationItem>();

            for (int i = 0; i < items.Count; i++)
            {
                DoorPresentationItem item = items[i];
                item.UsedSymbolicFallback = false;

                if (item.SourceViewId == null || item.SourceViewId == ElementId.InvalidElementId)
                {
                    item.FailureReason = "SourceViewMissing";
                    item.PlacementPassed = false;
                    runResult.FailedCount++;
                    AppendPresentationItemDiagnostic(log, item);
                    continue;
                }

                ViewSection view = doc.GetElement(item.SourceViewId) as ViewSection;
                if (view == null)
                {
                    item.FailureReason = "SourceViewNotSection";
                    item.PlacementPassed = false;
                    runResult.FailedCount++;
                    AppendPresentationItemDiagnostic(log, item);
                    continue;
                }

                if (string.IsNullOrEmpty(item.SourceViewName))
                    item.SourceViewName = view.Name;

                placeable.Add(item);
            }

            // Sorting by parsed number puts D2 before D10, which a plain string sort would
            // reverse. Codes without the D-number form sort after all numbered ones, and empty
            // codes come last.
            placeable = placeable.OrderBy(it => ParseDoorCodeNumber(it.Code))
                .ThenBy(it => it.WidthMm)
                .ThenBy(it => it.HeightMm)
                .ThenBy(it => it.Code ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return placeable;
        }

        /// <summary>
        /// Turns a door code into a sort key: "D12" gives 12, and "d3" gives 3 because the regex
        /// ignores case. Codes like "D12A" give int.MaxValue - 1, and so does a digit run too long
        /// for int, such as "D99999999999". Null or empty gives int.MaxValue.
        /// </summary>
        static int ParseDoorCodeNumber(string code)
        {
            if (string.IsNullOrEmpty(code))
                return int.MaxValue;

            string trimmed = code.Trim();
            if (!DoorCodeRegex.Match(trimmed).Success)
                return int.MaxValue - 1;

            int n;
            if (int.TryParse(trimmed.Substring(1), out n))
                return n;

            return int.MaxValue - 1;
        }

        /// <summary>
        /// Pads numeric door codes to at least two digits for display: "D5" gives "D05", "d123"
        /// gives "D123" and "D007" gives "D07". Codes that are not the D-number form come back as
        /// given, untrimmed.
        /// </summary>
        static string NormalizeDoorCode(string code)
        {
            if (string.IsNullOrEmpty(code))
                return string.Empty;

            string trimmed = code.Trim();
            if (!DoorCodeRegex.Match(trimmed).Success)
                return code;

            int number;
            if (!int.TryParse(trimmed.Substring(1), out number))
                return code;

            return "D" + number.ToString("00");
        }

        /// <summary>
        /// Builds the header type label. With both names it gives "Family — Type"; with one it
        /// gives that name; with neither it gives "—". Whitespace-only names count as empty after
        /// trimming.
        /// </summary>
        static string GetDisplayDoorTypeName(DoorPresentationItem item)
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

        /// <summary>
        /// Chooses the title block type for new door sheets. Reusing the type from an earlier door
        /// sheet, then from the active sheet, keeps a rerun consistent with what is already in the
        /// document. Family and type names go into the run result whenever a type is found. The
        /// method fails only when the document has no title block types at all.
        /// </summary>
        static bool TryResolveTitleBlock(
            Document doc,
            View activeView,
            out FamilySymbol titleBlock,
            out string reason,
            DoorPresentationRunResult runResult)
        {
            titleBlock = null;
            reason = null;

            ViewSheet priorSheet = GetPriorDoorSheets(doc).FirstOrDefault();
            if (priorSheet != null)
            {
                FamilySymbol fromSheet = GetTitleBlockTypeFromSheet(doc, priorSheet);
                if (fromSheet != null)
                {
                    titleBlock = fromSheet;
                    ApplyTitleBlockNamesToRunResult(runResult, titleBlock);
                    return true;
                }
            }

            ViewSheet viewSheet = activeView as ViewSheet;
            if (viewSheet != null)
            {
                FamilySymbol fromActive = GetTitleBlockTypeFromSheet(doc, viewSheet);
                if (fromActive != null)
                {
                    titleBlock = fromActive;
                    ApplyTitleBlockNamesToRunResult(runResult, titleBlock);
                    return true;
                }
            }

            List<FamilySymbol> titleBlocks = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .Where(t => t != null)
                .ToList();

            if (titleBlocks.Count == 0)
            {
                reason = "NoTitleBlockType";
                return false;
            }

            // A substring test on the family and type names together, ignoring case, so any name
            // containing "A1" or "841" qualifies. If none does, the first collected title block
            // type is used.
            FamilySymbol a1841 = titleBlocks.FirstOrDefault(t =>
            {
                string f = t.Family != null ? t.Family.Name : string.Empty;
                string n = t.Name ?? string.Empty;
                string c = f + " " + n;
                return c.IndexOf("A1", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    c.IndexOf("841", StringComparison.OrdinalIgnoreCase) >= 0;
            });

            titleBlock = a1841 ?? titleBlocks[0];
            ApplyTitleBlockNamesToRunResult(runResult, titleBlock);
            return true;
        }

        /// <summary>
        /// Copies the chosen title block's type and family names into the run result for the
        /// performance report; a missing family gives an empty family name.
        /// </summary>
        static void ApplyTitleBlockNamesToRunResult(DoorPresentationRunResult runResult, FamilySymbol titleBlock)
        {
            if (runResult == null || titleBlock == null)
                return;

            runResult.TitleBlockTypeName = titleBlock.Name;
            runResult.TitleBlockFamilyName = titleBlock.Family != null ? titleBlock.Family.Name : string.Empty;
        }

        /// <summary>
        /// Returns the type of the first title block instance owned by the given sheet, or null
        /// when the sheet has none or the type is not a FamilySymbol.
        /// </summary>
        static FamilySymbol GetTitleBlockTypeFromSheet(Document doc, ViewSheet sheet)
        {
            if (doc == null || sheet == null)
                return null;

            Element tb = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .FirstOrDefault();

            if (tb == null)
                return null;

            return doc.GetElement(tb.GetTypeId()) as FamilySymbol;
        }

        /// <summary>
        /// Matches sheets from either built-in naming pair. Both the number prefix and the name
        /// prefix must match, ignoring case, and sheets with a null number or name are skipped.
        /// </summary>
        static List<ViewSheet> GetPriorDoorSheets(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(v => v != null && !v.IsTemplate && v.SheetNumber != null && v.Name != null &&
                    ((v.SheetNumber.StartsWith("CD-50-DR-", StringComparison.OrdinalIgnoreCase) &&
                      v.Name.StartsWith("CD DOOR PRESENTATION", StringComparison.OrdinalIgnoreCase)) ||
                     (v.SheetNumber.StartsWith("AI-D-", StringComparison.OrdinalIgnoreCase) &&
                      v.Name.StartsWith("AI Door Presentation", StringComparison.OrdinalIgnoreCase))))
                .ToList();
        }

        /// <summary>
        /// Deletes sheets one at a time so one failing deletion does not stop the others; each
        /// failure is ignored.
        /// </summary>
        static void DeletePriorDoorSheets(Document doc)
        {
            foreach (var s in GetPriorDoorSheets(doc))
            {
                try
                {
                    doc.Delete(s.Id);
                }
                catch { }
            }
        }

        /// <summary>
        /// Deletes every sheet whose number and name both start with the given prefixes, ignoring
        /// case. All ids go into one Delete call, so an exception there is ignored for the whole
        /// set rather than per sheet. A null document or a blank prefix does nothing.
        /// </summary>
        static void DeletePriorCdSheetsByPrefix(Document doc, string sheetNumberPrefix, string sheetNamePrefix)
        {
            if (doc == null || string.IsNullOrEmpty(sheetNumberPrefix) || string.IsNullOrEmpty(sheetNamePrefix))
                return;

            var oldSheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(v => v != null && !v.IsTemplate &&
                    v.SheetNumber != null && v.Name != null &&
                    v.SheetNumber.StartsWith(sheetNumberPrefix, StringComparison.OrdinalIgnoreCase) &&
                    v.Name.StartsWith(sheetNamePrefix, StringComparison.OrdinalIgnoreCase))
                .Select(v => v.Id)
                .ToList();

            if (oldSheets.Count > 0)
            {
                try
                {
                    doc.Delete(oldSheets);
                }
                catch { }
            }
        }

        /// <summary>
        /// Splits the sorted items into sheets holding at most maxCapacity doors each. Each sheet
        /// is made in its own transaction: heading, cell bundles, a safe-area audit and then up to
        /// four reflow attempts. Each attempt clears the sheet and redraws with one column fewer
        /// until the drawn grid fits the safe area. A sheet-level exception rolls back that sheet
        /// and stops further batches. Items that fit no scale in their cell each get a separate "
        /// OVERSIZE" sheet at 1:100 afterwards.
        /// </summary>
        static void CreateSheetBatches(Document doc, FamilySymbol titleBlock, List<DoorPresentationItem> items, DoorPresentationSettings settings, DoorPresentationRunResult runResult, StringBuilder log, List<TextPlacement> textPlacements, Stopwatch viewportWatch, string sheetNamePrefix, string sheetNumberPrefix, GalroLiaTitleBlockLayoutProfile tbProfileDoor)
        {
            if (items == null || items.Count == 0)
                return;

            if (string.IsNullOrEmpty(sheetNamePrefix))
                sheetNamePrefix = "CD DOOR PRESENTATION";
            if (string.IsNullOrEmpty(sheetNumberPrefix))
                sheetNumberPrefix = "CD-50-DR-";

            // Activated in its own transaction because ViewSheet.Create below needs an active
            // symbol. When called from ComposePresentationSheets the symbol is already active from
            // the probe step.
            if (!titleBlock.IsActive)
            {
                using (var trans = new Transaction(doc, "Activate title block"))
                {
                    trans.Start();
                    titleBlock.Activate();
                    trans.Commit();
                }
            }

            // Probes the title block only when the caller supplied no profile, using the same
            // create-analyse-delete sheet approach as ComposePresentationSheets.
            if (tbProfileDoor == null)
            {
                using (var txProbe = new Transaction(doc, "Probe TB for door layout"))
                {
                    txProbe.Start();
                    ViewSheet probeSheet = ViewSheet.Create(doc, titleBlock.Id);
                    tbProfileDoor = GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, probeSheet, log);
                    doc.Delete(probeSheet.Id);
                    txProbe.Commit();
                }
            }
            double layoutWidthMm = tbProfileDoor.SafeWidthMm;
            double layoutHeightMm = tbProfileDoor.SafeHeightMm;

            // The planner gives how many door cells fit the safe area. Forcing at least one means
            // every pass of the loop below takes at least one item, so the loop always ends.
            int maxCapacity = GalroLiaAdaptivePanelPlanner.MaxCapacity(layoutWidthMm, layoutHeightMm, "Door");
            if (maxCapacity < 1)
                maxCapacity = 1;

            runResult.ColumnCountPerSheet = 0;
            runResult.RowCountPerSheet = 0;

            List<DoorPresentationItem> remaining = new List<DoorPresentationItem>(items);
            List<DoorPresentationItem> oversizedItems = new List<DoorPresentationItem>();
            int sheetSequence = 0;

            ElementId noTitleViewportTypeIdDoor = FindNoTitleViewportType(doc);

            while (remaining.Count > 0)
            {
                sheetSequence++;
                // With 11 items and a capacity of 6, the first sheet takes 6 and the second takes
                // 5, and the second is flagged as the last sheet.
                int batchCount = Math.Min(remaining.Count, maxCapacity);
                List<DoorPresentationItem> batchItems = remaining.Take(batchCount).ToList();
                remaining = remaining.Skip(batchCount).ToList();
                bool isLastSheet = (remaining.Count == 0);

                // The fourth argument is true for the last sheet or for any batch smaller than a
                // full sheet, which changes how PlanForItemCount sizes the grid.
                GalroLiaAdaptivePanelPlanner.PanelPlan plan = GalroLiaAdaptivePanelPlanner.PlanForItemCount(
                    batchItems.Count,
                    layoutWidthMm,
                    layoutHeightMm,
                    isLastSheet || batchItems.Count < maxCapacity,
                    "Door");

                // Cells are capped at the preferred size even if the plan offers more.
                // ExpandedAbovePreferred is cleared so the plan report matches the capped sizes.
                double batchCellWidthMm = Math.Min(plan.CellWidthMm, settings.PreferredCellWidthMm);
                double batchCellHeightMm = Math.Min(plan.CellHeightMm, settings.PreferredCellHeightMm);
                plan.CellWidthMm = batchCellWidthMm;
                plan.CellHeightMm = batchCellHeightMm;
                plan.ExpandedAbovePreferred = false;

                runResult.ColumnCountPerSheet = plan.Columns;
                runResult.RowCountPerSheet = plan.Rows;

                using (var trans = new Transaction(doc, "Create door presentation sheet " + sheetSequence))
                {
                    trans.Start();
                    try
                    {
                        ViewSheet sheet = ViewSheet.Create(doc, titleBlock.Id);
                        // Taken numbers get a suffix, so a sheet meant to be "CD-50-DR-01" becomes
                        // "CD-50-DR-01-2" if that number already exists.
                        sheet.SheetNumber = MakeUniqueSheetNumber(doc, sheetNumberPrefix + sheetSequence.ToString("00"));
                        sheet.Name = sheetNamePrefix + " " + sheetSequence.ToString("00");

                        runResult.SheetCount++;

                        // Analysed again on the real sheet so layout uses this sheet's own safe
                        // rectangle. A null log keeps this second analysis out of the report.
                        GalroLiaTitleBlockLayoutProfile tbProfile = GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, sheet, null);
                        ArchitecturalSheetEngine.SheetRectFt safeRectFt = tbProfile.SafeDrawingFt;
                        DoorSheetRectFt rect = new DoorSheetRectFt
                        {
                            MinX = safeRectFt.MinX,
                            MaxX = safeRectFt.MaxX,
                            MinY = safeRectFt.MinY,
                            MaxY = safeRectFt.MaxY
                        };
                        // The plan's horizontal gutter replaces the gap in the shared settings, so
                        // GridCellRect spaces cells by it here and in the oversized pass that
                        // follows.
                        settings.CellGapMm = plan.HorizontalGutterMm;

                        GalroLiaAdaptivePanelPlanner.AppendPlanReport(log, plan, sheet.SheetNumber,
                            "Door", tbProfile.SafeWidthMm, tbProfile.SafeHeightMm);

                        DrawSheetHeading(doc, sheet, rect, settings, sheetSequence, runResult, textPlacements);

                        for (int index = 0; index < batchItems.Count; index++)
                        {
                            DoorPresentationItem item = batchItems[index];
                            // One item's failure is recorded on that item and counted, and the
                            // sheet carries on with the remaining items.
                            try
                            {
                                PlaceDoorItemBundle(doc, sheet, rect, plan.Columns, plan.Rows,
                                    plan.CellWidthMm, plan.CellHeightMm, noTitleViewportTypeIdDoor,
                                    index, item, settings, runResult, log, oversizedItems, textPlacements, viewportWatch);
                            }
                            catch (Exception exItem)
                            {
                                item.PlacementPassed = false;
                                item.FailureReason = "ItemPlacementException:" + exItem.GetType().Name + ":" + exItem.Message;
                                runResult.FailedCount++;
                                log.AppendLine("Door item failed: " + (item.Code ?? string.Empty) + " -> " + exItem.Message);
                                AppendPresentationItemDiagnostic(log, item);
                            }
                        }

                        // Logs each viewport's clearance from the safe rectangle edges as first
                        // placed, before any reflow changes the layout.
                        DumpDoorSheetBboxAudits(doc, sheet, rect, log);

                        // Regenerates so the viewport outlines and text bounding boxes read by the
                        // collision check reflect what was just drawn; a failing regenerate is
                        // ignored.
                        try { doc.Regenerate(); } catch { }

                        int finalColumns = plan.Columns;
                        int finalRows = plan.Rows;
                        bool sheetReflowRequired = false;
                        bool sheetFits = false;
                        bool titleBlockCollision = false;
                        int grossDeleted = 0;
                        int grossViewports = 0;
                        int grossLines = 0;
                        int grossText = 0;
                        int grossFills = 0;
                        double gridMinX = 0.0;
                        double gridMaxX = 0.0;
                        double gridMinY = 0.0;
                        double gridMaxY = 0.0;
                        int initialColumns = plan.Columns;
                        double initialGridWidthMm = 0.0;
                        bool initialFits = false;

                        // Attempt 0 only measures the first layout; each later attempt rebuilds
                        // it. The loop stops once the grid fits or only one column is left. At
                        // most four rebuilds happen, so six items starting at four columns can go
                        // 4 → 3 → 2 → 1.
                        for (int reflowAttempt = 0; reflowAttempt <= 4; reflowAttempt++)
                        {
                            if (reflowAttempt > 0)
                            {
                                sheetReflowRequired = true;
                                // Deletes every viewport, text note, detail curve and filled
                                // region on the sheet, including the heading, leaving only the
                                // title block. The counts add up over attempts, while the per-type
                                // counts describe only the latest deletion.
                                grossDeleted += DeletePresentationElementsOnSheet(doc, sheet, out grossViewports, out grossLines, out grossText, out grossFills);
                                // Items from this batch that were queued as oversized in the
                                // previous attempt are removed first; PlaceDoorItemBundle queues
                                // them again if they still fit no scale.
                                oversizedItems.RemoveAll(o => batchItems.Contains(o));
                                finalColumns = Math.Max(1, finalColumns - 1);
                                // Rows are recomputed so every item still gets a cell: 7 items at
                                // 2 columns need 4 rows.
                                finalRows = (int)Math.Ceiling((double)batchItems.Count / finalColumns);
                                plan.Columns = finalColumns;
                                plan.Rows = finalRows;
                                runResult.ColumnCountPerSheet = finalColumns;
                                runResult.RowCountPerSheet = finalRows;

                                DrawSheetHeading(doc, sheet, rect, settings, sheetSequence, runResult, textPlacements);
                                for (int rIndex = 0; rIndex < batchItems.Count; rIndex++)
                                {
                                    DoorPresentationItem retryItem = batchItems[rIndex];
                                    try
                                    {
                                        PlaceDoorItemBundle(doc, sheet, rect, finalColumns, finalRows,
                                            plan.CellWidthMm, plan.CellHeightMm, noTitleViewportTypeIdDoor,
                                            rIndex, retryItem, settings, runResult, log, oversizedItems, textPlacements, viewportWatch);
                                    }
                                    catch (Exception reflowEx)
                                    {
                                        retryItem.PlacementPassed = false;
                                        retryItem.FailureReason = "ItemPlacementException:" + reflowEx.Message;
                                        runResult.FailedCount++;
                                        AppendPresentationItemDiagnostic(log, retryItem);
                                    }
                                }

                                try { doc.Regenerate(); } catch { }
                            }

                            // Judges the drawn grid by the combined bounds of its viewports,
                            // lines, fills and non-heading text, against the safe rectangle shrunk
                            // 20 mm on each side and kept below the heading band.
                            AssessPresentationCollision(doc, sheet, rect,
                                out sheetFits, out gridMinX, out gridMaxX, out gridMinY, out gridMaxY, out titleBlockCollision);

                            if (reflowAttempt == 0)
                            {
                                // The first-attempt values are kept only for the reflow report,
                                // and the filled-region audit describes the first layout only.
                                initialFits = sheetFits;
                                initialGridWidthMm = (gridMaxX - gridMinX) * 304.8;
                                AppendPresentationFilledRegionAudit(doc, sheet, rect, finalColumns, finalRows,
                                    plan.CellWidthMm, plan.CellHeightMm, settings, log);
                            }

                            // A sheet that still collides at one column is kept as it is; the
                            // report below marks it as failed.
                            if (sheetFits || finalColumns <= 1)
                                break;
                        }

                        // Grid extents are converted from feet to millimetres for the report.
                        // staleRemaining is true when the last layout still fails and collides
                        // with the title block.
                        AppendDoorReflowReport(log, sheet, "Door", batchItems.Count, initialColumns, initialGridWidthMm, initialFits,
                            sheetReflowRequired, grossDeleted, grossViewports, grossLines, grossText, grossFills,
                            finalColumns, finalRows, (gridMaxX - gridMinX) * 304.8,
                            gridMinX * 304.8, gridMaxX * 304.8, gridMinY * 304.8, gridMaxY * 304.8,
                            rect, titleBlockCollision, !sheetFits && titleBlockCollision, sheetFits);

                        runResult.ColumnCountPerSheet = finalColumns;
                        runResult.RowCountPerSheet = finalRows;

                        trans.Commit();
                        continue;
                    }
                    catch (Exception exSheet)
                    {
                        // Rolling back removes the half-built sheet. The batch goes back into
                        // remaining, but the loop then stops, so this batch and all later ones get
                        // no sheet.
                        if (trans.GetStatus() == TransactionStatus.Started)
                            trans.RollBack();

                        log.AppendLine("Sheet batch failed: " + exSheet.Message);
                        remaining.InsertRange(0, batchItems);
                        break;
                    }
                }
            }

            // Every door that fit no scale gets its own sheet and transaction. Sheet numbers
            // continue the same sequence and names end in " OVERSIZE". Each one is drawn at 1:100
            // with no fitting step, and its fit is only recorded.
            foreach (DoorPresentationItem item in oversizedItems)
            {
                using (var trans = new Transaction(doc, "Create oversized door sheet " + item.Code))
                {
                    trans.Start();
                    try
                    {
                        ViewSheet sheet = ViewSheet.Create(doc, titleBlock.Id);
                        sheetSequence++;
                        sheet.SheetNumber = MakeUniqueSheetNumber(doc, sheetNumberPrefix + sheetSequence.ToString("00"));
                        sheet.Name = sheetNamePrefix + " " + sheetSequence.ToString("00") + " OVERSIZE";

                        runResult.SheetCount++;

                        GalroLiaTitleBlockLayoutProfile tbProfileOversized =
                            GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, sheet, null);

                        ArchitecturalSheetEngine.SheetRectFt oversizedSafeFt = tbProfileOversized.SafeDrawingFt;
                        DoorSheetRectFt rect = new DoorSheetRectFt
                        {
                            MinX = oversizedSafeFt.MinX,
                            MaxX = oversizedSafeFt.MaxX,
                            MinY = oversizedSafeFt.MinY,
                            MaxY = oversizedSafeFt.MaxY
                        };

                        // The body sits under the heading band and is at least MinimumCellHeightMm
                        // tall. With a 500 mm safe height and, say, a 15 mm band, the body is 485
                        // mm and ends at the safe bottom.
                        double oversizedLayoutWidthMm = tbProfileOversized.SafeWidthMm;
                        double oversizedLayoutHeightMm = Math.Max(
                            settings.MinimumCellHeightMm,
                            tbProfileOversized.SafeHeightMm - settings.SheetHeadingBandHeightMm);

                        DoorSheetRectFt bodyRect = new DoorSheetRectFt
                        {
                            MinX = rect.MinX,
                            MaxX = rect.MaxX,
                            MaxY = rect.MaxY - MmToFt(settings.SheetHeadingBandHeightMm),
                            MinY = rect.MaxY - MmToFt(settings.SheetHeadingBandHeightMm) - MmToFt(oversizedLayoutHeightMm)
                        };
                        // Keeps the body inside the safe rectangle when the minimum height would
                        // push it below the bottom edge.
                        if (bodyRect.MinY < rect.MinY)
                            bodyRect.MinY = rect.MinY;

                        item.SheetId = sheet.Id;
                        item.SheetNumber = sheet.SheetNumber;
                        item.SheetName = sheet.Name;
                        item.CellIndex = 0;
                        item.CellWidthMm = oversizedLayoutWidthMm;
                        item.CellHeightMm = bodyRect.Height * 304.8;
                        item.Oversized = true;
                        item.LocalHeaderHeightMm = settings.HeaderZoneHeightMm;

                        // The same header, graphic and data zones as a normal cell, but spread
                        // over the whole sheet body.
                        DoorSheetRectFt headerRect = GetHeaderRect(bodyRect, settings, item.LocalHeaderHeightMm);
                        DoorSheetRectFt graphicHost = GetGraphicHostRect(bodyRect, settings, item.LocalHeaderHeightMm);
                        DoorSheetRectFt dataRect = GetDataRect(bodyRect, settings);

                        item.GraphicZoneWidthMm = graphicHost.Width * 304.8;
                        item.GraphicZoneHeightMm = graphicHost.Height * 304.8;

                        DrawSheetHeading(doc, sheet, rect, settings, sheetSequence, runResult, textPlacements);
                        ElementId regionId = DrawHeaderZoneRegion(doc, sheet, headerRect);
                        DrawItemCellFrame(doc, sheet, bodyRect, headerRect, graphicHost, dataRect, settings);
                        DrawItemHeader(doc, sheet, headerRect, item, settings, runResult, regionId, textPlacements);

                        View view = doc.GetElement(item.SourceViewId) as ViewSection;
                        // A blocked view still leaves a committed sheet with its header and data
                        // table, and the failure is counted.
                        if (view == null || !Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                        {
                            item.FailureReason = "OversizedPlacementBlocked";
                            runResult.FailedCount++;
                            DrawItemDataZone(doc, sheet, dataRect, item, settings, runResult, textPlacements);
                            AppendPresentationItemDiagnostic(log, item);
                            trans.Commit();
                            continue;
                        }

                        viewportWatch.Start();
                        Viewport viewport = Viewport.Create(doc, sheet.Id, view.Id, graphicHost.Centre);
                        item.ViewportId = viewport.Id;
                        AssignViewportType(viewport, noTitleViewportTypeIdDoor, item);
                        item.OriginalScale = view.Scale;

                        // Scale 1:100 is forced here without trying other scales; ScaleChanged
                        // marks that the view itself was changed.
                        if (view.Scale != 100)
                        {
                            view.Scale = 100;
                            item.ScaleChanged = true;
                        }

                        item.SelectedScale = 100;

                        DoorSheetRectFt usable = GetUsableRect(graphicHost, settings);
                        item.AvailableGraphicWidthMm = usable.Width * 304.8;
                        item.AvailableGraphicHeightMm = usable.Height * 304.8;

                        // Regenerates so the viewport outline read by CenterViewport and
                        // CalculateViewportDimensions reflects the new scale.
                        ExplicitRegenerate(doc, runResult, "oversizedViewport");

                        CenterViewport(doc, viewport, graphicHost, item, settings, runResult);
                        CalculateViewportDimensions(viewport, item);
                        viewportWatch.Stop();
                        // Fit is only recorded: an oversized door counts as placed even when its
                        // viewport is larger than the graphic zone. The tiny extra epsilon absorbs
                        // floating-point noise from the unit conversion.
                        item.ViewportFitsCell = item.ViewportActualWidthMm <= item.AvailableGraphicWidthMm + settings.ViewportFitToleranceMm + 0.000001 &&
                            item.ViewportActualHeightMm <= item.AvailableGraphicHeightMm + settings.ViewportFitToleranceMm + 0.000001;

                        DrawItemDataZone(doc, sheet, dataRect, item, settings, runResult, textPlacements);

                        item.PlacementPassed = true;
                        item.FailureReason = string.Empty;
                        item.UsedSymbolicFallback = false;
                        runResult.PlacedViewCount++;
                        IncrementScaleCount(runResult, item.SelectedScale);
                        AppendPresentationItemDiagnostic(log, item);
                        trans.Commit();
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Rolling back removes this item's sheet, though SheetCount was already
                        // increased for it.
                        if (trans.GetStatus() == TransactionStatus.Started)
                            trans.RollBack();

                        item.FailureReason = "OversizedSheetFailed:" + ex.Message;
                        runResult.FailedCount++;
                        AppendPresentationItemDiagnostic(log, item);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Draws one door cell on a sheet. The header fill, frame lines and header text come first,
        /// then the viewport, then the data table. Failure paths still draw the data table, so the
        /// cell is complete even without a viewport. If no allowed scale fits the graphic zone, the
        /// viewport is deleted and the item is queued in oversizedItems, which the caller handles.
        /// On success the item is marked placed and its scale is tallied.
        /// </summary>
        static void PlaceDoorItemBundle(
            Document doc, ViewSheet sheet, DoorSheetRectFt rect,
            int columns, int rows, double cellWidthMm, double cellHeightMm, ElementId viewportTypeId,
            int cellIndex, DoorPresentationItem item, DoorPresentationSettings settings,
            DoorPresentationRunResult runResult, StringBuilder log, List<DoorPresentationItem> oversizedItems,
            List<TextPlacement> textPlacements, Stopwatch viewportWatch)
        {
            item.SheetId = sheet.Id;
            item.SheetNumber = sheet.SheetNumber;
            item.SheetName = sheet.Name;
            item.CellIndex = cellIndex;
            item.CellWidthMm = cellWidthMm;
            item.CellHeightMm = cellHeightMm;
            item.UsedSymbolicFallback = false;
            item.LocalHeaderHeightMm = settings.HeaderZoneHeightMm;

            // The cell position comes from the index laid out row by row. The header takes the top
            // strip, the data table the bottom strip, and the graphic zone the space between.
            DoorSheetRectFt cellRect = GridCellRect(rect, columns, rows, cellWidthMm, cellHeightMm, settings, cellIndex);
            DoorSheetRectFt headerRect = GetHeaderRect(cellRect, settings, item.LocalHeaderHeightMm);
            DoorSheetRectFt graphicRect = GetGraphicHostRect(cellRect, settings, item.LocalHeaderHeightMm);
            DoorSheetRectFt dataRect = GetDataRect(cellRect, settings);

            item.GraphicZoneWidthMm = graphicRect.Width * 304.8;
            item.GraphicZoneHeightMm = graphicRect.Height * 304.8;

            ElementId regionId = DrawHeaderZoneRegion(doc, sheet, headerRect);
            DrawItemCellFrame(doc, sheet, cellRect, headerRect, graphicRect, dataRect, settings);
            DrawItemHeader(doc, sheet, headerRect, item, settings, runResult, regionId, textPlacements);

            ViewSection view = doc.GetElement(item.SourceViewId) as ViewSection;
            if (view == null)
            {
                item.FailureReason = "SourceViewMissing";
                runResult.FailedCount++;
                DrawItemDataZone(doc, sheet, dataRect, item, settings, runResult, textPlacements);
                AppendPresentationItemDiagnostic(log, item);
                return;
            }

            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
            {
                item.FailureReason = "CanAddViewToSheet=false";
                runResult.FailedCount++;
                DrawItemDataZone(doc, sheet, dataRect, item, settings, runResult, textPlacements);
                AppendPresentationItemDiagnostic(log, item);
                return;
            }

            viewportWatch.Start();
            Viewport viewport = Viewport.Create(doc, sheet.Id, view.Id, graphicRect.Centre);
            if (viewport == null)
            {
                viewportWatch.Stop();
                item.FailureReason = "ViewportCreateFailed";
                runResult.FailedCount++;
                DrawItemDataZone(doc, sheet, dataRect, item, settings, runResult, textPlacements);
                AppendPresentationItemDiagnostic(log, item);
                return;
            }

            item.ViewportId = viewport.Id;
            AssignViewportType(viewport, viewportTypeId, item);
            // Tries allowed scales from smallest ratio up and returns false only when the viewport
            // does not fit even at 1:100.
            bool scaled = PlaceViewportWithFittedScale(doc, sheet, view, viewport, graphicRect, item, settings, runResult);
            viewportWatch.Stop();

            if (!scaled)
            {
                // Failure to delete is ignored. The id is reset so nothing refers to the discarded
                // viewport, and the oversized pass later places the view again on its own sheet.
                try { doc.Delete(viewport.Id); } catch { }
                item.ViewportId = ElementId.InvalidElementId;
                item.Oversized = true;
                oversizedItems.Add(item);
                DrawItemDataZone(doc, sheet, dataRect, item, settings, runResult, textPlacements);
                AppendPresentationItemDiagnostic(log, item);
                return;
            }

            // Centres the viewport in the padded graphic area and records whether its real centre
            // lands within 1 mm of the target.
            CenterViewport(doc, viewport, graphicRect, item, settings, runResult);
            DrawItemDataZone(doc, sheet, dataRect, item, settings, runResult, textPlacements);

            item.PlacementPassed = true;
            item.FailureReason = string.Empty;
            runResult.PlacedViewCount++;
            IncrementScaleCount(runResult, item.SelectedScale);
            AppendPresentationItemDiagnostic(log, item);
        }

        static void CalculateFitPanelGeometry(ViewSheet sheet, DoorPresentationSettings settings, out DoorSheetRectFt rect, out int columns, out int rows, out double cellWidthMm, out double cellHeightMm)
        {
            BoundingBoxUV outline = sheet.Outline;
            double safeMinX = outline.Min.U + MmToFt(settings.LeftMarginMm);
            double safeMaxX = outline.Max.U - MmToFt(settings.RightMarginMm);
            double safeMinY = outline.Min.V + MmToFt(settings.BottomReservedTitleBlockMm);
            double safeMaxY = outline.Max.V - MmToFt(settings.TopMarginMm);
            rect = new DoorSheetRectFt { MinX = safeMinX, MaxX = safeMaxX, MinY = safeMinY, MaxY = safeMaxY };

            double totalSheetWidth = rect.Width * 304.8;
            double totalSheetHeight = rect.Height * 304.8 - settings.SheetHeadingBandHeightMm;

            int maxColumns = (int)Math.Floor((totalSheetWidth + settings.CellGapMm) / (settings.MinimumCellWidthMm + settings.CellGapMm));
            if (maxColumns < 1) maxColumns = 1;
            if (maxColumns > 4) maxColumns = 4;

            columns = 1;
            cellWidthMm = totalSheetWidth;

            for (int c = maxColumns; c >= 1; c--)
            {
                double candidateWidth = (totalSheetWidth - ((c - 1) * settings.CellGapMm)) / c;
                if (candidateWidth + 0.000001 >= settings.MinimumCellWidthMm)
                {
                    columns = c;
                    cellWidthMm = candidateWidth;
                    break;
                }
            }

            cellHeightMm = settings.PreferredCellHeightMm;
            if (cellHeightMm < settings.MinimumCellHeightMm)
                cellHeightMm = settings.MinimumCellHeightMm;

            rows = (int)Math.Floor((totalSheetHeight + settings.CellGapMm) / (cellHeightMm + settings.CellGapMm));
            if (rows < 1) rows = 1;
        }

        /// <summary>
        /// Returns the sheet rectangle for a cell index. Cells fill row by row: with 3 columns,
        /// index 4 is column 1, row 1. The grid's left edge comes from PresentationPanelLayout, and
        /// its top sits 20 mm below the heading band. Each step moves by the cell size plus the
        /// gap.
        /// </summary>
        static DoorSheetRectFt GridCellRect(DoorSheetRectFt rect, int columns, int rows, double cellWidthMm, double cellHeightMm, DoorPresentationSettings settings, int cellIndex)
        {
            int col = cellIndex % columns;
            int row = cellIndex / columns;

            double cellW = MmToFt(cellWidthMm);
            double cellH = MmToFt(cellHeightMm);
            double gap = MmToFt(settings.CellGapMm);

            double gridMinX = MmToFt(PresentationPanelLayout.ComputeGridOriginLeftMm(rect.MinX * 304.8));
            double minX = gridMinX + col * (cellW + gap);

            double gridMaxY = rect.MaxY - MmToFt(settings.SheetHeadingBandHeightMm) - MmToFt(20.0);

            double maxY = gridMaxY - row * (cellH + gap);
            double minY = maxY - cellH;

            // If a cell would end within 20 mm of the safe bottom, it is moved up by the
            // shortfall, keeping its height, so its bottom sits exactly 20 mm above the safe
            // bottom.
            double headingBottomLimit = rect.MinY + MmToFt(20.0);
            if (minY < headingBottomLimit)
            {
                double shift = headingBottomLimit - minY;
                minY += shift;
                maxY += shift;
            }

            return new DoorSheetRectFt { MinX = minX, MaxX = minX + cellW, MinY = minY, MaxY = maxY };
        }

        /// <summary>
        /// Top strip of a cell, as wide as the cell and localHeaderHeightMm tall, for the grey fill
        /// and header text.
        /// </summary>
        static DoorSheetRectFt GetHeaderRect(DoorSheetRectFt cellRect, DoorPresentationSettings settings, double localHeaderHeightMm)
        {
            double headerHeight = MmToFt(localHeaderHeightMm);
            return new DoorSheetRectFt
            {
                MinX = cellRect.MinX,
                MaxX = cellRect.MaxX,
                MaxY = cellRect.MaxY,
                MinY = cellRect.MaxY - headerHeight
            };
        }

        /// <summary>
        /// Bottom strip of a cell, DataZoneHeightMm tall, holding the four-row label and value
        /// table.
        /// </summary>
        static DoorSheetRectFt GetDataRect(DoorSheetRectFt cellRect, DoorPresentationSettings settings)
        {
            double dataHeight = MmToFt(settings.DataZoneHeightMm);
            return new DoorSheetRectFt
            {
                MinX = cellRect.MinX,
                MaxX = cellRect.MaxX,
                MinY = cellRect.MinY,
                MaxY = cellRect.MinY + dataHeight
            };
        }

        /// <summary>
        /// The part of the cell between header and data table. With a 132 mm cell, a 20 mm header
        /// and a 30 mm data zone, the viewport gets 82 mm of height.
        /// </summary>
        static DoorSheetRectFt GetGraphicHostRect(DoorSheetRectFt cellRect, DoorPresentationSettings settings, double localHeaderHeightMm)
        {
            double bottomReserved = MmToFt(localHeaderHeightMm);
            double dataHeight = MmToFt(settings.DataZoneHeightMm);

            return new DoorSheetRectFt
            {
                MinX = cellRect.MinX,
                MaxX = cellRect.MaxX,
                MinY = cellRect.MinY + dataHeight,
                MaxY = cellRect.MaxY - bottomReserved
            };
        }

        /// <summary>
        /// Insets the graphic zone by GraphicPaddingMm on every side. A 170 mm wide zone with 5 mm
        /// padding leaves 160 mm for the viewport. Padding larger than half the zone gives an
        /// inverted rectangle.
        /// </summary>
        static DoorSheetRectFt GetUsableRect(DoorSheetRectFt graphicRect, DoorPresentationSettings settings)
        {
            double gp = MmToFt(settings.GraphicPaddingMm);

            return new DoorSheetRectFt
            {
                MinX = graphicRect.MinX + gp,
                MaxX = graphicRect.MaxX - gp,
                MinY = graphicRect.MinY + gp,
                MaxY = graphicRect.MaxY - gp
            };
        }

        /// <summary>
        /// Outlines the rectangle with four detail lines on the sheet, going round from the
        /// bottom-left corner.
        /// </summary>
        static void DrawSheetFrame(Document doc, ViewSheet sheet, DoorSheetRectFt rect)
        {
            CreateDetailLine(doc, sheet, new XYZ(rect.MinX, rect.MinY, 0), new XYZ(rect.MaxX, rect.MinY, 0));
            CreateDetailLine(doc, sheet, new XYZ(rect.MaxX, rect.MinY, 0), new XYZ(rect.MaxX, rect.MaxY, 0));
            CreateDetailLine(doc, sheet, new XYZ(rect.MaxX, rect.MaxY, 0), new XYZ(rect.MinX, rect.MaxY, 0));
            CreateDetailLine(doc, sheet, new XYZ(rect.MinX, rect.MaxY, 0), new XYZ(rect.MinX, rect.MinY, 0));
        }

        /// <summary>
        /// Draws the sheet title centred in a band of SheetHeadingBandHeightMm at the top of the
        /// safe rectangle. Sheets after the first get " — SHEET n" appended. The note is queued for
        /// centring with no width limit.
        /// </summary>
        static void DrawSheetHeading(Document doc, ViewSheet sheet, DoorSheetRectFt rect, DoorPresentationSettings settings, int sheetSequence, DoorPresentationRunResult runResult, List<TextPlacement> textPlacements)
        {
            TextNoteType headingType = GetTextNoteTypeByName(doc, "GALROLIA Sheet Heading 4.0mm", "AI Sheet Heading 4.0mm");

            string heading = "DOOR SCHEDULE AND ELEVATIONS";
            if (sheetSequence > 1)
                heading = heading + " — SHEET " + sheetSequence;

            DoorSheetRectFt headingBand = new DoorSheetRectFt
            {
                MinX = rect.MinX,
                MaxX = rect.MaxX,
                MaxY = rect.MaxY,
                MinY = rect.MaxY - MmToFt(settings.SheetHeadingBandHeightMm)
            };

            TextNote tn = CreateTextCentredInRegion(doc, sheet, headingBand.Centre, heading, headingType);
            if (tn != null)
            {
                runResult.TextNoteCount++;
                AddTextPlacement(textPlacements, tn, sheet, headingBand, "SheetHeading", string.Empty, 0, false, 0.0);
            }
        }

        /// <summary>
        /// Draws the cell outline, the line under the header, and a line splitting the header's top
        /// row from the type row. That split line is drawn only when the header is more than 0.5 mm
        /// taller than the top row. It also draws the line above the data table, three lines
        /// cutting the table into four equal rows, and the vertical split between labels and
        /// values.
        /// </summary>
        static void DrawItemCellFrame(Document doc, ViewSheet sheet, DoorSheetRectFt cellRect, DoorSheetRectFt headerRect, DoorSheetRectFt graphicRect, DoorSheetRectFt dataRect, DoorPresentationSettings settings)
        {
            DrawSheetFrame(doc, sheet, cellRect);
            CreateDetailLine(doc, sheet, new XYZ(cellRect.MinX, headerRect.MinY, 0), new XYZ(cellRect.MaxX, headerRect.MinY, 0));
            double separatorY = headerRect.MaxY - MmToFt(settings.HeaderTopRowHeightMm);
            if (headerRect.Height > MmToFt(settings.HeaderTopRowHeightMm + 0.5))
                CreateDetailLine(doc, sheet, new XYZ(cellRect.MinX, separatorY, 0), new XYZ(cellRect.MaxX, separatorY, 0));
            CreateDetailLine(doc, sheet, new XYZ(cellRect.MinX, dataRect.MaxY, 0), new XYZ(cellRect.MaxX, dataRect.MaxY, 0));
            int rows = 4;
            for (int i = 1; i < rows; i++)
            {
                double y = dataRect.MaxY - (dataRect.Height * i / rows);
                CreateDetailLine(doc, sheet, new XYZ(cellRect.MinX, y, 0), new XYZ(cellRect.MaxX, y, 0));
            }

            double splitX = cellRect.MinX + MmToFt(settings.DataLabelColumnWidthMm);
            CreateDetailLine(doc, sheet, new XYZ(splitX, dataRect.MinY, 0), new XYZ(splitX, dataRect.MaxY, 0));
        }

        /// <summary>
        /// Fills the header. The top row is split at mid-width, with the normalised code on the
        /// left and "Qty: n" on the right. Below it the type label spans the full width and wraps.
        /// Each note that is created is counted and queued for centring in its own sub-rectangle.
        /// </summary>
        static void DrawItemHeader(
            Document doc,
            ViewSheet sheet,
            DoorSheetRectFt headerRect,
            DoorPresentationItem item,
            DoorPresentationSettings settings,
            DoorPresentationRunResult runResult,
            ElementId regionId,
            List<TextPlacement> textPlacements)
        {
            TextNoteType codeType = GetTextNoteTypeByName(doc, "GALROLIA Cell Code 3.5mm", "AI Cell Code 3.5mm");
            TextNoteType typeType = GetTextNoteTypeByName(doc, "GALROLIA Cell Text 2.5mm", "AI Cell Text 2.5mm");

            string displayCode = NormalizeDoorCode(item.Code);
            string displayTypeName = GetDisplayDoorTypeName(item);
            string displayQty = "Qty: " + item.Quantity;

            double topRowH = MmToFt(settings.HeaderTopRowHeightMm);
            // Despite the name, this is the header's middle x coordinate, where code and quantity
            // meet.
            double halfW = (headerRect.MinX + headerRect.MaxX) * 0.5;
            double topBandMinY = headerRect.MaxY - topRowH;

            DoorSheetRectFt codeRect = new DoorSheetRectFt
            {
                MinX = headerRect.MinX,
                MaxX = halfW,
                MaxY = headerRect.MaxY,
                MinY = topBandMinY
            };

            DoorSheetRectFt qtyRect = new DoorSheetRectFt
            {
                MinX = halfW,
                MaxX = headerRect.MaxX,
                MaxY = headerRect.MaxY,
                MinY = topBandMinY
            };

            DoorSheetRectFt typeRect = new DoorSheetRectFt
            {
                MinX = headerRect.MinX,
                MaxX = headerRect.MaxX,
                MaxY = topBandMinY,
                MinY = headerRect.MinY
            };

            TextNote tnCode = CreateTextCentredInRegion(doc, sheet, codeRect.Centre, displayCode, codeType);
            TextNote tnQty = CreateTextCentredInRegion(doc, sheet, qtyRect.Centre, displayQty, typeType);

            // The wrap width, in feet, is the row width less 2 mm but never under 20 mm, so a very
            // narrow cell still gets readable wrapping.
            double typeMaxW = Math.Max(MmToFt(20.0), typeRect.Width - MmToFt(2.0));
            TextNote tnType = CreateTextCentredInRegion(doc, sheet, typeRect.Centre, displayTypeName, typeType, typeMaxW);

            if (tnCode != null)
            {
                runResult.TextNoteCount++;
                AddTextPlacement(textPlacements, tnCode, sheet, codeRect, "HeaderCode", item.Code, item.CellIndex, false, 0.0);
            }
            if (tnQty != null)
            {
                runResult.TextNoteCount++;
                AddTextPlacement(textPlacements, tnQty, sheet, qtyRect, "HeaderQty", item.Code, item.CellIndex, false, 0.0);
            }
            if (tnType != null)
            {
                runResult.TextNoteCount++;
                AddTextPlacement(textPlacements, tnType, sheet, typeRect, "HeaderType", item.Code, item.CellIndex, true, typeMaxW);
            }
        }

        /// <summary>
        /// Fills the header strip with the light grey filled region type using one
        /// counter-clockwise rectangular loop. If the type is missing or creation throws, it
        /// returns InvalidElementId and the cell is drawn without fill.
        /// </summary>
        static ElementId DrawHeaderZoneRegion(Document doc, ViewSheet sheet, DoorSheetRectFt headerRect)
        {
            try
            {
                FilledRegionType fr = GetOrCreateFilledRegionType(doc);
                if (fr == null)
                    return ElementId.InvalidElementId;

                CurveLoop loop = new CurveLoop();
                loop.Append(Line.CreateBound(new XYZ(headerRect.MinX, headerRect.MinY, 0), new XYZ(headerRect.MaxX, headerRect.MinY, 0)));
                loop.Append(Line.CreateBound(new XYZ(headerRect.MaxX, headerRect.MinY, 0), new XYZ(headerRect.MaxX, headerRect.MaxY, 0)));
                loop.Append(Line.CreateBound(new XYZ(headerRect.MaxX, headerRect.MaxY, 0), new XYZ(headerRect.MinX, headerRect.MaxY, 0)));
                loop.Append(Line.CreateBound(new XYZ(headerRect.MinX, headerRect.MaxY, 0), new XYZ(headerRect.MinX, headerRect.MinY, 0)));

                var loops = new List<CurveLoop>();
                loops.Add(loop);

                FilledRegion region = FilledRegion.Create(doc, fr.Id, sheet.Id, loops);
                return region != null ? region.Id : ElementId.InvalidElementId;
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>
        /// Finds the header fill type under either of its names. If neither exists, it copies the
        /// first filled region type in the document, sets a solid foreground pattern where one
        /// exists, and sets the colour to RGB 230 grey. Failures while styling are ignored, so the
        /// copy may keep the sample's look. With no filled region type at all it returns null and
        /// headers get no fill.
        /// </summary>
        static FilledRegionType GetOrCreateFilledRegionType(Document doc)
        {
            FilledRegionType existing = GalroLiaNamedIdentities.FindTypeByNames<FilledRegionType>(doc,
                new string[] { "GALROLIA Header Light Grey", "AI Header Light Grey" });
            if (existing != null)
                return existing;

            FilledRegionType sample = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault();

            if (sample == null)
                return null;

            FilledRegionType duplicated = sample.Duplicate("GALROLIA Header Light Grey") as FilledRegionType;
            if (duplicated == null)
                return sample;

            FillPatternElement solidFill = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(fp =>
                {
                    try
                    {
                        FillPattern p = fp.GetFillPattern();
                        return p != null && p.IsSolidFill;
                    }
                    catch { return false; }
                });

            try
            {
                if (solidFill != null)
                    duplicated.ForegroundPatternId = solidFill.Id;

                duplicated.ForegroundPatternColor = new Autodesk.Revit.DB.Color(230, 230, 230);
            }
            catch { }

            return duplicated;
        }

        /// <summary>
        /// Writes the four data rows: Size, Family, Type and Scale. Labels go left of the split and
        /// values right of it, each centred in its row. A 900 × 2100 mm door shows "900 × 2100 mm",
        /// and a missing size shows "—". The Family and Type values are queued as fit-to-width
        /// because long names need wrapping.
        /// </summary>
        static void DrawItemDataZone(Document doc, ViewSheet sheet, DoorSheetRectFt dataRect, DoorPresentationItem item, DoorPresentationSettings settings, DoorPresentationRunResult runResult, List<TextPlacement> textPlacements)
        {
            TextNoteType valueType = GetTextNoteTypeByName(doc, "GALROLIA Cell Text 2.5mm", "AI Cell Text 2.5mm");

            int rows = 4;
            double rowHeight = dataRect.Height / rows;
            double splitX = dataRect.MinX + MmToFt(settings.DataLabelColumnWidthMm);

            string sizeValue = item.WidthMm > 0.0 && item.HeightMm > 0.0
                ? ((int)Math.Round(item.WidthMm)) + " × " + ((int)Math.Round(item.HeightMm)) + " mm"
                : "—";
            string familyValue = string.IsNullOrEmpty(item.FamilyName) ? "—" : item.FamilyName;
            string typeValue = string.IsNullOrEmpty(item.TypeName) ? "—" : item.TypeName;
            int displayScale = item.SelectedScale > 0 ? item.SelectedScale : item.OriginalScale;
            // Shows the chosen scale, falling back to the view's original one. An item with
            // neither would read "1:0".
            string scaleValue = "1:" + displayScale;

            string[] labels = new string[] { "Size", "Family", "Type", "Scale" };
            string[] values = new string[] { sizeValue, familyValue, typeValue, scaleValue };

            for (int i = 0; i < rows; i++)
            {
                // Rows are counted down from the top of the data zone, so row 0 (Size) sits
                // directly under the graphic zone.
                double y2 = dataRect.MaxY - (rowHeight * i);
                double y1 = y2 - rowHeight;

                DoorSheetRectFt labelRect = new DoorSheetRectFt { MinX = dataRect.MinX, MaxX = splitX, MinY = y1, MaxY = y2 };
                DoorSheetRectFt valueRect = new DoorSheetRectFt { MinX = splitX, MaxX = dataRect.MaxX, MinY = y1, MaxY = y2 };

                TextNote tnLabel = CreateTextCentredInRegion(doc, sheet, labelRect.Centre, labels[i], valueType);

                double valueMaxW = Math.Max(MmToFt(20.0), valueRect.Width - MmToFt(1.0));
                TextNote tnValue = CreateTextCentredInRegion(doc, sheet, valueRect.Centre, values[i], valueType, valueMaxW);

                if (tnLabel != null)
                {
                    runResult.TextNoteCount++;
                    AddTextPlacement(textPlacements, tnLabel, sheet, labelRect, "DataLabel:" + labels[i], item.Code, item.CellIndex, false, 0.0);
                }
                if (tnValue != null)
                {
                    runResult.TextNoteCount++;
                    AddTextPlacement(textPlacements, tnValue, sheet, valueRect, "DataValue:" + labels[i], item.Code, item.CellIndex, i == 1 || i == 2, valueMaxW);
                }
            }
        }

        /// <summary>
        /// Computes the move that would put a text note's bounding box centre on the target
        /// rectangle's centre, plus that distance in millimetres. With the note centred at x = 1.0
        /// ft and the target at x = 1.1 ft, the move is 0.1 ft and the distance 30.48 mm. It
        /// returns false, leaving a zero move and 999 mm, when the note has no bounding box on the
        /// sheet or measuring throws.
        /// </summary>
        static bool TryGetTextNoteBboxCenter(ViewSheet sheet, TextNote textNote, DoorSheetRectFt targetRect, out XYZ centreDelta, out double distanceMm)
        {
            centreDelta = XYZ.Zero;
            distanceMm = 999.0;
            if (textNote == null || targetRect == null || sheet == null)
                return false;

            try
            {
                BoundingBoxXYZ bb = textNote.get_BoundingBox(sheet);
                if (bb == null)
                    return false;

                double ncx = 0.5 * (bb.Min.X + bb.Max.X);
                double ncy = 0.5 * (bb.Min.Y + bb.Max.Y);
                double tcx = 0.5 * (targetRect.MinX + targetRect.MaxX);
                double tcy = 0.5 * (targetRect.MinY + targetRect.MaxY);
                centreDelta = new XYZ(tcx - ncx, tcy - ncy, 0.0);
                double dxMm = centreDelta.X * 304.8;
                double dyMm = centreDelta.Y * 304.8;
                distanceMm = Math.Sqrt(dxMm * dxMm + dyMm * dyMm);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Queues a created note for the final centring pass; null arguments queue nothing, and a
        /// null parent code is stored as empty.
        /// </summary>
        static void AddTextPlacement(List<TextPlacement> placements, TextNote textNote, ViewSheet sheet, DoorSheetRectFt targetRect, string fieldName, string parentCode, int cellIndex, bool fit, double maxWidthMm)
        {
            if (placements == null || textNote == null || sheet == null || targetRect == null)
                return;

            TextPlacement p = new TextPlacement();
            p.TextNoteId = textNote.Id;
            p.SheetId = sheet.Id;
            p.TargetRect = targetRect;
            p.FieldName = fieldName;
            p.ParentCode = parentCode ?? string.Empty;
            p.CellIndex = cellIndex;
            p.FitToWidth = fit;
            p.MaxWidthMm = maxWidthMm;
            placements.Add(p);
        }

        /// <summary>
        /// Centres all queued notes in two phases. After one regenerate every note's move is
        /// measured, and only then are the moves applied, so the measurements are not disturbed by
        /// moves made in between. Moves smaller than 1e-12 ft are skipped, and notes that can no
        /// longer be found or fail to move are left alone. A second regenerate leaves the moved
        /// geometry up to date.
        /// </summary>
        static void CentreTextNotesBatch(Document doc, List<TextPlacement> placements, DoorPresentationRunResult runResult, StringBuilder log, DoorPresentationSettings settings)
        {
            if (doc == null || placements == null || placements.Count == 0)
                return;

            ExplicitRegenerate(doc, runResult, "textBatchMeasure");

            var moves = new List<KeyValuePair<ElementId, XYZ>>();
            foreach (TextPlacement placement in placements)
            {
                var textNote = doc.GetElement(placement.TextNoteId) as TextNote;
                var sheet = doc.GetElement(placement.SheetId) as ViewSheet;
                if (textNote == null || sheet == null)
                    continue;

                XYZ delta;
                double distMm;
                if (TryGetTextNoteBboxCenter(sheet, textNote, placement.TargetRect, out delta, out distMm))
                {
                    if (Math.Abs(delta.X) > 1e-12 || Math.Abs(delta.Y) > 1e-12)
                        moves.Add(new KeyValuePair<ElementId, XYZ>(textNote.Id, delta));
                }
            }

            foreach (var kv in moves)
            {
                try
                {
                    ElementTransformUtils.MoveElement(doc, kv.Key, kv.Value);
                }
                catch { }
            }

            ExplicitRegenerate(doc, runResult, "textBatchAfterMove");
        }

        /// <summary>
        /// Wraps Document.Regenerate so every explicit regeneration is counted for the performance
        /// report.
        /// </summary>
        static void ExplicitRegenerate(Document doc, DoorPresentationRunResult runResult, string reason)
        {
            if (doc == null)
                return;

            runResult.ExplicitRegenerateCount++;

            doc.Regenerate();
        }

        /// <summary>
        /// Finds the smallest allowed scale ratio at which the viewport fits the padded graphic
        /// zone. Candidates are the allowed scales at or above GetMinimumFeasibleScale, in
        /// AllowedScales order, without repeats; if none remain, every allowed scale is tried. Each
        /// try sets the view scale, recentres, regenerates and measures the real viewport box,
        /// which covers the whole view and not just the door. The first fit wins. If none fits, the
        /// view is left at 1:100 and the result is whether that fits.
        /// </summary>
        static bool PlaceViewportWithFittedScale(Document doc, ViewSheet sheet, ViewSection view, Viewport viewport, DoorSheetRectFt rect, DoorPresentationItem item, DoorPresentationSettings settings, DoorPresentationRunResult runResult)
        {
            item.OriginalScale = view.Scale;
            DoorSheetRectFt usable = GetUsableRect(rect, settings);
            double availableWidthMm = usable.Width * 304.8;
            double availableHeightMm = usable.Height * 304.8;

            item.AvailableGraphicWidthMm = availableWidthMm;
            item.AvailableGraphicHeightMm = availableHeightMm;
            // The stored minimum of 1 mm keeps GetMinimumFeasibleScale comparing against a
            // positive area, while the fit tests below use the unclamped sizes.
            if (item.AvailableGraphicWidthMm < 1.0) item.AvailableGraphicWidthMm = 1.0;
            if (item.AvailableGraphicHeightMm < 1.0) item.AvailableGraphicHeightMm = 1.0;

            int minimumScale = GetMinimumFeasibleScale(item, settings);
            var candidateScales = new List<int>();
            foreach (int allowedScale in settings.AllowedScales)
            {
                if (allowedScale >= minimumScale && !candidateScales.Contains(allowedScale))
                    candidateScales.Add(allowedScale);
            }
            if (candidateScales.Count == 0)
                candidateScales.AddRange(settings.AllowedScales);

            double tolerance = settings.ViewportFitToleranceMm;

            foreach (int scale in candidateScales)
            {
                // The view scale is changed only when different, since each change alters the
                // source view itself. ScaleChanged records whether it now differs from the scale
                // found at the start.
                if (view.Scale != scale)
                {
                    view.Scale = scale;
                    item.ScaleChanged = (scale != item.OriginalScale);
                }

                item.SelectedScale = scale;
                viewport.SetBoxCenter(usable.Centre);
                ExplicitRegenerate(doc, runResult, "viewportScale");
                CalculateViewportDimensions(viewport, item);

                if (item.ViewportActualWidthMm <= availableWidthMm + tolerance + 0.000001 &&
                    item.ViewportActualHeightMm <= availableHeightMm + tolerance + 0.000001)
                {
                    item.ViewportFitsCell = true;
                    return true;
                }
            }

            // Leaves every item that fits no scale at 1:100, so the oversized pass and the logs
            // see one consistent scale.
            item.SelectedScale = 100;
            if (view.Scale != 100)
            {
                view.Scale = 100;
                item.ScaleChanged = true;
            }

            viewport.SetBoxCenter(usable.Centre);
            ExplicitRegenerate(doc, runResult, "viewportScaleFail");
            CalculateViewportDimensions(viewport, item);

            item.ViewportFitsCell = item.ViewportActualWidthMm <= availableWidthMm + tolerance + 0.000001 &&
                item.ViewportActualHeightMm <= availableHeightMm + tolerance + 0.000001;
            return item.ViewportFitsCell;
        }

        /// <summary>
        /// Skips scales at which the door alone could not fit the zone. If AllowedScales were 25,
        /// 50, 75, 100, a 900 × 2100 mm door in a 160 × 72 mm area would be 36 × 84 mm at 1:25, too
        /// tall, and 18 × 42 mm at 1:50. So 50 is returned. Unknown sizes give 25 and no fit gives
        /// 100.
        /// </summary>
        static int GetMinimumFeasibleScale(DoorPresentationItem item, DoorPresentationSettings settings)
        {
            if (item.WidthMm <= 0.0 || item.HeightMm <= 0.0)
                return 25;

            foreach (int scale in settings.AllowedScales)
            {
                double w = item.WidthMm / scale;
                double h = item.HeightMm / scale;
                if (w <= item.AvailableGraphicWidthMm + 0.000001 && h <= item.AvailableGraphicHeightMm + 0.000001)
                    return scale;
            }
            return 100;
        }

        /// <summary>
        /// Moves the viewport's box centre to the centre of the padded graphic area. It then
        /// measures the outline and marks the viewport centred when both axes are within 1 mm. Any
        /// exception marks it not centred instead of stopping placement.
        /// </summary>
        static void CenterViewport(Document doc, Viewport viewport, DoorSheetRectFt rect, DoorPresentationItem item, DoorPresentationSettings settings, DoorPresentationRunResult runResult)
        {
            try
            {
                DoorSheetRectFt usable = GetUsableRect(rect, settings);
                viewport.SetBoxCenter(usable.Centre);
                CalculateViewportDimensions(viewport, item);

                var outline = viewport.GetBoxOutline();
                XYZ actualCentre = new XYZ(
                    0.5 * (outline.MinimumPoint.X + outline.MaximumPoint.X),
                    0.5 * (outline.MinimumPoint.Y + outline.MaximumPoint.Y),
                    0.0);

                double deltaX = Math.Abs(actualCentre.X - usable.Centre.X);
                double deltaY = Math.Abs(actualCentre.Y - usable.Centre.Y);
                item.ViewportCentred = (deltaX < MmToFt(1.0) && deltaY < MmToFt(1.0));
            }
            catch
            {
                item.ViewportCentred = false;
            }
        }

        /// <summary>
        /// Stores the viewport box size on the sheet in millimetres; if reading the outline throws,
        /// both sizes become 0.
        /// </summary>
        static void CalculateViewportDimensions(Viewport viewport, DoorPresentationItem item)
        {
            try
            {
                var outline = viewport.GetBoxOutline();
                item.ViewportActualWidthMm = Math.Abs(outline.MaximumPoint.X - outline.MinimumPoint.X) * 304.8;
                item.ViewportActualHeightMm = Math.Abs(outline.MaximumPoint.Y - outline.MinimumPoint.Y) * 304.8;
            }
            catch
            {
                item.ViewportActualWidthMm = 0.0;
                item.ViewportActualHeightMm = 0.0;
            }
        }

        /// <summary>
        /// Hides the viewport title by switching to an untitled viewport type.
        /// GalroLiaNoTitleViewportType's own assignment is tried first; failing that, the given
        /// type id is used when valid. The viewport type name is recorded before and after the
        /// change. Any exception leaves ViewportTitleHidden false without stopping placement.
        /// </summary>
        static void AssignViewportType(Viewport viewport, ElementId viewportTypeId, DoorPresentationItem item)
        {
            item.ViewportTitleHidden = false;

            try
            {
                ElementType before = viewport != null ? viewport.Document.GetElement(viewport.GetTypeId()) as ElementType : null;
                item.ViewportTypeName = before != null ? before.Name : string.Empty;

                if (GalroLiaNoTitleViewportType.TryAssignToViewport(viewport))
                {
                    ElementType after = viewport.Document.GetElement(viewport.GetTypeId()) as ElementType;
                    item.ViewportTypeName = after != null ? after.Name : item.ViewportTypeName;
                    item.ViewportTitleHidden = true;
                    return;
                }

                if (viewportTypeId != null && viewportTypeId != ElementId.InvalidElementId)
                {
                    viewport.ChangeTypeId(viewportTypeId);
                    ElementType final = viewport.Document.GetElement(viewportTypeId) as ElementType;
                    item.ViewportTypeName = final != null ? final.Name : item.ViewportTypeName;
                    item.ViewportTitleHidden = true;
                }
            }
            catch
            {
                item.ViewportTitleHidden = false;
            }
        }

        /// <summary>
        /// Returns the untitled viewport type's id, or InvalidElementId when it does not exist.
        /// </summary>
        static ElementId FindNoTitleViewportType(Document doc)
        {
            ElementType type = GalroLiaNoTitleViewportType.FindExisting(doc);
            return type != null ? type.Id : ElementId.InvalidElementId;
        }

        static void EnsureNoTitleViewportType(Document doc)
        {
            GalroLiaNoTitleViewportType.Ensure(doc);
        }

        /// <summary>
        /// Makes sure the three text types used on these sheets exist: heading 4.0 mm, cell code
        /// 3.5 mm and cell text 2.5 mm. Missing ones are copied from the document's default text
        /// note type. A type already present under either of its two names is left alone.
        /// </summary>
        static void EnsureTextTypes(Document doc)
        {
            TextNoteType defaultType = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;

            EnsureTextTypeIfMissing(doc, defaultType, "GALROLIA Sheet Heading 4.0mm", 4.0, "AI Sheet Heading 4.0mm");
            EnsureTextTypeIfMissing(doc, defaultType, "GALROLIA Cell Code 3.5mm", 3.5, "AI Cell Code 3.5mm");
            EnsureTextTypeIfMissing(doc, defaultType, "GALROLIA Cell Text 2.5mm", 2.5, "AI Cell Text 2.5mm");
        }

        /// <summary>
        /// Returns an existing type under either name, or copies the default type under the primary
        /// name with the given height. TEXT_SIZE is in feet, so 2.5 mm is set as about 0.0082 ft.
        /// If copying returns nothing, the default type is returned unchanged.
        /// </summary>
        static TextNoteType EnsureTextTypeIfMissing(Document doc, TextNoteType defaultType, string typeName, double textHeightMm, string aliasTypeName = null)
        {
            TextNoteType existing = GetTextNoteTypeByName(doc, typeName, aliasTypeName);
            if (existing != null)
                return existing;

            if (defaultType == null)
                return null;

            TextNoteType duplicated = defaultType.Duplicate(typeName) as TextNoteType;
            if (duplicated == null)
                return defaultType;

            Parameter p = duplicated.get_Parameter(BuiltInParameter.TEXT_SIZE);
            if (p != null && !p.IsReadOnly)
                p.Set(MmToFt(textHeightMm));

            return duplicated;
        }

        static TextNoteType GetTextNoteTypeByName(Document doc, string typeName, string aliasTypeName = null)
        {
            return GalroLiaNamedIdentities.FindTypeByNames<TextNoteType>(doc, new string[] { typeName, aliasTypeName });
        }

        /// <summary>
        /// Places a non-wrapping note at the given point using the given type or the document
        /// default. Any exception gives null, so callers neither count nor queue the note.
        /// </summary>
        static TextNote CreateTextCentredInRegion(Document doc, View view, XYZ centre, string value, TextNoteType type)
        {
            try
            {
                ElementId typeId = type != null ? type.Id : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                return TextNote.Create(doc, view.Id, centre, value ?? string.Empty, typeId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// With a positive width, in feet, the note wraps at that width. If creation throws, it
        /// tries again through the non-wrapping overload, which itself gives null on failure.
        /// </summary>
        static TextNote CreateTextCentredInRegion(Document doc, View view, XYZ centre, string value, TextNoteType type, double widthFt)
        {
            try
            {
                ElementId typeId = type != null ? type.Id : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                if (widthFt > 0.000001)
                    return TextNote.Create(doc, view.Id, centre, widthFt, value ?? string.Empty, typeId);
                return TextNote.Create(doc, view.Id, centre, value ?? string.Empty, typeId);
            }
            catch
            {
                return CreateTextCentredInRegion(doc, view, centre, value, type);
            }
        }

        /// <summary>
        /// Skips null or near-zero segments, because Line.CreateBound throws for curves that are
        /// too short. Any other failure is ignored, so one missing line does not stop the cell.
        /// </summary>
        static void CreateDetailLine(Document doc, View view, XYZ start, XYZ end)
        {
            try
            {
                if (start == null || end == null || start.DistanceTo(end) < 1e-9)
                    return;
                doc.Create.NewDetailCurve(view, Line.CreateBound(start, end));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the base number if no sheet uses it, ignoring case. Otherwise it appends the
        /// first free "-n" from 2 up: with "CD-50-DR-01" and "CD-50-DR-01-2" taken, the result is
        /// "CD-50-DR-01-3".
        /// </summary>
        static string MakeUniqueSheetNumber(Document doc, string baseNumber)
        {
            HashSet<string> existing = new HashSet<string>(new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => s.SheetNumber != null)
                .Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);

            if (!existing.Contains(baseNumber))
                return baseNumber;

            int i = 2;
            while (existing.Contains(baseNumber + "-" + i))
                i++;

            return baseNumber + "-" + i;
        }

        /// <summary>
        /// Decides whether the drawn grid stays inside the safe area. That area is the safe
        /// rectangle shrunk 20 mm on every side and capped 20 mm below a 12 mm heading band. Text
        /// notes whose bottom lies inside the heading band are left out, so the sheet title is not
        /// measured. With nothing to measure the sheet counts as fitting. If bounds cannot be
        /// measured, the defaults of not fitting and colliding stay.
        /// </summary>
        static void AssessPresentationCollision(
            Document doc,
            ViewSheet sheet,
            DoorSheetRectFt rect,
            out bool insideSafeRect,
            out double gridMinX,
            out double gridMaxX,
            out double gridMinY,
            out double gridMaxY,
            out bool titleBlockCollision)
        {
            insideSafeRect = false;
            gridMinX = 0.0;
            gridMaxX = 0.0;
            gridMinY = 0.0;
            gridMaxY = 0.0;
            titleBlockCollision = true;

            if (doc == null || sheet == null || rect == null)
                return;

            double f2m = 304.8;
            // 20 mm and 12 mm are converted to feet, the unit of sheet coordinates: 20 / 304.8 ≈
            // 0.0656 ft.
            double eps = 20.0 / f2m;
            double headingBand = 12.0 / f2m;
            double headingBandBottomY = rect.MaxY - headingBand;
            double safeMinX = rect.MinX + eps;
            double safeMaxX = rect.MaxX - eps;
            double safeMinY = rect.MinY + eps;
            double safeMaxY = headingBandBottomY - eps;

            List<ElementId> gridIds = GetPresentationElementIdsForSheet(doc, sheet);
            List<ElementId> measureIds = new List<ElementId>();

            for (int i = 0; i < gridIds.Count; i++)
            {
                TextNote tn = doc.GetElement(gridIds[i]) as TextNote;
                if (tn != null)
                {
                    BoundingBoxXYZ tbb = null;
                    try { tbb = tn.get_BoundingBox(sheet); } catch { }
                    if (tbb != null && tbb.Min.Y >= headingBandBottomY - 0.0001)
                        continue;
                }

                measureIds.Add(gridIds[i]);
            }

            if (measureIds.Count == 0)
            {
                insideSafeRect = true;
                titleBlockCollision = false;
                return;
            }

            if (!TryGetElementIdGridBbox(doc, sheet, measureIds, out gridMinX, out gridMaxX, out gridMinY, out gridMaxY))
                return;

            insideSafeRect = gridMinX >= safeMinX - 0.000001 &&
                gridMaxX <= safeMaxX + 0.000001 &&
                gridMinY >= safeMinY - 0.000001 &&
                gridMaxY <= safeMaxY + 0.000001;
            titleBlockCollision = !insideSafeRect;
        }

        /// <summary>
        /// Deletes every element GetPresentationElementIdsForSheet finds on the sheet and tallies
        /// them by kind before each deletion. Deleting a viewport leaves the view it showed. The
        /// title block is not collected, so it survives. Each deletion is tried on its own, and the
        /// return value counts only those that succeeded.
        /// </summary>
        static int DeletePresentationElementsOnSheet(
            Document doc,
            ViewSheet sheet,
            out int grossViewports,
            out int grossLines,
            out int grossText,
            out int grossFilled)
        {
            grossViewports = 0;
            grossLines = 0;
            grossText = 0;
            grossFilled = 0;

            int deleted = 0;
            List<ElementId> ids = GetPresentationElementIdsForSheet(doc, sheet);
            for (int i = 0; i < ids.Count; i++)
            {
                Element e = doc.GetElement(ids[i]);
                if (e == null)
                    continue;

                if (e is Viewport)
                    grossViewports++;
                else if (e is DetailCurve || e is CurveElement)
                    grossLines++;
                else if (e is TextNote)
                    grossText++;
                else if (e is FilledRegion)
                    grossFilled++;

                try
                {
                    doc.Delete(ids[i]);
                    deleted++;
                }
                catch { }
            }

            return deleted;
        }

        /// <summary>
        /// Collects the sheet's viewports, text notes, detail curves and filled regions. A set of
        /// integer id values prevents duplicates. Each collector runs in its own try, so a failure
        /// for one element class still returns the others.
        /// </summary>
        static List<ElementId> GetPresentationElementIdsForSheet(Document doc, ViewSheet sheet)
        {
            List<ElementId> ids = new List<ElementId>();
            HashSet<long> seen = new HashSet<long>();
            if (doc == null || sheet == null)
                return ids;

            foreach (ElementId vid in sheet.GetAllViewports())
            {
                if (seen.Add(GalroLiaElementIdCompat.GetValue(vid)))
                    ids.Add(vid);
            }

            try
            {
                foreach (Element e in new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(TextNote))
                    .WhereElementIsNotElementType())
                {
                    if (e != null && seen.Add(GalroLiaElementIdCompat.GetValue(e.Id)))
                        ids.Add(e.Id);
                }
            }
            catch { }

            try
            {
                foreach (Element e in new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(CurveElement))
                    .WhereElementIsNotElementType())
                {
                    if (!(e is DetailCurve))
                        continue;
                    if (seen.Add(GalroLiaElementIdCompat.GetValue(e.Id)))
                        ids.Add(e.Id);
                }
            }
            catch { }

            try
            {
                foreach (Element e in new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(FilledRegion))
                    .WhereElementIsNotElementType())
                {
                    if (e != null && seen.Add(GalroLiaElementIdCompat.GetValue(e.Id)))
                        ids.Add(e.Id);
                }
            }
            catch { }

            return ids;
        }

        /// <summary>
        /// Computes the combined bounds of the given elements in sheet feet. Viewports are measured
        /// by their box outline. Other elements, and viewports whose outline fails, use their
        /// bounding box in the sheet and then the model bounding box. It returns false when nothing
        /// could be measured, leaving the bounds at their extreme starting values.
        /// </summary>
        static bool TryGetElementIdGridBbox(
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
            bool any = false;

            if (doc == null || ids == null)
                return false;

            for (int i = 0; i < ids.Count; i++)
            {
                Element e = doc.GetElement(ids[i]);
                if (e == null)
                    continue;

                Viewport vp = e as Viewport;
                if (vp != null)
                {
                    bool measured = false;
                    try
                    {
                        Outline o = vp.GetBoxOutline();
                        minX = Math.Min(minX, o.MinimumPoint.X);
                        maxX = Math.Max(maxX, o.MaximumPoint.X);
                        minY = Math.Min(minY, o.MinimumPoint.Y);
                        maxY = Math.Max(maxY, o.MaximumPoint.Y);
                        any = true;
                        measured = true;
                    }
                    catch { }
                    if (measured)
                        continue;
                }

                BoundingBoxXYZ bb = null;
                try
                {
                    if (sheet != null)
                        bb = e.get_BoundingBox(sheet);
                }
                catch { }
                if (bb == null)
                {
                    try { bb = e.get_BoundingBox(null); } catch { }
                }

                if (bb != null)
                {
                    minX = Math.Min(minX, bb.Min.X);
                    maxX = Math.Max(maxX, bb.Max.X);
                    minY = Math.Min(minY, bb.Min.Y);
                    maxY = Math.Max(maxY, bb.Max.Y);
                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// Logs, for each filled region on the sheet, the grid cell whose centre is nearest to the
        /// region's centre. It then checks horizontal containment in that cell and in the safe
        /// rectangle, and whether the region's right edge comes within 20 mm of the safe right
        /// edge. Only x is checked. PanelCode is "D" plus the cell position counted from 1, not the
        /// door's own code.
        /// </summary>
        static void AppendPresentationFilledRegionAudit(
            Document doc,
            ViewSheet sheet,
            DoorSheetRectFt rect,
            int columns,
            int rows,
            double cellWidthMm,
            double cellHeightMm,
            DoorPresentationSettings settings,
            StringBuilder log)
        {
            if (log == null || sheet == null || rect == null)
                return;

            double f2m = 304.8;
            log.AppendLine();
            log.AppendLine("PRESENTATION FILLED REGION AUDIT");
            log.AppendLine("--------------------------------");
            log.AppendLine("Sheet=" + sheet.SheetNumber);
            log.AppendLine("Category=Door");

            List<FilledRegion> regions = new List<FilledRegion>();
            try
            {
                regions = new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(FilledRegion))
                    .Cast<FilledRegion>()
                    .ToList();
            }
            catch { }

            for (int i = 0; i < regions.Count; i++)
            {
                FilledRegion region = regions[i];
                BoundingBoxXYZ bb = null;
                try { bb = region.get_BoundingBox(sheet); } catch { }
                if (bb == null)
                    continue;

                double cx = 0.5 * (bb.Min.X + bb.Max.X);
                double cy = 0.5 * (bb.Min.Y + bb.Max.Y);
                int nearestIndex = 0;
                double nearestDistSq = double.MaxValue;
                DoorSheetRectFt nearestCell = null;

                // The candidate cell count is columns times rows, at least 1, so the nearest-cell
                // search always has a cell to compare.
                int cellCount = Math.Max(1, columns * Math.Max(1, rows));
                for (int c = 0; c < cellCount; c++)
                {
                    DoorSheetRectFt cell = GridCellRect(rect, columns, rows, cellWidthMm, cellHeightMm, settings, c);
                    double ccx = 0.5 * (cell.MinX + cell.MaxX);
                    double ccy = 0.5 * (cell.MinY + cell.MaxY);
                    double distSq = (cx - ccx) * (cx - ccx) + (cy - ccy) * (cy - ccy);
                    if (distSq < nearestDistSq)
                    {
                        nearestDistSq = distSq;
                        nearestIndex = c;
                        nearestCell = cell;
                    }
                }

                if (nearestCell == null)
                    continue;

                bool insideCell = bb.Min.X >= nearestCell.MinX - 0.0001 && bb.Max.X <= nearestCell.MaxX + 0.0001;
                bool insideSafe = bb.Min.X >= rect.MinX - 0.0001 && bb.Max.X <= rect.MaxX + 0.0001;
                double margin = 20.0 / f2m;
                bool tbCollision = bb.Max.X > rect.MaxX - margin + 0.0001;

                log.AppendLine("PanelCode=D" + (nearestIndex + 1));
                log.AppendLine("PanelIndex=" + nearestIndex);
                log.AppendLine("Row=" + (nearestIndex / columns));
                log.AppendLine("Column=" + (nearestIndex % columns));
                log.AppendLine("FilledRegionId=" + GalroLiaElementIdCompat.GetValue(region.Id));
                log.AppendLine("cellLeftMm=" + (nearestCell.MinX * f2m).ToString("0.###"));
                log.AppendLine("cellRightMm=" + (nearestCell.MaxX * f2m).ToString("0.###"));
                log.AppendLine("regionLeftMm=" + (bb.Min.X * f2m).ToString("0.###"));
                log.AppendLine("regionRightMm=" + (bb.Max.X * f2m).ToString("0.###"));
                log.AppendLine("insideCell=" + (insideCell ? "yes" : "no"));
                log.AppendLine("insideSafeDrawingRect=" + (insideSafe ? "yes" : "no"));
                log.AppendLine("titleBlockCollision=" + (tbCollision ? "yes" : "no"));
            }
        }

        /// <summary>
        /// Writes the reflow audit for one sheet. The grid extents arrive already in millimetres
        /// from the caller. The safe bounds are printed as the rectangle edges moved 20 mm inward,
        /// matching the margin used by AssessPresentationCollision.
        /// </summary>
        static void AppendDoorReflowReport(
            StringBuilder log,
            ViewSheet sheet,
            string category,
            int items,
            int initialColumns,
            double initialActualGridWidthMm,
            bool initialFits,
            bool reflowRequired,
            int deleted,
            int deletedViewports,
            int deletedLines,
            int deletedText,
            int deletedFills,
            int finalColumns,
            int finalRows,
            double finalActualGridWidthMm,
            double finalGridMinX,
            double finalGridMaxX,
            double finalGridMinY,
            double finalGridMaxY,
            DoorSheetRectFt rect,
            bool titleBlockCollision,
            bool staleRemaining,
            bool passed)
        {
            if (log == null)
                return;

            double f2m = 304.8;
            double margin = 20.0;

            log.AppendLine();
            log.AppendLine("PHYSICAL PRESENTATION REFLOW AUDIT");
            log.AppendLine("----------------------------------");
            log.AppendLine("Sheet=" + (sheet != null ? sheet.SheetNumber ?? "" : ""));
            log.AppendLine("Category=" + category);
            log.AppendLine("items=" + items);
            log.AppendLine("initialColumns=" + initialColumns);
            log.AppendLine("initialActualGridWidthMm=" + initialActualGridWidthMm.ToString("0.###"));
            log.AppendLine("initialFits=" + (initialFits ? "yes" : "no"));
            log.AppendLine("reflowRequired=" + (reflowRequired ? "yes" : "no"));
            log.AppendLine("oldPresentationElementsDeleted=" + deleted);
            log.AppendLine("oldViewportsDeleted=" + deletedViewports);
            log.AppendLine("oldDetailLinesDeleted=" + deletedLines);
            log.AppendLine("oldTextNotesDeleted=" + deletedText);
            log.AppendLine("oldFilledRegionsDeleted=" + deletedFills);
            log.AppendLine("finalColumns=" + finalColumns);
            log.AppendLine("finalRows=" + finalRows);
            log.AppendLine("finalActualGridWidthMm=" + finalActualGridWidthMm.ToString("0.###"));
            log.AppendLine("finalActualGridMinX=" + finalGridMinX.ToString("0.###"));
            log.AppendLine("finalActualGridMaxX=" + finalGridMaxX.ToString("0.###"));
            log.AppendLine("finalActualGridMinY=" + finalGridMinY.ToString("0.###"));
            log.AppendLine("finalActualGridMaxY=" + finalGridMaxY.ToString("0.###"));
            if (rect != null)
            {
                log.AppendLine("safeMinX=" + (rect.MinX * f2m + margin).ToString("0.###"));
                log.AppendLine("safeMaxX=" + (rect.MaxX * f2m - margin).ToString("0.###"));
                log.AppendLine("safeMinY=" + (rect.MinY * f2m + margin).ToString("0.###"));
                log.AppendLine("safeMaxY=" + (rect.MaxY * f2m - margin).ToString("0.###"));
            }
            log.AppendLine("titleBlockCollision=" + (titleBlockCollision ? "yes" : "no"));
            log.AppendLine("staleGeometryRemaining=" + (staleRemaining ? "yes" : "no"));
            log.AppendLine("reflowPassed=" + (passed ? "yes" : "no"));
        }

        /// <summary>
        /// Logs, for each viewport on the sheet, its clearance in millimetres from the left, right,
        /// top and bottom edges of the safe rectangle; a negative value means it crosses that edge.
        /// TitleBlockCollision here is simply the opposite of being inside, with a 0.0001 ft
        /// allowance.
        /// </summary>
        static void DumpDoorSheetBboxAudits(Document doc, ViewSheet sheet, DoorSheetRectFt rect, StringBuilder log)
        {
            if (doc == null || sheet == null || rect == null || log == null)
                return;

            double f2m = 304.8;

            foreach (ElementId vpId in sheet.GetAllViewports())
            {
                Viewport viewport = doc.GetElement(vpId) as Viewport;
                if (viewport == null)
                    continue;

                Outline outline;
                try { outline = viewport.GetBoxOutline(); }
                catch { continue; }

                double minX = outline.MinimumPoint.X;
                double maxX = outline.MaximumPoint.X;
                double minY = outline.MinimumPoint.Y;
                double maxY = outline.MaximumPoint.Y;

                bool insideRect = minX >= rect.MinX - 0.0001 && maxX <= rect.MaxX + 0.0001 &&
                    minY >= rect.MinY - 0.0001 && maxY <= rect.MaxY + 0.0001;

                log.AppendLine();
                log.AppendLine("SAFE AREA AUDIT");
                log.AppendLine("---------------");
                log.AppendLine("Element/ViewId=" + GalroLiaElementIdCompat.GetValue(viewport.ViewId));
                log.AppendLine("Sheet=" + sheet.SheetNumber);
                log.AppendLine("LeftMm=" + ((minX - rect.MinX) * f2m).ToString("0.###"));
                log.AppendLine("RightMm=" + ((rect.MaxX - maxX) * f2m).ToString("0.###"));
                log.AppendLine("TopMm=" + ((rect.MaxY - maxY) * f2m).ToString("0.###"));
                log.AppendLine("BottomMm=" + ((minY - rect.MinY) * f2m).ToString("0.###"));
                log.AppendLine("InsideSafeDrawingRect=" + (insideRect ? "yes" : "no"));
                log.AppendLine("TitleBlockCollision=" + (insideRect ? "no" : "yes"));
            }
        }

        /// <summary>
        /// Tallies placed views by scale; any scale other than 25, 50, 75 or 100 is not counted.
        /// </summary>
        static void IncrementScaleCount(DoorPresentationRunResult runResult, int scale)
        {
            if (scale == 25) runResult.Scale25Count++;
            else if (scale == 50) runResult.Scale50Count++;
            else if (scale == 75) runResult.Scale75Count++;
            else if (scale == 100) runResult.Scale100Count++;
        }

        /// <summary>
        /// Builds a per-run file name under the temp folder's RevitAIPlugin folder, creating the
        /// folder if needed. The stamp has second resolution, so two runs in the same second share
        /// a path.
        /// </summary>
        static string BuildLogPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            Directory.CreateDirectory(dir);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            return Path.Combine(dir, "DoorPresentationSheets_" + stamp + ".txt");
        }

        static void WriteLog(string path, StringBuilder log)
        {
            try { File.WriteAllText(path, log.ToString(), Encoding.UTF8); } catch { }
        }

        /// <summary>
        /// Writes a diagnostic block only for items that have a failure reason and have not passed;
        /// successful items produce no output.
        /// </summary>
        static void AppendPresentationItemDiagnostic(StringBuilder log, DoorPresentationItem item)
        {
            if (string.IsNullOrEmpty(item.FailureReason) || item.PlacementPassed)
                return;

            log.AppendLine("DOOR COMPACT PRESENTATION ITEM");
            log.AppendLine("------------------------------");
            log.AppendLine("sheetNumber=" + (item.SheetNumber ?? string.Empty));
            log.AppendLine("cellIndex=" + item.CellIndex);
            log.AppendLine("doorCode=" + (item.Code ?? string.Empty));
            log.AppendLine("widthMm=" + ((int)Math.Round(item.WidthMm)));
            log.AppendLine("heightMm=" + ((int)Math.Round(item.HeightMm)));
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
        /// Writes the timing and counter block. It is used on early returns as well as at the end,
        /// so unset values appear as their defaults.
        /// </summary>
        static void AppendPerformanceReport(StringBuilder log, DoorPresentationRunResult runResult)
        {
            log.AppendLine("DOOR PRESENTATION PERFORMANCE");
            log.AppendLine("-----------------------------");
            log.AppendLine("sheetStructureDurationMs=" + runResult.SheetStructureDurationMs);
            log.AppendLine("viewportDurationMs=" + runResult.ViewportDurationMs);
            log.AppendLine("textDurationMs=" + runResult.TextDurationMs);
            log.AppendLine("totalDurationMs=" + runResult.TotalDurationMs);
            log.AppendLine("explicitRegenerateCount=" + runResult.ExplicitRegenerateCount);
            log.AppendLine("sheetCount=" + runResult.SheetCount);
            log.AppendLine("placedViewCount=" + runResult.PlacedViewCount);
            log.AppendLine("failedCount=" + runResult.FailedCount);
            log.AppendLine("textNoteCount=" + runResult.TextNoteCount);
            log.AppendLine("scale25Count=" + runResult.Scale25Count);
            log.AppendLine("scale50Count=" + runResult.Scale50Count);
            log.AppendLine("scale75Count=" + runResult.Scale75Count);
            log.AppendLine("scale100Count=" + runResult.Scale100Count);
            log.AppendLine("columnCountPerSheet=" + runResult.ColumnCountPerSheet);
            log.AppendLine("rowCountPerSheet=" + runResult.RowCountPerSheet);
            log.AppendLine("titleBlockFamily=" + (runResult.TitleBlockFamilyName ?? string.Empty));
            log.AppendLine("titleBlockType=" + (runResult.TitleBlockTypeName ?? string.Empty));
            log.AppendLine("performancePassed=" + (runResult.PerformancePassed ? "yes" : "no"));
            log.AppendLine("performanceFailureReason=" + (runResult.PerformanceFailureReason ?? string.Empty));
            log.AppendLine();
        }

        /// <summary>
        /// Writes the pass or fail summary, comparing the placeable count expected before layout
        /// with the placed and failed counts.
        /// </summary>
        static void AppendSummary(StringBuilder log, DoorPresentationRunResult runResult, int expectedPlaceable)
        {
            log.AppendLine("DOOR PRESENTATION SUMMARY");
            log.AppendLine("-------------------------");
            log.AppendLine("expectedPlaceable=" + expectedPlaceable);
            log.AppendLine("placedViewCount=" + runResult.PlacedViewCount);
            log.AppendLine("failedCount=" + runResult.FailedCount);
            log.AppendLine("sheetCount=" + runResult.SheetCount);
            log.AppendLine("summaryPassed=" + (runResult.SummaryPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (runResult.FailureReason ?? string.Empty));
            log.AppendLine("logPath=" + (runResult.LogPath ?? string.Empty));
            log.AppendLine();
        }

        /// <summary>
        /// Sheet coordinates are in feet and 1 ft is exactly 304.8 mm, so 20 mm becomes about
        /// 0.0656 ft.
        /// </summary>
        static double MmToFt(double mm)
        {
            return mm / 304.8;
        }
    }
}
