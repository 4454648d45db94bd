// Stand-in for Revit's RoomTag (Revit cannot be had here): a tag in a view on a room, showing its name and number.
namespace Autodesk.Revit.DB.Architecture
{
    public class RoomTag : Element
    {
        internal ElementId roomId;
        internal bool hasLeader = true;

        internal RoomTag(Document d, View view, Room room, RoomTagType type, XYZ head) : base(d)
        {
            ownerViewId = view.Id;
            roomId = room.Id;
            typeId = type?.Id ?? ElementId.InvalidElementId;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_RoomTags);
            location = new LocationPoint { owner = this, point = head };
        }

        public Room Room => Document.GetElement(roomId) as Room;
        public bool IsOrphaned => Room == null;
        public bool HasLeader { get => hasLeader; set { Modify(); hasLeader = value; } }

        public RoomTagType RoomTagType
        {
            get => Document.GetElement(typeId) as RoomTagType;
            set { Modify(); typeId = value.Id; }
        }

        public XYZ TagHeadPosition
        {
            get => ((LocationPoint)location).point;
            set { Modify(); ((LocationPoint)location).point = value; }
        }

        /// <summary>The room's name and number, as the tag shows them.</summary>
        public string TagText => Room == null ? "" : (Room.Name + " " + Room.Number).Trim();

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            View owner = Document.GetElement(ownerViewId) as View;
            double half = 2.5 / 304.8 * (owner?.Scale ?? 100);
            XYZ r = (owner?.RightDirection ?? XYZ.BasisX).Multiply(half), u = (owner?.UpDirection ?? XYZ.BasisY).Multiply(half);
            return BoundingBoxXYZ.FromPoints(new[] { TagHeadPosition.Subtract(r).Subtract(u), TagHeadPosition.Add(r).Add(u) });
        }

        internal override bool IsDependentOn(Element other) => other.Id == roomId;
    }
}
