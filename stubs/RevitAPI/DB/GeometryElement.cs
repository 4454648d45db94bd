// Stand-in for Revit's GeometryElement (Revit cannot be had here): the geometry objects of an element.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.Where(o => o != null).ToList(); }

        public GeometryElement GetTransformed(Transform t) => new GeometryElement(objects.Select(o => Transformed(o, t)));

        internal static GeometryObject Transformed(GeometryObject o, Transform t)
        {
            switch (o)
            {
                case Solid s: return s.CreateTransformed(t);
                case Curve c: return c.CreateTransformed(t);
                case GeometryInstance gi: return new GeometryInstance(gi.symbolGeometry, t.Multiply(gi.Transform));
                // Other kinds of object come back unmoved in this stub, whereas Revit's
                // GetTransformed applies the transform to every geometry object.
                default: return o;
            }
        }

        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.FromPoints(objects.SelectMany(Points));

        private static IEnumerable<XYZ> Points(GeometryObject o)
        {
            switch (o)
            {
                case Solid s: return s.Vertices();
                case Curve c: return c.Tessellate();
                case GeometryInstance gi: return gi.GetInstanceGeometry().SelectMany(Points);
                default: return Enumerable.Empty<XYZ>();
            }
        }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }

    /// <summary>A family instance's geometry: its symbol's geometry placed by a transform.</summary>
    public class GeometryInstance : GeometryObject
    {
        internal readonly List<GeometryObject> symbolGeometry;

        internal GeometryInstance(List<GeometryObject> symbolGeometry, Transform transform)
        {
            this.symbolGeometry = symbolGeometry;
            Transform = transform;
        }

        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => new GeometryElement(symbolGeometry);
        public GeometryElement GetSymbolGeometry(Transform t) => new GeometryElement(symbolGeometry).GetTransformed(t);
        public GeometryElement GetInstanceGeometry() => new GeometryElement(symbolGeometry).GetTransformed(Transform);
        public GeometryElement GetInstanceGeometry(Transform t) => new GeometryElement(symbolGeometry).GetTransformed(t.Multiply(Transform));
    }
}
