// Stand-in for Revit's parameter bindings (Revit cannot be had here): which parameter definitions are bound to
// which categories, as instance or type parameters.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class BindingMap : IEnumerable
    {
        private readonly Document document;
        internal readonly Dictionary<string, KeyValuePair<Definition, Binding>> bindings = new Dictionary<string, KeyValuePair<Definition, Binding>>();

        internal BindingMap(Document document) { this.document = document; }

        public int Size => bindings.Count;
        public bool IsEmpty => bindings.Count == 0;
        public bool Contains(Definition key) => key != null && bindings.ContainsKey(key.Name);
        public Binding get_Item(Definition key) => key != null && bindings.TryGetValue(key.Name, out var kv) ? kv.Value : null;

        public bool Insert(Definition key, Binding item)
        {
            document.EnsureModifiable();
            if (Contains(key)) return false;
            bindings[key.Name] = new KeyValuePair<Definition, Binding>(key, item);
            return true;
        }

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId) => Insert(key, item);
        public bool Insert(Definition key, Binding item, BuiltInParameterGroup parameterGroup) => Insert(key, item);

        public bool ReInsert(Definition key, Binding item)
        {
            document.EnsureModifiable();
            bindings[key.Name] = new KeyValuePair<Definition, Binding>(key, item);
            return true;
        }

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId) => ReInsert(key, item);
        public bool ReInsert(Definition key, Binding item, BuiltInParameterGroup parameterGroup) => ReInsert(key, item);

        public bool Remove(Definition key) { document.EnsureModifiable(); return bindings.Remove(key.Name); }

        /// <summary>The bound definitions that apply to an element's category.</summary>
        internal IEnumerable<Definition> DefinitionsFor(Element e) =>
            bindings.Values.Where(kv => e.Category != null && kv.Value.Categories.Cast<Category>().Any(c => c.Id == e.Category.Id)
                && ((kv.Value is InstanceBinding) != (e is ElementType))).Select(kv => kv.Key);

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(bindings.Values.ToList());
        public IEnumerator GetEnumerator() => bindings.Values.Select(kv => kv.Value).ToList().GetEnumerator();
    }

    public class DefinitionBindingMapIterator : IEnumerator
    {
        private readonly List<KeyValuePair<Definition, Binding>> items;
        private int index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { this.items = items; }
        public Definition Key => items[index].Key;
        public object Current => items[index].Value;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() => index = -1;
    }

    public abstract class Binding
    {
        protected Binding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding { public InstanceBinding() : base(new CategorySet()) { } public InstanceBinding(CategorySet categories) : base(categories) { } }
    public class TypeBinding : ElementBinding { public TypeBinding() : base(new CategorySet()) { } public TypeBinding(CategorySet categories) : base(categories) { } }
    public abstract class ElementBinding : Binding { protected ElementBinding(CategorySet categories) : base(categories) { } }

    /// <summary>A shared parameter known to the document, by GUID.</summary>
    public class SharedParameterElement : Element
    {
        internal SharedParameterElement(Document d, string name, System.Guid guid) : base(d) { this.name = name; GuidValue = guid; }
        public System.Guid GuidValue { get; }
        public static SharedParameterElement Lookup(Document document, System.Guid guid) => document.AllElements.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
    }
}
