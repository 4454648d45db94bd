/*
 * Recognises the GalroLia Standard 30×42 title block in its branded and clean forms by exact
 * family and type names. It finds the matching RFA files through PluginLibraryManager under
 * TitleBlocks and makes sure a requested type is present and active in a document.
 * TryEnsureTitleBlockByNames drives the load path: look for the loaded type, check that the RFA
 * exists on disk, load the family, look the type up again by both names, then activate it. Its
 * EnsureResult records each step's outcome plus diagnostic text built along the way, and each
 * failure sets FailureReason and returns early.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Canonical GalroLia Standard title block helpers.
    /// </summary>
    public static class GalroLiaStandardSheetService
    {
        /// <summary>
        /// Always returns the default profile.
        /// </summary>
        public static GalroLiaStandardSheetProfile GetProfile()
        {
            return GalroLiaStandardSheetProfile.Default;
        }

        /// <summary>
        /// Same lookup as ResolveBrandedResourcePath; the second out value from
        /// PluginLibraryManager is discarded.
        /// </summary>
        public static string ResolveStandardSheetResourcePath(out string diagnostic)
        {
            return ResolveBrandedResourcePath(out diagnostic);
        }

        public static string ResolveBrandedResourcePath(out string diagnostic)
        {
            return PluginLibraryManager.ResolveResourcePath(
                "TitleBlocks",
                "GalroLia_Standard_30x42.rfa",
                out diagnostic,
                out _);
        }

        public static string ResolveCleanResourcePath(out string diagnostic)
        {
            return PluginLibraryManager.ResolveResourcePath(
                "TitleBlocks",
                "GalroLia_Standard_30x42_Clean.rfa",
                out diagnostic,
                out _);
        }

        /// <summary>
        /// True only when the resolver returns a path and a file actually exists there; the
        /// diagnostic is discarded.
        /// </summary>
        public static bool StandardRfaExists()
        {
            string diag;
            string path = ResolveBrandedResourcePath(out diag);
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        public static bool CleanRfaExists()
        {
            string diag;
            string path = ResolveCleanResourcePath(out diag);
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        /// <summary>
        /// Succeeded is set true only together with a non-null Symbol. RfaExists is filled in
        /// before the document is searched, so it reflects the disk even when the family was
        /// already loaded.
        /// </summary>
        public sealed class EnsureResult
        {
            public bool Succeeded;
            public bool RfaExists;
            public bool FamilyWasAlreadyLoaded;
            public bool FamilyLoadedFromDisk;
            public FamilySymbol Symbol;
            public string FamilyName = "";
            public string TypeName = "";
            public string ResourcePath = "";
            public string FailureReason = "";
            public string Diagnostic = "";
        }

        /// <summary>
        /// Answers from the branded RFA on disk alone; doc is not consulted, so a family already
        /// loaded in the document does not count.
        /// </summary>
        public static bool IsStandardSheetAvailable(Document doc)
        {
            return StandardRfaExists();
        }

        public static bool IsGalroLiaStandardBrandedTitleBlock(string familyName, string typeName)
        {
            // Both names must match, ignoring case; the type name uses an em dash, so "30 x 42
            // Landscape - Branded" with a hyphen does not match.
            return string.Equals(familyName,
                       "GalroLia_Standard_30x42",
                       StringComparison.OrdinalIgnoreCase)
                   && string.Equals(typeName,
                       "30 x 42 Landscape — Branded",
                       StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsGalroLiaStandardCleanTitleBlock(string familyName, string typeName)
        {
            return string.Equals(familyName,
                       "GALROLIA Standard Clean",
                       StringComparison.OrdinalIgnoreCase)
                   && string.Equals(typeName,
                       "30 x 42 Landscape — Clean",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Branded or Clean GalroLia Standard 30×42 landscape.</summary>
        public static bool IsGalroLiaStandardTitleBlock(string familyName, string typeName)
        {
            return IsGalroLiaStandardBrandedTitleBlock(familyName, typeName)
                   || IsGalroLiaStandardCleanTitleBlock(familyName, typeName);
        }

        public static bool IsGalroLiaStandardTitleBlock(FamilySymbol symbol)
        {
            if (symbol == null) return false;
            // A symbol with no family passes an empty family name, which never matches.
            return IsGalroLiaStandardTitleBlock(
                symbol.Family != null ? symbol.Family.Name : "",
                symbol.Name);
        }

        public static bool IsGalroLiaStandardBrandedTitleBlock(FamilySymbol symbol)
        {
            if (symbol == null) return false;
            return IsGalroLiaStandardBrandedTitleBlock(
                symbol.Family != null ? symbol.Family.Name : "",
                symbol.Name);
        }

        public static bool IsGalroLiaStandardCleanTitleBlock(FamilySymbol symbol)
        {
            if (symbol == null) return false;
            return IsGalroLiaStandardCleanTitleBlock(
                symbol.Family != null ? symbol.Family.Name : "",
                symbol.Name);
        }

        public static FamilySymbol TryFindLoadedBrandedTitleBlock(Document doc)
        {
            return FindTitleBlockType(doc,
                "GalroLia_Standard_30x42",
                "30 x 42 Landscape — Branded");
        }

        public static FamilySymbol TryFindLoadedCleanTitleBlock(Document doc)
        {
            return FindTitleBlockType(doc,
                "GALROLIA Standard Clean",
                "30 x 42 Landscape — Clean");
        }

        public static FamilySymbol TryGetBrandedType(Document doc)
        {
            return TryFindLoadedBrandedTitleBlock(doc);
        }

        public static FamilySymbol TryGetCleanType(Document doc)
        {
            return TryFindLoadedCleanTitleBlock(doc);
        }

        public static EnsureResult TryEnsureBrandedTitleBlock(Document doc)
        {
            return TryEnsureTitleBlockByNames(doc,
                "GalroLia_Standard_30x42",
                "30 x 42 Landscape — Branded",
                "GalroLia_Standard_30x42.rfa",
                isRequiredStandard: true);
        }

        public static EnsureResult TryEnsureCleanTitleBlock(Document doc)
        {
            return TryEnsureTitleBlockByNames(doc,
                "GALROLIA Standard Clean",
                "30 x 42 Landscape — Clean",
                "GalroLia_Standard_30x42_Clean.rfa",
                isRequiredStandard: false);
        }

        public static EnsureResult TryEnsureStandardTitleBlock(Document doc, string preferredTypeName)
        {
            // Only the exact Clean type name, ignoring case, selects the Clean family; null, empty
            // or any other name falls back to Branded.
            if (!string.IsNullOrEmpty(preferredTypeName)
                && string.Equals(preferredTypeName,
                    "30 x 42 Landscape — Clean",
                    StringComparison.OrdinalIgnoreCase))
            {
                return TryEnsureCleanTitleBlock(doc);
            }

            return TryEnsureBrandedTitleBlock(doc);
        }

        /// <summary>
        /// Returns the first title-block type whose family and type names both match, ignoring
        /// case. Returns null when any argument is missing or nothing matches.
        /// </summary>
        private static FamilySymbol FindTitleBlockType(Document doc, string familyName, string typeName)
        {
            if (doc == null || string.IsNullOrEmpty(familyName) || string.IsNullOrEmpty(typeName)) return null;

            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType();

            foreach (Element e in collector)
            {
                FamilySymbol sym = e as FamilySymbol;
                if (sym == null || sym.Family == null) continue;
                if (!string.Equals(sym.Family.Name, familyName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(sym.Name, typeName, StringComparison.OrdinalIgnoreCase)) continue;
                return sym;
            }

            return null;
        }

        private static EnsureResult TryEnsureTitleBlockByNames(
            Document doc,
            string expectedFamilyName,
            string expectedTypeName,
            string resourceFileName,
            bool isRequiredStandard)
        {
            EnsureResult result = new EnsureResult();
            StringBuilder diag = new StringBuilder();
            // The names are recorded before any check, so even failure results report what was
            // sought.
            result.FamilyName = expectedFamilyName ?? "";
            result.TypeName = expectedTypeName ?? "";

            if (doc == null)
            {
                result.FailureReason = "NoDocument";
                result.Diagnostic = "Document is null.";
                return result;
            }

            string pathDiag;
            string resolved = PluginLibraryManager.ResolveResourcePath(
                "TitleBlocks",
                resourceFileName,
                out pathDiag,
                out _);
            result.ResourcePath = resolved ?? "";
            result.RfaExists = !string.IsNullOrEmpty(resolved) && File.Exists(resolved);
            // The path diagnostic is appended first, so every Diagnostic after this point begins
            // with how the RFA was resolved.
            diag.AppendLine(pathDiag ?? "");

            // A matching type already in the document wins even if the RFA is missing on disk.
            FamilySymbol existing = FindTitleBlockType(doc, expectedFamilyName, expectedTypeName);
            if (existing != null)
            {
                result.Succeeded = true;
                result.FamilyWasAlreadyLoaded = true;
                result.Symbol = existing;
                ActivateSymbolIfNeeded(existing);
                result.Diagnostic = diag.ToString();
                return result;
            }

            // Without an RFA nothing can be loaded; the required branded family and the optional
            // clean one fail with different reasons.
            if (!result.RfaExists)
            {
                result.FailureReason = isRequiredStandard
                    ? "StandardRfaAbsent"
                    : "CleanRfaAbsent";
                diag.AppendLine(isRequiredStandard
                    ? "GALROLIA Standard (branded) RFA not found under DLL Library."
                    : "GALROLIA Standard Clean RFA not found (optional; OK for Phase 13A).");
                result.Diagnostic = diag.ToString();
                return result;
            }

            string loadDiag;
            string loadSource;
            // Loads by family name only; the expected type is checked separately below.
            FamilySymbol loaded = PluginLibraryManager.ResolveOrLoadFamilySymbol(
                doc,
                expectedFamilyName,
                "TitleBlocks",
                resourceFileName,
                out loadDiag,
                out loadSource);

            diag.AppendLine(loadDiag ?? "");
            diag.AppendLine("SourceLabel=" + loadSource);

            if (loaded == null)
            {
                result.FailureReason = isRequiredStandard
                    ? "StandardFamilyLoadFailed"
                    : "CleanFamilyLoadFailed";
                result.Diagnostic = diag.ToString();
                return result;
            }

            // Set true when the load source reports the DLL-relative library, or when the symbol
            // came from this load rather than from a type already in the document.
            result.FamilyLoadedFromDisk = string.Equals(loadSource, "DLL-relative library", StringComparison.OrdinalIgnoreCase)
                                          || (!result.FamilyWasAlreadyLoaded && loaded != null);

            // Searched again by both names because the load call is keyed on family name alone; a
            // family that loads without the expected type fails here.
            FamilySymbol resolved2 = FindTitleBlockType(doc, expectedFamilyName, expectedTypeName);
            if (resolved2 == null)
            {
                result.FailureReason = "StandardTypeNotFoundAfterLoad:" + expectedTypeName;
                result.Diagnostic = diag.ToString();
                return result;
            }

            result.Succeeded = true;
            result.Symbol = resolved2;
            ActivateSymbolIfNeeded(resolved2);
            result.Diagnostic = diag.ToString();
            return result;
        }

        /// <summary>
        /// Activation modifies the document, so it needs an open transaction; any failure is
        /// ignored and the symbol is returned unchanged.
        /// </summary>
        private static void ActivateSymbolIfNeeded(FamilySymbol symbol)
        {
            if (symbol == null) return;
            try
            {
                if (!symbol.IsActive)
                    symbol.Activate();
            }
            catch
            {
                // Best-effort.
            }
        }
    }
}
