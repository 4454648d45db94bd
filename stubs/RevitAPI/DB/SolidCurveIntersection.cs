// Stand-in for Revit's SolidCurveIntersection, its options and mode (Revit cannot be had here): the pieces of a
// line inside (or outside) a solid bounded by planar faces, found where the line crosses the faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SolidCurveIntersectionMode { CurveSegmentsInside = 0, CurveSegmentsOutside = 1 }

    public class SolidCurveIntersectionOptions
    {
        public SolidCurveIntersectionMode ResultType { get; set; } = SolidCurveIntersectionMode.CurveSegmentsInside;
    }

    public class SolidCurveIntersection : IEnumerable<Curve>
    {
        private readonly List<Curve> segments;

        private SolidCurveIntersection(List<Curve> segments) { this.segments = segments; }

        public int SegmentCount => segments.Count;
        public Curve GetCurveSegment(int index) => segments[index];
        public IEnumerator<Curve> GetEnumerator() => segments.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => segments.GetEnumerator();

        /// <summary>Walks the line through the face crossings: a face whose normal opposes the line is entered,
        /// one along it is left; crossings at one point (an edge or corner) count once.</summary>
        internal static SolidCurveIntersection Compute(Solid solid, Curve curve, SolidCurveIntersectionOptions options)
        {
            if (!(curve is Line line)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stand-in intersects solids with lines only.");
            XYZ o = line.Origin, d = line.Direction;
            const double far = 1e7;
            double t0 = line.IsBound ? 0 : -far, t1 = line.IsBound ? line.Length : far;
            var hits = new List<Tuple<double, int>>();
            foreach (PlanarFace f in solid.faces.OfType<PlanarFace>())
            {
                double denom = d.DotProduct(f.FaceNormal);
                if (Math.Abs(denom) < 1e-12) continue;
                double t = f.Origin.Subtract(o).DotProduct(f.FaceNormal) / denom;
                if (f.Project(o.Add(d.Multiply(t))) != null) hits.Add(Tuple.Create(t, denom < 0 ? 1 : -1));
            }
            hits.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            var inside = new List<Tuple<double, double>>();
            bool isIn = false;
            double start = 0;
            for (int i = 0; i < hits.Count;)
            {
                double t = hits[i].Item1;
                bool enter = false, leave = false;
                for (; i < hits.Count && hits[i].Item1 - t < 1e-9; i++) { if (hits[i].Item2 > 0) enter = true; else leave = true; }
                if (enter && !leave && !isIn) { isIn = true; start = t; }
                else if (leave && !enter && isIn) { isIn = false; inside.Add(Tuple.Create(start, t)); }
            }
            var pieces = new List<Tuple<double, double>>();
            if (options == null || options.ResultType == SolidCurveIntersectionMode.CurveSegmentsInside)
                pieces = inside.Select(s => Tuple.Create(Math.Max(s.Item1, t0), Math.Min(s.Item2, t1))).ToList();
            else
            {
                double from = t0;
                foreach (var s in inside) { pieces.Add(Tuple.Create(from, Math.Min(s.Item1, t1))); from = Math.Max(from, s.Item2); }
                pieces.Add(Tuple.Create(from, t1));
            }
            const double shortest = 1.0 / 304.8 * 0.8;
            return new SolidCurveIntersection(pieces.Where(p => p.Item2 - p.Item1 >= shortest)
                .Select(p => (Curve)Line.CreateBound(o.Add(d.Multiply(p.Item1)), o.Add(d.Multiply(p.Item2)))).ToList());
        }
    }
}
