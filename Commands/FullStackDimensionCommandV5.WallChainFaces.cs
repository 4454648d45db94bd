/*
 * Turns the planar faces of walls and curtain mullions into stations, each the dot product of a
 * vertical boundary edge's midpoint with a horizontal station axis. It uses these to build an
 * ordered, de-duplicated chain of wall end faces for a dimension string, and checks measured door,
 * window and curtain reference pairs against approximate positions. TryBuildWallChainFacesV5 calls
 * CollectVerticalStationFacesV5, which calls TryGetVerticalBoundaryEdgeStationV5.
 * FilterOpeningOriginWallChainFacesV5 and the audit loggers use
 * IsOpeningOriginWallChainReferenceV5 to spot references that come from openings or curtain parts.
 * The three loggers append text sections to a StringBuilder the caller supplies, and skip all
 * output when it is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitAIPlugin.Services;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        /// <summary>
        /// Searches every planar, near-vertical face of the mullion's solids. For each face it asks
        /// for the vertical edge nearest targetStation, drops the face if that edge is farther than
        /// CurtainExactStationTolFt, and keeps the face with the smallest gap. Returns false when
        /// the mullion has no geometry or no face is within tolerance. In that case reference and
        /// midpoint stay null and station stays 0.
        /// </summary>
        private static bool TryGetOuterMullionFaceStationV5(Document doc, ViewPlan plan, Mullion mullion, XYZ stationAxis, double targetStation, out Reference reference, out double station, out XYZ midpoint)
        {
            reference = null;
            station = 0;
            midpoint = null;

            Options opts = CreateReferenceGeometryOptions();
            GeometryElement geom = null;
            // If reading geometry throws, the mullion is treated as having none and the method
            // returns false.
            try { geom = mullion.get_Geometry(opts); } catch { geom = null; }
            if (geom == null) return false;

            List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
            // Gathers nested solids together with the transform that has built up on the way down,
            // so face data can be mapped into model coordinates below.
            CollectSolidsRecursiveV5(geom, Transform.Identity, solids, new HashSet<long>());

            double best = double.MaxValue;

            for (int i = 0; i < solids.Count; i++)
            {
                Solid s = solids[i].Item1;
                // A null transform is treated as identity, so edges and normals are still read in
                // one frame.
                Transform tr = solids[i].Item2 ?? Transform.Identity;
                if (s.Faces == null) continue;

                foreach (var obj in s.Faces)
                {
                    PlanarFace pf = obj as PlanarFace;
                    if (pf == null) continue;

                    Reference face = null;
                    // A face with no reference cannot anchor a dimension, so it is skipped.
                    try { face = pf.Reference; } catch { face = null; }
                    if (face == null) continue;

                    XYZ normal = pf.FaceNormal;
                    // Maps the normal into model coordinates. If mapping fails, the local normal
                    // is used as is.
                    try { normal = tr.OfVector(normal); } catch { }

                    // Only vertical faces can produce curtain outer station edges.
                    if (Math.Abs(normal.Z) > 0.30) continue;

                    double st;
                    XYZ mid;
                    double edgeLen;

                    if (!TryGetVerticalBoundaryEdgeStationV5(pf, tr, stationAxis, targetStation, out st, out mid, out edgeLen))
                        continue;

                    double stDiff = Math.Abs(st - targetStation);
                    // Drops this face when even its nearest vertical edge is outside the curtain
                    // station tolerance.
                    if (stDiff > CurtainExactStationTolFt) continue;

                    // Strict less-than, so when two faces tie the one found first stays.
                    if (stDiff < best)
                    {
                        best = stDiff;
                        reference = face;
                        station = st;
                        midpoint = FlattenV5(mid);
                    }
                }
            }

            return reference != null;
        }

        /// <summary>
        /// Returns the wall's reference-bearing planar faces that are near-vertical and whose
        /// horizontal normal lies along the station axis. These are end faces; long side faces are
        /// left out. Each candidate's station comes from its vertical edge nearest station 0.
        /// Returns an empty list, never null, when geometry cannot be read. The doc and plan
        /// arguments are not read.
        /// </summary>
        private static List<FaceCandidateV5> CollectVerticalStationFacesV5(
            Document doc,
            ViewPlan plan,
            Wall wall,
            XYZ stationAxis)
        {
            List<FaceCandidateV5> faces = new List<FaceCandidateV5>();

            Options opts = CreateReferenceGeometryOptions();
            GeometryElement geom = null;
            try { geom = wall.get_Geometry(opts); } catch { geom = null; }
            if (geom == null) return faces;

            List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
            CollectSolidsRecursiveV5(geom, Transform.Identity, solids, new HashSet<long>());

            for (int i = 0; i < solids.Count; i++)
            {
                Solid s = solids[i].Item1;
                Transform tr = solids[i].Item2 ?? Transform.Identity;
                if (s.Faces == null) continue;

                foreach (var obj in s.Faces)
                {
                    PlanarFace pf = obj as PlanarFace;
                    if (pf == null) continue;

                    Reference face = null;
                    try { face = pf.Reference; } catch { face = null; }
                    if (face == null) continue;

                    XYZ normal = pf.FaceNormal;
                    try { normal = tr.OfVector(normal); } catch { }

                    // Must be vertical-ish
                    if (Math.Abs(normal.Z) > 0.30) continue;

                    // Must face along the station axis; reject side long faces
                    XYZ horiz = new XYZ(normal.X, normal.Y, 0);
                    // Guards against normalizing a zero-length vector.
                    if (horiz.GetLength() < 1e-9) continue;
                    horiz = horiz.Normalize();

                    // The absolute dot product lets both ends pass: a face whose normal points
                    // along +axis gives 1 and one pointing along −axis gives −1. A side face
                    // perpendicular to the axis gives 0 and is rejected.
                    if (Math.Abs(horiz.DotProduct(stationAxis)) < WallEndFaceNormalDotMin) continue;

                    double st;
                    XYZ mid;
                    double edgeLen;
                    // The vertical edges of a face square to the axis share one station, so a
                    // target of 0 only matters for slanted faces, where it picks the edge with the
                    // smallest absolute station.
                    if (!TryGetVerticalBoundaryEdgeStationV5(pf, tr, stationAxis, 0.0, out st, out mid, out edgeLen))
                        continue;

                    double area = 0;
                    // A face whose area cannot be read is recorded with area 0.
                    try { area = pf.Area; } catch { area = 0; }

                    faces.Add(new FaceCandidateV5
                    {
                        Face = pf,
                        Transform = tr,
                        Reference = face,
                        Station = st,
                        Area = area
                    });
                }
            }

            return faces;
        }

        /// <summary>
        /// Writes a measured pair into c in ascending station order, so start is never greater than
        /// end whatever order the caller passes. Marks it exact, records the method name, and
        /// clears DiagnosticNote, UsesFallbackReference and UsedMarkerFallback.
        /// </summary>
        private static void AssignExactPairV5(OpeningCandidateV5 c, Reference a, Reference b, double stationA, double stationB, XYZ pointA, XYZ pointB, string method)
        {
            // When the stations are equal, a stays the start reference.
            if (stationA <= stationB)
            {
                c.StartReference = a; c.EndReference = b;
                c.StartStation = stationA; c.EndStation = stationB;
                c.StartPoint = pointA; c.EndPoint = pointB;
            }
            else
            {
                c.StartReference = b; c.EndReference = a;
                c.StartStation = stationB; c.EndStation = stationA;
                c.StartPoint = pointB; c.EndPoint = pointA;
            }

            c.HasReferences = true;
            c.ReferenceMethod = method;

            c.DiagnosticNote = null;
            c.UsesFallbackReference = false;
            c.UsedMarkerFallback = false;
        }

        /// <summary>
        /// Accepts a measured door or window pair only if all of these hold. Both references
        /// resolve to different, non-empty stable strings. The measured width exceeds
        /// MinOpeningWidthFt. Each measured end lies within DoorExactStationTolFt of the matching
        /// approximate end. The width is no more than approxWidth plus
        /// DoorExactWidthOverApproxTolFt. A narrower width is limited only by the end tolerances.
        /// Example: approx ends 10 and 13, approxWidth 3, stations 13.02 and 10.01. These give ends
        /// 10.01 and 13.02 and width 3.01, which pass if each tolerance is at least 0.02 and the
        /// allowance at least 0.01.
        /// </summary>
        private static bool ValidateDoorWindowPairV5(
            Document doc,
            Reference a,
            Reference b,
            double stationA,
            double stationB,
            double approxStart,
            double approxEnd,
            double approxWidth)
        {
            if (a == null || b == null) return false;

            string sa = StableRefV5(doc, a);
            string sb = StableRefV5(doc, b);
            if (string.IsNullOrEmpty(sa) || string.IsNullOrEmpty(sb)) return false;
            // Equal stable strings mean both references name the same face, which cannot bound an
            // opening.
            if (string.Equals(sa, sb, StringComparison.Ordinal)) return false;

            // Min and Max make the check the same whatever order the stations are passed in.
            double exactStart = Math.Min(stationA, stationB);
            double exactEnd = Math.Max(stationA, stationB);
            double exactWidth = exactEnd - exactStart;

            if (exactWidth <= MinOpeningWidthFt) return false;
            if (Math.Abs(exactStart - Math.Min(approxStart, approxEnd)) > DoorExactStationTolFt) return false;
            if (Math.Abs(exactEnd - Math.Max(approxStart, approxEnd)) > DoorExactStationTolFt) return false;
            if (exactWidth > approxWidth + DoorExactWidthOverApproxTolFt) return false;

            return true;
        }
        /// <summary>
        /// Same shape as the door and window check, but with curtain tolerances. The width is
        /// compared in both directions against the span of the approximate ends, so a measured
        /// width too far below it fails too.
        /// </summary>
        private static bool ValidateCurtainPairV5(
            Document doc,
            Reference a,
            Reference b,
            double stationA,
            double stationB,
            double approxStart,
            double approxEnd)
        {
            if (a == null || b == null) return false;

            string sa = StableRefV5(doc, a);
            string sb = StableRefV5(doc, b);
            if (string.IsNullOrEmpty(sa) || string.IsNullOrEmpty(sb)) return false;
            if (string.Equals(sa, sb, StringComparison.Ordinal)) return false;

            double exactStart = Math.Min(stationA, stationB);
            double exactEnd = Math.Max(stationA, stationB);
            double exactW = exactEnd - exactStart;
            double approxW = Math.Abs(approxEnd - approxStart);

            if (exactW <= MinOpeningWidthFt) return false;
            if (Math.Abs(exactStart - Math.Min(approxStart, approxEnd)) > CurtainExactStationTolFt) return false;
            if (Math.Abs(exactEnd - Math.Max(approxStart, approxEnd)) > CurtainExactStationTolFt) return false;
            if (Math.Abs(exactW - approxW) > CurtainExactWidthDiffTolFt) return false;

            return true;
        }

        /// <summary>
        /// Walks every edge loop of the face. It keeps straight edges at least
        /// VerticalEdgeMinLengthFt long whose model-space direction is within VerticalEdgeDotMin of
        /// vertical, and returns the one whose midpoint station is nearest targetStation. Arcs and
        /// other curves are skipped. Example: axis (1,0,0), vertical edges with midpoints at x=4
        /// and x=7, target 6.5. The gaps are 2.5 and 0.5, so station 7 is returned with that edge's
        /// midpoint and length.
        /// </summary>
        private static bool TryGetVerticalBoundaryEdgeStationV5(
            PlanarFace face,
            Transform geometryTransform,
            XYZ stationAxis,
            double targetStation,
            out double station,
            out XYZ midpoint,
            out double edgeLength)
        {
            station = 0;
            midpoint = null;
            edgeLength = 0;

            // With no face or axis there is nothing to measure; the outputs stay at 0, null and 0.
            if (face == null || stationAxis == null) return false;

            Transform tr = geometryTransform ?? Transform.Identity;
            IList<CurveLoop> loops = null;

            try { loops = face.GetEdgesAsCurveLoops(); } catch { loops = null; }
            if (loops == null || loops.Count == 0) return false;

            double best = double.MaxValue;
            bool found = false;

            foreach (CurveLoop loop in loops)
            {
                if (loop == null) continue;

                foreach (Curve curve in loop)
                {
                    Line ln = curve as Line;
                    if (ln == null) continue;

                    XYZ pA = tr.OfPoint(ln.GetEndPoint(0));
                    XYZ pB = tr.OfPoint(ln.GetEndPoint(1));
                    XYZ d = pB - pA;
                    double len = d.GetLength();

                    if (len < VerticalEdgeMinLengthFt) continue;
                    // The absolute value accepts edges pointing down as well as up.
                    if (Math.Abs(d.Normalize().DotProduct(XYZ.BasisZ)) < VerticalEdgeDotMin) continue;

                    XYZ mid = (pA + pB) * 0.5;
                    double st = mid.DotProduct(stationAxis);
                    double diff = Math.Abs(st - targetStation);

                    // The first edge that qualifies is always taken. After that only a strictly
                    // closer one replaces it, so on a tie the earlier edge stays.
                    if (!found || diff < best)
                    {
                        found = true;
                        best = diff;
                        station = st;
                        midpoint = mid;
                        edgeLength = len;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// For each wall, takes the end-face candidates with the lowest and highest station as its
        /// two ends. Each is measured again at its own station; if that fails, the face's stored
        /// station and its flattened origin are used. All ends are then de-duplicated by key, with
        /// the first seen kept, and sorted by ascending station. chainFaces is never null, even on
        /// failure.
        /// </summary>
        private static bool TryBuildWallChainFacesV5(Document doc, ViewPlan plan, List<Wall> selectedWalls, XYZ stationAxis, out List<WallChainFaceV5> chainFaces, out string failureReason)
        {
            chainFaces = new List<WallChainFaceV5>(); failureReason = null;
            List<WallChainFaceV5> all = new List<WallChainFaceV5>();
            foreach (Wall w in selectedWalls)
            {
                List<FaceCandidateV5> vf = CollectVerticalStationFacesV5(doc, plan, w, stationAxis);
                // A single wall with fewer than two end faces fails the whole chain, not just that
                // wall.
                if (vf.Count < 2) { failureReason = "Could not find two valid end faces for one of the selected walls."; return false; }
                List<FaceCandidateV5> os = vf.OrderBy(q => q.Station).ToList();
                // Faces between the lowest and highest station are dropped, so each wall gives
                // exactly two ends.
                FaceCandidateV5 eface = os.First(), lface = os.Last();
                double est, lst; XYZ emid, lmid; double edl;
                if (!TryGetVerticalBoundaryEdgeStationV5(eface.Face, eface.Transform, stationAxis, eface.Station, out est, out emid, out edl)) { est = eface.Station; emid = FlattenV5(eface.Face.Origin); }
                double ldl;
                if (!TryGetVerticalBoundaryEdgeStationV5(lface.Face, lface.Transform, stationAxis, lface.Station, out lst, out lmid, out ldl)) { lst = lface.Station; lmid = FlattenV5(lface.Face.Origin); }
                all.Add(new WallChainFaceV5 { Reference = eface.Reference, Point = FlattenV5(emid), Station = est });
                all.Add(new WallChainFaceV5 { Reference = lface.Reference, Point = FlattenV5(lmid), Station = lst });
            }
            Dictionary<string, WallChainFaceV5> dedup = new Dictionary<string, WallChainFaceV5>();
            foreach (WallChainFaceV5 f in all)
            {
                if (f == null || f.Reference == null) continue;
                string key = StableRefV5(doc, f.Reference);
                // When no stable string exists, the key falls back to element id plus station to
                // four decimals, e.g. element 123456 at 12.5 ft gives "123456|12.5000".
                if (string.IsNullOrEmpty(key)) key = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(f.Reference.ElementId) + "|" + f.Station.ToString("F4");
                // Walls are processed in list order, so when two walls give the same key, the face
                // from the earlier wall is kept.
                if (!dedup.ContainsKey(key)) dedup[key] = f;
            }
            chainFaces = dedup.Values.OrderBy(z => z.Station).ToList();
            // Duplicates can shrink the list below two even when every wall had two ends.
            if (chainFaces.Count < 2) { failureReason = "Need at least 2 distinct wall faces."; return false; }
            return true;
        }

        /// <summary>
        /// Drops faces whose referenced element counts as opening-origin and reports how many were
        /// dropped. Null entries or entries with null references are dropped without being counted.
        /// The rest is returned sorted by station; null input gives an empty list.
        /// </summary>
        private static List<WallChainFaceV5> FilterOpeningOriginWallChainFacesV5(Document doc, List<WallChainFaceV5> faces, out int openingOriginRejected)
        {
            openingOriginRejected = 0; List<WallChainFaceV5> result = new List<WallChainFaceV5>();
            if (faces == null) return result;
            foreach (WallChainFaceV5 f in faces)
            {
                if (f == null || f.Reference == null) continue;
                if (IsOpeningOriginWallChainReferenceV5(doc, f.Reference)) openingOriginRejected++;
                else result.Add(f);
            }
            return result.OrderBy(z => z.Station).ToList();
        }

        /// <summary>
        /// Returns true for detail curves and lines, door and window family instances, and elements
        /// in the curtain mullion or curtain panel categories. A curtain-kind wall returns false
        /// before the category test. Ordinary walls fall through to false.
        /// </summary>
        private static bool IsOpeningOriginWallChainReferenceV5(Document doc, Reference reference)
        {
            if (doc == null || reference == null || reference.ElementId == null) return false;
            Element source = doc.GetElement(reference.ElementId); if (source == null) return false;
            if (source is DetailCurve || source is DetailLine) return true;
            FamilyInstance fi = source as FamilyInstance;
            if (fi != null && fi.Category != null)
            {
                // Category ids are turned into long values via GalroLiaElementIdCompat.GetValue so
                // they can be compared with the BuiltInCategory enum values.
                long c = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(fi.Category.Id);
                if (c == (long)BuiltInCategory.OST_Doors || c == (long)BuiltInCategory.OST_Windows) return true;
            }
            Wall wall = source as Wall;
            if (wall != null && wall.WallType != null && wall.WallType.Kind == WallKind.Curtain) return false;
            if (source.Category != null)
            {
                long c = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(source.Category.Id);
                if (c == (long)BuiltInCategory.OST_CurtainWallMullions || c == (long)BuiltInCategory.OST_CurtainWallPanels) return true;
            }
            return false;
        }

        /// <summary>
        /// Writes a summary section: input wall ids, the element ids of the final chain faces,
        /// their stations in millimetres to one decimal, and the count of opening-origin faces
        /// rejected.
        /// </summary>
        private static void LogExactStableWallToWallPlanV5(Document doc, string sideName, IList<Wall> chainWalls, List<WallChainFaceV5> faces, int openingOriginRejected, StringBuilder log)
        {
            if (log == null) return;
            List<long> inputWallIds = (chainWalls ?? new List<Wall>()).Where(delegate(Wall w) { return w != null; }).Select(delegate(Wall w) { return RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(w.Id); }).ToList();
            List<long> ids = new List<long>(); List<string> stations = new List<string>(); List<string> stable = new List<string>();
            // Null faces are skipped here, but stableReferenceCount counts every entry. The two
            // counts can therefore differ when the list holds nulls.
            if (faces != null) foreach (WallChainFaceV5 f in faces) { if (f != null && f.Reference != null) { ids.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(f.Reference.ElementId)); stations.Add(FtToMmV5(f.Station).ToString("0.#")); stable.Add(StableRefV5(doc, f.Reference) ?? string.Empty); } }
            log.AppendLine(); log.AppendLine("EXACT STABLE WALL-TO-WALL RESTORATION"); log.AppendLine("-------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("stableSourceFile=Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs");
            log.AppendLine("stableEntryMethod=TryBuildWallChainFacesV5");
            log.AppendLine("stableHelperMethods=CollectVerticalStationFacesV5,TryGetVerticalBoundaryEdgeStationV5,StableRefV5,FilterOpeningOriginWallChainFacesV5,OrderBy(Station),Dictionary dedupe");
            log.AppendLine("originalInputWallIds=" + string.Join<long>(",", inputWallIds));
            log.AppendLine("stableReferenceCount=" + (faces != null ? faces.Count : 0).ToString());
            log.AppendLine("stableReferenceElementIds=" + string.Join<long>(",", ids));
            log.AppendLine("stableReferenceStationsMm=" + string.Join(",", stations));
            log.AppendLine("openingOriginReferenceCount=" + openingOriginRejected.ToString());
            log.AppendLine("experimentalReferenceCount=0");
            log.AppendLine("hybridReferenceCount=0");
            log.AppendLine("experimentalWallChainReferencesAdded=0");
            log.AppendLine("completeFacadeHybridReferencesAdded=0");
            log.AppendLine("openingOriginReferenceCount=" + openingOriginRejected.ToString());
        }

        /// <summary>
        /// Groups the final chain faces by element id. Then for each non-null input wall it writes
        /// one section: how many raw end-face candidates the wall has, how many final faces carry
        /// its id, their stations and their stable strings. CollectVerticalStationFacesV5 runs
        /// again for each wall, so geometry is read a second time. Example: a wall with three
        /// usable faces, two of them in the final list, logs usableFaceCount=3 and
        /// referenceCountAdded=2.
        /// </summary>
        private static void LogStableWallReferenceExtractionAuditV5(Document doc, ViewPlan plan, string sideName, IList<Wall> inputWalls, XYZ stationAxis, List<WallChainFaceV5> faces, StringBuilder log)
        {
            if (log == null) return;
            HashSet<long> acceptedIds = new HashSet<long>();
            Dictionary<long, List<string>> stationsById = new Dictionary<long, List<string>>();
            Dictionary<long, List<string>> repsById = new Dictionary<long, List<string>>();
            if (faces != null) foreach (WallChainFaceV5 f in faces) { if (f != null && f.Reference != null && f.Reference.ElementId != null) {
                long id = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(f.Reference.ElementId); acceptedIds.Add(id);
                if (!stationsById.ContainsKey(id)) stationsById[id] = new List<string>(); if (!repsById.ContainsKey(id)) repsById[id] = new List<string>();
                stationsById[id].Add(FtToMmV5(f.Station).ToString("0.#"));
                repsById[id].Add(StableRefV5(doc, f.Reference) ?? string.Empty); }}
            foreach (Wall w in inputWalls ?? new List<Wall>()) { if (w != null) {
                long id = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(w.Id);
                List<FaceCandidateV5> rawFaces = CollectVerticalStationFacesV5(doc, plan, w, stationAxis);
                int usable = rawFaces != null ? rawFaces.Count : 0;
                // acceptedIds and stationsById are filled together, so this is simply the number
                // of final faces whose element id equals this wall's id.
                int references = acceptedIds.Contains(id) ? (stationsById.ContainsKey(id) ? stationsById[id].Count : 0) : 0;
                log.AppendLine(); log.AppendLine("STABLE WALL REFERENCE EXTRACTION"); log.AppendLine("--------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("wallId=" + id.ToString());
                log.AppendLine("acceptedIntoInput=yes");
                log.AppendLine("usableFaceCount=" + usable.ToString());
                log.AppendLine("referenceCountAdded=" + references.ToString());
                log.AppendLine("referenceStationsMm=" + (stationsById.ContainsKey(id) ? string.Join(",", stationsById[id]) : string.Empty));
                log.AppendLine("stableRepresentations=" + (repsById.ContainsKey(id) ? string.Join(";", repsById[id]) : string.Empty));
                // Zero references with fewer than two usable faces points to geometry. Zero
                // references with two or more usable faces means the faces existed but did not
                // survive into the final list.
                log.AppendLine("failureReason=" + (references == 0 && usable < 2 ? "fewer than 2 usable vertical station faces" : references == 0 ? "faces present but deduplicated/coincident" : string.Empty));
            }}
        }

        /// <summary>
        /// Reads the created dimension back from the document and lists the element ids of its
        /// references. It counts how many are opening-origin and lists input walls whose id is
        /// missing. The audit passes only if the dimension exists, has at least two references and
        /// has no opening-origin references; missing walls alone do not fail it.
        /// </summary>
        private static void LogActualCompleteStableWallChainV5(Document doc, string sideName, ElementId dimensionId, IList<Wall> inputWalls, List<WallChainFaceV5> planned, StringBuilder log)
        {
            if (log == null) return;
            List<long> stableInputWallIds = (inputWalls ?? new List<Wall>()).Where(delegate(Wall w) { return w != null; }).Select(delegate(Wall w) { return RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(w.Id); }).ToList();
            int plannedReferenceCount = planned != null ? planned.Count : 0;
            Dimension dimension = null;
            // A null or invalid id leaves dimension null, so the audit reports "dimension
            // incomplete".
            if (doc != null && dimensionId != null && dimensionId != ElementId.InvalidElementId) dimension = doc.GetElement(dimensionId) as Dimension;
            List<long> actual = new List<long>(); int openingOriginCount = 0; int actualRefCount = 0;
            // actualRefCount counts every slot, but only references with an element id enter the
            // id list and the opening-origin count.
            if (dimension != null && dimension.References != null) { actualRefCount = dimension.References.Size; for (int i = 0; i < dimension.References.Size; i++) { Reference r = dimension.References[i]; if (r != null && r.ElementId != null) { actual.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId)); if (IsOpeningOriginWallChainReferenceV5(doc, r)) openingOriginCount++; } } }
            HashSet<long> actualSet = new HashSet<long>(actual); List<long> missing = stableInputWallIds.Where(delegate(long id) { return !actualSet.Contains(id); }).ToList();
            bool completePassed = dimension != null && actualRefCount >= 2 && openingOriginCount == 0;
            log.AppendLine(); log.AppendLine("ACTUAL COMPLETE STABLE WALL CHAIN"); log.AppendLine("---------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // A null dimension id is logged as 0.
            log.AppendLine("dimensionId=" + (dimensionId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dimensionId).ToString() : "0"));
            log.AppendLine("stableInputWallCount=" + stableInputWallIds.Count.ToString());
            log.AppendLine("plannedReferenceCount=" + plannedReferenceCount.ToString());
            log.AppendLine("actualReferenceCount=" + actualRefCount.ToString());
            log.AppendLine("stableInputWallIds=" + string.Join<long>(",", stableInputWallIds));
            log.AppendLine("actualReferenceElementIds=" + string.Join<long>(",", actual));
            log.AppendLine("inputWallsMissingFromActualDimension=" + string.Join<long>(",", missing));
            log.AppendLine("openingOriginReferenceCount=" + openingOriginCount.ToString());
            log.AppendLine("experimentalReferenceCount=0");
            log.AppendLine("auditPassed=" + (completePassed ? "yes" : "no"));
            // When both problems apply, opening-origin references are reported ahead of an
            // incomplete dimension.
            log.AppendLine("failureReason=" + (completePassed ? string.Empty : (openingOriginCount > 0 ? "opening-origin references present" : "dimension incomplete")));
            log.AppendLine("note=shared coincident faces may omit a wall id after semantic dedupe");
        }
    }
}
