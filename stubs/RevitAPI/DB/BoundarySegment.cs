// Stand-in for Revit's BoundarySegment (Revit cannot be had here): one piece of a room's boundary, along the face of
// the element that bounds the room there.
namespace Autodesk.Revit.DB
{
    public class BoundarySegment
    {
        private readonly Curve curve;

        internal BoundarySegment(ElementId elementId, Curve curve)
        {
            ElementId = elementId;
            this.curve = curve;
        }

        public ElementId ElementId { get; }
        public Curve GetCurve() => curve;
    }
}
