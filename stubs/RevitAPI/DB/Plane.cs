// Stand-in for Revit's Plane (Revit cannot be had here): origin, normal and in-plane axes.
namespace Autodesk.Revit.DB
{
    public class Plane
    {
        private Plane(XYZ origin, XYZ x, XYZ y, XYZ normal) { Origin = origin; XVec = x; YVec = y; Normal = normal; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ x = System.Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : n.CrossProduct(XYZ.BasisX).CrossProduct(n).Normalize();
            if (System.Math.Abs(n.Z) >= 0.9) x = XYZ.BasisX.Subtract(n.Multiply(n.X)).Normalize();
            return new Plane(origin, x, n.CrossProduct(x).Normalize(), n);
        }

        /// <summary>
        /// Axes that are not unit length or not at right angles are normalized here without a
        /// check, unlike Revit, which throws.
        /// </summary>
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) =>
            new Plane(origin, basisX.Normalize(), basisY.Normalize(), basisX.CrossProduct(basisY).Normalize());

        /// <summary>
        /// Coincident or collinear points are not rejected here, unlike Revit, which throws.
        /// </summary>
        public static Plane CreateByThreePoints(XYZ a, XYZ b, XYZ c)
        {
            XYZ x = b.Subtract(a).Normalize();
            XYZ n = x.CrossProduct(c.Subtract(a)).Normalize();
            return new Plane(a, x, n.CrossProduct(x), n);
        }

        public XYZ Origin { get; }
        public XYZ Normal { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ d = point.Subtract(Origin);
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = System.Math.Abs(d.DotProduct(Normal));
        }
    }
}
