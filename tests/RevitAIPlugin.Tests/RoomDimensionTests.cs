/*
 * Runs the room dimension command on a test model and checks the dimensions it creates, along with
 * the counters and audit text it keeps in static fields. One test dimensions a plan holding two
 * rectangular rooms and an L-shaped one. The other runs in a section and expects a failure that
 * creates no new element.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class RoomDimensionTests
    {
        [Fact]
        public void RectangularRoomsGetWidthAndDepthAndTheLShapedRoomIsSkipped()
        {
            var m = new TestModel("rooms.json", "Level 1");
            string message = "";
            Assert.Equal(Result.Succeeded, new RoomDimensionCommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));

            // Office: inner faces 100..4950 by 100..7900; Shop (curtain wall on the south): 12100..17900 by 0..5900.
            double[] dims = new FilteredElementCollector(m.Doc).OfClass(typeof(Dimension)).Cast<Dimension>()
                .OrderBy(d => d.Id.Value).Select(d => TestModel.Mm(d.Value.Value)).ToArray();
            // Ordered by id: Office width 4950 - 100 = 4850 and depth 7900 - 100 = 7800, then Shop
            // 17900 - 12100 = 5800 and 5900 - 0 = 5900.
            Assert.Equal(new[] { 4850.0, 7800.0, 5800.0, 5900.0 }, dims);
            Assert.Equal(8, new FilteredElementCollector(m.Doc).OfClass(typeof(DetailCurve)).GetElementCount());
            // Three rooms found split into two dimensioned, one irregular skipped and zero other
            // skips, so every room is accounted for.
            Assert.Equal(3, RoomDimensionCommand.LastRoomsFound);
            Assert.Equal(2, RoomDimensionCommand.LastRoomsDimensioned);
            Assert.Equal(1, RoomDimensionCommand.LastRoomsIrregularSkipped);
            Assert.Equal(0, RoomDimensionCommand.LastRoomsOtherSkipped);
            Assert.Contains("RoomName=Shop", RoomDimensionCommand.LastCwOpeningAudit);
            Assert.Contains("CurtainWallPresent=yes", RoomDimensionCommand.LastCwOpeningAudit);
            Assert.Contains("Stage=ClassifyOk", RoomDimensionCommand.LastCwOpeningAudit);
        }

        [Fact]
        public void ARunOutsideAFloorPlanFailsWithoutCreatingAnything()
        {
            var m = new TestModel("rooms.json", "Section 1");
            // Counts instances only, not types, before and after the run, so any new instance the
            // failed run left would show as a difference.
            int before = new FilteredElementCollector(m.Doc).WhereElementIsNotElementType().GetElementCount();
            string message = "";
            Assert.Equal(Result.Failed, new RoomDimensionCommand().ExecuteLicensed(m.CommandData, ref message, new ElementSet()));
            Assert.Equal(before, new FilteredElementCollector(m.Doc).WhereElementIsNotElementType().GetElementCount());
            Assert.Equal(0, RoomDimensionCommand.LastRoomsFound);
            Assert.Contains("Room Dimensions: Run this command in a floor plan view.", TaskDialog.Shown);
        }
    }
}
