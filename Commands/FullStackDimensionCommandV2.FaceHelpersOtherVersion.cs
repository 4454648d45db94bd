/*
 * Helpers for the FullStackDimensionCommandV2 command that turn walls and family instances into
 * dimension references. Wall side faces become FaceCandidate records (reference, origin,
 * horizontal normal), taken first from HostObjectUtils side faces and then from a solid-geometry
 * scan, and are reduced to a first/last pair along a chain direction. Candidate lists are thinned
 * either by station, meaning the dot product of a face origin with an axis, or by stable reference
 * string. Opening helpers read instance widths, choose left/right reference pairs, draw styled
 * detail lines whose references are collected, and show a summary dialog that can include a crop
 * note. The methods keep no state of their own; they read static values such as
 * FaceStationDedupTolFt, arq and TargetOpeningTagLayer.
 */
#nullable disable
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
        /// <summary>
        /// Midpoint X of the wall's location line, for example endpoints at X=2 and X=6 give 4; the
        /// wall's location must be a straight Line, because line is dereferenced without a check.
        /// </summary>
        private static double GetCenterlineStation(Wall wall)
        {
            var line = (wall.Location as LocationCurve)?.Curve as Line;
            return (line.GetEndPoint(0).X + line.GetEndPoint(1).X) * 0.5;
        }

        /// <summary>
        /// Same midpoint as GetCenterlineStation, taken on Y, with the same straight-line
        /// requirement.
        /// </summary>
        private static double GetCenterlineStationY(Wall wall)
        {
            var line = (wall.Location as LocationCurve)?.Curve as Line;
            return (line.GetEndPoint(0).Y + line.GetEndPoint(1).Y) * 0.5;
        }
        #region Shared helpers

        // Offset a face-edge Line by `offset`.
        private static Line OffsetEdgeToExterior(Line edge, XYZ offset)
        {
            // Adding the same offset to both endpoints translates the edge without changing its
            // direction or length, so CreateBound gets two distinct points whenever the input edge
            // had them.
            XYZ a = edge.GetEndPoint(0) + offset;
            XYZ b = edge.GetEndPoint(1) + offset;
            return Line.CreateBound(a, b);
        }

        // Dedup by station projected on perp axis, preferring the outer face side.
        // Two faces of the same host at one station are both kept.
        private static List<FaceCandidate> DedupByStationPreferOuter(
            Document doc,
            List<FaceCandidate> candidates,
            XYZ perp,
            XYZ outwardDir,
            List<long> mergedIds,
            List<int> mergedStationsMm,
            List<long> keptIds,
            List<int> keptStationsMm,
            out int mergedIn200mm,
            out int closureGapSkipped)
        {
            // Both out counters are set first so that every return path, including the early empty
            // return, leaves them defined.
            mergedIn200mm = 0;
            closureGapSkipped = 0;

            // A null or empty input, or a missing axis, yields an empty list and leaves the
            // caller's id and station lists untouched.
            if (candidates == null || candidates.Count == 0 || perp == null || outwardDir == null)
                return new List<FaceCandidate>();

            // Sort by station along perp.
            var sorted = candidates
                .Where(c => c != null && c.Reference != null)
                .OrderBy(c => c.Origin.DotProduct(perp))
                .ToList();

            // Because the stations are sorted ascending and i jumps to j after each bucket, every
            // sorted candidate lands in exactly one bucket.
            var buckets = new List<List<FaceCandidate>>();
            int i = 0;
            while (i < sorted.Count)
            {
                var bucket = new List<FaceCandidate> { sorted[i] };
                double s0 = sorted[i].Origin.DotProduct(perp);
                int j = i + 1;
                while (j < sorted.Count)
                {
                    double sj = sorted[j].Origin.DotProduct(perp);
                    // Buckets are anchored on the first station, not chained: with
                    // FaceStationDedupTolFt at 100 mm, faces at 0, 90 and 180 mm form two buckets
                    // ({0, 90} and {180}), because 180 is measured against 0, not against 90.
                    if (Math.Abs(sj - s0) > FaceStationDedupTolFt) break;
                    bucket.Add(sorted[j]);
                    j++;
                }
                buckets.Add(bucket);
                i = j;
            }

            var result = new List<FaceCandidate>();
            foreach (var bucket in buckets)
            {
                // The bucket's lowest station is what gets recorded for a kept single or outer
                // face, even when the outer face is a different bucket member.
                double bucketStation = bucket[0].Origin.DotProduct(perp);
                if (bucket.Count == 1)
                {
                    var single = bucket[0];
                    result.Add(single);
                    if (keptIds != null)
                        keptIds.Add(GalroLiaElementIdCompat.GetValue(single.Reference.ElementId));
                    if (keptStationsMm != null)
                        keptStationsMm.Add((int)Math.Round(bucketStation * 304.8));
                    continue;
                }

                // Pick outermost by dot(origin, outwardDir).
                var outer = bucket[0];
                // The outer face is the one whose origin projects furthest along outwardDir; for
                // example projections of 10.0 and 10.25 pick the second, while the 1e-9 margin
                // lets exact ties keep the earlier, lower-station member.
                double outerCenter = outer.Origin.DotProduct(outwardDir);
                for (int k = 1; k < bucket.Count; k++)
                {
                    double center = bucket[k].Origin.DotProduct(outwardDir);
                    if (center > outerCenter + 1e-9)
                    {
                        outer = bucket[k];
                        outerCenter = center;
                    }
                }

                // Hosts are counted by element id value; a reference with a null ElementId adds
                // nothing to the count.
                var distinctHosts = new HashSet<long>();
                foreach (var c in bucket)
                {
                    if (c.Reference != null && c.Reference.ElementId != null)
                        distinctHosts.Add(GalroLiaElementIdCompat.GetValue(c.Reference.ElementId));
                }

                // Exactly two faces from one host means both sides of one element sit in the
                // bucket, and both are kept at their own stations; with three or more faces, or
                // faces from several hosts, only the outer face survives and the others are
                // recorded as merged.
                if (distinctHosts.Count == 1 && bucket.Count == 2)
                {
                    closureGapSkipped = 0;
                    // Treat both faces as in-span for reference production.
                    foreach (var c in bucket)
                    {
                        result.Add(c);
                        if (keptIds != null)
                            keptIds.Add(GalroLiaElementIdCompat.GetValue(c.Reference.ElementId));
                        if (keptStationsMm != null)
                            keptStationsMm.Add((int)Math.Round(c.Origin.DotProduct(perp) * 304.8));
                    }
                }
                else
                {
                    // The outer face is recorded at the bucket's lowest station, not its own, so
                    // keptStationsMm can differ from the kept face's true station within the
                    // tolerance.
                    result.Add(outer);
                    if (keptIds != null)
                        keptIds.Add(GalroLiaElementIdCompat.GetValue(outer.Reference.ElementId));
                    if (keptStationsMm != null)
                        keptStationsMm.Add((int)Math.Round(bucketStation * 304.8));

                    // Every non-outer member is recorded as merged at its own rounded station, so
                    // the merged lists pair one id with one station per dropped face.
                    foreach (var c in bucket)
                    {
                        if (c == outer) continue;
                        if (mergedIds != null)
                            mergedIds.Add(GalroLiaElementIdCompat.GetValue(c.Reference.ElementId));
                        if (mergedStationsMm != null)
                            mergedStationsMm.Add((int)Math.Round(c.Origin.DotProduct(perp) * 304.8));
                    }
                }
            }

            // The survivors are re-sorted so callers always receive them in ascending station
            // order along perp.
            return result.OrderBy(c => c.Origin.DotProduct(perp)).ToList();
        }

        // Dedupe candidates by stable reference representation.
        private static List<FaceCandidate> DedupByReferenceRepresentation(Document doc, List<FaceCandidate> candidates)
        {
            // The first candidate seen for each key is kept and later duplicates are dropped, so
            // input order decides which duplicate survives.
            var seen = new Dictionary<string, FaceCandidate>();
            foreach (var c in candidates)
            {
                if (c == null || c.Reference == null) continue;
                string key;
                try
                {
                    // The stable representation string identifies the same geometric reference
                    // across separate candidate objects, which makes it the preferred key.
                    key = c.Reference.ConvertToStableRepresentation(doc);
                }
                catch
                {
                    // When the stable string cannot be produced, the key falls back to the element
                    // id plus the origin at six decimals, for example
                    // "123|1.000000|2.500000|0.000000"; two faces of one element sharing an origin
                    // then collapse into one entry.
                    key = GalroLiaElementIdCompat.GetValue(c.Reference.ElementId) + "|" +
                          c.Origin.X.ToString("F6") + "|" + c.Origin.Y.ToString("F6") + "|" + c.Origin.Z.ToString("F6");
                }
                if (!seen.ContainsKey(key))
                    seen[key] = c;
            }
            return seen.Values.ToList();
        }

        // Keeps one candidate per station along perp (within FaceStationDedupTolFt); when stations
        // tie, the candidate whose host wall is longest wins.
        private static List<FaceCandidate> DedupByStationProjection(
            Document doc,
            List<FaceCandidate> candidates,
            XYZ perp)
        {
            // Null or empty input gives an empty list; null entries and entries without a
            // reference are filtered out below.
            if (candidates == null || candidates.Count == 0)
                return new List<FaceCandidate>();

            var sorted = candidates
                .Where(c => c != null && c.Reference != null)
                .OrderBy(c => c.Origin.DotProduct(perp))
                .ToList();

            var kept = new List<FaceCandidate>();
            foreach (var c in sorted)
            {
                // Each candidate is compared in ascending station order against the survivors
                // collected so far.
                double station = c.Origin.DotProduct(perp);
                FaceCandidate existing = null;
                foreach (var k in kept)
                {
                    // Matching is against every station already kept, first hit wins. After a
                    // replacement, the replacement becomes the anchor, so a run of close stations
                    // can drift further than FaceStationDedupTolFt from the first one.
                    if (Math.Abs(k.Origin.DotProduct(perp) - station) <= FaceStationDedupTolFt)
                    {
                        existing = k;
                        break;
                    }
                }

                // A station with no kept neighbour within tolerance starts a new survivor.
                if (existing == null)
                {
                    kept.Add(c);
                }
                else
                {
                    // A clash is settled by host wall length, and the candidate replaces the kept
                    // face only when its wall is strictly longer, for example 12 ft against 10 ft;
                    // equal lengths keep the earlier, lower-station face.
                    double candidateLength = GetHostWallLength(doc, c);
                    double existingLength = GetHostWallLength(doc, existing);
                    if (candidateLength > existingLength)
                    {
                        kept.Remove(existing);
                        kept.Add(c);
                    }
                }
            }

            // The list is not re-sorted, and a replacement is appended at the end, so the returned
            // order can differ from station order.
            return kept;
        }

        // Length of the straight location line of the wall hosting the candidate's reference; 0 otherwise.
        private static double GetHostWallLength(Document doc, FaceCandidate candidate)
        {
            // A missing document or reference, a host that is not a Wall, or a non-straight
            // location all give 0, so such candidates never win a length comparison against a
            // straight wall.
            if (doc == null || candidate?.Reference == null)
                return 0;
            Wall wall = doc.GetElement(candidate.Reference.ElementId) as Wall;
            if (wall == null)
                return 0;
            Line line = (wall.Location as LocationCurve)?.Curve as Line;
            if (line == null)
                return 0;
            return line.Length;
        }
        #endregion

        #region Face-ref scan (uses HostObjectUtils side faces / Options geometry)

        // Finds the first and last side face of a wall along chainDirection (faces aligned within ~18 degrees).
        // Tries HostObjectUtils.GetSideFaces first; falls back to Options geometry scan.
        private static bool TryGetSideFacePair(
            Wall wall,
            XYZ chainDirection,
            out FaceCandidate first,
            out FaceCandidate last,
            out int refsExamined,
            out int geoFacesExamined,
            out string reason)
        {
            // All outputs are cleared first so callers see null faces, zero counts and a null
            // reason unless a path sets them.
            first = null;
            last = null;
            refsExamined = 0;
            geoFacesExamined = 0;
            reason = null;
            if (wall == null || chainDirection == null)
            {
                reason = "null wall or direction";
                return false;
            }

            var candidates = new List<FaceCandidate>();

            // Pass 1: HostObjectUtils (preferred).
            try
            {
                // References from both the exterior and interior shell layers are pooled, and
                // refsExamined counts every reference, including those that fail to build.
                IList<Reference> sideRefsOut = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
                IList<Reference> sideRefsIn = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior);

                if (sideRefsOut != null)
                {
                    foreach (var r in sideRefsOut)
                    {
                        refsExamined++;
                        if (TryBuildPlanarFaceCandidate(wall, r, out var cand))
                        {
                            // The absolute value lets faces whose normals point either way along
                            // the chain pass, so the faces on both sides of the wall qualify.
                            if (Math.Abs(cand.Normal.DotProduct(chainDirection)) > 0.95)
                                candidates.Add(cand);
                        }
                    }
                }
                if (sideRefsIn != null)
                {
                    foreach (var r in sideRefsIn)
                    {
                        refsExamined++;
                        if (TryBuildPlanarFaceCandidate(wall, r, out var cand))
                        {
                            if (Math.Abs(cand.Normal.DotProduct(chainDirection)) > 0.95)
                                candidates.Add(cand);
                        }
                    }
                }
            }
            catch { }

            // Any exception in pass 1 leaves whatever candidates were gathered before it; they are
            // ordered by station so the first and last entries are the extremes along the chain.
            candidates = candidates.OrderBy(c => c.Origin.DotProduct(chainDirection)).ToList();
            if (candidates.Count >= 2)
            {
                first = candidates.First();
                last = candidates.Last();
                // The pair is accepted only if its span exceeds FaceStationDedupTolFt. Otherwise
                // the code falls through to pass 2, even though pass 1 found two or more faces.
                if (Math.Abs(first.Origin.DotProduct(chainDirection) - last.Origin.DotProduct(chainDirection)) > FaceStationDedupTolFt)
                {
                    // With the centerline preference on, the pair collapses onto a single face, so
                    // first and last refer to the same candidate when this returns true.
                    if (FacadeDimeRuntimeContext.PreferCenterlineReferences)
                        SnapPairToCenterlineFace(wall, chainDirection, ref first, ref last);
                    return true;
                }
            }

            // Pass 2: Geometry face scan via Options.
            var geoFaces = GetAlignedPlanarFaces(wall)
                .Where(c => Math.Abs(c.Normal.DotProduct(chainDirection)) > 0.95)
                .OrderBy(c => c.Origin.DotProduct(chainDirection))
                .ToList();
            // geoFacesExamined counts only aligned vertical faces, not every face the geometry
            // scan visited.
            geoFacesExamined = geoFaces.Count;
            if (geoFaces.Count >= 2)
            {
                first = geoFaces.First();
                last = geoFaces.Last();
                if (Math.Abs(first.Origin.DotProduct(chainDirection) - last.Origin.DotProduct(chainDirection)) > FaceStationDedupTolFt)
                {
                    if (FacadeDimeRuntimeContext.PreferCenterlineReferences)
                        SnapPairToCenterlineFace(wall, chainDirection, ref first, ref last);
                    return true;
                }
                // Two or more geometry faces were found, but the extreme pair lies within
                // FaceStationDedupTolFt of each other, so no usable span exists.
                reason = "geometry faces share the same dimension station";
                return false;
            }

            // The reason separates finding nothing from finding too few; for example one pass-1
            // candidate and one geometry face give "fewer than 2 usable side-face references
            // (hostUtilsAligned=1, geoAligned=1)".
            reason = candidates.Count + geoFacesExamined == 0
                ? "no side-face references from HostObjectUtils or geometry"
                : "fewer than 2 usable side-face references (hostUtilsAligned=" + candidates.Count + ", geoAligned=" + geoFacesExamined + ")";
            return false;
        }

        // Collapses the pair onto whichever face lies nearest the wall's location-line midpoint.
        private static void SnapPairToCenterlineFace(Wall wall, XYZ chainDirection, ref FaceCandidate first, ref FaceCandidate last)
        {
            if (wall == null || chainDirection == null || first == null || last == null)
                return;

            // The center station is the location-curve midpoint projected on the chain direction;
            // without a curve, or on an exception, it falls back to the midpoint of the pair's own
            // stations.
            double centerStation;
            try
            {
                LocationCurve lc = wall.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                    centerStation = ((lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) * 0.5).DotProduct(chainDirection);
                else
                    centerStation = 0.5 * (first.Origin.DotProduct(chainDirection) + last.Origin.DotProduct(chainDirection));
            }
            catch
            {
                centerStation = 0.5 * (first.Origin.DotProduct(chainDirection) + last.Origin.DotProduct(chainDirection));
            }

            double firstStation = first.Origin.DotProduct(chainDirection);
            double lastStation = last.Origin.DotProduct(chainDirection);
            // Ties go to first; for example a center of 5.0 with faces at 4.6 and 5.6 picks first,
            // since 0.4 is less than 0.6.
            FaceCandidate nearest = Math.Abs(firstStation - centerStation) <= Math.Abs(lastStation - centerStation) ? first : last;
            first = nearest;
            last = nearest;
        }

        // Build a FaceCandidate from a HostObjectUtils reference.
        private static bool TryBuildPlanarFaceCandidate(Wall wall, Reference reference, out FaceCandidate candidate)
        {
            candidate = null;
            if (wall == null || reference == null) return false;
            try
            {
                // Only planar faces resolved from the reference on this wall qualify; any other
                // geometry, or an exception, returns false.
                PlanarFace pf = wall.GetGeometryObjectFromReference(reference) as PlanarFace;
                if (pf == null) return false;
                XYZ normal = pf.FaceNormal.Normalize();
                // A normal with more than 0.01 of Z is not treated as a side face, which rejects
                // top and bottom faces.
                if (Math.Abs(normal.Z) > 0.01) return false;
                var fc = new FaceCandidate();
                fc.Reference = reference;
                fc.Origin = pf.Origin;
                // The normal is flattened to XY and renormalised so that dot products with
                // horizontal chain directions are not reduced by a small Z component.
                fc.Normal = new XYZ(normal.X, normal.Y, 0).Normalize();
                candidate = fc;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Build a diagnostic tag for a wall.
        // Format: "id=..., type=..., kind=Basic, basic/other, hostUtilsRefs=0, geoFaces=1, reason=..."
        private static string WallDiagTag(Wall wall, int hostUtilsRefs, int geoFaces, string reason)
        {
            // The "?" placeholders remain in the tag whenever the wall type is missing or reading
            // it throws.
            string typeName = "?";
            string kind = "?";
            string typeKind = "?";
            try
            {
                WallType wt = wall.WallType;
                if (wt != null)
                {
                    typeName = wt.Name;
                    kind = wt.Kind.ToString();
                }
                // typeKind is a coarse label: "curtain" for curtain wall types and "basic/other"
                // for every other kind.
                typeKind = (wall.WallType != null && wall.WallType.Kind == WallKind.Curtain) ? "curtain" : "basic/other";
            }
            catch { }
            // wall.Id is read outside the try block, so the wall passed in must be non-null.
            return "id=" + GalroLiaElementIdCompat.GetValue(wall.Id).ToString() +
                   ", type=" + typeName +
                   ", kind=" + kind +
                   ", " + typeKind +
                   ", hostUtilsRefs=" + hostUtilsRefs +
                   ", geoFaces=" + geoFaces +
                   ", reason=" + reason;
        }

        // Fallback: enumerate vertical planar faces from the Solid geometry of the wall.
        private static List<FaceCandidate> GetAlignedPlanarFaces(Wall wall)
        {
            var result = new List<FaceCandidate>();
            // ComputeReferences must be on for faces to carry references usable in dimensions; at
            // Fine detail, faces without a Reference are skipped below.
            Options opt = new Options();
            opt.ComputeReferences = true;
            opt.DetailLevel = ViewDetailLevel.Fine;
            opt.IncludeNonVisibleObjects = false;
            GeometryElement ge = wall.get_Geometry(opt);
            if (ge == null) return result;
            // Only top-level Solid objects are visited; nested geometry instances are not
            // expanded.
            foreach (GeometryObject obj in ge)
            {
                Solid solid = obj as Solid;
                if (solid == null) continue;
                if (solid.Faces.IsEmpty) continue;
                foreach (Face face in solid.Faces)
                {
                    PlanarFace pf = face as PlanarFace;
                    if (pf == null) continue;
                    if (pf.Reference == null) continue;
                    XYZ nrm = pf.FaceNormal.Normalize();
                    if (Math.Abs(nrm.Z) > 0.01) continue; // vertical wall: side faces have normals ⊥ Z
                    var c = new FaceCandidate();
                    c.Reference = pf.Reference;
                    c.Origin = pf.Origin;
                    c.Normal = new XYZ(nrm.X, nrm.Y, 0).Normalize();
                    result.Add(c);
                }
            }
            return result;
        }
        #endregion

        #region Opening-specific helpers

        /// <summary>
        /// Width is read from the type in this order: WINDOW_WIDTH, DOOR_WIDTH, then a parameter
        /// named "Width"; the first double-valued one wins, in Revit internal feet, and 0 means
        /// none was found.
        /// </summary>
        private static double GetFamilyInstanceWidthFeet(FamilyInstance inst)
        {
            FamilySymbol sym = inst.Symbol;
            if (sym == null) return 0;
            Parameter p = sym.get_Parameter(BuiltInParameter.WINDOW_WIDTH);
            if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            p = sym.get_Parameter(BuiltInParameter.DOOR_WIDTH);
            if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            p = sym.LookupParameter("Width");
            if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            return 0;
        }

        private static void TryDumpDimensions(ViewPlan view, string summaryText, bool noOpeningsFound = false, int skippedNonOrthoWalls = 0)
        {
            // For example a summary of "Done." with 3 skipped walls becomes "Done. Non-orthogonal
            // walls skipped: 3.", and the openings and crop notes follow on new lines.
            string dumpSummary = !string.IsNullOrEmpty(summaryText) ? summaryText : "FullStack dimensions completed.";
            if (skippedNonOrthoWalls > 0)
                dumpSummary += " Non-orthogonal walls skipped: " + skippedNonOrthoWalls + ".";
            if (noOpeningsFound)
                dumpSummary += System.Environment.NewLine + "Openings skipped on sides with no openings.";
            string cropLine = TryGetCropNote(view);
            if (!string.IsNullOrEmpty(cropLine))
                dumpSummary += System.Environment.NewLine + cropLine;
            TaskDialog.Show("FullStack Dim V2", dumpSummary);
        }

        private static string TryGetCropNote(ViewPlan view)
        {
            if (!IsCropActive(view))
                return null;
            return "Note: crop/annotation crop may hide some dimensions.";
        }

        /// <summary>
        /// Crop counts as active when the crop box is on, or when the annotation crop parameter
        /// reads 1.
        /// </summary>
        private static bool IsCropActive(ViewPlan view)
        {
            if (view.CropBoxActive)
                return true;
            Parameter p = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
            return p != null && p.AsInteger() == 1;
        }

        // Draws one detail line of length arq centred on `center` (flattened to Z=0) along `longDir`,
        // styles it as an opening tag line and collects its reference.
        private static void CreateOneDetailHatch(Document doc, View view, XYZ center, XYZ longDir, List<Reference> collected, ref int created)
        {
            // The point held in normal is the center flattened to Z=0, so the line is drawn at
            // elevation zero whatever the height of the input point.
            XYZ normal = new XYZ(center.X, center.Y, 0);
            // The line spans arq in total, half on each side of the center, for example arq of 2
            // ft puts the endpoints 1 ft either side along longDir.
            double half = arq * 0.5;
            XYZ p0 = normal - longDir * half;
            XYZ p1 = normal + longDir * half;
            Line line = Line.CreateBound(p0, p1);
            DetailCurve dc = doc.Create.NewDetailCurve(view, line);
            // The reference is collected and created is incremented only when the new curve
            // exposes a geometry reference, so the count matches the collected references.
            if (dc?.GeometryCurve != null && dc.GeometryCurve.Reference != null)
            {
                TargetOpeningDimensionLineTag(doc, dc);
                collected.Add(dc.GeometryCurve.Reference);
                created++;
            }
        }

        private static void TargetOpeningDimensionLineTag(Document doc, DetailCurve dc)
        {
            // The style lookup scans every graphics style in the document on each call.
            GraphicsStyle dimGs = GetOpeningLineGraphicsStyle(doc);
            if (dimGs == null || dc == null) return;
            CurveElement ce = dc as CurveElement;
            if (ce == null) return;
            try
            {
                // If assigning the line style fails, the exception is ignored and the curve keeps
                // its default style.
                ce.LineStyle = dimGs;
            }
            catch { }
        }

        private static GraphicsStyle GetOpeningLineGraphicsStyle(Document doc)
        {
            var styles = new FilteredElementCollector(doc)
                .OfClass(typeof(GraphicsStyle))
                .Cast<GraphicsStyle>()
                .Where(gs => gs != null && gs.GraphicsStyleCategory != null)
                .ToList();
            // An exact category-name match with TargetOpeningTagLayer is preferred, and the
            // fallback is any category whose name contains "AI_OpeningTag".
            var gs = styles.FirstOrDefault(g => g.GraphicsStyleCategory != null && g.GraphicsStyleCategory.Name == TargetOpeningTagLayer);
            if (gs != null) return gs;
            return styles.FirstOrDefault(g => g.GraphicsStyleCategory != null && g.GraphicsStyleCategory.Name.Contains("AI_OpeningTag"));
        }

        private static bool TryGetTwoSideRefsFromInstance(FamilyInstance inst, XYZ chainDir, out Reference leftRef, out Reference rightRef)
        {
            leftRef = null;
            rightRef = null;
            // The attempts run in order: the Left and Right references, then the widest
            // strong-reference pair, then the widest weak-reference pair, and the first success
            // wins; each attempt overwrites the out values.
            Reference ref0 = TryGetFamilyInstanceRef(inst, FamilyInstanceReferenceType.Left);
            Reference ref2 = TryGetFamilyInstanceRef(inst, FamilyInstanceReferenceType.Right);
            if (TryResolvePairAlongDirection(ref0, ref2, chainDir, out leftRef, out rightRef))
                return true;

            if (TryResolveRefPairFromInstanceList(inst, FamilyInstanceReferenceType.StrongReference, chainDir, out leftRef, out rightRef))
                return true;

            if (TryResolveRefPairFromInstanceList(inst, FamilyInstanceReferenceType.WeakReference, chainDir, out leftRef, out rightRef))
                return true;

            return false;
        }

        private static Reference TryGetFamilyInstanceRef(FamilyInstance inst, FamilyInstanceReferenceType t)
        {
            IList<Reference> rs;
            try
            {
                rs = inst.GetReferences(t);
            }
            catch
            {
                return null;
            }
            if (rs == null || rs.Count == 0) return null;
            // Only the first reference of the requested type is used, and failures or empty lists
            // give null.
            return rs[0];
        }

        private static bool TryResolveRefPairFromInstanceList(
            FamilyInstance inst, FamilyInstanceReferenceType t, XYZ chainDir,
            out Reference leftRef, out Reference rightRef)
        {
            leftRef = null;
            rightRef = null;
            IList<Reference> rs;
            try
            {
                rs = inst.GetReferences(t);
            }
            catch
            {
                return false;
            }
            if (rs == null || rs.Count < 2)
                return false;
            // Every pair is tried and the widest span along chainDir is kept; because the
            // comparison is strict, zero-width spans are never chosen, and for references at
            // stations 0, 1.5 and 3 the pair at 0 and 3 wins.
            double maxInSpan = 0;
            Reference bestLo = null, bestHi = null;
            for (int i = 0; i < rs.Count; i++)
            {
                for (int j = i + 1; j < rs.Count; j++)
                {
                    var a = rs[i];
                    var b = rs[j];
                    if (!TryResolvePairAlongDirection(a, b, chainDir, out var lo, out var hi))
                        continue;
                    double span = Math.Abs(GetRefOrigin(hi).DotProduct(chainDir) - GetRefOrigin(lo).DotProduct(chainDir));
                    if (span > maxInSpan)
                    {
                        maxInSpan = span;
                        bestLo = lo;
                        bestHi = hi;
                    }
                }
            }
            if (bestLo == null || bestHi == null) return false;
            leftRef = bestLo;
            rightRef = bestHi;
            return true;
        }

        #endregion
    }
}
