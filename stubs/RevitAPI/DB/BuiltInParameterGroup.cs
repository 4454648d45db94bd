// Stand-in for Revit's BuiltInParameterGroup (Revit cannot be had here): the group a bound parameter is shown under.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameterGroup
    {
        INVALID = -1,
        PG_DATA,
    }
}
