// Stand-in for Revit's CylindricalFace (Revit cannot be had here): the model's straight walls and boxes have only
// planar faces, so no cylindrical face is ever made; callers only test faces against this type.
namespace Autodesk.Revit.DB
{
    public abstract class CylindricalFace : Face
    {
    }
}
