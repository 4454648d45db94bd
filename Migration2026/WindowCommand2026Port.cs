/*
 * Builds window documentation in a Revit document from one external command. Every window instance
 * is collected, each window type gets a Type Mark code, and one section view per coded type is
 * created or reused, then cropped to the window and isolated. The Type Mark writes and all view
 * work run inside one transaction group, which is assimilated as a whole or rolled back on any
 * exception. Output registration and plan tagging follow in their own transactions, so their
 * failures leave the legend views in place. A SHA-1 fingerprint of the grouped window data is kept
 * in extensible storage and compared on the next run to report whether window data changed. A text
 * log of counts, crop audits and timings is written to the temp folder at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using RevitAIPlugin.Shared;
using ExtensibleStorage = Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Migration2026.Shared;

namespace RevitAIPlugin.Migration2026
{
    /// <summary>
    /// Manual mode lets Execute open and commit its own transaction group and transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class WindowCommand2026Port : IExternalCommand
    {
        /// <summary>
        /// Names of the older drafted legend view; DeletePreviousLegendArtifacts deletes drafting
        /// views with exactly these names on every run, the legacy spelling included.
        /// </summary>
        private const string LegendViewName = "GALROLIA Window Legend V2";
        private const string LegendViewNameLegacy = "AI Window Legend V2";
        /// <summary>
        /// Names of the older legend sheet, deleted by exact name on every run in the same way as
        /// the drafted view.
        /// </summary>
        private const string LegendSheetName = "GALROLIA Window Legend V2 Sheet";
        private const string LegendSheetNameLegacy = "AI Window Legend V2 Sheet";
        /// <summary>
        /// Prefix that marks a legend section as created by this command; duplicate removal and the
        /// reuse check only delete views that are registry-owned or carry this prefix.
        /// </summary>
        private const string LegendViewPrefix = "AI_WINDOW_LEGEND_";
        /// <summary>
        /// Prefix of newly created legend sections, giving names such as "CD WINDOW - W3";
        /// GetUniqueLegendViewName appends _1, _2 and so on when a name is taken.
        /// </summary>
        private const string LegendViewProductionPrefix = "CD WINDOW - ";
        /// <summary>
        /// Revit stores lengths in feet, so every mm value here is divided or multiplied by this
        /// factor: 1200 mm / 304.8 = 3.937 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;
        /// <summary>
        /// Column widths and row heights in feet for the drafted legend table; ColMark + ColGraphic
        /// + ColInfo = 7.8, the table width DrawLegendTable uses.
        /// </summary>
        private const double ColMark = 1.4;
        private const double ColGraphic = 3.6;
        private const double ColInfo = 2.8;
        private const double TitleHeight = 1.0;
        private const double RowHeight = 2.6;
        /// <summary>
        /// Box in feet that the symbolic window outline is scaled to fit inside.
        /// </summary>
        private const double GraphicBoxWidth = 3.2;
        private const double GraphicBoxHeight = 1.9;
        /// <summary>
        /// Same value as FinalVerticalGeometryMarginFt and ElevationPlaneOffsetFt: 150 / 304.8.
        /// </summary>
        private const double CropMarginFt = 0.49212598425196846;
        /// <summary>
        /// Margins added around the nominal window size when a section is first created, before any
        /// geometry is measured; each Ft constant equals its Mm partner divided by 304.8, for
        /// example 600 mm → 1.9685 ft.
        /// </summary>
        private const double ProvisionalHorizontalSafetyMarginMm = 600.0;
        private const double ProvisionalHorizontalSafetyMarginFt = 1.9685039370078738;
        private const double ProvisionalVerticalSafetyMarginMm = 400.0;
        private const double ProvisionalVerticalSafetyMarginFt = 1.3123359580052494;
        /// <summary>
        /// Clearance added on each side of the measured window geometry when the crop is refined:
        /// 200 mm sideways, 150 mm vertically.
        /// </summary>
        private const double FinalHorizontalGeometryMarginMm = 200.0;
        private const double FinalHorizontalGeometryMarginFt = 0.6561679790026247;
        private const double FinalVerticalGeometryMarginMm = 150.0;
        private const double FinalVerticalGeometryMarginFt = 0.49212598425196846;
        /// <summary>
        /// Padding used when no geometry box could be measured. The refined crop is then the
        /// nominal window size plus this padding on each side, centred on the provisional crop.
        /// </summary>
        private const double HorizontalFallbackMarginMm = 300.0;
        private const double HorizontalFallbackMarginFt = 0.9842519685039369;
        private const double VerticalFallbackMarginMm = 250.0;
        private const double VerticalFallbackMarginFt = 0.8202099737532809;
        /// <summary>
        /// Minimum paper gap on every side of the measured geometry. At 1:100 it needs 3 × 100 =
        /// 300 mm of model space, more than the 200 mm horizontal margin.
        /// </summary>
        private const double MinClearancePaperMm = 3.0;
        /// <summary>
        /// Distance the section plane is moved outward past the host wall's half width.
        /// </summary>
        private const double ElevationPlaneOffsetFt = 0.49212598425196846;
        /// <summary>
        /// Crop depth on the negative local-Z side of the section plane. The positive side spans
        /// the host wall width plus ElevationViewBackDepthMarginFt.
        /// </summary>
        private const double ElevationViewFrontDepthFt = 0.08;
        private const double ElevationViewBackDepthMarginFt = 0.25;
        /// <summary>
        /// Tag offsets from the wall centreline in plan: tags start at 230 mm, step outward by 25
        /// mm while they overlap the host wall, and stop at 350 mm.
        /// </summary>
        private const double WindowTagOffsetMm = 230.0;
        private const double WindowTagMaximumOffsetMm = 350.0;
        private const double WindowTagClearStepMm = 25.0;
        /// <summary>
        /// Schema and field names for the fingerprint entity stored on a DataStorage element.
        /// </summary>
        private const string WindowV2FingerprintSchemaName = "RevitAI_WindowV2PresentationFingerprint";
        private const string WindowV2FingerprintFieldName = "Fingerprint";
        /// <summary>
        /// Code mode remembered in a static for the Revit session: 1 = Standardize, 2 = Preserve.
        /// It becomes the dialog's default choice on the next run.
        /// </summary>
        private static int s_sessionWindowCodeMode = 1;
        /// <summary>
        /// Fixed schema GUID that Schema.Lookup finds the fingerprint schema by; a different GUID
        /// would not see fingerprints stored under this one, so the next run would report changed
        /// data.
        /// </summary>
        private static readonly Guid WindowV2FingerprintSchemaGuid =
            new Guid("A1B2C3D4-E5F6-4789-A012-3456789ABCDE");
        /// <summary>
        /// Recognises Type Marks that are only a size, such as "1200x1500", "1.2 X 1.5 m" or
        /// "900×2100mm". Such marks are never preserved as codes and are counted as size-like
        /// replacements.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SizeLikeTypeMarkRegex =
            new System.Text.RegularExpressions.Regex(
                @"^\s*\d+(\.\d+)?\s*[xX×]\s*\d+(\.\d+)?(\s*(mm|MM|m|M))?\s*$",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// One legend entry per window type, keyed by symbol id in BuildWindowGroupsBySymbol. It is
        /// carried through view creation, crop refinement, isolation, fingerprinting and tagging.
        /// </summary>
        private class WindowLegendGroup
        {
            /// <summary>
            /// Type Mark read back from the symbol after ApplyWindowTypeMarks wrote it, with
            /// surrounding brackets removed. Groups with a blank mark are left out of the ordered
            /// list and get no view or tag.
            /// </summary>
            public string DisplayMark
            {
                get;
                set;
            }

            /// <summary>
            /// Name for the group's legend section; replaced by the existing view's name when a
            /// view is reused.
            /// </summary>
            public string ViewName
            {
                get;
                set;
            }

            public int WidthMm
            {
                get;
                set;
            }

            public int HeightMm
            {
                get;
                set;
            }

            public int Quantity
            {
                get;
                set;
            }

            public string FamilyName
            {
                get;
                set;
            }

            public string TypeName
            {
                get;
                set;
            }

            /// <summary>
            /// True when the group has no real section view, either because its mark was blank at
            /// grouping or because section creation failed. Such groups are skipped by crop,
            /// isolation and sheet items, and the drafted table draws a symbolic outline for them.
            /// </summary>
            public bool UsedSymbolicFallback
            {
                get;
                set;
            }

            public string FallbackReason
            {
                get;
                set;
            }

            public ElementId SymbolElementId
            {
                get;
                set;
            }

            /// <summary>
            /// First instance met for this type; its geometry is what the section frames, crops to
            /// and isolates.
            /// </summary>
            public ElementId RepresentativeInstanceId
            {
                get;
                set;
            }

            /// <summary>
            /// Every instance of the type; tagging uses these ids to limit which plan windows get
            /// tags.
            /// </summary>
            public List<ElementId> InstanceIds
            {
                get;
                set;
            }

            public bool SymbolFailed
            {
                get;
                set;
            }

            /// <summary>
            /// Section view created or reused for the group; it stays InvalidElementId when no view
            /// could be made.
            /// </summary>
            public ElementId SourceViewId
            {
                get;
                set;
            } = ElementId.InvalidElementId;
        }

        /// <summary>
        /// Per-type working record for code assignment. It is separate from WindowLegendGroup
        /// because the groups are rebuilt from the marks after they are written.
        /// </summary>
        private class WindowLegendCandidate
        {
            public ElementId SymbolId { get; set; }
            public string FamilyName { get; set; }
            public string TypeName { get; set; }
            public int WidthMm { get; set; }
            public int HeightMm { get; set; }
            public int Quantity { get; set; }
            public string OriginalTypeMark { get; set; }
            public string DisplayMark { get; set; }
            public string CodeSource { get; set; }
            /// <summary>
            /// In Preserve mode this is true for every candidate that must receive a generated
            /// code, whether its mark was invalid or repeated a code that an earlier type already
            /// holds.
            /// </summary>
            public bool IsDuplicate { get; set; }
            public bool IsSizeLikeReplacement { get; set; }
            /// <summary>
            /// Marks a candidate whose valid code was already taken by an earlier type; it is
            /// counted as a duplication correction once a new code is generated.
            /// </summary>
            public bool IsInvalidCodePreferred { get; set; }
        }

        /// <summary>
        /// Counters and status text for the code-assignment step, written to the log.
        /// </summary>
        private class WindowCodeAssignmentResult
        {
            public string Mode { get; set; } = "Standardize";
            public int WindowTypesProcessed { get; set; }
            public int CodesGenerated { get; set; }
            public int ExistingCodesPreserved { get; set; }
            public int SizeLikeTypeMarksReplaced { get; set; }
            public int BracketedTypeMarksNormalized { get; set; }
            public int WindowCodesCorrectedForDuplication { get; set; }
            public int TypeMarksWriteFailed { get; set; }
            /// <summary>
            /// These defaults assume changed data; Execute overwrites both once the fingerprints
            /// are compared.
            /// </summary>
            public bool WindowPresentationDataChanged { get; set; } = true;
            public string WindowPresentationStatus { get; set; } = "Updated because window data changed";
            public List<string> WriteFailures { get; set; } = new List<string>();
        }

        /// <summary>
        /// Tag statistics for one plan; MergeWindowTaggingSummary sums the per-plan summaries into
        /// the run total.
        /// </summary>
        private class WindowTaggingSummary
        {
            /// <summary>
            /// Family the tagging step resolves or loads, and requires, before placing any tag.
            /// </summary>
            public const string RequiredWindowTagFamilyName = "GalroLia_WindowTag_TypeMark";
            public string OriginalPlanName { get; set; } = "";
            public int WindowsVisibleInPlan { get; set; }
            public int WindowsProcessed { get; set; }
            public int ExistingTagsFound { get; set; }
            public bool AiWindowTagAlreadyLoaded { get; set; }
            public bool TagTextVerificationPassed { get; set; }
            public int WindowsWithMultipleTags { get; set; }
            public int ExistingTagsConverted { get; set; }
            public int DuplicateTagsRemoved { get; set; }
            public int ExistingTagTypesChanged { get; set; }
            public int TagsCreated { get; set; }
            public int TagsPositionedAt230 { get; set; }
            public int TagsPushedBeyond230 { get; set; }
            public int TagsPushedToMaxOffset { get; set; }
            public int ExistingCorrectlyPositionedRetained { get; set; }
            public int TaggingFailures { get; set; }
            public int FinalAiWindowTagCount { get; set; }
            public bool TaggingSkippedNoType { get; set; }
            public bool TaggingSkippedNotPlan { get; set; }
            public string RequiredTagFamilyName { get; set; } = RequiredWindowTagFamilyName;
            public string AiTagLoadedFrom { get; set; } = "";
            public string InternalLoadedFamilyName { get; set; } = "";
            public string TagVerificationMessage { get; set; } = "";
            public string ProbeExpectedText { get; set; } = "";
            public string ProbeDisplayedText { get; set; } = "";
            public string TagLoadDiagnostics { get; set; } = "";
        }

        /// <summary>
        /// Returns Succeeded with a notice when there are no windows or no coded types, and
        /// Cancelled when the code-mode dialog is dismissed. It returns Failed, with message set,
        /// when an exception escapes the legend stages. Errors in tagging and output registration
        /// are caught and do not change the result.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData); Document doc = uidoc.Document;
            View activeView = doc.ActiveView;
            ElementId activeViewIdBefore = activeView?.Id ?? ElementId.InvalidElementId;
            View legendView = activeView;

            // The log is kept in memory and written once, either at the end or in the catch block.
            StringBuilder sb = new StringBuilder(); WindowPresentationRunResult run = new WindowPresentationRunResult(); run.LogPath = CreateWindowLogPath(); var pipelineStopwatch = Stopwatch.StartNew();
            // Tagging is flagged as skipped here only when there is no active view at all; the
            // tagging block sets the flag again when no eligible plan is found.
            string originalPlanName = activeView?.Name ?? "(none)"; bool taggingSkippedNotPlan = activeViewIdBefore == ElementId.InvalidElementId;
            var codeSummary = new WindowCodeAssignmentResult(); var summary = new WindowTaggingSummary { OriginalPlanName = originalPlanName, TaggingSkippedNotPlan = taggingSkippedNotPlan };
            try
            {
                // Records one element-collector pass. Every window instance in the document is
                // collected, not only those in the active view.
                run.WindowCollectionCount = 1; var allWindows = CollectWindows(doc, legendView); run.WindowInstanceCount = allWindows.Count;
                if (allWindows.Count == 0) { RevitAIPlugin.Migration2026.Shared.GalroLiaUi.ShowInfo("WINDOWS 2026 TEST", "No windows found in project."); return Result.Succeeded; }

                // The prompt comes before any transaction starts, so a cancel leaves the document
                // untouched.
                if (!TryPromptWindowCodeMode(out int codeMode))
                    return Result.Cancelled;

                // Remembered so the next run in this session defaults to the same choice.
                s_sessionWindowCodeMode = codeMode;
                codeSummary.Mode = codeMode == 2 ? "Preserve" : "Standardize";

                // Read before anything is written, so the value is the one stored by the previous
                // run.
                string expectedFingerprint = ReadWindowV2Fingerprint(doc);

                // Declared outside the group so that the registration and tagging stages after it
                // can read the groups.
                Dictionary<string, WindowLegendGroup> windowGroups = null;
                List<WindowLegendGroup> orderedGroups = null;
                string actualFingerprint = "";
                bool windowPresentationChanged = true;

                // Every stage up to Assimilate belongs to this group. An exception rolls all of
                // them back together, and a successful run becomes one undo step.
                using (var tg = new TransactionGroup(doc, "GALROLIA Window Legend and Presentation"))
                {
                    tg.Start();
                    try
                    {
                        using (Transaction t = new Transaction(doc, "Assign Window V2 Type Marks"))
                        {
                            t.Start();
                            // Marks are written before grouping so that the groups read the new
                            // Type Mark values from the symbols.
                            ApplyWindowTypeMarks(doc, allWindows, codeMode, codeSummary);
                            windowGroups = BuildWindowGroupsBySymbol(allWindows, doc);
                            t.Commit();
                        }

                        // No group means no window type had a readable positive width and height.
                        // Rolling back the group also undoes any Type Mark writes.
                        if (windowGroups == null || windowGroups.Count == 0)
                        {
                            tg.RollBack();
                            RevitAIPlugin.Migration2026.Shared.GalroLiaUi.ShowInfo("WINDOWS 2026 TEST", "No window types with writable Type Marks were available.");
                            return Result.Succeeded;
                        }

                        run.WindowGroupCount = windowGroups.Count;
                        // Blank-marked types drop out here. Groups are ordered by numeric W-code
                        // first, so W2 comes before W10, and non-W codes (key int.MaxValue)
                        // follow. Ties are broken by size, names and symbol id, which keeps the
                        // order the same between runs.
                        orderedGroups = windowGroups.Values
                            .Where(x => !string.IsNullOrWhiteSpace(x.DisplayMark))
                            .OrderBy(x => ParseWindowCodeSortKey(x.DisplayMark))
                            .ThenBy(x => x.WidthMm)
                            .ThenBy(x => x.HeightMm)
                            .ThenBy(x => x.FamilyName, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(x => x.TypeName, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(x => x.SymbolElementId.Value)
                            .ToList();

                        // The fingerprint covers only coded groups. An empty stored value, as on a
                        // first run, always counts as changed.
                        actualFingerprint = BuildWindowV2Fingerprint(orderedGroups);
                        windowPresentationChanged = string.IsNullOrEmpty(expectedFingerprint)
                            || !string.Equals(
                                expectedFingerprint,
                                actualFingerprint,
                                StringComparison.Ordinal);
                        codeSummary.WindowPresentationDataChanged = windowPresentationChanged;
                        codeSummary.WindowPresentationStatus = windowPresentationChanged
                            ? "Updated because window data changed"
                            : "Rebuilt with no window-data changes";

                        int windowLegendViewsExisting = 0;
                        int windowLegendViewsCreated = 0;
                        int windowLegendViewsReused = 0;
                        int duplicateWindowLegendViewsRemoved = 0;

                        // Old artifacts and duplicate views are removed before the creation loop,
                        // so FindExistingWindowLegendView only sees the views that survive.
                        using (Transaction tViews = new Transaction(doc, "Delete previous AI window presentation sheets"))
                        {
                            tViews.Start();
                            DeletePreviousLegendArtifacts(doc);
                            duplicateWindowLegendViewsRemoved =
                                RemoveDuplicateWindowLegendViews(doc, orderedGroups, sb);
                            windowLegendViewsExisting = CountWindowLegendViews(doc);
                            tViews.Commit();
                        }

                        // The first section ViewFamilyType in the document is used for every new
                        // legend view.
                        var sectionType = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewFamilyType))
                            .Cast<ViewFamilyType>()
                            .FirstOrDefault(v => v.ViewFamily == ViewFamily.Section);

                        // Throwing here rolls back the whole group, including the Type Mark
                        // writes.
                        if (sectionType == null)
                        {
                            throw new Exception("No section view type found in project.");
                        }

                        var sourceViewStopwatch = Stopwatch.StartNew();
                        using (Transaction createTx = new Transaction(doc, "Create or reuse AI window legend source views"))
                        {
                            createTx.Start();

                            // For each group, an existing legend view that still frames the window
                            // is reused. Otherwise a new section is created; when creation fails,
                            // the group is marked as a symbolic fallback and gets no view.
                            foreach (WindowLegendGroup group in orderedGroups)
                            {
                                // Name chosen through a lookup that tests existing view names; it
                                // can change again below if it collides.
                                string processedWindowLegendViewName =
                                    GalroLiaLegendViewNames.PreferExistingWindowLegendName(
                                        name => ViewNameExists(doc, name),
                                        group.DisplayMark);
                                group.ViewName = processedWindowLegendViewName;

                                ViewSection existingLegendView =
                                    FindExistingWindowLegendView(doc, group.DisplayMark);

                                // A view found by code is reused only if it still frames this
                                // group's representative window; a view left from the type that
                                // held the code before is replaced.
                                if (existingLegendView != null && !WindowLegendViewFramesWindow(existingLegendView,
                                        doc.GetElement(group.RepresentativeInstanceId) as FamilyInstance))
                                {
                                    // Only views this command owns are deleted. A user's view with
                                    // a matching code is left in place but is no longer reused.
                                    if (GalroLiaOutputRegistry.IsGalroLiaOwned(existingLegendView)
                                        || (existingLegendView.Name != null && existingLegendView.Name.StartsWith(LegendViewPrefix, StringComparison.OrdinalIgnoreCase)))
                                        SafeDeleteGalroLiaWindowLegendView(doc, existingLegendView, sb);
                                    existingLegendView = null;
                                }

                                // Reused views keep their name and crop; crop refinement and
                                // isolation below still run on them.
                                if (existingLegendView != null)
                                {
                                    group.SourceViewId = existingLegendView.Id;
                                    group.ViewName = existingLegendView.Name;
                                    group.UsedSymbolicFallback = false;
                                    run.RealSourceViewCount++;
                                    windowLegendViewsReused++;
                                    continue;
                                }

                                // The preferred name is already taken, for example by a user view
                                // that was not reused, so a suffixed CD WINDOW name is generated.
                                if (ViewNameExists(doc, group.ViewName))
                                {
                                    group.ViewName = GetUniqueLegendViewName(doc, group.DisplayMark);
                                }

                                FamilyInstance representativeWindow =
                                    doc.GetElement(group.RepresentativeInstanceId) as FamilyInstance;

                                // Creation needs the representative instance; a deleted or
                                // non-family element sends the group to the fallback branch.
                                if (representativeWindow != null &&
                                    TryCreateWindowLegendSection(doc, sectionType.Id, representativeWindow, group, out ViewSection window))
                                {
                                    group.SourceViewId = window.Id;
                                    group.UsedSymbolicFallback = false;
                                    run.RealSourceViewCount++;
                                    windowLegendViewsCreated++;
                                }
                                else
                                {
                                    group.UsedSymbolicFallback = true;
                                    run.UnsupportedGroupCount++;
                                }
                            }

                            createTx.Commit();
                        }
                        sourceViewStopwatch.Stop();
                        run.SourceViewCreationDurationMs = sourceViewStopwatch.ElapsedMilliseconds;

                        sb.AppendLine(); sb.AppendLine("WINDOW PROJECT INVENTORY"); sb.AppendLine("------------------------");
                        sb.AppendLine("projectWindowInstances=" + allWindows.Count);
                        sb.AppendLine("distinctWindowTypes=" + orderedGroups.Count);
                        sb.AppendLine("legendViewsExisting=" + windowLegendViewsExisting);
                        sb.AppendLine("legendViewsCreated=" + windowLegendViewsCreated);
                        sb.AppendLine("legendViewsReused=" + windowLegendViewsReused);
                        sb.AppendLine("duplicateLegendViewsRemoved=" + duplicateWindowLegendViewsRemoved);
                        // Prints yes only when every coded group ended up with a real source view.
                        sb.AppendLine("firstRunComplete=" + (run.RealSourceViewCount >= orderedGroups.Count ? "yes" : "no"));
                        sb.AppendLine("WindowSecondRunRequired=no");

                        // Regenerating here brings the new sections' crop boxes and element
                        // bounding boxes up to date before the refinement reads them.
                        using (Transaction tRegenerate = new Transaction(doc, "Regenerate window legend source views"))
                        {
                            tRegenerate.Start();
                            doc.Regenerate();
                            run.ExplicitRegenerateCount++;
                            tRegenerate.Commit();
                        }

                        var cropStopwatch = Stopwatch.StartNew();
                        using (Transaction refine = new Transaction(doc, "Refine AI window legend crops"))
                        {
                            refine.Start();

                            // Only groups with a real section are refined. The audit is appended
                            // even when refinement returns false, so the failure reason reaches
                            // the log.
                            foreach (WindowLegendGroup group in orderedGroups)
                            {
                                if (group.UsedSymbolicFallback || group.SourceViewId == null || group.SourceViewId == ElementId.InvalidElementId)
                                    continue;

                                ViewSection sectionView = doc.GetElement(group.SourceViewId) as ViewSection;
                                FamilyInstance representativeWindow = doc.GetElement(group.RepresentativeInstanceId) as FamilyInstance;
                                if (sectionView == null || representativeWindow == null)
                                    continue;

                                // Keep-ids are the window plus its nested sub-components; their
                                // boxes define the extent of the visible geometry.
                                var geometryKeepIds = new HashSet<ElementId>();
                                CollectWindowGeometryKeepIds(representativeWindow, geometryKeepIds);

                                if (TryRefineWindowLegendCrop(doc, sectionView, representativeWindow, group, geometryKeepIds, out WindowCropRefinementResult cropResult))
                                    run.CropRefinedViewCount++;

                                AppendWindowCropAudit(sb, cropResult);
                            }

                            refine.Commit();
                        }

                        using (Transaction tRegenerateCrop = new Transaction(doc, "Regenerate refined window legend crops"))
                        {
                            tRegenerateCrop.Start();
                            doc.Regenerate();
                            run.ExplicitRegenerateCount++;
                            tRegenerateCrop.Commit();
                        }
                        cropStopwatch.Stop();
                        run.CropRefinementDurationMs = cropStopwatch.ElapsedMilliseconds;
                        // Reports the single regenerate that follows the refine transaction.
                        run.CropRefinementRegenerateCount = 1;

                        // The shared isolation helper runs once per source view. A view counts as
                        // isolated when the helper reports success or reports the representative
                        // window as visible, and the hidden-element counts are summed.
                        var isolationStopwatch = Stopwatch.StartNew();
                        using (Transaction isolation = new Transaction(doc, "Isolate AI window legend source views"))
                        {
                            isolation.Start();

                            foreach (WindowLegendGroup group in orderedGroups)
                            {
                                if (group.UsedSymbolicFallback || group.SourceViewId == null || group.SourceViewId == ElementId.InvalidElementId)
                                    continue;

                                ViewSection sectionView = doc.GetElement(group.SourceViewId) as ViewSection;
                                FamilyInstance representativeWindow = doc.GetElement(group.RepresentativeInstanceId) as FamilyInstance;
                                if (sectionView == null || representativeWindow == null)
                                    continue;

                                run.IsolationElementCollectorCount++;
                                RevitAIPlugin.Migration2026.WindowLegendIsolationHelper.IsolateRepresentativeWindow(doc, sectionView, representativeWindow, out WindowIsolationResult isolationResult);
                                isolationResult.WindowCode = group.DisplayMark;

                                run.TotalElementsHidden += isolationResult.ElementHiddenCount;
                                if (isolationResult.IsolationPassed || isolationResult.RepresentativeWindowVisible)
                                    run.IsolatedSourceViewCount++;

                                RevitAIPlugin.Migration2026.WindowLegendIsolationHelper.Append(sb, isolationResult);
                            }

                            isolation.Commit();
                        }

                        isolationStopwatch.Stop();
                        run.IsolationDurationMs = isolationStopwatch.ElapsedMilliseconds;

                        // Only groups with a real source view become placeable items. Scale is
                        // read from the section, with 0 when the view cannot be found.
                        var sheetItems = new List<WindowPresentationItem>();
                        foreach (var group in orderedGroups)
                        {
                            if (group.UsedSymbolicFallback || group.SourceViewId == ElementId.InvalidElementId)
                                continue;

                            sheetItems.Add(new WindowPresentationItem
                            {
                                Code = group.DisplayMark, SourceViewId = group.SourceViewId, SourceViewName = group.ViewName,
                                RepresentativeWindowId = group.RepresentativeInstanceId, Quantity = group.Quantity,
                                FamilyName = group.FamilyName, TypeName = group.TypeName, WidthMm = group.WidthMm,
                                HeightMm = group.HeightMm, UsedSymbolicFallback = false,
                                OriginalScale = (doc.GetElement(group.SourceViewId) as ViewSection)?.Scale ?? 0,
                                SelectedScale = (doc.GetElement(group.SourceViewId) as ViewSection)?.Scale ?? 0
                            });
                        }

                        // Called once for each legend name prefix, so new CD WINDOW views and
                        // older AI_WINDOW_LEGEND views are both covered.
                        using (Transaction tSweep = new Transaction(doc, "Ensure Dimensions visible on window legend views"))
                        {
                            tSweep.Start();
                            GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(doc, LegendViewProductionPrefix, sb);
                            GalroLiaPresentationViewCategories.EnsureDimensionsVisibleByNamePrefix(doc, LegendViewPrefix, sb);
                            tSweep.Commit();
                        }

                        AppendWindowPresentationDataFromPlaceable(doc, sheetItems, sb);

                        sb.AppendLine(); sb.AppendLine("sheetCreationSkipped=centralizedToSheetAI"); sb.AppendLine("placeableLegendViews=" + sheetItems.Count);

                        // Sheet layout is not done in this command. An empty sheet run is merged,
                        // so the sheet and placed-view counts in the summary read 0.
                        var sheetRun = new WindowPresentationRunResult { SummaryPassed = true };
                        sheetRun.SheetCount = 0; sheetRun.PlacedViewCount = 0;
                        MergeSheetRun(run, sheetRun);

                        using (Transaction th = new Transaction(doc, "Hide window legend markers on plans and sections"))
                        {
                            th.Start();
                            // In silent one-click runs the marker cleanup is only noted in the
                            // log. Otherwise the ids of all real source views go to the shared
                            // helper, which reports how many markers it hid.
                            if (!GalroLiaOneClickContext.SilentExecution)
                            {
                                var sourceWindowViewIdsForSweep = new List<ElementId>();
                                if (orderedGroups != null)
                                {
                                    for (int g = 0; g < orderedGroups.Count; g++)
                                    {
                                        WindowLegendGroup group = orderedGroups[g];
                                        if (group == null) continue;
                                        if (group.SourceViewId == null) continue;
                                        if (group.SourceViewId == ElementId.InvalidElementId) continue;
                                        sourceWindowViewIdsForSweep.Add(group.SourceViewId);
                                    }
                                }
                                // The active plan is passed, or null when the active view is not a
                                // plan.
                                var sweepActiveView = doc.ActiveView as ViewPlan;
                                var sectionMarkerStopwatch = Stopwatch.StartNew();
                                int codesHiddenV2 = GalroLiaReferenceMarkerVisibility
                                    .HideInternalPresentationMarkersOnDocumentationViews(
                                        doc, sourceWindowViewIdsForSweep, sweepActiveView, sb);
                                sectionMarkerStopwatch.Stop();
                                if (sb != null)
                                {
                                    sb.AppendLine("WindowSourceMarkerCount=" + sourceWindowViewIdsForSweep.Count);
                                    sb.AppendLine("WindowMarkerCleanupMs=" +
                                        sectionMarkerStopwatch.ElapsedMilliseconds.ToString());
                                    sb.AppendLine("WindowMarkersHidden=" + codesHiddenV2);
                                }
                            }
                            else if (sb != null)
                            {
                                sb.AppendLine("WindowMarkerCleanupDeferred=OneClickCombinedPass");
                            }
                            th.Commit();
                        }

                        // Saved last inside the group, so a failed run keeps the previous
                        // fingerprint.
                        using (Transaction tFp = new Transaction(doc, "Store Window V2 presentation fingerprint"))
                        {
                            tFp.Start();
                            SaveWindowV2Fingerprint(doc, actualFingerprint);
                            tFp.Commit();
                        }

                        tg.Assimilate();
                    }
                    catch
                    {
                        // RollBack is only valid while the group is still started. The exception
                        // is rethrown to the outer catch, which logs it and returns Failed.
                        if (tg.GetStatus() == TransactionStatus.Started)
                        {
                            tg.RollBack();
                        }
                        throw;
                    }
                }

                // Registration runs after the group has been assimilated, in its own transaction.
                // Any exception is swallowed, and disposing the started transaction rolls it back.
                try
                {
                    using (Transaction tReg = new Transaction(doc, "GalroLia — Register Window Presentation Outputs"))
                    {
                        tReg.Start();

                        if (orderedGroups != null)
                        {
                            for (int r = 0; r < orderedGroups.Count; r++)
                            {
                                WindowLegendGroup group = orderedGroups[r];
                                if (group == null) continue;
                                if (group.SourceViewId == null) continue;
                                if (group.SourceViewId == ElementId.InvalidElementId) continue;
                                // Each real source view is registered under kind WindowLegend, the
                                // kind CollectGalroLiaWindowLegendViews looks up first on the next
                                // run.
                                GalroLiaOutputRegistry.TryRegister(
                                    doc, group.SourceViewId,
                                    "WindowLegend",
                                    "WindowLegendV2",
                                    out _);
                            }
                        }

                        // Capture legacy / refined sibling schedules by exact name.
                        GalroLiaOutputRegistry.TryRegisterByExactName(
                            doc, "GALROLIA Window Schedule",
                            "WindowSchedule",
                            "WindowLegendV2", out _);
                        GalroLiaOutputRegistry.TryRegisterByExactName(
                            doc, "AI Window Schedule",
                            "WindowSchedule",
                            "WindowLegendV2", out _);

                        tReg.Commit();
                    }
                }
                catch
                {
                    // Registration is defensive only — never fail the legend run for it.
                }

                // Plan tagging failures must not fail the legend run.
                try
                {
                    using (Transaction tTag = new Transaction(doc, "Window V2 Auto Tagging"))
                    {
                        tTag.Start();

                        // Plans come from the shared helper. The active plan is used only when the
                        // helper returns none and the active view is a supported plan.
                        List<ViewPlan> taggingPlans = GalroLiaReferenceMarkerVisibility.GetEligibleDocumentedPlans(doc);
                        if (taggingPlans.Count == 0 && activeView is ViewPlan && AnnotationPlacementUtils.IsSupportedPlanView(activeView))
                        {
                            taggingPlans.Add(activeView as ViewPlan);
                        }

                        // Tagging is all-or-nothing across plans: if one plan returns false, the
                        // whole tagging transaction is rolled back.
                        bool taggingSucceeded = true;
                        if (taggingPlans.Count == 0)
                        {
                            summary.TaggingSkippedNotPlan = true;
                            sb.AppendLine("TAGGING skipped: no eligible documented floor plans.");
                        }
                        else
                        {
                            sb.AppendLine();
                            sb.AppendLine("WINDOW PLAN TAGGING");
                            sb.AppendLine("-------------------");
                            for (int p = 0; p < taggingPlans.Count; p++)
                            {
                                ViewPlan taggingPlan = taggingPlans[p];
                                if (taggingPlan == null || !AnnotationPlacementUtils.IsSupportedPlanView(taggingPlan))
                                    continue;

                                var planSummary = new WindowTaggingSummary { OriginalPlanName = taggingPlan.Name ?? "" };
                                // The full group dictionary is passed, not the ordered list;
                                // groups with blank marks are skipped inside.
                                bool planTagged = TagWindowsInOriginalPlan(doc, taggingPlan, windowGroups, planSummary);
                                MergeWindowTaggingSummary(summary, planSummary);
                                sb.AppendLine("Plan=" + planSummary.OriginalPlanName);
                                sb.AppendLine("visibleWindows=" + planSummary.WindowsVisibleInPlan);
                                sb.AppendLine("tagsCreated=" + planSummary.TagsCreated);
                                sb.AppendLine("tagsReused=" + planSummary.ExistingCorrectlyPositionedRetained);
                                sb.AppendLine("duplicatesPrevented=" + planSummary.DuplicateTagsRemoved);
                                if (!planTagged)
                                    taggingSucceeded = false;
                            }
                        }

                        if (taggingSucceeded)
                        {
                            tTag.Commit();
                        }
                        else
                        {
                            // Only the tagging changes are undone; the legend views assimilated
                            // above stay.
                            tTag.RollBack();
                            sb.AppendLine("TAGGING rolled back (presentation preserved).");
                            if (!string.IsNullOrEmpty(summary.TagLoadDiagnostics))
                                sb.AppendLine(summary.TagLoadDiagnostics);
                        }
                    }
                }
                catch (Exception winTagEx)
                {
                    // An exception in tagging is logged and counted, and the command still returns
                    // Succeeded.
                    sb.AppendLine("TAGGING ERROR (presentation preserved)=" + winTagEx);
                    summary.TaggingFailures++;
                }

                // Timings, the code summary and the tagging summary are appended after all stages,
                // so the log ends with the totals.
                pipelineStopwatch.Stop(); run.TotalDurationMs = pipelineStopwatch.ElapsedMilliseconds;
                AppendWindowPerformance(sb, run);
                AppendWindowCodeAssignment(sb, codeSummary);
                AppendWindowTaggingSummary(sb, summary);
                WriteWindowLog(run.LogPath, sb);
                string resultText = "Window Legend V2 completed.\n" +
                    "- Real window views created: " + run.RealSourceViewCount + "\n- Crop-refined views: " + run.CropRefinedViewCount + "\n- Isolated source views: " + run.IsolatedSourceViewCount + "\n- Presentation sheets: " + run.SheetCount + "\n- Placed views: " + run.PlacedViewCount + "\n- Unsupported groups: " + run.UnsupportedGroupCount + "\n- Duration ms: " + run.TotalDurationMs + "\n- Log: " + run.LogPath +
                    "\n\nWindow presentation status: " + codeSummary.WindowPresentationStatus +
                    "\n\nWindow coding:\n- Window code mode: " + codeSummary.Mode +
                    "\n- Window types processed: " + codeSummary.WindowTypesProcessed +
                    "\n- Codes generated: " + codeSummary.CodesGenerated +
                    "\n- Existing codes preserved: " + codeSummary.ExistingCodesPreserved +
                    "\n- Type Marks that could not be written: " + codeSummary.TypeMarksWriteFailed +
                    "\n- Window presentation data changed: " + (codeSummary.WindowPresentationDataChanged ? "Yes" : "No") +
                    "\n\nWindow auto-tagging:\n- Required window tag family: " + summary.RequiredTagFamilyName +
                    "\n- AI Window Tag already loaded: " + (summary.AiWindowTagAlreadyLoaded ? "Yes" : "No") +
                    "\n- AI Window Tag loaded from: " + summary.AiTagLoadedFrom +
                    "\n- Tag-text verification passed: " + (summary.TagTextVerificationPassed ? "Yes" : "No") +
                    "\n- Windows visible in original plan: " + summary.WindowsVisibleInPlan +
                    "\n- Existing Window Tags converted: " + summary.ExistingTagsConverted +
                    "\n- Duplicate Window Tags removed: " + summary.DuplicateTagsRemoved +
                    "\n- Missing AI Window Tags created: " + summary.TagsCreated +
                    "\n- Tags positioned at 230 mm: " + summary.TagsPositionedAt230 +
                    "\n- Tags pushed beyond 230 mm to clear wall: " + summary.TagsPushedBeyond230 +
                    "\n- Maximum-offset fallbacks: " + summary.TagsPushedToMaxOffset +
                    "\n- Existing correctly positioned tags retained: " + summary.ExistingCorrectlyPositionedRetained +
                    "\n- Failed tag placements: " + summary.TaggingFailures +
                    "\n- Final AI Window Tags in original plan: " + summary.FinalAiWindowTagCount;
                if (!string.IsNullOrEmpty(summary.TagVerificationMessage))
                {
                    resultText += "\n- Verification note: " + summary.TagVerificationMessage;
                }

                RevitAIPlugin.Migration2026.Shared.GalroLiaUi.ShowTransient("Window documentation complete");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The failure reason set here makes AppendWindowPerformance print
                // performancePassed=no with this message.
                pipelineStopwatch.Stop(); run.TotalDurationMs = pipelineStopwatch.ElapsedMilliseconds; run.FailureReason = ex.Message; sb.AppendLine("FATAL=" + ex);
                AppendWindowPerformance(sb, run);
                WriteWindowLog(run.LogPath, sb);
                message = ex.Message;
                RevitAIPlugin.Migration2026.Shared.GalroLiaUi.ShowFailure("WINDOWS 2026 TEST", ex.Message); return Result.Failed;
            }
        }

        /// <summary>
        /// Copies the sheet-stage counts and timings onto the main run. Counts are overwritten,
        /// except ExplicitRegenerateCount, which is added to; items are appended, and a non-empty
        /// log path in the sheet run replaces the main one.
        /// </summary>
        private static void MergeSheetRun(WindowPresentationRunResult run, WindowPresentationRunResult sheetRun)
        {
            if (sheetRun == null) return;
            run.SheetCount = sheetRun.SheetCount; run.PlacedViewCount = sheetRun.PlacedViewCount; run.FailedCount = sheetRun.FailedCount; run.TextNoteCount = sheetRun.TextNoteCount; run.ExplicitRegenerateCount += sheetRun.ExplicitRegenerateCount;
            run.SheetStructureDurationMs = sheetRun.SheetStructureDurationMs; run.ViewportDurationMs = sheetRun.ViewportDurationMs; run.TextDurationMs = sheetRun.TextDurationMs;
            run.Scale25Count = sheetRun.Scale25Count; run.Scale50Count = sheetRun.Scale50Count; run.Scale75Count = sheetRun.Scale75Count; run.Scale100Count = sheetRun.Scale100Count;
            run.ColumnCountPerSheet = sheetRun.ColumnCountPerSheet; run.RowCountPerSheet = sheetRun.RowCountPerSheet; run.TitleBlockFamilyName = sheetRun.TitleBlockFamilyName; run.TitleBlockTypeName = sheetRun.TitleBlockTypeName; run.SummaryPassed = sheetRun.SummaryPassed;
            if (!string.IsNullOrEmpty(sheetRun.LogPath)) run.LogPath = sheetRun.LogPath;
            if (sheetRun.Items != null && sheetRun.Items.Count > 0) run.Items.AddRange(sheetRun.Items);
        }

        /// <summary>
        /// Appends the counters and durations block. performancePassed is yes only when at least
        /// one view was placed on at least one sheet and no failure reason is set; otherwise
        /// failureReason prints the reason, or IncompletePlacement.
        /// </summary>
        private static void AppendWindowPerformance(StringBuilder log, WindowPresentationRunResult run)
        {
            log.AppendLine("WINDOW PRESENTATION PERFORMANCE"); log.AppendLine("-------------------------------");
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
            bool passed = run.PlacedViewCount > 0 && run.SheetCount > 0 && string.IsNullOrEmpty(run.FailureReason); run.PerformancePassed = passed;
            log.AppendLine("performancePassed=" + (passed ? "yes" : "no")); log.AppendLine("failureReason=" + (passed ? string.Empty : (run.FailureReason ?? "IncompletePlacement"))); log.AppendLine();
        }

        /// <summary>
        /// Log path is &lt;temp&gt;\RevitAIPlugin\WindowPresentationSheets_&lt;local
        /// timestamp&gt;.txt, with the folder created if it is missing. Two runs within the same
        /// second get the same name.
        /// </summary>
        private static string CreateWindowLogPath() { string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RevitAIPlugin"); System.IO.Directory.CreateDirectory(folder); return System.IO.Path.Combine(folder, "WindowPresentationSheets_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"); }
        /// <summary>
        /// Write errors are ignored, so a log failure never affects the command result.
        /// </summary>
        private static void WriteWindowLog(string path, StringBuilder log) { try { System.IO.File.WriteAllText(path, log.ToString(), Encoding.UTF8); } catch { } }

        /// <summary>
        /// Returns every window-category instance in the document; the view argument does not
        /// narrow the collection.
        /// </summary>
        private static List<FamilyInstance> CollectWindows(Document doc, View activeView)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Windows)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Where(x => x != null)
                .ToList();
        }

        /// <summary>
        /// Gives 1 (Standardize) or 2 (Preserve) and returns false only when the dialog is
        /// cancelled. In silent one-click runs the shared door/window mode is used without a
        /// prompt, with any value other than 2 becoming 1.
        /// </summary>
        private static bool TryPromptWindowCodeMode(out int codeMode)
        {
            // A stored mode of 0 or less falls back to 1.
            codeMode = s_sessionWindowCodeMode <= 0 ? 1 : s_sessionWindowCodeMode;
            if (GalroLiaOneClickContext.SilentExecution)
            {
                codeMode = GalroLiaOneClickContext.DoorWindowCodeMode;
                if (codeMode != 2) codeMode = 1;
                return true;
            }

            int promptMode = codeMode;
            bool chosen = RevitAIPlugin.Shared.GalroLiaUi.RunUserChoiceThenResume(() =>
            {
                var dlg = new TaskDialog("WINDOWS 2026 TEST")
                {
                    MainInstruction = "Window code management",
                    MainContent = "Type Mark on each window type is the authoritative window code for plan tags and presentation."
                };
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Standardize window types as W1, W2, W3...");
                dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Preserve valid existing Type Marks and generate missing codes");
                dlg.CommonButtons = TaskDialogCommonButtons.Cancel;
                // The default button follows the previous choice made in this session.
                dlg.DefaultButton = promptMode == 2 ? TaskDialogResult.CommandLink2 : TaskDialogResult.CommandLink1;
                TaskDialogResult result = dlg.Show();
                if (result == TaskDialogResult.CommandLink1)
                {
                    promptMode = 1;
                    return true;
                }
                if (result == TaskDialogResult.CommandLink2)
                {
                    promptMode = 2;
                    return true;
                }
                // Cancelling or closing the dialog leaves promptMode unchanged and reports that no
                // choice was made.
                return false;
            });
            codeMode = promptMode;
            return chosen;
        }

        /// <summary>
        /// Groups instances by their type, keyed by the symbol id as a string. Types without a
        /// positive width and height are skipped, so their instances belong to no group and get no
        /// legend view or tag. The first instance seen for a type becomes its representative.
        /// </summary>
        private static Dictionary<string, WindowLegendGroup> BuildWindowGroupsBySymbol(
            List<FamilyInstance> allWindows,
            Document doc)
        {
            var groups = new Dictionary<string, WindowLegendGroup>();
            if (allWindows == null)
                return groups;

            foreach (FamilyInstance window in allWindows)
            {
                if (window == null)
                    continue;

                FamilySymbol symbol = window.Symbol;
                if (symbol == null)
                    continue;

                if (doc != null)
                {
                    // Uses the element the document returns for the same id when it resolves to a
                    // symbol.
                    FamilySymbol liveSymbol = doc.GetElement(symbol.Id) as FamilySymbol;
                    if (liveSymbol != null)
                        symbol = liveSymbol;
                }

                if (!TryGetWindowDimensionsMm(symbol, out int widthMm, out int heightMm))
                    continue;

                string key = symbol.Id.Value.ToString();
                // A mark such as "(W3)" becomes "W3". A blank mark flags the group as a symbolic
                // fallback and later keeps it out of the ordered list.
                string displayMark = NormalizeTypeMarkBrackets(
                    GetParameterString(symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK));
                string familyName = symbol.Family?.Name ?? "";
                string typeName = symbol.Name ?? "";

                if (!groups.ContainsKey(key))
                {
                    groups[key] = new WindowLegendGroup
                    {
                        DisplayMark = displayMark ?? "",
                        FallbackReason = "TypeMark",
                        WidthMm = widthMm,
                        HeightMm = heightMm,
                        FamilyName = familyName,
                        TypeName = typeName,
                        Quantity = 0,
                        UsedSymbolicFallback = string.IsNullOrWhiteSpace(displayMark),
                        SymbolElementId = symbol.Id,
                        RepresentativeInstanceId = window.Id,
                        InstanceIds = new List<ElementId>()
                    };
                }

                // Quantity counts instances per type: three instances of one type leave the group
                // with Quantity 3 and three InstanceIds.
                groups[key].Quantity += 1;
                groups[key].InstanceIds.Add(window.Id);
                if (widthMm > 0)
                    groups[key].WidthMm = widthMm;
                if (heightMm > 0)
                    groups[key].HeightMm = heightMm;
            }

            return groups;
        }

        /// <summary>
        /// Chooses a code for each window type and writes it to the Type Mark. Types are sorted by
        /// width, height, family, type name and id, so the same model gets the same numbering.
        /// Standardize (any mode other than 2) numbers them W1, W2, ... in that order. Preserve
        /// keeps the first occurrence of each valid existing mark and numbers the rest after the
        /// highest existing W-number. Must run inside an open transaction.
        /// </summary>
        private static void ApplyWindowTypeMarks(
            Document doc,
            List<FamilyInstance> allWindows,
            int codeMode,
            WindowCodeAssignmentResult result)
        {
            if (doc == null || allWindows == null || result == null)
                return;

            var byType = new Dictionary<ElementId, WindowLegendCandidate>();

            foreach (FamilyInstance window in allWindows)
            {
                if (window == null || window.Symbol == null)
                    continue;

                FamilySymbol symbol = window.Symbol;
                // Later instances of a known type only raise its quantity; the dimensions and
                // original mark come from the first instance.
                if (byType.ContainsKey(symbol.Id))
                {
                    byType[symbol.Id].Quantity++;
                    continue;
                }

                // Types without positive width and height get no candidate and no code.
                if (!TryGetWindowDimensionsMm(symbol, out int widthMm, out int heightMm))
                    continue;

                byType[symbol.Id] = new WindowLegendCandidate
                {
                    SymbolId = symbol.Id,
                    FamilyName = symbol.Family?.Name ?? "",
                    TypeName = symbol.Name ?? "",
                    WidthMm = widthMm,
                    HeightMm = heightMm,
                    Quantity = 1,
                    OriginalTypeMark = GetParameterString(symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK)
                };
            }

            var candidates = byType.Values
                .OrderBy(x => x.WidthMm)
                .ThenBy(x => x.HeightMm)
                .ThenBy(x => x.FamilyName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.TypeName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.SymbolId.Value)
                .ToList();

            result.WindowTypesProcessed = candidates.Count;

            // Codes already taken, compared ignoring case, so "w3" and "W3" collide.
            var usedValidLookup = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            int nextWindowNumber = 1;

            if (codeMode == 2)
            {
                // First pass in Preserve mode. Example with sorted marks "W3", "(W3)", "1200x1500"
                // and blank: W3 is preserved. "(W3)" normalises to the taken W3 and is flagged as
                // a duplicate correction. The size-like mark and the blank are flagged for
                // replacement.
                foreach (WindowLegendCandidate candidate in candidates)
                {
                    string raw = candidate.OriginalTypeMark;
                    bool hadBrackets = HasSurroundingBrackets(raw);
                    string normalized = NormalizeTypeMarkBrackets(raw);

                    // Counted only when something is left after stripping, so "()" is not counted.
                    if (hadBrackets && !string.IsNullOrWhiteSpace(normalized))
                        result.BracketedTypeMarksNormalized++;

                    if (IsValidPreservableWindowCode(normalized))
                    {
                        if (!usedValidLookup.ContainsKey(normalized))
                        {
                            candidate.DisplayMark = normalized;
                            candidate.CodeSource = "Preserve";
                            usedValidLookup[normalized] = candidate.SymbolId;
                        }
                        else
                        {
                            candidate.IsDuplicate = true;
                            candidate.IsInvalidCodePreferred = true;
                        }
                    }
                    else
                    {
                        if (IsSizeLikeTypeMark(raw) || IsSizeLikeTypeMark(normalized))
                            candidate.IsSizeLikeReplacement = true;
                        candidate.IsDuplicate = true;
                    }
                }

                // Generated numbers start after the highest preserved W-number: with W3 and W7
                // preserved, nextWindowNumber becomes 8. Non-W codes such as "A1" parse to 0 and
                // leave it unchanged.
                foreach (string existingCode in usedValidLookup.Keys)
                {
                    int number = ParseTrailingWindowNumber(existingCode);
                    if (number >= nextWindowNumber)
                        nextWindowNumber = number + 1;
                }

                // Second pass: each flagged candidate, in sort order, takes the next free
                // W-number. Continuing the example, the three flagged types become W4, W5 and W6.
                foreach (WindowLegendCandidate candidate in candidates)
                {
                    if (!candidate.IsDuplicate)
                        continue;

                    string newCode = $"W{nextWindowNumber}";
                    nextWindowNumber++;

                    // Skips any number whose code is already in the lookup.
                    while (usedValidLookup.ContainsKey(newCode))
                    {
                        newCode = $"W{nextWindowNumber}";
                        nextWindowNumber++;
                    }

                    candidate.DisplayMark = newCode;
                    candidate.CodeSource = "Generate";
                    usedValidLookup[newCode] = candidate.SymbolId;
                    result.CodesGenerated++;

                    if (candidate.IsSizeLikeReplacement)
                        result.SizeLikeTypeMarksReplaced++;
                    if (candidate.IsInvalidCodePreferred)
                        result.WindowCodesCorrectedForDuplication++;
                }

                // Counts the types whose existing mark was kept.
                foreach (WindowLegendCandidate candidate in candidates)
                {
                    if (string.Equals(candidate.CodeSource, "Preserve", StringComparison.OrdinalIgnoreCase))
                        result.ExistingCodesPreserved++;
                }
            }
            else
            {
                // Standardize mode gives every type a new sequential code whatever its existing
                // mark; bracketed and size-like marks are only counted. Three types sorted
                // 600×900, 900×1200 and 1200×1500 become W1, W2 and W3.
                foreach (WindowLegendCandidate candidate in candidates)
                {
                    string raw = candidate.OriginalTypeMark;
                    if (HasSurroundingBrackets(raw))
                        result.BracketedTypeMarksNormalized++;
                    if (IsSizeLikeTypeMark(raw) || IsSizeLikeTypeMark(NormalizeTypeMarkBrackets(raw)))
                        result.SizeLikeTypeMarksReplaced++;

                    string newCode = $"W{nextWindowNumber}";
                    nextWindowNumber++;
                    candidate.DisplayMark = newCode;
                    candidate.CodeSource = "Standardize";
                    result.CodesGenerated++;
                }
            }

            // Writes each chosen code to its type. Grouping later reads the Type Mark back from
            // the symbol, so a type whose write failed keeps its old code in the legend and tags.
            foreach (WindowLegendCandidate candidate in candidates)
            {
                FamilySymbol windowSymbol = doc.GetElement(candidate.SymbolId) as FamilySymbol;
                if (windowSymbol == null || string.IsNullOrWhiteSpace(candidate.DisplayMark))
                {
                    result.TypeMarksWriteFailed++;
                    result.WriteFailures.Add($"{candidate.FamilyName} : {candidate.TypeName} (missing symbol or code)");
                    continue;
                }

                if (!TryWriteTypeMark(windowSymbol, candidate.DisplayMark, out string error))
                {
                    result.TypeMarksWriteFailed++;
                    result.WriteFailures.Add($"{candidate.FamilyName} : {candidate.TypeName} — {error}");
                    // The fallback mark is kept on the candidate only; it is the old mark with
                    // brackets removed.
                    candidate.DisplayMark = NormalizeTypeMarkBrackets(candidate.OriginalTypeMark);
                }
            }
        }

        /// <summary>
        /// Writes code into the type's Type Mark. Returns false, with a reason, when the symbol or
        /// code is missing, the parameter is absent, is not a string or is read-only, or when Set
        /// throws.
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
        /// True when the trimmed value starts with '(' and ends with ')', as in " (W2) ".
        /// </summary>
        private static bool HasSurroundingBrackets(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string trimmed = value.Trim();
            return trimmed.Length >= 2 && trimmed[0] == '(' && trimmed[trimmed.Length - 1] == ')';
        }

        /// <summary>
        /// Trims and strips one pair of surrounding parentheses: " (W2) " → "W2" and "((W2))" →
        /// "(W2)". Null or blank input gives an empty string.
        /// </summary>
        private static string NormalizeTypeMarkBrackets(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            string trimmed = value.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '(' && trimmed[trimmed.Length - 1] == ')')
                trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();

            return trimmed;
        }

        private static bool IsSizeLikeTypeMark(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return SizeLikeTypeMarkRegex.IsMatch(value.Trim());
        }

        /// <summary>
        /// Any non-blank mark that is not a size pattern can be preserved, so codes like "A1" or
        /// "WIN-3" are kept in Preserve mode.
        /// </summary>
        private static bool IsValidPreservableWindowCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            if (IsSizeLikeTypeMark(value))
                return false;

            return true;
        }

        /// <summary>
        /// Returns N for codes of the form W&lt;N&gt;, ignoring case and surrounding spaces ("w12"
        /// → 12). Anything else, or a number too large for int, gives 0.
        /// </summary>
        private static int ParseTrailingWindowNumber(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return 0;

            System.Text.RegularExpressions.Match match =
                System.Text.RegularExpressions.Regex.Match(
                    code.Trim(),
                    @"^W(\d+)$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (!match.Success)
                return 0;

            int value;
            if (int.TryParse(match.Groups[1].Value, out value))
                return value;

            return 0;
        }

        /// <summary>
        /// Sort key for legend order. W-codes sort by their number; all other codes, and "W0", sort
        /// after them as int.MaxValue.
        /// </summary>
        private static int ParseWindowCodeSortKey(string code)
        {
            int value = ParseTrailingWindowNumber(code);
            return value > 0 ? value : int.MaxValue;
        }

        /// <summary>
        /// Hashes one record per group, "symbolId|family|type|mark|width|height|quantity;", sorted
        /// by symbol id and then mark so input order does not matter. A change in any type's code,
        /// size, names or instance count changes the result; a null list hashes the empty string.
        /// </summary>
        private static string BuildWindowV2Fingerprint(List<WindowLegendGroup> groups)
        {
            var builder = new StringBuilder();
            if (groups == null)
            {
                return HashFingerprintString("");
            }

            var ordered = groups
                .OrderBy(x => x.SymbolElementId.Value)
                .ThenBy(x => x.DisplayMark, StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int i = 0; i < ordered.Count; i++)
            {
                WindowLegendGroup group = ordered[i];
                if (group == null)
                    continue;

                builder.Append(group.SymbolElementId.Value);
                builder.Append('|');
                builder.Append(group.FamilyName ?? "");
                builder.Append('|');
                builder.Append(group.TypeName ?? "");
                builder.Append('|');
                builder.Append(group.DisplayMark ?? "");
                builder.Append('|');
                builder.Append(group.WidthMm);
                builder.Append('|');
                builder.Append(group.HeightMm);
                builder.Append('|');
                builder.Append(group.Quantity);
                builder.Append(';');
            }

            return HashFingerprintString(builder.ToString());
        }

        /// <summary>
        /// SHA-1 of the UTF-8 bytes, returned as 40 lowercase hex characters.
        /// </summary>
        private static string HashFingerprintString(string raw)
        {
            if (raw == null)
                raw = "";

            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(raw);
                byte[] hash = sha1.ComputeHash(bytes);
                var hex = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    hex.Append(hash[i].ToString("x2"));

                return hex.ToString();
            }
        }

        /// <summary>
        /// Returns the registered schema for the fixed GUID, or builds one with a single string
        /// field and public read and write access. The lookup comes first because a schema GUID can
        /// be registered only once.
        /// </summary>
        private static ExtensibleStorage.Schema GetOrCreateWindowV2FingerprintSchema()
        {
            ExtensibleStorage.Schema existingSchema = ExtensibleStorage.Schema.Lookup(WindowV2FingerprintSchemaGuid);
            if (existingSchema != null)
                return existingSchema;

            var builder = new ExtensibleStorage.SchemaBuilder(WindowV2FingerprintSchemaGuid);
            builder.SetSchemaName(WindowV2FingerprintSchemaName);
            builder.SetReadAccessLevel(ExtensibleStorage.AccessLevel.Public);
            builder.SetWriteAccessLevel(ExtensibleStorage.AccessLevel.Public);
            builder.SetVendorId("RAIP");
            builder.AddSimpleField(WindowV2FingerprintFieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Returns the first non-empty fingerprint found on any DataStorage that carries the
        /// schema. It returns an empty string when there is none or reading throws, which makes
        /// Execute treat the data as changed.
        /// </summary>
        private static string ReadWindowV2Fingerprint(Document doc)
        {
            if (doc == null)
                return "";

            try
            {
                ExtensibleStorage.Schema schema = ExtensibleStorage.Schema.Lookup(WindowV2FingerprintSchemaGuid);
                // No schema registered under the GUID means there is nothing to read.
                if (schema == null)
                    return "";

                IList<Element> storages = new FilteredElementCollector(doc)
                    .OfClass(typeof(ExtensibleStorage.DataStorage))
                    .ToElements();

                for (int i = 0; i < storages.Count; i++)
                {
                    ExtensibleStorage.DataStorage storage = storages[i] as ExtensibleStorage.DataStorage;
                    if (storage == null)
                        continue;

                    ExtensibleStorage.Entity entity = storage.GetEntity(schema);
                    if (entity == null || !entity.IsValid())
                        continue;

                    string value = entity.Get<string>(schema.GetField(WindowV2FingerprintFieldName));
                    if (!string.IsNullOrEmpty(value))
                        return value;
                }
            }
            catch
            {
                return "";
            }

            return "";
        }

        /// <summary>
        /// Overwrites the entity on the first DataStorage that already has one, or creates a new
        /// DataStorage; needs an open transaction. An empty fingerprint is not stored.
        /// </summary>
        private static void SaveWindowV2Fingerprint(Document doc, string fingerprint)
        {
            if (doc == null || string.IsNullOrEmpty(fingerprint))
                return;

            ExtensibleStorage.Schema schema = GetOrCreateWindowV2FingerprintSchema();
            ExtensibleStorage.Field field = schema.GetField(WindowV2FingerprintFieldName);

            ExtensibleStorage.DataStorage target = null;
            IList<Element> storages = new FilteredElementCollector(doc)
                .OfClass(typeof(ExtensibleStorage.DataStorage))
                .ToElements();

            for (int i = 0; i < storages.Count; i++)
            {
                ExtensibleStorage.DataStorage storage = storages[i] as ExtensibleStorage.DataStorage;
                if (storage == null)
                    continue;

                ExtensibleStorage.Entity existingEntity = storage.GetEntity(schema);
                if (existingEntity != null && existingEntity.IsValid())
                {
                    target = storage;
                    break;
                }
            }

            if (target == null)
            {
                target = ExtensibleStorage.DataStorage.Create(doc);
                try
                {
                    // Naming is optional; a failure here does not stop the fingerprint from being
                    // stored.
                    target.Name = "RevitAI Window V2 Fingerprint";
                }
                catch
                {
                }
            }

            var entity = new ExtensibleStorage.Entity(schema);
            entity.Set(field, fingerprint);
            target.SetEntity(entity);
        }

        private static void AppendWindowCodeAssignment(StringBuilder log, WindowCodeAssignmentResult result)
        {
            if (log == null || result == null)
                return;

            log.AppendLine("WINDOW V2 CODE ASSIGNMENT");
            log.AppendLine("-------------------------");
            log.AppendLine("mode=" + result.Mode);
            log.AppendLine("windowTypesProcessed=" + result.WindowTypesProcessed);
            log.AppendLine("codesGenerated=" + result.CodesGenerated);
            log.AppendLine("existingCodesPreserved=" + result.ExistingCodesPreserved);
            log.AppendLine("sizeLikeReplaced=" + result.SizeLikeTypeMarksReplaced);
            log.AppendLine("bracketedNormalised=" + result.BracketedTypeMarksNormalized);
            log.AppendLine("duplicateCodesCorrected=" + result.WindowCodesCorrectedForDuplication);
            log.AppendLine("typeMarksWriteFailed=" + result.TypeMarksWriteFailed);
            log.AppendLine("windowPresentationDataChanged=" + (result.WindowPresentationDataChanged ? "Yes" : "No"));
            log.AppendLine("presentationStatus=" + result.WindowPresentationStatus);

            // Write failures are listed one per line after the counters.
            if (result.WriteFailures != null && result.WriteFailures.Count > 0)
            {
                for (int i = 0; i < result.WriteFailures.Count; i++)
                    log.AppendLine("writeFail=" + result.WriteFailures[i]);
            }
        }

        /// <summary>
        /// Creates the legend section for one window: a section plane outside the host wall face,
        /// with a crop box sized from the type's nominal width and height plus provisional margins.
        /// Returns false, creating nothing, when the window has no bounding box or a non-positive
        /// size, or when it has no horizontal facing. A wall host whose location is not a straight
        /// line also gives false.
        /// </summary>
        private static bool TryCreateWindowLegendSection(Document doc, ElementId sectionTypeId, FamilyInstance window, WindowLegendGroup group, out ViewSection sectionView)
        {
            sectionView = null;

            if (window == null || group == null)
                return false;

            BoundingBoxXYZ bb = window.get_BoundingBox(null);
            if (bb == null)
                return false;

            double widthFeet = group.WidthMm / MmPerFoot;
            double heightFeet = group.HeightMm / MmPerFoot;

            if (widthFeet <= 0 || heightFeet <= 0)
                return false;

            // Vertical components are dropped; a facing that is vertical or zero gives null.
            XYZ facing = FlattenNormalize(window.FacingOrientation);
            if (facing == null)
                return false;

            Wall hostWall = window.Host as Wall;
            XYZ wallDirection = null;
            if (hostWall != null)
            {
                var curve = (hostWall.Location as LocationCurve)?.Curve as Line;
                if (curve == null)
                    return false;

                wallDirection = FlattenNormalize(curve.GetEndPoint(1) - curve.GetEndPoint(0));
                if (wallDirection == null)
                    return false;
            }

            // For a wall host this is the wall's Orientation, flipped to agree with the window
            // facing; for other hosts it is the facing itself.
            XYZ exteriorDirection = GetExteriorDirection(hostWall, facing);
            if (exteriorDirection == null)
                return false;

            // sectionNormal points from outside back toward the wall.
            XYZ sectionNormal = exteriorDirection.Multiply(-1);
            XYZ center = (bb.Min + bb.Max) * 0.5;
            double centerZ = center.Z;
            LocationPoint windowLocation = window.Location as LocationPoint;
            // Plan position comes from the window insertion point when there is one; height comes
            // from the bounding-box centre.
            XYZ anchor = windowLocation != null
                ? new XYZ(windowLocation.Point.X, windowLocation.Point.Y, centerZ)
                : new XYZ(center.X, center.Y, centerZ);

            // The plane sits outside the host wall so the elevation shows the window jambs,
            // not only the wall face.
            double elevationPlaneOffsetFt = ElevationPlaneOffsetFt;
            XYZ outwardFromLegend = exteriorDirection;
            double hostHalfWidthFt = hostWall != null ? hostWall.Width / 2.0 : 0.0;

            // Example: a 300 mm wall (0.984 ft) puts the plane 0.492 ft (half the wall) plus 0.492
            // ft (the offset), 0.984 ft in all, out from the window point along the exterior
            // direction.
            XYZ planePoint = anchor + exteriorDirection * hostHalfWidthFt + outwardFromLegend * elevationPlaneOffsetFt;
            // Section box axes: local X is viewRight, local Y is world vertical and local Z is
            // sectionNormal. viewRight = BasisZ × sectionNormal is horizontal and runs along the
            // wall face.
            XYZ viewDir = XYZ.BasisZ;
            XYZ viewUp = sectionNormal;
            XYZ viewRight = viewDir.CrossProduct(viewUp).Normalize();

            // Keep the legend oriented reasonably with the original wall direction.
            if (wallDirection != null)
            {
                viewRight = wallDirection;
                viewUp = sectionNormal;
                viewRight = viewDir.CrossProduct(viewUp).Normalize();
            }

            // Example: a 1200 × 1500 mm window gives halfWidth 1.969 + 1.969 = 3.937 ft and
            // halfHeight 2.461 + 1.312 = 3.773 ft, a crop of about 7.87 × 7.55 ft before
            // refinement.
            double halfWidthFt = (widthFeet / 2.0) + ProvisionalHorizontalSafetyMarginFt;
            double halfHeightFt = (heightFeet / 2.0) + ProvisionalVerticalSafetyMarginFt;
            double farClip = ElevationViewFrontDepthFt;
            // The positive local-Z side covers the host wall width plus 0.25 ft, or 1.25 ft for
            // windows not hosted by a wall; the negative side reaches only 0.08 ft from the plane.
            double backDepth = (hostWall != null ? hostWall.Width : 1.0) + ElevationViewBackDepthMarginFt;

            Transform transform = Transform.Identity;
            transform.Origin = planePoint;
            transform.BasisX = viewRight;
            transform.BasisY = viewDir;
            transform.BasisZ = viewUp;

            BoundingBoxXYZ cropBox = new BoundingBoxXYZ();
            cropBox.Transform = transform;
            cropBox.Min = new XYZ(-halfWidthFt, -halfHeightFt, -farClip);
            cropBox.Max = new XYZ(halfWidthFt, halfHeightFt, backDepth);

            sectionView = ViewSection.CreateSection(doc, sectionTypeId, cropBox);
            if (sectionView == null)
                return false;

            // View names must be unique in Revit, which is why Execute resolves name clashes
            // before this call.
            sectionView.Name = group.ViewName;
            // Crop and detail-level settings are best effort; a failure leaves the view usable
            // with its defaults.
            try
            {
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
        /// Tightens a legend section's crop to the measured extent of the window geometry, in the
        /// crop's own frame, keeping its transform and depth. Each keep element's box is mapped
        /// into crop-local space and the extreme X and Y are collected. The crop is that extent
        /// plus 200 mm sideways and 150 mm vertically, widened to at least the nominal size plus
        /// 300 mm and at least 3 mm of paper per side. If nothing was measured, a nominal-size box
        /// is centred on the old crop. Returns false only for null arguments or a missing crop box.
        /// </summary>
        private static bool TryRefineWindowLegendCrop(
            Document doc,
            ViewSection sourceView,
            FamilyInstance representativeWindow,
            WindowLegendGroup group,
            HashSet<ElementId> windowKeepIds,
            out WindowCropRefinementResult result)
        {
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

            BoundingBoxXYZ currentCrop = sourceView.CropBox;
            if (currentCrop == null || currentCrop.Transform == null)
            {
                result.FailureReason = "CropBoxUnavailable";
                return false;
            }

            result.ProvisionalCropWidthMm =
                Math.Abs(currentCrop.Max.X - currentCrop.Min.X) * MmPerFoot;

            result.ProvisionalCropHeightMm =
                Math.Abs(currentCrop.Max.Y - currentCrop.Min.Y) * MmPerFoot;

            // A null or empty set is filled here, so the method also works when it is called
            // without precomputed ids.
            if (windowKeepIds == null)
            {
                windowKeepIds = new HashSet<ElementId>();
            }

            if (windowKeepIds.Count == 0)
            {
                CollectWindowGeometryKeepIds(representativeWindow, windowKeepIds);
            }

            result.KeepElementCount = windowKeepIds.Count;

            double metadataMinX = double.MaxValue;
            double metadataMaxX = double.MinValue;
            double metadataMinY = double.MaxValue;
            double metadataMaxY = double.MinValue;

            int viewSpecificBoundingBoxCount = 0;
            int fallbackBoundingBoxCount = 0;

            // Crop-box coordinates are local to its transform. The inverse maps world corners into
            // that frame, so the extents line up with the crop's X (right) and Y (up).
            Transform worldToCrop = currentCrop.Transform.Inverse;

            foreach (ElementId keepId in windowKeepIds)
            {
                Element keepElement = doc.GetElement(keepId);
                if (keepElement == null)
                    continue;

                BoundingBoxXYZ keepBox = null;

                try
                {
                    // The view-specific box is tried first; a near-zero box or a throw falls back
                    // to the model box.
                    keepBox = keepElement.get_BoundingBox(sourceView);
                    if (keepBox != null && IsUsableBoundingBox(keepBox))
                    {
                        viewSpecificBoundingBoxCount++;
                    }
                    else
                    {
                        keepBox = null;
                    }
                }
                catch
                {
                    keepBox = null;
                }

                if (keepBox == null)
                {
                    try
                    {
                        keepBox = keepElement.get_BoundingBox(null);
                        if (keepBox != null && IsUsableBoundingBox(keepBox))
                        {
                            fallbackBoundingBoxCount++;
                        }
                        else
                        {
                            keepBox = null;
                        }
                    }
                    catch
                    {
                        keepBox = null;
                    }
                }

                if (keepBox == null)
                    continue;

                // All 8 corners are used because a box rotated against the crop can reach its
                // extreme X or Y at any corner.
                List<XYZ> keepCorners = GetBoundingBoxWorldCorners(keepBox);

                for (int z = 0; z < keepCorners.Count; z++)
                {
                    XYZ cropLocal = worldToCrop.OfPoint(keepCorners[z]);

                    if (cropLocal.X < metadataMinX) metadataMinX = cropLocal.X;
                    if (cropLocal.X > metadataMaxX) metadataMaxX = cropLocal.X;
                    if (cropLocal.Y < metadataMinY) metadataMinY = cropLocal.Y;
                    if (cropLocal.Y > metadataMaxY) metadataMaxY = cropLocal.Y;
                }
            }

            result.ViewSpecificBoundingBoxCount = viewSpecificBoundingBoxCount;
            result.FallbackBoundingBoxCount = fallbackBoundingBoxCount;

            // Final fallback geometry:
            // centred on the provisional crop so the fallback still respects rotated section orientation.
            double windowWidthFt = group.WidthMm / MmPerFoot;
            double windowHeightFt = group.HeightMm / MmPerFoot;

            // Minimum crop size when geometry was measured: the window size plus 0.984 ft (300 mm)
            // in total.
            double nominalFallbackWidthFt = windowWidthFt + HorizontalFallbackMarginFt;
            double nominalFallbackHeightFt = windowHeightFt + HorizontalFallbackMarginFt;

            double centreLocalX = 0.5 * (currentCrop.Min.X + currentCrop.Max.X);
            double centreLocalY = 0.5 * (currentCrop.Min.Y + currentCrop.Max.Y);

            // View scale denominator, for example 50 for 1:50. It is at least 1 so the
            // paper-clearance divisions stay finite.
            int scaleDenominator = Math.Max(1, sourceView.Scale);

            // True when no box contributed a point, or when the extent is flat in X or Y.
            if (metadataMinX >= metadataMaxX ||
                metadataMinY >= metadataMaxY ||
                metadataMinX == double.MaxValue ||
                metadataMaxX == double.MinValue)
            {
                result.FailureReason = "VisibleGeometryUnavailable";
                result.UsedVisibleGeometryFallback = true;

                // Example: a 1200 × 1500 mm window is 3.937 × 4.921 ft, so the fallback crop spans
                // 1.969 + 0.984 = 2.953 ft either side horizontally and 2.461 + 0.820 = 3.281 ft
                // either side vertically.
                double fallbackHalfWidth = (windowWidthFt / 2.0) + HorizontalFallbackMarginFt;
                double fallbackHalfHeight = (windowHeightFt / 2.0) + VerticalFallbackMarginFt;

                double fallbackMinX = centreLocalX - fallbackHalfWidth;
                double fallbackMaxX = centreLocalX + fallbackHalfWidth;
                double fallbackMinY = centreLocalY - fallbackHalfHeight;
                double fallbackMaxY = centreLocalY + fallbackHalfHeight;

                BoundingBoxXYZ fallbackBox = new BoundingBoxXYZ();
                fallbackBox.Transform = currentCrop.Transform;
                fallbackBox.Min = new XYZ(fallbackMinX, fallbackMinY, currentCrop.Min.Z);
                fallbackBox.Max = new XYZ(fallbackMaxX, fallbackMaxY, currentCrop.Max.Z);

                // Z limits are kept from the current crop, so the section depth does not change.
                sourceView.CropBox = fallbackBox;

                result.FinalCropWidthMm =
                    (fallbackMaxX - fallbackMinX) * MmPerFoot;

                result.FinalCropHeightMm =
                    (fallbackMaxY - fallbackMinY) * MmPerFoot;

                // Reported clearances are the fallback margins on paper: 300 mm at 1:50 gives 6
                // mm.
                result.LeftClearancePaperMm =
                    HorizontalFallbackMarginMm / scaleDenominator;

                result.RightClearancePaperMm =
                    result.LeftClearancePaperMm;

                result.BottomClearancePaperMm =
                    VerticalFallbackMarginMm / scaleDenominator;

                result.TopClearancePaperMm =
                    result.BottomClearancePaperMm;

                result.CropRefinementSucceeded = true;
                return true;
            }

            result.VisibleMinLocalX = metadataMinX;
            result.VisibleMaxLocalX = metadataMaxX;
            result.VisibleMinLocalY = metadataMinY;
            result.VisibleMaxLocalY = metadataMaxY;

            result.VisibleGeometryWidthMm =
                (metadataMaxX - metadataMinX) * MmPerFoot;

            result.VisibleGeometryHeightMm =
                (metadataMaxY - metadataMinY) * MmPerFoot;

            double clearanceFt = FinalHorizontalGeometryMarginFt;
            double clearanceVFt = FinalVerticalGeometryMarginFt;

            // Measured extent plus 200 mm on each side horizontally and 150 mm vertically. Parts
            // measuring 1000 mm wide give 1400 mm, which the check below widens to a 1200 mm
            // window's 1500 mm minimum about the same centre.
            double finalMinX = metadataMinX - clearanceFt;
            double finalMaxX = metadataMaxX + clearanceFt;
            double finalMinY = metadataMinY - clearanceVFt;
            double finalMaxY = metadataMaxY + clearanceVFt;

            // Ensure the secondary whole-window fallback is respected if component bounding boxes are too small.
            if ((finalMaxX - finalMinX) < nominalFallbackWidthFt)
            {
                double centreX = 0.5 * (finalMinX + finalMaxX);
                finalMinX = centreX - nominalFallbackWidthFt * 0.5;
                finalMaxX = centreX + nominalFallbackWidthFt * 0.5;
            }

            // The vertical minimum is the window height plus the same 0.984 ft used horizontally.
            if ((finalMaxY - finalMinY) < nominalFallbackHeightFt)
            {
                double centreY = 0.5 * (finalMinY + finalMaxY);
                finalMinY = centreY - nominalFallbackHeightFt * 0.5;
                finalMaxY = centreY + nominalFallbackHeightFt * 0.5;
            }

            // 3 mm of paper in model feet. At 1:50 that is 150 mm, no more than the 200 and 150 mm
            // margins; at 1:100 it is 300 mm, and every side is pushed out to 300 mm.
            double minimumPaperTraceFt = (MinClearancePaperMm * scaleDenominator) / MmPerFoot;

            // Keep at least 3 mm of paper clearance on every side of the visible geometry.
            if (metadataMinX - finalMinX < minimumPaperTraceFt)
                finalMinX = metadataMinX - minimumPaperTraceFt;

            if (finalMaxX - metadataMaxX < minimumPaperTraceFt)
                finalMaxX = metadataMaxX + minimumPaperTraceFt;

            if (metadataMinY - finalMinY < minimumPaperTraceFt)
                finalMinY = metadataMinY - minimumPaperTraceFt;

            if (finalMaxY - metadataMaxY < minimumPaperTraceFt)
                finalMaxY = metadataMaxY + minimumPaperTraceFt;

            BoundingBoxXYZ finalBox = new BoundingBoxXYZ();
            finalBox.Transform = currentCrop.Transform;
            finalBox.Min = new XYZ(finalMinX, finalMinY, currentCrop.Min.Z);
            finalBox.Max = new XYZ(finalMaxX, finalMaxY, currentCrop.Max.Z);

            sourceView.CropBox = finalBox;

            result.FinalCropWidthMm =
                (finalMaxX - finalMinX) * MmPerFoot;

            result.FinalCropHeightMm =
                (finalMaxY - finalMinY) * MmPerFoot;

            // Clearance on paper per side is the model distance in mm divided by the scale: 200 mm
            // at 1:50 gives 4 mm.
            result.LeftClearancePaperMm =
                ((metadataMinX - finalMinX) * MmPerFoot) / scaleDenominator;

            result.RightClearancePaperMm =
                ((finalMaxX - metadataMaxX) * MmPerFoot) / scaleDenominator;

            result.BottomClearancePaperMm =
                ((metadataMinY - finalMinY) * MmPerFoot) / scaleDenominator;

            result.TopClearancePaperMm =
                ((finalMaxY - metadataMaxY) * MmPerFoot) / scaleDenominator;

            result.CropRefinementSucceeded = true;
            result.FailureReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Adds the window and, recursively, its nested sub-component ids to keepIds. Add returns
        /// false for an id already present, which stops the recursion, so repeated components are
        /// visited once. A throw from GetSubComponentIds leaves only the ids collected so far.
        /// </summary>
        private static void CollectWindowGeometryKeepIds(FamilyInstance window, HashSet<ElementId> keepIds)
        {
            if (window == null || keepIds == null)
                return;

            if (!keepIds.Add(window.Id))
                return;

            ICollection<ElementId> subComponentIds = null;

            try
            {
                subComponentIds = window.GetSubComponentIds();
            }
            catch
            {
                return;
            }

            if (subComponentIds == null)
                return;

            Document doc = window.Document;

            foreach (ElementId subComponentId in subComponentIds)
            {
                if (subComponentId == null || subComponentId == ElementId.InvalidElementId)
                    continue;

                FamilyInstance subComponent = doc.GetElement(subComponentId) as FamilyInstance;
                if (subComponent != null)
                {
                    // Recurse into nested child instances.
                    CollectWindowGeometryKeepIds(subComponent, keepIds);
                    continue;
                }

                // Non-FamilyInstance sub-components are kept as explicit IDs too.
                // The bounding-box filter decides whether they matter.
                keepIds.Add(subComponentId);
            }
        }

        /// <summary>
        /// A box is usable when any of its sides exceeds 1e-9 ft; a box that is a single point is
        /// not.
        /// </summary>
        private static bool IsUsableBoundingBox(BoundingBoxXYZ bb)
        {
            if (bb == null)
                return false;

            double dx = Math.Abs(bb.Max.X - bb.Min.X);
            double dy = Math.Abs(bb.Max.Y - bb.Min.Y);
            double dz = Math.Abs(bb.Max.Z - bb.Min.Z);

            return dx > 1e-9 || dy > 1e-9 || dz > 1e-9;
        }

        /// <summary>
        /// Returns the 8 corners in world coordinates, using the box's transform or identity when
        /// it has none. A null box gives an empty list.
        /// </summary>
        private static List<XYZ> GetBoundingBoxWorldCorners(BoundingBoxXYZ bb)
        {
            List<XYZ> corners = new List<XYZ>(8);

            if (bb == null)
                return corners;

            Transform transform = bb.Transform ?? Transform.Identity;

            double[] xs = new double[] { bb.Min.X, bb.Max.X };
            double[] ys = new double[] { bb.Min.Y, bb.Max.Y };
            double[] zs = new double[] { bb.Min.Z, bb.Max.Z };

            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    for (int iz = 0; iz < 2; iz++)
                    {
                        XYZ local = new XYZ(xs[ix], ys[iy], zs[iz]);
                        corners.Add(transform.OfPoint(local));
                    }
                }
            }

            return corners;
        }

        /// <summary>
        /// Logs one data block per placeable item. The block holds the code, ids, names and rounded
        /// size; size text like "1200 × 1500 mm", or "—" when either size is zero; the scale as
        /// "1:50"; and whether Dimensions are visible in the item's view.
        /// </summary>
        private static void AppendWindowPresentationDataFromPlaceable(Document doc, List<WindowPresentationItem> items, StringBuilder log)
        {
            if (log == null || items == null) return;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i]; if (item == null) continue; View sourceView = null;
                if (item.SourceViewId != null && item.SourceViewId != ElementId.InvalidElementId) sourceView = doc.GetElement(item.SourceViewId) as View;
                bool dimensionsVisible = GalroLiaPresentationViewCategories.IsDimensionsVisible(doc, sourceView);
                string sizeText = (item.WidthMm > 0 && item.HeightMm > 0) ? ((int)Math.Round(item.WidthMm)).ToString() + " × " + ((int)Math.Round(item.HeightMm)).ToString() + " mm" : "—";
                int scale = item.SelectedScale > 0 ? item.SelectedScale : item.OriginalScale;
                log.AppendLine("WINDOW PRESENTATION DATA");
                log.AppendLine("------------------------");
                log.AppendLine("code=" + (item.Code ?? string.Empty));
                log.AppendLine("representativeId=" + (item.RepresentativeWindowId != null ? item.RepresentativeWindowId.Value.ToString() : "0"));
                log.AppendLine("family=" + (item.FamilyName ?? string.Empty));
                log.AppendLine("type=" + (item.TypeName ?? string.Empty));
                log.AppendLine("widthMm=" + ((int)Math.Round(item.WidthMm)));
                log.AppendLine("heightMm=" + ((int)Math.Round(item.HeightMm)));
                log.AppendLine("sizeText=" + sizeText);
                log.AppendLine("viewScale=" + (scale > 0 ? "1:" + scale : "—"));
                log.AppendLine("dimensionsCategoryVisible=" + (dimensionsVisible ? "yes" : "no"));
                log.AppendLine();
            }
        }

        /// <summary>
        /// One crop-audit block per refined view, copied from the refinement result.
        /// </summary>
        private static void AppendWindowCropAudit(StringBuilder log, WindowCropRefinementResult result)
        {
            if (log == null || result == null)
                return;

            log.AppendLine("WINDOW CROP REFINEMENT");
            log.AppendLine("----------------------");
            log.AppendLine("sourceViewId=" + result.SourceViewId.Value);
            log.AppendLine("sourceViewName=" + (result.SourceViewName ?? string.Empty));
            log.AppendLine("windowCode=" + (result.WindowCode ?? string.Empty));
            log.AppendLine("representativeWindowId=" + result.RepresentativeWindowId.Value);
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
        /// Hides a fixed list of annotation and non-window model categories where the view allows
        /// it, then makes Dimensions visible.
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
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_StairsRailing);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_TextNotes);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_RoomTags);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_AreaTags);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Viewers);
            GalroLiaPresentationViewCategories.EnsureDimensionsVisible(doc, view);
        }

        /// <summary>
        /// Categories the view cannot hide, and any API error, are skipped silently.
        /// </summary>
        private static void HideCategoryIfPossible(Document doc, View view, BuiltInCategory bic)
        {
            try
            {
                Category category = Category.GetCategory(doc, bic);
                if (category != null && view.CanCategoryBeHidden(category.Id))
                    view.SetCategoryHidden(category.Id, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the active view when it is a drafting or detail view. Otherwise it creates a
        /// drafting view named LegendViewName, or returns null when the document has no drafting
        /// view type. Needs an open transaction.
        /// </summary>
        private static View ResolveLegendView(Document doc, View activeView)
        {
            if (activeView is ViewDrafting)
                return activeView;

            if (activeView.ViewType == ViewType.Detail)
                return activeView;

            var draftingType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);

            if (draftingType == null)
                return null;

            ViewDrafting view = ViewDrafting.Create(doc, draftingType.Id);
            view.Name = LegendViewName;
            return view;
        }

        /// <summary>
        /// Draws a table of detail lines and text notes: a 1 ft title row, then one 2.6 ft row per
        /// group, with columns at x = 0, 1.4, 5.0 and 7.8 ft. Three groups give a table 1 + 3 × 2.6
        /// = 8.8 ft tall. Rows with a real view show its name; symbolic rows get a scaled outline.
        /// Views with the legend names are cleared first, so reruns do not stack drawings.
        /// </summary>
        private static void DrawLegendTable(Document doc, View view, List<WindowLegendGroup> groups)
        {
            if (view.Name == LegendViewName || view.Name == LegendViewNameLegacy)
            {
                ClearViewAnnotations(doc, view);
            }

            // Text types are found by current or legacy name, or duplicated from the default text
            // type; sizes are in feet.
            TextNoteType baseType = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
            TextNoteType titleType = GetOrCreateTextType(doc, baseType, "CD WL V2 Title 0.012", 0.012, legacyTypeName: "AI WL V2 Title 0.012");
            TextNoteType markType = GetOrCreateTextType(doc, baseType, "CD WL V2 Mark 0.010", 0.010, legacyTypeName: "AI WL V2 Mark 0.010");
            TextNoteType bodyType = GetOrCreateTextType(doc, baseType, "CD WL V2 Body 0.008", 0.008, legacyTypeName: "AI WL V2 Body 0.008");

            double x0 = 0;
            double y0 = 0;
            double tableWidth = 7.8;
            int rowCount = groups.Count; double tableHeight = TitleHeight + rowCount * RowHeight;

            double colMarkX1 = x0;
            double colMarkX2 = x0 + ColMark;
            double colGraphicX2 = colMarkX2 + ColGraphic;
            double colInfoX2 = x0 + tableWidth;

            DrawLine(doc, view, new XYZ(x0, y0, 0), new XYZ(colInfoX2, y0, 0));
            DrawLine(doc, view, new XYZ(x0, y0 - tableHeight, 0), new XYZ(colInfoX2, y0 - tableHeight, 0));
            DrawLine(doc, view, new XYZ(x0, y0, 0), new XYZ(x0, y0 - tableHeight, 0));
            DrawLine(doc, view, new XYZ(colInfoX2, y0, 0), new XYZ(colInfoX2, y0 - tableHeight, 0));
            DrawLine(doc, view, new XYZ(colMarkX2, y0, 0), new XYZ(colMarkX2, y0 - tableHeight, 0));
            DrawLine(doc, view, new XYZ(colGraphicX2, y0, 0), new XYZ(colGraphicX2, y0 - tableHeight, 0));

            CreateText(doc, view, titleType, new XYZ(x0 + 0.15, y0 - 0.55, 0), "WINDOW LEGEND");
            DrawLine(doc, view, new XYZ(x0, y0 - TitleHeight, 0), new XYZ(colInfoX2, y0 - TitleHeight, 0));

            for (int i = 0; i < groups.Count; i++)
            {
                var row = groups[i];
                double rowTop = y0 - TitleHeight - i * RowHeight;
                double rowBottom = rowTop - RowHeight;
                double rowCenterY = rowTop - (RowHeight / 2.0);
                double centerX = colMarkX2 + (ColGraphic / 2.0);

                DrawLine(doc, view, new XYZ(x0, rowBottom, 0), new XYZ(colInfoX2, rowBottom, 0));
                CreateText(doc, view, markType, new XYZ(colMarkX1 + 0.12, rowCenterY + 0.15, 0), row.DisplayMark);

                if (!row.UsedSymbolicFallback)
                {
                    CreateText(doc, view, bodyType, new XYZ(colMarkX2 + 0.08, rowCenterY + 0.05, 0), "VIEW:");
                    CreateText(doc, view, bodyType, new XYZ(colMarkX2 + 0.08, rowCenterY - 0.18, 0), row.ViewName);
                }
                else
                {
                    DrawSymbolicWindowGraphic(doc, view, centerX, rowCenterY, row.WidthMm, row.HeightMm);
                }

                string sizeText = $"SIZE: {row.WidthMm} x {row.HeightMm}";
                string qtyText = $"QTY: {row.Quantity}";

                CreateText(doc, view, bodyType, new XYZ(colGraphicX2 + 0.12, rowCenterY + 0.12, 0), sizeText);
                CreateText(doc, view, bodyType, new XYZ(colGraphicX2 + 0.12, rowCenterY - 0.22, 0), qtyText);
            }
        }

        /// <summary>
        /// Creates a sheet with the first title block type and places each rendered group's view in
        /// a two-column grid, with captions under each. Index i goes to column i % 2 and row i / 2,
        /// so i = 3 is centred at (1.4 + 5.0, 2.0 − 3.4) = (6.4, −1.4). The drafted table view, if
        /// present, is added near the bottom left.
        /// </summary>
        private static void TryCreateLegendSheet(Document doc, List<WindowLegendGroup> groups)
        {
            var renderedGroups = groups.Where(x => !x.UsedSymbolicFallback && x.SourceViewId != ElementId.InvalidElementId).ToList();
            if (renderedGroups.Count == 0)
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
            sheet.SheetNumber = GetUniqueSheetNumber(doc, "WLV2");

            TextNoteType baseType = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
            TextNoteType textType = GetOrCreateTextType(doc, baseType, "CD WL V2 Sheet 0.008", 0.008, legacyTypeName: "AI WL V2 Sheet 0.008");

            CreateText(doc, sheet, textType, new XYZ(0.5, 2.35, 0), "WINDOW LEGEND");

            double startX = ColMark;
            double startY = 2.0;
            double colSpacing = 5.0;
            double rowSpacing = 3.4;
            int columnsPerRow = 2;

            for (int i = 0; i < renderedGroups.Count; i++)
            {
                WindowLegendGroup group = renderedGroups[i];
                View legendView = doc.GetElement(group.SourceViewId) as View;
                if (legendView == null)
                    continue;

                int col = i % columnsPerRow;
                int row = i / columnsPerRow;

                XYZ center = new XYZ(
                    startX + (col * colSpacing),
                    startY - (row * rowSpacing),
                    0);

                try
                {
                    // A failure here skips the captions as well, so captions appear only under
                    // placed views.
                    Viewport.Create(doc, sheet.Id, legendView.Id, center);
                }
                catch
                {
                    continue;
                }
                string metaText = $"{group.DisplayMark}  |  SIZE: {group.WidthMm} x {group.HeightMm}  |  QTY: {group.Quantity}";
                CreateText(doc, sheet, textType, new XYZ(center.X - 1.2, center.Y - 1.35, 0), metaText);
                CreateText(doc, sheet, textType, new XYZ(center.X - 1.2, center.Y - 1.55, 0), group.ViewName);
            }

            ViewDrafting driverView = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewDrafting))
                .Cast<ViewDrafting>()
                .FirstOrDefault(v => v.Name == LegendViewName || v.Name == LegendViewNameLegacy);

            if (driverView != null)
            {
                try
                {
                    Viewport.Create(doc, sheet.Id, driverView.Id, new XYZ(0.9, 0.55, 0));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Draws a rectangle scaled to fit the 3.2 × 1.9 ft graphic box, never enlarged, with a
        /// vertical centre line and two horizontal lines at the thirds. A 1200 × 1500 mm window
        /// (3.937 × 4.921 ft) gets scale min(0.813, 0.386) = 0.386 and is drawn 1.52 × 1.9 ft.
        /// </summary>
        private static void DrawSymbolicWindowGraphic(Document doc, View view, double centerX, double centerY, int widthMm, int heightMm)
        {
            double widthFeet = widthMm / MmPerFoot;
            double heightFeet = heightMm / MmPerFoot;
            if (widthFeet <= 0 || heightFeet <= 0) return;

            double scale = Math.Min(GraphicBoxWidth / widthFeet, GraphicBoxHeight / heightFeet);
            scale = Math.Min(scale, 1.0);

            double drawWidth = widthFeet * scale;
            double drawHeight = heightFeet * scale;

            double halfW = drawWidth / 2.0;
            double halfH = drawHeight / 2.0;

            XYZ a = new XYZ(centerX - halfW, centerY - halfH, 0);
            XYZ b = new XYZ(centerX + halfW, centerY - halfH, 0);
            XYZ c = new XYZ(centerX + halfW, centerY + halfH, 0);
            XYZ d = new XYZ(centerX - halfW, centerY + halfH, 0);

            DrawLine(doc, view, a, b);
            DrawLine(doc, view, b, c);
            DrawLine(doc, view, c, d);
            DrawLine(doc, view, d, a);
            DrawLine(doc, view, new XYZ(centerX, centerY - halfH, 0), new XYZ(centerX, centerY + halfH, 0));

            // simple sash marks
            double thirdH = drawHeight / 3.0;
            DrawLine(doc, view, new XYZ(centerX - halfW, centerY - halfH + thirdH, 0), new XYZ(centerX + halfW, centerY - halfH + thirdH, 0));
            DrawLine(doc, view, new XYZ(centerX - halfW, centerY - halfH + 2 * thirdH, 0), new XYZ(centerX + halfW, centerY - halfH + 2 * thirdH, 0));
        }

        /// <summary>
        /// Snapshot of the marker (Viewers) ids in a plan view, for comparison in
        /// HideNewSectionMarkers; empty for views that are not plans.
        /// </summary>
        private static HashSet<ElementId> CaptureViewerIds(Document doc, View activeView)
        {
            if (!(activeView is ViewPlan))
                return new HashSet<ElementId>();

            return new FilteredElementCollector(doc, activeView.Id)
                .OfCategory(BuiltInCategory.OST_Viewers)
                .WhereElementIsNotElementType()
                .Select(x => x.Id)
                .ToHashSet();
        }

        /// <summary>
        /// Hides the marker ids in the plan that were not in the earlier snapshot, that is, markers
        /// created since CaptureViewerIds.
        /// </summary>
        private static void HideNewSectionMarkers(Document doc, View activeView, HashSet<ElementId> viewersBefore)
        {
            if (!(activeView is ViewPlan))
                return;

            List<ElementId> newMarkerIds = new FilteredElementCollector(doc, activeView.Id)
                .OfCategory(BuiltInCategory.OST_Viewers)
                .WhereElementIsNotElementType()
                .Select(x => x.Id)
                .ToList()
                .Where(id => !viewersBefore.Contains(id))
                .ToList();

            if (newMarkerIds.Count > 0)
            {
                activeView.HideElements(newMarkerIds);
            }
        }

        /// <summary>
        /// Deletes drafting views and sheets with the old legend names, current and legacy, plus
        /// the CD WINDOW PRESENTATION sheets; needs an open transaction.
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
        /// Returns legend views without duplicates by id: registry-listed WindowLegend outputs
        /// first, then any non-template view whose name GalroLiaLegendViewNames recognises as a
        /// window legend name. User views with such names are included, so callers check ownership
        /// before deleting.
        /// </summary>
        private static List<View> CollectGalroLiaWindowLegendViews(Document doc)
        {
            var views = new List<View>();
            var seenIds = new HashSet<long>();

            if (doc == null)
                return views;

            // Registered window legend outputs first.
            var roleTagged = GalroLiaOutputRegistry.DiscoverByKind(
                doc, "WindowLegend");
            for (int i = 0; i < roleTagged.Count; i++)
            {
                if (roleTagged[i] == null) continue;
                View v = doc.GetElement(roleTagged[i].ElementId) as View;
                if (v == null || v.IsTemplate) continue;
                if (seenIds.Add(v.Id.Value))
                    views.Add(v);
            }

            // Then views matched by window legend name.
            var allViews = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .WhereElementIsNotElementType()
                .ToElements();

            for (int i = 0; i < allViews.Count; i++)
            {
                View v = allViews[i] as View;
                if (v == null || v.IsTemplate)
                    continue;

                string name = v.Name;
                if (string.IsNullOrEmpty(name))
                    continue;

                if (!RevitAIPlugin.Migration2026.Shared.GalroLiaLegendViewNames.IsWindowLegendViewName(name))
                    continue;

                if (seenIds.Add(v.Id.Value))
                    views.Add(v);
            }

            return views;
        }

        /// <summary>
        /// Takes the window code from a legend view name through the shared name parser and removes
        /// a trailing _N suffix, so a parsed code "W3_2" becomes "W3". The result is upper case, or
        /// empty when nothing parses.
        /// </summary>
        private static string ExtractWindowLegendCodeFromViewName(string viewName)
        {
            string canonical = RevitAIPlugin.Migration2026.Shared.GalroLiaLegendViewNames.ExtractWindowCode(viewName);
            if (string.IsNullOrWhiteSpace(canonical))
                return "";

            System.Text.RegularExpressions.Match matchBase = System.Text.RegularExpressions.Regex.Match(canonical, @"^(.+?)(?:_\d+)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (matchBase.Success)
                return matchBase.Groups[1].Value.ToUpperInvariant();

            return canonical.ToUpperInvariant();
        }

        /// <summary>
        /// True when the centre of the window's model box falls inside the crop's X and Y range in
        /// crop coordinates; depth is not checked. Missing inputs count as framing, so the view is
        /// kept.
        /// </summary>
        private static bool WindowLegendViewFramesWindow(ViewSection view, FamilyInstance window)
        {
            if (view == null || window == null)
                return true;

            BoundingBoxXYZ crop = view.CropBox;
            BoundingBoxXYZ bb = window.get_BoundingBox(null);
            if (crop == null || crop.Transform == null || bb == null)
                return true;

            XYZ local = crop.Transform.Inverse.OfPoint((bb.Min + bb.Max) * 0.5);
            return local.X >= crop.Min.X && local.X <= crop.Max.X
                && local.Y >= crop.Min.Y && local.Y <= crop.Max.Y;
        }

        /// <summary>
        /// Finds the legend view for a code. An exact name with either prefix, such as
        /// "AI_WINDOW_LEGEND_W3" or "CD WINDOW - W3", is returned at once; otherwise it returns the
        /// lowest-id view whose parsed code matches. Returns null when nothing matches.
        /// </summary>
        private static ViewSection FindExistingWindowLegendView(Document doc, string displayMark)
        {
            string code = SanitizeViewToken(displayMark);
            if (string.IsNullOrWhiteSpace(code))
                return null;

            string aiViewName = LegendViewPrefix + code;
            string productionViewName = LegendViewProductionPrefix + code;
            var legendViews = CollectGalroLiaWindowLegendViews(doc);
            ViewSection fallbackSection = null;

            for (int i = 0; i < legendViews.Count; i++)
            {
                ViewSection section = legendViews[i] as ViewSection;
                if (section == null)
                    continue;

                if (string.Equals(section.Name, aiViewName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(section.Name, productionViewName, StringComparison.OrdinalIgnoreCase))
                {
                    return section;
                }

                if (string.Equals(ExtractWindowLegendCodeFromViewName(section.Name), code, StringComparison.OrdinalIgnoreCase))
                {
                    if (fallbackSection == null || section.Id.Value < fallbackSection.Id.Value)
                        fallbackSection = section;
                }
            }

            return fallbackSection;
        }

        /// <summary>
        /// Deletes surplus legend views owned by this command. Owned views are grouped by parsed
        /// code and ordered with the exact AI_WINDOW_LEGEND_&lt;code&gt; name first, then by lowest
        /// id. For a code still used by a current group, the first view is kept and the rest
        /// deleted; for a code no group uses, every view is deleted. Returns the number deleted.
        /// </summary>
        private static int RemoveDuplicateWindowLegendViews(
            Document doc,
            List<WindowLegendGroup> orderedGroups,
            StringBuilder log)
        {
            if (doc == null)
                return 0;

            var keepIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (orderedGroups != null)
            {
                for (int i = 0; i < orderedGroups.Count; i++)
                {
                    if (orderedGroups[i] == null)
                        continue;

                    string code = SanitizeViewToken(orderedGroups[i].DisplayMark);
                    if (!string.IsNullOrWhiteSpace(code))
                        keepIds.Add(code);
                }
            }

            var allWindowViews = CollectGalroLiaWindowLegendViews(doc);
            var byCode = new Dictionary<string, List<View>>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < allWindowViews.Count; i++)
            {
                View v = allWindowViews[i];
                if (v == null)
                    continue;

                bool ownedByUs = GalroLiaOutputRegistry.IsGalroLiaOwned(v)
                    || (v.Name != null && v.Name.StartsWith(LegendViewPrefix, StringComparison.OrdinalIgnoreCase));
                if (!ownedByUs) continue;

                string code = ExtractWindowLegendCodeFromViewName(v.Name);
                if (string.IsNullOrWhiteSpace(code))
                {
                    // Owned views whose name yields no code each get their own group and, since
                    // that code matches no current group, are deleted.
                    code = "UNKNOWN_" + v.Id.Value;
                }

                if (!byCode.TryGetValue(code, out var list))
                {
                    list = new List<View>();
                    byCode[code] = list;
                }

                list.Add(v);
            }

            int removed = 0;
            foreach (var kvp in byCode)
            {
                var views = kvp.Value
                    .OrderBy(v => string.Equals(v.Name, LegendViewPrefix + kvp.Key, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(v => v.Id.Value)
                    .ToList();

                int start = keepIds.Contains(kvp.Key) ? 1 : 0;

                for (int i = start; i < views.Count; i++)
                {
                    if (SafeDeleteGalroLiaWindowLegendView(doc, views[i], log))
                    {
                        removed++;
                    }
                }
            }

            if (log != null)
            {
                log.AppendLine("DUPLICATE SOURCE AUDIT (Window)");
                // The reported count is all collected legend views, owned or not, minus the number
                // of current codes, floored at 0.
                log.AppendLine("WindowDuplicatesFound=" + Math.Max(0, allWindowViews.Count - keepIds.Count));
                log.AppendLine("WindowDuplicatesRemoved=" + removed);
                log.AppendLine("UserViewsDeleted=0");
            }

            return removed;
        }

        /// <summary>
        /// Removes the view's viewports from sheets that look like window or door presentation
        /// sheets, then deletes the view. Matching sheets have numbers starting CD-, AI-W- or
        /// AI-D-, or names starting AI Window or AI Door, or names containing OPENINGS. Returns
        /// false and logs the error when any deletion throws.
        /// </summary>
        private static bool SafeDeleteGalroLiaWindowLegendView(Document doc, View view, StringBuilder log)
        {
            if (doc == null || view == null)
                return false;

            try
            {
                var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).ToElements();
                var toDelete = new List<ElementId>();

                for (int i = 0; i < sheets.Count; i++)
                {
                    ViewSheet sheet = sheets[i] as ViewSheet;
                    if (sheet == null)
                        continue;

                    string sheetNumber = sheet.SheetNumber ?? "";
                    string sheetName = sheet.Name ?? "";

                    bool isWindowPresentationSheet =
                        sheetNumber.StartsWith("CD-", StringComparison.OrdinalIgnoreCase) ||
                        sheetNumber.StartsWith("AI-W-", StringComparison.OrdinalIgnoreCase) ||
                        sheetNumber.StartsWith("AI-D-", StringComparison.OrdinalIgnoreCase) ||
                        sheetName.StartsWith("AI Window", StringComparison.OrdinalIgnoreCase) ||
                        sheetName.StartsWith("AI Door", StringComparison.OrdinalIgnoreCase) ||
                        sheetName.IndexOf("OPENINGS", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!isWindowPresentationSheet)
                        continue;

                    ICollection<ElementId> viewportIds = sheet.GetAllViewports();
                    foreach (ElementId vpId in viewportIds)
                    {
                        Viewport vp = doc.GetElement(vpId) as Viewport;
                        if (vp == null)
                            continue;

                        if (vp.ViewId == view.Id)
                            toDelete.Add(vpId);
                    }
                }

                if (toDelete.Count > 0)
                    doc.Delete(toDelete);

                doc.Delete(view.Id);
                return true;
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.AppendLine("safeDeleteWindowLegendFailed id=" + view.Id.Value + " err=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds the per-plan counts into the run total. Plan names are joined with "; ", flags are
        /// OR-ed, and text fields take the latest non-empty value.
        /// </summary>
        private static void MergeWindowTaggingSummary(WindowTaggingSummary total, WindowTaggingSummary plan)
        {
            if (total == null || plan == null)
                return;

            if (string.IsNullOrEmpty(total.OriginalPlanName))
                total.OriginalPlanName = plan.OriginalPlanName;
            else if (!string.IsNullOrEmpty(plan.OriginalPlanName))
                total.OriginalPlanName = total.OriginalPlanName + "; " + plan.OriginalPlanName;

            total.WindowsVisibleInPlan += plan.WindowsVisibleInPlan;
            total.WindowsProcessed += plan.WindowsProcessed;
            total.ExistingTagsFound += plan.ExistingTagsFound;
            total.WindowsWithMultipleTags += plan.WindowsWithMultipleTags;
            total.ExistingTagsConverted += plan.ExistingTagsConverted;
            total.DuplicateTagsRemoved += plan.DuplicateTagsRemoved;
            total.ExistingTagTypesChanged += plan.ExistingTagTypesChanged;
            total.TagsCreated += plan.TagsCreated;
            total.TagsPositionedAt230 += plan.TagsPositionedAt230;
            total.TagsPushedBeyond230 += plan.TagsPushedBeyond230;
            total.TagsPushedToMaxOffset += plan.TagsPushedToMaxOffset;
            total.ExistingCorrectlyPositionedRetained += plan.ExistingCorrectlyPositionedRetained;
            total.FinalAiWindowTagCount += plan.FinalAiWindowTagCount;
            total.TaggingFailures += plan.TaggingFailures;

            if (plan.TaggingSkippedNoType)
                total.TaggingSkippedNoType = true;
            if (!string.IsNullOrEmpty(plan.TagLoadDiagnostics))
                total.TagLoadDiagnostics = plan.TagLoadDiagnostics;
            if (plan.TagTextVerificationPassed)
                total.TagTextVerificationPassed = true;
            if (!string.IsNullOrEmpty(plan.AiTagLoadedFrom))
                total.AiTagLoadedFrom = plan.AiTagLoadedFrom;
            if (!string.IsNullOrEmpty(plan.InternalLoadedFamilyName))
                total.InternalLoadedFamilyName = plan.InternalLoadedFamilyName;
            total.AiWindowTagAlreadyLoaded = total.AiWindowTagAlreadyLoaded || plan.AiWindowTagAlreadyLoaded;
        }

        /// <summary>
        /// Deletes sheets whose number starts with CD-50-WN- and whose name starts with CD WINDOW
        /// PRESENTATION; both must match.
        /// </summary>
        private static void DeleteAiWindowPresentationSheets(Document doc)
        {
            string prefix = "CD-50-WN-";

            var idsToDelete = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => s != null
                            && s.SheetNumber != null
                            && s.SheetNumber.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                            && s.Name != null
                            && s.Name.StartsWith("CD WINDOW PRESENTATION", StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Id)
                .ToList();

            if (idsToDelete.Count > 0)
            {
                doc.Delete(idsToDelete);
            }
        }

        /// <summary>
        /// Deletes every non-template view whose name starts with prefix, ignoring case.
        /// </summary>
        private static void DeleteViewsByPrefix(Document doc, string prefix)
        {
            var idsToDelete = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(v => v.Id)
                .ToList();

            if (idsToDelete.Count > 0)
            {
                doc.Delete(idsToDelete);
            }
        }

        /// <summary>
        /// Returns "CD WINDOW - &lt;code&gt;", with _1, _2, ... appended until no view uses the
        /// name; a blank code uses TYPE. With "CD WINDOW - W3" and "CD WINDOW - W3_1" taken, the
        /// result is "CD WINDOW - W3_2".
        /// </summary>
        private static string GetUniqueLegendViewName(Document doc, string displayMark)
        {
            string safeMark = SanitizeViewToken(displayMark);
            if (string.IsNullOrWhiteSpace(safeMark))
            {
                safeMark = "TYPE";
            }

            string baseName = LegendViewProductionPrefix + safeMark;
            string candidate = baseName;
            int index = 1;

            while (ViewNameExists(doc, candidate))
            {
                candidate = baseName + "_" + index;
                index++;
            }

            return candidate;
        }

        /// <summary>
        /// Turns a mark into an upper-case name token. Runs of characters other than letters,
        /// digits, underscore and hyphen become one underscore, and underscores at the ends are
        /// trimmed. "w 3/a" gives "W_3_A"; blank input, or nothing left after cleaning, gives
        /// "TYPE".
        /// </summary>
        private static string SanitizeViewToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "TYPE";

            string cleaned = System.Text.RegularExpressions.Regex.Replace(value.Trim(), @"[^\w\-]+", "_");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"_+", "_").Trim('_');

            return string.IsNullOrWhiteSpace(cleaned) ? "TYPE" : cleaned.ToUpperInvariant();
        }

        /// <summary>
        /// Case-insensitive check over all views, templates included.
        /// </summary>
        private static bool ViewNameExists(Document doc, string name)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first free number from prefix-001 to prefix-999, or prefix-999 when none of
        /// them is free.
        /// </summary>
        private static string GetUniqueSheetNumber(Document doc, string prefix)
        {
            for (int i = 1; i < 1000; i++)
            {
                string candidate = $"{prefix}-{i.ToString("000")}";
                bool exists = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Any(s => s.SheetNumber.Equals(candidate, StringComparison.OrdinalIgnoreCase));

                if (!exists)
                    return candidate;
            }

            return $"{prefix}-999";
        }

        /// <summary>
        /// Reads width and height from the type, trying the built-in door width and height
        /// parameters first and then parameters named Width and Height. Values are rounded to whole
        /// mm, so 3.937 ft gives 1200 mm. Fails when either value is missing, is not a double, or
        /// rounds to 0 or less.
        /// </summary>
        private static bool TryGetWindowDimensionsMm(FamilySymbol symbol, out int widthMm, out int heightMm)
        {
            widthMm = 0;
            heightMm = 0;

            double? widthFeet = GetLengthParameterFeet(symbol, BuiltInParameter.DOOR_WIDTH, "Width");
            double? heightFeet = GetLengthParameterFeet(symbol, BuiltInParameter.DOOR_HEIGHT, "Height");

            if (!widthFeet.HasValue || !heightFeet.HasValue)
                return false;

            if (widthFeet.Value <= 0 || heightFeet.Value <= 0)
                return false;

            widthMm = (int)Math.Round(widthFeet.Value * MmPerFoot);
            heightMm = (int)Math.Round(heightFeet.Value * MmPerFoot);

            return widthMm > 0 && heightMm > 0;
        }

        /// <summary>
        /// Returns the raw double, in Revit internal feet, of the built-in parameter or else of the
        /// named one; null when neither is a double with a value.
        /// </summary>
        private static double? GetLengthParameterFeet(Element element, BuiltInParameter builtIn, string fallbackName)
        {
            Parameter p = element.get_Parameter(builtIn);
            if (p != null && p.StorageType == StorageType.Double && p.HasValue)
            {
                return p.AsDouble();
            }

            p = element.LookupParameter(fallbackName);
            if (p != null && p.StorageType == StorageType.Double && p.HasValue)
            {
                return p.AsDouble();
            }

            return null;
        }

        /// <summary>
        /// Null when the parameter is missing or is not a string.
        /// </summary>
        private static string GetParameterString(Element element, BuiltInParameter builtIn)
        {
            Parameter p = element.get_Parameter(builtIn);
            if (p == null || p.StorageType != StorageType.String)
                return null;

            return p.AsString();
        }

        /// <summary>
        /// Projects onto the XY plane and normalises; a vector shorter than 1e-6 after flattening
        /// gives null.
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
        /// The wall's Orientation is returned when it agrees with the window facing, and reversed
        /// otherwise. Orientation (1,0,0) and facing (−1,0,0) have dot product −1, so (−1,0,0) is
        /// returned. Without a wall or a usable orientation, the facing is used.
        /// </summary>
        private static XYZ GetExteriorDirection(Wall hostWall, XYZ windowFacing)
        {
            XYZ flatFacing = FlattenNormalize(windowFacing);
            if (hostWall == null)
                return flatFacing;

            XYZ wallOutward = FlattenNormalize(hostWall.Orientation);
            if (wallOutward == null)
                return flatFacing;
            if (flatFacing == null)
                return wallOutward;

            return wallOutward.DotProduct(flatFacing) < 0 ? wallOutward.Multiply(-1) : wallOutward;
        }

        /// <summary>
        /// Deletes the first drafting view with exactly this name, case-sensitive.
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
        /// Deletes detail lines, text notes and filled regions owned by the view, clearing a
        /// previously drawn table.
        /// </summary>
        private static void ClearViewAnnotations(Document doc, View view)
        {
            var ids = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .Where(e =>
                    e is DetailCurve ||
                    e is TextNote ||
                    e is FilledRegion)
                .Select(e => e.Id)
                .ToList();

            if (ids.Count > 0)
                doc.Delete(ids);
        }

        /// <summary>
        /// Line.CreateBound needs two distinct points and throws for a line that is too short.
        /// </summary>
        private static void DrawLine(Document doc, View view, XYZ start, XYZ end)
        {
            Line line = Line.CreateBound(start, end);
            doc.Create.NewDetailCurve(view, line);
        }

        private static void CreateText(Document doc, View view, TextNoteType textType, XYZ point, string text)
        {
            ElementId typeId = textType != null ? textType.Id : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            TextNote.Create(doc, view.Id, point, text, typeId);
        }

        /// <summary>
        /// Finds a text type by its name or legacy name (exact case), or duplicates baseType under
        /// typeName and sets the text size in feet; 0.008 ft is about 2.44 mm. Returns null without
        /// a base type, and returns the base type when duplication gives no text type.
        /// </summary>
        private static TextNoteType GetOrCreateTextType(
            Document doc,
            TextNoteType baseType,
            string typeName,
            double textSizeFeet,
            string legacyTypeName = null)
        {
            if (baseType == null)
                return null;

            TextNoteType existing = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .FirstOrDefault(t => t != null && (string.Equals(t.Name, typeName, StringComparison.Ordinal)
                                                   || (!string.IsNullOrEmpty(legacyTypeName)
                                                       && string.Equals(t.Name, legacyTypeName, StringComparison.Ordinal))));
            if (existing != null)
                return existing;

            TextNoteType duplicate = baseType.Duplicate(typeName) as TextNoteType;
            if (duplicate == null)
                return baseType;

            Parameter p = duplicate.get_Parameter(BuiltInParameter.TEXT_SIZE);
            if (p != null && !p.IsReadOnly)
            {
                p.Set(textSizeFeet);
            }

            return duplicate;
        }

        /// <summary>
        /// Tags each coded window visible in one plan with the required Type Mark tag. After
        /// resolving the tag type and verifying it with a probe, each window keeps one tag
        /// (required family first, else an existing tag converted, else a new one) and loses the
        /// others. A second pass places tags 230 mm from the wall centreline on the clearer side,
        /// pushing them outward while they overlap the wall. Returns false when no tag type is
        /// available or verification fails.
        /// </summary>
        private static bool TagWindowsInOriginalPlan(Document doc, ViewPlan originalPlanView, Dictionary<string, WindowLegendGroup> groups, WindowTaggingSummary summary)
        {
            if (doc == null || originalPlanView == null || summary == null)
                return false;

            summary.RequiredTagFamilyName = WindowTaggingSummary.RequiredWindowTagFamilyName;

            var windowInstanceIds = new HashSet<ElementId>();
            if (groups != null)
            {
                foreach (WindowLegendGroup group in groups.Values)
                {
                    if (group == null || string.IsNullOrWhiteSpace(group.DisplayMark) || group.InstanceIds == null)
                        continue;

                    for (int i = 0; i < group.InstanceIds.Count; i++)
                        windowInstanceIds.Add(group.InstanceIds[i]);
                }
            }

            List<FamilyInstance> visibleWindows = new FilteredElementCollector(doc, originalPlanView.Id)
                .OfCategory(BuiltInCategory.OST_Windows)
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Where(x => x != null)
                .ToList();

            // With no coded groups every visible window is tagged; otherwise only instances of
            // coded types are.
            if (windowInstanceIds.Count > 0)
            {
                visibleWindows = visibleWindows.Where(x => windowInstanceIds.Contains(x.Id)).ToList();
            }

            summary.WindowsVisibleInPlan = visibleWindows.Count;
            // Having nothing to tag counts as success.
            if (visibleWindows.Count == 0)
                return true;

            summary.AiWindowTagAlreadyLoaded = PluginLibraryManager.FindLoadedWindowTypeMarkTag(doc) != null;

            FamilySymbol preferredWindowTagType = PluginLibraryManager.ResolveOrLoadFamilySymbol(
                doc,
                WindowTaggingSummary.RequiredWindowTagFamilyName,
                "Tags",
                "GalroLia_WindowTag_TypeMark.rfa",
                out string loadDiagnostics,
                out string loadedFrom);
            summary.TagLoadDiagnostics = loadDiagnostics;
            summary.AiTagLoadedFrom = loadedFrom ?? "Not found";

            if (preferredWindowTagType == null)
            {
                summary.TaggingSkippedNoType = true;
                summary.TagTextVerificationPassed = false;
                return false;
            }

            // A family symbol must be active before instances of it can be placed.
            if (!preferredWindowTagType.IsActive)
                preferredWindowTagType.Activate();

            summary.InternalLoadedFamilyName = preferredWindowTagType.Family != null
                ? preferredWindowTagType.Family.Name
                : preferredWindowTagType.Name;

            // A probe tag created during verification stays in the plan, so the grouping below can
            // pick it up as that window's existing tag.
            if (!VerifyAiWindowTagDisplaysTypeMark(doc, originalPlanView, preferredWindowTagType, visibleWindows, summary))
            {
                summary.TagTextVerificationPassed = false;
                return false;
            }

            summary.TagTextVerificationPassed = true;

            // Collected after verification, so a probe tag created there is included.
            Dictionary<ElementId, List<IndependentTag>> tagsGroupedByWindow = CollectWindowTagsGroupedByHost(doc, originalPlanView);
            summary.ExistingTagsFound = 0;
            foreach (KeyValuePair<ElementId, List<IndependentTag>> pair in tagsGroupedByWindow)
            {
                if (pair.Value != null)
                    summary.ExistingTagsFound += pair.Value.Count;
                if (pair.Value != null && pair.Value.Count > 1)
                    summary.WindowsWithMultipleTags++;
            }

            var visibleWindowIds = new HashSet<ElementId>();
            for (int i = 0; i < visibleWindows.Count; i++)
            {
                if (visibleWindows[i] != null)
                    visibleWindowIds.Add(visibleWindows[i].Id);
            }

            var canonicalTagsByWindow = new Dictionary<ElementId, IndependentTag>();

            // Windows are processed in the helper's stable order, so creation and obstacle
            // building repeat the same way between runs.
            List<Element> orderedWindows = AnnotationPlacementUtils.SortElementsStable(
                originalPlanView,
                visibleWindows.Cast<Element>());
            ElementId preferredFamilyId = preferredWindowTagType.Family != null ? preferredWindowTagType.Family.Id : ElementId.InvalidElementId;

            for (int i = 0; i < orderedWindows.Count; i++)
            {
                FamilyInstance window = orderedWindows[i] as FamilyInstance;
                if (window == null)
                    continue;

                summary.WindowsProcessed++;

                List<IndependentTag> windowTags = tagsGroupedByWindow.ContainsKey(window.Id)
                    ? tagsGroupedByWindow[window.Id]
                    : new List<IndependentTag>();
                if (windowTags == null)
                    windowTags = new List<IndependentTag>();

                windowTags = windowTags.Where(t => t != null && t.IsValidObject).ToList();

                // Prefers a tag already of the required family; otherwise the first valid existing
                // tag, which is converted below.
                IndependentTag canonicalTag = SelectCanonicalAiWindowTag(window, windowTags, preferredWindowTagType, preferredFamilyId);
                if (canonicalTag == null)
                {
                    // New tags are placed without obstacles here; their final position is set in
                    // the second pass.
                    if (!TryComputeWindowTagPlacement(doc, originalPlanView, window, null, null,
                            out XYZ tagPoint, out _, out _))
                    {
                        LocationPoint fallbackLocation = window.Location as LocationPoint;
                        tagPoint = fallbackLocation != null ? fallbackLocation.Point : null;
                    }

                    if (tagPoint == null)
                    {
                        summary.TaggingFailures++;
                        continue;
                    }

                    tagPoint = AnnotationPlacementUtils.ProjectPointToViewPlane(originalPlanView, tagPoint);
                    canonicalTag = IndependentTag.Create(
                        doc,
                        preferredWindowTagType.Id,
                        originalPlanView.Id,
                        new Reference(window),
                        false,
                        TagOrientation.Horizontal,
                        tagPoint);
                    if (canonicalTag != null)
                        summary.TagsCreated++;
                }

                if (canonicalTag == null)
                {
                    summary.TaggingFailures++;
                    continue;
                }

                // A kept tag of another family is switched to the required type. If that fails,
                // the window counts as a failure and keeps all its tags.
                if (!IsAiWindowTagType(canonicalTag, preferredWindowTagType, preferredFamilyId))
                {
                    try
                    {
                        canonicalTag.ChangeTypeId(preferredWindowTagType.Id);
                        summary.ExistingTagTypesChanged++;
                        summary.ExistingTagsConverted++;
                    }
                    catch
                    {
                        summary.TaggingFailures++;
                        continue;
                    }
                }

                // Every other tag on the window is deleted, so each window ends with one tag.
                for (int d = 0; d < windowTags.Count; d++)
                {
                    IndependentTag duplicate = windowTags[d];
                    if (duplicate == null || !duplicate.IsValidObject || duplicate.Id == canonicalTag.Id)
                        continue;

                    try
                    {
                        doc.Delete(duplicate.Id);
                        summary.DuplicateTagsRemoved++;
                    }
                    catch
                    {
                    }
                }

                canonicalTagsByWindow[window.Id] = canonicalTag;
            }

            try
            {
                // Regenerates so tag boxes and head positions are current before obstacles are
                // measured.
                doc.Regenerate();
            }
            catch
            {
            }

            // The windows being tagged are left out of the obstacles. Placed tags are added as
            // obstacles with 1.5 mm of paper padding, and a tag within 1 mm of paper of its target
            // is left where it is.
            var obstacleExcludeIds = new HashSet<ElementId>(visibleWindowIds);
            List<AnnotationObstacle> obstacles = AnnotationPlacementUtils.CollectObstacles(doc, originalPlanView, obstacleExcludeIds);
            double obstaclePaddingFt = AnnotationPlacementUtils.PaperMmToModelFeet(originalPlanView, 1.5);
            double retainToleranceFt = AnnotationPlacementUtils.PaperMmToModelFeet(originalPlanView, 1.0);

            for (int i = 0; i < orderedWindows.Count; i++)
            {
                FamilyInstance window = orderedWindows[i] as FamilyInstance;
                if (window == null || !canonicalTagsByWindow.ContainsKey(window.Id))
                    continue;

                IndependentTag tag = canonicalTagsByWindow[window.Id];
                if (tag == null || !tag.IsValidObject)
                {
                    summary.TaggingFailures++;
                    continue;
                }

                if (!TryComputeWindowTagPlacement(doc, originalPlanView, window, tag, obstacles,
                        out XYZ targetPoint, out XYZ outwardNormal, out double offsetMm))
                {
                    summary.TaggingFailures++;
                    continue;
                }

                XYZ currentHead = GetTagCurrentHeadPoint(tag, originalPlanView);
                // A tag already within tolerance of its target is retained unmoved, with only its
                // leader turned off.
                if (currentHead != null && currentHead.DistanceTo(targetPoint) <= retainToleranceFt)
                {
                    TryDisableWindowTagLeader(tag);
                    summary.ExistingCorrectlyPositionedRetained++;
                }
                else
                {
                    if (!MoveWindowTagToPoint(doc, tag, targetPoint, currentHead))
                    {
                        summary.TaggingFailures++;
                        continue;
                    }

                    TryDisableWindowTagLeader(tag);
                    // After the move, the tag is stepped outward while it overlaps the host wall;
                    // the returned offset replaces the computed one only when the push moved it.
                    if (PushTagClearOfHostWall(doc, originalPlanView, window, tag, outwardNormal, offsetMm,
                            out double pushedOffsetMm, out _))
                    {
                        offsetMm = pushedOffsetMm;
                    }
                }

                // Buckets by final offset with a 0.5 mm tolerance: up to 230.5 counts as at 230,
                // from 349.5 as the maximum, and anything between as pushed. Retained tags are
                // bucketed by their computed offset.
                if (offsetMm <= 230.5)
                    summary.TagsPositionedAt230++;
                else if (offsetMm >= 349.5)
                    summary.TagsPushedToMaxOffset++;
                else
                    summary.TagsPushedBeyond230++;

                // The placed tag becomes an obstacle, so later windows score their positions
                // against it.
                AnnotationPlacementUtils.AddDynamicObstacle(obstacles, originalPlanView, tag, obstaclePaddingFt);
            }

            try
            {
                doc.Regenerate();
            }
            catch
            {
            }

            summary.FinalAiWindowTagCount = CountAiWindowTagsInView(doc, originalPlanView, preferredWindowTagType, preferredFamilyId);
            return true;
        }

        /// <summary>
        /// Checks that the tag type displays the Type Mark. It picks the first visible window whose
        /// type has a non-blank mark and uses that window's existing tag of the required family, or
        /// creates one. After regenerating, the tag text, brackets removed and case ignored, must
        /// equal the mark. Fails with a message when no probe, mark, placement or tag is available,
        /// or when the text differs.
        /// </summary>
        private static bool VerifyAiWindowTagDisplaysTypeMark(
            Document doc,
            ViewPlan originalPlanView,
            FamilySymbol preferredWindowTagType,
            List<FamilyInstance> visibleWindows,
            WindowTaggingSummary summary)
        {
            FamilyInstance probeWindow = null;
            for (int i = 0; i < visibleWindows.Count; i++)
            {
                FamilyInstance w = visibleWindows[i];
                if (w?.Symbol == null)
                    continue;
                string mark = NormalizeTypeMarkBrackets(GetParameterString(w.Symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK));
                if (!string.IsNullOrWhiteSpace(mark))
                {
                    probeWindow = w;
                    break;
                }
            }

            // When no window has a mark the first one is taken, and the blank-mark check below
            // then fails verification.
            if (probeWindow == null && visibleWindows.Count > 0)
                probeWindow = visibleWindows[0];

            if (probeWindow?.Symbol == null)
            {
                summary.TagVerificationMessage = "No probe window available for tag verify.";
                return false;
            }

            string expectedMark = NormalizeTypeMarkBrackets(GetParameterString(probeWindow.Symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK));
            if (string.IsNullOrWhiteSpace(expectedMark))
            {
                summary.TagVerificationMessage = "Probe window has blank Type Mark; cannot verify GalroLia_WindowTag_TypeMark.";
                return false;
            }

            ElementId aiFamilyId = preferredWindowTagType.Family != null ? preferredWindowTagType.Family.Id : ElementId.InvalidElementId;
            IndependentTag probeTag = null;
            bool createdProbe = false;

            Dictionary<ElementId, List<IndependentTag>> tagsGroupedByWindow = CollectWindowTagsGroupedByHost(doc, originalPlanView);
            if (tagsGroupedByWindow.ContainsKey(probeWindow.Id))
            {
                List<IndependentTag> existing = tagsGroupedByWindow[probeWindow.Id];
                for (int i = 0; i < existing.Count; i++)
                {
                    if (IsAiWindowTagType(existing[i], preferredWindowTagType, aiFamilyId))
                    {
                        probeTag = existing[i];
                        break;
                    }
                }
            }

            if (probeTag == null)
            {
                if (!TryComputeWindowTagPlacement(doc, originalPlanView, probeWindow, null, null,
                        out XYZ firstPoint, out _, out _))
                {
                    LocationPoint firstFallback = probeWindow.Location as LocationPoint;
                    firstPoint = firstFallback != null ? firstFallback.Point : null;
                }

                if (firstPoint == null)
                {
                    summary.TagVerificationMessage = "Could not resolve probe window placement.";
                    return false;
                }

                firstPoint = AnnotationPlacementUtils.ProjectPointToViewPlane(originalPlanView, firstPoint);
                probeTag = IndependentTag.Create(
                    doc,
                    preferredWindowTagType.Id,
                    originalPlanView.Id,
                    new Reference(probeWindow),
                    false,
                    TagOrientation.Horizontal,
                    firstPoint);
                createdProbe = probeTag != null;
            }

            if (probeTag == null)
            {
                summary.TagVerificationMessage = "Could not create probe AI window tag.";
                return false;
            }

            try
            {
                doc.Regenerate();
            }
            catch
            {
            }

            string displayed = "";
            try
            {
                displayed = probeTag.TagText;
            }
            catch
            {
                displayed = "";
            }

            bool ok = string.Equals(
                NormalizeTypeMarkBrackets(displayed),
                expectedMark,
                StringComparison.OrdinalIgnoreCase);

            summary.ProbeExpectedText = expectedMark;
            summary.ProbeDisplayedText = displayed ?? "";

            if (!ok)
            {
                summary.TagVerificationMessage =
                    "GalroLia_WindowTag_TypeMark does not appear to display Type Mark correctly";
                return false;
            }

            if (createdProbe)
            {
                // The probe tag is not counted as a created plan tag.
                summary.TagsCreated = 0;
            }

            return true;
        }

        /// <summary>
        /// Matches the required tag by exact type id, by the same family id, or by a family name
        /// that PluginLibraryManager accepts as a Type Mark window tag.
        /// </summary>
        private static bool IsAiWindowTagType(IndependentTag tag, FamilySymbol preferredWindowTagType, ElementId aiFamilyId)
        {
            if (tag == null || preferredWindowTagType == null)
                return false;

            if (tag.GetTypeId() == preferredWindowTagType.Id)
                return true;

            FamilySymbol tagSymbol = (tag.Document != null ? tag.Document.GetElement(tag.GetTypeId()) : null) as FamilySymbol;
            if (tagSymbol == null || tagSymbol.Family == null)
                return false;

            if (aiFamilyId != ElementId.InvalidElementId && tagSymbol.Family.Id == aiFamilyId)
                return true;

            return PluginLibraryManager.IsWindowTypeMarkTagFamily(tagSymbol.Family.Name);
        }

        /// <summary>
        /// Window Tags category test by built-in category value.
        /// </summary>
        private static bool IsWindowTagCategory(IndependentTag tag)
        {
            if (tag == null || tag.Category == null)
                return false;

            return tag.Category.Id.Value == (long)BuiltInCategory.OST_WindowTags;
        }

        /// <summary>
        /// Maps each tagged window id to its window-category tags in the view; tags of other
        /// categories, or tags whose host is not a window instance, are ignored.
        /// </summary>
        private static Dictionary<ElementId, List<IndependentTag>> CollectWindowTagsGroupedByHost(Document doc, View originalPlanView)
        {
            var tagsByHost = new Dictionary<ElementId, List<IndependentTag>>();
            if (doc == null || originalPlanView == null)
                return tagsByHost;

            IList<Element> tags = new FilteredElementCollector(doc, originalPlanView.Id)
                .OfClass(typeof(IndependentTag))
                .WhereElementIsNotElementType()
                .ToElements();

            for (int i = 0; i < tags.Count; i++)
            {
                IndependentTag tag = tags[i] as IndependentTag;
                if (tag == null || !IsWindowTagCategory(tag))
                    continue;

                ElementId hostId = AnnotationPlacementUtils.GetTaggedLocalElementId(tag);
                if (hostId == null || hostId == ElementId.InvalidElementId)
                    continue;

                FamilyInstance host = doc.GetElement(hostId) as FamilyInstance;
                if (host == null || host.Category == null || host.Category.Id.Value != (long)BuiltInCategory.OST_Windows)
                    continue;

                if (!tagsByHost.ContainsKey(hostId))
                    tagsByHost[hostId] = new List<IndependentTag>();

                tagsByHost[hostId].Add(tag);
            }

            return tagsByHost;
        }

        /// <summary>
        /// Returns the first tag of the required family, else the first tag in the list, else null
        /// for an empty list.
        /// </summary>
        private static IndependentTag SelectCanonicalAiWindowTag(FamilyInstance window, List<IndependentTag> windowTags, FamilySymbol preferredWindowTagType, ElementId aiFamilyId)
        {
            if (windowTags == null || windowTags.Count == 0)
                return null;

            for (int i = 0; i < windowTags.Count; i++)
            {
                if (IsAiWindowTagType(windowTags[i], preferredWindowTagType, aiFamilyId))
                    return windowTags[i];
            }

            return windowTags[0];
        }

        /// <summary>
        /// Counts the window-category tags of the required family in the plan; an error returns the
        /// count reached so far.
        /// </summary>
        private static int CountAiWindowTagsInView(Document doc, ViewPlan planView, FamilySymbol preferredWindowTagType, ElementId aiFamilyId)
        {
            int count = 0;
            if (doc == null || planView == null)
                return 0;

            try
            {
                IList<Element> tags = new FilteredElementCollector(doc, planView.Id)
                    .OfClass(typeof(IndependentTag))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < tags.Count; i++)
                {
                    IndependentTag tag = tags[i] as IndependentTag;
                    if (tag != null && IsWindowTagCategory(tag) && IsAiWindowTagType(tag, preferredWindowTagType, aiFamilyId))
                        count++;
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Computes a tag point on the wall centreline at the window, pushed out along the wall
        /// normal on the side the window faces. With obstacles, the opposite side wins only if the
        /// primary score exceeds its score by more than the squared 3 mm paper margin. The offset
        /// comes from ComputeWallClearOffsetMm (230 to 350 mm), and the point is projected to the
        /// plan. Returns false when no centre or normal is found.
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
                return false;

            if (!TryGetWindowWallCentreAndNormal(window, out XYZ wallCentre, out XYZ wallNormal))
                return false;

            wallCentre = AnnotationPlacementUtils.ProjectPointToViewPlane(planView, wallCentre);
            wallNormal = FlattenNormalize(wallNormal);
            if (wallNormal == null)
                return false;

            XYZ primaryNormal = wallNormal;
            XYZ facing = FlattenNormalize(window.FacingOrientation);
            if (facing != null)
            {
                double facingDot = facing.DotProduct(wallNormal);
                // Chooses whichever of the normal and its negation points more along the window
                // facing.
                primaryNormal = facing.DotProduct(wallNormal.Negate()) > facingDot ? wallNormal.Negate() : wallNormal;
            }

            XYZ oppositeNormal = primaryNormal.Negate();
            double baseOffsetFt = WindowTagOffsetMm / MmPerFoot;
            XYZ primaryPoint = wallCentre + primaryNormal * baseOffsetFt;
            XYZ oppositePoint = wallCentre + oppositeNormal * baseOffsetFt;

            chosenNormal = primaryNormal;
            finalPoint = primaryPoint;

            if (obstacles != null)
            {
                ElementId hostWallId = ElementId.InvalidElementId;
                Wall hostWall = window.Host as Wall;
                if (hostWall != null)
                    hostWallId = hostWall.Id;

                ElementId selfId = existingTag != null ? existingTag.Id : ElementId.InvalidElementId;
                double primaryScore = ScoreWindowCandidate(planView, primaryPoint, obstacles, window.Id, hostWallId, selfId);
                double oppositeScore = ScoreWindowCandidate(planView, oppositePoint, obstacles, window.Id, hostWallId, selfId);
                double switchMargin = AnnotationPlacementUtils.PaperMmToModelFeet(planView, 3.0);
                switchMargin *= switchMargin;

                if (primaryScore > oppositeScore + switchMargin)
                {
                    chosenNormal = oppositeNormal;
                    finalPoint = oppositePoint;
                }
            }

            offsetMm = ComputeWallClearOffsetMm(planView, window, existingTag, chosenNormal);
            finalPoint = wallCentre + chosenNormal * (offsetMm / MmPerFoot);
            finalPoint = AnnotationPlacementUtils.ProjectPointToViewPlane(planView, finalPoint);
            return finalPoint != null && chosenNormal != null;
        }

        /// <summary>
        /// Offset from the wall centreline that clears half the wall plus half the tag depth (at
        /// least 4 mm of paper), rounded up to 25 mm steps and kept within 230 to 350 mm. Half wall
        /// 150 mm plus clearance 120 mm = 270 mm → ceil(270 / 25) × 25 = 275 mm; 200 mm becomes
        /// 230; 400 mm is capped at 350. Without a wall host or a normal it is 230.
        /// </summary>
        private static double ComputeWallClearOffsetMm(ViewPlan planView, FamilyInstance window, IndependentTag existingTag, XYZ outwardNormal)
        {
            double defaultOffsetMm = WindowTagOffsetMm;
            Wall hostWall = window != null ? window.Host as Wall : null;
            if (hostWall == null || planView == null || outwardNormal == null)
                return defaultOffsetMm;

            double halfWallFt = 0.0;
            try
            {
                halfWallFt = hostWall.Width * 0.5;
            }
            catch
            {
                halfWallFt = 0.0;
            }

            double tagClearFt = AnnotationPlacementUtils.PaperMmToModelFeet(planView, 4.0);

            if (existingTag != null)
            {
                BoundingBoxXYZ tagBox = null;
                try
                {
                    tagBox = existingTag.get_BoundingBox(planView);
                }
                catch
                {
                }

                if (tagBox != null)
                {
                    XYZ size = tagBox.Max - tagBox.Min;
                    XYZ absSize = new XYZ(Math.Abs(size.X), Math.Abs(size.Y), 0);
                    // Depth of the tag box along the normal: the larger of half its signed
                    // projection and a quarter of its absolute projected size.
                    double projectedExtent = Math.Abs(absSize.X * Math.Abs(outwardNormal.X) + absSize.Y * Math.Abs(outwardNormal.Y));
                    double halfDepth = Math.Max(
                        Math.Abs(size.X * outwardNormal.X + size.Y * outwardNormal.Y) * 0.5,
                        projectedExtent * 0.25);
                    if (halfDepth > tagClearFt)
                        tagClearFt = halfDepth;
                }
            }

            double requiredMm = (halfWallFt + tagClearFt) * MmPerFoot;
            if (requiredMm <= WindowTagOffsetMm)
                return WindowTagOffsetMm;

            double steppedMm = Math.Ceiling(requiredMm / WindowTagClearStepMm) * WindowTagClearStepMm;
            if (steppedMm < WindowTagOffsetMm)
                steppedMm = WindowTagOffsetMm;
            if (steppedMm > WindowTagMaximumOffsetMm)
                steppedMm = WindowTagMaximumOffsetMm;

            return steppedMm;
        }

        /// <summary>
        /// Finds the point on the host wall's location curve nearest the window insertion point,
        /// and the wall's horizontal normal: BasisZ × wall direction for straight walls, else the
        /// window facing. Without a wall, the insertion point or bounding-box centre and the facing
        /// are used.
        /// </summary>
        private static bool TryGetWindowWallCentreAndNormal(FamilyInstance window, out XYZ wallCentrePointAtWindow, out XYZ wallNormal)
        {
            wallCentrePointAtWindow = null;
            wallNormal = null;

            if (window == null)
                return false;

            LocationPoint windowLocation = window.Location as LocationPoint;
            XYZ windowPoint = windowLocation != null ? windowLocation.Point : null;
            Wall hostWall = window.Host as Wall;
            LocationCurve wallLocation = hostWall != null ? hostWall.Location as LocationCurve : null;

            if (hostWall != null && wallLocation != null && wallLocation.Curve != null && windowPoint != null)
            {
                try
                {
                    IntersectionResult projection = wallLocation.Curve.Project(windowPoint);
                    if (projection != null && projection.XYZPoint != null)
                        wallCentrePointAtWindow = projection.XYZPoint;
                }
                catch
                {
                }

                // When projecting onto the curve fails, the insertion point is used.
                if (wallCentrePointAtWindow == null)
                    wallCentrePointAtWindow = windowPoint;

                Line wallLine = wallLocation.Curve as Line;
                if (wallLine != null)
                {
                    XYZ wallDirection = FlattenNormalize(wallLine.GetEndPoint(1) - wallLine.GetEndPoint(0));
                    if (wallDirection != null)
                        wallNormal = FlattenNormalize(XYZ.BasisZ.CrossProduct(wallDirection));
                }

                if (wallNormal == null)
                    wallNormal = FlattenNormalize(window.FacingOrientation);

                return wallCentrePointAtWindow != null && wallNormal != null;
            }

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
                    windowPoint = (bb.Min + bb.Max) * 0.5;
            }

            wallCentrePointAtWindow = windowPoint;
            wallNormal = FlattenNormalize(window.FacingOrientation);
            return wallCentrePointAtWindow != null && wallNormal != null;
        }

        /// <summary>
        /// Scores a box of 8 by 4 mm of paper either side of the point, as converted by
        /// PaperMmToModelFeet, against the obstacles through the shared overlap scorer, passing the
        /// window, host wall and tag ids along. A null view or point scores double.MaxValue.
        /// </summary>
        private static double ScoreWindowCandidate(ViewPlan view, XYZ point, List<AnnotationObstacle> obstacles, ElementId hostId, ElementId hostWallId, ElementId selfId)
        {
            if (view == null || point == null)
                return double.MaxValue;

            double halfWidthFt = AnnotationPlacementUtils.PaperMmToModelFeet(view, 8.0);
            double halfHeightFt = AnnotationPlacementUtils.PaperMmToModelFeet(view, 4.0);
            double u = AnnotationPlacementUtils.GetViewU(view, point);
            double v = AnnotationPlacementUtils.GetViewV(view, point);

            return AnnotationPlacementUtils.ScoreOverlap(
                view,
                u - halfWidthFt,
                u + halfWidthFt,
                v - halfHeightFt,
                v + halfHeightFt,
                obstacles,
                hostId,
                hostWallId,
                selfId,
                true);
        }

        /// <summary>
        /// Steps a tag outward by 25 mm, regenerating and retesting after each move, until its box
        /// no longer overlaps the host wall's box in plan or it reaches 350 mm, where it is fixed
        /// as a fallback. From 230 it tries 255, 280, 305, 330 and then 350 (capped). Returns true
        /// when it moved the tag, false when no move was needed or the inputs are unusable.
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
                return false;

            Wall hostWall = window.Host as Wall;
            if (hostWall == null)
                return false;

            if (!TryGetWindowWallCentreAndNormal(window, out XYZ wallCentre, out _))
                return false;

            wallCentre = AnnotationPlacementUtils.ProjectPointToViewPlane(planView, wallCentre);
            outwardNormal = FlattenNormalize(outwardNormal);
            if (outwardNormal == null)
                return false;

            double offsetMm = Math.Max(startOffsetMm, WindowTagOffsetMm);
            bool moved = false;

            // The 0.01 mm tolerances absorb floating-point error around the 350 mm limit.
            while (offsetMm <= 350.01)
            {
                try
                {
                    doc.Regenerate();
                }
                catch
                {
                }

                // Tested before any move, so a tag already clear of the wall stays where it is.
                if (!TagBoundingBoxIntersectsHostWall(planView, tag, hostWall))
                {
                    appliedOffsetMm = offsetMm;
                    return moved;
                }

                if (offsetMm >= 349.99)
                {
                    appliedOffsetMm = WindowTagMaximumOffsetMm;
                    maxFallback = true;
                    XYZ maxPoint = wallCentre + outwardNormal * (WindowTagMaximumOffsetMm / MmPerFoot);
                    maxPoint = AnnotationPlacementUtils.ProjectPointToViewPlane(planView, maxPoint);
                    XYZ maxHead = GetTagCurrentHeadPoint(tag, planView);
                    MoveWindowTagToPoint(doc, tag, maxPoint, maxHead);
                    TryDisableWindowTagLeader(tag);
                    return true;
                }

                offsetMm += WindowTagClearStepMm;
                if (offsetMm > WindowTagMaximumOffsetMm)
                    offsetMm = WindowTagMaximumOffsetMm;

                XYZ nextPoint = wallCentre + outwardNormal * (offsetMm / MmPerFoot);
                nextPoint = AnnotationPlacementUtils.ProjectPointToViewPlane(planView, nextPoint);
                XYZ currentHead = GetTagCurrentHeadPoint(tag, planView);
                MoveWindowTagToPoint(doc, tag, nextPoint, currentHead);
                TryDisableWindowTagLeader(tag);
                moved = true;
                appliedOffsetMm = offsetMm;
            }

            maxFallback = true;
            appliedOffsetMm = WindowTagMaximumOffsetMm;
            return true;
        }

        /// <summary>
        /// Overlap test of the tag's and wall's view-specific boxes, projected into the plan's 2D
        /// coordinates; a missing box or a failed projection counts as no overlap.
        /// </summary>
        private static bool TagBoundingBoxIntersectsHostWall(ViewPlan planView, IndependentTag tag, Wall hostWall)
        {
            if (planView == null || tag == null || hostWall == null)
                return false;

            BoundingBoxXYZ tagBox = null;
            BoundingBoxXYZ wallBox = null;

            try
            {
                tagBox = tag.get_BoundingBox(planView);
            }
            catch
            {
            }

            try
            {
                wallBox = hostWall.get_BoundingBox(planView);
            }
            catch
            {
            }

            if (tagBox == null || wallBox == null)
                return false;

            if (!AnnotationPlacementUtils.TryGetProjectedBox(planView, tagBox, out double tagMinU, out double tagMaxU, out double tagMinV, out double tagMaxV))
                return false;

            if (!AnnotationPlacementUtils.TryGetProjectedBox(planView, wallBox, out double wallMinU, out double wallMaxU, out double wallMinV, out double wallMaxV))
                return false;

            return AnnotationPlacementUtils.BoxesOverlap(tagMinU, tagMaxU, tagMinV, tagMaxV, wallMinU, wallMaxU, wallMinV, wallMaxV);
        }

        /// <summary>
        /// Head position of the tag, or else the centre of its view box, or else of its model box,
        /// whichever is available first; null when none is.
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
        /// Sets the tag head position directly. If that throws, the whole tag is moved by the
        /// difference from its current head, and a move under 1e-9 ft counts as done. Returns false
        /// when neither works.
        /// </summary>
        private static bool MoveWindowTagToPoint(Document doc, IndependentTag tag, XYZ point, XYZ currentHead)
        {
            if (doc == null || tag == null || point == null)
                return false;

            try
            {
                tag.TagHeadPosition = point;
                return true;
            }
            catch
            {
            }

            if (currentHead == null)
                currentHead = GetTagCurrentHeadPoint(tag, null);

            if (currentHead == null)
                return false;

            XYZ delta = point - currentHead;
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
        /// Turns the leader off when there is one; errors are ignored.
        /// </summary>
        private static void TryDisableWindowTagLeader(IndependentTag tag)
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
        /// Tagging block for the log, followed by the tag-load diagnostics when there are any.
        /// </summary>
        private static void AppendWindowTaggingSummary(StringBuilder log, WindowTaggingSummary summary)
        {
            if (log == null || summary == null)
                return;

            log.AppendLine("WINDOW V2 AUTO-TAGGING");
            log.AppendLine("----------------------");
            log.AppendLine("requiredWindowTagFamily=" + summary.RequiredTagFamilyName);
            log.AppendLine("aiWindowTagAlreadyLoaded=" + (summary.AiWindowTagAlreadyLoaded ? "Yes" : "No"));
            log.AppendLine("aiWindowTagLoadedFrom=" + summary.AiTagLoadedFrom);
            log.AppendLine("internalLoadedFamilyName=" + summary.InternalLoadedFamilyName);
            log.AppendLine("tagTextVerificationPassed=" + (summary.TagTextVerificationPassed ? "Yes" : "No"));
            log.AppendLine("tagVerificationMessage=" + summary.TagVerificationMessage);
            log.AppendLine("originalPlan=" + summary.OriginalPlanName);
            log.AppendLine("windowsVisibleInOriginalPlan=" + summary.WindowsVisibleInPlan);
            log.AppendLine("existingWindowTagsConverted=" + summary.ExistingTagsConverted);
            log.AppendLine("duplicateWindowTagsRemoved=" + summary.DuplicateTagsRemoved);
            log.AppendLine("missingAiWindowTagsCreated=" + summary.TagsCreated);
            log.AppendLine("tagsPositionedAt230Mm=" + summary.TagsPositionedAt230);
            log.AppendLine("tagsPushedBeyond230Mm=" + summary.TagsPushedBeyond230);
            log.AppendLine("maximumOffsetFallbacks=" + summary.TagsPushedToMaxOffset);
            log.AppendLine("existingCorrectlyPositionedRetained=" + summary.ExistingCorrectlyPositionedRetained);
            log.AppendLine("failedTagPlacements=" + summary.TaggingFailures);
            log.AppendLine("finalAiWindowTagsInOriginalPlan=" + summary.FinalAiWindowTagCount);
            log.AppendLine("taggingSkippedNoType=" + (summary.TaggingSkippedNoType ? "Yes" : "No"));
            log.AppendLine("taggingSkippedNotPlan=" + (summary.TaggingSkippedNotPlan ? "Yes" : "No"));
            if (!string.IsNullOrEmpty(summary.TagLoadDiagnostics))
            {
                log.AppendLine("TAG LOAD DIAGNOSTICS");
                log.AppendLine(summary.TagLoadDiagnostics);
            }
        }
    }
}
