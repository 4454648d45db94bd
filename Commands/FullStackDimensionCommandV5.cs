/*
 * Runs an interactive command that dimensions one exterior side of a floor plan. The user picks at
 * least two chain walls, then one or more opening walls, then two rough points outside that side.
 * Helper methods turn those picks into a shared wall direction, station and outward axes, and a
 * corrected baseline. All dimension creation happens inside one transaction group, which is rolled
 * back unless both the wall-chain and overall dimensions succeed. Diagnostics collect in a
 * StringBuilder that is flushed to a temp-folder text file at several stages and written again in
 * the finally block, so the log survives cancellation and exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using AppOperationCanceledExceptionFullStackV5 = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace RevitAIPlugin.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        private const double WallChainOffsetFtV5 = 1.25;
        private const double OverallOffsetFtV5 = 2.0;
        private const double BaseClearanceFtV5 = 0.25;
        /// <summary>
        /// Name of the diagnostic file that Execute writes under the RevitAIPlugin subfolder of the
        /// user's temp path.
        /// </summary>
        private const string ReportFileName = "FullStackV5.txt";
        private const long SouthCurvedWallConfirmElementIdV5 = 3554546L;
        private const long CurtainReferenceOwnershipElementIdV5 = 3555473L;
        /// <summary>
        /// Options for reading geometry without a view: references are computed so dimensions can
        /// attach to the returned faces and edges, hidden objects are included, and fine detail is
        /// requested.
        /// </summary>
        private static Options CreateReferenceGeometryOptions()
        {
            return new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true,
                DetailLevel = ViewDetailLevel.Fine
            };
        }

        /// <summary>
        /// View-bound variant: the geometry follows the given view, non-visible objects are left
        /// out, and references are still computed for dimensioning.
        /// </summary>
        private static Options CreateViewGeometryOptions(View view)
        {
            return new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                View = view
            };
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // CreateDirectory does nothing if the folder already exists, so repeated runs reuse
            // the same log location.
            string diagDir = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            Directory.CreateDirectory(diagDir);
            string logPath = Path.Combine(diagDir, ReportFileName);
            StringBuilder diagnostics = new StringBuilder();

            // Starts the file fresh each run. Write failures are swallowed so a locked or
            // unwritable log never stops the command, and the same header is also kept in the
            // builder for the final write.
            try { File.WriteAllText(logPath, "Full Stack V5 started" + Environment.NewLine + "Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine, Encoding.UTF8); } catch { }

            diagnostics.AppendLine("Full Stack V5 started");
            diagnostics.AppendLine("Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            UIDocument uidoc = null;
            Document doc = null;
            View activeView = null;

            try
            {
                uidoc = RevitAIPlugin.Shared.RevitCommandUtils.GetUidoc(commandData);
                doc = uidoc.Document;
                activeView = doc.ActiveView;

                diagnostics.AppendLine("Document=" + (doc != null ? doc.Title : ""));
                diagnostics.AppendLine("ActiveView=" + (activeView != null ? activeView.Name : ""));

                ViewPlan plan = activeView as ViewPlan;
                // Dimensions are created in the plan, so any other active view type stops the
                // command before any selection is asked for.
                if (plan == null)
                {
                    diagnostics.AppendLine("Failure=active view is not a ViewPlan");
                    TaskDialog.Show("Full Stack V5", "Run this command in a floor plan view.");
                    return Result.Failed;
                }

                // Both wall picks use the same wall filter. Pressing Escape makes Revit throw its
                // OperationCanceledException, which is handled in the catch below.
                IList<Reference> refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new WallSelectionFilterV5(),
                    "Select 2 or more straight parallel walls for one exterior side");

                // Fewer than two picked references counts as cancellation, while fewer than two
                // references that resolve to walls is reported as a failure below.
                if (refs == null || refs.Count < 2) return Result.Cancelled;

                List<Wall> selectedChainWalls = new List<Wall>();
                foreach (Reference r in refs)
                {
                    // References whose element is not a Wall are silently dropped.
                    Wall w = doc.GetElement(r) as Wall;
                    if (w != null)
                        selectedChainWalls.Add(w);
                }

                if (selectedChainWalls.Count < 2)
                {
                    TaskDialog.Show("Full Stack V5", "Select at least 2 valid walls.");
                    return Result.Failed;
                }

                AppendChainWallSelectionDiagnosticV5(logPath, diagnostics, selectedChainWalls);

                // Ids are joined in list order, for example "101,205,317", so the before and after
                // strings can be compared exactly.
                string chainIdsBefore = string.Join(",", selectedChainWalls.Select(w => w.Id.Value));
                diagnostics.AppendLine("chainWallCount=" + selectedChainWalls.Count);
                diagnostics.AppendLine("chainWallIdsBeforeOpeningSelection=" + chainIdsBefore);
                FlushDiagnosticFileV5(logPath, diagnostics);

                IList<Reference> openingRefs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new WallSelectionFilterV5(),
                    "Select opening wall(s) for this side (diagnostic integrity check)");

                // At least one opening wall is required; an empty pick is treated as cancellation.
                if (openingRefs == null || openingRefs.Count < 1) return Result.Cancelled;

                List<Wall> openingWalls = new List<Wall>();
                foreach (Reference r in openingRefs)
                {
                    Wall w = doc.GetElement(r) as Wall;
                    if (w != null) openingWalls.Add(w);
                }

                string chainIdsAfter = string.Join(",", selectedChainWalls.Select(w => w.Id.Value));
                string openingIds = string.Join(",", openingWalls.Select(w => w.Id.Value));
                diagnostics.AppendLine("openingWallCount=" + openingWalls.Count);
                diagnostics.AppendLine("openingWallIds=" + openingIds);
                diagnostics.AppendLine("chainWallIdsAfterOpeningSelection=" + chainIdsAfter);
                // The comparison is ordinal, so any difference in members or order counts as a
                // change and aborts the command with Failed.
                bool selectionChanged = !string.Equals(chainIdsBefore, chainIdsAfter, StringComparison.Ordinal);
                diagnostics.AppendLine("chainSelectionChanged=" + (selectionChanged ? "yes" : "no"));
                FlushDiagnosticFileV5(logPath, diagnostics);

                if (selectionChanged)
                {
                    TaskDialog.Show("Full Stack V5", "Chain-wall selection was modified after opening-wall selection.");
                    return Result.Failed;
                }

                string directionSourceWallIds = string.Join(",", selectedChainWalls.Select(w => w.Id.Value));
                XYZ globalWallDirection;
                string failure;
                // On failure the helper supplies a user-facing message, which is shown as is;
                // globalWallDirection is only used after the helper succeeds.
                if (!TryGetCommonSideDirectionV5(selectedChainWalls, out globalWallDirection, out failure))
                {
                    TaskDialog.Show("Full Stack V5", failure);
                    return Result.Failed;
                }
                diagnostics.AppendLine("directionSourceWallIds=" + directionSourceWallIds);
                diagnostics.AppendLine("globalWallDirection=" + FormatXyzV5(globalWallDirection));
                FlushDiagnosticFileV5(logPath, diagnostics);

                // The first point becomes the baseline start after flattening. The second point is
                // only a hint: the axis helper replaces it with correctedPoint2.
                XYZ roughPoint1 = uidoc.Selection.PickPoint("Pick first point near the outside of this side");
                if (roughPoint1 == null) return Result.Cancelled;

                XYZ roughPoint2 = uidoc.Selection.PickPoint("Pick second point roughly across the same side");
                if (roughPoint2 == null) return Result.Cancelled;

                XYZ stationAxis;
                XYZ outwardDirection;
                XYZ dimensionDirection;
                XYZ candidateDimensionDirection;
                XYZ averageWallMidpoint;
                XYZ correctedPoint2;
                string outwardCardinal;
                double outwardDot;
                // Derives the station axis along the side, the outward normal, the dimension
                // direction and a corrected second point from the walls, the shared direction and
                // both picks. outwardCardinal may come back null, and "Guided" is then used as the
                // side name.
                if (!TryResolveGuidedSideAxesV5(selectedChainWalls, globalWallDirection, roughPoint1, roughPoint2,
                    out stationAxis, out outwardDirection, out dimensionDirection, out candidateDimensionDirection, out averageWallMidpoint,
                    out outwardDot, out correctedPoint2, out outwardCardinal, out failure))
                {
                    TaskDialog.Show("Full Stack V5", failure);
                    return Result.Failed;
                }

                XYZ roughBasePoint = FlattenV5(roughPoint1);
                // The baseline runs from the flattened first pick to the corrected point, not to
                // the raw second pick.
                Line baseLine = Line.CreateBound(roughBasePoint, correctedPoint2);

                diagnostics.AppendLine("candidateDimensionDirection=" + FormatXyzV5(candidateDimensionDirection));
                diagnostics.AppendLine("dimensionDirection=" + FormatXyzV5(dimensionDirection));
                diagnostics.AppendLine("stationAxis=" + FormatXyzV5(stationAxis));
                diagnostics.AppendLine("outwardDot=" + outwardDot.ToString("F6"));
                diagnostics.AppendLine("outwardDirection=" + FormatXyzV5(outwardDirection));
                diagnostics.AppendLine("selectedSideCardinal=" + outwardCardinal);
                diagnostics.AppendLine("averageWallMidpoint=" + FormatXyzV5(averageWallMidpoint));
                diagnostics.AppendLine("roughPoint1=" + FormatXyzV5(roughBasePoint));
                diagnostics.AppendLine("roughPoint2=" + FormatXyzV5(FlattenV5(roughPoint2)));
                diagnostics.AppendLine("correctedPoint2=" + FormatXyzV5(correctedPoint2));
                FlushDiagnosticFileV5(logPath, diagnostics);

                double stationMinFt;
                double stationMaxFt;
                // Gets the extent of the chain walls along stationAxis; the range is only used by
                // the report written later.
                GetSelectedSideStationRangeV5(selectedChainWalls, stationAxis,
                    out stationMinFt, out stationMaxFt);

                // Shown before any model change so the user can check the picked ids and
                // direction; closing the dialog lets the command continue.
                TaskDialog.Show(
                    "Full Stack V5 — Selection Integrity",
                    "Chain walls:\n" + chainIdsBefore +
                    "\n\nOpening walls:\n" + openingIds +
                    "\n\nGlobal direction:\n" + FormatXyzV5(globalWallDirection));

                FullStackV5Logger logger = new FullStackV5Logger(diagnostics, logPath);

                SideDimensionResultV5 sideResult;
                // All dimension transactions sit in one group. A rollback leaves the model as it
                // was before the command, and Assimilate merges the transactions into a single
                // undo entry.
                using (TransactionGroup tg = new TransactionGroup(doc, "Full Stack Dimensions V5"))
                {
                    tg.Start();

                    sideResult = CreateDimensionsForSideV5(doc, plan,
                        selectedChainWalls, openingWalls, globalWallDirection,
                        stationAxis, outwardDirection, baseLine, outwardCardinal ?? "Guided", logger);

                    // Opening dimensions are optional. The side must report Success and both the
                    // wall-chain and overall dimensions, or nothing is kept and the side's failure
                    // reason, or a default message, is shown.
                    if (!sideResult.Success || !sideResult.WallChainCreated || !sideResult.OverallCreated)
                    {
                        tg.RollBack();
                        TaskDialog.Show("Full Stack V5",
                            string.IsNullOrEmpty(sideResult.FailureReason)
                                ? "Required wall-chain/overall dimensions failed."
                                : sideResult.FailureReason);
                        return Result.Failed;
                    }

                    tg.Assimilate();
                }

                // Passed to the report as an empty list.
                List<OpeningCandidateV5> pieces = new List<OpeningCandidateV5>();

                WriteDiagnosticReportV5(
                    selectedChainWalls,
                    globalWallDirection,
                    candidateDimensionDirection,
                    averageWallMidpoint,
                    roughBasePoint,
                    outwardDot,
                    stationAxis,
                    outwardDirection,
                    dimensionDirection,
                    outwardCardinal,
                    correctedPoint2,
                    stationMinFt,
                    stationMaxFt,
                    pieces,
                    sideResult.OpeningDimensionsCreated,
                    sideResult.WallChainCreated,
                    sideResult.OverallCreated,
                    sideResult.MarkerFallbacksUsed);

                // The opening dimension id shows "(none)" when it is null or InvalidElementId;
                // otherwise its numeric value is printed through the shared compatibility helper.
                string resultText = "Full Stack V5 created\n" +
                    "- Side: " + sideResult.SideName + "\n" +
                    "- Opening dimensions: " + sideResult.OpeningDimensionsCreated + "\n" +
                    "- Opening dimension Id: " + (sideResult.OpeningDimensionId == null || sideResult.OpeningDimensionId == ElementId.InvalidElementId ? "(none)" : RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.OpeningDimensionId).ToString()) + "\n" +
                    "- Wall-to-wall dimension: " + (sideResult.WallChainCreated ? "Yes" : "No") + "\n" +
                    "- Overall dimension: " + (sideResult.OverallCreated ? "Yes" : "No") + "\n" +
                    "- Marker fallbacks used: " + sideResult.MarkerFallbacksUsed;
                // The warning appears only when no opening dimension was made and a reason was
                // given. A failure reason on a side with openings created is not shown.
                if (sideResult.OpeningDimensionsCreated <= 0 && !string.IsNullOrEmpty(sideResult.FailureReason))
                {
                    resultText += "\n\nWarning: opening dimension was not created.\n" + sideResult.FailureReason;
                }

                TaskDialog.Show("Full Stack V5", resultText);

                return Result.Succeeded;
            }
            catch (AppOperationCanceledExceptionFullStackV5)
            {
                diagnostics.AppendLine("Result=Cancelled");
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                diagnostics.AppendLine("EXCEPTION");
                diagnostics.AppendLine(ex.ToString());
                TaskDialog.Show("Full Stack V5 Error", ex.ToString());
                return Result.Failed;
            }
            finally
            {
                // Runs after every return above, including early failures and cancellations, and
                // swallows its own errors so it never replaces the command's result.
                try
                {
                    string alreadyWrittenV5 = string.Empty;
                    try
                    {
                        if (File.Exists(logPath))
                            alreadyWrittenV5 = File.ReadAllText(logPath, Encoding.UTF8);
                    }
                    catch { alreadyWrittenV5 = string.Empty; }

                    if (diagnostics.Length > 0)
                    {
                        string toWrite = alreadyWrittenV5;
                        // If the file has no "CANDIDATE TOTALS" section, the builder's content
                        // overwrites it. If that section exists, the runtime log is appended after
                        // a separator: report text R and diagnostics D give R, a newline, the
                        // separator line, then D.
                        if (string.IsNullOrEmpty(toWrite) || !toWrite.Contains("CANDIDATE TOTALS"))
                        {
                            toWrite = diagnostics.ToString();
                        }
                        else
                        {
                            toWrite = alreadyWrittenV5 + Environment.NewLine +
                                "--- runtime log ---" + Environment.NewLine +
                                diagnostics.ToString();
                        }
                        File.WriteAllText(logPath, toWrite, Encoding.UTF8);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Overload for callers that dimension a single side. It forwards every argument to the
        /// fuller overload, adding a null run object, a null id collection, a null wall list and
        /// true for both flags.
        /// </summary>
        public static SideDimensionResultV5 CreateDimensionsForSideV5(
            Document doc,
            ViewPlan plan,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ globalWallDirection,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line baseLine,
            string sideName,
            FullStackDimensionCommandV5.FullStackV5Logger logger)
        {
            return CreateDimensionsForSideV5(
                doc,
                plan,
                chainWalls,
                openingWalls,
                globalWallDirection,
                stationAxis,
                outwardDirection,
                baseLine,
                sideName,
                logger,
                (AutoFacadeRunV5)null,
                (ICollection<long>)null,
                true,
                (IList<Wall>)null,
                true);
        }

    }
}
