// Stand-in for Revit's Curve (Revit cannot be had here): the base of lines and arcs, evaluated from their math.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public abstract class Curve : GeometryObject
    {
        public abstract bool IsBound { get; }
        public abstract double Length { get; }
        public double ApproximateLength => Length;
        /// <summary>
        /// This is always false here, even for arcs, while Revit reports true for periodic curves
        /// such as arcs.
        /// </summary>
        public bool IsCyclic => false;

        /// <summary>Point at a parameter; normalized parameters run 0..1 over the bound curve.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract XYZ ComputeTangent(double rawParameter);
        public abstract double GetEndParameter(int index);
        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve CreateReversed();
        internal abstract double ClosestRawParameter(XYZ point);

        public XYZ GetEndPoint(int index) => Evaluate(GetEndParameter(index), false);

        internal Reference[] endReferences;
        internal Element ownerElement;

        public Reference Reference => ownerElement is CurveElement ce ? ce.FindReference("curve") ?? new Reference(ce) : ownerElement != null ? new Reference(ownerElement) : null;
        public Reference GetEndPointReference(int index) => endReferences != null ? endReferences[index] : null;

        public double ComputeRawParameter(double normalizedParameter) => GetEndParameter(0) + normalizedParameter * (GetEndParameter(1) - GetEndParameter(0));
        public double ComputeNormalizedParameter(double rawParameter) => (rawParameter - GetEndParameter(0)) / (GetEndParameter(1) - GetEndParameter(0));
        public bool IsInside(double parameter) => parameter >= GetEndParameter(0) - 1e-9 && parameter <= GetEndParameter(1) + 1e-9;

        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double raw = normalized ? ComputeRawParameter(parameter) : parameter;
            Transform t = Transform.Identity;
            t.Origin = Evaluate(raw, false);
            // Only the origin and BasisX are filled, so BasisY and BasisZ keep the identity's
            // axes, whereas Revit puts the second derivative in BasisY.
            t.BasisX = ComputeTangent(raw);
            return t;
        }

        public IntersectionResult Project(XYZ point)
        {
            double raw = ClosestRawParameter(point);
            if (IsBound) raw = Math.Max(GetEndParameter(0), Math.Min(GetEndParameter(1), raw));
            XYZ p = Evaluate(raw, false);
            return new IntersectionResult { XYZPoint = p, Parameter = raw, Distance = p.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public virtual IList<XYZ> Tessellate()
        {
            List<XYZ> pts = new List<XYZ>();
            // A line gives its two end points and any other curve gives 25 points at even
            // parameter steps, whatever its size, where Revit's tessellation follows a tolerance.
            int n = this is Line ? 1 : 24;
            for (int i = 0; i <= n; i++) pts.Add(Evaluate((double)i / n, true));
            return pts;
        }

        public Curve Clone() => CreateTransformed(Transform.Identity);

        public SetComparisonResult Intersect(Curve other) => Intersect(other, out IntersectionResultArray _);

        /// <summary>Intersections computed on the tessellations of both curves (exact for lines).</summary>
        public SetComparisonResult Intersect(Curve other, out IntersectionResultArray results)
        {
            results = new IntersectionResultArray();
            if (this is Line la && other is Line lb)
            {
                XYZ d1 = la.Direction, d2 = lb.Direction;
                if (d1.CrossProduct(d2).GetLength() < 1e-9)
                {
                    // Parallel: overlap only when collinear, then where their spans meet.
                    if (la.Origin.Subtract(lb.Origin).CrossProduct(d2).GetLength() > 1e-6)
                        return SetComparisonResult.Disjoint;
                    if (!la.IsBound || !lb.IsBound) return SetComparisonResult.Overlap;
                    double s0 = la.ClosestRawParameter(lb.GetEndPoint(0)), s1 = la.ClosestRawParameter(lb.GetEndPoint(1));
                    double lo = Math.Max(Math.Min(s0, s1), 0), hi = Math.Min(Math.Max(s0, s1), la.Length);
                    if (hi < lo - 1e-9) return SetComparisonResult.Disjoint;
                    if (hi - lo < 1e-9)
                    {
                        results.Append(new IntersectionResult { XYZPoint = la.Evaluate(lo, false), Parameter = lo });
                        return SetComparisonResult.Overlap;
                    }
                    return Math.Abs(lo) < 1e-9 && Math.Abs(hi - la.Length) < 1e-9 && Math.Abs(la.Length - lb.Length) < 1e-9 ? SetComparisonResult.Equal : SetComparisonResult.Overlap;
                }
                XYZ w = lb.Origin.Subtract(la.Origin);
                XYZ n = d1.CrossProduct(d2);
                double t = w.CrossProduct(d2).DotProduct(n) / n.DotProduct(n);
                double u = w.CrossProduct(d1).DotProduct(n) / n.DotProduct(n);
                XYZ p1 = la.Origin.Add(d1.Multiply(t)), p2 = lb.Origin.Add(d2.Multiply(u));
                if (p1.DistanceTo(p2) > 1e-6) return SetComparisonResult.Disjoint;
                if (la.IsBound && (t < -1e-9 || t > la.Length + 1e-9)) return SetComparisonResult.Disjoint;
                if (lb.IsBound && (u < -1e-9 || u > lb.Length + 1e-9)) return SetComparisonResult.Disjoint;
                results.Append(new IntersectionResult { XYZPoint = p1, Parameter = t, UVPoint = new UV(t, u) });
                return SetComparisonResult.Overlap;
            }
            IList<XYZ> a = Tessellate(), b = other.Tessellate();
            for (int i = 0; i + 1 < a.Count; i++)
            {
                for (int j = 0; j + 1 < b.Count; j++)
                {
                    Line s1 = Line.CreateBound(a[i], a[i + 1]), s2 = Line.CreateBound(b[j], b[j + 1]);
                    if (s1.Intersect(s2, out IntersectionResultArray r) == SetComparisonResult.Overlap && r.Size > 0)
                        results.Append(new IntersectionResult { XYZPoint = r.get_Item(0).XYZPoint, Parameter = ClosestRawParameter(r.get_Item(0).XYZPoint) });
                }
            }
            return results.Size > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }
    }

    public enum SetComparisonResult
    {
        LeftEmpty = 1, RightEmpty = 2, BothEmpty = 3, Subset = 4, Superset = 8, Overlap = 16, Disjoint = 32, Equal = 64
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
        public double EdgeParameter { get; internal set; }
    }

    public class IntersectionResultArray : System.Collections.IEnumerable
    {
        private readonly List<IntersectionResult> items = new List<IntersectionResult>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IntersectionResult get_Item(int index) => items[index];
        public void Append(IntersectionResult r) => items.Add(r);
        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
