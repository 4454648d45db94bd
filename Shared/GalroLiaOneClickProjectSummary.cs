/*
 * Builds the plain-text project summary shown after a one-click documentation run. Callers fill a
 * Snapshot, using the helpers here for some fields, and then call Build. ListProductionSheets
 * lists "CD-" sheets from the document. BuildAttentionLines and BuildSkippedLines filter and
 * relabel GalroLiaOneClickContext issues into bullet text. FormatRoofTypeForUser turns an internal
 * roof name into display text. Build changes the snapshot's SkippedByDesign list by adding a Site
 * Plan entry when the site plan was not selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    public static class GalroLiaOneClickProjectSummary
    {
        /// <summary>
        /// Every field has a usable default: empty strings, empty lists and zero counts, so a bare
        /// Snapshot still renders a complete report.
        /// </summary>
        public sealed class Snapshot
        {
            public bool Fatal;
            public int RoomsFound;
            public int RoomsDimensioned;
            public int RoomsSkippedByDesign;
            public int CurtainWallPresentations;
            public int ElevationsStyled;
            public int SectionsProcessed;
            public int RoofSectionsProcessed;
            public int SpecNotesUpdated;
            public bool SpecNotesEnabled;
            public bool SitePlanSelected;
            public string ProjectName = "";
            public List<string> FloorPlanNames = new List<string>();
            public string DoorsStatus = "";
            public string WindowsStatus = "";
            public List<string> ElevationNames = new List<string>();
            public string RoofTypeNote = "";
            public string FoundationOption = "";
            /// <summary>
            /// -1 means no count was reported. Build prints the qualifying-walls line only for
            /// values of 0 or more.
            /// </summary>
            public int FoundationQualifiedWalls = -1;
            public string FoundationResult = "";
            public List<string> SheetLines = new List<string>();
            public List<string> SkippedByDesign = new List<string>();
            public List<string> NeedsAttention = new List<string>();
        }

        public static string Build(Snapshot s)
        {
            // A null snapshot is replaced with defaults, giving an "(Untitled)" report made of
            // "None selected", "Not run" and zero-count lines.
            if (s == null)
                s = new Snapshot();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("GALROLIA PROJECT SUMMARY");
            sb.AppendLine(string.IsNullOrEmpty(s.ProjectName) ? "(Untitled)" : s.ProjectName);
            sb.AppendLine();

            bool hasAttention = s.NeedsAttention != null && s.NeedsAttention.Count > 0;
            sb.AppendLine("DOCUMENTATION STATUS");
            // Fatal and attention-only runs print the same status line here. Only the closing line
            // tells them apart.
            if (s.Fatal)
                sb.AppendLine("Completed with items requiring attention");
            else if (hasAttention)
                sb.AppendLine("Completed with items requiring attention");
            else
                sb.AppendLine("Completed successfully");
            sb.AppendLine();

            sb.AppendLine("FLOOR PLANS");
            if (s.FloorPlanNames == null || s.FloorPlanNames.Count == 0)
                sb.AppendLine("- None selected");
            else
            {
                for (int i = 0; i < s.FloorPlanNames.Count; i++)
                    sb.AppendLine("- " + s.FloorPlanNames[i]);
                // Room counts are printed only when at least one floor plan is listed.
                sb.AppendLine("- Rooms found: " + s.RoomsFound);
                sb.AppendLine("- Automatically dimensioned: " + s.RoomsDimensioned);
                if (s.RoomsSkippedByDesign > 0)
                    sb.AppendLine("- Skipped by design: " + s.RoomsSkippedByDesign);
            }
            sb.AppendLine();

            sb.AppendLine("DOORS");
            sb.AppendLine("- " + (string.IsNullOrEmpty(s.DoorsStatus) ? "Not run" : s.DoorsStatus));
            sb.AppendLine();

            sb.AppendLine("WINDOWS");
            sb.AppendLine("- " + (string.IsNullOrEmpty(s.WindowsStatus) ? "Not run" : s.WindowsStatus));
            sb.AppendLine();

            sb.AppendLine("CURTAIN WALLS");
            // Negative counts are shown as 0.
            sb.AppendLine("- Presentations produced: " + Math.Max(0, s.CurtainWallPresentations));
            sb.AppendLine();

            sb.AppendLine("ELEVATIONS");
            if (s.ElevationNames == null || s.ElevationNames.Count == 0)
                sb.AppendLine("- None created");
            else
            {
                for (int i = 0; i < s.ElevationNames.Count; i++)
                    sb.AppendLine("- " + s.ElevationNames[i]);
                sb.AppendLine("- Successfully styled: " + s.ElevationsStyled);
            }
            sb.AppendLine();

            sb.AppendLine("SECTIONS");
            sb.AppendLine("- Architectural sections processed: " + s.SectionsProcessed);
            sb.AppendLine();

            sb.AppendLine("ROOF DOCUMENTATION");
            sb.AppendLine("- Sections processed: " + s.RoofSectionsProcessed);
            if (!string.IsNullOrEmpty(s.RoofTypeNote))
                sb.AppendLine("- " + s.RoofTypeNote);
            sb.AppendLine();

            sb.AppendLine("FOUNDATIONS");
            // An empty foundation option is shown as "Existing".
            sb.AppendLine("- Selected option: " + (string.IsNullOrEmpty(s.FoundationOption) ? "Existing" : s.FoundationOption));
            if (s.FoundationQualifiedWalls >= 0)
                sb.AppendLine("- Qualifying walls processed: " + s.FoundationQualifiedWalls);
            if (!string.IsNullOrEmpty(s.FoundationResult))
                sb.AppendLine("- Result: " + s.FoundationResult);
            sb.AppendLine();

            sb.AppendLine("SPEC NOTES");
            if (!s.SpecNotesEnabled)
                sb.AppendLine("- Not selected");
            else
                sb.AppendLine("- Notes created/updated: " + s.SpecNotesUpdated);
            sb.AppendLine();

            sb.AppendLine("SHEETS CREATED");
            if (s.SheetLines == null || s.SheetLines.Count == 0)
                sb.AppendLine("- None");
            else
            {
                // Sheet lines are written as they are, without a "- " bullet, because
                // ListProductionSheets already formats them.
                for (int i = 0; i < s.SheetLines.Count; i++)
                    sb.AppendLine(s.SheetLines[i]);
            }
            sb.AppendLine();

            // When the snapshot has a list, skipped refers to that same list, so the Site Plan
            // entry is added to the caller's data. AddUnique keeps a second Build call from adding
            // it twice.
            List<string> skipped = s.SkippedByDesign ?? new List<string>();
            if (!s.SitePlanSelected)
                AddUnique(skipped, "Site Plan — not selected");

            if (skipped.Count > 0)
            {
                sb.AppendLine("SKIPPED BY DESIGN");
                for (int i = 0; i < skipped.Count; i++)
                    sb.AppendLine("- " + skipped[i]);
                sb.AppendLine();
            }

            if (hasAttention)
            {
                sb.AppendLine("NEEDS ATTENTION");
                for (int i = 0; i < s.NeedsAttention.Count; i++)
                    sb.AppendLine("- " + s.NeedsAttention[i]);
                sb.AppendLine();
            }

            // The closing line has three cases: clean success, attention items without a fatal
            // error, or fatal.
            if (!s.Fatal && !hasAttention)
                sb.AppendLine("Documentation package completed successfully.");
            else if (!s.Fatal)
                sb.AppendLine("Documentation package completed with items requiring attention.");
            else
                sb.AppendLine("Documentation package did not complete successfully.");

            // Trailing blank lines are removed and exactly one newline is added back.
            return sb.ToString().TrimEnd() + Environment.NewLine;
        }

        public static List<string> ListProductionSheets(Document doc)
        {
            List<string> lines = new List<string>();
            if (doc == null)
                return lines;
            try
            {
                // Only non-template sheets whose number starts with "CD-" in any case are kept.
                // Ordering is by character, so "CD-10" comes before "CD-2". If the query throws,
                // the list stays empty.
                List<ViewSheet> sheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => s != null && !s.IsTemplate && (s.SheetNumber ?? "").StartsWith("CD-", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(s => s.SheetNumber ?? "", StringComparer.OrdinalIgnoreCase)
                    .ToList();
                for (int i = 0; i < sheets.Count; i++)
                {
                    ViewSheet sh = sheets[i];
                    lines.Add(sh.SheetNumber + " — " + sh.Name);
                }
            }
            catch { }
            return lines;
        }

        /// <summary>
        /// Keeps only issues that are neither Skipped nor Info, and drops the DuplicateMarkInternal
        /// module and blank messages. It removes a leading id prefix and adds a display-area
        /// prefix, except for RevitWarning and DuplicateMark issues. Duplicates are removed
        /// ignoring case, keeping the first occurrence.
        /// </summary>
        public static List<string> BuildAttentionLines(IList<GalroLiaOneClickContext.Issue> issues)
        {
            List<string> lines = new List<string>();
            if (issues == null)
                return lines;
            for (int i = 0; i < issues.Count; i++)
            {
                GalroLiaOneClickContext.Issue it = issues[i];
                if (it == null)
                    continue;
                if (it.Severity == GalroLiaOneClickContext.IssueSeverity.Skipped ||
                    it.Severity == GalroLiaOneClickContext.IssueSeverity.Info)
                    continue;
                if (string.Equals(it.Module, "DuplicateMarkInternal", StringComparison.OrdinalIgnoreCase))
                    continue;
                string msg = it.Message ?? "";
                if (string.IsNullOrWhiteSpace(msg))
                    continue;
                msg = StripKnownPhasePrefix(msg);
                string area = "";
                if (!string.IsNullOrEmpty(it.Module) && !string.Equals(it.Module, "RevitWarning", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(it.Module, "DuplicateMark", StringComparison.OrdinalIgnoreCase))
                {
                    string mapped = MapModuleDisplayName(it.Module);
                    if (!string.IsNullOrEmpty(mapped))
                        area = mapped + " — ";
                }
                lines.Add(area + msg);
            }
            return lines.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string StripKnownPhasePrefix(string msg)
        {
            if (string.IsNullOrEmpty(msg))
                return "";
            string t = msg.Trim();
            // Removes a 36-character prefix with hyphens at positions 8, 13, 18 and 23, when it is
            // followed by " — " or " - ". Both separators are three characters long, hence
            // Substring(39). Example: a message made of a 36-character id, then " — Wall failed"
            // becomes "Wall failed". Any other message is only trimmed.
            if (t.Length > 36 && t[8] == '-' && t[13] == '-' && t[18] == '-' && t[23] == '-')
            {
                if (t.IndexOf(" — ", StringComparison.Ordinal) == 36)
                    return t.Substring(39).Trim();
                if (t.IndexOf(" - ", StringComparison.Ordinal) == 36)
                    return t.Substring(39).Trim();
            }
            return t;
        }

        /// <summary>
        /// Known names map to fixed labels. Any other name gets a hyphen where a lowercase letter
        /// is followed by an uppercase one, keeping its capitals, so "ShedDormer" becomes
        /// "Shed-Dormer".
        /// </summary>
        public static string FormatRoofTypeForUser(string internalName)
        {
            if (string.IsNullOrWhiteSpace(internalName))
                return "";
            string t = internalName.Trim();
            if (string.Equals(t, "KingPostGable", StringComparison.OrdinalIgnoreCase))
                return "King-post gable";
            if (string.Equals(t, "Gable", StringComparison.OrdinalIgnoreCase))
                return "Gable";
            if (string.Equals(t, "Hip", StringComparison.OrdinalIgnoreCase))
                return "Hip";
            if (string.Equals(t, "Mono", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "Monopitch", StringComparison.OrdinalIgnoreCase))
                return "Monopitch";
            if (string.Equals(t, "Flat", StringComparison.OrdinalIgnoreCase))
                return "Flat";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                if (i > 0 && char.IsUpper(ch) && char.IsLower(t[i - 1]))
                    sb.Append('-');
                sb.Append(ch);
            }
            return sb.ToString();
        }

        public static List<string> BuildSkippedLines(IList<GalroLiaOneClickContext.Issue> issues, string resultsSkippedText)
        {
            List<string> lines = new List<string>();
            if (issues != null)
            {
                for (int i = 0; i < issues.Count; i++)
                {
                    GalroLiaOneClickContext.Issue it = issues[i];
                    if (it == null || it.Severity != GalroLiaOneClickContext.IssueSeverity.Skipped)
                        continue;
                    string msg = it.Message ?? "";
                    if (string.IsNullOrWhiteSpace(msg))
                        continue;
                    // Messages about irregular rooms or the manual engine are dropped here. That
                    // text is taken instead from resultsSkippedText, where it is reworded.
                    if (msg.IndexOf("irregular room", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    if (msg.IndexOf("manual engine", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    // Unlike the attention lines, every module here, including RevitWarning, gets
                    // its display-area prefix. Only an empty module name gets none.
                    string area = MapModuleDisplayName(it.Module);
                    string pref = string.IsNullOrEmpty(area) ? "" : area + " — ";
                    lines.Add(pref + msg);
                }
            }
            if (!string.IsNullOrEmpty(resultsSkippedText))
            {
                // Lines are split on CR and LF, and an optional "SKIPPED:" tag (8 characters) is
                // removed. Example: "SKIPPED: 3 irregular room(s) (manual engine)" becomes "3
                // rooms with unsupported/irregular geometry".
                string[] raw = resultsSkippedText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < raw.Length; i++)
                {
                    string ln = raw[i].Trim();
                    if (ln.StartsWith("SKIPPED:", StringComparison.OrdinalIgnoreCase))
                        ln = ln.Substring(8).Trim();
                    if (ln.IndexOf("manual engine", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ln = ln.Replace(" irregular room(s) (manual engine)", " rooms with unsupported/irregular geometry");
                        // The second Replace handles the phrase when it begins the line and has no
                        // leading space.
                        ln = ln.Replace("irregular room(s) (manual engine)", "rooms with unsupported/irregular geometry");
                    }
                    // Lines made only of whitespace are empty after Trim and are skipped here.
                    if (!string.IsNullOrEmpty(ln))
                        lines.Add(ln);
                }
            }
            return lines.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string MapModuleDisplayName(string module)
        {
            if (string.IsNullOrEmpty(module))
                return "";
            if (string.Equals(module, "RoofAI", StringComparison.OrdinalIgnoreCase))
                return "Roof Documentation";
            if (string.Equals(module, "SectionAI", StringComparison.OrdinalIgnoreCase))
                return "Sections";
            if (string.Equals(module, "SheetAI", StringComparison.OrdinalIgnoreCase))
                return "Sheeting";
            if (string.Equals(module, "ElevationAI", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(module, "Elevation AI", StringComparison.OrdinalIgnoreCase))
                return "Elevations";
            // Unknown module names are returned unchanged and used as their own display name.
            return module;
        }

        private static void AddUnique(List<string> list, string text)
        {
            // The comparison ignores case, and null lists or empty text are ignored.
            if (list == null || string.IsNullOrEmpty(text))
                return;
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], text, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            list.Add(text);
        }
    }
}
