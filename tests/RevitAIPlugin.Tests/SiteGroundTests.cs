/*
 * Runs the site ground command the way ONE CLICK does and checks its result. The first run must
 * create a single topography surface with every point at -450 mm, marked in its comments parameter
 * and halftoned in the active view. A second run must leave that single surface in place and log
 * an "already exists" issue. Begin and End wrap both runs in try/finally, so the context is closed
 * even when an assertion fails.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class SiteGroundTests
    {
        [Fact]
        public void SiteGroundMakesOneFlatTopographyAtTheSiteLevel()
        {
            var m = new TestModel("site.json");
            string message = "";
            // As ONE CLICK runs it: silent, so its status goes to the run's record instead of the WPF status pane.
            GalroLiaOneClickContext.Begin(null, true);
            try
            {
                Assert.Equal(Result.Succeeded, new SiteGroundCommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));
                TopographySurface topo = new FilteredElementCollector(m.Doc).OfClass(typeof(TopographySurface)).Cast<TopographySurface>().Single();
                // Mm rounds to three decimals, so the exact comparison with -450.0 tolerates float
                // noise in the feet-to-millimetre conversion.
                Assert.All(topo.GetPoints(), p => Assert.Equal(-450.0, TestModel.Mm(p.Z)));
                Assert.Equal("GALROLIA_SITE_GROUND_V1", topo.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
                Assert.True(m.Doc.ActiveView.GetElementOverrides(topo.Id).Halftone);

                // With topography there, a second run creates nothing.
                Assert.Equal(Result.Succeeded, new SiteGroundCommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));
                Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(TopographySurface)).ToElements());
                // Last() picks the issue recorded by the second run, which comes after anything
                // logged by the first.
                Assert.Contains("already exists", GalroLiaOneClickContext.SnapshotIssues().Last().Message);
            }
            finally
            {
                GalroLiaOneClickContext.End();
            }
        }
    }
}
