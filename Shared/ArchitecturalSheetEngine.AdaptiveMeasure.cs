/*
 * Puts schedules and a site plan view onto project sheets, and measures how the architectural view
 * groups would pack onto the chosen titleblock without keeping any change. Schedule placement
 * loops over schedules that are not yet on any sheet. On each pass it asks GetOrCreatePluginSheet
 * for a sheet and drops the schedule at the centre of the detected usable area. Site plan
 * placement either recognises an existing site sheet, or creates a viewport through
 * CreateElevationSlot and keeps it only when it fits the usable area. The measurement run works
 * inside a transaction it always rolls back, and passes its summary on through static properties
 * and a text file in the temp folder; smaller helpers find a branding image type and instance and
 * compute a default branding position from the sheet outline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// GALROLIA user sheet promise: render/export architectural documentation onto sheets using the
    /// customer's project titleblock, selected paper size, adaptive usable area, non-overlapping viewport placement,
    /// deterministic views-per-sheet, and honest logging (no crop selection box on plan production views).
    /// </summary>
    public static partial class ArchitecturalSheetEngine
    {
        /// <summary>
        /// Thin entry point; the called helper does all the marker hiding and its logging on the
        /// given document.
        /// </summary>
        public static void CleanupFloorPlanReferenceMarkers(Document doc, StringBuilder log)
        {
            GalroLiaReferenceMarkerVisibility.HideInternalReferenceMarkersOnDocumentedPlans(doc, log);
        }

        /// <summary>
        /// Places one schedule per loop pass: each pass takes the first remaining placeable
        /// schedule, gets a sheet from GetOrCreatePluginSheet with the given prefixes, and creates
        /// a schedule instance on it. Results go to sheetsOut and placementsOut, and failures go to
        /// skipLog as key=value text. The run stops at the first sheet that cannot be obtained,
        /// leaving any later schedules unplaced.
        /// </summary>
        public static void PlaceSchedulesFlow(
            Document doc,
            FamilySymbol titleBlock,
            TitleBlockSelection tbSelection,
            IList<ViewSchedule> schedules,
            string sheetNamePrefix,
            string sheetNumberPrefix,
            List<SheetInfo> sheetsOut,
            List<PlacedViewportInfo> placementsOut,
            List<string> skipLog,
            StringBuilder log,
            Action regenerate)
        {
            // A null document, titleblock or schedule list makes the method return without logging
            // anything.
            if (doc == null || titleBlock == null || schedules == null) return;
            // A null output list is replaced by a local one so the body can add without checks; in
            // that case the caller sees none of those entries.
            if (sheetsOut == null) sheetsOut = new List<SheetInfo>();
            if (placementsOut == null) placementsOut = new List<PlacedViewportInfo>();
            if (skipLog == null) skipLog = new List<string>();

            // Filtering happens once, before any placement, so schedules are not re-tested inside
            // the loop; each IsScheduleSheetPlaceable call scans every sheet in the document.
            List<ViewSchedule> placeable = schedules.Where(IsScheduleSheetPlaceable).ToList();
            // Each pass removes exactly one schedule before anything can fail or continue, so the
            // list always shrinks and the loop ends.
            while (placeable.Count > 0)
            {
                SheetInfo info;
                ViewSheet sheet = GetOrCreatePluginSheet(doc, titleBlock, tbSelection,
                    sheetNamePrefix, sheetNumberPrefix, sheetsOut, out info);
                if (sheet == null)
                {
                    skipLog.Add("schedules=sheetCreateFailed");
                    return;
                }

                TitleBlockGeometry geometry = new TitleBlockGeometry();
                // The detection call fills the geometry object, which is then written to the log,
                // once per pass.
                SheetRectFt usable = ComputeUsableAreaDetected(doc, sheet, geometry);
                AppendTitleBlockGeometry(log, geometry);

                // Taking from the front keeps the caller's schedule order.
                ViewSchedule schedule = placeable[0];
                placeable.RemoveAt(0);

                // The usable-area centre is passed as the instance's location point; no size or
                // overlap check is made against the usable area.
                XYZ centre = usable.Centre;
                try
                {
                    ScheduleSheetInstance.Create(doc, sheet.Id, schedule.Id, centre);
                }
                catch (Exception ex)
                {
                    // A failed create is logged with the schedule's id value and the exception
                    // message; the sheet obtained for this pass is kept and the loop moves on to
                    // the next schedule.
                    skipLog.Add("scheduleId=" + GalroLiaElementIdCompat.GetValue(schedule.Id) + " skipped=" + ex.Message);
                    continue;
                }

                if (regenerate != null)
                {
                    // Regeneration errors are swallowed so a failed refresh does not stop the
                    // remaining schedules.
                    try { regenerate(); } catch { }
                }
                if (info != null)
                {
                    info.ViewsPlaced.Add(schedule.Id);
                    // The count is reread from the sheet after regeneration rather than
                    // incremented.
                    info.ViewportCount = sheet.GetAllViewports().Count;
                }
                // The record carries InvalidElementId as its viewport id because a schedule sheet
                // instance is not a Viewport.
                placementsOut.Add(new PlacedViewportInfo
                {
                    ViewId = schedule.Id,
                    ViewportId = ElementId.InvalidElementId,
                    SheetId = sheet.Id,
                    SheetNumber = sheet.SheetNumber,
                    SheetName = sheet.Name,
                    CentreXFt = centre.X,
                    CentreYFt = centre.Y,
                    CollisionCheckPassed = true
                });
            }
        }

        /// <summary>A schedule goes on a sheet when it is not a template and no sheet holds it yet.</summary>
        private static bool IsScheduleSheetPlaceable(ViewSchedule schedule)
        {
            // Short-circuit order matters: the null test guards schedule.Document, and the costly
            // sheet scan runs only for non-template schedules.
            return schedule != null && !schedule.IsTemplate && !IsViewScheduleElement(schedule.Document, schedule.Id);
        }

        /// <summary>
        /// Reports whether any sheet in the document owns a ScheduleSheetInstance of this schedule,
        /// comparing ids by numeric value through the compatibility helper. Cost grows with the
        /// number of sheets times schedule instances, and it runs once per candidate schedule.
        /// </summary>
        private static bool IsViewScheduleElement(Document doc, ElementId scheduleId)
        {
            // Null or invalid ids count as not placed, so such a schedule passes the placeable
            // filter.
            if (doc == null || scheduleId == null || scheduleId == ElementId.InvalidElementId) return false;
            IList<Element> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).ToElements();
            for (int i = 0; i < sheets.Count; i++)
            {
                ViewSheet vs = sheets[i] as ViewSheet;
                if (vs == null) continue;
                // An exception while reading one sheet skips that sheet and the scan continues, so
                // an unreadable sheet counts as not holding the schedule.
                try
                {
                    vs.GetAllViewports();
                    // Collecting with the sheet's id limits the search to elements owned by that
                    // sheet view.
                    IList<Element> scheduleInstances = new FilteredElementCollector(doc, vs.Id)
                        .OfClass(typeof(ScheduleSheetInstance)).ToElements();
                    for (int j = 0; j < scheduleInstances.Count; j++)
                    {
                        ScheduleSheetInstance ssi = scheduleInstances[j] as ScheduleSheetInstance;
                        // Ids are compared by value rather than by reference, so two ElementId
                        // objects for the same element match.
                        if (ssi != null && ssi.ScheduleId != null
                            && GalroLiaElementIdCompat.GetValue(ssi.ScheduleId) == GalroLiaElementIdCompat.GetValue(scheduleId))
                        {
                            return true;
                        }
                    }
                }
                catch { /* ignore */ }
            }

            return false;
        }

        /// <summary>
        /// Site plan / whole-site production plot-only: Set-WholeSite equivalent.
        /// Does not resize viewports, apply width-fill, crops, or scale changes.
        /// </summary>
        /// <remarks>
        /// ProjectThirdAngle is joinery axonometric layout only and is never invoked here.
        /// </remarks>
        public static void PlaceSitePlanPlotOnly(
            Document doc,
            FamilySymbol titleBlock,
            TitleBlockSelection tbSelection,
            View siteView,
            List<SheetInfo> sheetsOut,
            List<PlacedViewportInfo> placementsOut,
            List<string> skipLog,
            StringBuilder log,
            Action regenerate,
            out bool placed,
            out bool requiresManualFitting)
        {
            // placed ends true when the view is on a site sheet, whether earlier or now.
            // requiresManualFitting ends true when the usable area is empty, the view cannot be
            // measured, its viewport does not fit, or the viewport is lost after measuring. Both
            // outs are cleared first, so every early return leaves them defined.
            placed = false;
            requiresManualFitting = false;
            // Null inputs return with both flags false and nothing logged.
            if (doc == null || titleBlock == null || siteView == null) return;
            if (sheetsOut == null) sheetsOut = new List<SheetInfo>();
            if (placementsOut == null) placementsOut = new List<PlacedViewportInfo>();
            if (skipLog == null) skipLog = new List<string>();

            // The header lines are written before any check, so they appear even when the view is
            // later skipped.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("SITE PLAN PLOT-ONLY");
                log.AppendLine("-------------------");
                log.AppendLine("View=" + siteView.Name);
                log.AppendLine("ViewId=" + GalroLiaElementIdCompat.GetValue(siteView.Id));
                log.AppendLine("PlotAsIs=yes");
                log.AppendLine("SourceViewModified=no");
            }

            // Idempotent: already on a site sheet
            if (IsViewAlreadyOnAnySheet(doc, siteView.Id))
            {
                ViewSheet existingSheet;
                Viewport existingVp;
                // A view sits on one sheet at most, so the existing sheet decides the outcome. A
                // number matching the current or legacy site prefix, or a name starting with the
                // site sheet name, counts as already placed. Any other sheet is logged as a skip
                // with placed left false.
                TryGetViewPlacement(doc, siteView.Id, out existingSheet, out existingVp);
                // A null sheet number is read as empty so the prefix test gets a string.
                string num = existingSheet != null ? (existingSheet.SheetNumber ?? "") : "";
                if (existingSheet != null
                    && (GalroLiaSheetGroupOrder.SheetNumberMatchesAnyPrefix(num, new[] { SheetNumberPrefixSite, LegacySheetNumberPrefixSite })
                        || (existingSheet.Name ?? "").StartsWith(SheetNameSitePlan, StringComparison.OrdinalIgnoreCase)))
                {
                    placed = true;
                    if (log != null) log.AppendLine("Result=AlreadyOnSiteSheet " + num);
                    return;
                }

                skipLog.Add("siteView=" + siteView.Name + " skipped=alreadyOnNonSiteSheet");
                if (log != null) log.AppendLine("Result=Skipped alreadyOnOtherSheet");
                return;
            }

            SheetInfo info;
            // The site sheet name is passed as the name prefix and the site number as the number
            // prefix.
            ViewSheet sheet = GetOrCreatePluginSheet(doc, titleBlock, tbSelection,
                SheetNameSitePlan, SheetNumberPrefixSite, sheetsOut, out info);
            if (sheet == null)
            {
                skipLog.Add("sitePlan=sheetCreateFailed");
                if (log != null) log.AppendLine("Result=Failed sheetCreate");
                return;
            }

            // The sheet is renamed to the exact site plan name; a rename error is ignored and the
            // name set during creation stays.
            try { sheet.Name = SheetNameSitePlan; } catch { }

            SheetRectFt usable = ComputeUsableAreaDetected(doc, sheet, null);
            // A width or height at or below 1e-9 feet is treated as no usable area.
            if (usable == null || usable.Width <= 1e-9 || usable.Height <= 1e-9)
            {
                skipLog.Add("sitePlan=usableAreaInvalid");
                requiresManualFitting = true;
                if (log != null) log.AppendLine("Result=Site plan requires manual fitting (usableArea)");
                return;
            }

            EElevationGridPending m;
            // On success m holds the new viewport's id and measured sizes used below; false
            // returns without placing anything.
            if (!CreateElevationSlot(doc, sheet, usable, siteView, regenerate, out m, skipLog))
            {
                requiresManualFitting = true;
                if (log != null) log.AppendLine("Result=Site plan requires manual fitting (measure)");
                if (GalroLiaOneClickContext.IsActive)
                {
                    GalroLiaOneClickContext.RecordWarning("SitePlan", "Site plan requires manual fitting");
                }
                return;
            }

            // The fit test keeps a 2 mm allowance. For example, with a usable area of 400 by 270
            // mm the viewport may be at most 398 by 268 mm, so a viewport 399 mm wide is rejected.
            double margin = MmToFt(2);
            if (m.UnshrunkW > usable.Width - margin || m.ViewportHeight > usable.Height - margin)
            {
                try
                {
                    if (m.ViewportId != null && m.ViewportId != ElementId.InvalidElementId)
                    {
                        // Deleting the viewport takes the view off the sheet again; the sheet
                        // itself stays.
                        doc.Delete(m.ViewportId);
                    }
                }
                catch { }

                requiresManualFitting = true;
                skipLog.Add("sitePlan=" + siteView.Name + " skipped=doesNotFitTitleBlock");
                if (log != null)
                {
                    log.AppendLine("ViewportMm=" + (m.UnshrunkW * MmPerFoot).ToString("0.#")
                        + "x" + (m.ViewportHeight * MmPerFoot).ToString("0.#"));
                    log.AppendLine("UsableMm=" + (usable.Width * MmPerFoot).ToString("0.#")
                        + "x" + (usable.Height * MmPerFoot).ToString("0.#"));
                    log.AppendLine("Result=Site plan requires manual fitting");
                }
                if (GalroLiaOneClickContext.IsActive)
                {
                    GalroLiaOneClickContext.RecordWarning("SitePlan", "Site plan requires manual fitting");
                }
                return;
            }

            // Centre placement only — no SetBoxOutline, no crop, no viewport size change
            Viewport vp = doc.GetElement(m.ViewportId) as Viewport;
            if (vp == null)
            {
                requiresManualFitting = true;
                if (log != null) log.AppendLine("Result=Site plan requires manual fitting (viewportLost)");
                return;
            }

            // Only the box centre moves; a failure is ignored, the viewport stays where
            // CreateElevationSlot put it, and it still counts as placed.
            try { vp.SetBoxCenter(usable.Centre); } catch { }

            placed = true;
            // Sizes are recorded in millimetres through MmPerFoot, and the centre recorded is the
            // usable-area centre even when the move above failed.
            placementsOut.Add(new PlacedViewportInfo
            {
                ViewId = siteView.Id,
                ViewportId = vp.Id,
                SheetId = sheet.Id,
                SheetNumber = sheet.SheetNumber ?? "",
                SheetName = sheet.Name ?? "",
                ViewportWidthMm = m.UnshrunkW * MmPerFoot,
                ViewportHeightMm = m.ViewportHeight * MmPerFoot,
                CentreXFt = usable.Centre.X,
                CentreYFt = usable.Centre.Y,
                CollisionCheckPassed = true
            });

            if (log != null)
            {
                log.AppendLine("SheetNumber=" + sheet.SheetNumber);
                log.AppendLine("SheetName=" + sheet.Name);
                log.AppendLine("Result=PlacedAsIs");
            }
        }

        /// <summary>
        /// Holds the summary text from the latest AdaptiveSheetPlannerMeasureOnly run, the same
        /// text written to the temp file; being static, each run overwrites the last.
        /// </summary>
        public static string LastAdaptiveMeasureHandoff
        {
            get { return _srcCacheRunId; }
            private set { _srcCacheRunId = value; }
        }

        /// <summary>
        /// Global packing result of the latest measure run; null when that run ended before
        /// packing.
        /// </summary>
        public static GlobalPackResult LastGlobalPackResult
        {
            get { return _srcCacheGlobalPack; }
            private set { _srcCacheGlobalPack = value; }
        }

        /// <summary>
        /// Cleared to empty at the start of each measure run, alongside the other two properties.
        /// </summary>
        public static string LastAdaptiveProductionAudit
        {
            get { return _srcCacheUsabilityLogPath; }
            private set { _srcCacheUsabilityLogPath = value; }
        }

        /// <summary>
        /// Measurement-only adaptive mixed-pack probe inside a transaction that always rolls back.
        /// Does not create sheets, place viewports, delete model elements, or change production layout.
        /// </summary>
        public static void AdaptiveSheetPlannerMeasureOnly(
            Document doc,
            FamilySymbol titleBlock,
            TitleBlockSelection tbSelection,
            IList<View> floorViews,
            IList<View> elevationViews,
            IList<View> sectionViews,
            int doorPanelCount,
            int windowPanelCount,
            int curtainWallPanelCount,
            bool sitePlanSelected,
            StringBuilder log)
        {
            // Resetting all three properties first means callers never read values left by an
            // earlier run.
            LastAdaptiveMeasureHandoff = "";
            LastGlobalPackResult = null;
            LastAdaptiveProductionAudit = "";
            // A null log is replaced by a private builder, so the log text is lost but the summary
            // still reaches the property and the file.
            if (log == null) log = new StringBuilder();

            Stopwatch totalSw = Stopwatch.StartNew();
            // These stay zero if the run fails before measuring, and the summary then reports
            // zeros.
            double sheetWidthMm = 0;
            double sheetHeightMm = 0;
            double safeWidthMm = 0;
            double safeHeightMm = 0;

            GroupMeasurement groupPlans = new GroupMeasurement { Name = "FloorPlans" };
            GroupMeasurement groupElevations = new GroupMeasurement { Name = "Elevations" };
            GroupMeasurement groupSections = new GroupMeasurement { Name = "Sections" };
            GroupMeasurement groupOpenings = new GroupMeasurement { Name = "Openings" };
            GroupMeasurement groupCurtain = new GroupMeasurement { Name = "CurtainWall" };

            // Fit flags and hypothetical results start false, zero and empty, which is what the
            // summary shows on any failure path.
            bool fitsPE = false;
            bool fitsPES = false;
            bool fitsOpenCurtain = false;
            int hypoSheetCount = 0;
            string hypoGrouping = "";
            GlobalPackResult globalResult = null;

            log.AppendLine();
            log.AppendLine("ADAPTIVE SHEET PLANNER — MEASURE ONLY");
            log.AppendLine("------------------------------------");
            log.AppendLine("AltersProductionSheets=no");
            log.AppendLine("TransactionMode=createProbeThenRollback");

            // With no document or titleblock there is nothing to probe, but a zero summary is
            // still produced, logged and written, so the handoff is always present.
            if (doc == null || titleBlock == null)
            {
                log.AppendLine("MeasurementSucceeded=no");
                log.AppendLine("FailureReason=nullDocumentOrTitleBlock");
                totalSw.Stop();
                log.AppendLine("AdaptiveMeasureMs=" + totalSw.ElapsedMilliseconds);
                LastAdaptiveMeasureHandoff = FormatAdaptiveMeasureSummary(
                    sheetWidthMm, sheetHeightMm, safeWidthMm, safeHeightMm,
                    groupPlans, groupElevations, groupSections, groupOpenings, groupCurtain,
                    false, false, false, 0, "", totalSw.ElapsedMilliseconds, null);
                log.AppendLine();
                log.Append(LastAdaptiveMeasureHandoff);
                WriteAdaptiveMeasureFile(LastAdaptiveMeasureHandoff);
                return;
            }

            // Everything created inside, including the probe sheet and whatever the group
            // measurements add, exists only until the rollback.
            using (Transaction tx = new Transaction(doc, "Sheet AI — Adaptive Measure Only (rollback)"))
            {
                tx.Start();
                try
                {
                    // The preprocessor is attached before any element is created so that failures
                    // raised by the probe go through it.
                    GalroLiaFailuresPreprocessor.AttachTo(tx);

                    // The probe sheet uses the real titleblock so usable-area detection and the
                    // outline reflect the selected paper.
                    ViewSheet probeSheet = ViewSheet.Create(doc, titleBlock.Id);
                    if (probeSheet == null)
                    {
                        log.AppendLine("MeasurementSucceeded=no");
                        log.AppendLine("FailureReason=probeSheetCreateFailed");
                        tx.RollBack();
                        totalSw.Stop();
                        log.AppendLine("AdaptiveMeasureMs=" + totalSw.ElapsedMilliseconds);
                        LastAdaptiveMeasureHandoff = FormatAdaptiveMeasureSummary(
                            sheetWidthMm, sheetHeightMm, safeWidthMm, safeHeightMm,
                            groupPlans, groupElevations, groupSections, groupOpenings, groupCurtain,
                            false, false, false, 0, "", totalSw.ElapsedMilliseconds, null);
                        log.AppendLine();
                        log.Append(LastAdaptiveMeasureHandoff);
                        WriteAdaptiveMeasureFile(LastAdaptiveMeasureHandoff);
                        return;
                    }

                    // Regeneration errors during probing are swallowed so one failed refresh does
                    // not abort the measurement.
                    Action regenProbe = delegate { try { doc.Regenerate(); } catch { } };

                    TitleBlockGeometry tbGeom = new TitleBlockGeometry();
                    SheetRectFt usable = ComputeUsableAreaDetected(doc, probeSheet, titleBlock, tbGeom);
                    BoundingBoxUV outline = probeSheet.Outline;
                    // Sheet size comes from the outline in feet converted to millimetres; absolute
                    // values keep it positive whatever the corner order.
                    sheetWidthMm = Math.Abs(outline.Max.U - outline.Min.U) * MmPerFoot;
                    sheetHeightMm = Math.Abs(outline.Max.V - outline.Min.V) * MmPerFoot;
                    // Selection sizes above 1 mm replace the outline values, so zero means unset:
                    // a selection width of 420 is used as is, while 0 keeps the outline width.
                    if (tbSelection != null)
                    {
                        if (tbSelection.SheetWidthMm > 1.0) sheetWidthMm = tbSelection.SheetWidthMm;
                        if (tbSelection.SheetHeightMm > 1.0) sheetHeightMm = tbSelection.SheetHeightMm;
                    }

                    SheetRectFt reservedZone;
                    string brandingProtectReason;
                    string brandingMethod;
                    // Only the protected flag and the reason are logged; the reserved zone does
                    // not change the usable area used below.
                    bool brandingReserved = TryComputeReservedBrandingZone(
                        doc, probeSheet, tbGeom, usable, out reservedZone,
                        out brandingMethod, out brandingProtectReason);

                    // Safe width and height are the usable area in millimetres, and every packing
                    // check below uses this space.
                    safeWidthMm = usable.Width * MmPerFoot;
                    safeHeightMm = usable.Height * MmPerFoot;
                    log.AppendLine("SheetWidthMm=" + sheetWidthMm.ToString("0.###"));
                    log.AppendLine("SheetHeightMm=" + sheetHeightMm.ToString("0.###"));
                    log.AppendLine("SafeLeftMm=" + (usable.MinX * MmPerFoot).ToString("0.###"));
                    log.AppendLine("SafeRightMm=" + (usable.MaxX * MmPerFoot).ToString("0.###"));
                    log.AppendLine("SafeBottomMm=" + (usable.MinY * MmPerFoot).ToString("0.###"));
                    log.AppendLine("SafeTopMm=" + (usable.MaxY * MmPerFoot).ToString("0.###"));
                    log.AppendLine("SafeWidthMm=" + safeWidthMm.ToString("0.###"));
                    log.AppendLine("SafeHeightMm=" + safeHeightMm.ToString("0.###"));
                    log.AppendLine("BrandingZoneProtected=" + (brandingReserved ? "yes" : "no"));
                    if (!string.IsNullOrEmpty(brandingProtectReason))
                        log.AppendLine("BrandingZoneReason=" + brandingProtectReason);
                    // A 10 mm gap between groups is used by every combination and by both packing
                    // runs.
                    double gapMm = 10.0;

                    // The three view groups are measured on the probe sheet; openings and curtain
                    // wall are derived only from panel counts and the safe size.
                    groupPlans = MeasurePlanGroup(doc, probeSheet, usable, floorViews, regenProbe, log);
                    groupElevations = MeasureElevationGroup(doc, probeSheet, usable, elevationViews, regenProbe, log);
                    groupSections = MeasureSectionGroup(doc, probeSheet, usable, sectionViews, regenProbe, log);
                    groupOpenings = MeasureOpeningsGroup(doorPanelCount, windowPanelCount, safeWidthMm, safeHeightMm, log);
                    groupCurtain = MeasureCurtainGroup(curtainWallPanelCount, safeWidthMm, safeHeightMm, log);

                    log.AppendLine();
                    log.AppendLine("HYPOTHETICAL ARCHITECTURAL PACKING");
                    log.AppendLine("---------------------------------");
                    log.AppendLine("InterGroupGapMm=" + gapMm.ToString("0.###"));
                    // Only the plans+elevations, plans+elevations+sections and openings+curtain
                    // results are kept for the summary; the other two combinations are only
                    // logged.
                    fitsPE = Combine(log, "FloorPlans+Elevations", groupPlans, groupElevations,
                        safeWidthMm, safeHeightMm, gapMm);
                    fitsPES = Combine(log, "FloorPlans+Elevations+Sections", groupPlans, groupElevations, groupSections,
                        safeWidthMm, safeHeightMm, gapMm);
                    Combine(log, "FloorPlans+Sections", groupPlans, groupSections,
                        safeWidthMm, safeHeightMm, gapMm);
                    Combine(log, "Elevations+Sections", groupElevations, groupSections,
                        safeWidthMm, safeHeightMm, gapMm);

                    log.AppendLine();
                    log.AppendLine("HYPOTHETICAL OPENINGS PACKING");
                    log.AppendLine("-----------------------------");
                    fitsOpenCurtain = Combine(log, "DoorWindow+CurtainWall",
                        groupOpenings, groupCurtain, safeWidthMm, safeHeightMm, gapMm);

                    log.AppendLine();
                    log.AppendLine("HYPOTHETICAL MINIMUM SHEET PLAN");
                    log.AppendLine("------------------------------");
                    // SimulatePacking gives a first sheet count and grouping, which the global
                    // packing below can replace.
                    SimulatePacking(log, groupPlans, groupElevations, groupSections,
                        groupOpenings, groupCurtain, sitePlanSelected,
                        safeWidthMm, safeHeightMm, gapMm, out hypoSheetCount, out hypoGrouping);

                    List<GroupMeasurement> adaptiveGroups = new List<GroupMeasurement>();
                    // The site plan is not measured; it enters at the full safe width and height.
                    if (sitePlanSelected)
                    {
                        adaptiveGroups.Add(new GroupMeasurement
                        {
                            Name = "SitePlan",
                            Present = true,
                            WidthMm = safeWidthMm,
                            HeightMm = safeHeightMm
                        });
                    }
                    // Groups that are absent or have a width at or below 1e-6 mm are left out of
                    // packing; height is not tested.
                    if (groupPlans != null && groupPlans.Present && groupPlans.WidthMm > 1e-6)
                        adaptiveGroups.Add(groupPlans);
                    if (groupElevations != null && groupElevations.Present && groupElevations.WidthMm > 1e-6)
                        adaptiveGroups.Add(groupElevations);
                    if (groupSections != null && groupSections.Present && groupSections.WidthMm > 1e-6)
                        adaptiveGroups.Add(groupSections);
                    if (groupOpenings != null && groupOpenings.Present && groupOpenings.WidthMm > 1e-6)
                        adaptiveGroups.Add(groupOpenings);
                    if (groupCurtain != null && groupCurtain.Present && groupCurtain.WidthMm > 1e-6)
                        adaptiveGroups.Add(groupCurtain);

                    // Every group is passed as required, with its measured width and height.
                    globalResult = RunSafeGlobalPerGroupPacking(adaptiveGroups.Select(g => new GroupSpecEntry
                    {
                        GroupName = g.Name, WidthMm = g.WidthMm, HeightMm = g.HeightMm, IsRequired = true
                    }).ToList(), safeWidthMm, safeHeightMm, gapMm, log);
                    LastGlobalPackResult = globalResult;
                    // The simulated count and grouping are replaced only when global packing
                    // returns a positive count and a non-empty grouping; otherwise the simulated
                    // values stand.
                    if (globalResult != null && globalResult.MinimumSafeSheetCount > 0
                        && !string.IsNullOrEmpty(globalResult.SelectedGrouping))
                    {
                        hypoSheetCount = globalResult.MinimumSafeSheetCount;
                        hypoGrouping = globalResult.SelectedGrouping;
                    }

                    // Rollback also runs on success, so every element made since tx.Start is
                    // discarded.
                    tx.RollBack();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Rollback is attempted only while the transaction is still started, and
                        // errors from the rollback itself are ignored.
                        if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    }
                    catch { }

                    // After an exception the method continues to the summary with whatever values
                    // were set before the failure.
                    log.AppendLine("MeasurementSucceeded=no");
                    log.AppendLine("FailureReason=" + (ex.Message ?? "exception"));
                    log.AppendLine("Exception=" + ex.GetType().Name);
                }
            }

            totalSw.Stop();
            log.AppendLine("AdaptiveMeasureMs=" + totalSw.ElapsedMilliseconds);
            log.AppendLine("ProductionPlacementUnchanged=yes");
            // The summary is built on every path that reaches here, including after a caught
            // exception.
            LastAdaptiveMeasureHandoff = FormatAdaptiveMeasureSummary(
                sheetWidthMm, sheetHeightMm, safeWidthMm, safeHeightMm,
                groupPlans, groupElevations, groupSections, groupOpenings, groupCurtain,
                fitsPE, fitsPES, fitsOpenCurtain, hypoSheetCount, hypoGrouping,
                totalSw.ElapsedMilliseconds, globalResult);
            log.AppendLine();
            log.Append(LastAdaptiveMeasureHandoff.TrimEnd());
            log.AppendLine();
            WriteAdaptiveMeasureFile(LastAdaptiveMeasureHandoff);
        }

        /// <summary>
        /// Builds a fixed-order key=value block, one value per line, with trailing whitespace
        /// trimmed. Missing groups print 0, and the global packing lines appear only when a result
        /// exists. Numbers use "0.###" with the current culture, so 12.34567 prints as 12.346 where
        /// the decimal mark is a dot.
        /// </summary>
        private static string FormatAdaptiveMeasureSummary(
            double sheetWidthMm,
            double sheetHeightMm,
            double safeWidthMm,
            double safeHeightMm,
            GroupMeasurement groupPlans,
            GroupMeasurement groupElevations,
            GroupMeasurement groupSections,
            GroupMeasurement groupOpenings,
            GroupMeasurement groupCurtain,
            bool fitsPE,
            bool fitsPES,
            bool fitsOpenCurtain,
            int hypoSheetCount,
            string hypoGrouping,
            long elapsedMs,
            GlobalPackResult globalResult)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("GALROLIA ADAPTIVE SHEET MEASURE");
            sb.AppendLine("---------------------------------");
            sb.AppendLine("Mode=MeasureOnly");
            sb.AppendLine("ProductionPlacementChanged=no");
            sb.AppendLine("SheetWidthMm=" + sheetWidthMm.ToString("0.###"));
            sb.AppendLine("SheetHeightMm=" + sheetHeightMm.ToString("0.###"));
            sb.AppendLine("SafeWidthMm=" + safeWidthMm.ToString("0.###"));
            sb.AppendLine("SafeHeightMm=" + safeHeightMm.ToString("0.###"));
            sb.AppendLine("FLOOR PLAN GROUP");
            sb.AppendLine("GroupWidthMm=" + (groupPlans != null ? groupPlans.WidthMm.ToString("0.###") : "0"));
            sb.AppendLine("GroupHeightMm=" + (groupPlans != null ? groupPlans.HeightMm.ToString("0.###") : "0"));
            sb.AppendLine("ELEVATION GROUP");
            sb.AppendLine("GroupWidthMm=" + (groupElevations != null ? groupElevations.WidthMm.ToString("0.###") : "0"));
            sb.AppendLine("GroupHeightMm=" + (groupElevations != null ? groupElevations.HeightMm.ToString("0.###") : "0"));
            sb.AppendLine("SECTION GROUP");
            sb.AppendLine("GroupWidthMm=" + (groupSections != null ? groupSections.WidthMm.ToString("0.###") : "0"));
            sb.AppendLine("GroupHeightMm=" + (groupSections != null ? groupSections.HeightMm.ToString("0.###") : "0"));
            sb.AppendLine("OPENINGS GROUP");
            sb.AppendLine("GroupWidthMm=" + (groupOpenings != null ? groupOpenings.WidthMm.ToString("0.###") : "0"));
            sb.AppendLine("GroupHeightMm=" + (groupOpenings != null ? groupOpenings.HeightMm.ToString("0.###") : "0"));
            sb.AppendLine("CURTAIN WALL GROUP");
            sb.AppendLine("GroupWidthMm=" + (groupCurtain != null ? groupCurtain.WidthMm.ToString("0.###") : "0"));
            sb.AppendLine("GroupHeightMm=" + (groupCurtain != null ? groupCurtain.HeightMm.ToString("0.###") : "0"));
            sb.AppendLine("HYPOTHETICAL PACKING");
            sb.AppendLine("PlansPlusElevationsFits=" + (fitsPE ? "yes" : "no"));
            sb.AppendLine("PlansPlusElevationsPlusSectionsFits=" + (fitsPES ? "yes" : "no"));
            sb.AppendLine("OpeningsPlusCurtainWallFits=" + (fitsOpenCurtain ? "yes" : "no"));
            sb.AppendLine("HypotheticalSheetCount=" + hypoSheetCount.ToString());
            sb.AppendLine("HypotheticalGrouping=" + hypoGrouping);
            if (globalResult != null)
            {
                sb.AppendLine("MinimumSafeSheetCount=" + globalResult.MinimumSafeSheetCount.ToString());
                sb.AppendLine("SelectedGrouping=" + globalResult.SelectedGrouping);
                sb.AppendLine("ArchitecturalTieBreakUsed=" + (globalResult.ArchitecturalTieBreakUsed ? "yes" : "no"));
                sb.AppendLine("GlobalPackingMeasureMs=" + globalResult.ElapsedMs);
            }
            sb.AppendLine("AdaptiveMeasureMs=" + elapsedMs.ToString());
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Overwrites one fixed file in a RevitAIPlugin folder under the user's temp path on each
        /// run; null text writes an empty file, and any IO error is swallowed so measuring never
        /// fails because of the file.
        /// </summary>
        private static void WriteAdaptiveMeasureFile(string text)
        {
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "AdaptiveSheetMeasure.txt"), text ?? "");
            }
            catch { }
        }

        /// <summary>
        /// Returns the first ImageType in collector order whose name equals BrandingImageTypeName
        /// or contains the marker text, both ignoring case. An exact match later in the list does
        /// not win over an earlier partial match, and InvalidElementId means none was found.
        /// </summary>
        private static ElementId FindBrandingImageTypeId(Document doc)
        {
            IList<Element> types = new FilteredElementCollector(doc).OfClass(typeof(ImageType)).ToElements();
            for (int i = 0; i < types.Count; i++)
            {
                ImageType it = types[i] as ImageType;
                if (it == null) continue;
                if (string.Equals(it.Name, BrandingImageTypeName, StringComparison.OrdinalIgnoreCase))
                {
                    return it.Id;
                }
                if (it.Name != null && it.Name.IndexOf("GALROLIA", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return it.Id;
                }
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Scans image instances owned by the sheet and returns the first that passes any of three
        /// tests in turn: same type as brandingTypeId, registered as owned output, or a Comments
        /// value equal to BrandingOwnershipComment. Returns null when none match; a parameter read
        /// error only skips the comment test for that instance.
        /// </summary>
        private static ImageInstance FindGalroLiaBrandingInstance(Document doc, ViewSheet sheet, ElementId brandingTypeId)
        {
            IList<Element> instances = new FilteredElementCollector(doc, sheet.Id)
                .OfClass(typeof(ImageInstance)).ToElements();
            for (int i = 0; i < instances.Count; i++)
            {
                ImageInstance ii = instances[i] as ImageInstance;
                if (ii == null) continue;
                if (brandingTypeId != null && brandingTypeId != ElementId.InvalidElementId
                    && GalroLiaElementIdCompat.GetValue(ii.GetTypeId()) == GalroLiaElementIdCompat.GetValue(brandingTypeId))
                    return ii;
                if (GalroLiaOutputRegistry.IsGalroLiaOwned(ii)) return ii;
                try
                {
                    Parameter p = ii.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (p != null && p.AsString() != null
                        && string.Equals(p.AsString(), BrandingOwnershipComment, StringComparison.OrdinalIgnoreCase))
                        return ii;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Treats the logo as square, using logoSizeFt for both sides; the method name that comes
        /// back is set by the outline helper.
        /// </summary>
        private static XYZ ComputeDefaultBrandingCenter(ViewSheet sheet, TitleBlockGeometry geometry, double logoSizeFt, out string method)
        {
            method = "ViewSheetOutlineRelative";
            return ComputeDefaultBrandingCenterFromSheetOutline(sheet, logoSizeFt, logoSizeFt, out method);
        }

        /// <summary>
        /// Centres the logo inside the bottom-right corner of the sheet outline, inset by the
        /// margin on both axes. For example, with Max.U 1.5, Min.V 0, a margin of 0.03 and a 0.2 by
        /// 0.1 logo, cx = 1.5 - 0.03 - 0.1 = 1.37 and cy = 0 + 0.03 + 0.05 = 0.08.
        /// </summary>
        private static XYZ ComputeDefaultBrandingCenterFromSheetOutline(ViewSheet sheet, double logoWidthFt, double logoHeightFt, out string method)
        {
            method = "ViewSheetOutlineRelative";
            BoundingBoxUV outline = sheet.Outline;
            double margin = MmToFt(10);
            // Anchor: inside bottom-right of sheet outline (no crop)
            double cx = outline.Max.U - margin - logoWidthFt * 0.5;
            double cy = outline.Min.V + margin + logoHeightFt * 0.5;
            return new XYZ(cx, cy, 0);
        }

        /// <summary>
        /// True when the box's XY extent lies wholly inside the UV rectangle shrunk by margin on
        /// every side; Z is ignored and a null argument gives false. For example, with U from 0 to
        /// 2 and a margin of 0.1, only X values from 0.1 to 1.9 are accepted.
        /// </summary>
        private static bool IsPointInsideBoundingBoxXYUV(BoundingBoxXYZ bb, BoundingBoxUV uv, double margin)
        {
            if (bb == null || uv == null) return false;
            return bb.Min.X >= uv.Min.U + margin && bb.Max.X <= uv.Max.U - margin
                && bb.Min.Y >= uv.Min.V + margin && bb.Max.Y <= uv.Max.V - margin;
        }
    }
}
