/*
 * Assigns door codes to door types, builds one cropped section view per coded type, and then tags
 * doors on eligible floor plans in a Revit document. Execute drives the whole run. After a
 * code-mode prompt, one transaction group writes Type Marks and builds the DoorGroup rows. The
 * same group also removes stale legend views and sheets, creates or reuses sections, regenerates,
 * tightens their horizontal crops, isolates them and stores a SHA-1 fingerprint of the door data
 * in extensible storage. Output registration, marker hiding and plan tagging run afterwards, each
 * in its own transaction, so a failure there leaves the committed presentation in place. Counters
 * from every phase gather in small result classes and in a StringBuilder log written to a
 * timestamped file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Canonical command entry for GALROLIA Door Legend + Door Presentation.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Automatic)]
    public class DoorLegendCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Name of the drafting view that ResolveLegendView creates and DrawLegendTable clears.
        /// DeletePreviousLegendArtifacts deletes any drafting view with exactly this name at the
        /// start of a run.
        /// </summary>
        private const string LegendViewName = "GALROLIA Door Legend V2";
        /// <summary>Pre-rename V2 views/sheets left in project models (delete on next run).</summary>
        private const string LegendViewNameLegacy = "AI Door Legend V2";
        /// <summary>
        /// Sheet names are matched with plain ==, so the match is case-sensitive and a renamed copy
        /// of the sheet survives DeleteSheetByName. TryCreateLegendSheet gives new sheets the
        /// current name.
        /// </summary>
        private const string LegendSheetName = "GALROLIA Door Legend V2 Sheet";
        private const string LegendSheetNameLegacy = "AI Door Legend V2 Sheet";
        /// <summary>
        /// Views whose names start with this prefix, ignoring case, count as plugin-managed in
        /// RemoveDuplicateDoorLegendViews and in the reuse check of Execute, even when they are not
        /// in the output registry. FindExistingDoorLegendView matches this prefix plus the
        /// sanitized code exactly.
        /// </summary>
        private const string LegendViewPrefix = "AI_DOOR_LEGEND_";
        /// <summary>
        /// New section views are named with this prefix by GetUniqueLegendViewName, so code D3
        /// gives "CD DOOR - D3". Execute makes dimensions visible on views under both this prefix
        /// and LegendViewPrefix.
        /// </summary>
        private const string LegendViewProductionPrefix = "CD DOOR - ";
        /// <summary>
        /// Millimetres per international foot. Revit stores lengths in feet, so every millimetre
        /// value is divided by this to reach model units, and every feet value is multiplied by it
        /// for the logs.
        /// </summary>
        private const double MmPerFoot = 304.8;
        /// <summary>
        /// Legend table column widths and heights, in feet of drafting-view space. DrawLegendTable
        /// puts the column lines at x = 0, 1.4, 5.0 and 7.8, and a table of n rows is 1.0 + 2.6·n
        /// feet tall.
        /// </summary>
        private const double ColMark = 1.4;
        private const double ColGraphic = 3.6;
        private const double ColInfo = 2.8;
        private const double TitleHeight = 1.0;
        private const double RowHeight = 2.6;
        /// <summary>
        /// Box that DrawSymbolicDoorGraphic fits a door outline into. The smaller of the two fit
        /// ratios is used, so width and height keep their proportions.
        /// </summary>
        private const double GraphicBoxWidth = 3.2;
        private const double GraphicBoxHeight = 1.9;

        private const double CropMarginFt = 0.49212598425196846; // 150 mm
        /// <summary>
        /// Each margin is kept twice: in millimetres for the crop audit and in feet for geometry.
        /// The feet value is mm ÷ 304.8, so 600 mm gives 1.9685 ft. Changing one without the other
        /// makes the logged figures disagree with the crop that was applied.
        /// </summary>
        private const double ProvisionalHorizontalSafetyMarginMm = 600.0;
        private const double ProvisionalHorizontalSafetyMarginFt = 1.9685039370078738; // 600 mm
        private const double FinalVisibleGeometryMarginMm = 200.0;
        private const double FinalVisibleGeometryMarginFt = 0.6561679790026247; // 200 mm
        private const double FallbackHorizontalMarginMm = 300.0;
        private const double FallbackHorizontalMarginFt = 0.9842519685039369; // 300 mm
        /// <summary>
        /// Smallest clearance, in paper millimetres, between visible door geometry and each side of
        /// the refined crop. TryRefineDoorLegendHorizontalCrop multiplies it by the view scale, so
        /// it is 150 mm of model space at 1:50 and 300 mm at 1:100.
        /// </summary>
        private const double MinHorizontalClearancePaperMm = 3.0;
        private const double CropBottomMarginFt = 0.49212598425196846; // 150 mm
        /// <summary>
        /// Doors wider than 2500 mm or taller than 2800 mm take their crop bottom from the host
        /// wall base instead of the lowest sill candidate; see ResolveCropBottomZ.
        /// </summary>
        private const int GarageWidthThresholdMm = 2500;
        private const int LargeDoorHeightThresholdMm = 2800;

        /// <summary>
        /// Offset of the section plane beyond the wall face, and the extra margin above the door
        /// head, in TryCreateDoorLegendSection. ResolveCropBottomZ also lowers the crop bottom by
        /// this amount.
        /// </summary>
        private const double ElevationPlaneOffsetFt = 0.49212598425196846; // 150 mm
        /// <summary>
        /// Section depth along the crop box Z axis. The near side is a thin 0.08 ft slab. The far
        /// side is the host wall width plus 0.25 ft (76.2 mm), so the depth grows with wall
        /// thickness.
        /// </summary>
        private const double ElevationViewFrontDepthFt = 0.08;
        private const double ElevationViewBackDepthMarginFt = 0.25; // min 76 mm
        /// <summary>
        /// Extensible storage identity of the door-data fingerprint. ReadDoorV2Fingerprint looks
        /// the schema up by this GUID and reads the field by this name. Changing either makes
        /// earlier stored fingerprints unreadable, and the next run then reports the door data as
        /// changed.
        /// </summary>
        private const string DoorV2FingerprintSchemaName = "RevitAI_DoorV2PresentationFingerprint";
        private const string DoorV2FingerprintFieldName = "Fingerprint";
        /// <summary>
        /// Door code modes returned by TryPromptDoorCodeMode. Execute and ApplyDoorTypeMarks treat
        /// every value other than DoorCodeModePreserve as Standardize.
        /// </summary>
        private const int DoorCodeModeStandardize = 1;
        private const int DoorCodeModePreserve = 2;
        /// <summary>
        /// Tag family name that TagDoorsInOriginalPlan resolves or loads, and that the tagging
        /// summary reports as required.
        /// </summary>
        private const string DoorTagFamilyName = "GalroLia_DoorTag_TypeMark";
        private static readonly Guid DoorV2FingerprintSchemaGuid = new Guid("8F3C2A11-6B4E-4D9A-9C71-2E5A8B0D4F22");
        /// <summary>
        /// Matches a Type Mark that is only a size: two numbers joined by x, X or ×, with an
        /// optional mm or m unit. "900x2100", "0.9 X 2.1 m" and "900 × 2100mm" match; "D1" and
        /// "D900x2100" do not. Marks like these are never kept as door codes and are counted as
        /// replaced.
        /// </summary>
        private static readonly Regex SizeLikeTypeMarkRegex = new Regex(@"^\s*\d+(\.\d+)?\s*[xX×]\s*\d+(\.\d+)?(\s*(mm|MM|m|M))?\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Last chosen mode, held in a static field so it outlives a single command run while the
        /// assembly stays loaded. TryPromptDoorCodeMode uses it to pick the dialog's default
        /// button; a value of 0 or below falls back to Standardize.
        /// </summary>
        private static int s_sessionDoorCodeMode = 1;

        /// <summary>
        /// Runs the whole door presentation. All view creation and Type Mark writing happens inside
        /// one TransactionGroup that is assimilated only at the end, so an exception in any of
        /// those phases undoes all of them. Registration, marker hiding and tagging follow in
        /// separate transactions whose errors are swallowed or logged, so they cannot remove the
        /// presentation. Returns Cancelled only when the code-mode dialog is dismissed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData);
            Document doc = uidoc.Document;
            // The active view is captured once, before any transaction. It is the fallback plan
            // for tagging, and its name seeds the tagging summary.
            View activeView = doc.ActiveView;
            ElementId activeViewId = activeView != null ? activeView.Id : ElementId.InvalidElementId;
            View activeViewAtStart = activeView;

            StringBuilder log = new StringBuilder();
            DoorPresentationRunResult run = new DoorPresentationRunResult();
            // The log path is fixed before any work starts, so the success path and the fatal
            // catch both write to the same timestamped file.
            run.LogPath = CreateDoorLogPath();
            Stopwatch totalSw = Stopwatch.StartNew();
            DoorTaggingSummary taggingSummary = new DoorTaggingSummary();
            taggingSummary.OriginalPlanName = activeView != null ? activeView.Name : "(none)";
            if (activeViewId == ElementId.InvalidElementId)
                taggingSummary.SkippedNotPlan = true;
            DoorCodeAssignmentResult codeAssignment = new DoorCodeAssignmentResult();

            try
            {
                // Counts project-wide door collections for the performance log; CollectDoors runs
                // once per command.
                run.DoorCollectionCount = 1;
                List<FamilyInstance> doors = CollectDoors(doc, activeViewAtStart);
                run.DoorInstanceCount = doors.Count;

                // With no door instances, nothing in the model is changed and the command still
                // reports success.
                if (doors.Count == 0)
                {
                    GalroLiaUi.ShowInfo("Door Legend V2", "No doors found in project.");
                    return Result.Succeeded;
                }

                int doorCodeMode;
                // The dialog runs before any transaction starts, so cancelling leaves the document
                // untouched.
                if (!TryPromptDoorCodeMode(out doorCodeMode))
                    return Result.Cancelled;
                // Storing the choice makes it the default button the next time the command runs in
                // this session.
                s_sessionDoorCodeMode = doorCodeMode;
                codeAssignment.Mode = doorCodeMode == DoorCodeModePreserve
                    ? "Preserve"
                    : "Standardize";

                // Read before Type Marks are rewritten, so the later comparison is between last
                // run's stored fingerprint and this run's resulting door data.
                string oldFingerprint = ReadDoorV2Fingerprint(doc);
                Dictionary<string, DoorGroup> groups = null;
                List<DoorGroup> orderedGroups = null;
                string fingerprint = "";
                bool doorDataChanged = true;
                // Every model change from here to Assimilate is merged into one undo step. The
                // catch below rolls the whole group back on any exception.
                using (TransactionGroup group = new TransactionGroup(doc, "GALROLIA Door Legend and Presentation"))
                {
                    group.Start();
                    try
                    {
                        using (Transaction tx = new Transaction(doc, "Assign Door V2 Type Marks"))
                        {
                            tx.Start();
                            // Type Marks must be written before the groups are built.
                            // BuildDoorGroupsBySymbol reads ALL_MODEL_TYPE_MARK from each type, so
                            // running it in the same transaction after the writes gives each group
                            // its new code rather than the old mark.
                            ApplyDoorTypeMarks(doc, doors, doorCodeMode, codeAssignment);
                            groups = BuildDoorGroupsBySymbol(doors, doc);
                            tx.Commit();
                        }
                        // Empty when no door type has a positive width and height. Rolling the
                        // group back here also undoes the Type Mark writes.
                        if (groups == null || groups.Count == 0)
                        {
                            group.RollBack();
                            GalroLiaUi.ShowInfo("Door Legend V2", "No door types with writable Type Marks were available.");
                            return Result.Succeeded;
                        }
                        run.DoorGroupCount = groups.Count;
                        // Groups with a blank code get no view; this happens when a Type Mark
                        // write failed and the original mark was blank. ParseDoorCodeSortKey
                        // orders D-codes by number, so D2, D10 and EX1 sort as 2, 10 and
                        // int.MaxValue. Ties fall back to size, names and type id, keeping the
                        // order stable between runs.
                        orderedGroups = groups.Values
                            .Where(g => !string.IsNullOrWhiteSpace(g.Code))
                            .OrderBy(g => ParseDoorCodeSortKey(g.Code))
                            .ThenBy(g => g.Width)
                            .ThenBy(g => g.Height)
                            .ThenBy(g => g.Family, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(g => g.TypeName, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(g => g.RepresentativeTypeId.IntegerValue)
                            .ToList();
                        // A missing stored fingerprint counts as changed. The presentation is
                        // rebuilt either way; the flag only changes the status text.
                        fingerprint = BuildDoorV2Fingerprint(orderedGroups);
                        doorDataChanged = string.IsNullOrEmpty(oldFingerprint) ||
                                          !string.Equals(oldFingerprint, fingerprint, StringComparison.Ordinal);
                        codeAssignment.DoorDataChanged = doorDataChanged;
                        codeAssignment.PresentationStatus = doorDataChanged
                            ? "Updated because door data changed"
                            : "Rebuilt with no door-data changes";

                        int totalExistingDoorViews = 0;
                        int viewsCreatedThisRun = 0;
                        int viewsReusedThisRun = 0;
                        int duplicateViewsRemoved = 0;
                        // Old drafting legend views and sheets, and surplus managed source views,
                        // are removed before any section is created or reused. This leaves
                        // FindExistingDoorLegendView at most one managed view per code.
                        using (Transaction tx = new Transaction(doc, "Delete previous AI door presentation sheets"))
                        {
                            tx.Start();
                            DeletePreviousLegendArtifacts(doc);
                            duplicateViewsRemoved = RemoveDuplicateDoorLegendViews(doc, orderedGroups, log);
                            totalExistingDoorViews = CountDoorLegendViews(doc);
                            tx.Commit();
                        }
                        // The first section view type in collector order is used for every new
                        // source view. Without one, the exception reaches the catch below and the
                        // whole group rolls back.
                        ViewFamilyType sectionType = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewFamilyType))
                            .Cast<ViewFamilyType>()
                            .FirstOrDefault(f => f.ViewFamily == ViewFamily.Section);
                        if (sectionType == null)
                            throw new Exception("No section view type found in project.");

                        Stopwatch sourceSw = Stopwatch.StartNew();
                        // One transaction creates or reuses a section for each ordered group. A
                        // group whose section cannot be built is marked UsedSymbolicFallback, and
                        // every later phase skips it.
                        using (Transaction tx = new Transaction(doc, "Create or reuse AI door legend source views"))
                        {
                            tx.Start();
                            foreach (DoorGroup g in orderedGroups)
                            {
                                // The preferred name is chosen before the existing-view lookup; a
                                // reused view then overwrites it with its own name.
                                string sanitizedName = GalroLiaLegendViewNames.PreferExistingDoorLegendName(name => ViewNameExists(doc, name), g.Code);
                                g.ViewName = sanitizedName;

                                // An exact prefixed name wins; otherwise the oldest view whose
                                // extracted code matches is returned. See
                                // FindExistingDoorLegendView.
                                ViewSection existingView = FindExistingDoorLegendView(doc, g.Code);
                                // A view found by code is reused only if it still frames this
                                // group's representative door; a view left from the type that held
                                // the code before is replaced.
                                if (existingView != null && !DoorLegendViewFramesDoor(existingView, doc.GetElement(g.RepresentativeDoorId) as FamilyInstance))
                                {
                                    // Only registry-owned views, or views carrying
                                    // LegendViewPrefix, are deleted here. A user's view that
                                    // matched by code is dropped from reuse but stays in the
                                    // model.
                                    if (GalroLiaOutputRegistry.IsGalroLiaOwned(existingView)
                                        || (existingView.Name != null && existingView.Name.StartsWith(LegendViewPrefix, StringComparison.OrdinalIgnoreCase)))
                                        SafeDeleteGalroLiaLegendView(doc, existingView, log);
                                    existingView = null;
                                }
                                if (existingView != null)
                                {
                                    g.SourceViewId = existingView.Id;
                                    g.ViewName = existingView.Name;
                                    g.UsedSymbolicFallback = false;
                                    run.RealSourceViewCount++;
                                    viewsReusedThisRun++;
                                }
                                else
                                {
                                    // A new section needs a name that clashes with no existing
                                    // view. GetUniqueLegendViewName appends _1, _2 and so on to
                                    // "CD DOOR - " plus the sanitized code.
                                    if (ViewNameExists(doc, g.ViewName))
                                        g.ViewName = GetUniqueLegendViewName(doc, g.Code);

                                    FamilyInstance representative = doc.GetElement(g.RepresentativeDoorId) as FamilyInstance;
                                    ViewSection section;
                                    // TryCreateDoorLegendSection returns false when the door has
                                    // no bounding box, no positive size or horizontal facing, or a
                                    // host wall without a straight location line.
                                    if (representative != null && TryCreateDoorLegendSection(doc, sectionType.Id, representative, g, out section))
                                    {
                                        g.SourceViewId = section.Id;
                                        g.UsedSymbolicFallback = false;
                                        run.RealSourceViewCount++;
                                        viewsCreatedThisRun++;
                                    }
                                    else
                                    {
                                        // Marked groups keep their code and quantity but get no
                                        // presentation item, crop, isolation or registration.
                                        g.UsedSymbolicFallback = true;
                                        run.UnsupportedGroupCount++;
                                    }
                                }
                            }

                            tx.Commit();
                        }
                        sourceSw.Stop();
                        run.SourceViewCreationDurationMs = sourceSw.ElapsedMilliseconds;

                        // The inventory block records how many views existed, were created, reused
                        // or removed in this run.
                        log.AppendLine();
                        log.AppendLine("DOOR PROJECT INVENTORY");
                        log.AppendLine("----------------------");
                        log.AppendLine("projectDoorInstances=" + doors.Count);
                        log.AppendLine("distinctDoorTypes=" + orderedGroups.Count);
                        log.AppendLine("legendViewsExisting=" + totalExistingDoorViews);
                        log.AppendLine("legendViewsCreated=" + viewsCreatedThisRun);
                        log.AppendLine("legendViewsReused=" + viewsReusedThisRun);
                        log.AppendLine("duplicateLegendViewsRemoved=" + duplicateViewsRemoved);
                        // firstRunComplete is yes only when every ordered group got a real
                        // section, whether reused or newly created.
                        log.AppendLine("firstRunComplete=" + (run.RealSourceViewCount >= orderedGroups.Count ? "yes" : "no"));
                        log.AppendLine("DoorSecondRunRequired=no");

                        // Regenerating after the sections exist lets the crop step below read
                        // view-specific bounding boxes from the new views.
                        using (Transaction tx = new Transaction(doc, "Regenerate door legend source views"))
                        {
                            tx.Start();
                            doc.Regenerate();
                            run.ExplicitRegenerateCount++;
                            tx.Commit();
                        }

                        Stopwatch cropSw = Stopwatch.StartNew();
                        // Crop refinement has its own transaction, and each view's result is
                        // logged. When refinement returns before setting CropBox (null arguments
                        // or no crop box), the provisional crop stays.
                        using (Transaction tx = new Transaction(doc, "Refine AI door legend horizontal crops"))
                        {
                            tx.Start();
                            foreach (DoorGroup g in orderedGroups)
                            {
                                if (g.UsedSymbolicFallback || g.SourceViewId == ElementId.InvalidElementId)
                                    continue;

                                ViewSection section = doc.GetElement(g.SourceViewId) as ViewSection;
                                FamilyInstance rep = doc.GetElement(g.RepresentativeDoorId) as FamilyInstance;
                                if (section == null || rep == null)
                                    continue;

                                DoorCropRefinementResult cropResult;
                                TryRefineDoorLegendHorizontalCrop(doc, section, rep, g, out cropResult);
                                AppendDoorHorizontalCropAudit(log, cropResult);
                            }

                            tx.Commit();
                        }

                        // A second regeneration makes the refined crops take effect before the
                        // isolation step works on the same views.
                        using (Transaction tx = new Transaction(doc, "Regenerate refined door legend crops"))
                        {
                            tx.Start();
                            doc.Regenerate();
                            run.ExplicitRegenerateCount++;
                            tx.Commit();
                        }
                        cropSw.Stop();
                        run.CropRefinementDurationMs = cropSw.ElapsedMilliseconds;
                        // Fixed at one, because only the regeneration after refinement is counted
                        // here; ExplicitRegenerateCount counts both regenerations.
                        run.CropRefinementRegenerateCount = 1;

                        Stopwatch isolationSw = Stopwatch.StartNew();
                        // Each real source view is passed to the isolation helper with its
                        // representative door; the hidden-element totals feed the performance log.
                        using (Transaction tx = new Transaction(doc, "Isolate AI door legend source views"))
                        {
                            tx.Start();
                            foreach (DoorGroup g in orderedGroups)
                            {
                                if (g.UsedSymbolicFallback || g.SourceViewId == ElementId.InvalidElementId)
                                    continue;

                                ViewSection section = doc.GetElement(g.SourceViewId) as ViewSection;
                                FamilyInstance rep = doc.GetElement(g.RepresentativeDoorId) as FamilyInstance;
                                if (section == null || rep == null)
                                    continue;

                                run.IsolationElementCollectorCount++;
                                DoorIsolationResult isolation;
                                DoorSourceViewIsolation.IsolateSourceView(doc, section, rep, out isolation);
                                isolation.DoorCode = g.Code;
                                run.TotalElementsHidden += isolation.ElementHiddenCount;
                                // A view counts as isolated when isolation passed or when the
                                // representative door is at least still visible.
                                if (isolation.IsolationPassed || isolation.RepresentativeDoorVisible)
                                    run.IsolatedSourceViewCount++;
                                DoorSourceViewIsolation.AppendIsolationAudit(log, isolation);
                            }

                            tx.Commit();
                        }
                        isolationSw.Stop();
                        run.IsolationDurationMs = isolationSw.ElapsedMilliseconds;

                        // Presentation items are built only for groups with a real source view.
                        // The section's scale is copied for the per-item log.
                        List<DoorPresentationItem> doorItems = new List<DoorPresentationItem>();
                        foreach (DoorGroup doorGroup in orderedGroups)
                        {
                            if (doorGroup.UsedSymbolicFallback || doorGroup.SourceViewId == ElementId.InvalidElementId)
                                continue;

                            DoorPresentationItem presentationItem = new DoorPresentationItem();
                            presentationItem.Code = doorGroup.Code;
                            presentationItem.SourceViewId = doorGroup.SourceViewId;
                            presentationItem.SourceViewName = doorGroup.ViewName;
                            presentationItem.RepresentativeDoorId = doorGroup.RepresentativeDoorId;
                            presentationItem.Quantity = doorGroup.Qty;
                            presentationItem.FamilyName = doorGroup.Family;
                            presentationItem.TypeName = doorGroup.TypeName;
                            presentationItem.WidthMm = doorGroup.Width;
                            presentationItem.HeightMm = doorGroup.Height;
                            presentationItem.UsedSymbolicFallback = false;

                            ViewSection section = doc.GetElement(doorGroup.SourceViewId) as ViewSection;
                            if (section != null)
                            {
                                presentationItem.OriginalScale = section.Scale;
                                presentationItem.SelectedScale = section.Scale;
                            }

                            doorItems.Add(presentationItem);
                        }

                        // Dimension visibility is applied under both name prefixes, which covers
                        // new "CD DOOR - " sections and older prefixed views.
                        using (Transaction tx = new Transaction(doc, "Ensure Dimensions visible on door legend views"))
                        {
                            tx.Start();
                            GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(doc, LegendViewProductionPrefix, log);
                            GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(doc, LegendViewPrefix, log);
                            tx.Commit();
                        }

                        AppendDoorPresentationDataFromPlaceable(doc, doorItems, log);

                        log.AppendLine();
                        // No sheets are created here. An empty sheet result with SummaryPassed
                        // true is merged, so SheetCount and PlacedViewCount stay 0 in the
                        // performance block.
                        log.AppendLine("sheetCreationSkipped=centralizedToSheetAI");
                        log.AppendLine("placeableLegendViews=" + doorItems.Count);
                        DoorPresentationRunResult sheetRun = new DoorPresentationRunResult();
                        sheetRun.SummaryPassed = true;
                        sheetRun.SheetCount = 0;
                        sheetRun.PlacedViewCount = 0;
                        MergeSheetRun(run, sheetRun);
                        // Stored last inside the group, so the fingerprint is persisted only when
                        // every earlier phase succeeded and the group is assimilated.
                        using (Transaction tx = new Transaction(doc, "Store Door V2 presentation fingerprint"))
                        {
                            tx.Start();
                            SaveDoorV2Fingerprint(doc, fingerprint);
                            tx.Commit();
                        }

                        group.Assimilate();
                    }
                    catch
                    {
                        // Rolls back only while the group is still open. The exception is rethrown
                        // to the outer catch, which logs it and returns Failed.
                        if (group.GetStatus() == TransactionStatus.Started)
                            group.RollBack();
                        throw;
                    }
                }

                // Post-commit: register door-presentation legend sources as owned outputs.
                try
                {
                    // Each source view is registered under kind "DoorLegend", which the
                    // legend-view collector reads on later runs. Schedules under either name are
                    // registered too. Any failure is swallowed because the presentation is already
                    // committed.
                    using (Transaction regTx = new Transaction(
                        doc, "GalroLia — Register Door Presentation Outputs"))
                    {
                        regTx.Start();
                        string regNote;
                        if (orderedGroups != null)
                        {
                            for (int gi = 0; gi < orderedGroups.Count; gi++)
                            {
                                DoorGroup g = orderedGroups[gi];
                                if (g == null) continue;
                                if (g.SourceViewId == null || g.SourceViewId == ElementId.InvalidElementId) continue;
                                string regName;
                                GalroLiaOutputRegistry.TryRegister(
                                    doc, g.SourceViewId, "DoorLegend",
                                    "DoorLegendV2", out regName);
                            }
                        }
                        GalroLiaOutputRegistry.TryRegisterByExactName(
                            doc,
                            "GALROLIA Door Schedule",
                            "DoorSchedule",
                            "DoorLegendV2", out regNote);
                        GalroLiaOutputRegistry.TryRegisterByExactName(
                            doc, "AI Door Schedule",
                            "DoorSchedule",
                            "DoorLegendV2", out regNote);
                        regTx.Commit();
                    }
                }
                catch { }

                // ---- Silent hide of source markers on floor plans + elevations ----
                // Failures are swallowed (presentation already created).
                if (!GalroLiaOneClickContext.SilentExecution && orderedGroups != null)
                {
                    try
                    {
                        // Marker hiding is skipped in silent runs. The ids are every group's real
                        // source view, reused or new, and the currently active plan is passed as
                        // context.
                        List<ElementId> srcIds = new List<ElementId>();
                        for (int gi = 0; gi < orderedGroups.Count; gi++)
                        {
                            DoorGroup g = orderedGroups[gi];
                            if (g == null) continue;
                            if (g.SourceViewId == null || g.SourceViewId == ElementId.InvalidElementId) continue;
                            srcIds.Add(g.SourceViewId);
                        }
                        using (Transaction hideTx = new Transaction(
                            doc, "Hide door legend markers on plans and sections"))
                        {
                            hideTx.Start();
                            ViewPlan hidePlanCtx = doc.ActiveView as ViewPlan;
                            Stopwatch hideSw = Stopwatch.StartNew();
                            int hiddenCt = GalroLiaReferenceMarkerVisibility.HideInternalPresentationMarkersOnDocumentationViews(
                                doc, srcIds, hidePlanCtx, log);
                            hideSw.Stop();
                            if (log != null)
                            {
                                log.AppendLine("DoorSourceMarkerCount=" + srcIds.Count);
                                log.AppendLine("DoorMarkerCleanupMs=" + hideSw.ElapsedMilliseconds);
                                log.AppendLine("DoorMarkersHidden=" + hiddenCt);
                            }
                            hideTx.Commit();
                        }
                    }
                    catch { }
                }

                // ---- Door V2 auto-tagging module ----
                try
                {
                    // One transaction covers tagging on every plan. If any plan fails, tags on all
                    // plans roll back while the presentation stays.
                    using (Transaction taggingTx = new Transaction(doc, "Door V2 Auto Tagging"))
                    {
                        taggingTx.Start();
                        List<ViewPlan> eligibleFloorPlans = GalroLiaReferenceMarkerVisibility.GetEligibleArchitecturalFloorPlans(
                            doc,
                            activeViewAtStart as ViewPlan);
                        // When the helper finds no eligible plan, the plan active at the start is
                        // used, provided it is a supported plan view.
                        if (eligibleFloorPlans.Count == 0 && activeViewAtStart is ViewPlan &&
                            AnnotationPlacementUtils.IsSupportedPlanView(activeViewAtStart))
                        {
                            eligibleFloorPlans.Add(activeViewAtStart as ViewPlan);
                        }

                        // A single plan returning false clears this flag and causes the rollback
                        // below.
                        bool taggingPassed = true;
                        if (eligibleFloorPlans.Count == 0)
                        {
                            taggingSummary.SkippedNotPlan = true;
                            log.AppendLine("TAGGING skipped: no eligible documented floor plans.");
                        }
                        else
                        {
                            log.AppendLine();
                            log.AppendLine("DOOR PLAN TAGGING");
                            log.AppendLine("-----------------");

                            for (int pi = 0; pi < eligibleFloorPlans.Count; pi++)
                            {
                                ViewPlan taggingPlan = eligibleFloorPlans[pi];
                                if (taggingPlan == null || !AnnotationPlacementUtils.IsSupportedPlanView(taggingPlan))
                                    continue;

                                DoorTaggingSummary planSummary = new DoorTaggingSummary();
                                planSummary.OriginalPlanName = taggingPlan.Name ?? "";
                                // Receives the type-keyed groups, whose DoorIds restrict tagging
                                // to doors that received a code.
                                bool planPassed = TagDoorsInOriginalPlan(doc, taggingPlan, groups, planSummary);
                                MergeDoorTaggingSummary(taggingSummary, planSummary);

                                log.AppendLine("Plan=" + planSummary.OriginalPlanName);
                                log.AppendLine("visibleDoors=" + planSummary.VisibleDoorCount);
                                log.AppendLine("tagsCreated=" + planSummary.DoorTagsCreated);
                                log.AppendLine("tagsReused=" + planSummary.ExistingCentredTagsRetained);
                                log.AppendLine("duplicatesPrevented=" + planSummary.DuplicateTagsPrevented);
                                if (!planPassed)
                                    taggingPassed = false;
                            }
                        }

                        // When no plan is eligible, taggingPassed stays true and the empty
                        // transaction is committed.
                        if (taggingPassed)
                        {
                            taggingTx.Commit();
                        }
                        else
                        {
                            taggingTx.RollBack();
                            log.AppendLine("TAGGING rolled back (presentation preserved).");
                            if (!string.IsNullOrEmpty(taggingSummary.LoadDiagnostics))
                                log.AppendLine(taggingSummary.LoadDiagnostics);
                        }
                    }
                }
                catch (Exception taggingEx)
                {
                    // Tagging errors are logged and counted, but they never change the command's
                    // result.
                    log.AppendLine("TAGGING ERROR (presentation preserved)=" + taggingEx);
                    taggingSummary.FailedTagPlacements++;
                }

                totalSw.Stop();
                run.TotalDurationMs = totalSw.ElapsedMilliseconds;

                // The performance block is written first because it also sets
                // run.PerformancePassed.
                AppendDoorPerformance(log, run);
                AppendDoorCodeAssignment(log, codeAssignment);
                AppendDoorTaggingSummary(log, taggingSummary);
                WriteDoorLog(run.LogPath, log);

                string taggingNote = string.Empty;
                if (!string.IsNullOrEmpty(taggingSummary.VerificationMessage))
                    taggingNote = "\n- Verification note: " + taggingSummary.VerificationMessage;

                string performanceText =
                    "Door Legend V2 completed." +
                    "\n- Real door views created: " + run.RealSourceViewCount +
                    "\n- Isolated source views: " + run.IsolatedSourceViewCount +
                    "\n- Presentation sheets: " + run.SheetCount +
                    "\n- Placed views: " + run.PlacedViewCount +
                    "\n- Unsupported groups: " + run.UnsupportedGroupCount +
                    "\n- Duration ms: " + run.TotalDurationMs +
                    "\n- Log: " + run.LogPath +
                    "\n\nDoor presentation status: " + codeAssignment.PresentationStatus +
                    "\n- Door code mode: " + codeAssignment.Mode +
                    "\n- Door types processed: " + codeAssignment.DoorTypesProcessed +
                    "\n- Existing codes preserved: " + codeAssignment.CodesPreserved +
                    "\n- Codes generated: " + codeAssignment.CodesGenerated +
                    "\n- Size-like Type Marks replaced: " + codeAssignment.SizeLikeReplaced +
                    "\n- Bracketed codes normalised: " + codeAssignment.BracketedNormalised +
                    "\n- Duplicate codes corrected: " + codeAssignment.DuplicateCorrected +
                    "\n- Type Marks that could not be written: " + codeAssignment.TypeMarksWriteFailed +
                    "\n- Door presentation data changed: " + (codeAssignment.DoorDataChanged ? "Yes" : "No") +
                    "\n\nDoor V2 auto-tagging module: Active" +
                    "\n- Required door tag family: " + taggingSummary.RequiredTagFamily +
                    "\n- AI Door Tag already loaded: " + (taggingSummary.TagAlreadyLoaded ? "Yes" : "No") +
                    "\n- AI Door Tag loaded from: " + taggingSummary.TagLoadedFrom +
                    "\n- Internal loaded family name: " + taggingSummary.LoadedFamilyName +
                    "\n- Tag-text verification passed: " + (taggingSummary.TagTextVerificationPassed ? "Yes" : "No") +
                    "\n- Original plan: " + taggingSummary.OriginalPlanName +
                    "\n- Doors visible in original plan: " + taggingSummary.VisibleDoorCount +
                    "\n- Existing M Door Tags converted: " + taggingSummary.MDoorTagsConverted +
                    "\n- Duplicate door tags removed: " + taggingSummary.DuplicateDoorTagsRemoved +
                    "\n- Missing AI Door Tags created: " + taggingSummary.MissingTagsCreated +
                    "\n- Final AI Door Tags in original plan: " + taggingSummary.FinalTagsInPlan +
                    "\n- Door tags centred: " + taggingSummary.TagsCentred +
                    "\n- Existing centred tags retained: " + taggingSummary.ExistingCentredTagsRetained +
                    "\n- Existing tags moved to centre: " + taggingSummary.ExistingTagsMovedToCentre +
                    "\n- Centre-point fallbacks used: " + taggingSummary.CentrePointFallbacksUsed +
                    "\n- Failed centre placements: " + taggingSummary.FailedCentrePlacements +
                    "\n- Tagging skipped because no tag type: " + (taggingSummary.SkippedNoTagType ? "Yes" : "No") +
                    taggingNote;

                // Only a short notice is shown to the user; the detailed counts go to the log
                // file.
                GalroLiaUi.ShowTransient("Door documentation complete");

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // On the fatal path, timing and the exception are logged, the message is handed
                // back to Revit, and Failed is returned.
                totalSw.Stop();
                run.TotalDurationMs = totalSw.ElapsedMilliseconds;
                run.FailureReason = ex.Message;
                log.AppendLine("FATAL=" + ex);
                AppendDoorPerformance(log, run);
                WriteDoorLog(run.LogPath, log);
                message = ex.Message;
                GalroLiaUi.ShowFailure("Door Legend V2", ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Copies a sheet-phase result into the main run. Counts, durations and title-block names
        /// are overwritten, and regenerate counts are added. The log path is replaced only when the
        /// sheet result has one, and the sheet result's items are appended.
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
            if (!string.IsNullOrEmpty(sheetRun.LogPath))
                run.LogPath = sheetRun.LogPath;

            if (sheetRun.Items != null && sheetRun.Items.Count > 0)
                run.Items.AddRange(sheetRun.Items);
        }

        /// <summary>
        /// Writes the performance block and sets run.PerformancePassed as a side effect. The run
        /// passes only when at least one view was placed, at least one sheet exists and no failure
        /// reason was recorded. Otherwise the reason logged is the exception message, or
        /// IncompletePlacement when there was none.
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
            bool performancePassed =
                run.PlacedViewCount > 0 &&
                run.SheetCount > 0 &&
                string.IsNullOrEmpty(run.FailureReason);
            run.PerformancePassed = performancePassed;
            log.AppendLine("performancePassed=" + (performancePassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (performancePassed ? string.Empty : (run.FailureReason ?? "IncompletePlacement")));
            log.AppendLine();
        }

        /// <summary>
        /// Builds DoorPresentationSheets_yyyyMMdd_HHmmss.txt in a subfolder of the temp directory,
        /// creating the folder if needed. Two runs within the same second get the same path, and
        /// the later write replaces the earlier file.
        /// </summary>
        private static string CreateDoorLogPath()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RevitAIPlugin");
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "DoorPresentationSheets_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        }

        /// <summary>
        /// Any IO error is swallowed, so writing the log can never turn a finished run into a
        /// failure.
        /// </summary>
        private static void WriteDoorLog(string path, StringBuilder log)
        {
            try
            {
                System.IO.File.WriteAllText(path, log.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Collects every door instance in the whole document through one project-wide collector,
        /// excluding door types.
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
        /// Returns true with a mode, or false when the user cancels. Silent one-click runs show no
        /// dialog and use the context's mode, mapping every value other than 2 to Standardize.
        /// Otherwise the dialog's default button follows the last choice made in the session.
        /// </summary>
        private static bool TryPromptDoorCodeMode(out int codeMode)
        {
            codeMode = s_sessionDoorCodeMode <= 0 ? DoorCodeModeStandardize : s_sessionDoorCodeMode;

            if (GalroLiaOneClickContext.SilentExecution)
            {
                codeMode = GalroLiaOneClickContext.DoorWindowCodeMode;
                if (codeMode != DoorCodeModePreserve)
                    codeMode = DoorCodeModeStandardize;
                return true;
            }

            int selectedMode = codeMode;
            // The choice is captured in selectedMode because a lambda cannot assign the out
            // parameter directly.
            bool chosen = GalroLiaUi.RunUserChoiceThenResume(() =>
            {
                TaskDialog dlg = new TaskDialog("Door Legend V2");
                dlg.MainInstruction = "Door code management";
                dlg.MainContent = "Type Mark on each door type is the authoritative door code for plan tags and presentation.";
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Standardize door types as D1, D2, D3...");
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Preserve valid existing Type Marks and generate missing codes");
                dlg.CommonButtons = TaskDialogCommonButtons.Cancel;
                dlg.DefaultButton = selectedMode == DoorCodeModePreserve
                    ? TaskDialogResult.CommandLink2
                    : TaskDialogResult.CommandLink1;

                TaskDialogResult choice = dlg.Show();
                if (choice == TaskDialogResult.CommandLink1)
                {
                    selectedMode = DoorCodeModeStandardize;
                    return true;
                }
                if (choice == TaskDialogResult.CommandLink2)
                {
                    selectedMode = DoorCodeModePreserve;
                    return true;
                }
                // Cancel, or closing the dialog, returns false, and Execute then returns
                // Cancelled.
                return false;
            });
            codeMode = selectedMode;
            return chosen;
        }

        /// <summary>
        /// Builds one DoorGroup per door type, keyed by the type's id as a string. Doors whose type
        /// lacks a positive width and height are left out, so they get no code, view or tag. The
        /// first door met becomes the representative. Qty counts the instances and DoorIds lists
        /// them, so four doors of one type give Qty 4.
        /// </summary>
        private static Dictionary<string, DoorGroup> BuildDoorGroupsBySymbol(List<FamilyInstance> allDoors, Document doc)
        {
            Dictionary<string, DoorGroup> map = new Dictionary<string, DoorGroup>();
            if (allDoors == null)
                return map;

            foreach (FamilyInstance door in allDoors)
            {
                if (door == null)
                    continue;

                FamilySymbol symbol = door.Symbol;
                if (symbol == null)
                    continue;

                if (doc != null)
                {
                    // Re-fetching the type from the document returns it as it stands after the
                    // Type Mark writes made earlier in the same transaction.
                    FamilySymbol current = doc.GetElement(symbol.Id) as FamilySymbol;
                    if (current != null)
                        symbol = current;
                }

                int widthMm;
                int heightMm;
                if (!TryGetDoorDimensionsMm(symbol, out widthMm, out heightMm))
                    continue;

                string key = symbol.Id.IntegerValue.ToString();
                string typeMark = GetParameterString(symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK);
                // Surrounding brackets are stripped, so a Type Mark of "(D4)" gives code D4.
                string normalizedTypeMark = NormalizeTypeMarkBrackets(typeMark);
                string family = symbol.Family != null ? symbol.Family.Name : "";
                string typeName = symbol.Name ?? "";

                if (!map.ContainsKey(key))
                {
                    map[key] = new DoorGroup
                    {
                        Code = normalizedTypeMark ?? "",
                        Width = widthMm,
                        Height = heightMm,
                        Family = family,
                        TypeName = typeName,
                        Qty = 0,
                        TypeMarkWasBlank = string.IsNullOrWhiteSpace(normalizedTypeMark),
                        DisplayMarkSource = "TypeMark",
                        RepresentativeTypeId = symbol.Id,
                        RepresentativeDoorId = door.Id,
                        DoorIds = new List<ElementId>()
                    };
                }

                map[key].Qty++;
                map[key].DoorIds.Add(door.Id);
                // All doors under one key share the same type, so these assignments repeat the
                // values the group was created with.
                if (widthMm > 0)
                    map[key].Width = widthMm;
                if (heightMm > 0)
                    map[key].Height = heightMm;
            }

            return map;
        }

        /// <summary>
        /// Gives every door type with a positive size a code and writes it to the type's Type Mark.
        /// Types are ordered by width, height, family, type name and id, so numbering follows size.
        /// Standardize numbers every type, so 810×2040, 910×2040 and 910×2340 become D1, D2 and D3.
        /// Preserve keeps each valid mark the first time it appears in that order and generates
        /// codes for blank, size-like or repeated marks.
        /// </summary>
        private static void ApplyDoorTypeMarks(Document doc, List<FamilyInstance> allDoors, int codeMode, DoorCodeAssignmentResult result)
        {
            if (doc == null || allDoors == null || result == null)
                return;

            Dictionary<ElementId, DoorSymbolCodeInfo> uniqueSymbols = new Dictionary<ElementId, DoorSymbolCodeInfo>();
            foreach (FamilyInstance door in allDoors)
            {
                if (door == null || door.Symbol == null)
                    continue;

                FamilySymbol symbol = door.Symbol;
                // Later doors of a type already seen only raise its DoorCount.
                if (uniqueSymbols.ContainsKey(symbol.Id))
                {
                    uniqueSymbols[symbol.Id].DoorCount++;
                    continue;
                }

                int widthMm;
                int heightMm;
                if (!TryGetDoorDimensionsMm(symbol, out widthMm, out heightMm))
                    continue;

                string family = symbol.Family != null ? symbol.Family.Name : "";
                string typeName = symbol.Name ?? "";
                uniqueSymbols[symbol.Id] = new DoorSymbolCodeInfo
                {
                    SymbolId = symbol.Id,
                    Family = family,
                    TypeName = typeName,
                    Width = widthMm,
                    Height = heightMm,
                    DoorCount = 1,
                    OriginalTypeMark = GetParameterString(symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK)
                };
            }

            List<DoorSymbolCodeInfo> orderedSymbols = uniqueSymbols.Values
                .OrderBy(s => s.Width)
                .ThenBy(s => s.Height)
                .ThenBy(s => s.Family, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.TypeName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.SymbolId.IntegerValue)
                .ToList();
            result.DoorTypesProcessed = orderedSymbols.Count;

            // Case-insensitive, so d1 and D1 count as the same code in Preserve mode.
            Dictionary<string, ElementId> assignedCodes = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            int nextGeneratedNumber = 1;

            if (codeMode == DoorCodeModePreserve)
            {
                foreach (DoorSymbolCodeInfo info in orderedSymbols)
                {
                    string rawOriginal = info.OriginalTypeMark;
                    bool hadBrackets = HasSurroundingBrackets(rawOriginal);
                    string normalized = NormalizeTypeMarkBrackets(rawOriginal);
                    if (hadBrackets && !string.IsNullOrWhiteSpace(normalized))
                        result.BracketedNormalised++;

                    // Any non-blank mark that is not size-like is valid, so a mark such as "EX-3"
                    // is kept unchanged.
                    if (IsValidPreservableDoorCode(normalized))
                    {
                        if (!assignedCodes.ContainsKey(normalized))
                        {
                            info.ProposedCode = normalized;
                            info.AssignmentSource = "Preserve";
                            assignedCodes[normalized] = info.SymbolId;
                        }
                        else
                        {
                            // A valid mark already taken by an earlier type in the sort order gets
                            // a new code and is counted as a corrected duplicate.
                            info.NeedsNewCode = true;
                            info.RequiresPreserveCorrection = true;
                        }
                    }
                    else
                    {
                        if (IsSizeLikeTypeMark(rawOriginal) || IsSizeLikeTypeMark(normalized))
                            info.SizeLikeTypeMark = true;
                        info.NeedsNewCode = true;
                    }
                }

                // Generated numbers start above the highest preserved D-number. Keeping D1, D5 and
                // EX-3 starts at 6, because ParseTrailingDoorNumber returns 0 for EX-3.
                foreach (string existingCode in assignedCodes.Keys)
                {
                    int n = ParseTrailingDoorNumber(existingCode);
                    if (n >= nextGeneratedNumber)
                        nextGeneratedNumber = n + 1;
                }

                foreach (DoorSymbolCodeInfo info in orderedSymbols)
                {
                    if (!info.NeedsNewCode)
                        continue;

                    string candidate = "D" + nextGeneratedNumber.ToString();
                    nextGeneratedNumber++;
                    // Skips any candidate already in the set, so a generated code never equals a
                    // kept one.
                    while (assignedCodes.ContainsKey(candidate))
                    {
                        candidate = "D" + nextGeneratedNumber.ToString();
                        nextGeneratedNumber++;
                    }

                    info.ProposedCode = candidate;
                    info.AssignmentSource = "Generate";
                    assignedCodes[candidate] = info.SymbolId;
                    result.CodesGenerated++;
                    if (info.SizeLikeTypeMark)
                        result.SizeLikeReplaced++;
                    if (info.RequiresPreserveCorrection)
                        result.DuplicateCorrected++;
                }

                foreach (DoorSymbolCodeInfo info in orderedSymbols)
                {
                    if (string.Equals(info.AssignmentSource, "Preserve", StringComparison.OrdinalIgnoreCase))
                        result.CodesPreserved++;
                }
            }
            else
            {
                // Standardize overwrites every Type Mark. The bracket and size-like counters only
                // describe what the old marks looked like.
                foreach (DoorSymbolCodeInfo info in orderedSymbols)
                {
                    string rawOriginal = info.OriginalTypeMark;
                    if (HasSurroundingBrackets(rawOriginal))
                        result.BracketedNormalised++;
                    if (IsSizeLikeTypeMark(rawOriginal) || IsSizeLikeTypeMark(NormalizeTypeMarkBrackets(rawOriginal)))
                        result.SizeLikeReplaced++;

                    string candidate = "D" + nextGeneratedNumber.ToString();
                    nextGeneratedNumber++;
                    info.ProposedCode = candidate;
                    info.AssignmentSource = "Standardize";
                    result.CodesGenerated++;
                }
            }

            // All codes are settled before any write, so numbering does not depend on which writes
            // succeed.
            foreach (DoorSymbolCodeInfo info in orderedSymbols)
            {
                FamilySymbol symbol = doc.GetElement(info.SymbolId) as FamilySymbol;
                if (symbol == null || string.IsNullOrWhiteSpace(info.ProposedCode))
                {
                    result.TypeMarksWriteFailed++;
                    result.WriteFailures.Add(info.Family + " : " + info.TypeName + " (missing symbol or code)");
                    continue;
                }

                string error;
                if (!TryWriteTypeMark(symbol, info.ProposedCode, out error))
                {
                    result.TypeMarksWriteFailed++;
                    result.WriteFailures.Add(info.Family + " : " + info.TypeName + " — " + error);
                    // After a failed write, the group code falls back to the original mark without
                    // brackets, since that value stays on the type.
                    info.ProposedCode = NormalizeTypeMarkBrackets(info.OriginalTypeMark);
                }
            }
        }

        /// <summary>
        /// Writes code to the type's built-in Type Mark, or reports why it could not. The reasons
        /// are: the parameter is missing, is not a string, is read-only, or Set threw, in which
        /// case the exception message is returned.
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

            Parameter typeMark = symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
            if (typeMark == null)
            {
                error = "ALL_MODEL_TYPE_MARK missing";
                return false;
            }
            if (typeMark.StorageType != StorageType.String)
            {
                error = "Type Mark is not a string parameter";
                return false;
            }
            if (typeMark.IsReadOnly)
            {
                error = "Type Mark is read-only";
                return false;
            }

            try
            {
                typeMark.Set(code);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// True only when the trimmed value starts with ( and ends with ). "(D2)" is true; "D(2)"
        /// and "(" are false.
        /// </summary>
        private static bool HasSurroundingBrackets(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            string t = value.Trim();
            return t.Length >= 2 && t[0] == '(' && t[t.Length - 1] == ')';
        }

        /// <summary>
        /// Returns "" for null or blank input. Otherwise returns the trimmed value with one outer
        /// pair of brackets removed and trimmed again: "( D2 )" gives "D2", while "((D2))" gives
        /// "(D2)".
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
        /// Trims before matching, so leading or trailing spaces do not hide a size-like mark; null
        /// or blank is not size-like.
        /// </summary>
        private static bool IsSizeLikeTypeMark(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            return SizeLikeTypeMarkRegex.IsMatch(value.Trim());
        }

        /// <summary>
        /// A code is kept in Preserve mode when it is non-blank and not size-like; no other format
        /// rule applies.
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
        /// Returns n only when the whole code is D followed by digits, in either case. "D12" and
        /// "d12" give 12; "D12A", "FD3" and numbers too large for int give 0.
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
        /// Codes that are not D-numbers, and D0, get int.MaxValue, so they sort after every
        /// numbered code.
        /// </summary>
        private static int ParseDoorCodeSortKey(string code)
        {
            int n = ParseTrailingDoorNumber(code);
            return n > 0 ? n : int.MaxValue;
        }

        /// <summary>
        /// Serialises each group as typeId|family|type|code|width|height|qty; and hashes the whole
        /// string. Sorting by type id makes the result independent of presentation order. View
        /// names and view ids are not included, so only door data changes alter the hash. Adding
        /// one door instance raises Qty and so changes it.
        /// </summary>
        private static string BuildDoorV2Fingerprint(List<DoorGroup> groups)
        {
            StringBuilder raw = new StringBuilder();
            if (groups == null)
                return HashFingerprintString(string.Empty);

            List<DoorGroup> ordered = groups
                .OrderBy(g => g.RepresentativeTypeId.IntegerValue)
                .ThenBy(g => g.Code, StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int i = 0; i < ordered.Count; i++)
            {
                DoorGroup g = ordered[i];
                if (g == null)
                    continue;

                raw.Append(g.RepresentativeTypeId.IntegerValue);
                raw.Append('|');
                raw.Append(g.Family ?? "");
                raw.Append('|');
                raw.Append(g.TypeName ?? "");
                raw.Append('|');
                raw.Append(g.Code ?? "");
                raw.Append('|');
                raw.Append(g.Width);
                raw.Append('|');
                raw.Append(g.Height);
                raw.Append('|');
                raw.Append(g.Qty);
                raw.Append(';');
            }

            return HashFingerprintString(raw.ToString());
        }

        /// <summary>
        /// Returns the SHA-1 of the UTF-8 bytes as 40 lowercase hex characters; null is hashed as
        /// the empty string.
        /// </summary>
        private static string HashFingerprintString(string raw)
        {
            if (raw == null)
                raw = "";

            using (SHA1 sha = SHA1.Create())
            {
                byte[] data = Encoding.UTF8.GetBytes(raw);
                byte[] hash = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Lookup returns the schema when it is already known in the session. Otherwise a schema is
        /// built with public read and write access and one string field.
        /// </summary>
        private static Schema GetOrCreateDoorV2FingerprintSchema()
        {
            Schema schema = Schema.Lookup(DoorV2FingerprintSchemaGuid);
            if (schema != null)
                return schema;

            SchemaBuilder sb = new SchemaBuilder(DoorV2FingerprintSchemaGuid);
            sb.SetSchemaName(DoorV2FingerprintSchemaName);
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.SetVendorId("RAIP");
            sb.AddSimpleField(DoorV2FingerprintFieldName, typeof(string));
            return sb.Finish();
        }

        /// <summary>
        /// Returns the first non-empty fingerprint found on any DataStorage element. Returns ""
        /// when the schema is not loaded, when nothing is stored, or when any call throws; Execute
        /// treats "" as changed data.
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

                IList<Element> stores = new FilteredElementCollector(doc)
                    .OfClass(typeof(DataStorage))
                    .ToElements();

                for (int i = 0; i < stores.Count; i++)
                {
                    DataStorage ds = stores[i] as DataStorage;
                    if (ds == null)
                        continue;

                    Entity entity = ds.GetEntity(schema);
                    if (entity == null || !entity.IsValid())
                        continue;

                    string fp = entity.Get<string>(schema.GetField(DoorV2FingerprintFieldName));
                    if (!string.IsNullOrEmpty(fp))
                        return fp;
                }
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Must run inside an open transaction. It reuses the first DataStorage that already
        /// carries the schema, so repeated runs overwrite one entity rather than adding storage
        /// elements. Otherwise it creates a storage element and tries to name it. An empty
        /// fingerprint is not stored.
        /// </summary>
        private static void SaveDoorV2Fingerprint(Document doc, string fingerprint)
        {
            if (doc == null || string.IsNullOrEmpty(fingerprint))
                return;

            Schema schema = GetOrCreateDoorV2FingerprintSchema();
            Field field = schema.GetField(DoorV2FingerprintFieldName);
            DataStorage store = null;

            IList<Element> existing = new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .ToElements();

            for (int i = 0; i < existing.Count; i++)
            {
                DataStorage candidate = existing[i] as DataStorage;
                if (candidate == null)
                    continue;

                Entity entity = candidate.GetEntity(schema);
                if (entity != null && entity.IsValid())
                {
                    store = candidate;
                    break;
                }
            }

            if (store == null)
            {
                store = DataStorage.Create(doc);
                try { store.Name = "RevitAI Door V2 Fingerprint"; }
                catch { }
            }

            Entity savedEntity = new Entity(schema);
            savedEntity.Set(field, fingerprint);
            store.SetEntity(savedEntity);
        }

        /// <summary>
        /// Writes the code-assignment counters, followed by one line per Type Mark that could not
        /// be written.
        /// </summary>
        private static void AppendDoorCodeAssignment(StringBuilder log, DoorCodeAssignmentResult result)
        {
            if (log == null || result == null)
                return;

            log.AppendLine("DOOR V2 TYPE MARK ASSIGNMENT");
            log.AppendLine("----------------------------");
            log.AppendLine("mode=" + result.Mode);
            log.AppendLine("doorTypesProcessed=" + result.DoorTypesProcessed);
            log.AppendLine("existingCodesPreserved=" + result.CodesPreserved);
            log.AppendLine("codesGenerated=" + result.CodesGenerated);
            log.AppendLine("sizeLikeReplaced=" + result.SizeLikeReplaced);
            log.AppendLine("bracketedNormalised=" + result.BracketedNormalised);
            log.AppendLine("duplicateCodesCorrected=" + result.DuplicateCorrected);
            log.AppendLine("typeMarksWriteFailed=" + result.TypeMarksWriteFailed);
            log.AppendLine("doorPresentationDataChanged=" + (result.DoorDataChanged ? "Yes" : "No"));
            log.AppendLine("presentationStatus=" + result.PresentationStatus);
            for (int i = 0; i < result.WriteFailures.Count; i++)
                log.AppendLine("writeFailure=" + result.WriteFailures[i]);
        }

        /// <summary>
        /// Builds a section that looks at the door from its exterior side. The cut plane sits 150
        /// mm beyond the wall face, which is half the wall width plus 150 mm from the door point.
        /// The crop runs from the resolved sill to 150 mm above the head. Horizontally it is the
        /// door's half-width plus 600 mm each side, about 1057.5 mm for a 915 mm door, and
        /// TryRefineDoorLegendHorizontalCrop tightens it later.
        /// </summary>
        private static bool TryCreateDoorLegendSection(Document doc, ElementId sectionTypeId, FamilyInstance door, DoorGroup group, out ViewSection sectionView)
        {
            sectionView = null;
            if (door == null || group == null)
                return false;

            BoundingBoxXYZ bb = door.get_BoundingBox(null);
            if (bb == null)
                return false;

            // The size comes from the group's millimetre values, so every door of a type gets the
            // same crop size.
            double widthFt = group.Width / MmPerFoot;
            double heightFt = group.Height / MmPerFoot;
            if (widthFt <= 0 || heightFt <= 0)
                return false;

            XYZ facingFlat = FlattenNormalize(door.FacingOrientation);
            if (facingFlat == null)
                return false;

            // Doors without a wall host still get a section, using the door facing alone, no wall
            // offset and a 1 ft back depth.
            Wall hostWall = door.Host as Wall;
            XYZ hostWallDirection = null;
            if (hostWall != null)
            {
                Line hostLine = hostWall.Location != null ? hostWall.Location as LocationCurve != null ? ((LocationCurve)hostWall.Location).Curve as Line : null : null;
                if (hostLine == null)
                    return false;

                hostWallDirection = FlattenNormalize(hostLine.GetEndPoint(1) - hostLine.GetEndPoint(0));
                if (hostWallDirection == null)
                    return false;
            }

            XYZ exteriorDirection = GetExteriorDirection(hostWall, facingFlat);
            if (exteriorDirection == null)
                return false;
            // The view direction points from the exterior back toward the door.
            XYZ viewDirection = exteriorDirection.Multiply(-1.0);
            XYZ center = (bb.Min + bb.Max) * 0.5;
            double centerZ = center.Z;
            LocationPoint location = door.Location as LocationPoint;
            // The location point supplies X and Y, and the box centre supplies Z, so the crop's
            // vertical range is measured from the door's mid-height.
            XYZ placementPoint = location != null
                ? new XYZ(location.Point.X, location.Point.Y, centerZ)
                : new XYZ(center.X, center.Y, centerZ);

            double sectionOffset = hostWall != null ? hostWall.Width / 2.0 : 0.0;
            XYZ sectionOrigin = placementPoint + (exteriorDirection * sectionOffset) + (exteriorDirection * ElevationPlaneOffsetFt);

            XYZ upVector = XYZ.BasisZ;
            XYZ rightVector = viewDirection;
            // The transform's X axis is up × view direction and Z is the view direction, so X, Y
            // and Z form a right-handed frame and local X runs along the door width. The
            // wall-direction assignment is overwritten straight after, so only the view direction
            // sets the frame.
            XYZ forwardVector = upVector.CrossProduct(rightVector).Normalize();
            if (hostWallDirection != null)
            {
                forwardVector = hostWallDirection;
                rightVector = viewDirection;
                forwardVector = upVector.CrossProduct(rightVector).Normalize();
            }

            double halfWidthFt = (widthFt / 2.0) + ElevationPlaneOffsetFt;
            // The 600 mm side margin is always larger than the 150 mm plane offset, so
            // safeHalfWidthFt always takes the side-margin value. For a 915 mm door that is 1.501
            // + 1.969 = 3.470 ft.
            double sideMarginFt = (widthFt / 2.0) + ProvisionalHorizontalSafetyMarginFt;
            double safeHalfWidthFt = Math.Max(halfWidthFt, sideMarginFt);
            double topZFt = centerZ + (heightFt / 2.0) + ElevationPlaneOffsetFt;

            double sillZ = ResolveCropBottomZ(doc, door, hostWall, bb, group, location);
            // When the resolved bottom is above, or less than 0.1 ft below, the crop top, it is
            // replaced by the top minus the door height minus 150 mm.
            if (sillZ >= topZFt - 0.1)
                sillZ = topZFt - heightFt - ElevationPlaneOffsetFt;

            // Crop Y values are relative to sectionOrigin, whose Z is the door centre. For a 2100
            // mm door centred at Z = 3.445 ft, top is 3.445 + 0.492 = 3.937 ft above the origin.
            double bottom = sillZ - centerZ;
            double top = topZFt - centerZ;
            double viewFront = ElevationViewFrontDepthFt;
            double viewBack = (hostWall != null ? hostWall.Width : 1.0) + ElevationViewBackDepthMarginFt;

            Transform transform = Transform.Identity;
            transform.Origin = sectionOrigin;
            transform.BasisX = forwardVector;
            transform.BasisY = upVector;
            transform.BasisZ = rightVector;

            BoundingBoxXYZ cropBox = new BoundingBoxXYZ();
            cropBox.Transform = transform;
            cropBox.Min = new XYZ(-safeHalfWidthFt, bottom, -viewFront);
            cropBox.Max = new XYZ(safeHalfWidthFt, top, viewBack);

            // CreateSection takes the box transform as the view frame, so local X runs across the
            // door, Y up and Z in depth; crop refinement reads the same frame back.
            sectionView = ViewSection.CreateSection(doc, sectionTypeId, cropBox);
            if (sectionView == null)
                return false;

            // The name was checked as free in Execute. If it still clashes, the exception rolls
            // back the whole transaction group.
            sectionView.Name = group.ViewName;
            try
            {
                // The crop stays active but hidden. Failures to set display options are ignored,
                // since the view works without them.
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
        /// Two-pass horizontal crop: blanket safety margin, then tighten to union of
        /// visible local-X extents for keep-set geometry of the representative door.
        /// Operates in the section view's local coordinate system.
        /// </summary>
        private static bool TryRefineDoorLegendHorizontalCrop(Document doc, ViewSection sourceView,
            FamilyInstance representativeDoor, DoorGroup group, out DoorCropRefinementResult result)
        {
            result = new DoorCropRefinementResult();
            if (doc == null || sourceView == null || representativeDoor == null || group == null)
            {
                result.FailureReason = "NullArgument";
                return false;
            }

            result.SourceViewId = sourceView.Id;
            result.SourceViewName = sourceView.Name;
            result.DoorCode = group.Code;
            result.RepresentativeDoorId = representativeDoor.Id;
            result.FamilyName = group.Family;
            result.TypeName = group.TypeName;
            result.NominalWidthMm = group.Width;
            result.SourceViewScale = sourceView.Scale;
            result.FinalMarginMm = FinalVisibleGeometryMarginMm;
            result.VerticalCropModified = false;
            result.CropTransformModified = false;
            result.SectionDepthModified = false;

            // Only X is changed. Y, Z and the transform come from the provisional crop, which is
            // why the audit reports them as unmodified.
            BoundingBoxXYZ origCrop = sourceView.CropBox;
            if (origCrop == null || origCrop.Transform == null)
            {
                result.FailureReason = "CropBoxUnavailable";
                return false;
            }

            double provXMin = origCrop.Min.X;
            double provXMax = origCrop.Max.X;
            result.ProvisionalCropWidthMm = Math.Abs(provXMax - provXMin) * MmPerFoot;

            HashSet<ElementId> keepIds = new HashSet<ElementId>();
            // The keep set is the door plus all of its nested subcomponents, collected
            // recursively.
            CollectDoorGeometryKeepIds(representativeDoor, keepIds);
            result.KeepElementCount = keepIds.Count;

            // Box corners are mapped back into the crop's local frame, where X runs across the
            // door.
            Transform invertedCrop = origCrop.Transform.Inverse;
            double visMinX = double.MaxValue;
            double visMaxX = double.MinValue;
            int viewSpecificCount = 0;
            int fallbackCount = 0;

            foreach (ElementId id in keepIds)
            {
                Element el = doc.GetElement(id);
                if (el == null)
                    continue;

                BoundingBoxXYZ bb = null;
                try
                {
                    // A box read in the view is preferred, with the model-space box as fallback.
                    // The two counters record how many elements used each.
                    bb = el.get_BoundingBox(sourceView);
                    if (bb != null && IsUsableBoundingBox(bb))
                        viewSpecificCount++;
                    else
                        bb = null;
                }
                catch { bb = null; }

                if (bb == null)
                {
                    try
                    {
                        bb = el.get_BoundingBox(null);
                        if (bb != null && IsUsableBoundingBox(bb))
                            fallbackCount++;
                        else
                            bb = null;
                    }
                    catch { bb = null; }
                }

                if (bb == null)
                    continue;

                List<XYZ> corners = GetBoundingBoxWorldCorners(bb);
                for (int c = 0; c < corners.Count; c++)
                {
                    XYZ local = invertedCrop.OfPoint(corners[c]);
                    if (local.X < visMinX) visMinX = local.X;
                    if (local.X > visMaxX) visMaxX = local.X;
                }
            }

            result.ViewSpecificBoundingBoxCount = viewSpecificCount;
            result.FallbackBoundingBoxCount = fallbackCount;

            double nominalWidthFt = group.Width / MmPerFoot;
            double fallbackHalfFt = (nominalWidthFt / 2.0) + FallbackHorizontalMarginFt;

            // With no usable box, the crop is recentred on the provisional centre at nominal width
            // plus 600 mm: 915 + 600 = 1515 mm. Clearance is reported as 300 mm divided by the
            // scale, which is 6 mm at 1:50.
            if (visMinX >= visMaxX || visMinX == double.MaxValue || visMaxX == double.MinValue)
            {
                result.FailureReason = "VisibleGeometryUnavailable";
                result.UsedVisibleGeometryFallback = true;

                double halfW = (nominalWidthFt / 2.0) + FallbackHorizontalMarginFt;
                double centerX = 0.5 * (provXMin + provXMax);
                double newXMin = centerX - halfW;
                double newXMax = centerX + halfW;

                BoundingBoxXYZ fbCrop = new BoundingBoxXYZ();
                fbCrop.Transform = origCrop.Transform;
                fbCrop.Min = new XYZ(newXMin, origCrop.Min.Y, origCrop.Min.Z);
                fbCrop.Max = new XYZ(newXMax, origCrop.Max.Y, origCrop.Max.Z);
                sourceView.CropBox = fbCrop;

                result.FinalCropWidthMm = (newXMax - newXMin) * MmPerFoot;
                result.LeftClearancePaperMm = FallbackHorizontalMarginMm / Math.Max(1, sourceView.Scale);
                result.RightClearancePaperMm = result.LeftClearancePaperMm;
                result.CropRefinementSucceeded = true;
                return true;
            }

            result.VisibleMinLocalX = visMinX;
            result.VisibleMaxLocalX = visMaxX;
            result.VisibleGeometryWidthMm = (visMaxX - visMinX) * MmPerFoot;

            // Adds 200 mm on each side of the visible geometry, then widens the span around its
            // centre to at least nominal + 600 mm. For a 915 mm door whose geometry spans 1000 mm,
            // 1000 + 400 = 1400 mm is below 1515 mm, so the crop becomes 1515 mm wide.
            double finalXMin = visMinX - FinalVisibleGeometryMarginFt;
            double finalXMax = visMaxX + FinalVisibleGeometryMarginFt;
            double minNominalSpan = fallbackHalfFt * 2.0;
            if (finalXMax - finalXMin < minNominalSpan)
            {
                double center = 0.5 * (finalXMin + finalXMax);
                finalXMin = center - (minNominalSpan * 0.5);
                finalXMax = center + (minNominalSpan * 0.5);
            }

            // Each side must also clear 3 paper mm at the view scale. At 1:50 that is 150 mm,
            // already met by the 200 mm margin. At 1:100 it is 300 mm, so a closer side is pushed
            // out to that distance.
            int scale = Math.Max(1, sourceView.Scale);
            double minClearancePaperFt = MinHorizontalClearancePaperMm / MmPerFoot;
            double minClearanceModelFt = minClearancePaperFt * scale;
            if (visMinX - finalXMin < minClearanceModelFt)
                finalXMin = visMinX - minClearanceModelFt;
            if (finalXMax - visMaxX < minClearanceModelFt)
                finalXMax = visMaxX + minClearanceModelFt;

            BoundingBoxXYZ refinedCrop = new BoundingBoxXYZ();
            refinedCrop.Transform = origCrop.Transform;
            refinedCrop.Min = new XYZ(finalXMin, origCrop.Min.Y, origCrop.Min.Z);
            refinedCrop.Max = new XYZ(finalXMax, origCrop.Max.Y, origCrop.Max.Z);
            sourceView.CropBox = refinedCrop;

            result.FinalCropWidthMm = (finalXMax - finalXMin) * MmPerFoot;
            // Model-space clearances are divided by the scale to report them in paper millimetres.
            result.LeftClearancePaperMm = ((visMinX - finalXMin) * MmPerFoot) / scale;
            result.RightClearancePaperMm = ((finalXMax - visMaxX) * MmPerFoot) / scale;
            result.CropRefinementSucceeded = true;
            result.FailureReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Adds the door and, recursively, its nested subcomponents. When HashSet.Add returns
        /// false, the walk stops for that door, so repeated or cyclic nesting ends. A subcomponent
        /// that is not a FamilyInstance is added without recursion. If GetSubComponentIds throws,
        /// only the door itself is kept.
        /// </summary>
        private static void CollectDoorGeometryKeepIds(FamilyInstance door, HashSet<ElementId> keepIds)
        {
            if (door == null || keepIds == null)
                return;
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
            foreach (ElementId sid in subIds)
            {
                if (sid == null || sid == ElementId.InvalidElementId)
                    continue;
                FamilyInstance nested = doc.GetElement(sid) as FamilyInstance;
                if (nested != null)
                    CollectDoorGeometryKeepIds(nested, keepIds);
                else
                    keepIds.Add(sid);
            }
        }

        /// <summary>
        /// Passes when any axis spans more than 1e-9 ft, so a box that is flat in one or two axes
        /// still counts; only a point-sized box is rejected.
        /// </summary>
        private static bool IsUsableBoundingBox(BoundingBoxXYZ bb)
        {
            if (bb == null)
            {
                return false;
            }

            double width = Math.Abs(bb.Max.X - bb.Min.X);
            double depth = Math.Abs(bb.Max.Y - bb.Min.Y);
            double height = Math.Abs(bb.Max.Z - bb.Min.Z);
            return width > 1e-9 || depth > 1e-9 || height > 1e-9;
        }

        /// <summary>
        /// Returns the eight corners in world coordinates by applying the box's own transform, or
        /// identity when it has none. Returns an empty list for null.
        /// </summary>
        private static List<XYZ> GetBoundingBoxWorldCorners(BoundingBoxXYZ bb)
        {
            List<XYZ> result = new List<XYZ>(8);
            if (bb == null)
                return result;

            Transform t = bb.Transform ?? Transform.Identity;
            double[] xs = new double[] { bb.Min.X, bb.Max.X };
            double[] ys = new double[] { bb.Min.Y, bb.Max.Y };
            double[] zs = new double[] { bb.Min.Z, bb.Max.Z };

            for (int ix = 0; ix < 2; ix++)
                for (int iy = 0; iy < 2; iy++)
                    for (int iz = 0; iz < 2; iz++)
                        result.Add(t.OfPoint(new XYZ(xs[ix], ys[iy], zs[iz])));

            return result;
        }

        /// <summary>
        /// Logs one data block per item. Size text such as "915 × 2134 mm" appears only when both
        /// sizes are positive. The selected scale, falling back to the original, is shown as
        /// "1:50". The block also records whether dimensions are visible in the source view.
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

                bool dimsVisible = GalroLiaPresentationViewCategories.IsDimensionsVisible(doc, sourceView);
                string sizeText = item.WidthMm > 0 && item.HeightMm > 0
                    ? ((int)Math.Round(item.WidthMm)) + " × " + ((int)Math.Round(item.HeightMm)) + " mm"
                    : "—";
                int scaleValue = item.SelectedScale > 0 ? item.SelectedScale : item.OriginalScale;

                log.AppendLine("DOOR PRESENTATION DATA");
                log.AppendLine("----------------------");
                log.AppendLine("code=" + (item.Code ?? string.Empty));
                log.AppendLine("representativeId=" + (item.RepresentativeDoorId != null ?
                    item.RepresentativeDoorId.IntegerValue.ToString() : "0"));
                log.AppendLine("family=" + (item.FamilyName ?? string.Empty));
                log.AppendLine("type=" + (item.TypeName ?? string.Empty));
                log.AppendLine("widthMm=" + ((int)Math.Round(item.WidthMm)));
                log.AppendLine("heightMm=" + ((int)Math.Round(item.HeightMm)));
                log.AppendLine("sizeText=" + sizeText);
                log.AppendLine("viewScale=" + (scaleValue > 0 ? "1:" + scaleValue : "—"));
                log.AppendLine("dimensionsCategoryVisible=" + (dimsVisible ? "yes" : "no"));
                log.AppendLine();
            }
        }

        /// <summary>
        /// Logs one crop result. After a fallback, the visible local X values stay at their default
        /// of 0. The three Modified lines are fixed at no because refinement changes only X.
        /// </summary>
        private static void AppendDoorHorizontalCropAudit(StringBuilder log, DoorCropRefinementResult result)
        {
            if (log == null || result == null)
                return;

            log.AppendLine("DOOR HORIZONTAL CROP AUDIT");
            log.AppendLine("--------------------------");
            log.AppendLine("sourceViewId=" + result.SourceViewId.IntegerValue);
            log.AppendLine("sourceViewName=" + (result.SourceViewName ?? string.Empty));
            log.AppendLine("doorCode=" + (result.DoorCode ?? string.Empty));
            log.AppendLine("representativeDoorId=" + result.RepresentativeDoorId.IntegerValue);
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
            log.AppendLine("verticalCropModified=no");
            log.AppendLine("cropTransformModified=no");
            log.AppendLine("sectionDepthModified=no");
            log.AppendLine("cropRefinementSucceeded=" + (result.CropRefinementSucceeded ? "yes" : "no"));
            log.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
            log.AppendLine();
        }

        /// <summary>
        /// Places the crop bottom 150 mm below the lowest plausible floor line. Large doors hosted
        /// in a wall use the wall base directly. Otherwise the minimum is taken over several
        /// candidates: the box bottom, location Z, the level, level plus sill or head height, level
        /// plus a "Sill Height" parameter, the wall base, and the nearest level at or below the
        /// door. A door on a level at 0 with sill 0 gives a bottom of −0.492 ft.
        /// </summary>
        private static double ResolveCropBottomZ(Document doc, FamilyInstance door, Wall hostWall, BoundingBoxXYZ bb, DoorGroup group, LocationPoint location)
        {
            if ((group.Width > GarageWidthThresholdMm || group.Height > LargeDoorHeightThresholdMm) && hostWall != null)
            {
                double? baseElev = GetWallBaseElevation(doc, hostWall);
                if (baseElev.HasValue)
                    return baseElev.Value - ElevationPlaneOffsetFt;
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

                Parameter base1 = door.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                if (base1 != null && base1.StorageType == StorageType.Double)
                    candidates.Add(level.Elevation + base1.AsDouble());

                Parameter base2 = door.get_Parameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM);
                if (base2 != null && base2.StorageType == StorageType.Double)
                    candidates.Add(level.Elevation + base2.AsDouble());
            }

            Parameter sillParam = door.LookupParameter("Sill Height");
            if (sillParam != null && sillParam.StorageType == StorageType.Double && level != null)
                candidates.Add(level.Elevation + sillParam.AsDouble());

            if (hostWall != null)
            {
                double? baseElev = GetWallBaseElevation(doc, hostWall);
                if (baseElev.HasValue)
                    candidates.Add(baseElev.Value);
            }

            double meshPoint = location != null ? location.Point.Z : bb.Min.Z;
            Level nearestAtOrBelow = GetNearestLevelAtOrBelow(doc, meshPoint);
            if (nearestAtOrBelow != null)
            {
                candidates.Add(nearestAtOrBelow.Elevation);
            }

            if (candidates.Count == 0)
                return bb.Min.Z - ElevationPlaneOffsetFt;
            return candidates.Min() - ElevationPlaneOffsetFt;
        }

        /// <summary>
        /// Returns the base constraint level's elevation plus the base offset; a level at 10 ft
        /// with offset −0.5 ft gives 9.5 ft. Returns null when the wall has no base level.
        /// </summary>
        private static double? GetWallBaseElevation(Document doc, Wall wall)
        {
            if (wall == null)
                return null;

            Parameter baseConstraint = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
            if (baseConstraint == null || baseConstraint.StorageType != StorageType.ElementId)
                return null;

            Level level = doc.GetElement(baseConstraint.AsElementId()) as Level;
            if (level == null)
                return null;

            double offset = 0.0;
            Parameter baseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            if (baseOffset != null && baseOffset.StorageType == StorageType.Double)
                offset = baseOffset.AsDouble();

            return level.Elevation + offset;
        }

        /// <summary>
        /// Returns the highest level at or below z, allowing 0.01 ft (about 3 mm) so a door stored
        /// fractionally below its own level still finds it. Returns null when every level is
        /// higher.
        /// </summary>
        private static Level GetNearestLevelAtOrBelow(Document doc, double z)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .Where(level => level.Elevation <= z + 0.01)
                .OrderByDescending(level => level.Elevation)
                .FirstOrDefault();
        }

        /// <summary>
        /// Hides a fixed list of categories in the view, each only where the view allows it, with
        /// errors ignored. It then makes sure dimensions stay visible.
        /// </summary>
        private static void HideLegendCategories(Document doc, View view)
        {
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Grids);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Levels);
            HideCategoryIfPossible(doc, view, (BuiltInCategory)(-2000200));
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Furniture);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_FurnitureSystems);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Casework);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_GenericModel);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_PlumbingFixtures);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Stairs);
            HideCategoryIfPossible(doc, view, (BuiltInCategory)(-2000175));
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_TextNotes);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_RoomTags);
            HideCategoryIfPossible(doc, view, (BuiltInCategory)(-2005020));
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Viewers);
            GalroLiaPresentationViewCategories.EnsureDimensionsVisible(doc, view);
        }

        /// <summary>
        /// Failures are swallowed, including a category missing from the document, so one category
        /// cannot stop the rest.
        /// </summary>
        private static void HideCategoryIfPossible(Document doc, View view, BuiltInCategory bic)
        {
            try
            {
                Category category = Category.GetCategory(doc, bic);
                if (category != null && view.CanCategoryBeHidden(category.Id))
                    view.SetCategoryHidden(category.Id, true);
            }
            catch { }
        }

        /// <summary>
        /// Returns the given view when it is a drafting or detail view. Otherwise it creates a
        /// drafting view named LegendViewName from the first drafting view type, or returns null
        /// when the project has none.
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
                .FirstOrDefault(f => f.ViewFamily == ViewFamily.Drafting);

            if (draftingType == null)
                return null;

            ViewDrafting view = ViewDrafting.Create(doc, draftingType.Id);
            view.Name = LegendViewName;
            return view;
        }

        /// <summary>
        /// Draws a bordered table with a title row and one row per group: the code, then a symbolic
        /// outline or the source view name, then size and quantity. Three groups give a table 7.8
        /// ft wide and 1.0 + 3 × 2.6 = 8.8 ft tall, with inner column lines at x = 1.4 and 5.0.
        /// </summary>
        private static void DrawLegendTable(Document doc, View view, List<DoorGroup> groups)
        {
            // Lines, text and filled regions are cleared only in the plugin's own legend views, so
            // a user's drafting or detail view keeps its content.
            if (view.Name == LegendViewName || view.Name == LegendViewNameLegacy)
                ClearViewAnnotations(doc, view);

            TextNoteType defaultType = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
            // Text types are found by new or legacy name, or else duplicated from the default
            // type. Sizes are in feet, so 0.012 ft ≈ 3.66 mm.
            TextNoteType titleType = GetOrCreateTextType(doc, defaultType, "CD DL V2 Title 0.012", 0.012, "AI DL V2 Title 0.012");
            TextNoteType markType = GetOrCreateTextType(doc, defaultType, "CD DL V2 Mark 0.010", 0.010, "AI DL V2 Mark 0.010");
            TextNoteType infoType = GetOrCreateTextType(doc, defaultType, "CD DL V2 Body 0.008", 0.008, "AI DL V2 Body 0.008");

            double left = 0.0;
            double top = 0.0;
            double totalW = ColMark + ColGraphic + ColInfo;
            int rows = groups.Count;
            double height = TitleHeight + (rows * RowHeight);

            double x0 = left;
            double x1 = left + ColMark;
            double x2 = x1 + ColGraphic;
            double x3 = left + totalW;

            DrawLine(doc, view, new XYZ(left, top, 0), new XYZ(x3, top, 0));
            DrawLine(doc, view, new XYZ(left, top - height, 0), new XYZ(x3, top - height, 0));
            DrawLine(doc, view, new XYZ(left, top, 0), new XYZ(left, top - height, 0));
            DrawLine(doc, view, new XYZ(x3, top, 0), new XYZ(x3, top - height, 0));
            DrawLine(doc, view, new XYZ(x1, top, 0), new XYZ(x1, top - height, 0));
            DrawLine(doc, view, new XYZ(x2, top, 0), new XYZ(x2, top - height, 0));

            CreateText(doc, view, titleType, new XYZ(left + 0.15, top - 0.55, 0), "DOOR LEGEND");

            DrawLine(doc, view, new XYZ(left, top - TitleHeight, 0), new XYZ(x3, top - TitleHeight, 0));

            for (int i = 0; i < groups.Count; i++)
            {
                DoorGroup g = groups[i];
                double rowTop = top - TitleHeight - (i * RowHeight);
                double rowBottom = rowTop - RowHeight;
                // The row centre is half of the 2.6 ft row height below its top. The graphic
                // column centre is half of the 3.6 ft column right of x1.
                double rowCenterY = rowTop - 1.3;

                double markX = x0 + 0.12;
                double graphicCenterX = x1 + 1.8;
                double infoX = x2 + 0.12;

                DrawLine(doc, view, new XYZ(left, rowBottom, 0), new XYZ(x3, rowBottom, 0));

                CreateText(doc, view, markType, new XYZ(markX, rowCenterY + 0.15, 0), g.Code);

                if (g.UsedSymbolicFallback)
                {
                    DrawSymbolicDoorGraphic(doc, view, graphicCenterX, rowCenterY, g.Width, g.Height);
                }
                else
                {
                    CreateText(doc, view, infoType, new XYZ(x1 + ElevationViewFrontDepthFt, rowCenterY + 0.05, 0), "VIEW:");
                    CreateText(doc, view, infoType, new XYZ(x1 + ElevationViewFrontDepthFt, rowCenterY - 0.18, 0), g.ViewName);
                }

                string sizeText = "SIZE: " + g.Width + " x " + g.Height;
                string qtyText = "QTY: " + g.Qty;
                CreateText(doc, view, infoType, new XYZ(infoX, rowCenterY + 0.12, 0), sizeText);
                CreateText(doc, view, infoType, new XYZ(infoX, rowCenterY - 0.22, 0), qtyText);
            }
        }

        /// <summary>
        /// Creates a sheet on the first title block type and places one viewport for each group
        /// that has a real source view, in two columns. Index 0 goes at (1.4, 2.0), index 1 at
        /// (6.4, 2.0), index 2 at (1.4, −1.4), and so on. Each viewport is labelled with code,
        /// size, quantity and view name. A failed viewport skips its labels. Nothing is created
        /// when no group has a view or no title block is loaded.
        /// </summary>
        private static void TryCreateLegendSheet(Document doc, List<DoorGroup> groups)
        {
            List<DoorGroup> placed = groups.Where(g => !g.UsedSymbolicFallback && g.SourceViewId != ElementId.InvalidElementId).ToList();
            if (placed.Count == 0)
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
            sheet.SheetNumber = GetUniqueSheetNumber(doc, "DLV2");

            TextNoteType defaultType = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
            TextNoteType headerType = GetOrCreateTextType(doc, defaultType, "CD DL V2 Sheet 0.008", 0.008, "AI DL V2 Sheet 0.008");

            CreateText(doc, sheet, headerType, new XYZ(0.5, 2.35, 0), "DOOR LEGEND");

            double startX = ColMark;
            double startY = 2.0;
            double stepX = 5.0;
            double stepY = 3.4;
            int columns = 2;

            for (int i = 0; i < placed.Count; i++)
            {
                DoorGroup g = placed[i];
                View sourceView = doc.GetElement(g.SourceViewId) as View;
                if (sourceView == null)
                    continue;

                int row = i % columns;
                int col = i / columns;
                XYZ point = new XYZ(startX + (row * stepX), startY - (col * stepY), 0);

                try
                {
                    Viewport.Create(doc, sheet.Id, sourceView.Id, point);
                }
                catch
                {
                    continue;
                }

                string codeText = g.Code + "  |  SIZE: " + g.Width + " x " + g.Height + "  |  QTY: " + g.Qty;
                CreateText(doc, sheet, headerType, new XYZ(point.X - 1.2, point.Y - 1.35, 0), codeText);
                CreateText(doc, sheet, headerType, new XYZ(point.X - 1.2, point.Y - 1.55, 0), g.ViewName);
            }

            ViewDrafting legendView = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewDrafting))
                .Cast<ViewDrafting>()
                .FirstOrDefault(v => v.Name == LegendViewName || v.Name == LegendViewNameLegacy);

            if (legendView != null)
            {
                try
                {
                    Viewport.Create(doc, sheet.Id, legendView.Id, new XYZ(0.9, 0.55, 0));
                }
                catch { }
            }
        }

        /// <summary>
        /// Draws the door as a rectangle split by a centre line, scaled to fit the 3.2 × 1.9 ft box
        /// without enlarging. A 915 × 2134 mm door is 3.002 × 7.001 ft, giving fit ratios of 1.066
        /// and 0.271, so the outline is 0.815 × 1.9 ft. A zero or negative size draws nothing.
        /// </summary>
        private static void DrawSymbolicDoorGraphic(Document doc, View view, double centerX, double centerY, int widthMm, int heightMm)
        {
            double widthFt = widthMm / MmPerFoot;
            double heightFt = heightMm / MmPerFoot;
            if (widthFt <= 0 || heightFt <= 0)
                return;

            // Scale to fit graphic box.
            double scaleX = GraphicBoxWidth / widthFt;
            double scaleY = GraphicBoxHeight / heightFt;
            double scale = Math.Min(scaleX, scaleY);
            scale = Math.Min(scale, 1.0); // never enlarge beyond 1:1

            double drawW = widthFt * scale;
            double drawH = heightFt * scale;

            double halfW = drawW / 2.0;
            double halfH = drawH / 2.0;

            XYZ p0 = new XYZ(centerX - halfW, centerY - halfH, 0);
            XYZ p1 = new XYZ(centerX + halfW, centerY - halfH, 0);
            XYZ p2 = new XYZ(centerX + halfW, centerY + halfH, 0);
            XYZ p3 = new XYZ(centerX - halfW, centerY + halfH, 0);

            DrawLine(doc, view, p0, p1);
            DrawLine(doc, view, p1, p2);
            DrawLine(doc, view, p2, p3);
            DrawLine(doc, view, p3, p0);

            // Vertical split (symbolic twin leaf).
            DrawLine(doc, view, new XYZ(centerX, centerY - halfH, 0), new XYZ(centerX, centerY + halfH, 0));
        }

        /// <summary>
        /// Takes a snapshot of the viewer element ids in a plan. HideNewSectionMarkers later hides
        /// only ids missing from this snapshot. A non-plan view gives an empty set.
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
        /// Hides, in the plan only, the viewer elements that were not in the earlier snapshot.
        /// Nothing is hidden for non-plan views or when no new viewer appeared.
        /// </summary>
        private static void HideNewSectionMarkers(Document doc, View activeView, HashSet<ElementId> viewersBefore)
        {
            if (!(activeView is ViewPlan))
                return;

            List<ElementId> newViewers = new FilteredElementCollector(doc, activeView.Id)
                .OfCategory(BuiltInCategory.OST_Viewers)
                .WhereElementIsNotElementType()
                .Select(e => e.Id)
                .ToList()
                .Where(id => !viewersBefore.Contains(id))
                .ToList();

            if (newViewers.Count > 0)
                activeView.HideElements(newViewers);
        }

        /// <summary>
        /// Must run inside a transaction. Removes drafting legend views and sheets under both the
        /// current and legacy names, then presentation sheets matching both the number and the name
        /// patterns.
        /// </summary>
        private static void DeletePreviousLegendArtifacts(Document doc)
        {
            DeleteDraftingViewByName(doc, LegendViewName);
            DeleteDraftingViewByName(doc, LegendViewNameLegacy);
            DeleteSheetByName(doc, LegendSheetName);
            DeleteSheetByName(doc, LegendSheetNameLegacy);
            DeleteAiDoorPresentationSheets(doc);
        }

        /// <summary>
        /// Counts the same list the legend-view collector returns, so registered views and
        /// name-matched views are each counted once.
        /// </summary>
        private static int CountDoorLegendViews(Document doc)
        {
            return CollectGalroLiaDoorLegendViews(doc).Count;
        }

        /// <summary>
        /// Returns registry-owned door legend views first, then any other non-template view whose
        /// name the naming helper recognises, each view only once by id. The counting, lookup and
        /// duplicate-removal methods all read this list.
        /// </summary>
        private static List<View> CollectGalroLiaDoorLegendViews(Document doc)
        {
            List<View> result = new List<View>();
            HashSet<int> seen = new HashSet<int>();
            if (doc == null)
                return result;

            List<GalroLiaOutputRegistry.OutputRecord> registered =
                GalroLiaOutputRegistry.DiscoverByKind(doc, "DoorLegend");
            for (int i = 0; i < registered.Count; i++)
            {
                if (registered[i] == null)
                    continue;
                View registeredView = doc.GetElement(registered[i].ElementId) as View;
                if (registeredView != null && !registeredView.IsTemplate && seen.Add(registeredView.Id.IntegerValue))
                    result.Add(registeredView);
            }

            IList<Element> allViews = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .WhereElementIsNotElementType()
                .ToElements();
            for (int i = 0; i < allViews.Count; i++)
            {
                View view = allViews[i] as View;
                if (view == null || view.IsTemplate || string.IsNullOrEmpty(view.Name))
                    continue;
                if (!GalroLiaLegendViewNames.IsDoorLegendViewName(view.Name))
                    continue;
                if (!seen.Add(view.Id.IntegerValue))
                    continue;
                result.Add(view);
            }

            return result;
        }

        /// <summary>
        /// Takes the code part of a managed name, drops one trailing _number added for uniqueness,
        /// and upper-cases the result. A code part of "d3_2" gives D3, and "FD_EXT" stays FD_EXT;
        /// an unrecognised name gives "".
        /// </summary>
        private static string ExtractDoorLegendCodeFromViewName(string viewName)
        {
            string managedCode = GalroLiaLegendViewNames.ExtractDoorCode(viewName);
            if (string.IsNullOrWhiteSpace(managedCode))
                return "";

            Match suffixMatch = Regex.Match(managedCode, @"^(.+?)(?:_\d+)?$", RegexOptions.IgnoreCase);
            if (suffixMatch.Success)
                return suffixMatch.Groups[1].Value.ToUpperInvariant();
            return managedCode.ToUpperInvariant();
        }

        /// <summary>
        /// Checks whether the centre of the door's model box falls inside the crop's local X and Y
        /// range; depth is not tested. A missing view, door, crop or box returns true, so the
        /// existing view is kept.
        /// </summary>
        private static bool DoorLegendViewFramesDoor(ViewSection view, FamilyInstance door)
        {
            if (view == null || door == null)
                return true;

            BoundingBoxXYZ crop = view.CropBox;
            BoundingBoxXYZ bb = door.get_BoundingBox(null);
            if (crop == null || crop.Transform == null || bb == null)
                return true;

            XYZ local = crop.Transform.Inverse.OfPoint((bb.Min + bb.Max) * 0.5);
            return local.X >= crop.Min.X && local.X <= crop.Max.X
                && local.Y >= crop.Min.Y && local.Y <= crop.Max.Y;
        }

        /// <summary>
        /// Finds a legend section for a code. A view named exactly prefix plus sanitized code,
        /// under either prefix, is returned at once. Otherwise the matching view with the lowest
        /// element id wins, so the oldest copy is reused. Views that are not sections are ignored.
        /// </summary>
        private static ViewSection FindExistingDoorLegendView(Document doc, string displayMark)
        {
            // Sanitising here matches the token that GetUniqueLegendViewName puts into new view
            // names.
            string sanitized = SanitizeViewToken(displayMark);
            if (string.IsNullOrWhiteSpace(sanitized))
                return null;

            string expectedPlain = LegendViewPrefix + sanitized;
            string expectedProduction = LegendViewProductionPrefix + sanitized;

            List<View> views = CollectGalroLiaDoorLegendViews(doc);
            ViewSection bestByCode = null;
            for (int i = 0; i < views.Count; i++)
            {
                ViewSection section = views[i] as ViewSection;
                if (section == null)
                    continue;
                if (string.Equals(section.Name, expectedPlain, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(section.Name, expectedProduction, StringComparison.OrdinalIgnoreCase))
                    return section;

                string extracted = ExtractDoorLegendCodeFromViewName(section.Name);
                if (!string.Equals(extracted, sanitized, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (bestByCode == null || section.Id.IntegerValue < bestByCode.Id.IntegerValue)
                    bestByCode = section;
            }

            return bestByCode;
        }

        /// <summary>
        /// Deletes surplus managed legend views. Registry-owned or prefixed views are grouped by
        /// extracted code. For a code still in use, one view is kept, preferring the exact prefixed
        /// name and then the lowest id; for an unused code, all are deleted. With D2 in use,
        /// AI_DOOR_LEGEND_D2_1 (id 500) and AI_DOOR_LEGEND_D2 (id 700) keep 700. Unmanaged views
        /// are never touched.
        /// </summary>
        private static int RemoveDuplicateDoorLegendViews(Document doc, List<DoorGroup> orderedGroups, StringBuilder log)
        {
            if (doc == null)
                return 0;

            HashSet<string> expectedTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (orderedGroups != null)
            {
                for (int i = 0; i < orderedGroups.Count; i++)
                {
                    if (orderedGroups[i] == null)
                        continue;
                    string token = SanitizeViewToken(orderedGroups[i].Code);
                    if (!string.IsNullOrWhiteSpace(token))
                        expectedTokens.Add(token);
                }
            }

            List<View> existingViews = CollectGalroLiaDoorLegendViews(doc);

            Dictionary<string, List<View>> byCode = new Dictionary<string, List<View>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < existingViews.Count; i++)
            {
                View v = existingViews[i];
                if (v == null)
                    continue;
                bool managed = GalroLiaOutputRegistry.IsGalroLiaOwned(v)
                    || (v.Name != null && v.Name.StartsWith(LegendViewPrefix, StringComparison.OrdinalIgnoreCase));
                if (!managed)
                    continue;

                string key = ExtractDoorLegendCodeFromViewName(v.Name);
                // A name yielding no code gets a key unique to its view, so such views are never
                // merged. They are deleted unless a group code equals that key.
                if (string.IsNullOrWhiteSpace(key))
                    key = "UNKNOWN_" + v.Id.IntegerValue;

                List<View> list;
                if (!byCode.TryGetValue(key, out list))
                {
                    list = new List<View>();
                    byCode[key] = list;
                }
                list.Add(v);
            }

            int removed = 0;
            foreach (KeyValuePair<string, List<View>> kvp in byCode)
            {
                List<View> variants = kvp.Value.OrderBy(v =>
                {
                    string prefixedExact = LegendViewPrefix + kvp.Key;
                    if (string.Equals(v.Name, prefixedExact, StringComparison.OrdinalIgnoreCase))
                        return 0;
                    return 1;
                })
                .ThenBy(v => v.Id.IntegerValue)
                .ToList();

                // Starting at index 1 keeps the first sorted view for codes still in use; starting
                // at 0 removes every view of a retired code.
                int startRemove = expectedTokens.Contains(kvp.Key) ? 1 : 0;
                for (int i = startRemove; i < variants.Count; i++)
                {
                    if (SafeDeleteGalroLiaLegendView(doc, variants[i], log))
                        removed++;
                }
            }

            if (log != null)
            {
                log.AppendLine("DUPLICATE SOURCE AUDIT (Door)");
                // Found duplicates are all legend views minus expected codes, floored at 0, so 12
                // views for 10 codes logs 2.
                log.AppendLine("DoorDuplicatesFound=" + Math.Max(0, existingViews.Count - expectedTokens.Count));
                log.AppendLine("DoorDuplicatesRemoved=" + removed);
                log.AppendLine("UserViewsDeleted=0");
            }

            return removed;
        }

        /// <summary>
        /// Deletes a legend view after first deleting its viewports on sheets whose number or name
        /// matches the plugin's sheet patterns. When Delete throws, it logs the error and returns
        /// false, so one failure does not stop the remaining cleanup.
        /// </summary>
        private static bool SafeDeleteGalroLiaLegendView(Document doc, View view, StringBuilder log)
        {
            if (doc == null || view == null)
                return false;

            try
            {
                List<ElementId> viewports = new List<ElementId>();
                IList<Element> sheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .ToElements();
                for (int i = 0; i < sheets.Count; i++)
                {
                    ViewSheet sheet = sheets[i] as ViewSheet;
                    if (sheet == null)
                        continue;
                    string num = sheet.SheetNumber ?? "";
                    string name = sheet.Name ?? "";
                    bool galroLia =
                        num.StartsWith("CD-", StringComparison.OrdinalIgnoreCase) ||
                        num.StartsWith("AI-D-", StringComparison.OrdinalIgnoreCase) ||
                        num.StartsWith("AI-W-", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("AI Door", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("AI Window", StringComparison.OrdinalIgnoreCase) ||
                        name.IndexOf("OPENINGS", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!galroLia)
                        continue;
                    foreach (ElementId vpId in sheet.GetAllViewports())
                    {
                        Viewport vp = doc.GetElement(vpId) as Viewport;
                        if (vp != null && vp.ViewId == view.Id)
                            viewports.Add(vpId);
                    }
                }
                if (viewports.Count > 0)
                    doc.Delete(viewports);

                doc.Delete(view.Id);
                return true;
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.AppendLine("safeDeleteLegendFailed id=" + view.Id.IntegerValue + " err=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds the plan's counters to the total and joins plan names with "; ". Flags are combined
        /// so any true wins, and for text fields the last non-empty value wins.
        /// </summary>
        private static void MergeDoorTaggingSummary(DoorTaggingSummary total, DoorTaggingSummary plan)
        {
            if (total == null || plan == null)
                return;

            if (string.IsNullOrEmpty(total.OriginalPlanName))
                total.OriginalPlanName = plan.OriginalPlanName;
            else if (!string.IsNullOrEmpty(plan.OriginalPlanName))
                total.OriginalPlanName = total.OriginalPlanName + "; " + plan.OriginalPlanName;

            total.VisibleDoorCount += plan.VisibleDoorCount;
            total.DoorsProcessed += plan.DoorsProcessed;
            total.ExistingDoorTagsFound += plan.ExistingDoorTagsFound;
            total.DoorTagGroupsWithDuplicates += plan.DoorTagGroupsWithDuplicates;
            total.LegacySizeFormatTagsConverted += plan.LegacySizeFormatTagsConverted;
            total.DuplicateDoorTagsRemoved += plan.DuplicateDoorTagsRemoved;
            total.TagsChangedToPreferredType += plan.TagsChangedToPreferredType;
            total.NewTagsPlaced += plan.NewTagsPlaced;
            total.MissingTagsCreated += plan.MissingTagsCreated;
            total.MDoorTagsConverted += plan.MDoorTagsConverted;
            total.FinalTagCount += plan.FinalTagCount;
            total.FinalTagsInPlan += plan.FinalTagsInPlan;
            total.TagsCentred += plan.TagsCentred;
            total.ExistingCentredTagsRetained += plan.ExistingCentredTagsRetained;
            total.ExistingTagsMovedToCentre += plan.ExistingTagsMovedToCentre;
            total.CentrePointFallbacksUsed += plan.CentrePointFallbacksUsed;
            total.FailedCentrePlacements += plan.FailedCentrePlacements;
            total.DoorTagsCreated += plan.DoorTagsCreated;
            total.DuplicateTagsPrevented += plan.DuplicateTagsPrevented;
            total.FailedTagPlacements += plan.FailedTagPlacements;
            if (plan.SkippedNoTagType)
                total.SkippedNoTagType = true;
            if (!string.IsNullOrEmpty(plan.LoadDiagnostics))
                total.LoadDiagnostics = plan.LoadDiagnostics;
            if (plan.TagTextVerificationPassed)
                total.TagTextVerificationPassed = true;
            if (!string.IsNullOrEmpty(plan.PreferredTagTypeName))
                total.PreferredTagTypeName = plan.PreferredTagTypeName;
            if (!string.IsNullOrEmpty(plan.TagLoadedFrom))
                total.TagLoadedFrom = plan.TagLoadedFrom;
            if (!string.IsNullOrEmpty(plan.LoadedFamilyName))
                total.LoadedFamilyName = plan.LoadedFamilyName;
            if (plan.TagAlreadyLoaded)
                total.TagAlreadyLoaded = true;
        }

        /// <summary>
        /// Deletes a sheet only when its number starts with CD-50-DR- and its name starts with CD
        /// DOOR PRESENTATION, ignoring case. A sheet matching only one of the two is kept.
        /// </summary>
        private static void DeleteAiDoorPresentationSheets(Document doc)
        {
            List<ElementId> ids = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => s != null
                    && !s.IsTemplate
                    && s.SheetNumber != null
                    && s.Name != null
                    && s.SheetNumber.StartsWith("CD-50-DR-", StringComparison.OrdinalIgnoreCase)
                    && s.Name.StartsWith("CD DOOR PRESENTATION", StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Id)
                .ToList();

            if (ids.Count > 0)
                doc.Delete(ids);
        }

        /// <summary>
        /// Deletes, in one call, every non-template view whose name starts with prefix, ignoring
        /// case.
        /// </summary>
        private static void DeleteViewsByPrefix(Document doc, string prefix)
        {
            List<ElementId> ids = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(v => v.Id)
                .ToList();

            if (ids.Count > 0)
                doc.Delete(ids);
        }

        /// <summary>
        /// Returns "CD DOOR - " plus the sanitized code, or "TYPE" when the code is blank. On a
        /// clash it tries _1, _2 and so on; with "CD DOOR - D3" taken, the result is "CD DOOR -
        /// D3_1".
        /// </summary>
        private static string GetUniqueLegendViewName(Document doc, string displayMark)
        {
            string sanitizedMark = SanitizeViewToken(displayMark);
            if (string.IsNullOrWhiteSpace(sanitizedMark))
                sanitizedMark = "TYPE";

            string baseName = LegendViewProductionPrefix + sanitizedMark;
            string candidate = baseName;
            int suffix = 1;
            while (ViewNameExists(doc, candidate))
            {
                candidate = baseName + "_" + suffix;
                suffix++;
            }

            return candidate;
        }

        /// <summary>
        /// Replaces each run of characters other than letters, digits, underscore and hyphen with
        /// one underscore, collapses repeated underscores, trims them from the ends and upper-cases
        /// the result. "(d 1/a)" becomes "D_1_A". Blank input, or input that ends up empty, gives
        /// "TYPE".
        /// </summary>
        private static string SanitizeViewToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "TYPE";

            string sanitized = Regex.Replace(value.Trim(), @"[^\w\-]+", "_");
            sanitized = Regex.Replace(sanitized, @"_+", "_").Trim('_');
            return string.IsNullOrWhiteSpace(sanitized) ? "TYPE" : sanitized.ToUpperInvariant();
        }

        /// <summary>
        /// Case-insensitive check across all views, templates included. Each call runs a full
        /// collector, so loops that call it per group rescan the view list every time.
        /// </summary>
        private static bool ViewNameExists(Document doc, string name)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first free number from prefix-001 to prefix-999, such as DLV2-001. When all
        /// are taken, it returns prefix-999 anyway.
        /// </summary>
        private static string GetUniqueSheetNumber(Document doc, string prefix)
        {
            for (int i = 1; i < 1000; i++)
            {
                string candidate = prefix + "-" + i.ToString("000");
                bool exists = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Any(s => s.SheetNumber.Equals(candidate, StringComparison.OrdinalIgnoreCase));

                if (!exists)
                    return candidate;
            }

            return prefix + "-999";
        }

        /// <summary>
        /// Reads width and height in feet and rounds each to whole millimetres, so 3.0 ft gives 914
        /// (from 914.4). Fails when either value is missing, not positive or rounds to 0; such
        /// types get no code or group.
        /// </summary>
        private static bool TryGetDoorDimensionsMm(FamilySymbol symbol, out int widthMm, out int heightMm)
        {
            widthMm = 0;
            heightMm = 0;

            double? width = GetLengthParameterFeet(symbol, BuiltInParameter.FAMILY_WIDTH_PARAM, "Width");
            double? height = GetLengthParameterFeet(symbol, BuiltInParameter.FAMILY_HEIGHT_PARAM, "Height");

            if (!width.HasValue || !height.HasValue || width.Value <= 0 || height.Value <= 0)
                return false;

            widthMm = (int)Math.Round(width.Value * MmPerFoot);
            heightMm = (int)Math.Round(height.Value * MmPerFoot);
            return widthMm > 0 && heightMm > 0;
        }

        /// <summary>
        /// Tries the built-in parameter first, then a parameter looked up by name. A value counts
        /// only when it is stored as Double and has a value.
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
        /// Returns null when the parameter is missing or not stored as a string; callers normalise
        /// null to "".
        /// </summary>
        private static string GetParameterString(Element element, BuiltInParameter builtIn)
        {
            Parameter p = element.get_Parameter(builtIn);
            if (p == null || p.StorageType != StorageType.String)
                return null;
            return p.AsString();
        }

        /// <summary>
        /// Projects the vector onto the XY plane and normalises it. Returns null for null or
        /// near-vertical vectors, which callers treat as failure.
        /// </summary>
        private static XYZ FlattenNormalize(XYZ vector)
        {
            if (vector == null)
                return null;

            XYZ flat = new XYZ(vector.X, vector.Y, 0);
            if (flat.GetLength() < 0.000001)
                return null;

            return flat.Normalize();
        }

        /// <summary>
        /// Uses the wall's orientation as the exterior direction, flipped when its dot product with
        /// the door facing is negative, so the section stands on the side the door faces. Without a
        /// usable wall direction it falls back to the door facing.
        /// </summary>
        private static XYZ GetExteriorDirection(Wall hostWall, XYZ doorFacing)
        {
            XYZ door = FlattenNormalize(doorFacing);
            if (hostWall == null)
                return door;

            XYZ wall = FlattenNormalize(hostWall.Orientation);
            if (wall == null)
                return door;

            if (door == null)
                return wall;

            if (wall.DotProduct(door) < 0)
                return wall.Multiply(-1.0);

            return wall;
        }

        /// <summary>
        /// Deletes the first drafting view whose name equals name exactly, case-sensitive; any
        /// other views with the same name stay.
        /// </summary>
        private static void DeleteDraftingViewByName(Document doc, string name)
        {
            ViewDrafting view = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewDrafting))
                .Cast<ViewDrafting>()
                .FirstOrDefault(v => v.Name == name);

            if (view != null)
            {
                doc.Delete(view.Id);
            }
        }

        /// <summary>
        /// Deletes the first sheet whose name equals name exactly, case-sensitive; any other sheets
        /// with the same name stay.
        /// </summary>
        private static void DeleteSheetByName(Document doc, string name)
        {
            ViewSheet sheet = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .FirstOrDefault(s => s.Name == name);

            if (sheet != null)
            {
                doc.Delete(sheet.Id);
            }
        }

        /// <summary>
        /// Deletes the detail curves, text notes and filled regions the view-scoped collector
        /// returns for the view, in one call.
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
        /// The two points must be far enough apart for Line.CreateBound. The line becomes a detail
        /// curve owned by the view.
        /// </summary>
        private static void DrawLine(Document doc, View view, XYZ start, XYZ end)
        {
            Line line = Line.CreateBound(start, end);
            doc.Create.NewDetailCurve(view, line);
        }

        /// <summary>
        /// A null text type falls back to the document's default text note type.
        /// </summary>
        private static void CreateText(Document doc, View view, TextNoteType textType, XYZ point, string text)
        {
            ElementId typeId = textType != null ? textType.Id : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            TextNote.Create(doc, view.Id, point, text, typeId);
        }

        /// <summary>
        /// Returns an existing type with the new or legacy name, or else duplicates baseType as
        /// typeName and sets its text size. Returns null when there is no base type, and returns
        /// baseType itself if the duplicate is not a TextNoteType. Sizes are in feet, so 0.008 ft
        /// is about 2.44 mm.
        /// </summary>
        private static TextNoteType GetOrCreateTextType(Document doc, TextNoteType baseType, string typeName, double textSizeFeet, string legacyTypeName = null)
        {
            if (baseType == null)
                return null;

            TextNoteType existing = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .FirstOrDefault(t => t != null &&
                    (t.Name == typeName ||
                     (!string.IsNullOrEmpty(legacyTypeName) && t.Name == legacyTypeName)));
            if (existing != null)
                return existing;

            TextNoteType created = baseType.Duplicate(typeName) as TextNoteType;
            if (created == null)
                return baseType;

            Parameter textSize = created.get_Parameter(BuiltInParameter.TEXT_SIZE);
            if (textSize != null && !textSize.IsReadOnly)
                textSize.Set(textSizeFeet);

            return created;
        }

        /// <summary>
        /// Tags each coded door visible in one plan with the preferred Type Mark tag, centred and
        /// without a leader. It first resolves or loads the tag family and checks on one door that
        /// the tag shows the Type Mark. Then, for each door, it keeps or creates one tag, converts
        /// it and deletes the others. Finally it regenerates and centres the tags. Returns false
        /// when no tag type is found or verification fails.
        /// </summary>
        private static bool TagDoorsInOriginalPlan(Document doc, ViewPlan originalPlanView, Dictionary<string, DoorGroup> groups, DoorTaggingSummary summary)
        {
            if (doc == null || originalPlanView == null || summary == null)
                return false;

            summary.RequiredTagFamily = DoorTagFamilyName;

            HashSet<ElementId> groupedDoorIds = new HashSet<ElementId>();
            if (groups != null)
            {
                foreach (DoorGroup group in groups.Values)
                {
                    if (group == null || string.IsNullOrWhiteSpace(group.Code) || group.DoorIds == null)
                        continue;

                    for (int i = 0; i < group.DoorIds.Count; i++)
                        groupedDoorIds.Add(group.DoorIds[i]);
                }
            }

            List<FamilyInstance> visibleDoors = new FilteredElementCollector(doc, originalPlanView.Id)
                .OfCategory(BuiltInCategory.OST_Doors)
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Where(d => d != null)
                .ToList();

            // Visible doors are limited to coded ones. When no group lists any door, every visible
            // door is processed.
            if (groupedDoorIds.Count > 0)
                visibleDoors = visibleDoors.Where(d => groupedDoorIds.Contains(d.Id)).ToList();

            summary.VisibleDoorCount = visibleDoors.Count;
            // A plan with no relevant doors counts as passed.
            if (visibleDoors.Count == 0)
                return true;

            bool aiTagAlreadyLoaded = PluginLibraryManager.FindLoadedDoorTypeMarkTag(doc) != null;
            summary.TagAlreadyLoaded = aiTagAlreadyLoaded;

            string resolvedFamily;
            string resolvedPath;
            FamilySymbol preferredDoorTagType = PluginLibraryManager.ResolveOrLoadFamilySymbol(
                doc,
                DoorTagFamilyName,
                "Tags",
                "GalroLia_DoorTag_TypeMark.rfa",
                out resolvedFamily,
                out resolvedPath);

            summary.LoadDiagnostics = resolvedFamily;
            summary.TagLoadedFrom = resolvedPath ?? "Not found";

            if (preferredDoorTagType == null)
            {
                summary.SkippedNoTagType = true;
                summary.TagTextVerificationPassed = false;
                summary.PreferredTagTypeName = DoorTagFamilyName + " (not loaded)";
                return false;
            }

            // The tag type is activated before it is used to create tags.
            if (!preferredDoorTagType.IsActive)
                preferredDoorTagType.Activate();

            summary.LoadedFamilyName = preferredDoorTagType.Family != null ? preferredDoorTagType.Family.Name : preferredDoorTagType.Name;
            summary.PreferredTagTypeName = summary.LoadedFamilyName + " : " + preferredDoorTagType.Name;
            summary.TagTypesResolved = 1;

            if (!VerifyAiDoorTagDisplaysTypeMark(doc, originalPlanView, preferredDoorTagType, visibleDoors, summary))
            {
                summary.TagTextVerificationPassed = false;
                return false;
            }
            summary.TagTextVerificationPassed = true;

            // Collected after verification, so a probe tag created there is found here as the
            // door's existing tag and reused rather than duplicated.
            Dictionary<ElementId, List<IndependentTag>> tagsByDoorId = CollectDoorTagsGroupedByHost(doc, originalPlanView);
            summary.ExistingDoorTagsFound = 0;
            foreach (KeyValuePair<ElementId, List<IndependentTag>> kvp in tagsByDoorId)
            {
                if (kvp.Value != null)
                    summary.ExistingDoorTagsFound += kvp.Value.Count;
                if (kvp.Value != null && kvp.Value.Count > 1)
                    summary.DoorTagGroupsWithDuplicates++;
            }

            HashSet<ElementId> visibleDoorIdSet = new HashSet<ElementId>();
            for (int i = 0; i < visibleDoors.Count; i++)
            {
                if (visibleDoors[i] != null)
                    visibleDoorIdSet.Add(visibleDoors[i].Id);
            }

            Dictionary<ElementId, IndependentTag> aiTagByDoorId = new Dictionary<ElementId, IndependentTag>();
            HashSet<ElementId> tagsCreatedThisRun = new HashSet<ElementId>();
            // The stable sort makes creation and centring visit doors in the same order on every
            // run.
            List<Element> sortedVisibleDoors = AnnotationPlacementUtils.SortElementsStable(
                originalPlanView,
                visibleDoors.Cast<Element>());
            ElementId aiDoorTagFamilyId = preferredDoorTagType.Family != null
                ? preferredDoorTagType.Family.Id
                : ElementId.InvalidElementId;

            for (int i = 0; i < sortedVisibleDoors.Count; i++)
            {
                FamilyInstance door = sortedVisibleDoors[i] as FamilyInstance;
                if (door == null)
                    continue;

                summary.DoorsProcessed++;
                List<IndependentTag> existingTags;
                if (!tagsByDoorId.TryGetValue(door.Id, out existingTags) || existingTags == null)
                    existingTags = new List<IndependentTag>();

                existingTags = existingTags.Where(t => t != null && t.IsValidObject).ToList();
                // A tag of the preferred kind wins. Otherwise the nearest door tag is kept and
                // converted below.
                IndependentTag preferredTag = SelectCanonicalAiDoorTag(door, existingTags, preferredDoorTagType, aiDoorTagFamilyId);

                if (preferredTag == null)
                {
                    XYZ taggingPoint = GetDoorTagCentrePoint(door, originalPlanView);
                    if (taggingPoint == null)
                    {
                        summary.FailedCentrePlacements++;
                        continue;
                    }

                    taggingPoint = AnnotationPlacementUtils.ProjectPointToViewPlane(originalPlanView, taggingPoint);
                    preferredTag = IndependentTag.Create(doc, preferredDoorTagType.Id, originalPlanView.Id, new Reference(door), false, TagOrientation.Horizontal, taggingPoint);
                    if (preferredTag != null)
                    {
                        summary.NewTagsPlaced++;
                        summary.DoorTagsCreated++;
                        summary.MissingTagsCreated++;
                        tagsCreatedThisRun.Add(preferredTag.Id);
                    }
                }

                if (preferredTag == null)
                {
                    summary.FailedTagPlacements++;
                    continue;
                }

                // A tag of another family is switched to the preferred type. When it was a
                // size-format or M Door Tag, it is counted as converted.
                if (!IsAiDoorTagType(preferredTag, preferredDoorTagType, aiDoorTagFamilyId))
                {
                    bool isLegacyM = IsLegacySizeFormatDoorTag(preferredTag) || IsMDoorTagFamily(preferredTag);
                    try
                    {
                        preferredTag.ChangeTypeId(preferredDoorTagType.Id);
                        summary.TagsChangedToPreferredType++;
                        if (isLegacyM)
                        {
                            summary.LegacySizeFormatTagsConverted++;
                            summary.MDoorTagsConverted++;
                        }
                    }
                    catch
                    {
                        summary.FailedTagPlacements++;
                        continue;
                    }
                }

                // Every other door tag on this door is deleted, so each door ends with one tag.
                // Deletion errors are ignored.
                for (int t = 0; t < existingTags.Count; t++)
                {
                    IndependentTag extra = existingTags[t];
                    if (extra == null || !extra.IsValidObject || extra.Id == preferredTag.Id)
                        continue;

                    bool legacy = IsLegacySizeFormatDoorTag(extra) || IsMDoorTagFamily(extra);
                    try
                    {
                        doc.Delete(extra.Id);
                        summary.DuplicateDoorTagsRemoved++;
                        summary.DuplicateTagsPrevented++;
                        if (legacy)
                        {
                            summary.LegacySizeFormatTagsConverted++;
                            summary.MDoorTagsConverted++;
                        }
                    }
                    catch
                    {
                    }
                }

                aiTagByDoorId[door.Id] = preferredTag;
            }

            // Regeneration updates the tag heads after creation, type changes and deletions,
            // before their positions are compared.
            try
            {
                doc.Regenerate();
            }
            catch { }

            // A tag whose head is within 1 paper mm of the door centre stays where it is and only
            // loses its leader.
            double headTolerance = AnnotationPlacementUtils.PaperMmToModelFeet(originalPlanView, 1.0);
            for (int i = 0; i < sortedVisibleDoors.Count; i++)
            {
                FamilyInstance door = sortedVisibleDoors[i] as FamilyInstance;
                if (door == null)
                    continue;
                if (!aiTagByDoorId.ContainsKey(door.Id))
                    continue;

                IndependentTag tag = aiTagByDoorId[door.Id];
                if (tag == null || !tag.IsValidObject)
                {
                    summary.FailedCentrePlacements++;
                    continue;
                }

                bool fallback;
                XYZ centre = GetDoorTagCentrePoint(door, originalPlanView, out fallback);
                if (centre == null)
                {
                    summary.FailedCentrePlacements++;
                    continue;
                }

                if (fallback)
                    summary.CentrePointFallbacksUsed++;

                XYZ head = GetTagCurrentHeadPoint(tag, originalPlanView);
                if (head != null && head.DistanceTo(centre) <= headTolerance)
                {
                    TryDisableDoorTagLeader(tag);
                    summary.TagsCentred++;
                    if (!tagsCreatedThisRun.Contains(tag.Id))
                        summary.ExistingCentredTagsRetained++;
                    continue;
                }

                // Moved tags are counted as existing only when they were not created in this run.
                bool moved = MoveDoorTagToCentre(doc, tag, centre, head);
                if (!moved)
                {
                    summary.FailedCentrePlacements++;
                    continue;
                }

                TryDisableDoorTagLeader(tag);
                summary.TagsCentred++;
                if (!tagsCreatedThisRun.Contains(tag.Id))
                    summary.ExistingTagsMovedToCentre++;
            }

            try
            {
                doc.Regenerate();
            }
            catch { }

            // The final count covers every preferred-kind door tag in the plan, including tags on
            // doors not processed here.
            summary.FinalTagCount = CountAiDoorTagsInView(doc, originalPlanView, preferredDoorTagType, aiDoorTagFamilyId);
            summary.FinalTagsInPlan = summary.FinalTagCount;
            return true;
        }

        /// <summary>
        /// Checks on one probe door that the preferred tag displays the Type Mark. The probe is the
        /// first visible door with a non-blank mark. An existing preferred tag on it is reused, or
        /// else one is placed at the door centre. After regeneration, the tag text with brackets
        /// stripped must equal the mark, ignoring case, so mark D3 and tag text "(D3)" match. A
        /// created probe tag stays in the document.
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
                FamilyInstance candidate = visibleDoors[i];
                if (candidate != null &&
                    candidate.Symbol != null &&
                    !string.IsNullOrWhiteSpace(NormalizeTypeMarkBrackets(
                        GetParameterString(candidate.Symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK))))
                {
                    probeDoor = candidate;
                    break;
                }
            }

            // With no coded door, the first visible door becomes the probe and then fails the
            // blank-mark check below with a message.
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
                summary.VerificationMessage = "Probe door has blank Type Mark; cannot verify " +
                    DoorTagFamilyName + ".";
                return false;
            }

            ElementId aiFamilyId = preferredDoorTagType.Family != null
                ? preferredDoorTagType.Family.Id
                : ElementId.InvalidElementId;

            IndependentTag probeTag = null;
            bool createdProbe = false;

            Dictionary<ElementId, List<IndependentTag>> existingByDoor =
                CollectDoorTagsGroupedByHost(doc, originalPlanView);
            if (existingByDoor.ContainsKey(probeDoor.Id))
            {
                List<IndependentTag> existing = existingByDoor[probeDoor.Id];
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
                doc.Regenerate();
            }
            catch { }

            bool textMatches = false;
            string actualTagText = "";
            try
            {
                actualTagText = probeTag.TagText;
            }
            catch
            {
                actualTagText = "";
            }

            textMatches = string.Equals(
                NormalizeTypeMarkBrackets(actualTagText),
                expectedTypeMark,
                StringComparison.OrdinalIgnoreCase);

            summary.VerificationExpected = expectedTypeMark;
            summary.VerificationActual = actualTagText ?? "";

            if (!textMatches)
            {
                summary.VerificationMessage = DoorTagFamilyName +
                    " does not appear to display Type Mark correctly";
                return false;
            }

            if (createdProbe)
            {
                summary.MissingTagsCreated = 0; // probe tag will be reused in normal pass if needed
            }

            return true;
        }

        /// <summary>
        /// A tag counts as the preferred kind when it has the preferred type, any type of the same
        /// family, or a family name the library manager recognises as a Type Mark door tag.
        /// </summary>
        private static bool IsAiDoorTagType(IndependentTag tag, FamilySymbol preferredDoorTagType, ElementId aiFamilyId)
        {
            if (tag == null || preferredDoorTagType == null)
                return false;
            if (tag.GetTypeId() == preferredDoorTagType.Id)
                return true;

            FamilySymbol tagType = tag.Document != null
                ? tag.Document.GetElement(tag.GetTypeId()) as FamilySymbol
                : null;
            if (tagType == null || tagType.Family == null)
                return false;
            if (aiFamilyId != ElementId.InvalidElementId && tagType.Family.Id == aiFamilyId)
                return true;
            return PluginLibraryManager.IsDoorTypeMarkTagFamily(tagType.Family.Name);
        }

        /// <summary>
        /// Matches the family name, ignoring case and spaces, as "M Door Tag", "M_Door Tag" or
        /// "MDoorTag".
        /// </summary>
        private static bool IsMDoorTagFamily(IndependentTag tag)
        {
            if (tag == null || tag.Document == null)
                return false;

            FamilySymbol tagType = tag.Document.GetElement(tag.GetTypeId()) as FamilySymbol;
            if (tagType == null || tagType.Family == null)
                return false;

            string familyName = tagType.Family.Name ?? "";
            return familyName.Equals("M Door Tag", StringComparison.OrdinalIgnoreCase)
                || familyName.Equals("M_Door Tag", StringComparison.OrdinalIgnoreCase)
                || familyName.Replace(" ", "").Equals("MDoorTag", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the tag's category id with the door-tag built-in category.
        /// </summary>
        private static bool IsDoorTagCategory(IndependentTag tag)
        {
            if (tag == null || tag.Category == null)
                return false;
            return tag.Category.Id.IntegerValue == (int)BuiltInCategory.OST_DoorTags;
        }

        /// <summary>
        /// Groups the door-category tags in the view by the local door they tag. Tags whose host
        /// cannot be resolved, or whose host is not a door, are skipped. Each list keeps collector
        /// order.
        /// </summary>
        private static Dictionary<ElementId, List<IndependentTag>> CollectDoorTagsGroupedByHost(Document doc, View originalPlanView)
        {
            Dictionary<ElementId, List<IndependentTag>> result =
                new Dictionary<ElementId, List<IndependentTag>>();
            if (doc == null || originalPlanView == null)
                return result;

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
                if (host == null || host.Category == null ||
                    host.Category.Id.IntegerValue != (int)BuiltInCategory.OST_Doors)
                {
                    continue;
                }

                if (!result.ContainsKey(hostId))
                    result[hostId] = new List<IndependentTag>();
                result[hostId].Add(tag);
            }

            return result;
        }

        /// <summary>
        /// Returns null when there are no tags. Otherwise it returns the first preferred-kind tag
        /// in list order. Failing that, it picks the tag whose location point is nearest the
        /// door's. When distances cannot be measured, every score is 0 and the first valid tag
        /// wins, because only a strictly smaller score replaces best.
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
                IndependentTag t = doorTags[i];
                if (t != null && t.IsValidObject && IsAiDoorTagType(t, preferredDoorTagType, aiFamilyId))
                    return t;
            }

            XYZ doorLocation = null;
            LocationPoint doorPoint = door.Location as LocationPoint;
            if (doorPoint != null)
                doorLocation = doorPoint.Point;

            IndependentTag best = null;
            double bestScore = double.MaxValue;
            for (int i = 0; i < doorTags.Count; i++)
            {
                IndependentTag t = doorTags[i];
                if (t == null || !t.IsValidObject)
                    continue;

                double score = 0.0;
                if (doorLocation != null)
                {
                    LocationPoint tp = t.Location as LocationPoint;
                    if (tp != null && tp.Point != null)
                        score = tp.Point.DistanceTo(doorLocation);
                }

                if (best == null || score < bestScore)
                {
                    best = t;
                    bestScore = score;
                }
            }

            return best;
        }

        /// <summary>
        /// A tag counts as legacy when its displayed text is size-like, such as "915x2134". A
        /// failure reading TagText counts as not legacy.
        /// </summary>
        private static bool IsLegacySizeFormatDoorTag(IndependentTag tag)
        {
            if (tag == null)
                return false;

            try
            {
                string txt = tag.TagText;
                if (!string.IsNullOrWhiteSpace(txt) && IsSizeLikeTypeMark(txt))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Counts preferred-kind door tags in the view. Any collector error is swallowed and the
        /// count gathered so far is returned.
        /// </summary>
        private static int CountAiDoorTagsInView(Document doc, View view, FamilySymbol preferredDoorTagType, ElementId aiFamilyId)
        {
            if (doc == null || view == null)
                return 0;

            int count = 0;
            try
            {
                IList<Element> tags = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(IndependentTag))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < tags.Count; i++)
                {
                    IndependentTag tag = tags[i] as IndependentTag;
                    if (tag != null && IsDoorTagCategory(tag) &&
                        IsAiDoorTagType(tag, preferredDoorTagType, aiFamilyId))
                    {
                        count++;
                    }
                }
            }
            catch { }

            return count;
        }

        /// <summary>
        /// Convenience overload that discards the fallback flag.
        /// </summary>
        private static XYZ GetDoorTagCentrePoint(FamilyInstance door, ViewPlan planView)
        {
            bool fallback;
            return GetDoorTagCentrePoint(door, planView, out fallback);
        }

        /// <summary>
        /// Prefers the centre of the door's box in the plan. Failing that it uses the location
        /// point, then the model box centre, and both of these set usedFallback. The point is
        /// projected onto the plan's view plane; the result is null when none is available.
        /// </summary>
        private static XYZ GetDoorTagCentrePoint(FamilyInstance door, ViewPlan planView, out bool usedFallback)
        {
            usedFallback = false;
            if (door == null || planView == null)
                return null;

            XYZ rawCentre = null;
            BoundingBoxXYZ planBB = null;
            try
            {
                planBB = door.get_BoundingBox(planView);
            }
            catch { }

            if (planBB != null)
            {
                rawCentre = (planBB.Min + planBB.Max) * 0.5;
            }
            else
            {
                usedFallback = true;
                LocationPoint pt = door.Location as LocationPoint;
                if (pt != null && pt.Point != null)
                {
                    rawCentre = pt.Point;
                }
                else
                {
                    BoundingBoxXYZ modelBB = null;
                    try
                    {
                        modelBB = door.get_BoundingBox(null);
                    }
                    catch { }
                    if (modelBB != null)
                        rawCentre = (modelBB.Min + modelBB.Max) * 0.5;
                }
            }

            if (rawCentre == null)
                return null;

            return AnnotationPlacementUtils.ProjectPointToViewPlane(planView, rawCentre);
        }

        /// <summary>
        /// Returns TagHeadPosition when it can be read. Otherwise returns the tag's box centre in
        /// the view, then in the model, or null when all of these fail.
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
            catch { }

            BoundingBoxXYZ bb = null;
            try
            {
                bb = tag.get_BoundingBox(view);
            }
            catch { }

            if (bb == null)
            {
                try
                {
                    bb = tag.get_BoundingBox(null);
                }
                catch { }
            }

            if (bb == null)
                return null;

            return (bb.Min + bb.Max) * 0.5;
        }

        /// <summary>
        /// Sets the head position directly. If that throws, it moves the whole tag by centre minus
        /// current head, reading the head in model space when none was given. A displacement under
        /// 1e-9 ft counts as done.
        /// </summary>
        private static bool MoveDoorTagToCentre(Document doc, IndependentTag tag, XYZ centre, XYZ currentHead)
        {
            if (doc == null || tag == null || centre == null)
                return false;

            try
            {
                tag.TagHeadPosition = centre;
                return true;
            }
            catch { }

            if (currentHead == null)
                currentHead = GetTagCurrentHeadPoint(tag, null);
            if (currentHead == null)
                return false;

            XYZ delta = centre - currentHead;
            if (delta.GetLength() < 0.000000001)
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
        /// Turns the leader off only when one is present; errors are ignored.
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
            catch { }
        }

        /// <summary>
        /// Writes the merged tagging counters and flags, followed by the tag load diagnostics when
        /// there are any.
        /// </summary>
        private static void AppendDoorTaggingSummary(StringBuilder log, DoorTaggingSummary summary)
        {
            if (log == null || summary == null)
                return;

            log.AppendLine("DOOR V2 AUTO-TAGGING");
            log.AppendLine("--------------------");
            log.AppendLine("Door V2 auto-tagging module: Active");
            log.AppendLine("requiredDoorTagFamily=" + summary.RequiredTagFamily);
            log.AppendLine("aiDoorTagAlreadyLoaded=" + (summary.TagAlreadyLoaded ? "Yes" : "No"));
            log.AppendLine("aiDoorTagLoadedFrom=" + summary.TagLoadedFrom);
            log.AppendLine("internalLoadedFamilyName=" + summary.LoadedFamilyName);
            log.AppendLine("tagTextVerificationPassed=" + (summary.TagTextVerificationPassed ? "Yes" : "No"));
            log.AppendLine("tagVerificationMessage=" + summary.VerificationMessage);
            log.AppendLine("tagVerificationExpected=" + summary.VerificationExpected);
            log.AppendLine("tagVerificationActual=" + summary.VerificationActual);
            log.AppendLine("originalPlan=" + summary.OriginalPlanName);
            log.AppendLine("doorsVisibleInOriginalPlan=" + summary.VisibleDoorCount);
            log.AppendLine("existingMDoorTagsConverted=" + summary.MDoorTagsConverted);
            log.AppendLine("duplicateDoorTagsRemoved=" + summary.DuplicateDoorTagsRemoved);
            log.AppendLine("missingAiDoorTagsCreated=" + summary.MissingTagsCreated);
            log.AppendLine("finalAiDoorTagsInOriginalPlan=" + summary.FinalTagsInPlan);
            log.AppendLine("doorTagsCentred=" + summary.TagsCentred);
            log.AppendLine("existingCentredTagsRetained=" + summary.ExistingCentredTagsRetained);
            log.AppendLine("existingTagsMovedToCentre=" + summary.ExistingTagsMovedToCentre);
            log.AppendLine("centrePointFallbacksUsed=" + summary.CentrePointFallbacksUsed);
            log.AppendLine("failedCentrePlacements=" + summary.FailedCentrePlacements);
            log.AppendLine("existingDoorTagsFound=" + summary.ExistingDoorTagsFound);
            log.AppendLine("doorTagGroupsWithDuplicates=" + summary.DoorTagGroupsWithDuplicates);
            log.AppendLine("legacySizeFormatTagsConverted=" + summary.LegacySizeFormatTagsConverted);
            log.AppendLine("tagsChangedToPreferredType=" + summary.TagsChangedToPreferredType);
            log.AppendLine("doorTagsCreated=" + summary.DoorTagsCreated);
            log.AppendLine("duplicateTagsPrevented=" + summary.DuplicateTagsPrevented);
            log.AppendLine("failedTagPlacements=" + summary.FailedTagPlacements);
            log.AppendLine("taggingSkippedNoType=" + (summary.SkippedNoTagType ? "Yes" : "No"));
            log.AppendLine("taggingSkippedNotPlan=" + (summary.SkippedNotPlan ? "Yes" : "No"));
            if (!string.IsNullOrEmpty(summary.LoadDiagnostics))
            {
                log.AppendLine("TAG LOAD DIAGNOSTICS");
                log.AppendLine(summary.LoadDiagnostics);
            }
        }

        /// <summary>Mutable workspace for one door type row.</summary>
        private class DoorGroup
        {
            /// <summary>
            /// Normalised Type Mark read after codes were written. Groups with a blank code get no
            /// view and their doors are not tagged.
            /// </summary>
            public string Code { get; set; }
            /// <summary>
            /// Name planned in Execute. When an existing view is reused, this is replaced by that
            /// view's real name.
            /// </summary>
            public string ViewName { get; set; }
            /// <summary>
            /// Sizes in whole millimetres from the type; they are used for crops, sort order and
            /// the fingerprint.
            /// </summary>
            public int Width { get; set; }
            public int Height { get; set; }
            public int Qty { get; set; }
            public string Family { get; set; }
            public string TypeName { get; set; }
            public bool TypeMarkWasBlank { get; set; }
            public string DisplayMarkSource { get; set; }

            public ElementId RepresentativeTypeId { get; set; }
            /// <summary>
            /// First door of the type met in BuildDoorGroupsBySymbol. Its geometry frames the
            /// section and drives crop refinement and isolation.
            /// </summary>
            public ElementId RepresentativeDoorId { get; set; }
            /// <summary>
            /// All instances of the type; TagDoorsInOriginalPlan tags only doors listed here.
            /// </summary>
            public List<ElementId> DoorIds { get; set; }
            /// <summary>
            /// InvalidElementId means the group has no view, and the phases after creation skip it.
            /// </summary>
            public ElementId SourceViewId { get; set; } = ElementId.InvalidElementId;
            /// <summary>
            /// Set when no section could be created. DrawLegendTable then draws an outline instead
            /// of naming a view.
            /// </summary>
            public bool UsedSymbolicFallback { get; set; }
        }

        /// <summary>Per-door-type code mode (Type Mark is primary door code).</summary>
        private class DoorSymbolCodeInfo
        {
            public ElementId SymbolId;
            public string Family;
            public string TypeName;
            public int Width;
            public int Height;
            public int DoorCount;

            /// <summary>
            /// Raw mark before this run, brackets included. Its normalised form becomes the code
            /// again when writing fails.
            /// </summary>
            public string OriginalTypeMark;
            public string ProposedCode;
            /// <summary>
            /// Preserve, Generate or Standardize; only Preserve is counted as a kept code.
            /// </summary>
            public string AssignmentSource;
            /// <summary>
            /// Set for blank, size-like or repeated marks in Preserve mode; the second pass gives
            /// each of these a generated code.
            /// </summary>
            public bool NeedsNewCode;
            public bool SizeLikeTypeMark;
            /// <summary>
            /// Set when a valid mark was already taken by an earlier type. When its new code is
            /// generated, it is counted as a corrected duplicate.
            /// </summary>
            public bool RequiresPreserveCorrection;
        }

        /// <summary>
        /// Counters and status from code assignment. ApplyDoorTypeMarks and Execute fill them, and
        /// AppendDoorCodeAssignment writes them out.
        /// </summary>
        private class DoorCodeAssignmentResult
        {
            public int DoorTypesProcessed;
            public int CodesPreserved;
            public int CodesGenerated;
            public int SizeLikeReplaced;
            public int BracketedNormalised;
            public int DuplicateCorrected;
            public int TypeMarksWriteFailed;
            public bool DoorDataChanged;
            public string Mode = "Standardize";
            public string PresentationStatus = "";
            /// <summary>
            /// One entry per type whose Type Mark could not be written, giving the family, the type
            /// and the reason.
            /// </summary>
            public List<string> WriteFailures = new List<string>();
        }

        /// <summary>
        /// Tagging counters for one plan, or for the whole run. Execute merges each plan's copy
        /// into one total with MergeDoorTaggingSummary.
        /// </summary>
        private class DoorTaggingSummary
        {
            public int VisibleDoorCount;
            public int DoorsProcessed;
            public int TagTypesResolved;
            public bool TagAlreadyLoaded;
            public bool TagTextVerificationPassed;
            public int ExistingDoorTagsFound;
            public int DoorTagGroupsWithDuplicates;
            public int LegacySizeFormatTagsConverted;
            public int DuplicateDoorTagsRemoved;
            public int TagsChangedToPreferredType;
            public int NewTagsPlaced;
            /// <summary>
            /// A verification that created a probe tag resets this to 0; it is then raised for each
            /// tag created in the main pass.
            /// </summary>
            public int MissingTagsCreated;
            public int MDoorTagsConverted;
            public int FinalTagCount;
            public int FinalTagsInPlan;
            public int TagsCentred;
            public int ExistingCentredTagsRetained;
            public int ExistingTagsMovedToCentre;
            public int CentrePointFallbacksUsed;
            public int FailedCentrePlacements;
            public int DoorTagsCreated;
            public int DuplicateTagsPrevented;
            public int FailedTagPlacements;
            public bool SkippedNoTagType;
            public bool SkippedNotPlan;
            /// <summary>
            /// Execute starts the total with the active view's name, and the names of merged plans
            /// are appended after it, separated by "; ".
            /// </summary>
            public string OriginalPlanName = "";
            public string PreferredTagTypeName = "";
            public string RequiredTagFamily = DoorTagFamilyName;
            public string TagLoadedFrom = "";
            public string LoadedFamilyName = "";
            public string VerificationMessage = "";
            public string VerificationExpected = "";
            public string VerificationActual = "";
            public string LoadDiagnostics = "";
        }
    }
}
