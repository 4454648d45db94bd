// Stand-in for Revit's ScheduleSortGroupField (Revit cannot be had here): a field a schedule sorts and groups its
// rows by, ascending.
namespace Autodesk.Revit.DB
{
    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleFieldId FieldId { get; }
    }
}
