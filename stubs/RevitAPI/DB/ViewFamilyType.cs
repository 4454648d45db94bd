// Stand-in for Revit's ViewFamilyType and the view enums (Revit cannot be had here).
namespace Autodesk.Revit.DB
{
    public enum ViewFamily
    {
        Invalid = 0, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, QuantityTakeoff, Legend, SystemsAnalysisReport,
        FloorPlan, CeilingPlan, AreaPlan, StructuralPlan, Section, Detail, Elevation, Drafting, Sheet, GraphicalColumnSchedule, PanelSchedule
    }

    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6, ProjectBrowser = 7,
        Report = 8, DraftingView = 10, Legend = 11, SystemBrowser = 12, EngineeringPlan = 115, AreaPlan = 116, ColumnSchedule = 122,
        PanelSchedule = 123, Walkthrough = 124, Rendering = 125, SystemsAnalysisReport = 126, Internal = 214, Section = 117, Detail = 118,
        CostReport = 119, LoadsReport = 120, PresureLossReport = 121
    }

    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    public enum DisplayStyle { Undefined = 0, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7, RealisticWithEdges = 8 }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum PartsVisibility { Unset = -1, ShowPartsOnly = 0, ShowOriginalOnly = 1, ShowPartsAndOriginal = 2 }
    public enum ViewDuplicateOption { Duplicate = 0, AsDependent = 1, WithDetailing = 2 }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document d, ViewFamily family, string name) : base(d)
        {
            ViewFamily = family;
            this.name = name;
            familyName = family.ToString();
        }

        public ViewFamily ViewFamily { get; }
        public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
        public bool PlanViewDirection => true;
    }
}
