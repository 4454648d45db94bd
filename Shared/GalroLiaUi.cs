using RevitAIPlugin.UI;
using System;

namespace RevitAIPlugin.Shared
{
    public static class GalroLiaUi
    {
        /// <summary>
        /// Status surface for GalroLia customer workflows.
        ///
        /// For long-running operations GalroLia uses <see cref="ShowWorking"/> /
        /// <see cref="CloseWorking"/>, which surface as a non-modal status pane.
        /// No native TaskDialog is shown while such a task is running.
        /// </summary>
        public const string WorkingMessage =
            "Please wait while GalroLia is working...";

        /// <summary>
        /// Show or update the non-modal status message.
        /// </summary>
        public static void ShowWorking(string message, IntPtr owner)
        {
            RememberWorkingOwner(owner);
            // Silent runs show no status pane at all.
            if (GalroLiaOneClickContext.SilentExecution)
            {
                return;
            }
            try
            {
                // Falls back to the standard text when the message is null or empty, and always
                // uses the last non-zero owner.
                GalroLiaOneClickToast.ShowWorking(
                    string.IsNullOrEmpty(message) ? WorkingMessage : message,
                    _workingOwner);
            }
            catch
            {
                // Pane unavailable -- never fall back to a modal dialog.
            }
        }

        /// <summary>
        /// Best-effort close for the customer working indicator.
        /// </summary>
        public static void CloseWorking()
        {
            try
            {
                GalroLiaOneClickToast.CloseWorking();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Close the indicator while a modal panel is shown (aerial review,
        /// marker confirm).
        /// </summary>
        public static void PauseWorkingForUserInput()
        {
            CloseWorking();
        }

        /// <summary>
        /// Restore the indicator after a modal panel returns OK.
        /// </summary>
        public static void ResumeWorkingAfterUserInput()
        {
            try
            {
                GalroLiaOneClickToast.ShowWorking(WorkingMessage, _workingOwner);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The working pane is hidden while the prompt runs; it comes back only when the prompt
        /// returns true, and stays closed on false or on an exception, which is rethrown.
        /// </summary>
        public static bool RunUserChoiceThenResume(Func<bool> prompt)
        {
            PauseWorkingForUserInput();
            bool ok = false;
            try
            {
                if (prompt != null)
                    ok = prompt();
            }
            catch
            {
                CloseWorking();
                throw;
            }

            if (ok)
                ResumeWorkingAfterUserInput();

            return ok;
        }

        /// <summary>
        /// A zero handle is ignored so an earlier valid owner is not lost.
        /// </summary>
        public static void RememberWorkingOwner(IntPtr owner)
        {
            if (owner != IntPtr.Zero)
            {
                _workingOwner = owner;
            }
        }

        /// <summary>
        /// Transient customer status: bottom-right pane in Revit, with a
        /// quiet Revit task-dialog fallback only when the pane cannot show.
        /// Prefer this for short status lines (e.g. "One Click Complete - ...").
        /// </summary>
        public static void ShowTransient(string message)
        {
            if (GalroLiaOneClickContext.SilentExecution)
            {
                GalroLiaOneClickContext.RecordInfo("Transient", Truncate(message, 200));
                return;
            }
            try
            {
                // The pane closes itself after a short interval; a modal TaskDialog is used only
                // when the pane throws.
                GalroLiaOneClickToast.ShowBriefCompletion(message ?? "Complete", 3);
            }
            catch
            {
                Autodesk.Revit.UI.TaskDialog.Show("GALROLIA", message ?? "");
            }
        }

        /// <summary>
        /// Short-lived status. In silent one-click mode, records only (no modal UI).
        /// Otherwise shows a transient status via <see cref="ShowTransient"/>.
        /// </summary>
        public static void ShowInfo(string title, string message)
        {
            if (GalroLiaOneClickContext.SilentExecution)
            {
                GalroLiaOneClickContext.RecordInfo(title ?? "", Truncate(message, 500));
                return;
            }
            // Title is intentionally collapsed into the message: the pane has no
            // title surface and we want a single concise status line.
            if (!string.IsNullOrEmpty(message)
                && !string.IsNullOrEmpty(title)
                && message.IndexOf('\n') < 0
                && message.Length < 80)
            {
                ShowTransient(message);
                return;
            }
            if (!string.IsNullOrEmpty(title))
            {
                if (string.IsNullOrEmpty(message) || message == title)
                {
                    ShowTransient(title);
                    return;
                }
            }
            // Reached when title is empty, or when title and a long message differ; with no title,
            // "Complete" is shown.
            ShowTransient(string.IsNullOrEmpty(title) ? "Complete" : title);
        }

        public static void ShowFailure(string title, string message)
        {
            if (GalroLiaOneClickContext.SilentExecution)
            {
                GalroLiaOneClickContext.RecordFailed(title ?? "", Truncate(message, 500));
                return;
            }
            // Failures outside silent runs are always modal so they cannot be missed.
            Autodesk.Revit.UI.TaskDialog.Show(title ?? "GALROLIA", message ?? "");
        }

        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            if (value.Length <= max)
                return value;
            return value.Substring(0, max) + "...";
        }

        /// <summary>
        /// Retains the last non-zero owner handle across calls; it stays zero until a real window
        /// handle is supplied.
        /// </summary>
        private static IntPtr _workingOwner = IntPtr.Zero;
    }
}
