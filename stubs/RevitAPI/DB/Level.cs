// Stand-in for Revit's Level (Revit cannot be had here): a named elevation.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        internal double elevation;

        internal Level(Document d, string name, double elevation) : base(d)
        {
            this.name = name;
            this.elevation = elevation;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Levels);
            DeclareComputed<Level>(BuiltInParameter.LEVEL_ELEV, StorageType.Double, l => l.elevation, (l, v) => l.elevation = (double)v);
            DeclareComputed<Level>(BuiltInParameter.DATUM_TEXT, StorageType.String, l => l.name, (l, v) => l.name = (string)v);
        }

        public static Level Create(Document document, double elevation)
        {
            int n = document.AllElements.OfType<Level>().Count() + 1;
            return document.AddElement(new Level(document, "Level " + n, elevation));
        }

        public double Elevation
        {
            get => elevation;
            set { Modify(); elevation = value; }
        }

        public double ProjectElevation => elevation;

        public override BoundingBoxXYZ get_BoundingBox(View view) => null;
    }
}
