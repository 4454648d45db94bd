/*
 * Thin wrappers around the Revit UI API: they get the active UI document or document from the
 * command data, show a task dialog, and run interactive selection of objects or a point. Neither
 * getter checks for a missing active document. The pick methods do not catch the exception Revit
 * throws when the user cancels a selection, so callers must handle it.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RevitAIPlugin.Shared
{
    public static class RevitCommandUtils
    {
        public static UIDocument GetUidoc(ExternalCommandData commandData)
        {
            return commandData.Application.ActiveUIDocument;
        }

        public static Document GetDoc(ExternalCommandData commandData)
        {
            return commandData.Application.ActiveUIDocument.Document;
        }

        public static void ShowInfo(string title, string message)
        {
            TaskDialog.Show(title, message);
        }

        public static IList<Reference> PickElements(UIDocument uidoc, ObjectType objectType, string prompt)
        {
            return uidoc.Selection.PickObjects(objectType, prompt);
        }

        public static Reference PickElement(UIDocument uidoc, ObjectType objectType, string prompt)
        {
            return uidoc.Selection.PickObject(objectType, prompt);
        }

        public static XYZ PickPoint(UIDocument uidoc, string prompt)
        {
            return uidoc.Selection.PickPoint(prompt);
        }
    }
}
