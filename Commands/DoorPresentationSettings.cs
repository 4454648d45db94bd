using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Sheet layout settings of the door presentation, the door counterpart of
    /// WindowPresentationSettings (same cell sizes, margins and scales).
    /// </summary>
    public class DoorPresentationSettings
    {
        /// <summary>
        /// The four margins and the reserved title block band are used only when the safe area is
        /// taken from the sheet outline itself; grid sheets take theirs from the title block
        /// analyser.
        /// </summary>
        public double LeftMarginMm = 15d;

        public double RightMarginMm = 15d;

        public double TopMarginMm = 18d;

        public double BottomReservedTitleBlockMm = 55d;

        /// <summary>
        /// This band is taken from the top of the safe rect for the sheet heading text, and the
        /// grid starts a further 20 mm below it.
        /// </summary>
        public double SheetHeadingBandHeightMm = 12d;

        /// <summary>
        /// Grid sheets overwrite this with the planner's gutter on each sheet, and shared openings
        /// pages set it to 8 mm.
        /// </summary>
        public double CellGapMm = 7d;

        /// <summary>
        /// Cell sizes from the planner and from shared pages are capped at these preferred values
        /// and never enlarged past them.
        /// </summary>
        public double PreferredCellWidthMm = 170d;

        public double PreferredCellHeightMm = 132d;

        public double MinimumCellWidthMm = 170d;

        public double MinimumCellHeightMm = 132d;

        /// <summary>
        /// A 132 mm cell keeps 132 − 14 − 28 = 90 mm for the viewport, between the header and the
        /// data table.
        /// </summary>
        public double HeaderZoneHeightMm = 14d;

        /// <summary>
        /// The code and the quantity share this top row, and the type name takes the rest of the
        /// header.
        /// </summary>
        public double HeaderTopRowHeightMm = 7d;

        /// <summary>
        /// The data table is split into four equal rows, so 28 mm gives 7 mm per row.
        /// </summary>
        public double DataZoneHeightMm = 28d;

        /// <summary>
        /// Padding is taken from every side, so a 170 × 90 mm graphic zone leaves 156 × 76 mm.
        /// </summary>
        public double GraphicPaddingMm = 7d;

        /// <summary>
        /// This is added to the usable size in the fit test, so a viewport up to 5 mm larger still
        /// counts as fitting.
        /// </summary>
        public double ViewportFitToleranceMm = 5d;

        public double DataLabelColumnWidthMm = 34d;

        /// <summary>
        /// Scales are tried in list order and the first one that fits wins, so ascending order
        /// prefers the largest drawing.
        /// </summary>
        public List<int> AllowedScales = new List<int> { 25, 50, 75, 100 };
    }

    /// <summary>
    /// Per-door-type record of one placement: planned cell geometry, measured viewport size and pass flags.
    /// </summary>
    public class DoorPresentationItem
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

        public ElementId SourceViewId = ElementId.InvalidElementId;

        public ElementId RepresentativeDoorId = ElementId.InvalidElementId;

        public ElementId SheetId = ElementId.InvalidElementId;

        public ElementId ViewportId = ElementId.InvalidElementId;

        public double LocalHeaderHeightMm;
    }

    /// <summary>
    /// Totals for one door run: counts, timings and pass flags, with one Item per door group.
    /// </summary>
    public class DoorPresentationRunResult
    {
        public int DoorInstanceCount;

        public int DoorGroupCount;

        public int RealSourceViewCount;

        public int UnsupportedGroupCount;

        public int IsolatedSourceViewCount;

        public int SheetCount;

        public int PlacedViewCount;

        public int FailedCount;

        public int TextNoteCount;

        public int ExplicitRegenerateCount;

        public int DoorCollectionCount;

        public int IsolationElementCollectorCount;

        public int TotalElementsHidden;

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

        public List<DoorPresentationItem> Items = new List<DoorPresentationItem>();
    }

    /// <summary>
    /// What refining a door source view's crop box measured and changed.
    /// </summary>
    public class DoorCropRefinementResult
    {
        public string SourceViewName;

        public string DoorCode;

        public string FamilyName;

        public string TypeName;

        public double NominalWidthMm;

        public int SourceViewScale;

        public int KeepElementCount;

        public int ViewSpecificBoundingBoxCount;

        public int FallbackBoundingBoxCount;

        public double VisibleMinLocalX;

        public double VisibleMaxLocalX;

        public double VisibleGeometryWidthMm;

        public double ProvisionalCropWidthMm;

        public double FinalCropWidthMm;

        public double FinalMarginMm;

        public double LeftClearancePaperMm;

        public double RightClearancePaperMm;

        public bool VerticalCropModified;

        public bool CropTransformModified;

        public bool SectionDepthModified;

        public bool CropRefinementSucceeded;

        public string FailureReason;

        public bool UsedVisibleGeometryFallback;

        public ElementId SourceViewId = ElementId.InvalidElementId;

        public ElementId RepresentativeDoorId = ElementId.InvalidElementId;
    }

    /// <summary>
    /// What isolating a door source view hid and whether only the door is left.
    /// </summary>
    public class DoorIsolationResult
    {
        public string SourceViewName;

        public string DoorCode;

        public int ElementHiddenCount;

        public bool RepresentativeDoorVisible;

        public bool IsolationPassed;

        public string FailureReason;

        public ElementId RepresentativeDoorId = ElementId.InvalidElementId;
    }

    /// <summary>
    /// Rectangle in sheet feet.
    /// </summary>
    public class DoorSheetRectFt
    {
        public double MinX;

        public double MinY;

        public double MaxX;

        public double MaxY;

        /// <summary>
        /// Width and Height are negative when Min exceeds Max, since nothing here keeps the bounds
        /// ordered.
        /// </summary>
        public double Width => MaxX - MinX;

        public double Height => MaxY - MinY;

        public XYZ Centre => new XYZ(0.5 * (MinX + MaxX), 0.5 * (MinY + MaxY), 0d);
    }
}
