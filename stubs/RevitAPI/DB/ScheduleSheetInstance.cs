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
    }
}
