// Stand-in for Revit's JoinGeometryUtils (Revit cannot be had here): joins between the geometry of two elements
// that touch or overlap, kept on both elements so a transaction rollback undoes them.
namespace Autodesk.Revit.DB
{
    public static class JoinGeometryUtils
    {
        private const double Tolerance = 1e-6;

        /// <summary>
        /// Null elements give false here, where Revit throws ArgumentNullException for them.
        /// </summary>
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            firstElement != null && secondElement != null && firstElement.joinedIds.Contains(secondElement.Id.Value);

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (firstElement == null || secondElement == null || firstElement.Id == secondElement.Id)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Two different elements are needed.");
            if (AreElementsJoined(document, firstElement, secondElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            BoundingBoxXYZ a = firstElement.get_BoundingBox(null), b = secondElement.get_BoundingBox(null);
            bool touch = a != null && b != null
                && a.Min.X <= b.Max.X + Tolerance && b.Min.X <= a.Max.X + Tolerance
                && a.Min.Y <= b.Max.Y + Tolerance && b.Min.Y <= a.Max.Y + Tolerance
                && a.Min.Z <= b.Max.Z + Tolerance && b.Min.Z <= a.Max.Z + Tolerance;
            if (!touch) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements cannot be joined: they do not touch.");
            firstElement.Modify();
            secondElement.Modify();
            firstElement.joinedIds.Add(secondElement.Id.Value);
            secondElement.joinedIds.Add(firstElement.Id.Value);
        }
    }
}
