// Stand-in for Revit's extensible storage (Revit cannot be had here): schemas registered for the session,
// fields, and entities that elements store and return.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> registry = new Dictionary<Guid, Schema>();
        internal readonly List<Field> fields = new List<Field>();

        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; }
        public string SchemaName { get; internal set; } = "";
        public string VendorId { get; internal set; } = "";
        public string Documentation { get; internal set; } = "";
        public AccessLevel ReadAccessLevel { get; internal set; } = AccessLevel.Public;
        public AccessLevel WriteAccessLevel { get; internal set; } = AccessLevel.Public;
        /// <summary>
        /// The schema always reports itself valid in this stub, whereas Revit's IsValidObject turns
        /// false once the object is no longer valid.
        /// </summary>
        public bool IsValidObject => true;

        public static Schema Lookup(Guid guid)
        {
            lock (registry) return registry.TryGetValue(guid, out Schema s) ? s : null;
        }

        public static IList<Schema> ListSchemas()
        {
            lock (registry) return registry.Values.ToList();
        }

        internal static Schema Register(Schema s)
        {
            lock (registry)
            {
                if (registry.ContainsKey(s.GUID)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                registry[s.GUID] = s;
                return s;
            }
        }

        public Field GetField(string fieldName) => fields.FirstOrDefault(f => f.FieldName == fieldName);
        public IList<Field> ListFields() => fields.ToList();
        /// <summary>
        /// Both access checks give true in this stub, whatever the read and write access levels and
        /// vendor id, unlike Revit, which grants access only to the add-in those levels allow.
        /// </summary>
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;
    }

    public class SchemaBuilder
    {
        private readonly Schema schema;
        private bool finished;

        public SchemaBuilder(Guid guid) { schema = new Schema(guid); }

        public static bool GUIDIsValid(Guid guid) => guid != Guid.Empty;
        public static bool VendorIdIsValid(string vendorId) => !string.IsNullOrEmpty(vendorId);
        public static bool AcceptableName(string name) => !string.IsNullOrEmpty(name) && char.IsLetter(name[0]) && name.All(c => char.IsLetterOrDigit(c) || c == '_');

        public SchemaBuilder SetSchemaName(string name)
        {
            if (!AcceptableName(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The schema name is not acceptable.");
            schema.SchemaName = name; return this;
        }
        public SchemaBuilder SetVendorId(string vendorId) { schema.VendorId = vendorId; return this; }
        public SchemaBuilder SetDocumentation(string text) { schema.Documentation = text; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { schema.ReadAccessLevel = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { schema.WriteAccessLevel = level; return this; }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(fieldName, ContainerType.Simple, fieldType, null);
        public FieldBuilder AddArrayField(string fieldName, Type fieldType) => Add(fieldName, ContainerType.Array, fieldType, null);
        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => Add(fieldName, ContainerType.Map, valueType, keyType);

        private FieldBuilder Add(string name, ContainerType container, Type valueType, Type keyType)
        {
            if (!AcceptableName(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field name is not acceptable.");
            Field f = new Field(schema, name, container, valueType, keyType);
            schema.fields.Add(f);
            return new FieldBuilder(f);
        }

        public bool Ready() => !finished && !string.IsNullOrEmpty(schema.SchemaName);

        public Schema Finish()
        {
            if (string.IsNullOrEmpty(schema.SchemaName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no name.");
            finished = true;
            return Schema.Register(schema);
        }
    }

    public enum ContainerType { Simple = 0, Array = 1, Map = 2 }

    public class Field
    {
        internal Field(Schema schema, string name, ContainerType container, Type valueType, Type keyType)
        {
            Schema = schema; FieldName = name; ContainerType = container; ValueType = valueType; KeyType = keyType;
        }

        public Schema Schema { get; }
        public string FieldName { get; }
        public ContainerType ContainerType { get; }
        public Type ValueType { get; }
        public Type KeyType { get; }
        public string Documentation { get; internal set; } = "";
        /// <summary>
        /// This is always null in this stub; in Revit it gives the sub-schema of an entity field.
        /// </summary>
        public Schema SubSchema => null;
    }

    public class FieldBuilder
    {
        private readonly Field field;
        internal FieldBuilder(Field field) { this.field = field; }
        public FieldBuilder SetDocumentation(string text) { field.Documentation = text; return this; }
        /// <summary>
        /// The spec is ignored in this stub, whereas Revit records it as the field's spec.
        /// </summary>
        public FieldBuilder SetSpec(ForgeTypeId spec) => this;
        /// <summary>
        /// The GUID is ignored in this stub, whereas Revit records it as the sub-schema of an
        /// entity field.
        /// </summary>
        public FieldBuilder SetSubSchemaGUID(Guid guid) => this;
    }

    public class Entity
    {
        private readonly Schema schema;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { this.schema = schema ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("schema"); }
        public Entity(Guid schemaGuid) : this(Schema.Lookup(schemaGuid)) { }

        public Schema Schema => schema;
        public Guid SchemaGUID => schema != null ? schema.GUID : Guid.Empty;
        public bool IsValid() => schema != null;
        /// <summary>
        /// The entity always reports itself valid here, unlike Revit's IsValidObject.
        /// </summary>
        public bool IsValidObject => true;

        internal Entity Copy()
        {
            Entity e = schema == null ? new Entity() : new Entity(schema);
            foreach (var kv in values) e.values[kv.Key] = CopyValue(kv.Value);
            return e;
        }

        private static object CopyValue(object v)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            Type t = v.GetType();
            if (t.IsGenericType && v is System.Collections.ICollection) return Activator.CreateInstance(t, v);
            return v;
        }

        private Field Check(Field field)
        {
            if (schema == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            if (field == null || field.Schema != schema) throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to this entity's schema.");
            return field;
        }

        public void Set<FieldType>(Field field, FieldType value)
        {
            Check(field);
            Type expected = field.ContainerType == ContainerType.Simple ? field.ValueType : null;
            if (expected != null && expected != typeof(FieldType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field type does not match.");
            values[field.FieldName] = CopyValue(value);
        }

        /// <summary>
        /// The unit is ignored and the value stored as given in this stub, whereas Revit converts
        /// it from that unit to internal units.
        /// </summary>
        public void Set<FieldType>(Field field, FieldType value, ForgeTypeId unitTypeId) => Set(field, value);
        public void Set<FieldType>(string fieldName, FieldType value) => Set(schema?.GetField(fieldName), value);
        public void Set<FieldType>(string fieldName, FieldType value, ForgeTypeId unitTypeId) => Set(schema?.GetField(fieldName), value);

        public FieldType Get<FieldType>(Field field)
        {
            Check(field);
            if (values.TryGetValue(field.FieldName, out object v) && v is FieldType ft) return (FieldType)CopyValue(ft);
            if (typeof(FieldType) == typeof(string)) return (FieldType)(object)"";
            if (field.ContainerType != ContainerType.Simple && !typeof(FieldType).IsValueType) return (FieldType)Activator.CreateInstance(typeof(FieldType));
            if (typeof(FieldType) == typeof(ElementId)) return (FieldType)(object)ElementId.InvalidElementId;
            return default(FieldType);
        }

        /// <summary>
        /// The unit is ignored in this stub, whereas Revit converts the stored value to that unit.
        /// </summary>
        public FieldType Get<FieldType>(Field field, ForgeTypeId unitTypeId) => Get<FieldType>(field);
        public FieldType Get<FieldType>(string fieldName) => Get<FieldType>(schema?.GetField(fieldName));
        public FieldType Get<FieldType>(string fieldName, ForgeTypeId unitTypeId) => Get<FieldType>(schema?.GetField(fieldName));

        public void Clear(Field field) { Check(field); values.Remove(field.FieldName); }
    }

    public class DataStorage : Element
    {
        internal DataStorage(Document d) : base(d) { }

        public static DataStorage Create(Document document) => document.AddElement(new DataStorage(document));
    }
}
