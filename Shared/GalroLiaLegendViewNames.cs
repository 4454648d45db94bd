/*
 * Recognizes, builds and parses legend view names for doors, windows and curtain walls, where each
 * name is a fixed prefix followed by a sanitized mark. Recognition and code extraction accept
 * every prefix of a kind, compared ignoring case, while the Build methods always write the
 * production prefix. The PreferExisting methods sit between the two: given a callback that reports
 * which view names already exist, they return the first existing candidate, so a rerun reuses a
 * view instead of creating a second one. Every suffix passes through SafeSuffix, so a mark turns
 * into the same text whichever method receives it.
 */
using System;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Stable legend view name prefixes for GalroLia-generated door/window/CW legends.
    /// Backward-compatible marker = start with <see cref="DoorLegacyPrefix"/> or <see cref="DoorProductionPrefix"/>.
    /// </summary>
    public static class GalroLiaLegendViewNames
    {
        public const string DoorLegacyPrefix = "AI_DOOR_LEGEND_";
        public const string DoorProductionPrefix = "CD DOOR - ";

        public const string WindowLegacyPrefix = "AI_WINDOW_LEGEND_";
        public const string WindowProductionPrefix = "CD WINDOW - ";

        /// <summary>
        /// None of the three curtain wall prefixes is the leading part of another, so the order of
        /// the StartsWith checks below does not change which one matches.
        /// </summary>
        public const string CwLegacyPrefix = "AI CW Legend - ";
        public const string CwHistoricalCdPrefix = "CD CW - ";
        public const string CwProductionPrefix = "CW Legend - ";

        public static bool IsDoorLegendViewName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Matching ignores case but not surrounding whitespace, so a name with leading spaces
            // returns false here even though ExtractDoorCode trims before it compares.
            return name.StartsWith(DoorLegacyPrefix, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(DoorProductionPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsWindowLegendViewName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.StartsWith(WindowLegacyPrefix, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(WindowProductionPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null view or an empty name gives false; otherwise this applies the same prefix test as
        /// IsCurtainWallLegendViewName to the view's name.
        /// </summary>
        public static bool IsGalroLiaCurtainWallPresentationView(View view)
        {
            if (view == null || string.IsNullOrEmpty(view.Name))
            {
                return false;
            }

            return IsCurtainWallLegendViewName(view.Name);
        }

        public static bool IsCurtainWallLegendViewName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.StartsWith(CwLegacyPrefix, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(CwHistoricalCdPrefix, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(CwProductionPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: mark "D/01" becomes "CD DOOR - D_01", and a null or empty mark gives "CD DOOR -
        /// X".
        /// </summary>
        public static string BuildDoorLegendViewName(string mark)
        {
            return DoorProductionPrefix + SafeSuffix(mark);
        }

        public static string BuildWindowLegendViewName(string mark)
        {
            return WindowProductionPrefix + SafeSuffix(mark);
        }

        public static string BuildCurtainWallLegendViewName(string mark)
        {
            return CwProductionPrefix + SafeSuffix(mark);
        }

        public static string ExtractDoorCode(string viewName)
        {
            return StripRecognizedPrefix(viewName, DoorLegacyPrefix, DoorProductionPrefix);
        }

        public static string ExtractWindowCode(string viewName)
        {
            return StripRecognizedPrefix(viewName, WindowLegacyPrefix, WindowProductionPrefix);
        }

        /// <summary>
        /// Uses the same steps as StripRecognizedPrefix with three candidate prefixes: trim, strip
        /// the first prefix that matches ignoring case, then trim the rest; an unrecognized name
        /// gives "" rather than the input.
        /// </summary>
        public static string ExtractCurtainWallCode(string viewName)
        {
            if (string.IsNullOrEmpty(viewName))
            {
                return "";
            }

            string n = viewName.Trim();
            if (n.StartsWith(CwLegacyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return n.Substring(CwLegacyPrefix.Length).Trim();
            }

            if (n.StartsWith(CwHistoricalCdPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return n.Substring(CwHistoricalCdPrefix.Length).Trim();
            }

            if (n.StartsWith(CwProductionPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return n.Substring(CwProductionPrefix.Length).Trim();
            }

            return "";
        }

        /// <summary>
        /// The legacy name is tested before the production name, so when both views exist the
        /// legacy one wins. With a null callback or no match, the production name comes back, which
        /// is the same text BuildDoorLegendViewName gives for that mark. Example: mark "D1" with
        /// only "AI_DOOR_LEGEND_D1" present returns that name.
        /// </summary>
        public static string PreferExistingDoorLegendName(Func<string, bool> nameExists, string mark)
        {
            string suffix = SafeSuffix(mark);
            string legacy = DoorLegacyPrefix + suffix;
            string production = DoorProductionPrefix + suffix;
            if (nameExists != null)
            {
                if (nameExists(legacy))
                {
                    return legacy;
                }

                if (nameExists(production))
                {
                    return production;
                }
            }

            return production;
        }

        public static string PreferExistingWindowLegendName(Func<string, bool> nameExists, string mark)
        {
            string suffix = SafeSuffix(mark);
            string legacy = WindowLegacyPrefix + suffix;
            string production = WindowProductionPrefix + suffix;
            if (nameExists != null)
            {
                if (nameExists(legacy))
                {
                    return legacy;
                }

                if (nameExists(production))
                {
                    return production;
                }
            }

            return production;
        }

        /// <summary>
        /// Follows the same rule with a third candidate, checked in this order: legacy, then
        /// CwHistoricalCdPrefix, then production.
        /// </summary>
        public static string PreferExistingCurtainWallLegendName(Func<string, bool> nameExists, string mark)
        {
            string suffix = SafeSuffix(mark);
            string legacy = CwLegacyPrefix + suffix;
            string historical = CwHistoricalCdPrefix + suffix;
            string production = CwProductionPrefix + suffix;
            if (nameExists != null)
            {
                if (nameExists(legacy))
                {
                    return legacy;
                }

                if (nameExists(historical))
                {
                    return historical;
                }

                if (nameExists(production))
                {
                    return production;
                }
            }

            return production;
        }

        /// <summary>
        /// Example: "  cd door - D_01 " is trimmed, matches DoorProductionPrefix ignoring case and
        /// yields "D_01"; "Door D_01" matches neither prefix and yields "".
        /// </summary>
        private static string StripRecognizedPrefix(string viewName, string legacyPrefix, string productionPrefix)
        {
            if (string.IsNullOrEmpty(viewName))
            {
                return "";
            }

            string n = viewName.Trim();
            if (n.StartsWith(legacyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return n.Substring(legacyPrefix.Length).Trim();
            }

            if (n.StartsWith(productionPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return n.Substring(productionPrefix.Length).Trim();
            }

            return "";
        }

        /// <summary>
        /// A null or empty mark gives "X", so a built name always has some suffix; a mark made only
        /// of spaces trims to "" and returns empty.
        /// </summary>
        private static string SafeSuffix(string mark)
        {
            if (string.IsNullOrEmpty(mark))
            {
                return "X";
            }

            char[] chars = mark.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                // Letters and digits as char.IsLetterOrDigit defines them, in any script, are
                // kept, along with hyphen, underscore and space; every other character becomes '_'
                // one for one, so the length is unchanged. Example: "W.2/A" becomes "W_2_A".
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ')
                {
                    continue;
                }

                chars[i] = '_';
            }

            return new string(chars).Trim();
        }
    }
}
