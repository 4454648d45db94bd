// Stand-in for Revit's FamilyInstance (Revit cannot be had here): a placed family type. Doors and windows sit in
// their host wall at a point on its location line; their size comes from the type's Width and Height and the
// instance's Sill Height, and they hand out Left/Right/Top/Bottom reference planes as the family's references.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public enum FamilyInstanceReferenceType
    {
        Left = 0, CenterLeftRight = 1, Right = 2, Front = 3, CenterFrontBack = 4, Back = 5, Bottom = 6, CenterElevation = 7, Top = 8,
        NotAReference = 12, StrongReference = 13, WeakReference = 14
    }

    public class FamilyInstance : Element
    {
        internal ElementId hostId = ElementId.InvalidElementId;
        internal bool facingFlipped, handFlipped;
        internal StructuralType structuralType = StructuralType.NonStructural;

        internal FamilyInstance(Document d, FamilySymbol symbol, XYZ point, Element host, Level level) : base(d)
        {
            typeId = symbol.Id;
            category = symbol.Category;
            name = symbol.Name;
            hostId = host?.Id ?? ElementId.InvalidElementId;
            levelId = level?.Id ?? (host?.LevelId ?? ElementId.InvalidElementId);
            location = new LocationPoint { owner = this, point = point };
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            DeclareStored(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            if (IsOpening)
            {
                DeclareComputed<FamilyInstance>(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, StorageType.Double, f => f.SillZ - f.LevelElevation, (f, v) => f.SetSill(Convert.ToDouble(v)));
                DeclareComputed<FamilyInstance>(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM, StorageType.Double, f => f.SillZ - f.LevelElevation + f.OpeningHeight);
            }
            DeclareComputed<FamilyInstance>(BuiltInParameter.FAMILY_LEVEL_PARAM, StorageType.ElementId, f => f.levelId);
        }

        public FamilySymbol Symbol
        {
            get => Document.GetElement(typeId) as FamilySymbol;
            set => ChangeTypeId(value.Id);
        }

        public Element Host => Document.GetElement(hostId);
        public Reference HostFace => null;
        public double HostParameter => 0;
        /// <summary>
        /// No nesting in this stub: there is never a super component and never any subcomponent
        /// ids, where Revit lists shared nested instances.
        /// </summary>
        public Element SuperComponent => null;
        public ICollection<ElementId> GetSubComponentIds() => new List<ElementId>();
        public StructuralType StructuralType => structuralType;
        public bool CanFlipFacing => IsOpening;
        public bool CanFlipHand => IsOpening;
        public bool FacingFlipped => facingFlipped;
        public bool HandFlipped => handFlipped;
        public bool Mirrored => facingFlipped ^ handFlipped;
        public bool IsSlaveCopy => false;

        internal bool IsOpening => Category != null && (Category.BuiltInCategory == BuiltInCategory.OST_Doors || Category.BuiltInCategory == BuiltInCategory.OST_Windows) && Host is Wall;

        public bool flipFacing() { Modify(); facingFlipped = !facingFlipped; return true; }
        public bool flipHand() { Modify(); handFlipped = !handFlipped; return true; }

        internal XYZ LocationPointOrZero => (location as LocationPoint)?.point ?? XYZ.Zero;
        internal double LevelElevation => (Document.GetElement(levelId) as Level)?.Elevation ?? 0;
        internal double OpeningWidth => Symbol?.GetValue("Width", 3.0) ?? 3.0;
        internal double OpeningHeight => Symbol?.GetValue("Height", 7.0) ?? 7.0;
        internal double SillZ => LocationPointOrZero.Z;

        private void SetSill(double sill)
        {
            XYZ p = LocationPointOrZero;
            ((LocationPoint)location).point = new XYZ(p.X, p.Y, LevelElevation + sill);
        }

        /// <summary>Faces the host wall's exterior (or away from it when flipped); other instances face +Y turned by their rotation.</summary>
        public XYZ FacingOrientation
        {
            get
            {
                XYZ f = Host is Wall w ? w.Orientation : Transform.CreateRotation(XYZ.BasisZ, ((LocationPoint)location).rotation).OfVector(XYZ.BasisY);
                return facingFlipped ? f.Negate() : f;
            }
        }

        public XYZ HandOrientation
        {
            get
            {
                XYZ facing = Host is Wall w ? w.Orientation : Transform.CreateRotation(XYZ.BasisZ, ((LocationPoint)location).rotation).OfVector(XYZ.BasisY);
                XYZ h = facing.CrossProduct(XYZ.BasisZ).Normalize().Negate();
                return handFlipped ? h.Negate() : h;
            }
        }

        public Transform GetTransform()
        {
            Transform t = Transform.Identity;
            t.Origin = LocationPointOrZero;
            t.BasisX = HandOrientation;
            t.BasisY = FacingOrientation;
            t.BasisZ = XYZ.BasisZ;
            return t;
        }

        public Transform GetTotalTransform() => GetTransform();

        /// <summary>Half sizes across the hand direction, the facing direction and the height.</summary>
        private void Extents(out double halfWidth, out double halfDepth, out double height)
        {
            if (IsOpening)
            {
                halfWidth = OpeningWidth / 2;
                halfDepth = ((Wall)Host).Width / 2;
                height = OpeningHeight;
                return;
            }
            FamilySymbol s = Symbol;
            halfWidth = (s?.GetValue("Width", 1.0) ?? 1.0) / 2;
            halfDepth = (s?.GetValue("Depth", s?.GetValue("Width", 1.0) ?? 1.0) ?? 1.0) / 2;
            height = s?.GetValue("Height", 1.0) ?? 1.0;
        }

        /// <summary>
        /// The view argument is ignored, and the result is a box around the extents or the title
        /// block's sheet rather than the family's real geometry as in Revit.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            // A title block's paper runs from its insertion point by its type's sheet width and height.
            if (Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks)
                return BoundingBoxXYZ.FromPoints(new[] { LocationPointOrZero, LocationPointOrZero + new XYZ(Symbol?.GetValue("Sheet Width", 0.0) ?? 0, Symbol?.GetValue("Sheet Height", 0.0) ?? 0, 0) });
            Extents(out double hw, out double hd, out double h);
            XYZ c = LocationPointOrZero, hand = HandOrientation, face = FacingOrientation;
            List<XYZ> pts = new List<XYZ>();
            foreach (int i in new[] { -1, 1 })
                foreach (int j in new[] { -1, 1 })
                    foreach (double z in new[] { 0.0, h })
                        pts.Add(c.Add(hand.Multiply(i * hw)).Add(face.Multiply(j * hd)).Add(new XYZ(0, 0, z)));
            return BoundingBoxXYZ.FromPoints(pts);
        }

        /// <summary>The family's reference planes, in model coordinates.</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType type)
        {
            Extents(out double hw, out double hd, out double h);
            XYZ c = LocationPointOrZero, hand = HandOrientation, face = FacingOrientation;
            switch (type)
            {
                case FamilyInstanceReferenceType.Left: return new List<Reference> { Reference.ForPlane(this, "Left", c.Subtract(hand.Multiply(hw)), hand) };
                case FamilyInstanceReferenceType.Right: return new List<Reference> { Reference.ForPlane(this, "Right", c.Add(hand.Multiply(hw)), hand) };
                case FamilyInstanceReferenceType.CenterLeftRight: return new List<Reference> { Reference.ForPlane(this, "CenterLeftRight", c, hand) };
                case FamilyInstanceReferenceType.Front: return new List<Reference> { Reference.ForPlane(this, "Front", c.Add(face.Multiply(hd)), face) };
                case FamilyInstanceReferenceType.Back: return new List<Reference> { Reference.ForPlane(this, "Back", c.Subtract(face.Multiply(hd)), face) };
                case FamilyInstanceReferenceType.CenterFrontBack: return new List<Reference> { Reference.ForPlane(this, "CenterFrontBack", c, face) };
                case FamilyInstanceReferenceType.Bottom: return new List<Reference> { Reference.ForPlane(this, "Bottom", c, XYZ.BasisZ) };
                case FamilyInstanceReferenceType.Top: return new List<Reference> { Reference.ForPlane(this, "Top", c.Add(new XYZ(0, 0, h)), XYZ.BasisZ) };
                case FamilyInstanceReferenceType.StrongReference:
                    return GetReferences(FamilyInstanceReferenceType.Left).Concat(GetReferences(FamilyInstanceReferenceType.Right)).ToList();
                case FamilyInstanceReferenceType.WeakReference:
                    return GetReferences(FamilyInstanceReferenceType.CenterLeftRight).ToList();
                default: return new List<Reference>();
            }
        }

        public Reference GetReferenceByName(string name)
        {
            // Only the member names of FamilyInstanceReferenceType resolve here; Revit looks
            // references up by the names given to them in the family.
            if (Enum.TryParse(name, out FamilyInstanceReferenceType t)) return GetReferences(t).FirstOrDefault();
            return null;
        }

        public string GetReferenceName(Reference reference) => reference?.token ?? "";
        public FamilyInstanceReferenceType GetReferenceType(Reference reference) =>
            reference != null && Enum.TryParse(reference.token, out FamilyInstanceReferenceType t) ? t : FamilyInstanceReferenceType.NotAReference;

        internal override Reference FindReference(string token) => GetReferenceByName(token) ?? base.FindReference(token);

        /// <summary>
        /// The geometry is a box of the instance's extents under its transform, not the modelled
        /// solids of the family that Revit returns.
        /// </summary>
        internal override GeometryElement BuildGeometry(Options options)
        {
            Extents(out double hw, out double hd, out double h);
            List<Solid.FaceSpec> specs = BoxSpecs(hw, hd, h);
            Solid local = Solid.FromFaces(this, specs);
            return new GeometryElement(new GeometryObject[] { new GeometryInstance(new List<GeometryObject> { local }, GetTransform()) });
        }

        private List<Solid.FaceSpec> BoxSpecs(double hw, double hd, double h)
        {
            XYZ[] c = new XYZ[8];
            for (int i = 0; i < 8; i++) c[i] = new XYZ((i & 1) == 0 ? -hw : hw, (i & 2) == 0 ? -hd : hd, (i & 4) == 0 ? 0 : h);
            Func<int[], XYZ, string, Solid.FaceSpec> f = (ix, n, tok) => new Solid.FaceSpec
            {
                Loops = new List<List<XYZ>> { ix.Select(k => c[k]).ToList() }, Normal = n, Token = tok,
                Reference = Reference.ForPlane(this, tok, c[ix[0]], n)
            };
            return new List<Solid.FaceSpec>
            {
                f(new[] { 0, 2, 6, 4 }, XYZ.BasisX.Negate(), "face-left"), f(new[] { 1, 5, 7, 3 }, XYZ.BasisX, "face-right"),
                f(new[] { 0, 4, 5, 1 }, XYZ.BasisY.Negate(), "face-back"), f(new[] { 2, 3, 7, 6 }, XYZ.BasisY, "face-front"),
                f(new[] { 0, 1, 3, 2 }, XYZ.BasisZ.Negate(), "face-bottom"), f(new[] { 4, 6, 7, 5 }, XYZ.BasisZ, "face-top")
            };
        }

        internal override bool IsDependentOn(Element other) => other.Id == hostId;
    }
}
