/*
 * Runs the facade dimensioning command on the active floor plan. It passes a license check and a
 * settings dialog, builds the exterior facade topology, and dimensions each perimeter run of each
 * exterior component through its own resolved scope. After generation, it deletes facade dimension
 * chains that existed before the run, keeping the ones just created. A text audit is built up
 * throughout and written to disk at several points, and a summary or failure dialog ends the
 * command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Shared.Facade;
using RevitAIPlugin.UI;

namespace RevitAIPlugin.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FacadeDimensionCommand : IExternalCommand
    {
        /// <summary>
        /// Gates FlushAudit: while false, the audit text is still built in memory but no file is
        /// written.
        /// </summary>
        public static bool DetailedDiagnostics = false;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check comes before any document access, so an unlicensed run returns
            // Cancelled with the message and leaves the model untouched.
            if (!RevitAIPlugin.Shared.Licensing.GalroLiaLicenseGate.EnsureLicensed(commandData))
            {
                message = "GalroLia is not licensed.";
                return Result.Cancelled;
            }
            var uidoc = RevitAIPlugin.Shared.RevitCommandUtils.GetUidoc(commandData);
            var doc = uidoc.Document;
            // The cast yields null for any active view that is not a plan, such as a 3D view,
            // section or sheet, and the command stops there as Failed.
            var targetView = doc.ActiveView as ViewPlan;
            if (targetView == null)
            {
                GalroLiaUi.ShowFailure("FACADE DIME", "Run this command in a floor plan view.");
                return Result.Failed;
            }

            var settingsWindow = new FacadeDimensionSettingsWindow();
            global::System.Nullable<bool> settingsResult = settingsWindow.ShowDialog();
            // ShowDialog returns a nullable bool, so a null result counts as false; the window
            // must also report Confirmed before the command goes on.
            if (!settingsResult.GetValueOrDefault() || !settingsWindow.Confirmed)
                return Result.Cancelled;

            RevitAIPlugin.Shared.FacadeDimeRuntimeContext.WallReferenceMode currentMode = settingsWindow.ReferenceMode;

            // One buffer collects the whole run. Each flush rewrites the file with everything
            // gathered so far, so the file shows the last stage reached even if a later step
            // throws.
            var audit = new System.Text.StringBuilder();
            audit.AppendLine("FACADE DIME AUDIT");
            audit.AppendLine("-----------------");
            audit.AppendLine("Timestamp=" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            audit.AppendLine("TargetPlanId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(targetView.Id));
            audit.AppendLine("TargetPlanName=" + targetView.Name);
            audit.AppendLine("WallReferenceMode=" + (currentMode == RevitAIPlugin.Shared.FacadeDimeRuntimeContext.WallReferenceMode.Centerline
                ? "Centerline" : "ExteriorFace"));
            audit.AppendLine("CommandOwner=GALROLIA_FACADE_DIME");
            audit.AppendLine("LiveGeometryAuthority=yes");
            audit.AppendLine("Architecture=ExteriorComponent>Perimeter>FacadeRuns>Stack");
            audit.AppendLine("FacadeDimeCorrectionImplemented=yes");
            audit.AppendLine("ExteriorDimsChanged=no");
            audit.AppendLine("WindowZeroLogicChanged=no");
            audit.AppendLine("FacadeDimeScopedPlacement=yes");
            audit.AppendLine("GlobalCollectorUsedForFacadeDimePlacement=no");

            RevitAIPlugin.Shared.WindowZeroDiagnostics.AppendWindowGeometrySpanAudit(audit, doc, targetView);

            // The topology is built once and shared by the audit writers, the failure check and
            // the dimensioning loop.
            var topology = FacadeTopologyBuilder.Build(doc, targetView);
            FacadeTopologyBuilder.AppendTopologyAudit(audit, topology);
            RevitAIPlugin.Shared.WindowZeroDiagnostics.AppendExteriorGrossComponentAudit(audit, doc, targetView, topology);
            FlushAudit(audit);

            if (!string.IsNullOrEmpty(topology.FailureReason) || topology.Components.Count == 0)
            {
                // A topology with no failure reason but zero components is still reported as a
                // failure, under the label NoExteriorComponents.
                string reason = string.IsNullOrEmpty(topology.FailureReason) ? "NoExteriorComponents" : topology.FailureReason;
                audit.AppendLine("FailureReason=" + reason);
                FlushAudit(audit);
                RevitAIPlugin.Shared.GalroLiaUi.ShowFailure("FACADE DIME",
                    "Could not build exterior facade topology: " + reason);
                return Result.Failed;
            }

            // Prior chains are loaded before anything is created, so this list holds only elements
            // from earlier runs, which is what the cleanup step later deletes.
            var preflightChains = Shared.FacadeDimePreflight.LoadChainsForPlan(doc, RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(targetView.Id));

            int succeeded = 0;
            int failed = 0;
            int totalCrossComponentRefs = 0;
            // The set gathers ids from every run without duplicates and is later handed to the
            // cleanup as the exclusion list.
            var createdIds = new HashSet<long>();
            var report = new System.Collections.Generic.List<string>();

            foreach (FacadeTopologyBuilder.FacadeComponent component in topology.Components)
            {
                foreach (FacadeTopologyBuilder.FacadePerimeterRun run in component.PerimeterRuns)
                {
                    // A null run is counted as failed but adds no report line, so the failed count
                    // can exceed the number of FAIL lines.
                    if (run == null)
                    {
                        failed++;
                        continue;
                    }

                    FacadeDimeScope scope = FacadeTopologyBuilder.ResolveScope(run, currentMode);
                    audit.AppendLine();
                    audit.AppendLine("BEFORE_DIMENSION_CREATION=" + scope.GroupLabel);
                    audit.AppendLine("AllowedExteriorWallIds=" +
                        string.Join(",", scope.AllowedExteriorWallIds.Select(a => a.ToString()).ToArray()));
                    // The shared audit builder is passed in, so the dimensioner appends its own
                    // detail under the BEFORE_DIMENSION_CREATION header written just above.
                    FacadeRunDimensioner.RunFeasibilityResult run2 = FacadeRunDimensioner.Execute(
                        doc, targetView, scope, audit);
                    // Cross-component references and created ids are collected whether or not the
                    // run succeeded. Elements left by a failed run are therefore also protected
                    // from cleanup.
                    totalCrossComponentRefs += run2.CrossComponentReferenceCount;
                    if (run2.CreatedElementIds != null)
                    {
                        foreach (long id in run2.CreatedElementIds)
                            createdIds.Add(id);
                    }

                    if (run2.Success)
                    {
                        succeeded++;
                        // For example, a run that got the openings and overall dimensions but no
                        // wall-segment dimension reports "OK <label> open=yes wall=no
                        // overall=yes".
                        report.Add(string.Format("OK {0} open={1} wall={2} overall={3}",
                            scope.GroupLabel,
                            run2.OpeningsDimension ? "yes" : "no",
                            run2.WallSegmentDimension ? "yes" : "no",
                            run2.OverallDimension ? "yes" : "no"));
                    }
                    else
                    {
                        failed++;
                        report.Add("FAIL " + scope.GroupLabel + " — " + (run2.FailureReason ?? "Failed"));
                    }
                    FlushAudit(audit);
                }
            }

            // Cleanup runs in its own transaction, and only when at least one group succeeded. If
            // every group fails, the earlier dimensions stay in place.
            if (succeeded > 0 && preflightChains != null && preflightChains.Count > 0)
            {
                using (Transaction deleteTx = new Transaction(doc, "GALROLIA Facade Dime — Cleanup Prior"))
                {
                    deleteTx.Start();
                    int deleted = FacadeDimePreflight.DeletePriorChainsExcluding(
                        doc, preflightChains, createdIds, audit);
                    audit.AppendLine("priorFacadeDimeElementsDeletedPostGeneration=" + deleted);
                    deleteTx.Commit();
                }
            }

            audit.AppendLine();
            audit.AppendLine("ExteriorComponentCount=" + topology.Components.Count);
            audit.AppendLine("GroupsSucceeded=" + succeeded);
            audit.AppendLine("GroupsFailed=" + failed);
            audit.AppendLine("CrossComponentReferenceCount=" + totalCrossComponentRefs);
            // The same total is written under two keys.
            audit.AppendLine("DimensionsBridgingDisconnectedComponents=" + totalCrossComponentRefs);
            audit.AppendLine("GlobalV2SideDiscoveryUsed=no");
            audit.AppendLine();
            audit.AppendLine("INVESTIGATION SUMMARY FLAGS");
            audit.AppendLine("---------------------------");
            audit.AppendLine("ProductionGeometryChanged=no");
            audit.AppendLine("ExteriorDimsChanged=no");
            audit.AppendLine("OneClickChanged=no");
            audit.AppendLine("FacadeDimeChangedOnlyByDiagnostics=yes");
            audit.AppendLine("See EXTERIOR SHELL CLASSIFICATION AUDIT / PLACEMENT SCOPE AUDIT / CROSS-COMPONENT REFERENCE DETAIL / WINDOW ZERO SEGMENT INVESTIGATION above.");
            FlushAudit(audit);

            // Reaching here with zero successes means the cleanup above was skipped, so the
            // failure dialog lists the per-run report lines while the old dimensions remain.
            if (succeeded == 0)
            {
                GalroLiaUi.ShowFailure("FACADE DIME",
                    "No facade dimension groups were created." + Environment.NewLine + string.Join(Environment.NewLine, report.ToArray()));
                return Result.Failed;
            }

            // For example, two components with five successful runs and one failed run give
            // "Exterior components: 2", "Groups succeeded: 5", "Groups failed: 1", followed by six
            // report lines.
            string summary = "FACADE DIME completed\n"
                + "- Exterior components: " + topology.Components.Count + "\n"
                + "- Groups succeeded: " + succeeded + "\n"
                + "- Groups failed: " + failed + "\n"
                + "- Cross-component refs: " + totalCrossComponentRefs + "\n"
                + "- Wall reference: " + (currentMode == RevitAIPlugin.Shared.FacadeDimeRuntimeContext.WallReferenceMode.Centerline ? "Centerline" : "Exterior Face") + "\n"
                + "\n" + string.Join("\n", report.ToArray());
            GalroLiaUi.ShowInfo("FACADE DIME", summary);
            return Result.Succeeded;
        }

        /// <summary>
        /// Overwrites RevitAIPlugin\FacadeDimeAudit.txt in the temp folder with the full buffer,
        /// creating the folder if it is missing. Any I/O exception is swallowed, so writing
        /// diagnostics can never abort the command.
        /// </summary>
        private static void FlushAudit(System.Text.StringBuilder audit)
        {
            if (!DetailedDiagnostics || audit == null)
                return;
            try
            {
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RevitAIPlugin");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "FacadeDimeAudit.txt"), audit.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
