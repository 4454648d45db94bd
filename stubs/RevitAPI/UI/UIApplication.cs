// Stand-in for Revit's UIApplication and UIControlledApplication (Revit cannot be had here): the running
// application as commands and the add-in's start-up see it, with the ribbon it holds.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public ControlledApplication ControlledApplication => Application.ControlledApplication;

        public UIDocument OpenAndActivateDocument(string path)
        {
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(path));
            return ActiveUIDocument;
        }

        public event EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs> DialogBoxShowing { add { } remove { } }
        public event EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> Idling { add { } remove { } }
    }

    public class UIControlledApplication
    {
        private readonly List<string> tabs = new List<string>();
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        public UIControlledApplication(Application application) { ControlledApplication = application.ControlledApplication; }

        public ControlledApplication ControlledApplication { get; }
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public IList<string> Tabs => tabs.ToList();
        public IList<RibbonPanel> AllPanels => panels.ToList();

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("A tab with the name " + tabName + " already exists.");
            tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab " + tabName + " does not exist.");
            if (panels.Any(p => p.TabName == tabName && p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("A panel with the name " + panelName + " already exists.");
            RibbonPanel panel = new RibbonPanel(tabName, panelName);
            panels.Add(panel);
            return panel;
        }

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("Add-Ins", panelName);

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab " + tabName + " does not exist.");
            return panels.Where(p => p.TabName == tabName).ToList();
        }

        public event EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> Idling { add { } remove { } }
    }
}
