/*
 * Finds family types for the plugin, first in the open Revit project and then as .rfa files in a
 * Library folder next to the plugin assembly. Files found there are loaded into the project.
 * Family names are compared without regard to case. Known resources have a preferred name and a
 * legacy name, and an alias map sends either name, or either file name, to the preferred file.
 * Every lookup writes a step-by-step diagnostic text through an out parameter.
 * ResolveOrLoadFamilySymbol loads files through Document.LoadFamily, which changes the document,
 * so callers need an open transaction; ValidateRequiredResources follows the same lookup but never
 * loads anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// One entry checked by ValidateRequiredResources. The parameterless constructor sets Required
    /// to true, so entries built with object initializers count as required unless Required is set
    /// to false.
    /// </summary>
    public class PluginResourceRequirement
    {
        public string FamilyName;
        public string RelativeFolder;
        public string FileName;
        public bool Required;

        public PluginResourceRequirement()
        {
            Required = true;
        }

        public PluginResourceRequirement(
            string familyName,
            string relativeFolder,
            string fileName,
            bool required)
        {
            FamilyName = familyName;
            RelativeFolder = relativeFolder;
            FileName = fileName;
            Required = required;
        }
    }

    public static class PluginLibraryManager
    {
        /// <summary>
        /// Preferred and legacy family names come in pairs; the Is...Family and FindLoaded...
        /// helpers accept either name of a pair as a match.
        /// </summary>
        public const string FamilyGroundSlabBuildUp = "GalroLia_GroundSlabBuildUpDetail";
        public const string FamilyGroundSlabBuildUpLegacy = "AI_GroundSlabBuildUpDetail";
        public const string FamilyGroundSlabBuildUpFileName = "GalroLia_GroundSlabBuildUpDetail.rfa";
        public const string FamilyLintelBeam = "AI_LintelBeamDetail";
        public const string FamilySlabBeamDetail = "AI_SlabBeamDetail";

        public const string SlabBeamDetailFileName = "AI_SlabBeamDetail.rfa";

        /// <summary>
        /// Folder names are relative to the Library root and are passed as relativeFolder.
        /// FolderTags and TagsFolder hold the same value.
        /// </summary>
        public const string FolderDetailItems = "Detail Items";
        public const string FolderAnnotationSymbols = "Annotation Symbols";
        public const string FolderTags = "Tags";
        public const string TagsFolder = "Tags";
        public const string FolderDoors = "Doors";
        public const string FolderWindows = "Windows";
        public const string FolderTitleBlocks = "Title Blocks";
        public const string FolderProfiles = "Profiles";
        public const string FolderGenericModels = "Generic Models";
        public const string FolderTemplates = "Templates";
        public const string DoorTypeMarkTagFamilyName = "GalroLia_DoorTag_TypeMark";
        public const string DoorTypeMarkTagLegacyFamilyName = "AI_DoorTag_TypeMark";
        public const string DoorTypeMarkTagFileName = "GalroLia_DoorTag_TypeMark.rfa";
        public const string WindowTypeMarkTagFamilyName = "GalroLia_WindowTag_TypeMark";
        public const string WindowTypeMarkTagLegacyFamilyName = "AI_WindowTag_TypeMark";
        public const string WindowTypeMarkTagFileName = "GalroLia_WindowTag_TypeMark.rfa";

        /// <summary>
        /// These labels are returned through the sourceLabel out parameters and written into
        /// reports, so callers can compare a result against these constants.
        /// </summary>
        public const string SourceAlreadyLoaded = "Already loaded in project";
        public const string SourceAlreadyLoadedLegacy = "Already loaded in project (legacy)";
        public const string SourceDllRelative = "DLL-relative library";
        public const string SourceProgramData = "ProgramData library";
        public const string SourceLegacyDesktop = "Legacy development desktop fallback";
        public const string SourceNotFound = "Not found";

        public static bool EnableLegacyDevelopmentFallback = false;

        /// <summary>
        /// Assembly.Location is an empty string for an assembly loaded from a byte array; this then
        /// returns null, which gives an empty search-root list and a "root unavailable" report
        /// further down.
        /// </summary>
        public static string GetAssemblyDirectory()
        {
            string loc = Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrEmpty(loc))
                return null;
            return Path.GetDirectoryName(loc);
        }

        public static string GetDllRelativeLibraryRoot()
        {
            string asm = GetAssemblyDirectory();
            if (string.IsNullOrEmpty(asm))
                return null;
            return Path.Combine(asm, "Library");
        }

        /// <summary>
        /// Builds a path under the common application data folder. GetLibrarySearchRoots does not
        /// add this root, so ResolveResourcePath never searches here.
        /// </summary>
        public static string GetProgramDataLibraryRoot()
        {
            string pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrEmpty(pd))
                return null;
            return Path.Combine(pd, "ZalviRa", "RevitAIPlugin", "Library");
        }

        /// <summary>
        /// The list holds at most one entry, the DLL-relative Library folder, and is empty when the
        /// assembly directory cannot be found.
        /// </summary>
        public static List<string> GetLibrarySearchRoots()
        {
            List<string> roots = new List<string>();
            string dllRoot = GetDllRelativeLibraryRoot();
            if (!string.IsNullOrEmpty(dllRoot))
                roots.Add(dllRoot);
            return roots;
        }

        /// <summary>
        /// Tries root\relativeFolder\fileName for each root in order and returns the first file
        /// that exists; for example, an assembly in X\bin with folder "Tags" and file "a.rfa" gives
        /// X\bin\Library\Tags\a.rfa. An empty relativeFolder looks directly under the root. Both
        /// out parameters are set on every return path, and a successful result is always labelled
        /// SourceDllRelative.
        /// </summary>
        public static string ResolveResourcePath(string relativeFolder, string fileName, out string diagnosticReport, out string sourceLabel)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Requested file: " + (fileName ?? string.Empty));
            sb.AppendLine("Relative folder: " + (relativeFolder ?? string.Empty));
            // With no file name the search is skipped, and the report holds only the two header
            // lines written above.
            if (string.IsNullOrEmpty(fileName))
            {
                sourceLabel = SourceNotFound;
                diagnosticReport = sb.ToString();
                return null;
            }

            List<string> roots = GetLibrarySearchRoots();
            if (roots.Count == 0)
            {
                sb.AppendLine("Missing-resource: DLL-relative Library root unavailable.");
                sourceLabel = SourceNotFound;
                diagnosticReport = sb.ToString();
                return null;
            }

            for (int i = 0; i < roots.Count; i++)
            {
                string root = roots[i];
                string dir = string.IsNullOrEmpty(relativeFolder)
                    ? root
                    : Path.Combine(root, relativeFolder);
                string full = Path.Combine(dir, fileName);
                // File.Exists returns false rather than throwing for a missing file, an invalid
                // path or a denied directory, so all of these appear as "exists=no".
                bool exists = File.Exists(full);
                sb.AppendLine((i + 1) + ". " + full);
                sb.AppendLine("   exists=" + (exists ? "yes" : "no"));
                sb.AppendLine("   source=DLL-relative library");
                if (exists)
                {
                    sourceLabel = SourceDllRelative;
                    diagnosticReport = sb.ToString();
                    return full;
                }
            }

            sb.AppendLine("Missing-resource: file not found under DLL-relative Library.");
            sourceLabel = SourceNotFound;
            diagnosticReport = sb.ToString();
            return null;
        }

        /// <summary>
        /// Scans every FamilySymbol in the project and returns the first whose family name matches.
        /// When a family has several types, which type is returned depends on collector order. A
        /// null document or empty name returns null. The scan runs in full on each call.
        /// </summary>
        public static FamilySymbol FindLoadedFamilySymbol(Document doc, string familyName)
        {
            if (doc == null || string.IsNullOrEmpty(familyName))
                return null;

            FilteredElementCollector col = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol));
            foreach (Element e in col)
            {
                FamilySymbol fs = e as FamilySymbol;
                if (fs == null || fs.Family == null)
                    continue;
                string name = fs.Family.Name;
                if (!string.IsNullOrEmpty(name) &&
                    name.Equals(familyName, StringComparison.OrdinalIgnoreCase))
                    return fs;
            }
            return null;
        }

        /// <summary>
        /// Returns false when either side is null or empty, so two empty names never match each
        /// other.
        /// </summary>
        public static bool FamilyNamesEqual(string a, string b)
        {
            return !string.IsNullOrEmpty(a) &&
                   !string.IsNullOrEmpty(b) &&
                   a.Equals(b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDoorTypeMarkTagFamily(string familyName)
        {
            return FamilyNamesEqual(familyName, DoorTypeMarkTagFamilyName) ||
                   FamilyNamesEqual(familyName, DoorTypeMarkTagLegacyFamilyName);
        }

        public static bool IsWindowTypeMarkTagFamily(string familyName)
        {
            return FamilyNamesEqual(familyName, WindowTypeMarkTagFamilyName) ||
                   FamilyNamesEqual(familyName, WindowTypeMarkTagLegacyFamilyName);
        }

        public static bool IsGroundSlabBuildUpFamily(string familyName)
        {
            return FamilyNamesEqual(familyName, FamilyGroundSlabBuildUp) ||
                   FamilyNamesEqual(familyName, FamilyGroundSlabBuildUpLegacy);
        }

        /// <summary>
        /// The legacy name is searched only when it is set and differs from the preferred name,
        /// which avoids a second identical scan. A preferred match wins even when both families are
        /// loaded.
        /// </summary>
        public static FamilySymbol FindLoadedPreferredOrLegacy(
            Document doc,
            string preferredFamilyName,
            string legacyFamilyName)
        {
            FamilySymbol preferred = FindLoadedFamilySymbol(doc, preferredFamilyName);
            if (preferred != null)
                return preferred;

            if (!string.IsNullOrEmpty(legacyFamilyName) &&
                !FamilyNamesEqual(preferredFamilyName, legacyFamilyName))
                return FindLoadedFamilySymbol(doc, legacyFamilyName);

            return null;
        }

        public static FamilySymbol FindLoadedDoorTypeMarkTag(Document doc)
        {
            return FindLoadedPreferredOrLegacy(doc, DoorTypeMarkTagFamilyName, DoorTypeMarkTagLegacyFamilyName);
        }

        public static FamilySymbol FindLoadedWindowTypeMarkTag(Document doc)
        {
            return FindLoadedPreferredOrLegacy(doc, WindowTypeMarkTagFamilyName, WindowTypeMarkTagLegacyFamilyName);
        }

        public static FamilySymbol FindLoadedGroundSlabBuildUp(Document doc)
        {
            return FindLoadedPreferredOrLegacy(doc, FamilyGroundSlabBuildUp, FamilyGroundSlabBuildUpLegacy);
        }

        /// <summary>
        /// Maps either family name or either file name to the GalroLia trio, so a caller asking
        /// for "AI_DoorTag_TypeMark.rfa" still loads GalroLia_DoorTag_TypeMark.rfa. Unknown
        /// requests pass through unchanged with no legacy name.
        /// </summary>
        private static void ResolveFamilyAliases(
            string requestedFamilyName,
            string requestedFileName,
            out string preferredFamilyName,
            out string legacyFamilyName,
            out string fileNameForLoad)
        {
            // Until an alias branch matches, the request passes through unchanged. A match on the
            // file name alone is enough: a request for any family name together with the legacy
            // door-tag file name is rewritten to the door-tag names. Door aliases are checked
            // first, then window, then slab.
            preferredFamilyName = requestedFamilyName;
            legacyFamilyName = null;
            fileNameForLoad = requestedFileName;

            if (IsDoorTypeMarkTagFamily(requestedFamilyName) ||
                FamilyNamesEqual(requestedFileName, DoorTypeMarkTagFileName) ||
                FamilyNamesEqual(requestedFileName, "AI_DoorTag_TypeMark.rfa"))
            {
                preferredFamilyName = DoorTypeMarkTagFamilyName;
                legacyFamilyName = DoorTypeMarkTagLegacyFamilyName;
                fileNameForLoad = DoorTypeMarkTagFileName;
                return;
            }

            if (IsWindowTypeMarkTagFamily(requestedFamilyName) ||
                FamilyNamesEqual(requestedFileName, WindowTypeMarkTagFileName) ||
                FamilyNamesEqual(requestedFileName, "AI_WindowTag_TypeMark.rfa"))
            {
                preferredFamilyName = WindowTypeMarkTagFamilyName;
                legacyFamilyName = WindowTypeMarkTagLegacyFamilyName;
                fileNameForLoad = WindowTypeMarkTagFileName;
                return;
            }

            if (IsGroundSlabBuildUpFamily(requestedFamilyName) ||
                FamilyNamesEqual(requestedFileName, FamilyGroundSlabBuildUpFileName) ||
                FamilyNamesEqual(requestedFileName, "AI_GroundSlabBuildUpDetail.rfa"))
            {
                preferredFamilyName = FamilyGroundSlabBuildUp;
                legacyFamilyName = FamilyGroundSlabBuildUpLegacy;
                fileNameForLoad = FamilyGroundSlabBuildUpFileName;
            }
        }

        /// <summary>
        /// Convenience overload that discards the source label.
        /// </summary>
        public static FamilySymbol ResolveOrLoadFamilySymbol(
            Document doc,
            string familyName,
            string relativeFolder,
            string fileName,
            out string diagnosticReport)
        {
            string src;
            return ResolveOrLoadFamilySymbol(
                doc, familyName, relativeFolder, fileName, out diagnosticReport, out src);
        }

        /// <summary>
        /// Runs in this order: check the inputs, map aliases, look for the preferred family in the
        /// project, then the legacy family, then search for the file, load it, and pick a type.
        /// sourceLabel starts as SourceNotFound, so every early return carries a defined label.
        /// </summary>
        public static FamilySymbol ResolveOrLoadFamilySymbol(
            Document doc,
            string familyName,
            string relativeFolder,
            string fileName,
            out string diagnosticReport,
            out string sourceLabel)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Requested family name: " + (familyName ?? string.Empty));
            sb.AppendLine("Requested file name: " + (fileName ?? string.Empty));
            sourceLabel = SourceNotFound;

            if (doc == null || string.IsNullOrEmpty(familyName))
            {
                sb.AppendLine("Invalid document or family name.");
                diagnosticReport = sb.ToString();
                return null;
            }

            string preferredFamilyName;
            string legacyFamilyName;
            string fileNameForLoad;
            ResolveFamilyAliases(
                familyName, fileName,
                out preferredFamilyName, out legacyFamilyName, out fileNameForLoad);

            sb.AppendLine("Preferred family name: " + (preferredFamilyName ?? string.Empty));
            sb.AppendLine("Legacy family name: " + (legacyFamilyName ?? string.Empty));
            sb.AppendLine("Preferred file name: " + (fileNameForLoad ?? string.Empty));

            // The project is checked before the disk, so an already-loaded family is reused and
            // its file is not read again.
            FamilySymbol loadedPreferred = FindLoadedFamilySymbol(doc, preferredFamilyName);
            if (loadedPreferred != null)
            {
                sourceLabel = SourceAlreadyLoaded;
                sb.AppendLine("Already loaded in project: yes (preferred)");
                sb.AppendLine("Family source: " + sourceLabel);
                diagnosticReport = sb.ToString();
                return loadedPreferred;
            }

            // legacyFamilyName is null for requests that match no alias; FindLoadedFamilySymbol
            // returns null for it, and the search goes on to the disk.
            FamilySymbol loadedLegacy = FindLoadedFamilySymbol(doc, legacyFamilyName);
            if (loadedLegacy != null)
            {
                sourceLabel = SourceAlreadyLoadedLegacy;
                sb.AppendLine("Already loaded in project: yes (legacy)");
                sb.AppendLine("Family source: " + sourceLabel);
                diagnosticReport = sb.ToString();
                return loadedLegacy;
            }

            sb.AppendLine("Already loaded in project: no");

            string resourceReport;
            // This call overwrites sourceLabel; on success it becomes SourceDllRelative, which the
            // "Family source" line below reports.
            string resolvedPath = ResolveResourcePath(
                relativeFolder, fileNameForLoad, out resourceReport, out sourceLabel);

            sb.AppendLine("File search:");
            sb.Append(resourceReport);

            if (string.IsNullOrEmpty(resolvedPath))
            {
                sb.AppendLine("Family source: Not found");
                diagnosticReport = sb.ToString();
                return null;
            }

            Family loadedFamily = null;
            bool loadOk;
            try
            {
                // Any exception from LoadFamily is caught and written to the report, so the method
                // returns null instead of throwing.
                loadOk = doc.LoadFamily(resolvedPath, out loadedFamily);
            }
            catch (System.Exception ex)
            {
                sb.AppendLine("LoadFamily exception: " + ex.Message);
                sb.AppendLine("Family source: Not found");
                sourceLabel = SourceNotFound;
                diagnosticReport = sb.ToString();
                return null;
            }

            if (!loadOk || loadedFamily == null)
            {
                sb.AppendLine("LoadFamily returned false for: " + resolvedPath);
                sb.AppendLine("Family source: Not found");
                sourceLabel = SourceNotFound;
                diagnosticReport = sb.ToString();
                return null;
            }

            sb.AppendLine("Loaded from: " + resolvedPath);
            sb.AppendLine("Family source: " + sourceLabel);

            FamilySymbol firstSymbol = null;
            // Returns a type whose family name equals the preferred name; otherwise it returns the
            // first non-null type. If the file holds a family under another name, such as the
            // legacy name, no type matches and the first type is returned. The returned type is
            // not activated here.
            foreach (ElementId symbolId in loadedFamily.GetFamilySymbolIds())
            {
                FamilySymbol fs = doc.GetElement(symbolId) as FamilySymbol;
                if (fs == null)
                    continue;
                if (firstSymbol == null)
                    firstSymbol = fs;
                if (fs.Family != null && FamilyNamesEqual(fs.Family.Name, preferredFamilyName))
                {
                    diagnosticReport = sb.ToString();
                    return fs;
                }
            }

            if (firstSymbol != null)
            {
                diagnosticReport = sb.ToString();
                return firstSymbol;
            }

            // Reached when the loaded family has no types; the label is reset because no usable
            // type exists.
            sb.AppendLine("Loaded family has no FamilySymbol.");
            sourceLabel = SourceNotFound;
            diagnosticReport = sb.ToString();
            return null;
        }

        /// <summary>
        /// Builds text only and searches nothing. The folder line always starts with "Library\", so
        /// an empty folder prints as "Library\". The detail report follows after a blank line.
        /// </summary>
        public static string BuildMissingResourceReport(
            string familyName,
            string fileName,
            string relativeFolder,
            string detailReport)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Missing or unloadable resource.");
            sb.AppendLine("Family: " + (familyName ?? string.Empty));
            sb.AppendLine("File: " + (fileName ?? string.Empty));
            sb.AppendLine("Folder: Library\\" + (relativeFolder ?? string.Empty));
            sb.AppendLine();
            if (!string.IsNullOrEmpty(detailReport))
                sb.Append(detailReport);
            return sb.ToString();
        }

        /// <summary>
        /// Checks each requirement against the project and then the disk, without loading any
        /// family. A null or empty list returns true. Null entries are skipped, and a missing
        /// optional entry does not change the result. For example, one required file found on disk
        /// plus one optional missing family gives true. With a null document, the project check
        /// finds nothing and only the disk is checked.
        /// </summary>
        public static bool ValidateRequiredResources(
            Document doc,
            IList<PluginResourceRequirement> requirements,
            out string combinedReport)
        {
            StringBuilder sb = new StringBuilder();
            bool allOk = true;

            if (requirements == null || requirements.Count == 0)
            {
                combinedReport = "No resource requirements.";
                return true;
            }

            for (int i = 0; i < requirements.Count; i++)
            {
                PluginResourceRequirement req = requirements[i];
                if (req == null)
                    continue;

                sb.AppendLine("----");
                // Null-coalescing falls back from FamilyName to FileName to "(unnamed)"; an empty,
                // non-null FamilyName is printed as empty rather than replaced.
                sb.AppendLine("Resource: " + (req.FamilyName ?? req.FileName ?? "(unnamed)"));
                sb.AppendLine("Required: " + (req.Required ? "yes" : "no"));

                bool resolved = false;

                string preferredFamilyName;
                string legacyFamilyName;
                string fileNameForCheck;
                ResolveFamilyAliases(
                    req.FamilyName, req.FileName,
                    out preferredFamilyName, out legacyFamilyName, out fileNameForCheck);

                // The project check is skipped when there is no family name and no alias matched,
                // leaving only the file check.
                if (!string.IsNullOrEmpty(preferredFamilyName))
                {
                    FamilySymbol loaded = FindLoadedPreferredOrLegacy(
                        doc, preferredFamilyName, legacyFamilyName);
                    if (loaded != null)
                    {
                        resolved = true;
                        sb.AppendLine("Status: already loaded in project");
                    }
                }

                if (!resolved)
                {
                    string resourceReport;
                    string src;
                    // Uses the alias-mapped file name, so a legacy file name is checked as the
                    // current GalroLia file.
                    string path = ResolveResourcePath(
                        req.RelativeFolder, fileNameForCheck, out resourceReport, out src);
                    sb.Append(resourceReport);
                    if (!string.IsNullOrEmpty(path))
                    {
                        resolved = true;
                        sb.AppendLine("Status: file available (" + src + ")");
                    }
                    else
                    {
                        sb.AppendLine("Status: not available");
                    }
                }

                // Only required entries can make the result false; the loop goes on after a
                // failure, so the report covers every entry.
                if (req.Required && !resolved)
                    allOk = false;
            }

            combinedReport = sb.ToString();
            return allOk;
        }
    }
}
