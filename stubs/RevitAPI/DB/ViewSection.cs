// Stand-in for Revit's ViewSection (Revit cannot be had here): a section, elevation or detail view whose crop box
// transform gives its right, up and view directions; it shows what lies inside its crop box.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewSection : View
    {
        internal ElementId markerId = ElementId.InvalidElementId;
        internal bool farClipActive = true;

        internal ViewSection(Document d, ViewType type, string name, BoundingBoxXYZ box) : base(d, type, name)
        {
            SetFrame(box);
            // The far clip offset is the depth of the crop box behind the view plane.
            DeclareComputed<ViewSection>(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, StorageType.Double, v => -v.cropBox.Min.Z,
                (v, x) => { BoundingBoxXYZ b = v.cropBox.Copy(); b.Min = new XYZ(b.Min.X, b.Min.Y, -System.Convert.ToDouble(x)); v.cropBox = b; });
            DeclareComputed<ViewSection>(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR, StorageType.Integer, v => v.farClipActive ? 1 : 0, (v, x) => v.farClipActive = System.Convert.ToInt32(x) != 0);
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
            ViewSection view = document.AddElement(new ViewSection(document, ViewType.Section, name, sectionBox) { typeId = vft.Id });
            document.AddElement(new ViewerMarker(document, view));
            return view;
        }

        public static ViewSection CreateDetail(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            ViewFamilyType vft = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (vft == null || vft.ViewFamily != ViewFamily.Detail) throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a detail type.");
            int n = document.AllElements.OfType<ViewSection>().Count(v => v.ViewType == ViewType.Detail) + 1;
            ViewSection view = document.AddElement(new ViewSection(document, ViewType.Detail, "Detail " + n, sectionBox) { typeId = vft.Id });
            document.AddElement(new ViewerMarker(document, view));
            return view;
        }

        internal override BoundingBoxXYZ DefaultCropBox() => cropBox;

        /// <summary>Levels show across every section and elevation; without far clipping the view sees without limit behind its plane.</summary>
        internal override bool ShowsByGeometry(Element e)
        {
            if (e is Level) return true;
            if (farClipActive || cropBox == null) return base.ShowsByGeometry(e);
            BoundingBoxXYZ clip = cropBox;
            cropBox = clip.Copy();
            cropBox.Min = new XYZ(clip.Min.X, clip.Min.Y, double.MinValue);
            try { return base.ShowsByGeometry(e); } finally { cropBox = clip; }
        }

        /// <summary>An elevation hosted by a marker goes when its marker goes.</summary>
        internal override bool IsDependentOn(Element other) => other.Id == markerId;

        /// <summary>A section or detail marker can be hidden in another view.</summary>
        public override bool CanBeHidden(View view) => view != null && view.Id != Id;
    }

    /// <summary>
    /// A section's marker (category Viewers, named as its view): shown in the plans whose level lies within the
    /// section's height, along the section's cut line. It goes when its view goes.
    /// </summary>
    internal sealed class ViewerMarker : Element
    {
        internal readonly ElementId viewId;

        internal ViewerMarker(Document d, ViewSection view) : base(d)
        {
            viewId = view.Id;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Viewers);
        }

        public override string Name
        {
            get => (Document.GetElement(viewId) as View)?.Name ?? name;
            set { }
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            View v = Document.GetElement(viewId) as View;
            if (v?.cropBox == null) return null;
            BoundingBoxXYZ c = v.cropBox;
            Transform t = c.Transform;
            return BoundingBoxXYZ.FromPoints(new[] { new XYZ(c.Min.X, c.Min.Y, c.Max.Z), new XYZ(c.Max.X, c.Max.Y, c.Max.Z) }.Select(t.OfPoint));
        }

        internal bool ShownInPlan(ViewPlan plan)
        {
            BoundingBoxXYZ bb = get_BoundingBox(null);
            double z = plan.GenLevel?.Elevation ?? 0;
            return bb != null && bb.Min.Z <= z + 1e-6 && bb.Max.Z >= z - 1e-6;
        }

        internal override bool IsDependentOn(Element other) => other.Id == viewId;
    }
}
