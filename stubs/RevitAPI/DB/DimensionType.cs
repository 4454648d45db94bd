// Stand-in for Revit's DimensionType (Revit cannot be had here).
namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear = 0, Angular = 1, Radial = 2, ArcLength = 3, SpotElevation = 4, SpotCoordinate = 5, Diameter = 6, LinearFixed = 7, AlignedFixed = 8, SpotSlope = 9 }

    public class DimensionType : ElementType
    {
        internal DimensionStyleType styleType;

        internal DimensionType(Document d, string name, DimensionStyleType styleType) : base(d)
        {
            this.name = name;
            this.styleType = styleType;
            // Every type gets this family name whatever its style type; Revit names angular and
            // radial styles differently.
            familyName = "Linear Dimension Style";
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Dimensions);
            DeclareStored(BuiltInParameter.DIM_TEXT_SIZE, StorageType.Double, 2.5 / 304.8);
            DeclareStored(BuiltInParameter.TEXT_FONT, StorageType.String, "Arial");
            DeclareStored(BuiltInParameter.DIM_WITNESS_LINE_CONTROL, StorageType.Integer, 0);
            DeclareStored(BuiltInParameter.DIM_NARROW_MODE, StorageType.Integer, 0);
            DeclareStored(BuiltInParameter.LINE_PEN, StorageType.Integer, 1);
            DeclareStored(BuiltInParameter.LINE_COLOR, StorageType.Integer, 0);
        }

        public DimensionStyleType StyleType => styleType;
    }
}
