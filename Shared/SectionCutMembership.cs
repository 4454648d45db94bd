using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    ///     Geometry-only classifier that decides whether a section plane
    ///     physically cuts a wall.
    ///
    ///     The wall centerline must cross the section plane, or lie within the
    ///     wall's projected half thickness plus PlaneToleranceMm of it.
    /// </summary>
    public static class SectionCutMembership
    {
        /// <summary>
        ///     Tolerance for "the wall touches the section plane." 2.5 mm
        ///     tolerates projection rounding while still rejecting walls
        ///     on the far side of the plane.
        /// </summary>
        public const double PlaneToleranceMm = 2.5;

        /// <summary>
        ///     Returns true if the wall's centerline crosses (or touches within
        ///     <see cref="PlaneToleranceMm"/>) the section plane along the
        ///     section's ViewDirection. The out-parameters of the overload
        ///     carry diagnostics; they start at max / zero and are filled in
        ///     as far as the geometry could be evaluated.
        /// </summary>
        public static bool IsWallPhysicallyCut(
            View section,
            Wall wall)
        {
            // The diagnostics are discarded; this overload only answers whether the wall is cut.
            double ignored1;
            double ignored2;
            return IsWallPhysicallyCut(section, wall, out ignored1, out ignored2);
        }

        public static bool IsWallPhysicallyCut(
            View section,
            Wall wall,
            out double wallPlaneMinDistanceFeet,
            out double projectedHalfThicknessFeet)
        {
            // Sentinel values: a caller seeing MaxValue knows no sample distance was ever
            // computed, which the audit turns into an empty field.
            wallPlaneMinDistanceFeet = double.MaxValue;
            projectedHalfThicknessFeet = 0.0;

            if (section == null || wall == null)
                return false;

            XYZ sectionOrigin = section.Origin;
            XYZ sectionDir = section.ViewDirection;
            if (sectionDir == null || sectionDir.GetLength() < 1e-12)
                return false;
            // Normalizing makes each dot product below a true distance in feet along the view
            // direction.
            sectionDir = sectionDir.Normalize();

            // Wall half-thickness along the section normal — widens the
            // acceptance band for walls that do not cross the plane.
            double halfWidth = 0.0;
            try
            {
                // Type width is preferred; instance width is the fallback when the type is missing
                // or throws.
                if (wall.WallType != null)
                    halfWidth = wall.WallType.Width * 0.5;
                else halfWidth = wall.Width * 0.5;
            }
            catch
            {
                try { halfWidth = wall.Width * 0.5; } catch { }
            }

            XYZ orientation = null;
            try { orientation = wall.Orientation; } catch { }
            double orientDot = 0.0;
            // Only the thickness component along the section normal widens the band; a wall
            // parallel to the view direction gets zero, so a wall running along the plane
            // contributes its full half width.
            if (orientation != null && orientation.GetLength() > 1e-12)
                orientDot = Math.Abs(orientation.Normalize().DotProduct(sectionDir));
            projectedHalfThicknessFeet = halfWidth * orientDot;

            // 2.5 mm is about 0.0082 ft (2.5 / 304.8).
            double tolerance = MmToFeet(PlaneToleranceMm);
            double effectiveCutFeet = projectedHalfThicknessFeet + tolerance;

            LocationCurve locCurve = wall.Location as LocationCurve;
            if (locCurve == null || locCurve.Curve == null)
                return false;

            // Sample the location curve and track the signed distance of each
            // sample along ViewDirection from the section origin.
            List<XYZ> samples = SampleCurvePoints(locCurve.Curve);
            // A single point or an unbound curve yields no samples, so such walls are never
            // treated as cut.
            if (samples.Count < 2)
                return false;

            double firstSigned = (samples[0] - sectionOrigin).DotProduct(sectionDir);
            wallPlaneMinDistanceFeet = Math.Abs(firstSigned);
            for (int i = 1; i < samples.Count; i++)
            {
                double signed = (samples[i] - sectionOrigin).DotProduct(sectionDir);
                double distance = Math.Abs(signed);
                if (distance < wallPlaneMinDistanceFeet)
                    wallPlaneMinDistanceFeet = distance;

                // Sign change across the section plane or an on-plane vertex.
                if (firstSigned == 0.0 || signed == 0.0)
                    return true;
                // Opposite signs between consecutive samples mean the curve crosses the plane
                // between them.
                if (firstSigned * signed < 0.0)
                    return true;
                // Comparison is always against the previous sample, so a crossing anywhere along a
                // tessellated arc is found.
                firstSigned = signed;
            }

            // One-sided curve: accept only when it lies within the projected
            // half thickness plus the plane tolerance.
            return wallPlaneMinDistanceFeet <= effectiveCutFeet;
        }

        private static List<XYZ> SampleCurvePoints(Curve curve)
        {
            List<XYZ> list = new List<XYZ>();
            if (curve == null) return list;
            try
            {
                // Lines need only their endpoints; unbound curves return an empty list, which the
                // caller rejects.
                if (curve is Line || !curve.IsBound)
                {
                    if (curve.IsBound)
                    {
                        list.Add(curve.GetEndPoint(0));
                        list.Add(curve.GetEndPoint(1));
                    }
                    return list;
                }
                IList<XYZ> tess = curve.Tessellate();
                if (tess != null && tess.Count >= 2)
                {
                    for (int i = 0; i < tess.Count; i++)
                        list.Add(tess[i]);
                    return list;
                }
                // Fallback when tessellation gives fewer than two points.
                list.Add(curve.GetEndPoint(0));
                list.Add(curve.GetEndPoint(1));
            }
            catch
            {
                try
                {
                    list.Add(curve.GetEndPoint(0));
                    list.Add(curve.GetEndPoint(1));
                }
                catch { }
            }
            return list;
        }

        private static double MmToFeet(double mm)
        {
            return mm / 304.8;
        }
    }
}
