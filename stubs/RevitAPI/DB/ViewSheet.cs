// Stand-in for Revit's ViewSheet (Revit cannot be had here): a sheet with its number and the views placed on it.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        internal ViewSheet(Document d, string number, string name) : base(d, ViewType.DrawingSheet, name)
        {
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Sheets);
            scale = 1;
            DeclareComputed<ViewSheet>(BuiltInParameter.SHEET_NUMBER, StorageType.String, s => s.SheetNumber, (s, v) => s.SheetNumber = (string)v);
            DeclareComputed<ViewSheet>(BuiltInParameter.SHEET_NAME, StorageType.String, s => s.name, (s, v) => s.Name = (string)v);
            values[BuiltInParameterNames.NameOf(BuiltInParameter.SHEET_NUMBER) + "#"] = number;
        }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            int n = document.AllElements.OfType<ViewSheet>().Count() + 1;
            string number = "A" + n;
            while (document.AllElements.OfType<ViewSheet>().Any(s => s.SheetNumber == number)) number = "A" + (++n);
            ViewSheet sheet = document.AddElement(new ViewSheet(document, number, "Unnamed"));
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
            {
                FamilySymbol tb = document.GetElement(titleBlockTypeId) as FamilySymbol;
                if (tb == null) throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
                FamilyInstance inst = new FamilyInstance(document, tb, XYZ.Zero, null, null) { ownerViewId = sheet.Id };
                document.AddElement(inst);
            }
            return sheet;
        }

        public string SheetNumber
        {
            get => values.TryGetValue("Sheet Number#", out object v) ? (string)v : "";
            set
            {
                if (Document.AllElements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number is already in use.");
                Modify();
                values["Sheet Number#"] = value;
            }
        }

        /// <summary>The paper: the extents of the sheet's title block, empty when it has none.</summary>
        public BoundingBoxUV Outline
        {
            get
            {
                FamilyInstance tb = Document.AllElements.OfType<FamilyInstance>().FirstOrDefault(f => f.OwnerViewId == Id && f.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks);
                BoundingBoxXYZ b = tb?.get_BoundingBox(this);
                return b == null ? new BoundingBoxUV() : new BoundingBoxUV(b.Min.X, b.Min.Y, b.Max.X, b.Max.Y);
            }
        }

        /// <summary>
        /// IsPlaceholder is always false in this stub, unlike Revit, where a placeholder sheet made
        /// with ViewSheet.CreatePlaceholder reports true.
        /// </summary>
        public bool IsPlaceholder => false;
        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
        public IList<ElementId> GetAllViewports() => Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();

        internal override bool ShowsByGeometry(Element e) => false;
    }
}
