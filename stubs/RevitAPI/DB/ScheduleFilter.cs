// Stand-in for Revit's ScheduleFilter and ScheduleFilterType (Revit cannot be had here): a condition on one field
// that a schedule's rows must meet.
using System;

namespace Autodesk.Revit.DB
{
    public enum ScheduleFilterType { Contains }

    public class ScheduleFilter
    {
        private readonly string value;

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value)
        {
            FieldId = fieldId;
            FilterType = filterType;
            this.value = value ?? "";
        }

        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }

        internal bool Passes(string fieldValue) => (fieldValue ?? "").IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
