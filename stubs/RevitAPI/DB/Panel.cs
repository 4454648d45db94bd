// Stand-in for Revit's Panel (Revit cannot be had here): a curtain-wall panel, a family instance filling one cell
// of its wall's curtain grid, between two offsets along the wall and two heights.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Panel : FamilyInstance
    {
        /// <summary>The cell: offsets along the host wall's line, model heights, and half the panel's depth.</summary>
        internal double along0, along1, z0, z1, halfDepth;

        /// <summary>The curtain wall it fills; it is not one of the wall's inserts (doors, windows), which cut the wall.</summary>
        internal ElementId wallId;

        internal Panel(Document d, FamilySymbol symbol, Wall wall, double along0, double along1, double z0, double z1)
            : base(d, symbol, AlongWall(wall, (along0 + along1) / 2, 0, z0), null, d.GetElement(wall.LevelId) as Level)
        {
            wallId = wall.Id;
            this.along0 = along0; this.along1 = along1; this.z0 = z0; this.z1 = z1;
            halfDepth = symbol.GetValue("Thickness", 25 / 304.8) / 2;
        }

        internal Wall HostWall => Document.GetElement(wallId) as Wall;

        internal override bool IsDependentOn(Element other) => other.Id == wallId;

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.FromPoints(Corners(HostWall, along0, along1, z0, z1, halfDepth));

        internal override GeometryElement BuildGeometry(Options options) =>
            new GeometryElement(new GeometryObject[] { Box(this, HostWall, along0, along1, z0, z1, halfDepth) });

        /// <summary>A point on the wall's line at an offset along it, moved out along its exterior side, at a height.</summary>
        internal static XYZ AlongWall(Wall wall, double along, double outward, double z)
        {
            Line line = (Line)wall.Curve;
            XYZ p = line.GetEndPoint(0).Add(line.Direction.Multiply(along)).Add(wall.Orientation.Multiply(outward));
            return new XYZ(p.X, p.Y, z);
        }

        internal static List<XYZ> Corners(Wall wall, double a0, double a1, double z0, double z1, double halfDepth) =>
            new[] { a0, a1 }.SelectMany(a => new[] { -halfDepth, halfDepth }.SelectMany(o => new[] { AlongWall(wall, a, o, z0), AlongWall(wall, a, o, z1) })).ToList();

        /// <summary>The box a panel or mullion fills on its wall, with a planar face per side.</summary>
        internal static Solid Box(Element owner, Wall wall, double a0, double a1, double z0, double z1, double halfDepth)
        {
            XYZ d = ((Line)wall.Curve).Direction, n = wall.Orientation;
            XYZ[] c = new XYZ[8];
            for (int i = 0; i < 8; i++) c[i] = AlongWall(wall, (i & 1) == 0 ? a0 : a1, (i & 2) == 0 ? -halfDepth : halfDepth, (i & 4) == 0 ? z0 : z1);
            Solid.FaceSpec F(int[] ix, XYZ normal, string token) => new Solid.FaceSpec
            {
                Loops = new List<List<XYZ>> { ix.Select(k => c[k]).ToList() }, Normal = normal, Token = token,
                Reference = Reference.ForPlane(owner, token, c[ix[0]], normal)
            };
            return Solid.FromFaces(owner, new List<Solid.FaceSpec>
            {
                F(new[] { 0, 2, 6, 4 }, d.Negate(), "face-start"), F(new[] { 1, 5, 7, 3 }, d, "face-end"),
                F(new[] { 0, 4, 5, 1 }, n.Negate(), "face-interior"), F(new[] { 2, 3, 7, 6 }, n, "face-exterior"),
                F(new[] { 0, 1, 3, 2 }, XYZ.BasisZ.Negate(), "face-bottom"), F(new[] { 4, 6, 7, 5 }, XYZ.BasisZ, "face-top")
            });
        }
    }
}
