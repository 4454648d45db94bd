// Stand-in for Revit's SpatialElementBoundaryOptions (Revit cannot be had here): how a room's boundary is taken;
// the stand-in takes it at the wall faces, Revit's default.
namespace Autodesk.Revit.DB
{
    public class SpatialElementBoundaryOptions
    {
    }
}
