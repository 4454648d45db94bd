// Stand-in for Revit's Dimension and its segments (Revit cannot be had here): a dimension in a view along a line
// through references; its value is the distance between the outermost references measured along the line, each
// segment's value the distance between neighbours. References are looked up again in the current geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Dimension : Element
    {
        internal Line line;
        internal List<Reference> references = new List<Reference>();
        internal XYZ textPosition;

        internal Dimension(Document d, View view, Line line, IEnumerable<Reference> refs, DimensionType type) : base(d)
        {
            ownerViewId = view.Id;
            this.line = line;
            references = refs.ToList();
            typeId = type?.Id ?? ElementId.InvalidElementId;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Dimensions);
        }

        /// <summary>The references' positions along the line, in the order given, each looked up again in its element's geometry.</summary>
        internal List<double> Positions()
        {
            XYZ dir = line.Direction, o = line.Origin;
            List<double> pos = new List<double>();
            foreach (Reference r in references)
            {
                Reference live = Current(r);
                double? p = live.PositionAlong(o, dir);
                if (p.HasValue) pos.Add(p.Value);
            }
            return pos;
        }

        private Reference Current(Reference r)
        {
            if (string.IsNullOrEmpty(r.token)) return r;
            Element e = Document.GetElement(r.ElementId);
            return e?.FindReference(r.token) ?? r;
        }

        public ReferenceArray References
        {
            get
            {
                ReferenceArray a = new ReferenceArray();
                foreach (Reference r in references) a.Append(r);
                return a;
            }
        }

        public Curve Curve => line;
        public DimensionType DimensionType { get => Document.GetElement(typeId) as DimensionType; set => ChangeTypeId(value.Id); }
        public View View => Document.GetElement(ownerViewId) as View;
        public int NumberOfSegments => references.Count > 2 ? references.Count - 1 : 0;

        public double? Value
        {
            get
            {
                if (references.Count != 2) return null;
                List<double> p = Positions();
                return p.Count == 2 ? Math.Abs(p[1] - p[0]) : (double?)null;
            }
        }

        public string ValueString => Value.HasValue ? Format(Value.Value) : "";
        /// <summary>
        /// Rounds feet to whole millimetres whatever the document's unit settings, so 1 foot gives
        /// "305"; Revit formats the value by the project's units.
        /// </summary>
        internal static string Format(double feet) => Math.Round(feet * 304.8).ToString(CultureInfo.InvariantCulture);

        public XYZ Origin
        {
            get
            {
                List<double> p = Positions();
                return p.Count == 0 ? line.Origin : line.Origin.Add(line.Direction.Multiply((p.Min() + p.Max()) / 2));
            }
        }

        public XYZ TextPosition { get => textPosition ?? Origin; set { Modify(); textPosition = value; } }
        public XYZ LeaderEndPosition { get; set; }
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public string Above { get; set; } = "";
        public string Below { get; set; } = "";
        public string ValueOverride { get; set; } = "";
        public bool IsLocked { get; set; }
        /// <summary>
        /// Always false in this stub; Revit reports whether the segments are constrained equal.
        /// </summary>
        public bool AreSegmentsEqual => false;

        /// <summary>The segments between neighbouring references in their order along the line, as Revit lays them out.</summary>
        public DimensionSegmentArray Segments
        {
            get
            {
                List<double> p = Positions().OrderBy(x => x).ToList();
                List<DimensionSegment> segs = new List<DimensionSegment>();
                if (references.Count > 2)
                    for (int i = 0; i + 1 < p.Count; i++)
                        segs.Add(new DimensionSegment(Math.Abs(p[i + 1] - p[i]), line.Origin.Add(line.Direction.Multiply((p[i] + p[i + 1]) / 2))));
                return new DimensionSegmentArray(segs);
            }
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<double> p = Positions();
            if (p.Count == 0) return null;
            return BoundingBoxXYZ.FromPoints(new[] { line.Origin.Add(line.Direction.Multiply(p.Min())), line.Origin.Add(line.Direction.Multiply(p.Max())) });
        }

        internal override bool IsDependentOn(Element other) => references.Any(r => r.ElementId == other.Id);
    }

    public class DimensionSegment
    {
        internal DimensionSegment(double value, XYZ origin) { Value = value; Origin = origin; }
        public double? Value { get; }
        public XYZ Origin { get; }
        public string ValueString => Value.HasValue ? Dimension.Format(Value.Value) : "";
        public XYZ TextPosition { get; set; }
        public string ValueOverride { get; set; } = "";
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        /// <summary>
        /// Always true in this stub; Revit answers per segment.
        /// </summary>
        public bool IsTextPositionAdjustable() => true;
    }

    public class DimensionSegmentArray : IEnumerable
    {
        private readonly List<DimensionSegment> items;
        internal DimensionSegmentArray(List<DimensionSegment> items) { this.items = items; }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public DimensionSegment get_Item(int index) => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class ReferenceArray : IEnumerable
    {
        private readonly List<Reference> items = new List<Reference>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Reference get_Item(int index) => items[index];
        [System.Runtime.CompilerServices.IndexerName("Items")] public Reference this[int index] => items[index];
        public void Append(Reference r) => items.Add(r);
        public void Insert(Reference r, int index) => items.Insert(index, r);
        public void Clear() => items.Clear();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        internal List<Reference> ToList() => items.ToList();
    }
}
