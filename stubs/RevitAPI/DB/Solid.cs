// Stand-in for Revit's Solid (Revit cannot be had here): a closed body bounded by planar faces, with the edges
// they share; volume and area are computed from the faces.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Solid : GeometryObject
    {
        internal readonly List<Face> faces = new List<Face>();
        internal readonly List<Edge> edges = new List<Edge>();

        internal Solid() { }

        /// <summary>One planar face: its outer loop first, then holes; points counter-clockwise seen from outside.</summary>
        internal sealed class FaceSpec
        {
            public List<List<XYZ>> Loops = new List<List<XYZ>>();
            public XYZ Normal;
            public Reference Reference;
            public string Token;
        }

        internal static Solid FromFaces(Element owner, IEnumerable<FaceSpec> specs)
        {
            Solid s = new Solid();
            Dictionary<string, Edge> byKey = new Dictionary<string, Edge>();
            foreach (FaceSpec spec in specs)
            {
                PlanarFace f = new PlanarFace(s, spec.Loops, spec.Normal, spec.Reference);
                s.faces.Add(f);
                foreach (List<XYZ> loop in spec.Loops)
                {
                    List<Edge> loopEdges = new List<Edge>();
                    for (int i = 0; i < loop.Count; i++)
                    {
                        XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                        if (a.IsAlmostEqualTo(b, 1e-9)) continue;
                        string key = Key(a, b), rev = Key(b, a);
                        if (byKey.TryGetValue(rev, out Edge shared)) { shared.faceB = f; loopEdges.Add(shared); continue; }
                        Edge e = new Edge(owner, Line.CreateBound(a, b), (spec.Token ?? "f" + s.faces.Count) + "-e" + i) { faceA = f };
                        byKey[key] = e;
                        s.edges.Add(e);
                        loopEdges.Add(e);
                    }
                    f.loops.Add(loopEdges);
                }
            }
            return s;
        }

        private static string Key(XYZ a, XYZ b) => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00000},{1:0.00000},{2:0.00000}>{3:0.00000},{4:0.00000},{5:0.00000}", a.X, a.Y, a.Z, b.X, b.Y, b.Z);

        public FaceArray Faces => new FaceArray(faces);
        public EdgeArray Edges => new EdgeArray(edges);

        public double SurfaceArea => faces.Sum(f => f.Area);

        /// <summary>Volume by the divergence theorem over the planar faces.</summary>
        public double Volume => faces.OfType<PlanarFace>().Sum(f => f.Area * f.FaceNormal.DotProduct(f.Origin)) / 3.0;

        /// <summary>
        /// This stub returns the plain average of the face loop points, not Revit's centroid of the
        /// solid's volume. Each corner is counted once for every face that uses it. A box still
        /// comes out at its centre, since each of its corners is counted three times. An empty
        /// solid gives the origin.
        /// </summary>
        public XYZ ComputeCentroid()
        {
            List<XYZ> v = Vertices().ToList();
            if (v.Count == 0) return XYZ.Zero;
            return new XYZ(v.Average(p => p.X), v.Average(p => p.Y), v.Average(p => p.Z));
        }

        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.FromPoints(Vertices()) ?? new BoundingBoxXYZ();

        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options) => SolidCurveIntersection.Compute(this, curve, options);

        internal IEnumerable<XYZ> Vertices() => faces.OfType<PlanarFace>().SelectMany(f => f.points.SelectMany(l => l));

        internal Solid CreateTransformed(Transform t)
        {
            Element owner = edges.Count > 0 ? edges[0].owner : null;
            return FromFaces(owner, faces.OfType<PlanarFace>().Select(f => new FaceSpec
            {
                Loops = f.points.Select(l => l.Select(t.OfPoint).ToList()).ToList(),
                Normal = t.OfVector(f.FaceNormal).Normalize(),
                Reference = f.reference
            }).ToList());
        }
    }

    public class FaceArray : System.Collections.IEnumerable
    {
        private readonly List<Face> items;
        internal FaceArray(IEnumerable<Face> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Face get_Item(int index) => items[index];
        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class EdgeArray : System.Collections.IEnumerable
    {
        private readonly List<Edge> items;
        internal EdgeArray(IEnumerable<Edge> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Edge get_Item(int index) => items[index];
        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class EdgeArrayArray : System.Collections.IEnumerable
    {
        private readonly List<EdgeArray> items;
        internal EdgeArrayArray(IEnumerable<EdgeArray> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public EdgeArray get_Item(int index) => items[index];
        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
