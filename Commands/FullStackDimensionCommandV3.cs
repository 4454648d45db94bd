/*
 * Places stacked linear dimension strings along the exterior sides of a floor plan, either from
 * user picks or automatically for the four cardinal sides of each cluster of connected walls. Both
 * paths end in CreateGuidedSideDimensions, which uses one transaction per side to add a
 * wall-to-wall string, an overall string between the outermost faces and, when doors or windows
 * are found, an openings string. The automatic path filters straight exterior walls and groups
 * them into blocks with a union-find. For each side it derives reference walls, facade walls and
 * placement points, then repeats this for set-back facade runs. Short detail lines stand in where
 * face references are missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Manual transaction mode. Every model change happens inside the Transaction that
    /// CreateGuidedSideDimensions opens per side, so one side's dimension type, marker lines and
    /// dimensions commit or roll back together.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FullStackDimensionCommandV3 : IExternalCommand
    {
        /// <summary>
        /// Lower bound of the per-block placement offset. ExecuteAutomaticMode uses the larger of
        /// this and 4% of the block's longer bounding span.
        /// </summary>
        const double MIN_PLACEMENT_OFFSET_FT = 1.0;
        /// <summary>
        /// Blocks whose bounding box is narrower than this on either axis are skipped in automatic
        /// mode. They are also the blocks MergeSmallBlocks tries to fold into a neighbour.
        /// </summary>
        const double MIN_BLOCK_SPAN_FT = 1.5;
        /// <summary>
        /// Feet to millimetres. It is used only for the millimetre figures written into summaries
        /// and diagnostic notes.
        /// </summary>
        const double FT_TO_MM = 304.8;
        /// <summary>
        /// Minimum plan length for a wall's endpoints to count as a usable segment, in
        /// TryGetWallEndpoints2D and IsOrthogonalHorizontalOrVertical.
        /// </summary>
        const double ZeroEps = 1e-6;
        /// <summary>
        /// Length below which a plan vector is treated as zero instead of being normalized.
        /// </summary>
        const double TinyNumber = 1e-9;
        /// <summary>
        /// Automatic mode keeps only walls within this many degrees of the X or Y axis. The test
        /// compares the normalized direction components against cos(5°) ≈ 0.9962.
        /// </summary>
        const double MAX_ORTHOGONAL_ANGLE_DEG = 5.0;
        /// <summary>
        /// The dimension type is looked up under either of these names. A new one is created under
        /// the first name by duplicating a linear type.
        /// </summary>
        const string FullStackDimensionTypeName = "GALROLIA FullStack Dimension";
        const string LegacyFullStackDimensionTypeName = "AI FullStack Dimension";

        /// <summary>
        /// Minimum spread along the side, in feet, for an opening group to be kept through
        /// GroupHasSpreadAlong.
        /// </summary>
        static readonly double MIN_GROUP_SPREAD_FT_SEGMENT_KEEP = 1.9685039370078738;
        /// <summary>
        /// Distances outside the side for the first and second placement points in GetSideDimPoints
        /// and GetRunDimPoints. Only the first point fixes where the strings run; the second only
        /// has to differ from it along the side.
        /// </summary>
        static readonly double AUTO_DIM_NEAR_OFFSET_FT = 2.4606299212598426;
        static readonly double AUTO_DIM_FAR_OFFSET_FT = 4.429133858267717;
        /// <summary>
        /// Shift of the second placement point along the side. It makes the two points differ in
        /// the measuring direction by more than the 0.1 ft that CreateGuidedSideDimensions
        /// requires.
        /// </summary>
        static readonly double AUTO_DIM_TAIL_FT = 3.2808398950131235;
        /// <summary>
        /// Outward offsets from the base line through the first point: openings string, then
        /// wall-to-wall string, then overall string. They increase in that order, so the three
        /// strings stack outward.
        /// </summary>
        static readonly double SIDE_TO_OPENINGS_OFFSET = 1.1482939632545932;
        static readonly double ADJ_LINE_OFFSET = 2.4606299212598426;
        static readonly double OVERALL_LINE_OFFSET = 3.9370078740157477;
        /// <summary>
        /// Length of each fallback marker detail line. A marker extends half of this on each side
        /// of its point.
        /// </summary>
        static readonly double SIDE_MARKER_OPENING = 0.11482939632545931;
        /// <summary>
        /// Two walls whose centrelines come this close count as connected when walls are grouped
        /// into blocks.
        /// </summary>
        static readonly double WALL_CONNECT_TOLERANCE_FT = 1.6404199475065617;
        /// <summary>
        /// Blocks whose boxes come this close set the collision flag in BuildOrthogonalBlocks.
        /// Twice this value, or 10 ft if larger, is the distance within which MergeSmallBlocks
        /// merges a small block.
        /// </summary>
        static readonly double CONNECTED_BLOCK_TOLERANCE_FT = 4.921259842519685;
        /// <summary>
        /// While false, guided-mode failures end the loop without a message and facade-run notes
        /// stay null.
        /// </summary>
        static readonly bool ShowDetailedDiagnostics = false;
        /// <summary>
        /// Facade coordinates within this distance count as one facade line. This applies to
        /// grouping, to line detection and to skipping runs already covered by the main strings.
        /// </summary>
        static readonly double FACADE_LINE_MATCH_TOL_FT = 0.9842519685039369;
        /// <summary>
        /// Set-back facade runs shorter than this along the side are reported and skipped.
        /// </summary>
        static readonly double MIN_RUN_LENGTH_FT = 3.9370078740157477;
        /// <summary>
        /// Gap along the side between neighbouring walls above which one facade line is split into
        /// separate runs.
        /// </summary>
        static readonly double RUN_SPLIT_GAP_FT = 4.921259842519685;
        /// <summary>
        /// Maximum inward depth of a return wall from its facade line. The strict value decides
        /// which reference walls count as joined to the facade; the loose value admits extra chain
        /// returns.
        /// </summary>
        static readonly double RETURN_DEPTH_STRICT_FT = 10.0;
        static readonly double RETURN_DEPTH_LOOSE_FT = 25.0;

        /// <summary>
        /// Requires a plan view, asks for the mode and dispatches to it. Esc during a pick surfaces
        /// as OperationCanceledException and becomes Cancelled. Any other exception is shown and
        /// returned in message with Failed. Sides committed earlier in the run stay in the model.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData);
            Document doc = uidoc.Document;
            View activeView = doc.ActiveView;

            try
            {
                // The cast yields null for any non-plan view, such as a section, 3D view or sheet,
                // and the command stops there.
                ViewPlan floorPlan = activeView as ViewPlan;
                if (floorPlan == null)
                {
                    TaskDialog.Show("FullStack Dim V3", "Run this command in a floor plan view.");
                    return Result.Failed;
                }

                FullStackMode mode;
                if (!PickMode(out mode))
                    return Result.Cancelled;

                if (mode == FullStackMode.Automatic)
                    return ExecuteAutomaticMode(doc, floorPlan);

                return ExecuteGuidedMode(uidoc, doc, floorPlan);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show("FullStack Dim V3", ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Result of the first dialog. Automatic handles all four sides of every block; Guided asks
        /// for one to four sides picked by hand.
        /// </summary>
        enum FullStackMode
        {
            Automatic,
            Guided
        }

        /// <summary>
        /// Returns false when the dialog is closed without choosing a command link, which Execute
        /// turns into Cancelled. mode is then left at Guided and not used.
        /// </summary>
        static bool PickMode(out FullStackMode mode)
        {
            mode = FullStackMode.Guided;

            TaskDialog modeDialog = new TaskDialog("FullStack Dim V3")
            {
                MainInstruction = "FullStack dimension mode"
            };
            modeDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Automatic — 4 exterior sides");
            modeDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Guided — 1 to 4 sides (manual picks)");

            switch (modeDialog.Show())
            {
                case TaskDialogResult.CommandLink1:
                    mode = FullStackMode.Automatic;
                    return true;
                case TaskDialogResult.CommandLink2:
                    mode = FullStackMode.Guided;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Pipeline: level walls, orthogonal filter, connected blocks, merged small blocks, then
        /// each block's four sides and their extra set-back runs. One StringBuilder collects every
        /// created or skipped side and is shown at the end. The method returns Succeeded even when
        /// nothing was created, because the summary explains each skip.
        /// </summary>
        static Result ExecuteAutomaticMode(Document doc, ViewPlan floorPlan)
        {
            Level genLevel = floorPlan.GenLevel;
            if (genLevel == null)
            {
                TaskDialog.Show("FullStack Dim V3", "The active plan has no associated level.");
                return Result.Failed;
            }

            // Only walls visible in this plan, on its own level, with an exterior wall type and a
            // straight location line reach the rest of the pipeline.
            List<Wall> levelWalls = GetWallsOnLevel(doc, floorPlan, genLevel.Id);
            if (levelWalls.Count == 0)
            {
                TaskDialog.Show("FullStack Dim V3", "No straight exterior walls on this level.");
                return Result.Succeeded;
            }

            int skippedNonOrthogonalWalls;
            // Walls more than MAX_ORTHOGONAL_ANGLE_DEG off both axes are counted and dropped. The
            // count is reported in the summary.
            List<Wall> orthogonalWalls = FilterOrthogonalExteriorWalls(levelWalls, out skippedNonOrthogonalWalls);
            if (orthogonalWalls.Count == 0)
            {
                TaskDialog.Show("FullStack Dim V3", "No orthogonal sides found. Use guided mode/manual dimensioning for angled walls.");
                return Result.Succeeded;
            }

            List<List<Wall>> blocks;
            bool multiBlock;
            // If grouping throws or yields no block, all walls are handled as one block and
            // flagged, so the summary suggests guided dimensioning.
            if (!BuildOrthogonalBlocks(orthogonalWalls, out blocks, out multiBlock))
            {
                blocks = new List<List<Wall>> { orthogonalWalls };
                multiBlock = true;
            }

            // Tiny clusters are folded into a nearby block before bounds are measured. Their walls
            // then take part in a larger block's side detection instead of being skipped on their
            // own.
            blocks = MergeSmallBlocks(blocks);

            StringBuilder summary = new StringBuilder();
            summary.AppendLine("FullStack Dim V3 — automatic");
            if (skippedNonOrthogonalWalls > 0)
                summary.AppendLine("Non-orthogonal walls skipped: " + skippedNonOrthogonalWalls);

            int totalRealRefs = 0;
            int totalMarkers = 0;
            bool openingsSkippedAny = false;
            int ok = 0;

            for (int b = 0; b < blocks.Count; b++)
            {
                List<Wall> block = blocks[b];
                if (block == null || block.Count == 0)
                    continue;

                double minX;
                double maxX;
                double minY;
                double maxY;
                string boundsError;
                // Bounds are the box around the wall centrelines, not around the wall faces.
                if (!TryComputeBlockBounds(block, out minX, out maxX, out minY, out maxY, out boundsError))
                {
                    summary.AppendLine("Block " + (b + 1) + ": skipped — " + boundsError);
                    continue;
                }

                // A block must reach MIN_BLOCK_SPAN_FT on both axes. A long but very thin cluster
                // is skipped.
                if (maxX - minX < MIN_BLOCK_SPAN_FT || maxY - minY < MIN_BLOCK_SPAN_FT)
                {
                    summary.AppendLine("Block " + (b + 1) + ": skipped — bounding span too small");
                    continue;
                }

                if (blocks.Count > 1)
                    summary.AppendLine("Block " + (b + 1) + ":");

                // Sides 0 to 3 are south, east, north and west. Labels gain a block number only
                // when more than one block exists.
                for (int side = 0; side < 4; side++)
                {
                    string sideLabel = SideName(side);
                    string fullLabel = blocks.Count > 1
                        ? sideLabel + " (block " + (b + 1) + ")"
                        : sideLabel;

                    // The placement offset grows with the block. A 50 ft by 30 ft block gives
                    // max(1.0, 50 × 0.04) = 2.0 ft; a 20 ft block gives 0.8, raised to the 1.0 ft
                    // floor.
                    double offset = Math.Max(MIN_PLACEMENT_OFFSET_FT, Math.Max(maxX - minX, maxY - minY) * 0.04);

                    List<Wall> sideRefsRaw;
                    XYZ dimStart;
                    XYZ dimEnd;
                    List<Wall> openingWallsRaw;
                    bool openingsFallback;
                    string autoSummary;
                    string autoError;
                    // Finds the perpendicular reference walls, the facade walls that hold openings
                    // and two points outside the side. A false return skips the side and writes
                    // the reason to the summary.
                    if (!TryBuildAutomaticSide(
                            block,
                            side,
                            minX,
                            maxX,
                            minY,
                            maxY,
                            offset,
                            out sideRefsRaw,
                            out dimStart,
                            out dimEnd,
                            out openingWallsRaw,
                            out openingsFallback,
                            out autoSummary,
                            out autoError))
                    {
                        summary.AppendLine(fullLabel + ": skipped — " + autoError);
                        continue;
                    }

                    if (!string.IsNullOrEmpty(autoSummary))
                        summary.AppendLine(autoSummary);

                    string error;
                    int realRefs;
                    int markers;
                    bool localSkipped;

                    // The side index is passed one-based because the builder subtracts one. Both
                    // placement flags are false, so the strings measure across the reference walls
                    // and the outward sense comes from the first point's position relative to
                    // them.
                    SideResult result = CreateGuidedSideDimensions(
                        doc,
                        floorPlan,
                        side + 1,
                        fullLabel,
                        sideRefsRaw,
                        dimStart,
                        dimEnd,
                        openingWallsRaw,
                        false,
                        false,
                        out error,
                        out realRefs,
                        out markers,
                        out localSkipped);

                    // Counters accumulate even when creation fails, because references may be
                    // counted before an exception rolls the side back.
                    totalRealRefs += realRefs;
                    totalMarkers += markers;
                    if (localSkipped)
                        openingsSkippedAny = true;

                    if (result == SideResult.Success)
                    {
                        ok++;
                        summary.AppendLine(fullLabel + ": created");
                        // Extra strings for runs off the main facade line are attempted only after
                        // the main set succeeds. They update the same counters and success count
                        // by reference.
                        CreateAutomaticFacadeRunSteps(
                            doc,
                            floorPlan,
                            block,
                            side,
                            minX,
                            maxX,
                            minY,
                            maxY,
                            offset,
                            openingWallsRaw,
                            fullLabel,
                            summary,
                            ref ok,
                            ref totalRealRefs,
                            ref totalMarkers,
                            ref openingsSkippedAny);
                    }
                    else
                    {
                        summary.AppendLine(fullLabel + ": skipped — " + (error ?? "could not create dimensions"));
                    }
                }
            }

            // When nothing was created, the summary with each skip reason is shown instead of the
            // completion dialog.
            if (ok == 0)
            {
                string failDetail = summary.ToString().Trim();
                if (string.IsNullOrEmpty(failDetail))
                    failDetail = "No exterior sides could be dimensioned on this plan.";
                TaskDialog.Show("FullStack Dim V3", failDetail);
                return Result.Succeeded;
            }

            summary.AppendLine();
            summary.AppendLine("FullStack dimensions completed: " + blocks.Count + " block(s), " + ok + " side(s).");
            summary.AppendLine("Opening refs — real: " + totalRealRefs + ", fallback markers: " + totalMarkers);
            // multiBlock is the collision flag from block grouping, or true from the grouping
            // fallback. It is not simply "more than one block".
            if (multiBlock)
                summary.AppendLine("Multiple blocks may need guided dimensioning.");

            ShowAutomaticCompleteDialog(floorPlan, summary.ToString(), openingsSkippedAny, skippedNonOrthogonalWalls);
            return Result.Succeeded;
        }

        /// <summary>
        /// Automatic: additional facade runs (set back or forward from the main facade line) each get their own step dimensions.
        /// </summary>
        static void CreateAutomaticFacadeRunSteps(
            Document doc,
            ViewPlan floorPlan,
            List<Wall> block,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double offset,
            List<Wall> openingWallsRaw,
            string fullLabel,
            StringBuilder summary,
            ref int ok,
            ref int totalRealRefs,
            ref int totalMarkers,
            ref bool openingsSkippedAny)
        {
            // Runs are the outermost facade lines on this side, ordered outermost first. They are
            // found with the placement offset as the tolerance, not the inset used in
            // TryBuildAutomaticSide.
            List<List<Wall>> runs = ClusterFacadeRuns(block, side, minX, maxX, minY, maxY, offset);
            if (runs == null || runs.Count == 0)
                return;

            // The main line is taken from the outermost opening wall. Runs within
            // FACADE_LINE_MATCH_TOL_FT of it are the main facade already dimensioned and are
            // skipped.
            double? mainLine = openingWallsRaw == null || openingWallsRaw.Count <= 0
                ? (double?)null
                : OuterFacadeCoordinate(openingWallsRaw, side);
            // Reported once in the header: the total walls across all runs, including any run on
            // the main line that is skipped below.
            int candidateWalls = runs.Sum(r => r.Count);
            int runIndex = 0;
            bool headerWritten = false;

            foreach (List<Wall> run in runs)
            {
                if (run == null || run.Count == 0)
                    continue;

                // A run's line is the average facade coordinate of its walls. For example,
                // centrelines at Y = 10.0 and 10.4 give 10.2.
                double runLine = run.Average(w => WallFacadeCoordinate(w, side));
                if (mainLine.HasValue && Math.Abs(runLine - mainLine.Value) <= FACADE_LINE_MATCH_TOL_FT)
                    continue;

                if (!headerWritten)
                {
                    summary.AppendLine(fullLabel + " extra: facade runs=" + runs.Count + ", candidate walls=" + candidateWalls);
                    headerWritten = true;
                }

                // Run numbers count only runs that survive the main-line check, so the first
                // set-back run is labelled step 1.
                runIndex++;
                double alongMin;
                double alongMax;
                GetAlongExtent(run, side, out alongMin, out alongMax);
                // Door and window count across the run's walls, reported in the run line of the
                // summary.
                int runOpenings = run.Sum(w => CountSupportedOpenings(w));
                string runInfo = "line=" + Math.Round(runLine * FT_TO_MM, 0)
                    + " mm, span=" + Math.Round(alongMin * FT_TO_MM, 0)
                    + " to " + Math.Round(alongMax * FT_TO_MM, 0)
                    + " mm, openings=" + runOpenings;
                string runLabel = "  run " + runIndex + ": " + runInfo;

                // The length test uses the run's endpoint extent along the side, so gaps between
                // its walls still count toward the length.
                if (alongMax - alongMin < MIN_RUN_LENGTH_FT)
                {
                    summary.AppendLine(runLabel + " — skipped (below min length)");
                    continue;
                }

                List<Wall> spanWalls;
                XYZ spanPointA;
                XYZ spanPointB;
                List<Wall> spanOpeningWalls;
                bool spanOpeningsFallback;
                string spanNote;
                string spanErr;
                // Returns the walls around the run and two points outside it. When fewer than two
                // return walls exist, the run's own walls act as references and
                // spanOpeningsFallback is true.
                if (!TryBuildFacadeRunSide(
                        block,
                        run,
                        side,
                        minX,
                        maxX,
                        minY,
                        maxY,
                        offset,
                        out spanWalls,
                        out spanPointA,
                        out spanPointB,
                        out spanOpeningWalls,
                        out spanOpeningsFallback,
                        out spanNote,
                        out spanErr))
                {
                    summary.AppendLine(runLabel + " — skipped (" + spanErr + ")");
                    continue;
                }

                string spanCreateError;
                int spanRealRefs;
                int spanMarkers;
                bool spanSkipped;

                // The facade-segment flag is passed as autoSidePlacement. With facade walls as
                // references, the builder then measures along the side using the walls' end faces
                // and offsets the strings along the cardinal outward direction.
                SideResult spanResult = CreateGuidedSideDimensions(
                    doc,
                    floorPlan,
                    side + 1,
                    fullLabel + " step " + runIndex,
                    spanWalls,
                    spanPointA,
                    spanPointB,
                    spanOpeningWalls,
                    spanOpeningsFallback,
                    false,
                    out spanCreateError,
                    out spanRealRefs,
                    out spanMarkers,
                    out spanSkipped);

                totalRealRefs += spanRealRefs;
                totalMarkers += spanMarkers;
                if (spanSkipped)
                    openingsSkippedAny = true;

                if (spanResult == SideResult.Success)
                {
                    ok++;
                    summary.AppendLine(runLabel + " — created");
                }
                else
                {
                    summary.AppendLine(runLabel + " — skipped (" + (spanCreateError ?? "could not create dimensions") + ")");
                }
            }
        }

        /// <summary>
        /// Runs one pick-and-dimension round per requested side and stops at the first cancel or
        /// failure; sides finished before that stay committed. The pick number doubles as the
        /// cardinal side (1 south, 2 east, 3 north, 4 west), which sets the expected outward
        /// direction and the fallback line. Returns Cancelled when no side succeeded.
        /// </summary>
        static Result ExecuteGuidedMode(UIDocument uidoc, Document doc, ViewPlan floorPlan)
        {
            int sideCount;
            if (!PickSideCount(out sideCount))
                return Result.Cancelled;

            int ok = 0;
            int totalRealRefs = 0;
            int totalMarkers = 0;
            bool openingsSkippedAny = false;

            for (int i = 1; i <= sideCount; i++)
            {
                string error;
                int realRefs;
                int markers;
                bool skipped;
                SideResult result = PickSideAndCreateDimensions(
                    uidoc,
                    doc,
                    floorPlan,
                    i,
                    out error,
                    out realRefs,
                    out markers,
                    out skipped);

                totalRealRefs += realRefs;
                totalMarkers += markers;
                if (skipped)
                    openingsSkippedAny = true;

                if (result == SideResult.Success)
                {
                    ok++;
                }
                else if (result == SideResult.UserCancelled)
                {
                    break;
                }
                else
                {
                    // Failure text is shown only when ShowDetailedDiagnostics is set. Either way
                    // the loop ends here.
                    if (!ShowDetailedDiagnostics || string.IsNullOrEmpty(error))
                        break;

                    TaskDialog.Show("FullStack Dim V3", error);
                    break;
                }
            }

            if (ok > 0)
            {
                StringBuilder summary = new StringBuilder();
                summary.AppendLine("FullStack V3 completed: " + ok + " side(s).");
                summary.AppendLine("Opening refs — real: " + totalRealRefs + ", fallback markers: " + totalMarkers);
                // Zero is passed for skipped non-orthogonal walls because guided mode applies no
                // orthogonal filter.
                ShowAutomaticCompleteDialog(floorPlan, summary.ToString(), openingsSkippedAny, 0);
                return Result.Succeeded;
            }

            return Result.Cancelled;
        }

        /// <summary>
        /// Maps the four command links to 1 through 4. Closing the dialog returns false and leaves
        /// sideCount at 0.
        /// </summary>
        static bool PickSideCount(out int sideCount)
        {
            sideCount = 0;

            TaskDialog td = new TaskDialog("FullStack Dim V3")
            {
                MainInstruction = "How many sides do you want to dimension?"
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "1 side");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "2 sides");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "3 sides");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "4 sides");

            TaskDialogResult tdr = td.Show();
            switch (tdr)
            {
                case TaskDialogResult.CommandLink1: sideCount = 1; return true;
                case TaskDialogResult.CommandLink2: sideCount = 2; return true;
                case TaskDialogResult.CommandLink3: sideCount = 3; return true;
                case TaskDialogResult.CommandLink4: sideCount = 4; return true;
                default: return false;
            }
        }

        /// <summary>
        /// UserCancelled ends the guided loop quietly. Failed carries text in the error out
        /// parameter.
        /// </summary>
        enum SideResult
        {
            Success,
            UserCancelled,
            Failed
        }

        /// <summary>
        /// Guided sequence: several walls crossing the side, a point outside where the strings
        /// should run, a second point along the side, then one wall whose doors and windows feed
        /// the openings string. Esc during any pick returns UserCancelled; other exceptions
        /// propagate to Execute.
        /// </summary>
        static SideResult PickSideAndCreateDimensions(
            UIDocument uidoc,
            Document doc,
            View view,
            int sideIndex,
            out string error,
            out int realOpeningRefs,
            out int markerCount,
            out bool openingsSkipped)
        {
            error = null;
            realOpeningRefs = 0;
            markerCount = 0;
            openingsSkipped = false;

            string prefix = "Side " + sideIndex + " — ";
            try
            {
                IList<Reference> wallRefs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new WallSelectionFilter(),
                    prefix + "Select 2 or more straight parallel walls for one exterior side, then click Finish");

                // Finishing with fewer than two walls counts as a cancel, not a failure.
                if (wallRefs == null || wallRefs.Count < 2)
                    return SideResult.UserCancelled;

                // The cast drops anything that does not resolve to a Wall. If fewer than two
                // remain, the side fails with a message.
                List<Wall> sideRefsRaw = wallRefs
                    .Select(r => doc.GetElement(r.ElementId) as Wall)
                    .Where(w => w != null)
                    .ToList();

                if (sideRefsRaw.Count < 2)
                {
                    error = prefix + "Select at least 2 valid walls.";
                    return SideResult.Failed;
                }

                // The first point fixes the line of all three strings, and its side of the
                // reference walls' centre fixes the outward sense. The second point must differ
                // from the first by at least 0.1 ft in the measuring direction.
                XYZ pickA = uidoc.Selection.PickPoint(prefix + "Pick first point near the outside of this side");
                XYZ pickB = uidoc.Selection.PickPoint(prefix + "Pick second point roughly across the same side");

                Reference openingRef = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new WallSelectionFilter(),
                    prefix + "Pick the wall containing openings for this side");

                if (openingRef == null)
                    return SideResult.UserCancelled;

                Wall openingWall = doc.GetElement(openingRef.ElementId) as Wall;
                if (openingWall == null)
                {
                    error = prefix + "Selected element is not a wall.";
                    return SideResult.Failed;
                }

                // The one picked wall is the only opening wall, so only its doors and windows are
                // dimensioned.
                return CreateGuidedSideDimensions(
                    doc,
                    view,
                    sideIndex,
                    prefix.Trim(),
                    sideRefsRaw,
                    pickA,
                    pickB,
                    new List<Wall> { openingWall },
                    false,
                    false,
                    out error,
                    out realOpeningRefs,
                    out markerCount,
                    out openingsSkipped);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return SideResult.UserCancelled;
            }
        }

        /// <summary>
        /// Shared dimension builder for guided picks and automatic sides (wall refs + two points).
        /// </summary>
        static SideResult CreateGuidedSideDimensions(
            Document doc,
            View view,
            int sideIndex,
            string transactionNamePrefix,
            List<Wall> sideRefsRaw,
            XYZ pickA,
            XYZ pickB,
            List<Wall> openingWallsRaw,
            bool autoSidePlacement,
            bool autoOpeningPlacement,
            out string error,
            out int realOpeningRefs,
            out int markerCount,
            out bool openingsSkipped)
        {
            // Outputs are reset so early returns report zero counts. At least one reference wall
            // and one opening wall are required. References are gathered before the transaction
            // and every document change happens inside it, so an exception rolls back the whole
            // side.
            error = null;
            realOpeningRefs = 0;
            markerCount = 0;
            openingsSkipped = false;

            if (sideRefsRaw == null || sideRefsRaw.Count < 1 || openingWallsRaw == null || openingWallsRaw.Count < 1)
            {
                error = "invalid side input";
                return SideResult.Failed;
            }

            try
            {
                // Every reference wall must have a straight location line; a single arc wall fails
                // the side.
                List<Line> wallLines = new List<Line>();
                foreach (Wall wallRef in sideRefsRaw)
                {
                    LocationCurve lc = wallRef.Location as LocationCurve;
                    if (lc == null || !(lc.Curve is Line))
                    {
                        error = "This version works on straight walls only.";
                        return SideResult.Failed;
                    }
                    wallLines.Add(lc.Curve as Line);
                }

                // The first wall sets the along-wall direction, flattened to plan. The others must
                // be parallel to it within |cos| ≥ 0.99, about 8 degrees, in either drawing
                // direction.
                XYZ direction = (wallLines[0].GetEndPoint(1) - wallLines[0].GetEndPoint(0)).Normalize();
                direction = new XYZ(direction.X, direction.Y, 0.0).Normalize();

                foreach (Line line in wallLines)
                {
                    XYZ otherDir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
                    otherDir = new XYZ(otherDir.X, otherDir.Y, 0.0).Normalize();
                    if (Math.Abs(otherDir.DotProduct(direction)) < 0.99)
                    {
                        error = "All selected walls must be parallel.";
                        return SideResult.Failed;
                    }
                }

                // side0 is the along-wall direction turned 90° counter-clockwise and is the
                // direction the strings measure along. For walls drawn along +Y it is -X.
                XYZ side0 = new XYZ(-direction.Y, direction.X, 0.0);
                if (side0.GetLength() < 0.0001)
                {
                    error = "Could not determine side direction.";
                    return SideResult.Failed;
                }
                side0 = side0.Normalize();

                // With facade walls as references, the strings must run along those walls. side0
                // becomes the preferred opening wall's direction and direction becomes the
                // cardinal outward. side0 is then flipped to match the outward vector turned
                // counter-clockwise; for a south side, outward -Y gives side0 = +X.
                if (autoSidePlacement)
                {
                    Wall altRef = SelectPreferredAlternateWall(openingWallsRaw) ?? sideRefsRaw[0];
                    Line altLine = (altRef.Location as LocationCurve)?.Curve as Line;
                    if (altLine == null)
                    {
                        error = "Openings wall must be straight.";
                        return SideResult.Failed;
                    }

                    XYZ altDir = (altLine.GetEndPoint(1) - altLine.GetEndPoint(0)).Normalize();
                    altDir = new XYZ(altDir.X, altDir.Y, 0.0).Normalize();

                    direction = FacadeCardinalOutward(sideIndex - 1);
                    side0 = altDir;
                    if (side0.DotProduct(new XYZ(-direction.Y, direction.X, 0.0)) < 0.0)
                        side0 = -side0;
                }
                else if (autoOpeningPlacement)
                {
                    // Only the outward direction is forced to the cardinal one; side0 still comes
                    // from the reference walls.
                    direction = FacadeCardinalOutward(sideIndex - 1);
                }

                // The first point, dropped to plan height, anchors every dimension line. The
                // second point is used only for the 0.1 ft separation test along side0.
                XYZ rawClickSide = new XYZ(pickA.X, pickA.Y, 0.0);
                XYZ rawDimSpan = new XYZ(pickB.X - pickA.X, pickB.Y - pickA.Y, 0.0);
                if (Math.Abs(rawDimSpan.DotProduct(side0)) < 0.1)
                {
                    error = "Second point is too close to the first in the dimension direction.";
                    return SideResult.Failed;
                }

                // Average of the reference walls' midpoints, used only to decide which side of
                // them the first point lies on.
                XYZ sideCenter = XYZ.Zero;
                foreach (Line line in wallLines)
                    sideCenter = sideCenter + ((line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5);
                sideCenter = sideCenter / wallLines.Count;

                double outwardSign;
                if (autoSidePlacement || autoOpeningPlacement)
                    outwardSign = 1.0;
                else
                {
                    // The sign is +1 when the first point lies ahead of the centre along
                    // direction, -1 when behind, and +1 when exactly level. For example, with
                    // direction +Y, centre at Y = 5 and point at Y = -3, the sign is -1, so the
                    // strings shift toward -Y.
                    outwardSign = Math.Sign((rawClickSide - sideCenter).DotProduct(direction));
                    if (Math.Abs(outwardSign) < 0.001)
                        outwardSign = 1.0;
                }

                List<SideRefRecord> refRecords = new List<SideRefRecord>();
                bool usedFallback = false;

                XYZ pointAFallback = null;
                XYZ pointBFallback = null;
                int wallsWithFaces = 0;

                foreach (Wall sideRef in sideRefsRaw)
                {
                    // For each wall, keep faces whose normal is within about 25.8 degrees of
                    // side0, sort them along side0 and take the first and last. Those are the two
                    // faces bounding the wall's thickness in the measuring direction. Walls with
                    // fewer than two such faces add nothing.
                    List<SideRefRecord> refs = BuildWallFaceRefs(sideRef)
                        .Where(r => Math.Abs(r.Direction.DotProduct(side0)) > 0.9)
                        .OrderBy(r => r.Point.DotProduct(side0))
                        .ToList();

                    if (refs.Count < 2)
                        continue;

                    wallsWithFaces++;
                    refRecords.Add(refs.First());
                    refRecords.Add(refs.Last());
                }

                // Records for the same face are reduced to one and the rest re-sorted along side0,
                // so refRecords runs from one end of the side to the other.
                refRecords = DeduplicateSideReferences(doc, refRecords)
                    .OrderBy(r => r.Point.DotProduct(side0))
                    .ToList();

                // Fewer than two face references switches to marker fallback, built from the
                // extent of the opening walls.
                if (refRecords.Count < 2)
                    usedFallback = true;

                if (usedFallback)
                {
                    List<Wall> extentWalls = openingWallsRaw != null && openingWallsRaw.Count > 0 ? openingWallsRaw : sideRefsRaw;
                    int side = sideIndex - 1;
                    double alongMin;
                    double alongMax;
                    // Extent along the side of the chosen walls. Under 0.1 ft there is nothing to
                    // dimension and the side fails.
                    GetAlongExtent(extentWalls, side, out alongMin, out alongMax);
                    if (alongMax - alongMin < 0.1)
                    {
                        error = "Could not find two valid side faces for this side (refs=" + sideRefsRaw.Count + ", withFaces=" + wallsWithFaces + ").";
                        return SideResult.Failed;
                    }

                    // Each end is pushed outward by half the thickness of the wall nearest that
                    // end, so the fallback points sit near outer faces rather than centrelines.
                    // For example, an extent of 0 to 30 ft with 0.5 ft walls at both ends gives
                    // points at -0.25 and 30.25.
                    double endHalfA = EndHalfThickness(extentWalls, side, alongMin);
                    double endHalfB = EndHalfThickness(extentWalls, side, alongMax);
                    // The fallback line is the outermost centreline: lowest Y for south, highest Y
                    // for north, lowest X for west and highest X for east.
                    if (side == 0 || side == 2)
                    {
                        double lineY = side == 0
                            ? extentWalls.Min(w => GetWallLineCenterY(w))
                            : extentWalls.Max(w => GetWallLineCenterY(w));
                        pointAFallback = new XYZ(alongMin - endHalfA, lineY, 0.0);
                        pointBFallback = new XYZ(alongMax + endHalfB, lineY, 0.0);
                    }
                    else
                    {
                        double lineX = side == 3
                            ? extentWalls.Min(w => GetWallLineCenterX(w))
                            : extentWalls.Max(w => GetWallLineCenterX(w));
                        pointAFallback = new XYZ(lineX, alongMin - endHalfA, 0.0);
                        pointBFallback = new XYZ(lineX, alongMax + endHalfB, 0.0);
                    }
                }

                ReferenceArray refsToUse = new ReferenceArray();
                ReferenceArray refsOverall = new ReferenceArray();
                XYZ dimPointA;
                XYZ dimPointB;

                // Normal path: the wall-to-wall string uses every face reference, and the overall
                // string only the first and last.
                if (!usedFallback)
                {
                    foreach (SideRefRecord r in refRecords)
                        refsToUse.Append(r.Reference);

                    refsOverall.Append(refRecords.First().Reference);
                    refsOverall.Append(refRecords.Last().Reference);

                    SideRefRecord anchorA = refRecords.First();
                    SideRefRecord anchorB = refRecords.Last();

                    // Each anchor is projected onto the line through the first point along side0.
                    // For example, with the first point at (12, -4), side0 = +X and anchor faces
                    // at X = 0 and X = 30, the base line runs from (0, -4) to (30, -4).
                    double projA = (anchorA.Point - rawClickSide).DotProduct(side0);
                    double projB = (anchorB.Point - rawClickSide).DotProduct(side0);

                    dimPointA = rawClickSide + (side0 * projA);
                    dimPointB = rawClickSide + (side0 * projB);
                }
                else
                {
                    double projA = (pointAFallback - rawClickSide).DotProduct(side0);
                    double projB = (pointBFallback - rawClickSide).DotProduct(side0);

                    dimPointA = rawClickSide + (side0 * projA);
                    dimPointB = rawClickSide + (side0 * projB);
                }

                // The base line itself gets no dimension. The wall-to-wall and overall strings use
                // copies of it shifted outward by ADJ_LINE_OFFSET and OVERALL_LINE_OFFSET.
                Line dimLine = Line.CreateBound(dimPointA, dimPointB);
                Line dimLineAdj = OffsetLineAlongDirection(dimLine, direction * outwardSign * ADJ_LINE_OFFSET);
                Line dimLineOverall = OffsetLineAlongDirection(dimLine, direction * outwardSign * OVERALL_LINE_OFFSET);

                // Openings are measured along the wall with the most doors and windows, the longer
                // one on a tie, or otherwise the first opening wall.
                Wall refAltWall = SelectPreferredAlternateWall(openingWallsRaw) ?? openingWallsRaw[0];
                LocationCurve refAltLoc = refAltWall.Location as LocationCurve;
                if (refAltLoc == null || !(refAltLoc.Curve is Line))
                {
                    error = "Openings wall must be straight.";
                    return SideResult.Failed;
                }
                Line refAltLine = refAltLoc.Curve as Line;

                XYZ refOpeningsDir = (refAltLine.GetEndPoint(1) - refAltLine.GetEndPoint(0)).Normalize();
                refOpeningsDir = new XYZ(refOpeningsDir.X, refOpeningsDir.Y, 0.0).Normalize();

                XYZ refOpeningsOut;
                // Under either auto flag, the openings direction is turned to run with side0, and
                // markers point along the cardinal outward direction.
                if (autoSidePlacement || autoOpeningPlacement)
                {
                    if (refOpeningsDir.DotProduct(side0) < 0.0)
                        refOpeningsDir = -refOpeningsDir;
                    refOpeningsOut = FacadeCardinalOutward(sideIndex - 1);
                }
                else
                {
                    // Otherwise the outward normal comes from the opening wall and is checked
                    // against the cardinal outward for this side index. If they differ by more
                    // than about 75.5 degrees, the wall's Orientation flips it. If it still points
                    // away from the cardinal outward, the cardinal vector replaces it.
                    if (refOpeningsDir.DotProduct(direction) < 0.0)
                        refOpeningsDir = -refOpeningsDir;
                    refOpeningsOut = new XYZ(-refOpeningsDir.Y, refOpeningsDir.X, 0.0).Normalize();
                    XYZ expectedOut = FacadeCardinalOutward(sideIndex - 1);
                    if (refOpeningsOut.DotProduct(expectedOut) < 0.25)
                    {
                        XYZ wallOut = refAltWall.Orientation;
                        XYZ wallOutXY = new XYZ(wallOut.X, wallOut.Y, 0.0);
                        if (wallOutXY.GetLength() > TinyNumber)
                        {
                            wallOutXY = wallOutXY.Normalize();
                            if (refOpeningsOut.DotProduct(wallOutXY) < 0.0) refOpeningsOut = -refOpeningsOut;
                        }
                        if (refOpeningsOut.DotProduct(expectedOut) < 0.0) refOpeningsOut = expectedOut;
                    }
                }

                // Each door or window hosted in an opening wall adds two records: its centre minus
                // and plus half the type width along the openings direction. Inserts without a
                // point location or without a positive width are ignored.
                List<OpeningInsert> refInserts = new List<OpeningInsert>();
                foreach (Wall ew in openingWallsRaw)
                {
                    IList<ElementId> insertIds = ew.FindInserts(true, true, true, true);
                    if (insertIds == null) continue;
                    foreach (ElementId iid in insertIds)
                    {
                        FamilyInstance fi = doc.GetElement(iid) as FamilyInstance;
                        if (fi == null || fi.Category == null) continue;
                        bool isDoor = (fi.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Doors);
                        bool isWindow = (fi.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Windows);
                        if (!isDoor && !isWindow) continue;

                        LocationPoint lp = fi.Location as LocationPoint;
                        if (lp == null) continue;

                        XYZ ctr = new XYZ(lp.Point.X, lp.Point.Y, 0.0);
                        double openingWidth = GetOpeningWidth(fi);
                        if (openingWidth <= 0.0) continue;
                        double halfW = openingWidth / 2.0;
                        XYZ leftRef = ctr - (refOpeningsDir * halfW);
                        XYZ rightRef = ctr + (refOpeningsDir * halfW);

                        refInserts.Add(new OpeningInsert { Point = leftRef, Element = fi });
                        refInserts.Add(new OpeningInsert { Point = rightRef, Element = fi });
                    }
                }

                // openingsSkipped marks a side with no usable doors or windows; the openings
                // string is then omitted.
                bool hasOpenings = refInserts.Count > 0;
                openingsSkipped = !hasOpenings;

                // Edge records are grouped by the nearest facade line, so openings in set-back
                // walls form their own groups.
                List<List<OpeningInsert>> openingGroups = hasOpenings
                    ? GroupOpeningInserts(refInserts, openingWallsRaw, sideIndex - 1)
                    : new List<List<OpeningInsert>>();

                List<OpeningInsert> extraOpeningStops = new List<OpeningInsert>();
                // A group is kept when its points spread at least MIN_GROUP_SPREAD_FT_SEGMENT_KEEP
                // along the side or it holds two or more records. A group holding both edge
                // records of an opening therefore always passes.
                foreach (List<OpeningInsert> grp in openingGroups)
                {
                    if (grp == null || grp.Count < 1) continue;
                    if (GroupHasSpreadAlong(grp, refOpeningsDir, MIN_GROUP_SPREAD_FT_SEGMENT_KEEP) || grp.Count >= 2)
                        extraOpeningStops.AddRange(grp);
                }

                // If no group qualified, all edge records are used, so found openings are still
                // dimensioned.
                if (hasOpenings && extraOpeningStops.Count == 0)
                    extraOpeningStops.AddRange(refInserts);

                // Everything below changes the document, so it runs in one transaction named after
                // the side. Leaving the using block without Commit, as happens when an exception
                // is thrown, rolls the side back.
                using (Transaction t = new Transaction(doc, "FullStack Dim V3 — " + transactionNamePrefix))
                {
                    t.Start();

                    // Fallback end markers are created only here because detail lines need an open
                    // transaction. They point along direction, across the dimension line.
                    if (usedFallback)
                    {
                        List<Reference> endRefs = new List<Reference>();
                        AppendRefArrayWithMarker(doc, view, pointAFallback, direction, endRefs, ref markerCount);
                        AppendRefArrayWithMarker(doc, view, pointBFallback, direction, endRefs, ref markerCount);
                        if (endRefs.Count < 2)
                            throw new Exception("Failed to create facade end marker references.");

                        foreach (Reference r in endRefs)
                            refsToUse.Append(r);
                        refsOverall.Append(endRefs[0]);
                        refsOverall.Append(endRefs[endRefs.Count - 1]);
                    }

                    // The dimension type is fetched or duplicated inside the transaction. A null
                    // result makes CreateDimension use the overload without a type.
                    DimensionType dimType = GetOrCreateFullStackDimensionType(doc);

                    Dimension d1 = CreateDimension(doc, view, dimLineAdj, refsToUse, dimType);
                    if (d1 == null) throw new Exception("Failed to create wall-to-wall dimension.");

                    Dimension d2 = CreateDimension(doc, view, dimLineOverall, refsOverall, dimType);
                    if (d2 == null) throw new Exception("Failed to create overall dimension.");

                    // The openings string starts and ends at the same outer references as the
                    // overall string, with each opening's two edges in between.
                    if (hasOpenings && extraOpeningStops.Count >= 1)
                    {
                        Reference mainA = null;
                        Reference mainB = null;
                        if (!usedFallback && refRecords.Count >= 2)
                        {
                            mainA = refRecords.First().Reference;
                            mainB = refRecords.Last().Reference;
                        }
                        else if (refsToUse.Size >= 2)
                        {
                            mainA = refsToUse[0];
                            mainB = refsToUse[refsToUse.Size - 1];
                        }

                        List<Reference> openingDimRefs = new List<Reference>();
                        if (mainA != null)
                            openingDimRefs.Add(mainA);

                        // Each opening has two records in extraOpeningStops. The id set makes each
                        // door or window contribute its edges only once.
                        HashSet<int> handledInsertIds = new HashSet<int>();
                        foreach (OpeningInsert stop in extraOpeningStops)
                        {
                            if (stop.Element == null) continue;
                            int idInt = stop.Element.Id.IntegerValue;
                            if (!handledInsertIds.Add(idInt)) continue;

                            Reference leftFace, rightFace;
                            // The family's own left and right references are preferred. Otherwise
                            // short marker lines are drawn at the computed edges, or at the stored
                            // point when width or location is missing.
                            if (TryGetOpeningFaceReferences(stop.Element, refOpeningsDir, out leftFace, out rightFace))
                            {
                                openingDimRefs.Add(leftFace);
                                openingDimRefs.Add(rightFace);
                                realOpeningRefs += 2;
                            }
                            else
                            {
                                double openingWidth = GetOpeningWidth(stop.Element);
                                if (openingWidth > 0.0 && stop.Element.Location is LocationPoint lp)
                                {
                                    XYZ ctr = new XYZ(lp.Point.X, lp.Point.Y, 0.0);
                                    XYZ leftRef = ctr - (refOpeningsDir * (openingWidth / 2.0));
                                    XYZ rightRef = ctr + (refOpeningsDir * (openingWidth / 2.0));
                                    AppendRefArrayWithMarker(doc, view, leftRef, refOpeningsOut, openingDimRefs, ref markerCount);
                                    AppendRefArrayWithMarker(doc, view, rightRef, refOpeningsOut, openingDimRefs, ref markerCount);
                                }
                                else
                                {
                                    AppendRefArrayWithMarker(doc, view, stop.Point, refOpeningsOut, openingDimRefs, ref markerCount);
                                }
                            }
                        }

                        if (mainB != null)
                            openingDimRefs.Add(mainB);

                        if (openingDimRefs.Count >= 2)
                        {
                            ReferenceArray refsOpenings = new ReferenceArray();
                            foreach (Reference r in openingDimRefs)
                                refsOpenings.Append(r);

                            // The openings string sits closest to the walls,
                            // SIDE_TO_OPENINGS_OFFSET outward from the base line.
                            XYZ dimPointA2 = dimPointA + (direction * outwardSign * SIDE_TO_OPENINGS_OFFSET);
                            XYZ dimPointB2 = dimPointB + (direction * outwardSign * SIDE_TO_OPENINGS_OFFSET);
                            Line dimLineOpenings = Line.CreateBound(dimPointA2, dimPointB2);

                            Dimension d3 = CreateDimension(doc, view, dimLineOpenings, refsOpenings, dimType);
                            if (d3 == null) throw new Exception("Failed to create openings dimension.");
                        }
                    }

                    t.Commit();
                }

                return SideResult.Success;
            }
            catch (Exception ex)
            {
                // Any failure returns Failed with the exception text. An open transaction is
                // rolled back when the using block disposes it.
                error = ex.Message;
                return SideResult.Failed;
            }
        }

        /// <summary>
        /// Automatic: perpendicular reference walls + facade walls chained to them, then two placement points.
        /// </summary>
        static bool TryBuildAutomaticSide(
            List<Wall> orderedWallsInBounds,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double placementOffset,
            out List<Wall> outSideRefsRaw,
            out XYZ outPointA,
            out XYZ outPointB,
            out List<Wall> outOpeningWallsRaw,
            out bool outOpeningsFallback,
            out string outSummary,
            out string outError)
        {
            outSideRefsRaw = null;
            outPointA = null;
            outPointB = null;
            outOpeningWallsRaw = null;
            outOpeningsFallback = false;
            outSummary = null;
            outError = null;

            // The search tolerance grows with the block: the larger of the placement offset and 6%
            // of the longer span. A 50 ft block with offset 2.0 gets max(2.0, 3.0) = 3.0 ft. If
            // fewer than two reference walls are found, the search is retried with at least 4 ft.
            double inset = Math.Max(placementOffset, Math.Max(maxX - minX, maxY - minY) * 0.06);
            // For a south side, reference walls are vertical walls whose Y range reaches Y = minY
            // within the tolerance and whose X range overlaps the block's.
            outSideRefsRaw = GetPerpendicularReferenceWalls(orderedWallsInBounds, side, minX, maxX, minY, maxY, inset);
            if (outSideRefsRaw.Count < 2)
            {
                inset = Math.Max(inset, 4.0);
                outSideRefsRaw = GetPerpendicularReferenceWalls(orderedWallsInBounds, side, minX, maxX, minY, maxY, inset);
            }

            if (outSideRefsRaw.Count < 2)
            {
                outError = "need at least 2 perpendicular reference walls for this side (V2)";
                return false;
            }

            double mainWallLineMm;
            int mainWallSegments;
            // Main facade: walls parallel to the side whose centreline lies within
            // FACADE_LINE_MATCH_TOL_FT of the outermost one.
            outOpeningWallsRaw = CollectMainFacadeWalls(
                orderedWallsInBounds,
                side,
                minX,
                maxX,
                minY,
                maxY,
                inset,
                out mainWallLineMm,
                out mainWallSegments);

            if (outOpeningWallsRaw == null || outOpeningWallsRaw.Count < 1)
            {
                outError = "no main exterior opening wall line on this side (V2)";
                return false;
            }

            // Keyed by element id, so walls from the main line and from the outermost facade runs
            // merge without duplicates.
            Dictionary<int, Wall> mergedOpening = new Dictionary<int, Wall>();
            foreach (Wall ow in outOpeningWallsRaw)
            {
                mergedOpening[ow.Id.IntegerValue] = ow;
            }

            // Walls from every outermost facade run on this side are added, so set-back segments
            // also feed openings into the main string.
            foreach (List<Wall> group in ClusterFacadeRuns(orderedWallsInBounds, side, minX, maxX, minY, maxY, inset))
            {
                foreach (Wall w in group)
                {
                    if (w == null) continue;
                    mergedOpening[w.Id.IntegerValue] = w;
                }
            }

            List<Wall> openingWalls = SortWallsAlongSide(mergedOpening.Values.ToList(), side);
            outOpeningWallsRaw = openingWalls;

            // Tolerance for the return-wall tests: the inset clamped to 1.5 to 2.5 ft. An inset of
            // 3.0 gives 2.5, and an inset of 1.0 gives 1.5.
            double chainFacadeInset = Math.Max(1.5, Math.Min(inset, 2.5));

            Dictionary<int, Wall> mergedSupPool = new Dictionary<int, Wall>();
            foreach (Wall w in outSideRefsRaw)
            {
                if (w != null)
                    mergedSupPool[w.Id.IntegerValue] = w;
            }

            // Reference walls that fail the strict joined-return test are candidates for removal,
            // ordered with the highest penalty first.
            List<Wall> looseRefs = new List<Wall>();
            foreach (Wall w in outSideRefsRaw)
            {
                if (w != null && !IsFacadeJoinedReturn(w, openingWalls, side, chainFacadeInset))
                    looseRefs.Add(w);
            }

            looseRefs.Sort((a, b) =>
                ReturnWallPenalty(b, openingWalls, side, chainFacadeInset)
                    .CompareTo(ReturnWallPenalty(a, openingWalls, side, chainFacadeInset)));

            // Removal stops as soon as two or fewer references remain in the pool.
            foreach (Wall w in looseRefs)
            {
                if (mergedSupPool.Count <= 2)
                    break;
                mergedSupPool.Remove(w.Id.IntegerValue);
            }

            // Extra returns come from the facade runs on the two neighbouring sides. Each must lie
            // near a facade wall, touch a facade line and reach no deeper than
            // RETURN_DEPTH_LOOSE_FT. Each one added counts as a step in the summary.
            int extraChainSegments = 0;
            foreach (Wall rw in FindChainReturnWalls(orderedWallsInBounds, openingWalls, side, minX, maxX, minY, maxY, chainFacadeInset))
            {
                if (rw == null || mergedSupPool.ContainsKey(rw.Id.IntegerValue))
                    continue;

                XYZ rwA;
                XYZ rwB;
                if (!WallNearAnyOf(rw, openingWalls, chainFacadeInset) || !TryGetWallEndpoints2D(rw, out rwA, out rwB))
                    continue;

                List<double> facadeLines = GetFacadeLineCoordinates(openingWalls, side);
                if (EndpointTouchesFacadeLine(rwA, rwB, side, facadeLines, chainFacadeInset)
                    && ReturnReachesFacade(rwA, rwB, side, facadeLines, chainFacadeInset, RETURN_DEPTH_LOOSE_FT))
                {
                    mergedSupPool[rw.Id.IntegerValue] = rw;
                    extraChainSegments++;
                }
            }

            // Final references are sorted along the side; at least two are needed to span
            // anything.
            outSideRefsRaw = SortWallsAlongSide(mergedSupPool.Values.ToList(), side);
            if (outSideRefsRaw.Count < 2)
            {
                outError = "need at least 2 chain returns that meet the facade walls";
                return false;
            }

            // Placement points come from the block bounds. The reference walls only set which way
            // the second point is shifted along the side.
            GetSideDimPoints(
                outSideRefsRaw,
                side,
                minX,
                maxX,
                minY,
                maxY,
                out outPointA,
                out outPointB);

            int openingsFound = 0;
            foreach (Wall row in openingWalls)
            {
                openingsFound += CountSupportedOpenings(row);
            }

            // One summary line per side with reference, step, facade and insert counts and the
            // main line in millimetres.
            outSummary = SideName(side)
                + ": refs=" + outSideRefsRaw.Count
                + " (+step " + extraChainSegments + "), facade="
                + openingWalls.Count
                + " (V2 line " + Math.Round(mainWallLineMm, 0)
                + " mm, segs=" + mainWallSegments
                + "), inserts=" + openingsFound
                + ", mode=v3-place+v2-chain+steps";

            return true;
        }

        /// <summary>
        /// A wall counts as joined when it has a usable centreline, lies near a facade wall, has
        /// its outer end within tol of a facade line, and reaches no deeper than
        /// RETURN_DEPTH_STRICT_FT plus tol.
        /// </summary>
        static bool IsFacadeJoinedReturn(Wall wall, List<Wall> facadeWalls, int side, double tol)
        {
            if (wall == null || facadeWalls == null || facadeWalls.Count == 0)
                return false;

            XYZ a;
            XYZ b;
            if (!TryGetWallEndpoints2D(wall, out a, out b))
                return false;
            if (!WallNearAnyOf(wall, facadeWalls, tol))
                return false;

            List<double> facadeLines = GetFacadeLineCoordinates(facadeWalls, side);
            if (!EndpointTouchesFacadeLine(a, b, side, facadeLines, tol))
                return false;
            if (!ReturnReachesFacade(a, b, side, facadeLines, tol, RETURN_DEPTH_STRICT_FT))
                return false;

            return true;
        }

        /// <summary>
        /// Scores how badly a wall fails the joined test: 100 when far from every facade wall, 80
        /// when its outer end misses the facade lines, and 40 when it runs too deep. Without a
        /// usable centreline the score is the near-test penalty plus 50. A wall failing all three
        /// tests scores 220.
        /// </summary>
        static int ReturnWallPenalty(Wall wall, List<Wall> facadeWalls, int side, double tol)
        {
            if (wall == null)
                return 0;

            int penalty = 0;
            if (!WallNearAnyOf(wall, facadeWalls, tol))
                penalty += 100;

            XYZ a;
            XYZ b;
            if (!TryGetWallEndpoints2D(wall, out a, out b))
                return penalty + 50;

            List<double> facadeLines = GetFacadeLineCoordinates(facadeWalls, side);
            if (!EndpointTouchesFacadeLine(a, b, side, facadeLines, tol))
                penalty += 80;
            if (!ReturnReachesFacade(a, b, side, facadeLines, tol, RETURN_DEPTH_STRICT_FT))
                penalty += 40;

            return penalty;
        }

        /// <summary>
        /// The outer end is the endpoint toward the outside of the side, such as the lowest Y for
        /// south. It must lie within tol of the nearest facade line, and the inner end may be at
        /// most maxDepth plus tol inward from that line.
        /// </summary>
        static bool ReturnReachesFacade(
            XYZ a,
            XYZ b,
            int side,
            List<double> facadeLines,
            double tol,
            double maxDepth)
        {
            double outer;
            double inner;
            switch (side)
            {
                case 0:
                    outer = Math.Min(a.Y, b.Y);
                    inner = Math.Max(a.Y, b.Y);
                    break;
                case 2:
                    outer = Math.Max(a.Y, b.Y);
                    inner = Math.Min(a.Y, b.Y);
                    break;
                case 3:
                    outer = Math.Min(a.X, b.X);
                    inner = Math.Max(a.X, b.X);
                    break;
                default:
                    outer = Math.Max(a.X, b.X);
                    inner = Math.Min(a.X, b.X);
                    break;
            }

            // bestLine stays NaN when facadeLines is empty, and the method then returns false.
            double bestLine = double.NaN;
            double bestDev = double.MaxValue;
            foreach (double line in facadeLines)
            {
                double dev = Math.Abs(outer - line);
                if (dev < bestDev)
                {
                    bestDev = dev;
                    bestLine = line;
                }
            }

            if (double.IsNaN(bestLine) || bestDev > tol)
                return false;

            // Example for a south side with facade line Y = 0 and tol 2.5: a wall from Y 0.3 to Y
            // 8 has depth 8 and passes the strict limit of 12.5. A wall from Y 0 to Y 30 has depth
            // 30 and fails even the loose limit of 27.5.
            double depth;
            switch (side)
            {
                case 0:
                    depth = inner - bestLine;
                    break;
                case 2:
                    depth = bestLine - inner;
                    break;
                case 3:
                    depth = inner - bestLine;
                    break;
                default:
                    depth = bestLine - inner;
                    break;
            }

            return depth <= maxDepth + tol;
        }

        /// <summary>
        /// Searches the outermost facade runs of the two neighbouring sides, such as east and west
        /// for a south side. It keeps walls perpendicular to this side whose midpoint falls within
        /// the facade extent plus alongTol, and which touch a facade line, lie near a facade wall
        /// and reach no deeper than RETURN_DEPTH_LOOSE_FT. The touch tolerance has a 2 ft floor and
        /// the along tolerance a 1 ft floor.
        /// </summary>
        static List<Wall> FindChainReturnWalls(
            List<Wall> blockWalls,
            List<Wall> facadeWalls,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double inset)
        {
            List<Wall> result = new List<Wall>();
            if (blockWalls == null || facadeWalls == null || facadeWalls.Count == 0)
                return result;

            List<double> facadeLines = GetFacadeLineCoordinates(facadeWalls, side);
            if (facadeLines.Count == 0)
                return result;

            double touchTol = Math.Max(inset, 2.0);
            double alongMin;
            double alongMax;
            GetAlongExtent(facadeWalls, side, out alongMin, out alongMax);
            double alongTol = Math.Max(inset, 1.0);

            int perpSideA;
            int perpSideB;
            if (side == 0 || side == 2)
            {
                perpSideA = 1;
                perpSideB = 3;
            }
            else
            {
                perpSideA = 0;
                perpSideB = 2;
            }

            // A wall found in both neighbouring sides' runs is returned only once.
            HashSet<int> seen = new HashSet<int>();
            foreach (int perpSide in new[] { perpSideA, perpSideB })
            {
                foreach (List<Wall> run in ClusterFacadeRuns(blockWalls, perpSide, minX, maxX, minY, maxY, inset))
                {
                    foreach (Wall w in run)
                    {
                        XYZ a;
                        XYZ b;
                        if (w == null || seen.Contains(w.Id.IntegerValue) || !TryGetWallEndpoints2D(w, out a, out b))
                            continue;

                        bool perpendicular = (side == 0 || side == 2) ? IsVerticalWall(w) : IsHorizontalWall(w);
                        if (!perpendicular)
                            continue;

                        double along = (side == 0 || side == 2)
                            ? 0.5 * (a.X + b.X)
                            : 0.5 * (a.Y + b.Y);

                        if (along < alongMin - alongTol || along > alongMax + alongTol)
                            continue;

                        if (EndpointTouchesFacadeLine(a, b, side, facadeLines, touchTol)
                            && WallNearAnyOf(w, facadeWalls, touchTol)
                            && ReturnReachesFacade(a, b, side, facadeLines, touchTol, RETURN_DEPTH_LOOSE_FT))
                        {
                            seen.Add(w.Id.IntegerValue);
                            result.Add(w);
                        }
                    }
                }
            }

            return SortWallsAlongSide(result, side);
        }

        /// <summary>
        /// True when the endpoint toward the outside of the side lies within tol of any listed
        /// facade coordinate. The opposite endpoint is not checked.
        /// </summary>
        static bool EndpointTouchesFacadeLine(
            XYZ a,
            XYZ b,
            int side,
            List<double> facadeLines,
            double tol)
        {
            double outer;
            switch (side)
            {
                case 0:
                    outer = Math.Min(a.Y, b.Y);
                    break;
                case 2:
                    outer = Math.Max(a.Y, b.Y);
                    break;
                case 3:
                    outer = Math.Min(a.X, b.X);
                    break;
                default:
                    outer = Math.Max(a.X, b.X);
                    break;
            }

            foreach (double line in facadeLines)
            {
                if (Math.Abs(outer - line) <= tol)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Compares centreline distance against tol widened by half of each wall's width, at least
        /// 0.05 ft each, so thick walls whose faces meet still count as near. For example, tol 2.0
        /// with widths 1.0 and 0.5 allows centrelines up to 2.75 ft apart.
        /// </summary>
        static bool WallNearAnyOf(Wall wall, List<Wall> others, double tol)
        {
            if (wall == null || others == null)
                return false;

            double halfWall = 0.05;
            // A Width read that throws leaves the 0.05 ft minimum in place.
            try
            {
                halfWall = Math.Max(halfWall, wall.Width * 0.5);
            }
            catch
            {
            }

            foreach (Wall other in others)
            {
                if (other == null)
                    continue;

                double halfOther = 0.05;
                try
                {
                    halfOther = Math.Max(halfOther, other.Width * 0.5);
                }
                catch
                {
                }

                if (WallDistance2D(wall, other) <= tol + halfWall + halfOther)
                    return true;
            }

            return false;
        }

        static List<double> GetFacadeLineCoordinates(List<Wall> wallsOnSide, int side)
        {
            List<double> coords = new List<double>();
            foreach (double raw in wallsOnSide.Select(w => WallFacadeCoordinate(w, side)).OrderBy(c => c))
            {
                if (coords.Count == 0 || Math.Abs(coords[coords.Count - 1] - raw) > FACADE_LINE_MATCH_TOL_FT)
                    coords.Add(raw);
            }

            return coords;
        }

        /// <summary>
        /// Prepares one set-back run for the shared builder. Run walls become the opening walls and
        /// return walls around the run become references. In facade-segment mode, with fewer than
        /// two returns, the run walls serve as references too. outNote is filled only when
        /// ShowDetailedDiagnostics is set.
        /// </summary>
        static bool TryBuildFacadeRunSide(
            List<Wall> blockWalls,
            List<Wall> run,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double inset,
            out List<Wall> outSideRefsRaw,
            out XYZ outPointA,
            out XYZ outPointB,
            out List<Wall> outOpeningWalls,
            out bool outFacadeSegmentMode,
            out string outNote,
            out string outError)
        {
            outSideRefsRaw = null;
            outPointA = null;
            outPointB = null;
            outOpeningWalls = null;
            outFacadeSegmentMode = false;
            outNote = null;
            outError = null;

            if (run == null || run.Count < 1)
            {
                outError = "empty facade run";
                return false;
            }

            outOpeningWalls = SortWallsAlongSide(run, side);
            outSideRefsRaw = FindRunReturnWalls(blockWalls, outOpeningWalls, side, inset);
            outFacadeSegmentMode = outSideRefsRaw.Count < 2;
            if (outFacadeSegmentMode)
                outSideRefsRaw = outOpeningWalls;

            GetRunDimPoints(outOpeningWalls, outSideRefsRaw, side, out outPointA, out outPointB);

            int openingsFound = 0;
            foreach (Wall w in outOpeningWalls)
            {
                openingsFound += CountSupportedOpenings(w);
            }

            // The reported line is the first wall's facade coordinate in millimetres, not the run
            // average.
            double mainWallLineMm = WallFacadeCoordinate(outOpeningWalls[0], side) * FT_TO_MM;
            string sideName = SideName(side);
            if (ShowDetailedDiagnostics)
            {
                outNote = sideName
                    + ": mainWallLine=" + Math.Round(mainWallLineMm, 0)
                    + " mm, segments=" + outOpeningWalls.Count
                    + ", openingsFound=" + openingsFound
                    + (outFacadeSegmentMode ? ", mode=facade-segment" : ", mode=return-walls");
            }

            return true;
        }

        /// <summary>
        /// Parallel candidate walls are grouped by facade line, and each line is split where the
        /// gap along the side exceeds RUN_SPLIT_GAP_FT. Only segments not shadowed by a wall
        /// further out are kept. Runs are returned outermost first, with ties broken along the
        /// side.
        /// </summary>
        static List<List<Wall>> ClusterFacadeRuns(
            List<Wall> walls,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double inset)
        {
            List<List<Wall>> runs = new List<List<Wall>>();
            // If no parallel wall overlaps the span, a second pass limits the input to walls whose
            // centre lies near the bounding line.
            List<Wall> candidates = GetWallsParallelToSide(walls, side, minX, maxX, minY, maxY, inset);
            if (candidates.Count == 0)
            {
                candidates = GetWallsParallelToSide(
                    GetWallsNearBoundaryLine(walls, side, minX, maxX, minY, maxY, inset),
                    side,
                    minX,
                    maxX,
                    minY,
                    maxY,
                    inset);
            }

            if (candidates.Count == 0)
                return runs;

            foreach (List<Wall> group in GroupByFacadeLine(candidates, side))
            {
                foreach (List<Wall> segment in SplitByAlongGaps(group, side))
                {
                    if (segment.Count >= 1 && IsRunOutermost(segment, candidates, side))
                        runs.Add(SortWallsAlongSide(segment, side));
                }
            }

            if (side == 0)
            {
                runs = runs
                    .OrderBy(r => WallFacadeCoordinate(r[0], side))
                    .ThenBy(r => GetWallLineCenterX(r[0]))
                    .ToList();
            }
            else if (side == 2)
            {
                runs = runs
                    .OrderByDescending(r => WallFacadeCoordinate(r[0], side))
                    .ThenByDescending(r => GetWallLineCenterX(r[0]))
                    .ToList();
            }
            else if (side == 3)
            {
                runs = runs
                    .OrderBy(r => WallFacadeCoordinate(r[0], side))
                    .ThenBy(r => GetWallLineCenterY(r[0]))
                    .ToList();
            }
            else
            {
                runs = runs
                    .OrderByDescending(r => WallFacadeCoordinate(r[0], side))
                    .ThenByDescending(r => GetWallLineCenterY(r[0]))
                    .ToList();
            }

            return runs;
        }

        /// <summary>
        /// Walls are visited in ascending facade coordinate and join the first group whose first
        /// wall lies within FACADE_LINE_MATCH_TOL_FT. Because of that order the first wall holds
        /// the group's lowest coordinate, so a group spans at most the tolerance.
        /// </summary>
        static List<List<Wall>> GroupByFacadeLine(List<Wall> walls, int side)
        {
            List<List<Wall>> groups = new List<List<Wall>>();
            foreach (Wall w in walls.OrderBy(x => WallFacadeCoordinate(x, side)).ToList())
            {
                double coord = WallFacadeCoordinate(w, side);
                List<Wall> group = groups.FirstOrDefault(g =>
                    Math.Abs(WallFacadeCoordinate(g[0], side) - coord) <= FACADE_LINE_MATCH_TOL_FT);
                if (group != null)
                    group.Add(w);
                else
                    groups.Add(new List<Wall> { w });
            }

            return groups;
        }

        /// <summary>
        /// Walls are sorted by centre along the side, and a new segment starts when the gap between
        /// two neighbours' extents exceeds RUN_SPLIT_GAP_FT. For example, walls spanning 0–10,
        /// 11–20 and 30–40 ft have gaps of 1 and 10, so the third wall starts a new segment.
        /// </summary>
        static List<List<Wall>> SplitByAlongGaps(List<Wall> walls, int side)
        {
            List<List<Wall>> segments = new List<List<Wall>>();
            if (walls == null || walls.Count == 0)
                return segments;

            bool horizontal = side == 0 || side == 2;
            List<Wall> sorted = horizontal
                ? walls.OrderBy(w => GetWallLineCenterX(w)).ToList()
                : walls.OrderBy(w => GetWallLineCenterY(w)).ToList();

            List<Wall> current = new List<Wall> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                Wall previous = sorted[i - 1];
                Wall next = sorted[i];
                if (AlongGap(previous, next, horizontal) > RUN_SPLIT_GAP_FT)
                {
                    segments.Add(current);
                    current = new List<Wall> { next };
                }
                else
                {
                    current.Add(next);
                }
            }

            segments.Add(current);
            return segments;
        }

        /// <summary>
        /// Gap between the two walls' intervals on the along axis. It is 0 when they overlap or
        /// touch, or when either wall has no usable centreline.
        /// </summary>
        static double AlongGap(Wall a, Wall b, bool horizontal)
        {
            XYZ a0;
            XYZ a1;
            if (!TryGetWallEndpoints2D(a, out a0, out a1))
                return 0.0;

            XYZ b0;
            XYZ b1;
            if (!TryGetWallEndpoints2D(b, out b0, out b1))
                return 0.0;

            double aMin;
            double aMax;
            double bMin;
            double bMax;
            if (horizontal)
            {
                aMin = Math.Min(a0.X, a1.X);
                aMax = Math.Max(a0.X, a1.X);
                bMin = Math.Min(b0.X, b1.X);
                bMax = Math.Max(b0.X, b1.X);
            }
            else
            {
                aMin = Math.Min(a0.Y, a1.Y);
                aMax = Math.Max(a0.Y, a1.Y);
                bMin = Math.Min(b0.Y, b1.Y);
                bMax = Math.Max(b0.Y, b1.Y);
            }

            if (bMin >= aMax)
                return bMin - aMax;
            if (aMin >= bMax)
                return aMin - bMax;
            return 0.0;
        }

        /// <summary>
        /// Endpoints are dropped to Z = 0. Returns false for a missing or non-straight location
        /// curve, and for a segment no longer than ZeroEps; in that last case the points are still
        /// filled in.
        /// </summary>
        static bool TryGetWallEndpoints2D(Wall wall, out XYZ a, out XYZ b)
        {
            a = b = null;
            Line line = ((wall != null ? wall.Location : null) as LocationCurve)?.Curve as Line;
            if (line == null)
                return false;

            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            a = new XYZ(p0.X, p0.Y, 0.0);
            b = new XYZ(p1.X, p1.Y, 0.0);
            return a.DistanceTo(b) > ZeroEps;
        }

        /// <summary>
        /// A run is shadowed when another candidate lies further out by more than
        /// FACADE_LINE_MATCH_TOL_FT and overlaps it along the side by at least 35% of the run's
        /// span, with a 1 ft minimum. For example, a 20 ft run needs 7 ft of overlap, so a 5 ft
        /// projection in front of it leaves it outermost.
        /// </summary>
        static bool IsRunOutermost(List<Wall> run, List<Wall> candidates, int side)
        {
            if (run == null || run.Count == 0)
                return false;

            double runLine = run.Average(w => WallFacadeCoordinate(w, side));
            double alongMin;
            double alongMax;
            GetAlongExtent(run, side, out alongMin, out alongMax);
            double span = Math.Max(0.0, alongMax - alongMin);
            double minOverlap = Math.Max(1.0, span * 0.35);

            HashSet<ElementId> runIds = new HashSet<ElementId>(run.Select(w => w.Id));
            foreach (Wall w in candidates)
            {
                if (w == null || runIds.Contains(w.Id))
                    continue;
                if (!IsFurtherOut(WallFacadeCoordinate(w, side), runLine, side, FACADE_LINE_MATCH_TOL_FT))
                    continue;

                double wMin;
                double wMax;
                GetAlongExtent(new List<Wall> { w }, side, out wMin, out wMax);
                if (Math.Min(alongMax, wMax) - Math.Max(alongMin, wMin) >= minOverlap)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Further out means lower Y for south, higher Y for north, lower X for west and higher X
        /// for east, beyond tol.
        /// </summary>
        static bool IsFurtherOut(double coord, double reference, int side, double tol)
        {
            switch (side)
            {
                case 0:
                    return coord < reference - tol;
                case 2:
                    return coord > reference + tol;
                case 3:
                    return coord < reference - tol;
                default:
                    return coord > reference + tol;
            }
        }

        /// <summary>
        /// Minimum and maximum of the walls' endpoint X for south and north, or endpoint Y for east
        /// and west. If no wall yields endpoints, both results are 0 and callers see a zero span.
        /// </summary>
        static void GetAlongExtent(
            List<Wall> walls,
            int side,
            out double minAlong,
            out double maxAlong)
        {
            minAlong = double.MaxValue;
            maxAlong = double.MinValue;
            bool horizontal = side == 0 || side == 2;

            foreach (Wall w in walls)
            {
                XYZ a;
                XYZ b;
                if (!TryGetWallEndpoints2D(w, out a, out b))
                    continue;

                if (horizontal)
                {
                    minAlong = Math.Min(minAlong, Math.Min(a.X, b.X));
                    maxAlong = Math.Max(maxAlong, Math.Max(a.X, b.X));
                }
                else
                {
                    minAlong = Math.Min(minAlong, Math.Min(a.Y, b.Y));
                    maxAlong = Math.Max(maxAlong, Math.Max(a.Y, b.Y));
                }
            }

            if (minAlong > maxAlong)
            {
                minAlong = 0.0;
                maxAlong = 0.0;
            }
        }

        /// <summary>
        /// Orders walls by centreline midpoint: south by ascending X, east by ascending Y, north by
        /// descending X, and any other side by descending Y. That is counter-clockwise around the
        /// block.
        /// </summary>
        static List<Wall> SortWallsAlongSide(List<Wall> walls, int side)
        {
            if (side == 0)
                return walls.OrderBy(w => GetWallLineCenterX(w)).ToList();
            if (side == 1)
                return walls.OrderBy(w => GetWallLineCenterY(w)).ToList();
            if (side == 2)
                return walls.OrderByDescending(w => GetWallLineCenterX(w)).ToList();
            return walls.OrderByDescending(w => GetWallLineCenterY(w)).ToList();
        }

        /// <summary>
        /// Return walls for a run are perpendicular walls whose midpoint lies within the run's
        /// extent plus max(inset, 1). They also need an endpoint within max(inset, 2) of the run's
        /// average line.
        /// </summary>
        static List<Wall> FindRunReturnWalls(List<Wall> blockWalls, List<Wall> runWalls, int side, double inset)
        {
            List<Wall> returns = new List<Wall>();
            if (runWalls == null || runWalls.Count == 0 || blockWalls == null)
                return returns;

            double runLine = runWalls.Average(w => WallFacadeCoordinate(w, side));
            double alongMin;
            double alongMax;
            GetAlongExtent(runWalls, side, out alongMin, out alongMax);
            double touchTol = Math.Max(inset, 2.0);
            double alongTol = Math.Max(inset, 1.0);

            foreach (Wall w in blockWalls)
            {
                XYZ a;
                XYZ b;
                if (!TryGetWallEndpoints2D(w, out a, out b))
                    continue;

                bool horizontalSide = side == 0 || side == 2;
                if (!(horizontalSide ? IsVerticalWall(w) : IsHorizontalWall(w)))
                    continue;

                double along = horizontalSide ? 0.5 * (a.X + b.X) : 0.5 * (a.Y + b.Y);
                if (along < alongMin - alongTol || along > alongMax + alongTol)
                    continue;

                double devA;
                double devB;
                if (horizontalSide)
                {
                    devA = Math.Abs(a.Y - runLine);
                    devB = Math.Abs(b.Y - runLine);
                }
                else
                {
                    devA = Math.Abs(a.X - runLine);
                    devB = Math.Abs(b.X - runLine);
                }

                if (Math.Min(devA, devB) <= touchTol)
                    returns.Add(w);
            }

            // With more than two candidates, the walls nearest each end of the run come first. The
            // rest follow in side order up to 24 walls, and the result is re-sorted.
            if (returns.Count <= 2)
                return SortWallsAlongSide(returns, side);

            Wall startReturn = NearestReturnTo(returns, side, alongMin, runLine);
            Wall endReturn = NearestReturnTo(returns, side, alongMax, runLine);
            List<Wall> picked = new List<Wall>();
            if (startReturn != null)
                picked.Add(startReturn);
            if (endReturn != null && (startReturn == null || endReturn.Id != startReturn.Id))
                picked.Add(endReturn);

            foreach (Wall w in SortWallsAlongSide(returns, side))
            {
                if (picked.Any(p => p.Id == w.Id))
                    continue;

                picked.Add(w);
                if (picked.Count >= 24)
                    break;
            }

            return SortWallsAlongSide(picked, side);
        }

        /// <summary>
        /// The score is the distance from the target along the side plus the nearer endpoint's
        /// distance from the run line; the lowest score wins. For example, a wall 1 ft from the end
        /// that touches the line scores 1 and beats one at the end but 1.5 ft off the line.
        /// </summary>
        static Wall NearestReturnTo(List<Wall> walls, int side, double alongTarget, double runLine)
        {
            Wall best = null;
            double bestScore = double.MaxValue;
            foreach (Wall w in walls)
            {
                XYZ a;
                XYZ b;
                if (!TryGetWallEndpoints2D(w, out a, out b))
                    continue;

                bool horizontalSide = side == 0 || side == 2;
                double along = horizontalSide ? 0.5 * (a.X + b.X) : 0.5 * (a.Y + b.Y);
                double alongDist = Math.Abs(along - alongTarget);

                double devA;
                double devB;
                if (horizontalSide)
                {
                    devA = Math.Abs(a.Y - runLine);
                    devB = Math.Abs(b.Y - runLine);
                }
                else
                {
                    devA = Math.Abs(a.X - runLine);
                    devB = Math.Abs(b.X - runLine);
                }

                double score = alongDist + Math.Min(devA, devB);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = w;
                }
            }

            return best;
        }

        /// <summary>
        /// Half the width of the wall whose centre is nearest the given coordinate along the side,
        /// never below the fixed minimum. The minimum is also returned for an empty list or when
        /// Width can't be read.
        /// </summary>
        static double EndHalfThickness(List<Wall> walls, int side, double alongCoord)
        {
            double minHalf = 0.16404199475065617;
            if (walls == null || walls.Count == 0)
                return minHalf;

            Wall nearest = null;
            double bestDist = double.MaxValue;
            foreach (Wall w in walls)
            {
                double along = (side == 0 || side == 2) ? GetWallLineCenterX(w) : GetWallLineCenterY(w);
                double dist = Math.Abs(along - alongCoord);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    nearest = w;
                }
            }

            if (nearest == null)
                return minHalf;

            try
            {
                return Math.Max(minHalf, nearest.Width * 0.5);
            }
            catch
            {
                return minHalf;
            }
        }

        /// <summary>
        /// Both points start at the middle of the run on its average facade line and move outward
        /// by the near and far distances. The second is also shifted along +X or +Y. For example, a
        /// south run on Y = 10 from X 0 to 20 gives A = (10, 10 - near) and B = (10 + tail, 10 -
        /// far).
        /// </summary>
        static void GetRunDimPoints(
            List<Wall> openingWalls,
            List<Wall> refWalls,
            int side,
            out XYZ pointA,
            out XYZ pointB)
        {
            double near = AUTO_DIM_NEAR_OFFSET_FT;
            double far = AUTO_DIM_FAR_OFFSET_FT;
            XYZ outward = FacadeCardinalOutward(side);

            double alongMin;
            double alongMax;
            GetAlongExtent(openingWalls, side, out alongMin, out alongMax);
            double alongMid = 0.5 * (alongMin + alongMax);
            double lineCoord = openingWalls.Average(w => WallFacadeCoordinate(w, side));

            XYZ basePoint;
            if (side == 0 || side == 2)
                basePoint = new XYZ(alongMid, lineCoord, 0.0);
            else
                basePoint = new XYZ(lineCoord, alongMid, 0.0);

            pointA = basePoint + outward * near;
            pointB = basePoint + outward * far;

            XYZ alongDir = side == 0 || side == 2 ? new XYZ(1.0, 0.0, 0.0) : new XYZ(0.0, 1.0, 0.0);
            pointB = pointB + alongDir * AUTO_DIM_TAIL_FT;
        }

        /// <summary>
        /// The points sit outside the middle of the block's bounding edge for this side. The second
        /// is shifted by AUTO_DIM_TAIL_FT along the first reference wall's normal, which runs along
        /// the side when reference walls are perpendicular to it.
        /// </summary>
        static void GetSideDimPoints(
            List<Wall> sideWalls,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            out XYZ pointA,
            out XYZ pointB)
        {
            double near = AUTO_DIM_NEAR_OFFSET_FT;
            double far = AUTO_DIM_FAR_OFFSET_FT;
            double midX = (minX + maxX) * 0.5;
            double midY = (minY + maxY) * 0.5;

            switch (side)
            {
                case 0:
                    pointA = new XYZ(midX, minY - near, 0.0);
                    pointB = new XYZ(midX, minY - far, 0.0);
                    break;
                case 1:
                    pointA = new XYZ(maxX + near, midY, 0.0);
                    pointB = new XYZ(maxX + far, midY, 0.0);
                    break;
                case 2:
                    pointA = new XYZ(midX, maxY + near, 0.0);
                    pointB = new XYZ(midX, maxY + far, 0.0);
                    break;
                default:
                    pointA = new XYZ(minX - near, midY, 0.0);
                    pointB = new XYZ(minX - far, midY, 0.0);
                    break;
            }

            XYZ wallNormal = FirstWallNormal(sideWalls);
            pointB = pointB + wallNormal * AUTO_DIM_TAIL_FT;
        }

        /// <summary>
        /// Plan normal of the first wall: its direction turned 90° counter-clockwise. It expects a
        /// non-empty list whose first wall is straight.
        /// </summary>
        static XYZ FirstWallNormal(List<Wall> walls)
        {
            Line line = (walls[0].Location as LocationCurve).Curve as Line;
            XYZ dir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            dir = new XYZ(dir.X, dir.Y, 0.0).Normalize();
            XYZ normal = new XYZ(-dir.Y, dir.X, 0.0);
            if (normal.GetLength() >= TinyNumber)
                return normal.Normalize();
            return normal;
        }

        /// <summary>
        /// For south and north, returns vertical walls whose Y range reaches the bounding line
        /// within tol and whose X range overlaps the block's. East and west use the same test with
        /// the axes swapped. The result is sorted along the side.
        /// </summary>
        static List<Wall> GetPerpendicularReferenceWalls(
            List<Wall> walls,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double tol)
        {
            List<Wall> result = new List<Wall>();
            foreach (Wall w in walls)
            {
                if (side == 0 || side == 2)
                {
                    if (!IsVerticalWall(w))
                        continue;
                    double lineY = side == 0 ? minY : maxY;
                    if (!SpansY(w, lineY, tol))
                        continue;
                    if (OverlapsXRange(w, minX, maxX, tol))
                        result.Add(w);
                    continue;
                }

                if (!IsHorizontalWall(w))
                    continue;
                double lineX = side == 3 ? minX : maxX;
                if (!SpansX(w, lineX, tol) || !OverlapsYRange(w, minY, maxY, tol))
                    continue;
                result.Add(w);
            }

            return SortWallsAlongSide(result, side);
        }

        /// <summary>
        /// The outermost centreline among parallel walls overlapping the side's span defines the
        /// main line, and every candidate within FACADE_LINE_MATCH_TOL_FT of it is returned. The
        /// out values give that line in millimetres and the wall count; both stay 0 when nothing is
        /// found.
        /// </summary>
        static List<Wall> CollectMainFacadeWalls(
            List<Wall> walls,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double inset,
            out double mainWallLineMm,
            out int mainWallSegments)
        {
            mainWallLineMm = 0.0;
            mainWallSegments = 0;

            List<Wall> candidates = GetWallsParallelToSide(walls, side, minX, maxX, minY, maxY, inset);
            if (candidates.Count == 0)
            {
                candidates = GetWallsParallelToSide(
                    GetWallsNearBoundaryLine(walls, side, minX, maxX, minY, maxY, inset),
                    side,
                    minX,
                    maxX,
                    minY,
                    maxY,
                    inset);
            }

            if (candidates.Count == 0)
                return new List<Wall>();

            double outerLine = OuterFacadeCoordinate(candidates, side);
            mainWallLineMm = outerLine * FT_TO_MM;
            List<Wall> onLine = candidates
                .Where(w => WallOnFacadeLine(w, side, outerLine, FACADE_LINE_MATCH_TOL_FT))
                .ToList();
            mainWallSegments = onLine.Count;

            return SortWallsAlongSide(onLine, side);
        }

        /// <summary>
        /// Walls parallel to the side whose extent along it overlaps the block's range, widened by
        /// tol.
        /// </summary>
        static List<Wall> GetWallsParallelToSide(
            List<Wall> walls,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double tol)
        {
            List<Wall> result = new List<Wall>();
            foreach (Wall w in walls)
            {
                if (IsParallelToSide(w, side) && OverlapsSideSpan(w, side, minX, maxX, minY, maxY, tol))
                    result.Add(w);
            }

            return result;
        }

        /// <summary>
        /// Outermost centreline coordinate: lowest Y for south, highest Y for north, lowest X for
        /// west and highest X otherwise. Min and Max throw on an empty list, so callers pass at
        /// least one wall.
        /// </summary>
        static double OuterFacadeCoordinate(List<Wall> walls, int side)
        {
            switch (side)
            {
                case 0:
                    return walls.Min(w => GetWallLineCenterY(w));
                case 2:
                    return walls.Max(w => GetWallLineCenterY(w));
                case 3:
                    return walls.Min(w => GetWallLineCenterX(w));
                default:
                    return walls.Max(w => GetWallLineCenterX(w));
            }
        }

        /// <summary>
        /// Centreline midpoint Y for south and north, X for east and west. This is the coordinate
        /// that tells how far out a wall parallel to that side lies.
        /// </summary>
        static double WallFacadeCoordinate(Wall wall, int side)
        {
            if (side == 0 || side == 2)
                return GetWallLineCenterY(wall);
            return GetWallLineCenterX(wall);
        }

        static bool WallOnFacadeLine(Wall wall, int side, double lineCoord, double tol)
        {
            return Math.Abs(WallFacadeCoordinate(wall, side) - lineCoord) <= tol;
        }

        /// <summary>
        /// Side walls for south and north run along X; for east and west they run along Y.
        /// </summary>
        internal static bool IsParallelToSide(Wall wall, int side)
        {
            if (side == 0 || side == 2)
                return IsHorizontalWall(wall);
            return IsVerticalWall(wall);
        }

        static bool OverlapsSideSpan(Wall wall, int side, double minX, double maxX, double minY, double maxY, double tol)
        {
            if (side == 0 || side == 2)
                return OverlapsXRange(wall, minX, maxX, tol);
            return OverlapsYRange(wall, minY, maxY, tol);
        }

        /// <summary>
        /// Walls aligned with the side whose centre lies within tol of the block's bounding line
        /// for that side.
        /// </summary>
        static List<Wall> GetWallsNearBoundaryLine(
            List<Wall> walls,
            int side,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double tol)
        {
            List<Wall> result = new List<Wall>();
            foreach (Wall w in walls)
            {
                if (side == 0 || side == 2)
                {
                    if (IsHorizontalWallNearY(w, side == 0 ? minY : maxY, tol))
                        result.Add(w);
                }
                else if (IsVerticalWallNearX(w, side == 3 ? minX : maxX, tol))
                {
                    result.Add(w);
                }
            }

            return result;
        }

        /// <summary>
        /// Vertical means the size of the plan direction's Y component exceeds 0.9, which is within
        /// about 25.8 degrees of the Y axis. This is looser than the 5 degree filter used before
        /// blocks are built.
        /// </summary>
        internal static bool IsVerticalWall(Wall wall)
        {
            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null || !(lc.Curve is Line))
                return false;

            Line line = lc.Curve as Line;
            XYZ dir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            dir = new XYZ(dir.X, dir.Y, 0.0).Normalize();
            return Math.Abs(dir.Y) > 0.9;
        }

        /// <summary>
        /// Horizontal means the size of the X component exceeds 0.9, the same 25.8 degree band
        /// about the X axis.
        /// </summary>
        internal static bool IsHorizontalWall(Wall wall)
        {
            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null || !(lc.Curve is Line))
                return false;

            Line line = lc.Curve as Line;
            XYZ dir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            dir = new XYZ(dir.X, dir.Y, 0.0).Normalize();
            return Math.Abs(dir.X) > 0.9;
        }

        /// <summary>
        /// True when the wall's Y interval, widened by tol, contains y. For example, a wall from Y
        /// 2 to 20 with tol 3 spans Y = 0 because 2 ≤ 0 + 3.
        /// </summary>
        static bool SpansY(Wall wall, double y, double tol)
        {
            Line line = (wall.Location as LocationCurve).Curve as Line;
            double y0 = line.GetEndPoint(0).Y;
            double y1 = line.GetEndPoint(1).Y;
            double lo = Math.Min(y0, y1);
            double hi = Math.Max(y0, y1);
            return lo <= y + tol && hi >= y - tol;
        }

        static bool SpansX(Wall wall, double x, double tol)
        {
            Line line = (wall.Location as LocationCurve).Curve as Line;
            double x0 = line.GetEndPoint(0).X;
            double x1 = line.GetEndPoint(1).X;
            double lo = Math.Min(x0, x1);
            double hi = Math.Max(x0, x1);
            return lo <= x + tol && hi >= x - tol;
        }

        /// <summary>
        /// The wall's X range must meet [minX - tol, maxX + tol]. The wall is expected to have a
        /// straight location line.
        /// </summary>
        internal static bool OverlapsXRange(Wall wall, double minX, double maxX, double tol)
        {
            Line line = (wall.Location as LocationCurve).Curve as Line;
            double lo = Math.Min(line.GetEndPoint(0).X, line.GetEndPoint(1).X);
            double hi = Math.Max(line.GetEndPoint(0).X, line.GetEndPoint(1).X);
            return hi >= minX - tol && lo <= maxX + tol;
        }

        internal static bool OverlapsYRange(Wall wall, double minY, double maxY, double tol)
        {
            Line line = (wall.Location as LocationCurve).Curve as Line;
            double lo = Math.Min(line.GetEndPoint(0).Y, line.GetEndPoint(1).Y);
            double hi = Math.Max(line.GetEndPoint(0).Y, line.GetEndPoint(1).Y);
            return hi >= minY - tol && lo <= maxY + tol;
        }

        /// <summary>
        /// Unit outward vector per side. Any index other than 0, 1 or 2 is treated as west.
        /// </summary>
        internal static XYZ FacadeCardinalOutward(int atSide)
        {
            switch (atSide)
            {
                case 0: return new XYZ(0, -1, 0);
                case 1: return new XYZ(1, 0, 0);
                case 2: return new XYZ(0, 1, 0);
                default: return new XYZ(-1, 0, 0);
            }
        }

        /// <summary>
        /// Picks the straight wall with the most doors and windows, the longer one on a tie. The
        /// earlier wall wins exact ties, and the result is null when no wall is straight.
        /// </summary>
        internal static Wall SelectPreferredAlternateWall(List<Wall> openingWalls)
        {
            Wall best = null;
            int bestOpenings = -1;
            double bestLength = 0.0;
            foreach (Wall wall in openingWalls)
            {
                Line line = (wall.Location as LocationCurve)?.Curve as Line;
                if (line == null) continue;
                double len = line.Length;
                int openings = CountSupportedOpenings(wall);
                if (openings > bestOpenings || (openings == bestOpenings && len > bestLength))
                {
                    bestOpenings = openings;
                    bestLength = len;
                    best = wall;
                }
            }
            return best;
        }

        /// <summary>
        /// Counts hosted inserts in the door and window categories. FindInserts is asked for
        /// openings, shadows, embedded walls and shared embedded inserts, and the category test
        /// discards everything else.
        /// </summary>
        internal static int CountSupportedOpenings(Wall wall)
        {
            int count = 0;
            IList<ElementId> inserts = wall.FindInserts(true, true, true, true);
            if (inserts == null) return 0;

            foreach (ElementId id in inserts)
            {
                FamilyInstance fi = wall.Document.GetElement(id) as FamilyInstance;
                if (fi?.Category == null) continue;
                int cat = fi.Category.Id.IntegerValue;
                if (cat == (int)BuiltInCategory.OST_Doors || cat == (int)BuiltInCategory.OST_Windows)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Label used in summaries. An unknown index falls back to "Side" plus the number.
        /// </summary>
        internal static string SideName(int sideIndex)
        {
            switch (sideIndex)
            {
                case 0: return "South";
                case 1: return "East";
                case 2: return "North";
                case 3: return "West";
                default: return "Side " + sideIndex;
            }
        }

        /// <summary>
        /// Every pair of walls is tested with AreWallsConnected, so cost grows with the square of
        /// the wall count, and connected pairs are unioned. Blocks are ordered by their smallest
        /// centre X, then smallest centre Y. The flag is set when two blocks' boxes come within
        /// CONNECTED_BLOCK_TOLERANCE_FT. An exception returns false with every wall in one block
        /// and the flag set.
        /// </summary>
        internal static bool BuildOrthogonalBlocks(List<Wall> walls, out List<List<Wall>> blocks, out bool hasCollisionRisk)
        {
            blocks = new List<List<Wall>>();
            hasCollisionRisk = false;

            if (walls == null || walls.Count == 0)
                return false;

            try
            {
                int elementCount = walls.Count;
                UnionFindState uf;
                // Each wall starts as its own set, pointing to itself.
                uf.Parent = Enumerable.Range(0, elementCount).ToArray();

                for (int i = 0; i < elementCount; i++)
                {
                    for (int j = i + 1; j < elementCount; j++)
                    {
                        if (AreWallsConnected(walls[i], walls[j]))
                        {
                            UnionSets(i, j, ref uf);
                        }
                    }
                }

                // Walls are bucketed by the root of their set; each bucket becomes one block.
                Dictionary<int, List<Wall>> groups = new Dictionary<int, List<Wall>>();
                for (int i = 0; i < elementCount; i++)
                {
                    int root = FindSet(i, ref uf);
                    if (!groups.ContainsKey(root))
                        groups[root] = new List<Wall>();
                    groups[root].Add(walls[i]);
                }

                blocks = groups.Values
                    .OrderBy(g => g.Min(w => GetWallLineCenterX(w)))
                    .ThenBy(g => g.Min(w => GetWallLineCenterY(w)))
                    .ToList();

                if (blocks.Count > 1)
                {
                    for (int i = 0; i < blocks.Count; i++)
                    {
                        for (int j = i + 1; j < blocks.Count; j++)
                        {
                            if (BlockSeparation(blocks[i], blocks[j]) <= CONNECTED_BLOCK_TOLERANCE_FT)
                            {
                                hasCollisionRisk = true;
                            }
                        }
                    }
                }

                return blocks.Count > 0;
            }
            catch
            {
                blocks = new List<List<Wall>> { walls };
                hasCollisionRisk = true;
                return false;
            }
        }

        /// <summary>
        /// Repeatedly takes the first block under MIN_BLOCK_SPAN_FT on either axis and appends it
        /// to the nearest other block, if that block lies within max(2 ×
        /// CONNECTED_BLOCK_TOLERANCE_FT, 10 ft). Each merge restarts the scan, and the loop ends
        /// after a pass with no merge. The lists are copied first, so the caller's lists are not
        /// changed.
        /// </summary>
        static List<List<Wall>> MergeSmallBlocks(List<List<Wall>> blocks)
        {
            if (blocks == null || blocks.Count <= 1) return blocks ?? new List<List<Wall>>();

            List<List<Wall>> mergedBlocks = blocks
                .Where(b => b != null && b.Count > 0)
                .Select(b => new List<Wall>(b))
                .ToList();

            double mergeTolerance = Math.Max(CONNECTED_BLOCK_TOLERANCE_FT * 2.0, 10.0);
            bool changed = true;

            while (changed && mergedBlocks.Count > 1)
            {
                changed = false;

                for (int i = 0; i < mergedBlocks.Count; i++)
                {
                    double minX;
                    double maxX;
                    double minY;
                    double maxY;
                    string ignore;

                    if (!TryComputeBlockBounds(mergedBlocks[i], out minX, out maxX, out minY, out maxY, out ignore))
                        continue;

                    // Small noise clusters are merged into the nearest neighboring block.
                    if (maxX - minX >= MIN_BLOCK_SPAN_FT && maxY - minY >= MIN_BLOCK_SPAN_FT)
                        continue;

                    int nearestIndex = -1;
                    double nearestDistance = double.MaxValue;
                    for (int j = 0; j < mergedBlocks.Count; j++)
                    {
                        if (j == i) continue;
                        double separation = BlockSeparation(mergedBlocks[i], mergedBlocks[j]);
                        if (separation < nearestDistance)
                        {
                            nearestDistance = separation;
                            nearestIndex = j;
                        }
                    }

                    if (nearestIndex < 0 || nearestDistance > mergeTolerance)
                        continue;

                    mergedBlocks[nearestIndex].AddRange(mergedBlocks[i]);
                    // RemoveAt shifts the indices, so the scan breaks and starts a fresh pass.
                    mergedBlocks.RemoveAt(i);
                    changed = true;
                    break;
                }
            }

            return mergedBlocks
                .OrderBy(g => g.Min(w => GetWallLineCenterX(w)))
                .ThenBy(g => g.Min(w => GetWallLineCenterY(w)))
                .ToList();
        }

        /// <summary>
        /// Walls are connected when the boxes around their centrelines overlap within 0.01 ft,
        /// which also catches crossing walls, or when the centrelines come within
        /// WALL_CONNECT_TOLERANCE_FT.
        /// </summary>
        static bool AreWallsConnected(Wall a, Wall b)
        {
            double aMinX, aMaxX, aMinY, aMaxY;
            if (!TryGetWallBounds(a, out aMinX, out aMaxX, out aMinY, out aMaxY)) return false;

            double bMinX, bMaxX, bMinY, bMaxY;
            if (!TryGetWallBounds(b, out bMinX, out bMaxX, out bMinY, out bMaxY)) return false;

            if (BoundsOverlap(aMinX, aMaxX, aMinY, aMaxY, bMinX, bMaxX, bMinY, bMaxY, 0.01))
                return true;

            return WallDistance2D(a, b) <= WALL_CONNECT_TOLERANCE_FT;
        }

        /// <summary>
        /// Gap between two blocks' boxes. It is 0 when they overlap, the gap on one axis when the
        /// other axis overlaps, and otherwise the corner-to-corner distance. For example, dx 3 and
        /// dy 4 give 5. A block without bounds gives double.MaxValue.
        /// </summary>
        static double BlockSeparation(List<Wall> a, List<Wall> b)
        {
            double aMinX, aMaxX, aMinY, aMaxY;
            if (!TryGetBlockBounds(a, out aMinX, out aMaxX, out aMinY, out aMaxY))
                return double.MaxValue;

            double bMinX, bMaxX, bMinY, bMaxY;
            if (!TryGetBlockBounds(b, out bMinX, out bMaxX, out bMinY, out bMaxY))
                return double.MaxValue;

            double dx = 0.0;
            if (aMaxX < bMinX) dx = bMinX - aMaxX;
            else if (bMaxX < aMinX) dx = aMinX - bMaxX;

            double dy = 0.0;
            if (aMaxY < bMinY) dy = bMinY - aMaxY;
            else if (bMaxY < aMinY) dy = aMinY - bMaxY;

            if (dx <= 0.0 && dy <= 0.0) return 0.0;
            if (dx <= 0.0) return dy;
            if (dy <= 0.0) return dx;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Box around all straight walls' centrelines. Other walls are skipped, and false means
        /// none contributed.
        /// </summary>
        static bool TryGetBlockBounds(
            List<Wall> walls,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY)
        {
            minX = maxX = minY = maxY = 0.0;
            bool any = false;
            foreach (Wall w in walls)
            {
                double wMinX, wMaxX, wMinY, wMaxY;
                if (!TryGetWallBounds(w, out wMinX, out wMaxX, out wMinY, out wMaxY))
                    continue;

                if (!any)
                {
                    minX = wMinX;
                    maxX = wMaxX;
                    minY = wMinY;
                    maxY = wMaxY;
                    any = true;
                }
                else
                {
                    if (wMinX < minX) minX = wMinX;
                    if (wMaxX > maxX) maxX = wMaxX;
                    if (wMinY < minY) minY = wMinY;
                    if (wMaxY > maxY) maxY = wMaxY;
                }
            }

            return any;
        }

        /// <summary>
        /// Box around one straight centreline. Returns false, with zeros, for any other location.
        /// </summary>
        static bool TryGetWallBounds(
            Wall wall,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY)
        {
            minX = maxX = minY = maxY = 0.0;
            LocationCurve lc = wall.Location as LocationCurve;
            Line line = lc != null ? lc.Curve as Line : null;
            if (line == null)
                return false;

            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            minX = Math.Min(p0.X, p1.X);
            maxX = Math.Max(p0.X, p1.X);
            minY = Math.Min(p0.Y, p1.Y);
            maxY = Math.Max(p0.Y, p1.Y);
            return true;
        }

        /// <summary>
        /// Axis-aligned box overlap test, with each comparison widened by tol.
        /// </summary>
        static bool BoundsOverlap(
            double aMinX,
            double aMaxX,
            double aMinY,
            double aMaxY,
            double bMinX,
            double bMaxX,
            double bMinY,
            double bMaxY,
            double tol)
        {
            return aMinX <= bMaxX + tol
                && bMinX <= aMaxX + tol
                && aMinY <= bMaxY + tol
                && bMinY <= aMaxY + tol;
        }

        /// <summary>
        /// Smallest of four endpoint-to-endpoint and four endpoint-to-segment distances. For
        /// segments that don't cross, this equals their true minimum distance. The result is
        /// double.MaxValue when either wall isn't straight.
        /// </summary>
        static double WallDistance2D(Wall a, Wall b)
        {
            XYZ a0, a1, b0, b1;
            if (!TryGetWallEndpointsFlat(a, out a0, out a1) || !TryGetWallEndpointsFlat(b, out b0, out b1))
                return double.MaxValue;

            double d = double.MaxValue;
            d = Math.Min(d, a0.DistanceTo(b0));
            d = Math.Min(d, a0.DistanceTo(b1));
            d = Math.Min(d, a1.DistanceTo(b0));
            d = Math.Min(d, a1.DistanceTo(b1));
            d = Math.Min(d, DistancePointToSegment(a0, b0, b1));
            d = Math.Min(d, DistancePointToSegment(a1, b0, b1));
            d = Math.Min(d, DistancePointToSegment(b0, a0, a1));
            d = Math.Min(d, DistancePointToSegment(b1, a0, a1));
            return d;
        }

        /// <summary>
        /// Same as TryGetWallEndpoints2D, but with no minimum-length check.
        /// </summary>
        static bool TryGetWallEndpointsFlat(Wall wall, out XYZ a, out XYZ b)
        {
            a = b = null;
            LocationCurve lc = wall.Location as LocationCurve;
            Line line = lc != null ? lc.Curve as Line : null;
            if (line == null)
                return false;

            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            a = new XYZ(p0.X, p0.Y, 0.0);
            b = new XYZ(p1.X, p1.Y, 0.0);
            return true;
        }

        /// <summary>
        /// Projects p onto the segment and clamps the parameter to [0, 1]. For p (5, 3) and segment
        /// (0,0)–(10,0), t = 0.5 and the distance is 3. For p (-4, 3), t clamps to 0 and the
        /// distance is 5. A degenerate segment uses its start point.
        /// </summary>
        static double DistancePointToSegment(XYZ p, XYZ s0, XYZ s1)
        {
            XYZ seg = s1 - s0;
            double lenSq = seg.DotProduct(seg);
            if (lenSq < 1e-12)
                return p.DistanceTo(s0);

            double t = (p - s0).DotProduct(seg) / lenSq;
            t = Math.Max(0.0, Math.Min(1.0, t));
            XYZ closest = s0 + seg * t;
            return p.DistanceTo(closest);
        }

        /// <summary>
        /// When no custom type is available, the NewDimension overload without a type is used.
        /// </summary>
        static Dimension CreateDimension(
            Document doc,
            View view,
            Line line,
            ReferenceArray refs,
            DimensionType dimType)
        {
            if (dimType != null)
                return doc.Create.NewDimension(view, line, refs, dimType);

            return doc.Create.NewDimension(view, line, refs);
        }

        /// <summary>
        /// Returns an existing linear type matching either name, or duplicates the document's
        /// default linear type (or the first linear type found) under the primary name. Duplicate
        /// changes the document, so this must run inside an open transaction. Any exception yields
        /// null.
        /// </summary>
        static DimensionType GetOrCreateFullStackDimensionType(Document doc)
        {
            try
            {
                DimensionType existing = new FilteredElementCollector(doc)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .FirstOrDefault(dt =>
                        GalroLiaNamedIdentities.NameEqualsAny(
                            dt.Name,
                            new[] { FullStackDimensionTypeName, LegacyFullStackDimensionTypeName })
                        && dt.StyleType == DimensionStyleType.Linear);
                if (existing != null)
                {
                    // An existing type gets the narrow-mode setting applied again on every call.
                    CopyNoDimensionLockSettings(existing);
                    return existing;
                }

                ElementId defaultDimId = doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType);
                DimensionType baseType = doc.GetElement(defaultDimId) as DimensionType;
                if (baseType == null)
                {
                    baseType = new FilteredElementCollector(doc)
                        .OfClass(typeof(DimensionType))
                        .Cast<DimensionType>()
                        .FirstOrDefault(dt => dt.StyleType == DimensionStyleType.Linear);
                }

                if (baseType == null)
                    return null;

                DimensionType newType = baseType.Duplicate(FullStackDimensionTypeName) as DimensionType;
                if (newType == null) return null;
                CopyNoDimensionLockSettings(newType);
                return newType;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets DIM_NARROW_MODE to 1 when the type exposes it as a writable integer. Errors are
        /// swallowed, so the type is still returned.
        /// </summary>
        static void CopyNoDimensionLockSettings(DimensionType dimType)
        {
            if (dimType == null) return;
            try
            {
                Parameter narrowMode = dimType.get_Parameter(BuiltInParameter.DIM_NARROW_MODE);
                if (narrowMode != null
                    && !narrowMode.IsReadOnly
                    && narrowMode.StorageType == StorageType.Integer)
                {
                    narrowMode.Set(1);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The view-scoped collector returns only walls visible in the plan. Level, exterior wall
        /// function and straight location line are then checked for each wall.
        /// </summary>
        static List<Wall> GetWallsOnLevel(Document doc, ViewPlan plan, ElementId levelId)
        {
            List<Wall> walls = new List<Wall>();
            FilteredElementCollector col = new FilteredElementCollector(doc, plan.Id)
                .OfCategory(BuiltInCategory.OST_Walls)
                .WhereElementIsNotElementType();

            foreach (Wall w in col.OfType<Wall>())
            {
                if (w == null) continue;
                if (w.LevelId != levelId) continue;

                WallType wt = doc.GetElement(w.GetTypeId()) as WallType;
                if (wt == null || wt.Function != WallFunction.Exterior)
                    continue;

                LocationCurve lc = w.Location as LocationCurve;
                if (lc == null) continue;
                if (!(lc.Curve is Line)) continue;

                walls.Add(w);
            }

            return walls;
        }

        /// <summary>
        /// Splits walls into near-axis ones, which are returned, and the rest, which are only
        /// counted.
        /// </summary>
        static List<Wall> FilterOrthogonalExteriorWalls(List<Wall> walls, out int skippedNonOrthogonalWalls)
        {
            skippedNonOrthogonalWalls = 0;
            List<Wall> result = new List<Wall>();
            if (walls == null) return result;

            foreach (Wall w in walls)
            {
                if (IsOrthogonalHorizontalOrVertical(w))
                    result.Add(w);
                else
                    skippedNonOrthogonalWalls++;
            }

            return result;
        }

        /// <summary>
        /// A wall is near an axis when one component of its normalized plan direction is at least
        /// cos(5°) ≈ 0.9962 in size. A wall 10 degrees off axis has components 0.985 and 0.174 and
        /// is rejected.
        /// </summary>
        static bool IsOrthogonalHorizontalOrVertical(Wall wall)
        {
            Line line = ((wall != null ? wall.Location : null) as LocationCurve)?.Curve as Line;
            if (line == null) return false;

            XYZ draw = line.GetEndPoint(1) - line.GetEndPoint(0);
            draw = new XYZ(draw.X, draw.Y, 0.0);
            if (draw.GetLength() < ZeroEps) return false;
            draw = draw.Normalize();

            double cosTol = Math.Cos(MAX_ORTHOGONAL_ANGLE_DEG * (Math.PI / 180.0));
            bool nearHorizontal = Math.Abs(draw.X) >= cosTol;
            bool nearVertical = Math.Abs(draw.Y) >= cosTol;
            return nearHorizontal || nearVertical;
        }

        /// <summary>
        /// Box around the wall centrelines. The error string is set only for an empty list, and
        /// each wall is expected to have a straight location line.
        /// </summary>
        static bool TryComputeBlockBounds(
            List<Wall> wallsInBlock,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY,
            out string error)
        {
            minX = minY = maxX = maxY = 0.0;
            error = null;

            bool any = false;
            double lminX = 0.0;
            double lmaxX = 0.0;
            double lminY = 0.0;
            double lmaxY = 0.0;

            foreach (Wall w in wallsInBlock)
            {
                Line line = ((w.Location as LocationCurve)?.Curve as Line);

                XYZ p1 = line.GetEndPoint(0);
                XYZ p2 = line.GetEndPoint(1);

                double localMinX = Math.Min(p1.X, p2.X);
                double localMaxX = Math.Max(p1.X, p2.X);
                double localMinY = Math.Min(p1.Y, p2.Y);
                double localMaxY = Math.Max(p1.Y, p2.Y);

                if (!any)
                {
                    lminX = localMinX;
                    lmaxX = localMaxX;
                    lminY = localMinY;
                    lmaxY = localMaxY;
                    any = true;
                }
                else
                {
                    if (localMinX < lminX) lminX = localMinX;
                    if (localMaxX > lmaxX) lmaxX = localMaxX;
                    if (localMinY < lminY) lminY = localMinY;
                    if (localMaxY > lmaxY) lmaxY = localMaxY;
                }
            }

            if (!any)
            {
                error = "No wall geometry for bounding box.";
                return false;
            }

            minX = lminX;
            maxX = lmaxX;
            minY = lminY;
            maxY = lmaxY;
            return true;
        }

        /// <summary>
        /// True for a horizontal wall whose centreline midpoint lies within tol of lineY.
        /// </summary>
        static bool IsHorizontalWallNearY(Wall wall, double lineY, double tol)
        {
            Line line = (wall.Location as LocationCurve).Curve as Line;
            XYZ wallDir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            wallDir = new XYZ(wallDir.X, wallDir.Y, 0.0).Normalize();
            if (Math.Abs(wallDir.X) < 0.9) return false;
            double wallY = (line.GetEndPoint(0).Y + line.GetEndPoint(1).Y) * 0.5;
            return Math.Abs(wallY - lineY) <= tol;
        }

        /// <summary>
        /// True for a vertical wall whose centreline midpoint lies within tol of lineX.
        /// </summary>
        static bool IsVerticalWallNearX(Wall wall, double lineX, double tol)
        {
            Line line = (wall.Location as LocationCurve).Curve as Line;
            XYZ wallDir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            wallDir = new XYZ(wallDir.X, wallDir.Y, 0.0).Normalize();
            if (Math.Abs(wallDir.Y) < 0.9) return false;
            double wallX = (line.GetEndPoint(0).X + line.GetEndPoint(1).X) * 0.5;
            return Math.Abs(wallX - lineX) <= tol;
        }

        /// <summary>
        /// Midpoint Y of the straight centreline. It expects a LocationCurve whose curve is a Line.
        /// </summary>
        static double GetWallLineCenterY(Wall wall)
        {
            Line line = (wall.Location as LocationCurve).Curve as Line;
            return (line.GetEndPoint(0).Y + line.GetEndPoint(1).Y) * 0.5;
        }

        /// <summary>
        /// Midpoint X of the straight centreline, with the same expectation.
        /// </summary>
        static double GetWallLineCenterX(Wall wall)
        {
            Line line = (wall.Location as LocationCurve).Curve as Line;
            return (line.GetEndPoint(0).X + line.GetEndPoint(1).X) * 0.5;
        }

        /// <summary>
        /// Translates both endpoints by the same vector, keeping the line's length and direction.
        /// </summary>
        static Line OffsetLineAlongDirection(Line line, XYZ offset)
        {
            XYZ p1 = line.GetEndPoint(0) + offset;
            XYZ p2 = line.GetEndPoint(1) + offset;
            return Line.CreateBound(p1, p2);
        }

        /// <summary>
        /// Keeps the first record for each reference key. When the stable representation can't be
        /// produced, the key is the element id plus the record's point to six decimals. The caller
        /// re-sorts the result.
        /// </summary>
        static List<SideRefRecord> DeduplicateSideReferences(Document doc, List<SideRefRecord> refs)
        {
            // Deduplicate by stable reference string first.
            Dictionary<string, SideRefRecord> byStable = new Dictionary<string, SideRefRecord>();
            foreach (SideRefRecord r in refs)
            {
                if (r == null || r.Reference == null) continue;
                string stable;
                try
                {
                    stable = r.Reference.ConvertToStableRepresentation(doc);
                }
                catch
                {
                    stable = r.Reference.ElementId.IntegerValue.ToString()
                        + "|" + r.Point.X.ToString("F6")
                        + "|" + r.Point.Y.ToString("F6")
                        + "|" + r.Point.Z.ToString("F6");
                }

                if (!byStable.ContainsKey(stable))
                    byStable[stable] = r;
            }
            return byStable.Values.ToList();
        }

        /// <summary>
        /// Assigns each edge record to the nearest facade line of the opening walls, measured on Y
        /// for south and north and on X for east and west. Records further than four times
        /// max(FACADE_LINE_MATCH_TOL_FT, 0.5) from every line go to key -1, which sorts first. With
        /// no facade lines, all records form one group.
        /// </summary>
        static List<List<OpeningInsert>> GroupOpeningInserts(List<OpeningInsert> inserts, List<Wall> openingWalls, int side)
        {
            List<List<OpeningInsert>> groups = new List<List<OpeningInsert>>();
            if (inserts == null || inserts.Count == 0)
                return groups;

            List<double> facadeLines = GetFacadeLineCoordinates(openingWalls, side);
            if (facadeLines == null || facadeLines.Count == 0)
            {
                groups.Add(new List<OpeningInsert>(inserts));
                return groups;
            }

            Dictionary<int, List<OpeningInsert>> byLine = new Dictionary<int, List<OpeningInsert>>();
            double tol = Math.Max(FACADE_LINE_MATCH_TOL_FT, 0.5);
            foreach (OpeningInsert insert in inserts)
            {
                if (insert?.Point == null)
                    continue;

                double coord = (side == 0 || side == 2) ? insert.Point.Y : insert.Point.X;
                int bestIndex = 0;
                double bestDist = double.MaxValue;
                for (int i = 0; i < facadeLines.Count; i++)
                {
                    double dist = Math.Abs(coord - facadeLines[i]);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestIndex = i;
                    }
                }

                if (bestDist > tol * 4.0)
                    bestIndex = -1;

                if (!byLine.ContainsKey(bestIndex))
                    byLine[bestIndex] = new List<OpeningInsert>();
                byLine[bestIndex].Add(insert);
            }

            foreach (KeyValuePair<int, List<OpeningInsert>> kv in byLine.OrderBy(kv => kv.Key))
                groups.Add(kv.Value);

            if (groups.Count == 0)
                groups.Add(new List<OpeningInsert>(inserts));

            return groups;
        }

        /// <summary>
        /// Spread is the maximum minus the minimum of the records' projections on dir. Coinciding
        /// points count as spread; otherwise the spread must reach minSpread. A group with only
        /// null points returns false.
        /// </summary>
        static bool GroupHasSpreadAlong(List<OpeningInsert> group, XYZ dir, double minSpread)
        {
            if (group == null || group.Count == 0 || dir == null)
                return false;

            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (OpeningInsert insert in group)
            {
                if (insert?.Point == null)
                    continue;
                double along = insert.Point.DotProduct(dir);
                min = Math.Min(min, along);
                max = Math.Max(max, along);
            }

            if (min > max)
                return false;

            if (group.Count >= 1 && max - min < 1e-6)
                return true;

            return max - min >= minSpread;
        }

        /// <summary>
        /// Vertical planar faces of a wall's solid geometry, as dimension references.
        /// </summary>
        static List<SideRefRecord> BuildWallFaceRefs(Wall wall)
        {
            // ComputeReferences makes the faces carry references that dimensions can use. Only
            // solids at the top level of the wall geometry are read. A face is kept when its
            // normal's Z is within 0.01 of zero, and its Origin is later projected onto side0 for
            // ordering.
            List<SideRefRecord> result = new List<SideRefRecord>();
            Options options = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            };

            GeometryElement geometry = wall.get_Geometry(options);
            if (geometry == null)
                return result;

            foreach (GeometryObject obj in geometry)
            {
                Solid solid = obj as Solid;
                if (solid == null || solid.Faces.IsEmpty)
                    continue;

                foreach (Face face in solid.Faces)
                {
                    PlanarFace planar = face as PlanarFace;
                    if (planar == null || planar.Reference == null)
                        continue;

                    XYZ normal = planar.FaceNormal.Normalize();
                    if (Math.Abs(normal.Z) > 0.01)
                        continue;

                    result.Add(new SideRefRecord
                    {
                        Reference = planar.Reference,
                        Point = planar.Origin,
                        Direction = new XYZ(normal.X, normal.Y, 0.0).Normalize()
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Width is read from the family type, not the instance: window width, then door width,
        /// then a parameter named Width, and the first one stored as a double wins. 0 means
        /// unknown, and such openings yield no edge records.
        /// </summary>
        static double GetOpeningWidth(FamilyInstance fi)
        {
            FamilySymbol symbol = fi.Symbol;
            if (symbol == null) return 0.0;

            Parameter p = symbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH);
            if (p != null && p.StorageType == StorageType.Double)
                return p.AsDouble();

            p = symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH);
            if (p != null && p.StorageType == StorageType.Double)
                return p.AsDouble();

            p = symbol.LookupParameter("Width");
            if (p != null && p.StorageType == StorageType.Double)
                return p.AsDouble();

            return 0.0;
        }

        /// <summary>
        /// The non-orthogonal count is added only when the detail doesn't already mention it. Notes
        /// for sides without openings and for the crop region follow.
        /// </summary>
        static void ShowAutomaticCompleteDialog(ViewPlan floorPlan, string detail, bool openingsSkipped = false, int extraSidesSkipped = 0)
        {
            string message = string.IsNullOrEmpty(detail)
                ? "FullStack dimensions completed."
                : detail;

            if (extraSidesSkipped > 0)
            {
                if (detail == null || detail.IndexOf("Non-orthogonal", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    message += Environment.NewLine + "Non-orthogonal walls skipped: " + extraSidesSkipped + ".";
                }
            }

            if (openingsSkipped)
                message += Environment.NewLine + "Openings skipped on sides with no openings.";

            string warning = CropBoxNoticeIfNeeded(floorPlan);
            if (!string.IsNullOrEmpty(warning))
                message += Environment.NewLine + warning;

            TaskDialog.Show("FullStack Dim V3", message);
        }

        static string CropBoxNoticeIfNeeded(ViewPlan floorPlan)
        {
            if (!IsCropBoxLikelyHidingDimensions(floorPlan))
                return null;

            return "Note: crop/annotation crop may hide some dimensions.";
        }

        /// <summary>
        /// True when the crop box is active or the crop region is shown. It does not test whether
        /// any dimension actually lies outside the crop.
        /// </summary>
        static bool IsCropBoxLikelyHidingDimensions(ViewPlan floorPlan)
        {
            if (floorPlan.CropBoxActive)
                return true;

            Parameter crop = floorPlan.get_Parameter(BuiltInParameter.VIEWER_CROP_BOX_VISIBLE);
            if (crop != null && crop.AsInteger() == 1)
                return true;

            return false;
        }

        /// <summary>
        /// Draws a short detail line through the point along markerOutward and adds its curve
        /// reference to refs. It needs an open transaction. When no reference is obtained, nothing
        /// is added and the count is unchanged, so the fallback caller checks the list size.
        /// </summary>
        static void AppendRefArrayWithMarker(
            Document doc,
            View view,
            XYZ markerRefPoint,
            XYZ markerOutward,
            List<Reference> refs,
            ref int markerCount)
        {
            XYZ markerP = new XYZ(markerRefPoint.X, markerRefPoint.Y, 0.0);
            double sideLen = SIDE_MARKER_OPENING * 0.5;
            XYZ a = markerP - (markerOutward * sideLen);
            XYZ b = markerP + (markerOutward * sideLen);
            Line markerLine = Line.CreateBound(a, b);
            DetailCurve marker = doc.Create.NewDetailCurve(view, markerLine);
            if (marker != null
                && marker.GeometryCurve != null
                && marker.GeometryCurve.Reference != null)
            {
                ApplyFullStackMarkerLineStyle(doc, marker);
                refs.Add(marker.GeometryCurve.Reference);
                markerCount = markerCount + 1;
            }
        }

        /// <summary>
        /// Small detail lines used as fallback dimension references get a thin projection line style
        /// when one exists; otherwise they keep Revit's default line style.
        /// </summary>
        static void ApplyFullStackMarkerLineStyle(Document doc, DetailCurve marker)
        {
            // The style lookup runs again for every marker drawn.
            GraphicsStyle gs = GetOrCreateFullStackMarkerGraphicsStyle(doc);
            if (gs == null || marker == null) return;

            CurveElement ce = marker as CurveElement;
            if (ce == null) return;

            try
            {
                ce.LineStyle = gs;
            }
            catch
            {
                // ignore — default line style
            }
        }

        /// <summary>
        /// Only searches existing projection styles; nothing is created. A case-insensitive name
        /// containing Thin, Hairline or Fine wins, then one containing Light, and otherwise the
        /// result is null. The first hit in collector order is taken.
        /// </summary>
        static GraphicsStyle GetOrCreateFullStackMarkerGraphicsStyle(Document doc)
        {
            List<GraphicsStyle> candidates = new FilteredElementCollector(doc)
                .OfClass(typeof(GraphicsStyle))
                .Cast<GraphicsStyle>()
                .Where(gs => gs.GraphicsStyleType == GraphicsStyleType.Projection)
                .ToList();

            GraphicsStyle found = candidates.FirstOrDefault(gs =>
                gs.Name != null
                && (gs.Name.IndexOf("Thin", StringComparison.OrdinalIgnoreCase) >= 0
                    || gs.Name.IndexOf("Hairline", StringComparison.OrdinalIgnoreCase) >= 0
                    || gs.Name.IndexOf("Fine", StringComparison.OrdinalIgnoreCase) >= 0));
            if (found != null) return found;

            return candidates.FirstOrDefault(gs =>
                gs.Name != null
                && gs.Name.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Left/right references of a door or window, ordered along <paramref name="sideDir"/>.
        /// </summary>
        static bool TryGetOpeningFaceReferences(
            FamilyInstance fi,
            XYZ sideDir,
            out Reference outLeft,
            out Reference outRight)
        {
            // Tries the family's Left and Right references first, taking the first of each. They
            // are ordered along sideDir, or kept as returned when they can't be ordered. Next come
            // the widest pair among NotAReference references, then among StrongReference
            // references. A false result sends the caller to marker lines.
            outLeft = outRight = null;
            Reference r0 = GetOpeningInsertReference(
                fi,
                FamilyInstanceReferenceType.Left);
            Reference r1 = GetOpeningInsertReference(
                fi,
                FamilyInstanceReferenceType.Right);

            if (r0 != null && r1 != null)
            {
                if (!TryOrderReferencesByAlongSide(r0, r1, sideDir, out outLeft, out outRight))
                {
                    outLeft = r0;
                    outRight = r1;
                }

                return true;
            }

            if (TryPickFirstAndLastOrdered(
                    fi,
                    FamilyInstanceReferenceType.NotAReference,
                    sideDir,
                    out outLeft,
                    out outRight))
            {
                return true;
            }

            if (TryPickFirstAndLastOrdered(
                    fi,
                    FamilyInstanceReferenceType.StrongReference,
                    sideDir,
                    out outLeft,
                    out outRight))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Among all references of the same <paramref name="referenceType"/>, keep the
        /// pair with the largest gap along <paramref name="sideDir"/>.
        /// </summary>
        static bool TryPickFirstAndLastOrdered(
            FamilyInstance fi,
            FamilyInstanceReferenceType referenceType,
            XYZ sideDir,
            out Reference outLeft,
            out Reference outRight)
        {
            // Every pair is compared, so cost grows with the square of the reference count. Pairs
            // whose points can't be read, or that lie within 0.01 ft of each other along sideDir,
            // are skipped. The first pair with the largest spread wins.
            outLeft = outRight = null;
            IList<Reference> refs;
            try { refs = fi.GetReferences(referenceType); }
            catch { return false; }

            if (refs == null || refs.Count < 2)
                return false;

            double bestAlong = 0.0;
            Reference bestA = null;
            Reference bestB = null;
            for (int i = 0; i < refs.Count; i++)
            {
                for (int j = i + 1; j < refs.Count; j++)
                {
                    Reference ri = refs[i];
                    Reference rj = refs[j];
                    Reference a, b;
                    if (!TryOrderReferencesByAlongSide(ri, rj, sideDir, out a, out b))
                        continue;

                    double span = Math.Abs(
                        GetReferenceOpeningAlongSideFt(b).DotProduct(sideDir)
                        - GetReferenceOpeningAlongSideFt(a).DotProduct(sideDir));
                    if (span > bestAlong)
                    {
                        bestAlong = span;
                        bestA = a;
                        bestB = b;
                    }
                }
            }

            if (bestA == null || bestB == null)
                return false;

            outLeft = bestA;
            outRight = bestB;
            return true;
        }

        /// <summary>
        /// First reference of the requested type, or null when there is none or the call throws.
        /// </summary>
        static Reference GetOpeningInsertReference(
            FamilyInstance fi,
            FamilyInstanceReferenceType referenceType)
        {
            IList<Reference> refs;
            try { refs = fi.GetReferences(referenceType); }
            catch { return null; }

            if (refs == null || refs.Count == 0)
                return null;

            return refs[0];
        }

        /// <summary>
        /// Orders two references by the projection of their global points on sideDir, smaller
        /// first. It fails when either point is unavailable or the two lie within 0.01 ft along
        /// sideDir, such as 3.000 and 3.005.
        /// </summary>
        static bool TryOrderReferencesByAlongSide(
            Reference r0,
            Reference r1,
            XYZ sideDir,
            out Reference outLeft,
            out Reference outRight)
        {
            outLeft = outRight = null;
            if (r0 == null || r1 == null) return false;

            XYZ p0 = GetReferenceOpeningAlongSideFt(r0);
            XYZ p1 = GetReferenceOpeningAlongSideFt(r1);
            if (p0 == null || p1 == null) return false;

            double a0 = p0.DotProduct(sideDir);
            double a1 = p1.DotProduct(sideDir);
            if (Math.Abs(a1 - a0) < 0.01)
                return false;

            if (a0 <= a1)
            {
                outLeft = r0;
                outRight = r1;
            }
            else
            {
                outLeft = r1;
                outRight = r0;
            }
            return true;
        }

        /// <summary>
        /// <see cref="Reference.GlobalPoint"/> flattened to X/Y for dimensioning along the plan wall.
        /// </summary>
        static XYZ GetReferenceOpeningAlongSideFt(Reference r)
        {
            if (r == null) return null;
            // Any exception while reading the point, including one caused by a null point, returns
            // null, which makes ordering fail.
            try
            {
                XYZ g = r.GlobalPoint;
                return new XYZ(g.X, g.Y, 0.0);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Path compression: every index visited is pointed straight at its root. The recursion
        /// depth follows the chain length before compression.
        /// </summary>
        static int FindSet(int index, ref UnionFindState uf)
        {
            if (uf.Parent[index] != index)
                uf.Parent[index] = FindSet(uf.Parent[index], ref uf);
            return uf.Parent[index];
        }

        /// <summary>
        /// The root of b's set is attached under a's root. With no rank, chains can lengthen, and
        /// FindSet later shortens them.
        /// </summary>
        static void UnionSets(int a, int b, ref UnionFindState uf)
        {
            int rootA = FindSet(a, ref uf);
            int rootB = FindSet(b, ref uf);
            if (rootA != rootB)
                uf.Parent[rootB] = rootA;
        }

        /// <summary>
        /// A wall face reference with a point on the face and its horizontal unit normal. Point
        /// orders references along side0, and Direction filters faces.
        /// </summary>
        private class SideRefRecord
        {
            public Reference Reference { get; set; }
            public XYZ Point { get; set; }
            public XYZ Direction { get; set; }
        }

        /// <summary>
        /// One edge point of a door or window together with the instance. Each opening yields two
        /// of these.
        /// </summary>
        private class OpeningInsert
        {
            public XYZ Point { get; set; }
            public FamilyInstance Element { get; set; }
        }

        /// <summary>
        /// Restricts picks to walls. Any reference on an allowed element is accepted.
        /// </summary>
        private class WallSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Wall;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return true;
            }
        }

        /// <summary>
        /// Parent[i] equals i for a root. FindSet and UnionSets take the struct by ref.
        /// </summary>
        private struct UnionFindState
        {
            public int[] Parent;
        }
    }
}
