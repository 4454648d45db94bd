// Stand-in for Revit's View3D (Revit cannot be had here): a three-dimensional view.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        internal View3D(Document d, string name) : base(d, ViewType.ThreeD, name) { }
    }
}
