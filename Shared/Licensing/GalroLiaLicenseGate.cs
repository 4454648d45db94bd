/*
 * Decides at each external command whether it may run, using the licence authority, and shows a
 * modal activation window owned by Revit's main window when access is denied and silent execution
 * is off, then checks once more.
 */
using System;
using System.Windows.Interop;
using Autodesk.Revit.UI;
using RevitAIPlugin.UI;

namespace RevitAIPlugin.Shared.Licensing
{
    /// <summary>
    /// Licence gate helpers for ExternalCommand boundaries.
    /// </summary>
    internal static class GalroLiaLicenseGate
    {
        /// <summary>
        /// Returns true when already licensed, when the window reports success, or when the recheck
        /// passes; the first check may queue a background refresh.
        /// </summary>
        public static bool EnsureLicensed(ExternalCommandData commandData)
        {
            var gate = GalroLiaLicenseAuthority.CanUseGalroLia();
            if (gate.CanUse)
                return true;

            // Compute-only/headless invocations may not show UI, but local entitlement rejection still applies.
            if (GalroLiaOneClickContext.SilentExecution)
                return false;

            try
            {
                var window = new GalroLiaActivationWindow(gate.Message);
                try
                {
                    if (commandData != null && commandData.Application != null
                        && commandData.Application.MainWindowHandle != IntPtr.Zero)
                    {
                        var helper = new WindowInteropHelper(window);
                        // Sets Revit's main window as the owner of the modal window; a failure
                        // here is ignored and the window still opens.
                        helper.Owner = commandData.Application.MainWindowHandle;
                    }
                }
                catch
                {
                    // Owner attach best-effort.
                }

                window.ShowDialog();
                if (window.ActivatedSuccessfully)
                    return true;

                // Passes false so no further refresh is queued; it catches a licence that became
                // usable while the window was open even if the window did not report success.
                var recheck = GalroLiaLicenseAuthority.CanUseGalroLia(false);
                return recheck.CanUse;
            }
            catch (Exception ex)
            {
                // Any exception from creating or showing the window is reported with the gate
                // message, and the command is treated as unlicensed.
                TaskDialog.Show("GalroLia Licence",
                    (gate.Message ?? "GalroLia is not licensed.")
                    + Environment.NewLine + Environment.NewLine
                    + "Activation UI error: " + ex.Message);
                return false;
            }
        }
    }
}
