using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// GALROLIA Elevation Style: switches GalroLia elevations between the Standard and the Presentation style.
    /// Run from a GalroLia elevation it switches that view; from any other view it switches every GalroLia
    /// elevation, taking the style to leave from the first of them.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ElevationStyleCommand : IExternalCommand
    {
        /// <summary>
        /// The license gate runs before anything else, so an unlicensed session never reads or
        /// changes a view.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!RevitAIPlugin.Shared.Licensing.GalroLiaLicenseGate.EnsureLicensed(commandData)) { message = "GalroLia is not licensed."; return Result.Cancelled; }
            return ExecuteLicensed(commandData, ref message, elements);
        }

        /// <summary>
        /// Skips the license gate, so a caller must have checked the license already.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            View active = doc.ActiveView;
            StringBuilder log = new StringBuilder();

            if (GalroLiaElevationStyle.IsGalroLiaElevation(active))
            {
                // The style is toggled from the active view's own current style, so running the
                // command twice restores the original style.
                string style = Toggled(GalroLiaElevationStyle.GetCurrentStyle(active));
                using (Transaction tx = new Transaction(doc, "GalroLia — Elevation Style"))
                {
                    tx.Start();
                    GalroLiaElevationStyle.ApplyStyle(doc, active, style, log);
                    tx.Commit();
                }
                GalroLiaUi.ShowInfo("GALROLIA Elevation Style", "Elevation style " + style + ": " + active.Name);
                return Result.Succeeded;
            }

            // Only the first non-template GalroLia elevation in collector order decides the target
            // style for every elevation, and templates are never considered.
            View first = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate && GalroLiaElevationStyle.IsGalroLiaElevation(v));
            string allStyle = Toggled(GalroLiaElevationStyle.GetCurrentStyle(first));
            int count = GalroLiaElevationStyle.ApplyStyleToAllGalroLiaElevations(doc, allStyle, log);
            GalroLiaUi.ShowInfo("GALROLIA Elevation Style", "Elevation style " + allStyle + ": " + count + " elevation(s)");
            return Result.Succeeded;
        }

        /// <summary>
        /// Any value other than Presentation, including an unrecognised one, switches to
        /// Presentation.
        /// </summary>
        private static string Toggled(string current) =>
            current == GalroLiaElevationStyle.StylePresentation ? GalroLiaElevationStyle.StyleStandard : GalroLiaElevationStyle.StylePresentation;
    }
}
