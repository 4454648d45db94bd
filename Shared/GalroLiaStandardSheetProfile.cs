namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Fixed MVP standard sheet profile: ANSI D, 42 x 30 inches, landscape.
    /// One profile, one size — no manual size picker, no presets UI.
    /// </summary>
    public sealed class GalroLiaStandardSheetProfile
    {
        public const string ProfileIdValue = "GalroLia.Standard.30x42.Landscape";

        public const string DisplayNameValue = "GALROLIA Standard — 30 x 42 Landscape";

        /// <summary>Branded family name (includes logo definition).</summary>
        public const string BrandedFamilyNameValue = "GalroLia_Standard_30x42";

        /// <summary>New type name for branded crop output (v7.3+).</summary>
        public const string BrandedTypeNameValue = "30 x 42 Landscape — Branded";

        public const string BrandedResourceFilenameValue = "GalroLia_Standard_30x42.rfa";

        /// <summary>
        /// Relative to the add-in's library root; keep it in step with the file name constant and
        /// RelativeFolderValue.
        /// </summary>
        public const string BrandedResourceRelativePathValue = @"Library\TitleBlocks\GalroLia_Standard_30x42.rfa";

        /// <summary>
        /// Clean family name differs in style from the branded one, so family checks must compare
        /// each name exactly, not by a shared prefix.
        /// </summary>
        public const string CleanFamilyNameValue = "GALROLIA Standard Clean";

        public const string CleanTypeNameValue = "30 x 42 Landscape — Clean";

        public const string CleanResourceFilenameValue = "GalroLia_Standard_30x42_Clean.rfa";

        public const string CleanResourceRelativePathValue = @"Library\TitleBlocks\GalroLia_Standard_30x42_Clean.rfa";

        public const string RelativeFolderValue = "TitleBlocks";

        /// <summary>
        /// Landscape means width is the 42 inch side and height the 30 inch side; swapping them
        /// yields a portrait sheet.
        /// </summary>
        public const double SheetWidthInchesValue = 42.0;

        public const double SheetHeightInchesValue = 30.0;

        public const string OrientationValue = "Landscape";

        /// <summary>Legacy v7.2 combined family; still detected for brand sweep and existing projects.</summary>
        public const string FamilyNameValue = BrandedFamilyNameValue;

        /// <summary>Legacy alias for the branded resource file name.</summary>
        public const string ResourceFilenameValue = BrandedResourceFilenameValue;

        public const string ResourceRelativePathValue = BrandedResourceRelativePathValue;

        public string ProfileId => ProfileIdValue;

        public string DisplayName => DisplayNameValue;

        /// <summary>Branded family name (includes logo definition). Used for v7.2 detection and brand sweep.</summary>
        public string BrandedFamilyName => BrandedFamilyNameValue;

        /// <summary>New type name for branded crop output (v7.3+).</summary>
        public string BrandedTypeName => BrandedTypeNameValue;

        public string BrandedResourceFilename => BrandedResourceFilenameValue;

        public string BrandedResourceRelativePath => BrandedResourceRelativePathValue;

        public string CleanFamilyName => CleanFamilyNameValue;

        public string CleanTypeName => CleanTypeNameValue;

        public string CleanResourceFilename => CleanResourceFilenameValue;

        public string CleanResourceRelativePath => CleanResourceRelativePathValue;

        public string RelativeFolder => RelativeFolderValue;

        public double SheetWidthInches => SheetWidthInchesValue;

        public double SheetHeightInches => SheetHeightInchesValue;

        public string Orientation => OrientationValue;

        /// <summary>Alias for Branded* — legacy code used FamilyName for the combined GALROLIA family.</summary>
        public string FamilyName => BrandedFamilyName;

        /// <summary>Alias for Branded* — prefer checking Branded or Clean family/type separately.</summary>
        public string ResourceFilename => BrandedResourceFilename;

        public string ResourceRelativePath => BrandedResourceRelativePath;

        /// <summary>
        /// Returns a new instance on every access; all values are constants, so instances are
        /// interchangeable.
        /// </summary>
        public static GalroLiaStandardSheetProfile Default
        {
            get { return new GalroLiaStandardSheetProfile(); }
        }
    }
}
