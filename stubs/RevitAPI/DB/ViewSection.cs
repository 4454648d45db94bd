// Stand-in for Revit's ViewSection (Revit cannot be had here): a section, elevation or detail view whose crop box
// transform gives its right, up and view directions; it shows what lies inside its crop box.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewSection : View
    {
        internal ViewSection(Document d, ViewType type, string name, BoundingBoxXYZ box) : base(d, type, name)
        {
            SetFrame(box);
        }

        /// <summary>The box's transform: BasisX right, BasisY up, BasisZ towards the viewer; the view looks along -BasisZ.</summary>
        internal void SetFrame(BoundingBoxXYZ box)
        {
            cropBox = box.Copy();
            cropBoxActive = true;
            Transform t = box.Transform;
            origin = t.Origin;
            rightDirection = t.BasisX;
            upDirection = t.BasisY;
            viewDirection = t.BasisZ;
        }

        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            ViewFamilyType vft = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (vft == null || vft.ViewFamily != ViewFamily.Section) throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a section type.");
            int n = document.AllElements.OfType<ViewSection>().Count(v => v.ViewType == ViewType.Section) + 1;
            string name = "Section " + n;
            while (document.AllElements.OfType<View>().Any(v => v.ViewType == ViewType.Section && v.Name == name)) name = "Section " + (++n);
            return document.AddElement(new ViewSection(document, ViewType.Section, name, sectionBox) { typeId = vft.Id });
        }

        public static ViewSection CreateDetail(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            ViewFamilyType vft = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (vft == null || vft.ViewFamily != ViewFamily.Detail) throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a detail type.");
            int n = document.AllElements.OfType<ViewSection>().Count(v => v.ViewType == ViewType.Detail) + 1;
            return document.AddElement(new ViewSection(document, ViewType.Detail, "Detail " + n, sectionBox) { typeId = vft.Id });
        }

        internal override BoundingBoxXYZ DefaultCropBox() => cropBox;
    }
}
