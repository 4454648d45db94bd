// Stand-in for Revit's Family (Revit cannot be had here): a loaded family and its types.
using System.Collections.Generic;
using System.Linq;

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
        public FamilyPlacementType FamilyPlacementType => FamilyCategory != null && (FamilyCategory.BuiltInCategory == BuiltInCategory.OST_Doors || FamilyCategory.BuiltInCategory == BuiltInCategory.OST_Windows)
            ? FamilyPlacementType.OneLevelBasedHosted : FamilyCategory != null && FamilyCategory.CategoryType == CategoryType.Annotation ? FamilyPlacementType.ViewBased : FamilyPlacementType.OneLevelBased;

        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Document.AllElements.OfType<FamilySymbol>().Where(s => s.familyId == Id).Select(s => s.Id));
    }
}
