/*
 * Builds one outside-elevation section view per window type for a window legend, after first
 * rewriting each window type's Type Mark as its window code, then tags windows in documented floor
 * plans. Execute drives the run: it collects all window instances and asks for a coding mode.
 * Inside one transaction group it writes Type Marks, groups instances by type, clears old legend
 * artifacts, creates or reuses a section per group, regenerates, tightens each crop to the
 * window's own geometry, isolates the window and stores a hash of the group data in extensible
 * storage. Output registration and plan tagging then run in their own transactions, so their
 * failure cannot undo the committed views. Every phase appends to one StringBuilder log, saved to
 * a timestamped temp file at the end.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System.Security.Cryptography;
using RevitAIPlugin.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RevitAIPlugin.Commands;

/// <summary>
/// Manual transaction mode lets Execute open its own TransactionGroup and the series of named
/// transactions that follow, each of which is started and committed explicitly.
/// </summary>
[TransactionAttribute(TransactionMode.Manual)]
[RegenerationAttribute(RegenerationOption.Manual)]
public class WindowLegendCommandV2 : IExternalCommand
{
    /// <summary>
    /// Remembers the user's coding choice for the current session; it is offered
    /// as the default the next time the command prompts.
    /// 1 = standardize, 2 = preserve valid codes.
    /// </summary>
    private static int s_sessionWindowCodeMode = 1;
    /// <summary>
    /// One entry per window FamilySymbol, built after the Type Marks are written. It carries what
    /// the section view, crop refinement, isolation, presentation item, fingerprint and plan
    /// tagging all read. Execute fills SourceViewId, SourceViewName and IsUnsupported during the
    /// source-view pass.
    /// </summary>
    private class WindowGroup
    {
        /// <summary>
        /// Trimmed window code / display mark for the definition view and sheet.
        /// </summary>
        public string DisplayMark { get; set; }
        /// <summary>
        /// Name of the section view for this group: first the preferred name, then replaced by a
        /// reused view's real name, or by a numbered production name when the preferred one is
        /// taken.
        /// </summary>
        public string SourceViewName { get; set; }
        /// <summary>
        /// Nominal document width from parameters.
        /// </summary>
        public int WidthMm { get; set; }
        /// <summary>
        /// Nominal document height from parameters.
        /// </summary>
        public int HeightMm { get; set; }
        /// <summary>
        /// Number of instances of this symbol collected for the group; it is part of the
        /// fingerprint, so adding or removing a window of this type changes the stored hash.
        /// </summary>
        public int Quantity { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        /// <summary>
        /// True when the Type Mark read back after writing was blank or whitespace; groups whose
        /// DisplayMark is blank are left out of groupsOrdered and so get no view.
        /// </summary>
        public bool TypeMarkWasBlank { get; set; }
        /// <summary>
        /// Type Mark State
        /// </summary>
        public string TypeMarkState { get; set; }
        /// <summary>
        /// Type id of the window symbol; the group key is its integer value as a string, and it is
        /// the last tie-breaker when groups are sorted.
        /// </summary>
        public ElementId SymbolId { get; set; }
        /// <summary>
        /// First instance of the type met in collector order; its position and bounding box drive
        /// the section origin, the crop, the reuse check and the isolation.
        /// </summary>
        public ElementId RepresentativeWindowId { get; set; }
        /// <summary>
        /// Every instance id in the group; plan tagging limits the windows it tags to the union of
        /// these lists.
        /// </summary>
        public List<ElementId> InstanceIds { get; set; }
        /// <summary>
        /// Stays invalid when no view could be reused or created, and every later phase skips
        /// groups left in that state.
        /// </summary>
        public ElementId SourceViewId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// True when no section could be created for the group; such groups are counted as
        /// unsupported and left out of crop, isolation and the presentation items.
        /// </summary>
        public bool IsUnsupported { get; set; }
    }
    /// <summary>
    /// Working record per window type used only inside ApplyWindowTypeMarks, to classify the
    /// current Type Mark and carry the code that will be written.
    /// </summary>
    private class WindowTypeEntry
    {
        public ElementId SymbolId;
        public string FamilyName;
        public string TypeName;
        public int WidthMm;
        public int HeightMm;
        /// <summary>
        /// Counts instances of this type; only the first instance whose type has readable width and
        /// height creates the entry.
        /// </summary>
        public int InstanceCount;
        /// <summary>
        /// Raw Type Mark as read, before bracket stripping; if writing the new code fails,
        /// AssignedCode falls back to this value with brackets removed.
        /// </summary>
        public string CurrentTypeMark;
        public string AssignedCode;
        /// <summary>
        /// One of Preserve, Generate or Standardize; only entries marked Preserve are counted as
        /// existing codes kept.
        /// </summary>
        public string Action;
        /// <summary>
        /// Preserve mode only: set for blank, size-like or repeated marks, which then receive a new
        /// W number in the second pass.
        /// </summary>
        public bool NeedsCode;
        /// <summary>
        /// These two flags feed the SizeLikeReplaced and DuplicateCodesCorrected counters when a
        /// generated code replaces the mark in Preserve mode.
        /// </summary>
        public bool WasSizeLike;
        public bool WasDuplicate;
    }
    /// <summary>
    /// Counters and status for the code-assignment step, filled by ApplyWindowTypeMarks and Execute
    /// and written to the log by AppendWindowCodeAssignment.
    /// </summary>
    private class WindowCodeAssignmentResult
    {
        /// <summary>
        /// Preserve vs Standardize mode.
        /// </summary>
        public string Mode = "Standardize";
        /// <summary>
        /// Number of distinct window types with readable positive width and height, i.e. the types
        /// that received a code decision.
        /// </summary>
        public int WindowTypesProcessed;
        public int ExistingCodesPreserved;
        public int CodesGenerated;
        public int SizeLikeReplaced;
        /// <summary>
        /// Counts marks wrapped in round brackets: in Preserve mode only when something remains
        /// inside them, in Standardize mode for any bracketed mark including an empty pair.
        /// </summary>
        public int BracketedNormalised;
        public int DuplicateCodesCorrected;
        /// <summary>
        /// Types whose Type Mark could not be set; each one also adds a text line to WriteFailures,
        /// which the log prints one per line.
        /// </summary>
        public int TypeMarksWriteFailed;
        /// <summary>
        /// The defaults describe a changed run; Execute overwrites both after comparing the new
        /// fingerprint with the stored one.
        /// </summary>
        public bool PresentationDataChanged = true;
        public string PresentationStatus = "Updated because window data changed";
        public List<string> WriteFailures = new List<string>();
    }
    /// <summary>
    /// Tagging counters for one plan or, after MergeWindowTaggingSummary, the sum over every plan
    /// tagged in the run.
    /// </summary>
    private class WindowTaggingSummary
    {
        public int VisibleWindowCount;
        public int WindowsProcessed;
        /// <summary>
        /// Starts as the active view name in Execute; merged plan names are then appended after it,
        /// separated by semicolons.
        /// </summary>
        public string OriginalPlanViewName = "";
        public string RequiredTagFamily = "GalroLia_WindowTag_TypeMark";
        public bool TagAlreadyLoaded;
        public string TagLoadedFrom = "";
        public string InternalLoadedFamilyName = "";
        /// <summary>
        /// Set only when the probe tag's text matched the probe window's Type Mark during
        /// verification.
        /// </summary>
        public bool TagTextVerificationPassed;
        public string VerificationMessage = "";
        public int ExistingWindowTagCount;
        public int WindowsWithMultipleTags;
        public int ExistingTagsConverted;
        public int DuplicateTagsRemoved;
        public int TagsRetyped;
        public int TagsCreated;
        /// <summary>
        /// These three count each positioned tag by its final offset: at most 230.5 mm, at least
        /// 349.5 mm, or anything in between.
        /// </summary>
        public int TagsAtNominalOffset;
        public int TagsPushedBeyondNominal;
        public int MaximumOffsetFallbacks;
        /// <summary>
        /// Tags whose head was already within 1 paper mm of the computed point and were left where
        /// they were.
        /// </summary>
        public int TagsRetained;
        public int FinalTagCount;
        public int FailedPlacements;
        /// <summary>
        /// Probe text expected from the Type Mark and the text the tag actually showed, both kept
        /// for the log.
        /// </summary>
        public string ExpectedProbeText = "";
        public string ActualProbeText = "";
        public string LoadDiagnostics = "";
        /// <summary>
        /// Set when no tag type could be resolved or loaded; TaggingSkippedNotPlan marks runs where
        /// no plan could be tagged.
        /// </summary>
        public bool TaggingSkippedNoType;
        public bool TaggingSkippedNotPlan;
    }
    /// <summary>
    /// Exact names of older drafting legend views and sheets; DeletePreviousLegendArtifacts removes
    /// views and sheets carrying these names at the start of every run, and the legend table
    /// drawing recognises them.
    /// </summary>
    private const string LegendViewName = "GALROLIA Window Legend V2";
    private const string LegendViewNameLegacy = "AI Window Legend V2";
    private const string LegendSheetName = "GALROLIA Window Legend V2 Sheet";
    private const string LegendSheetNameLegacy = "AI Window Legend V2 Sheet";
    /// <summary>
    /// Machine prefix for GalroLia window source views (legacy had no " - " after prefix).
    /// </summary>
    private const string LegendViewPrefix = "AI_WINDOW_LEGEND_";
    /// <summary>
    /// Prefix given to newly created section views; views with the machine prefix above, or
    /// registered as outputs, are the ones this command deletes when duplicated or stale.
    /// </summary>
    private const string LegendViewProductionPrefix = "CD WINDOW - ";
    /// <summary>
    /// Revit stores lengths in feet; millimetres divided by this give feet, e.g. 1200 mm / 304.8 ≈
    /// 3.937 ft, and feet times this give millimetres.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// Legend table geometry in drafting-view feet: columns of 1.4, 3.6 and 2.8 make a 7.8 ft wide
    /// table, with a 1.0 ft title band and 2.6 ft per window row.
    /// </summary>
    private const double ColMark = 1.4;
    private const double ColGraphic = 3.6;
    private const double ColInfo = 2.8;
    private const double TitleHeight = 1.0;
    private const double RowHeight = 2.6;
    /// <summary>
    /// Box that a symbolic window graphic is scaled down to fit inside one table row.
    /// </summary>
    private const double GraphicBoxWidth = 3.2;
    private const double GraphicBoxHeight = 1.9;
    /// <summary>
    /// 150 mm expressed in feet (about 0.492 ft), used as the margin above and below the visible
    /// window geometry when a crop is refined.
    /// </summary>
    private const double CropMarginFt = 150.0 / MmPerFoot;
    /// <summary>
    /// Margins added on each side of the nominal window size for the first, generous crop set when
    /// the section is created; the crop is tightened later from geometry.
    /// </summary>
    private const double ProvisionalHorizontalSafetyMarginMm = 600.0;
    private const double ProvisionalHorizontalSafetyMarginFt = ProvisionalHorizontalSafetyMarginMm / MmPerFoot;
    private const double ProvisionalVerticalSafetyMarginMm = 400.0;
    private const double ProvisionalVerticalSafetyMarginFt = ProvisionalVerticalSafetyMarginMm / MmPerFoot;
    /// <summary>
    /// Final geometry-intersection refinement margins.
    /// </summary>
    private const double FinalHorizontalGeometryMarginMm = 200.0;
    private const double FinalHorizontalGeometryMarginFt = FinalHorizontalGeometryMarginMm / MmPerFoot;
    private const double FinalVerticalGeometryMarginMm = 150.0;
    private const double FinalVerticalGeometryMarginFt = FinalVerticalGeometryMarginMm / MmPerFoot;
    /// <summary>
    /// Final fallback if no usable element geometry is found.
    /// </summary>
    private const double HorizontalFallbackMarginMm = 300.0;
    private const double HorizontalFallbackMarginFt = HorizontalFallbackMarginMm / MmPerFoot;
    private const double VerticalFallbackMarginMm = 250.0;
    private const double VerticalFallbackMarginFt = VerticalFallbackMarginMm / MmPerFoot;
    private const double MinClearancePaperMm = 3.0;
    /// <summary>
    /// Moderate legend crop: small, conservative offsets only (no dynamic callout growth).
    /// </summary>
    private const double ElevationPlaneOffsetFt = 150.0 / MmPerFoot;
    /// <summary>
    /// Depths of the section box along its view axis: a small near limit on the negative side, and
    /// a margin added beyond the wall thickness for the far limit.
    /// </summary>
    private const double ElevationViewFrontDepthFt = 0.08;
    private const double ElevationViewBackDepthMarginFt = 0.25;
    /// <summary>
    /// Tag offsets from the wall centre-line, in model millimetres: start at 230, grow in 25 mm
    /// steps, and never go beyond 350.
    /// </summary>
    private const double WindowTagOffsetMm = 230.0;
    private const double WindowTagMaximumOffsetMm = 350.0;
    private const double WindowTagClearStepMm = 25.0;
    /// <summary>
    /// Matches two numbers joined by x, X or ×, with optional decimals, spaces and a trailing mm or
    /// m unit in either case, such as 1.2 x 2.4 m; a third dimension or any extra text makes it
    /// fail.
    /// </summary>
    private static readonly Regex SizeLikeTypeMarkRegex = new Regex(
        @"^\s*\d+(\.\d+)?\s*[xX×]\s*\d+(\.\d+)?(\s*(mm|MM|m|M))?\s*$",
        RegexOptions.Compiled);
    /// <summary>
    /// Extensible-storage schema holding the window v2 presentation fingerprint.
    /// </summary>
    private static readonly System.Guid WindowV2FingerprintSchemaGuid =
        new System.Guid("A1B2C3D4-E5F6-4789-A012-3456789ABCDE");
    /// <summary>
    /// Schema and field names; the schema is looked up by its GUID, so these names take effect only
    /// when the schema is first built.
    /// </summary>
    private const string WindowV2FingerprintSchemaName = "RevitAI_WindowV2PresentationFingerprint";
    private const string WindowV2FingerprintFieldName = "Fingerprint";
    /// <summary>
    /// Runs the whole window legend pipeline. Returns Succeeded with nothing changed when there are
    /// no windows or no usable groups, Cancelled when the mode dialog is dismissed, and Failed with
    /// message filled when any phase inside the main transaction group throws.
    /// </summary>
    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        Autodesk.Revit.DB.ElementSet elements)
    {
        UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData);
        Document doc = uidoc.Document;

        View activeView = doc.ActiveView;
        // The original view is kept because it serves as the fallback plan for tagging when no
        // documented plan is eligible.
        ElementId originalViewId = activeView?.Id ?? ElementId.InvalidElementId;
        View originalView = activeView;
        StringBuilder log = new StringBuilder();

        // Run metrics shared by every phase; LogPath is fixed here, before any work, so even a
        // fatal error writes its log to the same file.
        WindowPresentationRunResult run = new WindowPresentationRunResult
        {
            LogPath = CreateWindowLogPath()
        };
        Stopwatch totalTimer = Stopwatch.StartNew();
        WindowTaggingSummary taggingSummary = new WindowTaggingSummary
        {
            OriginalPlanViewName = activeView?.Name ?? "(none)"
        };
        // With no active view the summary starts marked as a non-plan start, though documented
        // plans can still be tagged later.
        if (originalViewId == ElementId.InvalidElementId)
        {
            taggingSummary.TaggingSkippedNotPlan = true;
        }

        try
        {
            // Records that windows are collected once for the whole run; every later phase reuses
            // allWindows.
            run.WindowCollectionCount = 1;

            List<FamilyInstance> allWindows = CollectWindows(doc, originalView);
            run.WindowInstanceCount = allWindows.Count;

            if (allWindows.Count == 0)
            {
                // An empty project is reported and treated as success before any dialog or
                // transaction is started.
                GalroLiaUi.ShowInfo("Window Legend V2", "No windows found in project.");
                return Result.Succeeded;
            }

            // The dialog comes before any transaction, so cancelling leaves the document
            // untouched.
            if (!TryPromptWindowCodeMode(out int windowCodeMode))
            {
                return Result.Cancelled;
            }
            // Stored so the next run in this session offers the same choice as its default.
            s_sessionWindowCodeMode = windowCodeMode;

            WindowCodeAssignmentResult codeAssignment = new WindowCodeAssignmentResult
            {
                Mode = windowCodeMode == 2 ? "Preserve" : "Standardize"
            } ;

            // Read before anything is written, so the later comparison is against the value stored
            // by the previous run.
            string previousFingerprint = ReadWindowV2Fingerprint(doc);

            Dictionary<string, WindowGroup> symbolGroups = null;
            List<WindowGroup> groupsOrdered = null;
            string newFingerprint = "";
            bool windowsChanged = true;

            // Every document change below shares this TransactionGroup and is assimilated into a
            // single undo step; rolling the group back also undoes its already committed inner
            // transactions, including the Type Mark writes.
            using (TransactionGroup tg = new TransactionGroup(doc, "GALROLIA Window Legend and Presentation"))
            {
                tg.Start();
                try
                {
                    // Preserve / Standardize coding first, then group, fingerprint, and presentation build.
                    using (Transaction typeMarkTx = new Transaction(doc, "Assign Window V2 Type Marks"))
                    {
                        typeMarkTx.Start();

                        // Writing the marks and grouping in the same transaction lets the grouping
                        // read the marks just written, so each group's DisplayMark is the new
                        // code.
                        ApplyWindowTypeMarks(doc, allWindows, windowCodeMode, codeAssignment);

                        symbolGroups = BuildWindowGroupsBySymbol(allWindows, doc);

                        typeMarkTx.Commit();
                    }

                    // Null or empty when no instance had a type with readable positive width and
                    // height.
                    if (symbolGroups == null || symbolGroups.Count == 0)
                    {
                        // Rolling back here reverts the Type Marks written above before the
                        // command returns.
                        tg.RollBack();
                        GalroLiaUi.ShowInfo("Window Legend V2", "No window types with writable Type Marks were available.");
                        return Result.Succeeded;
                    }

                    run.WindowGroupCount = symbolGroups.Count;

                    // Groups with W-number codes come first in numeric order, W2 before W10; any
                    // other code sorts as int.MaxValue and falls to the end, ordered by width,
                    // height, family, type and id, so the order is repeatable between runs.
                    groupsOrdered = symbolGroups.Values
                        .Where(g => !string.IsNullOrWhiteSpace(g.DisplayMark))
                        .OrderBy(g => ParseWindowCodeSortKey(g.DisplayMark))
                        .ThenBy(g => g.WidthMm)
                        .ThenBy(g => g.HeightMm)
                        .ThenBy(g => g.FamilyName, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(g => g.TypeName, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(g => g.SymbolId.IntegerValue)
                        .ToList();

                    newFingerprint = BuildWindowV2Fingerprint(groupsOrdered);
                    // An empty stored value means a first run or an unreadable store, and is
                    // treated as changed data.
                    windowsChanged = string.IsNullOrEmpty(previousFingerprint) ||
                        !string.Equals(previousFingerprint, newFingerprint, StringComparison.Ordinal);
                    codeAssignment.PresentationDataChanged = windowsChanged;
                    codeAssignment.PresentationStatus = windowsChanged
                        ? "Updated because window data changed"
                        : "Rebuilt with no window-data changes";

                    int removedLegacyArtifacts = 0;
                    int legendViewsExistingBeforeRun = 0;
                    int legendViewsCreatedThisRun = 0;
                    int legendViewsReusedThisRun = 0;
                    int duplicateLegendViewsRemoved = 0;

                    // --------------------------
                    // PHASE 1 — PURE EDIT / CLEANUP (no source-view creation)
                    // --------------------------
                    using (Transaction cleanupTx = new Transaction(doc, "Delete previous AI window presentation sheets"))
                    {
                        cleanupTx.Start();

                        // Removes earlier drafting legends and sheets, then duplicate legend
                        // views, and only then counts the legend views left, so the existing count
                        // reflects the state after cleanup.
                        DeletePreviousLegendArtifacts(doc);
                        duplicateLegendViewsRemoved = RemoveDuplicateWindowLegendViews(doc, groupsOrdered, log);
                        legendViewsExistingBeforeRun = CountWindowLegendViews(doc);

                        cleanupTx.Commit();
                    }

                    // --------------------------
                    // SECTION VIEW TYPE
                    // --------------------------
                    var sectionType = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.ViewFamilyType))
                        .Cast<Autodesk.Revit.DB.ViewFamilyType>()
                        .FirstOrDefault(x =>
                            x.ViewFamily == Autodesk.Revit.DB.ViewFamily.Section);

                    // The first Section view family type found is used for every new legend
                    // section; without one no view can be made, and the throw rolls back the whole
                    // group through the catch below.
                    if (sectionType == null)
                        throw new Exception("No section view type found in project.");

                    Stopwatch viewTimer = Stopwatch.StartNew();

                    // --------------------------
                    // PHASE 2 — SOURCE VIEW PASS
                    // --------------------------
                    using (Transaction viewTx = new Transaction(doc, "Create or reuse AI window legend source views"))
                    {
                        viewTx.Start();

                        foreach (var group in groupsOrdered)
                        {
                            // The preferred name comes from the shared naming helper, which is
                            // handed a name-exists check; it may still be replaced below.
                            string desiredName = GalroLiaLegendViewNames.PreferExistingWindowLegendName(v => ViewNameExists(doc, v), group.DisplayMark);
                            group.SourceViewName = desiredName;

                            // Looks for an earlier legend view by the sanitised code, so views
                            // persist between runs and are reused rather than recreated.
                            var existingView = FindExistingWindowLegendView(doc, group.DisplayMark);

                            // A view found by code is reused only if it still frames this group's
                            // representative window; a view left from the type that held the code
                            // before is replaced.
                            var reuseWindow = doc.GetElement(group.RepresentativeWindowId) as FamilyInstance;
                            if (existingView != null && !WindowLegendViewFramesWindow(existingView, reuseWindow))
                            {
                                // Only a view with the machine prefix, or one registered as an
                                // output of the plugin, is deleted; any other view found is left
                                // in place and simply not reused.
                                bool ownedView = (existingView.Name != null
                                        && existingView.Name.StartsWith(LegendViewPrefix, StringComparison.OrdinalIgnoreCase))
                                    || RevitAIPlugin.Shared.GalroLiaOutputRegistry.IsGalroLiaOwned(existingView);
                                if (ownedView)
                                {
                                    SafeDeleteGalroLiaWindowLegendView(doc, existingView, log);
                                }

                                existingView = null;
                            }

                            if (existingView != null)
                            {
                                group.SourceViewId = existingView.Id;
                                group.SourceViewName = existingView.Name;
                                group.IsUnsupported = false;
                                run.RealSourceViewCount++;
                                legendViewsReusedThisRun++;
                            }
                            else
                            {
                                // The preferred name may already belong to another view, for
                                // example one kept for a different type; a numbered production
                                // name avoids the clash, since Revit rejects a duplicate view
                                // name.
                                if (ViewNameExists(doc, group.SourceViewName))
                                {
                                    group.SourceViewName = GetUniqueLegendViewName(doc, group.DisplayMark);
                                }

                                var representativeWindow = doc.GetElement(group.RepresentativeWindowId) as FamilyInstance;
                                if (representativeWindow != null &&
                                    TryCreateWindowLegendSection(doc, sectionType.Id, representativeWindow, group, out var sectionView))
                                {
                                    group.SourceViewId = sectionView.Id;
                                    group.IsUnsupported = false;
                                    run.RealSourceViewCount++;
                                    legendViewsCreatedThisRun++;
                                }
                                else
                                {
                                    // Groups whose window is missing or whose section cannot be
                                    // built (no bounding box, zero size, no facing, or a host wall
                                    // that is not a straight line) are marked unsupported and
                                    // skipped by later phases.
                                    group.IsUnsupported = true;
                                    run.UnsupportedGroupCount++;
                                }
                            }
                        }

                        viewTx.Commit();
                    }

                    viewTimer.Stop();
                    run.SourceViewCreationDurationMs = viewTimer.ElapsedMilliseconds;

                    log.AppendLine();
                    log.AppendLine("WINDOW PROJECT INVENTORY");
                    log.AppendLine("------------------------");
                    log.AppendLine("projectWindowInstances=" + allWindows.Count);
                    log.AppendLine("distinctWindowTypes=" + groupsOrdered.Count);
                    log.AppendLine("legendViewsExisting=" + legendViewsExistingBeforeRun);
                    log.AppendLine("legendViewsCreated=" + legendViewsCreatedThisRun);
                    log.AppendLine("legendViewsReused=" + legendViewsReusedThisRun);
                    log.AppendLine("duplicateLegendViewsRemoved=" + duplicateLegendViewsRemoved);
                    // yes only when every ordered group ended up with a real source view.
                    log.AppendLine("firstRunComplete=" + (run.RealSourceViewCount >= groupsOrdered.Count ? "yes" : "no"));
                    log.AppendLine("WindowSecondRunRequired=no");

                    // --------------------------
                    // PHASE 3 — REGENERATE
                    // --------------------------
                    using (Transaction regenTx = new Transaction(doc, "Regenerate window legend source views"))
                    {
                        regenTx.Start();
                        // Regeneration makes the new sections' crop boxes and element bounding
                        // boxes current before crop refinement reads them.
                        doc.Regenerate();
                        run.ExplicitRegenerateCount++;
                        regenTx.Commit();
                    }

                    Stopwatch cropTimer = Stopwatch.StartNew();

                    // --------------------------
                    // PHASE 4 — CROP REFINEMENT
                    // --------------------------
                    using (Transaction cropTx = new Transaction(doc, "Refine AI window legend crops"))
                    {
                        cropTx.Start();

                        foreach (var group in groupsOrdered)
                        {
                            if (group.IsUnsupported || group.SourceViewId == ElementId.InvalidElementId)
                                continue;

                            var sourceView = doc.GetElement(group.SourceViewId) as ViewSection;
                            var representativeWindow = doc.GetElement(group.RepresentativeWindowId) as FamilyInstance;
                            if (sourceView == null || representativeWindow == null)
                                continue;

                            // Ids of the window and its nested components; only these elements
                            // bound the refined crop, so walls and other model elements never
                            // widen it.
                            var keepIds = new HashSet<ElementId>();
                            CollectWindowGeometryKeepIds(representativeWindow, keepIds);

                            if (TryRefineWindowLegendCrop(
                                doc,
                                sourceView,
                                representativeWindow,
                                group,
                                keepIds,
                                out WindowCropRefinementResult cropResult))
                            {
                                run.CropRefinedViewCount++;
                            }

                            // Logged whether or not refinement succeeded, so a failed view keeps
                            // its reason in the audit.
                            AppendWindowCropAudit(log, cropResult);
                        }

                        cropTx.Commit();
                    }

                    using (Transaction cropRegenTx = new Transaction(doc, "Regenerate refined window legend crops"))
                    {
                        cropRegenTx.Start();
                        // A second regeneration applies the new crop boxes before isolation
                        // decides what is visible.
                        doc.Regenerate();
                        run.ExplicitRegenerateCount++;
                        cropRegenTx.Commit();
                    }

                    cropTimer.Stop();
                    run.CropRefinementDurationMs = cropTimer.ElapsedMilliseconds;
                    // Fixed at one because a single regeneration follows the crop pass.
                    run.CropRefinementRegenerateCount = 1;

                    Stopwatch isolateTimer = Stopwatch.StartNew();

                    // --------------------------
                    // PHASE 5 — ISOLATION
                    // --------------------------
                    using (Transaction isoTx = new Transaction(doc, "Isolate AI window legend source views"))
                    {
                        isoTx.Start();

                        foreach (var group in groupsOrdered)
                        {
                            if (group.IsUnsupported || group.SourceViewId == ElementId.InvalidElementId)
                                continue;

                            var view = doc.GetElement(group.SourceViewId) as ViewSection;
                            var representativeWindow = doc.GetElement(group.RepresentativeWindowId) as FamilyInstance;
                            if (view == null || representativeWindow == null)
                                continue;

                            // Counted once per isolation call, one per supported group.
                            run.IsolationElementCollectorCount++;
                            WindowPresentationIsolationService.IsolateWindow(
                                doc,
                                view,
                                representativeWindow,
                                out WindowIsolationResult isolationResult);
                            // The isolation call is not given the code, so it is filled in here
                            // before the result is logged.
                            isolationResult.WindowCode = group.DisplayMark;
                            run.TotalElementsHidden += isolationResult.ElementHiddenCount;

                            // A view counts as isolated if isolation passed, or at least left the
                            // representative window visible.
                            if (isolationResult.IsolationPassed || isolationResult.RepresentativeWindowVisible)
                            {
                                run.IsolatedSourceViewCount++;
                            }

                            WindowPresentationIsolationService.AppendIsolationLog(log, isolationResult);
                        }

                        isoTx.Commit();
                    }

                    isolateTimer.Stop();
                    run.IsolationDurationMs = isolateTimer.ElapsedMilliseconds;

                    // One placeable item per supported group, carrying its code, size, quantity
                    // and the source view's current scale.
                    List<WindowPresentationItem> windowPresentationItems = new List<WindowPresentationItem>();

                    foreach (var group in groupsOrdered)
                    {
                        if (group.IsUnsupported || group.SourceViewId == ElementId.InvalidElementId)
                            continue;

                        WindowPresentationItem item = new WindowPresentationItem
                        {
                            Code = group.DisplayMark,
                            SourceViewId = group.SourceViewId,
                            SourceViewName = group.SourceViewName,
                            RepresentativeWindowId = group.RepresentativeWindowId,
                            Quantity = group.Quantity,
                            FamilyName = group.FamilyName,
                            TypeName = group.TypeName,
                            WidthMm = group.WidthMm,
                            HeightMm = group.HeightMm,
                            UsedSymbolicFallback = false
                        };

                        // The scale is taken unchanged from the section; original and selected
                        // scale start equal.
                        ViewSection realView = doc.GetElement(group.SourceViewId) as ViewSection;
                        if (realView != null)
                        {
                            item.OriginalScale = realView.Scale;
                            item.SelectedScale = realView.Scale;
                        }

                        windowPresentationItems.Add(item);
                    }

                    using (Transaction dimTx = new Transaction(doc, "Ensure Dimensions visible on window legend views"))
                    {
                        dimTx.Start();
                        // Both name prefixes are passed because source views may carry the machine
                        // prefix or the production prefix.
                        GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(
                            doc,
                            LegendViewProductionPrefix,
                            log);
                        GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(
                            doc,
                            LegendViewPrefix,
                            log);
                        dimTx.Commit();
                    }

                    // Only writes log lines for the placeable items; no document change is made
                    // here.
                    AppendWindowPresentationDataFromPlaceable(doc, windowPresentationItems, log);

                    // Sheet creation and placement are centralized elsewhere.
                    // This command now produces validated placeable window legend views only.
                    log.AppendLine();
                    log.AppendLine("sheetCreationSkipped=centralizedToSheetAI");
                    log.AppendLine("placeableLegendViews=" + windowPresentationItems.Count);

                    // No sheets are made by this command, so an empty sheet result is merged; this
                    // sets sheet and placement counts to zero and marks the summary passed.
                    WindowPresentationRunResult sheetRun = new WindowPresentationRunResult
                    {
                        SummaryPassed = true,
                        SheetCount = 0,
                        PlacedViewCount = 0
                    };
                    MergeSheetRun(run, sheetRun);

                    // Hide the markers of the window legend source views on documentation views.
                    using (Transaction markerTx = new Transaction(doc, "Hide window legend markers on plans and sections"))
                    {
                        markerTx.Start();
                        // In silent one-click runs marker hiding is left to a later combined pass,
                        // but the transaction still starts and commits either way.
                        if (!GalroLiaOneClickContext.SilentExecution)
                        {
                            List<ElementId> sourceViewIdsForMarkers = new List<ElementId>();
                            if (groupsOrdered != null)
                            {
                                for (int j = 0; j < groupsOrdered.Count; j++)
                                {
                                    var g = groupsOrdered[j];
                                    // Gathers each group's source view id so only markers of these
                                    // views are hidden.
                                    if (g != null && g.SourceViewId != null && g.SourceViewId != ElementId.InvalidElementId)
                                    {
                                        sourceViewIdsForMarkers.Add(g.SourceViewId);
                                    }
                                }
                            }

                            var markerSw = Stopwatch.StartNew();
                            int hiddenMarkers = GalroLiaReferenceMarkerVisibility.HideInternalPresentationMarkersOnDocumentationViews(
                                doc,
                                sourceViewIdsForMarkers,
                                doc.ActiveView as ViewPlan,
                                log);

                            markerSw.Stop();
                            if (log != null)
                            {
                                log.AppendLine("WindowSourceMarkerCount=" + sourceViewIdsForMarkers.Count);
                                log.AppendLine("WindowMarkerCleanupMs=" + markerSw.ElapsedMilliseconds);
                                log.AppendLine("WindowMarkersHidden=" + hiddenMarkers);
                            }
                        }
                        else if (log != null)
                        {
                            log.AppendLine("WindowMarkerCleanupDeferred=OneClickCombinedPass");
                        }

                        markerTx.Commit();
                    }

                    using (Transaction fingerprintTx = new Transaction(doc, "Store Window V2 presentation fingerprint"))
                    {
                        fingerprintTx.Start();
                        // Saved last inside the group, so a failure in any earlier phase leaves
                        // the previous fingerprint as it was.
                        SaveWindowV2Fingerprint(doc, newFingerprint);
                        fingerprintTx.Commit();
                    }

                    // Merges every inner transaction into one undo entry named after the group.
                    tg.Assimilate();
                }
                catch
                {
                    // Only a group still open can be rolled back; the exception is rethrown to the
                    // outer handler, which logs it and reports failure.
                    if (tg.GetStatus() == TransactionStatus.Started)
                    {
                        tg.RollBack();
                    }

                    throw;
                }
            }

            // Registration runs after the group is assimilated and any error is swallowed, so the
            // views built above stay in the document either way.
            try
            {
                using (Transaction registryTx = new Transaction(doc, "GalroLia — Register Window Presentation Outputs"))
                {
                    registryTx.Start();
                    if (groupsOrdered != null)
                    {
                        for (int regIdx = 0; regIdx < groupsOrdered.Count; regIdx++)
                        {
                            WindowGroup grp = groupsOrdered[regIdx];
                            if (grp == null || grp.SourceViewId == null || grp.SourceViewId == ElementId.InvalidElementId)
                            {
                                continue;
                            }

                            // Each real source view is registered under the window legend kind,
                            // the same kind that is queried to discover legend views on the next
                            // run; the result is ignored.
                            GalroLiaOutputRegistry.TryRegister(
                                doc,
                                grp.SourceViewId,
                                "WindowLegend",
                                "WindowLegendV2",
                                out _);
                        }
                    }

                    // Both possible schedule names are tried; whichever exists is registered and
                    // missing ones are ignored.
                    GalroLiaOutputRegistry.TryRegisterByExactName(
                        doc,
                        "GALROLIA Window Schedule",
                        "WindowSchedule",
                        "WindowLegendV2",
                        out _);

                    GalroLiaOutputRegistry.TryRegisterByExactName(
                        doc,
                        "AI Window Schedule",
                        "WindowSchedule",
                        "WindowLegendV2",
                        out _);

                    registryTx.Commit();
                }
            }
            catch
            {
                // Discovery can recover these views by name if registration was interrupted.
            }

            // --------------------------
            // TAGGING (separate transaction, plan view only)
            // --------------------------
            try
            {
                using (Transaction tagTx = new Transaction(doc, "Window V2 Auto Tagging"))
                {
                    tagTx.Start();

                    // Every eligible documented plan is tagged; the starting view is used only
                    // when none is eligible and it is itself a supported plan.
                    List<ViewPlan> plansToTag = GalroLiaReferenceMarkerVisibility.GetEligibleDocumentedPlans(doc);
                    if (plansToTag.Count == 0
                        && originalView is ViewPlan fallbackPlan
                        && AnnotationPlacementUtils.IsSupportedPlanView(originalView))
                    {
                        plansToTag.Add(fallbackPlan);
                    }

                    bool allTaggingCommitted = true;
                    if (plansToTag.Count == 0)
                    {
                        taggingSummary.TaggingSkippedNotPlan = true;
                        log.AppendLine("TAGGING skipped: no eligible documented floor plans.");
                    }
                    else
                    {
                        log.AppendLine();
                        log.AppendLine("WINDOW PLAN TAGGING");
                        log.AppendLine("-------------------");

                        for (int p = 0; p < plansToTag.Count; p++)
                        {
                            ViewPlan plan = plansToTag[p];
                            if (plan == null || !AnnotationPlacementUtils.IsSupportedPlanView(plan))
                            {
                                continue;
                            }

                            // Each plan gets its own summary so per-plan lines can be logged, and
                            // its numbers are then added into the run total.
                            WindowTaggingSummary planSummary = new WindowTaggingSummary
                            {
                                OriginalPlanViewName = plan.Name ?? ""
                            };
                            bool planOk = TagWindowsInOriginalPlan(doc, plan, symbolGroups, planSummary);
                            MergeWindowTaggingSummary(taggingSummary, planSummary);

                            log.AppendLine("Plan=" + planSummary.OriginalPlanViewName);
                            log.AppendLine("visibleWindows=" + planSummary.VisibleWindowCount);
                            log.AppendLine("tagsCreated=" + planSummary.TagsCreated);
                            log.AppendLine("tagsReused=" + planSummary.TagsRetained);
                            log.AppendLine("duplicatesPrevented=" + planSummary.DuplicateTagsRemoved);
                            // One failing plan rolls back the tags of every plan, since all plans
                            // share this transaction.
                            if (!planOk)
                            {
                                allTaggingCommitted = false;
                            }
                        }
                    }

                    // Never roll back the committed presentation because tagging failed.
                    if (allTaggingCommitted)
                    {
                        tagTx.Commit();
                    }
                    else
                    {
                        tagTx.RollBack();
                        log.AppendLine("TAGGING rolled back (presentation preserved).");
                        if (!string.IsNullOrEmpty(taggingSummary.LoadDiagnostics))
                        {
                            log.AppendLine(taggingSummary.LoadDiagnostics);
                        }
                    }
                }
            }
            catch (Exception tagEx)
            {
                // Tagging errors are logged and counted but never rethrown, so the command still
                // succeeds with the presentation kept.
                log.AppendLine("TAGGING ERROR (presentation preserved)=" + tagEx.ToString());
                taggingSummary.FailedPlacements++;
            }

            totalTimer.Stop();
            run.TotalDurationMs = totalTimer.ElapsedMilliseconds;

            AppendWindowPerformance(log, run);
            AppendWindowCodeAssignment(log, codeAssignment);
            AppendWindowTaggingSummary(log, taggingSummary);
            // The log is written once, after the performance, coding and tagging sections are
            // appended.
            WriteWindowLog(run.LogPath, log);

            string result = "Window Legend V2 completed." +
                            "\n- Real window views created: " + run.RealSourceViewCount +
                            "\n- Crop-refined views: " + run.CropRefinedViewCount +
                            "\n- Isolated source views: " + run.IsolatedSourceViewCount +
                            "\n- Presentation sheets: " + run.SheetCount +
                            "\n- Placed views: " + run.PlacedViewCount +
                            "\n- Unsupported groups: " + run.UnsupportedGroupCount +
                            "\n- Duration ms: " + run.TotalDurationMs +
                            "\n- Log: " + run.LogPath +
                            "\n\nWindow presentation status: " + codeAssignment.PresentationStatus +
                            "\n\nWindow coding:" +
                            "\n- Window code mode: " + codeAssignment.Mode +
                            "\n- Window types processed: " + codeAssignment.WindowTypesProcessed +
                            "\n- Codes generated: " + codeAssignment.CodesGenerated +
                            "\n- Existing codes preserved: " + codeAssignment.ExistingCodesPreserved +
                            "\n- Type Marks that could not be written: " + codeAssignment.TypeMarksWriteFailed +
                            "\n- Window presentation data changed: " + (codeAssignment.PresentationDataChanged ? "Yes" : "No") +
                            "\n\nWindow auto-tagging:" +
                            "\n- Required window tag family: " + taggingSummary.RequiredTagFamily +
                            "\n- AI Window Tag already loaded: " + (taggingSummary.TagAlreadyLoaded ? "Yes" : "No") +
                            "\n- AI Window Tag loaded from: " + taggingSummary.TagLoadedFrom +
                            "\n- Tag-text verification passed: " + (taggingSummary.TagTextVerificationPassed ? "Yes" : "No") +
                            "\n- Windows visible in original plan: " + taggingSummary.VisibleWindowCount +
                            "\n- Existing Window Tags converted: " + taggingSummary.ExistingTagsConverted +
                            "\n- Duplicate Window Tags removed: " + taggingSummary.DuplicateTagsRemoved +
                            "\n- Missing AI Window Tags created: " + taggingSummary.TagsCreated +
                            "\n- Tags positioned at 230 mm: " + taggingSummary.TagsAtNominalOffset +
                            "\n- Tags pushed beyond 230 mm to clear wall: " + taggingSummary.TagsPushedBeyondNominal +
                            "\n- Maximum-offset fallbacks: " + taggingSummary.MaximumOffsetFallbacks +
                            "\n- Existing correctly positioned tags retained: " + taggingSummary.TagsRetained +
                            "\n- Failed tag placements: " + taggingSummary.FailedPlacements +
                            "\n- Final AI Window Tags in original plan: " + taggingSummary.FinalTagCount;

            if (!string.IsNullOrEmpty(taggingSummary.VerificationMessage))
            {
                result += "\n- Verification note: " + taggingSummary.VerificationMessage;
            }

            // Production mode: suppress the final TaskDialog — the log file holds
            // the full audit trail. Only surface errors to the user.
            GalroLiaUi.ShowTransient("Window documentation complete");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Reached when any phase inside the transaction group throws; the partial log and
            // timings are still saved before the failure is reported.
            totalTimer.Stop();
            run.TotalDurationMs = totalTimer.ElapsedMilliseconds;
            run.FailureReason = ex.Message;

            log.AppendLine("FATAL=" + ex.ToString());

            AppendWindowPerformance(log, run);
            WriteWindowLog(run.LogPath, log);

            message = ex.Message;
            GalroLiaUi.ShowFailure("Window Legend V2", ex.Message);
            return Result.Failed;
        }
    }
    /// <summary>
    /// Copies sheet-stage counts and timings into the main run result; regenerate counts and items
    /// are added rather than replaced, and a non-empty sheet log path replaces the current one.
    /// </summary>
    private static void MergeSheetRun(WindowPresentationRunResult run, WindowPresentationRunResult sheetRun)
    {
        if (sheetRun == null)
        {
            return;
        }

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
        {
            run.LogPath = sheetRun.LogPath;
        }

        if (sheetRun.Items != null && sheetRun.Items.Count > 0)
        {
            run.Items.AddRange(sheetRun.Items);
        }
    }

    /// <summary>
    /// Writes the run metrics as key=value lines and stores the pass verdict back on the run.
    /// </summary>
    private static void AppendWindowPerformance(StringBuilder log, WindowPresentationRunResult run)
    {
        log.AppendLine("WINDOW PRESENTATION PERFORMANCE");
        log.AppendLine("-------------------------------");
        log.AppendLine("windowInstanceCount=" + run.WindowInstanceCount);
        log.AppendLine("windowGroupCount=" + run.WindowGroupCount);
        log.AppendLine("realSourceViewCount=" + run.RealSourceViewCount);
        log.AppendLine("unsupportedGroupCount=" + run.UnsupportedGroupCount);
        log.AppendLine("cropRefinedViewCount=" + run.CropRefinedViewCount);
        log.AppendLine("isolatedSourceViewCount=" + run.IsolatedSourceViewCount);
        log.AppendLine("sheetCount=" + run.SheetCount);
        log.AppendLine("placedViewCount=" + run.PlacedViewCount);
        log.AppendLine("textNoteCount=" + run.TextNoteCount);
        log.AppendLine("explicitRegenerateCount=" + run.ExplicitRegenerateCount);
        log.AppendLine("windowCollectionCount=" + run.WindowCollectionCount);
        log.AppendLine("cropRefinementRegenerateCount=" + run.CropRefinementRegenerateCount);
        log.AppendLine("isolationElementCollectorCount=" + run.IsolationElementCollectorCount);
        log.AppendLine("totalElementsHidden=" + run.TotalElementsHidden);
        log.AppendLine("sourceViewCreationDurationMs=" + run.SourceViewCreationDurationMs);
        log.AppendLine("cropRefinementDurationMs=" + run.CropRefinementDurationMs);
        log.AppendLine("isolationDurationMs=" + run.IsolationDurationMs);
        log.AppendLine("sheetStructureDurationMs=" + run.SheetStructureDurationMs);
        log.AppendLine("viewportDurationMs=" + run.ViewportDurationMs);
        log.AppendLine("textDurationMs=" + run.TextDurationMs);
        log.AppendLine("totalDurationMs=" + run.TotalDurationMs);
        log.AppendLine("detailedDiagnosticsEnabled=no");
        // Passing needs at least one sheet, at least one placed view and no failure reason;
        // otherwise the logged reason is the failure message or IncompletePlacement.
        bool performancePassed = run.PlacedViewCount > 0 && run.SheetCount > 0 && string.IsNullOrEmpty(run.FailureReason);
        run.PerformancePassed = performancePassed;
        log.AppendLine("performancePassed=" + (performancePassed ? "yes" : "no"));
        log.AppendLine("failureReason=" + (performancePassed ? string.Empty : (run.FailureReason ?? "IncompletePlacement")));
        log.AppendLine();
    }

    /// <summary>
    /// Log files go to a plugin folder under the user's temp directory, named by local time to the
    /// second; two runs within the same second share a name, and the later write replaces the
    /// earlier file.
    /// </summary>
    private static string CreateWindowLogPath()
    {
        string folder = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "WindowPresentationSheets_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
    }
    /// <summary>
    /// Write errors are swallowed so saving the log can never turn a finished run into a failure.
    /// </summary>
    private static void WriteWindowLog(string path, StringBuilder log)
    {
        try
        {
            File.WriteAllText(path, log.ToString(), Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Collects every non-type element in the Windows category across the whole document, whatever
    /// view is passed.
    /// </summary>
    private static List<FamilyInstance> CollectWindows(Document doc, View activeView)
    {
        return new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Windows)
            .WhereElementIsNotElementType()
            .Cast<FamilyInstance>()
            .Where(w => w != null)
            .ToList();
    }
    /// <summary>
    /// Prompts to choose how window codes should be managed, defaulting to the
    /// session's previous choice. Returns false if the user cancels.
    /// </summary>
    private static bool TryPromptWindowCodeMode(out int codeMode)
    {
        // Starts from the session's last choice, treating any value that is not positive as
        // Standardize.
        codeMode = s_sessionWindowCodeMode > 0 ? s_sessionWindowCodeMode : 1;
        if (GalroLiaOneClickContext.SilentExecution)
        {
            // Silent one-click runs skip the dialog and take the shared door and window mode; any
            // value except 2 becomes 1.
            codeMode = GalroLiaOneClickContext.DoorWindowCodeMode;
            if (codeMode != 2)
            {
                codeMode = 1;
            }

            return true;
        }

        int selected = codeMode;
        // The dialog runs inside the helper's callback; selected is captured by the lambda, so the
        // option clicked is copied out after the helper returns.
        bool accepted = GalroLiaUi.RunUserChoiceThenResume(() =>
        {
            TaskDialog modeDialog = new TaskDialog("Window Legend V2")
            {
                MainInstruction = "Window code management",
                MainContent = "Type Mark on each window type is the authoritative window code for plan tags and presentation."
            };

            modeDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Standardize window types as W1, W2, W3...");
            modeDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Preserve valid existing Type Marks and generate missing codes");
            modeDialog.CommonButtons = TaskDialogCommonButtons.Cancel;
            // The previous session choice is pre-selected as the default button.
            modeDialog.DefaultButton = selected == 2
                ? TaskDialogResult.CommandLink2
                : TaskDialogResult.CommandLink1;

            TaskDialogResult res = modeDialog.Show();
            if (res == TaskDialogResult.CommandLink1)
            {
                selected = 1;
                return true;
            }

            if (res == TaskDialogResult.CommandLink2)
            {
                selected = 2;
                return true;
            }

            // Cancel or closing the dialog returns false, which Execute turns into
            // Result.Cancelled.
            return false;
        });

        codeMode = selected;
        return accepted;
    }

    /// <summary>
    /// Groups instances by their type id and reads each type's Type Mark back as the display code.
    /// Types without readable positive width and height are left out, so their instances are
    /// neither grouped nor counted; null input gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, WindowGroup> BuildWindowGroupsBySymbol(
        List<FamilyInstance> allWindows,
        Document doc)
    {
        var groups = new Dictionary<string, WindowGroup>();

        if (allWindows == null)
            return groups;

        foreach (var fi in allWindows)
        {
            if (fi == null)
                continue;

            FamilySymbol symbol = fi.Symbol;
            if (symbol == null)
                continue;

            // Re-fetch canonical symbol (authoritative Type Mark read path).
            if (doc != null)
            {
                // A fresh lookup by id is used so the Type Mark read is the value written earlier
                // in the same transaction.
                var fresh = doc.GetElement(symbol.Id) as FamilySymbol;
                if (fresh != null)
                {
                    symbol = fresh;
                }
            }

            if (!TryGetWindowDimensionsMm(symbol, out int widthMm, out int heightMm))
                continue;

            string key = symbol.Id.IntegerValue.ToString();
            // Brackets are stripped, e.g. (W3) becomes W3, and a missing mark becomes an empty
            // string.
            string tm = NormalizeTypeMarkBrackets(GetParameterString(symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK));

            string familyName = symbol.Family != null ? symbol.Family.Name : "";
            string typeName = symbol.Name ?? "";

            if (!groups.ContainsKey(key))
            {
                // The first instance seen defines the group's names, size and representative
                // window.
                groups[key] = new WindowGroup
                {
                    DisplayMark = tm ?? "",
                    WidthMm = widthMm,
                    HeightMm = heightMm,
                    FamilyName = familyName,
                    TypeName = typeName,
                    Quantity = 0,
                    TypeMarkWasBlank = string.IsNullOrWhiteSpace(tm),
                    TypeMarkState = "TypeMark",
                    SymbolId = symbol.Id,
                    RepresentativeWindowId = fi.Id,
                    InstanceIds = new List<ElementId>()
                };
            }

            groups[key].Quantity = groups[key].Quantity + 1;
            groups[key].InstanceIds.Add(fi.Id);

            // Width and height are re-applied for each instance, but they come from the same type,
            // so they repeat the first values.
            if (widthMm > 0)
                groups[key].WidthMm = widthMm;

            if (heightMm > 0)
                groups[key].HeightMm = heightMm;
        }

        return groups;
    }
    /// <summary>
    /// Preserve: keep valid existing Type Marks, replace size fragments and blanks,
    /// fix duplicates. Standardize: always assign W1..Wn from distinct window types.
    /// </summary>
    private static void ApplyWindowTypeMarks(
        Document doc,
        List<FamilyInstance> allWindows,
        int codeMode,
        WindowCodeAssignmentResult result)
    {
        if (doc == null || allWindows == null || result == null)
            return;

        // Keyed by type id so each type gets a single code however many instances it has.
        var distinct = new Dictionary<ElementId, WindowTypeEntry>();
        foreach (var fi in allWindows)
        {
            if (fi == null || fi.Symbol == null)
                continue;

            var symbol = fi.Symbol;
            if (distinct.ContainsKey(symbol.Id))
            {
                distinct[symbol.Id].InstanceCount++;
                continue;
            }

            // Types without readable positive width and height get no entry, so no code is written
            // and they keep their current mark.
            if (!TryGetWindowDimensionsMm(symbol, out int wMm, out int hMm))
                continue;

            var entry = new WindowTypeEntry();
            entry.SymbolId = symbol.Id;
            entry.FamilyName = symbol.Family != null ? symbol.Family.Name : "";
            entry.TypeName = symbol.Name ?? "";
            entry.WidthMm = wMm;
            entry.HeightMm = hMm;
            entry.InstanceCount = 1;
            entry.CurrentTypeMark = GetParameterString(symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK);
            distinct[symbol.Id] = entry;
        }

        // Ordering by width, then height, names and id fixes which type receives which new number,
        // so the same model yields the same codes on every run.
        var ordered = distinct.Values
            .OrderBy(v => v.WidthMm)
            .ThenBy(v => v.HeightMm)
            .ThenBy(v => v.FamilyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(v => v.TypeName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(v => v.SymbolId.IntegerValue)
            .ToList();

        result.WindowTypesProcessed = ordered.Count;

        // ------------------------------------------------------------------
        // Phase 1: classify existing Type Marks
        // ------------------------------------------------------------------
        var usedCodes = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);

        // Preserve mode: valid marks are kept in sort order, the first type holding a code keeps
        // it, and blank, size-like or repeated marks are queued for a new number. usedCodes
        // compares case-insensitively, so w1 and W1 clash.
        if (codeMode == 2)
        {
            foreach (var e in ordered)
            {
                string current = e.CurrentTypeMark;
                bool hadBrackets = HasSurroundingBrackets(current);
                string normalized = NormalizeTypeMarkBrackets(current);

                // Counts marks such as (W4); an empty pair of brackets is not counted here because
                // nothing remains inside it.
                if (hadBrackets && !string.IsNullOrWhiteSpace(normalized))
                {
                    result.BracketedNormalised++;
                }

                bool valid = IsValidPreservableWindowCode(normalized);

                if (valid)
                {
                    if (!usedCodes.ContainsKey(normalized))
                    {
                        e.AssignedCode = normalized;
                        e.Action = "Preserve";
                        usedCodes[normalized] = e.SymbolId;
                    }
                    else
                    {
                        // Duplicate code across different types — regenerate this one.
                        e.NeedsCode = true;
                        e.WasDuplicate = true;
                    }
                }
                else
                {
                    if (IsSizeLikeTypeMark(current) || IsSizeLikeTypeMark(normalized))
                    {
                        e.WasSizeLike = true;
                    }

                    e.NeedsCode = true;
                }
            }

            // Find highest existing W number so new assignments continue cleanly.
            int maxN = 0;
            // Only codes of the exact form W plus digits raise the starting point; a preserved
            // code such as A1 does not.
            foreach (var key in usedCodes.Keys)
            {
                int n = ParseTrailingWindowNumber(key);
                if (n > maxN)
                {
                    maxN = n;
                }
            }

            // Worked case: marks W2, (W2), 900x1200 and blank in that order. W2 is kept, the
            // bracketed copy normalises to W2 and is a duplicate, maxN is 2, so the other three
            // get W3, W4 and W5.
            int next = maxN + 1;

            foreach (var e in ordered)
            {
                if (!e.NeedsCode)
                    continue;

                string code = "W" + next;
                next++;
                // Skips numbers already in use, e.g. a preserved w5 when next reaches 5.
                while (usedCodes.ContainsKey(code))
                {
                    code = "W" + next;
                    next++;
                }

                e.AssignedCode = code;
                e.Action = "Generate";
                usedCodes[code] = e.SymbolId;
                result.CodesGenerated++;

                if (e.WasSizeLike)
                    result.SizeLikeReplaced++;

                if (e.WasDuplicate)
                    result.DuplicateCodesCorrected++;
            }

            foreach (var e in ordered)
            {
                if (string.Equals(e.Action, "Preserve", StringComparison.OrdinalIgnoreCase))
                {
                    result.ExistingCodesPreserved++;
                }
            }
        }
        else
        {
            // Standardize mode: every type gets W1, W2, ... in sort order, whatever its mark was;
            // the bracket and size-like counters only report what was replaced.
            foreach (var e in ordered)
            {
                string current = e.CurrentTypeMark;
                if (HasSurroundingBrackets(current))
                {
                    result.BracketedNormalised++;
                }

                if (IsSizeLikeTypeMark(current) || IsSizeLikeTypeMark(NormalizeTypeMarkBrackets(current)))
                {
                    result.SizeLikeReplaced++;
                }

                // CodesGenerated doubles as the running counter, so the nth type in order receives
                // Wn.
                string code = "W" + (result.CodesGenerated + 1);

                e.AssignedCode = code;
                e.Action = "Standardize";
                result.CodesGenerated++;
            }
        }

        // ------------------------------------------------------------------
        // Phase 2: write Type Marks
        // ------------------------------------------------------------------
        foreach (var e in ordered)
        {
            // Phase 2 writes in the same order; a failed write keeps the type's old mark and
            // resets AssignedCode to that mark with brackets removed.
            var symbol = doc.GetElement(e.SymbolId) as FamilySymbol;
            if (symbol == null || string.IsNullOrWhiteSpace(e.AssignedCode))
            {
                result.TypeMarksWriteFailed++;
                result.WriteFailures.Add((e.FamilyName ?? "") + " : " + (e.TypeName ?? "") + " (missing symbol or code)");
                continue;
            }

            string error;
            if (!TryWriteTypeMark(symbol, e.AssignedCode, out error))
            {
                result.TypeMarksWriteFailed++;
                result.WriteFailures.Add((e.FamilyName ?? "") + " : " + (e.TypeName ?? "") + " — " + error);
                e.AssignedCode = NormalizeTypeMarkBrackets(e.CurrentTypeMark);
            }
        }
    }

    /// <summary>
    /// Checks parameter presence, string storage and writability before setting, so each refusal
    /// carries its own error text; an exception from Set is returned as the error instead of being
    /// thrown.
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

        Parameter p = symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
        if (p == null)
        {
            error = "ALL_MODEL_TYPE_MARK missing";
            return false;
        }

        if (p.StorageType != StorageType.String)
        {
            error = "Type Mark is not a string parameter";
            return false;
        }

        if (p.IsReadOnly)
        {
            error = "Type Mark is read-only";
            return false;
        }

        try
        {
            p.Set(code);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
    /// <summary>
    /// True for a trimmed value that starts with ( and ends with ), including the bare pair ().
    /// </summary>
    private static bool HasSurroundingBrackets(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        return trimmed.Length >= 2 && trimmed[0] == '(' && trimmed[trimmed.Length - 1] == ')';
    }
    /// <summary>
    /// Removes a single surrounding pair of round brackets, preserving internal
    /// characters such as dashes and spaces. Safe on blanks and null.
    /// </summary>
    private static string NormalizeTypeMarkBrackets(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var trimmed = value.Trim();

        // Only one outer pair is removed: ((W1)) becomes (W1), and W1 (A) is unchanged because it
        // does not start with a bracket.
        if (trimmed.Length >= 2 && trimmed[0] == '(' && trimmed[trimmed.Length - 1] == ')')
        {
            trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();
        }

        return trimmed;
    }
    /// <summary>
    /// Recognises size-style Type Marks such as 600x1200, 900 x 2400, 1200x2400mm.
    /// These must not be preserved as window codes.
    /// </summary>
    private static bool IsSizeLikeTypeMark(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The value is trimmed first, though the pattern also allows surrounding whitespace.
        return SizeLikeTypeMarkRegex.IsMatch(value.Trim());
    }
    /// <summary>
    /// A preservable window code is non-blank and not size-like. Brackets alone are not
    /// disqualifying because they are normalized before this call.
    /// </summary>
    private static bool IsValidPreservableWindowCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (IsSizeLikeTypeMark(value))
        {
            return false;
        }

        // Any other non-blank text, such as A-01 or W3, is accepted as a code.
        return true;
    }
    /// <summary>
    /// Returns the number in codes of the form W followed only by digits, case-insensitive after
    /// trimming: W12 and w12 give 12; W12A, W-1, A1, blanks and digit strings too large for int
    /// give 0.
    /// </summary>
    private static int ParseTrailingWindowNumber(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return 0;
        }

        var m = Regex.Match(code.Trim(), @"^W(\d+)$", RegexOptions.IgnoreCase);
        if (!m.Success)
        {
            return 0;
        }

        int n;
        return int.TryParse(m.Groups[1].Value, out n) ? n : 0;
    }
    /// <summary>
    /// W numbers sort by value and everything else, including W0, sorts last: W2 gives 2, W10 gives
    /// 10, A1 gives int.MaxValue.
    /// </summary>
    private static int ParseWindowCodeSortKey(string code)
    {
        int n = ParseTrailingWindowNumber(code);
        return n > 0 ? n : int.MaxValue;
    }
    /// <summary>
    /// Deterministic fingerprint of the window v2 presentation data: Type Mark,
    /// family/type, size, instance count per window symbol. Used to report whether
    /// window data changed since the previous run.
    /// </summary>
    private static string BuildWindowV2Fingerprint(List<WindowGroup> groups)
    {
        // Groups are sorted by type id and code first, so the hash does not depend on display
        // order; each group adds id|family|type|code|width|height|quantity; and null entries are
        // skipped.
        var sb = new StringBuilder();
        if (groups == null)
        {
            // Null input hashes the empty string, which still gives a fixed non-empty value.
            return HashFingerprintString("");
        }

        var ordered = groups
            .OrderBy(g => g.SymbolId.IntegerValue)
            .ThenBy(g => g.DisplayMark, StringComparer.OrdinalIgnoreCase)
            .ToList();

        for (int i = 0; i < ordered.Count; i++)
        {
            var g = ordered[i];
            if (g == null)
            {
                continue;
            }

            sb.Append(g.SymbolId.IntegerValue);
            sb.Append('|');
            sb.Append(g.FamilyName ?? "");
            sb.Append('|');
            sb.Append(g.TypeName ?? "");
            sb.Append('|');
            sb.Append(g.DisplayMark ?? "");
            sb.Append('|');
            sb.Append(g.WidthMm);
            sb.Append('|');
            sb.Append(g.HeightMm);
            sb.Append('|');
            sb.Append(g.Quantity);
            sb.Append(';');
        }

        return HashFingerprintString(sb.ToString());
    }

    /// <summary>
    /// SHA-1 of the UTF-8 bytes, written as 40 lowercase hex characters; the result is only
    /// compared with the value from the previous run.
    /// </summary>
    private static string HashFingerprintString(string raw)
    {
        if (raw == null)
        {
            raw = "";
        }

        using (SHA1 sha1 = SHA1.Create())
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(raw);
            byte[] hash = sha1.ComputeHash(bytes);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Lookup by GUID returns a schema already known in the session; otherwise one with a single
    /// string field and public read and write access is built and registered.
    /// </summary>
    private static Schema GetOrCreateWindowV2FingerprintSchema()
    {
        Schema existing = Schema.Lookup(WindowV2FingerprintSchemaGuid);
        if (existing != null)
        {
            return existing;
        }

        SchemaBuilder builder = new SchemaBuilder(WindowV2FingerprintSchemaGuid);
        builder.SetSchemaName(WindowV2FingerprintSchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.SetVendorId("RAIP");
        builder.AddSimpleField(WindowV2FingerprintFieldName, typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Returns the first non-empty fingerprint found on any DataStorage element carrying the
    /// schema; a missing schema, no storage or any exception gives an empty string, which Execute
    /// treats as changed data.
    /// </summary>
    private static string ReadWindowV2Fingerprint(Document doc)
    {
        if (doc == null)
        {
            return "";
        }

        try
        {
            Schema schema = Schema.Lookup(WindowV2FingerprintSchemaGuid);
            if (schema == null)
            {
                return "";
            }

            IList<Element> storages = new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .ToElements();

            for (int i = 0; i < storages.Count; i++)
            {
                DataStorage ds = storages[i] as DataStorage;
                if (ds == null)
                {
                    continue;
                }

                Entity entity = ds.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                {
                    continue;
                }

                string value = entity.Get<string>(schema.GetField(WindowV2FingerprintFieldName));
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
        }
        catch
        {
        }

        return "";
    }

    /// <summary>
    /// Reuses the first DataStorage already holding an entity of this schema, otherwise creates
    /// one; setting the entity replaces the previous fingerprint. It needs an open transaction,
    /// which Execute provides.
    /// </summary>
    private static void SaveWindowV2Fingerprint(Document doc, string fingerprint)
    {
        if (doc == null || string.IsNullOrEmpty(fingerprint))
        {
            return;
        }

        Schema schema = GetOrCreateWindowV2FingerprintSchema();
        Field field = schema.GetField(WindowV2FingerprintFieldName);

        DataStorage storage = null;
        IList<Element> existing = new FilteredElementCollector(doc)
            .OfClass(typeof(DataStorage))
            .ToElements();

        for (int i = 0; i < existing.Count; i++)
        {
            DataStorage ds = existing[i] as DataStorage;
            if (ds == null)
            {
                continue;
            }

            Entity entity = ds.GetEntity(schema);
            if (entity != null && entity.IsValid())
            {
                storage = ds;
                break;
            }
        }

        if (storage == null)
        {
            storage = DataStorage.Create(doc);
            try
            {
                // A failed rename is ignored; the storage is found again by its schema, not by its
                // name.
                storage.Name = "RevitAI Window V2 Fingerprint";
            }
            catch
            {
            }
        }

        Entity newEntity = new Entity(schema);
        newEntity.Set(field, fingerprint);
        storage.SetEntity(newEntity);
    }

    /// <summary>
    /// Adds the coding counters to the log, followed by one writeFail line per type whose mark
    /// could not be written.
    /// </summary>
    private static void AppendWindowCodeAssignment(StringBuilder log, WindowCodeAssignmentResult result)
    {
        if (log == null || result == null)
        {
            return;
        }

        log.AppendLine("WINDOW V2 CODE ASSIGNMENT");
        log.AppendLine("-------------------------");
        log.AppendLine("mode=" + result.Mode);
        log.AppendLine("windowTypesProcessed=" + result.WindowTypesProcessed);
        log.AppendLine("codesGenerated=" + result.CodesGenerated);
        log.AppendLine("existingCodesPreserved=" + result.ExistingCodesPreserved);
        log.AppendLine("sizeLikeReplaced=" + result.SizeLikeReplaced);
        log.AppendLine("bracketedNormalised=" + result.BracketedNormalised);
        log.AppendLine("duplicateCodesCorrected=" + result.DuplicateCodesCorrected);
        log.AppendLine("typeMarksWriteFailed=" + result.TypeMarksWriteFailed);
        log.AppendLine("windowPresentationDataChanged=" + (result.PresentationDataChanged ? "Yes" : "No"));
        log.AppendLine("presentationStatus=" + result.PresentationStatus);
        if (result.WriteFailures != null && result.WriteFailures.Count > 0)
        {
            for (int i = 0; i < result.WriteFailures.Count; i++)
            {
                log.AppendLine("writeFail=" + result.WriteFailures[i]);
            }
        }
    }



    /// <summary>
    /// Creates a section looking at the window from outside its host wall, boxed around the nominal
    /// size. Returns false when the window has no bounding box, zero size or no horizontal facing,
    /// or when its host wall has no straight location line.
    /// </summary>
    private static bool TryCreateWindowLegendSection(
        Document doc,
        ElementId sectionTypeId,
        FamilyInstance window,
        WindowGroup group,
        out ViewSection sectionView)
    {
        sectionView = null;

        if (window == null || group == null)
            return false;

        BoundingBoxXYZ bbox = window.get_BoundingBox(null);
        if (bbox == null)
            return false;

        // The nominal size from the type parameters, not the bounding box, sets the provisional
        // crop.
        double nominalWidthFt = group.WidthMm / MmPerFoot;
        double nominalHeightFt = group.HeightMm / MmPerFoot;

        if (nominalWidthFt <= 0 || nominalHeightFt <= 0)
            return false;

        // Use the authored facing orientation to choose the exterior side of the wall.
        var facingRaw = window.FacingOrientation;
        if (facingRaw == null)
        {
            return false;
        }

        XYZ facing = FlattenNormalize(facingRaw);
        if (facing == null)
        {
            return false;
        }

        Wall hostWall = window.Host as Wall;
        XYZ wallDirection = null;
        if (hostWall != null)
        {
            Line wallLine = (hostWall.Location as LocationCurve)?.Curve as Line;
            if (wallLine == null)
            {
                return false;
            }

            wallDirection = FlattenNormalize(wallLine.GetEndPoint(1) - wallLine.GetEndPoint(0));
            if (wallDirection == null)
            {
                return false;
            }
        }

        // For a wall-hosted window the wall's orientation is used, flipped toward the window
        // facing; without a wall the flattened facing is used directly.
        XYZ cutDirection = GetExteriorDirection(hostWall, facing);
        if (cutDirection == null)
            return false;

        // The view looks back toward the wall, opposite to the cut direction.
        XYZ viewDirection = cutDirection.Multiply(-1.0);

        XYZ insertionPoint = (bbox.Min + bbox.Max) * 0.5;
        double centreZ = insertionPoint.Z;

        var locPt = window.Location as LocationPoint;
        // Plan position comes from the location point when there is one; height always comes from
        // the bounding-box centre.
        XYZ windowCenter = locPt != null
            ? new XYZ(locPt.Point.X, locPt.Point.Y, centreZ)
            : new XYZ(insertionPoint.X, insertionPoint.Y, centreZ);

        // Place the section plane just outside the wall's exterior face.
        double hostWallHalfThicknessFt = (hostWall != null ? hostWall.Width / 2.0 : 0.0);
        // Example: a 300 mm wall gives 150 mm half thickness, plus the 150 mm offset, so the plane
        // sits 300 mm out from the wall centre-line.
        XYZ sectionOrigin = windowCenter
            + cutDirection * hostWallHalfThicknessFt
            + cutDirection * ElevationPlaneOffsetFt;

        XYZ sectionUp = XYZ.BasisZ;
        XYZ sectionRight = viewDirection;
        XYZ sectionViewDirection = viewDirection;
        // Horizontal axis of the section, perpendicular to both up and the view direction.
        XYZ sectionRightDirection = sectionUp.CrossProduct(sectionRight).Normalize();

        // Provisional crop: nominal window size plus safety margins; refined later.
        double halfWidthFt = (nominalWidthFt / 2.0) + ProvisionalHorizontalSafetyMarginFt;
        // Example: a 1200 × 1500 mm window gives half sizes of 600 + 600 = 1200 mm and 750 + 400 =
        // 1150 mm, so a 2400 × 2300 mm provisional crop.
        double halfHeightFt = (nominalHeightFt / 2.0) + ProvisionalVerticalSafetyMarginFt;
        double cutDepthFt = ElevationViewFrontDepthFt;
        // The far limit reaches past the whole wall thickness plus the margin, or 1 ft plus the
        // margin when there is no host wall.
        double farGeometryProbeFt = (hostWall != null ? hostWall.Width : 1.0) + ElevationViewBackDepthMarginFt;

        Transform t = Transform.Identity;
        t.Origin = sectionOrigin;
        t.BasisX = sectionRightDirection;
        t.BasisY = sectionUp;
        t.BasisZ = sectionViewDirection;

        BoundingBoxXYZ sectionBox = new BoundingBoxXYZ
        {
            Transform = t,
            Min = new XYZ(-halfWidthFt, -halfHeightFt, -cutDepthFt),
            Max = new XYZ(halfWidthFt, halfHeightFt, farGeometryProbeFt)
        };

        sectionView = ViewSection.CreateSection(
            doc,
            sectionTypeId,
            sectionBox);

        if (sectionView == null)
            return false;

        // Execute has already made sure this name is free; a clashing name would make the
        // assignment throw.
        sectionView.Name = group.SourceViewName;

        try
        {
            // Crop settings and detail level are best effort; a failure leaves the view as
            // created.
            sectionView.CropBoxActive = true;
            sectionView.CropBoxVisible = false;
        }
        catch
        {
        }

        try
        {
            sectionView.DetailLevel = ViewDetailLevel.Fine;
        }
        catch
        {
        }

        return true;
    }

    /// <summary>
    /// Refines the view crop using the model geometry owned by the window family
    /// instance and its nested components. Local X is the window-width axis and
    /// local Y is the window-height axis, so the resulting crop is directly in the
    /// sheet frame.
    /// </summary>
    private static bool TryRefineWindowLegendCrop(
        Document doc,
        ViewSection sourceView,
        FamilyInstance representativeWindow,
        WindowGroup group,
        HashSet<ElementId> windowKeepIds,
        out WindowCropRefinementResult result)
    {
        // result is returned filled enough for AppendWindowCropAudit, even on the early exits.
        result = new WindowCropRefinementResult();
        if (doc == null || sourceView == null || representativeWindow == null || group == null)
        {
            result.FailureReason = "NullArgument";
            return false;
        }

        result.SourceViewId = sourceView.Id;
        result.SourceViewName = sourceView.Name;
        result.WindowCode = group.DisplayMark;
        result.RepresentativeWindowId = representativeWindow.Id;
        result.FamilyName = group.FamilyName;
        result.TypeName = group.TypeName;
        result.NominalWidthMm = group.WidthMm;
        result.NominalHeightMm = group.HeightMm;
        result.SourceViewScale = sourceView.Scale;
        result.HorizontalMarginMm = FinalHorizontalGeometryMarginMm;
        result.VerticalMarginMm = FinalVerticalGeometryMarginMm;
        result.CropTransformModified = false;
        result.SectionDepthModified = false;

        // All crop work is done in the crop box's own coordinates; the transform and the near and
        // far Z limits are kept unchanged.
        BoundingBoxXYZ currentCrop = sourceView.CropBox;
        if (currentCrop == null || currentCrop.Transform == null)
        {
            result.FailureReason = "CropBoxUnavailable";
            return false;
        }

        result.ProvisionalCropWidthMm = Math.Abs(currentCrop.Max.X - currentCrop.Min.X) * MmPerFoot;
        result.ProvisionalCropHeightMm = Math.Abs(currentCrop.Max.Y - currentCrop.Min.Y) * MmPerFoot;

        if (windowKeepIds == null)
        {
            windowKeepIds = new HashSet<ElementId>();
        }

        // Execute passes a filled set; an empty one is filled here so the method also works on its
        // own.
        if (windowKeepIds.Count == 0)
        {
            CollectWindowGeometryKeepIds(representativeWindow, windowKeepIds);
        }

        result.KeepElementCount = windowKeepIds.Count;

        double minX = double.MaxValue;
        double maxX = double.MinValue;
        double minY = double.MaxValue;
        double maxY = double.MinValue;
        int viewSpecificBoxCount = 0;
        int fallbackBoxCount = 0;
        Transform toLocal = currentCrop.Transform.Inverse;

        foreach (ElementId elementId in windowKeepIds)
        {
            Element element = doc.GetElement(elementId);
            if (element == null)
            {
                continue;
            }

            BoundingBoxXYZ elementBox = null;

            try
            {
                // A bounding box in this view is tried first, then the model box; elements with
                // neither are skipped.
                elementBox = element.get_BoundingBox(sourceView);
                if (elementBox != null && IsUsableBoundingBox(elementBox))
                {
                    viewSpecificBoxCount++;
                }
                else
                {
                    elementBox = null;
                }
            }
            catch
            {
                elementBox = null;
            }

            if (elementBox == null)
            {
                try
                {
                    elementBox = element.get_BoundingBox(null);
                    if (elementBox != null && IsUsableBoundingBox(elementBox))
                    {
                        fallbackBoxCount++;
                    }
                    else
                    {
                        elementBox = null;
                    }
                }
                catch
                {
                    elementBox = null;
                }
            }

            if (elementBox == null)
            {
                continue;
            }

            // All eight corners are transformed, because a box rotated into crop space can reach
            // beyond what its min and max points alone would give.
            List<XYZ> corners = GetBoundingBoxWorldCorners(elementBox);
            for (int i = 0; i < corners.Count; i++)
            {
                XYZ local = toLocal.OfPoint(corners[i]);
                if (local.X < minX) minX = local.X;
                if (local.X > maxX) maxX = local.X;
                if (local.Y < minY) minY = local.Y;
                if (local.Y > maxY) maxY = local.Y;
            }
        }

        result.ViewSpecificBoundingBoxCount = viewSpecificBoxCount;
        result.FallbackBoundingBoxCount = fallbackBoxCount;

        double nominalWidthFt = group.WidthMm / MmPerFoot;
        double nominalHeightFt = group.HeightMm / MmPerFoot;
        // Both minimum sizes add 300 mm to the nominal size.
        double minimumWidthFt = nominalWidthFt + HorizontalFallbackMarginFt;
        double minimumHeightFt = nominalHeightFt + HorizontalFallbackMarginFt;
        double centerX = 0.5 * (currentCrop.Min.X + currentCrop.Max.X);
        double centerY = 0.5 * (currentCrop.Min.Y + currentCrop.Max.Y);
        // View.Scale holds the scale denominator, e.g. 50 for 1:50; it is kept at least 1 so the
        // divisions below never use zero.
        double scale = Math.Max(1, (double)sourceView.Scale);

        // No corner found: the crop is reset around its current centre to nominal size plus 300 mm
        // each side horizontally and 250 mm each side vertically, e.g. 1200 × 1500 mm becomes 1800
        // × 2000 mm, and this still counts as success.
        if (minX >= maxX || minY >= maxY || minX == double.MaxValue || maxX == double.MinValue)
        {
            result.FailureReason = "VisibleGeometryUnavailable";
            result.UsedVisibleGeometryFallback = true;

            double halfWidthFt = nominalWidthFt / 2.0 + HorizontalFallbackMarginFt;
            double halfHeightFt = nominalHeightFt / 2.0 + VerticalFallbackMarginFt;
            double newMinX = centerX - halfWidthFt;
            double newMaxX = centerX + halfWidthFt;
            double newMinY = centerY - halfHeightFt;
            double newMaxY = centerY + halfHeightFt;

            BoundingBoxXYZ fallbackCrop = new BoundingBoxXYZ
            {
                Transform = currentCrop.Transform,
                Min = new XYZ(newMinX, newMinY, currentCrop.Min.Z),
                Max = new XYZ(newMaxX, newMaxY, currentCrop.Max.Z)
            };

            sourceView.CropBox = fallbackCrop;

            result.FinalCropWidthMm = (newMaxX - newMinX) * MmPerFoot;
            result.FinalCropHeightMm = (newMaxY - newMinY) * MmPerFoot;
            result.LeftClearancePaperMm = HorizontalFallbackMarginMm / scale;
            result.RightClearancePaperMm = result.LeftClearancePaperMm;
            result.BottomClearancePaperMm = VerticalFallbackMarginMm / scale;
            result.TopClearancePaperMm = result.BottomClearancePaperMm;
            result.CropRefinementSucceeded = true;
            return true;
        }

        result.VisibleMinLocalX = minX;
        result.VisibleMaxLocalX = maxX;
        result.VisibleMinLocalY = minY;
        result.VisibleMaxLocalY = maxY;
        result.VisibleGeometryWidthMm = (maxX - minX) * MmPerFoot;
        result.VisibleGeometryHeightMm = (maxY - minY) * MmPerFoot;

        // Horizontal margin 200 mm and vertical margin 150 mm around the visible geometry.
        double refinedMinX = minX - FinalHorizontalGeometryMarginFt;
        double refinedMaxX = maxX + FinalHorizontalGeometryMarginFt;
        double refinedMinY = minY - CropMarginFt;
        double refinedMaxY = maxY + CropMarginFt;

        // If the visible geometry is smaller than the minimum crop size,
        // keep the crop centred on it at that minimum size.
        if (refinedMaxX - refinedMinX < minimumWidthFt)
        {
            double cx = 0.5 * (refinedMinX + refinedMaxX);
            refinedMinX = cx - minimumWidthFt * 0.5;
            refinedMaxX = cx + minimumWidthFt * 0.5;
        }

        if (refinedMaxY - refinedMinY < minimumHeightFt)
        {
            double cy = 0.5 * (refinedMinY + refinedMaxY);
            refinedMinY = cy - minimumHeightFt * 0.5;
            refinedMaxY = cy + minimumHeightFt * 0.5;
        }

        // Guarantee the documented paper-size visual gap around visible geometry.
        double minImageGapFt = (3.0 * scale) / MmPerFoot;

        // Each side is pushed out to at least 3 paper mm from the geometry: at 1:20 that is 60 mm,
        // less than the margins above, but at 1:100 it is 300 mm, so every side widens to 300 mm.
        if (minX - refinedMinX < minImageGapFt) refinedMinX = minX - minImageGapFt;
        if (refinedMaxX - maxX < minImageGapFt) refinedMaxX = maxX + minImageGapFt;
        if (minY - refinedMinY < minImageGapFt) refinedMinY = minY - minImageGapFt;
        if (refinedMaxY - maxY < minImageGapFt) refinedMaxY = maxY + minImageGapFt;

        BoundingBoxXYZ refinedCrop = new BoundingBoxXYZ
        {
            Transform = currentCrop.Transform,
            Min = new XYZ(refinedMinX, refinedMinY, currentCrop.Min.Z),
            Max = new XYZ(refinedMaxX, refinedMaxY, currentCrop.Max.Z)
        };

        sourceView.CropBox = refinedCrop;

        result.FinalCropWidthMm = (refinedMaxX - refinedMinX) * MmPerFoot;
        result.FinalCropHeightMm = (refinedMaxY - refinedMinY) * MmPerFoot;
        // Clearances are reported in paper millimetres by dividing model millimetres by the scale.
        result.LeftClearancePaperMm = ((minX - refinedMinX) * MmPerFoot) / scale;
        result.RightClearancePaperMm = ((refinedMaxX - maxX) * MmPerFoot) / scale;
        result.BottomClearancePaperMm = ((minY - refinedMinY) * MmPerFoot) / scale;
        result.TopClearancePaperMm = ((refinedMaxY - maxY) * MmPerFoot) / scale;
        result.CropRefinementSucceeded = true;
        result.FailureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Collects every window-family and nested element ID that may legitimately
    /// contribute to this one-window view: frame, sash, glazing, handles, and
    /// nested component families. Building geometry is intentionally excluded.
    /// </summary>
    private static void CollectWindowGeometryKeepIds(
        FamilyInstance window,
        HashSet<ElementId> keepIds)
    {
        if (window == null || keepIds == null)
        {
            return;
        }

        // Add returning false means this instance was already visited, which stops repeated or
        // circular nesting.
        if (!keepIds.Add(window.Id))
        {
            return;
        }

        ICollection<ElementId> childIds = null;
        try
        {
            childIds = window.GetSubComponentIds();
        }
        catch
        {
            return;
        }

        if (childIds == null)
        {
            return;
        }

        Document doc = window.Document;
        foreach (ElementId childId in childIds)
        {
            if (childId == null || childId == ElementId.InvalidElementId)
            {
                continue;
            }

            // Nested family instances are followed recursively; other subcomponent ids are kept as
            // they are.
            FamilyInstance childInstance = doc.GetElement(childId) as FamilyInstance;
            if (childInstance != null)
            {
                CollectWindowGeometryKeepIds(childInstance, keepIds);
            }
            else
            {
                keepIds.Add(childId);
            }
        }
    }

    /// <summary>
    /// A box counts as usable when any extent exceeds 1e-9 ft, so flat boxes still qualify.
    /// </summary>
    private static bool IsUsableBoundingBox(BoundingBoxXYZ bb)
    {
        if (bb == null)
        {
            return false;
        }

        double dx = Math.Abs(bb.Max.X - bb.Min.X);
        double dy = Math.Abs(bb.Max.Y - bb.Min.Y);
        double dz = Math.Abs(bb.Max.Z - bb.Min.Z);
        return dx > 1e-9 || dy > 1e-9 || dz > 1e-9;
    }

    /// <summary>
    /// Returns the eight corners in model coordinates by passing each local corner through the box
    /// transform, or identity when it has none; null input gives an empty list.
    /// </summary>
    private static List<XYZ> GetBoundingBoxWorldCorners(BoundingBoxXYZ bb)
    {
        List<XYZ> corners = new List<XYZ>(8);
        if (bb == null)
        {
            return corners;
        }

        Transform t = bb.Transform ?? Transform.Identity;
        double[] xs = new[] { bb.Min.X, bb.Max.X };
        double[] ys = new[] { bb.Min.Y, bb.Max.Y };
        double[] zs = new[] { bb.Min.Z, bb.Max.Z };

        for (int ix = 0; ix < 2; ix++)
        {
            for (int iy = 0; iy < 2; iy++)
            {
                for (int iz = 0; iz < 2; iz++)
                {
                    corners.Add(t.OfPoint(new XYZ(xs[ix], ys[iy], zs[iz])));
                }
            }
        }

        return corners;
    }

    /// <summary>
    /// Writes one presentation block per item; dimension visibility is checked on the item's source
    /// view, and a zero width or height prints a dash for the size.
    /// </summary>
    private static void AppendWindowPresentationDataFromPlaceable(
        Document doc,
        List<WindowPresentationItem> items,
        StringBuilder log)
    {
        if (log == null || items == null)
        {
            return;
        }

        for (int i = 0; i < items.Count; i++)
        {
            WindowPresentationItem item = items[i];
            if (item == null)
            {
                continue;
            }

            View sourceView = null;
            if (item.SourceViewId != null && item.SourceViewId != ElementId.InvalidElementId)
            {
                sourceView = doc.GetElement(item.SourceViewId) as View;
            }

            bool dimensionsVisible = GalroLiaPresentationViewCategories.IsDimensionsVisible(doc, sourceView);

            string sizeText = item.WidthMm > 0.0 && item.HeightMm > 0.0
                ? ((int)Math.Round(item.WidthMm)) + " × " + ((int)Math.Round(item.HeightMm)) + " mm"
                : "—";

            // The selected scale wins when set, otherwise the original one; a non-positive result
            // prints a dash.
            int scaleValue = item.SelectedScale > 0 ? item.SelectedScale : item.OriginalScale;

            log.AppendLine("WINDOW PRESENTATION DATA");
            log.AppendLine("------------------------");
            log.AppendLine("code=" + (item.Code ?? string.Empty));
            log.AppendLine("representativeId=" + (item.RepresentativeWindowId != null
                ? item.RepresentativeWindowId.IntegerValue.ToString()
                : "0"));
            log.AppendLine("family=" + (item.FamilyName ?? string.Empty));
            log.AppendLine("type=" + (item.TypeName ?? string.Empty));
            log.AppendLine("widthMm=" + ((int)Math.Round(item.WidthMm)));
            log.AppendLine("heightMm=" + ((int)Math.Round(item.HeightMm)));
            log.AppendLine("sizeText=" + sizeText);
            log.AppendLine("viewScale=" + (scaleValue > 0 ? "1:" + scaleValue : "—"));
            log.AppendLine("dimensionsCategoryVisible=" + (dimensionsVisible ? "yes" : "no"));
            log.AppendLine();
        }
    }

    /// <summary>
    /// Dumps one crop result; the transform and depth flags print no because refinement never
    /// changes them.
    /// </summary>
    private static void AppendWindowCropAudit(StringBuilder log, WindowCropRefinementResult result)
    {
        if (log == null || result == null)
        {
            return;
        }

        log.AppendLine("WINDOW CROP REFINEMENT");
        log.AppendLine("----------------------");
        log.AppendLine("sourceViewId=" + result.SourceViewId.IntegerValue);
        log.AppendLine("sourceViewName=" + (result.SourceViewName ?? string.Empty));
        log.AppendLine("windowCode=" + (result.WindowCode ?? string.Empty));
        log.AppendLine("representativeWindowId=" + result.RepresentativeWindowId.IntegerValue);
        log.AppendLine("familyName=" + (result.FamilyName ?? string.Empty));
        log.AppendLine("typeName=" + (result.TypeName ?? string.Empty));
        log.AppendLine("nominalWidthMm=" + result.NominalWidthMm.ToString("0.###"));
        log.AppendLine("nominalHeightMm=" + result.NominalHeightMm.ToString("0.###"));
        log.AppendLine("sourceViewScale=" + result.SourceViewScale);
        log.AppendLine("keepElementCount=" + result.KeepElementCount);
        log.AppendLine("viewSpecificBoundingBoxCount=" + result.ViewSpecificBoundingBoxCount);
        log.AppendLine("fallbackBoundingBoxCount=" + result.FallbackBoundingBoxCount);
        log.AppendLine("visibleMinLocalX=" + result.VisibleMinLocalX.ToString("0.######"));
        log.AppendLine("visibleMaxLocalX=" + result.VisibleMaxLocalX.ToString("0.######"));
        log.AppendLine("visibleMinLocalY=" + result.VisibleMinLocalY.ToString("0.######"));
        log.AppendLine("visibleMaxLocalY=" + result.VisibleMaxLocalY.ToString("0.######"));
        log.AppendLine("visibleGeometryWidthMm=" + result.VisibleGeometryWidthMm.ToString("0.###"));
        log.AppendLine("visibleGeometryHeightMm=" + result.VisibleGeometryHeightMm.ToString("0.###"));
        log.AppendLine("provisionalCropWidthMm=" + result.ProvisionalCropWidthMm.ToString("0.###"));
        log.AppendLine("provisionalCropHeightMm=" + result.ProvisionalCropHeightMm.ToString("0.###"));
        log.AppendLine("finalCropWidthMm=" + result.FinalCropWidthMm.ToString("0.###"));
        log.AppendLine("finalCropHeightMm=" + result.FinalCropHeightMm.ToString("0.###"));
        log.AppendLine("horizontalMarginMm=" + result.HorizontalMarginMm.ToString("0.###"));
        log.AppendLine("verticalMarginMm=" + result.VerticalMarginMm.ToString("0.###"));
        log.AppendLine("leftClearancePaperMm=" + result.LeftClearancePaperMm.ToString("0.###"));
        log.AppendLine("rightClearancePaperMm=" + result.RightClearancePaperMm.ToString("0.###"));
        log.AppendLine("bottomClearancePaperMm=" + result.BottomClearancePaperMm.ToString("0.###"));
        log.AppendLine("topClearancePaperMm=" + result.TopClearancePaperMm.ToString("0.###"));
        log.AppendLine("cropTransformModified=no");
        log.AppendLine("sectionDepthModified=no");
        log.AppendLine("cropRefinementSucceeded=" + (result.CropRefinementSucceeded ? "yes" : "no"));
        log.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
        log.AppendLine();
    }

    /// <summary>
    /// Hides a fixed set of categories in a legend view, skipping any that cannot be hidden, then
    /// makes sure dimensions stay visible.
    /// </summary>
    private static void HideLegendCategories(Document doc, View view)
    {
        HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Grids);
        HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Levels);
        HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Sections);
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
    /// Exceptions, and categories the view will not hide, are skipped silently, so one bad category
    /// does not stop the rest.
    /// </summary>
    private static void HideCategoryIfPossible(Document doc, View view, BuiltInCategory bic)
    {
        try
        {
            var cat = Category.GetCategory(doc, bic);
            if (cat != null && view.CanCategoryBeHidden(cat.Id))
                view.SetCategoryHidden(cat.Id, true);
        }
        catch
        {
        }
    }
    /// <summary>
    /// Drafting and detail views are used as they are; otherwise a new drafting view with the
    /// legend name is made from the first drafting view type, or null is returned when the project
    /// has none.
    /// </summary>
    private static View ResolveLegendView(Document doc, View activeView)
    {
        if (activeView is ViewDrafting)
            return activeView;

        if (activeView.ViewType == ViewType.Detail)
            return activeView;

        ViewFamilyType legendType = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting);

        if (legendType == null)
            return null;

        ViewDrafting legend = ViewDrafting.Create(doc, legendType.Id);
        legend.Name = LegendViewName;
        return legend;
    }
    /// <summary>
    /// Draws the table as detail lines and text in view feet, with its top-left at the origin and
    /// rows going downward. Example: three groups give a height of 1.0 + 3 × 2.6 = 8.8 ft and a
    /// width of 7.8 ft.
    /// </summary>
    private static void DrawLegendTable(Document doc, View view, List<WindowGroup> groups)
    {
        // Earlier table content is cleared only in a view carrying a legend name, so other views
        // keep their annotations.
        if (view.Name == LegendViewName || view.Name == LegendViewNameLegacy)
            ClearViewAnnotations(doc, view);

        var baseText = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;

        // Text sizes are in feet: 0.012, 0.010 and 0.008 ft are about 3.66, 3.05 and 2.44 mm.
        var titleType = GetOrCreateTextType(doc, baseText, "CD WL V2 Title 0.012", 0.012, "AI WL V2 Title 0.012");
        var markType = GetOrCreateTextType(doc, baseText, "CD WL V2 Mark 0.010", 0.010, "AI WL V2 Mark 0.010");
        var bodyType = GetOrCreateTextType(doc, baseText, "CD WL V2 Body 0.008", 0.008, "AI WL V2 Body 0.008");

        double left = 0.0;
        double top = 0.0;
        double width = ColMark + ColGraphic + ColInfo;
        int rowCount = groups.Count;
        double height = TitleHeight + (rowCount * RowHeight);

        double markX = left;
        double graphicX = left + ColMark;
        double infoX = left + ColMark + ColGraphic;
        double right = left + width;

        DrawLine(doc, view, new XYZ(left, top, 0), new XYZ(right, top, 0));
        DrawLine(doc, view, new XYZ(left, top - height, 0), new XYZ(right, top - height, 0));
        DrawLine(doc, view, new XYZ(left, top, 0), new XYZ(left, top - height, 0));
        DrawLine(doc, view, new XYZ(right, top, 0), new XYZ(right, top - height, 0));

        DrawLine(doc, view, new XYZ(graphicX, top, 0), new XYZ(graphicX, top - height, 0));
        DrawLine(doc, view, new XYZ(infoX, top, 0), new XYZ(infoX, top - height, 0));

        CreateText(doc, view, titleType, new XYZ(left + 0.15, top - 0.55, 0), "WINDOW LEGEND");

        DrawLine(doc, view, new XYZ(left, top - TitleHeight, 0), new XYZ(right, top - TitleHeight, 0));

        for (int i = 0; i < groups.Count; i++)
        {
            WindowGroup g = groups[i];
            double rowTop = top - TitleHeight - (i * RowHeight);
            double rowBottom = rowTop - RowHeight;
            double rowCenterY = rowTop - (RowHeight / 2.0);
            double graphicCenterX = graphicX + (ColGraphic / 2.0);

            DrawLine(doc, view, new XYZ(left, rowBottom, 0), new XYZ(right, rowBottom, 0));

            CreateText(doc, view, markType, new XYZ(markX + 0.12, rowCenterY + 0.15, 0), g.DisplayMark);

            // Unsupported groups get a drawn outline in place of a reference to their section
            // view.
            if (g.IsUnsupported)
            {
                DrawSymbolicWindowGraphic(doc, view, graphicCenterX, rowCenterY, g.WidthMm, g.HeightMm);
            }
            else
            {
                CreateText(doc, view, bodyType, new XYZ(graphicX + 0.08, rowCenterY + 0.05, 0), "VIEW:");
                CreateText(doc, view, bodyType, new XYZ(graphicX + 0.08, rowCenterY - 0.18, 0), g.SourceViewName);
            }

            string sizeLine = "SIZE: " + g.WidthMm + " x " + g.HeightMm;
            string qtyLine = "QTY: " + g.Quantity;

            CreateText(doc, view, bodyType, new XYZ(infoX + 0.12, rowCenterY + 0.12, 0), sizeLine);
            CreateText(doc, view, bodyType, new XYZ(infoX + 0.12, rowCenterY - 0.22, 0), qtyLine);
        }
    }
    /// <summary>
    /// Places each supported group's view on a new sheet in two columns, 5.0 apart across and 3.4
    /// apart down from (1.4, 2.0), with two text lines below each; the fourth view, index 3, lands
    /// at (6.4, −1.4). Returns without a sheet when nothing is placeable or no title block type
    /// exists.
    /// </summary>
    private static void TryCreateLegendSheet(Document doc, List<WindowGroup> groups)
    {
        var placedGroups = groups.Where(g => !g.IsUnsupported && g.SourceViewId != ElementId.InvalidElementId).ToList();
        if (placedGroups.Count == 0)
            return;

        var titleBlock = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsElementType()
            .Cast<FamilySymbol>()
            .FirstOrDefault();

        if (titleBlock == null)
            return;

        ViewSheet sheet = ViewSheet.Create(doc, titleBlock.Id);
        sheet.Name = LegendSheetName;
        sheet.SheetNumber = GetUniqueSheetNumber(doc, "WLV2");

        var sheetBaseText = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
        var sheetText = GetOrCreateTextType(doc, sheetBaseText, "CD WL V2 Sheet 0.008", 0.008, "AI WL V2 Sheet 0.008");

        CreateText(doc, sheet, sheetText, new XYZ(0.5, 2.35, 0), "WINDOW LEGEND");

        double startX = ColMark;
        double topY = 2.0;
        double spacingX = 5.0;
        double spacingY = 3.4;
        int columns = 2;

        for (int i = 0; i < placedGroups.Count; i++)
        {
            WindowGroup g = placedGroups[i];
            var legendView = doc.GetElement(g.SourceViewId) as View;
            if (legendView == null)
                continue;

            int col = i % columns;
            int row = i / columns;

            XYZ originPoint = new XYZ(startX + (col * spacingX), topY - (row * spacingY), 0);

            try
            {
                Viewport.Create(doc, sheet.Id, legendView.Id, originPoint);
            }
            catch
            {
                // A view that cannot be placed is skipped together with its text lines.
                continue;
            }

            string line3 = g.DisplayMark + "  |  SIZE: " + g.WidthMm + " x " + g.HeightMm + "  |  QTY: " + g.Quantity;

            CreateText(doc, sheet, sheetText, new XYZ(originPoint.X - 1.2, originPoint.Y - 1.35, 0), line3);
            CreateText(doc, sheet, sheetText, new XYZ(originPoint.X - 1.2, originPoint.Y - 1.55, 0), g.SourceViewName);
        }

        // A drafting legend carrying either legend name is added as an extra viewport when
        // present.
        var referenceLegend = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewDrafting))
            .Cast<ViewDrafting>()
            .FirstOrDefault(x => x.Name == LegendViewName || x.Name == LegendViewNameLegacy);

        if (referenceLegend != null)
        {
            try
            {
                Viewport.Create(doc, sheet.Id, referenceLegend.Id, new XYZ(0.9, 0.55, 0));
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// Draws a rectangle scaled to fit 3.2 × 1.9 ft but never enlarged, with a centre mullion and
    /// two horizontal lines at thirds. Example: 1200 × 1500 mm is 3.94 × 4.92 ft; the height ratio
    /// 1.9 / 4.92 ≈ 0.386 is smaller, giving 1.52 × 1.9 ft.
    /// </summary>
    private static void DrawSymbolicWindowGraphic(
        Document doc,
        View view,
        double centerX,
        double centerY,
        int widthMm,
        int heightMm)
    {
        double widthFt = widthMm / MmPerFoot;
        double heightFt = heightMm / MmPerFoot;

        if (widthFt <= 0 || heightFt <= 0)
            return;

        double scale = Math.Min(GraphicBoxWidth / widthFt, GraphicBoxHeight / heightFt);
        scale = Math.Min(scale, 1.0);

        double drawWidth = widthFt * scale;
        double drawHeight = heightFt * scale;

        double halfW = drawWidth / 2.0;
        double halfH = drawHeight / 2.0;

        XYZ p1 = new XYZ(centerX - halfW, centerY - halfH, 0);
        XYZ p2 = new XYZ(centerX + halfW, centerY - halfH, 0);
        XYZ p3 = new XYZ(centerX + halfW, centerY + halfH, 0);
        XYZ p4 = new XYZ(centerX - halfW, centerY + halfH, 0);

        DrawLine(doc, view, p1, p2);
        DrawLine(doc, view, p2, p3);
        DrawLine(doc, view, p3, p4);
        DrawLine(doc, view, p4, p1);

        DrawLine(doc, view, new XYZ(centerX, centerY - halfH, 0), new XYZ(centerX, centerY + halfH, 0));

        double inset = drawHeight / 3.0;
        DrawLine(doc, view, new XYZ(centerX - halfW, centerY - halfH + inset, 0), new XYZ(centerX + halfW, centerY - halfH + inset, 0));
        DrawLine(doc, view, new XYZ(centerX - halfW, centerY - halfH + (2.0 * inset), 0), new XYZ(centerX + halfW, centerY - halfH + (2.0 * inset), 0));
    }

    /// <summary>
    /// Viewer element IDs currently present in a plan view.
    /// </summary>
    private static HashSet<ElementId> CaptureViewerIds(Document doc, View activeView)
    {
        // Non-plan views give an empty set, matching HideNewSectionMarkers, which also acts only
        // on plans.
        var ids = new HashSet<ElementId>();

        if (!(activeView is ViewPlan))
        {
            return ids;
        }

        var existing = new FilteredElementCollector(doc, activeView.Id)
            .OfCategory(BuiltInCategory.OST_Viewers)
            .WhereElementIsNotElementType()
            .Select(e => e.Id)
            .ToHashSet();

        return existing;
    }

    /// <summary>
    /// Hide section tags on the plan that were created by this command
    /// (delta from <paramref name="viewersBefore"/>).
    /// </summary>
    private static void HideNewSectionMarkers(
        Document doc,
        View activeView,
        HashSet<ElementId> viewersBefore)
    {
        if (!(activeView is ViewPlan))
        {
            return;
        }

        var current = new FilteredElementCollector(doc, activeView.Id)
            .OfCategory(BuiltInCategory.OST_Viewers)
            .WhereElementIsNotElementType()
            .Select(e => e.Id)
            .ToList();

        // Viewers absent from the earlier snapshot are taken as created since then and hidden in
        // the plan.
        var toHide = current.Where(id => !viewersBefore.Contains(id)).ToList();

        if (toHide.Count > 0)
        {
            activeView.HideElements(toHide);
        }
    }




    /// <summary>
    /// Deletes legacy drafting legends and sheets by exact name, only the first match of each name,
    /// then the presentation sheets matched by number and name prefix.
    /// </summary>
    private static void DeletePreviousLegendArtifacts(Document doc)
    {
        DeleteDraftingViewByName(doc, LegendViewName);
        DeleteDraftingViewByName(doc, LegendViewNameLegacy);
        DeleteSheetByName(doc, LegendSheetName);
        DeleteSheetByName(doc, LegendSheetNameLegacy);
        DeleteAiWindowPresentationSheets(doc);
    }
    private static int CountWindowLegendViews(Document doc)
    {
        return CollectGalroLiaWindowLegendViews(doc).Count;
    }

    /// <summary>
    /// Registered outputs of the window legend kind come first, then any view whose name the shared
    /// naming helper recognises; templates are excluded, and the integer-id set keeps a view from
    /// appearing twice.
    /// </summary>
    private static List<View> CollectGalroLiaWindowLegendViews(Document doc)
    {
        List<View> result = new List<View>();
        HashSet<int> seen = new HashSet<int>();
        if (doc == null)
        {
            return result;
        }

        // Registered outputs first, then views recognised by their window legend name.
        System.Collections.Generic.List<RevitAIPlugin.Shared.GalroLiaOutputRegistry.OutputRecord> registeredRecords =
            RevitAIPlugin.Shared.GalroLiaOutputRegistry.DiscoverByKind(doc, "WindowLegend");
        for (int i = 0; i < registeredRecords.Count; i++)
        {
            if (registeredRecords[i] == null)
            {
                continue;
            }

            View registeredView = doc.GetElement(registeredRecords[i].ElementId) as View;
            if (registeredView != null
                && !registeredView.IsTemplate
                && seen.Add(registeredView.Id.IntegerValue))
            {
                result.Add(registeredView);
            }
        }

        IList<Element> views = new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .WhereElementIsNotElementType()
            .ToElements();

        for (int i = 0; i < views.Count; i++)
        {
            View view = views[i] as View;
            if (view == null || view.IsTemplate || string.IsNullOrEmpty(view.Name))
            {
                continue;
            }

            bool isWindow = GalroLiaLegendViewNames.IsWindowLegendViewName(view.Name);
            if (isWindow && seen.Add(view.Id.IntegerValue))
            {
                result.Add(view);
            }
        }

        return result;
    }

    /// <summary>
    /// Pulls the window code out of a GalroLia window legend view name,
    /// dropping any trailing "_n" uniqueness suffix.
    /// </summary>
    private static string ExtractWindowLegendCodeFromViewName(string viewName)
    {
        string extracted = GalroLiaLegendViewNames.ExtractWindowCode(viewName);
        if (string.IsNullOrWhiteSpace(extracted))
        {
            return string.Empty;
        }

        // Drops one trailing underscore-and-digits part: W3_2 gives W3, while W3_2_1 gives W3_2;
        // the result is upper-cased.
        Match m = Regex.Match(extracted, @"^(.+?)(?:_\d+)?$", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            return m.Groups[1].Value.ToUpperInvariant();
        }

        return extracted.ToUpperInvariant();
    }

    /// <summary>
    /// Checks that the window's bounding-box centre lies inside the crop rectangle in crop
    /// coordinates, ignoring depth; when anything is missing it answers true, so the view is kept.
    /// </summary>
    private static bool WindowLegendViewFramesWindow(ViewSection view, FamilyInstance window)
    {
        if (view == null || window == null)
        {
            return true;
        }

        BoundingBoxXYZ crop = view.CropBox;
        BoundingBoxXYZ bb = window.get_BoundingBox(null);
        if (crop == null || crop.Transform == null || bb == null)
        {
            return true;
        }

        XYZ local = crop.Transform.Inverse.OfPoint((bb.Min + bb.Max) * 0.5);
        return local.X >= crop.Min.X && local.X <= crop.Max.X
            && local.Y >= crop.Min.Y && local.Y <= crop.Max.Y;
    }

    /// <summary>
    /// Returns the first view whose name equals the machine or production name for the sanitised
    /// code; otherwise the lowest-id legend view whose extracted code matches, or null.
    /// </summary>
    private static ViewSection FindExistingWindowLegendView(Document doc, string displayMark)
    {
        string token = SanitizeViewToken(displayMark);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        string expectedName = LegendViewPrefix + token;
        string productionName = LegendViewProductionPrefix + token;
        List<View> window = CollectGalroLiaWindowLegendViews(doc);

        ViewSection best = null;
        for (int i = 0; i < window.Count; i++)
        {
            ViewSection vs = window[i] as ViewSection;
            if (vs == null)
            {
                continue;
            }

            if (string.Equals(vs.Name, expectedName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(vs.Name, productionName, StringComparison.OrdinalIgnoreCase))
            {
                return vs;
            }

            if (string.Equals(ExtractWindowLegendCodeFromViewName(vs.Name), token, StringComparison.OrdinalIgnoreCase))
            {
                if (best == null || vs.Id.IntegerValue < best.Id.IntegerValue)
                {
                    best = vs;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Deletes repeated GalroLia window legend views for the same window code.
    /// For codes still in use, the first view (exact machine name first, then
    /// lowest id) is kept; codes no longer in use lose all their views.
    /// </summary>
    private static int RemoveDuplicateWindowLegendViews(Document doc, List<WindowGroup> orderedGroups, StringBuilder log)
    {
        if (doc == null)
        {
            return 0;
        }

        HashSet<string> canonicalTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (orderedGroups != null)
        {
            for (int i = 0; i < orderedGroups.Count; i++)
            {
                if (orderedGroups[i] == null)
                {
                    continue;
                }

                string token = SanitizeViewToken(orderedGroups[i].DisplayMark);
                if (!string.IsNullOrWhiteSpace(token))
                {
                    canonicalTokens.Add(token);
                }
            }
        }

        // Only views with the machine prefix or registered ownership are bucketed; a view whose
        // code cannot be extracted gets its own UNKNOWN bucket, which no group's token matches, so
        // it is deleted.
        var byCode = new Dictionary<string, List<View>>(StringComparer.OrdinalIgnoreCase);
        var all = CollectGalroLiaWindowLegendViews(doc);
        for (int i = 0; i < all.Count; i++)
        {
            View view = all[i];
            if (view == null)
            {
                continue;
            }

            bool isGalroLiaName = view.Name != null
                && view.Name.StartsWith(LegendViewPrefix, StringComparison.OrdinalIgnoreCase);

            if (!isGalroLiaName
                && !RevitAIPlugin.Shared.GalroLiaOutputRegistry.IsGalroLiaOwned(view))
            {
                continue;
            }

            string code = ExtractWindowLegendCodeFromViewName(view.Name);
            if (string.IsNullOrWhiteSpace(code))
            {
                code = "UNKNOWN_" + view.Id.IntegerValue;
            }

            List<View> bucket;
            if (!byCode.TryGetValue(code, out bucket))
            {
                bucket = new List<View>();
                byCode[code] = bucket;
            }

            bucket.Add(view);
        }

        int removed = 0;

        foreach (var kvp in byCode)
        {
            string expectedName = LegendViewPrefix + kvp.Key;
            // Example: code W1 still in use with views at ids 500 and 900, where 900 has the exact
            // machine name: 900 is kept and 500 deleted. A code no group uses loses every view.
            List<View> ordered = kvp.Value.OrderBy(v =>
                string.Equals(v.Name, expectedName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(v => v.Id.IntegerValue)
                .ToList();

            // Index 1 keeps the first ordered view for codes still in use; index 0 deletes them
            // all.
            int startIndex = canonicalTokens.Contains(kvp.Key) ? 1 : 0;
            for (int i = startIndex; i < ordered.Count; i++)
            {
                if (SafeDeleteGalroLiaWindowLegendView(doc, ordered[i], log))
                {
                    removed++;
                }
            }
        }

        if (log != null)
        {
            log.AppendLine("DUPLICATE SOURCE AUDIT (Window)");
            log.AppendLine("WindowDuplicatesFound=" + Math.Max(0, all.Count - canonicalTokens.Count));
            log.AppendLine("WindowDuplicatesRemoved=" + removed);
            log.AppendLine("UserViewsDeleted=0");
        }

        return removed;
    }

    /// <summary>
    /// Delete a GalroLia view. Viewports showing it on GalroLia-owned sheets
    /// are removed before deleting the view so that we never leave a dangling
    /// viewport reference.
    /// </summary>
    private static bool SafeDeleteGalroLiaWindowLegendView(Document doc, View view, StringBuilder log)
    {
        if (doc == null || view == null)
        {
            return false;
        }

        try
        {
            // Remove GalroLia viewports first so that deleting the view does
            // not orphan a viewport on a kept sheet.
            IList<Element> sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .ToElements();

            List<ElementId> viewportsToDelete = new List<ElementId>();

            for (int s = 0; s < sheets.Count; s++)
            {
                ViewSheet sheet = sheets[s] as ViewSheet;
                if (sheet == null)
                {
                    continue;
                }

                string sheetNumber = sheet.SheetNumber ?? "";
                string sheetName = sheet.Name ?? "";

                // Only look at GalroLia-owned sheets (CD- prefix or any
                // pre-existing AI window/door presentation sheet names).
                bool isGalroLiaSheet =
                    sheetNumber.StartsWith("CD-", StringComparison.OrdinalIgnoreCase) ||
                    sheetNumber.StartsWith("AI-W-", StringComparison.OrdinalIgnoreCase) ||
                    sheetNumber.StartsWith("AI-D-", StringComparison.OrdinalIgnoreCase) ||
                    sheetName.StartsWith("AI Window", StringComparison.OrdinalIgnoreCase) ||
                    sheetName.StartsWith("AI Door", StringComparison.OrdinalIgnoreCase) ||
                    sheetName.IndexOf("OPENINGS", StringComparison.OrdinalIgnoreCase) >= 0;

                // Only sheets matched by the number prefixes or name patterns above are searched
                // for viewports of this view.
                if (!isGalroLiaSheet)
                {
                    continue;
                }

                IList<ElementId> viewportIds = sheet.GetAllViewports().ToList();
                for (int v = 0; v < viewportIds.Count; v++)
                {
                    Viewport viewport = doc.GetElement(viewportIds[v]) as Viewport;
                    if (viewport == null)
                    {
                        continue;
                    }

                    if (viewport.ViewId == view.Id)
                    {
                        viewportsToDelete.Add(viewportIds[v]);
                    }
                }
            }

            if (viewportsToDelete.Count > 0)
            {
                doc.Delete(viewportsToDelete);
            }

            // Now it is safe to delete the (now-unreferenced) view itself.
            doc.Delete(view.Id);
            return true;
        }
        catch (Exception ex)
        {
            // Errors are logged and reported as false; the caller counts only successful
            // deletions.
            if (log != null)
            {
                log.AppendLine("safeDeleteWindowLegendFailed id=" + view.Id.IntegerValue +
                    " err=" + ex.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// Adds per-plan counters into the total, joins plan names with semicolons, ORs the flags, and
    /// lets the latest non-empty diagnostics, load source and family name overwrite earlier ones.
    /// </summary>
    private static void MergeWindowTaggingSummary(WindowTaggingSummary total, WindowTaggingSummary plan)
    {
        if (total == null || plan == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(total.OriginalPlanViewName))
        {
            total.OriginalPlanViewName = plan.OriginalPlanViewName;
        }
        else if (!string.IsNullOrEmpty(plan.OriginalPlanViewName))
        {
            total.OriginalPlanViewName = total.OriginalPlanViewName + "; " + plan.OriginalPlanViewName;
        }

        total.VisibleWindowCount += plan.VisibleWindowCount;
        total.WindowsProcessed += plan.WindowsProcessed;
        total.ExistingWindowTagCount += plan.ExistingWindowTagCount;
        total.WindowsWithMultipleTags += plan.WindowsWithMultipleTags;
        total.ExistingTagsConverted += plan.ExistingTagsConverted;
        total.DuplicateTagsRemoved += plan.DuplicateTagsRemoved;
        total.TagsRetyped += plan.TagsRetyped;
        total.TagsCreated += plan.TagsCreated;
        total.TagsAtNominalOffset += plan.TagsAtNominalOffset;
        total.TagsPushedBeyondNominal += plan.TagsPushedBeyondNominal;
        total.MaximumOffsetFallbacks += plan.MaximumOffsetFallbacks;
        total.TagsRetained += plan.TagsRetained;
        total.FinalTagCount += plan.FinalTagCount;
        total.FailedPlacements += plan.FailedPlacements;

        if (plan.TaggingSkippedNoType)
        {
            total.TaggingSkippedNoType = true;
        }

        if (!string.IsNullOrEmpty(plan.LoadDiagnostics))
        {
            total.LoadDiagnostics = plan.LoadDiagnostics;
        }

        if (plan.TagTextVerificationPassed)
        {
            total.TagTextVerificationPassed = true;
        }

        if (!string.IsNullOrEmpty(plan.TagLoadedFrom))
        {
            total.TagLoadedFrom = plan.TagLoadedFrom;
        }

        if (!string.IsNullOrEmpty(plan.InternalLoadedFamilyName))
        {
            total.InternalLoadedFamilyName = plan.InternalLoadedFamilyName;
        }

        total.TagAlreadyLoaded = total.TagAlreadyLoaded || plan.TagAlreadyLoaded;
    }

    /// <summary>
    /// Both the CD-50-WN- number prefix and the name prefix must match, so a sheet matching only
    /// one of them is kept.
    /// </summary>
    private static void DeleteAiWindowPresentationSheets(Document doc)
    {
        var toDelete = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Where(s =>
                s != null &&
                !string.IsNullOrEmpty(s.SheetNumber) &&
                s.SheetNumber.StartsWith("CD-50-WN-", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(s.Name) &&
                s.Name.StartsWith("CD WINDOW PRESENTATION", StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Id)
            .ToList();

        if (toDelete.Count > 0)
        {
            doc.Delete(toDelete);
        }
    }

    /// <summary>
    /// Deletes all non-template views whose name starts with the prefix, compared
    /// case-insensitively.
    /// </summary>
    private static void DeleteViewsByPrefix(Document doc, string prefix)
    {
        var toDelete = new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(v => !v.IsTemplate && v.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(v => v.Id)
            .ToList();

        if (toDelete.Count > 0)
        {
            doc.Delete(toDelete);
        }
    }


    /// <summary>
    /// Production window source view names use the sanitized window code, with an
    /// underscore counter appended when the name is already taken.
    /// </summary>
    private static string GetUniqueLegendViewName(Document doc, string displayMark)
    {
        string token = SanitizeViewToken(displayMark);
        if (string.IsNullOrWhiteSpace(token))
        {
            token = "TYPE";
        }

        string baseName = LegendViewProductionPrefix + token;
        string candidate = baseName;
        int counter = 1;

        // Example: if CD WINDOW - W3 is taken, CD WINDOW - W3_1 is tried next, then W3_2, compared
        // case-insensitively.
        while (ViewNameExists(doc, candidate))
        {
            candidate = baseName + "_" + counter;
            counter++;
        }

        return candidate;
    }

    /// <summary>
    /// Trims, turns each run of characters other than letters, digits, underscore or hyphen into
    /// one underscore, strips outer underscores and upper-cases; blank or all-symbol input gives
    /// TYPE. Example: w-3 (a) becomes W-3_A.
    /// </summary>
    private static string SanitizeViewToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "TYPE";
        }

        string token = value.Trim();
        token = Regex.Replace(token, @"[^\w\-]+", "_");
        token = Regex.Replace(token, @"_+", "_").Trim('_');
        return token.Length > 0 ? token.ToUpperInvariant() : "TYPE";
    }

    /// <summary>
    /// Scans all views on each call and compares names case-insensitively.
    /// </summary>
    private static bool ViewNameExists(Document doc, string name)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tries prefix-001 up to prefix-999 and returns the first unused number; if all are taken it
    /// still returns prefix-999.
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
    /// Reads width and height from the type, first by built-in parameter and then by one named
    /// Width or Height; values are rounded to whole mm, e.g. 3.937 ft to 1200 mm, and anything not
    /// positive after rounding fails.
    /// </summary>
    private static bool TryGetWindowDimensionsMm(FamilySymbol symbol, out int widthMm, out int heightMm)
    {
        widthMm = 0;
        heightMm = 0;

        double? widthFt = GetLengthParameterFeet(symbol, BuiltInParameter.FAMILY_WIDTH_PARAM, "Width");
        double? heightFt = GetLengthParameterFeet(symbol, BuiltInParameter.FAMILY_HEIGHT_PARAM, "Height");

        if (!widthFt.HasValue || !heightFt.HasValue)
            return false;

        if (widthFt.Value <= 0 || heightFt.Value <= 0)
            return false;

        widthMm = (int)Math.Round(widthFt.Value * MmPerFoot);
        heightMm = (int)Math.Round(heightFt.Value * MmPerFoot);

        return widthMm > 0 && heightMm > 0;
    }

    /// <summary>
    /// Only double-valued parameters that have a value are accepted; a text or integer parameter of
    /// the same name is ignored.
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
    /// Null when the parameter is missing or not text; AsString can also return null for a value
    /// never set.
    /// </summary>
    private static string GetParameterString(Element element, BuiltInParameter builtIn)
    {
        Parameter p = element.get_Parameter(builtIn);
        if (p == null || p.StorageType != StorageType.String)
            return null;

        return p.AsString();
    }

    /// <summary>
    /// Projects onto the XY plane and normalises; vectors shorter than 1e-6 ft after flattening,
    /// such as a vertical one, give null.
    /// </summary>
    private static XYZ FlattenNormalize(XYZ vector)
    {
        if (vector == null)
            return null;

        var flattened = new XYZ(vector.X, vector.Y, 0.0);
        if (flattened.GetLength() < 1e-6)
            return null;

        return flattened.Normalize();
    }

    /// <summary>
    /// Uses the wall's orientation rather than the window's own facing, flipping it only when it
    /// points against the facing; when they are perpendicular the wall orientation is kept as it
    /// is.
    /// </summary>
    private static XYZ GetExteriorDirection(Wall hostWall, XYZ windowFacing)
    {
        XYZ facingFlat = FlattenNormalize(windowFacing);

        if (hostWall == null)
            return facingFlat;

        XYZ wallOrientation = FlattenNormalize(hostWall.Orientation);
        if (wallOrientation == null)
            return facingFlat;

        if (facingFlat == null)
            return wallOrientation;

        if (wallOrientation.DotProduct(facingFlat) < 0)
            return wallOrientation.Multiply(-1.0);

        return wallOrientation;
    }

    /// <summary>
    /// Exact, case-sensitive match; only the first view with that name is deleted.
    /// </summary>
    private static void DeleteDraftingViewByName(Document doc, string name)
    {
        var view = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewDrafting))
            .Cast<ViewDrafting>()
            .FirstOrDefault(v => v.Name == name);

        if (view != null)
            doc.Delete(view.Id);
    }

    private static void DeleteSheetByName(Document doc, string name)
    {
        var sheet = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .FirstOrDefault(s => s.Name == name);

        if (sheet != null)
            doc.Delete(sheet.Id);
    }

    /// <summary>
    /// Removes detail curves, text notes and filled regions owned by the view, leaving other
    /// elements.
    /// </summary>
    private static void ClearViewAnnotations(Document doc, View view)
    {
        var ids = new FilteredElementCollector(doc, view.Id)
            .WhereElementIsNotElementType()
            .Where(e => e is DetailCurve || e is TextNote || e is FilledRegion)
            .Select(e => e.Id)
            .ToList();

        if (ids.Count > 0)
            doc.Delete(ids);
    }

    private static void DrawLine(Document doc, View view, XYZ start, XYZ end)
    {
        Line line = Line.CreateBound(start, end);
        doc.Create.NewDetailCurve(view, line);
    }

    /// <summary>
    /// A null text type falls back to the document's default text type.
    /// </summary>
    private static void CreateText(Document doc, View view, TextNoteType textType, XYZ point, string text)
    {
        var typeId = textType == null
            ? doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)
            : textType.Id;

        TextNote.Create(doc, view.Id, point, text, typeId);
    }

    /// <summary>
    /// Returns the text type with the given (or legacy) name, creating it from the
    /// base type with the requested text size when missing.
    /// </summary>
    private static TextNoteType GetOrCreateTextType(
        Document doc,
        TextNoteType baseType,
        string typeName,
        double textSizeFeet,
        string legacyTypeName = null)
    {
        // Returns null without a base type; CreateText then uses the default type.
        if (baseType == null)
            return null;

        // Either the current or the legacy name is accepted, so projects with older type names do
        // not gain duplicates.
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(TextNoteType))
            .Cast<TextNoteType>()
            .FirstOrDefault(t =>
                t != null &&
                (t.Name == typeName ||
                 (!string.IsNullOrEmpty(legacyTypeName) && t.Name == legacyTypeName)));

        if (existing != null)
            return existing;

        var dup = baseType.Duplicate(typeName) as TextNoteType;
        // If duplication yields no text type, the base type is used at its own size.
        if (dup == null)
            return baseType;

        var size = dup.get_Parameter(BuiltInParameter.TEXT_SIZE);
        if (size != null && !size.IsReadOnly)
            size.Set(textSizeFeet);

        return dup;
    }

    /// <summary>
    /// Tags each eligible window in one plan with the required tag: loads and checks it, keeps one
    /// tag per window, creates missing ones, then positions each along the wall normal. Returns
    /// false when no tag type resolves or the probe check fails, which makes Execute roll tagging
    /// back.
    /// </summary>
    private static bool TagWindowsInOriginalPlan(
        Document doc,
        ViewPlan originalPlanView,
        Dictionary<string, WindowGroup> groups,
        WindowTaggingSummary summary)
    {
        if (doc == null || originalPlanView == null || summary == null)
        {
            return false;
        }

        summary.RequiredTagFamily = "GalroLia_WindowTag_TypeMark";

        HashSet<ElementId> presentationKeepIds = new HashSet<ElementId>();
        // Only windows belonging to a group with a code are tagged; if no such group has
        // instances, the visible-window list is left unfiltered.
        if (groups != null)
        {
            foreach (WindowGroup g in groups.Values)
            {
                if (g == null || string.IsNullOrWhiteSpace(g.DisplayMark) || g.InstanceIds == null)
                {
                    continue;
                }

                for (int i = 0; i < g.InstanceIds.Count; i++)
                {
                    presentationKeepIds.Add(g.InstanceIds[i]);
                }
            }
        }

        List<FamilyInstance> visibleWindows = new FilteredElementCollector(doc, originalPlanView.Id)
            .OfCategory(BuiltInCategory.OST_Windows)
            .OfClass(typeof(FamilyInstance))
            .WhereElementIsNotElementType()
            .Cast<FamilyInstance>()
            .Where(fi => fi != null)
            .ToList();

        if (presentationKeepIds.Count > 0)
        {
            visibleWindows = visibleWindows.Where(fi => presentationKeepIds.Contains(fi.Id)).ToList();
        }

        summary.VisibleWindowCount = visibleWindows.Count;

        // A plan with no windows to tag counts as success.
        if (visibleWindows.Count == 0)
        {
            return true;
        }

        // Checked before the load call so the summary can report whether the tag was already
        // present.
        bool prewarmed = PluginLibraryManager.FindLoadedWindowTypeMarkTag(doc) != null;
        summary.TagAlreadyLoaded = prewarmed;

        string loadedFrom;
        string internalUsed;
        FamilySymbol preferredType = PluginLibraryManager.ResolveOrLoadFamilySymbol(
            doc,
            "GalroLia_WindowTag_TypeMark",
            "Tags",
            "GalroLia_WindowTag_TypeMark.rfa",
            out loadedFrom,
            out internalUsed);

        summary.LoadDiagnostics = loadedFrom;
        summary.TagLoadedFrom = internalUsed ?? "Not found";

        if (preferredType == null)
        {
            summary.TaggingSkippedNoType = true;
            summary.TagTextVerificationPassed = false;
            return false;
        }

        // A symbol must be active before it can be used to create a tag.
        if (!preferredType.IsActive)
        {
            preferredType.Activate();
        }

        summary.InternalLoadedFamilyName = preferredType.Family != null
            ? preferredType.Family.Name
            : preferredType.Name;

        // Probe-style verification with verbose log fields.
        if (!VerifyAiWindowTagDisplaysTypeMark(
            doc,
            originalPlanView,
            preferredType,
            visibleWindows,
            summary))
        {
            summary.TagTextVerificationPassed = false;
            return false;
        }

        summary.TagTextVerificationPassed = true;

        // Collected after verification, so a probe tag created there is seen as an existing tag
        // and reused rather than duplicated.
        Dictionary<ElementId, List<IndependentTag>> windowTagMap = CollectWindowTagsGroupedByHost(
            doc,
            originalPlanView);

        summary.ExistingWindowTagCount = 0;
        foreach (KeyValuePair<ElementId, List<IndependentTag>> kvp in windowTagMap)
        {
            if (kvp.Value != null)
            {
                summary.ExistingWindowTagCount += kvp.Value.Count;
            }

            if (kvp.Value != null && kvp.Value.Count > 1)
            {
                summary.WindowsWithMultipleTags++;
            }
        }

        HashSet<ElementId> visibleWindowIds = new HashSet<ElementId>();
        for (int i = 0; i < visibleWindows.Count; i++)
        {
            if (visibleWindows[i] != null)
            {
                visibleWindowIds.Add(visibleWindows[i].Id);
            }
        }

        Dictionary<ElementId, IndependentTag> finalTagsByWindow = new Dictionary<ElementId, IndependentTag>();
        HashSet<ElementId> createdTagIds = new HashSet<ElementId>();
        // A stable order means tags are created and moved the same way on each run, which matters
        // because each placed tag becomes an obstacle for later ones.
        List<Element> sortedWindows = AnnotationPlacementUtils.SortElementsStable(
            originalPlanView,
            visibleWindows.Cast<Element>());
        ElementId aiFamilyId = preferredType.Family != null ? preferredType.Family.Id : ElementId.InvalidElementId;

        for (int w = 0; w < sortedWindows.Count; w++)
        {
            FamilyInstance window = sortedWindows[w] as FamilyInstance;
            if (window == null)
            {
                continue;
            }

            summary.WindowsProcessed++;

            List<IndependentTag> existingTags = windowTagMap.ContainsKey(window.Id)
                ? windowTagMap[window.Id]
                : new List<IndependentTag>();
            if (existingTags == null)
            {
                existingTags = new List<IndependentTag>();
            }

            existingTags = existingTags
                .Where(t => t != null && t.IsValidObject)
                .ToList();

            // An existing GalroLia tag is preferred. Otherwise the first window tag is reused and
            // retyped below, so the window keeps one tag instead of gaining a new one.
            IndependentTag canonical = SelectCanonicalAiWindowTag(window, existingTags, preferredType, aiFamilyId);

            // A window without tags gets a new one at a placement computed without obstacles, or
            // at its location point when that fails.
            if (canonical == null)
            {
                XYZ temporaryPoint;
                XYZ temporaryNormal;
                double temporaryOffset;

                if (!TryComputeWindowTagPlacement(doc, originalPlanView, window, null, null, out temporaryPoint, out temporaryNormal, out temporaryOffset))
                {
                    LocationPoint loc = window.Location as LocationPoint;
                    temporaryPoint = loc != null ? loc.Point : null;
                }

                if (temporaryPoint == null)
                {
                    summary.FailedPlacements++;
                    continue;
                }

                temporaryPoint = AnnotationPlacementUtils.ProjectPointToViewPlane(originalPlanView, temporaryPoint);

                // The tag references the window instance itself, not a nested component.
                Reference reference = new Reference(window);
                canonical = IndependentTag.Create(
                    doc,
                    preferredType.Id,
                    originalPlanView.Id,
                    reference,
                    false,
                    TagOrientation.Horizontal,
                    temporaryPoint);

                if (canonical != null)
                {
                    summary.TagsCreated++;
                    createdTagIds.Add(canonical.Id);
                }
            }

            if (canonical == null)
            {
                summary.FailedPlacements++;
                continue;
            }

            // A reused tag of another family is retyped to the required tag; a retype failure
            // skips the window and leaves its other tags in place.
            bool isAiTag = IsAiWindowTagType(canonical, preferredType, aiFamilyId);

            if (!isAiTag)
            {
                try
                {
                    canonical.ChangeTypeId(preferredType.Id);
                    summary.TagsRetyped++;
                    summary.ExistingTagsConverted++;
                }
                catch
                {
                    summary.FailedPlacements++;
                    continue;
                }
            }

            // All other window tags on the same window are deleted, leaving one tag per window;
            // deletion errors are ignored.
            for (int d = 0; d < existingTags.Count; d++)
            {
                IndependentTag duplicate = existingTags[d];
                if (duplicate == null || !duplicate.IsValidObject || duplicate.Id == canonical.Id)
                {
                    continue;
                }

                try
                {
                    doc.Delete(duplicate.Id);
                    summary.DuplicateTagsRemoved++;
                }
                catch
                {
                    // Continue best-effort duplicate cleanup.
                }
            }

            finalTagsByWindow[window.Id] = canonical;
        }

        try
        {
            // Regenerates so tag bounding boxes are current before the obstacles are collected.
            doc.Regenerate();
        }
        catch
        {
        }

        // Visible windows are passed as protected ids so they are not treated as obstacles to
        // their own tags.
        HashSet<ElementId> protectedIds = new HashSet<ElementId>(visibleWindowIds);
        List<AnnotationObstacle> allObstacles = AnnotationPlacementUtils.CollectObstacles(doc, originalPlanView, protectedIds);

        // Paper sizes converted to model feet for this view: a tag width used when adding placed
        // tags as obstacles, and the 1 mm distance under which a tag is left where it is.
        double tagWidth = AnnotationPlacementUtils.PaperMmToModelFeet(originalPlanView, 1.5);
        double retainThreshold = AnnotationPlacementUtils.PaperMmToModelFeet(originalPlanView, 1.0);

        for (int w = 0; w < sortedWindows.Count; w++)
        {
            FamilyInstance window = sortedWindows[w] as FamilyInstance;
            if (window == null || !finalTagsByWindow.ContainsKey(window.Id))
            {
                continue;
            }

            IndependentTag tag = finalTagsByWindow[window.Id];
            if (tag == null || !tag.IsValidObject)
            {
                summary.FailedPlacements++;
                continue;
            }

            XYZ point;
            XYZ chosenNormal;
            double offsetApplied;

            if (!TryComputeWindowTagPlacement(doc, originalPlanView, window, tag, allObstacles, out point, out chosenNormal, out offsetApplied))
            {
                summary.FailedPlacements++;
                continue;
            }

            XYZ currentHead = GetTagCurrentHeadPoint(tag, originalPlanView);
            // Tags already close enough to their target only lose their leader.
            if (currentHead != null && currentHead.DistanceTo(point) <= retainThreshold)
            {
                TryDisableWindowTagLeader(tag);
                summary.TagsRetained++;
            }
            else
            {
                if (!MoveWindowTagToPoint(doc, tag, point, currentHead))
                {
                    summary.FailedPlacements++;
                    continue;
                }

                TryDisableWindowTagLeader(tag);

                double pushedOffset;
                bool pushedMaxFallback;
                // After the move the tag is stepped outward while its box overlaps the host wall;
                // the returned offset replaces the planned one only when the tag was moved.
                if (PushTagClearOfHostWall(doc, originalPlanView, window, tag, chosenNormal, offsetApplied, out pushedOffset, out pushedMaxFallback))
                {
                    offsetApplied = pushedOffset;
                }
            }

            // Classification uses a 0.5 mm tolerance: 230 mm counts as nominal, 350 mm as
            // fallback, and e.g. 275 mm as pushed.
            if (offsetApplied <= WindowTagOffsetMm + 0.5)
            {
                summary.TagsAtNominalOffset++;
            }
            else if (offsetApplied >= WindowTagMaximumOffsetMm - 0.5)
            {
                summary.MaximumOffsetFallbacks++;
            }
            else
            {
                summary.TagsPushedBeyondNominal++;
            }

            // The placed tag becomes an obstacle so later windows avoid it.
            AnnotationPlacementUtils.AddDynamicObstacle(allObstacles, originalPlanView, tag, tagWidth);
        }

        try
        {
            doc.Regenerate();
        }
        catch
        {
        }

        // Counts, after a final regeneration, every window tag of the required family in the plan,
        // not only those touched in this run.
        summary.FinalTagCount = CountAiWindowTagsInView(doc, originalPlanView, preferredType, aiFamilyId);

        return true;
    }

    /// <summary>
    /// Before real tagging, verify GalroLia_WindowTag_TypeMark actually displays
    /// a visible window's Type Mark. If not, tagging is skipped cleanly and the
    /// presentation (already committed) remains valid.
    /// </summary>
    private static bool VerifyAiWindowTagDisplaysTypeMark(
        Document doc,
        ViewPlan originalPlanView,
        FamilySymbol preferredWindowTagType,
        List<FamilyInstance> visibleWindows,
        WindowTaggingSummary summary)
    {
        FamilyInstance probeWindow = null;

        // Prefer a visible window that already has a usable Type Mark.
        for (int i = 0; i < visibleWindows.Count; i++)
        {
            FamilyInstance candidate = visibleWindows[i];
            if (candidate == null || candidate.Symbol == null)
            {
                continue;
            }

            string candidateMark = NormalizeTypeMarkBrackets(
                GetParameterString(candidate.Symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK));

            if (!string.IsNullOrWhiteSpace(candidateMark))
            {
                probeWindow = candidate;
                break;
            }
        }

        // Otherwise fall back to the first visible window.
        if (probeWindow == null && visibleWindows.Count > 0)
        {
            probeWindow = visibleWindows[0];
        }

        if (probeWindow == null || probeWindow.Symbol == null)
        {
            summary.VerificationMessage = "No probe window available for tag verify.";
            return false;
        }

        string expectedMark = NormalizeTypeMarkBrackets(
            GetParameterString(probeWindow.Symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK));

        // If no visible window has a non-blank mark, nothing can be compared, so verification
        // fails.
        if (string.IsNullOrWhiteSpace(expectedMark))
        {
            summary.VerificationMessage = "Probe window has blank Type Mark; cannot verify GalroLia_WindowTag_TypeMark.";
            return false;
        }

        // Look for an existing GalroLia window tag on the probe window first.
        ElementId aiFamilyId = preferredWindowTagType.Family != null
            ? preferredWindowTagType.Family.Id
            : ElementId.InvalidElementId;
        IndependentTag tempTag = null;
        bool temporaryProbeTagCreated = false;
        Dictionary<ElementId, List<IndependentTag>> probePlanMap = CollectWindowTagsGroupedByHost(
            doc,
            originalPlanView);

        // An existing tag of the required family on the probe window is used instead of creating
        // one.
        if (probePlanMap.ContainsKey(probeWindow.Id))
        {
            List<IndependentTag> existingTags = probePlanMap[probeWindow.Id];
            for (int i = 0; i < existingTags.Count; i++)
            {
                if (IsAiWindowTagType(existingTags[i], preferredWindowTagType, aiFamilyId))
                {
                    tempTag = existingTags[i];
                    break;
                }
            }
        }

        // Otherwise create one AI tag on the probe window to prove the loaded
        // tag family displays Type Mark.
        if (tempTag == null)
        {
            XYZ temporaryProbePoint;
            XYZ temporaryProbeNormal;
            double temporaryProbeOffset;

            if (!TryComputeWindowTagPlacement(
                doc,
                originalPlanView,
                probeWindow,
                null,
                null,
                out temporaryProbePoint,
                out temporaryProbeNormal,
                out temporaryProbeOffset))
            {
                LocationPoint probeLocation = probeWindow.Location as LocationPoint;
                temporaryProbePoint = probeLocation != null ? probeLocation.Point : null;
            }

            if (temporaryProbePoint == null)
            {
                summary.VerificationMessage = "Could not resolve probe window placement.";
                return false;
            }

            temporaryProbePoint = AnnotationPlacementUtils.ProjectPointToViewPlane(originalPlanView, temporaryProbePoint);

            tempTag = IndependentTag.Create(
                doc,
                preferredWindowTagType.Id,
                originalPlanView.Id,
                new Reference(probeWindow),
                false,
                TagOrientation.Horizontal,
                temporaryProbePoint);

            // Only a tag created here is flagged; an existing one is reused as it is.
            temporaryProbeTagCreated = tempTag != null;
        }

        if (tempTag == null)
        {
            summary.VerificationMessage = "Could not create probe AI window tag.";
            return false;
        }

        // Regeneration is needed so TagText reflects the tag's current label.
        try
        {
            doc.Regenerate();
        }
        catch
        {
        }

        string tagText = "";
        try
        {
            tagText = tempTag.TagText;
        }
        catch
        {
            tagText = "";
        }

        // Comparison ignores case and one surrounding pair of brackets, so (W3) shown for W3
        // passes.
        bool textMatches =
            string.Equals(NormalizeTypeMarkBrackets(tagText), expectedMark, StringComparison.OrdinalIgnoreCase);

        summary.ExpectedProbeText = expectedMark;
        summary.ActualProbeText = tagText ?? "";

        if (!textMatches)
        {
            // A probe tag created before this failure stays in the open transaction; Execute rolls
            // the tagging transaction back once the caller returns false.
            summary.VerificationMessage = "GalroLia_WindowTag_TypeMark does not appear to display Type Mark correctly";
            return false;
        }

        // The probe tag stays on its window and is reused later.
        if (temporaryProbeTagCreated)
        {
            summary.TagsCreated = 0;
        }

        return true;
    }

    /// <summary>
    /// Accepts a tag whose type is the resolved tag type, another type of the same family, or a
    /// family whose name the library manager recognises as a type-mark window tag.
    /// </summary>
    private static bool IsAiWindowTagType(
        IndependentTag tag,
        FamilySymbol preferredWindowTagType,
        ElementId aiFamilyId)
    {
        if (tag == null || preferredWindowTagType == null)
        {
            return false;
        }

        if (tag.GetTypeId() == preferredWindowTagType.Id)
        {
            return true;
        }

        Document doc = tag.Document;
        FamilySymbol tagType = doc != null ? doc.GetElement(tag.GetTypeId()) as FamilySymbol : null;
        if (tagType == null || tagType.Family == null)
        {
            return false;
        }

        if (aiFamilyId != ElementId.InvalidElementId && tagType.Family.Id == aiFamilyId)
        {
            return true;
        }

        return PluginLibraryManager.IsWindowTypeMarkTagFamily(tagType.Family.Name);
    }

    /// <summary>
    /// Compares the tag category's integer id with the Window Tags category.
    /// </summary>
    private static bool IsWindowTagCategory(IndependentTag tag)
    {
        if (tag == null || tag.Category == null)
        {
            return false;
        }

        return tag.Category.Id.IntegerValue == (int)BuiltInCategory.OST_WindowTags;
    }

    /// <summary>
    /// Groups window tags in the view by the window they tag (OST_WindowTags only).
    /// </summary>
    private static Dictionary<ElementId, List<IndependentTag>> CollectWindowTagsGroupedByHost(
        Document doc,
        View originalPlanView)
    {
        // Maps each window id to the window-category tags on it in the view; tags on other
        // elements or with unresolved references are skipped.
        var map = new Dictionary<ElementId, List<IndependentTag>>();

        if (doc == null || originalPlanView == null)
        {
            return map;
        }

        IList<Element> tags = new FilteredElementCollector(doc, originalPlanView.Id)
            .OfClass(typeof(IndependentTag))
            .WhereElementIsNotElementType()
            .ToElements();

        for (int i = 0; i < tags.Count; i++)
        {
            IndependentTag tag = tags[i] as IndependentTag;
            if (tag == null || !IsWindowTagCategory(tag))
            {
                continue;
            }

            ElementId taggedId = AnnotationPlacementUtils.GetTaggedLocalElementId(tag);
            if (taggedId == null || taggedId == ElementId.InvalidElementId)
            {
                continue;
            }

            FamilyInstance fi = doc.GetElement(taggedId) as FamilyInstance;
            if (fi == null || fi.Category == null || fi.Category.Id.IntegerValue != (int)BuiltInCategory.OST_Windows)
            {
                continue;
            }

            if (!map.ContainsKey(taggedId))
            {
                map[taggedId] = new List<IndependentTag>();
            }

            map[taggedId].Add(tag);
        }

        return map;
    }

    /// <summary>
    /// Prefers the first tag of the required family; otherwise the first tag in list order, which
    /// the caller then retypes.
    /// </summary>
    private static IndependentTag SelectCanonicalAiWindowTag(
        FamilyInstance window,
        List<IndependentTag> windowTags,
        FamilySymbol preferredWindowTagType,
        ElementId aiFamilyId)
    {
        if (windowTags == null || windowTags.Count == 0)
        {
            return null;
        }

        for (int i = 0; i < windowTags.Count; i++)
        {
            if (IsAiWindowTagType(windowTags[i], preferredWindowTagType, aiFamilyId))
            {
                return windowTags[i];
            }
        }

        return windowTags[0];
    }

    /// <summary>
    /// An exception stops counting and returns the count reached so far.
    /// </summary>
    private static int CountAiWindowTagsInView(
        Document doc,
        ViewPlan planView,
        FamilySymbol preferredWindowTagType,
        ElementId aiFamilyId)
    {
        int count = 0;
        if (doc == null || planView == null)
        {
            return 0;
        }

        try
        {
            IList<Element> els = new FilteredElementCollector(doc, planView.Id)
                .OfClass(typeof(IndependentTag))
                .WhereElementIsNotElementType()
                .ToElements();

            for (int i = 0; i < els.Count; i++)
            {
                IndependentTag tag = els[i] as IndependentTag;
                if (tag != null && IsWindowTagCategory(tag)
                    && IsAiWindowTagType(tag, preferredWindowTagType, aiFamilyId))
                {
                    count++;
                }
            }
        }
        catch
        {
        }

        return count;
    }

    /// <summary>
    /// Places the tag on the line through the window's point on the wall centre-line, perpendicular
    /// to the wall; returns false if that point or normal cannot be found.
    /// </summary>
    private static bool TryComputeWindowTagPlacement(
        Document doc,
        ViewPlan planView,
        FamilyInstance window,
        IndependentTag existingTag,
        List<AnnotationObstacle> obstacles,
        out XYZ finalPoint,
        out XYZ chosenNormal,
        out double offsetMm)
    {
        finalPoint = null;
        chosenNormal = null;
        offsetMm = WindowTagOffsetMm;

        if (window == null || planView == null)
        {
            return false;
        }

        XYZ center;
        XYZ wallTowardEdge;
        if (!TryGetWindowWallCentreAndNormal(window, out center, out wallTowardEdge))
        {
            return false;
        }

        center = AnnotationPlacementUtils.ProjectPointToViewPlane(planView, center);

        // Strict wall-axis placement: both candidates lie on the same normal.
        // Window facing only picks which side of the wall is tried first.
        XYZ wallNormal = FlattenNormalize(wallTowardEdge);
        if (wallNormal == null)
        {
            return false;
        }

        // Of the two wall normals, the one more aligned with the window facing is tried first;
        // with no facing, the wall normal as computed is used.
        XYZ chosen = wallNormal;
        XYZ windowFacing = FlattenNormalize(window.FacingOrientation);
        if (windowFacing != null)
        {
            double facingDot = windowFacing.DotProduct(wallNormal);
            chosen = windowFacing.DotProduct(wallNormal.Negate()) > facingDot
                ? wallNormal.Negate()
                : wallNormal;
        }

        XYZ opposite = chosen.Negate();
        double nominalOffsetFt = WindowTagOffsetMm / MmPerFoot;
        XYZ candidateA = center + chosen * nominalOffsetFt;
        XYZ candidateB = center + opposite * nominalOffsetFt;

        chosenNormal = chosen;
        finalPoint = candidateA;

        // Obstacles are null in the first pass, so the side is then chosen from the facing alone.
        if (obstacles != null)
        {
            ElementId parentId = ElementId.InvalidElementId;
            Wall w = window.Host as Wall;
            if (w != null)
            {
                parentId = w.Id;
            }

            ElementId selfId = existingTag != null ? existingTag.Id : ElementId.InvalidElementId;

            double scoreA = ScoreWindowCandidate(planView, candidateA, obstacles, window.Id, parentId, selfId);
            double scoreB = ScoreWindowCandidate(planView, candidateB, obstacles, window.Id, parentId, selfId);
            // A 3 paper mm pad, squared before use, by which candidate A must score worse than B
            // for the side to flip.
            double tiePad = AnnotationPlacementUtils.PaperMmToModelFeet(planView, 3.0);
            tiePad *= tiePad;

            // Only flip the wall-axis normal when the opposite side is materially cleaner.
            if (scoreA > scoreB + tiePad)
            {
                chosenNormal = opposite;
                finalPoint = candidateB;
            }
        }

        // The final distance comes from the wall-clearance calculation, not the 230 mm used to
        // compare candidates.
        offsetMm = ComputeWallClearOffsetMm(planView, window, existingTag, chosenNormal);
        finalPoint = center + chosenNormal * (offsetMm / MmPerFoot);
        finalPoint = AnnotationPlacementUtils.ProjectPointToViewPlane(planView, finalPoint);

        return finalPoint != null && chosenNormal != null;
    }

    /// <summary>
    /// Starts at the nominal 230 mm wall-axis offset and grows in 25 mm steps
    /// (capped at 350 mm) when half the wall thickness plus the tag's extent
    /// along the normal requires more room.
    /// </summary>
    private static double ComputeWallClearOffsetMm(ViewPlan planView, FamilyInstance window,
        IndependentTag existingTag, XYZ outwardNormal)
    {
        double offsetMm = WindowTagOffsetMm;
        Wall w = window != null ? window.Host as Wall : null;
        if (w == null || planView == null || outwardNormal == null)
        {
            return offsetMm;
        }

        double wallHalfFt = 0.0;
        try
        {
            wallHalfFt = w.Width * 0.5;
        }
        catch
        {
            wallHalfFt = 0.0;
        }

        // Baseline clearance past the wall is 4 paper mm; a tag box, when given, can only raise
        // it.
        double requiredPastWallFt = AnnotationPlacementUtils.PaperMmToModelFeet(planView, 4.0);
        if (existingTag != null)
        {
            BoundingBoxXYZ tb = null;
            try
            {
                tb = existingTag.get_BoundingBox(planView);
            }
            catch
            {
            }

            if (tb != null)
            {
                XYZ span = tb.Max - tb.Min;
                XYZ footprint = new XYZ(Math.Abs(span.X), Math.Abs(span.Y), 0);
                double footprintAlong = Math.Abs(footprint.X * Math.Abs(outwardNormal.X)
                    + footprint.Y * Math.Abs(outwardNormal.Y));
                // The tag's reach is the larger of half its box extent along the normal and a
                // quarter of its footprint along the normal.
                double extentAlongHalf = Math.Abs(span.X * outwardNormal.X + span.Y * outwardNormal.Y) * 0.5;
                double tagHalfForClear = Math.Max(extentAlongHalf, footprintAlong * ElevationViewBackDepthMarginFt);

                double candidateRequired = tagHalfForClear;
                if (candidateRequired > requiredPastWallFt)
                {
                    requiredPastWallFt = candidateRequired;
                }
            }
        }

        // Example: a 300 mm wall gives 150 mm; if the clearance past the wall works out to 120 mm,
        // the 270 mm total exceeds 230 and rounds up to 275 mm; a 400 mm total would be capped at
        // 350.
        double requiredFeet = wallHalfFt + requiredPastWallFt;
        double requiredMm = requiredFeet * MmPerFoot;
        if (requiredMm <= WindowTagOffsetMm)
        {
            return WindowTagOffsetMm;
        }

        double stepped = Math.Ceiling(requiredMm / WindowTagClearStepMm) * WindowTagClearStepMm;
        if (stepped < WindowTagOffsetMm)
        {
            stepped = WindowTagOffsetMm;
        }

        if (stepped > WindowTagMaximumOffsetMm)
        {
            stepped = WindowTagMaximumOffsetMm;
        }

        return stepped;
    }

    /// <summary>
    /// Gives the window's projection onto the host wall's location curve and a plan normal to the
    /// wall. For a curved wall the window facing stands in for the normal; without a host wall the
    /// location point or bounding-box centre and the facing are used.
    /// </summary>
    private static bool TryGetWindowWallCentreAndNormal(
        FamilyInstance window,
        out XYZ wallCentrePointAtWindow,
        out XYZ wallNormal)
    {
        wallCentrePointAtWindow = null;
        wallNormal = null;

        if (window == null)
        {
            return false;
        }

        LocationPoint windowLoc = window.Location as LocationPoint;
        XYZ windowPoint = windowLoc != null ? windowLoc.Point : null;
        Wall hostWall = window.Host as Wall;
        LocationCurve wallLocation = hostWall != null ? hostWall.Location as LocationCurve : null;

        if (hostWall != null && wallLocation != null && wallLocation.Curve != null && windowPoint != null)
        {
            // Keep the tag on a strict wall-perpendicular line through this opening's
            // projection on the wall centre-line — never the raw window anchor.
            try
            {
                // If projection fails, the raw window point is used instead.
                IntersectionResult res = wallLocation.Curve.Project(windowPoint);
                if (res != null && res.XYZPoint != null)
                {
                    wallCentrePointAtWindow = res.XYZPoint;
                }
            }
            catch
            {
            }

            if (wallCentrePointAtWindow == null)
            {
                wallCentrePointAtWindow = windowPoint;
            }

            Line wallLine = wallLocation.Curve as Line;
            if (wallLine != null)
            {
                XYZ wallDirection = FlattenNormalize(wallLine.GetEndPoint(1) - wallLine.GetEndPoint(0));
                if (wallDirection != null)
                {
                    // Plan-flat normal perpendicular to the wall run line.
                    wallNormal = FlattenNormalize(XYZ.BasisZ.CrossProduct(wallDirection));
                }
            }

            if (wallNormal == null)
            {
                wallNormal = FlattenNormalize(window.FacingOrientation);
            }

            return wallCentrePointAtWindow != null && wallNormal != null;
        }

        // Fallback: window without host wall — use bounding box centre.
        if (windowPoint == null)
        {
            BoundingBoxXYZ bb = null;
            try
            {
                bb = window.get_BoundingBox(null);
            }
            catch
            {
            }

            if (bb != null)
            {
                windowPoint = (bb.Min + bb.Max) * 0.5;
            }
        }

        wallCentrePointAtWindow = windowPoint;
        wallNormal = FlattenNormalize(window.FacingOrientation);
        return wallCentrePointAtWindow != null && wallNormal != null;
    }

    /// <summary>
    /// Scores a 16 × 8 paper mm box centred on the candidate against the obstacles, excluding the
    /// window, its wall and the tag itself; the caller treats a higher score as worse.
    /// </summary>
    private static double ScoreWindowCandidate(
        ViewPlan view,
        XYZ point,
        List<AnnotationObstacle> obstacles,
        ElementId hostId,
        ElementId hostWallId,
        ElementId selfId)
    {
        if (view == null || point == null)
        {
            return double.MaxValue;
        }

        double halfW = AnnotationPlacementUtils.PaperMmToModelFeet(view, 8.0);
        double halfH = AnnotationPlacementUtils.PaperMmToModelFeet(view, 4.0);
        double u = AnnotationPlacementUtils.GetViewU(view, point);
        double v = AnnotationPlacementUtils.GetViewV(view, point);

        return AnnotationPlacementUtils.ScoreOverlap(
            view,
            u - halfW,
            u + halfW,
            v - halfH,
            v + halfH,
            obstacles,
            hostId,
            hostWallId,
            selfId,
            true);
    }

    /// <summary>
    /// Bounding-box clearance audit: while the tag's box still overlaps the host
    /// wall, push the tag outward along the wall normal in 25 mm steps, up to
    /// 350 mm, where it is left as the maximum-offset fallback.
    /// </summary>
    private static bool PushTagClearOfHostWall(
        Document doc,
        ViewPlan planView,
        FamilyInstance window,
        IndependentTag tag,
        XYZ outwardNormal,
        double startOffsetMm,
        out double appliedOffsetMm,
        out bool maxFallback)
    {
        appliedOffsetMm = startOffsetMm;
        maxFallback = false;

        if (doc == null || planView == null || window == null || tag == null || outwardNormal == null)
        {
            return false;
        }

        Wall w = window.Host as Wall;
        if (w == null)
        {
            return false;
        }

        XYZ center;
        XYZ wallTowardEdge;
        if (!TryGetWindowWallCentreAndNormal(window, out center, out wallTowardEdge))
        {
            return false;
        }

        center = AnnotationPlacementUtils.ProjectPointToViewPlane(planView, center);

        XYZ normalized = FlattenNormalize(outwardNormal);
        if (normalized == null)
        {
            return false;
        }

        // Example: starting at 230 mm and still overlapping, the tag moves to 255, 280, 305, 330
        // and then 350 (355 capped); if it still overlaps there, it is set at 350 mm and flagged
        // as fallback.
        double offsetMm = Math.Max(startOffsetMm, WindowTagOffsetMm);
        bool moved = false;

        while (offsetMm <= WindowTagMaximumOffsetMm + 0.01)
        {
            try
            {
                // Regeneration updates the tag's bounding box after each move, before the overlap
                // test.
                doc.Regenerate();
            }
            catch
            {
            }

            if (!TagBoundingBoxIntersectsHostWall(planView, tag, w))
            {
                appliedOffsetMm = offsetMm;
                // Returns false if the tag was never moved, so the caller keeps its planned
                // offset.
                return moved;
            }

            if (offsetMm >= WindowTagMaximumOffsetMm - 0.01)
            {
                appliedOffsetMm = WindowTagMaximumOffsetMm;
                maxFallback = true;

                // Nothing fit between 230 and 350 mm: place the tag at the 350 mm cap.
                XYZ hardPoint = center + normalized * (WindowTagMaximumOffsetMm / MmPerFoot);
                hardPoint = AnnotationPlacementUtils.ProjectPointToViewPlane(planView, hardPoint);

                XYZ curHead = GetTagCurrentHeadPoint(tag, planView);
                MoveWindowTagToPoint(doc, tag, hardPoint, curHead);
                TryDisableWindowTagLeader(tag);
                return true;
            }

            offsetMm += WindowTagClearStepMm;
            if (offsetMm > WindowTagMaximumOffsetMm)
            {
                offsetMm = WindowTagMaximumOffsetMm;
            }

            XYZ candidate = center + normalized * (offsetMm / MmPerFoot);
            candidate = AnnotationPlacementUtils.ProjectPointToViewPlane(planView, candidate);

            XYZ current = GetTagCurrentHeadPoint(tag, planView);
            MoveWindowTagToPoint(doc, tag, candidate, current);
            TryDisableWindowTagLeader(tag);

            moved = true;
            appliedOffsetMm = offsetMm;
        }

        // If the offset loop ran its full budget, mark fallback using the capped
        // distance (never exceed 350 mm along the wall axis).
        maxFallback = true;
        appliedOffsetMm = WindowTagMaximumOffsetMm;
        return true;
    }

    /// <summary>
    /// Compares the tag's and the wall's view boxes projected into the view plane; any missing box
    /// counts as no overlap, which ends the pushing.
    /// </summary>
    private static bool TagBoundingBoxIntersectsHostWall(
        ViewPlan planView,
        IndependentTag tag,
        Wall hostWall)
    {
        if (planView == null || tag == null || hostWall == null)
        {
            return false;
        }

        BoundingBoxXYZ tagBb = null;
        BoundingBoxXYZ wallBb = null;

        try
        {
            tagBb = tag.get_BoundingBox(planView);
        }
        catch
        {
        }

        try
        {
            wallBb = hostWall.get_BoundingBox(planView);
        }
        catch
        {
        }

        if (tagBb == null || wallBb == null)
        {
            return false;
        }

        double tagMinLeft, tagMinBottom, tagMaxRight, tagMaxTop;
        if (!AnnotationPlacementUtils.TryGetProjectedBox(
            planView,
            tagBb,
            out tagMinLeft,
            out tagMinBottom,
            out tagMaxRight,
            out tagMaxTop))
        {
            return false;
        }

        double wallMinLeft, wallMinBottom, wallMaxRight, wallMaxTop;
        if (!AnnotationPlacementUtils.TryGetProjectedBox(
            planView,
            wallBb,
            out wallMinLeft,
            out wallMinBottom,
            out wallMaxRight,
            out wallMaxTop))
        {
            return false;
        }

        return AnnotationPlacementUtils.BoxesOverlap(
            tagMinLeft,
            tagMinBottom,
            tagMaxRight,
            tagMaxTop,
            wallMinLeft,
            wallMinBottom,
            wallMaxRight,
            wallMaxTop);
    }

    /// <summary>
    /// Head position first, else the centre of the view bounding box, else of the model box; null
    /// if none is available.
    /// </summary>
    private static XYZ GetTagCurrentHeadPoint(IndependentTag tag, View view)
    {
        if (tag == null)
        {
            return null;
        }

        try
        {
            XYZ head = tag.TagHeadPosition;
            if (head != null)
            {
                return head;
            }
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
        {
            return null;
        }

        return (bb.Min + bb.Max) * 0.5;
    }

    /// <summary>
    /// Sets the head position directly; if that throws, moves the whole tag by the difference from
    /// its current head, treating a shift under 1e-9 ft as done.
    /// </summary>
    private static bool MoveWindowTagToPoint(Document doc, IndependentTag tag, XYZ point, XYZ currentHead)
    {
        if (doc == null || tag == null || point == null)
        {
            return false;
        }

        try
        {
            tag.TagHeadPosition = point;
            return true;
        }
        catch
        {
        }

        if (currentHead == null)
        {
            currentHead = GetTagCurrentHeadPoint(tag, null);
        }

        if (currentHead == null)
        {
            return false;
        }

        XYZ delta = point - currentHead;
        if (delta.GetLength() < 1e-9)
        {
            return true;
        }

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
    /// Leader removal is best effort, and errors are ignored.
    /// </summary>
    private static void TryDisableWindowTagLeader(IndependentTag tag)
    {
        if (tag == null)
        {
            return;
        }

        try
        {
            if (tag.HasLeader)
            {
                tag.HasLeader = false;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes the merged tagging counters; load diagnostics get their own block when present.
    /// </summary>
    private static void AppendWindowTaggingSummary(StringBuilder log, WindowTaggingSummary summary)
    {
        if (log == null || summary == null)
        {
            return;
        }

        log.AppendLine("WINDOW V2 AUTO-TAGGING");
        log.AppendLine("----------------------");
        log.AppendLine("requiredWindowTagFamily=" + summary.RequiredTagFamily);
        log.AppendLine("aiWindowTagAlreadyLoaded=" + (summary.TagAlreadyLoaded ? "Yes" : "No"));
        log.AppendLine("aiWindowTagLoadedFrom=" + summary.TagLoadedFrom);
        log.AppendLine("internalLoadedFamilyName=" + summary.InternalLoadedFamilyName);
        log.AppendLine("tagTextVerificationPassed=" + (summary.TagTextVerificationPassed ? "Yes" : "No"));
        log.AppendLine("tagVerificationMessage=" + summary.VerificationMessage);
        log.AppendLine("originalPlan=" + summary.OriginalPlanViewName);
        log.AppendLine("windowsVisibleInOriginalPlan=" + summary.VisibleWindowCount);
        log.AppendLine("existingWindowTagsConverted=" + summary.ExistingTagsConverted);
        log.AppendLine("duplicateWindowTagsRemoved=" + summary.DuplicateTagsRemoved);
        log.AppendLine("missingAiWindowTagsCreated=" + summary.TagsCreated);
        log.AppendLine("tagsPositionedAt230Mm=" + summary.TagsAtNominalOffset);
        log.AppendLine("tagsPushedBeyond230Mm=" + summary.TagsPushedBeyondNominal);
        log.AppendLine("maximumOffsetFallbacks=" + summary.MaximumOffsetFallbacks);
        log.AppendLine("existingCorrectlyPositionedRetained=" + summary.TagsRetained);
        log.AppendLine("failedTagPlacements=" + summary.FailedPlacements);
        log.AppendLine("finalAiWindowTagsInOriginalPlan=" + summary.FinalTagCount);
        log.AppendLine("taggingSkippedNoType=" + (summary.TaggingSkippedNoType ? "Yes" : "No"));
        log.AppendLine("taggingSkippedNotPlan=" + (summary.TaggingSkippedNotPlan ? "Yes" : "No"));
        if (!string.IsNullOrEmpty(summary.LoadDiagnostics))
        {
            log.AppendLine("TAG LOAD DIAGNOSTICS");
            log.AppendLine(summary.LoadDiagnostics);
        }
    }
}
