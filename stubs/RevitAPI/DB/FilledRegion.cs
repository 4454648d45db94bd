// Stand-in for Revit's FilledRegion (Revit cannot be had here): a 2D region of a filled-region type drawn in
// one view, bounded by closed curve loops, with the line style of its boundary.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilledRegion : Element
    {
        internal List<CurveLoop> boundaries;
        internal ElementId lineStyleId = ElementId.InvalidElementId;

        internal FilledRegion(Document d, FilledRegionType type, View view, IEnumerable<CurveLoop> boundaries) : base(d)
        {
            typeId = type.Id;
            ownerViewId = view.Id;
            name = type.Name;
            this.boundaries = boundaries.Select(CurveLoop.CreateViaCopy).ToList();
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_DetailComponents);
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
        }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            FilledRegionType type = document.GetElement(typeId) as FilledRegionType;
            View view = document.GetElement(viewId) as View;
            if (type == null || view == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The filled region type or view is not valid.");
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(l => l == null || l.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed curve loops.");
            return document.AddElement(new FilledRegion(document, type, view, boundaries));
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

        public override BoundingBoxXYZ get_BoundingBox(View view) =>
            BoundingBoxXYZ.FromPoints(boundaries.SelectMany(l => l).SelectMany(c => c.Tessellate()));
    }
}
