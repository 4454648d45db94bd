using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using Xunit;

namespace RevitAIPlugin.Tests
{
    /// <summary>SECTIONS, GROUND SLAB and SPEC NOTES on a section through a room between two walls, over a ground slab
    /// with a foundation wall under each wall.</summary>
    public class SectionTests
    {
        /// <summary>The ground slab between the walls; the porch slab lies west of them.</summary>
        private static Floor Slab(TestModel m) =>
            new FilteredElementCollector(m.Doc).OfClass(typeof(Floor)).Cast<Floor>().First(f => f.get_BoundingBox(null).Min.X > 0);

        private static Wall WallAt(TestModel m, double xMm, bool foundation) =>
            new FilteredElementCollector(m.Doc).OfClass(typeof(Wall)).Cast<Wall>()
                .First(w => TestModel.Mm(((LocationCurve)w.Location).Curve.GetEndPoint(0).X) == xMm && (w.get_BoundingBox(null).Min.Z < 0) == foundation);

        private static FilledRegion[] Regions(TestModel m) =>
            new FilteredElementCollector(m.Doc, m.View("Section A").Id).OfClass(typeof(FilledRegion)).Cast<FilledRegion>().ToArray();

        [Fact]
        public void SectionsTagsTheRoomJoinsWallsAndSlabAndRegistersTheView()
        {
            var m = new TestModel("section.json", "Section A");
            View section = m.View("Section A");
            Floor slab = Slab(m);
            string message = "";

            // The run ends with the status pane, a WPF window: under Mono that last call fails after the work is committed.
            new SectionEnhancementCommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet());

            RoomTag tag = new FilteredElementCollector(m.Doc, section.Id).OfClass(typeof(RoomTag)).Cast<RoomTag>().Single();
            Assert.Equal("Living", tag.Room.Name);
            Assert.Equal(new[] { 3000.0, 2000.0, 1097.28 }, new[] { tag.TagHeadPosition.X, tag.TagHeadPosition.Y, tag.TagHeadPosition.Z }.Select(TestModel.Mm));
            Assert.True(JoinGeometryUtils.AreElementsJoined(m.Doc, WallAt(m, 0, false), slab));
            Assert.True(JoinGeometryUtils.AreElementsJoined(m.Doc, WallAt(m, 6000, false), slab));
            Assert.True(JoinGeometryUtils.AreElementsJoined(m.Doc, WallAt(m, 0, true), slab));
            Assert.Equal("EnhancedSection", GalroLiaOutputRegistry.DiscoverAll(m.Doc).Single(r => r.ViewName == "Section A").OutputKind);
            // Outside ONE CLICK the section run also lays the ground slab compaction.
            Assert.Equal(2, Regions(m).Length);
        }

        [Fact]
        public void GroundSlabDrawsTwoCompactionLayersAndSpecNotesNumbersItsSlab()
        {
            var m = new TestModel("section.json", "Section A");
            Floor slab = Slab(m);
            var section = (ViewSection)m.View("Section A");

            // Two slabs are cut near the ground: the user picks one; Esc draws nothing.
            SectionEnhancementCommand.ExecuteStandaloneGroundSlab(m.UiApp.ActiveUIDocument, section);
            Assert.Contains("FailureReason=UserCancelledFloorSelection", SectionEnhancementCommand.LastGroundSlabAudit);
            Assert.Empty(Regions(m));

            Autodesk.Revit.UI.Selection.Selection.Picks.Enqueue(slab.Id);
            SectionEnhancementCommand.ExecuteStandaloneGroundSlab(m.UiApp.ActiveUIDocument, section);

            Assert.True(SectionEnhancementCommand.LastGroundSlabEngineOk);
            FilledRegion[] regions = Regions(m);
            Assert.Equal(2, regions.Length);
            Assert.All(regions, r => Assert.Equal("GALROLIA_SLAB_COMPACTION_V1", m.Doc.GetElement(r.GetTypeId()).Name));
            // Each layer runs from the inner face of one foundation wall to the other, 150 mm deep under the slab.
            var boxes = regions.Select(r => r.get_BoundingBox(null)).OrderByDescending(b => b.Max.Z).ToArray();
            Assert.Equal(new[] { 100.0, 5900.0, -300.0, -150.0 }, new[] { boxes[0].Min.X, boxes[0].Max.X, boxes[0].Min.Z, boxes[0].Max.Z }.Select(TestModel.Mm));
            Assert.Equal(new[] { -450.0, -300.0 }, new[] { boxes[1].Min.Z, boxes[1].Max.Z }.Select(TestModel.Mm));
            // The slab chosen is kept for the section: SPEC NOTES numbers its marker on that slab, not on the porch.
            string report;
            Assert.Equal(Result.Succeeded, new SectionSpecificationNotesCommandV1().ExecuteForOneClick(m.Doc, section, new GalroLiaOneClickContext.SetupChoices(), out report));
            Assert.Contains("Role=GroundSlab" + System.Environment.NewLine + "Number=2", report);
            Assert.Contains("TargetElementId=" + slab.Id.Value + System.Environment.NewLine + "SelectedGroundSlabId=" + slab.Id.Value, report);
            TextNote marker = new FilteredElementCollector(m.Doc, section.Id).OfClass(typeof(TextNote)).Cast<TextNote>()
                .Single(t => t.TextNoteType.Name == "GALROLIA Spec Section Marker Digit V1");
            Assert.Equal("2", marker.Text);
            Assert.Equal(new[] { 970.0, 2000.0, -75.0 }, new[] { marker.Coord.X, marker.Coord.Y, marker.Coord.Z }.Select(TestModel.Mm));
        }

        [Fact]
        public void GroundSlabOnASectionAt45DegreesCoversTheWholeSlabBetweenTheFoundationWalls()
        {
            // A building turned 45 degrees, cut along its length: the slab runs 5800 mm between the walls' inner faces.
            var m = new TestModel("skewslab.json", "Section D");
            var section = (ViewSection)m.View("Section D");
            SectionEnhancementCommand.ExecuteStandaloneGroundSlab(m.UiApp.ActiveUIDocument, section);

            Assert.True(SectionEnhancementCommand.LastGroundSlabEngineOk);
            FilledRegion[] regions = new FilteredElementCollector(m.Doc, section.Id).OfClass(typeof(FilledRegion)).Cast<FilledRegion>().ToArray();
            Assert.Equal(2, regions.Length);
            Assert.All(regions, r => Assert.Equal(5800.0, TestModel.Mm(r.get_BoundingBox(null).Max.X - r.get_BoundingBox(null).Min.X) * System.Math.Sqrt(2), 1));
        }

        [Fact]
        public void GroundSlabRefusesAPlanView()
        {
            var m = new TestModel("section.json", "Level 1");
            string message = "";
            Assert.Equal(Result.Failed, new GroundSlabCommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));
            Assert.Contains(TaskDialog.Shown, d => d.Contains("Open a section view first."));
            Assert.Empty(Regions(m));
        }
    }
}
