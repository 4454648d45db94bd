// Stand-in for Revit's SketchPlane (Revit cannot be had here): a work plane.
namespace Autodesk.Revit.DB
{
    public class SketchPlane : Element
    {
        internal Plane plane;

        internal SketchPlane(Document d, Plane plane) : base(d) { this.plane = plane; name = "Work Plane"; }

        public static SketchPlane Create(Document document, Plane plane) => document.AddElement(new SketchPlane(document, plane));
        /// <summary>
        /// A non-level id gives a plane at elevation zero here; Revit throws instead.
        /// </summary>
        public static SketchPlane Create(Document document, ElementId levelId)
        {
            Level level = document.GetElement(levelId) as Level;
            return document.AddElement(new SketchPlane(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level?.Elevation ?? 0))) { name = level?.Name ?? "Level" });
        }

        public Plane GetPlane() => plane;
    }
}
