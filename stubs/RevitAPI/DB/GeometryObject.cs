// Stand-in for Revit's GeometryObject and Options (Revit cannot be had here).
namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject : APIObject
    {
        /// <summary>
        /// Fixed at 0 here; Revit gives each geometry object its own id.
        /// </summary>
        public int Id => 0;
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
        public Visibility Visibility => Visibility.Visible;
        public bool IsElementGeometry => true;
    }

    public enum Visibility { Invisible = 0, Visible = 1 }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    }
}
