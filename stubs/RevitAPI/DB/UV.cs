// Stand-in for Revit's UV (Revit cannot be had here): a 2D point or vector on a surface.
using System;

namespace Autodesk.Revit.DB
{
    public class UV
    {
        public static UV Zero => new UV(0, 0);
        public static UV BasisU => new UV(1, 0);
        public static UV BasisV => new UV(0, 1);

        public UV() { }
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }

        public UV Add(UV o) => new UV(U + o.U, V + o.V);
        public UV Subtract(UV o) => new UV(U - o.U, V - o.V);
        public UV Multiply(double f) => new UV(U * f, V * f);
        public UV Divide(double f) => new UV(U / f, V / f);
        public UV Negate() => new UV(-U, -V);
        public double DotProduct(UV o) => U * o.U + V * o.V;
        public double CrossProduct(UV o) => U * o.V - V * o.U;
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV o) => Subtract(o).GetLength();
        public UV Normalize() { double l = GetLength(); return l < 1e-12 ? new UV(0, 0) : Divide(l); }
        public bool IsAlmostEqualTo(UV o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(UV o, double tolerance) => o != null && DistanceTo(o) <= tolerance;
        public bool IsZeroLength() => GetLength() < 1e-9;

        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public static UV operator -(UV a) => a.Negate();
        public static UV operator *(UV a, double f) => a.Multiply(f);
        public static UV operator *(double f, UV a) => a.Multiply(f);
        public static UV operator /(UV a, double f) => a.Divide(f);

        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", U, V);
    }
}
