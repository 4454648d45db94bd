/*
 * Tests two windowless parts of ONE CLICK. The first is the preflight, which lists the floor plans
 * and sections of box.json with an eligibility reason for each. The second is the preferences
 * store, which saves choices as key=value lines in a text file under XDG_DATA_HOME and loads them
 * back with defaults for missing or odd lines.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;
using Xunit;

namespace RevitAIPlugin.Tests
{
    // ONE CLICK itself opens its WPF setup window first; these are the parts it rests on that run without windows.
    public class OneClickTests
    {
        [Fact]
        public void PreflightOffersThePlanWithContentAndTheUsersSections()
        {
            var m = new TestModel("box.json");
            using (var t = new Transaction(m.Doc, "legend"))
            {
                t.Start();
                ElementId sectionType = new FilteredElementCollector(m.Doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.Section).Id;
                var box = new BoundingBoxXYZ { Transform = m.View("Section 1").CropBox.Transform, Min = new XYZ(-3, -1, -2), Max = new XYZ(3, 9, 0) };
                ViewSection legend = ViewSection.CreateSection(m.Doc, sectionType, box);
                legend.Name = "Door Types";
                // This overload takes the output kind and source command as strings. Its return
                // value is not checked here.
                GalroLiaOutputRegistry.TryRegister(m.Doc, legend, "DoorLegend", "DoorLegendCommandV2", out string reason);
                t.Commit();
            }

            var plans = GalroLiaOneClickPreflight.EvaluateFloorPlans(m.Doc);
            // The plans come back in this order: Level 1 first, then APEX.
            Assert.Equal(new[] { "Level 1", "APEX" }, plans.Select(p => p.ViewName).ToArray());
            Assert.True(plans[0].Eligible && plans[0].DefaultSelected);
            Assert.Equal("architecturalContent", plans[0].Reason);
            // Counts read from the model for Level 1: 4 basic walls, 1 door, 1 window and 1 room.
            Assert.Equal(new[] { 4, 1, 1, 1 }, new[] { plans[0].BasicWalls, plans[0].Doors, plans[0].Windows, plans[0].Rooms });
            // The APEX level is a helper level, and nothing stands on it.
            Assert.False(plans[1].Eligible);
            // The reason joins two causes with a colon: the level's name marks it as a helper
            // level, and no building geometry stands on it.
            Assert.Equal("helperLevelName:noDocumentableBuildingGeometry", plans[1].Reason);

            var sections = GalroLiaOneClickPreflight.DiscoverArchitecturalSections(m.Doc);
            // Both sections are listed by name. The registered one is flagged with a reject reason
            // rather than left out.
            Assert.Equal(new[] { "Door Types", "Section 1" }, sections.Select(s => s.Name).ToArray());
            Assert.False(sections[0].IsArchitectural);
            Assert.Equal("presentationSourceOutputKind=DoorLegend", sections[0].RejectReason);
            Assert.True(sections[1].IsArchitectural);
        }

        [Fact]
        public void SettingsStoreKeepsThePreferencesBetweenSessions()
        {
            // A fresh temp folder for each run means no earlier preferences file can be found.
            string home = Path.Combine(Path.GetTempPath(), "oneclick-prefs-" + Guid.NewGuid().ToString("N"));
            // Environment variables are process-wide, so the old value is kept and restored in
            // finally for other tests.
            string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            try
            {
                // With no file present, Load returns defaults, and RoomDimensions is on by
                // default.
                Assert.True(GalroLiaOneClickSettingsStore.Load().RoomDimensions); // no file: defaults
                GalroLiaOneClickSettingsStore.Save(new GalroLiaOneClickSettingsStore.Preferences
                {
                    SheetStyle = "Custom", TitleBlockLabel = "A1 : Practice", IncludeSitePlan = true, SiteViewName = "Site Plan",
                    RoomDimensions = false, SpecNotes = false, RoofOption = "Existing", FoundationOption = "Strip",
                    FoundationTypeName = "Strip 600", ElevationStyle = "Presentation"
                });
                // The file sits in a GalroLia folder under the XDG_DATA_HOME set above. A
                // switched-off boolean is written as 0.
                string file = Path.Combine(home, "GalroLia", "OneClickPreferences.txt");
                Assert.Contains("RoomDimensions=0", File.ReadAllLines(file));

                var p = GalroLiaOneClickSettingsStore.Load();
                // ExteriorDimensions is not set in the saved preferences and reads back as true.
                Assert.Equal(new object[] { "Custom", "A1 : Practice", true, "Site Plan", true, false, false, "Existing", "Strip", "Strip 600", "Presentation" },
                    new object[] { p.SheetStyle, p.TitleBlockLabel, p.IncludeSitePlan, p.SiteViewName, p.ExteriorDimensions, p.RoomDimensions, p.SpecNotes, p.RoofOption, p.FoundationOption, p.FoundationTypeName, p.ElevationStyle });

                // Only "0" turns a module off; the site plan takes "1" or "true"; an empty style falls back to Standard.
                File.WriteAllLines(file, new[] { "doordocumentation=false", "IncludeSitePlan=true", "ElevationStyle=", "no separator" });
                // Load does not fail on a line without '=', and "false" does not switch door
                // documentation off.
                p = GalroLiaOneClickSettingsStore.Load();
                Assert.True(p.DoorDocumentation && p.IncludeSitePlan);
                Assert.Equal("Standard", p.ElevationStyle);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
                // The check avoids an exception when nothing was written. Recursive delete removes
                // the GalroLia subfolder with the folder.
                if (Directory.Exists(home)) Directory.Delete(home, true);
            }
        }
    }
}
