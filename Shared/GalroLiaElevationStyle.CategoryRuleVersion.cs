/*
 * Switches elevation views between a Standard look and a shaded Presentation look, and records on
 * each view which style is current along with a text snapshot of its Standard settings. ApplyStyle
 * is the entry point. On the first move to Presentation it captures a baseline through
 * CaptureBaseline and stores it in an extensible-storage entity on the view.
 * ApplyPresentationSettings then sets display style, shadows, silhouettes, depth cueing,
 * per-category overrides from PresentationPolicy, and a ground detail line. Going back to Standard
 * replays the baseline through RestoreStandardBaseline and deletes the ground line. Model changes
 * need a transaction that is already open, which ApplyStyleToAllGalroLiaElevations supplies around
 * its loop, and each call appends a key=value report to the log and to a trace file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// GalroLia — Elevation Style V2: apply a Standard or Presentation
    /// (shaded + visibility) graphic style to GalroLia elevation views. Also hosts the
    /// Presentation ground datum detail line.
    /// </summary>
    public static partial class GalroLiaElevationStyle
    {
        /// <summary>
        /// NormalizeStyle compares style names case-insensitively, and any value other than
        /// Presentation resolves to Standard.
        /// </summary>
        public const string StyleStandard = "Standard";
        public const string StylePresentation = "Presentation";
        public const string DefaultStyle = StyleStandard;
        /// <summary>
        /// Written as a StyleVersion= header into the baseline blob by CaptureBaseline and
        /// PersistStyleState; TryReadState reports a storage version of 2 when it finds that header
        /// with this value.
        /// </summary>
        public const int PresentationVersion = 2;

        /// <summary>
        /// Stored as the ground detail line's comment. FindGroundDetailLine matches on it
        /// case-insensitively to find, replace or delete the line, so changing this text leaves
        /// lines already in documents unrecognised.
        /// </summary>
        public const string GroundLineComment = "GALROLIA_ELEV_PRES_GROUND_V1";
        /// <summary>
        /// Extension past the model extents on each side of the ground line;
        /// EnsureGroundDatumDetailLines converts it to feet.
        /// </summary>
        public const double GroundOverhangMm = 750.0;
        /// <summary>
        /// Surface transparency percentages for the Glazing and Context rules; GlazingTransparency
        /// is also reused as the depth-cueing fade value.
        /// </summary>
        public const int GlazingTransparency = 35;
        public const int ContextTransparency = 40;
        /// <summary>
        /// Values set on the view in Presentation; the shadow value is also written to
        /// AmbientShadowParameter when that parameter is writable.
        /// </summary>
        public const int PresentationShadowIntensity = 30;
        public const int PresentationSunlightIntensity = 85;
        /// <summary>
        /// Solid fill colour for glazing surfaces; the report also logs it as R,G,B text.
        /// </summary>
        public const byte GlassColorR = 190;
        public const byte GlassColorG = 205;
        public const byte GlassColorB = 210;

        // Extensible storage
        private static readonly Guid SchemaGuid = new Guid("A7E5C1D2-3B4F-4A91-9E08-6C2D1F0A5B73");
        /// <summary>
        /// GetOrCreateStateSchema returns any schema already registered under SchemaGuid unchanged,
        /// so these field names must match the ones that schema was first built with.
        /// </summary>
        private const string SchemaName = "GalroLiaElevationPresentationState";
        private const string FieldCurrentStyle = "CurrentStyle";
        private const string FieldBaselineBlob = "BaselineBlob";
        private const string FieldBaselineStored = "BaselineStored";

        /// <summary>
        /// Read and written as an integer, both in the baseline under the SsIntensity key and in
        /// Presentation; it is used only when the view exposes it and it is not read-only.
        /// </summary>
        private const BuiltInParameter AmbientShadowParameter = (BuiltInParameter)(-1005134);

        /// <summary>Identifies a GalroLia-created elevation by its name or its output registry entry.</summary>
        public static bool IsGalroLiaElevation(View view)
        {
            // Only non-null elevation views qualify; any other view type is rejected before the
            // name or registry lookups.
            if (view == null) return false;
            if (view.ViewType != ViewType.Elevation) return false;

            // A view counts as GalroLia-owned either by its name or by a registry entry whose name
            // reads Elevation, compared case-insensitively.
            if (GalroLiaOutputRegistry.IsCdElevationName(view.Name))
                return true;

            string paramName;
            string paramValue;
            if (GalroLiaOutputRegistry.TryRead(view, out paramName, out paramValue))
            {
                if (string.Equals(paramName, "Elevation", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public static string GetCurrentStyle(View view)
        {
            string style;
            string blob;
            bool stored;
            int version;
            // Falls back to Standard when the view has no valid state entity, when the read fails,
            // or when the stored style is empty, so callers never get an empty style.
            if (TryReadState(view, out style, out blob, out stored, out version))
            {
                return string.IsNullOrEmpty(style) ? StyleStandard : style;
            }
            return StyleStandard;
        }

        public static string ApplyStyle(Document doc, View view, string requestedStyle, StringBuilder log)
        {
            // A single stopwatch covers the whole call; its elapsed time is logged under two keys
            // at the end.
            Stopwatch total = Stopwatch.StartNew();
            // With a null log a private builder is used, so the report still reaches the returned
            // string and the trace file.
            StringBuilder sb = log ?? new StringBuilder();
            // A missing document or view returns only the failure line; nothing is written to the
            // trace file in that case.
            if (doc == null || view == null)
            {
                sb.AppendLine("Result=FailedNoView");
                return sb.ToString();
            }

            // Any value other than Presentation, including null, becomes Standard.
            string normalized = NormalizeStyle(requestedStyle);
            // Read before any change, so both the report and the branch below see the style stored
            // by the previous call.
            string previous = GetCurrentStyle(view);
            string displayBefore = "";
            // DisplayStyle reads are wrapped so that a failure here cannot stop the style switch.
            try { displayBefore = view.DisplayStyle.ToString(); } catch { }

            sb.AppendLine("GALROLIA ELEVATION PRESENTATION V3 LITE");
            sb.AppendLine("------------------------------------------");
            sb.AppendLine("ViewId=" + GalroLiaElementIdCompat.GetValue(view.Id));
            sb.AppendLine("ViewName=" + view.Name);
            sb.AppendLine("RequestedStyle=" + normalized);
            sb.AppendLine("PreviousStyle=" + previous);
            sb.AppendLine("DisplayStyleBefore=" + displayBefore);
            // Lists every DisplayStyle name the loaded API defines, for the report.
            sb.AppendLine("SupportedDisplayStyles=" + string.Join(",", Enum.GetNames(typeof(DisplayStyle))));

            try
            {
                if (string.Equals(normalized, StyleStandard, StringComparison.OrdinalIgnoreCase))
                {
                    // Replays the stored baseline, then rewrites the state with the same blob and
                    // flag so the baseline survives for the next switch to Presentation.
                    RestoreStandardBaseline(doc, view, sb);
                    PersistStyleState(view, StyleStandard, PreservePersistedBaseline(view), HasStoredBaseline(view), PresentationVersion);
                    sb.AppendLine("Result=StandardRestored");
                }
                else
                {
                    // Three cases. Already in Presentation with a baseline: reset to Standard
                    // first so the new settings do not stack on the old ones. No baseline yet:
                    // capture one now. A baseline kept from an earlier round trip: reuse it.
                    bool hadBaseline = HasStoredBaseline(view);
                    if (hadBaseline && string.Equals(previous, StylePresentation, StringComparison.OrdinalIgnoreCase))
                    {
                        RestoreStandardBaseline(doc, view, sb);
                        sb.AppendLine("V1PresentationClearedBeforeV2=yes");
                        sb.AppendLine("BaselineStored=yes");
                        sb.AppendLine("BaselineReuse=yes");
                    }
                    else if (!hadBaseline)
                    {
                        // First transition from Standard: capture the Standard baseline once so the
                        // 2x2 matrix can round-trip. Never re-captured after this point.
                        string captured = CaptureBaseline(doc, view);
                        // Capture runs before ApplyPresentationSettings changes anything, so the
                        // blob holds the Standard state. It is persisted right away so the
                        // PersistStyleState call below can read it back.
                        PersistStyleState(view, StylePresentation, captured, true, PresentationVersion);
                        sb.AppendLine("BaselineStored=yes");
                    }
                    else
                    {
                        sb.AppendLine("BaselineStored=yes");
                        sb.AppendLine("BaselineReuse=yes");
                    }

                    ApplyPresentationSettings(doc, view, sb);
                    // Re-reads the stored blob instead of passing the captured text, so all three
                    // branches persist the same way. HasStoredBaseline later also requires that
                    // blob to be non-empty.
                    PersistStyleState(view, StylePresentation, PreservePersistedBaseline(view), true, PresentationVersion);
                    sb.AppendLine("Result=PresentationV3LiteApplied");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the switch is reported here rather than thrown; changes made
                // before it are not undone by this method.
                sb.AppendLine("Result=Failed");
                sb.AppendLine("Exception=" + ex.Message);
            }

            string displayAfter = "";
            // Read again after the switch to report the final display style.
            try { displayAfter = view.DisplayStyle.ToString(); } catch { }
            sb.AppendLine("DisplayStyleAfter=" + displayAfter);
            sb.AppendLine("PresentationDisplayStyleSelected=" + displayAfter);
            total.Stop();
            sb.AppendLine("PresentationApplyMs=" + total.ElapsedMilliseconds.ToString());
            sb.AppendLine("ElevationStyleTotalMs=" + total.ElapsedMilliseconds.ToString());
            // Appended to the trace file with a timestamp; the same text is returned to the
            // caller.
            WriteTraceFile(sb.ToString());
            return sb.ToString();
        }

        /// <summary>Applies the style to every GalroLia-owned elevation in the document.</summary>
        public static int ApplyStyleToAllGalroLiaElevations(Document doc, string requestedStyle, StringBuilder log)
        {
            int applied = 0;
            // A null document yields zero without collecting anything.
            if (doc == null) return 0;

            // Targets are collected into a list first and only then changed, inside a single
            // transaction.
            List<View> targets = new List<View>();
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            foreach (View view in collector.OfClass(typeof(View)).Cast<View>())
            {
                // View templates are skipped; only views that IsGalroLiaElevation accepts are
                // styled.
                if (view == null || view.IsTemplate) continue;
                if (IsGalroLiaElevation(view)) targets.Add(view);
            }

            // One transaction covers the whole batch, so it commits together. ApplyStyle reports
            // most failures in the log rather than throwing, so one bad view does not stop the
            // loop.
            using (Transaction tx = new Transaction(doc, "GalroLia — Elevation Style V2"))
            {
                tx.Start();
                for (int i = 0; i < targets.Count; i++)
                {
                    ApplyStyle(doc, targets[i], requestedStyle, log);
                    // Counts every view attempted, including views whose report ends with
                    // Result=Failed.
                    applied++;
                }
                tx.Commit();
            }

            return applied;
        }

        private static string NormalizeStyle(string requestedStyle)
        {
            if (string.Equals(requestedStyle, StylePresentation, StringComparison.OrdinalIgnoreCase))
                return StylePresentation;
            return StyleStandard;
        }

        /// <summary>
        /// Applies the Presentation look in phases: display style, detail level, shadows and
        /// sunlight, silhouettes, depth cueing, per-category overrides, forced datums, then the
        /// ground line. Each phase is wrapped so an unsupported setting is skipped and reported
        /// without aborting the rest.
        /// </summary>
        private static void ApplyPresentationSettings(Document doc, View view, StringBuilder sb)
        {
            // Phase 1: ShadingWithEdges + SilhouetteEdges (true "shaded + visibility" look)
            DisplayStyle displayUsed = DisplayStyle.ShadingWithEdges;
            try
            {
                if (view.CanModifyDisplayStyle())
                {
                    view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }
                else
                {
                    view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }
            }
            catch
            {
                // If ShadingWithEdges is refused, plain Shading is tried; if that also fails, the
                // view's current style is what gets reported.
                try
                {
                    view.DisplayStyle = DisplayStyle.Shading;
                    displayUsed = DisplayStyle.Shading;
                }
                catch
                {
                    displayUsed = view.DisplayStyle;
                }
            }
            // Logs the style actually reached, which can differ from ShadingWithEdges after a
            // fallback.
            sb.AppendLine("PresentationDisplayStyleSelected=" + displayUsed.ToString());

            // Sets Fine detail level without reporting it.
            try { view.DetailLevel = ViewDetailLevel.Fine; } catch { }

            bool shadowsSupported = true;
            bool shadowsEnabled = false;
            bool ambientShadowsSupported = false;
            bool ambientShadowsEnabled = false;
            bool sunSettingsChanged = false;
            try
            {
                // Before and after values go into the report; shadows count as enabled only when
                // the view reads back a positive intensity.
                int beforeShadow = view.ShadowIntensity;
                view.ShadowIntensity = PresentationShadowIntensity;
                shadowsEnabled = view.ShadowIntensity > 0;
                sb.AppendLine("ShadowIntensityBefore=" + beforeShadow.ToString());
                sb.AppendLine("ShadowIntensityAfter=" + view.ShadowIntensity.ToString());
                sb.AppendLine("ShadowIntensity=" + view.ShadowIntensity.ToString());
            }
            catch
            {
                // Any failure reading or writing ShadowIntensity marks shadows as unsupported.
                shadowsSupported = false;
            }
            try
            {
                // The ambient parameter receives the same intensity as the view's shadows, but
                // only when the parameter exists and is writable.
                Parameter ambientParam = view.get_Parameter(AmbientShadowParameter);
                if (ambientParam != null && !ambientParam.IsReadOnly)
                {
                    ambientShadowsSupported = true;
                    ambientParam.Set(PresentationShadowIntensity);
                    ambientShadowsEnabled = true;
                }
            }
            catch { }
            try
            {
                int beforeSun = view.SunlightIntensity;
                view.SunlightIntensity = PresentationSunlightIntensity;
                sb.AppendLine("SunlightIntensityBefore=" + beforeSun.ToString());
                sb.AppendLine("SunlightIntensityAfter=" + view.SunlightIntensity.ToString());
                sb.AppendLine("SunlightIntensity=" + view.SunlightIntensity.ToString());
            }
            catch { }
            try
            {
                // Sun settings are only read for the report; nothing on them is changed.
                SunAndShadowSettings sunSettings = view.SunAndShadowSettings;
                if (sunSettings != null)
                {
                    sb.AppendLine("SunAndShadowType=" + sunSettings.SunAndShadowType.ToString());
                    sunSettingsChanged = false;
                }
            }
            catch { }

            sb.AppendLine("ShadowsSupported=" + (shadowsSupported ? "yes" : "no"));
            sb.AppendLine("ShadowsEnabled=" + (shadowsEnabled ? "yes" : "no"));
            sb.AppendLine("AmbientShadowsSupported=" + (ambientShadowsSupported ? "yes" : "no"));
            sb.AppendLine("AmbientShadowsEnabled=" + (ambientShadowsEnabled ? "yes" : "no"));
            sb.AppendLine("SunSettingsChanged=" + (sunSettingsChanged ? "yes" : "no"));
            sb.AppendLine("Method=View.ShadowIntensity+ShadingWithEdges");

            bool silhouetteSupported = false;
            bool silhouetteApplied = false;
            try
            {
                // Silhouettes are enabled on the display model, which is then written back with
                // SetViewDisplayModel.
                ViewDisplayModel displayModel = view.GetViewDisplayModel();
                if (displayModel != null)
                {
                    silhouetteSupported = true;
                    displayModel.EnableSilhouettes = true;
                    view.SetViewDisplayModel(displayModel);
                    silhouetteApplied = true;
                }
            }
            catch { }
            sb.AppendLine("SilhouetteSupported=" + (silhouetteSupported ? "yes" : "no"));
            sb.AppendLine("SilhouetteApplied=" + (silhouetteApplied ? "yes" : "no"));

            bool depthSupported = false;
            bool depthApplied = false;
            try
            {
                // Depth cueing is enabled with start and end percentages of 60 and 100 and a fade
                // of GlazingTransparency. The range and the fade are each wrapped, so if either
                // fails cueing is still enabled.
                if (view.CanUseDepthCueing())
                {
                    depthSupported = true;
                    ViewDisplayDepthCueing cueing = view.GetDepthCueing();
                    if (cueing != null)
                    {
                        cueing.EnableDepthCueing = true;
                        try { cueing.SetStartEndPercentages(60, 100); } catch { }
                        try { cueing.FadeTo = GlazingTransparency; } catch { }
                        view.SetDepthCueing(cueing);
                        depthApplied = true;
                    }
                }
            }
            catch { }
            sb.AppendLine("DepthCueingSupported=" + (depthSupported ? "yes" : "no"));
            sb.AppendLine("DepthCueingApplied=" + (depthApplied ? "yes" : "no"));

            bool wallsPrimary = false;
            bool roofsPrimary = false;
            bool levelsVisible = false;
            bool gridsVisible = false;
            bool plantingHalftone = false;
            bool entourageHalftone = false;
            bool siteVisible = false;
            bool furnitureHidden = false;
            int plantingCount = 0;
            int entourageCount = 0;
            int glassTransparencyApplied = 0;
            int curtainTransparencyApplied = 0;
            string glassColorText = "";
            string curtainColorText = "";

            // Looked up once for all Glazing rules. When no solid fill exists, glazing still gets
            // its line weight and transparency but no colour.
            ElementId pattern = ResolveSolidFillPattern(doc);
            for (int i = 0; i < PresentationPolicy.Length; i++)
            {
                PresentationCategoryRule rule = PresentationPolicy[i];
                // Rules whose category the document does not define are skipped.
                Category category = Category.GetCategory(doc, rule.Category);
                if (category == null) continue;

                // Hide rules only hide the category and never set overrides; hidden furniture is
                // tracked for the report.
                if (rule.Mode == PresentationCategoryMode.Hide)
                {
                    try
                    {
                        if (view.CanCategoryBeHidden(category.Id))
                        {
                            view.SetCategoryHidden(category.Id, true);
                            if (rule.Category == BuiltInCategory.OST_Furniture || rule.Category == BuiltInCategory.OST_FurnitureSystems)
                                furnitureHidden = true;
                        }
                    }
                    catch { }
                    continue;
                }

                try
                {
                    // Every non-Hide category is un-hidden first, so its overrides show even if
                    // the Standard view had hidden it.
                    if (view.CanCategoryBeHidden(category.Id))
                    {
                        view.SetCategoryHidden(category.Id, false);
                    }
                }
                catch { }

                try
                {
                    // A fresh OverrideGraphicSettings replaces any existing override on the
                    // category; the previous values survive only in the captured baseline.
                    OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                    // A LineWeight of zero or below sets no projection weight override.
                    if (rule.LineWeight > 0) ogs.SetProjectionLineWeight(rule.LineWeight);

                    int transparency = rule.Transparency;
                    // Glazing fills both the foreground and background surface patterns with the
                    // same solid colour.
                    if (rule.Mode == PresentationCategoryMode.Glazing && pattern != null && pattern != ElementId.InvalidElementId)
                    {
                        Color glassColor = new Color(GlassColorR, GlassColorG, GlassColorB);
                        ogs.SetSurfaceForegroundPatternId(pattern);
                        ogs.SetSurfaceForegroundPatternColor(glassColor);
                        ogs.SetSurfaceBackgroundPatternId(pattern);
                        ogs.SetSurfaceBackgroundPatternColor(glassColor);
                        string colorText = GlassColorR.ToString() + "," + GlassColorG.ToString() + "," + GlassColorB.ToString();
                        if (rule.Category == BuiltInCategory.OST_Windows) glassColorText = colorText;
                        if (rule.Category == BuiltInCategory.OST_CurtainWallPanels) curtainColorText = colorText;
                    }
                    // A transparency of 0 is not set, so Primary and Datum rules, and the
                    // topography and site rules, leave surface transparency alone.
                    if (transparency > 0) ogs.SetSurfaceTransparency(transparency);
                    if (rule.Halftone) ogs.SetHalftone(true);
                    view.SetCategoryOverrides(category.Id, ogs);

                    // Report flags are set only after SetCategoryOverrides succeeds, so a failed
                    // override leaves its flag false.
                    if (rule.Category == BuiltInCategory.OST_Walls) wallsPrimary = true;
                    if (rule.Category == BuiltInCategory.OST_Roofs) roofsPrimary = true;
                    if (rule.Category == BuiltInCategory.OST_Levels) levelsVisible = true;
                    if (rule.Category == BuiltInCategory.OST_Grids) gridsVisible = true;
                    if (rule.Category == BuiltInCategory.OST_Windows) glassTransparencyApplied = rule.Transparency;
                    if (rule.Category == BuiltInCategory.OST_CurtainWallPanels) curtainTransparencyApplied = rule.Transparency;
                    if (rule.Category == BuiltInCategory.OST_Planting) plantingHalftone = rule.Halftone;
                    if (rule.Category == BuiltInCategory.OST_Entourage) entourageHalftone = rule.Halftone;
                    if (rule.Category == BuiltInCategory.OST_Topography || rule.Category == BuiltInCategory.OST_Site) siteVisible = true;
                }
                catch { }
            }

            // Levels and grids are un-hidden again and checked; the OR keeps a true from the
            // policy loop if this check fails.
            levelsVisible |= ForceCategoryVisible(doc, view, BuiltInCategory.OST_Levels);
            gridsVisible |= ForceCategoryVisible(doc, view, BuiltInCategory.OST_Grids);

            // Counts the non-type elements of the category that the view-scoped collector returns;
            // a failed query counts as zero.
            plantingCount = CountVisibleCategory(doc, view, BuiltInCategory.OST_Planting);
            entourageCount = CountVisibleCategory(doc, view, BuiltInCategory.OST_Entourage);
            // When no solid fill pattern was found, the report still shows the intended glass
            // colour.
            if (glassColorText.Length == 0)
            {
                glassColorText = GlassColorR.ToString() + "," + GlassColorG.ToString() + "," + GlassColorB.ToString();
            }
            if (curtainColorText.Length == 0)
            {
                curtainColorText = GlassColorR.ToString() + "," + GlassColorG.ToString() + "," + GlassColorB.ToString();
            }
            sb.AppendLine("WindowsGlassColor=" + glassColorText);
            sb.AppendLine("WindowsTransparency=" + glassTransparencyApplied.ToString());
            sb.AppendLine("CurtainPanelGlassColor=" + curtainColorText);
            sb.AppendLine("CurtainPanelTransparency=" + curtainTransparencyApplied.ToString());
            sb.AppendLine("DoorMaterialAuditPerformed=no");
            sb.AppendLine("LevelsVisible=" + (levelsVisible ? "yes" : "no"));
            sb.AppendLine("GridsVisible=" + (gridsVisible ? "yes" : "no"));
            sb.AppendLine("WallsPrimary=" + (wallsPrimary ? "yes" : "no"));
            sb.AppendLine("RoofsPrimary=" + (roofsPrimary ? "yes" : "no"));
            sb.AppendLine("PlantingCountVisible=" + plantingCount.ToString());
            sb.AppendLine("PlantingHalftoneApplied=" + (plantingHalftone ? "yes" : "no"));
            sb.AppendLine("EntourageCountVisible=" + entourageCount.ToString());
            sb.AppendLine("EntourageHalftoneApplied=" + (entourageHalftone ? "yes" : "no"));
            sb.AppendLine("SiteContextVisible=" + (siteVisible ? "yes" : "no"));
            sb.AppendLine("FurnitureHidden=" + (furnitureHidden ? "yes" : "no"));

            // Ground line is drawn muted when topography is visible in the view.
            string groundAction = "none";
            // With topography in the view, the ground line is drawn muted and a missing line
            // reports as skipped. Without topography it is drawn heavier and a missing line
            // reports as failed.
            if (plantingCount >= 0 && CountVisibleCategory(doc, view, BuiltInCategory.OST_Topography) > 0)
            {
                string groundSource;
                bool created;
                bool reused;
                EnsureGroundDatumDetailLines(doc, view, true, out groundSource, out created, out reused);
                // For example, a first run on a view with topography gives subtleCreated, and a
                // later run that replaces the tagged line gives subtleReused.
                groundAction = created ? "subtleCreated" : reused ? "subtleReused" : "skipped";
                sb.AppendLine("GroundDatumSource=" + groundSource);
            }
            else
            {
                string groundSource;
                bool created;
                bool reused;
                EnsureGroundDatumDetailLines(doc, view, false, out groundSource, out created, out reused);
                groundAction = created ? "created" : reused ? "reused" : "failed";
                sb.AppendLine("GroundDatumSource=" + groundSource);
            }
            sb.AppendLine("GroundLineAction=" + groundAction);
        }

        /// <summary>
        /// Un-hides the category where the view allows it and returns whether it ends up visible; a
        /// missing category or any exception returns false.
        /// </summary>
        private static bool ForceCategoryVisible(Document doc, View view, BuiltInCategory builtInCategory)
        {
            try
            {
                Category category = Category.GetCategory(doc, builtInCategory);
                if (category == null) return false;
                if (view.CanCategoryBeHidden(category.Id))
                    view.SetCategoryHidden(category.Id, false);
                return !view.GetCategoryHidden(category.Id);
            }
            catch
            {
                return false;
            }
        }

        private static int CountVisibleCategory(Document doc, View view, BuiltInCategory builtInCategory)
        {
            try
            {
                // Returns the element count, or 0 if the query throws.
                return new FilteredElementCollector(doc, view.Id).OfCategory(builtInCategory).WhereElementIsNotElementType().GetElementCount();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the first FillPatternElement in collector order whose pattern is a solid fill,
        /// or InvalidElementId when none is found or the search fails.
        /// </summary>
        private static ElementId ResolveSolidFillPattern(Document doc)
        {
            try
            {
                foreach (FillPatternElement fpe in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)))
                {
                    if (fpe == null) continue;
                    FillPattern pattern = fpe.GetFillPattern();
                    if (pattern != null && pattern.IsSolidFill) return fpe.Id;
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        private static void RestoreStandardBaseline(Document doc, View view, StringBuilder sb)
        {
            string blob = PreservePersistedBaseline(view);
            // Without a stored blob there is nothing to replay, so only the ground line is removed
            // and the datums are shown.
            if (string.IsNullOrEmpty(blob))
            {
                if (sb != null) sb.AppendLine("BaselineStored=no");
                DeleteGroundDatumDetailLine(doc, view);
                ForceCategoryVisible(doc, view, BuiltInCategory.OST_Levels);
                ForceCategoryVisible(doc, view, BuiltInCategory.OST_Grids);
                return;
            }
            if (sb != null) sb.AppendLine("BaselineStored=yes");
            // The blob is parsed line by line as key=value. Unknown keys such as StyleVersion are
            // ignored, and each setting is restored in its own try so one bad line does not stop
            // the rest.
            string[] lines = blob.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.StartsWith("DetailLevel=", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        ViewDetailLevel level;
                        // Each Substring offset equals its key's prefix length: 12 for
                        // DetailLevel=, 13 for DisplayStyle=, 16 for ShadowIntensity=, 18 for
                        // SunlightIntensity=. Enum names are parsed case-insensitively.
                        if (Enum.TryParse<ViewDetailLevel>(line.Substring(12), true, out level)) view.DetailLevel = level;
                    }
                    catch { }
                }
                else if (line.StartsWith("DisplayStyle=", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        DisplayStyle style;
                        if (Enum.TryParse<DisplayStyle>(line.Substring(13), true, out style)) view.DisplayStyle = style;
                    }
                    catch { }
                }
                else if (line.StartsWith("ShadowIntensity=", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        int intensity;
                        if (int.TryParse(line.Substring(16), out intensity)) view.ShadowIntensity = intensity;
                    }
                    catch { }
                }
                else if (line.StartsWith("SunlightIntensity=", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        int intensity;
                        if (int.TryParse(line.Substring(18), out intensity)) view.SunlightIntensity = intensity;
                    }
                    catch { }
                }
                else if (line.StartsWith("SsIntensity=", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Parameter p = view.get_Parameter(AmbientShadowParameter);
                        int intensity;
                        // SsIntensity= is also 12 characters long; the value is set only when the
                        // parameter exists and is writable.
                        if (p != null && !p.IsReadOnly && int.TryParse(line.Substring(12), out intensity)) p.Set(intensity);
                    }
                    catch { }
                }
                else if (line.StartsWith("SilhouetteEnabled=", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        ViewDisplayModel dm = view.GetViewDisplayModel();
                        if (dm != null)
                        {
                            // Accepts 1 or true in any case; any other value turns silhouettes
                            // off.
                            dm.EnableSilhouettes = string.Equals(line.Substring(18), "1", StringComparison.OrdinalIgnoreCase) || string.Equals(line.Substring(18), "true", StringComparison.OrdinalIgnoreCase);
                            view.SetViewDisplayModel(dm);
                        }
                    }
                    catch { }
                }
                else if (line.StartsWith("DepthCueing=", StringComparison.OrdinalIgnoreCase))
                {
                    // Passes everything after DepthCueing=, for example
                    // en=1|start=0|end=100|fade=0.
                    RestoreDepthCueing(view, line.Substring(12));
                }
                else if (line.StartsWith("Cat=", StringComparison.OrdinalIgnoreCase))
                {
                    // Passes everything after Cat=, starting with the category name.
                    RestoreCategoryState(doc, view, line.Substring(4));
                }
            }
            // Runs after the replay, so these steps override any Cat= line that recorded levels or
            // grids as hidden.
            DeleteGroundDatumDetailLine(doc, view);
            // Levels and grids always end up visible in Standard.
            ForceCategoryVisible(doc, view, BuiltInCategory.OST_Levels);
            ForceCategoryVisible(doc, view, BuiltInCategory.OST_Grids);
        }

        /// <summary>
        /// Decodes the en|start|end|fade string that CaptureBaseline writes. Missing start, end or
        /// fade fall back to the view's current values, but a missing en defaults to 0 and turns
        /// cueing off.
        /// </summary>
        private static void RestoreDepthCueing(View view, string encoded)
        {
            try
            {
                if (!view.CanUseDepthCueing()) return;
                ViewDisplayDepthCueing cueing = view.GetDepthCueing();
                if (cueing == null) return;
                string[] parts = encoded.Split('|');
                cueing.EnableDepthCueing = ParseInt(parts, "en", 0) == 1;
                try { cueing.SetStartEndPercentages(ParseInt(parts, "start", cueing.StartPercentage), ParseInt(parts, "end", cueing.EndPercentage)); } catch { }
                try { cueing.FadeTo = ParseInt(parts, "fade", cueing.FadeTo); } catch { }
                view.SetDepthCueing(cueing);
            }
            catch { }
        }

        /// <summary>
        /// Decodes one Cat= entry: the category name comes first, followed by the lw, tr, hid, had
        /// and hf keys. Entries with fewer than four parts or an unrecognised category name are
        /// ignored.
        /// </summary>
        private static void RestoreCategoryState(Document doc, View view, string encoded)
        {
            string[] parts = encoded.Split('|');
            if (parts.Length < 4) return;
            BuiltInCategory bic;
            if (!Enum.TryParse<BuiltInCategory>(parts[0], true, out bic)) return;
            Category category = Category.GetCategory(doc, bic);
            if (category == null) return;
            int lw = ParseInt(parts, "lw", -1);
            int tr = ParseInt(parts, "tr", -1);
            int hid = ParseInt(parts, "hid", 0);
            int had = ParseInt(parts, "had", 0);
            int hf = ParseInt(parts, "hf", 0);
            // The hidden state is restored only when the view allows hiding the category.
            try { if (view.CanCategoryBeHidden(category.Id)) view.SetCategoryHidden(category.Id, hid == 1); } catch { }
            try
            {
                // had=0 means there was no override worth keeping, so an empty
                // OverrideGraphicSettings clears whatever Presentation set. Otherwise line weight,
                // transparency and halftone are rebuilt; colours and fill patterns are not.
                if (had == 0) view.SetCategoryOverrides(category.Id, new OverrideGraphicSettings());
                else
                {
                    OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                    if (lw > 0) ogs.SetProjectionLineWeight(lw);
                    // A tr of 0 is still applied; only the -1 fallback skips it.
                    if (tr >= 0) ogs.SetSurfaceTransparency(tr);
                    if (hf == 1) ogs.SetHalftone(true);
                    view.SetCategoryOverrides(category.Id, ogs);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the integer after the first part that starts with key= (case-insensitive) and
        /// parses; otherwise returns the fallback. For example, parts OST_Walls and lw=3 with key
        /// lw give 3.
        /// </summary>
        private static int ParseInt(string[] parts, string key, int fallback)
        {
            string prefix = key + "=";
            for (int i = 0; i < parts.Length; i++)
            {
                int value;
                if (parts[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(parts[i].Substring(prefix.Length), out value)) return value;
            }
            return fallback;
        }

        /// <summary>
        /// Serialises the view's Standard state as newline-separated key=value lines headed by
        /// StyleVersion, using the keys RestoreStandardBaseline reads. Failed reads write a default
        /// (Fine, HLR, 0) so the key is still present, whereas the ambient parameter, silhouettes
        /// and depth cueing are simply left out.
        /// </summary>
        private static string CaptureBaseline(Document doc, View view)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("StyleVersion=" + PresentationVersion.ToString());
            try { sb.AppendLine("DetailLevel=" + view.DetailLevel.ToString()); } catch { sb.AppendLine("DetailLevel=Fine"); }
            try { sb.AppendLine("DisplayStyle=" + view.DisplayStyle.ToString()); } catch { sb.AppendLine("DisplayStyle=HLR"); }
            try { sb.AppendLine("ShadowIntensity=" + view.ShadowIntensity.ToString()); } catch { sb.AppendLine("ShadowIntensity=0"); }
            try { sb.AppendLine("SunlightIntensity=" + view.SunlightIntensity.ToString()); } catch { sb.AppendLine("SunlightIntensity=0"); }
            try
            {
                Parameter ambient = view.get_Parameter(AmbientShadowParameter);
                if (ambient != null) sb.AppendLine("SsIntensity=" + ambient.AsInteger().ToString());
            }
            catch { }
            try
            {
                ViewDisplayModel dm = view.GetViewDisplayModel();
                if (dm != null) sb.AppendLine("SilhouetteEnabled=" + (dm.EnableSilhouettes ? "1" : "0"));
            }
            catch { }
            try
            {
                if (view.CanUseDepthCueing())
                {
                    ViewDisplayDepthCueing cueing = view.GetDepthCueing();
                    if (cueing != null)
                    {
                        // Produces one line such as DepthCueing=en=1|start=0|end=100|fade=0, which
                        // RestoreDepthCueing splits on the bar.
                        sb.AppendLine("DepthCueing=en=" + (cueing.EnableDepthCueing ? "1" : "0") + "|start=" + cueing.StartPercentage.ToString() + "|end=" + cueing.EndPercentage.ToString() + "|fade=" + cueing.FadeTo.ToString());
                    }
                }
            }
            catch { }

            // Only categories named in PresentationPolicy are captured, which are exactly the
            // categories ApplyPresentationSettings can change.
            for (int i = 0; i < PresentationPolicy.Length; i++)
            {
                PresentationCategoryRule rule = PresentationPolicy[i];
                Category category = Category.GetCategory(doc, rule.Category);
                if (category == null) continue;
                int hidden = 0;
                try { hidden = view.GetCategoryHidden(category.Id) ? 1 : 0; } catch { }
                int lw = -1;
                int transparency = -1;
                int had = 0;
                int hf = 0;
                try
                {
                    OverrideGraphicSettings ogs = view.GetCategoryOverrides(category.Id);
                    if (ogs != null)
                    {
                        lw = ogs.ProjectionLineWeight;
                        transparency = ogs.Transparency;
                        hf = ogs.Halftone ? 1 : 0;
                        // had is 1 only when a real override exists: a positive line weight that
                        // is not InvalidPenNumber, a positive transparency, or halftone. Because
                        // && binds tighter than ||, the pen check applies only to the line weight.
                        if (lw > 0 && lw != OverrideGraphicSettings.InvalidPenNumber || transparency > 0 || hf == 1) had = 1;
                    }
                }
                catch { }
                // If the override read fails, the line reads
                // Cat=OST_Walls|lw=-1|tr=-1|hid=0|had=0|hf=0, and restoring it clears the
                // override.
                sb.AppendLine("Cat=" + rule.Category.ToString() + "|lw=" + lw.ToString() + "|tr=" + transparency.ToString() + "|hid=" + hidden.ToString() + "|had=" + had.ToString() + "|hf=" + hf.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Draws one horizontal detail line at ground elevation across the model's width in the
        /// view, replacing any line already tagged with GroundLineComment. created marks a first
        /// drawing and reused marks a replacement; both stay false when nothing is drawn.
        /// </summary>
        private static void EnsureGroundDatumDetailLines(Document doc, View view, bool muted, out string groundSource, out bool created, out bool reused)
        {
            groundSource = "";
            created = false;
            reused = false;
            if (doc == null || view == null) return;

            DetailCurve existing = FindGroundDetailLine(doc, view);
            // SiteGroundHelper gives the ground height in feet at the view origin, and its source
            // is reported.
            double groundFeet = SiteGroundHelper.GetGroundElevationFeet(doc, view.Origin, out SiteGroundHelper.GroundElevationSource src);
            groundSource = src.ToString();
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            XYZ origin3d = view.Origin;
            // Projects the vertical step from the view origin to ground height onto the view's up
            // direction; when up is +Z this equals groundFeet minus the origin's Z.
            double upOffset = (new XYZ(origin3d.X, origin3d.Y, groundFeet) - origin3d).DotProduct(up);

            // X extents in view-local coordinates.
            double uMin;
            double uMax;
            double overhangFeet;
            XYZ p0, p1;
            bool targetExists;

            // TryResolveModelExtentsInView supplies uMin and uMax as offsets along the right
            // direction. If it fails, the crop box X range is used instead, and with no crop box
            // nothing is drawn.
            if (!TryResolveModelExtentsInView(doc, view, out uMin, out uMax))
            {
                // Fall back to the extents of the crop box.
                BoundingBoxXYZ crop = null;
                try { crop = view.CropBox; } catch { }
                if (crop == null) return;
                uMin = crop.Min.X;
                uMax = crop.Max.X;
            }

            {
                // 750 mm overhang mapped to feet (document units are feet).
                overhangFeet = GroundOverhangMm / 304.8;
                // 750 / 304.8 is about 2.46 feet on each side, so extents of -10 to 30 become
                // about -12.46 to 32.46.
                uMin -= overhangFeet;
                uMax += overhangFeet;
                // A span under 0.001 feet is not drawn.
                if (uMax - uMin < 0.001) return;

                // Both endpoints start at the origin and move along right and up only, so the line
                // stays in the view plane.
                p0 = origin3d + right * uMin + up * upOffset;
                p1 = origin3d + right * uMax + up * upOffset;
                targetExists = existing != null;
            }

            // Re-create the line so its geometry always matches the current extents.
            if (existing != null)
            {
                try { doc.Delete(existing.Id); } catch { }
            }

            try
            {
                // Any exception here leaves both created and reused false.
                DetailCurve created2 = doc.Create.NewDetailCurve(view, Line.CreateBound(p0, p1));
                if (created2 == null) return;
                // Later calls find the line by this comment.
                SiteGroundHelper.TrySetElementComment(created2, GroundLineComment);
                try
                {
                    OverrideGraphicSettings line = new OverrideGraphicSettings();
                    // Weight 3 when muted and 5 otherwise, in black, applied as a per-element
                    // override.
                    line.SetProjectionLineWeight(muted ? 3 : 5);
                    line.SetProjectionLineColor(new Color(0, 0, 0));
                    view.SetElementOverrides(created2.Id, line);
                }
                catch { }
                try
                {
                    // Moves the line to the front of the view's detail draw order.
                    Autodesk.Revit.DB.DetailElementOrderUtils.BringToFront(doc, view, created2.Id);
                }
                catch { }
                // reused means an older tagged line was found and replaced, not kept.
                created = !targetExists;
                reused = targetExists;
            }
            catch { }
        }

        /// <summary>
        /// Returns the first detail curve in the view whose comment matches GroundLineComment
        /// case-insensitively, or null. Curve elements that are not detail curves fail the cast and
        /// are skipped.
        /// </summary>
        private static DetailCurve FindGroundDetailLine(Document doc, View view)
        {
            IList<Element> elements = new FilteredElementCollector(doc, view.Id).OfClass(typeof(CurveElement)).WhereElementIsNotElementType().ToElements();
            for (int i = 0; i < elements.Count; i++)
            {
                DetailCurve line = elements[i] as DetailCurve;
                if (line == null) continue;
                string comment = SiteGroundHelper.GetElementComment(line);
                if (string.Equals(comment, GroundLineComment, StringComparison.OrdinalIgnoreCase)) return line;
            }
            return null;
        }

        /// <summary>
        /// Deletes only the first tagged line; a missing line or a failed delete is silent.
        /// </summary>
        private static void DeleteGroundDatumDetailLine(Document doc, View view)
        {
            DetailCurve line = FindGroundDetailLine(doc, view);
            if (line == null) return;
            try { doc.Delete(line.Id); } catch { }
        }

        /// <summary>
        /// Returns the schema already registered under SchemaGuid if there is one; otherwise builds
        /// it with three simple fields and public read and write access.
        /// </summary>
        private static Schema GetOrCreateStateSchema()
        {
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("RAIP");
            builder.AddSimpleField(FieldCurrentStyle, typeof(string));
            builder.AddSimpleField(FieldBaselineBlob, typeof(string));
            builder.AddSimpleField(FieldBaselineStored, typeof(int));
            return builder.Finish();
        }

        /// <summary>
        /// Returns false for a null view, a view without a valid entity, or any exception.
        /// storageVersion is 1 for any stored entity and 2 when the blob contains StyleVersion=2.
        /// </summary>
        private static bool TryReadState(View view, out string currentStyle, out string baselineBlob, out bool baselineStored, out int storageVersion)
        {
            currentStyle = StyleStandard;
            baselineBlob = "";
            baselineStored = false;
            storageVersion = 0;
            if (view == null) return false;
            try
            {
                Schema schema = GetOrCreateStateSchema();
                Entity entity = view.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return false;

                currentStyle = entity.Get<string>(FieldCurrentStyle) ?? StyleStandard;
                baselineBlob = entity.Get<string>(FieldBaselineBlob) ?? "";
                baselineStored = entity.Get<int>(FieldBaselineStored) == 1;
                storageVersion = 1;
                if (!string.IsNullOrEmpty(baselineBlob) && baselineBlob.IndexOf("StyleVersion=2", StringComparison.OrdinalIgnoreCase) >= 0)
                    storageVersion = 2;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites the view's entity with all three fields at once, so callers pass the existing
        /// blob back in to keep it. A StyleVersion header is prepended when storageVersion is at
        /// least 2 and the blob lacks one; an empty blob becomes StyleVersion=2 followed by a
        /// newline.
        /// </summary>
        private static void PersistStyleState(View view, string currentStyle, string baselineBlob, bool baselineStored, int storageVersion)
        {
            if (view == null) return;
            try
            {
                string blob = baselineBlob ?? "";
                if (storageVersion >= 2 && blob.IndexOf("StyleVersion=", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    blob = "StyleVersion=" + storageVersion.ToString() + Environment.NewLine + blob;
                }
                Entity entity = new Entity(GetOrCreateStateSchema());
                entity.Set<string>(FieldCurrentStyle, currentStyle ?? StyleStandard);
                entity.Set<string>(FieldBaselineBlob, blob);
                entity.Set<int>(FieldBaselineStored, baselineStored ? 1 : 0);
                view.SetEntity(entity);
            }
            catch { }
        }

        /// <summary>
        /// Returns the stored blob, or an empty string when nothing can be read.
        /// </summary>
        private static string PreservePersistedBaseline(View view)
        {
            string currentStyle;
            string baselineBlob;
            bool baselineStored;
            int storageVersion;
            TryReadState(view, out currentStyle, out baselineBlob, out baselineStored, out storageVersion);
            return baselineBlob ?? "";
        }

        /// <summary>
        /// True only when the stored flag is 1 and the blob is non-empty.
        /// </summary>
        private static bool HasStoredBaseline(View view)
        {
            string currentStyle;
            string baselineBlob;
            bool baselineStored;
            int storageVersion;
            if (!TryReadState(view, out currentStyle, out baselineBlob, out baselineStored, out storageVersion)) return false;
            return baselineStored && !string.IsNullOrEmpty(baselineBlob);
        }

        /// <summary>
        /// Appends a timestamped report to a file in the user's temp folder, creating the folder if
        /// needed; IO errors are ignored.
        /// </summary>
        private static void WriteTraceFile(string text)
        {
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "GalroLiaElevationPresentationV2.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + text + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Only Hide and Glazing change the code path in ApplyPresentationSettings; Primary,
        /// Context and Datum rules differ only by their rule values.
        /// </summary>
        private enum PresentationCategoryMode
        {
            Primary,
            Glazing,
            Context,
            Hide,
            Datum
        }

        /// <summary>
        /// One row of PresentationPolicy; a LineWeight of zero or below and a Transparency of 0
        /// mean no override for that property.
        /// </summary>
        private sealed class PresentationCategoryRule
        {
            public BuiltInCategory Category;
            public PresentationCategoryMode Mode;
            public int LineWeight;
            public int Transparency;
            public bool Halftone;
        }

        /// <summary>
        /// Read in order by both ApplyPresentationSettings and CaptureBaseline, so adding a
        /// category here also makes it captured and restored. Categories the document does not
        /// define are skipped.
        /// </summary>
        private static readonly PresentationCategoryRule[] PresentationPolicy =
        {
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Walls, Mode = PresentationCategoryMode.Primary, LineWeight = 3 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Roofs, Mode = PresentationCategoryMode.Primary, LineWeight = 3 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_StructuralColumns, Mode = PresentationCategoryMode.Primary, LineWeight = 2 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Doors, Mode = PresentationCategoryMode.Primary, LineWeight = 2 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_CurtainWallMullions, Mode = PresentationCategoryMode.Primary, LineWeight = 2 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Windows, Mode = PresentationCategoryMode.Glazing, LineWeight = 2, Transparency = GlazingTransparency },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_CurtainWallPanels, Mode = PresentationCategoryMode.Glazing, LineWeight = 1, Transparency = GlazingTransparency },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Levels, Mode = PresentationCategoryMode.Datum, LineWeight = 2 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Grids, Mode = PresentationCategoryMode.Datum, LineWeight = 1 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Planting, Mode = PresentationCategoryMode.Context, LineWeight = 1, Transparency = ContextTransparency, Halftone = true },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Entourage, Mode = PresentationCategoryMode.Context, LineWeight = 1, Transparency = ContextTransparency, Halftone = true },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Topography, Mode = PresentationCategoryMode.Context, LineWeight = 1, Halftone = true },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Site, Mode = PresentationCategoryMode.Context, LineWeight = 1, Halftone = true },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Furniture, Mode = PresentationCategoryMode.Hide, LineWeight = -1, Transparency = 0 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_FurnitureSystems, Mode = PresentationCategoryMode.Hide, LineWeight = -1, Transparency = 0 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_Rooms, Mode = PresentationCategoryMode.Hide, LineWeight = -1, Transparency = 0 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_RoomTags, Mode = PresentationCategoryMode.Hide, LineWeight = -1, Transparency = 0 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_RoomSeparationLines, Mode = PresentationCategoryMode.Hide, LineWeight = -1, Transparency = 0 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_CLines, Mode = PresentationCategoryMode.Hide, LineWeight = -1, Transparency = 0 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_WallAnalytical, Mode = PresentationCategoryMode.Hide, LineWeight = -1, Transparency = 0 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_BeamAnalytical, Mode = PresentationCategoryMode.Hide, LineWeight = -1, Transparency = 0 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_ColumnAnalytical, Mode = PresentationCategoryMode.Hide, LineWeight = -1, Transparency = 0 },
            new PresentationCategoryRule { Category = BuiltInCategory.OST_FloorAnalytical, Mode = PresentationCategoryMode.Hide, LineWeight = -1, Transparency = 0 }
        };
    }
}
