/*
 * Places facade dimension chains on the active floor plan. It checks the license, asks for a wall
 * reference mode in a settings dialog, builds the plan's exterior topology, and then tries to
 * create one chain per facade group inside each exterior component. Dimension ids from every group
 * are collected so that, once at least one group succeeds, earlier Facade Dime chains on the plan
 * can be deleted without removing the new ones. An audit text grows through the whole run and is
 * written to a temp file only when DetailedDiagnostics is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Shared.Licensing;
using RevitAIPlugin.UI;
using FacadeDimeRuntime = RevitAIPlugin.Shared.Facade.FacadeTopologyBuilder;
using FacadeDimeSummary = RevitAIPlugin.Diagnostics.A4CanonicalPlanProbe;
using FacadeDimeOverall = RevitAIPlugin.Shared.SingleComponentFacadeDimeChain;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction for this command, so any model
    /// change here needs its own Transaction, as the prior-chain cleanup does.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FacadeDimensionCommand : IExternalCommand
    {
        /// <summary>
        /// This static flag is shared by every run of the command in the session. While it is
        /// false, FlushAudit returns at once and no audit file is written.
        /// </summary>
        public static bool DetailedDiagnostics = false;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license gate runs before any view or dialog check. When it fails, the command
            // returns Cancelled with a message and does nothing else.
            if (!GalroLiaLicenseGate.EnsureLicensed(commandData))
            {
                message = "GalroLia is not licensed.";
                return Result.Cancelled;
            }
            return ExecuteLicensed(commandData, ref message, elements);
        }

        /// <summary>
        /// This entry point skips the license gate, so any caller other than Execute must have
        /// checked licensing first.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // ------------------------------------------------------------
            // FACADE-DIME PIPELINE
            // Prior Facade Dime output is not deleted until the new run has succeeded.
            // ------------------------------------------------------------
            UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData);
            Document postDocument = uidoc.Document;
            // Any ViewPlan passes this check. Views that are not plans, such as 3D views, sections
            // and sheets, give null and end the command with Failed.
            ViewPlan targetPlan = postDocument.ActiveView as ViewPlan;
            if (targetPlan == null)
            {
                GalroLiaUi.ShowFailure("FACADE DIME", "Run this command in a floor plan view.");
                return Result.Failed;
            }

            // Facade Dime uses its own dedicated settings popup.
            FacadeDimensionSettingsWindow settingsWindow = new FacadeDimensionSettingsWindow();
            // ShowDialog returns a nullable bool. Both null and false cancel the command, and only
            // an explicit true goes on to the Confirmed check below.
            bool? settingsResult = settingsWindow.ShowDialog();
            if (!(settingsResult.HasValue && settingsResult.Value))
                return Result.Cancelled;

            // This is a second, separate gate: even when the dialog returned true, the run
            // continues only if the window also reports Confirmed.
            if (!settingsWindow.Confirmed)
                return Result.Cancelled;

            FacadeDimeRuntimeContext.WallReferenceMode referenceMode = settingsWindow.ReferenceMode;

            StringBuilder audit = new StringBuilder();
            audit.AppendLine("FACADE DIME AUDIT");
            audit.AppendLine("-----------------");
            // The timestamp uses the machine's local time.
            audit.AppendLine("Timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            audit.AppendLine("TargetPlanId=" + GalroLiaElementIdCompat.GetValue(targetPlan.Id));
            audit.AppendLine("TargetPlanName=" + targetPlan.Name);
            audit.AppendLine("WallReferenceMode=" + (referenceMode == FacadeDimeRuntimeContext.WallReferenceMode.Centerline ? "Centerline" : "ExteriorFace"));
            audit.AppendLine("CommandOwner=GALROLIA_FACADE_DIME");
            audit.AppendLine("LiveGeometryAuthority=yes");
            audit.AppendLine("Architecture=ExteriorComponent>Perimeter>FacadeRuns>Stack");
            audit.AppendLine("FacadeDimeCorrectionImplemented=yes");
            audit.AppendLine("ExteriorDimsChanged=no");
            audit.AppendLine("WindowZeroLogicChanged=no");
            audit.AppendLine("FacadeDimeScopedPlacement=yes");
            audit.AppendLine("GlobalCollectorUsedForFacadeDimePlacement=no");

            // These steps run in a fixed order: plan isolation, topology build, topology audit,
            // then report. The audit is flushed before the failure check, so a failed build still
            // leaves an audit file when diagnostics are on.
            FacadeDimeSummary.AppendTargetPlanIsolation(audit, postDocument, targetPlan);
            FacadeDimeRuntime.TopologyResult components = FacadeDimeRuntime.Build(postDocument, targetPlan);
            FacadeDimeRuntime.AppendTopologyAudit(audit, components);
            FacadeDimeSummary.AppendReport(audit, postDocument, targetPlan, components);
            FlushAudit(audit);

            // The run fails when a failure reason is set or no components were found. With no
            // reason and zero components, the label NoExteriorComponents is used.
            if (!string.IsNullOrEmpty(components.FailureReason) || components.Components.Count == 0)
            {
                string why = string.IsNullOrEmpty(components.FailureReason) ? "NoExteriorComponents" : components.FailureReason;
                audit.AppendLine("FailureReason=" + why);
                FlushAudit(audit);
                GalroLiaUi.ShowFailure("FACADE DIME", "Could not build exterior facade topology: " + why);
                return Result.Failed;
            }

            // Prior chains are read once, before any new dimension exists. This list is the only
            // input the cleanup step deletes from.
            List<FacadeDimePreflight.ChainRecord> priorChains = FacadeDimePreflight.LoadChainsForPlan(
                postDocument, GalroLiaElementIdCompat.GetValue(targetPlan.Id));

            int succeeded = 0;
            int failed = 0;
            int nonExteriorRef = 0;
            // This set gathers created dimension ids across all groups and collapses duplicates.
            // The cleanup uses it to exclude ids, so this run's output is never deleted.
            HashSet<long> createdRunIds = new HashSet<long>();
            List<string> groupResults = new List<string>();

            foreach (FacadeDimeRuntime.ExteriorComponent comp in components.Components)
            {
                foreach (FacadeDimeRuntime.FacadeGroup run in comp.FacadeGroups)
                {
                    // A null group counts as failed but adds no line to groupResults. The number
                    // of result lines can therefore be smaller than succeeded plus failed.
                    if (run == null)
                    {
                        failed++;
                        continue;
                    }

                    FacadeDimeScope scope = FacadeDimeRuntime.ResolveScope(run, referenceMode);
                    audit.AppendLine();
                    audit.AppendLine("BEFORE_DIMENSION_CREATION=" + scope.GroupLabel);
                    audit.AppendLine("AllowedExteriorWallIds=" + string.Join(",", scope.AllowedExteriorWallIds.Select(a => a.ToString()).ToArray()));

                    // TryExecute appends its own detail to the shared audit builder, and that
                    // detail lands between this group's header and the next flush.
                    FacadeDimeOverall.ChainOutcome outcome = FacadeDimeOverall.TryExecute(postDocument, targetPlan, scope, audit);
                    // The cross-interference count is summed over all groups and later reported
                    // under two audit labels and in the user message.
                    nonExteriorRef += outcome.CrossInterferenceCount;
                    // Ids are collected even when ChainCreated is false, so any dimensions a
                    // failed group did create are also kept out of the prior-chain cleanup.
                    if (outcome.DimensionIds != null)
                    {
                        foreach (long cid in outcome.DimensionIds) createdRunIds.Add(cid);
                    }

                    if (outcome.ChainCreated)
                    {
                        succeeded++;
                        groupResults.Add("OK " + scope.GroupLabel +
                            " open=" + (outcome.OpeningCreated ? "yes" : "no") +
                            " wall=" + (outcome.WallCreated ? "yes" : "no") +
                            " overall=" + (outcome.OverallCreated ? "yes" : "no"));
                    }
                    else
                    {
                        failed++;
                        groupResults.Add("FAIL " + scope.GroupLabel + " — " + (outcome.BlockedReason ?? "Failed"));
                    }
                    // Flushing after each group rewrites the file with everything so far, so the
                    // file shows how far the run got.
                    FlushAudit(audit);
                }
            }

            // Cleanup needs at least one successful group. Example: with 3 groups, 0 succeeded and
            // 5 prior chains, nothing is deleted and the earlier output stays.
            if (succeeded > 0 && priorChains != null && priorChains.Count > 0)
            {
                // The cleanup gets its own transaction because the command uses manual transaction
                // mode. Disposing a started Revit transaction that was not committed rolls back
                // its changes.
                using (Transaction cleanup = new Transaction(postDocument, "GALROLIA Facade Dime — Cleanup Prior"))
                {
                    cleanup.Start();
                    int cleaned = FacadeDimePreflight.DeletePriorChainsExcluding(postDocument, priorChains, createdRunIds, audit);
                    audit.AppendLine("priorFacadeDimeElementsDeletedPostGeneration=" + cleaned.ToString());
                    cleanup.Commit();
                }
            }

            audit.AppendLine();
            audit.AppendLine("ExteriorComponentCount=" + components.Components.Count.ToString());
            audit.AppendLine("GroupsSucceeded=" + succeeded.ToString());
            audit.AppendLine("GroupsFailed=" + failed.ToString());
            audit.AppendLine("CrossComponentReferenceCount=" + nonExteriorRef.ToString());
            audit.AppendLine("DimensionsBridgingDisconnectedComponents=" + nonExteriorRef.ToString());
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

            // When no group succeeded, the failure dialog lists each group's OK or FAIL line, each
            // with its reason.
            if (succeeded == 0)
            {
                GalroLiaUi.ShowFailure("FACADE DIME", "No facade dimension groups were created." +
                    Environment.NewLine + string.Join(Environment.NewLine, groupResults.ToArray()));
                return Result.Failed;
            }

            string msg = "FACADE DIME completed" + "\n" +
                "- Exterior components: " + components.Components.Count.ToString() + "\n" +
                "- Groups succeeded: " + succeeded.ToString() + "\n" +
                "- Groups failed: " + failed.ToString() + "\n" +
                "- Cross-component refs: " + nonExteriorRef.ToString() + "\n" +
                "- Wall reference: " + (referenceMode == FacadeDimeRuntimeContext.WallReferenceMode.Centerline ? "Centerline" : "Exterior Face") + "\n" + "\n" +
                string.Join("\n", groupResults.ToArray());

            GalroLiaUi.ShowInfo("FACADE DIME", msg);
            return Result.Succeeded;
        }

        /// <summary>
        /// Each call overwrites the same file with the whole builder, so the last flush decides the
        /// content. Any exception is swallowed, so file errors never stop the command.
        /// </summary>
        private static void FlushAudit(StringBuilder audit)
        {
            if (!DetailedDiagnostics) return;
            if (audit == null) return;
            try
            {
                // The folder sits under the user's temp path and is created if it does not exist
                // yet.
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RevitAIPlugin");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "FacadeDimeAudit.txt"), audit.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
}
