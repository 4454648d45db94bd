// Stand-in for Revit's FilledRegionType (Revit cannot be had here): a fill style with foreground pattern and colour.
namespace Autodesk.Revit.DB
{
    public class FilledRegionType : ElementType
    {
        internal FilledRegionType(Document d, string name) : base(d)
        {
            this.name = name;
            familyName = "Filled region";
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_DetailComponents);
        }

        private ElementId fg = ElementId.InvalidElementId, bg = ElementId.InvalidElementId;
        private Color fgColor = new Color(0, 0, 0), bgColor = new Color(255, 255, 255);
        private int lineWeight = 1;
        private bool masking;

        public ElementId ForegroundPatternId { get => fg; set { Modify(); fg = value; } }
        public ElementId BackgroundPatternId { get => bg; set { Modify(); bg = value; } }
        public Color ForegroundPatternColor { get => fgColor; set { Modify(); fgColor = value; } }
        public Color BackgroundPatternColor { get => bgColor; set { Modify(); bgColor = value; } }
        /// <summary>
        /// Any value is stored in this stub; Revit rejects a line weight outside 1 to 16.
        /// </summary>
        public int LineWeight { get => lineWeight; set { Modify(); lineWeight = value; } }
        public bool IsMasking { get => masking; set { Modify(); masking = value; } }
    }
}
