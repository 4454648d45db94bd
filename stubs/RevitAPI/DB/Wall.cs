// Stand-in for Revit's Wall (Revit cannot be had here): a wall along a location line, with its type's width,
// base and top from its level and offsets, and box geometry with a planar face per side, end, top and bottom,
// cut by the doors and windows it hosts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Wall : HostObject
    {
        internal double baseOffset, unconnectedHeight = 10, topOffset;
        internal ElementId topLevelId = ElementId.InvalidElementId;
        internal bool flipped, structural;
        internal StructuralWallUsage structuralUsage = StructuralWallUsage.NonBearing;
        internal WallLocationLine locationLine = WallLocationLine.WallCenterline;
        internal CurtainGrid curtainGrid;

        internal Wall(Document d, Curve curve, WallType type, Level level, double height) : base(d)
        {
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Walls);
            typeId = type.Id;
            levelId = level.Id;
            unconnectedHeight = height;
            location = new LocationCurve { owner = this, curve = curve };
            name = type.Name;
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            DeclareStored(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            DeclareComputed<Wall>(BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, w => w.levelId, (w, v) => w.levelId = (ElementId)v);
            DeclareComputed<Wall>(BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, w => w.baseOffset, (w, v) => w.baseOffset = Convert.ToDouble(v));
            DeclareComputed<Wall>(BuiltInParameter.WALL_HEIGHT_TYPE, StorageType.ElementId, w => w.topLevelId, (w, v) => w.topLevelId = (ElementId)v);
            DeclareComputed<Wall>(BuiltInParameter.WALL_TOP_OFFSET, StorageType.Double, w => w.topOffset, (w, v) => w.topOffset = Convert.ToDouble(v));
            DeclareComputed<Wall>(BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, w => w.Height, (w, v) => { w.topLevelId = ElementId.InvalidElementId; w.unconnectedHeight = Convert.ToDouble(v); });
            DeclareComputed<Wall>(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, StorageType.Integer, w => w.structural ? 1 : 0, (w, v) => w.structural = Convert.ToInt32(v) != 0);
            DeclareComputed<Wall>(BuiltInParameter.WALL_KEY_REF_PARAM, StorageType.Integer, w => (int)w.locationLine, (w, v) => w.locationLine = (WallLocationLine)Convert.ToInt32(v));
            DeclareComputed<Wall>(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, w => w.Curve.Length);
            DeclareComputed<Wall>(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, StorageType.Double, w => w.Width);
        }

        public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
        {
            // The stub takes the first basic wall type it finds in the document. Revit's overload
            // uses the document's default wall type.
            WallType type = document.AllElements.OfType<WallType>().FirstOrDefault(t => t.Kind == WallKind.Basic);
            return Create(document, curve, type.Id, levelId, 10, 0, false, structural);
        }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            WallType type = document.GetElement(wallTypeId) as WallType;
            Level level = document.GetElement(levelId) as Level;
            if (type == null || level == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The wall type or level is not valid.");
            if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("height");
            Wall w = new Wall(document, curve, type, level, height) { baseOffset = offset, flipped = flip, structural = structural };
            if (structural) w.structuralUsage = StructuralWallUsage.Bearing;
            return document.AddElement(w);
        }

        public WallType WallType
        {
            get => Document.GetElement(typeId) as WallType;
            set => ChangeTypeId(value.Id);
        }

        public double Width => WallType?.Width ?? 0;
        public bool Flipped => flipped;
        public void Flip() { Modify(); flipped = !flipped; }
        public CurtainGrid CurtainGrid => WallType?.Kind == WallKind.Curtain ? curtainGrid : null;
        public bool IsStackedWall => WallType?.Kind == WallKind.Stacked;
        public StructuralWallUsage StructuralUsage { get => structuralUsage; set { Modify(); structuralUsage = value; } }

        internal Curve Curve => ((LocationCurve)location).curve;

        /// <summary>The exterior side: the location line's direction turned a quarter to the left, or the other way when flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                XYZ dir = Curve is Line l ? l.Direction : Curve.ComputeTangent(Curve.GetEndParameter(0)).Normalize();
                XYZ n = XYZ.BasisZ.CrossProduct(dir).Normalize();
                if (Curve is Arc)
                {
                    XYZ mid = Curve.Evaluate(0.5, true);
                    n = mid.Subtract(((Arc)Curve).Center).Normalize();
                }
                return flipped ? n.Negate() : n;
            }
        }

        internal double BaseZ => ((Document.GetElement(levelId) as Level)?.Elevation ?? 0) + baseOffset;

        internal double TopZ
        {
            get
            {
                Level top = Document.GetElement(topLevelId) as Level;
                return top != null ? top.Elevation + topOffset : BaseZ + unconnectedHeight;
            }
        }

        internal double Height => TopZ - BaseZ;

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            XYZ n = Orientation.Multiply(Width / 2);
            IEnumerable<XYZ> pts = Curve.Tessellate().SelectMany(p => new[] { p.Add(n), p.Subtract(n) });
            BoundingBoxXYZ bb = BoundingBoxXYZ.FromPoints(pts);
            return new BoundingBoxXYZ { Min = new XYZ(bb.Min.X, bb.Min.Y, BaseZ), Max = new XYZ(bb.Max.X, bb.Max.Y, TopZ) };
        }

        internal IEnumerable<FamilyInstance> HostedOpenings => Document.AllElements.OfType<FamilyInstance>().Where(f => f.hostId == Id);

        internal override GeometryElement BuildGeometry(Options options)
        {
            // A wall whose location curve is not a line gets empty geometry in this stub. Revit
            // builds solid geometry for curved walls too.
            if (!(Curve is Line)) return new GeometryElement(new GeometryObject[] { });
            return new GeometryElement(new GeometryObject[] { BuildSolid() });
        }

        /// <summary>The wall's box, with a rectangular hole through both sides for each hosted opening.</summary>
        internal Solid BuildSolid()
        {
            Line line = (Line)Curve;
            XYZ d = line.Direction, n = Orientation, half = n.Multiply(Width / 2);
            double z0 = BaseZ, z1 = TopZ, len = line.Length;
            XYZ s = line.GetEndPoint(0), e = line.GetEndPoint(1);
            Func<XYZ, double, XYZ> at = (p, z) => new XYZ(p.X, p.Y, z);
            XYZ so = s.Add(half), si = s.Subtract(half), eo = e.Add(half), ei = e.Subtract(half);
            List<Solid.FaceSpec> specs = new List<Solid.FaceSpec>();
            List<List<XYZ>> extLoops = new List<List<XYZ>> { new List<XYZ> { at(so, z0), at(eo, z0), at(eo, z1), at(so, z1) } };
            List<List<XYZ>> intLoops = new List<List<XYZ>> { new List<XYZ> { at(ei, z0), at(si, z0), at(si, z1), at(ei, z1) } };
            foreach (FamilyInstance f in HostedOpenings)
            {
                double c = f.LocationPointOrZero.Subtract(s).DotProduct(d), w = f.OpeningWidth / 2, b = f.SillZ, t = f.SillZ + f.OpeningHeight;
                if (c - w <= 1e-6 || c + w >= len - 1e-6) continue;
                b = Math.Max(b, z0); t = Math.Min(t, z1);
                XYZ a0 = s.Add(d.Multiply(c - w)), a1 = s.Add(d.Multiply(c + w));
                bool atBase = b <= z0 + 1e-6;
                if (!atBase)
                {
                    extLoops.Add(new List<XYZ> { at(a0.Add(half), b), at(a0.Add(half), t), at(a1.Add(half), t), at(a1.Add(half), b) });
                    intLoops.Add(new List<XYZ> { at(a1.Subtract(half), b), at(a1.Subtract(half), t), at(a0.Subtract(half), t), at(a0.Subtract(half), b) });
                    specs.Add(Spec(new List<XYZ> { at(a0.Add(half), b), at(a1.Add(half), b), at(a1.Subtract(half), b), at(a0.Subtract(half), b) }, XYZ.BasisZ, "sill-" + f.Id));
                }
                else
                {
                    // A door at the base notches the bottom edge: the side faces become U shapes.
                    extLoops[0] = Notch(extLoops[0], at(a0.Add(half), z0), at(a1.Add(half), z0), t);
                    intLoops[0] = Notch(intLoops[0], at(a1.Subtract(half), z0), at(a0.Subtract(half), z0), t);
                }
                specs.Add(Spec(new List<XYZ> { at(a0.Add(half), b), at(a0.Subtract(half), b), at(a0.Subtract(half), t), at(a0.Add(half), t) }, d, "jamb-" + f.Id + "-0"));
                specs.Add(Spec(new List<XYZ> { at(a1.Subtract(half), b), at(a1.Add(half), b), at(a1.Add(half), t), at(a1.Subtract(half), t) }, d.Negate(), "jamb-" + f.Id + "-1"));
                specs.Add(Spec(new List<XYZ> { at(a0.Add(half), t), at(a0.Subtract(half), t), at(a1.Subtract(half), t), at(a1.Add(half), t) }, XYZ.BasisZ.Negate(), "head-" + f.Id));
            }
            specs.Insert(0, new Solid.FaceSpec { Loops = extLoops, Normal = n, Token = "wall-exterior", Reference = Reference.ForPlane(this, "wall-exterior", at(so, z0), n) });
            specs.Insert(1, new Solid.FaceSpec { Loops = intLoops, Normal = n.Negate(), Token = "wall-interior", Reference = Reference.ForPlane(this, "wall-interior", at(si, z0), n.Negate()) });
            specs.Add(Spec(new List<XYZ> { at(si, z0), at(so, z0), at(so, z1), at(si, z1) }, d.Negate(), "wall-end0"));
            specs.Add(Spec(new List<XYZ> { at(eo, z0), at(ei, z0), at(ei, z1), at(eo, z1) }, d, "wall-end1"));
            specs.Add(Spec(new List<XYZ> { at(so, z1), at(eo, z1), at(ei, z1), at(si, z1) }, XYZ.BasisZ, "wall-top"));
            specs.Add(Spec(new List<XYZ> { at(si, z0), at(ei, z0), at(eo, z0), at(so, z0) }, XYZ.BasisZ.Negate(), "wall-bottom"));
            return Solid.FromFaces(this, specs);
        }

        private static List<XYZ> Notch(List<XYZ> outer, XYZ from, XYZ to, double top)
        {
            // outer runs p0 (start, bottom), p1 (end, bottom), ... ; insert the notch between them.
            List<XYZ> r = new List<XYZ> { outer[0], from, new XYZ(from.X, from.Y, top), new XYZ(to.X, to.Y, top), to };
            r.AddRange(outer.Skip(1));
            return r;
        }

        private Solid.FaceSpec Spec(List<XYZ> loop, XYZ normal, string token) =>
            new Solid.FaceSpec { Loops = new List<List<XYZ>> { loop }, Normal = normal, Token = token, Reference = Reference.ForPlane(this, token, loop[0], normal) };

        internal override bool IsDependentOn(Element other) => false;
    }

    public enum StructuralWallUsage { NonBearing = 0, Bearing = 1, Shear = 2, Combined = 3 }
    public enum WallLocationLine { WallCenterline = 0, CoreCenterline = 1, FinishFaceExterior = 2, FinishFaceInterior = 3, CoreExterior = 4, CoreInterior = 5 }

    public class CurtainGrid : APIObject
    {
        /// <summary>U lines run along the wall at heights above its base, V lines up the wall at offsets along it.</summary>
        internal readonly List<ElementId> uLineIds = new List<ElementId>(), vLineIds = new List<ElementId>();
        public ICollection<ElementId> GetUGridLineIds() => uLineIds.ToList();
        public ICollection<ElementId> GetVGridLineIds() => vLineIds.ToList();

        internal readonly List<ElementId> panelIds = new List<ElementId>();
        public ICollection<ElementId> GetPanelIds() => panelIds.ToList();
        internal readonly List<ElementId> mullionIds = new List<ElementId>();
        public ICollection<ElementId> GetMullionIds() => mullionIds.ToList();
    }
}
