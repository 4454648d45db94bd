// Stand-in for Revit's SolidCurveIntersection and its options (Revit cannot be had here): the pieces of a line
// inside (or outside) a closed solid of planar faces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SolidCurveIntersectionMode { CurveSegmentsInside = 0, CurveSegmentsOutside = 1 }

    public class SolidCurveIntersectionOptions
    {
        public SolidCurveIntersectionMode ResultType { get; set; } = SolidCurveIntersectionMode.CurveSegmentsInside;
    }

    public class SolidCurveIntersection
    {
        private readonly List<Curve> segments = new List<Curve>();

        public int SegmentCount => segments.Count;
        public Curve GetCurveSegment(int index) => segments[index];

        internal static SolidCurveIntersection Compute(Solid solid, Curve curve, SolidCurveIntersectionOptions options)
        {
            if (!(curve is Line line)) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be a line.");
            // An unbound line is taken far beyond any model on both sides.
            if (!line.IsBound) line = Line.CreateBound(line.Origin.Subtract(line.Direction.Multiply(1e6)), line.Origin.Add(line.Direction.Multiply(1e6)));
            bool inside = (options ?? new SolidCurveIntersectionOptions()).ResultType == SolidCurveIntersectionMode.CurveSegmentsInside;
            XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1), d = p1.Subtract(p0);
            // Where the line crosses a face, as a fraction of its length; the pieces between are inside or outside.
            List<double> cuts = new List<double> { 0, 1 };
            foreach (PlanarFace f in solid.faces.OfType<PlanarFace>())
            {
                double a = f.FaceNormal.DotProduct(p0.Subtract(f.Origin)), b = f.FaceNormal.DotProduct(p1.Subtract(f.Origin));
                if (Math.Abs(a - b) < 1e-12 || (a > 0 && b > 0) || (a < 0 && b < 0)) continue;
                double t = a / (a - b);
                if (f.Project(p0.Add(d.Multiply(t))) != null) cuts.Add(t);
            }
            cuts = cuts.Distinct().OrderBy(t => t).ToList();
            SolidCurveIntersection result = new SolidCurveIntersection();
            double? start = null;
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                if (cuts[i + 1] - cuts[i] < 1e-9) continue;
                bool keep = Contains(solid, p0.Add(d.Multiply((cuts[i] + cuts[i + 1]) / 2))) == inside;
                if (keep && start == null) start = cuts[i];
                if (!keep && start != null) { result.Add(p0, d, start.Value, cuts[i]); start = null; }
            }
            if (start != null) result.Add(p0, d, start.Value, 1);
            return result;
        }

        private void Add(XYZ p0, XYZ d, double t0, double t1)
        {
            if ((t1 - t0) * d.GetLength() > 1e-9) segments.Add(Line.CreateBound(p0.Add(d.Multiply(t0)), p0.Add(d.Multiply(t1))));
        }

        /// <summary>Inside when a ray from the point crosses the solid's faces an odd number of times.</summary>
        private static bool Contains(Solid solid, XYZ p)
        {
            XYZ ray = new XYZ(0.5773, 0.5779, 0.5766).Normalize();
            int crossings = 0;
            foreach (PlanarFace f in solid.faces.OfType<PlanarFace>())
            {
                double den = f.FaceNormal.DotProduct(ray);
                if (Math.Abs(den) < 1e-12) continue;
                double t = f.FaceNormal.DotProduct(f.Origin.Subtract(p)) / den;
                if (t > 1e-9 && f.Project(p.Add(ray.Multiply(t))) != null) crossings++;
            }
            return crossings % 2 == 1;
        }
    }
}
