// Stand-in for Revit's ViewDisplayModel (Revit cannot be had here): a view's graphic display options; read from a
// view, changed and set back.
namespace Autodesk.Revit.DB
{
    public class ViewDisplayModel
    {
        internal ViewDisplayModel() { }
        public bool EnableSilhouettes { get; set; }
    }
}
