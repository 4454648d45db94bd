/*
 * Places Revit views on sheets in two ways: flowing many views in rows across plugin-owned sheets,
 * or putting each enhanced section alone at the centre of its own section sheet. Both ways reuse
 * plugin-owned sheets found by name prefix before creating new ones. Both work out a usable
 * drawing area from the title block, raised above any reserved branding zone, and create viewports
 * through TryPlaceViewAtCentre. In the flow path, the createNewSheet closure and
 * TryPlaceViewOnCurrentSheet share the current sheet, the cursor, the row height and the collected
 * outlines through captured locals passed by ref. Viewport sizes are read only after the caller's
 * regenerate callback runs. Results go into caller-supplied lists, the section path also writes a
 * text audit, and a small registry keeps per-session flags keyed by title block and paper size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json.Linq;

namespace RevitAIPlugin.Shared
{
    public static partial class ArchitecturalSheetEngine
    {
        /// <summary>
        /// Creates one viewport for the view centred at the given sheet point. On any refusal it
        /// returns false with a short code in failureReason, which callers copy into skip logs and
        /// audits.
        /// </summary>
        public static bool TryPlaceViewAtCentre(
            Document doc,
            ViewSheet sheet,
            View view,
            XYZ centre,
            out Viewport viewport,
            out string failureReason)
        {
            // Both outs are set before any early return, so callers can read them on every path.
            viewport = null;
            failureReason = null;
            // A null centre is rejected here as well, because it would reach both Viewport.Create
            // and SetBoxCenter.
            if (doc == null || sheet == null || view == null || centre == null)
            {
                failureReason = "nullArgument";
                return false;
            }
            // A view already on some sheet is refused before the CanPlaceViewOnSheet test, so the
            // caller's log shows the more specific reason "alreadyOnSheet".
            if (IsViewAlreadyOnAnySheet(doc, view.Id))
            {
                failureReason = "alreadyOnSheet";
                return false;
            }
            if (!CanPlaceViewOnSheet(doc, sheet, view))
            {
                failureReason = "CanAddViewToSheet=false";
                return false;
            }
            try
            {
                // Revit exceptions are turned into a failure code prefixed with the API name, and
                // the viewport out is reset to null so no half-made value escapes.
                viewport = Viewport.Create(doc, sheet.Id, view.Id, centre);
            }
            catch (Exception vpEx)
            {
                failureReason = "Viewport.Create:" + vpEx.Message;
                viewport = null;
                return false;
            }
            // A null result is treated as its own failure, separate from a thrown exception.
            if (viewport == null)
            {
                failureReason = "Viewport.CreateNull";
                return false;
            }
            try
            {
                // Sets the box centre to the requested point explicitly after creation; if this
                // throws, the viewport stays where Create put it and the method still reports
                // success.
                viewport.SetBoxCenter(centre);
            }
            catch
            {
                // leave at default
            }

            return true;
        }

        /// <summary>Flows views across sheets left-to-right, top-to-bottom: collision-aware, reuses plugin-owned sheets, spills over to new sheets.</summary>
        public static void PlaceViewsFlow(
            Document doc,
            FamilySymbol titleBlock,
            TitleBlockSelection tbSelection,
            IList<View> views,
            string sheetNamePrefix,
            string sheetNumberPrefix,
            List<SheetInfo> sheetsOut,
            List<PlacedViewportInfo> placementsOut,
            List<string> skipLog,
            Action regenerate)
        {
            // Returns without placing anything or writing to any list when the document, title
            // block or view list is missing.
            if (doc == null || titleBlock == null || views == null) return;
            // These replacements are local only, so a caller that passes null lists gets no
            // results back; the lines just let the rest of the code append without null checks.
            if (sheetsOut == null) sheetsOut = new List<SheetInfo>();
            if (placementsOut == null) placementsOut = new List<PlacedViewportInfo>();
            if (skipLog == null) skipLog = new List<string>();

            // A 10 mm gap, in feet, is kept between viewports and between viewports and the edge
            // of the usable area.
            double marginFt = MmToFt(10);

            // Existing plugin-owned sheets form a queue. Each new sheet request takes the first
            // one left before any new sheet is created.
            var existingSheets = FindPluginOwnedSheetsByNamePrefix(doc, sheetNamePrefix);
            ViewSheet currentSheet = null;
            SheetInfo currentInfo = null;
            SheetRectFt usable = null;
            // The cursor marks the top-left corner of the next slot in sheet feet. rowHeight is
            // the tallest viewport in the current row and decides how far the next row drops.
            double cursorX = 0, cursorY = 0, rowHeight = 0;
            var sheetOutlines = new List<Outline>();

            // Moves placement onto a fresh sheet. It first flushes the current SheetInfo into
            // sheetsOut, then either reuses the next queued sheet or creates one, and finally
            // resets the cursor and collision outlines for that sheet.
            Action createNewSheet = () =>
            {
                // TryPlaceViewOnCurrentSheet flushes and nulls the shared info itself before
                // calling this on spillover, so the same SheetInfo is not added twice.
                if (currentInfo != null) { sheetsOut.Add(currentInfo); }
                if (existingSheets.Count > 0)
                {
                    currentSheet = existingSheets[0];
                    existingSheets.RemoveAt(0);
                    var existingInfo = new SheetInfo
                    {
                        SheetId = currentSheet.Id,
                        SheetNumber = currentSheet.SheetNumber,
                        SheetName = currentSheet.Name,
                        TitleBlockType = tbSelection != null ? tbSelection.FamilyName + " : " + tbSelection.TypeName : "",
                        Created = false,
                        Reused = true
                    };
                    currentInfo = existingInfo;
                    sheetOutlines.Clear();
                }
                else
                {
                    // The number is recounted from the document each time. For example, with two
                    // owned sheets already present, nextNumber is 3, giving the name prefix + "
                    // 03" and the number prefix + "03".
                    int nextNumber = FindPluginOwnedSheetsByNamePrefix(doc, sheetNamePrefix).Count + 1;
                    string newSheetName = sheetNamePrefix + " " + nextNumber.ToString("00");
                    string sequenceNumber = sheetNumberPrefix + nextNumber.ToString("00");
                    currentSheet = CreateSheet(doc, titleBlock, sequenceNumber, newSheetName, out currentInfo);
                }
                // The usable rectangle already excludes the title block and is lifted above any
                // branding zone (see ComputeUsableAreaDetected).
                usable = ComputeUsableAreaDetected(doc, currentSheet, null);
                if (tbSelection != null)
                {
                    UpdateTitleBlockPaperSizeFromSheet(currentSheet, tbSelection);
                }
                // Only sheets with the sections name prefix and a detected title block layout are
                // flagged vertically tight. The flag is also stored under the sheet's fingerprint
                // so other sheets with the same layout can find it.
                if (sheetNamePrefix == SheetNameSections && currentInfo != null && currentInfo.TitleBlockLayout != null)
                {
                    currentInfo.SheetSectionVerticalTightTopMoveFt = true;
                    GalroLiaTitleBlockLayoutProfile prof = currentInfo.TitleBlockLayout;
                    GalroLiaSheetGeometryRegistry.StoreVerticalTightByFingerprint(
                        GalroLiaSheetGeometryRegistry.ComputeSheetFingerprint(
                            doc, currentSheet, prof.FamilyName, prof.TypeName),
                        true);
                }
                // The cursor starts one margin in from the top-left corner of the usable area,
                // because rows fill downward from MaxY.
                cursorX = usable.MinX + marginFt;
                cursorY = usable.MaxY - marginFt;
                rowHeight = 0;
                // Outlines are cleared and then reloaded from the sheet's existing viewports, so
                // views placed later on a reused sheet avoid what is already there.
                sheetOutlines.Clear();
                if (currentSheet != null)
                {
                    foreach (ElementId existingVpId in currentSheet.GetAllViewports())
                    {
                        var existingVp = doc.GetElement(existingVpId) as Viewport;
                        if (existingVp == null) continue;
                        // A viewport whose outline cannot be read is left out of collision checks
                        // instead of aborting sheet setup.
                        try { sheetOutlines.Add(existingVp.GetBoxOutline()); } catch { }
                    }
                }
            };

            for (int i = 0; i < views.Count; i++)
            {
                var view = views[i];
                // Null entries are skipped silently, with no skipLog entry.
                if (view == null) continue;

                // Never re-place a view that's already on some other sheet; leave it untouched.
                if (IsViewAlreadyOnAnySheet(doc, view.Id))
                {
                    skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id) + " name=" + view.Name + " skipped=alreadyOnSheet");
                    continue;
                }

                // The first sheet is created lazily, so no sheet is made or reused when every view
                // is skipped before this point.
                if (currentSheet == null)
                {
                    createNewSheet();
                }
                // If creating or reusing a sheet still leaves no sheet, only this view is skipped;
                // the next view tries again.
                if (currentSheet == null)
                {
                    skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id) + " skipped=sheetCreateFailed");
                    continue;
                }

                // The return value is ignored because every failure is already written to skipLog
                // inside the call.
                TryPlaceViewOnCurrentSheet(doc, ref currentSheet, ref currentInfo, ref usable, ref cursorX, ref cursorY, ref rowHeight, sheetOutlines, titleBlock, tbSelection, view, sheetNamePrefix, sheetNumberPrefix, marginFt, sheetsOut, placementsOut, skipLog, regenerate, createNewSheet);
            }
            // Flushes the last sheet's info, which createNewSheet never got to add.
            if (currentInfo != null) { sheetsOut.Add(currentInfo); }
        }

        /// <summary>Places each enhanced section on its own section sheet at the centre of the usable area, keeping its scale, and writes a sheeting audit.</summary>
        public static void PlaceEnhancedSectionsOnePerSheet(
            Document doc,
            FamilySymbol titleBlock,
            TitleBlockSelection tbSelection,
            IList<View> views,
            List<SheetInfo> sheetsOut,
            List<PlacedViewportInfo> placementsOut,
            List<string> skipLog,
            StringBuilder auditLog,
            Action regenerate)
        {
            // Returns without writing even the audit header when the document, title block or view
            // list is missing.
            if (doc == null || titleBlock == null || views == null) return;
            if (sheetsOut == null) sheetsOut = new List<SheetInfo>();
            if (placementsOut == null) placementsOut = new List<PlacedViewportInfo>();
            if (skipLog == null) skipLog = new List<string>();

            // The registered count is taken before null views are filtered out, so it can be
            // larger than managedEnhancedSectionCount.
            if (auditLog != null)
            {
                auditLog.AppendLine();
                auditLog.AppendLine("ENHANCED SECTION SHEETING AUDIT");
                auditLog.AppendLine("-------------------------------");
                auditLog.AppendLine("registeredEnhancedSectionCount=" + views.Count);
            }

            // Views are ordered by name, ignoring case, with null names sorted as empty. This
            // makes sheet numbers follow view names from run to run.
            var orderedViews = views
                .Where(v => v != null)
                .OrderBy(v => v.Name ?? "", Comparer<string>.Create((a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Only empty sheets from this list are reused; each is removed once taken.
            var reusableSheets = FindPluginOwnedSheetsByNamePrefix(doc, SheetNameSections);

            // The section 1 and 2 counters only feed the yes/no summary flags at the end of the
            // audit.
            int section1Found = 0, section1Placed = 0, section2Found = 0, section2Placed = 0;
            int managedCount = 0, placedCount = 0;
            var missingIds = new List<string>();

            for (int i = 0; i < orderedViews.Count; i++)
            {
                var view = orderedViews[i];
                if (view == null) continue;

                managedCount++;
                string viewName = view.Name ?? "";
                string viewIdText = GalroLiaElementIdCompat.GetValue(view.Id).ToString();
                // This is a substring match, so "Section 12" also counts as section 1. A name
                // ending in " 1" counts as well; for example "Long 1" matches through EndsWith.
                bool isSection1 = viewName.IndexOf("Section 1", StringComparison.OrdinalIgnoreCase) >= 0 || viewName.EndsWith(" 1", StringComparison.Ordinal);
                bool isSection2 = viewName.IndexOf("Section 2", StringComparison.OrdinalIgnoreCase) >= 0 || viewName.EndsWith(" 2", StringComparison.Ordinal);
                if (isSection1) section1Found++;
                if (isSection2) section2Found++;

                // Returns whether the view already has a viewport and, if so, gives its sheet,
                // which is needed for the ownership test below.
                bool alreadySheeted = TryGetViewPlacement(doc, view.Id, out ViewSheet existingSheet, out Viewport _);
                string existingSheetNumber = alreadySheeted && existingSheet != null ? existingSheet.SheetNumber ?? "" : "";
                bool ownedSheet = false;
                // A sheet counts as owned when its number starts with a current or legacy section
                // prefix, or its name starts with a current or legacy section sheet name.
                if (alreadySheeted && existingSheet != null)
                {
                    string existingName = existingSheet.Name ?? "";
                    ownedSheet = GalroLiaSheetGroupOrder.SheetNumberMatchesAnyPrefix(
                                     existingSheet.SheetNumber ?? "",
                                     new[] { SheetNumberPrefixSect, LegacySheetNumberPrefixSect, LegacyAiSheetNumberPrefixSect })
                                 || existingName.StartsWith(SheetNameSections, StringComparison.OrdinalIgnoreCase)
                                 || existingName.StartsWith(LegacySheetNameSections, StringComparison.OrdinalIgnoreCase);
                }

                // Already-sheeted views are never moved, whether or not the sheet is owned, and
                // they count as placed in the totals.
                if (alreadySheeted)
                {
                    // Views on any sheet are left where they are; they count as placed.
                    if (auditLog != null)
                    {
                        auditLog.AppendLine("viewId=" + viewIdText);
                        auditLog.AppendLine("viewName=" + viewName);
                        auditLog.AppendLine("alreadySheeted=yes");
                        auditLog.AppendLine("existingSheet=" + existingSheetNumber);
                        if (ownedSheet)
                        {
                            auditLog.AppendLine("existingSheetOwnedByGalroLia=yes");
                            auditLog.AppendLine("eligibleForManagedPlacement=no");
                            auditLog.AppendLine("targetSheet=" + existingSheetNumber);
                        }
                        else
                        {
                            auditLog.AppendLine("existingSheetOwnedByGalroLia=no");
                            auditLog.AppendLine("externallySheeted=yes");
                            auditLog.AppendLine("eligibleForManagedPlacement=no");
                            auditLog.AppendLine("targetSheet=");
                        }
                        auditLog.AppendLine("ViewportCanAddViewToSheet=n/a");
                        auditLog.AppendLine("viewportCreated=no");
                        auditLog.AppendLine(ownedSheet
                            ? "failureReason=alreadyOnGalroLiaSheet-reused"
                            : "failureReason=externallySheeted-leftUntouched");
                    }
                    if (isSection1) section1Placed++;
                    if (isSection2) section2Placed++;
                    placedCount++;
                    continue;
                }

                string targetSheetNumber = "";
                bool canAdd = false;
                bool viewportCreated = false;
                double viewportWidthMm = 0, viewportHeightMm = 0, safeWidthMm = 0, safeHeightMm = 0;
                bool insideSafeRect = false;
                string failureReason = "";

                // The sequence is recounted on each pass, so it takes into account sheets created
                // on earlier passes of this loop.
                int sequence = CountPluginOwnedSheets(doc, SheetNameSections) + 1;
                string newSheetName = SheetNameSections + " " + sequence.ToString("00");
                // Only reusable sheets with no viewports are chosen, so a reused section sheet
                // never ends up holding two sections.
                ViewSheet reusable = reusableSheets.FirstOrDefault(s => s != null && s.GetAllViewports().Count == 0);
                ViewSheet targetSheet;
                SheetInfo targetInfo;
                if (reusable != null)
                {
                    targetSheet = reusable;
                    targetInfo = new SheetInfo
                    {
                        SheetId = reusable.Id,
                        SheetNumber = reusable.SheetNumber,
                        SheetName = reusable.Name,
                        TitleBlockType = tbSelection != null ? tbSelection.FamilyName + " : " + tbSelection.TypeName : "",
                        Created = false,
                        Reused = true
                    };
                    // Removing the sheet keeps a later view from choosing it again, in case the
                    // viewport count has not changed yet.
                    reusableSheets.Remove(reusable);
                }
                else
                {
                    string newSheetNumber = SheetNumberPrefixSect + sequence.ToString("00");
                    targetSheet = CreateSheet(doc, titleBlock, newSheetNumber, newSheetName, out targetInfo);
                }

                // A failed sheet counts the view as missing, but the loop carries on with the next
                // view.
                if (targetSheet == null)
                {
                    failureReason = "sheetCreateFailed";
                    missingIds.Add(viewIdText);
                    skipLog.Add("viewId=" + viewIdText + " skipped=sheetCreateFailed");
                }
                else
                {
                    // The sheet is reported before placement is tried, so it appears in sheetsOut
                    // even if the viewport later fails.
                    sheetsOut.Add(targetInfo);
                    targetSheetNumber = targetSheet.SheetNumber ?? "";
                    SheetRectFt safeRect = ComputeUsableAreaDetected(doc, targetSheet, null);
                    if (tbSelection != null)
                    {
                        UpdateTitleBlockPaperSizeFromSheet(targetSheet, tbSelection);
                    }
                    // Safe dimensions are kept in millimetres only for the audit; the centre below
                    // stays in feet.
                    safeWidthMm = (safeRect.MaxX - safeRect.MinX) * MmPerFoot;
                    safeHeightMm = (safeRect.MaxY - safeRect.MinY) * MmPerFoot;
                    var safeCentre = new XYZ(0.5 * (safeRect.MinX + safeRect.MaxX), 0.5 * (safeRect.MinY + safeRect.MaxY), 0);

                    // Checked here as well as inside TryPlaceViewAtCentre so the audit can record
                    // the CanAddViewToSheet answer on its own line.
                    canAdd = CanPlaceViewOnSheet(doc, targetSheet, view);
                    if (!canAdd)
                    {
                        failureReason = "CanAddViewToSheet=false";
                        missingIds.Add(viewIdText);
                    }
                    else if (TryPlaceViewAtCentre(doc, targetSheet, view, safeCentre, out Viewport sectionViewport, out string placeFail))
                    {
                        viewportCreated = true;
                        // Viewport extents are only dependable after regeneration, so this runs
                        // before measuring. Errors from the callback are ignored.
                        if (regenerate != null)
                        {
                            try { regenerate(); } catch { }
                        }

                        if (TryMeasureViewport(sectionViewport, out double vpWidthFt, out double vpHeightFt, out XYZ measuredCentre))
                        {
                            viewportWidthMm = vpWidthFt * MmPerFoot;
                            viewportHeightMm = vpHeightFt * MmPerFoot;
                            try
                            {
                                Outline box = sectionViewport.GetBoxOutline();
                                // Each edge is allowed 0.0001 ft of tolerance so rounding does not
                                // fail a viewport that sits exactly on the safe rectangle.
                                insideSafeRect = box.MinimumPoint.X >= safeRect.MinX - 0.0001
                                                 && box.MaximumPoint.X <= safeRect.MaxX + 0.0001
                                                 && box.MinimumPoint.Y >= safeRect.MinY - 0.0001
                                                 && box.MaximumPoint.Y <= safeRect.MaxY + 0.0001;
                            }
                            catch { }
                            // An oversized section is still kept on its sheet at its existing
                            // scale and counted as placed; only the audit reason and
                            // CollisionCheckPassed show the overflow.
                            if (!insideSafeRect)
                            {
                                failureReason = "viewportExceedsSafeDrawingRect-atExistingScale";
                            }
                        }

                        // The centre recorded is the intended safe-area centre, not the measured
                        // one.
                        placementsOut.Add(new PlacedViewportInfo
                        {
                            ViewId = view.Id,
                            ViewportId = sectionViewport.Id,
                            SheetId = targetSheet.Id,
                            SheetNumber = targetSheet.SheetNumber,
                            SheetName = targetSheet.Name ?? "",
                            ViewportWidthMm = viewportWidthMm,
                            ViewportHeightMm = viewportHeightMm,
                            CentreXFt = safeCentre.X,
                            CentreYFt = safeCentre.Y,
                            CollisionCheckPassed = insideSafeRect
                        });
                        placedCount++;
                        if (isSection1) section1Placed++;
                        if (isSection2) section2Placed++;
                    }
                    else
                    {
                        failureReason = placeFail ?? "placeFailed";
                        missingIds.Add(viewIdText);
                        skipLog.Add("viewId=" + viewIdText + " skipped=" + failureReason);
                    }
                }

                // This per-view block is written for new placements and for failures alike;
                // already-sheeted views wrote their own block and skipped this one with continue.
                if (auditLog != null)
                {
                    auditLog.AppendLine("viewId=" + viewIdText);
                    auditLog.AppendLine("viewName=" + viewName);
                    auditLog.AppendLine("alreadySheeted=no");
                    auditLog.AppendLine("existingSheet=" + existingSheetNumber);
                    auditLog.AppendLine("existingSheetOwnedByGalroLia=" + (ownedSheet ? "yes" : "no"));
                    auditLog.AppendLine("eligibleForManagedPlacement=yes");
                    auditLog.AppendLine("targetSheet=" + targetSheetNumber);
                    auditLog.AppendLine("ViewportCanAddViewToSheet=" + (canAdd ? "yes" : "no"));
                    auditLog.AppendLine("viewportCreated=" + (viewportCreated ? "yes" : "no"));
                    auditLog.AppendLine("actualViewportWidthMm=" + viewportWidthMm.ToString("0.###"));
                    auditLog.AppendLine("actualViewportHeightMm=" + viewportHeightMm.ToString("0.###"));
                    auditLog.AppendLine("safeWidthMm=" + safeWidthMm.ToString("0.###"));
                    auditLog.AppendLine("safeHeightMm=" + safeHeightMm.ToString("0.###"));
                    auditLog.AppendLine("insideSafeDrawingRect=" + (insideSafeRect ? "yes" : "no"));
                    auditLog.AppendLine("failureReason=" + failureReason);
                }
            }

            if (auditLog != null)
            {
                auditLog.AppendLine("Section1Found=" + (section1Found > 0 ? "yes" : "no"));
                auditLog.AppendLine("Section1Placed=" + (section1Placed > 0 ? "yes" : "no"));
                auditLog.AppendLine("Section2Found=" + (section2Found > 0 ? "yes" : "no"));
                auditLog.AppendLine("Section2Placed=" + (section2Placed > 0 ? "yes" : "no"));
                auditLog.AppendLine("managedEnhancedSectionCount=" + managedCount);
                auditLog.AppendLine("placedEnhancedSectionCount=" + placedCount);
                auditLog.AppendLine("missingEnhancedSectionIds=" + (missingIds.Count == 0 ? "(none)" : string.Join(",", missingIds)));
                // "yes" needs at least one managed view and no missing ids, so an empty input
                // reports "no".
                auditLog.AppendLine("allManagedEnhancedSectionsPlaced=" + (missingIds.Count == 0 && managedCount > 0 ? "yes" : "no"));
            }
        }

        /// <summary>
        /// Counts sheets with the exact lookup that PlaceEnhancedSectionsOnePerSheet uses to find
        /// reusable sheets.
        /// </summary>
        private static int CountPluginOwnedSheets(Document doc, string sheetNamePrefix)
        {
            return FindPluginOwnedSheetsByNamePrefix(doc, sheetNamePrefix).Count;
        }

        /// <summary>Places a view inside the usable area starting at (cursorX, cursorY). Measures after regenerate since viewport size is only known post-regeneration; moves on to a fresh sheet when the current one is full.</summary>
        private static bool TryPlaceViewOnCurrentSheet(
            Document doc,
            ref ViewSheet sheet,
            ref SheetInfo info,
            ref SheetRectFt usable,
            ref double cursorX,
            ref double cursorY,
            ref double rowHeight,
            List<Outline> placedOutlines,
            FamilySymbol titleBlock,
            TitleBlockSelection tbSelection,
            View view,
            string sheetNamePrefix,
            string sheetNumberPrefix,
            double marginFt,
            List<SheetInfo> sheetsOut,
            List<PlacedViewportInfo> placementsOut,
            List<string> skipLog,
            Action regenerate,
            Action createNewSheet)
        {
            // Each collision shift or sheet spillover uses one of eight attempts, after which the
            // view is logged as noSheetCapacity.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // Creates a sheet when none is current, including right after a spillover, before
                // the next attempt.
                if (sheet == null || usable == null)
                {
                    createNewSheet();
                    if (sheet == null) { return false; }
                }

                // This refusal ends the attempts for this view, because moving to another sheet is
                // not tried for it.
                if (!CanPlaceViewOnSheet(doc, sheet, view))
                {
                    skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id) + " skipped=CanAddViewToSheet=false");
                    return false;
                }

                // The viewport is first placed at the centre of the usable area only to learn its
                // size; it is moved to the cursor slot afterwards.
                var placementCenter = usable.Centre;
                if (!TryPlaceViewAtCentre(doc, sheet, view, placementCenter, out var vpForPlace, out var placeFail))
                {
                    skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id) + " skipped=" + (placeFail ?? "placeFailed"));
                    return false;
                }

                if (regenerate != null)
                {
                    try { regenerate(); } catch { }
                }

                double w, h;
                XYZ center;
                // If the size cannot be read, the temporary viewport is deleted so the view stays
                // off every sheet.
                if (!TryMeasureViewport(vpForPlace, out w, out h, out center))
                {
                    try { doc.Delete(vpForPlace.Id); } catch { }
                    skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id) + " skipped=measureFailed");
                    return false;
                }

                // Views keep their own scale; a view larger than the usable drawing area is skipped.
                if (w + 2 * marginFt > usable.Width + 1e-6 || h + 2 * marginFt > usable.Height + 1e-6)
                {
                    try { doc.Delete(vpForPlace.Id); } catch { }
                    skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id) + " name=" + view.Name + " skipped=doesNotFitUsableArea vpWmm=" + (FtToMm(w)).ToString("0.#") + " vpHmm=" + (FtToMm(h)).ToString("0.#") + " usableWmm=" + (FtToMm(usable.Width)).ToString("0.#") + " usableHmm=" + (FtToMm(usable.Height)).ToString("0.#") + " scalePreserved=" + view.Scale);
                    return false;
                }

                // Row wrap when the row is full.
                if (cursorX + w > usable.MaxX - marginFt + 1e-9)
                {
                    cursorX = usable.MinX + marginFt;
                    cursorY = cursorY - rowHeight - marginFt;
                    rowHeight = 0;
                }

                // Sheet spillover when below the usable area.
                if (cursorY - h < usable.MinY + marginFt - 1e-9)
                {
                    try { doc.Delete(vpForPlace.Id); } catch { }
                    // Force a fresh sheet and retry this view there.
                    if (info != null) { sheetsOut.Add(info); }
                    sheet = null;
                    info = null;
                    usable = null;
                    createNewSheet();
                    continue;
                }

                // The cursor is the slot's top-left corner, so the centre is half a width right of
                // it and half a height below it.
                var placement = new XYZ(cursorX + w * 0.5, cursorY - h * 0.5, 0);
                try { vpForPlace.SetBoxCenter(placement); } catch { }
                if (regenerate != null)
                {
                    try { regenerate(); } catch { }
                }
                // Measured again after the move because the size or centre reported can differ
                // once regenerated at the new position.
                TryMeasureViewport(vpForPlace, out w, out h, out center);
                Outline ovl;
                try { ovl = vpForPlace.GetBoxOutline(); } catch { ovl = null; }
                // Collision uses half the margin as clearance. If the outline cannot be read, the
                // placement is accepted without a check.
                bool okLay = ovl == null || !OutlinesCollide(ovl, placedOutlines, marginFt * 0.5);
                if (!okLay)
                {
                    try { doc.Delete(vpForPlace.Id); } catch { }
                    // After a collision the slot is skipped by moving the cursor one width plus
                    // margin to the right, and the next attempt creates the viewport again from
                    // the start.
                    cursorX = cursorX + w + marginFt;
                    continue;
                }

                // Successful outlines are added so later views on this sheet avoid them.
                if (ovl != null) { placedOutlines.Add(ovl); }
                cursorX = cursorX + w + marginFt;
                if (h > rowHeight) { rowHeight = h; }
                // The viewport count is read from the sheet itself, so it also includes viewports
                // that were there before reuse.
                if (info != null)
                {
                    info.ViewsPlaced.Add(view.Id);
                    info.ViewportCount = sheet.GetAllViewports().Count;
                }
                // The centre recorded prefers the measured one and falls back to the computed slot
                // centre when measuring gave none.
                placementsOut.Add(new PlacedViewportInfo
                {
                    ViewId = view.Id,
                    ViewportId = vpForPlace.Id,
                    SheetId = sheet.Id,
                    SheetNumber = sheet.SheetNumber,
                    SheetName = sheet.Name,
                    ViewportWidthMm = FtToMm(w),
                    ViewportHeightMm = FtToMm(h),
                    CentreXFt = center != null ? center.X : placement.X,
                    CentreYFt = center != null ? center.Y : placement.Y,
                    CollisionCheckPassed = okLay
                });
                return true;
            }

            // Reached only after eight collision shifts or spillovers in a row.
            skipLog.Add("viewId=" + GalroLiaElementIdCompat.GetValue(view.Id) + " skipped=noSheetCapacity");
            return false;
        }

        /// <summary>
        /// Converts by dividing or multiplying by the shared MmPerFoot constant; these two helpers
        /// are exact inverses.
        /// </summary>
        public static double MmToFt(double mm) { return mm / MmPerFoot; }
        public static double FtToMm(double ft) { return ft * MmPerFoot; }

        /// <summary>
        /// Convenience overload that lets the title block type be found from the sheet's own title
        /// block instance.
        /// </summary>
        public static SheetRectFt ComputeUsableAreaDetected(Document doc, ViewSheet sheet, TitleBlockGeometry geometryOut)
        {
            return ComputeUsableAreaDetected(doc, sheet, (FamilySymbol)null, geometryOut);
        }

        /// <summary>Usable drawing area from the title block, raised above the reserved branding zone with a 5 mm gap.</summary>
        public static SheetRectFt ComputeUsableAreaDetected(Document doc, ViewSheet sheet, FamilySymbol titleBlockTypeOrNull, TitleBlockGeometry geometryOut)
        {
            // The returned rectangle is a fresh copy, so raising MinY below does not change the
            // analyzer's or detector's stored rectangle.
            SheetRectFt usable = ComputeUsableAreaFromTitleBlock(doc, sheet, titleBlockTypeOrNull, geometryOut);
            // A branding zone with no height (1e-9 ft or less) is ignored and leaves the usable
            // area unchanged.
            if (TryComputeReservedBrandingZone(doc, sheet, geometryOut, usable, out SheetRectFt brandingZone, out string _, out string _)
                && brandingZone != null && brandingZone.Height > 1e-9)
            {
                double gapFt = MmToFt(5);
                // The bottom edge is only raised, never lowered. For example, if the zone's top
                // sits 5 mm above the current MinY, MinY becomes the zone top plus 5 mm.
                if (brandingZone.MaxY + gapFt > usable.MinY)
                {
                    usable.MinY = brandingZone.MaxY + gapFt;
                }
                // geometryOut is updated only when the branding zone applies; otherwise it keeps
                // the rectangle set by the title block step.
                if (geometryOut != null)
                {
                    geometryOut.UsableDrawing = usable;
                }
            }
            return usable;
        }

        private static SheetRectFt ComputeUsableAreaFromTitleBlock(Document doc, ViewSheet sheet, FamilySymbol titleBlockType, TitleBlockGeometry geometryOut)
        {
            // An explicit type takes priority; otherwise the type of the first title block
            // instance owned by the sheet is used.
            FamilySymbol symbol = titleBlockType;
            if (symbol == null && doc != null && sheet != null)
            {
                FamilyInstance instance = new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .FirstOrDefault();
                if (instance != null)
                {
                    symbol = doc.GetElement(instance.GetTypeId()) as FamilySymbol;
                }
            }

            // The layout analyzer path is preferred whenever a type is known; raw geometry
            // detection is only the fallback.
            if (symbol != null)
            {
                GalroLiaTitleBlockLayoutProfile profile = GalroLiaTitleBlockAnalyzer.Analyze(doc, symbol, sheet, null);
                if (geometryOut != null)
                {
                    geometryOut.SheetWidthMm = profile.SheetWidthMm;
                    geometryOut.SheetHeightMm = profile.SheetHeightMm;
                    geometryOut.DetectedPlacement = profile.ReservedEdge;
                    geometryOut.UsableDrawing = profile.SafeDrawingFt;
                    // Detection counts as failed only when confidence is "Low" and the reserved
                    // edge is "Unknown" together; either one on its own still counts as success.
                    geometryOut.DetectionSucceeded = !string.Equals(profile.Confidence, "Low", StringComparison.OrdinalIgnoreCase)
                                                     || !string.Equals(profile.ReservedEdge, "Unknown", StringComparison.OrdinalIgnoreCase);
                    geometryOut.Method = profile.DetectionMethod;
                    geometryOut.TitleBlockWidthMm = profile.ReservedWidthMm;
                    geometryOut.TitleBlockHeightMm = profile.ReservedHeightMm;
                }
                // A copy is returned because callers change the result, for example by raising
                // MinY for the branding zone.
                return CopyRect(profile.SafeDrawingFt);
            }

            // Used when no title block type can be found from the argument or the sheet.
            TitleBlockGeometry detected = DetectTitleBlockGeometry(doc, sheet);
            if (geometryOut != null)
            {
                geometryOut.SheetWidthMm = detected.SheetWidthMm;
                geometryOut.SheetHeightMm = detected.SheetHeightMm;
                geometryOut.TitleBlockBBoxMin = detected.TitleBlockBBoxMin;
                geometryOut.TitleBlockBBoxMax = detected.TitleBlockBBoxMax;
                geometryOut.TitleBlockWidthMm = detected.TitleBlockWidthMm;
                geometryOut.TitleBlockHeightMm = detected.TitleBlockHeightMm;
                geometryOut.DetectedPlacement = detected.DetectedPlacement;
                geometryOut.UsableDrawing = detected.UsableDrawing;
                geometryOut.DetectionSucceeded = detected.DetectionSucceeded;
                geometryOut.Method = detected.Method;
                geometryOut.TitleBlockInstanceId = detected.TitleBlockInstanceId;
            }
            return CopyRect(detected.UsableDrawing);
        }

        /// <summary>
        /// A null rectangle becomes a new rectangle with default bounds, so callers never receive
        /// null.
        /// </summary>
        private static SheetRectFt CopyRect(SheetRectFt rect)
        {
            if (rect == null)
            {
                return new SheetRectFt();
            }
            return new SheetRectFt
            {
                MinX = rect.MinX,
                MinY = rect.MinY,
                MaxX = rect.MaxX,
                MaxY = rect.MaxY
            };
        }
    }

    /// <summary>
    /// Per-session facts about sheet geometries, keyed by a fingerprint of the title block and paper size, so
    /// sheets of the same layout share them.
    /// </summary>
    public static class GalroLiaSheetGeometryRegistry
    {
        /// <summary>
        /// Shared by all callers for the life of the process, with case-insensitive keys, so
        /// fingerprints that differ only in letter case refer to the same entry.
        /// </summary>
        private static readonly Dictionary<string, bool> VerticalTightByFingerprint = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Title block family and type with the sheet's paper size in whole millimetres.</summary>
        public static string ComputeSheetFingerprint(Document doc, ViewSheet sheet, string familyName, string typeName)
        {
            string size = "";
            if (sheet != null)
            {
                BoundingBoxUV o = sheet.Outline;
                size = Math.Round((o.Max.U - o.Min.U) * ArchitecturalSheetEngine.MmPerFoot).ToString("0")
                    + "x" + Math.Round((o.Max.V - o.Min.V) * ArchitecturalSheetEngine.MmPerFoot).ToString("0");
            }
            return (familyName ?? "") + "|" + (typeName ?? "") + "|" + size;
        }

        public static void StoreVerticalTightByFingerprint(string fingerprint, bool verticalTight)
        {
            // Empty keys are ignored. A repeated key overwrites its earlier value.
            if (string.IsNullOrEmpty(fingerprint)) return;
            VerticalTightByFingerprint[fingerprint] = verticalTight;
        }
    }
}
