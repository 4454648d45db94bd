/*
 * Creates overall dimensions on a plan view in one of two modes. Automatic mode takes the walls
 * from GetStraightExteriorWallsOnLevel, keeps the orthogonal ones, groups them into row blocks and
 * tries all four sides of each block. Manual mode asks how many sides to do, then for each side
 * has the user pick walls, two points and one opening wall. Both modes call AutoAcceptPopups
 * before any side is processed, and both send every side through the CreateOverallForSide overload
 * chain. They add up real opening refs and fallback markers and set a review flag when any side
 * used the terminal fallback, then pass these to ShowFullStackReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media.Effects;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using RevitAIPlugin.Utils;
using UIResult = Autodesk.Revit.UI.Result;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Only a plan with no level returns Failed. When no walls or no orthogonal walls are
        /// found, the user sees a dialog and the method returns Succeeded, so those cases do not
        /// count as command failures.
        /// </summary>
        private static UIResult ExecuteAutomatic(Autodesk.Revit.DB.Document doc, ViewPlan plan)
        {
            Level level = plan.GenLevel;
            if (level == null)
            {
                TaskDialog.Show("FullStack Dim V2", "The active plan has no associated level.");
                return Autodesk.Revit.UI.Result.Failed;
            }

            // Runs after the level check, so nothing is set up when the command exits early for a
            // plan without a level.
            AutoAcceptPopups();
            List<Autodesk.Revit.DB.Wall> orthogonalWalls =
                GetStraightExteriorWallsOnLevel(doc, plan, level.Id);

            if (orthogonalWalls.Count == 0)
            {
                TaskDialog.Show("FullStack Dim V2", "No straight exterior walls on this level.");
                return Autodesk.Revit.UI.Result.Succeeded;
            }

            // The out count holds how many walls were rejected here. It is printed in the report
            // header and also passed to ShowFullStackReport.
            List<Autodesk.Revit.DB.Wall> qualifiedWalls = GetOrthogonalWalls(
                orthogonalWalls,
                out int skippedAngledWalls);
            if (qualifiedWalls.Count == 0)
            {
                TaskDialog.Show("FullStack Dim V2", "No orthogonal sides found. Use guided mode/manual dimensioning for angled walls.");
                return Autodesk.Revit.UI.Result.Succeeded;
            }

            // When row extraction fails, the fallback sets hasIgnoredGroups to true. That adds the
            // "Multiple blocks may need guided dimensioning" line to the final report whether or
            // not any side was created.
            if (!TryGetConnectedOrthogonalRows(
                qualifiedWalls,
                out List<List<Autodesk.Revit.DB.Wall>> rowsToReference,
                out bool hasIgnoredGroups))
            {
                // The row extractor is conservative. If it cannot prove a row block, keep the
                // full orthogonal wall set as a single block.
                rowsToReference = new List<List<Autodesk.Revit.DB.Wall>> { qualifiedWalls };
                hasIgnoredGroups = true;
            }

            StringBuilder report = new StringBuilder();
            report.AppendLine("FullStack Dim V2 — automatic");
            if (skippedAngledWalls > 0)
            {
                report.AppendLine("Non-orthogonal walls skipped: " + skippedAngledWalls);
            }

            // These totals span every block and every side. Once any side reports a terminal
            // fallback, review stays true for the whole report.
            int totalRealOpeningRefs = 0;
            int totalFallbackMarkers = 0;
            bool review = false;
            int createdSideCount = 0;

            for (int blockIndex = 0; blockIndex < rowsToReference.Count; blockIndex++)
            {
                List<Autodesk.Revit.DB.Wall> row = rowsToReference[blockIndex];
                if (row == null || row.Count == 0)
                {
                    continue;
                }

                // A block whose extents cannot be computed is skipped with the error text and the
                // loop moves on, so one bad block does not stop the others.
                if (!TryComputeSpans(row, out double minX, out double maxX, out double minY, out double maxY, out string spanError))
                {
                    report.AppendLine("Block " + (blockIndex + 1) + ": skipped — " + spanError);
                    continue;
                }
                // Both extents must reach 3 in Revit internal units (feet), or the block is
                // skipped. For example, a block spanning 10 by 2.5 is rejected because its Y span
                // of 2.5 is under 3.
                if ((maxX - minX) < 3d || (maxY - minY) < 3d)
                {
                    report.AppendLine("Block " + (blockIndex + 1) + ": skipped — bounding span too small");
                    continue;
                }

                // Block headers and block-tagged side prefixes appear only when there is more than
                // one block. A single block reports plain side names.
                if (rowsToReference.Count > 1)
                {
                    report.AppendLine("Block " + (blockIndex + 1) + ":");
                }

                // sideIndex runs from 0 to 3 for GetSideName and TryPrepareSide, while
                // CreateOverallForSide receives sideIndex + 1. This matches manual mode, which
                // numbers sides from 1.
                for (int sideIndex = 0; sideIndex < 4; sideIndex++)
                {
                    string sideName = GetSideName(sideIndex);
                    string prefix = rowsToReference.Count > 1
                        ? sideName + " (block " + (blockIndex + 1) + ")"
                        : sideName;

                    // TryPrepareSide supplies the references, the two placement points and the
                    // opening walls for this side of the block's bounding box. On failure some
                    // outputs may be null, which is why the counts below are null-guarded.
                    if (!TryPrepareSide(row, sideIndex, minX, maxX, minY, maxY,
                            out var v5Refs, out var v5PStart, out var v5PEnd,
                            out var v5OpeningsList,
                            out string v5DetailSection, out string v5Error))
                    {
                        int refsCount = v5Refs != null ? v5Refs.Count : 0;
                        int openingsCount = v5OpeningsList != null ? v5OpeningsList.Count : 0;
                        report.AppendLine(prefix + ": skipped — " + v5Error
                            + " (refs=" + refsCount + ", openingsWalls=" + openingsCount + ")");
                        // The detail section is printed in both branches, so a skipped side still
                        // shows its diagnostics under the skip line.
                        if (!string.IsNullOrEmpty(v5DetailSection))
                            report.AppendLine(v5DetailSection);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(v5DetailSection))
                            report.AppendLine(v5DetailSection);

                        // The row is passed as checkWalls. This overload discards the created
                        // dimension ids and forwards with captureTerminalAttachments true and no
                        // terminal handoff.
                        SideOutcome v5Outcome = CreateOverallForSide(
                            doc, plan, sideIndex + 1, prefix, v5Refs, v5PStart, v5PEnd,
                            v5OpeningsList, row,
                            out string v5OverallError, out int v5RealOpeningRefCount, out int v5FallbackMarkerCount,
                            out bool v5UsedTerminalFallback, out string v5SideNote);

                        // Counts are added even when the outcome is not Created, so the totals can
                        // include refs from sides that later failed.
                        totalRealOpeningRefs += v5RealOpeningRefCount;
                        totalFallbackMarkers += v5FallbackMarkerCount;
                        if (v5UsedTerminalFallback)
                        {
                            review = true;
                        }
                        if (!string.IsNullOrEmpty(v5SideNote))
                        {
                            report.AppendLine(prefix + " " + v5SideNote);
                        }

                        if (v5Outcome == SideOutcome.Created)
                        {
                            createdSideCount++;
                            report.AppendLine(prefix + ": created");
                        }
                        else
                        {
                            // A side that reaches creation but returns any outcome other than
                            // Created is reported as failed. If no error text came back, a generic
                            // message is used.
                            report.AppendLine(prefix + ": failed — "
                                + (v5OverallError ?? "could not create dimensions"));
                        }
                    }
                }
            }

            report.AppendLine();
            // Both branches show the report and return Succeeded. They differ only in the
            // headline, so a run that created zero sides is still not a command failure.
            if (createdSideCount == 0)
            {
                report.AppendLine("FullStack dimensions: 0 sides created.");
                report.AppendLine("Opening refs — real: " + totalRealOpeningRefs
                    + ", fallback markers: " + totalFallbackMarkers);
                if (hasIgnoredGroups)
                {
                    report.AppendLine("Multiple blocks may need guided dimensioning.");
                }

                ShowFullStackReport(plan, report.ToString(), review, skippedAngledWalls);
                return Autodesk.Revit.UI.Result.Succeeded;
            }

            // This count is the number of entries in rowsToReference, including blocks skipped
            // above. It is not the number of created sides.
            report.AppendLine("FullStack dimensions completed: " + rowsToReference.Count + " block(s).");
            report.AppendLine("Opening refs — real: " + totalRealOpeningRefs
                + ", fallback markers: " + totalFallbackMarkers);
            if (hasIgnoredGroups)
            {
                report.AppendLine("Multiple blocks may need guided dimensioning.");
            }

            ShowFullStackReport(plan, report.ToString(), review, skippedAngledWalls);
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Returns Cancelled when the side-count dialog is dismissed, and also when no side was
        /// created. Returns Succeeded only after at least one side was created.
        /// </summary>
        private static UIResult ExecuteManual(
            UIDocument uidoc,
            Autodesk.Revit.DB.Document doc,
            ViewPlan plan)
        {
            if (!TryAskHowManySides(out int sideCount))
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            AutoAcceptPopups();
            int created = 0;
            int totalRealOpeningRefs = 0;
            int totalFallbackMarkers = 0;
            bool review = false;

            // Sides are handled in order and the loop ends at the first side that is not Created.
            // If the user asks for 3 sides and cancels on side 2, only side 1 is kept.
            for (int i = 1; i <= sideCount; i++)
            {
                SideOutcome sideResult = CreateOverallOnSelectedSide(
                    uidoc,
                    doc,
                    plan,
                    i,
                    out string errorMessage,
                    out int realOpeningRefs,
                    out int fallbackMarkers,
                    out bool usedTerminalFallback);

                totalRealOpeningRefs += realOpeningRefs;
                totalFallbackMarkers += fallbackMarkers;
                if (usedTerminalFallback)
                {
                    review = true;
                }

                if (sideResult == SideOutcome.Created)
                {
                    created++;
                    continue;
                }

                // An error dialog is shown only for a non-cancel outcome that has a message. A
                // cancel, or a failure without a message, ends the loop silently through the break
                // below.
                if (sideResult != SideOutcome.Cancelled &&
                    !string.IsNullOrEmpty(errorMessage))
                {
                    TaskDialog.Show("FullStack Dim V2", errorMessage);
                    break;
                }

                break;
            }

            // The report is built only when something was created. The skipped-wall count is
            // passed as 0 because manual mode does not filter angled walls.
            if (created > 0)
            {
                StringBuilder reportBuilder = new StringBuilder();
                reportBuilder.AppendLine("FullStack V2 completed: " + created + " side(s).");
                reportBuilder.AppendLine("Opening refs — real: " + totalRealOpeningRefs
                    + ", fallback markers: " + totalFallbackMarkers);
                ShowFullStackReport(plan, reportBuilder.ToString(), review, 0);
                return Autodesk.Revit.UI.Result.Succeeded;
            }

            // This is reached when nothing was created, including after a failure dialog, so such
            // a run ends as Cancelled rather than Failed.
            return Autodesk.Revit.UI.Result.Cancelled;
        }

        /// <summary>
        /// Maps the four command links to 1–4 sides. Any other dialog result, such as closing the
        /// dialog, returns false and leaves sideCount at 0.
        /// </summary>
        private static bool TryAskHowManySides(out int sideCount)
        {
            sideCount = 0;
            TaskDialog dialog = new TaskDialog("FullStack Dim V2")
            {
                MainInstruction = "How many sides do you want to dimension?"
            };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "1 side");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "2 sides");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "3 sides");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "4 sides");
            TaskDialogResult selected = dialog.Show();
            switch (selected)
            {
                case TaskDialogResult.CommandLink1:
                    sideCount = 1;
                    return true;
                case TaskDialogResult.CommandLink2:
                    sideCount = 2;
                    return true;
                case TaskDialogResult.CommandLink3:
                    sideCount = 3;
                    return true;
                case TaskDialogResult.CommandLink4:
                    sideCount = 4;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Collects one side through three picks in a fixed order: the walls, two points, then the
        /// opening wall. Pressing Escape at any pick raises OperationCanceledException, which
        /// becomes Cancelled for the caller.
        /// </summary>
        private static SideOutcome CreateOverallOnSelectedSide(
            UIDocument uidoc,
            Autodesk.Revit.DB.Document doc,
            View dimensionView,
            int sideIndex,
            out string errorMessage,
            out int realOpeningRefCount,
            out int fallbackMarkerCount,
            out bool usedTerminalFallback)
        {
            errorMessage = null;
            realOpeningRefCount = 0;
            fallbackMarkerCount = 0;
            usedTerminalFallback = false;
            string prefix = "Side " + sideIndex + " — ";
            try
            {
                // WallSelectionFilter limits picking to elements it accepts. Straightness is only
                // checked afterwards, in the filtering step below.
                IList<Reference> refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new WallSelectionFilter(),
                    prefix + "Select 2 or more straight parallel walls for one exterior side, then click Finish");
                // Finishing with fewer than two picked elements counts as Cancelled, not Failed,
                // so ExecuteManual ends quietly without an error dialog.
                if (refs == null || refs.Count < 2)
                {
                    return SideOutcome.Cancelled;
                }

                // Picks that do not resolve to a Wall, or whose wall fails IsStraight, are
                // dropped. Two curved walls plus one straight wall leave one wall and lead to the
                // Failed branch below.
                List<Autodesk.Revit.DB.Wall> pickedWalls = refs
                    .Select(r => doc.GetElement(r.ElementId) as Autodesk.Revit.DB.Wall)
                    .Where(w => w != null && IsStraight(w))
                    .ToList();

                if (pickedWalls.Count < 2)
                {
                    errorMessage = prefix + "Select at least 2 valid walls.";
                    return SideOutcome.Failed;
                }

                // The two picked points become pStart and pEnd for CreateOverallForSide, in the
                // order they were picked.
                XYZ pointOne = uidoc.Selection.PickPoint(prefix + "Pick first point near the outside of this side");
                XYZ pointTwo = uidoc.Selection.PickPoint(prefix + "Pick second point roughly across the same side");
                Reference openingRef = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new WallSelectionFilter(),
                    prefix + "Pick the wall containing openings for this side");
                if (openingRef == null)
                {
                    return SideOutcome.Cancelled;
                }
                // The filtered pick is still re-checked as a Wall, because only a Wall can go into
                // the single-item opening-wall list.
                Autodesk.Revit.DB.Wall openingWall = doc.GetElement(openingRef.ElementId) as Autodesk.Revit.DB.Wall;
                if (openingWall == null)
                {
                    errorMessage = prefix + "Selected element is not a wall.";
                    return SideOutcome.Failed;
                }

                // Trim removes the trailing space so the prefix reads "Side N —". The picked walls
                // serve both as the dimensioned walls and as checkWalls, and the skip reason is
                // discarded.
                SideOutcome createResult = CreateOverallForSide(
                    doc,
                    dimensionView,
                    sideIndex,
                    prefix.Trim(),
                    pickedWalls,
                    pointOne,
                    pointTwo,
                    new List<Autodesk.Revit.DB.Wall> { openingWall },
                    pickedWalls,
                    out errorMessage,
                    out realOpeningRefCount,
                    out fallbackMarkerCount,
                    out usedTerminalFallback,
                    out _);
                return createResult;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return SideOutcome.Cancelled;
            }
        }

        /// <summary>
        /// Shortest overload: it turns on terminal attachment capture, passes no handoff and
        /// discards both created dimension ids.
        /// </summary>
        private static SideOutcome CreateOverallForSide(
            Autodesk.Revit.DB.Document doc,
            View dimensionView,
            int sideIndex,
            string prefix,
            List<Autodesk.Revit.DB.Wall> walls,
            XYZ pStart,
            XYZ pEnd,
            List<Autodesk.Revit.DB.Wall> openingWalls,
            List<Autodesk.Revit.DB.Wall> checkWalls,
            out string errorMessage,
            out int realOpeningRefCount,
            out int fallbackMarkerCount,
            out bool usedTerminalFallback,
            out string skipReason)
        {
            return CreateOverallForSide(doc, dimensionView,
                sideIndex, prefix, walls, pStart, pEnd, openingWalls, checkWalls,
                captureTerminalAttachments: true, terminalHandoff: null,
                out errorMessage, out realOpeningRefCount, out fallbackMarkerCount, out usedTerminalFallback,
                out _, out _, out skipReason);
        }

        /// <summary>
        /// Adds a null terminal handoff to the given arguments and forwards everything else
        /// unchanged to the overload that takes a handoff.
        /// </summary>
        private static SideOutcome CreateOverallForSide(
            Autodesk.Revit.DB.Document doc,
            View dimensionView,
            int sideIndex,
            string prefix,
            List<Autodesk.Revit.DB.Wall> walls,
            XYZ pStart,
            XYZ pEnd,
            List<Autodesk.Revit.DB.Wall> openingWalls,
            List<Autodesk.Revit.DB.Wall> checkWalls,
            bool captureTerminalAttachments,
            out string errorMessage,
            out int realOpeningRefCount,
            out int fallbackMarkerCount,
            out bool usedTerminalFallback,
            out ElementId createdEndsDimensionId,
            out ElementId createdOpeningsDimensionId,
            out string skipReason)
        {
            return CreateOverallForSide(
                doc,
                dimensionView,
                sideIndex,
                prefix,
                walls,
                pStart,
                pEnd,
                openingWalls,
                checkWalls,
                captureTerminalAttachments,
                terminalHandoff: null,
                out errorMessage,
                out realOpeningRefCount,
                out fallbackMarkerCount,
                out usedTerminalFallback,
                out createdEndsDimensionId,
                out createdOpeningsDimensionId,
                out skipReason);
        }

        /// <summary>
        /// Adds the default FullStackSidePlacementContext and forwards to the overload that takes a
        /// placement context. The creation work happens there.
        /// </summary>
        private static SideOutcome CreateOverallForSide(
            Autodesk.Revit.DB.Document doc,
            View dimensionView,
            int sideIndex,
            string prefix,
            List<Autodesk.Revit.DB.Wall> walls,
            XYZ pStart,
            XYZ pEnd,
            List<Autodesk.Revit.DB.Wall> openingWalls,
            List<Autodesk.Revit.DB.Wall> checkWalls,
            bool captureTerminalAttachments,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 terminalHandoff,
            out string errorMessage,
            out int realOpeningRefCount,
            out int fallbackMarkerCount,
            out bool usedTerminalFallback,
            out ElementId createdEndsDimensionId,
            out ElementId createdOpeningsDimensionId,
            out string skipReason)
        {
            return CreateOverallForSide(
                doc, dimensionView, sideIndex, prefix, walls, pStart, pEnd, openingWalls,
                checkWalls, captureTerminalAttachments, terminalHandoff, default(FullStackSidePlacementContext),
                out errorMessage, out realOpeningRefCount, out fallbackMarkerCount, out usedTerminalFallback,
                out createdEndsDimensionId, out createdOpeningsDimensionId, out skipReason);
        }
    }
}
