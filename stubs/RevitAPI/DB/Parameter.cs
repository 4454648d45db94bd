// Stand-in for Revit's Parameter, Definition and parameter sets (Revit cannot be had here): a view onto a
// value an element stores or computes from its own state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public class Parameter : APIObject
    {
        internal sealed class Def
        {
            public string Name;
            public BuiltInParameter BuiltIn = BuiltInParameter.INVALID;
            public StorageType? Storage;
            public Func<Element, object> Getter;
            public Action<Element, object> Setter;
            public bool ReadOnly;
            public Guid Guid = Guid.Empty;

            public static Def Stored(string name, BuiltInParameter bip, StorageType? storage, bool readOnly = false) =>
                new Def { Name = name, BuiltIn = bip, Storage = storage, ReadOnly = readOnly };
        }

        private readonly Element owner;
        private readonly Def def;

        internal Parameter(Element owner, Def def) { this.owner = owner; this.def = def; }

        public Element Element => owner;
        public Definition Definition => new InternalDefinition(def.Name, def.BuiltIn);
        /// <summary>
        /// A definition with no built-in value gets its id from the hash of its name. On runtimes
        /// with randomized string hashing, such as .NET Core, that id can differ between runs,
        /// unlike Revit's ids.
        /// </summary>
        public ElementId Id => def.BuiltIn != BuiltInParameter.INVALID ? new ElementId(def.BuiltIn) : new ElementId(Math.Abs(def.Name.GetHashCode()) % 1000000 + 1);
        public bool IsShared => def.Guid != Guid.Empty;
        public Guid GUID => def.Guid;
        public new bool IsReadOnly => def.ReadOnly;
        public bool UserModifiable => !def.ReadOnly;
        public bool HasValue => RawValue != null;

        internal object RawValue => def.Getter != null ? def.Getter(owner) : (owner.values.TryGetValue(def.Name, out object v) ? v : null);

        public StorageType StorageType
        {
            get
            {
                if (def.Storage.HasValue) return def.Storage.Value;
                object v = RawValue;
                if (v is string) return StorageType.String;
                if (v is double || v is float) return StorageType.Double;
                if (v is int || v is long || v is bool) return StorageType.Integer;
                if (v is ElementId) return StorageType.ElementId;
                return StorageType.String;
            }
        }

        public string AsString()
        {
            object v = RawValue;
            if (StorageType != StorageType.String) return null;
            return v as string ?? (v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        public double AsDouble()
        {
            object v = RawValue;
            if (v is double d) return d;
            if (v is int i) return i;
            if (v is long l) return l;
            return 0;
        }

        public int AsInteger()
        {
            object v = RawValue;
            if (v is int i) return i;
            if (v is long l) return (int)l;
            if (v is bool b) return b ? 1 : 0;
            if (v is double d) return (int)d;
            return 0;
        }

        public ElementId AsElementId() => RawValue as ElementId ?? ElementId.InvalidElementId;

        /// <summary>The value as the user sees it: lengths in millimetres (the project unit), ids as names.</summary>
        public string AsValueString()
        {
            object v = RawValue;
            switch (StorageType)
            {
                // Every double is shown as millimetres rounded to one decimal, whatever its spec,
                // so 1.0 foot gives "304.8". Revit formats each value by its own spec and the
                // project's units.
                case StorageType.Double: return Math.Round(AsDouble() * 304.8, 1).ToString("0.#", CultureInfo.InvariantCulture);
                case StorageType.Integer: return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    Element e = owner.Document?.GetElement(AsElementId());
                    return e == null ? "" : e.Name;
                default: return v as string ?? "";
            }
        }

        /// <summary>
        /// The options are ignored here, unlike Revit.
        /// </summary>
        public string AsValueString(FormatOptions options) => AsValueString();

        private bool Write(object value)
        {
            if (def.ReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            owner.Modify();
            if (def.Setter != null) def.Setter(owner, value);
            else owner.values[def.Name] = value;
            owner.OnGeometryChanged();
            return true;
        }

        public bool Set(string value) => StorageType == StorageType.String && Write(value);
        public bool Set(double value) => StorageType == StorageType.Double ? Write(value) : StorageType == StorageType.Integer && Write((int)value);
        public bool Set(int value) => StorageType == StorageType.Integer ? Write(value) : StorageType == StorageType.Double && Write((double)value);
        public bool Set(ElementId value) => StorageType == StorageType.ElementId && Write(value);
        public bool SetValueString(string text)
        {
            // Text is read as a bare millimetre number, so "1200" is stored as about 3.937 feet.
            // Revit parses it with the project's units for the parameter's spec.
            if (StorageType == StorageType.Double && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double mm)) return Write(mm / 304.8);
            if (StorageType == StorageType.Integer && int.TryParse(text, out int i)) return Write(i);
            if (StorageType == StorageType.String) return Write(text);
            return false;
        }

        public bool ClearValue() => Write(null);
        /// <summary>
        /// This is fixed at millimetres here, whereas Revit returns the parameter's own unit.
        /// </summary>
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.Millimeters;
    }

    public abstract class Definition
    {
        protected Definition(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// Every definition reports a text spec and the data group here, unlike Revit, where these
        /// follow the parameter.
        /// </summary>
        public virtual ForgeTypeId GetDataType() => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        public ForgeTypeId GetGroupTypeId() => new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public ParameterType ParameterType => ParameterType.Text;
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter bip) : base(name) { BuiltInParameter = bip; }
        public BuiltInParameter BuiltInParameter { get; }
        public bool Visible => true;
    }

    public enum ParameterType { Invalid = 0, Text = 1, Integer = 2, Number = 3, Length = 4, YesNo = 10 }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> items = new List<Parameter>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public bool Insert(Parameter p) { items.Add(p); return true; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public ParameterSetIterator ForwardIterator() => new ParameterSetIterator(items);
    }

    public class ParameterSetIterator : IEnumerator
    {
        private readonly IEnumerator inner;
        internal ParameterSetIterator(List<Parameter> items) { inner = items.GetEnumerator(); }
        public object Current => inner.Current;
        public bool MoveNext() => inner.MoveNext();
        public void Reset() => inner.Reset();
    }

    public class ParameterMap : IEnumerable
    {
        private readonly Dictionary<string, Parameter> items = new Dictionary<string, Parameter>();
        public int Size => items.Count;
        public bool Contains(string key) => items.ContainsKey(key);
        public Parameter get_Item(string key) => items.TryGetValue(key, out Parameter p) ? p : null;
        public bool Insert(string key, Parameter p) { items[key] = p; return true; }
        public IEnumerator GetEnumerator() => items.Values.GetEnumerator();
    }

    public class FormatOptions
    {
        public FormatOptions() { }
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        public ForgeTypeId UnitTypeId { get; set; }
        public double Accuracy { get; set; } = 1;
        public bool UseDefault { get; set; } = true;
        public ForgeTypeId GetUnitTypeId() => UnitTypeId ?? Autodesk.Revit.DB.UnitTypeId.Millimeters;
    }
}
