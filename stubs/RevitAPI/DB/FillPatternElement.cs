// Stand-in for Revit's FillPatternElement (Revit cannot be had here): a fill pattern in the document; the model
// file's "fillPatterns" give name, target ("Drafting" or "Model") and "solid".
using System;
using Autodesk.Revit.Model;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class FillPatternElement : Element
    {
        internal FillPattern pattern;

        internal FillPatternElement(Document d, FillPattern pattern) : base(d)
        {
            this.pattern = pattern;
            name = pattern.Name;
        }

        public FillPattern GetFillPattern() => pattern;

        [ModelSection("fillPatterns", 15)]
        private static void ReadFillPatterns(ModelFile.Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                FillPatternTarget target = o["target"] != null ? (FillPatternTarget)Enum.Parse(typeof(FillPatternTarget), (string)o["target"], true) : FillPatternTarget.Drafting;
                ctx.Doc.Register(new FillPatternElement(ctx.Doc, new FillPattern((string)o["name"], target, (bool?)o["solid"] ?? false)));
            }
        }
    }
}
