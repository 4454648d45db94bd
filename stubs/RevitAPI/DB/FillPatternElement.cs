// Stand-in for Revit's FillPatternElement and FillPattern (Revit cannot be had here): a named fill pattern, solid
// or hatched, for drafting or model use.
using Autodesk.Revit.Model;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum FillPatternTarget { Drafting = 0, Model = 1 }

    public class FillPattern
    {
        internal FillPattern(string name, FillPatternTarget target, bool solid) { Name = name; Target = target; IsSolidFill = solid; }

        public string Name { get; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        internal FillPattern pattern;

        internal FillPatternElement(Document d, FillPattern pattern) : base(d)
        {
            this.pattern = pattern;
            name = pattern.Name;
        }

        public FillPattern GetFillPattern() => pattern;

        /// <summary>"fillPatterns": [ { "name": "&lt;Solid fill&gt;", "solid": true, "target": "Drafting" } ].</summary>
        [ModelSection("fillPatterns", 20)]
        private static void ReadFillPatterns(ModelFile.Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                FillPatternTarget target = (string)o["target"] == "Model" ? FillPatternTarget.Model : FillPatternTarget.Drafting;
                ctx.Doc.Register(new FillPatternElement(ctx.Doc, new FillPattern((string)o["name"], target, (bool?)o["solid"] ?? false)));
            }
        }
    }
}
