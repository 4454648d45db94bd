// Stand-in for Revit's FilteredElementCollector (Revit cannot be had here): filters a document's elements, or
// those a view shows, or a given set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document document;
        private readonly List<ElementFilter> filters = new List<ElementFilter>();
        private readonly Func<IEnumerable<Element>> source;

        public FilteredElementCollector(Document document)
        {
            this.document = document;
            source = () => document.AllElements;
        }

        /// <summary>The elements the view shows (its own annotation, model elements in its range, not hidden).</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            this.document = document;
            View view = document.GetElement(viewId) as View;
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            source = () => document.AllElements.Where(view.ShowsElement);
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            this.document = document;
            List<ElementId> ids = elementIds.ToList();
            source = () => ids.Select(document.GetElement).Where(e => e != null);
        }

        private FilteredElementCollector Add(ElementFilter f) { filters.Add(f); return this; }

        public FilteredElementCollector OfClass(Type type) => Add(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Add(new ElementCategoryFilter(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Add(new ElementCategoryFilter(categoryId));
        public FilteredElementCollector WhereElementIsElementType() => Add(new ElementIsElementTypeFilter(false));
        public FilteredElementCollector WhereElementIsNotElementType() => Add(new ElementIsElementTypeFilter(true));
        public FilteredElementCollector WhereElementIsViewIndependent() => Add(new ElementOwnerViewFilter(ElementId.InvalidElementId));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Add(filter);
        public FilteredElementCollector OwnedByView(ElementId viewId) => Add(new ElementOwnerViewFilter(viewId));
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) => Add(new ExclusionFilter(ids));
        /// <summary>
        /// This stub passes only CurveElement instances, whereas Revit's curve-driven filter passes
        /// elements whose location is a curve, such as walls.
        /// </summary>
        public FilteredElementCollector WhereElementIsCurveDriven() => Add(new ElementClassFilter(typeof(CurveElement)));
        /// <summary>
        /// Builds a new collector from a fixed id set and leaves this one unchanged, whereas
        /// Revit's UnionWith and IntersectWith modify this collector and return it.
        /// </summary>
        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            List<Element> mine = this.ToList();
            HashSet<ElementId> ids = new HashSet<ElementId>(mine.Select(e => e.Id).Concat(other.Select(e => e.Id)));
            return new FilteredElementCollector(document, ids);
        }
        public FilteredElementCollector IntersectWith(FilteredElementCollector other)
        {
            HashSet<ElementId> theirs = new HashSet<ElementId>(other.Select(e => e.Id));
            return new FilteredElementCollector(document, this.Select(e => e.Id).Where(theirs.Contains).ToList());
        }

        /// <summary>
        /// With no filter added, this yields every element of the source, whereas Revit throws when
        /// elements are taken from a collector that has no filter applied.
        /// </summary>
        private IEnumerable<Element> Run() => source().Where(e => !e.deleted && filters.All(f => f.Passes(e)));

        public IList<Element> ToElements() => Run().ToList();
        public ICollection<ElementId> ToElementIds() => Run().Select(e => e.Id).ToList();
        public Element FirstElement() => Run().FirstOrDefault();
        public ElementId FirstElementId() => Run().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => Run().Count();
        public FilteredElementIdIterator GetElementIdIterator() => new FilteredElementIdIterator(Run().Select(e => e.Id).ToList());
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(Run().ToList());

        public IEnumerator<Element> GetEnumerator() => Run().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class FilteredElementIdIterator : IEnumerator<ElementId>
    {
        private readonly IEnumerator<ElementId> inner;
        internal FilteredElementIdIterator(List<ElementId> ids) { inner = ids.GetEnumerator(); }
        public ElementId Current => inner.Current;
        object IEnumerator.Current => inner.Current;
        public bool MoveNext() => inner.MoveNext();
        public void Reset() => inner.Reset();
        public void Dispose() { }
    }

    public class FilteredElementIterator : IEnumerator<Element>
    {
        private readonly IEnumerator<Element> inner;
        internal FilteredElementIterator(List<Element> items) { inner = items.GetEnumerator(); }
        public Element Current => inner.Current;
        object IEnumerator.Current => inner.Current;
        public bool MoveNext() => inner.MoveNext();
        public void Reset() => inner.Reset();
        public void Dispose() { }
    }
}
