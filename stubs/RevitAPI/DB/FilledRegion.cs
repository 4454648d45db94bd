// Stand-in for Revit's FilledRegion (Revit cannot be had here): a hatched region of a filled region type drawn in
// one view, bounded by closed curve loops in a plane parallel to the view.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilledRegion : Element
    {
        internal List<CurveLoop> boundaries;

        internal FilledRegion(Document d, View view, ElementId typeId, List<CurveLoop> boundaries) : base(d)
        {
            ownerViewId = view.Id;
            this.typeId = typeId;
            this.boundaries = boundaries;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_DetailComponents);
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
        }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            View view = document.GetElement(viewId) as View;
            if (view == null || view.ViewType == ViewType.ThreeD) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot hold filled regions.");
            if (!(document.GetElement(typeId) is FilledRegionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a filled region type.");
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(l => l == null || l.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed curve loops.");
            XYZ n = view.ViewDirection.Normalize();
            List<XYZ> pts = boundaries.SelectMany(l => l.SelectMany(c => c.Tessellate())).ToList();
            double depth = pts[0].DotProduct(n);
            if (pts.Any(p => Math.Abs(p.DotProduct(n) - depth) > 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must lie in a plane parallel to the view.");
            return document.AddElement(new FilledRegion(document, view, typeId, boundaries.Select(CurveLoop.CreateViaCopy).ToList()));
        }

        public IList<CurveLoop> GetBoundaries() => boundaries.Select(CurveLoop.CreateViaCopy).ToList();

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.FromPoints(boundaries.SelectMany(l => l.SelectMany(c => c.Tessellate())));
    }
}
