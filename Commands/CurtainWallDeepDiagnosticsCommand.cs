/*
 * Builds a plain-text report in a fixed file in the temp folder that explains why curtain walls
 * may be missing from elevation output; it starts no transaction and does not edit the model.
 * AnalyzeAll writes one StringBuilder in a fixed order. First come the typography parameters of
 * tag types and of portable tag families. Next come the measured paper-space sizes of door and
 * window tags. Last, for each NORTH/SOUTH/EAST/WEST view, it re-runs the crop, orientation,
 * bounding-box occlusion and code checks on every curtain wall. Counters and lists passed by ref
 * gather totals across views for the closing summary. Views come either from a caller's list or
 * from a lookup by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// READ-ONLY deep diagnostics explaining missing rendered curtain walls:
    /// real Door/Window tag paper-space size, CW rejection causes, ground marks.
    /// Does not change occlusion decisions — only writes a log.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CurtainWallDeepDiagnosticsCommand : IExternalCommand
    {
        /// <summary>
        /// Revit stores lengths in internal feet, and multiplying by 304.8 gives millimetres. For
        /// example, a TEXT_SIZE of 0.00590551 ft prints as about 1.8 mm.
        /// </summary>
        private const double FtToMm = 304.8;
        /// <summary>
        /// Minimum absolute dot product between a wall's flattened direction and the view's right
        /// direction for the wall to count as facing the view. A value of 0.9 allows about 25.8
        /// degrees off parallel. Both the curtain-wall orientation check and CollectWorldWalls use
        /// it.
        /// </summary>
        private const double Tol = 0.9;
        /// <summary>
        /// Used as a depth margin rather than a crop margin. A blocking wall's near face must be at
        /// least 200 mm (about 0.656 ft) nearer the viewer than the curtain wall's near face to
        /// count as occluding.
        /// </summary>
        private const double CropEdgeMarginMm = 200.0;
        /// <summary>
        /// Element id of the curtain wall whose code-resolution details are printed in a TRACE
        /// block. If no curtain wall with this id is found in any analysed view, the report
        /// contains no trace.
        /// </summary>
        private const long TraceCwId = 3436031;

        /// <summary>
        /// Standalone entry point. It passes no view list, so the AI elevation views are found by
        /// name, and on success a dialog shows the log path.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData?.Application.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (doc == null) { message = "No active document."; return Result.Failed; }
            string logPath = Path.Combine(Path.GetTempPath(), "RevitAI_CurtainWallDeepDiagnostics.log");
            try
            {
                // Passing null makes AnalyzeAll and WriteRenderedTagMeasurements fall back to
                // GetElevations, which finds views by name prefix.
                WriteFromElevationAi(doc, null);
                TaskDialog.Show("CW Deep Diagnostics", "Read-only diagnostics written (no model changes).\n\n" + logPath);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                // On failure the log file is overwritten with the exception text. The inner catch
                // swallows any write error there, so the command still returns Result.Failed with
                // the message set.
                try { File.WriteAllText(logPath, "DIAGNOSTIC FAILED\n" + ex, Encoding.UTF8); } catch { }
                return Result.Failed;
            }
        }

        /// <summary>Writes log using explicit same-run AI elevations when provided (preferred).</summary>
        public static void WriteFromElevationAi(
            Document doc,
            IList<ViewSection> elevationViews)
        {
            // A null document writes nothing. Otherwise the file is overwritten on every call, so
            // only the latest report remains at this path.
            if (doc == null) return;
            string logPath = Path.Combine(Path.GetTempPath(), "RevitAI_CurtainWallDeepDiagnostics.log");
            var log = AnalyzeAll(doc, elevationViews);
            File.WriteAllText(logPath, log, Encoding.UTF8);
        }

        /// <summary>
        /// Overload that forces the name-based view lookup by passing no explicit views.
        /// </summary>
        private static string AnalyzeAll(Document doc)
        {
            return AnalyzeAll(doc, null);
        }

        /// <summary>
        /// Sections are appended in order: header, typography, tag measurements, size comparison,
        /// per-direction curtain-wall analysis, then summaries. The door and window measurement
        /// lists returned through out parameters feed both the size comparison and the final
        /// SUMMARY. The summary sections can only be written after every direction's AnalyzeView
        /// call has updated the shared counters.
        /// </summary>
        private static string AnalyzeAll(Document doc, IList<ViewSection> explicitElevations)
        {
            var sb = new StringBuilder();
            sb.AppendLine("RevitAI Curtain Wall Deep Diagnostics");
            sb.AppendLine("Generated: " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            sb.AppendLine("Mode: READ-ONLY — no behavioural / occlusion decision changes");
            sb.AppendLine("Document: " + (doc.PathName ?? doc.Title));
            // With a non-empty explicit list, each supplied view is listed by name and id,
            // skipping null entries; otherwise the header notes the name lookup.
            if (explicitElevations != null && explicitElevations.Count > 0)
            {
                sb.AppendLine("Source: Elevation AI same-run views (" + explicitElevations.Count + ")");
                for (int ei = 0; ei < explicitElevations.Count; ei++)
                {
                    var ev = explicitElevations[ei];
                    if (ev == null) continue;
                    sb.AppendLine("  - " + (ev.Name ?? "?") + " Id=" + ev.Id.GetValue());
                }
            }
            else sb.AppendLine("Source: standalone CW Deep Diag command (name lookup)");
            sb.AppendLine();

            WriteTypographySection(doc, sb);
            WriteRenderedTagMeasurements(doc, sb,
                out var doorM,
                out var winM,
                explicitElevations);
            WriteSizeComparison(sb, doorM, winM);

            // Uses the same selection rule as WriteRenderedTagMeasurements, so the tag
            // measurements and the curtain-wall analysis look at the same set of views.
            var elevations = explicitElevations != null && explicitElevations.Count > 0
                ? explicitElevations.Where(v => v != null).ToList()
                : GetElevations(doc);
            int rejectedBboxTotal = 0;
            int solidRayOccludedTotal = 0;
            int falseOcclusionBbox = 0;
            int visibleParentRejected = 0;
            // Keys ignore case, so codes differing only in letter case share one group. Because
            // AnalyzeView checks Contains before adding, a curtain wall seen in several views is
            // listed once under its code.
            var codeToIds = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
            var groundFlags = new List<string>();
            // Shared across all direction passes by ref, so the TRACE block for TraceCwId is
            // printed at most once even if that wall appears in several views.
            bool traceFound = false;

            string[] dirNames = { "NORTH", "SOUTH", "EAST", "WEST" };
            for (int di = 0; di < dirNames.Length; di++)
            {
                var dir = dirNames[di];
                // Only the first view, in list order, whose name contains the direction word
                // (ignoring case) is analysed. Other views for the same direction are ignored, and
                // a view whose name contains two direction words can be picked for both.
                var v = elevations.FirstOrDefault(x => x != null && x.Name != null && x.Name.IndexOf(dir, StringComparison.OrdinalIgnoreCase) >= 0);
                sb.AppendLine();
                sb.AppendLine(dir + " REJECTED CURTAIN WALLS");
                sb.AppendLine(new string('-', dir.Length + 24));
                if (v == null) { sb.AppendLine("(AI " + dir + " ELEVATION not found in provided/lookup set)"); continue; }

                // The five ref arguments are shared totals that each view adds to.
                // rejectedBboxTotal counts events, so a wall rejected in two views adds two.
                AnalyzeView(doc, v, sb, codeToIds, groundFlags,
                    ref rejectedBboxTotal,
                    ref solidRayOccludedTotal,
                    ref falseOcclusionBbox,
                    ref visibleParentRejected,
                    ref traceFound);
            }

            sb.AppendLine();
            sb.AppendLine("GROUND FLOOR CURTAIN WALLS");
            sb.AppendLine("--------------------------");
            // The list is filled only for curtain walls whose base level name passes
            // IsGroundLevel, so an empty list can mean no such walls or no matching views.
            if (groundFlags.Count == 0) { sb.AppendLine("(none classified as ground-floor / or no data)"); }
            else { for (int gi = 0; gi < groundFlags.Count; gi++) sb.AppendLine(groundFlags[gi]); }

            sb.AppendLine();
            sb.AppendLine("CODE → ELEMENTID GROUPING");
            sb.AppendLine("-------------------------");
            // Groups are printed in default string order of the code. An empty key is shown as
            // "(blank)" so that walls without a resolved code stay visible.
            foreach (var kv in codeToIds.OrderBy(k => k.Key))
            {
                var code = string.IsNullOrEmpty(kv.Key) ? "(blank)" : kv.Key;
                sb.AppendLine(code + " → " + string.Join(", ", kv.Value.Select(i => i.ToString()).ToArray()));
            }

            sb.AppendLine();
            sb.AppendLine("FALSE OCCLUSION SUMMARY");
            sb.AppendLine("-----------------------");
            sb.AppendLine("bbox-rejected events: " + rejectedBboxTotal);
            sb.AppendLine("solid-ray confirmed: " + solidRayOccludedTotal);
            sb.AppendLine("FALSE_OCCLUSION_BY_WALL_BBOX: " + falseOcclusionBbox);
            sb.AppendLine("VISIBLE_CURTAIN_ASSEMBLY_BUT_PARENT_REJECTED: " + visibleParentRejected);

            sb.AppendLine();
            sb.AppendLine("SUMMARY");
            sb.AppendLine("-------");
            // The medians are recomputed from the same measurement lists used earlier. A list with
            // no finite heights yields null, which Med prints as "(n/a)".
            var doorMed = Median(doorM.Select(t => t.PaperHeightMm).ToList());
            var winMed = Median(winM.Select(t => t.PaperHeightMm).ToList());
            // Items 1, 3 and 8 are fixed text; only items 2 and 4 to 7 carry values computed in
            // this run.
            sb.AppendLine("1. Why 20.833 mm was previously reported: first TextNoteType in RFA (wrong).");
            sb.AppendLine("   Correct resolver now uses TextElement → type (expected \"3mm 2\" / 1.8 mm).");
            sb.AppendLine("2. Actual rendered D/W tag paper-space height (median bbox/scale):");
            sb.AppendLine("   Door median paperHeightMm=" + Med(doorMed));
            sb.AppendLine("   Window median paperHeightMm=" + Med(winMed));
            sb.AppendLine("3. CW typography mismatch: fixed in Elevation AI cleanup (AI_CW_TAG_TYPEMARK=1.8mm).");
            sb.AppendLine("4. CWs rejected by bbox occlusion (all elevs): " + rejectedBboxTotal);
            sb.AppendLine("5. Solid-ray also confirms occlusion: " + solidRayOccludedTotal);
            sb.AppendLine("6. FALSE_OCCLUSION_BY_WALL_BBOX: " + falseOcclusionBbox);
            sb.AppendLine("7. VISIBLE_CURTAIN_ASSEMBLY_BUT_PARENT_REJECTED: " + visibleParentRejected);
            sb.AppendLine("8. Ground-floor CWs: see GROUND FLOOR CURTAIN WALLS section.");
            sb.AppendLine();
            sb.AppendLine("Occlusion DECISIONS unchanged. Diagnostics only for missing-CW analysis.");
            return sb.ToString();
        }

        /// <summary>
        /// Prints a fixed description of where typography is read and written, then the actual
        /// TEXT_SIZE-related parameters of loaded tag symbols, the AI_CW_TAG_TYPEMARK text type and
        /// the text types inside the two portable tag family files.
        /// </summary>
        private static void WriteTypographySection(Document doc, StringBuilder sb)
        {
            sb.AppendLine("TYPOGRAPHY SOURCE");
            sb.AppendLine("-----------------");
            sb.AppendLine("Code path producing 'verified text size: … mm':");
            sb.AppendLine("  File: Commands/ElevationAICommand.Cleanup.cs");
            sb.AppendLine("  Methods:");
            sb.AppendLine("    GetOrCreateAiCwTagTextType");
            sb.AppendLine("    ResolveAiDoorWindowTagTypography");
            sb.AppendLine("    TryReadTypographyFromElementType");
            sb.AppendLine("    TryReadTypographyFromPortableTagRfa");
            sb.AppendLine("  Parameter: BuiltInParameter.TEXT_SIZE");
            sb.AppendLine("  Raw read: Parameter.AsDouble()  (Revit internal FEET)");
            sb.AppendLine("  Conversion to mm (report only): rawFeet * 304.8");
            sb.AppendLine("  SET to AI_CW_TAG_TYPEMARK: same rawFeet via Parameter.Set (no UnitUtils)");
            sb.AppendLine("  Resolver prefers TextElement→type (e.g. \"3mm 2\" / 1.8 mm); never first TextNote 20.833 mm.");
            sb.AppendLine();

            // Both tag symbols are found through PluginLibraryManager. A null result is printed as
            // "(not loaded)" rather than skipped, so the report shows which tag family is missing.
            var winSym = PluginLibraryManager.FindLoadedWindowTypeMarkTag(doc);
            var doorSym = PluginLibraryManager.FindLoadedDoorTypeMarkTag(doc);
            DumpFamilySymbol(sb, "GalroLia/legacy Window Type Mark FamilySymbol", winSym);
            DumpFamilySymbol(sb, "GalroLia/legacy Door Type Mark FamilySymbol", doorSym);
            // Takes the first TextNoteType whose name equals AI_CW_TAG_TYPEMARK ignoring case; its
            // typography parameters are then dumped with the same helper used for tag symbols.
            var ntt = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                .FirstOrDefault(t =>
                    t != null && string.Equals(t.Name, "AI_CW_TAG_TYPEMARK", StringComparison.OrdinalIgnoreCase));
            sb.AppendLine("AI_CW_TAG_TYPEMARK TextNoteType:");
            if (ntt == null) sb.AppendLine("  (not found in project)");
            else { sb.AppendLine("  ElementId=" + ntt.Id.GetValue()); DumpElementTypeParameters(sb, "  ", ntt); }
            sb.AppendLine();

            sb.AppendLine("Portable RFA TextElementType / TextNoteType inventory (read-only open):");
            // Each family file is opened, inspected and closed on its own, so a failure in one
            // does not stop the other.
            DumpPortableRfaTypography(doc, sb, "GalroLia_WindowTag_TypeMark.rfa");
            DumpPortableRfaTypography(doc, sb, "GalroLia_DoorTag_TypeMark.rfa");
            sb.AppendLine();
        }

        /// <summary>
        /// Prints id, family and type name, then TEXT_SIZE three ways: raw feet with full G17
        /// precision, feet times 304.8 as millimetres, and Revit's own formatted string, which
        /// makes unit mix-ups visible side by side.
        /// </summary>
        private static void DumpFamilySymbol(StringBuilder sb, string label, FamilySymbol sym)
        {
            sb.AppendLine(label + ":");
            if (sym == null) { sb.AppendLine("  (not loaded)"); return; }
            sb.AppendLine("  ElementId=" + sym.Id.GetValue());
            sb.AppendLine("  Family=" + (sym.Family?.Name ?? "?") + " Type=" + (sym.Name ?? "?"));
            sb.AppendLine("  Belongs to: FamilySymbol (annotation tag type)");
            // A symbol without TEXT_SIZE gets an explicit NOT PRESENT line, and the other
            // typography parameters are still dumped below it.
            var p = sym.get_Parameter(BuiltInParameter.TEXT_SIZE);
            if (p == null) sb.AppendLine("  BuiltInParameter.TEXT_SIZE: NOT PRESENT on FamilySymbol");
            else
            {
                double raw = p.AsDouble();
                sb.AppendLine("  BuiltInParameter.TEXT_SIZE raw AsDouble (feet)=" + raw.ToString("G17"));
                sb.AppendLine("  *304.8 mm=" + (raw * FtToMm).ToString("0.###"));
                sb.AppendLine("  AsValueString=" + p.AsValueString());
            }
            DumpElementTypeParameters(sb, "  ", sym);
        }

        /// <summary>
        /// The typography parameters reported for any type. Parameters an element does not have are
        /// skipped without a line.
        /// </summary>
        private static readonly BuiltInParameter[] AiTypographyBips =
        {
            BuiltInParameter.TEXT_SIZE,
            BuiltInParameter.TEXT_FONT,
            BuiltInParameter.TEXT_WIDTH_SCALE,
            BuiltInParameter.TEXT_BACKGROUND,
            BuiltInParameter.TEXT_ALIGN_HORZ,
        };

        /// <summary>
        /// For each parameter present, prints a storage-typed value plus AsValueString. Double
        /// values are treated as feet and also shown in mm; for example, 0.0098425 ft prints as
        /// mm=3.
        /// </summary>
        private static void DumpElementTypeParameters(StringBuilder sb, string indent, Element el)
        {
            for (int i = 0; i < AiTypographyBips.Length; i++)
            {
                // Each parameter is read inside its own try, so one throwing parameter only drops
                // its own line and the loop continues.
                try
                {
                    Parameter p = el.get_Parameter(AiTypographyBips[i]);
                    if (p == null) continue;
                    string extra = "";
                    if (p.StorageType == StorageType.Double)
                        extra = " AsDouble=" + p.AsDouble().ToString("G17") + " mm=" + (p.AsDouble() * FtToMm).ToString("0.###");
                    else if (p.StorageType == StorageType.Integer)
                        extra = " AsInteger=" + p.AsInteger();
                    else if (p.StorageType == StorageType.String)
                        extra = " AsString=" + p.AsString();
                    sb.AppendLine(indent + AiTypographyBips[i] + " present;" + extra + " AsValueString=" + p.AsValueString());
                }
                catch { }
            }
        }

        /// <summary>
        /// Resolves the family file under the "Tags" resources, opens it as a separate document,
        /// and lists its element types that are text types with font and TEXT_SIZE. It then lists
        /// up to 20 TextElement instances with the TEXT_SIZE of their own type, so the size
        /// actually used by text in the family can be compared with the type inventory.
        /// </summary>
        private static void DumpPortableRfaTypography(Document doc, StringBuilder sb, string leaf)
        {
            string src; string root;
            string path = PluginLibraryManager.ResolveResourcePath("Tags"

, leaf, out src, out root);
            sb.AppendLine("  RFA " + leaf + " path=" + (path ?? "(missing)") + " source=" + root);
            // A missing or non-existent path leaves only the path line. Nothing is opened in that
            // case.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            Document famDoc = null;
            try
            {
                // The family is opened in the same application session, which is why the finally
                // block closes it without saving, whatever happens inside the try.
                famDoc = doc.Application.OpenDocumentFile(path);
                if (famDoc == null || !famDoc.IsFamilyDocument) { sb.AppendLine("    (open failed or not family doc)"); return; }
                IList<Element> types = new FilteredElementCollector(famDoc)
                    .WhereElementIsElementType().ToElements();
                int inv = 0;
                for (int i = 0; i < types.Count; i++)
                {
                    var el = types[i];
                    if (el == null) continue;
                    // TextNoteType derives from TextElementType in the Revit API, so the filter
                    // keeps both; belongs_to reports the more specific class.
                    if (!(el is TextElementType || el is TextNoteType)) continue;
                    inv++;
                    var ts = el.get_Parameter(BuiltInParameter.TEXT_SIZE);
                    var tf = el.get_Parameter(BuiltInParameter.TEXT_FONT);
                    // The value read here is raw feet; it is printed unchanged and multiplied by
                    // 304.8. NaN marks an absent TEXT_SIZE and prints "n/a" in both columns.
                    double mm = ts != null ? ts.AsDouble() : double.NaN;
                    string font = tf == null ? "" : (tf.AsString() ?? tf.AsValueString() ?? "");
                    sb.AppendLine("    [" + inv + "] class=" + el.GetType().Name + " name=\"" + el.Name + "\" Id=" + el.Id.GetValue() +
                        " FONT=\"" + font + "\"" +
                        " TEXT_SIZE_ft=" + (double.IsNaN(mm) ? "n/a" : mm.ToString("G17")) +
                        " TEXT_SIZE_mm=" + (double.IsNaN(mm) ? "n/a" : (mm * FtToMm).ToString("0.###")) +
                        " belongs_to=" + (el is TextNoteType ? "TextNoteType" : "TextElementType"));
                }
                if (inv == 0) sb.AppendLine("    (no TextElementType/TextNoteType found)");
                var tes = new FilteredElementCollector(famDoc).OfClass(typeof(TextElement))
                    .WhereElementIsNotElementType().ToElements();
                sb.AppendLine("    TextElement instances: " + tes.Count);
                // The instance count line reports all TextElements, but at most the first 20 are
                // listed in detail.
                for (int i = 0; i < tes.Count && i < 20; i++)
                {
                    var te = tes[i] as TextElement;
                    if (te == null) continue;
                    // The size comes from the instance's type, not from the instance. A type id
                    // that does not resolve prints typeName "?" and TEXT_SIZE_mm n/a.
                    var typ = famDoc.GetElement(te.GetTypeId()) as ElementType;
                    var p = typ?.get_Parameter(BuiltInParameter.TEXT_SIZE);
                    double mm = p != null ? p.AsDouble() : double.NaN;
                    sb.AppendLine("      TextElement Id=" + te.Id.GetValue() + " typeId=" + te.GetTypeId().GetValue() +
                        " typeName=" + (typ != null ? typ.Name : "?") + " TEXT_SIZE_mm=" + (double.IsNaN(mm) ? "n/a" : (mm * FtToMm).ToString("0.###")));
                }
            }
            catch (Exception ex) { sb.AppendLine("    RFA inspect error: " + ex.Message); }
            finally { if (famDoc != null) { try { famDoc.Close(false); } catch { } } }
        }

        /// <summary>
        /// Runs one door pass and then one window pass over the same views. Each pass fills its own
        /// out list and prints one line per matching tag, followed by median width and height. Both
        /// out lists are created even when nothing is found, so callers can take medians without
        /// null checks.
        /// </summary>
        private static void WriteRenderedTagMeasurements(
            Document doc,
            StringBuilder sb,
            out List<TagMeasure> doorMeasures,
            out List<TagMeasure> windowMeasures,
            IList<ViewSection> explicitElevations = null)
        {
            doorMeasures = new List<TagMeasure>();
            windowMeasures = new List<TagMeasure>();
            sb.AppendLine("RENDERED DOOR TAG MEASUREMENTS");
            sb.AppendLine("------------------------------");
            var views = explicitElevations != null && explicitElevations.Count > 0
                ? explicitElevations.Where(v => v != null).ToList()
                : GetElevations(doc);
            for (int vi = 0; vi < views.Count; vi++)
            {
                var v = views[vi];
                AppendTagMeasuresForView(doc, v, true, doorMeasures, sb);
            }
            if (doorMeasures.Count == 0)
                sb.AppendLine("(no AI_DoorTag_TypeMark IndependentTags found in AI elevations)");
            WriteTagSizeSummary(sb, "DOOR", doorMeasures);

            sb.AppendLine();
            sb.AppendLine("RENDERED WINDOW TAG MEASUREMENTS");
            sb.AppendLine("--------------------------------");
            for (int vi = 0; vi < views.Count; vi++)
            {
                var v = views[vi];
                AppendTagMeasuresForView(doc, v, false, windowMeasures, sb);
            }
            if (windowMeasures.Count == 0)
                sb.AppendLine("(no AI_WindowTag_TypeMark IndependentTags found in AI elevations)");
            WriteTagSizeSummary(sb, "WINDOW", windowMeasures);
            sb.AppendLine();
        }

        /// <summary>
        /// Measures each IndependentTag in the view whose type belongs to the wanted tag family.
        /// The tag's view bounding box is projected onto the view's right and up axes, and the
        /// extents are converted to model millimetres and then divided by the view scale to get
        /// paper millimetres.
        /// </summary>
        private static void AppendTagMeasuresForView(
            Document doc,
            View v,
            bool door,
            List<TagMeasure> list,
            StringBuilder sb)
        {
            // The family name must match exactly, ignoring case; tags of any other family in the
            // view are skipped.
            string want = door ? "GalroLia_DoorTag_TypeMark" : "GalroLia_WindowTag_TypeMark";
            var rt = v.RightDirection.Normalize();
            var up = v.UpDirection.Normalize();
            int scale = v.Scale;
            // A non-positive scale is treated as 1:1 so the paper-size division below cannot
            // divide by zero or flip sign.
            if (scale <= 0) scale = 1;
            IList<Element> tags;
            try
            {
                // If collecting tags in the view throws, the view adds no measurements and no
                // report lines.
                tags = new FilteredElementCollector(doc, v.Id)
                    .OfClass(typeof(IndependentTag)).WhereElementIsNotElementType().ToElements();
            }
            catch { return; }
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i] as IndependentTag;
                if (tag == null) continue;
                var sym = doc.GetElement(tag.GetTypeId()) as FamilySymbol;
                if (sym == null || sym.Family == null) continue;
                if (!string.Equals(sym.Family.Name, want, StringComparison.OrdinalIgnoreCase)) continue;
                BoundingBoxXYZ bb = null;
                try { bb = tag.get_BoundingBox(v); } catch { }
                if (bb == null || bb.Min == null || bb.Max == null) continue;
                // A bounding box without its own transform is treated as already in model
                // coordinates.
                var t = bb.Transform ?? Transform.Identity;
                var pts = BBoxCorners(bb, t);
                // Projecting all eight corners onto the view axes measures the tag's on-screen
                // extent regardless of how the box is oriented in depth.
                double minR = double.MaxValue, maxR = double.MinValue, minU = double.MaxValue, maxU = double.MinValue;
                for (int c = 0; c < pts.Length; c++)
                {
                    var p = pts[c] - v.Origin;
                    double pr = p.DotProduct(rt), pu = p.DotProduct(up);
                    if (pr < minR) minR = pr; if (pr > maxR) maxR = pr;
                    if (pu < minU) minU = pu; if (pu > maxU) maxU = pu;
                }
                double wM = Math.Abs(maxR - minR) * FtToMm;
                double hM = Math.Abs(maxU - minU) * FtToMm;
                // Model size divided by scale gives paper size. For example, a tag 180 mm high in
                // the model at scale 1:100 measures 1.8 mm on paper.
                double pw = wM / scale, ph = hM / scale;
                long refId = -1;
                // HostId stays -1 when the tagged element id cannot be read or is invalid, and
                // TagText stays empty when reading it throws.
                try { var local = GalroLiaIndependentTagCompat.GetTaggedLocalElementId(tag); if (local != null && local != ElementId.InvalidElementId) refId = local.GetValue(); } catch { }
                string ttxt = ""; try { ttxt = tag.TagText ?? ""; } catch { }
                var m = new TagMeasure
                {
                    TagId = tag.Id.GetValue(),
                    HostId = refId,
                    Family = sym.Family.Name,
                    TypeName = sym.Name ?? "",
                    TagText = ttxt,
                    ViewScale = scale,
                    ViewName = v.Name ?? "",
                    BboxWidthMm = wM,
                    BboxHeightMm = hM,
                    PaperWidthMm = pw,
                    PaperHeightMm = ph
                };
                list.Add(m);
                sb.AppendLine("  tagId=" + m.TagId + " hostId=" + m.HostId + " family=" + m.Family +
                    " type=" + m.TypeName + " TagText=\"" + m.TagText + "\" view=\"" + m.ViewName + "\"" +
                    " scale=1:" + m.ViewScale + " modelWmm=" + m.BboxWidthMm.ToString("0.###") +
                    " modelHmm=" + m.BboxHeightMm.ToString("0.###") + " paperWmm=" + m.PaperWidthMm.ToString("0.###") +
                    " paperHmm=" + m.PaperHeightMm.ToString("0.###") + " bbMin=" + Pt(bb.Min) + " bbMax=" + Pt(bb.Max));
            }
        }

        /// <summary>
        /// Prints nothing for an empty list. Otherwise it prints the count with median paper height
        /// and width; values that are not finite are excluded from the medians.
        /// </summary>
        private static void WriteTagSizeSummary(StringBuilder sb, string name, List<TagMeasure> list)
        {
            if (list == null || list.Count == 0) return;
            var medH = Median(list.Select(m => m.PaperHeightMm).ToList());
            var medW = Median(list.Select(m => m.PaperWidthMm).ToList());
            sb.AppendLine(name + " TAG RENDERED SIZE (median paper bbox):");
            sb.AppendLine("  count=" + list.Count + " medianPaperHeightMm=" + Med(medH) +
                " medianPaperWidthMm=" + Med(medW));
        }

        /// <summary>
        /// Compares the fixed 20.833 mm parameter size with the measured median paper heights and
        /// prints the ratio for each tag kind. For example, a 1.8 mm window median gives 20.833 /
        /// 1.8 ≈ 11.574.
        /// </summary>
        private static void WriteSizeComparison(StringBuilder sb, List<TagMeasure> doorM, List<TagMeasure> winM)
        {
            sb.AppendLine("SIZE COMPARISON");
            sb.AppendLine("---------------");
            var dMed = Median(doorM.Select(t => t.PaperHeightMm).ToList());
            var wMed = Median(winM.Select(t => t.PaperHeightMm).ToList());
            sb.AppendLine("parameter-derived size (prior Elevation AI log) = " + 20.833.ToString("0.###") + " mm");
            sb.AppendLine("actual rendered Window-tag paper bbox height (median) = " + Med(wMed));
            sb.AppendLine("actual rendered Door-tag paper bbox height (median) = " + Med(dMed));
            // Ratios are printed only for medians above 1e-9, which avoids dividing by zero.
            if (wMed.HasValue && wMed.Value > 1e-9)
                sb.AppendLine("ratio param/windowRendered = " + (20.833 / wMed.Value).ToString("0.###"));
            if (dMed.HasValue && dMed.Value > 1e-9)
                sb.AppendLine("ratio param/doorRendered = " + (20.833 / dMed.Value).ToString("0.###"));
            Classify(sb, dMed, wMed);
            sb.AppendLine();
        }

        /// <summary>
        /// Puts the size mismatch into a category based on the ratio of 20.833 to the window
        /// median, or the door median when no window tags were measured.
        /// </summary>
        private static void Classify(StringBuilder sb, double? dm, double? wm)
        {
            double? target = wm.HasValue ? wm : dm;
            if (!target.HasValue) { sb.AppendLine("classification: INCONCLUSIVE — no rendered IndependentTags measured"); return; }
            // The categories by ratio: between 4 and 12 exclusive is A; 12 up to just above 14 is
            // B (conversion); above 50 is B (severe); anything else is D/other. For example, a
            // target of 1.8 gives 11.57, which is A, while 1.6 gives 13.02, which is B.
            double ratio = 20.833 / target.Value;
            // param interpreted mm -> should equal rendered mm; classify from measured spread
            if (ratio > 4.0 && ratio < 12.0)
            {
                sb.AppendLine("classification: A — wrong family parameter / wrong TextElementType being read");
                sb.AppendLine("  (parameter ~20.8 mm vs rendered ~" + target.Value.ToString("0.###") + " mm; ratio " + ratio.ToString("0.0") +
                    " — not a simple feet-vs-mm double convert of the rendered size)");
            }
            else if (Math.Abs(ratio - 12.000000000000002) < 2.0 || Math.Abs(ratio - 12.0) < 1.5)
                sb.AppendLine("classification: B — possible unit conversion confusion");
            else if (ratio > 50.0)
                sb.AppendLine("classification: B — severe unit bug (parameter treated as wrong unit)");
            else
                sb.AppendLine("classification: D/other — see ratio=" + ratio.ToString("0.###") + " and RFA TextElementType inventory");
            // This note is printed whenever a target exists, because the label height comes from
            // inside the tag family and need not match any one text type's TEXT_SIZE.
            sb.AppendLine("Note: IndependentTag label height is family-internal; TEXT_SIZE on an arbitrary");
            sb.AppendLine("TextElementType in the RFA is not guaranteed to be the rendered TypeMark glyph size.");
        }

        /// <summary>
        /// Re-evaluates every curtain wall visible in the view against the crop, orientation,
        /// occlusion and code checks, first failing check first, and records its code group. Each
        /// occlusion rejection gets a detailed block and an exact solid-versus-ray check.
        /// Ground-level walls get a one-line entry in groundFlags.
        /// </summary>
        private static void AnalyzeView(
            Document doc,
            ViewSection view,
            StringBuilder sb,
            Dictionary<string, List<long>> codeToIds,
            List<string> groundFlags,
            ref int rejectedBboxTotal,
            ref int solidRayOccludedTotal,
            ref int falseOcclusionBbox,
            ref int visibleParentRejected,
            ref bool traceFound)
        {
            sb.AppendLine("View: " + view.Name + " Id=" + view.Id.GetValue() + " Scale=1:" + view.Scale);
            BoundingBoxXYZ crop = null;
            try { crop = view.CropBox; } catch { }
            var origin = view.Origin;
            var rt = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();
            // View direction points toward the viewer, so this negated normal makes depth grow
            // away from the viewer. A smaller near depth therefore means nearer to the camera.
            var normal = view.ViewDirection.Negate().Normalize();
            // 200 / 304.8 ≈ 0.656 ft of depth margin passed to HasFrontalOcclusion.
            double depthMarginFt = CropEdgeMarginMm / FtToMm;

            // suppWalls holds only walls roughly parallel to the view and is the candidate
            // occluder list. viewWalls holds every wall in the view and is searched for the
            // curtain wall's host, since a host need not pass the orientation filter.
            var suppWalls = CollectWorldWalls(doc, view);
            var viewWalls = CollectViewWalls(doc, view);
            var wallsInView = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Wall)).WhereElementIsNotElementType().ToElements();

            sb.AppendLine("CURTAIN PANEL/MULLION VISIBILITY (" + view.Name + ")");
            for (int i = 0; i < wallsInView.Count; i++)
            {
                var cw = wallsInView[i] as Wall;
                // Only curtain-kind walls are analysed; basic and stacked walls in the view appear
                // only as possible hosts or occluders.
                if (cw == null || cw.WallType == null || cw.WallType.Kind != WallKind.Curtain) continue;

                string code = CurtainWallCodeResolver.GetCode(cw);
                // Grouping happens before any check, so the code list includes walls later
                // rejected or skipped, and walls with no bounding box as well.
                if (!codeToIds.ContainsKey(code)) codeToIds[code] = new List<long>();
                if (!codeToIds[code].Contains(cw.Id.GetValue())) codeToIds[code].Add(cw.Id.GetValue());

                // The trace compares sources read by CurtainWallCodeResolver.Resolve: instance
                // Comments read three ways, Mark, Type Mark and type identity, plus the source
                // that won.
                if (cw.Id.GetValue() == TraceCwId && !traceFound)
                {
                    traceFound = true;
                    var codeRes = CurtainWallCodeResolver.Resolve(cw);
                    sb.AppendLine("TRACE ElementId=" + TraceCwId);
                    sb.AppendLine("  PREVIOUS WINNING SOURCE = Instance Comments (ALL_MODEL_INSTANCE_COMMENTS.AsString)");
                    sb.AppendLine("  CURRENT WINNING SOURCE = " +
                        (codeRes.SourceKind == "none" ? "none (Comments empty)" :
                            codeRes.SourceKind + " / " + codeRes.ParameterName + " / " + codeRes.BuiltInParameterName));
                    sb.AppendLine("  resolved code=\"" + codeRes.Code + "\"");
                    sb.AppendLine("  Comments.AsString=\"" + codeRes.InstanceCommentsAsString + "\"");
                    sb.AppendLine("  Comments.AsValueString=\"" + codeRes.InstanceCommentsAsValueString + "\"");
                    sb.AppendLine("  LookupParameter(Comments).AsString=\"" + codeRes.InstanceCommentsLookupAsString + "\"");
                    sb.AppendLine("  Mark.AsString=\"" + codeRes.InstanceMarkAsString + "\" (panel count from CurtainWallCommand; not CW code)");
                    sb.AppendLine("  TypeMark.AsString=\"" + codeRes.TypeMarkAsString + "\"");
                    sb.AppendLine("  TypeId=" + codeRes.TypeId + " TypeName=\"" + codeRes.TypeName + "\"");
                    sb.AppendLine("  WHY CURRENT RETURNS BLANK = " +
                        (string.IsNullOrWhiteSpace(codeRes.Code) ?
                            "instance Comments empty in this document session (run Curtain Walls first; Save=No discards codes)" : "not blank"));
                }

                BoundingBoxXYZ bb = null;
                try { bb = cw.get_BoundingBox(view); } catch { }
                // A wall without a view bounding box gets no decision, no occlusion block and no
                // ground entry, though its code was already grouped above.
                if (bb == null) continue;

                GetProjectedBounds(bb, origin, rt, up, normal, out double u0, out double u1, out double v0, out double v1, out double nearD, out double farD);
                var dir = WallDirXY(cw);
                // orientDot is -1 when the wall has no usable location line, which always fails
                // orientOk. Otherwise, for example, a wall at 30 degrees to the view's right
                // direction gives 0.866, which is below 0.9 and is rejected.
                double orientDot = dir != null ? Math.Abs(dir.DotProduct(rt)) : -1;
                bool orientOk = dir != null && orientDot >= Tol;

                // A view without a crop box, or one whose crop box cannot be read, passes the crop
                // check.
                bool cropOk = crop == null || BBoxOverlapsCrop(view, crop, bb);

                Wall occ; double depthDiff, hovMm, hovPct, vovMm, vovPct;
                // Occlusion is computed for every wall whatever its crop and orientation results.
                // The host wall id found here is excluded from the occluder candidates.
                bool hostEmbedded = TryGetCurtainHostWall(cw, viewWalls, out var hostId);
                bool occluded = HasFrontalOcclusion(
                    view, cw, bb, suppWalls, hostId, origin, rt, up, normal, depthMarginFt, out occ, out depthDiff, out hovMm, out hovPct, out vovMm, out vovPct);

                int panelCount = 0, mullionCount = 0;
                int panelInView = 0, mullionInView = 0, panelBboxOk = 0, mullionBboxOk = 0;
                AnalyzeCurtainParts(doc, view, cw, out panelCount, out mullionCount, out panelInView, out mullionInView, out panelBboxOk, out mullionBboxOk);

                bool solidRayOccluded = false;
                // The solid test runs only when the box test reported an occluder. When
                // HasFrontalOcclusion returns true, occ is always set.
                if (occluded && occ != null) solidRayOccluded = CurtainIntersectsOccluderSolid(view, cw, bb, occ);

                string codeStr = code;
                string level = LevelNameOnWall(cw);
                bool groundish = IsGroundLevel(level);

                // The checks are taken in order and the first failure names the decision. A wall
                // both outside the crop and occluded is RejectedOutsideCrop and does not add to
                // the occlusion counters.
                string decision;
                if (!cropOk) decision = "RejectedOutsideCrop";
                else if (!orientOk) decision = "RejectedWrongOrientation";
                else if (occluded) decision = "RejectedOccludedInterior";
                else if (string.IsNullOrWhiteSpace(codeStr)) decision = "SkippedNoCwCode";
                else decision = "WouldAccept";

                if (decision == "RejectedOccludedInterior")
                {
                    rejectedBboxTotal++;
                    // A box rejection that the centre ray through the real occluder solid does not
                    // confirm counts as a false occlusion, so the two counters always sum to
                    // rejectedBboxTotal.
                    if (solidRayOccluded) solidRayOccludedTotal++; else falseOcclusionBbox++;
                    // If any panel or mullion of the rejected wall is collected in the view with a
                    // bounding box, the wall's parts are visible even though the wall was
                    // rejected.
                    if (panelBboxOk > 0 || mullionBboxOk > 0) visibleParentRejected++;

                    sb.AppendLine();
                    sb.AppendLine("CURTAIN WALL");
                    sb.AppendLine("  CW ElementId=" + cw.Id.GetValue());
                    sb.AppendLine("  code=" + codeStr);
                    sb.AppendLine("  type=" + (cw.WallType != null ? cw.WallType.Name : "?"));
                    sb.AppendLine("  level=" + level);
                    sb.AppendLine("  embedded=" + (hostEmbedded ? "Yes" : "No") + " hostId=" + (hostEmbedded ? hostId.GetValue().ToString() : "-"));
                    sb.AppendLine("  projected U=[" + u0.ToString("0.000") + "," + u1.ToString("0.000") + "]");
                    sb.AppendLine("  projected V=[" + v0.ToString("0.000") + "," + v1.ToString("0.000") + "]");
                    sb.AppendLine("  candidate near depth=" + nearD.ToString("0.000") + " far depth=" + farD.ToString("0.000"));
                    sb.AppendLine("  orientDot=" + orientDot.ToString("0.000") + " orientOk=" + orientOk);

                    // Repeats the projection for the chosen occluder so its U, V and depth ranges
                    // can be read against the curtain wall's. The overlap and depth figures come
                    // from HasFrontalOcclusion.
                    if (occ != null)
                    {
                        double ou0, ou1, ov0, ov1, on, of;
                        BoundingBoxXYZ occBb = null;
                        try { occBb = occ.get_BoundingBox(view); } catch { }
                        // If the occluder has no view bounding box, its projected ranges print as
                        // zeros rather than being left unassigned.
                        if (occBb != null) GetProjectedBounds(occBb, origin, rt, up, normal, out ou0, out ou1, out ov0, out ov1, out on, out of);
                        else { ou0 = ou1 = ov0 = ov1 = on = of = 0.0; }
                        var occDir = WallDirXY(occ);
                        double occDot = occDir != null ? Math.Abs(occDir.DotProduct(rt)) : -1;
                        double thM = 0.0;
                        // Thickness is the wall type width in mm; it stays 0 if the type cannot be
                        // read.
                        try { thM = occ.WallType.Width * FtToMm; } catch { }
                        sb.AppendLine("OCCLUDER");
                        sb.AppendLine("  occluding Wall ElementId=" + occ.Id.GetValue());
                        sb.AppendLine("  Wall Type=" + (occ.WallType != null ? occ.WallType.Name : "?"));
                        sb.AppendLine("  WallKind=" + (occ.WallType != null ? occ.WallType.Kind.ToString() : "?"));
                        sb.AppendLine("  thickness mm=" + thM.ToString("0.###"));
                        sb.AppendLine("  projected U=[" + ou0.ToString("0.000") + "," + ou1.ToString("0.000") + "]");
                        sb.AppendLine("  projected V=[" + ov0.ToString("0.000") + "," + ov1.ToString("0.000") + "]");
                        sb.AppendLine("  near depth=" + on.ToString("0.000") + " far depth=" + of.ToString("0.000"));
                        sb.AppendLine("  depth difference from CW mm=" + depthDiff.ToString("0.###"));
                        sb.AppendLine("  horizontal overlap mm=" + hovMm.ToString("0.###") + " pct=" + hovPct.ToString("0.0"));
                        sb.AppendLine("  vertical overlap mm=" + vovMm.ToString("0.###") + " pct=" + vovPct.ToString("0.0"));
                        sb.AppendLine("  wall direction dot RightDirection=" + occDot.ToString("0.000"));
                    }
                    else sb.AppendLine("OCCLUDER: (none resolved)");

                    sb.AppendLine("SOLID-RAY TEST");
                    sb.AppendLine("  bbox says occluded: Yes");
                    sb.AppendLine("  actual solid intersects centre sightline: " + (solidRayOccluded ? "Yes" : "No"));
                    if (!solidRayOccluded) sb.AppendLine("  DIAGNOSTIC RESULT: FALSE_OCCLUSION_BY_WALL_BBOX");

                    sb.AppendLine("CURTAIN PARTS");
                    sb.AppendLine("  panel count=" + panelCount + " mullion count=" + mullionCount);
                    sb.AppendLine("  panels in view collector=" + panelInView + " with bbox=" + panelBboxOk);
                    sb.AppendLine("  mullions in view collector=" + mullionInView + " with bbox=" + mullionBboxOk);
                    if (panelBboxOk > 0 || mullionBboxOk > 0) sb.AppendLine("  FLAG: VISIBLE_CURTAIN_ASSEMBLY_BUT_PARENT_REJECTED");
                }

                // Although three decisions open this block, a line is added only when the base
                // level counts as ground, and then for any decision. solidRay shows n/a for walls
                // the box test did not occlude.
                if (groundish || decision == "RejectedOccludedInterior" || decision == "WouldAccept")
                {
                    if (groundish)
                        groundFlags.Add("view=" + view.Name + " Id=" + cw.Id.GetValue() + " code=" + codeStr + " level=" + level +
                            " decision=" + decision +
                            " occluder=" + (occ != null ? occ.Id.GetValue().ToString() : "-") +
                            " depthDiffMm=" + depthDiff.ToString("0.###") +
                            " solidRay=" + (occluded ? (solidRayOccluded ? "Yes" : "No") : "n/a") +
                            " panelsWithBb=" + panelBboxOk +
                            (occluded && !solidRayOccluded ? " FALSE_OCCLUSION_BY_WALL_BBOX" : "") +
                            (decision == "RejectedOccludedInterior" && (panelBboxOk > 0 || mullionBboxOk > 0) ?
                                " VISIBLE_CURTAIN_ASSEMBLY_BUT_PARENT_REJECTED" : ""));
                }
            }
        }

        /// <summary>
        /// Returns the first non-curtain wall in the list, other than the wall itself, whose
        /// inserts include the curtain wall, and returns its id as the host. Otherwise it returns
        /// false with an invalid id.
        /// </summary>
        private static bool TryGetCurtainHostWall(
            Wall cw,
            List<Wall> suppWalls,
            out ElementId hostId)
        {
            hostId = ElementId.InvalidElementId;
            for (int i = 0; i < suppWalls.Count; i++)
            {
                var w = suppWalls[i];
                if (w == null || w.Id == cw.Id) continue;
                if (w.WallType != null && w.WallType.Kind == WallKind.Curtain) continue;
                try
                {
                    // Arguments: no rectangular openings, no shadows, embedded walls included,
                    // shared embedded inserts included. These are the flags that make an embedded
                    // curtain wall show up as an insert of its host.
                    var inserts = w.FindInserts(false, false, true, true);
                    if (inserts != null && inserts.Any(id => id == cw.Id))
                    {
                        hostId = w.Id;
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Finds the nearest non-curtain wall that overlaps the curtain wall horizontally in the
        /// view and whose near face is at least the margin nearer the viewer. It reports that wall
        /// with its depth gap and overlaps; the figures come from axis projections of bounding
        /// boxes only, not from geometry.
        /// </summary>
        private static bool HasFrontalOcclusion(
            View view,
            Wall cw,
            BoundingBoxXYZ cwBb,
            List<Wall> suppWalls,
            ElementId hostId,
            XYZ origin,
            XYZ rt,
            XYZ up,
            XYZ normal,
            double depthMarginFt,
            out Wall worstOccluder,
            out double worstDepthDiffMm,
            out double worstHorizOverlapMm,
            out double worstHorizPct,
            out double worstVertOverlapMm,
            out double worstVertPct)
        {
            worstOccluder = null;
            worstDepthDiffMm = 0; worstHorizOverlapMm = 0; worstHorizPct = 0; worstVertOverlapMm = 0; worstVertPct = 0;

            GetProjectedBounds(cwBb, origin, rt, up, normal, out double minU, out double maxU, out double minV, out double maxV, out double cwNear, out _);
            // Width and height are floored at 1e-9 ft so the percentage overlaps below never
            // divide by zero.
            double cwWidth = Math.Max(1e-9, maxU - minU);
            double cwHeight = Math.Max(1e-9, maxV - minV);

            Wall best = null;
            double lowestDepth = double.MaxValue;
            double bestDiffMm = 0, bestHovMm = 0, bestHovPct = 0, bestVovMm = 0, bestVovPct = 0;

            for (int si = 0; si < suppWalls.Count; si++)
            {
                var supp = suppWalls[si];
                if (supp == null || supp.Id == cw.Id) continue;
                if (supp.WallType != null && supp.WallType.Kind == WallKind.Curtain) continue;
                // The host found earlier is skipped; the FindInserts check below catches any other
                // wall that embeds this curtain wall.
                if (hostId != null && hostId != ElementId.InvalidElementId && supp.Id == hostId) continue;
                try
                {
                    var inserts = supp.FindInserts(false, false, true, true);
                    if (inserts != null && inserts.Any(id => id == cw.Id)) continue;
                }
                catch { }

                BoundingBoxXYZ bbSupp = null;
                try { bbSupp = supp.get_BoundingBox(view); } catch { }
                if (bbSupp == null) continue;

                GetProjectedBounds(bbSupp, origin, rt, up, normal, out double minU2, out double maxU2, out double minV2, out double maxV2, out double nearDepth, out double farDepth);

                // Horizontal overlap of the two U ranges. For example, curtain wall U [0,10] ft
                // and wall U [6,14] ft give 4 ft, which is 1219.2 mm and 40% of the curtain width;
                // touching or separate ranges give 0 or less and are skipped.
                double ov = Math.Min(maxU, maxU2) - Math.Max(minU, minU2);
                if (ov <= 0) continue;
                // The wall must start at least depthMarginFt nearer the viewer than the curtain
                // wall. For example, with the curtain near depth at 10 ft, a wall at 9.5 ft is
                // skipped, while one at 9.2 ft counts.
                if (nearDepth >= cwNear - depthMarginFt) continue;

                // Vertical overlap is not required for occlusion; it is only reported, and a
                // negative overlap is clamped to 0 mm and 0%.
                double ovV = Math.Min(maxV, maxV2) - Math.Max(minV, minV2);
                double diffMm = (cwNear - nearDepth) * FtToMm;
                double hovMm = ov * FtToMm;
                double hovPct = (100.0 * ov / cwWidth);
                double vovMm = Math.Max(0.0, ovV) * FtToMm;
                double vovPct = (100.0 * Math.Max(0.0, ovV) / cwHeight);

                // Among all qualifying walls, the one nearest the viewer wins; ties keep the first
                // one found in list order.
                if (nearDepth < lowestDepth)
                {
                    lowestDepth = nearDepth;
                    best = supp;
                    bestDiffMm = diffMm;
                    bestHovMm = hovMm;
                    bestHovPct = hovPct;
                    bestVovMm = vovMm;
                    bestVovPct = vovPct;
                }
            }

            if (best == null) return false;
            worstOccluder = best;
            worstDepthDiffMm = bestDiffMm;
            worstHorizOverlapMm = bestHovMm;
            worstHorizPct = bestHovPct;
            worstVertOverlapMm = bestVovMm;
            worstVertPct = bestVovPct;
            return true;
        }

        /// <summary>
        /// Takes the centre of the curtain wall's box corners and shoots a line from 40 ft in front
        /// of it, toward the viewer, to 0.5 ft behind it. The occlusion is confirmed only if some
        /// solid of the occluder's geometry is hit before the curtain wall's centre along that
        /// line.
        /// </summary>
        private static bool CurtainIntersectsOccluderSolid(View view, Wall cw, BoundingBoxXYZ cwBb, Wall occluder)
        {
            if (view == null || cw == null || cwBb == null || occluder == null) return false;
            var rt = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();
            // Unlike AnalyzeView, this uses the view direction as-is, pointing toward the viewer,
            // so adding it moves the ray start in front of the wall.
            var vn = view.ViewDirection.Normalize();
            var t = cwBb.Transform ?? Transform.Identity;
            var pts = BBoxCorners(cwBb, t);
            var centre = XYZ.Zero;
            for (int i = 0; i < pts.Length; i++) centre += pts[i];
            centre /= pts.Length;

            var origin = view.Origin;
            double u = (centre - origin).DotProduct(rt);
            double v = (centre - origin).DotProduct(up);
            double depth = (centre - origin).DotProduct(vn);
            centre = origin + rt * u + up * v + vn * depth;

            double backOffset = 40.0;
            var from = centre + vn * backOffset;
            var to = centre - vn * 0.5;
            Line ray;
            try { ray = Line.CreateBound(from, to); } catch { return false; }

            // Geometry at medium detail without references or hidden objects. This reflects the
            // visible solids of the occluding wall rather than its box.
            var opt = new Options();
            opt.ComputeReferences = false;
            opt.IncludeNonVisibleObjects = false;
            opt.DetailLevel = ViewDetailLevel.Medium;

            GeometryElement ge = null;
            try { ge = occluder.get_Geometry(opt); } catch { }
            if (ge == null) return false;

            // The centre's parameter along the ray, about 40 ft from the start; the ray length is
            // used if projection returns null. Hits with a smaller parameter lie between the ray
            // start and the centre.
            double cwRayDepth = ray.Project(centre) != null ? ray.Project(centre).Parameter : ray.Length;
            bool hit = false;
            foreach (var geom in ge)
            {
                var solid = geom as Solid;
                // Top-level items that are not solids with faces are searched once inside instance
                // geometry; anything else is ignored.
                if (solid == null || solid.Faces == null || solid.Faces.Size == 0)
                {
                    var inst = geom as GeometryInstance;
                    if (inst == null) continue;
                    GeometryElement inner = null;
                    try { inner = inst.GetInstanceGeometry(); } catch { }
                    if (inner == null) continue;
                    foreach (var g2 in inner)
                    {
                        var s2 = g2 as Solid;
                        if (s2 == null || s2.Faces == null || s2.Faces.Size == 0) continue;
                        if (Intersects(s2, ray, cwRayDepth)) hit = true;
                    }
                    continue;
                }
                if (Intersects(solid, ray, cwRayDepth)) hit = true;
            }

            return hit;
        }

        /// <summary>
        /// Returns true if any segment of the ray lying inside the solid starts before the curtain
        /// wall's centre. For each segment, the endpoint nearer the ray start is compared with
        /// cwRayDepth minus a 1e-4 tolerance.
        /// </summary>
        private static bool Intersects(Solid solid, Line ray, double cwRayDepth)
        {
            try
            {
                var opts = new SolidCurveIntersectionOptions();
                var result = solid.IntersectWithCurve(ray, opts);
                if (result == null) return false;
                int segs = result.SegmentCount;
                for (int i = 0; i < segs; i++)
                {
                    var seg = result.GetCurveSegment(i);
                    if (seg == null) continue;
                    var p0 = seg.GetEndPoint(0);
                    var p1 = seg.GetEndPoint(1);
                    var pr0 = ray.Project(p0);
                    var pr1 = ray.Project(p1);
                    double d0 = pr0 != null ? pr0.Parameter : double.MaxValue;
                    double d1 = pr1 != null ? pr1.Parameter : double.MaxValue;
                    // Projection failures become MaxValue, so such an endpoint can never count as
                    // a hit on its own.
                    double interDepth = Math.Min(d0, d1);
                    if (interDepth < cwRayDepth - 1e-4) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reports the curtain grid's panel and mullion counts, then how many of each are also
        /// collected in this view, and of those how many have a view bounding box. Every count
        /// stays 0 when the wall has no readable grid.
        /// </summary>
        private static void AnalyzeCurtainParts(
            Document doc,
            View view,
            Wall cw,
            out int panelCount,
            out int mullionCount,
            out int panelInView,
            out int mullionInView,
            out int panelBboxOk,
            out int mullionBboxOk)
        {
            panelCount = mullionCount = panelInView = mullionInView = panelBboxOk = mullionBboxOk = 0;
            CurtainGrid g = null;
            try { g = cw.CurtainGrid; } catch { }
            if (g == null) return;
            ICollection<ElementId> panelIds = null;
            ICollection<ElementId> mullionIds = null;
            try { panelIds = g.GetPanelIds(); } catch { }
            try { mullionIds = g.GetMullionIds(); } catch { }
            panelCount = panelIds != null ? panelIds.Count : 0;
            mullionCount = mullionIds != null ? mullionIds.Count : 0;

            // Ids collected in the view are held in sets so that each grid id is tested in
            // constant time. If collection throws, the sets stay partly or fully empty and the
            // in-view counts drop accordingly.
            var panelsInView = new HashSet<long>();
            var mullionsInView = new HashSet<long>();
            try
            {
                foreach (Element e in new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_CurtainWallPanels).WhereElementIsNotElementType())
                    panelsInView.Add(e.Id.GetValue());
                foreach (Element e in new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_CurtainWallMullions).WhereElementIsNotElementType())
                    mullionsInView.Add(e.Id.GetValue());
            }
            catch { }

            if (panelIds != null)
                foreach (var id in panelIds)
                {
                    if (!panelsInView.Contains(id.GetValue())) continue;
                    panelInView++;
                    var el = doc.GetElement(id);
                    BoundingBoxXYZ bb = null;
                    try { bb = el != null ? el.get_BoundingBox(view) : null; } catch { }
                    if (bb != null) panelBboxOk++;
                }
            if (mullionIds != null)
                foreach (var id in mullionIds)
                {
                    if (!mullionsInView.Contains(id.GetValue())) continue;
                    mullionInView++;
                    var el = doc.GetElement(id);
                    BoundingBoxXYZ bb = null;
                    try { bb = el != null ? el.get_BoundingBox(view) : null; } catch { }
                    if (bb != null) mullionBboxOk++;
                }
        }

        /// <summary>
        /// Collects non-template section views whose name starts, ignoring case, with one of the
        /// four AI direction elevation prefixes, in collector order. This is the fallback view list
        /// when no explicit views are given.
        /// </summary>
        private static List<ViewSection> GetElevations(Document doc)
        {
            var list = new List<ViewSection>();
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                if (v == null || v.IsTemplate) continue;
                var vs = v as ViewSection;
                if (vs == null) continue;
                string n = vs.Name ?? "";
                if (n.StartsWith("AI NORTH ELEVATION", StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith("AI SOUTH ELEVATION", StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith("AI EAST ELEVATION", StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith("AI WEST ELEVATION", StringComparison.OrdinalIgnoreCase))
                    list.Add(vs);
            }
            return list;
        }

        /// <summary>
        /// Collects walls in the view whose flattened direction is within Tol of the view's right
        /// direction. Walls without a location line are left out. Curtain walls are kept here and
        /// skipped later as occluders.
        /// </summary>
        private static List<Wall> CollectWorldWalls(Document doc, View view)
        {
            var list = new List<Wall>();
            var rt = view.RightDirection.Normalize();
            foreach (Element e in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Wall)).WhereElementIsNotElementType())
            {
                var w = e as Wall;
                if (w == null) continue;
                var dir = WallDirXY(w);
                if (dir == null) continue;
                if (Math.Abs(dir.DotProduct(rt)) < Tol) continue;
                list.Add(w);
            }
            return list;
        }

        /// <summary>
        /// Every wall element collected in the view, without filtering, used only to look for a
        /// host.
        /// </summary>
        private static List<Wall> CollectViewWalls(Document doc, View view)
        {
            var list = new List<Wall>();
            foreach (Element e in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Wall)).WhereElementIsNotElementType())
            {
                var w = e as Wall;
                if (w != null) list.Add(w);
            }
            return list;
        }

        /// <summary>
        /// Projects the eight corners of a possibly transformed bounding box onto the view's right,
        /// up and depth axes relative to the view origin, returning min and max for each. With
        /// depth taken along the away-from-viewer normal, nearDepth is the face nearest the camera.
        /// </summary>
        private static void GetProjectedBounds(
            BoundingBoxXYZ bb,
            XYZ origin,
            XYZ rt,
            XYZ up,
            XYZ normal,
            out double minU,
            out double maxU,
            out double minV,
            out double maxV,
            out double nearDepth,
            out double farDepth)
        {
            minU = minV = nearDepth = double.MaxValue;
            maxU = maxV = farDepth = double.MinValue;
            var t = bb.Transform ?? Transform.Identity;
            var pts = BBoxCorners(bb, t);
            for (int i = 0; i < pts.Length; i++)
            {
                var p = pts[i] - origin;
                double pu = p.DotProduct(rt);
                double pv = p.DotProduct(up);
                double pn = p.DotProduct(normal);
                if (pu < minU) minU = pu;
                if (pu > maxU) maxU = pu;
                if (pv < minV) minV = pv;
                if (pv > maxV) maxV = pv;
                if (pn < nearDepth) nearDepth = pn;
                if (pn > farDepth) farDepth = pn;
            }
        }

        /// <summary>
        /// All eight combinations of min and max coordinates, each mapped through the box transform
        /// into model space.
        /// </summary>
        private static XYZ[] BBoxCorners(BoundingBoxXYZ bb, Transform t)
        {
            return new XYZ[]
            {
                t.OfPoint(bb.Min),
                t.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z)),
                t.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z)),
                t.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z)),
                t.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z)),
                t.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z)),
                t.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z)),
                t.OfPoint(bb.Max)
            };
        }

        /// <summary>
        /// Tests overlap with the crop rectangle in crop coordinates, X and Y only, so depth is
        /// ignored. A missing crop transform or any exception counts as overlapping, which lets the
        /// wall pass the crop check.
        /// </summary>
        private static bool BBoxOverlapsCrop(View view, BoundingBoxXYZ crop, BoundingBoxXYZ bb)
        {
            if (crop == null || crop.Transform == null || bb == null) return true;
            try
            {
                var inv = crop.Transform.Inverse;
                var t = bb.Transform ?? Transform.Identity;
                var pts = BBoxCorners(bb, t);
                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;
                for (int i = 0; i < pts.Length; i++)
                {
                    var p = inv.OfPoint(pts[i]);
                    if (p.X < minX) minX = p.X;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.Y > maxY) maxY = p.Y;
                }
                // Inclusive comparisons, so a box that just touches a crop edge still counts as
                // overlapping.
                return maxX >= crop.Min.X && minX <= crop.Max.X && maxY >= crop.Min.Y && minY <= crop.Max.Y;
            }
            catch { return true; }
        }

        /// <summary>
        /// Direction of the location curve's chord from start to end, flattened to plan and
        /// normalised. It returns null for walls without a curve location or with a chord shorter
        /// than 1e-9 ft in plan.
        /// </summary>
        private static XYZ WallDirXY(Wall w)
        {
            var lc = w != null ? w.Location as LocationCurve : null;
            if (lc == null || lc.Curve == null) return null;
            var d = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
            d = new XYZ(d.X, d.Y, 0);
            if (d.GetLength() < 1e-9) return null;
            return d.Normalize();
        }

        /// <summary>
        /// Shortcut to the shared curtain-wall code resolver.
        /// </summary>
        private static string Code(Wall w)
        {
            return CurtainWallCodeResolver.GetCode(w);
        }

        /// <summary>
        /// Name of the level set as the wall's base constraint. It returns an empty string when the
        /// parameter, the level or the read is missing, and IsGroundLevel treats an empty string as
        /// not ground.
        /// </summary>
        private static string LevelNameOnWall(Wall w)
        {
            try
            {
                var p = w.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                if (p != null)
                {
                    var lid = p.AsElementId();
                    var lvl = w.Document.GetElement(lid) as Level;
                    if (lvl != null) return lvl.Name ?? "";
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Ground if the name contains GROUND or "01 " (with the space, ignoring case), or is
        /// exactly "Level 1". For example, "01 GROUND FLOOR" matches, while "Level 10" and "Level
        /// 01" without a trailing space do not.
        /// </summary>
        private static bool IsGroundLevel(string level)
        {
            if (string.IsNullOrEmpty(level)) return false;
            if (level.IndexOf("GROUND", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (level.IndexOf("01 ", StringComparison.OrdinalIgnoreCase) >= 0) return true; // "01 GROUND FLOOR"
            if (string.Equals(level, "Level 1", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Median of the finite values only. [3,1,2] sorts to [1,2,3] and gives 2; [4,1,3,2] gives
        /// 0.5 × (2+3) = 2.5. It returns null for null, empty or all-NaN/infinite input.
        /// </summary>
        private static double? Median(List<double> v)
        {
            if (v == null || v.Count == 0) return null;
            var s = v.Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).OrderBy(x => x).ToList();
            if (s.Count == 0) return null;
            int m = s.Count / 2;
            if (s.Count % 2 == 1) return s[m];
            return 0.5 * (s[m - 1] + s[m]);
        }

        /// <summary>
        /// Formats to at most three decimals, or "(n/a)" when no median exists.
        /// </summary>
        private static string Med(double? m)
        {
            return m.HasValue ? m.Value.ToString("0.###") : "(n/a)";
        }

        /// <summary>
        /// Point in feet, three decimals per axis; a null point prints as "(null)".
        /// </summary>
        private static string Pt(XYZ p)
        {
            if (p == null) return "(null)";
            return "(" + p.X.ToString("0.000") + "," + p.Y.ToString("0.000") + "," + p.Z.ToString("0.000") + ")";
        }

        /// <summary>
        /// One measured tag per entry. It holds model-space and paper-space bounding-box extents in
        /// mm, the view scale used for the division, and the tagged element id, which is -1 when
        /// unresolved.
        /// </summary>
        private class TagMeasure
        {
            public long TagId, HostId;
            public string Family, TypeName, TagText, ViewName;
            public int ViewScale;
            public double BboxWidthMm, BboxHeightMm, PaperWidthMm, PaperHeightMm;
        }
    }
}
