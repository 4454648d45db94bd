// Stand-in for Revit's OverrideGraphicSettings (Revit cannot be had here): per-view graphic overrides.
namespace Autodesk.Revit.DB
{
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public static int InvalidPenNumber => -1;
        /// <summary>
        /// A null source gives default settings here, where Revit throws for a null argument.
        /// </summary>
        public OverrideGraphicSettings(OverrideGraphicSettings other) { if (other != null) CopyFrom(other); }

        private void CopyFrom(OverrideGraphicSettings o)
        {
            Halftone = o.Halftone; ProjectionLineColor = o.ProjectionLineColor; ProjectionLineWeight = o.ProjectionLineWeight;
            CutLineColor = o.CutLineColor; CutLineWeight = o.CutLineWeight; Transparency = o.Transparency;
            SurfaceForegroundPatternId = o.SurfaceForegroundPatternId; SurfaceForegroundPatternColor = o.SurfaceForegroundPatternColor;
            SurfaceBackgroundPatternId = o.SurfaceBackgroundPatternId; SurfaceBackgroundPatternColor = o.SurfaceBackgroundPatternColor;
            DetailLevel = o.DetailLevel;
        }

        public bool Halftone { get; private set; }
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public int ProjectionLineWeight { get; private set; } = -1;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public int CutLineWeight { get; private set; } = -1;
        public int Transparency { get; private set; }
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ViewDetailLevel DetailLevel { get; private set; } = ViewDetailLevel.Undefined;

        public OverrideGraphicSettings SetHalftone(bool value) { Halftone = value; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        /// <summary>
        /// Any weight is stored here, by this setter and by the cut weight setter. Revit accepts
        /// only a pen number from 1 to 16, or InvalidPenNumber.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineWeight(int w) { ProjectionLineWeight = w; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color c) { CutLineColor = c; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int w) { CutLineWeight = w; return this; }
        /// <summary>
        /// Any value is stored here, whereas Revit rejects transparency outside 0 to 100.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int t) { Transparency = t; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfaceForegroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) { SurfaceBackgroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color c) { SurfaceBackgroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetDetailLevel(ViewDetailLevel level) { DetailLevel = level; return this; }
    }
}
