/*
 * Declares private nested enums and data holders that FullStackDimensionCommandV5Auto uses to
 * model facades side by side: sides with outward and axis vectors, walls, openings, recesses,
 * reference candidates, chain groups and per-side audit records. It also has one helper that reads
 * whether a named side succeeded in a results report. The holder types have no behavior. Their
 * fields start at zero, null or false, except the collections and a few strings, which start empty
 * but non-null, so code can add to them without a null check. Most ids are long, but a few fields
 * are ElementId.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// The first member has value zero, so an unset SideDirection field reads as Left, not
        /// Unknown.
        /// </summary>
        private enum SideDirection
        {
            Left,
            Right,
            Top,
            Bottom,
            Interior,
            Unknown
        }
        /// <summary>
        /// As with SideDirection, default(SegmentKind) is Wall because it is the first member, so
        /// an unassigned field does not read as Unknown.
        /// </summary>
        private enum SegmentKind
        {
            Wall,
            Opening,
            Corner,
            Gap,
            Overall,
            Unknown
        }

        /// <summary>
        /// Returns whether the side named name has a successful result in report.SideResults.
        /// SideResults must not be null, because Enumerable.FirstOrDefault throws
        /// ArgumentNullException on a null source.
        /// </summary>
        static bool TrySideCreatedDimensionsOk(string name, ref FullStackDimensionCommandV5Auto.SideResultsReport report)
        {
            // Null entries are skipped, and the name comparison is exact and case-sensitive. Only
            // the first matching entry counts, so later entries with the same SideName are
            // ignored.
            var r = System.Linq.Enumerable.FirstOrDefault(report.SideResults, (FullStackDimensionCommandV5.SideDimensionResultV5 x) => x != null && x.SideName == name);
            // Returns false both when no entry matches, including when the list is empty, and when
            // the match has Success set to false.
            return r != null && r.Success;
        }

        /// <summary>
        /// IsValid starts false, so a new side counts as invalid until code sets it after filling
        /// the three vectors.
        /// </summary>
        private class FacadeSideV2
        {
            public string Name;
            public XYZ Outward;
            public XYZ Axis;
            public XYZ Origin;
            public bool IsValid;
        }

        /// <summary>
        /// Holds a live Revit Wall next to a Revit Line and vectors derived alongside it. Nothing
        /// here keeps these in sync if the wall changes after the object is filled.
        /// </summary>
        private class WallInfoV2
        {
            public Wall Wall;
            public Line Line;
            public XYZ Direction;
            public XYZ Normal;
            public double Width;
            public bool IsExterior;
            public bool IsCurtain;
        }

        /// <summary>
        /// Info points to a shared WallInfoV2 object, and WallId repeats a wall id as a long.
        /// Nothing links the two, so they can disagree if they are set apart.
        /// </summary>
        private class WallFaceV2
        {
            public WallInfoV2 Info;
            public long WallId;
            public XYZ FacePoint;
            public XYZ Start;
            public XYZ End;
            public double Station;
            public double StartStation;
            public double EndStation;
            public double Depth;
            public double Distance;
            public bool IsVisible;
            public bool IsOccluded;
        }

        /// <summary>
        /// WallId is an ElementId while HostId is a long. Compare them only after converting one to
        /// the other's form.
        /// </summary>
        private class WallCandidateV2
        {
            public Wall Wall;
            public ElementId WallId;
            public XYZ Direction;
            public XYZ Start;
            public XYZ End;
            public double Length;
            public double Width;
            public double Station;
            public double StartStation;
            public double EndStation;
            public double Depth;
            public double Offset;
            public bool IsExterior;
            public bool IsCurtain;
            public bool IsShaft;
            public bool IsRecess;
            public string Kind;
            public string Reason;
            public int SideIndex;
            public int Order;
            public XYZ FacePoint;
            public XYZ FaceNormal;
            public bool Accepted;
            public long HostId;
        }

        /// <summary>
        /// ConnectedIds is a list, not a set, so the same id can appear more than once. It starts
        /// empty so callers can add to it directly.
        /// </summary>
        private class RecessWallV2
        {
            public Wall Wall;
            public long WallId;
            public XYZ Direction;
            public XYZ Normal;
            public double Length;
            public double Width;
            public double Station;
            public double StartStation;
            public double EndStation;
            public double Depth;
            public double Offset;
            public int SideIndex;
            public int Order;
            public string Kind;
            public string Reason;
            public bool IsRecess;
            public bool IsReturn;
            public bool Accepted;
            public List<long> ConnectedIds = new List<long>();
        }

        /// <summary>
        /// TraceElementId defaults to a fixed nonzero id, while every other id field defaults to
        /// zero.
        /// </summary>
        private class FacadeTraceV2
        {
            public long TraceElementId = 3466756L;
            public long ViewId;
            public long LevelId;
            public long SideWallId;
            public long HostId;
            public double MinStation;
            public double MaxStation;
            public double MinDepth;
            public double MaxDepth;
            public double FacadeDepth;
            public double Tolerance;
            public XYZ Origin;
            public double Offset;
            public double Length;
            public bool Found;
            public bool Accepted;
            /// <summary>
            /// IncludedIds and ExcludedIds are separate sets, and nothing here stops one id from
            /// being in both.
            /// </summary>
            public HashSet<long> IncludedIds = new HashSet<long>();
            public HashSet<long> ExcludedIds = new HashSet<long>();
            /// <summary>
            /// Keyed by long id with a pair of doubles for each key. Dictionary.Add throws on a
            /// repeated key, while the indexer setter replaces the old pair.
            /// </summary>
            public Dictionary<long, Tuple<double, double>> Spans = new Dictionary<long, Tuple<double, double>>();
            public List<RecessWallV2> Recesses = new List<RecessWallV2>();
        }

        /// <summary>
        /// StartReference and EndReference each come with a source string and a point. Info is
        /// typed as FacadeTerminalTraceV5Auto.
        /// </summary>
        private class FacadeWallV2
        {
            public long WallId;
            public Wall Wall;
            public double Station;
            public double StartStation;
            public double EndStation;
            public double Depth;
            public double Width;
            public double Length;
            public double Offset;
            public FacadeTerminalTraceV5Auto Info;
            public string Role;
            public bool IsExterior;
            public bool IsVisible;
            public bool Accepted;
            public Autodesk.Revit.DB.Reference StartReference;
            public Autodesk.Revit.DB.Reference EndReference;
            public string StartSource;
            public string EndSource;
            public XYZ StartPoint;
            public XYZ EndPoint;
            public string Reason;
            public List<long> JoinedIds = new List<long>();
        }

        /// <summary>
        /// Describes a single reference occurrence with its role, host, kind, station and source
        /// text. Sides keep separate lists of these for opening, wall and overall chains.
        /// </summary>
        private class OccurrenceV2
        {
            public string Role;
            public long HostId;
            public Autodesk.Revit.DB.Reference Reference;
            public string Kind;
            public double Station;
            public string Source;
        }

        /// <summary>
        /// IsDoor, IsWindow and IsCurtain are independent flags, as are Accepted and Rejected. With
        /// both of those false, an opening is still undecided.
        /// </summary>
        private class FacadeOpeningV2
        {
            public long OpeningId;
            public long HostId;
            public string Kind;
            public double Station;
            public double Width;
            public double StartStation;
            public double EndStation;
            public double Depth;
            public double HostDepth;
            public double Offset;
            public double Height;
            public DimensionEdgeCandidateV5 Info;
            public List<long> HostIds = new List<long>();
            public bool IsDoor;
            public string Reason;
            public bool IsWindow;
            public bool IsCurtain;
            public bool IsRecessed;
            /// <summary>
            /// RecessNote and HostNote start as empty strings, so they can be appended to or logged
            /// without a null check.
            /// </summary>
            public string RecessNote = "";
            public string HostNote = "";
            public List<long> RecessWallIds = new List<long>();
            public bool Accepted;
            public bool Rejected;
            public bool IsCrossLevel;
            public bool IsVisible;
            public List<long> RejectedIds = new List<long>();
            public bool IsValid;
        }

        /// <summary>
        /// WallCount, OpeningCount and CurtainCount are plain ints, separate from Walls.Count and
        /// the id sets, and nothing updates one from the other.
        /// </summary>
        private class FacadeSideRunV2
        {
            public string Name;
            public XYZ Outward;
            public XYZ Axis;
            public XYZ Origin;
            public double MinStation;
            public double MaxStation;
            public int WallCount;
            public int OpeningCount;
            public int CurtainCount;
            public bool OpeningChainCreated;
            public bool WallChainCreated;
            public bool OverallCreated;
            public string FailureReason;
            public List<FacadeWallV2> Walls = new List<FacadeWallV2>();
            public List<FacadeOpeningV2> Openings = new List<FacadeOpeningV2>();
            /// <summary>
            /// These id sets collapse duplicates, while the Walls and Openings lists beside them
            /// keep every entry added.
            /// </summary>
            public HashSet<long> WallIds = new HashSet<long>();
            public HashSet<long> OpeningIds = new HashSet<long>();
            public HashSet<long> CurtainIds = new HashSet<long>();
            public HashSet<long> RecessIds = new HashSet<long>();
            public List<OccurrenceV2> OpeningOccurrences = new List<OccurrenceV2>();
            public List<OccurrenceV2> WallOccurrences = new List<OccurrenceV2>();
            public List<OccurrenceV2> OverallOccurrences = new List<OccurrenceV2>();
        }

        /// <summary>
        /// Ties one Revit Reference to a station, a point and an offset for a single wall, with the
        /// wall stored both as a long id and as the element.
        /// </summary>
        private class WallLineV2
        {
            public Autodesk.Revit.DB.Reference Reference;
            public double Station;
            public XYZ Point;
            public double Offset;
            public long WallId;
            public Wall Wall;
        }

        /// <summary>
        /// Accepted and Rejected are separate flags here too. IsEdge marks the reference as an edge
        /// rather than some other kind.
        /// </summary>
        private class OpeningReferenceV2
        {
            public string Role;
            public long OpeningId;
            public Autodesk.Revit.DB.Reference Reference;
            public string Kind;
            public double Station;
            public XYZ Start;
            public XYZ End;
            public bool IsEdge;
            public string Source;
            public string Reason;
            public bool Accepted;
            public bool Rejected;
        }

        /// <summary>
        /// IsWall, IsOpening and IsTerminal are independent bools, so a candidate can carry any mix
        /// of them. OwnerId and HostId are both long.
        /// </summary>
        private class ReferenceCandidateV2
        {
            public string Role;
            public Autodesk.Revit.DB.Reference Reference;
            public double Station;
            public XYZ Point;
            public long OwnerId;
            public long HostId;
            public string Kind;
            public string Source;
            public bool IsWall;
            public bool IsOpening;
            public bool IsTerminal;
            public double Depth;
            public string Reason;
            public bool Accepted;
        }

        /// <summary>
        /// LeftCount, RightCount and CenterCount are stored apart from HasReferences, and nothing
        /// here derives one from the others.
        /// </summary>
        private class FamilyV2
        {
            public string Role;
            public long InstanceId;
            public string FamilyName;
            public string TypeName;
            public long HostId;
            public bool IsDoor;
            public string Category;
            public bool IsWindow;
            public string Mark;
            public string LevelName;
            public double Width;
            public double Height;
            public double Station;
            public bool IsCurtain;
            public bool IsMirrored;
            public string ReferenceKind;
            public string Reason;
            public bool Accepted;
            public int LeftCount;
            public bool HasReferences;
            public int RightCount;
            public int CenterCount;
            public string Source;
            public string Note;
        }

        /// <summary>
        /// Stores the host as a Wall element but the opening as a long id.
        /// </summary>
        private class PlacementV2
        {
            public long OpeningId;
            public Wall Host;
            public double Station;
            public double StartStation;
            public double EndStation;
            public double Width;
            public double Depth;
        }

        /// <summary>
        /// OwnerId is an ElementId, unlike the long owner and host ids in ReferenceCandidateV2 and
        /// OccurrenceV2.
        /// </summary>
        private class GroupReferenceV2
        {
            public Autodesk.Revit.DB.Reference Reference;
            public double Station;
            public int Order;
            public string Role;
            public ElementId OwnerId;
            public string Kind;
            public string Source;
        }

        /// <summary>
        /// Holds one chain member's station values (left, right, center, start and end) with
        /// depths, tolerance and gap. All are plain doubles that start at zero.
        /// </summary>
        private class MemberV2
        {
            public long MemberId;
            public string Role;
            public string Kind;
            public long HostId;
            public double Station;
            public double Width;
            public double StartStation;
            public double EndStation;
            public double Depth;
            public double HostDepth;
            public double Offset;
            public double Height;
            public double LeftStation;
            public double RightStation;
            public double CenterStation;
            public double FaceDepth;
            public double LineDepth;
            public double Tolerance;
            public double Gap;
            public bool Accepted;
            public string Reason;
            public bool IsTerminal;
            public string Source;
            public string Note;
        }

        /// <summary>
        /// ReferenceCount is stored apart from ReferenceIds.Count. StartId and EndId are long ids
        /// stored next to the matching references and kinds.
        /// </summary>
        private class ChainGroupV2
        {
            public int Index;
            public string Role;
            public double Offset;
            public double StartStation;
            public double EndStation;
            public int ReferenceCount;
            public double Length;
            public double MinDepth;
            public double MaxDepth;
            public double Depth;
            public Autodesk.Revit.DB.Reference StartReference;
            public Autodesk.Revit.DB.Reference EndReference;
            public double StartOffset;
            public double EndOffset;
            public long StartId;
            public long EndId;
            public string StartKind;
            public string EndKind;
            public int Order;
            public bool Created;
            public bool Valid;
            public string Reason;
            public string Note;
            public List<long> MemberIds = new List<long>();
            public List<long> ReferenceIds = new List<long>();
        }

        /// <summary>
        /// Line here is a WallLineV2 holder, not an Autodesk.Revit.DB.Line like the field of the
        /// same name in WallInfoV2.
        /// </summary>
        private class WallLineCandidateV2
        {
            public Wall Wall;
            public WallLineV2 Line;
            public XYZ Start;
            public XYZ End;
            public double Station;
            public string Kind;
            public bool Accepted;
            public string Reason;
        }

        /// <summary>
        /// Source points to an OpeningVisibilityItem. IsStart, IsEnd, IsOpening and IsCorner are
        /// independent flags on one station.
        /// </summary>
        private class ChainStation
        {
            public OpeningVisibilityItem Source;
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
        /// Mirrors every field for the first and second reference. IsValid, IsDuplicate, IsTooShort
        /// and IsSkipped are independent flags next to the free-text Status.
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
        /// Sealed, so it cannot be subclassed. Every string field starts empty, which lets audit
        /// text be built from a new record without null checks.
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
            public string SideName = "";
            public string WallType = "";
            public string Status = "";
            public string Reason = "";
            public string OpeningSummary = "";
            public string ChainSummary = "";
            public string Notes = "";
        }

        /// <summary>
        /// Reference here is the same Autodesk.Revit.DB.Reference written out in full in other
        /// types.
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
            /// <summary>
            /// The bounds start at zero, not at empty or infinite values, so a new plan's box is
            /// the origin point until it is filled.
            /// </summary>
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
            public double MinZ;
            public double MaxZ;
            public double Elevation;
            public double Tolerance;
            /// <summary>
            /// HasStart and HasEnd are not tied to StartReference or EndReference being set and
            /// must be updated by whoever fills them.
            /// </summary>
            public bool HasStart;
            public bool HasEnd;
            public double StartOffset;
            public double EndOffset;
            public long StartElementId;
            public long EndElementId;
            public bool StartIsWall;
            public bool EndIsWall;
            /// <summary>
            /// The fully qualified lists are the same List&lt;long&gt; and List&lt;Wall&gt; types
            /// as elsewhere. Each starts empty and allows duplicate entries.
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
            public System.Collections.Generic.List<Wall> Walls = new System.Collections.Generic.List<Wall>();
            public System.Collections.Generic.List<Wall> SkippedWalls = new System.Collections.Generic.List<Wall>();
        }
    }
}
