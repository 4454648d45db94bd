/*
 * Changes how helper detail curves look, in two ways, without moving or re-referencing them.
 * TryApplyInvisibleLineStyle gives a curve the document's Invisible Lines graphics style.
 * TryResolveInvisibleLinesGraphicsStyle finds that style by searching the Lines category's
 * subcategories and then all GraphicsStyle elements, remembering the found id in a static field
 * across calls. ApplyBlackProjectionOverridesToKnownHelpers instead sets a black projection line
 * colour on each candidate in one plan view and writes a fixed-format log block per candidate.
 * Both change the document and must run inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Cosmetic only: invisible line style or a black view-specific projection colour on helper
    /// DetailCurves. No geometry is changed.
    /// </summary>
    public static class FullStackHelperMarkerGraphics
    {
        /// <summary>
        /// An element to override plus a free-text Purpose, which the code here does not read.
        /// </summary>
        public sealed class HelperMarkerCandidate
        {
            public ElementId ElementId;
            public string Purpose;
        }

        /// <summary>
        /// Names tried in this order, compared ignoring case, before the looser search for any name
        /// containing "invisible".
        /// </summary>
        private static readonly string[] InvisibleLineSubCategoryNames = new[]
        {
            "<Invisible lines>",
            "Invisible lines",
            "<Invisible Lines>",
            "Invisible Lines"
        };

        /// <summary>
        /// Static, so the id survives across calls and documents; each use re-reads it from the
        /// given document and discards it when it no longer resolves to a GraphicsStyle.
        /// </summary>
        private static ElementId _cachedInvisibleLinesGraphicsStyleId = ElementId.InvalidElementId;

        /// <summary>
        /// Resolves the Invisible Lines graphics style, by line subcategory first and then by name,
        /// caching its id.
        /// </summary>
        public static GraphicsStyle TryResolveInvisibleLinesGraphicsStyle(Document doc, out bool resolved)
        {
            resolved = false;
            if (doc == null)
                return null;

            // Cached path: an id that still maps to a GraphicsStyle in doc is returned at once
            // without searching.
            if (_cachedInvisibleLinesGraphicsStyleId != null
                && _cachedInvisibleLinesGraphicsStyleId != ElementId.InvalidElementId)
            {
                Element cached = doc.GetElement(_cachedInvisibleLinesGraphicsStyleId);
                if (cached is GraphicsStyle gsCached)
                {
                    resolved = true;
                    return gsCached;
                }

                _cachedInvisibleLinesGraphicsStyleId = ElementId.InvalidElementId;
            }

            // Category lookup first, name lookup second; whichever succeeds refreshes the cache.
            // When both fail, resolved stays false, null is returned and the cache stays invalid,
            // so the next call searches again.
            GraphicsStyle resolvedStyle = TryGetInvisibleLinesByCategory(doc);
            if (resolvedStyle != null)
            {
                _cachedInvisibleLinesGraphicsStyleId = resolvedStyle.Id;
                resolved = true;
                return resolvedStyle;
            }

            GraphicsStyle byName = TryFindInvisibleLinesGraphicsStyleByName(doc);
            if (byName != null)
            {
                _cachedInvisibleLinesGraphicsStyleId = byName.Id;
                resolved = true;
                return byName;
            }

            return null;
        }

        /// <summary>
        /// Returns true only when a style was resolved and assigning it did not throw; the curve's
        /// geometry is left unchanged.
        /// </summary>
        public static bool TryApplyInvisibleLineStyle(Document doc, DetailCurve detailCurve)
        {
            if (doc == null || detailCurve == null)
                return false;

            GraphicsStyle style = TryResolveInvisibleLinesGraphicsStyle(doc, out bool resolved);
            if (!resolved || style == null)
                return false;

            try
            {
                if (detailCurve is CurveElement cv)
                    cv.LineStyle = style;
                else
                    detailCurve.LineStyle = style;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The override colour is black (0,0,0). Only the projection line colour
        /// in this one view is set, and geometry and references are untouched.
        /// </summary>
        public static void ApplyBlackProjectionOverridesToKnownHelpers(
            Document doc,
            ViewPlan plan,
            string sideName,
            IList<HelperMarkerCandidate> candidates,
            StringBuilder log)
        {
            // With nothing to process, a single block with an empty markerId and
            // reason=noCandidates is logged, so the side still appears in the log.
            if (doc == null || plan == null || candidates == null || candidates.Count == 0)
            {
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING TERMINAL MARKER GRAPHICS");
                    log.AppendLine("--------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("markerId=");
                    log.AppendLine("markerColour=0,0,0");
                    log.AppendLine("markerGeometryModified=no");
                    log.AppendLine("markerReferenceModified=no");
                    log.AppendLine("markerPositionModified=no");
                    log.AppendLine("overrideApplied=no");
                    log.AppendLine("overrideColour=0,0,0");
                    log.AppendLine("dimensionGeometryTouched=no");
                    log.AppendLine("reason=noCandidates");
                }
                return;
            }

            // One settings object with only the projection line colour set is reused for every
            // candidate.
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(new Color(0, 0, 0));

            HashSet<long> seen = new HashSet<long>();
            for (int i = 0; i < candidates.Count; i++)
            {
                HelperMarkerCandidate c = candidates[i];
                // Null or invalid ids are skipped without a log block. A repeated id value is
                // caught by the seen set, so each element is overridden and logged at most once.
                if (c == null || c.ElementId == null || c.ElementId == ElementId.InvalidElementId)
                    continue;
                if (!seen.Add(GalroLiaElementIdCompat.GetValue(c.ElementId)))
                    continue;

                // Anything that is not a DetailCurve is not overridden but is still logged with
                // reason=notDetailCurve; a thrown exception is logged with its message instead of
                // stopping the loop.
                DetailCurve dc = doc.GetElement(c.ElementId) as DetailCurve;
                bool applied = false;
                string reason = "notDetailCurve";
                if (dc != null)
                {
                    try
                    {
                        plan.SetElementOverrides(dc.Id, ogs);
                        applied = true;
                        reason = "viewSpecificProjectionLineColor";
                    }
                    catch (Exception ex)
                    {
                        reason = "SetElementOverridesFailed:" + (ex != null ? ex.Message : string.Empty);
                    }
                }

                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING TERMINAL MARKER GRAPHICS");
                    log.AppendLine("--------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("markerId=" + (c.ElementId != null && c.ElementId != ElementId.InvalidElementId
                        ? GalroLiaElementIdCompat.GetValue(c.ElementId).ToString()
                        : "0"));
                    log.AppendLine("markerColour=0,0,0");
                    log.AppendLine("markerGeometryModified=no");
                    log.AppendLine("markerReferenceModified=no");
                    log.AppendLine("markerPositionModified=no");
                    log.AppendLine("overrideApplied=" + (applied ? "yes" : "no"));
                    log.AppendLine("overrideColour=0,0,0");
                    log.AppendLine("dimensionGeometryTouched=no");
                    // The reason line appears only for failures, so a successful block ends at
                    // dimensionGeometryTouched.
                    if (!applied)
                        log.AppendLine("reason=" + reason);
                }
            }
        }

        /// <summary>
        /// Makes two passes over the Lines subcategories: first exact names in
        /// InvisibleLineSubCategoryNames order, then the first subcategory whose name contains
        /// "invisible" anywhere. Each match must supply a projection graphics style. Any exception
        /// returns null, so the caller moves on to the name search.
        /// </summary>
        private static GraphicsStyle TryGetInvisibleLinesByCategory(Document doc)
        {
            try
            {
                Category linesCat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                if (linesCat == null || linesCat.SubCategories == null)
                    return null;

                for (int n = 0; n < InvisibleLineSubCategoryNames.Length; n++)
                {
                    string want = InvisibleLineSubCategoryNames[n];
                    // The outer loop runs over names, so an earlier name in the list wins even if
                    // a subcategory with a later-listed name comes first in the collection.
                    foreach (Category sub in linesCat.SubCategories)
                    {
                        if (sub == null || sub.Name == null)
                            continue;
                        if (!string.Equals(sub.Name, want, StringComparison.OrdinalIgnoreCase))
                            continue;
                        GraphicsStyle gs = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                        if (gs != null)
                            return gs;
                    }
                }

                foreach (Category sub in linesCat.SubCategories)
                {
                    if (sub == null || sub.Name == null)
                        continue;
                    if (sub.Name.IndexOf("invisible", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    GraphicsStyle gs = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                    if (gs != null)
                        return gs;
                }
            }
            catch
            {
                // fall through to name lookup
            }

            return null;
        }

        /// <summary>
        /// Makes the same two passes over every GraphicsStyle in the document, limited to
        /// projection styles: exact names first, then any name containing "invisible". It returns
        /// the first hit in collector order.
        /// </summary>
        private static GraphicsStyle TryFindInvisibleLinesGraphicsStyleByName(Document doc)
        {
            try
            {
                List<GraphicsStyle> styles = new List<GraphicsStyle>(
                    new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>());

                for (int n = 0; n < InvisibleLineSubCategoryNames.Length; n++)
                {
                    string want = InvisibleLineSubCategoryNames[n];
                    for (int i = 0; i < styles.Count; i++)
                    {
                        GraphicsStyle gs = styles[i];
                        if (gs == null || gs.Name == null)
                            continue;
                        if (gs.GraphicsStyleType != GraphicsStyleType.Projection)
                            continue;
                        if (!string.Equals(gs.Name, want, StringComparison.OrdinalIgnoreCase))
                            continue;
                        return gs;
                    }
                }

                for (int i = 0; i < styles.Count; i++)
                {
                    GraphicsStyle gs = styles[i];
                    if (gs == null || gs.Name == null || gs.GraphicsStyleType != GraphicsStyleType.Projection)
                        continue;
                    if (gs.Name.IndexOf("invisible", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    return gs;
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }
    }
}
