/*
 * Sorts Revit "duplicate value" failures by where their Mark values came from, and keeps the
 * result in three static fields that the rest of the run reads. The usual order is Reset, then
 * IsDuplicateMarkFailure to pick out the failure, then AnalyzeAndRecord with that failure's
 * element ids. An element counts as GalroLia-made only if it is a curtain wall whose Mark is an
 * integer equal to its panel count. Every other element counts against GalroLia. The fields are
 * static and shared, so each AnalyzeAndRecord call overwrites the previous result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Identifies Revit API "duplicate Mark" failures and logs diagnostics.
    /// </summary>
    public static class GalroLiaDuplicateMarkAudit
    {
        /// <summary>
        /// Compared, ignoring case, against the failure id's GUID text. This is the second test,
        /// used when the built-in id comparison fails or throws.
        /// </summary>
        public const string DuplicateMarkFailureGuid = "6e1efefe-c8e0-483d-8482-150b9f1da21a";

        /// <summary>
        /// Origin classification for duplicate Mark failures during GalroLia.
        /// Values: Unknown, GalroLia, PreExistingModel, Mixed.
        /// </summary>
        public static string DuplicateMarkOrigin = "Unknown";

        /// <summary>
        /// Full text block of the last analyzed duplicate Mark failure.
        /// Empty when no duplicate Mark failure was analyzed.
        /// </summary>
        public static string LastAuditBlock = "";

        /// <summary>
        /// False only when every analyzed element is attributable to GalroLia
        /// (otherwise the user must still be warned).
        /// </summary>
        public static bool UserActionable = true;

        public static void Reset()
        {
            DuplicateMarkOrigin = "Unknown";
            LastAuditBlock = "";
            UserActionable = true;
        }

        public static bool IsDuplicateMarkFailure(FailureDefinitionId id, string description)
        {
            try
            {
                // Reading the built-in failure id sits inside try so that an exception falls
                // through to the GUID and text checks instead of escaping.
                if (id != null && BuiltInFailures.GeneralFailures.DuplicateValue != null)
                {
                    if (id == BuiltInFailures.GeneralFailures.DuplicateValue)
                        return true;
                }
            }
            catch { }
            if (id != null)
            {
                if (string.Equals(id.Guid.ToString(), DuplicateMarkFailureGuid, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // The last fallback is a substring test on the description. Both words must appear, in
            // any case and anywhere, so "duplicate Type Mark values" also matches, and a null
            // description gives false.
            string d = description ?? "";
            if (d.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0 &&
                d.IndexOf("Mark", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        public static void AnalyzeAndRecord(Document doc, IList<ElementId> failingIds, string description)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("GALROLIA DUPLICATE MARK AUDIT");
            sb.AppendLine("--------------------------------");
            // These two header lines are written for every analysis, even when the failure was
            // matched only by its description.
            sb.AppendLine("FailureDefinition=BuiltInFailures.GeneralFailures.DuplicateValue");
            sb.AppendLine("FailureGuid=" + DuplicateMarkFailureGuid);
            sb.AppendLine("Description=" + description);

            int galroLiaCount = 0;
            int otherCount = 0;
            int analyzed = 0;

            if (failingIds != null && doc != null)
            {
                for (int i = 0; i < failingIds.Count; i++)
                {
                    ElementId eid = failingIds[i];
                    // Invalid, null or deleted ids are skipped and are not counted in analyzed, so
                    // a list made only of such ids ends as Unknown.
                    if (eid == null || eid == ElementId.InvalidElementId)
                        continue;
                    Element el = doc.GetElement(eid);
                    if (el == null)
                        continue;
                    analyzed++;

                    string catName = el.Category != null ? (el.Category.Name ?? "") : "";
                    string famName = "";
                    string typeName = "";
                    Wall w = el as Wall;
                    if (w != null && w.WallType != null)
                    {
                        famName = w.WallType.FamilyName ?? "";
                        typeName = w.WallType.Name ?? "";
                    }
                    else
                    {
                        FamilyInstance fi = el as FamilyInstance;
                        if (fi != null && fi.Symbol != null)
                        {
                            famName = fi.Symbol.Family != null ? (fi.Symbol.Family.Name ?? "") : "";
                            typeName = fi.Symbol.Name ?? "";
                        }
                    }

                    // Missing or non-string Mark values read as "", which never parses, so such
                    // curtain walls are counted as other.
                    string mark = GetStringParam(el, BuiltInParameter.ALL_MODEL_MARK);
                    string typeMark = "";
                    ElementType et = doc.GetElement(el.GetTypeId()) as ElementType;
                    if (et != null)
                        typeMark = GetStringParam(et, BuiltInParameter.ALL_MODEL_TYPE_MARK);

                    bool isCurtainWall = w != null && w.WallType != null &&
                        w.WallType.Kind == WallKind.Curtain;

                    int panelCount = -1;
                    bool markEqualsPanelCount = false;
                    if (isCurtainWall)
                    {
                        panelCount = GetCurtainPanelCount(w);
                        int parsedMark;
                        // Example: a curtain wall with 12 panels and Mark "12" is counted as
                        // GalroLia, while Mark "12A" or "" is not. If the grid query fails, the
                        // count is -1, and only a Mark of "-1" would then match.
                        if (int.TryParse(mark, out parsedMark) && parsedMark == panelCount)
                            markEqualsPanelCount = true;
                    }

                    // Elements that are not curtain walls always land in otherCount, whatever
                    // their Mark.
                    bool galroLiaModified = isCurtainWall && markEqualsPanelCount;
                    if (galroLiaModified)
                        galroLiaCount++;
                    else
                        otherCount++;

                    sb.AppendLine("ElementId=" + GalroLiaElementIdCompat.GetValue(eid));
                    sb.AppendLine("Category=" + catName);
                    sb.AppendLine("Family=" + famName);
                    sb.AppendLine("Type=" + typeName);
                    sb.AppendLine("Mark=" + mark);
                    sb.AppendLine("TypeMark=" + typeMark);
                    sb.AppendLine("IsCurtainWall=" + (isCurtainWall ? "yes" : "no"));
                    if (isCurtainWall)
                    {
                        sb.AppendLine("PanelCount=" + panelCount);
                        sb.AppendLine("MarkEqualsPanelCount=" + (markEqualsPanelCount ? "yes" : "no"));
                    }
                    sb.AppendLine("GalroLiaModifiedMark=" + (galroLiaModified ? "yes" : "no"));
                    if (galroLiaModified)
                    {
                        sb.AppendLine("GalroLiaMethod=CurtainWallCommand (ALL_MODEL_MARK=PanelCount)");
                        sb.AppendLine("ValueAfter=PanelCount string; CW group code stored in Comments");
                        sb.AppendLine("NecessaryFor=AI Curtain Wall Schedule Mark column (panel count)");
                    }
                    sb.AppendLine();
                }
            }

            // The counts are turned into an origin label. Example: 3 analyzed walls, 2 matching
            // and 1 not, give Mixed and stay actionable. Only the all-matching case clears
            // UserActionable.
            if (analyzed == 0)
            {
                DuplicateMarkOrigin = "Unknown";
                UserActionable = true;
            }
            else if (galroLiaCount > 0 && otherCount == 0)
            {
                DuplicateMarkOrigin = "GalroLia";
                UserActionable = false;
            }
            else if (galroLiaCount > 0 && otherCount > 0)
            {
                DuplicateMarkOrigin = "Mixed";
                UserActionable = true;
            }
            else
            {
                DuplicateMarkOrigin = "PreExistingModel";
                UserActionable = true;
            }

            sb.AppendLine("DuplicateMarkOrigin=" + DuplicateMarkOrigin);
            sb.AppendLine("UserActionable=" + (UserActionable ? "yes" : "no"));
            sb.AppendLine("CurtainWallAttributedCount=" + galroLiaCount);
            sb.AppendLine("OtherElementCount=" + otherCount);

            // TrimEnd removes the blank line that follows the last footer entry.
            LastAuditBlock = sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Null elements, missing parameters, null AsString results and exceptions all turn into
        /// "", so callers never see null.
        /// </summary>
        private static string GetStringParam(Element el, BuiltInParameter bip)
        {
            if (el == null) return "";
            try
            {
                Parameter p = el.get_Parameter(bip);
                if (p == null) return "";
                string s = p.AsString();
                return s ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Counts panels in a curtain wall's CurtainGrid. Returns 0 when the wall
        /// has no grid and -1 when the wall is missing or the grid cannot be queried.
        /// </summary>
        private static int GetCurtainPanelCount(Wall w)
        {
            if (w == null) return -1;
            try
            {
                CurtainGrid grid = w.CurtainGrid;
                if (grid == null) return 0;
                ICollection<ElementId> ids = grid.GetPanelIds();
                // A null id collection counts as zero panels, the same as a wall without a grid.
                return ids == null ? 0 : ids.Count;
            }
            catch { return -1; }
        }
    }
}
