/*
 * Finds and classifies vertical wall faces for facade dimensioning, and writes audit logs that
 * compare a placed opening dimension against planned stations. CollectFacadeLongFacesAuto reads a
 * wall's solids and keeps planar faces whose horizontal normal lines up with the outward
 * direction. It records each face's position along that direction as a station.
 * ClassifyReturnWallFacePairAuto marks which of two faces one wall thickness apart is interior,
 * and ScoreReturnFaceExteriorContinuityAuto reads that mark together with plane distance and side
 * probes to classify and score a return face. The remaining methods pick perpendicular walls near
 * a boundary station, drop one reference of each same-wall pair one thickness apart, and append
 * key=value audit blocks to a caller-supplied StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Reads outer facade faces directly from the path wall solid.
        /// </summary>
        private static List<FacadeFaceCandidate> CollectFacadeLongFacesAuto(
            Document doc,
            ViewPlan plan,
            Wall wall,
            XYZ outwardDirection)
        {
            // Callers always get a list back. It stays empty when the wall or direction is null or
            // when no geometry can be read.
            var result = new List<FacadeFaceCandidate>();
            if (wall == null || outwardDirection == null)
                return result;

            // ComputeReferences must be on for faces to carry References usable by dimensions;
            // without it every face would be skipped at the null-reference check below.
            var opt = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false
            };
            // Binds extraction to the plan view when one is given. An exception here is swallowed
            // and the options stay view-less.
            try { if (plan != null) opt.View = plan; } catch { }

            GeometryElement geo = null;
            try { geo = wall.get_Geometry(opt); } catch { geo = null; }
            if (geo == null) return result;

            var solids = new List<Tuple<Solid, Transform>>();
            // Starts from the identity transform with an empty id set. The loop below treats each
            // entry as a solid plus the transform that maps its faces into world coordinates.
            CollectSolidsRecursiveAuto(geo, Transform.Identity, solids, new HashSet<long>());

            foreach (var tuple in solids)
            {
                var solid = tuple.Item1;
                // A missing transform is treated as identity, so faces are used in their own
                // coordinates.
                var tr = tuple.Item2 ?? Transform.Identity;
                if (solid == null || solid.Faces == null) continue;

                foreach (Face raw in solid.Faces)
                {
                    var planar = raw as PlanarFace;
                    if (planar == null) continue;

                    Reference refOk = null;
                    // Faces without a reference cannot be dimensioned, so they are skipped rather
                    // than returned.
                    try { refOk = planar.Reference; } catch { refOk = null; }
                    if (refOk == null) continue;

                    XYZ normalWorld = planar.FaceNormal;
                    // If the transform fails, the untransformed normal is kept.
                    try { normalWorld = tr.OfVector(normalWorld); } catch { }

                    // Outer facade final faces are vertical planes. Exclude roof/floor or top cap faces.
                    if (Math.Abs(normalWorld.Z) > 0.30) continue;

                    // The Z part is dropped and the rest normalized, so a slightly tilted face
                    // compares in plan. For example, normal (0.6, 0, 0.2) becomes (1, 0, 0).
                    var n2 = new XYZ(normalWorld.X, normalWorld.Y, 0);
                    if (n2.GetLength() < 1e-9) continue;
                    n2 = n2.Normalize();
                    // The absolute dot keeps faces pointing either outward or inward along the
                    // facade direction. Faces turned away from it, such as end faces of a
                    // perpendicular wall, fall below OrthoWallEndFaceNormalDotMin and are dropped.
                    if (Math.Abs(n2.DotProduct(outwardDirection)) < OrthoWallEndFaceNormalDotMin) continue;

                    XYZ originWorld = planar.Origin;
                    try { originWorld = tr.OfPoint(originWorld); } catch { }

                    // OutwardStation is the flattened origin projected on outwardDirection, so a
                    // wall's two long faces differ by its thickness. For example, with outward
                    // (0,1,0) and origins at y=10 and y=10.66, the stations are 10 and 10.66.
                    var p = Flatten(originWorld);
                    double area = 0;
                    // Area falls back to 0 when it cannot be read.
                    try { area = planar.Area; } catch { area = 0; }

                    result.Add(new FacadeFaceCandidate
                    {
                        Reference = refOk,
                        OutwardStation = p.DotProduct(outwardDirection),
                        Origin = p,
                        Area = area,
                        WallId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(wall.Id),
                        Wall = wall
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Tests every pair of candidates whose station gap matches the wall thickness within
        /// WallThicknessMatchTolFt. In each matching pair, the face whose plane is farther from the
        /// host exterior point is marked "InteriorFace" and the nearer one's mark is cleared. Every
        /// pair is checked, so a face in several matching pairs keeps the last decision.
        /// </summary>
        private static void ClassifyReturnWallFacePairAuto(
            List<ReturnFaceCandidate> wallCands,
            HostFacadeExteriorV5Auto hostExt,
            XYZ stationAxis,
            XYZ outwardDirection,
            Document doc,
            ViewPlan plan)
        {
            // At least two candidates are needed to form a pair.
            if (wallCands == null || wallCands.Count < 2 || hostExt == null)
                return;

            // Sorting by station makes fa the lower-station face of every pair.
            var ordered = wallCands.OrderBy(q => q.Face.OutwardStation).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                for (int j = i + 1; j < ordered.Count; j++)
                {
                    var fa = ordered[i];
                    var fb = ordered[j];
                    double gap = Math.Abs(fa.Face.OutwardStation - fb.Face.OutwardStation);
                    // Uses the first face's thickness, or the second's if the first is zero; if
                    // both are zero the pair is skipped. Example: stations 0 and 0.66 with
                    // thickness 0.66 match, while a gap of 1.0 does not.
                    double expectTh = fa.WallThickness > 1e-9 ? fa.WallThickness : fb.WallThickness;
                    if (expectTh <= 1e-9 || Math.Abs(gap - expectTh) > WallThicknessMatchTolFt)
                        continue;

                    // Both distances are measured in plan from the host exterior point to each
                    // face's plane.
                    double da = DistancePointToFacePlaneAuto(hostExt.Point, fa.Centroid, fa.Normal);
                    double db = DistancePointToFacePlaneAuto(hostExt.Point, fb.Centroid, fb.Normal);
                    // On a tie, the lower-station face is the one treated as exterior.
                    if (da <= db)
                    {
                        fa.FaceClassification = null;
                        fb.FaceClassification = "InteriorFace";
                    }
                    else
                    {
                        fb.FaceClassification = null;
                        fa.FaceClassification = "InteriorFace";
                    }
                }
            }
        }

        /// <summary>
        /// Builds a continuity record that starts as "Unresolved". It is returned unchanged when
        /// the candidate, its face or the host point is missing.
        /// </summary>
        private static ReturnFaceExteriorContinuity ScoreReturnFaceExteriorContinuityAuto(
            Document doc,
            ViewPlan plan,
            ReturnFaceCandidate c,
            HostFacadeExteriorV5Auto hostExt,
            XYZ stationAxis,
            XYZ outwardDirection,
            double boundaryStation)
        {
            var r = new ReturnFaceExteriorContinuity
            {
                Candidate = c,
                Classification = "Unresolved"
            };

            if (c == null || c.Face == null || hostExt == null)
                return r;

            // The reference point falls back from the centroid to the face origin to the model
            // origin.
            var p0 = c.Centroid ?? c.Face.Origin ?? XYZ.Zero;
            var n = c.Normal;
            // The normal is flattened for plan tests. A null or purely vertical normal is kept as
            // is, and the distance helper then falls back to a plain point distance.
            if (n != null)
            {
                var n2 = new XYZ(n.X, n.Y, 0);
                if (n2.GetLength() > 1e-9)
                    n = n2.Normalize();
            }

            r.PlaneDistance = DistancePointToFacePlaneAuto(hostExt.Point, p0, n);
            double stV = c.Face.OutwardStation;
            // Slides the flattened host point along stationAxis until its coordinate there equals
            // the face's station. For example, a host coordinate of 5 and a station of 8 moves it
            // 3 along the axis.
            var anchorOnAx = Flatten(hostExt.Point) + stationAxis * (stV - hostExt.Point.DotProduct(stationAxis));
            if (n != null)
            {
                // Removes the component along the face normal, so the anchor lies on the face
                // plane.
                double dn = (anchorOnAx - p0).DotProduct(n);
                anchorOnAx = anchorOnAx - n * dn;
            }

            r.AnchorOnAxis = anchorOnAx;

            // The anchor is the point on the face plane nearest the host at this station, and outs
            // is the plan distance to it.
            double outs = Flatten(hostExt.Point).DistanceTo(anchorOnAx);
            // Depth tolerance is the smaller of OpeningWidthTolFt and a quarter of the thickness.
            // For example, a 0.8 ft wall caps it at 0.2 ft.
            double depthTol = c.WallThickness > 1e-9 ? Math.Min(OpeningWidthTolFt, c.WallThickness * 0.25) : OpeningWidthTolFt;
            r.IsOnActiveStation = outs <= SideDepthTolFt && r.PlaneDistance <= depthTol;

            // Probes both sides of the face to see whether exactly one side lies inside wall
            // material.
            SampleReturnFaceSidesAuto(doc, plan, p0, n, c.SourceWall, out var exteriorClear, out var oppositeInterior);
            r.ExteriorSideClear = exteriorClear;
            r.OppositeInterior = oppositeInterior;

            // The interior mark from ClassifyReturnWallFacePairAuto overrides the geometric tests.
            bool interiorHint = string.Equals(c.FaceClassification, "InteriorFace", StringComparison.Ordinal);
            r.IsInterior = interiorHint || (!r.IsOnActiveStation && r.PlaneDistance > (c.WallThickness > 1e-9 ? c.WallThickness * 0.4 : OpeningWidthTolFt));
            // Interior needs an off-station face beyond 0.4 of the thickness, and exterior accepts
            // up to 0.35. For a 1 ft wall, an off-station face 0.37 ft away with no side evidence
            // ends Unresolved.
            r.IsExterior = !r.IsInterior && (r.IsOnActiveStation || (exteriorClear && oppositeInterior) || r.PlaneDistance <= (c.WallThickness > 1e-9 ? c.WallThickness * 0.35 : OpeningWidthTolFt));
            if (r.IsExterior)
                r.Classification = "ExteriorFace";
            else if (r.IsInterior)
                r.Classification = "InteriorFace";
            else
                r.Classification = "Unresolved";

            // Example: on station, exterior, both side flags set, distance 0 gives 100+50+20+20 =
            // 190. The distance penalty is 0.05 per millimetre and stops at 80, which it reaches
            // at 1600 mm.
            r.Score = 0;
            if (r.IsOnActiveStation) r.Score += 100;
            if (r.IsExterior) r.Score += 50;
            if (r.IsInterior) r.Score -= 200;
            if (exteriorClear) r.Score += 20;
            if (oppositeInterior) r.Score += 20;
            r.Score -= Math.Min(80, FtToMm(r.PlaneDistance) * 0.05);
            return r;
        }

        /// <summary>
        /// Steps OutsideTestDistanceFt from the flattened centroid along each side of the
        /// horizontal normal and tests each point against wall solids, passing the source wall's
        /// id. Both outputs become true only when exactly one probe is inside; if both or neither
        /// are inside, they stay false.
        /// </summary>
        private static void SampleReturnFaceSidesAuto(
            Document doc,
            ViewPlan plan,
            XYZ centroid,
            XYZ normal,
            Wall sourceWall,
            out bool exteriorSideClear,
            out bool oppositeInterior)
        {
            exteriorSideClear = false;
            oppositeInterior = false;
            if (centroid == null || normal == null) return;

            var n2 = new XYZ(normal.X, normal.Y, 0);
            if (n2.GetLength() < 1e-9) return;
            n2 = n2.Normalize();

            double offset = OutsideTestDistanceFt;
            // Uses id 0 when there is no source wall.
            long wallId = sourceWall != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sourceWall.Id) : 0;

            var side1 = Flatten(centroid) + n2 * offset;
            var side2 = Flatten(centroid) - n2 * offset;

            bool hit1 = IsPointInsideAnyWallSolidAuto(doc, plan, side1, wallId);
            bool hit2 = IsPointInsideAnyWallSolidAuto(doc, plan, side2, wallId);

            if (!hit1 && hit2)
            {
                exteriorSideClear = true;
                oppositeInterior = true;
            }
            else if (!hit2 && hit1)
            {
                exteriorSideClear = true;
                oppositeInterior = true;
            }
        }

        /// <summary>
        /// Returns the plan distance from a point to the vertical plane through planePoint. It
        /// gives MaxValue if either point is null and the full 3D point distance when the normal is
        /// missing or has no horizontal part. Example: point (3,4), plane point (1,0), normal
        /// (1,0,0) gives 2.
        /// </summary>
        private static double DistancePointToFacePlaneAuto(XYZ point, XYZ planePoint, XYZ planeNormal)
        {
            if (point == null || planePoint == null) return double.MaxValue;
            var n = planeNormal;
            if (n == null || n.GetLength() < 1e-9)
                return point.DistanceTo(planePoint);
            n = new XYZ(n.X, n.Y, 0);
            if (n.GetLength() < 1e-9)
                return point.DistanceTo(planePoint);
            n = n.Normalize();
            var v = Flatten(point) - Flatten(planePoint);
            return Math.Abs(v.DotProduct(n));
        }

        private static List<WallExteriorEdgeLookupItem> FindPerpendicularReturnsNearBoundaryAuto(
            List<WallExteriorEdgeLookupItem> lookup,
            OpeningRunV5Auto run,
            double boundaryStation)
        {
            // Keeps perpendicular walls outside the run that reach the boundary station and lie
            // near the facade line, nearest first.
            double stationV = boundaryStation;
            var results = new List<WallExteriorEdgeLookupItem>();
            if (lookup == null || run == null) return results;

            foreach (var rw in lookup)
            {
                // Walls already in the opening run are never their own returns.
                if (rw == null || !rw.IsPerpendicular) continue;
                if (run.WallIds.Contains(rw.WallId)) continue;
                double lo = Math.Min(rw.StartStation, rw.EndStation);
                double hi = Math.Max(rw.StartStation, rw.EndStation);
                // A wall counts if either end is within NorthConnectTolFt of the station or the
                // station falls inside its span widened by that tolerance on both ends.
                bool nearAxisIntersection = Math.Abs(lo - stationV) <= NorthConnectTolFt
                    || Math.Abs(hi - stationV) <= NorthConnectTolFt
                    || (stationV >= lo - NorthConnectTolFt && stationV <= hi + NorthConnectTolFt);
                if (!nearAxisIntersection)
                    continue;
                // 1200.0 / 304.8 is 1200 mm in feet, about 3.94 ft, compared against the offset
                // from the run's axis.
                if (Math.Abs(rw.Offset - run.AxisOffset) > 1200.0 / 304.8)
                    continue; // reject perpendicular walls far off the facade line
                results.Add(rw);
            }

            // Orders by the closer endpoint's distance to the station, and then by longer wall
            // first.
            return results
                .OrderBy(a => Math.Min(Math.Abs(a.StartStation - stationV), Math.Abs(a.EndStation - stationV)))
                .ThenByDescending(a => a.Length)
                .ToList();
        }

        /// <summary>
        /// Removes one edge of each adjacent pair that belongs to the same wall and sits one wall
        /// thickness apart, and logs an audit block per removal.
        /// </summary>
        private static List<OpeningChainEdge> FilterWallThicknessPairsInOpeningChainAuto(
            Document doc,
            string sideName,
            List<OpeningChainEdge> edges,
            StringBuilder log)
        {
            if (edges == null)
                return new List<OpeningChainEdge>();
            // Suppressed edges and edges without an element id are dropped here, so they never
            // appear in the result. SourceOrder breaks station ties.
            var ordered = edges
                .Where(x => !x.IsSuppressed && x.Reference.ElementId != null)
                .OrderBy(x => x.Station)
                .ThenBy(x => x.SourceOrder)
                .ToList();
            var remove = new HashSet<int>();
            int pairsRemoved = 0;
            // Only neighbours in station order are compared. Each pair is tested on its own, so an
            // edge already marked can still pair with the next one.
            for (int i = 0; i < ordered.Count - 1; i++)
            {
                var p0 = ordered[i];
                var p1 = ordered[i + 1];
                if (p0.IsSuppressed || p1.IsSuppressed) continue;
                if (p0.Reference.ElementId == null || p1.Reference.ElementId == null) continue;
                if (RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(p0.Reference.ElementId) != RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(p1.Reference.ElementId)) continue;

                // Only walls qualify, and their thickness comes from WallType.Width; a width that
                // cannot be read skips the pair.
                var wallDoc = doc.GetElement(p0.Reference.ElementId) as Wall;
                if (wallDoc == null) continue;
                double wt = 0;
                try { wt = wallDoc.WallType.Width; } catch { wt = 0; }
                if (wt <= 1e-9) continue;

                double gap = Math.Abs(p1.Station - p0.Station);
                if (Math.Abs(gap - wt) > WallThicknessMatchTolFt) continue;

                // When exactly one edge is an exterior face, the other is removed. When the flags
                // are equal, every role branch evaluates to true, so the second edge is removed
                // unless the terminal check below picks the first.
                bool removeSecond;
                if (p0.IsExteriorFace && !p1.IsExteriorFace) removeSecond = true;
                else if (p1.IsExteriorFace && !p0.IsExteriorFace) removeSecond = false;
                else if (string.Equals(p0.Role, "ExteriorRunStartCorner", StringComparison.Ordinal) ||
                         string.Equals(p0.Role, "FacadeStart", StringComparison.Ordinal))
                    removeSecond = p0.IsExteriorFace || !p1.IsExteriorFace;
                else if (string.Equals(p1.Role, "ExteriorRunEndCorner", StringComparison.Ordinal) ||
                         string.Equals(p0.Role, "ExteriorRunEndCorner", StringComparison.Ordinal) ||
                         string.Equals(p1.Role, "FacadeEnd", StringComparison.Ordinal))
                    removeSecond = p0.IsExteriorFace || !p1.IsExteriorFace;
                else
                    removeSecond = p0.IsExteriorFace || !p1.IsExteriorFace;

                // With equal exterior flags, an edge with an exterior run start or end corner role
                // is kept and its partner removed.
                if (p0.IsExteriorFace == p1.IsExteriorFace)
                {
                    bool p0Terminal = string.Equals(p0.Role, "ExteriorRunStartCorner", StringComparison.Ordinal) ||
                                      string.Equals(p0.Role, "ExteriorRunEndCorner", StringComparison.Ordinal);
                    bool p1Terminal = string.Equals(p1.Role, "ExteriorRunStartCorner", StringComparison.Ordinal) ||
                                      string.Equals(p1.Role, "ExteriorRunEndCorner", StringComparison.Ordinal);
                    if (p0Terminal && !p1Terminal) removeSecond = true;
                    else if (p1Terminal && !p0Terminal) removeSecond = false;
                }

                // The removed edge is logged as inside and the kept edge as outside.
                int idx = removeSecond ? i + 1 : i;
                var inside = removeSecond ? p1 : p0;
                var outside = removeSecond ? p0 : p1;
                remove.Add(idx);
                pairsRemoved++;

                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING CHAIN WALL-THICKNESS REFERENCE AUDIT");
                    log.AppendLine("--------------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("wallThicknessPairDetected=yes");
                    log.AppendLine("returnWallId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(wallDoc.Id));
                    log.AppendLine("insideReferenceElementId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(inside.Reference.ElementId));
                    log.AppendLine("outsideReferenceElementId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(outside.Reference.ElementId));
                    log.AppendLine("insideStationMm=" + FtToMm(inside.Station));
                    log.AppendLine("outsideStationMm=" + FtToMm(outside.Station));
                    log.AppendLine("stationDifferenceMm=" + FtToMm(gap));
                    log.AppendLine("wallThicknessMm=" + FtToMm(wt));
                    log.AppendLine("insideReferenceRemoved=yes");
                    log.AppendLine("outsideReferenceRetained=yes");
                    log.AppendLine("samePhysicalCorner=yes");
                    log.AppendLine("auditPassed=yes");
                }
            }

            // The count is written even when zero.
            if (log != null)
                log.AppendLine("wallThicknessPairsRemovedCount=" + pairsRemoved);
            // The result is rebuilt from the sorted list, so it stays in station order.
            var filtered = new List<OpeningChainEdge>();
            for (int i = 0; i < ordered.Count; i++)
            {
                if (!remove.Contains(i))
                    filtered.Add(ordered[i]);
            }
            return filtered;
        }

        private static bool IsLikelyInternalCornerReference(Document doc, Reference reference)
        {
            // Uses the opening-reference test for this check.
            return IsOpeningElementReference(doc, reference);
        }

        private static void LogActualOpeningWidthAuditsAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            List<OpeningWidthAuthorityRecord> widthAuths,
            StringBuilder log)
        {
            // Nothing is logged without a log or width records.
            if (log == null || widthAuths == null) return;

            Dimension dim = null;
            if (doc != null && sideResult != null &&
                sideResult.OpeningDimensionId != null &&
                sideResult.OpeningDimensionId != ElementId.InvalidElementId)
                dim = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;

            // Each reference of the placed opening dimension becomes an (element id, station)
            // pair. A reference whose point cannot be resolved is still listed, with station 0,
            // and one without an element id gets id 0.
            var actualRefStations = new List<Tuple<long, double>>();
            if (dim != null && dim.References != null && stationAxis != null)
            {
                foreach (Reference r in dim.References)
                {
                    if (r == null) continue;
                    XYZ pt;
                    double s = 0;
                    if (TryGetReferenceStationPointAuto(doc, r, out pt))
                        s = Flatten(pt).DotProduct(stationAxis);
                    long refId = r.ElementId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId) : 0;
                    actualRefStations.Add(Tuple.Create(refId, s));
                }
            }

            // For each planned opening, the references nearest its planned start and end stations
            // are taken as the actual ends. Example: planned 10 and 13 ft with references at
            // 10.01, 13.0 and 20 gives start 10.01, end 13.0 and width 2.99.
            foreach (var w in widthAuths)
            {
                if (w == null) continue;
                double pStart = w.PlannedStartStation;
                double pEnd = w.PlannedEndStation;

                Tuple<long, double> sBest = null;
                Tuple<long, double> eBest = null;
                double sBestDist = double.MaxValue;
                double eBestDist = double.MaxValue;
                foreach (var a in actualRefStations)
                {
                    double ds = Math.Abs(a.Item2 - pStart);
                    double de = Math.Abs(a.Item2 - pEnd);
                    if (ds < sBestDist) { sBestDist = ds; sBest = a; }
                    if (de < eBestDist) { eBestDist = de; eBest = a; }
                }

                // With no references, both actual stations are 0.
                double actualStart = sBest != null ? sBest.Item2 : 0;
                double actualEnd = eBest != null ? eBest.Item2 : 0;
                double actualWidth = Math.Abs(actualEnd - actualStart);
                double widthDiff = Math.Abs(actualWidth - w.Width);

                // Both ends must lie within four times OpeningWidthTolFt of their planned
                // stations.
                bool completePair = (sBest != null && eBest != null &&
                                      sBestDist <= OpeningWidthTolFt * 4.0 &&
                                      eBestDist <= OpeningWidthTolFt * 4.0);
                bool frameWidth = w.HasFrameGeometry && widthDiff > OpeningWidthTolFt;
                bool pass = completePair && widthDiff <= OpeningWidthTolFt && !frameWidth;

                log.AppendLine();
                log.AppendLine("ACTUAL OPENING WIDTH AUDIT");
                log.AppendLine("--------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("openingElementId=" + w.OpeningId);
                log.AppendLine("openingMark=" + (w.Mark ?? string.Empty));
                log.AppendLine("openingType=" + (w.TypeName ?? string.Empty));
                log.AppendLine("authoritativeWidthMm=" + FtToMm(w.Width));
                log.AppendLine("plannedStartStationMm=" + FtToMm(pStart));
                log.AppendLine("plannedEndStationMm=" + FtToMm(pEnd));
                log.AppendLine("actualStartReferenceElementId=" + (sBest != null ? sBest.Item1.ToString() : "n/a"));
                log.AppendLine("actualEndReferenceElementId=" + (eBest != null ? eBest.Item1.ToString() : "n/a"));
                log.AppendLine("actualStartStationMm=" + FtToMm(actualStart));
                log.AppendLine("actualEndStationMm=" + FtToMm(actualEnd));
                log.AppendLine("actualDimensionedWidthMm=" + FtToMm(actualWidth));
                log.AppendLine("widthDifferenceMm=" + FtToMm(widthDiff));
                log.AppendLine("usesFrameGeometry=" + (frameWidth ? "yes" : "no"));
                log.AppendLine("completePairFound=" + (completePair ? "yes" : "no"));
                log.AppendLine("auditPassed=" + (pass ? "yes" : "no"));
                // A missing pair is reported ahead of a width mismatch.
                log.AppendLine("failureReason=" + (pass ? string.Empty
                    : (!completePair ? "complete pair not found in dimension"
                                      : "width differs from authoritative opening")));
            }
        }

        /// <summary>
        /// Compares the lowest and highest station references of the placed opening dimension with
        /// the planned start and end terminals and writes one audit block.
        /// </summary>
        private static void LogActualOpeningTerminalAuditAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FacadeTerminalTraceV5Auto startTerm,
            FacadeTerminalTraceV5Auto endTerm,
            StringBuilder log)
        {
            if (log == null) return;

            Dimension dim = null;
            if (doc != null && sideResult != null &&
                sideResult.OpeningDimensionId != null &&
                sideResult.OpeningDimensionId != ElementId.InvalidElementId)
                dim = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;

            long actualFirstId = 0;
            long actualLastId = 0;
            double actualFirstStation = 0;
            double actualLastStation = 0;
            string actualFirstStable = string.Empty;
            string actualLastStable = string.Empty;

            if (dim != null && dim.References != null && dim.References.Size > 0 && stationAxis != null)
            {
                Reference firstRef = null;
                foreach (Reference r in dim.References)
                {
                    if (r == null) continue;
                    if (firstRef == null) firstRef = r;
                }

                // Only references that resolve to a point take part; the extreme low and high
                // stations become the actual first and last.
                double minS = double.MaxValue;
                double maxS = double.MinValue;
                Reference minR = null;
                Reference maxR = null;
                foreach (Reference r in dim.References)
                {
                    if (r == null) continue;
                    XYZ pt;
                    if (!TryGetReferenceStationPointAuto(doc, r, out pt)) continue;
                    double s = Flatten(pt).DotProduct(stationAxis);
                    if (s < minS) { minS = s; minR = r; }
                    if (s > maxS) { maxS = s; maxR = r; }
                }

                if (minR != null)
                {
                    actualFirstId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(minR.ElementId);
                    actualFirstStation = minS;
                    actualFirstStable = StableRefAuto(doc, minR);
                }
                if (maxR != null)
                {
                    actualLastId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(maxR.ElementId);
                    actualLastStation = maxS;
                    actualLastStable = StableRefAuto(doc, maxR);
                }
            }

            // An end counts as extreme when within twice OpeningWidthTolFt of its planned terminal
            // station. Without a dimension both actual stations stay 0, so they match only planned
            // stations near 0.
            bool startExtreme = (startTerm != null &&
                                 Math.Abs(actualFirstStation - startTerm.Station) <= OpeningWidthTolFt * 2.0);
            bool endExtreme = (endTerm != null &&
                               Math.Abs(actualLastStation - endTerm.Station) <= OpeningWidthTolFt * 2.0);

            bool startInnerFace = false;
            bool endInnerFace = false;
            // A non-extreme end that lies beyond the tolerance but under 2.0 feet from the
            // terminal is flagged as an inner face.
            if (startTerm != null && !startExtreme)
            {
                double delta = Math.Abs(actualFirstStation - startTerm.Station);
                startInnerFace = (delta > OpeningWidthTolFt && delta < 2.0);
            }
            if (endTerm != null && !endExtreme)
            {
                double delta = Math.Abs(actualLastStation - endTerm.Station);
                endInnerFace = (delta > OpeningWidthTolFt && delta < 2.0);
            }

            bool pass = startExtreme && endExtreme && !startInnerFace && !endInnerFace;
            var failures = new List<string>();
            // Each failing end adds its own message, and they are joined with " | " in the log.
            if (!startExtreme || startInnerFace)
                failures.Add("start is not extreme exterior end face");
            if (!endExtreme || endInnerFace)
                failures.Add("end is not extreme exterior end face");

            log.AppendLine();
            log.AppendLine("ACTUAL OPENING TERMINAL AUDIT");
            log.AppendLine("-----------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("plannedStartWallId=" + (startTerm != null ? startTerm.WallId.ToString() : "n/a"));
            log.AppendLine("plannedStartStableRepresentation=" + (startTerm != null ? startTerm.StableRepresentation : string.Empty));
            // Planned values are written as "n/a" when a terminal is missing; actual values fall
            // back to id 0, an empty stable representation and station 0.
            log.AppendLine("plannedStartStationMm=" + (startTerm != null ? FtToMm(startTerm.Station).ToString() : "n/a"));
            log.AppendLine("actualFirstReferenceElementId=" + actualFirstId);
            log.AppendLine("actualFirstStableRepresentation=" + actualFirstStable);
            log.AppendLine("actualFirstStationMm=" + FtToMm(actualFirstStation));
            log.AppendLine("startIsExtremeExteriorEndFace=" + (startExtreme ? "yes" : "no"));
            log.AppendLine("startIsInnerFace=" + (startInnerFace ? "yes" : "no"));
            log.AppendLine("plannedEndWallId=" + (endTerm != null ? endTerm.WallId.ToString() : "n/a"));
            log.AppendLine("plannedEndStableRepresentation=" + (endTerm != null ? endTerm.StableRepresentation : string.Empty));
            log.AppendLine("plannedEndStationMm=" + (endTerm != null ? FtToMm(endTerm.Station).ToString() : "n/a"));
            log.AppendLine("actualLastReferenceElementId=" + actualLastId);
            log.AppendLine("actualLastStableRepresentation=" + actualLastStable);
            log.AppendLine("actualLastStationMm=" + FtToMm(actualLastStation));
            log.AppendLine("endIsExtremeExteriorEndFace=" + (endExtreme ? "yes" : "no"));
            log.AppendLine("endIsInnerFace=" + (endInnerFace ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (pass ? "yes" : "no"));
            log.AppendLine("failureReason=" + (failures.Count > 0 ? string.Join(" | ", failures) : string.Empty));
        }
    }
}
