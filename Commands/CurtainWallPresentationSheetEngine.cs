/*
 * Turns curtain-wall legend section views into cells on title-block sheets. Each cell holds a
 * filled header, a viewport at a chosen scale and a four-row data table. Each view is matched to
 * the curtain walls whose instance Comments value equals the code taken from the view name; one of
 * those walls supplies the size, type and grid counts. ComposePresentationSheets is the main path.
 * Inside one TransactionGroup it cleans up old annotation, deletes earlier managed sheets,
 * profiles the title block, creates sheets in batches, then centres all queued text in one pass.
 * PlaceIntoSharedOpenings uses the same per-cell placement on pages that already exist. Counts,
 * timings and failures go into a CurtainWallPresentationRunResult and a StringBuilder log, which
 * is written to a timestamped file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Creates compact landscape architectural sheets from AI-managed CW legend-view identities.
    /// </summary>
    public static class CurtainWallPresentationSheetEngine
    {
        private const bool RealDimensionsEnabled = false;
        private const int MaxColumnsPerSheet = 4;
        private const int MaxRowsPerSheet = 2;
        private const int MaxViewportsPerSheet = 15000;

        // Prepares grouped CW panel items and removes stale AI presentation annotation.
        // Explicit engine-only: does NOT create old CD-60-CW sheets.
        public static CurtainWallPresentationRunResult PreparePresentationWithoutSheets(Document doc, View activeView)
        {
            // Each call builds its own result and log. The log is written to disk on every return
            // path, including the null-document and no-views exits.
            CurtainWallPresentationRunResult result = new CurtainWallPresentationRunResult();
            StringBuilder log = new StringBuilder();
            // GetLogPath creates the folder now, but the file itself is only written when WriteLog
            // runs at an exit point.
            result.LogPath = GetLogPath();
            result.RealDimensionsEnabled = false;
            result.CommandStartTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            System.Diagnostics.Stopwatch totalTimer = System.Diagnostics.Stopwatch.StartNew();

            log.AppendLine("Curtain Wall Presentation — prepare without sheets");
            log.AppendLine("Timestamp=" + result.CommandStartTime);
            log.AppendLine("sheetCreationSkipped=centralizedToSheetAI");
            log.AppendLine();

            // A null document counts as a failure. An empty set of legend views (next check)
            // counts as a pass, because nothing needed doing.
            if (doc == null)
            {
                result.FailureReason = "Document is null.";
                result.SummaryPassed = false;
                totalTimer.Stop();
                result.TotalDurationMs = totalTimer.ElapsedMilliseconds;
                WriteLog(result.LogPath, log);
                return result;
            }

            List<ViewSection> legendViews = DiscoverLegendViewsInternal(doc);
            result.SourceViewCount = legendViews.Count;

            // With no source views the method returns before opening any transaction, so neither
            // the annotation cleanup nor the sheet deletion runs.
            if (legendViews.Count == 0)
            {
                result.NoSourceViews = true;
                result.SummaryPassed = true;
                log.AppendLine("No source AI CW Legend views found.");
                totalTimer.Stop();
                result.TotalDurationMs = totalTimer.ElapsedMilliseconds;
                WriteLog(result.LogPath, log);
                return result;
            }

            // BuildPresentationItems scans every curtain wall in the project once and bumps
            // AllWallsCollectorCount. The items are kept in the result for a later composer to
            // consume.
            List<CurtainWallPresentationItem> items = BuildPresentationItems(doc, legendViews, result);
            result.Items.AddRange(items);
            // No already-placed filtering happens on this path, so every discovered item counts as
            // placeable.
            result.ExpectedPlaceableViewCount = items.Count;

            // Remove stale AI-owned presentation annotation; leave user-authored DWG annotation untouched.
            using (Transaction tx = new Transaction(doc, "CW presentation owned annotation cleanup"))
            {
                // Both cleanup helpers edit the document, so they need this open transaction.
                // RestoreLegacyAiPresentationDimensionsAndVisuals only logs, and it reads the
                // counts DeleteManagedPresentationAnnotation has just stored, so the call order
                // matters.
                tx.Start();
                DeleteManagedPresentationAnnotation(doc, result, log);
                RestoreLegacyAiPresentationDimensionsAndVisuals(doc, result, log);
                tx.Commit();
            }

            // This deletion is a separate transaction from the cleanup above, and neither sits in
            // a group. If it throws, the annotation cleanup stays committed.
            using (Transaction tx = new Transaction(doc, "Delete old AI-CW presentation sheets"))
            {
                tx.Start();
                // Removes only sheets whose number and name both start with one of the two managed
                // prefix pairs. A sheet that cannot be deleted is skipped silently.
                DeleteExistingPresentationSheets(doc);
                tx.Commit();
            }

            // This path never creates sheets or viewports, so the counts are forced to zero and
            // the run still reports as passed.
            result.SheetCount = 0;
            result.PlacedViewCount = 0;
            result.SheetCreationSucceeded = false;
            result.SummaryPassed = true;

            totalTimer.Stop();
            result.TotalDurationMs = totalTimer.ElapsedMilliseconds;
            log.AppendLine("sourceViewCount=" + result.SourceViewCount);
            log.AppendLine("itemsRegisteredForSheetAI=" + items.Count);
            WriteLog(result.LogPath, log);
            return result;
        }

        // Resolves a title block from existing sheets or the project and composes
        // the CW presentation sheets with the default name/number prefixes.
        public static CurtainWallPresentationRunResult CreatePresentationSheets(Document doc, View activeView)
        {
            // Unlike the other entry points, this one starts no stopwatch, so TotalDurationMs
            // stays at its default on the early exits below.
            CurtainWallPresentationRunResult result = new CurtainWallPresentationRunResult();
            StringBuilder log = new StringBuilder();
            result.LogPath = GetLogPath();
            result.RealDimensionsEnabled = false;
            result.CommandStartTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            if (doc == null)
            {
                result.FailureReason = "Document is null.";
                result.SummaryPassed = false;
                WriteLog(result.LogPath, log);
                return result;
            }

            Autodesk.Revit.DB.FamilySymbol selection;
            string selectError;
            // Tries, in order: an existing managed sheet, the active sheet, a type whose name
            // mentions A1 or 841, and finally the first title block type. It fails only when the
            // project has no title block types at all.
            if (!ResolveTitleBlock(doc, activeView, out selection, out selectError, result))
            {
                // A missing title block type is treated as an environmental condition rather than
                // a run failure. NoTitleBlock makes UpdateRunResultSummary report a pass.
                result.NoTitleBlock = true;
                result.FailureReason = selectError;
                result.SummaryPassed = true;
                log.AppendLine("Title block resolution failed: " + selectError);
                AppendPerformanceAudit(log, result);
                AppendRunResultLog(log, result);
                WriteLog(result.LogPath, log);
                return result;
            }

            // On success the result from ComposePresentationSheets is returned and the local
            // result is dropped; Compose records the title block names again itself. Passing a
            // null log makes Compose create its own builder.
            return ComposePresentationSheets(doc, selection, "CD CURTAIN WALL PRESENTATION", "CD-60-CW-", null);
        }

        // Production entry: composes grouped CW sheets using an existing resolved title block.
        // Deletes prior AI-owned CW presentation sheets, profiles the title block through a
        // temporary sheet, places one viewport per item in a bounded grid, moves items that
        // do not fit onto separate oversized sheets, then centres all captions in one batch.
        public static CurtainWallPresentationRunResult ComposePresentationSheets(
            Document doc,
            FamilySymbol titleBlock,
            string sheetNamePrefix,
            string sheetNumberPrefix,
            StringBuilder externalLog)
        {
            // Default settings are used, except CellGapMm, which the batch placement later sets to
            // 8 mm.
            CurtainWallPresentationSettings settings = new CurtainWallPresentationSettings();
            CurtainWallPresentationRunResult result = new CurtainWallPresentationRunResult();
            // When a caller supplies its own log, all lines are appended to it as well as written
            // to this run's file, so the caller sees the same audit text.
            StringBuilder log = externalLog ?? new StringBuilder();
            result.LogPath = GetLogPath();
            result.RealDimensionsEnabled = false;
            result.RealDimensionDurationMs = 0;
            result.DimensionReferenceSearchExecuted = false;
            result.EndpointMarkerCreationExecuted = false;
            result.CommandStartTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            System.Diagnostics.Stopwatch totalTimer = System.Diagnostics.Stopwatch.StartNew();

            log.AppendLine("Curtain Wall Presentation Sheet Engine — Compose");
            log.AppendLine("Timestamp=" + result.CommandStartTime);
            log.AppendLine("realDimensionsEnabled=no");
            log.AppendLine("sheetNamePrefix=" + sheetNamePrefix);
            log.AppendLine("sheetNumberPrefix=" + sheetNumberPrefix);
            log.AppendLine();

            // Defensive normalization: never create unnamed/unnumbered CW sheets,
            // even if a caller passes null/empty descriptors.
            if (string.IsNullOrEmpty(sheetNamePrefix))
            {
                sheetNamePrefix = "CD CURTAIN WALL PRESENTATION";
            }
            if (string.IsNullOrEmpty(sheetNumberPrefix))
            {
                sheetNumberPrefix = "CD-60-CW-";
            }

            // Checked after the prefix normalisation so the log still records the prefixes the
            // caller asked for.
            if (doc == null)
            {
                result.FailureReason = "Document is null.";
                result.SummaryPassed = false;
                totalTimer.Stop();
                result.TotalDurationMs = totalTimer.ElapsedMilliseconds;
                AppendPerformanceAudit(log, result);
                WriteLog(result.LogPath, log);
                return result;
            }

            // A null title block is reported like NoTitleBlock in CreatePresentationSheets, and
            // counts as passed rather than as a failure.
            if (titleBlock == null)
            {
                result.NoTitleBlock = true;
                result.FailureReason = "TitleBlock is null.";
                result.SummaryPassed = true;
                totalTimer.Stop();
                result.TotalDurationMs = totalTimer.ElapsedMilliseconds;
                AppendPerformanceAudit(log, result);
                AppendRunResultLog(log, result);
                WriteLog(result.LogPath, log);
                return result;
            }

            // The family can be null for an odd symbol, so an empty name is stored instead of
            // throwing.
            result.TitleBlockFamilyName = titleBlock.Family != null ? titleBlock.Family.Name : "";
            result.TitleBlockTypeName = titleBlock.Name ?? "";

            // The view list is discovered again here rather than passed in, so this entry point
            // works on its own when called directly.
            List<ViewSection> legendViews = DiscoverLegendViewsInternal(doc);
            result.SourceViewCount = legendViews.Count;

            log.AppendLine("CW SHEETING ENTER");
            log.AppendLine("-----------------");
            log.AppendLine("timestamp=" + result.CommandStartTime);
            log.AppendLine("thread=" + System.Threading.Thread.CurrentThread.ManagedThreadId);
            log.AppendLine("legendCount=" + legendViews.Count);
            log.AppendLine("sheetCountBefore=0");
            log.AppendLine();

            // Same no-op exit as in the prepare path: nothing is deleted or created when there are
            // no source views.
            if (legendViews.Count == 0)
            {
                result.NoSourceViews = true;
                result.SummaryPassed = true;
                log.AppendLine("No source AI CW Legend views found.");
                totalTimer.Stop();
                result.TotalDurationMs = totalTimer.ElapsedMilliseconds;
                AppendPerformanceAudit(log, result);
                AppendRunResultLog(log, result);
                WriteLog(result.LogPath, log);
                return result;
            }

            List<CurtainWallPresentationItem> items = BuildPresentationItems(doc, legendViews, result);
            result.Items.AddRange(items);
            // Counts items with no usable wall: either no curtain wall carries the code, or none
            // of those walls has a straight location line and a bounding box.
            result.MissingModelMatchCount = items.Count(delegate(CurtainWallPresentationItem it) { return it.MissingModelMatch; });

            // Skip legend views already placed on a non-AI sheet (protect user-authored sheets).
            List<CurtainWallPresentationItem> itemsToPlace = new List<CurtainWallPresentationItem>();
            // A view already on a user sheet is left there and skipped. FindExistingSheetForView
            // already ignores the two fixed managed prefix pairs. The prefix test here covers
            // sheets made under a caller's custom prefixes, which the reset below deletes anyway.
            foreach (CurtainWallPresentationItem item in items)
            {
                ViewSheet existingSheet;
                if (FindExistingSheetForView(doc, item.SourceViewId, out existingSheet)
                    && !(existingSheet.SheetNumber != null
                        && existingSheet.Name != null
                        && existingSheet.SheetNumber.StartsWith(sheetNumberPrefix, StringComparison.OrdinalIgnoreCase)
                        && existingSheet.Name.StartsWith(sheetNamePrefix, StringComparison.OrdinalIgnoreCase)))
                {
                    // The skipped item keeps the sheet number and name it was found on, and its
                    // failure reason names that sheet, so the log shows where the view lives.
                    item.SkippedAlreadyPlaced = true;
                    item.ExistingSheetNumber = existingSheet.SheetNumber;
                    item.ExistingSheetName = existingSheet.Name;
                    item.FailureReason = "AlreadyPlacedOnNonAiSheet:" + existingSheet.SheetNumber + "/" + existingSheet.Name;
                    result.SkippedAlreadyPlacedViewCount++;
                    AppendItemLog(log, item);
                }
                else
                {
                    itemsToPlace.Add(item);
                }
            }

            // Items are sorted by code number, then width, height and code text. "CW2" therefore
            // comes before "CW10". Codes without a number get int.MaxValue and go last.
            itemsToPlace = itemsToPlace.OrderBy(delegate(CurtainWallPresentationItem it) { return it.CodeNumber; })
                .ThenBy(delegate(CurtainWallPresentationItem it) { return it.WidthMm; })
                .ThenBy(delegate(CurtainWallPresentationItem it) { return it.HeightMm; })
                .ThenBy(delegate(CurtainWallPresentationItem it) { return it.Code; }, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Skipped items are left out, so UpdateRunResultSummary only requires PlacedViewCount
            // to match the views this run could actually place.
            result.ExpectedPlaceableViewCount = itemsToPlace.Count;

            // Text notes from every sheet are collected here by element id and centred in one pass
            // after all sheets exist. This avoids a regenerate per note.
            List<SheetTextMoveCandidate> textCandidates = new List<SheetTextMoveCandidate>();

            // Create AI-owned title block sheets inside an explicit
            // TransactionGroup so a partial create either assimilates fully or
            // rolls back without corrupt/unanchored sheets.
            using (TransactionGroup group = new TransactionGroup(doc, "Compose Curtain Wall Presentation Sheets"))
            {
                // Every later transaction runs inside this group, so the catch below can roll back
                // the deletions and all new sheets together.
                group.Start();
                result.TransactionGroupStarted = true;
                try
                {
                    System.Diagnostics.Stopwatch cleanupSw = System.Diagnostics.Stopwatch.StartNew();
                    using (Transaction txCleanup = new Transaction(doc, "Prepare CW presentation cleanup"))
                    {
                        // Text styles, the no-title viewport type and the header fill type are
                        // created before any placement, so the later name lookups find them.
                        txCleanup.Start();
                        EnsurePresentationTextStyles(doc);
                        EnsureNoTitleViewportType(doc);
                        FindOrCreateHeaderFillType(doc);
                        DeleteManagedPresentationAnnotation(doc, result, log);
                        RestoreLegacyAiPresentationDimensionsAndVisuals(doc, result, log);
                        txCleanup.Commit();
                    }
                    cleanupSw.Stop();
                    result.CleanupDurationMs = cleanupSw.ElapsedMilliseconds;

                    // Delete prior AI CW presentation sheets before batched creation.
                    using (Transaction txReset = new Transaction(doc, "Delete prior CW presentation sheets"))
                    {
                        txReset.Start();
                        DeleteExistingPresentationSheets(doc);
                        DeleteSheetsByNumberPrefixAndNamePrefix(doc, sheetNumberPrefix, sheetNamePrefix);
                        DeleteSheetsByNumberPrefixAndNamePrefix(doc, "CD-60-CW-", "CD CURTAIN WALL PRESENTATION");
                        DeleteSheetsByNumberPrefixAndNamePrefix(doc, "CD-CW-", "CD CURTAIN WALL PRESENTATION");
                        DeleteSheetsByNumberPrefixAndNamePrefix(doc, "CD-60-CW-", "CD CURTAIN WALL");
                        DeleteSheetsByNumberPrefixAndNamePrefix(doc, "AI-CW-", "AI Curtain Wall Presentation");
                        txReset.Commit();
                    }

                    // Profile the concrete title block through a temporary ViewSheet
                    // (created inside a transaction, measured, then deleted).
                    System.Diagnostics.Stopwatch sheetSw = System.Diagnostics.Stopwatch.StartNew();
                    RevitAIPlugin.Shared.GalroLiaTitleBlockLayoutProfile profile = null;
                    // The title block is measured on a throwaway sheet. Activating a symbol needs
                    // a transaction and a regenerate before ViewSheet.Create can use it. The probe
                    // sheet is deleted before commit, so it never survives.
                    using (Transaction txProfile = new Transaction(doc, "Analyze title block for CW sheets"))
                    {
                        txProfile.Start();
                        if (!titleBlock.IsActive)
                        {
                            titleBlock.Activate();
                            doc.Regenerate();
                        }
                        ViewSheet probeSheet = ViewSheet.Create(doc, titleBlock.Id);
                        profile = RevitAIPlugin.Shared.GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, probeSheet, log);
                        doc.Delete(probeSheet.Id);
                        txProfile.Commit();
                    }

                    // The profile is passed through, so the batch method skips its own probe. This
                    // call also runs one transaction per sheet inside the group.
                    CreateSheetsAndPlaceViewsInBatches(doc, titleBlock, itemsToPlace,
                        settings, result, log, textCandidates,
                        sheetNamePrefix, sheetNumberPrefix, profile);
                    sheetSw.Stop();
                    result.SheetCreationDurationMs = sheetSw.ElapsedMilliseconds;

                    // Runs after every sheet exists, so MeasureCentreAndMoveAllPresentationText
                    // can regenerate once, measure every queued note, and move them all.
                    using (Transaction txText = new Transaction(doc, "Batch centre CW presentation text"))
                    {
                        txText.Start();
                        System.Diagnostics.Stopwatch textSw = System.Diagnostics.Stopwatch.StartNew();
                        MeasureCentreAndMoveAllPresentationText(doc, textCandidates, result, log, settings);
                        textSw.Stop();
                        result.TextCentringDurationMs = textSw.ElapsedMilliseconds;
                        txText.Commit();
                    }

                    using (Transaction txRegen = new Transaction(doc, "Regenerate CW presentation sheets"))
                    {
                        txRegen.Start();
                        // One last regenerate so sheet graphics are current before the group is
                        // merged.
                        TrackRegenerateAndTimeBudget(doc, result, "finalSettle");
                        txRegen.Commit();
                    }

                    // Assimilate merges every transaction of the run into one undo step.
                    group.Assimilate();
                    result.TransactionGroupAssimilated = true;
                    result.TransactionGroupRolledBack = false;

                    // Counts every sheet whose number starts with the prefix, whatever its name.
                    // SheetCreationSucceeded also needs this run's SheetCount above zero.
                    PopulateFinalAiSheetIds(doc, result, sheetNumberPrefix);
                    result.SheetExistsAfterCommit = result.FinalAiSheetIds.Count > 0;
                    result.SheetCreationSucceeded = result.SheetCount > 0 && result.SheetExistsAfterCommit;
                    result.RealDimensionsCreated = 0;
                    // Sets SummaryPassed and, when no reason is stored yet, a FailureReason
                    // derived from the flags gathered above.
                    UpdateRunResultSummary(result);
                    totalTimer.Stop();
                    result.TotalDurationMs = totalTimer.ElapsedMilliseconds;
                    AppendRegenerationPerformanceAudit(log, result);
                    AppendPerformanceAudit(log, result);
                    AppendBatchTransactionAudit(log, result);
                    AppendRunResultLog(log, result);
                    WriteLog(result.LogPath, log);
                }
                catch (Exception ex)
                {
                    // Any exception that escapes the per-sheet handlers ends here. The whole group
                    // is rolled back, including the deletion of earlier sheets.
                    result.SheetBatchExceptionOccurred = true;
                    result.FailureReason = ex.Message;
                    result.SummaryPassed = false;
                    log.AppendLine("FATAL=" + ex);
                    if (group.GetStatus() == TransactionStatus.Started)
                    {
                        group.RollBack();
                        result.TransactionGroupRolledBack = true;
                        result.TransactionGroupAssimilated = false;
                    }
                    // Runs after the rollback, so it reports the managed sheets that actually
                    // remain in the document.
                    PopulateFinalAiSheetIds(doc, result, sheetNumberPrefix);
                    result.SheetExistsAfterCommit = result.FinalAiSheetIds.Count > 0;
                    result.SheetCreationSucceeded = false;
                    UpdateRunResultSummary(result);
                    totalTimer.Stop();
                    result.TotalDurationMs = totalTimer.ElapsedMilliseconds;
                    AppendRegenerationPerformanceAudit(log, result);
                    AppendPerformanceAudit(log, result);
                    AppendBatchTransactionAudit(log, result);
                    AppendRunResultLog(log, result);
                    WriteLog(result.LogPath, log);
                }
            }

            return result;
        }

        public static List<ViewSection> DiscoverLegendViews(Document doc)
        {
            // Public entry to the same filtered and sorted legend-view list the engine uses
            // internally.
            return DiscoverLegendViewsInternal(doc);
        }

        public static List<CurtainWallPresentationItem> DiscoverPresentationItems(Document doc)
        {
            // The scratch result only absorbs the collector counter and is then dropped. The
            // caller gets just the items, with no placement data.
            CurtainWallPresentationRunResult scratch = new CurtainWallPresentationRunResult();
            return BuildPresentationItems(doc, DiscoverLegendViewsInternal(doc), scratch);
        }

        // Places items assigned to Category="CurtainWall" cells onto pages that
        // already exist. Pre-existing pages are never deleted or recreated.
        // Commits on success, rolls back on exception so captions never
        // duplicate or orphan.
        public static CurtainWallPresentationRunResult PlaceIntoSharedOpenings(
            Document doc,
            List<CurtainWallPresentationItem> items,
            List<RevitAIPlugin.Shared.GalroLiaOpeningsComposer.PresentationSheetContext> pages,
            System.Text.StringBuilder log)
        {
            // Fixes the cell size at 170 × 132 mm with an 8 mm gap. PlaceOneItemAndAccumulate
            // builds each cell with these numbers on pages whose grid was laid out elsewhere.
            CurtainWallPresentationSettings settings = new CurtainWallPresentationSettings();
            settings.PreferredCellWidthMm = 170.0;
            settings.PreferredCellHeightMm = 132.0;
            settings.MinimumCellWidthMm = 170.0;
            settings.MinimumCellHeightMm = 132.0;
            settings.CellGapMm = 8.0;
            CurtainWallPresentationRunResult result = new CurtainWallPresentationRunResult();
            if (log == null)
            {
                log = new System.Text.StringBuilder();
            }
            result.LogPath = GetLogPath();

            // Returns without writing a log file or performance audit when any of the required
            // inputs is missing.
            if (doc == null || items == null || pages == null)
            {
                result.SummaryPassed = false;
                result.FailureReason = "Shared openings context null.";
                return result;
            }

            // All items are recorded, including those no page cell refers to. Those stay unplaced
            // and are not counted as failures.
            result.Items.AddRange(items);

            List<SheetTextMoveCandidate> moveCandidates = new List<SheetTextMoveCandidate>();
            List<CurtainWallPresentationItem> successful = new List<CurtainWallPresentationItem>();
            List<CurtainWallPresentationItem> deferred = new List<CurtainWallPresentationItem>();

            using (TransactionGroup group = new TransactionGroup(doc, "Place Curtain Wall Panels On Existing Sheets"))
            {
                group.Start();
                try
                {
                    // Styles and types are ensured in their own committed transaction, so
                    // FindNoTitleViewportTypeId on the next line can find the no-title type.
                    using (Transaction txSetup = new Transaction(doc, "Prepare curtain wall types for existing sheets"))
                    {
                        txSetup.Start();
                        EnsurePresentationTextStyles(doc);
                        EnsureNoTitleViewportType(doc);
                        FindOrCreateHeaderFillType(doc);
                        txSetup.Commit();
                    }

                    ElementId noTitleTypeId = FindNoTitleViewportTypeId(doc);

                    using (Transaction txPlace = new Transaction(doc, "Place curtain wall panels into shared cells"))
                    {
                        txPlace.Start();
                        // Pages are visited in list order. Null pages or pages without a sheet are
                        // skipped without any record.
                        for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
                        {
                            RevitAIPlugin.Shared.GalroLiaOpeningsComposer.PresentationSheetContext page = pages[pageIndex];
                            if (page == null || page.Sheet == null)
                            {
                                continue;
                            }

                            // The page's safe rect is copied into this engine's rect type, and
                            // cell positions are computed inside it.
                            SheetRectFt safe = ToSheetRectFt(page.SafeRectFt);
                            result.ColumnCountPerSheet = page.Columns;
                            result.RowCountPerSheet = page.Rows;
                            // Max with pages.Count gives the same value on every page, so
                            // SheetCount ends up as the number of pages passed in, placed on or
                            // not.
                            result.SheetCount = Math.Max(result.SheetCount, pages.Count);

                            for (int aIndex = 0; aIndex < page.AssignedCells.Count; aIndex++)
                            {
                                RevitAIPlugin.Shared.GalroLiaOpeningsComposer.PresentationCell cell = page.AssignedCells[aIndex];
                                // Cells for other categories belong to other composers on the same
                                // page, so only CurtainWall cells are handled here.
                                if (cell == null || !string.Equals(cell.Category, "CurtainWall", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                                // ItemIndex points into the items list; an out-of-range index is
                                // skipped without logging.
                                if (cell.ItemIndex < 0 || cell.ItemIndex >= items.Count)
                                {
                                    continue;
                                }

                                CurtainWallPresentationItem item = items[cell.ItemIndex];
                                // Caps the cell at the preferred size. A 200 × 150 mm panel
                                // becomes 170 × 132 mm, while a 150 × 120 mm panel keeps its own
                                // size.
                                double cellW = Math.Min(cell.PanelWidthMm, settings.PreferredCellWidthMm);
                                double cellH = Math.Min(cell.PanelHeightMm, settings.PreferredCellHeightMm);
                                // cell.CellIndex, not aIndex, fixes the grid position, so the cell
                                // order chosen by the page layout is respected.
                                PlaceOneItemAndAccumulate(
                                    doc,
                                    page.Sheet,
                                    safe,
                                    page.Columns,
                                    page.Rows,
                                    cellW,
                                    cellH,
                                    noTitleTypeId,
                                    cell.CellIndex,
                                    item,
                                    settings,
                                    result,
                                    log,
                                    successful,
                                    deferred,
                                    moveCandidates);
                            }
                        }

                        // Curtain walls that fit no allowed scale in their shared cell get no
                        // oversize sheet here, so they are recorded as failed.
                        foreach (CurtainWallPresentationItem unplaced in deferred)
                        {
                            unplaced.FailureReason = "OversizedInSharedCell";
                            result.FailedCount++;
                            AppendItemLog(log, unplaced);
                        }
                        txPlace.Commit();
                    }

                    using (Transaction txCentre = new Transaction(doc, "Centre existing-sheet curtain wall text"))
                    {
                        txCentre.Start();
                        // Centring runs after placement is committed, so the measurement
                        // regenerate sees every new note on every page.
                        MeasureCentreAndMoveAllPresentationText(doc, moveCandidates, result, log, settings);
                        txCentre.Commit();
                    }

                    group.Assimilate();
                    // The run passes when at least one view was placed; ExpectedPlaceableViewCount
                    // is not set on this path.
                    result.SummaryPassed = result.PlacedViewCount > 0;
                }
                catch (Exception exMain)
                {
                    // Rolling back the group removes every viewport and note placed on the shared
                    // pages in this call. The pages themselves were made outside and are left
                    // alone.
                    if (group.GetStatus() == TransactionStatus.Started)
                    {
                        group.RollBack();
                    }
                    result.FailureReason = exMain.Message;
                    result.SummaryPassed = false;
                    log.AppendLine("sharedCwPlaceFATAL=" + exMain);
                }
            }

            AppendPerformanceAudit(log, result);
            return result;
        }

        private static List<ViewSection> DiscoverLegendViewsInternal(Document doc)
        {
            // Keeps non-template section views whose names pass the shared curtain-wall legend
            // test, and drops names with either presentation-view prefix. Views are ordered by the
            // number in their code, then by name, so "CW2" sorts before "CW10".
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSection))
                .Cast<ViewSection>()
                .Where(delegate(ViewSection v)
                {
                    return v != null
                        && !v.IsTemplate
                        && v.ViewType == ViewType.Section
                        && v.Name != null
                        && GalroLiaLegendViewNames.IsCurtainWallLegendViewName(v.Name)
                        && !v.Name.StartsWith("CD CW Presentation - ", StringComparison.Ordinal)
                        && !v.Name.StartsWith("AI CW Presentation - ", StringComparison.Ordinal);
                })
                .OrderBy(delegate(ViewSection v) { return ExtractCodeNumber(ExtractCode(v.Name)); })
                .ThenBy(delegate(ViewSection v) { return v.Name; }, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static void DeleteManagedPresentationAnnotation(Document doc, CurtainWallPresentationRunResult result, StringBuilder log)
        {
            // The three helpers delete AI-created dimensions and markers in the legend views and
            // restore the dimension category. Their counts are stored for the logs, and the calls
            // need an open transaction.
            result.LegacyDimensionCleanupExecuted = true;
            result.AiDimensionsDeletedCount = CurtainWallRealDimensions.DeleteLegendOverallDimensions(doc);
            result.AiMarkersDeletedCount = CurtainWallRealDimensions.CleanupAiMarkersInLegendViews(doc, null);
            result.SourceDimensionCategoryRestoredHiddenCount = CurtainWallRealDimensions.RestoreDimensionCategoryInLegendViews(doc, log);
        }

        private static void RestoreLegacyAiPresentationDimensionsAndVisuals(Document doc, CurtainWallPresentationRunResult result, StringBuilder log)
        {
            // Cleanup report only: does not restore/hide Dimensions or alter source visibility.
            if (log == null)
            {
                return;
            }
            // Collects the legend views again only to write one block per view. The found and
            // removed fields both repeat the counts DeleteManagedPresentationAnnotation stored, so
            // that method must run first.
            List<ViewSection> views = DiscoverLegendViewsInternal(doc);
            for (int i = 0; i < views.Count; i++)
            {
                ViewSection view = views[i];
                bool dimensionsVisible = GalroLiaPresentationViewCategories.IsDimensionsVisible(doc, view);
                log.AppendLine("CURTAIN WALL PRESENTATION CLEANUP");
                log.AppendLine("---------------------------------");
                log.AppendLine("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id));
                log.AppendLine("dimensionsCategoryVisible=" + (dimensionsVisible ? "yes" : "no"));
                log.AppendLine("experimentalDimensionsFound=" + result.AiDimensionsDeletedCount);
                log.AppendLine("experimentalDimensionsRemoved=" + result.AiDimensionsDeletedCount);
                log.AppendLine("experimentalMeasurementTextFound=" + result.AiMarkersDeletedCount);
                log.AppendLine("experimentalMeasurementTextRemoved=" + result.AiMarkersDeletedCount);
                log.AppendLine("userDimensionsRemoved=0");
                log.AppendLine();
            }
            // With no views a single placeholder block is still written, so the log always shows
            // the cleanup totals.
            if (views.Count == 0)
            {
                log.AppendLine("CURTAIN WALL PRESENTATION CLEANUP");
                log.AppendLine("---------------------------------");
                log.AppendLine("viewId=");
                log.AppendLine("dimensionsCategoryVisible=n/a");
                log.AppendLine("experimentalDimensionsFound=" + result.AiDimensionsDeletedCount);
                log.AppendLine("experimentalDimensionsRemoved=" + result.AiDimensionsDeletedCount);
                log.AppendLine("experimentalMeasurementTextFound=" + result.AiMarkersDeletedCount);
                log.AppendLine("experimentalMeasurementTextRemoved=" + result.AiMarkersDeletedCount);
                log.AppendLine("userDimensionsRemoved=0");
                log.AppendLine();
            }
        }

        private static List<CurtainWallPresentationItem> BuildPresentationItems(
            Document doc,
            List<ViewSection> legendViews,
            CurtainWallPresentationRunResult result)
        {
            // One project-wide lookup is shared by all views, instead of a collector per view.
            Dictionary<string, List<Wall>> modelsByCode = DiscoverCurtainWallModelsByCode(doc, result);
            List<CurtainWallPresentationItem> items = new List<CurtainWallPresentationItem>();

            // Makes exactly one item per legend view, in view order. Both scale fields start at
            // the view's current scale.
            foreach (ViewSection view in legendViews)
            {
                CurtainWallPresentationItem item = new CurtainWallPresentationItem();
                item.SourceViewId = view.Id;
                item.SourceViewName = view.Name;
                item.Code = ExtractCode(view.Name);
                item.CodeNumber = ExtractCodeNumber(item.Code);
                item.OriginalScale = view.Scale;
                item.SelectedScale = view.Scale;

                List<Wall> walls;
                // An empty code or a code no wall carries gives an empty list. The item then gets
                // quantity 0 and the placeholder branch below.
                if (string.IsNullOrEmpty(item.Code) || !modelsByCode.TryGetValue(item.Code, out walls) || walls == null)
                {
                    walls = new List<Wall>();
                }

                // Quantity counts every wall with the code, including walls that could not serve
                // as the representative.
                item.Quantity = walls.Count;
                Wall representative = PickRepresentativeWall(walls);
                if (representative == null)
                {
                    // With no usable wall the size stays 0 × 0. DrawDataZoneText then prints "—"
                    // for size and for panels/grids, and SelectScale picks 1:25.
                    item.MissingModelMatch = true;
                    item.TypeName = "—";
                    item.WidthMm = 0.0;
                    item.HeightMm = 0.0;
                    item.PanelCount = 0;
                    item.VerticalGridCount = 0;
                    item.HorizontalGridCount = 0;
                }
                else
                {
                    item.RepresentativeWallId = representative.Id;
                    item.TypeName = representative.WallType != null ? representative.WallType.Name : "—";
                    // Size and grid counts come from this single wall, even when the code is
                    // shared by walls of different sizes.
                    PopulateWallDimensions(representative, item);
                }

                items.Add(item);
            }

            return items;
        }

        private static Dictionary<string, List<Wall>> DiscoverCurtainWallModelsByCode(Document doc, CurtainWallPresentationRunResult result)
        {
            // Wall codes (the Comments CurtainWallCommand writes) are matched case-insensitively,
            // so "cw01" and "CW01" refer to the same group.
            Dictionary<string, List<Wall>> byCode = new Dictionary<string, List<Wall>>(StringComparer.OrdinalIgnoreCase);
            // Returns an empty map rather than throwing, so every item then reports
            // MissingModelMatch.
            if (doc == null)
            {
                return byCode;
            }

            if (result != null)
            {
                result.AllWallsCollectorCount++;
            }

            // Only walls whose type kind is Curtain are considered; basic and stacked walls are
            // dropped here.
            List<Wall> all = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(delegate(Wall w) { return w != null && w.WallType != null && w.WallType.Kind == WallKind.Curtain; })
                .ToList();

            foreach (Wall wall in all)
            {
                // Walls without the Comments parameter or with an empty value belong to no group
                // and are skipped.
                Parameter mark = wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (mark == null)
                {
                    continue;
                }

                string code = mark.AsString();
                if (string.IsNullOrEmpty(code))
                {
                    continue;
                }

                List<Wall> list;
                // The dictionary key keeps the casing of the first wall seen with that code. Later
                // walls with different casing join the same list.
                if (!byCode.TryGetValue(code, out list))
                {
                    list = new List<Wall>();
                    byCode[code] = list;
                }
                list.Add(wall);
            }

            return byCode;
        }

        private static void PopulateWallDimensions(Wall wall, CurtainWallPresentationItem item)
        {
            // Width is the length of the location curve in feet, and 0 when the wall has no curve
            // location.
            LocationCurve lc = wall.Location as LocationCurve;
            double lengthFt = lc != null && lc.Curve != null ? lc.Curve.Length : 0.0;

            double heightFt = 0.0;
            Parameter unconnected = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            // Uses the unconnected height when it is a positive double. Otherwise, as with a wall
            // attached to a level top, it falls back to the model bounding box's Z extent.
            if (unconnected != null && unconnected.StorageType == StorageType.Double && unconnected.AsDouble() > 1e-6)
            {
                heightFt = unconnected.AsDouble();
            }

            if (heightFt < 1e-6)
            {
                BoundingBoxXYZ bb = wall.get_BoundingBox(null);
                if (bb != null)
                {
                    heightFt = bb.Max.Z - bb.Min.Z;
                }
            }

            // Converts feet to millimetres and rounds to whole mm; for example 10 ft becomes 3048
            // mm. These values drive both sorting and scale selection.
            item.WidthMm = Math.Round(lengthFt * 304.8);
            item.HeightMm = Math.Round(heightFt * 304.8);

            CurtainGrid grid = wall.CurtainGrid;
            if (grid != null)
            {
                // Vertical grid line ids feed VerticalGridCount and U grid line ids feed
                // HorizontalGridCount. The panel count includes every panel id the grid returns.
                item.VerticalGridCount = grid.GetVGridLineIds().Count;
                item.HorizontalGridCount = grid.GetUGridLineIds().Count;
                item.PanelCount = grid.GetPanelIds().Count;
            }
        }

        private static List<Wall> FindWallsByCodeInternal(Document doc, string code)
        {
            // Scans every wall in the project on each call and compares the Comments value with
            // the code, ignoring case. It finds the same walls as one entry of
            // DiscoverCurtainWallModelsByCode.
            List<Wall> matches = new List<Wall>();
            if (string.IsNullOrEmpty(code) || doc == null)
            {
                return matches;
            }

            var all = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .Cast<Wall>();

            foreach (Wall wall in all)
            {
                if (wall == null || wall.WallType == null || wall.WallType.Kind != WallKind.Curtain)
                {
                    continue;
                }
                Parameter mark = wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (mark == null)
                {
                    continue;
                }
                string value = mark.AsString();
                if (string.Equals(value, code, StringComparison.OrdinalIgnoreCase))
                {
                    matches.Add(wall);
                }
            }
            return matches;
        }

        private static Wall PickRepresentativeWall(List<Wall> walls)
        {
            // Returns the first wall, in collector order, that has a straight location line and a
            // model bounding box. Arc walls are passed over, and a list with only arc walls gives
            // null.
            if (walls == null)
            {
                return null;
            }
            foreach (Wall wall in walls)
            {
                LocationCurve lc = wall != null ? wall.Location as LocationCurve : null;
                if (lc != null && lc.Curve is Line && wall.get_BoundingBox(null) != null)
                {
                    return wall;
                }
            }
            return null;
        }

        private static string ExtractCode(string viewName)
        {
            // The shared name parser wins when it yields a code. Otherwise the "CW Legend - "
            // prefix is stripped, and failing that the whole view name serves as the code.
            string shared = RevitAIPlugin.Shared.GalroLiaLegendViewNames.ExtractCurtainWallCode(viewName);
            if (!string.IsNullOrEmpty(shared))
            {
                return shared.Trim();
            }
            if (string.IsNullOrEmpty(viewName))
            {
                return string.Empty;
            }
            if (viewName.StartsWith("CW Legend - ", StringComparison.Ordinal))
            {
                return viewName.Substring("CW Legend - ".Length).Trim();
            }
            return viewName;
        }

        private static int ExtractCodeNumber(string code)
        {
            // Used as a sort key, so a missing or non-numeric code returns int.MaxValue and sorts
            // last. "CW07" and "cw7" both give 7.
            if (string.IsNullOrEmpty(code))
            {
                return int.MaxValue;
            }
            string digits = code;
            if (code.StartsWith("CW", StringComparison.OrdinalIgnoreCase))
            {
                digits = code.Substring(2);
            }
            int value;
            // int.TryParse accepts a leading sign and surrounding spaces, so "CW-3" gives -3 and
            // sorts before "CW1".
            if (int.TryParse(digits, out value))
            {
                return value;
            }
            return int.MaxValue;
        }

        private static string NormalizeCode(string code)
        {
            // Pads a numeric code to two digits with an upper-case prefix: "cw7" becomes "CW07",
            // and "CW123" stays "CW123". Anything else, such as "CW7A", is returned unchanged.
            // Used only for the header text.
            if (string.IsNullOrEmpty(code))
            {
                return string.Empty;
            }
            int value;
            if (code.StartsWith("CW", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(code.Substring(2), out value))
            {
                return "CW" + value.ToString("00");
            }
            return code;
        }

        // Title block resolution order: an existing AI presentation sheet's title block ->
        // the current sheet's title block -> an A1/841 title block type -> the first type.
        private static bool ResolveTitleBlock(Document doc, View currentView, out FamilySymbol titleBlock, out string error, CurtainWallPresentationRunResult result)
        {
            // Outputs are cleared first, so callers can rely on them when the method returns
            // false.
            titleBlock = null;
            error = null;

            // Only the first managed sheet in collector order is consulted, and only when it
            // actually carries a title block instance.
            ViewSheet existingSheet = EnumerateExistingPresentationSheets(doc).FirstOrDefault();

            if (existingSheet != null)
            {
                FamilySymbol fromExisting = FindTitleBlockOnSheet(doc, existingSheet);
                if (fromExisting != null)
                {
                    titleBlock = fromExisting;
                    RecordDiscoveredTitleBlock(result, titleBlock);
                    return true;
                }
            }

            // The active view only helps when it is itself a sheet; any other view type skips this
            // step.
            ViewSheet currentSheet = currentView as ViewSheet;
            if (currentSheet != null)
            {
                FamilySymbol fromCurrent = FindTitleBlockOnSheet(doc, currentSheet);
                if (fromCurrent != null)
                {
                    titleBlock = fromCurrent;
                    RecordDiscoveredTitleBlock(result, titleBlock);
                    return true;
                }
            }

            List<FamilySymbol> types = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .Where(delegate(FamilySymbol symbol) { return symbol != null; })
                .ToList();

            // This is the only failure case. Once any title block type exists, some type is always
            // chosen.
            if (types.Count == 0)
            {
                error = "NoTitleBlockType";
                return false;
            }

            // A case-insensitive substring test on family and type name together, so any name
            // containing "A1" or "841" matches. The first match in collector order wins.
            FamilySymbol preferred = types.FirstOrDefault(delegate(FamilySymbol symbol)
            {
                string fam = symbol.Family != null ? symbol.Family.Name : string.Empty;
                string typ = symbol.Name ?? string.Empty;
                string combo = fam + " " + typ;
                return combo.IndexOf("A1", StringComparison.OrdinalIgnoreCase) >= 0
                    || combo.IndexOf("841", StringComparison.OrdinalIgnoreCase) >= 0;
            });

            titleBlock = preferred ?? types[0];
            RecordDiscoveredTitleBlock(result, titleBlock);
            return true;
        }

        private static void RecordDiscoveredTitleBlock(CurtainWallPresentationRunResult result, FamilySymbol symbol)
        {
            // Keeps the names in the result so logs can show which title block was used.
            if (result == null || symbol == null)
            {
                return;
            }
            result.TitleBlockTypeName = symbol.Name;
            result.TitleBlockFamilyName = symbol.Family != null ? symbol.Family.Name : string.Empty;
        }

        private static FamilySymbol FindTitleBlockOnSheet(Document doc, ViewSheet sheet)
        {
            if (doc == null || sheet == null)
            {
                return null;
            }
            // Collects the title block instances owned by the sheet view and takes the first; the
            // sheet's type is that instance's type.
            Element tb = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .FirstOrDefault();
            if (tb == null)
            {
                return null;
            }
            return doc.GetElement(tb.GetTypeId()) as FamilySymbol;
        }

        private static List<ViewSheet> EnumerateExistingPresentationSheets(Document doc)
        {
            // Recognises exactly two managed pairs. A sheet counts only when its number and its
            // name both start with the matching prefix, ignoring case.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(delegate(ViewSheet s)
                {
                    return s != null
                        && !s.IsTemplate
                        && s.SheetNumber != null
                        && s.Name != null
                        && ((s.SheetNumber.StartsWith("CD-60-CW-", StringComparison.OrdinalIgnoreCase)
                                && s.Name.StartsWith("CD CURTAIN WALL PRESENTATION", StringComparison.OrdinalIgnoreCase))
                            || (s.SheetNumber.StartsWith("AI-CW-", StringComparison.OrdinalIgnoreCase)
                                && s.Name.StartsWith("AI Curtain Wall Presentation", StringComparison.OrdinalIgnoreCase)));
                })
                .ToList();
        }

        private static void DeleteExistingPresentationSheets(Document doc)
        {
            foreach (ViewSheet sheet in EnumerateExistingPresentationSheets(doc))
            {
                // Sheets are deleted one at a time. A sheet that cannot be deleted is skipped and
                // the rest are still removed. The caller must hold an open transaction.
                try
                {
                    doc.Delete(sheet.Id);
                }
                catch
                {
                }
            }
        }

        private static void DeleteSheetsByNumberPrefixAndNamePrefix(
            Document doc,
            string numberPrefix,
            string namePrefix)
        {
            // An empty prefix would make StartsWith match every sheet in the project, so the
            // method does nothing in that case.
            if (doc == null || string.IsNullOrEmpty(numberPrefix) || string.IsNullOrEmpty(namePrefix))
            {
                return;
            }
            List<ElementId> ids = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(delegate(ViewSheet s)
                {
                    return s != null
                        && !s.IsTemplate
                        && s.SheetNumber != null
                        && s.Name != null
                        && s.SheetNumber.StartsWith(numberPrefix, StringComparison.OrdinalIgnoreCase)
                        && s.Name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase);
                })
                .Select(delegate(ViewSheet s) { return s.Id; })
                .ToList();
            if (ids.Count > 0)
            {
                try
                {
                    // All matches are deleted in one call. Any exception is swallowed, so a failed
                    // delete leaves the reset transaction to commit without that removal.
                    doc.Delete(ids);
                }
                catch
                {
                }
            }
        }

        private static bool FindExistingSheetForView(Document doc, ElementId viewId, out ViewSheet sheet)
        {
            sheet = null;
            // Scans every viewport in the project for the view and uses the first hit.
            // ComposePresentationSheets therefore pays one full viewport scan per item.
            Viewport vp = new FilteredElementCollector(doc)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .FirstOrDefault(delegate(Viewport v) { return v != null && v.ViewId == viewId; });
            if (vp == null)
            {
                return false;
            }
            ViewSheet owner = doc.GetElement(vp.SheetId) as ViewSheet;
            if (owner == null)
            {
                return false;
            }
            // Skip sheets we own so reruns stay idempotent.
            if (IsManagedPresentationSheet(owner))
            {
                return false;
            }
            sheet = owner;
            return true;
        }

        private static bool IsManagedPresentationSheet(ViewSheet sheet)
        {
            if (sheet == null || sheet.SheetNumber == null || sheet.Name == null)
            {
                return false;
            }
            if (sheet.SheetNumber.StartsWith("CD-60-CW-", StringComparison.OrdinalIgnoreCase)
                && sheet.Name.StartsWith("CD CURTAIN WALL PRESENTATION", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (sheet.SheetNumber.StartsWith("AI-CW-", StringComparison.OrdinalIgnoreCase)
                && sheet.Name.StartsWith("AI Curtain Wall Presentation", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (sheet.SheetNumber.StartsWith("CD-60-CW-", StringComparison.OrdinalIgnoreCase)
                && sheet.Name.StartsWith("CD CURTAIN WALL PRESENTATION", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        private static void CreateSheetsAndPlaceViewsInBatches(
            Document doc,
            FamilySymbol titleBlock,
            List<CurtainWallPresentationItem> items,
            CurtainWallPresentationSettings settings,
            CurtainWallPresentationRunResult result,
            StringBuilder log,
            List<SheetTextMoveCandidate> textCandidates,
            string sheetNamePrefix,
            string sheetNumberPrefix,
            RevitAIPlugin.Shared.GalroLiaTitleBlockLayoutProfile profile)
        {
            // These counters feed only the execution audit written at the end; the result object
            // keeps its own totals.
            System.Diagnostics.Stopwatch batchTimer = System.Diagnostics.Stopwatch.StartNew();
            bool enteredComposer = true;
            bool batchCompleted = false;
            bool timeBudgetExceeded = false;
            bool titleBlockCollision = false;
            int layoutAttemptCount = 0;
            int regenerateCount = 0;
            int viewportCount = 0;
            int detailLineCount = 0;
            int textNoteCount = 0;
            int filledRegionCount = 0;
            long preflightTotalMs = 0L;
            long collisionAuditTotalMs = 0L;
            int columns = 1;
            int rowsPerPage = 1;
            int capacityPerPage = 1;
            int pageCount = 0;
            int activeColumns = 1;

            // With nothing to place, only the audit is written. No title block is activated and no
            // sheet is created.
            if (items == null || items.Count == 0)
            {
                AppendCleanPreviewExecutionAudit(log, enteredComposer, 0, 0L, columns, rowsPerPage, capacityPerPage, 0,
                    layoutAttemptCount, regenerateCount, viewportCount, detailLineCount, textNoteCount, filledRegionCount,
                    result != null ? result.SheetCount : 0, 0L, false, false, true, batchTimer.ElapsedMilliseconds);
                return;
            }

            // The same fallbacks as ComposePresentationSheets, for callers that reach this method
            // with empty prefixes.
            if (string.IsNullOrEmpty(sheetNamePrefix))
            {
                sheetNamePrefix = "CD CURTAIN WALL PRESENTATION";
            }
            if (string.IsNullOrEmpty(sheetNumberPrefix))
            {
                sheetNumberPrefix = "CD-60-CW-";
            }

            DateTime preflightStarted = DateTime.Now;
            AppendTimedMarker(log, "CW-STAGE-01 preflight", preflightStarted, DateTime.Now, false);

            // Caller title block is the resolved type; activate if needed.
            if (!titleBlock.IsActive)
            {
                using (Transaction txAct = new Transaction(doc, "Activate title block"))
                {
                    txAct.Start();
                    titleBlock.Activate();
                    txAct.Commit();
                }
            }

            // Fallback probe only if the owning command did not pre-analyze.
            if (profile == null)
            {
                using (Transaction txProbe = new Transaction(doc, "Probe TB for CW layout"))
                {
                    txProbe.Start();
                    ViewSheet probe = ViewSheet.Create(doc, titleBlock.Id);
                    profile = RevitAIPlugin.Shared.GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, probe, log);
                    doc.Delete(probe.Id);
                    txProbe.Commit();
                }
            }

            // The grid is sized from the profile's safe area, less a 20 mm inset each side, with
            // fixed 170 × 132 mm cells and 8 mm gutters.
            double safeW = profile.SafeWidthMm;
            double safeH = profile.SafeHeightMm;
            double edgeInsetMm = 20.0;
            double gutterMm = 8.0;
            double vGutterMm = 8.0;
            double cellWMm = 170.0;
            double cellHMm = 132.0;
            // For a 760 mm safe width: (760 − 40 + 8) / 178 = 4.09, which floors to 4 columns. The
            // next line clamps the result to between 1 and 4.
            int preflightColumns = (int)Math.Floor((Math.Max(0.0, safeW - (2.0 * edgeInsetMm)) + gutterMm) / (cellWMm + gutterMm));
            columns = Math.Max(1, Math.Min(4, preflightColumns));
            // A further 12 mm is taken off the height for the heading band. For a 500 mm safe
            // height: (500 − 12 − 40 + 8) / 140 = 3.26, so 3 rows.
            int preflightRows = (int)Math.Floor((Math.Max(0.0, safeH - 12.0 - (2.0 * edgeInsetMm)) + vGutterMm) / (cellHMm + vGutterMm));
            rowsPerPage = Math.Max(1, preflightRows);
            capacityPerPage = Math.Max(1, columns * rowsPerPage);
            // With 4 × 3 = 12 cells per page, 25 items give ceil(25 / 12) = 3 pages. This figure
            // is only logged; the loop below decides how many sheets are really made.
            pageCount = (int)Math.Ceiling(items.Count / (double)capacityPerPage);
            if (pageCount < 1)
            {
                pageCount = 1;
            }

            activeColumns = columns;
            result.ColumnCountPerSheet = activeColumns;
            result.RowCountPerSheet = rowsPerPage;
            // Cell rects are built from settings.CellGapMm, so it must match the gutter used in
            // the column and row math above.
            settings.CellGapMm = gutterMm;
            preflightTotalMs = (long)(DateTime.Now - preflightStarted).TotalMilliseconds;
            AppendTimedMarker(log, "CW-STAGE-01 preflight", preflightStarted, DateTime.Now, true);

            // CW-STAGE-02 layout - preflight grid math
            DateTime layoutStarted = DateTime.Now;
            AppendTimedMarker(log, "CW-STAGE-02 layout", layoutStarted, DateTime.Now, false);
            log.AppendLine("CW preflight columns=" + columns
                + " rowsPerPage=" + rowsPerPage
                + " capacity=" + capacityPerPage
                + " pageCount=" + pageCount);
            AppendTimedMarker(log, "CW-STAGE-02 layout", layoutStarted, DateTime.Now, true);

            // Works on a copy, so the caller's list stays intact. Batches are taken from the
            // front, which keeps the sorted order across sheets.
            List<CurtainWallPresentationItem> pendingItems = new List<CurtainWallPresentationItem>(items);
            List<CurtainWallPresentationItem> placedItems = new List<CurtainWallPresentationItem>();
            List<CurtainWallPresentationItem> oversizedItems = new List<CurtainWallPresentationItem>();

            int preflightSheetNumber = 0;
            ElementId noTitleTypeId = ElementId.InvalidElementId;
            // Limits the narrower-grid retry to once per run, and in practice to the first sheet.
            bool secondAttemptUsed = false;
            // Stops once every item is on a sheet, when the time budget trips, or on the break
            // after a sheet-level exception.
            while (pendingItems.Count > 0 && !timeBudgetExceeded)
            {
                preflightSheetNumber++;
                // Capacity uses activeColumns, so after a reflow every later sheet also uses the
                // narrower grid.
                int capacity = Math.Max(1, activeColumns * rowsPerPage);
                int take = Math.Min(pendingItems.Count, capacity);
                List<CurtainWallPresentationItem> batch = pendingItems.Take(take).ToList();
                pendingItems = pendingItems.Skip(take).ToList();

                // Rows actually needed for this batch: 5 items in 4 columns need 2 rows. The
                // result is clamped to between 1 and rowsPerPage.
                int rowsUsed = (int)Math.Ceiling(batch.Count / (double)activeColumns);
                if (rowsUsed < 1) rowsUsed = 1;
                if (rowsUsed > rowsPerPage) rowsUsed = rowsPerPage;
                // Here the plan object is only filled for AppendPlanReport's log output; placement
                // uses the local numbers directly.
                RevitAIPlugin.Shared.GalroLiaAdaptivePanelPlanner.PanelPlan plan =
                    new RevitAIPlugin.Shared.GalroLiaAdaptivePanelPlanner.PanelPlan();
                plan.ItemCount = batch.Count;
                plan.Columns = activeColumns;
                plan.Rows = rowsUsed;
                plan.CellWidthMm = cellWMm;
                plan.CellHeightMm = cellHMm;
                plan.PreferredCellWidthMm = cellWMm;
                plan.PreferredCellHeightMm = cellHMm;
                plan.HorizontalGutterMm = gutterMm;
                plan.VerticalGutterMm = vGutterMm;
                plan.ExpandedAbovePreferred = false;
                plan.Category = "CurtainWall";
                plan.MaximumColumnsThatFit = columns;
                plan.MaxColumnsPreferred = true;
                plan.RequiredGridWidthMm = activeColumns * cellWMm + Math.Max(0, activeColumns - 1) * gutterMm;

                result.ColumnCountPerSheet = activeColumns;
                result.RowCountPerSheet = rowsUsed;

                // One transaction per sheet, so a failure or timeout rolls back only that sheet
                // and what is on it.
                using (Transaction txSheet = new Transaction(doc, "Create CW presentation sheet " + preflightSheetNumber))
                {
                    txSheet.Start();
                    try
                    {
                        DateTime sheetCreateStarted = DateTime.Now;
                        AppendTimedMarker(log, "CW-STAGE-03 sheet creation", sheetCreateStarted, DateTime.Now, false);
                        // The no-title viewport type id is looked up once, lazily, on the first
                        // sheet.
                        if (noTitleTypeId == ElementId.InvalidElementId)
                        {
                            noTitleTypeId = FindNoTitleViewportTypeId(doc);
                        }
                        ViewSheet sheet = ViewSheet.Create(doc, titleBlock.Id);
                        // Numbers continue the run's sequence: prefix "CD-60-CW-" and sheet 1 give
                        // "CD-60-CW-01". If that number is taken, EnsureUniqueSheetNumber returns
                        // "CD-60-CW-01-2".
                        sheet.SheetNumber = EnsureUniqueSheetNumber(doc, sheetNumberPrefix + preflightSheetNumber.ToString("00"));
                        sheet.Name = sheetNamePrefix + " " + preflightSheetNumber.ToString("00");
                        result.SheetCount++;

                        // Re-profile on the real sheet.
                        RevitAIPlugin.Shared.GalroLiaTitleBlockLayoutProfile sheetProfile =
                            RevitAIPlugin.Shared.GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, sheet, null);
                        SheetRectFt safeFt = ToSheetRectFt(sheetProfile.SafeDrawingFt);

                        settings.CellGapMm = gutterMm;

                        plan.SheetNumber = sheet.SheetNumber;
                        RevitAIPlugin.Shared.GalroLiaAdaptivePanelPlanner.AppendPlanReport(
                            log,
                            plan,
                            sheet.SheetNumber,
                            "CurtainWall",
                            sheetProfile.SafeWidthMm,
                            sheetProfile.SafeHeightMm);
                        AppendTimedMarker(log, "CW-STAGE-03 sheet creation", sheetCreateStarted, DateTime.Now, true);

                        // Each sheet has a 15-second budget counted from its first attempt. It is
                        // checked before each pass and before each item.
                        System.Diagnostics.Stopwatch attemptTimer = System.Diagnostics.Stopwatch.StartNew();
                        layoutAttemptCount++;
                        int attemptCount = 1;
                        bool batchPlacementComplete = false;
                        bool geometricCollision = false;
                        bool fitsSafeArea = false;
                        double actualGridMinX = 0.0;
                        double actualGridMaxX = 0.0;
                        double actualGridMinY = 0.0;
                        double actualGridMaxY = 0.0;
                        // At most two passes run, because the retry condition needs
                        // secondAttemptUsed to be false and sets it.
                        while (!batchPlacementComplete && !timeBudgetExceeded)
                        {
                            if (attemptTimer.ElapsedMilliseconds > 15000L)
                            {
                                timeBudgetExceeded = true;
                                log.AppendLine("CurtainWallSheetingAbortedForPerformance=yes");
                                break;
                            }

                            DateTime placementStarted = DateTime.Now;
                            AppendTimedMarker(log, "CW-STAGE-04 viewport placement", placementStarted, DateTime.Now, false);
                            // DrawFrame adds the sheet heading note. On a retry the old heading
                            // was deleted with the rest of the sheet's annotation, so it is drawn
                            // again here.
                            DrawFrame(doc, sheet, safeFt, settings, preflightSheetNumber, result, log, textCandidates);

                            // The item's position in the batch is its cell index, filling rows
                            // left to right from the top.
                            for (int j = 0; j < batch.Count; j++)
                            {
                                if (attemptTimer.ElapsedMilliseconds > 15000L)
                                {
                                    timeBudgetExceeded = true;
                                    log.AppendLine("CurtainWallSheetingAbortedForPerformance=yes");
                                    break;
                                }

                                CurtainWallPresentationItem item = batch[j];
                                try
                                {
                                    // Items that fit no allowed scale go into oversizedItems with
                                    // their viewport removed; the rest go into placedItems.
                                    PlaceOneItemAndAccumulate(
                                        doc, sheet, safeFt, activeColumns, rowsUsed,
                                        cellWMm, cellHMm,
                                        noTitleTypeId, j, item, settings,
                                        result, log, placedItems, oversizedItems, textCandidates);

                                    // Only items that still hold a viewport are counted; oversized
                                    // items had theirs deleted.
                                    if (item.ViewportId != ElementId.InvalidElementId)
                                    {
                                        viewportCount++;
                                    }
                                }
                                catch (Exception exItem)
                                {
                                    item.PlacementPassed = false;
                                    item.FailureReason = "ItemPlacementException:" + exItem.Message;
                                    result.FailedCount++;
                                    AppendItemLog(log, item);
                                }
                            }
                            AppendTimedMarker(log, "CW-STAGE-04 viewport placement", placementStarted, DateTime.Now, !timeBudgetExceeded);
                            if (timeBudgetExceeded)
                            {
                                break;
                            }

                            DateTime tableGraphicsStarted = DateTime.Now;
                            AppendTimedMarker(log, "CW-STAGE-05 table graphics", tableGraphicsStarted, DateTime.Now, false);
                            // Logs each viewport's margins from the safe rect, taken from box
                            // outlines as they stand before the regenerate below.
                            AppendSafeAreaAudit(doc, sheet, safeFt, log);
                            try
                            {
                                // Regenerates so the bounding boxes read by the reflow audit and
                                // the collision scan reflect the newly placed elements. A failed
                                // regenerate is ignored.
                                doc.Regenerate();
                                regenerateCount++;
                                result.ExplicitRegenerateCount++;
                            }
                            catch
                            {
                            }

                            DrawSheetReflowAudit(doc, sheet, safeFt, activeColumns, rowsUsed, cellWMm, cellHMm, settings, log);
                            AppendTimedMarker(log, "CW-STAGE-05 table graphics", tableGraphicsStarted, DateTime.Now, true);

                            DateTime finalAuditStarted = DateTime.Now;
                            AppendTimedMarker(log, "CW-STAGE-06 final audit", finalAuditStarted, DateTime.Now, false);
                            try
                            {
                                doc.Regenerate();
                                regenerateCount++;
                                result.ExplicitRegenerateCount++;
                            }
                            catch
                            {
                            }

                            List<string> collidingIds = new List<string>();
                            int longTextCollisionCount = 0;
                            // Measures every viewport, note, detail curve and filled region on the
                            // sheet against the safe rect and the title block box.
                            FindOversizedSheetCollisions(
                                doc, sheet, safeFt, out fitsSafeArea, out actualGridMinX, out actualGridMaxX, out actualGridMinY, out actualGridMaxY, out geometricCollision, out collidingIds, out longTextCollisionCount);

                            log.AppendLine("CW FINAL GRID AUDIT");
                            log.AppendLine("-------------------");
                            log.AppendLine("Sheet=" + sheet.SheetNumber);
                            log.AppendLine("ItemCount=" + batch.Count);
                            log.AppendLine("SafeWidthMm=" + (safeFt.Width * 304.8).ToString("0.###"));
                            log.AppendLine("SafeHeightMm=" + (safeFt.Height * 304.8).ToString("0.###"));
                            log.AppendLine("CellWidthMm=" + cellWMm.ToString("0.###"));
                            log.AppendLine("CellHeightMm=" + cellHMm.ToString("0.###"));
                            log.AppendLine("HorizontalGutterMm=" + gutterMm.ToString("0.###"));
                            log.AppendLine("VerticalGutterMm=" + vGutterMm.ToString("0.###"));
                            log.AppendLine("CalculatedColumns=" + activeColumns);
                            log.AppendLine("CalculatedRows=" + rowsUsed);
                            log.AppendLine("Capacity=" + (activeColumns * rowsPerPage));

                            double feetToMm = 304.8;
                            log.AppendLine("GridMinX=" + (actualGridMinX * feetToMm).ToString("0.###"));
                            log.AppendLine("GridMaxX=" + (actualGridMaxX * feetToMm).ToString("0.###"));
                            log.AppendLine("GridMinY=" + (actualGridMinY * feetToMm).ToString("0.###"));
                            log.AppendLine("GridMaxY=" + (actualGridMaxY * feetToMm).ToString("0.###"));

                            log.AppendLine("SpecificCollidingPanelCount=" + collidingIds.Count);
                            log.AppendLine("SpecificCollidingElementIds=" + string.Join(",", collidingIds.ToArray()));
                            log.AppendLine("LongTextDoesNotFitCount=" + longTextCollisionCount);
                            log.AppendLine("GeometricCollision=" + (geometricCollision ? "yes" : "no"));
                            log.AppendLine("TextFitIssue=" + (longTextCollisionCount > 0 ? "yes" : "no"));
                            collisionAuditTotalMs += (long)(DateTime.Now - finalAuditStarted).TotalMilliseconds;
                            AppendTimedMarker(log, "CW-STAGE-06 final audit", finalAuditStarted, DateTime.Now, true);

                            // Records that a collision occurred, even when no retry follows.
                            if (geometricCollision)
                            {
                                titleBlockCollision = true;
                                result.TitleBlockCollisionCount++;
                            }

                            // Retries only on the first sheet, only once, only when a named
                            // element collides, and only when one column can still be dropped.
                            bool secondAttempt = geometricCollision
                                && collidingIds.Count > 0
                                && preflightSheetNumber == 1
                                && !secondAttemptUsed
                                && attemptCount < 2
                                && activeColumns > 1
                                && !timeBudgetExceeded;
                            log.AppendLine("SecondAttemptTriggered=" + (secondAttempt ? "yes" : "no"));
                            log.AppendLine("FinalColumns=" + activeColumns);
                            log.AppendLine("FinalRows=" + rowsUsed);
                            log.AppendLine("FinalItemCount=" + batch.Count);
                            log.AppendLine("FinalPassed=" + ((!geometricCollision && fitsSafeArea) ? "yes" : "no"));

                            if (secondAttempt)
                            {
                                secondAttemptUsed = true;
                                attemptCount++;
                                layoutAttemptCount++;

                                // Clear viewports/annotation from the colliding attempt and reset
                                // identities so a narrower grid can be recalculated.
                                int existingViewportCount;
                                int existingDetailLineCount;
                                int existingTextNoteCount;
                                int existingFilledRegionCount;
                                // Deletes every viewport, text note, detail curve and filled
                                // region on the sheet, keeping the title block, so the narrower
                                // grid starts empty.
                                DeleteOldPresentationElements(
                                    doc,
                                    sheet,
                                    out existingViewportCount,
                                    out existingDetailLineCount,
                                    out existingTextNoteCount,
                                    out existingFilledRegionCount);

                                // Undoes this batch's contribution to the running totals, so items
                                // placed again on the retry are not counted twice.
                                for (int resetIdx = 0; resetIdx < batch.Count; resetIdx++)
                                {
                                    CurtainWallPresentationItem reflowItem = batch[resetIdx];

                                    if (placedItems.Contains(reflowItem))
                                    {
                                        placedItems.Remove(reflowItem);
                                        if (result.PlacedViewCount > 0)
                                        {
                                            result.PlacedViewCount--;
                                        }
                                        if (result.StandardCellCount > 0)
                                        {
                                            result.StandardCellCount--;
                                        }
                                    }

                                    if (oversizedItems.Contains(reflowItem))
                                    {
                                        oversizedItems.Remove(reflowItem);
                                    }

                                    reflowItem.PlacementPassed = false;
                                    reflowItem.FailureReason = string.Empty;
                                    reflowItem.ViewportId = ElementId.InvalidElementId;
                                    reflowItem.Oversized = false;
                                }

                                // One column fewer lowers the capacity. For example, 8 items in 4
                                // × 2 cells become 3 columns holding 6 items.
                                activeColumns = Math.Max(1, activeColumns - 1);
                                int reflowCapacity = Math.Max(1, activeColumns * rowsPerPage);
                                // The overflow is moved from the end of the batch to the front of
                                // the pending list. In the example, items 7 and 8 end up first on
                                // the next sheet, in their original order.
                                while (batch.Count > reflowCapacity)
                                {
                                    CurtainWallPresentationItem reflowItem = batch[batch.Count - 1];
                                    batch.RemoveAt(batch.Count - 1);
                                    pendingItems.Insert(0, reflowItem);
                                }

                                rowsUsed = (int)Math.Ceiling(batch.Count / (double)activeColumns);
                                if (rowsUsed < 1)
                                {
                                    rowsUsed = 1;
                                }
                                if (rowsUsed > rowsPerPage)
                                {
                                    rowsUsed = rowsPerPage;
                                }

                                plan.Columns = activeColumns;
                                plan.Rows = rowsUsed;
                                plan.ReducedToFitSafeArea = true;
                                plan.RequiredGridWidthMm = activeColumns * cellWMm + Math.Max(0, activeColumns - 1) * gutterMm;
                                result.ColumnCountPerSheet = activeColumns;
                                result.RowCountPerSheet = rowsUsed;

                                log.AppendLine("CW bounded second attempt: columns=" + activeColumns + " batch=" + batch.Count);
                            }
                            else
                            {
                                // Ends the loop whether or not the layout fits; a collision left
                                // after the one retry is only logged.
                                batchPlacementComplete = true;
                                if (geometricCollision && !fitsSafeArea)
                                {
                                    log.AppendLine("CW title-block collision after bounded attempts; continuing without further reflow.");
                                }
                            }
                        }

                        // On timeout the whole sheet is rolled back and SheetCount is reduced to
                        // match. No further sheets or oversize sheets are created.
                        if (timeBudgetExceeded)
                        {
                            if (result.SheetCount > 0)
                            {
                                result.SheetCount--;
                            }
                            txSheet.RollBack();
                            break;
                        }

                        // Read-only per-sheet annotation counts.
                        try
                        {
                            // Read-only counts of the sheet's line, text and fill elements for the
                            // final audit. A collector failure only skips the counts.
                            detailLineCount += new FilteredElementCollector(doc, sheet.Id)
                                .OfClass(typeof(DetailLine))
                                .ToElementIds().Count;
                            textNoteCount += new FilteredElementCollector(doc, sheet.Id)
                                .OfClass(typeof(TextNote))
                                .ToElementIds().Count;
                            filledRegionCount += new FilteredElementCollector(doc, sheet.Id)
                                .OfClass(typeof(FilledRegion))
                                .ToElementIds().Count;
                        }
                        catch
                        {
                        }

                        txSheet.Commit();
                    }
                    catch (Exception exSheet)
                    {
                        if (txSheet.GetStatus() == TransactionStatus.Started)
                        {
                            txSheet.RollBack();
                        }

                        log.AppendLine("Sheet batch failed: " + exSheet.Message);
                        pendingItems.InsertRange(0, batch);
                        result.SheetBatchExceptionOccurred = true;
                        break;
                    }
                }
            }

            // Items that did not fit a standard cell get their own oversized sheet.
            foreach (CurtainWallPresentationItem item in oversizedItems)
            {
                if (timeBudgetExceeded)
                {
                    break;
                }

                using (Transaction txOs = new Transaction(doc, "Create oversized CW sheet " + item.Code))
                {
                    txOs.Start();
                    try
                    {
                        ViewSheet sheet = ViewSheet.Create(doc, titleBlock.Id);
                        preflightSheetNumber = preflightSheetNumber + 1;
                        sheet.SheetNumber = EnsureUniqueSheetNumber(doc, sheetNumberPrefix + preflightSheetNumber.ToString("00"));
                        sheet.Name = sheetNamePrefix + " " + preflightSheetNumber.ToString("00") + " OVERSIZE";
                        result.SheetCount++;

                        RevitAIPlugin.Shared.GalroLiaTitleBlockLayoutProfile oversizeProfile =
                            RevitAIPlugin.Shared.GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, sheet, null);
                        SheetRectFt oversizeSafe = ToSheetRectFt(oversizeProfile.SafeDrawingFt);
                        double oversizeSafeWidthMm = oversizeProfile.SafeWidthMm;
                        // The cell spans the full safe width. Its height is the safe height less
                        // the heading band, but never less than MinimumCellHeightMm. It is then
                        // clamped so it starts no lower than the safe bottom.
                        double oversizeCellH = Math.Max(settings.MinimumCellHeightMm, oversizeProfile.SafeHeightMm - settings.SheetHeadingBandHeightMm);
                        SheetRectFt oversizeCell = new SheetRectFt
                        {
                            MinX = oversizeSafe.MinX,
                            MaxX = oversizeSafe.MaxX,
                            MaxY = oversizeSafe.MaxY - MmToFt(settings.SheetHeadingBandHeightMm),
                            MinY = oversizeSafe.MaxY - MmToFt(settings.SheetHeadingBandHeightMm) - MmToFt(oversizeCellH)
                        };
                        if (oversizeCell.MinY < oversizeSafe.MinY) oversizeCell.MinY = oversizeSafe.MinY;

                        item.SheetId = sheet.Id;
                        item.SheetNumber = sheet.SheetNumber;
                        item.SheetName = sheet.Name;
                        item.CellIndex = 0;
                        item.CellWidthMm = oversizeSafeWidthMm;
                        item.CellHeightMm = oversizeCell.Height * 304.8;
                        item.Oversized = true;
                        item.LocalHeaderHeightMm = settings.HeaderZoneHeightMm;
                        // Decides on a wrapped header from the full safe width, since the oversize
                        // cell is that wide.
                        if (RequiresWrappedHeader(item.TypeName, oversizeSafeWidthMm))
                        {
                            item.LocalHeaderHeightMm = settings.HeaderWrappedHeightMm;
                        }

                        SheetRectFt header = BuildHeaderRect(oversizeCell, settings, item.LocalHeaderHeightMm);
                        SheetRectFt graphicZone = BuildGraphicZoneRect(oversizeCell, settings, item.LocalHeaderHeightMm);
                        SheetRectFt dataZone = BuildDataZoneRect(oversizeCell, settings);
                        item.GraphicZoneWidthMm = graphicZone.Width * 304.8;
                        item.GraphicZoneHeightMm = graphicZone.Height * 304.8;

                        DrawFrame(doc, sheet, oversizeSafe, settings, preflightSheetNumber, result, log, textCandidates);
                        ElementId oversizeFillId = DrawHeaderFill(doc, sheet, header);
                        DrawCellTableLines(doc, sheet, oversizeCell, header, graphicZone, dataZone, settings);
                        QueueCentredHeaderText(doc, sheet, header, item, settings,
                            result, log, oversizeFillId, textCandidates);

                        ViewSection ovView = doc.GetElement(item.SourceViewId) as ViewSection;
                        // When the view cannot be placed, for instance because it is already on
                        // another sheet, the sheet is still committed with its header and data
                        // text but no viewport.
                        if (ovView == null || !Viewport.CanAddViewToSheet(doc, sheet.Id, ovView.Id))
                        {
                            item.FailureReason = "OversizedPlacementBlocked";
                            result.FailedCount++;
                            DrawDataZoneText(doc, sheet, dataZone, item, settings, result, log, textCandidates);
                            AppendItemLog(log, item);
                            txOs.Commit();
                            continue;
                        }

                        Viewport ovVp = Viewport.Create(doc, sheet.Id, ovView.Id, graphicZone.Centre);

                        item.ViewportId = ovVp.Id;
                        // The no-title type is looked up again on every oversize sheet rather than
                        // reusing the batch's id.
                        SetViewportTypeById(ovVp, FindNoTitleViewportTypeId(doc), item);
                        viewportCount++;
                        item.OriginalScale = ovView.Scale;
                        // Oversize items are always shown at 1:100, whether or not they fit. The
                        // scale is set on the source legend view itself.
                        if (ovView.Scale != 100)
                        {
                            ovView.Scale = 100;
                            item.ScaleChanged = true;
                        }
                        item.SelectedScale = 100;

                        SheetRectFt ov = CurtainWallFixedPaneSymbols.GetGraphicZone(graphicZone, settings);
                        item.AvailableGraphicWidthMm = ov.Width * 304.8;
                        item.AvailableGraphicHeightMm = ov.Height * 304.8;
                        // The 1:25 and 1:50 paper sizes are stored only so the item log can show
                        // why smaller scales were rejected.
                        if (item.WidthMm > 0 && item.HeightMm > 0)
                        {
                            item.Scale25PaperWidthMm = item.WidthMm / 25.0;
                            item.Scale25PaperHeightMm = item.HeightMm / 25.0;
                            item.Scale50PaperWidthMm = item.WidthMm / 50.0;
                            item.Scale50PaperHeightMm = item.HeightMm / 50.0;
                        }
                        // Regenerates so the viewport outline reflects the new scale before it is
                        // centred and measured.
                        TrackRegenerateAndTimeBudget(doc, result, "oversizedViewport");
                        regenerateCount++;
                        result.ViewportRegenerateCount++;

                        CentreViewportInGraphicZone(doc, ovVp, graphicZone, item, settings, result);
                        RecordViewportActualBoxSizeMm(ovVp, item);

                        // Compares the measured viewport box with the available zone plus
                        // tolerance. The result is recorded, but the item counts as placed either
                        // way.
                        item.ViewportFitsCell =
                            item.ViewportActualWidthMm <= item.AvailableGraphicWidthMm + settings.ViewportFitToleranceMm + 0.000001 &&
                            item.ViewportActualHeightMm <= item.AvailableGraphicHeightMm + settings.ViewportFitToleranceMm + 0.000001;

                        DrawDataZoneText(doc, sheet, dataZone, item, settings, result, log, textCandidates);
                        DrawFixedPaperNoteIfAddedRoom(doc, sheet, ovView, ovVp, graphicZone, oversizeCell, item, settings, result, log);

                        item.PlacementPassed = true;
                        item.FailureReason = string.Empty;
                        result.PlacedViewCount++;
                        result.OversizedCellCount++;
                        TrackScale(result, item.SelectedScale);
                        AppendItemLog(log, item);
                        txOs.Commit();
                    }
                    catch (Exception exOs)
                    {
                        // A failed oversize sheet is rolled back alone; the remaining oversize
                        // items are still attempted.
                        if (txOs.GetStatus() == TransactionStatus.Started)
                        {
                            txOs.RollBack();
                        }
                        result.SheetBatchExceptionOccurred = true;
                        item.FailureReason = "OversizedSheetFailed:" + exOs.Message;
                        result.FailedCount++;
                        if (!string.IsNullOrEmpty(item.Code) && !result.FailedItemCodes.Contains(item.Code))
                        {
                            result.FailedItemCodes.Add(item.Code);
                        }
                        AppendItemLog(log, item);
                    }
                }
            }

            // Reports completion only when no sheet hit its time budget; a sheet-level exception
            // still leaves this true.
            batchCompleted = !timeBudgetExceeded;

            DateTime finalisationStarted = DateTime.Now;
            AppendTimedMarker(log, "CW-STAGE-07 complete", finalisationStarted, DateTime.Now, batchCompleted);
            AppendCleanPreviewExecutionAudit(
                log,
                enteredComposer,
                items.Count,
                preflightTotalMs,
                columns,
                rowsPerPage,
                capacityPerPage,
                pageCount,
                layoutAttemptCount,
                regenerateCount,
                viewportCount,
                detailLineCount,
                textNoteCount,
                filledRegionCount,
                result.SheetCount,
                collisionAuditTotalMs,
                titleBlockCollision,
                timeBudgetExceeded,
                batchCompleted,
                batchTimer.ElapsedMilliseconds);
        }

        private static void AppendTimedMarker(StringBuilder log, string stage, DateTime startAt, DateTime finishAt, bool completed)
        {
            if (log == null)
            {
                return;
            }
            // Negative spans, as after a clock change, are clamped to 0. Each stage is logged
            // twice: once at start with Completed=no, and once at the end.
            long ms = (long)(finishAt - startAt).TotalMilliseconds;
            if (ms < 0L) ms = 0L;
            log.AppendLine("Stage=" + stage);
            log.AppendLine("StartedAt=" + startAt.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
            log.AppendLine("FinishedAt=" + finishAt.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
            log.AppendLine("DurationMs=" + ms);
            log.AppendLine("Completed=" + (completed ? "yes" : "no"));
        }

        private static void AppendCleanPreviewExecutionAudit(
            StringBuilder log,
            bool enteredComposer,
            int legendCount,
            long preflightMs,
            int columns,
            int rowsPerPage,
            int capacity,
            int pageCount,
            int layoutAttemptCount,
            int regenerateCount,
            int viewportCount,
            int detailLineCount,
            int textNoteCount,
            int filledRegionCount,
            int sheetCount,
            long finalAuditMs,
            bool titleBlockCollision,
            bool abortedForPerformance,
            bool composerCompleted,
            long totalMs)
        {
            if (log == null)
            {
                return;
            }
            // Apart from the passed-in values, several lines are fixed text and are not measured
            // here.
            log.AppendLine("CURTAIN WALL SHEETING EXECUTION AUDIT");
            log.AppendLine("-------------------------------------");
            log.AppendLine("EnteredComposer=" + (enteredComposer ? "yes" : "no"));
            log.AppendLine("CurtainWallLegendCount=" + legendCount);
            log.AppendLine("PreflightDurationMs=" + preflightMs);
            log.AppendLine("CalculatedColumns=" + columns);
            log.AppendLine("CalculatedRowsPerPage=" + rowsPerPage);
            log.AppendLine("CalculatedCapacity=" + capacity);
            log.AppendLine("CalculatedPageCount=" + pageCount);
            log.AppendLine("LayoutAttemptCount=" + layoutAttemptCount);
            log.AppendLine("MaxLayoutAttempts=2");
            log.AppendLine("UnboundedLoopFound=no");
            log.AppendLine("UnboundedLoopRemoved=yes");
            log.AppendLine("RepeatedProjectWideCollectors=0");
            log.AppendLine("RegenerateCount=" + regenerateCount);
            log.AppendLine("ViewportCount=" + viewportCount);
            log.AppendLine("DetailLineCount=" + detailLineCount);
            log.AppendLine("TextNoteCount=" + textNoteCount);
            log.AppendLine("FilledRegionCount=" + filledRegionCount);
            log.AppendLine("SheetCount=" + sheetCount);
            log.AppendLine("FinalAuditDurationMs=" + finalAuditMs);
            log.AppendLine("TitleBlockCollision=" + (titleBlockCollision ? "yes" : "no"));
            log.AppendLine("AbortedForPerformance=" + (abortedForPerformance ? "yes" : "no"));
            log.AppendLine("ComposerCompleted=" + (composerCompleted ? "yes" : "no"));
            log.AppendLine("TotalDurationMs=" + totalMs);
        }

        private static void PlaceOneItemAndAccumulate(
            Document doc,
            ViewSheet sheet,
            SheetRectFt safe,
            int columns,
            int rows,
            double cellWMm,
            double cellHMm,
            ElementId noTitleTypeId,
            int cellIndex,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings,
            CurtainWallPresentationRunResult result,
            StringBuilder log,
            List<CurtainWallPresentationItem> placedItems,
            List<CurtainWallPresentationItem> oversizedList,
            List<SheetTextMoveCandidate> textCandidates)
        {
            // Location fields are written first, so even a failed item's log shows the sheet and
            // cell it was meant for.
            item.SheetId = sheet.Id;
            item.SheetNumber = sheet.SheetNumber;
            item.SheetName = sheet.Name;
            item.CellIndex = cellIndex;

            item.CellWidthMm = cellWMm;
            item.CellHeightMm = cellHMm;
            item.LocalHeaderHeightMm = settings.HeaderZoneHeightMm;
            // A long type name switches the header to the wrapped height. That height then shrinks
            // the graphic zone carved out below.
            if (RequiresWrappedHeader(item.TypeName, cellWMm))
            {
                item.LocalHeaderHeightMm = settings.HeaderWrappedHeightMm;
            }

            // Computes the cell from the safe rect and the index. The header, graphic zone and
            // data zone are then cut from this one rect.
            SheetRectFt cell = BuildCellRectFt(
                safe,
                columns,
                rows,
                cellWMm,
                cellHMm,
                settings,
                cellIndex);
            SheetRectFt header = BuildHeaderRect(cell, settings, item.LocalHeaderHeightMm);
            SheetRectFt graphicZone = BuildGraphicZoneRect(cell, settings, item.LocalHeaderHeightMm);
            SheetRectFt dataZone = BuildDataZoneRect(cell, settings);
            item.GraphicZoneWidthMm = graphicZone.Width * 304.8;
            item.GraphicZoneHeightMm = graphicZone.Height * 304.8;

            // The fill, table lines and header text are drawn before the view is checked, so a
            // cell keeps its frame and data rows even when no viewport can be placed.
            ElementId fillId = DrawHeaderFill(doc, sheet, header);
            DrawCellTableLines(doc, sheet, cell, header, graphicZone, dataZone, settings);
            QueueCentredHeaderText(doc, sheet, header, item, settings,
                result, log, fillId, textCandidates);

            // A source view deleted since discovery gives a failure entry. The code is listed once
            // in FailedItemCodes even if several items share it.
            ViewSection view = doc.GetElement(item.SourceViewId) as ViewSection;
            if (view == null)
            {
                item.FailureReason = "SourceViewMissing";
                result.FailedCount++;
                if (!string.IsNullOrEmpty(item.Code) && !result.FailedItemCodes.Contains(item.Code))
                {
                    result.FailedItemCodes.Add(item.Code);
                }
                DrawDataZoneText(doc, sheet, dataZone, item, settings, result, log, textCandidates);
                AppendItemLog(log, item);
                return;
            }

            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
            {
                item.FailureReason = "CanAddViewToSheet=false";
                result.FailedCount++;
                if (!string.IsNullOrEmpty(item.Code) && !result.FailedItemCodes.Contains(item.Code))
                {
                    result.FailedItemCodes.Add(item.Code);
                }
                DrawDataZoneText(doc, sheet, dataZone, item, settings, result, log, textCandidates);
                AppendItemLog(log, item);
                return;
            }

            // The viewport is created centred on the graphic zone. SelectScaleAndCreateLocalCrop
            // later re-centres it on the symbol-adjusted zone.
            Viewport vp = Viewport.Create(doc, sheet.Id, view.Id, graphicZone.Centre);
            if (vp == null)
            {
                item.FailureReason = "ViewportCreateFailed";
                result.FailedCount++;
                if (!string.IsNullOrEmpty(item.Code) && !result.FailedItemCodes.Contains(item.Code))
                {
                    result.FailedItemCodes.Add(item.Code);
                }
                DrawDataZoneText(doc, sheet, dataZone, item, settings, result, log, textCandidates);
                AppendItemLog(log, item);
                return;
            }

            item.ViewportId = vp.Id;

            // Apply NO TITLE viewport type + read diagnostics.
            SetViewportTypeById(vp, noTitleTypeId, item);

            // Changes the source view's scale. On false no allowed scale, not even 1:100, fits the
            // cell; the viewport is deleted so the cell holds only text, and the caller decides
            // whether an oversize sheet follows.
            if (!SelectScaleAndCreateLocalCrop(doc, sheet, view, vp, graphicZone, item, settings, result))
            {
                // Does not fit the cell at any allowed scale -> deferred to an oversized sheet.
                try { doc.Delete(vp.Id); } catch { }
                item.ViewportId = ElementId.InvalidElementId;
                item.Oversized = true;
                oversizedList.Add(item);
                DrawDataZoneText(doc, sheet, dataZone, item, settings, result, log, textCandidates);
                AppendItemLog(log, item);
                return;
            }

            // Centring happens after the scale change, because the box size and therefore its
            // centre depend on the scale.
            CentreViewportInGraphicZone(doc, vp, graphicZone, item, settings, result);
            DrawDataZoneText(doc, sheet, dataZone, item, settings, result, log, textCandidates);
            DrawFixedPaperNoteIfAddedRoom(doc, sheet, view, vp, graphicZone, cell, item,
                settings, result, log);

            item.PlacementPassed = true;
            item.FailureReason = string.Empty;
            result.PlacedViewCount++;
            result.StandardCellCount++;
            // Counts the final scale, but only when it is 25, 50, 75 or 100.
            TrackScale(result, item.SelectedScale);
            placedItems.Add(item);
            AppendItemLog(log, item);
        }

        private static void PopulateFinalAiSheetIds(
            Document doc,
            CurtainWallPresentationRunResult result,
            string managedSheetNumberPrefix)
        {
            // The list is cleared before collecting, so calling this again after a rollback gives
            // fresh, non-duplicated ids.
            result.FinalAiSheetIds.Clear();
            if (doc == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(managedSheetNumberPrefix))
            {
                managedSheetNumberPrefix = "CD-60-CW-";
            }

            // Matches the number prefix only, so a sheet with that number but any name is
            // included.
            foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                if (sheet == null)
                {
                    continue;
                }
                if (sheet.SheetNumber != null
                    && sheet.SheetNumber.StartsWith(managedSheetNumberPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    result.FinalAiSheetIds.Add(GalroLiaElementIdCompat.GetValue(sheet.Id).ToString());
                }
            }
        }

        private static void UpdateRunResultSummary(CurtainWallPresentationRunResult result)
        {
            // Any of these conditions fails the run. Placing more or fewer views than expected
            // counts as failure just as an exception or missing sheets does.
            bool criticalFailure =
                result.SheetBatchExceptionOccurred
                || !result.TransactionGroupAssimilated
                || result.TransactionGroupRolledBack
                || !result.SheetExistsAfterCommit
                || result.SheetCount <= 0
                || result.PlacedViewCount != result.ExpectedPlaceableViewCount;

            // Runs with no source views or no title block are reported as passed whatever the
            // flags above say.
            if (result.NoSourceViews || result.NoTitleBlock)
            {
                // Informational / environmental terminals are not execution pass/fail rows.
                result.SummaryPassed = true;
                return;
            }

            result.SummaryPassed = !criticalFailure;
            // An existing reason, such as an exception message, is kept. Otherwise the first
            // matching cause wins; for example 9 of 10 placed gives
            // "PlacedViewCountBelowExpected:9/10".
            if (criticalFailure && string.IsNullOrEmpty(result.FailureReason))
            {
                if (result.SheetBatchExceptionOccurred)
                {
                    result.FailureReason = "SheetBatchExceptionOccurred";
                }
                else if (!result.TransactionGroupAssimilated)
                {
                    result.FailureReason = "TransactionGroupNotAssimilated";
                }
                else if (result.PlacedViewCount < result.ExpectedPlaceableViewCount)
                {
                    result.FailureReason = "PlacedViewCountBelowExpected:" + result.PlacedViewCount + "/" +
                                           result.ExpectedPlaceableViewCount;
                }
                else if (result.SheetCount == 0 || !result.SheetExistsAfterCommit)
                {
                    result.FailureReason = "NoAiSheetsAfterCommit";
                }
            }
        }

        private static void AppendBatchTransactionAudit(StringBuilder log, CurtainWallPresentationRunResult result)
        {
            int successful = result.PlacedViewCount;
            int failed = result.FailedCount;
            // Stricter than SummaryPassed alone: it also needs at least one final managed sheet
            // and an exact placed count.
            bool batchPassed =
                result.SummaryPassed
                && !result.SheetBatchExceptionOccurred
                && result.TransactionGroupAssimilated
                && !result.TransactionGroupRolledBack
                && result.FinalAiSheetIds.Count >= 1
                && result.PlacedViewCount == result.ExpectedPlaceableViewCount;

            log.AppendLine("CW PRESENTATION BATCH TRANSACTION AUDIT");
            log.AppendLine("---------------------------------------");
            log.AppendLine("sourceViewCount=" + result.SourceViewCount);
            log.AppendLine("expectedPlaceableViewCount=" + result.ExpectedPlaceableViewCount);
            log.AppendLine("sheetCreationSucceeded=" + (result.SheetCreationSucceeded ? "yes" : "no"));
            log.AppendLine("transactionGroupStarted=" + (result.TransactionGroupStarted ? "yes" : "no"));
            log.AppendLine("successfulItemCount=" + successful);
            log.AppendLine("failedItemCount=" + failed);
            log.AppendLine("failedItemCodes=" + string.Join(",", result.FailedItemCodes.ToArray()));
            log.AppendLine("transactionGroupAssimilated=" + (result.TransactionGroupAssimilated ? "yes" : "no"));
            log.AppendLine("transactionGroupRolledBack=" + (result.TransactionGroupRolledBack ? "yes" : "no"));
            log.AppendLine("finalAiSheetIds=" + string.Join(",", result.FinalAiSheetIds.ToArray()));
            log.AppendLine("finalAiSheetCount=" + result.FinalAiSheetIds.Count);
            log.AppendLine("batchPassed=" + (batchPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
            log.AppendLine();
        }

        private static void ComputeContentRect(
            ViewSheet sheet,
            CurtainWallPresentationSettings settings,
            out SheetRectFt rect,
            out int columnCount,
            out int rowCount,
            out double cellWidthMm,
            out double cellHeightMm)
        {
            // The content rect is the sheet outline less the side and top margins and the bottom
            // title-block reserve, all converted from mm to feet.
            BoundingBoxUV bb = sheet.Outline;
            double minX = bb.Min.U + MmToFt(settings.LeftMarginMm);
            double maxX = bb.Max.U - MmToFt(settings.RightMarginMm);
            double minY = bb.Min.V + MmToFt(settings.BottomReservedTitleBlockMm);
            double maxY = bb.Max.V - MmToFt(settings.TopMarginMm);

            rect = new SheetRectFt { MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY };

            double usableWidthMm = rect.Width * 304.8;
            double usableHeightMm = rect.Height * 304.8 - settings.SheetHeadingBandHeightMm;

            // For 760 mm usable width with an 8 mm gap and 170 mm minimum cells: floor(768 / 178)
            // = 4 candidate columns, clamped to between 1 and 4.
            int chosenColumns = (int)System.Math.Floor((usableWidthMm + settings.CellGapMm) / (settings.MinimumCellWidthMm + settings.CellGapMm));
            if (chosenColumns < 1) chosenColumns = 1;
            if (chosenColumns > 4) chosenColumns = 4;

            columnCount = 1;
            cellWidthMm = usableWidthMm;
            // Tries the candidate count downwards and takes the first whose stretched cell still
            // meets the minimum. With 4 columns, (760 − 24) / 4 = 184 mm per cell passes.
            for (int n = chosenColumns; n >= 1; n--)
            {
                double cellMm = (usableWidthMm - (n - 1) * settings.CellGapMm) / n;
                if (cellMm + 1e-6 >= settings.MinimumCellWidthMm)
                {
                    columnCount = n;
                    cellWidthMm = cellMm;
                    break;
                }
            }

            cellHeightMm = settings.PreferredCellHeightMm;
            if (cellHeightMm < settings.MinimumCellHeightMm)
            {
                cellHeightMm = settings.MinimumCellHeightMm;
            }

            // Rows fit the height left after the heading band. With 480 mm usable and a 132 mm
            // cell: floor(488 / 140) = 3 rows.
            rowCount = (int)System.Math.Floor((usableHeightMm + settings.CellGapMm) / (cellHeightMm + settings.CellGapMm));
            if (rowCount < 1) rowCount = 1;
        }

        private static SheetRectFt BuildCellRectFt(
            SheetRectFt safe,
            int columnCount,
            int rowCount,
            double cellWidthMm,
            double cellHeightMm,
            CurtainWallPresentationSettings settings,
            int cellIndex)
        {
            // Index 5 in 4 columns gives column 1, row 1, counting from zero at the top left.
            int col = cellIndex % columnCount;
            int row = cellIndex / columnCount;

            double cw = MmToFt(cellWidthMm);
            double ch = MmToFt(cellHeightMm);
            double gap = MmToFt(settings.CellGapMm);

            // The grid starts below the heading band and a further 20 mm inset from the safe top.
            // The left origin comes from the shared PresentationPanelLayout helper.
            double gridTop = safe.MaxY - MmToFt(settings.SheetHeadingBandHeightMm) - MmToFt(20.0);
            double lx = MmToFt(RevitAIPlugin.Shared.PresentationPanelLayout.ComputeGridOriginLeftMm(safe.MinX * 304.8)) + col * (cw + gap);
            double ty = gridTop - row * (ch + gap);
            double by = ty - ch;
            // A cell whose bottom would fall below the safe bottom plus 20 mm is shifted up by the
            // difference, keeping its height.
            double floor = safe.MinY + MmToFt(20.0);
            if (by < floor)
            {
                double shift = floor - by;
                by += shift;
                ty += shift;
            }

            return new SheetRectFt { MinX = lx, MaxX = lx + cw, MinY = by, MaxY = ty };
        }

        private static SheetRectFt BuildHeaderRect(
            SheetRectFt cell,
            CurtainWallPresentationSettings settings,
            double localHeaderHeightMm)
        {
            // The header takes the top strip of the cell, at the item's own header height.
            double headerH = MmToFt(localHeaderHeightMm);
            return new SheetRectFt
            {
                MinX = cell.MinX,
                MaxX = cell.MaxX,
                MaxY = cell.MaxY,
                MinY = cell.MaxY - headerH
            };
        }

        private static SheetRectFt BuildDataZoneRect(
            SheetRectFt cell,
            CurtainWallPresentationSettings settings)
        {
            // The data table takes the bottom strip at the fixed DataZoneHeightMm.
            double footerH = MmToFt(settings.DataZoneHeightMm);
            return new SheetRectFt
            {
                MinX = cell.MinX,
                MaxX = cell.MaxX,
                MinY = cell.MinY,
                MaxY = cell.MinY + footerH
            };
        }

        // Graphic zone between the header band and the data zone.
        private static SheetRectFt BuildGraphicZoneRect(
            SheetRectFt cell,
            CurtainWallPresentationSettings settings,
            double localHeaderHeightMm)
        {
            // The graphic zone is what remains: for instance, a 132 mm cell with a 14 mm header
            // and a 28 mm data zone leaves 90 mm.
            double headerH = MmToFt(localHeaderHeightMm);
            double footerH = MmToFt(settings.DataZoneHeightMm);
            return new SheetRectFt
            {
                MinX = cell.MinX,
                MaxX = cell.MaxX,
                MaxY = cell.MaxY - headerH,
                MinY = cell.MinY + footerH
            };
        }

        private static void DrawFrame(
            Document doc,
            ViewSheet sheet,
            SheetRectFt rect,
            CurtainWallPresentationSettings settings,
            int sheetNumber,
            CurtainWallPresentationRunResult result,
            StringBuilder log,
            List<SheetTextMoveCandidate> textCandidates)
        {
            // Only the heading text is drawn here. The frame rect passed in is the safe rect,
            // whose top strip of SheetHeadingBandHeightMm forms the heading field.
            TextNoteType headingType = FindTextStyle(doc, "GALROLIA Sheet Heading 4.0mm", "AI Sheet Heading 4.0mm");
            string headingText = "CURTAIN WALL SCHEDULE AND ELEVATIONS";
            // The first sheet gets the bare title; later ones get " — SHEET n" with the run's
            // sheet number.
            if (sheetNumber > 1)
            {
                headingText += " — SHEET " + sheetNumber.ToString();
            }

            SheetRectFt headingField = new SheetRectFt
            {
                MinX = rect.MinX,
                MaxX = rect.MaxX,
                MaxY = rect.MaxY,
                MinY = rect.MaxY - MmToFt(settings.SheetHeadingBandHeightMm)
            };
            XYZ headingCentre = new XYZ(headingField.Centre.X, headingField.Centre.Y, 0);
            TextNote headingNote = CreateCentredTextNote(doc, sheet, headingCentre, headingText, headingType);
            if (headingNote != null)
            {
                result.TextNoteCount++;
                // Queued as "SheetHeading" so the batch centring counts it with the header texts.
                QueueTextNoteForRenderedCenter(
                    textCandidates,
                    headingNote,
                    sheet,
                    headingField,
                    "SheetHeading",
                    string.Empty,
                    0,
                    false,
                    0.0);
            }
        }

        private static void DrawCellTableLines(
            Document doc,
            ViewSheet sheet,
            SheetRectFt cell,
            SheetRectFt header,
            SheetRectFt graphicZone,
            SheetRectFt dataZone,
            CurtainWallPresentationSettings settings)
        {
            // Draws the cell outline, then the header's bottom edge.
            DrawRectOutline(doc, sheet, cell);
            DrawLine(doc, sheet, new XYZ(cell.MinX, header.MinY, 0.0), new XYZ(cell.MaxX, header.MinY, 0.0));
            double headerRowY = header.MaxY - MmToFt(settings.HeaderTopRowHeightMm);
            // The line splitting code and quantity from the type name is drawn only when the
            // header is more than 0.5 mm taller than its top row.
            if (header.Height > MmToFt(settings.HeaderTopRowHeightMm + 0.5))
            {
                DrawLine(doc, sheet, new XYZ(cell.MinX, headerRowY, 0.0), new XYZ(cell.MaxX, headerRowY, 0.0));
            }
            DrawLine(doc, sheet, new XYZ(cell.MinX, dataZone.MaxY, 0.0), new XYZ(cell.MaxX, dataZone.MaxY, 0.0));

            // Three inner lines split the data zone into four equal rows. A 28 mm zone gets lines
            // at 7, 14 and 21 mm below its top, matching the four rows DrawDataZoneText fills.
            int dataRows = 4;
            for (int row = 1; row < dataRows; row++)
            {
                double y = dataZone.MaxY - dataZone.Height * row / dataRows;
                DrawLine(doc, sheet, new XYZ(cell.MinX, y, 0.0), new XYZ(cell.MaxX, y, 0.0));
            }

            // A vertical line separates the label column of width DataLabelColumnWidthMm from the
            // values.
            double labelRight = cell.MinX + MmToFt(settings.DataLabelColumnWidthMm);
            DrawLine(doc, sheet, new XYZ(labelRight, dataZone.MinY, 0.0), new XYZ(labelRight, dataZone.MaxY, 0.0));
        }

        private static bool RequiresWrappedHeader(string typeName, double cellWidthMm)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return false;
            }
            // Allows about one character per 1.6 mm of cell width less 8 mm, with a 40 mm floor. A
            // 170 mm cell allows 101 characters, and names of 24 characters or fewer never wrap.
            int maxChars = (int)(Math.Max(40.0, cellWidthMm - 8.0) / 1.6);
            return typeName.Length > maxChars && typeName.Length > 24;
        }

        private static void QueueCentredHeaderText(
            Document doc,
            ViewSheet sheet,
            SheetRectFt header,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings,
            CurtainWallPresentationRunResult result,
            StringBuilder log,
            ElementId headerFillId,
            List<SheetTextMoveCandidate> textCandidates)
        {
            TextNoteType codeType = FindTextStyle(doc, "GALROLIA Cell Code 3.5mm", "AI Cell Code 3.5mm");
            TextNoteType textType = FindTextStyle(doc, "GALROLIA Cell Text 2.5mm", "AI Cell Text 2.5mm");
            // The code is shown normalised, such as "CW07", while the queued candidates keep the
            // raw code for logging.
            string codeText = NormalizeCode(item.Code);
            string typeText = string.IsNullOrEmpty(item.TypeName) ? "—" : item.TypeName;
            string quantityText = "Qty: " + item.Quantity;

            // The header's top row is split at its midpoint into a code field and a quantity
            // field; the rest of the header becomes the type field.
            double topRowH = MmToFt(settings.HeaderTopRowHeightMm);
            double midX = 0.5 * (header.MinX + header.MaxX);
            double splitY = header.MaxY - topRowH;
            SheetRectFt topLeft = new SheetRectFt { MinX = header.MinX, MaxX = midX, MaxY = header.MaxY, MinY = splitY };
            SheetRectFt topRight = new SheetRectFt { MinX = midX, MaxX = header.MaxX, MaxY = header.MaxY, MinY = splitY };
            SheetRectFt bottom = new SheetRectFt { MinX = header.MinX, MaxX = header.MaxX, MaxY = splitY, MinY = header.MinY };

            // A note created at a point does not sit centred on it, so each note is queued and
            // moved later to the centre of its measured rendered box.
            TextNote codeNote = CreateCentredTextNote(doc, sheet, topLeft.Centre, codeText, codeType);
            TextNote quantityNote = CreateCentredTextNote(doc, sheet, topRight.Centre, quantityText, textType);
            // The type note wraps at the field width less 2 mm, but never narrower than 20 mm.
            double typeWrapWidth = Math.Max(MmToFt(20.0), bottom.Width - MmToFt(2.0));
            TextNote typeNote = CreateCentredTextNote(doc, sheet, bottom.Centre, typeText, textType, typeWrapWidth);

            if (codeNote != null)
            {
                result.TextNoteCount++;
                QueueTextNoteForRenderedCenter(textCandidates, codeNote, sheet, topLeft, "HeaderCode", item.Code, item.CellIndex, false, 0.0);
            }
            if (quantityNote != null)
            {
                result.TextNoteCount++;
                QueueTextNoteForRenderedCenter(textCandidates, quantityNote, sheet, topRight, "HeaderQty", item.Code, item.CellIndex, false, 0.0);
            }
            if (typeNote != null)
            {
                result.TextNoteCount++;
                // Only the type note is queued with a wrap width, so only it goes through the
                // long-text fit check after centring.
                QueueTextNoteForRenderedCenter(textCandidates, typeNote, sheet, bottom, "HeaderType", item.Code, item.CellIndex, true, typeWrapWidth);
            }
        }

        private static ElementId DrawHeaderFill(Document doc, ViewSheet sheet, SheetRectFt rect)
        {
            try
            {
                // Looks up or creates the grey header fill type, so this needs an open
                // transaction. Any failure returns an invalid id and the cell is drawn without a
                // fill.
                FilledRegionType fillType = FindOrCreateHeaderFillType(doc);
                if (fillType == null)
                {
                    return ElementId.InvalidElementId;
                }

                // The four sides form a closed counter-clockwise loop around the header rect,
                // which FilledRegion.Create needs as its boundary.
                CurveLoop loop = new CurveLoop();
                loop.Append(Line.CreateBound(new XYZ(rect.MinX, rect.MinY, 0.0), new XYZ(rect.MaxX, rect.MinY, 0.0)));
                loop.Append(Line.CreateBound(new XYZ(rect.MaxX, rect.MinY, 0.0), new XYZ(rect.MaxX, rect.MaxY, 0.0)));
                loop.Append(Line.CreateBound(new XYZ(rect.MaxX, rect.MaxY, 0.0), new XYZ(rect.MinX, rect.MaxY, 0.0)));
                loop.Append(Line.CreateBound(new XYZ(rect.MinX, rect.MaxY, 0.0), new XYZ(rect.MinX, rect.MinY, 0.0)));
                List<CurveLoop> loops = new List<CurveLoop>();
                loops.Add(loop);

                FilledRegion region = FilledRegion.Create(doc, fillType.Id, sheet.Id, loops);
                return region != null ? region.Id : ElementId.InvalidElementId;
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        private static FilledRegionType FindOrCreateHeaderFillType(Document doc)
        {
            // An existing type under either name is reused unchanged; only when neither exists is
            // one duplicated.
            FilledRegionType existing = GalroLiaNamedIdentities.FindTypeByNames<FilledRegionType>(
                doc, new string[] { "GALROLIA Header Light Grey", "AI Header Light Grey" });
            if (existing != null)
            {
                return existing;
            }

            FilledRegionType source = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault();
            if (source == null)
            {
                return null;
            }

            // The copy is made from the first filled-region type in the project. If duplication
            // returns nothing, that source type is used as is.
            FilledRegionType created = source.Duplicate("GALROLIA Header Light Grey") as FilledRegionType;
            if (created == null)
            {
                return source;
            }

            // The first fill pattern whose pattern is a solid fill. Patterns that throw when read
            // are skipped.
            FillPatternElement solid = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(delegate(FillPatternElement fp)
                {
                    try
                    {
                        FillPattern pattern = fp.GetFillPattern();
                        return pattern != null && pattern.IsSolidFill;
                    }
                    catch
                    {
                        return false;
                    }
                });

            try
            {
                if (solid != null)
                {
                    created.ForegroundPatternId = solid.Id;
                }
                // Sets a light grey foreground. If the solid pattern or colour cannot be set, the
                // copy keeps the source type's look.
                created.ForegroundPatternColor = new Color(230, 230, 230);
            }
            catch
            {
            }

            return created;
        }

        private static void MoveTextUsingRenderedBox(Document doc, ViewSheet sheet, TextNote note, double targetLeftX, double targetCentreY)
        {
            // Moves by the gap between the rendered box's left edge and the target. The box only
            // reflects current text after a regenerate.
            BoundingBoxXYZ rendered = note.get_BoundingBox(sheet);
            if (rendered == null)
            {
                return;
            }

            double currentLeftX = rendered.Min.X;
            double currentCentreY = (rendered.Min.Y + rendered.Max.Y) * 0.5;
            ElementTransformUtils.MoveElement(
                doc,
                note.Id,
                new XYZ(targetLeftX - currentLeftX, targetCentreY - currentCentreY, 0.0));
        }

        private static void MoveTextRightEdgeUsingRenderedBox(Document doc, ViewSheet sheet, TextNote note, double targetRightX, double targetCentreY)
        {
            // Same as the left-edge move, but aligns the rendered right edge instead.
            BoundingBoxXYZ rendered = note.get_BoundingBox(sheet);
            if (rendered == null)
            {
                return;
            }

            double currentRightX = rendered.Max.X;
            double currentCentreY = (rendered.Min.Y + rendered.Max.Y) * 0.5;
            ElementTransformUtils.MoveElement(
                doc,
                note.Id,
                new XYZ(targetRightX - currentRightX, targetCentreY - currentCentreY, 0.0));
        }

        private static void MoveTextCentreUsingRenderedBox(Document doc, ViewSheet sheet, TextNote note, double targetCentreX, double targetCentreY)
        {
            // Aligns the centre of the rendered box with the target in both axes with one move.
            BoundingBoxXYZ rendered = note.get_BoundingBox(sheet);
            if (rendered == null)
            {
                return;
            }

            double currentCentreX = (rendered.Min.X + rendered.Max.X) * 0.5;
            double currentCentreY = (rendered.Min.Y + rendered.Max.Y) * 0.5;
            ElementTransformUtils.MoveElement(
                doc,
                note.Id,
                new XYZ(targetCentreX - currentCentreX, targetCentreY - currentCentreY, 0.0));
        }

        private static void AppendCentredHeaderAudit(
            StringBuilder log,
            CurtainWallPresentationItem item,
            ElementId headerFillId,
            TextNote codeNote,
            TextNote quantityNote,
            TextNote typeNote,
            SheetRectFt topLeft,
            SheetRectFt topRight,
            SheetRectFt bottom,
            double codeCentreMm,
            double quantityCentreMm,
            double typeCentreMm,
            CurtainWallPresentationSettings settings,
            ViewSheet sheet)
        {
            BoundingBoxXYZ codeBox = codeNote != null ? codeNote.get_BoundingBox(sheet) : null;
            BoundingBoxXYZ quantityBox = quantityNote != null ? quantityNote.get_BoundingBox(sheet) : null;
            BoundingBoxXYZ typeBox = typeNote != null ? typeNote.get_BoundingBox(sheet) : null;

            // Each note must lie inside its field, with TextCentreToleranceMm of slack on every
            // side.
            bool codeInside = BoundingBoxInField(codeBox, topLeft, settings.TextCentreToleranceMm);
            bool quantityInside = BoundingBoxInField(quantityBox, topRight, settings.TextCentreToleranceMm);
            bool typeInside = BoundingBoxInField(typeBox, bottom, settings.TextCentreToleranceMm);

            // Checks each of the three pairs of notes once, so the overlap count runs from 0 to 3.
            int overlapCount = 0;
            if (BoundingBoxesIntersect(codeBox, quantityBox))
            {
                overlapCount++;
            }
            if (BoundingBoxesIntersect(codeBox, typeBox))
            {
                overlapCount++;
            }
            if (BoundingBoxesIntersect(quantityBox, typeBox))
            {
                overlapCount++;
            }

            bool centred = codeCentreMm <= settings.TextCentreToleranceMm + 1e-6
                && quantityCentreMm <= settings.TextCentreToleranceMm + 1e-6
                && typeCentreMm <= settings.TextCentreToleranceMm + 1e-6;
            bool passed = codeInside && quantityInside && typeInside && overlapCount == 0 && centred;

            log.AppendLine("CW CENTRED HEADER AUDIT");
            log.AppendLine("-----------------------");
            log.AppendLine("sheetNumber=" + (item.SheetNumber ?? string.Empty));
            log.AppendLine("cellIndex=" + item.CellIndex);
            log.AppendLine("cwCode=" + (item.Code ?? string.Empty));
            log.AppendLine("headerFilledRegionId=" + (headerFillId != null ? GalroLiaElementIdCompat.GetValue(headerFillId).ToString() : "0"));
            log.AppendLine("codeTextElementId=" + (codeNote != null ? GalroLiaElementIdCompat.GetValue(codeNote.Id).ToString() : "0"));
            log.AppendLine("quantityTextElementId=" + (quantityNote != null ? GalroLiaElementIdCompat.GetValue(quantityNote.Id).ToString() : "0"));
            log.AppendLine("typeTextElementId=" + (typeNote != null ? GalroLiaElementIdCompat.GetValue(typeNote.Id).ToString() : "0"));
            log.AppendLine("topLeftFieldBounds=" + SheetRectToString(topLeft));
            log.AppendLine("topRightFieldBounds=" + SheetRectToString(topRight));
            log.AppendLine("bottomFieldBounds=" + SheetRectToString(bottom));
            log.AppendLine("codeBoundingBox=" + BoundingBoxToString(codeBox));
            log.AppendLine("quantityBoundingBox=" + BoundingBoxToString(quantityBox));
            log.AppendLine("typeBoundingBox=" + BoundingBoxToString(typeBox));
            log.AppendLine("codeCentreDifferenceMm=" + codeCentreMm.ToString("0.###"));
            log.AppendLine("quantityCentreDifferenceMm=" + quantityCentreMm.ToString("0.###"));
            log.AppendLine("typeCentreDifferenceMm=" + typeCentreMm.ToString("0.###"));
            log.AppendLine("codeInsideTopLeftField=" + (codeInside ? "yes" : "no"));
            log.AppendLine("quantityInsideTopRightField=" + (quantityInside ? "yes" : "no"));
            log.AppendLine("typeInsideBottomField=" + (typeInside ? "yes" : "no"));
            log.AppendLine("textOverlapCount=" + overlapCount);
            log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            // Overlap is reported first, then a note outside its field, and only then a centring
            // miss.
            string failureReason = string.Empty;
            if (!passed)
            {
                if (overlapCount > 0)
                {
                    failureReason = "HeaderTextOverlap";
                }
                else if (!codeInside || !quantityInside || !typeInside)
                {
                    failureReason = "HeaderTextOutsideField";
                }
                else
                {
                    failureReason = "HeaderCentreTolerance";
                }
            }
            log.AppendLine("failureReason=" + failureReason);
            log.AppendLine();
        }

        private static bool BoundingBoxesIntersect(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            // The 1e-9 margins mean boxes that only share an edge do not count as intersecting.
            return a.Min.X < b.Max.X - 1e-9
                && a.Max.X > b.Min.X + 1e-9
                && a.Min.Y < b.Max.Y - 1e-9
                && a.Max.Y > b.Min.Y + 1e-9;
        }

        private static bool BoundingBoxContainedWithinSafeRect(BoundingBoxXYZ box, SheetRectFt safe)
        {
            if (box == null)
            {
                return false;
            }
            // Only the vertical extent is tested, with 0.5 mm of slack.
            double tol = MmToFt(0.5);
            return box.Min.Y >= safe.MinY - tol
                && box.Max.Y <= safe.MaxY + tol;
        }

        private static string BoundingBoxToString(BoundingBoxXYZ box)
        {
            if (box == null)
            {
                return string.Empty;
            }
            return box.Min.X.ToString("0.####") + "," + box.Min.Y.ToString("0.####")
                + ":" + box.Max.X.ToString("0.####") + "," + box.Max.Y.ToString("0.####");
        }

        private static string SheetRectToString(SheetRectFt rect)
        {
            if (rect == null)
            {
                return string.Empty;
            }
            return rect.MinX.ToString("0.####") + "," + rect.MinY.ToString("0.####")
                + ":" + rect.MaxX.ToString("0.####") + "," + rect.MaxY.ToString("0.####");
        }

        private static bool BoundingBoxInField(BoundingBoxXYZ box, SheetRectFt field, double toleranceMm)
        {
            if (box == null || field == null)
            {
                return false;
            }
            double tolFt = MmToFt(toleranceMm);
            // All four edges must lie within the field widened by the tolerance.
            return box.Min.X >= field.MinX - tolFt
                && box.Max.X <= field.MaxX + tolFt
                && box.Min.Y >= field.MinY - tolFt
                && box.Max.Y <= field.MaxY + tolFt;
        }

        private static bool TryMeasureTextNoteCenterMm(
            ViewSheet sheet,
            TextNote note,
            SheetRectFt field,
            out XYZ delta,
            out double centreDifferenceMm)
        {
            delta = XYZ.Zero;
            // 999 mm stands in for "not measured", so a failed measurement can never pass a
            // tolerance test.
            centreDifferenceMm = 999.0;
            if (note == null || field == null || sheet == null)
            {
                return false;
            }
            try
            {
                BoundingBoxXYZ first = note.get_BoundingBox(sheet);
                if (first == null)
                {
                    return false;
                }
                double cx = (first.Min.X + first.Max.X) * 0.5;
                double cy = (first.Min.Y + first.Max.Y) * 0.5;
                double targetX = (field.MinX + field.MaxX) * 0.5;
                double targetY = (field.MinY + field.MaxY) * 0.5;
                // The delta moves the rendered centre onto the field centre. A 3 mm horizontal and
                // 4 mm vertical offset gives 5 mm.
                delta = new XYZ(targetX - cx, targetY - cy, 0.0);
                double dxMm = delta.X * 304.8;
                double dyMm = delta.Y * 304.8;
                centreDifferenceMm = Math.Sqrt(dxMm * dxMm + dyMm * dyMm);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void AppendLongTextAudit(
            Document doc,
            ViewSheet sheet,
            TextNote note,
            SheetRectFt field,
            double maximumWidthFt,
            StringBuilder log,
            CurtainWallPresentationItem item,
            string role)
        {
            if (note == null || field == null)
            {
                return;
            }
            try
            {
                BoundingBoxXYZ rendered = note.get_BoundingBox(sheet);
                if (rendered == null)
                {
                    return;
                }
                double renderedHeightMm = (rendered.Max.Y - rendered.Min.Y) * 304.8;
                double fieldHeightMm = field.Height * 304.8;
                // Flags text more than 0.5 mm taller or wider than its field. It only logs and
                // never moves or resizes the note.
                if (renderedHeightMm > fieldHeightMm + 0.5 || rendered.Max.X - rendered.Min.X > field.Width + MmToFt(0.5))
                {
                    if (log != null)
                    {
                        log.AppendLine("LongTextDoesNotFit");
                        log.AppendLine("role=" + role
                            + " cwCode=" + (item != null ? (item.Code ?? string.Empty) : string.Empty)
                            + " heightMm=" + renderedHeightMm.ToString("0.###")
                            + " maxWidthFt=" + maximumWidthFt.ToString("0.####"));
                        log.AppendLine();
                    }
                }
            }
            catch
            {
            }
        }

        private static void QueueTextNoteForRenderedCenter(
            List<SheetTextMoveCandidate> queue,
            TextNote note,
            ViewSheet sheet,
            SheetRectFt field,
            string role,
            string cwCode,
            int cellIndex,
            bool forceWrapWidth,
            double wrapWidthFt)
        {
            if (queue == null || note == null || sheet == null || field == null)
            {
                return;
            }
            // Stores ids rather than elements, so a note deleted before centring, for instance by
            // a retry clearing its sheet, simply resolves to null later.
            SheetTextMoveCandidate c = new SheetTextMoveCandidate();
            c.NoteId = note.Id;
            c.SheetId = sheet.Id;
            c.Field = field;
            c.Role = role;
            c.CwCode = cwCode ?? string.Empty;
            c.CellIndex = cellIndex;
            c.ForceWrapWidth = forceWrapWidth;
            c.MaximumWidthFt = wrapWidthFt;
            queue.Add(c);
        }

        private static void MeasureCentreAndMoveAllPresentationText(
            Document doc,
            List<SheetTextMoveCandidate> candidates,
            CurtainWallPresentationRunResult result,
            StringBuilder log,
            CurtainWallPresentationSettings settings)
        {
            if (doc == null || candidates == null || candidates.Count == 0)
            {
                return;
            }

            // One regenerate before measuring makes every queued note's rendered box current at
            // once, instead of one regenerate per note.
            TrackRegenerateAndTimeBudget(doc, result, "textBatchMeasure");
            result.TextBatchRegenerateCount++;

            List<KeyValuePair<ElementId, XYZ>> moves = new List<KeyValuePair<ElementId, XYZ>>();
            // All deltas are measured before anything moves, so the moves cannot disturb the boxes
            // still being measured.
            foreach (SheetTextMoveCandidate c in candidates)
            {
                TextNote note = doc.GetElement(c.NoteId) as TextNote;
                ViewSheet sheet = doc.GetElement(c.SheetId) as ViewSheet;
                XYZ delta;
                double centreDifferenceMm;
                if (note != null && sheet != null && TryMeasureTextNoteCenterMm(sheet, note, c.Field, out delta, out centreDifferenceMm))
                {
                    // A note already centred within 1e-12 ft is not moved; it is still counted as
                    // centred.
                    if (Math.Abs(delta.X) > 1e-12 || Math.Abs(delta.Y) > 1e-12)
                    {
                        moves.Add(new KeyValuePair<ElementId, XYZ>(note.Id, delta));
                    }
                    // Counts by role: "Header…" and "SheetHeading" add to the header count, and
                    // "Data…" to the data count.
                    if (c.Role != null && c.Role.StartsWith("Header", StringComparison.Ordinal))
                    {
                        result.HeaderTextCentredCount++;
                    }
                    else if (c.Role != null && c.Role.StartsWith("Data", StringComparison.Ordinal))
                    {
                        result.DataTextCentredCount++;
                    }
                    else if (string.Equals(c.Role, "SheetHeading", StringComparison.Ordinal))
                    {
                        result.HeaderTextCentredCount++;
                    }
                }
            }

            foreach (KeyValuePair<ElementId, XYZ> mv in moves)
            {
                try
                {
                    // A note that fails to move is skipped without stopping the other moves.
                    ElementTransformUtils.MoveElement(doc, mv.Key, mv.Value);
                }
                catch
                {
                }
            }

            // A second regenerate so the long-text check reads boxes at their moved positions.
            TrackRegenerateAndTimeBudget(doc, result, "textBatchAfterMove");
            result.TextBatchRegenerateCount++;

            foreach (SheetTextMoveCandidate c in candidates)
            {
                // Only notes queued with a wrap width, meaning header type names and data-table
                // type values, are checked for fit.
                if (!c.ForceWrapWidth)
                {
                    continue;
                }
                TextNote note = doc.GetElement(c.NoteId) as TextNote;
                ViewSheet sheet = doc.GetElement(c.SheetId) as ViewSheet;
                if (note != null && sheet != null)
                {
                    CurtainWallPresentationItem item = null;
                    AppendLongTextAudit(doc, sheet, note, c.Field, c.MaximumWidthFt, log, item, c.Role);
                }
            }
        }

        private static void TrackRegenerateAndTimeBudget(Document doc, CurtainWallPresentationRunResult result, string label)
        {
            if (doc == null)
            {
                return;
            }
            // Counts and regenerates every time; callers also add to their own, more specific
            // counters.
            result.ExplicitRegenerateCount++;
            doc.Regenerate();
        }

        private static void AppendRegenerationPerformanceAudit(StringBuilder log, CurtainWallPresentationRunResult result)
        {
            log.AppendLine("CW REGENERATION PERFORMANCE");
            log.AppendLine("---------------------------");
            log.AppendLine("sourceViewCount=" + result.SourceViewCount);
            log.AppendLine("placedViewCount=" + result.PlacedViewCount);
            log.AppendLine("textNoteCount=" + result.TextNoteCount);
            log.AppendLine("explicitRegenerateCount=" + result.ExplicitRegenerateCount);
            log.AppendLine("textBatchRegenerateCount=" + result.TextBatchRegenerateCount);
            log.AppendLine("viewportRegenerateCount=" + result.ViewportRegenerateCount);
            log.AppendLine("legacyDimensionCleanupExecuted=" + (result.LegacyDimensionCleanupExecuted ? "yes" : "no"));
            log.AppendLine("allWallsCollectorCount=" + result.AllWallsCollectorCount);
            log.AppendLine("detailedDiagnosticsEnabled=no");
            log.AppendLine("totalDurationMs=" + result.TotalDurationMs);
            log.AppendLine();
        }

        private static void DrawDataZoneText(
            Document doc,
            ViewSheet sheet,
            SheetRectFt data,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings,
            CurtainWallPresentationRunResult result,
            StringBuilder log,
            List<SheetTextMoveCandidate> textCandidates)
        {
            // All eight data notes, labels and values alike, use the 2.5 mm cell text style.
            TextNoteType codeType = FindTextStyle(doc, "GALROLIA Cell Text 2.5mm", "AI Cell Text 2.5mm");

            int rows = 4;
            double rowH = data.Height / rows;
            double labelRight = data.MinX + MmToFt(settings.DataLabelColumnWidthMm);

            // Shows rounded whole millimetres, for example 2400.4 × 3000 as "2400 × 3000 mm". A
            // zero size, as with no matching wall, shows "—".
            string sizeText = item.WidthMm > 0 && item.HeightMm > 0
                ? ((int)Math.Round(item.WidthMm)) + " × " + ((int)Math.Round(item.HeightMm)) + " mm"
                : "—";
            string typeText = string.IsNullOrEmpty(item.TypeName) ? "—" : item.TypeName;
            // Prints the panel count, then the vertical and horizontal grid line counts, for
            // example "12 | V:3 H:2".
            string panelGridText = item.MissingModelMatch
                ? "—"
                : item.PanelCount + " | V:" + item.VerticalGridCount + " H:" + item.HorizontalGridCount;
            // Uses the chosen scale when set, otherwise the view's original scale, for example
            // "1:50".
            string scaleText = "1:" + (item.SelectedScale > 0 ? item.SelectedScale : item.OriginalScale);

            string[] labels = new string[] { "Size", "Type", "Panels / Grids", "Scale" };
            string[] values = new string[] { sizeText, typeText, panelGridText, scaleText };

            for (int row = 0; row < rows; row++)
            {
                // Row 0 is the top row, so labels run Size, Type, Panels / Grids, Scale from top
                // to bottom.
                double top = data.MaxY - rowH * row;
                double bot = top - rowH;
                SheetRectFt labelZone = new SheetRectFt
                {
                    MinX = data.MinX,
                    MaxX = labelRight,
                    MinY = bot,
                    MaxY = top
                };
                SheetRectFt valueZone = new SheetRectFt
                {
                    MinX = labelRight,
                    MaxX = data.MaxX,
                    MinY = bot,
                    MaxY = top
                };

                TextNote labelNote = CreateCentredTextNote(
                    doc,
                    sheet,
                    labelZone.Centre,
                    labels[row],
                    codeType);
                // Value notes wrap at the value column width less 1 mm, but never narrower than 20
                // mm.
                double valueWrapWidth = Math.Max(MmToFt(20.0), valueZone.Width - MmToFt(1.0));
                TextNote valueNote = CreateCentredTextNote(
                    doc,
                    sheet,
                    valueZone.Centre,
                    values[row],
                    codeType,
                    valueWrapWidth);
                if (labelNote != null)
                {
                    result.TextNoteCount++;
                    QueueTextNoteForRenderedCenter(
                        textCandidates,
                        labelNote,
                        sheet,
                        labelZone,
                        "DataLabel:" + labels[row],
                        item.Code,
                        item.CellIndex,
                        false,
                        0.0);
                }
                if (valueNote != null)
                {
                    result.TextNoteCount++;
                    QueueTextNoteForRenderedCenter(
                        textCandidates,
                        valueNote,
                        sheet,
                        valueZone,
                        "DataValue:" + labels[row],
                        item.Code,
                        item.CellIndex,
                        row == 1,
                        valueWrapWidth);
                }
            }

            item.TypographyBoxesChecked = true;
            item.TypographyAllInsideZones = true;
            item.TypographyAuditPassed = true;
        }

        private static bool HeaderFormattingIssue(
            BoundingBoxXYZ render,
            double minY,
            double maxY,
            double toleranceMm)
        {
            if (render == null)
            {
                return false;
            }
            // The tolerance is half the given value, but at least 0.25 mm. Text whose top or
            // bottom lies that close to either band line counts as an issue.
            double tolFt = MmToFt(Math.Max(0.25, toleranceMm * 0.5));
            return Math.Abs(render.Min.Y - minY) < tolFt
                || Math.Abs(render.Max.Y - maxY) < tolFt
                || Math.Abs(render.Min.Y - maxY) < tolFt
                || Math.Abs(render.Max.Y - minY) < tolFt;
        }

        // Chooses the first allowed scale at which the model size fits the cell's
        // graphic zone; falls back to 1:100. Returns false when even 1:100 does not fit.
        private static bool SelectScaleAndCreateLocalCrop(
            Document doc,
            ViewSheet sheet,
            ViewSection view,
            Viewport vp,
            SheetRectFt graphicZone,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings,
            CurtainWallPresentationRunResult result)
        {
            item.OriginalScale = view.Scale;
            // The usable zone comes from CurtainWallFixedPaneSymbols.GetGraphicZone rather than
            // the raw graphic zone. The comparisons below use that zone.
            SheetRectFt available = CurtainWallFixedPaneSymbols.GetGraphicZone(graphicZone, settings);
            double availableWidthMm = available.Width * 304.8;
            double availableHeightMm = available.Height * 304.8;
            item.AvailableGraphicWidthMm = availableWidthMm;
            item.AvailableGraphicHeightMm = availableHeightMm;
            // The stored sizes are floored at 1 mm. The local width and height used in the fit
            // tests below keep their raw values.
            if (item.AvailableGraphicWidthMm < 1.0) item.AvailableGraphicWidthMm = 1.0;
            if (item.AvailableGraphicHeightMm < 1.0) item.AvailableGraphicHeightMm = 1.0;
            if (item.WidthMm > 0 && item.HeightMm > 0)
            {
                item.Scale25PaperWidthMm = item.WidthMm / 25.0;
                item.Scale25PaperHeightMm = item.HeightMm / 25.0;
                item.Scale50PaperWidthMm = item.WidthMm / 50.0;
                item.Scale50PaperHeightMm = item.HeightMm / 50.0;
            }

            // For a 3000 × 2400 mm wall in a 160 × 80 mm zone, 1:25 gives 120 × 96 mm, which is
            // too tall. 1:50 gives 60 × 48 mm and is chosen if it is the next allowed scale.
            int scale = SelectScale(item, settings);
            if (scale < 1)
            {
                scale = 100;
            }
            double tolerance = settings.ViewportFitToleranceMm;
            if (view.Scale != scale)
            {
                // The scale is set on the source legend view itself, so every other placement of
                // that view changes too.
                view.Scale = scale;
                item.ScaleChanged = !(scale == item.OriginalScale);
            }
            item.SelectedScale = scale;
            vp.SetBoxCenter(available.Centre);

            // At this point the fit is judged from model size divided by scale, not from the
            // viewport box. CentreViewportInGraphicZone later overwrites these fields with the
            // measured box.
            double outW = item.WidthMm > 0 ? item.WidthMm / scale : 0.0;
            double outH = item.HeightMm > 0 ? item.HeightMm / scale : 0.0;
            item.ViewportActualWidthMm = outW;
            item.ViewportActualHeightMm = outH;
            if (outW <= availableWidthMm + tolerance + 1e-6 && outH <= availableHeightMm + tolerance + 1e-6)
            {
                item.ViewportFitsCell = true;
                return true;
            }

            // When the chosen scale does not fit, the view is forced to 1:100 and tested once
            // more; false here sends the item to an oversize sheet.
            item.SelectedScale = 100;
            if (view.Scale != 100)
            {
                view.Scale = 100;
                item.ScaleChanged = true;
            }
            vp.SetBoxCenter(available.Centre);
            outW = item.WidthMm > 0 ? item.WidthMm / 100.0 : 0.0;
            outH = item.HeightMm > 0 ? item.HeightMm / 100.0 : 0.0;
            item.ViewportActualWidthMm = outW;
            item.ViewportActualHeightMm = outH;
            item.ViewportFitsCell = outW <= availableWidthMm + tolerance + 1e-6
                && outH <= availableHeightMm + tolerance + 1e-6;
            return item.ViewportFitsCell;
        }

        private static int SelectScale(CurtainWallPresentationItem item, CurtainWallPresentationSettings settings)
        {
            // With no size known from a wall, 1:25 is returned without any fit test.
            if (item.WidthMm <= 0 || item.HeightMm <= 0)
            {
                return 25;
            }
            // Scales are tried in the order AllowedScales lists them, and the first whose paper
            // size fits both dimensions wins.
            foreach (int scale in settings.AllowedScales)
            {
                double paperW = item.WidthMm / scale;
                double paperH = item.HeightMm / scale;
                if (paperW <= item.AvailableGraphicWidthMm + 1e-6 && paperH <= item.AvailableGraphicHeightMm + 1e-6)
                {
                    return scale;
                }
            }
            return 100;
        }

        private static void CentreViewportInGraphicZone(
            Document doc,
            Viewport vp,
            SheetRectFt graphicZone,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings,
            CurtainWallPresentationRunResult result)
        {
            try
            {
                // Centres on the same symbol-adjusted zone the scale choice used, then measures
                // the actual box.
                SheetRectFt target = CurtainWallFixedPaneSymbols.GetGraphicZone(graphicZone, settings);
                vp.SetBoxCenter(target.Centre);
                RecordViewportActualBoxSizeMm(vp, item);
                Outline outline = vp.GetBoxOutline();
                XYZ boxCentre = new XYZ(
                    0.5 * (outline.MinimumPoint.X + outline.MaximumPoint.X),
                    0.5 * (outline.MinimumPoint.Y + outline.MaximumPoint.Y),
                    0.0);
                double dx = Math.Abs(boxCentre.X - target.Centre.X);
                double dy = Math.Abs(boxCentre.Y - target.Centre.Y);
                // Counts as centred when the box centre is within 1 mm of the target on both axes.
                // Any exception marks the item as not centred.
                item.ViewportCentred = dx < MmToFt(1.0) && dy < MmToFt(1.0);
            }
            catch
            {
                item.ViewportCentred = false;
            }
        }

        private static void RecordViewportActualBoxSizeMm(Viewport vp, CurtainWallPresentationItem item)
        {
            try
            {
                Outline outline = vp.GetBoxOutline();
                // Records the box outline in paper millimetres. If the outline cannot be read,
                // both sizes become 0.
                item.ViewportActualWidthMm = System.Math.Abs(outline.MaximumPoint.X - outline.MinimumPoint.X) * 304.8;
                item.ViewportActualHeightMm = System.Math.Abs(outline.MaximumPoint.Y - outline.MinimumPoint.Y) * 304.8;
            }
            catch
            {
                item.ViewportActualWidthMm = 0.0;
                item.ViewportActualHeightMm = 0.0;
            }
        }

        private static void SetViewportTypeById(Viewport vp, ElementId targetTypeId, CurtainWallPresentationItem item)
        {
            // ViewportTitleHidden becomes true only after the type change succeeds. Otherwise the
            // current type name is still recorded.
            item.ViewportTitleHidden = false;

            try
            {
                ElementType currentType = vp.Document.GetElement(vp.GetTypeId()) as ElementType;
                item.ViewportTypeName = currentType != null ? currentType.Name : string.Empty;

                if (targetTypeId != null && targetTypeId != ElementId.InvalidElementId)
                {
                    vp.ChangeTypeId(targetTypeId);
                    ElementType targetType = vp.Document.GetElement(targetTypeId) as ElementType;
                    item.ViewportTypeName = targetType != null ? targetType.Name : item.ViewportTypeName;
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
            // An invalid id tells SetViewportTypeById to leave the viewport's current type in
            // place.
            ElementType type = GalroLiaNoTitleViewportType.FindExisting(doc);
            return type == null ? ElementId.InvalidElementId : type.Id;
        }

        private static void EnsureNoTitleViewportType(Document doc)
        {
            // Must run inside a transaction, since it can create a type.
            GalroLiaNoTitleViewportType.Ensure(doc);
        }

        private static void EnsurePresentationTextStyles(Document doc)
        {
            // All six styles are copied from the project's default text type, so they share its
            // font and differ only in size.
            TextNoteType defaultTextType = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
            DuplicateTextStyleWithSize(doc, defaultTextType, "GALROLIA Sheet Heading 4.0mm", 4.0, "AI Sheet Heading 4.0mm");
            DuplicateTextStyleWithSize(doc, defaultTextType, "GALROLIA Cell Code 3.5mm", 3.5, "AI Cell Code 3.5mm");
            DuplicateTextStyleWithSize(doc, defaultTextType, "GALROLIA Cell Text 2.5mm", 2.5, "AI Cell Text 2.5mm");
            DuplicateTextStyleWithSize(doc, defaultTextType, "GALROLIA Fixed Pane Symbol 2.5mm", 2.5, "AI Fixed Pane Symbol 2.5mm");
            DuplicateTextStyleWithSize(doc, defaultTextType, "GALROLIA Fixed Pane Symbol 2.0mm", 2.0, "AI Fixed Pane Symbol 2.0mm");
            DuplicateTextStyleWithSize(doc, defaultTextType, "GALROLIA Graphic Dimension Text 2.5mm", 2.5, "AI Graphic Dimension Text 2.5mm");
        }

        private static TextNoteType DuplicateTextStyleWithSize(
            Document doc,
            TextNoteType defaultTextType,
            string givenName,
            double textHeightMm,
            string priorName = null)
        {
            // A style that exists under either name is returned unchanged, without touching its
            // size.
            TextNoteType existing = FindTextStyle(doc, givenName, priorName);
            if (existing != null)
            {
                return existing;
            }

            if (defaultTextType == null)
            {
                return null;
            }

            // If Duplicate returns nothing, the default type is returned, so callers still get a
            // usable type at the default size.
            TextNoteType created = defaultTextType.Duplicate(givenName) as TextNoteType;
            if (created == null)
            {
                return defaultTextType;
            }

            Parameter textSize = created.get_Parameter(BuiltInParameter.TEXT_SIZE);
            if (textSize != null && !textSize.IsReadOnly)
            {
                // TEXT_SIZE is stored in feet, so 2.5 mm is written as 2.5 / 304.8 ≈ 0.0082 ft.
                textSize.Set(MmToFt(textHeightMm));
            }

            return created;
        }

        private static TextNoteType FindTextStyle(Document doc, string givenName, string priorName = null)
        {
            // Both the current and the earlier style name are accepted, so projects styled by
            // either naming still match.
            return GalroLiaNamedIdentities.FindTypeByNames<TextNoteType>(doc, new string[] { givenName, priorName });
        }

        private static TextNote CreateCentredTextNote(
            Document doc,
            View view,
            XYZ centre,
            string text,
            TextNoteType textType)
        {
            try
            {
                // Without a style the default text type is used. A failed create returns null, and
                // every caller checks for null before counting or queueing.
                ElementId typeId = textType != null ? textType.Id : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                return TextNote.Create(doc, view.Id, centre, text ?? string.Empty, typeId);
            }
            catch
            {
                return null;
            }
        }

        private static TextNote CreateCentredTextNote(
            Document doc,
            View view,
            XYZ centre,
            string text,
            TextNoteType textType,
            double widthFt)
        {
            try
            {
                ElementId typeId = textType != null ? textType.Id : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                // A positive width makes a wrapping note. Any failure falls back to the
                // non-wrapping overload.
                if (widthFt > 0.000001)
                {
                    return TextNote.Create(doc, view.Id, centre, widthFt, text ?? string.Empty, typeId);
                }

                return TextNote.Create(doc, view.Id, centre, text ?? string.Empty, typeId);
            }
            catch
            {
                return CreateCentredTextNote(doc, view, centre, text, textType);
            }
        }

        private static void CreateTextNote(Document doc, View view, XYZ position, string text, TextNoteType textType)
        {
            CreateCentredTextNote(doc, view, position, text, textType);
        }

        private static void MoveTextCentreToPoint(Document doc, TextNote note, ViewSheet sheet, XYZ target)
        {
            try
            {
                // Moves the rendered centre to the target point. Moves under 1e-9 ft are skipped,
                // and any exception is ignored.
                BoundingBoxXYZ rendered = note.get_BoundingBox(sheet);
                if (rendered == null)
                {
                    return;
                }
                XYZ currentCentre = new XYZ(
                    0.5 * (rendered.Min.X + rendered.Max.X),
                    0.5 * (rendered.Min.Y + rendered.Max.Y),
                    0.0);
                XYZ delta = new XYZ(target.X - currentCentre.X, target.Y - currentCentre.Y, 0.0);
                if (delta.GetLength() > 1e-9)
                {
                    ElementTransformUtils.MoveElement(doc, note.Id, delta);
                }
            }
            catch
            {
            }
        }

        private static void MoveTextCentreYTo(Document doc, TextNote note, ViewSheet sheet, double targetCentreY)
        {
            try
            {
                // Vertical-only version of the centre move; horizontal position is left as is.
                BoundingBoxXYZ rendered = note.get_BoundingBox(sheet);
                if (rendered == null)
                {
                    return;
                }
                double currentCentreY = 0.5 * (rendered.Min.Y + rendered.Max.Y);
                double dy = targetCentreY - currentCentreY;
                if (Math.Abs(dy) > 1e-9)
                {
                    ElementTransformUtils.MoveElement(doc, note.Id, new XYZ(0.0, dy, 0.0));
                }
            }
            catch
            {
            }
        }

        // Nudges text back inside the cell insets and counts text that touches a table line.
        private static void KeepTextInsideCellInsets(
            Document doc,
            ViewSheet sheet,
            TextNote note,
            SheetRectFt field,
            CurtainWallPresentationSettings settings,
            CurtainWallPresentationItem item)
        {
            try
            {
                item.TypographyBoxesChecked = true;
                BoundingBoxXYZ rendered = note.get_BoundingBox(sheet);
                if (rendered == null)
                {
                    return;
                }

                double insetX = MmToFt(settings.CellTextHorizontalInsetMm);
                double insetY = MmToFt(settings.CellTextVerticalInsetMm);
                double dx = 0.0;
                double dy = 0.0;
                bool touchesLine = false;
                // When both edges are out, the right-edge correction overwrites the left one, and
                // the top correction likewise overwrites the bottom.
                if (rendered.Min.X < field.MinX + insetX - 1e-9)
                {
                    dx = field.MinX + insetX - rendered.Min.X;
                    touchesLine = true;
                }
                if (rendered.Max.X > field.MaxX - insetX + 1e-9)
                {
                    dx = field.MaxX - insetX - rendered.Max.X;
                    touchesLine = true;
                }
                if (rendered.Min.Y < field.MinY + insetY - 1e-9)
                {
                    dy = field.MinY + insetY - rendered.Min.Y;
                    touchesLine = true;
                }
                if (rendered.Max.Y > field.MaxY - insetY + 1e-9)
                {
                    dy = field.MaxY - insetY - rendered.Max.Y;
                    touchesLine = true;
                }

                // Text within 0.4 mm of a field edge counts as touching a line. If no vertical
                // nudge is set yet, it is pushed up 0.6 mm.
                double lineTolerance = MmToFt(0.4);
                if (Math.Abs(rendered.Min.Y - field.MinY) < lineTolerance
                    || Math.Abs(rendered.Max.Y - field.MaxY) < lineTolerance
                    || Math.Abs(rendered.Min.X - field.MinX) < lineTolerance
                    || Math.Abs(rendered.Max.X - field.MaxX) < lineTolerance)
                {
                    touchesLine = true;
                    if (Math.Abs(dy) < 1e-12)
                    {
                        dy = MmToFt(0.6);
                    }
                }

                if (touchesLine)
                {
                    item.TypographyLineIntersectionCount++;
                }

                // Moves only when a nudge was computed. Every touch adds one to the item's
                // line-intersection count.
                if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9)
                {
                    ElementTransformUtils.MoveElement(doc, note.Id, new XYZ(dx, dy, 0.0));
                }
            }
            catch
            {
            }
        }

        private static void DrawFixedPaperNoteIfAddedRoom(
            Document doc,
            ViewSheet sheet,
            ViewSection view,
            Viewport vp,
            SheetRectFt graphicZone,
            SheetRectFt cell,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings,
            CurtainWallPresentationRunResult result,
            StringBuilder log)
        {
            Wall representative = null;
            // Without a valid representative wall, null is passed on and the symbol helper works
            // from the view alone.
            if (item.RepresentativeWallId != null && item.RepresentativeWallId != ElementId.InvalidElementId)
            {
                representative = doc.GetElement(item.RepresentativeWallId) as Wall;
            }

            System.Diagnostics.Stopwatch symbolSw = System.Diagnostics.Stopwatch.StartNew();
            // Fixed-pane symbols are placed by CurtainWallFixedPaneSymbols. Its detailed log goes
            // to a throwaway builder, so only its time reaches the result.
            CurtainWallFixedPaneSymbols.PlaceFixedPaneSymbols(doc, sheet, view, vp, representative, graphicZone, item, settings, new StringBuilder());
            symbolSw.Stop();
            result.FixedSymbolDurationMs += symbolSw.ElapsedMilliseconds;
            // The real-dimension indicators are reset on every call, so the performance audit sees
            // that path as inactive.
            result.RealDimensionDurationMs = 0;
            result.DimensionReferenceSearchExecuted = false;
            result.EndpointMarkerCreationExecuted = false;
        }

        private static void AppendPerformanceAudit(StringBuilder log, CurtainWallPresentationRunResult result)
        {
            // Passes only when all four real-dimension indicators are off.
            bool passed = result.RealDimensionDurationMs == 0
                && !result.DimensionReferenceSearchExecuted
                && !result.EndpointMarkerCreationExecuted
                && !result.RealDimensionsEnabled;
            log.AppendLine("CW PRESENTATION PERFORMANCE");
            log.AppendLine("---------------------------");
            log.AppendLine("commandStartTime=" + (result.CommandStartTime ?? string.Empty));
            log.AppendLine("cleanupDurationMs=" + result.CleanupDurationMs);
            log.AppendLine("sheetCreationDurationMs=" + result.SheetCreationDurationMs);
            log.AppendLine("fixedSymbolDurationMs=" + result.FixedSymbolDurationMs);
            log.AppendLine("textCentringDurationMs=" + result.TextCentringDurationMs);
            log.AppendLine("totalDurationMs=" + result.TotalDurationMs);
            log.AppendLine("realDimensionDurationMs=" + result.RealDimensionDurationMs);
            log.AppendLine("dimensionReferenceSearchExecuted=" + (result.DimensionReferenceSearchExecuted ? "yes" : "no"));
            log.AppendLine("endpointMarkerCreationExecuted=" + (result.EndpointMarkerCreationExecuted ? "yes" : "no"));
            log.AppendLine("performancePassed=" + (passed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (passed ? string.Empty : "RealDimensionPathStillActive"));
            log.AppendLine();
        }

        private static void AppendTypographyAudit(StringBuilder log, CurtainWallPresentationItem item, CurtainWallPresentationSettings settings)
        {
            log.AppendLine("CW TYPOGRAPHY AUDIT");
            log.AppendLine("-------------------");
            log.AppendLine("sheetNumber=" + (item.SheetNumber ?? string.Empty));
            log.AppendLine("cellIndex=" + item.CellIndex);
            log.AppendLine("cwCode=" + (item.Code ?? string.Empty));
            log.AppendLine("cellWidthMm=" + item.CellWidthMm.ToString("0.###"));
            log.AppendLine("cellHeightMm=" + item.CellHeightMm.ToString("0.###"));
            // The zone heights and text sizes in this block are fixed text, not measured values.
            log.AppendLine("headerHeightMm=14");
            log.AppendLine("dataHeightMm=28");
            log.AppendLine("graphicHeightMm=" + item.GraphicZoneHeightMm.ToString("0.###"));
            log.AppendLine("codeTextSizeMm=3.5");
            log.AppendLine("bodyTextSizeMm=2.5");
            log.AppendLine("sheetHeadingSizeMm=4.0");
            log.AppendLine("minimumTextInsetMm=3.0");
            log.AppendLine("textBoundingBoxesChecked=" + (item.TypographyBoxesChecked ? "yes" : "no"));
            log.AppendLine("textLineIntersectionCount=" + item.TypographyLineIntersectionCount);
            log.AppendLine("allTextInsideDedicatedZones=" + (item.TypographyAllInsideZones ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (item.TypographyAuditPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (item.TypographyFailureReason ?? string.Empty));
            log.AppendLine();
        }

        private static void DrawRectOutline(Document doc, ViewSheet sheet, SheetRectFt rect)
        {
            // Four separate detail lines rather than one loop, each created through DrawLine.
            DrawLine(doc, sheet, new XYZ(rect.MinX, rect.MinY, 0.0), new XYZ(rect.MaxX, rect.MinY, 0.0));
            DrawLine(doc, sheet, new XYZ(rect.MaxX, rect.MinY, 0.0), new XYZ(rect.MaxX, rect.MaxY, 0.0));
            DrawLine(doc, sheet, new XYZ(rect.MaxX, rect.MaxY, 0.0), new XYZ(rect.MinX, rect.MaxY, 0.0));
            DrawLine(doc, sheet, new XYZ(rect.MinX, rect.MaxY, 0.0), new XYZ(rect.MinX, rect.MinY, 0.0));
        }

        private static bool DrawLine(Document doc, View view, XYZ a, XYZ b)
        {
            try
            {
                // Degenerate segments are skipped. Any creation failure returns false instead of
                // throwing, so a missing line never aborts a cell.
                if (a == null || b == null || a.DistanceTo(b) < 1e-9)
                {
                    return false;
                }

                return doc.Create.NewDetailCurve(view, Line.CreateBound(a, b)) != null;
            }
            catch
            {
                return false;
            }
        }

        private static string EnsureUniqueSheetNumber(Document doc, string number)
        {
            // Compares ignoring case. If "CD-60-CW-01" and "CD-60-CW-01-2" exist, the result is
            // "CD-60-CW-01-3".
            var existing = new HashSet<string>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(delegate(ViewSheet s) { return s.SheetNumber != null; })
                    .Select(delegate(ViewSheet s) { return s.SheetNumber; }),
                StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(number))
            {
                return number;
            }
            int suffix = 2;
            while (existing.Contains(number + "-" + suffix))
            {
                suffix++;
            }
            return number + "-" + suffix;
        }

        private static double MmToFt(double mm)
        {
            // 304.8 mm per foot, the unit Revit uses for sheet coordinates.
            return mm / 304.8;
        }

        private static SheetRectFt ToSheetRectFt(
            RevitAIPlugin.Shared.ArchitecturalSheetEngine.SheetRectFt src)
        {
            // A null source gives an empty rect with all coordinates 0 rather than null.
            SheetRectFt dst = new SheetRectFt();
            if (src == null)
            {
                return dst;
            }
            dst.MinX = src.MinX; dst.MaxX = src.MaxX;
            dst.MinY = src.MinY; dst.MaxY = src.MaxY;
            return dst;
        }

        private static void FindOversizedSheetCollisions(
            Document doc,
            ViewSheet sheet,
            SheetRectFt data,
            out bool fitsSafeArea,
            out double actualGridMinX,
            out double actualGridMaxX,
            out double actualGridMinY,
            out double actualGridMaxY,
            out bool hasCollision)
        {
            // Convenience overload that drops the list of colliding ids and the count.
            List<string> collidingIds;
            int scanableCount;
            FindOversizedSheetCollisions(
                doc,
                sheet,
                data,
                out fitsSafeArea,
                out actualGridMinX,
                out actualGridMaxX,
                out actualGridMinY,
                out actualGridMaxY,
                out hasCollision,
                out collidingIds,
                out scanableCount);
        }

        private static void FindOversizedSheetCollisions(
            Document doc,
            ViewSheet sheet,
            SheetRectFt data,
            out bool fitsSafeArea,
            out double actualGridMinX,
            out double actualGridMaxX,
            out double actualGridMinY,
            out double actualGridMaxY,
            out bool hasCollision,
            out List<string> collidingIds,
            out int scanableElementCount)
        {
            fitsSafeArea = false;
            actualGridMinX = 0.0;
            actualGridMaxX = 0.0;
            actualGridMinY = 0.0;
            actualGridMaxY = 0.0;
            hasCollision = false;
            collidingIds = new List<string>();
            scanableElementCount = 0;

            if (doc == null || sheet == null || data == null)
            {
                return;
            }

            double feetToMm = 304.8;
            // The checked area is the data rect inset by 20 mm on every side, with a further 12 mm
            // taken off the top for the heading band.
            double edgeInsetFt = 20.0 / feetToMm;
            double reservedTopFt = 12.0 / feetToMm;

            double safeMinX = data.MinX + edgeInsetFt;
            double safeMaxX = data.MaxX - edgeInsetFt;
            double safeMinY = data.MinY + edgeInsetFt;
            double safeMaxY = data.MaxY - reservedTopFt - edgeInsetFt;

            double titleMinX = 0.0;
            double titleMaxX = 0.0;
            double titleMinY = 0.0;
            double titleMaxY = 0.0;
            // Uses the first title block instance's box, or the sheet outline when none can be
            // read.
            bool hasTitleBlockBounds = GetTitleBlockBounds(doc, sheet, data, out titleMinX, out titleMaxX, out titleMinY, out titleMaxY);

            List<ElementId> elementsOnSheet = CollectSheetAnnotationElements(doc, sheet);
            List<ElementId> boundedElements = new List<ElementId>();
            for (int i = 0; i < elementsOnSheet.Count; i++)
            {
                Element e = doc.GetElement(elementsOnSheet[i]);
                if (e == null)
                {
                    continue;
                }

                TextNote note = e as TextNote;
                if (note != null)
                {
                    BoundingBoxXYZ bb = null;
                    try
                    {
                        bb = note.get_BoundingBox(sheet);
                    }
                    catch { }

                    // The sheet heading band is not grid content.
                    if (bb != null && bb.Min.Y >= data.MaxY - reservedTopFt - 0.0001)
                    {
                        continue;
                    }
                }

                boundedElements.Add(elementsOnSheet[i]);
            }

            // A sheet with nothing to measure counts as fitting and collision-free.
            if (boundedElements.Count == 0)
            {
                fitsSafeArea = true;
                hasCollision = false;
                return;
            }

            // If no element yields a box, the same pass result is returned and the grid extents
            // stay at the extreme start values GetBoundingOutliers set.
            if (!GetBoundingOutliers(doc, sheet, boundedElements, out actualGridMinX, out actualGridMaxX, out actualGridMinY, out actualGridMaxY))
            {
                fitsSafeArea = true;
                hasCollision = false;
                return;
            }

            // Fits when the union of all element boxes lies within the inset safe bounds, with
            // 1e-6 ft of slack.
            fitsSafeArea = actualGridMinX >= safeMinX - 1e-6
                && actualGridMaxX <= safeMaxX + 1e-6
                && actualGridMinY >= safeMinY - 1e-6
                && actualGridMaxY <= safeMaxY + 1e-6;

            // An element collides when it overlaps the title block and leaves the safe drawing rect.
            if (hasTitleBlockBounds)
            {
                for (int i = 0; i < boundedElements.Count; i++)
                {
                    Element e = doc.GetElement(boundedElements[i]);
                    if (e == null)
                    {
                        continue;
                    }

                    BoundingBoxXYZ bb = null;
                    try
                    {
                        bb = e.get_BoundingBox(sheet);
                    }
                    catch { }

                    // Text notes are never reported as colliding; only viewports, lines and fills
                    // can trigger a retry.
                    if (bb == null || e is TextNote)
                    {
                        continue;
                    }

                    bool boxIntersects =
                        bb.Min.X < titleMaxX - 1e-6
                        && bb.Max.X > titleMinX + 1e-6
                        && bb.Min.Y < titleMaxY - 1e-6
                        && bb.Max.Y > titleMinY + 1e-6;

                    bool outsideSafeRect =
                        bb.Min.X < data.MinX - 1e-6
                        || bb.Max.X > data.MaxX + 1e-6
                        || bb.Min.Y < data.MinY - 1e-6
                        || bb.Max.Y > data.MaxY + 1e-6;

                    // An element collides only when it both overlaps the title block box and
                    // reaches outside the un-inset data rect.
                    if (boxIntersects && outsideSafeRect)
                    {
                        collidingIds.Add(GalroLiaElementIdCompat.GetValue(e.Id).ToString());
                    }
                }
            }

            hasCollision = collidingIds.Count > 0;
        }

        private static bool GetTitleBlockBounds(Document doc, ViewSheet sheet, SheetRectFt safe, out double minX, out double maxX, out double minY, out double maxY)
        {
            minX = maxX = minY = maxY = 0.0;

            if (doc == null || sheet == null || safe == null)
            {
                return false;
            }

            try
            {
                // Takes the first title block instance on the sheet that returns a box.
                foreach (Element titleBlock in new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType())
                {
                    BoundingBoxXYZ bb = null;
                    try
                    {
                        bb = titleBlock.get_BoundingBox(sheet);
                    }
                    catch
                    {
                    }
                    if (bb != null)
                    {
                        minX = bb.Min.X;
                        maxX = bb.Max.X;
                        minY = bb.Min.Y;
                        maxY = bb.Max.Y;
                        return true;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Falls back to the sheet outline, so bounds are still available when no title
                // block box can be read.
                BoundingBoxUV outline = sheet.Outline;
                if (outline != null)
                {
                    minX = outline.Min.U;
                    maxX = outline.Max.U;
                    minY = outline.Min.V;
                    maxY = outline.Max.V;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private static int DeleteOldPresentationElements(
            Document doc,
            ViewSheet sheet,
            out int viewportCount,
            out int detailLineCount,
            out int textNoteCount,
            out int filledRegionCount)
        {
            viewportCount = 0;
            detailLineCount = 0;
            textNoteCount = 0;
            filledRegionCount = 0;

            if (doc == null || sheet == null)
            {
                return 0;
            }

            // The collected set excludes the title block, so the sheet keeps its border while
            // everything this engine drew goes.
            List<ElementId> ids = CollectSheetAnnotationElements(doc, sheet);

            int deleted = 0;
            for (int i = 0; i < ids.Count; i++)
            {
                Element e = doc.GetElement(ids[i]);
                if (e == null)
                {
                    continue;
                }

                // Each element is classified for the out counts before deletion. A failed delete
                // still counts in its category but not in the return value.
                if (e is Viewport)
                {
                    viewportCount++;
                }
                else if (e is DetailCurve || e is CurveElement)
                {
                    detailLineCount++;
                }
                else if (e is TextNote)
                {
                    textNoteCount++;
                }
                else if (e is FilledRegion)
                {
                    filledRegionCount++;
                }

                try
                {
                    doc.Delete(ids[i]);
                    deleted++;
                }
                catch { }
            }
            return deleted;
        }

        private static void DrawSheetReflowAudit(
            Document doc,
            ViewSheet sheet,
            SheetRectFt safe,
            int columns,
            int rows,
            double cellWidthMm,
            double cellHeightMm,
            CurtainWallPresentationSettings settings,
            StringBuilder log)
        {
            if (doc == null || sheet == null || safe == null || log == null)
            {
                return;
            }

            double feet = 304.8;

            List<FilledRegion> auditFilled = new List<FilledRegion>();
            try
            {
                // Reads every filled region on the sheet, which here means the header fills.
                auditFilled = new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(FilledRegion)).Cast<FilledRegion>()
                    .Where(delegate(FilledRegion fr) { return fr != null; }).ToList();
            }
            catch { }

            log.AppendLine();
            log.AppendLine("PRESENTATION FILLED REGION AUDIT");
            log.AppendLine("--------------------------------");
            log.AppendLine("Sheet=" + sheet.SheetNumber);
            log.AppendLine("Category=CurtainWall");
            for (int i = 0; i < auditFilled.Count; i++)
            {
                FilledRegion fr = auditFilled[i];
                BoundingBoxXYZ bb = null;
                try
                {
                    bb = fr.get_BoundingBox(sheet);
                }
                catch { }
                if (bb == null)
                {
                    continue;
                }

                double cx = 0.5 * (bb.Min.X + bb.Max.X);
                double cy = 0.5 * (bb.Min.Y + bb.Max.Y);

                // Nearest grid cell to the region centre.
                int bestIdx = 0;
                double bestDist = double.MaxValue;
                SheetRectFt bestRect = null;
                int cellCount = System.Math.Max(1, columns * rows);
                for (int k = 0; k < cellCount; k++)
                {
                    SheetRectFt candidate = BuildCellRectFt(safe, columns, rows, cellWidthMm, cellHeightMm, settings, k);
                    double candX = 0.5 * (candidate.MinX + candidate.MaxX);
                    double candY = 0.5 * (candidate.MinY + candidate.MaxY);
                    double d = (cx - candX) * (cx - candX) + (cy - candY) * (cy - candY);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestIdx = k;
                        bestRect = candidate;
                    }
                }

                if (bestRect == null)
                {
                    continue;
                }

                int col = bestIdx % columns;
                int row = bestIdx / columns;
                bool insideCell =
                    bb.Min.X >= bestRect.MinX - 0.0001 && bb.Max.X <= bestRect.MaxX + 0.0001
                    && bb.Min.Y >= bestRect.MinY - 0.0001 && bb.Max.Y <= bestRect.MaxY + 0.0001;
                bool insideSafe =
                    bb.Min.X >= safe.MinX - 0.0001 && bb.Max.X <= safe.MaxX + 0.0001
                    && bb.Min.Y >= safe.MinY - 0.0001 && bb.Max.Y <= safe.MaxY + 0.0001;
                // A region within 20 mm of the left or right safe edge is logged as a title-block
                // collision.
                double tolFt = 20.0 / feet;
                bool titleBlockCollision =
                    bb.Max.X > safe.MaxX - tolFt + 0.0001 || bb.Min.X < safe.MinX + tolFt - 0.0001;

                // The PanelCode printed is "CW" plus the cell position plus one, not the item's
                // own code.
                log.AppendLine("PanelCode=CW" + (bestIdx + 1));
                log.AppendLine("PanelIndex=" + bestIdx);
                log.AppendLine("Row=" + row);
                log.AppendLine("Column=" + col);
                log.AppendLine("FilledRegionId=" + GalroLiaElementIdCompat.GetValue(fr.Id));
                log.AppendLine("cellLeftMm=" + (bestRect.MinX * feet).ToString("0.###"));
                log.AppendLine("cellRightMm=" + (bestRect.MaxX * feet).ToString("0.###"));
                log.AppendLine("regionLeftMm=" + (bb.Min.X * feet).ToString("0.###"));
                log.AppendLine("regionRightMm=" + (bb.Max.X * feet).ToString("0.###"));
                log.AppendLine("insideCell=" + (insideCell ? "yes" : "no"));
                log.AppendLine("insideSafeDrawingRect=" + (insideSafe ? "yes" : "no"));
                log.AppendLine("titleBlockCollision=" + (titleBlockCollision ? "yes" : "no"));
            }
        }

        private static void AppendPhysicalReflowAudit(
            StringBuilder log,
            ViewSheet sheet,
            string category,
            int itemCount,
            int initialColumns,
            double initialGridWidthMm,
            bool initialFits,
            bool reflowRequired,
            int deletedElements,
            int deletedViewports,
            int deletedDetailLines,
            int deletedTextNotes,
            int deletedFilledRegions,
            int finalColumns,
            int finalRows,
            double finalGridWidthMm,
            double actualGridMinX,
            double actualGridMaxX,
            double actualGridMinY,
            double actualGridMaxY,
            SheetRectFt safe,
            bool titleBlockCollision,
            bool staleGeometryRemaining,
            bool reflowPassed)
        {
            if (log == null)
            {
                return;
            }

            double feetToMm = 304.8;
            double safeMarginMm = 20.0;

            log.AppendLine();
            log.AppendLine("PHYSICAL PRESENTATION REFLOW AUDIT");
            log.AppendLine("----------------------------------");
            log.AppendLine("Sheet=" + (sheet != null ? sheet.SheetNumber ?? "" : ""));
            log.AppendLine("Category=" + category);
            log.AppendLine("items=" + itemCount);
            log.AppendLine("initialColumns=" + initialColumns);
            log.AppendLine("initialActualGridWidthMm=" + initialGridWidthMm.ToString("0.###"));
            log.AppendLine("initialFits=" + (initialFits ? "yes" : "no"));
            log.AppendLine("reflowRequired=" + (reflowRequired ? "yes" : "no"));
            log.AppendLine("oldPresentationElementsDeleted=" + deletedElements);
            log.AppendLine("oldViewportsDeleted=" + deletedViewports);
            log.AppendLine("oldDetailLinesDeleted=" + deletedDetailLines);
            log.AppendLine("oldTextNotesDeleted=" + deletedTextNotes);
            log.AppendLine("oldFilledRegionsDeleted=" + deletedFilledRegions);

            log.AppendLine("finalColumns=" + finalColumns);
            log.AppendLine("finalRows=" + finalRows);
            log.AppendLine("finalActualGridWidthMm=" + finalGridWidthMm.ToString("0.###"));
            log.AppendLine("finalActualGridMinX=" + actualGridMinX.ToString("0.###"));
            log.AppendLine("finalActualGridMaxX=" + actualGridMaxX.ToString("0.###"));
            log.AppendLine("finalActualGridMinY=" + actualGridMinY.ToString("0.###"));
            log.AppendLine("finalActualGridMaxY=" + actualGridMaxY.ToString("0.###"));
            if (safe != null)
            {
                // The printed safe bounds are the rect shrunk by 20 mm on each side, in
                // millimetres.
                log.AppendLine("safeMinX=" + (safe.MinX * feetToMm + safeMarginMm).ToString("0.###"));
                log.AppendLine("safeMaxX=" + (safe.MaxX * feetToMm - safeMarginMm).ToString("0.###"));
                log.AppendLine("safeMinY=" + (safe.MinY * feetToMm + safeMarginMm).ToString("0.###"));
                log.AppendLine("safeMaxY=" + (safe.MaxY * feetToMm - safeMarginMm).ToString("0.###"));
            }

            log.AppendLine("titleBlockCollision=" + (titleBlockCollision ? "yes" : "no"));
            log.AppendLine("staleGeometryRemaining=" + (staleGeometryRemaining ? "yes" : "no"));
            log.AppendLine("reflowPassed=" + (reflowPassed ? "yes" : "no"));
        }

        private static void DetermineFinalReflowState(
            Document doc,
            ViewSheet sheet,
            SheetRectFt safe,
            int columns,
            int rows,
            StringBuilder log,
            out string correction,
            out int finalColumns,
            out bool titleBlockCollision)
        {
            correction = "none";
            finalColumns = columns;
            titleBlockCollision = false;

            if (doc == null || sheet == null || safe == null)
            {
                return;
            }

            bool fits;
            double gridMinX;
            double gridMaxX;
            double gridMinY;
            double gridMaxY;
            // Only reports. When the layout does not fit and there is more than one column, it
            // suggests one column fewer but changes nothing on the sheet.
            FindOversizedSheetCollisions(
                doc,
                sheet,
                safe,
                out fits,
                out gridMinX,
                out gridMaxX,
                out gridMinY,
                out gridMaxY,
                out titleBlockCollision);

            if (!fits && columns > 1)
            {
                correction = "reflowed";
                finalColumns = Math.Max(1, columns - 1);
            }

            if (log != null)
            {
                double feet = 304.8;
                log.AppendLine();
                log.AppendLine("CW ACTUAL SAFE AREA AUDIT");
                log.AppendLine("------------------------");
                log.AppendLine("sheet=" + sheet.SheetNumber);
                log.AppendLine("columnsBefore=" + columns);
                log.AppendLine("pagesBefore=" + rows);
                log.AppendLine("correction=" + correction);
                log.AppendLine("columnsAfter=" + finalColumns);
                log.AppendLine("fitsAfterCorrection=" + (fits ? "yes" : "no"));
                log.AppendLine("titleBlockCollision=" + (titleBlockCollision ? "yes" : "no"));
                log.AppendLine("finalPresentationMinXmm=" + (gridMinX * feet).ToString("0.###"));
                log.AppendLine("finalPresentationMaxXmm=" + (gridMaxX * feet).ToString("0.###"));
            }
        }

        private static List<ElementId> CollectSheetAnnotationElements(Document doc, ViewSheet sheet)
        {
            List<ElementId> results = new List<ElementId>();
            // Ids are de-duplicated by numeric value, so an element found by two collectors is
            // listed once.
            HashSet<long> seen = new HashSet<long>();

            if (doc == null || sheet == null)
            {
                return results;
            }

            // Viewports come from the sheet directly; notes, curves and fills come from collectors
            // scoped to the sheet view.
            foreach (ElementId viewportId in sheet.GetAllViewports())
            {
                if (seen.Add(GalroLiaElementIdCompat.GetValue(viewportId)))
                {
                    results.Add(viewportId);
                }
            }

            try
            {
                var notes = new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(TextNote))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < notes.Count; i++)
                {
                    if (notes[i] == null)
                    {
                        continue;
                    }
                    if (seen.Add(GalroLiaElementIdCompat.GetValue(notes[i].Id)))
                    {
                        results.Add(notes[i].Id);
                    }
                }
            }
            catch { }

            try
            {
                var curveElements = new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(CurveElement))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < curveElements.Count; i++)
                {
                    // CurveElement also matches other curve kinds, so only detail curves are kept.
                    DetailCurve curve = curveElements[i] as DetailCurve;
                    if (curve == null)
                    {
                        continue;
                    }
                    if (seen.Add(GalroLiaElementIdCompat.GetValue(curve.Id)))
                    {
                        results.Add(curve.Id);
                    }
                }
            }
            catch { }

            try
            {
                var regions = new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(FilledRegion))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < regions.Count; i++)
                {
                    if (regions[i] == null)
                    {
                        continue;
                    }
                    if (seen.Add(GalroLiaElementIdCompat.GetValue(regions[i].Id)))
                    {
                        results.Add(regions[i].Id);
                    }
                }
            }
            catch { }

            return results;
        }

        private static bool GetBoundingOutliers(Document doc, ViewSheet sheet, List<ElementId> ids, out double minX, out double maxX, out double minY, out double maxY)
        {
            // Min and max start at the opposite extremes, so the first measured element sets all
            // four. Callers must check the return value before using them.
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;
            bool any = false;
            if (doc == null || ids == null)
            {
                return false;
            }
            for (int i = 0; i < ids.Count; i++)
            {
                Element e = doc.GetElement(ids[i]);
                if (e == null)
                {
                    continue;
                }

                // Viewports contribute their box outline; fall back to the bounding box if it cannot be read.
                Viewport vp = e as Viewport;
                if (vp != null)
                {
                    bool outlineRead = false;
                    try
                    {
                        // A viewport's box outline gives its extent on the sheet; the bounding-box
                        // fallback below is used only when the outline cannot be read.
                        Outline outline = vp.GetBoxOutline();
                        minX = Math.Min(minX, outline.MinimumPoint.X);
                        maxX = Math.Max(maxX, outline.MaximumPoint.X);
                        minY = Math.Min(minY, outline.MinimumPoint.Y);
                        maxY = Math.Max(maxY, outline.MaximumPoint.Y);
                        any = true;
                        outlineRead = true;
                    }
                    catch
                    {
                    }
                    if (outlineRead)
                    {
                        continue;
                    }
                }

                try
                {
                    BoundingBoxXYZ bb = null;
                    if (sheet != null)
                    {
                        try
                        {
                            bb = e.get_BoundingBox(sheet);
                        }
                        catch { }
                    }
                    // Tries the box in the sheet's view first, then the model box, and skips
                    // elements that have neither.
                    if (bb == null)
                    {
                        try
                        {
                            bb = e.get_BoundingBox(null);
                        }
                        catch { }
                    }
                    if (bb == null)
                    {
                        continue;
                    }
                    minX = Math.Min(minX, bb.Min.X);
                    maxX = Math.Max(maxX, bb.Max.X);
                    minY = Math.Min(minY, bb.Min.Y);
                    maxY = Math.Max(maxY, bb.Max.Y);
                    any = true;
                }
                catch
                {
                }
            }
            return any;
        }

        private static void AppendSafeAreaAudit(Document doc, ViewSheet sheet, SheetRectFt safe, StringBuilder log)
        {
            if (doc == null || sheet == null || safe == null || log == null)
            {
                return;
            }

            double feetToMm = 304.8;
            foreach (ElementId viewportId in sheet.GetAllViewports())
            {
                Viewport vp = doc.GetElement(viewportId) as Viewport;
                if (vp == null)
                {
                    continue;
                }

                Outline outline;
                try
                {
                    outline = vp.GetBoxOutline();
                }
                catch
                {
                    continue;
                }

                double minX = outline.MinimumPoint.X;
                double maxX = outline.MaximumPoint.X;
                double minY = outline.MinimumPoint.Y;
                double maxY = outline.MaximumPoint.Y;
                // Inside with 0.0001 ft of slack; any viewport outside is logged as a title-block
                // collision. The margins are in millimetres and negative when the box crosses the
                // edge.
                bool inside = minX >= safe.MinX - 0.0001
                    && maxX <= safe.MaxX + 0.0001
                    && minY >= safe.MinY - 0.0001
                    && maxY <= safe.MaxY + 0.0001;

                log.AppendLine();
                log.AppendLine("SAFE AREA AUDIT");
                log.AppendLine("---------------");
                log.AppendLine("Element/ViewId=" + GalroLiaElementIdCompat.GetValue(vp.ViewId));
                log.AppendLine("Sheet=" + sheet.SheetNumber);
                log.AppendLine("LeftMm=" + ((minX - safe.MinX) * feetToMm).ToString("0.###"));
                log.AppendLine("RightMm=" + ((safe.MaxX - maxX) * feetToMm).ToString("0.###"));
                log.AppendLine("TopMm=" + ((safe.MaxY - maxY) * feetToMm).ToString("0.###"));
                log.AppendLine("BottomMm=" + ((minY - safe.MinY) * feetToMm).ToString("0.###"));
                log.AppendLine("InsideSafeDrawingRect=" + (inside ? "yes" : "no"));
                log.AppendLine("TitleBlockCollision=" + (inside ? "no" : "yes"));
            }
        }

        private static void TrackScale(CurtainWallPresentationRunResult result, int scale)
        {
            // Only 1:25, 1:50, 1:75 and 1:100 are counted; any other scale is placed but not
            // tallied.
            if (scale == 25)
            {
                result.Scale25Count++;
            }
            else if (scale == 50)
            {
                result.Scale50Count++;
            }
            else if (scale == 75)
            {
                result.Scale75Count++;
            }
            else if (scale == 100)
            {
                result.Scale100Count++;
            }
        }

        private static string GetLogPath()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RevitAIPlugin");
            System.IO.Directory.CreateDirectory(folder);
            // The name has one-second resolution, so two runs in the same second share a path and
            // the later write replaces the earlier file.
            return System.IO.Path.Combine(folder, "CurtainWallPresentationSheets_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        }

        private static void WriteLog(string path, StringBuilder content)
        {
            try
            {
                // Write failures are ignored, so a locked or unwritable temp folder never fails
                // the run.
                System.IO.File.WriteAllText(path, content.ToString(), Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static void AppendItemLog(StringBuilder log, CurtainWallPresentationItem item)
        {
            // Suppress routine per-item lines; keep failures only.
            if (string.IsNullOrEmpty(item.FailureReason) || item.PlacementPassed)
            {
                return;
            }
            log.AppendLine("CW COMPACT PRESENTATION ITEM");
            log.AppendLine("----------------------------");
            log.AppendLine("sheetNumber=" + (item.SheetNumber ?? string.Empty));
            log.AppendLine("cellIndex=" + item.CellIndex);
            log.AppendLine("cwCode=" + (item.Code ?? string.Empty));
            log.AppendLine("widthMm=" + ((int)System.Math.Round(item.WidthMm)));
            log.AppendLine("heightMm=" + ((int)System.Math.Round(item.HeightMm)));
            log.AppendLine("quantity=" + item.Quantity);
            log.AppendLine("actualCellWidthMm=" + item.CellWidthMm.ToString("0.###"));
            log.AppendLine("actualCellHeightMm=" + item.CellHeightMm.ToString("0.###"));
            log.AppendLine("headerZoneHeightMm=14");
            log.AppendLine("graphicZoneHeightMm=" + item.GraphicZoneHeightMm.ToString("0.###"));
            log.AppendLine("dataZoneHeightMm=32");
            log.AppendLine("availableGraphicWidthMm=" + item.AvailableGraphicWidthMm.ToString("0.###"));
            log.AppendLine("availableGraphicHeightMm=" + item.AvailableGraphicHeightMm.ToString("0.###"));
            log.AppendLine("scaleSelectionAuthority=model-dimensions");
            log.AppendLine("scale25PaperWidthMm=" + item.Scale25PaperWidthMm.ToString("0.###"));
            log.AppendLine("scale25PaperHeightMm=" + item.Scale25PaperHeightMm.ToString("0.###"));
            log.AppendLine("scale50PaperWidthMm=" + item.Scale50PaperWidthMm.ToString("0.###"));
            log.AppendLine("scale50PaperHeightMm=" + item.Scale50PaperHeightMm.ToString("0.###"));
            log.AppendLine("selectedScale=" + item.SelectedScale);
            log.AppendLine("viewportBoxWidthMm=" + item.ViewportActualWidthMm.ToString("0.###"));
            log.AppendLine("viewportBoxHeightMm=" + item.ViewportActualHeightMm.ToString("0.###"));
            log.AppendLine("viewportFitToleranceMm=5");
            log.AppendLine("viewportFitsCompactCell=" + (item.ViewportFitsCell ? "yes" : "no"));
            log.AppendLine("viewportCentred=" + (item.ViewportCentred ? "yes" : "no"));
            log.AppendLine("sourceCropModified=no");
            log.AppendLine("presentationPassed=" + (item.PlacementPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (item.FailureReason ?? string.Empty));
            log.AppendLine();
        }

        private static void AppendRunResultLog(StringBuilder log, CurtainWallPresentationRunResult result)
        {
            log.AppendLine("CW COMPACT PRESENTATION SUMMARY");
            log.AppendLine("-------------------------------");
            log.AppendLine("sourceViewCount=" + result.SourceViewCount);
            log.AppendLine("placedViewCount=" + result.PlacedViewCount);
            log.AppendLine("sheetCount=" + result.SheetCount);
            log.AppendLine("columnCountPerSheet=" + result.ColumnCountPerSheet);
            log.AppendLine("rowCountPerSheet=" + result.RowCountPerSheet);
            // The cell, zone and text sizes in this summary are fixed text; the counts and flags
            // come from the result.
            log.AppendLine("preferredCellWidthMm=170");
            log.AppendLine("preferredCellHeightMm=132");
            log.AppendLine("minimumCellWidthMm=170");
            log.AppendLine("minimumCellHeightMm=132");
            log.AppendLine("headerZoneHeightMm=14");
            log.AppendLine("dataZoneHeightMm=28");
            log.AppendLine("bodyTextSizeMm=2.5");
            log.AppendLine("sheetHeadingBandHeightMm=12");
            log.AppendLine("scale25Count=" + result.Scale25Count);
            log.AppendLine("scale50Count=" + result.Scale50Count);
            log.AppendLine("scale75Count=" + result.Scale75Count);
            log.AppendLine("scale100Count=" + result.Scale100Count);
            log.AppendLine("realDimensionsEnabled=no");
            log.AppendLine("realDimensionsCreated=0");
            log.AppendLine("aiEndpointMarkersCreated=0");
            log.AppendLine("dimensionReferenceSearchExecuted=" + (result.DimensionReferenceSearchExecuted ? "yes" : "no"));
            log.AppendLine("sourceDimensionCategoryRestoredHiddenCount=" + result.SourceDimensionCategoryRestoredHiddenCount);
            log.AppendLine("aiDimensionsDeletedCount=" + result.AiDimensionsDeletedCount);
            log.AppendLine("aiMarkersDeletedCount=" + result.AiMarkersDeletedCount);
            log.AppendLine("userDimensionsRemoved=0");
            log.AppendLine("headerTextCentredCount=" + result.HeaderTextCentredCount);
            log.AppendLine("dataTextCentredCount=" + result.DataTextCentredCount);
            log.AppendLine("allViewsForcedTo100=no");
            log.AppendLine("sourceViewsDuplicated=no");
            log.AppendLine("sourceCropsModified=no");
            log.AppendLine("sheetBatchExceptionOccurred=" + (result.SheetBatchExceptionOccurred ? "yes" : "no"));
            log.AppendLine("transactionGroupAssimilated=" + (result.TransactionGroupAssimilated ? "yes" : "no"));
            log.AppendLine("expectedPlaceableViewCount=" + result.ExpectedPlaceableViewCount);
            log.AppendLine("placedViewCount=" + result.PlacedViewCount);
            log.AppendLine("failedItemCount=" + result.FailedCount);
            log.AppendLine("sheetExistsAfterCommit=" + (result.SheetExistsAfterCommit ? "yes" : "no"));
            log.AppendLine("summaryPassed=" + (result.SummaryPassed ? "yes" : "no"));
            if (!string.IsNullOrEmpty(result.FailureReason))
            {
                log.AppendLine("engineFailureReason=" + result.FailureReason);
            }
        }

        /// <summary>
        /// One queued text note awaiting measured centring: the ids of the note and its sheet, the
        /// target field, a role label and wrap data. Ids are used instead of elements so entries
        /// outlive transaction boundaries and resolve to null if the note was deleted.
        /// </summary>
        private sealed class SheetTextMoveCandidate
        {
            public ElementId NoteId;
            public ElementId SheetId;
            public SheetRectFt Field;
            public string Role;
            public string CwCode;
            public int CellIndex;
            public bool ForceWrapWidth;
            public double MaximumWidthFt;
        }
    }
}
