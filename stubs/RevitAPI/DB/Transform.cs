// Stand-in for Revit's Transform (Revit cannot be had here): an affine transform with real math.
using System;

namespace Autodesk.Revit.DB
{
    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        private Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ v) => new Transform(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ a = axis.Normalize();
            Func<XYZ, XYZ> rot = v => v.Multiply(Math.Cos(angle))
                .Add(a.CrossProduct(v).Multiply(Math.Sin(angle)))
                .Add(a.Multiply(a.DotProduct(v) * (1 - Math.Cos(angle))));
            XYZ x = rot(XYZ.BasisX), y = rot(XYZ.BasisY), z = rot(XYZ.BasisZ);
            XYZ origin = point.Subtract(x.Multiply(point.X).Add(y.Multiply(point.Y)).Add(z.Multiply(point.Z)));
            return new Transform(origin, x, y, z);
        }

        public static Transform CreateReflection(Plane plane)
        {
            XYZ n = plane.Normal.Normalize();
            Func<XYZ, XYZ> refl = v => v.Subtract(n.Multiply(2 * v.DotProduct(n)));
            XYZ x = refl(XYZ.BasisX), y = refl(XYZ.BasisY), z = refl(XYZ.BasisZ);
            XYZ origin = n.Multiply(2 * plane.Origin.DotProduct(n));
            return new Transform(origin, x, y, z);
        }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        /// <summary>
        /// Any index other than 0 or 1 returns BasisZ here; Revit accepts only 0 to 2 and throws
        /// otherwise.
        /// </summary>
        public XYZ get_Basis(int i) => i == 0 ? BasisX : i == 1 ? BasisY : BasisZ;

        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        /// <summary>
        /// IsConformal only checks that the bases are at right angles to each other. Revit also
        /// requires them to be of equal length. So a transform scaled differently along X and Y
        /// counts as conformal here but not in Revit.
        /// </summary>
        public bool IsConformal => Math.Abs(BasisX.DotProduct(BasisY)) < 1e-9 && Math.Abs(BasisY.DotProduct(BasisZ)) < 1e-9 && Math.Abs(BasisX.DotProduct(BasisZ)) < 1e-9;
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public bool HasReflection => Determinant < 0;
        public double Scale => BasisX.GetLength();

        public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));
        public XYZ OfPoint(XYZ p) => Origin.Add(OfVector(p));

        public Transform Multiply(Transform right)
        {
            return new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
        }

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform Inverse
        {
            get
            {
                // Columns of the basis matrix; the inverse is computed from the cofactors.
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                double det = Determinant;
                if (Math.Abs(det) < 1e-15) throw new InvalidOperationException("Transform is not invertible.");
                XYZ r0 = b.CrossProduct(c).Divide(det), r1 = c.CrossProduct(a).Divide(det), r2 = a.CrossProduct(b).Divide(det);
                // Rows r0..r2 of the inverse matrix; turn them into columns.
                XYZ x = new XYZ(r0.X, r1.X, r2.X), y = new XYZ(r0.Y, r1.Y, r2.Y), z = new XYZ(r0.Z, r1.Z, r2.Z);
                Transform inv = new Transform(XYZ.Zero, x, y, z);
                inv.Origin = inv.OfVector(Origin).Negate();
                return inv;
            }
        }

        public Transform ScaleBasis(double scale) => new Transform(Origin, BasisX.Multiply(scale), BasisY.Multiply(scale), BasisZ.Multiply(scale));
        public bool AlmostEqual(Transform o) => o != null && Origin.IsAlmostEqualTo(o.Origin) && BasisX.IsAlmostEqualTo(o.BasisX) && BasisY.IsAlmostEqualTo(o.BasisY) && BasisZ.IsAlmostEqualTo(o.BasisZ);
    }
}
