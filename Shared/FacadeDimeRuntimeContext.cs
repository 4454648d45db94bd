/*
 * Holds process-wide static state that switches facade-scoped dimensioning on and off. Begin or
 * BeginScope set the mode, wall filter and label, and End resets everything to the inactive
 * defaults. Other code asks AllowsWall and PreferCenterlineReferences, and both fall back to
 * unrestricted behaviour while the context is inactive. Because the state is static and shared, a
 * Begin left without a matching End keeps filtering every later call.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Session-only context for facade-scoped dimension generation: active state, UI suppression,
    /// wall reference mode and the set of walls that may be dimensioned.
    /// </summary>
    public static class FacadeDimeRuntimeContext
    {
        /// <summary>
        /// Explicit values 0 and 1; ExteriorFace is the default that End restores.
        /// </summary>
        public enum WallReferenceMode
        {
            ExteriorFace = 0,
            Centerline = 1
        }

        public static bool IsActive { get; private set; }
        public static bool SuppressUi { get; private set; }
        public static bool DetailedDiagnostics { get; private set; }
        public static WallReferenceMode ReferenceMode { get; private set; }
        public static string GroupLabel { get; private set; }
        public static HashSet<long> AllowedWallIds { get; private set; }
        public static FacadeDimeScope ActiveScope { get; private set; }

        /// <summary>
        /// Copies the given ids into a new set, so later changes to the caller's collection do not
        /// affect filtering. Null gives an empty set, which AllowsWall treats as allowing every
        /// wall. Any previous scope is cleared.
        /// </summary>
        public static void Begin(ICollection<long> allowedWallIds, WallReferenceMode referenceMode, string groupLabel, bool suppressUi, bool detailedDiagnostics)
        {
            IsActive = true;
            SuppressUi = suppressUi;
            DetailedDiagnostics = detailedDiagnostics;
            ReferenceMode = referenceMode;
            GroupLabel = groupLabel ?? "";
            AllowedWallIds = allowedWallIds != null
                ? new HashSet<long>(allowedWallIds)
                : new HashSet<long>();
            ActiveScope = null;
        }

        /// <summary>
        /// A null scope ends the context instead of activating it. Diagnostics are always off on
        /// this path, and the allowed set is the union of the scope's exterior walls and opening
        /// host walls.
        /// </summary>
        public static void BeginScope(FacadeDimeScope scope, bool suppressUi)
        {
            if (scope == null)
            {
                End();
                return;
            }

            IsActive = true;
            SuppressUi = suppressUi;
            DetailedDiagnostics = false;
            ReferenceMode = scope.WallReferenceMode;
            GroupLabel = scope.GroupLabel ?? "";
            AllowedWallIds = new HashSet<long>(scope.AllowedExteriorWallIds);
            foreach (long id in scope.AllowedOpeningHostWallIds)
            {
                AllowedWallIds.Add(id);
            }
            ActiveScope = scope;
        }

        public static void End()
        {
            IsActive = false;
            SuppressUi = false;
            DetailedDiagnostics = false;
            ReferenceMode = WallReferenceMode.ExteriorFace;
            GroupLabel = "";
            AllowedWallIds = null;
            ActiveScope = null;
        }

        /// <summary>
        /// Returns true for every wall while inactive or when the allowed set is empty; e.g. after
        /// Begin(null, …) any id passes, while after Begin({5}, …) only 5 does.
        /// </summary>
        public static bool AllowsWall(long wallId)
        {
            if (!IsActive || AllowedWallIds == null || AllowedWallIds.Count == 0)
                return true;
            return AllowedWallIds.Contains(wallId);
        }

        /// <summary>
        /// False while inactive, even if ReferenceMode was left at Centerline.
        /// </summary>
        public static bool PreferCenterlineReferences
        {
            get { return IsActive && ReferenceMode == WallReferenceMode.Centerline; }
        }
    }
}
