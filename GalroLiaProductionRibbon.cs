/*
 * Builds the GALROLIA ribbon tab and fills it with push buttons, each of which launches a command
 * class by its full type name from this same assembly. The tab is created if possible. Each panel
 * is looked up by name and reused if it is already there, otherwise it is created. Every button
 * gets a tooltip, and an icon key that GalroLiaRibbonIcons resolves. The two ADVANCED commands are
 * stacked in one slot instead of being added as separate buttons.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Shared.Licensing;

namespace RevitAIPlugin
{
    /// <summary>
    /// Builds the GALROLIA tab with its PRIMARY, DOCUMENT, VIEWS, TECHNICAL, OUTPUT and ADVANCED
    /// panels, in that order. Panels appear on the tab in the order they are first created.
    /// </summary>
    public static class GalroLiaProductionRibbon
    {
        /// <summary>
        /// This one constant names the tab for creation and is also used to look up and create
        /// every panel, so changing it moves all panels together.
        /// </summary>
        public const string TabName = "GALROLIA";

        public static void Create(UIControlledApplication application)
        {
            // A null application returns quietly, so nothing is created and no exception is
            // raised.
            if (application == null)
            {
                return;
            }

            // The empty catch swallows every exception, not only the duplicate-tab case, so panel
            // creation always goes ahead afterwards.
            try
            {
                application.CreateRibbonTab(TabName);
            }
            catch
            {
                // The tab already exists.
            }

            // Every button points at this assembly's file, and Revit loads the named class from it
            // when the button is clicked. So each className below must exist in the same assembly
            // as this ribbon code.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            RibbonPanel primaryPanel = GetOrCreatePanel(application, "PRIMARY");
            // The named arguments here show the parameter order. The later calls pass the same
            // five values by position: internal name, label, assembly path, class name, tooltip.
            PushButtonData primaryButton = CreateButton(
                internalName: "GalroLiaOneClickCommand",
                buttonText: "ONE CLICK",
                assemblyPath: assemblyPath,
                className: "RevitAIPlugin.Commands.GalroLiaOneClickCommand",
                toolTip: "Generate the complete GALROLIA architectural documentation package.");

            // The "as" cast yields null rather than throwing if AddItem returns some other item
            // type, and that value goes to Apply unchanged.
            PushButton primaryPushButton = primaryPanel.AddItem(primaryButton) as PushButton;
            // Icon keys such as "Power" are separate strings from the button labels, so renaming a
            // label does not change the icon lookup.
            GalroLiaRibbonIcons.Apply(primaryPushButton, "Power");

            // The five DOCUMENT buttons appear in the order they are added here.
            RibbonPanel documentPanel = GetOrCreatePanel(application, "DOCUMENT");

            PushButtonData exteriorDimensions = CreateButton(
                "FullStackDimensionCommandV5Auto",
                "EXTERIOR DIMS",
                assemblyPath,
                "RevitAIPlugin.Commands.FullStackDimensionCommandV5Auto",
                "Create GALROLIA exterior dimension documentation for supported floor plans.");
            PushButton exteriorDimensionsButton = documentPanel.AddItem(exteriorDimensions) as PushButton;
            GalroLiaRibbonIcons.Apply(exteriorDimensionsButton, "ExteriorDims");

            PushButtonData roomDimensions = CreateButton(
                "RoomDimensionCommand",
                "ROOM DIM.",
                assemblyPath,
                "RevitAIPlugin.Commands.RoomDimensionCommand",
                "Dimension supported room geometry automatically.");
            PushButton roomDimensionsButton = documentPanel.AddItem(roomDimensions) as PushButton;
            GalroLiaRibbonIcons.Apply(roomDimensionsButton, "RoomDimensions");

            PushButtonData doors = CreateButton(
                "DoorDocumentationCommand",
                "DOORS",
                assemblyPath,
                "RevitAIPlugin.Commands.DoorDocumentationCommand",
                "Create door schedules, presentations and tags.");
            PushButton doorsButton = documentPanel.AddItem(doors) as PushButton;
            GalroLiaRibbonIcons.Apply(doorsButton, "Doors");

            PushButtonData windows = CreateButton(
                "WindowDocumentationCommand",
                "WINDOWS",
                assemblyPath,
                "RevitAIPlugin.Commands.WindowDocumentationCommand",
                "Create window schedules, presentations and tags.");
            PushButton windowsButton = documentPanel.AddItem(windows) as PushButton;
            GalroLiaRibbonIcons.Apply(windowsButton, "Windows");

            PushButtonData curtainWalls = CreateButton(
                "CurtainWallDocumentationCommand",
                "CURTAIN WALLS",
                assemblyPath,
                "RevitAIPlugin.Commands.CurtainWallDocumentationCommand",
                "Create curtain-wall schedules and presentations.");
            PushButton curtainWallsButton = documentPanel.AddItem(curtainWalls) as PushButton;
            GalroLiaRibbonIcons.Apply(curtainWallsButton, "CurtainWalls");

            // The VIEWS panel holds the elevation and section commands.
            RibbonPanel viewsPanel = GetOrCreatePanel(application, "VIEWS");

            PushButtonData elevations = CreateButton(
                "ElevationAICommand",
                "ELEVATIONS",
                assemblyPath,
                "RevitAIPlugin.Commands.ElevationAICommand",
                "Create and enhance architectural elevations.");
            PushButton elevationsButton = viewsPanel.AddItem(elevations) as PushButton;
            GalroLiaRibbonIcons.Apply(elevationsButton, "Elevations");

            PushButtonData sections = CreateButton(
                "SectionEnhancementCommand",
                "SECTIONS",
                assemblyPath,
                "RevitAIPlugin.Commands.SectionEnhancementCommand",
                "Enhance selected architectural sections.");
            PushButton sectionsButton = viewsPanel.AddItem(sections) as PushButton;
            GalroLiaRibbonIcons.Apply(sectionsButton, "Sections");

            // The TECHNICAL panel takes four buttons, added in the order they are listed below.
            RibbonPanel technicalPanel = GetOrCreatePanel(application, "TECHNICAL");

            PushButtonData roof = CreateButton(
                "RoofAICommand",
                "ROOF",
                assemblyPath,
                "RevitAIPlugin.Commands.RoofAICommand",
                "Generate roof documentation for selected sections.");
            PushButton roofButton = technicalPanel.AddItem(roof) as PushButton;
            GalroLiaRibbonIcons.Apply(roofButton, "Roof");

            PushButtonData foundations = CreateButton(
                "FoundationModelCommand",
                "FOUNDATIONS",
                assemblyPath,
                "RevitAIPlugin.Commands.FoundationModelCommand",
                "Create GALROLIA foundation documentation.");
            PushButton foundationsButton = technicalPanel.AddItem(foundations) as PushButton;
            GalroLiaRibbonIcons.Apply(foundationsButton, "Foundations");

            PushButtonData groundSlab = CreateButton(
                "GroundSlabCommand",
                "GROUND SLAB",
                assemblyPath,
                "RevitAIPlugin.Commands.GroundSlabCommand",
                "Create ground slab section build-up documentation.");
            PushButton groundSlabButton = technicalPanel.AddItem(groundSlab) as PushButton;
            GalroLiaRibbonIcons.Apply(groundSlabButton, "GroundSlab");

            PushButtonData specificationNotes = CreateButton(
                "SectionSpecificationNotesCommandV1",
                "SPEC NOTES",
                assemblyPath,
                "RevitAIPlugin.Commands.SectionSpecificationNotesCommandV1",
                "Create architectural specification notes.");
            PushButton specificationNotesButton = technicalPanel.AddItem(specificationNotes) as PushButton;
            GalroLiaRibbonIcons.Apply(specificationNotesButton, "SpecNotes");

            // The OUTPUT panel currently holds only the sheeting command.
            RibbonPanel outputPanel = GetOrCreatePanel(application, "OUTPUT");

            PushButtonData sheeting = CreateButton(
                "SheetingAICommand",
                "SHEETING",
                assemblyPath,
                "RevitAIPlugin.Commands.SheetingAICommand",
                "Compose GALROLIA documentation onto adaptive sheets.");
            PushButton sheetingButton = outputPanel.AddItem(sheeting) as PushButton;
            GalroLiaRibbonIcons.Apply(sheetingButton, "Sheeting");

            RibbonPanel advancedPanel = GetOrCreatePanel(application, "ADVANCED");

            // This data and the next are not added with AddItem. Both go into the single
            // AddStackedItems call below.
            PushButtonData siteGround = CreateButton(
                "SiteGroundCommand",
                "SITE / GROUND",
                assemblyPath,
                "RevitAIPlugin.Commands.SiteGroundCommand",
                "Create or manage GALROLIA site and ground documentation.");

            PushButtonData elevationStyle = CreateButton(
                "ElevationStyleCommand",
                "ELEVATION STYLE",
                assemblyPath,
                "RevitAIPlugin.Commands.ElevationStyleCommand",
                "Apply GALROLIA elevation presentation styling.");

            // The stacked items come back in argument order. Index 0 is SITE / GROUND and index 1
            // is ELEVATION STYLE, so swapping the arguments means the icon keys must be swapped
            // too.
            IList<RibbonItem> stackedItems = advancedPanel.AddStackedItems(siteGround, elevationStyle);
            // The null check and the count checks stop an icon from being applied past the end of
            // the returned list.
            if (stackedItems != null)
            {
                if (stackedItems.Count > 0)
                {
                    GalroLiaRibbonIcons.Apply(stackedItems[0] as PushButton, "SiteGround");
                }

                if (stackedItems.Count > 1)
                {
                    GalroLiaRibbonIcons.Apply(stackedItems[1] as PushButton, "ElevationStyle");
                }
            }
        }

        /// <summary>
        /// Returns the first panel on the tab whose name matches case-insensitively, so asking for
        /// "primary" finds "PRIMARY". Only when there is no match does it create a new panel, which
        /// lets Create reuse panels that already exist on the tab.
        /// </summary>
        private static RibbonPanel GetOrCreatePanel(UIControlledApplication application, string panelName)
        {
            // This lookup needs the tab to exist already, which is why tab creation runs before
            // any panel is requested.
            IList<RibbonPanel> panels = application.GetRibbonPanels(TabName);
            foreach (RibbonPanel panel in panels)
            {
                // Null entries in the returned list are skipped rather than dereferenced.
                if (panel != null &&
                    string.Equals(panel.Name, panelName, StringComparison.OrdinalIgnoreCase))
                {
                    return panel;
                }
            }

            return application.CreateRibbonPanel(TabName, panelName);
        }

        /// <summary>
        /// Wraps the PushButtonData constructor so that every button also gets a tooltip.
        /// </summary>
        private static PushButtonData CreateButton(
            string internalName,
            string buttonText,
            string assemblyPath,
            string className,
            string toolTip)
        {
            PushButtonData data = new PushButtonData(
                internalName,
                buttonText,
                assemblyPath,
                className);

            // A null tooltip is turned into an empty string, so ToolTip is never assigned null.
            data.ToolTip = toolTip ?? "";
            return data;
        }
    }
}
