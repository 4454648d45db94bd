// Stand-in for Revit's TextNoteType (Revit cannot be had here): a text style with size, font and width factor.
namespace Autodesk.Revit.DB
{
    public class TextNoteType : TextElementType
    {
        internal TextNoteType(Document d, string name, double textSize) : base(d)
        {
            this.name = name;
            familyName = "Text";
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_TextNotes);
            // Only these parameters are declared on this stub's text types. Revit's text types
            // also carry others, such as tab size and leader arrowhead.
            DeclareStored(BuiltInParameter.TEXT_SIZE, StorageType.Double, textSize);
            DeclareStored(BuiltInParameter.TEXT_FONT, StorageType.String, "Arial");
            DeclareStored(BuiltInParameter.TEXT_WIDTH_SCALE, StorageType.Double, 1.0);
            DeclareStored(BuiltInParameter.TEXT_STYLE_BOLD, StorageType.Integer, 0);
            DeclareStored(BuiltInParameter.TEXT_STYLE_ITALIC, StorageType.Integer, 0);
            DeclareStored(BuiltInParameter.TEXT_STYLE_UNDERLINE, StorageType.Integer, 0);
            DeclareStored(BuiltInParameter.TEXT_BACKGROUND, StorageType.Integer, 1);
            DeclareStored(BuiltInParameter.TEXT_BOX_VISIBILITY, StorageType.Integer, 0);
            DeclareStored(BuiltInParameter.LEADER_LINE, StorageType.Integer, 0);
            DeclareStored(BuiltInParameter.LINE_PEN, StorageType.Integer, 1);
            DeclareStored(BuiltInParameter.LINE_COLOR, StorageType.Integer, 0);
        }

        internal double TextSize => GetValue(BuiltInParameterNames.NameOf(BuiltInParameter.TEXT_SIZE), 2.5 / 304.8);
    }

    public class TextElementType : LineAndTextAttrSymbol
    {
        internal TextElementType(Document d) : base(d) { }
    }

    public class LineAndTextAttrSymbol : ElementType
    {
        internal LineAndTextAttrSymbol(Document d) : base(d) { }
    }
}
