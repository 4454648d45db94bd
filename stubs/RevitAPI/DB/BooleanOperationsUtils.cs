// Stand-in for Revit's BooleanOperationsUtils (Revit cannot be had here): the intersection of two convex solids,
// by cutting one with every face plane of the other. Other solids (a wall cut by openings) fail as Revit's
// operation fails, with an InvalidOperationException.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType { Union = 0, Difference = 1, Intersect = 2 }

    public static class BooleanOperationsUtils
    {
        private const double Eps = 1e-9;

        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (solid0 == null || solid1 == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("solid");
            if (booleanType != BooleanOperationsType.Intersect || !IsConvex(solid0) || !IsConvex(solid1))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to perform the Boolean operation for the two solids.");
            List<Solid.FaceSpec> body = solid0.faces.OfType<PlanarFace>().Select(f => new Solid.FaceSpec { Loops = new List<List<XYZ>> { f.points[0] }, Normal = f.FaceNormal }).ToList();
            foreach (PlanarFace cut in solid1.faces.OfType<PlanarFace>())
            {
                body = Clip(body, cut.FaceNormal, cut.Origin);
                if (body.Count == 0) break;
            }
            return Solid.FromFaces(null, body);
        }

        private static bool IsConvex(Solid s) =>
            s.faces.OfType<PlanarFace>().All(f => f.points.Count == 1 && s.Vertices().All(v => f.FaceNormal.DotProduct(v.Subtract(f.Origin)) <= 1e-7));

        /// <summary>Keeps the part of a convex body behind the plane (normal n through o), closing the cut with a cap face.</summary>
        private static List<Solid.FaceSpec> Clip(List<Solid.FaceSpec> body, XYZ n, XYZ o)
        {
            List<Solid.FaceSpec> result = new List<Solid.FaceSpec>();
            List<XYZ> onPlane = new List<XYZ>();
            foreach (Solid.FaceSpec f in body)
            {
                List<XYZ> loop = f.Loops[0], kept = new List<XYZ>();
                for (int i = 0; i < loop.Count; i++)
                {
                    XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                    double da = n.DotProduct(a.Subtract(o)), db = n.DotProduct(b.Subtract(o));
                    if (da <= Eps) kept.Add(a);
                    if (Math.Abs(da) <= Eps) onPlane.Add(a);
                    if ((da < -Eps && db > Eps) || (da > Eps && db < -Eps))
                    {
                        XYZ x = a.Add(b.Subtract(a).Multiply(da / (da - db)));
                        kept.Add(x);
                        onPlane.Add(x);
                    }
                }
                if (kept.Count >= 3) result.Add(new Solid.FaceSpec { Loops = new List<List<XYZ>> { kept }, Normal = f.Normal });
            }
            List<XYZ> cap = new List<XYZ>();
            foreach (XYZ p in onPlane) if (!cap.Any(q => q.IsAlmostEqualTo(p, 1e-7))) cap.Add(p);
            // A face already lying in the plane closes the body there.
            bool closed = result.Any(f => f.Normal.DotProduct(n) > 1 - 1e-9 && f.Loops[0].All(p => Math.Abs(n.DotProduct(p.Subtract(o))) <= Eps));
            if (cap.Count >= 3 && result.Count > 0 && !closed)
            {
                XYZ c = new XYZ(cap.Average(p => p.X), cap.Average(p => p.Y), cap.Average(p => p.Z));
                XYZ u = cap[0].Subtract(c).Normalize(), v = n.CrossProduct(u);
                // Counter-clockwise seen from outside, along the plane normal.
                cap = cap.OrderBy(p => Math.Atan2(p.Subtract(c).DotProduct(v), p.Subtract(c).DotProduct(u))).ToList();
                result.Add(new Solid.FaceSpec { Loops = new List<List<XYZ>> { cap }, Normal = n });
            }
            return result.Count >= 4 ? result : new List<Solid.FaceSpec>();
        }
    }
}
