// Stand-in for Revit's Line (Revit cannot be had here): a bound or unbound straight line.
using System;

namespace Autodesk.Revit.DB
{
    public class Line : Curve
    {
        private readonly XYZ origin, direction;
        private readonly double length;
        private readonly bool bound;

        private Line(XYZ origin, XYZ direction, double length, bool bound)
        {
            this.origin = origin; this.direction = direction; this.length = length; this.bound = bound;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double len = endpoint1.DistanceTo(endpoint2);
            if (len < 1.0 / 304.8 * 0.8)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, endpoint2.Subtract(endpoint1).Divide(len), len, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, direction.Normalize(), 0, false);

        public XYZ Origin => origin;
        public XYZ Direction => direction;
        public override bool IsBound => bound;
        public override double Length => bound ? length : 0;

        public override XYZ Evaluate(double parameter, bool normalized) => origin.Add(direction.Multiply(normalized ? parameter * length : parameter));
        public override XYZ ComputeTangent(double rawParameter) => direction;
        public override double GetEndParameter(int index)
        {
            if (!bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            return index == 0 ? 0 : length;
        }
        internal override double ClosestRawParameter(XYZ point) => point.Subtract(origin).DotProduct(direction);

        public override Curve CreateTransformed(Transform t)
        {
            if (!bound) return CreateUnbound(t.OfPoint(origin), t.OfVector(direction));
            return CreateBound(t.OfPoint(origin), t.OfPoint(Evaluate(length, false)));
        }

        public override Curve CreateReversed() => bound ? CreateBound(GetEndPoint(1), GetEndPoint(0)) : CreateUnbound(origin, direction.Negate());

        /// <summary>
        /// This always throws here. Revit's MakeUnbound turns the line itself into an unbound one,
        /// so callers must build a new line with CreateUnbound instead.
        /// </summary>
        public void MakeUnbound() { throw new Autodesk.Revit.Exceptions.InvalidOperationException("Stand-in lines are immutable; use Line.CreateUnbound."); }
    }
}
