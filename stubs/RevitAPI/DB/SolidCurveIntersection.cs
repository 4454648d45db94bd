// Stand-in for Revit's SolidCurveIntersection and its options (Revit cannot be had here): the pieces of a line
// that lie inside (or outside) a solid.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum SolidCurveIntersectionMode { CurveSegmentsInside = 0, CurveSegmentsOutside = 1 }

    public class SolidCurveIntersectionOptions
    {
        public SolidCurveIntersectionMode ResultType { get; set; } = SolidCurveIntersectionMode.CurveSegmentsInside;
    }

    public class SolidCurveIntersection
    {
        private readonly List<Curve> segments;

        internal SolidCurveIntersection(List<Curve> segments, SolidCurveIntersectionMode mode)
        {
            this.segments = segments;
            ResultType = mode;
        }

        public SolidCurveIntersectionMode ResultType { get; }
        public int SegmentCount => segments.Count;
        public Curve GetCurveSegment(int index) => segments[index];
    }
}
