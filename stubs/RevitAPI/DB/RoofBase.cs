// Stand-in for Revit's RoofBase (Revit cannot be had here): the base class of roofs.
namespace Autodesk.Revit.DB
{
    public class RoofBase : HostObject
    {
        internal RoofBase(Document d) : base(d)
        {
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Roofs);
        }
    }
}
