// Stand-in for Revit's JoinGeometryUtils (Revit cannot be had here): joins the geometry of two elements that touch
// or overlap; each element keeps the ids it is joined to, so a rollback undoes a join.
using System;

namespace Autodesk.Revit.DB
{
    public static class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            firstElement != null && secondElement != null && firstElement.joinedIds.Contains(secondElement.Id.Value);

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (firstElement == null || secondElement == null || firstElement.Id == secondElement.Id)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Two different elements are required.");
            if (AreElementsJoined(document, firstElement, secondElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            BoundingBoxXYZ a = firstElement.get_BoundingBox(null), b = secondElement.get_BoundingBox(null);
            const double tol = 1.0 / 304.8;
            if (a == null || b == null
                || a.Max.X + tol < b.Min.X || b.Max.X + tol < a.Min.X
                || a.Max.Y + tol < b.Min.Y || b.Max.Y + tol < a.Min.Y
                || a.Max.Z + tol < b.Min.Z || b.Max.Z + tol < a.Min.Z)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements cannot be joined: their geometry does not touch.");
            firstElement.Modify();
            secondElement.Modify();
            firstElement.joinedIds.Add(secondElement.Id.Value);
            secondElement.joinedIds.Add(firstElement.Id.Value);
        }
    }
}
