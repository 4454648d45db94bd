/*
 * Defines the drawing package order for construction sheets and the sheet number scheme
 * CD-<two-digit group>-<semantic tag>-<two-digit index>. The group codes rise in package order,
 * from Site to other legends and schedules. FormatSheetNumber and PrefixForGroup build numbers
 * from a group code and a tag. The prefix matchers and InferGroupFromSheetNumber read a number
 * back into its group, and they also accept shorter CD- and AI- forms. CompareNatural orders sheet
 * numbers so that numeric parts compare by value. GroupNameForCode and the two Append methods
 * write the resulting order as key=value lines in a log.
 */
using System;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Deterministic drawing package order for CD- sheets.
    /// </summary>
    public static class GalroLiaSheetGroupOrder
    {
        /// <summary>
        /// Spaced by ten and printed with two digits, so both the numeric value and the text of the
        /// number follow the package order.
        /// </summary>
        public const int Site = 10;
        public const int FloorPlans = 20;
        public const int Elevations = 30;
        public const int Sections = 40;
        public const int OpeningsPresentation = 50;
        public const int CurtainWallPresentation = 60;
        public const int OtherLegendsSchedules = 70;

        /// <summary>
        /// Tags placed after the group code; OtherLegendsSchedules has no tag here.
        /// </summary>
        public const string SemanticSite = "ST";
        public const string SemanticFloor = "FP";
        public const string SemanticElevation = "EL";
        public const string SemanticSection = "SEC";
        public const string SemanticOpenings = "OP";
        public const string SemanticCurtainWall = "CW";

        /// <summary>
        /// FormatSheetNumber(20, "FP", 3) gives "CD-20-FP-03". An index of 0 or below becomes 1, a
        /// null tag becomes "XX", and an index of 100 prints all three digits.
        /// </summary>
        public static string FormatSheetNumber(int group, string semantic, int index1Based)
        {
            if (index1Based < 1)
            {
                index1Based = 1;
            }

            return "CD-" + group.ToString("00") + "-" + (semantic ?? "XX") + "-" + index1Based.ToString("00");
        }

        /// <summary>
        /// Same text as FormatSheetNumber without the index, so "CD-20-FP-" prefixes every number
        /// built for that group and tag.
        /// </summary>
        public static string PrefixForGroup(int group, string semantic)
        {
            return "CD-" + group.ToString("00") + "-" + (semantic ?? "XX") + "-";
        }

        public static bool SheetNumberMatchesPrefix(string sheetNumber, string primaryPrefix)
        {
            return SheetNumberMatchesAnyPrefix(sheetNumber, primaryPrefix);
        }

        /// <summary>
        /// Ordinal, case-insensitive StartsWith against each prefix in turn. Null or empty prefixes
        /// are skipped, and a null or empty sheet number, or a null array, gives false.
        /// </summary>
        public static bool SheetNumberMatchesAnyPrefix(string sheetNumber, params string[] prefixes)
        {
            if (string.IsNullOrEmpty(sheetNumber) || prefixes == null)
            {
                return false;
            }

            for (int i = 0; i < prefixes.Length; i++)
            {
                string p = prefixes[i];
                if (string.IsNullOrEmpty(p))
                {
                    continue;
                }

                if (sheetNumber.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One sheet's entry in a package listing; the strings default to empty and the id defaults
        /// to invalid, so unset fields never read as null.
        /// </summary>
        public sealed class PackageSheetRow
        {
            public int GroupCode;
            public string GroupName = "";
            public string SheetNumber = "";
            public string SheetName = "";
            public string PrimaryView = "";
            public int OrderWithinGroup;
            public string OrderReason = "";
            public ElementId SheetId = ElementId.InvalidElementId;
        }

        /// <summary>
        /// Digit runs are parsed and compared as numbers, and other characters compare after
        /// ToUpperInvariant. "FP-2" sorts before "FP-10" because 2 &lt; 10 once the prefixes match,
        /// whereas ordinal order would put "10" first. Null inputs count as empty strings.
        /// </summary>
        public static int CompareNatural(string a, string b)
        {
            a = a ?? "";
            b = b ?? "";
            int ia = 0;
            int ib = 0;
            while (ia < a.Length && ib < b.Length)
            {
                if (char.IsDigit(a[ia]) && char.IsDigit(b[ib]))
                {
                    long na = 0;
                    while (ia < a.Length && char.IsDigit(a[ia]))
                    {
                        na = na * 10 + (a[ia] - '0');
                        ia++;
                    }

                    long nb = 0;
                    while (ib < b.Length && char.IsDigit(b[ib]))
                    {
                        nb = nb * 10 + (b[ib] - '0');
                        ib++;
                    }

                    // Equal numeric runs, such as "01" and "1", do not decide the order, so the
                    // scan goes on past them.
                    if (na != nb)
                    {
                        return na < nb ? -1 : 1;
                    }

                    continue;
                }

                char ca = char.ToUpperInvariant(a[ia]);
                char cb = char.ToUpperInvariant(b[ib]);
                if (ca != cb)
                {
                    return ca < cb ? -1 : 1;
                }

                ia++;
                ib++;
            }

            // Reached when one string runs out or all parts matched; the shorter string sorts
            // first. For example, "A1" vs "A01" compares equal numbers and then returns -1 because
            // length 2 < 3.
            return a.Length.CompareTo(b.Length);
        }

        public static void AppendPackageOrderHeader(StringBuilder log)
        {
            if (log == null)
            {
                return;
            }

            log.AppendLine();
            log.AppendLine("DRAWING PACKAGE ORDER");
            log.AppendLine("---------------------");
            log.AppendLine("GroupOrder=Site > FloorPlans > Elevations > Sections > Openings > CurtainWall");
        }

        public static void AppendPackageSheetRow(
            StringBuilder log,
            int sequence,
            string group,
            string sheetNumber,
            string sheetName,
            string primaryView,
            int orderWithinGroup,
            string orderReason)
        {
            if (log == null)
            {
                return;
            }

            log.AppendLine();
            log.AppendLine("Sequence=" + sequence);
            log.AppendLine("Group=" + group);
            log.AppendLine("SheetNumber=" + (sheetNumber ?? ""));
            log.AppendLine("SheetName=" + (sheetName ?? ""));
            log.AppendLine("PrimaryView=" + (primaryView ?? ""));
            log.AppendLine("OrderWithinGroup=" + orderWithinGroup);
            log.AppendLine("OrderReason=" + (orderReason ?? ""));
        }

        /// <summary>
        /// Unknown codes map to "Other", which is not the same name as code 70's
        /// "OtherLegendsSchedules".
        /// </summary>
        public static string GroupNameForCode(int code)
        {
            if (code == Site)
            {
                return "Site";
            }

            if (code == FloorPlans)
            {
                return "FloorPlans";
            }

            if (code == Elevations)
            {
                return "Elevations";
            }

            if (code == Sections)
            {
                return "Sections";
            }

            if (code == OpeningsPresentation)
            {
                return "OpeningsPresentation";
            }

            if (code == CurtainWallPresentation)
            {
                return "CurtainWallPresentation";
            }

            if (code == OtherLegendsSchedules)
            {
                return "OtherLegendsSchedules";
            }

            return "Other";
        }

        /// <summary>Best-effort group inference from the sheet number prefix.</summary>
        public static int InferGroupFromSheetNumber(string sn)
        {
            // The checks run in a fixed order and the first match wins. Anything unmatched,
            // including null or empty input, falls into OtherLegendsSchedules.
            sn = sn ?? "";

            if (SheetNumberMatchesAnyPrefix(sn, "CD-10-ST-", "CD-ST-"))
            {
                return Site;
            }

            if (SheetNumberMatchesAnyPrefix(sn, "CD-20-FP-", "CD-FP-", "AI-FP-"))
            {
                return FloorPlans;
            }

            if (SheetNumberMatchesAnyPrefix(sn, "CD-30-EL-", "CD-EL-", "AI-EL-"))
            {
                return Elevations;
            }

            if (SheetNumberMatchesAnyPrefix(sn, "CD-40-SEC-", "CD-SEC-", "AI-SEC-"))
            {
                return Sections;
            }

            // Openings take the widest set of forms; "cd-dr-01" matches case-insensitively and
            // returns 50.
            if (SheetNumberMatchesAnyPrefix(sn, "CD-50-OP-", "CD-OP-", "CD-DR-", "CD-WN-", "AI-D-", "AI-W-"))
            {
                return OpeningsPresentation;
            }

            if (SheetNumberMatchesAnyPrefix(sn, "CD-60-CW-", "CD-CW-", "AI-CW-"))
            {
                return CurtainWallPresentation;
            }

            return OtherLegendsSchedules;
        }
    }
}
