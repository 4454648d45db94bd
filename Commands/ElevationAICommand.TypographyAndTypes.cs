/*
 * Places, finds and styles the plain-text wall labels an elevation run adds, and declares the data
 * holders that run fills in. A label point comes from projecting a wall's bounding box onto the
 * view's right and up axes, offsetting from its middle and clamping into the crop box. Labels are
 * tied to walls by a comment made of a prefix, then "|WALL:", then an id. BuildCwLabelComment
 * writes that comment, and TryParseCwLabelWallId and FindPluginCwLabelForWall read it back.
 * GetOrCreateAiCwTagTextType takes typography from text types inside a tag family file, or fixed
 * Arial values, writes it onto a named TextNoteType and records source and applied values in a
 * CleanupDiagnostics.
 */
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
        /// Returns a world point for a wall label: the wall box's middle height as seen in the
        /// view, shifted left of its horizontal centre, then pulled inside the crop. crop may be
        /// null, in which case ClampPointNearCrop leaves the point unchanged. bb is read as a box
        /// whose Transform maps Min and Max to world coordinates.
        /// </summary>
        private static XYZ GetCurtainWallLabelPoint(
            View view,
            BoundingBoxXYZ crop,
            Wall wall,
            BoundingBoxXYZ bb)
        {
            // Without a box, the wall's own seed point is used instead, and it is not clamped to
            // the crop. With a null view, GetOpeningTagSeedPoint returns null, so the caller gets
            // null.
            if (view == null || bb == null) return GetOpeningTagSeedPoint(view, wall);
            // Candidates are rebuilt from the view origin plus offsets along right and up, so the
            // result lies in the plane through the origin spanned by those axes, whatever the
            // wall's depth.
            XYZ origin = view.Origin;
            // Both axes are normalized so that the dot products below give distances in model
            // length units along each axis.
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            // A missing transform is read as identity, meaning Min and Max are taken as world
            // coordinates already.
            Transform model = bb.Transform ?? Transform.Identity;

            // All eight corners are transformed because, when the box is rotated, its extent along
            // the view axes is not given by Min and Max alone.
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

            // Extremes start at the opposite limits so the first corner sets all four; with eight
            // corners always present they never stay at those limits.
            double minR = double.MaxValue, maxR = double.MinValue;
            double minU = double.MaxValue, maxU = double.MinValue;
            for (int i = 0; i < corners.Length; i++)
            {
                // Each corner is projected onto right and up relative to the origin, giving the
                // wall's rectangle in view coordinates; depth along the view direction is dropped.
                XYZ v = corners[i] - origin;
                double r = v.DotProduct(right);
                double u = v.DotProduct(up);
                if (r < minR) minR = r;
                if (r > maxR) maxR = r;
                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
            }

            // wr is the wall's width across the view; the Max guard keeps it at zero or above.
            double wr = Math.Max(0.0, maxR - minR);
            double midR = 0.5 * (minR + maxR);
            double midU = 0.5 * (minU + maxU);
            // The offset is 20% of that width, capped at 300 mm. For a wall 1000 mm wide the label
            // sits 200 mm left of centre. For one 4000 mm wide, 800 mm would exceed the cap, so it
            // sits 300 mm left. A wall seen edge-on, with width 0, gets no offset.
            double shift = Math.Min(wr * 0.2, 300.0 / MmPerFoot);

            // First choice: left of centre at mid height, then pulled at least 150 mm inside the
            // crop edges.
            XYZ candidate = origin + right * (midR - shift) + up * midU;
            candidate = ClampPointNearCrop(view, crop, candidate);
            if (candidate != null) return candidate;

            // Second choice mirrors the first to the right of centre, and is only built when
            // clamping the first yields null.
            XYZ candidate2 = origin + right * (midR + shift) + up * midU;
            return ClampPointNearCrop(view, crop, candidate2);
        }

        /// <summary>
        /// Builds the comment that ties a label to its wall: the current prefix, then "|WALL:",
        /// then the wall's numeric id, or -1 when wallId is null. For wall id 4521 the text is the
        /// prefix followed by "|WALL:4521".
        /// </summary>
        private static string BuildCwLabelComment(ElementId wallId)
        {
            long wid = wallId != null ? GalroLiaElementIdCompat.GetValue(wallId) : -1;
            return AiElevationCwLabelComment + "|WALL:" + wid;
        }

        private static bool TryParseCwLabelWallId(string comment, out long wallId)
        {
            // wallId is -1 on every early false return; once long.TryParse runs and fails, it is
            // left at 0 instead.
            wallId = -1;
            if (string.IsNullOrEmpty(comment)) return false;
            // Either the current or the legacy prefix is accepted, so labels carrying either one
            // are recognised.
            if (!GalroLiaNamedIdentities.StartsWithAny(comment, AiElevationCwLabelComment, AiElevationCwLabelCommentLegacy)) return false;
            // The tag is found case-insensitively, and only its first occurrence is used.
            int idx = comment.IndexOf("|WALL:", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;
            // Everything after the six characters of "|WALL:" must parse as a long. So
            // "…|WALL:4521" yields 4521, while "…|WALL:4521 x" or "…|WALL:" fails.
            return long.TryParse(comment.Substring(idx + 6), out wallId);
        }

        /// <summary>
        /// Returns the label note for a wall in a view. A note whose comment carries this wall's id
        /// wins at once. Otherwise the result is the first note whose comment passes NameEqualsAny
        /// against the two prefixes and whose text equals cwCode, ignoring case. Returns null for
        /// null inputs or when nothing matches.
        /// </summary>
        private static TextNote FindPluginCwLabelForWall(Document doc, View view, ElementId wallId, string cwCode)
        {
            if (doc == null || view == null || wallId == null) return null;
            TextNote firstByCode = null;
            try
            {
                // The collector is scoped to the view, so only notes in that view are considered;
                // element types are excluded.
                var notes = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(TextNote))
                    .WhereElementIsNotElementType()
                    .ToElements();
                for (int i = 0; i < notes.Count; i++)
                {
                    var note = notes[i] as TextNote;
                    if (note == null) continue;
                    // Notes with no comment, or with a comment starting with neither prefix, are
                    // skipped before any parsing.
                    string ck = SiteGroundHelper.GetElementComment(note);
                    if (string.IsNullOrEmpty(ck) || !GalroLiaNamedIdentities.StartsWithAny(ck, AiElevationCwLabelComment, AiElevationCwLabelCommentLegacy)) continue;
                    long wid;
                    // An id match returns immediately, even when an earlier note was already kept
                    // as a code match.
                    if (TryParseCwLabelWallId(ck, out wid) && wid == GalroLiaElementIdCompat.GetValue(wallId)) return note;
                    // The code fallback needs a non-empty cwCode, and the firstByCode check keeps
                    // the earliest matching note in collector order.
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

            // Any exception during the scan is swallowed, so the result is whatever code match was
            // kept before it, or null.
            return firstByCode;
        }

        /// <summary>
        /// Resolves label typography, records it on result, then finds or creates the named text
        /// note type and writes font, size, bold and italic onto it. It reads those values back to
        /// set CwTagTypographyStatus. Returns null only when no type can be found or created. It
        /// changes the document, so it must run inside an open transaction, and result must not be
        /// null.
        /// </summary>
        private static TextNoteType GetOrCreateAiCwTagTextType(Document doc, CleanupDiagnostics result)
        {
            TypographySource src = ResolveAiDoorWindowTagTypography(doc);
            // A missing size, or one outside 1 to 5 mm, is replaced with the fixed label size; the
            // font is kept if one was read, otherwise Arial is used.
            // ResolveAiDoorWindowTagTypography applies the same rule, so here it acts as a second
            // check.
            if (!src.SizeFt.HasValue || !IsSaneAnnotationSizeMm(src.SizeFt.Value * MmPerFoot))
            {
                src.FontName = string.IsNullOrEmpty(src.FontName) ? "Arial" : src.FontName;
                src.SizeFt = AiTagLabelSizeMm / MmPerFoot;
                src.Bold = false;
                src.Italic = false;
                src.HardFallback = true;
                // Provenance keeps any earlier source text and appends a marker, so the report
                // shows both where the values came from and that the size was overridden.
                src.Provenance = string.IsNullOrEmpty(src.Provenance) ? "HardFallback:Arial 1.8mm" : src.Provenance + "+HardFallbackSize";
            }

            // After these lines FontName, SizeFt, Bold and Italic all have values, which the
            // .Value reads below rely on.
            if (string.IsNullOrEmpty(src.FontName)) src.FontName = "Arial";
            if (!src.Bold.HasValue) src.Bold = false;
            if (!src.Italic.HasValue) src.Italic = false;

            // Source values are recorded before the type is touched, so the report shows them even
            // when creating the type fails below.
            result.CwTagSourceFamily = src.SourceFamilyPath ?? "";
            result.CwTagSourcePortableTag = src.SourcePortableTag ?? "";
            result.CwTagSourceTextElementId = src.SourceTextElementId;
            result.CwTagSourceTypeId = src.SourceTextNoteTypeId;
            result.CwTagSourceTypeName = src.SourceTypeName ?? "";
            result.CwTagSourceFont = src.FontName ?? "(unavailable)";
            // G17 keeps the feet value round-trippable; the mm form rounds to at most three
            // decimals.
            result.CwTagSourceSizeFt = src.SizeFt.HasValue ? src.SizeFt.Value.ToString("G17") : "(unavailable)";
            result.CwTagSourceSizeMm = src.SizeFt.HasValue ? (src.SizeFt.Value * MmPerFoot).ToString("0.###") + " mm" : "(unavailable)";
            result.CwTagSourceBold = src.Bold.HasValue ? (src.Bold.Value ? "Yes" : "No") : "(unavailable)";
            result.CwTagSourceItalic = src.Italic.HasValue ? (src.Italic.Value ? "Yes" : "No") : "(unavailable)";
            result.CwTagHardFallback = src.HardFallback;
            // A ProbeFailed flag from the resolver is kept, and a missing font also counts as a
            // failed probe.
            result.CwTagProbeFailed = src.ProbeFailed || string.IsNullOrEmpty(src.FontName);
            result.CwTagProbeNote = src.ProbeNote ?? "";

            // The type is looked up by its current name and then by its legacy name, so a type
            // under either name is reused rather than duplicated.
            TextNoteType type = FindTextNoteTypeByName(doc, AiCwTagTextTypeName)
                ?? FindTextNoteTypeByName(doc, AiCwTagTextTypeNameLegacy);
            if (type == null)
            {
                // A new type starts as a duplicate of the document's default text note type;
                // without one, the method stops with a partial status.
                var baseType = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType;
                if (baseType == null)
                {
                    result.CwTagTypographyStatus = "Partial: no base TextNoteType";
                    return null;
                }
                try
                {
                    // Duplicate throws when the name is already taken, so the catch looks the name
                    // up again and a type with that name is still picked up.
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

            // Each setter returns false instead of throwing when the parameter is missing,
            // read-only or rejects the value, so a partly styled type is still returned.
            bool okFont = TrySetTextNoteTypeParamString(type, BuiltInParameter.TEXT_FONT, src.FontName);
            bool okSize = TrySetTextNoteTypeParamDouble(type, BuiltInParameter.TEXT_SIZE, src.SizeFt.Value);
            bool okBold = TrySetTextNoteTypeParamInt(type, BuiltInParameter.TEXT_STYLE_BOLD, src.Bold.Value ? 1 : 0);
            bool okItalic = TrySetTextNoteTypeParamInt(type, BuiltInParameter.TEXT_STYLE_ITALIC, src.Italic.Value ? 1 : 0);
            // Background and leader are set to 0 without checking the result; neither affects the
            // status below.
            TrySetTextNoteTypeParamInt(type, BuiltInParameter.TEXT_BACKGROUND, 0);
            TrySetTextNoteTypeParamInt(type, BuiltInParameter.LEADER_LINE, 0);
            result.CwTagAppliedTypeName = AiCwTagTextTypeName;

            // The applied values are read back from the type rather than taken from src, so the
            // report shows what the parameters actually hold.
            result.CwTagAppliedFont = ReadTextNoteTypeParamString(type, BuiltInParameter.TEXT_FONT);
            double? applied = ReadTextNoteTypeParamDouble(type, BuiltInParameter.TEXT_SIZE);
            result.CwTagAppliedSizeMm = applied.HasValue ? (applied.Value * MmPerFoot).ToString("0.###") + " mm" : "(unknown)";
            int? appliedBold = ReadTextNoteTypeParamInt(type, BuiltInParameter.TEXT_STYLE_BOLD);
            int? appliedItalic = ReadTextNoteTypeParamInt(type, BuiltInParameter.TEXT_STYLE_ITALIC);
            result.CwTagAppliedBold = appliedBold.HasValue ? (appliedBold.Value != 0 ? "Yes" : "No") : "(unknown)";
            result.CwTagAppliedItalic = appliedItalic.HasValue ? (appliedItalic.Value != 0 ? "Yes" : "No") : "(unknown)";

            // Full success needs all four writes to succeed and the read-back size, converted to
            // mm, to sit within CwSightEpsilonFt of AiTagLabelSizeMm. The comparison is against
            // that fixed target, not against src.SizeFt.
            if (okFont && okSize && okBold && okItalic && applied.HasValue
                && Math.Abs(applied.Value * MmPerFoot - AiTagLabelSizeMm) <= CwSightEpsilonFt)
            {
                result.CwTagTypographyStatus = src.HardFallback
                    ? "Yes (fallback Arial 1.8mm)"
                    : "Yes (TextElement type " + src.SourceTypeName + ")";
            }
            else
            {
                // Otherwise the status is partial. If the size was written, it lists the applied
                // size, provenance and source type name; if not, it names the TEXT_SIZE failure.
                result.CwTagTypographyStatus = okSize
                    ? "Partial: size applied mm=" + result.CwTagAppliedSizeMm + " source=" + src.Provenance + " typeName=" + src.SourceTypeName
                    : "Partial: failed to apply TEXT_SIZE to AI_CW_TAG_TYPEMARK";
            }
            // The type is returned even with a partial status, so callers can still place labels
            // with it.
            return type;
        }

        /// <summary>
        /// Inclusive range in mm: 1.0 and 5.0 pass, 0.9 and 5.1 fail. Sizes read in feet are
        /// multiplied by MmPerFoot before this test.
        /// </summary>
        private static bool IsSaneAnnotationSizeMm(double sizeMm)
        {
            return sizeMm >= 1.0 && sizeMm <= 5.0;
        }

        /// <summary>
        /// Finds label typography by probing the window tag family file and then the door tag file.
        /// It falls back to fixed Arial values when neither gives a font and a sane size. Never
        /// returns null; ProbeNote lists any of font, size, bold or italic still unknown at the
        /// end.
        /// </summary>
        private static TypographySource ResolveAiDoorWindowTagTypography(Document doc)
        {
            var info = new TypographySource();
            // With no document nothing can be opened, so the result is the hard fallback, flagged
            // as a failed probe.
            if (doc == null)
            {
                info.ProbeFailed = true;
                info.ProbeNote = "document null";
                ApplyHardFallbackTypography(info);
                return info;
            }

            string fullPath, src, fullPath2, src2;
            // Both paths are resolved up front; an empty or non-existent path simply skips that
            // file.
            string windowTag = PluginLibraryManager.ResolveResourcePath("Tags", "GalroLia_WindowTag_TypeMark.rfa", out fullPath, out src);
            string doorTag = PluginLibraryManager.ResolveResourcePath("Tags", "GalroLia_DoorTag_TypeMark.rfa", out fullPath2, out src2);

            bool portableOk = false;
            if (!string.IsNullOrEmpty(windowTag) && System.IO.File.Exists(windowTag))
            {
                // SourceFamilyPath is set before the read, so it names the file tried even when
                // reading fails.
                info.SourceFamilyPath = "GalroLia_WindowTag_TypeMark";
                portableOk = TryReadTypographyFromPortableTagRfa(doc, windowTag, info);
            }
            // The door tag is only tried when the window tag did not succeed; trying it replaces
            // SourceFamilyPath.
            if (!portableOk && !string.IsNullOrEmpty(doorTag) && System.IO.File.Exists(doorTag))
            {
                info.SourceFamilyPath = "GalroLia_DoorTag_TypeMark";
                portableOk = TryReadTypographyFromPortableTagRfa(doc, doorTag, info);
            }
            // A read can succeed yet leave gaps: a missing font or size, or a size outside 1 to 5
            // mm, discards it in favour of the fallback. Bold and italic may still be unknown
            // after a successful read, which the note below reports.
            if (!portableOk || string.IsNullOrEmpty(info.FontName) || !info.SizeFt.HasValue
                || !IsSaneAnnotationSizeMm(info.SizeFt.Value * MmPerFoot))
            {
                ApplyHardFallbackTypography(info);
            }

            // Built after any fallback, which sets all four values, so after a fallback the note
            // is "(none)". Only a missing font sets ProbeFailed here.
            var parts = new List<string>();
            if (string.IsNullOrEmpty(info.FontName)) { parts.Add("font"); info.ProbeFailed = true; }
            if (!info.SizeFt.HasValue) parts.Add("text size");
            if (!info.Bold.HasValue) parts.Add("bold");
            if (!info.Italic.HasValue) parts.Add("italic");
            info.ProbeNote = parts.Count == 0 ? "(none)" : string.Join(", ", parts.ToArray());
            return info;
        }

        /// <summary>
        /// Overwrites font, size, bold and italic with the fixed label values and marks the result
        /// as fallback. A source type name already read is kept; only an empty one becomes
        /// "(fallback)". A null info is ignored.
        /// </summary>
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
        /// Fills only the fields of info that are still empty, so calling it for several elements
        /// keeps the first value found for each. A size of zero or less is ignored, and bold and
        /// italic are true for any non-zero integer.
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
        /// Opens the family file at path, picks the text type that best matches the label size,
        /// copies it into info and returns true. False means nothing usable was found or opening
        /// failed, and the family document is closed without saving either way. Pass 1 reads the
        /// types of placed text elements; pass 2 reads the family's text types directly, and runs
        /// only if pass 1 found no sane size.
        /// </summary>
        private static bool TryReadTypographyFromPortableTagRfa(Document hostDoc, string path, TypographySource info)
        {
            if (hostDoc == null || info == null || string.IsNullOrEmpty(path)) return false;
            if (!System.IO.File.Exists(path)) return false;
            // The file name is recorded before opening, so it stays on info even when the read
            // fails.
            info.SourcePortableTag = System.IO.Path.GetFileName(path);

            Document famDoc = null;
            try
            {
                // The file is opened through the host document's application, and it must be a
                // family document or the read fails.
                famDoc = hostDoc.Application.OpenDocumentFile(path);
                if (famDoc == null || !famDoc.IsFamilyDocument) return false;

                // Pass 1 looks at placed text elements and reads typography from each one's type,
                // not from the element itself.
                var allTextElems = new FilteredElementCollector(famDoc)
                    .OfClass(typeof(TextElement))
                    .WhereElementIsNotElementType()
                    .ToElements();
                TypographySource best = null;
                for (int i = 0; i < allTextElems.Count; i++)
                {
                    var te = allTextElems[i] as TextElement;
                    if (te == null) continue;
                    Element teType = famDoc.GetElement(te.GetTypeId());
                    if (teType == null) continue;

                    var candidate = new TypographySource();
                    TryReadTypographyFromElementType(teType, candidate);
                    // Candidates without both a size and a font are dropped before ranking.
                    if (!candidate.SizeFt.HasValue || string.IsNullOrEmpty(candidate.FontName)) continue;
                    double mm = candidate.SizeFt.Value * MmPerFoot;
                    // Ids, type name and source fields are set on the candidate so CopyTypography
                    // carries them into info.
                    candidate.SourceTextElementId = GalroLiaElementIdCompat.GetValue(te.Id);
                    candidate.SourceTextNoteTypeId = GalroLiaElementIdCompat.GetValue(teType.Id);
                    candidate.SourceTypeName = teType.Name ?? "";
                    candidate.Provenance = "PortableRFA-TextElement:" + info.SourcePortableTag;
                    candidate.SourcePortableTag = info.SourcePortableTag;
                    candidate.SourceFamilyPath = info.SourceFamilyPath;

                    // Ranking: a sane size beats an insane one. Between sane sizes, a type name
                    // containing "3mm" in any case beats one without it. Otherwise the size closer
                    // to AiTagLabelSizeMm wins, and ties keep the earlier candidate.
                    bool sane = IsSaneAnnotationSizeMm(mm);
                    bool is3mm = candidate.SourceTypeName.IndexOf("3mm", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The first candidate is taken unconditionally, so best can hold an insane
                    // size until a sane one replaces it; an insane candidate never replaces
                    // anything.
                    if (best == null)
                    {
                        best = candidate;
                        continue;
                    }

                    double bestMm = best.SizeFt.Value * MmPerFoot;
                    bool bestSane = IsSaneAnnotationSizeMm(bestMm);
                    bool bestIs3mm = best.SourceTypeName.IndexOf("3mm", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (sane && !bestSane) { best = candidate; continue; }
                    // Example: with a sane best named "Label 2mm" and a sane candidate named "Text
                    // 3mm", the candidate wins, whichever of the two is closer to the target size.
                    if (sane && bestSane && is3mm && !bestIs3mm) { best = candidate; continue; }
                    if (sane && bestSane && is3mm == bestIs3mm)
                    {
                        double currentDist = Math.Abs(mm - AiTagLabelSizeMm);
                        double bestDist = Math.Abs(bestMm - AiTagLabelSizeMm);
                        if (currentDist < bestDist) best = candidate;
                    }
                }

                // Pass 1 only counts when its winner is sane; a best that stayed insane falls
                // through to pass 2.
                if (best != null && IsSaneAnnotationSizeMm(best.SizeFt.Value * MmPerFoot))
                {
                    CopyTypography(best, info);
                    return true;
                }

                // Pass 2: TextElementType / TextNoteType rows whose own TEXT_SIZE is sane
                var typeElems = new FilteredElementCollector(famDoc).WhereElementIsElementType().ToElements();
                // Pass 2 keeps only types of the two text classes that have a font and a sane
                // size, choosing the one closest to AiTagLabelSizeMm, with ties keeping the
                // earlier one.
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
                    // Pass-2 candidates get no text element id or family path, so after copying,
                    // info's source element id is -1 and SourceFamilyPath keeps its earlier value.
                    candidate.Provenance = "PortableRFA-SaneType:" + info.SourcePortableTag;
                    candidate.SourcePortableTag = info.SourcePortableTag;
                    if (bestType == null || Math.Abs(mm - AiTagLabelSizeMm) < Math.Abs(bestType.SizeFt.Value * MmPerFoot - AiTagLabelSizeMm))
                        bestType = candidate;
                }
                if (bestType != null)
                {
                    CopyTypography(bestType, info);
                    // A pass-2 result is flagged HardFallback even though its values came from the
                    // file, so later status text uses the fallback wording.
                    info.HardFallback = true;
                    return true;
                }
                return false;
            }
            catch
            {
                // Any exception while opening or reading gives false; info may already hold
                // SourcePortableTag by then.
                return false;
            }
            finally
            {
                // Closing with false discards any changes, and a failing close is swallowed so it
                // cannot replace the return value.
                if (famDoc != null)
                {
                    try { famDoc.Close(false); } catch { }
                }
            }
        }

        /// <summary>
        /// Copies every typography and source field except ProbeFailed and ProbeNote.
        /// SourceFamilyPath is only overwritten by a non-empty value, so the file label set by the
        /// caller survives when from has none.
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

        /// <summary>
        /// Returns the first text note type whose name equals name exactly, case-sensitive. Returns
        /// null on null input, no match or any exception.
        /// </summary>
        private static TextNoteType FindTextNoteTypeByName(Document doc, string name)
        {
            if (doc == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                var collector = new FilteredElementCollector(doc);
                return collector.OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault(t => t.Name == name);
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes a string parameter. An empty value, a missing or read-only parameter, or an
        /// exception gives false; otherwise the result is that of Parameter.Set.
        /// </summary>
        private static bool TrySetTextNoteTypeParamString(TextNoteType t, BuiltInParameter bip, string value)
        {
            if (t == null || string.IsNullOrEmpty(value)) return false;
            try
            {
                Parameter p = t.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return false;
                return p.Set(value);
            }
            catch { return false; }
        }

        /// <summary>
        /// Same contract as the string setter, for a double. The value is written as given, so
        /// TEXT_SIZE must be passed in feet, as SizeFt is.
        /// </summary>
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

        /// <summary>
        /// Same contract, for an integer; bold and italic flags are passed as 1 or 0.
        /// </summary>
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

        /// <summary>
        /// Like ReadParamString, but gives "(unknown)" instead of null for the diagnostics text.
        /// </summary>
        private static string ReadTextNoteTypeParamString(TextNoteType t, BuiltInParameter bip)
        {
            return ReadParamString(t, bip) ?? "(unknown)";
        }

        /// <summary>
        /// Returns ReadParamDouble's result unchanged; null means no double value could be read.
        /// </summary>
        private static double? ReadTextNoteTypeParamDouble(TextNoteType t, BuiltInParameter bip)
        {
            return ReadParamDouble(t, bip);
        }

        /// <summary>
        /// Returns ReadParamInt's result unchanged; null means no integer value could be read.
        /// </summary>
        private static int? ReadTextNoteTypeParamInt(TextNoteType t, BuiltInParameter bip)
        {
            return ReadParamInt(t, bip);
        }

        /// <summary>
        /// Reads a parameter as text: the stored string when it is non-empty, otherwise the
        /// formatted display value. A null element, a missing parameter or an exception gives null.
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

        /// <summary>
        /// Returns the raw double in internal units, and only for parameters stored as doubles;
        /// anything else, or an exception, gives null.
        /// </summary>
        private static double? ReadParamDouble(Element e, BuiltInParameter bip)
        {
            if (e == null) return null;
            try
            {
                Parameter p = e.get_Parameter(bip);
                if (p == null || p.StorageType != StorageType.Double) return null;
                return p.AsDouble();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the stored integer only for integer-stored parameters; any other storage type, a
        /// missing parameter or an exception gives null.
        /// </summary>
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
        /// Returns a world point from which to start placing an opening tag. It uses the centre of
        /// the element's bounding box in the view, else of its model bounding box, else its
        /// location point. Null when the view or element is null or none of these exists.
        /// </summary>
        private static XYZ GetOpeningTagSeedPoint(View view, Element e)
        {
            if (view == null || e == null) return null;

            BoundingBoxXYZ bb = null;
            // Each get_BoundingBox call is guarded separately, so a failure on the view box still
            // lets the model box be tried.
            try { bb = e.get_BoundingBox(view); } catch { }
            if (bb == null)
            {
                try { bb = e.get_BoundingBox(null); } catch { }
            }

            if (bb == null || bb.Min == null || bb.Max == null)
            {
                // Elements located by a curve rather than a point, such as walls, give null here.
                var lp = e.Location as LocationPoint;
                if (lp == null) return null;
                return lp.Point;
            }

            // The centre is taken in the box's own coordinates and then transformed, which keeps
            // it correct when the box is rotated.
            XYZ center = 0.5 * (bb.Min + bb.Max);
            XYZ worldCenter = (bb.Transform ?? Transform.Identity).OfPoint(center);
            return worldCenter;
        }

        /// <summary>
        /// Pulls a world point 150 mm inside every side of the crop box, working in the crop's own
        /// coordinates; Z, the crop's depth, is kept. Any null input or exception returns the point
        /// unchanged, so the result is null only when the point is null.
        /// </summary>
        private static XYZ ClampPointNearCrop(View view, BoundingBoxXYZ crop, XYZ world)
        {
            if (view == null || crop == null || crop.Transform == null || world == null) return world;
            try
            {
                Transform inv = crop.Transform.Inverse;
                XYZ local = inv.OfPoint(world);
                // Example: with crop X from 0 to 3000 mm, the allowed X range is 150 to 2850 mm. A
                // point at 3100 mm moves to 2850, and one at 1000 mm stays.
                double margin = 150.0 / MmPerFoot;
                double minX = crop.Min.X + margin;
                double maxX = crop.Max.X - margin;
                double minY = crop.Min.Y + margin;
                double maxY = crop.Max.Y - margin;
                // When the crop is narrower than 300 mm the shrunk range is inverted and the outer
                // Max wins, placing the point at Min plus the margin.
                double x2 = Math.Max(minX, Math.Min(maxX, local.X));
                double y2 = Math.Max(minY, Math.Min(maxY, local.Y));
                XYZ localClamped = new XYZ(x2, y2, local.Z);
                // The clamped local point is mapped back with the same transform, so the result is
                // a world point again.
                return crop.Transform.OfPoint(localClamped);
            }
            catch { return world; }
        }

        /// <summary>
        /// True when candidate lies strictly closer than minDistFt to any non-null point in
        /// existing, using 3D distance. A null candidate or list gives false, and an empty list
        /// never blocks. Example: with minDistFt 1.0, a point 0.99 away blocks and one exactly 1.0
        /// away does not.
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

        /// <summary>One physical side's elevation as the run resolves, orients, crops and cleans it.</summary>
        internal class ElevationItem
        {
            /// <summary>
            /// Ids start invalid and strings start empty, so an item that was never resolved reads
            /// as blank rather than null.
            /// </summary>
            public ElementId ViewId = ElementId.InvalidElementId;
            public ElementId MarkerId = ElementId.InvalidElementId;
            public string ViewName = "";
            public string PhysicalKey = "";
            public string CompassRole = "";
            public string Status = "";
            /// <summary>
            /// Vector and point fields start null until the run fills them.
            /// </summary>
            public XYZ TargetOutward;
            public XYZ ActualViewDirection;
            public double Alignment;
            public double AngularErrorDeg;
            /// <summary>
            /// -1 until a marker index is set.
            /// </summary>
            public int MarkerIndex = -1;
            public XYZ MarkerTargetPoint;
            public XYZ MarkerPoint;
            public XYZ ViewOrigin;
            public bool MarkerOutsideCorrectFacade;
            public double MarkerOutsideMm;
            public bool MarkerRepositioned;
            public double MarkerRepositionDistanceMm;
            public bool ReusedExisting;
            public bool HasWalls;
            public bool HasRoofs;
            public bool HasFloors;
            public bool PrincipalGeometryPresent;
            public bool CompleteRoofIncluded;
            public bool IsAIGenerated;
            public bool CreatedPhysicalElevation;
            public bool createReturnedValid;
            public bool hasCreateResult;
            public XYZ MarkerBboxTransform;
            public bool MarkerInstanceOriginUsed;
            public string MarkerInstanceOriginMethod = "";
            public XYZ CreatedMarkerDesiredPoint;
            public bool MarkerLocationExact;
            public bool ForcedInKernel;
            // -1 while the horizontal marker error is not measured.
            public double HorizontalErrorMm = -1.0;
            public bool HasVisibleGeometry;
            public bool HasWallsAtScale;
            public bool HasMassesAtScale;
            public bool Blank;
            public bool Reoriented;
            public double ReorientedRotationDeg;
            public double LocalMinPlanDepthFt;
            public double LocalMaxPlanDepthFt;
            public double RequiredBackClearanceMm;
            public double requestedFarClipMm;
            public double farClipFtApplied;
            public bool FarClipActive;
            public double localRoofHighestY;
            public double localCropTopFt;
            public double topBufferMm;
            public double localCropWidthMm;
            public bool usedRetarget;
            public double cropBottomLocal;
            public bool cropRegionHandled;
            public bool IsAnnotationCropActive;
            public CleanupDiagnostics cleanup;

            /// <summary>
            /// The properties below are alternate names for the fields above. A getter reads the
            /// named field, and where a setter exists it writes that same field, so both names
            /// always agree.
            /// </summary>
            public ElementId elevationViewId => ViewId;
            public ElementId markerId => MarkerId;
            public string name => ViewName;
            public string finalViewName => ViewName;
            public string Side { get => PhysicalKey; set => PhysicalKey = value; }
            public string side => PhysicalKey;
            public string CardinalDirectionName { get => CompassRole; set => CompassRole = value; }
            public string outcome => Status;
            public XYZ OutwardNormal { get => TargetOutward; set => TargetOutward = value; }
            public XYZ ExpectedOutwardNormal { get => TargetOutward; set => TargetOutward = value; }
            public XYZ outwardTarget => TargetOutward;
            public XYZ ViewDirectionFlat { get => ActualViewDirection; set => ActualViewDirection = value; }
            public XYZ viewDirection => ActualViewDirection;
            public double OutwardAlignment { get => Alignment; set => Alignment = value; }
            public double alignment => Alignment;
            public double OutwardErrorDeg { get => AngularErrorDeg; set => AngularErrorDeg = value; }
            public double angularError => AngularErrorDeg;
            public int markerIndex => MarkerIndex;
            public XYZ Intended { get => MarkerTargetPoint; set => MarkerTargetPoint = value; }
            public XYZ MarkerDesiredPoint { get => MarkerTargetPoint; set => MarkerTargetPoint = value; }
            /// <summary>
            /// markerPoint reads the target point, not MarkerPoint; MarkerLocation is the alias for
            /// MarkerPoint.
            /// </summary>
            public XYZ markerPoint => MarkerTargetPoint;
            public XYZ MarkerLocation { get => MarkerPoint; set => MarkerPoint = value; }
            public XYZ viewOrigin => ViewOrigin;
            public bool OutsideMarkerCorrectFacade { get => MarkerOutsideCorrectFacade; set => MarkerOutsideCorrectFacade = value; }
            public bool outwardPass => MarkerOutsideCorrectFacade;
            public double MarkerOutsideDistMm { get => MarkerOutsideMm; set => MarkerOutsideMm = value; }
            public bool reused => ReusedExisting;
            public bool hasWalls => HasWalls;
            public bool hasRoofs => HasRoofs;
            public bool hasFloors => HasFloors;
            public bool HasPrincipalGeometry { get => PrincipalGeometryPresent; set => PrincipalGeometryPresent = value; }
            public bool HasPrincipalBuildingGeometry { get => PrincipalGeometryPresent; set => PrincipalGeometryPresent = value; }
            public bool geometryVerified => PrincipalGeometryPresent;
            public bool cropIncludesRoof { get => CompleteRoofIncluded; set => CompleteRoofIncluded = value; }
            public bool roofTopInsideCrop { get => CompleteRoofIncluded; set => CompleteRoofIncluded = value; }
            public bool IsAiView => IsAIGenerated;
            public bool markerCreated => CreatedPhysicalElevation;
            /// <summary>
            /// planCentre reads MarkerBboxTransform, and hasPlanCentre reads
            /// MarkerInstanceOriginUsed.
            /// </summary>
            public XYZ planCentre => MarkerBboxTransform;
            public bool hasPlanCentre => MarkerInstanceOriginUsed;
            public double xyErrorMm => HorizontalErrorMm;
            /// <summary>
            /// Derived from the -1 sentinel, so any measured error, including 0, counts as present.
            /// </summary>
            public bool hasXyError => HorizontalErrorMm >= 0;
            public double minDepth => LocalMinPlanDepthFt;
            public double maxDepth => LocalMaxPlanDepthFt;
            /// <summary>
            /// maxDepthRequired returns RequiredBackClearanceMm unchanged, while minDepth and
            /// maxDepth return the Ft-named fields.
            /// </summary>
            public double maxDepthRequired => RequiredBackClearanceMm;
            public double appliedFarClipFt => farClipFtApplied;
            public double cropTopLocal { get => localCropTopFt; set => localCropTopFt = value; }
            public double projectedWidth { get => localCropWidthMm; set => localCropWidthMm = value; }
        }

        /// <summary>What one run found and did, for the closing dialog and the diagnostics log.</summary>
        internal class ElevationReport
        {
            public string SourcePlanName = "";
            /// <summary>
            /// Lists start empty and non-null, so callers can add to them without checks.
            /// </summary>
            public List<ElevationItem> ElevationWorkItems = new List<ElevationItem>();
            public List<string> Notes = new List<string>();
            public string DiagnosticsPath = "";
            public string CompassSource = "";
            public string SurveyConvention = "";
            public double CompassLocalAngleDegrees;
            public double CompassSurveyAngleDegrees;
            public string CompassNorth = "";
            public string CompassEast = "";
            public string CompassSouth = "";
            public string CompassWest = "";
            public bool CompassStale;
            public string AxisA = "";
            public string AxisB = "";
            public double AxisDot;
            public double AxisAMin;
            public double AxisAMax;
            public double AxisBMin;
            public double AxisBMax;
            public string BuildingCentre = "";
            public int AcceptedElements;
            public bool Near45CompassAssignment;
            public string aPlusDirection = "";
            public string aMinusDirection = "";
            public string bPlusDirection = "";
            public string bMinusDirection = "";
            /// <summary>
            /// Counters start at zero in each new report.
            /// </summary>
            public int ExistingViewsReused;
            public int NewMarkersCreated;
            public int NewViewsCreated;
            public int MarkersRotated;
            public int MarkersRepositioned;
            public int ReplacedViews;
            public int CentralMarkersRemoved;
            public List<string> DeletedViewNames = new List<string>();
            public int PrincipalGeometryPresentCount;
            public int PrincipalGeometryMissingCount;
            public int PrincipalGeometryVerified;
            public int RoofCropsVerified;
            public int CompassRolesAssigned;
            public int CropRoofPointsUsed;
            public int CropRoofElementsUsed;
            public int CropRoofSignalCount;
            public int CropsUpdated;
            public int FarClipsAligned;
            public int updated;
            public int retargetedAttempt;
            public int roofClippedAfterCrop;
            public int cropActivationNonFatal;
            public int DisplayStyleApplied;
            public int DetailLevelApplied;
            public int CategoriesHidden;
            public int GraphicsFailures;
            public int ExceptionCount;
            public int ElevationsCleaned;
            public bool elevationGeometryModified;
            public int cropVerified;
            public int principalPreserved;
            public int groundRegionsCreated;
            public int groundRegionsUpdated;
            public int Failed;
            public bool SourcePlanMarkerHideAttempted;
            public int SourcePlanMarkerCandidates;
            public int SourcePlanMarkersHidden;
            public int SourcePlanMarkerHideFailures;
            // The marker hide pass only ever hides the markers of this run's views.
            public bool ManualMarkersUntouched = true;

            /// <summary>
            /// Aliases of the fields above. Items and items return the same list, and Warnings and
            /// notes return the same notes list, so an addition made through any name is seen by
            /// all.
            /// </summary>
            public List<ElevationItem> Items => ElevationWorkItems;
            public List<ElevationItem> items => ElevationWorkItems;
            public List<string> Warnings => Notes;
            public List<string> notes => Notes;
            public string diagnosticsPath { get => DiagnosticsPath; set => DiagnosticsPath = value; }
            public string elevationDiagnosticsLogPath { get => DiagnosticsPath; set => DiagnosticsPath = value; }
            public string compassSource => CompassSource;
            public string pprName => SurveyConvention;
            public double pprAngleDegrees => CompassSurveyAngleDegrees;
            /// <summary>
            /// The only alias that converts rather than passes through: degrees to radians, so 90
            /// becomes π/2, about 1.5708.
            /// </summary>
            public double pprAngleRadians => CompassSurveyAngleDegrees * Math.PI / 180.0;
            public string nDir => CompassNorth;
            public string eDir => CompassEast;
            public string sDir => CompassSouth;
            public string wDir => CompassWest;
            /// <summary>
            /// Inverse of CompassStale: true only when the compass was not marked stale.
            /// </summary>
            public bool compassHandednessPassed => !CompassStale;
            public string axisAText => AxisA;
            public string axisBText => AxisB;
            public double axisADotB => AxisDot;
            public double minA => AxisAMin;
            public double maxA => AxisAMax;
            public double minB => AxisBMin;
            public double maxB => AxisBMax;
            public string buildingCentreText => BuildingCentre;
            public int acceptedBuildingElements => AcceptedElements;
            /// <summary>
            /// trueNorthRotationCheck and near45Detected both read Near45CompassAssignment.
            /// </summary>
            public bool trueNorthRotationCheck { get => Near45CompassAssignment; set => Near45CompassAssignment = value; }
            public bool near45Detected => Near45CompassAssignment;
            public string posAAssignedCompass => aPlusDirection;
            public string negAAssignedCompass => aMinusDirection;
            public string posBAssignedCompass => bPlusDirection;
            public string negBAssignedCompass => bMinusDirection;
            public int reused => ExistingViewsReused;
            public int MarkersCreated { get => NewMarkersCreated; set => NewMarkersCreated = value; }
            public int created => NewMarkersCreated;
            public int ViewsCreated { get => NewViewsCreated; set => NewViewsCreated = value; }
            public int elevationsCreated => NewViewsCreated;
            public int ReorientedCount { get => MarkersRotated; set => MarkersRotated = value; }
            public int RepositionedCount { get => MarkersRepositioned; set => MarkersRepositioned = value; }
            public int geometryVerified => PrincipalGeometryVerified;
            public int roofCropVerified => RoofCropsVerified;
            public int compassVerified => CompassRolesAssigned;
            public int cleanupViewsProcessed { get => ElevationsCleaned; set => ElevationsCleaned = value; }
            public int skipped => Failed;
            public int AiMarkerIdsConsidered => SourcePlanMarkerCandidates;
            public int AiMarkersHidden => SourcePlanMarkersHidden;
            public int AiMarkersFailedToHide => SourcePlanMarkerHideFailures;
        }

        /// <summary>One facade of the building, its outward normal and where its marker goes.</summary>
        internal class ElevationSideSpec
        {
            public string key = "";
            public XYZ outward;
            public XYZ marker;
            public double facadeCoord;
            public string compassRole = "";
            public string viewName = "";
            public double outwardDotCompass;

            /// <summary>
            /// Read-only aliases: three names return key, two return outward, two return marker.
            /// </summary>
            public string PhysicalKey => key;
            public string Id => key;
            public string SideKey => key;
            public XYZ OutwardNormal => outward;
            public XYZ TargetOutward => outward;
            public XYZ MarkerPoint => marker;
            public XYZ Intended => marker;
            public string Cardinal => compassRole;
            public string ViewName => viewName;
        }

        /// <summary>
        /// The building's two plan axes and its extents along them, measured from the centre of its plan rectangle
        /// at mid height.
        /// </summary>
        internal class BuildingPhysics
        {
            public XYZ aHat;
            public XYZ bHat;
            public XYZ origin;
            public double facadeAMin;
            public double facadeAMax;
            public double facadeBMin;
            public double facadeBMax;
            public double zMin;
            public double zMax;

            /// <summary>
            /// Read-only aliases. Center, Centre, centerPt and MinPt all return origin, and each
            /// Dist name returns the same facade extent as the matching Min or Max name.
            /// </summary>
            public XYZ AxisA => aHat;
            public XYZ A => aHat;
            public XYZ AxisB => bHat;
            public XYZ Inline => bHat;
            public XYZ Center => origin;
            public XYZ Centre => origin;
            public XYZ centerPt => origin;
            public XYZ MinPt => origin;
            public double MinA => facadeAMin;
            public double DistAMinus => facadeAMin;
            public double MaxA => facadeAMax;
            public double DistAPlus => facadeAMax;
            public double MinB => facadeBMin;
            public double DistBMinus => facadeBMin;
            public double MaxB => facadeBMax;
            public double DistBPlus => facadeBMax;
            public double Bottom => zMin;
            public double Top => zMax;
        }

        /// <summary>The world bounding-box corners of the building's elements, its roofs' among them, and its height range.</summary>
        internal class BuildingEnvelope
        {
            public List<XYZ> Points = new List<XYZ>();
            public List<XYZ> RoofPoints = new List<XYZ>();
            /// <summary>
            /// MinZ and MaxZ start at opposite extremes, so an envelope that records no points
            /// keeps MinZ greater than MaxZ.
            /// </summary>
            public double MinZ = double.MaxValue;
            public double MaxZ = double.MinValue;
            public int ElementCount;

            /// <summary>
            /// All corner aliases return the same Points list and so see each other's additions;
            /// roofWorldCorners returns RoofPoints.
            /// </summary>
            public int AcceptedElementCount => ElementCount;
            public List<XYZ> allWorldPoints => Points;
            public List<XYZ> Corners => Points;
            public List<XYZ> corners => Points;
            public List<XYZ> worldCorners => Points;
            public List<XYZ> roofWorldCorners => RoofPoints;
        }

        /// <summary>
        /// What the presentation cleanup of one elevation did: crop, levels and grids, ground graphics, opening tags
        /// and curtain-wall labels.
        /// </summary>
        internal class CleanupDiagnostics
        {
            /// <summary>
            /// Strings start empty, ids at -1 and counts at 0, so unfilled fields print as blank,
            /// -1 or 0.
            /// </summary>
            public string outcome = "";
            public string groundSource = "";
            public string siteDatumName = "";
            public long siteDatumElementId = -1;
            public double siteDatumElevationMm;
            public bool realTopographyExists;
            public bool topographyIgnoredForHorizontal;
            public int distantFloorsIgnored;
            public string cropHorizontalSource = "";
            public double houseLeftLocal;
            public double houseRightLocal;
            public double roofTopYLocal;
            public double groundYLocal;
            public double leftCropMarginMm;
            public double rightCropMarginMm;
            public double topCropMarginMm;
            public double belowGroundMarginMm;
            public bool cropApplied;
            public bool AnnotationCropActivated;
            public bool AnnotationCropControlReadOnly;
            public int sectionCategoriesHidden;
            public int otherReferenceHiddenCount;
            public bool caseworkHidden;
            public int LevelsCleaned;
            public int HelperLevelsHidden;
            public int LevelsStretchToCrop;
            public int LevelsViewSpecificConversions;
            public List<string> LevelStretchSummaryLines = new List<string>();
            public int GridsCleaned;
            public int GridsHidden;
            public int GridsShortenedToHouse;
            public double CalculatedSiteGroundLevelMm;
            public double FinalGroundLineVerticalMm;
            public bool ExistingGroundLineDeleted;
            public string EarthPatternName = "";
            public long EarthPatternElementId = -1;
            public bool EarthPatternUsedDrafting;
            public bool GroundPseudoTopLineCreated;
            public bool GroundRegionCreated;
            public bool GroundRegionExtentRegenerated;
            public bool GroundTopLineCreatedInView;
            public bool siteGroundTopLineCreated;
            public string detailLineStyleUsed = "";
            public string debugResolvedLineStyle = "";
            public long groundTopLineId = -1;
            public double groundTopLineLocalY;
            public double groundTopLineLeftRightLine;
            public double groundTopLineRightRightLine;
            public bool groundTopLineMatchesExpectedCrop;
            public bool elevationOpeningTagsTargeted;
            public bool windowTaggingEnabled;
            public string openingTagTypeUsed = "";
            public string doorTagFamilyUsed = "";
            public string warnings = "";
            public int accessibleDoorsCollected;
            public int accessibleDoorsEligible;
            public int accessibleDoorTagsBlocked;
            public int elevationDoorRejectWrongOrientationCount;
            public int elevationDoorRejectOccludedCount;
            public int elevationDoorRejectOutsideCropCount;
            public int elevationDoorRejectNoHostCount;
            public int elevationDoorTagsCreatedCount;
            public int doorTagDuplicateReplacedCount;
            public int windowsCollected;
            public int windowsTaggable;
            public int windowTagsBlocked;
            public int windowRejectWrongOrientationCount;
            public int windowRejectOccludedCount;
            public int windowRejectOutsideCropCount;
            public int windowRejectNoHostCount;
            public int openingTagTaggedCount;
            public int windowTagDuplicateReplacedCount;
            public int openingTagTagReusedCount;
            public int openingTagClearanceNudgesApplied;
            public bool fallbackLegacyTagUsed;
            public int CurtainWallsFound;
            public int CurtainWallsEvaluated;
            public int curtainWallsOrientationNormal;
            public int EmbeddedCurtainWalls;
            public int embeddedCurtainWallRejectedCount;
            public int CurtainWallsLabelled;
            public int CurtainWallsRejected;
            public int CurtainWallsHiddenByBasicWall;
            public int CurtainWallsHiddenByCurtainAssembly;
            public int CurtainWallsRejectedOther;
            public int CurtainWallsSkippedNoCode;
            public int CurtainWallLabelsCreated;
            public int CurtainWallLabelsReused;
            public int CurtainWallLabelsRemoved;
            public int HostExemptionsApplied;
            public string CurtainWallTrace = "";
            /// <summary>
            /// The code groups and diagnostics collections start empty and non-null.
            /// </summary>
            public Dictionary<string, List<long>> CurtainWallCodeGroups = new Dictionary<string, List<long>>();
            public List<string> CurtainWallDiagnostics = new List<string>();
            /// <summary>
            /// The CwTagSource fields hold what GetOrCreateAiCwTagTextType resolved, and the
            /// CwTagApplied fields what it read back from the type. Values it could not get are
            /// written as "(unavailable)" or "(unknown)".
            /// </summary>
            public string CwTagSourceFamily = "";
            public string CwTagSourcePortableTag = "";
            public long CwTagSourceTextElementId = -1;
            public long CwTagSourceTypeId = -1;
            public string CwTagSourceTypeName = "";
            public string CwTagSourceFont = "";
            public string CwTagSourceSizeFt = "";
            public string CwTagSourceSizeMm = "";
            public string CwTagSourceBold = "";
            public string CwTagSourceItalic = "";
            public bool CwTagHardFallback;
            public bool CwTagProbeFailed;
            public string CwTagProbeNote = "";
            public string CwTagAppliedTypeName = "";
            public string CwTagAppliedFont = "";
            public string CwTagAppliedSizeMm = "";
            public string CwTagAppliedBold = "";
            public string CwTagAppliedItalic = "";
            public string CwTagTypographyStatus = "";
            public bool principalGeometryPreserved;

            /// <summary>
            /// Read-only aliases except GroundTopLineElementId, which also writes groundTopLineId.
            /// Several read a field whose name is worded differently; for example,
            /// groundRegionUpdated reads ExistingGroundLineDeleted.
            /// </summary>
            public bool annotationCropHandled => AnnotationCropActivated;
            public bool annotationCropTemplateManaged => AnnotationCropControlReadOnly;
            public int levelsVisibleCount => LevelsCleaned;
            public int helperLevelsHiddenCount => HelperLevelsHidden;
            public int levelsShortenedCount => LevelsStretchToCrop;
            public int levelsConvertedViewSpecific => LevelsViewSpecificConversions;
            public List<string> levelVisibilityTrace => LevelStretchSummaryLines;
            public int gridsVisibleCount => GridsCleaned;
            public int gridsHiddenOutsideCrop => GridsHidden;
            public int gridsShortenedCount => GridsShortenedToHouse;
            public double groundTopElevationMm => CalculatedSiteGroundLevelMm;
            public string earthPatternName => EarthPatternName;
            public long earthPatternId => EarthPatternElementId;
            public bool earthPatternIsDrafting => EarthPatternUsedDrafting;
            public bool regionBoundariesInvisible => GroundPseudoTopLineCreated;
            public bool groundRegionCreated => GroundRegionCreated;
            public bool groundRegionUpdated => ExistingGroundLineDeleted;
            public bool GroundLineCreated => siteGroundTopLineCreated;
            public bool topLineCreated => siteGroundTopLineCreated;
            public string topLineStyleResolved => detailLineStyleUsed;
            public string topDetailCurveStyle => debugResolvedLineStyle;
            public bool topLineCropEdgeToEdge => groundTopLineMatchesExpectedCrop;
            public long topDetailCurveId => groundTopLineId;
            public long GroundTopLineElementId { get => groundTopLineId; set => groundTopLineId = value; }
            public double topDetailCurveYLocal => groundTopLineLocalY;
            public double topDetailCurveUMin => groundTopLineLeftRightLine;
            public double topDetailCurveUMax => groundTopLineRightRightLine;
            public bool topLineCreatedAfterRegion => GroundRegionExtentRegenerated;
            public bool topLineExistsAfterCleanup => GroundTopLineCreatedInView;
            public int doorCandidatesFound => accessibleDoorsCollected;
            public int doorExteriorAccepted => accessibleDoorsEligible;
            public int doorRejectedOrientation => elevationDoorRejectWrongOrientationCount;
            public int doorRejectedInteriorOccluded => elevationDoorRejectOccludedCount;
            public int doorRejectedOutsideCrop => elevationDoorRejectOutsideCropCount;
            public int doorRejectedNoHost => elevationDoorRejectNoHostCount;
            public int doorSkippedNoTypeMark => accessibleDoorTagsBlocked;
            public int doorTagsCreated => elevationDoorTagsCreatedCount;
            public int doorLegacyTagsReplaced => doorTagDuplicateReplacedCount;
            public string doorTagTypeUsed => doorTagFamilyUsed;
            public int windowCandidatesFound => windowsCollected;
            public int windowExteriorAccepted => windowsTaggable;
            public int windowRejectedOrientation => windowRejectWrongOrientationCount;
            public int windowRejectedInteriorOccluded => windowRejectOccludedCount;
            public int windowRejectedOutsideCrop => windowRejectOutsideCropCount;
            public int windowRejectedNoHost => windowRejectNoHostCount;
            public int windowSkippedNoTypeMark => windowTagsBlocked;
            public int windowTagsCreated => openingTagTaggedCount;
            public int windowLegacyTagsReplaced => windowTagDuplicateReplacedCount;
            public string windowTagTypeUsed => openingTagTypeUsed;
            public int duplicateTagsSkipped => openingTagTagReusedCount;
            public int tagOverlapsAdjusted => openingTagClearanceNudgesApplied;
            public bool exactAiFamiliesVerified => windowTaggingEnabled;
            public string openingTagNotes => warnings;
            public int curtainWallsFound => CurtainWallsFound;
            public int curtainWallsEmbedded => EmbeddedCurtainWalls;
            public int curtainWallsVisibleExterior => CurtainWallsLabelled;
            public int curtainWallsHiddenInterior => CurtainWallsRejected;
            public int curtainHiddenByBasicWall => CurtainWallsHiddenByBasicWall;
            public int curtainHiddenByCurtainAssembly => CurtainWallsHiddenByCurtainAssembly;
            public int curtainOppositeRearInterior => CurtainWallsRejectedOther;
            public int curtainWallsSkippedNoCode => CurtainWallsSkippedNoCode;
            public int curtainWallsLabelsCreated => CurtainWallLabelsCreated;
            public int curtainWallLabelsReused => CurtainWallLabelsReused;
            public int curtainWallLabelsRemoved => CurtainWallLabelsRemoved;
            public string curtainWallCodeDiagnostics => CurtainWallTrace;
            public Dictionary<string, List<long>> curtainWallCodeRanges => CurtainWallCodeGroups;
            public List<string> curtainWallCandidates => CurtainWallDiagnostics;
            public string curtainWallReferenceTagFamily => CwTagSourceFamily;
            public string curtainWallReferenceTagRfa => CwTagSourcePortableTag;
            public long curtainWallReferenceTextElementId => CwTagSourceTextElementId;
            public long curtainWallReferenceTextTypeId => CwTagSourceTypeId;
            public string curtainWallReferenceTextTypeName => CwTagSourceTypeName;
            public string curtainWallTextFontVerified => CwTagSourceFont;
            public string curtainWallTextSizeFt => CwTagSourceSizeFt;
            public string curtainWallTextSizeVerified => CwTagSourceSizeMm;
            public string curtainWallTextBoldVerified => CwTagSourceBold;
            public string curtainWallTextItalicVerified => CwTagSourceItalic;
            public string curtainWallTextUnavailableValues => CwTagProbeNote;
            public bool curtainWallUsedFallbackFont => CwTagHardFallback;
            public bool curtainWallExactTagFontUnavailable => CwTagProbeFailed;
            public string curtainWallTextTypeName => CwTagAppliedTypeName;
            public string curtainWallTextTypeFont => CwTagAppliedFont;
            public string curtainWallTextTypeSize => CwTagAppliedSizeMm;
            public string curtainWallTextTypeBold => CwTagAppliedBold;
            public string curtainWallTextTypeItalic => CwTagAppliedItalic;
            public string curtainWallTypographyMatch => CwTagTypographyStatus;
        }

        /// <summary>The project's compass in model coordinates: true north and the three directions from it.</summary>
        internal class CompassAxes
        {
            public string source = "";
            public XYZ northDir;
            public XYZ eastDir;
            public XYZ southDir;
            public XYZ westDir;
            public string locationName = "";
            /// <summary>
            /// trueNorthRad and trueNorthDeg are separate fields; no code in this class keeps them
            /// in step.
            /// </summary>
            public double trueNorthRad;
            public double trueNorthDeg;
            public bool handednessValid;

            public string Source => source;
            public string SurveyConventionLabel => locationName;
            /// <summary>
            /// LocalAngleDeg and SurveyAngleDeg both return trueNorthDeg.
            /// </summary>
            public double LocalAngleDeg => trueNorthDeg;
            public double SurveyAngleDeg => trueNorthDeg;
            public XYZ North => northDir;
            public XYZ East => eastDir;
            public XYZ South => southDir;
            public XYZ West => westDir;
            // A frame that fails the handedness check is not to be trusted.
            public bool Stale => !handednessValid;
        }

        /// <summary>The building's roofs found for the crop height, with what was rejected on the way.</summary>
        internal class BuildingRoofCatalog
        {
            public int rawCandidates;
            public int rejectedBbox;
            public int rejectedOutside;
            public int plausible;
            public List<RoofBase> rooves = new List<RoofBase>();
            public List<XYZ> cornersWorld = new List<XYZ>();

            /// <summary>
            /// roofPoints counts the corner list, usedRoofs returns plausible and roofSignalCount
            /// returns rawCandidates; both lists start empty.
            /// </summary>
            public int roofPoints => cornersWorld.Count;
            public int usedRoofs => plausible;
            public int roofSignalCount => rawCandidates;
        }

        /// <summary>Label typography read from a tag family, or the hard fallback, with where it came from.</summary>
        internal class TypographySource
        {
            /// <summary>
            /// Nullable fields: null means not read yet, which TryReadTypographyFromElementType
            /// relies on to fill each field only once.
            /// </summary>
            public string FontName;
            public double? SizeFt;
            public bool? Bold;
            public bool? Italic;
            /// <summary>
            /// HardFallback is set by the fixed Arial values and also by a pass-2 read from the
            /// family file.
            /// </summary>
            public bool HardFallback;
            public string Provenance;
            public string SourceFamilyPath;
            public string SourcePortableTag;
            /// <summary>
            /// Ids are -1 when no source element or type was recorded.
            /// </summary>
            public long SourceTextElementId = -1;
            public long SourceTextNoteTypeId = -1;
            public string SourceTypeName;
            /// <summary>
            /// ProbeFailed and ProbeNote are not copied by CopyTypography; the resolver sets them
            /// itself.
            /// </summary>
            public bool ProbeFailed;
            public string ProbeNote;
        }

        /// <summary>
        /// Numbered slots of each kind. Flag4 starts true, the strings start empty, and Items and
        /// both text lists start empty and non-null.
        /// </summary>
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

        /// <summary>
        /// Three counts, plus roof and point lists that start empty and non-null.
        /// </summary>
        private class RoofGroup
        {
            public int Count1;
            public int Count2;
            public int Count3;
            public List<RoofBase> Roofs = new List<RoofBase>();
            public List<XYZ> Points = new List<XYZ>();
        }

        /// <summary>
        /// Three points that stay null until set, and six doubles that start at 0.
        /// </summary>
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
