// Stand-in for Revit's WallFoundation (Revit cannot be had here): a strip footing under a wall, as wide and
// thick as its type, centred on the wall's location line with its top at the wall's base.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class WallFoundation : Element
    {
        internal ElementId wallId;

        internal WallFoundation(Document d, WallFoundationType type, Wall wall) : base(d)
        {
            typeId = type.Id;
            wallId = wall.Id;
            levelId = wall.LevelId;
            name = type.Name;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_StructuralFoundation);
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            DeclareStored(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
        }

        public static WallFoundation Create(Document document, ElementId wallFoundationTypeId, ElementId wallId)
        {
            WallFoundationType type = document.GetElement(wallFoundationTypeId) as WallFoundationType;
            Wall wall = document.GetElement(wallId) as Wall;
            if (type == null || wall == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The wall foundation type or wall is not valid.");
            return document.AddElement(new WallFoundation(document, type, wall));
        }

        public ElementId WallId => wallId;

        internal Wall Wall => Document.GetElement(wallId) as Wall;

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            WallFoundationType type = Document.GetElement(typeId) as WallFoundationType;
            Wall wall = Wall;
            if (type == null || wall == null) return null;
            XYZ n = wall.Orientation.Multiply(type.width / 2);
            BoundingBoxXYZ bb = BoundingBoxXYZ.FromPoints(wall.Curve.Tessellate().SelectMany(p => new[] { p.Add(n), p.Subtract(n) }));
            return new BoundingBoxXYZ { Min = new XYZ(bb.Min.X, bb.Min.Y, wall.BaseZ - type.thickness), Max = new XYZ(bb.Max.X, bb.Max.Y, wall.BaseZ) };
        }

        /// <summary>Deleting the wall deletes its footing.</summary>
        internal override bool IsDependentOn(Element other) => other != null && other.Id == wallId;
    }
}
