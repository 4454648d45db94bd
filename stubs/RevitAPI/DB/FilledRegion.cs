// Stand-in for Revit's FilledRegion (Revit cannot be had here): a region of a fill type, drawn in one view and
// bounded by closed curve loops lying in one plane square to the view direction.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilledRegion : Element
    {
        internal List<CurveLoop> boundaries;
        internal ElementId lineStyleId = ElementId.InvalidElementId;

        internal FilledRegion(Document d, View view, ElementId typeId, List<CurveLoop> boundaries) : base(d)
        {
            ownerViewId = view.Id;
            this.typeId = typeId;
            this.boundaries = boundaries;
            name = d.GetElement(typeId)?.Name ?? "";
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_DetailComponents);
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
        }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(document.GetElement(typeId) is FilledRegionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a filled region type.");
            if (!(document.GetElement(viewId) is View view)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view does not exist.");
            // Only missing, empty or open loops are refused here, while Revit also refuses loops
            // that cross themselves or each other.
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(l => l == null || l.NumberOfCurves() == 0 || l.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed curve loops.");
            XYZ n = view.ViewDirection.Normalize();
            List<double> depths = boundaries.SelectMany(l => l.SelectMany(c => c.Tessellate())).Select(p => p.DotProduct(n)).ToList();
            if (depths.Max() - depths.Min() > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries do not lie in a plane parallel to the view.");
            return document.AddElement(new FilledRegion(document, view, typeId, boundaries.Select(CurveLoop.CreateViaCopy).ToList()));
        }

        /// <summary>The line styles a region's boundary may take: those of the Lines subcategories.</summary>
        public static IList<ElementId> GetValidLineStyleIdsForFilledRegion(Document document) =>
            document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).subcategories.Values.Select(c => c.GetGraphicsStyle(GraphicsStyleType.Projection).Id).ToList();

        public static bool IsValidLineStyleIdForFilledRegion(Document document, ElementId lineStyleId) =>
            lineStyleId != null && GetValidLineStyleIdsForFilledRegion(document).Contains(lineStyleId);

        public void SetLineStyleId(ElementId lineStyleId)
        {
            if (!IsValidLineStyleIdForFilledRegion(Document, lineStyleId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The line style is not valid for a filled region.");
            Modify();
            this.lineStyleId = lineStyleId;
        }

        public IList<CurveLoop> GetBoundaries() => boundaries.Select(CurveLoop.CreateViaCopy).ToList();
        public bool IsMasking => (Document.GetElement(typeId) as FilledRegionType)?.IsMasking ?? false;

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.FromPoints(boundaries.SelectMany(l => l.SelectMany(c => c.Tessellate())));
    }
}
