// Stand-in for Revit's Arc (Revit cannot be had here): a circular arc or full circle.
using System;

namespace Autodesk.Revit.DB
{
    public class Arc : Curve
    {
        private readonly double start, end;

        private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            Center = center; Radius = radius; start = startAngle; end = endAngle;
            XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize(); Normal = XDirection.CrossProduct(YDirection).Normalize();
        }

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            new Arc(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        /// <summary>The arc through three points, from end0 to end1 passing pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0, b = pointOnArc, c = end1;
            XYZ ab = b.Subtract(a), ac = c.Subtract(a);
            XYZ n = ab.CrossProduct(ac);
            if (n.GetLength() < 1e-12) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
            XYZ center = a.Add(n.CrossProduct(ab).Multiply(ac.DotProduct(ac)).Add(ac.CrossProduct(n).Multiply(ab.DotProduct(ab))).Divide(2 * n.DotProduct(n)));
            double r = center.DistanceTo(a);
            XYZ x = a.Subtract(center).Normalize();
            XYZ y = n.Normalize().CrossProduct(x);
            double endAngle = Math.Atan2(c.Subtract(center).DotProduct(y), c.Subtract(center).DotProduct(x));
            if (endAngle <= 0) endAngle += 2 * Math.PI;
            return new Arc(center, r, 0, endAngle, x, y);
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ Normal { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }

        public override bool IsBound => true;
        public override double Length => Radius * (end - start);

        private XYZ At(double angle) => Center.Add(XDirection.Multiply(Radius * Math.Cos(angle))).Add(YDirection.Multiply(Radius * Math.Sin(angle)));
        public override XYZ Evaluate(double parameter, bool normalized) => At(normalized ? start + parameter * (end - start) : parameter);
        public override XYZ ComputeTangent(double raw) => XDirection.Multiply(-Math.Sin(raw)).Add(YDirection.Multiply(Math.Cos(raw)));
        public override double GetEndParameter(int index) => index == 0 ? start : end;

        internal override double ClosestRawParameter(XYZ point)
        {
            XYZ d = point.Subtract(Center);
            double a = Math.Atan2(d.DotProduct(YDirection), d.DotProduct(XDirection));
            while (a < start) a += 2 * Math.PI;
            return a;
        }

        public override Curve CreateTransformed(Transform t) => new Arc(t.OfPoint(Center), Radius, start, end, t.OfVector(XDirection), t.OfVector(YDirection));
        public override Curve CreateReversed() => new Arc(Center, Radius, -end, -start, XDirection, YDirection.Negate());
    }
}
