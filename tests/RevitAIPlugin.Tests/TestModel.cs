using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

// The stand-in's answer queues and Revit's schema registry are process-wide, as in Revit: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitAIPlugin.Tests
{
    /// <summary>Opens a model file from Models/ as Revit would, with a UI document on its active view.</summary>
    internal sealed class TestModel
    {
        public Document Doc { get; }
        public UIApplication UiApp { get; }
        public ExternalCommandData CommandData { get; }

        public TestModel(string file, string activeView = null)
        {
            TaskDialog.Answers.Clear();
            TaskDialog.Shown.Clear();
            Autodesk.Revit.UI.Selection.Selection.Picks.Clear();
            Application app = new Application();
            Doc = app.OpenDocumentFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", file));
            UiApp = new UIApplication(app) { ActiveUIDocument = new UIDocument(Doc) };
            if (activeView != null) UiApp.ActiveUIDocument.ActiveView = View(activeView);
            CommandData = new ExternalCommandData(UiApp);
        }

        public View View(string name) => new FilteredElementCollector(Doc).OfClass(typeof(View)).Cast<View>().First(v => v.Name == name);

        public static double Mm(double feet) => Math.Round(feet * 304.8, 3);
    }
}
