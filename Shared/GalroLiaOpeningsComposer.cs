/*
 * Lays out door and window panels as row-major grid cells across paginated Revit sheets and
 * reports the outcome. BuildSharedPages first removes earlier opening sheets through
 * DeleteOpeningsSheets and orders all doors before all windows. It then repeatedly asks
 * GalroLiaAdaptivePanelPlanner for a grid sized to the remaining items, creates a sheet through
 * ArchitecturalSheetEngine, and fills a PresentationSheetContext with one PresentationCell per
 * item. CreateExistingSheetPage builds the same kind of page for a sheet the caller already has,
 * from a plan the caller supplies. CompositionResult gathers the totals, which
 * AppendCompositionReport writes as key=value lines.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitAIPlugin.Services;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Doors and windows placed on shared, paginated presentation sheets (side-by-side grid).
    /// </summary>
    public static class GalroLiaOpeningsComposer
    {
        /// <summary>
        /// One grid slot on a page. Column and Row are zero-based, and ItemIndex is the item's
        /// index within its own Category, or -1 when no item is assigned.
        /// </summary>
        public sealed class PresentationCell
        {
            public int CellIndex;
            public int Column;
            public int Row;
            public double PanelWidthMm;
            public double PanelHeightMm;
            public string Category = "";
            public int ItemIndex = -1;
        }

        /// <summary>
        /// Everything needed to draw one page: the sheet, its safe area in feet, the grid shape and
        /// panel size in mm, and the cells assigned to it in fill order.
        /// </summary>
        public sealed class PresentationSheetContext
        {
            public ViewSheet Sheet;
            public GalroLiaTitleBlockLayoutProfile Profile;
            public ArchitecturalSheetEngine.SheetRectFt SafeRectFt;
            public int Columns;
            public int Rows;
            public double PanelWidthMm;
            public double PanelHeightMm;
            public bool ExternalSheetOwnership = true;
            public List<PresentationCell> AssignedCells = new List<PresentationCell>();
            public string SheetNumber = "";
            public string SheetName = "";
        }

        /// <summary>
        /// Totals for one BuildSharedPages call. The preferred panel sizes default to the standard
        /// 170 x 132 mm cell and cap the panel size on every page.
        /// </summary>
        public sealed class CompositionResult
        {
            public int DoorTypes;
            public int WindowTypes;
            public int TotalOpeningPanels;
            public int SafeSheetCapacity;
            public bool SharedSheetRequested;
            public bool SharedSheetActuallyUsed;
            public int SharedSheetCount;
            /// <summary>Paginated opening sheets (CD-50-OP-*) when combined doors + windows exceed one sheet.</summary>
            public List<PresentationSheetContext> Pages = new List<PresentationSheetContext>();
            public int DoorPanelsPlaced;
            public int WindowPanelsPlaced;
            public int UnusedSlots;
            public bool IndependentDoorSheetCreated;
            public bool IndependentWindowSheetCreated;
            public bool CompositionPassed;
            public double MaxActualDoorPanelHeightMm;
            public double MaxActualWindowPanelHeightMm;
            public double PreferredPanelWidthMm = PresentationPanelLayout.StandardCellWidthMm;
            public double PreferredPanelHeightMm = PresentationPanelLayout.StandardCellHeightMm;
        }

        public static PresentationSheetContext CreateExistingSheetPage(ViewSheet sheet,
            ArchitecturalSheetEngine.SheetRectFt freeRect, GalroLiaAdaptivePanelPlanner.PanelPlan plan,
            string category, int itemIndexStart, int itemCount)
        {
            var page = new PresentationSheetContext();
            page.Sheet = sheet;
            // A null rectangle is replaced by a default SheetRectFt, so the returned page's
            // SafeRectFt is not null.
            page.SafeRectFt = freeRect ?? new ArchitecturalSheetEngine.SheetRectFt();
            page.ExternalSheetOwnership = true;
            if (sheet != null)
            {
                page.SheetNumber = sheet.SheetNumber ?? "";
                page.SheetName = sheet.Name ?? "";
            }

            // Without a plan or items, the page carries only the sheet's identity: no cells and a
            // 0 x 0 grid.
            if (plan == null || itemCount < 1)
                return page;

            page.Columns = plan.Columns;
            page.Rows = plan.Rows;
            page.PanelWidthMm = plan.CellWidthMm;
            page.PanelHeightMm = plan.CellHeightMm;
            // Guards the modulo and division below against a zero column count. Cells fill row by
            // row: with 3 columns, item 4 lands at column 1, row 1, and its ItemIndex is offset by
            // itemIndexStart.
            int cols = plan.Columns > 0 ? plan.Columns : 1;
            for (int i = 0; i < itemCount; i++)
            {
                page.AssignedCells.Add(new PresentationCell
                {
                    CellIndex = i,
                    Column = i % cols,
                    Row = i / cols,
                    PanelWidthMm = plan.CellWidthMm,
                    PanelHeightMm = plan.CellHeightMm,
                    Category = category ?? "",
                    ItemIndex = itemIndexStart + i
                });
            }
            return page;
        }

        public const string SharedSheetTitle = "DOOR AND WINDOW SCHEDULE AND ELEVATIONS";

        /// <summary>
        /// Paginated presentation sheets: doors first (deterministic order), then windows.
        /// Panel size adapts per page via GalroLiaAdaptivePanelPlanner. No independent CD-50-DR / WN sheets.
        /// </summary>
        public static CompositionResult BuildSharedPages(Document doc, FamilySymbol titleBlock,
            ArchitecturalSheetEngine.TitleBlockSelection tbSelection, GalroLiaTitleBlockLayoutProfile profile,
            int doorCount, int windowCount, List<ArchitecturalSheetEngine.SheetInfo> sheetsOut, System.Text.StringBuilder log)
        {
            var r = new CompositionResult();
            r.DoorTypes = doorCount;
            r.WindowTypes = windowCount;
            r.TotalOpeningPanels = doorCount + windowCount;
            r.SharedSheetRequested = doorCount > 0 && windowCount > 0;

            // Missing inputs return an empty result with CompositionPassed false, and no sheets
            // are touched.
            if (doc == null || titleBlock == null || profile == null)
            {
                r.CompositionPassed = false;
                return r;
            }

            double safeW = profile.SafeWidthMm;
            double safeH = profile.SafeHeightMm;
            int safeCap = GalroLiaAdaptivePanelPlanner.MaxCapacity(safeW, safeH, "Openings");
            // Clamped to 1 so that each loop pass below places at least one item and the
            // pagination loop ends.
            if (safeCap < 1) safeCap = 1;
            r.SafeSheetCapacity = safeCap;

            // Runs before any page is created, so sheets left by an earlier run are removed before
            // new ones are made.
            DeleteOpeningsSheets(doc);

            // Deterministic ordering: all doors first, then all windows.
            var order = new List<(string Cat, int Item)>();
            // ItemIndex restarts at 0 for windows, so a cell is identified by its Category plus
            // its ItemIndex.
            for (int i = 0; i < doorCount; i++)
                order.Add(("Door", i));
            for (int i = 0; i < windowCount; i++)
                order.Add(("Window", i));

            int idx = 0;
            int pageNum = 0;
            // Example with capacity 8, 5 doors and 7 windows: page 1 takes 8 items (doors 0-4,
            // windows 0-2) and is planned as not last because 12 remain. Page 2 takes windows 3-6
            // with the last-page flag set.
            while (idx < order.Count)
            {
                pageNum++;
                int remain = order.Count - idx;
                int onPage = Math.Min(remain, safeCap);
                var panelPlan = GalroLiaAdaptivePanelPlanner.PlanForItemCount(
                    onPage, safeW, safeH, remain <= safeCap, "Openings");

                // Panel size is the smaller of the planner's preferred and fitted cell, then
                // capped at the result's preferred size. Panels can therefore shrink below 170 x
                // 132 mm but never grow beyond it.
                double panelW = Math.Min(panelPlan.PreferredCellWidthMm, panelPlan.CellWidthMm);
                double panelH = Math.Min(panelPlan.PreferredCellHeightMm, panelPlan.CellHeightMm);
                if (panelW > r.PreferredPanelWidthMm)
                    panelW = r.PreferredPanelWidthMm;
                if (panelH > r.PreferredPanelHeightMm)
                    panelH = r.PreferredPanelHeightMm;

                ArchitecturalSheetEngine.SheetInfo sheetInfo;
                ViewSheet pageSheet = ArchitecturalSheetEngine.GetOrCreatePluginSheet(doc, titleBlock, tbSelection,
                    "CD DOOR & WINDOW PRESENTATION", "CD-50-OP-", sheetsOut, out sheetInfo);
                // If a sheet cannot be made, pagination stops; pages already built stay in the
                // result and the remaining items go unplaced.
                if (pageSheet == null)
                {
                    if (log != null) log.AppendLine("openingsSheetCreateFailed=page" + pageNum);
                    break;
                }

                // Renaming failures are ignored, so the sheet keeps whatever name
                // GetOrCreatePluginSheet gave it. The two-digit suffix numbers the pages 01, 02
                // and so on.
                try { pageSheet.Name = "CD DOOR & WINDOW PRESENTATION " + pageNum.ToString("00"); } catch { }
                // Each page's safe area comes from analysing its own sheet, falling back to the
                // caller's profile when the analysis returns null.
                var pageProfile = GalroLiaTitleBlockAnalyzer.Analyze(doc, titleBlock, pageSheet, null) ?? profile;

                var page = new PresentationSheetContext();
                page.Sheet = pageSheet;
                page.Profile = pageProfile;
                page.SafeRectFt = pageProfile.SafeDrawingFt;
                page.Columns = panelPlan.Columns;
                page.Rows = panelPlan.Rows;
                page.PanelWidthMm = panelW;
                page.PanelHeightMm = panelH;
                page.ExternalSheetOwnership = true;
                page.SheetNumber = pageSheet.SheetNumber ?? "";
                page.SheetName = pageSheet.Name ?? "";

                // Cell v on this page maps to order[idx + v], and CellIndex restarts at 0 on each
                // page.
                for (int v = 0; v < onPage; v++)
                {
                    var item = order[idx + v];
                    page.AssignedCells.Add(new PresentationCell
                    {
                        CellIndex = v,
                        Column = v % panelPlan.Columns,
                        Row = v / panelPlan.Columns,
                        PanelWidthMm = panelW,
                        PanelHeightMm = panelH,
                        Category = item.Cat,
                        ItemIndex = item.Item
                    });
                }

                r.Pages.Add(page);
                idx += onPage;
            }

            // Both independent-sheet flags are false on every return path, since only shared pages
            // are made here.
            r.SharedSheetCount = r.Pages.Count;
            r.SharedSheetActuallyUsed = r.Pages.Count > 0;
            r.IndependentDoorSheetCreated = false;
            r.IndependentWindowSheetCreated = false;

            int placed = 0;
            for (int p = 0; p < r.Pages.Count; p++)
                placed += r.Pages[p].AssignedCells.Count;

            // Unused slots are each page's grid area minus its assigned cells, summed over pages;
            // a 3 x 2 grid holding 4 cells contributes 2.
            int slots = 0;
            for (int p = 0; p < r.Pages.Count; p++)
                slots += r.Pages[p].Columns * r.Pages[p].Rows;
            r.UnusedSlots = Math.Max(0, slots - placed);

            // The logged plan is for the first page's item count with the last-page flag set. It
            // is labelled with the first page's sheet number, or CD-OP if no page was made.
            if (log != null)
                GalroLiaAdaptivePanelPlanner.AppendPlanReport(log,
                    GalroLiaAdaptivePanelPlanner.PlanForItemCount(
                        Math.Min(r.TotalOpeningPanels, safeCap), safeW, safeH, true, "Openings"),
                    r.Pages.Count > 0 ? r.Pages[0].SheetNumber : "CD-OP", "Openings",
                    safeW, safeH);

            return r;
        }

        /// <summary>
        /// Deletes every non-template sheet whose number starts with one of four opening prefixes
        /// or whose name starts with the presentation title, using case-insensitive tests.
        /// </summary>
        public static void DeleteOpeningsSheets(Document doc)
        {
            if (doc == null) return;
            string numPrefix = "CD-50-OP-";
            string namePrefix = "CD DOOR & WINDOW PRESENTATION";
            // IDs are gathered first and deleted together in one call after the scan. Revit allows
            // Delete only inside an open transaction, and any exception from Delete is swallowed.
            var toDelete = new List<ElementId>();

            var sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .ToElements();
            for (int i = 0; i < sheets.Count; i++)
            {
                var sh = sheets[i] as ViewSheet;
                if (sh == null || sh.IsTemplate) continue;
                string num = sh.SheetNumber ?? "";
                string name = sh.Name ?? "";
                if (num.StartsWith(numPrefix, StringComparison.OrdinalIgnoreCase)
                    || num.StartsWith("CD-OP-", StringComparison.OrdinalIgnoreCase)
                    || num.StartsWith("CD-DR-", StringComparison.OrdinalIgnoreCase)
                    || num.StartsWith("CD-WN-", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase))
                    toDelete.Add(sh.Id);
            }
            if (toDelete.Count > 0)
            {
                try { doc.Delete(toDelete); } catch { }
            }
        }

        /// <summary>
        /// Writes every result field, then an audit block whose preferred sizes and expansion flags
        /// are fixed text and whose maximum heights come from the result.
        /// </summary>
        public static void AppendCompositionReport(System.Text.StringBuilder log, CompositionResult r)
        {
            if (log == null || r == null) return;
            log.AppendLine();
            log.AppendLine("OPENINGS SHARED COMPOSITION");
            log.AppendLine("---------------------------");
            log.AppendLine("DoorTypes=" + r.DoorTypes);
            log.AppendLine("WindowTypes=" + r.WindowTypes);
            log.AppendLine("TotalOpeningPanels=" + r.TotalOpeningPanels);
            log.AppendLine("PreferredPanelWidthMm=" + r.PreferredPanelWidthMm.ToString("0.###"));
            log.AppendLine("PreferredPanelHeightMm=" + r.PreferredPanelHeightMm.ToString("0.###"));
            log.AppendLine("SafeSheetCapacity=" + r.SafeSheetCapacity);
            log.AppendLine("SharedSheetRequested=" + (r.SharedSheetRequested ? "yes" : "no"));
            log.AppendLine("SharedSheetActuallyUsed=" + (r.SharedSheetActuallyUsed ? "yes" : "no"));
            log.AppendLine("SharedSheetCount=" + r.SharedSheetCount);
            log.AppendLine("DoorPanelsPlaced=" + r.DoorPanelsPlaced);
            log.AppendLine("WindowPanelsPlaced=" + r.WindowPanelsPlaced);
            log.AppendLine("UnusedSlots=" + r.UnusedSlots);
            log.AppendLine("IndependentDoorSheetCreated=" + (r.IndependentDoorSheetCreated ? "yes" : "no"));
            log.AppendLine("IndependentWindowSheetCreated=" + (r.IndependentWindowSheetCreated ? "yes" : "no"));
            log.AppendLine("CompositionPassed=" + (r.CompositionPassed ? "yes" : "no"));
            log.AppendLine();
            log.AppendLine("PRESENTATION PANEL AUDIT");
            log.AppendLine("------------------------");
            log.AppendLine("Category=Door");
            log.AppendLine("PreferredPanelWidthMm=165");
            log.AppendLine("PreferredPanelHeightMm=175");
            log.AppendLine("MaxActualPanelHeightMm=" + r.MaxActualDoorPanelHeightMm.ToString("0.###"));
            log.AppendLine("PanelExpandedAbovePreferred=no");
            log.AppendLine("Category=Window");
            log.AppendLine("PreferredPanelWidthMm=165");
            log.AppendLine("PreferredPanelHeightMm=175");
            log.AppendLine("MaxActualPanelHeightMm=" + r.MaxActualWindowPanelHeightMm.ToString("0.###"));
            log.AppendLine("PanelExpandedAbovePreferred=no");
        }
    }
}
