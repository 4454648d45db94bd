// Stand-in for Revit's Face and PlanarFace (Revit cannot be had here): a planar polygon face with holes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Face : GeometryObject
    {
        internal readonly List<List<Edge>> loops = new List<List<Edge>>();
        internal Reference reference;

        public Reference Reference => reference;
        public abstract double Area { get; }
        /// <summary>
        /// IsTwoSided and MaterialElementId are fixed values in this stub, while Revit reports each
        /// face's own sidedness and material.
        /// </summary>
        public bool IsTwoSided => false;
        public bool OrientationMatchesSurfaceOrientation => true;
        public ElementId MaterialElementId => ElementId.InvalidElementId;

        public EdgeArrayArray EdgeLoops => new EdgeArrayArray(loops.Select(l => new EdgeArray(l)));

        public IList<CurveLoop> GetEdgesAsCurveLoops() =>
            loops.Select(l => CurveLoop.Create(OrientedCurves(l))).ToList();

        internal abstract IList<Curve> OrientedCurves(List<Edge> loop);
        public abstract XYZ ComputeNormal(UV point);
        public abstract XYZ Evaluate(UV point);
        public abstract IntersectionResult Project(XYZ point);
        public abstract bool IsInside(UV point);
        /// <summary>
        /// The out result is always null in this stub, unlike Revit, which fills it in when the
        /// point lies on the face.
        /// </summary>
        public bool IsInside(UV point, out IntersectionResult result) { result = null; return IsInside(point); }
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results);
        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out IntersectionResultArray _);
        /// <summary>
        /// Gives an empty mesh with no triangles or vertices, where Revit triangulates the face.
        /// </summary>
        public Mesh Triangulate() => new Mesh();
    }

    public class PlanarFace : Face
    {
        internal readonly List<List<XYZ>> points;
        private readonly XYZ normal, xVec, yVec, origin;

        internal PlanarFace(Solid solid, List<List<XYZ>> loops, XYZ normal, Reference reference)
        {
            points = loops;
            this.normal = normal.Normalize();
            this.reference = reference;
            origin = loops[0][0];
            XYZ first = loops[0].Count > 1 ? loops[0][1].Subtract(loops[0][0]) : XYZ.BasisX;
            xVec = first.Subtract(this.normal.Multiply(first.DotProduct(this.normal))).Normalize();
            yVec = this.normal.CrossProduct(xVec);
        }

        public XYZ FaceNormal => normal;
        public XYZ Origin => origin;
        public XYZ XVector => xVec;
        public XYZ YVector => yVec;

        private UV ToUV(XYZ p) { XYZ d = p.Subtract(origin); return new UV(d.DotProduct(xVec), d.DotProduct(yVec)); }

        private static double SignedArea(IList<UV> poly)
        {
            double a = 0;
            for (int i = 0; i < poly.Count; i++) a += poly[i].CrossProduct(poly[(i + 1) % poly.Count]);
            return a / 2;
        }

        public override double Area
        {
            get
            {
                double outer = Math.Abs(SignedArea(points[0].Select(ToUV).ToList()));
                double holes = points.Skip(1).Sum(l => Math.Abs(SignedArea(l.Select(ToUV).ToList())));
                return outer - holes;
            }
        }

        internal override IList<Curve> OrientedCurves(List<Edge> loop)
        {
            int index = loops.IndexOf(loop);
            List<XYZ> pts = points[index];
            List<Curve> curves = new List<Curve>();
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[(i + 1) % pts.Count];
                if (!a.IsAlmostEqualTo(b, 1e-9)) curves.Add(Line.CreateBound(a, b));
            }
            return curves;
        }

        public override XYZ ComputeNormal(UV point) => normal;
        public override XYZ Evaluate(UV p) => origin.Add(xVec.Multiply(p.U)).Add(yVec.Multiply(p.V));

        private static bool InPolygon(IList<UV> poly, UV p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                UV a = poly[i], b = poly[j];
                if ((a.V > p.V) != (b.V > p.V) && p.U < (b.U - a.U) * (p.V - a.V) / (b.V - a.V) + a.U) inside = !inside;
            }
            return inside;
        }

        private static bool OnBoundary(IList<UV> poly, UV p)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                UV a = poly[i], b = poly[(i + 1) % poly.Count];
                UV ab = b - a;
                double len2 = ab.DotProduct(ab);
                double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / len2));
                if ((a + ab * t).DistanceTo(p) < 1e-7) return true;
            }
            return false;
        }

        public override bool IsInside(UV p)
        {
            List<UV> outer = points[0].Select(ToUV).ToList();
            if (!InPolygon(outer, p) && !OnBoundary(outer, p)) return false;
            foreach (List<XYZ> hole in points.Skip(1))
            {
                List<UV> h = hole.Select(ToUV).ToList();
                if (InPolygon(h, p) && !OnBoundary(h, p)) return false;
            }
            return true;
        }

        public override IntersectionResult Project(XYZ point)
        {
            UV uv = ToUV(point);
            if (!IsInside(uv)) return null;
            XYZ onPlane = Evaluate(uv);
            return new IntersectionResult { XYZPoint = onPlane, UVPoint = uv, Distance = onPlane.DistanceTo(point) };
        }

        public override BoundingBoxUV GetBoundingBox()
        {
            List<UV> uv = points[0].Select(ToUV).ToList();
            return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }

        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = new IntersectionResultArray();
            // An unbound line is clipped to 1e6 each way from its origin, and other curves are
            // tessellated, so hits are approximate; Revit intersects the exact, unbounded curve.
            IList<XYZ> pts = curve is Line l && !l.IsBound ? new List<XYZ> { l.Origin.Subtract(l.Direction.Multiply(1e6)), l.Origin.Add(l.Direction.Multiply(1e6)) } : curve.Tessellate();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double d0 = pts[i].Subtract(origin).DotProduct(normal), d1 = pts[i + 1].Subtract(origin).DotProduct(normal);
                if (Math.Abs(d0 - d1) < 1e-12) continue;
                if ((d0 > 1e-9 && d1 > 1e-9) || (d0 < -1e-9 && d1 < -1e-9)) continue;
                double t = d0 / (d0 - d1);
                XYZ p = pts[i].Add(pts[i + 1].Subtract(pts[i]).Multiply(t));
                UV uv = ToUV(p);
                if (IsInside(uv)) results.Append(new IntersectionResult { XYZPoint = p, UVPoint = uv, Parameter = curve.Project(p).Parameter });
            }
            return results.Size > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV() { Min = UV.Zero; Max = UV.Zero; }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public class Mesh : GeometryObject
    {
        public int NumTriangles => 0;
        public IList<XYZ> Vertices => new List<XYZ>();
    }
}
