using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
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

        [Fact]
        public void ExteriorDimsGivesEachSideAWallChainAndAnOverallOfItsOuterLength()
        {
            var m = new TestModel("exteriordims.json", "Level 1");
            string message = "";
            Result result = new FullStackDimensionCommandV5Auto().ExecuteLicensed(m.CommandData, ref message, new ElementSet());

            // V2 dimensions every side; the V5 side discovery finds no chain walls, so no opening chain
            // is made and the run reports the role count failure.
            Assert.Equal(new[] { "12300", "12300", "300,11700,300", "300,11700,300", "300,7700,300", "300,7700,300", "8300", "8300" }, Dims(m.Doc));
            Assert.Equal(Result.Failed, result);
            string report = TaskDialog.Shown.Single();
            Assert.Contains("Role Count Failure", report);
            Assert.Contains("- V5 opening dimensions: 0", report);
            Assert.Contains("- V2 wall-chain dimensions: 4", report);
            Assert.Equal("Level 1", FullStackDimensionCommandV5Auto.LastContextAudit.TargetPlanName);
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
