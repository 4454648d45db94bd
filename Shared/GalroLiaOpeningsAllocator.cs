/*
 * Decides whether door and window types share one openings sheet, and records the reason and
 * numbers behind that choice for a text report. Decide reads the sheet capacity from
 * GalroLiaAdaptivePanelPlanner and picks a shared or unshared outcome. For shared sheets it also
 * estimates the unused area from a plan for the first page. AppendReport then writes the resulting
 * Allocation as key=value lines.
 */
using System;
using System.Text;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Doors and windows may share one sheet when both categories exist.
    /// </summary>
    public static class GalroLiaOpeningsAllocator
    {
        public sealed class Allocation
        {
            public int DoorTypes;
            public int WindowTypes;
            public bool SharedSheet;
            public int DoorPanelsOnShared;
            public int WindowPanelsOnShared;
            public double UnusedAreaPercentEstimate;
            public int SafeSheetCapacity;
            public string Reason = "";
        }

        public static Allocation Decide(int doorCount, int windowCount, double safeWidthMm, double safeHeightMm)
        {
            var a = new Allocation { DoorTypes = doorCount, WindowTypes = windowCount };
            int cap = GalroLiaAdaptivePanelPlanner.MaxCapacity(safeWidthMm, safeHeightMm, "Openings");
            int total = doorCount + windowCount;
            a.SafeSheetCapacity = cap;
            // When both counts are zero or negative there is nothing to place, so the panel counts
            // and the unused-area estimate stay 0.
            if (doorCount <= 0 && windowCount <= 0)
            {
                a.SharedSheet = false;
                a.Reason = "noOpenings";
                return a;
            }
            // When only one category is present there is no shared sheet, so the per-sheet panel
            // counts stay 0.
            if (doorCount <= 0 || windowCount <= 0)
            {
                a.SharedSheet = false;
                a.Reason = "singleCategoryOnly";
                return a;
            }

            a.SharedSheet = true;
            a.DoorPanelsOnShared = doorCount;
            a.WindowPanelsOnShared = windowCount;
            // With a capacity of 8, 3 doors plus 4 windows (7) fit on one sheet, while 6 plus 5
            // (11) get the paginated reason.
            a.Reason = total <= cap ? "combinedFitsAtPreferredCellSize" : "combinedPaginatedOpeningsStream";

            // Plans only the first page's item count, so the unused-area estimate describes that
            // page alone.
            var p = GalroLiaAdaptivePanelPlanner.PlanForItemCount(
                Math.Min(total, cap), safeWidthMm, safeHeightMm, true, "Openings");
            a.UnusedAreaPercentEstimate = Math.Max(0, 100.0 - p.UsableAreaPercent);
            return a;
        }

        public static void AppendReport(StringBuilder log, Allocation a)
        {
            if (log == null || a == null) return;
            log.AppendLine();
            log.AppendLine("OPENINGS ALLOCATION");
            log.AppendLine("-------------------");
            log.AppendLine("DoorTypes=" + a.DoorTypes);
            log.AppendLine("WindowTypes=" + a.WindowTypes);
            log.AppendLine("SharedSheet=" + (a.SharedSheet ? "yes" : "no"));
            log.AppendLine("Reason=" + a.Reason);
            log.AppendLine("SafeSheetCapacity=" + a.SafeSheetCapacity);
            log.AppendLine("DoorPanelsOnSheet=" + a.DoorPanelsOnShared);
            log.AppendLine("WindowPanelsOnSheet=" + a.WindowPanelsOnShared);
            log.AppendLine("UnusedAreaPercent=" + a.UnusedAreaPercentEstimate.ToString("0.#"));
        }
    }
}
