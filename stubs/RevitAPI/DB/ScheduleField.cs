// Stand-in for Revit's ScheduleField and ScheduleFieldId (Revit cannot be had here): a column of a schedule, with
// its heading; its value for an element is the element's (or its type's) parameter as the user sees it.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ScheduleFieldId
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
    }

    public class ScheduleField
    {
        private ScheduleDefinition definition;
        internal readonly SchedulableField schedulable;
        private string columnHeading;

        internal ScheduleField(ScheduleDefinition definition, ScheduleFieldId id, SchedulableField schedulable)
        {
            this.definition = definition;
            this.schedulable = schedulable;
            FieldId = id;
            columnHeading = schedulable.name;
        }

        public ScheduleFieldId FieldId { get; }
        public ScheduleFieldType FieldType => schedulable.FieldType;
        public string GetName() => schedulable.name;

        public string ColumnHeading
        {
            get => columnHeading;
            set { definition.owner.Modify(); columnHeading = value ?? ""; }
        }

        internal ScheduleField Copy(ScheduleDefinition owner)
        {
            ScheduleField copy = (ScheduleField)MemberwiseClone();
            copy.definition = owner;
            return copy;
        }

        internal string ValueOf(Element e)
        {
            Document doc = e.Document;
            Element type = doc.GetElement(e.GetTypeId());
            switch (schedulable.FieldType)
            {
                case ScheduleFieldType.Count: return "1";
                case ScheduleFieldType.ElementType: return type?.LookupParameter(schedulable.name)?.AsValueString() ?? "";
            }
            if (schedulable.name == "Type") return type?.Name ?? "";
            if (schedulable.name == "Family") return (type as ElementType)?.FamilyName ?? "";
            return e.LookupParameter(schedulable.name)?.AsValueString() ?? "";
        }
    }
}
