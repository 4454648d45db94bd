/*
 * These tests check the sheeting command end to end, each on a fresh model opened from a test
 * file. The first two register or generate views, then call RunSilently, which wraps one command
 * run between Begin and End of the one-click context and hands it the model's only title block
 * type. The tests then read the resulting sheets and viewports back from the document and check
 * sheet numbers, names, which views are placed and where. The last test runs the command with no
 * context at all, against a model with no title block, and expects failure with no sheets created.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using Xunit;
using Engine = RevitAIPlugin.Shared.ArchitecturalSheetEngine;
using Kind = RevitAIPlugin.Shared.GalroLiaOutputRegistry.OutputKind;

namespace RevitAIPlugin.Tests
{
    public class SheetingCommandTests
    {
        /// <summary>Runs SHEETING silently, as ONE CLICK runs it with its setup's title block: on its own it closes on the WPF status pane.</summary>
        private static void RunSilently(TestModel m)
        {
            // Single() throws unless the model holds exactly one title block type, so every model
            // passed here must contain exactly one.
            FamilySymbol tb = new FilteredElementCollector(m.Doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().Cast<FamilySymbol>().Single();
            string message = null;
            try
            {
                // End sits in the finally so that a failing assertion cannot leave the context
                // open for the next test, since tests share process-wide state and run one at a
                // time.
                GalroLiaOneClickContext.Begin(new GalroLiaOneClickContext.SetupChoices { SelectedTitleBlockTypeId = tb.Id }, true);
                Assert.Equal(Result.Succeeded, new SheetingAICommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));
            }
            finally { GalroLiaOneClickContext.End(); }
        }

        [Fact]
        public void SheetingPutsEachRegisteredViewOnOneCdSheetInsideTheUsableArea()
        {
            var m = new TestModel("sheeting.json", "Level 1");
            string[] views = { "Level 1", "Level 2", "CD NORTH ELEVATION", "CD EAST ELEVATION", "CD SOUTH ELEVATION", "CD WEST ELEVATION", "Section 1" };
            // Registration writes to the document, so it runs inside a transaction that is
            // committed before the command runs.
            using (var t = new Transaction(m.Doc, "register"))
            {
                t.Start();
                // The kind is chosen by index: 0 and 1 are floor plans, 2 to 5 are elevations and
                // 6 is the section. The out result is discarded, so a failed registration only
                // shows up in the later assertions.
                for (int i = 0; i < views.Length; i++)
                    GalroLiaOutputRegistry.TryRegisterByExactName(m.Doc, views[i], i < 2 ? Kind.DocumentedFloorPlan : i < 6 ? Kind.Elevation : Kind.EnhancedSection, "test", out _);
                t.Commit();
            }
            RunSilently(m);

            // Sorting by sheet number makes the exact array comparison below independent of
            // collector order.
            var sheets = new FilteredElementCollector(m.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().OrderBy(s => s.SheetNumber).ToList();
            // Each group needs more than half the usable area, so no two share a sheet and each goes through its own placer.
            Assert.Contains("MinimumSafeSheetCount=3", Engine.LastAdaptiveMeasureHandoff);
            Assert.Contains("Reason=NoConsolidationBenefit", Engine.LastAdaptiveProductionAudit);
            Assert.Equal(new[] { "CD-20-FP-01", "CD-30-EL-01", "CD-40-SEC-01" }, sheets.Select(s => s.SheetNumber).ToArray());
            var viewports = new FilteredElementCollector(m.Doc).OfClass(typeof(Viewport)).Cast<Viewport>().ToList();
            // Assert.Single fails on both a missing and a duplicated placement of a view.
            foreach (string v in views) Assert.Single(viewports, p => p.ViewId == m.View(v).Id);
            foreach (ViewSheet s in sheets)
            {
                Engine.SheetRectFt usable = Engine.ComputeUsableAreaDetected(m.Doc, s, null);
                foreach (ElementId id in s.GetAllViewports())
                {
                    Outline o = ((Viewport)m.Doc.GetElement(id)).GetBoxOutline();
                    // The 1e-6 ft tolerance lets a viewport edge that lies exactly on the usable
                    // boundary pass despite floating-point rounding.
                    Assert.True(o.MinimumPoint.X >= usable.MinX - 1e-6 && o.MaximumPoint.X <= usable.MaxX + 1e-6
                        && o.MinimumPoint.Y >= usable.MinY - 1e-6 && o.MaximumPoint.Y <= usable.MaxY + 1e-6, s.SheetNumber);
                }
            }
        }

        [Fact]
        public void OpeningPresentationPagesPastTheFirstGetTheirOwnSheetWithoutOverlaps()
        {
            var m = new TestModel("openingsheets.json", "Level 1");
            OpeningTests.Run(new DoorLegendCommandV2(), m, 1);
            OpeningTests.Run(new WindowLegendCommandV2(), m, 1);
            RunSilently(m);

            // The A2 sheet holds two panels, so the four door and window panels need two pages.
            var sheets = new FilteredElementCollector(m.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().OrderBy(s => s.SheetNumber).ToList();
            Assert.Equal(new[] { "CD-50-OP-01 CD DOOR & WINDOW PRESENTATION 01", "CD-50-OP-02 CD DOOR & WINDOW PRESENTATION 02" },
                sheets.Select(s => s.SheetNumber + " " + s.Name).ToArray());
            var viewports = new FilteredElementCollector(m.Doc).OfClass(typeof(Viewport)).Cast<Viewport>().ToList();
            foreach (string v in new[] { "CD DOOR - D1", "CD DOOR - D2", "CD WINDOW - W1", "CD WINDOW - W2" })
                Assert.Single(viewports, p => p.ViewId == m.View(v).Id);
            foreach (ViewSheet s in sheets)
            {
                var outlines = s.GetAllViewports().Select(id => ((Viewport)m.Doc.GetElement(id)).GetBoxOutline()).ToList();
                // Each page must hold exactly two panels, and Intersects with a tolerance of 0
                // fails as soon as the two boxes overlap.
                Assert.Equal(2, outlines.Count);
                Assert.False(outlines[0].Intersects(outlines[1], 0), s.SheetNumber);
            }
        }

        [Fact]
        public void SheetingWithoutATitleBlockFails()
        {
            var m = new TestModel("box.json", "Level 1");
            string message = null;
            // The box model is used because the command must find no title block type, and it is
            // run without a one-click context.
            Assert.Equal(Result.Failed, new SheetingAICommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));
            Assert.Equal("NoTitleBlockTypeLoaded", message);
            Assert.Empty(new FilteredElementCollector(m.Doc).OfClass(typeof(ViewSheet)));
        }
    }
}
