/*
 * Runs the roof command on named views of a test model and checks what it draws, the audit text it
 * leaves, and how a run stops when it cannot classify or find a roof. Each test builds a fresh
 * TestModel on one view and calls the command through Run. Dialog replies are queued in
 * TaskDialog.Answers and shown dialogs are read back from TaskDialog.Shown. The audit is read from
 * the static LastMultiRoofAudit straight after each test's own run.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Commands;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class RoofTests
    {
        /// <summary>
        /// Filled region type name the gable test expects on every region the command draws.
        /// </summary>
        private const string TimberType = "GALROLIA Roof - Solid White Timber";

        /// <summary>
        /// Calls ExecuteLicensed directly with the model's command data and an empty element set,
        /// handing back the message the command writes through its ref parameter.
        /// </summary>
        private static Result Run(TestModel m, out string message)
        {
            message = "";
            return new RoofAICommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet());
        }

        /// <summary>
        /// Collects filled regions from the whole document rather than one view, so the counts take
        /// in every region the run made.
        /// </summary>
        private static FilledRegion[] Regions(TestModel m) => new FilteredElementCollector(m.Doc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>().ToArray();

        private static int Count<T>(TestModel m) => new FilteredElementCollector(m.Doc).OfClass(typeof(T)).GetElementCount();

        [Fact]
        public void ASectionAcrossAGableRoofOnTwoWallsDrawsATimberTrussClassifiedGable()
        {
            var m = new TestModel("roofs.json", "Gable Section");
            Assert.Equal(Result.Succeeded, Run(m, out _));

            // Two top chords, the bottom chord, two diagonal and three upright webs, and ten purlins; each
            // member is outlined by four lines, and the roof finish band takes six more.
            FilledRegion[] regions = Regions(m);
            Assert.Equal(18, regions.Length);
            Assert.All(regions, r => Assert.Equal(TimberType, r.Name));
            Assert.All(regions, r => Assert.Equal(m.Doc.ActiveView.Id, r.OwnerViewId));
            // 8 truss members plus 10 purlins give the 18 regions; 18 outlines of four lines each
            // make 72, and the finish band's 6 bring the detail lines to 78.
            Assert.Equal(78, Count<DetailLine>(m));
            var timber = (FilledRegionType)m.Doc.GetElement(regions[0].GetTypeId());
            Assert.True(timber.IsMasking);
            Assert.Equal(255, timber.ForegroundPatternColor.Blue);
            Assert.True(((FillPatternElement)m.Doc.GetElement(timber.ForegroundPatternId)).GetFillPattern().IsSolidFill);

            string audit = RoofAICommand.LastMultiRoofAudit;
            Assert.Contains("RoofElementsIntersectingSection=1", audit);
            Assert.Contains("DetectedType=Gable", audit);
            Assert.Contains("Pitch=30", audit);
            Assert.Contains("FinalRoute=FrontFink", audit);
            // The audit written under the temp folder must match the static field's text exactly.
            Assert.Equal(audit, File.ReadAllText(Path.Combine(Path.GetTempPath(), "RevitAIPlugin", "GalroLiaRoofMultiElementAudit.txt")));
        }

        [Fact]
        public void AMonoRoofOnBearingWallsUnderBothEndsIsClassifiedMono()
        {
            var m = new TestModel("roofs.json", "Mono Section");
            Assert.Equal(Result.Succeeded, Run(m, out _));

            // The high end's wall is the only one over 5 m tall.
            long high = new FilteredElementCollector(m.Doc).OfClass(typeof(Wall)).Single(w => TestModel.Mm(w.get_BoundingBox(null).Max.Z) > 5000).Id.Value;
            string audit = RoofAICommand.LastMultiRoofAudit;
            Assert.Contains("DetectedType=Mono", audit);
            Assert.Contains("WallPlateDatumSource=Level", audit);
            Assert.Contains("TouchingWallCount=2", audit);
            // The right bearing wall named in the audit is the high end's wall, found above as the
            // one wall whose bounding box reaches above 5000 mm.
            Assert.Contains("SelectedRightBearingWallId=" + high, audit);
            Assert.Contains("BearingPairResolved=yes", audit);
            // Six posts, five diagonals, the two chords and nine purlins.
            Assert.Equal(22, Regions(m).Length);
        }

        [Fact]
        public void ASilentRunOnASectionAskewToTheGableRidgeDrawsTheFrontTrussWithoutAsking()
        {
            // At 50 degrees to the ridge the view's kind is uncertain; ONE CLICK asks nothing and draws the front truss.
            var m = new TestModel("roofs.json", "Skew Gable Section");
            // Begin with true turns the ONE CLICK context on for this run; the finally ends it
            // even when an assert fails, so the static context does not carry into other tests.
            RevitAIPlugin.Shared.GalroLiaOneClickContext.Begin(null, true);
            try
            {
                Assert.Equal(Result.Succeeded, Run(m, out _));
            }
            finally
            {
                RevitAIPlugin.Shared.GalroLiaOneClickContext.End();
            }
            // No dialog was shown, so the uncertain reading was settled without asking.
            Assert.Empty(TaskDialog.Shown);
            Assert.Contains("ClassifierKind=Uncertain", RoofAICommand.LastMultiRoofAudit);
            Assert.Contains("FinalRoute=FrontFink", RoofAICommand.LastMultiRoofAudit);
            Assert.NotEmpty(Regions(m));
        }

        [Fact]
        public void ASectionThatCutsNoRoofCreatesNothingAndSaysSo()
        {
            var m = new TestModel("roofs.json", "Open Section");
            int before = new FilteredElementCollector(m.Doc).GetElementCount();
            // The run is cancelled and the element count is unchanged, so the failed physical cut
            // left nothing behind in the document.
            Assert.Equal(Result.Cancelled, Run(m, out string message));
            Assert.Equal("RoofNotPhysicallyCutBySection", message);
            Assert.Equal(before, new FilteredElementCollector(m.Doc).GetElementCount());
            Assert.Contains("RoofElementsIntersectingSection=0", RoofAICommand.LastMultiRoofAudit);
            Assert.Contains("FailureStage=PhysicalCut", RoofAICommand.LastMultiRoofAudit);
        }

        [Fact]
        public void BelowEightyPercentConfidenceTheRunAsksAndAManualOverrideDraws()
        {
            // Two slopes meeting at a corner: a Hip / Complex reading at 60%.
            var m = new TestModel("roofs.json", "Corner Section");
            // With no answer queued, the classification dialog ends the run: the result is
            // Succeeded but the message is Cancelled and no regions are drawn.
            Assert.Equal(Result.Succeeded, Run(m, out string message));
            Assert.Equal("Cancelled", message);
            Assert.Contains(TaskDialog.Shown, s => s.StartsWith("GALROLIA Roof: Roof type could not be classified safely"));
            Assert.Empty(Regions(m));

            // A fresh model for the second run; the two queued answers choose the manual override
            // and then Gable, which yields the same 18 regions as the gable section.
            m = new TestModel("roofs.json", "Corner Section");
            TaskDialog.Answers.Enqueue(TaskDialogResult.CommandLink1); // Advanced manual override
            TaskDialog.Answers.Enqueue(TaskDialogResult.CommandLink1); // Gable
            Assert.Equal(Result.Succeeded, Run(m, out _));
            Assert.Contains(TaskDialog.Shown, s => s.StartsWith("GALROLIA Roof: Advanced manual override"));
            Assert.Equal(18, Regions(m).Length);
        }

        [Fact]
        public void OutsideASectionTheRoofIsPickedAndEscOrAPlanViewStopsTheRun()
        {
            var m = new TestModel("roofs.json", "Gable Detail");
            int before = new FilteredElementCollector(m.Doc).GetElementCount();
            // Outside a section the roof has to be picked; with none picked the run is cancelled
            // and adds no element.
            Assert.Equal(Result.Cancelled, Run(m, out _));
            Assert.Equal(before, new FilteredElementCollector(m.Doc).GetElementCount());

            m = new TestModel("roofs.json", "Level 1");
            // A plan view fails outright rather than cancelling, and shows the dialog text checked
            // below.
            Assert.Equal(Result.Failed, Run(m, out _));
            Assert.Contains("GALROLIA Roof: Run this command in a section, detail, or elevation view.", TaskDialog.Shown);
        }
    }
}
