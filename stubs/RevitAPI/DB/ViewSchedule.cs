// Stand-in for Revit's ViewSchedule (Revit cannot be had here): a schedule view. It is placed on sheets through
// ScheduleSheetInstance, never through a viewport.
namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        internal ViewSchedule(Document d, string name) : base(d, ViewType.Schedule, name)
        {
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Schedules);
        }

        internal override bool ShowsByGeometry(Element e) => false;
    }
}
