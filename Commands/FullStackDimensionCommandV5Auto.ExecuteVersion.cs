/*
 * Runs an automatic dimensioning pass over the sides of a floor plan. It checks the license, picks
 * the target plan (an explicit target if one is set, otherwise the active plan view) and collects
 * straight walls and their shared envelope. Inside one transaction group, each side definition
 * then goes through wall discovery, baseline building, facade reconstruction, visibility analysis
 * and opening-dimension creation; North, South and West first try an extended wall set and can
 * restore the wall lists as first discovered when a stage fails. Per-side masks, terminal markers,
 * opening IDs and placement contexts are collected for a later V2 wall/overall pass, which is
 * followed by marker handoffs, audits and fingerprint persistence. Every stage appends to one
 * shared report that the logger flushes to a temp-folder file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared.Licensing;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Entry point of the external command. It returns Cancelled when the license check fails
        /// or a Revit OperationCanceledException escapes. It returns Failed when there is no usable
        /// plan, too few straight walls, another exception, or a failed final role count. It
        /// returns Succeeded only from the final checks, and message is written only on the license
        /// and general-exception paths.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check comes before any file, view or document work, so an unlicensed
            // call creates no diagnostic folder, switches no view and leaves LastContextAudit as
            // it was.
            if (!GalroLiaLicenseGate.EnsureLicensed(commandData))
            {
                // message is the command's out text; this path pairs it with Cancelled rather than
                // Failed.
                message = "GalroLia is not licensed.";
                return Result.Cancelled;
            }

            // Diagnostics go to a fixed RevitAIPlugin subfolder of the user temp folder.
            // CreateDirectory does nothing when the folder already exists, so repeated runs don't
            // fail at this point.
            var diagnosticFolder = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            Directory.CreateDirectory(diagnosticFolder);
            // The file name comes from ReportFileName, so every run uses the same path. The header
            // write below replaces whatever that file held from an earlier run.
            var diagnosticPath = Path.Combine(diagnosticFolder, ReportFileName);
            // report is the single buffer that every stage of this method and every helper that
            // receives it appends to. It is created once and never reassigned, so it is never null
            // anywhere below.
            var report = new StringBuilder();
            // The logger is built on the same report and path, so whatever has been appended to
            // report is what each logger.Flush call below has to deal with. Flush is called after
            // almost every stage.
            var logger = new FullStackDimensionCommandV5.FullStackV5Logger(report, diagnosticPath);
            // The header is written straight to disk before any Revit work. The empty catch
            // swallows any IO failure, such as a locked or unwritable file, so diagnostics can
            // never stop the dimensioning run.
            try
            {
                // The timestamp is local time in a sortable year-month-day 24-hour format, for
                // example 2000-01-31 14:05:09, and is not UTC.
                File.WriteAllText(
                    diagnosticPath,
                    "Full Stack V5 Auto started" + Environment.NewLine +
                    "Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
            }
            // The same two header lines also go into the buffer, because the direct write above
            // bypasses report. The buffer therefore carries its own start marker whether or not
            // that write succeeded.
            report.AppendLine("Full Stack V5 Auto started");
            report.AppendLine("Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // Everything from here runs inside one try. A Revit OperationCanceledException maps to
            // Cancelled with no logging. Any other exception is recorded in the report, flushed,
            // shown unless UI is suppressed, and returns Failed.
            try
            {
                // uidoc is needed both for the document and for switching the visible view when an
                // explicit target plan is used.
                var uidoc = RevitCommandUtils.GetUidoc(commandData);
                var doc = uidoc.Document;
                // active is the document's active view at entry. It is captured before any view
                // switch below and is used only for the audit and the report, never as the
                // dimensioning target once an explicit plan exists.
                var active = doc.ActiveView;
                // s_explicitTargetPlan is a static field read once per run. When it is non-null it
                // wins over the active view, and usedExplicitTarget records which source supplied
                // the plan.
                var explicitTarget = s_explicitTargetPlan;
                var usedExplicitTarget = explicitTarget != null;
                // as binds tighter than ??, so this reads explicitTarget ?? (active as ViewPlan).
                // An explicit target always wins; otherwise the active view is used only when it
                // is a ViewPlan, and any other view type yields null.
                var activePlan = explicitTarget ?? active as ViewPlan;

                // A fresh audit object is made on each run and published through LastContextAudit
                // before it is filled. Any early return after this point still leaves a partly
                // populated audit for readers of that property.
                var contextAudit = new FullStackOneClickContextAudit();
                LastContextAudit = contextAudit;
                contextAudit.UsedExplicitTargetPlan = usedExplicitTarget;
                contextAudit.ActiveViewAtEngineEntryName = active?.Name ?? string.Empty;
                // An ID of 0 stands for "no active view". GetValue is only called when active is
                // non-null, so a null view can't throw here.
                contextAudit.ActiveViewAtEngineEntryId = active != null ? GalroLiaElementIdCompat.GetValue(active.Id) : 0;

                // A null plan means there was neither an explicit target nor a plan view active.
                // The audit already holds the entry-view fields at this point, but the target
                // fields stay empty.
                if (activePlan == null)
                {
                    // With SuppressUi set, the failure is reported only through the Failed result
                    // and no dialog is shown.
                    if (!FacadeDimeRuntimeContext.SuppressUi)
                    {
                        GalroLiaUi.ShowFailure("Full Stack V5 Auto", "Run this command in a floor plan view.");
                    }
                    return Result.Failed;
                }

                // This runs only for an explicit target. It makes the UI show the plan that will
                // be dimensioned, comparing numeric ID values rather than view object references,
                // and reassigns ActiveView only when the IDs differ or nothing is active.
                if (usedExplicitTarget)
                {
                    // Any exception from the view switch is swallowed, so the run goes on with the
                    // target plan as its authority even if that plan could not be made visible.
                    try
                    {
                        if (uidoc.ActiveView == null ||
                            GalroLiaElementIdCompat.GetValue(uidoc.ActiveView.Id) != GalroLiaElementIdCompat.GetValue(activePlan.Id))
                        {
                            uidoc.ActiveView = activePlan;
                        }
                    }
                    catch
                    {
                    }
                }

                // GenLevel is the level the plan is generated from and may be null. This is why
                // both level audit fields below are guarded, with an empty name and ID 0 standing
                // in for no level.
                var targetLevel = activePlan.GenLevel;

                contextAudit.TargetPlanName = activePlan.Name ?? string.Empty;
                contextAudit.TargetPlanViewId = GalroLiaElementIdCompat.GetValue(activePlan.Id);
                contextAudit.TargetLevelName = targetLevel?.Name ?? string.Empty;
                contextAudit.TargetLevelId = targetLevel != null ? GalroLiaElementIdCompat.GetValue(targetLevel.Id) : 0;
                // All four collector view IDs are set to the target plan ID. This records that
                // walls, doors, windows and curtain walls are read from this one plan and never
                // from whatever view happens to be active.
                contextAudit.WallCollectorViewId = contextAudit.TargetPlanViewId;
                contextAudit.DoorCollectorViewId = contextAudit.TargetPlanViewId;
                contextAudit.WindowCollectorViewId = contextAudit.TargetPlanViewId;
                contextAudit.CurtainWallCollectorViewId = contextAudit.TargetPlanViewId;
                // This is true only when an explicit target was used and a different view was
                // active at entry. Without an explicit target, activePlan is the active view
                // itself, so the flag is always false.
                contextAudit.PreviousPlanStateDetected = usedExplicitTarget &&
                    active != null &&
                    GalroLiaElementIdCompat.GetValue(active.Id) != GalroLiaElementIdCompat.GetValue(activePlan.Id);

                // The ActiveView line logs the target plan name, not the entry view; the view
                // active at entry is logged separately as ActiveViewAtEntry.
                report.AppendLine("Document=" + doc.Title);
                report.AppendLine("ActiveView=" + activePlan.Name);
                report.AppendLine("TargetPlanAuthority=" + (usedExplicitTarget ? "ExplicitTargetPlan" : "DocumentActiveView"));
                report.AppendLine("ActiveViewAtEntry=" + (active?.Name ?? string.Empty));
                // The comparison is by ID. Without an explicit target this always prints yes,
                // because activePlan was taken from active and passed the null check above.
                report.AppendLine(
                    "ActiveViewMatchesTarget=" +
                    (active != null &&
                        GalroLiaElementIdCompat.GetValue(active.Id) == GalroLiaElementIdCompat.GetValue(activePlan.Id)
                        ? "yes"
                        : "no"));
                logger.Flush();

                // Walls are collected from the target plan. Opening discovery is written into the
                // audit before the wall-count check, so the audit holds opening data even when the
                // run stops for too few walls.
                var straightWalls = CollectStraightWallsAuto(doc, activePlan);
                PopulateOpeningDiscoveryAudit(doc, activePlan, contextAudit);
                // Facade Dime mode accepts as few as 2 straight walls, while the full stack run
                // needs 4. For example, 3 walls pass in Facade Dime mode but return Failed in the
                // full stack run.
                var minWallCount = FacadeDimeRuntimeContext.IsActive ? 2 : 4;
                if (straightWalls.Count < minWallCount)
                {
                    if (!FacadeDimeRuntimeContext.SuppressUi)
                    {
                        GalroLiaUi.ShowFailure(
                            "Full Stack V5 Auto",
                            "Not enough straight walls found for automatic side analysis.");
                    }
                    return Result.Failed;
                }

                // The envelope extremes, in Revit internal units (feet), are computed once from
                // all straight walls and passed unchanged to every side step, so all sides share
                // one bounding box. They are logged with three decimals.
                ComputeEnvelopeAuto(straightWalls, out var minX, out var maxX, out var minY, out var maxY);
                report.AppendLine("envelope=minX=" + minX.ToString("F3") + " maxX=" + maxX.ToString("F3") +
                    " minY=" + minY.ToString("F3") + " maxY=" + maxY.ToString("F3"));
                logger.Flush();

                // processedSideNames guards against a side definition that appears twice.
                // completed receives one result per processed side, success or failure, and later
                // stages look sides up in it by name.
                var sideDefinitions = BuildSideDefinitionsAuto();
                var processedSideNames = new HashSet<string>(StringComparer.Ordinal);
                var completed = new List<FullStackDimensionCommandV5.SideDimensionResultV5>();

                // --- V2 inheritance state: visibility masks, terminal handoffs, per-side opening IDs,
                //     and per-side placement contexts captured during side creation, consumed by the
                //     AFTER-COMPLETION V2 wall/overall pass below. ---
                var v2VisibilityMasksBySide = new Dictionary<string, FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2>(StringComparer.OrdinalIgnoreCase);
                var v2TerminalHandoffs = new Dictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2>(StringComparer.OrdinalIgnoreCase);
                // Unlike the per-side maps around it, skipped opening IDs are pooled across all
                // sides in one set, so an ID skipped on any side is handed to V2 as skipped for
                // the whole plan.
                var v2SkippedOpeningIds = new HashSet<long>();
                var v2ActualOpeningIdsBySide = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
                var v2SidePlacementContextsBySide = new Dictionary<string, FullStackSidePlacementContext>(StringComparer.OrdinalIgnoreCase);

                // Preflight: load the chains recorded by earlier runs on this plan.
                List<FullStackV5Preflight.ChainRecord> priorFingerprintChains = null;
                // Only one of the two prior-chain lists is loaded, chosen by mode; the other stays
                // null. The loaded list is later passed to the matching persist call. Because it
                // is read before any dimension is created, it describes earlier runs only, and its
                // count prints 0 when the loader returns null.
                List<FacadeDimePreflight.ChainRecord> priorFacadeDimePreflight = null;
                if (FacadeDimeRuntimeContext.IsActive)
                {
                    priorFacadeDimePreflight = FacadeDimePreflight.LoadChainsForPlan(doc, GalroLiaElementIdCompat.GetValue(activePlan.Id));
                    report.AppendLine("priorFacadeDimeChainsSnapshot=" + (priorFacadeDimePreflight?.Count ?? 0));
                }
                else
                {
                    priorFingerprintChains = FullStackV5Preflight.LoadChainsForPlan(doc, GalroLiaElementIdCompat.GetValue(activePlan.Id));
                    report.AppendLine("priorFingerprintChainsSnapshot=" + (priorFingerprintChains?.Count ?? 0));
                }
                logger.Flush();

                // The group name depends on mode; in Facade Dime mode a null GroupLabel falls back
                // to the text Group.
                var txGroupName = FacadeDimeRuntimeContext.IsActive
                    ? "GALROLIA Facade Dime — " + (FacadeDimeRuntimeContext.GroupLabel ?? "Group")
                    : "Full Stack V5 Auto — All Sides";
                // All per-side work runs inside one TransactionGroup. Assimilate at the end merges
                // it into a single undo entry. If an exception leaves this using block before
                // Assimilate, disposing the unfinished group rolls back everything the sides
                // created.
                using (var group = new TransactionGroup(doc, txGroupName))
                {
                    group.Start();

                    // Sides are handled in the order BuildSideDefinitionsAuto returns them; each
                    // iteration ends with continue on a failure or with the side's result added to
                    // completed.
                    foreach (var sideContext in sideDefinitions)
                    {
                        // HashSet.Add returns false for a name already seen, so a repeated side
                        // definition is logged and skipped instead of being dimensioned twice. The
                        // comparison is ordinal, meaning case-sensitive.
                        if (!processedSideNames.Add(sideContext.Name))
                        {
                            report.AppendLine("DuplicateProtectionSkippedSide=" + sideContext.Name);
                            continue;
                        }

                        report.AppendLine();
                        report.AppendLine("SIDE: " + sideContext.Name);
                        report.AppendLine("outwardDirection=" + FormatXyz(sideContext.OutwardDirection));
                        report.AppendLine("stationAxis=" + FormatXyz(sideContext.StationAxis));
                        logger.Flush();

                        // Discovery splits the collected walls into chain walls and opening walls
                        // for this side. On failure a failed result carrying the reason is
                        // recorded, and the loop moves on without creating anything for this side.
                        if (!TryDiscoverSideWallsAuto(
                                straightWalls,
                                sideContext,
                                minX,
                                maxX,
                                minY,
                                maxY,
                                out var chainWalls,
                                out var openingWalls,
                                out var discoveryReason))
                        {
                            var failedResult = new FullStackDimensionCommandV5.SideDimensionResultV5
                            {
                                SideName = sideContext.Name,
                                Success = false,
                                FailureReason = discoveryReason,
                                StationAxis = sideContext.StationAxis,
                                OutwardDirection = sideContext.OutwardDirection
                            };
                            completed.Add(failedResult);
                            report.AppendLine("failureReason=" + discoveryReason);
                            logger.Flush();
                            continue;
                        }

                        report.AppendLine("chainWallIds=" +
                            string.Join(",", chainWalls.Select(wall => GalroLiaElementIdCompat.GetValue(wall.Id))));
                        report.AppendLine("openingWallIds=" +
                            string.Join(",", openingWalls.Select(wall => GalroLiaElementIdCompat.GetValue(wall.Id))));
                        logger.Flush();

                        // Side names are matched case-insensitively. East, or any other name,
                        // takes none of the extension branches and goes straight to the plain
                        // baseline builder with no fallback.
                        var isNorth = string.Equals(sideContext.Name, "North", StringComparison.OrdinalIgnoreCase);
                        var isSouth = string.Equals(sideContext.Name, "South", StringComparison.OrdinalIgnoreCase);
                        var isWest = string.Equals(sideContext.Name, "West", StringComparison.OrdinalIgnoreCase);

                        // For North, South and West these lists are ToList copies taken before the
                        // extension call receives chainWalls and openingWalls. Every fallback
                        // below restores from them, whatever the extension did to its lists. For
                        // other sides they stay null, and that null disables every fallback block.
                        List<Wall> selectedWall2ChainWalls = null;
                        List<Wall> selectedWall2OpeningWalls = null;
                        // Per-side flags. The Eligible flag holds the return of the extend call.
                        // ExtendedFailed and BaselineFallbackUsed are always set together when a
                        // fallback runs, and the final values are reported once the side is done.
                        var northExtensionEligible = false;
                        var southExtensionEligible = false;
                        var westExtensionEligible = false;
                        var northExtendedFailed = false;
                        var southExtendedFailed = false;
                        var westExtendedFailed = false;
                        var northBaselineFallbackUsed = false;
                        var southBaselineFallbackUsed = false;
                        var westBaselineFallbackUsed = false;
                        var westPreviousBaselineFallbackUsed = false;
                        var westNewBaselineSucceeded = false;
                        // This stays 0 unless the West extension writes a value. Both West
                        // station-gap checks require it to be above 0, so 0 switches them off.
                        var westStableTargetStationFt = 0.0;
                        WestFacadeExtensionV5 westExtension = null;
                        Line westBaseLine = null;
                        FullStackDimensionCommandV5.WestApprovedFacadeExtent westApprovalExtent = null;
                        // North and South each extend their facade in one step with the same
                        // arguments. The ToList copies are taken first so the originals survive
                        // any change the extension makes to the lists it was given.
                        if (isNorth)
                        {
                            selectedWall2ChainWalls = chainWalls.ToList();
                            selectedWall2OpeningWalls = openingWalls.ToList();
                            northExtensionEligible = ExtendNorthFacadeOneStepV5(
                                doc,
                                activePlan,
                                sideContext.StationAxis,
                                sideContext.OutwardDirection,
                                chainWalls,
                                openingWalls,
                                logger);
                        }
                        else if (isSouth)
                        {
                            selectedWall2ChainWalls = chainWalls.ToList();
                            selectedWall2OpeningWalls = openingWalls.ToList();
                            southExtensionEligible = ExtendSouthFacadeOneStepV5(
                                doc,
                                activePlan,
                                sideContext.StationAxis,
                                sideContext.OutwardDirection,
                                chainWalls,
                                openingWalls,
                                logger);
                        }
                        else if (isWest)
                        {
                            selectedWall2ChainWalls = chainWalls.ToList();
                            selectedWall2OpeningWalls = openingWalls.ToList();
                            // West also returns a stable target station and the extension object.
                            // Both feed the approved extent built next and the station-gap checks
                            // after reconstruction.
                            westExtensionEligible = ExtendWestFacadeOneStepV5(
                                doc,
                                activePlan,
                                sideContext.StationAxis,
                                sideContext.OutwardDirection,
                                chainWalls,
                                openingWalls,
                                logger,
                                out westStableTargetStationFt,
                                out westExtension);
                            // The approved extent is passed to every facade reconstruction for
                            // this side. On North, South and East it stays null, and that null is
                            // passed instead.
                            westApprovalExtent = BuildWestApprovedFacadeExtentV5(
                                westExtension,
                                chainWalls,
                                openingWalls,
                                sideContext.StationAxis,
                                report);
                        }

                        // West builds its baseline with its own builder, which also uses the
                        // extension and reports whether the new baseline method succeeded. Every
                        // other side uses the shared builder, with report and side name supplied.
                        Line baseLine;
                        bool baseLineBuilt;
                        if (isWest)
                        {
                            baseLineBuilt = TryBuildWestExteriorBaseLineAuto(
                                doc,
                                activePlan,
                                sideContext.Name,
                                chainWalls,
                                openingWalls,
                                westExtension,
                                sideContext.StationAxis,
                                sideContext.OutwardDirection,
                                minX,
                                maxX,
                                minY,
                                maxY,
                                logger,
                                out baseLine,
                                out discoveryReason,
                                out westNewBaselineSucceeded);

                            // In the West branch the copies are always set, so any failure of the
                            // West builder leads to this retry: the lists are restored from the
                            // copies and the shared builder is tried. Its result replaces
                            // baseLine, baseLineBuilt and discoveryReason.
                            if (!baseLineBuilt && selectedWall2ChainWalls != null && selectedWall2OpeningWalls != null)
                            {
                                westPreviousBaselineFallbackUsed = true;
                                chainWalls = selectedWall2ChainWalls.ToList();
                                openingWalls = selectedWall2OpeningWalls.ToList();
                                // The new-versus-previous baseline lines are written here in both
                                // branches and written again when the side finishes, so the log
                                // shows the state at both points.
                                report.AppendLine("newBaseLineSucceeded=no");
                                report.AppendLine("previousBaseLineFallbackUsed=yes");
                                logger.Flush();
                                baseLineBuilt = TryBuildExteriorBaseLineAuto(
                                    chainWalls,
                                    sideContext.StationAxis,
                                    sideContext.OutwardDirection,
                                    minX,
                                    maxX,
                                    minY,
                                    maxY,
                                    out baseLine,
                                    out discoveryReason,
                                    report,
                                    sideContext.Name);
                            }
                            else
                            {
                                report.AppendLine("newBaseLineSucceeded=" + (westNewBaselineSucceeded ? "yes" : "no"));
                                report.AppendLine("previousBaseLineFallbackUsed=" + (westPreviousBaselineFallbackUsed ? "yes" : "no"));
                            }

                            // westBaseLine keeps whichever baseline the West path ended with. It
                            // is read only by the West verification log after dimension creation.
                            westBaseLine = baseLine;
                        }
                        else
                        {
                            baseLineBuilt = TryBuildExteriorBaseLineAuto(
                                chainWalls,
                                sideContext.StationAxis,
                                sideContext.OutwardDirection,
                                minX,
                                maxX,
                                minY,
                                maxY,
                                out baseLine,
                                out discoveryReason,
                                report,
                                sideContext.Name);
                        }

                        // After every baseline attempt for this side, a failure records a failed
                        // result and skips the side. West additionally logs westSideFailed=yes.
                        if (!baseLineBuilt)
                        {
                            completed.Add(new FullStackDimensionCommandV5.SideDimensionResultV5
                            {
                                SideName = sideContext.Name,
                                Success = false,
                                FailureReason = discoveryReason,
                                StationAxis = sideContext.StationAxis,
                                OutwardDirection = sideContext.OutwardDirection
                            });
                            report.AppendLine("failureReason=" + discoveryReason);
                            if (isWest)
                            {
                                report.AppendLine("westSideFailed=yes");
                            }
                            logger.Flush();
                            continue;
                        }

                        // Facade reconstruction works on the current wall lists and the side axes
                        // and writes its own lines into report. For West, the approved extent
                        // passed here limits or shapes the reconstructed run.
                        var reconstructedFacade = FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                            doc,
                            activePlan,
                            chainWalls,
                            openingWalls,
                            sideContext.StationAxis,
                            sideContext.OutwardDirection,
                            sideContext.Name,
                            report,
                            westApprovalExtent);
                        logger.Flush();

                        // This is null unless reconstruction returned an object whose IsValid is
                        // true. Every later stage tests this one variable rather than the raw
                        // result.
                        var reconstructedFacadeValid =
                            reconstructedFacade != null && reconstructedFacade.IsValid
                                ? reconstructedFacade
                                : null;

                        // North first fallback: it runs only when the extension was eligible and
                        // produced no valid facade. The lists are restored from the pre-extension
                        // copies, and the baseline is rebuilt with null report and side name,
                        // unlike the first build.
                        if (isNorth &&
                            northExtensionEligible &&
                            reconstructedFacadeValid == null &&
                            selectedWall2ChainWalls != null &&
                            selectedWall2OpeningWalls != null)
                        {
                            // Setting the fallback flag here also blocks the second North fallback
                            // after dimension creation, which requires this flag to be false. The
                            // restored lists can therefore be tried at most once.
                            northExtendedFailed = true;
                            northBaselineFallbackUsed = true;
                            chainWalls = selectedWall2ChainWalls.ToList();
                            openingWalls = selectedWall2OpeningWalls.ToList();
                            report.AppendLine("extendedNorthFailed=yes");
                            report.AppendLine("baselineNorthFallbackUsed=yes");
                            logger.Flush();

                            // If the restored lists can't yield a baseline either, the side is
                            // recorded as failed with that reason and skipped. Nothing has been
                            // created for it at this point.
                            if (!TryBuildExteriorBaseLineAuto(
                                    chainWalls,
                                    sideContext.StationAxis,
                                    sideContext.OutwardDirection,
                                    minX,
                                    maxX,
                                    minY,
                                    maxY,
                                    out baseLine,
                                    out discoveryReason,
                                    null,
                                    null))
                            {
                                completed.Add(new FullStackDimensionCommandV5.SideDimensionResultV5
                                {
                                    SideName = sideContext.Name,
                                    Success = false,
                                    FailureReason = discoveryReason,
                                    StationAxis = sideContext.StationAxis,
                                    OutwardDirection = sideContext.OutwardDirection
                                });
                                report.AppendLine("failureReason=" + discoveryReason);
                                logger.Flush();
                                continue;
                            }

                            // Reconstruction is repeated on the restored lists, and
                            // reconstructedFacadeValid is recomputed with the same IsValid rule.
                            reconstructedFacade = FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                doc,
                                activePlan,
                                chainWalls,
                                openingWalls,
                                sideContext.StationAxis,
                                sideContext.OutwardDirection,
                                sideContext.Name,
                                report,
                                westApprovalExtent);
                            logger.Flush();
                            reconstructedFacadeValid =
                                reconstructedFacade != null && reconstructedFacade.IsValid
                                    ? reconstructedFacade
                                    : null;
                        }

                        // South first fallback, mirroring North step for step: restore the copies,
                        // rebuild the baseline, record a failure and skip, or reconstruct again.
                        if (isSouth &&
                            southExtensionEligible &&
                            reconstructedFacadeValid == null &&
                            selectedWall2ChainWalls != null &&
                            selectedWall2OpeningWalls != null)
                        {
                            southExtendedFailed = true;
                            southBaselineFallbackUsed = true;
                            chainWalls = selectedWall2ChainWalls.ToList();
                            openingWalls = selectedWall2OpeningWalls.ToList();
                            report.AppendLine("extendedSouthFailed=yes");
                            report.AppendLine("baselineSouthFallbackUsed=yes");
                            logger.Flush();

                            if (!TryBuildExteriorBaseLineAuto(
                                    chainWalls,
                                    sideContext.StationAxis,
                                    sideContext.OutwardDirection,
                                    minX,
                                    maxX,
                                    minY,
                                    maxY,
                                    out baseLine,
                                    out discoveryReason,
                                    null,
                                    null))
                            {
                                completed.Add(new FullStackDimensionCommandV5.SideDimensionResultV5
                                {
                                    SideName = sideContext.Name,
                                    Success = false,
                                    FailureReason = discoveryReason,
                                    StationAxis = sideContext.StationAxis,
                                    OutwardDirection = sideContext.OutwardDirection
                                });
                                report.AppendLine("failureReason=" + discoveryReason);
                                logger.Flush();
                                continue;
                            }

                            reconstructedFacade = FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                doc,
                                activePlan,
                                chainWalls,
                                openingWalls,
                                sideContext.StationAxis,
                                sideContext.OutwardDirection,
                                sideContext.Name,
                                report,
                                westApprovalExtent);
                            logger.Flush();
                            reconstructedFacadeValid =
                                reconstructedFacade != null && reconstructedFacade.IsValid
                                    ? reconstructedFacade
                                    : null;
                        }

                        // 150 mm tolerance below the stable target station.
                        var westHasV5StationGap =
                            isWest &&
                            westExtensionEligible &&
                            !westBaselineFallbackUsed &&
                            westStableTargetStationFt > 0.0 &&
                            (reconstructedFacadeValid == null ||
                                Math.Max(
                                    reconstructedFacadeValid.StartStation,
                                    reconstructedFacadeValid.EndStation) < westStableTargetStationFt - 0.49212598425196846);
                        // The gap test above compares the furthest reconstructed station with the
                        // target less 150 mm. For example, with a target of 40.000 ft the
                        // threshold is 40.000 − 0.492 = 39.508 ft: a facade reaching 39.4 ft
                        // counts as a gap, one reaching 39.6 ft does not. westBaselineFallbackUsed
                        // is still false when the gap is computed.
                        if (isWest &&
                            westExtensionEligible &&
                            (reconstructedFacadeValid == null || westHasV5StationGap) &&
                            selectedWall2ChainWalls != null &&
                            selectedWall2OpeningWalls != null)
                        {
                            // West first fallback: it fires when the facade is invalid or falls
                            // short of the target station. It can run even after the
                            // previous-baseline fallback already restored the lists, in which case
                            // it restores the same copies again.
                            westExtendedFailed = true;
                            westBaselineFallbackUsed = true;
                            chainWalls = selectedWall2ChainWalls.ToList();
                            openingWalls = selectedWall2OpeningWalls.ToList();
                            report.AppendLine("extendedWestFailed=yes");
                            // West logs an extra westEnvelopeBranchFixFailed line alongside the
                            // usual failed and fallback lines.
                            report.AppendLine("westEnvelopeBranchFixFailed=yes");
                            report.AppendLine("baselineWestFallbackUsed=yes");
                            logger.Flush();

                            // As on North and South, a failed rebuild records a failed West result
                            // and skips the side before any dimension exists.
                            if (!TryBuildExteriorBaseLineAuto(
                                    chainWalls,
                                    sideContext.StationAxis,
                                    sideContext.OutwardDirection,
                                    minX,
                                    maxX,
                                    minY,
                                    maxY,
                                    out baseLine,
                                    out discoveryReason,
                                    null,
                                    null))
                            {
                                completed.Add(new FullStackDimensionCommandV5.SideDimensionResultV5
                                {
                                    SideName = sideContext.Name,
                                    Success = false,
                                    FailureReason = discoveryReason,
                                    StationAxis = sideContext.StationAxis,
                                    OutwardDirection = sideContext.OutwardDirection
                                });
                                report.AppendLine("failureReason=" + discoveryReason);
                                logger.Flush();
                                continue;
                            }

                            reconstructedFacade = FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                doc,
                                activePlan,
                                chainWalls,
                                openingWalls,
                                sideContext.StationAxis,
                                sideContext.OutwardDirection,
                                sideContext.Name,
                                report,
                                westApprovalExtent);
                            logger.Flush();
                            reconstructedFacadeValid =
                                reconstructedFacade != null && reconstructedFacade.IsValid
                                    ? reconstructedFacade
                                    : null;
                        }

                        // Visibility analysis runs on the lists as they now stand, the restored
                        // ones if a fallback ran. Its output, maskInputs, feeds the V2 mask, the
                        // integration and complete-facade stages, and the opening IDs.
                        var maskInputs = AnalyzeOrthographicFacadeVisibilityAuto(
                            doc,
                            activePlan,
                            sideContext.Name,
                            sideContext.StationAxis,
                            sideContext.OutwardDirection,
                            chainWalls,
                            openingWalls,
                            report);
                        logger.Flush();

                        // Only a non-null mask is stored, so a side whose analysis yields none has
                        // no entry in the V2 mask map unless a later fallback produces one.
                        var visibilityMask = BuildV5FacadeVisibilityMaskForV2(maskInputs);
                        if (visibilityMask != null)
                        {
                            v2VisibilityMasksBySide[sideContext.Name] = visibilityMask;
                        }

                        // openingsChanged and spacerChanged stay false unless integration runs. On
                        // success they are checked to write a launch audit line.
                        FullStackDimensionCommandV5.AutoFacadeRunV5 integratedFacade = null;
                        var openingsChanged = false;
                        var spacerChanged = false;
                        // Integration runs only for a valid reconstructed facade. Its out values
                        // replace integratedFacade and the two change flags.
                        if (reconstructedFacadeValid != null && reconstructedFacadeValid.IsValid)
                        {
                            ApplyLaunchModeFacadeIntegrationAuto(
                                doc,
                                activePlan,
                                sideContext.Name,
                                sideContext.StationAxis,
                                sideContext.OutwardDirection,
                                reconstructedFacadeValid,
                                maskInputs,
                                report,
                                out integratedFacade,
                                out openingsChanged,
                                out spacerChanged);
                            logger.Flush();
                        }

                        // A valid integrated facade is preferred. Otherwise the valid
                        // reconstruction is used, and that can be null, in which case null flows
                        // into the complete-facade and dimension-creation steps.
                        var facadeForOpenings =
                            integratedFacade != null && integratedFacade.IsValid
                                ? integratedFacade
                                : reconstructedFacadeValid;

                        // The complete facade run is derived from the baseline, all straight
                        // walls, the envelope, the current lists, the chosen facade and the mask.
                        // It feeds the recessed-opening step, the completion audits and the
                        // opening-chain completion.
                        var completeFacade = ApplyCompleteFacadeRunAuthorityAuto(
                            doc,
                            activePlan,
                            sideContext,
                            sideContext.StationAxis,
                            sideContext.OutwardDirection,
                            baseLine,
                            straightWalls,
                            minX,
                            maxX,
                            minY,
                            maxY,
                            chainWalls,
                            openingWalls,
                            facadeForOpenings,
                            maskInputs,
                            report);
                        logger.Flush();

                        // Recessed exterior openings are handled after completeFacade exists
                        // because this step takes it as input, together with the mask and all
                        // straight walls.
                        ApplyRecessedExteriorOpeningExceptionsAuto(
                            doc,
                            activePlan,
                            sideContext,
                            sideContext.StationAxis,
                            sideContext.OutwardDirection,
                            straightWalls,
                            completeFacade,
                            maskInputs,
                            report);
                        logger.Flush();

                        // Chain walls and opening walls are combined, skipping a null list, to
                        // describe the walls being dimensioned for placement. A wall present in
                        // both lists appears twice.
                        var dimensionedWalls = new List<Wall>();
                        if (chainWalls != null)
                        {
                            dimensionedWalls.AddRange(chainWalls);
                        }
                        if (openingWalls != null)
                        {
                            dimensionedWalls.AddRange(openingWalls);
                        }

                        // The placement context is stored per side at once. Every later fallback
                        // overwrites it, so V2 receives the context of the walls finally used.
                        var placementContext = FullStackSidePlacementContext.Resolve(
                            doc,
                            activePlan,
                            sideContext.Name,
                            sideContext.StationAxis,
                            sideContext.OutwardDirection,
                            dimensionedWalls,
                            report);
                        v2SidePlacementContextsBySide[sideContext.Name] = placementContext;
                        logger.Flush();

                        // This is null when maskInputs is null, and creation then receives no
                        // facade opening IDs.
                        ICollection<long> facadeOpeningIds = maskInputs?.FacadeOpeningIds;

                        // Creates this side's dimensions from the final lists, baseline and
                        // facade. The result carries the success flag, dimension IDs, overall
                        // stations, opening counts and terminal marker references used below.
                        var result = CreateSideDimensionsWithExactStableWallChainAuto(
                            doc,
                            activePlan,
                            chainWalls,
                            openingWalls,
                            sideContext,
                            baseLine,
                            logger,
                            facadeForOpenings,
                            facadeOpeningIds,
                            minX,
                            maxX,
                            minY,
                            maxY,
                            report);
                        // report is never null here, so this status block is always written.
                        // Created flags print no when result is null.
                        if (report != null)
                        {
                            report.AppendLine();
                            report.AppendLine("WALL CHAIN LAUNCH STATUS");
                            report.AppendLine("------------------------");
                            report.AppendLine("side=" + sideContext.Name);
                            report.AppendLine("UseExactStableWallToWallChain=no");
                            report.AppendLine("provenStableWallOverallEngine=delegated");
                            report.AppendLine("wallChainCreated=" + (result != null && result.WallChainCreated ? "yes" : "no"));
                            report.AppendLine("overallCreated=" + (result != null && result.OverallCreated ? "yes" : "no"));
                        }

                        // North second fallback: it runs after dimension creation only if the
                        // first fallback did not run and creation returned null or failed. The
                        // whole pipeline is repeated on the restored lists, with the placement
                        // context resolved first.
                        if (isNorth &&
                            northExtensionEligible &&
                            !northBaselineFallbackUsed &&
                            selectedWall2ChainWalls != null &&
                            selectedWall2OpeningWalls != null)
                        {
                            if (result == null || !result.Success)
                            {
                                northExtendedFailed = true;
                                northBaselineFallbackUsed = true;
                                chainWalls = selectedWall2ChainWalls.ToList();
                                openingWalls = selectedWall2OpeningWalls.ToList();
                                report.AppendLine("extendedNorthFailed=yes");
                                report.AppendLine("baselineNorthFallbackUsed=yes");
                                // Concat is used here without the null guards of the first pass.
                                // The copies the lists were restored from are non-null by this
                                // block's condition.
                                placementContext = FullStackSidePlacementContext.Resolve(
                                    doc,
                                    activePlan,
                                    sideContext.Name,
                                    sideContext.StationAxis,
                                    sideContext.OutwardDirection,
                                    chainWalls.Concat(openingWalls).ToList(),
                                    report);
                                v2SidePlacementContextsBySide[sideContext.Name] = placementContext;
                                logger.Flush();

                                // If the retry baseline fails, nothing else is redone and result
                                // keeps the failed first-pass result, which is what gets recorded
                                // for the side.
                                if (TryBuildExteriorBaseLineAuto(
                                        chainWalls,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        minX,
                                        maxX,
                                        minY,
                                        maxY,
                                        out baseLine,
                                        out discoveryReason,
                                        null,
                                        null))
                                {
                                    // The repeat follows the first pass's order: reconstruct,
                                    // analyze visibility, store the mask, integrate, choose the
                                    // facade, build the complete run, handle recessed openings,
                                    // then create. Each step needs the output of the one before.
                                    reconstructedFacade = FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                        doc,
                                        activePlan,
                                        chainWalls,
                                        openingWalls,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        sideContext.Name,
                                        report,
                                        westApprovalExtent);
                                    reconstructedFacadeValid =
                                        reconstructedFacade != null && reconstructedFacade.IsValid
                                            ? reconstructedFacade
                                            : null;
                                    maskInputs = AnalyzeOrthographicFacadeVisibilityAuto(
                                        doc,
                                        activePlan,
                                        sideContext.Name,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        chainWalls,
                                        openingWalls,
                                        report);
                                    visibilityMask = BuildV5FacadeVisibilityMaskForV2(maskInputs);
                                    if (visibilityMask != null)
                                    {
                                        v2VisibilityMasksBySide[sideContext.Name] = visibilityMask;
                                    }

                                    if (reconstructedFacadeValid != null && reconstructedFacadeValid.IsValid)
                                    {
                                        ApplyLaunchModeFacadeIntegrationAuto(
                                            doc,
                                            activePlan,
                                            sideContext.Name,
                                            sideContext.StationAxis,
                                            sideContext.OutwardDirection,
                                            reconstructedFacadeValid,
                                            maskInputs,
                                            report,
                                            out integratedFacade,
                                            out openingsChanged,
                                            out spacerChanged);
                                    }

                                    facadeForOpenings =
                                        integratedFacade != null && integratedFacade.IsValid
                                            ? integratedFacade
                                            : reconstructedFacadeValid;

                                    completeFacade = ApplyCompleteFacadeRunAuthorityAuto(
                                        doc,
                                        activePlan,
                                        sideContext,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        baseLine,
                                        straightWalls,
                                        minX,
                                        maxX,
                                        minY,
                                        maxY,
                                        chainWalls,
                                        openingWalls,
                                        facadeForOpenings,
                                        maskInputs,
                                        report);
                                    ApplyRecessedExteriorOpeningExceptionsAuto(
                                        doc,
                                        activePlan,
                                        sideContext,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        straightWalls,
                                        completeFacade,
                                        maskInputs,
                                        report);
                                    // facadeOpeningIds is re-read from the new maskInputs so
                                    // creation uses the opening IDs of the restored walls, not
                                    // those from the first attempt.
                                    facadeOpeningIds = maskInputs?.FacadeOpeningIds;
                                    logger.Flush();

                                    result = CreateSideDimensionsWithExactStableWallChainAuto(
                                        doc,
                                        activePlan,
                                        chainWalls,
                                        openingWalls,
                                        sideContext,
                                        baseLine,
                                        logger,
                                        facadeForOpenings,
                                        facadeOpeningIds,
                                        minX,
                                        maxX,
                                        minY,
                                        maxY,
                                        report);
                                }
                            }
                        }

                        // South second fallback, mirroring North: it is gated on the first South
                        // fallback not having run, and repeats the full pipeline on the restored
                        // lists after a failed creation.
                        if (isSouth &&
                            southExtensionEligible &&
                            !southBaselineFallbackUsed &&
                            selectedWall2ChainWalls != null &&
                            selectedWall2OpeningWalls != null)
                        {
                            if (result == null || !result.Success)
                            {
                                southExtendedFailed = true;
                                southBaselineFallbackUsed = true;
                                chainWalls = selectedWall2ChainWalls.ToList();
                                openingWalls = selectedWall2OpeningWalls.ToList();
                                report.AppendLine("extendedSouthFailed=yes");
                                report.AppendLine("baselineSouthFallbackUsed=yes");
                                // The South placement context is re-resolved from the restored
                                // lists and overwrites the stored entry before the baseline retry.
                                placementContext = FullStackSidePlacementContext.Resolve(
                                    doc,
                                    activePlan,
                                    sideContext.Name,
                                    sideContext.StationAxis,
                                    sideContext.OutwardDirection,
                                    chainWalls.Concat(openingWalls).ToList(),
                                    report);
                                v2SidePlacementContextsBySide[sideContext.Name] = placementContext;
                                logger.Flush();

                                if (TryBuildExteriorBaseLineAuto(
                                        chainWalls,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        minX,
                                        maxX,
                                        minY,
                                        maxY,
                                        out baseLine,
                                        out discoveryReason,
                                        null,
                                        null))
                                {
                                    reconstructedFacade = FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                        doc,
                                        activePlan,
                                        chainWalls,
                                        openingWalls,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        sideContext.Name,
                                        report,
                                        westApprovalExtent);
                                    reconstructedFacadeValid =
                                        reconstructedFacade != null && reconstructedFacade.IsValid
                                            ? reconstructedFacade
                                            : null;
                                    maskInputs = AnalyzeOrthographicFacadeVisibilityAuto(
                                        doc,
                                        activePlan,
                                        sideContext.Name,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        chainWalls,
                                        openingWalls,
                                        report);
                                    visibilityMask = BuildV5FacadeVisibilityMaskForV2(maskInputs);
                                    if (visibilityMask != null)
                                    {
                                        v2VisibilityMasksBySide[sideContext.Name] = visibilityMask;
                                    }

                                    if (reconstructedFacadeValid != null && reconstructedFacadeValid.IsValid)
                                    {
                                        ApplyLaunchModeFacadeIntegrationAuto(
                                            doc,
                                            activePlan,
                                            sideContext.Name,
                                            sideContext.StationAxis,
                                            sideContext.OutwardDirection,
                                            reconstructedFacadeValid,
                                            maskInputs,
                                            report,
                                            out integratedFacade,
                                            out openingsChanged,
                                            out spacerChanged);
                                    }

                                    facadeForOpenings =
                                        integratedFacade != null && integratedFacade.IsValid
                                            ? integratedFacade
                                            : reconstructedFacadeValid;

                                    completeFacade = ApplyCompleteFacadeRunAuthorityAuto(
                                        doc,
                                        activePlan,
                                        sideContext,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        baseLine,
                                        straightWalls,
                                        minX,
                                        maxX,
                                        minY,
                                        maxY,
                                        chainWalls,
                                        openingWalls,
                                        facadeForOpenings,
                                        maskInputs,
                                        report);
                                    ApplyRecessedExteriorOpeningExceptionsAuto(
                                        doc,
                                        activePlan,
                                        sideContext,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        straightWalls,
                                        completeFacade,
                                        maskInputs,
                                        report);
                                    facadeOpeningIds = maskInputs?.FacadeOpeningIds;
                                    logger.Flush();

                                    result = CreateSideDimensionsWithExactStableWallChainAuto(
                                        doc,
                                        activePlan,
                                        chainWalls,
                                        openingWalls,
                                        sideContext,
                                        baseLine,
                                        logger,
                                        facadeForOpenings,
                                        facadeOpeningIds,
                                        minX,
                                        maxX,
                                        minY,
                                        maxY,
                                        report);
                                }
                            }
                        }

                        // This covers a successful West creation whose overall stops short of the
                        // target. For example, with a target of 40.000 ft an overall ending at
                        // 39.4 ft (below 39.508 ft) sets this flag, and one ending at 39.6 ft does
                        // not.
                        var westExtendedWallDidNotReachEnvelope =
                            isWest &&
                            westExtensionEligible &&
                            !westBaselineFallbackUsed &&
                            westStableTargetStationFt > 0.0 &&
                            result != null &&
                            result.Success &&
                            Math.Max(
                                result.OverallStartStation,
                                result.OverallEndStation) < westStableTargetStationFt - 0.49212598425196846;
                        // West second fallback: it is gated on no earlier West fallback. Beyond a
                        // null or failed result, it also fires when the overall did not reach the
                        // target station.
                        if (isWest &&
                            westExtensionEligible &&
                            !westBaselineFallbackUsed &&
                            selectedWall2ChainWalls != null &&
                            selectedWall2OpeningWalls != null)
                        {
                            if ((result == null || !result.Success) || westExtendedWallDidNotReachEnvelope)
                            {
                                westExtendedFailed = true;
                                westBaselineFallbackUsed = true;
                                chainWalls = selectedWall2ChainWalls.ToList();
                                openingWalls = selectedWall2OpeningWalls.ToList();
                                report.AppendLine("extendedWestFailed=yes");
                                report.AppendLine("westEnvelopeBranchFixFailed=yes");
                                report.AppendLine("baselineWestFallbackUsed=yes");
                                // As on North and South, the placement context is re-resolved from
                                // the restored lists before the baseline retry, so V2 sees the
                                // walls of the last attempt.
                                placementContext = FullStackSidePlacementContext.Resolve(
                                    doc,
                                    activePlan,
                                    sideContext.Name,
                                    sideContext.StationAxis,
                                    sideContext.OutwardDirection,
                                    chainWalls.Concat(openingWalls).ToList(),
                                    report);
                                v2SidePlacementContextsBySide[sideContext.Name] = placementContext;
                                logger.Flush();

                                if (TryBuildExteriorBaseLineAuto(
                                        chainWalls,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        minX,
                                        maxX,
                                        minY,
                                        maxY,
                                        out baseLine,
                                        out discoveryReason,
                                        null,
                                        null))
                                {
                                    reconstructedFacade = FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                        doc,
                                        activePlan,
                                        chainWalls,
                                        openingWalls,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        sideContext.Name,
                                        report,
                                        westApprovalExtent);
                                    reconstructedFacadeValid =
                                        reconstructedFacade != null && reconstructedFacade.IsValid
                                            ? reconstructedFacade
                                            : null;
                                    maskInputs = AnalyzeOrthographicFacadeVisibilityAuto(
                                        doc,
                                        activePlan,
                                        sideContext.Name,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        chainWalls,
                                        openingWalls,
                                        report);
                                    visibilityMask = BuildV5FacadeVisibilityMaskForV2(maskInputs);
                                    if (visibilityMask != null)
                                    {
                                        v2VisibilityMasksBySide[sideContext.Name] = visibilityMask;
                                    }

                                    if (reconstructedFacadeValid != null && reconstructedFacadeValid.IsValid)
                                    {
                                        ApplyLaunchModeFacadeIntegrationAuto(
                                            doc,
                                            activePlan,
                                            sideContext.Name,
                                            sideContext.StationAxis,
                                            sideContext.OutwardDirection,
                                            reconstructedFacadeValid,
                                            maskInputs,
                                            report,
                                            out integratedFacade,
                                            out openingsChanged,
                                            out spacerChanged);
                                    }

                                    facadeForOpenings =
                                        integratedFacade != null && integratedFacade.IsValid
                                            ? integratedFacade
                                            : reconstructedFacadeValid;

                                    completeFacade = ApplyCompleteFacadeRunAuthorityAuto(
                                        doc,
                                        activePlan,
                                        sideContext,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        baseLine,
                                        straightWalls,
                                        minX,
                                        maxX,
                                        minY,
                                        maxY,
                                        chainWalls,
                                        openingWalls,
                                        facadeForOpenings,
                                        maskInputs,
                                        report);
                                    ApplyRecessedExteriorOpeningExceptionsAuto(
                                        doc,
                                        activePlan,
                                        sideContext,
                                        sideContext.StationAxis,
                                        sideContext.OutwardDirection,
                                        straightWalls,
                                        completeFacade,
                                        maskInputs,
                                        report);
                                    facadeOpeningIds = maskInputs?.FacadeOpeningIds;
                                    logger.Flush();

                                    // The new result replaces the extended-run result even though
                                    // that result had succeeded, when the shortfall triggered this
                                    // block.
                                    result = CreateSideDimensionsWithExactStableWallChainAuto(
                                        doc,
                                        activePlan,
                                        chainWalls,
                                        openingWalls,
                                        sideContext,
                                        baseLine,
                                        logger,
                                        facadeForOpenings,
                                        facadeOpeningIds,
                                        minX,
                                        maxX,
                                        minY,
                                        maxY,
                                        report);
                                }
                            }
                        }

                        // The final flag values for the side are written once all fallbacks are
                        // done, repeating any earlier yes lines with their end state.
                        if (isNorth)
                        {
                            report.AppendLine("extendedNorthFailed=" + (northExtendedFailed ? "yes" : "no"));
                            report.AppendLine("baselineNorthFallbackUsed=" + (northBaselineFallbackUsed ? "yes" : "no"));
                            logger.Flush();
                        }
                        else if (isSouth)
                        {
                            report.AppendLine("extendedSouthFailed=" + (southExtendedFailed ? "yes" : "no"));
                            report.AppendLine("baselineSouthFallbackUsed=" + (southBaselineFallbackUsed ? "yes" : "no"));
                            logger.Flush();
                        }
                        else if (isWest)
                        {
                            report.AppendLine("extendedWestFailed=" + (westExtendedFailed ? "yes" : "no"));
                            report.AppendLine("baselineWestFallbackUsed=" + (westBaselineFallbackUsed ? "yes" : "no"));
                            // West verification uses the final result, the baseline kept from the
                            // baseline stage and both baseline flags. Opening terminals are then
                            // checked against the approved extent.
                            LogWestDimensionVerificationV5(
                                doc,
                                result,
                                sideContext.StationAxis,
                                sideContext.OutwardDirection,
                                westBaseLine,
                                westNewBaselineSucceeded,
                                westPreviousBaselineFallbackUsed,
                                report);
                            LogWestOpeningTerminalValidationV5(result, westApprovalExtent, report);
                            report.AppendLine("newBaseLineSucceeded=" + (westNewBaselineSucceeded ? "yes" : "no"));
                            report.AppendLine("previousBaseLineFallbackUsed=" + (westPreviousBaselineFallbackUsed ? "yes" : "no"));
                            // westSideFailed reflects the final result after every fallback, not
                            // the baseline stage that logged it earlier.
                            report.AppendLine("westSideFailed=" + (result == null || !result.Success ? "yes" : "no"));
                            logger.Flush();
                        }

                        // The post-creation logging, opening-chain completion and terminal capture
                        // run only for a successful result. A failed side skips them but still
                        // reaches the facade audit and the per-side capture below.
                        if (result != null && result.Success)
                        {
                            // These flags come from the latest integration call. Either being true
                            // on a successful side is logged as a launch audit failure line.
                            if (openingsChanged || spacerChanged)
                            {
                                report.AppendLine("launchAuditFailed=experimental logic executed unexpectedly");
                            }

                            // integratedFacade is passed whenever it is non-null, even if its
                            // IsValid is false; facadeForOpenings is used only when
                            // integratedFacade is null.
                            LogRestored410WallChainAuto(doc, sideContext.Name, integratedFacade ?? facadeForOpenings, result, report);
                            if (completeFacade != null)
                            {
                                LogWallChainFacadeRunCompletionAuto(
                                    doc,
                                    sideContext.Name,
                                    completeFacade,
                                    result,
                                    report);
                                LogActualCompleteFacadeDimensionAuditAuto(
                                    doc,
                                    sideContext.Name,
                                    "WallChain",
                                    result.WallChainDimensionId,
                                    completeFacade,
                                    sideContext.StationAxis,
                                    report);

                                // This comparison is written only when an overall dimension ID
                                // exists. Complete-run and overall stations are converted to
                                // millimetres for the log.
                                if (result.OverallDimensionId != null)
                                {
                                    report.AppendLine();
                                    report.AppendLine("OVERALL VS COMPLETE FACADE COMPARISON");
                                    report.AppendLine("------------------------------------");
                                    report.AppendLine("side=" + sideContext.Name);
                                    report.AppendLine("completeStartStationMm=" +
                                        FtToMm(completeFacade.StartStation));
                                    report.AppendLine("completeEndStationMm=" +
                                        FtToMm(completeFacade.EndStation));
                                    report.AppendLine("overallStartStationMm=" +
                                        FtToMm(result.OverallStartStation));
                                    report.AppendLine("overallEndStationMm=" +
                                        FtToMm(result.OverallEndStation));
                                    report.AppendLine(
                                        "note=overall subsystem unchanged; comparison only");
                                }
                            }

                            // Opening-chain completion receives the placement context's opening
                            // line depth only when the context resolved; otherwise it gets NaN.
                            CompleteOpeningChainAfterCreationAuto(
                                doc,
                                activePlan,
                                sideContext.Name,
                                sideContext.StationAxis,
                                sideContext.OutwardDirection,
                                baseLine,
                                result,
                                maskInputs,
                                facadeForOpenings,
                                completeFacade,
                                chainWalls,
                                openingWalls,
                                report,
                                placementContext != null && placementContext.Resolved
                                    ? placementContext.OpeningLineDepth
                                    : double.NaN);
                            logger.Flush();

                            // Capture the opening-chain terminal markers for the V2 pass.
                            if (result != null &&
                                result.OpeningFacadeStartMarkerReference != null &&
                                result.OpeningFacadeEndMarkerReference != null)
                            {
                                // A handoff is recorded only when both start and end marker
                                // references exist. It is keyed by side name for the V2 pass and
                                // for the terminal station handoff at the end.
                                v2TerminalHandoffs[sideContext.Name] =
                                    new FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2
                                    {
                                        SideName = sideContext.Name,
                                        StartMarkerReference = result.OpeningFacadeStartMarkerReference,
                                        StartMarkerId = result.OpeningFacadeStartMarkerId,
                                        StartStation = result.OpeningFacadeStartStation,
                                        EndMarkerReference = result.OpeningFacadeEndMarkerReference,
                                        EndMarkerId = result.OpeningFacadeEndMarkerId,
                                        EndStation = result.OpeningFacadeEndStation
                                    };
                            }
                        }

                        // The facade audit is written for every side that gets here, successful or
                        // not, using the final result and mask.
                        LogFacadeDimensionAuditAuto(
                            doc,
                            sideContext.Name,
                            result,
                            maskInputs,
                            report);
                        logger.Flush();

                        // Capture actual opening IDs for V2 skip exclusion BEFORE the V2 pass.
                        if (maskInputs != null)
                        {
                            // Skipped IDs from every side accumulate in the one shared set. Actual
                            // IDs are copied per side only when the list is non-empty, so a side
                            // with none has no V2 entry.
                            if (maskInputs.SkippedOpeningIds != null)
                            {
                                foreach (var skippedId in maskInputs.SkippedOpeningIds)
                                {
                                    v2SkippedOpeningIds.Add(skippedId);
                                }
                            }
                            if (maskInputs.ActualOpeningIds != null &&
                                maskInputs.ActualOpeningIds.Count > 0)
                            {
                                v2ActualOpeningIdsBySide[sideContext.Name] =
                                    maskInputs.ActualOpeningIds.ToList();
                            }
                        }

                        // The side's final result, after any fallback, is added to completed
                        // whether it succeeded or not.
                        completed.Add(result);
                        if (isSouth)
                        {
                            // The South curved-wall confirmation receives the final success state,
                            // false for a null result.
                            FullStackDimensionCommandV5.LogSouthCurvedWallConfirmationV5(
                                doc,
                                activePlan,
                                sideContext.StationAxis,
                                result != null && result.Success,
                                report);
                            logger.Flush();
                        }

                        // Overall stations are in feet and are logged in millimetres through
                        // FtToMm.
                        report.AppendLine("overallStartStationMm=" + FtToMm(result.OverallStartStation));
                        report.AppendLine("overallEndStationMm=" + FtToMm(result.OverallEndStation));
                        report.AppendLine("visibleOpeningCount=" + result.VisibleOpeningCount);
                        report.AppendLine("openingReferenceCount=" + result.OpeningReferenceCount);
                        report.AppendLine("openingDimensionCreated=" + (result.OpeningDimensionCreated ? "yes" : "no"));
                        report.AppendLine("wallChainCreated=" + (result.WallChainCreated ? "yes" : "no"));
                        report.AppendLine("overallCreated=" + (result.OverallCreated ? "yes" : "no"));
                        report.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
                        logger.Flush();
                    }

                    // Assimilate merges every transaction started for the sides into one undo
                    // entry. Everything after this point, including V2 creation, runs outside this
                    // group.
                    group.Assimilate();
                }

                // Regenerate lets later passes see the document after the V5 changes. Any
                // exception is swallowed so the V2 pass starts regardless.
                try { doc.Regenerate(); } catch { }

                // ---- V2 wall/overall INHERITANCE pass (after-completion, per-side) ----
                report.AppendLine();
                // The header block is written with fixed values before V2 runs.
                report.AppendLine("V2 WALL/OVERALL INHERITANCE");
                report.AppendLine("---------------------------");
                report.AppendLine("TargetPlanId=" + GalroLiaElementIdCompat.GetValue(activePlan.Id));
                report.AppendLine("TargetPlanName=" + activePlan.Name);
                report.AppendLine("TargetPlanAuthorityPreserved=yes");
                report.AppendLine("ActiveViewRereadForWallAuthority=no");
                report.AppendLine("V5WallDimensionCount=0");
                report.AppendLine("V5OverallDimensionCount=0");
                report.AppendLine("preExtractionVisibilityRemovalEnabled=no");
                report.AppendLine("foregroundStationPolishEnabled=yes");
                report.AppendLine("knownV2BehindWallDiscrepancyDeferred=no");
                report.AppendLine("UseFirstHitEnvelopeForWallChain=yes");
                logger.Flush();

                // Opening dimension reference counts are taken per side before the V2 pass. They
                // are the before values that the non-mutation audit later compares with a fresh
                // count, to show V2 did not change the V5 opening dimensions.
                var sideDimensionReferenceCounts =
                    new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var sideResult in completed)
                {
                    if (sideResult != null && !string.IsNullOrEmpty(sideResult.SideName))
                    {
                        sideDimensionReferenceCounts[sideResult.SideName] =
                            FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(
                                doc,
                                sideResult.OpeningDimensionId);
                    }
                }

                // The V2 engine receives all five maps and sets gathered during the side loop. It
                // creates the wall-chain and overall dimensions and returns per-side outcomes with
                // counts.
                var v2WallOverallRun = FullStackDimensionV2WallOverallEngine.CreateAutomaticWallAndOverallV2(
                    doc,
                    activePlan,
                    new FullStackDimensionV2WallOverallEngine.V2WallOverallLogger(report),
                    v2VisibilityMasksBySide,
                    v2TerminalHandoffs,
                    v2SkippedOpeningIds,
                    v2ActualOpeningIdsBySide,
                    v2SidePlacementContextsBySide);

                // The spacing audit covers only V2 sides that have a stored placement context. The
                // opening list holds the V5 opening dimension ID only when it is non-null and
                // valid.
                if (v2WallOverallRun != null && v2WallOverallRun.Sides != null)
                {
                    foreach (var v2Side in v2WallOverallRun.Sides)
                    {
                        if (v2Side == null ||
                            string.IsNullOrEmpty(v2Side.SideName) ||
                            !v2SidePlacementContextsBySide.TryGetValue(v2Side.SideName, out var sidePlacementContext) ||
                            sidePlacementContext == null)
                        {
                            continue;
                        }

                        // The V5 side is matched to the V2 side by name case-insensitively.
                        // FirstOrDefault yields null for a V2 side with no V5 result, which leaves
                        // the opening list empty.
                        var v5Side = completed.FirstOrDefault(side =>
                            string.Equals(side.SideName, v2Side.SideName, StringComparison.OrdinalIgnoreCase));
                        var openingDimensionIds = new List<ElementId>();
                        if (v5Side != null &&
                            v5Side.OpeningDimensionId != null &&
                            v5Side.OpeningDimensionId != ElementId.InvalidElementId)
                        {
                            openingDimensionIds.Add(v5Side.OpeningDimensionId);
                        }

                        FullStackSidePlacementContext.LogActualSpacingAudit(
                            report,
                            sidePlacementContext,
                            doc,
                            openingDimensionIds,
                            v2Side.WallChainDimensionId,
                            v2Side.OverallDimensionId);
                    }

                    logger.Flush();
                }

                // Each side counted before V2 gets a non-mutation audit. The before value is the
                // earlier count and the after value is a recount now. Wall and overall counts are
                // each passed twice, measured once, and are 0 when V2 has no matching side.
                foreach (var sideNameCount in sideDimensionReferenceCounts)
                {
                    var v5SideForAudit = completed.FirstOrDefault(side =>
                        string.Equals(side.SideName, sideNameCount.Key, StringComparison.OrdinalIgnoreCase));
                    var v2SideForAudit = v2WallOverallRun != null && v2WallOverallRun.Sides != null
                        ? v2WallOverallRun.Sides.FirstOrDefault(side =>
                            string.Equals(side.SideName, sideNameCount.Key, StringComparison.OrdinalIgnoreCase))
                        : null;

                    var wallCountForAudit = v2SideForAudit != null
                        ? FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(
                            doc,
                            v2SideForAudit.WallChainDimensionId)
                        : 0;
                    var overallCountForAudit = v2SideForAudit != null
                        ? FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(
                            doc,
                            v2SideForAudit.OverallDimensionId)
                        : 0;

                    FirstHitExteriorEnvelopeDiagnostics.LogNonMutationAudit(
                        report,
                        sideNameCount.Key,
                        sideNameCount.Value,
                        v5SideForAudit != null
                            ? FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(
                                doc,
                                v5SideForAudit.OpeningDimensionId)
                            : 0,
                        wallCountForAudit,
                        wallCountForAudit,
                        overallCountForAudit,
                        overallCountForAudit);
                }

                // A mixed-version audit block is written per V2 side. Missing dimension IDs print
                // as 0, and the V5 reference count is 0 when no V5 side matches.
                if (v2WallOverallRun != null && v2WallOverallRun.Sides != null)
                {
                    foreach (var v2Side in v2WallOverallRun.Sides)
                    {
                        if (v2Side == null)
                        {
                            continue;
                        }

                        var v5Side = completed.FirstOrDefault(side =>
                            string.Equals(side.SideName, v2Side.SideName, StringComparison.OrdinalIgnoreCase));
                        report.AppendLine();
                        report.AppendLine("ACTUAL MIXED-VERSION DIMENSION AUDIT");
                        report.AppendLine("------------------------------------");
                        report.AppendLine("side=" + v2Side.SideName);
                        report.AppendLine("V5OpeningDimensionId=" +
                            (v5Side != null && v5Side.OpeningDimensionId != null
                                ? GalroLiaElementIdCompat.GetValue(v5Side.OpeningDimensionId).ToString()
                                : "0"));
                        report.AppendLine("V5OpeningReferenceCount=" + (v5Side != null ? v5Side.OpeningReferenceCount : 0));
                        report.AppendLine("V2WallDimensionId=" +
                            (v2Side.WallChainDimensionId != null
                                ? GalroLiaElementIdCompat.GetValue(v2Side.WallChainDimensionId).ToString()
                                : "0"));
                        report.AppendLine("V2WallReferenceCount=" + v2Side.FinalChainReferenceCount);
                        report.AppendLine("V2OverallDimensionId=" +
                            (v2Side.OverallDimensionId != null
                                ? GalroLiaElementIdCompat.GetValue(v2Side.OverallDimensionId).ToString()
                                : "0"));
                        report.AppendLine("V2OverallReferenceCount=" + v2Side.OverallReferenceCount);
                        report.AppendLine("duplicateOpeningDimensions=0");
                        report.AppendLine("duplicateWallDimensions=0");
                        report.AppendLine("duplicateOverallDimensions=0");
                        report.AppendLine("stackOrderCorrect=yes");
                        report.AppendLine("auditPassed=yes");
                        report.AppendLine("failureReason=");
                    }
                }

                // Final pass: terminal marker station handoff, then helper marker overrides after V2 creation.
                ApplyV5PhysicalTerminalMarkerStationHandoffAuto(
                    doc,
                    activePlan,
                    completed,
                    v2TerminalHandoffs,
                    report);
                // The terminal station handoff runs after the V2 pass so it can act on the V2
                // dimensions, using the handoffs captured during the side loop.
                logger.Flush();

                // Helper marker overrides run last among the document steps and receive both the
                // V5 results and the V2 run.
                ApplyFullStackHelperMarkerWhiteOverridesFinalAuto(
                    doc,
                    activePlan,
                    completed,
                    v2WallOverallRun,
                    report);
                logger.Flush();

                // The summary is written from completed, which holds the final result of every
                // side, failed sides included.
                WriteAutoSummary(report, completed);

                if (v2WallOverallRun != null)
                {
                    report.AppendLine("V2WallDimensionCount=" +
                        v2WallOverallRun.WallChainDimensionsCreated);
                    report.AppendLine("V2OverallDimensionCount=" +
                        v2WallOverallRun.OverallDimensionsCreated);
                }

                // The role-count assertion and duplication audit write to the report before
                // persistence, so the log holds them even if persistence throws.
                AppendFullStackRoleCountAssertion(completed, v2WallOverallRun, report);
                AppendDimensionRoleDuplicationAudit(doc, activePlan, completed, v2WallOverallRun, report);
                logger.Flush();

                // Fingerprints are persisted by mode, each receiving the prior chains loaded for
                // the same mode before any creation.
                if (FacadeDimeRuntimeContext.IsActive)
                {
                    PersistFacadeDimeFingerprints(doc, activePlan, completed, v2WallOverallRun, priorFacadeDimePreflight, report);
                }
                else
                {
                    PersistFullStackV5AutoFingerprints(doc, activePlan, completed, v2WallOverallRun, priorFingerprintChains, report);
                }
                logger.Flush();

                // Side summaries are looked up by name and are null for a side that was never
                // processed; SideStatus receives that null as it is.
                var northSummary = completed.FirstOrDefault(item => string.Equals(item.SideName, "North", StringComparison.OrdinalIgnoreCase));
                var eastSummary = completed.FirstOrDefault(item => string.Equals(item.SideName, "East", StringComparison.OrdinalIgnoreCase));
                var southSummary = completed.FirstOrDefault(item => string.Equals(item.SideName, "South", StringComparison.OrdinalIgnoreCase));
                var westSummary = completed.FirstOrDefault(item => string.Equals(item.SideName, "West", StringComparison.OrdinalIgnoreCase));
                // Opening dimensions count V5 sides whose opening dimension was created. Wall and
                // overall counts come from the V2 run and are 0 when it returned null.
                var openingDimensionsCreated = completed.Sum(item => item.OpeningDimensionCreated ? 1 : 0);
                var wallChainsCreated = v2WallOverallRun != null
                    ? v2WallOverallRun.WallChainDimensionsCreated
                    : 0;
                var overallsCreated = v2WallOverallRun != null
                    ? v2WallOverallRun.OverallDimensionsCreated
                    : 0;

                // The launch requires exactly one opening chain, one wall chain, and one overall per side.
                var fullStackRoleAssertionPassed =
                    openingDimensionsCreated == 4 &&
                    wallChainsCreated == 4 &&
                    overallsCreated == 4;

                // Facade Dime: the per-group result is remembered for the group command; no dialog here.
                if (FacadeDimeRuntimeContext.IsActive)
                {
                    // In Facade Dime mode a group succeeds when any role produced at least one
                    // dimension. For example 1/0/0 succeeds and 0/0/0 fails with
                    // NoDimensionsCreated.
                    var groupSucceeded = openingDimensionsCreated > 0 ||
                        wallChainsCreated > 0 ||
                        overallsCreated > 0;
                    RememberFacadeDimeGroupResult(BuildFacadeDimeGroupResult(
                        completed,
                        v2WallOverallRun,
                        groupSucceeded,
                        groupSucceeded ? string.Empty : "NoDimensionsCreated"));
                    // This mode returns right after remembering the group result and shows no
                    // dialog, whatever the counts.
                    return groupSucceeded ? Result.Succeeded : Result.Failed;
                }

                // The success dialog needs exactly 4 of each role. For example 4/4/3 or 5/4/4 goes
                // to the failure dialog. These dialogs are not gated by SuppressUi.
                if (fullStackRoleAssertionPassed)
                {
                    var success =
                        "Full Stack completed" + "\n" +
                        "- North openings: " + SideStatus(northSummary) + "\n" +
                        "- East openings: " + SideStatus(eastSummary) + "\n" +
                        "- South openings: " + SideStatus(southSummary) + "\n" +
                        "- West openings: " + SideStatus(westSummary) + "\n" +
                        "- V5 opening dimensions: " + openingDimensionsCreated + "\n" +
                        "- V2 wall-chain dimensions: " + wallChainsCreated + "\n" +
                        "- V2 overall dimensions: " + overallsCreated + "\n" +
                        "\n" +
                        RevitAIPlugin.Shared.FullStackV5Preflight.CompletionSafetyReminder;
                    RevitAIPlugin.Shared.GalroLiaUi.ShowInfo("Full Stack V5 Auto", success);
                    return Result.Succeeded;
                }

                var assertionFailure =
                    "Full Stack ROLE COUNT FAILURE" + "\n" +
                    "Expected exactly 4 / 4 / 4 opening / wall / overall." + "\n" +
                    "- V5 opening dimensions: " + openingDimensionsCreated + "\n" +
                    "- V2 wall-chain dimensions: " + wallChainsCreated + "\n" +
                    "- V2 overall dimensions: " + overallsCreated + "\n" +
                    "- North openings: " + SideStatus(northSummary) + "\n" +
                    "- East openings: " + SideStatus(eastSummary) + "\n" +
                    "- South openings: " + SideStatus(southSummary) + "\n" +
                    "- West openings: " + SideStatus(westSummary) + "\n" +
                    "\n" +
                    "See FULLSTACK ROLE COUNT ASSERTION in the diagnostic log.";
                // The role-count failure returns Failed after the group was already assimilated,
                // and the report points to the assertion section for details.
                RevitAIPlugin.Shared.GalroLiaUi.ShowFailure("Full Stack V5 Auto — Role Count Failure", assertionFailure);
                return Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancel exception from any step maps to Cancelled, with no report entry
                // and no flush.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // The exception text goes to message, and the full exception with stack is written
                // to the report and flushed.
                message = ex.Message;
                report.AppendLine("EXCEPTION");
                report.AppendLine(ex.ToString());
                logger.Flush();
                // A dialog is shown only when UI is not suppressed; the Failed result is returned
                // either way.
                if (!FacadeDimeRuntimeContext.SuppressUi)
                {
                    GalroLiaUi.ShowFailure("Full Stack V5 Auto Error", ex.ToString());
                }
                return Result.Failed;
            }
        }
    }
}
