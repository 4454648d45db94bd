// Stand-in for Revit's Room and SpatialElement (Revit cannot be had here): a room placed at a point on a level.
namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        internal SpatialElement(Document d) : base(d) { }
        public string Number { get => GetValue("Number", ""); set { Modify(); values["Number"] = value; } }
        public Level Level => Document.GetElement(levelId) as Level;

        /// <summary>The boundary at the faces of the walls around the element's point, outer loop first.</summary>
        public System.Collections.Generic.IList<System.Collections.Generic.IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            Architecture.RoomBoundary.Segments(this);
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    using System.Collections.Generic;

    public class Room : SpatialElement
    {
        internal Room(Document d, Level level, XYZ point, string name, string number) : base(d)
        {
            levelId = level.Id;
            this.name = name;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Rooms);
            location = new LocationPoint { owner = this, point = point };
            DeclareComputed<Room>(BuiltInParameter.ROOM_NAME, StorageType.String, r => r.name, (r, v) => r.name = (string)v);
            DeclareStored(BuiltInParameter.ROOM_NUMBER, StorageType.String, number ?? "");
            DeclareComputed<Room>(BuiltInParameter.ROOM_AREA, StorageType.Double, r => r.Area);
        }

        /// <summary>The room's boundary loops on its level; a room no walls enclose has none.</summary>
        internal virtual List<List<XYZ>> BoundaryLoops() => RoomBoundary.Corners(this);

        /// <summary>The room's extent: its boundary, from its level plus the base offset up to the limit offset above
        /// its level (Revit's default 8 ft unless the model gives "Limit Offset"); none without a boundary.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            BoundingBoxXYZ plan = BoundingBoxXYZ.FromPoints(System.Linq.Enumerable.SelectMany(BoundaryLoops(), l => l));
            if (plan == null) return null;
            double z = Level?.Elevation ?? 0;
            return new BoundingBoxXYZ { Min = new XYZ(plan.Min.X, plan.Min.Y, z + GetValue("Base Offset", 0.0)), Max = new XYZ(plan.Max.X, plan.Max.Y, z + GetValue("Limit Offset", 8.0)) };
        }

        /// <summary>The area inside the outer boundary loop less the inner ones.</summary>
        public double Area
        {
            get
            {
                List<List<XYZ>> loops = BoundaryLoops();
                double a = 0;
                for (int k = 0; k < loops.Count; k++)
                {
                    double s = 0;
                    List<XYZ> l = loops[k];
                    for (int i = 0; i < l.Count; i++) s += l[i].X * l[(i + 1) % l.Count].Y - l[(i + 1) % l.Count].X * l[i].Y;
                    a += k == 0 ? System.Math.Abs(s) / 2 : -System.Math.Abs(s) / 2;
                }
                return a;
            }
        }
    }
}
