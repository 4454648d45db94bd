/*
 * Records which Revit views and schedules were produced here by attaching an Extensible Storage
 * entity to the element, and reads those stamps back to find the outputs later. The entity holds
 * four strings: owner, output kind, source command and a UTC timestamp. Both TryRegister overloads
 * and TryRegisterByExactName end in the Element overload, which creates the schema on first use.
 * TryRead, IsGalroLiaOwned and DiscoverAll only look the schema up, so a document that was never
 * stamped reads as having no owned outputs. The two migration routines scan existing views by name
 * or comment tag, stamp matches that lack ownership, and give legacy "AI " elevations a "CD " name
 * with a numeric suffix when that name is taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Ownership registry for GalroLia-created Revit outputs. Uses Revit Extensible Storage
    /// on the produced View element so ownership survives save/reopen and is readable without
    /// guessing from names.
    /// </summary>
    public static class GalroLiaOutputRegistry
    {
        /// <summary>
        /// Value written to the Owner field. TryRead compares it ignoring case, so an entity under
        /// this schema with any other owner is treated as not owned.
        /// </summary>
        public const string OwnerName = "GALROLIA";

        /// <summary>
        /// Schema.Lookup finds stamps in saved documents by this fixed identity. Changing it or the
        /// field names below would make every earlier registration unreadable to TryRead.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("C1C4D4AF-7E21-4B8A-9D55-0A1B2C3D4E5F");
        private const string SchemaName = "GalroLia_OutputOwnership_v1";
        private const string FieldOwner = "Owner";
        private const string FieldOutputKind = "OutputKind";
        private const string FieldSourceCommand = "SourceCommand";
        private const string FieldRegisteredUtc = "RegisteredUtc";

        /// <summary>
        /// Kind strings stored in the OutputKind field. DiscoverByKind and the curtain-wall
        /// migration match them ignoring case.
        /// </summary>
        public static class OutputKind
        {
            public const string DocumentedFloorPlan = "DocumentedFloorPlan";
            public const string EnhancedSection = "EnhancedSection";
            public const string Elevation = "Elevation";
            public const string DoorLegend = "DoorLegend";
            public const string DoorSchedule = "DoorSchedule";
            public const string WindowLegend = "WindowLegend";
            public const string WindowSchedule = "WindowSchedule";
            public const string CurtainWallLegend = "CurtainWallLegend";
            public const string CurtainWallSchedule = "CurtainWallSchedule";
            public const string SitePlanPlotOnly = "SitePlanPlotOnly";
        }

        /// <summary>
        /// Canonical command provenance values written to GalroLia_OutputOwnership_v1.SourceCommand.
        /// Keep distinct from OutputKind: OutputKind is what bucket, SourceCommand is which pipeline (for example V5 Auto vs per-command).
        /// </summary>
        public static class SourceCommand
        {
            public const string FullStackV5Auto = "FullStackV5Auto";
            public const string FullStackV5 = "FullStackV5";
            public const string SectionAI = "SectionAI";
            public const string ElevationAI = "ElevationAI";
            public const string DoorLegendV2 = "DoorLegendV2";
            public const string WindowLegendV2 = "WindowLegendV2";
            public const string CurtainWallPresentation = "CurtainWallPresentation";
            public const string DoorCommand = "DoorCommand";
            public const string WindowCommand = "WindowCommand";
            public const string CurtainWallCommand = "CurtainWallCommand";
            public const string SheetAI = "SheetAI";
        }

        /// <summary>
        /// Flat row returned by discovery. DiscoverAll fills the id, names, kind, source,
        /// OwnershipSource and Element, and leaves AlreadySheeted, ExistingSheetNumber and
        /// DestinationSheet at their defaults.
        /// </summary>
        public sealed class OutputRecord
        {
            public ElementId ElementId = ElementId.InvalidElementId;
            public string ViewName = "";
            public string OutputKind = "";
            public string SourceCommand = "";
            public string OwnershipSource = "";
            public bool AlreadySheeted;
            public string ExistingSheetNumber = "";
            public string DestinationSheet = "";
            public Element Element;
        }

        /// <summary>
        /// Returns the schema Revit already knows under SchemaGuid, or else builds it with four
        /// string fields and public read and write access. Only the write path calls this, so
        /// reading never adds a schema to a document.
        /// </summary>
        public static Schema GetOrCreateSchema()
        {
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            SchemaBuilder b = new SchemaBuilder(SchemaGuid);
            b.SetSchemaName(SchemaName);
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.SetVendorId("RAIP");
            b.AddSimpleField(FieldOwner, typeof(string));
            b.AddSimpleField(FieldOutputKind, typeof(string));
            b.AddSimpleField(FieldSourceCommand, typeof(string));
            b.AddSimpleField(FieldRegisteredUtc, typeof(string));
            return b.Finish();
        }

        /// <summary>Stamp an existing View (or ViewSchedule) as GalroLia-owned.</summary>
        public static bool TryRegister(Document doc, Element element, string outputKind, string sourceCommand, out string failureReason)
        {
            // Null arguments and an empty kind or source are rejected before the schema is
            // touched, so no half-filled entity is ever written.
            failureReason = null;
            if (doc == null || element == null) { failureReason = "nullArgument"; return false; }
            if (string.IsNullOrEmpty(outputKind) || string.IsNullOrEmpty(sourceCommand))
            {
                failureReason = "missingKindOrSource";
                return false;
            }

            try
            {
                Schema schema = GetOrCreateSchema();
                Entity entity = new Entity(schema);
                entity.Set<string>(schema.GetField(FieldOwner), OwnerName);
                entity.Set<string>(schema.GetField(FieldOutputKind), outputKind);
                entity.Set<string>(schema.GetField(FieldSourceCommand), sourceCommand);
                // The timestamp is stored in the ISO 8601 round-trip "o" format in UTC, as text,
                // because every field in the schema is a string.
                entity.Set<string>(schema.GetField(FieldRegisteredUtc), DateTime.UtcNow.ToString("o"));
                // SetEntity replaces any entity of this schema already on the element.
                // Re-registering therefore overwrites kind, source and time instead of adding a
                // second record. The call needs an open transaction. Without one Revit throws, and
                // the exception message is returned as failureReason.
                element.SetEntity(entity);
                return true;
            }
            catch (Exception ex)
            {
                failureReason = ex.Message;
                return false;
            }
        }

        public static bool TryRegister(Document doc, ElementId elementId, string outputKind, string sourceCommand, out string failureReason)
        {
            failureReason = null;
            // An invalid or null id fails here with "invalidId". A valid id whose element no
            // longer exists gives a null element, so it fails in the Element overload with
            // "nullArgument".
            if (doc == null || elementId == null || elementId == ElementId.InvalidElementId) { failureReason = "invalidId"; return false; }
            Element e = doc.GetElement(elementId);
            return TryRegister(doc, e, outputKind, sourceCommand, out failureReason);
        }

        public static bool TryRegisterByExactName(Document doc, string exactName, string outputKind, string sourceCommand, out string failureReason)
        {
            failureReason = null;
            if (doc == null || string.IsNullOrEmpty(exactName)) { failureReason = "invalidName"; return false; }
            // The name match is exact and case-sensitive and skips templates. If several views
            // share the name, the first one the collector returns is the one stamped.
            View v = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(x => x != null && !x.IsTemplate && string.Equals(x.Name, exactName, StringComparison.Ordinal));
            if (v == null) { failureReason = "notFound:" + exactName; return false; }
            return TryRegister(doc, v, outputKind, sourceCommand, out failureReason);
        }

        public static bool TryRead(Element element, out string outputKind, out string sourceCommand)
        {
            outputKind = null;
            sourceCommand = null;
            if (element == null) return false;
            try
            {
                // Only a lookup: when the schema has never been created in the session, the
                // element simply reads as not owned.
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return false;
                Entity entity = element.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return false;

                string owner = entity.Get<string>(schema.GetField(FieldOwner));
                // An entity without the expected owner, or with an empty kind, counts as not owned
                // even though the schema exists.
                if (!string.Equals(owner, OwnerName, StringComparison.OrdinalIgnoreCase)) return false;
                outputKind = entity.Get<string>(schema.GetField(FieldOutputKind));
                sourceCommand = entity.Get<string>(schema.GetField(FieldSourceCommand));
                return !string.IsNullOrEmpty(outputKind);
            }
            catch
            {
                // Any failure while reading counts as not owned, so ownership checks never throw
                // to their callers.
                return false;
            }
        }

        public static bool IsGalroLiaOwned(Element element)
        {
            string k, s;
            return TryRead(element, out k, out s);
        }

        /// <summary>All GalroLia-owned View elements in the document (schedules included).</summary>
        public static List<OutputRecord> DiscoverAll(Document doc)
        {
            List<OutputRecord> outRecords = new List<OutputRecord>();
            if (doc == null) return outRecords;
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema == null) return outRecords;

            // Element types and view templates are excluded. Schedules are views too, so they are
            // included when stamped.
            IList<Element> views = new FilteredElementCollector(doc).OfClass(typeof(View)).WhereElementIsNotElementType().ToElements();
            for (int i = 0; i < views.Count; i++)
            {
                View v = views[i] as View;
                if (v == null || v.IsTemplate) continue;
                string kind, src;
                if (!TryRead(v, out kind, out src)) continue;
                OutputRecord r = new OutputRecord
                {
                    ElementId = v.Id,
                    ViewName = v.Name ?? "",
                    OutputKind = kind ?? "",
                    SourceCommand = src ?? "",
                    OwnershipSource = "ExtensibleStorage",
                    Element = v
                };
                outRecords.Add(r);
            }
            // The result is sorted by kind and then by view name, both ignoring case. For example,
            // "DoorLegend" records come before "Elevation" records whatever order the collector
            // returned them in.
            return outRecords.OrderBy(r => r.OutputKind, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.ViewName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<OutputRecord> DiscoverByKind(Document doc, string outputKind)
        {
            // Filters the sorted list, so the order is kept. A null or empty outputKind matches
            // nothing, because TryRead only accepts stamps with a non-empty kind.
            return DiscoverAll(doc).Where(r => r != null && string.Equals(r.OutputKind, outputKind, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// One-time migration: stamp legacy "AI "-prefixed, existing "CD "-prefixed and comment-tagged elevation views as GalroLia-owned,
        /// and rename legacy "AI " elevations to "CD ". Only elevation name prefixes are matched; unrelated views must not match.
        /// </summary>
        public static int MigrateLegacyElevations(Document doc, out int renamed, out List<string> notes)
        {
            renamed = 0;
            notes = new List<string>();
            if (doc == null) return 0;
            int count = 0;
            IList<Element> views = new FilteredElementCollector(doc).OfClass(typeof(View)).WhereElementIsNotElementType().ToElements();
            for (int i = 0; i < views.Count; i++)
            {
                View v = views[i] as View;
                if (v == null || v.IsTemplate) continue;
                // Only true elevation views are considered. A section named like an elevation is
                // ignored.
                if (v.ViewType != ViewType.Elevation) continue;
                string name = v.Name ?? "";
                bool legacyAi = IsLegacyAiElevationName(name);
                bool alreadyCd = IsCdElevationName(name);
                bool tagged = IsLegacyElevationCommentTag(v);
                // A view qualifies through any of three signals: an "AI <direction> ELEVATION"
                // prefix, a "CD <direction> ELEVATION" prefix, or the exact comment tag.
                if (!legacyAi && !alreadyCd && !tagged)
                    continue;

                string reg;
                // A view that is already owned keeps its existing stamp, even one under another
                // kind. The returned count includes only new stamps, never renames.
                if (!IsGalroLiaOwned(v))
                {
                    if (TryRegister(doc, v, OutputKind.Elevation, SourceCommand.ElevationAI, out reg))
                    {
                        count++;
                        notes.Add("stamped Elevation viewId=" + GalroLiaElementIdCompat.GetValue(v.Id) + " name=" + name);
                    }
                }
                // The rename runs even when the view was already owned or stamping just failed, so
                // the two steps are independent.
                if (legacyAi)
                {
                    // Example: "AI North Elevation" becomes "CD North Elevation". When the
                    // conversion leaves the name unchanged, no rename is attempted.
                    string cd = ToCdElevationName(name);
                    if (!string.Equals(cd, name, StringComparison.Ordinal) && !string.IsNullOrEmpty(cd))
                    {
                        try
                        {
                            // If another view already uses "CD North Elevation", the result is "CD
                            // North Elevation 2", then 3, and so on. Setting Name needs an open
                            // transaction, and a failure is recorded in the notes as
                            // "renameFailed".
                            string unique = UniqueViewName(doc, cd, v.Id);
                            v.Name = unique;
                            renamed++;
                            notes.Add("renamed " + name + " -> " + unique);
                        }
                        catch (Exception ex)
                        {
                            notes.Add("renameFailed " + name + " : " + ex.Message);
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Legacy curtain-wall ViewSections named <c>AI CW Legend - CW1 ...</c> (or <c>CD CW -</c> / <c>CW Legend -</c>) may predate
        /// ownership stamping. Backfill CurtainWallLegend onto existing sections whose code matches a curtain wall in the model,
        /// without deleting user views.
        /// </summary>
        public static int MigrateLegacyCurtainWallLegends(Document doc, out List<string> notes)
        {
            notes = new List<string>();
            if (doc == null) return 0;
            // Curtain-wall marks are collected once per run into a set that ignores case. Each
            // candidate view's parsed code is checked against this set.
            HashSet<string> codes = BuildingCurtainWallTypeCodes(doc);
            int count = 0;
            IList<Element> views = new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).WhereElementIsNotElementType().ToElements();
            for (int i = 0; i < views.Count; i++)
            {
                ViewSection v = views[i] as ViewSection;
                if (v == null || v.IsTemplate) continue;

                string name = v.Name ?? "";
                // The "AI CW Legend - CW" prefix is matched case-sensitively. The "CD CW -" and
                // "CW Legend -" forms ignore case.
                bool tagged = name.StartsWith("AI CW Legend - CW", StringComparison.Ordinal);
                bool legacyName = name.StartsWith("CD CW - CW", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("CD CW -", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("CW Legend -", StringComparison.OrdinalIgnoreCase);
                if (!tagged && !legacyName)
                    continue;

                string code;
                if (tagged)
                {
                    // Trace: "AI CW Legend - CW1 North" loses its 15-character prefix to give "CW1
                    // North". The first-word step below then reduces it to "CW1".
                    code = name.Substring("AI CW Legend - ".Length).Trim();
                }
                else if (name.StartsWith("CD CW -", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "cd cw - CW2 Detail" gives "CW2 Detail" here, and then "CW2".
                    code = name.Substring("CD CW -".Length).Trim();
                }
                else if (name.StartsWith("CW Legend -", StringComparison.OrdinalIgnoreCase))
                {
                    code = name.Substring("CW Legend -".Length).Trim();
                }
                else
                {
                    code = name;
                }

                // Only the first word is kept. A code that is empty or does not start with "CW" is
                // skipped and noted as codeParseFailed.
                int sp = code.IndexOf(' ');
                if (sp > 0)
                    code = code.Substring(0, sp);
                if (string.IsNullOrEmpty(code) || !code.StartsWith("CW", StringComparison.OrdinalIgnoreCase))
                {
                    notes.Add("skipped=" + name + " reason=codeParseFailed");
                    continue;
                }

                // Matching ignores case through the set's comparer. A view whose code matches no
                // curtain-wall mark in the model is left unstamped and noted.
                bool matchesType = codes.Contains(code);
                if (!matchesType)
                {
                    foreach (string c in codes)
                    {
                        if (string.Equals(c, code, StringComparison.OrdinalIgnoreCase))
                        {
                            matchesType = true;
                            code = c;
                            break;
                        }
                    }
                }
                if (!matchesType)
                {
                    notes.Add("skipped=" + name + " reason=noMatchingCurtainWallCode:" + code);
                    continue;
                }

                string ownershipBefore;
                string sourceBefore;
                bool hadEntity = TryRead(v, out ownershipBefore, out sourceBefore);
                // A view already stamped as CurtainWallLegend is only logged. A view owned under
                // any other kind falls through and is overwritten, because SetEntity replaces the
                // entity.
                if (hadEntity && string.Equals(ownershipBefore, OutputKind.CurtainWallLegend, StringComparison.OrdinalIgnoreCase))
                {
                    notes.Add("CW code=" + code + " ViewId=" + GalroLiaElementIdCompat.GetValue(v.Id) + " ViewName=" + name + " ownershipBefore=" + ownershipBefore + " ownershipAfter=" + ownershipBefore + " migrationUsed=no");
                    continue;
                }

                string regReason;
                if (TryRegister(doc, v, OutputKind.CurtainWallLegend, SourceCommand.CurtainWallCommand, out regReason))
                {
                    count++;
                    // The note records the kind before and after, with "(none)" when the view had
                    // no readable stamp.
                    notes.Add("CW code=" + code + " ViewId=" + GalroLiaElementIdCompat.GetValue(v.Id) + " ViewName=" + name + " ownershipBefore=" + (hadEntity ? ownershipBefore : "(none)") + " ownershipAfter=" + OutputKind.CurtainWallLegend + " migrationUsed=yes");
                }
                else
                {
                    notes.Add("failed=" + name + " reason=" + regReason);
                }
            }
            return count;
        }

        /// <summary>
        /// Collects trimmed Mark values of curtain-wall instances whose mark starts with "CW",
        /// ignoring case. Walls with an empty mark or any other mark are ignored.
        /// </summary>
        private static HashSet<string> BuildingCurtainWallTypeCodes(Document d)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IList<Element> walls = new FilteredElementCollector(d).OfClass(typeof(Wall)).WhereElementIsNotElementType().ToElements();
            for (int i = 0; i < walls.Count; i++)
            {
                Wall w = walls[i] as Wall;
                if (w == null || w.WallType == null || w.WallType.Kind != WallKind.Curtain) continue;
                Parameter p = w.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                string code = p != null ? p.AsString() : null;
                if (string.IsNullOrEmpty(code) || !code.StartsWith("CW", StringComparison.OrdinalIgnoreCase)) continue;
                set.Add(code.Trim());
            }
            return set;
        }

        /// <summary>
        /// This is a prefix test that ignores case and covers eight direction words. "AI North
        /// Elevation 2" matches, while "AI Elevation North" and "AI Section A" do not.
        /// </summary>
        public static bool IsLegacyAiElevationName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string up = name.ToUpperInvariant();
            return up.StartsWith("AI NORTH ELEVATION") || up.StartsWith("AI SOUTH ELEVATION")
                || up.StartsWith("AI EAST ELEVATION") || up.StartsWith("AI WEST ELEVATION")
                || up.StartsWith("AI FRONT ELEVATION") || up.StartsWith("AI REAR ELEVATION")
                || up.StartsWith("AI LEFT ELEVATION") || up.StartsWith("AI RIGHT ELEVATION");
        }

        /// <summary>
        /// Same eight direction prefixes as the legacy test, but with "CD ". It lets views that
        /// already carry the new name still be stamped.
        /// </summary>
        public static bool IsCdElevationName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string up = name.ToUpperInvariant();
            return up.StartsWith("CD NORTH ELEVATION") || up.StartsWith("CD SOUTH ELEVATION")
                || up.StartsWith("CD EAST ELEVATION") || up.StartsWith("CD WEST ELEVATION")
                || up.StartsWith("CD FRONT ELEVATION") || up.StartsWith("CD REAR ELEVATION")
                || up.StartsWith("CD LEFT ELEVATION") || up.StartsWith("CD RIGHT ELEVATION");
        }

        /// <summary>
        /// Replaces only a leading "AI " in any case with "CD ". For example, "ai East Elevation"
        /// becomes "CD East Elevation", and any other name comes back unchanged.
        /// </summary>
        public static string ToCdElevationName(string legacyOrCdName)
        {
            if (string.IsNullOrEmpty(legacyOrCdName)) return legacyOrCdName;
            if (legacyOrCdName.StartsWith("AI ", StringComparison.OrdinalIgnoreCase))
                return "CD " + legacyOrCdName.Substring(3);
            return legacyOrCdName;
        }

        /// <summary>
        /// Matches only when the whole instance comment equals "AI_EXTERIOR_ELEVATION", ignoring
        /// case. A missing parameter or a read error gives false.
        /// </summary>
        public static bool IsLegacyElevationCommentTag(Element e)
        {
            if (e == null) return false;
            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p == null) return false;
                string comment = p.AsString() ?? "";
                return string.Equals(comment, "AI_EXTERIOR_ELEVATION", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gathers every view name, templates included and compared ignoring case, then appends "
        /// 2", " 3" and so on until the name is free.
        /// </summary>
        private static string UniqueViewName(Document d, string desired, ElementId except)
        {
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IList<Element> views = new FilteredElementCollector(d).OfClass(typeof(View)).ToElements();
            for (int i = 0; i < views.Count; i++)
            {
                View v = views[i] as View;
                if (v == null || v.Name == null) continue;
                // The view being renamed is left out of the set, so a name that differs only in
                // case from its own current name is returned unchanged.
                if (except != null && GalroLiaElementIdCompat.GetValue(v.Id) == GalroLiaElementIdCompat.GetValue(except)) continue;
                used.Add(v.Name);
            }
            if (!used.Contains(desired)) return desired;
            int n = 2;
            string c = desired + " " + n.ToString();
            while (used.Contains(c))
            {
                n++;
                c = desired + " " + n.ToString();
            }
            return c;
        }
    }
}
