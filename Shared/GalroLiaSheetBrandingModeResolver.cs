using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Sheet logo strategy resolved from each title-block instance's family/type —
    /// so mixed-currency projects and shared storage do not inherit one project-global mode.
    /// </summary>
    public static class GalroLiaSheetBrandingModeResolver
    {
        public static GalroLiaSheetBrandingMode ResolveForTitleBlock(string familyName, string typeName)
        {
            // Branded is tested before clean, so a family and type matching both rules resolves to
            // the integrated logo.
            if (GalroLiaStandardSheetService.IsGalroLiaStandardBrandedTitleBlock(familyName, typeName))
                return GalroLiaSheetBrandingMode.IntegratedTitleBlock;
            if (GalroLiaStandardSheetService.IsGalroLiaStandardCleanTitleBlock(familyName, typeName))
                return GalroLiaSheetBrandingMode.None;
            // OEM / non-CD title blocks cannot carry family-driven LOGO_LEFT; require explicit per-sheet loose placement
            return GalroLiaSheetBrandingMode.LooseImage;
        }

        /// <summary>
        /// Whether a title block instance expects a per-sheet loose logo image in workbook audit.
        /// OEM and non-standard blocks require explicit per-sheet logo audit; removal-required mode never expects loose logos.
        /// </summary>
        public static bool ExpectsLooseLogoImage(GalroLiaSheetBrandingMode mode)
        {
            // Only LooseImage expects a loose logo; IntegratedTitleBlock and None never do.
            return mode == GalroLiaSheetBrandingMode.LooseImage;
        }
    }

    public enum GalroLiaSheetBrandingMode
    {
        None,
        IntegratedTitleBlock,
        LooseImage
    }
}
