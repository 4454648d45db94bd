/*
 * Keeps Revit from halting a silent one-click run on plugin dialogs and on warnings, while
 * recording what was skipped in GalroLiaOneClickContext. Subscribe attaches a dialog handler and a
 * failure-processing handler once each and stores the UIApplication, and Unsubscribe detaches both
 * and clears it. Both handlers return at once unless SilentExecution is set, so they can stay
 * attached between runs. The dialog handler accepts only task dialogs whose id contains a known
 * marker. The failure handler records every warning, routes duplicate-Mark warnings through
 * GalroLiaDuplicateMarkAudit, deletes them and lets processing continue.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitAIPlugin.UI;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Revit modal suppression for GalroLia presentation one-click runs.
    /// </summary>
    public static class GalroLiaOneClickQuietHooks
    {
        /// <summary>
        /// GALROLIA-authored dialog ID markers. Used by the DialogBoxShowing
        /// handler to auto-dismiss only recognized plugin dialogs during a
        /// one-click run. Keep case-insensitive and in sync with commands that
        /// show their own TaskDialog during presentation.
        /// </summary>
        private static readonly HashSet<string> SuppressibleDialogIdMarkers =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Full Stack", "Site Ground", "Door Legend", "Window Legend",
                "Sheet AI", "Elevation AI", "Section AI",
                "GALROLIA Sheeting", "GALROLIA Elevations", "GALROLIA Sections",
                "GALROLIA Roof", "CW Presentation", "AI Curtain Wall", "Curtain Wall",
                "GALROLIA", "Role Count", "Spec Notes"
            };

        /// <summary>
        /// The failure handler also uses this field to find the active document for the
        /// duplicate-Mark audit. It is null before Subscribe and after Unsubscribe.
        /// </summary>
        private static UIApplication _uiApp;
        /// <summary>
        /// These flags keep repeated Subscribe calls from attaching a handler twice, and only
        /// Unsubscribe resets them.
        /// </summary>
        private static bool _dialogSubscribed;
        private static bool _failureSubscribed;

        public static void Subscribe(UIApplication uiApp)
        {
            // A null application is a no-op and leaves any earlier subscription as it was.
            if (uiApp == null)
                return;
            _uiApp = uiApp;
            if (!_dialogSubscribed)
            {
                uiApp.DialogBoxShowing += OnDialogBoxShowing;
                _dialogSubscribed = true;
            }

            if (!_failureSubscribed)
            {
                uiApp.Application.FailuresProcessing += OnFailuresProcessing;
                _failureSubscribed = true;
            }
        }

        public static void Unsubscribe()
        {
            // Detach errors are swallowed, and the flags are cleared regardless, so a later
            // Subscribe attaches the handlers again.
            if (_uiApp != null)
            {
                if (_dialogSubscribed)
                {
                    try
                    {
                        _uiApp.DialogBoxShowing -= OnDialogBoxShowing;
                    }
                    catch
                    {
                    }

                    _dialogSubscribed = false;
                }

                if (_failureSubscribed)
                {
                    try
                    {
                        _uiApp.Application.FailuresProcessing -= OnFailuresProcessing;
                    }
                    catch
                    {
                    }

                    _failureSubscribed = false;
                }
            }

            _uiApp = null;
        }

        private static void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            if (!GalroLiaOneClickContext.SilentExecution)
                return;
            if (e == null)
                return;

            // Only auto-dismiss GALROLIA-authored plugin dialogs. We must
            // NEVER blanket-suppress Revit's own dialogs (save prompts, unsaved
            // changes, solid-cut warnings, link warnings, etc.) because
            // overriding those could hide legitimate issues and is outside the
            // no-silent-fake-success rule.
            TaskDialogShowingEventArgs taskDialog = e as TaskDialogShowingEventArgs;
            // Only task dialogs carry the DialogId tested below, so every other kind of dialog
            // passes through untouched.
            if (taskDialog == null)
                return;

            string dialogId = taskDialog.DialogId ?? "";
            if (string.IsNullOrEmpty(dialogId))
                return;
            if (!IsSuppressibleDialogId(dialogId))
                return;

            // Checks are case-insensitive substrings, so any id containing "error" is recorded as
            // a failure. The "Role Count" marker always contains ROLE and is therefore always
            // recorded as failed, while "GALROLIA Sections" is recorded as info.
            if (dialogId.IndexOf("FAILURE", StringComparison.OrdinalIgnoreCase) >= 0
                || dialogId.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0
                || dialogId.IndexOf("ROLE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The id is capped at 400 characters, plus "...", before it is recorded.
                GalroLiaOneClickContext.RecordFailed("Dialog", Truncate(dialogId, 400));
            }
            else
            {
                GalroLiaOneClickContext.RecordInfo("Dialog", Truncate(dialogId, 400));
            }

            try
            {
                // Every matched dialog is answered with Ok, whatever buttons it offers, and it is
                // recorded before being dismissed.
                taskDialog.OverrideResult((int)TaskDialogResult.Ok);
            }
            catch
            {
                try
                {
                    taskDialog.OverrideResult((int)TaskDialogResult.Ok);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Matches by substring, so the broad "GALROLIA" marker alone covers any ID containing
        /// it, and a mixed-case ID such as "galrolia sections" also matches.
        /// </summary>
        private static bool IsSuppressibleDialogId(string dialogId)
        {
            string candidate = (dialogId ?? "").Trim();
            if (string.IsNullOrEmpty(candidate))
                return false;
            foreach (string marker in SuppressibleDialogIdMarkers)
            {
                if (candidate.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Delete Revit warnings raised during a silent one-click run. Every
        /// deleted warning is recorded so the orchestrator's post-run
        /// verification and downstream checks can see the true condition
        /// instead of a silent failure.
        ///
        /// Duplicate Mark warnings are audited first and recorded as a
        /// user-actionable warning or as internal information.
        /// </summary>
        private static void OnFailuresProcessing(object sender, FailuresProcessingEventArgs e)
        {
            if (!GalroLiaOneClickContext.SilentExecution)
                return;
            if (e == null)
                return;
            try
            {
                FailuresAccessor accessor = e.GetFailuresAccessor();
                if (accessor == null)
                    return;
                IList<FailureMessageAccessor> failures = accessor.GetFailureMessages();
                if (failures == null || failures.Count == 0)
                    return;

                bool anyResolved = false;
                for (int i = 0; i < failures.Count; i++)
                {
                    FailureMessageAccessor msg = failures[i];
                    if (msg == null)
                        continue;
                    FailureSeverity severity = msg.GetSeverity();
                    // Errors and any other non-warning severities are left to Revit's normal
                    // handling; only warnings are recorded and deleted.
                    if (severity != FailureSeverity.Warning)
                        continue;

                    string description = "";
                    try
                    {
                        description = msg.GetDescriptionText() ?? "";
                    }
                    catch
                    {
                    }

                    FailureDefinitionId failureId = null;
                    try
                    {
                        failureId = msg.GetFailureDefinitionId();
                        if (failureId != null)
                        {
                            failureId.Guid.ToString();
                        }
                    }
                    catch
                    {
                    }

                    // Duplicate-Mark warnings go to the audit instead of the generic RevitWarning
                    // record below.
                    if (GalroLiaDuplicateMarkAudit.IsDuplicateMarkFailure(failureId, description))
                    {
                        List<ElementId> failing = null;
                        try
                        {
                            failing = new List<ElementId>(msg.GetFailingElementIds());
                        }
                        catch
                        {
                            failing = new List<ElementId>();
                        }

                        // auditDoc stays null when no UI document is active or hooks are
                        // unsubscribed, and it is passed to the audit as null in that case.
                        Autodesk.Revit.DB.Document auditDoc = null;
                        try
                        {
                            UIApplication uiAppProbe = _uiApp;
                            if (uiAppProbe != null && uiAppProbe.ActiveUIDocument != null)
                            {
                                auditDoc = uiAppProbe.ActiveUIDocument.Document;
                            }
                        }
                        catch
                        {
                        }

                        GalroLiaDuplicateMarkAudit.AnalyzeAndRecord(auditDoc, failing, description);
                        // UserActionable is read after AnalyzeAndRecord, so that call must come
                        // first for the flag to reflect this warning.
                        if (GalroLiaDuplicateMarkAudit.UserActionable)
                        {
                            GalroLiaOneClickContext.RecordWarning(
                                "DuplicateMark",
                                "Some elements have duplicate Mark values. Review element Marks before issuing documentation.");
                        }
                        else
                        {
                            GalroLiaOneClickContext.RecordInfo(
                                "DuplicateMarkInternal",
                                "Duplicate Mark from Curtain Wall documentation (instance Mark=panel count). Origin="
                                + GalroLiaDuplicateMarkAudit.DuplicateMarkOrigin);
                        }
                    }
                    else
                    {
                        // The description is capped at 300 characters, and a blank one is replaced
                        // with generic text so the record is never empty.
                        string detail = Truncate(description, 300);
                        if (string.IsNullOrWhiteSpace(detail))
                            detail = "Revit reported a warning during documentation.";
                        GalroLiaOneClickContext.RecordWarning("RevitWarning", detail);
                    }

                    try
                    {
                        // A warning is recorded even when its deletion fails, but anyResolved is
                        // only set after a successful delete.
                        accessor.DeleteWarning(msg);
                        anyResolved = true;
                    }
                    catch
                    {
                    }
                }

                // If nothing was deleted, the processing result is left as it was.
                if (anyResolved)
                {
                    e.SetProcessingResult(FailureProcessingResult.Continue);
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere ends the loop with the remaining warnings untouched, and
                // it is recorded as a warning.
                GalroLiaOneClickContext.RecordWarning("FailuresProcessing", ex.Message);
            }
        }

        /// <summary>
        /// Values longer than max are cut and suffixed: a 450-character string with max 400 becomes
        /// 403 characters.
        /// </summary>
        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            if (value.Length <= max)
                return value;
            return value.Substring(0, max) + "...";
        }
    }
}
