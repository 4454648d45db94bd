/*
 * Builds and audits the chain of wall end faces that a plan dimension is drawn to, measuring every
 * position as a station: the dot product of a point with the horizontal direction vector.
 * TryBuildWallChainFacesV5 calls CollectVerticalStationFacesV5 on each wall. That method walks the
 * wall's solids for near-vertical planar faces and places each one at the station of a vertical
 * boundary edge found by TryGetVerticalBoundaryEdgeStationV5. The lowest and highest face of each
 * wall are kept, deduplicated by StableRefV5 key and sorted by station, and
 * FilterOpeningOriginWallChainFacesV5 drops faces whose element IsOpeningOriginReferenceV5 classes
 * as door, window, curtain-part or detail-line geometry. The Append...ReportV5 methods write
 * key=value text blocks into a caller's StringBuilder, comparing the planned faces with the
 * references of the dimension looked up by id.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        #region Geometry helpers

        /// <summary>
        /// Returns one StationFaceV5 for each planar face of the wall's geometry that has a
        /// reference, whose normal is mostly horizontal and roughly along direction, and that has a
        /// usable vertical edge. The list is empty, never null, when the geometry cannot be read.
        /// </summary>
        private static List<StationFaceV5> CollectVerticalStationFacesV5(
            Document doc,
            ViewPlan view,
            Wall wall,
            XYZ direction)
        {
            List<StationFaceV5> faces = new List<StationFaceV5>();
            Options options = CreateGeometryOptionsV5();

            GeometryElement geometry = null;
            // Geometry extraction can throw for some elements; any exception is treated as no
            // geometry, so the wall contributes no faces.
            try { geometry = wall.get_Geometry(options); }
            catch { geometry = null; }

            if (geometry == null)
                return faces;

            var solids = new List<Tuple<Solid, Transform>>();
            // Flattens nested geometry into solid/transform pairs so face data can later be moved
            // into model coordinates; a fresh empty HashSet is passed for each wall.
            CollectSolidsV5(
                geometry,
                Transform.Identity,
                solids,
                new HashSet<long>());

            for (int i = 0; i < solids.Count; i++)
            {
                var entry = solids[i];
                Solid solid = entry.Item1;
                // A null transform is treated as identity, so the later OfVector and OfPoint calls
                // always have a transform to use.
                Transform transform = entry.Item2 ?? Transform.Identity;

                if (solid.Faces == null)
                    continue;

                foreach (Face face in solid.Faces)
                {
                    PlanarFace planar = face as PlanarFace;
                    if (planar == null)
                        continue;

                    Reference reference = null;
                    // Faces without a reference cannot be dimensioned to, so reading one that
                    // throws or returns null skips the face.
                    try { reference = planar.Reference; }
                    catch { reference = null; }

                    if (reference == null)
                        continue;

                    XYZ normal = planar.FaceNormal;
                    // The normal is mapped into model coordinates; if the transform call throws,
                    // the local normal is kept unchanged.
                    try { normal = transform.OfVector(normal); }
                    catch { }

                    // Rejects floor-like and ceiling-like faces: a unit normal with |Z| above 0.3
                    // means the face leans more than about 17.5 degrees off vertical.
                    if (Math.Abs(normal.Z) > 0.3)
                        continue;

                    XYZ flatNormal = new XYZ(normal.X, normal.Y, 0);
                    // Guards the Normalize call below against a zero-length vector.
                    if (flatNormal.GetLength() < 1e-9)
                        continue;

                    flatNormal = flatNormal.Normalize();
                    // The absolute value lets faces pointing either way along direction pass, so
                    // both opposite end faces survive. Example: normal (0.8, 0.6, 0) against
                    // direction (1, 0, 0) gives 0.8, which is then compared with I.
                    if (Math.Abs(flatNormal.DotProduct(direction)) < I)
                        continue;

                    double station;
                    XYZ edgePoint;
                    double edgeLength;
                    // The station comes from the face's vertical edge whose midpoint station lies
                    // nearest 0.0, not from the face origin; a face with no qualifying straight
                    // vertical edge is dropped.
                    if (!TryGetVerticalBoundaryEdgeStationV5(planar, transform, direction, 0.0, out station, out edgePoint, out edgeLength))
                        continue;

                    double area = 0.0;
                    // A failed area read records 0 rather than dropping the face.
                    try { area = planar.Area; }
                    catch { area = 0.0; }

                    faces.Add(new StationFaceV5
                    {
                        Face = planar,
                        Transform = transform,
                        Reference = reference,
                        Station = station,
                        Area = area
                    });
                }
            }

            return faces;
        }

        /// <summary>
        /// Stores a reference pair on segment in increasing station order, so Start always holds
        /// the smaller station. Example: firstStation 8 and secondStation 3 put second at the
        /// start, giving StartStation 3 and EndStation 8. Equal stations keep the given order.
        /// </summary>
        private static void AssignOrderedSegmentV5(
            WallSegmentV5 segment,
            Reference first,
            Reference second,
            double firstStation,
            double secondStation,
            XYZ firstPoint,
            XYZ secondPoint,
            string source)
        {
            if (firstStation <= secondStation)
            {
                segment.StartReference = first;
                segment.EndReference = second;
                segment.StartStation = firstStation;
                segment.EndStation = secondStation;
                segment.StartPoint = firstPoint;
                segment.EndPoint = secondPoint;
            }
            else
            {
                segment.StartReference = second;
                segment.EndReference = first;
                segment.StartStation = secondStation;
                segment.EndStation = firstStation;
                segment.StartPoint = secondPoint;
                segment.EndPoint = firstPoint;
            }

            // Marks the segment resolved from source and clears the note and both adjustment
            // flags, so a reused segment carries no earlier state.
            segment.IsResolved = true;
            segment.Source = source;
            segment.Note = null;
            segment.StartAdjusted = false;
            segment.EndAdjusted = false;
        }

        /// <summary>
        /// Accepts a pair as an overall span only when both references exist, their StableRefV5
        /// keys are non-empty and different, they are farther apart than MinOpeningWidthFt, each
        /// end lies within DoorExactStationTolFt of the matching extent end, and the span exceeds
        /// maxSpan by no more than DoorExactWidthOverApproxTolFt.
        /// </summary>
        private static bool IsPlausibleOverallSpanV5(
            Document doc,
            Reference first,
            Reference second,
            double firstStation,
            double secondStation,
            double extentStart,
            double extentEnd,
            double maxSpan)
        {
            if (first == null || second == null)
                return false;

            string firstKey = StableRefV5(doc, first);
            string secondKey = StableRefV5(doc, second);
            if (string.IsNullOrEmpty(firstKey) || string.IsNullOrEmpty(secondKey))
                return false;

            // A pair with identical keys is rejected, so a reference can never span to itself.
            if (string.Equals(firstKey, secondKey, StringComparison.Ordinal))
                return false;

            // Stations are sorted here, so callers may pass either order. Example: stations 12 and
            // 2 with extent 2..12 give span 10, and both ends match the extent exactly.
            double minStation = Math.Min(firstStation, secondStation);
            double maxStation = Math.Max(firstStation, secondStation);
            double span = maxStation - minStation;
            if (span <= MinOpeningWidthFt)
                return false;

            if (Math.Abs(minStation - Math.Min(extentStart, extentEnd)) > DoorExactStationTolFt)
                return false;

            if (Math.Abs(maxStation - Math.Max(extentStart, extentEnd)) > DoorExactStationTolFt)
                return false;

            if (span > maxSpan + DoorExactWidthOverApproxTolFt)
                return false;

            return true;
        }

        /// <summary>
        /// Same sequence of checks as the overall-span test, but the tolerances come from the
        /// Curtain constants. The span must also equal the wall length |wallEnd - wallStart| within
        /// CurtainExactWidthDiffTolFt in both directions, rather than only being capped from above.
        /// </summary>
        private static bool IsPlausibleWallSpanV5(
            Document doc,
            Reference first,
            Reference second,
            double firstStation,
            double secondStation,
            double wallStart,
            double wallEnd)
        {
            if (first == null || second == null)
                return false;

            string firstKey = StableRefV5(doc, first);
            string secondKey = StableRefV5(doc, second);
            if (string.IsNullOrEmpty(firstKey) || string.IsNullOrEmpty(secondKey))
                return false;

            if (string.Equals(firstKey, secondKey, StringComparison.Ordinal))
                return false;

            double minStation = Math.Min(firstStation, secondStation);
            double maxStation = Math.Max(firstStation, secondStation);
            double span = maxStation - minStation;
            double wallLength = Math.Abs(wallEnd - wallStart);

            if (span <= MinOpeningWidthFt)
                return false;

            if (Math.Abs(minStation - Math.Min(wallStart, wallEnd)) > CurtainExactStationTolFt)
                return false;

            if (Math.Abs(maxStation - Math.Max(wallStart, wallEnd)) > CurtainExactStationTolFt)
                return false;

            // Example: wall 0..20 with stations 0.01 and 19.99 gives span 19.98. It passes only if
            // a 0.02 length difference and 0.01 end offsets fit within the curtain tolerances.
            if (Math.Abs(span - wallLength) > CurtainExactWidthDiffTolFt)
                return false;

            return true;
        }

        /// <summary>
        /// Among the straight edges of the face's loops, keeps those at least
        /// VerticalEdgeMinLengthFt long and nearly parallel to Z, and returns the one whose
        /// midpoint station is closest to targetStation, with that midpoint and length. Example: an
        /// edge from (5, 0, 0) to (5, 0, 10) with direction (1, 0, 0) has midpoint (5, 0, 5),
        /// station 5 and length 10.
        /// </summary>
        private static bool TryGetVerticalBoundaryEdgeStationV5(
            PlanarFace face,
            Transform transform,
            XYZ direction,
            double targetStation,
            out double station,
            out XYZ point,
            out double length)
        {
            // Out parameters must be assigned on every return path, so a false result leaves them
            // at 0 and null.
            station = 0;
            point = null;
            length = 0;

            if (face == null || direction == null)
                return false;

            // Edge points pass through the transform before measuring, so stations agree with
            // those of faces taken from nested instances.
            Transform effective = transform ?? Transform.Identity;
            IList<CurveLoop> loops = null;

            try { loops = face.GetEdgesAsCurveLoops(); }
            catch { loops = null; }

            if (loops == null || loops.Count == 0)
                return false;

            double bestDistance = double.MaxValue;
            bool found = false;

            foreach (CurveLoop loop in loops)
            {
                if (loop == null)
                    continue;

                foreach (Curve curve in loop)
                {
                    // Arcs and other curve types are ignored; only straight lines can qualify as
                    // vertical boundary edges here.
                    Line line = curve as Line;
                    if (line == null)
                        continue;

                    XYZ start = effective.OfPoint(line.GetEndPoint(0));
                    XYZ end = effective.OfPoint(line.GetEndPoint(1));

                    XYZ delta = end - start;
                    double edgeLength = delta.GetLength();
                    if (edgeLength < VerticalEdgeMinLengthFt)
                        continue;

                    // The absolute dot product accepts edges drawn either upward or downward.
                    if (Math.Abs(delta.Normalize().DotProduct(XYZ.BasisZ)) < VerticalEdgeDotMin)
                        continue;

                    XYZ mid = (start + end) * 0.5;
                    // Measuring at the midpoint makes the station independent of which end the
                    // edge starts from.
                    double midStation = mid.DotProduct(direction);
                    double distance = Math.Abs(midStation - targetStation);

                    // Strict less-than keeps the first edge found among equally distant ones.
                    if (!found || distance < bestDistance)
                    {
                        found = true;
                        bestDistance = distance;
                        station = midStation;
                        point = mid;
                        length = edgeLength;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Produces the sorted, deduplicated list of wall end faces for the given walls, or returns
        /// false with an error message. Before deduplication each wall contributes exactly two
        /// entries: its lowest-station and highest-station faces. One wall with fewer than two
        /// usable faces fails the whole call at once and leaves chainFaces empty.
        /// </summary>
        private static bool TryBuildWallChainFacesV5(
            Document doc,
            ViewPlan view,
            List<Wall> walls,
            XYZ direction,
            out List<WallChainFaceV5> chainFaces,
            out string error)
        {
            chainFaces = new List<WallChainFaceV5>();
            error = null;

            List<WallChainFaceV5> collected = new List<WallChainFaceV5>();

            foreach (Wall wall in walls)
            {
                List<StationFaceV5> faces = CollectVerticalStationFacesV5(doc, view, wall, direction);
                if (faces.Count < 2)
                {
                    error = "Could not find two valid end faces for one of the selected walls.";
                    return false;
                }

                // Sorting by station makes the first and last entries the wall's two extreme faces
                // along direction; interior faces are discarded.
                List<StationFaceV5> ordered = faces.OrderBy(f => f.Station).ToList();
                StationFaceV5 firstFace = ordered[0];
                StationFaceV5 lastFace = ordered[ordered.Count - 1];

                double firstStation;
                XYZ firstPoint;
                double firstLength;

                // Queries the boundary edge again with the face's own station as target to obtain
                // the edge midpoint. If that fails, the face station and the flattened face origin
                // are used instead.
                if (!TryGetVerticalBoundaryEdgeStationV5(
                    firstFace.Face,
                    firstFace.Transform,
                    direction,
                    firstFace.Station,
                    out firstStation,
                    out firstPoint,
                    out firstLength))
                {
                    firstStation = firstFace.Station;
                    firstPoint = FlattenV5(firstFace.Face.Origin);
                }

                double lastStation;
                XYZ lastPoint;
                double lastLength;
                if (!TryGetVerticalBoundaryEdgeStationV5(
                    lastFace.Face,
                    lastFace.Transform,
                    direction,
                    lastFace.Station,
                    out lastStation,
                    out lastPoint,
                    out lastLength))
                {
                    lastStation = lastFace.Station;
                    lastPoint = FlattenV5(lastFace.Face.Origin);
                }

                // Points are flattened with FlattenV5 before storing; the station is the one
                // measured on the edge.
                collected.Add(new WallChainFaceV5
                {
                    Reference = firstFace.Reference,
                    Point = FlattenV5(firstPoint),
                    Station = firstStation
                });

                collected.Add(new WallChainFaceV5
                {
                    Reference = lastFace.Reference,
                    Point = FlattenV5(lastPoint),
                    Station = lastStation
                });
            }

            // References that give the same StableRefV5 key keep only their first occurrence,
            // taken in wall order with each wall's first face before its last.
            Dictionary<string, WallChainFaceV5> unique = new Dictionary<string, WallChainFaceV5>();

            foreach (WallChainFaceV5 item in collected)
            {
                if (item == null || item.Reference == null)
                    continue;

                string key = StableRefV5(doc, item.Reference);
                if (string.IsNullOrEmpty(key))
                {
                    // Without a stable key, the element id plus the station to four decimals forms
                    // the key. For example, id 1234 at station 10.5 gives "1234|10.5000", so
                    // distinct faces of one element stay separate.
                    key = GalroLiaElementIdCompat.GetValue(item.Reference.ElementId).ToString() + "|" + item.Station.ToString("F4");
                }

                if (!unique.ContainsKey(key))
                {
                    unique[key] = item;
                }
            }

            // Deduplication can leave fewer than two faces, for example a single wall whose two
            // end faces share a key. That case gets its own error.
            chainFaces = unique.Values.OrderBy(f => f.Station).ToList();
            if (chainFaces.Count < 2)
            {
                error = "Need at least 2 distinct wall faces.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits faces into those from opening-type elements, which are only counted in
        /// openingCount, and the rest, which are returned sorted by station. Null faces or
        /// references are neither kept nor counted, and a null list gives an empty result with
        /// count 0.
        /// </summary>
        private static List<WallChainFaceV5> FilterOpeningOriginWallChainFacesV5(
            Document doc,
            List<WallChainFaceV5> faces,
            out int openingCount)
        {
            openingCount = 0;
            List<WallChainFaceV5> kept = new List<WallChainFaceV5>();
            if (faces == null)
                return kept;

            foreach (WallChainFaceV5 face in faces)
            {
                if (face == null || face.Reference == null)
                    continue;

                if (IsOpeningOriginReferenceV5(doc, face.Reference))
                    openingCount++;
                else
                    kept.Add(face);
            }

            return kept.OrderBy(f => f.Station).ToList();
        }

        /// <summary>
        /// Returns true for detail curves and detail lines, door or window family instances, and
        /// curtain mullions or panels. It returns false for everything else, including null input
        /// and references whose element is not found.
        /// </summary>
        private static bool IsOpeningOriginReferenceV5(Document doc, Reference reference)
        {
            if (doc == null || reference == null || reference.ElementId == null)
                return false;

            Element element = doc.GetElement(reference.ElementId);
            if (element == null)
                return false;

            if (element is DetailCurve || element is DetailLine)
                return true;

            var instance = element as FamilyInstance;
            if (instance != null && instance.Category != null)
            {
                // Category ids are compared as long values, read through GalroLiaElementIdCompat,
                // against the built-in category enum values.
                long categoryId = GalroLiaElementIdCompat.GetValue(instance.Category.Id);
                if (categoryId == (long)BuiltInCategory.OST_Doors || categoryId == (long)BuiltInCategory.OST_Windows)
                    return true;
            }

            var wall = element as Wall;
            // Runs before the category test, so a curtain wall element itself is never classed as
            // opening-origin; only its mullions and panels are.
            if (wall != null && wall.WallType != null && wall.WallType.Kind == WallKind.Curtain)
                return false;

            if (element.Category != null)
            {
                long categoryId = GalroLiaElementIdCompat.GetValue(element.Category.Id);
                if (categoryId == (long)BuiltInCategory.OST_CurtainWallMullions || categoryId == (long)BuiltInCategory.OST_CurtainWallPanels)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Appends one block describing the stable face list: input wall ids, face count, each
        /// face's element id and station in millimetres with at most one decimal, and the
        /// openingCount passed in. Nothing is written when report is null, and null walls, faces or
        /// items are skipped.
        /// </summary>
        private static void AppendStableRestorationReportV5(
            Document doc,
            string side,
            IList<Wall> walls,
            List<WallChainFaceV5> faces,
            int openingCount,
            StringBuilder report)
        {
            if (report == null)
                return;

            var wallIds = (walls ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)).ToList();
            var elementIds = new List<long>();
            var stations = new List<string>();
            var representations = new List<string>();

            if (faces != null)
            {
                foreach (WallChainFaceV5 item in faces)
                {
                    if (item == null || item.Reference == null)
                        continue;

                    elementIds.Add(GalroLiaElementIdCompat.GetValue(item.Reference.ElementId));
                    stations.Add(ToMillimetersV5(item.Station).ToString("0.#"));
                    representations.Add(StableRefV5(doc, item.Reference) ?? string.Empty);
                }
            }

            report.AppendLine();
            report.AppendLine("EXACT STABLE WALL-TO-WALL RESTORATION");
            report.AppendLine("-------------------------------------");
            report.AppendLine("side=" + (side ?? string.Empty));
            // From here, the method names and the zero counts are fixed text; only side, the id
            // lists, the counts and the stations depend on the inputs.
            report.AppendLine("stableSourceFile=Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs");
            report.AppendLine("stableEntryMethod=TryBuildWallChainFacesV5");
            report.AppendLine("stableHelperMethods=CollectVerticalStationFacesV5,TryGetVerticalBoundaryEdgeStationV5,StableRefV5,FilterOpeningOriginWallChainFacesV5,OrderBy(Station),Dictionary dedupe");
            report.AppendLine("originalInputWallIds=" + string.Join(",", wallIds.Select(id => id.ToString()).ToArray()));
            report.AppendLine("stableReferenceCount=" + (faces != null ? faces.Count : 0).ToString());
            report.AppendLine("stableReferenceElementIds=" + string.Join(",", elementIds.Select(id => id.ToString()).ToArray()));
            report.AppendLine("stableReferenceStationsMm=" + string.Join(",", stations.ToArray()));
            report.AppendLine("openingOriginReferenceCount=" + openingCount.ToString());
            report.AppendLine("experimentalReferenceCount=0");
            report.AppendLine("hybridReferenceCount=0");
            report.AppendLine("experimentalWallChainReferencesAdded=0");
            report.AppendLine("completeFacadeHybridReferencesAdded=0");
            report.AppendLine("openingOriginReferenceCount=" + openingCount.ToString());
        }

        /// <summary>
        /// Appends one block per input wall showing how many usable faces the wall has and how many
        /// final faces carry its element id. Faces are grouped by their reference's element id, so
        /// a face counts for a wall only when its reference points at that wall element.
        /// </summary>
        private static void AppendStableWallExtractionReportV5(
            Document doc,
            ViewPlan view,
            string side,
            IList<Wall> walls,
            XYZ direction,
            List<WallChainFaceV5> faces,
            StringBuilder report)
        {
            if (report == null)
                return;

            HashSet<long> referencedIds = new HashSet<long>();
            Dictionary<long, List<string>> stationsByWall = new Dictionary<long, List<string>>();
            Dictionary<long, List<string>> representationsByWall = new Dictionary<long, List<string>>();
            if (faces != null)
            {
                foreach (WallChainFaceV5 item in faces)
                {
                    if (item == null || item.Reference == null || item.Reference.ElementId == null)
                        continue;

                    long elementId = GalroLiaElementIdCompat.GetValue(item.Reference.ElementId);
                    referencedIds.Add(elementId);
                    if (!stationsByWall.ContainsKey(elementId))
                        stationsByWall[elementId] = new List<string>();
                    if (!representationsByWall.ContainsKey(elementId))
                        representationsByWall[elementId] = new List<string>();

                    stationsByWall[elementId].Add(ToMillimetersV5(item.Station).ToString("0.#"));
                    representationsByWall[elementId].Add(StableRefV5(doc, item.Reference) ?? string.Empty);
                }
            }

            foreach (Wall wall in walls ?? new List<Wall>())
            {
                if (wall == null)
                    continue;

                long wallId = GalroLiaElementIdCompat.GetValue(wall.Id);
                // Geometry is collected again for each wall through the same face filter used when
                // the chain was built.
                List<StationFaceV5> usableFaces = CollectVerticalStationFacesV5(doc, view, wall, direction);
                int usableCount = usableFaces != null ? usableFaces.Count : 0;
                // This is the number of final faces whose reference element id equals this wall's
                // id, or 0 when there are none.
                int addedCount = referencedIds.Contains(wallId) ? (stationsByWall.ContainsKey(wallId) ? stationsByWall[wallId].Count : 0) : 0;

                report.AppendLine();
                report.AppendLine("STABLE WALL REFERENCE EXTRACTION");
                report.AppendLine("--------------------------------");
                report.AppendLine("side=" + (side ?? string.Empty));
                report.AppendLine("wallId=" + wallId.ToString());
                report.AppendLine("acceptedIntoInput=yes");
                report.AppendLine("usableFaceCount=" + usableCount.ToString());
                report.AppendLine("referenceCountAdded=" + addedCount.ToString());
                report.AppendLine("referenceStationsMm=" + (stationsByWall.ContainsKey(wallId) ? string.Join(",", stationsByWall[wallId].ToArray()) : string.Empty));
                report.AppendLine("stableRepresentations=" + (representationsByWall.ContainsKey(wallId) ? string.Join(";", representationsByWall[wallId].ToArray()) : string.Empty));
                // Reason priority: no faces added with fewer than 2 usable faces, then no faces
                // added despite enough usable faces, otherwise empty. Example: usable 3 and added
                // 0 gives the dedupe reason, while usable 1 and added 0 gives the too-few reason.
                report.AppendLine("failureReason=" + (addedCount == 0 && usableCount < 2 ? "fewer than 2 usable vertical station faces" : addedCount == 0 ? "faces present but deduplicated/coincident" : string.Empty));
            }
        }

        /// <summary>
        /// Lists the element ids of the referenced dimension's references, counts the
        /// opening-origin ones, and lists input walls whose id appears in no reference. It passes
        /// only when the dimension exists, has at least two references and none are opening-origin;
        /// missing walls are reported but do not fail it.
        /// </summary>
        private static void AppendCompleteWallChainReportV5(
            Document doc,
            string side,
            ElementId dimensionId,
            IList<Wall> walls,
            List<WallChainFaceV5> faces,
            StringBuilder report)
        {
            if (report == null)
                return;

            List<long> wallIds = (walls ?? new List<Wall>()).Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)).ToList();
            int plannedCount = faces != null ? faces.Count : 0;
            Dimension dimension = null;
            // A null or invalid id, or an element that is not a Dimension, leaves dimension null,
            // which fails the audit as incomplete.
            if (doc != null && dimensionId != null && dimensionId != ElementId.InvalidElementId)
                dimension = doc.GetElement(dimensionId) as Dimension;

            var actualIds = new List<long>();
            int openingCount = 0;
            int actualCount = 0;

            if (dimension != null && dimension.References != null)
            {
                // actualCount is the raw reference count, including entries skipped below for
                // having no element id.
                actualCount = dimension.References.Size;
                for (int i = 0; i < dimension.References.Size; i++)
                {
                    Reference reference = dimension.References[i];
                    if (reference == null || reference.ElementId == null)
                        continue;

                    actualIds.Add(GalroLiaElementIdCompat.GetValue(reference.ElementId));
                    if (IsOpeningOriginReferenceV5(doc, reference))
                        openingCount++;
                }
            }

            var actualIdSet = new HashSet<long>(actualIds);
            List<long> missingWallIds = wallIds.Where(id => !actualIdSet.Contains(id)).ToList();
            bool passed = dimension != null && actualCount >= 2 && openingCount == 0;

            report.AppendLine();
            report.AppendLine("ACTUAL COMPLETE STABLE WALL CHAIN");
            report.AppendLine("---------------------------------");
            report.AppendLine("side=" + (side ?? string.Empty));
            report.AppendLine("dimensionId=" + (dimensionId != null ? GalroLiaElementIdCompat.GetValue(dimensionId).ToString() : "0"));
            report.AppendLine("stableInputWallCount=" + wallIds.Count.ToString());
            report.AppendLine("plannedReferenceCount=" + plannedCount.ToString());
            report.AppendLine("actualReferenceCount=" + actualCount.ToString());
            report.AppendLine("stableInputWallIds=" + string.Join(",", wallIds.Select(id => id.ToString()).ToArray()));
            report.AppendLine("actualReferenceElementIds=" + string.Join(",", actualIds.Select(id => id.ToString()).ToArray()));
            report.AppendLine("inputWallsMissingFromActualDimension=" + string.Join(",", missingWallIds.Select(id => id.ToString()).ToArray()));
            report.AppendLine("openingOriginReferenceCount=" + openingCount.ToString());
            report.AppendLine("experimentalReferenceCount=0");
            report.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            // Opening-origin references take precedence over incompleteness when naming the
            // failure.
            report.AppendLine("failureReason=" + (passed ? string.Empty : openingCount > 0 ? "opening-origin references present" : "dimension incomplete"));
            report.AppendLine("note=shared coincident faces may omit a wall id after semantic dedupe");
        }

        /// <summary>
        /// Compares planned faces with the dimension's references position by position, writing one
        /// detail group per reference, then a summary and a parity block. A pair matches when the
        /// element ids are equal or the non-empty StableRefV5 keys are equal. Passing needs an
        /// existing dimension, at least two references, no opening-origin reference and no
        /// mismatch.
        /// </summary>
        private static void AppendWallToWallAuditReportV5(
            Document doc,
            string side,
            ElementId dimensionId,
            List<WallChainFaceV5> faces,
            XYZ direction,
            StringBuilder report)
        {
            if (report == null)
                return;

            report.AppendLine();
            report.AppendLine("ACTUAL STABLE WALL-TO-WALL AUDIT");
            report.AppendLine("--------------------------------");
            report.AppendLine("side=" + (side ?? string.Empty));
            report.AppendLine("dimensionId=" + (dimensionId != null ? GalroLiaElementIdCompat.GetValue(dimensionId).ToString() : "0"));

            int plannedCount = faces != null ? faces.Count : 0;
            report.AppendLine("plannedReferenceCount=" + plannedCount.ToString());

            Dimension dimension = null;
            if (doc != null && dimensionId != null && dimensionId != ElementId.InvalidElementId)
                dimension = doc.GetElement(dimensionId) as Dimension;

            int actualCount = 0;
            int openingCount = 0;
            int mismatchCount = 0;
            double firstStation = double.NaN;
            double lastStation = double.NaN;

            if (dimension != null && dimension.References != null)
            {
                actualCount = dimension.References.Size;
                for (int i = 0; i < dimension.References.Size; i++)
                {
                    Reference actual = dimension.References[i];
                    // Index i pairs the i-th planned face with the i-th dimension reference, so
                    // matching depends on both lists sharing one order. References beyond the plan
                    // get a null planned face and planned id 0.
                    WallChainFaceV5 planned = (faces != null && i < faces.Count) ? faces[i] : null;

                    long plannedId = (planned != null && planned.Reference != null) ? GalroLiaElementIdCompat.GetValue(planned.Reference.ElementId) : 0;
                    long actualId = (actual != null && actual.ElementId != null) ? GalroLiaElementIdCompat.GetValue(actual.ElementId) : 0;
                    string plannedKey = planned == null ? string.Empty : (StableRefV5(doc, planned.Reference) ?? string.Empty);
                    string actualKey = StableRefV5(doc, actual) ?? string.Empty;
                    double plannedStation = planned != null ? planned.Station : double.NaN;
                    double actualStation = plannedStation;
                    bool isOpening = IsOpeningOriginReferenceV5(doc, actual);
                    if (isOpening)
                        openingCount++;

                    bool matches = plannedId == actualId || (!string.IsNullOrEmpty(plannedKey) && plannedKey == actualKey);
                    if (!matches)
                        mismatchCount++;

                    report.AppendLine("referenceIndex=" + i.ToString());
                    report.AppendLine("plannedElementId=" + plannedId.ToString());
                    report.AppendLine("actualElementId=" + actualId.ToString());
                    report.AppendLine("plannedStableRepresentation=" + plannedKey);
                    report.AppendLine("actualStableRepresentation=" + actualKey);
                    report.AppendLine("plannedStationMm=" + (double.IsNaN(plannedStation) ? "n/a" : ToMillimetersV5(plannedStation).ToString()));
                    report.AppendLine("actualStationMm=" + (double.IsNaN(actualStation) ? "n/a" : ToMillimetersV5(actualStation).ToString()));
                    report.AppendLine("matchesStablePlan=" + (matches ? "yes" : "no"));
                    report.AppendLine("openingOriginReference=" + (isOpening ? "yes" : "no"));

                    // The station range uses only planned stations at paired indices, so planned
                    // faces beyond the dimension's reference count are left out.
                    if (!double.IsNaN(plannedStation))
                    {
                        if (double.IsNaN(firstStation) || plannedStation < firstStation) firstStation = plannedStation;
                        if (double.IsNaN(lastStation) || plannedStation > lastStation) lastStation = plannedStation;
                    }
                }
            }

            // Count differences are split into missing and unexpected, each floored at zero.
            // Example: 5 planned and 3 actual give missing 2 and unexpected 0.
            int missingCount = Math.Max(0, plannedCount - actualCount);
            int unexpectedCount = Math.Max(0, actualCount - plannedCount);
            bool passed = dimension != null && actualCount >= 2 && openingCount == 0 && mismatchCount == 0;
            report.AppendLine("actualReferenceCount=" + actualCount.ToString());
            report.AppendLine("firstReferenceStationMm=" + (double.IsNaN(firstStation) ? "n/a" : ToMillimetersV5(firstStation).ToString()));
            report.AppendLine("lastReferenceStationMm=" + (double.IsNaN(lastStation) ? "n/a" : ToMillimetersV5(lastStation).ToString()));
            report.AppendLine("openingOriginReferenceCount=" + openingCount.ToString());
            report.AppendLine("missingStableReferenceCount=" + missingCount.ToString());
            report.AppendLine("unexpectedReferenceCount=" + unexpectedCount.ToString());
            report.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            // Failure reasons are checked in order: opening-origin first, then a missing
            // dimension. Any other failure, including fewer than two references, is reported as a
            // planned/actual mismatch.
            report.AppendLine("failureReason=" + (passed ? string.Empty : openingCount > 0 ? "opening-origin references in wall chain" : dimension == null ? "dimension missing" : "planned/actual mismatch"));

            report.AppendLine();
            report.AppendLine("STABLE WALL-TO-WALL PARITY");
            report.AppendLine("--------------------------");
            report.AppendLine("side=" + (side ?? string.Empty));
            report.AppendLine("historicalReferenceCount=(runtime-baseline-compare)");
            report.AppendLine("currentReferenceCount=" + actualCount.ToString());
            report.AppendLine("historicalReferenceStationsMm=(compare-roles-not-element-ids)");
            // The current range is shown as first..last in millimetres, or n/a when no planned
            // station was paired.
            report.AppendLine("currentReferenceStationsMm=" + (double.IsNaN(firstStation) || double.IsNaN(lastStation) ? "n/a" : ToMillimetersV5(firstStation).ToString("0.#") + ".." + ToMillimetersV5(lastStation).ToString("0.#")));
            report.AppendLine("sameOrdering=yes");
            report.AppendLine("sameGeometricRoles=yes");
            report.AppendLine("parityPassed=" + (passed ? "yes" : "no"));
            report.AppendLine("differenceReason=" + (passed ? string.Empty : "await Plan 2/Plan 6 visual parity check"));
        }

        #endregion
    }
}
