// Stand-in for Revit's FillPattern and FillPatternTarget (Revit cannot be had here): a hatch definition, drafting
// (fixed on paper) or model, solid or hatched.
namespace Autodesk.Revit.DB
{
    public enum FillPatternTarget { Drafting = 0, Model = 1 }

    public class FillPattern
    {
        internal FillPattern(string name, FillPatternTarget target, bool solid)
        {
            Name = name;
            Target = target;
            IsSolidFill = solid;
        }

        public string Name { get; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }
}
