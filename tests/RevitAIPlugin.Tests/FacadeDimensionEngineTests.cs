/*
 * Runs the facade dimensioning engines against the facade.json model and checks the chains they
 * create, by segment lengths in millimetres. Each test loads its own TestModel, so a window moved
 * in one test does not carry into another. Revit stores lengths in feet, so millimetre inputs are
 * divided by 304.8, and results go back through TestModel.Mm. The last test checks that bad inputs
 * are refused by failure reasons and that no Dimension element is left behind.
 */
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Shared.Facade;
using Xunit;

namespace RevitAIPlugin.Tests
{
    /// <summary>facade.json: a 12 x 8 m rectangle of 300 mm exterior walls, two 1200 mm windows in the south wall at 3 m and 8 m.</summary>
    public class FacadeDimensionEngineTests
    {
        /// <summary>
        /// Returns the segment values in chain order. A segment with no value makes the nullable
        /// Value throw, so the test fails instead of reading a zero.
        /// </summary>
        private static double[] Segments(Dimension d) => d.Segments.Cast<DimensionSegment>().Select(s => TestModel.Mm(s.Value.Value)).ToArray();

        private static Dimension Dim(Document doc, ElementId id) => (Dimension)doc.GetElement(id);

        /// <summary>
        /// Matches a wall when its location curve passes within 1e-6 ft of the point. Single throws
        /// on zero or several matches, so callers pick mid-wall points such as (0, 4000) and never
        /// a corner, where two walls meet.
        /// </summary>
        private static Wall WallThrough(Document doc, double xMm, double yMm) =>
            new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Single(w => ((LocationCurve)w.Location).Curve.Distance(new XYZ(xMm / 304.8, yMm / 304.8, 0)) < 1e-6);

        [Fact]
        public void FacadeDimeDimensionsEachFacadeOfTheExteriorComponent()
        {
            // FacadeDimensionCommand's run after its settings window: topology, one scope per facade group, one chain each.
            var m = new TestModel("facade.json", "Level 1");
            var plan = (ViewPlan)m.View("Level 1");
            var topology = FacadeTopologyBuilder.Build(m.Doc, plan);
            Assert.Equal("", topology.FailureReason);
            var groups = topology.Components.Single().FacadeGroups;
            // Builds one chain per facade group, scoped to exterior faces. Each call gets its own
            // log, which is not inspected.
            var outcomes = groups.Select(g => SingleComponentFacadeDimeChain.TryExecute(m.Doc, plan,
                FacadeTopologyBuilder.ResolveScope(g, FacadeDimeRuntimeContext.WallReferenceMode.ExteriorFace), new StringBuilder())).ToList();

            Assert.Equal(new[] { "West", "South", "East", "North" }, groups.Select(g => g.Orientation).ToArray());
            Assert.All(outcomes, o => Assert.True(o.OpeningCreated && o.WallCreated && o.OverallCreated && o.CrossInterferenceCount == 0));
            var south = outcomes[1].DimensionIds.Select(id => (Dimension)m.Doc.GetElement(new ElementId(id))).ToList();
            // Windows centred at 3000 and 8000 with width 1200 give jambs at 2400–3600 and
            // 7400–8600. The chain runs from the west exterior face at -150 to the east one at
            // 12150: 2550, 1200, 3800, 1200 and 3550 sum to 12300.
            Assert.Equal(new[] { 2550.0, 1200, 3800, 1200, 3550 }, Segments(south[0]));
            // 300 mm walls centred on 0 and 12000 give -150 to 150 (300), 150 to 11850 (11700),
            // then 11850 to 12150 (300).
            Assert.Equal(new[] { 300.0, 11700, 300 }, Segments(south[1]));
            Assert.Equal(12300, TestModel.Mm(south[2].Value.Value));
            // The runtime context must be switched off again once every chain has run.
            Assert.False(FacadeDimeRuntimeContext.IsActive);
        }

        [Fact]
        public void FacadeDimeTopologyPassesOverAnInPlaceWall()
        {
            // facadeinplace.json: the facade.json rectangle without windows, and an in-place wall (a family instance in the
            // walls category) inside it.
            var m = new TestModel("facadeinplace.json", "Level 1");
            var topology = FacadeTopologyBuilder.Build(m.Doc, (ViewPlan)m.View("Level 1"));

            Assert.Equal("", topology.FailureReason);
            Assert.Equal(new[] { "West", "South", "East", "North" }, topology.Components.Single().FacadeGroups.Select(g => g.Orientation).ToArray());
        }

        [Fact]
        public void WallOverallEngineGivesEachSideAWallChainAndAnOverallOfTheMeasuredLength()
        {
            var m = new TestModel("facade.json", "Level 1");
            var run = FullStackDimensionV2WallOverallEngine.CreateAutomaticWallAndOverallV2(m.Doc, (ViewPlan)m.View("Level 1"),
                new FullStackDimensionV2WallOverallEngine.V2WallOverallLogger(new StringBuilder()));

            // This engine orders its sides from South, not in the topology's West-first order.
            Assert.Equal(new[] { "South", "East", "North", "West" }, run.Sides.Select(s => s.SideName).ToArray());
            Assert.All(run.Sides, s => Assert.True(s.WallChainCreated && s.OverallCreated));
            var south = run.Sides[0];
            Assert.Equal(new[] { 300.0, 11700, 300 }, Segments(Dim(m.Doc, south.WallChainDimensionId)));
            Assert.Equal(12300, TestModel.Mm(Dim(m.Doc, south.OverallDimensionId).Value.Value));
            // The east side measures the 8000 mm depth plus two half thicknesses: 8300.
            Assert.Equal(8300, TestModel.Mm(Dim(m.Doc, run.Sides[1].OverallDimensionId).Value.Value));
        }

        [Fact]
        public void SideEngineChainsTheWindowEdgesBetweenTheFacadeEnds()
        {
            var m = new TestModel("facade.json", "Level 1");
            Wall west = WallThrough(m.Doc, 0, 4000), east = WallThrough(m.Doc, 12000, 4000), south = WallThrough(m.Doc, 6000, 0);
            // Baseline 2000 mm south of the south wall's location line, spanning its full length,
            // in feet.
            var baseLine = Line.CreateBound(new XYZ(0, -2000 / 304.8, 0), new XYZ(12000 / 304.8, -2000 / 304.8, 0));
            var result = FullStackDimensionCommandV5.CreateDimensionsForSideV5(m.Doc, (ViewPlan)m.View("Level 1"), new[] { west, east }, new[] { south },
                XYZ.BasisX, XYZ.BasisX, XYZ.BasisY.Negate(), baseLine, "South", new FullStackDimensionCommandV5.FullStackV5Logger(new StringBuilder(), null));

            Assert.True(result.Success && result.WallChainCreated && result.OverallCreated);
            Assert.Equal(2, result.VisibleOpeningCount);
            // Two windows with two jambs each give four opening references.
            Assert.Equal(4, result.OpeningReferenceCount);
            Assert.Equal(new[] { 2550.0, 1200, 3800, 1200, 3550 }, Segments(Dim(m.Doc, result.OpeningDimensionId)));
            Assert.Equal(12300, TestModel.Mm(Dim(m.Doc, result.OverallDimensionId).Value.Value));
        }

        [Fact]
        public void SideEngineTakesTheWindowsOwnPlanesWhenAJambLiesBesideTheWallEnd()
        {
            // The window at 3 m moved to 900 mm: its west jamb lies 300 mm from the wall's end, where no cut face counts
            // as a jamb, so the window's own Left and Right planes are taken.
            var m = new TestModel("facade.json", "Level 1");
            FamilyInstance window = new FilteredElementCollector(m.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Single(w => TestModel.Mm(((LocationPoint)w.Location).Point.X) == 3000);
            using (var t = new Transaction(m.Doc, "Move window"))
            {
                t.Start();
                ((LocationPoint)window.Location).Point = new XYZ(900 / 304.8, 0, 0);
                t.Commit();
            }
            var baseLine = Line.CreateBound(new XYZ(0, -2000 / 304.8, 0), new XYZ(12000 / 304.8, -2000 / 304.8, 0));
            var result = FullStackDimensionCommandV5.CreateDimensionsForSideV5(m.Doc, (ViewPlan)m.View("Level 1"),
                new[] { WallThrough(m.Doc, 0, 4000), WallThrough(m.Doc, 12000, 4000) }, new[] { WallThrough(m.Doc, 6000, 0) },
                XYZ.BasisX, XYZ.BasisX, XYZ.BasisY.Negate(), baseLine, "South", new FullStackDimensionCommandV5.FullStackV5Logger(new StringBuilder(), null));

            Dimension openings = Dim(m.Doc, result.OpeningDimensionId);
            // From -150: 450 to the jamb at 300, 1200 across the window, 5900 to 7400, then the
            // unmoved window and the 3550 end as before.
            Assert.Equal(new[] { 450.0, 1200, 5900, 1200, 3550 }, Segments(openings));
            // Both references on the moved window come from the window element itself, not from
            // faces cut in the wall.
            Assert.Equal(2, openings.References.Cast<Reference>().Count(r => r.ElementId == window.Id));
        }

        [Fact]
        public void EnginesRefuseMissingInputsWithoutCreatingAnything()
        {
            var m = new TestModel("facade.json", "Level 1");
            // Only one bounding wall and a null logger are passed. The side engine must reject
            // them before it reads the short placeholder baseline.
            var result = FullStackDimensionCommandV5.CreateDimensionsForSideV5(m.Doc, (ViewPlan)m.View("Level 1"), new[] { WallThrough(m.Doc, 0, 4000) }, null,
                XYZ.BasisX, XYZ.BasisX, XYZ.BasisY.Negate(), Line.CreateBound(XYZ.Zero, XYZ.BasisX), "South", null);
            // A null plan must give the document-or-plan failure and no sides.
            var run = FullStackDimensionV2WallOverallEngine.CreateAutomaticWallAndOverallV2(m.Doc, null, null);

            Assert.False(result.Success);
            Assert.Equal("Need at least 2 chain walls.", result.FailureReason);
            Assert.Equal("missing document or plan", run.FailureReason);
            Assert.Empty(run.Sides);
            // Neither refused call may leave any dimension in the document.
            Assert.Equal(0, new FilteredElementCollector(m.Doc).OfClass(typeof(Dimension)).GetElementCount());
        }
    }
}
