/*
 * Carries the per-side, per-facade-group settings handed to FacadeDimeRuntimeContext.BeginScope,
 * which copies its two allowed-wall sets, WallReferenceMode and GroupLabel into the static
 * context.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Scope of one plan side and facade group: station range, placement anchor and the walls
    /// that may be dimensioned.
    /// </summary>
    public sealed class FacadeDimeScope
    {
        public int ComponentId;
        public int FacadeGroupId;
        public string Orientation = "";
        public XYZ StationAxis;
        public XYZ OutwardDirection;
        public double FacadeStartStation;
        public double FacadeEndStation;
        public double ExteriorPlacementAnchor;
        public HashSet<long> AllowedExteriorWallIds = new HashSet<long>();
        public HashSet<long> AllowedOpeningHostWallIds = new HashSet<long>();
        public HashSet<long> ParallelExteriorWallIds = new HashSet<long>();
        public HashSet<long> ReturnConnectorIds = new HashSet<long>();
        public HashSet<long> RejectedInteriorContinuationIds = new HashSet<long>();
        public FacadeDimeRuntimeContext.WallReferenceMode WallReferenceMode = FacadeDimeRuntimeContext.WallReferenceMode.ExteriorFace;
        public long StartCornerWallId;
        public long EndCornerWallId;
        public double MaximumRecessDepthMm;
        public bool DeepSplitTriggered;
        /// <summary>
        /// Built from the ids and orientation, e.g. ComponentId 2, FacadeGroupId 3 and Orientation
        /// "N" give "C2-F3-N"; with the default empty Orientation the label ends in a dash.
        /// </summary>
        public string GroupLabel
        {
            get { return "C" + ComponentId + "-F" + FacadeGroupId + "-" + Orientation; }
        }
        /// <summary>
        /// Checks only the exterior set, and an empty set allows nothing.
        /// FacadeDimeRuntimeContext.AllowsWall differs: it also admits opening host walls and
        /// allows everything when its set is empty.
        /// </summary>
        public bool AllowsWall(long wallId)
        {
            return AllowedExteriorWallIds != null && AllowedExteriorWallIds.Contains(wallId);
        }
        /// <summary>
        /// Checks the opening-host set alone; a wall in both sets passes both checks.
        /// </summary>
        public bool AllowsOpeningHost(long wallId)
        {
            return AllowedOpeningHostWallIds != null && AllowedOpeningHostWallIds.Contains(wallId);
        }
    }
}
