// Stand-in for Revit's Mullion (Revit cannot be had here): a curtain-wall mullion, a family instance along a grid line.
namespace Autodesk.Revit.DB
{
    public class Mullion : FamilyInstance
    {
        internal Mullion(Document d, FamilySymbol symbol, XYZ point, Element host, Level level) : base(d, symbol, point, host, level) { }
    }
}
