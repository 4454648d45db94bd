/*
 * Tests the door and window legend commands on openings.json. It checks the type codes written to
 * Type Mark, one section per code that shows only its own type, plan tags that match the marks,
 * and the behaviour on reruns. Run drives a command inside a ONE CLICK context with a chosen code
 * mode: mode 1 renumbers, and mode 2 keeps valid existing marks. The helpers read results back:
 * Marks lists type marks in type-name order, Sections lists what each section still shows, and
 * Tags checks each tag against its host's mark.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class OpeningTests
    {
        /// <summary>
        /// Runs the job as ONE CLICK does (silent, code mode from its setup): standalone, the code-mode question
        /// goes through the WPF status pane. The run ends on the WPF status pane too, which Mono lacks, so it
        /// reports Failed after its work is committed.
        /// </summary>
        internal static string Run(IExternalCommand command, TestModel m, int codeMode)
        {
            // Begin and End bracket the run. End sits in finally, so a failed assertion does not
            // leave the context open for later tests.
            GalroLiaOneClickContext.Begin(new GalroLiaOneClickContext.SetupChoices { DoorWindowCodeMode = codeMode }, true);
            try
            {
                string message = "";
                // Failed is the expected result. The message must name the WPF assembly, which is
                // checked next and is what marks the expected failure.
                Assert.Equal(Result.Failed, command.Execute(m.CommandData, ref message, new ElementSet()));
                Assert.Contains("PresentationFramework", message);
                return message;
            }
            finally { GalroLiaOneClickContext.End(); }
        }

        /// <summary>
        /// Works for both a type and an instance. A FamilySymbol is read directly; anything else is
        /// read through its type id.
        /// </summary>
        private static string TypeMark(Element e) =>
            (e as FamilySymbol ?? e.Document.GetElement(e.GetTypeId())).get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK).AsString();

        /// <summary>
        /// Sorted by type name, not by mark, as strings. "1200 x 1200" sorts before "600 x 600", so
        /// the window marks come out W2, W1.
        /// </summary>
        private static string[] Marks(TestModel m, BuiltInCategory category) =>
            new FilteredElementCollector(m.Doc).OfCategory(category).WhereElementIsElementType().Cast<FamilySymbol>()
                .OrderBy(s => s.Name).Select(TypeMark).ToArray();

        /// <summary>Each section by name, with the Type Mark of every element it still shows.</summary>
        private static string[] Sections(TestModel m, string prefix) =>
            new FilteredElementCollector(m.Doc).OfClass(typeof(ViewSection)).Cast<View>().Where(v => v.Name.StartsWith(prefix)).OrderBy(v => v.Name)
                .Select(v => v.Name + ": " + string.Join(",", new FilteredElementCollector(m.Doc, v.Id).WhereElementIsNotElementType().Select(TypeMark))).ToArray();

        /// <summary>Each tag's text, checked against the Type Mark of the element it tags.</summary>
        private static string[] Tags(TestModel m)
        {
            var tags = new FilteredElementCollector(m.Doc, m.View("Level 1").Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            // The assertion sits inside the helper, so any tag whose text differs from its host's
            // mark fails the calling test.
            foreach (IndependentTag t in tags) Assert.Equal(TypeMark(t.GetTaggedLocalElement()), t.TagText);
            return tags.Select(t => t.TagText).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void DoorTypesAreCodedD1D2WithOneIsolatedSectionEachAndEveryDoorIsTagged()
        {
            var m = new TestModel("openings.json", "Level 1");
            Run(new DoorLegendCommandV2(), m, 1);

            // "800 x 2100" sorts before "900 x 2100", and they get D1 and D2, so the narrower door
            // takes the lower code.
            Assert.Equal(new[] { "D1", "D2" }, Marks(m, BuiltInCategory.OST_Doors));   // 800 x 2100, 900 x 2100
            Assert.Equal(new[] { "CD DOOR - D1: D1", "CD DOOR - D2: D2" }, Sections(m, "CD DOOR - "));
            // There are three door tags: one door of the D1 type and two of the D2 type.
            Assert.Equal(new[] { "D1", "D2", "D2" }, Tags(m));
            // Exactly one DataStorage element exists after the run.
            Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(Autodesk.Revit.DB.ExtensibleStorage.DataStorage)).ToElements());
        }

        [Fact]
        public void WindowTypesAreCodedW1W2WithOneIsolatedSectionEachAndEveryWindowIsTagged()
        {
            var m = new TestModel("openings.json", "Level 1");
            Run(new WindowLegendCommandV2(), m, 1);

            // The 1200 type is listed first but marked W2, so the smaller window took W1.
            Assert.Equal(new[] { "W2", "W1" }, Marks(m, BuiltInCategory.OST_Windows));   // 1200 x 1200, 600 x 600
            Assert.Equal(new[] { "CD WINDOW - W1: W1", "CD WINDOW - W2: W2" }, Sections(m, "CD WINDOW - "));
            Assert.Equal(new[] { "W1", "W2", "W2" }, Tags(m));
        }

        [Fact]
        public void AfterANewWindowTypeShiftsTheCodesEachSectionShowsItsOwnWindow()
        {
            var m = new TestModel("openings.json", "Level 1");
            Run(new WindowLegendCommandV2(), m, 1);   // 600 x 600 (west wall) is W1, 1200 x 1200 (south wall) W2

            // A 400 x 400 type on the south wall takes W1, so 600 x 600 becomes W2 and 1200 x 1200 W3.
            using (Transaction tx = new Transaction(m.Doc, "Add a smaller window type"))
            {
                tx.Start();
                FamilySymbol large = new FilteredElementCollector(m.Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.Name == "1200 x 1200");
                var small = (FamilySymbol)large.Duplicate("400 x 400");
                // Revit stores the Width and Height parameters in feet. 400 / 304.8 sets 400 mm.
                small.LookupParameter("Width").Set(400 / 304.8);
                small.LookupParameter("Height").Set(400 / 304.8);
                // Only the 1200 window at X = 9000 mm is switched to the new type. Any other
                // window of that type keeps its type.
                new FilteredElementCollector(m.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .First(w => w.Symbol.Id == large.Id && TestModel.Mm(((LocationPoint)w.Location).Point.X) == 9000).Symbol = small;
                tx.Commit();
            }
            Run(new WindowLegendCommandV2(), m, 1);

            // After the rerun there are three sections. Each shows only the window that now holds
            // its code, not the one that held that code before.
            Assert.Equal(new[] { "CD WINDOW - W1: W1", "CD WINDOW - W2: W2", "CD WINDOW - W3: W3" }, Sections(m, "CD WINDOW - "));
        }

        [Fact]
        public void ADimensionInAWindowSectionStaysVisibleOnARerun()
        {
            var m = new TestModel("openings.json", "Level 1");
            Run(new WindowLegendCommandV2(), m, 1);
            // After the first run W1 is the 600 x 600 type, so this is the section of the window
            // picked next.
            View section = m.View("CD WINDOW - W1");
            FamilyInstance window = new FilteredElementCollector(m.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().First(w => w.Symbol.Name == "600 x 600");
            Dimension width;
            using (Transaction tx = new Transaction(m.Doc, "Dimension the window width"))
            {
                tx.Start();
                var refs = new ReferenceArray();
                refs.Append(window.GetReferences(FamilyInstanceReferenceType.Left)[0]);
                refs.Append(window.GetReferences(FamilyInstanceReferenceType.Right)[0]);
                XYZ c = ((LocationPoint)window.Location).Point;
                // The dimension line runs from the window's centre along the section's right
                // direction, between the window's left and right reference planes.
                width = m.Doc.Create.NewDimension(section, Line.CreateBound(c, c + section.RightDirection), refs);
                tx.Commit();
            }
            Run(new WindowLegendCommandV2(), m, 1);

            // The rerun updates visibility in the section again, but the user's dimension must
            // stay shown.
            Assert.False(width.IsHidden(section));
        }

        [Fact]
        public void AfterANewDoorTypeShiftsTheCodesEachSectionShowsItsOwnDoor()
        {
            var m = new TestModel("openings.json", "Level 1");
            Run(new DoorLegendCommandV2(), m, 1);   // 800 x 2100 (east wall) is D1, 900 x 2100 (north wall) D2

            // A 700 x 2100 type on the north wall takes D1, so 800 x 2100 becomes D2 and 900 x 2100 D3.
            using (Transaction tx = new Transaction(m.Doc, "Add a narrower door type"))
            {
                tx.Start();
                FamilySymbol wide = new FilteredElementCollector(m.Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.Name == "900 x 2100");
                var narrow = (FamilySymbol)wide.Duplicate("700 x 2100");
                // Only the width changes; 700 / 304.8 sets 700 mm in feet.
                narrow.LookupParameter("Width").Set(700 / 304.8);
                new FilteredElementCollector(m.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .First(d => d.Symbol.Id == wide.Id && TestModel.Mm(((LocationPoint)d.Location).Point.X) == 9000).Symbol = narrow;
                tx.Commit();
            }
            Run(new DoorLegendCommandV2(), m, 1);

            Assert.Equal(new[] { "CD DOOR - D1: D1", "CD DOOR - D2: D2", "CD DOOR - D3: D3" }, Sections(m, "CD DOOR - "));
        }

        [Fact]
        public void PreserveModeKeepsValidMarksAndASecondRunReusesTheViews()
        {
            var m = new TestModel("openings.json", "Level 1");
            // Mode 2 keeps the existing marks that are valid codes.
            Run(new DoorLegendCommandV2(), m, 2);
            // "DX" is kept; the size-like "900x2100" is replaced by the first free D number.
            Assert.Equal(new[] { "DX", "D1" }, Marks(m, BuiltInCategory.OST_Doors));
            // The ids of every section after the first run, sorted so the comparison ignores
            // collector order.
            long[] first = new FilteredElementCollector(m.Doc).OfClass(typeof(ViewSection)).Select(v => v.Id.Value).OrderBy(i => i).ToArray();

            Run(new DoorLegendCommandV2(), m, 2);
            // The same ids after the second run show that the sections were reused, not deleted
            // and made again.
            Assert.Equal(first, new FilteredElementCollector(m.Doc).OfClass(typeof(ViewSection)).Select(v => v.Id.Value).OrderBy(i => i).ToArray());
            Assert.Equal(new[] { "CD DOOR - D1: D1", "CD DOOR - DX: DX" }, Sections(m, "CD DOOR - "));
            // The tags read D1, D1 and DX: two doors of the renumbered type and one of the type
            // that kept DX.
            Assert.Equal(new[] { "D1", "D1", "DX" }, Tags(m));
        }

        [Fact]
        public void WithoutTheTagFamilyTheViewsAreMadeAndNoTagIsPlaced()
        {
            var m = new TestModel("openings.json", "Level 1");
            using (Transaction tx = new Transaction(m.Doc, "Remove the window tag"))
            {
                tx.Start();
                // Deletes the loaded window type-mark tag found by the library manager, so the
                // command has no tag to place.
                m.Doc.Delete(PluginLibraryManager.FindLoadedWindowTypeMarkTag(m.Doc).Id);
                tx.Commit();
            }
            Run(new WindowLegendCommandV2(), m, 1);

            Assert.Equal(new[] { "CD WINDOW - W1: W1", "CD WINDOW - W2: W2" }, Sections(m, "CD WINDOW - "));
            // The sections are still made, but no window tag is placed on the plan.
            Assert.Empty(Tags(m));
        }
    }
}
