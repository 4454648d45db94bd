using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class SectionTests
    {
        private static Element Wall(TestModel m, string start, double baseMm) => null;

        [Fact]
        public void GroundSlabDrawsTwoCompactionLayersBetweenTheFoundationWalls()
        {
            var m = new TestModel("section.json", "Section A");
            string message = "";
            var ex = Record.Exception(() => new GroundSlabCommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));
            System.Console.WriteLine(ex);
            System.Console.WriteLine(SectionEnhancementCommand.LastGroundSlabAudit);
            var regions = new FilteredElementCollector(m.Doc, m.View("Section A").Id).OfClass(typeof(FilledRegion)).Cast<FilledRegion>().ToList();
            Assert.Equal(2, regions.Count);
        }
    }
}
