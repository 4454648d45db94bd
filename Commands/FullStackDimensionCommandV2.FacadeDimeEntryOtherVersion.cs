/*
 * Builds the automatic wall-chain and overall wall dimensions for the four cardinal sides of the
 * walls on a plan's level, and never builds opening dimensions. The entry point collects straight
 * walls on the level, narrows them to an active FacadeDime allow-list when one is set, keeps
 * orthogonal walls, and forces them into a single building block. For each side it selects
 * first-hit exterior walls and creates the wall and overall dimensions. If the wall chain fails a
 * station-coverage check, it deletes both dimensions and rebuilds once. Every step writes plain
 * key=value lines to one shared StringBuilder, and a per-run result object collects the dimension
 * ids and counts for each side.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Class-level constants, visible to every part of this partial class; none of them is read
        /// in the code below.
        /// </summary>
        private const double AD_MIN_INORDER_GAP_FT = 5.0;
        private const double AD_MIN_DUP_COVERAGE = 1.0;
        private const double AD_MIN_DUP_SIDE_DIST = 3.0;
        private const string AE_DIAG_PREFIX = "GALROLIA FullStack Dimension";
        private const string AF_FULLSTACK_V2_DIAG_PREFIX = "AI FullStack Dimension";
        private const bool AG_FASCIA_OVERALL_VISIBILITY = true;
        /// <summary>
        /// File names ending in .txt; the string values are the only information about these log
        /// targets in this code.
        /// </summary>
        private const string AH_ENVELOPE_REUSE_LOG = "OpeningEnvelopeV3.txt";
        private const string AI_PUNCH_EXCLUSION_REUSE_LOG = "OpeningPunchesV4.txt";
        private const double AJ_PARAPET_BROAD_MAX_SPAN_DEFAULT = 0.25;

        /// <summary>
        /// Creates only the V2 wall-chain and overall wall dimensions for one side.
        /// </summary>
        public static bool TryCreateFacadeDimeWallAndOverall(
            Document doc,
            ViewPlan plan,
            string sideName,
            List<Wall> referenceWalls,
            List<Wall> openingWalls,
            List<Wall> blockExteriorWalls,
            XYZ roughPt1,
            XYZ roughPt2,
            FullStackSidePlacementContext sidePlacement,
            out string failMsg,
            out ElementId wallChainDimensionId,
            out ElementId overallDimensionId,
            out string geomDebug)
        {
            // Every out parameter gets a defined default before any guard, so each early return
            // leaves the caller with invalid ids and nulls rather than unassigned values.
            failMsg = null;
            wallChainDimensionId = ElementId.InvalidElementId;
            overallDimensionId = ElementId.InvalidElementId;
            geomDebug = null;
            if (doc == null || plan == null) { failMsg = "missing document or plan"; return false; }
            if (referenceWalls == null || referenceWalls.Count < 1) { failMsg = "no scoped reference walls"; return false; }
            if (roughPt1 == null || roughPt2 == null) { failMsg = "missing rough points"; return false; }
            // Converts the side name to the ordinal expected by the shared side builder; a name it
            // does not recognise becomes 1, the same value as South.
            int side = GetSideOrdinal(sideName);
            // Missing opening walls become an empty list, and missing block walls fall back to the
            // reference walls. The flag is false and there is no terminal handoff. The label is
            // prefixed with "FacadeDime:" so its diagnostics can be told apart from the automatic
            // run, and the three line-count/zero-dimension outputs are discarded.
            SideWallOverallOutcome decision = AG_CreateSideWallAndOverallDimensions(
                doc,
                plan,
                side,
                "FacadeDime:" + sideName,
                referenceWalls,
                roughPt1,
                roughPt2,
                openingWalls ?? new List<Wall>(),
                blockExteriorWalls ?? referenceWalls,
                false,
                null,
                sidePlacement,
                out failMsg,
                out _,
                out _,
                out _,
                out wallChainDimensionId,
                out overallDimensionId,
                out geomDebug);
            // Success needs both a Created outcome and at least one real element id, so a Created
            // outcome with both ids invalid still returns false.
            return decision == SideWallOverallOutcome.Created &&
                   ((wallChainDimensionId != null && wallChainDimensionId != ElementId.InvalidElementId) ||
                    (overallDimensionId != null && overallDimensionId != ElementId.InvalidElementId));
        }

        /// <summary>
        /// Case-insensitive lookup, so "west" and "WEST" both give 4; null, an empty string or any
        /// other name falls through to 1.
        /// </summary>
        private static int GetSideOrdinal(string sideName)
        {
            if (string.Equals(sideName, "South", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(sideName, "East", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(sideName, "North", StringComparison.OrdinalIgnoreCase)) return 3;
            if (string.Equals(sideName, "West", StringComparison.OrdinalIgnoreCase)) return 4;
            return 1;
        }
        /// <summary>
        /// Shortest overload; passes null for the visibility masks and terminal handoffs and
        /// continues down the overload chain.
        /// </summary>
        public static FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult
            CreateAutomaticWallAndOverallOnlyV2(
                Document doc,
                ViewPlan plan,
                StringBuilder diagnosticLog)
        {
            return CreateAutomaticWallAndOverallOnlyV2(
                doc,
                plan,
                diagnosticLog,
                null,
                null);
        }

        /// <summary>
        /// Adds masks and terminals; the endpoint-contact boundary ids and curtain lists are passed
        /// on as null.
        /// </summary>
        public static FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult
            CreateAutomaticWallAndOverallOnlyV2(
                Document doc,
                ViewPlan plan,
                StringBuilder diagnosticLog,
                IDictionary<string, FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2> visibilityMasksBySide,
                IDictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2> terminalsBySide)
        {
            return CreateAutomaticWallAndOverallOnlyV2(
                doc,
                plan,
                diagnosticLog,
                visibilityMasksBySide,
                terminalsBySide,
                null,
                null);
        }

        /// <summary>
        /// Adds the endpoint-contact inputs; only the shared side placements are left null for the
        /// full overload.
        /// </summary>
        public static FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult
            CreateAutomaticWallAndOverallOnlyV2(
                Document doc,
                ViewPlan plan,
                StringBuilder diagnosticLog,
                IDictionary<string, FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2> visibilityMasksBySide,
                IDictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2> terminalsBySide,
                ICollection<long> endpointContactBoundaryWallIds,
                IDictionary<string, List<long>> endpointContactCurtainsBySide)
        {
            return CreateAutomaticWallAndOverallOnlyV2(
                doc,
                plan,
                diagnosticLog,
                visibilityMasksBySide,
                terminalsBySide,
                endpointContactBoundaryWallIds,
                endpointContactCurtainsBySide,
                null);
        }

        public static FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult
            CreateAutomaticWallAndOverallOnlyV2(
                Document doc,
                ViewPlan plan,
                StringBuilder diagnosticLog,
                IDictionary<string, FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2> visibilityMasksBySide,
                IDictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2> terminalsBySide,
                ICollection<long> endpointContactBoundaryWallIds,
                IDictionary<string, List<long>> endpointContactCurtainsBySide,
                IDictionary<string, FullStackSidePlacementContext> sidePlacements)
        {
            // Creates only wall dimensions and their per-side overall wall dimensions;
            // opening strings are never created here.
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult result =
                new FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult();
            // A null log is replaced with a local builder, so every later AppendLine can run
            // without null checks; the caller never sees that builder's text.
            if (diagnosticLog == null) diagnosticLog = new StringBuilder();
            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("V2 WALL/OVERALL ENGINE");
            diagnosticLog.AppendLine("----------------------");
            diagnosticLog.AppendLine("sourceFile=FullStackDimensionCommandV2.cs");
            diagnosticLog.AppendLine("V2WallInputSource=V2 automatic side discovery");
            diagnosticLog.AppendLine("V5ChainWallsUsedByV2=no");
            // The header records which optional inputs were supplied. A dictionary or collection
            // counts as used only when it is non-null and non-empty.
            diagnosticLog.AppendLine("V5VisibilityUsedByV2=" +
                (visibilityMasksBySide != null && visibilityMasksBySide.Count > 0 ? "mask-only" : "no"));
            diagnosticLog.AppendLine("V5CompleteFacadeExtentUsedByV2=no");
            diagnosticLog.AppendLine("sharedSidePlacementUsedByV2=" +
                (sidePlacements != null && sidePlacements.Count > 0 ? "yes" : "no"));
            diagnosticLog.AppendLine("preExtractionVisibilityRemovalEnabled=no");
            diagnosticLog.AppendLine("v5HiddenWallFilterEnabled=no");
            diagnosticLog.AppendLine("foregroundStationPolishEnabled=yes");
            diagnosticLog.AppendLine("curtainEndpointBoundaryCompletion=" +
                (endpointContactBoundaryWallIds != null && endpointContactBoundaryWallIds.Count > 0 ? "yes" : "no"));
            // Failures found before any dimensioning return the result with only FailureReason
            // set; Sides stays empty and both counts stay at zero.
            if (doc == null || plan == null)
            {
                result.FailureReason = "missing document or plan";
                diagnosticLog.AppendLine("failureReason=" + result.FailureReason);
                return result;
            }
            // The plan's generating level scopes the wall search, so a plan without a level cannot
            // be dimensioned.
            Level level = plan.GenLevel;
            if (level == null)
            {
                result.FailureReason = "The active plan has no associated level.";
                diagnosticLog.AppendLine("failureReason=" + result.FailureReason);
                return result;
            }
            // Runs once per call, before any wall is collected or any side is processed.
            AE_EnsureEnvelopeLogCleared();
            List<Wall> linearWalls = AG_GetLinearWallsOnLevel(doc, plan, level.Id);
            // The allow-list filter applies only when the FacadeDime context is active and its id
            // set is non-empty; a null or empty set leaves every level wall in play. Walls are
            // compared by their numeric id value.
            if (FacadeDimeRuntimeContext.IsActive &&
                FacadeDimeRuntimeContext.AllowedWallIds != null &&
                FacadeDimeRuntimeContext.AllowedWallIds.Count > 0)
            {
                List<Wall> scoped = new List<Wall>();
                for (int wi = 0; wi < linearWalls.Count; wi++)
                {
                    Wall wall = linearWalls[wi];
                    if (wall != null &&
                        FacadeDimeRuntimeContext.AllowsWall(
                            GalroLiaElementIdCompat.GetValue(wall.Id)))
                        scoped.Add(wall);
                }
                linearWalls = scoped;
                diagnosticLog.AppendLine("FacadeDimeWallFilterApplied=yes count=" +
                    linearWalls.Count);
            }
            // This check runs after the allow-list filter, so an allow-list that matches none of
            // the level's walls also ends here.
            if (linearWalls.Count == 0)
            {
                result.FailureReason = "No straight exterior walls on this level.";
                diagnosticLog.AppendLine("failureReason=" + result.FailureReason);
                return result;
            }
            int filteredCount;
            List<Wall> orthoWalls = AG_FilterStrictOrthogonal(linearWalls, out filteredCount);
            if (orthoWalls.Count == 0)
            {
                result.FailureReason = "No orthogonal sides found.";
                diagnosticLog.AppendLine("failureReason=" + result.FailureReason);
                return result;
            }
            List<List<Wall>> buildingBlocks;
            bool blockGeomSkipped;
            // If cluster grouping fails, all orthogonal walls are treated as one block, and the
            // block geometry is marked as skipped.
            if (!AG_TryGroupSidesByBuildingClusters(orthoWalls, out buildingBlocks, out blockGeomSkipped))
            {
                buildingBlocks = new List<List<Wall>> { orthoWalls };
                blockGeomSkipped = true;
            }
            int buildingBlocksBeforeCollapse = buildingBlocks != null ? buildingBlocks.Count : 0;
            // Any block count other than exactly one, zero included, is collapsed into one block
            // of all orthogonal walls. After this, buildingBlocks always has exactly one entry, so
            // each cardinal side is processed at most once.
            if (buildingBlocks == null || buildingBlocks.Count != 1)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("V2 SINGLE NESW PASS ENFORCEMENT");
                diagnosticLog.AppendLine("--------------------------------");
                diagnosticLog.AppendLine("buildingBlocksBefore=" + buildingBlocksBeforeCollapse);
                diagnosticLog.AppendLine("action=collapseToSingleOrthogonalEnvelope");
                diagnosticLog.AppendLine("reason=prevent duplicate V2 SIDE COMPLETION per cardinal side");
                buildingBlocks = new List<List<Wall>> { orthoWalls };
            }
            for (int bi = 0; bi < buildingBlocks.Count; bi++)
            {
                List<Wall> blockWalls = buildingBlocks[bi];
                if (blockWalls == null || blockWalls.Count == 0) continue;
                double minX, maxX, minY, maxY;
                string spanFail;
                // The block's bounding box gives the extents that side preparation uses to place
                // rough dimension points.
                if (!AG_ComputeBlockBBox(blockWalls, out minX, out maxX, out minY, out maxY, out spanFail))
                {
                    diagnosticLog.AppendLine("Block " + (bi + 1) + ": skipped — " + spanFail);
                    continue;
                }
                // A block narrower than 3.0 in either plan direction is skipped. For example, a 40
                // by 2.5 block fails the Y check, and no side of it is dimensioned.
                if ((maxX - minX) < 3.0 || (maxY - minY) < 3.0)
                {
                    diagnosticLog.AppendLine("Block " + (bi + 1) + ": skipped — bounding span too small");
                    continue;
                }
                // Visits the four orientations 0 to 3. The builder receives ori + 1, the same 1 to
                // 4 range that GetSideOrdinal produces.
                for (int ori = 0; ori < 4; ori++)
                {
                    string sideBase = AA_GetOrientLabel(ori);
                    // With the single block enforced above, sideName equals sideBase; the block
                    // suffix appears only when more than one block is present.
                    string sideName = buildingBlocks.Count > 1 ? sideBase + " (block " + (bi + 1) + ")" : sideBase;
                    // Retry suppressed: at most one WALL/OVERALL pass per side per run.
                    if (result.Sides.FirstOrDefault(s => s.SideName == sideBase) != null)
                    {
                        diagnosticLog.AppendLine("side=" + sideBase + " skipped=alreadyCompleteWallAndOverall");
                        continue;
                    }

                    FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult sideResult =
                        new FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult { SideName = sideBase, BlockIndex = bi + 1 };
                    List<Wall> preExtracted;
                    XYZ roughPt1;
                    XYZ roughPt2;
                    List<Wall> broadForRefs;
                    string activationDiag;
                    string activationFailReason;
                    // Side preparation supplies the side's pre-extracted walls, the two rough
                    // placement points, the broad wall set used for references, and a diagnostic
                    // string. If it fails, the side is recorded with the reason and the next
                    // orientation starts.
                    if (!AG_TryPrepareOrientForSideWallAndOverall(
                            blockWalls,
                            ori,
                            minX,
                            maxX,
                            minY,
                            maxY,
                            out preExtracted,
                            out roughPt1,
                            out roughPt2,
                            out broadForRefs,
                            out activationDiag,
                            out activationFailReason))
                    {
                        sideResult.FailureReason = activationFailReason ?? "side inputs unavailable";
                        diagnosticLog.AppendLine("side=" + sideBase + " skipped=" + sideResult.FailureReason);
                        result.Sides.Add(sideResult);
                        continue;
                    }

                    // TryGetValue leaves the value null when the key is missing, so a side absent
                    // from the dictionaries simply runs without a terminal handoff or shared
                    // placement.
                    FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 side5Terminal = null;
                    if (terminalsBySide != null)
                    {
                        terminalsBySide.TryGetValue(sideBase, out side5Terminal);
                    }

                    FullStackSidePlacementContext sidePlacement = null;
                    if (sidePlacements != null)
                    {
                        sidePlacements.TryGetValue(sideBase, out sidePlacement);
                    }

                    // Works on a copy of the prepared list so the prepared list itself is not
                    // changed. Null entries are dropped when the id list is built.
                    List<Wall> preExtractedWalls = preExtracted != null
                        ? preExtracted.ToList()
                        : new List<Wall>();
                    List<long> sideInputWallIdList = preExtractedWalls
                        .Where(wall => wall != null)
                        .Select(wall => GalroLiaElementIdCompat.GetValue(wall.Id))
                        .ToList();
                    AG_LogSideInputPreservation(diagnosticLog, sideBase, preExtractedWalls, null);
                    XYZ preWallDir = AA_GetOrientDirection(ori);
                    // Picks the basis axis that is closer to perpendicular to the side direction.
                    // For direction (1,0,0), |1| < |0| is false, so up is BasisY; for (0,1,0), up
                    // is BasisX; a 45-degree tie gives BasisY.
                    XYZ preUpDir = Math.Abs(preWallDir.X) < Math.Abs(preWallDir.Y) ? XYZ.BasisX : XYZ.BasisY;
                    // Min and Max make the station range independent of the terminal's start/end
                    // order; for example, start 40 and end 10 give min 10 and max 40. With no
                    // valid terminal, both bounds are 0.0.
                    double preSideMinStation = side5Terminal != null && side5Terminal.IsValid
                        ? Math.Min(side5Terminal.StartStation, side5Terminal.EndStation)
                        : 0.0;
                    double preSideMaxStation = side5Terminal != null && side5Terminal.IsValid
                        ? Math.Max(side5Terminal.StartStation, side5Terminal.EndStation)
                        : 0.0;

                    // The first-hit envelope selection chooses this side's candidate walls, using
                    // the view, the side axes, the station range and the ids of the prepared
                    // walls. It writes its own diagnostics into the same log.
                    var candidateResult = FirstHitExteriorEnvelopeDiagnostics.SelectWallsForSide(
                        doc,
                        plan,
                        sideBase,
                        ori,
                        preUpDir,
                        preWallDir,
                        preSideMinStation,
                        preSideMaxStation,
                        sideInputWallIdList,
                        diagnosticLog);

                    List<Wall> extracted = FirstHitExteriorEnvelopeDiagnostics.ResolveAcceptedWalls(
                        doc,
                        candidateResult);

                    // Crop classification is logged from the full accepted list, before the
                    // per-side evidence filter below narrows it.
                    AG_LogEarlyCropClassification(
                        doc,
                        plan,
                        sideBase,
                        ori,
                        extracted,
                        blockWalls,
                        orthoWalls,
                        endpointContactBoundaryWallIds,
                        endpointContactCurtainsBySide,
                        side5Terminal,
                        diagnosticLog,
                        candidateResult);
                    // The evidence filter needs the candidate result; when that result is null,
                    // the accepted walls are used unfiltered.
                    if (candidateResult != null)
                        extracted = extracted.Where(wall => AG_ShouldKeepDimensionEvidenceWallForSide(wall, candidateResult)).ToList();

                    AG_LogFirstHitByTriageV2(
                        diagnosticLog,
                        sideBase,
                        sideInputWallIdList,
                        candidateResult,
                        extracted,
                        true);
                    AG_LogSideSelectionProbe(
                        diagnosticLog,
                        sideBase,
                        sideInputWallIdList,
                        candidateResult);
                    // The failure reason carries the selector's own reason when one exists;
                    // otherwise it is "noAcceptedWalls". It covers both an empty selection and a
                    // selection that the evidence filter emptied.
                    if (extracted.Count < 1)
                    {
                        sideResult.FailureReason = "firstHitActivationFailed:" + (candidateResult != null ? candidateResult.FailureReason : "noAcceptedWalls");
                        diagnosticLog.AppendLine("side=" + sideBase + " skipped=" + sideResult.FailureReason);
                        result.Sides.Add(sideResult);
                        continue;
                    }

                    // Only walls that survived selection and filtering are recorded as the side's
                    // inputs, not the prepared list.
                    foreach (Wall wall in extracted)
                    {
                        if (wall != null) sideResult.InputWallIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id));
                    }
                    if (!string.IsNullOrEmpty(activationDiag))
                    {
                        diagnosticLog.AppendLine(activationDiag);
                    }

                    string sideFail;
                    int wallLines;
                    int overallLines;
                    bool sideZeroDim;
                    ElementId wallDimId;
                    ElementId overallDimId;
                    string sideDimDiag;
                    // Wall dimension run 1.
                    AG_CreateSideWallAndOverallDimensions(
                        doc,
                        plan,
                        ori + 1,
                        sideName,
                        extracted,
                        roughPt1,
                        roughPt2,
                        broadForRefs,
                        blockWalls,
                        false,
                        side5Terminal,
                        sidePlacement,
                        out sideFail,
                        out wallLines,
                        out overallLines,
                        out sideZeroDim,
                        out wallDimId,
                        out overallDimId,
                        out sideDimDiag);
                    // The created flags come from the ids alone, because the builder's outcome
                    // value is discarded here.
                    sideResult.WallChainDimensionId = wallDimId;
                    sideResult.OverallDimensionId = overallDimId;
                    sideResult.WallChainCreated = wallDimId != null && wallDimId != ElementId.InvalidElementId;
                    sideResult.OverallCreated = overallDimId != null && overallDimId != ElementId.InvalidElementId;
                    sideResult.FailureReason = sideFail;
                    AG_LogAcceptedStationCandidates(
                        diagnosticLog,
                        sideBase,
                        candidateResult,
                        extracted);
                    bool stationCoveragePassed;
                    // The check compares the created wall chain with the accepted station
                    // candidates and the terminal handoff. Its pass/fail result decides whether
                    // the recovery below runs.
                    AG_CheckStationCoverage(
                        doc,
                        diagnosticLog,
                        sideBase,
                        wallDimId,
                        candidateResult,
                        side5Terminal,
                        out stationCoveragePassed);
                    sideResult.StationCoveragePassed = stationCoveragePassed;

                    // ---- Station-parity recovery, one attempt only ----
                    // When the wall chain fails station coverage, both dimensions are deleted
                    // and the side is dimensioned once more; a failing retry is removed again.
                    if (sideResult.WallChainCreated && !stationCoveragePassed)
                    {
                        sideResult.WallParityRecoveryAttempted = true;
                        // The first-run ids are kept before the out parameters are overwritten, so
                        // the recovery log can still report the original wall dimension id.
                        ElementId normalWallDimId = wallDimId;
                        ElementId normalOverallDimId = overallDimId;
                        // Both dimensions are deleted even though only the wall chain failed, so
                        // the rebuild does not leave a stale overall dimension beside the new
                        // pair.
                        AG_DeleteDimension(doc, normalWallDimId);
                        AG_DeleteDimension(doc, normalOverallDimId);
                        sideResult.WallChainCreated = false;
                        sideResult.OverallCreated = false;
                        sideResult.WallChainDimensionId = ElementId.InvalidElementId;
                        sideResult.OverallDimensionId = ElementId.InvalidElementId;
                        try
                        {
                            // Regenerates after the deletions so the rebuild sees updated
                            // geometry. Any exception from regeneration is swallowed, and the
                            // rebuild goes ahead anyway.
                            doc.Regenerate();
                        }
                        catch
                        {
                        }
                        // The second run uses exactly the same inputs as the first run; only the
                        // document state differs, because the earlier dimensions were deleted.
                        AG_CreateSideWallAndOverallDimensions(
                            doc,
                            plan,
                            ori + 1,
                            sideName,
                            extracted,
                            roughPt1,
                            roughPt2,
                            broadForRefs,
                            blockWalls,
                            false,
                            side5Terminal,
                            sidePlacement,
                            out sideFail,
                            out wallLines,
                            out overallLines,
                            out sideZeroDim,
                            out wallDimId,
                            out overallDimId,
                            out sideDimDiag);
                        sideResult.WallChainDimensionId = wallDimId;
                        sideResult.OverallDimensionId = overallDimId;
                        sideResult.WallChainCreated = wallDimId != null && wallDimId != ElementId.InvalidElementId;
                        sideResult.OverallCreated = overallDimId != null && overallDimId != ElementId.InvalidElementId;
                        sideResult.FailureReason = sideFail;
                        AG_CheckStationCoverage(
                            doc,
                            diagnosticLog,
                            sideBase,
                            wallDimId,
                            candidateResult,
                            side5Terminal,
                            out stationCoveragePassed);
                        sideResult.StationCoveragePassed = stationCoveragePassed;
                        // Recovery counts as succeeded only if the rebuilt wall chain exists and
                        // passes coverage. A missing overall dimension does not affect this flag.
                        sideResult.WallParityRecoverySucceeded = sideResult.WallChainCreated && stationCoveragePassed;

                        diagnosticLog.AppendLine();
                        diagnosticLog.AppendLine("ONE CLICK WALL PARITY RECOVERY");
                        diagnosticLog.AppendLine("------------------------------");
                        diagnosticLog.AppendLine("TargetPlan=" + (plan.Name ?? string.Empty));
                        diagnosticLog.AppendLine("TargetPlanId=" + GalroLiaElementIdCompat.GetValue(plan.Id));
                        diagnosticLog.AppendLine("Side=" + sideBase);
                        diagnosticLog.AppendLine("NormalWallDimensionId=" +
                            (normalWallDimId != null ? GalroLiaElementIdCompat.GetValue(normalWallDimId).ToString() : "0"));
                        diagnosticLog.AppendLine("StationCoveragePassed=no");
                        diagnosticLog.AppendLine("RecoveryRequired=yes");
                        diagnosticLog.AppendLine("RecoveryMethod=ManualExteriorDimsTargetPlanPath");
                        diagnosticLog.AppendLine("RecoveredWallDimensionId=" +
                            (wallDimId != null ? GalroLiaElementIdCompat.GetValue(wallDimId).ToString() : "0"));
                        diagnosticLog.AppendLine("RecoveredOverallDimensionId=" +
                            (overallDimId != null ? GalroLiaElementIdCompat.GetValue(overallDimId).ToString() : "0"));
                        diagnosticLog.AppendLine("FinalStationCoveragePassed=" + (stationCoveragePassed ? "yes" : "no"));
                        diagnosticLog.AppendLine("RecoverySucceeded=" + (sideResult.WallParityRecoverySucceeded ? "yes" : "no"));

                        // A rebuilt chain that still fails coverage is deleted together with its
                        // overall dimension, and the local ids are reset. The audit and counts
                        // below then see no dimensions for this side.
                        if (!stationCoveragePassed && sideResult.WallChainCreated)
                        {
                            AG_DeleteDimension(doc, wallDimId);
                            AG_DeleteDimension(doc, overallDimId);
                            sideResult.WallChainCreated = false;
                            sideResult.OverallCreated = false;
                            sideResult.WallChainDimensionId = ElementId.InvalidElementId;
                            sideResult.OverallDimensionId = ElementId.InvalidElementId;
                            sideResult.FailureReason = "stationCoverageFailedAfterParityRecovery";
                            wallDimId = ElementId.InvalidElementId;
                            overallDimId = ElementId.InvalidElementId;
                        }
                        else if (sideResult.WallChainCreated)
                        {
                            // Counts for sides that went through recovery are added only here; the
                            // general counting below skips them so they are not counted twice.
                            result.WallChainDimensionsCreated++;
                            if (sideResult.OverallCreated) result.OverallDimensionsCreated++;
                        }
                    }

                    // Reference counts are read from the final ids, so after a deleted retry they
                    // reflect the invalid ids.
                    int wallPlanes = FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(doc, wallDimId);
                    int overallPlanes = FirstHitExteriorEnvelopeDiagnostics.CountDimensionReferences(doc, overallDimId);
                    // The audit is given zero for both removal figures and the same plane count as
                    // before and after for each dimension. This records that these dimensions were
                    // not changed after creation.
                    FirstHitExteriorEnvelopeDiagnostics.LogNonMutationAudit(
                        diagnosticLog,
                        sideBase,
                        0,
                        0,
                        wallPlanes,
                        wallPlanes,
                        overallPlanes,
                        overallPlanes);
                    bool wallCreated = sideResult.WallChainCreated;
                    bool overallCreated = sideResult.OverallCreated;
                    // Counting for sides that went straight through without recovery. For example,
                    // a side passing coverage on the first run with both dimensions adds one to
                    // each count here.
                    if (wallCreated && !sideResult.WallParityRecoveryAttempted) result.WallChainDimensionsCreated++;
                    if (overallCreated && !sideResult.WallParityRecoveryAttempted) result.OverallDimensionsCreated++;
                    if (!string.IsNullOrEmpty(sideDimDiag)) diagnosticLog.AppendLine(sideDimDiag);
                    AG_LogSide2OverallHandoffQuality(
                        diagnosticLog,
                        sideBase);
                    AG_LogSide2OverallRecoveryEligibility(
                        doc,
                        diagnosticLog,
                        sideBase,
                        sideResult,
                        side5Terminal);
                    diagnosticLog.AppendLine();
                    diagnosticLog.AppendLine("V2 SIDE COMPLETION");
                    diagnosticLog.AppendLine("------------------");
                    diagnosticLog.AppendLine("side=" + sideBase);
                    diagnosticLog.AppendLine("normalWallCreated=" + (wallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("normalOverallCreated=" + (overallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("stationCoveragePassed=" + (sideResult.StationCoveragePassed ? "yes" : "no"));
                    diagnosticLog.AppendLine("wallParityRecoveryAttempted=" + (sideResult.WallParityRecoveryAttempted ? "yes" : "no"));
                    // The general retry fields are written as fixed "no" values; the parity
                    // recovery above is reported through wallParityRecoveryAttempted and its own
                    // section instead.
                    diagnosticLog.AppendLine("retryAttempted=no");
                    diagnosticLog.AppendLine("retryWallCreated=no");
                    diagnosticLog.AppendLine("retryOverallCreated=no");
                    diagnosticLog.AppendLine("finalWallCreated=" + (sideResult.WallChainCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("finalOverallCreated=" + (sideResult.OverallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("failureReason=" + (sideResult.FailureReason ?? string.Empty));
                    // The side is added only after all logging, so the duplicate-side check above
                    // sees it on later iterations.
                    result.Sides.Add(sideResult);
                }
            }
            // Facade trim diagnostics run once after all sides, using the complete result and the
            // original orthogonal wall set rather than any single block.
            AG_LogFacadeTrimDebug(
                doc,
                plan,
                orthoWalls,
                terminalsBySide,
                endpointContactBoundaryWallIds,
                endpointContactCurtainsBySide,
                result,
                diagnosticLog);
            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("V2 WALL/OVERALL SUMMARY");
            diagnosticLog.AppendLine("-----------------------");
            diagnosticLog.AppendLine("V2WallDimensionCount=" + result.WallChainDimensionsCreated);
            diagnosticLog.AppendLine("V2OverallDimensionCount=" + result.OverallDimensionsCreated);
            // This engine only reports this value; opening dimensions are always reported as not
            // created.
            diagnosticLog.AppendLine("V2OpeningDimensionCreated=no");
            return result;
        }

        /// <summary>
        /// Writes an input-preservation section for one side. The original ids are also listed as
        /// the usable ids, the unusable list is empty, and zero walls are reported removed,
        /// matching the disabled pre-extraction visibility removal noted in the run header.
        /// </summary>
        private static void AG_LogSideInputPreservation(
            StringBuilder diagnosticLog,
            string sideName,
            List<Wall> originalInputWalls,
            List<Wall> resultWalls)
        {
            if (diagnosticLog == null) return;
            // A null input list logs empty id lists instead of failing; null walls inside the list
            // are dropped before their ids are read.
            List<long> original = originalInputWalls != null
                ? originalInputWalls
                    .Where(wall => wall != null)
                    .Select(wall => GalroLiaElementIdCompat.GetValue(wall.Id))
                    .ToList()
                : new List<long>();
            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("V2 ORIGINAL INPUT PRESERVATION");
            diagnosticLog.AppendLine("------------------------------");
            diagnosticLog.AppendLine("side=" + (sideName ?? string.Empty));
            diagnosticLog.AppendLine("originalV2InputWallIds=" + string.Join(",", original));
            diagnosticLog.AppendLine("preExtractionVisibilityRemovalEnabled=no");
            diagnosticLog.AppendLine("wallsRemovedBeforeFaceExtraction=0");
            diagnosticLog.AppendLine("usableWallIds=" + string.Join(",", original));
            diagnosticLog.AppendLine("unusableWallIds=");
            diagnosticLog.AppendLine("inputPreservationPassed=yes");
        }
    }
}
