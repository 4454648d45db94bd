// Stand-in for Revit's Category, Categories and Settings (Revit cannot be had here): the document's categories,
// their ids (the built-in category values) and subcategories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }

    public class Category : APIObject
    {
        internal readonly Document document;
        internal readonly Dictionary<string, Category> subcategories = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
        private static long nextSubId = 900000000;

        internal Category(Document document, BuiltInCategory bic, string name, Category parent, ElementId id)
        {
            this.document = document;
            BuiltInCategory = bic;
            Name = name;
            Parent = parent;
            Id = id;
            CategoryType = bic != BuiltInCategory.INVALID && BuiltInCategoryInfo.Model.Contains(bic) ? CategoryType.Model
                : parent != null ? parent.CategoryType : CategoryType.Annotation;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public Category Parent { get; }
        public CategoryType CategoryType { get; }
        public bool IsTagCategory => Name.EndsWith("Tags", StringComparison.Ordinal);
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model;
        public bool HasMaterialQuantities => CategoryType == CategoryType.Model;
        public bool CanAddSubcategory => Parent == null;
        /// <summary>
        /// Only walls, floors and roofs count as cuttable here, while in Revit many more model
        /// categories, such as doors, windows and columns, report IsCuttable as true.
        /// </summary>
        public bool IsCuttable => BuiltInCategory == BuiltInCategory.OST_Walls || BuiltInCategory == BuiltInCategory.OST_Floors || BuiltInCategory == BuiltInCategory.OST_Roofs;
        /// <summary>
        /// This is always true here, while Revit gives false for categories that it keeps out of
        /// its user interface.
        /// </summary>
        public bool IsVisibleInUI => true;
        /// <summary>
        /// This is always true here, whatever the view, while Revit gives false for categories
        /// whose visibility a view cannot control.
        /// </summary>
        public bool get_AllowsVisibilityControl(View view) => true;
        public bool get_Visible(View view) => view == null || !view.GetCategoryHidden(Id);
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public Material Material { get; set; }

        public CategoryNameMap SubCategories => new CategoryNameMap(subcategories.Values);

        private int? projectionWeight, cutWeight;
        public int? GetLineWeight(GraphicsStyleType type) => type == GraphicsStyleType.Cut ? cutWeight : projectionWeight;
        public void SetLineWeight(int weight, GraphicsStyleType type) { if (type == GraphicsStyleType.Cut) cutWeight = weight; else projectionWeight = weight; }
        /// <summary>
        /// This always gives InvalidElementId, and SetLinePatternId below drops its arguments, so a
        /// pattern set on a category is never read back. Revit stores the pattern and returns it.
        /// </summary>
        public ElementId GetLinePatternId(GraphicsStyleType type) => ElementId.InvalidElementId;
        public void SetLinePatternId(ElementId id, GraphicsStyleType type) { }

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type)
        {
            return document.AllElements.OfType<GraphicsStyle>().FirstOrDefault(g => g.GraphicsStyleCategory == this && g.GraphicStyleType == type)
                ?? document.Register(new GraphicsStyle(document, this, type));
        }

        internal Category AddSubcategory(string name)
        {
            if (subcategories.TryGetValue(name, out Category existing)) return existing;
            Category sub = new Category(document, BuiltInCategory.INVALID, name, this, new ElementId(System.Threading.Interlocked.Increment(ref nextSubId)));
            subcategories[name] = sub;
            return sub;
        }

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);
        public static Category GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.ById(categoryId);

        /// <summary>"lineStyles": [ "Wide Lines", "&lt;Invisible lines&gt;" ]: the project's line styles, subcategories of Lines.</summary>
        [Autodesk.Revit.Model.ModelSection("lineStyles", 15)]
        private static void ReadLineStyles(Autodesk.Revit.Model.ModelFile.Context ctx, Newtonsoft.Json.Linq.JToken t)
        {
            Category lines = ctx.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            foreach (Newtonsoft.Json.Linq.JToken name in t) lines.AddSubcategory((string)name);
        }

        public override bool Equals(object obj) => obj is Category c && c.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
        public override string ToString() => Name;
    }

    public class Categories : IEnumerable
    {
        private readonly Document document;
        private readonly Dictionary<BuiltInCategory, Category> byBic = new Dictionary<BuiltInCategory, Category>();

        internal Categories(Document document)
        {
            this.document = document;
            foreach (var kv in BuiltInCategoryInfo.Names)
                byBic[kv.Key] = new Category(document, kv.Key, kv.Value, null, new ElementId(kv.Key));
        }

        public int Size => byBic.Count;
        public bool IsEmpty => byBic.Count == 0;

        public Category get_Item(BuiltInCategory bic) => byBic.TryGetValue(bic, out Category c) ? c : null;
        [System.Runtime.CompilerServices.IndexerName("ItemOf")]
        public Category this[BuiltInCategory bic] => get_Item(bic);

        public Category get_Item(string name) => byBic.Values.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name) => get_Item(name) != null;

        internal Category ById(ElementId id)
        {
            if (id == null) return null;
            foreach (Category c in byBic.Values)
            {
                if (c.Id == id) return c;
                Category sub = c.subcategories.Values.FirstOrDefault(s => s.Id == id);
                if (sub != null) return sub;
            }
            return null;
        }

        public Category NewSubcategory(Category parentCategory, string name)
        {
            document.EnsureModifiable();
            // A name already used under the parent returns that subcategory here, where Revit
            // throws an ArgumentException.
            return parentCategory.AddSubcategory(name);
        }

        public IEnumerator GetEnumerator() => byBic.Values.GetEnumerator();
        public CategoryNameMapIterator ForwardIterator() => new CategoryNameMapIterator(byBic.Values);
    }

    public class CategoryNameMap : IEnumerable
    {
        private readonly List<Category> items;
        internal CategoryNameMap(IEnumerable<Category> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public bool Contains(string name) => items.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        public Category get_Item(string name) => items.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public CategoryNameMapIterator ForwardIterator() => new CategoryNameMapIterator(items);
    }

    public class CategoryNameMapIterator : IEnumerator
    {
        private readonly IEnumerator inner;
        internal CategoryNameMapIterator(IEnumerable<Category> items) { inner = items.ToList().GetEnumerator(); }
        public object Current => inner.Current;
        public bool MoveNext() => inner.MoveNext();
        public void Reset() => inner.Reset();
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> items = new List<Category>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public bool Insert(Category c) { if (items.Contains(c)) return false; items.Add(c); return true; }
        public bool Contains(Category c) => items.Contains(c);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }
        public Categories Categories { get; }
    }

    public enum GraphicsStyleType { Projection = 1, Cut = 2 }

    public class GraphicsStyle : Element
    {
        internal GraphicsStyle(Document d, Category category, GraphicsStyleType type) : base(d)
        {
            GraphicsStyleCategory = category;
            GraphicStyleType = type;
            name = category.Name;
            this.category = category.Parent ?? category;
        }

        public Category GraphicsStyleCategory { get; }
        public GraphicsStyleType GraphicStyleType { get; }
        public GraphicsStyleType GraphicsStyleType => GraphicStyleType;
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// This is always true here, and InvalidColorValue below is plain black, while in Revit
        /// InvalidColorValue reports IsValid as false.
        /// </summary>
        public bool IsValid => true;
        public static Color InvalidColorValue => new Color(0, 0, 0);
    }
}
