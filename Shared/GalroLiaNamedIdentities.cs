/*
 * Finds element types by case-insensitive name and makes sure a no-title viewport type exists and
 * is applied to viewports. GalroLiaNamedIdentities holds plain string tests and two type lookups;
 * its viewport lookup delegates to GalroLiaNoTitleViewportType.FindExistingByOrdinalName. Ensure
 * resolves the no-title type by reusing PreferredName, then LegacyName, or otherwise by
 * duplicating a base viewport type under PreferredName. Each result is polished so its title,
 * extension line and label tag are switched off. TryAssignToViewport calls Ensure, moves the
 * viewport to that type and polishes the viewport too. Each Ensure call stores its outcome in
 * LastResolve and, while a GalroLiaOneClickContext run is active, records it as an info issue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Exact or prefix matching for GalroLia-created Revit type names and view identities.
    /// Production-generated user-visible names use the <c>GALROLIA</c> vocabulary where specified.
    /// </summary>
    public static class GalroLiaNamedIdentities
    {
        /// <summary>
        /// Null or empty candidates are skipped, and a null or empty name never matches, so
        /// NameEqualsAny("", "") is false. StartsWithAny and ContainsAny below follow the same
        /// rules, using prefix and substring tests that also ignore case.
        /// </summary>
        public static bool NameEqualsAny(string name, params string[] names)
        {
            if (string.IsNullOrEmpty(name) || names == null)
            {
                return false;
            }

            for (int i = 0; i < names.Length; i++)
            {
                if (string.IsNullOrEmpty(names[i]))
                {
                    continue;
                }

                if (string.Equals(name, names[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool StartsWithAny(string value, params string[] prefixes)
        {
            if (string.IsNullOrEmpty(value) || prefixes == null)
            {
                return false;
            }

            for (int i = 0; i < prefixes.Length; i++)
            {
                if (string.IsNullOrEmpty(prefixes[i]))
                {
                    continue;
                }

                if (value.StartsWith(prefixes[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool ContainsAny(string value, params string[] tokens)
        {
            if (string.IsNullOrEmpty(value) || tokens == null)
            {
                return false;
            }

            for (int i = 0; i < tokens.Length; i++)
            {
                if (string.IsNullOrEmpty(tokens[i]))
                {
                    continue;
                }

                if (value.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// First element whose <see cref="Element.Name"/> matches any candidate name (case-insensitive).
        /// </summary>
        public static T FindTypeByNames<T>(Document doc, params string[] names) where T : ElementType
        {
            if (doc == null || names == null || names.Length == 0)
            {
                return null;
            }

            // The set ignores case, so "Wall A" and "WALL A" collapse into one candidate.
            // Candidate order plays no part: the result is the first matching element in collector
            // order, unlike FindViewportTypeByNames, which honors the order of its candidates.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Length; i++)
            {
                if (!string.IsNullOrEmpty(names[i]))
                {
                    set.Add(names[i]);
                }
            }

            // When every candidate is null or empty, there is nothing to look for, and no
            // collector runs.
            if (set.Count == 0)
            {
                return null;
            }

            var all = new FilteredElementCollector(doc).OfClass(typeof(T));
            foreach (var element in all.Cast<T>())
            {
                if (element == null || element.Name == null)
                {
                    continue;
                }

                if (set.Contains(element.Name))
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// First viewport type matching any candidate name, tried in order.
        /// </summary>
        public static ElementType FindViewportTypeByNames(Document doc, params string[] names)
        {
            if (doc == null || names == null || names.Length == 0)
            {
                return null;
            }

            // Candidates are tried in the order given, so the first name has priority even if a
            // later name's type comes earlier in the document. Each lookup scans every ElementType
            // by name alone and, for each name, prefers an exact-case match.
            for (int i = 0; i < names.Length; i++)
            {
                if (string.IsNullOrEmpty(names[i]))
                {
                    continue;
                }

                ElementType vt = GalroLiaNoTitleViewportType.FindExistingByOrdinalName(doc, names[i]);
                if (vt != null)
                {
                    return vt;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Production viewport type <c>GALROLIA Viewport — No Title</c> for every viewport GalroLia places.
    /// Reuses legacy <c>AI Viewport — No Title</c> when present. Never deletes types from the model.
    /// </summary>
    public static class GalroLiaNoTitleViewportType
    {
        public const string PreferredName = "GALROLIA Viewport — No Title";
        public const string LegacyName = "AI Viewport — No Title";

        /// <summary>
        /// This field is static and is overwritten at the start of each Ensure call, so it
        /// describes only the most recent call, whichever document that call used.
        /// </summary>
        private static ResolveDiagnostics s_lastResolve;

        /// <summary>Diagnostics from the last <see cref="Ensure"/> call.</summary>
        public static ResolveDiagnostics LastResolve
        {
            get { return s_lastResolve; }
            private set { s_lastResolve = value; }
        }

        public static ElementType FindExisting(Document doc)
        {
            bool p, l;
            return FindExisting(doc, out p, out l);
        }

        /// <summary>
        /// PreferredName wins when both types exist, so at most one of the out flags ends up true.
        /// </summary>
        public static ElementType FindExisting(Document doc, out bool preferredFound, out bool legacyFound)
        {
            preferredFound = false;
            legacyFound = false;
            if (doc == null)
            {
                return null;
            }

            ElementType pref = FindExistingByOrdinalName(doc, PreferredName);
            if (pref != null)
            {
                preferredFound = true;
                return pref;
            }

            ElementType leg = FindExistingByOrdinalName(doc, LegacyName);
            if (leg != null)
            {
                legacyFound = true;
                return leg;
            }

            return null;
        }

        /// <summary>
        /// Duplicate and the parameter writes change the document, so they need a Revit transaction
        /// to be open; this method does not start one. The no-title settings are reapplied on every
        /// call, even when the type already exists.
        /// </summary>
        public static ElementType Ensure(Document doc)
        {
            // LastResolve is replaced before the null check, so a null document leaves an
            // all-default record rather than the previous call's record.
            ResolveDiagnostics diag = new ResolveDiagnostics();
            LastResolve = diag;
            if (doc == null)
            {
                return null;
            }

            bool preferredFound;
            bool legacyFound;
            ElementType existing = FindExisting(doc, out preferredFound, out legacyFound);
            diag.PreferredViewportTypeFound = preferredFound;
            diag.LegacyViewportTypeFound = legacyFound;

            if (existing != null)
            {
                PolishNoTitleType(existing);
                ApplyDiagnosticsResolved(diag, existing);
                LogResolveDiagnostics(diag);
                return existing;
            }

            // When no type is found, a base viewport type is duplicated; if the document has no
            // viewport type to copy, the result is logged and null is returned.
            ElementType baseType = PickBaseViewportType(doc);
            if (baseType == null)
            {
                LogResolveDiagnostics(diag);
                return null;
            }

            ElementType created = null;
            try
            {
                created = baseType.Duplicate(PreferredName) as ElementType;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException ae)
            {
                // Only a name collision is recovered: the message must contain "already in use",
                // and a type named PreferredName must now be findable. Any other
                // ArgumentException, or a collision with no findable type, is rethrown to the
                // caller.
                if (string.IsNullOrEmpty(ae.Message) ||
                    ae.Message.IndexOf("already in use", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    throw;
                }

                ElementType raceWinner = FindExistingByOrdinalName(doc, PreferredName);
                if (raceWinner == null)
                {
                    throw;
                }

                diag.DuplicateCollisionRecovered = true;
                diag.PreferredViewportTypeFound = true;
                PolishNoTitleType(raceWinner);
                ApplyDiagnosticsResolved(diag, raceWinner);
                LogResolveDiagnostics(diag);
                return raceWinner;
            }

            // Duplicate gave null or something that is not an ElementType, so the lookup by both
            // names is repeated before giving up.
            if (created == null)
            {
                existing = FindExisting(doc, out preferredFound, out legacyFound);
                diag.PreferredViewportTypeFound = preferredFound;
                diag.LegacyViewportTypeFound = legacyFound;
                if (existing != null)
                {
                    PolishNoTitleType(existing);
                    ApplyDiagnosticsResolved(diag, existing);
                    LogResolveDiagnostics(diag);
                    return existing;
                }

                LogResolveDiagnostics(diag);
                return existing;
            }

            // A fresh copy carries the base type's title settings, so it is polished before it is
            // returned and recorded as created.
            PolishNoTitleType(created);
            diag.ViewportTypeCreated = true;
            ApplyDiagnosticsResolved(diag, created);
            LogResolveDiagnostics(diag);
            return created;
        }

        /// <summary>
        /// Type whose name matches exactly; otherwise the first whose name matches ignoring case.
        /// </summary>
        internal static ElementType FindExistingByOrdinalName(Document doc, string name)
        {
            if (doc == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Example: with types "galrolia viewport — no title" and then "GALROLIA Viewport — No
            // Title", the loop keeps the first as a fallback but returns the second as soon as the
            // exact match appears. With only the first present, the fallback is returned. Any
            // ElementType is a candidate, not only viewport types.
            ElementType first = null;
            var all = new FilteredElementCollector(doc).OfClass(typeof(ElementType));
            foreach (ElementType vt in all.Cast<ElementType>())
            {
                if (vt == null || vt.Name == null)
                {
                    continue;
                }

                if (string.Equals(vt.Name, name, StringComparison.Ordinal))
                {
                    return vt;
                }

                if (first == null &&
                    string.Equals(vt.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    first = vt;
                }
            }

            return first;
        }

        private static ElementType PickBaseViewportType(Document doc)
        {
            // Prefers the type of the first placed viewport in collector order, so the new type
            // copies a type already in use. Otherwise it takes the first element type in the
            // viewport category, or null if there is none.
            var placed = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().FirstOrDefault();
            if (placed != null)
            {
                ElementType baseType = doc.GetElement(placed.GetTypeId()) as ElementType;
                if (baseType != null)
                {
                    return baseType;
                }
            }

            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Viewports)
                .WhereElementIsElementType()
                .Cast<ElementType>()
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns false when the viewport or its document is missing, when Ensure gives null, or
        /// when ChangeTypeId throws; that exception is swallowed. Because Ensure runs on every
        /// call, each assigned viewport overwrites LastResolve and adds one issue entry during an
        /// active run.
        /// </summary>
        public static bool TryAssignToViewport(Viewport vp)
        {
            if (vp == null || vp.Document == null)
            {
                return false;
            }

            ElementType noTitleType = Ensure(vp.Document);
            if (noTitleType == null)
            {
                return false;
            }

            try
            {
                if (vp.GetTypeId() != noTitleType.Id)
                {
                    vp.ChangeTypeId(noTitleType.Id);
                }
            }
            catch
            {
                return false;
            }

            // The assigned type is read back rather than assumed, and it is polished only when its
            // name is PreferredName or LegacyName, ignoring case.
            ElementType assigned = vp.Document.GetElement(vp.GetTypeId()) as ElementType;
            if (assigned != null && IsNoTitleViewportTypeName(assigned.Name))
            {
                PolishNoTitleType(assigned);
            }

            // Title and extension-line parameters are also written on the viewport instance, and
            // its label line length is set to zero where possible.
            PolishNoTitleViewport(vp);
            return true;
        }

        private static bool IsNoTitleViewportTypeName(string name)
        {
            return string.Equals(name, PreferredName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, LegacyName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each setter writes only a parameter that exists, is writable and has the expected
        /// storage type, and it swallows any exception. Built-in and named forms are both tried, so
        /// whichever one the element exposes gets set, and missing ones are skipped.
        /// </summary>
        private static void PolishNoTitleType(ElementType noTitleType)
        {
            if (noTitleType == null)
            {
                return;
            }

            SetNoTitleBuiltInInt(noTitleType, BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, 0);
            SetNoTitleBuiltInInt(noTitleType, BuiltInParameter.VIEWPORT_ATTR_SHOW_EXTENSION_LINE, 0);
            SetNoTitleBuiltInElementIdInvalid(noTitleType, BuiltInParameter.VIEWPORT_ATTR_LABEL_TAG);
            SetNoTitleNamed(noTitleType, "Show Title", 0);
            SetNoTitleNamed(noTitleType, "Show Extension Line", 0);
        }

        private static void PolishNoTitleViewport(Viewport vp)
        {
            if (vp == null)
            {
                return;
            }

            SetNoTitleBuiltInInt(vp, BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, 0);
            SetNoTitleBuiltInInt(vp, BuiltInParameter.VIEWPORT_ATTR_SHOW_EXTENSION_LINE, 0);
            SetNoTitleNamed(vp, "Show Title", 0);
            SetNoTitleNamed(vp, "Show Extension Line", 0);
            TryZeroLabelLineLength(vp);
        }

        private static void TryZeroLabelLineLength(Viewport vp)
        {
            if (vp == null)
            {
                return;
            }

            try
            {
                // Reflection lets this run against a Viewport class without a LabelLineLength
                // property; in that case, or when the value is not a double, nothing is written,
                // and all errors are ignored.
                System.Reflection.PropertyInfo pi = vp.GetType().GetProperty("LabelLineLength");
                if (pi == null || !pi.CanRead || !pi.CanWrite)
                {
                    return;
                }

                object raw = pi.GetValue(vp, null);
                if (!(raw is double))
                {
                    return;
                }

                double d = (double)raw;
                // A length of 1e-9 or less is treated as already zero, so only a positive length
                // triggers a write.
                if (d > 1e-9)
                {
                    pi.SetValue(vp, 0.0, null);
                }
            }
            catch
            {
            }
        }

        private static void SetNoTitleBuiltInInt(Element el, BuiltInParameter bip, int value)
        {
            if (el == null)
            {
                return;
            }

            try
            {
                Parameter p = el.get_Parameter(bip);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Integer)
                {
                    p.Set(value);
                }
            }
            catch
            {
            }
        }

        private static void SetNoTitleBuiltInElementIdInvalid(Element el, BuiltInParameter bip)
        {
            if (el == null)
            {
                return;
            }

            try
            {
                Parameter p = el.get_Parameter(bip);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.ElementId)
                {
                    p.Set(ElementId.InvalidElementId);
                }
            }
            catch
            {
            }
        }

        private static void SetNoTitleNamed(Element el, string paramName, int value)
        {
            if (el == null || string.IsNullOrEmpty(paramName))
            {
                return;
            }

            try
            {
                Parameter p = el.LookupParameter(paramName);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Integer)
                {
                    p.Set(value);
                }
            }
            catch
            {
            }
        }

        private static void ApplyDiagnosticsResolved(ResolveDiagnostics diag, ElementType resolved)
        {
            if (diag == null || resolved == null)
            {
                return;
            }

            diag.ResolvedViewportTypeId = resolved.Id;
            diag.ResolvedViewportTypeName = resolved.Name ?? "";
        }

        private static void LogResolveDiagnostics(ResolveDiagnostics diag)
        {
            // Diagnostics are recorded only during an active run; outside one, the outcome is kept
            // only in LastResolve. The message is a single line of key=value pairs, with yes or no
            // for each flag.
            if (diag == null || !GalroLiaOneClickContext.IsActive)
            {
                return;
            }

            GalroLiaOneClickContext.RecordInfo(
                "ViewportType",
                "PreferredViewportTypeFound=" + YesNo(diag.PreferredViewportTypeFound) +
                " LegacyViewportTypeFound=" + YesNo(diag.LegacyViewportTypeFound) +
                " ViewportTypeCreated=" + YesNo(diag.ViewportTypeCreated) +
                " DuplicateCollisionRecovered=" + YesNo(diag.DuplicateCollisionRecovered) +
                " ResolvedViewportTypeId=" + GalroLiaElementIdCompat.GetValue(diag.ResolvedViewportTypeId) +
                " ResolvedViewportTypeName=" + diag.ResolvedViewportTypeName);
        }

        private static string YesNo(bool v)
        {
            return v ? "yes" : "no";
        }

        /// <summary>
        /// Holds one record per Ensure call. ResolvedViewportTypeId stays InvalidElementId and the
        /// name stays empty when no type was resolved. DuplicateCollisionRecovered is set only when
        /// Duplicate failed on the name and the type already holding that name was taken instead.
        /// </summary>
        public sealed class ResolveDiagnostics
        {
            public bool PreferredViewportTypeFound;
            public bool LegacyViewportTypeFound;
            public bool ViewportTypeCreated;
            public bool DuplicateCollisionRecovered;
            public ElementId ResolvedViewportTypeId = ElementId.InvalidElementId;
            public string ResolvedViewportTypeName = "";
        }
    }
}
