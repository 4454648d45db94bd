/*
 * Places exterior dimensions on a Revit floor plan, either automatically on four sides or through
 * guided picks on one to four sides. Execute checks that the active view is a plan, asks which
 * mode to use, and sends control to the automatic or the guided flow. The automatic flow gathers
 * the straight exterior walls on the plan's level, keeps the near-orthogonal ones, and groups them
 * into blocks. For each block it finds the bounding box and builds inputs for each of the four
 * sides. The guided flow takes walls, two points and an openings wall from the user for each side.
 * Both flows clear the V4 punch report first, then pass every side through the same chain of
 * TryCreateOneSideFromInputs overloads, each of which fills in default arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Creates 3-level exterior dimensions: overall / openings / wall segments.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        private const double OrthogonalWallToleranceDegrees = 5.0;

        /// <summary>Tolérance alignement face ouverture / mur extérieur.</summary>
        private const double TolEdgeAssign = 1.0;

        /// <summary>Minimum span (ft) when computing automatic bounding box.</summary>
        private const double MinBBoxSpan = 3.0;

        private const string FullStackDimensionTypeName = "GALROLIA FullStack Dimension";

        /// <summary>Ancien nom de famille type (migration silencieuse, plus d’AI côté utilisateur).</summary>
        private const string FullStackDimensionTypeNameLegacy = "AI FullStack Dimension";

        /// <summary>TaskDialog debug.</summary>
        private const bool ShowDebugDialogs = true;

        /// <summary>Fichier technique OpeningEnvelopeV3 : écrasé au remplacement ; sinon append (diagnostic persistant).</summary>
        private const string OpeningEnvelopeV3ReportFileName = "OpeningEnvelopeV3.txt";

        /// <summary>Diagnostic strictement v4 : OpeningPunchV4 (même comportement que V3 : overwrite au run, append lignes).</summary>
        private const string OpeningPunchesV4ReportFileName = "OpeningPunchesV4.txt";

        /// <summary>Fraction min. de la façade détectée : même principe que bMinVisible = 0.25 * sGlobal dans V3.</summary>
        private const double FacadeVisibilityMinFraction = 0.25;

        /// <summary>
        /// Choice returned by TryAskRunMode; Execute sends Automatic to ExecuteAutomaticFourSides
        /// and Guided to ExecuteGuided.
        /// </summary>
        private enum RunMode
        {
            Automatic,
            Guided
        }

        /// <summary>
        /// Entry point called by Revit: it checks the view, asks for the mode, then dispatches.
        /// Revit cancellation becomes Cancelled, and any other exception is copied into message,
        /// shown in a dialog and returned as Failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = RevitCommandUtils.GetUidoc(commandData);
            var doc = uidoc.Document;
            var activeView = doc.ActiveView;

            try
            {
                // Both flows need a ViewPlan, and the automatic flow reads its GenLevel, so other
                // view types are refused before any dialog or transaction.
                if (!(activeView is ViewPlan plan))
                {
                    TaskDialog.Show("FullStack Dim V2", "Run this command in a floor plan view.");
                    return Result.Failed;
                }

                // Closing the mode dialog without choosing ends the command as Cancelled before
                // anything in the model is touched.
                if (!TryAskRunMode(out var initialMode))
                    return Result.Cancelled;

                return initialMode == RunMode.Automatic
                    ? ExecuteAutomaticFourSides(doc, plan)
                    : ExecuteGuided(uidoc, doc, plan);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A user cancel that escapes either flow, such as Esc during a pick not caught
                // lower down, ends the command quietly instead of as a failure.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Filling message lets Revit report the error as well as the dialog shown on the
                // next line.
                message = ex.Message;
                TaskDialog.Show("FullStack Dim V2", ex.Message);
                return Result.Failed;
            }
        }

        private static bool TryAskRunMode(out RunMode mode)
        {
            // An out parameter must be assigned on every path, so Guided is only a placeholder
            // when the method returns false.
            mode = RunMode.Guided;

            var selector = new TaskDialog("FullStack Dim V2") { MainInstruction = "FullStack dimension mode" };
            selector.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Automatic — 4 exterior sides");
            selector.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Guided — 1 to 4 sides (manual picks)");

            switch (selector.Show())
            {
                case TaskDialogResult.CommandLink1:
                    mode = RunMode.Automatic;
                    return true;

                case TaskDialogResult.CommandLink2:
                    mode = RunMode.Guided;
                    return true;

                default:
                    // Any result other than the two command links, such as closing the dialog,
                    // counts as no choice.
                    return false;
            }
        }

        /// <summary>
        /// Runs every block of orthogonal exterior walls through four sides and records each skip,
        /// success or failure in one report. An empty wall set or no orthogonal walls returns
        /// Succeeded after a dialog, because having nothing to dimension is not an error.
        /// </summary>
        private static Result ExecuteAutomaticFourSides(Document doc, ViewPlan plan)
        {
            var level = plan.GenLevel;
            // A plan with no generating level gives no level id for the wall collection, so the
            // command stops as Failed.
            if (level == null)
            {
                TaskDialog.Show("FullStack Dim V2", "The active plan has no associated level.");
                return Result.Failed;
            }

            // The report file is reset before any side is processed, so it holds only this run's
            // diagnostic lines.
            ResetOpeningPunchesV4ReportFile();
            var walls = CollectExteriorStraightWalls(doc, plan, level.Id);
            if (walls.Count == 0)
            {
                TaskDialog.Show("FullStack Dim V2", "No straight exterior walls on this level.");
                return Result.Succeeded;
            }

            // This list holds the walls kept by the orthogonality filter; skippedOblique counts
            // the walls dropped and is written to the report when above zero.
            var nonOrthogonal = FilterApproximatelyOrthogonalWalls(walls, out var skippedOblique);
            if (nonOrthogonal.Count == 0)
            {
                TaskDialog.Show("FullStack Dim V2", "No orthogonal sides found. Use guided mode/manual dimensioning for angled walls.");
                return Result.Succeeded;
            }

            // If no partition is found, the fallback below treats all kept walls as one block
            // instead of giving up on the level.
            var partition = FullStackDimensionCommandV3.BuildOrthogonalBlocks(nonOrthogonal, out var clusterBlocks, out var multiBlockFacadeBlocks);
            if (!partition)
            {
                // Single unclassified pocket; keep all walls — do not drop the level.
                clusterBlocks = new List<List<Wall>> { nonOrthogonal };
                // Setting the flag adds the hint about guided dimensioning to the final report.
                multiBlockFacadeBlocks = true;
            }

            var report = new StringBuilder();
            report.AppendLine("FullStack Dim V2 — automatic");
            if (skippedOblique > 0)
                report.AppendLine("Non-orthogonal walls skipped: " + skippedOblique);

            // These totals add up over every block and side, whether or not the side succeeded.
            var realRefsTotal = 0;
            var markerRefsTotal = 0;
            var anySkippedOpeningInserts = false;
            var sideOkCount = 0;

            for (var bIdx = 0; bIdx < clusterBlocks.Count; bIdx++)
            {
                var blockWalls = clusterBlocks[bIdx];
                if (blockWalls == null || blockWalls.Count == 0)
                    continue;

                // If the bounding box fails for one block, only that block is skipped with its
                // reason, and the loop goes on to the others.
                if (!TryComputeBoundingBox(blockWalls, out var sMinX, out var sMaxX, out var sMinY, out var sMaxY, out var bboxErr))
                {
                    report.AppendLine("Block " + (bIdx + 1) + ": skipped — " + bboxErr);
                    continue;
                }

                var spanX = sMaxX - sMinX;
                var spanY = sMaxY - sMinY;
                // Both spans must reach MinBBoxSpan: a block 2.5 ft wide on X and 40 ft on Y is
                // still skipped.
                if (spanX < MinBBoxSpan || spanY < MinBBoxSpan)
                {
                    report.AppendLine("Block " + (bIdx + 1) + ": skipped — bounding span too small");
                    continue;
                }

                // Block headers and "(block n)" labels appear only when there is more than one
                // block, which keeps single-block reports short.
                if (clusterBlocks.Count > 1)
                    report.AppendLine("Block " + (bIdx + 1) + ":");

                // Side indexes 0 to 3 go to SideName and TryBuildAutomaticSideInputs, while i + 1
                // is passed as the side number, so sides are numbered 1 to 4 as in guided mode.
                for (var i = 0; i < 4; i++)
                {
                    var sideTitle = FullStackDimensionCommandV3.SideName(i);
                    var reportLabel = clusterBlocks.Count > 1 ? sideTitle + " (block " + (bIdx + 1) + ")" : sideTitle;

                    if (!TryBuildAutomaticSideInputs(blockWalls, i, sMinX, sMaxX, sMinY, sMaxY, out var walls4, out var pt1, out var pt2, out var openingsWalls, out var inputsDbg,
                            out var automaticSideError))
                    {
                        // The outputs may be null when input building fails, so the counts fall
                        // back to 0 for the report line.
                        var refsN = walls4?.Count ?? 0;
                        var opN = openingsWalls?.Count ?? 0;
                        report.AppendLine(reportLabel + ": skipped — " + automaticSideError + " (refs=" + refsN + ", openingsWalls=" + opN + ")");
                        if (!string.IsNullOrEmpty(inputsDbg))
                            report.AppendLine(inputsDbg);
                        continue;
                    }

                    if (!string.IsNullOrEmpty(inputsDbg))
                        report.AppendLine(inputsDbg);

                    // The whole block is passed as blockExteriorWalls, while in guided mode the
                    // selected walls fill that role.
                    var outcome = TryCreateOneSideFromInputs(doc, plan, i + 1, reportLabel, walls4, pt1, pt2, openingsWalls, blockWalls,
                        out var failMsgAuto, out var realUsed, out var markerUsed, out var skipOpenAuto, out var geomAuto);

                    // Reference counts and the skipped-insert flag are added up even when the side
                    // fails.
                    realRefsTotal += realUsed;
                    markerRefsTotal += markerUsed;
                    if (skipOpenAuto)
                        anySkippedOpeningInserts = true;

                    if (!string.IsNullOrEmpty(geomAuto))
                        report.AppendLine(reportLabel + " " + geomAuto);

                    if (outcome == Outcome.Success)
                    {
                        sideOkCount++;
                        report.AppendLine(reportLabel + ": created");
                    }
                    else
                    {
                        report.AppendLine(reportLabel + ": failed — " + (failMsgAuto ?? "could not create dimensions"));
                    }
                }
            }

            report.AppendLine();
            // Both branches show the completion message and return Succeeded, so a run that
            // created no side is still reported as completed.
            if (sideOkCount == 0)
            {
                report.AppendLine("FullStack dimensions: 0 sides created.");
                report.AppendLine("Opening refs — real: " + realRefsTotal + ", fallback markers: " + markerRefsTotal);
                if (multiBlockFacadeBlocks)
                    report.AppendLine("Multiple blocks may need guided dimensioning.");

                ShowCompletionMessage(plan, report.ToString(), anySkippedOpeningInserts, skippedOblique);
                return Result.Succeeded;
            }

            // This line gives the number of blocks processed, not the number of sides created.
            report.AppendLine("FullStack dimensions completed: " + clusterBlocks.Count + " block(s).");
            report.AppendLine("Opening refs — real: " + realRefsTotal + ", fallback markers: " + markerRefsTotal);
            if (multiBlockFacadeBlocks)
                report.AppendLine("Multiple blocks may need guided dimensioning.");

            ShowCompletionMessage(plan, report.ToString(), anySkippedOpeningInserts, skippedOblique);
            return Result.Succeeded;
        }

        /// <summary>
        /// Asks how many sides to dimension, then runs the guided picks side by side. It stops at
        /// the first side that is cancelled or fails, and the remaining sides are not asked. It
        /// returns Succeeded only if at least one side was created, and otherwise Cancelled, even
        /// after a failure dialog.
        /// </summary>
        private static Result ExecuteGuided(UIDocument uidoc, Document doc, ViewPlan plan)
        {
            if (!TryAskSideCount(out var sideCount))
                return Result.Cancelled;

            ResetOpeningPunchesV4ReportFile();
            var ok = 0;
            var realTotal = 0;
            var markerTotal = 0;
            var anySkippedInserts = false;
            // Side numbers start at 1 so they match the prompts ("Side 1 — ...") shown during
            // picking.
            for (var i = 1; i <= sideCount; i++)
            {
                var outcome = TryCreateOneGuidedSide(uidoc, doc, plan, i, out var failMsg, out var realUsed, out var markerUsed, out var skipOpenings);
                realTotal += realUsed;
                markerTotal += markerUsed;
                if (skipOpenings)
                    anySkippedInserts = true;

                if (outcome == Outcome.Success)
                {
                    ok++;
                    continue;
                }

                // A cancel, or a failure with no message, ends the loop without a dialog.
                if (outcome == Outcome.Cancelled || string.IsNullOrEmpty(failMsg))
                    break;

                // Guided mode only: invalid / incomplete cases use TaskDialog.
                TaskDialog.Show("FullStack Dim V2", failMsg);
                break;
            }

            if (ok > 0)
            {
                var report = new StringBuilder();
                report.AppendLine("FullStack V2 completed: " + ok + " side(s).");
                report.AppendLine("Opening refs — real: " + realTotal + ", fallback markers: " + markerTotal);
                // Zero is passed for skipped oblique walls because guided mode applies no
                // orthogonality filter.
                ShowCompletionMessage(plan, report.ToString(), anySkippedInserts, 0);
                return Result.Succeeded;
            }
            return Result.Cancelled;
        }

        private static bool TryAskSideCount(out int sideCount)
        {
            // Zero stands only when the dialog is dismissed, in which case the method returns
            // false.
            sideCount = 0;
            var selector = new TaskDialog("FullStack Dim V2")
            {
                MainInstruction = "How many sides do you want to dimension?"
            };
            selector.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "1 side");
            selector.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "2 sides");
            selector.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "3 sides");
            selector.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "4 sides");

            switch (selector.Show())
            {
                case TaskDialogResult.CommandLink1: sideCount = 1; return true;
                case TaskDialogResult.CommandLink2: sideCount = 2; return true;
                case TaskDialogResult.CommandLink3: sideCount = 3; return true;
                case TaskDialogResult.CommandLink4: sideCount = 4; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Collects the inputs for one side through four interactive picks in a fixed order: walls,
        /// first point, second point, openings wall. It then passes them to the shared creation
        /// routine. Fewer than two picked walls, or a null pick, returns Cancelled with no message;
        /// bad element types return Invalid with a message.
        /// </summary>
        private static Outcome TryCreateOneGuidedSide(
            UIDocument uidoc,
            Document doc,
            View activeView,
            int sideNumber,
            out string failMsg,
            out int realOpeningRefsUsed,
            out int fallbackMarkerRefsUsed,
            out bool openingsStackSkippedNoInserts)
        {
            failMsg = null;
            realOpeningRefsUsed = 0;
            fallbackMarkerRefsUsed = 0;
            openingsStackSkippedNoInserts = false;
            var sidePrefix = "Side " + sideNumber + " — ";

            try
            {
                var walls = uidoc.Selection.PickObjects(ObjectType.Element, new WallSelectionFilter(), sidePrefix + "Select 2 or more straight parallel walls for one exterior side, then click Finish");
                // Finishing with fewer than two walls is treated as a cancel, so ExecuteGuided
                // stops without an error dialog.
                if (walls == null || walls.Count < 2)
                    return Outcome.Cancelled;

                // Elements that are not walls are dropped here, so the count can fall below two
                // after the pick passed the check above.
                var wallList = walls.Select(r => doc.GetElement(r)).OfType<Wall>().ToList();
                if (wallList.Count < 2)
                {
                    failMsg = sidePrefix + "Select at least 2 valid walls.";
                    return Outcome.Invalid;
                }

                // The two points are passed on unchecked, and the shared routine decides how to
                // use them.
                var roughPt1 = uidoc.Selection.PickPoint(sidePrefix + "Pick first point near the outside of this side");
                var roughPt2 = uidoc.Selection.PickPoint(sidePrefix + "Pick second point roughly across the same side");

                // Only one openings wall is allowed per guided side, and it is wrapped in a
                // single-item list below.
                var openingRef = uidoc.Selection.PickObject(ObjectType.Element, new WallSelectionFilter(), sidePrefix + "Pick the wall containing openings for this side");
                if (openingRef == null)
                    return Outcome.Cancelled;

                if (!(doc.GetElement(openingRef.ElementId) is Wall openingsWall))
                {
                    failMsg = sidePrefix + "Selected element is not a wall.";
                    return Outcome.Invalid;
                }

                // The selected walls serve both as the side's walls and as the block walls. The
                // label comes from the trimmed prefix, for example "Side 2 —", and the geometry
                // debug text is thrown away.
                var outcome = TryCreateOneSideFromInputs(doc, activeView, sideNumber, sidePrefix.Trim(), wallList, roughPt1, roughPt2, new List<Wall> { openingsWall }, wallList,
                    out failMsg, out realOpeningRefsUsed, out fallbackMarkerRefsUsed, out openingsStackSkippedNoInserts, out _);
                return outcome;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Esc during any of the four picks lands here, so the side counts as
                // cancelled and the guided loop stops.
                return Outcome.Cancelled;
            }
        }

        /// <summary>
        /// Single-side creation shared by guided flow and automatic mode.
        /// </summary>
        private static Outcome TryCreateOneSideFromInputs(
            Document doc,
            View activeView,
            int sideNumber,
            string transactionLabel,
            List<Wall> walls,
            XYZ roughPt1,
            XYZ roughPt2,
            List<Wall> openingsWalls,
            List<Wall> blockExteriorWalls,
            out string failMsg,
            out int realOpeningRefsUsed,
            out int fallbackMarkerRefsUsed,
            out bool openingsStackSkippedNoInserts,
            out string geomDebug)
        {
            // Short form used by both flows: opening dimensions are always created, no V5 terminal
            // handoff is passed, and the created dimension ids are thrown away.
            return TryCreateOneSideFromInputs(doc, activeView, sideNumber, transactionLabel, walls, roughPt1, roughPt2, openingsWalls, blockExteriorWalls, true, null,
                out failMsg, out realOpeningRefsUsed, out fallbackMarkerRefsUsed, out openingsStackSkippedNoInserts, out _, out _, out geomDebug);
        }

        private static Outcome TryCreateOneSideFromInputs(
            Document doc,
            View activeView,
            int sideNumber,
            string transactionLabel,
            List<Wall> walls,
            XYZ roughPt1,
            XYZ roughPt2,
            List<Wall> openingsWalls,
            List<Wall> blockExteriorWalls,
            bool createOpeningDimensions,
            out string failMsg,
            out int realOpeningRefsUsed,
            out int fallbackMarkerRefsUsed,
            out bool openingsStackSkippedNoInserts,
            out ElementId wallChainDimensionId,
            out ElementId overallDimensionId,
            out string geomDebug)
        {
            // Passes null for the V5 terminal handoff, so the creation routine runs without V5
            // terminals.
            return TryCreateOneSideFromInputs(doc, activeView, sideNumber, transactionLabel, walls, roughPt1, roughPt2, openingsWalls, blockExteriorWalls, createOpeningDimensions, null,
                out failMsg, out realOpeningRefsUsed, out fallbackMarkerRefsUsed, out openingsStackSkippedNoInserts, out wallChainDimensionId, out overallDimensionId, out geomDebug);
        }

        private static Outcome TryCreateOneSideFromInputs(
            Document doc,
            View activeView,
            int sideNumber,
            string transactionLabel,
            List<Wall> walls,
            XYZ roughPt1,
            XYZ roughPt2,
            List<Wall> openingsWalls,
            List<Wall> blockExteriorWalls,
            bool createOpeningDimensions,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 v5Terminals,
            out string failMsg,
            out int realOpeningRefsUsed,
            out int fallbackMarkerRefsUsed,
            out bool openingsStackSkippedNoInserts,
            out ElementId wallChainDimensionId,
            out ElementId overallDimensionId,
            out string geomDebug)
        {
            // Passes one more null argument to the fullest overload, which does the actual
            // creation and fills every out value returned here.
            return TryCreateOneSideFromInputs(doc, activeView, sideNumber, transactionLabel, walls, roughPt1, roughPt2, openingsWalls, blockExteriorWalls, createOpeningDimensions, v5Terminals, null,
                out failMsg, out realOpeningRefsUsed, out fallbackMarkerRefsUsed, out openingsStackSkippedNoInserts, out wallChainDimensionId, out overallDimensionId, out geomDebug);
        }
    }
}
