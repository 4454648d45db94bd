/*
 * Switches elevation views between a stored original look and a presentation look, and records per
 * view which one is active. ApplyStyleToAllGalroLiaElevations gathers the matching non-template
 * elevations and calls ApplyStyle for each inside one transaction. ApplyStyle reads the view's
 * stored state and captures a text baseline of the live settings before the first presentation
 * pass. It then either replays that baseline or runs ApplyPresentation. Capture, presentation and
 * restore all walk the same Cats table, so a row added there is captured, styled and restored
 * together. State lives in one extensible-storage entity per view, rewritten whole on every write,
 * and each run's report is appended to a text file in the temp folder.
 */
using System;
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
    /// GalroLia Elevation Presentation Pass.
    ///
    /// Style names:
    ///   Standard     = restore the elevation's captured BASELINE.
    ///   Presentation = one-shot presentation pass.
    ///
    /// Baseline architecture:
    /// - An extensible-storage entity on every Elevation view.
    /// - Schema fields store CurrentStyle, BaselineBlob and BaselineStored.
    /// - BaselineBlob is a versioned string of per-category visibility / override
    ///   values, shadow intensity, detail settings and depth cueing that existed
    ///   before the first Presentation application.
    ///
    /// Standard fully restores the captured baseline. Presentation applies a
    /// lightweight pass: shadows, visibility, category overrides,
    /// DetailCurve ground line, silhouettes and depth cueing.
    ///
    /// Revit API calls that can fail on the installed version are
    /// wrapped in a try/catch so the method degrades and keeps going.
    /// </summary>
    public static class GalroLiaElevationStyle
    {
        /// <summary>
        /// Style names are compared case-insensitively throughout. Any requested value other than
        /// Presentation is normalised to Standard, so the default and unknown input both lead to a
        /// restore.
        /// </summary>
        public const string StyleStandard = "Standard";
        public const string StylePresentation = "Presentation";
        public const string DefaultStyle = StyleStandard;

        /// <summary>Schema / blob version.</summary>
        public const int PresentationVersion = 2;

        /// <summary>
        /// This tag is written into the ground DetailCurve's comment. FindGroundLine matches on it
        /// case-insensitively to find the line to replace or delete, so lines tagged with a
        /// different value are no longer found.
        /// </summary>
        public const string GroundLineComment = "GALROLIA_ELEV_PRES_GROUND_V1";

        /// <summary>Ground-line extension past the horizontal extent on each side (750 mm ≈ 2.46 ft).</summary>
        public const double GroundOverhangMm = 750;

        /// <summary>
        /// These are surface transparency percentages for the glazing rows (windows, curtain
        /// panels) and the context rows (planting, entourage) of Cats. GlazingTransparency is also
        /// reused as the depth-cueing fade value.
        /// </summary>
        public const int GlazingTransparency = 35;
        public const int ContextTransparency = 40;

        // Presentation values.
        public const int PresentationShadowIntensity = 30;
        /// <summary>
        /// Written to View.SunlightIntensity during presentation. The value from before is kept in
        /// the baseline as SunlightIntensity and written back by Standard.
        /// </summary>
        public const int PresentationSunlightIntensity = 85;
        /// <summary>
        /// RGB of the solid-fill surface colour given to glazing categories when a solid fill
        /// pattern exists. The same triple is logged as the text "190,205,210".
        /// </summary>
        public const byte GlassColorR = 190;
        public const byte GlassColorG = 205;
        public const byte GlassColorB = 210;

        /// <summary>Extensible storage schema id for GalroLia presentation state.</summary>
        private static readonly Guid SchemaGuid = new Guid("A7E5C1D2-3B4F-4A91-9E08-6C2D1F0A5B73");
        /// <summary>
        /// The schema name and three field names define the stored layout. GetOrCreateSchema reuses
        /// whatever schema is already registered under SchemaGuid, so a layout change here is not
        /// picked up for that GUID.
        /// </summary>
        private const string SchemaName = "GalroLiaElevationPresentationState";
        private const string FieldCurrentStyle = "CurrentStyle";
        private const string FieldBaselineBlob = "BaselineBlob";
        private const string FieldBaselineStored = "BaselineStored";

        /// <summary>
        /// Integer view parameter captured as SsIntensity, set to PresentationShadowIntensity
        /// during presentation and replayed on restore. Every use skips it when the view lacks it,
        /// and writes also skip it when it is read-only.
        /// </summary>
        private const BuiltInParameter AmbientShadowParameter = (BuiltInParameter)(-1005134);

        /// <summary>
        /// Only elevation views qualify. A view passes by name, judged by the registry's name
        /// check, or by a registry record whose kind is "Elevation" in any case, so a renamed view
        /// with a record still counts.
        /// </summary>
        public static bool IsGalroLiaElevation(View view)
        {
            if (view == null) return false;
            if (view.ViewType != ViewType.Elevation) return false;
            // Name-matched views count as GalroLia elevations even if the registry holds no
            // record for them.
            if (GalroLiaOutputRegistry.IsCdElevationName(view.Name)) return true;
            // Fallback: a GalroLia-owned elevation still registered as an output but
            // renamed by the user.
            string kind, source;
            if (GalroLiaOutputRegistry.TryRead(view, out kind, out source) &&
                string.Equals(kind, "Elevation", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// Returns the stored style text as written. It falls back to Standard when the view has no
        /// valid entity, the read throws, or the field is empty, so callers must compare the result
        /// case-insensitively.
        /// </summary>
        public static string GetCurrentStyle(View view)
        {
            string style, blob;
            bool stored;
            int version;
            if (!TryReadVersionedState(view, out style, out blob, out stored, out version)) return StyleStandard;
            return string.IsNullOrEmpty(style) ? StyleStandard : style;
        }

        /// <summary>
        /// Global application path — no selected view requirement. Applies or
        /// restores the requested style on every GalroLia elevation in one transaction.
        ///
        /// Returns the number of elevations processed.
        /// </summary>
        public static int ApplyStyleToAllGalroLiaElevations(Document doc, string requestedStyle, StringBuilder log)
        {
            // With a null document nothing is collected and zero is returned before any
            // transaction is opened.
            int count = 0;
            if (doc == null) return 0;

            var views = new List<View>();
            // Views are collected into a list first and changed afterwards, so the collector is
            // not iterated while the document is being modified. Templates are skipped.
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                if (v == null || v.IsTemplate) continue;
                if (IsGalroLiaElevation(v)) views.Add(v);
            }

            // All views are styled inside one transaction and committed together. Every view's
            // report is appended to the same log builder, in collection order.
            using (Transaction tx = new Transaction(doc, "GalroLia — Elevation Style V2"))
            {
                tx.Start();
                for (int i = 0; i < views.Count; i++)
                {
                    ApplyStyle(doc, views[i], requestedStyle, log);
                    // The count grows once per view after ApplyStyle returns. ApplyStyle turns
                    // styling exceptions into a Result=Failed line instead of throwing, so the
                    // total counts views attempted rather than views that succeeded.
                    count++;
                }
                tx.Commit();
            }
            return count;
        }

        /// <summary>
        /// View-level Standard/Presentation entry.
        /// Baseline capture/preserve logic matches the global path.
        /// </summary>
        public static string ApplyStyle(Document doc, View view, string requestedStyle, StringBuilder log)
        {
            // The stopwatch spans the whole call, so the two timing keys written at the end carry
            // the same number.
            var sw = Stopwatch.StartNew();
            // When the caller passes a builder, lines are appended to it, and the returned string
            // is the whole builder content, including any text it already held.
            StringBuilder sb = log ?? new StringBuilder();
            if (doc == null || view == null)
            {
                sb.AppendLine("Result=FailedNoView");
                return sb.ToString();
            }

            // After normalising, only Presentation or Standard reach the branch below, and the
            // previous style is read before anything on the view changes.
            string req = NormaliseStyle(requestedStyle);
            string current = GetCurrentStyle(view);
            string displayBefore = "";
            // Reading DisplayStyle is guarded, so an unreadable value only leaves the report field
            // empty.
            try { displayBefore = view.DisplayStyle.ToString(); } catch { }
            sb.AppendLine("GALROLIA ELEVATION PRESENTATION V3 LITE");
            sb.AppendLine("------------------------------------------");
            sb.AppendLine("ViewId=" + GalroLiaElementIdCompat.GetValue(view.Id).ToString());
            sb.AppendLine("ViewName=" + view.Name);
            sb.AppendLine("RequestedStyle=" + req);
            sb.AppendLine("PreviousStyle=" + current);
            sb.AppendLine("DisplayStyleBefore=" + displayBefore);
            sb.AppendLine("SupportedDisplayStyles=" + string.Join(",", Enum.GetNames(typeof(DisplayStyle))));

            try
            {
                if (string.Equals(req, StyleStandard, StringComparison.OrdinalIgnoreCase))
                {
                    // RestoreOrFallback replays the stored baseline. When no baseline exists, it
                    // only removes the ground line and unhides Levels and Grids.
                    RestoreOrFallback(doc, view, sb);
                    // Persist the Standard state with the existing blob and stored flag, so a later
                    // Presentation run finds a real baseline again and reuses it instead of
                    // recapturing from presented graphics, and captures one where none is stored.
                    WriteVersionedState(view, StyleStandard, GetBaselineBlob(view), HasBaseline(view), 2);
                    sb.AppendLine("Result=StandardRestored");
                }
                else
                {
                    // There are three cases. With a baseline and current Presentation, the
                    // baseline is replayed first so the pass starts from original settings and
                    // does not stack on presented ones. With no baseline, one is captured now.
                    // With a baseline and current Standard, it is reused as is.
                    bool haveBaseline = HasBaseline(view);
                    if (haveBaseline && string.Equals(current, StylePresentation, StringComparison.OrdinalIgnoreCase))
                    {
                        RestoreOrFallback(doc, view, sb);
                        sb.AppendLine("V1PresentationClearedBeforeV2=yes");
                        sb.AppendLine("BaselineStored=yes");
                        sb.AppendLine("BaselineReuse=yes");
                    }
                    else if (!haveBaseline)
                    {
                        // The capture reads the live view settings, so it must run before
                        // ApplyPresentation changes them. The blob is never empty because it
                        // always starts with a StyleVersion line, which lets HasBaseline hold
                        // after this write.
                        string blob = CaptureBaselineBlob(doc, view);
                        WriteVersionedState(view, StylePresentation, blob, true, 2);
                        sb.AppendLine("BaselineStored=yes");
                    }
                    else
                    {
                        sb.AppendLine("BaselineStored=yes");
                        sb.AppendLine("BaselineReuse=yes");
                    }

                    ApplyPresentation(doc, view, sb);
                    // The whole entity is rewritten with style Presentation and the blob read back
                    // from the view, so the captured baseline carries over unchanged across
                    // repeated runs.
                    WriteVersionedState(view, StylePresentation, GetBaselineBlob(view), true, 2);
                    sb.AppendLine("Result=PresentationV3LiteApplied");
                }
            }
            catch (Exception ex)
            {
                // Changes already made to the view before the exception stay on it. Whether they
                // persist depends on the caller's transaction, because ApplyStyle opens none
                // itself.
                sb.AppendLine("Result=Failed");
                sb.AppendLine("Exception=" + ex.Message);
            }

            string displayAfter = "";
            try { displayAfter = view.DisplayStyle.ToString(); } catch { }
            sb.AppendLine("DisplayStyleAfter=" + displayAfter);
            // ApplyPresentation already logged PresentationDisplayStyleSelected, so the report
            // contains this key twice. This final value is the style actually left on the view.
            sb.AppendLine("PresentationDisplayStyleSelected=" + displayAfter);
            sw.Stop();
            sb.AppendLine("PresentationApplyMs=" + sw.ElapsedMilliseconds);
            sb.AppendLine("ElevationStyleTotalMs=" + sw.ElapsedMilliseconds);
            // The full builder text is appended to the temp log file before it is returned.
            Log(sb.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// For example, "presentation" or "PRESENTATION" give Presentation, while null, "",
        /// "Standard" or "Foo" give Standard.
        /// </summary>
        private static string NormaliseStyle(string s)
        {
            if (string.Equals(s, StylePresentation, StringComparison.OrdinalIgnoreCase)) return StylePresentation;
            return StyleStandard;
        }

        // ------------------------------------------------------------------
        // Presentation application
        // ------------------------------------------------------------------

        private static void ApplyPresentation(Document doc, View v, StringBuilder sb)
        {
            // Display mode: prefer ShadingWithEdges when supported.
            DisplayStyle selectedStyle = DisplayStyle.ShadingWithEdges;
            // Steps run in this order: display style, detail level, shadows, silhouettes, depth
            // cueing, category overrides, then the ground line. Each step has its own catch so
            // later steps still run. Here ShadingWithEdges is tried first, then Shading, and if
            // both throw the view's existing style is logged.
            try
            {
                if (v.CanModifyDisplayStyle())
                {
                    v.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }
                else
                {
                    v.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }
            }
            catch
            {
                try { v.DisplayStyle = DisplayStyle.Shading; selectedStyle = DisplayStyle.Shading; }
                catch { selectedStyle = v.DisplayStyle; }
            }
            sb.AppendLine("PresentationDisplayStyleSelected=" + selectedStyle);

            // Detail: Fine.
            try { v.DetailLevel = ViewDetailLevel.Fine; } catch { }

            // ---- Real shadows (lightweight moderate values) ----
            bool shadowsSupported = true;
            bool shadowsEnabled = false;
            bool ambientSupported = false;
            bool ambientEnabled = false;
            bool sunChanged = false;
            try
            {
                // The intensity is read back after setting it, and shadows count as enabled when
                // the read-back is above zero. Any exception from the getter or setter marks
                // shadows as unsupported.
                int beforeShadow = v.ShadowIntensity;
                v.ShadowIntensity = PresentationShadowIntensity;
                shadowsEnabled = v.ShadowIntensity > 0;
                sb.AppendLine("ShadowIntensityBefore=" + beforeShadow);
                sb.AppendLine("ShadowIntensityAfter=" + v.ShadowIntensity);
                sb.AppendLine("ShadowIntensity=" + v.ShadowIntensity);
            }
            catch { shadowsSupported = false; }
            try
            {
                Parameter ssInt = v.get_Parameter(AmbientShadowParameter);
                // The ambient parameter receives the same value as ShadowIntensity, 30, but only
                // when the view has it and it is writable.
                if (ssInt != null && !ssInt.IsReadOnly) { ambientSupported = true; ssInt.Set(PresentationShadowIntensity); ambientEnabled = true; }
            }
            catch { }
            try
            {
                // The earlier sunlight value is only logged here. The baseline captured before
                // this pass is what Standard uses to put it back.
                int ob = v.SunlightIntensity;
                v.SunlightIntensity = PresentationSunlightIntensity;
                sb.AppendLine("SunlightIntensityBefore=" + ob);
                sb.AppendLine("SunlightIntensityAfter=" + v.SunlightIntensity);
                sb.AppendLine("SunlightIntensity=" + v.SunlightIntensity);
            }
            catch { }
            try
            {
                // Sun and shadow settings are only read for the report, and the baseline stores
                // none of them.
                SunAndShadowSettings sas = v.SunAndShadowSettings;
                if (sas != null)
                {
                    sb.AppendLine("SunAndShadowType=" + sas.SunAndShadowType);
                    sunChanged = false; // not modified
                }
            }
            catch { }
            sb.AppendLine("ShadowsSupported=" + (shadowsSupported ? "yes" : "no"));
            sb.AppendLine("ShadowsEnabled=" + (shadowsEnabled ? "yes" : "no"));
            sb.AppendLine("AmbientShadowsSupported=" + (ambientSupported ? "yes" : "no"));
            sb.AppendLine("AmbientShadowsEnabled=" + (ambientEnabled ? "yes" : "no"));
            sb.AppendLine("SunSettingsChanged=" + (sunChanged ? "yes" : "no"));
            sb.AppendLine("Method=View.ShadowIntensity+ShadingWithEdges");

            // ---- Silhouettes ----
            bool silSupported = false;
            bool silApplied = false;
            try
            {
                // The display model is a copy: flipping EnableSilhouettes has no effect until it
                // is written back with SetViewDisplayModel.
                ViewDisplayModel vdm = v.GetViewDisplayModel();
                if (vdm != null)
                {
                    silSupported = true;
                    vdm.EnableSilhouettes = true;
                    v.SetViewDisplayModel(vdm);
                    silApplied = true;
                }
            }
            catch { }
            sb.AppendLine("SilhouetteSupported=" + (silSupported ? "yes" : "no"));
            sb.AppendLine("SilhouetteApplied=" + (silApplied ? "yes" : "no"));

            // ---- Depth cueing ----
            bool depSupported = false, depApplied = false;
            try
            {
                // Depth cueing is enabled with a start of 60% and an end of 100%, fading to
                // GlazingTransparency (35). The percentage and fade setters are guarded
                // separately, so a rejected value still lets the rest be written back by
                // SetDepthCueing.
                if (v.CanUseDepthCueing())
                {
                    depSupported = true;
                    ViewDisplayDepthCueing dc = v.GetDepthCueing();
                    if (dc != null)
                    {
                        dc.EnableDepthCueing = true;
                        try { dc.SetStartEndPercentages(60, 100); } catch { }
                        try { dc.FadeTo = GlazingTransparency; } catch { }
                        v.SetDepthCueing(dc);
                        depApplied = true;
                    }
                }
            }
            catch { }
            sb.AppendLine("DepthCueingSupported=" + (depSupported ? "yes" : "no"));
            sb.AppendLine("DepthCueingApplied=" + (depApplied ? "yes" : "no"));

            // ---- Per-category visibility / overrides ----
            bool wallsOn = false, roofsOn = false, levelsOn = false, gridsOn = false;
            bool furnitureHidden = false;
            int plantingCount = 0, entCount = 0;
            bool plantingHf = false, entHf = false;
            bool siteOn = false;
            int glassCount = 0;
            int curtainCount = 0;
            string winGlassColor = "";
            string panelGlassColor = "";

            // Resolve a solid-fill pattern id once for glazing overrides.
            ElementId solidFillId = ElementId.InvalidElementId;
            // The first FillPatternElement whose pattern is a solid fill is kept. If none is found
            // the id stays invalid, and glazing rows then get only line weight and transparency,
            // with no colour fill.
            try
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)))
                {
                    FillPatternElement fp = e as FillPatternElement;
                    if (fp == null) continue;
                    Autodesk.Revit.DB.FillPattern pat = fp.GetFillPattern();
                    if (pat != null && pat.IsSolidFill) { solidFillId = fp.Id; break; }
                }
            }
            catch { }

            // Rows whose category does not exist in the document are skipped. The same Cats table
            // drives CaptureBaselineBlob, so every category touched here also has a baseline line.
            for (int i = 0; i < Cats.Length; i++)
            {
                CategoryStyle c = Cats[i];
                Category cat = Category.GetCategory(doc, c.Category);
                if (cat == null) continue;

                // Hide rows are hidden where the view permits it and receive no overrides.
                // furnitureHidden is set only when a furniture category was actually hidden.
                if (c.Mode == Treat.Hide)
                {
                    try
                    {
                        if (v.CanCategoryBeHidden(cat.Id))
                        {
                            v.SetCategoryHidden(cat.Id, true);
                            if (c.Category == BuiltInCategory.OST_Furniture || c.Category == BuiltInCategory.OST_FurnitureSystems) furnitureHidden = true;
                        }
                    }
                    catch { }
                    continue;
                }

                // Primary / Glazing / SiteCon / ShowWithOverride: ensure visible.
                try { if (v.CanCategoryBeHidden(cat.Id)) v.SetCategoryHidden(cat.Id, false); } catch { }

                try
                {
                    // The overrides are built from scratch and applied with SetCategoryOverrides,
                    // replacing any earlier overrides on the category. For example, Walls get only
                    // projection line weight 3, while Planting gets line weight 1, transparency 40
                    // and halftone.
                    OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                    // A zero in a row means the setting is not overridden. Hide rows, and rows
                    // without Transparency, leave those settings unset.
                    if (c.LineWeight > 0) ogs.SetProjectionLineWeight(c.LineWeight);
                    if (c.Transparency > 0) ogs.SetSurfaceTransparency(c.Transparency);
                    if (c.Halftone) ogs.SetHalftone(true);

                    // Glazing: attempt a pale neutral-blue surface override.
                    if (c.Mode == Treat.Glazing && solidFillId != null && solidFillId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                    {
                        // The colour is applied with the same solid fill and colour as both
                        // foreground and background, so the surface reads as a flat tint.
                        Color glassBlue = new Color(GlassColorR, GlassColorG, GlassColorB);
                        ogs.SetSurfaceForegroundPatternId(solidFillId);
                        ogs.SetSurfaceForegroundPatternColor(glassBlue);
                        ogs.SetSurfaceBackgroundPatternId(solidFillId);
                        ogs.SetSurfaceBackgroundPatternColor(glassBlue);
                        string col = GlassColorR + "," + GlassColorG + "," + GlassColorB;
                        if (c.Category == BuiltInCategory.OST_Windows) winGlassColor = col;
                        if (c.Category == BuiltInCategory.OST_CurtainWallPanels) panelGlassColor = col;
                    }

                    v.SetCategoryOverrides(cat.Id, ogs);

                    // These flags change only after SetCategoryOverrides succeeds. glassCount and
                    // curtainCount receive the row's transparency value (35), not an element
                    // count.
                    if (c.Category == BuiltInCategory.OST_Walls) wallsOn = true;
                    if (c.Category == BuiltInCategory.OST_Roofs) roofsOn = true;
                    if (c.Category == BuiltInCategory.OST_Levels) levelsOn = true;
                    if (c.Category == BuiltInCategory.OST_Grids) gridsOn = true;
                    if (c.Category == BuiltInCategory.OST_Windows) glassCount = c.Transparency;
                    if (c.Category == BuiltInCategory.OST_CurtainWallPanels) curtainCount = c.Transparency;
                    if (c.Category == BuiltInCategory.OST_Planting) plantingHf = c.Halftone;
                    if (c.Category == BuiltInCategory.OST_Entourage) entHf = c.Halftone;
                    if (c.Category == BuiltInCategory.OST_Topography || c.Category == BuiltInCategory.OST_Site) siteOn = true;
                }
                catch { }
            }

            // Ensure Levels/Grids visible and count context elements.
            levelsOn = IsCategoryVisible(doc, v, BuiltInCategory.OST_Levels) || levelsOn;
            gridsOn = IsCategoryVisible(doc, v, BuiltInCategory.OST_Grids) || gridsOn;
            // These are counts of planting and entourage instances visible in this view, used only
            // for the report.
            plantingCount = CountVisible(doc, v, BuiltInCategory.OST_Planting);
            entCount = CountVisible(doc, v, BuiltInCategory.OST_Entourage);

            // When no colour override was made, the strings still default to the glass RGB, so the
            // report shows the same text either way.
            if (string.IsNullOrEmpty(winGlassColor)) winGlassColor = GlassColorR + "," + GlassColorG + "," + GlassColorB;
            if (string.IsNullOrEmpty(panelGlassColor)) panelGlassColor = GlassColorR + "," + GlassColorG + "," + GlassColorB;
            sb.AppendLine("WindowsGlassColor=" + winGlassColor);
            sb.AppendLine("WindowsTransparency=" + glassCount);
            sb.AppendLine("CurtainPanelGlassColor=" + panelGlassColor);
            sb.AppendLine("CurtainPanelTransparency=" + curtainCount);
            sb.AppendLine("DoorMaterialAuditPerformed=no");
            sb.AppendLine("LevelsVisible=" + (levelsOn ? "yes" : "no"));
            sb.AppendLine("GridsVisible=" + (gridsOn ? "yes" : "no"));
            sb.AppendLine("WallsPrimary=" + (wallsOn ? "yes" : "no"));
            sb.AppendLine("RoofsPrimary=" + (roofsOn ? "yes" : "no"));
            sb.AppendLine("PlantingCountVisible=" + plantingCount);
            sb.AppendLine("PlantingHalftoneApplied=" + (plantingHf ? "yes" : "no"));
            sb.AppendLine("EntourageCountVisible=" + entCount);
            sb.AppendLine("EntourageHalftoneApplied=" + (entHf ? "yes" : "no"));
            sb.AppendLine("SiteContextVisible=" + (siteOn ? "yes" : "no"));
            sb.AppendLine("FurnitureHidden=" + (furnitureHidden ? "yes" : "no"));

            // ---- Ground (DetailCurve) ----
            string gAction = "none";
            // When topography elements are visible in the view, the ground line is drawn subtle
            // (weight 3) and labelled subtleCreated, subtleReused or skipped. Otherwise it is
            // drawn at weight 5 and labelled created, reused or failed.
            if (plantingCount >= 0 && CountVisible(doc, v, BuiltInCategory.OST_Topography) > 0)
            {
                string gSource;
                bool created, reused;
                EnsureGroundLine(doc, v, true, out gSource, out created, out reused);
                gAction = created ? "subtleCreated" : (reused ? "subtleReused" : "skipped");
                sb.AppendLine("GroundDatumSource=" + gSource);
            }
            else
            {
                string gSource;
                bool created, reused;
                EnsureGroundLine(doc, v, false, out gSource, out created, out reused);
                gAction = created ? "created" : (reused ? "reused" : "failed");
                sb.AppendLine("GroundDatumSource=" + gSource);
            }
            sb.AppendLine("GroundLineAction=" + gAction);
        }

        /// <summary>
        /// Despite its name, this first unhides the category where the view allows it, then reports
        /// whether it is now shown. It returns false when the category is missing or any call
        /// throws, and RestoreOrFallback calls it purely to force visibility.
        /// </summary>
        private static bool IsCategoryVisible(Document doc, View v, BuiltInCategory bic)
        {
            try
            {
                Category c = Category.GetCategory(doc, bic);
                if (c == null) return false;
                if (v.CanCategoryBeHidden(c.Id)) v.SetCategoryHidden(c.Id, false);
                return !v.GetCategoryHidden(c.Id);
            }
            catch { return false; }
        }

        /// <summary>
        /// A collector scoped to the view id returns only elements visible in that view, here
        /// limited to instances. Any exception yields 0, so an error looks the same as an empty
        /// category.
        /// </summary>
        private static int CountVisible(Document doc, View v, BuiltInCategory bic)
        {
            try
            {
                return new FilteredElementCollector(doc, v.Id).OfCategory(bic).WhereElementIsNotElementType().GetElementCount();
            }
            catch { return 0; }
        }

        // ------------------------------------------------------------------
        // Baseline capture / restore (Standard must return here)
        // ------------------------------------------------------------------

        private static void RestoreOrFallback(Document doc, View v, StringBuilder sb)
        {
            // An empty or missing blob takes the fallback below. A blob holding only the version
            // header is not empty, so it takes the replay path, where nothing matches and only the
            // closing cleanup has an effect.
            string blob = GetBaselineBlob(v);
            if (string.IsNullOrEmpty(blob))
            {
                if (sb != null) sb.AppendLine("BaselineStored=no");
                DeleteGroundLine(doc, v);
                // Fallback: remove the ground line and make Levels/Grids visible.
                IsCategoryVisible(doc, v, BuiltInCategory.OST_Levels);
                IsCategoryVisible(doc, v, BuiltInCategory.OST_Grids);
                return;
            }

            if (sb != null) sb.AppendLine("BaselineStored=yes");

            // Lines are matched by prefix case-insensitively and can come in any order. Unknown
            // prefixes such as StyleVersion are ignored, and each setting is guarded so a bad
            // value skips only that line. Each Substring offset equals its prefix length:
            // "DetailLevel=" is 12 characters, so "DetailLevel=Medium" yields "Medium".
            foreach (string line in blob.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("DetailLevel=", StringComparison.OrdinalIgnoreCase))
                {
                    // Enum.TryParse ignores case, and an unparsable name leaves the view's current
                    // detail level in place.
                    try { ViewDetailLevel dl; if (Enum.TryParse(line.Substring(12), true, out dl)) v.DetailLevel = dl; } catch { }
                }
                else if (line.StartsWith("DisplayStyle=", StringComparison.OrdinalIgnoreCase))
                {
                    try { DisplayStyle ds; if (Enum.TryParse(line.Substring(13), true, out ds)) v.DisplayStyle = ds; } catch { }
                }
                else if (line.StartsWith("ShadowIntensity=", StringComparison.OrdinalIgnoreCase))
                {
                    try { int x; if (int.TryParse(line.Substring(16), out x)) v.ShadowIntensity = x; } catch { }
                }
                else if (line.StartsWith("SunlightIntensity=", StringComparison.OrdinalIgnoreCase))
                {
                    try { int x; if (int.TryParse(line.Substring(18), out x)) v.SunlightIntensity = x; } catch { }
                }
                else if (line.StartsWith("SsIntensity=", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Parameter p = v.get_Parameter(AmbientShadowParameter);
                        int x;
                        // SsIntensity is written back only when the parameter exists and is
                        // writable. Otherwise the stored value is dropped.
                        if (p != null && !p.IsReadOnly && int.TryParse(line.Substring(12), out x)) p.Set(x);
                    }
                    catch { }
                }
                else if (line.StartsWith("SilhouetteEnabled=", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        ViewDisplayModel vdm = v.GetViewDisplayModel();
                        if (vdm != null)
                        {
                            // Only "1" or "true", in any case, re-enable silhouettes; any other
                            // text disables them. The capture writes "1" or "0".
                            vdm.EnableSilhouettes = string.Equals(line.Substring(18), "1", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(line.Substring(18), "true", StringComparison.OrdinalIgnoreCase);
                            v.SetViewDisplayModel(vdm);
                        }
                    }
                    catch { }
                }
                else if (line.StartsWith("DepthCueing=", StringComparison.OrdinalIgnoreCase))
                {
                    RestoreDepthCueing(v, line.Substring(12));
                }
                else if (line.StartsWith("Cat=", StringComparison.OrdinalIgnoreCase))
                {
                    // The text after "Cat=" goes to RestoreCategory, which rebuilds that
                    // category's hidden flag and overrides.
                    RestoreCategory(doc, v, line.Substring(4));
                }
            }

            // Remove the ground line and keep Levels/Grids visible.
            DeleteGroundLine(doc, v);
            IsCategoryVisible(doc, v, BuiltInCategory.OST_Levels);
            IsCategoryVisible(doc, v, BuiltInCategory.OST_Grids);
        }

        /// <summary>
        /// The record looks like "en=1|start=60|end=100|fade=35". A missing "en" disables depth
        /// cueing, while missing start, end or fade keep the view's current values. The method
        /// returns silently when the view cannot use depth cueing.
        /// </summary>
        private static void RestoreDepthCueing(View v, string rec)
        {
            try
            {
                if (!v.CanUseDepthCueing()) return;
                ViewDisplayDepthCueing dc = v.GetDepthCueing();
                if (dc == null) return;
                string[] parts = rec.Split(new char[] { '|' });
                dc.EnableDepthCueing = ReadInt(parts, "en", 0) == 1;
                try { dc.SetStartEndPercentages(ReadInt(parts, "start", dc.StartPercentage), ReadInt(parts, "end", dc.EndPercentage)); } catch { }
                try { dc.FadeTo = ReadInt(parts, "fade", dc.FadeTo); } catch { }
                v.SetDepthCueing(dc);
            }
            catch { }
        }

        /// <summary>
        /// The record looks like "OST_Windows|lw=-1|tr=0|hid=0|had=0|hf=0"; fewer than four parts
        /// or an unparsable category means it is ignored. "had=0" clears every override on the
        /// category by applying empty settings. "had=1" rebuilds only line weight (when above 0),
        /// transparency (when 0 or more) and halftone.
        /// </summary>
        private static void RestoreCategory(Document doc, View v, string rec)
        {
            string[] parts = rec.Split(new char[] { '|' });
            if (parts.Length < 4) return;
            BuiltInCategory bic;
            if (!Enum.TryParse(parts[0], true, out bic)) return;
            Category cat = Category.GetCategory(doc, bic);
            if (cat == null) return;

            int lw = ReadInt(parts, "lw", -1);
            int tr = ReadInt(parts, "tr", -1);
            int hidden = ReadInt(parts, "hid", 0);
            int hadOverride = ReadInt(parts, "had", 0);
            int hf = ReadInt(parts, "hf", 0);

            try { if (v.CanCategoryBeHidden(cat.Id)) v.SetCategoryHidden(cat.Id, hidden == 1); } catch { }
            try
            {
                if (hadOverride == 0)
                {
                    v.SetCategoryOverrides(cat.Id, new OverrideGraphicSettings());
                }
                else
                {
                    OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                    if (lw > 0) ogs.SetProjectionLineWeight(lw);
                    if (tr >= 0) ogs.SetSurfaceTransparency(tr);
                    if (hf == 1) ogs.SetHalftone(true);
                    v.SetCategoryOverrides(cat.Id, ogs);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first part whose prefix matches case-insensitively and whose value parses as
        /// an integer. For example, ["OST_Walls","lw=3","tr=0"] with key "lw" gives 3. An absent
        /// key or an unparsable value gives the fallback.
        /// </summary>
        private static int ReadInt(string[] parts, string key, int fallback)
        {
            string pre = key + "=";
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                {
                    int x;
                    if (int.TryParse(parts[i].Substring(pre.Length), out x)) return x;
                }
            }
            return fallback;
        }

        /// <summary>
        /// The blob starts with "StyleVersion=2", followed by view-level lines and then one Cat
        /// line per Cats row present in the document. Unreadable detail level, display style,
        /// shadow or sunlight values are replaced with fixed defaults (Fine, HLR, 0). The ambient,
        /// silhouette and depth-cueing lines are left out when unavailable, so restore leaves those
        /// settings untouched.
        /// </summary>
        private static string CaptureBaselineBlob(Document doc, View v)
        {
            var sb = new StringBuilder();
            sb.AppendLine("StyleVersion=" + PresentationVersion);
            try { sb.AppendLine("DetailLevel=" + v.DetailLevel); } catch { sb.AppendLine("DetailLevel=Fine"); }
            try { sb.AppendLine("DisplayStyle=" + v.DisplayStyle); } catch { sb.AppendLine("DisplayStyle=HLR"); }
            try { sb.AppendLine("ShadowIntensity=" + v.ShadowIntensity); } catch { sb.AppendLine("ShadowIntensity=0"); }
            try { sb.AppendLine("SunlightIntensity=" + v.SunlightIntensity); } catch { sb.AppendLine("SunlightIntensity=0"); }
            try
            {
                Parameter ssInt = v.get_Parameter(AmbientShadowParameter);
                if (ssInt != null) sb.AppendLine("SsIntensity=" + ssInt.AsInteger());
            }
            catch { }
            try
            {
                ViewDisplayModel vdm = v.GetViewDisplayModel();
                if (vdm != null) sb.AppendLine("SilhouetteEnabled=" + (vdm.EnableSilhouettes ? "1" : "0"));
            }
            catch { }
            try
            {
                if (v.CanUseDepthCueing())
                {
                    ViewDisplayDepthCueing dc = v.GetDepthCueing();
                    if (dc != null)
                        sb.AppendLine("DepthCueing=en=" + (dc.EnableDepthCueing ? "1" : "0")
                            + "|start=" + dc.StartPercentage + "|end=" + dc.EndPercentage + "|fade=" + dc.FadeTo);
                }
            }
            catch { }

            for (int i = 0; i < Cats.Length; i++)
            {
                CategoryStyle c = Cats[i];
                Category cat = Category.GetCategory(doc, c.Category);
                if (cat == null) continue;

                int hidden = 0;
                // When the hidden state cannot be read, 0 is recorded, so restore will show the
                // category.
                try { hidden = v.GetCategoryHidden(cat.Id) ? 1 : 0; } catch { }

                int lw = -1, tr = -1;
                int hadOverride = 0;
                int hf = 0;
                try
                {
                    OverrideGraphicSettings ogs = v.GetCategoryOverrides(cat.Id);
                    if (ogs != null)
                    {
                        lw = ogs.ProjectionLineWeight;
                        tr = ogs.Transparency;
                        hf = ogs.Halftone ? 1 : 0;
                        // hadOverride becomes 1 only when a real line weight, a positive
                        // transparency or halftone is present. For example, lw 3 gives had=1,
                        // while lw at InvalidPenNumber, tr 0 and hf 0 give had=0, which restore
                        // treats as "clear all overrides".
                        if ((lw > 0 && lw != OverrideGraphicSettings.InvalidPenNumber) || tr > 0 || hf == 1) hadOverride = 1;
                    }
                }
                catch { }

                // A typical line reads "Cat=OST_Walls|lw=-1|tr=0|hid=0|had=0|hf=0", with the
                // category written by enum name so RestoreCategory can parse it back.
                sb.AppendLine("Cat=" + c.Category + "|lw=" + lw + "|tr=" + tr + "|hid=" + hidden +
                              "|had=" + hadOverride + "|hf=" + hf);
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // DetailCurve ground line
        // ------------------------------------------------------------------

        private static void EnsureGroundLine(Document doc, View v, bool subtle,
            out string source, out bool created, out bool reused)
        {
            // The outputs are reset first. On any early return they stay empty or false, which
            // ApplyPresentation reports as skipped or failed.
            source = "";
            created = false;
            reused = false;
            if (doc == null || v == null) return;

            // Find our existing ground DetailCurve (reused).
            DetailCurve existing = FindGroundLine(doc, v);

            SiteGroundHelper.GroundElevationSource gsrc;
            // The ground height is looked up at the view origin, and the helper's source kind is
            // returned for the report.
            double groundZ = SiteGroundHelper.GetGroundElevationFeet(doc, v.Origin, out gsrc);
            source = gsrc.ToString();
            // Place the line at ground elevation along the view's horizontal axis.
            XYZ right = v.RightDirection.Normalize();
            XYZ up = v.UpDirection.Normalize();
            XYZ origin = v.Origin;
            // groundDelta is the signed distance from the view origin to ground height along the
            // view's up direction. For example, origin Z 12, groundZ 2 and up (0,0,1) give -10.
            double groundDelta = (new XYZ(origin.X, origin.Y, groundZ) - origin).DotProduct(up);

            // Width = horizontal extent of the main elements, else the crop box.
            double xMin, xMax;
            // Offsets are signed distances along the right direction from the view origin. Without
            // element extents, the crop box's Min.X and Max.X are used directly as those offsets,
            // and with no crop box nothing is drawn and any existing line is kept.
            if (!TryGetViewHorizontalExtent(doc, v, out xMin, out xMax))
            {
                BoundingBoxXYZ cb = null;
                try { cb = v.CropBox; } catch { }
                if (cb == null) return;
                xMin = cb.Min.X;
                xMax = cb.Max.X;
            }
            double overhang = GroundOverhangMm / 304.8;
            // For example, an extent of -5 to 20 ft becomes -7.46 to 22.46 ft. A width under 0.001
            // ft returns without touching the view.
            xMin -= overhang;
            xMax += overhang;
            if (xMax - xMin < 0.001) return;

            // For example, origin (0,0,12), right (1,0,0), xMin -7.46 and delta -10 give p1
            // (-7.46,0,2), a point at ground height.
            XYZ p1 = origin + (right * xMin) + (up * groundDelta);
            XYZ p2 = origin + (right * xMax) + (up * groundDelta);

            bool hadExisting = existing != null;
            // An existing line is deleted and a new one created rather than moved. "Reused"
            // therefore means a previous line was replaced, and the element id changes on each
            // run.
            if (existing != null)
            {
                try
                {
                    doc.Delete(existing.Id);
                }
                catch { }
            }

            try
            {
                DetailCurve dc = doc.Create.NewDetailCurve(v, Line.CreateBound(p1, p2));
                if (dc == null) return;

                // The comment tag is how later runs and DeleteGroundLine find this line.
                SiteGroundHelper.TrySetElementComment(dc, GroundLineComment);

                // lw 3 subtle / lw 5 otherwise, color black.
                try
                {
                    OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                    // The override is per element in this view: weight 3 when subtle, 5 otherwise,
                    // always black.
                    ogs.SetProjectionLineWeight(subtle ? 3 : 5);
                    ogs.SetProjectionLineColor(new Color(0, 0, 0));
                    v.SetElementOverrides(dc.Id, ogs);
                }
                catch { }

                // Bring the ground line to the front.
                try { DetailElementOrderUtils.BringToFront(doc, v, dc.Id); } catch { }

                // These are set only after creation succeeds. If creation throws after an old line
                // was deleted, both stay false and the view is left with no ground line.
                created = !hadExisting;
                reused = hadExisting;
            }
            catch
            {
                // Line creation failed — degrade; never crash caller.
            }
        }

        /// <summary>
        /// Horizontal extent of elevation elements (walls, roofs, structural columns, floors),
        /// measured along the view's right direction. Returns false when nothing is found.
        /// </summary>
        private static bool TryGetViewHorizontalExtent(Document doc, View v, out double xMin, out double xMax)
        {
            xMin = 0;
            xMax = 0;

            // Positions are measured in the same frame EnsureGroundLine uses for p1 and p2: signed
            // distances from the view origin along the normalised right direction.
            XYZ right = v.RightDirection.Normalize();
            XYZ origin = v.Origin;
            bool have = false;
            double min = 0, max = 0;

            BuiltInCategory[] cats = new BuiltInCategory[]
            {
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Roofs,
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_Floors
            };

            for (int c = 0; c < cats.Length; c++)
            {
                IList<Element> els;
                try
                {
                    // A category whose collector throws is skipped, and the remaining categories
                    // still contribute.
                    els = new FilteredElementCollector(doc, v.Id).OfCategory(cats[c]).WhereElementIsNotElementType().ToElements();
                }
                catch
                {
                    continue;
                }

                for (int i = 0; i < els.Count; i++)
                {
                    Element e = els[i];
                    if (e == null) continue;

                    BoundingBoxXYZ bb = null;
                    // The box seen in this view is tried first, then the element's model box.
                    // Elements with neither are ignored.
                    try { bb = e.get_BoundingBox(v); } catch { }
                    if (bb == null)
                    {
                        try { bb = e.get_BoundingBox(null); } catch { }
                    }
                    if (bb == null) continue;

                    // Project 8 bbox corners onto the view's horizontal axis.
                    XYZ[] corners = new XYZ[]
                    {
                        new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                        new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                        new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                        new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
                    };

                    for (int k = 0; k < corners.Length; k++)
                    {
                        // Each corner is projected onto the right axis. For example, corners
                        // spanning offsets -3 to 12 give min -3 and max 12, widened by later
                        // elements.
                        double x = (corners[k] - origin).DotProduct(right);
                        if (!have)
                        {
                            min = x;
                            max = x;
                            have = true;
                        }
                        else
                        {
                            if (x < min) min = x;
                            if (x > max) max = x;
                        }
                    }
                }
            }

            // A zero-width result (under 0.0001 ft) counts as not found, so the caller falls back
            // to the crop box.
            if (!have || (max - min) < 0.0001) return false;
            xMin = min;
            xMax = max;
            return true;
        }

        /// <summary>
        /// Searches only curve elements visible in this view and returns the first detail curve
        /// whose comment equals the tag, or null.
        /// </summary>
        private static DetailCurve FindGroundLine(Document doc, View v)
        {
            IList<Element> dets = new FilteredElementCollector(doc, v.Id)
                .OfClass(typeof(CurveElement)).WhereElementIsNotElementType().ToElements();

            for (int i = 0; i < dets.Count; i++)
            {
                DetailCurve dc = dets[i] as DetailCurve;
                if (dc == null) continue;
                if (string.Equals(SiteGroundHelper.GetElementComment(dc), GroundLineComment, StringComparison.OrdinalIgnoreCase))
                    return dc;
            }
            return null;
        }

        /// <summary>
        /// Does nothing when no tagged line exists. A failed delete is ignored, so the line may
        /// remain.
        /// </summary>
        private static void DeleteGroundLine(Document doc, View v)
        {
            DetailCurve dc = FindGroundLine(doc, v);
            if (dc == null) return;
            try { doc.Delete(dc.Id); } catch { }
        }

        // ------------------------------------------------------------------
        // Versioned schema storage (one entity per view)
        // ------------------------------------------------------------------

        private static Schema GetOrCreateSchema()
        {
            // The schema registered under the GUID is reused when present. Otherwise one is built
            // with public read and write access and three simple fields.
            Schema s = Schema.Lookup(SchemaGuid);
            if (s != null) return s;

            SchemaBuilder b = new SchemaBuilder(SchemaGuid);
            b.SetSchemaName(SchemaName);
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.SetVendorId("RAIP");
            b.AddSimpleField(FieldCurrentStyle, typeof(string));
            b.AddSimpleField(FieldBaselineBlob, typeof(string));
            b.AddSimpleField(FieldBaselineStored, typeof(int));
            return b.Finish();
        }

        /// <summary>
        /// Defaults are set before any return, so on failure callers get Standard, "", false and 0.
        /// The method returns false when there is no valid entity or reading throws.
        /// </summary>
        private static bool TryReadVersionedState(View v, out string currentStyle, out string baselineBlob, out bool baselineStored, out int version)
        {
            currentStyle = StyleStandard;
            baselineBlob = "";
            baselineStored = false;
            version = 0;
            if (v == null) return false;
            try
            {
                Schema schema = GetOrCreateSchema();
                Entity e = v.GetEntity(schema);
                if (e == null || !e.IsValid()) return false;

                // Null field values fall back to Standard and "" so callers never receive null.
                currentStyle = e.Get<string>(FieldCurrentStyle) ?? StyleStandard;
                baselineBlob = e.Get<string>(FieldBaselineBlob) ?? "";
                baselineStored = e.Get<int>(FieldBaselineStored) == 1;
                // Absent version = V1.
                version = 1;
                // Version is 2 when the blob contains "StyleVersion=2" and 1 otherwise, including
                // for an empty blob.
                if (!string.IsNullOrEmpty(baselineBlob) && baselineBlob.IndexOf("StyleVersion=2", StringComparison.OrdinalIgnoreCase) >= 0)
                    version = 2;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A new entity replaces the view's entity on every write, so all three fields must be
        /// passed each time. When version is 2 or more and the blob has no StyleVersion line, a
        /// header is prepended, so "" becomes "StyleVersion=2" plus a newline. Failures are
        /// swallowed.
        /// </summary>
        private static void WriteVersionedState(View v, string currentStyle, string baselineBlob, bool baselineStored, int version)
        {
            if (v == null) return;
            try
            {
                string blob = baselineBlob ?? "";
                if (version >= 2 && blob.IndexOf("StyleVersion=", StringComparison.OrdinalIgnoreCase) < 0)
                    blob = "StyleVersion=" + version + Environment.NewLine + blob;
                Entity e = new Entity(GetOrCreateSchema());
                e.Set<string>(FieldCurrentStyle, currentStyle ?? StyleStandard);
                e.Set<string>(FieldBaselineBlob, blob);
                e.Set<int>(FieldBaselineStored, baselineStored ? 1 : 0);
                v.SetEntity(e);
            }
            catch { }
        }

        /// <summary>
        /// Returns the stored blob, or "" when the view has no readable state.
        /// </summary>
        private static string GetBaselineBlob(View v)
        {
            string cur, blob;
            bool stored;
            int version;
            TryReadVersionedState(v, out cur, out blob, out stored, out version);
            return blob ?? "";
        }

        /// <summary>
        /// A baseline counts only when the stored flag is 1 and the blob is non-empty. A
        /// header-only blob written with flag 0 by the Standard path does not count.
        /// </summary>
        private static bool HasBaseline(View v)
        {
            string cur, blob;
            bool stored;
            int version;
            if (!TryReadVersionedState(v, out cur, out blob, out stored, out version)) return false;
            return stored && !string.IsNullOrEmpty(blob);
        }

        /// <summary>
        /// Creates the RevitAIPlugin folder under the temp path when needed and appends a timestamp
        /// line followed by the report. Any file error is ignored, so logging never stops styling.
        /// </summary>
        private static void Log(string text)
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                File.AppendAllText(Path.Combine(path, "GalroLiaElevationPresentationV2.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + text + Environment.NewLine);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Categories
        // ------------------------------------------------------------------

        private enum Treat { Primary, Glazing, SiteCon, Hide, ShowWithOverride }

        /// <summary>
        /// One row per category. LineWeight and Transparency of 0 mean no override, and Halftone
        /// adds halftone. Mode decides between hiding and showing with overrides, and only Glazing
        /// rows also get the colour fill.
        /// </summary>
        private sealed class CategoryStyle
        {
            public BuiltInCategory Category;
            public Treat Mode;
            public int LineWeight;
            public int Transparency;
            public bool Halftone;
        }

        /// <summary>
        /// Rows are captured and styled in this order. The rows given as numeric casts are handled
        /// like the named Hide rows. When the enum has no name for one, it is written to the
        /// baseline as numeric text, which Enum.TryParse in RestoreCategory accepts.
        /// </summary>
        private static readonly CategoryStyle[] Cats = new CategoryStyle[]
        {
            new CategoryStyle { Category = BuiltInCategory.OST_Walls,           Mode = Treat.Primary,           LineWeight = 3 },
            new CategoryStyle { Category = BuiltInCategory.OST_Roofs,           Mode = Treat.Primary,           LineWeight = 3 },
            new CategoryStyle { Category = BuiltInCategory.OST_StructuralColumns, Mode = Treat.Primary,         LineWeight = 2 },
            new CategoryStyle { Category = BuiltInCategory.OST_Doors,           Mode = Treat.Primary,           LineWeight = 2 },
            new CategoryStyle { Category = BuiltInCategory.OST_CurtainWallMullions, Mode = Treat.Primary,       LineWeight = 2 },
            new CategoryStyle { Category = BuiltInCategory.OST_Windows,         Mode = Treat.Glazing,           LineWeight = 2, Transparency = GlazingTransparency },
            new CategoryStyle { Category = BuiltInCategory.OST_CurtainWallPanels, Mode = Treat.Glazing,         LineWeight = 1, Transparency = GlazingTransparency },
            new CategoryStyle { Category = BuiltInCategory.OST_Levels,          Mode = Treat.ShowWithOverride,  LineWeight = 2 },
            new CategoryStyle { Category = BuiltInCategory.OST_Grids,           Mode = Treat.ShowWithOverride,  LineWeight = 1 },
            new CategoryStyle { Category = BuiltInCategory.OST_Planting,        Mode = Treat.SiteCon,           LineWeight = 1, Transparency = ContextTransparency, Halftone = true },
            new CategoryStyle { Category = BuiltInCategory.OST_Entourage,       Mode = Treat.SiteCon,           LineWeight = 1, Transparency = ContextTransparency, Halftone = true },
            new CategoryStyle { Category = BuiltInCategory.OST_Topography,      Mode = Treat.SiteCon,           LineWeight = 1, Halftone = true },
            new CategoryStyle { Category = BuiltInCategory.OST_Site,            Mode = Treat.SiteCon,           LineWeight = 1, Halftone = true },
            new CategoryStyle { Category = BuiltInCategory.OST_Furniture,       Mode = Treat.Hide },
            new CategoryStyle { Category = BuiltInCategory.OST_FurnitureSystems, Mode = Treat.Hide },
            new CategoryStyle { Category = BuiltInCategory.OST_Rooms,           Mode = Treat.Hide },
            new CategoryStyle { Category = BuiltInCategory.OST_RoomTags,        Mode = Treat.Hide },
            new CategoryStyle { Category = BuiltInCategory.OST_RoomSeparationLines, Mode = Treat.Hide },
            new CategoryStyle { Category = BuiltInCategory.OST_CLines,          Mode = Treat.Hide },
            new CategoryStyle { Category = (BuiltInCategory)(-2009645),         Mode = Treat.Hide },
            new CategoryStyle { Category = (BuiltInCategory)(-2009630),         Mode = Treat.Hide },
            new CategoryStyle { Category = (BuiltInCategory)(-2009636),         Mode = Treat.Hide },
            new CategoryStyle { Category = (BuiltInCategory)(-2009639),         Mode = Treat.Hide },
        };
    }
}
