/*
 * Holds the naming constants, millimetre layout defaults and record types used when laying out
 * window views on sheets. WindowPresentationSettings supplies fixed name strings, each paired with
 * a Legacy alternative, plus per-instance layout dimensions in millimetres. WindowPresentationItem
 * records one presented window, and WindowPresentationRunResult gathers run totals, timings and
 * all items. The crop and isolation result classes record per-view outcomes, and WindowSheetRectFt
 * is a rectangle in feet. These types only store values; apart from the derived properties of
 * WindowSheetRectFt, none of them validates or computes anything.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Constants are shared by all instances, while the instance fields are defaults that a caller
    /// can change before a run; nothing here checks that the margins, cells and zones fit together
    /// on one sheet.
    /// </summary>
    public class WindowPresentationSettings
    {
        /// <summary>
        /// Each name below comes as a current value and a Legacy value, so callers have both
        /// spellings for every view, sheet, viewport, region and text style name.
        /// </summary>
        public const string SourceViewPrefix = "CD WINDOW - ";

        public const string SourceViewPrefixLegacy = "AI_WINDOW_LEGEND_";

        public const string SheetNumberPrefix = "CD-50-WN-";

        public const string SheetNumberPrefixLegacy = "AI-W-";

        public const string SheetNamePrefix = "CD WINDOW PRESENTATION";

        public const string SheetNamePrefixLegacy = "AI Window Presentation";

        public const string ViewportTypeNoTitle = "GALROLIA Viewport — No Title";

        public const string ViewportTypeNoTitleLegacy = "AI Viewport — No Title";

        public const string AiHeaderFilledRegionType = "GALROLIA Header Light Grey";

        public const string AiHeaderFilledRegionTypeLegacy = "AI Header Light Grey";

        public const string TextHeading = "GALROLIA Sheet Heading 4.0mm";

        public const string TextHeadingLegacy = "AI Sheet Heading 4.0mm";

        public const string TextCode = "GALROLIA Cell Code 3.5mm";

        public const string TextCodeLegacy = "AI Cell Code 3.5mm";

        public const string TextCellBody = "GALROLIA Cell Text 2.5mm";

        public const string TextCellBodyLegacy = "AI Cell Text 2.5mm";

        /// <summary>
        /// Exact conversion between millimetres and feet, the internal length unit of Revit; for
        /// example, 170 mm / 304.8 is about 0.558 ft.
        /// </summary>
        public const double MmPerFoot = 304.8;

        /// <summary>
        /// Instance layout values are in millimetres and must be divided by MmPerFoot before they
        /// are used as Revit sheet coordinates.
        /// </summary>
        public double LeftMarginMm = 15d;

        public double RightMarginMm = 15d;

        public double TopMarginMm = 18d;

        public double BottomReservedTitleBlockMm = 55d;

        public double SheetHeadingBandHeightMm = 12d;

        public double CellGapMm = 7d;

        /// <summary>
        /// By default the preferred and minimum cell sizes are equal (170 by 132 mm); nothing here
        /// keeps the preferred size at or above the minimum once a caller edits either one.
        /// </summary>
        public double PreferredCellWidthMm = 170d;

        public double PreferredCellHeightMm = 132d;

        public double MinimumCellWidthMm = 170d;

        public double MinimumCellHeightMm = 132d;

        /// <summary>
        /// Under the defaults the header zone equals the sum of its two rows (7 + 7 = 14 mm), but
        /// these are three independent fields, so editing one does not update the others.
        /// </summary>
        public double HeaderZoneHeightMm = 14d;

        public double HeaderTopRowHeightMm = 7d;

        public double HeaderBottomRowHeightMm = 7d;

        public double DataZoneHeightMm = 28d;

        public double GraphicPaddingMm = 7d;

        public double ViewportFitToleranceMm = 5d;

        public double DataLabelColumnWidthMm = 34d;

        /// <summary>
        /// Each settings instance gets its own mutable list of integer scale denominators, by
        /// default 25, 50, 75 and 100.
        /// </summary>
        public List<int> AllowedScales = new List<int> { 25, 50, 75, 100 };
    }

    /// <summary>
    /// Mutable record for one presented window, gathering its names, sizes, chosen scale, placement
    /// checks and element ids.
    /// </summary>
    public class WindowPresentationItem
    {
        public string Code;

        public string SourceViewName;

        public string SheetNumber;

        public string SheetName;

        public int CellIndex;

        public string ViewportTypeName;

        public bool ViewportTitleHidden;

        public int Quantity;

        public string FamilyName;

        public string TypeName;

        public double WidthMm;

        public double HeightMm;

        /// <summary>
        /// OriginalScale and SelectedScale are stored separately, and ScaleChanged is its own flag
        /// rather than being derived by comparing the two.
        /// </summary>
        public int OriginalScale;

        public int SelectedScale;

        public bool ScaleChanged;

        public double CellWidthMm;

        public double CellHeightMm;

        public double GraphicZoneWidthMm;

        public double GraphicZoneHeightMm;

        public double AvailableGraphicWidthMm;

        public double AvailableGraphicHeightMm;

        public double ViewportActualWidthMm;

        public double ViewportActualHeightMm;

        public bool ViewportFitsCell;

        public bool ViewportCentred;

        public bool Oversized;

        public bool PlacementPassed;

        public bool UsedSymbolicFallback;

        public string FailureReason;

        /// <summary>
        /// Element ids start as InvalidElementId rather than null, so an unset id can be compared
        /// without a null check.
        /// </summary>
        public ElementId SourceViewId = ElementId.InvalidElementId;

        public ElementId RepresentativeWindowId = ElementId.InvalidElementId;

        public ElementId SheetId = ElementId.InvalidElementId;

        public ElementId ViewportId = ElementId.InvalidElementId;

        public double LocalHeaderHeightMm;
    }

    /// <summary>
    /// Run-level totals; Items starts as an empty list rather than null, and the duration fields
    /// hold millisecond counts as long values.
    /// </summary>
    public class WindowPresentationRunResult
    {
        public int WindowInstanceCount;

        public int WindowGroupCount;

        public int RealSourceViewCount;

        public int UnsupportedGroupCount;

        public int CropRefinedViewCount;

        public int IsolatedSourceViewCount;

        public int SheetCount;

        public int PlacedViewCount;

        public int FailedCount;

        public int TextNoteCount;

        public int ExplicitRegenerateCount;

        public int WindowCollectionCount;

        public int IsolationElementCollectorCount;

        public int TotalElementsHidden;

        /// <summary>
        /// There is one counter for each default allowed scale, so a scale added to AllowedScales
        /// has no matching counter here.
        /// </summary>
        public int Scale25Count;

        public int Scale50Count;

        public int Scale75Count;

        public int Scale100Count;

        public int ColumnCountPerSheet;

        public int RowCountPerSheet;

        public long SourceViewCreationDurationMs;

        public long CropRefinementDurationMs;

        public int CropRefinementRegenerateCount;

        public long IsolationDurationMs;

        public long SheetStructureDurationMs;

        public long ViewportDurationMs;

        public long TextDurationMs;

        public long TotalDurationMs;

        public string TitleBlockFamilyName;

        public string TitleBlockTypeName;

        public string LogPath;

        public string FailureReason;

        public bool SummaryPassed;

        public bool PerformancePassed;

        public string PerformanceFailureReason;

        public List<WindowPresentationItem> Items = new List<WindowPresentationItem>();
    }

    /// <summary>
    /// Each instance starts with margins of 200 mm horizontally and 150 mm vertically; the
    /// remaining fields hold measured extents, crop sizes and clearances for one source view.
    /// </summary>
    public class WindowCropRefinementResult
    {
        public double HorizontalMarginMm = 200d;

        public double VerticalMarginMm = 150d;

        public string SourceViewName;

        public string WindowCode;

        public string FamilyName;

        public string TypeName;

        public double NominalWidthMm;

        public double NominalHeightMm;

        public int SourceViewScale;

        public int KeepElementCount;

        public int ViewSpecificBoundingBoxCount;

        public int FallbackBoundingBoxCount;

        /// <summary>
        /// Visible extents are stored as raw min/max pairs in local coordinates, apart from the
        /// millimetre width and height fields.
        /// </summary>
        public double VisibleMinLocalX;

        public double VisibleMaxLocalX;

        public double VisibleMinLocalY;

        public double VisibleMaxLocalY;

        public double VisibleGeometryWidthMm;

        public double VisibleGeometryHeightMm;

        public double ProvisionalCropWidthMm;

        public double ProvisionalCropHeightMm;

        public double FinalCropWidthMm;

        public double FinalCropHeightMm;

        public double LeftClearancePaperMm;

        public double RightClearancePaperMm;

        public double BottomClearancePaperMm;

        public double TopClearancePaperMm;

        public bool CropTransformModified;

        public bool SectionDepthModified;

        public bool CropRefinementSucceeded;

        public string FailureReason;

        public bool UsedVisibleGeometryFallback;

        public ElementId SourceViewId = ElementId.InvalidElementId;

        public ElementId RepresentativeWindowId = ElementId.InvalidElementId;
    }

    /// <summary>
    /// Filled by WindowPresentationIsolationService.IsolateWindow; the keep sets are stored as
    /// integer strings so they can be logged directly.
    /// </summary>
    public class WindowIsolationResult
    {
        public string SourceViewName;

        public string WindowCode;

        public int WindowKeepIdCount;

        public int VisibleElementCountBefore;

        public int CategoryHiddenCount;

        public int ElementHiddenCount;

        public int VisibleNonWindowElementCountAfter;

        public bool RepresentativeWindowVisible;

        public bool HostWallHidden;

        public int FloorElementsRemaining;

        public int WallElementsRemaining;

        public int DoorElementsRemaining;

        public int OtherWindowElementsRemaining;

        public bool IsolationPassed;

        public string FailureReason;

        public ElementId SourceViewId = ElementId.InvalidElementId;

        public ElementId RepresentativeWindowId = ElementId.InvalidElementId;

        public ElementId HostWallId = ElementId.InvalidElementId;

        public List<string> WindowKeepIds = new List<string>();

        public List<string> WindowKeepCategoryIds = new List<string>();
    }

    /// <summary>
    /// Axis-aligned rectangle in sheet feet whose size and centre are recomputed on every read with
    /// no normalisation, so MinX greater than MaxX gives a negative Width; for example, MinX 0.1,
    /// MaxX 0.6, MinY 0.2 and MaxY 0.5 give Width 0.5, Height 0.3 and Centre (0.35, 0.35, 0).
    /// </summary>
    public class WindowSheetRectFt
    {
        public double MinX;

        public double MinY;

        public double MaxX;

        public double MaxY;

        public double Width => MaxX - MinX;

        public double Height => MaxY - MinY;

        /// <summary>
        /// Creates a new XYZ on each access, and Z is always zero.
        /// </summary>
        public XYZ Centre => new XYZ(0.5 * (MinX + MaxX), 0.5 * (MinY + MaxY), 0d);
    }
}
