// Stand-in for Revit's ElementTransformUtils (Revit cannot be had here): moves and rotates elements.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            Element e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist.");
            document.EnsureModifiable();
            if (e.Location == null || !e.Location.MoveBy(translation)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be moved.");
        }

        public static void MoveElements(Document document, ICollection<ElementId> ids, XYZ translation)
        {
            foreach (ElementId id in ids) MoveElement(document, id, translation);
        }

        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            Element e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist.");
            e.Modify();
            Transform t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            // Other kinds of location are left unturned here without error; Revit throws for an
            // element that cannot be rotated.
            if (e.Location is LocationPoint lp) { lp.point = t.OfPoint(lp.point); lp.rotation += angle; }
            else if (e.Location is LocationCurve lc) lc.curve = lc.curve.CreateTransformed(t);
            e.OnGeometryChanged();
        }

        public static void RotateElements(Document document, ICollection<ElementId> ids, Line axis, double angle)
        {
            foreach (ElementId id in ids) RotateElement(document, id, axis, angle);
        }
    }
}
