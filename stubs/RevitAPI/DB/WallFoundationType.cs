// Stand-in for Revit's WallFoundationType (Revit cannot be had here): a strip footing type with its width and
// thickness.
using Autodesk.Revit.Model;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class WallFoundationType : ElementType
    {
        internal double width, thickness;

        internal WallFoundationType(Document d, string name, double width, double thickness) : base(d)
        {
            this.name = name;
            this.width = width;
            this.thickness = thickness;
            familyName = "Wall Foundation";
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_StructuralFoundation);
            DeclareComputed<WallFoundationType>(BuiltInParameter.STRUCTURAL_FOUNDATION_WIDTH, StorageType.Double, t => t.width, (t, v) => t.width = System.Convert.ToDouble(v));
            DeclareComputed<WallFoundationType>(BuiltInParameter.STRUCTURAL_FOUNDATION_THICKNESS, StorageType.Double, t => t.thickness, (t, v) => t.thickness = System.Convert.ToDouble(v));
        }

        /// <summary>"wallFoundationTypes": [ { "name": "Bearing Footing - 900 x 300", "width": 900, "thickness": 300 } ]</summary>
        [ModelSection("wallFoundationTypes", 20)]
        private static void Read(ModelFile.Context ctx, JToken t)
        {
            foreach (JObject o in t)
                ModelFile.ApplyParams(ctx.Doc.Register(new WallFoundationType(ctx.Doc, (string)o["name"], ModelFile.Ft(o["width"] ?? 900), ModelFile.Ft(o["thickness"] ?? 300))), o["params"]);
        }
    }
}
