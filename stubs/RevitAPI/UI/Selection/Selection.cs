// Stand-in for Revit's Selection (Revit cannot be had here): picks come from the answer queue a test or the host
// example fills; with none left a pick throws OperationCanceledException, as an Esc does.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4, LinkedElement = 5, Subelement = 6 }
    public enum ObjectSnapTypes { None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16, Centers = 32, Perpendicular = 64, Tangents = 128, Quadrants = 256, Points = 512 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        /// <summary>Queued answers for the next picks: an ElementId, a Reference, an XYZ, or a list of ids for PickObjects.</summary>
        public static readonly Queue<object> Picks = new Queue<object>();

        private readonly Document document;
        private List<ElementId> selected = new List<ElementId>();

        internal Selection(Document document) { this.document = document; }

        private object Next(string prompt)
        {
            System.Console.WriteLine("[Pick] " + prompt);
            if (Picks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return Picks.Dequeue();
        }

        private Reference ToReference(object o)
        {
            if (o is Reference r) return r;
            if (o is ElementId id && document.GetElement(id) is Element e) return new Reference(e);
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The queued pick is not an element.");
        }

        public Reference PickObject(ObjectType objectType) => PickObject(objectType, (ISelectionFilter)null, "");
        public Reference PickObject(ObjectType objectType, string prompt) => PickObject(objectType, (ISelectionFilter)null, prompt);
        public Reference PickObject(ObjectType objectType, ISelectionFilter filter) => PickObject(objectType, filter, "");

        /// <summary>
        /// objectType is ignored here, unlike Revit, which picks faces, edges or points by it; a
        /// queued element the filter rejects cancels the pick, where Revit keeps it from being
        /// picked at all.
        /// </summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter filter, string prompt)
        {
            Reference r = ToReference(Next(prompt));
            if (filter != null && !filter.AllowElement(document.GetElement(r.ElementId)))
                throw new Autodesk.Revit.Exceptions.OperationCanceledException("The picked element is not allowed.");
            return r;
        }

        public IList<Reference> PickObjects(ObjectType objectType) => PickObjects(objectType, (ISelectionFilter)null, "");
        public IList<Reference> PickObjects(ObjectType objectType, string prompt) => PickObjects(objectType, (ISelectionFilter)null, prompt);
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter) => PickObjects(objectType, filter, "");

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter, string prompt)
        {
            object o = Next(prompt);
            IEnumerable<object> items = o is System.Collections.IEnumerable list && !(o is string) ? list.Cast<object>() : new[] { o };
            List<Reference> refs = items.Select(ToReference).ToList();
            return refs.Where(r => filter == null || filter.AllowElement(document.GetElement(r.ElementId))).ToList();
        }

        public XYZ PickPoint() => PickPoint("");
        /// <summary>
        /// The snap settings are ignored here; Revit snaps by them.
        /// </summary>
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string prompt) => PickPoint(prompt);

        public XYZ PickPoint(string prompt)
        {
            object o = Next(prompt);
            if (o is XYZ p) return p;
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The queued pick is not a point.");
        }

        public IList<Element> PickElementsByRectangle(string prompt) =>
            PickObjects(ObjectType.Element, prompt).Select(r => document.GetElement(r.ElementId)).ToList();

        public ICollection<ElementId> GetElementIds() => selected.ToList();
        public void SetElementIds(ICollection<ElementId> ids) { selected = ids.ToList(); }
        public IList<Reference> GetReferences() => selected.Select(id => new Reference(document.GetElement(id))).ToList();
    }
}
