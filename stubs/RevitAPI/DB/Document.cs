// Stand-in for Revit's Document (Revit cannot be had here): an in-memory model of elements opened from a JSON
// model file (see Model/ModelFile.cs). Changes need an open transaction; each open transaction, sub-transaction
// and group keeps the state of every element it changes, so a rollback restores it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document : IDisposable
    {
        private readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        private long nextId = 1000;
        private readonly List<Frame> frames = new List<Frame>();
        internal readonly List<FailureMessage> pendingFailures = new List<FailureMessage>();
        private readonly Dictionary<ElementTypeGroup, ElementId> defaultTypes = new Dictionary<ElementTypeGroup, ElementId>();

        /// <summary>One open transaction, sub-transaction or group: the state each changed element had when it opened.</summary>
        internal sealed class Frame
        {
            public object Owner;
            public readonly Dictionary<long, Element> Before = new Dictionary<long, Element>();
            public readonly Dictionary<long, Element> Live = new Dictionary<long, Element>();
            public readonly HashSet<long> Created = new HashSet<long>();
        }

        internal Document(Autodesk.Revit.ApplicationServices.Application application, string pathName)
        {
            Application = application;
            PathName = pathName ?? "";
            Title = string.IsNullOrEmpty(pathName) ? "Project1" : System.IO.Path.GetFileNameWithoutExtension(pathName);
            Create = new Autodesk.Revit.Creation.Document(this);
            Settings = new Settings(this);
            ParameterBindings = new BindingMap(this);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Settings Settings { get; }
        public BindingMap ParameterBindings { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; }
        /// <summary>
        /// These flags are fixed in this stub, so even a document opened by EditFamily reports
        /// false for IsFamilyDocument, unlike Revit.
        /// </summary>
        public bool IsFamilyDocument => false;
        public bool IsWorkshared => false;
        public bool IsLinked => false;
        public bool IsReadOnly => false;
        public bool IsModified { get; private set; }
        public bool IsModifiable => frames.Any(f => f.Owner is Transaction || f.Owner is SubTransaction);
        public ProjectInfo ProjectInformation => AllElements.OfType<ProjectInfo>().FirstOrDefault();
        public ProjectLocation ActiveProjectLocation => AllElements.OfType<ProjectLocation>().FirstOrDefault();
        /// <summary>
        /// Fixed to METRIC in this stub; Revit reports the document's own display unit system.
        /// </summary>
        public DisplayUnit DisplayUnitSystem => DisplayUnit.METRIC;

        /// <summary>The view the user works in; the UI document and the host set it.</summary>
        public View ActiveView { get; internal set; }

        internal IEnumerable<Element> AllElements => elements.Values.ToList();

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            return elements.TryGetValue(id.Value, out Element e) ? e : null;
        }

        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group)
        {
            if (defaultTypes.TryGetValue(group, out ElementId id) && GetElement(id) != null) return id;
            Element first = ElementTypeGroupInfo.Candidates(this, group).FirstOrDefault();
            return first != null ? first.Id : ElementId.InvalidElementId;
        }

        public void SetDefaultElementTypeId(ElementTypeGroup group, ElementId typeId) => defaultTypes[group] = typeId;
        /// <summary>
        /// Always InvalidElementId in this stub; Revit returns the default family type set for the
        /// category.
        /// </summary>
        public ElementId GetDefaultFamilyTypeId(ElementId categoryId) => ElementId.InvalidElementId;

        /// <summary>
        /// Returns new metric units on every call, not the document's own units as Revit does.
        /// </summary>
        public Units GetUnits() => new Units(UnitSystem.Metric);

        // ---- changes ----
        internal void EnsureModifiable()
        {
            if (!IsModifiable)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        /// <summary>Called before an element changes: every open frame keeps its state once.</summary>
        internal void OnModify(Element e)
        {
            EnsureModifiable();
            IsModified = true;
            foreach (Frame f in frames)
            {
                if (f.Created.Contains(e.Id.Value) || f.Before.ContainsKey(e.Id.Value)) continue;
                f.Before[e.Id.Value] = e.CaptureState();
                f.Live[e.Id.Value] = e;
            }
        }

        /// <summary>Adds a new element with the next id; the stand-in's creation methods call this.</summary>
        internal T AddElement<T>(T e) where T : Element
        {
            EnsureModifiable();
            return Register(e);
        }

        /// <summary>Adds an element without a transaction: used while a model file is read.</summary>
        internal T Register<T>(T e) where T : Element
        {
            e.Document = this;
            e.Id = new ElementId(nextId++);
            elements[e.Id.Value] = e;
            foreach (Frame f in frames) f.Created.Add(e.Id.Value);
            IsModified = true;
            return e;
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            EnsureModifiable();
            Element e = GetElement(elementId);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            List<ElementId> deleted = new List<ElementId>();
            DeleteRecursive(e, deleted);
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            EnsureModifiable();
            List<ElementId> deleted = new List<ElementId>();
            foreach (ElementId id in elementIds.ToList())
            {
                Element e = GetElement(id);
                if (e != null) DeleteRecursive(e, deleted);
            }
            return deleted;
        }

        private void DeleteRecursive(Element e, List<ElementId> deleted)
        {
            if (!elements.ContainsKey(e.Id.Value)) return;
            if (e is View v && ActiveView == v)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The active view cannot be deleted.");
            OnModify(e);
            elements.Remove(e.Id.Value);
            e.deleted = true;
            deleted.Add(e.Id);
            foreach (Element dep in elements.Values.Where(x => x.IsDependentOn(e)).ToList())
                DeleteRecursive(dep, deleted);
        }

        /// <summary>
        /// Only checks that a transaction is open and recomputes nothing, unlike Revit's
        /// Regenerate.
        /// </summary>
        public void Regenerate() { EnsureModifiable(); }

        /// <summary>Loads a family file; the stand-in reads no family files, so only a missing file has an answer.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            EnsureModifiable();
            family = null;
            if (!System.IO.File.Exists(filename)) return false;
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The Revit stand-in cannot read family files: " + filename);
        }

        /// <summary>Opens a loaded family as a family document holding the lines the family draws. As in Revit, not
        /// while a transaction is open.</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (loadedFamily == null || loadedFamily.Document != this) throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not loaded in this document.");
            if (IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is currently modifiable! Close the transaction before calling EditFamily.");
            Document famDoc = new Document(Application, loadedFamily.Name + ".rfa");
            foreach (Curve c in loadedFamily.drawing) famDoc.Register(new CurveElement(famDoc, c));
            return famDoc;
        }
        /// <summary>
        /// Empty body: nothing is joined, unlike Revit.
        /// </summary>
        public void AutoJoinElements() { }

        /// <summary>
        /// Returns nothing, where Revit's PostFailure returns a key for the posted failure.
        /// </summary>
        public void PostFailure(FailureMessage message)
        {
            EnsureModifiable();
            pendingFailures.Add(message);
        }

        // ---- transaction frames ----
        internal void OpenFrame(object owner)
        {
            if (owner is Transaction && IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet.");
            if (owner is SubTransaction && !IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction can only be active inside an open Transaction.");
            if (owner is TransactionGroup && IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot be started inside a transaction.");
            frames.Add(new Frame { Owner = owner });
        }

        internal bool IsTopFrame(object owner) => frames.Count > 0 && frames[frames.Count - 1].Owner == owner;

        internal void CloseFrame(object owner, bool commit)
        {
            int index = frames.FindIndex(f => f.Owner == owner);
            if (index < 0) return;
            // Frames opened inside this one and left open end with it.
            for (int i = frames.Count - 1; i > index; i--) CloseFrame(frames[i].Owner, false);
            Frame frame = frames[index];
            frames.RemoveAt(index);
            if (commit) return;
            foreach (long id in frame.Created)
            {
                if (elements.TryGetValue(id, out Element created))
                {
                    elements.Remove(id);
                    created.deleted = true;
                }
            }
            foreach (var kv in frame.Before)
            {
                Element live = frame.Live[kv.Key];
                live.RestoreState(kv.Value);
                live.deleted = false;
                live.Document = this;
                elements[kv.Key] = live;
            }
        }

        /// <summary>
        /// Dispose and Save do nothing and Close always reports true without closing, unlike Revit,
        /// which saves and closes the document.
        /// </summary>
        public void Dispose() { }
        public bool Close(bool saveModified) => true;
        public void Save() { }
        /// <summary>
        /// Only PathName changes: no file is written and Title keeps its old value, while Revit
        /// writes the file and takes the new title.
        /// </summary>
        public void SaveAs(string path) { PathName = path; }
        public override string ToString() => Title;
    }

    public enum DisplayUnit { IMPERIAL = 0, METRIC = 1 }

    public enum ElementTypeGroup
    {
        TextNoteType, LinearDimensionType, AngularDimensionType, RadialDimensionType, SpotElevationType,
        WallType, FloorType, RoofType, FilledRegionType, ViewTypeSection, ViewTypeElevation, ViewTypeFloorPlan, TitleBlock
    }

    internal static class ElementTypeGroupInfo
    {
        internal static IEnumerable<Element> Candidates(Document doc, ElementTypeGroup group)
        {
            IEnumerable<Element> all = doc.AllElements;
            switch (group)
            {
                case ElementTypeGroup.TextNoteType: return all.OfType<TextNoteType>();
                case ElementTypeGroup.LinearDimensionType: return all.OfType<DimensionType>().Where(t => t.StyleType == DimensionStyleType.Linear);
                case ElementTypeGroup.AngularDimensionType: return all.OfType<DimensionType>().Where(t => t.StyleType == DimensionStyleType.Angular);
                case ElementTypeGroup.RadialDimensionType: return all.OfType<DimensionType>().Where(t => t.StyleType == DimensionStyleType.Radial);
                case ElementTypeGroup.WallType: return all.OfType<WallType>();
                case ElementTypeGroup.FilledRegionType: return all.OfType<FilledRegionType>();
                case ElementTypeGroup.ViewTypeSection: return all.OfType<ViewFamilyType>().Where(t => t.ViewFamily == ViewFamily.Section);
                case ElementTypeGroup.ViewTypeElevation: return all.OfType<ViewFamilyType>().Where(t => t.ViewFamily == ViewFamily.Elevation);
                case ElementTypeGroup.ViewTypeFloorPlan: return all.OfType<ViewFamilyType>().Where(t => t.ViewFamily == ViewFamily.FloorPlan);
                case ElementTypeGroup.TitleBlock: return all.OfType<FamilySymbol>().Where(t => t.Category != null && t.Category.BuiltInCategory == BuiltInCategory.OST_TitleBlocks);
                default: return Enumerable.Empty<Element>();
            }
        }
    }
}
