// Stand-in for Revit's RoofType, RoofBase and FootPrintRoof (Revit cannot be had here): a roof on a level over a
// footprint whose slope-defining edges each raise a roof plane inward at their slope. The roof surface is the
// lowest of those planes (as for a convex footprint); its underside meets the footprint at the level plus the
// offset, and its thickness is taken square to each plane. The geometry is one closed solid per roof plane, over
// the part of the footprint where that plane is the lowest.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Model;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class RoofType : HostObjAttributes
    {
        internal double thickness;

        internal RoofType(Document d, string name, double thickness) : base(d)
        {
            this.name = name;
            this.thickness = thickness;
            familyName = "Basic Roof";
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Roofs);
            DeclareComputed<RoofType>(BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM, StorageType.Double, t => t.thickness);
        }

        [ModelSection("roofTypes", 20)]
        private static void ReadRoofTypes(ModelFile.Context ctx, JToken t)
        {
            foreach (JObject o in t) ModelFile.ApplyParams(ctx.Doc.Register(new RoofType(ctx.Doc, (string)o["name"], ModelFile.Ft(o["thickness"]))), o["params"]);
        }
    }

    public class RoofBase : HostObject
    {
        internal RoofBase(Document d) : base(d) { }

        public RoofType RoofType => Document.GetElement(typeId) as RoofType;
    }

    public class FootPrintRoof : RoofBase
    {
        /// <summary>Footprint corners in plan, and each edge's slope in radians (0: the edge defines no slope).</summary>
        internal List<XYZ> footprint;
        internal List<double> slopes;
        internal double offset;

        internal FootPrintRoof(Document d, RoofType type, Level level, List<XYZ> footprint, List<double> slopes, double offset) : base(d)
        {
            typeId = type.Id;
            levelId = level.Id;
            name = type.Name;
            this.footprint = footprint;
            this.slopes = slopes;
            this.offset = offset;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Roofs);
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            DeclareStored(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            DeclareComputed<FootPrintRoof>(BuiltInParameter.ROOF_BASE_LEVEL_PARAM, StorageType.ElementId, r => r.levelId);
            DeclareComputed<FootPrintRoof>(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM, StorageType.Double, r => r.offset, (r, v) => r.offset = Convert.ToDouble(v));
            DeclareComputed<FootPrintRoof>(BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM, StorageType.Double, r => r.Thickness);
            // The slope as rise over run, of the first slope-defining edge.
            DeclareComputed<FootPrintRoof>(BuiltInParameter.ROOF_SLOPE, StorageType.Double, r => r.slopes.Where(s => s > 0).Select(s => (object)Math.Tan(s)).FirstOrDefault());
        }

        internal double Thickness => RoofType?.thickness ?? 0;
        internal double BaseZ => ((Document.GetElement(levelId) as Level)?.Elevation ?? 0) + offset;

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.FromPoints(Pieces().SelectMany(p => p.Vertices()));

        internal override GeometryElement BuildGeometry(Options options) => new GeometryElement(Pieces().Cast<GeometryObject>());

        /// <summary>The footprint turned counter-clockwise in plan.</summary>
        private List<XYZ> Outline(out bool reversed)
        {
            double area = 0;
            for (int i = 0; i < footprint.Count; i++) area += footprint[i].X * footprint[(i + 1) % footprint.Count].Y - footprint[(i + 1) % footprint.Count].X * footprint[i].Y;
            reversed = area < 0;
            return reversed ? Enumerable.Reverse(footprint).ToList() : footprint.ToList();
        }

        /// <summary>A roof plane: its underside rises from the edge through a inward at tan(slope) per foot.</summary>
        private sealed class RoofPlane
        {
            public XYZ A, Inward;
            public double Slope;
            public double Rise(XYZ p) => (p.X - A.X) * Inward.X * Math.Tan(Slope) + (p.Y - A.Y) * Inward.Y * Math.Tan(Slope);
        }

        private List<RoofPlane> Planes()
        {
            List<RoofPlane> planes = new List<RoofPlane>();
            for (int i = 0; i < footprint.Count; i++)
            {
                if (i >= slopes.Count || slopes[i] <= 0) continue;
                XYZ a = footprint[i], b = footprint[(i + 1) % footprint.Count];
                XYZ d = new XYZ(b.X - a.X, b.Y - a.Y, 0).Normalize();
                Outline(out bool reversed);
                // Counter-clockwise, the inside lies to the left of an edge.
                XYZ left = new XYZ(-d.Y, d.X, 0);
                planes.Add(new RoofPlane { A = a, Inward = reversed ? left.Negate() : left, Slope = slopes[i] });
            }
            // A roof with no slope-defining edge is flat.
            if (planes.Count == 0) planes.Add(new RoofPlane { A = footprint[0], Inward = XYZ.BasisX, Slope = 0 });
            return planes;
        }

        internal List<Solid> Pieces()
        {
            List<Solid> pieces = new List<Solid>();
            List<XYZ> outline = Outline(out _);
            List<RoofPlane> planes = Planes();
            double z0 = BaseZ;
            for (int i = 0; i < planes.Count; i++)
            {
                RoofPlane pi = planes[i];
                List<XYZ> region = outline;
                // Keep the part of the footprint where this plane lies lowest: Rise_i(p) - Rise_j(p) <= 0.
                for (int j = 0; j < planes.Count && region.Count >= 3; j++)
                {
                    if (j == i) continue;
                    RoofPlane pj = planes[j];
                    region = ClipBelow(region, p => pi.Rise(p) - pj.Rise(p));
                }
                if (region.Count < 3) continue;
                double lift = Thickness / Math.Cos(pi.Slope);
                XYZ up = new XYZ(-pi.Inward.X * Math.Sin(pi.Slope), -pi.Inward.Y * Math.Sin(pi.Slope), Math.Cos(pi.Slope));
                List<XYZ> bottom = region.Select(p => new XYZ(p.X, p.Y, z0 + pi.Rise(p))).ToList();
                List<XYZ> top = bottom.Select(p => new XYZ(p.X, p.Y, p.Z + lift)).ToList();
                List<Solid.FaceSpec> specs = new List<Solid.FaceSpec>();
                string tok = "roof-plane" + i;
                specs.Add(Spec(top, up, tok + "-top"));
                specs.Add(Spec(Enumerable.Reverse(bottom).ToList(), up.Negate(), tok + "-bottom"));
                for (int k = 0; k < region.Count; k++)
                {
                    int n = (k + 1) % region.Count;
                    XYZ d = new XYZ(region[n].X - region[k].X, region[n].Y - region[k].Y, 0);
                    if (d.GetLength() < 1e-9) continue;
                    d = d.Normalize();
                    specs.Add(Spec(new List<XYZ> { bottom[k], bottom[n], top[n], top[k] }, new XYZ(d.Y, -d.X, 0), tok + "-side" + k));
                }
                pieces.Add(Solid.FromFaces(this, specs));
            }
            return pieces;
        }

        private Solid.FaceSpec Spec(List<XYZ> loop, XYZ normal, string token) =>
            new Solid.FaceSpec { Loops = new List<List<XYZ>> { loop }, Normal = normal, Token = token, Reference = Reference.ForPlane(this, token, loop[0], normal) };

        /// <summary>The part of a convex plan polygon where f (linear in plan) is at most zero.</summary>
        private static List<XYZ> ClipBelow(List<XYZ> poly, Func<XYZ, double> f)
        {
            List<XYZ> result = new List<XYZ>();
            for (int k = 0; k < poly.Count; k++)
            {
                XYZ a = poly[k], b = poly[(k + 1) % poly.Count];
                double fa = f(a), fb = f(b);
                if (fa <= 1e-9) result.Add(a);
                if ((fa < -1e-9 && fb > 1e-9) || (fa > 1e-9 && fb < -1e-9))
                    result.Add(a.Add(b.Subtract(a).Multiply(fa / (fa - fb))));
            }
            return result.Where((p, k) => !p.IsAlmostEqualTo(result[(k + 1) % result.Count], 1e-9)).ToList();
        }

        /// <summary>"roofs": [ { "type", "level", "offset", "footprint": [[x, y], ...], "slopes": [degrees or null per edge] } ].</summary>
        [ModelSection("roofs", 40)]
        private static void ReadRoofs(ModelFile.Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                Level level = ctx.Need<Level>((string)o["level"]);
                List<XYZ> footprint = ((JArray)o["footprint"]).Select(p => ModelFile.Point(p, level.Elevation)).ToList();
                List<double> slopes = ((JArray)o["slopes"] ?? new JArray()).Select(s => s.Type == JTokenType.Null ? 0 : (double)s * Math.PI / 180).ToList();
                FootPrintRoof r = ctx.Doc.Register(new FootPrintRoof(ctx.Doc, ctx.Need<RoofType>((string)o["type"]), level, footprint, slopes, ModelFile.Ft(o["offset"])));
                ModelFile.ApplyParams(r, o["params"]);
                ctx.Name(r, (string)o["name"]);
            }
        }
    }
}
