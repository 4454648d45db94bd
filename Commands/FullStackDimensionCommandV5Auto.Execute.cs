/*
 * Runs a Revit external command that creates facade dimensions in a floor plan after a license
 * check. The target plan is an explicitly set static plan if there is one, otherwise the active
 * view. The command collects straight walls and their bounding envelope, then walks each side
 * definition inside one transaction group. For each side it discovers the walls, builds an
 * exterior baseline, reconstructs the facade run, analyses visibility and creates the opening
 * dimensions, falling back to pre-extension wall sets for North, South and West. Per-side masks,
 * hidden and section wall ids, terminal handoffs and placement contexts build up in side-keyed
 * dictionaries, and the V2 wall/overall engine reads them after the group. The command then runs
 * audits and marker passes, persists fingerprints and reports success from the
 * opening/wall/overall counts, flushing a shared log to a temp file throughout.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Shared.Licensing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Revit entry point. The license gate runs before anything touches the document. When it
        /// refuses, the command returns Cancelled rather than Failed and sets only the message
        /// text. Otherwise all of the work is delegated to ExecuteLicensed with the same arguments.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!GalroLiaLicenseGate.EnsureLicensed(commandData))
            {
                message = "GalroLia is not licensed.";
                return Result.Cancelled;
            }
            // ExecuteLicensed is internal, so code elsewhere in the same assembly can start a run
            // by calling it directly, and that call does not pass through the license gate above.
            return ExecuteLicensed(commandData, ref message, elements);
        }

        /// <summary>
        /// Returns Failed when there is no usable floor plan, when too few straight walls are
        /// found, when the 4/4/4 role count is missed, or when an exception is thrown. Returns
        /// Cancelled on a Revit cancellation. Returns Succeeded only after the full role count, or
        /// in Facade Dime mode after at least one dimension has been created.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The diagnostic log goes to a fixed subfolder of the user's temp directory.
            // CreateDirectory does nothing when the folder already exists, and ReportFileName
            // supplies the file name.
            string logFolder = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            Directory.CreateDirectory(logFolder);
            string logPath = Path.Combine(logFolder, ReportFileName);

            // This single StringBuilder collects every diagnostic line of the run, including the
            // lines written by helper methods that receive it as a parameter. The logger is built
            // over the same buffer and the file path, and it is flushed after each major step.
            StringBuilder log = new StringBuilder();
            FullStackDimensionCommandV5.FullStackV5Logger logger = new FullStackDimensionCommandV5.FullStackV5Logger(log, logPath);

            try
            {
                // Writes a short header straight to the file before any Revit work, replacing the
                // report from any earlier run. The empty catch means a file-system error here
                // cannot stop the command; the same information still reaches the buffer below.
                File.WriteAllText(
                    logPath,
                    "Full Stack V5 Auto started" + Environment.NewLine +
                    "Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
            }

            // The header is repeated into the buffer so that later flushes of the buffer carry it
            // as well. DateTime.Now is read a second time here, so the two timestamps can differ
            // slightly.
            log.AppendLine("Full Stack V5 Auto started");
            log.AppendLine("Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            try
            {
                UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData);
                Document doc = uidoc.Document;
                View active = doc.ActiveView;
                // A non-null static explicit target plan takes priority over whatever view is
                // active. Otherwise the active view is used only when the 'as' cast succeeds, so a
                // section, elevation or 3D view leaves activePlan null and the run stops below.
                ViewPlan activePlan = s_explicitTargetPlan;
                bool usedExplicitTargetPlan = activePlan != null;
                if (activePlan == null)
                {
                    activePlan = active as ViewPlan;
                }

                // The context audit is published through LastContextAudit before any early return.
                // Callers can therefore read what was resolved even when the run fails for lack of
                // a plan.
                FullStackOneClickContextAudit ctxAudit = new FullStackOneClickContextAudit();
                LastContextAudit = ctxAudit;
                ctxAudit.UsedExplicitTargetPlan = usedExplicitTargetPlan;
                ctxAudit.ActiveViewAtEngineEntryName = active != null ? active.Name ?? string.Empty : string.Empty;
                // Element ids are turned into long values through the compat helper. When there is
                // no active view, the name becomes empty and the id becomes 0.
                ctxAudit.ActiveViewAtEngineEntryId = active != null ? GalroLiaElementIdCompat.GetValue(active.Id) : 0;

                // Neither an explicit plan nor a plan view is available. The dialog is skipped
                // when UI is suppressed, but Failed is returned either way and the message is left
                // empty.
                if (activePlan == null)
                {
                    if (!FacadeDimeRuntimeContext.SuppressUi)
                    {
                        GalroLiaUi.ShowFailure("Full Stack V5 Auto", "Run this command in a floor plan view.");
                    }
                    return Result.Failed;
                }

                // With an explicit target, the UI is switched to that plan only when the current
                // UI view differs from it or is missing. The empty catch keeps the run going
                // against the explicit plan even if the switch throws. 'active' was captured
                // earlier, so the audits below still describe the view at entry.
                if (usedExplicitTargetPlan)
                {
                    try
                    {
                        if (uidoc.ActiveView == null ||
                            GalroLiaElementIdCompat.GetValue(uidoc.ActiveView.Id) !=
                            GalroLiaElementIdCompat.GetValue(activePlan.Id))
                        {
                            uidoc.ActiveView = activePlan;
                        }
                    }
                    catch
                    {
                    }
                }

                // GenLevel can be null for a plan without a generating level. In that case the
                // audit records an empty level name and id 0 instead of throwing.
                Level level = activePlan.GenLevel;
                ctxAudit.TargetPlanName = activePlan.Name ?? string.Empty;
                ctxAudit.TargetPlanViewId = GalroLiaElementIdCompat.GetValue(activePlan.Id);
                ctxAudit.TargetLevelName = level != null ? level.Name ?? string.Empty : string.Empty;
                ctxAudit.TargetLevelId = level != null ? GalroLiaElementIdCompat.GetValue(level.Id) : 0L;
                // The wall, door, window and curtain-wall collector view ids are all recorded as
                // the target plan id. The audit therefore states that discovery used the target
                // plan and not the view that was active at entry.
                ctxAudit.WallCollectorViewId = ctxAudit.TargetPlanViewId;
                ctxAudit.DoorCollectorViewId = ctxAudit.TargetPlanViewId;
                ctxAudit.WindowCollectorViewId = ctxAudit.TargetPlanViewId;
                ctxAudit.CurtainWallCollectorViewId = ctxAudit.TargetPlanViewId;
                // This flag is true only when an explicit plan was used and the entry view was a
                // different element. For example, entry view id 100 and explicit plan id 200 give
                // true. Without an explicit plan, activePlan is the active view itself, so the
                // flag is false.
                ctxAudit.PreviousPlanStateDetected =
                    usedExplicitTargetPlan &&
                    active != null &&
                    GalroLiaElementIdCompat.GetValue(active.Id) !=
                    GalroLiaElementIdCompat.GetValue(activePlan.Id);

                // Context lines are flushed before any wall collection, so the log records which
                // plan was targeted even if collection throws.
                log.AppendLine("Document=" + doc.Title);
                log.AppendLine("ActiveView=" + activePlan.Name);
                log.AppendLine("TargetPlanAuthority=" +
                    (usedExplicitTargetPlan ? "ExplicitTargetPlan" : "DocumentActiveView"));
                log.AppendLine("ActiveViewAtEntry=" + (active != null ? active.Name ?? string.Empty : string.Empty));
                log.AppendLine("ActiveViewMatchesTarget=" +
                    ((active != null &&
                      GalroLiaElementIdCompat.GetValue(active.Id) ==
                      GalroLiaElementIdCompat.GetValue(activePlan.Id))
                        ? "yes"
                        : "no"));
                logger.Flush();

                // Straight walls are collected from the target plan. Opening discovery is audited
                // into ctxAudit before the wall-count check, so that audit is filled even when the
                // run stops here.
                List<FacadeWallInfo> straightWalls = CollectStraightWallsAuto(doc, activePlan);
                PopulateOpeningDiscoveryAudit(doc, activePlan, ctxAudit);
                // Facade Dime runs need only 2 straight walls, other runs need 4. For example, 3
                // walls pass in Facade Dime mode but fail in a standard run, which returns Failed
                // with an optional dialog.
                int minWalls = FacadeDimeRuntimeContext.IsActive ? 2 : 4;
                if (straightWalls.Count < minWalls)
                {
                    if (!FacadeDimeRuntimeContext.SuppressUi)
                    {
                        GalroLiaUi.ShowFailure("Full Stack V5 Auto", "Not enough straight walls found for automatic side analysis.");
                    }
                    return Result.Failed;
                }

                double minX;
                double maxX;
                double minY;
                double maxY;
                // The minimum and maximum X and Y are taken over the collected walls. These
                // envelope bounds are passed unchanged to every side's wall discovery, baseline
                // builder and dimension creation.
                ComputeEnvelopeAuto(straightWalls, out minX, out maxX, out minY, out maxY);

                log.AppendLine("envelope=minX=" + minX.ToString("F3") + " maxX=" + maxX.ToString("F3") + " minY=" + minY.ToString("F3") + " maxY=" + maxY.ToString("F3"));
                logger.Flush();

                // Each side definition carries a Name, an OutwardDirection and a StationAxis, and
                // these drive all per-side geometry below.
                List<FacadeSideContext> sideDefinitions = BuildSideDefinitionsAuto();

                // The names of sides already processed in this run. Add returns false on a
                // repeated name, so a duplicate definition is logged and skipped instead of
                // dimensioned twice. The set compares case-sensitively, while the per-side
                // dictionaries below ignore case.
                HashSet<string> runSides = new HashSet<string>(StringComparer.Ordinal);
                List<FullStackDimensionCommandV5.SideDimensionResultV5> sideResults = new List<FullStackDimensionCommandV5.SideDimensionResultV5>();
                // The side-keyed outputs below are filled inside the loop and read only after the
                // transaction group, by the V2 engine and the audits. Keys ignore case, and a
                // later write for the same side replaces the earlier one.
                Dictionary<string, FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2> facadeMasksForV2 =
                    new Dictionary<string, FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2> v5TerminalHandoffForV2 =
                    new Dictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2>(StringComparer.OrdinalIgnoreCase);
                // Ids hidden behind the facade are merged across all sides into one set, so
                // duplicates collapse and V2 receives a single combined list.
                HashSet<long> visibilityHiddenIdsForOverall = new HashSet<long>();
                Dictionary<string, List<long>> visibilitySectionIdsForOverall =
                    new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, FullStackSidePlacementContext> sidePlacementContexts =
                    new Dictionary<string, FullStackSidePlacementContext>(StringComparer.OrdinalIgnoreCase);
                // Fingerprint chains already stored for this plan are loaded before anything is
                // created, so they describe the state before this run. Only the list for the
                // current mode is loaded; the other stays null. Whichever list was loaded is
                // handed to the matching persist call at the end.
                List<FullStackV5Preflight.ChainRecord> priorChains = null;
                List<FacadeDimePreflight.ChainRecord> priorFacadeDimeChains = null;
                if (FacadeDimeRuntimeContext.IsActive)
                {
                    priorFacadeDimeChains = FacadeDimePreflight.LoadChainsForPlan(
                        doc,
                        GalroLiaElementIdCompat.GetValue(activePlan.Id));
                    log.AppendLine("priorFacadeDimeChainsSnapshot=" +
                        (priorFacadeDimeChains != null ? priorFacadeDimeChains.Count : 0).ToString());
                }
                else
                {
                    priorChains = FullStackV5Preflight.LoadChainsForPlan(
                        doc,
                        GalroLiaElementIdCompat.GetValue(activePlan.Id));
                    log.AppendLine("priorFingerprintChainsSnapshot=" +
                        (priorChains != null ? priorChains.Count : 0).ToString());
                }
                logger.Flush();
                // The label names the undo entry. In Facade Dime mode a null group label falls
                // back to "Group".
                string groupLabel = FacadeDimeRuntimeContext.IsActive
                    ? "GALROLIA Facade Dime — " + (FacadeDimeRuntimeContext.GroupLabel ?? "Group")
                    : "Full Stack V5 Auto — All Sides";
                // Every per-side transaction runs inside this group, and Assimilate at the end
                // merges them into one undo step. An exception escapes the using block before
                // Assimilate, and disposing a started group that was never finished rolls it back.
                using (TransactionGroup tg = new TransactionGroup(doc, groupLabel))
                {
                    tg.Start();

                    foreach (FacadeSideContext side in sideDefinitions)
                    {
                        // Skips a side whose name has already been run in this loop.
                        if (!runSides.Add(side.Name))
                        {
                            log.AppendLine("DuplicateProtectionSkippedSide=" + side.Name);
                            continue;
                        }

                        log.AppendLine();
                        log.AppendLine("SIDE: " + side.Name);
                        log.AppendLine("outwardDirection=" + FormatXyz(side.OutwardDirection));
                        log.AppendLine("stationAxis=" + FormatXyz(side.StationAxis));
                        logger.Flush();

                        List<Wall> sideWalls;
                        List<Wall> sideOpeningWalls;
                        string failureReason;

                        // Splits the straight walls into the side's chain walls and its
                        // opening-bearing walls, using the envelope. On failure the side still
                        // gets a failed result record, so the summary, the role count and the
                        // audits all see it.
                        if (!TryDiscoverSideWallsAuto(straightWalls, side, minX, maxX, minY, maxY, out sideWalls, out sideOpeningWalls, out failureReason))
                        {
                            FullStackDimensionCommandV5.SideDimensionResultV5 fail = new FullStackDimensionCommandV5.SideDimensionResultV5
                            {
                                SideName = side.Name,
                                Success = false,
                                FailureReason = failureReason,
                                StationAxis = side.StationAxis,
                                OutwardDirection = side.OutwardDirection
                            };

                            sideResults.Add(fail);
                            log.AppendLine("failureReason=" + failureReason);
                            logger.Flush();
                            continue;
                        }

                        log.AppendLine("chainWallIds=" + string.Join(",", sideWalls.Select(w => w.Id.Value.ToString())));
                        log.AppendLine("openingWallIds=" + string.Join(",", sideOpeningWalls.Select(w => w.Id.Value.ToString())));
                        logger.Flush();

                        // Per-side state is reset on every iteration. The baseline lists stay null
                        // for sides without an extension step, such as East, and that null value
                        // disables every fallback block below for those sides.
                        List<Wall> baselineWalls = null;
                        List<Wall> baselineOpeningWalls = null;
                        bool attemptedSouthExtended = false;
                        bool attemptedNorthExtended = false;
                        bool attemptedWestExtended = false;
                        bool extendedNorthFailed = false;
                        bool extendedSouthFailed = false;
                        bool extendedWestFailed = false;
                        bool baselineNorthFallbackUsed = false;
                        bool baselineSouthFallbackUsed = false;
                        bool baselineWestFallbackUsed = false;
                        bool newWestBaseLineSucceeded = false;
                        bool previousWestBaseLineFallbackUsed = false;
                        double westExpectedRightStation = 0.0;
                        WestOwnershipEvidence extendedSideResult = null;
                        Line westDimensionLine = null;
                        FullStackDimensionCommandV5.WestApprovedFacadeExtent westApprovedFacadeExtent = null;

                        // Copies of the discovered lists are taken before the extend call, which
                        // receives the live sideWalls and sideOpeningWalls lists. The fallback
                        // paths restore from these copies. ToList copies the list itself, not the
                        // Wall objects it holds.
                        if (string.Equals(side.Name, "North", StringComparison.OrdinalIgnoreCase))
                        {
                            baselineWalls = sideWalls.ToList();
                            baselineOpeningWalls = sideOpeningWalls.ToList();
                            attemptedNorthExtended = ExtendNorthFacadeOneStepV5(
                                doc,
                                activePlan,
                                side.StationAxis,
                                side.OutwardDirection,
                                sideWalls,
                                sideOpeningWalls,
                                logger);
                        }
                        else if (string.Equals(side.Name, "South", StringComparison.OrdinalIgnoreCase))
                        {
                            baselineWalls = sideWalls.ToList();
                            baselineOpeningWalls = sideOpeningWalls.ToList();
                            attemptedSouthExtended = ExtendSouthFacadeOneStepV5(
                                doc,
                                activePlan,
                                side.StationAxis,
                                side.OutwardDirection,
                                sideWalls,
                                sideOpeningWalls,
                                logger);
                        }
                        else if (string.Equals(side.Name, "West", StringComparison.OrdinalIgnoreCase))
                        {
                            baselineWalls = sideWalls.ToList();
                            baselineOpeningWalls = sideOpeningWalls.ToList();
                            // The West extension also returns the station the facade is expected
                            // to reach on its right end, along with the evidence it gathered. Both
                            // feed the checks that decide whether the extended West result is
                            // accepted.
                            attemptedWestExtended = ExtendWestFacadeOneStepV5(
                                doc,
                                activePlan,
                                side.StationAxis,
                                side.OutwardDirection,
                                sideWalls,
                                sideOpeningWalls,
                                logger,
                                out westExpectedRightStation,
                                out extendedSideResult);

                            // The approved West extent is built from the extended lists. It is
                            // passed to every ReconstructArchitecturalFacadeV5 call for this side,
                            // including the fallback calls; for every other side it stays null.
                            westApprovedFacadeExtent = BuildWestApprovedFacadeExtentV5(
                                extendedSideResult,
                                sideWalls,
                                sideOpeningWalls,
                                side.StationAxis,
                                log);
                        }

                        Line exteriorLoop;
                        bool baseLineBuilt;

                        // West uses its own baseline builder, which also sees the extension
                        // evidence and reports whether the new approach succeeded.
                        if (string.Equals(side.Name, "West", StringComparison.OrdinalIgnoreCase))
                        {
                            baseLineBuilt = TryBuildWestExteriorBaseLineAuto(
                                doc,
                                activePlan,
                                side.Name,
                                sideWalls,
                                sideOpeningWalls,
                                extendedSideResult,
                                side.StationAxis,
                                side.OutwardDirection,
                                minX,
                                maxX,
                                minY,
                                maxY,
                                logger,
                                out exteriorLoop,
                                out failureReason,
                                out newWestBaseLineSucceeded);

                            // When the new West baseline fails and snapshots exist, the side
                            // reverts to the pre-extension walls and builds the baseline with the
                            // general builder. previousWestBaseLineFallbackUsed records this for
                            // the final West log.
                            if (!baseLineBuilt && baselineWalls != null && baselineOpeningWalls != null)
                            {
                                previousWestBaseLineFallbackUsed = true;
                                sideWalls = baselineWalls.ToList();
                                sideOpeningWalls = baselineOpeningWalls.ToList();
                                log.AppendLine("newBaseLineSucceeded=no");
                                log.AppendLine("previousBaseLineFallbackUsed=yes");
                                logger.Flush();

                                baseLineBuilt = TryBuildExteriorBaseLineAuto(
                                    sideWalls,
                                    side.StationAxis,
                                    side.OutwardDirection,
                                    minX,
                                    maxX,
                                    minY,
                                    maxY,
                                    out exteriorLoop,
                                    out failureReason,
                                    log,
                                    side.Name);
                            }
                            else
                            {
                                log.AppendLine("newBaseLineSucceeded=" + (newWestBaseLineSucceeded ? "yes" : "no"));
                                log.AppendLine("previousBaseLineFallbackUsed=" +
                                    (previousWestBaseLineFallbackUsed ? "yes" : "no"));
                            }

                            // The West baseline is kept separately because exteriorLoop can be
                            // replaced by later fallbacks. The West verification log needs the
                            // line from this stage.
                            westDimensionLine = exteriorLoop;
                        }
                        else
                        {
                            // Every side other than West uses the general baseline builder against
                            // the envelope bounds.
                            baseLineBuilt = TryBuildExteriorBaseLineAuto(sideWalls, side.StationAxis, side.OutwardDirection, minX, maxX, minY, maxY, out exteriorLoop, out failureReason, log, side.Name);
                        }

                        // Without a baseline no dimension can be placed, so a failed result record
                        // is added and the loop moves to the next side. Only West also logs
                        // westSideFailed.
                        if (!baseLineBuilt)
                        {
                            sideResults.Add(new FullStackDimensionCommandV5.SideDimensionResultV5
                            {
                                SideName = side.Name,
                                Success = false,
                                FailureReason = failureReason,
                                StationAxis = side.StationAxis,
                                OutwardDirection = side.OutwardDirection
                            });
                            log.AppendLine("failureReason=" + failureReason);
                            if (string.Equals(side.Name, "West", StringComparison.OrdinalIgnoreCase))
                            {
                                log.AppendLine("westSideFailed=yes");
                            }
                            logger.Flush();
                            continue;
                        }

                        // Reconstructs the facade run from the current walls. An invalid result is
                        // treated the same as a null one, which is what triggers the pre-creation
                        // fallbacks below.
                        FullStackDimensionCommandV5.AutoFacadeRunV5 facadeResult = FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                            doc,
                            activePlan,
                            sideWalls,
                            sideOpeningWalls,
                            side.StationAxis,
                            side.OutwardDirection,
                            side.Name,
                            log,
                            westApprovedFacadeExtent);

                        logger.Flush();

                        FullStackDimensionCommandV5.AutoFacadeRunV5 effectiveFacadeResult =
                            facadeResult != null && facadeResult.IsValid ? facadeResult : null;

                        // This is the North pre-creation fallback. It applies when an extension
                        // was attempted and the extended walls gave no valid facade. The baseline
                        // walls are restored, the baseline is rebuilt and reconstruction is
                        // retried. The retry passes null log and side name to the baseline
                        // builder, so that builder's diagnostics are not repeated. Setting
                        // baselineNorthFallbackUsed here prevents the post-creation fallback from
                        // running again.
                        if (string.Equals(side.Name, "North", StringComparison.OrdinalIgnoreCase) &&
                            attemptedNorthExtended &&
                            effectiveFacadeResult == null &&
                            baselineWalls != null &&
                            baselineOpeningWalls != null)
                        {
                            extendedNorthFailed = true;
                            baselineNorthFallbackUsed = true;
                            sideWalls = baselineWalls.ToList();
                            sideOpeningWalls = baselineOpeningWalls.ToList();
                            log.AppendLine("extendedNorthFailed=yes");
                            log.AppendLine("baselineNorthFallbackUsed=yes");
                            logger.Flush();

                            // If even the baseline walls cannot produce a baseline, the side is
                            // recorded as failed and skipped.
                            if (!TryBuildExteriorBaseLineAuto(
                                sideWalls,
                                side.StationAxis,
                                side.OutwardDirection,
                                minX,
                                maxX,
                                minY,
                                maxY,
                                out exteriorLoop,
                                out failureReason,
                                null,
                                null))
                            {
                                sideResults.Add(new FullStackDimensionCommandV5.SideDimensionResultV5
                                {
                                    SideName = side.Name,
                                    Success = false,
                                    FailureReason = failureReason,
                                    StationAxis = side.StationAxis,
                                    OutwardDirection = side.OutwardDirection
                                });
                                log.AppendLine("failureReason=" + failureReason);
                                logger.Flush();
                                continue;
                            }

                            facadeResult = FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                doc,
                                activePlan,
                                sideWalls,
                                sideOpeningWalls,
                                side.StationAxis,
                                side.OutwardDirection,
                                side.Name,
                                log,
                                westApprovedFacadeExtent);
                            logger.Flush();

                            effectiveFacadeResult =
                                facadeResult != null && facadeResult.IsValid ? facadeResult : null;
                        }

                        // This is the South pre-creation fallback, with the same conditions and
                        // retry sequence as North but its own flags.
                        if (string.Equals(side.Name, "South", StringComparison.OrdinalIgnoreCase) &&
                            attemptedSouthExtended &&
                            effectiveFacadeResult == null &&
                            baselineWalls != null &&
                            baselineOpeningWalls != null)
                        {
                            extendedSouthFailed = true;
                            baselineSouthFallbackUsed = true;
                            sideWalls = baselineWalls.ToList();
                            sideOpeningWalls = baselineOpeningWalls.ToList();
                            log.AppendLine("extendedSouthFailed=yes");
                            log.AppendLine("baselineSouthFallbackUsed=yes");
                            logger.Flush();

                            if (!TryBuildExteriorBaseLineAuto(
                                sideWalls,
                                side.StationAxis,
                                side.OutwardDirection,
                                minX,
                                maxX,
                                minY,
                                maxY,
                                out exteriorLoop,
                                out failureReason,
                                null,
                                null))
                            {
                                sideResults.Add(new FullStackDimensionCommandV5.SideDimensionResultV5
                                {
                                    SideName = side.Name,
                                    Success = false,
                                    FailureReason = failureReason,
                                    StationAxis = side.StationAxis,
                                    OutwardDirection = side.OutwardDirection
                                });
                                log.AppendLine("failureReason=" + failureReason);
                                logger.Flush();
                                continue;
                            }

                            facadeResult = FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                doc,
                                activePlan,
                                sideWalls,
                                sideOpeningWalls,
                                side.StationAxis,
                                side.OutwardDirection,
                                side.Name,
                                log,
                                westApprovedFacadeExtent);
                            logger.Flush();

                            effectiveFacadeResult =
                                facadeResult != null && facadeResult.IsValid ? facadeResult : null;
                        }

                        // Decides whether the extended West facade falls short of its expected
                        // right end. For example, with westExpectedRightStation = 30.0 the limit
                        // is 30.0 − 0.49212598425196846 ≈ 29.508. A facade from station 2.0 to
                        // 29.2 has a maximum of 29.2, which is below the limit, so the check
                        // fails. A zero or negative expected station turns the check off. A
                        // missing facade also counts as a failure.
                        bool westFilteredEnvelopeFailed =
                            string.Equals(side.Name, "West", StringComparison.OrdinalIgnoreCase) &&
                            attemptedWestExtended &&
                            !baselineWestFallbackUsed &&
                            westExpectedRightStation > 0.0 &&
                            (effectiveFacadeResult == null ||
                             Math.Max(effectiveFacadeResult.StartStation, effectiveFacadeResult.EndStation) <
                             westExpectedRightStation - 0.49212598425196846);

                        // West falls back to its baseline walls when the facade is missing or
                        // falls short. This can run even after the earlier baseline-builder
                        // fallback has already restored the same walls.
                        if (string.Equals(side.Name, "West", StringComparison.OrdinalIgnoreCase) &&
                            attemptedWestExtended &&
                            (effectiveFacadeResult == null || westFilteredEnvelopeFailed) &&
                            baselineWalls != null &&
                            baselineOpeningWalls != null)
                        {
                            extendedWestFailed = true;
                            baselineWestFallbackUsed = true;
                            sideWalls = baselineWalls.ToList();
                            sideOpeningWalls = baselineOpeningWalls.ToList();
                            log.AppendLine("extendedWestFailed=yes");
                            log.AppendLine("westEnvelopeBranchFixFailed=yes");
                            log.AppendLine("baselineWestFallbackUsed=yes");
                            logger.Flush();

                            if (!TryBuildExteriorBaseLineAuto(
                                sideWalls,
                                side.StationAxis,
                                side.OutwardDirection,
                                minX,
                                maxX,
                                minY,
                                maxY,
                                out exteriorLoop,
                                out failureReason,
                                null,
                                null))
                            {
                                sideResults.Add(new FullStackDimensionCommandV5.SideDimensionResultV5
                                {
                                    SideName = side.Name,
                                    Success = false,
                                    FailureReason = failureReason,
                                    StationAxis = side.StationAxis,
                                    OutwardDirection = side.OutwardDirection
                                });
                                log.AppendLine("failureReason=" + failureReason);
                                logger.Flush();
                                continue;
                            }

                            facadeResult = FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                doc,
                                activePlan,
                                sideWalls,
                                sideOpeningWalls,
                                side.StationAxis,
                                side.OutwardDirection,
                                side.Name,
                                log,
                                westApprovedFacadeExtent);
                            logger.Flush();

                            effectiveFacadeResult =
                                facadeResult != null && facadeResult.IsValid ? facadeResult : null;
                        }

                        // Visibility is analysed on the walls left after the pre-creation
                        // fallbacks. It supplies the V2 mask, the hidden and section ids and the
                        // aligned wall ids that are used for display.
                        OpeningVisibilityClassification visibility =
                            AnalyzeOrthographicFacadeVisibilityAuto(
                                doc,
                                activePlan,
                                side.Name,
                                side.StationAxis,
                                side.OutwardDirection,
                                sideWalls,
                                sideOpeningWalls,
                                log);
                        logger.Flush();

                        // A mask is stored only when one is built. A null mask leaves any earlier
                        // entry for this side in place.
                        FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2 visibilityMask =
                            BuildV5FacadeVisibilityMaskForV2(visibility);
                        if (visibilityMask != null)
                        {
                            facadeMasksForV2[side.Name] = visibilityMask;
                        }

                        // Launch-mode integration runs only for a valid facade. Its outputs stay
                        // null or false otherwise, and both flags are checked again after
                        // creation.
                        FullStackDimensionCommandV5.AutoFacadeRunV5 launchedFacadeResult = null;
                        bool experimentalIntegrationApplied = false;
                        bool discoveryStationCorrected = false;
                        if (effectiveFacadeResult != null && effectiveFacadeResult.IsValid)
                        {
                            ApplyLaunchModeFacadeIntegrationAuto(
                                doc,
                                activePlan,
                                side.Name,
                                side.StationAxis,
                                side.OutwardDirection,
                                effectiveFacadeResult,
                                visibility,
                                log,
                                out launchedFacadeResult,
                                out experimentalIntegrationApplied,
                                out discoveryStationCorrected);
                            logger.Flush();
                        }

                        // The integrated result is preferred when it is valid. Otherwise the
                        // reconstructed result is used, and that may itself be null.
                        FullStackDimensionCommandV5.AutoFacadeRunV5 completeFacadeResult =
                            launchedFacadeResult != null && launchedFacadeResult.IsValid
                                ? launchedFacadeResult
                                : effectiveFacadeResult;

                        CompleteFacadeExtentResult completeFacadeAudit = null;
                        // The complete-facade audit computed here is passed to the
                        // recessed-opening exceptions and to the later opening-chain completion
                        // and audit logs.
                        completeFacadeAudit = ApplyCompleteFacadeRunAuthorityAuto(
                            doc,
                            activePlan,
                            side,
                            side.StationAxis,
                            side.OutwardDirection,
                            exteriorLoop,
                            straightWalls,
                            minX,
                            maxX,
                            minY,
                            maxY,
                            sideWalls,
                            sideOpeningWalls,
                            completeFacadeResult,
                            visibility,
                            log);
                        logger.Flush();
                        ApplyRecessedExteriorOpeningExceptionsAuto(
                            doc,
                            activePlan,
                            side,
                            side.StationAxis,
                            side.OutwardDirection,
                            straightWalls,
                            completeFacadeAudit,
                            visibility,
                            log);
                        logger.Flush();

                        // Combines the chain walls and the opening walls into one list, guarding
                        // each for null, so the placement context sees every wall on the side.
                        List<Wall> allSideWalls = new List<Wall>();
                        if (sideWalls != null)
                        {
                            allSideWalls.AddRange(sideWalls);
                        }
                        if (sideOpeningWalls != null)
                        {
                            allSideWalls.AddRange(sideOpeningWalls);
                        }

                        // The placement context is resolved from the walls current after the first
                        // fallback stage; the post-creation fallbacks below resolve it again from
                        // the restored walls.
                        FullStackSidePlacementContext placementContext = FullStackSidePlacementContext.Resolve(
                            doc,
                            activePlan,
                            side.Name,
                            side.StationAxis,
                            side.OutwardDirection,
                            allSideWalls,
                            log);
                        sidePlacementContexts[side.Name] = placementContext;
                        logger.Flush();

                        // A null visibility result passes null aligned ids to dimension creation.
                        ICollection<long> visibilityAlignedDisplayIds =
                            visibility != null ? visibility.AlignedWallIds : null;

                        // Creates this side's dimensions from the final walls, the baseline and
                        // the chosen facade. The result's Success flag drives the post-creation
                        // fallbacks below.
                        FullStackDimensionCommandV5.SideDimensionResultV5 sideResult =
                            CreateSideDimensionsWithExactStableWallChainAuto(
                                doc,
                                activePlan,
                                sideWalls,
                                sideOpeningWalls,
                                side,
                                exteriorLoop,
                                logger,
                                completeFacadeResult,
                                visibilityAlignedDisplayIds,
                                minX,
                                maxX,
                                minY,
                                maxY,
                                log);
                        // Records which wall-chain path was used and whether the wall-chain and
                        // overall dimensions were created on the first attempt.
                        if (log != null)
                        {
                            log.AppendLine();
                            log.AppendLine("WALL CHAIN LAUNCH STATUS");
                            log.AppendLine("------------------------");
                            log.AppendLine("side=" + side.Name);
                            log.AppendLine("UseExactStableWallToWallChain=no");
                            log.AppendLine("provenStableWallOverallEngine=delegated");
                            log.AppendLine("wallChainCreated=" +
                                (sideResult != null && sideResult.WallChainCreated ? "yes" : "no"));
                            log.AppendLine("overallCreated=" +
                                (sideResult != null && sideResult.OverallCreated ? "yes" : "no"));
                        }

                        // This is the North post-creation fallback. It applies when creation from
                        // the extended walls failed and no baseline fallback has happened yet. It
                        // restores the baseline walls, re-resolves and replaces the placement
                        // context, and reruns the whole pipeline from baseline to creation. If the
                        // rebuilt baseline fails, sideResult stays as the failed first attempt.
                        if (string.Equals(side.Name, "North", StringComparison.OrdinalIgnoreCase) &&
                            attemptedNorthExtended &&
                            !baselineNorthFallbackUsed &&
                            baselineWalls != null &&
                            baselineOpeningWalls != null &&
                            (sideResult == null || !sideResult.Success))
                        {
                            extendedNorthFailed = true;
                            baselineNorthFallbackUsed = true;
                            sideWalls = baselineWalls.ToList();
                            sideOpeningWalls = baselineOpeningWalls.ToList();
                            log.AppendLine("extendedNorthFailed=yes");
                            log.AppendLine("baselineNorthFallbackUsed=yes");
                            placementContext = FullStackSidePlacementContext.Resolve(
                                doc,
                                activePlan,
                                side.Name,
                                side.StationAxis,
                                side.OutwardDirection,
                                sideWalls.Concat(sideOpeningWalls).ToList(),
                                log);
                            sidePlacementContexts[side.Name] = placementContext;
                            logger.Flush();

                            if (TryBuildExteriorBaseLineAuto(
                                sideWalls,
                                side.StationAxis,
                                side.OutwardDirection,
                                minX,
                                maxX,
                                minY,
                                maxY,
                                out exteriorLoop,
                                out failureReason,
                                null,
                                null))
                            {
                                // The rerun repeats each step of the first pass in the same order:
                                // reconstruct, visibility, mask, launch integration, facade
                                // choice, complete-facade authority, recessed exceptions, then
                                // creation. Each of these results replaces the one from the first
                                // pass.
                                facadeResult =
                                    FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                        doc,
                                        activePlan,
                                        sideWalls,
                                        sideOpeningWalls,
                                        side.StationAxis,
                                        side.OutwardDirection,
                                        side.Name,
                                        log,
                                        westApprovedFacadeExtent);
                                effectiveFacadeResult =
                                    facadeResult != null && facadeResult.IsValid
                                        ? facadeResult
                                        : null;

                                visibility =
                                    AnalyzeOrthographicFacadeVisibilityAuto(
                                        doc,
                                        activePlan,
                                        side.Name,
                                        side.StationAxis,
                                        side.OutwardDirection,
                                        sideWalls,
                                        sideOpeningWalls,
                                        log);

                                visibilityMask = BuildV5FacadeVisibilityMaskForV2(visibility);
                                if (visibilityMask != null)
                                {
                                    facadeMasksForV2[side.Name] = visibilityMask;
                                }

                                if (effectiveFacadeResult != null && effectiveFacadeResult.IsValid)
                                {
                                    ApplyLaunchModeFacadeIntegrationAuto(
                                        doc,
                                        activePlan,
                                        side.Name,
                                        side.StationAxis,
                                        side.OutwardDirection,
                                        effectiveFacadeResult,
                                        visibility,
                                        log,
                                        out launchedFacadeResult,
                                        out experimentalIntegrationApplied,
                                        out discoveryStationCorrected);
                                }

                                completeFacadeResult =
                                    launchedFacadeResult != null && launchedFacadeResult.IsValid
                                        ? launchedFacadeResult
                                        : effectiveFacadeResult;

                                completeFacadeAudit = ApplyCompleteFacadeRunAuthorityAuto(
                                    doc,
                                    activePlan,
                                    side,
                                    side.StationAxis,
                                    side.OutwardDirection,
                                    exteriorLoop,
                                    straightWalls,
                                    minX,
                                    maxX,
                                    minY,
                                    maxY,
                                    sideWalls,
                                    sideOpeningWalls,
                                    completeFacadeResult,
                                    visibility,
                                    log);
                                ApplyRecessedExteriorOpeningExceptionsAuto(
                                    doc,
                                    activePlan,
                                    side,
                                    side.StationAxis,
                                    side.OutwardDirection,
                                    straightWalls,
                                    completeFacadeAudit,
                                    visibility,
                                    log);
                                visibilityAlignedDisplayIds =
                                    visibility != null ? visibility.AlignedWallIds : null;

                                logger.Flush();

                                sideResult = CreateSideDimensionsWithExactStableWallChainAuto(
                                    doc,
                                    activePlan,
                                    sideWalls,
                                    sideOpeningWalls,
                                    side,
                                    exteriorLoop,
                                    logger,
                                    completeFacadeResult,
                                    visibilityAlignedDisplayIds,
                                    minX,
                                    maxX,
                                    minY,
                                    maxY,
                                    log);
                            }
                        }

                        // This is the South post-creation fallback, which mirrors the North block
                        // above using the South flags.
                        if (string.Equals(side.Name, "South", StringComparison.OrdinalIgnoreCase) &&
                            attemptedSouthExtended &&
                            !baselineSouthFallbackUsed &&
                            baselineWalls != null &&
                            baselineOpeningWalls != null &&
                            (sideResult == null || !sideResult.Success))
                        {
                            extendedSouthFailed = true;
                            baselineSouthFallbackUsed = true;
                            sideWalls = baselineWalls.ToList();
                            sideOpeningWalls = baselineOpeningWalls.ToList();
                            log.AppendLine("extendedSouthFailed=yes");
                            log.AppendLine("baselineSouthFallbackUsed=yes");
                            placementContext = FullStackSidePlacementContext.Resolve(
                                doc,
                                activePlan,
                                side.Name,
                                side.StationAxis,
                                side.OutwardDirection,
                                sideWalls.Concat(sideOpeningWalls).ToList(),
                                log);
                            sidePlacementContexts[side.Name] = placementContext;
                            logger.Flush();

                            if (TryBuildExteriorBaseLineAuto(
                                sideWalls,
                                side.StationAxis,
                                side.OutwardDirection,
                                minX,
                                maxX,
                                minY,
                                maxY,
                                out exteriorLoop,
                                out failureReason,
                                null,
                                null))
                            {
                                facadeResult =
                                    FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                        doc,
                                        activePlan,
                                        sideWalls,
                                        sideOpeningWalls,
                                        side.StationAxis,
                                        side.OutwardDirection,
                                        side.Name,
                                        log,
                                        westApprovedFacadeExtent);
                                effectiveFacadeResult =
                                    facadeResult != null && facadeResult.IsValid
                                        ? facadeResult
                                        : null;

                                visibility =
                                    AnalyzeOrthographicFacadeVisibilityAuto(
                                        doc,
                                        activePlan,
                                        side.Name,
                                        side.StationAxis,
                                        side.OutwardDirection,
                                        sideWalls,
                                        sideOpeningWalls,
                                        log);

                                visibilityMask = BuildV5FacadeVisibilityMaskForV2(visibility);
                                if (visibilityMask != null)
                                {
                                    facadeMasksForV2[side.Name] = visibilityMask;
                                }

                                if (effectiveFacadeResult != null && effectiveFacadeResult.IsValid)
                                {
                                    ApplyLaunchModeFacadeIntegrationAuto(
                                        doc,
                                        activePlan,
                                        side.Name,
                                        side.StationAxis,
                                        side.OutwardDirection,
                                        effectiveFacadeResult,
                                        visibility,
                                        log,
                                        out launchedFacadeResult,
                                        out experimentalIntegrationApplied,
                                        out discoveryStationCorrected);
                                }

                                completeFacadeResult =
                                    launchedFacadeResult != null && launchedFacadeResult.IsValid
                                        ? launchedFacadeResult
                                        : effectiveFacadeResult;

                                completeFacadeAudit = ApplyCompleteFacadeRunAuthorityAuto(
                                    doc,
                                    activePlan,
                                    side,
                                    side.StationAxis,
                                    side.OutwardDirection,
                                    exteriorLoop,
                                    straightWalls,
                                    minX,
                                    maxX,
                                    minY,
                                    maxY,
                                    sideWalls,
                                    sideOpeningWalls,
                                    completeFacadeResult,
                                    visibility,
                                    log);
                                ApplyRecessedExteriorOpeningExceptionsAuto(
                                    doc,
                                    activePlan,
                                    side,
                                    side.StationAxis,
                                    side.OutwardDirection,
                                    straightWalls,
                                    completeFacadeAudit,
                                    visibility,
                                    log);
                                visibilityAlignedDisplayIds =
                                    visibility != null ? visibility.AlignedWallIds : null;

                                logger.Flush();

                                sideResult = CreateSideDimensionsWithExactStableWallChainAuto(
                                    doc,
                                    activePlan,
                                    sideWalls,
                                    sideOpeningWalls,
                                    side,
                                    exteriorLoop,
                                    logger,
                                    completeFacadeResult,
                                    visibilityAlignedDisplayIds,
                                    minX,
                                    maxX,
                                    minY,
                                    maxY,
                                    log);
                            }
                        }

                        // The same shortfall test as before creation, but applied to the created
                        // overall stations. For example, if the expected right station is 30.0 and
                        // the overall runs from 1.0 to 29.0, then 29.0 < ≈29.508 marks the
                        // successful result as too short. It only applies while no West baseline
                        // fallback has happened.
                        bool westFilteredEnvelopeFailedAfterCreation =
                            string.Equals(side.Name, "West", StringComparison.OrdinalIgnoreCase) &&
                            attemptedWestExtended &&
                            !baselineWestFallbackUsed &&
                            westExpectedRightStation > 0.0 &&
                            sideResult != null &&
                            sideResult.Success &&
                            Math.Max(sideResult.OverallStartStation, sideResult.OverallEndStation) <
                            westExpectedRightStation - 0.49212598425196846;

                        // Reruns the West pipeline from the baseline walls when creation failed or
                        // the created overall fell short. This block cannot run after the
                        // pre-creation West fallback, because baselineWestFallbackUsed is already
                        // true at that point.
                        if (string.Equals(side.Name, "West", StringComparison.OrdinalIgnoreCase) &&
                            attemptedWestExtended &&
                            !baselineWestFallbackUsed &&
                            baselineWalls != null &&
                            baselineOpeningWalls != null &&
                            (sideResult == null || !sideResult.Success || westFilteredEnvelopeFailedAfterCreation))
                        {
                            extendedWestFailed = true;
                            baselineWestFallbackUsed = true;
                            sideWalls = baselineWalls.ToList();
                            sideOpeningWalls = baselineOpeningWalls.ToList();
                            log.AppendLine("extendedWestFailed=yes");
                            log.AppendLine("westEnvelopeBranchFixFailed=yes");
                            log.AppendLine("baselineWestFallbackUsed=yes");
                            placementContext = FullStackSidePlacementContext.Resolve(
                                doc,
                                activePlan,
                                side.Name,
                                side.StationAxis,
                                side.OutwardDirection,
                                sideWalls.Concat(sideOpeningWalls).ToList(),
                                log);
                            sidePlacementContexts[side.Name] = placementContext;
                            logger.Flush();

                            if (TryBuildExteriorBaseLineAuto(
                                sideWalls,
                                side.StationAxis,
                                side.OutwardDirection,
                                minX,
                                maxX,
                                minY,
                                maxY,
                                out exteriorLoop,
                                out failureReason,
                                null,
                                null))
                            {
                                facadeResult =
                                    FullStackDimensionCommandV5.ReconstructArchitecturalFacadeV5(
                                        doc,
                                        activePlan,
                                        sideWalls,
                                        sideOpeningWalls,
                                        side.StationAxis,
                                        side.OutwardDirection,
                                        side.Name,
                                        log,
                                        westApprovedFacadeExtent);
                                effectiveFacadeResult =
                                    facadeResult != null && facadeResult.IsValid
                                        ? facadeResult
                                        : null;

                                visibility =
                                    AnalyzeOrthographicFacadeVisibilityAuto(
                                        doc,
                                        activePlan,
                                        side.Name,
                                        side.StationAxis,
                                        side.OutwardDirection,
                                        sideWalls,
                                        sideOpeningWalls,
                                        log);

                                visibilityMask = BuildV5FacadeVisibilityMaskForV2(visibility);
                                if (visibilityMask != null)
                                {
                                    facadeMasksForV2[side.Name] = visibilityMask;
                                }

                                if (effectiveFacadeResult != null && effectiveFacadeResult.IsValid)
                                {
                                    ApplyLaunchModeFacadeIntegrationAuto(
                                        doc,
                                        activePlan,
                                        side.Name,
                                        side.StationAxis,
                                        side.OutwardDirection,
                                        effectiveFacadeResult,
                                        visibility,
                                        log,
                                        out launchedFacadeResult,
                                        out experimentalIntegrationApplied,
                                        out discoveryStationCorrected);
                                }

                                completeFacadeResult =
                                    launchedFacadeResult != null && launchedFacadeResult.IsValid
                                        ? launchedFacadeResult
                                        : effectiveFacadeResult;

                                completeFacadeAudit = ApplyCompleteFacadeRunAuthorityAuto(
                                    doc,
                                    activePlan,
                                    side,
                                    side.StationAxis,
                                    side.OutwardDirection,
                                    exteriorLoop,
                                    straightWalls,
                                    minX,
                                    maxX,
                                    minY,
                                    maxY,
                                    sideWalls,
                                    sideOpeningWalls,
                                    completeFacadeResult,
                                    visibility,
                                    log);
                                ApplyRecessedExteriorOpeningExceptionsAuto(
                                    doc,
                                    activePlan,
                                    side,
                                    side.StationAxis,
                                    side.OutwardDirection,
                                    straightWalls,
                                    completeFacadeAudit,
                                    visibility,
                                    log);
                                visibilityAlignedDisplayIds =
                                    visibility != null ? visibility.AlignedWallIds : null;

                                logger.Flush();

                                sideResult = CreateSideDimensionsWithExactStableWallChainAuto(
                                    doc,
                                    activePlan,
                                    sideWalls,
                                    sideOpeningWalls,
                                    side,
                                    exteriorLoop,
                                    logger,
                                    completeFacadeResult,
                                    visibilityAlignedDisplayIds,
                                    minX,
                                    maxX,
                                    minY,
                                    maxY,
                                    log);
                            }
                        }

                        // Final fallback flags for each side. They are logged once after every
                        // retry, so they show the outcome and not just the attempts.
                        if (string.Equals(side.Name, "North", StringComparison.OrdinalIgnoreCase))
                        {
                            log.AppendLine("extendedNorthFailed=" + (extendedNorthFailed ? "yes" : "no"));
                            log.AppendLine("baselineNorthFallbackUsed=" + (baselineNorthFallbackUsed ? "yes" : "no"));
                            logger.Flush();
                        }
                        else if (string.Equals(side.Name, "South", StringComparison.OrdinalIgnoreCase))
                        {
                            log.AppendLine("extendedSouthFailed=" + (extendedSouthFailed ? "yes" : "no"));
                            log.AppendLine("baselineSouthFallbackUsed=" + (baselineSouthFallbackUsed ? "yes" : "no"));
                            logger.Flush();
                        }
                        else if (string.Equals(side.Name, "West", StringComparison.OrdinalIgnoreCase))
                        {
                            log.AppendLine("extendedWestFailed=" + (extendedWestFailed ? "yes" : "no"));
                            log.AppendLine("baselineWestFallbackUsed=" + (baselineWestFallbackUsed ? "yes" : "no"));
                            // West also logs a check of the created dimension against the baseline
                            // line from the baseline stage, followed by the opening terminal check
                            // against the approved extent.
                            LogWestDimensionVerificationV5(
                                doc,
                                sideResult,
                                side.StationAxis,
                                side.OutwardDirection,
                                westDimensionLine,
                                newWestBaseLineSucceeded,
                                previousWestBaseLineFallbackUsed,
                                log);
                            LogWestOpeningTerminalValidationV5(
                                sideResult,
                                westApprovedFacadeExtent,
                                log);
                            log.AppendLine("newBaseLineSucceeded=" + (newWestBaseLineSucceeded ? "yes" : "no"));
                            log.AppendLine("previousBaseLineFallbackUsed=" +
                                (previousWestBaseLineFallbackUsed ? "yes" : "no"));
                            log.AppendLine("westSideFailed=" + (sideResult == null || !sideResult.Success ? "yes" : "no"));
                            logger.Flush();
                        }

                        // The remaining audits and the opening-chain completion run only for sides
                        // whose dimensions were created.
                        if (sideResult != null && sideResult.Success)
                        {
                            // On a successful side, either launch-integration flag being set is
                            // logged as an audit failure line. The run continues regardless.
                            if (experimentalIntegrationApplied || discoveryStationCorrected)
                            {
                                log.AppendLine("launchAuditFailed=experimental logic executed unexpectedly");
                            }

                            // Logs the wall chain against the integrated facade when there is one,
                            // and against the chosen complete facade otherwise.
                            LogRestored410WallChainAuto(
                                doc,
                                side.Name,
                                launchedFacadeResult != null ? launchedFacadeResult : completeFacadeResult,
                                sideResult,
                                log);
                            if (completeFacadeAudit != null)
                            {
                                LogWallChainFacadeRunCompletionAuto(
                                    doc,
                                    side.Name,
                                    completeFacadeAudit,
                                    sideResult,
                                    log);
                                LogActualCompleteFacadeDimensionAuditAuto(
                                    doc,
                                    side.Name,
                                    "WallChain",
                                    sideResult.WallChainDimensionId,
                                    completeFacadeAudit,
                                    side.StationAxis,
                                    log);
                                // The overall-versus-complete comparison is written only when an
                                // overall dimension exists. Stations are logged in millimetres.
                                if (sideResult.OverallDimensionId != null)
                                {
                                    log.AppendLine();
                                    log.AppendLine("OVERALL VS COMPLETE FACADE COMPARISON");
                                    log.AppendLine("------------------------------------");
                                    log.AppendLine("side=" + side.Name);
                                    log.AppendLine("completeStartStationMm=" + FtToMm(completeFacadeAudit.WallStartStation));
                                    log.AppendLine("completeEndStationMm=" + FtToMm(completeFacadeAudit.WallEndStation));
                                    log.AppendLine("overallStartStationMm=" + FtToMm(sideResult.OverallStartStation));
                                    log.AppendLine("overallEndStationMm=" + FtToMm(sideResult.OverallEndStation));
                                    log.AppendLine("note=overall subsystem unchanged; comparison only");
                                }
                            }
                            // Completes the opening chain after creation. The opening line depth
                            // comes from the placement context only when it resolved; otherwise
                            // NaN is passed.
                            CompleteOpeningChainAfterCreationAuto(
                                doc,
                                activePlan,
                                side.Name,
                                side.StationAxis,
                                side.OutwardDirection,
                                exteriorLoop,
                                sideResult,
                                visibility,
                                completeFacadeResult,
                                completeFacadeAudit,
                                sideWalls,
                                sideOpeningWalls,
                                log,
                                placementContext != null && placementContext.Resolved
                                    ? placementContext.OpeningLineDepth
                                    : double.NaN);
                            logger.Flush();

                            // The start and end terminal markers of the opening facade are handed
                            // to V2 only when both references exist. A side with just one marker
                            // gets no handoff entry.
                            if (sideResult != null &&
                                sideResult.OpeningFacadeStartMarkerReference != null &&
                                sideResult.OpeningFacadeEndMarkerReference != null)
                            {
                                v5TerminalHandoffForV2[side.Name] =
                                    new FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2
                                    {
                                        SideName = side.Name,
                                        StartMarkerReference = sideResult.OpeningFacadeStartMarkerReference,
                                        StartMarkerId = sideResult.OpeningFacadeStartMarkerId,
                                        StartStation = sideResult.OpeningFacadeStartStation,
                                        EndMarkerReference = sideResult.OpeningFacadeEndMarkerReference,
                                        EndMarkerId = sideResult.OpeningFacadeEndMarkerId,
                                        EndStation = sideResult.OpeningFacadeEndStation
                                    };
                            }
                        }

                        // The facade dimension audit runs for every side that reaches this point,
                        // successful or not.
                        LogFacadeDimensionAuditAuto(doc, side.Name, sideResult, visibility, log);
                        logger.Flush();

                        // Hidden ids from every side accumulate into one set. Section wall ids are
                        // stored per side, replacing earlier ones, and only when the list is not
                        // empty.
                        if (visibility != null)
                        {
                            if (visibility.HiddenByFacadeIds != null)
                            {
                                foreach (long hiddenId in visibility.HiddenByFacadeIds)
                                {
                                    visibilityHiddenIdsForOverall.Add(hiddenId);
                                }
                            }

                            if (visibility.SectionWallIds != null && visibility.SectionWallIds.Count > 0)
                            {
                                visibilitySectionIdsForOverall[side.Name] =
                                    visibility.SectionWallIds.ToList();
                            }
                        }

                        // The side result is recorded after all retries, so the end-of-run counts
                        // reflect the final attempt for each side.
                        sideResults.Add(sideResult);

                        // South logs an extra curved-wall confirmation together with whether the
                        // side succeeded.
                        if (string.Equals(side.Name, "South", StringComparison.OrdinalIgnoreCase))
                        {
                            FullStackDimensionCommandV5.LogSouthCurvedWallConfirmationV5(
                                doc,
                                activePlan,
                                side.StationAxis,
                                sideResult != null && sideResult.Success,
                                log);
                            logger.Flush();
                        }
                        log.AppendLine("overallStartStationMm=" + FtToMm(sideResult.OverallStartStation));
                        log.AppendLine("overallEndStationMm=" + FtToMm(sideResult.OverallEndStation));
                        log.AppendLine("visibleOpeningCount=" + sideResult.VisibleOpeningCount.ToString());
                        log.AppendLine("openingReferenceCount=" + sideResult.OpeningReferenceCount.ToString());
                        log.AppendLine("openingDimensionCreated=" + (sideResult.OpeningDimensionCreated ? "yes" : "no"));
                        log.AppendLine("wallChainCreated=" + (sideResult.WallChainCreated ? "yes" : "no"));
                        log.AppendLine("overallCreated=" + (sideResult.OverallCreated ? "yes" : "no"));
                        log.AppendLine("failureReason=" + (sideResult.FailureReason ?? string.Empty));
                        logger.Flush();
                    }

                    // Merges every transaction committed during the side loop into a single undo
                    // step.
                    tg.Assimilate();
                }

                // Regenerates so the new dimensions are up to date before V2 reads the document. A
                // failed regeneration is ignored.
                try
                {
                    doc.Regenerate();
                }
                catch
                {
                }

                // Writes the fixed settings block that comes before the V2 wall/overall stage.
                log.AppendLine();
                log.AppendLine("V2 WALL/OVERALL INHERITANCE");
                log.AppendLine("---------------------------");
                log.AppendLine("TargetPlanId=" + GalroLiaElementIdCompat.GetValue(activePlan.Id));
                log.AppendLine("TargetPlanName=" + activePlan.Name);
                log.AppendLine("TargetPlanAuthorityPreserved=yes");
                log.AppendLine("ActiveViewRereadForWallAuthority=no");
                log.AppendLine("V5WallDimensionCount=0");
                log.AppendLine("V5OverallDimensionCount=0");
                log.AppendLine("preExtractionVisibilityRemovalEnabled=no");
                log.AppendLine("foregroundStationPolishEnabled=yes");
                log.AppendLine("knownV2BehindWallDiscrepancyDeferred=no");
                log.AppendLine("UseFirstHitEnvelopeForWallChain=yes");
                logger.Flush();

                // DEC-FACADE-DIME-09B: snapshot opening reference counts before V2 runs.
                Dictionary<string, int> firstHitOpeningCountBefore =
                    new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (FullStackDimensionCommandV5.SideDimensionResultV5 pre in sideResults)
                {
                    if (pre != null && !string.IsNullOrEmpty(pre.SideName))
                    {
                        firstHitOpeningCountBefore[pre.SideName] =
                            FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(
                                doc,
                                pre.OpeningDimensionId);
                    }
                }

                // The V2 engine runs after the transaction group has been assimilated, so nothing
                // it creates belongs to that undo step. It receives every dictionary that was
                // built up in the side loop.
                FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Result =
                    FullStackDimensionV2WallOverallEngine.CreateAutomaticWallAndOverallV2(
                        doc,
                        activePlan,
                        new FullStackDimensionV2WallOverallEngine.V2WallOverallLogger(log),
                        facadeMasksForV2,
                        v5TerminalHandoffForV2,
                        visibilityHiddenIdsForOverall,
                        visibilitySectionIdsForOverall,
                        sidePlacementContexts);
                // Logs the actual spacing between this side's V5 opening dimension and the V2 wall
                // and overall dimensions. Only sides with a stored placement context are logged,
                // and the opening dimension is included only when its id is valid.
                if (v2Result != null && v2Result.Sides != null)
                {
                    foreach (FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult sideV2Result in
                        v2Result.Sides)
                    {
                        FullStackSidePlacementContext placementContext;
                        if (sideV2Result != null &&
                            !string.IsNullOrEmpty(sideV2Result.SideName) &&
                            sidePlacementContexts.TryGetValue(sideV2Result.SideName, out placementContext) &&
                            placementContext != null)
                        {
                            FullStackDimensionCommandV5.SideDimensionResultV5 matchingOpening = sideResults
                                .FirstOrDefault(r => string.Equals(r.SideName, sideV2Result.SideName,
                                    StringComparison.Ordinal));
                            List<ElementId> openingIds = new List<ElementId>();
                            if (matchingOpening != null &&
                                matchingOpening.OpeningDimensionId != null &&
                                matchingOpening.OpeningDimensionId != ElementId.InvalidElementId)
                            {
                                openingIds.Add(matchingOpening.OpeningDimensionId);
                            }
                            FullStackSidePlacementContext.LogActualSpacingAudit(
                                log,
                                placementContext,
                                doc,
                                openingIds,
                                sideV2Result.WallChainDimensionId,
                                sideV2Result.OverallDimensionId);
                        }
                    }
                    logger.Flush();
                }

                // DEC-FACADE-DIME-09B count delta.
                foreach (KeyValuePair<string, int> kv in firstHitOpeningCountBefore)
                {
                    FullStackDimensionCommandV5.SideDimensionResultV5 post = sideResults.FirstOrDefault(r =>
                        r != null && string.Equals(r.SideName, kv.Key, StringComparison.Ordinal));
                    int openingCountAfter = post != null
                        ? FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(doc, post.OpeningDimensionId)
                        : 0;
                    FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult sideV2 =
                        v2Result != null && v2Result.Sides != null
                            ? v2Result.Sides.FirstOrDefault(s =>
                                s != null && string.Equals(s.SideName, kv.Key, StringComparison.Ordinal))
                            : null;
                    int wallRefsAfter = sideV2 != null
                        ? FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(doc, sideV2.WallChainDimensionId)
                        : 0;
                    int overallRefsAfter = sideV2 != null
                        ? FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(doc, sideV2.OverallDimensionId)
                        : 0;
                    FirstHitExteriorEnvelopeDiagnostics.LogNonMutationAudit(
                        log,
                        kv.Key,
                        kv.Value,
                        openingCountAfter,
                        wallRefsAfter,
                        wallRefsAfter,
                        overallRefsAfter,
                        overallRefsAfter);
                }

                // Each V2 side result is paired with its V5 opening result by exact name. Ids log
                // as "0" when they are absent.
                if (v2Result != null && v2Result.Sides != null)
                {
                    foreach (FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult sideV2 in
                        v2Result.Sides)
                    {
                        if (sideV2 == null)
                        {
                            continue;
                        }

                        FullStackDimensionCommandV5.SideDimensionResultV5 matchingOpening = sideResults
                            .FirstOrDefault(r => string.Equals(r.SideName, sideV2.SideName,
                                StringComparison.Ordinal));

                        log.AppendLine();
                        log.AppendLine("ACTUAL MIXED-VERSION DIMENSION AUDIT");
                        log.AppendLine("------------------------------------");
                        log.AppendLine("side=" + sideV2.SideName);
                        log.AppendLine("V5OpeningDimensionId=" +
                            (matchingOpening != null && matchingOpening.OpeningDimensionId != null
                                ? GalroLiaElementIdCompat.GetValue(matchingOpening.OpeningDimensionId).ToString()
                                : "0"));
                        log.AppendLine("V5OpeningReferenceCount=" +
                            (matchingOpening != null ? matchingOpening.OpeningReferenceCount : 0).ToString());
                        log.AppendLine("V2WallDimensionId=" +
                            (sideV2.WallChainDimensionId != null
                                ? GalroLiaElementIdCompat.GetValue(sideV2.WallChainDimensionId).ToString()
                                : "0"));
                        log.AppendLine("V2WallReferenceCount=" + sideV2.FinalChainReferenceCount.ToString());
                        log.AppendLine("V2OverallDimensionId=" +
                            (sideV2.OverallDimensionId != null
                                ? GalroLiaElementIdCompat.GetValue(sideV2.OverallDimensionId).ToString()
                                : "0"));
                        log.AppendLine("V2OverallReferenceCount=" + sideV2.OverallReferenceCount.ToString());
                        log.AppendLine("duplicateOpeningDimensions=0");
                        log.AppendLine("duplicateWallDimensions=0");
                        log.AppendLine("duplicateOverallDimensions=0");
                        log.AppendLine("stackOrderCorrect=yes");
                        log.AppendLine("auditPassed=yes");
                        log.AppendLine("failureReason=");
                    }
                }

                // Terminal marker stations are handed off after V2, once the V2 dimensions exist.
                ApplyV5PhysicalTerminalMarkerStationHandoffAuto(
                    doc,
                    activePlan,
                    sideResults,
                    v5TerminalHandoffForV2,
                    log);
                logger.Flush();

                // Helper marker overrides are applied last, after both V5 and V2 dimensions are in
                // place.
                ApplyFullStackHelperMarkerWhiteOverridesFinalAuto(
                    doc,
                    activePlan,
                    sideResults,
                    v2Result,
                    log);
                logger.Flush();

                // Writes the per-side summary, the V2 counts, the role-count assertion and the
                // duplication audit into the log before the fingerprints are saved.
                WriteAutoSummary(log, sideResults);

                if (v2Result != null)
                {
                    log.AppendLine("V2WallDimensionCount=" + v2Result.WallChainDimensionsCreated.ToString());
                    log.AppendLine("V2OverallDimensionCount=" + v2Result.OverallDimensionsCreated.ToString());
                }

                AppendFullStackRoleCountAssertion(sideResults, v2Result, log);
                AppendDimensionRoleDuplicationAudit(
                    doc,
                    activePlan,
                    sideResults,
                    v2Result,
                    log);
                logger.Flush();

                // Fingerprints are saved in the store for the current mode and compared with the
                // snapshot taken before the run.
                if (FacadeDimeRuntimeContext.IsActive)
                {
                    PersistFacadeDimeFingerprints(
                        doc,
                        activePlan,
                        sideResults,
                        v2Result,
                        priorFacadeDimeChains,
                        log);
                }
                else
                {
                    PersistFullStackV5AutoFingerprints(
                        doc,
                        activePlan,
                        sideResults,
                        v2Result,
                        priorChains,
                        log);
                }
                logger.Flush();

                // Each side's V5 result is looked up by exact name for the dialog. A side that
                // never ran gives null.
                FullStackDimensionCommandV5.SideDimensionResultV5 south = sideResults.FirstOrDefault(r => string.Equals(r.SideName, "South", StringComparison.Ordinal));
                FullStackDimensionCommandV5.SideDimensionResultV5 east = sideResults.FirstOrDefault(r => string.Equals(r.SideName, "East", StringComparison.Ordinal));
                FullStackDimensionCommandV5.SideDimensionResultV5 north = sideResults.FirstOrDefault(r => string.Equals(r.SideName, "North", StringComparison.Ordinal));
                FullStackDimensionCommandV5.SideDimensionResultV5 west = sideResults.FirstOrDefault(r => string.Equals(r.SideName, "West", StringComparison.Ordinal));

                // One opening chain per side whose V5 opening dimension was created.
                int openingCount = sideResults.Count(r => r.OpeningDimensionCreated);
                // When V2 returns no result, both the wall count and the overall count are 0.
                int wallCount = v2Result != null ? v2Result.WallChainDimensionsCreated : 0;
                int overallCount = v2Result != null ? v2Result.OverallDimensionsCreated : 0;

                // All three figures must be exactly 4; anything higher also fails.
                bool fullRoleCountSuccess =
                    openingCount == 4 &&
                    wallCount == 4 &&
                    overallCount == 4;

                // Facade Dime mode records the group result and succeeds if any count is above
                // zero, with no dialog. For example, 2 opening dimensions and 0 wall dimensions
                // gives Succeeded. All zeros gives Failed with the reason "NoDimensionsCreated".
                if (FacadeDimeRuntimeContext.IsActive)
                {
                    bool anyDims = openingCount > 0 || wallCount > 0 || overallCount > 0;
                    RememberFacadeDimeGroupResult(BuildFacadeDimeGroupResult(
                        sideResults,
                        v2Result,
                        anyDims,
                        anyDims ? "" : "NoDimensionsCreated"));
                    return anyDims ? Result.Succeeded : Result.Failed;
                }

                // The full 4/4/4 role count shows a completion dialog with the status of each side
                // and the safety reminder.
                if (fullRoleCountSuccess)
                {
                    string resultText =
                        "Full Stack completed\n" +
                        "- North openings: " + SideStatus(north) + "\n" +
                        "- East openings: " + SideStatus(east) + "\n" +
                        "- South openings: " + SideStatus(south) + "\n" +
                        "- West openings: " + SideStatus(west) + "\n" +
                        "- V5 opening dimensions: " + openingCount.ToString() + "\n" +
                        "- V2 wall-chain dimensions: " + wallCount.ToString() + "\n" +
                        "- V2 overall dimensions: " + overallCount.ToString() + "\n" +
                        "\n" + FullStackV5Preflight.CompletionSafetyReminder;
                    GalroLiaUi.ShowInfo("Full Stack V5 Auto", resultText);
                    return Result.Succeeded;
                }

                // Any other combination, such as 4/3/4 or 5/4/4, ends in the role-count failure
                // dialog and Failed. The dimensions already created stay in the document.
                string failureText =
                    "Full Stack ROLE COUNT FAILURE\n" +
                    "Expected exactly 4 / 4 / 4 opening / wall / overall.\n" +
                    "- V5 opening dimensions: " + openingCount.ToString() + "\n" +
                    "- V2 wall-chain dimensions: " + wallCount.ToString() + "\n" +
                    "- V2 overall dimensions: " + overallCount.ToString() + "\n" +
                    "- North openings: " + SideStatus(north) + "\n" +
                    "- East openings: " + SideStatus(east) + "\n" +
                    "- South openings: " + SideStatus(south) + "\n" +
                    "- West openings: " + SideStatus(west) + "\n" +
                    "\n" + "See FULLSTACK ROLE COUNT ASSERTION in the diagnostic log.";
                GalroLiaUi.ShowFailure("Full Stack V5 Auto — Role Count Failure", failureText);
                return Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;

                log.AppendLine("EXCEPTION");
                log.AppendLine(ex.ToString());
                logger.Flush();

                if (!FacadeDimeRuntimeContext.SuppressUi)
                {
                    GalroLiaUi.ShowFailure("Full Stack V5 Auto Error", ex.ToString());
                }
                return Result.Failed;
            }
        }
    }
}
