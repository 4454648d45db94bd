// Stand-in for Revit's Mullion (Revit cannot be had here): a curtain-wall mullion, a family instance along a grid line.
namespace Autodesk.Revit.DB
{
    public class Mullion : FamilyInstance
    {
        internal Mullion(Document d, FamilySymbol symbol, XYZ point, Element host, Level level) : base(d, symbol, point, host, level) { }

        /// <summary>The extent it covers on its wall, as a panel's cell: offsets along the wall, heights, half depth.</summary>
        internal double along0, along1, z0, z1, halfDepth;

        /// <summary>The curtain wall it stands on (as a panel's, not an insert of the wall).</summary>
        internal ElementId wallId;

        internal static Mullion Along(Document d, FamilySymbol symbol, Wall wall, double along0, double along1, double z0, double z1) =>
            new Mullion(d, symbol, Panel.AlongWall(wall, (along0 + along1) / 2, 0, z0), null, d.GetElement(wall.LevelId) as Level)
            {
                wallId = wall.Id, along0 = along0, along1 = along1, z0 = z0, z1 = z1, halfDepth = symbol.GetValue("Depth", 150 / 304.8) / 2
            };

        internal Wall HostWall => Document.GetElement(wallId) as Wall;

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.FromPoints(Panel.Corners(HostWall, along0, along1, z0, z1, halfDepth));

        internal override GeometryElement BuildGeometry(Options options) =>
            new GeometryElement(new GeometryObject[] { Panel.Box(this, HostWall, along0, along1, z0, z1, halfDepth) });

        internal override bool IsDependentOn(Element other) => other.Id == wallId;
    }
}
