// Stand-in for Revit's ViewDrafting (Revit cannot be had here): a drafting view holding only its own annotation.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewDrafting : View
    {
        internal ViewDrafting(Document d, string name) : base(d, ViewType.DraftingView, name) { }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            ViewFamilyType vft = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (vft == null || vft.ViewFamily != ViewFamily.Drafting) throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a drafting type.");
            int n = 1;
            while (document.AllElements.OfType<View>().Any(v => v.ViewType == ViewType.DraftingView && v.Name == "Drafting " + n)) n++;
            return document.AddElement(new ViewDrafting(document, "Drafting " + n) { typeId = vft.Id });
        }

        internal override bool ShowsByGeometry(Element e) => false;
    }
}
