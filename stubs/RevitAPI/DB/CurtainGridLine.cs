// Stand-in for Revit's CurtainGridLine (Revit cannot be had here): one line of a curtain wall's grid. The model
// file's "curtainGrids" section gives a curtain wall its grid lines, and with them its panels and mullions.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Model;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class CurtainGridLine : Element
    {
        internal ElementId wallId;
        internal bool isU;
        internal Line curve;

        internal CurtainGridLine(Document d, Wall wall, bool isU, Line curve) : base(d)
        {
            wallId = wall.Id;
            this.isU = isU;
            this.curve = curve;
            name = "Curtain Grid";
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_CurtainGrids);
        }

        public bool IsUGridLine => isU;

        public Curve FullCurve
        {
            get
            {
                Line c = Line.CreateBound(curve.GetEndPoint(0), curve.GetEndPoint(1));
                c.ownerElement = this;
                return c;
            }
        }

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.FromPoints(new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) });

        internal override bool IsDependentOn(Element other) => other.Id == wallId;

        /// <summary>"curtainGrids": [ { "wall": "CW A", "v": [2000], "u": [1200], "panel": "System Panel:Glazed",
        /// "mullion": "Rectangular Mullion:50 x 150mm" } ]: "v" lines at offsets along the wall from its start, "u" lines
        /// at heights above its base (mm). Every cell gets a panel of the "panel" type; with a "mullion" type, every
        /// grid line and the wall's four edges get a mullion.</summary>
        [ModelSection("curtainGrids", 45)]
        private static void Read(ModelFile.Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                Wall wall = ctx.Need<Wall>((string)o["wall"]);
                Line line = (Line)wall.Curve;
                CurtainGrid grid = wall.curtainGrid = new CurtainGrid();
                double z0 = wall.BaseZ, z1 = wall.TopZ, len = line.Length;
                List<double> v = (o["v"] ?? new JArray()).Select(x => ModelFile.Ft(x)).Where(x => x > 1e-6 && x < len - 1e-6).OrderBy(x => x).ToList();
                List<double> u = (o["u"] ?? new JArray()).Select(x => z0 + ModelFile.Ft(x)).Where(x => x > z0 + 1e-6 && x < z1 - 1e-6).OrderBy(x => x).ToList();
                foreach (double a in v)
                    grid.vLineIds.Add(ctx.Doc.Register(new CurtainGridLine(ctx.Doc, wall, false, Line.CreateBound(Panel.AlongWall(wall, a, 0, z0), Panel.AlongWall(wall, a, 0, z1)))).Id);
                foreach (double z in u)
                    grid.uLineIds.Add(ctx.Doc.Register(new CurtainGridLine(ctx.Doc, wall, true, Line.CreateBound(Panel.AlongWall(wall, 0, 0, z), Panel.AlongWall(wall, len, 0, z)))).Id);

                List<double> along = new[] { 0.0 }.Concat(v).Concat(new[] { len }).ToList();
                List<double> heights = new[] { z0 }.Concat(u).Concat(new[] { z1 }).ToList();
                FamilySymbol panel = ctx.Need<FamilySymbol>((string)o["panel"]);
                for (int j = 0; j + 1 < heights.Count; j++)
                    for (int i = 0; i + 1 < along.Count; i++)
                        grid.panelIds.Add(ctx.Doc.Register(new Panel(ctx.Doc, panel, wall, along[i], along[i + 1], heights[j], heights[j + 1])).Id);

                if (o["mullion"] == null) continue;
                FamilySymbol mullion = ctx.Need<FamilySymbol>((string)o["mullion"]);
                double hw = mullion.GetValue("Width", 50 / 304.8) / 2;
                foreach (double a in along)
                    grid.mullionIds.Add(ctx.Doc.Register(Mullion.Along(ctx.Doc, mullion, wall, a - hw, a + hw, z0, z1)).Id);
                foreach (double z in heights)
                    grid.mullionIds.Add(ctx.Doc.Register(Mullion.Along(ctx.Doc, mullion, wall, 0, len, z - hw, z + hw)).Id);
            }
        }
    }
}
