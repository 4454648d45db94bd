// Stand-in for Revit's CompoundStructureLayer and MaterialFunctionAssignment (Revit cannot be had here): one layer
// of a wall, floor or roof type, its material and its function.
namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100, StructuralDeck = 200 }

    public class CompoundStructureLayer
    {
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    }
}
