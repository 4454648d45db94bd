using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class CurtainWallTests
    {
        /// <summary>As ONE CLICK runs it: through the module bridge, silent, so its status goes to the run's record
        /// instead of the WPF status pane (the standalone command's sheet offer opens a WPF window).</summary>
        private static Result Run(TestModel m)
        {
            string message = "";
            GalroLiaOneClickContext.Begin(null, true);
            try { return GalroLiaOneClickModuleBridge.CreateCurtainWallCommand().Execute(m.CommandData, ref message, new ElementSet()); }
            finally { GalroLiaOneClickContext.End(); }
        }

        private static List<T> All<T>(TestModel m) where T : Element =>
            new FilteredElementCollector(m.Doc).OfClass(typeof(T)).Cast<T>().ToList();

        [Fact]
        public void CurtainWallsAreCodedScheduledAndLabelledOnce()
        {
            var m = new TestModel("curtainwalls.json", "Level 1");
            Assert.Equal(Result.Succeeded, Run(m));

            List<Wall> cws = All<Wall>(m).Where(w => w.WallType.Kind == WallKind.Curtain).OrderBy(w => w.Id.Value).ToList();
            // 4000 long (2 panels) sorts before the two 6000 long ones (6 panels each).
            Assert.Equal(new[] { "CW2", "CW2", "CW1" }, cws.Select(w => w.LookupParameter("Comments").AsString()));
            Assert.Equal(new[] { 6, 6, 2 }, cws.Select(w => w.LookupParameter("CD Panel Count").AsInteger()));

            ViewSchedule schedule = All<ViewSchedule>(m).Single();
            Assert.Equal("GALROLIA Curtain Wall Schedule", schedule.Name);
            TableSectionData body = schedule.GetTableData().GetSectionData(SectionType.Body);
            Assert.Equal(new[] { "CW Code", "Type", "Width", "Height", "Qty", "Panels" }, Enumerable.Range(0, body.NumberOfColumns).Select(c => body.GetCellText(0, c)));
            Assert.Equal(new[] { "CW1|Storefront|4000|3000|1|2", "CW2|Storefront|6000|3000|2|6" },
                Enumerable.Range(1, body.NumberOfRows - 1).Select(r => string.Join("|", Enumerable.Range(0, body.NumberOfColumns).Select(c => body.GetCellText(r, c)))));

            Assert.Equal(new[] { "CW Legend - CW1", "CW Legend - CW2" }, All<ViewSection>(m).Select(v => v.Name).OrderBy(n => n));
            Assert.Equal(2, GalroLiaOutputRegistry.DiscoverByKind(m.Doc, GalroLiaOutputRegistry.OutputKind.CurtainWallLegend).Count);
            View plan = m.View("Level 1");
            Assert.Equal(0, new FilteredElementCollector(m.Doc, plan.Id).OfCategory(BuiltInCategory.OST_Viewers).GetElementCount());
            Assert.Equal(new[] { "CW1", "CW2", "CW2" }, new FilteredElementCollector(m.Doc, plan.Id).OfClass(typeof(TextNote)).Cast<TextNote>().Select(t => t.Text).OrderBy(t => t));

            // A second run replaces the schedule and sections and reuses the labels.
            Assert.Equal(Result.Succeeded, Run(m));
            Assert.Single(All<ViewSchedule>(m));
            Assert.Equal(2, All<ViewSection>(m).Count);
            Assert.Equal(3, new FilteredElementCollector(m.Doc, plan.Id).OfClass(typeof(TextNote)).GetElementCount());

            string message = "";
            Assert.Equal(Result.Succeeded, new CurtainWallPresentationSheetCommand().Execute(m.CommandData, ref message, new ElementSet()));
            // The presentation finds each legend's walls by the code the command wrote into Comments.
            List<CurtainWallPresentationItem> items = CurtainWallPresentationSheetEngine.DiscoverPresentationItems(m.Doc);
            Assert.Equal(new[] { "CW1 x1 4000 2", "CW2 x2 6000 6" }, items.Select(i => i.Code + " x" + i.Quantity + " " + i.WidthMm + " " + i.PanelCount));
        }

        [Fact]
        public void AModelWithoutCurtainWallsGetsNothingAndThePresentationHasNoSources()
        {
            var m = new TestModel("box.json", "Level 1");
            int before = new FilteredElementCollector(m.Doc).WhereElementIsNotElementType().GetElementCount();
            Assert.Equal(Result.Succeeded, Run(m));
            Assert.Equal(before, new FilteredElementCollector(m.Doc).WhereElementIsNotElementType().GetElementCount());
            Assert.Equal("No curtain walls found in this project.", GalroLiaOneClickContext.SnapshotIssues().Last().Message);

            CurtainWallPresentationRunResult prepared = CurtainWallPresentationSheetEngine.PreparePresentationWithoutSheets(m.Doc, m.Doc.ActiveView);
            Assert.True(prepared.NoSourceViews && prepared.SummaryPassed);
        }

        [Fact]
        public void TheSheetOfferPlacesTheLegendsOnAnExistingSheetOnce()
        {
            var m = new TestModel("curtainwalls.json", "Level 1");
            Assert.Equal(Result.Succeeded, Run(m));
            ViewSheet sheet;
            using (var t = new Transaction(m.Doc, "Sheet"))
            {
                t.Start();
                sheet = ViewSheet.Create(m.Doc, All<FamilySymbol>(m).Single(s => s.Category.Name == "Title Blocks").Id);
                t.Commit();
            }

            // What the offer does once the user has picked the sheet in its window.
            var placed = OpeningAutoSheetService.PlacePresentationOnSelectedSheets(m.Doc, OpeningAutoSheetCategory.CurtainWall, new List<ElementId> { sheet.Id });
            Assert.Equal(2, placed.PlacedCount);
            Assert.Equal(new[] { "CW Legend - CW1", "CW Legend - CW2" }, All<Viewport>(m).Where(v => v.SheetId == sheet.Id).Select(v => m.Doc.GetElement(v.ViewId).Name).OrderBy(n => n));
            List<string> texts = new FilteredElementCollector(m.Doc, sheet.Id).OfClass(typeof(TextNote)).Cast<TextNote>().Select(t => t.Text).ToList();
            Assert.Contains("6000 × 3000 mm", texts);
            Assert.Equal(8, texts.Count(t => t == "F")); // a fixed-pane mark on every glazed panel: 2 + 6

            var again = OpeningAutoSheetService.PlacePresentationOnSelectedSheets(m.Doc, OpeningAutoSheetCategory.CurtainWall, new List<ElementId> { sheet.Id });
            Assert.Equal(2, again.AlreadySheetedCount);
            Assert.Equal(0, again.PlacedCount);
        }
    }
}
