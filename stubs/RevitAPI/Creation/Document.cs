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

        /// <summary>A detail or annotation family instance drawn in the view at the point.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View specView)
        {
            if (location == null || symbol == null || specView == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("symbol");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            if (symbol.Family?.FamilyPlacementType != FamilyPlacementType.ViewBased) throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not a view-based family.");
            return document.AddElement(new FamilyInstance(document, symbol, location, null, null) { ownerViewId = specView.Id });
        }

        /// <summary>A room tag in a plan or section view at a point given in the view plane (along its right and up
        /// directions from its origin), of the first room tag type loaded.</summary>
        public Autodesk.Revit.DB.Architecture.RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            View view = document.GetElement(viewId) as View;
            Autodesk.Revit.DB.Architecture.Room room = document.GetElement(roomId?.HostElementId) as Autodesk.Revit.DB.Architecture.Room;
            if (view == null || room == null || point == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The room, point or view is not valid.");
            if (view.ViewType == ViewType.ThreeD || view.ViewType == ViewType.DrawingSheet) throw new Autodesk.Revit.Exceptions.ArgumentException("Room tags can only be placed in plan and section views.");
            var type = document.AllElements.OfType<Autodesk.Revit.DB.Architecture.RoomTagType>().FirstOrDefault();
            if (type == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No room tag type is loaded.");
            XYZ head = view.Origin.Add(view.RightDirection.Multiply(point.U)).Add(view.UpDirection.Multiply(point.V));
            return document.AddElement(new Autodesk.Revit.DB.Architecture.RoomTag(document, view, room, type, head));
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
