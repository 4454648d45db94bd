/*
 * Lays out the viewports of a CD sheet inside a safe rectangle measured in sheet feet: floor plans
 * go in one horizontal row, up to four elevations go in a grid, and sections go in a centred
 * vertical stack. Each layout first takes matching views off other sheets of the same kind, or
 * aborts when a view sits on some other sheet. It then creates one measured viewport per view
 * through CreateElevationSlot and checks the set fits. Next it moves each viewport, reruns the
 * caller's callback and remeasures, building an outline of the actual extents and recording each
 * placement. Helpers remove viewports or CD- sheets that end up unused or hold only GalroLia-owned
 * views, and build a door-then-window cell grid for an opening presentation slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitView = Autodesk.Revit.DB.View;

namespace RevitAIPlugin.Shared
{
    /// <summary>CD-* architectural sheets from confirmed GalroLia plan / elevation / section view sets.</summary>
    public static partial class ArchitecturalSheetEngine
    {
        private static ElementId InvalidIdCache = ElementId.InvalidElementId;

        /// <summary>
        /// Rectangle on the sheet in feet, with Y growing upward. The upsert methods use MaxY as
        /// the top edge. Width and Height are clamped to zero, so an inverted rectangle reads as
        /// empty rather than negative. Centre always has Z = 0.
        /// </summary>
        public sealed class SheetRectFt
        {
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;

            public double Width { get { return Math.Max(0.0, MaxX - MinX); } }
            public double Height { get { return Math.Max(0.0, MaxY - MinY); } }
            public XYZ Centre { get { return new XYZ((MinX + MaxX) * 0.5, (MinY + MaxY) * 0.5, 0.0); } }
        }

        public sealed class TitleBlockSelection
        {
            public FamilySymbol Symbol;
            public double SheetWidthMm;
            public double SheetHeightMm;
            public string FamilyName = "";
            public string TypeName = "";
            public ElementId ElementId = ElementId.InvalidElementId;
            public bool SelectedByUser; // explicit Revit title block chosen by the user
            public bool FromSessionCache;
            /// <summary>Which Title_Block_Geometry_Report method produced the printable sheet size.</summary>
            public string UsableAreaMethod = "";
            /// <summary>Which Title_Block_Geometry_Report method produced the title block position.</summary>
            public string TitleBlockPositionMethod = "";
        }

        /// <summary>
        /// Result record for one placed viewport. The upsert methods here fill only ViewId,
        /// ViewportId, SheetId, SheetNumber and SheetName. The size, centre and
        /// CollisionCheckPassed fields keep their defaults.
        /// </summary>
        public sealed class PlacedViewportInfo
        {
            public ElementId ViewId = ElementId.InvalidElementId;
            public ElementId ViewportId = ElementId.InvalidElementId;
            public ElementId SheetId = ElementId.InvalidElementId;
            public string SheetNumber = "";
            public string SheetName = "";
            public double ViewportWidthMm;
            public double ViewportHeightMm;
            public double CentreXFt;
            public double CentreYFt;
            public bool CollisionCheckPassed;
        }

        public sealed class SheetInfo
        {
            public ElementId SheetId = ElementId.InvalidElementId;
            public string SheetNumber = "";
            public string SheetName = "";
            public string TitleBlockType = "";
            public bool Created;
            public bool Reused;
            public int ViewportCount;
            /// <summary>
            /// Each upsert method appends the id of every view it places, in placement order.
            /// </summary>
            public List<ElementId> ViewsPlaced = new List<ElementId>();
            /// <summary>The title block layout analysed for this sheet, when one was.</summary>
            public GalroLiaTitleBlockLayoutProfile TitleBlockLayout;
            /// <summary>Set on section sheets whose layout allows the tight vertical top move.</summary>
            public bool SheetSectionVerticalTightTopMoveFt;
        }

        public sealed partial class TitleBlockGeometry
        {
            public double SheetWidthMm;        // full printable sheet (placement slot) width
            public double SheetHeightMm;       // full printable sheet (placement slot) height
            public double TitleBlockWidthMm;
            public double TitleBlockHeightMm;
            public bool DetectionSucceeded;
        }

        // ------------------------------------------------------------ floor plans

        private static bool TryUpsertFloorPlanCells_Legacy(
            Document doc,
            ViewSheet host,
            SheetRectFt safe,
            IList<RevitView> planViews,
            Action afterViewportSizeApply,
            List<string> scheduleDecisions,
            List<PlacedViewportInfo> placements,
            SheetInfo info,
            out Outline actualViewportOutline,
            out string failReason)
        {
            actualViewportOutline = null;
            failReason = null;

            // Nothing is created on the sheet unless at least one floor plan comes back from the
            // ordering step.
            List<RevitView> ordered = FloorPlanViewsForHorizontalRow(doc, planViews);
            if (ordered.Count == 0)
            {
                failReason = "NoFloorPlans";
                return false;
            }

            // Each plan may show on only one sheet. A viewport on another sheet whose name looks
            // like a floor plan sheet is deleted so the view can move here. Any other sheet stops
            // the whole call before a viewport is created here. Removals already made for earlier
            // plans stay in place when a later plan aborts the call.
            foreach (RevitView plan in ordered)
            {
                ViewSheet otherSheet;
                Viewport otherVp;
                if (!TryGetViewPlacement(doc, plan.Id, out otherSheet, out otherVp)) { continue; }
                // Ids are compared by their numeric value, so a view already on this host sheet is
                // left alone.
                if (otherSheet == null || GalroLiaElementIdCompat.GetValue(otherSheet.Id) == GalroLiaElementIdCompat.GetValue(host.Id)) { continue; }
                if (otherVp == null) { continue; }
                string n = otherSheet.Name ?? "";
                if (n.StartsWith(SheetNameFloorPlans, StringComparison.OrdinalIgnoreCase)
                    || n.IndexOf("FLOOR PLANS", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A failed delete is ignored. The later slot creation then meets the view
                    // wherever it still is.
                    try { doc.Delete(otherVp.Id); } catch { }
                }
                else
                {
                    failReason = "AlreadyOnNonCdSheet";
                    return false;
                }
            }

            double gapFt = MmToFt(FloorPlanHorizontalGapMm);
            var measures = new List<EElevationGridPending>();
            for (int i = 0; i < ordered.Count; i++)
            {
                EElevationGridPending measure;
                // When the caller passes no decision list, a throwaway list takes the decisions
                // and is discarded.
                List<string> tmpDecisions = scheduleDecisions ?? new List<string>();
                // Every plan gets a measured viewport before any layout is decided. If one fails,
                // the viewports made for the earlier plans are deleted, so the sheet is left
                // without partial output.
                if (!CreateElevationSlot(doc, host, safe, ordered[i], afterViewportSizeApply, out measure, tmpDecisions))
                {
                    failReason = "MeasureFailed";
                    DeleteViewportsForMeasures(doc, measures);
                    return false;
                }
                measures.Add(measure);
            }

            // Row width is the sum of unshrunk widths plus one gap between each neighbour. For
            // example, plans 0.8 ft and 0.6 ft wide with a 0.1 ft gap give 1.5 ft. measures cannot
            // be empty here, because every ordered plan was measured or the call returned.
            double rowWidth = measures.Sum(m => m.UnshrunkW) + gapFt * Math.Max(0, measures.Count - 1);
            double rowHeight = measures.Max(m => m.ViewportHeight);

            // The tolerance is 1e-6 ft. A row that is too wide or too tall deletes all the
            // measured viewports instead of overlapping the sheet edge.
            if (rowWidth > safe.Width + 1e-6 || rowHeight > safe.Height + 1e-6)
            {
                failReason = "ActualAabbOverflow";
                DeleteViewportsForMeasures(doc, measures);
                return false;
            }

            // cy is the top edge of the row, half a gap below the safe top. If that leaves too
            // little room for the tallest viewport, the row is dropped so its bottom sits on
            // safe.MinY. The fit check above keeps the lifted top within safe.MaxY.
            double cy = safe.MaxY - gapFt * 0.5;
            if (cy - rowHeight < safe.MinY)
            {
                cy = safe.MinY + rowHeight;
            }
            // Centres the row horizontally. With the 1.5 ft row in a 2.0 ft safe width, the first
            // left edge is 0.25 ft in from safe.MinX.
            double left = safe.MinX + Math.Max(0.0, (safe.Width - rowWidth) * 0.5);

            double outMinX = double.MaxValue, outMinY = double.MaxValue;
            double outMaxX = double.MinValue, outMaxY = double.MinValue;

            for (int i = 0; i < measures.Count; i++)
            {
                EElevationGridPending meas = measures[i];
                Viewport vp = doc.GetElement(meas.ViewportId) as Viewport;
                if (vp == null)
                {
                    failReason = "ViewportCreateFailed";
                    return false;
                }

                double cxPlace = left + meas.UnshrunkW * 0.5;
                // Centring each viewport at half its own height below cy aligns the tops of all
                // the viewports in the row.
                double cyPlace = cy - meas.ViewportHeight * 0.5;
                try { vp.SetBoxCenter(new XYZ(cxPlace, cyPlace, 0.0)); } catch { }
                if (afterViewportSizeApply != null)
                {
                    // The callback runs after every move. Its errors are swallowed so one failure
                    // does not stop the remaining placements.
                    try { afterViewportSizeApply(); } catch { }
                }

                double actW, actH;
                XYZ actCenter;
                // The move may not land exactly. The outline uses the measured centre and size,
                // and falls back to the intended centre when no centre was measured.
                TryMeasureViewport(vp, out actW, out actH, out actCenter);
                double aMinX = (actCenter != null ? actCenter.X : cxPlace) - actW * 0.5;
                double aMaxX = (actCenter != null ? actCenter.X : cxPlace) + actW * 0.5;
                double aMinY = (actCenter != null ? actCenter.Y : cyPlace) - actH * 0.5;
                double aMaxY = (actCenter != null ? actCenter.Y : cyPlace) + actH * 0.5;
                outMinX = Math.Min(outMinX, aMinX);
                outMinY = Math.Min(outMinY, aMinY);
                outMaxX = Math.Max(outMaxX, aMaxX);
                outMaxY = Math.Max(outMaxY, aMaxY);

                // The next left edge follows this viewport's measured width plus the gap, not the
                // unshrunk width used to plan the row.
                left += actW + gapFt;

                if (info != null) { info.ViewsPlaced.Add(meas.ViewId); }
                if (placements != null)
                {
                    placements.Add(new PlacedViewportInfo
                    {
                        ViewId = meas.ViewId,
                        ViewportId = vp.Id,
                        SheetId = host.Id,
                        SheetNumber = host.SheetNumber,
                        SheetName = host.Name,
                    });
                }
            }

            // Union of the measured viewport boxes as actually placed. It can be tested against
            // the safe rectangle with OutlineWithinSheet.
            actualViewportOutline = new Outline(new XYZ(outMinX, outMinY, 0.0), new XYZ(outMaxX, outMaxY, 0.0));
            return true;
        }

        // -------------------------------------------------- 2x2 elevation layout

        private static bool TryUpsertElevationCells2x2_Legacy(
            Document doc,
            ViewSheet host,
            SheetRectFt safe,
            IList<RevitView> elevationViews,
            Action afterViewportSizeApply,
            List<string> scheduleDecisions,
            List<PlacedViewportInfo> placements,
            SheetInfo info,
            out Outline actualViewportOutline,
            out string failReason)
        {
            actualViewportOutline = null;
            failReason = null;

            // Only the views that come back from OrderElevationViewsForPlacement are used, and no
            // viewport is created when that list is empty.
            List<RevitView> ordered = OrderElevationViewsForPlacement(elevationViews);
            if (ordered.Count == 0)
            {
                failReason = "NoElevations";
                return false;
            }

            // Same conflict rule as for floor plans, except that another sheet counts as an
            // elevation sheet when its name starts with SheetNameElevations or contains ELEVATION.
            foreach (RevitView elev in ordered)
            {
                ViewSheet other;
                Viewport otherVp;
                if (!TryGetViewPlacement(doc, elev.Id, out other, out otherVp)) { continue; }
                if (other == null || GalroLiaElementIdCompat.GetValue(other.Id) == GalroLiaElementIdCompat.GetValue(host.Id)) { continue; }
                if (otherVp == null) { continue; }
                string n = other.Name ?? "";
                if (n.StartsWith(SheetNameElevations, StringComparison.OrdinalIgnoreCase)
                    || n.IndexOf("ELEVATION", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try { doc.Delete(otherVp.Id); } catch { }
                }
                else
                {
                    failReason = "AlreadyOnNonCdSheet";
                    return false;
                }
            }

            // At most four elevations get a measured viewport. Views after the fourth in the
            // ordered list are not placed on this sheet.
            int maxCells = Math.Min(4, ordered.Count);
            var measures = new List<EElevationGridPending>();
            for (int i = 0; i < maxCells; i++)
            {
                EElevationGridPending measure;
                List<string> tmpDecisions = scheduleDecisions ?? new List<string>();
                if (!CreateElevationSlot(doc, host, safe, ordered[i], afterViewportSizeApply, out measure, tmpDecisions))
                {
                    failReason = "MeasureFailed";
                    DeleteViewportsForMeasures(doc, measures);
                    return false;
                }
                measures.Add(measure);
            }

            double gapH = MmToFt(ElevationHorizontalGapPreferredMm);
            double gapVPreferred = MmToFt(ElevationVerticalGapPreferredMm);
            double gapVMin = MmToFt(ElevationHorizontalGapMinMm);
            double marginGap = MmToFt(ElevationVerticalGapMinMm);
            bool placed2x2 = false;

            EElevationGridPending[] vpRef;
            XYZ[] cenRef;
            int[] colRef;
            int[] rowRef;
            string depthMode;

            // Layouts are tried from most to fewest cells: 2x2 with four viewports, then two-cell
            // vertical, then two-cell horizontal, then a single cell. The first that succeeds
            // supplies the viewports, centres and cells. Despite its name, placed2x2 is set by any
            // of them.
            if (measures.Count >= 4
                && TryElevationGridAttempt(
                    measures,
                    4,
                    safe,
                    gapH,
                    gapVPreferred,
                    gapVMin,
                    marginGap,
                    "2x2",
                    out vpRef,
                    out cenRef,
                    out colRef,
                    out rowRef,
                    out depthMode))
            {
                placed2x2 = true;
            }
            else if (measures.Count >= 2
                     && TryElevationGridAttempt(
                         measures,
                         2,
                         safe,
                         gapH,
                         gapVPreferred,
                         gapVMin,
                         marginGap,
                         "1x2_vertical",
                         out vpRef,
                         out cenRef,
                         out colRef,
                         out rowRef,
                         out depthMode))
            {
                placed2x2 = true;
            }
            else if (measures.Count >= 2
                     && TryElevationGridAttempt(
                         measures,
                         2,
                         safe,
                         gapH,
                         gapVPreferred,
                         gapVMin,
                         marginGap,
                         "2x1_horizontal",
                         out vpRef,
                         out cenRef,
                         out colRef,
                         out rowRef,
                         out depthMode))
            {
                placed2x2 = true;
            }
            else if (TryElevationGridAttempt(
                         measures,
                         1,
                         safe,
                         gapH,
                         gapVPreferred,
                         gapVMin,
                         marginGap,
                         "1x1",
                         out vpRef,
                         out cenRef,
                         out colRef,
                         out rowRef,
                         out depthMode))
            {
                placed2x2 = true;
            }

            // When no layout fits, every measured viewport is deleted and the call fails.
            if (!placed2x2)
            {
                failReason = "ElevationLayoutFailed";
                DeleteViewportsForMeasures(doc, measures);
                return false;
            }

            double outMinX = double.MaxValue;
            double outMinY = double.MaxValue;
            double outMaxX = double.MinValue;
            double outMaxY = double.MinValue;

            HashSet<long> placedVpIds = new HashSet<long>();
            // Only the first four entries of the returned arrays are read. Empty entries or
            // viewports that cannot be resolved are skipped, and only the viewports moved here
            // count as placed.
            for (int i = 0; i < 4; i++)
            {
                if (vpRef[i] == null || cenRef[i] == null) { continue; }
                Viewport vp = doc.GetElement(vpRef[i].ViewportId) as Viewport;
                if (vp == null) { continue; }
                try { vp.SetBoxCenter(cenRef[i]); } catch { }
                placedVpIds.Add(GalroLiaElementIdCompat.GetValue(vpRef[i].ViewportId));
                if (afterViewportSizeApply != null)
                {
                    try { afterViewportSizeApply(); } catch { }
                }

                double w;
                double h;
                XYZ c;
                TryMeasureViewport(vp, out w, out h, out c);
                // As with floor plans, the measured centre wins over the planned centre, and the
                // outline grows from the measured size.
                double cx = c != null ? c.X : cenRef[i].X;
                double cy = c != null ? c.Y : cenRef[i].Y;
                outMinX = Math.Min(outMinX, cx - w * 0.5);
                outMaxX = Math.Max(outMaxX, cx + w * 0.5);
                outMinY = Math.Min(outMinY, cy - h * 0.5);
                outMaxY = Math.Max(outMaxY, cy + h * 0.5);

                if (info != null) { info.ViewsPlaced.Add(vpRef[i].ViewId); }
                if (placements != null)
                {
                    placements.Add(new PlacedViewportInfo
                    {
                        ViewId = vpRef[i].ViewId,
                        ViewportId = vp.Id,
                        SheetId = host.Id,
                        SheetNumber = host.SheetNumber,
                        SheetName = host.Name,
                    });
                }
            }

            // Remove measured viewports that the chosen layout did not place.
            for (int i = 0; i < measures.Count; i++)
            {
                if (placedVpIds.Contains(GalroLiaElementIdCompat.GetValue(measures[i].ViewportId))) { continue; }
                try { doc.Delete(measures[i].ViewportId); } catch { }
            }

            actualViewportOutline = new Outline(
                new XYZ(outMinX, outMinY, 0.0),
                new XYZ(outMaxX, outMaxY, 0.0));
            return true;
        }

        // --------------------------------------------------------- section layout

        private static bool TryUpsertSectionViewStack_Legacy(
            Document doc,
            ViewSheet host,
            SheetRectFt safe,
            IList<RevitView> sectionWorkflowViews,
            Action afterViewportSizeApply,
            List<string> scheduleDecisions,
            List<PlacedViewportInfo> placements,
            SheetInfo info,
            out Outline actualViewportOutline,
            out string failReason)
        {
            actualViewportOutline = null;
            failReason = null;

            // Null or deleted views are dropped. The rest are sorted by trimmed name, ignoring
            // case, which sets the top-to-bottom stacking order.
            List<RevitView> ordered = (sectionWorkflowViews ?? new List<RevitView>())
                .Where(v => v != null && v.IsValidObject)
                .OrderBy(v => GalroLiaViewSetGroupOrder.Trim(v.Name), StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (ordered.Count == 0)
            {
                failReason = "NoSections";
                return false;
            }

            for (int i = 0; i < ordered.Count; i++)
            {
                ViewSheet other;
                Viewport otherVp;
                if (!TryGetViewPlacement(doc, ordered[i].Id, out other, out otherVp)) { continue; }
                if (other == null || GalroLiaElementIdCompat.GetValue(other.Id) == GalroLiaElementIdCompat.GetValue(host.Id)) { continue; }
                if (otherVp == null) { continue; }
                string n = other.Name ?? "";
                string sn = other.SheetNumber ?? "";
                // Another sheet counts as a section sheet when its name starts with
                // SheetNameSections or its number carries either section prefix. Its viewport is
                // then removed. Any other sheet aborts the call.
                if (n.StartsWith(SheetNameSections, StringComparison.OrdinalIgnoreCase)
                    || GalroLiaSheetGroupOrder.SheetNumberMatchesAnyPrefix(sn, new[]
                       {
                           SheetNumberPrefixSect,
                           LegacySheetNumberPrefixSect,
                       }))
                {
                    try { doc.Delete(otherVp.Id); } catch { }
                }
                else
                {
                    failReason = "AlreadyOnNonCdSheet";
                    return false;
                }
            }

            var measures = new List<EElevationGridPending>();
            for (int i = 0; i < ordered.Count; i++)
            {
                EElevationGridPending measure;
                List<string> tmpDecisions = scheduleDecisions ?? new List<string>();
                if (!CreateElevationSlot(doc, host, safe, ordered[i], afterViewportSizeApply, out measure, tmpDecisions))
                {
                    failReason = "MeasureFailed";
                    DeleteViewportsForMeasures(doc, measures);
                    return false;
                }
                measures.Add(measure);
            }

            // Sections are stacked with a fixed 10 mm vertical gap.
            double gapV = MmToFt(10.0);
            double maxW = measures.Max(m => m.UnshrunkW);
            // The stack needs the widest viewport's width and the sum of the heights plus one gap
            // between each neighbour. For example, heights of 0.5 ft and 0.6 ft with a gap of g
            // give 1.1 ft + g.
            double totalH = measures.Sum(m => m.ViewportHeight) + gapV * Math.Max(0, measures.Count - 1);
            bool fitsWhole = maxW <= safe.Width + 1e-6 && totalH <= safe.Height + 1e-6;

            // With a single section the stack is just that view, so it is tested alone against the
            // safe width and height.
            if (!fitsWhole && ordered.Count == 1)
            {
                EElevationGridPending meas = measures[0];
                if (meas.UnshrunkW > safe.Width + 1e-6 || meas.ViewportHeight > safe.Height + 1e-6)
                {
                    failReason = "ActualAabbOverflow";
                    DeleteViewportsForMeasures(doc, measures);
                    return false;
                }
                fitsWhole = true;
            }

            if (!fitsWhole)
            {
                failReason = "ActualAabbOverflow";
                DeleteViewportsForMeasures(doc, measures);
                return false;
            }

            // Centres the stack vertically: top starts half the spare height below safe.MaxY. For
            // example, a 2.0 ft safe height and a 1.2 ft stack put the first top 0.4 ft below
            // MaxY. A stack taller than the rectangle starts at MaxY.
            double top = safe.MaxY - Math.Max(0.0, (safe.Height - totalH) * 0.5);
            // Every section is centred on the same vertical axis through the middle of the safe
            // rectangle.
            double cx = safe.Centre.X;
            double minXOut = double.MaxValue, minYOut = double.MaxValue;
            double maxXOut = double.MinValue, maxYOut = double.MinValue;

            for (int i = 0; i < measures.Count; i++)
            {
                EElevationGridPending meas = measures[i];
                Viewport vp = doc.GetElement(meas.ViewportId) as Viewport;
                if (vp == null)
                {
                    failReason = "ViewportCreateFailed";
                    return false;
                }

                double cy = top - meas.ViewportHeight * 0.5;
                try { vp.SetBoxCenter(new XYZ(cx, cy, 0.0)); } catch { }
                if (afterViewportSizeApply != null)
                {
                    try { afterViewportSizeApply(); } catch { }
                }

                double actW, actH;
                XYZ actC;
                TryMeasureViewport(vp, out actW, out actH, out actC);
                double aMinX = (actC != null ? actC.X : cx) - actW * 0.5;
                double aMaxX = (actC != null ? actC.X : cx) + actW * 0.5;
                double aMinY = (actC != null ? actC.Y : cy) - actH * 0.5;
                double aMaxY = (actC != null ? actC.Y : cy) + actH * 0.5;
                minXOut = Math.Min(minXOut, aMinX);
                maxXOut = Math.Max(maxXOut, aMaxX);
                minYOut = Math.Min(minYOut, aMinY);
                maxYOut = Math.Max(maxYOut, aMaxY);

                // The next top moves down by the planned height plus the gap, not by the height
                // measured after the move.
                top = top - meas.ViewportHeight - gapV;

                if (info != null) { info.ViewsPlaced.Add(meas.ViewId); }
                if (placements != null)
                {
                    placements.Add(new PlacedViewportInfo
                    {
                        ViewId = meas.ViewId,
                        ViewportId = vp.Id,
                        SheetId = host.Id,
                        SheetNumber = host.SheetNumber,
                        SheetName = host.Name,
                    });
                }
            }

            actualViewportOutline = new Outline(new XYZ(minXOut, minYOut, 0.0), new XYZ(maxXOut, maxYOut, 0.0));
            return true;
        }

        /// <summary>
        /// Removes the viewports created for a layout that is being abandoned. Null entries and
        /// invalid ids are skipped. Each delete is wrapped on its own, so one failure does not stop
        /// the rest.
        /// </summary>
        private static void DeleteViewportsForMeasures(Document doc, List<EElevationGridPending> measures)
        {
            if (doc == null || measures == null) { return; }
            for (int i = 0; i < measures.Count; i++)
            {
                try
                {
                    if (measures[i] != null
                        && measures[i].ViewportId != null
                        && measures[i].ViewportId != ElementId.InvalidElementId)
                    {
                        doc.Delete(measures[i].ViewportId);
                    }
                }
                catch
                {
                    // best-effort cleanup
                }
            }
        }

        /// <summary>
        /// True when the outline lies inside the safe rectangle, allowing 2 mm beyond each edge. A
        /// null outline or rectangle reads as not inside.
        /// </summary>
        private static bool OutlineWithinSheet(Outline o, SheetRectFt safe)
        {
            if (o == null || safe == null) { return false; }
            double eps = MmToFt(2.0);
            return o.MinimumPoint.X >= safe.MinX - eps
                && o.MaximumPoint.X <= safe.MaxX + eps
                && o.MinimumPoint.Y >= safe.MinY - eps
                && o.MaximumPoint.Y <= safe.MaxY + eps;
        }

        /// <summary>
        /// Gives width x height in millimetres with up to three decimals, trailing zeros dropped,
        /// so 152.400 prints as 152.4. A null rectangle gives an empty string. ToString without a
        /// culture follows the current culture's decimal separator.
        /// </summary>
        private static string FormatSheetRectMm(SheetRectFt rect)
        {
            if (rect == null) { return ""; }
            return (rect.Width * MmPerFoot).ToString("0.###") + "x" + (rect.Height * MmPerFoot).ToString("0.###");
        }

        /// <summary>
        /// Same "WxH" millimetre format as FormatSheetRectMm, taken from the outline's extents. A
        /// null outline gives an empty string.
        /// </summary>
        private static string FormatOutlineMmWh(Outline o)
        {
            if (o == null) { return ""; }
            double w = (o.MaximumPoint.X - o.MinimumPoint.X) * MmPerFoot;
            double h = (o.MaximumPoint.Y - o.MinimumPoint.Y) * MmPerFoot;
            return w.ToString("0.###") + "x" + h.ToString("0.###");
        }

        /// <summary>
        /// Only viewports that show GalroLia-owned views are removed, so a user's own views stay
        /// on the sheet. All of them are deleted in one batch.
        /// </summary>
        private static void EnsureOwnedViewportsOnSheetCleared(Document doc, ViewSheet sheet, List<string> scratch)
        {
            if (doc == null || sheet == null) { return; }
            try
            {
                // The ids are gathered first and deleted in one call, so the sheet's viewport
                // collection is not changed while it is being read.
                ICollection<ElementId> vpIds = sheet.GetAllViewports();
                var removable = new List<ElementId>();
                foreach (ElementId vid in vpIds)
                {
                    var vp = doc.GetElement(vid) as Viewport;
                    if (vp == null) { continue; }
                    // Viewports whose view cannot be resolved are not counted as owned and stay on
                    // the sheet.
                    var w = doc.GetElement(vp.ViewId) as RevitView;
                    if (w != null && GalroLiaOutputRegistry.IsGalroLiaOwned(w))
                    {
                        removable.Add(vid);
                    }
                }

                if (removable.Count > 0)
                {
                    doc.Delete(removable);
                }
            }
            catch
            {
                // non-fatal: placement step will validate
            }
        }

        /// <summary>
        /// Deletes the sheet only when it holds no viewports and its number starts with CD-. Any
        /// matching SheetInfo entries are then dropped from sheetsOut so callers do not report a
        /// deleted sheet. Errors leave everything as it was found.
        /// </summary>
        private static void TryDeleteNewlyAddedEmptySheet(Document doc, ViewSheet sheet, List<SheetInfo> sheetsOut)
        {
            if (doc == null || sheet == null) { return; }
            try
            {
                ICollection<ElementId> vps = sheet.GetAllViewports();
                if (vps.Count > 0) { return; }
                string num = sheet.SheetNumber ?? "";
                if (!num.StartsWith("CD-", StringComparison.OrdinalIgnoreCase)) { return; }
                ElementId id = sheet.Id;
                doc.Delete(id);
                if (sheetsOut != null)
                {
                    sheetsOut.RemoveAll(s => s != null && s.SheetId != null && s.SheetId == id);
                }
            }
            catch
            {
                // best effort
            }
        }

        // ------------------------------------------------- door/window donors

        /// <summary>
        /// Deletes sheets that look like Door/Window Presentation donors when they contain only
        /// CD-owned views. Never deletes treatment views, source elevations, or non-CD design sheets.
        /// </summary>
        public static void TryDeleteAdaptiveDoorWindowDonorSheets(
            Document doc,
            List<SheetInfo> sheetsOut,
            StringBuilder log,
            out bool doorFound,
            out bool doorDeleted,
            out bool windowFound,
            out bool windowDeleted)
        {
            // All four flags start false, so a null document reports nothing found and nothing
            // deleted.
            doorFound = false;
            doorDeleted = false;
            windowFound = false;
            windowDeleted = false;
            if (doc == null) { return; }

            // Doors and windows are handled separately. A failure for one kind does not affect the
            // other.
            DeleteDonorRange(doc, sheetsOut, SheetNumberPrefixDoor, SheetNameDoorPresentation, out doorFound, out doorDeleted);
            DeleteDonorRange(doc, sheetsOut, SheetNumberPrefixWindow, SheetNameWindowPresentation, out windowFound, out windowDeleted);

            if (log != null)
            {
                log.AppendLine("DoorDonorSheetFound=" + (doorFound ? "yes" : "no"));
                log.AppendLine("DoorDonorSheetDeleted=" + (doorDeleted ? "yes" : "no"));
                log.AppendLine("WindowDonorSheetFound=" + (windowFound ? "yes" : "no"));
                log.AppendLine("WindowDonorSheetDeleted=" + (windowDeleted ? "yes" : "no"));
                // These two log lines are fixed at "no" because only sheets are deleted here,
                // never their views.
                log.AppendLine("DoorSourceViewsDeleted=no");
                log.AppendLine("WindowSourceViewsDeleted=no");
            }
        }

        /// <summary>
        /// A sheet is a donor when its name equals titlePrefix exactly (ignoring case) or its
        /// number starts with numberPrefix. found is true as soon as any donor exists, even if none
        /// may be deleted. deleted is true only when the batch delete of the qualifying sheets
        /// succeeds.
        /// </summary>
        private static void DeleteDonorRange(
            Document doc,
            List<SheetInfo> sheetsOut,
            string numberPrefix,
            string titlePrefix,
            out bool found,
            out bool deleted)
        {
            found = false;
            deleted = false;
            List<ViewSheet> donors = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => s != null && s.IsValidObject
                            && (string.Equals(s.Name ?? "", titlePrefix, StringComparison.OrdinalIgnoreCase)
                                || (s.SheetNumber ?? "").StartsWith(numberPrefix, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (donors.Count == 0) { return; }
            found = true;

            var toDelete = new List<ElementId>();
            for (int i = 0; i < donors.Count; i++)
            {
                ViewSheet sh = donors[i];
                // Sheets holding any view that is not GalroLia-owned, or that lack a CD- number,
                // are kept.
                if (SheetContainsOnlyGalroLiaViews(doc, sh))
                {
                    toDelete.Add(sh.Id);
                }
            }
            if (toDelete.Count == 0) { return; }

            try
            {
                // All qualifying sheets go in one delete. On success their SheetInfo entries are
                // removed from sheetsOut by comparing numeric id values.
                doc.Delete(toDelete);
                deleted = true;
                if (sheetsOut != null)
                {
                    var ids = new HashSet<long>(toDelete.Select(id => GalroLiaElementIdCompat.GetValue(id)));
                    sheetsOut.RemoveAll(s => s != null && ids.Contains(GalroLiaElementIdCompat.GetValue(s.SheetId)));
                }
            }
            catch
            {
                // best-effort cleanup
            }
        }

        /// <summary>
        /// True only for a sheet numbered CD- whose every viewport shows a resolvable
        /// GalroLia-owned view. A CD- sheet with no viewports also returns true. Viewport ids that
        /// do not resolve to a Viewport are skipped.
        /// </summary>
        private static bool SheetContainsOnlyGalroLiaViews(Document doc, ViewSheet sheet)
        {
            if (doc == null || sheet == null) { return false; }
            if (!(sheet.SheetNumber ?? "").StartsWith("CD-", StringComparison.OrdinalIgnoreCase)) { return false; }
            try
            {
                foreach (ElementId vid in sheet.GetAllViewports())
                {
                    var vp = doc.GetElement(vid) as Viewport;
                    if (vp == null) { continue; }
                    var view = doc.GetElement(vp.ViewId) as RevitView;
                    if (view == null) { return false; } // foreign vp without bookkeeping → protect sheet
                    if (!GalroLiaOutputRegistry.IsGalroLiaOwned(view)) { return false; }
                }
            }
            catch
            {
                // Any error while inspecting the sheet counts as "not only GalroLia views",
                // which keeps the sheet.
                return false;
            }
            return true;
        }

        // ------------------------------------------- adaptive openings host

        /// <summary>
        /// Builds a presentation context for an allocated sheet slot: door cells first, then
        /// window cells, laid out row by row in an adaptive grid.
        /// </summary>
        public static bool TryBuildDoorWindowHostContext(
            ViewSheet host,
            SheetRectFt allocatedSlot,
            int doorCount,
            int windowCount,
            out GalroLiaOpeningsComposer.PresentationSheetContext ctx,
            out string failureReason)
        {
            ctx = null;
            failureReason = null;
            if (host == null || allocatedSlot == null) { failureReason = "nullHostOrSlot"; return false; }
            // Negative counts are treated as zero when sizing the grid. The door and window loops
            // below also run zero times for them.
            int total = Math.Max(0, doorCount) + Math.Max(0, windowCount);
            if (total <= 0) { failureReason = "NoOpenings"; return false; }

            double slotWmm = allocatedSlot.Width * MmPerFoot;
            double slotHmm = allocatedSlot.Height * MmPerFoot;
            // The planner is told this is the last or a partial sheet for the "Openings" category.
            // It supplies the column and row counts and the size of each cell.
            GalroLiaAdaptivePanelPlanner.PanelPlan plan = GalroLiaAdaptivePanelPlanner.PlanForItemCount(
                total, slotWmm, slotHmm, isLastSheetOrPartial: true, category: "Openings");

            ctx = new GalroLiaOpeningsComposer.PresentationSheetContext
            {
                Sheet = host,
                SafeRectFt = allocatedSlot,
                Columns = plan.Columns,
                Rows = plan.Rows,
                PanelWidthMm = plan.CellWidthMm,
                PanelHeightMm = plan.CellHeightMm,
                ExternalSheetOwnership = true,
                SheetNumber = host.SheetNumber ?? "",
                SheetName = host.Name ?? "",
            };

            int cells = 0;
            // Cells fill row by row, and windows continue from the cell after the last door. For
            // example, three doors and two windows in three columns put the doors at (0,0), (1,0),
            // (2,0) and the windows at (0,1), (1,1). Max(1, Columns) keeps a zero-column plan from
            // dividing by zero.
            for (int i = 0; i < doorCount; i++)
            {
                int col = cells % Math.Max(1, plan.Columns);
                int row = cells / Math.Max(1, plan.Columns);
                ctx.AssignedCells.Add(new GalroLiaOpeningsComposer.PresentationCell
                {
                    CellIndex = cells,
                    Column = col,
                    Row = row,
                    PanelWidthMm = plan.CellWidthMm,
                    PanelHeightMm = plan.CellHeightMm,
                    Category = "Door",
                    ItemIndex = i,
                });
                cells++;
            }
            for (int i = 0; i < windowCount; i++)
            {
                int col = cells % Math.Max(1, plan.Columns);
                int row = cells / Math.Max(1, plan.Columns);
                ctx.AssignedCells.Add(new GalroLiaOpeningsComposer.PresentationCell
                {
                    CellIndex = cells,
                    Column = col,
                    Row = row,
                    PanelWidthMm = plan.CellWidthMm,
                    PanelHeightMm = plan.CellHeightMm,
                    Category = "Window",
                    ItemIndex = i,
                });
                cells++;
            }
            return true;
        }

        /// <summary>
        /// Router hook: no adaptive slot is provided by group name; always returns false.
        /// </summary>
        public static bool TryGetAdaptiveSlotForGroup(
            string groupName,
            out ViewSheet host,
            out SheetRectFt slot)
        {
            // Both outs are nulled, so callers that ignore the result still see no host and no
            // slot.
            host = null;
            slot = null;
            return false;
        }
    }

    /// <summary>Name helpers for ordering view sets on sheets.</summary>
    public static class GalroLiaViewSetGroupOrder
    {
        /// <summary>The name without surrounding white space; null reads as empty.</summary>
        public static string Trim(string name)
        {
            return (name ?? "").Trim();
        }
    }
}
