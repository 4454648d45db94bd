// Stand-in for Revit's ElevationMarker (Revit cannot be had here): a marker at a point in plan with four slots,
// each able to host one elevation view looking out of the marker; slot 0 looks west, 1 north, 2 east and 3
// south while the marker is unturned. Turning or moving the marker turns or moves its views with it, and its
// views go when it goes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElevationMarker : Element
    {
        internal List<ElementId> viewIds = Enumerable.Repeat(ElementId.InvalidElementId, 4).ToList();
        internal ElementId viewFamilyTypeId;
        internal int initialScale;
        // The placement the hosted views were last laid out for; a move or turn carries them along by the difference.
        internal XYZ frameOrigin;
        internal double frameRotation;

        internal ElevationMarker(Document d, ElementId viewFamilyTypeId, XYZ origin, int scale) : base(d)
        {
            this.viewFamilyTypeId = viewFamilyTypeId;
            initialScale = scale;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Elev);
            location = new LocationPoint { owner = this, point = origin };
            frameOrigin = origin;
        }

        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType vft) || vft.ViewFamily != ViewFamily.Elevation)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not an elevation view family type.");
            if (origin == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("origin");
            if (initialViewScale < 1 || initialViewScale > 24000) throw new Autodesk.Revit.Exceptions.ArgumentException("The scale is out of range.");
            return document.AddElement(new ElevationMarker(document, viewFamilyTypeId, origin, initialViewScale));
        }

        public int MaximumViewCount => viewIds.Count;
        public int CurrentViewCount => Enumerable.Range(0, viewIds.Count).Count(i => GetViewId(i) != ElementId.InvalidElementId);
        public bool HasElevations() => CurrentViewCount > 0;
        public bool IsReferenceElevation => false;

        public bool IsAvailableIndex(int index) => index >= 0 && index < viewIds.Count && GetViewId(index) == ElementId.InvalidElementId;

        public ElementId GetViewId(int index)
        {
            if (index < 0 || index >= viewIds.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            return Document.GetElement(viewIds[index]) is ViewSection ? viewIds[index] : ElementId.InvalidElementId;
        }

        /// <summary>
        /// A new elevation in a free slot, looking out of the marker; its crop spans what the plan shows across the
        /// view, from below the lowest level to above the highest, and its far clip reaches past the farthest of it.
        /// </summary>
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (!(document.GetElement(viewPlanId) is ViewPlan plan)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewPlanId does not correspond to a ViewPlan.");
            if (!IsAvailableIndex(index)) throw new Autodesk.Revit.Exceptions.ArgumentException("index is occupied or out of range.");
            document.EnsureModifiable();

            XYZ at = MarkerPoint;
            XYZ look = Transform.CreateRotation(XYZ.BasisZ, Rotation - index * Math.PI / 2).OfVector(XYZ.BasisX.Negate());
            XYZ toViewer = look.Negate();
            Transform frame = Transform.Identity;
            frame.Origin = at;
            frame.BasisX = XYZ.BasisZ.CrossProduct(toViewer);
            frame.BasisY = XYZ.BasisZ;
            frame.BasisZ = toViewer;

            List<XYZ> points = document.AllElements.Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model && plan.ShowsElement(e))
                .Select(e => e.get_BoundingBox(null)).Where(b => b != null).SelectMany(b => b.ModelCorners()).ToList();
            if (points.Count == 0) points = plan.CropBox.ModelCorners().ToList();
            List<double> heights = document.AllElements.OfType<Level>().Select(l => l.Elevation).Concat(points.Select(p => p.Z)).ToList();
            Transform inv = frame.Inverse;
            List<XYZ> local = points.Select(inv.OfPoint).ToList();
            const double pad = 5;
            double far = Math.Max(10, -local.Min(p => p.Z) + pad);
            BoundingBoxXYZ box = new BoundingBoxXYZ
            {
                Transform = frame,
                Min = new XYZ(local.Min(p => p.X) - pad, heights.Min() - at.Z - pad, -far),
                Max = new XYZ(local.Max(p => p.X) + pad, heights.Max() - at.Z + pad, 0)
            };

            int markerNumber = document.AllElements.OfType<ElevationMarker>().TakeWhile(m => m != this).Count() + 1;
            string name = "Elevation " + markerNumber + " - " + (char)('a' + index);
            for (int n = 1; document.AllElements.OfType<View>().Any(v => v.ViewType == ViewType.Elevation && v.Name == name); n++)
                name = "Elevation " + markerNumber + " - " + (char)('a' + index) + " (" + n + ")";
            ViewSection view = document.AddElement(new ViewSection(document, ViewType.Elevation, name, box) { typeId = viewFamilyTypeId, scale = initialScale, markerId = Id });
            Modify();
            viewIds[index] = view.Id;
            return view;
        }

        internal XYZ MarkerPoint => ((LocationPoint)location).point;
        internal double Rotation => ((LocationPoint)location).rotation;

        /// <summary>Carries the hosted views along when the marker is moved or turned.</summary>
        internal override void OnGeometryChanged()
        {
            Transform now = Transform.CreateRotationAtPoint(XYZ.BasisZ, Rotation, MarkerPoint);
            Transform before = Transform.CreateRotationAtPoint(XYZ.BasisZ, frameRotation, frameOrigin);
            Transform delta = now.Multiply(before.Inverse);
            frameOrigin = MarkerPoint;
            frameRotation = Rotation;
            foreach (ViewSection v in Enumerable.Range(0, viewIds.Count).Select(i => Document.GetElement(GetViewId(i))).OfType<ViewSection>())
            {
                v.Modify();
                BoundingBoxXYZ box = v.cropBox.Copy();
                box.Transform = delta.Multiply(box.Transform);
                bool active = v.cropBoxActive;
                v.SetFrame(box);
                v.cropBoxActive = active;
            }
        }

        /// <summary>The marker symbol: about 12 mm across on paper at its views' scale.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            double half = 6 / 304.8 * (view?.Scale ?? initialScale);
            XYZ p = MarkerPoint, d = new XYZ(half, half, 0);
            return new BoundingBoxXYZ { Min = p - d, Max = p + d };
        }

        /// <summary>Shown in the plans whose level lies within the height of one of its views, or in every plan while it hosts none.</summary>
        internal bool ShownInPlan(ViewPlan plan)
        {
            double z = plan.GenLevel?.Elevation ?? 0;
            List<BoundingBoxXYZ> boxes = Enumerable.Range(0, viewIds.Count).Select(i => Document.GetElement(GetViewId(i)) as View)
                .Where(v => v?.cropBox != null).Select(v => BoundingBoxXYZ.FromPoints(v.cropBox.ModelCorners())).ToList();
            return boxes.Count == 0 || boxes.Any(b => b.Min.Z <= z + 1e-6 && b.Max.Z >= z - 1e-6);
        }
    }
}
