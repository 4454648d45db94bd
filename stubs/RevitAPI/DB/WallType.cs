// Stand-in for Revit's WallType (Revit cannot be had here): a wall type with its kind, width and function.
namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, CoreShaft = 5 }

    public class WallType : HostObjAttributes
    {
        internal WallKind kind;
        internal double width;
        internal WallFunction function;

        internal WallType(Document d, string name, WallKind kind, double width, WallFunction function) : base(d)
        {
            this.name = name;
            this.kind = kind;
            this.width = width;
            this.function = function;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Walls);
            DeclareComputed<WallType>(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, StorageType.Double, t => t.width);
            DeclareComputed<WallType>(BuiltInParameter.FUNCTION_PARAM, StorageType.Integer, t => (int)t.function, (t, v) => t.function = (WallFunction)System.Convert.ToInt32(v));
        }

        public WallKind Kind => kind;
        public double Width
        {
            get => width;
            set { Modify(); width = value; }
        }

        public WallFunction Function
        {
            get => function;
            set { Modify(); function = value; }
        }

        public override string FamilyName => kind == WallKind.Curtain ? "Curtain Wall" : kind == WallKind.Stacked ? "Stacked Wall" : "Basic Wall";
    }

    public class HostObjAttributes : ElementType
    {
        internal HostObjAttributes(Document d) : base(d) { }
        /// <summary>
        /// In this stub this always gives null. Revit returns the type's layer structure for basic
        /// wall types.
        /// </summary>
        public CompoundStructure GetCompoundStructure() => null;
        /// <summary>
        /// The structure passed in is ignored here. Revit applies it to the type.
        /// </summary>
        public void SetCompoundStructure(CompoundStructure structure) { }
    }

    public class CompoundStructure
    {
        internal System.Collections.Generic.List<CompoundStructureLayer> layers = new System.Collections.Generic.List<CompoundStructureLayer>();
        /// <summary>
        /// The width is always 0 in this stub. Revit sums the widths of the layers.
        /// </summary>
        public double GetWidth() => 0;
        public System.Collections.Generic.IList<CompoundStructureLayer> GetLayers() => new System.Collections.Generic.List<CompoundStructureLayer>(layers);
        public int LayerCount => layers.Count;
        public int StructuralMaterialIndex { get; set; } = -1;
    }
}
