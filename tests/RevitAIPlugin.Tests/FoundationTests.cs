/*
 * Tests the strip-foundation step of ONE CLICK on the foundations.json model. RunStrip resolves a
 * base level from the Ground Floor and First Floor plans and then runs the strip with the first
 * footing type. The test runs the strip twice to check that the second run reuses what the first
 * made. It then applies section visibility and checks which foundation walls hide where the
 * section does not cut them.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class FoundationTests
    {
        /// <summary>
        /// Reads the instance Comments parameter. Foundation walls and footings carry a fixed text
        /// in it, which is how the helpers below tell them from the user's own walls.
        /// </summary>
        private static string Comment(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString();

        private static List<Wall> FoundationWalls(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(w => Comment(w) == "GALROLIA_FOUNDATION_WALL").ToList();

        private static List<WallFoundation> Footings(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(WallFoundation)).Cast<WallFoundation>().ToList();

        /// <summary>The strip as ONE CLICK runs it, behind the FOUNDATIONS settings dialog.</summary>
        private static FoundationModelCommand.OneClickStripResult RunStrip(TestModel m)
        {
            var plans = new List<ViewPlan> { (ViewPlan)m.View("Ground Floor"), (ViewPlan)m.View("First Floor") };
            // The resolver must succeed. Its summary text is passed on unchanged into the strip
            // run.
            Assert.True(FoundationModelCommand.TryResolveOneClickFoundationTargetBaseLevel(m.Doc, plans, out Level baseLevel, out string summary, out string error));
            // FirstElementId takes whichever footing type the collector yields first. The test
            // does not depend on a particular type.
            ElementId footingType = new FilteredElementCollector(m.Doc).OfClass(typeof(WallFoundationType)).FirstElementId();
            // The 800 here matches the bottom of the foundation walls, which is checked at -800 mm
            // below.
            Assert.Equal(Result.Succeeded, new FoundationModelCommand().ExecuteOneClickStrip(
                m.Doc, footingType, 800, baseLevel.Id, true, summary, "OneClickLowestSelectedArchitecturalLevel", out var result));
            return result;
        }

        [Fact]
        public void StripFoundationsGoUnderTheThickWallsOnceAndHideWhereTheSectionDoesNotCut()
        {
            var m = new TestModel("foundations.json");
            var first = RunStrip(m);

            List<Wall> walls = FoundationWalls(m.Doc);
            Assert.Equal(4, walls.Count);
            // Each foundation wall must run from 800 mm below the level to the level itself, read
            // in millimetres from its model bounding box.
            Assert.All(walls, w => Assert.Equal((-800.0, 0.0), (TestModel.Mm(w.get_BoundingBox(null).Min.Z), TestModel.Mm(w.get_BoundingBox(null).Max.Z))));
            // Walls of the "Partition 100" type get no foundation wall.
            Assert.DoesNotContain(walls, w => w.WallType.Name == "Partition 100");
            // The ids of the foundation walls and the walls hosting the footings are sorted and
            // compared, so each foundation wall carries exactly one footing.
            Assert.Equal(walls.Select(w => w.Id).OrderBy(i => i.Value), Footings(m.Doc).Select(f => f.WallId).OrderBy(i => i.Value));
            Assert.All(Footings(m.Doc), f => Assert.Equal("GALROLIA_FOOTING", Comment(f)));
            // 8 created equals the 4 foundation walls plus their 4 footings.
            Assert.Equal((8, 0), (first.Created, first.Failed));
            Assert.Contains("JoinSucceeded=4", first.TargetedJoinDiagnostics);

            // A second run finds its own foundations and keeps them.
            var second = RunStrip(m);
            Assert.Equal((4, 4), (FoundationWalls(m.Doc).Count, Footings(m.Doc).Count));
            // On the second run the 8 elements are counted as reused, nothing is created, and the
            // wall and footing counts stay at 4 each.
            Assert.Equal((0, 8), (second.Created, second.Reused));

            // The section through the middle cuts the west and east walls only: the north and south foundations hide.
            View section = m.View("Section A");
            GalroLiaFoundationSectionVisibility.ApplyToSelectedSections(m.Doc, new List<ViewSection> { (ViewSection)section });
            // A location line with a Y direction of 0 runs along X. Only those walls, the north
            // and south ones, are expected to hide.
            var hidden = FoundationWalls(m.Doc).Where(w => w.IsHidden(section)).Select(w => Line(w).Direction.Y).ToList();
            Assert.Equal(2, hidden.Count);
            Assert.All(hidden, dy => Assert.Equal(0.0, dy, 6));
        }

        /// <summary>
        /// The cast assumes every foundation wall has a straight location line. It throws on an
        /// arc.
        /// </summary>
        private static Line Line(Wall w) => (Line)((LocationCurve)w.Location).Curve;
    }
}
