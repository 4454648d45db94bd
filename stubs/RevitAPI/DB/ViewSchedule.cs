// Stand-in for Revit's ViewSchedule (Revit cannot be had here): a schedule view. It is placed on sheets through
// ScheduleSheetInstance, never through a viewport.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        internal ViewSchedule(Document d, string name) : base(d, ViewType.Schedule, name)
        {
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Schedules);
        }

        internal override bool ShowsByGeometry(Element e) => false;

        internal ScheduleDefinition definition;

        public ScheduleDefinition Definition => definition ?? (definition = new ScheduleDefinition(this, ElementId.InvalidElementId));

        /// <summary>A new schedule of the elements of a category, with no fields yet.</summary>
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            Category category = Category.GetCategory(document, categoryId);
            if (category == null) throw new Autodesk.Revit.Exceptions.ArgumentException("categoryId is not a category that can be scheduled.");
            ViewSchedule schedule = new ViewSchedule(document, category.Name + " Schedule");
            schedule.definition = new ScheduleDefinition(schedule, categoryId);
            return document.AddElement(schedule);
        }

        public TableData GetTableData() => new TableData(this);

        /// <summary>The body as drawn: a row of column headings, then the rows.</summary>
        internal List<List<string>> BodyCells()
        {
            List<List<string>> cells = new List<List<string>> { Definition.fields.Select(f => f.ColumnHeading).ToList() };
            cells.AddRange(Definition.Rows());
            return cells;
        }
    }
}
