// Stand-in for Revit's FillPatternElement (Revit cannot be had here): the element holding a fill pattern.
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

        /// <summary>"fillPatterns": [ { "name": "Earth", "target": "Drafting", "solid": false } ]</summary>
        [ModelSection("fillPatterns", 15)]
        private static void Read(ModelFile.Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                FillPatternTarget target = o["target"] != null ? (FillPatternTarget)Enum.Parse(typeof(FillPatternTarget), (string)o["target"], true) : FillPatternTarget.Drafting;
                ctx.Doc.Register(new FillPatternElement(ctx.Doc, new FillPattern((string)o["name"], target, (bool?)o["solid"] ?? false)));
            }
        }
    }
}
