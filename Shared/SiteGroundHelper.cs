/*
 * Site-ground support for Revit documents: it picks a ground datum from project levels (falling
 * back to topography points or zero), tags site-ground elements through their Comments parameter,
 * and finds or creates the filled region type used to draw ground with an earth drafting pattern.
 * Level lookup and topography sampling feed GetGroundElevationFeet, while the filled-region-type
 * and pattern helpers build on one another. The methods that duplicate types, set patterns,
 * overrides or comments modify the document, so callers need an open Revit transaction around
 * them. Nearly every Revit call is wrapped so that failures produce null, false or no change
 * rather than an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitAIPlugin.Shared
{
    /// <summary>Shared helpers for GalroLia site / ground slab geometry and level lookup.</summary>
    public static class SiteGroundHelper
    {
        /// <summary>Site ground extent above datum, in millimetres.</summary>
        public const double SiteGroundAboveDatumMm = 150;

        /// <summary>Site ground extent below datum, in millimetres.</summary>
        public const double SiteGroundBelowDatumMm = 150;

        /// <summary>Filled region type name and Comments tags for GalroLia site ground elements.</summary>
        public const string RegionTypeName = "GALROLIA_SITE_GROUND_V1";
        /// <summary>
        /// The legacy names are still accepted when matching, so elements and types tagged with the
        /// older prefix keep being recognised.
        /// </summary>
        public const string RegionTypeNameLegacy = "AI_SITE_GROUND_V1";
        public const string InstanceComment = "GALROLIA_SITE_GROUND_V1";
        public const string InstanceCommentLegacy = "AI_SITE_GROUND_V1";
        public const string TopLineComment = "GALROLIA_SITE_GROUND_TOP_V1";
        public const string TopLineCommentLegacy = "AI_SITE_GROUND_TOP_V1";

        /// <summary>
        /// Matches a Comments value against the region type names; these strings are the same as
        /// the instance comment tags.
        /// </summary>
        public static bool IsInstanceCommentValue(string comment)
        {
            return GalroLiaNamedIdentities.NameEqualsAny(comment, new[] { RegionTypeName, RegionTypeNameLegacy });
        }

        public static bool IsTopLineCommentValue(string comment)
        {
            return GalroLiaNamedIdentities.NameEqualsAny(comment, new[] { TopLineComment, TopLineCommentLegacy });
        }

        /// <summary>True when at least one topography surface exists in the doc.</summary>
        public static bool HasProjectTopography(Document doc)
        {
            // IsValidObject drops surfaces whose Revit objects are no longer valid, so only usable
            // surfaces count.
            if (doc == null) return false;
            return new FilteredElementCollector(doc)
                .OfClass(typeof(TopographySurface))
                .WhereElementIsNotElementType()
                .Cast<TopographySurface>()
                .Any(t => t != null && t.IsValidObject);
        }

        /// <summary>
        /// Site, Ngl, Level0 and ClosestZero come from the level search; Topography and
        /// ZeroFallback are set only by GetGroundElevationFeet.
        /// </summary>
        public enum GroundElevationSource
        {
            Topography,
            Site,
            Ngl,
            Level0,
            ClosestZero,
            ZeroFallback
        }

        /// <summary>
        /// Project ground / datum elevation in feet (Revit internal Z at model origin).
        /// Priority: Site / named site datum, then NGL / natural ground, then Level 0, then closest-to-zero level,
        /// then topography, then literal zero.
        /// <paramref name="nearPoint"/> is only used for topography elevation sampling.
        /// </summary>
        public static double GetGroundElevationFeet(Document doc, XYZ nearPoint, out GroundElevationSource source)
        {
            source = GroundElevationSource.ZeroFallback;
            if (doc == null) return 0.0;

            // The level search succeeds whenever the document has at least one level, so
            // topography is reached only in a document with no levels.
            if (TryFindPreferredSiteDatumLevel(doc, out var datum, out var datumSource) && datum != null)
            {
                source = datumSource;
                return datum.Elevation;
            }

            if (TryGetNearbyTopographyElevation(doc, nearPoint, out var zTopo))
            {
                source = GroundElevationSource.Topography;
                return zTopo;
            }

            // Reached with no levels and no usable topography points; the result is then the
            // internal origin Z.
            source = GroundElevationSource.ZeroFallback;
            return 0.0;
        }

        /// <summary>Overload without source diagnostics or a sampling point.</summary>
        public static double GetGroundElevationFeet(Document doc)
        {
            GroundElevationSource _;
            return GetGroundElevationFeet(doc, null, out _);
        }

        /// <remarks>
        /// Returns the datum level used by the site-ground picker / focused pair search.
        /// Prefer <see cref="TryFindPreferredSiteDatumLevel"/> when you need the resolution path.
        /// </remarks>
        public static Level FindPreferredGroundLevel(Document doc)
        {
            return FindPreferredSiteDatumLevel(doc);
        }

        /// <summary>
        /// Picks the site/ground datum for overlay + point picking: explicit site name, then NGL, then Level 0,
        /// then the level closest to zero (GalroLia ground datum fallback).
        /// </summary>
        public static Level FindPreferredSiteDatumLevel(Document doc)
        {
            TryFindPreferredSiteDatumLevel(doc, out var level, out _);
            return level;
        }

        public static bool TryFindPreferredSiteDatumLevel(Document doc, out Level level, out GroundElevationSource source)
        {
            level = null;
            source = GroundElevationSource.ZeroFallback;
            if (doc == null) return false;

            // Sorting by elevation makes each pass below return the lowest matching level when
            // several names qualify.
            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .Where(l => l != null)
                .OrderBy(l => l.Elevation)
                .ToList();
            if (levels.Count == 0) return false;

            for (int i = 0; i < levels.Count; i++)
            {
                string name = NormalizeLevelName(levels[i].Name);
                // Names are compared after trimming and uppercasing, so "Site Level 1" becomes
                // "SITE LEVEL 1" and matches here.
                if (name == "SITE" || name.Contains("SITE LEVEL"))
                {
                    level = levels[i];
                    source = GroundElevationSource.Site;
                    return true;
                }
            }

            for (int i = 0; i < levels.Count; i++)
            {
                string name = NormalizeLevelName(levels[i].Name);
                // The space-delimited checks keep NGL as a separate word: "Existing NGL" and "NGL
                // Datum" match, but "ANGLE" does not.
                if (name == "NGL" || name.StartsWith("NGL ", StringComparison.Ordinal) || name.EndsWith(" NGL", StringComparison.Ordinal)
                    || name.Contains(" NGL ") || name.Contains("NATURAL GROUND"))
                {
                    level = levels[i];
                    source = GroundElevationSource.Ngl;
                    return true;
                }
            }

            for (int i = 0; i < levels.Count; i++)
            {
                string name = NormalizeLevelName(levels[i].Name);
                // Substring matching also picks up names such as "Level 01", because "LEVEL 01"
                // contains "LEVEL 0".
                if (name == "LEVEL 0" || name.Contains("LEVEL 0") || name == "ZERO LEVEL" || name.Contains("ZERO LEVEL"))
                {
                    level = levels[i];
                    source = GroundElevationSource.Level0;
                    return true;
                }
            }

            // OrderBy is stable and the list is already sorted by elevation, so for levels at -2
            // ft and +2 ft the lower one, -2 ft, wins the tie.
            level = levels.OrderBy(l => Math.Abs(l.Elevation)).First();
            source = GroundElevationSource.ClosestZero;
            return level != null;
        }

        public static string NormalizeLevelName(string name)
        {
            // Null names become empty, so the Contains and StartsWith calls in the callers never
            // see null.
            if (name == null) return string.Empty;
            return name.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Samples mean topography Z from points near <paramref name="nearPoint"/> when present; else any points.
        /// </summary>
        public static bool TryGetNearbyTopographyElevation(Document doc, XYZ nearPoint, out double elevationFeet)
        {
            elevationFeet = 0.0;
            if (doc == null) return false;

            var topos = new FilteredElementCollector(doc)
                .OfClass(typeof(TopographySurface))
                .WhereElementIsNotElementType()
                .Cast<TopographySurface>()
                .Where(t => t != null && t.IsValidObject)
                .ToList();
            if (topos.Count == 0) return false;

            // Only the first valid topography surface is sampled; points on any other surfaces are
            // ignored.
            var ctx = topos.FirstOrDefault();
            if (ctx == null) return false;

            IList<XYZ> pts = null;
            try
            {
                pts = ctx.GetPoints();
            }
            catch
            {
            }

            if (pts == null || pts.Count == 0) return false;

            // Points within 30000 mm horizontally of the anchor are averaged; Z is not part of the
            // distance test.
            double near = MmToFeet(30000.0);
            double nearSq = near * near;
            var anchor = nearPoint ?? XYZ.Zero;
            double sum = 0;
            int n = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                if (p == null) continue;
                // With no sampling point every point passes, and the result is the mean over the
                // whole surface.
                if (nearPoint != null)
                {
                    double dx = p.X - anchor.X, dy = p.Y - anchor.Y;
                    if (dx * dx + dy * dy > nearSq) continue;
                }

                sum += p.Z;
                n++;
            }

            // When no point lies within the radius, all points are averaged instead; for example,
            // nearby Z values 10 and 12 give 11, but if only a far point at 50 exists the result
            // is 50.
            if (n == 0)
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    if (pts[i] == null) continue;
                    sum += pts[i].Z;
                    n++;
                }
            }

            if (n == 0) return false;

            elevationFeet = sum / n;
            return true;
        }

        /// <summary>Gets the GalroLia site ground filled region type, duplicating an existing type when missing.</summary>
        public static FilledRegionType GetOrCreateSiteGroundFilledRegionType(Document doc)
        {
            return GetOrCreateSiteGroundFilledRegionType(doc, null);
        }

        /// <summary>Same as <see cref="GetOrCreateSiteGroundFilledRegionType(Document)"/>; optional <paramref name="patternInfo"/> receives the assigned pattern.</summary>
        public static FilledRegionType GetOrCreateSiteGroundFilledRegionType(Document doc, EarthPatternInfo patternInfo)
        {
            if (doc == null) return null;

            // Reuse an existing GalroLia type when present.
            foreach (FilledRegionType t in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>())
            {
                // A matching existing type is returned as is, apart from having its earth pattern
                // refreshed.
                if (t.Name != null && GalroLiaNamedIdentities.NameEqualsAny(t.Name, new[] { RegionTypeName, RegionTypeNameLegacy }))
                {
                    TryAssignEarthFillPattern(doc, t, patternInfo);
                    return t;
                }
            }

            // Takes the first type whose name does not contain the site-ground name as the
            // template, and falls back to any filled region type.
            var sample = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault(x => x.Name != null && x.Name.IndexOf("GALROLIA_SITE_GROUND_V1", StringComparison.OrdinalIgnoreCase) < 0)
                          ?? new FilteredElementCollector(doc)
                              .OfClass(typeof(FilledRegionType))
                              .Cast<FilledRegionType>()
                              .FirstOrDefault();

            // A document with no filled region types at all cannot supply a template, so nothing
            // is created.
            if (sample == null) return null;

            var typ = sample.Duplicate(RegionTypeName) as FilledRegionType;
            // If the duplicate is not a FilledRegionType, the template type itself gets the
            // pattern and is returned.
            if (typ == null)
            {
                TryAssignEarthFillPattern(doc, sample, patternInfo);
                return sample;
            }

            TryAssignEarthFillPattern(doc, typ, patternInfo);
            return typ;
        }

        /// <summary>
        /// Sets the foreground pattern of <paramref name="t"/> to the preferred earth drafting fill when one is found
        /// (see <see cref="FindPreferredEarthDraftingPattern"/>).
        /// </summary>
        public static void TryAssignEarthFillPattern(Document doc, FilledRegionType t)
        {
            TryAssignEarthFillPattern(doc, t, null);
        }

        /// <summary>Same as <see cref="TryAssignEarthFillPattern(Document,FilledRegionType)"/>; optional <paramref name="info"/> receives resolved name / drafting flags.</summary>
        public static bool TryAssignEarthFillPattern(Document doc, FilledRegionType t, EarthPatternInfo info)
        {
            if (t == null || doc == null) return false;

            var earth = FindPreferredEarthDraftingPattern(doc);
            // With no drafting pattern matching the earth names, the type keeps its current
            // foreground pattern and the result is false.
            if (earth == null) return false;

            try
            {
                t.ForegroundPatternId = earth.Id;
                // The info object is filled only after the pattern has been assigned, so on
                // failure it keeps its defaults.
                if (info != null)
                {
                    info.Name = earth.Name ?? "";
                    info.Id = earth.Id;
                    info.IsDrafting = IsDraftingFillPatternElement(earth);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Receives the pattern that TryAssignEarthFillPattern applied; Id stays InvalidElementId
        /// when nothing was assigned.
        /// </summary>
        public class EarthPatternInfo
        {
            public bool IsDrafting;
            public string Name = "";
            public ElementId Id = ElementId.InvalidElementId;
        }

        /// <summary>
        /// Prefers a drafting fill named exactly "Earth", then one whose name contains earth/soil/ground/sand/dirt/grass.
        /// </summary>
        public static FillPatternElement FindPreferredEarthDraftingPattern(Document doc)
        {
            if (doc == null) return null;

            // Only drafting patterns are considered; model patterns are excluded even if their
            // names match.
            var patterns = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .Where(IsDraftingFillPatternElement)
                .ToList();

            // An exact, case-insensitive "Earth" beats partial matches such as "Earth Fill".
            var exactOnly = patterns.FirstOrDefault(x => string.Equals(x.Name, "Earth", StringComparison.OrdinalIgnoreCase));
            if (exactOnly != null) return exactOnly;

            // The order of the names sets the priority: given "Grass Cover" and "Sandy Loam", the
            // Sand entry comes first, so "Sandy Loam" is returned.
            string[] buckets = { "Earth", "Soil", "Ground", "Sand", "Dirt", "Grass" };
            foreach (var bucket in buckets)
            {
                var hit = patterns.FirstOrDefault(p =>
                    ((p.Name ?? string.Empty).IndexOf(bucket, StringComparison.OrdinalIgnoreCase)) >= 0);
                if (hit != null) return hit;
            }

            return null;
        }

        public static void ApplyGroundGraphicsToElement(View view, ElementId elementId, bool floorPlanLike)
        {
            if (view == null || elementId == null || elementId == ElementId.InvalidElementId) return;
            try
            {
                var ogs = new OverrideGraphicSettings();
                // Halftone applies in every view; transparency is added only when the caller marks
                // the view as plan-like.
                ogs.SetHalftone(true);
                if (floorPlanLike)
                {
                    try
                    {
                        // Surface transparency is 55 on the 0 to 100 scale; an error here is
                        // swallowed so the halftone override is still applied.
                        ogs.SetSurfaceTransparency(55);
                    }
                    catch
                    {
                    }
                }

                // Replaces any overrides the element already had in this view with these settings.
                view.SetElementOverrides(elementId, ogs);
            }
            catch
            {
            }
        }

        public static void TrySetElementComment(Element e, string text)
        {
            // Blank or whitespace text returns early, so this method cannot be used to clear a
            // comment.
            if (e == null || string.IsNullOrWhiteSpace(text)) return;
            try
            {
                var p = e.LookupParameter("Comments");
                // Writes only to a writable string parameter; otherwise the element is left
                // unchanged.
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    p.Set(text);
            }
            catch
            {
            }
        }

        public static string GetElementComment(Element e)
        {
            // Returns null when the element has no string Comments parameter or the lookup fails,
            // as distinct from an empty comment.
            if (e == null) return null;
            try
            {
                var p = e.LookupParameter("Comments");
                if (p != null && p.StorageType == StorageType.String)
                    return p.AsString();
            }
            catch
            {
            }

            return null;
        }

        public static bool SupportsDetailFilledRegion(View view)
        {
            if (view == null) return false;
            // Plan views and 3D views return false; other view kinds such as sections, elevations
            // and drafting views return true.
            return !(view is ViewPlan) && !(view is View3D);
        }

        /// <summary>Maps u/v offsets along <paramref name="right"/> / <paramref name="up"/> from <paramref name="origin"/> into model space.</summary>
        public static XYZ UvToWorld(XYZ origin, XYZ right, XYZ up, double u, double v)
        {
            // With origin (0,0,0), right (1,0,0), up (0,0,1), u = 2 and v = 3 the result is
            // (2,0,3); right and up are not normalised, so their lengths scale the offsets.
            return origin + right * u + up * v;
        }

        public static double MmToFeet(double mm)
        {
            // There are 304.8 mm in an international foot, so the 150 mm site-ground extent
            // becomes about 0.492 ft.
            return mm / 304.8;
        }

        public static bool IsDraftingFillPatternElement(FillPatternElement e)
        {
            if (e == null) return false;
            try
            {
                // A pattern whose fill pattern cannot be read is treated as not drafting and is
                // skipped by the earth pattern search.
                var fp = e.GetFillPattern();
                return fp.Target == FillPatternTarget.Drafting;
            }
            catch
            {
                return false;
            }
        }
    }
}
