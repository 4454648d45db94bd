/*
 * Static helpers that look up a text note type and place text notes and detail lines in a Revit
 * view. Revit API exceptions are swallowed: text creation returns null and line creation returns
 * false, so callers check the result instead of catching errors.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitAIPlugin.Shared
{
    internal static class GalroLiaOperations
    {
        public static TextNoteType GetSymbolTextNoteType(Document doc, string typeName)
        {
            string fallbackName = null;
            // Only these two exact, case-sensitive names get an alternate name; any other name
            // passes a null second entry to the lookup.
            if (string.Equals(typeName, "GALROLIA Fixed Pane Symbol 2.5mm", StringComparison.Ordinal))
            {
                fallbackName = "AI Fixed Pane Symbol 2.5mm";
            }
            else if (string.Equals(typeName, "GALROLIA Fixed Pane Symbol 2.0mm", StringComparison.Ordinal))
            {
                fallbackName = "AI Fixed Pane Symbol 2.0mm";
            }

            return GalroLiaNamedIdentities.FindTypeByNames<TextNoteType>(doc, new string[] { typeName, fallbackName });
        }

        public static TextNote CreateTextNote(Document doc, View view, XYZ position, string text, TextNoteType textNoteType)
        {
            try
            {
                // With no type given, the document's default text note type is used.
                var typeId = textNoteType != null ? textNoteType.Id : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                // A null text becomes an empty note rather than a failure.
                return TextNote.Create(doc, view.Id, position, text ?? string.Empty, typeId);
            }
            catch
            {
                return null;
            }
        }

        public static bool CreateDetailLine(Document doc, View view, XYZ start, XYZ end)
        {
            try
            {
                // Coincident or nearly coincident points are rejected up front, since
                // Line.CreateBound cannot build a degenerate line.
                if (start == null || end == null || start.DistanceTo(end) < 1e-9)
                {
                    return false;
                }

                return doc.Create.NewDetailCurve(view, Line.CreateBound(start, end)) != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
