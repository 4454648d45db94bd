/*
 * Gives every door type a code in its Type Mark, builds or reuses one cropped elevation section
 * per code, and tags doors on floor plans with a tag family that shows the Type Mark. Execute
 * drives the sequence. The presentation passes share one transaction group, so they commit or roll
 * back together. Output registration, marker hiding and tagging then follow in separate
 * transactions. The AiDoorGroup list, built after codes are written, is the state every later pass
 * reads and extends. A SHA-1 fingerprint kept in extensible storage shows whether door data
 * changed since the last run, and an audit log is written to the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using RevitAIPlugin.Migration2026.Shared;

namespace RevitAIPlugin.Migration2026
{
    /// <summary>
    /// Manual transaction mode is needed because Execute opens its own TransactionGroup and a chain
    /// of Transactions; a read-only command could not change the model at all.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DoorCommand2026Port : IExternalCommand
    {
        /// <summary>
        /// Exact names of the drafting legend view and its sheet, plus their older names.
        /// DeletePreviousLegendArtifacts removes views and sheets with any of these four names at
        /// the start of each run. DrawLegendTable clears annotations only in views with one of the
        /// two view names.
        /// </summary>
        private const string LegendViewName = "GALROLIA Door Legend V2";
        private const string LegendViewNameLegacy = "AI Door Legend V2";
        private const string LegendSheetName = "GALROLIA Door Legend V2 Sheet";
        private const string LegendSheetNameLegacy = "AI Door Legend V2 Sheet";
        /// <summary>
        /// Name prefix of legend sections treated as plugin-made even when they are not in the
        /// output registry. The replace step in Execute and RemoveDuplicateDoorLegendViews only
        /// delete unregistered views whose names start with it.
        /// </summary>
        private const string LegendViewPrefix = "AI_DOOR_LEGEND_";
        /// <summary>
        /// Prefix of newly named legend sections as built by GetUniqueLegendViewName, so code D3
        /// gives 'CD DOOR - D3'. FindExistingDoorLegendView also accepts prefix plus code as an
        /// exact match.
        /// </summary>
        private const string LegendViewProductionPrefix = "CD DOOR - ";
        /// <summary>
        /// Factor between millimetres and Revit internal feet, used by every mm constant and door
        /// size below: 900 mm / 304.8 = 2.953 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;
        /// <summary>
        /// Column widths, title band and row height of the drafting legend table in view units
        /// (feet). The table is 1.4 + 3.6 + 2.8 = 7.8 ft wide.
        /// </summary>
        private const double ColMark = 1.4;
        private const double ColGraphic = 3.6;
        private const double ColInfo = 2.8;
        private const double TitleHeight = 1.0;
        private const double RowHeight = 2.6;
        /// <summary>
        /// Box inside the graphic column into which DrawSymbolicDoorGraphic fits an outline door.
        /// The smaller of the width and height ratios decides the fit.
        /// </summary>
        private const double GraphicBoxWidth = 3.2;
        private const double GraphicBoxHeight = 1.9;
        private const double CropMarginFt = 0.49212598425196846; /* 150 mm / 304.8 */
        /// <summary>
        /// Extra half-width on each side of the door when a section is first created. It makes the
        /// first crop wide enough for swings and trims before TryRefineDoorLegendHorizontalCrop
        /// narrows it to the measured geometry.
        /// </summary>
        private const double ProvisionalHorizontalSafetyMarginMm = 600.0;
        private const double ProvisionalHorizontalSafetyMarginFt = 1.9685039370078738; /* 600 mm / 304.8 */
        /// <summary>
        /// Margin added beyond the measured door geometry on each side of the refined crop, before
        /// the paper-clearance rule can widen it further.
        /// </summary>
        private const double FinalVisibleGeometryMarginMm = 200.0;
        private const double FinalVisibleGeometryMarginFt = 0.6561679790026247; /* 200 mm / 304.8 */
        /// <summary>
        /// Padding per side used when no geometry could be measured. It is also the extra width
        /// over the nominal door width that every refined crop must reach at least.
        /// </summary>
        private const double FallbackHorizontalMarginMm = 300.0;
        private const double FallbackHorizontalMarginFt = 0.9842519685039369; /* 300 mm / 304.8 */
        /// <summary>
        /// Smallest printed gap, in paper millimetres, between visible door geometry and the crop
        /// edge. Multiplied by the view scale it becomes a model distance, so at 1:100 it means 300
        /// mm in the model.
        /// </summary>
        private const double MinHorizontalClearancePaperMm = 3.0;
        private const double CropBottomMarginFt = 0.49212598425196846; /* 150 mm / 304.8 */
        /// <summary>
        /// Doors wider than 2500 mm or taller than 2800 mm count as large openings in
        /// ResolveCropBottomZ. Their crop then starts at the host wall base instead of the lowest
        /// of several floor candidates.
        /// </summary>
        private const int GarageWidthThresholdMm = 2500;
        private const int LargeDoorHeightThresholdMm = 2800;
        /// <summary>
        /// Standoff of the section plane from the wall face, also reused as top and bottom crop
        /// padding. The front depth keeps the near clip just in front of that plane, and the back
        /// margin lets the far clip pass just beyond the wall thickness.
        /// </summary>
        private const double ElevationPlaneOffsetFt = 0.49212598425196846; /* 150 mm */
        private const double ElevationViewFrontDepthFt = 0.08;
        private const double ElevationViewBackDepthMarginFt = 0.25;
        /// <summary>
        /// Code mode chosen in the last run, kept for the Revit session so the next dialog defaults
        /// to it. Being static, it is shared by every document opened in that session.
        /// </summary>
        private static int s_sessionDoorCodeMode = 1; // 1=Standardize, 2=Preserve
        /// <summary>
        /// Identity of the extensible-storage schema that holds the fingerprint. The GUID, schema
        /// name and field name must stay unchanged, or fingerprints stored by earlier runs can no
        /// longer be found and every run counts as changed.
        /// </summary>
        private static readonly Guid DoorV2FingerprintSchemaGuid = new Guid("8F3C2A11-6B4E-4D9A-9C71-2E5A8B0D4F22");
        private const string DoorV2FingerprintSchemaName = "RevitAI_DoorV2PresentationFingerprint";
        private const string DoorV2FingerprintFieldName = "Fingerprint";
        /// <summary>
        /// Matches marks that read as a size rather than a code: two numbers with optional
        /// decimals, separated by x, X or ×, with an optional mm or m unit. '900x2100', '0.9 X 2.1
        /// m' and '900 × 2100 mm' match; 'D1' and 'WD-900' do not.
        /// </summary>
        private static readonly Regex SizeLikeTypeMarkRegex = new Regex(
            @"^\s*\d+(\.\d+)?\s*[xX×]\s*\d+(\.\d+)?(\s*(mm|MM|m|M))?\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Steps run in a fixed order. It collects doors and asks for the code mode. Then, inside
        /// one transaction group, it writes Type Marks, groups by type, clears old artifacts,
        /// creates or reuses sections, refines crops, isolates views and stores the fingerprint.
        /// Registration, marker hiding and tagging run after the group closes. Returns Succeeded
        /// when there are no doors or no writable types, Cancelled when the dialog is dismissed,
        /// and Failed with the exception message for any unhandled error.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData);
            Document doc = uidoc.Document;
            View activeView = doc.ActiveView;
            // Captured before any view is created, so later steps still refer to the view the user
            // started from even after the active view changes.
            ElementId sourceActiveViewId = activeView != null ? activeView.Id : ElementId.InvalidElementId;
            View sessionActiveViewBeforePresentation = activeView;
            StringBuilder auditLog = new StringBuilder();
            DoorPresentationRunResult run = new DoorPresentationRunResult();
            // The log path is fixed before any work, so the failure branch writes to the same file
            // as a successful run would.
            run.LogPath = CreateDoorLogPath();
            Stopwatch totalSw = Stopwatch.StartNew();

            DoorTaggingSummary tagging = new DoorTaggingSummary();
            tagging.OriginalPlanName = activeView != null ? activeView.Name : "(none)";

            // With no active view there is no plan to fall back to, so tagging is marked as
            // skipped up front. The tagging step can still find other eligible plans and go ahead.
            if (sourceActiveViewId == ElementId.InvalidElementId)
            {
                tagging.TaggingSkippedNotPlan = true;
            }

            try
            {
                // Records that doors are collected exactly once in this run; the counter appears
                // only in the performance log.
                run.DoorCollectionCount = 1;
                List<FamilyInstance> allDoors = CollectDoors(doc, sessionActiveViewBeforePresentation);
                run.DoorInstanceCount = allDoors.Count;

                // No doors means nothing to document. Returning Succeeded here leaves the model
                // untouched and skips the mode dialog.
                if (allDoors.Count == 0)
                {
                    GalroLiaUi.ShowInfo("DOORS 2026 TEST", "No doors found in project.");
                    return Result.Succeeded;
                }

                int codeMode;
                // Dismissing the dialog cancels the command before any transaction starts, so
                // nothing in the model changes.
                if (!TryPromptDoorCodeMode(out codeMode))
                {
                    return Result.Cancelled;
                }

                // Stored before any model change, so the next run's dialog defaults to the mode
                // chosen now even if this run later fails.
                s_sessionDoorCodeMode = codeMode;
                DoorCodeSummary codeSummary = new DoorCodeSummary();
                codeSummary.Mode = codeMode == 2 ? "Preserve" : "Standardize";

                // Read before any transaction, so the comparison uses the value saved by the
                // previous run. An empty string means no earlier run or an unreadable store, and
                // it forces requiresRebuild.
                string existingFingerprint = ReadDoorV2Fingerprint(doc);
                Dictionary<string, AiDoorGroup> groupsBySymbol = null;
                List<AiDoorGroup> orderedGroups = null;
                string computedFingerprint = "";
                bool requiresRebuild = true;

                // The group wraps every presentation transaction. Assimilate at the end merges
                // them into one undo step, and the catch below rolls them all back if any step
                // throws.
                using (TransactionGroup tg = new TransactionGroup(doc, "GALROLIA Door Legend and Presentation"))
                {
                    tg.Start();
                    try
                    {
                        // Marks are written and groups built in one transaction.
                        // BuildDoorGroupsBySymbol re-reads each type's Type Mark after
                        // ApplyDoorTypeMarks has written it, so the groups carry the new codes.
                        using (Transaction tx = new Transaction(doc, "Assign Door V2 Type Marks"))
                        {
                            tx.Start();
                            ApplyDoorTypeMarks(doc, allDoors, codeMode, codeSummary);
                            groupsBySymbol = BuildDoorGroupsBySymbol(allDoors, doc);
                            tx.Commit();
                        }

                        // Types with no readable positive width and height never form a group, so
                        // an empty dictionary means nothing can be presented. The marks already
                        // written are undone with the group rollback.
                        if (groupsBySymbol == null || groupsBySymbol.Count == 0)
                        {
                            tg.RollBack();
                            GalroLiaUi.ShowInfo("DOORS 2026 TEST", "No door types with writable Type Marks were available.");
                            return Result.Succeeded;
                        }

                        run.DoorGroupCount = groupsBySymbol.Count;
                        // Sorts groups by the number in a D-code, numerically, so D2 comes before
                        // D10. Any other code comes after every D-code. Size, family, type and
                        // type id then break ties, so the order is fully deterministic. Groups
                        // with a blank mark are dropped here and get no view.
                        orderedGroups = groupsBySymbol.Values
                            .Where(g => !string.IsNullOrWhiteSpace(g.DisplayMark))
                            .OrderBy(g => ParseDoorCodeSortKey(g.DisplayMark))
                            .ThenBy(g => g.Width)
                            .ThenBy(g => g.Height)
                            .ThenBy(g => g.Family, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(g => g.Type, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(g => g.Representative.Value)
                            .ToList();

                        // The fingerprint hashes each group's type id, family, type, mark, size
                        // and quantity. Adding a door instance, renaming a type or changing a code
                        // all change it.
                        computedFingerprint = BuildDoorV2Fingerprint(orderedGroups);
                        // Any difference, or no stored value, sets requiresRebuild. It only
                        // decides whether reused views must still frame their door and which
                        // status text is shown; every later pass runs either way.
                        requiresRebuild = string.IsNullOrEmpty(existingFingerprint)
                            || !string.Equals(existingFingerprint, computedFingerprint, StringComparison.Ordinal);
                        codeSummary.DoorPresentationDataChanged = requiresRebuild;
                        codeSummary.PresentationStatus = requiresRebuild ? "Updated because door data changed" : "Rebuilt with no door-data changes";

                        int legendViewsExisting = 0;
                        int legendViewsCreated = 0;
                        int legendViewsReused = 0;
                        int duplicateLegendViewsRemoved = 0;

                        // Cleanup runs before the reuse lookups, so owned duplicates are already
                        // gone when FindExistingDoorLegendView searches per code. The existing
                        // count is taken after cleanup and so reports what survived it.
                        using (Transaction clean = new Transaction(doc, "Delete previous AI door presentation sheets"))
                        {
                            clean.Start();
                            DeletePreviousLegendArtifacts(doc);
                            duplicateLegendViewsRemoved = RemoveDuplicateDoorLegendViews(doc, orderedGroups, auditLog);
                            legendViewsExisting = CountDoorLegendViews(doc);
                            clean.Commit();
                        }

                        // The first section view type in the document is used for every new legend
                        // section. Without one no section can be made, so the run throws and the
                        // whole group rolls back.
                        ViewFamilyType sectionType = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewFamilyType))
                            .Cast<ViewFamilyType>()
                            .FirstOrDefault(vt => vt.ViewFamily == ViewFamily.Section);

                        if (sectionType == null)
                        {
                            throw new Exception("No section view type found in project.");
                        }

                        Stopwatch sourceViewSw = Stopwatch.StartNew();
                        using (Transaction create = new Transaction(doc, "Create or reuse AI door legend source views"))
                        {
                            create.Start();

                            foreach (AiDoorGroup group in orderedGroups)
                            {
                                // The naming helper picks the name this code should use, given a
                                // callback that checks the whole document for a view with a
                                // candidate name.
                                string preferredLegendViewName = GalroLiaLegendViewNames.PreferExistingDoorLegendName(
                                    name => ViewNameExists(doc, name),
                                    group.DisplayMark);
                                group.LegendViewName = preferredLegendViewName;

                                // Looks up a view by the sanitized code. A view named exactly with
                                // either prefix plus the code wins; otherwise the lowest-id view
                                // whose name yields the same code is used.
                                ViewSection reusedLegendView = FindExistingDoorLegendView(doc, group.DisplayMark);
                                // When door data changed, an existing view for this code may show
                                // a different door type; a view that no longer frames this group's
                                // door is replaced by a new section.
                                if (reusedLegendView != null && requiresRebuild
                                    && !DoorLegendViewFramesDoor(reusedLegendView, doc.GetElement(group.RepresentativeDoor) as FamilyInstance))
                                {
                                    // Only registered or prefix-named views are deleted. A view
                                    // the user made stays in the document but is no longer used
                                    // for this group, which then falls through to creating a new
                                    // section.
                                    if (GalroLiaOutputRegistry.IsGalroLiaOwned(reusedLegendView)
                                        || (reusedLegendView.Name != null && reusedLegendView.Name.StartsWith(LegendViewPrefix, StringComparison.OrdinalIgnoreCase)))
                                        SafeDeleteGalroLiaLegendView(doc, reusedLegendView, auditLog);
                                    reusedLegendView = null;
                                }

                                // A reused view keeps its name, crop and settings. It counts as a
                                // real source view and skips creation, though the crop and
                                // isolation passes below still run on it.
                                if (reusedLegendView != null)
                                {
                                    group.SourceViewId = reusedLegendView.Id;
                                    group.LegendViewName = reusedLegendView.Name;
                                    group.Unsupported = false;
                                    run.RealSourceViewCount++;
                                    legendViewsReused++;
                                    continue;
                                }

                                // If the preferred name is taken, for example by a user view kept
                                // above, a unique name is built by appending _1, _2 and so on to
                                // the production prefix and code.
                                if (ViewNameExists(doc, group.LegendViewName))
                                {
                                    group.LegendViewName = GetUniqueLegendViewName(doc, group.DisplayMark);
                                }

                                FamilyInstance representativeDoor = doc.GetElement(group.RepresentativeDoor) as FamilyInstance;

                                ViewSection sectionView;
                                // A group is marked Unsupported when its representative door was
                                // deleted, has no bounding box or usable facing, or sits in a wall
                                // that is not straight. It is counted, but every later pass skips
                                // it.
                                if (representativeDoor != null
                                    && TryCreateDoorLegendSection(doc, sectionType.Id, representativeDoor, group, out sectionView))
                                {
                                    group.SourceViewId = sectionView.Id;
                                    group.Unsupported = false;
                                    run.RealSourceViewCount++;
                                    legendViewsCreated++;
                                }
                                else
                                {
                                    group.Unsupported = true;
                                    run.UnsupportedGroupCount++;
                                }
                            }

                            create.Commit();
                        }

                        sourceViewSw.Stop();
                        run.SourceViewCreationDurationMs = sourceViewSw.ElapsedMilliseconds;

                        auditLog.AppendLine();
                        auditLog.AppendLine("DOOR PROJECT INVENTORY");
                        auditLog.AppendLine("----------------------");
                        auditLog.AppendLine("projectDoorInstances=" + allDoors.Count);
                        auditLog.AppendLine("distinctDoorTypes=" + orderedGroups.Count);
                        auditLog.AppendLine("legendViewsExisting=" + legendViewsExisting);
                        auditLog.AppendLine("legendViewsCreated=" + legendViewsCreated);
                        auditLog.AppendLine("legendViewsReused=" + legendViewsReused);
                        auditLog.AppendLine("duplicateLegendViewsRemoved=" + duplicateLegendViewsRemoved);
                        // Complete only when every ordered group has a source view, counting both
                        // reused and created views.
                        auditLog.AppendLine("firstRunComplete=" + (run.RealSourceViewCount >= orderedGroups.Count ? "yes" : "no"));
                        auditLog.AppendLine("DoorSecondRunRequired=no");

                        // Regenerating here gives new sections valid crop boxes and view-specific
                        // bounding boxes before the crop refinement reads them.
                        using (Transaction regenerate = new Transaction(doc, "Regenerate door legend source views"))
                        {
                            regenerate.Start();
                            doc.Regenerate();
                            run.ExplicitRegenerateCount++;
                            regenerate.Commit();
                        }

                        Stopwatch cropSw = Stopwatch.StartNew();
                        // Refinement changes only each crop's local X range. Failures are logged
                        // per door and do not stop the pass.
                        using (Transaction cropPass = new Transaction(doc, "Refine AI door legend horizontal crops"))
                        {
                            cropPass.Start();
                            foreach (AiDoorGroup group in orderedGroups)
                            {
                                if (group.Unsupported || group.SourceViewId == ElementId.InvalidElementId)
                                    continue;

                                ViewSection sourceView = doc.GetElement(group.SourceViewId) as ViewSection;
                                FamilyInstance representative = doc.GetElement(group.RepresentativeDoor) as FamilyInstance;
                                if (sourceView == null || representative == null)
                                    continue;

                                DoorCropRefinementResult cropResult;
                                TryRefineDoorLegendHorizontalCrop(doc, sourceView, representative, group, out cropResult);
                                AppendDoorHorizontalCropAudit(auditLog, cropResult);
                            }

                            cropPass.Commit();
                        }

                        // Regenerates again so isolation and later logging see the narrowed crops.
                        using (Transaction cropRegen = new Transaction(doc, "Regenerate refined door legend crops"))
                        {
                            cropRegen.Start();
                            doc.Regenerate();
                            run.ExplicitRegenerateCount++;
                            cropRegen.Commit();
                        }

                        cropSw.Stop();
                        run.CropRefinementDurationMs = cropSw.ElapsedMilliseconds;
                        // Set to one because exactly one regenerate follows the crop pass.
                        run.CropRefinementRegenerateCount = 1;

                        Stopwatch isolationSw = Stopwatch.StartNew();
                        // Isolation hides other elements in each section so that the
                        // representative door stands alone. Each view adds its hidden-element
                        // count to the run totals.
                        using (Transaction isolate = new Transaction(doc, "Isolate AI door legend source views"))
                        {
                            isolate.Start();
                            foreach (AiDoorGroup group in orderedGroups)
                            {
                                if (group.Unsupported || group.SourceViewId == ElementId.InvalidElementId)
                                    continue;

                                ViewSection sourceView = doc.GetElement(group.SourceViewId) as ViewSection;
                                FamilyInstance representative = doc.GetElement(group.RepresentativeDoor) as FamilyInstance;
                                if (sourceView == null || representative == null)
                                    continue;

                                run.IsolationElementCollectorCount++;
                                DoorIsolationResult isolation;
                                DoorLegendViewIsolation.IsolateSourceView(doc, sourceView, representative, out isolation);
                                isolation.DoorCode = group.DisplayMark;
                                run.TotalElementsHidden += isolation.ElementHiddenCount;
                                // A view counts as isolated when the helper reports success, or at
                                // least that the representative door stays visible.
                                if (isolation.IsolationPassed || isolation.RepresentativeDoorVisible)
                                    run.IsolatedSourceViewCount++;
                                DoorLegendViewIsolation.AppendIsolationAudit(auditLog, isolation);
                            }

                            isolate.Commit();
                        }

                        isolationSw.Stop();
                        run.IsolationDurationMs = isolationSw.ElapsedMilliseconds;

                        // Builds one item per group that has a source view. The list feeds only
                        // the presentation-data log block here; no sheets are made by this
                        // command.
                        List<DoorPresentationItem> placeableItems = new List<DoorPresentationItem>();
                        foreach (AiDoorGroup group in orderedGroups)
                        {
                            if (group.Unsupported || group.SourceViewId == ElementId.InvalidElementId)
                                continue;

                            DoorPresentationItem item = new DoorPresentationItem();
                            item.Code = group.DisplayMark;
                            item.SourceViewId = group.SourceViewId;
                            item.SourceViewName = group.LegendViewName;
                            item.RepresentativeDoorId = group.RepresentativeDoor;
                            item.Quantity = group.Quantity;
                            item.FamilyName = group.Family;
                            item.TypeName = group.Type;
                            item.WidthMm = group.Width;
                            item.HeightMm = group.Height;
                            item.UsedSymbolicFallback = false;

                            // Selected and original scale both start as the section's current
                            // scale.
                            ViewSection cropRef = doc.GetElement(group.SourceViewId) as ViewSection;
                            if (cropRef != null)
                            {
                                item.OriginalScale = cropRef.Scale;
                                item.SelectedScale = cropRef.Scale;
                            }

                            placeableItems.Add(item);
                        }

                        // Turns on the Dimensions category in legend views named with either
                        // prefix, so dimensions added to them show. It runs before the
                        // presentation log, so the dimensionsCategoryVisible lines reflect the
                        // change.
                        using (Transaction fixDims = new Transaction(doc, "Ensure Dimensions visible on door legend views"))
                        {
                            fixDims.Start();
                            GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(
                                doc, LegendViewProductionPrefix, auditLog);
                            GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(
                                doc, LegendViewPrefix, auditLog);
                            fixDims.Commit();
                        }

                        AppendDoorPresentationDataFromPlaceable(doc, placeableItems, auditLog);

                        auditLog.AppendLine();
                        auditLog.AppendLine("sheetCreationSkipped=centralizedToSheetAI");
                        auditLog.AppendLine("placeableLegendViews=" + placeableItems.Count);

                        // The sheet stage result is a fixed placeholder with zero sheets and zero
                        // placed views, merged in so the performance log has consistent fields.
                        DoorPresentationRunResult sheetRun = new DoorPresentationRunResult();
                        sheetRun.SummaryPassed = true;
                        sheetRun.SheetCount = 0;
                        sheetRun.PlacedViewCount = 0;

                        MergeSheetRun(run, sheetRun);

                        // Saved last inside the group, so a failure in any earlier step also rolls
                        // back the fingerprint, and the next run still sees the older value.
                        using (Transaction fingerprintTx = new Transaction(doc, "Store Door V2 presentation fingerprint"))
                        {
                            fingerprintTx.Start();
                            SaveDoorV2Fingerprint(doc, computedFingerprint);
                            fingerprintTx.Commit();
                        }

                        // Assimilate merges the committed transactions into one undoable operation
                        // named after the group.
                        tg.Assimilate();
                    }
                    catch
                    {
                        // Rolls back only while the group is still open, then rethrows so the
                        // outer catch writes the failure log.
                        if (tg.GetStatus() == TransactionStatus.Started)
                            tg.RollBack();
                        throw;
                    }
                }

                // Registration runs after the group closed. Any failure is swallowed because the
                // presentation is already committed.
                try
                {
                    using (Transaction tgMark = new Transaction(doc, "GalroLia — Register Door Presentation Outputs"))
                    {
                        tgMark.Start();
                        if (orderedGroups != null)
                        {
                            for (int gi = 0; gi < orderedGroups.Count; gi++)
                            {
                                AiDoorGroup g = orderedGroups[gi];
                                // Each group with a source view is registered as a door legend.
                                // Registered views count as owned, so later runs may replace or
                                // delete them.
                                if (g != null && g.SourceViewId != null && g.SourceViewId != ElementId.InvalidElementId)
                                {
                                    string sig;
                                    GalroLiaOutputRegistry.TryRegister(
                                        doc, g.SourceViewId, "DoorLegend",
                                        "DoorLegendV2", out sig);
                                }
                            }
                        }
                        // Door schedules are looked up by exact name under both the current and
                        // the older name. The signature output is not used.
                        string schedSig;
                        GalroLiaOutputRegistry.TryRegisterByExactName(
                            doc, "GALROLIA Door Schedule",
                            "DoorSchedule", "DoorLegendV2", out schedSig);
                        GalroLiaOutputRegistry.TryRegisterByExactName(
                            doc, "AI Door Schedule",
                            "DoorSchedule", "DoorLegendV2", out schedSig);
                        tgMark.Commit();
                    }
                }
                catch
                {
                }

                // Marker hiding is skipped in silent one-click runs, and its failures are
                // swallowed.
                if (!RevitAIPlugin.Shared.GalroLiaOneClickContext.SilentExecution && orderedGroups != null)
                {
                    try
                    {
                        List<ElementId> profileSourceIds = new List<ElementId>();
                        for (int gi = 0; gi < orderedGroups.Count; gi++)
                        {
                            AiDoorGroup g = orderedGroups[gi];
                            if (g == null || g.SourceViewId == null || g.SourceViewId == ElementId.InvalidElementId)
                                continue;
                            profileSourceIds.Add(g.SourceViewId);
                        }

                        using (Transaction marker = new Transaction(doc, "Hide door legend markers on plans and sections"))
                        {
                            marker.Start();
                            // Uses the view active now, after the presentation steps, as the plan
                            // for hiding; it is null when that view is not a plan.
                            ViewPlan sessionPlanForHide = doc.ActiveView as ViewPlan;
                            Stopwatch hideSwDoor = Stopwatch.StartNew();
                            int doorProfileHidden =
                                GalroLiaReferenceMarkerVisibility.HideInternalPresentationMarkersOnDocumentationViews(
                                    doc,
                                    profileSourceIds,
                                    sessionPlanForHide,
                                    auditLog);
                            hideSwDoor.Stop();

                            if (auditLog != null)
                            {
                                auditLog.AppendLine("DoorSourceMarkerCount=" + profileSourceIds.Count);
                                auditLog.AppendLine("DoorMarkerCleanupMs=" + hideSwDoor.ElapsedMilliseconds);
                                auditLog.AppendLine("DoorMarkersHidden=" + doorProfileHidden);
                            }

                            marker.Commit();
                        }
                    }
                    catch
                    {
                    }
                }

                // Tagging has its own transaction after the presentation is committed, so a
                // tagging problem never undoes the legend views.
                try
                {
                    using (Transaction taggingTx = new Transaction(doc, "Door V2 Auto Tagging"))
                    {
                        taggingTx.Start();
                        // Eligible floor plans come from the shared helper. When it finds none,
                        // the plan active at start is used if it is a supported plan view.
                        List<ViewPlan> taggingTargets = GalroLiaReferenceMarkerVisibility
                            .GetEligibleArchitecturalFloorPlans(doc, sessionActiveViewBeforePresentation as ViewPlan);
                        if (taggingTargets.Count == 0 && sessionActiveViewBeforePresentation is ViewPlan
                            && AnnotationPlacementUtils.IsSupportedPlanView(sessionActiveViewBeforePresentation))
                        {
                            taggingTargets.Add(sessionActiveViewBeforePresentation as ViewPlan);
                        }

                        bool anyTaggingFailed = false;

                        if (taggingTargets.Count == 0)
                        {
                            tagging.TaggingSkippedNotPlan = true;
                            auditLog.AppendLine("TAGGING skipped: no eligible documented floor plans.");
                        }
                        else
                        {
                            auditLog.AppendLine();
                            auditLog.AppendLine("DOOR PLAN TAGGING");
                            auditLog.AppendLine("-----------------");

                            // Each plan gets a fresh summary, merged into the total after tagging.
                            // The log shows per-plan counts, while the tagging summary shows
                            // totals.
                            for (int planIdx = 0; planIdx < taggingTargets.Count; planIdx++)
                            {
                                ViewPlan planView = taggingTargets[planIdx];
                                if (planView == null || !AnnotationPlacementUtils.IsSupportedPlanView(planView))
                                    continue;

                                DoorTaggingSummary planTagging = new DoorTaggingSummary();
                                planTagging.OriginalPlanName = planView.Name ?? "";
                                bool planTaggingSucceeded = TagDoorsInOriginalPlan(doc, planView, groupsBySymbol, planTagging);
                                MergeDoorTaggingSummary(tagging, planTagging);

                                auditLog.AppendLine("Plan=" + planTagging.OriginalPlanName);
                                auditLog.AppendLine("visibleDoors=" + planTagging.VisibleDoors);
                                auditLog.AppendLine("tagsCreated=" + planTagging.DoorTagsCreated);
                                auditLog.AppendLine("tagsReused=" + planTagging.ExistingCentredRetained);
                                auditLog.AppendLine("duplicatesPrevented=" + planTagging.DuplicateTagsPrevented);

                                if (!planTaggingSucceeded)
                                    anyTaggingFailed = true;
                            }
                        }

                        // All plans share one transaction. A single failed plan, for example no
                        // tag family loaded or tag text not matching the Type Mark, undoes the
                        // tags in every plan.
                        if (!anyTaggingFailed)
                        {
                            taggingTx.Commit();
                        }
                        else
                        {
                            taggingTx.RollBack();
                            auditLog.AppendLine("TAGGING rolled back (presentation preserved).");
                            if (!string.IsNullOrEmpty(tagging.TagLoadDiagnostics))
                                auditLog.AppendLine(tagging.TagLoadDiagnostics);
                        }
                    }
                }
                catch (Exception hostEx)
                {
                    // Any exception in tagging is logged and counted as one failed placement; the
                    // presentation stays committed.
                    auditLog.AppendLine("TAGGING ERROR (presentation preserved)=" + hostEx);
                    tagging.FailedTagPlacements++;
                }

                totalSw.Stop();
                run.TotalDurationMs = totalSw.ElapsedMilliseconds;

                // Appends the performance, code assignment and tagging sections in that order. The
                // inventory, crop, isolation and presentation blocks are already in the builder.
                AppendDoorPerformance(auditLog, run);
                AppendDoorCodeAssignment(auditLog, codeSummary);
                AppendDoorTaggingSummary(auditLog, tagging);
                WriteDoorLog(run.LogPath, auditLog);

                string resultMessage =
                    "Door Legend V2 completed.\n" +
                    "- Real door views created: " + run.RealSourceViewCount + "\n" +
                    "- Isolated source views: " + run.IsolatedSourceViewCount + "\n" +
                    "- Presentation sheets: " + run.SheetCount + "\n" +
                    "- Placed views: " + run.PlacedViewCount + "\n" +
                    "- Unsupported groups: " + run.UnsupportedGroupCount + "\n" +
                    "- Duration ms: " + run.TotalDurationMs + "\n" +
                    "- Log: " + run.LogPath + "\n\n" +
                    "Door presentation status: " + codeSummary.PresentationStatus + "\n" +
                    "- Door code mode: " + codeSummary.Mode + "\n" +
                    "- Door types processed: " + codeSummary.DoorTypesProcessed + "\n" +
                    "- Existing codes preserved: " + codeSummary.PreservedCount + "\n" +
                    "- Codes generated: " + codeSummary.CodesGenerated + "\n" +
                    "- Size-like Type Marks replaced: " + codeSummary.SizeLikeReplaced + "\n" +
                    "- Bracketed codes normalised: " + codeSummary.BracketedNormalised + "\n" +
                    "- Duplicate codes corrected: " + codeSummary.DuplicateCodesCorrected + "\n" +
                    "- Type Marks that could not be written: " + codeSummary.WriteFailed + "\n" +
                    "- Door presentation data changed: " + (codeSummary.DoorPresentationDataChanged ? "Yes" : "No") + "\n\n" +
                    "Door V2 auto-tagging module: Active\n" +
                    "- Required door tag family: " + tagging.RequiredTagFamily + "\n" +
                    "- AI Door Tag already loaded: " + (tagging.AiTagLoadedBefore ? "Yes" : "No") + "\n" +
                    "- AI Door Tag loaded from: " + tagging.AiTagSource + "\n" +
                    "- Internal loaded family name: " + tagging.LoadedFamilyName + "\n" +
                    "- Tag-text verification passed: " + (tagging.TextVerificationPassed ? "Yes" : "No") + "\n" +
                    "- Original plan: " + tagging.OriginalPlanName + "\n" +
                    "- Doors visible in original plan: " + tagging.VisibleDoors + "\n" +
                    "- Existing M Door Tags converted: " + tagging.ExistingMDoorTagsConverted + "\n" +
                    "- Duplicate door tags removed: " + tagging.DuplicateDoorTagsRemoved + "\n" +
                    "- Missing AI Door Tags created: " + tagging.MissingAiTagsCreated + "\n" +
                    "- Final AI Door Tags in original plan: " + tagging.FinalAiTagsInView + "\n" +
                    "- Door tags centred: " + tagging.DoorTagsCentred + "\n" +
                    "- Existing centred tags retained: " + tagging.ExistingCentredRetained + "\n" +
                    "- Existing tags moved to centre: " + tagging.ExistingTagsMoved + "\n" +
                    "- Centre-point fallbacks used: " + tagging.CentrePointFallbacks + "\n" +
                    "- Failed centre placements: " + tagging.FailedCentrePlacements + "\n" +
                    "- Tagging skipped because no tag type: " + (tagging.TaggingSkippedNoType ? "Yes" : "No");
                if (!string.IsNullOrEmpty(tagging.VerificationMessage))
                    resultMessage += "\n- Verification note: " + tagging.VerificationMessage;

                // Success shows only a short transient notice; the detailed counts are in the log
                // file.
                GalroLiaUi.ShowTransient("Door documentation complete");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The failure path writes the performance block and the exception to the log
                // before reporting, so a log exists even for a failed run. The message parameter
                // carries the text back to Revit's own failure report.
                totalSw.Stop();
                run.TotalDurationMs = totalSw.ElapsedMilliseconds;
                run.FailureReason = ex.Message;
                auditLog.AppendLine("FATAL=" + ex);
                AppendDoorPerformance(auditLog, run);
                WriteDoorLog(run.LogPath, auditLog);
                message = ex.Message;
                GalroLiaUi.ShowFailure("DOORS 2026 TEST", ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Copies sheet-stage counters, durations and title block names into the main run,
        /// overwriting them. The regenerate count is the one exception: it is added. A null sheet
        /// run changes nothing.
        /// </summary>
        private static void MergeSheetRun(DoorPresentationRunResult run, DoorPresentationRunResult sheetRun)
        {
            if (sheetRun == null)
                return;

            run.SheetCount = sheetRun.SheetCount;
            run.PlacedViewCount = sheetRun.PlacedViewCount;
            run.FailedCount = sheetRun.FailedCount;
            run.TextNoteCount = sheetRun.TextNoteCount;
            run.ExplicitRegenerateCount += sheetRun.ExplicitRegenerateCount;
            run.SheetStructureDurationMs = sheetRun.SheetStructureDurationMs;
            run.ViewportDurationMs = sheetRun.ViewportDurationMs;
            run.TextDurationMs = sheetRun.TextDurationMs;
            run.Scale25Count = sheetRun.Scale25Count;
            run.Scale50Count = sheetRun.Scale50Count;
            run.Scale75Count = sheetRun.Scale75Count;
            run.Scale100Count = sheetRun.Scale100Count;
            run.ColumnCountPerSheet = sheetRun.ColumnCountPerSheet;
            run.RowCountPerSheet = sheetRun.RowCountPerSheet;
            run.TitleBlockFamilyName = sheetRun.TitleBlockFamilyName;
            run.TitleBlockTypeName = sheetRun.TitleBlockTypeName;
            run.SummaryPassed = sheetRun.SummaryPassed;

            // An empty log path in the sheet result keeps the path chosen at the start.
            if (!string.IsNullOrEmpty(sheetRun.LogPath))
                run.LogPath = sheetRun.LogPath;

            if (sheetRun.Items != null && sheetRun.Items.Count > 0)
                run.Items.AddRange(sheetRun.Items);
        }

        /// <summary>
        /// Writes the performance counters and sets PerformancePassed.
        /// </summary>
        private static void AppendDoorPerformance(StringBuilder log, DoorPresentationRunResult run)
        {
            log.AppendLine("DOOR PRESENTATION PERFORMANCE");
            log.AppendLine("-----------------------------");
            log.AppendLine("doorInstanceCount=" + run.DoorInstanceCount);
            log.AppendLine("doorGroupCount=" + run.DoorGroupCount);
            log.AppendLine("realSourceViewCount=" + run.RealSourceViewCount);
            log.AppendLine("unsupportedGroupCount=" + run.UnsupportedGroupCount);
            log.AppendLine("isolatedSourceViewCount=" + run.IsolatedSourceViewCount);
            log.AppendLine("sheetCount=" + run.SheetCount);
            log.AppendLine("placedViewCount=" + run.PlacedViewCount);
            log.AppendLine("textNoteCount=" + run.TextNoteCount);
            log.AppendLine("explicitRegenerateCount=" + run.ExplicitRegenerateCount);
            log.AppendLine("doorCollectionCount=" + run.DoorCollectionCount);
            log.AppendLine("isolationElementCollectorCount=" + run.IsolationElementCollectorCount);
            log.AppendLine("totalElementsHidden=" + run.TotalElementsHidden);
            log.AppendLine("sourceViewCreationDurationMs=" + run.SourceViewCreationDurationMs);
            log.AppendLine("cropRefinementDurationMs=" + run.CropRefinementDurationMs);
            log.AppendLine("cropRefinementRegenerateCount=" + run.CropRefinementRegenerateCount);
            log.AppendLine("isolationDurationMs=" + run.IsolationDurationMs);
            log.AppendLine("sheetStructureDurationMs=" + run.SheetStructureDurationMs);
            log.AppendLine("viewportDurationMs=" + run.ViewportDurationMs);
            log.AppendLine("textDurationMs=" + run.TextDurationMs);
            log.AppendLine("totalDurationMs=" + run.TotalDurationMs);
            log.AppendLine("detailedDiagnosticsEnabled=no");

            // A run passes only with at least one sheet, at least one placed view and no failure
            // reason. Otherwise failureReason shows the recorded reason, or IncompletePlacement
            // when none was recorded.
            bool perfPassed = run.PlacedViewCount > 0 && run.SheetCount > 0
                && string.IsNullOrEmpty(run.FailureReason);
            run.PerformancePassed = perfPassed;

            log.AppendLine("performancePassed=" + (perfPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (perfPassed ? string.Empty : (run.FailureReason ?? "IncompletePlacement")));
            log.AppendLine();
        }

        /// <summary>
        /// Creates a RevitAIPlugin folder under the user temp path if it is missing. Returns a file
        /// name stamped with local date and time in yyyyMMdd_HHmmss form.
        /// </summary>
        private static string CreateDoorLogPath()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "DoorPresentationSheets_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        }

        /// <summary>
        /// Write errors are swallowed, so a locked or missing temp folder never turns a finished
        /// run into a failure.
        /// </summary>
        private static void WriteDoorLog(string path, StringBuilder log)
        {
            try
            {
                File.WriteAllText(path, log.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Collects every door instance in the whole project, not only those in the active view.
        /// </summary>
        private static List<FamilyInstance> CollectDoors(Document doc, View activeView)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Where(f => f != null)
                .ToList();
        }

        /// <summary>
        /// Starts from the session mode, treating any non-positive value as Standardize. Returns
        /// false only when the interactive dialog is cancelled.
        /// </summary>
        private static bool TryPromptDoorCodeMode(out int codeMode)
        {
            codeMode = s_sessionDoorCodeMode <= 0 ? 1 : s_sessionDoorCodeMode;

            // Silent runs take the mode from the shared context without asking; any value other
            // than 2 becomes Standardize.
            if (RevitAIPlugin.Shared.GalroLiaOneClickContext.SilentExecution)
            {
                codeMode = RevitAIPlugin.Shared.GalroLiaOneClickContext.DoorWindowCodeMode;
                if (codeMode != 2)
                    codeMode = 1;
                return true;
            }

            int selectedMode = codeMode;
            // The dialog runs inside a helper that shows it and then resumes. The lambda returns
            // true for either command link and false for Cancel or closing, and records the choice
            // in selectedMode.
            bool promptResult = RevitAIPlugin.Shared.GalroLiaUi.RunUserChoiceThenResume(() =>
            {
                TaskDialog td = new TaskDialog("DOORS 2026 TEST");
                td.MainInstruction = "Door code management";
                td.MainContent = "Type Mark on each door type is the authoritative door code for plan tags and presentation.";
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Standardize door types as D1, D2, D3...");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Preserve valid existing Type Marks and generate missing codes");
                td.CommonButtons = TaskDialogCommonButtons.Cancel;
                // The default button follows the previous choice, so pressing Enter repeats it.
                td.DefaultButton = selectedMode == 2 ? TaskDialogResult.CommandLink2 : TaskDialogResult.CommandLink1;
                TaskDialogResult r = td.Show();
                if (r == TaskDialogResult.CommandLink1)
                {
                    selectedMode = 1;
                    return true;
                }

                if (r == TaskDialogResult.CommandLink2)
                {
                    selectedMode = 2;
                    return true;
                }

                return false;
            });
            codeMode = selectedMode;
            return promptResult;
        }

        /// <summary>
        /// Builds one group per door type, keyed by the type's id as text. The first instance met
        /// becomes the representative door. Instances are counted and their ids kept for tagging.
        /// Types without positive width and height are skipped, so their doors get no group, view
        /// or tag.
        /// </summary>
        private static Dictionary<string, AiDoorGroup> BuildDoorGroupsBySymbol(List<FamilyInstance> allDoors, Document doc)
        {
            Dictionary<string, AiDoorGroup> groupsBySymbol = new Dictionary<string, AiDoorGroup>();
            if (allDoors == null)
                return groupsBySymbol;

            foreach (FamilyInstance door in allDoors)
            {
                if (door == null || door.Symbol == null)
                    continue;

                FamilySymbol sym = door.Symbol;

                if (doc != null)
                {
                    // Re-reads the type from the document, so the Type Mark written earlier in the
                    // same transaction is the one read here.
                    FamilySymbol liveSymbol = doc.GetElement(sym.Id) as FamilySymbol;
                    if (liveSymbol != null)
                        sym = liveSymbol;
                }

                int width;
                int height;
                if (!TryGetDoorDimensionsMm(sym, out width, out height))
                    continue;

                string key = sym.Id.Value.ToString();
                // One pair of surrounding brackets is removed, so '(D4)' becomes 'D4'. A missing
                // mark becomes an empty string and flags the group as using a fallback code.
                string originalDisplayMark = NormalizeTypeMarkBrackets(GetParameterString(sym, BuiltInParameter.ALL_MODEL_TYPE_MARK));
                string family = sym.Family != null ? sym.Family.Name : "";
                string type = sym.Name ?? "";

                if (!groupsBySymbol.ContainsKey(key))
                {
                    groupsBySymbol[key] = new AiDoorGroup
                    {
                        DisplayMark = originalDisplayMark ?? "",
                        Width = width,
                        Height = height,
                        Family = family,
                        Type = type,
                        Quantity = 0,
                        UsedFallbackCode = string.IsNullOrWhiteSpace(originalDisplayMark),
                        CodeSource = "TypeMark",
                        Representative = sym.Id,
                        RepresentativeDoor = door.Id,
                        InstanceIds = new List<ElementId>(),
                    };
                }

                AiDoorGroup workingGroup = groupsBySymbol[key];
                workingGroup.Quantity++;
                groupsBySymbol[key].InstanceIds.Add(door.Id);

                // Width and height come from the type, so every instance of a key gives the same
                // values. These assignments keep the last positive pair.
                if (width > 0)
                    groupsBySymbol[key].Width = width;
                if (height > 0)
                    groupsBySymbol[key].Height = height;
            }

            return groupsBySymbol;
        }

        /// <summary>
        /// Builds one row per door type with a readable size and orders the rows by width, height,
        /// family, type and id. It assigns codes by the chosen mode, writes each code into the
        /// type's Type Mark, and tallies the outcome in result. It must run inside an open
        /// transaction because it sets parameters.
        /// </summary>
        private static void ApplyDoorTypeMarks(Document doc, List<FamilyInstance> allDoors, int codeMode, DoorCodeSummary result)
        {
            if (doc == null || allDoors == null || result == null)
                return;

            Dictionary<ElementId, DoorTypeCodeRow> byId = new Dictionary<ElementId, DoorTypeCodeRow>();
            foreach (FamilyInstance door in allDoors)
            {
                if (door == null || door.Symbol == null)
                    continue;

                FamilySymbol sym = door.Symbol;
                // Later instances of an already seen type only add to its quantity. This check
                // comes before the size check, so sizeless types are re-examined on each of their
                // instances.
                if (byId.ContainsKey(sym.Id))
                {
                    byId[sym.Id].Quantity++;
                    continue;
                }

                int w;
                int h;
                if (!TryGetDoorDimensionsMm(sym, out w, out h))
                    continue;

                DoorTypeCodeRow row = new DoorTypeCodeRow();
                row.Symbol = sym.Id;
                row.Family = sym.Family != null ? sym.Family.Name : "";
                row.TypeName = sym.Name ?? "";
                row.Width = w;
                row.Height = h;
                row.Quantity = 1;
                row.OriginalTypeMark = GetParameterString(sym, BuiltInParameter.ALL_MODEL_TYPE_MARK);
                byId[sym.Id] = row;
            }

            // This size-first order makes Standardize numbering predictable. Types 800×2100,
            // 900×2100 and 900×2400 become D1, D2 and D3. Ties fall to family and type name,
            // ignoring case, then to type id.
            List<DoorTypeCodeRow> ordered = byId.Values
                .OrderBy(r => r.Width)
                .ThenBy(r => r.Height)
                .ThenBy(r => r.Family, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.TypeName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Symbol.Value)
                .ToList();

            result.DoorTypesProcessed = ordered.Count;
            // Codes are compared ignoring case, so 'd2' and 'D2' count as one code and only the
            // first type in the order keeps it.
            Dictionary<string, ElementId> assignedCodes = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            int nextNumber = 1;

            // Preserve mode keeps each type's mark after bracket stripping when it is non-blank
            // and not size-like. Later types carrying an already kept code, and every invalid
            // mark, are regenerated.
            if (codeMode == 2)
            {
                foreach (DoorTypeCodeRow row in ordered)
                {
                    string current = row.OriginalTypeMark;
                    bool bracketed = HasSurroundingBrackets(current);
                    string afterBrackets = NormalizeTypeMarkBrackets(current);
                    // Counted only when the brackets held a usable value, so '()' is not counted
                    // as normalised.
                    if (bracketed && !string.IsNullOrWhiteSpace(afterBrackets))
                        result.BracketedNormalised++;

                    if (IsValidPreservableDoorCode(afterBrackets))
                    {
                        if (!assignedCodes.ContainsKey(afterBrackets))
                        {
                            row.NewTypeMark = afterBrackets;
                            row.Action = "Preserve";
                            assignedCodes[afterBrackets] = row.Symbol;
                        }
                        else
                        {
                            // The later type in the size order loses a clashing code. It is
                            // flagged so the correction is counted when its new code is made.
                            row.NeedsGeneration = true;
                            row.DuplicateCorrected = true;
                        }
                    }
                    else
                    {
                        if (IsSizeLikeTypeMark(current) || IsSizeLikeTypeMark(afterBrackets))
                            row.WasSizeLike = true;
                        row.NeedsGeneration = true;
                    }
                }

                // Generated numbers continue after the highest kept D-number, so keeping D3 and
                // EXT-1 starts generation at D4. Codes without a plain D-number add nothing.
                foreach (string code in assignedCodes.Keys)
                {
                    int n = ParseTrailingDoorNumber(code);
                    if (n >= nextNumber)
                        nextNumber = n + 1;
                }

                foreach (DoorTypeCodeRow row in ordered)
                {
                    if (!row.NeedsGeneration)
                        continue;

                    string generated = "D" + nextNumber;
                    nextNumber++;
                    // Keeps generated codes unique against every code in the dictionary, including
                    // those generated earlier in this loop.
                    while (assignedCodes.ContainsKey(generated))
                    {
                        generated = "D" + nextNumber;
                        nextNumber++;
                    }

                    row.NewTypeMark = generated;
                    row.Action = "Generate";
                    assignedCodes[generated] = row.Symbol;
                    result.CodesGenerated++;
                    if (row.WasSizeLike) result.SizeLikeReplaced++;
                    if (row.DuplicateCorrected) result.DuplicateCodesCorrected++;
                }

                // The preserved count is taken from the final actions, so each kept code counts
                // once.
                foreach (DoorTypeCodeRow row in ordered)
                {
                    if (string.Equals(row.Action, "Preserve", StringComparison.OrdinalIgnoreCase))
                        result.PreservedCount++;
                }
            }
            else
            {
                // Standardize mode renumbers every type D1, D2 and so on in the size order,
                // whatever its mark was. Bracketed and size-like marks are still counted for the
                // summary.
                foreach (DoorTypeCodeRow row in ordered)
                {
                    string current = row.OriginalTypeMark;
                    if (HasSurroundingBrackets(current))
                        result.BracketedNormalised++;
                    if (IsSizeLikeTypeMark(current) || IsSizeLikeTypeMark(NormalizeTypeMarkBrackets(current)))
                        result.SizeLikeReplaced++;

                    string generated = "D" + nextNumber;
                    nextNumber++;
                    row.NewTypeMark = generated;
                    row.Action = "Standardize";
                    result.CodesGenerated++;
                }
            }

            // Writes each planned code. A missing type, a blank code or a failed write is counted
            // and listed with family and type name. After a failed write the row's planned mark
            // reverts to the bracket-stripped original.
            foreach (DoorTypeCodeRow row in ordered)
            {
                FamilySymbol sym = doc.GetElement(row.Symbol) as FamilySymbol;
                if (sym == null || string.IsNullOrWhiteSpace(row.NewTypeMark))
                {
                    result.WriteFailed++;
                    result.WriteFailures.Add(row.Family + " : " + row.TypeName + " (missing symbol or code)");
                    continue;
                }

                string writeError;
                if (!TryWriteTypeMark(sym, row.NewTypeMark, out writeError))
                {
                    result.WriteFailed++;
                    result.WriteFailures.Add(row.Family + " : " + row.TypeName + " — " + writeError);
                    row.NewTypeMark = NormalizeTypeMarkBrackets(row.OriginalTypeMark);
                }
            }
        }

        /// <summary>
        /// Sets the Type Mark only after checking that it exists, stores a string and is writable,
        /// returning a short reason otherwise. An exception from Set is caught and its message
        /// returned.
        /// </summary>
        private static bool TryWriteTypeMark(FamilySymbol symbol, string code, out string error)
        {
            error = null;
            if (symbol == null)
            {
                error = "symbol is null";
                return false;
            }

            if (string.IsNullOrWhiteSpace(code))
            {
                error = "code is empty";
                return false;
            }

            Parameter tm = symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
            if (tm == null)
            {
                error = "ALL_MODEL_TYPE_MARK missing";
                return false;
            }

            if (tm.StorageType != StorageType.String)
            {
                error = "Type Mark is not a string parameter";
                return false;
            }

            if (tm.IsReadOnly)
            {
                error = "Type Mark is read-only";
                return false;
            }

            try
            {
                tm.Set(code);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// True only for a trimmed value at least two characters long that starts with '(' and ends
        /// with ')', so '(D1)' and ' () ' both count.
        /// </summary>
        private static bool HasSurroundingBrackets(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string trimmed = value.Trim();
            return trimmed.Length >= 2 && trimmed[0] == '(' && trimmed[trimmed.Length - 1] == ')';
        }

        /// <summary>
        /// Trims, removes one outer pair of brackets, then trims again. ' ( D1 ) ' gives 'D1',
        /// '((D1))' gives '(D1)', and null or blank gives an empty string.
        /// </summary>
        private static string NormalizeTypeMarkBrackets(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            string t = value.Trim();
            if (t.Length >= 2 && t[0] == '(' && t[t.Length - 1] == ')')
                t = t.Substring(1, t.Length - 2).Trim();
            return t;
        }

        /// <summary>
        /// Trims before matching, so surrounding spaces do not change the result; blank input is
        /// never size-like.
        /// </summary>
        private static bool IsSizeLikeTypeMark(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return SizeLikeTypeMarkRegex.IsMatch(value.Trim());
        }

        /// <summary>
        /// A mark is preservable when it is non-blank and does not read as a size. Nothing else is
        /// checked, so text such as 'FD-01' is kept.
        /// </summary>
        private static bool IsValidPreservableDoorCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            if (IsSizeLikeTypeMark(value))
                return false;
            return true;
        }

        /// <summary>
        /// Returns n for a trimmed code of the exact form D followed by digits, ignoring case:
        /// 'D12' gives 12 and 'd07' gives 7. 'D1A', 'DR1' and digit runs too large for an int give
        /// 0.
        /// </summary>
        private static int ParseTrailingDoorNumber(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return 0;

            Match m = Regex.Match(code.Trim(), @"^D(\d+)$", RegexOptions.IgnoreCase);
            if (!m.Success)
                return 0;

            int n;
            if (int.TryParse(m.Groups[1].Value, out n))
                return n;
            return 0;
        }

        /// <summary>
        /// A parser result of zero also covers 'D0', so D0 sorts with the non-D codes after every
        /// positive D-number.
        /// </summary>
        private static int ParseDoorCodeSortKey(string code)
        {
            int n = ParseTrailingDoorNumber(code);
            if (n > 0)
                return n;

            // Unknown codes sort last in stable order
            return int.MaxValue;
        }

        /// <summary>
        /// Rows are sorted by type id, then mark, so the hash does not depend on display order.
        /// Each row reads 'id|family|type|mark|width|height|qty;'. A null list hashes the empty
        /// string, which still yields a non-empty fingerprint.
        /// </summary>
        private static string BuildDoorV2Fingerprint(List<AiDoorGroup> groups)
        {
            StringBuilder sb = new StringBuilder();
            if (groups == null)
                return HashFingerprintString("");

            List<AiDoorGroup> ordered = groups
                .OrderBy(g => g.Representative.Value)
                .ThenBy(g => g.DisplayMark, StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int i = 0; i < ordered.Count; i++)
            {
                AiDoorGroup g = ordered[i];
                if (g == null) continue;

                sb.Append(g.Representative.Value);
                sb.Append('|');
                sb.Append(g.Family ?? "");
                sb.Append('|');
                sb.Append(g.Type ?? "");
                sb.Append('|');
                sb.Append(g.DisplayMark ?? "");
                sb.Append('|');
                sb.Append(g.Width);
                sb.Append('|');
                sb.Append(g.Height);
                sb.Append('|');
                sb.Append(g.Quantity);
                sb.Append(';');
            }

            return HashFingerprintString(sb.ToString());
        }

        /// <summary>
        /// Returns the SHA-1 hash of the UTF-8 bytes as 40 lowercase hex characters. It is only
        /// ever compared for equality, to detect changed input between runs.
        /// </summary>
        private static string HashFingerprintString(string raw)
        {
            if (raw == null)
                raw = "";

            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(raw);
                byte[] hash = sha1.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Looks the schema up first, because building a schema whose GUID is already registered in
        /// the session fails. Otherwise it builds the schema with public read and write access and
        /// one string field.
        /// </summary>
        private static Schema GetOrCreateDoorV2FingerprintSchema()
        {
            Schema existing = Schema.Lookup(DoorV2FingerprintSchemaGuid);
            if (existing != null)
                return existing;

            SchemaBuilder builder = new SchemaBuilder(DoorV2FingerprintSchemaGuid);
            builder.SetSchemaName(DoorV2FingerprintSchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("RAIP");
            builder.AddSimpleField(DoorV2FingerprintFieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Returns the first non-empty fingerprint on any DataStorage element that carries the
        /// schema. It returns an empty string when the schema is not known, no storage carries it,
        /// or reading throws, and the caller then rebuilds.
        /// </summary>
        private static string ReadDoorV2Fingerprint(Document doc)
        {
            if (doc == null)
                return "";

            try
            {
                Schema schema = Schema.Lookup(DoorV2FingerprintSchemaGuid);
                if (schema == null)
                    return "";

                IList<Element> storages = new FilteredElementCollector(doc)
                    .OfClass(typeof(DataStorage))
                    .ToElements();

                for (int i = 0; i < storages.Count; i++)
                {
                    DataStorage ds = storages[i] as DataStorage;
                    if (ds == null)
                        continue;
                    // Storages without data for this schema yield an invalid entity and are
                    // skipped.
                    Entity ent = ds.GetEntity(schema);
                    if (ent == null || !ent.IsValid())
                        continue;
                    string fp = ent.Get<string>(schema.GetField(DoorV2FingerprintFieldName));
                    if (!string.IsNullOrEmpty(fp))
                        return fp;
                }
            }
            catch
            {
                // First run or unsupported host — rebuild safely.
            }

            return "";
        }

        /// <summary>
        /// Must run in an open transaction, because it may create a DataStorage element and always
        /// replaces its entity. The first storage already carrying the schema is reused, so
        /// repeated runs overwrite one value instead of adding elements. An empty fingerprint is
        /// not saved.
        /// </summary>
        private static void SaveDoorV2Fingerprint(Document doc, string fingerprint)
        {
            if (doc == null || string.IsNullOrEmpty(fingerprint))
                return;

            Schema schema = GetOrCreateDoorV2FingerprintSchema();
            Field field = schema.GetField(DoorV2FingerprintFieldName);
            DataStorage target = null;

            IList<Element> storages = new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .ToElements();
            for (int i = 0; i < storages.Count; i++)
            {
                DataStorage ds = storages[i] as DataStorage;
                if (ds == null)
                    continue;
                Entity ent = ds.GetEntity(schema);
                if (ent != null && ent.IsValid())
                {
                    target = ds;
                    break;
                }
            }

            if (target == null)
            {
                target = DataStorage.Create(doc);
                // Naming is attempted, but failing to set the name does not stop the save.
                try { target.Name = "RevitAI Door V2 Fingerprint"; } catch { }
            }

            // A new entity replaces any earlier one for this schema on the storage, so only the
            // latest fingerprint is kept.
            Entity entity = new Entity(schema);
            entity.Set(field, fingerprint);
            target.SetEntity(entity);
        }

        /// <summary>
        /// Writes the code summary followed by one writeFailure line per type whose Type Mark could
        /// not be written.
        /// </summary>
        private static void AppendDoorCodeAssignment(StringBuilder log, DoorCodeSummary result)
        {
            if (log == null || result == null)
                return;

            log.AppendLine("DOOR V2 TYPE MARK ASSIGNMENT");
            log.AppendLine("----------------------------");
            log.AppendLine("mode=" + result.Mode);
            log.AppendLine("doorTypesProcessed=" + result.DoorTypesProcessed);
            log.AppendLine("existingCodesPreserved=" + result.PreservedCount);
            log.AppendLine("codesGenerated=" + result.CodesGenerated);
            log.AppendLine("sizeLikeReplaced=" + result.SizeLikeReplaced);
            log.AppendLine("bracketedNormalised=" + result.BracketedNormalised);
            log.AppendLine("duplicateCodesCorrected=" + result.DuplicateCodesCorrected);
            log.AppendLine("typeMarksWriteFailed=" + result.WriteFailed);
            log.AppendLine("doorPresentationDataChanged=" + (result.DoorPresentationDataChanged ? "Yes" : "No"));
            log.AppendLine("presentationStatus=" + result.PresentationStatus);
            for (int i = 0; i < result.WriteFailures.Count; i++)
            {
                log.AppendLine("writeFailure=" + result.WriteFailures[i]);
            }
        }

        /// <summary>
        /// Creates a section looking at the door from the exterior side of its host wall. It is
        /// framed from the floor up to just above the door head and reaches through the wall
        /// thickness. Returns false, with sectionView null, for a missing bounding box, a
        /// non-positive size, a facing with no horizontal part, or a host wall that is not a
        /// straight line. Needs an open transaction.
        /// </summary>
        private static bool TryCreateDoorLegendSection(
            Document doc,
            ElementId sectionTypeId,
            FamilyInstance door,
            AiDoorGroup group,
            out ViewSection sectionView)
        {
            sectionView = null;

            if (door == null || group == null)
                return false;

            BoundingBoxXYZ bb = door.get_BoundingBox(null);
            if (bb == null)
                return false;

            // Uses the nominal size from the group: 900 × 2100 mm gives 2.953 × 6.890 ft. The
            // door's own bounding box supplies only its centre and bottom.
            double heightFt = group.Height / MmPerFoot;
            double widthFt = group.Width / MmPerFoot;
            if (widthFt <= 0 || heightFt <= 0)
                return false;

            // Only the horizontal part of the facing counts; a facing with no horizontal component
            // cannot define a viewing direction.
            XYZ facing = FlattenNormalize(door.FacingOrientation);
            if (facing == null)
                return false;

            Wall hostWall = door.Host as Wall;
            XYZ wallLine = null;
            if (hostWall != null)
            {
                // The cast yields null for a curved wall's arc, so a door in a curved wall makes
                // the method return false.
                Line wallCurve = (hostWall.Location as LocationCurve)?.Curve as Line;
                if (wallCurve == null)
                    return false;
                wallLine = FlattenNormalize(wallCurve.GetEndPoint(1) - wallCurve.GetEndPoint(0));
                if (wallLine == null)
                    return false;
            }

            // The exterior direction is the wall orientation, flipped when needed to agree with
            // the door's facing. A door without a host wall uses its own facing.
            XYZ exteriorDir = GetExteriorDirection(hostWall, facing);
            if (exteriorDir == null)
                return false;

            // The viewing direction is the reverse of the exterior direction and becomes the
            // section box's Z axis below.
            XYZ viewDir = exteriorDir.Multiply(-1.0);
            XYZ bbCenter = (bb.Min + bb.Max) * 0.5;
            // The bounding-box centre height is the reference height, and the crop top and bottom
            // are stored relative to it.
            double levelZ = bbCenter.Z;

            LocationPoint doorLoc = door.Location as LocationPoint;
            XYZ focus = doorLoc != null
                ? new XYZ(doorLoc.Point.X, doorLoc.Point.Y, levelZ)
                : new XYZ(bbCenter.X, bbCenter.Y, levelZ);

            // Moves the origin from the door's insertion point outwards by half the wall thickness
            // plus 150 mm. When the insertion point lies on the wall centre line, this places the
            // origin off the wall's exterior face.
            double wallWidth = hostWall != null ? hostWall.Width / 2.0 : 0.0;
            XYZ origin = focus + exteriorDir.Multiply(wallWidth) + exteriorDir.Multiply(ElevationPlaneOffsetFt);

            XYZ upHint = XYZ.BasisZ;
            // Right = up × viewDir. With up perpendicular to viewDir this gives right × up =
            // viewDir, so the frame right, up, viewDir is right-handed.
            XYZ right = upHint.CrossProduct(viewDir).Normalize();

            double halfWidthFt = widthFt / 2.0;
            // The 600 mm margin always exceeds the 150 mm one, so horizontalHalf is half the width
            // plus 600 mm. For a 900 mm door that is 1.476 + 1.969 = 3.445 ft on each side of the
            // origin.
            double horizontalHalf = Math.Max(
                halfWidthFt + ElevationPlaneOffsetFt,
                halfWidthFt + ProvisionalHorizontalSafetyMarginFt);

            // The top sits 150 mm above the door head, taking the bounding-box centre as
            // mid-height. For a 2100 mm door that is 3.445 + 0.492 ft above the centre.
            double cropTop = levelZ + heightFt / 2.0 + ElevationPlaneOffsetFt;
            double cropBottom = ResolveCropBottomZ(doc, door, hostWall, bb, group, doorLoc);
            // A bottom not at least 0.1 ft below the top is replaced by one a door height plus 150
            // mm below the top.
            if (cropBottom >= cropTop - 0.1)
            {
                cropBottom = cropTop - heightFt - ElevationPlaneOffsetFt;
            }

            double minLocalZ = cropBottom - levelZ;
            double maxLocalZ = cropTop - levelZ;
            double viewDepthFt = ElevationViewFrontDepthFt;
            // The near clip stays 0.08 ft on the exterior side of the origin. The far clip reaches
            // the wall thickness plus 0.25 ft into the wall, or 1.25 ft when there is no host
            // wall.
            double viewBackDepthFt = (hostWall != null ? hostWall.Width : 1.0) + ElevationViewBackDepthMarginFt;

            Transform tf = Transform.Identity;
            tf.Origin = origin;
            tf.BasisX = right;
            tf.BasisY = upHint;
            tf.BasisZ = viewDir;

            // Bounds are in the transform's local axes: X across the door, Y vertical relative to
            // the reference height, and Z along the viewing depth.
            BoundingBoxXYZ sectionBox = new BoundingBoxXYZ();
            sectionBox.Transform = tf;
            sectionBox.Min = new XYZ(-horizontalHalf, minLocalZ, -viewDepthFt);
            sectionBox.Max = new XYZ(horizontalHalf, maxLocalZ, viewBackDepthFt);

            sectionView = ViewSection.CreateSection(doc, sectionTypeId, sectionBox);
            if (sectionView == null)
                return false;

            // Setting Name throws when another view already uses it; the caller has already made
            // the name unique.
            sectionView.Name = group.LegendViewName;
            // Turns cropping on and hides the crop boundary. A failure of either setting is
            // ignored and the section is still kept.
            try
            {
                sectionView.CropBoxActive = true;
                sectionView.CropBoxVisible = false;
            }
            catch { }
            try
            {
                sectionView.DetailLevel = ViewDetailLevel.Fine;
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Narrows a section's crop to the door's measured geometry along the crop's local X,
        /// leaving Y, Z and the transform unchanged. It fills result for the audit log and returns
        /// false only for a null argument or a missing crop box. When no geometry can be measured,
        /// it falls back to a crop centred on the old one, with the nominal width plus 300 mm per
        /// side.
        /// </summary>
        private static bool TryRefineDoorLegendHorizontalCrop(
            Document doc,
            ViewSection sourceView,
            FamilyInstance representativeDoor,
            AiDoorGroup group,
            out DoorCropRefinementResult result)
        {
            result = new DoorCropRefinementResult();

            if (doc == null || sourceView == null || representativeDoor == null || group == null)
            {
                result.FailureReason = "NullArgument";
                return false;
            }

            result.SourceViewId = sourceView.Id;
            result.SourceViewName = sourceView.Name;
            result.DoorCode = group.DisplayMark;
            result.RepresentativeDoorId = representativeDoor.Id;
            result.FamilyName = group.Family;
            result.TypeName = group.Type;
            result.NominalWidthMm = group.Width;
            result.SourceViewScale = sourceView.Scale;
            result.FinalMarginMm = FinalVisibleGeometryMarginMm;
            result.VerticalCropModified = false;
            result.CropTransformModified = false;
            result.SectionDepthModified = false;

            BoundingBoxXYZ sourceCrop = sourceView.CropBox;
            if (sourceCrop == null || sourceCrop.Transform == null)
            {
                result.FailureReason = "CropBoxUnavailable";
                return false;
            }

            double provisionalMinLocalX = sourceCrop.Min.X;
            double provisionalMaxLocalX = sourceCrop.Max.X;
            result.ProvisionalCropWidthMm = Math.Abs(provisionalMaxLocalX - provisionalMinLocalX) * MmPerFoot;

            // The door and its nested subcomponents, gathered recursively, are the elements whose
            // extents define the crop.
            var keepIds = new HashSet<ElementId>();
            CollectDoorGeometryKeepIds(representativeDoor, keepIds);
            result.KeepElementCount = keepIds.Count;

            double minLocalX = double.MaxValue;
            double maxLocalX = double.MinValue;
            int viewBoxCount = 0;
            int fallbackBoxCount = 0;

            Transform inverseCrop = sourceCrop.Transform.Inverse;

            foreach (ElementId id in keepIds)
            {
                Element element = doc.GetElement(id);
                if (element == null)
                    continue;

                BoundingBoxXYZ bb = null;
                try
                {
                    // Prefers the bounding box as seen in this view. An empty box or an exception
                    // falls back to the model bounding box, and each source is counted for the
                    // log.
                    bb = element.get_BoundingBox(sourceView);
                    if (bb != null && IsUsableBoundingBox(bb))
                        viewBoxCount++;
                    else
                        bb = null;
                }
                catch
                {
                    bb = null;
                }

                if (bb == null)
                {
                    try
                    {
                        bb = element.get_BoundingBox(null);
                        if (bb != null && IsUsableBoundingBox(bb))
                            fallbackBoxCount++;
                        else
                            bb = null;
                    }
                    catch
                    {
                        bb = null;
                    }
                }

                if (bb == null)
                    continue;

                // All eight corners are moved into crop coordinates, so a rotated model box still
                // contributes its full X extent.
                List<XYZ> corners = GetBoundingBoxWorldCorners(bb);
                for (int i = 0; i < corners.Count; i++)
                {
                    XYZ localPoint = inverseCrop.OfPoint(corners[i]);
                    if (localPoint.X < minLocalX)
                        minLocalX = localPoint.X;
                    if (localPoint.X > maxLocalX)
                        maxLocalX = localPoint.X;
                }
            }

            result.ViewSpecificBoundingBoxCount = viewBoxCount;
            result.FallbackBoundingBoxCount = fallbackBoxCount;

            double nominalWidthFt = group.Width / MmPerFoot;

            // No corner seen leaves min at MaxValue, and a zero-width extent also fails the first
            // test.
            if (minLocalX >= maxLocalX || minLocalX == double.MaxValue || maxLocalX == double.MinValue)
            {
                result.FailureReason = "VisibleGeometryUnavailable";
                result.UsedVisibleGeometryFallback = true;

                // In the fallback, a 900 mm door gets a half width of 1.476 + 0.984 = 2.461 ft, so
                // the crop becomes 4.921 ft (1500 mm) wide around the provisional centre.
                double nominalCenterX = 0.5 * (provisionalMinLocalX + provisionalMaxLocalX);
                double fallbackHalfWidth = nominalWidthFt / 2.0 + FallbackHorizontalMarginFt;
                double fallbackMinX = nominalCenterX - fallbackHalfWidth;
                double fallbackMaxX = nominalCenterX + fallbackHalfWidth;

                BoundingBoxXYZ fallbackCrop = new BoundingBoxXYZ();
                fallbackCrop.Transform = sourceCrop.Transform;
                fallbackCrop.Min = new XYZ(
                    fallbackMinX,
                    sourceCrop.Min.Y,
                    sourceCrop.Min.Z);
                fallbackCrop.Max = new XYZ(
                    fallbackMaxX,
                    sourceCrop.Max.Y,
                    sourceCrop.Max.Z);

                sourceView.CropBox = fallbackCrop;

                result.FinalCropWidthMm = (fallbackMaxX - fallbackMinX) * MmPerFoot;
                // The reported clearance is the 300 mm padding divided by the scale, so 6 mm at
                // 1:50. It is measured to the nominal door edge, not to geometry.
                result.LeftClearancePaperMm = FallbackHorizontalMarginMm / Math.Max(1, sourceView.Scale);
                result.RightClearancePaperMm = result.LeftClearancePaperMm;
                result.CropRefinementSucceeded = true;
                return true;
            }

            result.VisibleMinLocalX = minLocalX;
            result.VisibleMaxLocalX = maxLocalX;
            result.VisibleGeometryWidthMm = (maxLocalX - minLocalX) * MmPerFoot;

            // Pads the measured extents by 200 mm on each side.
            double finalMinX = minLocalX - FinalVisibleGeometryMarginFt;
            double finalMaxX = maxLocalX + FinalVisibleGeometryMarginFt;

            // Enforces at least the nominal width plus 300 mm in total, re-centred on the padded
            // extents, so a 900 mm door never gets a crop narrower than 1200 mm.
            double minCropWidthFt = nominalWidthFt + FallbackHorizontalMarginFt;
            if ((finalMaxX - finalMinX) < minCropWidthFt)
            {
                double center = 0.5 * (finalMinX + finalMaxX);
                finalMinX = center - minCropWidthFt * 0.5;
                finalMaxX = center + minCropWidthFt * 0.5;
            }

            // Converts the paper clearance to model feet as 3 mm × scale / 304.8. At 1:50 that is
            // 0.492 ft, below the 0.656 ft margin, so nothing changes. At 1:100 it is 0.984 ft,
            // and each side is pushed out to 300 mm.
            int scale = Math.Max(1, sourceView.Scale);
            double minClearanceFt = (MinHorizontalClearancePaperMm * scale) / MmPerFoot;
            if ((minLocalX - finalMinX) < minClearanceFt)
                finalMinX = minLocalX - minClearanceFt;
            if ((finalMaxX - maxLocalX) < minClearanceFt)
                finalMaxX = maxLocalX + minClearanceFt;

            BoundingBoxXYZ finalCrop = new BoundingBoxXYZ();
            finalCrop.Transform = sourceCrop.Transform;
            finalCrop.Min = new XYZ(
                finalMinX,
                sourceCrop.Min.Y,
                sourceCrop.Min.Z);
            finalCrop.Max = new XYZ(
                finalMaxX,
                sourceCrop.Max.Y,
                sourceCrop.Max.Z);

            sourceView.CropBox = finalCrop;

            result.FinalCropWidthMm = (finalMaxX - finalMinX) * MmPerFoot;
            // Clearances are reported back in paper millimetres by dividing by the scale.
            result.LeftClearancePaperMm = (minLocalX - finalMinX) * MmPerFoot / scale;
            result.RightClearancePaperMm = (finalMaxX - maxLocalX) * MmPerFoot / scale;
            result.CropRefinementSucceeded = true;
            result.FailureReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Adds the door, then walks its subcomponents: nested family instances recurse, and other
        /// ids are added directly. If listing the subcomponents throws, only the instance itself
        /// stays in the set.
        /// </summary>
        private static void CollectDoorGeometryKeepIds(FamilyInstance door, HashSet<ElementId> keepIds)
        {
            if (door == null || keepIds == null)
                return;

            // A failed Add means the instance was already visited, which stops repeated visits and
            // cycles.
            if (!keepIds.Add(door.Id))
                return;

            ICollection<ElementId> subIds = null;
            try
            {
                subIds = door.GetSubComponentIds();
            }
            catch
            {
                return;
            }

            if (subIds == null)
                return;

            Document doc = door.Document;
            foreach (ElementId subId in subIds)
            {
                if (subId == null || subId == ElementId.InvalidElementId)
                    continue;

                FamilyInstance sub = doc.GetElement(subId) as FamilyInstance;
                if (sub != null)
                {
                    CollectDoorGeometryKeepIds(sub, keepIds);
                    continue;
                }

                keepIds.Add(subId);
            }
        }

        /// <summary>
        /// A box is usable when any axis spans more than 1e-9 ft, so a flat box still counts but a
        /// single point does not.
        /// </summary>
        private static bool IsUsableBoundingBox(BoundingBoxXYZ bb)
        {
            if (bb == null)
                return false;

            double sizeX = Math.Abs(bb.Max.X - bb.Min.X);
            double sizeY = Math.Abs(bb.Max.Y - bb.Min.Y);
            double sizeZ = Math.Abs(bb.Max.Z - bb.Min.Z);
            return sizeX > 1e-9 || sizeY > 1e-9 || sizeZ > 1e-9;
        }

        /// <summary>
        /// Returns the eight corners in model coordinates, taking a missing transform as identity.
        /// A null box gives an empty list.
        /// </summary>
        private static List<XYZ> GetBoundingBoxWorldCorners(BoundingBoxXYZ bb)
        {
            List<XYZ> corners = new List<XYZ>(8);
            if (bb == null)
                return corners;

            Transform t = bb.Transform ?? Transform.Identity;
            double[] xs = new double[] { bb.Min.X, bb.Max.X };
            double[] ys = new double[] { bb.Min.Y, bb.Max.Y };
            double[] zs = new double[] { bb.Min.Z, bb.Max.Z };

            for (int x = 0; x < 2; x++)
            for (int y = 0; y < 2; y++)
            for (int z = 0; z < 2; z++)
            {
                XYZ localPoint = new XYZ(xs[x], ys[y], zs[z]);
                corners.Add(t.OfPoint(localPoint));
            }

            return corners;
        }

        /// <summary>
        /// Logs one block per placeable item: code, representative door, size, scale and whether
        /// Dimensions are visible in its source view. Size shows as a dash when width or height is
        /// not positive, and scale as a dash when neither scale is set.
        /// </summary>
        private static void AppendDoorPresentationDataFromPlaceable(
            Document doc,
            List<DoorPresentationItem> items,
            StringBuilder log)
        {
            if (log == null || items == null)
                return;

            for (int i = 0; i < items.Count; i++)
            {
                DoorPresentationItem item = items[i];
                if (item == null)
                    continue;

                View sourceView = null;
                if (item.SourceViewId != null && item.SourceViewId != ElementId.InvalidElementId)
                    sourceView = doc.GetElement(item.SourceViewId) as View;

                bool dimVisible = GalroLiaPresentationViewCategories.IsDimensionsVisible(doc, sourceView);
                string sizeText = item.WidthMm > 0 && item.HeightMm > 0
                    ? ((int)Math.Round(item.WidthMm)).ToString() + " × " + ((int)Math.Round(item.HeightMm)).ToString() + " mm"
                    : "—";
                int scale = item.SelectedScale > 0 ? item.SelectedScale : item.OriginalScale;

                log.AppendLine("DOOR PRESENTATION DATA");
                log.AppendLine("----------------------");
                log.AppendLine("code=" + (item.Code ?? string.Empty));
                log.AppendLine("representativeId=" + (item.RepresentativeDoorId != null
                    ? item.RepresentativeDoorId.Value.ToString()
                    : "0"));
                log.AppendLine("family=" + (item.FamilyName ?? string.Empty));
                log.AppendLine("type=" + (item.TypeName ?? string.Empty));
                log.AppendLine("widthMm=" + ((int)Math.Round(item.WidthMm)).ToString());
                log.AppendLine("heightMm=" + ((int)Math.Round(item.HeightMm)).ToString());
                log.AppendLine("sizeText=" + sizeText);
                log.AppendLine("viewScale=" + (scale > 0 ? "1:" + scale.ToString() : "—"));
                log.AppendLine("dimensionsCategoryVisible=" + (dimVisible ? "yes" : "no"));
                log.AppendLine();
            }
        }

        /// <summary>
        /// Writes one crop audit block per source view, with measured and final widths in model
        /// millimetres and clearances in paper millimetres.
        /// </summary>
        private static void AppendDoorHorizontalCropAudit(StringBuilder log, DoorCropRefinementResult result)
        {
            if (log == null || result == null)
                return;

            log.AppendLine("DOOR HORIZONTAL CROP AUDIT");
            log.AppendLine("--------------------------");
            log.AppendLine("sourceViewId=" + result.SourceViewId.Value.ToString());
            log.AppendLine("sourceViewName=" + (result.SourceViewName ?? string.Empty));
            log.AppendLine("doorCode=" + (result.DoorCode ?? string.Empty));
            log.AppendLine("representativeDoorId=" + result.RepresentativeDoorId.Value.ToString());
            log.AppendLine("familyName=" + (result.FamilyName ?? string.Empty));
            log.AppendLine("typeName=" + (result.TypeName ?? string.Empty));
            log.AppendLine("nominalWidthMm=" + result.NominalWidthMm.ToString("0.###"));
            log.AppendLine("sourceViewScale=" + result.SourceViewScale);
            log.AppendLine("keepElementCount=" + result.KeepElementCount);
            log.AppendLine("viewSpecificBoundingBoxCount=" + result.ViewSpecificBoundingBoxCount);
            log.AppendLine("fallbackBoundingBoxCount=" + result.FallbackBoundingBoxCount);
            log.AppendLine("visibleMinLocalX=" + result.VisibleMinLocalX.ToString("0.######"));
            log.AppendLine("visibleMaxLocalX=" + result.VisibleMaxLocalX.ToString("0.######"));
            log.AppendLine("visibleGeometryWidthMm=" + result.VisibleGeometryWidthMm.ToString("0.###"));
            log.AppendLine("provisionalCropWidthMm=" + result.ProvisionalCropWidthMm.ToString("0.###"));
            log.AppendLine("finalCropWidthMm=" + result.FinalCropWidthMm.ToString("0.###"));
            log.AppendLine("finalMarginMm=" + result.FinalMarginMm.ToString("0.###"));
            log.AppendLine("leftClearancePaperMm=" + result.LeftClearancePaperMm.ToString("0.###"));
            log.AppendLine("rightClearancePaperMm=" + result.RightClearancePaperMm.ToString("0.###"));
            // These three lines are written as a fixed 'no' because refinement only ever changes
            // the local X bounds.
            log.AppendLine("verticalCropModified=no");
            log.AppendLine("cropTransformModified=no");
            log.AppendLine("sectionDepthModified=no");
            log.AppendLine("cropRefinementSucceeded=" + (result.CropRefinementSucceeded ? "yes" : "no"));
            log.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
            log.AppendLine();
        }

        /// <summary>
        /// Chooses a crop bottom 150 mm below the lowest plausible floor height of the door. Large
        /// doors with a host wall use the wall base alone. Otherwise it takes the lowest of: box
        /// bottom, insertion point, level elevation, level plus head and sill heights, a named Sill
        /// Height value, wall base, and the nearest level at or below the door.
        /// </summary>
        private static double ResolveCropBottomZ(
            Document doc,
            FamilyInstance door,
            Wall hostWall,
            BoundingBoxXYZ bb,
            AiDoorGroup group,
            LocationPoint location)
        {
            // A 3000 mm wide garage door in a wall based at 0 ft gets a bottom of -0.492 ft,
            // whatever its own bounding box reports.
            if ((group.Width > GarageWidthThresholdMm || group.Height > LargeDoorHeightThresholdMm)
                && hostWall != null)
            {
                double? wallBase = GetWallBaseElevation(doc, hostWall);
                if (wallBase.HasValue)
                {
                    return wallBase.Value - ElevationPlaneOffsetFt;
                }
            }

            List<double> candidates = new List<double>();

            if (bb != null)
                candidates.Add(bb.Min.Z);
            if (location != null)
                candidates.Add(location.Point.Z);

            Level level = doc.GetElement(door.LevelId) as Level;
            if (level != null)
            {
                candidates.Add(level.Elevation);
                // Head height is only a candidate, and as it lies above the sill it rarely gives
                // the minimum.
                Parameter host = door.get_Parameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM);
                if (host != null && host.StorageType == StorageType.Double)
                    candidates.Add(level.Elevation + host.AsDouble());
                Parameter sill = door.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                if (sill != null && sill.StorageType == StorageType.Double)
                    candidates.Add(level.Elevation + sill.AsDouble());
            }

            Parameter sillHeight = door.LookupParameter("Sill Height");
            if (sillHeight != null && sillHeight.StorageType == StorageType.Double && level != null)
                candidates.Add(level.Elevation + sillHeight.AsDouble());

            if (hostWall != null)
            {
                double? wallBase = GetWallBaseElevation(doc, hostWall);
                if (wallBase.HasValue)
                    candidates.Add(wallBase.Value);
            }

            // The door base is the insertion point height, or the box bottom when the door has no
            // point location.
            double doorBase = location != null ? location.Point.Z : bb.Min.Z;
            Level hostingLevel = GetNearestLevelAtOrBelow(doc, doorBase);
            if (hostingLevel != null)
                candidates.Add(hostingLevel.Elevation);

            if (candidates.Count == 0)
                return bb.Min.Z - ElevationPlaneOffsetFt;

            // Takes the minimum of all candidates minus 150 mm, so candidates 0.0, 0.05 and 9.5 ft
            // give -0.492 ft.
            double lowest = candidates.Min();
            return lowest - ElevationPlaneOffsetFt;
        }

        /// <summary>
        /// Returns the elevation of the wall's base constraint level plus its base offset. Returns
        /// null when the parameter is missing or the level cannot be resolved; a missing offset
        /// counts as zero.
        /// </summary>
        private static double? GetWallBaseElevation(Document doc, Wall wall)
        {
            if (wall == null)
                return null;

            Parameter baseLevelParam = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
            if (baseLevelParam == null || baseLevelParam.StorageType != StorageType.ElementId)
                return null;

            Level baseLevel = doc.GetElement(baseLevelParam.AsElementId()) as Level;
            if (baseLevel == null)
                return null;

            double baseOffset = 0.0;
            Parameter baseOffsetParam = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            if (baseOffsetParam != null && baseOffsetParam.StorageType == StorageType.Double)
                baseOffset = baseOffsetParam.AsDouble();

            return baseLevel.Elevation + baseOffset;
        }

        /// <summary>
        /// Returns the highest level whose elevation is at most z + 0.01 ft, so a level a hair
        /// above the door still counts. Returns null when every level is higher.
        /// </summary>
        private static Level GetNearestLevelAtOrBelow(Document doc, double z)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .Where(lvl => lvl.Elevation <= z + 0.01)
                .OrderByDescending(lvl => lvl.Elevation)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns the active view when it is already a drafting or detail view. Otherwise creates
        /// a drafting view with the fixed legend name from the first drafting view type, or returns
        /// null when there is none. Creating a view needs an open transaction.
        /// </summary>
        private static View ResolveLegendView(Document doc, View activeView)
        {
            if (activeView is ViewDrafting)
                return activeView;

            if (activeView.ViewType == ViewType.Detail)
                return activeView;

            ViewFamilyType draftingType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(vt => vt.ViewFamily == ViewFamily.Drafting);

            if (draftingType == null)
                return null;

            ViewDrafting draft = ViewDrafting.Create(doc, draftingType.Id);
            draft.Name = LegendViewName;
            return draft;
        }

        /// <summary>
        /// Draws a bordered table with a title band and one row per group. Each row has the mark,
        /// then a symbolic outline for unsupported groups or the name of the legend view, then size
        /// and quantity. It draws downward from (0,0) in view units, so 3 groups give a table 7.8
        /// ft wide and 1.0 + 3 × 2.6 = 8.8 ft tall.
        /// </summary>
        private static void DrawLegendTable(Document doc, View view, List<AiDoorGroup> groups)
        {
            // Annotations are cleared only in views with the legend name, so drawing into another
            // drafting view adds to its contents.
            if (view.Name == LegendViewName || view.Name == LegendViewNameLegacy)
                ClearViewAnnotations(doc, view);

            TextNoteType defaultText = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;

            // Text types are found by new or legacy name, or else duplicated from the default text
            // type with the given size in feet; 0.012 ft is about 3.7 mm.
            TextNoteType titleType = GetOrCreateTextType(doc, defaultText, "CD DL V2 Title 0.012", 0.012, "AI DL V2 Title 0.012");
            TextNoteType markType = GetOrCreateTextType(doc, defaultText, "CD DL V2 Mark 0.010", 0.010, "AI DL V2 Mark 0.010");
            TextNoteType bodyType = GetOrCreateTextType(doc, defaultText, "CD DL V2 Body 0.008", 0.008, "AI DL V2 Body 0.008");

            double left = 0.0;
            double top = 0.0;
            double tableWidth = ColMark + ColGraphic + ColInfo;
            int rows = groups.Count;
            double tableHeight = TitleHeight + rows * RowHeight;

            double x0 = left;
            double x1 = left + ColMark;
            double x2 = left + ColMark + ColGraphic;
            double x3 = left + tableWidth;

            DrawLine(doc, view, new XYZ(left, top, 0), new XYZ(left + tableWidth, top, 0));
            DrawLine(doc, view, new XYZ(left, top - tableHeight, 0), new XYZ(left + tableWidth, top - tableHeight, 0));
            DrawLine(doc, view, new XYZ(left, top, 0), new XYZ(left, top - tableHeight, 0));
            DrawLine(doc, view, new XYZ(left + tableWidth, top, 0), new XYZ(left + tableWidth, top - tableHeight, 0));
            DrawLine(doc, view, new XYZ(x1, top, 0), new XYZ(x1, top - tableHeight, 0));
            DrawLine(doc, view, new XYZ(x2, top, 0), new XYZ(x2, top - tableHeight, 0));

            CreateText(doc, view, titleType, new XYZ(left + 0.15, top - 0.55, 0), "DOOR LEGEND");

            double firstRowTop = top - TitleHeight;
            DrawLine(doc, view, new XYZ(left, firstRowTop, 0), new XYZ(left + tableWidth, firstRowTop, 0));

            for (int i = 0; i < groups.Count; i++)
            {
                AiDoorGroup g = groups[i];
                double rowTop = firstRowTop - i * RowHeight;
                double rowBottom = rowTop - RowHeight;
                // The text line sits 1.3 ft above each row's bottom, half of the 2.6 ft row
                // height.
                double textY = rowBottom + 1.3;

                DrawLine(doc, view, new XYZ(left, rowBottom, 0), new XYZ(left + tableWidth, rowBottom, 0));

                CreateText(doc, view, markType, new XYZ(x0 + 0.12, textY + 0.15, 0), g.DisplayMark);

                if (g.Unsupported)
                {
                    DrawSymbolicDoorGraphic(doc, view, x1 + ColGraphic * 0.5, textY, g.Width, g.Height);
                }
                else
                {
                    CreateText(doc, view, bodyType, new XYZ(x1 + 0.08, textY + 0.05, 0), "VIEW:");
                    CreateText(doc, view, bodyType, new XYZ(x1 + 0.08, textY - 0.18, 0), g.LegendViewName);
                }

                string sizeText = "SIZE: " + g.Width + " x " + g.Height;
                string qtyText = "QTY: " + g.Quantity;
                CreateText(doc, view, bodyType, new XYZ(x2 + 0.12, textY + 0.12, 0), sizeText);
                CreateText(doc, view, bodyType, new XYZ(x2 + 0.12, textY - 0.22, 0), qtyText);
            }
        }

        /// <summary>
        /// Places every supported group's source view on a new sheet in a two-column grid. Each
        /// view is captioned with code, size, quantity and view name, and the drafting legend view
        /// is added when one exists. Does nothing without a supported group or a title block type.
        /// </summary>
        private static void TryCreateLegendSheet(Document doc, List<AiDoorGroup> groups)
        {
            List<AiDoorGroup> sheetGroups = groups
                .Where(g => !g.Unsupported && g.SourceViewId != ElementId.InvalidElementId)
                .ToList();
            if (sheetGroups.Count == 0)
                return;

            FamilySymbol titleBlock = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .FirstOrDefault();

            if (titleBlock == null)
                return;

            ViewSheet sheet = ViewSheet.Create(doc, titleBlock.Id);
            sheet.Name = LegendSheetName;
            // Sheet numbers take the first free value of DLV2-001, DLV2-002 and so on.
            sheet.SheetNumber = GetUniqueSheetNumber(doc, "DLV2");

            TextNoteType defaultText = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
            TextNoteType sheetType = GetOrCreateTextType(doc, defaultText, "CD DL V2 Sheet 0.008", 0.008, "AI DL V2 Sheet 0.008");

            double startX = ColMark;
            double startY = 2.0;
            double cellWidth = 5.0;
            double cellHeight = 3.4;
            int cols = 2;

            CreateText(doc, sheet, sheetType, new XYZ(0.50, 2.35, 0), "DOOR LEGEND");

            for (int i = 0; i < sheetGroups.Count; i++)
            {
                AiDoorGroup g = sheetGroups[i];
                View legendView = doc.GetElement(g.SourceViewId) as View;
                if (legendView == null)
                    continue;

                // Index 3 lands in column 1, row 1, so its viewport centre is (1.4 + 5.0, 2.0 -
                // 3.4) = (6.4, -1.4) ft on the sheet.
                int col = i % cols;
                int row = i / cols;
                XYZ pt = new XYZ(startX + col * cellWidth, startY - row * cellHeight, 0);

                try
                {
                    // A view that cannot be placed, for example one already on another sheet, is
                    // skipped and gets no caption.
                    Viewport.Create(doc, sheet.Id, legendView.Id, pt);
                }
                catch
                {
                    continue;
                }

                string cap1 = g.DisplayMark + "  |  SIZE: " + g.Width + " x " + g.Height + "  |  QTY: " + g.Quantity;
                CreateText(doc, sheet, sheetType, new XYZ(pt.X - 1.20, pt.Y - 1.35, 0), cap1);
                CreateText(doc, sheet, sheetType, new XYZ(pt.X - 1.20, pt.Y - 1.55, 0), g.LegendViewName);
            }

            // The drafting legend view, found by current or older name, is added at a fixed sheet
            // point; a failed placement is ignored.
            ViewDrafting titleMaster = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewDrafting))
                .Cast<ViewDrafting>()
                .FirstOrDefault(v => v.Name == LegendViewName || v.Name == LegendViewNameLegacy);

            if (titleMaster != null)
            {
                try
                {
                    Viewport.Create(doc, sheet.Id, titleMaster.Id, new XYZ(0.9, 0.55, 0));
                }
                catch { }
            }
        }

        /// <summary>
        /// Draws a door outline rectangle with a vertical centre line, scaled to fit the graphic
        /// box but never enlarged. A 900 × 2100 mm door has ratios 3.2/2.953 = 1.08 and 1.9/6.890 =
        /// 0.276, so it is drawn 0.814 × 1.9 ft around the given centre.
        /// </summary>
        private static void DrawSymbolicDoorGraphic(Document doc, View view, double centerX, double centerY, int widthMm, int heightMm)
        {
            double widthFt = widthMm / MmPerFoot;
            double heightFt = heightMm / MmPerFoot;
            if (widthFt <= 0 || heightFt <= 0)
                return;

            double scale = Math.Min(GraphicBoxWidth / widthFt, GraphicBoxHeight / heightFt);
            scale = Math.Min(scale, 1.0);

            double drawW = widthFt * scale;
            double drawH = heightFt * scale;
            double halfW = drawW / 2.0;
            double halfH = drawH / 2.0;

            XYZ p1 = new XYZ(centerX - halfW, centerY - halfH, 0);
            XYZ p2 = new XYZ(centerX + halfW, centerY - halfH, 0);
            XYZ p3 = new XYZ(centerX + halfW, centerY + halfH, 0);
            XYZ p4 = new XYZ(centerX - halfW, centerY + halfH, 0);

            DrawLine(doc, view, p1, p2);
            DrawLine(doc, view, p2, p3);
            DrawLine(doc, view, p3, p4);
            DrawLine(doc, view, p4, p1);
            DrawLine(doc, view, new XYZ(centerX, centerY - halfH, 0), new XYZ(centerX, centerY + halfH, 0));
        }

        /// <summary>
        /// Takes a snapshot of the viewer-category elements visible in a plan, such as section
        /// heads, before new views are made. A non-plan view gives an empty set.
        /// </summary>
        private static HashSet<ElementId> CaptureViewerIds(Document doc, View activeView)
        {
            if (!(activeView is ViewPlan))
                return new HashSet<ElementId>();

            return new HashSet<ElementId>(
                new FilteredElementCollector(doc, activeView.Id)
                    .OfCategory(BuiltInCategory.OST_Viewers)
                    .WhereElementIsNotElementType()
                    .Select(e => e.Id));
        }

        /// <summary>
        /// Hides, in the plan, every viewer-category element not in the earlier snapshot, leaving
        /// markers that existed before untouched. Needs an open transaction.
        /// </summary>
        private static void HideNewSectionMarkers(Document doc, View activeView, HashSet<ElementId> viewersBefore)
        {
            if (!(activeView is ViewPlan))
                return;

            List<ElementId> toHide = new FilteredElementCollector(doc, activeView.Id)
                .OfCategory(BuiltInCategory.OST_Viewers)
                .WhereElementIsNotElementType()
                .Select(e => e.Id)
                .ToList()
                .Where(id => !viewersBefore.Contains(id))
                .ToList();

            if (toHide.Count > 0)
                activeView.HideElements(toHide);
        }

        /// <summary>
        /// Deletes drafting views and sheets with the current or older legend names, then the door
        /// presentation sheets matched by number and name. Needs an open transaction.
        /// </summary>
        private static void DeletePreviousLegendArtifacts(Document doc)
        {
            DeleteDraftingViewByName(doc, LegendViewName);
            DeleteDraftingViewByName(doc, LegendViewNameLegacy);
            DeleteSheetByName(doc, LegendSheetName);
            DeleteSheetByName(doc, LegendSheetNameLegacy);
            DeleteAiDoorPresentationSheets(doc);
        }

        private static int CountDoorLegendViews(Document doc)
        {
            return CollectGalroLiaDoorLegendViews(doc).Count;
        }

        /// <summary>
        /// Gathers door legend views in two passes: registered outputs of kind DoorLegend first,
        /// then any non-template view whose name the naming helper recognises. Views are
        /// de-duplicated by id, so registry entries come first in the list.
        /// </summary>
        private static List<View> CollectGalroLiaDoorLegendViews(Document doc)
        {
            List<View> results = new List<View>();
            HashSet<long> seenIds = new HashSet<long>();

            if (doc == null)
                return results;

            List<GalroLiaOutputRegistry.OutputRecord> reg =
                GalroLiaOutputRegistry.DiscoverByKind(doc, "DoorLegend");
            for (int i = 0; i < reg.Count; i++)
            {
                if (reg[i] == null)
                    continue;
                View v = doc.GetElement(reg[i].ElementId) as View;
                if (v == null || v.IsTemplate)
                    continue;
                if (seenIds.Add(v.Id.Value))
                    results.Add(v);
            }

            IList<Element> views = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .WhereElementIsNotElementType()
                .ToElements();
            for (int i = 0; i < views.Count; i++)
            {
                View view = views[i] as View;
                if (view == null || view.IsTemplate)
                    continue;
                if (string.IsNullOrEmpty(view.Name))
                    continue;
                if (!GalroLiaLegendViewNames.IsDoorLegendViewName(view.Name))
                    continue;
                if (!seenIds.Add(view.Id.Value))
                    continue;
                results.Add(view);
            }

            return results;
        }

        /// <summary>
        /// Asks the naming helper for the code in a view name, drops a trailing _n suffix and
        /// upper-cases the result. 'd3_2' gives 'D3', 'FIRE_DOOR' stays 'FIRE_DOOR', and a name
        /// without a code gives an empty string.
        /// </summary>
        private static string ExtractDoorLegendCodeFromViewName(string viewName)
        {
            string code = GalroLiaLegendViewNames.ExtractDoorCode(viewName);
            if (string.IsNullOrWhiteSpace(code))
                return "";

            // A lazy capture with an optional trailing _digits group, anchored at the end, strips
            // only the last numeric suffix, so 'D3_2_1' gives 'D3_2'.
            Match baseMatch = Regex.Match(code, @"^(.+?)(?:_\d+)?$", RegexOptions.IgnoreCase);
            if (baseMatch.Success)
                return baseMatch.Groups[1].Value.ToUpperInvariant();

            return code.ToUpperInvariant();
        }

        /// <summary>
        /// True when the centre of the door's model bounding box lies within the crop's X and Y
        /// range; depth is not checked. A missing view, door, crop or box also returns true, so the
        /// view is kept rather than replaced.
        /// </summary>
        private static bool DoorLegendViewFramesDoor(ViewSection view, FamilyInstance door)
        {
            if (view == null || door == null)
                return true;

            BoundingBoxXYZ crop = view.CropBox;
            BoundingBoxXYZ bb = door.get_BoundingBox(null);
            if (crop == null || crop.Transform == null || bb == null)
                return true;

            // Moves the door centre into the crop's local frame through the inverse transform,
            // where X runs across the view and Y upwards.
            XYZ local = crop.Transform.Inverse.OfPoint((bb.Min + bb.Max) * 0.5);
            return local.X >= crop.Min.X && local.X <= crop.Max.X
                && local.Y >= crop.Min.Y && local.Y <= crop.Max.Y;
        }

        /// <summary>
        /// Returns the first collected section named either prefix plus the code, as soon as it is
        /// met. Failing that, it returns the lowest-id section whose name yields the same code, or
        /// null.
        /// </summary>
        private static ViewSection FindExistingDoorLegendView(Document doc, string displayMark)
        {
            // Blank marks become 'TYPE' when sanitized, so the whitespace test here does not
            // reject them.
            string token = SanitizeViewToken(displayMark);
            if (string.IsNullOrWhiteSpace(token))
                return null;

            string productionName = LegendViewPrefix + token;
            string cleanDefaultName = LegendViewProductionPrefix + token;
            List<View> existingViews = CollectGalroLiaDoorLegendViews(doc);
            ViewSection matchingCodeView = null;

            for (int i = 0; i < existingViews.Count; i++)
            {
                ViewSection section = existingViews[i] as ViewSection;
                if (section == null)
                    continue;

                if (string.Equals(section.Name, productionName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(section.Name, cleanDefaultName, StringComparison.OrdinalIgnoreCase))
                {
                    return section;
                }

                if (string.Equals(ExtractDoorLegendCodeFromViewName(section.Name), token, StringComparison.OrdinalIgnoreCase))
                {
                    if (matchingCodeView == null || section.Id.Value < matchingCodeView.Id.Value)
                        matchingCodeView = section;
                }
            }

            return matchingCodeView;
        }

        /// <summary>
        /// Buckets owned legend views by the code in their name and deletes the extras. For a code
        /// a current group uses, it keeps the view named legacy prefix plus code, or else the
        /// lowest id. For codes no group uses, every view in the bucket is deleted. Returns the
        /// number of successful deletions and needs an open transaction.
        /// </summary>
        private static int RemoveDuplicateDoorLegendViews(
            Document doc,
            List<AiDoorGroup> orderedGroups,
            StringBuilder log)
        {
            if (doc == null)
                return 0;

            HashSet<string> canonicalCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (orderedGroups != null)
            {
                for (int i = 0; i < orderedGroups.Count; i++)
                {
                    if (orderedGroups[i] == null)
                        continue;
                    string token = SanitizeViewToken(orderedGroups[i].DisplayMark);
                    if (!string.IsNullOrWhiteSpace(token))
                        canonicalCodes.Add(token);
                }
            }

            List<View> legends = CollectGalroLiaDoorLegendViews(doc);
            Dictionary<string, List<View>> byCode =
                new Dictionary<string, List<View>>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < legends.Count; i++)
            {
                View v = legends[i];
                if (v == null)
                    continue;
                // Only views registered as GalroLia outputs, or named with the legacy prefix,
                // are ever deleted. Other views are skipped even when their names look like legend
                // views.
                if (!GalroLiaOutputRegistry.IsGalroLiaOwned(v)
                    && (v.Name == null || !v.Name.StartsWith(LegendViewPrefix, StringComparison.OrdinalIgnoreCase)))
                    continue;

                string code = ExtractDoorLegendCodeFromViewName(v.Name);
                // A view without a readable code gets a bucket of its own. That key never matches
                // a current code, so the view is deleted.
                if (string.IsNullOrWhiteSpace(code))
                    code = "UNKNOWN_" + v.Id.Value.ToString();

                List<View> bucket;
                if (!byCode.TryGetValue(code, out bucket))
                {
                    bucket = new List<View>();
                    byCode[code] = bucket;
                }

                bucket.Add(v);
            }

            int removed = 0;
            foreach (KeyValuePair<string, List<View>> kv in byCode)
            {
                // In bucket D2, 'AI_DOOR_LEGEND_D2' (id 500) sorts before 'CD DOOR - D2_1' (id
                // 300) because of its exact prefix name, so id 500 is kept and id 300 deleted.
                List<View> ordered = kv.Value
                    .OrderBy(v =>
                    {
                        string lockedName = LegendViewPrefix + kv.Key;
                        return string.Equals(v.Name, lockedName, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                    })
                    .ThenBy(v => v.Id.Value)
                    .ToList();

                // A bucket for a current code keeps its first view; every other bucket is emptied
                // completely.
                bool skipFirst = canonicalCodes.Contains(kv.Key);
                int start = skipFirst ? 1 : 0;
                for (int i = start; i < ordered.Count; i++)
                {
                    if (SafeDeleteGalroLiaLegendView(doc, ordered[i], log))
                        removed++;
                }
            }

            if (log != null)
            {
                log.AppendLine("DUPLICATE SOURCE AUDIT (Door)");
                // The found count is the number of collected legend views minus the number of
                // current codes, floored at zero.
                log.AppendLine("DoorDuplicatesFound=" + Math.Max(0, legends.Count - canonicalCodes.Count));
                log.AppendLine("DoorDuplicatesRemoved=" + removed);
                log.AppendLine("UserViewsDeleted=0");
            }

            return removed;
        }

        /// <summary>
        /// Deletes viewports showing the view on sheets that match the presentation patterns, then
        /// deletes the view itself. Any exception is logged with the view id and reported as false;
        /// nothing is retried.
        /// </summary>
        private static bool SafeDeleteGalroLiaLegendView(Document doc, View view, StringBuilder log)
        {
            if (doc == null || view == null)
                return false;

            try
            {
                IList<Element> sheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .ToElements();
                List<ElementId> viewportsToDelete = new List<ElementId>();

                for (int s = 0; s < sheets.Count; s++)
                {
                    ViewSheet sheet = sheets[s] as ViewSheet;
                    if (sheet == null)
                        continue;

                    string number = sheet.SheetNumber ?? "";
                    string name = sheet.Name ?? "";
                    // A sheet is searched when its number starts with CD-, AI-D- or AI-W-, its
                    // name starts with AI Door or AI Window, or its name contains OPENINGS, all
                    // ignoring case.
                    bool aiPresentation =
                        number.StartsWith("CD-", StringComparison.OrdinalIgnoreCase)
                        || number.StartsWith("AI-D-", StringComparison.OrdinalIgnoreCase)
                        || number.StartsWith("AI-W-", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("AI Door", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("AI Window", StringComparison.OrdinalIgnoreCase)
                        || name.IndexOf("OPENINGS", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!aiPresentation)
                        continue;

                    ICollection<ElementId> viewportIds = sheet.GetAllViewports();
                    foreach (ElementId vpId in viewportIds)
                    {
                        Viewport vp = doc.GetElement(vpId) as Viewport;
                        if (vp == null)
                            continue;
                        if (vp.ViewId == view.Id)
                            viewportsToDelete.Add(vpId);
                    }
                }

                if (viewportsToDelete.Count > 0)
                    doc.Delete(viewportsToDelete);

                doc.Delete(view.Id);
                return true;
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.AppendLine("safeDeleteLegendFailed id=" + view.Id.Value + " err=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds one plan's counters into the total and joins plan names with '; '. The latest
        /// non-empty diagnostics, tag type, source and family name win. The skip, verification and
        /// loaded-before flags stay set once any plan sets them.
        /// </summary>
        private static void MergeDoorTaggingSummary(DoorTaggingSummary total, DoorTaggingSummary plan)
        {
            if (total == null || plan == null)
                return;

            if (string.IsNullOrEmpty(total.OriginalPlanName))
                total.OriginalPlanName = plan.OriginalPlanName;
            else if (!string.IsNullOrEmpty(plan.OriginalPlanName))
                total.OriginalPlanName = total.OriginalPlanName + "; " + plan.OriginalPlanName;

            total.VisibleDoors += plan.VisibleDoors;
            total.DoorsProcessed += plan.DoorsProcessed;
            total.ExistingDoorTags += plan.ExistingDoorTags;
            total.DuplicateDoorTagGroups += plan.DuplicateDoorTagGroups;
            total.LegacySizeFormatTagsConverted += plan.LegacySizeFormatTagsConverted;
            total.DuplicateDoorTagsRemoved += plan.DuplicateDoorTagsRemoved;
            total.TagsChangedToPreferredType += plan.TagsChangedToPreferredType;
            total.AiTagsCreated += plan.AiTagsCreated;
            total.MissingAiTagsCreated += plan.MissingAiTagsCreated;
            total.ExistingMDoorTagsConverted += plan.ExistingMDoorTagsConverted;
            total.AiTagsInView += plan.AiTagsInView;
            total.FinalAiTagsInView += plan.FinalAiTagsInView;
            total.DoorTagsCentred += plan.DoorTagsCentred;
            total.ExistingCentredRetained += plan.ExistingCentredRetained;
            total.ExistingTagsMoved += plan.ExistingTagsMoved;
            total.CentrePointFallbacks += plan.CentrePointFallbacks;
            total.FailedCentrePlacements += plan.FailedCentrePlacements;
            total.DoorTagsCreated += plan.DoorTagsCreated;
            total.DuplicateTagsPrevented += plan.DuplicateTagsPrevented;
            total.FailedTagPlacements += plan.FailedTagPlacements;

            if (plan.TaggingSkippedNoType)
                total.TaggingSkippedNoType = true;
            if (!string.IsNullOrEmpty(plan.TagLoadDiagnostics))
                total.TagLoadDiagnostics = plan.TagLoadDiagnostics;
            if (plan.TextVerificationPassed)
                total.TextVerificationPassed = true;
            if (!string.IsNullOrEmpty(plan.TagTypeUsed))
                total.TagTypeUsed = plan.TagTypeUsed;
            if (!string.IsNullOrEmpty(plan.AiTagSource))
                total.AiTagSource = plan.AiTagSource;
            if (!string.IsNullOrEmpty(plan.LoadedFamilyName))
                total.LoadedFamilyName = plan.LoadedFamilyName;
            total.AiTagLoadedBefore = total.AiTagLoadedBefore || plan.AiTagLoadedBefore;
        }

        /// <summary>
        /// Deletes sheets only when the number starts with CD-50-DR- and the name starts with CD
        /// DOOR PRESENTATION, both ignoring case. Needs an open transaction.
        /// </summary>
        private static void DeleteAiDoorPresentationSheets(Document doc)
        {
            List<ElementId> toDelete = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(vs => vs != null && !vs.IsTemplate
                    && vs.SheetNumber != null
                    && vs.Name != null
                    && vs.SheetNumber.StartsWith("CD-50-DR-", StringComparison.OrdinalIgnoreCase)
                    && vs.Name.StartsWith("CD DOOR PRESENTATION", StringComparison.OrdinalIgnoreCase))
                .Select(vs => vs.Id)
                .ToList();

            if (toDelete.Count > 0)
                doc.Delete(toDelete);
        }

        /// <summary>
        /// Deletes every non-template view whose name starts with the prefix, ignoring case.
        /// </summary>
        private static void DeleteViewsByPrefix(Document doc, string prefix)
        {
            List<ElementId> toDelete = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(v => v.Id)
                .ToList();

            if (toDelete.Count > 0)
                doc.Delete(toDelete);
        }

        /// <summary>
        /// Builds 'CD DOOR - ' plus the sanitized code and appends _1, _2 and so on until no view
        /// has that name, ignoring case. If 'CD DOOR - D3' and 'CD DOOR - D3_1' exist, the result
        /// is 'CD DOOR - D3_2'.
        /// </summary>
        private static string GetUniqueLegendViewName(Document doc, string displayMark)
        {
            string token = SanitizeViewToken(displayMark);
            if (string.IsNullOrWhiteSpace(token))
                token = "TYPE";

            string baseName = LegendViewProductionPrefix + token;
            string candidate = baseName;
            int i = 1;

            while (ViewNameExists(doc, candidate))
            {
                candidate = baseName + "_" + i.ToString();
                i++;
            }

            return candidate;
        }

        /// <summary>
        /// Replaces each run of characters other than letters, digits, underscore and hyphen with
        /// one underscore, collapses repeated underscores, trims them and upper-cases. ' d 3/a '
        /// gives 'D_3_A'. Blank input, or nothing left after cleaning, gives 'TYPE'.
        /// </summary>
        private static string SanitizeViewToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "TYPE";

            string cleaned = Regex.Replace(value.Trim(), @"[^\w\-]+", "_");
            cleaned = Regex.Replace(cleaned, @"_+", "_").Trim('_');
            return string.IsNullOrWhiteSpace(cleaned) ? "TYPE" : cleaned.ToUpperInvariant();
        }

        /// <summary>
        /// Scans every view, templates included, for a name equal to the given one, ignoring case.
        /// </summary>
        private static bool ViewNameExists(Document doc, string name)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tries prefix-001 to prefix-999 and returns the first number not used by any sheet; when
        /// none is free it returns prefix-999.
        /// </summary>
        private static string GetUniqueSheetNumber(Document doc, string prefix)
        {
            for (int i = 1; i < 1000; i++)
            {
                string candidate = prefix + "-" + i.ToString("000");
                bool exists = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Any(vs => vs.SheetNumber.Equals(candidate, StringComparison.OrdinalIgnoreCase));

                if (!exists)
                    return candidate;
            }

            return prefix + "-999";
        }

        /// <summary>
        /// Reads width and height from the built-in parameters, or from parameters named Width and
        /// Height, and rounds feet to whole millimetres, so 2.953 ft gives 900. Returns false when
        /// either is missing, not positive, or rounds to zero.
        /// </summary>
        private static bool TryGetDoorDimensionsMm(FamilySymbol symbol, out int widthMm, out int heightMm)
        {
            widthMm = 0;
            heightMm = 0;

            double? widthFeet = GetLengthParameterFeet(symbol, BuiltInParameter.GENERIC_WIDTH, "Width");
            double? heightFeet = GetLengthParameterFeet(symbol, BuiltInParameter.GENERIC_HEIGHT, "Height");

            if (!widthFeet.HasValue || !heightFeet.HasValue || widthFeet.Value <= 0 || heightFeet.Value <= 0)
                return false;

            widthMm = (int)Math.Round(widthFeet.Value * MmPerFoot);
            heightMm = (int)Math.Round(heightFeet.Value * MmPerFoot);
            return widthMm > 0 && heightMm > 0;
        }

        /// <summary>
        /// Accepts a parameter only when it stores a double and has a value. The built-in parameter
        /// is tried first, then the named one.
        /// </summary>
        private static double? GetLengthParameterFeet(Element element, BuiltInParameter builtIn, string fallbackName)
        {
            Parameter p = element.get_Parameter(builtIn);
            if (p != null && p.StorageType == StorageType.Double && p.HasValue)
                return p.AsDouble();

            p = element.LookupParameter(fallbackName);
            if (p != null && p.StorageType == StorageType.Double && p.HasValue)
                return p.AsDouble();

            return null;
        }

        /// <summary>
        /// Returns null for a missing or non-string parameter, which callers treat as blank.
        /// </summary>
        private static string GetParameterString(Element element, BuiltInParameter builtIn)
        {
            Parameter p = element.get_Parameter(builtIn);
            if (p == null || p.StorageType != StorageType.String)
                return null;
            return p.AsString();
        }

        /// <summary>
        /// Drops Z and normalises. Returns null for null input or a horizontal length below 1e-6,
        /// such as a vertical vector.
        /// </summary>
        private static XYZ FlattenNormalize(XYZ vector)
        {
            if (vector == null)
                return null;

            XYZ flat = new XYZ(vector.X, vector.Y, 0);
            if (flat.GetLength() < 1e-6)
                return null;
            return flat.Normalize();
        }

        /// <summary>
        /// Returns the wall's horizontal orientation, reversed when it points away from the door's
        /// facing (a negative dot product). Without a wall or a usable orientation it returns the
        /// facing; with no facing it returns the wall orientation.
        /// </summary>
        private static XYZ GetExteriorDirection(Wall hostWall, XYZ doorFacing)
        {
            XYZ facing = FlattenNormalize(doorFacing);
            if (hostWall == null)
                return facing;

            XYZ wallOrientation = FlattenNormalize(hostWall.Orientation);
            if (wallOrientation == null)
                return facing;

            if (facing == null)
                return wallOrientation;

            if (wallOrientation.DotProduct(facing) < 0)
                return wallOrientation.Multiply(-1.0);

            return wallOrientation;
        }

        /// <summary>
        /// Deletes the first drafting view whose name matches exactly, case included. Needs an open
        /// transaction.
        /// </summary>
        private static void DeleteDraftingViewByName(Document doc, string name)
        {
            ViewDrafting view = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewDrafting))
                .Cast<ViewDrafting>()
                .FirstOrDefault(v => v.Name == name);

            if (view != null)
                doc.Delete(view.Id);
        }

        /// <summary>
        /// Deletes the first sheet with exactly this name; any later sheet with the same name
        /// remains.
        /// </summary>
        private static void DeleteSheetByName(Document doc, string name)
        {
            ViewSheet sheet = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .FirstOrDefault(s => s.Name == name);

            if (sheet != null)
                doc.Delete(sheet.Id);
        }

        /// <summary>
        /// Deletes the detail lines, text notes and filled regions owned by the view, leaving other
        /// elements in place.
        /// </summary>
        private static void ClearViewAnnotations(Document doc, View view)
        {
            List<ElementId> ids = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .Where(e => e is DetailCurve || e is TextNote || e is FilledRegion)
                .Select(e => e.Id)
                .ToList();

            if (ids.Count > 0)
                doc.Delete(ids);
        }

        /// <summary>
        /// Draws a straight detail line. Line.CreateBound throws for points closer than Revit's
        /// short-curve tolerance.
        /// </summary>
        private static void DrawLine(Document doc, View view, XYZ start, XYZ end)
        {
            Line line = Line.CreateBound(start, end);
            doc.Create.NewDetailCurve(view, line);
        }

        /// <summary>
        /// Uses the given text type, or the document's default text type when it is null.
        /// </summary>
        private static void CreateText(Document doc, View view, TextNoteType textType, XYZ point, string text)
        {
            ElementId typeId = textType != null ? textType.Id : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            TextNote.Create(doc, view.Id, point, text, typeId);
        }

        /// <summary>
        /// Finds a text type by its new or legacy name. Otherwise duplicates baseType under the new
        /// name and sets its text size in feet when the size is writable. Returns null without a
        /// base type, and the base type itself when duplication does not yield a text type.
        /// </summary>
        private static TextNoteType GetOrCreateTextType(Document doc, TextNoteType baseType, string typeName, double textSizeFeet, string legacyTypeName = null)
        {
            if (baseType == null)
                return null;

            TextNoteType existing = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .FirstOrDefault(t => t != null && (t.Name == typeName || (!string.IsNullOrEmpty(legacyTypeName) && t.Name == legacyTypeName)));
            if (existing != null)
                return existing;

            TextNoteType t2 = baseType.Duplicate(typeName) as TextNoteType;
            if (t2 == null)
                return baseType;

            Parameter p = t2.get_Parameter(BuiltInParameter.TEXT_SIZE);
            if (p != null && !p.IsReadOnly)
                p.Set(textSizeFeet);

            return t2;
        }

        /// <summary>
        /// Tags each door visible in the plan with the Type Mark tag. It resolves or loads the tag
        /// family and checks on one door that the tag shows the Type Mark. It then keeps or creates
        /// one tag per door, deletes the rest, and centres each kept tag on its door without a
        /// leader. Returns false when the family is unavailable or verification fails, and true
        /// otherwise, including when no door is visible.
        /// </summary>
        private static bool TagDoorsInOriginalPlan(
            Document doc,
            ViewPlan originalPlanView,
            Dictionary<string, AiDoorGroup> groups,
            DoorTaggingSummary summary)
        {
            if (doc == null || originalPlanView == null || summary == null)
                return false;

            summary.RequiredTagFamily = "GalroLia_DoorTag_TypeMark";

            HashSet<ElementId> mappedDoorInstanceIds = new HashSet<ElementId>();
            if (groups != null)
            {
                foreach (AiDoorGroup group in groups.Values)
                {
                    if (group == null || string.IsNullOrWhiteSpace(group.DisplayMark)
                        || group.InstanceIds == null)
                        continue;

                    for (int i = 0; i < group.InstanceIds.Count; i++)
                    {
                        mappedDoorInstanceIds.Add(group.InstanceIds[i]);
                    }
                }
            }

            // Doors are those the view-scoped collector returns for this plan.
            List<FamilyInstance> visibleDoors = new FilteredElementCollector(doc, originalPlanView.Id)
                .OfCategory(BuiltInCategory.OST_Doors)
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Where(d => d != null)
                .ToList();

            // When groups exist, only doors of a grouped type are tagged; doors whose type had no
            // size stay untagged.
            if (mappedDoorInstanceIds.Count > 0)
            {
                visibleDoors = visibleDoors
                    .Where(d => mappedDoorInstanceIds.Contains(d.Id))
                    .ToList();
            }

            summary.VisibleDoors = visibleDoors.Count;

            if (visibleDoors.Count == 0)
                return true;

            // Checked before loading, so the summary can report whether the tag family was already
            // in the project.
            bool aiDoorLoadedBefore = PluginLibraryManager.FindLoadedDoorTypeMarkTag(doc) != null;
            summary.AiTagLoadedBefore = aiDoorLoadedBefore;

            string aiTagDiagnostics;
            string aiTagSource;
            FamilySymbol aiDoorTag = PluginLibraryManager.ResolveOrLoadFamilySymbol(
                doc,
                "GalroLia_DoorTag_TypeMark",
                "Tags",
                "GalroLia_DoorTag_TypeMark.rfa",
                out aiTagDiagnostics,
                out aiTagSource);

            summary.TagLoadDiagnostics = aiTagDiagnostics;
            summary.AiTagSource = aiTagSource ?? "Not found";

            if (aiDoorTag == null)
            {
                summary.TaggingSkippedNoType = true;
                summary.TextVerificationPassed = false;
                summary.TagTypeUsed = "GalroLia_DoorTag_TypeMark (not loaded)";
                return false;
            }

            // An inactive symbol is activated before any tag of it is created.
            if (!aiDoorTag.IsActive)
                aiDoorTag.Activate();

            summary.LoadedFamilyName = aiDoorTag.Family != null ? aiDoorTag.Family.Name : aiDoorTag.Name;
            summary.TagTypeUsed = summary.LoadedFamilyName + " : " + aiDoorTag.Name;
            summary.TagTypeCount = 1;

            // Verification runs before any existing tag is touched, so a tag family that fails
            // leaves current door tags as they are.
            if (!VerifyAiDoorTagDisplaysTypeMark(doc, originalPlanView, aiDoorTag, visibleDoors, summary))
            {
                summary.TextVerificationPassed = false;
                return false;
            }

            summary.TextVerificationPassed = true;

            // Collected after verification, so a probe tag created there is found here and becomes
            // that door's canonical tag.
            Dictionary<ElementId, List<IndependentTag>> tagsByHost = CollectDoorTagsGroupedByHost(doc, originalPlanView);
            summary.ExistingDoorTags = 0;
            foreach (KeyValuePair<ElementId, List<IndependentTag>> entry in tagsByHost)
            {
                if (entry.Value != null)
                    summary.ExistingDoorTags += entry.Value.Count;
                if (entry.Value != null && entry.Value.Count > 1)
                    summary.DuplicateDoorTagGroups++;
            }

            HashSet<ElementId> visibleDoorIdSet = new HashSet<ElementId>();
            for (int i = 0; i < visibleDoors.Count; i++)
            {
                if (visibleDoors[i] != null)
                    visibleDoorIdSet.Add(visibleDoors[i].Id);
            }

            Dictionary<ElementId, IndependentTag> canonicalTagByDoor = new Dictionary<ElementId, IndependentTag>();
            HashSet<ElementId> tagsCreatedThisRun = new HashSet<ElementId>();
            // Doors are handled in the helper's stable view order, so the result does not depend
            // on collector order.
            List<Element> visibleDoorsOrdered = AnnotationPlacementUtils.SortElementsStable(
                originalPlanView,
                visibleDoors.Cast<Element>());

            ElementId preferredTagFamilyId = aiDoorTag.Family != null
                ? aiDoorTag.Family.Id
                : ElementId.InvalidElementId;

            for (int i = 0; i < visibleDoorsOrdered.Count; i++)
            {
                FamilyInstance door = visibleDoorsOrdered[i] as FamilyInstance;
                if (door == null)
                    continue;

                summary.DoorsProcessed++;

                List<IndependentTag> existingTags = tagsByHost.ContainsKey(door.Id)
                    ? tagsByHost[door.Id]
                    : new List<IndependentTag>();
                if (existingTags == null)
                    existingTags = new List<IndependentTag>();
                // Invalid tags are dropped before a canonical tag is chosen.
                existingTags = existingTags.Where(t => t != null && t.IsValidObject).ToList();

                // An existing tag of the preferred family wins; otherwise the tag nearest the door
                // is kept and retyped below.
                IndependentTag canonicalTag = SelectCanonicalAiDoorTag(
                    door,
                    existingTags,
                    aiDoorTag,
                    preferredTagFamilyId);

                // A door with no tag at all gets one created at its centre, projected onto the
                // plan and without a leader.
                if (canonicalTag == null)
                {
                    XYZ createAt = GetDoorTagCentrePoint(door, originalPlanView);
                    if (createAt == null)
                    {
                        summary.FailedCentrePlacements++;
                        continue;
                    }

                    createAt = AnnotationPlacementUtils.ProjectPointToViewPlane(originalPlanView, createAt);
                    canonicalTag = IndependentTag.Create(
                        doc,
                        aiDoorTag.Id,
                        originalPlanView.Id,
                        new Reference(door),
                        false,
                        TagOrientation.Horizontal,
                        createAt);

                    if (canonicalTag != null)
                    {
                        summary.AiTagsCreated++;
                        summary.DoorTagsCreated++;
                        summary.MissingAiTagsCreated++;
                        tagsCreatedThisRun.Add(canonicalTag.Id);
                    }
                }

                if (canonicalTag == null)
                {
                    summary.FailedTagPlacements++;
                    continue;
                }

                // A kept tag of another family is switched to the preferred type. If it showed a
                // size or belonged to an M door tag family, it counts as a legacy conversion in
                // both counters.
                if (!IsAiDoorTagType(canonicalTag, aiDoorTag, preferredTagFamilyId))
                {
                    bool wasLegacy = IsLegacySizeFormatDoorTag(canonicalTag) || IsMDoorTagFamily(canonicalTag);
                    try
                    {
                        canonicalTag.ChangeTypeId(aiDoorTag.Id);
                        summary.TagsChangedToPreferredType++;
                        if (wasLegacy)
                        {
                            summary.LegacySizeFormatTagsConverted++;
                            summary.ExistingMDoorTagsConverted++;
                        }
                    }
                    catch
                    {
                        summary.FailedTagPlacements++;
                        continue;
                    }
                }

                // Every other tag on this door is deleted; deletion failures are ignored.
                for (int t = 0; t < existingTags.Count; t++)
                {
                    IndependentTag dupTag = existingTags[t];
                    if (dupTag == null || !dupTag.IsValidObject || dupTag.Id == canonicalTag.Id)
                        continue;

                    bool wasDupLegacy = IsLegacySizeFormatDoorTag(dupTag) || IsMDoorTagFamily(dupTag);
                    try
                    {
                        doc.Delete(dupTag.Id);
                        summary.DuplicateDoorTagsRemoved++;
                        summary.DuplicateTagsPrevented++;
                        if (wasDupLegacy)
                        {
                            summary.LegacySizeFormatTagsConverted++;
                            summary.ExistingMDoorTagsConverted++;
                        }
                    }
                    catch
                    {
                    }
                }

                canonicalTagByDoor[door.Id] = canonicalTag;
            }

            // Regenerating here lets tag heads reflect type changes before centring; errors are
            // ignored.
            try
            {
                doc.Regenerate();
            }
            catch
            {
            }

            // The tolerance is 1 paper millimetre, turned into model feet for this plan's scale.
            double toleranceFeet = AnnotationPlacementUtils.PaperMmToModelFeet(originalPlanView, 1.0);

            for (int i = 0; i < visibleDoorsOrdered.Count; i++)
            {
                FamilyInstance door = visibleDoorsOrdered[i] as FamilyInstance;
                if (door == null || !canonicalTagByDoor.ContainsKey(door.Id))
                    continue;

                IndependentTag tag = canonicalTagByDoor[door.Id];
                if (tag == null || !tag.IsValidObject)
                {
                    summary.FailedCentrePlacements++;
                    continue;
                }

                bool usedFallback;
                XYZ centreTarget = GetDoorTagCentrePoint(door, originalPlanView, out usedFallback);
                if (centreTarget == null)
                {
                    summary.FailedCentrePlacements++;
                    continue;
                }

                if (usedFallback)
                    summary.CentrePointFallbacks++;

                XYZ currentHead = GetTagCurrentHeadPoint(tag, originalPlanView);
                // A tag already within tolerance of the centre is left in place and only loses its
                // leader.
                bool alreadyCentred = currentHead != null
                    && currentHead.DistanceTo(centreTarget) <= toleranceFeet;

                if (alreadyCentred)
                {
                    TryDisableDoorTagLeader(tag);
                    summary.DoorTagsCentred++;
                    if (!tagsCreatedThisRun.Contains(tag.Id))
                        summary.ExistingCentredRetained++;
                    continue;
                }

                // A tag that cannot be moved counts as a failed centre placement and keeps its
                // current position and leader.
                if (!MoveDoorTagToCentre(doc, tag, centreTarget, currentHead))
                {
                    summary.FailedCentrePlacements++;
                    continue;
                }

                TryDisableDoorTagLeader(tag);
                summary.DoorTagsCentred++;
                if (!tagsCreatedThisRun.Contains(tag.Id))
                    summary.ExistingTagsMoved++;
            }

            try
            {
                doc.Regenerate();
            }
            catch
            {
            }

            // The final count includes every tag of the preferred family in the view, including
            // tags on doors outside this run.
            summary.AiTagsInView = CountAiDoorTagsInView(doc, originalPlanView, aiDoorTag, preferredTagFamilyId);
            summary.FinalAiTagsInView = summary.AiTagsInView;

            return true;
        }

        /// <summary>
        /// Proves the tag family shows the Type Mark by reading the text of a tag on one probe
        /// door. That tag is an existing preferred-family tag if present, otherwise a new one at
        /// the door centre. Returns false with a message when there is no probe, no mark, no tag,
        /// or text that differs from the mark after bracket stripping, ignoring case.
        /// </summary>
        private static bool VerifyAiDoorTagDisplaysTypeMark(
            Document doc,
            ViewPlan originalPlanView,
            FamilySymbol preferredDoorTagType,
            List<FamilyInstance> visibleDoors,
            DoorTaggingSummary summary)
        {
            FamilyInstance probeDoor = null;
            for (int i = 0; i < visibleDoors.Count; i++)
            {
                FamilyInstance door = visibleDoors[i];
                if (door == null || door.Symbol == null)
                    continue;

                string mark = NormalizeTypeMarkBrackets(
                    GetParameterString(door.Symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK));
                if (!string.IsNullOrWhiteSpace(mark))
                {
                    probeDoor = door;
                    break;
                }
            }

            // If no visible door has a mark, the first visible door is used, and it then fails the
            // blank-mark check below.
            if (probeDoor == null && visibleDoors.Count > 0)
                probeDoor = visibleDoors[0];

            if (probeDoor == null || probeDoor.Symbol == null)
            {
                summary.VerificationMessage = "No visible door available for tag-text verification.";
                return false;
            }

            string expectedTypeMark = NormalizeTypeMarkBrackets(
                GetParameterString(probeDoor.Symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK));

            if (string.IsNullOrWhiteSpace(expectedTypeMark))
            {
                summary.VerificationMessage = "Probe door has blank Type Mark; cannot verify GalroLia_DoorTag_TypeMark.";
                return false;
            }

            ElementId aiFamilyId = preferredDoorTagType.Family != null
                ? preferredDoorTagType.Family.Id
                : ElementId.InvalidElementId;

            IndependentTag probeTag = null;
            bool createdProbe = false;

            Dictionary<ElementId, List<IndependentTag>> tagsByHost =
                CollectDoorTagsGroupedByHost(doc, originalPlanView);
            if (tagsByHost.ContainsKey(probeDoor.Id))
            {
                List<IndependentTag> existing = tagsByHost[probeDoor.Id];
                for (int i = 0; i < existing.Count; i++)
                {
                    if (IsAiDoorTagType(existing[i], preferredDoorTagType, aiFamilyId))
                    {
                        probeTag = existing[i];
                        break;
                    }
                }
            }

            if (probeTag == null)
            {
                XYZ probeCentre = GetDoorTagCentrePoint(probeDoor, originalPlanView);
                if (probeCentre == null)
                {
                    summary.VerificationMessage = "Could not resolve probe door centre.";
                    return false;
                }

                probeTag = IndependentTag.Create(
                    doc,
                    preferredDoorTagType.Id,
                    originalPlanView.Id,
                    new Reference(probeDoor),
                    false,
                    TagOrientation.Horizontal,
                    probeCentre);
                createdProbe = probeTag != null;
            }

            if (probeTag == null)
            {
                summary.VerificationMessage = "Could not create probe AI door tag.";
                return false;
            }

            try
            {
                // Regeneration makes Revit compute TagText for a newly created tag.
                doc.Regenerate();
            }
            catch
            {
            }

            string tagText = "";
            try
            {
                tagText = probeTag.TagText;
            }
            catch
            {
                tagText = "";
            }

            // The comparison ignores case and one pair of brackets, so tag text '(D4)' matches the
            // mark 'D4'.
            bool markMatches = string.Equals(
                NormalizeTypeMarkBrackets(tagText),
                expectedTypeMark,
                StringComparison.OrdinalIgnoreCase);

            summary.VerificationExpectedText = expectedTypeMark;
            summary.VerificationActualText = tagText ?? "";

            if (!markMatches)
            {
                summary.VerificationMessage = "GalroLia_DoorTag_TypeMark does not appear to display Type Mark correctly";
                return false;
            }

            // A created probe tag is not deleted; the tagging loop later finds it as the door's
            // existing tag.
            if (createdProbe)
            {
                summary.MissingAiTagsCreated = 0;
            }

            return true;
        }

        /// <summary>
        /// True for the exact preferred type, any type of the preferred family, or any family the
        /// library manager recognises by name as a Type Mark door tag.
        /// </summary>
        private static bool IsAiDoorTagType(
            IndependentTag tag,
            FamilySymbol preferredDoorTagType,
            ElementId aiFamilyId)
        {
            if (tag == null || preferredDoorTagType == null)
                return false;

            if (tag.GetTypeId() == preferredDoorTagType.Id)
                return true;

            FamilySymbol sym = tag.Document != null
                ? tag.Document.GetElement(tag.GetTypeId()) as FamilySymbol
                : null;
            if (sym == null || sym.Family == null)
                return false;

            if (aiFamilyId != ElementId.InvalidElementId && sym.Family.Id == aiFamilyId)
                return true;

            return PluginLibraryManager.IsDoorTypeMarkTagFamily(sym.Family.Name);
        }

        /// <summary>
        /// Matches family names 'M Door Tag' and 'M_Door Tag' ignoring case, and any name equal to
        /// 'MDoorTag' once spaces are removed, such as 'M  Door Tag'.
        /// </summary>
        private static bool IsMDoorTagFamily(IndependentTag tag)
        {
            if (tag == null || tag.Document == null)
                return false;

            FamilySymbol sym = tag.Document.GetElement(tag.GetTypeId()) as FamilySymbol;
            if (sym == null || sym.Family == null)
                return false;

            string fam = sym.Family.Name ?? "";
            return fam.Equals("M Door Tag", StringComparison.OrdinalIgnoreCase)
                || fam.Equals("M_Door Tag", StringComparison.OrdinalIgnoreCase)
                || fam.Replace(" ", "").Equals("MDoorTag", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the tag's category id with the Door Tags built-in category value.
        /// </summary>
        private static bool IsDoorTagCategory(IndependentTag tag)
        {
            if (tag == null || tag.Category == null)
                return false;
            return tag.Category.Id.Value == (long)BuiltInCategory.OST_DoorTags;
        }

        /// <summary>
        /// Maps each tagged door's id to its door-category tags in the view. Tags whose tagged
        /// element cannot be resolved or is not a door are left out.
        /// </summary>
        private static Dictionary<ElementId, List<IndependentTag>> CollectDoorTagsGroupedByHost(
            Document doc,
            View originalPlanView)
        {
            Dictionary<ElementId, List<IndependentTag>> map = new Dictionary<ElementId, List<IndependentTag>>();
            if (doc == null || originalPlanView == null)
                return map;

            IList<Element> tagElements = new FilteredElementCollector(doc, originalPlanView.Id)
                .OfClass(typeof(IndependentTag))
                .WhereElementIsNotElementType()
                .ToElements();

            for (int i = 0; i < tagElements.Count; i++)
            {
                IndependentTag tag = tagElements[i] as IndependentTag;
                if (tag == null || !IsDoorTagCategory(tag))
                    continue;

                ElementId hostId = AnnotationPlacementUtils.GetTaggedLocalElementId(tag);
                if (hostId == null || hostId == ElementId.InvalidElementId)
                    continue;

                FamilyInstance host = doc.GetElement(hostId) as FamilyInstance;
                if (host == null || host.Category == null
                    || host.Category.Id.Value != (long)BuiltInCategory.OST_Doors)
                    continue;

                if (!map.ContainsKey(hostId))
                    map[hostId] = new List<IndependentTag>();

                map[hostId].Add(tag);
            }

            return map;
        }

        /// <summary>
        /// Returns the first valid tag of the preferred family. Otherwise returns the valid tag
        /// whose point location is nearest the door's insertion point; a tag without a point
        /// location counts as distance 0 and beats any located tag. Ties keep the earlier tag.
        /// Returns null when there are no tags.
        /// </summary>
        private static IndependentTag SelectCanonicalAiDoorTag(
            FamilyInstance door,
            List<IndependentTag> doorTags,
            FamilySymbol preferredDoorTagType,
            ElementId aiFamilyId)
        {
            if (door == null || doorTags == null || doorTags.Count == 0 || preferredDoorTagType == null)
                return null;

            for (int i = 0; i < doorTags.Count; i++)
            {
                IndependentTag tag = doorTags[i];
                if (tag == null || !tag.IsValidObject)
                    continue;

                if (IsAiDoorTagType(tag, preferredDoorTagType, aiFamilyId))
                    return tag;
            }

            XYZ doorPoint = null;
            LocationPoint doorLoc = door.Location as LocationPoint;
            if (doorLoc != null)
                doorPoint = doorLoc.Point;

            IndependentTag best = null;
            double bestDist = double.MaxValue;
            for (int i = 0; i < doorTags.Count; i++)
            {
                IndependentTag tag = doorTags[i];
                if (tag == null || !tag.IsValidObject)
                    continue;

                double dist = 0;
                if (doorPoint != null)
                {
                    LocationPoint loc = tag.Location as LocationPoint;
                    if (loc != null && loc.Point != null)
                        dist = loc.Point.DistanceTo(doorPoint);
                }

                if (best == null || dist < bestDist)
                {
                    best = tag;
                    bestDist = dist;
                }
            }

            return best;
        }

        /// <summary>
        /// True when the tag's current text reads as a size such as '900x2100'; an exception while
        /// reading the text counts as false.
        /// </summary>
        private static bool IsLegacySizeFormatDoorTag(IndependentTag tag)
        {
            if (tag == null)
                return false;

            try
            {
                string text = tag.TagText;
                if (!string.IsNullOrWhiteSpace(text) && IsSizeLikeTypeMark(text))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Counts door-category tags in the view that IsAiDoorTagType accepts. An exception during
        /// collection returns the count reached so far.
        /// </summary>
        private static int CountAiDoorTagsInView(
            Document doc,
            View view,
            FamilySymbol preferredDoorTagType,
            ElementId aiFamilyId)
        {
            if (doc == null || view == null)
                return 0;

            int count = 0;
            try
            {
                IList<Element> tagElements = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(IndependentTag))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < tagElements.Count; i++)
                {
                    IndependentTag tag = tagElements[i] as IndependentTag;
                    if (tag == null || !IsDoorTagCategory(tag))
                        continue;

                    if (IsAiDoorTagType(tag, preferredDoorTagType, aiFamilyId))
                        count++;
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Same as the overload below, discarding the fallback flag.
        /// </summary>
        private static XYZ GetDoorTagCentrePoint(FamilyInstance door, ViewPlan planView)
        {
            bool usedFallback;
            return GetDoorTagCentrePoint(door, planView, out usedFallback);
        }

        /// <summary>
        /// Returns a tag point for the door, projected onto the plan's view plane. It uses the
        /// centre of the door's bounding box in this view, or else the insertion point and then the
        /// model bounding-box centre, setting usedFallback. Returns null when none can be found.
        /// </summary>
        private static XYZ GetDoorTagCentrePoint(FamilyInstance door, ViewPlan planView, out bool usedFallback)
        {
            usedFallback = false;
            if (door == null || planView == null)
                return null;

            XYZ centre = null;

            // Primary: door bounding-box centre in this view.
            BoundingBoxXYZ bb = null;
            try
            {
                bb = door.get_BoundingBox(planView);
            }
            catch
            {
            }

            if (bb != null)
            {
                centre = (bb.Min + bb.Max) * 0.5;
            }
            else
            {
                usedFallback = true;
                // Fallback: door location, then model bounding box.
                LocationPoint loc = door.Location as LocationPoint;
                if (loc != null && loc.Point != null)
                {
                    centre = loc.Point;
                }
                else
                {
                    BoundingBoxXYZ modelBb = null;
                    try
                    {
                        modelBb = door.get_BoundingBox(null);
                    }
                    catch
                    {
                    }

                    if (modelBb != null)
                        centre = (modelBb.Min + modelBb.Max) * 0.5;
                }
            }

            if (centre == null)
                return null;

            return AnnotationPlacementUtils.ProjectPointToViewPlane(planView, centre);
        }

        /// <summary>
        /// Returns the tag's current head: TagHeadPosition when readable, otherwise the centre of
        /// the tag's box in the view, then in the model. Returns null when all of these fail.
        /// </summary>
        private static XYZ GetTagCurrentHeadPoint(IndependentTag tag, View view)
        {
            if (tag == null)
                return null;

            try
            {
                XYZ head = tag.TagHeadPosition;
                if (head != null)
                    return head;
            }
            catch
            {
            }

            BoundingBoxXYZ bb = null;
            try
            {
                bb = tag.get_BoundingBox(view);
            }
            catch
            {
            }

            if (bb == null)
            {
                try
                {
                    bb = tag.get_BoundingBox(null);
                }
                catch
                {
                }
            }

            if (bb == null)
                return null;

            return (bb.Min + bb.Max) * 0.5;
        }

        /// <summary>
        /// Sets the head position directly. If that throws, it moves the whole tag by the offset
        /// from its current head, reading the head now when none was passed. A zero offset counts
        /// as success.
        /// </summary>
        private static bool MoveDoorTagToCentre(
            Document doc,
            IndependentTag tag,
            XYZ centre,
            XYZ currentHead)
        {
            if (doc == null || tag == null || centre == null)
                return false;

            try
            {
                tag.TagHeadPosition = centre;
                return true;
            }
            catch
            {
            }

            if (currentHead == null)
                currentHead = GetTagCurrentHeadPoint(tag, null);

            if (currentHead == null)
                return false;

            XYZ delta = centre - currentHead;
            if (delta.GetLength() < 1e-9)
                return true;

            try
            {
                ElementTransformUtils.MoveElement(doc, tag.Id, delta);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the leader when present. Errors are ignored, so a tag that refuses the change
        /// keeps its leader.
        /// </summary>
        private static void TryDisableDoorTagLeader(IndependentTag tag)
        {
            if (tag == null)
                return;

            try
            {
                if (tag.HasLeader)
                    tag.HasLeader = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the merged tagging totals, verification texts and skip flags, then the tag load
        /// diagnostics when present.
        /// </summary>
        private static void AppendDoorTaggingSummary(StringBuilder log, DoorTaggingSummary summary)
        {
            if (log == null || summary == null)
                return;

            log.AppendLine("DOOR V2 AUTO-TAGGING");
            log.AppendLine("--------------------");
            log.AppendLine("Door V2 auto-tagging module: Active");
            log.AppendLine("requiredDoorTagFamily=" + summary.RequiredTagFamily);
            log.AppendLine("aiDoorTagAlreadyLoaded=" + (summary.AiTagLoadedBefore ? "Yes" : "No"));
            log.AppendLine("aiDoorTagLoadedFrom=" + summary.AiTagSource);
            log.AppendLine("internalLoadedFamilyName=" + summary.LoadedFamilyName);
            log.AppendLine("tagTextVerificationPassed=" + (summary.TextVerificationPassed ? "Yes" : "No"));
            log.AppendLine("tagVerificationMessage=" + summary.VerificationMessage);
            log.AppendLine("tagVerificationExpected=" + summary.VerificationExpectedText);
            log.AppendLine("tagVerificationActual=" + summary.VerificationActualText);
            log.AppendLine("originalPlan=" + summary.OriginalPlanName);
            log.AppendLine("doorsVisibleInOriginalPlan=" + summary.VisibleDoors);
            log.AppendLine("existingMDoorTagsConverted=" + summary.ExistingMDoorTagsConverted);
            log.AppendLine("duplicateDoorTagsRemoved=" + summary.DuplicateDoorTagsRemoved);
            log.AppendLine("missingAiDoorTagsCreated=" + summary.MissingAiTagsCreated);
            log.AppendLine("finalAiDoorTagsInOriginalPlan=" + summary.FinalAiTagsInView);
            log.AppendLine("doorTagsCentred=" + summary.DoorTagsCentred);
            log.AppendLine("existingCentredTagsRetained=" + summary.ExistingCentredRetained);
            log.AppendLine("existingTagsMovedToCentre=" + summary.ExistingTagsMoved);
            log.AppendLine("centrePointFallbacksUsed=" + summary.CentrePointFallbacks);
            log.AppendLine("failedCentrePlacements=" + summary.FailedCentrePlacements);
            log.AppendLine("existingDoorTagsFound=" + summary.ExistingDoorTags);
            log.AppendLine("doorTagGroupsWithDuplicates=" + summary.DuplicateDoorTagGroups);
            log.AppendLine("legacySizeFormatTagsConverted=" + summary.LegacySizeFormatTagsConverted);
            log.AppendLine("tagsChangedToPreferredType=" + summary.TagsChangedToPreferredType);
            log.AppendLine("doorTagsCreated=" + summary.DoorTagsCreated);
            log.AppendLine("duplicateTagsPrevented=" + summary.DuplicateTagsPrevented);
            log.AppendLine("failedTagPlacements=" + summary.FailedTagPlacements);
            log.AppendLine("taggingSkippedNoType=" + (summary.TaggingSkippedNoType ? "Yes" : "No"));
            log.AppendLine("taggingSkippedNotPlan=" + (summary.TaggingSkippedNotPlan ? "Yes" : "No"));

            if (!string.IsNullOrEmpty(summary.TagLoadDiagnostics))
            {
                log.AppendLine("TAG LOAD DIAGNOSTICS");
                log.AppendLine(summary.TagLoadDiagnostics);
            }
        }

        /// <summary>
        /// One door type with its code, size in millimetres, family and type names, and instance
        /// count and ids. Representative is the type id; RepresentativeDoor is the first instance
        /// met, used to frame and isolate the section. LegendViewName, Unsupported and SourceViewId
        /// are filled during view creation, and SourceViewId stays invalid when no view was made.
        /// </summary>
        private class AiDoorGroup
        {
            public string DisplayMark;
            public int Width;
            public int Height;
            public string Family;
            public string Type;
            public int Quantity;
            public string LegendViewName;
            public bool UsedFallbackCode;
            public bool Unsupported;
            public string CodeSource;
            public ElementId Representative;
            public ElementId RepresentativeDoor;
            public List<ElementId> InstanceIds;
            public ElementId SourceViewId = ElementId.InvalidElementId;
        }

        /// <summary>
        /// Working row for code assignment. It holds the original and planned Type Mark, the action
        /// taken, and flags that decide whether a code must be generated and which summary counters
        /// it adds to.
        /// </summary>
        private class DoorTypeCodeRow
        {
            public ElementId Symbol;
            public string Family;
            public string TypeName;
            public int Width;
            public int Height;
            public int Quantity;
            public string OriginalTypeMark;
            public string NewTypeMark;
            public string Action;
            public bool NeedsGeneration;
            public bool WasSizeLike;
            public bool DuplicateCorrected;
        }

        /// <summary>
        /// Counts from code assignment plus the fingerprint status, written to the log.
        /// WriteFailures holds one text per failed Type Mark write.
        /// </summary>
        private class DoorCodeSummary
        {
            public int DoorTypesProcessed;
            public int PreservedCount;
            public int CodesGenerated;
            public int SizeLikeReplaced;
            public int BracketedNormalised;
            public int DuplicateCodesCorrected;
            public int WriteFailed;
            public bool DoorPresentationDataChanged;
            public string Mode = "Standardize";
            public string PresentationStatus = "";
            public List<string> WriteFailures = new List<string>();
        }

        /// <summary>
        /// Per-plan or merged tagging counters and texts. Several counters overlap: one created tag
        /// adds to AiTagsCreated, DoorTagsCreated and MissingAiTagsCreated.
        /// </summary>
        private class DoorTaggingSummary
        {
            public int VisibleDoors;
            public int DoorsProcessed;
            public int TagTypeCount;
            public int ExistingMDoorTagsConverted;
            public int DuplicateDoorTagsRemoved;
            public int MissingAiTagsCreated;
            public int AiTagsInView;
            public int FinalAiTagsInView;
            public int DoorTagsCentred;
            public int ExistingCentredRetained;
            public int ExistingTagsMoved;
            public int CentrePointFallbacks;
            public int FailedCentrePlacements;
            public int ExistingDoorTags;
            public int DuplicateDoorTagGroups;
            public int LegacySizeFormatTagsConverted;
            public int TagsChangedToPreferredType;
            public int AiTagsCreated;
            public int DoorTagsCreated;
            public int DuplicateTagsPrevented;
            public int FailedTagPlacements;
            public bool AiTagLoadedBefore;
            public string LoadedFamilyName = "";
            public string AiTagSource = "";
            public string TagTypeUsed = "";
            public string OriginalPlanName = "";
            public string RequiredTagFamily = "GalroLia_DoorTag_TypeMark";
            public bool TaggingSkippedNoType;
            public string TagLoadDiagnostics = "";
            public bool TextVerificationPassed;
            public string VerificationMessage = "";
            public string VerificationExpectedText = "";
            public string VerificationActualText = "";
            public bool TaggingSkippedNotPlan;
        }
    }
}
