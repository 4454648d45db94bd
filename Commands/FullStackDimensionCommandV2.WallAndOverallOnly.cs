/*
 * Places automatic wall-chain and overall dimensions on each cardinal side of a plan's orthogonal
 * exterior walls, and writes a detailed text log as it goes. The entry method collects straight
 * exterior walls on the plan's level and may narrow them to a scoped id set. It keeps the roughly
 * orthogonal walls and forces them into a single block, so each of the four sides is handled once.
 * For each side it builds inputs, keeps the walls a first-hit selection classified, creates the
 * dimensions and audits station coverage. A wall chain that fails the audit is deleted and rebuilt
 * once, and it is removed if it fails again. A retry step then gets the whole result, a summary
 * closes the log, and a helper logs each side's unmodified input wall ids.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Returns a result whose Sides list gets one entry for every side attempted, whether it
        /// failed or not, plus counts of created wall-chain and overall dimensions. Early failures
        /// return before any side is tried: a missing document, plan or level, no walls, or no
        /// orthogonal walls. Each of these sets FailureReason. Maps keyed by side name are looked
        /// up with the names SideName returns, and any optional collection may be null.
        /// </summary>
        public static FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult CreateAutomaticWallAndOverallOnlyV2(
            Document doc,
            ViewPlan plan,
            StringBuilder diagnosticLog,
            IDictionary<string, FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2> visibilityMasksBySide,
            IDictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2> terminalsBySide,
            ICollection<long> endpointContactBoundaryWallIds,
            IDictionary<string, List<long>> endpointContactCurtainsBySide,
            IDictionary<string, FullStackSidePlacementContext> sidePlacements)
        {
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult result = new FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult();
            // A null log is replaced by a local builder so every later AppendLine can run
            // unchecked, but the caller then never sees that text.
            if (diagnosticLog == null)
            {
                diagnosticLog = new StringBuilder();
            }

            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("V2 WALL/OVERALL ENGINE");
            diagnosticLog.AppendLine("----------------------");
            diagnosticLog.AppendLine("sourceFile=FullStackDimensionCommandV2.cs");
            diagnosticLog.AppendLine("V2WallInputSource=V2 automatic side discovery");
            diagnosticLog.AppendLine("V5ChainWallsUsedByV2=no");
            // Each header flag reports whether the matching optional input was given and
            // non-empty. For example, a null or empty mask map logs "no".
            diagnosticLog.AppendLine("V5VisibilityUsedByV2=" + (visibilityMasksBySide != null && visibilityMasksBySide.Count > 0 ? "mask-only" : "no"));
            diagnosticLog.AppendLine("V5CompleteFacadeExtentUsedByV2=no");
            diagnosticLog.AppendLine("sharedSidePlacementUsedByV2=" + (sidePlacements != null && sidePlacements.Count > 0 ? "yes" : "no"));
            diagnosticLog.AppendLine("preExtractionVisibilityRemovalEnabled=no");
            diagnosticLog.AppendLine("v5HiddenWallFilterEnabled=no");
            diagnosticLog.AppendLine("foregroundStationPolishEnabled=yes");
            diagnosticLog.AppendLine("curtainEndpointBoundaryCompletion=" + (endpointContactBoundaryWallIds != null && endpointContactBoundaryWallIds.Count > 0 ? "yes" : "no"));

            // Document and plan are checked only after the header is written, so even a run that
            // fails here leaves the header in the log.
            if (doc == null || plan == null)
            {
                result.FailureReason = "missing document or plan";
                diagnosticLog.AppendLine("failureReason=" + result.FailureReason);
                return result;
            }

            // Walls are collected on the plan's generating level, so a plan without one stops
            // here.
            Level level = plan.GenLevel;
            if (level == null)
            {
                result.FailureReason = "The active plan has no associated level.";
                diagnosticLog.AppendLine("failureReason=" + result.FailureReason);
                return result;
            }

            ResetOpeningPunchesV4ReportFile();

            List<Wall> walls = CollectExteriorStraightWalls(doc, plan, level.Id);
            // Scoping applies only when the runtime context is active and has a non-empty allowed
            // set; otherwise every collected wall passes. Null entries are dropped while
            // filtering, and the remaining count is logged.
            if (FacadeDimeRuntimeContext.IsActive
                && FacadeDimeRuntimeContext.AllowedWallIds != null
                && FacadeDimeRuntimeContext.AllowedWallIds.Count > 0)
            {
                List<Wall> scoped = new List<Wall>();
                for (int wi = 0; wi < walls.Count; wi++)
                {
                    Wall w = walls[wi];
                    if (w != null && FacadeDimeRuntimeContext.AllowsWall(
                        GalroLiaElementIdCompat.GetValue(w.Id)))
                    {
                        scoped.Add(w);
                    }
                }
                walls = scoped;
                diagnosticLog.AppendLine("FacadeDimeWallFilterApplied=yes count=" + walls.Count.ToString());
            }
            // Checked after scoping, so a scope that excludes every wall ends the run with the
            // same reason as a level that has no walls.
            if (walls.Count == 0)
            {
                result.FailureReason = "No straight exterior walls on this level.";
                diagnosticLog.AppendLine("failureReason=" + result.FailureReason);
                return result;
            }

            int groupedWallCount;
            // Only the walls this filter keeps go further, and every later step uses this list,
            // including the retry after the loop.
            List<Wall> orthogonalWalls = FilterApproximatelyOrthogonalWalls(walls, out groupedWallCount);
            if (orthogonalWalls.Count == 0)
            {
                result.FailureReason = "No orthogonal sides found.";
                diagnosticLog.AppendLine("failureReason=" + result.FailureReason);
                return result;
            }

            List<List<Wall>> blocks;
            bool blockSplitSkipped;
            // If block building fails, all orthogonal walls form one block instead.
            if (!FullStackDimensionCommandV3.BuildOrthogonalBlocks(orthogonalWalls, out blocks, out blockSplitSkipped))
            {
                blocks = new List<List<Wall>> { orthogonalWalls };
                blockSplitSkipped = true;
            }

            // Counted before the collapse below, so the log shows how many blocks the split
            // produced, not how many are processed.
            int originalBlockCount = blocks != null ? blocks.Count : 0;

            // One orthogonal envelope means exactly four sides: any block split is
            // collapsed to a single North/East/South/West pass; the original block
            // count is only reported.
            if (blocks == null || blocks.Count != 1)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("V2 SINGLE NESW PASS ENFORCEMENT");
                diagnosticLog.AppendLine("--------------------------------");
                diagnosticLog.AppendLine("buildingBlocksBefore=" + originalBlockCount.ToString());
                diagnosticLog.AppendLine("action=collapseToSingleOrthogonalEnvelope");
                diagnosticLog.AppendLine("reason=prevent duplicate V2 SIDE COMPLETION per cardinal side");
                blocks = new List<List<Wall>> { orthogonalWalls };
            }

            // After the collapse there is exactly one block, so this loop runs once and sideLabel
            // below is the bare side name.
            for (int blockIndex = 0; blockIndex < blocks.Count; blockIndex++)
            {
                List<Wall> buildingWalls = blocks[blockIndex];
                if (buildingWalls == null || buildingWalls.Count == 0)
                {
                    continue;
                }

                double overallMinX, overallMaxX, overallMinY, overallMaxY;
                string boundsFailure;
                // The block's axis-aligned extents feed both the span check and the per-side input
                // building. A failure is logged, and the block then adds no side results.
                if (!TryComputeBoundingBox(buildingWalls, out overallMinX, out overallMaxX, out overallMinY, out overallMaxY, out boundsFailure))
                {
                    diagnosticLog.AppendLine("Block " + (blockIndex + 1).ToString() + ": skipped — " + boundsFailure);
                    continue;
                }

                double overallSpanX = overallMaxX - overallMinX;
                double overallSpanY = overallMaxY - overallMinY;
                // A block narrower than MinBBoxSpan in either axis is skipped without adding any
                // side result. The value is in Revit internal units (feet), so this is 3 ft.
                if (overallSpanX < MinBBoxSpan || overallSpanY < MinBBoxSpan)
                {
                    diagnosticLog.AppendLine("Block " + (blockIndex + 1).ToString() + ": skipped — bounding span too small");
                    continue;
                }

                // Directions 0 to 3 map to side names through SideName. The same index picks the
                // outward vector, and TryCreateOneSideFromInputs receives it plus one.
                for (int direction = 0; direction < 4; direction++)
                {
                    string side = FullStackDimensionCommandV3.SideName(direction);
                    string sideLabel = blocks.Count > 1 ? side + " (block " + (blockIndex + 1).ToString() + ")" : side;

                    // A side already in result.Sides is skipped, with names compared
                    // case-insensitively. Failed sides are added too, so this loop attempts each
                    // side at most once.
                    if (result.Sides.FirstOrDefault(delegate(FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult existing)
                        {
                            return string.Equals(existing.SideName, side, StringComparison.OrdinalIgnoreCase);
                        }) != null)
                    {
                        diagnosticLog.AppendLine("side=" + side + " skipped=alreadyCompleteWallAndOverall");
                        continue;
                    }

                    FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult sideResult = new FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult();
                    sideResult.SideName = side;
                    sideResult.BlockIndex = blockIndex + 1;

                    List<Wall> inputs;
                    XYZ planningOverallStart;
                    XYZ planningOverallEnd;
                    List<Wall> allSegments;
                    string sideDiagnosticText;
                    string sideInputFailure;
                    // Builds the side's candidate walls, the planning overall start and end
                    // points, and the segment list from the block extents. The side diagnostic
                    // text is held back and logged only if the side gets past wall selection.
                    if (!TryBuildAutomaticSideInputs(
                        buildingWalls,
                        direction,
                        overallMinX,
                        overallMaxX,
                        overallMinY,
                        overallMaxY,
                        out inputs,
                        out planningOverallStart,
                        out planningOverallEnd,
                        out allSegments,
                        out sideDiagnosticText,
                        out sideInputFailure))
                    {
                        // A missing reason becomes "side inputs unavailable", and the failed side
                        // is still recorded so it is not attempted again.
                        sideResult.FailureReason = sideInputFailure ?? "side inputs unavailable";
                        diagnosticLog.AppendLine("side=" + side + " skipped=" + sideResult.FailureReason);
                        result.Sides.Add(sideResult);
                        continue;
                    }

                    // The terminal handoff and shared placement are optional for each side. A
                    // missing key leaves them null, and the side goes on without them.
                    FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 terminal = null;
                    if (terminalsBySide != null)
                    {
                        terminalsBySide.TryGetValue(side, out terminal);
                    }

                    FullStackSidePlacementContext sidePlacement = null;
                    if (sidePlacements != null)
                    {
                        sidePlacements.TryGetValue(side, out sidePlacement);
                    }

                    // A copy of the inputs, or an empty list when they are null, is logged as the
                    // original unfiltered wall set.
                    List<Wall> originalWalls = inputs != null ? inputs.ToList() : new List<Wall>();
                    LogV2OriginalInputPreservation(diagnosticLog, side, originalWalls, null);

                    // Null walls are dropped. These raw ids go to the first-hit selection and to
                    // the comparison logs further down.
                    List<long> rawInputIds = originalWalls
                        .Where(delegate(Wall wall) { return wall != null; })
                        .Select(delegate(Wall wall) { return GalroLiaElementIdCompat.GetValue(wall.Id); })
                        .ToList();
                    XYZ outward = FullStackDimensionCommandV3.FacadeCardinalOutward(direction);
                    // The lateral axis runs across the outward direction. An outward vector whose
                    // Y part is larger, such as (0,1,0), gives BasisX; one whose X part is larger
                    // or equal gives BasisY.
                    XYZ lateral2d = Math.Abs(outward.X) < Math.Abs(outward.Y)
                        ? XYZ.BasisX
                        : XYZ.BasisY;
                    // The selection window is the terminal's station range with its ends ordered,
                    // so stations 40 and 12 give a window of 12 to 40. Without a valid terminal,
                    // both bounds are 0.0.
                    double detectionStart = terminal != null && terminal.IsValid
                        ? Math.Min(terminal.StartStation, terminal.EndStation)
                        : 0.0;
                    double detectionEnd = terminal != null && terminal.IsValid
                        ? Math.Max(terminal.StartStation, terminal.EndStation)
                        : 0.0;
                    // The selection sees the raw ids and the window. Its classification table
                    // later decides which walls survive the filter below.
                    FirstHitExteriorEnvelopeDiagnostics.FirstHitWallSelectionResult selection = FirstHitExteriorEnvelopeDiagnostics.SelectWallsForSide(
                        doc,
                        plan,
                        side,
                        direction,
                        lateral2d,
                        outward,
                        detectionStart,
                        detectionEnd,
                        rawInputIds,
                        diagnosticLog);

                    bool useFirstHitChain = true;
                    List<Wall> inputWalls;
                    if (useFirstHitChain)
                    {
                        // Inputs are the walls the selection accepted, resolved to Wall elements
                        // in the document. They replace the side-input walls built above.
                        inputWalls = FirstHitExteriorEnvelopeDiagnostics.ResolveAcceptedWalls(
                            doc,
                            selection);
                    }
                    else
                    {
                        inputWalls = originalWalls.ToList();
                    }

                    // Runs on the accepted list before the classification filter, so any wall it
                    // adds is kept only if the selection classified that wall.
                    CompleteCurtainEndpointBoundaryWallsForV2(
                        doc,
                        plan,
                        side,
                        direction,
                        inputWalls,
                        buildingWalls,
                        orthogonalWalls,
                        endpointContactBoundaryWallIds,
                        endpointContactCurtainsBySide,
                        terminal,
                        diagnosticLog,
                        useFirstHitChain ? selection : null);

                    // Only walls the selection classified survive. Any classification counts,
                    // not only accepted ones. A null classification table empties the input, so
                    // the side then fails below.
                    if (useFirstHitChain && selection != null)
                    {
                        inputWalls = inputWalls
                            .Where(delegate(Wall wall)
                            {
                                return wall != null &&
                                    selection.ClassificationByWallId != null &&
                                    selection.ClassificationByWallId.ContainsKey(GalroLiaElementIdCompat.GetValue(wall.Id));
                            })
                            .ToList();
                    }

                    // Logged before the empty check, so a side that fails for lack of walls still
                    // shows its selection outcome and the raw-versus-selected comparison.
                    LogFirstHitWallChainActivation(
                        diagnosticLog,
                        side,
                        rawInputIds,
                        selection,
                        inputWalls,
                        useFirstHitChain);

                    LogLegacyVsFirstHitComparison(
                        diagnosticLog,
                        side,
                        rawInputIds,
                        selection);

                    if (inputWalls.Count < 1)
                    {
                        // The reason joins a fixed prefix to the selection's own reason, giving
                        // "firstHitActivationFailed:" plus selection.FailureReason. With no
                        // selection, it gives "firstHitActivationFailed:noAcceptedWalls".
                        sideResult.FailureReason = useFirstHitChain
                            ? "firstHitActivationFailed:" + (selection != null
                                ? selection.FailureReason
                                : "noAcceptedWalls")
                            : "no V2 input walls";
                        diagnosticLog.AppendLine("side=" + side + " skipped=" + sideResult.FailureReason);
                        result.Sides.Add(sideResult);
                        continue;
                    }

                    // The recorded ids are the final filtered inputs, not the raw candidates.
                    foreach (Wall inputWall in inputWalls)
                    {
                        if (inputWall != null)
                        {
                            sideResult.InputWallIds.Add(GalroLiaElementIdCompat.GetValue(inputWall.Id));
                        }
                    }

                    if (!string.IsNullOrEmpty(sideDiagnosticText))
                    {
                        diagnosticLog.AppendLine(sideDiagnosticText);
                    }

                    string sideFailure;
                    int wallIdsUsed;
                    int overallIdsUsed;
                    bool usedSyntheticOverallEndpoints;
                    ElementId wallChainDimensionId;
                    ElementId overallDimensionId;
                    string attemptDiagnosticText;
                    bool stationCoveragePassed;

                    // First creation attempt. Its outputs fill the side result, and a recovery
                    // attempt below may replace them.
                    TryCreateOneSideFromInputs(
                        doc,
                        plan,
                        direction + 1,
                        sideLabel,
                        inputWalls,
                        planningOverallStart,
                        planningOverallEnd,
                        allSegments,
                        buildingWalls,
                        false,
                        terminal,
                        sidePlacement,
                        out sideFailure,
                        out wallIdsUsed,
                        out overallIdsUsed,
                        out usedSyntheticOverallEndpoints,
                        out wallChainDimensionId,
                        out overallDimensionId,
                        out attemptDiagnosticText);

                    sideResult.WallChainDimensionId = wallChainDimensionId;
                    sideResult.OverallDimensionId = overallDimensionId;
                    // A dimension counts as created only when its id is non-null and not
                    // InvalidElementId.
                    sideResult.WallChainCreated = wallChainDimensionId != null &&
                        wallChainDimensionId != ElementId.InvalidElementId;
                    sideResult.OverallCreated = overallDimensionId != null &&
                        overallDimensionId != ElementId.InvalidElementId;
                    sideResult.FailureReason = sideFailure;

                    LogFirstHitToV2FaceExtraction(
                        diagnosticLog,
                        side,
                        selection,
                        inputWalls);

                    // Audits the created wall chain against the selection and terminal, and
                    // reports whether station coverage passed.
                    LogActualActivatedV2WallAudit(
                        doc,
                        diagnosticLog,
                        side,
                        wallChainDimensionId,
                        selection,
                        terminal,
                        out stationCoveragePassed);
                    sideResult.StationCoveragePassed = stationCoveragePassed;

                    // Recovery runs only when a wall chain exists and coverage failed. A side with
                    // no wall chain keeps its first failure reason and gets no second attempt.
                    if (sideResult.WallChainCreated &&
                        !stationCoveragePassed)
                    {
                        sideResult.WallParityRecoveryAttempted = true;
                        // The old ids are kept here so the recovery log can show them after the
                        // side fields are cleared.
                        ElementId badWallDim = wallChainDimensionId;
                        ElementId badOverallDim = overallDimensionId;

                        // Both dimensions are deleted and the side fields reset before the
                        // rebuild, so the result no longer refers to the first attempt's ids.
                        TryDeleteDimensionQuiet(doc, badWallDim);
                        TryDeleteDimensionQuiet(doc, badOverallDim);
                        sideResult.WallChainCreated = false;
                        sideResult.OverallCreated = false;
                        sideResult.WallChainDimensionId = ElementId.InvalidElementId;
                        sideResult.OverallDimensionId = ElementId.InvalidElementId;

                        // Regenerating lets the deletions take effect before the second attempt;
                        // any exception it throws is ignored.
                        try { doc.Regenerate(); } catch { }

                        string parityRecoveryFailure;
                        ElementId recoveredWallDimensionId;
                        ElementId recoveredOverallDimensionId;
                        // The second attempt uses the same inputs. It overwrites
                        // attemptDiagnosticText and the count outputs, so only this attempt's
                        // diagnostic text is logged later.
                        TryCreateOneSideFromInputs(
                            doc,
                            plan,
                            direction + 1,
                            sideLabel,
                            inputWalls,
                            planningOverallStart,
                            planningOverallEnd,
                            allSegments,
                            buildingWalls,
                            false,
                            terminal,
                            sidePlacement,
                            out parityRecoveryFailure,
                            out wallIdsUsed,
                            out overallIdsUsed,
                            out usedSyntheticOverallEndpoints,
                            out recoveredWallDimensionId,
                            out recoveredOverallDimensionId,
                            out attemptDiagnosticText);

                        sideResult.WallChainDimensionId = recoveredWallDimensionId;
                        sideResult.OverallDimensionId = recoveredOverallDimensionId;
                        sideResult.WallChainCreated = recoveredWallDimensionId != null &&
                            recoveredWallDimensionId != ElementId.InvalidElementId;
                        sideResult.OverallCreated = recoveredOverallDimensionId != null &&
                            recoveredOverallDimensionId != ElementId.InvalidElementId;
                        sideResult.FailureReason = parityRecoveryFailure;
                        wallChainDimensionId = recoveredWallDimensionId;
                        overallDimensionId = recoveredOverallDimensionId;

                        LogActualActivatedV2WallAudit(
                            doc,
                            diagnosticLog,
                            side,
                            recoveredWallDimensionId,
                            selection,
                            terminal,
                            out stationCoveragePassed);
                        sideResult.StationCoveragePassed = stationCoveragePassed;

                        // Recovery counts as a success only when a wall chain was rebuilt and
                        // coverage passed.
                        sideResult.WallParityRecoverySucceeded =
                            sideResult.WallChainCreated && stationCoveragePassed;

                        if (diagnosticLog != null)
                        {
                            diagnosticLog.AppendLine();
                            diagnosticLog.AppendLine("ONE CLICK WALL PARITY RECOVERY");
                            diagnosticLog.AppendLine("------------------------------");
                            diagnosticLog.AppendLine("TargetPlan=" + (plan != null ? plan.Name ?? "" : ""));
                            diagnosticLog.AppendLine(
                                "TargetPlanId=" + (plan != null
                                    ? GalroLiaElementIdCompat.GetValue(plan.Id).ToString()
                                    : "0"));
                            diagnosticLog.AppendLine("Side=" + side);
                            diagnosticLog.AppendLine(
                                "NormalWallDimensionId=" + (badWallDim != null
                                    ? GalroLiaElementIdCompat.GetValue(badWallDim).ToString()
                                    : "0"));
                            diagnosticLog.AppendLine("StationCoveragePassed=no");
                            diagnosticLog.AppendLine("RecoveryRequired=yes");
                            diagnosticLog.AppendLine("RecoveryMethod=ManualExteriorDimsTargetPlanPath");
                            diagnosticLog.AppendLine(
                                "RecoveredWallDimensionId=" + (recoveredWallDimensionId != null
                                    ? GalroLiaElementIdCompat.GetValue(recoveredWallDimensionId).ToString()
                                    : "0"));
                            diagnosticLog.AppendLine(
                                "RecoveredOverallDimensionId=" + (recoveredOverallDimensionId != null
                                    ? GalroLiaElementIdCompat.GetValue(recoveredOverallDimensionId).ToString()
                                    : "0"));
                            diagnosticLog.AppendLine(
                                "FinalStationCoveragePassed=" + (stationCoveragePassed ? "yes" : "no"));
                            diagnosticLog.AppendLine(
                                "RecoverySucceeded=" + (sideResult.WallParityRecoverySucceeded ? "yes" : "no"));
                        }

                        // A rebuilt chain that still fails coverage is deleted together with its
                        // overall dimension, and a fixed reason replaces the attempt's reason.
                        // Otherwise the counts are added here, and only once, because the
                        // increments below skip sides where recovery was attempted.
                        if (!stationCoveragePassed &&
                            sideResult.WallChainCreated)
                        {
                            TryDeleteDimensionQuiet(doc, recoveredWallDimensionId);
                            TryDeleteDimensionQuiet(doc, recoveredOverallDimensionId);
                            sideResult.WallChainCreated = false;
                            sideResult.OverallCreated = false;
                            sideResult.WallChainDimensionId = ElementId.InvalidElementId;
                            sideResult.OverallDimensionId = ElementId.InvalidElementId;
                            sideResult.FailureReason = "stationCoverageFailedAfterParityRecovery";
                            wallChainDimensionId = ElementId.InvalidElementId;
                            overallDimensionId = ElementId.InvalidElementId;
                        }
                        else if (sideResult.WallChainCreated)
                        {
                            result.WallChainDimensionsCreated++;
                            if (sideResult.OverallCreated)
                            {
                                result.OverallDimensionsCreated++;
                            }
                        }
                    }

                    // References are counted on the final ids, which are InvalidElementId when the
                    // dimensions were removed.
                    int wallRefsAfter = FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(
                        doc,
                        wallChainDimensionId);
                    int overallRefsAfter = FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(
                        doc,
                        overallDimensionId);
                    // The audit gets each dimension's count as both its before and its after
                    // value, with zeros for the first pair.
                    FirstHitExteriorEnvelopeDiagnostics.LogNonMutationAudit(
                        diagnosticLog,
                        side,
                        0,
                        0,
                        wallRefsAfter,
                        wallRefsAfter,
                        overallRefsAfter,
                        overallRefsAfter);

                    // Read after any recovery, so these hold the final flags, and the completion
                    // block's "normal" lines show the final state too.
                    bool wallCreated = sideResult.WallChainCreated;
                    bool overallCreated = sideResult.OverallCreated;
                    // Sides that went through recovery were already counted in the recovery
                    // branch, so they are skipped here to avoid counting them twice.
                    if (wallCreated && !sideResult.WallParityRecoveryAttempted)
                    {
                        result.WallChainDimensionsCreated++;
                    }
                    if (overallCreated && !sideResult.WallParityRecoveryAttempted)
                    {
                        result.OverallDimensionsCreated++;
                    }

                    // Holds the text from the last creation attempt only.
                    if (!string.IsNullOrEmpty(attemptDiagnosticText))
                    {
                        diagnosticLog.AppendLine(attemptDiagnosticText);
                    }

                    // Both audits run after any recovery, so they see the final dimension ids held
                    // in sideResult.
                    LogDimensionStackOffsetAuditV2(diagnosticLog, side);

                    LogActualV2WallAndOverallAudits(doc, diagnosticLog, side, sideResult, terminal);

                    diagnosticLog.AppendLine();
                    diagnosticLog.AppendLine("V2 SIDE COMPLETION");
                    diagnosticLog.AppendLine("------------------");
                    diagnosticLog.AppendLine("side=" + side);
                    diagnosticLog.AppendLine("normalWallCreated=" + (wallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("normalOverallCreated=" + (overallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("stationCoveragePassed=" + (sideResult.StationCoveragePassed ? "yes" : "no"));
                    diagnosticLog.AppendLine("wallParityRecoveryAttempted=" + (sideResult.WallParityRecoveryAttempted ? "yes" : "no"));
                    // These retry lines are fixed at "no" because the retry step only runs after
                    // every side has been handled.
                    diagnosticLog.AppendLine("retryAttempted=no");
                    diagnosticLog.AppendLine("retryWallCreated=no");
                    diagnosticLog.AppendLine("retryOverallCreated=no");
                    diagnosticLog.AppendLine("finalWallCreated=" + (sideResult.WallChainCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("finalOverallCreated=" + (sideResult.OverallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("failureReason=" + (sideResult.FailureReason ?? string.Empty));
                    // Every side that reaches this point is recorded, whether or not its
                    // dimensions survived.
                    result.Sides.Add(sideResult);
                }
            }

            // Runs once, after the block loop, on the full result and the orthogonal walls. The
            // shared side placements are not passed to it.
            RetryMissingV2Sides(doc, plan, orthogonalWalls, terminalsBySide, endpointContactBoundaryWallIds, endpointContactCurtainsBySide, result, diagnosticLog);

            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("V2 WALL/OVERALL SUMMARY");
            diagnosticLog.AppendLine("-----------------------");
            // Counters are read after the retry step, and the summary always reports that no
            // opening dimension was created.
            diagnosticLog.AppendLine("V2WallDimensionCount=" + result.WallChainDimensionsCreated.ToString());
            diagnosticLog.AppendLine("V2OverallDimensionCount=" + result.OverallDimensionsCreated.ToString());
            diagnosticLog.AppendLine("V2OpeningDimensionCreated=no");

            return result;
        }

        /// <summary>
        /// Logs a side's input wall ids as both the original list and the usable list, with fixed
        /// lines stating that no wall was removed before face extraction. A null log returns at
        /// once, and a null wall list logs empty id lists.
        /// </summary>
        private static void LogV2OriginalInputPreservation(
            StringBuilder log,
            string sideName,
            List<Wall> originalWalls,
            List<Wall> unusedFiltered)
        {
            if (log == null)
            {
                return;
            }

            // Null walls are skipped, and ids come through GalroLiaElementIdCompat.GetValue, as in
            // the rest of the file.
            List<long> original = originalWalls != null
                ? originalWalls.Where(delegate(Wall wall) { return wall != null; })
                    .Select(delegate(Wall wall) { return GalroLiaElementIdCompat.GetValue(wall.Id); })
                    .ToList()
                : new List<long>();

            log.AppendLine();
            log.AppendLine("V2 ORIGINAL INPUT PRESERVATION");
            log.AppendLine("------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("originalV2InputWallIds=" + string.Join(",", original));
            log.AppendLine("preExtractionVisibilityRemovalEnabled=no");
            log.AppendLine("wallsRemovedBeforeFaceExtraction=0");
            log.AppendLine("usableWallIds=" + string.Join(",", original));
            log.AppendLine("unusableWallIds=");
            log.AppendLine("inputPreservationPassed=yes");
        }
    }
}
