// Stand-in for Revit's Level (Revit cannot be had here): a named elevation.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Level : DatumPlane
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

        /// <summary>
        /// This is the same value as Elevation here. In Revit the two differ when the level type
        /// measures elevation from a base other than the project's.
        /// </summary>
        public double ProjectElevation => elevation;

        public override BoundingBoxXYZ get_BoundingBox(View view) => null;

        /// <summary>In a section or elevation: a level line at its height, across the model's extent along the view.</summary>
        internal override Curve ModelCurveIn(View view)
        {
            if (!(view is ViewSection)) return null;
            XYZ o = view.Origin, r = view.RightDirection;
            List<double> us = ModelExtentCorners().Select(c => new XYZ(c.X - o.X, c.Y - o.Y, 0).DotProduct(r)).ToList();
            return Line.CreateBound(new XYZ(o.X + r.X * us.Min(), o.Y + r.Y * us.Min(), elevation), new XYZ(o.X + r.X * us.Max(), o.Y + r.Y * us.Max(), elevation));
        }

        internal override bool FitsInView(View view, Line line) =>
            System.Math.Abs(line.GetEndPoint(0).Z - elevation) < 1e-6 && System.Math.Abs(line.GetEndPoint(1).Z - elevation) < 1e-6
            && System.Math.Abs(System.Math.Abs(line.Direction.DotProduct(view.RightDirection)) - 1) < 1e-6;
    }
}
