// Stand-in for Revit's Family (Revit cannot be had here): a loaded family and its types.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum FamilyPlacementType { Invalid = -1, OneLevelBased = 0, OneLevelBasedHosted = 1, TwoLevelsBased = 2, ViewBased = 3, WorkPlaneBased = 4, CurveBased = 5, CurveBasedDetail = 6, CurveDrivenStructural = 7, Adaptive = 8 }

    public class Family : Element
    {
        internal Family(Document d, string name, Category category) : base(d)
        {
            this.name = name;
            FamilyCategory = category;
        }

        public Category FamilyCategory { get; set; }
        public bool IsEditable => true;
        public bool IsInPlace => false;
        /// <summary>
        /// The placement type is guessed from the category here (doors and windows hosted,
        /// annotations view-based, all else one-level), and IsInPlace is always false; Revit reads
        /// both from the family itself.
        /// </summary>
        public FamilyPlacementType FamilyPlacementType => FamilyCategory != null && (FamilyCategory.BuiltInCategory == BuiltInCategory.OST_Doors || FamilyCategory.BuiltInCategory == BuiltInCategory.OST_Windows)
            ? FamilyPlacementType.OneLevelBasedHosted : FamilyCategory != null && FamilyCategory.CategoryType == CategoryType.Annotation ? FamilyPlacementType.ViewBased : FamilyPlacementType.OneLevelBased;

        /// <summary>The lines the family draws (a title block's border and strips), in family coordinates.</summary>
        internal List<Curve> drawing = new List<Curve>();

        /// <summary>Model file: a family's "lines", each [x0, y0, x1, y1] in millimetres.</summary>
        [Autodesk.Revit.Model.ModelSection("families", 31)]
        private static void ReadFamilyLines(Autodesk.Revit.Model.ModelFile.Context ctx, JToken t)
        {
            foreach (JObject o in t)
            {
                if (o["lines"] == null) continue;
                Family fam = ctx.Doc.AllElements.OfType<Family>().Last(f => f.Name == (string)o["name"]);
                foreach (JArray l in o["lines"])
                    fam.drawing.Add(Line.CreateBound(Autodesk.Revit.Model.ModelFile.Point(new JArray(l[0], l[1])), Autodesk.Revit.Model.ModelFile.Point(new JArray(l[2], l[3]))));
            }
        }

        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Document.AllElements.OfType<FamilySymbol>().Where(s => s.familyId == Id).Select(s => s.Id));
    }
}
