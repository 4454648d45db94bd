// Stand-in for Revit's ImageInstance, ImagePlacementOptions and BoxPlacement (Revit cannot be had here): an image
// placed in a view, a box of its type's size (at 72 dpi) that can be resized and moved.
namespace Autodesk.Revit.DB
{
    public enum BoxPlacement { TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, Center = 4 }

    public class ImagePlacementOptions
    {
        public ImagePlacementOptions() : this(XYZ.Zero, BoxPlacement.Center) { }
        public ImagePlacementOptions(XYZ location, BoxPlacement placementPoint) { Location = location; PlacementPoint = placementPoint; }
        public XYZ Location { get; set; }
        public BoxPlacement PlacementPoint { get; set; }
    }

    public class ImageInstance : Element
    {
        internal XYZ center;
        internal double width, height;
        internal bool lockProportions = true;

        internal ImageInstance(Document d, View view, ImageType type) : base(d)
        {
            typeId = type.Id;
            ownerViewId = view.Id;
            name = type.Name;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_RasterImages);
            width = type.pixelWidth / type.Resolution / 12.0;
            height = type.pixelHeight / type.Resolution / 12.0;
            DeclareStored(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
        }

        public static ImageInstance Create(Document document, View view, ElementId imageTypeId, ImagePlacementOptions options)
        {
            // Only a null view is rejected here; Revit also throws for a view in which images
            // cannot be placed.
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            if (!(document.GetElement(imageTypeId) is ImageType type)) throw new Autodesk.Revit.Exceptions.ArgumentException("imageTypeId is not an image type.");
            ImageInstance inst = new ImageInstance(document, view, type);
            options = options ?? new ImagePlacementOptions();
            inst.center = inst.CenterFor(options.Location ?? XYZ.Zero, options.PlacementPoint);
            return document.AddElement(inst);
        }

        public double Width
        {
            get => width;
            set
            {
                if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Width");
                Modify();
                if (lockProportions && width > 0) height *= value / width;
                width = value;
            }
        }

        public double Height
        {
            get => height;
            set
            {
                if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Height");
                Modify();
                if (lockProportions && height > 0) width *= value / height;
                height = value;
            }
        }

        public bool LockProportions { get => lockProportions; set { Modify(); lockProportions = value; } }

        public void SetLocation(XYZ location, BoxPlacement placementPoint)
        {
            Modify();
            center = CenterFor(location, placementPoint);
        }

        public XYZ GetLocation(BoxPlacement placementPoint)
        {
            XYZ f = Corner(placementPoint);
            return new XYZ(center.X + f.X * width, center.Y + f.Y * height, 0);
        }

        private XYZ CenterFor(XYZ location, BoxPlacement placementPoint)
        {
            XYZ f = Corner(placementPoint);
            return new XYZ(location.X - f.X * width, location.Y - f.Y * height, 0);
        }

        /// <summary>Where the placement point lies from the centre, in halves of the width and height.</summary>
        private static XYZ Corner(BoxPlacement p)
        {
            if (p == BoxPlacement.Center) return XYZ.Zero;
            double sx = p == BoxPlacement.TopLeft || p == BoxPlacement.BottomLeft ? -0.5 : 0.5;
            double sy = p == BoxPlacement.BottomLeft || p == BoxPlacement.BottomRight ? -0.5 : 0.5;
            return new XYZ(sx, sy, 0);
        }

        public override BoundingBoxXYZ get_BoundingBox(View view) =>
            new BoundingBoxXYZ { Min = new XYZ(center.X - width / 2, center.Y - height / 2, 0), Max = new XYZ(center.X + width / 2, center.Y + height / 2, 0) };

        internal override bool IsDependentOn(Element other) => other.Id == typeId || other.Id == ownerViewId;
    }
}
