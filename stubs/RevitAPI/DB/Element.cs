// Stand-in for Revit's Element (Revit cannot be had here): identity, name, category, parameters,
// location, bounding box, geometry and extensible-storage entities of an element in a Document.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        internal string name = "";
        internal Category category;
        internal ElementId typeId = ElementId.InvalidElementId;
        internal ElementId levelId = ElementId.InvalidElementId;
        internal ElementId ownerViewId = ElementId.InvalidElementId;
        internal Location location;
        internal bool pinned;
        internal bool deleted;
        internal Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
        internal Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        internal HashSet<long> joinedIds = new HashSet<long>();

        /// <summary>Parameters the element has; computed ones read and write its own state.</summary>
        internal Dictionary<string, Parameter.Def> paramDefs = new Dictionary<string, Parameter.Def>(StringComparer.Ordinal);

        protected Element(Document document) { Document = document; }

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Built from the element id alone, not the GUID-based form Revit gives, so two documents
        /// can give the same value, as each starts counting ids at 1000.
        /// </summary>
        public string UniqueId => "stand-in-" + Id.Value.ToString("x8");
        public bool IsValidObject => !deleted && Document != null;

        public virtual string Name
        {
            get => name;
            set { Document?.OnModify(this); name = value ?? ""; }
        }

        public Category Category => category;
        public ElementId LevelId => levelId;
        public ElementId OwnerViewId => ownerViewId;
        public bool ViewSpecific => ownerViewId != ElementId.InvalidElementId;
        public virtual Location Location => location;
        public bool Pinned { get => pinned; set { Document?.OnModify(this); pinned = value; } }
        /// <summary>
        /// GroupId, WorksetId, DesignOption and CreatedPhaseId are fixed in this stub for every
        /// element; Revit reports the element's actual group, workset, design option and phase.
        /// </summary>
        public ElementId GroupId => ElementId.InvalidElementId;
        public WorksetId WorksetId => WorksetId.InvalidWorksetId;
        public DesignOption DesignOption => null;
        public ElementId CreatedPhaseId => ElementId.InvalidElementId;

        public virtual ElementId GetTypeId() => typeId;

        public virtual ElementId ChangeTypeId(ElementId newTypeId)
        {
            Document.OnModify(this);
            typeId = newTypeId;
            OnGeometryChanged();
            return typeId;
        }

        public bool IsHidden(View view) => view != null && view.IsElementHiddenInView(this);
        /// <summary>
        /// Ignores the view and excludes only views and types; Revit checks whether this element
        /// can be hidden in that view.
        /// </summary>
        public virtual bool CanBeHidden(View view) => !(this is View) && !(this is ElementType);

        // ---- parameters ----
        public ParameterSet Parameters
        {
            get
            {
                ParameterSet set = new ParameterSet();
                foreach (string key in paramDefs.Keys.Union(values.Keys).ToList())
                {
                    Parameter p = LookupParameter(key);
                    if (p != null) set.Insert(p);
                }
                return set;
            }
        }

        /// <summary>
        /// Order follows the parameter set, not the properties-palette order Revit gives.
        /// </summary>
        public IList<Parameter> GetOrderedParameters() => Parameters.Cast<Parameter>().ToList();
        public ParameterMap ParametersMap
        {
            get
            {
                ParameterMap map = new ParameterMap();
                foreach (Parameter p in Parameters) map.Insert(p.Definition.Name, p);
                return map;
            }
        }

        public Parameter LookupParameter(string parameterName)
        {
            if (string.IsNullOrEmpty(parameterName)) return null;
            if (paramDefs.TryGetValue(parameterName, out Parameter.Def def)) return new Parameter(this, def);
            if (Document?.ParameterBindings.DefinitionsFor(this).FirstOrDefault(d => d.Name == parameterName) is Definition bound) return BoundParameter(bound);
            if (values.ContainsKey(parameterName)) return new Parameter(this, Parameter.Def.Stored(parameterName, BuiltInParameterNames.BuiltInFor(parameterName), null));
            return null;
        }

        /// <summary>A parameter bound to the element's category: stored on the element, typed by its definition.</summary>
        private Parameter BoundParameter(Definition bound)
        {
            ExternalDefinition ext = bound as ExternalDefinition;
            Parameter.Def def = Parameter.Def.Stored(bound.Name, BuiltInParameter.INVALID, ext?.StorageType ?? StorageType.String);
            if (ext != null) def.Guid = ext.GUID;
            return new Parameter(this, def);
        }

        public IList<Parameter> GetParameters(string parameterName)
        {
            Parameter p = LookupParameter(parameterName);
            // Gives at most one parameter, while Revit returns every parameter with that name.
            return p == null ? new List<Parameter>() : new List<Parameter> { p };
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            string key = BuiltInParameterNames.NameOf(parameterId);
            return LookupParameter(key);
        }

        public Parameter get_Parameter(Guid guid)
        {
            foreach (var def in paramDefs.Values)
                if (def.Guid == guid) return new Parameter(this, def);
            SharedParameterElement spe = Document?.AllElements.OfType<SharedParameterElement>().FirstOrDefault(x => x.GuidValue == guid);
            return spe == null ? null : LookupParameter(spe.Name);
        }

        public Parameter get_Parameter(Definition definition) => definition == null ? null : LookupParameter(definition.Name);

        /// <summary>Declares a parameter stored on the element; its value lives in the element's value table.</summary>
        internal void DeclareStored(string name, StorageType storage, object initial = null, bool readOnly = false)
        {
            paramDefs[name] = Parameter.Def.Stored(name, BuiltInParameterNames.BuiltInFor(name), storage, readOnly);
            if (initial != null && !values.ContainsKey(name)) values[name] = initial;
        }

        internal void DeclareStored(BuiltInParameter bip, StorageType storage, object initial = null, bool readOnly = false) =>
            DeclareStored(BuiltInParameterNames.NameOf(bip), storage, initial, readOnly);

        /// <summary>Declares a parameter computed from (and written to) the element's own state. The delegates take
        /// the element, so a copied element (a duplicated type) reads its own state.</summary>
        internal void DeclareComputed<T>(BuiltInParameter bip, StorageType storage, Func<T, object> get, Action<T, object> set = null) where T : Element =>
            DeclareComputed(BuiltInParameterNames.NameOf(bip), storage, get, set);

        internal void DeclareComputed<T>(string name, StorageType storage, Func<T, object> get, Action<T, object> set = null) where T : Element
        {
            paramDefs[name] = new Parameter.Def
            {
                Name = name,
                BuiltIn = BuiltInParameterNames.BuiltInFor(name),
                Storage = storage,
                Getter = e => get((T)e),
                Setter = set == null ? null : (Action<Element, object>)((e, v) => set((T)e, v)),
                ReadOnly = set == null
            };
        }

        /// <summary>Reads a stored value by parameter name, for the stand-in's own computations.</summary>
        internal T GetValue<T>(string key, T fallback)
        {
            Parameter p = LookupParameter(key);
            if (p == null) return fallback;
            object v = p.RawValue;
            if (v == null) return fallback;
            try { return (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        // ---- geometry ----
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;

        public GeometryElement get_Geometry(Options options)
        {
            GeometryElement g = BuildGeometry(options ?? new Options());
            return g;
        }

        internal virtual GeometryElement BuildGeometry(Options options) => null;

        /// <summary>The face or edge of the element's geometry that a reference names.</summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference == null) return null;
            foreach (Solid solid in Solids())
            {
                Face face = solid.faces.FirstOrDefault(f => f.reference != null && f.reference.token == reference.token);
                if (face != null) return face;
                Edge edge = solid.edges.FirstOrDefault(e => e.Reference.token == reference.token);
                if (edge != null) return edge;
            }
            return null;
        }

        /// <summary>The reference a token names in the element's current geometry, or null when it is gone.</summary>
        internal virtual Reference FindReference(string token)
        {
            GeometryObject g = GetGeometryObjectFromReference(new Reference(Id, token, ElementReferenceType.REFERENCE_TYPE_NONE));
            return g is Face f ? f.reference : g is Edge e ? e.Reference : null;
        }

        internal IEnumerable<Solid> Solids()
        {
            GeometryElement g = BuildGeometry(new Options { ComputeReferences = true });
            if (g == null) yield break;
            foreach (GeometryObject o in g)
            {
                if (o is Solid s) yield return s;
                else if (o is GeometryInstance gi)
                    foreach (GeometryObject io in gi.GetInstanceGeometry()) if (io is Solid s2) yield return s2;
            }
        }

        /// <summary>Called when the element's shape changes, so dependants (hosted openings, dimensions) can follow.</summary>
        internal virtual void OnGeometryChanged() { }

        public virtual ICollection<ElementId> GetDependentElements(ElementFilter filter)
        {
            List<ElementId> ids = new List<ElementId>();
            foreach (Element e in Document.AllElements)
            {
                if (e.IsDependentOn(this) && (filter == null || filter.Passes(e))) ids.Add(e.Id);
            }
            return ids;
        }

        internal virtual bool IsDependentOn(Element other) => false;

        /// <summary>
        /// ArePhasesModifiable is always true, and GetMaterialIds and GetMonitoredLinkElementIds
        /// always give empty lists, ignoring the argument; Revit answers from the element.
        /// </summary>
        public bool ArePhasesModifiable() => true;
        public IList<ElementId> GetMaterialIds(bool returnPaintMaterials) => new List<ElementId>();
        public ICollection<ElementId> GetMonitoredLinkElementIds() => new List<ElementId>();

        // ---- extensible storage ----
        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("schema");
            return entities.TryGetValue(schema.GUID, out Entity e) ? e.Copy() : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            Document.OnModify(this);
            entities[entity.SchemaGUID] = entity.Copy();
        }

        public bool DeleteEntity(Schema schema)
        {
            Document.OnModify(this);
            return entities.Remove(schema.GUID);
        }

        public IList<Guid> GetEntitySchemaGuids() => entities.Keys.ToList();

        /// <summary>Every change to an element's state goes through here first (see Document.OnModify).</summary>
        internal void Modify() => Document?.OnModify(this);

        /// <summary>
        /// Empty body: nothing is released, unlike Revit's Dispose.
        /// </summary>
        public virtual void Dispose() { }

        public override string ToString() => GetType().Name + " " + Id + " '" + name + "'";

        // ---- transaction snapshots ----
        /// <summary>A copy of the element's state, with its collections copied, for rolling a transaction back.</summary>
        internal Element CaptureState()
        {
            Element copy = (Element)MemberwiseClone();
            foreach (FieldInfo f in AllFields(GetType()))
            {
                object v = f.GetValue(this);
                if (v == null || v is string || v is Array) continue;
                Type t = v.GetType();
                if (t.IsGenericType && (v is System.Collections.ICollection) && t.GetConstructors().Any(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsGenericType))
                {
                    PropertyInfo comparer = t.GetProperty("Comparer");
                    object cloned = comparer != null ? Activator.CreateInstance(t, v, comparer.GetValue(v)) : Activator.CreateInstance(t, v);
                    f.SetValue(copy, cloned);
                }
                else if (v is ISnapshotState state)
                {
                    f.SetValue(copy, state.CloneState());
                }
                else if (v is Location loc)
                {
                    Location lc = (Location)loc.GetType().GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(loc, null);
                    f.SetValue(copy, lc);
                }
            }
            return copy;
        }

        internal void RestoreState(Element snapshot)
        {
            foreach (FieldInfo f in AllFields(GetType()))
            {
                object v = f.GetValue(snapshot);
                if (v is Location loc)
                {
                    Location live = (Location)f.GetValue(this);
                    if (live != null && live.GetType() == loc.GetType())
                    {
                        foreach (FieldInfo lf in AllFields(loc.GetType())) lf.SetValue(live, lf.GetValue(loc));
                        continue;
                    }
                }
                f.SetValue(this, v);
            }
        }

        private static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        internal static List<FieldInfo> AllFields(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out List<FieldInfo> list)) return list;
                list = new List<FieldInfo>();
                for (Type x = t; x != null && x != typeof(object); x = x.BaseType)
                    list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[t] = list;
                return list;
            }
        }
    }

    /// <summary>Mutable state an element holds by reference; a transaction snapshot copies it.</summary>
    internal interface ISnapshotState
    {
        object CloneState();
    }

    public class WorksetId
    {
        public static readonly WorksetId InvalidWorksetId = new WorksetId(-1);
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
    }

    public class DesignOption : Element
    {
        internal DesignOption(Document d) : base(d) { }
    }
}
