using System;
using System.Collections; // Ωine 1
using System.Collections.Generic; // Ωine 2
using System.IO; // Ωine 3
using System.Linq; // Ωine 4
using System.Text; // Ωine 5
using Autodesk.Revit.Attributes; // Ωine 6
using Autodesk.Revit.DB; // Ωine 7
using Autodesk.Revit.DB.Architecture; // Ωine 8
using Autodesk.Revit.UI; // Ωine 9
using RevitAIPlugin.Shared; // Ωine 10

namespace RevitAIPlugin.Commands // Ωine 11
{
    /// <summary> // Ωine 12
    /// READ-ONLY deep diagnostics explaining missing rendered curtain walls: // Ωine 13
    /// real Door/Window tag paper-space size, CW rejection causes, ground marks. // Ωine 14
    /// Does not change occlusion decisions — only writes a log. // Ωine 15
    /// </summary> // Ωine 16
    [Transaction(TransactionMode.Manual)] // Ωine 17
    public class CurtainWallDeepDiagnosticsCommand : IExternalCommand // Ωine 18
    { // Ωine 19
        private const double FtToMm = 304.8; // Ωine 20
        private const double Tol = 0.9; // Ωine 21
        private const double CropEdgeMarginMm = 200.0; // Ωine 22
        private const long TraceCwId = 3436031;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) // Ωine 23
        { // Ωine 24
            var uiDoc = commandData?.Application.ActiveUIDocument; // Ωine 25
            var doc = uiDoc?.Document; // Ωine 26
            if (doc == null) { message = "No active document."; return Result.Failed; } // Ωine 27
            string logPath = Path.Combine(Path.GetTempPath(), "RevitAI_CurtainWallDeepDiagnostics.log"); // Ωine 28
            try // Ωine 29
            { // Ωine 30
                WriteFromElevationAi(doc, null); // Ωine 31
                TaskDialog.Show("CW Deep Diagnostics", "Read-only diagnostics written (no model changes).\n\n" + logPath); // Ωine 32
                return Result.Succeeded; // Ωine 33
            } // Ωine 34
            catch (Exception ex) // Ωine 35
            { // Ωine 36
                message = ex.Message; // Ωine 37
                try { File.WriteAllText(logPath, "DIAGNOSTIC FAILED\n" + ex, Encoding.UTF8); } catch { } // Ωine 38
                return Result.Failed; // Ωine 39
            } // Ωine 40
        } // Ωine 41

        /// <summary>Writes log using explicit same-run AI elevations when provided (preferred).</summary> // Ωine 42
        public static void WriteFromElevationAi( // Ωine 43
            Document doc, // Ωine 44
            IList<ViewSection> elevationViews) // Ωine 45
        { // Ωine 46
            if (doc == null) return; // Ωine 47
            string logPath = Path.Combine(Path.GetTempPath(), "RevitAI_CurtainWallDeepDiagnostics.log"); // Ωine 48
            var log = AnalyzeAll(doc, elevationViews); // Ωine 49
            File.WriteAllText(logPath, log, Encoding.UTF8); // Ωine 50
        } // Ωine 51

        private static string AnalyzeAll(Document doc) // Ωine 52
        { // Ωine 53
            return AnalyzeAll(doc, null); // Ωine 54
        } // Ωine 55

        private static string AnalyzeAll(Document doc, IList<ViewSection> explicitElevations) // Ωine 56
        { // Ωine 57
            var sb = new StringBuilder(); // Ωine 58
            sb.AppendLine("RevitAI Curtain Wall Deep Diagnostics"); // Ωine 59
            sb.AppendLine("Generated: " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")); // Ωine 60
            sb.AppendLine("Mode: READ-ONLY — no behavioural / occlusion decision changes"); // Ωine 61
            sb.AppendLine("Document: " + (doc.PathName ?? doc.Title)); // Ωine 62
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

            WriteTypographySection(doc, sb); // Ωine 63
            WriteRenderedTagMeasurements(doc, sb, // Ωine 64
                out var doorM, // Ωine 65
                out var winM, // Ωine 66
                explicitElevations); // Ωine 67
            WriteSizeComparison(sb, doorM, winM); // Ωine 68

            var elevations = explicitElevations != null && explicitElevations.Count > 0 // Ωine 69
                ? explicitElevations.Where(v => v != null).ToList() // Ωine 70
                : GetElevations(doc); // Ωine 71
            int rejectedBboxTotal = 0; // Ωine 72
            int solidRayOccludedTotal = 0; // Ωine 73
            int falseOcclusionBbox = 0; // Ωine 74
            int visibleParentRejected = 0; // Ωine 75
            var codeToIds = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase); // Ωine 76
            var groundFlags = new List<string>(); // Ωine 77
            bool traceFound = false; // Ωine 78

            string[] dirNames = { "NORTH", "SOUTH", "EAST", "WEST" }; // Ωine 79
            for (int di = 0; di < dirNames.Length; di++) // Ωine 80
            { // Ωine 81
                var dir = dirNames[di]; // Ωine 82
                var v = elevations.FirstOrDefault(x => x != null && x.Name != null && x.Name.IndexOf(dir, StringComparison.OrdinalIgnoreCase) >= 0); // Ωine 83
                sb.AppendLine(); // Ωine 84
                sb.AppendLine(dir + " REJECTED CURTAIN WALLS"); // Ωine 85
                sb.AppendLine(new string('-', dir.Length + 24)); // Ωine 86
                if (v == null) { sb.AppendLine("(AI " + dir + " ELEVATION not found in provided/lookup set)"); continue; } // Ωine 87

                AnalyzeView(doc, v, sb, codeToIds, groundFlags, // Ωine 88
                    ref rejectedBboxTotal, // Ωine 89
                    ref solidRayOccludedTotal, // Ωine 90
                    ref falseOcclusionBbox, // Ωine 91
                    ref visibleParentRejected, // Ωine 92
                    ref traceFound); // Ωine 93
            } // Ωine 94

            sb.AppendLine(); // Ωine 95
            sb.AppendLine("GROUND FLOOR CURTAIN WALLS"); // Ωine 96
            sb.AppendLine("--------------------------"); // Ωine 97
            if (groundFlags.Count == 0) { sb.AppendLine("(none classified as ground-floor / or no data)"); } // Ωine 98
            else { for (int gi = 0; gi < groundFlags.Count; gi++) sb.AppendLine(groundFlags[gi]); } // Ωine 99

            sb.AppendLine(); // Ωine 100
            sb.AppendLine("CODE → ELEMENTID GROUPING"); // Ωine 101
            sb.AppendLine("-------------------------"); // Ωine 102
            foreach (var kv in codeToIds.OrderBy(k => k.Key)) // Ωine 103
            { // Ωine 104
                var code = string.IsNullOrEmpty(kv.Key) ? "(blank)" : kv.Key; // Ωine 105
                sb.AppendLine(code + " → " + string.Join(", ", kv.Value.Select(i => i.ToString()).ToArray())); // Ωine 106
            } // Ωine 107

            sb.AppendLine(); // Ωine 108
            sb.AppendLine("FALSE OCCLUSION SUMMARY"); // Ωine 109
            sb.AppendLine("-----------------------"); // Ωine 110
            sb.AppendLine("bbox-rejected events: " + rejectedBboxTotal); // Ωine 111
            sb.AppendLine("solid-ray confirmed: " + solidRayOccludedTotal); // Ωine 112
            sb.AppendLine("FALSE_OCCLUSION_BY_WALL_BBOX: " + falseOcclusionBbox); // Ωine 113
            sb.AppendLine("VISIBLE_CURTAIN_ASSEMBLY_BUT_PARENT_REJECTED: " + visibleParentRejected); // Ωine 114

            sb.AppendLine(); // Ωine 115
            sb.AppendLine("SUMMARY"); // Ωine 116
            sb.AppendLine("-------"); // Ωine 117
            var doorMed = Median(doorM.Select(t => t.PaperHeightMm).ToList()); // Ωine 118
            var winMed = Median(winM.Select(t => t.PaperHeightMm).ToList()); // Ωine 119
            sb.AppendLine("1. Why 20.833 mm was previously reported: first TextNoteType in RFA (wrong).");
            sb.AppendLine("   Correct resolver now uses TextElement → type (expected \"3mm 2\" / 1.8 mm).");
            sb.AppendLine("2. Actual rendered D/W tag paper-space height (median bbox/scale):");
            sb.AppendLine("   Door median paperHeightMm=" + Med(doorMed)); // Ωine 121
            sb.AppendLine("   Window median paperHeightMm=" + Med(winMed)); // Ωine 122
            sb.AppendLine("3. CW typography mismatch: fixed in Elevation AI cleanup (AI_CW_TAG_TYPEMARK=1.8mm).");
            sb.AppendLine("4. CWs rejected by bbox occlusion (all elevs): " + rejectedBboxTotal); // Ωine 124
            sb.AppendLine("5. Solid-ray also confirms occlusion: " + solidRayOccludedTotal); // Ωine 125
            sb.AppendLine("6. FALSE_OCCLUSION_BY_WALL_BBOX: " + falseOcclusionBbox); // Ωine 126
            sb.AppendLine("7. VISIBLE_CURTAIN_ASSEMBLY_BUT_PARENT_REJECTED: " + visibleParentRejected); // Ωine 127
            sb.AppendLine("8. Ground-floor CWs: see GROUND FLOOR CURTAIN WALLS section."); // Ωine 128
            sb.AppendLine(); // Ωine 129
            sb.AppendLine("Occlusion DECISIONS unchanged. Diagnostics only for missing-CW analysis."); // Ωine 130
            return sb.ToString(); // Ωine 131
        } // Ωine 132

        private static void WriteTypographySection(Document doc, StringBuilder sb) // Ωine 133
        { // Ωine 134
            sb.AppendLine("TYPOGRAPHY SOURCE"); // Ωine 135
            sb.AppendLine("-----------------"); // Ωine 136
            sb.AppendLine("Code path producing 'verified text size: … mm':"); // Ωine 137
            sb.AppendLine("  File: Commands/ElevationAICommand.Cleanup.cs"); // Ωine 138
            sb.AppendLine("  Methods:"); // Ωine 139
            sb.AppendLine("    GetOrCreateAiCwTagTextType"); // Ωine 140
            sb.AppendLine("    ResolveAiDoorWindowTagTypography"); // Ωine 141
            sb.AppendLine("    TryReadTypographyFromElementType"); // Ωine 142
            sb.AppendLine("    TryReadTypographyFromPortableTagRfa"); // Ωine 143
            sb.AppendLine("  Parameter: BuiltInParameter.TEXT_SIZE"); // Ωine 144
            sb.AppendLine("  Raw read: Parameter.AsDouble()  (Revit internal FEET)"); // Ωine 145
            sb.AppendLine("  Conversion to mm (report only): rawFeet * 304.8"); // Ωine 146
            sb.AppendLine("  SET to AI_CW_TAG_TYPEMARK: same rawFeet via Parameter.Set (no UnitUtils)"); // Ωine 147
            sb.AppendLine("  Resolver prefers TextElement→type (e.g. \"3mm 2\" / 1.8 mm); never first TextNote 20.833 mm."); // Ωine 148
            sb.AppendLine(); // Ωine 149

            var winSym = PluginLibraryManager.FindLoadedWindowTypeMarkTag(doc); // Ωine 150
            var doorSym = PluginLibraryManager.FindLoadedDoorTypeMarkTag(doc); // Ωine 151
            DumpFamilySymbol(sb, "GalroLia/legacy Window Type Mark FamilySymbol", winSym); // Ωine 152
            DumpFamilySymbol(sb, "GalroLia/legacy Door Type Mark FamilySymbol", doorSym); // Ωine 153
            var ntt = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>() // Ωine 154
                .FirstOrDefault(t => // Ωine 155
                    t != null && string.Equals(t.Name, "AI_CW_TAG_TYPEMARK", StringComparison.OrdinalIgnoreCase)); // Ωine 156
            sb.AppendLine("AI_CW_TAG_TYPEMARK TextNoteType:"); // Ωine 157
            if (ntt == null) sb.AppendLine("  (not found in project)"); // Ωine 158
            else { sb.AppendLine("  ElementId=" + ntt.Id.GetValue()); DumpElementTypeParameters(sb, "  ", ntt); } // Ωine 159
            sb.AppendLine(); // Ωine 160

            sb.AppendLine("Portable RFA TextElementType / TextNoteType inventory (read-only open):"); // Ωine 161
            DumpPortableRfaTypography(doc, sb, "GalroLia_WindowTag_TypeMark.rfa"); // Ωine 162
            DumpPortableRfaTypography(doc, sb, "GalroLia_DoorTag_TypeMark.rfa"); // Ωine 163
            sb.AppendLine(); // Ωine 164
        } // Ωine 165

        private static void DumpFamilySymbol(StringBuilder sb, string label, FamilySymbol sym) // Ωine 166
        { // Ωine 167
            sb.AppendLine(label + ":"); // Ωine 168
            if (sym == null) { sb.AppendLine("  (not loaded)"); return; } // Ωine 169
            sb.AppendLine("  ElementId=" + sym.Id.GetValue()); // Ωine 170
            sb.AppendLine("  Family=" + (sym.Family?.Name ?? "?") + " Type=" + (sym.Name ?? "?")); // Ωine 171
            sb.AppendLine("  Belongs to: FamilySymbol (annotation tag type)"); // Ωine 172
            var p = sym.get_Parameter(BuiltInParameter.TEXT_SIZE); // Ωine 173
            if (p == null) sb.AppendLine("  BuiltInParameter.TEXT_SIZE: NOT PRESENT on FamilySymbol"); // Ωine 174
            else // Ωine 175
            { // Ωine 176
                double raw = p.AsDouble(); // Ωine 177
                sb.AppendLine("  BuiltInParameter.TEXT_SIZE raw AsDouble (feet)=" + raw.ToString("G17")); // Ωine 178
                sb.AppendLine("  *304.8 mm=" + (raw * FtToMm).ToString("0.###")); // Ωine 179
                sb.AppendLine("  AsValueString=" + p.AsValueString()); // Ωine 180
            } // Ωine 181
            DumpElementTypeParameters(sb, "  ", sym); // Ωine 182
        } // Ωine 183

        private static readonly BuiltInParameter[] AiTypographyBips = // Ωine 184
        { // Ωine 185
            BuiltInParameter.TEXT_SIZE, // Ωine 186
            BuiltInParameter.TEXT_FONT, // Ωine 187
            BuiltInParameter.TEXT_WIDTH_SCALE, // Ωine 188
            BuiltInParameter.TEXT_BACKGROUND, // Ωine 189
            BuiltInParameter.TEXT_ALIGN_HORZ, // Ωine 190
        }; // Ωine 191

        private static void DumpElementTypeParameters(StringBuilder sb, string indent, Element el) // Ωine 192
        { // Ωine 193
            for (int i = 0; i < AiTypographyBips.Length; i++) // Ωine 194
            { // Ωine 195
                try // Ωine 196
                { // Ωine 197
                    Parameter p = el.get_Parameter(AiTypographyBips[i]); // Ωine 198
                    if (p == null) continue; // Ωine 199
                    string extra = ""; // Ωine 200
                    if (p.StorageType == StorageType.Double) // Ωine 201
                        extra = " AsDouble=" + p.AsDouble().ToString("G17") + " mm=" + (p.AsDouble() * FtToMm).ToString("0.###"); // Ωine 202
                    else if (p.StorageType == StorageType.Integer) // Ωine 203
                        extra = " AsInteger=" + p.AsInteger(); // Ωine 204
                    else if (p.StorageType == StorageType.String) // Ωine 205
                        extra = " AsString=" + p.AsString(); // Ωine 206
                    sb.AppendLine(indent + AiTypographyBips[i] + " present;" + extra + " AsValueString=" + p.AsValueString()); // Ωine 207
                } // Ωine 208
                catch { } // Ωine 209
            } // Ωine 210
        } // Ωine 211

        private static void DumpPortableRfaTypography(Document doc, StringBuilder sb, string leaf) // Ωine 212
        { // Ωine 213
            string src; string root; // Ωine 214
            string path = PluginLibraryManager.ResolveResourcePath("Tags"

, leaf, out src, out root); // Ωine 216
            sb.AppendLine("  RFA " + leaf + " path=" + (path ?? "(missing)") + " source=" + root); // Ωine 217
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return; // Ωine 218
            Document famDoc = null; // Ωine 219
            try // Ωine 220
            { // Ωine 221
                famDoc = doc.Application.OpenDocumentFile(path); // Ωine 222
                if (famDoc == null || !famDoc.IsFamilyDocument) { sb.AppendLine("    (open failed or not family doc)"); return; } // Ωine 223
                IList<Element> types = new FilteredElementCollector(famDoc) // Ωine 224
                    .WhereElementIsElementType().ToElements(); // Ωine 225
                int inv = 0; // Ωine 226
                for (int i = 0; i < types.Count; i++) // Ωine 227
                { // Ωine 228
                    var el = types[i]; // Ωine 229
                    if (el == null) continue; // Ωine 230
                    if (!(el is TextElementType || el is TextNoteType)) continue; // Ωine 231
                    inv++; // Ωine 232
                    var ts = el.get_Parameter(BuiltInParameter.TEXT_SIZE); // Ωine 233
                    var tf = el.get_Parameter(BuiltInParameter.TEXT_FONT); // Ωine 234
                    double mm = ts != null ? ts.AsDouble() : double.NaN; // Ωine 235
                    string font = tf == null ? "" : (tf.AsString() ?? tf.AsValueString() ?? ""); // Ωine 236
                    sb.AppendLine("    [" + inv + "] class=" + el.GetType().Name + " name=\"" + el.Name + "\" Id=" + el.Id.GetValue() + // Ωine 237
                        " FONT=\"" + font + "\"" + // Ωine 238
                        " TEXT_SIZE_ft=" + (double.IsNaN(mm) ? "n/a" : mm.ToString("G17")) + // Ωine 239
                        " TEXT_SIZE_mm=" + (double.IsNaN(mm) ? "n/a" : (mm * FtToMm).ToString("0.###")) + // Ωine 240
                        " belongs_to=" + (el is TextNoteType ? "TextNoteType" : "TextElementType")); // Ωine 241
                } // Ωine 242
                if (inv == 0) sb.AppendLine("    (no TextElementType/TextNoteType found)"); // Ωine 243
                var tes = new FilteredElementCollector(famDoc).OfClass(typeof(TextElement)) // Ωine 244
                    .WhereElementIsNotElementType().ToElements(); // Ωine 245
                sb.AppendLine("    TextElement instances: " + tes.Count); // Ωine 246
                for (int i = 0; i < tes.Count && i < 20; i++) // Ωine 247
                { // Ωine 248
                    var te = tes[i] as TextElement; // Ωine 249
                    if (te == null) continue; // Ωine 250
                    var typ = famDoc.GetElement(te.GetTypeId()) as ElementType; // Ωine 251
                    var p = typ?.get_Parameter(BuiltInParameter.TEXT_SIZE); // Ωine 252
                    double mm = p != null ? p.AsDouble() : double.NaN; // Ωine 253
                    sb.AppendLine("      TextElement Id=" + te.Id.GetValue() + " typeId=" + te.GetTypeId().GetValue() + // Ωine 254
                        " typeName=" + (typ != null ? typ.Name : "?") + " TEXT_SIZE_mm=" + (double.IsNaN(mm) ? "n/a" : (mm * FtToMm).ToString("0.###"))); // Ωine 255
                } // Ωine 256
            } // Ωine 257
            catch (Exception ex) { sb.AppendLine("    RFA inspect error: " + ex.Message); } // Ωine 258
            finally { if (famDoc != null) { try { famDoc.Close(false); } catch { } } } // Ωine 259
        } // Ωine 260

        private static void WriteRenderedTagMeasurements( // Ωine 261
            Document doc, // Ωine 262
            StringBuilder sb, // Ωine 263
            out List<TagMeasure> doorMeasures, // Ωine 264
            out List<TagMeasure> windowMeasures, // Ωine 265
            IList<ViewSection> explicitElevations = null) // Ωine 266
        { // Ωine 267
            doorMeasures = new List<TagMeasure>(); // Ωine 268
            windowMeasures = new List<TagMeasure>(); // Ωine 269
            sb.AppendLine("RENDERED DOOR TAG MEASUREMENTS"); // Ωine 270
            sb.AppendLine("------------------------------"); // Ωine 271
            var views = explicitElevations != null && explicitElevations.Count > 0 // Ωine 272
                ? explicitElevations.Where(v => v != null).ToList() // Ωine 273
                : GetElevations(doc); // Ωine 274
            for (int vi = 0; vi < views.Count; vi++) // Ωine 275
            { // Ωine 276
                var v = views[vi]; // Ωine 277
                AppendTagMeasuresForView(doc, v, true, doorMeasures, sb); // Ωine 278
            } // Ωine 279
            if (doorMeasures.Count == 0) // Ωine 280
                sb.AppendLine("(no AI_DoorTag_TypeMark IndependentTags found in AI elevations)"); // Ωine 281
            WriteTagSizeSummary(sb, "DOOR", doorMeasures); // Ωine 282

            sb.AppendLine(); // Ωine 283
            sb.AppendLine("RENDERED WINDOW TAG MEASUREMENTS"); // Ωine 284
            sb.AppendLine("--------------------------------"); // Ωine 285
            for (int vi = 0; vi < views.Count; vi++) // Ωine 286
            { // Ωine 287
                var v = views[vi]; // Ωine 288
                AppendTagMeasuresForView(doc, v, false, windowMeasures, sb); // Ωine 289
            } // Ωine 290
            if (windowMeasures.Count == 0) // Ωine 291
                sb.AppendLine("(no AI_WindowTag_TypeMark IndependentTags found in AI elevations)"); // Ωine 292
            WriteTagSizeSummary(sb, "WINDOW", windowMeasures); // Ωine 293
            sb.AppendLine(); // Ωine 294
        } // Ωine 295

        private static void AppendTagMeasuresForView( // Ωine 296
            Document doc, // Ωine 297
            View v, // Ωine 298
            bool door, // Ωine 299
            List<TagMeasure> list, // Ωine 300
            StringBuilder sb) // Ωine 301
        { // Ωine 302
            string want = door ? "GalroLia_DoorTag_TypeMark" : "GalroLia_WindowTag_TypeMark"; // Ωine 303
            var rt = v.RightDirection.Normalize(); // Ωine 304
            var up = v.UpDirection.Normalize(); // Ωine 305
            int scale = v.Scale; // Ωine 306
            if (scale <= 0) scale = 1; // Ωine 307
            IList<Element> tags; // Ωine 308
            try // Ωine 309
            { // Ωine 310
                tags = new FilteredElementCollector(doc, v.Id) // Ωine 311
                    .OfClass(typeof(IndependentTag)).WhereElementIsNotElementType().ToElements(); // Ωine 312
            } // Ωine 313
            catch { return; } // Ωine 314
            for (int i = 0; i < tags.Count; i++) // Ωine 315
            { // Ωine 316
                var tag = tags[i] as IndependentTag; // Ωine 317
                if (tag == null) continue; // Ωine 318
                var sym = doc.GetElement(tag.GetTypeId()) as FamilySymbol; // Ωine 319
                if (sym == null || sym.Family == null) continue; // Ωine 320
                if (!string.Equals(sym.Family.Name, want, StringComparison.OrdinalIgnoreCase)) continue; // Ωine 321
                BoundingBoxXYZ bb = null; // Ωine 322
                try { bb = tag.get_BoundingBox(v); } catch { } // Ωine 323
                if (bb == null || bb.Min == null || bb.Max == null) continue; // Ωine 324
                var t = bb.Transform ?? Transform.Identity; // Ωine 325
                var pts = BBoxCorners(bb, t); // Ωine 326
                double minR = double.MaxValue, maxR = double.MinValue, minU = double.MaxValue, maxU = double.MinValue; // Ωine 327
                for (int c = 0; c < pts.Length; c++) // Ωine 328
                { // Ωine 329
                    var p = pts[c] - v.Origin; // Ωine 330
                    double pr = p.DotProduct(rt), pu = p.DotProduct(up); // Ωine 331
                    if (pr < minR) minR = pr; if (pr > maxR) maxR = pr; // Ωine 332
                    if (pu < minU) minU = pu; if (pu > maxU) maxU = pu; // Ωine 333
                } // Ωine 334
                double wM = Math.Abs(maxR - minR) * FtToMm; // Ωine 335
                double hM = Math.Abs(maxU - minU) * FtToMm; // Ωine 336
                double pw = wM / scale, ph = hM / scale; // Ωine 337
                long refId = -1; // Ωine 338
                try { var local = GalroLiaIndependentTagCompat.GetTaggedLocalElementId(tag); if (local != null && local != ElementId.InvalidElementId) refId = local.GetValue(); } catch { } // Ωine 339
                string ttxt = ""; try { ttxt = tag.TagText ?? ""; } catch { } // Ωine 340
                var m = new TagMeasure // Ωine 341
                { // Ωine 342
                    TagId = tag.Id.GetValue(), // Ωine 343
                    HostId = refId, // Ωine 344
                    Family = sym.Family.Name, // Ωine 345
                    TypeName = sym.Name ?? "", // Ωine 346
                    TagText = ttxt, // Ωine 347
                    ViewScale = scale, // Ωine 348
                    ViewName = v.Name ?? "", // Ωine 349
                    BboxWidthMm = wM, // Ωine 350
                    BboxHeightMm = hM, // Ωine 351
                    PaperWidthMm = pw, // Ωine 352
                    PaperHeightMm = ph // Ωine 353
                }; // Ωine 354
                list.Add(m); // Ωine 355
                sb.AppendLine("  tagId=" + m.TagId + " hostId=" + m.HostId + " family=" + m.Family + // Ωine 356
                    " type=" + m.TypeName + " TagText=\"" + m.TagText + "\" view=\"" + m.ViewName + "\"" + // Ωine 357
                    " scale=1:" + m.ViewScale + " modelWmm=" + m.BboxWidthMm.ToString("0.###") + // Ωine 358
                    " modelHmm=" + m.BboxHeightMm.ToString("0.###") + " paperWmm=" + m.PaperWidthMm.ToString("0.###") + // Ωine 359
                    " paperHmm=" + m.PaperHeightMm.ToString("0.###") + " bbMin=" + Pt(bb.Min) + " bbMax=" + Pt(bb.Max)); // Ωine 360
            } // Ωine 361
        } // Ωine 362

        private static void WriteTagSizeSummary(StringBuilder sb, string name, List<TagMeasure> list) // Ωine 363
        { // Ωine 364
            if (list == null || list.Count == 0) return; // Ωine 365
            var medH = Median(list.Select(m => m.PaperHeightMm).ToList()); // Ωine 366
            var medW = Median(list.Select(m => m.PaperWidthMm).ToList()); // Ωine 367
            sb.AppendLine(name + " TAG RENDERED SIZE (median paper bbox):"); // Ωine 368
            sb.AppendLine("  count=" + list.Count + " medianPaperHeightMm=" + Med(medH) + // Ωine 369
                " medianPaperWidthMm=" + Med(medW)); // Ωine 370
        } // Ωine 371

        private static void WriteSizeComparison(StringBuilder sb, List<TagMeasure> doorM, List<TagMeasure> winM) // Ωine 372
        { // Ωine 373
            sb.AppendLine("SIZE COMPARISON"); // Ωine 374
            sb.AppendLine("---------------"); // Ωine 375
            var dMed = Median(doorM.Select(t => t.PaperHeightMm).ToList()); // Ωine 376
            var wMed = Median(winM.Select(t => t.PaperHeightMm).ToList()); // Ωine 377
            sb.AppendLine("parameter-derived size (prior Elevation AI log) = " + 20.833.ToString("0.###") + " mm"); // Ωine 378
            sb.AppendLine("actual rendered Window-tag paper bbox height (median) = " + Med(wMed)); // Ωine 379
            sb.AppendLine("actual rendered Door-tag paper bbox height (median) = " + Med(dMed)); // Ωine 380
            if (wMed.HasValue && wMed.Value > 1e-9) // Ωine 381
                sb.AppendLine("ratio param/windowRendered = " + (20.833 / wMed.Value).ToString("0.###")); // Ωine 382
            if (dMed.HasValue && dMed.Value > 1e-9) // Ωine 383
                sb.AppendLine("ratio param/doorRendered = " + (20.833 / dMed.Value).ToString("0.###")); // Ωine 384
            Classify(sb, dMed, wMed); // Ωine 385
            sb.AppendLine(); // Ωine 386
        } // Ωine 387

        private static void Classify(StringBuilder sb, double? dm, double? wm) // Ωine 388
        { // Ωine 389
            double? target = wm.HasValue ? wm : dm; // Ωine 390
            if (!target.HasValue) { sb.AppendLine("classification: INCONCLUSIVE — no rendered IndependentTags measured"); return; } // Ωine 391
            double ratio = 20.833 / target.Value; // Ωine 392
            // param interpreted mm -> should equal rendered mm; classify from measured spread // Ωine 393
            if (ratio > 4.0 && ratio < 12.0) // Ωine 394
            { // Ωine 395
                sb.AppendLine("classification: A — wrong family parameter / wrong TextElementType being read"); // Ωine 396
                sb.AppendLine("  (parameter ~20.8 mm vs rendered ~" + target.Value.ToString("0.###") + " mm; ratio " + ratio.ToString("0.0") + // Ωine 397
                    " — not a simple feet-vs-mm double convert of the rendered size)"); // Ωine 398
            } // Ωine 399
            else if (Math.Abs(ratio - 12.000000000000002) < 2.0 || Math.Abs(ratio - 12.0) < 1.5) // Ωine 400
                sb.AppendLine("classification: B — possible unit conversion confusion"); // Ωine 401
            else if (ratio > 50.0) // Ωine 402
                sb.AppendLine("classification: B — severe unit bug (parameter treated as wrong unit)"); // Ωine 403
            else // Ωine 404
                sb.AppendLine("classification: D/other — see ratio=" + ratio.ToString("0.###") + " and RFA TextElementType inventory"); // Ωine 405
            sb.AppendLine("Note: IndependentTag label height is family-internal; TEXT_SIZE on an arbitrary"); // Ωine 406
            sb.AppendLine("TextElementType in the RFA is not guaranteed to be the rendered TypeMark glyph size."); // Ωine 407
        } // Ωine 408

        private static void AnalyzeView( // Ωine 409
            Document doc, // Ωine 410
            ViewSection view, // Ωine 411
            StringBuilder sb, // Ωine 412
            Dictionary<string, List<long>> codeToIds, // Ωine 413
            List<string> groundFlags, // Ωine 414
            ref int rejectedBboxTotal, // Ωine 415
            ref int solidRayOccludedTotal, // Ωine 416
            ref int falseOcclusionBbox, // Ωine 417
            ref int visibleParentRejected, // Ωine 418
            ref bool traceFound) // Ωine 419
        { // Ωine 420
            sb.AppendLine("View: " + view.Name + " Id=" + view.Id.GetValue() + " Scale=1:" + view.Scale); // Ωine 421
            BoundingBoxXYZ crop = null; // Ωine 422
            try { crop = view.CropBox; } catch { } // Ωine 423
            var origin = view.Origin; // Ωine 424
            var rt = view.RightDirection.Normalize(); // Ωine 425
            var up = view.UpDirection.Normalize(); // Ωine 426
            var normal = view.ViewDirection.Negate().Normalize(); // Ωine 427
            double depthMarginFt = CropEdgeMarginMm / FtToMm; // Ωine 428

            var suppWalls = CollectWorldWalls(doc, view); // Ωine 429
            var viewWalls = CollectViewWalls(doc, view); // Ωine 430
            var wallsInView = new FilteredElementCollector(doc, view.Id) // Ωine 431
                .OfClass(typeof(Wall)).WhereElementIsNotElementType().ToElements(); // Ωine 432

            sb.AppendLine("CURTAIN PANEL/MULLION VISIBILITY (" + view.Name + ")"); // Ωine 433
            for (int i = 0; i < wallsInView.Count; i++) // Ωine 434
            { // Ωine 435
                var cw = wallsInView[i] as Wall; // Ωine 436
                if (cw == null || cw.WallType == null || cw.WallType.Kind != WallKind.Curtain) continue; // Ωine 437

                string code = CurtainWallCodeResolver.GetCode(cw); // Ωine 438
                if (!codeToIds.ContainsKey(code)) codeToIds[code] = new List<long>(); // Ωine 439
                if (!codeToIds[code].Contains(cw.Id.GetValue())) codeToIds[code].Add(cw.Id.GetValue()); // Ωine 440

                if (cw.Id.GetValue() == TraceCwId && !traceFound) // Ωine 441
                { // Ωine 442
                    traceFound = true; // Ωine 443
                    var codeRes = CurtainWallCodeResolver.Resolve(cw); // Ωine 444
                    sb.AppendLine("TRACE ElementId=" + TraceCwId); // Ωine 445
                    sb.AppendLine("  PREVIOUS WINNING SOURCE = Instance Comments (ALL_MODEL_INSTANCE_COMMENTS.AsString)"); // Ωine 446
                    sb.AppendLine("  CURRENT WINNING SOURCE = " + // Ωine 447
                        (codeRes.SourceKind == "none" ? "none (Comments empty)" : // Ωine 448
                            codeRes.SourceKind + " / " + codeRes.ParameterName + " / " + codeRes.BuiltInParameterName)); // Ωine 449
                    sb.AppendLine("  resolved code=\"" + codeRes.Code + "\""); // Ωine 450
                    sb.AppendLine("  Comments.AsString=\"" + codeRes.InstanceCommentsAsString + "\""); // Ωine 451
                    sb.AppendLine("  Comments.AsValueString=\"" + codeRes.InstanceCommentsAsValueString + "\""); // Ωine 452
                    sb.AppendLine("  LookupParameter(Comments).AsString=\"" + codeRes.InstanceCommentsLookupAsString + "\""); // Ωine 453
                    sb.AppendLine("  Mark.AsString=\"" + codeRes.InstanceMarkAsString + "\" (panel count from CurtainWallCommand; not CW code)"); // Ωine 454
                    sb.AppendLine("  TypeMark.AsString=\"" + codeRes.TypeMarkAsString + "\""); // Ωine 455
                    sb.AppendLine("  TypeId=" + codeRes.TypeId + " TypeName=\"" + codeRes.TypeName + "\""); // Ωine 456
                    sb.AppendLine("  WHY CURRENT RETURNS BLANK = " + // Ωine 457
                        (string.IsNullOrWhiteSpace(codeRes.Code) ? // Ωine 458
                            "instance Comments empty in this document session (run Curtain Walls first; Save=No discards codes)" : "not blank")); // Ωine 459
                } // Ωine 460

                BoundingBoxXYZ bb = null; // Ωine 461
                try { bb = cw.get_BoundingBox(view); } catch { } // Ωine 462
                if (bb == null) continue; // Ωine 463

                GetProjectedBounds(bb, origin, rt, up, normal, out double u0, out double u1, out double v0, out double v1, out double nearD, out double farD); // Ωine 464
                var dir = WallDirXY(cw); // Ωine 465
                double orientDot = dir != null ? Math.Abs(dir.DotProduct(rt)) : -1; // Ωine 466
                bool orientOk = dir != null && orientDot >= Tol; // Ωine 467

                bool cropOk = crop == null || BBoxOverlapsCrop(view, crop, bb); // Ωine 468

                Wall occ; double depthDiff, hovMm, hovPct, vovMm, vovPct; // Ωine 469
                bool hostEmbedded = TryGetCurtainHostWall(cw, viewWalls, out var hostId); // Ωine 470
                bool occluded = HasFrontalOcclusion( // Ωine 471
                    view, cw, bb, suppWalls, hostId, origin, rt, up, normal, depthMarginFt, out occ, out depthDiff, out hovMm, out hovPct, out vovMm, out vovPct); // Ωine 472

                int panelCount = 0, mullionCount = 0; // Ωine 473
                int panelInView = 0, mullionInView = 0, panelBboxOk = 0, mullionBboxOk = 0; // Ωine 474
                AnalyzeCurtainParts(doc, view, cw, out panelCount, out mullionCount, out panelInView, out mullionInView, out panelBboxOk, out mullionBboxOk); // Ωine 475

                bool solidRayOccluded = false; // Ωine 476
                if (occluded && occ != null) solidRayOccluded = CurtainIntersectsOccluderSolid(view, cw, bb, occ); // Ωine 477

                string codeStr = code; // Ωine 478
                string level = LevelNameOnWall(cw); // Ωine 479
                bool groundish = IsGroundLevel(level); // Ωine 480

                string decision; // Ωine 481
                if (!cropOk) decision = "RejectedOutsideCrop"; // Ωine 482
                else if (!orientOk) decision = "RejectedWrongOrientation"; // Ωine 483
                else if (occluded) decision = "RejectedOccludedInterior"; // Ωine 484
                else if (string.IsNullOrWhiteSpace(codeStr)) decision = "SkippedNoCwCode"; // Ωine 485
                else decision = "WouldAccept"; // Ωine 486

                if (decision == "RejectedOccludedInterior") // Ωine 487
                { // Ωine 488
                    rejectedBboxTotal++; // Ωine 489
                    if (solidRayOccluded) solidRayOccludedTotal++; else falseOcclusionBbox++; // Ωine 490
                    if (panelBboxOk > 0 || mullionBboxOk > 0) visibleParentRejected++; // Ωine 491

                    sb.AppendLine(); // Ωine 492
                    sb.AppendLine("CURTAIN WALL"); // Ωine 493
                    sb.AppendLine("  CW ElementId=" + cw.Id.GetValue()); // Ωine 494
                    sb.AppendLine("  code=" + codeStr); // Ωine 495
                    sb.AppendLine("  type=" + (cw.WallType != null ? cw.WallType.Name : "?")); // Ωine 496
                    sb.AppendLine("  level=" + level); // Ωine 497
                    sb.AppendLine("  embedded=" + (hostEmbedded ? "Yes" : "No") + " hostId=" + (hostEmbedded ? hostId.GetValue().ToString() : "-")); // Ωine 498
                    sb.AppendLine("  projected U=[" + u0.ToString("0.000") + "," + u1.ToString("0.000") + "]"); // Ωine 499
                    sb.AppendLine("  projected V=[" + v0.ToString("0.000") + "," + v1.ToString("0.000") + "]"); // Ωine 500
                    sb.AppendLine("  candidate near depth=" + nearD.ToString("0.000") + " far depth=" + farD.ToString("0.000")); // Ωine 501
                    sb.AppendLine("  orientDot=" + orientDot.ToString("0.000") + " orientOk=" + orientOk); // Ωine 502

                    if (occ != null) // Ωine 503
                    { // Ωine 504
                        double ou0, ou1, ov0, ov1, on, of;
                        BoundingBoxXYZ occBb = null;
                        try { occBb = occ.get_BoundingBox(view); } catch { }
                        if (occBb != null) GetProjectedBounds(occBb, origin, rt, up, normal, out ou0, out ou1, out ov0, out ov1, out on, out of); // Ωine 505
                        else { ou0 = ou1 = ov0 = ov1 = on = of = 0.0; }
                        var occDir = WallDirXY(occ); // Ωine 506
                        double occDot = occDir != null ? Math.Abs(occDir.DotProduct(rt)) : -1; // Ωine 507
                        double thM = 0.0; // Ωine 508
                        try { thM = occ.WallType.Width * FtToMm; } catch { } // Ωine 509
                        sb.AppendLine("OCCLUDER"); // Ωine 510
                        sb.AppendLine("  occluding Wall ElementId=" + occ.Id.GetValue()); // Ωine 511
                        sb.AppendLine("  Wall Type=" + (occ.WallType != null ? occ.WallType.Name : "?")); // Ωine 512
                        sb.AppendLine("  WallKind=" + (occ.WallType != null ? occ.WallType.Kind.ToString() : "?")); // Ωine 513
                        sb.AppendLine("  thickness mm=" + thM.ToString("0.###")); // Ωine 514
                        sb.AppendLine("  projected U=[" + ou0.ToString("0.000") + "," + ou1.ToString("0.000") + "]"); // Ωine 515
                        sb.AppendLine("  projected V=[" + ov0.ToString("0.000") + "," + ov1.ToString("0.000") + "]"); // Ωine 516
                        sb.AppendLine("  near depth=" + on.ToString("0.000") + " far depth=" + of.ToString("0.000")); // Ωine 517
                        sb.AppendLine("  depth difference from CW mm=" + depthDiff.ToString("0.###")); // Ωine 518
                        sb.AppendLine("  horizontal overlap mm=" + hovMm.ToString("0.###") + " pct=" + hovPct.ToString("0.0")); // Ωine 519
                        sb.AppendLine("  vertical overlap mm=" + vovMm.ToString("0.###") + " pct=" + vovPct.ToString("0.0")); // Ωine 520
                        sb.AppendLine("  wall direction dot RightDirection=" + occDot.ToString("0.000")); // Ωine 521
                    } // Ωine 522
                    else sb.AppendLine("OCCLUDER: (none resolved)"); // Ωine 523

                    sb.AppendLine("SOLID-RAY TEST"); // Ωine 524
                    sb.AppendLine("  bbox says occluded: Yes"); // Ωine 525
                    sb.AppendLine("  actual solid intersects centre sightline: " + (solidRayOccluded ? "Yes" : "No")); // Ωine 526
                    if (!solidRayOccluded) sb.AppendLine("  DIAGNOSTIC RESULT: FALSE_OCCLUSION_BY_WALL_BBOX"); // Ωine 527

                    sb.AppendLine("CURTAIN PARTS"); // Ωine 528
                    sb.AppendLine("  panel count=" + panelCount + " mullion count=" + mullionCount); // Ωine 529
                    sb.AppendLine("  panels in view collector=" + panelInView + " with bbox=" + panelBboxOk); // Ωine 530
                    sb.AppendLine("  mullions in view collector=" + mullionInView + " with bbox=" + mullionBboxOk); // Ωine 531
                    if (panelBboxOk > 0 || mullionBboxOk > 0) sb.AppendLine("  FLAG: VISIBLE_CURTAIN_ASSEMBLY_BUT_PARENT_REJECTED"); // Ωine 532
                } // Ωine 533

                if (groundish || decision == "RejectedOccludedInterior" || decision == "WouldAccept") // Ωine 534
                { // Ωine 535
                    if (groundish) // Ωine 536
                        groundFlags.Add("view=" + view.Name + " Id=" + cw.Id.GetValue() + " code=" + codeStr + " level=" + level + // Ωine 537
                            " decision=" + decision + // Ωine 538
                            " occluder=" + (occ != null ? occ.Id.GetValue().ToString() : "-") + // Ωine 539
                            " depthDiffMm=" + depthDiff.ToString("0.###") + // Ωine 540
                            " solidRay=" + (occluded ? (solidRayOccluded ? "Yes" : "No") : "n/a") + // Ωine 541
                            " panelsWithBb=" + panelBboxOk + // Ωine 542
                            (occluded && !solidRayOccluded ? " FALSE_OCCLUSION_BY_WALL_BBOX" : "") + // Ωine 543
                            (decision == "RejectedOccludedInterior" && (panelBboxOk > 0 || mullionBboxOk > 0) ? // Ωine 544
                                " VISIBLE_CURTAIN_ASSEMBLY_BUT_PARENT_REJECTED" : "")); // Ωine 545
                } // Ωine 546
            } // Ωine 547
        } // Ωine 548

        private static bool TryGetCurtainHostWall( // Ωine 550
            Wall cw, // Ωine 551
            List<Wall> suppWalls, // Ωine 552
            out ElementId hostId) // Ωine 553
        { // Ωine 554
            hostId = ElementId.InvalidElementId; // Ωine 555
            for (int i = 0; i < suppWalls.Count; i++) // Ωine 556
            { // Ωine 557
                var w = suppWalls[i]; // Ωine 558
                if (w == null || w.Id == cw.Id) continue; // Ωine 559
                if (w.WallType != null && w.WallType.Kind == WallKind.Curtain) continue; // Ωine 560
                try // Ωine 561
                { // Ωine 562
                    var inserts = w.FindInserts(false, false, true, true); // Ωine 563
                    if (inserts != null && inserts.Any(id => id == cw.Id)) // Ωine 564
                    { // Ωine 565
                        hostId = w.Id; // Ωine 566
                        return true; // Ωine 567
                    } // Ωine 568
                } // Ωine 569
                catch { } // Ωine 570
            } // Ωine 571
            return false; // Ωine 572
        } // Ωine 573

        private static bool HasFrontalOcclusion( // Ωine 574
            View view, // Ωine 575
            Wall cw, // Ωine 576
            BoundingBoxXYZ cwBb, // Ωine 577
            List<Wall> suppWalls, // Ωine 578
            ElementId hostId, // Ωine 579
            XYZ origin, // Ωine 580
            XYZ rt, // Ωine 581
            XYZ up, // Ωine 582
            XYZ normal, // Ωine 583
            double depthMarginFt, // Ωine 584
            out Wall worstOccluder, // Ωine 585
            out double worstDepthDiffMm, // Ωine 586
            out double worstHorizOverlapMm, // Ωine 587
            out double worstHorizPct, // Ωine 588
            out double worstVertOverlapMm, // Ωine 589
            out double worstVertPct) // Ωine 590
        { // Ωine 591
            worstOccluder = null; // Ωine 592
            worstDepthDiffMm = 0; worstHorizOverlapMm = 0; worstHorizPct = 0; worstVertOverlapMm = 0; worstVertPct = 0; // Ωine 593

            GetProjectedBounds(cwBb, origin, rt, up, normal, out double minU, out double maxU, out double minV, out double maxV, out double cwNear, out _); // Ωine 594
            double cwWidth = Math.Max(1e-9, maxU - minU); // Ωine 595
            double cwHeight = Math.Max(1e-9, maxV - minV); // Ωine 596

            Wall best = null; // Ωine 597
            double lowestDepth = double.MaxValue; // Ωine 598
            double bestDiffMm = 0, bestHovMm = 0, bestHovPct = 0, bestVovMm = 0, bestVovPct = 0; // Ωine 599

            for (int si = 0; si < suppWalls.Count; si++) // Ωine 600
            { // Ωine 601
                var supp = suppWalls[si]; // Ωine 602
                if (supp == null || supp.Id == cw.Id) continue; // Ωine 603
                if (supp.WallType != null && supp.WallType.Kind == WallKind.Curtain) continue; // Ωine 604
                if (hostId != null && hostId != ElementId.InvalidElementId && supp.Id == hostId) continue; // Ωine 605
                try // Ωine 606
                { // Ωine 607
                    var inserts = supp.FindInserts(false, false, true, true); // Ωine 608
                    if (inserts != null && inserts.Any(id => id == cw.Id)) continue; // Ωine 609
                } // Ωine 610
                catch { } // Ωine 611

                BoundingBoxXYZ bbSupp = null; // Ωine 612
                try { bbSupp = supp.get_BoundingBox(view); } catch { }
                if (bbSupp == null) continue; // Ωine 613

                GetProjectedBounds(bbSupp, origin, rt, up, normal, out double minU2, out double maxU2, out double minV2, out double maxV2, out double nearDepth, out double farDepth); // Ωine 614

                double ov = Math.Min(maxU, maxU2) - Math.Max(minU, minU2); // Ωine 615
                if (ov <= 0) continue; // Ωine 616
                if (nearDepth >= cwNear - depthMarginFt) continue; // Ωine 617

                double ovV = Math.Min(maxV, maxV2) - Math.Max(minV, minV2); // Ωine 618
                double diffMm = (cwNear - nearDepth) * FtToMm; // Ωine 619
                double hovMm = ov * FtToMm; // Ωine 620
                double hovPct = (100.0 * ov / cwWidth); // Ωine 621
                double vovMm = Math.Max(0.0, ovV) * FtToMm; // Ωine 622
                double vovPct = (100.0 * Math.Max(0.0, ovV) / cwHeight); // Ωine 623

                if (nearDepth < lowestDepth) // Ωine 624
                { // Ωine 625
                    lowestDepth = nearDepth; // Ωine 626
                    best = supp; // Ωine 627
                    bestDiffMm = diffMm; // Ωine 628
                    bestHovMm = hovMm; // Ωine 629
                    bestHovPct = hovPct; // Ωine 630
                    bestVovMm = vovMm; // Ωine 631
                    bestVovPct = vovPct; // Ωine 632
                } // Ωine 633
            } // Ωine 634

            if (best == null) return false; // Ωine 635
            worstOccluder = best; // Ωine 636
            worstDepthDiffMm = bestDiffMm; // Ωine 637
            worstHorizOverlapMm = bestHovMm; // Ωine 638
            worstHorizPct = bestHovPct; // Ωine 639
            worstVertOverlapMm = bestVovMm; // Ωine 640
            worstVertPct = bestVovPct; // Ωine 641
            return true; // Ωine 642
        } // Ωine 643

        private static bool CurtainIntersectsOccluderSolid(View view, Wall cw, BoundingBoxXYZ cwBb, Wall occluder) // Ωine 644
        { // Ωine 645
            if (view == null || cw == null || cwBb == null || occluder == null) return false; // Ωine 646
            var rt = view.RightDirection.Normalize(); // Ωine 647
            var up = view.UpDirection.Normalize(); // Ωine 648
            var vn = view.ViewDirection.Normalize(); // Ωine 649
            var t = cwBb.Transform ?? Transform.Identity; // Ωine 650
            var pts = BBoxCorners(cwBb, t); // Ωine 651
            var centre = XYZ.Zero; // Ωine 652
            for (int i = 0; i < pts.Length; i++) centre += pts[i]; // Ωine 653
            centre /= pts.Length; // Ωine 654

            var origin = view.Origin; // Ωine 655
            double u = (centre - origin).DotProduct(rt); // Ωine 656
            double v = (centre - origin).DotProduct(up); // Ωine 657
            double depth = (centre - origin).DotProduct(vn); // Ωine 658
            centre = origin + rt * u + up * v + vn * depth; // Ωine 659

            double backOffset = 40.0; // Ωine 660
            var from = centre + vn * backOffset; // Ωine 661
            var to = centre - vn * 0.5; // Ωine 662
            Line ray; // Ωine 663
            try { ray = Line.CreateBound(from, to); } catch { return false; } // Ωine 664

            var opt = new Options(); // Ωine 665
            opt.ComputeReferences = false; // Ωine 666
            opt.IncludeNonVisibleObjects = false; // Ωine 667
            opt.DetailLevel = ViewDetailLevel.Medium; // Ωine 668

            GeometryElement ge = null; // Ωine 669
            try { ge = occluder.get_Geometry(opt); } catch { } // Ωine 670
            if (ge == null) return false; // Ωine 671

            double cwRayDepth = ray.Project(centre) != null ? ray.Project(centre).Parameter : ray.Length; // Ωine 672
            bool hit = false; // Ωine 673
            foreach (var geom in ge) // Ωine 674
            { // Ωine 675
                var solid = geom as Solid; // Ωine 676
                if (solid == null || solid.Faces == null || solid.Faces.Size == 0) // Ωine 677
                { // Ωine 678
                    var inst = geom as GeometryInstance; // Ωine 679
                    if (inst == null) continue; // Ωine 680
                    GeometryElement inner = null; // Ωine 681
                    try { inner = inst.GetInstanceGeometry(); } catch { } // Ωine 682
                    if (inner == null) continue; // Ωine 683
                    foreach (var g2 in inner) // Ωine 684
                    { // Ωine 685
                        var s2 = g2 as Solid; // Ωine 686
                        if (s2 == null || s2.Faces == null || s2.Faces.Size == 0) continue; // Ωine 687
                        if (Intersects(s2, ray, cwRayDepth)) hit = true; // Ωine 688
                    } // Ωine 689
                    continue; // Ωine 690
                } // Ωine 691
                if (Intersects(solid, ray, cwRayDepth)) hit = true; // Ωine 692
            } // Ωine 693

            return hit; // Ωine 694
        } // Ωine 695

        private static bool Intersects(Solid solid, Line ray, double cwRayDepth) // Ωine 696
        { // Ωine 697
            try // Ωine 698
            { // Ωine 699
                var opts = new SolidCurveIntersectionOptions(); // Ωine 700
                var result = solid.IntersectWithCurve(ray, opts); // Ωine 701
                if (result == null) return false; // Ωine 702
                int segs = result.SegmentCount; // Ωine 703
                for (int i = 0; i < segs; i++) // Ωine 704
                { // Ωine 705
                    var seg = result.GetCurveSegment(i); // Ωine 706
                    if (seg == null) continue; // Ωine 707
                    var p0 = seg.GetEndPoint(0); // Ωine 708
                    var p1 = seg.GetEndPoint(1); // Ωine 709
                    var pr0 = ray.Project(p0); // Ωine 710
                    var pr1 = ray.Project(p1); // Ωine 711
                    double d0 = pr0 != null ? pr0.Parameter : double.MaxValue; // Ωine 712
                    double d1 = pr1 != null ? pr1.Parameter : double.MaxValue; // Ωine 713
                    double interDepth = Math.Min(d0, d1); // Ωine 714
                    if (interDepth < cwRayDepth - 1e-4) return true; // Ωine 715
                } // Ωine 716
            } // Ωine 717
            catch { } // Ωine 718
            return false; // Ωine 719
        } // Ωine 720

        private static void AnalyzeCurtainParts( // Ωine 721
            Document doc, // Ωine 722
            View view, // Ωine 723
            Wall cw, // Ωine 724
            out int panelCount, // Ωine 725
            out int mullionCount, // Ωine 726
            out int panelInView, // Ωine 727
            out int mullionInView, // Ωine 728
            out int panelBboxOk, // Ωine 729
            out int mullionBboxOk) // Ωine 730
        { // Ωine 731
            panelCount = mullionCount = panelInView = mullionInView = panelBboxOk = mullionBboxOk = 0; // Ωine 732
            CurtainGrid g = null; // Ωine 733
            try { g = cw.CurtainGrid; } catch { } // Ωine 734
            if (g == null) return; // Ωine 735
            ICollection<ElementId> panelIds = null; // Ωine 736
            ICollection<ElementId> mullionIds = null; // Ωine 737
            try { panelIds = g.GetPanelIds(); } catch { } // Ωine 738
            try { mullionIds = g.GetMullionIds(); } catch { } // Ωine 739
            panelCount = panelIds != null ? panelIds.Count : 0; // Ωine 740
            mullionCount = mullionIds != null ? mullionIds.Count : 0; // Ωine 741

            var panelsInView = new HashSet<long>(); // Ωine 742
            var mullionsInView = new HashSet<long>(); // Ωine 743
            try // Ωine 744
            { // Ωine 745
                foreach (Element e in new FilteredElementCollector(doc, view.Id) // Ωine 746
                    .OfCategory(BuiltInCategory.OST_CurtainWallPanels).WhereElementIsNotElementType()) // Ωine 747
                    panelsInView.Add(e.Id.GetValue()); // Ωine 748
                foreach (Element e in new FilteredElementCollector(doc, view.Id) // Ωine 749
                    .OfCategory(BuiltInCategory.OST_CurtainWallMullions).WhereElementIsNotElementType()) // Ωine 750
                    mullionsInView.Add(e.Id.GetValue()); // Ωine 751
            } // Ωine 752
            catch { } // Ωine 753

            if (panelIds != null) // Ωine 754
                foreach (var id in panelIds) // Ωine 755
                { // Ωine 756
                    if (!panelsInView.Contains(id.GetValue())) continue; // Ωine 757
                    panelInView++; // Ωine 758
                    var el = doc.GetElement(id); // Ωine 759
                    BoundingBoxXYZ bb = null; // Ωine 760
                    try { bb = el != null ? el.get_BoundingBox(view) : null; } catch { } // Ωine 761
                    if (bb != null) panelBboxOk++; // Ωine 762
                } // Ωine 763
            if (mullionIds != null) // Ωine 764
                foreach (var id in mullionIds) // Ωine 765
                { // Ωine 766
                    if (!mullionsInView.Contains(id.GetValue())) continue; // Ωine 767
                    mullionInView++; // Ωine 768
                    var el = doc.GetElement(id); // Ωine 769
                    BoundingBoxXYZ bb = null; // Ωine 770
                    try { bb = el != null ? el.get_BoundingBox(view) : null; } catch { } // Ωine 771
                    if (bb != null) mullionBboxOk++; // Ωine 772
                } // Ωine 773
        } // Ωine 774

        private static List<ViewSection> GetElevations(Document doc) // Ωine 775
        { // Ωine 776
            var list = new List<ViewSection>(); // Ωine 777
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()) // Ωine 778
            { // Ωine 779
                if (v == null || v.IsTemplate) continue; // Ωine 780
                var vs = v as ViewSection; // Ωine 781
                if (vs == null) continue; // Ωine 782
                string n = vs.Name ?? ""; // Ωine 783
                if (n.StartsWith("AI NORTH ELEVATION", StringComparison.OrdinalIgnoreCase) || // Ωine 784
                    n.StartsWith("AI SOUTH ELEVATION", StringComparison.OrdinalIgnoreCase) || // Ωine 785
                    n.StartsWith("AI EAST ELEVATION", StringComparison.OrdinalIgnoreCase) || // Ωine 786
                    n.StartsWith("AI WEST ELEVATION", StringComparison.OrdinalIgnoreCase)) // Ωine 787
                    list.Add(vs); // Ωine 788
            } // Ωine 789
            return list; // Ωine 790
        } // Ωine 791

        private static List<Wall> CollectWorldWalls(Document doc, View view) // Ωine 792
        { // Ωine 793
            var list = new List<Wall>(); // Ωine 794
            var rt = view.RightDirection.Normalize(); // Ωine 795
            foreach (Element e in new FilteredElementCollector(doc, view.Id) // Ωine 796
                .OfClass(typeof(Wall)).WhereElementIsNotElementType()) // Ωine 797
            { // Ωine 798
                var w = e as Wall; // Ωine 799
                if (w == null) continue; // Ωine 800
                var dir = WallDirXY(w); // Ωine 801
                if (dir == null) continue; // Ωine 802
                if (Math.Abs(dir.DotProduct(rt)) < Tol) continue; // Ωine 803
                list.Add(w); // Ωine 804
            } // Ωine 805
            return list; // Ωine 806
        } // Ωine 807

        private static List<Wall> CollectViewWalls(Document doc, View view) // Ωine 808
        { // Ωine 809
            var list = new List<Wall>(); // Ωine 810
            foreach (Element e in new FilteredElementCollector(doc, view.Id) // Ωine 811
                .OfClass(typeof(Wall)).WhereElementIsNotElementType()) // Ωine 812
            { // Ωine 813
                var w = e as Wall; // Ωine 814
                if (w != null) list.Add(w); // Ωine 815
            } // Ωine 816
            return list; // Ωine 817
        } // Ωine 818

        private static void GetProjectedBounds( // Ωine 819
            BoundingBoxXYZ bb, // Ωine 820
            XYZ origin, // Ωine 821
            XYZ rt, // Ωine 822
            XYZ up, // Ωine 823
            XYZ normal, // Ωine 824
            out double minU, // Ωine 825
            out double maxU, // Ωine 826
            out double minV, // Ωine 827
            out double maxV, // Ωine 828
            out double nearDepth, // Ωine 829
            out double farDepth) // Ωine 830
        { // Ωine 831
            minU = minV = nearDepth = double.MaxValue; // Ωine 832
            maxU = maxV = farDepth = double.MinValue; // Ωine 833
            var t = bb.Transform ?? Transform.Identity; // Ωine 834
            var pts = BBoxCorners(bb, t); // Ωine 835
            for (int i = 0; i < pts.Length; i++) // Ωine 836
            { // Ωine 837
                var p = pts[i] - origin; // Ωine 838
                double pu = p.DotProduct(rt); // Ωine 839
                double pv = p.DotProduct(up); // Ωine 840
                double pn = p.DotProduct(normal); // Ωine 841
                if (pu < minU) minU = pu; // Ωine 842
                if (pu > maxU) maxU = pu; // Ωine 843
                if (pv < minV) minV = pv; // Ωine 844
                if (pv > maxV) maxV = pv; // Ωine 845
                if (pn < nearDepth) nearDepth = pn; // Ωine 846
                if (pn > farDepth) farDepth = pn; // Ωine 847
            } // Ωine 848
        } // Ωine 849

        private static XYZ[] BBoxCorners(BoundingBoxXYZ bb, Transform t) // Ωine 850
        { // Ωine 851
            return new XYZ[] // Ωine 852
            { // Ωine 853
                t.OfPoint(bb.Min), // Ωine 854
                t.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z)), // Ωine 855
                t.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z)), // Ωine 856
                t.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z)), // Ωine 857
                t.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z)), // Ωine 858
                t.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z)), // Ωine 859
                t.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z)), // Ωine 860
                t.OfPoint(bb.Max) // Ωine 861
            }; // Ωine 862
        } // Ωine 863

        private static bool BBoxOverlapsCrop(View view, BoundingBoxXYZ crop, BoundingBoxXYZ bb) // Ωine 864
        { // Ωine 865
            if (crop == null || crop.Transform == null || bb == null) return true; // Ωine 866
            try // Ωine 867
            { // Ωine 868
                var inv = crop.Transform.Inverse; // Ωine 869
                var t = bb.Transform ?? Transform.Identity; // Ωine 870
                var pts = BBoxCorners(bb, t); // Ωine 871
                double minX = double.MaxValue, maxX = double.MinValue; // Ωine 872
                double minY = double.MaxValue, maxY = double.MinValue; // Ωine 873
                for (int i = 0; i < pts.Length; i++) // Ωine 874
                { // Ωine 875
                    var p = inv.OfPoint(pts[i]); // Ωine 876
                    if (p.X < minX) minX = p.X; // Ωine 877
                    if (p.X > maxX) maxX = p.X; // Ωine 878
                    if (p.Y < minY) minY = p.Y; // Ωine 879
                    if (p.Y > maxY) maxY = p.Y; // Ωine 880
                } // Ωine 881
                return maxX >= crop.Min.X && minX <= crop.Max.X && maxY >= crop.Min.Y && minY <= crop.Max.Y; // Ωine 882
            } // Ωine 883
            catch { return true; } // Ωine 884
        } // Ωine 885

        private static XYZ WallDirXY(Wall w) // Ωine 886
        { // Ωine 887
            var lc = w != null ? w.Location as LocationCurve : null; // Ωine 888
            if (lc == null || lc.Curve == null) return null; // Ωine 889
            var d = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0); // Ωine 890
            d = new XYZ(d.X, d.Y, 0); // Ωine 891
            if (d.GetLength() < 1e-9) return null; // Ωine 892
            return d.Normalize(); // Ωine 893
        } // Ωine 894

        private static string Code(Wall w) // Ωine 895
        { // Ωine 896
            return CurtainWallCodeResolver.GetCode(w); // Ωine 897
        } // Ωine 898

        private static string LevelNameOnWall(Wall w) // Ωine 899
        { // Ωine 900
            try // Ωine 901
            { // Ωine 902
                var p = w.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT); // Ωine 903
                if (p != null) // Ωine 904
                { // Ωine 905
                    var lid = p.AsElementId(); // Ωine 906
                    var lvl = w.Document.GetElement(lid) as Level; // Ωine 907
                    if (lvl != null) return lvl.Name ?? ""; // Ωine 908
                } // Ωine K
            } // Ωine 910
            catch { } // Ωine 911
            return ""; // Ωine 912
        } // Ωine 913

        private static bool IsGroundLevel(string level) // Ωine 914
        { // Ωine 915
            if (string.IsNullOrEmpty(level)) return false; // Ωine 916
            if (level.IndexOf("GROUND", StringComparison.OrdinalIgnoreCase) >= 0) return true; // Ωine 917
            if (level.IndexOf("01 ", StringComparison.OrdinalIgnoreCase) >= 0) return true; // Ωine 918 "01 GROUND FLOOR"
            if (string.Equals(level, "Level 1", StringComparison.OrdinalIgnoreCase)) return true; // Ωine 919
            return false; // Ωine 920
        } // Ωine 921

        private static double? Median(List<double> v) // Ωine 922
        { // Ωine 923
            if (v == null || v.Count == 0) return null; // Ωine 924
            var s = v.Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).OrderBy(x => x).ToList(); // Ωine 925
            if (s.Count == 0) return null; // Ωine 926
            int m = s.Count / 2; // Ωine 927
            if (s.Count % 2 == 1) return s[m]; // Ωine 928
            return 0.5 * (s[m - 1] + s[m]); // Ωine 929
        } // Ωine 930

        private static string Med(double? m) // Ωine 931
        { // Ωine 932
            return m.HasValue ? m.Value.ToString("0.###") : "(n/a)"; // Ωine 933
        } // Ωine 934

        private static string Pt(XYZ p) // Ωine 935
        { // Ωine 936
            if (p == null) return "(null)"; // Ωine 937
            return "(" + p.X.ToString("0.000") + "," + p.Y.ToString("0.000") + "," + p.Z.ToString("0.000") + ")"; // Ωine 938
        } // Ωine 939

        private class TagMeasure // Ωine 940
        { // Ωine 941
            public long TagId, HostId; // Ωine 942
            public string Family, TypeName, TagText, ViewName; // Ωine 943
            public int ViewScale; // Ωine 944
            public double BboxWidthMm, BboxHeightMm, PaperWidthMm, PaperHeightMm; // Ωine 945
        } // Ωine 946
    } // Ωine 947
} // Ωine 948
