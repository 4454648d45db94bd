// Stand-in for Revit's ScheduleSheetInstance (Revit cannot be had here): a schedule placed on a sheet at a point.
namespace Autodesk.Revit.DB
{
    public class ScheduleSheetInstance : Element
    {
        internal ElementId scheduleId;
        internal XYZ point;

        internal ScheduleSheetInstance(Document d, ViewSheet sheet, ViewSchedule schedule, XYZ origin) : base(d)
        {
            scheduleId = schedule.Id;
            ownerViewId = sheet.Id;
            point = origin;
            name = schedule.Name;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_ScheduleGraphics);
        }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet sheet)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewSheetId is not a sheet.");
            if (!(document.GetElement(scheduleId) is ViewSchedule schedule) || schedule.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule that can be placed on a sheet.");
            return document.AddElement(new ScheduleSheetInstance(document, sheet, schedule, origin ?? XYZ.Zero));
        }

        public ElementId ScheduleId => scheduleId;
        public XYZ Point { get => point; set { Modify(); point = value; } }

        internal override bool IsDependentOn(Element other) => other.Id == scheduleId || other.Id == ownerViewId;

        /// <summary>The drawn table, hanging from its point (its top-left corner): a 8 mm title row and a 6 mm row for the
        /// headings and for each row, each column as wide as its longest text at about 1.8 mm a character (20 mm at least).</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (!(Document.GetElement(scheduleId) is ViewSchedule schedule)) return null;
            System.Collections.Generic.List<System.Collections.Generic.List<string>> body = schedule.BodyCells();
            double widthMm = 0;
            for (int c = 0; c < (body.Count == 0 ? 0 : body[0].Count); c++)
                widthMm += System.Math.Max(20, 4 + 1.8 * System.Linq.Enumerable.Max(body, r => (r[c] ?? "").Length));
            double w = System.Math.Max(widthMm, 20) / 304.8, h = (8 + 6 * body.Count) / 304.8;
            return new BoundingBoxXYZ { Min = new XYZ(point.X, point.Y - h, 0), Max = new XYZ(point.X + w, point.Y, 0) };
        }
    }
}
