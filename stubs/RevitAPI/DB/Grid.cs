// Stand-in for Revit's Grid and Material (Revit cannot be had here).
namespace Autodesk.Revit.DB
{
    public class DatumPlane : Element
    {
        internal DatumPlane(Document d) : base(d) { }
    }

    public class Grid : DatumPlane
    {
        internal Grid(Document d, Line line, string name) : base(d)
        {
            this.name = name;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Grids);
            location = new LocationCurve { owner = this, curve = line };
        }

        public static Grid Create(Document document, Line line)
        {
            int n = 1;
            foreach (Element e in document.AllElements) if (e is Grid) n++;
            return document.AddElement(new Grid(document, line, n.ToString()));
        }

        public Curve Curve => ((LocationCurve)location).curve;
        public bool IsCurved => !(Curve is Line);
        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.FromPoints(Curve.Tessellate());
    }

    public class Material : Element
    {
        internal Material(Document d, string name) : base(d) { this.name = name; }
        public Color Color { get; set; } = new Color(128, 128, 128);
        public int Transparency { get; set; }
        public ElementId CutForegroundPatternId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId CutBackgroundPatternId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; internal set; } = ElementId.InvalidElementId;

        public static ElementId Create(Document document, string name) => document.AddElement(new Material(document, name)).Id;
    }
}
