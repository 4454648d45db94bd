using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using Xunit;

namespace RevitAIPlugin.Tests
{
    /// <summary>exteriordims.json: a 12 x 8 m rectangle of 300 mm exterior walls on Level 1, two 1200 mm windows in the south wall, a 900 mm door in the north wall; one wall on Level 2.</summary>
    public class ExteriorDimsTests
    {
        private static double[] Values(Dimension d) =>
            d.NumberOfSegments > 0 ? d.Segments.Cast<DimensionSegment>().Select(s => TestModel.Mm(s.Value.Value)).ToArray() : new[] { TestModel.Mm(d.Value.Value) };

        private static string[] Dims(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>().Select(d => string.Join(",", Values(d))).OrderBy(s => s).ToArray();

        /// <summary>The categories of the openings whose jambs the dimension with these values measures to.</summary>
        private static string[] Jambs(Document doc, string values) =>
            new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>().Single(d => string.Join(",", Values(d)) == values)
                .References.Cast<Reference>().Select(r => r.ConvertToStableRepresentation(doc).Split('-')).Where(p => p.Length == 5 && p[2].EndsWith("jamb"))
                .Select(p => doc.GetElement(new ElementId(long.Parse(p[3]))).Category.Name).ToArray();

        /// <summary>Runs the job as ONE CLICK does, silently: its closing status goes to a WPF pane.</summary>
        private static Result Run(TestModel m)
        {
            string message = "";
            GalroLiaOneClickContext.Begin(null, true);
            try { return new FullStackDimensionCommandV5Auto().ExecuteLicensed(m.CommandData, ref message, new ElementSet()); }
            finally { GalroLiaOneClickContext.End(); }
        }

        [Fact]
        public void ExteriorDimsGivesEachSideWallOverallAndOpeningChainsAndReplacesThemOnASecondRun()
        {
            var m = new TestModel("exteriordims.json", "Level 1");
            Assert.Equal(Result.Succeeded, Run(m));

            // Per side a wall chain and an overall of the outer length (12.3 m north/south, 8.3 m east/west) and an
            // opening chain: the north one through the door's edges, the south one through the windows', east and
            // west (no openings) from corner to corner.
            string[] expected = { "12300", "12300", "2550,1200,3800,1200,3550", "300,11700,300", "300,11700,300",
                "300,7700,300", "300,7700,300", "5700,900,5700", "8300", "8300", "8300", "8300" };
            Assert.Equal(expected, Dims(m.Doc));
            Assert.Equal(new[] { "Doors", "Doors" }, Jambs(m.Doc, "5700,900,5700"));
            Assert.Equal(new[] { "Windows", "Windows", "Windows", "Windows" }, Jambs(m.Doc, "2550,1200,3800,1200,3550"));
            Assert.Contains("V5 opening dimensions: 4", GalroLiaOneClickContext.SnapshotIssues().Last().Message);

            // A second run deletes the chains it stored fingerprints for and makes them again.
            var firstIds = new FilteredElementCollector(m.Doc).OfClass(typeof(Dimension)).Select(d => d.Id.Value).ToList();
            Assert.Equal(Result.Succeeded, Run(m));
            Assert.Equal(expected, Dims(m.Doc));
            Assert.DoesNotContain(new FilteredElementCollector(m.Doc).OfClass(typeof(Dimension)), d => firstIds.Contains(d.Id.Value));
        }

        [Fact]
        public void ExteriorDimsNeedsFourStraightWallsAndAPlan()
        {
            var m = new TestModel("exteriordims.json", "Level 2");
            string message = "";
            Result result = new FullStackDimensionCommandV5Auto().ExecuteLicensed(m.CommandData, ref message, new ElementSet());
            Result noPlan = FullStackDimensionCommandV5Auto.ExecuteForTargetPlan(m.CommandData, null, ref message, new ElementSet());

            Assert.Equal(Result.Failed, result);
            Assert.Empty(Dims(m.Doc));
            Assert.Equal(new[] { "Full Stack V5 Auto: Not enough straight walls found for automatic side analysis." }, TaskDialog.Shown);
            Assert.Equal("Level 2", FullStackDimensionCommandV5Auto.LastContextAudit.TargetPlanName);
            Assert.Equal(Result.Failed, noPlan);
            Assert.Equal("NoTargetPlan", message);
        }
    }
}
