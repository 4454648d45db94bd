/*
 * Finds door, window and curtain-wall openings on walls roughly parallel to refDir in a plan view,
 * decides which are unobstructed, and attaches a pair of dimension references to each opening's
 * two sides. CollectFallbackHostedSubElementOpenings builds CandidateOpening records holding a
 * start and end projection along refDir. ClassifyCandidatesAgainstTargetWalls then sets IsValid by
 * sampling each span for a parallel wall lying further along thickDir. MarkVisibleCandidates
 * handles only valid candidates: it tries the host wall's solid faces first and otherwise flags
 * the candidate for temporary lines. ApplyMeasurementStart then creates invisible detail lines for
 * every valid, marked candidate still lacking a reference pair, so it must run after the other
 * steps and inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        /// <summary>
        /// Gathers candidates from walls visible in the plan that run nearly parallel to refDir and
        /// overlap the [minProj, maxProj] window. A curtain wall yields one candidate spanning the
        /// whole wall. Any other wall yields one candidate per hosted door or window. Walls whose
        /// line or direction cannot be read, or whose inserts throw, are skipped rather than
        /// failing the whole collection.
        /// </summary>
        private static List<CandidateOpening> CollectFallbackHostedSubElementOpenings(
            Document doc,
            ViewPlan plan,
            XYZ refDir,
            XYZ thickDir,
            double minProj,
            double maxProj)
        {
            // seenInsertIds stops the same insert being added twice, and includedHosts does the
            // same for curtain walls. Both key on the numeric id value read through
            // GalroLiaElementIdCompat.
            List<CandidateOpening> result = new List<CandidateOpening>();
            HashSet<long> seenInsertIds = new HashSet<long>();
            HashSet<long> includedHosts = new HashSet<long>();

            // The collector is scoped to plan.Id, so only walls the view itself collects are
            // considered.
            foreach (Wall wall in new FilteredElementCollector(doc, plan.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>())
            {
                Line wallLine;
                XYZ wallDir;
                if (wall == null || !TryGetWallLine(wall, out wallLine) || !TryGetWallDirection(wall, out wallDir))
                    continue;
                // Walls not close to parallel with refDir (|dot| < ParallelDotMin) are skipped.
                if (Math.Abs(wallDir.DotProduct(refDir)) < ParallelDotMin)
                    continue;

                // Endpoints are flattened before projection, so wall height plays no part in the
                // range test.
                double p0 = Flatten(wallLine.GetEndPoint(0)).DotProduct(refDir);
                double p1 = Flatten(wallLine.GetEndPoint(1)).DotProduct(refDir);
                double wallMin = Math.Min(p0, p1);
                double wallMax = Math.Max(p0, p1);
                // Zero tolerance is passed, so the wall must overlap the window without slack, and
                // it must also pass the visibility check for this view.
                if (!RangesOverlap(wallMin, wallMax, minProj, maxProj, 0.0) || !IsWallVisibleInView(wall, plan))
                    continue;

                bool isCurtainWall;
                // A wall type that throws when read is treated as an ordinary wall, so its inserts
                // are still searched.
                try
                {
                    isCurtainWall = wall.WallType != null && wall.WallType.Kind == WallKind.Curtain;
                }
                catch
                {
                    isCurtainWall = false;
                }

                if (isCurtainWall)
                {
                    // HashSet.Add returns false for an id already present, so each curtain wall
                    // contributes only one candidate.
                    if (!includedHosts.Add(GalroLiaElementIdCompat.GetValue(wall.Id)))
                        continue;

                    // The two endpoints are swapped when needed so that the start always has the
                    // smaller projection on refDir. This matches wallMin and wallMax.
                    XYZ curtainStart = Flatten(wallLine.GetEndPoint(0));
                    XYZ curtainEnd = Flatten(wallLine.GetEndPoint(1));
                    if (curtainStart.DotProduct(refDir) > curtainEnd.DotProduct(refDir))
                    {
                        XYZ temp = curtainStart;
                        curtainStart = curtainEnd;
                        curtainEnd = temp;
                    }

                    // The curtain fields duplicate the span so that later marker steps can restore
                    // the full wall extent even after StartPoint and EndPoint have been
                    // overwritten.
                    result.Add(new CandidateOpening
                    {
                        FamilyInstanceId = wall.Id,
                        HostWallId = wall.Id,
                        ObjectKind = "CurtainWall",
                        StartProjection = wallMin,
                        EndProjection = wallMax,
                        StartPoint = curtainStart,
                        EndPoint = curtainEnd,
                        CurtainStartProjection = wallMin,
                        CurtainEndProjection = wallMax,
                        CurtainStartPoint = curtainStart,
                        CurtainEndPoint = curtainEnd,
                        UseMarkerForPlacement = true,
                        Source = "curtain-wall-location-curve"
                    });
                    continue;
                }

                // FindInserts is asked for rectangular openings, shadows, embedded walls and
                // shared embedded inserts. Because this can report elements the wall does not
                // host, the host and duplicate checks below are needed.
                IList<ElementId> ids = null;
                try
                {
                    ids = wall.FindInserts(true, true, true, true);
                }
                catch
                {
                    ids = null;
                }

                if (ids == null)
                    continue;

                foreach (ElementId id in ids)
                {
                    // An insert reported by more than one wall is handled only once, for the wall
                    // that hosts it.
                    if (id == null)
                        continue;

                    // Only FamilyInstance elements whose Host is this very wall pass, so embedded
                    // walls and openings without a family instance drop out here.
                    FamilyInstance instance = doc.GetElement(id) as FamilyInstance;
                    if (instance == null || instance.Host == null || instance.Host.Id != wall.Id ||
                        !seenInsertIds.Add(GalroLiaElementIdCompat.GetValue(id)))
                        continue;

                    Category category = instance.Category;
                    if (category == null)
                        continue;

                    // Only these two category id values are mapped, to Door and Window. Every
                    // other category is ignored.
                    long categoryId = GalroLiaElementIdCompat.GetValue(category.Id);
                    string kind;
                    if (categoryId == -2000023)
                        kind = "Door";
                    else if (categoryId == -2000014)
                        kind = "Window";
                    else
                        continue;

                    XYZ center;
                    double width;
                    // Both the centre and the width are measured in plan. Instances without a
                    // usable location, bounding box or width are skipped.
                    if (!TryGetInstancePlacement(doc, plan, instance, wall, refDir, out center, out width))
                        continue;
                    // Openings no wider than MinOpeningWidthFt are dropped.
                    if (width <= MinOpeningWidthFt)
                        continue;

                    // Worked example: a centre projecting to 20 on refDir with width 3 gives start
                    // and end points that project to 18.5 and 21.5.
                    XYZ halfWidth = refDir * (width * 0.5);
                    XYZ start = center - halfWidth;
                    XYZ end = center + halfWidth;
                    double startProjection = start.DotProduct(refDir);
                    double endProjection = end.DotProduct(refDir);
                    double opMin = Math.Min(startProjection, endProjection);
                    double opMax = Math.Max(startProjection, endProjection);
                    if (!RangesOverlap(opMin, opMax, minProj, maxProj, 0.0))
                        continue;

                    // The ternaries keep StartPoint paired with the smaller projection even if the
                    // two projections come out reversed.
                    result.Add(new CandidateOpening
                    {
                        FamilyInstanceId = instance.Id,
                        HostWallId = wall.Id,
                        ObjectKind = kind,
                        StartProjection = opMin,
                        EndProjection = opMax,
                        StartPoint = startProjection <= endProjection ? start : end,
                        EndPoint = startProjection <= endProjection ? end : start,
                        Source = "host-wall-find-inserts"
                    });
                }
            }

            // The result may be empty. Curtain walls appear in wall order, each followed by any
            // doors and windows of the next walls.
            return result;
        }
        /// <summary>
        /// Returns true only with a centre and a width above MinOpeningWidthFt, both measured in
        /// plan.
        /// </summary>
        private static bool TryGetInstancePlacement(
            Document doc,
            ViewPlan plan,
            FamilyInstance instance,
            Wall wall,
            XYZ direction,
            out XYZ center,
            out double width)
        {
            center = null;
            width = 0.0;

            // The centre comes from the instance's location point when one exists. Otherwise it is
            // the middle of its bounding box in this view, and then of the model bounding box.
            LocationPoint point = instance.Location as LocationPoint;
            if (point != null && point.Point != null)
            {
                center = Flatten(point.Point);
            }
            else
            {
                // Each bounding-box read is wrapped in a try, so an exception counts the same as a
                // missing box.
                BoundingBoxXYZ bbox = null;
                try { bbox = instance.get_BoundingBox(plan); } catch { bbox = null; }
                if (bbox == null || bbox.Min == null || bbox.Max == null)
                {
                    try { bbox = instance.get_BoundingBox(null); } catch { bbox = null; }
                }
                if (bbox == null || bbox.Min == null || bbox.Max == null)
                    return false;

                center = Flatten((bbox.Min + bbox.Max) * 0.5);
            }

            // The width comes from parameters first. A result not above MinOpeningWidthFt falls
            // back to the plan bounding box.
            width = TryGetDimension(instance);
            if (width <= MinOpeningWidthFt)
            {
                BoundingBoxXYZ bbox = null;
                try { bbox = instance.get_BoundingBox(plan); } catch { bbox = null; }
                if (bbox != null && bbox.Min != null && bbox.Max != null)
                {
                    // The width is the spread of the two box corners measured along direction. For
                    // example, corners at x=2 and x=5 with direction (1,0,0) give 3.
                    double min = Flatten(bbox.Min).DotProduct(direction);
                    double max = Flatten(bbox.Max).DotProduct(direction);
                    width = Math.Max(max, min) - Math.Min(max, min);
                }
            }

            // False when no centre was found, or when neither the parameters nor the box give a
            // width above the minimum.
            return center != null && width > MinOpeningWidthFt;
        }

        /// <summary>
        /// Returns the first positive width found, in this order: the instance's GENERIC_WIDTH,
        /// FAMILY_WIDTH_PARAM, then its "Width" parameter, and then the same three on its type.
        /// Returns 0 when none gives a positive value or when there is no type.
        /// </summary>
        private static double TryGetDimension(FamilyInstance instance)
        {
            if (instance == null)
                return 0.0;

            double value = GetPositiveDoubleParameterValue(instance.get_Parameter(BuiltInParameter.GENERIC_WIDTH));
            if (value > 0.0)
                return value;

            value = GetPositiveDoubleParameterValue(instance.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM));
            if (value > 0.0)
                return value;

            value = GetPositiveDoubleParameterValue(instance.LookupParameter("Width"));
            if (value > 0.0)
                return value;

            FamilySymbol symbol = instance.Symbol;
            if (symbol == null)
                return 0.0;

            value = GetPositiveDoubleParameterValue(symbol.get_Parameter(BuiltInParameter.GENERIC_WIDTH));
            if (value > 0.0)
                return value;

            value = GetPositiveDoubleParameterValue(symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM));
            if (value > 0.0)
                return value;

            return GetPositiveDoubleParameterValue(symbol.LookupParameter("Width"));
        }
        /// <summary>
        /// Collapses every unusable case to 0: a null parameter, non-double storage, a value of
        /// zero or below, or an exception. Callers can then test for "&gt; 0" alone.
        /// </summary>
        private static double GetPositiveDoubleParameterValue(Parameter parameter)
        {
            if (parameter == null || parameter.StorageType != StorageType.Double)
                return 0.0;

            try
            {
                double value = parameter.AsDouble();
                return value > 0.0 ? value : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }
        /// <summary>
        /// Sets IsValid, the sample counts and ValidationReason on every non-null candidate, using
        /// five sample points spread across the opening. Only fully clear candidates become valid,
        /// so partly blocked openings are rejected along with fully hidden ones.
        /// </summary>
        private static void ClassifyCandidatesAgainstTargetWalls(
          Document doc,
          ViewPlan plan,
          List<CandidateOpening> candidates,
          XYZ refDir,
          XYZ thickDir)
        {
            // The wall list is built once and reused for every sample of every candidate.
            List<Wall> allWalls = new FilteredElementCollector(doc, plan.Id)
               .OfClass(typeof(Wall))
               .Cast<Wall>()
               .Where(w => w != null)
               .ToList();
            // The fractions 0.10 to 0.90 avoid the very ends of the span, where adjoining walls
            // usually touch.
            double[] xSamples = { 0.10, 0.30, 0.50, 0.70, 0.90 };

            foreach (CandidateOpening candidate in candidates)
            {
                if (candidate == null)
                    continue;

                // The host's depth is its midpoint measured along thickDir. When the host is
                // missing or has no line, 0 is used instead.
                Wall hostWall = doc.GetElement(candidate.HostWallId) as Wall;
                double axis = 0.0;
                Line hostLine;
                if (hostWall != null && TryGetWallLine(hostWall, out hostLine))
                    axis = Flatten((hostLine.GetEndPoint(0) + hostLine.GetEndPoint(1)) * 0.5).DotProduct(thickDir);

                int visibleSamples = 0;
                int hiddenSamples = 0;
                for (int sampleIndex = 0; sampleIndex < xSamples.Length; sampleIndex++)
                {
                    double sample = xSamples[sampleIndex];
                    // Worked example: a span from 10 to 13 and fraction 0.1 gives projection 10.3,
                    // and the point is StartPoint moved 0.3 along refDir.
                    double projection = candidate.StartProjection + sample * (candidate.EndProjection - candidate.StartProjection);
                    XYZ point = Flatten(candidate.StartPoint) + refDir * (projection - candidate.StartProjection);

                    if (SampleHasFrontWall(doc, allWalls, candidate, hostWall, point, projection, axis, refDir, thickDir))
                        hiddenSamples++;
                    else
                        visibleSamples++;
                }

                candidate.VisibleSamples = visibleSamples;
                candidate.HiddenSamples = hiddenSamples;

                // Five samples always run, so visibleSamples == 0 means all five were blocked, and
                // the last branch covers any mix of clear and blocked.
                if (hiddenSamples == 0 && visibleSamples > 0)
                {
                    candidate.IsValid = true;
                    candidate.ValidationReason = "FullyVisible (" + visibleSamples + "/" + xSamples.Length + " samples clear)";
                }
                else if (visibleSamples == 0)
                {
                    candidate.IsValid = false;
                    candidate.ValidationReason = "FullyHidden (" + hiddenSamples + "/" + xSamples.Length + " samples blocked)";
                }
                else
                {
                    candidate.IsValid = false;
                    candidate.ValidationReason = "PartiallyOccluded (" + visibleSamples + " clear / " + hiddenSamples + " blocked); rejected by 410-partial-opening-occlusion-rule";
                }
            }
        }

        /// <summary>
        /// Returns true when some other wall, roughly parallel to refDir, spans sampleProjection
        /// and lies further along thickDir than the host axis by more than the small epsilon and by
        /// more than SameDepthTolFt.
        /// </summary>
        private static bool SampleHasFrontWall(
          Document doc,
          List<Wall> allWalls,
          CandidateOpening candidate,
          Wall hostWall,
          XYZ samplePoint,
          double sampleProjection,
          double hostAxis,
          XYZ refDir,
          XYZ thickDir)
        {
            foreach (Wall target in allWalls)
            {
                if (target == null)
                    continue;
                // The host wall itself is never treated as blocking its own opening.
                if (hostWall != null && target.Id == hostWall.Id)
                    continue;
                // For a curtain-wall candidate the FamilyInstanceId holds the wall's own id, so
                // the wall is excluded here as well.
                if (string.Equals(candidate.ObjectKind, "CurtainWall", StringComparison.Ordinal) && target.Id == candidate.FamilyInstanceId)
                    continue;

                Line targetLine;
                XYZ targetDir;
                if (!TryGetWallLine(target, out targetLine) || !TryGetWallDirection(target, out targetDir))
                    continue;

                // Walls crossing refDir at a large angle cannot cover the span and are skipped.
                if (Math.Abs(targetDir.DotProduct(refDir)) < ParallelDotMin)
                    continue;

                double targetStartProjection = Flatten(targetLine.GetEndPoint(0)).DotProduct(refDir);
                double targetEndProjection = Flatten(targetLine.GetEndPoint(1)).DotProduct(refDir);
                double targetMin = Math.Min(targetStartProjection, targetEndProjection);
                double targetMax = Math.Max(targetStartProjection, targetEndProjection);
                // A tolerance of 1e-6 keeps samples that fall exactly on a wall end counted as
                // covered.
                if (sampleProjection < targetMin - 1e-6 || sampleProjection > targetMax + 1e-6)
                    continue;

                double targetAxis = Flatten((targetLine.GetEndPoint(0) + targetLine.GetEndPoint(1)) * 0.5).DotProduct(thickDir);
                // Only walls on the positive thickDir side of the host count as in front. Walls
                // behind the host are ignored.
                if (targetAxis <= hostAxis + 0.0001)
                    continue;
                // A wall whose axis is within SameDepthTolFt of the host axis is also ignored, so a
                // wall running in line with the host does not count as blocking.
                if (Math.Abs(targetAxis - hostAxis) <= SameDepthTolFt)
                    continue;

                return true;
            }

            return false;
        }
        /// <summary>
        /// For each valid candidate, tries to attach real geometry references in order of
        /// preference. Curtain walls go through face, then edge, then fallback markers. Doors and
        /// windows go through host faces, then external cuts, then temporary lines.
        /// </summary>
        private static void MarkVisibleCandidates(
            Document doc,
            ViewPlan plan,
            List<CandidateOpening> candidates,
            XYZ refDir,
            XYZ thickDir,
            List<ElementId> createdMarkers)
        {
            foreach (CandidateOpening candidate in candidates)
            {
                if (candidate == null || !candidate.IsValid)
                    continue;
                // The marker is reset and re-anchored before each attempt, so values left over
                // from an earlier pass do not leak into the new attempt.
                if (string.Equals(candidate.ObjectKind, "CurtainWall", StringComparison.Ordinal))
                {
                    ResetCurtainWallMarker(candidate);
                    TryAnchorCurtainWallMarkerToHost(doc, plan, candidate, refDir, thickDir);
                    // The fallback runs only when both the face and edge attempts fail. It
                    // restores the full curtain-wall span.
                    if (!TryCreateCurtainWallFaceMarker(doc, plan, candidate, refDir) &&
                        !TryCreateCurtainWallEdgeMarker(doc, plan, candidate, refDir))
                    {
                        ApplyCurtainWallFallbackMarker(candidate);
                        FinalizeCurtainWallFallbackMarker(candidate);
                    }
                    continue;
                }

                Wall hostWall = doc.GetElement(candidate.HostWallId) as Wall;
                FamilyInstance instance = doc.GetElement(candidate.FamilyInstanceId) as FamilyInstance;
                // The host or the instance may have been removed since collection. The candidate
                // stays valid but carries a failure reason and no marker.
                if (hostWall == null || instance == null)
                {
                    candidate.MarkerFailureReason = "missing host or family instance";
                    continue;
                }

                // The external-cut attempt runs only when the host-face attempt fails. The
                // temporary-line fallback runs only when both fail.
                if (!TryMarkOpeningFromCommandHostCut(doc, plan, candidate, instance, hostWall, refDir) &&
                    !TryMarkOpeningWithExternalCuts(doc, candidate, instance, refDir))
                {
                    MarkCandidateWithTemporaryLines(candidate, "temporary-marker-fallback");
                }
            }
        }
        /// <summary>
        /// Only flags the candidate and copies its span into the marker fields. No lines are drawn
        /// here; ApplyMeasurementStart creates them later because MarkerLineA and MarkerLineB are
        /// still unset.
        /// </summary>
        private static void MarkCandidateWithTemporaryLines(CandidateOpening candidate, string source)
        {
            candidate.MarkerCreated = true;
            // MarkerIsTemporary is true only for these three fallback source names. Any other
            // source string leaves it false.
            candidate.MarkerIsTemporary = string.Equals(source, "curtain-wall-location-curve-marker-fallback", StringComparison.Ordinal) ||
                string.Equals(source, "curtain-wall-marker-fallback", StringComparison.Ordinal) ||
                string.Equals(source, "temporary-marker-fallback", StringComparison.Ordinal);
            candidate.MarkerStartPoint = candidate.StartPoint;
            candidate.MarkerEndPoint = candidate.EndPoint;
            candidate.MarkerStartProjection = candidate.StartProjection;
            candidate.MarkerEndProjection = candidate.EndProjection;
            candidate.TemporaryStartPoint = candidate.StartPoint;
            candidate.TemporaryEndPoint = candidate.EndPoint;
            candidate.MarkerGenerationSource = source;
            candidate.TemporaryMarkerSource = source;
            candidate.MarkerFailureReason = null;
            candidate.LocationHasCurve = true;
            candidate.MarkerAnchorDetail = null;
        }

        /// <summary>
        /// Rebuilds the marker from the whole curtain-wall location line, overwriting StartPoint,
        /// EndPoint and the projections with the curtain values. Any later measurement then uses
        /// the full wall length.
        /// </summary>
        private static void ApplyCurtainWallFallbackMarker(CandidateOpening candidate)
        {
            ResetCurtainWallMarker(candidate);
            candidate.MarkerCreated = true;
            candidate.MarkerIsTemporary = true;
            candidate.MarkerStartPoint = candidate.CurtainStartPoint;
            candidate.MarkerEndPoint = candidate.CurtainEndPoint;
            candidate.MarkerStartProjection = candidate.CurtainStartProjection;
            candidate.MarkerEndProjection = candidate.CurtainEndProjection;
            candidate.TemporaryStartPoint = candidate.CurtainStartPoint;
            candidate.TemporaryEndPoint = candidate.CurtainEndPoint;
            candidate.StartProjection = candidate.CurtainStartProjection;
            candidate.EndProjection = candidate.CurtainEndProjection;
            candidate.StartPoint = candidate.CurtainStartPoint;
            candidate.EndPoint = candidate.CurtainEndPoint;
            // Clearing the references and HasMarkerReferences makes ApplyMeasurementStart create
            // temporary lines for this candidate.
            candidate.MarkerLineA = null;
            candidate.MarkerLineB = null;
            candidate.HasMarkerReferences = false;
            candidate.MarkerGenerationSource = "curtain-wall-location-curve-marker-fallback";
            candidate.TemporaryMarkerSource = "curtain-wall-location-curve-marker-fallback";
            candidate.LocationHasCurve = true;
            candidate.MarkerAnchorDetail = null;
            candidate.MarkerFailureReason = null;
            candidate.LocationCurveStartProjection = candidate.CurtainStartProjection;
            candidate.LocationCurveEndProjection = candidate.CurtainEndProjection;
            candidate.HasLocationCurveProjections = true;
        }

        /// <summary>
        /// For each valid, marked candidate without a complete reference pair, draws two invisible
        /// detail lines across the opening ends and stores their references. The new element ids go
        /// into createdMarkers. A candidate whose lines fail keeps HasMarkerReferences false and
        /// gets a failure reason.
        /// </summary>
        private static void ApplyMeasurementStart(
            Document doc,
            ViewPlan plan,
            List<CandidateOpening> candidates,
            XYZ refDir,
            XYZ thickDir,
            List<ElementId> createdMarkers)
        {
            foreach (CandidateOpening candidate in candidates)
            {
                if (candidate == null || !candidate.IsValid || !candidate.MarkerCreated)
                    continue;
                // Candidates that already hold both references from face or edge markers are left
                // unchanged.
                if (candidate.HasMarkerReferences && candidate.MarkerLineA != null && candidate.MarkerLineB != null)
                    continue;

                XYZ refDirLocal = null;
                if (refDir != null)
                {
                    // Rotates refDir 90 degrees in plan so the marker lines run across the
                    // measured direction. For example, (1,0,0) becomes (0,1,0).
                    refDirLocal = new XYZ(-refDir.Y, refDir.X, 0.0);
                    if (refDirLocal.GetLength() > 1e-9)
                        refDirLocal = refDirLocal.Normalize();
                    else
                        refDirLocal = null;
                }

                // When refDir is null or vertical the rotation has no length, so thickDir is used
                // as the line direction instead.
                if (refDirLocal == null)
                    refDirLocal = thickDir;

                Reference ownerGeometryReferenceA;
                Reference ownerGeometryReferenceB;
                ElementId lineIdA;
                ElementId lineIdB;
                // The lines are drawn at MarkerStartPoint and MarkerEndPoint, which earlier
                // marking steps must already have set.
                if (!TryCreateTemporaryMarkerLines(
                        doc,
                        plan,
                        candidate.MarkerStartPoint,
                        candidate.MarkerEndPoint,
                        refDirLocal,
                        out ownerGeometryReferenceA,
                        out ownerGeometryReferenceB,
                        out lineIdA,
                        out lineIdB))
                {
                    candidate.HasMarkerReferences = false;
                    candidate.MarkerFailureReason = "temporary marker creation failed";
                    continue;
                }

                candidate.MarkerLineA = ownerGeometryReferenceA;
                candidate.MarkerLineB = ownerGeometryReferenceB;
                // Curtain candidates meant for marker placement record the curtain-wall span. All
                // others record their own opening span.
                if (string.Equals(candidate.ObjectKind, "CurtainWall", StringComparison.Ordinal) && candidate.UseMarkerForPlacement)
                {
                    candidate.MarkerStartProjection = candidate.CurtainStartProjection;
                    candidate.MarkerEndProjection = candidate.CurtainEndProjection;
                    candidate.TemporaryStartPoint = candidate.CurtainStartPoint;
                    candidate.TemporaryEndPoint = candidate.CurtainEndPoint;
                }
                else
                {
                    candidate.MarkerStartProjection = candidate.StartProjection;
                    candidate.MarkerEndProjection = candidate.EndProjection;
                    candidate.TemporaryStartPoint = candidate.StartPoint;
                    candidate.TemporaryEndPoint = candidate.EndPoint;
                }
                candidate.HasMarkerReferences = true;

                // Ids are added only after both lines have succeeded, so createdMarkers holds
                // pairs of valid ids.
                if (lineIdA != null && lineIdA != ElementId.InvalidElementId)
                    createdMarkers.Add(lineIdA);
                if (lineIdB != null && lineIdB != ElementId.InvalidElementId)
                    createdMarkers.Add(lineIdB);
            }
        }

        /// <summary>
        /// Creates one detail curve through each of the two points. It succeeds only when both
        /// curves exist and expose a geometry reference. The out values stay null or
        /// InvalidElementId on failure.
        /// </summary>
        private static bool TryCreateTemporaryMarkerLines(
            Document doc,
            ViewPlan plan,
            XYZ pointA,
            XYZ pointB,
            XYZ refDir,
            out Reference markerLineAReference,
            out Reference markerLineBReference,
            out ElementId markerLineAId,
            out ElementId markerLineBId)
        {
            markerLineAReference = null;
            markerLineBReference = null;
            markerLineAId = ElementId.InvalidElementId;
            markerLineBId = ElementId.InvalidElementId;

            // A missing point or direction returns false before anything is created in the
            // document.
            if (pointA == null || pointB == null || refDir == null)
                return false;

            DetailCurve detailCurveA = CreateTemporaryMarkerDetailCurve(doc, plan, pointA, refDir);
            DetailCurve detailCurveB = CreateTemporaryMarkerDetailCurve(doc, plan, pointB, refDir);
            // A reference is needed on both curves because the pair is used as dimension
            // references.
            if (detailCurveA == null || detailCurveB == null || detailCurveA.GeometryCurve == null || detailCurveB.GeometryCurve == null ||
                detailCurveA.GeometryCurve.Reference == null || detailCurveB.GeometryCurve.Reference == null)
                return false;

            markerLineAReference = detailCurveA.GeometryCurve.Reference;
            markerLineBReference = detailCurveB.GeometryCurve.Reference;
            markerLineAId = detailCurveA.Id;
            markerLineBId = detailCurveB.Id;
            return true;
        }

        /// <summary>
        /// Draws a line centred on the flattened point along refDir, reaching L each way. Creation
        /// needs an open transaction, and any exception from it returns null.
        /// </summary>
        private static DetailCurve CreateTemporaryMarkerDetailCurve(
            Document doc,
            ViewPlan plan,
            XYZ point,
            XYZ refDir)
        {
            // Flattening puts the line at zero elevation whatever the input Z is.
            XYZ center = Flatten(point);
            XYZ crossPoint1 = center + refDir * L;
            XYZ crossPoint2 = center - refDir * L;
            Line createdLine = Line.CreateBound(crossPoint1, crossPoint2);

            try
            {
                DetailCurve createdCurve = doc.Create.NewDetailCurve(plan, createdLine);
                // Any newly created curve gets the invisible line style so the helper marker does
                // not show in the view.
                if (createdCurve != null)
                    FullStackHelperMarkerGraphics.TryApplyInvisibleLineStyle(doc, createdCurve);

                return createdCurve;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks for two planar faces of the host wall near the opening's two edges and, if both
        /// pass the checks, stores them as the marker pair. Returns false at any failed step,
        /// leaving the candidate for the next marking method.
        /// </summary>
        private static bool TryMarkOpeningFromCommandHostCut(
            Document doc,
            ViewPlan plan,
            CandidateOpening candidate,
            FamilyInstance instance,
            Wall hostWall,
            XYZ refDir)
        {
            XYZ wallDir;
            if (!TryGetWallDirection(hostWall, out wallDir))
                return false;

            if (wallDir.DotProduct(refDir) < 0)
                wallDir = -wallDir;

            double hostMinProjection;
            double hostMaxProjection;
            Line hostWallLine;
            // The host's own end projections are used later to drop the wall's end faces. The
            // candidate span stands in when the wall has no line.
            if (TryGetWallLine(hostWall, out hostWallLine))
            {
                double p0 = Flatten(hostWallLine.GetEndPoint(0)).DotProduct(refDir);
                double p1 = Flatten(hostWallLine.GetEndPoint(1)).DotProduct(refDir);
                hostMinProjection = Math.Min(p0, p1);
                hostMaxProjection = Math.Max(p0, p1);
            }
            else
            {
                hostMinProjection = candidate.StartProjection;
                hostMaxProjection = candidate.EndProjection;
            }

            double ownerMinProjection;
            double ownerMaxProjection;
            // Fills the owner range along refDir for the instance. The range is then used to
            // measure how much each face overlaps the instance.
            TryGetFamilyInstanceOwnerProjections(instance, plan, out ownerMinProjection, out ownerMaxProjection);

            Options geometryOptions = CreateGeometryOptions();
            GeometryElement geometryElement = null;
            try
            {
                // A geometry read that throws is treated the same as no geometry.
                geometryElement = hostWall.get_Geometry(geometryOptions);
            }
            catch
            {
                geometryElement = null;
            }
            if (geometryElement == null) return false;

            List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
            // Solids come with their transforms so that face normals and points can be moved into
            // model coordinates.
            CollectRenderableSolids(geometryElement, Transform.Identity, solids, new HashSet<long>());

            XYZ hostAxis = null;
            try {
                // Orientation is the wall's facing direction in plan. It is flattened and
                // normalized, or set to null when it has no length or cannot be read.
                XYZ ho = hostWall.Orientation;
                hostAxis = new XYZ(ho.X, ho.Y, 0.0);
                if (hostAxis.GetLength() > 1e-9)
                    hostAxis = hostAxis.Normalize();
                else
                    hostAxis = null;
            } catch { hostAxis = null; }

            // All face tests below measure against the candidate's current span on refDir.
            double opMin = candidate.StartProjection;
            double opMax = candidate.EndProjection;
            List<HostWallNearFaceRecord> all = new List<HostWallNearFaceRecord>();

            for (int si = 0; si < solids.Count; si++)
            {
                Solid solid = solids[si].Item1;
                Transform tf = solids[si].Item2 ?? Transform.Identity;
                if (solid.Faces == null) continue;

                foreach (object faceObj in solid.Faces)
                {
                    PlanarFace planarFace = faceObj as PlanarFace;
                    if (planarFace == null) continue;

                    Reference fr = null;
                    try { fr = planarFace.Reference; } catch { fr = null; }
                    if (fr == null) continue;

                    XYZ localNormal = planarFace.FaceNormal;
                    try { localNormal = tf.OfVector(localNormal); } catch {}
                    // Faces whose normal has a Z part above 0.3 are mostly horizontal, such as
                    // tops and bottoms, and are skipped.
                    if (Math.Abs(localNormal.Z) > 0.3) continue;

                    XYZ normal2d = new XYZ(localNormal.X, localNormal.Y, 0.0);
                    if (normal2d.GetLength() < 1e-9) continue;
                    normal2d = normal2d.Normalize();
                    // A face is kept only when its normal's alignment with refDir is at least I.
                    // It is dropped when its alignment with the host orientation exceeds I, which
                    // removes the wall's broad sides.
                    if (Math.Abs(normal2d.DotProduct(refDir)) < I) continue;
                    if (hostAxis != null && Math.Abs(normal2d.DotProduct(hostAxis)) > I) continue;

                    double projection;
                    XYZ refPoint;
                    double axisDist;
                    // The face position is taken at the opening's middle. When that fails, the
                    // projection of the transformed face origin is used instead.
                    if (!TryGetFaceMidpointInRefDir(planarFace, tf, refDir, 0.5 * (opMin + opMax), out projection, out refPoint, out axisDist))
                    {
                        XYZ o = planarFace.Origin;
                        try { o = tf.OfPoint(o); } catch {}
                        projection = Flatten(o).DotProduct(refDir);
                    }

                    // Faces within JambSearchTolFt of either host end are treated as the wall's end
                    // faces and skipped.
                    if (Math.Abs(projection - hostMinProjection) <= JambSearchTolFt) continue;
                    if (Math.Abs(projection - hostMaxProjection) <= JambSearchTolFt) continue;
                    // A face is kept only if it lies within JambSearchTolFt of one of the opening
                    // edges.
                    if (Math.Abs(projection - opMin) > JambSearchTolFt && Math.Abs(projection - opMax) > JambSearchTolFt) continue;

                    double d0, d1, t;
                    // d0 and d1 bound the face along the measured direction and t is its
                    // thickness, all as returned by TryGetFaceInterval.
                    TryGetFaceInterval(planarFace, tf, out d0, out d1, out t);
                    // The overlap between the face interval and the owner range. For example, a
                    // face from 2 to 5 and an owner range from 3 to 6 give min(5,6) - max(2,3) =
                    // 2.
                    double jambStart = Math.Min(d1, ownerMaxProjection) - Math.Max(d0, ownerMinProjection);
                    // Overlaps below -0.1 and faces thinner than 0.05 are rejected. Small negative
                    // overlaps are kept but stored as 0.
                    if (jambStart < -0.1 || t < 0.05) continue;

                    all.Add(new HostWallNearFaceRecord
                    {
                        Face = planarFace,
                        OriginTransform = tf,
                        Reference = fr,
                        Projection = projection,
                        Thickness = t,
                        IntersectionStart = Math.Max(0.0, jambStart)
                    });
                }
            }

            // At least two faces are required, one for each side of the opening.
            if (all.Count < 2) return false;

            // One face is chosen nearest the opening start and another nearest its end. The same
            // face could in principle be returned for both.
            HostWallNearFaceRecord faceA = ChooseBestNearestHostFace(all, opMin);
            HostWallNearFaceRecord faceB = ChooseBestNearestHostFace(all, opMax);
            if (faceA == null || faceB == null) return false;

            XYZ pointA;
            double axisA, axisDistance;
            // The marker points are re-measured on each chosen face at its own opening edge,
            // rather than at the middle used for filtering.
            if (!TryGetFaceMidpointInRefDir(faceA.Face, faceA.OriginTransform, refDir, opMin, out axisA, out pointA, out axisDistance))
                return false;

            XYZ pointB;
            double axisB, axisDistanceB;
            if (!TryGetFaceMidpointInRefDir(faceB.Face, faceB.OriginTransform, refDir, opMax, out axisB, out pointB, out axisDistanceB))
                return false;

            // The final check on the two references and their positions must pass before the pair
            // is stored.
            if (!AreTwoStartsInTargetWall(doc, faceA.Reference, faceB.Reference, axisA, axisB, opMin, opMax, opMax - opMin))
                return false;

            // Stores both references, their projections and the flattened points, with
            // "host-wall-cut-jamb-faces" recorded as the source.
            SetMarkerPair(candidate, faceA.Reference, faceB.Reference, axisA, axisB, Flatten(pointA), Flatten(pointB), "host-wall-cut-jamb-faces");
            return true;
        }
    }
}
