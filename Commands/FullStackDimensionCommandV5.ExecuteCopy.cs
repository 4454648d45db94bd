/*
 * Runs an interactive Revit command that dimensions one exterior side of a floor plan. The user
 * picks the chain walls, then the opening walls, then two points, and the helper methods turn
 * these into a wall direction, a station axis, an outward direction and a base line.
 * CreateDimensionsForSideV5 then builds the dimensions inside a single transaction group, which is
 * rolled back unless the wall-chain and overall dimensions both succeed. Progress is collected in
 * one StringBuilder that Log and the logger flush to a temp file. On exit the finally block
 * overwrites that file with the buffer, or appends the buffer after a separator if the file
 * already holds "CANDIDATE TOTALS".
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Text;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Handlers;
using RevitAIPlugin.Services;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Automatic)]
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
private const double DefaultDimensionOffset = 1.25;
        private const double DefaultRoomTagOverlap_ft = 2.0;
        private const double DefaultOverallPrimaryOffset = 0.25;
        /// <summary>
        /// Name of the log file, written in a "RevitAIPlugin" folder under the user's temp path,
        /// which Execute creates if it is missing.
        /// </summary>
        private const string DiagnosticFileName = "FullStackV5.txt";
        private const long TraceElementIdA = 3554546L;
        private const long TraceElementIdB = 3555473L;
        private static readonly double SharedTolerance;
        /// <summary>
        /// Selection steps run in a fixed order, and each later step depends on the earlier ones.
        /// Pressing Escape in any pick raises OperationCanceledException, which is caught and
        /// returned as Cancelled, while other exceptions return Failed with the message filled in.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var dir = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, DiagnosticFileName);
            StringBuilder sb = new StringBuilder();
            // Empties the log file and writes a header so earlier runs do not linger. Any I/O
            // error is swallowed so that logging can never stop the command.
            try { File.WriteAllText(path, "Full Stack V5 started" + Environment.NewLine + "Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine, Encoding.UTF8); } catch { }
            // The header is repeated in the buffer because the finally block rewrites the file
            // from this buffer.
            sb.AppendLine("Full Stack V5 started"); sb.AppendLine("Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            UIDocument uidoc = null; Document doc = null; View view = null;
            try
            {
                uidoc = RevitCommandUtils.GetUidoc(commandData); doc = uidoc.Document; view = doc.ActiveView;
                sb.AppendLine("Document=" + (doc != null ? doc.Title : "")); sb.AppendLine("ActiveView=" + (view != null ? view.Name : ""));
                // Only plan views are accepted, and the check runs before any selection prompt is
                // shown.
                var plan = view as ViewPlan; if (plan == null) { sb.AppendLine("Failure=active view is not a ViewPlan"); TaskDialog.Show("Full Stack V5", "Run this command in a floor plan view."); return Result.Failed; }
                // The filter limits what can be clicked. The count is checked again after
                // conversion because references that do not resolve to a Wall are dropped.
                var picks = uidoc.Selection.PickObjects(ObjectType.Element, new ExteriorWallSelectionFilter(), "Select 2 or more straight parallel walls for one exterior side");
                if (picks == null || picks.Count < 2) return Result.Cancelled;
                List<Wall> walls = new List<Wall>(); foreach (var r in picks) { var w = doc.GetElement(r) as Wall; if (w != null) walls.Add(w); }
                if (walls.Count < 2) { TaskDialog.Show("Full Stack V5", "Select at least 2 valid walls."); return Result.Failed; }

                Log(path, sb, walls);
                // Ids are joined in selection order, so a change to membership or to order both
                // give a different string in the comparison below.
                string chainWallIdsBeforeSelection = string.Join(",", walls.Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));
                sb.AppendLine("chainWallCount=" + walls.Count);
                sb.AppendLine("chainWallIdsBeforeOpeningSelection=" + chainWallIdsBeforeSelection);
                Log(path, sb);

                // Both selections use the same filter. At least one opening wall must be picked,
                // although it is not checked here whether any of them resolved to a Wall.
                var openingPicks = uidoc.Selection.PickObjects(ObjectType.Element, new ExteriorWallSelectionFilter(), "Select opening wall(s) for this side (diagnostic integrity check)");
                if (openingPicks == null || openingPicks.Count < 1) return Result.Cancelled;
                List<Wall> openingWalls = new List<Wall>(); foreach (var r in openingPicks) { var w = doc.GetElement(r) as Wall; if (w != null) openingWalls.Add(w); }

                string openingWallIds = string.Join(",", openingWalls.Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));
                string chainWallIdsAfterSelection = string.Join(",", walls.Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));
                sb.AppendLine("openingWallCount=" + openingWalls.Count);
                sb.AppendLine("openingWallIds=" + openingWallIds);
                sb.AppendLine("chainWallIdsAfterOpeningSelection=" + chainWallIdsAfterSelection);
                // An ordinal comparison of the two id strings, so "12,34" and "34,12" count as
                // changed.
                bool chainSelectionChanged = !string.Equals(chainWallIdsBeforeSelection, chainWallIdsAfterSelection, StringComparison.Ordinal);
                sb.AppendLine("chainSelectionChanged=" + (chainSelectionChanged ? "yes" : "no"));
                Log(path, sb);

                if (chainSelectionChanged)
                {
                    TaskDialog.Show("Full Stack V5", "Chain-wall selection was modified after opening-wall selection.");
                    return Result.Failed;
                }

                string directionSourceWallIds = string.Join(",", walls.Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));
                XYZ exactDirection; string directionResult;
                // A single direction must be derived from all chain walls. Otherwise the helper's
                // message is shown to the user as the reason for failure.
                if (!TryGetGlobalSideDirection(walls, out exactDirection, out directionResult)) { TaskDialog.Show("Full Stack V5", directionResult); return Result.Failed; }
                sb.AppendLine("directionSourceWallIds=" + directionSourceWallIds);
                sb.AppendLine("globalWallDirection=" + vec(exactDirection)); Log(path, sb);

                XYZ pick1 = uidoc.Selection.PickPoint("Pick first point near the outside of this side"); if (pick1 == null) return Result.Cancelled;
                XYZ pick2 = uidoc.Selection.PickPoint("Pick second point roughly across the same side"); if (pick2 == null) return Result.Cancelled;
                XYZ stationAxis, outwardDirection, dimensionDirection, approxDirection, averageMidpoint, correctedPoint2; double outwardDot; string selectedCardinal;
                // Works out the side's geometry from the two rough picks. correctedPoint2 replaces
                // the raw second pick, so the base line follows the derived dimension direction
                // rather than the user's click.
                if (!TrySelectSideFromManualPoints(walls, exactDirection, pick1, pick2, out stationAxis, out outwardDirection, out dimensionDirection, out approxDirection, out averageMidpoint, out outwardDot, out correctedPoint2, out selectedCardinal, out directionResult)) { TaskDialog.Show("Full Stack V5", directionResult); return Result.Failed; }
                // Both ends are flattened before the line is built. Line.CreateBound throws if the
                // points are too close, and that exception falls to the general catch.
                XYZ roughPoint2 = Flatten(pick2); Line baseLine = Line.CreateBound(Flatten(pick1), correctedPoint2);
                sb.AppendLine("candidateDimensionDirection=" + vec(approxDirection));
                sb.AppendLine("dimensionDirection=" + vec(dimensionDirection));
                sb.AppendLine("stationAxis=" + vec(stationAxis));
                sb.AppendLine("outwardDot=" + outwardDot.ToString("F6"));
                sb.AppendLine("outwardDirection=" + vec(outwardDirection));
                sb.AppendLine("selectedSideCardinal=" + selectedCardinal);
                sb.AppendLine("averageWallMidpoint=" + vec(averageMidpoint));
                sb.AppendLine("roughPoint1=" + vec(Flatten(pick1)));
                sb.AppendLine("roughPoint2=" + vec(roughPoint2));
                sb.AppendLine("correctedPoint2=" + vec(correctedPoint2)); Log(path, sb);
                // The station range along stationAxis is used only in the diagnostic output, not
                // when creating the dimensions.
                double minStation, maxStation; GetStationRange(walls, stationAxis, out minStation, out maxStation);
                // Shows the selected ids and the direction before anything is changed in the
                // model, so the user can see what will be used.
                TaskDialog.Show("Full Stack V5 — Selection Integrity", "Chain walls:\n" + chainWallIdsBeforeSelection + "\n\nOpening walls:\n" + openingWallIds + "\n\nGlobal direction:\n" + vec(exactDirection));
                // The logger shares this buffer and file path, so messages from the creation
                // helpers appear in the same log.
                FullStackV5Logger diagnosticLogger = new FullStackV5Logger(sb, path);
                SideDimensionResultV5 result;
                // The inner transactions are grouped: Assimilate merges them into one undo step,
                // and RollBack discards all of them.
                using (var tg = new TransactionGroup(doc, "Full Stack Dimensions V5"))
                {
                    tg.Start();
                    // A null cardinal falls back to the side name "Guided".
                    result = CreateDimensionsForSideV5(doc, plan, walls, openingWalls, exactDirection, stationAxis, outwardDirection, baseLine, selectedCardinal ?? "Guided", diagnosticLogger);
                    // Opening dimensions are optional, but failure of the wall chain or the
                    // overall dimension undoes everything. A failure reason is shown if one
                    // exists, otherwise a generic message.
                    if (!result.Success || !result.WallChainCreated || !result.OverallCreated) { tg.RollBack(); TaskDialog.Show("Full Stack V5", string.IsNullOrEmpty(result.FailureReason) ? "Required wall-chain/overall dimensions failed." : result.FailureReason); return Result.Failed; }
                    tg.Assimilate();
                }
                // An empty opening list is passed here, so the diagnostics report only the counts
                // and flags from the result.
                WriteDiagnostics(walls, exactDirection, approxDirection, averageMidpoint, Flatten(pick1), outwardDot, stationAxis, outwardDirection, dimensionDirection, selectedCardinal, correctedPoint2, minStation, maxStation, new List<ExteriorOpening>(), result.OpeningDimensionsCreated, result.WallChainCreated, result.OverallCreated, result.MarkerFallbacksUsed);
                // An opening dimension id of null or InvalidElementId is shown as "(none)".
                string summary = "Full Stack V5 created\n- Side: " + result.SideName + "\n- Opening dimensions: " + result.OpeningDimensionsCreated + "\n- Opening dimension Id: " + (result.OpeningDimensionId != null && result.OpeningDimensionId != ElementId.InvalidElementId ? GalroLiaElementIdCompat.GetValue(result.OpeningDimensionId).ToString() : "(none)") + "\n- Wall-to-wall dimension: " + (result.WallChainCreated ? "Yes" : "No") + "\n- Overall dimension: " + (result.OverallCreated ? "Yes" : "No") + "\n- Marker fallbacks used: " + result.MarkerFallbacksUsed;
                // A warning is added only when no opening dimension was made and a reason was
                // given. The command still returns Succeeded.
                if (result.OpeningDimensionsCreated <= 0 && !string.IsNullOrEmpty(result.FailureReason))
                    summary += "\n\nWarning: opening dimension was not created.\n" + result.FailureReason;
                TaskDialog.Show("Full Stack V5", summary);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { sb.AppendLine("Result=Cancelled"); return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; sb.AppendLine("EXCEPTION"); sb.AppendLine(ex.ToString()); TaskDialog.Show("Full Stack V5 Error", ex.ToString()); return Result.Failed; }
            finally { try { string oldContent = string.Empty; try { if (File.Exists(path)) oldContent = File.ReadAllText(path, Encoding.UTF8); } catch { oldContent = string.Empty; } if (sb.Length > 0) { string final = oldContent; if (string.IsNullOrEmpty(final) || !final.Contains("CANDIDATE TOTALS")) final = sb.ToString(); else final = oldContent + Environment.NewLine + "--- runtime log ---" + Environment.NewLine + sb.ToString(); File.WriteAllText(path, final, Encoding.UTF8); } } catch { } }
        }
/// <summary>
/// A convenience overload that forwards to the full CreateDimensionsForSideV5 with a null run, a
/// null id collection, a null wall list and both boolean flags set to true.
/// </summary>
public static SideDimensionResultV5 CreateDimensionsForSideV5(Document doc, ViewPlan plan, IList<Wall> chainWalls, IList<Wall> openingWalls, XYZ globalWallDirection, XYZ stationAxis, XYZ outwardDirection, Line baseLine, string sideName, FullStackV5Logger logger) { return CreateDimensionsForSideV5(doc, plan, chainWalls, openingWalls, globalWallDirection, stationAxis, outwardDirection, baseLine, sideName, logger, (AutoFacadeRunV5)null, (ICollection<long>)null, true, (IList<Wall>)null, true); }
        /// <summary>
        /// Model geometry options with references computed, which dimensions need, at fine detail
        /// and including non-visible objects.
        /// </summary>
        private static Options GetGeometryOptions() { return new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, DetailLevel = ViewDetailLevel.Fine }; }
        /// <summary>
        /// View-based options that also compute references but exclude non-visible objects.
        /// Geometry therefore follows what the given view shows, and no detail level is set.
        /// </summary>
        private static Options GetViewGeometryOptions(View view) { return new Options { ComputeReferences = true, IncludeNonVisibleObjects = false, View = view }; }
    }
}
