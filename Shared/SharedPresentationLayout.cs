/*
 * Works out which edge of a Revit title block holds its reserved title strip, derives the part of
 * a sheet left free for drawing, and plans a grid of fixed-size panels inside such an area.
 * Analyze first looks in a per-process cache keyed by the title block type id. On a miss it opens
 * the family document, sorts curve midpoints and text and nested-instance centres into four edge
 * windows, and picks the densest edge. When that fails or is weak, it falls back to a size and
 * name heuristic. It then computes the safe rectangle, caches a clone and tries to record the
 * result in extensible storage on the type. The panel planner takes safe widths and heights in
 * millimetres and, through PresentationPanelLayout, picks columns and rows of 170 × 132 mm cells
 * with 8 mm gutters, then writes a plain-text report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Defines how a title block's safe drawing area is determined.
    /// </summary>
    public static class GalroLiaTitleBlockAnalyzer
    {
        /// <summary>Safety pad inside reserved strip (mm).</summary>
        public const double SafetyPadMm = 5.0;

        /// <summary>Left sheet margin (mm).</summary>
        public const double MarginLeftMm = 15.0;

        /// <summary>Right sheet margin (mm).</summary>
        public const double MarginRightMm = 15.0;

        /// <summary>Top sheet margin (mm).</summary>
        public const double MarginTopMm = 18.0;

        /// <summary>Bottom sheet margin (mm).</summary>
        public const double MarginBottomMm = 18.0;

        /// <summary>Tolerance for detecting a long border edge (mm).</summary>
        public const double BorderEdgeToleranceMm = 8.0;

        /// <summary>
        /// Fraction of sheet length/width required for an edge to be classified as
        /// the outer rectangular border rather than an internal reserved-edge line.
        /// </summary>
        public const double OuterBorderLengthFactor = 0.85;

        /// <summary>
        /// Name given to the extensible storage schema, used only when TryStoreInFamilyES has to
        /// create the schema because Schema.Lookup found none for ESSchemaGuid.
        /// </summary>
        private const string SchemaName = "GalroLia_TitleBlockLayout_v1";

        /// <summary>
        /// Millimetres per foot, exact. Revit reports lengths in internal feet, so every outline,
        /// endpoint and bounding box read here is multiplied by this to get millimetres, or divided
        /// to go back.
        /// </summary>
        private const double FeetToMmLocal = 304.8;

        /// <summary>
        /// Read a cached profile or analyse the title block family.
        /// </summary>
        public static GalroLiaTitleBlockLayoutProfile Analyze(
            Document doc,
            FamilySymbol titleBlockType,
            ViewSheet sheetOrNull,
            StringBuilder log)
        {
            // A fresh profile is built even on failure, so callers always get a non-null result.
            var profile = new GalroLiaTitleBlockLayoutProfile();
            if (doc == null || titleBlockType == null)
            {
                // With no document or type there is nothing to analyse. The fallback fills the
                // sheet size (841 × 594 mm if no sheet is given) and, for that default landscape
                // size, reserves a 125 mm right strip. The method returns here without computing
                // the safe rectangle, caching or storing anything.
                profile.DetectionMethod = "Failed:nullArgs";
                profile.Confidence      = "Low";
                ApplyConservativeFallback(profile, sheetOrNull, titleBlockType);
                return profile;
            }

            profile.TitleBlockTypeId = titleBlockType.Id;
            profile.FamilyName = titleBlockType.Family != null ? titleBlockType.Family.Name : "";
            profile.TypeName   = titleBlockType.Name ?? "";

            // The cache key is a long taken from the type's ElementId. All sheets using the same
            // title block type therefore share one analysis for the rest of the process.
            long typeIdKey = GalroLiaElementIdCompat.GetValue(titleBlockType.Id);
            GalroLiaTitleBlockLayoutProfile cached;
            if (_cache.TryGetValue(typeIdKey, out cached) && cached != null)
            {
                // Callers get a clone so that changes they make to the returned profile do not
                // alter the cached entry. CacheUsed is set only on this copy.
                var copy = CloneProfile(cached);
                copy.CacheUsed = true;
                // Re-derive per-sheet safe rect (sheet size may differ from family logical).
                if (sheetOrNull != null)
                    RecomputeSafeDrawingAreaForSheet(copy, sheetOrNull);
                // On a cache hit with no sheet, the safe rectangle and Safe*Mm values are returned
                // exactly as they were computed for the sheet of the first analysis.
                if (log != null)
                    copy.AppendReport(log);
                return copy;
            }

            // Get sheet dimensions.
            if (sheetOrNull != null)
            {
                // The sheet outline is in feet. A 2.7592 ft wide outline gives about 841 mm. Abs
                // keeps the size positive whatever the order of Min and Max.
                BoundingBoxUV ov = sheetOrNull.Outline;
                profile.SheetWidthMm  = Math.Abs(ov.Max.U - ov.Min.U) * FeetToMmLocal;
                profile.SheetHeightMm = Math.Abs(ov.Max.V - ov.Min.V) * FeetToMmLocal;
            }
            else
            {
                // Without a sheet, the size comes from the type's bounding box. If that fails, the
                // width stays below 1 mm and later steps substitute 841 × 594 mm.
                FallbackSheetSizeFromSymbol(titleBlockType, profile);
            }

            // Any exception thrown while opening or scanning the family is recorded in Notes and
            // treated as a failed analysis rather than passed to the caller.
            bool geometryOk = false;
            try
            {
                geometryOk = TryAnalyseFamilyGeometry(doc, titleBlockType, profile);
            }
            catch (Exception ex)
            {
                profile.Notes        = "familyAnalysisException:" + ex.Message;
                geometryOk           = false;
            }

            // The fallback runs on failure and also on a Low result. A weak geometric guess is
            // replaced only when ApplyConservativeFallback's own conditions allow it.
            if (!geometryOk || string.Equals(profile.Confidence, "Low", StringComparison.OrdinalIgnoreCase))
            {
                ApplyConservativeFallback(profile, sheetOrNull, titleBlockType);
                // Keeps the reported method from reading as a failure once the fallback has
                // supplied a reserved edge. An empty method, for example after an exception, also
                // becomes ConservativeFallback.
                if (string.IsNullOrEmpty(profile.DetectionMethod)
                    || profile.DetectionMethod.StartsWith("Failed", StringComparison.Ordinal))
                    profile.DetectionMethod = "ConservativeFallback";
            }

            // The safe rectangle is computed only after the reserved edge and its size are final,
            // because it subtracts the reserved strip from the sheet.
            RecomputeSafeDrawingArea(profile, sheetOrNull);
            // A clone is cached so the profile returned below can be changed by the caller without
            // touching the cache.
            _cache[typeIdKey] = CloneProfile(profile);

            // Store in family's extensible storage for future sessions.
            TryStoreInFamilyES(doc, titleBlockType, profile);

            // The report is appended only after all fields are final, so it reflects the fallback
            // and the safe rectangle.
            if (log != null) profile.AppendReport(log);
            return profile;
        }

        /// <summary>
        /// Compute safe rect from profile (returns profile's computed SafeDrawingFt).
        /// </summary>
        public static ArchitecturalSheetEngine.SheetRectFt ToSheetRect(
            GalroLiaTitleBlockLayoutProfile profile)
        {
            // A null profile yields a default rectangle instead of an exception. Otherwise the
            // profile's SafeDrawingFt value is returned unchanged.
            if (profile == null) return new ArchitecturalSheetEngine.SheetRectFt();
            return profile.SafeDrawingFt;
        }

        // -----------------------------------------------------------------------
        // Family geometry analysis
        // -----------------------------------------------------------------------

        private sealed class CurveSegment
        {
            /// <summary>
            /// Endpoint coordinates in millimetres: Min holds the curve's start point and Max its
            /// end point as read, not sorted values. LengthMm is the straight distance between
            /// them.
            /// </summary>
            public double MinXMm, MinYMm, MaxXMm, MaxYMm;
            public double LengthMm;
        }

        /// <summary>
        /// Opens the title block family for reading, sorts its geometry into edge windows and
        /// writes ReservedEdge, the strip size, Confidence, DetectionMethod and Notes. It returns
        /// true when the guess is usable. The family document is closed unsaved in every path that
        /// opened it.
        /// </summary>
        private static bool TryAnalyseFamilyGeometry(
            Document doc,
            FamilySymbol titleBlockType,
            GalroLiaTitleBlockLayoutProfile profile)
        {
            Family family = titleBlockType.Family;
            // Families that cannot be edited cannot be opened with EditFamily, so detection stops
            // here with a Failed method and the caller's fallback takes over.
            if (family == null || !family.IsEditable)
            {
                profile.DetectionMethod = "Failed:familyNotEditable";
                return false;
            }

            Document famDoc = null;
            // EditFamily can throw, for example when the host document cannot give out a family
            // document at that moment. The message is kept in DetectionMethod.
            try { famDoc = doc.EditFamily(family); }
            catch (Exception ex)
            {
                profile.DetectionMethod = "Failed:EditFamily:" + ex.Message;
                return false;
            }
            if (famDoc == null)
            {
                profile.DetectionMethod = "Failed:EditFamilyNull";
                return false;
            }

            try
            {
                // Sheet sizes of 1 mm or less are treated as unknown, and an 841 × 594 mm sheet is
                // assumed for the window and border tests.
                double sw = profile.SheetWidthMm  > 1.0 ? profile.SheetWidthMm  : 841.0;
                double sh = profile.SheetHeightMm > 1.0 ? profile.SheetHeightMm : 594.0;

                // The segments are in family coordinates, which this analysis assumes run from 0
                // to the sheet width and height in millimetres.
                var segments = CollectCurveSegments(famDoc);

                // --- Separate outer border from internal geometry ---
                var internalSegs = new List<CurveSegment>();
                int borderIgnored = 0;

                for (int i = 0; i < segments.Count; i++)
                {
                    var seg = segments[i];
                    // Long lines lying on the outer frame would add points to every edge window
                    // equally, so they are removed before counting.
                    if (IsDualOuterBorder(seg, sw, sh)) { borderIgnored++; continue; }
                    internalSegs.Add(seg);
                }
                profile.OuterBorderIgnored = borderIgnored > 0;

                // Build analysis points (in feet) from internal segment midpoints.
                var pts = new List<XYZ>();
                for (int i = 0; i < internalSegs.Count; i++)
                {
                    var seg = internalSegs[i];
                    // Each remaining segment contributes one point at its midpoint, stored in feet
                    // so it can be mixed with the bounding-box centres added next.
                    pts.Add(new XYZ((seg.MinXMm + seg.MaxXMm) * 0.5 / FeetToMmLocal,
                                    (seg.MinYMm + seg.MaxYMm) * 0.5 / FeetToMmLocal, 0.0));
                }

                // Also add text/label geometry element centres (reliable intent signal).
                CollectTextElementCentres(famDoc, pts);

                // Fewer than three points cannot give an edge the minimum count of three that is
                // checked below, so detection stops as Low.
                if (pts.Count < 3)
                {
                    profile.DetectionMethod = "FamilyGeometryAnalysis:insufficientInternalGeometry";
                    profile.Confidence      = "Low";
                    return false;
                }

                // Edge windows: need MORE concentration on reserved side.
                double rightWindowMinX = sw * 0.72;
                // This is the left-edge window: points with X at or below 28% of
                // the sheet width count toward a left reserved strip. For an 841 mm sheet that is
                // 235.48 mm; the right window starts at 605.52 mm.
                double leftWindowMaxX = sw * 0.28;
                // Bottom and top windows use the same 28% / 72% split of the height. For 594 mm
                // the bottom window ends at 166.32 mm and the top window starts at 427.68 mm.
                double bottomWindowMaxY = sh * 0.28;
                double topWindowMinY    = sh * 0.72;

                // Diagnostics tracking.
                int rightCnt = 0, leftCnt = 0, botCnt = 0, topCnt = 0;
                // Each tracker starts at the far end of its window, so the first point counted
                // always replaces it. rightMinX ends as the innermost X reached by the right
                // cluster.
                double rightMinX = sw, leftMaxX = 0.0, botMaxY = 0.0, topMinY = sh;

                for (int i = 0; i < pts.Count; i++)
                {
                    XYZ p = pts[i];
                    // pts are in Revit internal feet; convert to mm for comparison.
                    double xMm = p.X * FeetToMmLocal;
                    double yMm = p.Y * FeetToMmLocal;
                    if (Math.Abs(p.X) < 50.0 && Math.Abs(p.Y) < 50.0) { xMm = p.X * FeetToMmLocal; yMm = p.Y * FeetToMmLocal; }

                    // The windows overlap at the corners, so one point can count toward two edges,
                    // for example a point at (700, 100) on an 841 × 594 sheet counts as both right
                    // and bottom.
                    if (xMm >= rightWindowMinX) { rightCnt++; if (xMm < rightMinX)  rightMinX = xMm; }
                    if (xMm <= leftWindowMaxX) { leftCnt++;  if (xMm > leftMaxX)   leftMaxX  = xMm; }
                    if (yMm <= bottomWindowMaxY) { botCnt++;  if (yMm > botMaxY)    botMaxY   = yMm; }
                    if (yMm >= topWindowMinY)   { topCnt++;   if (yMm < topMinY)   topMinY   = yMm; }
                }

                // The dominant edge is the largest of the four window counts.
                int dominant = Math.Max(Math.Max(rightCnt, leftCnt),
                                        Math.Max(botCnt, topCnt));

                // No edge with at least three points means there is no cluster to trust.
                if (dominant < 3)
                {
                    profile.DetectionMethod = "FamilyGeometryAnalysis:noDominantEdge";
                    profile.Confidence      = "Low";
                    return false;
                }

                // Ties go to the first branch that matches, in the order Right, Left, Bottom, Top.
                // With counts 9/9/2/1 the strip is Right.
                if (dominant == rightCnt)
                {
                    profile.ReservedEdge     = "Right";
                    // The strip runs from the innermost right-cluster point to the sheet edge,
                    // plus the 5 mm pad, and is at least 40 mm. For sw 841 and rightMinX 650: 841
                    // − 650 + 5 = 196 mm.
                    profile.ReservedWidthMm  = Math.Max(40.0, sw - rightMinX + SafetyPadMm);
                    // A strip over 45% of the width is replaced by 35% of the width. For 841 mm,
                    // anything above 378.45 mm becomes 294.35 mm.
                    if (profile.ReservedWidthMm > sw * 0.45)
                        profile.ReservedWidthMm = sw * 0.35;
                    profile.ReservedHeightMm = sh;
                }
                else if (dominant == leftCnt)
                {
                    profile.ReservedEdge     = "Left";
                    // The left strip reaches the outermost point of the left cluster plus the pad.
                    // A leftMaxX of 120 mm gives 125 mm.
                    profile.ReservedWidthMm  = Math.Max(40.0, leftMaxX + SafetyPadMm);
                    if (profile.ReservedWidthMm > sw * 0.45)
                        profile.ReservedWidthMm = sw * 0.35;
                    profile.ReservedHeightMm = sh;
                }
                else if (dominant == botCnt)
                {
                    profile.ReservedEdge     = "Bottom";
                    // A bottom cluster reaching 50 mm gives 55 mm. Over 45% of the height, the
                    // strip becomes 25% of the height, which is 148.5 mm on a 594 mm sheet.
                    profile.ReservedHeightMm = Math.Max(40.0, botMaxY + SafetyPadMm);
                    if (profile.ReservedHeightMm > sh * 0.45)
                        profile.ReservedHeightMm = sh * 0.25;
                    profile.ReservedWidthMm  = sw;
                }
                else /* topCnt */
                {
                    profile.ReservedEdge     = "Top";
                    // The top strip runs from the lowest top-cluster point up to the sheet edge.
                    // On a 594 mm sheet with topMinY 500: 594 − 500 + 5 = 99 mm.
                    profile.ReservedHeightMm = Math.Max(40.0, sh - topMinY + SafetyPadMm);
                    if (profile.ReservedHeightMm > sh * 0.45)
                        profile.ReservedHeightMm = sh * 0.25;
                    profile.ReservedWidthMm  = sw;
                }

                // This is set before Confidence so that even a Low result reports that geometry
                // analysis chose the edge.
                profile.DetectionMethod = "FamilyGeometryAnalysis";

                // Confidence: ratio of dominant cluster vs second-place.
                int sorted = Max3Other(rightCnt, leftCnt, botCnt, topCnt);
                // With counts 12/5/3/2, dominant 12 is at least twice the second value of 5 and at
                // least 8, so the result is High. Counts 7/5/1/0 give Medium. Because dominant is
                // the largest count it is never below the second, so Medium needs only dominant ≥
                // 4, and Low happens here only when dominant is 3.
                if (dominant >= sorted * 2 && dominant >= 8)
                    profile.Confidence = "High";
                else if (dominant >= sorted && dominant >= 4)
                    profile.Confidence = "Medium";
                else
                    profile.Confidence = "Low";

                // The window counts and the number of border segments skipped are kept in Notes
                // and appear in the report.
                profile.Notes = "density R/L/B/T=" + rightCnt + "/" + leftCnt + "/"
                              + botCnt + "/" + topCnt
                              + " borderSegsIgnored=" + borderIgnored;

                // A Low result with fewer than six points in the dominant window returns false,
                // which sends Analyze into the fallback.
                return string.Equals(profile.Confidence, "Low", StringComparison.OrdinalIgnoreCase) == false
                    || dominant >= 6;
            }
            finally
            {
                // The family document is closed without saving, and any error on closing is
                // ignored so it cannot hide the analysis result.
                try { famDoc.Close(false); } catch { }
            }
        }

        /// <summary>
        /// A segment is an outer-border marker only if both endpoints lie near one
        /// of the four outer-border lines AND the segment length is at least
        /// OuterBorderLengthFactor * the corresponding sheet dimension.
        /// </summary>
        private static bool IsDualOuterBorder(CurveSegment seg, double sw, double sh)
        {
            // The early exit applies only to short segments. For 841 × 594 mm, a segment shorter
            // than 252.45 mm (half of 0.85 × 594) returns false here. Longer ones go on to the
            // edge tests.
            if (seg == null || seg.LengthMm < sw * OuterBorderLengthFactor * 0.5
                && seg.LengthMm < sh * OuterBorderLengthFactor * 0.5)
            {
                // Short segments cannot qualify as outer border.
                if (seg.LengthMm < Math.Min(sw, sh) * 0.5) return false;
            }

            // Both endpoints must lie within 8 mm of the same frame line, so the test works
            // whichever way the curve was drawn.
            double eps = BorderEdgeToleranceMm;

            // Left outer border: X near 0, Y-span ≈ sh
            bool left  = Math.Abs(seg.MinXMm) <= eps && Math.Abs(seg.MaxXMm) <= eps
                      && seg.LengthMm >= sh * OuterBorderLengthFactor;
            // Right outer border: X near sw, Y-span ≈ sh
            bool right = Math.Abs(seg.MinXMm - sw) <= eps && Math.Abs(seg.MaxXMm - sw) <= eps
                      && seg.LengthMm >= sh * OuterBorderLengthFactor;
            // Bottom outer border: Y near 0, X-span ≈ sw
            bool bot   = Math.Abs(seg.MinYMm) <= eps && Math.Abs(seg.MaxYMm) <= eps
                      && seg.LengthMm >= sw * OuterBorderLengthFactor;
            // Top outer border: Y near sh, X-span ≈ sw
            bool top   = Math.Abs(seg.MinYMm - sh) <= eps && Math.Abs(seg.MaxYMm - sh) <= eps
                      && seg.LengthMm >= sw * OuterBorderLengthFactor;

            // For an 841 × 594 mm sheet, a vertical frame line must be at least 504.9 mm long and
            // a horizontal one at least 714.85 mm.
            return left | right | bot | top;
        }

        /// <summary>Collect CurveElement geometry from family document.</summary>
        private static List<CurveSegment> CollectCurveSegments(Document famDoc)
        {
            // Collects every curve element in the family document, whatever view or sketch it
            // belongs to.
            var result = new List<CurveSegment>();
            var curves = new FilteredElementCollector(famDoc)
                .OfClass(typeof(CurveElement))
                .ToElements();

            // Curves whose geometry cannot be read, and unbound curves without end points, are
            // skipped rather than failing the analysis.
            for (int i = 0; i < curves.Count; ++i)
            {
                var ce = curves[i] as CurveElement; if (ce == null) continue;
                Curve gc = null;
                try { gc = ce.GeometryCurve; } catch { gc = null; }
                if (gc == null || !gc.IsBound) continue;
                XYZ a = gc.GetEndPoint(0), b = gc.GetEndPoint(1);
                // Only the two end points are kept. An arc is therefore reduced to its chord, and
                // its midpoint later lies on that chord.
                var seg = new CurveSegment
                {
                    MinXMm = a.X * FeetToMmLocal,
                    MinYMm = a.Y * FeetToMmLocal,
                    MaxXMm = b.X * FeetToMmLocal,
                    MaxYMm = b.Y * FeetToMmLocal
                };
                // A 2-foot vertical line gives (0, 0) to (0, 609.6) and a LengthMm of 609.6.
                seg.LengthMm = Math.Sqrt(
                    (seg.MaxXMm-seg.MinXMm)*(seg.MaxXMm-seg.MinXMm) +
                    (seg.MaxYMm-seg.MinYMm)*(seg.MaxYMm-seg.MinYMm));
                result.Add(seg);
            }
            return result;
        }

        /// <summary>Collect centre points of TextElement and FamilyInstance elements.</summary>
        private static void CollectTextElementCentres(Document famDoc, List<XYZ> pts)
        {
            // Text and nested instances count as extra points, so a title strip made mostly of
            // labels and logos still forms a cluster.
            var textEls = new FilteredElementCollector(famDoc)
                .OfClass(typeof(TextElement)).ToElements();
            for (int i = 0; i < textEls.Count; ++i)
            {
                var te = textEls[i] as TextElement; if (te == null) continue;
                try
                {
                    // Passing null asks for the model bounding box. Its centre, in feet, is added
                    // to the same list as the segment midpoints.
                    BoundingBoxXYZ bb = te.get_BoundingBox(null);
                    if (bb != null) pts.Add((bb.Min + bb.Max) * 0.5);
                }
                catch { /* skip */ }
            }

            // Also collect family instances.
            var instances = new FilteredElementCollector(famDoc)
                .OfClass(typeof(FamilyInstance)).ToElements();
            // Nested family instances use the same centre rule. An element whose bounding box
            // throws is skipped.
            for (int i = 0; i < instances.Count; ++i)
            {
                var fi = instances[i] as FamilyInstance; if (fi == null) continue;
                try
                {
                    BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                    if (bb != null) pts.Add((bb.Min + bb.Max) * 0.5);
                }
                catch { /* skip */ }
            }
        }

        /// <summary>
        /// Returns the second-highest of the four counts, where ties count separately.
        /// </summary>
        private static int Max3Other(int a, int b, int c, int d)
        {
            // Returns the count of the second-highest value.
            int[] arr = { a, b, c, d };
            // After the ascending sort, index 2 is the second-largest. For 12, 5, 3, 2 it is 5;
            // for 5, 5, 2, 1 it is also 5.
            Array.Sort(arr);
            return arr[2];
        }

        // -----------------------------------------------------------------------
        // Conservative fallback
        // -----------------------------------------------------------------------

        private static void ApplyConservativeFallback(
            GalroLiaTitleBlockLayoutProfile profile,
            ViewSheet sheetOrNull,
            FamilySymbol titleBlockType)
        {
            // Obtain sheet dimensions.
            if (profile.SheetWidthMm < 1.0 && sheetOrNull != null)
            {
                // Supplies a reserved edge when detection gave none or only a Low one. If no size
                // is known yet, it first takes the sheet size from the sheet outline, or else uses
                // 841 × 594 mm.
                BoundingBoxUV ov = sheetOrNull.Outline;
                profile.SheetWidthMm  = Math.Abs(ov.Max.U - ov.Min.U) * FeetToMmLocal;
                profile.SheetHeightMm = Math.Abs(ov.Max.V - ov.Min.V) * FeetToMmLocal;
            }
            // A width still under 1 mm means neither the sheet nor the type box gave a usable
            // size.
            if (profile.SheetWidthMm < 1.0)
            {
                profile.SheetWidthMm  = 841.0;
                profile.SheetHeightMm = 594.0;
            }

            // Name-based heuristic: A1 landscape → reserve right strip.
            bool landscape = profile.SheetWidthMm > profile.SheetHeightMm
                          && profile.SheetWidthMm > 700.0
                          && profile.SheetHeightMm > 500.0;

            // The family and type names are joined so that either one can carry the name markers.
            // A null name joins as empty text.
            string fn = profile.FamilyName + " " + profile.TypeName;
            // Any occurrence of the text in either name counts, case-insensitively.
            bool isA1 = fn.IndexOf("MELNETO", StringComparison.OrdinalIgnoreCase) >= 0
                     || fn.IndexOf("A1", StringComparison.OrdinalIgnoreCase) >= 0;

            // A Medium or High geometric result is left as it is. Only a missing, Unknown or Low
            // edge is replaced.
            if (string.IsNullOrEmpty(profile.ReservedEdge)
                || profile.ReservedEdge == "Unknown"
                || string.Equals(profile.Confidence, "Low", StringComparison.OrdinalIgnoreCase))
            {
                // An 841 × 594 mm sheet counts as landscape: it is wider than tall, over 700 mm
                // wide and over 500 mm high.
                if (landscape || isA1)
                {
                    profile.ReservedEdge      = "Right";
                    // The fallback right strip is a fixed 125 mm, running the full sheet height.
                    profile.ReservedWidthMm   = 125.0;
                    profile.ReservedHeightMm  = profile.SheetHeightMm;
                    // Medium requires both the size test and the name test. Either one alone stays
                    // Low, which later brings in the low-confidence guard in
                    // RecomputeSafeDrawingArea.
                    profile.Confidence        = (landscape && isA1) ? "Medium" : "Low";
                    if (string.IsNullOrEmpty(profile.DetectionMethod)
                        || profile.DetectionMethod.StartsWith("Failed", StringComparison.Ordinal)
                        || profile.DetectionMethod.Contains("insufficient"))
                        profile.DetectionMethod = "ConservativeFallback:RightStripA1";
                }
                else
                {
                    // Sheets that are neither landscape by this test nor named as above get a 60
                    // mm strip along the bottom, always with Low confidence.
                    profile.ReservedEdge     = "Bottom";
                    profile.ReservedHeightMm = 60.0;
                    profile.ReservedWidthMm  = profile.SheetWidthMm;
                    profile.Confidence       = "Low";
                    profile.DetectionMethod  = "ConservativeFallback:Bottom55";
                }
            }
        }

        // -----------------------------------------------------------------------
        // Safe drawing area recompute
        // -----------------------------------------------------------------------

        private static void RecomputeSafeDrawingArea(
            GalroLiaTitleBlockLayoutProfile profile, ViewSheet sheetOrNull)
        {
            // Without a sheet, the rectangle starts at the origin and takes its size from the
            // profile. With a sheet, the outline's own origin is used and the stored size is
            // refreshed from it.
            double shMinX = 0.0, shMinY = 0.0;
            double shMaxX = profile.SheetWidthMm  / FeetToMmLocal;
            double shMaxY = profile.SheetHeightMm / FeetToMmLocal;
            if (sheetOrNull != null)
            {
                BoundingBoxUV ov = sheetOrNull.Outline;
                shMinX = ov.Min.U; shMinY = ov.Min.V;
                shMaxX = ov.Max.U; shMaxY = ov.Max.V;
                profile.SheetWidthMm  = Math.Abs(shMaxX - shMinX) * FeetToMmLocal;
                profile.SheetHeightMm = Math.Abs(shMaxY - shMinY) * FeetToMmLocal;
            }

            // Despite its name, this holds millimetres per foot. Dividing a millimetre value by it
            // gives feet.
            double sw2ft = FeetToMmLocal;
            // Every side is first inset by its sheet margin: 15 mm left and right, 18 mm top and
            // bottom. 15 mm is about 0.0492 ft.
            double safeMinX = shMinX + MarginLeftMm     / sw2ft;
            double safeMaxX = shMaxX - MarginRightMm    / sw2ft;
            double safeMinY = shMinY + MarginBottomMm   / sw2ft;
            double safeMaxY = shMaxY - MarginTopMm      / sw2ft;

            string edge = profile.ReservedEdge ?? "";

            // Only the side with the reserved strip changes, and it moves in by the strip size
            // plus that side's margin. The edge name is matched case-insensitively; any other
            // value leaves the margins alone.
            if (string.Equals(edge, "Right",  StringComparison.OrdinalIgnoreCase))
            {
                // For an outline 0 to 2.7592 ft wide with a 125 mm right strip, safeMaxX = 2.7592
                // − 140 / 304.8 ≈ 2.2999 ft, and SafeRightMm later becomes 140.
                safeMaxX = shMaxX - (profile.ReservedWidthMm  + MarginRightMm)  / sw2ft;
            }
            else if (string.Equals(edge, "Left", StringComparison.OrdinalIgnoreCase))
            {
                safeMinX = shMinX + (profile.ReservedWidthMm  + MarginLeftMm)   / sw2ft;
            }
            else if (string.Equals(edge, "Bottom", StringComparison.OrdinalIgnoreCase))
            {
                safeMinY = shMinY + (profile.ReservedHeightMm + MarginBottomMm) / sw2ft;
            }
            else if (string.Equals(edge, "Top", StringComparison.OrdinalIgnoreCase))
            {
                safeMaxY = shMaxY - (profile.ReservedHeightMm + MarginTopMm)    / sw2ft;
            }

            // Ensure minimum positive size.
            if (safeMaxX <= safeMinX + 0.1) safeMaxX = safeMinX + 0.5;
            // A side of 0.1 ft (30.48 mm) or less is widened to 0.5 ft (152.4 mm) from its minimum
            // edge, so a later grid always gets a positive area, even if that reaches into the
            // margin or strip.
            if (safeMaxY <= safeMinY + 0.1) safeMaxY = safeMinY + 0.5;

            // The rectangle is in sheet feet, in the same coordinates as the sheet outline.
            profile.SafeDrawingFt = new ArchitecturalSheetEngine.SheetRectFt
            {
                MinX = safeMinX,
                MaxX = safeMaxX,
                MinY = safeMinY,
                MaxY = safeMaxY
            };

            // For a Low profile, the rectangle is passed to PresentationPanelLayout's guard as
            // four bounds by reference. Whatever it returns replaces both the stored rectangle and
            // the local bounds.
            if (string.Equals(profile.Confidence, "Low", StringComparison.OrdinalIgnoreCase))
            {
                // Apply in feet first, then convert back to mm for storage.
                double baseL = safeMinX, baseB = safeMinY, baseR = safeMaxX, baseT = safeMaxY;
                // The guard receives the reserved edge and confidence, so its result can depend on
                // which side the strip is on.
                PresentationPanelLayout.ApplyLowConfidenceReservedEdgeGuard(
                    ref baseL, ref baseR, ref baseB, ref baseT,
                    profile.ReservedEdge, profile.Confidence);
                profile.SafeDrawingFt.MinX = baseL;
                profile.SafeDrawingFt.MaxX = baseR;
                profile.SafeDrawingFt.MinY = baseB;
                profile.SafeDrawingFt.MaxY = baseT;
                safeMinX = baseL; safeMaxX = baseR;
                safeMinY = baseB; safeMaxY = baseT;
            }

            // These are the final distances in millimetres from each sheet edge to the safe
            // rectangle, after any guard change. With the right-strip example, SafeLeftMm is 15
            // and SafeRightMm is 140.
            profile.SafeLeftMm   = (safeMinX - shMinX) * sw2ft;
            profile.SafeRightMm  = (shMaxX - safeMaxX) * sw2ft;
            profile.SafeBottomMm = (safeMinY - shMinY) * sw2ft;
            profile.SafeTopMm    = (shMaxY - safeMaxY) * sw2ft;
        }

        private static void RecomputeSafeDrawingAreaForSheet(
            GalroLiaTitleBlockLayoutProfile profile, ViewSheet sheetOrNull)
        {
            // Used on cache hits so that a cached strip is applied to the outline of the sheet
            // actually passed in.
            RecomputeSafeDrawingArea(profile, sheetOrNull);
        }

        /// <summary>Fallback: read bounding box of FamilySymbol as sheet dimensions.</summary>
        private static void FallbackSheetSizeFromSymbol(
            FamilySymbol sym, GalroLiaTitleBlockLayoutProfile profile)
        {
            // The type's bounding box stands in for the sheet size. Any failure leaves the size at
            // zero for the fallback to replace.
            try
            {
                // Passing null asks for the model bounding box of the symbol.
                BoundingBoxXYZ bb = sym.get_BoundingBox(null);
                if (bb != null)
                {
                    profile.SheetWidthMm  = Math.Abs(bb.Max.X - bb.Min.X) * FeetToMmLocal;
                    profile.SheetHeightMm = Math.Abs(bb.Max.Y - bb.Min.Y) * FeetToMmLocal;
                }
            }
            catch { /* ignore */ }
        }

        private static GalroLiaTitleBlockLayoutProfile CloneProfile(
            GalroLiaTitleBlockLayoutProfile src)
        {
            // A null source gives an empty profile instead of an exception.
            if (src == null) return new GalroLiaTitleBlockLayoutProfile();
            // Every profile field is copied, and SafeDrawingFt is rebuilt from its four bounds, so
            // the clone has its own rectangle.
            return new GalroLiaTitleBlockLayoutProfile
            {
                TitleBlockTypeId    = src.TitleBlockTypeId,
                FamilyName          = src.FamilyName,
                TypeName            = src.TypeName,
                SheetWidthMm        = src.SheetWidthMm,
                SheetHeightMm       = src.SheetHeightMm,
                DetectionMethod     = src.DetectionMethod,
                ReservedEdge        = src.ReservedEdge,
                ReservedWidthMm     = src.ReservedWidthMm,
                ReservedHeightMm    = src.ReservedHeightMm,
                Confidence          = src.Confidence,
                OuterBorderIgnored  = src.OuterBorderIgnored,
                SafeLeftMm          = src.SafeLeftMm,
                SafeRightMm         = src.SafeRightMm,
                SafeTopMm           = src.SafeTopMm,
                SafeBottomMm        = src.SafeBottomMm,
                CacheUsed           = src.CacheUsed,
                Notes               = src.Notes,
                SafeDrawingFt       = new ArchitecturalSheetEngine.SheetRectFt
                {
                    MinX = src.SafeDrawingFt.MinX,
                    MaxX = src.SafeDrawingFt.MaxX,
                    MinY = src.SafeDrawingFt.MinY,
                    MaxY = src.SafeDrawingFt.MaxY
                }
            };
        }

        private static void TryStoreInFamilyES(
            Document doc, FamilySymbol titleBlockType,
            GalroLiaTitleBlockLayoutProfile p)
        {
            // Records the reserved edge, strip size, confidence and method on the title block
            // type. Any failure, whether creating the schema or setting the entity, is ignored, so
            // the returned analysis is unaffected.
            try
            {
                // The schema is found by its GUID. Once it exists in the session, later calls
                // reuse it instead of building it again.
                Schema schema = Schema.Lookup(ESSchemaGuid);
                if (schema == null)
                {
                    // Public read and write access lets any add-in read or change the stored
                    // layout.
                    SchemaBuilder sb = new SchemaBuilder(ESSchemaGuid);
                    sb.SetSchemaName(SchemaName);
                    sb.SetReadAccessLevel(AccessLevel.Public);
                    sb.SetWriteAccessLevel(AccessLevel.Public);
                    sb.AddSimpleField("ReservedEdge",      typeof(string));
                    sb.AddSimpleField("ReservedWidthMm",   typeof(double));
                    sb.AddSimpleField("ReservedHeightMm",  typeof(double));
                    sb.AddSimpleField("Confidence",        typeof(string));
                    sb.AddSimpleField("DetectionMethod",   typeof(string));
                    schema = sb.Finish();
                }

                // The field names passed to Set must match those added to the schema above, or Set
                // throws and nothing is stored.
                Entity ent = new Entity(schema);
                ent.Set<string>("ReservedEdge",     p.ReservedEdge     ?? "");
                ent.Set<double>("ReservedWidthMm",  p.ReservedWidthMm);
                ent.Set<double>("ReservedHeightMm", p.ReservedHeightMm);
                ent.Set<string>("Confidence",       p.Confidence       ?? "");
                ent.Set<string>("DetectionMethod",  p.DetectionMethod  ?? "");
                // Setting the entity replaces any earlier entity of this schema on the type.
                titleBlockType.SetEntity(ent);
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// Fixed identity of the storage schema. Changing it would create a separate schema, and
        /// values written under the old one would no longer be found.
        /// </summary>
        private static readonly System.Guid ESSchemaGuid =
            new System.Guid("A7B3E901-4C2D-4F18-9E55-1D2C3B4A5E6F");

        // Session-level cache: TitleBlockTypeId.Value → profile.
        private static readonly System.Collections.Generic.Dictionary<long, GalroLiaTitleBlockLayoutProfile>
            _cache = new System.Collections.Generic.Dictionary<long, GalroLiaTitleBlockLayoutProfile>();
    }

    // =========================================================================
    // ADAPTIVE PANEL PLANNER
    // =========================================================================

    /// <summary>
    /// Chooses panel grid layout from safe area, category, and item count.
    ///
    /// Preferred panel:  170 w × 132 h mm
    /// Minimum panel:    170 w × 132 h mm
    /// Aspect:           170/132 = 1.2879
    /// H gutter:         8 mm
    /// V gutter:         8 mm
    /// Heading band:     12 mm
    ///
    /// Fixed cells — never stretch to fill safe area.
    /// </summary>
    public static class GalroLiaAdaptivePanelPlanner
    {
        // Per-category cell sizes.
        public const double CwPreferredWidthMm      = 170.0;
        /// <summary>
        /// Each category has its own preferred and minimum constants, all set to 170 × 132 mm. The
        /// planner itself reads only PreferredCellWidthMm and PreferredCellHeightMm.
        /// </summary>
        public const double CwPreferredHeightMm     = 132.0;
        public const double CwMinWidthMm            = 170.0;
        public const double CwMinHeightMm           = 132.0;
        public const double DoorPreferredWidthMm    = 170.0;
        public const double DoorPreferredHeightMm   = 132.0;
        public const double DoorMinWidthMm          = 170.0;
        public const double DoorMinHeightMm         = 132.0;
        public const double WindowPreferredWidthMm  = 170.0;
        public const double WindowPreferredHeightMm = 132.0;
        public const double WindowMinWidthMm        = 170.0;
        public const double WindowMinHeightMm       = 132.0;

        // Preferred standard cell: 170 mm × 132 mm.
        public const double PreferredCellWidthMm  = 170.0;
        /// <summary>
        /// Cells are never stretched: PlanForItemCount sets the actual cell size to these preferred
        /// values.
        /// </summary>
        public const double PreferredCellHeightMm = 132.0;

        // Minimum allowed cell: 170 mm × 132 mm.
        public const double MinCellWidthMm  = 170.0;
        /// <summary>
        /// The minimum equals the preferred size, so no cell is ever planned smaller.
        /// </summary>
        public const double MinCellHeightMm = 132.0;

        // Aspect ratio of standard cell: 170 / 132 = 1.2879.
        public const double PreferredAspect = 170.0 / 132.0;

        // Gutter between panel cells.
        public const double HGutterMm = 8.0;
        /// <summary>
        /// Gutter used between rows. HGutterMm above separates columns.
        /// </summary>
        public const double VGutterMm = 8.0;

        // Heading/note band at the top of the sheet.
        public const double HeadingBandMm = 12.0;

        // Small safe-width tolerance for the openings column-fit check.
        public const double OpeningsColumnFitToleranceMm = 1.0;

        // Per-category preferred/minimum size overrides.
        // All categories currently use 170×132.
        public static void GetPreferredSizes(string category,
            out double prefW, out double prefH,
            out double minW,  out double minH)
        {
            // The category is ignored; every category gets 170 × 132 mm for both the preferred and
            // the minimum size.
            prefW = 170.0;  prefH = 132.0;
            minW  = 170.0;  minH  = 132.0;
        }

        /// <summary>Maximum panel count that the safe area can accommodate.</summary>
        public static int MaxCapacity(double safeWidthMm, double safeHeightMm)
        {
            // Uses CurtainWall as the category, which makes no difference because the category is
            // not used.
            return MaxCapacity(safeWidthMm, safeHeightMm, "CurtainWall");
        }

        /// <summary>Maximum panel count that the safe area can accommodate for a category.</summary>
        public static int MaxCapacity(double safeWidthMm, double safeHeightMm, string category)
        {
            // Capacity comes entirely from PresentationPanelLayout and depends only on the safe
            // width and height.
            return PresentationPanelLayout.Capacity(safeWidthMm, safeHeightMm);
        }

        /// <summary>
        /// Plan an adaptive panel grid for the given item count and safe area.
        /// </summary>
        public static PanelPlan PlanForItemCount(
            int itemCount, double safeWidthMm, double safeHeightMm,
            bool isLastSheetOrPartial)
        {
            return PlanForItemCount(itemCount, safeWidthMm, safeHeightMm,
                isLastSheetOrPartial, "CurtainWall");
        }

        /// <summary>
        /// Plan an adaptive panel grid for the given item count and safe area.
        /// </summary>
        public static PanelPlan PlanForItemCount(
            int itemCount, double safeWidthMm, double safeHeightMm,
            bool isLastSheetOrPartial, string category)
        {
            // The cell size is fixed at the preferred values for every category.
            double prefW = PreferredCellWidthMm;
            double prefH = PreferredCellHeightMm;

            // The plan starts with the preferred cell size and no expansion or reduction. Columns,
            // rows and the diagnostic fields are filled in below.
            var plan = new PanelPlan
            {
                ItemCount               = itemCount,
                LastSheetReflow         = isLastSheetOrPartial,
                HorizontalGutterMm      = HGutterMm,
                VerticalGutterMm        = VGutterMm,
                PreferredCellWidthMm    = prefW,
                PreferredCellHeightMm   = prefH,
                CellWidthMm             = prefW,
                CellHeightMm            = prefH,
                ExpandedAbovePreferred  = false,
                ReducedToFitSafeArea    = false,
                Category                = category ?? "",
                CandidatesEvaluated     = 1
            };

            double headingMm = HeadingBandMm;

            // Compute the maximum number of panels that physically fit
            // using the shared PresentationPanelLayout.
            int maxColsFit = PresentationPanelLayout.MaxColumns(safeWidthMm);
            // These counts of what fits physically come from the shared layout, so the planner and
            // the panel placer agree on them.
            int maxRowsFit = PresentationPanelLayout.MaxRows(safeHeightMm);
            plan.MaximumColumnsThatFit = maxColsFit;

            // Choose columns and rows.
            int columns, rows;
            // An empty or negative item count still gives a 1 × 1 grid, so the later sizes and
            // percentages stay defined.
            if (itemCount <= 0)
            {
                columns = 1; rows = 1;
            }
            else
            {
                // Choose columns within the width left after a right reserve.
                double reservedRightMm = 40.0;
                // 40 mm is held back from the safe width when choosing columns. With a 700 mm safe
                // width, columns are chosen for 660 mm.
                double usableWidthMm   = Math.Max(0.0, safeWidthMm - reservedRightMm);
                // The column count is chosen by PresentationPanelLayout from the reduced width and
                // the item count.
                columns = PresentationPanelLayout.ChooseMaxColumnsThatFit(usableWidthMm, itemCount);
                // 10 items in 3 columns need ceil(10 / 3) = 4 rows.
                rows = (int)Math.Ceiling((double)itemCount / columns);

                // Clamp rows to maximum that physically fits.
                if (rows > maxRowsFit) rows = maxRowsFit;
            }

            plan.Columns = columns;
            plan.Rows    = rows;

            // Compute the required grid width and unused space.
            double requiredGridW = columns * prefW + (columns - 1) * HGutterMm;
            // For 3 columns: 3 × 170 + 2 × 8 = 526 mm.
            plan.RequiredGridWidthMm  = requiredGridW;
            // The same 40 mm reserve is taken off here. A 700 mm safe width with 3 columns leaves
            // 700 − 526 − 40 = 134 mm unused, and the value never goes below 0.
            plan.UnusedRightWidthMm   = Math.Max(0.0, safeWidthMm - requiredGridW - 40.0);
            plan.MaxColumnsPreferred  = (columns == maxColsFit);

            // Candidates evaluated: how many column counts we stepped through.
            plan.CandidatesEvaluated  = Math.Max(1, maxColsFit - columns + 1);

            // Reduced to fit if actual columns < max possible columns.
            plan.ReducedToFitSafeArea = (columns < maxColsFit) && (itemCount > columns);

            // The heading band comes off the height before the percentage is taken. A 600 mm safe
            // height leaves 588 mm. The value is at least 1 mm to avoid dividing by zero.
            double usableH  = Math.Max(1.0, safeHeightMm - headingMm);
            double totalW   = columns * prefW + (columns - 1) * HGutterMm;
            double totalH   = rows    * prefH + (rows    - 1) * VGutterMm;
            // With 3 × 4 cells in a 700 × 600 mm safe area: (526 × 552) / (700 × 588) ≈ 70.5%. A
            // grid clamped by maxRowsFit may still cover fewer cells than ItemCount.
            plan.UsableAreaPercent = 100.0 * (totalW * totalH) /
                Math.Max(1.0, safeWidthMm * usableH);
            // More columns score higher, and each row costs one point. 3 columns and 4 rows give
            // 1026.
            plan.Score = 1000 + (columns * 10) - rows;

            return plan;
        }

        /// <summary>
        /// Returns true when the category names doors, windows or openings.
        /// </summary>
        private static bool IsOpeningsCategoryForPlanner(string category)
        {
            // A null category counts as empty. Matching is case-insensitive substring search, so
            // Doors or Windows_Tall both match.
            string cat = category ?? "";
            return cat.IndexOf("Door",    StringComparison.OrdinalIgnoreCase) >= 0
                || cat.IndexOf("Window",  StringComparison.OrdinalIgnoreCase) >= 0
                || cat.IndexOf("Openings",StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Append PLAN diagnostics lines to a StringBuilder.</summary>
        public static void AppendPlanReport(StringBuilder log, PanelPlan plan,
            string sheetNumber, string category,
            double safeWidthMm, double safeHeightMm)
        {
            // Without a log or a plan, nothing is written.
            if (log == null || plan == null) return;
            log.AppendLine();
            log.AppendLine("ADAPTIVE SHEET PLAN");
            log.AppendLine("-------------------");
            log.AppendLine("SheetNumber="         + sheetNumber);
            // A category passed in takes priority over the plan's own category. A null one falls
            // back to it.
            log.AppendLine("Category="            + (category ?? plan.Category ?? ""));
            log.AppendLine("ItemCount="           + plan.ItemCount.ToString());
            log.AppendLine("SafeWidthMm="         + safeWidthMm.ToString("0.###"));
            log.AppendLine("SafeHeightMm="        + safeHeightMm.ToString("0.###"));
            log.AppendLine("CandidateLayoutsEvaluated=" + plan.CandidatesEvaluated.ToString());
            log.AppendLine("ChosenColumns="       + plan.Columns.ToString());
            log.AppendLine("ChosenRows="          + plan.Rows.ToString());
            log.AppendLine("CellWidthMm="         + plan.CellWidthMm.ToString("0.###"));
            log.AppendLine("CellHeightMm="        + plan.CellHeightMm.ToString("0.###"));
            log.AppendLine("HorizontalGutterMm="  + plan.HorizontalGutterMm.ToString("0.###"));
            log.AppendLine("VerticalGutterMm="    + plan.VerticalGutterMm.ToString("0.###"));
            log.AppendLine("UsableAreaPercent="   + plan.UsableAreaPercent.ToString("0.#"));
            log.AppendLine("LastSheetReflow="     + (plan.LastSheetReflow ? "yes" : "no"));
            // Capacity is recomputed from the given safe size, not read from the plan.
            log.AppendLine("Capacity="            + PresentationPanelLayout.Capacity(safeWidthMm, safeHeightMm).ToString());
            log.AppendLine();
            log.AppendLine("PRESENTATION CELL POLICY");
            log.AppendLine("------------------------");
            log.AppendLine("Category="              + (category ?? plan.Category ?? ""));
            log.AppendLine("PreferredCellWidthMm="  + plan.PreferredCellWidthMm.ToString("0.###"));
            log.AppendLine("PreferredCellHeightMm=" + plan.PreferredCellHeightMm.ToString("0.###"));
            log.AppendLine("ActualCellWidthMm="     + plan.CellWidthMm.ToString("0.###"));
            log.AppendLine("ActualCellHeightMm="    + plan.CellHeightMm.ToString("0.###"));
            // This block prints the policy as fixed text. The expansion and reduction lines are
            // written as constants here.
            log.AppendLine("ExpandedAbovePreferred=no");
            log.AppendLine("ReducedToFitSafeArea=no");
            log.AppendLine("policy=fixedCompactStandardCells-noStretch");
            // The openings block appears only for door, window or opening categories, and reports
            // the width diagnostics that PlanForItemCount filled in.
            if (IsOpeningsCategoryForPlanner(category ?? plan.Category))
            {
                log.AppendLine();
                log.AppendLine("OPENINGS WIDTH UTILISATION");
                log.AppendLine("--------------------------");
                log.AppendLine("SafeWidthMm="            + safeWidthMm.ToString("0.###"));
                log.AppendLine("PreferredPanelWidthMm="  + plan.PreferredCellWidthMm.ToString("0.###"));
                log.AppendLine("HorizontalGutterMm="     + plan.HorizontalGutterMm.ToString("0.###"));
                log.AppendLine("MaximumColumnsThatFit="  + plan.MaximumColumnsThatFit.ToString());
                log.AppendLine("ChosenColumns="          + plan.Columns.ToString());
                log.AppendLine("ChosenRows="             + plan.Rows.ToString());
                log.AppendLine("RequiredGridWidthMm="    + plan.RequiredGridWidthMm.ToString("0.###"));
                log.AppendLine("UnusedRightWidthMm="     + plan.UnusedRightWidthMm.ToString("0.###"));
                log.AppendLine("MaxColumnsPreferred="    + (plan.MaxColumnsPreferred ? "yes" : "no"));
            }
        }

        /// <summary>
        /// Result of PlanForItemCount. SheetNumber is left empty by the planner. The gutter
        /// defaults match HGutterMm and VGutterMm.
        /// </summary>
        public sealed class PanelPlan
        {
            public string Category = "";
            public string SheetNumber = "";
            public int    ItemCount;
            public int    Columns;
            public int    Rows;
            public double CellWidthMm;
            public double CellHeightMm;
            public double PreferredCellWidthMm;
            public double PreferredCellHeightMm;
            public double HorizontalGutterMm = 8.0;
            public double VerticalGutterMm   = 8.0;
            public int    CandidatesEvaluated;
            public double UsableAreaPercent;
            public bool   LastSheetReflow;
            public bool   ExpandedAbovePreferred;
            public bool   ReducedToFitSafeArea;
            public double Score;
            // Openings diagnostic fields.
            public int    MaximumColumnsThatFit;
            /// <summary>
            /// RequiredGridWidthMm is columns × cell width plus the gutters between them.
            /// UnusedRightWidthMm is what remains after that and the 40 mm reserve, never below 0.
            /// </summary>
            public double RequiredGridWidthMm;
            public double UnusedRightWidthMm;
            public bool   MaxColumnsPreferred;
        }
    }
}
