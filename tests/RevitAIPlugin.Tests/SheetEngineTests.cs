/*
 * Exercises the architectural sheet engine: choosing a title block, the placers that put plans,
 * elevations and sections on numbered sheets, branding the package sheets, and the adaptive
 * planner that measures view groups and packs them. Tests call the engine's static methods inside
 * their own transactions on fresh models. They then read back sheets and viewports, and the
 * engine's static results such as LastGlobalPackResult and LastAdaptiveMeasureHandoff. Placements
 * are judged against the usable area the engine itself computes for each sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using Xunit;
using Engine = RevitAIPlugin.Shared.ArchitecturalSheetEngine;

namespace RevitAIPlugin.Tests
{
    public class SheetEngineTests
    {
        /// <summary>
        /// Looks up the views by name and keeps them in the order given, which is the order the
        /// placers receive them.
        /// </summary>
        private static List<View> Views(TestModel m, params string[] names) => names.Select(n => m.View(n)).ToList();
        private static readonly string[] Plans = { "Level 1", "Level 2" };
        private static readonly string[] Elevations = { "CD NORTH ELEVATION", "CD EAST ELEVATION", "CD SOUTH ELEVATION", "CD WEST ELEVATION" };

        /// <summary>
        /// Single throws unless the model holds exactly one title block type, which the sheet tests
        /// rely on.
        /// </summary>
        private static FamilySymbol TitleBlock(TestModel m) =>
            new FilteredElementCollector(m.Doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().Cast<FamilySymbol>().Single();

        /// <summary>
        /// Ordered by sheet number so the expected arrays can be compared position by position.
        /// </summary>
        private static List<ViewSheet> Sheets(TestModel m) =>
            new FilteredElementCollector(m.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().OrderBy(s => s.SheetNumber).ToList();

        /// <summary>Every viewport of the sheet lies inside the sheet's usable drawing area.</summary>
        private static void AssertInsideUsableArea(TestModel m, ViewSheet sheet)
        {
            Engine.SheetRectFt usable = Engine.ComputeUsableAreaDetected(m.Doc, sheet, null);
            foreach (ElementId id in sheet.GetAllViewports())
            {
                Outline o = ((Viewport)m.Doc.GetElement(id)).GetBoxOutline();
                // The 1e-6 ft margin lets a viewport lying exactly on an edge of the usable area
                // pass despite rounding.
                Assert.True(o.MinimumPoint.X >= usable.MinX - 1e-6 && o.MaximumPoint.X <= usable.MaxX + 1e-6
                    && o.MinimumPoint.Y >= usable.MinY - 1e-6 && o.MaximumPoint.Y <= usable.MaxY + 1e-6, sheet.SheetNumber);
            }
        }

        [Fact]
        public void TitleBlockSelectionFollowsTheRunModeAndFailsWithoutATitleBlock()
        {
            var none = new TestModel("box.json");
            // box.json has no title block type loaded, so selection fails with this reason.
            Assert.False(Engine.TrySelectTitleBlock(none.Doc, none.UiApp.ActiveUIDocument, out _, out string reason));
            Assert.Equal("NoTitleBlockTypeLoaded", reason);

            var m = new TestModel("sheets.json");
            UIDocument ui = m.UiApp.ActiveUIDocument;
            // GALROLIA Standard: its title block family is not shipped, so it cannot be loaded.
            TaskDialog.Answers.Enqueue(TaskDialogResult.CommandLink1);
            Assert.False(Engine.TrySelectTitleBlock(m.Doc, ui, out _, out reason));
            Assert.Equal("StandardRfaAbsent", reason);
            // Custom: the picker offers the loaded types; cancelling it cancels the run.
            TaskDialog.Answers.Enqueue(TaskDialogResult.CommandLink2);
            TaskDialog.Answers.Enqueue(TaskDialogResult.Cancel);
            Assert.False(Engine.TrySelectTitleBlock(m.Doc, ui, out _, out reason));
            Assert.Equal("TitleBlockSelectionCancelled", reason);
            TaskDialog.Answers.Enqueue(TaskDialogResult.CommandLink2);
            TaskDialog.Answers.Enqueue(TaskDialogResult.CommandLink1);
            // CommandLink2 chooses Custom, then CommandLink1 takes the first loaded type in the
            // picker; the result is marked as chosen by the user.
            Assert.True(Engine.TrySelectTitleBlock(m.Doc, ui, out Engine.TitleBlockSelection sel, out reason));
            Assert.Equal("A1 Title Block", sel.FamilyName);
            Assert.Equal("A1 Landscape", sel.TypeName);
            Assert.True(sel.SelectedByUser);

            // ONE CLICK asks nothing: it takes the setup's title block, and fails when the setup has none.
            try
            {
                // ONE CLICK starts with empty setup choices; the finally ends the static context
                // even if an assert fails, so it does not leak into other tests.
                GalroLiaOneClickContext.Begin(new GalroLiaOneClickContext.SetupChoices(), true);
                Assert.False(Engine.TrySelectTitleBlock(m.Doc, ui, out _, out reason));
                Assert.Equal("OneClickTitleBlockMissing", reason);
                // Once the setup holds the title block's id, the same call succeeds without any
                // dialog.
                GalroLiaOneClickContext.Setup.SelectedTitleBlockTypeId = TitleBlock(m).Id;
                Assert.True(Engine.TrySelectTitleBlock(m.Doc, ui, out sel, out reason));
                Assert.Equal("A1 Landscape", sel.TypeName);
            }
            finally { GalroLiaOneClickContext.End(); }
        }

        [Fact]
        public void GroupPlacersPutEachViewOnOneSheetInsideTheUsableArea()
        {
            var m = new TestModel("sheets.json");
            FamilySymbol tb = TitleBlock(m);
            var sheets = new List<Engine.SheetInfo>();
            var placements = new List<Engine.PlacedViewportInfo>();
            var skips = new List<string>();
            var log = new StringBuilder();
            using (var t = new Transaction(m.Doc, "sheets"))
            {
                t.Start();
                // Handed to the placers so they can regenerate the document while the transaction
                // is open.
                Action regen = () => m.Doc.Regenerate();
                // Every placer appends to the same sheets, placements, skips and log; the plan
                // placer runs first, so placements[0] and [1] are the two plans compared below.
                Engine.PlaceFloorPlansHorizontalRow(m.Doc, tb, null, Views(m, Plans), sheets, placements, null, skips, log, regen);
                Engine.PlaceElevations2x2(m.Doc, tb, null, Views(m, Elevations), sheets, placements, null, skips, log, regen);
                Engine.PlaceEnhancedSectionsOnePerSheet(m.Doc, tb, null, Views(m, "Section 1"), sheets, placements, skips, log, regen);
                t.Commit();
            }

            Assert.Empty(skips);
            // One sheet per group, each numbered from 01: plans as CD-20-FP, elevations as
            // CD-30-EL and the section as CD-40-SEC.
            Assert.Equal(new[] { "CD-20-FP-01", "CD-30-EL-01", "CD-40-SEC-01" }, Sheets(m).Select(s => s.SheetNumber).ToArray());
            Assert.Equal(new[] { "CD FLOOR PLANS 01", "CD ELEVATIONS 01", "CD SECTIONS 01" }, Sheets(m).Select(s => s.Name).ToArray());
            foreach (string view in Plans.Concat(Elevations).Concat(new[] { "Section 1" }))
                Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(Viewport)).Cast<Viewport>(), v => v.ViewId == m.View(view).Id);
            // Viewports per sheet: 2 plans, 4 elevations in the 2 x 2 grid, and 1 section.
            Assert.Equal(new[] { 2, 4, 1 }, Sheets(m).Select(s => s.GetAllViewports().Count).ToArray());
            foreach (ViewSheet s in Sheets(m)) AssertInsideUsableArea(m, s);
            // The two plans hang from one top line.
            Outline p1 = ((Viewport)m.Doc.GetElement(placements[0].ViewportId)).GetBoxOutline(), p2 = ((Viewport)m.Doc.GetElement(placements[1].ViewportId)).GetBoxOutline();
            // The two plan viewports' top edges must match to 6 decimal places.
            Assert.Equal(p1.MaximumPoint.Y, p2.MaximumPoint.Y, 6);

            // A second run finds every view on its sheet and adds nothing.
            using (var t = new Transaction(m.Doc, "again"))
            {
                t.Start();
                // Called again with a fresh sheets list and no regen callback; the section is
                // already on a sheet, so the count stays at 3 and the log records the reuse.
                Engine.PlaceEnhancedSectionsOnePerSheet(m.Doc, tb, null, Views(m, "Section 1"), new List<Engine.SheetInfo>(), placements, skips, log, null);
                t.Commit();
            }
            Assert.Equal(3, Sheets(m).Count);
            Assert.Contains("failureReason=alreadyOnGalroLiaSheet-reused", log.ToString());

            // Branding: one logo per package sheet, in the zone kept clear below the drawing area; a rerun reuses it.
            Assert.Contains("Result=Succeeded", Engine.BrandGalroLiaPackageSheets(m.Doc));
            string again = Engine.BrandGalroLiaPackageSheets(m.Doc);
            Assert.Contains("LogoInstancesReused=3", again);
            foreach (ViewSheet s in Sheets(m))
            {
                ImageInstance logo = Assert.Single(new FilteredElementCollector(m.Doc, s.Id).OfClass(typeof(ImageInstance)).Cast<ImageInstance>());
                // Each logo's top edge lies below the bottom of the usable area, so it stays out
                // of the zone where viewports go.
                Assert.True(logo.get_BoundingBox(s).Max.Y < Engine.ComputeUsableAreaDetected(m.Doc, s, null).MinY);
                Assert.True(logo.Pinned);
            }
        }

        [Fact]
        public void MeasuringPacksTheGroupsAndTheAdaptiveBuildSharesOneSheet()
        {
            var m = new TestModel("sheets.json");
            FamilySymbol tb = TitleBlock(m);
            var log = new StringBuilder();
            // A measure-only pass; afterwards no sheet remains, and the results are read from the
            // static LastGlobalPackResult and LastAdaptiveMeasureHandoff.
            Engine.AdaptiveSheetPlannerMeasureOnly(m.Doc, tb, null, Views(m, Plans), Views(m, Elevations), Views(m, "Section 1"), 0, 0, 0, false, log);

            // The probe sheet is rolled back; the measured groups all fit one sheet, stacked.
            Assert.Empty(Sheets(m));
            Engine.GlobalPackResult pack = Engine.LastGlobalPackResult;
            Assert.Equal(new[] { "FloorPlans", "Elevations", "Sections" }, pack.GroupsPresent.ToArray());
            Assert.Equal(1, pack.MinimumSafeSheetCount);
            Assert.Equal("FloorPlans+Elevations+Sections", pack.SelectedGrouping);
            Engine.MeasuredGroupRect plans = pack.MeasuredGroups[0];
            Assert.Equal(408.0, plans.WidthMm, 3);   // two 200 mm plans and the 8 mm gap
            Assert.Equal(120.0, plans.HeightMm, 3);
            Assert.Contains("PlansPlusElevationsPlusSectionsFits=yes", Engine.LastAdaptiveMeasureHandoff);

            var sheets = new List<Engine.SheetInfo>();
            var placements = new List<Engine.PlacedViewportInfo>();
            Engine.AdaptiveProductionResult result;
            using (var t = new Transaction(m.Doc, "adaptive"))
            {
                t.Start();
                // Production follows the measured fit of one sheet: all three groups go on a
                // single sheet with 2 + 4 + 1 = 7 viewports, numbered as the floor plan sheet.
                Assert.True(Engine.TryExecuteAdaptiveSheetingProduction(m.Doc, tb, null, Views(m, Plans), Views(m, Elevations), Views(m, "Section 1"), null,
                    sheets, placements, new List<string>(), log, () => m.Doc.Regenerate(), out result));
                t.Commit();
            }
            // Sorted first, because the order in which the groups were placed is not part of what
            // is asserted.
            Assert.Equal(new[] { "Elevations", "FloorPlans", "Sections" }, result.GroupsPlacedAdaptively.OrderBy(g => g).ToArray());
            ViewSheet shared = Assert.Single(Sheets(m));
            Assert.Equal("CD-20-FP-01", shared.SheetNumber);
            Assert.Equal("CD FLOOR PLANS + ELEVATIONS 01", shared.Name);
            Assert.Equal(7, shared.GetAllViewports().Count);
            AssertInsideUsableArea(m, shared);
            // The production audit must not report any collision between the placed viewports.
            Assert.DoesNotContain("CollisionFree=no", result.Audit);
        }
    }
}
