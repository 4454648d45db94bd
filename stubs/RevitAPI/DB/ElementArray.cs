// Stand-in for Revit's ElementArray (Revit cannot be had here): an ordered list of elements.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ElementArray : IEnumerable
    {
        private readonly List<Element> items = new List<Element>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Element get_Item(int index) => items[index];
        public void Append(Element e) => items.Add(e);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
