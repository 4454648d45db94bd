/*
 * Works out how much sheet space each drawing group would need and writes a key=value report for
 * each into a shared StringBuilder. The groups are floor plans, elevations, sections, door/window
 * panels and curtain wall panels. For view-based groups, a view that is already placed is measured
 * from its own viewport; any other view is measured through a temporary viewport, which is deleted
 * before the measuring method returns. The resulting GroupMeasurement sizes, in millimetres, are
 * tested alone, in pairs or in triples against an available width and height. SimulatePacking uses
 * the same tests to count how many sheets the groups would fill. Revit only allows Document.Delete
 * inside an open transaction, so the view measurers must run inside one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitView = Autodesk.Revit.DB.View;

namespace RevitAIPlugin.Shared
{
    public static partial class ArchitecturalSheetEngine
    {
        /// <summary>
        /// Lays the plans in a single horizontal row. The group width is the sum of the view widths
        /// plus one gap between each pair of neighbours, and the height is that of the tallest
        /// view. For example, plans 0.5 ft and 0.7 ft wide with gap g give a width of 1.2 ft + g.
        /// Sizes are summed in feet and converted to millimetres only at the end.
        /// </summary>
        private static GroupMeasurement MeasurePlanGroup(
            Document doc,
            ViewSheet? sheetContext,
            SheetRectFt safeRect,
            IList<RevitView> plans,
            Action regenerate,
            StringBuilder sb)
        {
            var gm = new GroupMeasurement { Name = "FloorPlans" };
            sb.AppendLine();
            sb.AppendLine("FLOOR PLAN GROUP");
            sb.AppendLine("----------------");
            var list = FloorPlanViewsForHorizontalRow(doc, plans);
            sb.AppendLine($"ViewCount={list.Count}");
            sb.AppendLine($"ViewNames={string.Join("; ", list.Select(v => v.Name))}");
            sb.AppendLine($"ViewScales={string.Join("; ", list.Select(VScale))}");
            sb.AppendLine($"InternalGapMm={8.0:0.###}");
            // An empty group is reported as a success with zero size. GroupReady rejects zero-size
            // groups, so this group then takes part in no combination and no simulated sheet.
            if (list.Count == 0)
            {
                sb.AppendLine("GroupWidthMm=0");
                sb.AppendLine("GroupHeightMm=0");
                sb.AppendLine("MeasurementSucceeded=yes");
                gm.Present = true;
                return gm;
            }

            var sizes = new List<EElevationGridPending>();
            var hypotheticalIds = new List<ElementId>();
            for (int i = 0; i < list.Count; i++)
            {
                var hv = list[i];
                // Null entries are skipped, and a view that fails to measure is left out of the
                // row rather than failing the whole group.
                if (hv == null) continue;
                if (TryMeasureSelectedOrCreateHypothetical(doc, sheetContext, safeRect, hv, regenerate, out var s, hypotheticalIds))
                    sizes.Add(s);
            }

            // Every view failed to measure. Any temporary viewports created so far are still
            // deleted before returning, and Present stays false.
            if (sizes.Count == 0)
            {
                sb.AppendLine("GroupWidthMm=0");
                sb.AppendLine("GroupHeightMm=0");
                sb.AppendLine("MeasurementSucceeded=no");
                CleanupHypotheticalViews(doc, hypotheticalIds);
                return gm;
            }

            double gap = MmToFt(FloorPlanHorizontalGapMm);
            double widthFt = 0;
            double heightFt = 0;
            for (int i = 0; i < sizes.Count; i++)
            {
                // The gap is added only before the second and later views, so n views get n−1
                // gaps.
                if (i > 0) widthFt += gap;
                widthFt += sizes[i].UnshrunkW;
                // The views sit side by side, so the row is only as tall as its tallest view.
                if (sizes[i].ViewportHeight > heightFt) heightFt = sizes[i].ViewportHeight;
            }

            gm.WidthMm = widthFt * MmPerFoot;
            gm.HeightMm = heightFt * MmPerFoot;
            gm.Present = true;
            sb.AppendLine($"GroupWidthMm={gm.WidthMm:0.###}");
            sb.AppendLine($"GroupHeightMm={gm.HeightMm:0.###}");
            sb.AppendLine("MeasurementSucceeded=yes");
            // The sizes are already copied into the list as numbers, so deleting the temporary
            // viewports now does not change the result.
            CleanupHypotheticalViews(doc, hypotheticalIds);
            return gm;
        }

        /// <summary>
        /// Measures at most the first four views, in the order given by
        /// OrderElevationViewsForPlacement. It then tries grid layouts in a fixed order: 2x2, a
        /// vertical pair, a horizontal pair, then a single view. The first layout
        /// TryElevationGridAttempt accepts gives the group size, which is the bounding box of that
        /// layout's slots. When no layout fits, a rough size is reported and the group stays not
        /// present.
        /// </summary>
        private static GroupMeasurement MeasureElevationGroup(
            Document doc,
            ViewSheet? sheetContext,
            SheetRectFt safeRect,
            IList<RevitView> elevs,
            Action regenerate,
            StringBuilder sb)
        {
            var gm = new GroupMeasurement { Name = "Elevations" };
            sb.AppendLine();
            sb.AppendLine("ELEVATION GROUP");
            sb.AppendLine("---------------");
            var list = OrderElevationViewsForPlacement(elevs);
            sb.AppendLine($"ViewCount={list.Count}");
            sb.AppendLine($"ViewNames={string.Join("; ", list.Select(v => v.Name))}");
            sb.AppendLine($"ViewScales={string.Join("; ", list.Select(VScale))}");

            if (list.Count == 0)
            {
                sb.AppendLine("LayoutMode=none");
                sb.AppendLine("GroupWidthMm=0");
                sb.AppendLine("GroupHeightMm=0");
                sb.AppendLine("MeasurementSucceeded=yes");
                gm.Present = true;
                return gm;
            }

            var sizes = new List<EElevationGridPending>();
            var hypotheticalIds = new List<ElementId>();
            // A fifth or later elevation never affects the measured group size.
            int take = Math.Min(4, list.Count);
            for (int i = 0; i < take; i++)
            {
                if (TryMeasureSelectedOrCreateHypothetical(doc, sheetContext, safeRect, list[i], regenerate, out var s, hypotheticalIds))
                    sizes.Add(s);
            }

            if (sizes.Count == 0)
            {
                sb.AppendLine("LayoutMode=none");
                sb.AppendLine("GroupWidthMm=0");
                sb.AppendLine("GroupHeightMm=0");
                sb.AppendLine("MeasurementSucceeded=no");
                CleanupHypotheticalViews(doc, hypotheticalIds);
                return gm;
            }

            // All four gaps are passed to every attempt, and each layout chooses which ones to
            // use. These values are converted to feet, the same unit as the measured sizes and
            // safeRect.
            double gap = MmToFt(ElevationHorizontalGapPreferredMm);
            double stackGap = MmToFt(ElevationVerticalGapPreferredMm);
            double horizontalGapMin = MmToFt(ElevationHorizontalGapMinMm);
            double secondRowGap = MmToFt(ElevationVerticalGapMinMm);

            string mode = "";
            bool placedForMeasurement = false;

            // These arrays are filled by whichever attempt succeeds. The bounds loop below reads
            // indexes 0 to 3, so every successful attempt must return arrays of at least length
            // four.
            EElevationGridPending[] measuredSlots;
            XYZ[] localCenters;
            int[] placedIndices;
            int[] slotIndices;

            // ===== Stage 1 — 4 elevations: 2x2 =====
            if (sizes.Count >= 4 && TryElevationGridAttempt(
                    sizes, 4, safeRect, gap, stackGap, horizontalGapMin, secondRowGap,
                    "2x2", out measuredSlots, out localCenters, out placedIndices, out slotIndices, out mode))
            {
                // This is reached only when all four measured views succeed. With four elevations
                // and one failed measurement, sizes holds three, so the 2x2 attempt is skipped and
                // the pairs are tried.
                placedForMeasurement = true;
            }
            // ===== Stage 2 — 2 elevations: vertical panels (TOP|BOTTOM) =====
            else if (sizes.Count >= 2 && TryElevationGridAttempt(
                    sizes, 2, safeRect, gap, stackGap, horizontalGapMin, secondRowGap,
                    "1x2_vertical", out measuredSlots, out localCenters, out placedIndices, out slotIndices, out mode))
            {
                placedForMeasurement = true;
            }
            // ===== Stage 3 — 2 elevations: horizontal panels (LEFT|RIGHT) =====
            else if (sizes.Count >= 2 && TryElevationGridAttempt(
                    sizes, 2, safeRect, gap, stackGap, horizontalGapMin, secondRowGap,
                    "2x1_horizontal", out measuredSlots, out localCenters, out placedIndices, out slotIndices, out mode))
            {
                placedForMeasurement = true;
            }
            // ===== Stage 4 — 1 elevation (or final single fallback) =====
            else if (TryElevationGridAttempt(
                    sizes, 1, safeRect, gap, stackGap, horizontalGapMin, secondRowGap,
                    "1x1", out measuredSlots, out localCenters, out placedIndices, out slotIndices, out mode))
            {
                placedForMeasurement = true;
            }

            // No packing fitted. Sizes are still reported so the log shows how far over the group
            // is, but Present stays false, so GroupReady excludes the group from packing.
            if (!placedForMeasurement)
            {
                // ===== Stage 5 — last-resort AABB fallback (mm report only) =====
                mode = "aabb_fallback";
                // The fallback sizes every slot as the widest and tallest measured view, whatever
                // their order.
                double fallbackRowSpan = sizes.Max(s => s.UnshrunkW);
                double fallbackRowHeight = sizes.Max(s => s.ViewportHeight);
                int fallbackN = sizes.Count;
                if (fallbackN >= 4)
                {
                    // For four views, the fallback assumes a 2x2 block with the minimum gaps. For
                    // example, a widest view of 1.0 ft, a tallest view of 0.5 ft, horizontalGapMin
                    // 0.03 ft and secondRowGap 0.02 ft give 2.03 × 1.02 ft before conversion to
                    // millimetres.
                    gm.WidthMm = (fallbackRowSpan + horizontalGapMin + fallbackRowSpan) * MmPerFoot;
                    gm.HeightMm = (fallbackRowHeight + secondRowGap + fallbackRowHeight) * MmPerFoot;
                }
                else if (fallbackN >= 2)
                {
                    // For two or three views, the fallback assumes one column of two rows: the
                    // width of the widest view and two tallest heights plus one row gap.
                    gm.WidthMm = Math.Max(fallbackRowSpan, fallbackRowSpan) * MmPerFoot;
                    gm.HeightMm = (fallbackRowHeight + secondRowGap + fallbackRowHeight) * MmPerFoot;
                }
                else
                {
                    gm.WidthMm = fallbackRowSpan * MmPerFoot;
                    gm.HeightMm = fallbackRowHeight * MmPerFoot;
                }
                sb.AppendLine($"LayoutMode={mode}");
                sb.AppendLine($"GroupWidthMm={gm.WidthMm:0.###}");
                sb.AppendLine($"GroupHeightMm={gm.HeightMm:0.###}");
                // The fallback mode and sizes are logged, but the measurement counts as failed.
                sb.AppendLine("MeasurementSucceeded=no");
                CleanupHypotheticalViews(doc, hypotheticalIds);
                return gm;
            }

            // Group bounds from the packed slots: each slot's size around its center.
            double minMeasX = double.MaxValue, minMeasY = double.MaxValue;
            double maxMeasX = double.MinValue, maxMeasY = double.MinValue;
            // Slots a layout leaves unused are null and are skipped.
            for (int k = 0; k < 4; k++)
            {
                if (measuredSlots[k] != null && localCenters[k] != null)
                {
                    // The centres are local to the layout, so half of each slot's size either side
                    // of its centre gives that slot's extent. For example, two slots 1.0 ft wide
                    // centred at x=0 and x=1.1 give bounds from −0.5 to 1.6, a width of 2.1 ft.
                    double halfW = measuredSlots[k].UnshrunkW * 0.5;
                    double halfH = measuredSlots[k].ViewportHeight * 0.5;
                    minMeasX = Math.Min(minMeasX, localCenters[k].X - halfW);
                    maxMeasX = Math.Max(maxMeasX, localCenters[k].X + halfW);
                    minMeasY = Math.Min(minMeasY, localCenters[k].Y - halfH);
                    maxMeasY = Math.Max(maxMeasY, localCenters[k].Y + halfH);
                }
            }

            // If no slot had both a size and a centre, the minimums stay at MaxValue and the
            // differences are negative. The clamp then gives zero, which GroupReady treats as not
            // ready.
            gm.WidthMm = Math.Max(0, maxMeasX - minMeasX) * MmPerFoot;
            gm.HeightMm = Math.Max(0, maxMeasY - minMeasY) * MmPerFoot;
            gm.Present = true;
            sb.AppendLine($"LayoutMode={mode}");
            sb.AppendLine($"GroupWidthMm={gm.WidthMm:0.###}");
            sb.AppendLine($"GroupHeightMm={gm.HeightMm:0.###}");
            sb.AppendLine("MeasurementSucceeded=yes");
            CleanupHypotheticalViews(doc, hypotheticalIds);
            return gm;
        }

        /// <summary>
        /// Sorts the non-null sections by name without regard to case and measures them all. It
        /// then compares one vertical stack with one horizontal row, each using a fixed 10 mm gap.
        /// The stack is preferred, then the row. If neither fits, the stack size is still reported
        /// and the group stays present, so the combination tests later report that it does not fit.
        /// </summary>
        private static GroupMeasurement MeasureSectionGroup(
            Document doc,
            ViewSheet? sheetContext,
            SheetRectFt safeRect,
            IList<RevitView> sections,
            Action regenerate,
            StringBuilder sb)
        {
            var gm = new GroupMeasurement { Name = "Sections" };
            sb.AppendLine();
            sb.AppendLine("SECTION GROUP");
            sb.AppendLine("-------------");
            // A null input list is handled as an empty one.
            var ord = (sections ?? new List<RevitView>()).Where(v => v != null).OrderBy(v => v!.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();
            sb.AppendLine($"ViewCount={ord.Count}");
            sb.AppendLine($"ViewNames={string.Join("; ", ord.Select(v => v!.Name))}");
            sb.AppendLine($"ViewScales={string.Join("; ", ord.Select(v => VScale(v!)))}");
            if (ord.Count == 0)
            {
                sb.AppendLine("SingleSectionMaxWidthMm=0");
                sb.AppendLine("SingleSectionMaxHeightMm=0");
                sb.AppendLine("HypotheticalGroupWidthMm=0");
                sb.AppendLine("HypotheticalGroupHeightMm=0");
                sb.AppendLine("MeasurementSucceeded=yes");
                gm.Present = true;
                return gm;
            }

            var sizes = new List<EElevationGridPending>();
            var hypotheticalIds = new List<ElementId>();
            for (int i = 0; i < ord.Count; i++)
            {
                if (TryMeasureSelectedOrCreateHypothetical(doc, sheetContext, safeRect, ord[i], regenerate, out var s, hypotheticalIds))
                    sizes.Add(s);
            }

            if (sizes.Count == 0)
            {
                sb.AppendLine("SingleSectionMaxWidthMm=0");
                sb.AppendLine("SingleSectionMaxHeightMm=0");
                sb.AppendLine("HypotheticalGroupWidthMm=0");
                sb.AppendLine("HypotheticalGroupHeightMm=0");
                sb.AppendLine("MeasurementSucceeded=no");
                CleanupHypotheticalViews(doc, hypotheticalIds);
                return gm;
            }

            double maxW = sizes.Max(s => s.UnshrunkW);
            double maxH = sizes.Max(s => s.ViewportHeight);
            double gap = MmToFt(10.0);
            // For example, three sections 0.4, 0.5 and 0.3 ft tall give a stack height of 1.2 ft
            // plus two gaps. The row width is built the same way from the widths.
            double stackW = sizes.Sum(s => s.UnshrunkW) + gap * Math.Max(0, sizes.Count - 1);
            double stackH = sizes.Sum(s => s.ViewportHeight) + gap * Math.Max(0, sizes.Count - 1);
            double aw = safeRect.Width;
            double ah = safeRect.Height;
            // The 1e-6 tolerance lets a size exactly equal to the safe area pass despite
            // floating-point rounding. The sizes and safeRect are both in feet.
            bool verticalFits = maxW <= aw + 1e-6 && stackH <= ah + 1e-6;
            bool horizontalFits = stackW <= aw + 1e-6 && maxH <= ah + 1e-6;
            double gw, gh;
            if (verticalFits)
            {
                gw = maxW;
                gh = stackH;
            }
            else if (horizontalFits)
            {
                gw = stackW;
                gh = maxH;
            }
            else
            {
                // Nothing fits, so the vertical stack is reported as an overflow. It is not left
                // out.
                gw = maxW;
                gh = stackH;
            }

            gm.WidthMm = gw * MmPerFoot;
            gm.HeightMm = gh * MmPerFoot;
            gm.Present = true;
            sb.AppendLine($"SingleSectionMaxWidthMm={maxW * MmPerFoot:0.###}");
            sb.AppendLine($"SingleSectionMaxHeightMm={maxH * MmPerFoot:0.###}");
            sb.AppendLine($"HypotheticalGroupWidthMm={gm.WidthMm:0.###}");
            sb.AppendLine($"HypotheticalGroupHeightMm={gm.HeightMm:0.###}");
            sb.AppendLine($"HypotheticalArrangement={(verticalFits ? "vertical" : horizontalFits ? "horizontal" : "vertical_overflow")}");
            sb.AppendLine("MeasurementSucceeded=yes");
            sb.AppendLine("ProductionRuleUnchanged=oneSectionPerSheet");
            CleanupHypotheticalViews(doc, hypotheticalIds);
            return gm;
        }

        /// <summary>
        /// No views are measured here. Doors and windows are counted together, with negative counts
        /// treated as zero, and GalroLiaAdaptivePanelPlanner plans one grid for the total. The
        /// group is the planner's grid width plus 40 mm, and TitleBlockSafetyPadMm plus the grid
        /// height plus 40 mm.
        /// </summary>
        private static GroupMeasurement MeasureOpeningsGroup(int doors, int windows, double availableWidthFt, double availableHeightFt, StringBuilder sb)
        {
            var gm = new GroupMeasurement { Name = "DoorWindow" };
            sb.AppendLine();
            sb.AppendLine("OPENINGS GROUP");
            sb.AppendLine("--------------");
            sb.AppendLine($"DoorPanels={doors}");
            sb.AppendLine($"WindowPanels={windows}");
            int n = Math.Max(0, doors) + Math.Max(0, windows);
            if (n <= 0)
            {
                sb.AppendLine("GroupWidthMm=0");
                sb.AppendLine("GroupHeightMm=0");
                sb.AppendLine("MeasurementSucceeded=yes");
                gm.Present = true;
                return gm;
            }

            // The available size is passed in feet, while the planner's cell, gutter and width
            // results are read as millimetres.
            var plan = GalroLiaAdaptivePanelPlanner.PlanForItemCount(n, availableWidthFt, availableHeightFt, isLastSheetOrPartial: true, category: "Openings");
            // For example, 2 rows of 60 mm cells with a 10 mm gutter give a grid height of 2×60 +
            // 1×10 = 130 mm.
            double gridH = plan.Rows * plan.CellHeightMm + Math.Max(0, plan.Rows - 1) * plan.VerticalGutterMm;
            gm.WidthMm = plan.RequiredGridWidthMm + 40.0;
            gm.HeightMm = TitleBlockSafetyPadMm + gridH + 40.0;
            gm.Present = true;
            sb.AppendLine($"GroupWidthMm={gm.WidthMm:0.###}");
            sb.AppendLine($"GroupHeightMm={gm.HeightMm:0.###}");
            sb.AppendLine($"Columns={plan.Columns}");
            sb.AppendLine($"Rows={plan.Rows}");
            sb.AppendLine("MeasurementSucceeded=yes");
            return gm;
        }

        /// <summary>
        /// Works like MeasureOpeningsGroup, but for a single panel count under the "CurtainWall"
        /// category. A zero or negative count gives an empty group that still counts as a success.
        /// </summary>
        private static GroupMeasurement MeasureCurtainGroup(int panels, double availableWidthFt, double availableHeightFt, StringBuilder sb)
        {
            var gm = new GroupMeasurement { Name = "CurtainWall" };
            sb.AppendLine();
            sb.AppendLine("CURTAIN WALL GROUP");
            sb.AppendLine("------------------");
            sb.AppendLine($"PanelCount={panels}");
            if (panels <= 0)
            {
                sb.AppendLine("GroupWidthMm=0");
                sb.AppendLine("GroupHeightMm=0");
                sb.AppendLine("MeasurementSucceeded=yes");
                gm.Present = true;
                return gm;
            }

            var plan = GalroLiaAdaptivePanelPlanner.PlanForItemCount(panels, availableWidthFt, availableHeightFt, isLastSheetOrPartial: true, category: "CurtainWall");
            // This is the grid height: rows × cell height plus one gutter between each pair of
            // rows.
            double gridH = plan.Rows * plan.CellHeightMm + Math.Max(0, plan.Rows - 1) * plan.VerticalGutterMm;
            gm.WidthMm = plan.RequiredGridWidthMm + 40.0;
            gm.HeightMm = TitleBlockSafetyPadMm + gridH + 40.0;
            gm.Present = true;
            sb.AppendLine($"GroupWidthMm={gm.WidthMm:0.###}");
            sb.AppendLine($"GroupHeightMm={gm.HeightMm:0.###}");
            sb.AppendLine($"Columns={plan.Columns}");
            sb.AppendLine($"Rows={plan.Rows}");
            sb.AppendLine("MeasurementSucceeded=yes");
            return gm;
        }

        /// <summary>A view's scale as written on drawings, such as "1:100".</summary>
        private static string VScale(RevitView v)
        {
            return "1:" + v.Scale;
        }

        /// <summary>
        /// Returns a view's placed size in feet. An existing viewport anywhere is preferred.
        /// Otherwise CreateElevationSlot places a temporary viewport on contextSheet within
        /// safeRect, and that viewport's id goes into hypotheticalIds for the caller to delete.
        /// Existing viewports are never recorded, so cleanup removes only temporary ones. On false,
        /// size is null and must not be read.
        /// </summary>
        private static bool TryMeasureSelectedOrCreateHypothetical(
            Document doc,
            ViewSheet? contextSheet,
            SheetRectFt safeRect,
            RevitView sourceView,
            Action regenerate,
            out EElevationGridPending size,
            ICollection<ElementId>? hypotheticalIds)
        {
            size = null!;
            if (sourceView == null) return false;

            // Selected views that already have viewports: use actual placed-size truth.
            ViewSheet actualSheet;
            Viewport actualViewport;
            if (TryGetViewPlacement(doc, sourceView.Id, out actualSheet, out actualViewport) && actualViewport != null &&
                TryMeasureViewport(actualViewport, out var actualWidthFt, out var actualHeightFt, out var actualCenter))
            {
                // If the measured viewport has no centre, the centre is stored as zero.
                size = new EElevationGridPending
                {
                    ViewId = sourceView.Id,
                    ViewportId = actualViewport.Id,
                    ViewName = sourceView.Name ?? "",
                    UnshrunkW = actualWidthFt,
                    ViewportHeight = actualHeightFt,
                    CentreX = actualCenter != null ? actualCenter.X : 0,
                    CentreY = actualCenter != null ? actualCenter.Y : 0,
                };
                return true;
            }

            // Not on a sheet yet: measure through a temporary viewport.
            var hypoLog = new List<string>();
            if (!CreateElevationSlot(doc, contextSheet, safeRect, sourceView, regenerate, out size, hypoLog))
                return false;

            // Only a real viewport id is recorded, so the cleanup step never receives an invalid
            // id from here.
            if (size != null && size.ViewportId != null && size.ViewportId != ElementId.InvalidElementId && hypotheticalIds != null)
                hypotheticalIds.Add(size.ViewportId);

            return size != null;
        }

        /// <summary>
        /// Deletes each recorded temporary viewport. A failure on one id is swallowed so that the
        /// remaining ids are still deleted. The collection is cleared afterwards, so calling this
        /// again does nothing.
        /// </summary>
        private static void CleanupHypotheticalViews(Document doc, ICollection<ElementId>? ids)
        {
            if (doc == null || ids == null || ids.Count == 0) return;
            foreach (var id in ids)
            {
                try
                {
                    if (id != null && id != ElementId.InvalidElementId)
                        doc.Delete(id);
                }
                catch { /* best-effort */ }
            }
            ids.Clear();
        }

        /// <summary>
        /// The two-group overload hands straight to CombinePair. C# chooses between the two
        /// overloads by the number of groups passed.
        /// </summary>
        private static bool Combine(StringBuilder sb, string label, GroupMeasurement a, GroupMeasurement b, double aw, double ah, double gapMin)
        {
            return CombinePair(sb, label, a, b, aw, ah, gapMin);
        }

        /// <summary>
        /// Tests three layouts with the same gap between every neighbour: one row, one column, and
        /// a mixed layout with a on top and b and c side by side below it. The row is preferred,
        /// then the mixed layout, then the column. For example, a 300×200, b 150×100 and c 140×120
        /// with a 10 mm gap in a 320×350 area: the row is 620 wide and fails, while the mixed
        /// layout is 300×330 and fits. Sizes and area are all in millimetres.
        /// </summary>
        private static bool Combine(StringBuilder sb, string label, GroupMeasurement a, GroupMeasurement b, GroupMeasurement c, double aw, double ah, double secondRowGap)
        {
            sb.AppendLine();
            sb.AppendLine($"Combination={label}");
            // Any missing or zero-size group makes the combination report no fit, with
            // Reason=missingGroup.
            if (!GroupReady(a) || !GroupReady(b) || !GroupReady(c))
            {
                sb.AppendLine("Arrangement=n/a");
                sb.AppendLine("RequiredWidthMm=0");
                sb.AppendLine("RequiredHeightMm=0");
                sb.AppendLine("FitsSafeDrawingRect=no");
                sb.AppendLine("Reason=missingGroup");
                return false;
            }
            double sideW = a.WidthMm + secondRowGap + b.WidthMm + secondRowGap + c.WidthMm;
            double sideH = Math.Max(a.HeightMm, Math.Max(b.HeightMm, c.HeightMm));
            bool sideOk = sideW <= aw + 1e-6 && sideH <= ah + 1e-6;

            double vertW = Math.Max(a.WidthMm, Math.Max(b.WidthMm, c.WidthMm));
            double vertH = a.HeightMm + secondRowGap + b.HeightMm + secondRowGap + c.HeightMm;
            bool vertOk = vertW <= aw + 1e-6 && vertH <= ah + 1e-6;

            double mixedW = Math.Max(a.WidthMm, b.WidthMm + secondRowGap + c.WidthMm);
            double mixedH = a.HeightMm + secondRowGap + Math.Max(b.HeightMm, c.HeightMm);
            bool mixedOk = mixedW <= aw + 1e-6 && mixedH <= ah + 1e-6;

            string arr;
            double reqW, reqH;
            bool fits;
            if (sideOk) { arr = "side-by-side"; reqW = sideW; reqH = sideH; fits = true; }
            else if (mixedOk) { arr = "stacked-with-bottom-pair"; reqW = mixedW; reqH = mixedH; fits = true; }
            else if (vertOk) { arr = "stacked-vertically"; reqW = vertW; reqH = vertH; fits = true; }
            else
            {
                // When nothing fits, the smallest-area layout is chosen only so the log shows a
                // size. fits stays false. Ties go to the mixed layout first, then the row.
                double sideArea = sideW * sideH;
                double vertArea = vertW * vertH;
                double mixedArea = mixedW * mixedH;
                if (mixedArea <= sideArea && mixedArea <= vertArea)
                    { arr = "stacked-with-bottom-pair"; reqW = mixedW; reqH = mixedH; }
                else if (sideArea <= vertArea)
                    { arr = "side-by-side"; reqW = sideW; reqH = sideH; }
                else
                    { arr = "stacked-vertically"; reqW = vertW; reqH = vertH; }
                fits = false;
            }

            sb.AppendLine($"Arrangement={arr}");
            sb.AppendLine($"RequiredWidthMm={reqW:0.###}");
            sb.AppendLine($"RequiredHeightMm={reqH:0.###}");
            sb.AppendLine($"FitsSafeDrawingRect={(fits ? "yes" : "no")}");
            return fits;
        }

        /// <summary>
        /// Tests the two groups side by side and then stacked, with gapMin between them, and
        /// prefers side by side. If neither fits, the smaller-area layout is logged. For example,
        /// 300×200 and 250×180 with a 10 mm gap in a 500×450 area: the row is 560 wide and fails,
        /// and the stack is 300×390 and fits.
        /// </summary>
        private static bool CombinePair(StringBuilder sb, string label, GroupMeasurement a, GroupMeasurement b, double aw, double ah, double gapMin)
        {
            sb.AppendLine();
            sb.AppendLine($"Combination={label}");
            if (!GroupReady(a) || !GroupReady(b))
            {
                sb.AppendLine("Arrangement=n/a");
                sb.AppendLine("RequiredWidthMm=0");
                sb.AppendLine("RequiredHeightMm=0");
                sb.AppendLine("FitsSafeDrawingRect=no");
                sb.AppendLine("Reason=missingGroup");
                return false;
            }
            double sideW = a.WidthMm + gapMin + b.WidthMm;
            double sideH = Math.Max(a.HeightMm, b.HeightMm);
            bool sideOk = sideW <= aw + 1e-6 && sideH <= ah + 1e-6;

            double vertW = Math.Max(a.WidthMm, b.WidthMm);
            double vertH = a.HeightMm + gapMin + b.HeightMm;
            bool vertOk = vertW <= aw + 1e-6 && vertH <= ah + 1e-6;

            string arr;
            double reqW, reqH;
            bool fits;
            if (sideOk)
            {
                arr = "side-by-side"; reqW = sideW; reqH = sideH; fits = true;
            }
            else if (vertOk)
            {
                arr = "stacked-vertically"; reqW = vertW; reqH = vertH; fits = true;
            }
            else
            {
                if (sideW * sideH <= vertW * vertH)
                    { arr = "side-by-side"; reqW = sideW; reqH = sideH; }
                else
                    { arr = "stacked-vertically"; reqW = vertW; reqH = vertH; }
                fits = false;
            }

            sb.AppendLine($"Arrangement={arr}");
            sb.AppendLine($"RequiredWidthMm={reqW:0.###}");
            sb.AppendLine($"RequiredHeightMm={reqH:0.###}");
            sb.AppendLine($"FitsSafeDrawingRect={(fits ? "yes" : "no")}");
            return fits;
        }

        /// <summary>
        /// A group counts only if it is present and both its width and height are above the 1e-6
        /// tolerance. Zero-size empty groups are therefore left out even though Present is true.
        /// </summary>
        private static bool GroupReady(GroupMeasurement g)
        {
            return g != null && g.Present && g.WidthMm > 1e-6 && g.HeightMm > 1e-6;
        }

        /// <summary>
        /// Runs the same two tests as CombinePair, in the same order, but writes no log.
        /// arrangement stays empty when the result is false.
        /// </summary>
        private static bool TryFitPair(GroupMeasurement a, GroupMeasurement b, double aw, double ah, double gap, out string arrangement)
        {
            arrangement = "";
            if (!GroupReady(a) || !GroupReady(b))
                return false;

            double sideW = a.WidthMm + gap + b.WidthMm;
            double sideH = Math.Max(a.HeightMm, b.HeightMm);
            if (sideW <= aw + 1e-6 && sideH <= ah + 1e-6)
            {
                arrangement = "side-by-side";
                return true;
            }

            double vertW = Math.Max(a.WidthMm, b.WidthMm);
            double vertH = a.HeightMm + gap + b.HeightMm;
            if (vertW <= aw + 1e-6 && vertH <= ah + 1e-6)
            {
                arrangement = "stacked-vertically";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the same three layout tests as the three-group Combine, without logging. The order
        /// of the tests here does not matter because only a yes or no is returned.
        /// </summary>
        private static bool TryFitTriple(GroupMeasurement a, GroupMeasurement b, GroupMeasurement c, double aw, double ah, double gap)
        {
            if (!GroupReady(a) || !GroupReady(b) || !GroupReady(c))
                return false;

            double sideW = a.WidthMm + gap + b.WidthMm + gap + c.WidthMm;
            double sideH = Math.Max(a.HeightMm, Math.Max(b.HeightMm, c.HeightMm));
            if (sideW <= aw + 1e-6 && sideH <= ah + 1e-6)
                return true;

            double vertW = Math.Max(a.WidthMm, Math.Max(b.WidthMm, c.WidthMm));
            double vertH = a.HeightMm + gap + b.HeightMm + gap + c.HeightMm;
            if (vertW <= aw + 1e-6 && vertH <= ah + 1e-6)
                return true;

            double mixedW = Math.Max(a.WidthMm, b.WidthMm + gap + c.WidthMm);
            double mixedH = a.HeightMm + gap + Math.Max(b.HeightMm, c.HeightMm);
            return mixedW <= aw + 1e-6 && mixedH <= ah + 1e-6;
        }

        /// <summary>
        /// Counts sheets greedily, in a fixed order. A site plan gets a sheet of its own. Floor
        /// plans share a sheet with elevations, and sections join them if all three fit. Otherwise
        /// elevations may pair with sections. Door/window may pair with curtain wall. Each sheet is
        /// logged as Sheet{n}=blocks. aw, ah and gapMin are compared with the groups' millimetre
        /// sizes, so they must be in millimetres.
        /// </summary>
        private static void SimulatePacking(
            StringBuilder sb,
            GroupMeasurement plan,
            GroupMeasurement elev,
            GroupMeasurement se,
            GroupMeasurement door,
            GroupMeasurement curtain,
            bool hasSitePlan,
            double aw,
            double ah,
            double gapMin,
            out int hypoSheets,
            out string packingSummary)
        {
            int count = 0;
            var lines = new List<string>();

            // This increments the count, records the sheet and logs it. The branches below repeat
            // the same three steps inline, so the numbering stays in one sequence.
            void EmitSheet(string blocks)
            {
                count++;
                lines.Add(blocks);
                sb.AppendLine($"Sheet{count}={blocks}");
            }

            if (hasSitePlan)
                EmitSheet("SitePlan");

            var pePlacedParts = new List<string>();
            // FloorPlans is recorded here even if the pair test below fails. The list is only
            // joined inside that pair branch.
            if (GroupReady(plan))
                pePlacedParts.Add("FloorPlans");
            // Elevations join the plans only when the pair fits. Sections then join only if all
            // three fit; otherwise they get a sheet of their own after the pair.
            if (GroupReady(plan) && GroupReady(elev) && TryFitPair(plan, elev, aw, ah, gapMin, out _))
            {
                pePlacedParts.Add("Elevations");
                if (GroupReady(se) && TryFitTriple(plan, elev, se, aw, ah, gapMin))
                {
                    pePlacedParts.Add("Sections");
                    count++;
                    string merged = string.Join("+", pePlacedParts.ToArray());
                    lines.Add(merged);
                    sb.AppendLine($"Sheet{count}={merged}");
                }
                else
                {
                    count++;
                    string partial = string.Join("+", pePlacedParts.ToArray());
                    lines.Add(partial);
                    sb.AppendLine($"Sheet{count}={partial}");
                    if (GroupReady(se))
                    {
                        count++;
                        lines.Add("Sections");
                        sb.AppendLine($"Sheet{count}=Sections");
                    }
                }
            }
            else
            {
                // The plans are absent or did not pair with the elevations, so the plans take a
                // sheet alone and the elevations are tried with the sections instead.
                if (GroupReady(plan))
                {
                    count++;
                    lines.Add("FloorPlans");
                    sb.AppendLine($"Sheet{count}=FloorPlans");
                }
                if (GroupReady(elev) && GroupReady(se) && TryFitPair(elev, se, aw, ah, gapMin, out _))
                {
                    count++;
                    lines.Add("Elevations+Sections");
                    sb.AppendLine($"Sheet{count}=Elevations+Sections");
                }
                else
                {
                    if (GroupReady(elev))
                    {
                        count++;
                        lines.Add("Elevations");
                        sb.AppendLine($"Sheet{count}=Elevations");
                    }
                    if (GroupReady(se))
                    {
                        count++;
                        lines.Add("Sections");
                        sb.AppendLine($"Sheet{count}=Sections");
                    }
                }
            }

            // The door/window and curtain wall pairing does not depend on anything that came
            // before.
            if (GroupReady(door) && GroupReady(curtain) && TryFitPair(door, curtain, aw, ah, gapMin, out _))
            {
                count++;
                lines.Add("DoorWindow+CurtainWall");
                sb.AppendLine($"Sheet{count}=DoorWindow+CurtainWall");
            }
            else
            {
                if (GroupReady(door))
                {
                    count++;
                    lines.Add("DoorWindow");
                    sb.AppendLine($"Sheet{count}=DoorWindow");
                }
                if (GroupReady(curtain))
                {
                    count++;
                    lines.Add("CurtainWall");
                    sb.AppendLine($"Sheet{count}=CurtainWall");
                }
            }

            // For example, with a site plan, plans paired with elevations, sections that did not
            // fit with them, and a door/window group alone, the count is 4 and the summary is
            // "SitePlan | FloorPlans+Elevations | Sections | DoorWindow".
            hypoSheets = count;
            packingSummary = string.Join(" | ", lines.ToArray());
            sb.AppendLine($"HypotheticalSheetCount={count}");
            sb.AppendLine("Note=Hypothetical only — production placers unchanged");
        }
    }
}
