using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class ElevationAICommand : IExternalCommand
    {
        /// <summary>
        /// Places a curtain wall label beside the wall's centre along the view's right direction,
        /// so it doesn't sit on the wall's midpoint. It tries the left side first and the right
        /// side second, and clamps each try into the crop region.
        /// </summary>
        private static XYZ GetCurtainWallLabelPoint(
            View view,
            BoundingBoxXYZ crop,
            Wall wall,
            BoundingBoxXYZ bb)
        {
            // Without a view or a bounding box there are no view axes to project onto. It falls
            // back to the wall's bounding-box centre or its location point, and that point is not
            // clamped to the crop.
            if (view == null || bb == null) return GetOpeningTagSeedPoint(view, wall);
            XYZ origin = view.Origin;
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            // A bounding box can carry a local transform. Every corner is mapped through it, so a
            // rotated box is measured in model space.
            Transform model = bb.Transform ?? Transform.Identity;

            // All eight corners are needed because, after the transform, any corner can be the
            // extreme one along the view axes.
            XYZ[] corners =
            {
                model.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z)),
                model.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z)),
                model.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z)),
                model.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z)),
                model.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z)),
                model.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z)),
                model.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z)),
                model.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z))
            };

            // Projects each corner onto the view's right and up axes, measured from the view
            // origin, to get the wall's 2D extent in view coordinates.
            double minR = double.MaxValue, maxR = double.MinValue;
            double minU = double.MaxValue, maxU = double.MinValue;
            for (int i = 0; i < corners.Length; i++)
            {
                XYZ v = corners[i] - origin;
                double r = v.DotProduct(right);
                double u = v.DotProduct(up);
                if (r < minR) minR = r;
                if (r > maxR) maxR = r;
                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
            }

            // Guards against a negative width. With the MaxValue/MinValue seeds and eight corners
            // it stays at zero or more.
            double wr = Math.Max(0.0, maxR - minR);
            double midR = 0.5 * (minR + maxR);
            double midU = 0.5 * (minU + maxU);
            // The offset is 20% of the projected width, capped at 300 mm (300 / 304.8 ft). For
            // example, a 1 m wide wall gives 200 mm, and a 3 m wall is capped at 300 mm.
            double shift = Math.Min(wr * 0.2, 300.0 / 304.8);

            XYZ candidate = origin + right * (midR - shift) + up * midU;
            // ClampPointNearCrop returns null only when given null, so in practice the left
            // candidate is returned. The right-hand candidate is reached only in that case.
            candidate = ClampPointNearCrop(view, crop, candidate);
            if (candidate != null) return candidate;

            XYZ candidate2 = origin + right * (midR + shift) + up * midU;
            return ClampPointNearCrop(view, crop, candidate2);
        }

        /// <summary>
        /// The comment marker ties a label to its wall, for example "&lt;marker&gt;|WALL:12345". A
        /// null id is written as -1, so the comment can never match a real wall.
        /// </summary>
        private static string BuildCwLabelComment(ElementId wallId)
        {
            long wid = wallId != null ? GalroLiaElementIdCompat.GetValue(wallId) : -1;
            return AiElevationCwLabelComment + "|WALL:" + wid;
        }

        /// <summary>
        /// Accepts both the current and the legacy marker prefix. The id is whatever follows the
        /// first "|WALL:", matched case-insensitively. Trailing text after the digits makes the
        /// parse fail.
        /// </summary>
        private static bool TryParseCwLabelWallId(string comment, out long wallId)
        {
            wallId = -1;
            if (string.IsNullOrEmpty(comment)) return false;
            if (!GalroLiaNamedIdentities.StartsWithAny(comment, AiElevationCwLabelComment, AiElevationCwLabelCommentLegacy)) return false;
            int idx = comment.IndexOf("|WALL:", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;
            // The offset 6 is the length of "|WALL:".
            return long.TryParse(comment.Substring(idx + 6), out wallId);
        }

        /// <summary>
        /// Looks up the plugin label for a wall among the text notes owned by this view. A note
        /// whose comment holds a matching wall id wins at once. Otherwise the first note whose
        /// comment is exactly a bare marker and whose text equals cwCode is returned. That second
        /// rule lets older labels without "|WALL:" still be found and reused.
        /// </summary>
        private static TextNote FindPluginCwLabelForWall(Document doc, View view, ElementId wallId, string cwCode)
        {
            if (doc == null || view == null || wallId == null) return null;
            TextNote firstByCode = null;
            try
            {
                var notes = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(TextNote))
                    .WhereElementIsNotElementType()
                    .ToElements();
                for (int i = 0; i < notes.Count; i++)
                {
                    var note = notes[i] as TextNote;
                    if (note == null) continue;
                    // Notes without a comment, or with a comment that carries neither marker, are
                    // never plugin labels.
                    string ck = SiteGroundHelper.GetElementComment(note);
                    if (string.IsNullOrEmpty(ck) || !GalroLiaNamedIdentities.StartsWithAny(ck, AiElevationCwLabelComment, AiElevationCwLabelCommentLegacy)) continue;
                    long wid;
                    if (TryParseCwLabelWallId(ck, out wid) && wid == GalroLiaElementIdCompat.GetValue(wallId)) return note;
                    // Only a bare marker qualifies here, because a comment that names a different
                    // wall belongs to that wall. cwCode is compared case-insensitively, and the
                    // first match in collector order is kept.
                    if (GalroLiaNamedIdentities.NameEqualsAny(ck, AiElevationCwLabelComment, AiElevationCwLabelCommentLegacy)
                        && !string.IsNullOrEmpty(cwCode)
                        && string.Equals(note.Text, cwCode, StringComparison.OrdinalIgnoreCase)
                        && firstByCode == null)
                    {
                        firstByCode = note;
                    }
                }
            }
            catch
            {
            }

            return firstByCode;
        }

        /// <summary>
        /// Builds or reuses the dedicated text note type for curtain wall labels and sets its font,
        /// size, bold and italic from the tag typography. It records both the source values and the
        /// values read back from the type into the report. It returns null only when no type could
        /// be found or created.
        /// </summary>
        private static TextNoteType GetOrCreateAiCwTagTextType(Document doc, ElevationRunReport result)
        {
            TypographySource src = ResolveAiDoorWindowTagTypography(doc);
            // Any missing size, or one outside the 1–5 mm sane range, is replaced with the fixed
            // fallback. A font already read from the source is kept.
            if (!src.SizeFt.HasValue || !IsSaneAnnotationSizeMm(src.SizeFt.Value * MmPerFoot))
            {
                src.FontName = string.IsNullOrEmpty(src.FontName) ? "Arial" : src.FontName;
                src.SizeFt = AiTagLabelSizeMm / MmPerFoot;
                src.Bold = false;
                src.Italic = false;
                src.HardFallback = true;
                src.Provenance = string.IsNullOrEmpty(src.Provenance) ? "HardFallback:Arial 1.8mm" : src.Provenance + "+HardFallbackSize";
            }

            // After this block font, bold and italic are always set. This keeps the .Value calls
            // in the setters below from throwing.
            if (string.IsNullOrEmpty(src.FontName)) src.FontName = "Arial";
            if (!src.Bold.HasValue) src.Bold = false;
            if (!src.Italic.HasValue) src.Italic = false;

            result.CwTagSourceFamily = src.SourceFamilyPath ?? "";
            result.CwTagSourcePortableTag = src.SourcePortableTag ?? "";
            result.CwTagSourceTextElementId = src.SourceTextElementId;
            result.CwTagSourceTypeId = src.SourceTextNoteTypeId;
            result.CwTagSourceTypeName = src.SourceTypeName ?? "";
            result.CwTagSourceFont = src.FontName ?? "(unavailable)";
            result.CwTagSourceSizeFt = src.SizeFt.HasValue ? src.SizeFt.Value.ToString("G17") : "(unavailable)";
            result.CwTagSourceSizeMm = src.SizeFt.HasValue ? (src.SizeFt.Value * MmPerFoot).ToString("0.###") + " mm" : "(unavailable)";
            result.CwTagSourceBold = src.Bold.HasValue ? (src.Bold.Value ? "Yes" : "No") : "(unavailable)";
            result.CwTagSourceItalic = src.Italic.HasValue ? (src.Italic.Value ? "Yes" : "No") : "(unavailable)";
            result.CwTagHardFallback = src.HardFallback;
            result.CwTagProbeFailed = src.ProbeFailed || string.IsNullOrEmpty(src.FontName);
            result.CwTagProbeNote = src.ProbeNote ?? "";

            // The current type name is tried before the legacy one, so an existing document keeps
            // its older type rather than getting a duplicate.
            TextNoteType type = FindTextNoteTypeByName(doc, AiCwTagTextTypeName)
                ?? FindTextNoteTypeByName(doc, AiCwTagTextTypeNameLegacy);
            if (type == null)
            {
                // New types are cloned from the document's default text note type. Parameters not
                // set below are inherited from it.
                var baseType = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
                if (baseType == null)
                {
                    result.CwTagTypographyStatus = "Partial: no base TextNoteType";
                    return null;
                }
                try
                {
                    // Duplicate throws when the name is already taken. The catch looks the type up
                    // again by name instead of failing.
                    type = baseType.Duplicate(AiCwTagTextTypeName) as TextNoteType;
                }
                catch
                {
                    type = FindTextNoteTypeByName(doc, AiCwTagTextTypeName);
                }
            }
            if (type == null)
            {
                result.CwTagTypographyStatus = "Partial: could not create AI_CW_TAG_TYPEMARK";
                return null;
            }

            // The setters return false for read-only or missing parameters rather than throwing.
            // Background and leader results are not part of the status.
            bool okFont = TrySetTextNoteTypeParamString(type, BuiltInParameter.TEXT_FONT, src.FontName);
            bool okSize = TrySetTextNoteTypeParamDouble(type, BuiltInParameter.TEXT_SIZE, src.SizeFt.Value);
            bool okBold = TrySetTextNoteTypeParamInt(type, BuiltInParameter.TEXT_STYLE_BOLD, src.Bold.Value ? 1 : 0);
            bool okItalic = TrySetTextNoteTypeParamInt(type, BuiltInParameter.TEXT_STYLE_ITALIC, src.Italic.Value ? 1 : 0);
            TrySetTextNoteTypeParamInt(type, BuiltInParameter.TEXT_BACKGROUND, 0);
            TrySetTextNoteTypeParamInt(type, BuiltInParameter.LEADER_LINE, 0);
            result.CwTagAppliedTypeName = AiCwTagTextTypeName;

            // Values are read back from the type, not taken from the request. The report then
            // shows what the type actually holds.
            result.CwTagAppliedFont = ReadTextNoteTypeParamString(type, BuiltInParameter.TEXT_FONT);
            double? applied = ReadTextNoteTypeParamDouble(type, BuiltInParameter.TEXT_SIZE);
            result.CwTagAppliedSizeMm = applied.HasValue ? (applied.Value * MmPerFoot).ToString("0.###") + " mm" : "(unknown)";
            int? appliedBold = ReadTextNoteTypeParamInt(type, BuiltInParameter.TEXT_STYLE_BOLD);
            int? appliedItalic = ReadTextNoteTypeParamInt(type, BuiltInParameter.TEXT_STYLE_ITALIC);
            result.CwTagAppliedBold = appliedBold.HasValue ? (appliedBold.Value != 0 ? "Yes" : "No") : "(unknown)";
            result.CwTagAppliedItalic = appliedItalic.HasValue ? (appliedItalic.Value != 0 ? "Yes" : "No") : "(unknown)";

            // Full success requires all four setters to succeed and the applied size to match the
            // target size within CwSightEpsilonFt.
            if (okFont && okSize && okBold && okItalic && applied.HasValue
                && Math.Abs(applied.Value * MmPerFoot - AiTagLabelSizeMm) <= CwSightEpsilonFt)
            {
                result.CwTagTypographyStatus = src.HardFallback
                    ? "Yes (fallback Arial 1.8mm)"
                    : "Yes (TextElement type " + src.SourceTypeName + ")";
            }
            else
            {
                result.CwTagTypographyStatus = okSize
                    ? "Partial: size applied mm=" + result.CwTagAppliedSizeMm + " source=" + src.Provenance + " typeName=" + src.SourceTypeName
                    : "Partial: failed to apply TEXT_SIZE to AI_CW_TAG_TYPEMARK";
            }
            return type;
        }

        /// <summary>
        /// The sane range is inclusive, 1.0 to 5.0 mm. A size exactly on either bound is accepted.
        /// </summary>
        private static bool IsSaneAnnotationSizeMm(double sizeMm)
        {
            return sizeMm >= 1.0 && sizeMm <= 5.0;
        }

        /// <summary>
        /// Reads label typography from the bundled window tag family, and from the door tag family
        /// only if the window tag yields nothing. Anything unusable is replaced by the hard
        /// fallback. ProbeNote lists any fields still unresolved, or "(none)".
        /// </summary>
        private static TypographySource ResolveAiDoorWindowTagTypography(Document doc)
        {
            var info = new TypographySource();
            if (doc == null)
            {
                info.ProbeFailed = true;
                info.ProbeNote = "document null";
                ApplyHardFallbackTypography(info);
                return info;
            }

            string fullPath, src, fullPath2, src2;
            string windowTag = PluginLibraryManager.ResolveResourcePath("Tags", "GalroLia_WindowTag_TypeMark.rfa", out fullPath, out src);
            string doorTag = PluginLibraryManager.ResolveResourcePath("Tags", "GalroLia_DoorTag_TypeMark.rfa", out fullPath2, out src2);

            bool portableOk = false;
            // File.Exists is checked because ResolveResourcePath may return a path even when
            // nothing is there.
            if (!string.IsNullOrEmpty(windowTag) && System.IO.File.Exists(windowTag))
            {
                info.SourceFamilyPath = "GalroLia_WindowTag_TypeMark";
                portableOk = TryReadTypographyFromPortableTagRfa(doc, windowTag, info);
            }
            if (!portableOk && !string.IsNullOrEmpty(doorTag) && System.IO.File.Exists(doorTag))
            {
                info.SourceFamilyPath = "GalroLia_DoorTag_TypeMark";
                portableOk = TryReadTypographyFromPortableTagRfa(doc, doorTag, info);
            }
            // A source that loaded but gave no font, no size, or a size outside 1–5 mm is
            // discarded as a whole in favour of the fallback.
            if (!portableOk || string.IsNullOrEmpty(info.FontName) || !info.SizeFt.HasValue
                || !IsSaneAnnotationSizeMm(info.SizeFt.Value * MmPerFoot))
            {
                ApplyHardFallbackTypography(info);
            }

            var parts = new List<string>();
            if (string.IsNullOrEmpty(info.FontName)) { parts.Add("font"); info.ProbeFailed = true; }
            if (!info.SizeFt.HasValue) parts.Add("text size");
            if (!info.Bold.HasValue) parts.Add("bold");
            if (!info.Italic.HasValue) parts.Add("italic");
            info.ProbeNote = parts.Count == 0 ? "(none)" : string.Join(", ", parts.ToArray());
            return info;
        }

        private static void ApplyHardFallbackTypography(TypographySource info)
        {
            if (info == null) return;
            info.FontName = "Arial";
            info.SizeFt = AiTagLabelSizeMm / MmPerFoot;
            info.Bold = false;
            info.Italic = false;
            info.HardFallback = true;
            info.Provenance = "HardFallback:Arial 1.8mm";
            if (string.IsNullOrEmpty(info.SourceTypeName)) info.SourceTypeName = "(fallback)";
        }

        /// <summary>
        /// Fills only the fields that are still unset, so values read earlier are never
        /// overwritten. A size of zero or below is ignored.
        /// </summary>
        private static void TryReadTypographyFromElementType(Element typeElem, TypographySource info)
        {
            if (typeElem == null || info == null) return;
            if (string.IsNullOrEmpty(info.FontName))
            {
                string font = ReadParamString(typeElem, BuiltInParameter.TEXT_FONT);
                if (!string.IsNullOrEmpty(font)) info.FontName = font;
            }
            if (!info.SizeFt.HasValue)
            {
                double? size = ReadParamDouble(typeElem, BuiltInParameter.TEXT_SIZE);
                if (size.HasValue && size.Value > 0) info.SizeFt = size.Value;
            }
            if (!info.Bold.HasValue)
            {
                int? b = ReadParamInt(typeElem, BuiltInParameter.TEXT_STYLE_BOLD);
                if (b.HasValue) info.Bold = b.Value != 0;
            }
            if (!info.Italic.HasValue)
            {
                int? i = ReadParamInt(typeElem, BuiltInParameter.TEXT_STYLE_ITALIC);
                if (i.HasValue) info.Italic = i.Value != 0;
            }
        }

        /// <summary>
        /// Opens the tag family read-only and picks its text typography in two passes. Pass 1 uses
        /// the types of placed text elements. Pass 2 uses any text type with a sane size. The
        /// family document is always closed without saving, including when an exception is thrown.
        /// </summary>
        private static bool TryReadTypographyFromPortableTagRfa(Document hostDoc, string path, TypographySource info)
        {
            if (hostDoc == null || info == null || string.IsNullOrEmpty(path)) return false;
            if (!System.IO.File.Exists(path)) return false;
            info.SourcePortableTag = System.IO.Path.GetFileName(path);

            Document famDoc = null;
            try
            {
                famDoc = hostDoc.Application.OpenDocumentFile(path);
                // A project file at this path is rejected, because only a family document holds
                // tag text.
                if (famDoc == null || !famDoc.IsFamilyDocument) return false;

                var allTextElems = new FilteredElementCollector(famDoc)
                    .OfClass(typeof(TextElement))
                    .WhereElementIsNotElementType()
                    .ToElements();
                // Ranking is applied in order. A sane size beats an insane one. Among sane sizes,
                // a type name containing "3mm" wins. On a tie, the size closest to the target
                // label size wins.
                TypographySource best = null;
                for (int i = 0; i < allTextElems.Count; i++)
                {
                    var te = allTextElems[i] as TextElement;
                    if (te == null) continue;
                    Element teType = famDoc.GetElement(te.GetTypeId());
                    if (teType == null) continue;

                    var candidate = new TypographySource();
                    TryReadTypographyFromElementType(teType, candidate);
                    if (!candidate.SizeFt.HasValue || string.IsNullOrEmpty(candidate.FontName)) continue;
                    double mm = candidate.SizeFt.Value * MmPerFoot;
                    candidate.SourceTextElementId = GalroLiaElementIdCompat.GetValue(te.Id);
                    candidate.SourceTextNoteTypeId = GalroLiaElementIdCompat.GetValue(teType.Id);
                    candidate.SourceTypeName = teType.Name ?? "";
                    candidate.Provenance = "PortableRFA-TextElement:" + info.SourcePortableTag;
                    candidate.SourcePortableTag = info.SourcePortableTag;
                    candidate.SourceFamilyPath = info.SourceFamilyPath;

                    bool sane = IsSaneAnnotationSizeMm(mm);
                    bool is3mm = candidate.SourceTypeName.IndexOf("3mm", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The first candidate is always taken even if its size is insane. The check
                    // after the loop rejects it if nothing better turned up.
                    if (best == null)
                    {
                        best = candidate;
                        continue;
                    }

                    double bestMm = best.SizeFt.Value * MmPerFoot;
                    bool bestSane = IsSaneAnnotationSizeMm(bestMm);
                    bool bestIs3mm = best.SourceTypeName.IndexOf("3mm", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (sane && !bestSane) { best = candidate; continue; }
                    if (sane && bestSane && is3mm && !bestIs3mm) { best = candidate; continue; }
                    if (sane && bestSane && is3mm == bestIs3mm)
                    {
                        double currentDist = Math.Abs(mm - AiTagLabelSizeMm);
                        double bestDist = Math.Abs(bestMm - AiTagLabelSizeMm);
                        if (currentDist < bestDist) best = candidate;
                    }
                }

                // The winner is used only if its size is sane. An insane winner falls through to
                // pass 2.
                if (best != null && IsSaneAnnotationSizeMm(best.SizeFt.Value * MmPerFoot))
                {
                    CopyTypography(best, info);
                    return true;
                }

                // Pass 2: TextElementType / TextNoteType rows whose own TEXT_SIZE is sane
                var typeElems = new FilteredElementCollector(famDoc).WhereElementIsElementType().ToElements();
                TypographySource bestType = null;
                for (int i = 0; i < typeElems.Count; i++)
                {
                    Element t = typeElems[i];
                    if (t == null) continue;
                    if (!(t is TextElementType) && !(t is TextNoteType)) continue;
                    var candidate = new TypographySource();
                    TryReadTypographyFromElementType(t, candidate);
                    if (!candidate.SizeFt.HasValue || string.IsNullOrEmpty(candidate.FontName)) continue;
                    double mm = candidate.SizeFt.Value * MmPerFoot;
                    if (!IsSaneAnnotationSizeMm(mm)) continue;
                    candidate.SourceTextNoteTypeId = GalroLiaElementIdCompat.GetValue(t.Id);
                    candidate.SourceTypeName = t.Name ?? "";
                    candidate.Provenance = "PortableRFA-SaneType:" + info.SourcePortableTag;
                    candidate.SourcePortableTag = info.SourcePortableTag;
                    if (bestType == null || Math.Abs(mm - AiTagLabelSizeMm) < Math.Abs(bestType.SizeFt.Value * MmPerFoot - AiTagLabelSizeMm))
                        bestType = candidate;
                }
                // A pass-2 result is not taken from placed tag text, so it is marked as a fallback
                // in the report status.
                if (bestType != null)
                {
                    CopyTypography(bestType, info);
                    info.HardFallback = true;
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (famDoc != null)
                {
                    try { famDoc.Close(false); } catch { }
                }
            }
        }

        /// <summary>
        /// SourceFamilyPath is copied only when set, so the family name chosen by the caller
        /// survives a candidate that never set it.
        /// </summary>
        private static void CopyTypography(TypographySource from, TypographySource to)
        {
            if (from == null || to == null) return;
            to.FontName = from.FontName;
            to.SizeFt = from.SizeFt;
            to.Bold = from.Bold;
            to.Italic = from.Italic;
            to.Provenance = from.Provenance;
            to.SourcePortableTag = from.SourcePortableTag;
            to.SourceTextElementId = from.SourceTextElementId;
            to.SourceTextNoteTypeId = from.SourceTextNoteTypeId;
            to.SourceTypeName = from.SourceTypeName;
            to.HardFallback = from.HardFallback;
            if (!string.IsNullOrEmpty(from.SourceFamilyPath)) to.SourceFamilyPath = from.SourceFamilyPath;
        }

        private static TextNoteType FindTextNoteTypeByName(Document doc, string name)
        {
            if (doc == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                var collector = new FilteredElementCollector(doc);
                // The name comparison is exact and case-sensitive, and the first match in
                // collector order is returned.
                return collector.OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault(t => t.Name == name);
            }
            catch { return null; }
        }

        private static bool TrySetTextNoteTypeParamString(TextNoteType t, BuiltInParameter bip, string value)
        {
            // An empty string is refused, so the font is never cleared.
            if (t == null || string.IsNullOrEmpty(value)) return false;
            try
            {
                Parameter p = t.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return false;
                return p.Set(value);
            }
            catch { return false; }
        }

        private static bool TrySetTextNoteTypeParamDouble(TextNoteType t, BuiltInParameter bip, double value)
        {
            if (t == null) return false;
            try
            {
                Parameter p = t.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return false;
                return p.Set(value);
            }
            catch { return false; }
        }

        private static bool TrySetTextNoteTypeParamInt(TextNoteType t, BuiltInParameter bip, int value)
        {
            if (t == null) return false;
            try
            {
                Parameter p = t.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return false;
                return p.Set(value);
            }
            catch { return false; }
        }

        private static string ReadTextNoteTypeParamString(TextNoteType t, BuiltInParameter bip)
        {
            return ReadParamString(t, bip) ?? "(unknown)";
        }

        private static double? ReadTextNoteTypeParamDouble(TextNoteType t, BuiltInParameter bip)
        {
            return ReadParamDouble(t, bip);
        }

        private static int? ReadTextNoteTypeParamInt(TextNoteType t, BuiltInParameter bip)
        {
            return ReadParamInt(t, bip);
        }

        /// <summary>
        /// When AsString is empty, AsValueString is tried next, which covers parameters that store
        /// non-string values.
        /// </summary>
        private static string ReadParamString(Element e, BuiltInParameter bip)
        {
            if (e == null) return null;
            try
            {
                Parameter p = e.get_Parameter(bip);
                if (p == null) return null;
                string s = p.AsString();
                if (!string.IsNullOrEmpty(s)) return s;
                return p.AsValueString();
            }
            catch { return null; }
        }

        private static double? ReadParamDouble(Element e, BuiltInParameter bip)
        {
            if (e == null) return null;
            try
            {
                Parameter p = e.get_Parameter(bip);
                // Returns null for a non-double storage type instead of converting it.
                if (p == null || p.StorageType != StorageType.Double) return null;
                return p.AsDouble();
            }
            catch { return null; }
        }

        private static int? ReadParamInt(Element e, BuiltInParameter bip)
        {
            if (e == null) return null;
            try
            {
                Parameter p = e.get_Parameter(bip);
                if (p == null) return null;
                if (p.StorageType == StorageType.Integer) return p.AsInteger();
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Prefers the view-specific bounding box, then the model box, then the location point. It
        /// returns null when none of these exist.
        /// </summary>
        private static XYZ GetOpeningTagSeedPoint(View view, Element e)
        {
            if (view == null || e == null) return null;

            BoundingBoxXYZ bb = null;
            try { bb = e.get_BoundingBox(view); } catch { }
            if (bb == null)
            {
                try { bb = e.get_BoundingBox(null); } catch { }
            }

            if (bb == null || bb.Min == null || bb.Max == null)
            {
                var lp = e.Location as LocationPoint;
                if (lp == null) return null;
                return lp.Point;
            }

            XYZ center = 0.5 * (bb.Min + bb.Max);
            XYZ worldCenter = (bb.Transform ?? Transform.Identity).OfPoint(center);
            return worldCenter;
        }

        /// <summary>
        /// Clamps a point to the crop box inset by a 150 mm margin, working in crop-local
        /// coordinates and keeping the local depth. A crop smaller than twice the margin pushes
        /// every point to its max edge minus the margin. Missing input, or any failure, returns the
        /// point unchanged.
        /// </summary>
        private static XYZ ClampPointNearCrop(View view, BoundingBoxXYZ crop, XYZ world)
        {
            if (view == null || crop == null || crop.Transform == null || world == null) return world;
            try
            {
                Transform inv = crop.Transform.Inverse;
                XYZ local = inv.OfPoint(world);
                double margin = 150.0 / MmPerFoot;
                double minX = crop.Min.X + margin;
                double maxX = crop.Max.X - margin;
                double minY = crop.Min.Y + margin;
                double maxY = crop.Max.Y - margin;
                double x2 = Math.Max(minX, Math.Min(maxX, local.X));
                double y2 = Math.Max(minY, Math.Min(maxY, local.Y));
                XYZ localClamped = new XYZ(x2, y2, local.Z);
                return crop.Transform.OfPoint(localClamped);
            }
            catch { return world; }
        }

        /// <summary>
        /// The test is strictly less than minDistFt, so a point exactly minDistFt away counts as
        /// not too close. Null entries are skipped.
        /// </summary>
        private static bool IsTooCloseToExisting(XYZ candidate, List<XYZ> existing, double minDistFt)
        {
            if (candidate == null || existing == null) return false;
            for (int i = 0; i < existing.Count; i++)
            {
                var e = existing[i];
                if (e == null) continue;
                if (candidate.DistanceTo(e) < minDistFt) return true;
            }
            return false;
        }

        internal class ElevationItem
        {
        }

        internal class ElevationRunReport
        {
        }

        internal class ElevationSideSpec
        {
        }

        internal class BuildingPhysics
        {
        }

        internal class BuildingEnvelope
        {
        }

        internal class CleanupDiagnostics
        {
        }

        internal class CompassAxes
        {
        }

        internal class BuildingRoofCatalog
        {
        }

        internal class TypographySource
        {
        }

        private class ElevationSummary
        {
            public double Value1;
            public double Value2;
            public double Value3;
            public double Value4;
            public double Value5;
            public double Value6;
            public double Value7;
            public int Count1;
            public bool Flag1;
            public bool Flag2;
            public int Count2;
            public int Count3;
            public int Count4;
            public int Count5;
            public int Count6;
            public int Count7;
            public int Count8;
            public int Count9;
            public int Count10;
            public int Count11;
            public int Count12;
            public int Count13;
            public int Count14;
            public int Count15;
            public int Count16;
            public int Count17;
            public int Count18;
            public int Count19;
            public int Count20;
            public int Count21;
            public int Count22;
            public int Count23;
            public int Count24;
            public int Count25;
            public bool Flag3;
            public int Count26;
            public int Count27;
            public int Count28;
            public int Count29;
            public int Count30;
            public int Count31;
            public int Count32;
            public int Count33;
            public string Text1 = "";
            public string Text2 = "";
            public string Text3 = "";
            public string Text4 = "";
            public string Text5 = "";
            public string Text6 = "";
            public string Text7 = "";
            public string Text8 = "";
            public string Text9 = "";
            public string Text10 = "";
            public string Text11 = "";
            public string Text12 = "";
            public string Text13 = "";
            public string Text14 = "";
            public string Text15 = "";
            public bool Flag4 = true;
            public List<ElevationItem> Items = new List<ElevationItem>();
            public List<string> TextList1 = new List<string>();
            public List<string> TextList2 = new List<string>();
        }

        private class RoofGroup
        {
            public int Count1;
            public int Count2;
            public int Count3;
            public List<RoofBase> Roofs = new List<RoofBase>();
            public List<XYZ> Points = new List<XYZ>();
        }

        private class ViewFrame
        {
            public XYZ Point1;
            public XYZ Point2;
            public XYZ Point3;
            public double Value1;
            public double Value2;
            public double Value3;
            public double Value4;
            public double Value5;
            public double Value6;
        }
    }
}
