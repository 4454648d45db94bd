/*
 * Lets ONE CLICK choose between the GalroLia Standard title block and a project title block, and
 * turns the choice into a TitleBlockSelection. The Style constants are the values stored in
 * preferences, and the UiLabel constants are dialog text. TryResolveStandardTitleBlock finds the
 * branded Standard type already in the document or has GalroLiaStandardSheetService load it,
 * opening its own transaction only when the caller has none. FillSelectionFromSymbol then copies
 * that symbol's identity and sheet size into the selection.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// ONE CLICK sheet style selector (standard branded vs. project custom title block).
    /// </summary>
    public static class GalroLiaSheetStyleSelection
    {
        /// <summary>
        /// These strings are what Preferences.SheetStyle holds and what the settings file stores.
        /// </summary>
        public const string StyleStandard = "Standard";
        public const string StyleCustom = "Custom";
        public const string UiLabelStandard = "GALROLIA Standard";
        public const string UiLabelCustom = "Custom Title Block";

        public static bool IsStandardStyle(string sheetStyle)
        {
            // Null or empty counts as Standard, so a blank stored style behaves like the default;
            // a value such as "Other" is neither Standard nor Custom.
            return string.IsNullOrEmpty(sheetStyle)
                   || string.Equals(sheetStyle, StyleStandard, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCustomStyle(string sheetStyle)
        {
            return string.Equals(sheetStyle, StyleCustom, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Modal prompt listing both supported sheet styles. Returns false when cancelled.
        /// </summary>
        public static bool TryPromptSheetStyle(out string sheetStyle)
        {
            // Set before the dialog is shown, so a cancelled prompt still leaves Standard in the
            // out value while returning false.
            sheetStyle = StyleStandard;

            TaskDialog dialog = new TaskDialog("GALROLIA Sheeting — Sheet Style");
            dialog.MainInstruction = "Select sheet style for GalroLia sheets";
            dialog.MainContent =
                "GALROLIA Standard uses the built-in 30 × 42 landscape title block "
                + "with integrated branding.\n\n"
                + "Custom Title Block keeps the existing project title-block picker.";
            dialog.CommonButtons = TaskDialogCommonButtons.Cancel;

            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                UiLabelStandard,
                "GALROLIA Standard — 30 x 42 Landscape");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                UiLabelCustom,
                "Choose any loaded title-block type");

            TaskDialogResult result = dialog.Show();
            if (result == TaskDialogResult.CommandLink1)
            {
                sheetStyle = StyleStandard;
                return true;
            }

            if (result == TaskDialogResult.CommandLink2)
            {
                sheetStyle = StyleCustom;
                return true;
            }

            // Cancel, closing the dialog, or any other result returns false.
            return false;
        }

        /// <summary>
        /// Resolve the bundled GalroLia Standard title block, loading it from the DLL-relative
        /// Library when the family is not yet present.
        /// </summary>
        public static bool TryResolveStandardTitleBlock(
            Document doc,
            out FamilySymbol symbol,
            out string failureReason,
            out string diagnostic)
        {
            symbol = null;
            failureReason = null;
            diagnostic = "";

            if (doc == null)
            {
                failureReason = "NoDocument";
                return false;
            }

            // An already-loaded branded type skips the load; if activation fails, the error is
            // ignored and the symbol is still returned.
            FamilySymbol existing = GalroLiaStandardSheetService.TryFindLoadedBrandedTitleBlock(doc);
            if (existing != null)
            {
                symbol = existing;
                if (!symbol.IsActive)
                {
                    try { symbol.Activate(); }
                    catch { /* best-effort */ }
                }

                diagnostic = "StandardTitleBlockAlreadyLoaded=yes";
                return true;
            }

            // Loading a family needs an open transaction; when the caller already holds one (the
            // document is modifiable), the load joins it and this method neither commits nor rolls
            // back.
            bool ownTransaction = !doc.IsModifiable;
            Transaction tx = null;
            try
            {
                if (ownTransaction)
                {
                    tx = new Transaction(doc, "GALROLIA — Load Standard Title Block");
                    tx.Start();
                }

                GalroLiaStandardSheetService.EnsureResult ensured =
                    GalroLiaStandardSheetService.TryEnsureBrandedTitleBlock(doc);
                diagnostic = ensured != null ? (ensured.Diagnostic ?? "") : "";

                if (ensured == null || !ensured.Succeeded || ensured.Symbol == null)
                {
                    failureReason = ensured != null && !string.IsNullOrEmpty(ensured.FailureReason)
                        ? ensured.FailureReason
                        : "StandardTitleBlockResolveFailed";
                    // Only a transaction opened here is rolled back, leaving any caller's
                    // transaction untouched.
                    if (tx != null && tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    return false;
                }

                symbol = ensured.Symbol;
                if (tx != null)
                    tx.Commit();

                return true;
            }
            catch (Exception ex)
            {
                // The exception message follows the colon, so the reason carries the underlying
                // cause.
                failureReason = "StandardTitleBlockLoadException:" + ex.Message;
                if (tx != null && tx.GetStatus() == TransactionStatus.Started)
                {
                    try { tx.RollBack(); }
                    catch { /* best-effort */ }
                }

                return false;
            }
            finally
            {
                // Runs on every path, including early returns and exceptions.
                tx?.Dispose();
            }
        }

        public static void FillSelectionFromSymbol(
            FamilySymbol symbol,
            ArchitecturalSheetEngine.TitleBlockSelection selection,
            bool selectedByUser)
        {
            // Both must be non-null; otherwise the selection is left unchanged.
            if (selection == null || symbol == null) return;

            if (!symbol.IsActive)
            {
                try { symbol.Activate(); }
                catch { /* best-effort */ }
            }

            selection.Symbol = symbol;
            selection.FamilyName = symbol.Family != null ? symbol.Family.Name : "";
            selection.TypeName = symbol.Name ?? "";
            selection.ElementId = symbol.Id;
            selection.SelectedByUser = selectedByUser;
            // Marks the selection as freshly resolved rather than reused from a session cache.
            selection.FromSessionCache = false;

            // These strings are copied into the selection as descriptive text and are not
            // interpreted here.
            selection.UsableAreaMethod =
                "postCreate:titleBlockInstanceBoundingBoxExclusion (sheet outline minus OST_TitleBlocks bbox + pad; legacy L/R/T/B margins only as fallback)";
            selection.TitleBlockPositionMethod =
                "detectFromTitleBlockInstanceBBox — Right/Bottom/Left/Top/Ambiguous (legacy assumedBottomReserveOnly only if detection fails)";

            try
            {
                BoundingBoxXYZ tbBb = symbol.get_BoundingBox(null);
                if (tbBb != null)
                {
                    // The bounding box is in Revit's internal feet, and 304.8 converts feet to
                    // millimetres: a 3.5 ft by 2.5 ft outline gives 1066.8 mm by 762 mm. If no box
                    // is returned, the sizes keep their previous values.
                    selection.SheetWidthMm = Math.Abs(tbBb.Max.X - tbBb.Min.X) * 304.8;
                    selection.SheetHeightMm = Math.Abs(tbBb.Max.Y - tbBb.Min.Y) * 304.8;
                }
            }
            catch
            {
                // best-effort
            }
        }
    }
}
