// Stand-in for Revit's FillPattern and FillPatternTarget (Revit cannot be had here): a hatch or solid fill,
// drafting (scaled with the view) or model.
namespace Autodesk.Revit.DB
{
    public enum FillPatternTarget { Drafting = 0, Model = 1 }

    public class FillPattern
    {
        public FillPattern(string name, FillPatternTarget target, bool isSolidFill)
        {
            Name = name;
            Target = target;
            IsSolidFill = isSolidFill;
        }

        public string Name { get; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }
}
