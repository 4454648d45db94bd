// Stand-in for Revit's ViewPlan and PlanViewRange (Revit cannot be had here): a plan on a level that shows what
// lies between the level and the top of its view range.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum PlanViewPlane { TopClipPlane = 0, CutPlane = 1, BottomClipPlane = 2, UnderlayBottom = 3, ViewDepthPlane = 4 }

    public class PlanViewRange
    {
        internal readonly Dictionary<PlanViewPlane, double> offsets = new Dictionary<PlanViewPlane, double>
        {
            { PlanViewPlane.TopClipPlane, 2300 / 304.8 }, { PlanViewPlane.CutPlane, 1200 / 304.8 },
            { PlanViewPlane.BottomClipPlane, 0 }, { PlanViewPlane.ViewDepthPlane, 0 }
        };
        internal ElementId levelId = ElementId.InvalidElementId;

        public double GetOffset(PlanViewPlane plane) => offsets.TryGetValue(plane, out double v) ? v : 0;
        public void SetOffset(PlanViewPlane plane, double offset) => offsets[plane] = offset;
        /// <summary>
        /// Every plane gives the view's level in this stub; in Revit each plane of a view range can
        /// have its own level.
        /// </summary>
        public ElementId GetLevelId(PlanViewPlane plane) => levelId;
        /// <summary>
        /// The plane and level are ignored in this stub, unlike Revit, which sets that plane's
        /// level.
        /// </summary>
        public void SetLevelId(PlanViewPlane plane, ElementId id) { }

        internal PlanViewRange Copy()
        {
            PlanViewRange r = new PlanViewRange { levelId = levelId };
            foreach (var kv in offsets) r.offsets[kv.Key] = kv.Value;
            return r;
        }
    }

    public class ViewPlan : View
    {
        internal ElementId genLevelId = ElementId.InvalidElementId;
        internal PlanViewRange viewRange = new PlanViewRange();

        internal ViewPlan(Document d, ViewType type, string name, Level level) : base(d, type, name)
        {
            genLevelId = level?.Id ?? ElementId.InvalidElementId;
            viewRange.levelId = genLevelId;
            origin = new XYZ(0, 0, level?.Elevation ?? 0);
            DeclareComputed<ViewPlan>(BuiltInParameter.PLAN_VIEW_LEVEL, StorageType.String, v => v.GenLevel?.Name ?? "");
        }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            ViewFamilyType vft = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            Level level = document.GetElement(levelId) as Level;
            if (vft == null || level == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type or level is not valid.");
            // A family type that is not a plan gives a floor plan in this stub, where Revit
            // throws.
            ViewType type = vft.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan
                : vft.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan
                : vft.ViewFamily == ViewFamily.AreaPlan ? ViewType.AreaPlan : ViewType.FloorPlan;
            string name = level.Name;
            int i = 1;
            while (document.AllElements.OfType<View>().Any(v => v.ViewType == type && v.Name == name)) name = level.Name + " (" + (i++) + ")";
            ViewPlan plan = new ViewPlan(document, type, name, level) { typeId = vft.Id };
            return document.AddElement(plan);
        }

        public Level GenLevel => Document.GetElement(genLevelId) as Level;

        public PlanViewRange GetViewRange() => viewRange.Copy();
        public void SetViewRange(PlanViewRange range) { Modify(); viewRange = range.Copy(); }
        public ElementId GetUnderlayBaseLevel() => ElementId.InvalidElementId;

        internal override bool ShowsByGeometry(Element e)
        {
            if (e is Grid) return true;
            if (e is ViewerMarker marker) return marker.ShownInPlan(this);
            if (e is ElevationMarker elevationMarker) return elevationMarker.ShownInPlan(this);
            if (e.Category == null || e.Category.CategoryType != CategoryType.Model) return false;
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            if (bb == null) return e.LevelId == genLevelId;
            Level level = GenLevel;
            double elev = level?.Elevation ?? 0;
            double bottom = elev + viewRange.GetOffset(PlanViewPlane.ViewDepthPlane), top = elev + viewRange.GetOffset(PlanViewPlane.TopClipPlane);
            const double tol = 1e-6;
            bool vertical = e.LevelId == genLevelId || (bb.Max.Z > bottom + tol && bb.Min.Z < top - tol);
            if (!vertical) return false;
            if (!cropBoxActive || cropBox == null) return true;
            return bb.Max.X >= cropBox.Min.X - tol && bb.Min.X <= cropBox.Max.X + tol && bb.Max.Y >= cropBox.Min.Y - tol && bb.Min.Y <= cropBox.Max.Y + tol;
        }
    }
}
