// Stand-in for Revit's CurveElement, DetailCurve, DetailLine and DetailArc (Revit cannot be had here): a curve
// element, drawn in one view when it is a detail curve.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CurveElement : Element
    {
        internal ElementId lineStyleId = ElementId.InvalidElementId;

        internal CurveElement(Document d, Curve curve) : base(d)
        {
            location = new LocationCurve { owner = this, curve = curve };
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            DeclareComputed<CurveElement>(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, c => c.GeometryCurve.Length);
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
        }

        public Curve GeometryCurve
        {
            get
            {
                Curve c = ((LocationCurve)location).curve.Clone();
                c.ownerElement = this;
                return c;
            }
            set { Modify(); ((LocationCurve)location).curve = value; }
        }

        /// <summary>The element's line, which dimensions measure to ("curve").</summary>
        internal override Reference FindReference(string token) =>
            token == "curve" && ((LocationCurve)location).curve is Line l ? Reference.ForLine(this, token, l) : base.FindReference(token);

        /// <summary>The line style: a graphics style of a Lines subcategory.</summary>
        public Element LineStyle
        {
            get => Document.GetElement(lineStyleId) ?? category.GetGraphicsStyle(GraphicsStyleType.Projection);
            // Any element, or null, is stored here without a check, while Revit's setter throws
            // for an element that is not a valid line style.
            set { Modify(); lineStyleId = value?.Id ?? ElementId.InvalidElementId; }
        }

        public ICollection<ElementId> GetLineStyleIds() =>
            Document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).subcategories.Values.Select(c => c.GetGraphicsStyle(GraphicsStyleType.Projection).Id).ToList();

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.FromPoints(GeometryCurve.Tessellate());

        internal override GeometryElement BuildGeometry(Options options)
        {
            Curve c = GeometryCurve.CreateTransformed(Transform.Identity);
            c.ownerElement = this;
            return new GeometryElement(new GeometryObject[] { c });
        }
    }

    public class DetailCurve : CurveElement
    {
        internal DetailCurve(Document d, View view, Curve curve) : base(d, curve) { ownerViewId = view.Id; }
    }

    public class DetailLine : DetailCurve
    {
        internal DetailLine(Document d, View view, Curve curve) : base(d, view, curve) { }
    }

    public class DetailArc : DetailCurve
    {
        internal DetailArc(Document d, View view, Curve curve) : base(d, view, curve) { }
    }

    public class ModelCurve : CurveElement
    {
        internal ModelCurve(Document d, Curve curve) : base(d, curve) { }
    }
}
