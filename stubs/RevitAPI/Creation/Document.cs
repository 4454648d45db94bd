// Stand-in for Revit's Autodesk.Revit.Creation.Document (Revit cannot be had here): creates elements in the
// document it belongs to.
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document document;

        internal Document(Autodesk.Revit.DB.Document document) { this.document = document; }

        /// <summary>A dimension along the line between the references; every plane reference must cross the line.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (view == null || line == null || references == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            if (references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("At least two references are required.");
            XYZ dir = line.Direction;
            foreach (Reference r in references.ToList())
            {
                if (document.GetElement(r.ElementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A reference does not belong to an element of this document.");
                if (!r.PositionAlong(line.Origin, dir).HasValue)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The references are not parallel to each other or not perpendicular to the dimension line.");
            }
            DimensionType type = dimensionType ?? document.GetElement(document.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType;
            return document.AddElement(new Dimension(document, view, line, references.ToList(), type));
        }

        /// <summary>A detail line or arc owned by the view.</summary>
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null || geometryCurve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            if (view is ViewSheet == false && view.ViewType == ViewType.ThreeD) throw new Autodesk.Revit.Exceptions.ArgumentException("Detail curves cannot be drawn in a 3D view.");
            DetailCurve c = geometryCurve is Line ? new DetailLine(document, view, geometryCurve) : geometryCurve is Arc ? new DetailArc(document, view, geometryCurve) : new DetailCurve(document, view, geometryCurve);
            return document.AddElement(c);
        }
    }

    public class Application
    {
        internal Application() { }
        public XYZ NewXYZ(double x, double y, double z) => new XYZ(x, y, z);
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
    }
}
