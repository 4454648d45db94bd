/*
 * After a door, window or curtain wall generation run, this offers to put the generated
 * presentation views onto sheets the user already has, rather than making new ones.
 * TryOfferAfterStandaloneGeneration drives the interactive path in order: find the category's
 * outputs, stop if they are all on sheets, ask for confirmation, list the project's sheets, let
 * the user pick some, then call PlacePresentationOnSelectedSheets while a working indicator shows,
 * and report the counts. Placement drops items whose source view is already on any sheet. It then
 * turns each picked sheet into a page sized from the largest free rectangle left after padded
 * viewports, schedules, header bands and legend fittings are cut away, and gives those pages to
 * the category's presentation engine. A PlaceResult carries the tallies from discovery through
 * placement to the final message.
 */
namespace RevitAIPlugin.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Interop;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;
    using Autodesk.Revit.UI;
    using RevitAIPlugin.Commands;
    using RevitAIPlugin.UI;

    /// <summary>
    /// After Door / Window / Curtain Wall Machine output: optionally place new presentation sheets
    /// on existing project sheets with usable space (no auto-create).
    /// </summary>
    public static class OpeningAutoSheetService
    {
        /// <summary>
        /// Tallies from one placement run. DiscoveredCount counts items with a valid source view
        /// and equals AlreadySheetedCount plus the items that were still pending. UnplacedCount is
        /// pending minus placed, floored at zero.
        /// </summary>
        public sealed class PlaceResult
        {
            public int DiscoveredCount;
            public int AlreadySheetedCount;
            public int PlacedCount;
            public int UnplacedCount;
        }

        /// <summary>
        /// Returns without any prompt when command data, the application or the active document is
        /// missing, when silent one-click execution is on, or when the category has no outputs.
        /// </summary>
        public static void TryOfferAfterStandaloneGeneration(ExternalCommandData commandData, OpeningAutoSheetCategory category)
        {
            if (commandData == null || commandData.Application == null)
                return;

            // A silent one-click run must not open dialogs, so the whole offer is skipped.
            if (GalroLiaOneClickContext.SilentExecution)
                return;

            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc != null ? uidoc.Document : null;
            if (doc == null)
                return;

            List<View> views;
            List<ViewSchedule> schedules;
            DiscoverSheetableOutputs(doc, category, out views, out schedules);

            // Both lists are totalled, so schedules would count alongside views; a null list
            // counts as zero.
            int totalOutputs = (views != null ? views.Count : 0) + (schedules != null ? schedules.Count : 0);
            if (totalOutputs < 1)
                return;

            // Views are tested with IsViewAlreadyOnAnySheet and schedules by scanning sheets for
            // an instance. Example: 4 outputs of which 4 are on sheets gives 4 >= 4, so only the
            // notice is shown.
            int alreadySheeted = CountAlreadySheeted(doc, views, schedules);
            if (alreadySheeted >= totalOutputs)
            {
                GalroLiaUi.ShowTransient(AlreadySheetedMessage(category));
                return;
            }

            // Release the machine fade/spinner before showing the user prompt.
            GalroLiaUi.PauseWorkingForUserInput();

            // The dialog defaults to No, so anything but an explicit Yes ends the flow with
            // nothing changed.
            if (!ConfirmPlaceOnSheets(category))
                return;

            // Every non-placeholder sheet is offered, with no free-space check here; space is
            // judged per sheet only during placement, where an unsuitable sheet is skipped.
            List<GalroLiaExistingSheetPickerWindow.SheetChoice> sheetChoices = BuildUsableSheetChoices(doc);
            if (sheetChoices.Count == 0)
            {
                GalroLiaUi.ShowTransient("No sheets found in this project.");
                return;
            }

            // Paused again before the sheet picker, the second modal window in this flow.
            GalroLiaUi.PauseWorkingForUserInput();

            List<ElementId> selectedSheetIds;
            // Cancelling the picker, closing it without confirming, or confirming an empty
            // selection all end the flow before anything is placed.
            if (!PickSheets(commandData, sheetChoices, out selectedSheetIds) || selectedSheetIds == null || selectedSheetIds.Count == 0)
                return;

            IntPtr owner = IntPtr.Zero;
            // A failure to read the main window handle is ignored and the working indicator opens
            // with no owner (IntPtr.Zero).
            try { owner = commandData.Application.MainWindowHandle; } catch { }

            GalroLiaUi.ShowWorking("Please wait while GalroLia is working...", owner);

            // On an exception the catch closes the indicator before showing the failure dialog;
            // the finally then calls CloseWorking a second time, and this happens on success as
            // well.
            PlaceResult result;
            try
            {
                result = PlacePresentationOnSelectedSheets(doc, category, selectedSheetIds);
            }
            catch
            {
                GalroLiaUi.CloseWorking();
                GalroLiaUi.ShowFailure(PlaceTitle(category), "Could not place documentation on the selected sheets.");
                return;
            }
            finally
            {
                GalroLiaUi.CloseWorking();
            }

            ShowPlaceResult(category, result);
        }

        /// <summary>
        /// Entry point for placement without any UI. A null document or an empty or null sheet list
        /// gives an all-zero result. Any category other than Door or Window takes the curtain wall
        /// path.
        /// </summary>
        public static PlaceResult PlacePresentationOnSelectedSheets(
            Document doc,
            OpeningAutoSheetCategory category,
            IList<ElementId> sheetIds)
        {
            PlaceResult result = new PlaceResult();
            if (doc == null || sheetIds == null || sheetIds.Count == 0)
                return result;

            if (category == OpeningAutoSheetCategory.Door)
                return TryPlaceDoorPresentationIntoExistingSheet(doc, sheetIds);
            if (category == OpeningAutoSheetCategory.Window)
                return TryPlaceWindowPresentationIntoExistingSheet(doc, sheetIds);
            return TryPlaceCurtainWallPresentationIntoExistingSheet(doc, sheetIds);
        }

        /// <summary>
        /// Public per-category entry points; each forwards straight to its private placement
        /// routine.
        /// </summary>
        public static PlaceResult TryPlaceDoorPresentationIntoExistingSheet(Document doc, IList<ElementId> sheetIds)
        {
            return PlaceDoorsOnExistingSheets(doc, sheetIds);
        }

        public static PlaceResult TryPlaceWindowPresentationIntoExistingSheet(Document doc, IList<ElementId> sheetIds)
        {
            return PlaceWindowsOnExistingSheets(doc, sheetIds);
        }

        public static PlaceResult TryPlaceCurtainWallPresentationIntoExistingSheet(Document doc, IList<ElementId> sheetIds)
        {
            return PlaceCurtainWallsOnExistingSheets(doc, sheetIds);
        }

        /// <summary>
        /// Door placement works in three steps: list every door presentation item, keep those whose
        /// source view is on no sheet, and size pages on the selected sheets for exactly that many
        /// items. PlacedCount is whatever the engine reports. Example: 10 pending and the engine
        /// places 6, so UnplacedCount = 10 - 6 = 4.
        /// </summary>
        private static PlaceResult PlaceDoorsOnExistingSheets(Document doc, IList<ElementId> sheetIds)
        {
            PlaceResult result = new PlaceResult();
            List<DoorPresentationItem> allItems = DoorPresentationSheetEngine.DiscoverPresentationItems(doc, null);
            List<DoorPresentationItem> pending = DiscoverUnsheetedDoorItems(doc, allItems, result);
            // Nothing is pending, either because no items were found or because all were already
            // sheeted, so no sheet is touched.
            if (pending.Count == 0)
            {
                result.UnplacedCount = 0;
                return result;
            }

            List<GalroLiaOpeningsComposer.PresentationSheetContext> pages =
                BuildExistingSheetPages(doc, sheetIds, pending.Count, "Door");
            if (pages.Count == 0)
            {
                // None of the selected sheets had a usable area or capacity, so every pending item
                // is reported unplaced.
                result.UnplacedCount = pending.Count;
                return result;
            }

            DoorPresentationRunResult pr = DoorPresentationSheetEngine.PlaceIntoSharedOpenings(
                doc, pending, pages, null, false);
            result.PlacedCount = pr != null ? pr.PlacedViewCount : 0;
            // Math.Max guards against an engine count larger than the pending count, which would
            // otherwise give a negative unplaced figure.
            result.UnplacedCount = Math.Max(0, pending.Count - result.PlacedCount);
            return result;
        }

        /// <summary>
        /// Same flow and counting rules as doors, using the window engine, which takes one argument
        /// fewer.
        /// </summary>
        private static PlaceResult PlaceWindowsOnExistingSheets(Document doc, IList<ElementId> sheetIds)
        {
            PlaceResult result = new PlaceResult();
            List<WindowPresentationItem> allItems = WindowPresentationSheetEngine.DiscoverPresentationItems(doc, null);
            List<WindowPresentationItem> pending = DiscoverUnsheetedWindowItems(doc, allItems, result);
            if (pending.Count == 0)
            {
                result.UnplacedCount = 0;
                return result;
            }

            List<GalroLiaOpeningsComposer.PresentationSheetContext> pages =
                BuildExistingSheetPages(doc, sheetIds, pending.Count, "Window");
            if (pages.Count == 0)
            {
                result.UnplacedCount = pending.Count;
                return result;
            }

            WindowPresentationRunResult pr = WindowPresentationSheetEngine.PlaceIntoSharedOpenings(
                doc, pending, pages, null);
            result.PlacedCount = pr != null ? pr.PlacedViewCount : 0;
            result.UnplacedCount = Math.Max(0, pending.Count - result.PlacedCount);
            return result;
        }

        /// <summary>
        /// Same flow as doors for curtain walls. The += updates start from a fresh result, so the
        /// totals match the door and window paths.
        /// </summary>
        private static PlaceResult PlaceCurtainWallsOnExistingSheets(Document doc, IList<ElementId> sheetIds)
        {
            PlaceResult result = new PlaceResult();
            List<CurtainWallPresentationItem> allItems = CurtainWallPresentationSheetEngine.DiscoverPresentationItems(doc);
            List<CurtainWallPresentationItem> pending = DiscoverUnsheetedCurtainWallItems(doc, allItems, result);
            if (pending.Count > 0)
            {
                List<GalroLiaOpeningsComposer.PresentationSheetContext> pages =
                    BuildExistingSheetPages(doc, sheetIds, pending.Count, "CurtainWall");
                if (pages.Count == 0)
                {
                    result.UnplacedCount += pending.Count;
                }
                else
                {
                    CurtainWallPresentationRunResult pr = CurtainWallPresentationSheetEngine.PlaceIntoSharedOpenings(
                        doc, pending, pages, null);
                    int placed = pr != null ? pr.PlacedViewCount : 0;
                    result.PlacedCount += placed;
                    result.UnplacedCount += Math.Max(0, pending.Count - placed);
                }
            }

            return result;
        }

        /// <summary>
        /// Skips null items and items with an invalid source view without counting them. Each other
        /// item raises DiscoveredCount and then goes either to AlreadySheetedCount or to the
        /// returned pending list, in input order. The passed result is updated in place.
        /// </summary>
        private static List<DoorPresentationItem> DiscoverUnsheetedDoorItems(Document doc, List<DoorPresentationItem> items, PlaceResult result)
        {
            List<DoorPresentationItem> pending = new List<DoorPresentationItem>();
            if (items == null)
                return pending;
            for (int i = 0; i < items.Count; i++)
            {
                DoorPresentationItem it = items[i];
                if (it == null || it.SourceViewId == ElementId.InvalidElementId)
                    continue;
                result.DiscoveredCount++;
                if (ArchitecturalSheetEngine.IsViewAlreadyOnAnySheet(doc, it.SourceViewId))
                    result.AlreadySheetedCount++;
                else
                    pending.Add(it);
            }
            return pending;
        }

        /// <summary>
        /// Window twin of the door filter, with the same counting rules.
        /// </summary>
        private static List<WindowPresentationItem> DiscoverUnsheetedWindowItems(Document doc, List<WindowPresentationItem> items, PlaceResult result)
        {
            List<WindowPresentationItem> pending = new List<WindowPresentationItem>();
            if (items == null)
                return pending;
            for (int i = 0; i < items.Count; i++)
            {
                WindowPresentationItem it = items[i];
                if (it == null || it.SourceViewId == ElementId.InvalidElementId)
                    continue;
                result.DiscoveredCount++;
                if (ArchitecturalSheetEngine.IsViewAlreadyOnAnySheet(doc, it.SourceViewId))
                    result.AlreadySheetedCount++;
                else
                    pending.Add(it);
            }
            return pending;
        }

        /// <summary>
        /// Curtain wall twin of the door filter, with the same counting rules.
        /// </summary>
        private static List<CurtainWallPresentationItem> DiscoverUnsheetedCurtainWallItems(Document doc, List<CurtainWallPresentationItem> items, PlaceResult result)
        {
            List<CurtainWallPresentationItem> pending = new List<CurtainWallPresentationItem>();
            if (items == null)
                return pending;
            for (int i = 0; i < items.Count; i++)
            {
                CurtainWallPresentationItem it = items[i];
                if (it == null || it.SourceViewId == ElementId.InvalidElementId)
                    continue;
                result.DiscoveredCount++;
                if (ArchitecturalSheetEngine.IsViewAlreadyOnAnySheet(doc, it.SourceViewId))
                    result.AlreadySheetedCount++;
                else
                    pending.Add(it);
            }
            return pending;
        }

        /// <summary>
        /// Walks the selected sheets in the user's order until pendingCount items have a page. A
        /// sheet is skipped if its id is not a sheet, it is a placeholder, it has no usable area,
        /// its capacity is below 1, or no valid plan comes back. The result can cover fewer than
        /// pendingCount items when the sheets run out.
        /// </summary>
        private static List<GalroLiaOpeningsComposer.PresentationSheetContext> BuildExistingSheetPages(
            Document doc,
            IList<ElementId> sheetIds,
            int pendingCount,
            string designRole)
        {
            List<GalroLiaOpeningsComposer.PresentationSheetContext> pages =
                new List<GalroLiaOpeningsComposer.PresentationSheetContext>();
            int assigned = 0;
            for (int si = 0; si < sheetIds.Count && assigned < pendingCount; si++)
            {
                ViewSheet sheet = doc.GetElement(sheetIds[si]) as ViewSheet;
                if (sheet == null || sheet.IsPlaceholder)
                    continue;
                ArchitecturalSheetEngine.SheetRectFt usable = ComputeExistingSheetUsableArea(doc, sheet);
                if (usable == null)
                    continue;

                // The usable area is in feet while the panel planner works in millimetres, at
                // 304.8 mm per foot. Example: 0.6 ft gives 182.88 mm.
                double panelW = usable.Width * 304.8;
                double panelH = usable.Height * 304.8;
                int maxSheetCap = GalroLiaAdaptivePanelPlanner.MaxCapacity(panelW, panelH, designRole);
                if (maxSheetCap < 1)
                    continue;

                int remaining = pendingCount - assigned;
                // chunk is how many items this sheet attempts. The flag passed to the planner is
                // true when everything still pending fits within this sheet's maximum capacity.
                int chunk = Math.Min(remaining, maxSheetCap);
                GalroLiaAdaptivePanelPlanner.PanelPlan plan =
                    GalroLiaAdaptivePanelPlanner.PlanForItemCount(chunk, panelW, panelH, remaining <= maxSheetCap, designRole);
                if (plan == null || plan.Columns < 1 || plan.Rows < 1)
                    continue;

                // The plan's grid may hold fewer than chunk. Example: chunk 7 with a 2 x 3 plan
                // gives fill 6, and the next sheet starts at offset assigned + 6.
                int perSheetCap = plan.Columns * plan.Rows;
                int fill = Math.Min(chunk, perSheetCap);
                if (fill < 1)
                    continue;

                // The running offset and fill count go with the page. assigned then advances by
                // fill, so the next sheet's page starts where this one ended.
                pages.Add(GalroLiaOpeningsComposer.CreateExistingSheetPage(sheet, usable, plan, designRole, assigned, fill));
                assigned += fill;
            }
            return pages;
        }

        /// <summary>
        /// Returns null, meaning unusable, when the detected inner area is degenerate, when no free
        /// rectangle survives the padded blockers, or when the largest free rectangle is smaller
        /// than 170 x 144 mm.
        /// </summary>
        private static ArchitecturalSheetEngine.SheetRectFt ComputeExistingSheetUsableArea(Document doc, ViewSheet sheet)
        {
            ArchitecturalSheetEngine.TitleBlockGeometry tb = new ArchitecturalSheetEngine.TitleBlockGeometry();
            ArchitecturalSheetEngine.SheetRectFt inner = ArchitecturalSheetEngine.ComputeUsableAreaDetected(doc, sheet, tb);
            if (inner == null || inner.Width < 1e-6 || inner.Height < 1e-6)
                return null;

            List<Outline> blockers = CollectSheetExclusionOutlines(doc, sheet);
            // Blockers are padded by 15 mm on every side so new content keeps a margin from
            // existing viewports, schedules and bands; excludeFt holds that margin in
            // feet.
            double excludeFt = ArchitecturalSheetEngine.MmToFt(15.0);
            ArchitecturalSheetEngine.SheetRectFt usable = SubtractOutlinesFromInner(inner, blockers, excludeFt);
            if (usable == null || usable.Width < 1e-6 || usable.Height < 1e-6)
                return null;

            // The 1e-6 ft tolerance stops rounding from rejecting an exact fit. Example: a 165 mm
            // wide free rectangle fails the 170 mm minimum, so the sheet is skipped.
            double minW = ArchitecturalSheetEngine.MmToFt(170.0);
            double minH = ArchitecturalSheetEngine.MmToFt(144.0);
            if (usable.Width + 1e-6 < minW || usable.Height + 1e-6 < minH)
                return null;

            return usable;
        }

        /// <summary>
        /// Carves a gap out of the inner usable rect for any blocker that overlaps it, returning the
        /// largest leftover free region.
        /// </summary>
        private static ArchitecturalSheetEngine.SheetRectFt SubtractOutlinesFromInner(
            ArchitecturalSheetEngine.SheetRectFt outer,
            List<Outline> blockers,
            double excludeFt)
        {
            if (outer == null)
                return null;
            List<ArchitecturalSheetEngine.SheetRectFt> blockerRects = new List<ArchitecturalSheetEngine.SheetRectFt>();
            if (blockers != null)
            {
                for (int i = 0; i < blockers.Count; i++)
                {
                    Outline o = blockers[i];
                    if (o == null)
                        continue;
                    try
                    {
                        // Each padded blocker is clipped to the outer rectangle. A blocker wholly
                        // outside it ends up with zero or negative width or height and is dropped
                        // below. Example: outer X 0..2 and blocker X 2.5..3 padded by 0.05 gives
                        // MinX 2.45 and MaxX 2, so it is dropped.
                        ArchitecturalSheetEngine.SheetRectFt br = new ArchitecturalSheetEngine.SheetRectFt
                        {
                            MinX = Math.Max(outer.MinX, o.MinimumPoint.X - excludeFt),
                            MaxX = Math.Min(outer.MaxX, o.MaximumPoint.X + excludeFt),
                            MinY = Math.Max(outer.MinY, o.MinimumPoint.Y - excludeFt),
                            MaxY = Math.Min(outer.MaxY, o.MaximumPoint.Y + excludeFt)
                        };
                        if (br.Width <= 1e-9 || br.Height <= 1e-9)
                            continue;
                        blockerRects.Add(br);
                    }
                    catch { }
                }
            }

            // With no blocker overlapping, the whole inner rectangle is free.
            if (blockerRects.Count == 0)
                return outer;

            // Every maximal empty rectangle has its edges on either the outer border or a blocker
            // edge, so these coordinates are enough to find the largest free one.
            List<double> xs = new List<double>();
            List<double> ys = new List<double>();
            xs.Add(outer.MinX);
            xs.Add(outer.MaxX);
            ys.Add(outer.MinY);
            ys.Add(outer.MaxY);
            for (int i = 0; i < blockerRects.Count; i++)
            {
                xs.Add(blockerRects[i].MinX);
                xs.Add(blockerRects[i].MaxX);
                ys.Add(blockerRects[i].MinY);
                ys.Add(blockerRects[i].MaxY);
            }
            xs.Sort();
            ys.Sort();
            // Deduplication keeps coincident edges from creating zero-width candidates and
            // repeated work.
            xs = DedupeSortedDoubles(xs);
            ys = DedupeSortedDoubles(ys);

            ArchitecturalSheetEngine.SheetRectFt best = null;
            double bestArea = 0.0;
            // Brute force over every pair of x and every pair of y values, each candidate checked
            // against every blocker. Example: one blocker gives 4 x and 4 y values, so 6 x 6 = 36
            // candidates.
            for (int i = 0; i < xs.Count; i++)
            {
                for (int j = i + 1; j < xs.Count; j++)
                {
                    for (int q = 0; q < ys.Count; q++)
                    {
                        for (int k = q + 1; k < ys.Count; k++)
                        {
                            ArchitecturalSheetEngine.SheetRectFt candidate = new ArchitecturalSheetEngine.SheetRectFt
                            {
                                MinX = xs[i],
                                MaxX = xs[j],
                                MinY = ys[q],
                                MaxY = ys[k]
                            };
                            if (candidate.Width < 1e-6 || candidate.Height < 1e-6)
                                continue;
                            if (!RectInsideOrEqual(candidate, outer, 1e-6))
                                continue;
                            if (RectOverlapsAnyRect(candidate, blockerRects))
                                continue;
                            double area = candidate.Width * candidate.Height;
                            // Strict greater-than keeps the first of equally large candidates in
                            // loop order. best stays null when blockers cover the whole outer
                            // area.
                            if (area > bestArea)
                            {
                                bestArea = area;
                                best = candidate;
                            }
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Expects ascending input. Each value is compared with the last value kept, not the
        /// previous input, so a chain of values each within 1e-8 of its neighbour collapses to its
        /// first member.
        /// </summary>
        private static List<double> DedupeSortedDoubles(List<double> sorted)
        {
            List<double> result = new List<double>();
            for (int i = 0; i < sorted.Count; i++)
            {
                if (result.Count == 0 || Math.Abs(sorted[i] - result[result.Count - 1]) > 1e-8)
                    result.Add(sorted[i]);
            }
            return result;
        }

        /// <summary>
        /// Containment test with an inclusive edge and eps slack on all four sides.
        /// </summary>
        private static bool RectInsideOrEqual(ArchitecturalSheetEngine.SheetRectFt r, ArchitecturalSheetEngine.SheetRectFt outer, double eps)
        {
            return r.MinX >= outer.MinX - eps
                && r.MaxX <= outer.MaxX + eps
                && r.MinY >= outer.MinY - eps
                && r.MaxY <= outer.MaxY + eps;
        }

        /// <summary>
        /// Rectangles that only touch, within 1e-8, do not count as overlapping. Example: a
        /// candidate whose MaxX equals a blocker's MinX is free, so free regions can sit flush
        /// against a padded blocker.
        /// </summary>
        private static bool RectOverlapsAnyRect(ArchitecturalSheetEngine.SheetRectFt c, List<ArchitecturalSheetEngine.SheetRectFt> blockers)
        {
            for (int i = 0; i < blockers.Count; i++)
            {
                ArchitecturalSheetEngine.SheetRectFt b = blockers[i];
                if (c.MaxX <= b.MinX + 1e-8)
                    continue;
                if (c.MinX >= b.MaxX - 1e-8)
                    continue;
                if (c.MaxY <= b.MinY + 1e-8)
                    continue;
                if (c.MinY >= b.MaxY - 1e-8)
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs one transaction for all schedules and returns how many were placed. A schedule
        /// already on any sheet is skipped. Each other schedule tries the selected sheets in order
        /// and stops at the first that accepts it. Failed attempts delete their instance inside the
        /// same transaction, which commits even when nothing is placed.
        /// </summary>
        private static int PlaceScheduleLegends(Document doc, IList<ElementId> sheetIds, List<ViewSchedule> schedules)
        {
            int count = 0;
            if (doc == null || schedules == null || schedules.Count == 0)
                return 0;
            using (Transaction tx = new Transaction(doc, "GalroLia — Place curtain wall schedule"))
            {
                tx.Start();
                for (int i = 0; i < schedules.Count; i++)
                {
                    ViewSchedule schedule = schedules[i];
                    if (schedule == null || IsScheduleSheetInstancePresent(doc, schedule.Id))
                        continue;
                    for (int j = 0; j < sheetIds.Count; j++)
                    {
                        ViewSheet sheet = doc.GetElement(sheetIds[j]) as ViewSheet;
                        if (sheet == null || sheet.IsPlaceholder)
                            continue;
                        // The usable area is recomputed for every schedule and sheet pair rather
                        // than cached.
                        ArchitecturalSheetEngine.SheetRectFt rect = ComputeExistingSheetUsableArea(doc, sheet);
                        if (rect == null)
                            continue;
                        if (TryPlaceScheduleSheetInstance(doc, sheet, schedule, rect))
                        {
                            count++;
                            break;
                        }
                    }
                }
                tx.Commit();
            }
            return count;
        }

        /// <summary>
        /// Returns two fresh lists even when doc is null. Door and window outputs are the source
        /// views of their presentation items; curtain wall outputs are the engine's legend views.
        /// Each category also adds the views in the output registry under its legend kind.
        /// </summary>
        public static void DiscoverSheetableOutputs(
            Document doc,
            OpeningAutoSheetCategory category,
            out List<View> views,
            out List<ViewSchedule> schedules)
        {
            views = new List<View>();
            schedules = new List<ViewSchedule>();
            if (doc == null)
                return;

            // One set of id values is shared by item and registry lookups, so a view found both
            // ways is listed once.
            HashSet<long> seenViews = new HashSet<long>();
            if (category == OpeningAutoSheetCategory.Door)
            {
                List<DoorPresentationItem> items = DoorPresentationSheetEngine.DiscoverPresentationItems(doc, null);
                if (items != null)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (items[i] != null)
                            AddView(doc, items[i].SourceViewId, seenViews, views);
                    }
                }
                AddRegistryOutput(doc, "DoorLegend", seenViews, views);
            }
            else if (category == OpeningAutoSheetCategory.Window)
            {
                List<WindowPresentationItem> items = WindowPresentationSheetEngine.DiscoverPresentationItems(doc, null);
                if (items != null)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (items[i] != null)
                            AddView(doc, items[i].SourceViewId, seenViews, views);
                    }
                }
                AddRegistryOutput(doc, "WindowLegend", seenViews, views);
            }
            else
            {
                List<ViewSection> legends = CurtainWallPresentationSheetEngine.DiscoverLegendViews(doc);
                if (legends != null)
                {
                    for (int i = 0; i < legends.Count; i++)
                    {
                        if (legends[i] != null)
                            AddView(doc, legends[i].Id, seenViews, views);
                    }
                }
                AddRegistryOutput(doc, "CurtainWallLegend", seenViews, views);
            }
        }

        /// <summary>
        /// The id is marked as seen before its element is checked. An id that resolves to a
        /// template, sheet, schedule or non-view is therefore recorded and not tried again.
        /// </summary>
        private static void AddView(Document doc, ElementId viewId, HashSet<long> seenViews, List<View> views)
        {
            if (doc == null || viewId == null || viewId == ElementId.InvalidElementId)
                return;
            long key = GalroLiaElementIdCompat.GetValue(viewId);
            if (!seenViews.Add(key))
                return;
            View view = doc.GetElement(viewId) as View;
            if (view == null || view.IsTemplate || view is ViewSheet || view is ViewSchedule)
                return;
            views.Add(view);
        }

        /// <summary>
        /// Adds registry records of the given kind through AddView, so they follow the same dedupe
        /// and type rules.
        /// </summary>
        private static void AddRegistryOutput(Document doc, string kind, HashSet<long> seenViews, List<View> views)
        {
            List<GalroLiaOutputRegistry.OutputRecord> records = GalroLiaOutputRegistry.DiscoverByKind(doc, kind);
            if (records == null)
                return;
            for (int i = 0; i < records.Count; i++)
            {
                if (records[i] != null)
                    AddView(doc, records[i].ElementId, seenViews, views);
            }
        }

        /// <summary>
        /// Picks the first non-template schedule whose name matches scheduleName, ignoring case,
        /// and adds it unless its id is already in the shared seen set.
        /// </summary>
        private static void AddDedicatedScheduleLegend(Document doc, string scheduleName, HashSet<long> seenViews, List<ViewSchedule> schedules)
        {
            if (doc == null || string.IsNullOrEmpty(scheduleName))
                return;
            ViewSchedule schedule = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .OfType<ViewSchedule>()
                .FirstOrDefault(v => v != null
                    && !v.IsTemplate
                    && string.Equals(v.Name, scheduleName, StringComparison.OrdinalIgnoreCase));
            if (schedule == null)
                return;
            long key = GalroLiaElementIdCompat.GetValue(schedule.Id);
            if (!seenViews.Add(key))
                return;
            schedules.Add(schedule);
        }

        /// <summary>
        /// Schedule counterpart of the registry lookup. Records that do not resolve to a
        /// non-template schedule are skipped, and the seen set prevents duplicates.
        /// </summary>
        private static void AddRegistryOutput(Document doc, string kind, HashSet<long> seenViews, List<ViewSchedule> schedules)
        {
            List<GalroLiaOutputRegistry.OutputRecord> records = GalroLiaOutputRegistry.DiscoverByKind(doc, kind);
            if (records == null)
                return;
            for (int i = 0; i < records.Count; i++)
            {
                if (records[i] == null)
                    continue;
                ViewSchedule schedule = doc.GetElement(records[i].ElementId) as ViewSchedule;
                if (schedule == null || schedule.IsTemplate)
                    continue;
                long key = GalroLiaElementIdCompat.GetValue(schedule.Id);
                if (seenViews.Add(key))
                    schedules.Add(schedule);
            }
        }

        /// <summary>
        /// Counts outputs that already sit on a sheet. Views are checked through
        /// ArchitecturalSheetEngine; schedules are checked by scanning every sheet for a schedule
        /// instance.
        /// </summary>
        private static int CountAlreadySheeted(Document doc, IList<View> views, IList<ViewSchedule> schedules)
        {
            int count = 0;
            if (views != null)
            {
                for (int i = 0; i < views.Count; i++)
                {
                    if (views[i] != null && ArchitecturalSheetEngine.IsViewAlreadyOnAnySheet(doc, views[i].Id))
                        count++;
                }
            }
            if (schedules != null)
            {
                for (int i = 0; i < schedules.Count; i++)
                {
                    if (schedules[i] != null && IsScheduleSheetInstancePresent(doc, schedules[i].Id))
                        count++;
                }
            }
            return count;
        }

        private static bool ConfirmPlaceOnSheets(OpeningAutoSheetCategory category)
        {
            TaskDialog dialog = new TaskDialog(PlaceTitle(category));
            dialog.MainInstruction = PlacePrompt(category);
            dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
            dialog.DefaultButton = TaskDialogResult.No;
            return dialog.Show() == TaskDialogResult.Yes;
        }

        /// <summary>
        /// Returns true only when the window closes with a true dialog result, Confirmed is set and
        /// at least one sheet id comes back; selected is never null.
        /// </summary>
        private static bool PickSheets(
            ExternalCommandData commandData,
            List<GalroLiaExistingSheetPickerWindow.SheetChoice> choices,
            out List<ElementId> selected)
        {
            selected = new List<ElementId>();
            GalroLiaExistingSheetPickerWindow win = new GalroLiaExistingSheetPickerWindow(choices);
            try
            {
                // Owning the WPF window by Revit's main window keeps the modal picker tied to
                // Revit. A failure here is ignored and the window opens unowned.
                if (commandData != null && commandData.Application != null)
                    new WindowInteropHelper(win).Owner = commandData.Application.MainWindowHandle;
            }
            catch { }

            if (win.ShowDialog() != true || !win.Confirmed || win.SelectedSheetIds == null)
                return false;
            selected.AddRange(win.SelectedSheetIds);
            return selected.Count > 0;
        }

        /// <summary>
        /// Each label is sheet number, a dash, then sheet name, listed in natural sheet-number
        /// order.
        /// </summary>
        private static List<GalroLiaExistingSheetPickerWindow.SheetChoice> BuildUsableSheetChoices(Document doc)
        {
            List<GalroLiaExistingSheetPickerWindow.SheetChoice> list = new List<GalroLiaExistingSheetPickerWindow.SheetChoice>();
            if (doc == null)
                return list;

            List<ViewSheet> sheets = new List<ViewSheet>();
            foreach (ViewSheet vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).OfType<ViewSheet>())
            {
                if (vs != null && !vs.IsPlaceholder)
                    sheets.Add(vs);
            }
            sheets.Sort(CompareSheetsLikePickedMenuScan);
            for (int i = 0; i < sheets.Count; i++)
            {
                ViewSheet s = sheets[i];
                list.Add(new GalroLiaExistingSheetPickerWindow.SheetChoice
                {
                    SheetId = s.Id,
                    Label = s.SheetNumber + " — " + s.Name
                });
            }
            return list;
        }

        /// <summary>
        /// Orders by natural sheet number, then by name ignoring case. A null sheet is treated as
        /// having empty number and name.
        /// </summary>
        private static int CompareSheetsLikePickedMenuScan(ViewSheet a, ViewSheet b)
        {
            int byNumber = CompareSheetNumberNatural(a != null ? a.SheetNumber : "", b != null ? b.SheetNumber : "");
            if (byNumber != 0)
                return byNumber;
            return string.Compare(a != null ? a.Name : "", b != null ? b.Name : "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Digit runs are compared by numeric value and other characters by invariant upper case.
        /// Example: "A2" against "A10" compares 2 with 10 and returns -1, so A2 sorts first.
        /// </summary>
        private static int CompareSheetNumberNatural(string a, string b)
        {
            a = a ?? "";
            b = b ?? "";
            int ia = 0;
            int ib = 0;
            while (ia < a.Length && ib < b.Length)
            {
                if (char.IsDigit(a[ia]) && char.IsDigit(b[ib]))
                {
                    long na = 0;
                    while (ia < a.Length && char.IsDigit(a[ia]))
                    {
                        na = na * 10 + (a[ia] - '0');
                        ia++;
                    }
                    long nb = 0;
                    while (ib < b.Length && char.IsDigit(b[ib]))
                    {
                        nb = nb * 10 + (b[ib] - '0');
                        ib++;
                    }
                    if (na != nb)
                        return na < nb ? -1 : 1;
                    // Equal numbers move on to the next segment. Example: "A01" and "A1" tie here
                    // and the final length check places "A1" first.
                    continue;
                }
                int cmp = char.ToUpperInvariant(a[ia]).CompareTo(char.ToUpperInvariant(b[ib]));
                if (cmp != 0)
                    return cmp;
                ia++;
                ib++;
            }
            // When the loop ends with no difference, the shorter string sorts first.
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// Combines everything new content must avoid: viewport outlines, schedule outlines, then
        /// the designed header bands and legend fittings.
        /// </summary>
        private static List<Outline> CollectSheetExclusionOutlines(Document doc, ViewSheet sheet)
        {
            List<Outline> list = ArchitecturalSheetEngine.CollectViewportOutlinesOnSheet(doc, sheet, ElementId.InvalidElementId);
            List<Outline> schedules = ArchitecturalSheetEngine.CollectScheduleOutlinesOnSheet(doc, sheet);
            if (schedules != null)
            {
                for (int i = 0; i < schedules.Count; i++)
                    list.Add(schedules[i]);
            }
            List<Outline> regions = CollectDesignedSheetExclusionRegions(doc, sheet);
            if (regions != null)
            {
                for (int i = 0; i < regions.Count; i++)
                    list.Add(regions[i]);
            }
            return list;
        }

        private static List<Outline> CollectDesignedSheetExclusionRegions(Document doc, ViewSheet sheet)
        {
            List<Outline> list = new List<Outline>();
            if (doc == null || sheet == null)
                return list;

            CollectGalroLiaDesignBands(doc, sheet, list);
            CollectArchitecturalFrameFittings(doc, sheet, list);
            return list;
        }

        /// <summary>
        /// Finds filled regions on the sheet whose type name matches either header name. The
        /// blocked strip is always 132 mm tall, hanging from the region's top edge across its full
        /// width, whatever the region's own height. Example: a top at Y 1.5 ft gives minY about
        /// 1.0669 ft.
        /// </summary>
        private static void CollectGalroLiaDesignBands(Document doc, ViewSheet sheet, List<Outline> list)
        {
            double bandHeight = ArchitecturalSheetEngine.MmToFt(132.0);
            foreach (FilledRegion fr in new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(FilledRegion)).Cast<FilledRegion>())
            {
                if (fr == null)
                    continue;
                ElementType ft = doc.GetElement(fr.GetTypeId()) as ElementType;
                if (ft != null && ft.Name != null && GalroLiaNamedIdentities.NameEqualsAny(ft.Name,
                    new string[] { "GALROLIA Header Light Grey", "AI Header Light Grey" }))
                {
                    try
                    {
                        BoundingBoxXYZ bb = fr.get_BoundingBox(sheet);
                        if (bb == null)
                            continue;
                        double minX = bb.Min.X;
                        double maxX = bb.Max.X;
                        double maxY = bb.Max.Y;
                        double minY = maxY - bandHeight;
                        if (maxX <= minX + 1e-6 || maxY <= minY + 1e-6)
                            continue;
                        // The Z range of -1 to 1 gives the outline volume, since only X and Y are
                        // used for sheet layout.
                        list.Add(new Outline(
                            new XYZ(minX, minY, -1.0),
                            new XYZ(maxX, maxY, 1.0)));
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Treats each viewport that shows a door, window or curtain wall legend, judged by view
        /// name, as a fitting. The box is padded 7 mm each side, 35 mm below and 21 mm above, then
        /// enlarged to at least 170 x 132 mm.
        /// </summary>
        private static void CollectArchitecturalFrameFittings(Document doc, ViewSheet sheet, List<Outline> list)
        {
            double footerClearMm = 35.0;
            double boltXClearMm = 7.0;
            double headerTopMm = 21.0;
            double footerClear = ArchitecturalSheetEngine.MmToFt(footerClearMm);
            double boltClear = ArchitecturalSheetEngine.MmToFt(boltXClearMm);
            double headerHeight = ArchitecturalSheetEngine.MmToFt(headerTopMm);
            double minW = ArchitecturalSheetEngine.MmToFt(170.0);
            double minH = ArchitecturalSheetEngine.MmToFt(132.0);

            foreach (ElementId vid in sheet.GetAllViewports())
            {
                Viewport vp = doc.GetElement(vid) as Viewport;
                if (vp == null)
                    continue;
                View vw = doc.GetElement(vp.ViewId) as View;
                if (vw == null || vw.Name == null)
                    continue;
                if (!GalroLiaLegendViewNames.IsDoorLegendViewName(vw.Name)
                    && !GalroLiaLegendViewNames.IsWindowLegendViewName(vw.Name)
                    && !GalroLiaLegendViewNames.IsCurtainWallLegendViewName(vw.Name))
                {
                    continue;
                }
                try
                {
                    Outline ob = vp.GetBoxOutline();
                    if (ob == null)
                        continue;
                    double minX = ob.MinimumPoint.X - boltClear;
                    double maxX = ob.MaximumPoint.X + boltClear;
                    double minY = ob.MinimumPoint.Y - footerClear;
                    double maxY = ob.MaximumPoint.Y + headerHeight;
                    double fittingW = maxX - minX;
                    double fittingH = maxY - minY;
                    // Width shortfall is split evenly between both sides, so the fitting stays
                    // centred horizontally.
                    if (fittingW < minW)
                    {
                        double grow = (minW - fittingW) * 0.5;
                        minX -= grow;
                        maxX += grow;
                    }
                    // Height shortfall goes 35% downward and 65% upward. Example: a padded height
                    // of 100 mm is 32 mm short, so it grows 11.2 mm down and 20.8 mm up.
                    if (fittingH < minH)
                    {
                        double grow = minH - fittingH;
                        minY -= grow * 0.35;
                        maxY += grow * 0.65;
                    }
                    list.Add(new Outline(new XYZ(minX, minY, -1.0), new XYZ(maxX, maxY, 1.0)));
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates the schedule instance at the centre of the free rectangle and keeps it only if
        /// its real extent fits. Otherwise the instance is deleted and false is returned. The
        /// caller must have an open transaction.
        /// </summary>
        private static bool TryPlaceScheduleSheetInstance(Document doc, ViewSheet sheet, ViewSchedule schedule, ArchitecturalSheetEngine.SheetRectFt rect)
        {
            if (doc == null || sheet == null || schedule == null || rect == null)
                return false;

            // Blockers are collected before the instance exists, so the new instance never counts
            // as blocking itself.
            List<Outline> blockers = CollectSheetExclusionOutlines(doc, sheet);
            XYZ center = rect.Centre;
            ScheduleSheetInstance instance = null;
            try
            {
                instance = ScheduleSheetInstance.Create(doc, sheet.Id, schedule.Id, center);
            }
            catch
            {
                return false;
            }
            if (instance == null)
                return false;

            // Regenerating first lets the bounding box below reflect the instance just created; a
            // failure is ignored.
            try { doc.Regenerate(); } catch { }

            Outline actual;
            try
            {
                BoundingBoxXYZ bb = instance.get_BoundingBox(sheet);
                if (bb == null)
                {
                    TryDeleteElement(doc, instance.Id);
                    return false;
                }
                actual = new Outline(bb.Min, bb.Max);
            }
            catch
            {
                TryDeleteElement(doc, instance.Id);
                return false;
            }

            // The box may overshoot the free rectangle by a quarter of 10 mm
            // but must keep a full 10 mm from blockers.
            double clearFt = ArchitecturalSheetEngine.MmToFt(10.0);
            if (!OutlineInside(actual, rect, clearFt * 0.25) || ArchitecturalSheetEngine.OutlinesCollide(actual, blockers, clearFt))
            {
                TryDeleteElement(doc, instance.Id);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Inclusive containment test with tol slack on each side. An outline whose points cannot
        /// be read counts as not inside.
        /// </summary>
        private static bool OutlineInside(Outline outline, ArchitecturalSheetEngine.SheetRectFt rect, double tol)
        {
            if (outline == null || rect == null)
                return false;
            try
            {
                return outline.MinimumPoint.X >= rect.MinX - tol
                    && outline.MaximumPoint.X <= rect.MaxX + tol
                    && outline.MinimumPoint.Y >= rect.MinY - tol
                    && outline.MaximumPoint.Y <= rect.MaxY + tol;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans every sheet, placeholders included, for a schedule instance whose schedule id has
        /// the same value. A sheet whose collector throws is skipped.
        /// </summary>
        private static bool IsScheduleSheetInstancePresent(Document doc, ElementId scheduleId)
        {
            if (doc == null || scheduleId == null || scheduleId == ElementId.InvalidElementId)
                return false;
            long id = GalroLiaElementIdCompat.GetValue(scheduleId);
            foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).OfType<ViewSheet>())
            {
                if (sheet == null)
                    continue;
                try
                {
                    foreach (ScheduleSheetInstance ssi in new FilteredElementCollector(doc, sheet.Id)
                        .OfClass(typeof(ScheduleSheetInstance)).OfType<ScheduleSheetInstance>())
                    {
                        if (ssi != null && ssi.ScheduleId != null && GalroLiaElementIdCompat.GetValue(ssi.ScheduleId) == id)
                            return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Deletion failures are ignored, so a cleanup step cannot abort the caller.
        /// </summary>
        private static void TryDeleteElement(Document doc, ElementId id)
        {
            if (doc == null || id == null || id == ElementId.InvalidElementId)
                return;
            try { doc.Delete(id); } catch { }
        }

        /// <summary>
        /// Window and CurtainWall have their own titles; every other category falls back to the
        /// door title, the same fallback used by the prompt and already-sheeted message below.
        /// </summary>
        private static string PlaceTitle(OpeningAutoSheetCategory category)
        {
            if (category == OpeningAutoSheetCategory.Window)
                return "Window documentation";
            if (category == OpeningAutoSheetCategory.CurtainWall)
                return "Curtain Wall documentation";
            return "Door documentation";
        }

        private static string PlacePrompt(OpeningAutoSheetCategory category)
        {
            if (category == OpeningAutoSheetCategory.Window)
                return "Place Window documentation on sheets?";
            if (category == OpeningAutoSheetCategory.CurtainWall)
                return "Place Curtain Wall documentation on sheets?";
            return "Place Door documentation on sheets?";
        }

        private static string AlreadySheetedMessage(OpeningAutoSheetCategory category)
        {
            if (category == OpeningAutoSheetCategory.Window)
                return "Window documentation is already placed on sheets.";
            if (category == OpeningAutoSheetCategory.CurtainWall)
                return "Curtain Wall documentation is already placed on sheets.";
            return "Door documentation is already placed on sheets.";
        }

        /// <summary>
        /// Checks run in priority order and only the first match is shown. Example: 6 placed and 4
        /// unplaced gives "Door documentation placed. 4 items could not fit on the selected
        /// sheets." When all counts are zero, no message appears.
        /// </summary>
        private static void ShowPlaceResult(OpeningAutoSheetCategory category, PlaceResult result)
        {
            string title = PlaceTitle(category);
            if (result == null)
                return;

            if (result.PlacedCount > 0 && result.UnplacedCount > 0)
            {
                GalroLiaUi.ShowTransient(
                    title + " placed. " + result.UnplacedCount.ToString() + (result.UnplacedCount == 1
                        ? " item could not fit on the selected sheets."
                        : " items could not fit on the selected sheets."));
            }
            else if (result.PlacedCount > 0)
            {
                GalroLiaUi.ShowTransient(title + " placed on selected sheets.");
            }
            else if (result.AlreadySheetedCount > 0 && result.UnplacedCount == 0)
            {
                GalroLiaUi.ShowTransient(AlreadySheetedMessage(category));
            }
            else if (result.UnplacedCount > 0)
            {
                GalroLiaUi.ShowTransient(title + " could not fit on the selected sheets.");
            }
        }
    }
}
