// Stand-in for Revit's CurveLoop (Revit cannot be had here): an ordered chain of curves.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            CurveLoop loop = new CurveLoop();
            foreach (Curve c in curves) loop.Append(c);
            return loop;
        }

        public static CurveLoop CreateViaCopy(CurveLoop other) => Create(other.curves.ToList());

        public void Append(Curve curve)
        {
            if (curves.Count > 0 && !curves[curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not contiguous with the loop.");
            curves.Add(curve);
        }

        public int NumberOfCurves() => curves.Count;
        public bool IsOpen() => curves.Count == 0 || !curves[0].GetEndPoint(0).IsAlmostEqualTo(curves[curves.Count - 1].GetEndPoint(1), 1e-6);
        public double GetExactLength() => curves.Sum(c => c.Length);

        public bool IsCounterclockwise(XYZ normal)
        {
            double area = 0;
            XYZ n = normal.Normalize();
            foreach (Curve c in curves)
            {
                foreach (var pair in Pairs(c.Tessellate()))
                    area += pair.Item1.CrossProduct(pair.Item2).DotProduct(n);
            }
            return area > 0;
        }

        /// <summary>
        /// This is always true here, even for a loop that is not flat, while Revit gives false when
        /// the curves lie in no one plane.
        /// </summary>
        public bool HasPlane() => true;
        /// <summary>
        /// This is always a horizontal plane through the first curve's start, whatever the loop's
        /// tilt, where Revit gives the plane the curves lie in.
        /// </summary>
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(XYZ.BasisZ, curves.Count > 0 ? curves[0].GetEndPoint(0) : XYZ.Zero);

        public void Transform(Transform t)
        {
            for (int i = 0; i < curves.Count; i++) curves[i] = curves[i].CreateTransformed(t);
        }

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform t)
        {
            CurveLoop copy = CreateViaCopy(loop);
            copy.Transform(t);
            return copy;
        }

        public void Flip()
        {
            List<Curve> rev = curves.Select(c => c.CreateReversed()).Reverse().ToList();
            curves.Clear();
            curves.AddRange(rev);
        }

        public CurveLoopIterator GetCurveLoopIterator() => new CurveLoopIterator(curves);

        private static IEnumerable<System.Tuple<XYZ, XYZ>> Pairs(IList<XYZ> pts)
        {
            for (int i = 0; i + 1 < pts.Count; i++) yield return System.Tuple.Create(pts[i], pts[i + 1]);
        }

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => curves.GetEnumerator();
    }

    public class CurveLoopIterator : IEnumerator<Curve>
    {
        private readonly IEnumerator<Curve> inner;
        internal CurveLoopIterator(List<Curve> curves) { inner = curves.GetEnumerator(); }
        public Curve Current => inner.Current;
        object IEnumerator.Current => inner.Current;
        public bool MoveNext() => inner.MoveNext();
        public void Reset() => inner.Reset();
        public void Dispose() => inner.Dispose();
    }
}
