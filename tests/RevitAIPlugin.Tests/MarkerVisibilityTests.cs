/*
 * Tests how the plugin's own presentation markers are hidden on the Level 1 plan of box.json. It
 * creates a section and registers it in the output registry as a door legend, so its marker in the
 * plan counts as plugin output. The model's Section 1 stays a user section. It then checks which
 * plans are eligible, hides markers once, and checks that a second pass hides nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class MarkerVisibilityTests
    {
        [Fact]
        public void PresentationMarkersAreHiddenOnDocumentationPlansOnly()
        {
            var m = new TestModel("box.json");
            ViewPlan plan = (ViewPlan)m.View("Level 1");
            ViewSection legend;
            using (var t = new Transaction(m.Doc, "legend"))
            {
                t.Start();
                ElementId sectionType = new FilteredElementCollector(m.Doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.Section).Id;
                // The crop transform is copied from Section 1 so the new section faces the same
                // way. Min and Max are in feet and give a box that crosses the plan, so its marker
                // appears there.
                var box = new BoundingBoxXYZ { Transform = m.View("Section 1").CropBox.Transform, Min = new XYZ(-3, -1, -2), Max = new XYZ(3, 9, 0) };
                legend = ViewSection.CreateSection(m.Doc, sectionType, box);
                legend.Name = "CD DOOR - D1";
                // Registering records the view as a DoorLegend output of DoorLegendV2. It must
                // succeed inside the open transaction.
                Assert.True(GalroLiaOutputRegistry.TryRegister(m.Doc, legend, GalroLiaOutputRegistry.OutputKind.DoorLegend, GalroLiaOutputRegistry.SourceCommand.DoorLegendV2, out string reason));
                t.Commit();
            }

            // The APEX plan sits on a helper level: not a documentation plan. Level 1 is eligible by its content.
            List<ViewPlan> eligible = GalroLiaReferenceMarkerVisibility.GetEligibleArchitecturalFloorPlans(m.Doc, plan);
            Assert.Equal(new[] { "Level 1" }, eligible.Select(p => p.Name).ToArray());
            // The documented-plans list is empty in this model, while the floor-plan list above
            // holds Level 1.
            Assert.Empty(GalroLiaReferenceMarkerVisibility.GetEligibleDocumentedPlans(m.Doc));

            // Section markers are viewer elements. A collector scoped to the plan's id returns
            // only those the plan shows, so a hidden marker drops out of this list.
            string[] Viewers() => new FilteredElementCollector(m.Doc, plan.Id).OfCategory(BuiltInCategory.OST_Viewers).Select(e => e.Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "CD DOOR - D1", "Section 1" }, Viewers());

            using (var t = new Transaction(m.Doc, "hide"))
            {
                t.Start();
                // Returns the number of markers hidden: one, the registered legend's marker.
                Assert.Equal(1, GalroLiaReferenceMarkerVisibility.HideGalroLiaPresentationMarkersOnEligibleFloorPlans(m.Doc, plan, new StringBuilder()));
                t.Commit();
            }
            // The user's own section keeps its marker; a second pass finds nothing more to hide.
            Assert.Equal(new[] { "Section 1" }, Viewers());
            using (var t = new Transaction(m.Doc, "again"))
            {
                t.Start();
                // The legend's marker is already hidden, so this pass hides 0. Null is passed for
                // the last argument.
                Assert.Equal(0, GalroLiaReferenceMarkerVisibility.HideInternalPresentationMarkersOnDocumentationViews(m.Doc, new List<ElementId> { legend.Id }, plan, null));
                t.Commit();
            }
        }
    }
}
