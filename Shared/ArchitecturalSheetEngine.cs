/*
 * Picks a title block type, creates sheets with unique numbers and names, and measures sheet
 * geometry so layout code can test whether a placement collides with what is already on a sheet.
 * TrySelectTitleBlock has three paths: silent mode with a preselected type, a standard style
 * resolved without a picker, or a picker over ranked candidates. Each path stores the chosen id in
 * InvalidIdCache so a later interactive call in the session lists that type first. CreateSheet
 * uses the chosen symbol, and GetUniqueSheetNumber and GetUniqueSheetName stop it from reusing a
 * taken number or name. ComputeUsableArea and the Collect…Outlines methods produce rectangles in
 * feet that OutlinesCollide compares against a candidate grown by a gap; the mm constants are
 * turned into feet through MmPerFoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Shared sheet-composition engine for Architectural Sheet AI and Full Architectural Set AI.
    ///
    /// All lengths in this file are kept in feet (Revit internal units) unless explicitly named
    /// <c>Mm</c>. Conversions are centralised below to avoid the 30.48 vs 304.8 typo trap.
    /// </summary>
    public static partial class ArchitecturalSheetEngine
    {
        /// <summary>
        /// Divisor for every mm constant below: 15 mm / 304.8 ≈ 0.0492 ft. Revit sheet outlines and
        /// viewport boxes are in feet, so any mm value must pass through this factor before it is
        /// compared with them.
        /// </summary>
        public const double MmPerFoot = 304.8;

        // ---- Sheet composition constants (mm) -------------------------------
        public const double LeftMarginMm = 15.0;
        /// <summary>
        /// The margins are subtracted from the sheet outline by ComputeUsableArea. For an outline
        /// 594 mm tall, the usable height is 594 − 55 (bottom reserve) − 18 (top) = 521 mm, and the
        /// usable width loses 15 + 15 = 30 mm.
        /// </summary>
        public const double RightMarginMm = 15.0;
        public const double TopMarginMm = 18.0;
        public const double BottomReservedTitleBlockMm = 55.0;
        public const double UniformGapMm = 10.0;

        // ---- Sheet names (per-category sheets created by the active styled workflow) ----
        public const string SheetNameSitePlan = "CD SITE PLAN";
        /// <summary>
        /// These are base names only. If a name is taken, GetUniqueSheetName appends a two-digit
        /// counter, so a second run yields "CD FLOOR PLANS 02".
        /// </summary>
        public const string SheetNameFloorPlans = "CD FLOOR PLANS";
        public const string SheetNameElevations = "CD ELEVATIONS";
        public const string SheetNameSections = "CD SECTIONS";
        public const string SheetNameDoorPresentation = "CD DOOR PRESENTATION";
        public const string SheetNameWindowPresentation = "CD WINDOW PRESENTATION";
        public const string SheetNameCwPresentation = "CD CURTAIN WALL PRESENTATION";
        public const string SheetNameCwPresentationLegacy = "CD CURTAIN WALL";
        public const string SheetNameOpeningsPresentation = "CD DOOR & WINDOW PRESENTATION";
        // ---- Sheet numbers (CD-CATEGORY-NN) ---------------------------------
        public const string SheetNumberPrefixSite = "CD-10-ST-";
        /// <summary>
        /// GetUniqueSheetNumber appends "-2", "-3" and so on when a number is taken. The door,
        /// window and openings prefixes share "CD-50-" but differ in the next segment, so a
        /// FindSheetsByNumberPrefix search on the door prefix never returns window or openings
        /// sheets.
        /// </summary>
        public const string SheetNumberPrefixFloor = "CD-20-FP-";
        public const string SheetNumberPrefixElev = "CD-30-EL-";
        public const string SheetNumberPrefixSect = "CD-40-SEC-";
        public const string SheetNumberPrefixDoor = "CD-50-DR-";
        public const string SheetNumberPrefixWindow = "CD-50-WN-";
        public const string SheetNumberPrefixCw = "CD-60-CW-";
        public const string SheetNumberPrefixOpenings = "CD-50-OP-";

        // ---- Legacy CD sheet names / numbers (used for cleanup only) --------
        public const string LegacySheetNameFloorPlans = "AI FLOOR PLANS";
        public const string LegacySheetNameElevations = "AI ELEVATIONS";
        public const string LegacySheetNameSections = "AI SECTIONS";
        /// <summary>
        /// These prefixes lack the numeric category segment, so "CD-20-FP-01" does not start with
        /// "CD-FP-". A prefix search on one generation never returns sheets of the other.
        /// </summary>
        public const string LegacySheetNumberPrefixSite = "CD-ST-";
        public const string LegacySheetNumberPrefixFloor = "CD-FP-";
        public const string LegacySheetNumberPrefixElev = "CD-EL-";
        public const string LegacySheetNumberPrefixSect = "CD-SEC-";
        public const string LegacySheetNumberPrefixOpenings = "CD-OP-";
        public const string LegacySheetNumberPrefixDoor = "CD-DR-";
        public const string LegacySheetNumberPrefixWindow = "CD-WN-";
        public const string LegacySheetNumberPrefixCw = "CD-CW-";

        // ---- Old AI sheet numbers (legacy, for migration/cleanup) -----------
        public const string LegacyAiSheetNumberPrefixFloor = "AI-FP-";
        public const string LegacyAiSheetNumberPrefixElev = "AI-EL-";
        public const string LegacyAiSheetNumberPrefixSect = "AI-SEC-";

        // ---- Pre-CD-redesign opening sheet prefixes (Add New Doors / Add New Windows).
        // Retained so dimensions phase can still discover views placed by either flow.
        public const string ExistingDoorSheetPrefix = "AI-D-";
        public const string ExistingWindowSheetPrefix = "AI-W-";
        public const string ExistingCwSheetPrefix = "AI-CW-";

        // ---- Overlap-validation refinement (mm) -----------------------------
        // After Revit reports a viewport SUCCESS, validate the placed bounding box
        // against the sheet's usable area (and against existing viewports/schedules).
        // Recursive shrink never goes below MinViewportScalePercent.
        public const double TitleBlockSafetyPadMm = 12.0;
        public const double FloorPlanHorizontalGapMm = 8.0;
        public const double ElevationHorizontalGapMinMm = 25.0;
        public const double ElevationHorizontalGapPreferredMm = 30.0;
        public const double ElevationVerticalGapMinMm = 30.0;
        public const double ElevationVerticalGapPreferredMm = 35.0;

        // ---- GalroLia shared logo / branding (asset-backed; never hardcoded dimensions) ----
        // Sizing is derived from the real View OST_TitleBlocks outline vs detected border inset.
        // The image at Galrolia/Assets/Branding/GalroLia_Logo.png is the only visible mark;
        // we do NOT draw "GALROLIA" text in ownership or text fallback.
        public const double PreferredLogoWidthMm = 120.0;
        public const double MinimumLogoWidthMm = 100.0;
        public const double LogoMinUsefulWidthMm = 55.0;
        public const double LogoMaxColumnFraction = 0.88;
        public const double BrandingClearOfTitleBlockMm = 6.5;
        public const double BrandingClearOfBottomBorderMm = 10.0;
        public const double BrandingClearOfRightBorderMm = 10.0;
        /// <summary>Fallback strip width when sheet-derived geometry is unavailable (mm).</summary>
        public const double DefaultRightColumnWidthMm = 150.0;
        /// <summary>Logo height/width ratio.</summary>
        public const double LogoAspectHeightOverWidth = 1.0 / 3.0;
        /// <summary>Target logo vertical centre as fraction of the column usable height (below DRAWN/CHECKED).</summary>
        public const double TargetBrandingYRatio = 0.33;
        /// <summary>@deprecated Use sheet-derived placement — kept for API compatibility only.</summary>
        public const double LogoTargetWidthMm = PreferredLogoWidthMm;

        public const string BrandingFolder = "Branding";
        public const string BrandingFileName = "GalroLia_Logo.png";
        public const string BrandingImageTypeName = "GALROLIA Logo";
        public const string BrandingOwnershipComment = "GALROLIA_BRANDING_LOGO";

        /// <summary>
        /// Minimum empty band between adaptive layout groups (notes strip, plan bank, elevation bank).
        /// Enforced by width-first shrink + scoped group reflow — never deletes mandatory views.
        /// </summary>
        public const double AdaptiveInterGroupGapMm = 10.0;

        static string _srcCacheRunId = null;
        static ArchitecturalSheetEngine.GlobalPackResult _srcCacheGlobalPack = null;
        static string _srcCacheUsabilityLogPath = null;
        static List<ArchitecturalSheetEngine.AdaptiveSpecialistSlot> _srcCacheAdaptiveSlots;

        /// <summary>
        /// Pick the active title block for GalroLia sheets.
        /// In silent mode (One Click) the title block chosen in the One Click setup is used — no prompt.
        /// </summary>
        public static bool TrySelectTitleBlock(Document doc, UIDocument uidoc, out TitleBlockSelection selection, out string failureReason)
        {
            // A fresh selection object is assigned before any check, so callers always get a
            // non-null instance, even when the method returns false with failureReason set.
            selection = new TitleBlockSelection();
            failureReason = null;
            if (doc == null) { failureReason = "NoDocument"; return false; }

            // Only loaded title block types with a non-null Family are kept, because
            // FormatTitleBlockLabel, the ranking and the selection fields all read Family.Name.
            var allTitleBlocks = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .Where(s => s != null && s.Family != null)
                .ToList();

            // This fails before any dialog is shown, so a project with no title block type never
            // prompts the user.
            if (allTitleBlocks.Count == 0) { failureReason = "NoTitleBlockTypeLoaded"; return false; }

            // Silent mode never shows a dialog and never falls back to the picker. It either finds
            // the preselected type among the loaded ones or fails with
            // "OneClickTitleBlockMissing", which also covers a null or invalid preselected id.
            if (GalroLiaOneClickContext.SilentExecution)
            {
                var selectedId = GalroLiaOneClickContext.SelectedTitleBlockTypeId;
                if (selectedId != null && selectedId != ElementId.InvalidElementId)
                {
                    // Ids are compared by numeric value through LayoutZones, so two distinct
                    // ElementId objects for the same type still match.
                    var t = allTitleBlocks.FirstOrDefault(s => LayoutZones.TitleBlockElementIdEquals(s.Id, selectedId));
                    if (t != null)
                    {
                        // The cache is set here as well, so a later interactive run in the same
                        // session sorts this type to the top of the picker.
                        InvalidIdCache = t.Id;
                        GalroLiaSheetStyleSelection.FillSelectionFromSymbol(t, selection, selectedByUser: true);
                        GalroLiaOneClickContext.RecordInfo("SheetAI", "Title block injected from One Click setup: " + FormatTitleBlockLabel(t));
                        return true;
                    }
                }
                failureReason = "OneClickTitleBlockMissing";
                return false;
            }
            string sheetStyle;
            // Cancelling the style prompt ends the whole selection; no title block dialog follows.
            if (!GalroLiaSheetStyleSelection.TryPromptSheetStyle(out sheetStyle))
            {
                failureReason = "SheetStyleSelectionCancelled";
                return false;
            }

            // The standard style skips the picker entirely. The resolved symbol is still reported
            // as chosen by the user, and the forensic output is not used here.
            if (GalroLiaSheetStyleSelection.IsStandardStyle(sheetStyle))
            {
                FamilySymbol stdSym;
                string stdErr, forensicIfFail;
                if (!GalroLiaSheetStyleSelection.TryResolveStandardTitleBlock(doc, out stdSym, out stdErr, out forensicIfFail))
                {
                    // The resolver's own message is passed through when it gives one; otherwise a
                    // generic reason is reported.
                    failureReason = stdErr != null ? stdErr : "StandardTitleBlockResolveFailed";
                    return false;
                }

                InvalidIdCache = stdSym.Id;
                GalroLiaSheetStyleSelection.FillSelectionFromSymbol(stdSym, selection, selectedByUser: true);
                return true;
            }

            // Re-enumerate same master list for manual style path.
            allTitleBlocks = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .Where(s => s != null && s.Family != null)
                .ToList();

            // The list is checked for emptiness again because it was just collected again from the
            // document.
            if (allTitleBlocks.Count == 0) { failureReason = "NoTitleBlockTypeLoaded"; return false; }

            // Previous in-session choice: listed first and reported as FromSessionCache.
            ElementId cachedId = InvalidIdCache;

            bool selectedByUser;
            // The candidates are sorted by three keys: the cached type first, then
            // GetPaperSizePreferenceRank descending, then the label alphabetically, ignoring case.
            // With no cache, types labelled "X — A0", "X — A1" and a branded standard type come
            // out as branded (10), A1 (3), A0 (1).
            FamilySymbol picked = PromptOrUseDefaultTitleBlock(
                allTitleBlocks
                    .OrderByDescending(s => cachedId != null && GalroLiaElementIdCompat.GetValue(s.Id) == GalroLiaElementIdCompat.GetValue(cachedId))
                    .ThenByDescending(s => GetPaperSizePreferenceRank(s))
                    .ThenBy(s => FormatTitleBlockLabel(s), StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                out selectedByUser);
            if (picked == null)
            {
                // Null means the user cancelled or closed the prompt; report a dedicated reason.
                failureReason = "TitleBlockSelectionCancelled";
                return false;
            }

            // Persist into the cache (in-session only).
            if (!picked.IsActive)
            {
                // Revit requires a symbol to be active before instances can be placed. A failed
                // activation is ignored, and the selection is still returned.
                try { picked.Activate(); } catch { }
            }
            // The cache is updated only on a successful pick; a cancel leaves the previous
            // in-session choice in place.
            InvalidIdCache = picked.Id;
            selection.Symbol = picked;
            selection.FamilyName = picked.Family != null ? picked.Family.Name : "";
            selection.TypeName = picked.Name ?? "";
            selection.ElementId = picked.Id;
            selection.SelectedByUser = selectedByUser;
            // FromSessionCache is true only when the picked type is the cached one, which the sort
            // put first. It is false when there was no valid cached id, even if the same type is
            // picked.
            selection.FromSessionCache = (cachedId != null
                && cachedId != ElementId.InvalidElementId
                && GalroLiaElementIdCompat.GetValue(picked.Id) == GalroLiaElementIdCompat.GetValue(cachedId));
            // Both strings only record which method is intended; nothing is computed here. The pad
            // value is written into the text in mm.
            selection.UsableAreaMethod = "postCreate:titleBlockInstanceBoundingBoxExclusion (sheet outline minus OST_TitleBlocks bbox + " + TitleBlockSafetyPadMm.ToString() + "mm pad; legacy L/R/T/B margins only as fallback)";
            selection.TitleBlockPositionMethod = "detectFromTitleBlockInstanceBBox — Right/Bottom/Left/Top/Ambiguous (legacy assumedBottomReserveOnly only if detection fails)";

            try
            {
                // Paper size comes from the type's bounding box with no view. Feet are converted
                // by the 304.8 factor, so a width of 2 ft becomes 609.6 mm. Any exception or a
                // null box leaves the size fields untouched; UpdateTitleBlockPaperSizeFromSheet
                // can refresh them once a real sheet exists.
                var bb = picked.get_BoundingBox(null);
                if (bb != null)
                {
                    selection.SheetWidthMm = Math.Abs(bb.Max.X - bb.Min.X) * MmPerFoot;
                    selection.SheetHeightMm = Math.Abs(bb.Max.Y - bb.Min.Y) * MmPerFoot;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// The same text serves as the button label and as the last sort key in
        /// TrySelectTitleBlock. A missing symbol, family or name shows as "?".
        /// </summary>
        public static string FormatTitleBlockLabel(FamilySymbol s)
        {
            if (s == null) return "?";
            string fam = s.Family != null ? s.Family.Name : "?";
            string typ = s.Name ?? "?";
            return fam + " — " + typ;
        }

        /// <summary>
        /// Show the family+type picker with up to four candidates. Returns null when the user
        /// cancels or closes the prompt.
        /// </summary>
        static FamilySymbol PromptOrUseDefaultTitleBlock(List<FamilySymbol> candidates, out bool selectedByUser)
        {
            selectedByUser = false;
            if (candidates == null || candidates.Count == 0) return null;

            // TaskDialog offers four command links here, so only the first four sorted candidates
            // can be chosen. With 6 candidates, n is 4 and the content adds "Showing top 4 of 6
            // types".
            int n = Math.Min(4, candidates.Count);
            var td = new TaskDialog("GALROLIA Sheeting — Title Block");
            td.MainInstruction = "Select a TitleBlock for GalroLia sheets";
            td.MainContent = "The selected TitleBlock is authoritative for every new CD sheet in this run. Cancel aborts GALROLIA Sheeting without creating sheets."
                + (candidates.Count > 4
                    ? Environment.NewLine + "Showing top " + n.ToString() + " of " + candidates.Count.ToString() + " types (previous session choice listed first when available)."
                    : "");
            td.CommonButtons = TaskDialogCommonButtons.Cancel;
            var ids = new[]
            {
                TaskDialogCommandLinkId.CommandLink1,
                TaskDialogCommandLinkId.CommandLink2,
                TaskDialogCommandLinkId.CommandLink3,
                TaskDialogCommandLinkId.CommandLink4,
            };
            for (int i = 0; i < n; i++)
                td.AddCommandLink(ids[i], FormatTitleBlockLabel(candidates[i]));

            TaskDialogResult r = td.Show();

            // This is set after Show returns, whatever the answer, so a cancelled dialog reports
            // true alongside a null result. The flag stays false only when the candidate list is
            // empty.
            selectedByUser = true; // The dialog was answered by the user.

            // Cancel / X -> null.
            if (r == TaskDialogResult.Cancel) return null;

            // Each link result is guarded by Count, so a result for a link that was not added
            // yields null, which callers treat as a cancel.
            switch (r)
            {
                case TaskDialogResult.CommandLink1:
                    return candidates[0];
                case TaskDialogResult.CommandLink2:
                    return candidates.Count > 1 ? candidates[1] : null;
                case TaskDialogResult.CommandLink3:
                    return candidates.Count > 2 ? candidates[2] : null;
                case TaskDialogResult.CommandLink4:
                    return candidates.Count > 3 ? candidates[3] : null;
                default:
                    // Unknown result (close/X) -> treat as cancel.
                    return null;
            }
        }

        /// <summary>Branded standard title block first, then A1, then 841, then A0.</summary>
        static int GetPaperSizePreferenceRank(FamilySymbol s)
        {
            // The checks run in order and the first match wins. A name containing both "A1" and
            // "A0" ranks 3, and any name containing "A10" also matches "A1". The branded check
            // outranks all paper sizes.
            if (s == null) return 0;
            if (GalroLiaStandardSheetService.IsGalroLiaStandardBrandedTitleBlock(s))
                return 10;
            string all = (s.Family != null ? s.Family.Name : "") + " " + s.Name;
            if (all.IndexOf("A1", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (all.IndexOf("841", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if (all.IndexOf("A0", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            return 0;
        }

        // ----- Usable area -----

        /// <summary>
        /// Returns sheet usable area in FEET (Revit internal units): the sheet outline minus the
        /// left, right and top margins and the bottom title block reserve (all in mm).
        /// </summary>
        public static SheetRectFt ComputeUsableArea(ViewSheet sheet)
        {
            // A null sheet gets the rectangle as constructed, with nothing filled in.
            var rect = new SheetRectFt();
            if (sheet == null) return rect;

            // The outline is in sheet coordinates in feet, with U horizontal and V vertical.
            BoundingBoxUV outline = sheet.Outline;

            // Each side moves inward by its margin, and the bottom by the larger title block
            // reserve. Nothing checks that Min stays below Max on very small sheets.
            rect.MinX = outline.Min.U + MmToFt(LeftMarginMm);
            rect.MaxX = outline.Max.U - MmToFt(RightMarginMm);
            rect.MinY = outline.Min.V + MmToFt(BottomReservedTitleBlockMm);
            rect.MaxY = outline.Max.V - MmToFt(TopMarginMm);

            return rect;
        }

        /// <summary>Refresh paper dimensions (mm) from the sheet outline.</summary>
        public static void UpdateTitleBlockPaperSizeFromSheet(ViewSheet sheet, TitleBlockSelection selection)
        {
            // Unlike TrySelectTitleBlock, this measures the placed sheet's outline rather than the
            // type's bounding box. Any exception leaves the previous values in place.
            if (sheet == null || selection == null) return;
            try
            {
                var b = sheet.Outline;
                selection.SheetWidthMm = Math.Abs(b.Max.U - b.Min.U) * MmPerFoot;
                selection.SheetHeightMm = Math.Abs(b.Max.V - b.Min.V) * MmPerFoot;
            }
            catch { }
        }

        // ----- Sheet introspection helpers -----

        /// <summary>
        /// Authoritative pre-check: ask Revit directly if <paramref name="view"/> can be placed on <paramref name="sheet"/>.
        /// </summary>
        public static bool CanPlaceViewOnSheet(Document doc, ViewSheet sheet, View view)
        {
            if (doc == null || sheet == null || view == null) return false;
            // Revit's own check is used, and any exception counts as "cannot place".
            try { return Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id); }
            catch { return false; }
        }

        public static bool TryGetViewPlacement(Document doc, ElementId viewId, out ViewSheet sheet, out Viewport viewport)
        {
            sheet = null;
            viewport = null;
            if (doc == null || viewId == null || viewId == ElementId.InvalidElementId) return false;

            // Every viewport in the document is scanned and the first one showing this view is
            // taken. Ids are compared by value.
            var viewport2 = new FilteredElementCollector(doc)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .FirstOrDefault(v => v != null && GalroLiaElementIdCompat.GetValue(v.ViewId) == GalroLiaElementIdCompat.GetValue(viewId));

            if (viewport2 == null) return false;
            viewport = viewport2;
            // On a failed sheet lookup the method returns false, but viewport is already set, so
            // callers must test the return value rather than the out values.
            sheet = doc.GetElement(viewport2.SheetId) as ViewSheet;
            return sheet != null;
        }

        public static bool IsViewAlreadyOnAnySheet(Document doc, ElementId viewId)
        {
            // Only Viewport elements are considered, so a schedule placed through
            // ScheduleSheetInstance is not reported as already on a sheet.
            ViewSheet sheet;
            Viewport vp;
            return TryGetViewPlacement(doc, viewId, out sheet, out vp);
        }

        public static bool TryMeasureViewport(Viewport vp, out double widthFt, out double heightFt, out XYZ centre)
        {
            // The outputs are zeroed first, so every false return leaves them at zero and the
            // origin unless the box was measured.
            widthFt = heightFt = 0;
            centre = XYZ.Zero;
            if (vp == null) return false;
            try
            {
                Outline o = vp.GetBoxOutline();
                widthFt = Math.Abs(o.MaximumPoint.X - o.MinimumPoint.X);
                heightFt = Math.Abs(o.MaximumPoint.Y - o.MinimumPoint.Y);
                centre = vp.GetBoxCenter();
                // A box thinner than 1e-9 ft in either direction counts as unmeasurable, but its
                // measured width, height and centre are still left in the outputs.
                return widthFt > 1e-9 && heightFt > 1e-9;
            }
            catch { return false; }
        }

        public static List<Outline> CollectViewportOutlinesOnSheet(Document doc, ViewSheet sheet, ElementId excludeViewportId)
        {
            var result = new List<Outline>();
            if (doc == null || sheet == null) return result;

            foreach (ElementId vpId in sheet.GetAllViewports())
            {
                // The excluded viewport is usually the one being validated, so it is not compared
                // against itself. Ids are compared by value, and a null or invalid exclude id
                // skips nothing.
                if (excludeViewportId != null && excludeViewportId != ElementId.InvalidElementId &&
                    GalroLiaElementIdCompat.GetValue(vpId) == GalroLiaElementIdCompat.GetValue(excludeViewportId))
                    continue;

                var vp = doc.GetElement(vpId) as Viewport;
                if (vp == null) continue;
                // A viewport whose box outline throws is left out rather than aborting the scan.
                try { result.Add(vp.GetBoxOutline()); } catch { }
            }
            return result;
        }

        public static List<Outline> CollectScheduleOutlinesOnSheet(Document doc, ViewSheet sheet)
        {
            var result = new List<Outline>();
            if (doc == null || sheet == null) return result;

            // Passing the sheet id scopes the collector to elements owned by that sheet view, so
            // schedules on other sheets are not returned.
            var instances = new FilteredElementCollector(doc, sheet.Id)
                .OfClass(typeof(ScheduleSheetInstance))
                .ToElements();

            foreach (var e in instances)
            {
                var ssi = e as ScheduleSheetInstance;
                if (ssi == null) continue;
                try
                {
                    // The box is taken in the sheet view's coordinates so it lines up with the
                    // viewport outlines. Z is carried along, but OutlinesOverlap reads only X and
                    // Y.
                    BoundingBoxXYZ bb = ssi.get_BoundingBox(sheet);
                    if (bb == null) continue;
                    result.Add(new Outline(bb.Min, bb.Max));
                }
                catch { }
            }
            return result;
        }

        public static bool OutlinesCollide(Outline candidate, IList<Outline> others, double gapFt)
        {
            // A null candidate or list means no collision, and null entries are skipped. gapFt
            // must already be in feet.
            if (candidate == null || others == null) return false;
            for (int i = 0; i < others.Count; i++)
            {
                Outline o = others[i];
                if (o == null) continue;
                if (OutlinesOverlap(candidate, o, gapFt)) return true;
            }
            return false;
        }

        static bool OutlinesOverlap(Outline a, Outline b, double gapFt)
        {
            // Only the candidate grows by the gap on every side, so the required clearance is
            // gapFt rather than twice it. Touching counts as overlap because the tests use strict
            // "<". If a.Max.X is 1.00, the gap is 0.05 and b.Min.X is 1.04, then 1.05 ≥ 1.04 and
            // the boxes collide whenever their Y ranges also meet.
            double aMinX = a.MinimumPoint.X - gapFt;
            double aMaxX = a.MaximumPoint.X + gapFt;
            double aMinY = a.MinimumPoint.Y - gapFt;
            double aMaxY = a.MaximumPoint.Y + gapFt;

            double bMinX = b.MinimumPoint.X;
            double bMaxX = b.MaximumPoint.X;
            double bMinY = b.MinimumPoint.Y;
            double bMaxY = b.MaximumPoint.Y;

            return !(aMaxX < bMinX || aMinX > bMaxX || aMaxY < bMinY || aMinY > bMaxY);
        }


        // ----- Sheet creation -----

        public static string GetUniqueSheetNumber(Document doc, string desired)
        {
            // Numbers are compared ignoring case, so "cd-20-fp-01" blocks "CD-20-FP-01".
            var existing = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => s != null)
                    .Select(s => s.SheetNumber),
                StringComparer.OrdinalIgnoreCase);

            if (!existing.Contains(desired)) return desired;
            // The counter starts at 2. If "CD-20-FP-01" and "CD-20-FP-01-2" are both taken, the
            // result is "CD-20-FP-01-3".
            int suffix = 2;
            while (existing.Contains(desired + "-" + suffix)) suffix++;
            return desired + "-" + suffix;
        }

        public static string GetUniqueSheetName(Document doc, string baseName)
        {
            return GetUniqueSheetName(doc, baseName, ElementId.InvalidElementId);
        }

        /// <summary>
        /// Unique Revit sheet <see cref="Element.Name"/>. Pass <paramref name="ignoreSheetId"/> when renaming an existing sheet so its current name is not counted as taken.
        /// </summary>
        public static string GetUniqueSheetName(Document doc, string baseName, ElementId ignoreSheetId)
        {
            // With no ignore id, the invalid id's value is used as the skip key, so no real sheet
            // is skipped.
            long skip = ignoreSheetId != null ? GalroLiaElementIdCompat.GetValue(ignoreSheetId) : GalroLiaElementIdCompat.GetValue(ElementId.InvalidElementId);
            var existing = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => s != null && GalroLiaElementIdCompat.GetValue(s.Id) != skip)
                    .Select(s => s.Name),
                StringComparer.OrdinalIgnoreCase);

            // An empty base name is replaced before the lookup, so the result is never empty.
            if (string.IsNullOrEmpty(baseName)) baseName = "CD SHEET";
            if (!existing.Contains(baseName)) return baseName;

            // Preserve any trailing 2-digit suffix on the base name (e.g. "CD SITE PLAN 02"
            // becomes "CD SITE PLAN 03" instead of "CD SITE PLAN 02 02").
            int start = 2;
            string root = baseName + " ";
            int parsed;
            // An existing suffix is reused only when the last two characters parse as a number and
            // a space comes before them. "CD SITE PLAN 02" gives the root "CD SITE PLAN " and
            // start 3, while "CD ELEVATIONS" gives the root "CD ELEVATIONS " and start 2.
            if (baseName.Length >= 3 && int.TryParse(baseName.Substring(baseName.Length - 2), out parsed) && baseName[baseName.Length - 3] == ' ')
            {
                root = baseName.Substring(0, baseName.Length - 2);
                start = parsed + 1;
            }

            // The "00" format pads to two digits up to 99, then grows to "100" and beyond, so the
            // loop always ends on a free name.
            string cand = root + start.ToString("00");
            while (existing.Contains(cand))
            {
                start++;
                cand = root + start.ToString("00");
            }
            return cand;
        }

        public static List<ViewSheet> FindPluginOwnedSheetsByNamePrefix(Document doc, string namePrefix)
        {
            // This list is returned only on the early exit for a null document or empty prefix.
            var result = new List<ViewSheet>();
            if (doc == null || string.IsNullOrEmpty(namePrefix)) return result;

            // A prefix also matches suffixed copies: "CD SITE PLAN" returns "CD SITE PLAN" and "CD
            // SITE PLAN 02", ordered by the default string comparer.
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => s != null && !string.IsNullOrEmpty(s.Name) &&
                            s.Name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.Name)
                .ToList();
        }

        public static List<ViewSheet> FindSheetsByNumberPrefix(Document doc, string numberPrefix)
        {
            if (doc == null || string.IsNullOrEmpty(numberPrefix))
                return new List<ViewSheet>();

            // "CD-20-FP-" matches both "CD-20-FP-01" and a de-duplicated "CD-20-FP-01-2".
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => s != null && !string.IsNullOrEmpty(s.SheetNumber) &&
                            s.SheetNumber.StartsWith(numberPrefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.SheetNumber)
                .ToList();
        }

        public static ViewSheet CreateSheet(Document doc, FamilySymbol titleBlock, string desiredNumber, string desiredName,
                                            out SheetInfo info)
        {
            // info is always a new object, and it stays unfilled when no sheet is produced.
            info = new SheetInfo();
            if (doc == null || titleBlock == null) return null;

            if (!titleBlock.IsActive) { try { titleBlock.Activate(); } catch { } }
            // The sheet is created before the uniqueness scans, so those scans also see the new
            // sheet's own default number and name.
            ViewSheet sheet = ViewSheet.Create(doc, titleBlock.Id);
            if (sheet == null) return null;

            string targetNumber = GetUniqueSheetNumber(doc, desiredNumber);
            // Without a desired name, the resolved sheet number is used as the name.
            string targetName = GetUniqueSheetName(doc, desiredName ?? targetNumber);

            // A rejected number or name is ignored. info then reads both back from the sheet, so
            // it reports what Revit actually kept.
            try { sheet.SheetNumber = targetNumber; } catch { }
            try { sheet.Name = targetName; } catch { }

            info.SheetId = sheet.Id;
            info.SheetNumber = sheet.SheetNumber;
            info.SheetName = sheet.Name;
            // This label uses "Family : Type", unlike the dash form of FormatTitleBlockLabel.
            info.TitleBlockType = (titleBlock.Family != null ? titleBlock.Family.Name + " : " : "") + titleBlock.Name;
            info.Created = true;
            info.Reused = false;

            return sheet;
        }
    }

    /// <summary>Comparisons used when matching sheet layout zones to their elements.</summary>
    public static class LayoutZones
    {
        /// <summary>Title block ids compared by value; two nulls match, a null and an id do not.</summary>
        public static bool TitleBlockElementIdEquals(ElementId a, ElementId b)
        {
            if (a == null || b == null) return a == null && b == null;
            // Two distinct ElementId objects with the same numeric value count as equal.
            return GalroLiaElementIdCompat.GetValue(a) == GalroLiaElementIdCompat.GetValue(b);
        }
    }
}
