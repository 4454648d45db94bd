// Stand-in for Revit's DetailElementOrderUtils (Revit cannot be had here): the draw order of a view's own detail
// elements.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class DetailElementOrderUtils
    {
        /// <summary>Draws the detail element over the view's other detail elements.</summary>
        public static void BringToFront(Document document, View view, ElementId detailId)
        {
            Element e = document.GetElement(detailId);
            if (view == null || e == null || e.OwnerViewId != view.Id)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a detail element of the view.");
            view.Modify();
            view.drawOrder.Remove(detailId.Value);
            view.drawOrder.Add(detailId.Value);
        }
    }
}
