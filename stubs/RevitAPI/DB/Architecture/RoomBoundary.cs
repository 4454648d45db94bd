// Part of the Revit stand-in (Revit cannot be had here): a room's boundary computed from the walls around it. The
// faces of every straight wall standing at the room's level (both sides, carried on across the walls joined at its
// ends, and both ends) are cut where they cross; the room's outer loop is the smallest closed loop of those pieces
// around the room's point, its inner loops the separate groups of walls standing inside it. Each piece keeps the
// wall whose face it lies on; pieces of one wall in line are joined.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Architecture
{
    internal static class RoomBoundary
    {
        private const double Tol = 1e-6;

        private sealed class Piece
        {
            public double X0, Y0, X1, Y1;
            public ElementId Owner;
            public double Core0, Core1; // the part (0..1) of the piece that is the wall's face itself, not carried on
        }

        private sealed class Span
        {
            public ElementId Owner;
            public bool Core;
        }

        /// <summary>The boundary loops, outer first (counter-clockwise), then inner ones (clockwise).</summary>
        internal static IList<IList<BoundarySegment>> Segments(SpatialElement room)
        {
            List<IList<BoundarySegment>> result = new List<IList<BoundarySegment>>();
            XYZ at = (room.Location as LocationPoint)?.Point;
            if (at == null) return result;
            double z = room.Level?.Elevation ?? at.Z;
            List<Wall> walls = room.Document.AllElements.OfType<Wall>()
                .Where(w => w.Curve is Line && w.BaseZ <= z + Tol && w.TopZ > z + Tol).ToList();

            List<Piece> faces = new List<Piece>();
            foreach (Wall w in walls) faces.AddRange(Faces(w, walls));

            // Cut every face where another crosses or touches it, and keep one edge per pair of points.
            List<double[]> pts = new List<double[]>();
            Dictionary<long, Span> edges = new Dictionary<long, Span>();
            foreach (Piece f in faces)
            {
                List<double> cuts = new List<double> { 0, 1 };
                foreach (Piece g in faces) if (g != f) cuts.AddRange(Crossings(f, g));
                cuts = cuts.Where(t => t >= 0 && t <= 1).OrderBy(t => t).ToList();
                double len = Math.Sqrt(Sq(f.X1 - f.X0) + Sq(f.Y1 - f.Y0));
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    if ((cuts[i + 1] - cuts[i]) * len < 1e-5) continue;
                    int a = Vertex(pts, f.X0 + (f.X1 - f.X0) * cuts[i], f.Y0 + (f.Y1 - f.Y0) * cuts[i]);
                    int b = Vertex(pts, f.X0 + (f.X1 - f.X0) * cuts[i + 1], f.Y0 + (f.Y1 - f.Y0) * cuts[i + 1]);
                    if (a == b) continue;
                    double mid = (cuts[i] + cuts[i + 1]) / 2;
                    Span e = new Span { Owner = f.Owner, Core = mid >= f.Core0 && mid <= f.Core1 };
                    long key = Key(a, b);
                    if (!edges.TryGetValue(key, out Span old) || (!old.Core && e.Core)) edges[key] = e;
                }
            }

            // Drop pieces that end nowhere, until every point joins two or more.
            Dictionary<int, List<int>> adj = Adjacency(edges.Keys);
            bool pruned = true;
            while (pruned)
            {
                pruned = false;
                foreach (int end in adj.Keys.Where(k => adj[k].Count <= 1).ToList())
                {
                    if (adj[end].Count == 1)
                    {
                        edges.Remove(Key(end, adj[end][0]));
                        adj[adj[end][0]].Remove(end);
                    }
                    adj.Remove(end);
                    pruned = true;
                }
            }

            // Walk every loop with its inside on the left: at each point turn onto the next edge clockwise.
            foreach (var kv in adj)
                kv.Value.Sort((p, q) => Angle(pts, kv.Key, p).CompareTo(Angle(pts, kv.Key, q)));
            HashSet<long> walked = new HashSet<long>();
            List<List<int>> loops = new List<List<int>>();
            foreach (var kv in adj)
            {
                foreach (int first in kv.Value)
                {
                    int u = kv.Key, v = first;
                    if (walked.Contains((long)u * 1000000 + v)) continue;
                    List<int> loop = new List<int>();
                    while (walked.Add((long)u * 1000000 + v))
                    {
                        loop.Add(u);
                        List<int> around = adj[v];
                        int k = around.IndexOf(u);
                        int next = around[(k - 1 + around.Count) % around.Count];
                        u = v;
                        v = next;
                    }
                    loops.Add(loop);
                }
            }

            List<int> outer = loops.Where(l => Area(pts, l) > Tol && Inside(pts, l, at.X, at.Y)).OrderBy(l => Area(pts, l)).FirstOrDefault();
            if (outer == null) return result;
            result.Add(ToSegments(outer, pts, edges, z));

            // Inner loops: the outlines of wall groups not joined to the outer loop that stand inside it.
            Dictionary<int, int> group = Groups(adj);
            foreach (List<int> l in loops)
                if (Area(pts, l) < -Tol && group[l[0]] != group[outer[0]] && Inside(pts, outer, pts[l[0]][0], pts[l[0]][1]))
                    result.Add(ToSegments(l, pts, edges, z));
            return result;
        }

        /// <summary>The corners of each boundary loop, in order.</summary>
        internal static List<List<XYZ>> Corners(SpatialElement room) =>
            Segments(room).Select(l => l.Select(s => s.GetCurve().GetEndPoint(0)).ToList()).ToList();

        /// <summary>A wall's two sides and two ends in plan; a side goes on across the walls joined at that end.</summary>
        private static IEnumerable<Piece> Faces(Wall w, List<Wall> walls)
        {
            Line line = (Line)w.Curve;
            XYZ s = line.GetEndPoint(0), e = line.GetEndPoint(1), d = line.Direction;
            double h = w.Width / 2, len = line.Length;
            double ext0 = Carry(w, s, walls), ext1 = Carry(w, e, walls);
            double total = ext0 + len + ext1;
            foreach (int side in new[] { 1, -1 })
            {
                double nx = -d.Y * h * side, ny = d.X * h * side;
                yield return new Piece
                {
                    X0 = s.X - d.X * ext0 + nx, Y0 = s.Y - d.Y * ext0 + ny, X1 = e.X + d.X * ext1 + nx, Y1 = e.Y + d.Y * ext1 + ny,
                    Owner = w.Id, Core0 = ext0 / total, Core1 = (ext0 + len) / total
                };
            }
            foreach (XYZ p in new[] { s, e })
                if (h > Tol)
                    yield return new Piece { X0 = p.X + d.Y * h, Y0 = p.Y - d.X * h, X1 = p.X - d.Y * h, Y1 = p.Y + d.X * h, Owner = w.Id, Core0 = 0, Core1 = 1 };
        }

        /// <summary>How far a wall's sides go on past its end point to meet the faces of the walls joined there.</summary>
        private static double Carry(Wall w, XYZ end, List<Wall> walls)
        {
            XYZ d = ((Line)w.Curve).Direction;
            double carry = 0;
            foreach (Wall o in walls)
            {
                if (o == w || o.Curve.Distance(end) > o.Width / 2 + Tol) continue;
                double sin = Math.Abs(d.X * ((Line)o.Curve).Direction.Y - d.Y * ((Line)o.Curve).Direction.X);
                if (sin < 1e-3) continue;
                carry = Math.Max(carry, (w.Width / 2 + o.Width / 2) / Math.Max(sin, 0.25));
            }
            return carry;
        }

        /// <summary>Where along f (0..1) g crosses, touches or overlaps it.</summary>
        private static IEnumerable<double> Crossings(Piece f, Piece g)
        {
            double rx = f.X1 - f.X0, ry = f.Y1 - f.Y0, sx = g.X1 - g.X0, sy = g.Y1 - g.Y0;
            double rr = rx * rx + ry * ry, ss = sx * sx + sy * sy, qx = g.X0 - f.X0, qy = g.Y0 - f.Y0;
            double den = rx * sy - ry * sx;
            double eps = Tol / Math.Sqrt(rr);
            if (Math.Abs(den) < 1e-9 * Math.Sqrt(rr * ss))
            {
                if (Math.Abs(qx * ry - qy * rx) / Math.Sqrt(rr) > Tol) yield break;
                yield return (qx * rx + qy * ry) / rr;
                yield return ((g.X1 - f.X0) * rx + (g.Y1 - f.Y0) * ry) / rr;
                yield break;
            }
            double t = (qx * sy - qy * sx) / den, u = (qx * ry - qy * rx) / den;
            if (t >= -eps && t <= 1 + eps && u >= -Tol / Math.Sqrt(ss) && u <= 1 + Tol / Math.Sqrt(ss))
                yield return Math.Max(0, Math.Min(1, t));
        }

        private static int Vertex(List<double[]> pts, double x, double y)
        {
            for (int i = 0; i < pts.Count; i++)
                if (Math.Abs(pts[i][0] - x) < 1e-5 && Math.Abs(pts[i][1] - y) < 1e-5) return i;
            pts.Add(new[] { x, y });
            return pts.Count - 1;
        }

        private static Dictionary<int, List<int>> Adjacency(IEnumerable<long> keys)
        {
            Dictionary<int, List<int>> adj = new Dictionary<int, List<int>>();
            foreach (long k in keys)
            {
                int a = (int)(k / 1000000), b = (int)(k % 1000000);
                if (!adj.ContainsKey(a)) adj[a] = new List<int>();
                if (!adj.ContainsKey(b)) adj[b] = new List<int>();
                adj[a].Add(b);
                adj[b].Add(a);
            }
            return adj;
        }

        private static Dictionary<int, int> Groups(Dictionary<int, List<int>> adj)
        {
            Dictionary<int, int> group = new Dictionary<int, int>();
            foreach (int start in adj.Keys)
            {
                if (group.ContainsKey(start)) continue;
                Stack<int> todo = new Stack<int>();
                todo.Push(start);
                group[start] = start;
                while (todo.Count > 0)
                    foreach (int n in adj[todo.Pop()])
                        if (!group.ContainsKey(n)) { group[n] = start; todo.Push(n); }
            }
            return group;
        }

        private static double Angle(List<double[]> pts, int from, int to) => Math.Atan2(pts[to][1] - pts[from][1], pts[to][0] - pts[from][0]);

        private static double Area(List<double[]> pts, List<int> loop)
        {
            double s = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                double[] p = pts[loop[i]], q = pts[loop[(i + 1) % loop.Count]];
                s += p[0] * q[1] - q[0] * p[1];
            }
            return s / 2;
        }

        private static bool Inside(List<double[]> pts, List<int> loop, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                double[] p = pts[loop[i]], q = pts[loop[j]];
                if ((p[1] > y) != (q[1] > y) && x < (q[0] - p[0]) * (y - p[1]) / (q[1] - p[1]) + p[0]) inside = !inside;
            }
            return inside;
        }

        /// <summary>The loop as boundary segments at height z, pieces of one wall in line joined.</summary>
        private static IList<BoundarySegment> ToSegments(List<int> loop, List<double[]> pts, Dictionary<long, Span> edges, double z)
        {
            int n = loop.Count;
            Func<int, ElementId> owner = i => edges[Key(loop[i], loop[(i + 1) % n])].Owner;
            Func<int, bool> joins = i =>
            {
                double[] a = pts[loop[(i - 1 + n) % n]], b = pts[loop[i]], c = pts[loop[(i + 1) % n]];
                double cross = (b[0] - a[0]) * (c[1] - b[1]) - (b[1] - a[1]) * (c[0] - b[0]);
                return owner((i - 1 + n) % n) == owner(i) && Math.Abs(cross) < 1e-9 * Math.Sqrt((Sq(b[0] - a[0]) + Sq(b[1] - a[1])) * (Sq(c[0] - b[0]) + Sq(c[1] - b[1])));
            };
            List<int> corners = Enumerable.Range(0, n).Where(i => !joins(i)).ToList();
            if (corners.Count == 0) corners.Add(0);
            List<BoundarySegment> segs = new List<BoundarySegment>();
            for (int k = 0; k < corners.Count; k++)
            {
                double[] p = pts[loop[corners[k]]], q = pts[loop[corners[(k + 1) % corners.Count]]];
                if (Math.Sqrt(Sq(q[0] - p[0]) + Sq(q[1] - p[1])) < 1.0 / 304.8) continue;
                segs.Add(new BoundarySegment(owner(corners[k]), Line.CreateBound(new XYZ(p[0], p[1], z), new XYZ(q[0], q[1], z))));
            }
            return segs;
        }

        private static long Key(int a, int b) => (long)Math.Min(a, b) * 1000000 + Math.Max(a, b);

        private static double Sq(double v) => v * v;
    }
}
