// Stand-in for Revit's FamilySymbol (Revit cannot be had here): a family type with its parameters.
namespace Autodesk.Revit.DB
{
    public class FamilySymbol : ElementType
    {
        internal ElementId familyId = ElementId.InvalidElementId;
        internal bool active = true;

        internal FamilySymbol(Document d, Family family, string name) : base(d)
        {
            familyId = family.Id;
            this.name = name;
            category = family.FamilyCategory;
        }

        public Family Family => Document.GetElement(familyId) as Family;
        public override string FamilyName => Family?.Name ?? "";
        public bool IsActive => active;

        public void Activate()
        {
            if (active) return;
            Modify();
            active = true;
        }
    }
}
