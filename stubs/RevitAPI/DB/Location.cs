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

        /// <summary>The other walls joined at an end: those whose location line reaches the end point within half their widths.</summary>
        public ElementArray get_ElementsAtJoin(int end)
        {
            ElementArray joined = new ElementArray();
            if (!(owner is Wall self)) return joined;
            XYZ p = curve.GetEndPoint(end);
            foreach (Wall w in System.Linq.Enumerable.OfType<Wall>(owner.Document.AllElements))
            {
                if (w.Id == owner.Id || !(w.Location is LocationCurve lc)) continue;
                // Any wall whose line comes this close to the end is counted, whether or not Revit
                // would hold an actual join there; Revit can have joins disallowed at an end.
                if (lc.curve.Distance(p) <= System.Math.Max(self.Width, w.Width) / 2 + 1e-6) joined.Append(w);
            }
            return joined;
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
        /// <summary>
        /// This is always false here, whereas Revit's property reports whether the object can be
        /// changed.
        /// </summary>
        public bool IsReadOnly => false;
        public virtual void Dispose() { }
    }
}
