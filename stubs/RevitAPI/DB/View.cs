// Stand-in for Revit's View (Revit cannot be had here): name, type, scale, orientation, crop box, hidden
// elements and categories, graphic overrides, and which elements it shows.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        internal ViewType viewType;
        internal int scale = 100;
        internal XYZ origin = XYZ.Zero, viewDirection = XYZ.BasisZ, upDirection = XYZ.BasisY, rightDirection = XYZ.BasisX;
        internal BoundingBoxXYZ cropBox;
        internal bool cropBoxActive, cropBoxVisible = true, annotationCropActive, isTemplate;
        internal ElementId viewTemplateId = ElementId.InvalidElementId;
        internal ViewDetailLevel detailLevel = ViewDetailLevel.Medium;
        internal DisplayStyle displayStyle = DisplayStyle.HLR;
        internal ViewDiscipline discipline = ViewDiscipline.Architectural;
        internal PartsVisibility partsVisibility = PartsVisibility.ShowOriginalOnly;
        internal HashSet<long> hiddenElements = new HashSet<long>();
        internal HashSet<long> hiddenCategories = new HashSet<long>();
        internal HashSet<long> isolatedElements = new HashSet<long>();
        internal HashSet<long> temporaryHidden = new HashSet<long>();
        internal Dictionary<long, OverrideGraphicSettings> elementOverrides = new Dictionary<long, OverrideGraphicSettings>();
        internal Dictionary<long, OverrideGraphicSettings> categoryOverrides = new Dictionary<long, OverrideGraphicSettings>();
        internal ElementId sketchPlaneId = ElementId.InvalidElementId;
        internal List<long> detailDrawOrder = new List<long>();

        internal View(Document d, ViewType type, string name) : base(d)
        {
            viewType = type;
            this.name = name;
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_Views);
            DeclareComputed<View>(BuiltInParameter.VIEW_NAME, StorageType.String, v => v.name, (v, x) => v.Name = (string)x);
            DeclareComputed<View>(BuiltInParameter.VIEW_SCALE, StorageType.Integer, v => v.scale, (v, x) => v.scale = Convert.ToInt32(x));
            DeclareComputed<View>(BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC, StorageType.Integer, v => v.scale, (v, x) => v.scale = Convert.ToInt32(x));
            DeclareComputed<View>(BuiltInParameter.VIEW_DETAIL_LEVEL, StorageType.Integer, v => (int)v.detailLevel, (v, x) => v.detailLevel = (ViewDetailLevel)Convert.ToInt32(x));
            DeclareComputed<View>(BuiltInParameter.VIEWER_CROP_REGION, StorageType.Integer, v => v.cropBoxActive ? 1 : 0, (v, x) => v.cropBoxActive = Convert.ToInt32(x) != 0);
            DeclareComputed<View>(BuiltInParameter.VIEWER_CROP_BOX_VISIBLE, StorageType.Integer, v => v.cropBoxVisible ? 1 : 0, (v, x) => v.cropBoxVisible = Convert.ToInt32(x) != 0);
            DeclareComputed<View>(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, StorageType.Integer, v => v.annotationCropActive ? 1 : 0, (v, x) => v.annotationCropActive = Convert.ToInt32(x) != 0);
            DeclareComputed<View>(BuiltInParameter.VIEW_TEMPLATE, StorageType.ElementId, v => v.viewTemplateId, (v, x) => v.viewTemplateId = (ElementId)x);
            DeclareStored(BuiltInParameter.VIEW_DESCRIPTION, StorageType.String, "");
        }

        public override string Name
        {
            get => name;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty.");
                if (Document.AllElements.OfType<View>().Any(v => v != this && v.viewType == viewType && v.name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Name must be unique.");
                base.Name = value;
            }
        }

        public ViewType ViewType => viewType;
        public bool IsTemplate => isTemplate;
        /// <summary>
        /// This is just the name here; Revit's title is also prefixed with the view type.
        /// </summary>
        public string Title => name;
        /// <summary>
        /// This is always true in this stub; Revit answers false for views that cannot be printed,
        /// such as templates.
        /// </summary>
        public bool CanBePrinted => true;
        public virtual bool IsAssemblyView => false;

        public int Scale
        {
            get => scale;
            set
            {
                if (value < 1 || value > 24000) throw new Autodesk.Revit.Exceptions.ArgumentException("The scale is out of range.");
                Modify(); scale = value;
            }
        }

        public XYZ Origin => origin;
        public XYZ ViewDirection => viewDirection;
        public XYZ UpDirection => upDirection;
        public XYZ RightDirection => rightDirection;

        public ViewDetailLevel DetailLevel { get => detailLevel; set { Modify(); detailLevel = value; } }
        public DisplayStyle DisplayStyle { get => displayStyle; set { Modify(); displayStyle = value; } }
        public ViewDiscipline Discipline { get => discipline; set { Modify(); discipline = value; } }
        public PartsVisibility PartsVisibility { get => partsVisibility; set { Modify(); partsVisibility = value; } }
        public bool CanModifyDisplayStyle() => true;
        public bool CanModifyDetailLevel() => true;

        public ElementId ViewTemplateId
        {
            get => viewTemplateId;
            set { Modify(); viewTemplateId = value ?? ElementId.InvalidElementId; }
        }

        public SketchPlane SketchPlane
        {
            get => Document.GetElement(sketchPlaneId) as SketchPlane;
            set { Modify(); sketchPlaneId = value?.Id ?? ElementId.InvalidElementId; }
        }

        /// <summary>The crop box; when none was set it covers the model elements the view can show.</summary>
        public BoundingBoxXYZ CropBox
        {
            get => (cropBox ?? DefaultCropBox())?.Copy();
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("CropBox");
                Modify();
                cropBox = value.Copy();
            }
        }

        internal virtual BoundingBoxXYZ DefaultCropBox()
        {
            BoundingBoxXYZ all = BoundingBoxXYZ.FromPoints(Document.AllElements
                .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model)
                .Select(e => e.get_BoundingBox(null)).Where(b => b != null).SelectMany(b => b.ModelCorners()));
            if (all == null) all = new BoundingBoxXYZ { Min = new XYZ(-50, -50, -50), Max = new XYZ(50, 50, 50) };
            XYZ pad = new XYZ(5, 5, 5);
            return new BoundingBoxXYZ { Min = all.Min - pad, Max = all.Max + pad };
        }

        public bool CropBoxActive { get => cropBoxActive; set { Modify(); cropBoxActive = value; } }
        public bool CropBoxVisible { get => cropBoxVisible; set { Modify(); cropBoxVisible = value; } }

        public ViewCropRegionShapeManager GetCropRegionShapeManager() => new ViewCropRegionShapeManager(this);

        // ---- hiding ----
        public void HideElements(ICollection<ElementId> ids)
        {
            Modify();
            foreach (ElementId id in ids)
            {
                Element e = Document.GetElement(id);
                if (e == null || !e.CanBeHidden(this)) throw new Autodesk.Revit.Exceptions.ArgumentException("One or more elements cannot be hidden in the view.");
                hiddenElements.Add(id.Value);
            }
        }

        public void UnhideElements(ICollection<ElementId> ids)
        {
            Modify();
            foreach (ElementId id in ids) hiddenElements.Remove(id.Value);
        }

        /// <summary>
        /// This is always true here, whatever the category; in Revit some categories cannot be
        /// hidden and this returns false.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId.Value);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Modify();
            if (hide) hiddenCategories.Add(categoryId.Value); else hiddenCategories.Remove(categoryId.Value);
        }

        public bool GetVisibility(Category category) => !GetCategoryHidden(category.Id);
        public void SetVisibility(Category category, bool visible) => SetCategoryHidden(category.Id, !visible);

        public void IsolateElementsTemporary(ICollection<ElementId> ids)
        {
            Modify();
            isolatedElements = new HashSet<long>(ids.Select(i => i.Value));
        }

        public void HideElementsTemporary(ICollection<ElementId> ids)
        {
            Modify();
            foreach (ElementId id in ids) temporaryHidden.Add(id.Value);
        }

        /// <summary>
        /// The mode is ignored here, so any isolated or temporarily hidden element counts; Revit
        /// tests only the given mode.
        /// </summary>
        public bool IsInTemporaryViewMode(TemporaryViewMode mode) => isolatedElements.Count > 0 || temporaryHidden.Count > 0;

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            Modify();
            isolatedElements.Clear();
            temporaryHidden.Clear();
        }

        public void ConvertTemporaryHideIsolateToPermanent()
        {
            Modify();
            if (isolatedElements.Count > 0)
            {
                foreach (Element e in Document.AllElements)
                    if (!isolatedElements.Contains(e.Id.Value) && e.Category != null && e.CanBeHidden(this) && ShowsByGeometry(e)) hiddenElements.Add(e.Id.Value);
            }
            foreach (long id in temporaryHidden) hiddenElements.Add(id);
            isolatedElements.Clear();
            temporaryHidden.Clear();
        }

        // ---- overrides ----
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings) { Modify(); elementOverrides[id.Value] = new OverrideGraphicSettings(settings); }
        public OverrideGraphicSettings GetElementOverrides(ElementId id) => new OverrideGraphicSettings(elementOverrides.TryGetValue(id.Value, out var o) ? o : null);
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings settings) { Modify(); categoryOverrides[categoryId.Value] = new OverrideGraphicSettings(settings); }
        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) => new OverrideGraphicSettings(categoryOverrides.TryGetValue(categoryId.Value, out var o) ? o : null);
        public bool AreGraphicsOverridesAllowed() => !isTemplate;
        /// <summary>
        /// This is always empty in this stub; Revit returns the filters applied to the view.
        /// </summary>
        public ICollection<ElementId> GetFilters() => new List<ElementId>();

        // ---- display: shadows and sun, silhouettes, depth cueing ----
        internal int shadowIntensity = 50, sunlightIntensity = 80;
        internal bool silhouettes, depthCueing;
        internal int depthCueStart, depthCueEnd = 100, depthCueFade = 100;

        public int ShadowIntensity { get => shadowIntensity; set { Modify(); shadowIntensity = Percent(value); } }
        public int SunlightIntensity { get => sunlightIntensity; set { Modify(); sunlightIntensity = Percent(value); } }
        public SunAndShadowSettings SunAndShadowSettings => Document.AllElements.OfType<SunAndShadowSettings>().FirstOrDefault();

        public ViewDisplayModel GetViewDisplayModel() => new ViewDisplayModel { EnableSilhouettes = silhouettes };
        public void SetViewDisplayModel(ViewDisplayModel model) { Modify(); silhouettes = model.EnableSilhouettes; }

        /// <summary>Depth cueing fades what lies deeper in sections and elevations.</summary>
        public bool CanUseDepthCueing() => viewType == ViewType.Elevation || viewType == ViewType.Section;

        public ViewDisplayDepthCueing GetDepthCueing()
        {
            if (!CanUseDepthCueing()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot use depth cueing.");
            ViewDisplayDepthCueing d = new ViewDisplayDepthCueing { EnableDepthCueing = depthCueing, FadeTo = depthCueFade };
            d.SetStartEndPercentages(depthCueStart, depthCueEnd);
            return d;
        }

        public void SetDepthCueing(ViewDisplayDepthCueing settings)
        {
            if (!CanUseDepthCueing()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot use depth cueing.");
            Modify();
            depthCueing = settings.EnableDepthCueing;
            depthCueStart = settings.StartPercentage;
            depthCueEnd = settings.EndPercentage;
            depthCueFade = settings.FadeTo;
        }

        internal static int Percent(int value)
        {
            if (value < 0 || value > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value");
            return value;
        }

        // ---- duplication ----
        public bool CanViewBeDuplicated(ViewDuplicateOption option) => viewType != ViewType.DrawingSheet || option == ViewDuplicateOption.Duplicate;

        /// <summary>
        /// The option is ignored here, so With Detailing and As Dependent give the same copy as
        /// Duplicate; in Revit they differ.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            View copy = (View)CaptureState();
            copy.deleted = false;
            copy.entities = new Dictionary<Guid, ExtensibleStorage.Entity>();
            string baseName = name + " Copy ";
            int i = 1;
            while (Document.AllElements.OfType<View>().Any(v => v.viewType == viewType && v.name == baseName + i)) i++;
            copy.name = baseName + i;
            Document.AddElement(copy);
            return copy.Id;
        }

        // ---- what the view shows ----
        /// <summary>Whether the view shows the element: its own annotation, model elements inside its range, not hidden.</summary>
        internal bool ShowsElement(Element e)
        {
            if (e == null || e.deleted || e is View || e is ElementType || e.Category == null) return false;
            if (e.ViewSpecific) return e.OwnerViewId == Id && !IsElementHiddenInView(e);
            if (IsElementHiddenInView(e)) return false;
            return ShowsByGeometry(e);
        }

        internal bool IsElementHiddenInView(Element e)
        {
            if (hiddenElements.Contains(e.Id.Value) || temporaryHidden.Contains(e.Id.Value)) return true;
            if (isolatedElements.Count > 0 && !isolatedElements.Contains(e.Id.Value)) return true;
            Category c = e.Category;
            if (c != null && (hiddenCategories.Contains(c.Id.Value) || (c.Parent != null && hiddenCategories.Contains(c.Parent.Id.Value)))) return true;
            return false;
        }

        /// <summary>Model elements inside the view's range (and crop, when active); views decide by kind.</summary>
        internal virtual bool ShowsByGeometry(Element e)
        {
            if (e.Category == null || e.Category.CategoryType != CategoryType.Model) return e is Grid;
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            if (bb == null) return false;
            BoundingBoxXYZ crop = cropBox ?? DefaultCropBox();
            Transform inv = crop.Transform.Inverse;
            BoundingBoxXYZ local = BoundingBoxXYZ.FromPoints(bb.ModelCorners().Select(p => inv.OfPoint(p)));
            const double tol = 1e-6;
            bool depth = local.Max.Z >= crop.Min.Z - tol && local.Min.Z <= crop.Max.Z + tol;
            if (!depth) return false;
            if (!cropBoxActive) return true;
            return local.Max.X >= crop.Min.X - tol && local.Min.X <= crop.Max.X + tol && local.Max.Y >= crop.Min.Y - tol && local.Min.Y <= crop.Max.Y + tol;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view) => cropBox?.Copy();
        public override bool CanBeHidden(View view) => false;
    }

    public enum TemporaryViewMode { TemporaryHideIsolate = 1, RevealHiddenElements = 2, WorksharingDisplay = 3, TemporaryViewProperties = 4 }

    public class ViewCropRegionShapeManager
    {
        private readonly View view;
        internal ViewCropRegionShapeManager(View view) { this.view = view; }
        public bool CanHaveShape => true;
        /// <summary>
        /// This is always false, and RemoveCropRegionShape only marks the view changed;
        /// GetCropShape always gives the crop box's rectangle, where Revit can hold a
        /// non-rectangular crop shape.
        /// </summary>
        public bool ShapeSet => false;
        public bool CanHaveAnnotationCrop => true;

        public IList<CurveLoop> GetCropShape()
        {
            BoundingBoxXYZ b = view.CropBox;
            Transform t = b.Transform;
            XYZ p0 = t.OfPoint(new XYZ(b.Min.X, b.Min.Y, b.Min.Z)), p1 = t.OfPoint(new XYZ(b.Max.X, b.Min.Y, b.Min.Z));
            XYZ p2 = t.OfPoint(new XYZ(b.Max.X, b.Max.Y, b.Min.Z)), p3 = t.OfPoint(new XYZ(b.Min.X, b.Max.Y, b.Min.Z));
            return new List<CurveLoop> { CurveLoop.Create(new List<Curve> { Line.CreateBound(p0, p1), Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p0) }) };
        }

        public void RemoveCropRegionShape() { view.Modify(); }
        public double TopAnnotationCropOffset { get; set; }
        public double BottomAnnotationCropOffset { get; set; }
        public double LeftAnnotationCropOffset { get; set; }
        public double RightAnnotationCropOffset { get; set; }
    }
}
