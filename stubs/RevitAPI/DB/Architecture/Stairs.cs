// Stand-in for Revit's Stairs (Revit cannot be had here): the model file has no stairs, so a collector finds none.
namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
        internal Stairs(Document d) : base(d) { }
    }
}
