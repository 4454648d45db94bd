using Autodesk.Revit.DB;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// A candidate face of a wall that a dimension can attach to. The XYZ and Reference fields
        /// start null and IsValid starts false, so a new instance counts as unusable until it is
        /// filled in and marked valid.
        /// </summary>
        private class WallFaceReference
        {
            public Wall Wall;
            public Reference Reference;
            public string Kind;
            public XYZ Origin;
            public XYZ Normal;
            public double Offset;
            public XYZ Direction;
            public bool IsExterior;
            public string Description;
            public bool IsValid;
        }

        private class ChainStation
        {
            public L Source;
            public double Position;
            public XYZ Point;
            public bool Included;
            public bool IsStart;
            public bool IsEnd;
            public bool IsOpening;
            public bool IsCorner;
            public double Distance;
            public string Reason;
        }

        /// <summary>
        /// Two references with their positions, ids, kinds and labels. Unlike the audit record,
        /// Status here starts null, so check it before use.
        /// </summary>
        private class ReferencePair
        {
            public Reference FirstReference;
            public double FirstPosition;
            public long FirstElementId;
            public string FirstKind;
            public string FirstLabel;
            public Reference SecondReference;
            public double SecondPosition;
            public long SecondElementId;
            public string SecondKind;
            public string SecondLabel;
            public bool IsValid;
            public string Status;
            public bool IsDuplicate;
            public bool IsTooShort;
            public bool IsSkipped;
        }

        /// <summary>
        /// One record per processed side. The flags start false, so only the outcomes that were
        /// actually set show in the record.
        /// </summary>
        private sealed class SideAuditRecord
        {
            public long WallId;
            public long HostId;
            public double Length;
            public double Offset;
            public double StartParameter;
            public double EndParameter;
            public double Tolerance;
            public bool HasOpenings;
            public bool HasChain;
            public bool HasOverall;
            public bool UsedFallback;
            public bool IsCurtainWall;
            public bool IsSkipped;
            public bool IsDuplicate;
            public bool IsFailed;
            public bool IsMerged;
            /// <summary>
            /// These strings start empty rather than null, so a record can be summarized before
            /// every field is filled; a null is possible only if one is reassigned.
            /// </summary>
            public string SideName = "";
            public string WallType = "";
            public string Status = "";
            public string Reason = "";
            public string OpeningSummary = "";
            public string ChainSummary = "";
            public string Notes = "";
        }

        /// <summary>
        /// The plan for a single dimension line. The Min and Max bounds default to zero, so they
        /// hold real extents only after they are assigned.
        /// </summary>
        private class DimensionLinePlan
        {
            public string Name;
            public XYZ Start;
            public XYZ End;
            public double Length;
            public double Offset;
            public Reference StartReference;
            public Reference EndReference;
            public string StartKind;
            public string EndKind;
            public string StartLabel;
            public string EndLabel;
            public bool IsHorizontal;
            public string Status;
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
            public double MinZ;
            public double MaxZ;
            public double Elevation;
            public double Tolerance;
            public bool HasStart;
            public bool HasEnd;
            public double StartOffset;
            public double EndOffset;
            public long StartElementId;
            public long EndElementId;
            public bool StartIsWall;
            public bool EndIsWall;
            /// <summary>
            /// Each plan gets its own lists when it is created, so adding ids to one plan never
            /// touches another, and a fresh plan's lists are empty, never null.
            /// </summary>
            public System.Collections.Generic.List<long> ReferencedIds = new System.Collections.Generic.List<long>();
            public System.Collections.Generic.List<long> OpeningIds = new System.Collections.Generic.List<long>();
            public System.Collections.Generic.List<long> WindowIds = new System.Collections.Generic.List<long>();
            public System.Collections.Generic.List<long> DoorIds = new System.Collections.Generic.List<long>();
            public System.Collections.Generic.List<long> WallIds = new System.Collections.Generic.List<long>();
            public System.Collections.Generic.List<long> GridIds = new System.Collections.Generic.List<long>();
            public System.Collections.Generic.List<long> SkippedIds = new System.Collections.Generic.List<long>();
            public System.Collections.Generic.List<long> DuplicateIds = new System.Collections.Generic.List<long>();
            public System.Collections.Generic.List<long> FailedIds = new System.Collections.Generic.List<long>();
            /// <summary>
            /// Walls and SkippedWalls hold Wall objects rather than ids, so they are only
            /// meaningful while the document they came from is open.
            /// </summary>
            public System.Collections.Generic.List<Wall> Walls = new System.Collections.Generic.List<Wall>();
            public System.Collections.Generic.List<Wall> SkippedWalls = new System.Collections.Generic.List<Wall>();
        }
    }
}
