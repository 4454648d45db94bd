using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// The ribbon's CURTAIN WALLS button: the licence gate, then the curtain wall documentation
    /// (CurtainWallCommand).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CurtainWallDocumentationCommand : IExternalCommand
    {
        /// <summary>
        /// Entry point for the ribbon button. When the licence check fails it returns Cancelled
        /// with a message, so the documentation work never starts.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!RevitAIPlugin.Shared.Licensing.GalroLiaLicenseGate.EnsureLicensed(commandData)) { message = "GalroLia is not licensed."; return Result.Cancelled; }
            return ExecuteLicensed(commandData, ref message, elements);
        }

        /// <summary>
        /// Runs the documentation without the licence check. The opening auto-sheet offer follows
        /// only a Succeeded result, so a failed or cancelled run offers nothing.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result result = new CurtainWallCommand().Execute(commandData, ref message, elements);
            if (result == Result.Succeeded)
                OpeningAutoSheetService.TryOfferAfterStandaloneGeneration(commandData, OpeningAutoSheetCategory.CurtainWall);
            return result;
        }
    }
}
