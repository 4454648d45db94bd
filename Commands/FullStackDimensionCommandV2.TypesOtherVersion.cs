/*
 * Reduces a run of straight walls to one-dimensional spans along a chosen plan axis and works out
 * which wall is outermost along each part of that run. TryBuildWallSegment flattens a wall's
 * location line to Z = 0. It keeps the wall only if the line runs within 5 degrees of the axis and
 * spans more than 50 mm. It then records the span, the outer-face offset along the normal and the
 * end-face references. BuildElementaryIntervals cuts the combined spans at every segment end and
 * hands each piece to the covering segment with the largest outer offset. MergeAdjacentIntervals
 * then joins touching pieces of the same wall, while millimetre formatting, union-find helpers and
 * shared data classes sit alongside.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;
using System;
using System.Collections.Generic;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Lengths are written in millimetres and divided by 304.8 mm per foot to give Revit's
        /// internal feet; for example 750 / 304.8 ≈ 2.4606 ft.
        /// </summary>
        private static readonly double Len750MmA = 750.0 / 304.8;
        private static readonly double Len1350Mm = 1350.0 / 304.8;
        private static readonly double Len1000Mm = 1000.0 / 304.8;
        private static readonly double Len350MmA = 350.0 / 304.8;
        private static readonly double Len650Mm = 650.0 / 304.8;
        private static readonly double Len750MmB = 750.0 / 304.8;
        private static readonly double Len1200MmA = 1200.0 / 304.8;
        private static readonly double Len1200MmB = 1200.0 / 304.8;
        private static readonly double Len1800MmA = 1800.0 / 304.8;
        private static readonly double Len35Mm = 35.0 / 304.8;
        private static readonly double Len500MmA = 500.0 / 304.8;
        private static readonly double Len1500MmA = 1500.0 / 304.8;
        private static readonly double Len4Mm = 4.0 / 304.8;
        private static readonly double Len1Mm = 1.0 / 304.8;
        private static readonly double Len5MmA = 5.0 / 304.8;
        /// <summary>
        /// The span along the axis that a wall must exceed to become a segment: 50 mm ≈ 0.164 ft.
        /// The test is &lt;=, so a wall spanning exactly 50 mm along the axis is rejected.
        /// </summary>
        private static readonly double MinWallSegmentLength = 50.0 / 304.8;
        /// <summary>
        /// 4 mm ≈ 0.0131 ft; used both to fold nearly equal breakpoints together and to decide
        /// whether two intervals touch.
        /// </summary>
        private static readonly double IntervalTolerance = 4.0 / 304.8;
        private static readonly double Len50MmA = 50.0 / 304.8;
        private static readonly double Len400MmA = 400.0 / 304.8;
        private static readonly double Len250Mm = 250.0 / 304.8;
        private static readonly double Len350MmB = 350.0 / 304.8;
        private static readonly double Len5MmB = 5.0 / 304.8;
        private static readonly double Len1800MmB = 1800.0 / 304.8;
        private static readonly double Len100MmA = 100.0 / 304.8;
        private static readonly double Len400MmB = 400.0 / 304.8;
        private static readonly double Len2Mm = 2.0 / 304.8;
        private static readonly double Len1500MmB = 1500.0 / 304.8;
        private static readonly double Len300MmA = 300.0 / 304.8;
        private static readonly double Len100MmB = 100.0 / 304.8;
        /// <summary>
        /// A unitless ratio, unlike the surrounding lengths, so it is not divided by 304.8.
        /// </summary>
        private static readonly double Ratio098 = 0.98;
        private static readonly double Len400MmC = 400.0 / 304.8;
        private static readonly double Len10Mm = 10.0 / 304.8;
        private static readonly double Len500MmB = 500.0 / 304.8;
        private static readonly double Len500MmC = 500.0 / 304.8;
        private static readonly double Len500MmD = 500.0 / 304.8;
        /// <summary>
        /// Static, so one set is shared by every instance of the command and keeps its contents
        /// between executions in the same process unless something clears it.
        /// </summary>
        private static readonly HashSet<string> SeenKeys = new HashSet<string>();
        private static readonly double Len50MmB = 50.0 / 304.8;
        private static readonly double Len40Mm = 40.0 / 304.8;
        private static readonly double Len75Mm = 75.0 / 304.8;
        private static readonly double Len300MmB = 300.0 / 304.8;

        /// <summary>
        /// Turns one wall into a WallSegment projected on axis, returning false with segment null
        /// in five cases: the wall is null, its location is not a straight Line, its plan length is
        /// under 1e-9 ft, it lies more than 5 degrees off the axis, or its span along the axis is
        /// 50 mm or less. Failing to resolve end faces does not reject the wall; the references and
        /// reference points are then left null.
        /// </summary>
        private static bool TryBuildWallSegment(Wall wall, XYZ axis, XYZ normal, out WallSegment segment)
        {
            segment = null;
            if (wall == null || wall.Id == null)
                return false;

            LocationCurve locationCurve = wall.Location as LocationCurve;
            if (locationCurve == null || !(locationCurve.Curve is Line))
                return false;

            Line line = locationCurve.Curve as Line;
            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            // Z is dropped from both ends so walls at different heights are compared purely in
            // plan.
            XYZ start = new XYZ(p0.X, p0.Y, 0.0);
            XYZ end = new XYZ(p1.X, p1.Y, 0.0);
            XYZ direction = end - start;
            if (direction.GetLength() < 1e-9)
                return false;

            direction = direction.Normalize();
            double minParallelDot = Math.Cos(0.08726646259971647); // 5 degrees
            // Abs lets a wall drawn in either direction pass. Since cos 5° ≈ 0.9962, a wall at 10°
            // (dot ≈ 0.9848) is rejected.
            if (Math.Abs(direction.DotProduct(axis)) < minParallelDot)
                return false;

            // Projecting both ends onto axis gives the span, and Min/Max make it independent of
            // which end the wall was drawn from. Example: ends (10,2) and (0,2) with axis (1,0,0)
            // give s0 = 10 and s1 = 0, so minS = 0 and maxS = 10 ft.
            double s0 = start.DotProduct(axis);
            double s1 = end.DotProduct(axis);
            double minS = Math.Min(s0, s1);
            double maxS = Math.Max(s0, s1);
            if (maxS - minS <= MinWallSegmentLength)
                return false;

            // outerOffset is the value BuildElementaryIntervals compares to choose the outermost
            // wall over each piece of the run.
            double outerOffset = GetWallOuterFaceOffset(wall, start, end, normal);
            Reference startRef = null;
            Reference endRef = null;
            XYZ startPoint = null;
            XYZ endPoint = null;
            ResolveWallEndReferences(wall, axis, minS, maxS, out startRef, out endRef, out startPoint, out endPoint);

            segment = new WallSegment
            {
                wall = wall,
                wallId = GalroLiaElementIdCompat.GetValue(wall.Id),
                minS = minS,
                maxS = maxS,
                outerOffset = outerOffset,
                startReference = startRef,
                endReference = endRef,
                startReferencePoint = startPoint,
                endReferencePoint = endPoint,
                lineStart = start,
                lineEnd = end
            };
            return true;
        }

        // Offset of the wall's outer face along the given normal
        private static double GetWallOuterFaceOffset(Wall wall, XYZ start, XYZ end, XYZ normal)
        {
            // The result comes from the first method that succeeds: the two faces implied by
            // Orientation and half the width, then the exterior side faces, then the location-line
            // midpoint itself.
            XYZ mid = (start + end) * 0.5;
            double halfWidth = GetWallHalfWidth(wall);
            XYZ orientation = null;
            // Any exception from reading Orientation is swallowed, leaving orientation null so the
            // side-face route runs instead.
            try
            {
                orientation = wall.Orientation;
            }
            catch
            {
                orientation = null;
            }

            if (orientation != null)
            {
                XYZ flatOrientation = new XYZ(orientation.X, orientation.Y, 0.0);
                if (flatOrientation.GetLength() > 1e-9)
                {
                    flatOrientation = flatOrientation.Normalize();
                    // Both candidate faces sit halfWidth either side of the midpoint along the
                    // flattened orientation. The larger projection on normal is kept, so the
                    // result is the face farther along normal whichever way Orientation points.
                    // Example: mid·normal = 5 ft, halfWidth = 0.5 ft and orientation equal to
                    // normal give max(5.5, 4.5) = 5.5.
                    double plusSide = (mid + flatOrientation * halfWidth).DotProduct(normal);
                    double minusSide = (mid - flatOrientation * halfWidth).DotProduct(normal);
                    return Math.Max(plusSide, minusSide);
                }
            }

            // Takes the greatest normal projection among the exterior side-face origins that
            // TryGetFaceInfo can read, skipping faces it rejects. Any exception in this block
            // falls through to the midpoint value.
            try
            {
                IList<Reference> sideFaces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
                if (sideFaces != null)
                {
                    double best = double.NegativeInfinity;
                    bool found = false;
                    foreach (Reference faceRef in sideFaces)
                    {
                        FaceInfo info;
                        if (TryGetFaceInfo(wall, faceRef, out info))
                        {
                            XYZ flatOrigin = new XYZ(info.origin.X, info.origin.Y, 0.0);
                            double value = flatOrigin.DotProduct(normal);
                            if (!found || value > best)
                            {
                                best = value;
                                found = true;
                            }
                        }
                    }

                    if (found)
                        return best;
                }
            }
            catch { }

            // Last resort: the location line's own projection, which ignores wall thickness.
            return mid.DotProduct(normal);
        }

        /// <summary>
        /// Finds the wall's two end faces through TryGetWallEndFaces. The face whose origin
        /// projects closest to minS becomes the start and the one closest to maxS becomes the end,
        /// with ties going to faceA. The two choices are made independently, so if faceA is nearer
        /// to both ends it is returned for both. When the end faces cannot be found, every output
        /// stays null.
        /// </summary>
        private static void ResolveWallEndReferences(
            Wall wall, XYZ axis, double minS, double maxS,
            out Reference startRef, out Reference endRef,
            out XYZ startPoint, out XYZ endPoint)
        {
            startRef = null;
            endRef = null;
            startPoint = null;
            endPoint = null;

            FaceInfo faceA, faceB;
            if (!TryGetWallEndFaces(wall, axis, out faceA, out faceB, out _, out _, out _))
                return;

            FaceInfo startFace;
            if (Math.Abs(faceA.origin.DotProduct(axis) - minS) <= Math.Abs(faceB.origin.DotProduct(axis) - minS))
                startFace = faceA;
            else
                startFace = faceB;

            FaceInfo endFace;
            if (Math.Abs(faceA.origin.DotProduct(axis) - maxS) <= Math.Abs(faceB.origin.DotProduct(axis) - maxS))
                endFace = faceA;
            else
                endFace = faceB;

            startRef = startFace.reference;
            endRef = endFace.reference;
            // Reference points are flattened to Z = 0 to match the plan-only segment line.
            startPoint = new XYZ(startFace.origin.X, startFace.origin.Y, 0.0);
            endPoint = new XYZ(endFace.origin.X, endFace.origin.Y, 0.0);
        }

        // Splits the wall run into elementary intervals, each owned by the outermost covering wall
        private static List<WallInterval> BuildElementaryIntervals(List<WallSegment> segments)
        {
            // Null or empty input gives an empty list. Example: A spans 0–10 ft with outerOffset 1
            // and B spans 4–6 ft with outerOffset 2; the breaks are 0, 4, 6 and 10, giving [0,4]
            // owned by A, [4,6] by B and [6,10] by A.
            var result = new List<WallInterval>();
            if (segments == null || segments.Count == 0)
                return result;

            var bounds = new List<double>();
            foreach (WallSegment segment in segments)
            {
                bounds.Add(segment.minS);
                bounds.Add(segment.maxS);
            }
            bounds.Sort();

            var breaks = new List<double>();
            foreach (double value in bounds)
            {
                // A bound is kept only if it lies more than IntervalTolerance from the last kept
                // break, not from the previous raw value. Bounds at 0, 3 and 6 mm therefore keep 0
                // and 6.
                if (breaks.Count == 0 || Math.Abs(value - breaks[breaks.Count - 1]) > IntervalTolerance)
                    breaks.Add(value);
            }

            // Breaks are ascending, so intervals come out in ascending start order, which the
            // touching test in MergeAdjacentIntervals assumes.
            for (int i = 0; i < breaks.Count - 1; i++)
            {
                double start = breaks[i];
                double end = breaks[i + 1];
                if (end - start < IntervalTolerance)
                    continue;

                // Ownership is decided at the piece's midpoint: a segment covers the piece when
                // the midpoint lies within its span to within 1e-9 ft.
                double mid = 0.5 * (start + end);
                WallSegment owner = null;
                for (int k = 0; k < segments.Count; k++)
                {
                    WallSegment candidate = segments[k];
                    if (candidate.minS - IntervalTolerance > mid || candidate.maxS + IntervalTolerance < mid)
                        continue;
                    if (mid < candidate.minS - 1e-9 || mid > candidate.maxS + 1e-9)
                        continue;

                    // Strict > keeps the earliest segment in the list when outer offsets tie.
                    if (owner == null || candidate.outerOffset > owner.outerOffset)
                        owner = candidate;
                }

                // A piece with no covering segment, such as a gap between two walls, produces no
                // interval, so the output can have holes.
                if (owner != null)
                {
                    result.Add(new WallInterval
                    {
                        start = start,
                        end = end,
                        segment = owner
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Joins consecutive intervals that belong to the same wall id and meet within
        /// IntervalTolerance. In the A/B example, [0,4] A, [4,6] B, [6,10] A stays as three
        /// intervals because B separates them, while [0,4] A and [4,10] A would become [0,10] A.
        /// New WallInterval objects are built, so the input objects are left unchanged.
        /// </summary>
        private static List<WallInterval> MergeAdjacentIntervals(List<WallInterval> intervals)
        {
            var merged = new List<WallInterval>();
            if (intervals == null || intervals.Count == 0)
                return merged;

            var current = new WallInterval
            {
                start = intervals[0].start,
                end = intervals[0].end,
                segment = intervals[0].segment
            };

            for (int i = 1; i < intervals.Count; i++)
            {
                WallInterval next = intervals[i];
                // An interval with a null segment never merges with its neighbours.
                bool sameWall = current.segment != null && next.segment != null && current.segment.wallId == next.segment.wallId;
                bool touching = Math.Abs(next.start - current.end) <= IntervalTolerance;
                if (sameWall && touching)
                {
                    current.end = next.end;
                }
                else
                {
                    merged.Add(current);
                    current = new WallInterval
                    {
                        start = next.start,
                        end = next.end,
                        segment = next.segment
                    };
                }
            }

            // The last open interval is added after the loop, so a single input interval yields
            // one output interval.
            merged.Add(current);
            return merged;
        }

        /// <summary>
        /// Gives whole millimetres for text output; a null point yields the word null.
        /// </summary>
        private static string FormatMm(XYZ point)
        {
            if (point == null)
                return "null";
            return "X=" + ToMm(point.X).ToString() + ", Y=" + ToMm(point.Y).ToString() + ", Z=" + ToMm(point.Z).ToString();
        }

        /// <summary>
        /// Converts feet to whole millimetres, rounding halves away from zero: 1.5 mm becomes 2 and
        /// -1.5 mm becomes -2.
        /// </summary>
        private static long ToMm(double feet)
        {
            return (long)Math.Round(feet * 304.8, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Union-find lookup with path compression: each visited index is re-pointed straight at
        /// the root as the recursion unwinds, so later lookups are shorter. Recursion depth equals
        /// the current path length.
        /// </summary>
        private static int FindRoot(int index, ref DisjointSet set)
        {
            if (set.Parent[index] != index)
                set.Parent[index] = FindRoot(set.Parent[index], ref set);
            return set.Parent[index];
        }

        /// <summary>
        /// Attaches the second root beneath the first without rank or size balancing; joining
        /// indices that are already connected changes nothing.
        /// </summary>
        private static void UnionRoots(int first, int second, ref DisjointSet set)
        {
            int rootFirst = FindRoot(first, ref set);
            int rootSecond = FindRoot(second, ref set);
            if (rootFirst != rootSecond)
                set.Parent[rootSecond] = rootFirst;
        }

        /// <summary>
        /// A face reference with its origin and normal; the end-face and outer-face code projects
        /// origin onto the axis or normal.
        /// </summary>
        private class FaceInfo
        {
            public Reference reference { get; set; }
            public XYZ origin { get; set; }
            public XYZ normal { get; set; }
        }

        private class WallGroup
        {
            public int groupIndex { get; set; }
            public double offset { get; set; }
            public List<Wall> walls { get; set; }
        }

        private class ChainPlan
        {
            public WallGroup residencyCandidate { get; set; }
            public List<OpeningMember> members { get; set; }
            public XYZ startPoint { get; set; }
            public XYZ endPoint { get; set; }
            public XYZ lineDirection { get; set; }
            public XYZ viewDirection { get; set; }
            public double dimensionLineLocationScalar { get; set; }
            public double dimensionLineLocationV { get; set; }
            public string levelName { get; set; }
        }

        private class ReferenceCandidate
        {
            public Reference reference { get; set; }
            public double signedProjection { get; set; }
            public string refStableRepresentation { get; set; }
            public long elementId { get; set; }
            public long refUniqueId { get; set; }
            public string refHashMatched { get; set; }
            /// <summary>
            /// Defaults to -1 rather than 0, so an unset index is distinguishable from the first
            /// position.
            /// </summary>
            public int arrayIndex { get; set; } = -1;
        }

        private class OpeningMember
        {
            public XYZ point { get; set; }
            public FamilyInstance instance { get; set; }
            public string category { get; set; }
            public long elementId { get; set; }
            public Reference reference { get; set; }
            /// <summary>
            /// Defaults to -1 rather than 0, so an unset index is distinguishable from the first
            /// position.
            /// </summary>
            public int arrayIndex { get; set; } = -1;
        }

        private class ChainDiagnostics
        {
            public DimensionChain chain;
            public Element mainDimension;
            public long mainDimensionId;
            public Wall hostWall;
            public long wallId;
            public XYZ wU;
            public XYZ wN;
            public Reference sLeft;
            public Reference sRight;
            public double minS;
            public double maxS;
            public double minN;
            public double maxN;
            public double minZ;
            public bool hasSignedOpenings;
            public long anchorElementId;
            public string sLeftRefHash;
            public int memberCount;
            public string sRightRefHash;
            public double maxZ;
            public double minSSnap;
            public double maxSSnap;
            public int segmentCount;
            public double minNSnap;
            public double maxNSnap;
            public double minZSnap;
            public double maxZSnap;
            public double zoom;
            public bool isParallelView;
            public string dimensionLocation;
            public string targetEvidenceLabel;
            public bool usedFallbackRefs;
            public string marker1Evidence;
            public string marker2Evidence;
            public string scenario;
            public int lineStartX;
            public int lineStartY;
            public int lineStartZ;
            public int lineEndX;
            public int lineEndY;
            public int lineEndZ;
            public int textX;
            public double visibleWidthMM;
            public double rowOffset;
            public bool is2DView;
            public int textY;
            public int textZ;
            public bool affectsProjectionFromThisView;
            public int aboveCount;
            public int belowCount;
            public double viewPointX;
            public double viewPointY;
            public double viewPointZ;
            public double viewDirectionX;
            public double viewDirectionY;
            public double viewDirectionZ;
            public bool chainHasAboveOpening;
            public string diagnosis;
            public bool chainHasBelowOpening;
            public double leftRefPointX;
            public double leftRefPointY;
            public double leftRefPointZ;
            public double rightRefPointX;
            public double rightRefPointY;
            public double rightRefPointZ;
            public double overallS;
            public double overallV;
            public double overallN;
            public string note;
        }

        private class ChainReferenceKinds
        {
            public DimensionChain chain;
            public long leftElementId;
            public long rightElementId;
            public string leftRefKind;
            public string rightRefKind;
        }

        private class SpanCluster
        {
            public double start;
            public double end;
            public double center;
            public double width;
            public double offset;
            public List<long> elementIds;
        }

        private class ProjectedReference
        {
            public double projection;
            public Reference reference;
            public long elementId;
            public DimensionChain chain;
            public string source;
        }

        private class DimensionRow
        {
            public int rowIndex;
            public double offset;
            public double minS;
            public double maxS;
            public List<ChainDiagnostics> records;
            public bool isAbove;
        }

        private class HeightClassBucket
        {
            public long heightClass;
            public double heightMM;
            public double minZ;
            public double maxZ;
        }

        private class RunSummary
        {
            public int wallCount;
            public int segmentCount;
            public int intervalCount;
            public int chainCount;
            public int dimensionCount;
            public int skippedCount;
            public int failedCount;
            public double minOffset;
            public double maxOffset;
            public int rowCount;
            public int referenceCount;
            public double totalSpan;
            public double minSpan;
            public double maxSpan;
            public double minGap;
            public double maxGap;
            public double averageGap;
        }

        private class FaceCandidate
        {
            public PlanarFace face;
            public Transform transform;
            public Reference reference;
            public XYZ normal;
            public double area;
            public double minS;
            public double maxS;
            public double minZ;
            public double maxZ;
        }

        private class ReferencePairMatch
        {
            public bool found;
            public double distance;
            public XYZ point;
            public Reference leftReference;
            public Reference rightReference;
            public double score;
            public string leftLabel;
            public string rightLabel;
            public int matchCount;
        }

        private class FaceGroup
        {
            public double position;
            public List<FaceCandidate> faces;
        }

        /// <summary>
        /// One wall's plan projection on the working axis. minS and maxS are ordered axis
        /// coordinates in feet, and outerOffset is the outer face's position along the normal. The
        /// end references and points may be null when end faces could not be resolved.
        /// </summary>
        private class WallSegment
        {
            public Wall wall;
            public long wallId;
            public double minS;
            public double maxS;
            public double outerOffset;
            public Reference startReference;
            public Reference endReference;
            public XYZ startReferencePoint;
            public XYZ endReferencePoint;
            public XYZ lineStart;
            public XYZ lineEnd;
        }

        /// <summary>
        /// A span [start, end] along the axis, assigned to the single segment that owns it.
        /// </summary>
        private class WallInterval
        {
            public double start;
            public double end;
            public WallSegment segment;
        }

        /// <summary>
        /// Restricts interactive picking to Wall elements. AllowReference accepts every reference,
        /// so only the element test filters.
        /// </summary>
        private class WallSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Wall;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return true;
            }
        }
    }
}
