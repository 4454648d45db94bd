// Stand-in for Revit's DetailElementOrderUtils (Revit cannot be had here): the draw order of a view's detail
// elements, front last.
namespace Autodesk.Revit.DB
{
    public static class DetailElementOrderUtils
    {
        public static void BringToFront(Document document, View view, ElementId detailElementId) => Move(document, view, detailElementId, true);

        public static void SendToBack(Document document, View view, ElementId detailElementId) => Move(document, view, detailElementId, false);

        private static void Move(Document document, View view, ElementId id, bool front)
        {
            Element e = document.GetElement(id);
            if (e == null || e.OwnerViewId != view.Id) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a detail element of the view.");
            view.Modify();
            view.detailDrawOrder.Remove(id.Value);
            if (front) view.detailDrawOrder.Add(id.Value);
            else view.detailDrawOrder.Insert(0, id.Value);
        }
    }
}
