// Stand-in for Revit's Floor and FloorType (Revit cannot be had here): a slab on a level with a boundary outline,
// its top at the level plus its offset.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FloorType : HostObjAttributes
    {
        internal double thickness;

        internal FloorType(Document d, string name, double thickness) : base(d)
        {
            this.name = name;
            this.thickness = thickness;
            familyName = "Floor";
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Floors);
            DeclareComputed<FloorType>(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, StorageType.Double, t => t.thickness);
        }

        /// <summary>
        /// Fixed to false in this stub; Revit gives true for a foundation slab type.
        /// </summary>
        public bool IsFoundationSlab => false;
    }

    public class Floor : HostObject
    {
        internal List<List<XYZ>> outline = new List<List<XYZ>>();
        internal double offset;

        internal Floor(Document d, FloorType type, Level level, List<List<XYZ>> outline, double offset) : base(d)
        {
            typeId = type.Id;
            levelId = level.Id;
            name = type.Name;
            this.outline = outline;
            this.offset = offset;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Floors);
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            DeclareStored(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            DeclareComputed<Floor>(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, f => f.levelId);
            DeclareComputed<Floor>(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, f => f.offset, (f, v) => f.offset = System.Convert.ToDouble(v));
            DeclareComputed<Floor>(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, StorageType.Double, f => f.Thickness);
        }

        public FloorType FloorType => Document.GetElement(typeId) as FloorType;
        internal double Thickness => FloorType?.thickness ?? 0;
        internal double TopZ => ((Document.GetElement(levelId) as Level)?.Elevation ?? 0) + offset;

        /// <summary>The slab: a prism of the type's thickness under the outline's first loop, down from the top.</summary>
        internal override GeometryElement BuildGeometry(Options options)
        {
            // Only the first loop is built, so further loops cut no opening in the slab here,
            // unlike Revit, where inner boundary loops make holes.
            List<XYZ> loop = outline.Count > 0 ? outline[0] : new List<XYZ>();
            if (loop.Count < 3 || Thickness <= 0) return new GeometryElement(new GeometryObject[] { });
            double area = 0;
            for (int i = 0; i < loop.Count; i++) area += loop[i].X * loop[(i + 1) % loop.Count].Y - loop[(i + 1) % loop.Count].X * loop[i].Y;
            if (area < 0) { loop = loop.ToList(); loop.Reverse(); }
            double z1 = TopZ, z0 = TopZ - Thickness;
            List<Solid.FaceSpec> specs = new List<Solid.FaceSpec>
            {
                Spec(loop.Select(p => new XYZ(p.X, p.Y, z1)).ToList(), XYZ.BasisZ, "floor-top"),
                Spec(loop.Select(p => new XYZ(p.X, p.Y, z0)).Reverse().ToList(), XYZ.BasisZ.Negate(), "floor-bottom")
            };
            for (int i = 0; i < loop.Count; i++)
            {
                XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                XYZ n = new XYZ(b.Y - a.Y, a.X - b.X, 0).Normalize();
                specs.Add(Spec(new List<XYZ> { new XYZ(a.X, a.Y, z0), new XYZ(b.X, b.Y, z0), new XYZ(b.X, b.Y, z1), new XYZ(a.X, a.Y, z1) }, n, "floor-side" + i));
            }
            return new GeometryElement(new GeometryObject[] { Solid.FromFaces(this, specs) });
        }

        private Solid.FaceSpec Spec(List<XYZ> loop, XYZ normal, string token) =>
            new Solid.FaceSpec { Loops = new List<List<XYZ>> { loop }, Normal = normal, Token = token, Reference = Reference.ForPlane(this, token, loop[0], normal) };

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            BoundingBoxXYZ bb = BoundingBoxXYZ.FromPoints(outline.SelectMany(l => l));
            if (bb == null) return null;
            return new BoundingBoxXYZ { Min = new XYZ(bb.Min.X, bb.Min.Y, TopZ - Thickness), Max = new XYZ(bb.Max.X, bb.Max.Y, TopZ) };
        }
    }
}
