// Stand-in for Revit's Location, LocationCurve and LocationPoint (Revit cannot be had here).
namespace Autodesk.Revit.DB
{
    public class Location : APIObject
    {
        internal Element owner;

        public bool Move(XYZ translation)
        {
            owner?.Modify();
            return MoveBy(translation);
        }

        internal virtual bool MoveBy(XYZ translation) => false;
    }

    public class LocationCurve : Location
    {
        internal Curve curve;

        public Curve Curve
        {
            get => curve;
            set { owner?.Modify(); curve = value; owner?.OnGeometryChanged(); }
        }

        internal override bool MoveBy(XYZ t)
        {
            owner?.Modify();
            curve = curve.CreateTransformed(Transform.CreateTranslation(t));
            owner?.OnGeometryChanged();
            return true;
        }
    }

    public class LocationPoint : Location
    {
        internal XYZ point = XYZ.Zero;
        internal double rotation;

        public XYZ Point
        {
            get => point;
            set { owner?.Modify(); point = value; owner?.OnGeometryChanged(); }
        }

        public double Rotation => rotation;

        internal override bool MoveBy(XYZ t)
        {
            owner?.Modify();
            point = point.Add(t);
            owner?.OnGeometryChanged();
            return true;
        }
    }

    public class APIObject : System.IDisposable
    {
        public bool IsReadOnly => false;
        public virtual void Dispose() { }
    }
}
