/*
 * Declares two nested data holders for the partial command class: one groups element ids and walls
 * into outcome lists, and the other holds a single wall's geometry, classification and status.
 * Neither contains logic.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Every list starts empty rather than null, so callers can add to it without checks. Ids
        /// are kept as long numbers rather than element objects.
        /// </summary>
        private class WallIdTracker
        {
            public List<long> CandidateWallIds = new List<long>();
            public List<long> MovedWallIds = new List<long>();
            public List<long> SkippedWallIds = new List<long>();
            public List<long> FailedWallIds = new List<long>();
            public List<long> CreatedDimensionIds = new List<long>();
            public List<long> DeletedDimensionIds = new List<long>();
            public List<long> KeptDimensionIds = new List<long>();
            public List<long> JoinedWallIds = new List<long>();
            public List<long> UnjoinedWallIds = new List<long>();

            /// <summary>
            /// These wall lists are separate from the id lists, and nothing here keeps MovedWalls
            /// and MovedWallIds in step.
            /// </summary>
            public List<Wall> MovedWalls = new List<Wall>();

            public List<Wall> SkippedWalls = new List<Wall>();
        }

        /// <summary>
        /// String fields start as empty strings, so unassigned text never reads as null.
        /// </summary>
        private sealed class WallAuditRecord
        {
            public long WallId;

            public string WallName = "";

            public string WallTypeName = "";

            /// <summary>
            /// Left at zero when no host wall is assigned.
            /// </summary>
            public long HostWallId;

            public string HostWallName = "";

            public bool IsExterior;

            public bool IsStructural;

            public double StartOffset;

            public double EndOffset;

            public double Length;

            public double Height;

            public double Thickness;

            public string FunctionName = "";

            public bool IsMoved;

            public bool IsJoined;

            public string SideName = "";

            public string Status = "";

            public string Note = "";

            public bool HasOpenings;

            public bool IsCladding;

            public bool IsInterior;

            public bool IsSkipped;

            /// <summary>
            /// Stays false until code sets it, like every other flag here.
            /// </summary>
            public bool IsValid;
        }
    }
}
