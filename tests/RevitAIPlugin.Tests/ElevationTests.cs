using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class ElevationTests
    {
        private static readonly string[] Names = { "CD EAST ELEVATION", "CD NORTH ELEVATION", "CD SOUTH ELEVATION", "CD WEST ELEVATION" };

        /// <summary>Runs a command the way ONE CLICK does, silently: its closing status pane is a WPF window.</summary>
        private static Result RunSilently(Func<Result> run)
        {
            GalroLiaOneClickContext.Begin(null, true);
            try { return run(); }
            finally { GalroLiaOneClickContext.End(); }
        }

        private static Result RunElevations(TestModel m)
        {
            string message = "";
            return RunSilently(() => new ElevationAICommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));
        }

        private static List<ViewSection> Elevations(TestModel m) =>
            new FilteredElementCollector(m.Doc).OfClass(typeof(ViewSection)).Cast<ViewSection>().Where(v => v.ViewType == ViewType.Elevation).OrderBy(v => v.Name).ToList();

        private static List<T> OwnedBy<T>(TestModel m, View v) where T : Element =>
            new FilteredElementCollector(m.Doc).OfClass(typeof(T)).Cast<T>().Where(e => e.OwnerViewId == v.Id).ToList();

        [Fact]
        public void FourElevationsAreCroppedToTheirFacadesTaggedAndReusedOnASecondRun()
        {
            var m = new TestModel("elevations.json", "Level 1");
            File.Delete(Path.Combine(Path.GetTempPath(), "RevitAI_ElevationDiagnostics.log"));
            Assert.Equal(Result.Succeeded, RunElevations(m));

            List<ViewSection> views = Elevations(m);
            Assert.Equal(Names, views.Select(v => v.Name).ToArray());
            var byName = views.ToDictionary(v => v.Name);
            Assert.True(byName["CD NORTH ELEVATION"].ViewDirection.IsAlmostEqualTo(XYZ.BasisY, 1e-6));
            Assert.True(byName["CD EAST ELEVATION"].ViewDirection.IsAlmostEqualTo(XYZ.BasisX, 1e-6));

            // The box is 12.3 x 8.3 m outside its walls: each crop spans its facade with 2 m either side, from 1 m
            // below the ground (Level 1) to 2 m above the wall tops.
            foreach (ViewSection v in views)
            {
                BoundingBoxXYZ crop = v.CropBox;
                double facade = v.Name.Contains("NORTH") || v.Name.Contains("SOUTH") ? 12300 : 8300;
                Assert.Equal(facade + 4000, TestModel.Mm(crop.Max.X - crop.Min.X), 1);
                Assert.Equal(-1000, TestModel.Mm(crop.Transform.OfPoint(crop.Min).Z), 1);
                Assert.Equal(5000, TestModel.Mm(crop.Transform.OfPoint(crop.Max).Z), 1);

                // A ground fill and a ground line across the whole crop at ground level.
                Assert.Single(OwnedBy<FilledRegion>(m, v));
                DetailCurve ground = Assert.Single(OwnedBy<DetailCurve>(m, v));
                Assert.Equal(0, TestModel.Mm(ground.GeometryCurve.GetEndPoint(0).Z), 1);
                Assert.Equal(facade + 4000, TestModel.Mm(ground.GeometryCurve.Length), 1);
            }

            // The door (north wall) is tagged in the north elevation, the window (south wall) in the south one.
            var tags = new FilteredElementCollector(m.Doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Select(t => m.Doc.GetElement(t.OwnerViewId).Name + ": " + t.TagText).OrderBy(s => s).ToArray();
            Assert.Equal(new[] { "CD NORTH ELEVATION: D1", "CD SOUTH ELEVATION: W1" }, tags);

            // The four new markers are hidden on the plan; the views are registered as elevation outputs.
            List<ElevationMarker> markers = new FilteredElementCollector(m.Doc).OfClass(typeof(ElevationMarker)).Cast<ElevationMarker>().ToList();
            Assert.Equal(4, markers.Count);
            Assert.All(markers, mk => Assert.True(mk.IsHidden(m.View("Level 1"))));
            Assert.Equal(Names, GalroLiaOutputRegistry.DiscoverByKind(m.Doc, "Elevation").Select(r => r.ViewName).OrderBy(n => n).ToArray());
            Assert.Contains("CD NORTH ELEVATION", File.ReadAllText(Path.Combine(Path.GetTempPath(), "RevitAI_ElevationDiagnostics.log")));

            // A second run reuses the four views and their markers and doubles nothing.
            var ids = views.Select(v => v.Id.Value).ToArray();
            Assert.Equal(Result.Succeeded, RunElevations(m));
            Assert.Equal(ids, Elevations(m).Select(v => v.Id.Value).ToArray());
            Assert.Equal(4, new FilteredElementCollector(m.Doc).OfClass(typeof(ElevationMarker)).GetElementCount());
            Assert.Equal(2, new FilteredElementCollector(m.Doc).OfClass(typeof(IndependentTag)).GetElementCount());
            Assert.All(Elevations(m), v => Assert.Single(OwnedBy<DetailCurve>(m, v)));
            Assert.All(Elevations(m), v => Assert.Single(OwnedBy<FilledRegion>(m, v)));
        }

        [Fact]
        public void OpeningTagsSitAboveTheHeadsOfTheirDoorAndWindow()
        {
            var m = new TestModel("elevations.json", "Level 1");
            Assert.Equal(Result.Succeeded, RunElevations(m));

            // Door and window heads are at 2100 mm; each tag is placed above its opening's top.
            var tags = new FilteredElementCollector(m.Doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            Assert.Equal(2, tags.Count);
            Assert.All(tags, t => Assert.True(TestModel.Mm(t.TagHeadPosition.Z) > 2100, t.TagText + " at " + TestModel.Mm(t.TagHeadPosition.Z)));
        }

        [Fact]
        public void ElevationsNeedAFloorPlanAndABuildingAndChangeNothingWithout()
        {
            var m = new TestModel("elevations.json", "Level 1");
            m.UiApp.ActiveUIDocument.ActiveView = RegisteredSection(m);
            int before = new FilteredElementCollector(m.Doc).WhereElementIsNotElementType().GetElementCount();
            string message = "";
            Assert.Equal(Result.Cancelled, new ElevationAICommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));
            Assert.Contains(TaskDialog.Shown, s => s.StartsWith("GALROLIA Elevations: GALROLIA Elevations must be run from a Floor Plan"));

            var empty = new TestModel("box.json", "APEX");
            using (var t = new Transaction(empty.Doc, "no building"))
            {
                t.Start();
                empty.Doc.Delete(new FilteredElementCollector(empty.Doc).OfClass(typeof(Wall)).ToElementIds());
                t.Commit();
            }
            Assert.Equal(Result.Failed, new ElevationAICommand().ExecuteLicensed(empty.CommandData, ref message, new ElementSet()));
            Assert.Contains("GALROLIA Elevations: Could not determine a reliable building envelope from model geometry.", TaskDialog.Shown);
            Assert.Equal(0, new FilteredElementCollector(empty.Doc).OfClass(typeof(ElevationMarker)).GetElementCount());
            Assert.Equal(before, new FilteredElementCollector(m.Doc).WhereElementIsNotElementType().GetElementCount());
        }

        [Fact]
        public void ElevationStyleRestoresAnElevationFirstSwitchedToStandardWithoutABaseline()
        {
            var m = new TestModel("elevations.json", "Level 1");
            Assert.Equal(Result.Succeeded, RunElevations(m));
            string message = "";
            Func<Result> style = () => RunSilently(() => new ElevationStyleCommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));

            // The elevation a plan run takes its style from goes to Presentation alone, so from the plan the others
            // (with no baseline yet) go to Standard first, then to Presentation and back.
            m.UiApp.ActiveUIDocument.ActiveView = new FilteredElementCollector(m.Doc).OfClass(typeof(View)).Cast<View>()
                .First(v => !v.IsTemplate && GalroLiaElevationStyle.IsGalroLiaElevation(v));
            Assert.Equal(Result.Succeeded, style());
            m.UiApp.ActiveUIDocument.ActiveView = m.View("Level 1");
            Assert.Equal(Result.Succeeded, style());
            Assert.Equal(Result.Succeeded, style());
            Assert.All(Elevations(m), v => Assert.Equal(DisplayStyle.ShadingWithEdges, v.DisplayStyle));
            Assert.Equal(Result.Succeeded, style());
            Assert.All(Elevations(m), v => Assert.Equal(GalroLiaElevationStyle.StyleStandard, GalroLiaElevationStyle.GetCurrentStyle(v)));
            Assert.All(Elevations(m), v => Assert.Equal(DisplayStyle.HLR, v.DisplayStyle));
        }

        private static View RegisteredSection(TestModel m)
        {
            using (var t = new Transaction(m.Doc, "section"))
            {
                t.Start();
                var vft = new FilteredElementCollector(m.Doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(f => f.ViewFamily == ViewFamily.Section);
                var box = new BoundingBoxXYZ { Min = new XYZ(-30, -5, -30), Max = new XYZ(30, 15, 0) };
                View v = ViewSection.CreateSection(m.Doc, vft.Id, box);
                t.Commit();
                return v;
            }
        }

        [Fact]
        public void ElevationStyleSwitchesTheActiveElevationOrElseAllOfThemAndBack()
        {
            var m = new TestModel("elevations.json", "Level 1");
            Assert.Equal(Result.Succeeded, RunElevations(m));
            string message = "";
            Func<Result> style = () => RunSilently(() => new ElevationStyleCommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));

            // From an elevation: that view alone goes to Presentation, with shading and its own ground line.
            View north = m.View("CD NORTH ELEVATION");
            m.UiApp.ActiveUIDocument.ActiveView = north;
            Assert.Equal(Result.Succeeded, style());
            Assert.Equal(GalroLiaElevationStyle.StylePresentation, GalroLiaElevationStyle.GetCurrentStyle(north));
            Assert.Equal(DisplayStyle.ShadingWithEdges, north.DisplayStyle);
            Assert.Equal(GalroLiaElevationStyle.PresentationShadowIntensity, north.ShadowIntensity);
            Assert.Equal(2, OwnedBy<DetailCurve>(m, north).Count);
            Assert.Equal(GalroLiaElevationStyle.StyleStandard, GalroLiaElevationStyle.GetCurrentStyle(m.View("CD SOUTH ELEVATION")));

            // Again: back to Standard, the baseline restored and the presentation ground line gone.
            Assert.Equal(Result.Succeeded, style());
            Assert.Equal(GalroLiaElevationStyle.StyleStandard, GalroLiaElevationStyle.GetCurrentStyle(north));
            Assert.Equal(DisplayStyle.HLR, north.DisplayStyle);
            Assert.Single(OwnedBy<DetailCurve>(m, north));

            // From the plan: all four switch together, and back.
            m.UiApp.ActiveUIDocument.ActiveView = m.View("Level 1");
            Assert.Equal(Result.Succeeded, style());
            Assert.All(Elevations(m), v => Assert.Equal(GalroLiaElevationStyle.StylePresentation, GalroLiaElevationStyle.GetCurrentStyle(v)));
            Assert.All(Elevations(m), v => Assert.Equal(DisplayStyle.ShadingWithEdges, v.DisplayStyle));
            Assert.Equal(Result.Succeeded, style());
            Assert.All(Elevations(m), v => Assert.Equal(GalroLiaElevationStyle.StyleStandard, GalroLiaElevationStyle.GetCurrentStyle(v)));
            Assert.All(Elevations(m), v => Assert.Equal(DisplayStyle.HLR, v.DisplayStyle));
        }
    }
}
