using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Sheet, cell and dimension settings of the curtain wall presentation, in paper millimetres;
    /// the curtain wall counterpart of WindowPresentationSettings.
    /// </summary>
    public class CurtainWallPresentationSettings
    {
        public double LeftMarginMm = 15d;

        public double RightMarginMm = 15d;

        public double TopMarginMm = 18d;

        public double BottomReservedTitleBlockMm = 55d;

        public double SheetHeadingBandHeightMm = 12d;

        public double CellGapMm = 7d;

        public double PreferredCellWidthMm = 170d;

        public double PreferredCellHeightMm = 132d;

        public double MinimumCellWidthMm = 170d;

        public double MinimumCellHeightMm = 132d;

        /// <summary>
        /// Header zone height equals the top row plus the bottom row, 7 + 7 = 14 mm; a wrapped
        /// header adds one more 7 mm row.
        /// </summary>
        public double HeaderZoneHeightMm = 14d;

        public double HeaderWrappedHeightMm = 21d;

        public double HeaderTopRowHeightMm = 7d;

        public double DataZoneHeightMm = 28d;

        public double DataLabelColumnWidthMm = 34d;

        public double GraphicPaddingMm = 7d;

        /// <summary>
        /// Room kept inside the graphic zone, right of and below the elevation, for its overall
        /// height and width dimensions.
        /// </summary>
        public double RightDimensionZoneMm = 12d;

        public double BottomDimensionZoneMm = 12d;

        public double WidthDimensionOffsetPaperMm = 7d;

        public double HeightDimensionOffsetPaperMm = 7d;

        public double EndpointMarkerPaperLengthMm = 3d;

        public double CropClearancePaperMm = 10d;

        public double DimensionMeasurementToleranceMm = 1d;

        public double StrictWidthToleranceMm = 1d;

        public double CellTextHorizontalInsetMm = 3d;

        public double CellTextVerticalInsetMm = 3d;

        public double TextCentreToleranceMm = 1d;

        public double ViewportFitToleranceMm = 5d;

        public List<int> AllowedScales = new List<int> { 25, 50, 75, 100 };
    }

    /// <summary>
    /// One curtain wall legend view (one CW code) and its cell on a presentation sheet: the
    /// model values shown in the cell, the planned geometry and the pass flags.
    /// </summary>
    public class CurtainWallPresentationItem
    {
        public string Code;

        public int CodeNumber;

        public string SourceViewName;

        public string SheetNumber;

        public string SheetName;

        public string ExistingSheetNumber;

        public string ExistingSheetName;

        public int CellIndex;

        public string ViewportTypeName;

        public bool ViewportTitleHidden;

        public int Quantity;

        public string TypeName;

        public double WidthMm;

        public double HeightMm;

        public int PanelCount;

        public int VerticalGridCount;

        public int HorizontalGridCount;

        public bool MissingModelMatch;

        public bool SkippedAlreadyPlaced;

        public int OriginalScale;

        public int SelectedScale;

        public bool ScaleChanged;

        public double Scale25PaperWidthMm;

        public double Scale25PaperHeightMm;

        public double Scale50PaperWidthMm;

        public double Scale50PaperHeightMm;

        public double CellWidthMm;

        public double CellHeightMm;

        public double LocalHeaderHeightMm;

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

        public string FailureReason;

        public bool WidthDimensionCreated;

        public bool HeightDimensionCreated;

        public string WidthReferenceAuthority;

        public int RealDimensionsCreated;

        public int RealDimensionsSkipped;

        public bool DimensionAuditPassed;

        public string DimensionFailureReason;

        public bool DimensionsCategoryHiddenAfter;

        public bool DimensionsUnhideSucceeded;

        public int FixedPaneSymbolCount;

        public int FixedPaneSkippedCount;

        public bool FixedPaneAuditPassed;

        public string FixedPaneFailureReason;

        public bool TypographyBoxesChecked;

        public int TypographyLineIntersectionCount;

        public bool TypographyAllInsideZones;

        public bool TypographyAuditPassed;

        public string TypographyFailureReason;

        public ElementId SourceViewId = ElementId.InvalidElementId;

        public ElementId RepresentativeWallId = ElementId.InvalidElementId;

        public ElementId SheetId = ElementId.InvalidElementId;

        public ElementId ViewportId = ElementId.InvalidElementId;

        public ElementId AiWidthDimensionId = ElementId.InvalidElementId;

        public ElementId AiHeightDimensionId = ElementId.InvalidElementId;
    }

    /// <summary>
    /// Totals for one curtain wall presentation run: counts, timings and pass flags, with one
    /// Item per legend view.
    /// </summary>
    public class CurtainWallPresentationRunResult
    {
        public string CommandStartTime;

        public int SourceViewCount;

        public int ExpectedPlaceableViewCount;

        public int PlacedViewCount;

        public int SkippedAlreadyPlacedViewCount;

        public int MissingModelMatchCount;

        public int FailedCount;

        public List<string> FailedItemCodes = new List<string>();

        public bool NoSourceViews;

        public bool NoTitleBlock;

        public int SheetCount;

        public bool SheetCreationSucceeded;

        public bool SheetExistsAfterCommit;

        public bool SheetBatchExceptionOccurred;

        public List<string> FinalAiSheetIds = new List<string>();

        public int ColumnCountPerSheet;

        public int RowCountPerSheet;

        public int StandardCellCount;

        public int OversizedCellCount;

        public int TitleBlockCollisionCount;

        public int TextNoteCount;

        public int HeaderTextCentredCount;

        public int DataTextCentredCount;

        public int ExplicitRegenerateCount;

        public int ViewportRegenerateCount;

        public int TextBatchRegenerateCount;

        public int AllWallsCollectorCount;

        public int Scale25Count;

        public int Scale50Count;

        public int Scale75Count;

        public int Scale100Count;

        public bool LegacyDimensionCleanupExecuted;

        public int AiDimensionsDeletedCount;

        public int AiMarkersDeletedCount;

        public int SourceDimensionCategoryRestoredHiddenCount;

        public int DimensionsCategoryUnhiddenViewCount;

        public List<string> DimensionsCategoryStillHiddenViewIds = new List<string>();

        public bool RealDimensionsEnabled;

        public bool DimensionReferenceSearchExecuted;

        public bool EndpointMarkerCreationExecuted;

        public int RealDimensionsCreated;

        public int RealDimensionsSkipped;

        public int VisibleWidthDimensionCount;

        public int VisibleHeightDimensionCount;

        public int OverallWidthCreatedCount;

        public int OverallWidthSkippedCount;

        public int OverallWidthBoundaryGridCount;

        public int OverallWidthMullionFaceCount;

        public int OverallWidthPanelFaceCount;

        public int OverallWidthLocationEndpointCount;

        public int OverallWidthEndpointMarkerCount;

        public int OverallHeightCreatedCount;

        public int OverallHeightSkippedCount;

        public bool TransactionGroupStarted;

        public bool TransactionGroupAssimilated;

        public bool TransactionGroupRolledBack;

        public long CleanupDurationMs;

        public long SheetCreationDurationMs;

        public long RealDimensionDurationMs;

        public long FixedSymbolDurationMs;

        public long TextCentringDurationMs;

        public long TotalDurationMs;

        public string TitleBlockFamilyName;

        public string TitleBlockTypeName;

        public string LogPath;

        public string FailureReason;

        public bool SummaryPassed;

        public List<CurtainWallPresentationItem> Items = new List<CurtainWallPresentationItem>();
    }

    /// <summary>
    /// Rectangle in sheet feet used by the curtain wall presentation; Width and Height go negative
    /// if Min exceeds Max, since nothing here orders the bounds.
    /// </summary>
    public class SheetRectFt
    {
        public double MinX;

        public double MinY;

        public double MaxX;

        public double MaxY;

        public double Width => MaxX - MinX;

        public double Height => MaxY - MinY;

        /// <summary>
        /// Z is always 0 because sheet positions are planar.
        /// </summary>
        public XYZ Centre => new XYZ(0.5 * (MinX + MaxX), 0.5 * (MinY + MaxY), 0d);
    }
}
