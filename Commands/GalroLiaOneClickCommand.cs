using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Shared.Licensing;
using RevitAIPlugin.UI;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Manual transaction mode lets the batch open its own Transaction objects, as it does for
    /// curtain-wall registration and marker cleanup, while the commands it invokes are called
    /// directly on the same document.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class GalroLiaOneClickCommand : IExternalCommand
    {
        /// <summary>
        /// Version tag written into the report header as OneClickVersion=, so a saved report can be
        /// matched to the stage layout that produced it.
        /// </summary>
        public const string OneClickVersion = "2";
        /// <summary>
        /// Both report file names are joined onto a RevitAIPlugin folder under the user's temp path
        /// by GetReportPath and GetDetailReportPath; each run overwrites the files left by the
        /// previous run.
        /// </summary>
        private const string ReportFileName = "GalroLiaOneClick.txt";
        private const string DetailReportFileName = "GalroLiaOneClick.Detail.txt";

        /// <summary>When true, write GalroLiaOneClick.txt, detail report, and runtime/subsystem audits.</summary>
        public static bool DetailedDiagnostics;
        /// <summary>
        /// Per-section record of vertical datums in millimetres, captured once before and once
        /// after strip foundation creation; AppendSectionVerticalStabilityAudit pairs the two
        /// captures by SectionViewId. Values that are never set stay NaN, which FormatMm prints as
        /// an empty field.
        /// </summary>
        private sealed class SectionVerticalSnapshot
        {
            /// <summary>
            /// Numeric value of the section view id, used as the dictionary key when before and
            /// after snapshots are matched.
            /// </summary>
            public long SectionViewId;
            public long SlabElementId; // 0 when not resolved
            public string SectionName = string.Empty;
            /// <summary>
            /// Set from the highest build-up origin Z; TopAnchorZMm holds the same value, and
            /// BuildUpBottomMm is that value minus 250 mm.
            /// </summary>
            public double SlabUndersideZMm = double.NaN;
            public double TopAnchorZMm = double.NaN;
            public double BuildUpBottomMm = double.NaN;
            /// <summary>
            /// Location points of view-owned family instances whose Mark carries a slab build-up
            /// marker, in collector order; the stability audit compares them index by index, so a
            /// change of order between captures also counts as movement.
            /// </summary>
            public List<XYZ> BuildUpOrigins = new List<XYZ>();
            /// <summary>
            /// The ground datum comes from the project ground elevation, and the two band fields
            /// are always written as datum plus and minus 150 mm by
            /// CaptureSectionVerticalSnapshots.
            /// </summary>
            public double GroundDatumZMm = double.NaN;
            public double GroundBandTopMm = double.NaN;
            public double GroundBandBottomMm = double.NaN;
            /// <summary>
            /// Footing extents span every wall foundation in the document, not only those seen in
            /// this section, so all snapshots of one capture carry the same two values.
            /// </summary>
            public double FootingTopMm = double.NaN;
            public double FootingBottomMm = double.NaN;
        }

        /// <summary>
        /// Entry point from the ribbon: it runs ExecuteLicensed only after GalroLiaLicenseGate
        /// confirms a license, and otherwise returns Cancelled with a short message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Returning here happens before any report, prompt, context or model change exists, so
            // nothing has to be undone.
            if (!GalroLiaLicenseGate.EnsureLicensed(commandData))
            {
                message = "GalroLia is not licensed.";
                return Result.Cancelled;
            }

            return ExecuteLicensed(commandData, ref message, elements);
        }

        /// <summary>
        /// Runs the whole batch. It returns Failed when there is no active project document, when
        /// the title block cannot be settled, or when an exception escapes the stage sequence. It
        /// returns Cancelled when the setup window is dismissed, and Succeeded otherwise, even when
        /// individual subsystems failed or were skipped.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The null-conditional operator guards a null commandData; a null ActiveUIDocument
            // means no document is open in the UI.
            UIDocument uidoc = commandData?.Application.ActiveUIDocument;
            if (uidoc == null)
            {
                message = "No active document.";
                return Result.Failed;
            }

            Document doc = uidoc.Document;
            // Family documents are rejected here, before preflight runs, because every later stage
            // reads project views, rooms and sheets.
            if (doc == null || doc.IsFamilyDocument)
            {
                message = "Open a project document.";
                return Result.Failed;
            }

            UIApplication uiApp = commandData.Application;
            // The starting view is kept by id so the batch can return to it at the end;
            // InvalidElementId marks that there is no view to return to.
            View originalActiveView = uidoc.ActiveView;
            ElementId originalActiveViewId = originalActiveView != null ? originalActiveView.Id : ElementId.InvalidElementId;

            // Preflight runs before the setup window so the dialog can offer floor plans with
            // their eligibility and the candidate sections; both lists are reused later for the
            // eligibility audit and the rejected-source count.
            List<GalroLiaOneClickPreflight.FloorPlanEligibility> floorRows =
                GalroLiaOneClickPreflight.EvaluateFloorPlans(doc);
            List<GalroLiaOneClickPreflight.SectionCandidate> sectionRows =
                GalroLiaOneClickPreflight.DiscoverArchitecturalSections(doc);

            GalroLiaOneClickContext.SetupChoices choices;
            // A false return or a null choices object both mean the dialog was closed without
            // confirming; the model has not been touched at this point.
            if (!GalroLiaOneClickSetupWindow.TryShow(doc, floorRows, sectionRows, out choices) || choices == null)
            {
                return Result.Cancelled;
            }

            // Standard = managed GALROLIA Standard title block.
            // Custom = existing user-selected title-block FamilySymbol in choices.SelectedTitleBlockTypeId.
            if (GalroLiaSheetStyleSelection.IsStandardStyle(choices.SheetStyle))
            {
                // For the Standard style the managed title block is loaded or found, and its
                // symbol then replaces whatever id the dialog held, so the report and every later
                // stage read the standard symbol's id and a fixed label.
                if (!GalroLiaSheetStyleSelection.TryResolveStandardTitleBlock(
                        doc,
                        out FamilySymbol standardStyleSymbol,
                        out string standardStyleError,
                        out string standardResolveSource))
                {
                    message = "GALROLIA Standard title block failed to load: " + standardStyleError;
                    TaskDialog.Show("GALROLIA", message);
                    return Result.Failed;
                }

                // Overwriting the id here also covers the case where the dialog held a custom id
                // while the Standard style was chosen.
                choices.SelectedTitleBlockTypeId = standardStyleSymbol.Id;
                choices.TitleBlockLabel = "GALROLIA Standard — 30 x 42 Landscape";
            }
            else if (choices.SelectedTitleBlockTypeId == null ||
                     choices.SelectedTitleBlockTypeId == ElementId.InvalidElementId)
            {
                // The Custom style requires a picked title-block type; a null or invalid id stops
                // the batch before any report or model change.
                message = "Custom title block was not selected.";
                TaskDialog.Show("GALROLIA", message);
                return Result.Failed;
            }

            // Single report buffer shared by every stage. When DetailedDiagnostics is on, each
            // Flush rewrites the file from the whole buffer, so the file on disk always holds
            // everything written so far, even if a later stage hangs.
            StringBuilder report = new StringBuilder();
            // Resolving the path also creates the temp report folder, so later writes do not need
            // to check for it.
            string reportPath = GetReportPath();
            DateTime started = DateTime.Now;
            // Times the whole batch for TotalMs. The per-stage counters below start at zero and
            // are printed as they stand, so only stages that assign their own elapsed time show a
            // nonzero value.
            Stopwatch oneClickStopwatch = Stopwatch.StartNew();
            long preflightMs = 0;
            long floorPlansMs = 0;
            long doorMs = 0;
            long windowMs = 0;
            long curtainMs = 0;
            long markerCleanupMs = 0;
            long elevationMs = 0;
            long sectionMs = 0;
            long roofMs = 0;
            long foundationMs = 0;
            long groundSlabMs = 0;
            long specNotesMs = 0;
            long sheetAiMs = 0;
            long brandingMs = 0;

            report.AppendLine("GALROLIA ONE CLICK");
            report.AppendLine("====================");
            report.AppendLine();
            // Assembly identity lines go only into diagnostic reports; the document title,
            // timestamp, starting view and version below are always buffered.
            if (DetailedDiagnostics)
            {
                AppendRuntimeIdentity(report);
            }
            report.AppendLine("Document=" + doc.Title);
            report.AppendLine("Timestamp=" + started.ToString("yyyy-MM-dd HH:mm:ss"));
            report.AppendLine("OriginalActiveView=" + (originalActiveView != null ? (originalActiveView.Name ?? "") : ""));
            report.AppendLine("OneClickVersion=" + OneClickVersion);
            report.AppendLine();
            // Without DetailedDiagnostics, Flush does nothing, and the buffered text never reaches
            // disk; the summary writer then writes only the user summary.
            Flush(reportPath, report);

            // Plans come back ordered by level elevation, lowest first, so firstPlan is the lowest
            // selected level. Sections come back ordered by name, with registered presentation
            // sources removed.
            List<ViewPlan> plans = ResolveSelectedPlans(doc, choices);
            List<ViewSection> archSections = ResolveSelectedSections(doc, choices);
            Autodesk.Revit.DB.ViewPlan sitePlanView = null;
            // The site plan is only looked up and never processed; WriteSitePlanPolicy reports it
            // as plotted as-is. A selected id that does not resolve to a ViewPlan leaves
            // sitePlanView null.
            if (choices.IncludeSitePlan && choices.SelectedSitePlanId != null &&
                choices.SelectedSitePlanId != ElementId.InvalidElementId)
            {
                sitePlanView = doc.GetElement(choices.SelectedSitePlanId) as ViewPlan;
            }

            // firstPlan is the view activated before the door, window, curtain-wall, elevation and
            // sheeting stages. With no plan selected it is null, and the elevation stage then
            // fails with noSelectedFloorPlanForElevationAI.
            ViewPlan firstPlan = plans.Count > 0 ? plans[0] : null;
            int sourcesRejected = 0;
            // Counts discovered section candidates that preflight did not flag as architectural;
            // e.g. three candidates with one architectural gives 2. The count is only reported.
            for (int rf = 0; rf < sectionRows.Count; rf++)
            {
                if (!sectionRows[rf].IsArchitectural)
                {
                    sourcesRejected++;
                }
            }

            // The eligibility rows printed here are the preflight results for every evaluated
            // plan, not just the plans that were selected.
            WriteFloorEligibilityAudit(report, floorRows);
            WriteSitePlanPolicy(report, sitePlanView, choices);
            Flush(reportPath, report);

            report.AppendLine("PREFLIGHT / SETUP");
            report.AppendLine("-----------------");
            report.AppendLine("IncludeSitePlan=" + (choices.IncludeSitePlan ? "yes" : "no"));
            report.AppendLine("SelectedSitePlan=" + (sitePlanView != null ? (sitePlanView.Name ?? "") : ""));
            report.AppendLine("selectedFloorPlans=" + plans.Count);
            for (int i = 0; i < plans.Count; i++)
            {
                ViewPlan vp = plans[i];
                Level lvl = vp.GenLevel;
                report.AppendLine("  plan=" + vp.Name + " level=" + (lvl != null ? (lvl.Name ?? "") : ""));
            }

            report.AppendLine("SelectedArchitecturalSections=" + archSections.Count);
            // Null section names become empty entries in the joined list, so two unnamed sections
            // print as ", ".
            report.AppendLine("SectionNames=" + string.Join(", ", archSections.Select(s => s.Name ?? "").ToArray()));
            report.AppendLine("PresentationSourceViewsRejected=" + sourcesRejected);
            report.AppendLine(
                "TitleBlock=" + choices.TitleBlockLabel +
                " id=" + (choices.SelectedTitleBlockTypeId != null
                    ? GalroLiaElementIdCompat.GetValue(choices.SelectedTitleBlockTypeId).ToString()
                    : ""));
            // Title-block family, type, branding mode and whether the standard family is loaded
            // are only resolved for diagnostic reports; the title-block id is already on the line
            // above.
            if (DetailedDiagnostics)
            {
                report.AppendLine(
                    "SheetStyle=" + (GalroLiaSheetStyleSelection.IsCustomStyle(choices.SheetStyle) ? "Custom" : "Standard"));

                // The id can point to an element that is not a FamilySymbol; family and type then
                // print empty, and the branding mode is resolved from two empty strings.
                FamilySymbol selectedTitleSymbol = null;
                if (choices.SelectedTitleBlockTypeId != null && choices.SelectedTitleBlockTypeId != ElementId.InvalidElementId)
                {
                    selectedTitleSymbol = doc.GetElement(choices.SelectedTitleBlockTypeId) as FamilySymbol;
                }

                string titleFam = selectedTitleSymbol != null && selectedTitleSymbol.Family != null
                    ? selectedTitleSymbol.Family.Name
                    : "";
                string titleTy = selectedTitleSymbol != null ? (selectedTitleSymbol.Name ?? "") : "";
                report.AppendLine("TitleBlockFamily=" + titleFam);
                report.AppendLine("TitleBlockType=" + titleTy);
                // The branding mode is derived from the family and type names only, which is why
                // it is resolved after both names are read.
                GalroLiaSheetBrandingMode brBranding =
                    GalroLiaSheetBrandingModeResolver.ResolveForTitleBlock(titleFam, titleTy);
                report.AppendLine("BrandingMode=" + brBranding);
                report.AppendLine(
                    "StandardRfaLoaded=" +
                    (GalroLiaStandardSheetService.IsGalroLiaStandardBrandedTitleBlock(titleFam, titleTy)
                        ? "yes"
                        : "no"));
            }
            report.AppendLine("DoorWindowCodeMode=" + choices.DoorWindowCodeMode);
            report.AppendLine("EnsureSiteGround=" + choices.EnsureSiteGround);
            report.AppendLine("RoofOption=" + choices.RoofOption);
            report.AppendLine("FoundationOption=" + choices.FoundationOption);
            report.AppendLine();
            Flush(reportPath, report);

            // Subsystem names go into these lists in stage order. The same name can be added more
            // than once, so the FINAL block prints them through Distinct.
            List<string> successful = new List<string>();
            List<string> failed = new List<string>();
            List<string> cancelled = new List<string>();
            // Set only in the outer catch; it decides the command's return value and the Fatal
            // flag of the user summary.
            bool fatalFailure = false;
            int succ = 0;
            int fail = 0;

            int cwElevations = 0;
            int sectionsEnhanced = 0;
            int sectionsFailed = 0;
            int roofSectionsProcessed = 0;
            string resultsRoofTypeNote = string.Empty;
            // -1 marks that no strip foundation run took place, as distinct from a run that
            // qualified zero walls.
            int foundationQualifiedWalls = -1;
            string foundationResult = string.Empty;
            int specNotesUpdated = 0;
            int resultsSpecNotesUpdated = 0;
            int cwPresentations = 0;

            // Module results default to Failed and are overwritten by their stages. If an
            // exception aborts the sequence first, the summary written in the catch reports
            // modules that were never reached from these defaults.
            Result doorSummary = Result.Failed;
            Result windowSummary = Result.Failed;
            Result curtainSummary = Result.Failed;
            Result shRes = Result.Failed;
            int elevationsStyled = 0;
            // Counted once before any stage runs; the SHEETING stage counts again just before
            // SheetingAI, so its delta only covers that stage.
            int sheetsBefore = CountGalroLiaSheets(doc);
            int sheetsAfter = sheetsBefore;
            string siteGroundStatus = "Skipped";
            int roomsFound = 0;
            int roomsDimensioned = 0;
            int roomsSkippedByDesign = 0;
            string resultsSkippedText = string.Empty;
            List<string> resultsFloorNames = new List<string>();
            List<string> resultsElevationNames = new List<string>();
            List<string> irregularRoomSkipped = new List<string>();

            // The main window handle becomes the owner of the working prompt. Any failure reading
            // it is ignored, and the prompt is then shown with IntPtr.Zero as owner.
            IntPtr promptOwner = IntPtr.Zero;
            try
            {
                if (uiApp != null)
                {
                    promptOwner = uiApp.MainWindowHandle;
                }
            }
            catch
            {
            }

            // The working prompt opens before the context starts and closes in the outermost
            // finally, so it is removed on every path out of the batch, including a fatal
            // exception.
            GalroLiaUi.ShowWorking("Please wait while GalroLia is working...", promptOwner);
            // Two nested try blocks: the inner one tears down hooks and context, and the outer one
            // closes the prompt after that teardown.
            try
            {
            // Starts the one-click context with the setup choices; End is called in the inner
            // finally, and the issue records collected in between feed the summary and the results
            // window.
            GalroLiaOneClickContext.Begin(choices, true);
            // Cleared at the start of every run; its LastAuditBlock is later copied into the
            // diagnostic report by WriteUserFacingProjectSummary.
            GalroLiaDuplicateMarkAudit.Reset();
            // Quiet hooks stay subscribed on the UI application only for this run and are
            // unsubscribed in the inner finally, whatever happens in between.
            GalroLiaOneClickQuietHooks.Subscribe(uiApp);

            // Everything from here to the completion windows sits in one try. Stage-level catches
            // keep most errors local, and anything that still escapes is recorded as fatal.
            try
            {
                report.AppendLine("MODEL PREPARATION");
                report.AppendLine("-----------------");

                    // Site ground is created only when requested and no topography exists yet; an
                    // existing surface is reported as Existing and never duplicated.
                    if (choices.EnsureSiteGround)
                    {
                        // The Existing case writes the same block shape as the created case, with
                        // Runs=1, so every SITE / GROUND block has the same fields.
                        if (SiteGroundHelper.HasProjectTopography(doc))
                        {
                            siteGroundStatus = "Existing";
                            GalroLiaOneClickContext.RecordInfo("SiteGround", "A topography surface already exists. No new site ground created.");
                            report.AppendLine("SITE / GROUND");
                            report.AppendLine("-------------");
                            report.AppendLine("Requested=yes");
                            report.AppendLine("ExistingTopography=yes");
                            report.AppendLine("Created=no");
                            report.AppendLine("Result=Existing");
                            report.AppendLine("Runs=1");
                        }
                        else
                        {
                            // No report builder is passed, so InvokeStableCommand records the
                            // result in the lists and context but writes no Result lines; the
                            // block below is written instead.
                            Result groundRes = InvokeStableCommand(uidoc, commandData, elements, firstPlan, new SiteGroundCommand(), "SiteGround", successful, failed, cancelled, null, false);
                            // Success is judged by topography existing afterwards: a command that
                            // reports failure but leaves a surface behind still shows Created.
                            bool createdGround = SiteGroundHelper.HasProjectTopography(doc);
                            siteGroundStatus = createdGround ? "Created" : StatusWord(groundRes);
                            report.AppendLine("SITE / GROUND");
                            report.AppendLine("-------------");
                            report.AppendLine("Requested=yes");
                            report.AppendLine("ExistingTopography=no");
                            report.AppendLine("Created=" + (createdGround ? "yes" : "no"));
                            report.AppendLine("Result=" + siteGroundStatus);
                            report.AppendLine("Runs=1");
                        }
                    }
                    else
                    {
                        // Declining site ground is recorded only in the report and the status
                        // text, not as a context issue.
                        siteGroundStatus = "Skipped by user";
                        report.AppendLine("SITE / GROUND");
                        report.AppendLine("-------------");
                        report.AppendLine("Requested=no");
                        report.AppendLine("Result=Skipped by user");
                        report.AppendLine("Runs=0");
                    }

                    // --- FOUNDATIONS ---
                    report.AppendLine("FOUNDATIONS");
                    report.AppendLine("-----------");
                    // A null FoundationOption prints as Existing here. The branches below compare
                    // the raw value, so a null option matches neither Existing nor Strip and falls
                    // into the last branch.
                    report.AppendLine("Option=" + (choices.FoundationOption ?? "Existing"));
                    report.AppendLine("CreationPhase=AfterSectionAndRoofAI");
                    // These counts are taken before any stage runs and only drive the Existing
                    // branch and its report lines.
                    int wfBefore = CountWallFoundations(doc);
                    int sfBefore = CountStructuralFoundations(doc);
                    int fWallsBefore = CountFoundationWalls(doc);
                    // Any one kind is enough: zero wall foundations, zero structural foundations
                    // and one wall whose Mark contains FOUNDATION still counts as modeled.
                    bool hasModeledBefore = wfBefore > 0 || sfBefore > 0 || fWallsBefore > 0;
                    // The option is compared ignoring case, so "existing" and "EXISTING" both
                    // select this branch.
                    if (string.Equals(choices.FoundationOption, "Existing", StringComparison.OrdinalIgnoreCase))
                    {
                        report.AppendLine("FOUNDATION MODEL STATUS");
                        report.AppendLine("-----------------------");
                        report.AppendLine("Option=Existing");
                        report.AppendLine("ExistingWallFoundations=" + wfBefore);
                        report.AppendLine("ExistingStructuralFoundations=" + sfBefore);
                        report.AppendLine("ExistingFoundationWalls=" + fWallsBefore);
                        report.AppendLine("FoundationGeometryAvailable=" + (hasModeledBefore ? "yes" : "no"));
                        report.AppendLine("ExistingFoundationGeometryFound=" + (hasModeledBefore ? "yes" : "no"));
                        report.AppendLine("CreationAttempted=no");
                        // Choosing Existing with nothing modeled is a warning, not a failure, and
                        // the batch carries on without foundations.
                        if (!hasModeledBefore)
                        {
                            report.AppendLine("Result=ExistingSelectedButNoneFound");
                            GalroLiaOneClickContext.RecordWarning("Foundations",
                                "Foundations: 'Use existing' selected, but no modeled foundations were found. "
                                + "Choose Create Strip Foundations if GalroLia should model them.");
                        }
                        else
                        {
                            report.AppendLine("Result=Existing");
                            GalroLiaOneClickContext.RecordInfo("Foundations",
                                "Using " + (wfBefore + sfBefore) + " existing modeled foundations.");
                        }
                    }
                    else if (string.Equals(choices.FoundationOption, "Strip", StringComparison.OrdinalIgnoreCase))
                    {
                        // Strip foundations are only announced here; the FOUNDATION MODEL CREATION
                        // block performs the run later, after the first set of section vertical
                        // snapshots.
                        report.AppendLine("CreationAttempted=deferred");
                        report.AppendLine("Result=DeferredUntilAfterSectionAI");
                        report.AppendLine("Note=Strip foundations create after Section AI + Roof AI so slab/ground graphics use architectural vertical datums only.");
                    }
                    else
                    {
                        // Any other option, such as Pad or Raft, is recorded as skipped rather
                        // than failed, so it adds no failed entry.
                        report.AppendLine("CreationAttempted=no");
                        report.AppendLine("Result=Skipped");
                        report.AppendLine("FailureReason=Pad/Raft require interactive foundation commands");
                        GalroLiaOneClickContext.RecordSkipped("Foundations",
                            "Create " + choices.FoundationOption + " is not automated in One Click — run the Pad/Raft command separately.");
                    }

                    report.AppendLine();
                    Flush(reportPath, report);

                    report.AppendLine("FLOOR PLANS");
                    report.AppendLine("-----------");
                    // Room Dimensions counters, populated per plan below.
                    int roomsDimensionedTotal = 0;
                    // The irregular and other skip counts are summed from RoomDimensionCommand
                    // after each plan; all of these counters feed the ROOM DIMENSIONS block and
                    // roomsSkippedByDesign.
                    int roomsFoundTotal = 0;
                    int roomsSkippedUntagged = 0;
                    int roomsSkippedNotEnclosed = 0;
                    int roomsSkippedCurtainWallBoundary = 0;
                    int roomsSkippedIrregularTotal = 0;
                    int roomsSkippedOtherTotal = 0;
                    int roomExceptionsTotal = 0;
                    // These three buffers collect COMPLETED, SKIPPED and ATTENTION lines across
                    // all later stages; joined in that order they become the detail text of the
                    // results window.
                    StringBuilder detailPartialSuccesses = new StringBuilder();
                    StringBuilder detailPartialSkips = new StringBuilder();
                    StringBuilder detailPartialErrors = new StringBuilder();

                    // Plans run in level order. For each plan, exterior dimensions run first and
                    // room dimensions second, each after re-activating the plan, and a failure in
                    // one plan never stops the next.
                    for (int i = 0; i < plans.Count; i++)
                    {
                        ViewPlan vp = plans[i];
                        Level lv = vp.GenLevel;
                        string levelName = lv != null ? (lv.Name ?? "") : "";
                        string planName = vp.Name ?? "";

                        string fsFail = "";
                        Result fsRes = Result.Cancelled;

                        // With exterior dimensions disabled the result stays Cancelled and no
                        // success or failure counter moves; only a skip is recorded.
                        if (!choices.ExteriorDimensionsEnabled)
                        {
                            fsRes = Result.Cancelled;
                            fsFail = "DisabledBySetup";
                            GalroLiaOneClickContext.RecordSkipped("FullStack", planName + " — Exterior Dimensions disabled");
                            detailPartialSkips.AppendLine("SKIPPED: " + planName + " Exterior Dimensions — disabled");
                        }
                        else
                        {
                            // The view active before activation is captured for the diagnostic
                            // FullStack context block, which prints it next to the view the engine
                            // reports at entry.
                            string activeViewForFullStackName = doc.ActiveView != null ? (doc.ActiveView.Name ?? "") : "";
                            long activeViewForFullStackId = doc.ActiveView != null ? GalroLiaElementIdCompat.GetValue(doc.ActiveView.Id) : 0L;

                            // When activation fails the engine is not called and the plan's
                            // exterior dimensions count as failed; the room step below still tries
                            // its own activation.
                            if (!TryActivateView(uidoc, vp, out string actFail))
                            {
                                fsFail = "ActivateFailed:" + actFail;
                                fail++;
                                failed.Add("FullStack:" + planName);
                                GalroLiaOneClickContext.RecordFailed("FullStack", planName + " — " + fsFail);
                                detailPartialErrors.AppendLine("ATTENTION: " + planName + " Exterior Dimensions — " + fsFail);
                            }
                            else
                            {
                                string fsFailureReason = "";
                                try
                                {
                                    // The engine receives the plan explicitly, in addition to it
                                    // being active, and reports a failure reason through the ref
                                    // string.
                                    fsRes = FullStackDimensionCommandV5Auto.ExecuteForTargetPlan(
                                        commandData,
                                        vp,
                                        ref fsFailureReason,
                                        elements);

                                    // LastContextAudit is a static on the engine, so it has to be
                                    // read right after this call, before the next plan's run
                                    // replaces it.
                                    if (DetailedDiagnostics)
                                    {
                                        AppendOneClickFullStackContext(
                                            report,
                                            i,
                                            vp,
                                            activeViewForFullStackName,
                                            activeViewForFullStackId,
                                            FullStackDimensionCommandV5Auto.LastContextAudit);
                                    }

                                    // Cancelled counts as skipped, not failed; e.g. Cancelled with
                                    // an empty reason is logged as "SKIPPED: <plan> Exterior
                                    // Dimensions — Cancelled".
                                    if (fsRes == Result.Succeeded)
                                    {
                                        succ++;
                                        successful.Add("FullStack:" + planName);
                                        detailPartialSuccesses.AppendLine("COMPLETED: " + planName + " Exterior Dimensions");
                                    }
                                    else if (fsRes == Result.Cancelled)
                                    {
                                        cancelled.Add("FullStack:" + planName);
                                        fsFail = string.IsNullOrEmpty(fsFailureReason) ? "Cancelled" : fsFailureReason;
                                        GalroLiaOneClickContext.RecordSkipped("FullStack", planName + " — " + fsFail);
                                        detailPartialSkips.AppendLine("SKIPPED: " + planName + " Exterior Dimensions — " + fsFail);
                                    }
                                    else
                                    {
                                        fail++;
                                        failed.Add("FullStack:" + planName);
                                        fsFail = string.IsNullOrEmpty(fsFailureReason) ? "Failed" : fsFailureReason;
                                        GalroLiaOneClickContext.RecordFailed("FullStack", planName + " dimensions failed — " + fsFail);
                                        detailPartialErrors.AppendLine("ATTENTION: " + planName + " Exterior Dimensions — " + fsFail);
                                    }
                                }
                                catch (Exception fsEx)
                                {
                                    // An exception becomes a Failed result with the exception
                                    // message as reason, so the per-plan report lines below are
                                    // still written.
                                    fail++;
                                    failed.Add("FullStack:" + planName);
                                    fsFail = fsEx.Message;
                                    fsRes = Result.Failed;
                                    GalroLiaOneClickContext.RecordFailed("FullStack", planName + " — " + fsEx.Message);
                                    detailPartialErrors.AppendLine("ATTENTION: " + planName + " Exterior Dimensions — " + fsEx.Message);
                                }
                            }
                        }

                        // These four lines are written for every plan whichever branch ran, with
                        // an empty FailureReason on success.
                        report.AppendLine("Plan=" + planName);
                        report.AppendLine("Level=" + levelName);
                        report.AppendLine("FullStackResult=" + fsRes);
                        report.AppendLine("FailureReason=" + (string.IsNullOrEmpty(fsFail) ? "" : fsFail));
                        Flush(reportPath, report);

                        // Room Dimensions run per plan with that plan active; one bad plan does not
                        // abort the rest of GalroLia.
                        if (choices.RoomDimensionsEnabled)
                        {
                            // The whole room step for one plan is wrapped, so an exception only
                            // adds to RoomEngineExceptions, an ATTENTION line and a context
                            // failure.
                            try
                            {
                                if (!TryActivateView(uidoc, vp, out string roomActFail))
                                {
                                    roomExceptionsTotal++;
                                    report.AppendLine("RoomDimensions.ActivateFailed=" + roomActFail);
                                    detailPartialErrors.AppendLine("ATTENTION: " + planName + " Room Dimensions — activate failed");
                                }
                                else
                                {
                                    int roomsFoundThisPlan = 0;
                                    try
                                    {
                                        // Counts rooms in this view with positive area, which
                                        // leaves out unplaced or unbounded rooms whose area is
                                        // zero; a collector error leaves the count at zero.
                                        roomsFoundThisPlan = new FilteredElementCollector(doc, vp.Id)
                                            .OfCategory(BuiltInCategory.OST_Rooms)
                                            .WhereElementIsNotElementType()
                                            .Cast<Autodesk.Revit.DB.Architecture.Room>()
                                            .Count(r => r != null && r.Area > 0);
                                    }
                                    catch { }
                                    roomsFoundTotal += roomsFoundThisPlan;

                                    // writeResultLines is false because this stage writes its own
                                    // RoomDimensions.* lines below; outcomes still reach the lists
                                    // and context under "RoomDimensions:<plan>".
                                    Result rdRes = InvokeStableCommand(
                                        uidoc,
                                        commandData,
                                        elements,
                                        vp,
                                        new RoomDimensionCommand(),
                                        "RoomDimensions:" + planName,
                                        successful,
                                        failed,
                                        cancelled,
                                        report,
                                        writeResultLines: false);

                                    // The Last* counters are statics set by the run that just
                                    // finished, so they must be read before the next plan runs;
                                    // adding them here builds the totals across plans.
                                    roomsDimensionedTotal += RoomDimensionCommand.LastRoomsDimensioned;
                                    roomsSkippedIrregularTotal += RoomDimensionCommand.LastRoomsIrregularSkipped;
                                    roomsSkippedOtherTotal += RoomDimensionCommand.LastRoomsOtherSkipped;

                                    // Only Failed counts as an engine exception; a Cancelled run
                                    // adds nothing here.
                                    if (rdRes == Result.Failed)
                                    {
                                        roomExceptionsTotal++;
                                    }

                                    // RoomsFound on this line is the command's own count, which
                                    // can differ from the positive-area count added to
                                    // roomsFoundTotal above.
                                    report.AppendLine("RoomDimensions.RoomsFound=" + RoomDimensionCommand.LastRoomsFound);
                                    report.AppendLine("RoomDimensions.Dimensioned=" + RoomDimensionCommand.LastRoomsDimensioned);
                                    report.AppendLine("RoomDimensions.IrregularSkipped=" + RoomDimensionCommand.LastRoomsIrregularSkipped);
                                    report.AppendLine("RoomDimensions.OtherSkipped=" + RoomDimensionCommand.LastRoomsOtherSkipped);
                                    report.AppendLine("RoomDimensions.Result=" + rdRes);
                                    report.AppendLine("ManualCommandClass=RoomDimensionCommand");
                                    report.AppendLine("ManualEquivalent=yes");
                                    if (!string.IsNullOrEmpty(RoomDimensionCommand.LastManualAudit))
                                    {
                                        report.AppendLine(RoomDimensionCommand.LastManualAudit.TrimEnd());
                                    }

                                    // Completed lines are added only when the command reports at
                                    // least one dimensioned room, so a run that succeeded with
                                    // zero rooms leaves no COMPLETED line.
                                    if (RoomDimensionCommand.LastRoomsDimensioned > 0)
                                    {
                                        detailPartialSuccesses.AppendLine(
                                            "COMPLETED: " + planName + " Room Dimensions — " +
                                            RoomDimensionCommand.LastRoomsDimensioned + " rooms");
                                    }

                                    // Irregular skips are kept both as detail lines and in
                                    // irregularRoomSkipped, e.g. "<plan> — 2 rooms with
                                    // unsupported/irregular geometry".
                                    if (RoomDimensionCommand.LastRoomsIrregularSkipped > 0)
                                    {
                                        string irrLine = planName + " — " + RoomDimensionCommand.LastRoomsIrregularSkipped +
                                                         " rooms with unsupported/irregular geometry";
                                        detailPartialSkips.AppendLine("SKIPPED: " + irrLine);
                                        irregularRoomSkipped.Add(irrLine);
                                    }
                                }
                            }
                            catch (Exception roomEx)
                            {
                                // The exception class name and message are both written so the
                                // report shows what kind of error stopped this plan.
                                roomExceptionsTotal++;
                                report.AppendLine("RoomDimensions.FatalPlanError=" + roomEx.Message);
                                report.AppendLine("ExceptionType=" + roomEx.GetType().Name);
                                report.AppendLine("ExceptionMessage=" + roomEx.Message);
                                detailPartialErrors.AppendLine("ATTENTION: " + planName + " Room Dimensions — " + roomEx.Message);
                                GalroLiaOneClickContext.RecordFailed("RoomDimensions", planName + " — " + roomEx.Message);
                            }
                            // Flushed after each plan so a long multi-plan run leaves its progress
                            // in the diagnostic file.
                            Flush(reportPath, report);
                        }

                    }

                    // Persist Room Dimensions totals in report (after per-plan rows)
                    report.AppendLine();
                    // Totals are written once after every plan has run, below the per-plan rows.
                    report.AppendLine("ROOM DIMENSIONS");
                    report.AppendLine("---------------");
                    report.AppendLine("PlansProcessed=" + plans.Count);
                    report.AppendLine("RoomsFound=" + roomsFoundTotal);
                    report.AppendLine("RoomsDimensioned=" + roomsDimensionedTotal);
                    report.AppendLine("RoomsSkippedUntagged=" + roomsSkippedUntagged);
                    report.AppendLine("RoomsSkippedNotEnclosed=" + roomsSkippedNotEnclosed);
                    report.AppendLine("RoomsSkippedCurtainWallBoundary=" + roomsSkippedCurtainWallBoundary);
                    report.AppendLine("RoomsSkippedUnsupportedGeometry=" + roomsSkippedIrregularTotal);
                    report.AppendLine("RoomsSkippedOther=" + roomsSkippedOtherTotal);
                    report.AppendLine("RoomEngineExceptions=" + roomExceptionsTotal);
                    report.AppendLine();
                    Flush(reportPath, report);

                    // These copies outlive the block-scoped counters and are what the user
                    // summary, including the fatal-path summary, reads.
                    roomsFound = roomsFoundTotal;
                    roomsDimensioned = roomsDimensionedTotal;
                    // The skipped-by-design total sums every skip counter; e.g. 2 irregular and 1
                    // other give 3.
                    roomsSkippedByDesign = roomsSkippedUntagged + roomsSkippedNotEnclosed +
                                           roomsSkippedIrregularTotal + roomsSkippedCurtainWallBoundary + roomsSkippedOtherTotal;
                    // Floor names for the summary leave out null plans and empty names.
                    resultsFloorNames = plans
                        .Where(vv => vv != null)
                        .Select(vv => vv.Name ?? "")
                        .Where(nn => !string.IsNullOrEmpty(nn))
                        .ToList();
                    // Snapshot of the skip lines so far. SKIPPED lines added later by the door,
                    // window, section or ground-slab stages are not in resultsSkippedText, but
                    // still appear in the results window through detailPartialSkips.
                    resultsSkippedText = detailPartialSkips.ToString();

                    // With no plans the loop above wrote no rows, so a placeholder row is written
                    // and the skip is recorded once.
                    if (plans.Count == 0)
                    {
                        report.AppendLine("Plan=(none)");
                        report.AppendLine("FullStackResult=Skipped");
                        report.AppendLine("FailureReason=noSelectedFloorPlans");
                        GalroLiaOneClickContext.RecordSkipped("FullStack", "No floor plans selected");
                    }

                    report.AppendLine();
                    Flush(reportPath, report);

                    // --- DOORS ---
                    report.AppendLine("DOORS");
                    report.AppendLine("-----");
                    // Door, window and curtain-wall stages share one pattern: disabled in setup
                    // gives Cancelled plus a skip record; otherwise the command runs with
                    // firstPlan activated.
                    if (!choices.DoorDocumentationEnabled)
                    {
                        doorSummary = Result.Cancelled;
                        report.AppendLine("Result=SkippedBySetup");
                        GalroLiaOneClickContext.RecordSkipped("Doors", "Door Documentation disabled in setup");
                        detailPartialSkips.AppendLine("SKIPPED: Door Documentation — disabled");
                    }
                    else
                    {
                        var sw = Stopwatch.StartNew();
                        // The door command instance comes from GalroLiaOneClickModuleBridge;
                        // InvokeStableCommand writes the Result and FailureReason lines and
                        // records "Doors" in one of the lists.
                        doorSummary = InvokeStableCommand(uidoc, commandData, elements, firstPlan,
                            GalroLiaOneClickModuleBridge.CreateDoorCommand(), "Doors", successful, failed, cancelled, report);
                        sw.Stop();
                        doorMs = sw.ElapsedMilliseconds;
                        if (doorSummary == Result.Succeeded)
                        {
                            detailPartialSuccesses.AppendLine("COMPLETED: Door Documentation");
                        }
                    }

                    report.AppendLine();
                    Flush(reportPath, report);

                    // --- WINDOWS ---
                    report.AppendLine("WINDOWS");
                    report.AppendLine("-------");
                    // The window stage mirrors the door stage, with its own timing and a "Windows"
                    // entry in the lists.
                    if (!choices.WindowDocumentationEnabled)
                    {
                        windowSummary = Result.Cancelled;
                        report.AppendLine("Result=SkippedBySetup");
                        GalroLiaOneClickContext.RecordSkipped("Windows", "Window Documentation disabled in setup");
                        detailPartialSkips.AppendLine("SKIPPED: Window Documentation — disabled");
                    }
                    else
                    {
                        var sw = Stopwatch.StartNew();
                        windowSummary = InvokeStableCommand(uidoc, commandData, elements, firstPlan,
                            GalroLiaOneClickModuleBridge.CreateWindowCommand(), "Windows", successful, failed, cancelled, report);
                        sw.Stop();
                        windowMs = sw.ElapsedMilliseconds;
                        if (windowSummary == Result.Succeeded)
                        {
                            detailPartialSuccesses.AppendLine("COMPLETED: Window Documentation");
                        }
                    }

                    report.AppendLine();
                    Flush(reportPath, report);

                    // --- CURTAIN WALLS ---
                    report.AppendLine("CURTAIN WALLS");
                    report.AppendLine("-------------");
                    // The curtain-wall stage combines the documentation command with legend
                    // registration and a presentation step, and reports one combined Result at the
                    // end of its block.
                    if (!choices.CurtainWallDocumentationEnabled)
                    {
                        curtainSummary = Result.Cancelled;
                        report.AppendLine("Result=SkippedBySetup");
                        GalroLiaOneClickContext.RecordSkipped("CurtainWalls", "Curtain Wall Documentation disabled in setup");
                        detailPartialSkips.AppendLine("SKIPPED: Curtain Wall Documentation — disabled");
                    }
                    else
                    {
                        var sw = Stopwatch.StartNew();
                        // writeResultLines is false because this result is merged with the
                        // presentation step below and printed once as Result= at the end of the
                        // block.
                        curtainSummary = InvokeStableCommand(uidoc, commandData, elements, firstPlan,
                            GalroLiaOneClickModuleBridge.CreateCurtainWallCommand(), "CurtainWalls.Document", successful, failed, cancelled, report,
                            writeResultLines: false);

                        // Registration runs before the counts below, so cwRegisteredAfter already
                        // includes any views it registered.
                        AppendCurtainWallPresentationRegistrationAudit(doc, report);

                        // Legend source views are discovered again for the audit; they drive both
                        // the per-view report and the decision to run the presentation step.
                        List<Autodesk.Revit.DB.ViewSection> cwLegendSources =
                            CurtainWallPresentationSheetEngine.DiscoverLegendViews(doc);
                        // cwPresentations, used by the user summary, is this registered count and
                        // not the number of sheets later produced.
                        int cwRegisteredAfter = CountRegisteredCurtainWallLegends(doc);
                        cwPresentations = cwRegisteredAfter;
                        report.AppendLine("CURTAIN WALL PRESENTATION REGISTRATION");
                        report.AppendLine("--------------------------------------");
                        report.AppendLine("SourceViewsFound=" + cwLegendSources.Count);
                        int cwLegacySourceCount = 0;
                        int cwProductionSourceCount = 0;
                        // Each source is classified by name prefix: "AI CW Legend -" is matched
                        // case-sensitively as legacy, while "CD CW -" and "CW Legend -" are
                        // matched ignoring case as production names.
                        for (int cu = 0; cu < cwLegendSources.Count; cu++)
                        {
                            Autodesk.Revit.DB.ViewSection cwSrc = cwLegendSources[cu];
                            string cwSrcName = (cwSrc != null ? cwSrc.Name : null) ?? "";
                            bool cwIsLegacy =
                                cwSrcName.StartsWith("AI CW Legend -", StringComparison.Ordinal);
                            bool cwIsCdProduction =
                                cwSrcName.StartsWith("CD CW -", StringComparison.OrdinalIgnoreCase);
                            bool cwIsCdLegacyProduction =
                                cwSrcName.StartsWith("CW Legend -", StringComparison.OrdinalIgnoreCase);
                            if (cwIsLegacy)
                            {
                                cwLegacySourceCount++;
                            }
                            if (cwIsCdProduction || cwIsCdLegacyProduction)
                            {
                                cwProductionSourceCount++;
                            }
                            string regOut;
                            string regPhase;
                            // A view counts as registered only when the registry read succeeds and
                            // its output kind is CurtainWallLegend; a null source prints id 0 and
                            // not registered.
                            bool regOwned = cwSrc != null &&
                                            GalroLiaOutputRegistry.TryRead(cwSrc, out regOut, out regPhase) &&
                                            string.Equals(regOut, "CurtainWallLegend", StringComparison.OrdinalIgnoreCase);
                            report.AppendLine("ViewId=" + (cwSrc != null ? GalroLiaElementIdCompat.GetValue(cwSrc.Id) : 0));
                            report.AppendLine("ViewName=" + cwSrcName);
                            report.AppendLine("RecognizedAsGalroLiaCW=" +
                                              (GalroLiaLegendViewNames.IsGalroLiaCurtainWallPresentationView(cwSrc)
                                                  ? "yes"
                                                  : "no"));
                            report.AppendLine("RegisteredForSheetAI=" + (regOwned ? "yes" : "no"));
                            report.AppendLine("RejectReason=");
                        }

                        report.AppendLine("LegacySourceViewsFound=" + cwLegacySourceCount);
                        report.AppendLine("ProductionSourceViewsFound=" + cwProductionSourceCount);
                        report.AppendLine("ItemsRegisteredForSheetAI=" + cwRegisteredAfter);

                        Result cwPresRes = Result.Cancelled;
                        // No sources after the curtain-wall command makes the presentation result
                        // Failed, which forces the combined curtain-wall result to Failed below.
                        if (cwLegendSources.Count == 0)
                        {
                            report.AppendLine("Result=PreparedButNotRegistered");
                            GalroLiaOneClickContext.RecordWarning("CurtainWalls",
                                "Curtain Wall presentation sources were not found after Curtain Walls ran.");
                            detailPartialErrors.AppendLine("ATTENTION: Curtain Wall Presentation — no source views found");
                            cwPresRes = Result.Failed;
                        }
                        else
                        {
                            // The repair pass runs only when no registry record exists at all. It
                            // registers every discovered source in one transaction and recounts,
                            // and a failure is logged without stopping the stage.
                            if (cwRegisteredAfter <= 0)
                            {
                                try
                                {
                                    // If registration throws before Commit, disposing the
                                    // transaction rolls back the partial registration.
                                    using (Transaction cwRegTx = new Transaction(doc, "GalroLia — Register CW Legend Sources"))
                                    {
                                        cwRegTx.Start();
                                        for (int cu = 0; cu < cwLegendSources.Count; cu++)
                                        {
                                            string reregOut;
                                            GalroLiaOutputRegistry.TryRegister(
                                                doc,
                                                cwLegendSources[cu],
                                                "CurtainWallLegend",
                                                "CurtainWallCommand",
                                                out reregOut);
                                        }
                                        cwRegTx.Commit();
                                    }

                                    // The recount after repair is reported as
                                    // ItemsRegisteredForSheetAIAfterRepair, but cwPresentations
                                    // keeps the count taken before the repair.
                                    cwRegisteredAfter = CountRegisteredCurtainWallLegends(doc);
                                    report.AppendLine("ItemsRegisteredForSheetAIAfterRepair=" + cwRegisteredAfter);
                                }
                                catch (Exception cwRegEx)
                                {
                                    report.AppendLine("RegistrationRepairFailed=" + cwRegEx.Message);
                                }
                            }

                            // The presentation prepare command runs only when sources exist, and
                            // its Result lines are suppressed like those of the documentation
                            // step.
                            cwPresRes = InvokeStableCommand(uidoc, commandData, elements, firstPlan,
                                new CurtainWallPresentationSheetCommand(), "CurtainWalls.PresentationPrepare",
                                successful, failed, cancelled, report,
                                writeResultLines: false);
                        }

                        // Combined result: documentation Succeeded, two sources and presentation
                        // Cancelled gives Succeeded; documentation Succeeded with no sources gives
                        // Failed; documentation Cancelled with presentation Succeeded gives
                        // Cancelled.
                        if (curtainSummary == Result.Succeeded && cwLegendSources.Count > 0 &&
                            (cwPresRes == Result.Succeeded || cwPresRes == Result.Cancelled))
                        {
                            curtainSummary = Result.Succeeded;
                        }
                        else if (curtainSummary == Result.Failed || cwPresRes == Result.Failed)
                        {
                            curtainSummary = Result.Failed;
                        }
                        else
                        {
                            curtainSummary = Result.Cancelled;
                        }
                        // "CurtainWalls" is added once, alongside the "CurtainWalls.Document" and
                        // "CurtainWalls.PresentationPrepare" entries that InvokeStableCommand
                        // already recorded.
                        if (curtainSummary == Result.Succeeded && !successful.Contains("CurtainWalls"))
                            successful.Add("CurtainWalls");
                        if (curtainSummary == Result.Succeeded)
                        {
                            detailPartialSuccesses.AppendLine("COMPLETED: Curtain Wall Documentation");
                        }
                        // This timing covers documentation, registration, auditing and the
                        // presentation step together.
                        sw.Stop();
                        curtainMs = sw.ElapsedMilliseconds;
                    }

                    // Written in both branches: when the stage is disabled this line follows
                    // SkippedBySetup and shows Cancelled.
                    report.AppendLine("Result=" + curtainSummary);
                    report.AppendLine();
                    Flush(reportPath, report);

                    // --- MARKER CLEANUP (COMBINED — one pass over eligible plan views) ---
                    report.AppendLine("PRESENTATION MARKER CLEANUP (COMBINED)");
                    report.AppendLine("--------------------------------------");
                    try
                    {
                        // One transaction hides GalroLia presentation markers across eligible
                        // floor plans in a single pass, with firstPlan passed in as the reference
                        // plan; a failure is logged and the batch continues.
                        var mswCombined = Stopwatch.StartNew();
                        using (Transaction mtCombined = new Transaction(doc, "GalroLia — Combined presentation marker cleanup"))
                        {
                            mtCombined.Start();
                            // firstPlan can be null here when no floor plan was selected; it is
                            // passed on as is.
                            ViewPlan cleanupPlan = firstPlan;
                            GalroLiaReferenceMarkerVisibility.HideGalroLiaPresentationMarkersOnEligibleFloorPlans(doc, cleanupPlan, report);
                            mtCombined.Commit();
                        }
                        mswCombined.Stop();
                        markerCleanupMs = mswCombined.ElapsedMilliseconds;
                        report.AppendLine("MarkerCleanupMs=" + markerCleanupMs);
                        report.AppendLine("RepeatedMarkerScansReduced=yes");
                        report.AppendLine("ArchitecturalSectionsIncludedInCleanup=yes");
                    }
                    catch (Exception cwEx)
                    {
                        report.AppendLine("CombinedMarkerCleanupFailed=" + cwEx.Message);
                    }

                    report.AppendLine();
                    Flush(reportPath, report);

                    // --- ELEVATION AI ---
                    report.AppendLine("ELEVATIONS");
                    report.AppendLine("----------");
                    Result elRes = Result.Failed;
                    string elFail = "";

                    // Elevation AI needs a plan view active, so with no selected plan or a failed
                    // activation the stage fails without calling the command.
                    if (firstPlan == null)
                    {
                        elFail = "noSelectedFloorPlanForElevationAI";
                        failed.Add("Elevations");
                        elRes = Result.Failed;
                        GalroLiaOneClickContext.RecordFailed("Elevations", elFail);
                    }
                    else if (!TryActivateView(uidoc, firstPlan, out string actFail))
                    {
                        elFail = "ActivateFailed:" + actFail;
                        failed.Add("Elevations");
                        elRes = Result.Failed;
                        GalroLiaOneClickContext.RecordFailed("Elevations", elFail);
                    }
                    else
                    {
                        string engFail = "";
                        try
                        {
                            var elevSw = Stopwatch.StartNew();
                            // ElevationAICommand is called directly rather than through
                            // InvokeStableCommand; its failure reason goes to the context, while
                            // the report's FailureReason line only carries activation errors or
                            // exception messages.
                            elRes = new ElevationAICommand().Execute(commandData, ref engFail, elements);
                            elevSw.Stop();
                            elevationMs = elevSw.ElapsedMilliseconds;
                            if (elRes == Result.Succeeded)
                                successful.Add("Elevations");
                            else if (elRes == Result.Cancelled)
                                cancelled.Add("Elevations");
                            else
                            {
                                failed.Add("Elevations");
                                GalroLiaOneClickContext.RecordFailed("Elevations", string.IsNullOrEmpty(engFail) ? "Failed" : engFail);
                            }
                        }
                        catch (Exception ex)
                        {
                            elRes = Result.Failed;
                            elFail = ex.Message;
                            failed.Add("Elevations");
                            GalroLiaOneClickContext.RecordFailed("Elevations", ex.Message);
                        }
                    }

                    // Elevations are collected from the model after the command whatever its
                    // result, so views left by earlier runs are counted and named too.
                    List<View> elevs = CollectCdElevations(doc);
                    cwElevations = elevs.Count;
                    resultsElevationNames = elevs
                        .Where(vv => vv != null)
                        .Select(vv => vv.Name ?? "")
                        .Where(nn => !string.IsNullOrEmpty(nn))
                        .ToList();

                    report.AppendLine("Result=" + elRes);
                    // Each compass line holds the first elevation whose name starts with "CD
                    // <DIRECTION> ELEVATION", ignoring case, or is empty.
                    report.AppendLine("North=" + FindElevationNamed(elevs, "NORTH"));
                    report.AppendLine("South=" + FindElevationNamed(elevs, "SOUTH"));
                    report.AppendLine("East=" + FindElevationNamed(elevs, "EAST"));
                    report.AppendLine("West=" + FindElevationNamed(elevs, "WEST"));
                    report.AppendLine("FailureReason=" + (string.IsNullOrEmpty(elFail) ? "" : elFail));
                    report.AppendLine();

                    // --- ELEVATION GALROLIA STYLE ---
                    // Applies the elevation style chosen in setup to every GalroLia elevation.
                    report.AppendLine("ELEVATION STYLE");
                    report.AppendLine("---------------");
                    // An empty or missing style falls back to Standard, and the style is applied
                    // to all GalroLia elevations even when Elevation AI failed.
                    string elStyleChoice = (choices != null && !string.IsNullOrEmpty(choices.ElevationStyle))
                        ? choices.ElevationStyle
                        : "Standard";
                    report.AppendLine("RequestedStyle=" + elStyleChoice);
                    try
                    {
                        var elStyleSw = Stopwatch.StartNew();
                        var elStyleBuilder = new StringBuilder();
                        // The helper returns the number of views it styled and writes its own
                        // diagnostics to a separate builder, which is copied into the report only
                        // when not empty.
                        int elStyledCount = GalroLiaElevationStyle.ApplyStyleToAllGalroLiaElevations(
                            doc, elStyleChoice, elStyleBuilder);
                        elevationsStyled = elStyledCount;
                        elStyleSw.Stop();
                        report.AppendLine("ElevationsStyled=" + elStyledCount);
                        report.AppendLine("ElevationStyleTotalMs=" + elStyleSw.ElapsedMilliseconds);
                        if (elStyleBuilder.Length > 0)
                            report.Append(elStyleBuilder.ToString());
                    }
                    catch (Exception elStyleEx)
                    {
                        report.AppendLine("ElevationStyleFailed=" + elStyleEx.Message);
                    }
                    report.AppendLine();

                    // --- ELEVATION DOOR TAGGING ---
                    // Tags the doors shown in every GalroLia elevation view.
                    report.AppendLine("ELEVATION DOOR TAGGING");
                    report.AppendLine("---------------------");
                    try
                    {
                        StringBuilder elTagSb = new StringBuilder();
                        // Door tagging runs across every GalroLia elevation and returns an
                        // aggregate whose counts and result are printed; an exception is logged
                        // and does not stop the batch.
                        var tagAgg = GalroLiaElevationDoorTagging.TagAllGalroLiaElevations(doc, elTagSb, true);
                        report.AppendLine("DoorTagFamilyUsed=" + tagAgg.DoorTagFamilyUsed);
                        report.AppendLine("TagsCreated=" + tagAgg.TagsCreated);
                        report.AppendLine("TagsReused=" + tagAgg.TagsReused);
                        report.AppendLine("TagsFailed=" + tagAgg.TagsFailed);
                        report.AppendLine("DoorTaggingTotalMs=" + tagAgg.DoorTaggingTotalMs);
                        report.AppendLine("Result=" + tagAgg.Result);
                        if (elTagSb.Length > 0)
                            report.Append(elTagSb.ToString());
                    }
                    catch (Exception elTagEx)
                    {
                        report.AppendLine("ElevationDoorTaggingFailed=" + elTagEx.Message);
                    }
                    report.AppendLine();

                    Flush(reportPath, report);

                    // --- SECTIONS / SECTION AI ---
                    report.AppendLine("SECTIONS");
                    report.AppendLine("--------");
                    report.AppendLine("SelectedArchitecturalSections=" + archSections.Count);
                    // An empty selection prints an empty SectionNames line instead of joining
                    // nothing.
                    report.AppendLine("SectionNames=" + (archSections.Count == 0
                        ? ""
                        : string.Join(", ", archSections.Select(s => s.Name ?? "").ToArray())));
                    report.AppendLine("PresentationSourceViewsRejected=" + sourcesRejected);

                    // With no selected sections both Section AI and Roof AI are skipped, so no
                    // ROOF DOCUMENTATION block is written.
                    if (archSections.Count == 0)
                    {
                        report.AppendLine("Action=Skipped by user");
                        report.AppendLine("SectionsEnhanced=0");
                        report.AppendLine("SectionsFailed=0");
                        GalroLiaOneClickContext.RecordSkipped("Sections", "No architectural sections selected");
                    }
                    else
                    {
                        report.AppendLine("Action=SectionAI + RoofAI on selected sections");

                        // The roof option is read once and applied to each section after that
                        // section's Section AI step.
                        bool optRoof = choices.RoofDocumentationEnabled;
                        report.AppendLine();
                        report.AppendLine("ROOF DOCUMENTATION");
                        report.AppendLine("------------------");
                        report.AppendLine("Requested=" + (optRoof ? "yes" : "no"));
                        report.AppendLine("Mode=" + (optRoof ? "ExistingModelAutomaticDetection" : "Skip"));

                        int roofSectionsAttempted = 0;
                        int roofSectionsSucceeded = 0;
                        int roofSectionsFailed = 0;

                        // Each section runs Section AI and then, if requested, Roof AI, with the
                        // section active; outcomes are counted per section and never stop the
                        // loop.
                        for (int si = 0; si < archSections.Count; si++)
                        {
                            ViewSection sec = archSections[si];
                            string secName = sec.Name ?? "";

                            string rejectKind;
                            string rejectPhase;
                            // A section registered as a door, window or curtain-wall legend or
                            // schedule source is refused here as well as in
                            // ResolveSelectedSections, counted as failed and skipped without
                            // activation.
                            if (GalroLiaOutputRegistry.TryRead(sec, out rejectKind, out rejectPhase) &&
                                IsPresentationSourceKind(rejectKind))
                            {
                                report.AppendLine("ORCHESTRATION BUG skipped presentation source: " + secName +
                                                  " OutputKind=" + rejectKind);
                                GalroLiaOneClickContext.RecordFailed("Sections",
                                    "Orchestration bug — presentation source " + secName);
                                sectionsFailed++;
                                continue;
                            }

                            // A section that cannot be activated skips both Section AI and Roof AI
                            // for that section.
                            if (!TryActivateView(uidoc, sec, out string actFail))
                            {
                                sectionsFailed++;
                                failed.Add("SectionAI:" + secName);
                                GalroLiaOneClickContext.RecordFailed("Sections", secName + " activate failed: " + actFail);
                                report.AppendLine("Section=" + secName + " SectionAIResult=Failed Activate");
                                continue;
                            }

                            string saFail = "";
                            Result saRes = Result.Cancelled;
                            try
                            {
                                // With Section Detail disabled the section is logged as cancelled,
                                // but Roof AI below still runs for it.
                                if (!choices.SectionDetailEnabled)
                                {
                                    saRes = Result.Cancelled;
                                    saFail = "Section Detail disabled in setup";
                                    detailPartialSkips.AppendLine("SKIPPED: " + secName + " Section Detail — disabled");
                                }
                                else
                                {
                                    // SectionEnhancementCommand receives no view argument; the
                                    // section activated above is the active view when it runs.
                                    saRes = new SectionEnhancementCommand().Execute(commandData, ref saFail, elements);
                                }
                            }
                            catch (Exception ex)
                            {
                                saRes = Result.Failed;
                                saFail = ex.Message;
                            }

                            // Only Succeeded raises sectionsEnhanced; Cancelled is logged as
                            // skipped with its reason, e.g. "Section Detail disabled in setup".
                            if (saRes == Result.Succeeded)
                            {
                                sectionsEnhanced++;
                                successful.Add("SectionAI:" + secName);
                                detailPartialSuccesses.AppendLine("COMPLETED: " + secName + " Section Detail");
                                report.AppendLine("Section=" + secName + " SectionAIResult=Succeeded");
                                // LastGroundSlabAudit is a static on SectionEnhancementCommand and
                                // is copied only after a successful run on this section.
                                if (!string.IsNullOrEmpty(SectionEnhancementCommand.LastGroundSlabAudit))
                                {
                                    report.AppendLine(SectionEnhancementCommand.LastGroundSlabAudit.TrimEnd());
                                }
                            }
                            else if (saRes == Result.Cancelled)
                            {
                                cancelled.Add("SectionAI:" + secName);
                                GalroLiaOneClickContext.RecordSkipped("Sections", secName + " cancelled: " + saFail);
                                report.AppendLine("Section=" + secName + " SectionAIResult=Cancelled " + saFail);
                            }
                            else
                            {
                                sectionsFailed++;
                                failed.Add("SectionAI:" + secName);
                                GalroLiaOneClickContext.RecordFailed("Sections", secName + " failed: " + (string.IsNullOrEmpty(saFail) ? "Failed" : saFail));
                                report.AppendLine("Section=" + secName + " SectionAIResult=Failed " + saFail);
                            }

                            // Roof AI runs for every section that was activated, whether Section
                            // AI succeeded, failed or was skipped.
                            if (optRoof)
                            {
                                roofSectionsAttempted++;
                                report.AppendLine("Section=" + secName);

                                string rfFail = "";
                                Result rfRes;
                                string detectedRoofType = "";
                                try
                                {
                                    // The section is activated again before Roof AI and the result
                                    // of that activation is ignored.
                                    TryActivateView(uidoc, sec, out _);
                                    rfRes = new RoofAICommand().Execute(commandData, ref rfFail, elements);
                                    // The detected roof type is read back from the newest RoofAI
                                    // issue in the context, not from the command's return value.
                                    detectedRoofType = TryReadLastRoofTypeFromIssues();
                                }
                                catch (Exception ex)
                                {
                                    rfRes = Result.Failed;
                                    rfFail = ex.Message;
                                }

                                report.AppendLine("RoofAIResult=" + rfRes);
                                report.AppendLine("DetectedRoofType=" + (string.IsNullOrEmpty(detectedRoofType) ? "" : detectedRoofType));
                                // Only the first detected type is kept during the loop, formatted
                                // for users through FormatRoofTypeForUser.
                                if (!string.IsNullOrEmpty(detectedRoofType) && string.IsNullOrEmpty(resultsRoofTypeNote))
                                {
                                    resultsRoofTypeNote =
                                        "Detected roof type: " +
                                        GalroLiaOneClickProjectSummary.FormatRoofTypeForUser(detectedRoofType);
                                }
                                // On failure the reason falls back to the result name, e.g.
                                // "Cancelled" when Roof AI gives no message.
                                report.AppendLine("FailureReason=" + (rfRes == Result.Succeeded
                                    ? ""
                                    : string.IsNullOrEmpty(rfFail) ? rfRes.ToString() : rfFail));
                                if (!string.IsNullOrEmpty(RoofAICommand.LastMultiRoofAudit))
                                {
                                    report.AppendLine(RoofAICommand.LastMultiRoofAudit.TrimEnd());
                                }

                                // A cancelled Roof AI counts toward RoofSectionsFailed, while it
                                // is listed as cancelled and recorded as skipped.
                                if (rfRes == Result.Succeeded)
                                {
                                    roofSectionsSucceeded++;
                                    successful.Add("RoofAI:" + secName);
                                }
                                else if (rfRes == Result.Cancelled)
                                {
                                    roofSectionsFailed++;
                                    cancelled.Add("RoofAI:" + secName);
                                    GalroLiaOneClickContext.RecordSkipped("RoofAI", secName + " cancelled: " + rfFail);
                                }
                                else
                                {
                                    roofSectionsFailed++;
                                    failed.Add("RoofAI:" + secName);
                                    GalroLiaOneClickContext.RecordFailed("RoofAI", secName + " failed: " + (string.IsNullOrEmpty(rfFail) ? "Failed" : rfFail));
                                }
                            }

                            Flush(reportPath, report);
                        }

                        // Roof totals: e.g. three sections requested with two succeeded prints 3,
                        // 2 and 1.
                        if (optRoof)
                        {
                            report.AppendLine(string.Format(
                                "RoofSectionsRequested={0}",
                                roofSectionsAttempted));
                            report.AppendLine(string.Format(
                                "RoofSectionsSucceeded={0}",
                                roofSectionsSucceeded));
                            report.AppendLine(string.Format(
                                "RoofSectionsFailed={0}",
                                roofSectionsFailed));
                            // The summary's roof count is the number of sections where Roof AI
                            // succeeded.
                            roofSectionsProcessed = roofSectionsSucceeded;
                            if (roofSectionsSucceeded > 0)
                            {
                                // After at least one success, the note is replaced with the newest
                                // detected type as read from the issue log, prefixed with
                                // "Detected roof type: ".
                                string roofTypeFinal = TryReadLastRoofTypeFromIssues();
                                if (!string.IsNullOrEmpty(roofTypeFinal))
                                {
                                    resultsRoofTypeNote =
                                        "Detected roof type: " + roofTypeFinal;
                                }
                            }

                            GalroLiaOneClickContext.RecordInfo("Roof", "Roof documentation: " + roofSectionsSucceeded +
                                "/" + roofSectionsAttempted + " selected sections completed.");
                        }
                        else
                        {
                            report.AppendLine("RoofSectionsRequested=0");
                            report.AppendLine("RoofSectionsSucceeded=0");
                            report.AppendLine("RoofSectionsFailed=0");
                        }
                    }

                    report.AppendLine("SectionsEnhanced=" + sectionsEnhanced);
                    report.AppendLine("SectionsFailed=" + sectionsFailed);
                    report.AppendLine();
                    Flush(reportPath, report);

                    // This first capture is taken after Section AI and Roof AI but before strip
                    // foundations, so the later capture can show whether foundation creation and
                    // the visibility pass moved any build-up.
                    List<SectionVerticalSnapshot> verticalSnaps =
                        CaptureSectionVerticalSnapshots(doc, archSections);

                    // --- FOUNDATIONS (create AFTER SectionAI + RoofAI) ---
                    report.AppendLine("FOUNDATION MODEL CREATION");
                    report.AppendLine("-------------------------");
                    report.AppendLine("SectionAIBeforeFoundationCreation=yes");
                    report.AppendLine("RoofAIBeforeFoundationCreation=yes");
                    report.AppendLine("SectionAIRerunAfterFoundations=no");
                    report.AppendLine("Option=" + (choices.FoundationOption ?? "Existing"));

                    // Strip creation needs a wall foundation type and a base level resolved from
                    // the selected plans; if either is missing, a failure is recorded and creation
                    // is skipped.
                    if (string.Equals(choices.FoundationOption, "Strip", StringComparison.OrdinalIgnoreCase))
                    {
                        report.AppendLine("CreationAttempted=yes");
                        // A null or invalid type id fails the strip option outright and adds
                        // "Foundations.Strip" to the failed list.
                        if (choices.FoundationTypeId == null || choices.FoundationTypeId == ElementId.InvalidElementId)
                        {
                            report.AppendLine("Result=Failed");
                            report.AppendLine("FailureReason=NoWallFoundationTypeSelected");
                            GalroLiaOneClickContext.RecordFailed("Foundations", "Create Strip Foundations requires a WallFoundationType in setup.");
                            failed.Add("Foundations.Strip");
                        }
                        else
                        {
                            // An id that does not resolve to a WallFoundationType prints an empty
                            // FoundationType, but creation is still attempted with that id.
                            WallFoundationType fndType = doc.GetElement(choices.FoundationTypeId) as WallFoundationType;
                            report.AppendLine("FoundationType=" + (fndType != null ? (fndType.Name ?? "") : ""));
                            Level baseLevelForFoundation;
                            string archLevelsForFoundation;
                            string resolveReason;
                            // The base level comes from the selected architectural floor plans. A
                            // false return or a null level fails the stage, and the report states
                            // that no global minimum wall elevation was used.
                            if (!FoundationModelCommand.TryResolveOneClickFoundationTargetBaseLevel(
                                    doc,
                                    plans,
                                    out baseLevelForFoundation,
                                    out archLevelsForFoundation,
                                    out resolveReason) ||
                                baseLevelForFoundation == null)
                            {
                                report.AppendLine("FOUNDATION BASE LEVEL");
                                report.AppendLine("---------------------");
                                report.AppendLine("OneClickMode=yes");
                                report.AppendLine("SelectedArchitecturalFloorPlans=" + archLevelsForFoundation);
                                report.AppendLine("FoundationTargetBaseLevelResolved=no");
                                report.AppendLine("GlobalMinimumWallElevationUsed=no");
                                report.AppendLine("Result=Failed");
                                report.AppendLine("FailureReason=" + (string.IsNullOrEmpty(resolveReason)
                                    ? "FoundationTargetBaseLevelResolved=no"
                                    : resolveReason));
                                GalroLiaOneClickContext.RecordFailed("Foundations",
                                    "FoundationTargetBaseLevelResolved=no");
                                failed.Add("Foundations.Strip");
                            }
                            else
                            {
                            var fndSw = Stopwatch.StartNew();
                            FoundationModelCommand.OneClickStripResult fndRes;
                            // Creation receives the type id, the depth below site in millimetres,
                            // the resolved base level and the list of architectural levels; its
                            // returned Result decides success, while the out record supplies the
                            // counts for the report.
                            Result fndSaveResult = new FoundationModelCommand().ExecuteOneClickStrip(
                                doc,
                                choices.FoundationTypeId,
                                choices.FoundationDepthBelowSiteMm,
                                baseLevelForFoundation.Id,
                                true,
                                archLevelsForFoundation,
                                "OneClickLowestSelectedArchitecturalLevel",
                                out fndRes);
                            fndSw.Stop();
                            foundationMs = fndSw.ElapsedMilliseconds;
                            // A null result record is replaced by a default instance so the report
                            // lines below can read its fields without null checks.
                            if (fndRes == null)
                                fndRes = new FoundationModelCommand.OneClickStripResult();
                            if (!string.IsNullOrEmpty(fndRes.BaseLevelDiagnostics))
                            {
                                report.AppendLine(fndRes.BaseLevelDiagnostics);
                                report.AppendLine();
                            }
                            report.AppendLine("CandidateBaseWalls=" + fndRes.CandidateBaseWalls);
                            report.AppendLine("QualifiedWalls=" + fndRes.QualifiedWalls);
                            report.AppendLine("Created=" + fndRes.Created);
                            report.AppendLine("Reused=" + fndRes.Reused);
                            report.AppendLine("Failed=" + fndRes.Failed);
                            report.AppendLine("Result=" + fndRes.Result);
                            // Qualified walls and result text are kept for the user summary; this
                            // is the only place the -1 default is replaced.
                            foundationQualifiedWalls = fndRes.QualifiedWalls;
                            foundationResult = fndRes.Result ?? "";
                            if (!string.IsNullOrEmpty(fndRes.FailureReason))
                                report.AppendLine("FailureReason=" + fndRes.FailureReason);
                            // Success and failure follow the returned Result, not the out record's
                            // Result text, which is only printed.
                            if (fndSaveResult == Result.Succeeded)
                            {
                                successful.Add("Foundations.Strip");
                                GalroLiaOneClickContext.RecordInfo("Foundations",
                                    fndRes.Created + " strip foundations created/reused (qualified walls=" + fndRes.QualifiedWalls + ").");
                            }
                            else
                            {
                                failed.Add("Foundations.Strip");
                                GalroLiaOneClickContext.RecordFailed("Foundations",
                                    string.IsNullOrEmpty(fndRes.FailureReason)
                                        ? "Strip foundation creation failed"
                                        : fndRes.FailureReason);
                            }
                            }
                        }
                    }
                    else
                    {
                        // Existing and every other option write CreationAttempted=no here; only
                        // the Result text tells them apart.
                        report.AppendLine("CreationAttempted=no");
                        report.AppendLine("Result=" + (string.Equals(choices.FoundationOption, "Existing", StringComparison.OrdinalIgnoreCase)
                            ? "Existing"
                            : "Skipped"));
                    }
                    // Regeneration brings new foundations into the model state before the
                    // visibility pass and the second capture read geometry; any error is ignored.
                    try
                    {
                        doc.Regenerate();
                    }
                    catch
                    {
                    }

                    // -------------------------------------------------------------------
                    // Foundation section visibility pass (AFTER creation, before recapture).
                    report.AppendLine("GALROLIA FOUNDATION SECTION VISIBILITY");
                    report.AppendLine("----------------------------------------");
                    try
                    {
                        // The visibility pass receives all selected sections and returns its own
                        // report text; it runs for every foundation option, not only after strip
                        // creation.
                        string visReport = GalroLiaFoundationSectionVisibility.ApplyToSelectedSections(doc, archSections);
                        if (!string.IsNullOrEmpty(visReport))
                        {
                            report.AppendLine(visReport.TrimEnd());
                        }

                        GalroLiaOneClickContext.RecordInfo("Foundations",
                            "Section visibility pass applied to " + archSections.Count + " section(s) (host-wall cut membership).");
                    }
                    catch (Exception visEx)
                    {
                        report.AppendLine("FoundationVisibilityPassFailed=" + visEx.Message);
                    }

                    report.AppendLine();
                    Flush(reportPath, report);

                    // -------------------------------------------------------------------
                    // Re-capture AFTER snapshot (final state geometry + visibility applied).
                    // -------------------------------------------------------------------
                    List<SectionVerticalSnapshot> verticalSnapsAfter =
                        CaptureSectionVerticalSnapshots(doc, archSections);

                    // The audit pairs the two captures by section id and prints one block per
                    // section, with passed=yes only when nothing moved and the ground band is
                    // consistent.
                    AppendSectionVerticalStabilityAudit(
                        report,
                        doc,
                        archSections,
                        verticalSnaps,
                        verticalSnapsAfter);
                    report.AppendLine();
                    Flush(reportPath, report);

                    // -------------------------------------------------------------------
                    // Ground Slab Detail — per section, AFTER the foundation pass
                    //    and AFTER the post-creation snapshot exists.
                    report.AppendLine("GROUND SLAB PLACEMENT");
                    report.AppendLine("---------------------");
                    // Ground slab runs per section after foundations and visibility, whether or
                    // not Section AI succeeded for that section.
                    if (!choices.GroundSlabDetailEnabled)
                    {
                        report.AppendLine("Result=SkippedBySetup");
                        GalroLiaOneClickContext.RecordSkipped("GroundSlab",
                            "Ground Slab Detail disabled in setup");
                        detailPartialSkips.AppendLine("SKIPPED: Ground Slab Detail — disabled");
                    }
                    else
                    {
                        report.AppendLine("Authority=SharedManualEngine_RunGroundSlabFromSelectedFloor");
                        report.AppendLine("IndependentBayFinalizerDisabled=yes");
                        report.AppendLine("Timing=AfterFoundationVisibility");
                        report.AppendLine("SelectionMethod=GroundFloorTopCluster_BestExteriorInnerFaceMatch");
                        // Null entries are skipped, and a missing name falls back to "Section#"
                        // plus the numeric view id.
                        for (int gs = 0; gs < archSections.Count; gs++)
                        {
                            ViewSection secGs = archSections[gs];
                            if (secGs == null) continue;
                            string secGsName = secGs.Name ?? ("Section#" + GalroLiaElementIdCompat.GetValue(secGs.Id));
                            try
                            {
                                // The section is made active first and the activation result is
                                // ignored.
                                TryActivateView(uidoc, secGs, out _);
                                // The call returns an audit string, and the static
                                // LastGroundSlabAudit is appended as well, so one section can
                                // contribute two blocks.
                                string gsAudit = SectionEnhancementCommand.ExecuteOneClickGroundSlabAfterFoundations(doc, secGs);
                                if (!string.IsNullOrEmpty(gsAudit))
                                {
                                    report.AppendLine(gsAudit.TrimEnd());
                                }
                                if (!string.IsNullOrEmpty(SectionEnhancementCommand.LastGroundSlabAudit))
                                {
                                    report.AppendLine(
                                        SectionEnhancementCommand.LastGroundSlabAudit.TrimEnd());
                                }
                                // Any run that does not throw counts as a success for that
                                // section.
                                successful.Add("GroundSlab:" + secGsName);
                                detailPartialSuccesses.AppendLine("COMPLETED: " + secGsName + " Ground Slab Detail");
                            }
                            catch (Exception gsEx)
                            {
                                failed.Add("GroundSlab:" + secGsName);
                                GalroLiaOneClickContext.RecordFailed("GroundSlab",
                                    secGsName + " — " + gsEx.Message);
                                report.AppendLine("GroundSlabFailed=" + secGsName + " " + gsEx.Message);
                                detailPartialErrors.AppendLine("ATTENTION: " + secGsName + " Ground Slab — " + gsEx.Message);
                            }
                        }
                    }
                    report.AppendLine();
                    Flush(reportPath, report);

                    // --- SECTION SPECIFICATION NOTES (after foundations + ground slab) ---
                    if (choices.SpecNotesEnabled)
                    {
                        report.AppendLine("SPEC NOTES");
                        report.AppendLine("----------");
                        report.AppendLine("Requested=yes");
                        report.AppendLine("Timing=AfterFoundationCreationAndVisibility");
                        // Spec notes run per section after foundations and ground slab; null
                        // entries are skipped without a report line.
                        for (int sn = 0; sn < archSections.Count; sn++)
                        {
                            ViewSection sec = archSections[sn];
                            if (sec == null)
                            {
                                continue;
                            }

                            string secName = sec.Name ?? ("Section#" + GalroLiaElementIdCompat.GetValue(sec.Id));
                            report.AppendLine("Section=" + secName);
                            string specAudit = "";
                            Result specRes;
                            try
                            {
                                TryActivateView(uidoc, sec, out _);
                                // The spec command receives the document, the section and the
                                // setup choices and returns its audit text through an out
                                // parameter; an exception becomes a two-line Failed audit.
                                specRes = new SectionSpecificationNotesCommandV1().ExecuteForOneClick(doc, sec, choices, out specAudit);
                            }
                            catch (Exception specEx)
                            {
                                specRes = Result.Failed;
                                specAudit = "Result=Failed\nFailureReason=" + specEx.Message;
                            }
                            if (!string.IsNullOrEmpty(specAudit))
                            {
                                report.AppendLine(specAudit.TrimEnd());
                            }
                            // LastOneClickNotesCreated is a static read after each section and
                            // summed across sections.
                            specNotesUpdated += SectionSpecificationNotesCommandV1.LastOneClickNotesCreated;
                            if (specRes == Result.Succeeded)
                                successful.Add("SpecNotes:" + secName);
                            else if (specRes == Result.Cancelled)
                            {
                                cancelled.Add("SpecNotes:" + secName);
                                GalroLiaOneClickContext.RecordSkipped("SpecNotes", secName + " skipped");
                            }
                            else
                            {
                                failed.Add("SpecNotes:" + secName);
                                GalroLiaOneClickContext.RecordFailed("SpecNotes", secName + " failed");
                            }
                        }

                        // Counts come from the shared lists by the "SpecNotes:" prefix rather than
                        // from separate counters.
                        int specOk = successful.Count(s =>
                            s != null && s.StartsWith("SpecNotes:", StringComparison.Ordinal));
                        int specFail = failed.Count(s =>
                            s != null && s.StartsWith("SpecNotes:", StringComparison.Ordinal));
                        // The summary shows the notes count when any were reported, otherwise the
                        // number of successful sections; e.g. 0 notes and 3 successful sections
                        // shows 3.
                        resultsSpecNotesUpdated = specNotesUpdated > 0 ? specNotesUpdated : specOk;
                        report.AppendLine("SPEC NOTES SUMMARY");
                        report.AppendLine("------------------");
                        report.AppendLine("SectionsRequested=" + archSections.Count);
                        report.AppendLine("SectionsSucceeded=" + specOk);
                        report.AppendLine("SectionsFailed=" + specFail);
                        report.AppendLine("NotesCreatedOrUpdated=" + specNotesUpdated);
                        report.AppendLine();
                        Flush(reportPath, report);
                    }

                    // --- SHEETING ---
                    report.AppendLine("SHEETING");
                    report.AppendLine("--------");
                    // Counted again just before SheetingAI so SheetsDelta covers only this stage;
                    // Math.Max below keeps the delta at zero if sheets were removed, e.g. 5 before
                    // and 3 after gives 0.
                    sheetsBefore = CountGalroLiaSheets(doc);
                    string shFail = "";
                    try
                    {
                        // SheetingAI runs with the lowest selected plan active when one exists;
                        // otherwise the last activated view stays active.
                        if (firstPlan != null)
                        {
                            TryActivateView(uidoc, firstPlan, out _);
                        }

                        string shMsg = "";
                        var sheetSw = Stopwatch.StartNew();
                        // SheetingAI's result also decides the final view: only Succeeded opens
                        // the first GalroLia sheet at the end.
                        shRes = new SheetingAICommand().Execute(commandData, ref shMsg, elements);
                        sheetSw.Stop();
                        sheetAiMs = sheetSw.ElapsedMilliseconds;
                        shFail = shMsg ?? "";
                        if (shRes == Result.Succeeded)
                            successful.Add("Sheeting");
                        else if (shRes == Result.Cancelled)
                            cancelled.Add("Sheeting");
                        else
                        {
                            failed.Add("Sheeting");
                            GalroLiaOneClickContext.RecordFailed("Sheeting", string.IsNullOrEmpty(shFail) ? "Failed" : shFail);
                        }
                    }
                    catch (Exception ex)
                    {
                        shRes = Result.Failed;
                        shFail = ex.Message;
                        failed.Add("Sheeting");
                        GalroLiaOneClickContext.RecordFailed("Sheeting", ex.Message);
                    }

                    // The after count uses the same rule as the before count: sheet number prefix
                    // "CD-" or registry ownership.
                    sheetsAfter = CountGalroLiaSheets(doc);
                    int sheetsDelta = Math.Max(0, sheetsAfter - sheetsBefore);

                    report.AppendLine("Result=" + shRes);
                    report.AppendLine("TitleBlockInjected=" + choices.TitleBlockLabel);
                    report.AppendLine("SheetsBefore=" + sheetsBefore);
                    report.AppendLine("SheetsAfter=" + sheetsAfter);
                    report.AppendLine("SheetsDelta=" + sheetsDelta);
                    report.AppendLine("FailureReason=" + (shRes == Result.Succeeded ? "" : shFail));
                    report.AppendLine();

                    // ArchitecturalSheetEngine leaves its adaptive measure and production audits
                    // in static fields; they are copied in, or a placeholder block is written when
                    // the measure handoff is empty.
                    if (!string.IsNullOrEmpty(ArchitecturalSheetEngine.LastAdaptiveMeasureHandoff))
                    {
                        report.AppendLine(
                            ArchitecturalSheetEngine.LastAdaptiveMeasureHandoff.TrimEnd());
                        report.AppendLine();
                    }
                    else
                    {
                        report.AppendLine("GALROLIA ADAPTIVE SHEET MEASURE");
                        report.AppendLine("---------------------------------");
                        report.AppendLine("Mode=MeasureOnly");
                        report.AppendLine("HandoffMissing=yes");
                        report.AppendLine("Note=See SheetingAI.txt / AdaptiveSheetMeasure.txt");
                        report.AppendLine();
                    }

                    // LastAdaptiveProductionAuditHandedToOneClick tells a reader whether the
                    // production audit text above came from the sheet engine or is absent.
                    if (!string.IsNullOrEmpty(ArchitecturalSheetEngine.LastAdaptiveProductionAudit))
                    {
                        report.AppendLine(
                            ArchitecturalSheetEngine.LastAdaptiveProductionAudit.TrimEnd());
                        report.AppendLine();
                        report.AppendLine("LastAdaptiveProductionAuditHandedToOneClick=yes");
                    }
                    else
                    {
                        report.AppendLine("LastAdaptiveProductionAuditHandedToOneClick=no");
                    }

                    report.AppendLine();
                    Flush(reportPath, report);

                    // The curtain-wall sheeting audit only reads sheets and viewports, and adds a
                    // warning when legends are registered but no curtain-wall sheet exists.
                    AppendCurtainWallSheetingAudit(doc, sheetsBefore, sheetsAfter, report);
                    Flush(reportPath, report);

                    // --- GALROLIA SHEET BRANDING (AFTER SheetAI) ---
                    report.AppendLine("GALROLIA SHEET BRANDING");
                    report.AppendLine("-------------------------");
                    report.AppendLine("Requested=yes");
                    // The branding policy flags are only reported; this method calls
                    // BrandGalroLiaPackageSheets regardless of them.
                    report.AppendLine("ShowBranding=" + (GalroLiaBrandingPolicy.ShowBranding ? "true" : "false"));
                    report.AppendLine("CanRemoveBranding=" + (GalroLiaBrandingPolicy.CanRemoveBranding ? "true" : "false"));
                    try
                    {
                        var brandSw = Stopwatch.StartNew();
                        // Branding runs after sheeting because it works on the package sheets; a
                        // failure becomes a warning and an ATTENTION line, not a failed subsystem.
                        string barAudit = ArchitecturalSheetEngine.BrandGalroLiaPackageSheets(doc);
                        brandSw.Stop();
                        brandingMs = brandSw.ElapsedMilliseconds;
                        if (!string.IsNullOrEmpty(barAudit))
                        {
                            report.AppendLine(barAudit.TrimEnd());
                        }

                        report.AppendLine("BrandingTotalMs=" + brandingMs);
                        detailPartialSuccesses.AppendLine("COMPLETED: GalroLia Sheet Branding");
                    }
                    catch (Exception barEx)
                    {
                        report.AppendLine("Result=Failed");
                        report.AppendLine("FailureReason=" + barEx.Message);
                        GalroLiaOneClickContext.RecordWarning("Branding", "Sheet branding failed: " + barEx.Message);
                        detailPartialErrors.AppendLine("ATTENTION: Sheet Branding — " + barEx.Message);
                    }

                    report.AppendLine();
                    Flush(reportPath, report);

                    // --- FINAL ---
                    oneClickStopwatch.Stop();
                    // Per-stage timings are printed whether or not a stage assigned them; TotalMs
                    // covers everything from the report header to this point.
                    report.AppendLine("ONE CLICK PERFORMANCE");
                    report.AppendLine("---------------------");
                    report.AppendLine("PreflightMs=" + preflightMs);
                    report.AppendLine("FloorPlansMs=" + floorPlansMs);
                    report.AppendLine("DoorMs=" + doorMs);
                    report.AppendLine("WindowMs=" + windowMs);
                    report.AppendLine("CurtainWallMs=" + curtainMs);
                    report.AppendLine("MarkerCleanupMs=" + markerCleanupMs);
                    report.AppendLine("ElevationMs=" + elevationMs);
                    report.AppendLine("SectionMs=" + sectionMs);
                    report.AppendLine("RoofMs=" + roofMs);
                    report.AppendLine("FoundationMs=" + foundationMs);
                    report.AppendLine("GroundSlabMs=" + groundSlabMs);
                    report.AppendLine("SpecNotesMs=" + specNotesMs);
                    report.AppendLine("SheetAiMs=" + sheetAiMs);
                    report.AppendLine("BrandingMs=" + brandingMs);
                    // The whole-batch stopwatch is stopped just before this block, so the final
                    // summary and windows are not part of TotalMs.
                    report.AppendLine("TotalMs=" + oneClickStopwatch.ElapsedMilliseconds);
                    report.AppendLine("RepeatedMarkerScansReduced=yes");
                    report.AppendLine();
                    Flush(reportPath, report);

                    report.AppendLine("FINAL");
                    report.AppendLine("-----");
                    // Distinct collapses names that were added more than once across stages.
                    report.AppendLine("SuccessfulSubsystems=" + string.Join(", ", successful.Distinct().ToArray()));
                    report.AppendLine("FailedSubsystems=" + string.Join(", ", failed.Distinct().ToArray()));
                    report.AppendLine("CancelledSubsystems=" + string.Join(", ", cancelled.Distinct().ToArray()));
                    report.AppendLine("FatalFailure=" + (fatalFailure ? "yes" : "no"));
                    // Attention items are counted from the context's issue records, not from the
                    // failed list.
                    report.AppendLine("AttentionItems=" + GalroLiaOneClickContext.CountAttentionItems());
                    Flush(reportPath, report);

                    // The summary is written before the final view change and the windows, so the
                    // report file is complete before the completion window opens.
                    WriteUserFacingProjectSummary(doc, reportPath, report, choices,
                        resultsFloorNames, roomsFound, roomsDimensioned, roomsSkippedByDesign,
                        doorSummary, windowSummary, cwPresentations, resultsElevationNames,
                        elevationsStyled, sectionsEnhanced, roofSectionsProcessed,
                        resultsRoofTypeNote, foundationQualifiedWalls, foundationResult,
                        resultsSpecNotesUpdated, resultsSkippedText, fatalFailure);

                    try
                    {
                        // After successful sheeting the first GalroLia sheet by number opens, with
                        // the starting view as fallback; otherwise the starting view is restored.
                        // Every activation failure is ignored.
                        if (shRes == Result.Succeeded)
                        {
                            ViewSheet openSheet = FindFirstGalroLiaSheet(doc);
                            if (openSheet != null)
                            {
                                TryActivateView(uidoc, openSheet, out _);
                            }
                            else if (originalActiveViewId != ElementId.InvalidElementId)
                            {
                                View fallback = doc.GetElement(originalActiveViewId) as View;
                                if (fallback != null)
                                {
                                    TryActivateView(uidoc, fallback, out _);
                                }
                            }
                        }
                        else if (originalActiveViewId != ElementId.InvalidElementId)
                        {
                            View original = doc.GetElement(originalActiveViewId) as View;
                            if (original != null)
                            {
                                TryActivateView(uidoc, original, out _);
                            }
                        }
                    }
                    catch
                    {
                        // Never fail the batch on final view activation.
                    }

                    // Detail text keeps the three groups in order: completed, then skipped, then
                    // attention lines.
                    string resultsDetailText =
                        detailPartialSuccesses.ToString() + detailPartialSkips.ToString() + detailPartialErrors.ToString();
                    // Short summary for the completion window, one item per line; modules that did
                    // not succeed show StatusWord, e.g. a cancelled door stage shows "Door Types:
                    // Cancelled".
                    string resultsSummaryText =
                        "Floor Plans: " + plans.Count +
                        "\nRooms Dimensioned: " + roomsDimensionedTotal +
                        "\nDoor Types: " + (doorSummary == Result.Succeeded ? "ok" : StatusWord(doorSummary)) +
                        "\nWindow Types: " + (windowSummary == Result.Succeeded ? "ok" : StatusWord(windowSummary)) +
                        "\nCurtain Wall Types: " + (curtainSummary == Result.Succeeded ? "ok" : StatusWord(curtainSummary)) +
                        "\nElevations: " + cwElevations +
                        "\nSections: " + sectionsEnhanced +
                        "\nSheets: " + sheetsAfter;
                    string resultsMainPath = reportPath;
                    int resultsAttention = GalroLiaOneClickContext.CountAttentionItems();
                    List<GalroLiaOneClickContext.Issue> resultsIssues = GalroLiaOneClickContext.SnapshotIssues();
                    // The results window opens only when ShowCompletion returns true, and receives
                    // the detail text, a snapshot of the issues and the report path.
                    if (GalroLiaOneClickCompletionWindow.ShowCompletion(resultsSummaryText, resultsAttention))
                    {
                        GalroLiaOneClickResultsWindow.ShowResults(
                            resultsDetailText, resultsIssues, resultsMainPath);
                    }
                }
                catch (Exception ex)
                {
                    // A fatal error records the full exception text in the report, marks the run
                    // fatal and still tries to write the user summary with the values gathered so
                    // far.
                    fatalFailure = true;
                    GalroLiaOneClickContext.RecordFatal("OneClick", ex.Message);
                    report.AppendLine("FATAL=" + ex);
                    Flush(reportPath, report);
                    try
                    {
                        // Fatal is passed as true directly, since the summary needs the flag
                        // already set here.
                        WriteUserFacingProjectSummary(doc, reportPath, report, choices,
                            resultsFloorNames, roomsFound, roomsDimensioned, roomsSkippedByDesign,
                            doorSummary, windowSummary, cwPresentations, resultsElevationNames,
                            elevationsStyled, sectionsEnhanced, roofSectionsProcessed,
                            resultsRoofTypeNote, foundationQualifiedWalls, foundationResult,
                            resultsSpecNotesUpdated, resultsSkippedText, true);
                    }
                    catch
                    {
                        // Summary is best-effort after fatal failure.
                    }
                    // Setting message passes the exception text back to Revit, and the method then
                    // returns Failed.
                    message = ex.Message;
                }
                finally
                {
                    // Hooks and context are torn down on every exit from the inner try, fatal or
                    // not, before the working prompt closes.
                    GalroLiaOneClickQuietHooks.Unsubscribe();
                    GalroLiaOneClickContext.End();
                }
            }
            finally
            {
                // The prompt closes after all stages, windows and teardown are done.
                GalroLiaUi.CloseWorking();
            }

            // Subsystem failures leave the result Succeeded; only a fatal exception returns
            // Failed.
            return fatalFailure ? Result.Failed : Result.Succeeded;
        }

        /// <summary>
        /// Writes the site plan block; apart from the view name, every line depends only on whether
        /// a site plan was both requested and resolved.
        /// </summary>
        private static void WriteSitePlanPolicy(StringBuilder report, ViewPlan sitePlan, GalroLiaOneClickContext.SetupChoices setup)
        {
            report.AppendLine("SITE PLAN POLICY");
            report.AppendLine("----------------");
            report.AppendLine("View=" + (sitePlan != null ? (sitePlan.Name ?? "") : "(none)"));
            // A site plan id that resolved to nothing makes included false even when the user
            // asked for a site plan.
            bool included = setup != null && setup.IncludeSitePlan && sitePlan != null;
            report.AppendLine("UserSelected=" + (included ? "yes" : "no"));
            report.AppendLine("IncludedInPackage=" + (included ? "yes" : "no"));
            // These execution lines are fixed to no because the batch never runs dimensions,
            // tagging or edits on the site plan.
            report.AppendLine("FullStackExecuted=no");
            report.AppendLine("TaggingExecuted=no");
            report.AppendLine("SourceViewModified=no");
            report.AppendLine("PlotAsIs=" + (included ? "yes" : "no"));
            report.AppendLine();
        }

        /// <summary>
        /// Copies each preflight eligibility row into the report with its element counts,
        /// eligibility and reason.
        /// </summary>
        private static void WriteFloorEligibilityAudit(StringBuilder report, List<GalroLiaOneClickPreflight.FloorPlanEligibility> rows)
        {
            report.AppendLine("FLOOR PLAN ELIGIBILITY");
            report.AppendLine("----------------------");
            // A null list writes only the heading lines.
            if (rows == null)
            {
                return;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                GalroLiaOneClickPreflight.FloorPlanEligibility row = rows[i];
                report.AppendLine("View=" + row.ViewName);
                report.AppendLine("Level=" + row.LevelName);
                report.AppendLine("BasicWalls=" + row.BasicWalls);
                report.AppendLine("Doors=" + row.Doors);
                report.AppendLine("Windows=" + row.Windows);
                report.AppendLine("Rooms=" + row.Rooms);
                report.AppendLine("Floors=" + row.Floors);
                report.AppendLine("CurtainWalls=" + row.CurtainWalls);
                report.AppendLine("Eligible=" + (row.Eligible ? "yes" : "no"));
                report.AppendLine("Reason=" + row.Reason);
                report.AppendLine();
            }
        }

        /// <summary>
        /// Turns the selected floor-plan ids into ViewPlan objects, dropping ids that resolve to
        /// nothing, templates and site plans.
        /// </summary>
        private static List<ViewPlan> ResolveSelectedPlans(Document doc, GalroLiaOneClickContext.SetupChoices setup)
        {
            List<ViewPlan> result = new List<ViewPlan>();
            if (doc == null || setup == null || setup.SelectedFloorPlanIds == null)
            {
                return result;
            }

            for (int i = 0; i < setup.SelectedFloorPlanIds.Count; i++)
            {
                ViewPlan vp = doc.GetElement(setup.SelectedFloorPlanIds[i]) as ViewPlan;
                // Site plans are filtered out here because they are handled separately by the site
                // plan choice.
                if (vp == null || vp.IsTemplate || GalroLiaOneClickPreflight.IsSitePlanView(vp))
                {
                    continue;
                }

                result.Add(vp);
            }

            // Plans without a generating level sort after all others through double.MaxValue; ties
            // sort by name ignoring case, e.g. two plans at elevation 0 named "B plan" and "a
            // plan" give "a plan" first.
            return result.OrderBy(p => p.GenLevel == null ? double.MaxValue : p.GenLevel.Elevation)
                .ThenBy(p => p.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Turns the selected section ids into true section views, dropping templates, other view
        /// types and any section the registry marks as a presentation source, then orders them by
        /// name ignoring case.
        /// </summary>
        private static List<ViewSection> ResolveSelectedSections(Document doc, GalroLiaOneClickContext.SetupChoices setup)
        {
            List<ViewSection> result = new List<ViewSection>();
            if (doc == null || setup == null || setup.SelectedSectionIds == null)
            {
                return result;
            }

            for (int i = 0; i < setup.SelectedSectionIds.Count; i++)
            {
                ViewSection sec = doc.GetElement(setup.SelectedSectionIds[i]) as ViewSection;
                // The ViewType check excludes other view kinds that are also ViewSection objects,
                // such as elevations and detail views.
                if (sec == null || sec.IsTemplate || sec.ViewType != ViewType.Section)
                {
                    continue;
                }

                string outKind;
                string phase;
                // Registered legend and schedule source views are removed here so Section AI never
                // runs on them.
                if (GalroLiaOutputRegistry.TryRead(sec, out outKind, out phase) && IsPresentationSourceKind(outKind))
                {
                    continue;
                }

                result.Add(sec);
            }

            // Name order decides the order in which sections run through every section stage.
            return result.OrderBy(v => v.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// True for the six registry output kinds that mark door, window and curtain-wall legend
        /// and schedule sources, compared ignoring case; null or empty is false.
        /// </summary>
        private static bool IsPresentationSourceKind(string kind)
        {
            if (string.IsNullOrEmpty(kind))
            {
                return false;
            }

            // Each comparison ignores case, so "doorlegend" also matches.
            return string.Equals(kind, "DoorLegend", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(kind, "WindowLegend", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(kind, "CurtainWallLegend", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(kind, "DoorSchedule", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(kind, "WindowSchedule", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(kind, "CurtainWallSchedule", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Single pattern for wiring commands in the batch: activate the preferred plan, run the
        /// command, record success/skip/fail, and keep going.
        /// </summary>
        private static Result InvokeStableCommand(
            UIDocument uidoc,
            ExternalCommandData commandData,
            ElementSet elements,
            ViewPlan preferredPlan,
            IExternalCommand command,
            string subsystemName,
            List<string> successful,
            List<string> failed,
            List<string> cancelled,
            StringBuilder report,
            bool writeResultLines = true)
        {
            // The preferred plan is activated if given and a failed activation is ignored; the
            // command then runs against whatever view is active.
            if (preferredPlan != null)
            {
                TryActivateView(uidoc, preferredPlan, out _);
            }

            string msg = "";
            Result res;
            // An exception becomes Failed with its message, so a command called through here can
            // never abort the batch.
            try
            {
                res = command.Execute(commandData, ref msg, elements);
            }
            catch (Exception ex)
            {
                res = Result.Failed;
                msg = ex.Message;
            }

            // Result lines are written only when requested and a report is given; callers that
            // format their own block pass false or null.
            if (writeResultLines && report != null)
            {
                report.AppendLine("Result=" + res);
                report.AppendLine("FailureReason=" + (res == Result.Succeeded
                    ? ""
                    : string.IsNullOrEmpty(msg) ? res.ToString() : msg));
            }

            // Cancelled is recorded as skipped, and anything else that is not Succeeded as failed,
            // with the result name as fallback text, e.g. "Cancelled" when msg is empty.
            if (res == Result.Succeeded)
            {
                successful.Add(subsystemName);
            }
            else if (res == Result.Cancelled)
            {
                cancelled.Add(subsystemName);
                GalroLiaOneClickContext.RecordSkipped(subsystemName, string.IsNullOrEmpty(msg) ? "Cancelled" : msg);
            }
            else
            {
                failed.Add(subsystemName);
                GalroLiaOneClickContext.RecordFailed(subsystemName, string.IsNullOrEmpty(msg) ? "Failed" : msg);
            }

            return res;
        }

        /// <summary>
        /// Maps a Result to the word used in summaries: Succeeded gives Complete, Cancelled gives
        /// Cancelled, and any other value gives Failed.
        /// </summary>
        private static string StatusWord(Result r)
        {
            if (r == Result.Succeeded) return "Complete";
            if (r == Result.Cancelled) return "Cancelled";
            return "Failed";
        }

        /// <summary>
        /// Collects non-template elevation views that carry a CD elevation name or are registered
        /// as GalroLia-owned; a null document gives an empty list.
        /// </summary>
        private static List<View> CollectCdElevations(Document doc)
        {
            List<View> result = new List<View>();
            if (doc == null)
            {
                return result;
            }

            IList<Element> all = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .WhereElementIsNotElementType()
                .ToElements();

            for (int i = 0; i < all.Count; i++)
            {
                View v = all[i] as View;
                // The collector returns every view class, so non-elevations and templates are
                // filtered here.
                if (v == null || v.IsTemplate || v.ViewType != ViewType.Elevation)
                {
                    continue;
                }

                // Either test is enough, so a renamed view that is still registered is kept.
                if (GalroLiaOutputRegistry.IsCdElevationName(v.Name) ||
                    GalroLiaOutputRegistry.IsGalroLiaOwned(v))
                {
                    result.Add(v);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first elevation whose upper-cased name starts with "CD &lt;compass&gt;
        /// ELEVATION"; e.g. "CD North Elevation 2" matches compass NORTH. No match or a null list
        /// gives an empty string.
        /// </summary>
        private static string FindElevationNamed(List<View> elevs, string compass)
        {
            if (elevs == null)
            {
                return "";
            }

            // Both needle and name are upper-cased, so the prefix test ignores case.
            string needle = ("CD " + compass + " ELEVATION").ToUpperInvariant();
            for (int i = 0; i < elevs.Count; i++)
            {
                string n = (elevs[i].Name ?? "").ToUpperInvariant();
                if (n.StartsWith(needle))
                {
                    return elevs[i].Name ?? "";
                }
            }

            return "";
        }

        /// <summary>
        /// Counts non-null registry records of kind CurtainWallLegend; a null document or a null
        /// discovery result counts zero.
        /// </summary>
        private static int CountRegisteredCurtainWallLegends(Document doc)
        {
            int count = 0;
            if (doc == null)
            {
                return 0;
            }

            List<GalroLiaOutputRegistry.OutputRecord> cwLegendRecords =
                GalroLiaOutputRegistry.DiscoverByKind(doc, "CurtainWallLegend");
            // A null discovery result is treated the same as no records.
            if (cwLegendRecords == null)
            {
                return 0;
            }

            for (int lr = 0; lr < cwLegendRecords.Count; lr++)
            {
                if (cwLegendRecords[lr] == null)
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Ensures CW legend section views are registered before SheetAI discovery.
        /// </summary>
        private static void AppendCurtainWallPresentationRegistrationAudit(Document doc, StringBuilder report)
        {
            // With no report builder the method returns before registering anything, so callers
            // must pass one for registration to happen.
            if (report == null)
            {
                return;
            }

            try
            {
                List<ViewSection> legends = CurtainWallPresentationSheetEngine.DiscoverLegendViews(doc);
                if (legends == null || legends.Count == 0)
                {
                    return;
                }

                // All discovered legend views are registered as CurtainWallLegend produced by
                // CurtainWallCommand in one transaction; the registry's out message is not used.
                using (Transaction regTx = new Transaction(doc, "GalroLia — Ensure CW Legend Registration"))
                {
                    regTx.Start();
                    for (int rg = 0; rg < legends.Count; rg++)
                    {
                        ViewSection legend = legends[rg];
                        if (legend == null)
                        {
                            continue;
                        }

                        string regOut;
                        // Null legends are skipped inside the loop so one bad entry does not abort
                        // the transaction.
                        GalroLiaOutputRegistry.TryRegister(
                            doc,
                            legend,
                            "CurtainWallLegend",
                            "CurtainWallCommand",
                            out regOut);
                    }

                    regTx.Commit();
                }
            }
            catch (Exception regEx)
            {
                // Any failure, from discovery or the transaction, is logged as one line and the
                // batch carries on; an uncommitted transaction is rolled back when disposed.
                report.AppendLine("CWRegistrationEnsureFailed=" + regEx.Message);
            }
        }

        /// <summary>
        /// CW presentation sheet audit — reads SheetAI / view registry only (sheet batch owns placement).
        /// </summary>
        private static void AppendCurtainWallSheetingAudit(Document doc, int sheetsBefore, int sheetsAfter, StringBuilder report)
        {
            // Read-only audit; e.g. two sources with one placed on a curtain-wall sheet print
            // CWViewsPlaced=1 and an unplaced block for the other.
            if (report == null || doc == null)
            {
                return;
            }

            List<ViewSection> cwSources =
                CurtainWallPresentationSheetEngine.DiscoverLegendViews(doc);
            int cwRegisteredViews = CountRegisteredCurtainWallLegends(doc);

            int cwPresentationSheetCount = 0;
            List<ViewSheet> cwPresentationSheets = new List<ViewSheet>();
            // Every sheet in the document is scanned, not only sheets created in this run.
            System.Collections.Generic.IEnumerable<View> cwSheetScan =
                new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<View>();
            foreach (View sheetView in cwSheetScan)
            {
                ViewSheet sheet = sheetView as ViewSheet;
                if (sheet == null || sheet.IsTemplate)
                {
                    continue;
                }

                string sn = sheet.Name ?? "";
                string num = sheet.SheetNumber ?? "";
                // A sheet counts as a curtain-wall sheet by name prefix "CD CURTAIN WALL" or
                // number prefix "CD-60-CW-" or "CD-CW-", all ignoring case.
                bool isCwSheet =
                    sn.StartsWith("CD CURTAIN WALL PRESENTATION", StringComparison.OrdinalIgnoreCase) ||
                    sn.StartsWith("CD CURTAIN WALL", StringComparison.OrdinalIgnoreCase) ||
                    num.StartsWith("CD-60-CW-", StringComparison.OrdinalIgnoreCase) ||
                    num.StartsWith("CD-CW-", StringComparison.OrdinalIgnoreCase);
                if (isCwSheet)
                {
                    cwPresentationSheetCount++;
                    cwPresentationSheets.Add(sheet);
                }
            }

            // Ids of every view placed on any curtain-wall sheet, stored as numeric values for set
            // lookup.
            HashSet<long> placedCwViewIds = new HashSet<long>();
            for (int ps = 0; ps < cwPresentationSheets.Count; ps++)
            {
                ICollection<ElementId> vpIds = cwPresentationSheets[ps].GetAllViewports();
                foreach (ElementId vpId in vpIds)
                {
                    Viewport vp = doc.GetElement(vpId) as Viewport;
                    if (vp != null)
                    {
                        placedCwViewIds.Add(GalroLiaElementIdCompat.GetValue(vp.ViewId));
                    }
                }
            }

            int cwViewsPlaced = 0;
            int cwViewsUnplaced = 0;
            report.AppendLine("CURTAIN WALL SHEETING AUDIT");
            report.AppendLine("---------------------------");
            // The registered count is read again here rather than taken from the curtain-wall
            // stage.
            report.AppendLine("RegisteredCWViewCount=" + cwRegisteredViews);
            // These two lines carry the overall GalroLia sheet counts passed in from SHEETING, not
            // counts of curtain-wall sheets.
            report.AppendLine("CWPresentationSheetsBefore=" + sheetsBefore);
            report.AppendLine("CWPresentationSheetsAfter=" + sheetsAfter);
            report.AppendLine("CWPresentationSheetsCreatedOrFound=" + cwPresentationSheetCount);
            report.AppendLine("CWPresentationSheetsReused=seeSheetAI");
            // Only unplaced sources get their own id, name and reason lines; placed ones are only
            // counted.
            for (int s = 0; s < cwSources.Count; s++)
            {
                ViewSection src = cwSources[s];
                if (src == null)
                {
                    continue;
                }

                if (placedCwViewIds.Contains(GalroLiaElementIdCompat.GetValue(src.Id)))
                {
                    cwViewsPlaced++;
                }
                else
                {
                    cwViewsUnplaced++;
                    report.AppendLine("ViewId=" + GalroLiaElementIdCompat.GetValue(src.Id));
                    report.AppendLine("ViewName=" + (src.Name ?? ""));
                    report.AppendLine("Reason=NotPlacedOnCwPresentationSheet");
                }
            }

            report.AppendLine("CWViewsPlaced=" + cwViewsPlaced);
            report.AppendLine("CWViewsUnplaced=" + cwViewsUnplaced);
            // passed requires at least one registered view, one curtain-wall sheet and one placed
            // source view.
            report.AppendLine("passed=" + (cwRegisteredViews > 0 && cwPresentationSheetCount > 0 && cwViewsPlaced > 0
                ? "yes"
                : "no"));
            report.AppendLine();

            // The warning covers only the case of registered legends with no curtain-wall sheet at
            // all; unplaced views alone raise no warning.
            if (cwRegisteredViews > 0 && cwPresentationSheetCount == 0)
            {
                GalroLiaOneClickContext.RecordWarning("CurtainWalls",
                    "CW legend sources registered but no CW presentation sheets found.");
            }
        }

        /// <summary>
        /// Counts non-template sheets whose number starts with "CD-", ignoring case, or that the
        /// registry marks as GalroLia-owned, each sheet once; an exception stops the scan and
        /// returns the count so far.
        /// </summary>
        private static int CountGalroLiaSheets(Document doc)
        {
            int count = 0;
            try
            {
                System.Collections.Generic.IEnumerable<View> sheetViews =
                    new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSheet))
                        .Cast<View>();
                foreach (View v in sheetViews)
                {
                    ViewSheet sheet = v as ViewSheet;
                    if (sheet == null || sheet.IsTemplate)
                    {
                        continue;
                    }

                    string num = sheet.SheetNumber ?? "";
                    // A matching number counts the sheet and skips the registry lookup.
                    if (num.StartsWith("CD-", StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                        continue;
                    }

                    // Sheets with other numbers still count when registered as GalroLia-owned.
                    if (GalroLiaOutputRegistry.IsGalroLiaOwned(sheet))
                    {
                        count++;
                    }
                }
            }
            catch
            {
            }

            // An exception during the scan still returns the count reached so far.
            return count;
        }

        /// <summary>
        /// Returns the first sheet by number (ignoring case) that matches the same rule as
        /// CountGalroLiaSheets, or null on any exception.
        /// </summary>
        private static ViewSheet FindFirstGalroLiaSheet(Document doc)
        {
            try
            {
                // Ordering is by sheet number as text ignoring case, so "CD-10" sorts before
                // "CD-2".
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<View>()
                    .Where(v => v is ViewSheet && !v.IsTemplate)
                    .Cast<ViewSheet>()
                    .Where(s => (s.SheetNumber ?? "").StartsWith("CD-", StringComparison.OrdinalIgnoreCase) ||
                                GalroLiaOutputRegistry.IsGalroLiaOwned(s))
                    .OrderBy(s => s.SheetNumber ?? "", StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans context issues from newest to oldest for a RoofAI issue whose message contains
        /// "DetectedRoofType=" and returns the text after it up to the first space; e.g.
        /// "DetectedRoofType=Hip x" gives "Hip". No match gives an empty string.
        /// </summary>
        private static string TryReadLastRoofTypeFromIssues()
        {
            List<GalroLiaOneClickContext.Issue> snapshot = GalroLiaOneClickContext.SnapshotIssues();
            // Walking backwards makes the newest RoofAI issue win when several sections reported a
            // type.
            for (int i = snapshot.Count - 1; i >= 0; i--)
            {
                if (snapshot[i] == null ||
                    !string.Equals(snapshot[i].Module, "RoofAI", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string detail = snapshot[i].Message ?? "";
                int idx = detail.IndexOf("DetectedRoofType=", StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                {
                    continue;
                }

                // The match ignores case, and everything after the marker is kept before any cut
                // at a space.
                string rest = detail.Substring(idx + "DetectedRoofType=".Length);
                // A space right after the equals sign is not treated as a terminator: " Hip x" is
                // kept whole and trimmed to "Hip x".
                int space = rest.IndexOf(' ');
                if (space > 0)
                {
                    rest = rest.Substring(0, space);
                }

                return rest.Trim();
            }

            return "";
        }

        /// <summary>
        /// Counts wall foundation instances in the whole document; any exception counts as zero.
        /// </summary>
        private static int CountWallFoundations(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(WallFoundation))
                    .WhereElementIsNotElementType()
                    .ToElementIds()
                    .Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts structural foundation family instances in the whole document; any exception
        /// counts as zero.
        /// </summary>
        private static int CountStructuralFoundations(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                    .WhereElementIsNotElementType()
                    .ToElementIds()
                    .Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts walls whose Mark contains FOUNDATION anywhere, ignoring case; walls whose
        /// parameter read throws are skipped.
        /// </summary>
        private static int CountFoundationWalls(Document doc)
        {
            int n = 0;
            try
            {
                // Count walls whose Mark contains a known foundation marker (best effort).
                System.Collections.Generic.IEnumerable<Wall> walls =
                    new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>();
                foreach (Wall w in walls)
                {
                    if (w == null) continue;
                    try
                    {
                        Parameter mk = w.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        string mark = mk != null ? (mk.AsString() ?? "") : "";
                        // A Mark such as "FOUNDATION WALL 3" satisfies the last test on its own.
                        if (mark.IndexOf("GALROLIA_FOUNDATION_WALL", StringComparison.OrdinalIgnoreCase) >= 0
                            || mark.IndexOf("AI_FOUNDATION_WALL", StringComparison.OrdinalIgnoreCase) >= 0
                            || mark.IndexOf("FOUNDATION", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            n++;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return n;
        }

        /// <summary>
        /// Builds one snapshot per non-null section from a ground elevation and wall foundation
        /// extents read once for the whole document, then adds the build-up data found in each
        /// view.
        /// </summary>
        private static List<SectionVerticalSnapshot> CaptureSectionVerticalSnapshots(
            Document doc,
            List<ViewSection> sections)
        {
            List<SectionVerticalSnapshot> snaps = new List<SectionVerticalSnapshot>();
            if (doc == null || sections == null)
            {
                return snaps;
            }

            // If the ground elevation cannot be read, 0 ft is used, so the datum becomes 0 mm
            // rather than NaN.
            double groundFt = 0;
            try
            {
                groundFt = SiteGroundHelper.GetGroundElevationFeet(doc);
            }
            catch
            {
            }

            double fndTopMm = double.NaN;
            double fndBotMm = double.NaN;
            // Both extents stay NaN when the document has no wall foundations, as in the first
            // capture before strip creation.
            TryGetWallFoundationExtentsMm(doc, out fndTopMm, out fndBotMm);

            for (int si = 0; si < sections.Count; si++)
            {
                ViewSection sec = sections[si];
                if (sec == null)
                {
                    continue;
                }

                SectionVerticalSnapshot snap = new SectionVerticalSnapshot();
                snap.SectionViewId = GalroLiaElementIdCompat.GetValue(sec.Id);
                snap.SectionName = sec.Name ?? "";
                // Every section in one capture gets the same ground datum.
                snap.GroundDatumZMm = FeetToMmLocal(groundFt);
                // The band is datum ± 150 mm; e.g. ground at 1.0 ft gives a datum of 304.8 mm, a
                // band top of 454.8 mm and a band bottom of 154.8 mm.
                snap.GroundBandTopMm = snap.GroundDatumZMm + 150.0;
                snap.GroundBandBottomMm = snap.GroundDatumZMm - 150.0;
                snap.FootingTopMm = fndTopMm;
                snap.FootingBottomMm = fndBotMm;

                // Build-up origins and slab fields are filled per view; a view without build-up
                // markers keeps those fields at NaN and an empty list.
                CollectBuildUpOriginsInView(doc, sec, snap);
                snaps.Add(snap);
            }

            return snaps;
        }

        /// <summary>
        /// Fills the build-up fields of a snapshot from instances owned by this view whose Mark
        /// contains GALROLIA_SECTION_SLAB_BUILDUP or AI_SECTION_SLAB_BUILDUP, then matches a floor
        /// to the highest origin; an exception leaves the fields as collected so far.
        /// </summary>
        private static void CollectBuildUpOriginsInView(
            Document doc,
            View view,
            SectionVerticalSnapshot snap)
        {
            if (doc == null || view == null || snap == null)
            {
                return;
            }

            try
            {
                // A view-filtered collector returns elements visible in the view, model instances
                // included.
                System.Collections.Generic.IEnumerable<FamilyInstance> refs =
                    new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>();
                foreach (FamilyInstance fi in refs)
                {
                    if (fi == null || !fi.IsValidObject)
                    {
                        continue;
                    }

                    // The OwnerViewId check keeps only instances that belong to this view,
                    // dropping model instances that are merely visible in it.
                    if (fi.OwnerViewId != view.Id)
                    {
                        continue;
                    }

                    Parameter mk = fi.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    string mark = mk != null ? (mk.AsString() ?? "") : "";
                    // Either marker is accepted, each matched ignoring case anywhere in the Mark.
                    if (mark.IndexOf("GALROLIA_SECTION_SLAB_BUILDUP", StringComparison.OrdinalIgnoreCase) < 0 &&
                        mark.IndexOf("AI_SECTION_SLAB_BUILDUP", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    LocationPoint lp = fi.Location as LocationPoint;
                    if (lp != null && lp.Point != null)
                    {
                        snap.BuildUpOrigins.Add(lp.Point);
                    }
                }

                // Heights are derived only when at least one origin was found.
                if (snap.BuildUpOrigins.Count > 0)
                {
                    double minZ = double.MaxValue;
                    double maxZ = double.MinValue;
                    for (int oi = 0; oi < snap.BuildUpOrigins.Count; oi++)
                    {
                        double z = snap.BuildUpOrigins[oi].Z;
                        if (z > maxZ) maxZ = z;
                        if (z < minZ) minZ = z;
                    }

                    // Only the highest origin is used: origins at 0.5 ft and 1.0 ft give an
                    // underside and top anchor of 304.8 mm.
                    snap.SlabUndersideZMm = FeetToMmLocal(maxZ);
                    snap.TopAnchorZMm = FeetToMmLocal(maxZ);
                    // The build-up bottom is a fixed 250 mm below the top, e.g. 304.8 mm gives
                    // 54.8 mm.
                    snap.BuildUpBottomMm = FeetToMmLocal(maxZ) - 250.0;

                    // Resolve slab id by bbox bottom near build-up origins (optional).
                    try
                    {
                        // The floor whose bounding-box bottom is closest to the highest origin is
                        // chosen from all floors in the document.
                        double topFt = maxZ;
                        ElementId bestId = null;
                        double bestScore = double.MaxValue;
                        System.Collections.Generic.IEnumerable<Floor> floors =
                            new FilteredElementCollector(doc)
                                .OfClass(typeof(Floor))
                                .Cast<Floor>();
                        foreach (Floor fl in floors)
                        {
                            if (fl == null)
                            {
                                continue;
                            }

                            BoundingBoxXYZ bb = fl.get_BoundingBox(null);
                            if (bb == null)
                            {
                                continue;
                            }

                            // The score is the vertical gap in feet; e.g. a floor bottom at 0.98
                            // ft against an origin at 1.0 ft scores 0.02.
                            double score = System.Math.Abs(bb.Min.Z - topFt);
                            if (score < bestScore)
                            {
                                bestScore = score;
                                bestId = fl.Id;
                            }
                        }

                        // Only a gap under 0.05 ft, 15.24 mm, stores the id; a farther closest
                        // floor leaves SlabElementId at 0.
                        if (bestId != null && bestScore < 0.05)
                        {
                            snap.SlabElementId = GalroLiaElementIdCompat.GetValue(bestId);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the highest top and lowest bottom over the bounding boxes of all wall
        /// foundations, in millimetres; with none, or on any exception, both stay NaN.
        /// </summary>
        private static void TryGetWallFoundationExtentsMm(Document doc, out double topMm, out double bottomMm)
        {
            topMm = double.NaN;
            bottomMm = double.NaN;
            if (doc == null)
            {
                return;
            }

            try
            {
                double maxZ = double.MinValue;
                double minZ = double.MaxValue;
                bool any = false;
                System.Collections.Generic.IEnumerable<WallFoundation> foundations =
                    new FilteredElementCollector(doc)
                        .OfClass(typeof(WallFoundation))
                        .Cast<WallFoundation>();
                foreach (WallFoundation fnd in foundations)
                {
                    if (fnd == null)
                    {
                        continue;
                    }

                    BoundingBoxXYZ bb = fnd.get_BoundingBox(null);
                    if (bb == null)
                    {
                        continue;
                    }

                    // Extents are taken across all foundations together, so the top and bottom can
                    // come from different foundations.
                    if (bb.Max.Z > maxZ) maxZ = bb.Max.Z;
                    if (bb.Min.Z < minZ) minZ = bb.Min.Z;
                    any = true;
                }

                // The values are written only after the loop completes, which is why an exception
                // partway through leaves both NaN.
                if (any)
                {
                    topMm = FeetToMmLocal(maxZ);
                    bottomMm = FeetToMmLocal(minZ);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes one block per snapshot in the second capture. Movement is flagged when the top or
        /// bottom changed by more than 0.5 mm, when any origin at the same index moved more than
        /// 1e-6 ft, or when the origin count changed. passed also requires a non-NaN ground datum
        /// with a ±150 mm band.
        /// </summary>
        private static void AppendSectionVerticalStabilityAudit(
            StringBuilder report,
            Document doc,
            List<ViewSection> sections,
            List<SectionVerticalSnapshot> before,
            List<SectionVerticalSnapshot> after)
        {
            if (report == null)
            {
                return;
            }

            report.AppendLine("SECTION VERTICAL STABILITY AUDIT");
            report.AppendLine("--------------------------------");

            // Keyed by section id; a later duplicate id overwrites an earlier entry.
            Dictionary<long, SectionVerticalSnapshot> beforeBySection =
                new Dictionary<long, SectionVerticalSnapshot>();
            if (before != null)
            {
                for (int bi = 0; bi < before.Count; bi++)
                {
                    beforeBySection[before[bi].SectionViewId] = before[bi];
                }
            }

            // A null second capture is treated as empty.
            List<SectionVerticalSnapshot> finalSnaps = after ?? new List<SectionVerticalSnapshot>();
            // With no snapshots in the second capture but sections present, a failed block is
            // written for each section and the audit stops.
            if (finalSnaps.Count == 0 && sections != null)
            {
                for (int s = 0; s < sections.Count; s++)
                {
                    if (sections[s] == null)
                    {
                        continue;
                    }

                    report.AppendLine("Section=" + sections[s].Name);
                    report.AppendLine("passed=no");
                    report.AppendLine("FailureReason=NoAfterSnapshot");
                }

                return;
            }

            for (int i = 0; i < finalSnaps.Count; i++)
            {
                SectionVerticalSnapshot af = finalSnaps[i];
                SectionVerticalSnapshot bf;
                // A section missing from the first capture gets NaN values there, which never
                // count as movement.
                beforeBySection.TryGetValue(af.SectionViewId, out bf);

                double beforeTop = bf != null ? bf.TopAnchorZMm : double.NaN;
                double beforeUnd = bf != null ? bf.BuildUpBottomMm : double.NaN;
                double afterTop = af.TopAnchorZMm;
                double afterUnd = af.BuildUpBottomMm;

                bool moved = false;
                // NaN on either side skips the comparison; e.g. a section with no build-up in both
                // captures is never flagged by height.
                if (!double.IsNaN(beforeTop) && !double.IsNaN(afterTop) &&
                    Math.Abs(beforeTop - afterTop) > 0.5)
                {
                    moved = true;
                }

                if (!double.IsNaN(beforeUnd) && !double.IsNaN(afterUnd) &&
                    Math.Abs(beforeUnd - afterUnd) > 0.5)
                {
                    moved = true;
                }

                // Origins are compared pairwise by list position only when both counts match.
                if (bf != null && bf.BuildUpOrigins != null && af.BuildUpOrigins != null &&
                    bf.BuildUpOrigins.Count == af.BuildUpOrigins.Count)
                {
                    for (int oi = 0; oi < af.BuildUpOrigins.Count; oi++)
                    {
                        XYZ o0 = bf.BuildUpOrigins[oi];
                        XYZ o1 = af.BuildUpOrigins[oi];
                        if (o0.DistanceTo(o1) > 1e-6)
                        {
                            moved = true;
                            break;
                        }
                    }
                }
                else if (bf != null &&
                         ((bf.BuildUpOrigins == null ? 0 : bf.BuildUpOrigins.Count) !=
                          (af.BuildUpOrigins == null ? 0 : af.BuildUpOrigins.Count)))
                {
                    // A count mismatch is flagged only when a first-capture snapshot exists; e.g.
                    // 2 origins before and 3 after sets moved.
                    moved = true;
                }

                // Both band fields are derived from the datum in CaptureSectionVerticalSnapshots,
                // so this holds whenever the datum is not NaN.
                bool groundOk = !double.IsNaN(af.GroundDatumZMm) &&
                                Math.Abs(af.GroundBandTopMm - af.GroundDatumZMm - 150.0) < 0.01 &&
                                Math.Abs(af.GroundDatumZMm - af.GroundBandBottomMm - 150.0) < 0.01;

                // A section passes only with no movement and a valid ground band.
                bool passed = !moved && groundOk;

                report.AppendLine("Section=" + af.SectionName);
                report.AppendLine("SlabId=" + af.SlabElementId);
                report.AppendLine("SlabUndersideZMm=" + FormatMm(af.SlabUndersideZMm));
                report.AppendLine("BuildUpTopBeforeFoundationMm=" + FormatMm(beforeTop));
                report.AppendLine("BuildUpBottomBeforeFoundationMm=" + FormatMm(beforeUnd));
                report.AppendLine("BuildUpTopAfterFoundationMm=" + FormatMm(afterTop));
                report.AppendLine("BuildUpBottomAfterFoundationMm=" + FormatMm(afterUnd));
                report.AppendLine("BuildUpMovedAfterFoundation=" + (moved ? "yes" : "no"));
                report.AppendLine("GroundDatumZMm=" + FormatMm(af.GroundDatumZMm));
                report.AppendLine("GroundBandTopMm=" + FormatMm(af.GroundBandTopMm));
                report.AppendLine("GroundBandBottomMm=" + FormatMm(af.GroundBandBottomMm));
                // The 150 mm offsets are printed as constants that match the band used in
                // CaptureSectionVerticalSnapshots.
                report.AppendLine("GroundAboveDatumMm=" + (150.0).ToString("0.###"));
                report.AppendLine("GroundBelowDatumMm=" + (150.0).ToString("0.###"));
                report.AppendLine("FootingTopMm=" + FormatMm(af.FootingTopMm));
                report.AppendLine("FootingBottomMm=" + FormatMm(af.FootingBottomMm));
                // These two lines are fixed text; no datum in this audit is computed from the
                // footing extents, which are only printed.
                report.AppendLine("FootingUsedForBuildUpVerticalDatum=no");
                report.AppendLine("FootingUsedForGroundVerticalDatum=no");
                report.AppendLine("passed=" + (passed ? "yes" : "no"));
            }
        }

        /// <summary>
        /// Formats millimetres with up to three decimals in the current culture, e.g. 54.8 prints
        /// as "54.8" and 100 as "100"; NaN prints empty.
        /// </summary>
        private static string FormatMm(double mm)
        {
            if (double.IsNaN(mm))
            {
                return "";
            }

            return mm.ToString("0.###");
        }

        /// <summary>
        /// Revit stores lengths internally in feet, and one foot is exactly 304.8 mm.
        /// </summary>
        private static double FeetToMmLocal(double feet)
        {
            return feet * 304.8;
        }

        /// <summary>
        /// Writes the FullStack context block for one plan: target plan and level, the view active
        /// before activation, and, when the engine left an audit, the collector view ids,
        /// discovered counts and cross-level rejections it reports.
        /// </summary>
        private static void AppendOneClickFullStackContext(
            StringBuilder report,
            int iteration,
            ViewPlan targetPlan,
            string activeViewBeforeName,
            long activeViewBeforeId,
            FullStackDimensionCommandV5Auto.FullStackOneClickContextAudit audit)
        {
            if (report == null)
            {
                return;
            }

            report.AppendLine();
            report.AppendLine("ONE CLICK FULLSTACK CONTEXT");
            report.AppendLine("---------------------------");
            report.AppendLine("Iteration=" + iteration);
            report.AppendLine("TargetPlanName=" + (targetPlan != null ? (targetPlan.Name ?? "") : ""));
            report.AppendLine("TargetPlanViewId=" + (targetPlan != null ? GalroLiaElementIdCompat.GetValue(targetPlan.Id) : 0));
            Level targetLevel = targetPlan != null ? targetPlan.GenLevel : null;
            report.AppendLine("TargetLevelName=" + (targetLevel != null ? (targetLevel.Name ?? "") : ""));
            report.AppendLine("TargetLevelId=" + (targetLevel != null ? GalroLiaElementIdCompat.GetValue(targetLevel.Id) : 0));
            report.AppendLine("ActiveViewBefore=" + activeViewBeforeName);
            report.AppendLine("ActiveViewBeforeId=" + activeViewBeforeId);

            // Without an audit the block still prints the engine name and SameAsManual=yes, plus
            // AuditMissing=yes to show that those values were not read from the engine.
            if (audit == null)
            {
                report.AppendLine("ActiveViewAtEngineEntry=");
                report.AppendLine("EngineUsed=FullStackDimensionCommandV5Auto");
                report.AppendLine("SameAsManual=yes");
                report.AppendLine("AuditMissing=yes");
                return;
            }

            report.AppendLine("ActiveViewAtEngineEntry=" + audit.ActiveViewAtEngineEntryName);
            report.AppendLine("ActiveViewAtEngineEntryId=" + audit.ActiveViewAtEngineEntryId);
            report.AppendLine("WallCollectorViewId=" + audit.WallCollectorViewId);
            report.AppendLine("DoorCollectorViewId=" + audit.DoorCollectorViewId);
            report.AppendLine("WindowCollectorViewId=" + audit.WindowCollectorViewId);
            report.AppendLine("CurtainWallCollectorViewId=" + audit.CurtainWallCollectorViewId);
            report.AppendLine("DiscoveredDoorCount=" + audit.DiscoveredDoorCount);
            report.AppendLine("DiscoveredWindowCount=" + audit.DiscoveredWindowCount);
            report.AppendLine("DiscoveredCurtainWallCount=" + audit.DiscoveredCurtainWallCount);
            report.AppendLine("AcceptedOpeningIds=" + audit.AcceptedOpeningIds);
            report.AppendLine("AcceptedOpeningHostIds=" + audit.AcceptedOpeningHostIds);
            report.AppendLine("CrossLevelOpeningRejectedCount=" + audit.CrossLevelOpeningRejectedCount);
            report.AppendLine("CrossLevelOpeningRejectedIds=" + audit.CrossLevelOpeningRejectedIds);
            report.AppendLine("PreviousPlanStateDetected=" + (audit.PreviousPlanStateDetected ? "yes" : "no"));
            report.AppendLine("UsedExplicitTargetPlan=" + (audit.UsedExplicitTargetPlan ? "yes" : "no"));
            report.AppendLine("EngineUsed=" + audit.EngineUsed);
            report.AppendLine("SameAsManual=" + (audit.SameAsManual ? "yes" : "no"));
        }

        /// <summary>
        /// Sets the UI active view and turns any exception into false with its message; a null
        /// document or view fails with the reason "null".
        /// </summary>
        private static bool TryActivateView(UIDocument uidoc, View view, out string failureReason)
        {
            failureReason = "";
            if (uidoc == null || view == null)
            {
                failureReason = "null";
                return false;
            }

            try
            {
                // Setting ActiveView can throw, for example while another operation blocks view
                // switching, so the call is wrapped.
                uidoc.ActiveView = view;
                return true;
            }
            catch (Exception ex)
            {
                failureReason = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Writes the location, full name, file version, last write time and module version id of
        /// the executing assembly; each read that fails leaves its field empty instead of failing
        /// the report.
        /// </summary>
        private static void AppendRuntimeIdentity(StringBuilder report)
        {
            if (report == null)
            {
                return;
            }

            report.AppendLine("GALROLIA RUNTIME IDENTITY");
            report.AppendLine("---------------------------");

            try
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                string assemblyLocation = executingAssembly != null ? (executingAssembly.Location ?? "") : "";
                report.AppendLine("AssemblyLocation=" + assemblyLocation);
                report.AppendLine("AssemblyFullName=" + (executingAssembly != null ? (executingAssembly.FullName ?? "") : ""));

                string fileVersion = "";
                // File version and last write time are read only when the assembly has a location
                // on disk that exists.
                if (!string.IsNullOrEmpty(assemblyLocation) && File.Exists(assemblyLocation))
                {
                    try
                    {
                        FileVersionInfo info = FileVersionInfo.GetVersionInfo(assemblyLocation);
                        fileVersion = info != null ? (info.FileVersion ?? "") : "";
                    }
                    catch
                    {
                    }

                    try
                    {
                        report.AppendLine("AssemblyLastWriteUtc=" + File.GetLastWriteTimeUtc(assemblyLocation).ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    }
                    catch
                    {
                        report.AppendLine("AssemblyLastWriteUtc=");
                    }
                }
                else
                {
                    report.AppendLine("AssemblyLastWriteUtc=");
                }

                report.AppendLine("AssemblyFileVersion=" + fileVersion);

                string moduleVersionId = "";
                try
                {
                    if (executingAssembly != null && executingAssembly.ManifestModule != null)
                    {
                        // ModuleVersionId differs for every build of an assembly, so it identifies
                        // the exact binary that ran.
                        moduleVersionId = executingAssembly.ManifestModule.ModuleVersionId.ToString();
                    }
                }
                catch
                {
                }

                report.AppendLine("ExecutingAssemblyModuleVersionId=" + moduleVersionId);
            }
            catch (Exception ex)
            {
                report.AppendLine("AssemblyLocation=ERROR:" + ex.Message);
            }

            report.AppendLine();
        }

        /// <summary>
        /// Builds the user-facing summary from the gathered values and the context issues and
        /// writes it. Without DetailedDiagnostics the report file holds only the summary; with it
        /// the summary is appended to the full report and written to both report files.
        /// </summary>
        private static void WriteUserFacingProjectSummary(
            Document doc,
            string reportPath,
            StringBuilder detailReport,
            GalroLiaOneClickContext.SetupChoices setup,
            List<string> floorNames,
            int roomsFound,
            int roomsDimensioned,
            int roomsSkippedByDesign,
            Result doorResult,
            Result windowResult,
            int cwPresentations,
            List<string> elevationNames,
            int elevationsStyled,
            int sectionsProcessed,
            int roofSectionsProcessed,
            string roofTypeNote,
            int foundationQualified,
            string foundationResultText,
            int specNotesUpdated,
            string resultsSkippedText,
            bool fatal)
        {
            // Issues are snapshotted once and used for both the skipped and the attention lines.
            List<GalroLiaOneClickContext.Issue> issues = GalroLiaOneClickContext.SnapshotIssues();

            // Module statuses depend on setup: doors disabled gives "Not selected" whatever
            // doorResult holds. An empty foundation result under the Existing option becomes
            // "Existing foundations retained".
            GalroLiaOneClickProjectSummary.Snapshot s = new GalroLiaOneClickProjectSummary.Snapshot
            {
                ProjectName = doc != null ? (doc.Title ?? "") : "",
                Fatal = fatal,
                FloorPlanNames = floorNames ?? new List<string>(),
                RoomsFound = roomsFound,
                RoomsDimensioned = roomsDimensioned,
                RoomsSkippedByDesign = roomsSkippedByDesign,
                DoorsStatus = FormatModuleStatus(setup != null && setup.DoorDocumentationEnabled, doorResult, "Door documentation"),
                WindowsStatus = FormatModuleStatus(setup != null && setup.WindowDocumentationEnabled, windowResult, "Window documentation"),
                CurtainWallPresentations = cwPresentations,
                ElevationNames = elevationNames ?? new List<string>(),
                ElevationsStyled = elevationsStyled,
                SectionsProcessed = sectionsProcessed,
                RoofSectionsProcessed = roofSectionsProcessed,
                RoofTypeNote = roofTypeNote ?? "",
                FoundationOption = setup != null ? (setup.FoundationOption ?? "Existing") : "Existing",
                FoundationQualifiedWalls = foundationQualified,
                FoundationResult = string.IsNullOrEmpty(foundationResultText)
                    ? (string.Equals(setup != null ? (setup.FoundationOption ?? "Existing") : "Existing", "Existing", StringComparison.OrdinalIgnoreCase)
                        ? "Existing foundations retained"
                        : "")
                    : foundationResultText,
                SpecNotesEnabled = setup != null && setup.SpecNotesEnabled,
                SpecNotesUpdated = specNotesUpdated,
                SitePlanSelected = setup != null && setup.IncludeSitePlan,
                SheetLines = GalroLiaOneClickProjectSummary.ListProductionSheets(doc),
                SkippedByDesign = GalroLiaOneClickProjectSummary.BuildSkippedLines(issues, resultsSkippedText),
                NeedsAttention = GalroLiaOneClickProjectSummary.BuildAttentionLines(issues)
            };

            // Do not print internal diagnostics on the user-facing page. Internal
            // diagnostics still remain in GalroLiaOneClick.txt and, optionally, detail files.
            if (DetailedDiagnostics && !string.IsNullOrEmpty(GalroLiaDuplicateMarkAudit.LastAuditBlock) && detailReport != null)
            {
                // The duplicate mark audit block goes only into the diagnostic report, before the
                // summary is appended.
                detailReport.AppendLine();
                detailReport.AppendLine(GalroLiaDuplicateMarkAudit.LastAuditBlock);
                detailReport.AppendLine();
            }

            // The summary is built even when nothing will be written to disk, since the builder is
            // called before the diagnostic check.
            string summary = GalroLiaOneClickProjectSummary.Build(s);
            try
            {
                // In diagnostic mode the full report, now ending with the summary, overwrites the
                // main report file and is then copied to the detail file.
                if (DetailedDiagnostics)
                {
                    if (detailReport != null)
                    {
                        detailReport.AppendLine();
                        detailReport.AppendLine(summary.TrimEnd());
                        detailReport.AppendLine();
                        File.WriteAllText(reportPath, detailReport.ToString(), Encoding.UTF8);
                    }

                    string detailPath = GetDetailReportPath();
                    if (detailReport != null)
                    {
                        File.WriteAllText(detailPath, detailReport.ToString(), Encoding.UTF8);
                    }
                }
                else
                {
                    // Without diagnostics the summary alone replaces the report file, and the
                    // buffered diagnostic text is never written.
                    File.WriteAllText(reportPath, summary, Encoding.UTF8);
                }
            }
            catch
            {
                // Never fail the batch because the text file could not be written.
            }
        }

        /// <summary>
        /// Maps a module's setup flag and result to summary text; e.g. enabled with Cancelled gives
        /// "&lt;label&gt; skipped", and enabled with Failed gives "&lt;label&gt; needs attention".
        /// </summary>
        private static string FormatModuleStatus(bool enabled, Result result, string label)
        {
            if (!enabled)
            {
                return "Not selected";
            }

            if (result == Result.Succeeded)
            {
                return label + " completed";
            }

            if (result == Result.Cancelled)
            {
                return label + " skipped";
            }

            return label + " needs attention";
        }

        /// <summary>
        /// The report folder is RevitAIPlugin under the temp path. A failure to create it is
        /// ignored, and the path is returned anyway; the writes that use it catch their own errors.
        /// </summary>
        private static string GetReportPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch
            {
            }

            return Path.Combine(dir, ReportFileName);
        }

        /// <summary>
        /// Shares the folder with the main report and differs only in file name.
        /// </summary>
        private static string GetDetailReportPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch
            {
            }

            return Path.Combine(dir, DetailReportFileName);
        }

        /// <summary>
        /// Writes only in diagnostic mode; each call rewrites both the main and the detail file
        /// with the whole buffer so far, and write errors are swallowed.
        /// </summary>
        private static void Flush(string path, StringBuilder report)
        {
            if (!DetailedDiagnostics || report == null)
            {
                return;
            }

            try
            {
                // The detail path is resolved on every call, which also creates the folder again
                // if it was removed during the run.
                File.WriteAllText(path, report.ToString(), Encoding.UTF8);
                File.WriteAllText(GetDetailReportPath(), report.ToString(), Encoding.UTF8);
            }
            catch
            {
                // Never fail the batch because the text file could not be written.
            }
        }
    }
}
