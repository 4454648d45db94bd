// Stand-in for Revit's IndependentTag (Revit cannot be had here): a tag in a view on an element, whose text is
// the tagged element's value of the tag type's label parameter (Type Mark for door and window tags, else Mark).
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TagOrientation { Horizontal = 0, Vertical = 1, Model = 2, AnyModelDirection = 3 }
    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }
    public enum LeaderEndCondition { Attached = 0, Free = 1 }

    public class IndependentTag : Element
    {
        internal ElementId taggedId = ElementId.InvalidElementId;
        internal XYZ head;
        internal bool hasLeader;
        internal TagOrientation orientation;

        internal IndependentTag(Document d, View view, Element tagged, ElementId tagTypeId, XYZ head, bool leader, TagOrientation orientation) : base(d)
        {
            ownerViewId = view.Id;
            taggedId = tagged.Id;
            typeId = tagTypeId;
            this.head = head;
            hasLeader = leader;
            this.orientation = orientation;
            Element type = d.GetElement(tagTypeId);
            category = type?.Category ?? d.Settings.Categories.get_Item(BuiltInCategory.OST_MultiCategoryTags);
            location = new LocationPoint { owner = this, point = head };
        }

        public static IndependentTag Create(Document document, ElementId tagTypeId, ElementId viewId, Reference referenceToTag, bool addLeader, TagOrientation orientation, XYZ point)
        {
            View view = document.GetElement(viewId) as View;
            Element tagged = document.GetElement(referenceToTag);
            if (view == null || tagged == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The view or the reference is not valid.");
            if (!(document.GetElement(tagTypeId) is FamilySymbol)) throw new Autodesk.Revit.Exceptions.ArgumentException("tagTypeId is not a tag type.");
            return document.AddElement(new IndependentTag(document, view, tagged, tagTypeId, point, addLeader, orientation));
        }

        /// <summary>
        /// This stub ignores tagMode and uses the first loaded tag type of the tagged element's
        /// category, whereas Revit chooses category, multi-category or material tags by the mode
        /// and uses the default tag type.
        /// </summary>
        public static IndependentTag Create(Document document, ElementId viewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation orientation, XYZ point)
        {
            Element tagged = document.GetElement(referenceToTag);
            BuiltInCategory want = tagged?.Category?.BuiltInCategory == BuiltInCategory.OST_Doors ? BuiltInCategory.OST_DoorTags
                : tagged?.Category?.BuiltInCategory == BuiltInCategory.OST_Windows ? BuiltInCategory.OST_WindowTags
                : tagged?.Category?.BuiltInCategory == BuiltInCategory.OST_Rooms ? BuiltInCategory.OST_RoomTags : BuiltInCategory.OST_MultiCategoryTags;
            FamilySymbol type = document.AllElements.OfType<FamilySymbol>().FirstOrDefault(s => s.Category?.BuiltInCategory == want);
            if (type == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No tag type is loaded for the category.");
            return Create(document, type.Id, viewId, referenceToTag, addLeader, orientation, point);
        }

        public ElementId TaggedLocalElementId => taggedId;
        public Element GetTaggedLocalElement() => Document.GetElement(taggedId);
        public ElementId TaggedElementId => taggedId;
        public bool IsOrphaned => Document.GetElement(taggedId) == null;
        public bool HasLeader { get => hasLeader; set { Modify(); hasLeader = value; } }
        public TagOrientation TagOrientation { get => orientation; set { Modify(); orientation = value; } }
        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;

        public XYZ TagHeadPosition
        {
            get => ((LocationPoint)location).point;
            set { Modify(); ((LocationPoint)location).point = value; }
        }

        /// <summary>The label the tag shows: Type Mark for door and window tags, else the element's Mark.</summary>
        public string TagText
        {
            get
            {
                Element e = GetTaggedLocalElement();
                if (e == null) return "";
                BuiltInCategory bic = Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
                string label = (Document.GetElement(typeId)?.GetValue<string>("Label", null)) ?? (bic == BuiltInCategory.OST_DoorTags || bic == BuiltInCategory.OST_WindowTags ? "Type Mark" : "Mark");
                Parameter p = e.LookupParameter(label) ?? Document.GetElement(e.GetTypeId())?.LookupParameter(label);
                return p?.AsString() ?? "";
            }
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            View owner = Document.GetElement(ownerViewId) as View;
            // This stub uses a fixed square 5 mm across on paper, about 1.64 ft at 1:100, where
            // Revit bounds the tag's actual text and leader.
            double half = 2.5 / 304.8 * (owner?.Scale ?? 100);
            XYZ c = TagHeadPosition;
            return new BoundingBoxXYZ { Min = new XYZ(c.X - half, c.Y - half, c.Z), Max = new XYZ(c.X + half, c.Y + half, c.Z) };
        }

        internal override bool IsDependentOn(Element other) => other.Id == taggedId;
    }
}
