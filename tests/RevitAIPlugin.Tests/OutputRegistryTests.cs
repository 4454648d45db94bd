/*
 * Checks the output registry that stamps a view with the kind of output and the command that made
 * it. A registration needs an open transaction, a committed one can be found again by kind, and a
 * rolled-back one leaves no stamp. The single test runs in order on one model, so the later counts
 * rely on the two registrations committed in the first transaction.
 */
using System.Linq;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class OutputRegistryTests
    {
        [Fact]
        public void RegisteredViewIsFoundByKindAndNeedsATransaction()
        {
            var m = new TestModel("box.json");
            View plan = m.View("Level 1");
            string reason;

            // Outside a transaction the stamp cannot be written.
            Assert.False(GalroLiaOutputRegistry.TryRegister(m.Doc, plan, GalroLiaOutputRegistry.OutputKind.DocumentedFloorPlan, GalroLiaOutputRegistry.SourceCommand.FullStackV5Auto, out reason));
            Assert.NotNull(reason);

            using (var t = new Transaction(m.Doc, "register"))
            {
                t.Start();
                // Inside the transaction the same registration now succeeds, this time through the
                // overload that takes the view's ElementId instead of the View.
                Assert.True(GalroLiaOutputRegistry.TryRegister(m.Doc, plan.Id, GalroLiaOutputRegistry.OutputKind.DocumentedFloorPlan, GalroLiaOutputRegistry.SourceCommand.FullStackV5Auto, out reason));
                // Registers a second view by its exact name, with another kind and source command,
                // giving the second entry that DiscoverAll counts below.
                Assert.True(GalroLiaOutputRegistry.TryRegisterByExactName(m.Doc, "Section 1", GalroLiaOutputRegistry.OutputKind.EnhancedSection, GalroLiaOutputRegistry.SourceCommand.SectionAI, out reason));
                t.Commit();
            }

            // The kind is asked for in lower case though registered as DocumentedFloorPlan; the
            // single name expected shows the lookup matches it and leaves out the EnhancedSection
            // entry.
            var plans = GalroLiaOutputRegistry.DiscoverByKind(m.Doc, "documentedfloorplan");
            Assert.Equal(new[] { "Level 1" }, plans.Select(r => r.ViewName).ToArray());
            Assert.Equal("FullStackV5Auto", plans[0].SourceCommand);
            Assert.Equal(2, GalroLiaOutputRegistry.DiscoverAll(m.Doc).Count);

            // A registration rolled back leaves no stamp.
            using (var t = new Transaction(m.Doc, "rolled back"))
            {
                t.Start();
                GalroLiaOutputRegistry.TryRegister(m.Doc, m.View("APEX"), GalroLiaOutputRegistry.OutputKind.DocumentedFloorPlan, "x", out reason);
                t.RollBack();
            }
            Assert.False(GalroLiaOutputRegistry.IsGalroLiaOwned(m.View("APEX")));
            // An unknown name fails with a reason made of notFound: followed by the name that was
            // asked for.
            Assert.False(GalroLiaOutputRegistry.TryRegisterByExactName(m.Doc, "No Such View", "Elevation", "x", out reason));
            Assert.Equal("notFound:No Such View", reason);
        }
    }
}
