// Stand-in for Revit's TextNote and TextNoteOptions (Revit cannot be had here): a text note in a view.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum VerticalTextAlignment { Top = 0, Middle = 1, Bottom = 2 }

    public class TextNoteOptions
    {
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
        public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
        public double Rotation { get; set; }
        public bool KeepRotatedTextReadable { get; set; }
    }

    public class TextElement : Element
    {
        internal TextElement(Document d) : base(d) { }

        /// <summary>The narrowest box a note of the type can have on paper: one character, its text size scaled by
        /// the width factor; the widest is a hundred characters.</summary>
        public static double GetMinimumAllowedWidth(Document document, ElementId typeId)
        {
            TextNoteType t = document.GetElement(typeId) as TextNoteType;
            if (t == null) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a text note type.");
            return t.TextSize * t.GetValue(BuiltInParameterNames.NameOf(BuiltInParameter.TEXT_WIDTH_SCALE), 1.0);
        }

        public static double GetMaximumAllowedWidth(Document document, ElementId typeId) => 100 * GetMinimumAllowedWidth(document, typeId);
    }

    public class TextNote : TextElement
    {
        internal string text = "";
        internal double width;
        internal HorizontalTextAlignment horizontal;
        internal VerticalTextAlignment vertical;

        internal TextNote(Document d, View view, XYZ position, string text, TextNoteOptions options) : base(d)
        {
            ownerViewId = view.Id;
            typeId = options.TypeId;
            this.text = text ?? "";
            horizontal = options.HorizontalAlignment;
            vertical = options.VerticalAlignment;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_TextNotes);
            location = new LocationPoint { owner = this, point = position, rotation = options.Rotation };
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
            Create(document, viewId, position, text, new TextNoteOptions(typeId));

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, ElementId typeId)
        {
            TextNote n = Create(document, viewId, position, text, new TextNoteOptions(typeId));
            n.width = width;
            return n;
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            View view = document.GetElement(viewId) as View;
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            if (!(document.GetElement(options.TypeId) is TextNoteType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a text note type.");
            return document.AddElement(new TextNote(document, view, position, text, options));
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            TextNote n = Create(document, viewId, position, text, options);
            n.width = width;
            return n;
        }

        public string Text { get => text; set { Modify(); text = value ?? ""; } }
        public XYZ Coord { get => ((LocationPoint)location).point; set { Modify(); ((LocationPoint)location).point = value; } }
        public TextNoteType TextNoteType => Document.GetElement(typeId) as TextNoteType;
        /// <summary>
        /// Any width is stored here, including the width given on creation. Revit throws when a
        /// width is outside the type's minimum and maximum allowed widths.
        /// </summary>
        public double Width { get => width; set { Modify(); width = value; } }
        public HorizontalTextAlignment HorizontalAlignment { get => horizontal; set { Modify(); horizontal = value; } }
        public VerticalTextAlignment VerticalAlignment { get => vertical; set { Modify(); vertical = value; } }
        /// <summary>
        /// BaseDirection and UpDirection are fixed to the X and Y axes here, whatever the note's
        /// rotation. In Revit they follow the note's orientation.
        /// </summary>
        public XYZ BaseDirection => XYZ.BasisX;
        public XYZ UpDirection => XYZ.BasisY;

        /// <summary>The text's extent on paper, from its type's size and the view's scale.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            View owner = Document.GetElement(ownerViewId) as View;
            double scale = owner?.Scale ?? 100;
            double size = (TextNoteType?.TextSize ?? 2.5 / 304.8) * scale;
            string[] lines = text.Split('\n');
            double w = width > 0 ? width * scale : Math.Max(1, lines.Max(l => l.Length)) * size * 0.8;
            double h = lines.Length * size * 1.5;
            XYZ right = owner?.RightDirection ?? XYZ.BasisX, up = owner?.UpDirection ?? XYZ.BasisY;
            XYZ p = Coord;
            XYZ left = horizontal == HorizontalTextAlignment.Left ? p : horizontal == HorizontalTextAlignment.Center ? p.Subtract(right.Multiply(w / 2)) : p.Subtract(right.Multiply(w));
            XYZ top = vertical == VerticalTextAlignment.Top ? left : vertical == VerticalTextAlignment.Middle ? left.Add(up.Multiply(h / 2)) : left.Add(up.Multiply(h));
            return BoundingBoxXYZ.FromPoints(new[] { top, top.Add(right.Multiply(w)), top.Subtract(up.Multiply(h)), top.Add(right.Multiply(w)).Subtract(up.Multiply(h)) });
        }
    }
}
