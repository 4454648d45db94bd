/*
 * Computes, in millimetres, how many fixed-size presentation cells fit in a sheet's safe area and
 * how a given item count is arranged into columns and rows, keeping a 20 mm reserve on each side.
 * MaxColumns and MaxRows feed Capacity, and PlanFixedCells applies the same column and row limits.
 * A separate helper trims a feet-based rectangle on a reserved edge for low-confidence title
 * blocks.
 */
using System;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Side-by-side presentation panel grid for door / window openings.
    /// </summary>
    public static class PresentationPanelLayout
    {
        public const double HGutterMm = 8.0;
        public const double VGutterMm = 8.0;
        public const double HeadingBandMm = 12.0;
        public const double SafetyMarginMm = 5.0;

        /// <summary>Empty safe-area buffer at top/left/bottom/right of the presentation sheet (mm).</summary>
        public const double MinimumOuterReserveMm = 20.0;
        public const double LowConfidenceReservedEdgeGuardMm = 10.0;

        /// <summary>
        /// Standard side-by-side panel cell.
        /// </summary>
        public const double StandardCellWidthMm = 170.0;
        public const double StandardCellHeightMm = 132.0;
        public const double StandalonePresentationBlockGapMm = 15.0;

        public const double PresentationHeaderZoneMm = 14.0;
        public const double PresentationDataZoneMm = 28.0;
        public const double PresentationGraphicPaddingMm = 7.0;

        public static double ComputeGridOriginLeftMm(double effectiveSafeLeftMm)
        {
            return effectiveSafeLeftMm + MinimumOuterReserveMm;
        }

        /// <summary>
        /// Example: safe edges at 0 and 600 mm leave 600 - 40 = 560 mm; negative results clamp to
        /// 0.
        /// </summary>
        public static double AvailableWidthMm(double effectiveSafeLeftMm, double effectiveSafeRightMm)
        {
            return Math.Max(0.0, effectiveSafeRightMm - effectiveSafeLeftMm - 2 * MinimumOuterReserveMm);
        }

        public static int ChooseMaxColumnsThatFit(double availableWidthMm, int itemCount)
        {
            // Tries at most 6 columns, counting down. For example, 3 cells need 3*170 + 2*8 = 526
            // mm, which fits in 560 mm, while 4 cells need 704 mm. Returns 1 even when a single
            // cell is wider than the space.
            for (int k = Math.Min(6, Math.Max(1, itemCount)); k >= 1; k--)
            {
                if (k * StandardCellWidthMm + Math.Max(0, k - 1) * HGutterMm <= availableWidthMm + 1e-6) return k;
            }
            return 1;
        }

        /// <summary>Maximum columns the safe width can carry (uses standard cell plus gutter).</summary>
        public static int MaxColumns(double safeWidthMm)
        {
            return ChooseMaxColumnsThatFit(Math.Max(0.0, safeWidthMm - 2 * MinimumOuterReserveMm), 6);
        }

        public static int MaxRows(double safeHeightMm)
        {
            const double stride = StandardCellHeightMm + VGutterMm;
            // Rows use a 140 mm stride with one fewer gutter than rows. For example, 400 mm gives
            // (400 - 12 - 40 + 8) / 140 = 2.54, floored to 2, then clamped to the range 1 to 6.
            int kr = (int)Math.Floor((Math.Max(1.0,
                safeHeightMm - HeadingBandMm - 2 * MinimumOuterReserveMm) + VGutterMm) / stride);
            if (kr < 1) kr = 1;
            if (kr > 6) kr = 6;
            return kr;
        }

        public static int Capacity(double safeWidthMm, double safeHeightMm)
        {
            // With a 600 x 400 mm safe area this is 3 columns times 2 rows, giving 6 cells.
            return MaxColumns(safeWidthMm) * MaxRows(safeHeightMm);
        }

        public static void PlanFixedCells(int itemCount, double safeWidthMm, double safeHeightMm,
            out int columns, out int rows, out double cellWidthMm, out double cellHeightMm)
        {
            cellWidthMm = StandardCellWidthMm;
            cellHeightMm = StandardCellHeightMm;

            int maxColsFit = ChooseMaxColumnsThatFit(
                Math.Max(0.0, safeWidthMm - 2 * MinimumOuterReserveMm), Math.Max(1, itemCount));
            int maxRowsFit = MaxRows(safeHeightMm);

            // Zero or negative counts give a 1 x 1 grid, and the cell size is the standard 170 x
            // 132 mm in every case.
            if (itemCount <= 0)
            {
                columns = 1;
                rows = 1;
                return;
            }

            // Rows are capped at what fits, so with 7 items, 3 columns and 2 rows allowed, the
            // grid holds only 6 and one item has no cell.
            columns = Math.Min(maxColsFit, Math.Max(1, itemCount));
            rows = (int)Math.Ceiling((double)itemCount / columns);
            if (rows > maxRowsFit) rows = maxRowsFit;
        }

        /// <summary>
        /// Shrinks the rectangle on the reserved edge when the title-block confidence is Low.
        /// </summary>
        public static void ApplyLowConfidenceReservedEdgeGuard(ref double minXFt, ref double maxXFt,
            ref double minYFt, ref double maxYFt, string reservedEdge, string confidence)
        {
            if (!string.Equals(confidence, "Low", StringComparison.OrdinalIgnoreCase))
                return;
            // Converts 10 mm to feet (304.8 mm per foot), about 0.033 ft. An unrecognised edge
            // leaves the rectangle unchanged.
            double guard = LowConfidenceReservedEdgeGuardMm / 304.8;
            var edge = reservedEdge ?? "";
            if (string.Equals(edge, "Right", StringComparison.OrdinalIgnoreCase))
                maxXFt -= guard;
            else if (string.Equals(edge, "Left", StringComparison.OrdinalIgnoreCase))
                minXFt += guard;
            else if (string.Equals(edge, "Bottom", StringComparison.OrdinalIgnoreCase))
                minYFt += guard;
            else if (string.Equals(edge, "Top", StringComparison.OrdinalIgnoreCase))
                maxYFt -= guard;
            // If the trim leaves a span of 0.05 ft or less, the span is reset to 0.5 ft from its
            // minimum edge so the rectangle keeps a positive size.
            if (maxXFt <= minXFt + 0.05) maxXFt = minXFt + 0.5;
            if (maxYFt <= minYFt + 0.05) maxYFt = minYFt + 0.5;
        }
    }
}
