// Stand-in for Revit's ScheduleDefinition (Revit cannot be had here): what a schedule lists: the elements of its
// category, the fields shown as columns, the filters rows must pass, the sort/group fields and itemizing. The rows
// are computed from the model whenever they are read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ScheduleDefinition : ISnapshotState
    {
        internal ViewSchedule owner;
        internal ElementId categoryId;
        internal List<ScheduleField> fields = new List<ScheduleField>();
        internal List<ScheduleFilter> filters = new List<ScheduleFilter>();
        internal List<ScheduleSortGroupField> sortGroupFields = new List<ScheduleSortGroupField>();
        internal bool itemized = true;
        private int nextFieldId;

        internal ScheduleDefinition(ViewSchedule owner, ElementId categoryId)
        {
            this.owner = owner;
            this.categoryId = categoryId;
        }

        public ElementId CategoryId => categoryId;

        public bool IsItemized
        {
            get => itemized;
            set { owner.Modify(); itemized = value; }
        }

        /// <summary>Count, Family and Type, then the instance and type parameters the category's elements have.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            // The fields come from the elements now in the model, so a category with no elements
            // offers only Count, Family and Type; Revit lists the category's fields whether or not
            // any elements exist.
            List<SchedulableField> list = new List<SchedulableField>
            {
                new SchedulableField(ScheduleFieldType.Count, "Count"),
                new SchedulableField(ScheduleFieldType.Instance, "Family"),
                new SchedulableField(ScheduleFieldType.Instance, "Type")
            };
            List<Element> elements = Elements().ToList();
            IEnumerable<string> instanceNames = elements.SelectMany(e => e.Parameters.Cast<Parameter>().Select(p => p.Definition.Name)
                .Concat(owner.Document.ParameterBindings.DefinitionsFor(e).Select(d => d.Name)));
            IEnumerable<string> typeNames = elements.Select(e => owner.Document.GetElement(e.GetTypeId())).Where(t => t != null)
                .SelectMany(t => t.Parameters.Cast<Parameter>().Select(p => p.Definition.Name));
            list.AddRange(instanceNames.Distinct().Where(n => n != "Family" && n != "Type").OrderBy(n => n, StringComparer.Ordinal).Select(n => new SchedulableField(ScheduleFieldType.Instance, n)));
            list.AddRange(typeNames.Distinct().Where(n => !list.Any(f => f.name == n)).OrderBy(n => n, StringComparer.Ordinal).Select(n => new SchedulableField(ScheduleFieldType.ElementType, n)));
            return list;
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            // Any schedulable field is taken without checking that it belongs to this schedule's
            // category, unlike Revit, which throws for a field it cannot add.
            owner.Modify();
            ScheduleField f = new ScheduleField(this, new ScheduleFieldId(nextFieldId++), schedulableField);
            fields.Add(f);
            return f;
        }

        public void AddFilter(ScheduleFilter filter)
        {
            if (Field(filter.FieldId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter's field is not in the schedule.");
            owner.Modify();
            filters.Add(filter);
        }

        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            if (Field(sortGroupField.FieldId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The sort field is not in the schedule.");
            owner.Modify();
            sortGroupFields.Add(sortGroupField);
        }

        internal ScheduleField Field(ScheduleFieldId id) => fields.FirstOrDefault(f => f.FieldId.IntegerValue == id.IntegerValue);

        internal IEnumerable<Element> Elements() => owner.Document.AllElements.Where(e => !(e is ElementType) && !e.ViewSpecific && e.Category != null && e.Category.Id == categoryId);

        /// <summary>The data rows: one per element passing the filters, sorted; when not itemized, elements with the same
        /// sort/group values share one row (Count gives how many; other columns show a value only when all agree).</summary>
        internal List<List<string>> Rows()
        {
            List<List<string>> rows = Elements()
                .Select(e => fields.Select(f => f.ValueOf(e)).ToList())
                .Where(r => filters.All(flt => flt.Passes(r[fields.IndexOf(Field(flt.FieldId))])))
                .ToList();
            List<int> keys = sortGroupFields.Select(s => fields.IndexOf(Field(s.FieldId))).ToList();
            rows.Sort((a, b) =>
            {
                foreach (int k in keys)
                {
                    int c = CompareValues(a[k], b[k]);
                    if (c != 0) return c;
                }
                return 0;
            });
            if (itemized) return rows;
            return rows.GroupBy(r => string.Join("\u0001", keys.Select(k => r[k])))
                .Select(g => fields.Select((f, i) => f.schedulable.FieldType == ScheduleFieldType.Count
                    ? g.Count().ToString(CultureInfo.InvariantCulture)
                    : g.Select(r => r[i]).Distinct().Count() == 1 ? g.First()[i] : "").ToList())
                .ToList();
        }

        private static int CompareValues(string a, string b)
        {
            bool na = double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double x);
            bool nb = double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out double y);
            return na && nb ? x.CompareTo(y) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        object ISnapshotState.CloneState()
        {
            ScheduleDefinition copy = (ScheduleDefinition)MemberwiseClone();
            copy.fields = fields.Select(f => f.Copy(copy)).ToList();
            copy.filters = filters.ToList();
            copy.sortGroupFields = sortGroupFields.ToList();
            return copy;
        }
    }
}
