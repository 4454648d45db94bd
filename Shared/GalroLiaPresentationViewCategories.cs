/*
 * Unhides the Dimensions category on Revit views and reports whether it is visible, either for a
 * single view or for all views whose names share a prefix. The prefix routine calls
 * EnsureDimensionsVisible on each matching view.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Keeps the Dimensions category visible on Click &amp; Draft presentation views.
    /// </summary>
    public static class GalroLiaPresentationViewCategories
    {
        /// <summary>
        /// Returns whether Dimensions is visible after the call, and templates and lookup failures
        /// return false. SetCategoryHidden needs an open transaction; outside one, the exception is
        /// caught and false is returned.
        /// </summary>
        public static bool EnsureDimensionsVisible(Document doc, View view)
        {
            if (doc == null || view == null || view.IsTemplate) return false;
            try
            {
                Category cat = Category.GetCategory(doc, BuiltInCategory.OST_Dimensions);
                if (cat == null) return false;
                // When the view does not allow visibility control for this category, nothing is
                // changed and the current state is reported.
                if (!cat.get_AllowsVisibilityControl(view))
                    return !view.GetCategoryHidden(cat.Id);
                view.SetCategoryHidden(cat.Id, false);
                return !view.GetCategoryHidden(cat.Id);
            }
            catch { return false; }
        }

        /// <summary>
        /// A read-only check; unlike EnsureDimensionsVisible, it does not exclude templates.
        /// </summary>
        public static bool IsDimensionsVisible(Document doc, View view)
        {
            if (doc == null || view == null) return false;
            try
            {
                Category cat = Category.GetCategory(doc, BuiltInCategory.OST_Dimensions);
                if (cat == null) return false;
                return !view.GetCategoryHidden(cat.Id);
            }
            catch { return false; }
        }

        /// <summary>Restores Dimensions on every view whose name starts with prefix (e.g. CD-50-AE-GRID-).</summary>
        public static int EnsureDimensionsVisibleByNamePrefix(Document doc, string namePrefix,
            System.Text.StringBuilder log)
        {
            int changed = 0;
            if (doc == null || string.IsNullOrEmpty(namePrefix)) return 0;
            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v != null && !v.IsTemplate
                    && v.Name != null && v.Name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The count includes views whose Dimensions were already visible, since it counts true
            // results rather than actual changes.
            for (int i = 0; i < views.Count; i++)
            {
                if (EnsureDimensionsVisible(doc, views[i])) changed++;
            }
            if (log != null)
                log.AppendLine("dimensionsCategoryRestoredOnViews=" + changed + " prefix=" + namePrefix);
            return changed;
        }
    }
}
