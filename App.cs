/*
 * Runs when Revit loads the add-in: it calls license initialization, ribbon creation and the
 * startup audit, in that order, and returns Succeeded. Any exception from these steps is shown in
 * a dialog and reported as Failed. Shutdown does nothing.
 */
using System;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Shared.Licensing;

namespace RevitAIPlugin
{
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                GalroLiaLicenseAuthority.Initialize(application);
                GalroLiaProductionRibbon.Create(application);
                GalroLiaProductionUiAudit.WriteStartupAudit();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("GalroLia Startup", ex.ToString());
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
