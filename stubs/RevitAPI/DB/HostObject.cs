// Stand-in for Revit's HostObject (Revit cannot be had here): an element that hosts openings and inserts.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class HostObject : Element
    {
        internal HostObject(Document d) : base(d) { }

        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.AllElements.OfType<FamilyInstance>().Where(f => f.hostId == Id).Select(f => f.Id).ToList();
    }
}
