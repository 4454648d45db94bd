// Stand-in for Revit's TopographySurface (Revit cannot be had here): a site surface through its points.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Architecture
{
    public class TopographySurface : Element
    {
        internal List<XYZ> points = new List<XYZ>();

        internal TopographySurface(Document d, IEnumerable<XYZ> points) : base(d)
        {
            this.points = points.ToList();
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Topography);
        }

        public IList<XYZ> GetPoints() => points.ToList();
    }
}
