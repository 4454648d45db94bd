// Stand-in for Revit's element filters (Revit cannot be had here): class, category, type/instance, owner view,
// exclusion, level, bounding box and logical combinations.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter : IDisposable
    {
        internal bool inverted;
        internal abstract bool Test(Element e);
        public bool PassesFilter(Element e) => Passes(e);
        internal bool Passes(Element e) => Test(e) != inverted;
        public bool Inverted => inverted;
        /// <summary>
        /// Dispose does nothing in this stub, while a Revit filter wraps a native object that
        /// Dispose releases.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class ElementQuickFilter : ElementFilter { }
    public abstract class ElementSlowFilter : ElementFilter { }

    /// <summary>
    /// This stub accepts any Type, while Revit's ElementClassFilter throws for a class that has no
    /// native counterpart to match.
    /// </summary>
    public class ElementClassFilter : ElementQuickFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        public ElementClassFilter(Type type, bool inverted) { this.type = type; this.inverted = inverted; }
        internal override bool Test(Element e) => type.IsInstanceOfType(e);
    }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        private readonly ElementId categoryId;
        public ElementCategoryFilter(BuiltInCategory category) { categoryId = new ElementId(category); }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(category) { this.inverted = inverted; }
        public ElementCategoryFilter(ElementId categoryId) { this.categoryId = categoryId; }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : this(categoryId) { this.inverted = inverted; }
        public ElementId CategoryId => categoryId;
        internal override bool Test(Element e) => e.Category != null && e.Category.Id == categoryId;
    }

    public class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<long> ids;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { ids = new HashSet<long>(categories.Select(c => (long)c)); }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : this(categories) { this.inverted = inverted; }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { ids = new HashSet<long>(categoryIds.Select(c => c.Value)); }
        internal override bool Test(Element e) => e.Category != null && ids.Contains(e.Category.Id.Value);
    }

    public class ElementMulticlassFilter : ElementQuickFilter
    {
        private readonly List<Type> types;
        public ElementMulticlassFilter(IList<Type> types) { this.types = types.ToList(); }
        public ElementMulticlassFilter(IList<Type> types, bool inverted) : this(types) { this.inverted = inverted; }
        internal override bool Test(Element e) => types.Any(t => t.IsInstanceOfType(e));
    }

    public class ElementIsElementTypeFilter : ElementQuickFilter
    {
        public ElementIsElementTypeFilter() { }
        public ElementIsElementTypeFilter(bool inverted) { this.inverted = inverted; }
        internal override bool Test(Element e) => e is ElementType;
    }

    public class ElementOwnerViewFilter : ElementQuickFilter
    {
        private readonly ElementId viewId;
        public ElementOwnerViewFilter(ElementId viewId) { this.viewId = viewId; }
        public ElementOwnerViewFilter(ElementId viewId, bool inverted) : this(viewId) { this.inverted = inverted; }
        internal override bool Test(Element e) => e.OwnerViewId == viewId;
    }

    public class ExclusionFilter : ElementQuickFilter
    {
        private readonly HashSet<ElementId> ids;
        public ExclusionFilter(ICollection<ElementId> ids) { this.ids = new HashSet<ElementId>(ids); }
        internal override bool Test(Element e) => !ids.Contains(e.Id);
    }

    public class ElementIdSetFilter : ElementQuickFilter
    {
        private readonly HashSet<ElementId> ids;
        public ElementIdSetFilter(ICollection<ElementId> ids) { this.ids = new HashSet<ElementId>(ids); }
        internal override bool Test(Element e) => ids.Contains(e.Id);
    }

    /// <summary>
    /// This stub derives ElementLevelFilter from the quick filter base, while in Revit it is a slow
    /// filter.
    /// </summary>
    public class ElementLevelFilter : ElementQuickFilter
    {
        private readonly ElementId levelId;
        public ElementLevelFilter(ElementId levelId) { this.levelId = levelId; }
        public ElementLevelFilter(ElementId levelId, bool inverted) : this(levelId) { this.inverted = inverted; }
        internal override bool Test(Element e) => e.LevelId == levelId;
    }

    public class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        private readonly Outline outline;
        private readonly double tolerance;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) { this.outline = outline; this.tolerance = tolerance; }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0) { this.inverted = inverted; }
        internal override bool Test(Element e)
        {
            BoundingBoxXYZ b = e.get_BoundingBox(null);
            return b != null && outline.Intersects(new Outline(b.Min, b.Max), tolerance);
        }
    }

    public class BoundingBoxIsInsideFilter : ElementQuickFilter
    {
        private readonly Outline outline;
        public BoundingBoxIsInsideFilter(Outline outline) { this.outline = outline; }
        internal override bool Test(Element e)
        {
            BoundingBoxXYZ b = e.get_BoundingBox(null);
            return b != null && outline.Contains(b.Min, 1e-9) && outline.Contains(b.Max, 1e-9);
        }
    }

    public class BoundingBoxContainsPointFilter : ElementQuickFilter
    {
        private readonly XYZ point;
        private readonly double tolerance;
        public BoundingBoxContainsPointFilter(XYZ point) : this(point, 0) { }
        public BoundingBoxContainsPointFilter(XYZ point, double tolerance) { this.point = point; this.tolerance = tolerance; }
        internal override bool Test(Element e)
        {
            BoundingBoxXYZ b = e.get_BoundingBox(null);
            return b != null && new Outline(b.Min, b.Max).Contains(point, tolerance);
        }
    }

    public class FamilySymbolFilter : ElementQuickFilter
    {
        private readonly ElementId familyId;
        public FamilySymbolFilter(ElementId familyId) { this.familyId = familyId; }
        internal override bool Test(Element e) => e is FamilySymbol s && s.familyId == familyId;
    }

    public class FamilyInstanceFilter : ElementSlowFilter
    {
        private readonly ElementId symbolId;
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) { symbolId = familySymbolId; }
        internal override bool Test(Element e) => e is FamilyInstance f && f.GetTypeId() == symbolId;
    }

    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(ElementFilter a, ElementFilter b) : base(new List<ElementFilter> { a, b }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Test(Element e) => filters.Any(f => f.Passes(e));
    }

    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(ElementFilter a, ElementFilter b) : base(new List<ElementFilter> { a, b }) { }
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Test(Element e) => filters.All(f => f.Passes(e));
    }

    public abstract class ElementLogicalFilter : ElementFilter
    {
        internal readonly List<ElementFilter> filters;
        protected ElementLogicalFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }
        public IList<ElementFilter> GetFilters() => filters.ToList();
    }
}
