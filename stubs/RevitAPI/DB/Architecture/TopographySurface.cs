// Stand-in for Revit's TopographySurface (Revit cannot be had here): a site surface through a set of points.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Architecture
{
    public class TopographySurface : Element
    {
        internal List<XYZ> points;

        internal TopographySurface(Document d, IEnumerable<XYZ> points) : base(d)
        {
            this.points = points.ToList();
            name = "Surface";
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Topography);
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            DeclareStored(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
        }

        /// <summary>A surface through the points; it needs three that do not lie on one line in plan.</summary>
        public static TopographySurface Create(Document document, IList<XYZ> points)
        {
            List<XYZ> pts = (points ?? new List<XYZ>()).Where(p => p != null).ToList();
            bool spans = pts.Count >= 3 && pts.Any(c => System.Math.Abs((pts[1] - pts[0]).CrossProduct(c - pts[0]).Z) > 1e-9);
            if (!spans) throw new Autodesk.Revit.Exceptions.ArgumentException("The points do not define a surface: at least three points not on one line are needed.");
            return document.AddElement(new TopographySurface(document, pts));
        }

        public IList<XYZ> GetPoints() => points.ToList();

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.FromPoints(points);
    }
}
