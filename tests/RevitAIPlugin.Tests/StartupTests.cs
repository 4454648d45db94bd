using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartupFailureIsReportedNotThrown()
        {
            TaskDialog.Shown.Clear();
            var controlled = new UIControlledApplication(new Application());
            // Licensing needs the Windows registry's MachineGuid, which this machine lacks: the start says so and fails.
            Assert.Equal(Result.Failed, new App().OnStartup(controlled));
            Assert.Contains(TaskDialog.Shown, s => s.StartsWith("GalroLia Startup: ") && s.Contains("MachineGuid"));
            Assert.Empty(controlled.Tabs);
        }
    }
}
