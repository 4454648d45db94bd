// Stand-in for Revit's Viewport (Revit cannot be had here): a view placed on a sheet, its box centred on a point;
// the box is the view's crop at the view's scale.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Viewport : Element
    {
        internal ElementId sheetId, viewId;
        internal XYZ center;

        internal Viewport(Document d, ViewSheet sheet, View view, XYZ center) : base(d)
        {
            sheetId = sheet.Id;
            viewId = view.Id;
            ownerViewId = sheet.Id;
            this.center = center;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Viewports);
            ElementType type = d.AllElements.OfType<ElementType>().FirstOrDefault(t => t.Category?.BuiltInCategory == BuiltInCategory.OST_Viewports);
            typeId = type?.Id ?? ElementId.InvalidElementId;
            DeclareStored(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, StorageType.Integer, 1);
            DeclareStored(BuiltInParameter.VIEWPORT_ATTR_SHOW_EXTENSION_LINE, StorageType.Integer, 1);
            DeclareComputed<Viewport>(BuiltInParameter.VIEWPORT_DETAIL_NUMBER, StorageType.String, v => v.GetValue("#Detail", ""), (v, x) => v.values["#Detail"] = x);
        }

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            View view = document.GetElement(viewId) as View;
            if (!(document.GetElement(viewSheetId) is ViewSheet) || view == null || view is ViewSheet || view.IsTemplate) return false;
            if (view.ViewType == ViewType.Schedule) return false;
            // A view other than a legend can stand on one sheet only.
            return view.ViewType == ViewType.Legend || !document.AllElements.OfType<Viewport>().Any(v => v.viewId == viewId);
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            return document.AddElement(new Viewport(document, (ViewSheet)document.GetElement(viewSheetId), (View)document.GetElement(viewId), point));
        }

        public ElementId SheetId => sheetId;
        public ElementId ViewId => viewId;

        public XYZ GetBoxCenter() => center;
        public void SetBoxCenter(XYZ point) { Modify(); center = point; }

        /// <summary>The view's crop on paper: model size divided by the view's scale, centred on the box centre.</summary>
        public Outline GetBoxOutline()
        {
            View view = Document.GetElement(viewId) as View;
            BoundingBoxXYZ crop = view?.CropBox;
            double scale = Math.Max(1, view?.Scale ?? 1);
            double w = crop == null ? 0.1 : (crop.Max.X - crop.Min.X) / scale, h = crop == null ? 0.1 : (crop.Max.Y - crop.Min.Y) / scale;
            return new Outline(new XYZ(center.X - w / 2, center.Y - h / 2, 0), new XYZ(center.X + w / 2, center.Y + h / 2, 0));
        }

        /// <summary>
        /// In this stub the label outline is a zero-size box at the viewport's box centre. Revit
        /// instead gives the extents of the viewport's title label on the sheet.
        /// </summary>
        public Outline GetLabelOutline() => new Outline(center, center);
        public ViewportRotation Rotation { get; set; } = ViewportRotation.None;

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            Outline o = GetBoxOutline();
            return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint };
        }

        internal override bool IsDependentOn(Element other) => other.Id == viewId || other.Id == sheetId;
    }

    public enum ViewportRotation { None = 0, Clockwise = 1, Counterclockwise = 2 }
}
