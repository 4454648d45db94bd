/*
 * Builds dimension candidates for doors, windows and wall spans along one building block's side,
 * then resolves and checks the jamb references each candidate will be dimensioned to.
 * CollectHostedOpeningsFromWalls walks one wall's inserts, and AddOpeningCandidateFromWall takes
 * one wall's own location-curve extent. Both run the same block, level, direction, width,
 * side-range and facade-depth checks, adding either an OpeningDimensionCandidate or a skip entry
 * with a reason. Hosted openings get their edge points from TryResolveOpeningEdges, which tries
 * family references, the bounding box, a width parameter and then geometry faces.
 * CreateOpeningDimension acts only on candidates whose IsCreateCandidate flag is set, which both
 * collectors leave false; it resolves jamb references, validates them, snaps to boundary edges
 * where found and rewrites the candidate's span. The caller-owned openingIds and
 * exactGeometryWallIds sets give each opening or wall at most one pass across repeated calls.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Gathers door and window candidates hosted in one wall, appending accepted openings to
        /// openingCandidates and rejected ones to skippedTargets. Failures of hostWall itself
        /// return without a skip entry; only per-opening failures are recorded. minBlockX and
        /// maxBlockX are the block's extent in the same skeleton-direction coordinate used for the
        /// openings' u values.
        /// </summary>
        private static void CollectHostedOpeningsFromWalls(
            Document doc,
            ViewPlan plan,
            Wall hostWall,
            ElementId levelId,
            XYZ skeletonDirection,
            int buildingBlockId,
            double minBlockX,
            double maxBlockX,
            HashSet<long> buildingBlockWallIds,
            List<AutoDimTrial> wallTrials,
            XYZ facadeNormal,
            HashSet<long> openingIds,
            List<OpeningDimensionCandidate> openingCandidates,
            List<AutoDimSkipInfo> skippedTargets)
        {
            // Nothing is collected or recorded when either the wall or the document is missing.
            if (hostWall == null || doc == null) return;

            LocationCurve locationCurve = hostWall.Location as LocationCurve;
            // Curved walls and walls without a location curve are skipped, because later steps
            // project straight edge points onto a single direction.
            if (locationCurve == null || !(locationCurve.Curve is Line)) return;
            if (hostWall.LevelId != levelId) return;
            // A wall passes if it is parallel to the skeleton or if its side direction matches the
            // block; only one of the two tests has to hold.
            if (!IsParallelToSkeleton(hostWall, skeletonDirection) && !SideDirectionsMatch(hostWall, buildingBlockId))
                return;
            // A null wall-id set rejects every wall, so the caller must fill buildingBlockWallIds
            // before calling.
            if (buildingBlockWallIds == null || !buildingBlockWallIds.Contains(GalroLiaElementIdCompat.GetValue(hostWall.Id))) return;

            IList<ElementId> hostedIds = null;
            // FindInserts is given true for rectangular openings, shadows, embedded walls and
            // shared embedded inserts, so the list can hold more than doors and windows; the
            // category check below narrows it. Any exception from the API is treated the same as
            // an empty result.
            try
            {
                hostedIds = hostWall.FindInserts(true, true, true, true);
            }
            catch
            {
                hostedIds = null;
            }
            if (hostedIds == null) return;

            foreach (ElementId hostedId in hostedIds)
            {
                if (hostedId == null) continue;

                FamilyInstance instance = doc.GetElement(hostedId) as FamilyInstance;
                if (instance == null || instance.Category == null) continue;

                // Only the Doors and Windows built-in categories give an OpeningKind here; every
                // other insert is skipped without a skip entry.
                long categoryId = GalroLiaElementIdCompat.GetValue(instance.Category.Id);
                OpeningKind kind;
                if (categoryId == (long)BuiltInCategory.OST_Doors)
                    kind = OpeningKind.Door;
                else if (categoryId == (long)BuiltInCategory.OST_Windows)
                    kind = OpeningKind.Window;
                else
                    continue;

                // HashSet.Add returns false when the id is already present, so an opening met
                // through an earlier wall is skipped silently. The id is added before any later
                // check, so an opening rejected below is still marked as seen and is not tried
                // again from another wall.
                if (!openingIds.Add(GalroLiaElementIdCompat.GetValue(instance.Id))) continue;

                // All following checks use the instance's own Host rather than hostWall. A host
                // that is not a Wall is recorded with host id 0 because there is no wall id to
                // report.
                Wall sourceWall = instance.Host as Wall;
                if (sourceWall == null || sourceWall.Id == null)
                {
                    AddOpeningSkip(skippedTargets, kind, GalroLiaElementIdCompat.GetValue(instance.Id), 0, "could not resolve opening edges", "unresolved");
                    continue;
                }

                long sourceWallId = GalroLiaElementIdCompat.GetValue(sourceWall.Id);
                // The host has to belong to the current block as well, so an insert found through
                // hostWall whose host lies outside the block is reported rather than dimensioned.
                if (buildingBlockWallIds == null || !buildingBlockWallIds.Contains(sourceWallId))
                {
                    AddOpeningSkip(skippedTargets, kind, GalroLiaElementIdCompat.GetValue(instance.Id), sourceWallId, "source wall outside current building block", "unresolved");
                    continue;
                }
                if (sourceWall.LevelId != levelId)
                {
                    AddOpeningSkip(skippedTargets, kind, GalroLiaElementIdCompat.GetValue(instance.Id), sourceWallId, "wrong level", "unresolved");
                    continue;
                }

                XYZ sourceDirection;
                // sourceDirection is the host's unit direction flipped to agree with the
                // skeleton's side direction. It is used only to place edge points; the u values
                // below still come from skeletonDirection.
                if (!GetParallelWallDirection(sourceWall, skeletonDirection, out sourceDirection))
                {
                    AddOpeningSkip(skippedTargets, kind, GalroLiaElementIdCompat.GetValue(instance.Id), sourceWallId, "not side-parallel", "unresolved");
                    continue;
                }
                // Same side-parallel test as for hostWall, repeated on the actual host; it records
                // the same reason text as a failed direction lookup.
                if (!IsParallelToSkeleton(sourceWall, skeletonDirection) && !SideDirectionsMatch(sourceWall, buildingBlockId))
                {
                    AddOpeningSkip(skippedTargets, kind, GalroLiaElementIdCompat.GetValue(instance.Id), sourceWallId, "not side-parallel", "unresolved");
                    continue;
                }

                Reference reference0;
                Reference reference1;
                XYZ p0;
                XYZ p1;
                string edgeSource;
                string edgeNote;
                // On success, p0 and p1 are plan points at the two jambs. reference0 and
                // reference1 are non-null only when the edges came from family references; the
                // other three sources return geometry points only.
                if (!TryResolveOpeningEdges(
                        instance,
                        sourceWall,
                        sourceDirection,
                        plan,
                        out p0,
                        out p1,
                        out reference0,
                        out reference1,
                        out edgeSource,
                        out edgeNote))
                {
                    AddOpeningSkip(skippedTargets, kind, GalroLiaElementIdCompat.GetValue(instance.Id), sourceWallId, "could not resolve opening edges", "unresolved");
                    continue;
                }

                // Worked example: with skeletonDirection (1,0,0), p0 (13,2,0) and p1 (10,2,0), u0
                // is 13 and u1 is 10, so minU is 10, maxU is 13 and the width is 3 feet. The order
                // of p0 and p1 does not matter for the span.
                double u0 = p0.DotProduct(skeletonDirection);
                double u1 = p1.DotProduct(skeletonDirection);
                double minU = System.Math.Min(u0, u1);
                double maxU = System.Math.Max(u0, u1);
                double width = maxU - minU;
                // Openings no wider than OpeningPunchMinWidthFt along the skeleton are rejected as
                // degenerate.
                if (width <= OpeningPunchMinWidthFt)
                {
                    AddOpeningSkip(skippedTargets, kind, GalroLiaElementIdCompat.GetValue(instance.Id), sourceWallId, "width below minimum", edgeSource);
                    continue;
                }
                // The opening's u range is tested against the block's extent, so an opening lying
                // wholly beyond the block's side is reported and skipped.
                if (!Overlaps(minU, maxU, minBlockX, maxBlockX, asw))
                {
                    AddOpeningSkip(skippedTargets, kind, GalroLiaElementIdCompat.GetValue(instance.Id), sourceWallId, "outside side range", edgeSource);
                    continue;
                }

                // offset is the host wall's position across the facade, measured using
                // facadeNormal, and it becomes the candidate's TargetV.
                double offset = SideOffsetForWall(sourceWall, skeletonDirection, facadeNormal);
                int depthGroupId;
                double targetV;
                double outerV;
                // The depth group is chosen from the existing wall trials by offset and u range.
                // targetV and outerV are the dimension line positions for that group, not the
                // wall's own offset.
                if (!TryGetFacadeDepthGroupForOpening(
                    offset,
                    minU,
                    maxU,
                    wallTrials,
                    out depthGroupId,
                    out targetV,
                    out outerV))
                {
                    AddOpeningSkip(skippedTargets, kind, GalroLiaElementIdCompat.GetValue(instance.Id), sourceWallId, "no matching stepped facade depth group", edgeSource);
                    continue;
                }

                // The candidate is created with IsCreateCandidate false and ReferencesResolved
                // false; CreateOpeningDimension does nothing with it until another step sets
                // IsCreateCandidate. The Original fields keep the collection-time span, which
                // CreateOpeningDimension later compares against the resolved jambs, while the
                // Target fields may be overwritten. GeneralV, DisplayV and PlacementV all start at
                // the depth group's targetV, and the two outer values start at outerV.
                openingCandidates.Add(new OpeningDimensionCandidate
                {
                    Kind = kind,
                    OpeningElement = instance,
                    OpeningId = GalroLiaElementIdCompat.GetValue(instance.Id),
                    HostWall = sourceWall,
                    HostWallId = sourceWallId,
                    Reference0 = reference0,
                    Reference1 = reference1,
                    EdgeP0 = p0,
                    EdgeP1 = p1,
                    TargetU0 = minU,
                    TargetU1 = maxU,
                    TargetCenterU = 0.5 * (minU + maxU),
                    TargetV = offset,
                    TargetWidth = width,
                    IsCreateCandidate = false,
                    DimensionId = 0L,
                    EdgeNote = edgeNote,
                    StepID = 0,
                    EdgeSource = edgeSource,
                    GeneralV = targetV,
                    DisplayV = targetV,
                    DisplayOuterV = outerV,
                    DepthGroupId = depthGroupId,
                    PlacementV = targetV,
                    PlacementOuterV = outerV,
                    OriginalU0 = minU,
                    OriginalU1 = maxU,
                    OriginalWidth = width,
                    ReferencesResolved = false,
                    RefSource = null,
                    RefRejectionReason = null,
                    ResolverPassed = false,
                    StableReference0 = null,
                    StableReference1 = null
                });
            }
        }

        // Collects direct host-wall cut openings for one wall without using inserts.
        private static void AddOpeningCandidateFromWall(
            Wall wall,
            ElementId levelId,
            XYZ skeletonDirection,
            int buildingBlockId,
            double minBlockX,
            double maxBlockX,
            HashSet<long> buildingBlockWallIds,
            List<AutoDimTrial> wallTrials,
            XYZ facadeNormal,
            HashSet<long> exactGeometryWallIds,
            List<OpeningDimensionCandidate> openingCandidates,
            List<AutoDimSkipInfo> skippedTargets)
        {
            // Unlike the hosted path, this one records a skip for every rejection after the
            // duplicate check, using the wall id as both the opening id and the host id.
            if (wall == null) return;

            long wallId = GalroLiaElementIdCompat.GetValue(wall.Id);
            // The wall id goes into exactGeometryWallIds before any other check, so a wall is
            // handled once even if it is rejected, and later calls for it return without a skip
            // entry.
            if (!exactGeometryWallIds.Add(wallId)) return;
            if (buildingBlockWallIds == null || !buildingBlockWallIds.Contains(wallId))
            {
                AddOpeningSkip(
                    skippedTargets,
                    OpeningKind.Wall,
                    wallId,
                    wallId,
                    "source wall outside current building block",
                    "unresolved");
                return;
            }

            LocationCurve locationCurve = wall.Location as LocationCurve;
            // The span comes straight from the location line, so curved or unlocated walls cannot
            // give one.
            if (locationCurve == null || !(locationCurve.Curve is Line))
            {
                AddOpeningSkip(
                    skippedTargets,
                    OpeningKind.Wall,
                    wallId,
                    wallId,
                    "missing location",
                    "unresolved");
                return;
            }
            if (wall.LevelId != levelId)
            {
                AddOpeningSkip(
                    skippedTargets,
                    OpeningKind.Wall,
                    wallId,
                    wallId,
                    "wrong level",
                    "unresolved");
                return;
            }

            if (!IsParallelToSkeleton(wall, skeletonDirection) &&
                !SideDirectionsMatch(wall, buildingBlockId))
            {
                AddOpeningSkip(
                    skippedTargets,
                    OpeningKind.Wall,
                    wallId,
                    wallId,
                    "not side-parallel",
                    "unresolved");
                return;
            }

            // Both end points are flattened to z = 0 so that the stored EdgeP0 and EdgeP1 are plan
            // points like the hosted-opening edges.
            Line wallLine = locationCurve.Curve as Line;
            XYZ rawA = new XYZ(
                wallLine.GetEndPoint(0).X,
                wallLine.GetEndPoint(0).Y,
                0.0);
            XYZ rawB = new XYZ(
                wallLine.GetEndPoint(1).X,
                wallLine.GetEndPoint(1).Y,
                0.0);
            // Worked example: a wall from (20,5) to (26,5) with skeletonDirection (1,0,0) gives u0
            // 20 and u1 26, so the width is 6 feet; a wall running across the skeleton projects to
            // nearly one u value and fails the minimum-width test.
            double u0 = rawA.DotProduct(skeletonDirection);
            double u1 = rawB.DotProduct(skeletonDirection);
            double minU = System.Math.Min(u0, u1);
            double maxU = System.Math.Max(u0, u1);
            double width = maxU - minU;
            if (width <= OpeningPunchMinWidthFt)
            {
                AddOpeningSkip(
                    skippedTargets,
                    OpeningKind.Wall,
                    wallId,
                    wallId,
                    "width below minimum",
                    "unresolved");
                return;
            }
            if (!Overlaps(minU, maxU, minBlockX, maxBlockX, asw))
            {
                AddOpeningSkip(
                    skippedTargets,
                    OpeningKind.Wall,
                    wallId,
                    wallId,
                    "outside side range",
                    "unresolved");
                return;
            }

            double wallOffset = SideOffsetForWall(wall, skeletonDirection, facadeNormal);
            int depthGroupId;
            double targetV;
            double outerV;
            if (!TryGetFacadeDepthGroupForOpening(
                    wallOffset,
                    minU,
                    maxU,
                    wallTrials,
                    out depthGroupId,
                    out targetV,
                    out outerV))
            {
                // The skip carries "location-curve" as its edge source because the span was
                // already found; earlier wall rejections carry "unresolved".
                AddOpeningSkip(
                    skippedTargets,
                    OpeningKind.Wall,
                    wallId,
                    wallId,
                    "no matching stepped facade depth group",
                    "location-curve");
                return;
            }

            // The wall is both the opening element and its own host, and both references are null,
            // so this candidate has geometry only until CreateOpeningDimension resolves its jambs
            // through the wall path.
            openingCandidates.Add(new OpeningDimensionCandidate
            {
                Kind = OpeningKind.Wall,
                OpeningElement = wall,
                OpeningId = wallId,
                HostWall = wall,
                HostWallId = wallId,
                Reference0 = null,
                Reference1 = null,
                EdgeP0 = rawA,
                EdgeP1 = rawB,
                TargetU0 = minU,
                TargetU1 = maxU,
                TargetCenterU = 0.5 * (minU + maxU),
                TargetV = wallOffset,
                TargetWidth = width,
                IsCreateCandidate = false,
                DimensionId = 0L,
                EdgeNote = "geometry-only candidate",
                StepID = 0,
                EdgeSource = "location-curve",
                GeneralV = targetV,
                DisplayV = targetV,
                DisplayOuterV = outerV,
                DepthGroupId = depthGroupId,
                PlacementV = targetV,
                PlacementOuterV = outerV,
                OriginalU0 = minU,
                OriginalU1 = maxU,
                OriginalWidth = width,
                ReferencesResolved = false,
                RefSource = null,
                RefRejectionReason = null,
                ResolverPassed = false,
                StableReference0 = null,
                StableReference1 = null
            });
        }

        // Resolves opening edge references using structural fallback order.
        private static bool TryResolveOpeningEdges(
            FamilyInstance instance,
            Wall hostWall,
            XYZ wallDirection,
            ViewPlan plan,
            out XYZ edge0,
            out XYZ edge1,
            out Reference reference0,
            out Reference reference1,
            out string edgeSource,
            out string edgeNote)
        {
            // Every out value is cleared first, so on failure the caller sees null edges, null
            // references and an "unresolved" source.
            edge0 = null;
            edge1 = null;
            reference0 = null;
            reference1 = null;
            edgeSource = "unresolved";
            edgeNote = null;

            Reference familyReference0;
            Reference familyReference1;
            // Family references come first because they are the only source here that returns
            // references along with points.
            if (TryGetFamilyReferenceFaceEdges(instance, wallDirection, out familyReference0, out familyReference1))
            {
                XYZ familyEdge0 = GetFaceReferenceCenterXY(familyReference0);
                XYZ familyEdge1 = GetFaceReferenceCenterXY(familyReference1);
                // Family references are accepted only when their centres are more than
                // OpeningPunchMinWidthFt apart along the wall. Two references at the same u would
                // give a zero-width opening.
                if (familyEdge0 != null && familyEdge1 != null &&
                    System.Math.Abs(familyEdge0.DotProduct(wallDirection) - familyEdge1.DotProduct(wallDirection)) > OpeningPunchMinWidthFt)
                {
                    edge0 = familyEdge0;
                    edge1 = familyEdge1;
                    reference0 = familyReference0;
                    reference1 = familyReference1;
                    edgeSource = "family-references";
                    edgeNote = "family-refs resolved";
                    return true;
                }
            }

            // Each later source gives points only, so both references are cleared again after any
            // earlier attempt. The first source that succeeds wins, and the edge source and note
            // record which one it was.
            if (TryGetBoundingBoxFaceEdges(instance, hostWall, wallDirection, plan, out edge0, out edge1))
            {
                reference0 = null;
                reference1 = null;
                edgeSource = "bounding-box";
                edgeNote = "bounding-box geometry candidate";
                return true;
            }

            if (TryGetParameterFaceEdges(instance, wallDirection, out edge0, out edge1))
            {
                reference0 = null;
                reference1 = null;
                edgeSource = "parameter-width";
                edgeNote = "parameter-width geometry candidate";
                return true;
            }

            // Geometry faces are tried last. They need the instance geometry to be computed and
            // walked, including nested instances.
            if (TryGetGeometryFaceEdges(instance, wallDirection, plan, out edge0, out edge1))
            {
                reference0 = null;
                reference1 = null;
                edgeSource = "geometry-faces";
                edgeNote = "geometry-face candidate";
                return true;
            }

            edgeSource = "unresolved";
            return false;
        }

        // Resolves opening edges from the opening bounding box.
        private static bool TryGetBoundingBoxFaceEdges(
            FamilyInstance instance,
            Wall hostWall,
            XYZ wallDirection,
            ViewPlan plan,
            out XYZ edge0,
            out XYZ edge1)
        {
            edge0 = null;
            edge1 = null;
            // The result is placed on the host wall's location line, so the host is needed as well
            // as the instance.
            if (instance == null || hostWall == null || wallDirection == null)
                return false;

            // The view-specific box is tried first, and the model box is used if the plan is
            // missing, throws or returns null.
            BoundingBoxXYZ boundingBox = null;
            try
            {
                if (plan != null)
                    boundingBox = instance.get_BoundingBox(plan);
            }
            catch
            {
                boundingBox = null;
            }

            if (boundingBox == null)
            {
                try
                {
                    boundingBox = instance.get_BoundingBox(null);
                }
                catch
                {
                    boundingBox = null;
                }
            }

            if (boundingBox == null || boundingBox.Min == null || boundingBox.Max == null)
                return false;

            XYZ bboxMin = boundingBox.Min;
            XYZ bboxMax = boundingBox.Max;
            Transform bboxTransform = boundingBox.Transform;
            // All eight corners are used because the box's Transform may rotate it, so the local
            // Min and Max alone need not give the extreme positions along the wall.
            XYZ[] localCorners = new XYZ[8]
            {
                new XYZ(bboxMin.X, bboxMin.Y, bboxMin.Z),
                new XYZ(bboxMin.X, bboxMin.Y, bboxMax.Z),
                new XYZ(bboxMin.X, bboxMax.Y, bboxMin.Z),
                new XYZ(bboxMin.X, bboxMax.Y, bboxMax.Z),
                new XYZ(bboxMax.X, bboxMin.Y, bboxMin.Z),
                new XYZ(bboxMax.X, bboxMin.Y, bboxMax.Z),
                new XYZ(bboxMax.X, bboxMax.Y, bboxMin.Z),
                new XYZ(bboxMax.X, bboxMax.Y, bboxMax.Z)
            };

            double minProjection = double.MaxValue;
            double maxProjection = double.MinValue;
            for (int i = 0; i < localCorners.Length; i++)
            {
                // An identity transform is assumed when the box has none.
                XYZ worldCorner = bboxTransform != null
                    ? bboxTransform.OfPoint(localCorners[i])
                    : localCorners[i];
                // Only the plan position counts, so each corner is flattened before being
                // projected onto the wall direction.
                XYZ worldCornerXY = new XYZ(worldCorner.X, worldCorner.Y, 0.0);
                double projection = worldCornerXY.DotProduct(wallDirection);

                if (projection < minProjection)
                    minProjection = projection;
                if (projection > maxProjection)
                    maxProjection = projection;
            }

            // A box whose projected extent along the wall is OpeningPunchMinWidthFt or less cannot
            // give two distinct jambs.
            if (maxProjection - minProjection <= OpeningPunchMinWidthFt)
                return false;

            // The edges are anchored to the host line rather than to the opening, so both points
            // lie on the wall's location line in plan.
            LocationCurve hostLocationCurve = hostWall.Location as LocationCurve;
            Line hostLine = hostLocationCurve != null
                ? hostLocationCurve.Curve as Line
                : null;
            if (hostLine == null)
                return false;

            XYZ hostStart = new XYZ(
                hostLine.GetEndPoint(0).X,
                hostLine.GetEndPoint(0).Y,
                0.0);
            double hostProjection = hostStart.DotProduct(wallDirection);

            // Worked example: with hostStart (0,0,0), wallDirection (1,0,0) and corner projections
            // from 4.2 to 7.2, hostProjection is 0, so edge0 is (4.2,0,0) and edge1 is (7.2,0,0).
            edge0 = hostStart + wallDirection * (minProjection - hostProjection);
            edge1 = hostStart + wallDirection * (maxProjection - hostProjection);
            return true;
        }

        // Resolves opening edges from the opening location and parameter width.
        private static bool TryGetParameterFaceEdges(
            FamilyInstance instance,
            XYZ wallDirection,
            out XYZ edge0,
            out XYZ edge1)
        {
            edge0 = null;
            edge1 = null;
            // This source needs a point-located instance and a positive width parameter; openings
            // placed by a curve or without a usable width fall through to geometry faces.
            if (instance == null || wallDirection == null)
                return false;

            LocationPoint locationPoint = instance.Location as LocationPoint;
            if (locationPoint == null || locationPoint.Point == null)
                return false;

            double parameterWidth;
            if (!TryGetOpeningParameterWidth(instance, out parameterWidth))
                return false;

            XYZ centerXY = new XYZ(
                locationPoint.Point.X,
                locationPoint.Point.Y,
                0.0);
            // The edges are spread half the width either side of the location point. Worked
            // example: a centre at (5,1), direction (1,0,0) and width 3 give edge0 (3.5,1,0) and
            // edge1 (6.5,1,0).
            edge0 = centerXY - wallDirection * (parameterWidth * 0.5);
            edge1 = centerXY + wallDirection * (parameterWidth * 0.5);
            return true;
        }

        // Resolves a defensible opening width from family/symbol size parameters.
        private static bool TryGetOpeningParameterWidth(FamilyInstance instance, out double width)
        {
            // The first positive width found is used, in this order: the built-in width on the
            // instance, then "Width" on the instance and on its type, then "Rough Width" on the
            // instance and on its type.
            width = 0.0;
            if (instance == null)
                return false;

            double parameterWidth;

            // Put BuiltInParameter Width before exact non-generic fallback names.
            if (TryGetPositiveDoubleParameter(
                instance.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM),
                out parameterWidth))
            {
                width = parameterWidth;
                return true;
            }

            if (TryGetPositiveDoubleParameter(
                instance.LookupParameter("Width"),
                out parameterWidth))
            {
                width = parameterWidth;
                return true;
            }

            // The type's parameters are consulted only after the instance's own "Width" lookup has
            // failed, so an instance value takes precedence over a type value with the same name.
            FamilySymbol symbol = instance.Symbol;
            if (symbol != null &&
                TryGetPositiveDoubleParameter(
                    symbol.LookupParameter("Width"),
                    out parameterWidth))
            {
                width = parameterWidth;
                return true;
            }

            if (TryGetPositiveDoubleParameter(
                instance.LookupParameter("Rough Width"),
                out parameterWidth))
            {
                width = parameterWidth;
                return true;
            }

            if (symbol != null &&
                TryGetPositiveDoubleParameter(
                    symbol.LookupParameter("Rough Width"),
                    out parameterWidth))
            {
                width = parameterWidth;
                return true;
            }

            return false;
        }

        // Reads positive double width values in Revit internal feet.
        private static bool TryGetPositiveDoubleParameter(Parameter parameter, out double value)
        {
            value = 0.0;
            // Only double-valued parameters are read. AsDouble returns Revit internal units, so
            // the width is in feet and can be compared with OpeningPunchMinWidthFt directly.
            if (parameter == null || parameter.StorageType != StorageType.Double)
                return false;

            double internalValue = parameter.AsDouble();
            // The value must exceed OpeningPunchMinWidthFt, so zero, negative or tiny widths count
            // as missing. The next source in the chain is then tried.
            if (internalValue <= OpeningPunchMinWidthFt)
                return false;

            value = internalValue;
            return true;
        }

        // Resolves opening edges by projecting the opening's geometry faces.
        private static bool TryGetGeometryFaceEdges(
            FamilyInstance instance,
            XYZ wallDirection,
            ViewPlan plan,
            out XYZ edge0,
            out XYZ edge1)
        {
            edge0 = null;
            edge1 = null;
            if (instance == null || wallDirection == null)
                return false;

            // ComputeReferences and IncludeNonVisibleObjects are set, and the plan becomes the
            // Options view when one is given, so the geometry returned can differ between views.
            Options options = new Options();
            options.ComputeReferences = true;
            options.IncludeNonVisibleObjects = true;
            if (plan != null)
                options.View = plan;

            GeometryElement geometry = null;
            try
            {
                geometry = instance.get_Geometry(options);
            }
            catch
            {
                geometry = null;
            }
            if (geometry == null)
                return false;

            List<double> projections = new List<double>();
            CollectGeometryProjections(geometry, wallDirection, projections);
            // At least two distinct face stations are needed to give two jambs.
            if (projections.Count < 2)
                return false;

            // After sorting, only the outermost stations are used; any inner faces, such as frame
            // or leaf faces, are ignored.
            projections.Sort();
            double minProjection = projections[0];
            double maxProjection = projections[projections.Count - 1];
            if (maxProjection - minProjection <= OpeningPunchMinWidthFt)
                return false;

            XYZ locationHost;
            // The projected stations are anchored to the location point; without one the anchor is
            // the origin, so the edges then lie on the wall-direction line through the origin.
            // Worked example: location (2,3), direction (1,0,0), stations 4 and 7 give edges
            // (4,3,0) and (7,3,0).
            LocationPoint locationPoint = instance.Location as LocationPoint;
            if (locationPoint != null && locationPoint.Point != null)
                locationHost = new XYZ(locationPoint.Point.X, locationPoint.Point.Y, 0.0);
            else
                locationHost = XYZ.Zero;

            double locationProjection = locationHost.DotProduct(wallDirection);
            edge0 = locationHost + wallDirection * (minProjection - locationProjection);
            edge1 = locationHost + wallDirection * (maxProjection - locationProjection);
            return true;
        }

        // Collects opening geometry face projections along the wall direction.
        private static void CollectGeometryProjections(
            GeometryElement geometry,
            XYZ wallDirection,
            List<double> projections)
        {
            // Appends to the caller's list, including stations from nested instances, and returns
            // without change when the geometry is null.
            if (geometry == null) return;

            // The cosine of 5 degrees is about 0.9962. A face is kept only when its plan normal
            // lies within 5 degrees of the wall direction, pointing either way, which selects
            // faces running across the wall such as jamb sides.
            double parallelToleranceCosine = Math.Cos(5.0 * Math.PI / 180.0);
            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid;
                if (solid != null && solid.Faces != null)
                {
                    foreach (object obj in solid.Faces)
                    {
                        PlanarFace face = obj as PlanarFace;
                        if (face == null) continue;

                        XYZ normal = face.FaceNormal;
                        // The normal is flattened so that horizontal faces, whose normals are
                        // vertical, shrink to near zero length and are dropped below.
                        normal = new XYZ(normal.X, normal.Y, 0.0);
                        if (normal.GetLength() < 1E-9) continue;

                        normal = normal.Normalize();
                        if (System.Math.Abs(normal.DotProduct(wallDirection)) < parallelToleranceCosine)
                            continue;

                        // The face origin stands for the face's position along the wall; for a
                        // face across the wall, any point on it projects to about the same value.
                        XYZ origin = face.Origin;
                        XYZ originXY = new XYZ(origin.X, origin.Y, 0.0);
                        double projection = originXY.DotProduct(wallDirection);

                        bool duplicate = false;
                        for (int i = 0; i < projections.Count; i++)
                        {
                            // Face positions within FaceStationDedupTolFt of one already collected
                            // count as duplicates. This keeps coplanar faces from different solids
                            // from being counted twice.
                            if (System.Math.Abs(projections[i] - projection) <= FaceStationDedupTolFt)
                            {
                                duplicate = true;
                                break;
                            }
                        }
                        if (!duplicate)
                            projections.Add(projection);
                    }
                    // A solid's faces are handled fully here, so the nested-instance branch below
                    // applies only to objects that are not solids with faces.
                    continue;
                }

                GeometryInstance instance = geometryObject as GeometryInstance;
                if (instance == null) continue;
                GeometryElement nested = null;
                try
                {
                    // Nested family geometry is read through GetInstanceGeometry so its faces are
                    // in model coordinates like the top-level solids; an exception is treated as
                    // no geometry.
                    nested = instance.GetInstanceGeometry();
                }
                catch
                {
                    nested = null;
                }
                CollectGeometryProjections(nested, wallDirection, projections);
            }
        }

        // Returns a horizontal unit direction for a wall's location curve.
        private static bool GetParallelWallDirection(Wall wall, XYZ skeletonDirection, out XYZ direction)
        {
            // Fails only when there is no straight location line, the line has no length in plan,
            // or no side direction is available. The wall's angle to the skeleton is not tested
            // here.
            direction = null;
            LocationCurve locationCurve = wall == null
                ? null
                : wall.Location as LocationCurve;
            Line line = locationCurve == null
                ? null
                : locationCurve.Curve as Line;
            if (line == null || skeletonDirection == null)
                return false;

            XYZ wallVector = line.GetEndPoint(1) - line.GetEndPoint(0);
            wallVector = new XYZ(wallVector.X, wallVector.Y, 0.0);
            if (wallVector.GetLength() < 1E-9)
                return false;
            wallVector = wallVector.Normalize();

            XYZ sideDirection = SideDirection(skeletonDirection);
            if (sideDirection == null)
                return false;
            // The wall vector is flipped when it points against the side direction, so two walls
            // drawn in opposite senses get the same direction. Example: a wall drawn from (10,0)
            // to (0,0) gives (-1,0,0); if SideDirection returns (1,0,0), the dot product is -1 and
            // the result becomes (1,0,0).
            if (wallVector.DotProduct(sideDirection) < 0.0)
                wallVector = wallVector.Negate();

            direction = wallVector;
            return true;
        }

        // Resolves and validates the jamb references used to dimension one opening.
        private static void CreateOpeningDimension(
            Document doc,
            ViewPlan plan,
            OpeningDimensionCandidate candidate,
            List<Wall> currentBuildingBlockWallsByPosition,
            List<AutoDimTrial> wallTrials,
            XYZ wallDirection,
            bool exactJambFacesRequired)
        {
            // A null candidate, document or direction leaves every field unchanged, including
            // ResolverPassed.
            if (candidate == null || doc == null || wallDirection == null) return;
            // Candidates not marked for creation are only flagged as not passed; their references
            // and span stay as collected.
            if (!candidate.IsCreateCandidate)
            {
                candidate.ResolverPassed = false;
                return;
            }

            // From here on ResolverPassed stays true even when a later step rejects the candidate;
            // ReferencesResolved becomes true only at the very end, so it is the flag that marks a
            // usable result.
            candidate.ResolverPassed = true;
            candidate.ReferencesResolved = false;
            candidate.ResolverFellBack = false;
            candidate.ResolverFallbackToBbox = false;

            Reference finalReference0 = null;
            Reference finalReference1 = null;
            XYZ finalEdge0 = null;
            XYZ finalEdge1 = null;
            string finalRefSource = null;
            string finalRefRejectionReason = null;

            // Wall-span candidates use the wall jamb resolver, which also reports its own
            // reference source and can use the block's walls ordered by position and the existing
            // trials.
            if (candidate.Kind == OpeningKind.Wall)
            {
                Wall jambWall = candidate.HostWall;
                if (jambWall == null ||
                    !TryResolveWallOpeningJambReferences(
                        doc,
                        plan,
                        jambWall,
                        currentBuildingBlockWallsByPosition,
                        wallTrials,
                        candidate,
                        wallDirection,
                        exactJambFacesRequired,
                        out finalReference0,
                        out finalReference1,
                        out finalEdge0,
                        out finalEdge1,
                        out finalRefSource,
                        out finalRefRejectionReason))
                {
                    // A resolver that fails without giving a reason gets the generic rejection
                    // text.
                    candidate.RefRejectionReason = string.IsNullOrEmpty(finalRefRejectionReason)
                        ? "could not resolve host wall cut jamb references"
                        : finalRefRejectionReason;
                    candidate.RefSource = null;
                    return;
                }
            }
            else
            {
                // Door and window candidates try the host wall's cut jamb faces first and use the
                // family's own references only when that fails.
                FamilyInstance openingInstance = candidate.OpeningElement as FamilyInstance;
                Wall hostWall = candidate.HostWall;
                HostJambDiagnostics diagnostics = new HostJambDiagnostics();
                if (openingInstance == null ||
                    hostWall == null ||
                    !TryResolveHostWallCutJambReferences(
                        doc,
                        plan,
                        openingInstance,
                        hostWall,
                        wallDirection,
                        candidate.OriginalU0,
                        candidate.OriginalU1,
                        candidate.OriginalWidth,
                        candidate.Kind == OpeningKind.Door,
                        diagnostics,
                        out finalReference0,
                        out finalReference1,
                        out finalEdge0,
                        out finalEdge1,
                        out finalRefRejectionReason))
                {
                    // Diagnostics are copied on both the failing and the succeeding branch, so the
                    // candidate always shows the outcome of the host-cut search for this run.
                    CopyJambDiagnostics(candidate, diagnostics);
                    // ResolverFellBack is set before the fallback is tried, so it stays true even
                    // if the family-reference fallback also fails.
                    candidate.ResolverFellBack = true;
                    if (openingInstance != null &&
                        hostWall != null &&
                        TryResolveFamilyReferenceJambs(
                            doc,
                            openingInstance,
                            hostWall,
                            wallDirection,
                            candidate.OriginalU0,
                            candidate.OriginalU1,
                            candidate.OriginalWidth,
                            out finalReference0,
                            out finalReference1,
                            out finalEdge0,
                            out finalEdge1,
                            out finalRefRejectionReason))
                    {
                        finalRefSource = "family-reference-fallback";
                        // The rejection text left by the failed host-cut attempt is cleared once
                        // the fallback succeeds.
                        finalRefRejectionReason = null;
                    }
                    else
                    {
                        candidate.RefRejectionReason = string.IsNullOrEmpty(finalRefRejectionReason)
                            ? "could not resolve host wall cut jamb references"
                            : finalRefRejectionReason;
                        candidate.RefSource = null;
                        return;
                    }
                }
                else
                {
                    CopyJambDiagnostics(candidate, diagnostics);
                    finalRefSource = "host-wall-cut-jamb-faces";
                }
            }

            // This runs after either resolver path, including the family-reference fallback, so
            // every accepted pair is checked for distinct stable references and a separation along
            // the wall greater than OpeningPunchMinWidthFt.
            if (!AreJambReferencesValid(doc, wallDirection, finalReference0, finalReference1, finalEdge0, finalEdge1))
            {
                candidate.RefRejectionReason = "could not resolve host wall cut jamb references";
                candidate.RefSource = null;
                return;
            }

            // The expected span is the one recorded at collection time, kept in the Original
            // fields so it survives earlier rewrites of the Target fields.
            double expectedMinU = System.Math.Min(candidate.OriginalU0, candidate.OriginalU1);
            double expectedMaxU = System.Math.Max(candidate.OriginalU0, candidate.OriginalU1);
            BoundaryEdgeProbe boundaryProbe0 = null;
            BoundaryEdgeProbe boundaryProbe1 = null;
            // The first reference is probed near the low end of the expected span with true and
            // the second near the high end with false; both probes have to report Found before
            // either edge point is replaced.
            if (TryFindBoundaryEdge(doc, plan, finalReference0, wallDirection, expectedMinU, true, out boundaryProbe0) &&
                TryFindBoundaryEdge(doc, plan, finalReference1, wallDirection, expectedMaxU, false, out boundaryProbe1) &&
                boundaryProbe0 != null &&
                boundaryProbe1 != null &&
                boundaryProbe0.Found &&
                boundaryProbe1.Found)
            {
                // When both boundary edges are found they replace the resolver's points, and the
                // match against the expected span is recorded on the candidate.
                finalEdge0 = GetBoundaryEdgePoint(boundaryProbe0.Edge);
                finalEdge1 = GetBoundaryEdgePoint(boundaryProbe1.Edge);
                RecordBoundaryEdges(candidate, boundaryProbe0, boundaryProbe1, expectedMinU, expectedMaxU);
            }
            else if (candidate.Kind == OpeningKind.Wall ||
                     string.Equals(finalRefSource, "host-wall-cut-jamb-faces", StringComparison.Ordinal) ||
                     string.Equals(finalRefSource, "curtain-wall-end-faces", StringComparison.Ordinal) ||
                     string.Equals(finalRefSource, "adjacent-basic-wall-end-faces", StringComparison.Ordinal) ||
                     string.Equals(finalRefSource, "boundary-mullion-outer-faces", StringComparison.Ordinal))
            {
                if (finalEdge0 == null || finalEdge1 == null)
                {
                    RejectOpeningSpan(candidate, "no suitable vertical boundary edge");
                    return;
                }
            }

            string stableReference0 = GetStableReference(doc, finalReference0);
            string stableReference1 = GetStableReference(doc, finalReference1);
            // The resolved span uses wallDirection, the direction passed in for dimensioning,
            // which the collection step need not have used.
            double resolvedU0 = finalEdge0.DotProduct(wallDirection);
            double resolvedU1 = finalEdge1.DotProduct(wallDirection);
            double resolvedMinU = System.Math.Min(resolvedU0, resolvedU1);
            double resolvedMaxU = System.Math.Max(resolvedU0, resolvedU1);

            string spanRejectionReason;
            // The resolved span has to agree with the collected one; on mismatch, the resolved u
            // values are kept in RejectedU0 and RejectedU1 for reporting.
            if (!ResolvedSpanMatchesOpening(candidate, expectedMinU, expectedMaxU, resolvedMinU, resolvedMaxU, out spanRejectionReason))
            {
                candidate.RejectedU0 = resolvedMinU;
                candidate.RejectedU1 = resolvedMaxU;
                RejectOpeningSpan(candidate, spanRejectionReason);
                return;
            }

            // Width figures are recorded for wall spans only. Worked example: expected 10 to 13
            // and resolved 10.1 to 12.9 give widths 3 and 2.8 and a deviation of 0.2 feet.
            if (candidate.Kind == OpeningKind.Wall)
            {
                candidate.ExpectedU0 = expectedMinU;
                candidate.ExpectedU1 = expectedMaxU;
                candidate.ExpectedWidth = expectedMaxU - expectedMinU;
                candidate.ResolvedU0 = resolvedMinU;
                candidate.ResolvedU1 = resolvedMaxU;
                candidate.ResolvedWidth = resolvedMaxU - resolvedMinU;
                candidate.WidthDeviation = System.Math.Abs(resolvedMaxU - resolvedMinU - (expectedMaxU - expectedMinU));
            }

            // References and points are swapped as a pair when needed, so Reference0 and EdgeP0
            // are always at the lower u and match TargetU0.
            if (resolvedU0 <= resolvedU1)
            {
                candidate.Reference0 = finalReference0;
                candidate.Reference1 = finalReference1;
                candidate.EdgeP0 = finalEdge0;
                candidate.EdgeP1 = finalEdge1;
            }
            else
            {
                candidate.Reference0 = finalReference1;
                candidate.Reference1 = finalReference0;
                candidate.EdgeP0 = finalEdge1;
                candidate.EdgeP1 = finalEdge0;
            }

            // The Target fields now hold the resolved span, while the Original fields keep the
            // collected span for any later comparison.
            candidate.TargetU0 = resolvedMinU;
            candidate.TargetU1 = resolvedMaxU;
            candidate.TargetCenterU = 0.5 * (resolvedMinU + resolvedMaxU);
            candidate.TargetWidth = resolvedMaxU - resolvedMinU;
            candidate.ReferencesResolved = true;
            candidate.RefSource = finalRefSource;
            candidate.RefRejectionReason = null;
            candidate.StableReference0 = stableReference0;
            candidate.StableReference1 = stableReference1;
            candidate.OpeningSpanValid = true;
            candidate.OpeningSpanRejection = null;
            candidate.OpeningSpanSkipped = false;
        }

        // Copies host-wall cut jamb diagnostics onto the opening candidate.
        private static void CopyJambDiagnostics(
            OpeningDimensionCandidate candidate,
            HostJambDiagnostics diagnostics)
        {
            // Either argument being null leaves the candidate's diagnostic fields as they were.
            if (candidate == null || diagnostics == null)
            {
                return;
            }

            candidate.HostCutSearchAttempted = diagnostics.HostCutSearchAttempted;
            candidate.HostCutCandidateCount = diagnostics.HostCutCandidateCount;
            candidate.HostCutLeftFound = diagnostics.HostCutLeftFound;
            candidate.HostCutRightFound = diagnostics.HostCutRightFound;
            candidate.HostCutLeftWallId = diagnostics.HostCutLeftWallId;
            candidate.HostCutRightWallId = diagnostics.HostCutRightWallId;
            candidate.HostCutRejection = diagnostics.HostCutRejection;
            candidate.HostCutLeftU = diagnostics.HostCutLeftU;
            candidate.HostCutRightU = diagnostics.HostCutRightU;
            candidate.HostCutLeftSource = diagnostics.HostCutLeftSource;
            candidate.HostCutRightSource = diagnostics.HostCutRightSource;
            candidate.HostCutLeftDistance = diagnostics.HostCutLeftDistance;
            candidate.HostCutRightDistance = diagnostics.HostCutRightDistance;
            candidate.HostCutLeftNormal = diagnostics.HostCutLeftNormal;
            candidate.HostCutRightNormal = diagnostics.HostCutRightNormal;
            candidate.HostCutLeftEvidence = diagnostics.HostCutLeftEvidence;
            candidate.HostCutRightEvidence = diagnostics.HostCutRightEvidence;
        }

        // Checks that two jamb references are usable, distinct and apart along the wall.
        private static bool AreJambReferencesValid(
            Document doc,
            XYZ wallDirection,
            Reference reference0,
            Reference reference1,
            XYZ edge0,
            XYZ edge1)
        {
            // The checks run in order of cost: usable references, then non-null points and
            // direction, then distinct non-empty stable strings, then separation.
            if (!IsUsableReference(doc, reference0) || !IsUsableReference(doc, reference1))
                return false;
            if (edge0 == null || edge1 == null || wallDirection == null)
                return false;

            string stableReference0 = GetStableReference(doc, reference0);
            string stableReference1 = GetStableReference(doc, reference1);
            if (string.IsNullOrEmpty(stableReference0) || string.IsNullOrEmpty(stableReference1))
                return false;
            // Two references with the same stable string would put both ends of the dimension on
            // one face, so the pair is rejected.
            if (string.Equals(stableReference0, stableReference1, StringComparison.Ordinal))
                return false;

            // Worked example: with wallDirection (1,0,0), edges at u 4.0 and 4.0 give a separation
            // of 0 and fail, while edges at 4.0 and 7.0 give 3 and pass.
            return System.Math.Abs(edge0.DotProduct(wallDirection) - edge1.DotProduct(wallDirection)) > OpeningPunchMinWidthFt;
        }
    }
}
