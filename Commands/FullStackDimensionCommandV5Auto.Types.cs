/*
 * Declares the shared data carriers, enums and alias properties of the partial
 * FullStackDimensionCommandV5Auto class, plus three GW11 station constants and a helper that turns
 * a station into a whole-millimetre key. Most types are bags of public fields with no logic, so
 * each piece fills and reads them directly and nothing here checks ranges, order or consistency.
 * Stations and depths are in feet, the Revit internal length unit, while members ending in Mm hold
 * millimetres; 304.8 converts between them. Several classes expose one backing member under many
 * property names, so a write through any alias is seen through all of them. Every List and
 * Dictionary field here starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    // The nested data types the FullStackDimensionCommandV5Auto pieces use and no piece defines. Where
    // pieces spell one concept differently, the other spellings are pointed at one type here.
    public partial class FullStackDimensionCommandV5Auto
    {
        // The GW11 opening's stations along the west facade and the tolerance the opening-terminal
        // check uses for them (5306 mm, 7214 mm, 150 mm, as in the 001 terminal validation).
        private const double GW11_StationA_Ft = 5306.0 / 304.8;
        /// <summary>
        /// Dividing by 304.8 turns millimetres into feet. 7214 mm is about 23.67 ft and station A's
        /// 5306 mm about 17.41 ft, so the opening spans about 1908 mm, or 6.26 ft.
        /// </summary>
        private const double GW11_StationB_Ft = 7214.0 / 304.8;
        /// <summary>
        /// 150 mm is about 0.49 ft. All three values are const and fixed at compile time, so they
        /// are changed here in millimetres, keeping the / 304.8 conversion.
        /// </summary>
        private const double GW11_StationTol_Ft = 150.0 / 304.8;

        /// <summary>A station rounded to whole millimetres, as the opening-chain grouping key; 0 for a station at the origin.</summary>
        private static long RoundedStationKeyAuto(double station)
        {
            // Multiplies feet by 304.8 and rounds to a whole millimetre, so stations less than
            // about half a millimetre apart share a key: 1.0 ft gives 304.8, key 305, and 17.408
            // ft gives key 5306. Math.Round uses banker's rounding, so an exact 2.5 mm gives 2,
            // not 3. Negative stations keep their sign, and anything within 1e-6 ft of zero, of
            // either sign, yields 0.
            return Math.Abs(station) < 1e-6 ? 0L : (long)Math.Round(station * 304.8);
        }

        /// <summary>
        /// How much of a wall the facade shows, held in FacadeSpanEntryV5.Role. With no explicit
        /// values Full is 0, so a new entry reads Full until Partial or Hidden is assigned.
        /// </summary>
        private enum FacadeSpanRoleV5
        {
            Full,
            Partial,
            Hidden
        }

        /// <summary>
        /// The role a FacadeIntervalV5 carries. Primary is the zero value, so an interval whose
        /// Role is never set counts as Primary.
        /// </summary>
        private enum FacadeRoleV5
        {
            Primary,
            ExtensionPrimary
        }

        /// <summary>
        /// The class stored in ChainWallVisibilityDecision.Class. MeasurableExteriorAccessible is
        /// the zero value, so a fresh decision reads as accessible until it is set to
        /// MeasurableExteriorViolating.
        /// </summary>
        private enum ChainWallClass
        {
            MeasurableExteriorAccessible,
            MeasurableExteriorViolating
        }

        /// <summary>
        /// The kind held in OpeningVisibilityItem.ClassificationKind. RecessWindow is the zero
        /// value, so an item that is never classified reads as RecessWindow, not
        /// UnclassifiedOpening.
        /// </summary>
        private enum OpeningClassification5Kind
        {
            RecessWindow,
            UnclassifiedOpening
        }

        private enum j
        {
            a,
            B,
            c
        }

        /// <summary>
        /// The class held in OpeningVisibilityRecordV5.Classification, with FullyVisible as its
        /// default. Casting between it and OpeningVisibilityKind by number would turn
        /// RecessedExteriorOpening (2) into FullyOccluded (2), so the two are kept apart.
        /// </summary>
        private enum OpeningVisibilityClassAuto
        {
            FullyVisible,
            PartiallyVisible,
            RecessedExteriorOpening
        }

        /// <summary>
        /// Here 0 is FullyHidden, while in OpeningVisibilityKind 0 is FullyVisible. Converting
        /// between these visibility enums by number would invert their meaning.
        /// </summary>
        private enum OpeningVisibility
        {
            FullyHidden,
            RecessedExterior
        }

        /// <summary>
        /// Held in OpeningVisibilityRecord.Classification. A fresh record therefore starts as
        /// FullyVisible, and it reads PartiallyOccluded or FullyOccluded only once one of those is
        /// assigned.
        /// </summary>
        private enum OpeningVisibilityKind
        {
            FullyVisible,
            PartiallyOccluded,
            FullyOccluded
        }

        /// <summary>
        /// A two-state wall visibility; Visible is the zero default.
        /// </summary>
        private enum WallVisibility
        {
            Visible,
            OnFacade
        }

        /// <summary>
        /// The category of a FacadeVisibilitySegmentAuto. FullyVisible is 0, so a segment whose
        /// Category is never set looks fully visible, and VisibilityUnresolved must be assigned
        /// explicitly to mark an undecided segment.
        /// </summary>
        private enum FacadeVisibilityCategoryAuto
        {
            FullyVisible,
            VisibleInterval,
            HiddenByNearerFacade,
            PerpendicularConnector,
            FacadeNotProjected,
            VisibilityUnresolved
        }

        /// <summary>
        /// One wall's verdict, listed in OpeningVisibilityClassification.ChainWalls and keyed by
        /// WallId. Nothing here prevents two entries for the same wall.
        /// </summary>
        private class ChainWallVisibilityDecision
        {
            public ChainWallClass Class;
            public long WallId;
        }

        /// <summary>
        /// An opening found on a side, kept in OpeningVisibilityClassification.AcceptedOpenings.
        /// The core stations default to 0.0, which is also a legal station, so a zero core alone
        /// cannot tell an unset opening from one at the origin.
        /// </summary>
        private class DetectedOpening
        {
            public bool Accepted;
            public double CoreLowerStationFt;
            public double CoreUpperStationFt;
            public long ElementId;
            public bool HasUsableCore;
        }

        /// <summary>
        /// One candidate edge for a dimension chain: where it lies, the Revit reference to
        /// dimension to, and many role flags. Station and Point are separate positions, as are
        /// ElementId and SourceElementId and OpeningId and SourceOpeningId. Filling one leaves its
        /// twin at null or zero, so readers use the member its producer wrote.
        /// </summary>
        private class DimensionEdgeCandidateV5
        {
            public double x;
            /// <summary>
            /// Null until assigned, so code that reads the opening of an edge needs a null check.
            /// </summary>
            public EdgeOpeningAuto opening;
            /// <summary>
            /// acceptedAsOpening, AcceptedForOpeningDimension, IsAcceptedOpeningEdge, IsOpening and
            /// IsOpeningReference are independent bools. Setting one does not set the others.
            /// </summary>
            public bool acceptedAsOpening;
            public bool AcceptedForOpeningDimension;
            public bool AcceptedInFacadeChainConstruction;
            public string EdgeRole;
            public long ElementId;
            public long HostWallId;
            public bool IsAcceptedOpeningEdge;
            public bool IsBulkhead;
            public bool IsExtensionCorner;
            public bool IsFacadeTerminal;
            public bool IsIntermediateNonOpening;
            public bool isIntermediateReference;
            public bool IsOpening;
            public bool IsOpeningReference;
            public bool IsUnexpected;
            public long OpeningId;
            public string OpeningMarkValue;
            public XYZ Point;
            /// <summary>
            /// Ref and Reference are two separate Revit reference fields, not aliases. Both start
            /// null, and writing one leaves the other as it was.
            /// </summary>
            public Reference Ref;
            public Reference Reference;
            /// <summary>
            /// Role and EdgeRole are independent strings, both null until set; Source is a third
            /// free-text field.
            /// </summary>
            public string Role;
            public double sj;
            public string Source;
            public long SourceElementId;
            public long SourceOpeningId;
            /// <summary>
            /// Position along the side's station axis in feet, like every station here, so
            /// RoundedStationKeyAuto can turn it into a millimetre key.
            /// </summary>
            public double Station;
        }

        /// <summary>
        /// A reference tagged with a free-text Kind. IsInterior and IsTerminal are not tied
        /// together, so an edge can be both or neither.
        /// </summary>
        private class EdgeRefAuto
        {
            public string Kind;
            public bool IsInterior;
            public bool IsTerminal;
            public Reference Ref;
        }

        /// <summary>
        /// A start-to-end station span in feet. Because both stations default to 0, an empty bundle
        /// looks like a zero-length span at the origin unless HasAny is checked.
        /// </summary>
        private class ExtentBundle
        {
            public double EndStation;
            public bool HasAny;
            public double StartStation;
        }

        /// <summary>
        /// One entry of OpeningVisibilityClassification.ExteriorBoundaries. Decided defaults to
        /// false alongside stations of 0.0, so the stations alone do not show whether a boundary
        /// was set.
        /// </summary>
        private class ExteriorBoundaryDecision
        {
            public bool Decided;
            public double StationA;
            public double StationB;
        }

        /// <summary>
        /// One wall face tested as a candidate, with its centroid, normal and the wall's thickness.
        /// The outside test is recorded twice, as text in OutsideTestResult and as the
        /// OutsideTestPassed bool, and the two are set separately. RejectionReason stays null
        /// unless something writes it.
        /// </summary>
        private class ExteriorWallFaceCandidateRecord
        {
            public XYZ FaceCentroid;
            public Wall Wall;
            public FacadeWallEndFaceAuto EndFace;
            public XYZ FaceNormal;
            public double WallThickness;
            public string OutsideTestResult;
            public bool OutsideTestPassed;
            public string RejectionReason;
        }

        /// <summary>
        /// A wall with one face station, kept in OpeningVisibilityClassification.FaceCandidates.
        /// WallId is a separate long, so it can disagree with the Wall's own id if only one of them
        /// is set.
        /// </summary>
        private class FacadeCandidateAuto
        {
            public double FaceStation;
            public Wall Wall;
            public long WallId;
        }

        /// <summary>
        /// A candidate face of a wall: the Revit reference to dimension to, its area, Origin and
        /// Representative points, and OutwardStation. ReturnFaceCandidate.Face holds one of these.
        /// </summary>
        private class FacadeFaceCandidate
        {
            public double Area;
            public XYZ Origin;
            public double OutwardStation;
            public Reference Reference;
            public XYZ Representative;
            public Wall Wall;
            public long WallId;
        }

        /// <summary>
        /// A wall's interval on a side, listed in OpeningVisibilityClassification.FacadeIntervals.
        /// LowerStation/UpperStation and VisibleStart/VisibleEnd are separate pairs. Each visible
        /// end carries a point, a Revit reference and a stable-representation string, all set
        /// independently. Role defaults to Primary.
        /// </summary>
        private class FacadeIntervalV5
        {
            public double Depth;
            public bool HasStableEndFaceReferences;
            public bool IntervalAcceptedByIdenticalUpperLowerReferences;
            public bool IntervalReferenceIsAuthoritative;
            public double LowerStation;
            public string ReferenceFailureDetail;
            public FacadeRoleV5 Role;
            public double UpperStation;
            public double VisibleEnd;
            public XYZ VisibleEndPoint;
            public Reference VisibleEndReference;
            public string VisibleEndStableRepresentation;
            public double VisibleStart;
            public XYZ VisibleStartPoint;
            public Reference VisibleStartReference;
            public string VisibleStartStableRepresentation;
            public long WallId;
            public Wall WallReference;
        }

        /// <summary>
        /// The outcome of resolving a side's start and end terminals, mirrored field for field.
        /// Several concepts appear as separate fields: EndReference and EndRef, EndStable and
        /// EndStableRepresentation, EndMethod and EndReferenceMethod, Ok and Succeeded,
        /// FailureReason and Reason. Writing one never updates its twin, so readers use the field
        /// the producer fills.
        /// </summary>
        private class FacadeTerminalResolutionAuto
        {
            /// <summary>
            /// Facade runs are the nested AutoFacadeRunV5 type of the FullStackDimensionCommandV5
            /// class, not of this one.
            /// </summary>
            public FullStackDimensionCommandV5.AutoFacadeRunV5 EndFacade;
            public FullStackDimensionCommandV5.AutoFacadeRunV5 StartFacade;
            public string EndDiagnostics;
            public string StartDiagnostics;
            public Reference EndReference;
            public Reference StartReference;
            public bool ContainsAllOpenings;
            public long EndElementId;
            public bool EndMarkerFallback;
            public string EndMethod;
            public Reference EndRef;
            public string EndReferenceMethod;
            public long EndRefId;
            public bool EndResolved;
            public long EndSourceElementId;
            public string EndStable;
            public string EndStableRepresentation;
            /// <summary>
            /// Stations default to 0.0 like every double here, so a zero station alone does not
            /// show that an end was found.
            /// </summary>
            public double EndStation;
            public bool EndStrictMaterialMatch;
            public string FailureReason;
            public bool Ok;
            public bool RangeConsistent;
            public bool RangeContainsAllAcceptedOpenings;
            public string Reason;
            public long StartElementId;
            public bool StartMarkerFallback;
            public string StartMethod;
            public Reference StartRef;
            public string StartReferenceMethod;
            public long StartRefId;
            public bool StartResolved;
            public long StartSourceElementId;
            public string StartStable;
            public string StartStableRepresentation;
            public double StartStation;
            public bool StartStrictMaterialMatch;
            public bool Succeeded;
        }

        /// <summary>
        /// A diagnostic trace of one terminal: the facade run, marker, host wall, face and normal,
        /// plus flags such as MaterialRejected, ChainRejected and OutsideValidationPassed.
        /// References sit in five separate fields (MarkerReference, MarkerRef, Ref, Reference,
        /// TerminalReference) and points in three (Point, MarkerPoint, StablePoint). None is
        /// aliased, so each stays null unless its own producer sets it.
        /// </summary>
        private class FacadeTerminalTraceV5Auto
        {
            public Reference MarkerReference;
            public string FaceDescription;
            public FullStackDimensionCommandV5.AutoFacadeRunV5 Facade;
            public string Diagnostics;
            public string OutsideTestResult;
            public XYZ FaceNormal;
            public XYZ se;
            public string a;
            public string A;
            public string b;
            public bool ChainRejected;
            public bool HasExposedExteriorFace;
            public long HostId;
            public string HostUniqueId;
            public bool IsCenterline;
            public bool IsFacadeTerminal;
            public bool IsInterior;
            public bool IsResolved;
            public bool IsVirtual;
            public bool IsWallFace;
            public long MarkerId;
            public XYZ MarkerPoint;
            public Reference MarkerRef;
            public bool MaterialRejected;
            public string Method;
            public string Note;
            public long oppositeFaceWallId;
            public bool OutsideValidationPassed;
            public XYZ Point;
            public Reference Ref;
            public Reference Reference;
            public string ReferenceKind;
            public string ReferenceMethod;
            public string ResolutionMethod;
            public string Role;
            public long rz;
            public Reference sa;
            public double sc;
            public bool sf;
            public bool sg;
            public bool sh;
            public long SourceElementId;
            public string Stable;
            public XYZ StablePoint;
            public string StableRef;
            public string StableRepresentation;
            /// <summary>
            /// Station and StationCoordinate are separate doubles, as are WallId, TerminalWallId
            /// and HostId.
            /// </summary>
            public double Station;
            public double StationCoordinate;
            public Reference TerminalReference;
            public string TerminalRole;
            public long TerminalWallId;
            public long WallId;
        }

        /// <summary>
        /// One station span of a side with its visibility category, kept in
        /// OpeningVisibilityClassification.VisibleSegments. StationStart/StationEnd and
        /// StationMin/StationMax are separate pairs, and WallStationMin/WallStationMax is a third
        /// pair for the source wall. The three Used flags all start false.
        /// </summary>
        private class FacadeVisibilitySegmentAuto
        {
            public Wall SourceWall;
            public FacadeVisibilityCategoryAuto Category;
            public double Depth;
            /// <summary>
            /// Starts empty, not null, so occluders can be added without a check.
            /// </summary>
            public List<long> OccludingWallIds = new List<long>();
            public string Role;
            public double StationEnd;
            public double StationMax;
            public double StationMin;
            public double StationStart;
            public bool UsedForOpeningChain;
            public bool UsedForOverallDimension;
            public bool UsedForWallChain;
            public long WallId;
            public double WallStationMax;
            public double WallStationMin;
        }

        /// <summary>
        /// An end face of a facade wall, referenced from ExteriorWallFaceCandidateRecord.EndFace
        /// and ReturnFaceCandidate.Candidate. It holds four stations (BoundaryStation, FaceStation,
        /// Station, UStation), the face reference, area and sample points, none derived from
        /// another.
        /// </summary>
        private class FacadeWallEndFaceAuto
        {
            public double BoundaryStation;
            public double FaceStation;
            public Reference A;
            public double Area;
            public XYZ InwardOfFace;
            public XYZ Point;
            public Reference Reference;
            public XYZ Representative;
            public double Station;
            public double UStation;
            public Wall Wall;
            public long WallId;
            public double xn;
            public XYZ xo;

        }

        /// <summary>
        /// A wall's near and far corner along a side. Each corner has a Revit reference, a station
        /// in feet and an InwardOfFace point, and the near and far sets are filled independently.
        /// </summary>
        private class ForemostWallCorner
        {
            public bool FaceExtentOverrideApplied;
            public Reference FarWallReference;
            public Reference NearWallReference;
            public XYZ FarInwardOfFace;
            public double FarStation;
            public XYZ NearInwardOfFace;
            public double NearStation;
            public Wall Wall;
            public long WallElementId;
        }

        /// <summary>
        /// The exterior face of a host wall: reference, centroid, normal, outward position and
        /// stable string. Valid and ExposedToOutside are false on a fresh object.
        /// </summary>
        private class HostFacadeExteriorV5Auto
        {
            public Reference HostExteriorReference;
            public bool ExposedToOutside;
            public XYZ ExteriorEndpoint;
            public XYZ HostExteriorCentroid;
            public XYZ HostExteriorNormal;
            public double HostExteriorOutwardPosition;
            public string HostExteriorStable;
            public XYZ Point;
            public string ResolutionMethod;
            public bool Valid;
            public Wall Wall;
        }

        /// <summary>
        /// A visible station span of a host wall, listed in
        /// OpeningVisibilityClassification.HostVisibleIntervals, with the ids of elements occluding
        /// it.
        /// </summary>
        private class HostVisibleInterval
        {
            public long HostWallId;
            public double EndStation;
            public List<long> OccludingElementIds = new List<long>();
            public double StartStation;
        }

        /// <summary>
        /// An audit line for one host wall. Classification is free text, not an enum, so
        /// comparisons are by string and case-sensitive with ==.
        /// </summary>
        private class HostWallVisibilityAuditAuto
        {
            public long WallId;
            public string Classification;
        }

        /// <summary>
        /// One wall branch leaving a junction, with its geometry and the evidence for calling it
        /// exterior or interior. Geometry comes in separate duplicates:
        /// Start/StartPoint/SourceStart, End/EndPoint/SourceEnd, StartDepth/DepthStart,
        /// StartStation/StationStart and their end twins. TotalSamples and ExteriorSamples are
        /// strings here, while WestIntervalInfo holds them as ints.
        /// </summary>
        private class JunctionBranch
        {
            public string Tag;
            public string StartState;
            public string EndState;
            public XYZ SourceEnd;
            public XYZ SourceStart;
            public string TotalSamples;
            public Wall Wall;
            public string Classification;
            public bool ConfidenceIsInterior;
            public double DepthEnd;
            public double DepthStart;
            public XYZ Direction;
            public XYZ DirectionFromJunction;
            public XYZ End;
            public double EndDepth;
            public XYZ EndPoint;
            public double EndStation;
            public bool ExteriorConfidence;
            public string ExteriorSamples;
            public double ExteriorScore;
            public bool IsExposed;
            /// <summary>
            /// IsExterior and IsInterior are independent, so a branch can carry both or neither.
            /// </summary>
            public bool IsExterior;
            public bool IsInterior;
            public bool IsPrimary;
            /// <summary>
            /// Length is a double and LengthMm an int, stored separately; the millimetre value is
            /// not derived here (3.0 ft would be 914 mm after rounding).
            /// </summary>
            public double Length;
            public int LengthMm;
            public bool PassesDepthTolerance;
            public string Reason;
            public bool SelectedAsExteriorPath;
            public double SideClearance;
            public XYZ Start;
            public double StartDepth;
            public XYZ StartPoint;
            public double StartStation;
            public double StationEnd;
            public double StationStart;
            public long WallId;
        }

        /// <summary>
        /// A run of openings ending at an exterior corner: the corner's reference, element id,
        /// stable string and station, plus the last opening's end station and the opening ids.
        /// OpeningCount is a separate int and is not kept equal to OpeningIds.Count.
        /// </summary>
        private class OpeningBearingRunAuto
        {
            public Reference ExteriorCornerReference;
            public long ExteriorCornerElementId;
            public string ExteriorCornerStableRepresentation;
            public double ExteriorCornerStation;
            public double LastOpeningEndStation;
            public int OpeningCount;
            public List<long> OpeningIds = new List<long>();
            public string RunIndex;
        }

        /// <summary>
        /// A candidate opening on a side, listed in OpeningVisibilityClassification.Openings.
        /// Start/End and StartStation/EndStation are separate pairs, as are HostWallId and WallId.
        /// Width is stored, not computed: with Start 10 and End 13 the span is 3, but Width keeps
        /// whatever was assigned.
        /// </summary>
        private class OpeningCandidateV5
        {
            public double End;
            public string OpeningType;
            public double Start;
            public double Width;
            public double EndStation;
            public double StartStation;
            public bool Accepted;
            public long HostWallId;
            public long OpeningId;
            public string RejectReason;
            public string Visibility;
            public string Face;
            public long WallId;
            public bool WasManualTruth;
        }

        /// <summary>
        /// One edge in an opening dimension chain. SourceOrder is an int position separate from
        /// Station, so it can order two edges that share a station.
        /// </summary>
        private class OpeningChainEdge
        {
            public string Role;
            public bool IsExteriorFace;
            public int SourceOrder;
            public double Station;
            public Reference Reference;
            public bool IsSuppressed;
        }

        /// <summary>
        /// An opening's two edge stations and whether the pair was accepted, listed in
        /// OpeningVisibilityClassification.OpeningPairs.
        /// </summary>
        private class OpeningPairAuto
        {
            public bool Accepted;
            public double EndStation;
            public long OpeningElementId;
            public double StartStation;
        }

        /// <summary>
        /// A per-opening trace through discovery, visibility, reference resolution and the chains
        /// the opening joined. Planned and actual counts, such as ExpectedReferenceCount and
        /// ActualReferenceCountInOpeningDimension, are plain ints, so any comparison between them
        /// is left to the reader.
        /// </summary>
        private class OpeningPipelineTraceAuto
        {
            /// <summary>
            /// The OpeningVisibilityItem being traced; null until assigned.
            /// </summary>
            public OpeningVisibilityItem Opening;
            public double SortedStationSpan;
            public bool AcceptedIntoPlannedChain;
            public int AcceptedPairCountInFinalChain;
            public int ActualReferenceCountInOpeningDimension;
            public int ActualReferenceCountInWallChain;
            public bool AddedToReferenceArray;
            public int Count;
            public string DeterministicRole;
            public bool Discovered;
            public string DiscoveryMethod;
            public bool EdgePairEligible;
            public long ElementId;
            public string EndReferenceMethod;
            public bool EndReferenceResolved;
            public int ExpectedReferenceCount;
            public string FailureReason;
            public string FailureStage;
            public bool FullyVisible;
            public long HostWallId;
            public bool HostWallParallelToFacade;
            public string HostWallVisibility;
            public double LeakedIntoOpeningChain;
            public int LeakedIntoWallChain;
            public long OpeningElementId;
            public double OpeningEndStation;
            public long OpeningId;
            public string OpeningMark;
            public double OpeningStartStation;
            public string OpeningType;
            public string OpeningVisibility;
            public double OpeningWidth;
            public bool PairAppendedInAcceptedChain;
            public string PairResolutionDetail;
            public string PairResolutionSource;
            public bool PlannedOpeningChainMember;
            public bool PlannedReferenceAccepted;
            public int PlannedReferenceCount;
            public string RejectReason;
            public string SideName;
            public string StartReferenceMethod;
            public bool StartReferenceResolved;
            public double SurfaceStationEnd;
            public double SurfaceStationStart;
            public bool WasAppendedInCleanChain;
            public bool WillAppendedInClean;
        }

        /// <summary>
        /// A run of openings along a side, bounded by a start and an end corner: the corners'
        /// references, wall ids and stable strings, the facade span, the first and last opening
        /// stations, and the opening and wall ids. Count and ExteriorCornerCount are ints kept
        /// apart from the lists, and Index is a string.
        /// </summary>
        private class OpeningRunV5Auto
        {
            public double AxisOffset;
            public Reference EndCornerReference;
            public Reference StartCornerReference;
            public string Classification;
            public int Count;
            public string EndCornerStableRepresentation;
            public long EndCornerWallId;
            public int ExteriorCornerCount;
            public double FacadeEnd;
            public double FacadeStart;
            public double FirstOpeningStart;
            public double HostFacadeDepth;
            public string Index;
            public double LastOpeningEnd;
            public List<long> OpeningIds = new List<long>();
            public string Reason;
            public double RunEndStation;
            public double RunStartStation;
            public string StartCornerStableRepresentation;
            public long StartCornerWallId;
            public List<long> WallIds = new List<long>();
            public double StartStation;
            public double C;
            public double B;
            public double b;
            public double c;
            public double D;
            public double a;
            public int A;
            public string SideName;
            public List<long> ua = new List<long>();
            public double ub;
            public List<long> uc = new List<long>();
            public int ud;
            public bool ul;
            public bool CarriesAcceptedOpenings;
            public string un;
            public string uo;
        }

        /// <summary>
        /// A surface station span in feet.
        /// OpeningVisibilityItem.WallStationIntervalForCompleteFacadeChainV5 points at one, and
        /// that reference is null until assigned.
        /// </summary>
        private class OpeningStationIntervalV5Auto
        {
            public double SurfaceStationEnd;
            public double SurfaceStationStart;
        }

        /// <summary>
        /// A per-opening visibility record in OpeningVisibilityClassification.OpeningRecords.
        /// VisibleLengthFt, OccludedLengthFt, WidthFt and VisibilityRatio are all stored, none
        /// computed. A consistent producer would record width 3 ft with 0.75 ft occluded as 2.25 ft
        /// visible and ratio 0.75.
        /// </summary>
        private class OpeningVisibilityRecord
        {
            public bool AcceptedIntoOpeningChain;
            public bool BothReferencesExcluded;
            public OpeningVisibilityKind Classification;
            public bool EndpointContactIgnored;
            /// <summary>
            /// Both id lists start empty, so a record with no endpoint-contact walls or occluders
            /// has Count 0 rather than null.
            /// </summary>
            public List<long> EndpointContactWallIds = new List<long>();
            public double EndStation;
            public double HostIntervalEndFt;
            public double HostIntervalStartFt;
            public long HostWallId;
            public double OccludedLengthFt;
            public List<long> OccludingElementIds = new List<long>();
            public long OpeningId;
            public string OpeningType;
            public bool PartialOpeningRejected;
            public string RejectionReason;
            public double StartStation;
            public double VisibilityRatio;
            public double VisibleLengthFt;
            public double WidthFt;
        }

        /// <summary>
        /// A per-element record in OpeningVisibilityClassification.Elements, using
        /// OpeningVisibilityClassAuto rather than OpeningVisibilityKind. CategoryName is free text.
        /// </summary>
        private class OpeningVisibilityRecordV5
        {
            public string CategoryName;
            public OpeningVisibilityClassAuto Classification;
            public long ElementId;
            public double EndStation;
            public List<long> OccludingElementIds = new List<long>();
            public double StartStation;
            public double VisibilityRatio;
            public double WidthFt;
        }

        /// <summary>
        /// A per-opening width record with the authoritative width, the width actually dimensioned,
        /// inner and outer edge stations and planned stations. Width, AuthoritativeWidth and
        /// ActualDimensionedWidth are three separate doubles, and none is derived from StartStation
        /// and EndStation.
        /// </summary>
        private class OpeningWidthAuthorityRecord
        {
            public double ActualDimensionedWidth;
            public double AuthoritativeWidth;
            public double EndStation;
            public double InnerEdgeStation;
            public double OuterEdgeStation;
            public double StartStation;
            public string a;
            public long A;
            public double b;
            public double B;
            public double c;
            public double C;
            public double d;
            public double D;
            public double e;
            public double E;
            public double f;
            public double F;
            public double G;
            public double H;
            public bool HasFrameGeometry;
            public string Mark;
            public long OpeningId;
            public double PlannedEndStation;
            public double PlannedStartStation;
            public double SortedStationSpan;
            public string tp;
            public long tq;
            public double tr;
            public double ts;
            public double tt;
            public bool tu;
            public string tv;
            public bool tw;
            public string tx;
            public string ty;
            public string TypeName;
            public bool UsedTruncatedReconstructionFallback;
            public double Width;
        }

        /// <summary>
        /// An edge at a perimeter corner with its station, facade depth and reference.
        /// IsInteriorFace and IsExteriorFace are independent bools, so both can be false.
        /// </summary>
        private class PerimeterCornerEdgeV5
        {
            public XYZ Representative;
            public bool IsInteriorFace;
            public double FacadeDepthFt;
            public double StationFt;
            public bool IsExteriorFace;
            public string Reason;
            public Reference ReferenceElement;
            public string Role;
            public long SourceWallId;
        }

        /// <summary>
        /// Two lists from one visibility pass, runs and openings, both starting empty.
        /// </summary>
        private class PerimeterVisibilityResultV5
        {
            public List<VisibilityRunRecord> Runs = new List<VisibilityRunRecord>();
            public List<OpeningVisibilityItem> Openings = new List<OpeningVisibilityItem>();
        }

        /// <summary>
        /// A reference planned for a dimension, with its side, role, station, stable string and
        /// source wall. OpeningVisibilityClassification keeps three lists of them: opening, overall
        /// and wall-chain.
        /// </summary>
        private class PlannedDimensionReferenceV53
        {
            public Reference Reference;
            public string Role;
            public string Side;
            public string StableRepresentation;
            public double Station;
            public long WallId;
        }

        /// <summary>
        /// A lighter planned reference kept in OpeningPlannedRefs, OverallPlannedRefs and
        /// WallPlannedRefs. It holds no Reference object, only the stable string StableRep with a
        /// station and classification.
        /// </summary>
        private class PlannedDimRef
        {
            public string Classification;
            public long ElementId;
            public string StableRep;
            public double StationFt;
        }

        private class PlannedExteriorEdgeAuto
        {
        }

        /// <summary>
        /// An audit of an opening tested as a recessed exterior opening: its stations and depth,
        /// recess depth, first-hit depth, ownership and return-connection findings, and final
        /// acceptance. OccludingElementIds and ReturnConnectionIds are strings here, not id lists.
        /// </summary>
        private class RecessedExteriorOpeningAudit
        {
            public long ze;
            public long zd;
            public string a;
            public string A;
            public bool AcceptedIntoOpeningChain;
            public int b;
            public double B;
            public bool c;
            public int C;
            public bool ClassifiedAsRecessedExterior;
            public bool ConnectedToExteriorComponent;
            public bool d;
            public bool D;
            public bool E;
            public double FirstHitDepth;
            public long HostWallId;
            public bool IsExteriorCandidate;
            public bool OccluderIsFirstHitExteriorEdge;
            public string OccludingElementIds;
            public double OpeningDepth;
            public long OpeningId;
            public double OpeningStationEnd;
            public double OpeningStationStart;
            public string OpeningType;
            public string OriginalVisibility;
            public string OwnershipReason;
            public bool ParallelToFacade;
            public bool PassesOwnership;
            public double RecessDepthFt;
            public string RejectedReason;
            public string ReturnConnectionIds;
            public bool ReturnTouchesExteriorEnvelope;
            public string Side;
            public bool SpanInsideCompleteFacadeExtent;
            public int zf;
            public int zg;
            public bool zh;
            public bool zi;
            public string zj;
            public bool zk;
            public bool zl;
            public string zm;
            public bool zn;
            public string zo;
            public string zp;
            public string zq;
        }

        /// <summary>
        /// A face of a return wall. It holds the face both as a FacadeFaceCandidate (Face) and as a
        /// FacadeWallEndFaceAuto (Candidate), with geometry in separate duplicates:
        /// Normal/FaceNormal, Centroid/FaceCentroid, Wall/SourceWall,
        /// WallThickness/ReturnWallThicknessFt.
        /// </summary>
        private class ReturnFaceCandidate
        {
            public XYZ Normal;
            public string FaceClassification;
            public FacadeFaceCandidate Face;
            public XYZ Centroid;
            public FacadeWallEndFaceAuto Candidate;
            public XYZ FaceCentroid;
            public XYZ FaceNormal;
            public double ReturnWallThicknessFt;
            public Wall SourceWall;
            public Wall Wall;
            public double WallThickness;
        }

        /// <summary>
        /// Scoring of a return face for exterior continuity. Candidate and Pair are two
        /// ReturnFaceCandidate references, and Score and TotalScore are separate doubles.
        /// IsExterior and IsInterior are independent flags, as are Selected and
        /// FormsExteriorContinuity.
        /// </summary>
        private class ReturnFaceExteriorContinuity
        {
            public double TotalScore;
            public ReturnFaceCandidate Pair;
            public double BoundaryOffset;
            public XYZ AnchorOnAxis;
            public ReturnFaceCandidate Candidate;
            public string Classification;
            public bool ExposedToOutside;
            public XYZ ExteriorCorner;
            public bool ExteriorSideClear;
            public bool FormsExteriorContinuity;
            public double HostEndpointOffset;
            public bool InteriorCornerRejected;
            public bool IsExterior;
            public bool IsInterior;
            public bool IsOnActiveStation;
            public bool OnExteriorOutline;
            public bool OppositeInterior;
            public double PlaneDistance;
            public long ReturnWallId;
            public double Score;
            public bool Selected;
        }

        /// <summary>
        /// One plan side: its name, the outward direction, the station axis it is measured along and
        /// the depth axis. The other spellings of these values read and write the same members.
        /// </summary>
        private partial class FacadeSideContext
        {
            /// <summary>
            /// The backing member for IsEastWest, IsVertical and PrimaryX; setting any of them
            /// changes all four.
            /// </summary>
            public bool IsHorizontal;
            public XYZ DepthAxis;
            public string A;
            public XYZ pr;
            public XYZ ps;

            /// <summary>
            /// Name, SideName and Axis all read and write Side, so Axis holds the side's name
            /// string, not a direction.
            /// </summary>
            public string Name { get => Side; set => Side = value; }
            public string SideName { get => Side; set => Side = value; }
            public string Axis { get => Side; set => Side = value; }
            /// <summary>
            /// All three outward spellings share Outward, so setting OutwardNormal changes
            /// OutwardDirection too.
            /// </summary>
            public XYZ OutwardDirection { get => Outward; set => Outward = value; }
            public XYZ OutwardNormal { get => Outward; set => Outward = value; }
            public XYZ OutwardNormalDirection { get => Outward; set => Outward = value; }
            /// <summary>
            /// The four station-axis spellings share UDirection. The setter stores the caller's XYZ
            /// object, and because Revit's XYZ is immutable that sharing cannot alter it.
            /// </summary>
            public XYZ StationAxis { get => UDirection; set => UDirection = value; }
            public XYZ AlongAxis { get => UDirection; set => UDirection = value; }
            public XYZ StationAxisDirection { get => UDirection; set => UDirection = value; }
            public XYZ StationAxisUnit { get => UDirection; set => UDirection = value; }
            /// <summary>North and South run east-west, along X.</summary>
            public bool IsEastWest { get => IsHorizontal; set => IsHorizontal = value; }
            /// <summary>North and South: their chain walls are the returns running along Y (as StableProvenSideDiscovery's ChainWallsVertical).</summary>
            public bool IsVertical { get => IsHorizontal; set => IsHorizontal = value; }
            public bool PrimaryX { get => IsHorizontal; set => IsHorizontal = value; }
        }

        /// <summary>
        /// A wall's station range along a side, measured two ways and stored separately: by
        /// bounding box (BboxMin/BboxMax, also reachable as BBoxMinStation/BBoxMaxStation) and by
        /// location line (LocationMin/LocationMax). The two ranges can differ.
        /// </summary>
        private class SideWallStationAuto
        {
            public double BBoxMinStation { get => BboxMin; set => BboxMin = value; }
            public double BBoxMaxStation { get => BboxMax; set => BboxMax = value; }
            public double BboxMax;
            public double BboxMin;
            public double LocationMax;
            public double LocationMin;
            public long WallId;
            public double WallWidthFt;
        }

        /// <summary>
        /// A Revit reference placed at a station, with StationMethod naming how the station was
        /// found. SourceElementId is a Revit ElementId that is null until set, unlike the long ids
        /// elsewhere.
        /// </summary>
        private class StationedReferenceAuto
        {
            public string ReferenceType;
            public Reference A;
            public string StableRepresentation;
            public Reference Reference;
            public double Station;
            public double tj;
            public int SourceReferenceIndex;
            public string StationMethod;
            public ElementId SourceElementId;
        }

        /// <summary>
        /// An edge of a facade chain with its station, inward point and wall id, plus flags for
        /// foremost-corner and visibility-only opening edges.
        /// </summary>
        private class V5FacadeEdge
        {
            public bool FaceExtentOverrideApplied;
            public XYZ InwardOfFace;
            public bool IsForemostCornerEdge;
            public bool IsVisibilityOnlyOpeningEdge;
            public string Reason;
            public Reference Reference;
            public string Role;
            public double Station;
            public bool UsedForemostMaskedStationSelection;
            public long WallElementId;
        }

        /// <summary>
        /// An interval listed in WestOwnershipEvidence.VirtualExteriorIntervals, held as a center
        /// station and an exclusive end station, with a projection distance and the wall id as a
        /// long.
        /// </summary>
        private class VirtualExteriorInterval
        {
            public string Classification;
            public double ExclusiveEndStation;
            public double CenterStation;
            public double ProjectionDistance;
            public long WallElementIdLong;
        }

        /// <summary>
        /// A run of one wall between two stations at a given depth, listed in
        /// PerimeterVisibilityResultV5.Runs.
        /// </summary>
        private class VisibilityRunRecord
        {
            public double Depth;
            public long WallId;
            public double EndStation;
            public double StartStation;
        }

        /// <summary>
        /// One wall interval on the west side, listed in WestOwnershipEvidence.AllIntervals: its
        /// geometry, depths, int sample counts, classification, and OverlapsGw11. Start/StartPoint
        /// and StationStart/StartStation are separate duplicates.
        /// </summary>
        private class WestIntervalInfo
        {
            public bool WallServicePositiveDepth;
            public Wall Wall;
            public double StartStation;
            public string Tag;
            public string StartState;
            public string EndState;
            public bool IsPrimary;
            public bool WallIsVertical;
            public string Classification;
            public double DepthEnd;
            public double DepthStart;
            public XYZ End;
            public XYZ EndPoint;
            public int ExteriorSamples;
            public double ExteriorScore;
            public bool IsExposed;
            public bool OverlapsGw11;
            public double ParameterEnd;
            public double ParameterStart;
            public string Reason;
            public List<int> SourceParameterIndices = new List<int>();
            public XYZ Start;
            public XYZ StartPoint;
            public double StationEnd;
            public double StationStart;
            public int TotalSamples;
            public long WallId;
        }

        /// <summary>
        /// Evidence for which walls own the west side's exterior: wall station ranges, owned,
        /// rejected, return and interior-continuation wall ids, the junction, the chosen terminal
        /// and the GW11 wall's span. BranchFixFailed and FixFailed are one value under two names.
        /// </summary>
        private class WestOwnershipEvidence
        {
            /// <summary>
            /// Keyed by wall id. Dictionary.Add throws on a repeated id while the indexer
            /// overwrites it, so each wall has at most one range.
            /// </summary>
            public Dictionary<long, Tuple<double, double>> WallStationRanges = new Dictionary<long, Tuple<double, double>>();
            public List<VirtualExteriorInterval> VirtualExteriorIntervals = new List<VirtualExteriorInterval>();
            public Dictionary<long, Tuple<double, double>> ExteriorRangeByWall = new Dictionary<long, Tuple<double, double>>();
            public List<WestIntervalInfo> AllIntervals = new List<WestIntervalInfo>();
            public bool BranchFixFailed { get => FixFailed; set => FixFailed = value; }
            public double CommittedDimensionCoordinate;
            public bool ContinuousWallWasSplit;
            public double EnvelopeDepth;
            public double ExteriorIntervalEnd;
            public double ExteriorIntervalStart;
            public double FinalWestTerminalStationEnd;
            public long FinalWestTerminalWallId;
            public bool FixFailed;
            /// <summary>
            /// The GW11 span and depth here are instance fields, unlike the GW11 constants above,
            /// so they can hold measured values other than 5306 mm and 7214 mm.
            /// </summary>
            public double GW11Depth;
            public double GW11StationMax;
            public double GW11StationMin;
            public long GW11WallId;
            public long IgnoredInteriorContinuationWallId;
            public List<long> InteriorContinuationBranchWallIds = new List<long>();
            public List<long> InteriorContinuationIds = new List<long>();
            public double JunctionDepth;
            public XYZ JunctionPoint;
            public double JunctionStation;
            public double MostExteriorCoordinate;
            public double MostInteriorStation;
            public double MostLeftStation;
            public double NegativeWallNormalLength;
            public double OwnedEndStation;
            public double OwnedStartStation;
            public List<long> OwnedWallIds = new List<long>();
            public double PositiveWallNormalLength;
            public List<long> RejectedWallIds = new List<long>();
            public double RequiredEndStation;
            public List<long> ReturnWallIds = new List<long>();
            public double SelectedIntervalStationMax;
            public double SelectedIntervalStationMin;
            public long SelectedWallId;
            public List<long> StrictExteriorWallIds = new List<long>();
            public long TargetCurtainOpeningId;
            public long TerminalWallId;

        }

        private partial class CompleteFacadeExtentResult
        {
            public List<long> yj = new List<long>();
            public List<long> yi = new List<long>();
            public List<long> c = new List<long>();
            /// <summary>
            /// One of many start-end station pairs on this result, alongside CompleteStartStation,
            /// CompleteFacadeStationStart, FacadeStationStart, StationStart, ExplicitStationStart,
            /// ReconstructedStartStation and WallStartStation. Each is a separate double, so
            /// readers use the pair the producing step wrote.
            /// </summary>
            public double EndStation;
            public double StartStation;
            public List<long> AcceptedFacadeWallIds = new List<long>();
            public double CandidateComponentEndStation;
            public double CandidateComponentStartStation;
            public List<long> CandidateWallIds = new List<long>();
            public double CompleteEndStation;
            public double CompleteFacadeStationEnd;
            public double CompleteFacadeStationStart;
            public double CompleteStartStation;
            public List<long> ConnectedIds = new List<long>();
            public double CurrentBandStationEnd;
            public double CurrentBandStationStart;
            public double CurrentBaselineEndStation;
            public double CurrentBaselineStartStation;
            public bool Discovered;
            public string DiscoveryMethod;
            public bool DiscoveryPassed;
            /// <summary>
            /// Start and End are lists of walls, not stations; the positions sit in EndStation and
            /// its twins.
            /// </summary>
            public List<Wall> End = new List<Wall>();
            public long EndControllingElementId;
            /// <summary>
            /// Expansion amounts are millimetres, doubles here and ints in
            /// FacadeExpansionStartMm/EndMm. Stations are feet, so a 150 mm expansion moves a
            /// station by 150 / 304.8, about 0.49 ft.
            /// </summary>
            public double EndExpansionMm;
            public Reference EndReference;
            public string EndReferenceMethod;
            public long EndTerminalControllerId;
            public bool ExpandedAtEnd;
            public bool ExpandedAtStart;
            public double ExpandedMaxStation;
            public double ExpandedMinStation;
            public double ExpandEndMm;
            public double ExpandStartMm;
            public List<long> ExplicitControllerWallIds = new List<long>();
            public double ExplicitStationEnd;
            public double ExplicitStationStart;
            public bool ExtentChanged;
            public string ExtentSource;
            public List<long> FacadeComponentWallIds = new List<long>();
            public int FacadeExpansionEndMm;
            public int FacadeExpansionStartMm;
            public double FacadeStationEnd;
            public double FacadeStationStart;
            public List<Wall> FacadeWalls = new List<Wall>();
            public double GeometricMaxStation;
            public double GeometricMinStation;
            public long GlobalEndControllerWallId;
            public bool GlobalEndExtendedBeyondExplicit;
            public bool GlobalExtremeConflictWithoutController;
            public long GlobalStartControllerWallId;
            public bool GlobalStartExtendedBeyondExplicit;
            public bool GuardRetainedCurrentExtent;
            public List<long> HostWallIds = new List<long>();
            public List<long> IntermediateIgnoredWallIds = new List<long>();
            public List<long> IntermediateProjectionRejectedIds = new List<long>();
            public bool IsResolvedInModelV5;
            /// <summary>
            /// IsValid, ValidationPassed, DiscoveryPassed and Discovered are separate flags, all
            /// false on a fresh result.
            /// </summary>
            public bool IsValid;
            /// <summary>
            /// OutwardDirection and StationAxis are null until assigned.
            /// </summary>
            public XYZ OutwardDirection;
            public List<long> ParallelFacadeIds = new List<long>();
            public List<long> ParticipantWallIds = new List<long>();
            public List<Wall> ParticipantWalls = new List<Wall>();
            public bool Plan2ExtentChanged;
            public double PreviousChainEndStation;
            public double PreviousChainStartStation;
            public string Reason;
            public double ReconstructedEndStation;
            public double ReconstructedStartStation;
            public string RetainedHelpersSource;
            public List<long> ReturnWallIds = new List<long>();
            public List<Wall> ReturnWalls = new List<Wall>();
            public List<long> RunLikeWallIds = new List<long>();
            public List<long> ScannedWallIds = new List<long>();
            public List<long> SeedWallIds = new List<long>();
            public List<long> ShortTerminalPieceIds = new List<long>();
            public string SideName;
            public string Source;
            public List<Wall> Start = new List<Wall>();
            public long StartControllingElementId;
            public double StartExpansionMm;
            public bool StartExtentCorrected;
            public Reference StartReference;
            public string StartReferenceMethod;
            public long StartTerminalControllerId;
            public XYZ StationAxis;
            public bool StationBoundaryDeltaPresent;
            public double StationEnd;
            public double StationStart;
            public List<long> SupplementWallIds = new List<long>();
            public List<long> TerminalReturnIds = new List<long>();
            public List<Wall> TerminalReturnWallCurveIds = new List<Wall>();
            public List<long> TerminalReturnWallIds = new List<long>();
            public bool ValidationPassed;
            public List<Wall> Walls = new List<Wall>();
            public List<long> WallsWithoutOpeningsIds = new List<long>();
            public List<long> WallsWithoutOpeningsIncludedIds = new List<long>();
            public XYZ yb;
            public double yc;
            public double yd;
            public bool yy;
            public string yz;
            public string za;
            public double WallEndStation;
            public double WallStartStation;
        }

        private partial class OpeningVisibilityClassification
        {
            public List<OpeningVisibilityItem> wx = new List<OpeningVisibilityItem>();
            /// <summary>
            /// The per-wall span roles of the visibility pass; each entry reads Full until its Role
            /// is set.
            /// </summary>
            public List<FacadeSpanEntryV5> WallEntries = new List<FacadeSpanEntryV5>();
            public List<StationCandidateV5Auto> StationCandidates = new List<StationCandidateV5Auto>();
            public string OpeningSideName;
            public List<HostWallVisibilityAuditAuto> HostWallAudits = new List<HostWallVisibilityAuditAuto>();
            public List<HostVisibleInterval> HostVisibleIntervals = new List<HostVisibleInterval>();
            /// <summary>
            /// Openings are held in several separate lists: VisibleOpenings and
            /// AcceptedVisibleOpenings as OpeningVisibilityItem, AcceptedOpenings as
            /// DetectedOpening, Openings as OpeningCandidateV5, and the AcceptedOpeningElementIds
            /// ids. None is derived from another, so adding to one leaves the others unchanged.
            /// </summary>
            public List<OpeningVisibilityItem> AcceptedVisibleOpenings = new List<OpeningVisibilityItem>();
            public double ClosingStationEnd;
            public double ClosingStationStart;
            public List<long> AcceptedOpeningElementIds = new List<long>();
            public List<DetectedOpening> AcceptedOpenings = new List<DetectedOpening>();
            public XYZ Axis;
            public List<OpeningVisibilityRecordV5> Elements = new List<OpeningVisibilityRecordV5>();
            public List<FacadeIntervalV5> FacadeIntervals = new List<FacadeIntervalV5>();
            public List<FacadeCandidateAuto> FaceCandidates = new List<FacadeCandidateAuto>();
            public bool Fallback;
            public string HiddenOpeningRejectedCount;
            /// <summary>
            /// IntegrationFailed and VisibilityIntegrationFailed are two independent flags;
            /// VisibilityIntegrationFailureReason stays null unless written.
            /// </summary>
            public bool IntegrationFailed;
            public bool OldReconstructedRunUsed;
            public bool OldRunUsed;
            public List<OpeningPairAuto> OpeningPairs = new List<OpeningPairAuto>();
            public List<PlannedDimRef> OpeningPlannedRefs = new List<PlannedDimRef>();
            public List<OpeningCandidateV5> Openings = new List<OpeningCandidateV5>();
            public List<PlannedDimRef> OverallPlannedRefs = new List<PlannedDimRef>();
            public string PartialOpeningRejectedCount;
            /// <summary>
            /// Planned references are kept twice, as PlannedDimensionReferenceV53 lists here and as
            /// PlannedDimRef lists (OpeningPlannedRefs and its siblings), and the two families are
            /// filled separately.
            /// </summary>
            public List<PlannedDimensionReferenceV53> PlannedOpeningReferences = new List<PlannedDimensionReferenceV53>();
            public List<PlannedDimensionReferenceV53> PlannedOverallReferences = new List<PlannedDimensionReferenceV53>();
            public List<PlannedDimensionReferenceV53> PlannedWallChainReferences = new List<PlannedDimensionReferenceV53>();
            public double RejectedHidden;
            public double RejectedPartial;
            public bool ShowExtensionLines;
            public bool VisibilityIntegrationFailed;
            public string VisibilityIntegrationFailureReason;
            public List<OpeningVisibilityItem> VisibleOpenings = new List<OpeningVisibilityItem>();
            public double VisibleOverallEndStation;
            public double VisibleOverallStartStation;
            public List<PlannedDimRef> WallPlannedRefs = new List<PlannedDimRef>();
            public HashSet<long> wy;
            public int xd;
            public int xe;
            /// <summary>
            /// FacadeProjectionDirection and FacadeViewDirection are separate XYZ fields, both null
            /// until assigned.
            /// </summary>
            public XYZ FacadeProjectionDirection;
            public XYZ FacadeViewDirection;
            public string SideName;
            public XYZ StationAxis;
            public int TotalEligibleWallCount;
            public List<FacadeVisibilitySegmentAuto> VisibleSegments = new List<FacadeVisibilitySegmentAuto>();
            public List<long> VisibleWallIds = new List<long>();
            /// <summary>The accepted opening ids, as Execute hands them to the V5 opening engine.</summary>
            public HashSet<long> AlignedWallIds => AcceptedOpeningIds;
            public List<long> HiddenByFacadeIds = new List<long>();
            public List<long> SectionWallIds = new List<long>();
            public bool Unresolved;
            public List<ChainWallVisibilityDecision> ChainWalls = new List<ChainWallVisibilityDecision>();
            public List<ExteriorBoundaryDecision> ExteriorBoundaries = new List<ExteriorBoundaryDecision>();
            public List<int> ConnectionReferenceWallIds = new List<int>();
            public List<long> EndpointContactIgnoredOpeningIds = new List<long>();
            public List<OpeningVisibilityRecord> OpeningRecords = new List<OpeningVisibilityRecord>();
            /// <summary>
            /// Plain int counters, independent of the list sizes above.
            /// </summary>
            public int RejectedFullyBehindOtherWallsCount;
            public int RejectedPartiallyOccludedOpeningsCount;
        }

        /// <summary>A straight wall of the plan (its location line, plan direction and midpoint), under its other spellings.</summary>
        private partial class FacadeWallInfo
        {
            /// <summary>
            /// Dir and Mid back Direction and Midpoint. Line and LocationLine share Curve, which is
            /// typed as a Revit Line.
            /// </summary>
            public XYZ Dir;
            public XYZ Mid;
            public double Length;
            /// <summary>
            /// IsXPrimary and IsXDirection alias IsPrimaryStraight, and IsYPrimary and IsYDirection
            /// alias IsSecondaryStraight. The two flags are independent, so a wall can be marked
            /// both or neither, and IsUnsupported is a third separate flag.
            /// </summary>
            public bool IsPrimaryStraight;
            public bool IsSecondaryStraight;
            public bool IsUnsupported;
            public double OverlapLength;
            public Wall WallElement { get => Wall; set => Wall = value; }

            public Line Line { get => Curve; set => Curve = value; }
            public Line LocationLine { get => Curve; set => Curve = value; }
            public XYZ Direction { get => Dir; set => Dir = value; }
            public XYZ Midpoint { get => Mid; set => Mid = value; }
            public bool IsXPrimary { get => IsPrimaryStraight; set => IsPrimaryStraight = value; }
            public bool IsYPrimary { get => IsSecondaryStraight; set => IsSecondaryStraight = value; }
            public bool IsXDirection { get => IsPrimaryStraight; set => IsPrimaryStraight = value; }
            public bool IsYDirection { get => IsSecondaryStraight; set => IsSecondaryStraight = value; }
            /// <summary>
            /// IsCurtainWall and Exterior read and write IsCurtain and IsExterior.
            /// </summary>
            public bool IsCurtainWall { get => IsCurtain; set => IsCurtain = value; }
            public bool Exterior { get => IsExterior; set => IsExterior = value; }
        }

        /// <summary>
        /// A wall of the lookup a side builds: its stations along the side, its depths along the
        /// outward direction and whether it runs along the side or across it, under its other spellings.
        /// </summary>
        private partial class WallExteriorEdgeLookupItem
        {
            public bool ServicePositiveDepthSense;
            public double Length;
            public double Offset;
            public XYZ A;
            public XYZ B;
            public XYZ Direction;
            public XYZ Start;
            public XYZ End;
            /// <summary>
            /// StartDepth and EndDepth are the two ends' depths; LOStart and LOEnd alias them.
            /// </summary>
            public double StartDepth;
            public double EndDepth;
            /// <summary>
            /// IsStationParallel and IsDepthParallel are independent flags with four aliases each,
            /// so a wall neither along nor across the side leaves both false.
            /// </summary>
            public bool IsStationParallel;
            public bool IsDepthParallel;
            public bool IsVertical;
            public bool SupportsStation;
            public bool qf;
            /// <summary>
            /// BaseStationStart and BaseStationEnd are separate from StartStation and EndStation
            /// and from all their aliases.
            /// </summary>
            public double BaseStationStart;
            public double BaseStationEnd;
            public double Distance;
            public double FacadeInwardOffset;

            /// <summary>
            /// All seven FacadeWallInfo spellings share Info, so assigning Reference replaces what
            /// Wall, Source and the rest return. Reference here is a FacadeWallInfo, not a Revit
            /// Reference.
            /// </summary>
            public FacadeWallInfo Source { get => Info; set => Info = value; }
            public FacadeWallInfo Wall { get => Info; set => Info = value; }
            public FacadeWallInfo Basis { get => Info; set => Info = value; }
            public FacadeWallInfo Reference { get => Info; set => Info = value; }
            public FacadeWallInfo WallInfo { get => Info; set => Info = value; }
            public FacadeWallInfo Locator { get => Info; set => Info = value; }
            public FacadeWallInfo Segment { get => Info; set => Info = value; }
            public long WallIdValue { get => WallId; set => WallId = value; }
            public long Id { get => WallId; set => WallId = value; }
            /// <summary>
            /// Five spellings read and write StartStation and five EndStation. Nothing orders them,
            /// so StationMin is the smaller only if the producer stored it that way.
            /// </summary>
            public double StationMin { get => StartStation; set => StartStation = value; }
            public double _stationMin { get => StartStation; set => StartStation = value; }
            public double StationStartFt { get => StartStation; set => StartStation = value; }
            public double StationStart { get => StartStation; set => StartStation = value; }
            public double GeometryMinStation { get => StartStation; set => StartStation = value; }
            public double StationMax { get => EndStation; set => EndStation = value; }
            public double _stationMax { get => EndStation; set => EndStation = value; }
            public double StationEndFt { get => EndStation; set => EndStation = value; }
            public double StationEnd { get => EndStation; set => EndStation = value; }
            public double GeometryMaxStation { get => EndStation; set => EndStation = value; }
            /// <summary>
            /// OutwardValue and _depth share Depth, a single value separate from StartDepth and
            /// EndDepth.
            /// </summary>
            public double OutwardValue { get => Depth; set => Depth = value; }
            public double _depth { get => Depth; set => Depth = value; }
            public double LOStart { get => StartDepth; set => StartDepth = value; }
            public double LOEnd { get => EndDepth; set => EndDepth = value; }
            /// <summary>
            /// Orders the two end depths without regard to Depth: StartDepth 2.0 and EndDepth -0.5
            /// give a min of -0.5 and a max of 2.0.
            /// </summary>
            public double GeometryMinDepth => Math.Min(StartDepth, EndDepth);
            public double GeometryMaxDepth => Math.Max(StartDepth, EndDepth);
            public XYZ _direction { get => Direction; set => Direction = value; }
            public XYZ StartPoint { get => Start; set => Start = value; }
            public XYZ EndPoint { get => End; set => End = value; }
            public bool IsParallelToStation { get => IsStationParallel; set => IsStationParallel = value; }
            public bool IsParallel { get => IsStationParallel; set => IsStationParallel = value; }
            public bool IsParallelMember { get => IsStationParallel; set => IsStationParallel = value; }
            public bool IsRunLike { get => IsStationParallel; set => IsStationParallel = value; }
            public bool IsPerpendicularToStation { get => IsDepthParallel; set => IsDepthParallel = value; }
            public bool IsPerpendicular { get => IsDepthParallel; set => IsDepthParallel = value; }
            public bool IsReturnLike { get => IsDepthParallel; set => IsDepthParallel = value; }
            /// <summary>Faces the façade view (perpendicular to the outward direction): the walls whose station span can hide an opening.</summary>
            public bool Perpendicular => IsStationParallel;
            /// <summary>
            /// ProjStart and ProjEnd are read-only views of StartStation and EndStation.
            /// </summary>
            public double ProjEnd => EndStation;
            public double ProjStart => StartStation;
            public double C;
        }

        /// <summary>The opening an edge of the opening chain belongs to: its id, which of its two edges the edge is (0 start, 1 end) and whether both were found.</summary>
        private class EdgeOpeningAuto
        {
            public long id;
            /// <summary>
            /// Defaults to 0, so a fresh instance reads as the start edge until it is set to 1.
            /// isComplete likewise starts false.
            /// </summary>
            public int EdgeIndex;
            public bool isComplete;
        }

        /// <summary>A wall of a side's visibility analysis and the share of it the facade shows.</summary>
        private class FacadeSpanEntryV5
        {
            public long WallId;
            /// <summary>
            /// Reads Full until set, because Full is the enum's zero value.
            /// </summary>
            public FacadeSpanRoleV5 Role;
        }

        /// <summary>A station the visibility analysis offers for the chain, and whether it has a stable reference.</summary>
        private class StationCandidateV5Auto
        {
            /// <summary>
            /// Defaults to false, so a candidate counts as lacking a stable reference until it is
            /// marked.
            /// </summary>
            public bool HasStableReference;
        }

        private partial class OpeningVisibilityItem
        {
            public bool wl;
            public bool wk;
            public string wj;
            public bool E;
            public bool wu;
            public bool wt;
            public bool ws;
            public bool wr;
            public List<long> wq = new List<long>();
            public string wp;
            public string wo;
            public List<long> wh = new List<long>();
            public j wg;
            /// <summary>
            /// SurfaceStationStart/End and InnerEdgeStation/OuterEdgeStation are station doubles in
            /// feet. They share names with fields of OpeningStationIntervalV5Auto and
            /// OpeningWidthAuthorityRecord but are not linked to them.
            /// </summary>
            public double SurfaceStationEnd;
            public double SurfaceStationStart;
            public string wd;
            public long a;
            public long A;
            /// <summary>
            /// Reads RecessWindow until assigned, because that is the enum's zero value.
            /// </summary>
            public OpeningClassification5Kind ClassificationKind;
            public double InnerEdgeStation;
            public double OuterEdgeStation;
            /// <summary>
            /// Null until assigned, so readers need a null check before using its stations.
            /// </summary>
            public OpeningStationIntervalV5Auto WallStationIntervalForCompleteFacadeChainV5;
            public double we;
            public double wf;
            public bool wi;
        }

        /// <summary>A run's report: the side results it holds.</summary>
        private class SideResultsReport
        {
            /// <summary>
            /// Created empty with the report, so a report that holds no side has Count 0 rather
            /// than null.
            /// </summary>
            public List<FullStackDimensionCommandV5.SideDimensionResultV5> SideResults = new List<FullStackDimensionCommandV5.SideDimensionResultV5>();
        }

    }
}
