/*
 * Finds dimension references for walls and door or window openings in a plan view, then groups
 * opening punches into clusters and builds the lines that dimension each cluster. Wall side faces
 * come from HostObjectUtils first, with the wall's solid geometry as the fallback. Opening edges
 * come from family Left/Right references, or else from the widest strong or weak reference pair;
 * detail-line markers are the last resort. Punches are grouped by depth group and ordered by
 * station. A cluster is split only where a large gap is neither on one host wall nor spanned by a
 * wall of that group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        // Finds the two side faces of a wall that face along perpDir, first from
        // HostObjectUtils side-face references and then from the wall geometry.
        private static bool TryGetWallDimensionSideFaces(Wall wall, XYZ perpDir, out FaceRefInfo faceA, out FaceRefInfo faceB, out int hostUtilsRefCount, out int geometryFallbackFaceCount, out string skipReason)
        {
            // Clear every out value first, so each early return leaves the counters at zero and
            // the faces null.
            faceA = null;
            faceB = null;
            hostUtilsRefCount = 0;
            geometryFallbackFaceCount = 0;
            skipReason = null;
            if (wall == null || perpDir == null)
            {
                skipReason = "null wall or direction";
                return false;
            }

            // Holds only the HostObjectUtils faces that are vertical and nearly parallel to
            // perpDir. hostUtilsRefCount still counts every reference returned, aligned or not.
            List<FaceRefInfo> hostUtilsFaces = new List<FaceRefInfo>();
            // Any exception while reading side faces is swallowed. The faces gathered so far are
            // kept, and the geometry fallback still runs.
            try
            {
                IList<Reference> exteriorRefs = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
                IList<Reference> interiorRefs = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior);
                if (exteriorRefs != null)
                {
                    foreach (Reference reference in exteriorRefs)
                    {
                        hostUtilsRefCount++;
                        FaceRefInfo info;
                        // A dot product above 0.95 keeps faces whose normal is within about 18
                        // degrees of perpDir, on either side. The absolute value lets both
                        // opposite faces pass.
                        if (TryBuildFaceRefFromReference(wall, reference, out info) && Math.Abs(info.Normal.DotProduct(perpDir)) > 0.95)
                        {
                            hostUtilsFaces.Add(info);
                        }
                    }
                }
                if (interiorRefs != null)
                {
                    foreach (Reference reference in interiorRefs)
                    {
                        hostUtilsRefCount++;
                        FaceRefInfo info;
                        if (TryBuildFaceRefFromReference(wall, reference, out info) && Math.Abs(info.Normal.DotProduct(perpDir)) > 0.95)
                        {
                            hostUtilsFaces.Add(info);
                        }
                    }
                }
            }
            catch
            {
            }

            // Sorting by station along perpDir puts the two outermost faces at the ends of the
            // list. With stations 2.0, 2.4 and 2.9, First is at 2.0 and Last is at 2.9, and any
            // inner layer faces are ignored.
            hostUtilsFaces = hostUtilsFaces.OrderBy(f => f.Origin.DotProduct(perpDir)).ToList();
            if (hostUtilsFaces.Count >= 2)
            {
                faceA = hostUtilsFaces.First();
                faceB = hostUtilsFaces.Last();
                // The two faces must sit at distinct stations. If they are within the dedup
                // tolerance, they would collapse to a zero-length dimension, so the code falls
                // through to the geometry faces.
                if (Math.Abs(faceA.Origin.DotProduct(perpDir) - faceB.Origin.DotProduct(perpDir)) > FaceStationDedupTolFt)
                {
                    if (FacadeDimeRuntimeContext.PreferCenterlineReferences)
                    {
                        // When the runtime context asks for centerline references, both outputs
                        // are replaced by the single face nearest the wall location line.
                        PreferCenterlineFacePair(wall, perpDir, ref faceA, ref faceB);
                    }
                    return true;
                }
            }

            // The fallback reads the wall's solid geometry and applies the same alignment test and
            // station ordering as the HostObjectUtils path.
            List<FaceRefInfo> geometryFaces = GetWallVerticalPlanarFaces(wall)
                .Where(f => Math.Abs(f.Normal.DotProduct(perpDir)) > 0.95)
                .OrderBy(f => f.Origin.DotProduct(perpDir))
                .ToList();
            geometryFallbackFaceCount = geometryFaces.Count;
            if (geometryFaces.Count >= 2)
            {
                faceA = geometryFaces.First();
                faceB = geometryFaces.Last();
                if (Math.Abs(faceA.Origin.DotProduct(perpDir) - faceB.Origin.DotProduct(perpDir)) > FaceStationDedupTolFt)
                {
                    if (FacadeDimeRuntimeContext.PreferCenterlineReferences)
                    {
                        PreferCenterlineFacePair(wall, perpDir, ref faceA, ref faceB);
                    }
                    return true;
                }
                // The geometry path returns here whenever it has two or more faces, so the skip
                // reason below only covers fewer than two geometry faces.
                skipReason = "geometry faces share the same dimension station";
                return false;
            }

            // Both counts report aligned faces, so the message separates walls that gave nothing
            // from walls that gave only one usable face.
            skipReason = hostUtilsFaces.Count + geometryFallbackFaceCount == 0
                ? "no side-face references from HostObjectUtils or geometry"
                : "fewer than 2 usable side-face references (hostUtilsAligned=" + hostUtilsFaces.Count.ToString() + ", geoAligned=" + geometryFallbackFaceCount.ToString() + ")";
            return false;
        }

        // Replaces both faces with the one closest to the wall location line.
        private static void PreferCenterlineFacePair(Wall wall, XYZ perpDir, ref FaceRefInfo faceA, ref FaceRefInfo faceB)
        {
            // Any null input leaves both faces unchanged.
            if (wall == null || perpDir == null || faceA == null || faceB == null)
            {
                return;
            }
            double centerStation = 0d;
            try
            {
                LocationCurve locationCurve = wall.Location as LocationCurve;
                if (locationCurve != null && locationCurve.Curve != null)
                {
                    // The location-line station is the midpoint of the curve's endpoints projected
                    // on perpDir. For a straight wall, this is the station of the location line
                    // itself.
                    centerStation = ((locationCurve.Curve.GetEndPoint(0) + locationCurve.Curve.GetEndPoint(1)) * 0.5).DotProduct(perpDir);
                }
                else
                {
                    // Without a location curve, or if reading it throws, the midpoint between the
                    // two face stations is used instead. Then the tie rule below picks faceA.
                    centerStation = 0.5 * (faceA.Origin.DotProduct(perpDir) + faceB.Origin.DotProduct(perpDir));
                }
            }
            catch
            {
                centerStation = 0.5 * (faceA.Origin.DotProduct(perpDir) + faceB.Origin.DotProduct(perpDir));
            }
            double stationA = faceA.Origin.DotProduct(perpDir);
            double stationB = faceB.Origin.DotProduct(perpDir);
            // Ties go to faceA because of the <=. For example, a center at 5.0 with faces at 4.8
            // and 5.3 gives distances 0.2 and 0.3, so faceA wins.
            FaceRefInfo nearest = Math.Abs(stationA - centerStation) <= Math.Abs(stationB - centerStation) ? faceA : faceB;
            // Both outputs end up holding the same face.
            faceA = nearest;
            faceB = nearest;
        }

        private static bool TryBuildFaceRefFromReference(Wall wall, Reference reference, out FaceRefInfo info)
        {
            info = null;
            if (wall == null || reference == null)
            {
                return false;
            }
            try
            {
                // Only planar faces are usable, because a single Origin and FaceNormal must
                // describe the whole face.
                PlanarFace planarFace = wall.GetGeometryObjectFromReference(reference) as PlanarFace;
                if (planarFace == null)
                {
                    return false;
                }
                XYZ normal = planarFace.FaceNormal.Normalize();
                // A Z component above 0.01 marks a sloped or horizontal face, which cannot be
                // measured in plan.
                if (Math.Abs(normal.Z) > 0.01)
                {
                    return false;
                }
                FaceRefInfo faceRef = new FaceRefInfo();
                faceRef.Reference = reference;
                faceRef.Origin = planarFace.Origin;
                // The normal is flattened to the XY plane and renormalized, so later dot products
                // with plan directions are not reduced by a small Z tilt.
                faceRef.Normal = new XYZ(normal.X, normal.Y, 0d).Normalize();
                info = faceRef;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string FormatSkippedWallDiagnostic(Wall wall, int hostUtilsRefCount, int geometryFallbackFaceCount, string reason)
        {
            // A question mark stands in for any field that cannot be read, and the catch keeps the
            // diagnostic from failing on a wall with an unreadable type.
            string typeName = "?";
            string kindName = "?";
            string wallClass = "?";
            try
            {
                WallType wallType = wall.WallType;
                if (wallType != null)
                {
                    typeName = wallType.Name;
                    kindName = wallType.Kind.ToString();
                }
                wallClass = wall.WallType != null && wall.WallType.Kind == WallKind.Curtain ? "curtain" : "basic/other";
            }
            catch
            {
            }
            // Produces one line such as "id=123, type=Generic, kind=Basic, basic/other,
            // hostUtilsRefs=2, geoFaces=0, reason=...". The id comes from the compatibility
            // helper.
            return "id=" + GalroLiaElementIdCompat.GetValue(wall.Id).ToString()
                + ", type=" + typeName
                + ", kind=" + kindName
                + ", " + wallClass
                + ", hostUtilsRefs=" + hostUtilsRefCount.ToString()
                + ", geoFaces=" + geometryFallbackFaceCount.ToString()
                + ", reason=" + reason;
        }

        private static List<FaceRefInfo> GetWallVerticalPlanarFaces(Wall wall)
        {
            List<FaceRefInfo> faces = new List<FaceRefInfo>();
            // ComputeReferences must be on, or the faces would carry no Reference that a dimension
            // can use. Fine detail level includes all modeled layers.
            Options options = new Options();
            options.ComputeReferences = true;
            options.DetailLevel = ViewDetailLevel.Fine;
            options.IncludeNonVisibleObjects = false;
            GeometryElement geometry = wall.get_Geometry(options);
            if (geometry == null)
            {
                return faces;
            }
            // Only Solid objects at the top level of the geometry are scanned. Other kinds of
            // geometry objects are skipped.
            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid;
                if (solid == null || solid.Faces.IsEmpty)
                {
                    continue;
                }
                foreach (Face face in solid.Faces)
                {
                    PlanarFace planarFace = face as PlanarFace;
                    // Faces without a reference are skipped, because only referenced faces can
                    // anchor a dimension.
                    if (planarFace == null || planarFace.Reference == null)
                    {
                        continue;
                    }
                    XYZ normal = planarFace.FaceNormal.Normalize();
                    // This uses the same vertical-face test and normal flattening as
                    // TryBuildFaceRefFromReference, so both sources give comparable FaceRefInfo
                    // values.
                    if (Math.Abs(normal.Z) > 0.01)
                    {
                        continue;
                    }
                    FaceRefInfo faceRef = new FaceRefInfo();
                    faceRef.Reference = planarFace.Reference;
                    faceRef.Origin = planarFace.Origin;
                    faceRef.Normal = new XYZ(normal.X, normal.Y, 0d).Normalize();
                    faces.Add(faceRef);
                }
            }
            return faces;
        }

        private static double GetFamilyWidth(FamilyInstance fi)
        {
            // Width is read from the type (symbol) parameters only, and 0 means no width was
            // found.
            FamilySymbol symbol = fi.Symbol;
            if (symbol == null)
            {
                return 0d;
            }
            // The lookup order is the door width built-in, then the window width built-in, then
            // any parameter named "Width". Each must store a double, so text or integer parameters
            // are passed over. AsDouble gives Revit internal length units.
            Parameter widthParam = symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH);
            if (widthParam != null && widthParam.StorageType == StorageType.Double)
            {
                return widthParam.AsDouble();
            }
            widthParam = symbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH);
            if (widthParam != null && widthParam.StorageType == StorageType.Double)
            {
                return widthParam.AsDouble();
            }
            widthParam = symbol.LookupParameter("Width");
            if (widthParam != null && widthParam.StorageType == StorageType.Double)
            {
                return widthParam.AsDouble();
            }
            return 0d;
        }

        private static void ShowCompletionMessage(ViewPlan plan, string debugReport, bool openingsSkippedOnSomeSides = false, int nonOrthogonalWallsSkipped = 0)
        {
            // An empty or null report is replaced by a default line. The later notes are appended
            // to whichever text was chosen.
            string message = !string.IsNullOrEmpty(debugReport) ? debugReport : "FullStack dimensions completed.";
            if (nonOrthogonalWallsSkipped > 0)
            {
                // The non-orthogonal count is appended on the same line with a leading space,
                // while the other notes start new lines.
                message = message + " Non-orthogonal walls skipped: " + nonOrthogonalWallsSkipped.ToString() + ".";
            }
            if (openingsSkippedOnSomeSides)
            {
                message = message + Environment.NewLine + "Openings skipped on sides with no openings.";
            }
            string cropNote = GetCropRegionWarningNote(plan);
            if (!string.IsNullOrEmpty(cropNote))
            {
                message = message + Environment.NewLine + cropNote;
            }
            TaskDialog.Show("FullStack Dim V2", message);
        }

        private static string GetCropRegionWarningNote(ViewPlan plan)
        {
            // Returns null when no crop is active, so ShowCompletionMessage adds no note in that
            // case.
            if (!IsCropOrAnnotationCropActive(plan))
            {
                return null;
            }
            return "Note: crop/annotation crop may hide some dimensions.";
        }

        private static bool IsCropOrAnnotationCropActive(ViewPlan plan)
        {
            // The model crop is checked first. If it is off, the annotation crop parameter is
            // read, and a value of 1 means active.
            if (plan.CropBoxActive)
            {
                return true;
            }
            Parameter annotationCrop = plan.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
            return annotationCrop != null && annotationCrop.AsInteger() == 1;
        }

        // Draws a short detail line across the opening position and uses its reference.
        private static void TryAddOpeningMarkerRef(Document doc, View activeView, XYZ position, XYZ openingsPerpDir, List<Reference> openingRefs, ref int fallbackMarkerRefsUsed)
        {
            // The marker is drawn at elevation zero. Only the opening's plan position matters.
            XYZ planPosition = new XYZ(position.X, position.Y, 0d);
            double halfLength = OpeningMarkerLengthFt * 0.5;
            // The line is centred on the opening and runs along openingsPerpDir. For example, a
            // marker length of 1.0 gives endpoints 0.5 on either side of the position.
            XYZ start = planPosition - openingsPerpDir * halfLength;
            XYZ end = planPosition + openingsPerpDir * halfLength;
            Line markerLine = Line.CreateBound(start, end);
            // Creating the detail curve changes the document, so this needs an open transaction
            // like any Revit model change.
            DetailCurve detailCurve = doc.Create.NewDetailCurve(activeView, markerLine);
            // The reference and the counter are recorded only when the new curve exposes a
            // geometry reference. Then the caller can count how many opening references came from
            // markers.
            if (detailCurve != null && detailCurve.GeometryCurve != null && detailCurve.GeometryCurve.Reference != null)
            {
                TryApplyThinLineStyleToMarker(doc, detailCurve);
                openingRefs.Add(detailCurve.GeometryCurve.Reference);
                fallbackMarkerRefsUsed++;
            }
        }

        private static void TryApplyThinLineStyleToMarker(Document doc, DetailCurve detailCurve)
        {
            // When no thin style exists, the marker keeps the default line style.
            GraphicsStyle thinStyle = TryResolveThinLineStyle(doc);
            if (thinStyle == null || detailCurve == null)
            {
                return;
            }
            CurveElement curveElement = detailCurve;
            if (curveElement == null)
            {
                return;
            }
            // A failure to assign the style is ignored, so the marker and its reference are still
            // used.
            try
            {
                curveElement.LineStyle = thinStyle;
            }
            catch
            {
            }
        }

        private static GraphicsStyle TryResolveThinLineStyle(Document doc)
        {
            // Only projection graphics styles are considered. These are the styles that can be
            // assigned to detail lines.
            List<GraphicsStyle> styles = new FilteredElementCollector(doc)
                .OfClass(typeof(GraphicsStyle))
                .Cast<GraphicsStyle>()
                .Where(gs => gs != null && gs.GraphicsStyleType == GraphicsStyleType.Projection)
                .ToList();
            // An exact, case-insensitive "Thin Lines" match wins. Otherwise the first style whose
            // name contains "Thin" is returned, or null if none does.
            GraphicsStyle exact = styles.FirstOrDefault(gs => string.Equals(gs.Name, "Thin Lines", StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return exact;
            }
            return styles.FirstOrDefault(gs => gs.Name != null && gs.Name.IndexOf("Thin", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool TryGetFamilyOpeningReferences(FamilyInstance fi, XYZ alongDir, out Reference leftRef, out Reference rightRef)
        {
            leftRef = null;
            rightRef = null;
            // First choice is the family's explicit Left and Right references, taking the first of
            // each.
            Reference left = GetFirstFamilyReference(fi, FamilyInstanceReferenceType.Left);
            Reference right = GetFirstFamilyReference(fi, FamilyInstanceReferenceType.Right);
            // The validation also reorders the pair by station, so leftRef is always the lower
            // station along alongDir even if the family's Left lies on the right.
            if (TryValidateOpeningRefsAlongWall(left, right, alongDir, out leftRef, out rightRef))
            {
                return true;
            }
            // Fallbacks are tried in this order: the widest strong-reference pair, then the widest
            // weak-reference pair. The method returns false only if all three fail.
            if (TryPickBestReferencePairAlongWall(fi, FamilyInstanceReferenceType.StrongReference, alongDir, out leftRef, out rightRef))
            {
                return true;
            }
            if (TryPickBestReferencePairAlongWall(fi, FamilyInstanceReferenceType.WeakReference, alongDir, out leftRef, out rightRef))
            {
                return true;
            }
            return false;
        }

        private static Reference GetFirstFamilyReference(FamilyInstance fi, FamilyInstanceReferenceType referenceType)
        {
            IList<Reference> references;
            try
            {
                // GetReferences can throw for some families. A throw is treated the same as having
                // no reference of that type.
                references = fi.GetReferences(referenceType);
            }
            catch
            {
                return null;
            }
            if (references == null || references.Count == 0)
            {
                return null;
            }
            return references[0];
        }

        // Picks the pair of references with the widest spacing along the wall.
        private static bool TryPickBestReferencePairAlongWall(FamilyInstance fi, FamilyInstanceReferenceType referenceType, XYZ alongDir, out Reference leftRef, out Reference rightRef)
        {
            leftRef = null;
            rightRef = null;
            IList<Reference> references;
            try
            {
                // An exception or fewer than two references means no pair can be formed.
                references = fi.GetReferences(referenceType);
            }
            catch
            {
                return false;
            }
            if (references == null || references.Count < 2)
            {
                return false;
            }
            double bestSpan = 0d;
            Reference bestLeft = null;
            Reference bestRight = null;
            // Every unordered pair is tested once, so the cost grows with the square of the
            // reference count.
            for (int i = 0; i < references.Count; i++)
            {
                for (int j = i + 1; j < references.Count; j++)
                {
                    Reference first = references[i];
                    Reference second = references[j];
                    Reference orderedLeft, orderedRight;
                    if (TryValidateOpeningRefsAlongWall(first, second, alongDir, out orderedLeft, out orderedRight))
                    {
                        // Span is the distance along the wall between the two plan points. Points
                        // that differ only across the wall thickness add nothing.
                        double span = Math.Abs(GetReferencePlanPoint(orderedRight).DotProduct(alongDir) - GetReferencePlanPoint(orderedLeft).DotProduct(alongDir));
                        // The comparison is strict, so among equal spans the first pair found is
                        // kept. Any validated pair is at least 0.01 apart and therefore beats the
                        // starting span of zero.
                        if (span > bestSpan)
                        {
                            bestSpan = span;
                            bestLeft = orderedLeft;
                            bestRight = orderedRight;
                        }
                    }
                }
            }
            // Both stay null only when no pair passed validation, for example when every pair
            // shares one station or has no global point.
            if (bestLeft == null || bestRight == null)
            {
                return false;
            }
            leftRef = bestLeft;
            rightRef = bestRight;
            return true;
        }

        private static bool TryValidateOpeningRefsAlongWall(Reference left, Reference right, XYZ alongDir, out Reference leftAlong, out Reference rightAlong)
        {
            leftAlong = null;
            rightAlong = null;
            if (left == null || right == null)
            {
                return false;
            }
            XYZ leftPoint = GetReferencePlanPoint(left);
            XYZ rightPoint = GetReferencePlanPoint(right);
            // References without a readable global point cannot be placed on the wall, so the pair
            // is rejected.
            if (leftPoint == null || rightPoint == null)
            {
                return false;
            }
            double leftStation = leftPoint.DotProduct(alongDir);
            double rightStation = rightPoint.DotProduct(alongDir);
            // Points less than 0.01 apart along the wall count as the same station and cannot
            // bound an opening width.
            if (Math.Abs(rightStation - leftStation) < 0.01)
            {
                return false;
            }
            // The pair is ordered by station. For stations 12.0 and 9.5, the second reference
            // becomes leftAlong and the first becomes rightAlong.
            if (leftStation <= rightStation)
            {
                leftAlong = left;
                rightAlong = right;
            }
            else
            {
                leftAlong = right;
                rightAlong = left;
            }
            return true;
        }

        private static XYZ GetReferencePlanPoint(Reference reference)
        {
            if (reference == null)
            {
                return null;
            }
            try
            {
                // Any failure, including a reference that has no global point, is caught and
                // yields null. The Z value is dropped so the result is a plan point.
                XYZ globalPoint = reference.GlobalPoint;
                return new XYZ(globalPoint.X, globalPoint.Y, 0d);
            }
            catch
            {
                return null;
            }
        }

        // Groups ready opening punches per depth group and splits them into clusters
        // where the station gap is too large and no wall of the group bridges it.
        private static List<OpeningDimGroupV4> BuildOpeningDimensionClustersV4(List<OpeningPunchCandidateV4> readyPunches, List<OpeningDepthGroupV4> depthGroups, List<Wall> blockExteriorWalls, XYZ stationAxis)
        {
            List<OpeningDimGroupV4> clusters = new List<OpeningDimGroupV4>();
            // Null or empty input, or a missing axis, yields an empty list rather than an
            // exception.
            if (readyPunches == null || readyPunches.Count == 0 || stationAxis == null)
            {
                return clusters;
            }
            Dictionary<int, List<OpeningPunchCandidateV4>> punchesByGroup = new Dictionary<int, List<OpeningPunchCandidateV4>>();
            foreach (OpeningPunchCandidateV4 punch in readyPunches)
            {
                // Punches with a negative depth-group index have no group and are left out of
                // every cluster.
                if (punch != null && punch.MatchedDepthGroupIndex >= 0)
                {
                    int groupIndex = punch.MatchedDepthGroupIndex;
                    if (!punchesByGroup.ContainsKey(groupIndex))
                    {
                        punchesByGroup[groupIndex] = new List<OpeningPunchCandidateV4>();
                    }
                    punchesByGroup[groupIndex].Add(punch);
                }
            }
            // Groups are handled in ascending index order, so clusters of a lower group always
            // come before those of a higher one.
            foreach (KeyValuePair<int, List<OpeningPunchCandidateV4>> entry in punchesByGroup.OrderBy(kv => kv.Key))
            {
                int groupIndex = entry.Key;
                // Punches are sorted by start station, so each punch is compared only with the one
                // added just before it.
                List<OpeningPunchCandidateV4> orderedPunches = entry.Value.OrderBy(p => p.Start).ToList();
                if (orderedPunches.Count == 0)
                {
                    continue;
                }
                OpeningDepthGroupV4 depthGroup = null;
                if (depthGroups != null && groupIndex >= 0 && groupIndex < depthGroups.Count)
                {
                    depthGroup = depthGroups[groupIndex];
                }
                // If the depth-group list has no entry at this index, the first punch's host depth
                // stands in as the cluster depth.
                double repDepth = depthGroup != null ? depthGroup.RepresentativeDepth : orderedPunches[0].HostDepth;
                OpeningDimGroupV4 current = null;
                foreach (OpeningPunchCandidateV4 punch in orderedPunches)
                {
                    if (current == null)
                    {
                        current = NewClusterV4(groupIndex, repDepth, punch);
                        continue;
                    }
                    OpeningPunchCandidateV4 previous = current.Punches[current.Punches.Count - 1];
                    // The gap is measured from the last-added punch's End, not from the cluster's
                    // furthest end. For example, punches [0,3] then [5,8] give a gap of 2.
                    double gap = punch.Start - previous.End;
                    bool sameHost = punch.HostWallId == previous.HostWallId;
                    bool bridged = DepthGroupBridgesStationGapV4(depthGroup, blockExteriorWalls, stationAxis, previous.End, punch.Start);
                    // A new cluster starts only when all three hold: the gap exceeds the split
                    // threshold, the hosts differ, and no wall of the group spans the gap. Any one
                    // of them failing keeps the punch in the current cluster.
                    if (gap > OpeningClusterSplitGapFt && !sameHost && !bridged)
                    {
                        FinalizeClusterStationsV4(current);
                        clusters.Add(current);
                        current = NewClusterV4(groupIndex, repDepth, punch);
                    }
                    else
                    {
                        current.Punches.Add(punch);
                        // Reaching this branch means at least one of the three conditions held, so
                        // the flag is set to true here in every case.
                        if (bridged || sameHost || gap <= OpeningClusterSplitGapFt)
                        {
                            current.IsContinuous = true;
                        }
                    }
                }
                // The last open cluster of each group is finalized and added here, because the
                // loop only closes clusters when a split happens.
                if (current != null)
                {
                    FinalizeClusterStationsV4(current);
                    clusters.Add(current);
                }
            }
            return clusters;
        }

        private static OpeningDimGroupV4 NewClusterV4(int groupIndex, double repDepth, OpeningPunchCandidateV4 first)
        {
            OpeningDimGroupV4 cluster = new OpeningDimGroupV4();
            cluster.GroupIndex = groupIndex;
            cluster.RepresentativeDepth = repDepth;
            // The stations start as the first punch's extent and are widened later by
            // FinalizeClusterStationsV4.
            cluster.StartStation = first.Start;
            cluster.EndStation = first.End;
            cluster.Punches = new List<OpeningPunchCandidateV4> { first };
            cluster.IsContinuous = true;
            return cluster;
        }

        private static void FinalizeClusterStationsV4(OpeningDimGroupV4 cluster)
        {
            if (cluster == null || cluster.Punches == null || cluster.Punches.Count == 0)
            {
                return;
            }
            // This scans every punch for the lowest Start and highest End, because sorting by
            // Start does not keep Ends ordered. For example, [0,10] and [2,5] give a range of 0 to
            // 10.
            double minStation = cluster.Punches[0].Start;
            double maxStation = cluster.Punches[0].End;
            for (int i = 1; i < cluster.Punches.Count; i++)
            {
                OpeningPunchCandidateV4 punch = cluster.Punches[i];
                if (punch.Start < minStation)
                {
                    minStation = punch.Start;
                }
                if (punch.End > maxStation)
                {
                    maxStation = punch.End;
                }
            }
            cluster.StartStation = minStation;
            cluster.EndStation = maxStation;
        }

        private static bool DepthGroupBridgesStationGapV4(OpeningDepthGroupV4 depthGroup, List<Wall> blockExteriorWalls, XYZ stationAxis, double gapStart, double gapEnd)
        {
            // A missing group or an empty wall list never bridges a gap, and this check comes
            // before the small-gap shortcut below.
            if (depthGroup == null || depthGroup.WallIds == null || depthGroup.WallIds.Count == 0)
            {
                return false;
            }
            // A gap no larger than the point dedup tolerance, or a missing axis, counts as bridged
            // without checking any wall.
            if (stationAxis == null || gapEnd <= gapStart + OpeningDimPointDedupTolFt)
            {
                return true;
            }
            // Walls are matched by the numeric id value from the compatibility helper, so only
            // walls that belong to this depth group can bridge.
            HashSet<long> groupWallIds = new HashSet<long>(depthGroup.WallIds);
            if (blockExteriorWalls == null)
            {
                return false;
            }
            foreach (Wall wall in blockExteriorWalls)
            {
                XYZ segmentStart, segmentEnd;
                if (wall != null && wall.Id != null
                    && groupWallIds.Contains(GalroLiaElementIdCompat.GetValue(wall.Id))
                    && TryGetWallPlanSegment(wall, out segmentStart, out segmentEnd))
                {
                    // The wall's plan segment is projected on the station axis and its ends
                    // sorted, so the wall's drawing direction does not matter.
                    double startStation = segmentStart.DotProduct(stationAxis);
                    double endStation = segmentEnd.DotProduct(stationAxis);
                    double minStation = Math.Min(startStation, endStation);
                    double maxStation = Math.Max(startStation, endStation);
                    // The wall bridges when it covers the whole gap within the projection
                    // tolerance. For example, a wall spanning 4 to 20 bridges a gap from 8 to 12.
                    if (minStation <= gapStart + ProjectionSpanTolFt && maxStation >= gapEnd - ProjectionSpanTolFt)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool TryBuildClusterDimensionLineV4(Line openingsLine, XYZ stationAxis, double clusterStartStation, double clusterEndStation, double extendFt, out Line clusterLine, out string failureReason)
        {
            clusterLine = null;
            failureReason = null;
            if (openingsLine == null || stationAxis == null)
            {
                failureReason = "missing openingsLine or stationAxis";
                return false;
            }
            XYZ lineStart = openingsLine.GetEndPoint(0);
            // The direction is flattened to plan, so a sloped openingsLine still gives a plan
            // direction.
            XYZ lineDir = openingsLine.GetEndPoint(1) - lineStart;
            lineDir = new XYZ(lineDir.X, lineDir.Y, 0d);
            if (lineDir.GetLength() < 1e-09)
            {
                failureReason = "openingsLine has zero length";
                return false;
            }
            lineDir = lineDir.Normalize();
            XYZ axis = NormalizePlanAxisV4(stationAxis);
            if (axis == null)
            {
                failureReason = "invalid stationAxis";
                return false;
            }
            // The direction is flipped when needed so it points along the station axis, and
            // station values then increase along lineDir.
            if (lineDir.DotProduct(axis) < 0d)
            {
                lineDir = lineDir.Negate();
            }
            XYZ planStart = new XYZ(lineStart.X, lineStart.Y, 0d);
            // baseStation is the openings line's start projected on the axis. Cluster stations are
            // turned into offsets from it.
            double baseStation = planStart.DotProduct(axis);
            // The cluster range is widened by extendFt at both ends. For example, stations 110 to
            // 120 with extendFt 2 give a range of 108 to 122.
            double fromStation = Math.Min(clusterStartStation, clusterEndStation) - extendFt;
            double toStation = Math.Max(clusterStartStation, clusterEndStation) + extendFt;
            // A range shorter than the minimum opening width is rejected before any line is
            // created.
            if (toStation - fromStation < OpeningPunchMinWidthFt)
            {
                failureReason = "cluster station span too small";
                return false;
            }
            // Each end is placed by moving from the line start by the station difference along
            // lineDir. With baseStation 100, the ends lie 8 and 22 feet along. This matches axis
            // stations when the line runs parallel to the axis.
            XYZ from = planStart + lineDir * (fromStation - baseStation);
            XYZ to = planStart + lineDir * (toStation - baseStation);
            // Both ends get back the openings line's original Z, so the cluster line lies at the
            // same elevation as the line it came from.
            from = new XYZ(from.X, from.Y, lineStart.Z);
            to = new XYZ(to.X, to.Y, lineStart.Z);
            try
            {
                // CreateBound throws on endpoints that are too close together, and the exception
                // message becomes the failure reason.
                clusterLine = Line.CreateBound(from, to);
                return clusterLine != null;
            }
            catch (Exception ex)
            {
                failureReason = ex.Message;
                return false;
            }
        }
    }
}
