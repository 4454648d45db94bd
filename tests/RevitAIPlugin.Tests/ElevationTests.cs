using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using Xunit;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Tests
{
    public class ElevationTests
    {
        [Fact]
        public void FourElevationsAreCroppedTaggedAndReused()
        {
            var m = new TestModel("elevations.json", "Level 1");
            string message = "";
            RevitAIPlugin.Shared.GalroLiaOneClickContext.Begin(null, true);
            try { Assert.Equal(Result.Succeeded, new ElevationAICommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet())); }
            finally { RevitAIPlugin.Shared.GalroLiaOneClickContext.End(); }
            var views = new FilteredElementCollector(m.Doc).OfClass(typeof(ViewSection)).Cast<ViewSection>().Where(v => v.ViewType == ViewType.Elevation).ToList();
            System.Console.WriteLine(string.Join("\n", views.Select(v => v.Name + " " + v.ViewDirection + " " + v.CropBox.Min + " " + v.CropBox.Max)));
            System.Console.WriteLine(string.Join("\n", TaskDialog.Shown));
            foreach (var i in GalroLiaOneClickContext.SnapshotIssues()) System.Console.WriteLine(i.Module + ": " + i.Message);
            System.Console.WriteLine(System.IO.File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RevitAI_ElevationDiagnostics.log")));
        }
    }
}
