// Stand-in for Revit's Grid and Material (Revit cannot be had here).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DatumExtentType { Model = 0, ViewSpecific = 1 }
    public enum DatumEnds { End0 = 0, End1 = 1 }

    /// <summary>
    /// A level or grid. In a view it shows as a line where its model extents cross the view; each view can give it
    /// its own 2D extent line instead, and show or hide the bubble at either end.
    /// </summary>
    public class DatumPlane : Element
    {
        internal Dictionary<long, Curve> viewCurves = new Dictionary<long, Curve>();
        internal Dictionary<long, int> viewSpecificEnds = new Dictionary<long, int>();
        internal Dictionary<long, int> hiddenBubbles = new Dictionary<long, int>();

        internal DatumPlane(Document d) : base(d) { }

        /// <summary>The datum's model extents as the view shows them, or null where the view cannot show it.</summary>
        internal virtual Curve ModelCurveIn(View view) => null;

        /// <summary>Whether a line runs along the datum as the view shows it.</summary>
        internal virtual bool FitsInView(View view, Line line) => false;

        /// <summary>The plan extent of the model (padded), over which datums reach by default.</summary>
        internal IEnumerable<XYZ> ModelExtentCorners()
        {
            BoundingBoxXYZ all = BoundingBoxXYZ.FromPoints(Document.AllElements
                .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model && !(e is DatumPlane))
                .Select(e => e.get_BoundingBox(null)).Where(b => b != null).SelectMany(b => b.ModelCorners()));
            if (all == null) all = new BoundingBoxXYZ { Min = new XYZ(-50, -50, 0), Max = new XYZ(50, 50, 30) };
            XYZ pad = new XYZ(5, 5, 5);
            return new BoundingBoxXYZ { Min = all.Min - pad, Max = all.Max + pad }.ModelCorners();
        }

        public bool CanBeVisibleInView(View view) => view != null && ModelCurveIn(view) != null;

        public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view)
        {
            Curve model = ModelCurveIn(view) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The datum cannot be visible in the view.");
            if (extentMode == DatumExtentType.ViewSpecific && viewCurves.TryGetValue(view.Id.Value, out Curve own)) return new List<Curve> { own };
            return new List<Curve> { model };
        }

        public bool IsCurveValidInView(DatumExtentType extentMode, View view, Curve curve) =>
            extentMode == DatumExtentType.ViewSpecific && curve is Line line && line.IsBound && ModelCurveIn(view) != null && FitsInView(view, line);

        /// <summary>Gives the datum its own extent line in the view; the stand-in keeps model extents as the model gives them.</summary>
        public void SetCurveInView(DatumExtentType extentMode, View view, Curve curve)
        {
            if (extentMode != DatumExtentType.ViewSpecific) throw new Autodesk.Revit.Exceptions.ArgumentException("Only view-specific extents can be set in a view.");
            if (!IsCurveValidInView(extentMode, view, curve)) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not valid for the datum in this view.");
            Modify();
            viewCurves[view.Id.Value] = curve;
        }

        public DatumExtentType GetDatumExtentTypeInView(DatumEnds datumEnd, View view) =>
            viewSpecificEnds.TryGetValue(view.Id.Value, out int ends) && (ends & (1 << (int)datumEnd)) != 0 ? DatumExtentType.ViewSpecific : DatumExtentType.Model;

        public void SetDatumExtentType(DatumEnds datumEnd, View view, DatumExtentType extentMode)
        {
            Curve model = ModelCurveIn(view) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The datum cannot be visible in the view.");
            Modify();
            viewSpecificEnds.TryGetValue(view.Id.Value, out int ends);
            ends = extentMode == DatumExtentType.ViewSpecific ? ends | (1 << (int)datumEnd) : ends & ~(1 << (int)datumEnd);
            viewSpecificEnds[view.Id.Value] = ends;
            if (ends == 0) viewCurves.Remove(view.Id.Value);
            else if (!viewCurves.ContainsKey(view.Id.Value)) viewCurves[view.Id.Value] = model;
        }

        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) =>
            !(hiddenBubbles.TryGetValue(view.Id.Value, out int ends) && (ends & (1 << (int)datumEnd)) != 0);

        public void HideBubbleInView(DatumEnds datumEnd, View view) => SetBubble(datumEnd, view, false);
        public void ShowBubbleInView(DatumEnds datumEnd, View view) => SetBubble(datumEnd, view, true);

        private void SetBubble(DatumEnds datumEnd, View view, bool visible)
        {
            if (ModelCurveIn(view) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The datum cannot be visible in the view.");
            Modify();
            hiddenBubbles.TryGetValue(view.Id.Value, out int ends);
            hiddenBubbles[view.Id.Value] = visible ? ends & ~(1 << (int)datumEnd) : ends | (1 << (int)datumEnd);
        }
    }

    public class Grid : DatumPlane
    {
        internal Grid(Document d, Line line, string name) : base(d)
        {
            this.name = name;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Grids);
            location = new LocationCurve { owner = this, curve = line };
        }

        public static Grid Create(Document document, Line line)
        {
            int n = 1;
            foreach (Element e in document.AllElements) if (e is Grid) n++;
            return document.AddElement(new Grid(document, line, n.ToString()));
        }

        public Curve Curve => ((LocationCurve)location).curve;
        public bool IsCurved => !(Curve is Line);
        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.FromPoints(Curve.Tessellate());

        /// <summary>In a plan its line at the plan's level; in a section or elevation a vertical line where it crosses the view plane.</summary>
        internal override Curve ModelCurveIn(View view)
        {
            // This stub shows curved grids in no view, whereas Revit shows arc grids in plans.
            if (!(Curve is Line line)) return null;
            if (view is ViewPlan plan)
            {
                double z = plan.GenLevel?.Elevation ?? 0;
                return Line.CreateBound(Flat(line.GetEndPoint(0), z), Flat(line.GetEndPoint(1), z));
            }
            if (!(view is ViewSection)) return null;
            XYZ n = view.ViewDirection, o = view.Origin, a = line.GetEndPoint(0), d = line.Direction;
            double denom = d.DotProduct(n);
            if (System.Math.Abs(denom) < 1e-9) return null;
            double t = o.Subtract(a).DotProduct(n) / denom;
            if (t < -1e-6 || t > line.Length + 1e-6) return null;
            XYZ p = a.Add(d.Multiply(t));
            // The vertical span in sections comes from the padded model box here, not from the
            // grid's own 3D extents as in Revit.
            List<double> zs = ModelExtentCorners().Select(c => c.Z).ToList();
            return Line.CreateBound(Flat(p, zs.Min()), Flat(p, zs.Max()));
        }

        internal override bool FitsInView(View view, Line line)
        {
            Line own = (Line)Curve;
            XYZ d = own.Direction, a = own.GetEndPoint(0);
            System.Func<XYZ, bool> onLine = p => { XYZ r = Flat(p, 0).Subtract(Flat(a, 0)); return r.Subtract(d.Multiply(r.DotProduct(d))).GetLength() < 1e-6; };
            if (view is ViewPlan) return System.Math.Abs(line.Direction.Z) < 1e-9 && onLine(line.GetEndPoint(0)) && onLine(line.GetEndPoint(1));
            return System.Math.Abs(System.Math.Abs(line.Direction.Z) - 1) < 1e-9 && onLine(line.GetEndPoint(0));
        }

        private static XYZ Flat(XYZ p, double z) => new XYZ(p.X, p.Y, z);
    }

    public class Material : Element
    {
        internal Material(Document d, string name) : base(d) { this.name = name; }
        public Color Color { get; set; } = new Color(128, 128, 128);
        /// <summary>
        /// Any value is taken here; Revit accepts only 0 to 100.
        /// </summary>
        public int Transparency { get; set; }
        /// <summary>
        /// These setters are internal in this stub, while Revit lets callers set the pattern ids.
        /// </summary>
        public ElementId CutForegroundPatternId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId CutBackgroundPatternId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; internal set; } = ElementId.InvalidElementId;

        /// <summary>
        /// This stub does not check the name, while Revit's Material.Create throws when a material
        /// already has the name.
        /// </summary>
        public static ElementId Create(Document document, string name) => document.AddElement(new Material(document, name)).Id;
    }
}
