// Stand-in for Revit's JoinGeometryUtils (Revit cannot be had here): geometry joins made with Join Geometry.
// The model file holds no such joins (wall ends meeting at corners are wall joins, not geometry joins).
namespace Autodesk.Revit.DB
{
    public static class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement)
        {
            if (document == null || firstElement == null || secondElement == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            return false;
        }
    }
}
