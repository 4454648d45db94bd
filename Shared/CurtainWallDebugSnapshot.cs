using System;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Result of resolving a curtain wall's annotation code, with debug fields for logs.
    /// </summary>
    public sealed class CurtainWallCodeResolution
    {
        /// <summary>Resolved free-text code, suitable for existing prefix / exact matching rules.</summary>
        public string Code = "";

        /// <summary>Source kind of the resolved code ("Instance" or "none").</summary>
        public string SourceKind = "none";

        /// <summary>Revit parameter display name used for the chosen source (mirrors <see cref="SourceKind"/>).</summary>
        public string ParameterName = "";

        /// <summary>Legacy identifier string (e.g. BuiltInParameter name) when applicable.</summary>
        public string BuiltInParameterName = "";

        /// <summary>Raw instance Comments text from <c>ALL_MODEL_INSTANCE_COMMENTS</c>.</summary>
        public string InstanceCommentsAsString = "";

        /// <summary>Human-readable value text for quick logs; not used as match code.</summary>
        public string InstanceCommentsAsValueString = "";

        /// <summary>Text of <c>LookupParameter("Comments")</c>, when that parameter is present.</summary>
        public string InstanceCommentsLookupAsString = "";

        /// <summary>Instance Mark builtin text when non-null from the API.</summary>
        public string InstanceMarkAsString = "";

        /// <summary>Type Mark builtin text when non-null from the API.</summary>
        public string TypeMarkAsString = "";

        /// <summary>Resolved Revit wall type element id, or -1 when missing.</summary>
        public long TypeId = -1;

        /// <summary>Revit wall type name as displayed (may be empty).</summary>
        public string TypeName = "";
    }

    /// <summary>
    /// Resolves curtain-wall annotation code from instance Comments; Mark and Type Mark are collected
    /// for diagnostics only.
    /// </summary>
    public static class CurtainWallCodeResolver
    {
        /// <summary>
        /// Builds a diagnostic snapshot of a wall's annotation code, and never throws. A null wall
        /// returns all defaults: empty Code, SourceKind "none" and TypeId -1.
        /// </summary>
        public static CurtainWallCodeResolution Resolve(Wall wall)
        {
            var r = new CurtainWallCodeResolution();

            if (wall == null) return r;

            // Reading the type can throw on some walls. Swallowing the error keeps TypeId at -1
            // and TypeName empty so that resolution still goes on.
            try
            {
                if (wall.WallType != null)
                {
                    r.TypeId = GalroLiaElementIdCompat.GetValue(wall.WallType.Id);
                    r.TypeName = wall.WallType.Name ?? "";
                }
            }
            catch
            {
            }

            // Mark values are collected for diagnostics only; they never become the code.
            r.InstanceMarkAsString = TryBuiltInParamString(wall, (BuiltInParameter)(-1001203)) ?? ""; // ALL_MODEL_MARK
            r.TypeMarkAsString = TypeMarkString(wall) ?? "";

            // The built-in Comments parameter is the primary source, and only its AsString text
            // can become the code.
            Parameter pComment = null;
            try
            {
                pComment = wall.get_Parameter((BuiltInParameter)(-1010106)); // ALL_MODEL_INSTANCE_COMMENTS
            }
            catch
            {
                pComment = null;
            }

            string asStr = null;
            string asVal = null;
            if (pComment != null)
            {
                try { asStr = pComment.AsString(); }
                catch { }
                // AsValueString is captured for logs only and never feeds Code.
                try { asVal = pComment.AsValueString(); }
                catch { }
            }

            r.InstanceCommentsAsString = asStr ?? "";
            r.InstanceCommentsAsValueString = asVal ?? "";

            // LookupParameter is the fallback when the built-in Comments parameter is missing.
            Parameter pLookup = null;
            try
            {
                pLookup = wall.LookupParameter("Comments");
            }
            catch
            {
                pLookup = null;
            }

            if (pLookup != null)
            {
                try { r.InstanceCommentsLookupAsString = pLookup.AsString() ?? ""; }
                catch { r.InstanceCommentsLookupAsString = ""; }
            }

            string code = asStr;
            if (code == null) code = "";

            // The lookup fallback applies only when the built-in parameter is absent altogether.
            // If the built-in exists but is blank, the lookup text is ignored and the result is
            // "none".
            if (string.IsNullOrWhiteSpace(code) && pComment == null && !string.IsNullOrWhiteSpace(r.InstanceCommentsLookupAsString))
            {
                code = r.InstanceCommentsLookupAsString;
                r.SourceKind = "Instance";
                r.ParameterName = "Comments";
                r.BuiltInParameterName = "LookupParameter(\"Comments\")";
            }
            else if (!string.IsNullOrWhiteSpace(code))
            {
                r.SourceKind = "Instance";
                r.ParameterName = "Comments";
                r.BuiltInParameterName = "ALL_MODEL_INSTANCE_COMMENTS";
            }
            else
            {
                // In the "none" case the name of the built-in is still recorded, so logs show
                // which parameter was checked.
                code = code ?? "";
                r.SourceKind = "none";
                r.ParameterName = "";
                r.BuiltInParameterName = "ALL_MODEL_INSTANCE_COMMENTS";
            }

            r.Code = code;
            return r;
        }

        /// <summary>
        /// Shortcut that returns only the code and never returns null. An empty string means no
        /// usable comment was found.
        /// </summary>
        public static string GetCode(Wall wall)
        {
            var res = Resolve(wall);
            return res == null ? "" : (res.Code ?? "");
        }

        static string TryBuiltInParamString(Element e, BuiltInParameter bip)
        {
            if (e == null) return null;
            try
            {
                var p = e.get_Parameter(bip);
                if (p == null) return null;
                return p.AsString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads Type Mark from the wall's type, not the instance. Returns null on any missing
        /// piece or exception.
        /// </summary>
        static string TypeMarkString(Wall wall)
        {
            if (wall == null) return null;
            try
            {
                var wt = wall.WallType;
                if (wt == null) return null;
                var pt = wt.get_Parameter((BuiltInParameter)(-1001405)); // ALL_MODEL_TYPE_MARK
                if (pt == null) return null;
                return pt.AsString();
            }
            catch
            {
                return null;
            }
        }
    }
}
