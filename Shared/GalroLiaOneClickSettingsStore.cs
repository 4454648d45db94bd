/*
 * Keeps the ONE CLICK options in a Preferences object and round-trips them through a key=value
 * text file under the user's local application data folder. Save writes every field as one line in
 * a fixed order, with booleans as 1 or 0 and null option strings replaced by their defaults. Load
 * starts from a fresh Preferences and overwrites only the fields whose keys it finds, passing each
 * pair to ApplyLoadedPair. Both methods get the file location from GetPath and swallow I/O errors,
 * so a missing or unreadable file yields the defaults.
 */
using System;
using System.IO;
using System.Text;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Persists ONE CLICK preferences between Revit sessions.
    /// Stored as a simple key=value text file.
    /// </summary>
    public static class GalroLiaOneClickSettingsStore
    {
        /// <summary>
        /// Plain mutable holder; the field initialisers are the values Load returns for any key
        /// absent from the file.
        /// </summary>
        public sealed class Preferences
        {
            /// <summary>
            /// Defaults to off, unlike the documentation toggles below, and on load only "1" or
            /// "true" turn it on.
            /// </summary>
            public bool IncludeSitePlan = false;

            /// <summary>
            /// Sheet title-block style for ONE CLICK sheets.
            /// "Standard" = GALROLIA Standard 30×42 landscape with integrated branding.
            /// "Custom" = use the project title-block picker.
            /// </summary>
            public string SheetStyle = GalroLiaSheetStyleSelection.StyleStandard;

            /// <summary>
            /// Written as-is; a null label concatenates as an empty value, so it reloads as ""
            /// rather than null.
            /// </summary>
            public string TitleBlockLabel = "";

            public string SiteViewName = "";

            /// <summary>
            /// Each of these toggles reloads as false only for the exact value "0"; any other
            /// value, including "", "false" or "no", reloads as true.
            /// </summary>
            public bool ExteriorDimensions = true;
            public bool RoomDimensions = true;
            public bool DoorDocumentation = true;
            public bool WindowDocumentation = true;
            public bool CurtainWallDocumentation = true;
            public bool SectionDetail = true;
            public bool GroundSlabDetail = true;
            public bool SpecNotes = true;

            /// <summary>
            /// Save writes this default when the field is null, but a stored empty value reloads as
            /// "" rather than "Generate"; FoundationOption behaves the same way.
            /// </summary>
            public string RoofOption = "Generate";
            public string FoundationOption = "Existing";
            public string FoundationTypeName = "";
            public bool SiteGround = true;
            public string ElevationStyle = "Standard";
        }

        /// <summary>
        /// Returns the path even when the folder could not be created; the read or write that
        /// follows then fails and is swallowed by its caller.
        /// </summary>
        static string GetPath()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalroLia");
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            }
            catch { /* best-effort */ }

            return Path.Combine(dir, "OneClickPreferences.txt");
        }

        /// <summary>
        /// Splits each line at its first '=' and trims both sides, so " RoofOption = Generate "
        /// gives key "RoofOption" and value "Generate", and "TitleBlockLabel=A=B" keeps "A=B" as
        /// the value.
        /// </summary>
        public static Preferences Load()
        {
            Preferences result = new Preferences();
            string path = GetPath();
            if (!File.Exists(path)) return result;

            try
            {
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrEmpty(line)) continue;
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' (eq is -1) and lines that start with it (eq is 0),
                    // since neither has a key.
                    if (eq <= 0) continue;

                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();

                    // A key repeated later in the file overwrites the earlier value, because each
                    // call assigns unconditionally.
                    ApplyLoadedPair(result, key, val);
                }
            }
            catch { /* keep defaults */ }

            return result;
        }

        /// <summary>
        /// Rewrites the whole file on each call, so fields are never merged with an older copy; a
        /// null argument writes nothing.
        /// </summary>
        public static void Save(Preferences p)
        {
            if (p == null) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("SheetStyle=" + (p.SheetStyle ?? GalroLiaSheetStyleSelection.StyleStandard));
                sb.AppendLine("TitleBlockLabel=" + p.TitleBlockLabel);
                sb.AppendLine("IncludeSitePlan=" + (p.IncludeSitePlan ? "1" : "0"));
                sb.AppendLine("SiteViewName=" + p.SiteViewName);
                sb.AppendLine("ExteriorDimensions=" + (p.ExteriorDimensions ? "1" : "0"));
                sb.AppendLine("RoomDimensions=" + (p.RoomDimensions ? "1" : "0"));
                sb.AppendLine("DoorDocumentation=" + (p.DoorDocumentation ? "1" : "0"));
                sb.AppendLine("WindowDocumentation=" + (p.WindowDocumentation ? "1" : "0"));
                sb.AppendLine("CurtainWallDocumentation=" + (p.CurtainWallDocumentation ? "1" : "0"));
                sb.AppendLine("SectionDetail=" + (p.SectionDetail ? "1" : "0"));
                sb.AppendLine("GroundSlabDetail=" + (p.GroundSlabDetail ? "1" : "0"));
                sb.AppendLine("SpecNotes=" + (p.SpecNotes ? "1" : "0"));
                sb.AppendLine("RoofOption=" + (p.RoofOption ?? "Generate"));
                sb.AppendLine("FoundationOption=" + (p.FoundationOption ?? "Existing"));
                sb.AppendLine("FoundationTypeName=" + p.FoundationTypeName);
                sb.AppendLine("SiteGround=" + (p.SiteGround ? "1" : "0"));
                sb.AppendLine("ElevationStyle=" + (p.ElevationStyle ?? "Standard"));
                // GetPath runs here, so the folder is created on demand just before the write.
                File.WriteAllText(GetPath(), sb.ToString(), Encoding.UTF8);
            }
            catch { /* best-effort only */ }
        }

        /// <summary>
        /// Matches keys case-insensitively and returns after the first match; unrecognised keys
        /// fall through every test and are ignored.
        /// </summary>
        private static void ApplyLoadedPair(Preferences result, string key, string val)
        {
            if (string.Equals(key, "SheetStyle", StringComparison.OrdinalIgnoreCase))
            {
                // An empty stored style falls back to Standard, which is also what Save writes for
                // a null style.
                result.SheetStyle = string.IsNullOrEmpty(val)
                    ? GalroLiaSheetStyleSelection.StyleStandard
                    : val;
                return;
            }

            if (string.Equals(key, "TitleBlockLabel", StringComparison.OrdinalIgnoreCase))
            {
                result.TitleBlockLabel = val;
                return;
            }

            if (string.Equals(key, "IncludeSitePlan", StringComparison.OrdinalIgnoreCase))
            {
                // Accepts only "1" or "true" in any case, unlike the default-on toggles, which
                // treat anything but "0" as true.
                result.IncludeSitePlan = val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
                return;
            }

            if (string.Equals(key, "SiteViewName", StringComparison.OrdinalIgnoreCase))
            {
                result.SiteViewName = val;
                return;
            }

            if (string.Equals(key, "ExteriorDimensions", StringComparison.OrdinalIgnoreCase))
            {
                result.ExteriorDimensions = val != "0";
                return;
            }

            if (string.Equals(key, "RoomDimensions", StringComparison.OrdinalIgnoreCase))
            {
                result.RoomDimensions = val != "0";
                return;
            }

            if (string.Equals(key, "DoorDocumentation", StringComparison.OrdinalIgnoreCase))
            {
                result.DoorDocumentation = val != "0";
                return;
            }

            if (string.Equals(key, "WindowDocumentation", StringComparison.OrdinalIgnoreCase))
            {
                result.WindowDocumentation = val != "0";
                return;
            }

            if (string.Equals(key, "CurtainWallDocumentation", StringComparison.OrdinalIgnoreCase))
            {
                result.CurtainWallDocumentation = val != "0";
                return;
            }

            if (string.Equals(key, "SectionDetail", StringComparison.OrdinalIgnoreCase))
            {
                result.SectionDetail = val != "0";
                return;
            }

            if (string.Equals(key, "GroundSlabDetail", StringComparison.OrdinalIgnoreCase))
            {
                result.GroundSlabDetail = val != "0";
                return;
            }

            if (string.Equals(key, "SpecNotes", StringComparison.OrdinalIgnoreCase))
            {
                result.SpecNotes = val != "0";
                return;
            }

            if (string.Equals(key, "RoofOption", StringComparison.OrdinalIgnoreCase))
            {
                result.RoofOption = val;
                return;
            }

            if (string.Equals(key, "FoundationOption", StringComparison.OrdinalIgnoreCase))
            {
                result.FoundationOption = val;
                return;
            }

            if (string.Equals(key, "FoundationTypeName", StringComparison.OrdinalIgnoreCase))
            {
                result.FoundationTypeName = val;
                return;
            }

            if (string.Equals(key, "SiteGround", StringComparison.OrdinalIgnoreCase))
            {
                result.SiteGround = val != "0";
                return;
            }

            if (string.Equals(key, "ElevationStyle", StringComparison.OrdinalIgnoreCase))
            {
                // An empty value reloads as Standard, so ElevationStyle never comes back empty
                // from the file.
                result.ElevationStyle = string.IsNullOrEmpty(val)
                    ? "Standard"
                    : val;
            }
        }

        /// <summary>
        /// Strict parse that reports whether the text was recognised: "1" or "true" give true and
        /// "0" or "false" give false, both returning true. Null, "", "yes" or " 1" with a leading
        /// space leave result false and return false, because values are not trimmed.
        /// </summary>
        public static bool TryParseBool(string val, out bool result)
        {
            result = false;
            if (string.IsNullOrEmpty(val)) return false;
            if (val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase))
            {
                result = true;
                return true;
            }
            if (val == "0" || string.Equals(val, "false", StringComparison.OrdinalIgnoreCase))
            {
                result = false;
                return true;
            }
            return false;
        }
    }
}
