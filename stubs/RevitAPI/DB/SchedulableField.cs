// Stand-in for Revit's SchedulableField and ScheduleFieldType (Revit cannot be had here): a field a schedule of a
// category can show: the element count, or a parameter of the elements or of their types, by name.
namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldType { Instance = 0, ElementType = 1, Count = 2 }

    public class SchedulableField
    {
        internal readonly string name;

        internal SchedulableField(ScheduleFieldType fieldType, string name)
        {
            FieldType = fieldType;
            this.name = name;
        }

        public ScheduleFieldType FieldType { get; }
        public string GetName(Document document) => name;
    }
}
