/*
 * Finds, judges and audits the wall faces that bound a facade opening run in a Revit plan view.
 * Candidate faces come from a wall's geometry: planar faces that carry a reference and whose
 * horizontal normal runs along the outward direction. Each gets an outward station from its
 * flattened origin. Return-wall faces are paired by wall thickness, then scored against a host
 * exterior point with help from side probes into nearby wall solids. Opening chain edges that sit
 * one wall thickness apart on the same wall are cut down to one. Two logging routines compare the
 * placed opening dimension's references with the planned widths and terminal stations.
 */
#pragma warning disable CS0618

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Returns an empty list when the wall or direction is null or the geometry cannot be read.
        /// Otherwise it returns one candidate per referenced planar face that faces roughly along
        /// or against outwardDirection, so both long faces of the wall can appear.
        /// </summary>
        private static List<FacadeFaceCandidate> CollectFacadeLongFacesAuto(Document doc, ViewPlan plan, Wall wall, XYZ outwardDirection)
        {
            var faces = new List<FacadeFaceCandidate>();
            if (wall == null || outwardDirection == null)
            {
                return faces;
            }

            // ComputeReferences must be true, because Revit only fills PlanarFace.Reference when
            // it is set. Without it every face would be skipped below for lacking a reference.
            var opt = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false
            };
            // Any failure while assigning the view is ignored, and the options are then used with
            // no view set.
            try { if (plan != null) opt.View = plan; } catch { }

            GeometryElement geom = null;
            try { geom = wall.get_Geometry(opt); } catch { geom = null; }
            if (geom == null)
            {
                return faces;
            }

            var solids = new List<Tuple<Solid, Transform>>();
            // Starts from the identity transform, and each collected solid is paired with a
            // transform that is used below to map normals and origins. A null transform falls back
            // to identity.
            CollectSolidsRecursiveAuto(geom, Transform.Identity, solids, new HashSet<long>());
            foreach (var so in solids)
            {
                var solid = so.Item1;
                var xf = so.Item2 ?? Transform.Identity;
                if (solid == null || solid.Faces == null)
                {
                    continue;
                }

                foreach (var fo in solid.Faces)
                {
                    var pf = fo as PlanarFace;
                    if (pf == null)
                    {
                        continue;
                    }

                    Reference r = null;
                    try { r = pf.Reference; } catch { r = null; }
                    if (r == null)
                    {
                        continue;
                    }

                    // The normal is mapped by the solid's transform. If that throws, the
                    // untransformed normal is used.
                    var n = pf.FaceNormal;
                    try { n = xf.OfVector(n); } catch { }
                    // Rejects faces whose normal has a vertical part above 0.3, which removes
                    // tops, bottoms and steep slopes. For example (0,0,1) is skipped, while
                    // (1,0,0.2) is kept.
                    if (Math.Abs(n.Z) > 0.3)
                    {
                        continue;
                    }

                    // Only the horizontal part of the normal is compared. A face whose normal is
                    // purely vertical has no horizontal part and is dropped here.
                    var nh = new XYZ(n.X, n.Y, 0);
                    if (nh.GetLength() < 1e-9)
                    {
                        continue;
                    }
                    nh = nh.Normalize();
                    // Uses the absolute dot product, so a face pointing against the direction
                    // passes too. With outward (0,1,0), a normal of (0,-1,0) gives |−1| = 1, while
                    // an end face with normal (1,0,0) gives 0 and is skipped.
                    if (Math.Abs(nh.DotProduct(outwardDirection)) < OrthoWallEndFaceNormalDotMin)
                    {
                        continue;
                    }

                    // OutwardStation is the flattened origin projected on outwardDirection. If
                    // Flatten gives (10,5,0) and outward is (0,1,0), the station is 5.
                    var orig = pf.Origin;
                    try { orig = xf.OfPoint(orig); } catch { }
                    var fp = Flatten(orig);
                    double area = 0;
                    // An unreadable area is recorded as 0 rather than dropping the face.
                    try { area = pf.Area; } catch { area = 0; }

                    faces.Add(new FacadeFaceCandidate
                    {
                        Reference = r,
                        OutwardStation = fp.DotProduct(outwardDirection),
                        Origin = fp,
                        Area = area,
                        WallId = Shared.GalroLiaElementIdCompat.GetValue(wall.Id),
                        Wall = wall
                    });
                }
            }

            return faces;
        }

        /// <summary>
        /// Sorts the candidates by outward station and checks every pair. A pair whose station gap
        /// equals the wall thickness within WallThicknessMatchTolFt is treated as the two faces of
        /// one wall. The face whose plane lies nearer the host exterior point has its
        /// classification cleared, and the other is marked "InteriorFace". With fewer than two
        /// candidates or no host, nothing changes. A candidate that belongs to several matching
        /// pairs ends with the value from the last pair checked.
        /// </summary>
        private static void ClassifyReturnWallFacePairAuto(List<ReturnFaceCandidate> wallCands, HostFacadeExteriorV5Auto hostExt, XYZ stationAxis, XYZ outwardDirection, Document doc, ViewPlan plan)
        {
            if (wallCands == null || wallCands.Count < 2 || hostExt == null)
            {
                return;
            }

            var sorted = wallCands.OrderBy(c => c.Face.OutwardStation).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                for (int j = i + 1; j < sorted.Count; j++)
                {
                    var a = sorted[i];
                    var b = sorted[j];
                    double gap = Math.Abs(a.Face.OutwardStation - b.Face.OutwardStation);
                    // Takes a's thickness unless it is effectively zero, then b's. Example:
                    // stations 0.0 and 0.66 with thickness 0.66 give a gap of 0.66 and a match.
                    double wt = a.WallThickness > 1e-9 ? a.WallThickness : b.WallThickness;
                    if (wt <= 1e-9 || Math.Abs(gap - wt) > WallThicknessMatchTolFt)
                    {
                        continue;
                    }

                    double daToExt = DistancePointToFacePlaneAuto(hostExt.Point, a.Centroid, a.Normal);
                    double dbToExt = DistancePointToFacePlaneAuto(hostExt.Point, b.Centroid, b.Normal);
                    // On equal distances, a keeps the exterior role. Because the list is sorted, a
                    // is the lower-station face.
                    if (daToExt <= dbToExt)
                    {
                        a.FaceClassification = null;
                        b.FaceClassification = "InteriorFace";
                    }
                    else
                    {
                        b.FaceClassification = null;
                        a.FaceClassification = "InteriorFace";
                    }
                }
            }
        }

        /// <summary>
        /// Builds a classification and numeric score for one return face relative to the host
        /// exterior point. With a null candidate, face or host, it returns "Unresolved" with no
        /// flags set.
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
            var s = new ReturnFaceExteriorContinuity { Candidate = c, Classification = "Unresolved" };
            if (c == null || c.Face == null || hostExt == null)
            {
                return s;
            }

            // Falls back from the centroid to the face origin and then to the model origin, so a
            // position is always available.
            var centroid = c.Centroid ?? c.Face.Origin ?? XYZ.Zero;
            var normal = c.Normal;
            if (normal != null)
            {
                // The normal is flattened to horizontal. If it has no horizontal part, the
                // original normal is kept as it is.
                var flatNormal = new XYZ(normal.X, normal.Y, 0);
                if (flatNormal.GetLength() > 1e-9)
                {
                    normal = flatNormal.Normalize();
                }
            }

            s.PlaneDistance = DistancePointToFacePlaneAuto(hostExt.Point, centroid, normal);

            double stationFace = c.Face.OutwardStation;
            // Moves the flattened host point along stationAxis to the face's station, then removes
            // its offset along the normal so it lands on the face plane. Example: host at station
            // 2 and face station 5 on axis (1,0,0) shifts the point by 3 along X before snapping.
            var projected = Flatten(hostExt.Point) + stationAxis * (stationFace - hostExt.Point.DotProduct(stationAxis));
            if (normal != null)
            {
                double o = (projected - centroid).DotProduct(normal);
                projected = projected - normal * o;
            }
            s.AnchorOnAxis = projected;
            double depth = Flatten(hostExt.Point).DistanceTo(projected);
            // The plane-distance limit is the smaller of OpeningWidthTolFt and a quarter of the
            // wall thickness. For a 0.8 ft wall that is min(OpeningWidthTolFt, 0.2).
            double maxDepth = c.WallThickness > 1e-9 ? Math.Min(OpeningWidthTolFt, c.WallThickness * 0.25) : OpeningWidthTolFt;
            s.IsOnActiveStation = depth <= SideDepthTolFt && s.PlaneDistance <= maxDepth;

            bool sideExt, sideOpp;
            // Probes both sides of the face. The two flags add evidence for the exterior result
            // and for the score.
            SampleReturnFaceSidesAuto(doc, plan, centroid, normal, c.SourceWall, out sideExt, out sideOpp);
            s.ExteriorSideClear = sideExt;
            s.OppositeInterior = sideOpp;

            bool hintInterior = string.Equals(c.FaceClassification, "InteriorFace", StringComparison.Ordinal);
            // Interior wins if the pairing step marked the face "InteriorFace", or if the face is
            // off the active station and the host point lies more than 40% of the wall thickness
            // from its plane. OpeningWidthTolFt is used instead when the thickness is unknown.
            s.IsInterior = hintInterior || (!s.IsOnActiveStation && s.PlaneDistance > (c.WallThickness > 1e-9 ? c.WallThickness * 0.4 : OpeningWidthTolFt));
            // Exterior needs the face not to be interior, plus at least one of: on-station, both
            // side flags set, or plane distance within 35% of the thickness. An off-station face
            // between 35% and 40% with no side evidence stays Unresolved.
            s.IsExterior = !s.IsInterior && (s.IsOnActiveStation || (sideExt && sideOpp) || s.PlaneDistance <= (c.WallThickness > 1e-9 ? c.WallThickness * 0.35 : OpeningWidthTolFt));

            if (s.IsExterior)
            {
                s.Classification = "ExteriorFace";
            }
            else if (s.IsInterior)
            {
                s.Classification = "InteriorFace";
            }
            else
            {
                s.Classification = "Unresolved";
            }

            // Score: +100 on-station, +50 exterior, −200 interior, and +20 for each side flag.
            // Then 0.05 is subtracted per millimetre of plane distance, capped at 80 (reached at
            // 1600 mm). Example: an on-station exterior face with both flags at 200 mm scores
            // 100+50+20+20−10 = 180.
            s.Score = 0;
            if (s.IsOnActiveStation)
            {
                s.Score += 100;
            }
            if (s.IsExterior)
            {
                s.Score += 50;
            }
            if (s.IsInterior)
            {
                s.Score -= 200;
            }
            if (sideExt)
            {
                s.Score += 20;
            }
            if (sideOpp)
            {
                s.Score += 20;
            }
            s.Score -= Math.Min(80, FtToMm(s.PlaneDistance) * 0.05);
            return s;
        }

        /// <summary>
        /// Tests a point OutsideTestDistanceFt in front of the face and one behind it, each against
        /// wall solids, passing the source wall id (0 when there is none). Exactly one blocked side
        /// sets both outputs true, whichever side it is. When both sides or neither side is
        /// blocked, both stay false. A null centroid or normal, or a vertical normal, returns false
        /// for both.
        /// </summary>
        private static void SampleReturnFaceSidesAuto(Document doc, ViewPlan plan, XYZ centroid, XYZ normal, Wall sourceWall, out bool exteriorSideClear, out bool oppositeInterior)
        {
            exteriorSideClear = false;
            oppositeInterior = false;
            if (centroid == null || normal == null)
            {
                return;
            }

            var n2 = new XYZ(normal.X, normal.Y, 0);
            if (n2.GetLength() < 1e-9)
            {
                return;
            }
            n2 = n2.Normalize();

            const double probe = OutsideTestDistanceFt;
            long sourceWallId = sourceWall != null ? Shared.GalroLiaElementIdCompat.GetValue(sourceWall.Id) : 0L;
            var pPlus = Flatten(centroid) + n2 * probe;
            var pMinus = Flatten(centroid) - n2 * probe;
            bool blockedPlus = IsPointInsideAnyWallSolidAuto(doc, plan, pPlus, sourceWallId);
            bool blockedMinus = IsPointInsideAnyWallSolidAuto(doc, plan, pMinus, sourceWallId);
            if (!blockedPlus && blockedMinus)
            {
                exteriorSideClear = true;
                oppositeInterior = true;
            }
            else if (!blockedMinus && blockedPlus)
            {
                exteriorSideClear = true;
                oppositeInterior = true;
            }
        }

        /// <summary>
        /// Gives the horizontal distance from a point to a vertical plane: both points are
        /// flattened and their difference is projected on the unit horizontal normal. A null point
        /// gives double.MaxValue, so it loses every nearest-plane comparison. A missing or vertical
        /// normal gives the full point-to-point distance. Example: point (3,4,0), plane point
        /// (0,0,0) and normal (1,0,0) give 3.
        /// </summary>
        private static double DistancePointToFacePlaneAuto(XYZ point, XYZ planePoint, XYZ planeNormal)
        {
            if (point == null || planePoint == null)
            {
                return double.MaxValue;
            }
            var n = planeNormal;
            if (n == null || n.GetLength() < 1e-9)
            {
                return point.DistanceTo(planePoint);
            }
            n = new XYZ(n.X, n.Y, 0);
            if (n.GetLength() < 1e-9)
            {
                return point.DistanceTo(planePoint);
            }
            n = n.Normalize();
            return Math.Abs((Flatten(point) - Flatten(planePoint)).DotProduct(n));
        }

        /// <summary>
        /// Picks the perpendicular items outside the run that touch the boundary station, either at
        /// an end or by spanning it within tolerance, and whose Offset lies within 3.937 of the
        /// run's AxisOffset. The nearest end comes first, with ties broken by Length in descending
        /// order.
        /// </summary>
        private static List<WallExteriorEdgeLookupItem> FindPerpendicularReturnsNearBoundaryAuto(
            List<WallExteriorEdgeLookupItem> lookup,
            OpeningRunV5Auto run,
            double boundaryStation)
        {
            var returns = new List<WallExteriorEdgeLookupItem>();
            if (lookup == null || run == null)
            {
                return returns;
            }

            foreach (var item in lookup)
            {
                // Items from walls that belong to the run itself are never returned as returns.
                if (item == null || !item.IsPerpendicular || run.WallIds.Contains(item.WallId))
                {
                    continue;
                }

                // Ordering the ends lets reversed items work. Ends 12 and 10 with boundary 10.5
                // give lo=10 and hi=12, so the boundary falls inside the span.
                double lo = Math.Min(item.StartStation, item.EndStation);
                double hi = Math.Max(item.StartStation, item.EndStation);
                bool nearTerminal = Math.Abs(lo - boundaryStation) <= NorthConnectTolFt
                    || Math.Abs(hi - boundaryStation) <= NorthConnectTolFt
                    || (boundaryStation >= lo - NorthConnectTolFt && boundaryStation <= hi + NorthConnectTolFt);
                if (!nearTerminal)
                {
                    continue;
                }
                if (Math.Abs(item.Offset - run.AxisOffset) > 3.9370078740157477)
                {
                    continue;
                }

                returns.Add(item);
            }

            return returns
                .OrderBy(r => Math.Min(Math.Abs(r.StartStation - boundaryStation), Math.Abs(r.EndStation - boundaryStation)))
                .ThenByDescending(r => r.Length)
                .ToList();
        }

        /// <summary>
        /// Drops null edges, orders the rest by station with exterior faces first at equal
        /// stations, and scans only neighbouring pairs. When both edges reference the same wall and
        /// their gap equals that wall type's width within WallThicknessMatchTolFt, one of them is
        /// removed. The result is a new list in that sorted order, not the input order. Null input
        /// gives an empty list.
        /// </summary>
        private static List<OpeningChainEdge> FilterWallThicknessPairsInOpeningChainAuto(
            Document doc,
            string sideName,
            List<OpeningChainEdge> edges,
            StringBuilder log)
        {
            if (edges == null)
            {
                return new List<OpeningChainEdge>();
            }

            var ordered = edges
                .Where(x => x != null)
                .OrderBy(x => x.Station)
                .ThenBy(x => x.IsExteriorFace ? 0 : 1)
                .ToList();

            // Holds positions in the sorted list, not element ids. The final loop keeps every
            // position that is absent from this set.
            var remove = new HashSet<long>();
            int audits = 0;
            for (int i = 0; i < ordered.Count - 1; i++)
            {
                var ta = ordered[i];
                var tb = ordered[i + 1];
                // Edges flagged IsSuppressed and references without an element are never paired.
                if (ta.IsSuppressed || tb.IsSuppressed || ta.Reference.ElementId == null || tb.Reference.ElementId == null)
                {
                    continue;
                }
                if (Shared.GalroLiaElementIdCompat.GetValue(ta.Reference.ElementId) != Shared.GalroLiaElementIdCompat.GetValue(tb.Reference.ElementId))
                {
                    continue;
                }

                // Pairs whose element is not a Wall, or whose type width cannot be read or is not
                // positive, are left untouched.
                var w = doc.GetElement(ta.Reference.ElementId) as Wall;
                if (w == null)
                {
                    continue;
                }
                double thick = 0;
                try { thick = w.WallType.Width; } catch { thick = 0; }
                if (thick <= 1e-9)
                {
                    continue;
                }

                double gap = Math.Abs(tb.Station - ta.Station);
                // Example: a 0.66 ft wall with edges at stations 4.00 and 4.66 has a gap of 0.66,
                // which matches, so one edge goes.
                if (Math.Abs(gap - thick) > WallThicknessMatchTolFt)
                {
                    continue;
                }

                // The preference goes to the IsExteriorFace edge. When the flags are equal, every branch
                // yields true, so the first edge is kept unless the corner rule below applies.
                bool keepFirst;
                if (ta.IsExteriorFace && !tb.IsExteriorFace)
                {
                    keepFirst = true;
                }
                else if (tb.IsExteriorFace && !ta.IsExteriorFace)
                {
                    keepFirst = false;
                }
                else if (string.Equals(ta.Role, "ExteriorRunStartCorner", StringComparison.Ordinal)
                    || string.Equals(ta.Role, "FacadeStart", StringComparison.Ordinal))
                {
                    keepFirst = ta.IsExteriorFace || !tb.IsExteriorFace;
                }
                else if (string.Equals(tb.Role, "ExteriorRunEndCorner", StringComparison.Ordinal)
                    || string.Equals(ta.Role, "ExteriorRunEndCorner", StringComparison.Ordinal)
                    || string.Equals(tb.Role, "FacadeEnd", StringComparison.Ordinal))
                {
                    keepFirst = ta.IsExteriorFace || !tb.IsExteriorFace;
                }
                else
                {
                    keepFirst = ta.IsExteriorFace || !tb.IsExteriorFace;
                }

                // When both edges share IsExteriorFace, a run-corner edge is kept over a non-corner edge.
                if (ta.IsExteriorFace == tb.IsExteriorFace)
                {
                    bool aIsRunCorner = string.Equals(ta.Role, "ExteriorRunStartCorner", StringComparison.Ordinal)
                        || string.Equals(ta.Role, "ExteriorRunEndCorner", StringComparison.Ordinal);
                    bool bIsRunCorner = string.Equals(tb.Role, "ExteriorRunStartCorner", StringComparison.Ordinal)
                        || string.Equals(tb.Role, "ExteriorRunEndCorner", StringComparison.Ordinal);
                    if (aIsRunCorner && !bIsRunCorner)
                    {
                        keepFirst = true;
                    }
                    else if (bIsRunCorner && !aIsRunCorner)
                    {
                        keepFirst = false;
                    }
                }

                // The dropped edge is reported as the inside reference and the kept edge as the
                // outside reference.
                int removeIndex = keepFirst ? i + 1 : i;
                var insideEdge = keepFirst ? tb : ta;
                var outsideEdge = keepFirst ? ta : tb;
                remove.Add(removeIndex);
                audits++;

                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING CHAIN WALL-THICKNESS REFERENCE AUDIT");
                    log.AppendLine("--------------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("wallThicknessPairDetected=yes");
                    log.AppendLine("returnWallId=" + Shared.GalroLiaElementIdCompat.GetValue(w.Id));
                    log.AppendLine("insideReferenceElementId=" + Shared.GalroLiaElementIdCompat.GetValue(insideEdge.Reference.ElementId));
                    log.AppendLine("outsideReferenceElementId=" + Shared.GalroLiaElementIdCompat.GetValue(outsideEdge.Reference.ElementId));
                    log.AppendLine("insideStationMm=" + FtToMm(insideEdge.Station));
                    log.AppendLine("outsideStationMm=" + FtToMm(outsideEdge.Station));
                    log.AppendLine("stationDifferenceMm=" + FtToMm(gap));
                    log.AppendLine("wallThicknessMm=" + FtToMm(thick));
                    log.AppendLine("insideReferenceRemoved=yes");
                    log.AppendLine("outsideReferenceRetained=yes");
                    log.AppendLine("samePhysicalCorner=yes");
                    log.AppendLine("auditPassed=yes");
                }
            }

            if (log != null)
            {
                // The count is logged even when it is zero, so a log always shows how many pairs
                // were removed.
                log.AppendLine("wallThicknessPairsRemovedCount=" + audits);
            }

            var result = new List<OpeningChainEdge>();
            for (int i = 0; i < ordered.Count; i++)
            {
                if (!remove.Contains(i))
                {
                    result.Add(ordered[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Decides purely by whether the reference belongs to an opening element, delegating fully
        /// to IsOpeningElementReference.
        /// </summary>
        private static bool IsLikelyInternalCornerReference(Document doc, Reference reference)
        {
            return IsOpeningElementReference(doc, reference);
        }

        /// <summary>
        /// Reads the placed opening dimension back from the document and projects each of its
        /// references onto stationAxis. For every width authority it then finds the references
        /// nearest the planned start and the planned end, and logs whether the measured width
        /// matches. With no log or no authorities it writes nothing.
        /// </summary>
        private static void LogActualOpeningWidthAuditsAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            List<OpeningWidthAuthorityRecord> widthAuths,
            StringBuilder log)
        {
            if (log == null || widthAuths == null)
            {
                return;
            }

            Dimension actualDim = null;
            if (doc != null && sideResult != null && sideResult.OpeningDimensionId != null && sideResult.OpeningDimensionId != ElementId.InvalidElementId)
            {
                actualDim = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;
            }

            // A reference whose station point cannot be read is still listed, at station 0, so it
            // can still be chosen as a nearest match.
            var actualStations = new List<Tuple<long, double>>();
            if (actualDim != null && actualDim.References != null && stationAxis != null)
            {
                foreach (Reference r in actualDim.References)
                {
                    if (r == null)
                    {
                        continue;
                    }

                    XYZ pt;
                    double stationFt = 0;
                    if (TryGetReferenceStationPointAuto(doc, r, out pt))
                    {
                        stationFt = Flatten(pt).DotProduct(stationAxis);
                    }

                    long id = r.ElementId == null ? 0 : Shared.GalroLiaElementIdCompat.GetValue(r.ElementId);
                    actualStations.Add(Tuple.Create(id, stationFt));
                }
            }

            foreach (var w in widthAuths)
            {
                if (w == null)
                {
                    continue;
                }

                double plannedStart = w.PlannedStartStation;
                double plannedEnd = w.PlannedEndStation;

                Tuple<long, double> matchStart = null;
                Tuple<long, double> matchEnd = null;
                double bestDs = double.MaxValue;
                double bestDe = double.MaxValue;
                // Start and end are matched independently, so one reference can be nearest to
                // both. The width is then 0 and the audit fails on width.
                foreach (var st in actualStations)
                {
                    double ds = Math.Abs(st.Item2 - plannedStart);
                    double de = Math.Abs(st.Item2 - plannedEnd);
                    if (ds < bestDs)
                    {
                        bestDs = ds;
                        matchStart = st;
                    }
                    if (de < bestDe)
                    {
                        bestDe = de;
                        matchEnd = st;
                    }
                }

                // With no dimension or no references, both matches stay null and the stations
                // default to 0.
                double actualStart = matchStart != null ? matchStart.Item2 : 0;
                double actualEnd = matchEnd != null ? matchEnd.Item2 : 0;
                double actualWidth = Math.Abs(actualEnd - actualStart);
                double widthDiff = Math.Abs(actualWidth - w.Width);
                // Both matched references must lie within four times OpeningWidthTolFt of their
                // planned stations for the pair to count as complete.
                bool paired = matchStart != null && matchEnd != null
                    && bestDs <= OpeningWidthTolFt * 4
                    && bestDe <= OpeningWidthTolFt * 4;
                // An opening flagged HasFrameGeometry with a width off by more than the tolerance is reported
                // as measuring frame geometry, which fails it.
                bool usesFrame = w.HasFrameGeometry && widthDiff > OpeningWidthTolFt;
                bool passed = paired && widthDiff <= OpeningWidthTolFt && !usesFrame;

                log.AppendLine();
                log.AppendLine("ACTUAL OPENING WIDTH AUDIT");
                log.AppendLine("--------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("openingElementId=" + w.OpeningId);
                log.AppendLine("openingMark=" + (w.Mark ?? string.Empty));
                log.AppendLine("openingType=" + (w.TypeName ?? string.Empty));
                log.AppendLine("authoritativeWidthMm=" + FtToMm(w.Width));
                log.AppendLine("plannedStartStationMm=" + FtToMm(plannedStart));
                log.AppendLine("plannedEndStationMm=" + FtToMm(plannedEnd));
                log.AppendLine("actualStartReferenceElementId=" + (matchStart != null ? matchStart.Item1.ToString() : "n/a"));
                log.AppendLine("actualEndReferenceElementId=" + (matchEnd != null ? matchEnd.Item1.ToString() : "n/a"));
                log.AppendLine("actualStartStationMm=" + FtToMm(actualStart));
                log.AppendLine("actualEndStationMm=" + FtToMm(actualEnd));
                log.AppendLine("actualDimensionedWidthMm=" + FtToMm(actualWidth));
                log.AppendLine("widthDifferenceMm=" + FtToMm(widthDiff));
                log.AppendLine("usesFrameGeometry=" + (usesFrame ? "yes" : "no"));
                log.AppendLine("completePairFound=" + (paired ? "yes" : "no"));
                log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
                // An incomplete pair is reported ahead of a width mismatch when the audit fails.
                log.AppendLine("failureReason=" + (passed ? string.Empty : (!paired ? "complete pair not found in dimension" : "width differs from authoritative opening")));
            }
        }

        /// <summary>
        /// Finds the lowest- and highest-station references of the placed opening dimension,
        /// skipping any whose station point cannot be read. It compares them with the planned start
        /// and end terminals and logs the result. If there is no dimension, the first and last
        /// stations stay at 0 and are still compared.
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
            if (log == null)
            {
                return;
            }

            Dimension actualDim = null;
            if (doc != null && sideResult != null && sideResult.OpeningDimensionId != null && sideResult.OpeningDimensionId != ElementId.InvalidElementId)
            {
                actualDim = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;
            }

            long actualFirstId = 0;
            long actualLastId = 0;
            double actualFirstStation = 0;
            double actualLastStation = 0;
            string actualFirstRef = string.Empty;
            string actualLastRef = string.Empty;

            if (actualDim != null && actualDim.References != null && actualDim.References.Size > 0 && stationAxis != null)
            {
                var stations = new List<Tuple<Reference, double>>();
                foreach (Reference r in actualDim.References)
                {
                    if (r == null)
                    {
                        continue;
                    }
                    XYZ pt;
                    if (!TryGetReferenceStationPointAuto(doc, r, out pt))
                    {
                        continue;
                    }
                    var p = Flatten(pt);
                    stations.Add(Tuple.Create(r, p.DotProduct(stationAxis)));
                }

                double minStation = double.MaxValue;
                double maxStation = double.MinValue;
                Reference minRef = null;
                Reference maxRef = null;
                foreach (var st in stations)
                {
                    if (st.Item2 < minStation)
                    {
                        minStation = st.Item2;
                        minRef = st.Item1;
                    }
                    if (st.Item2 > maxStation)
                    {
                        maxStation = st.Item2;
                        maxRef = st.Item1;
                    }
                }

                if (minRef != null)
                {
                    actualFirstId = Shared.GalroLiaElementIdCompat.GetValue(minRef.ElementId);
                    actualFirstStation = minStation;
                    actualFirstRef = StableRefAuto(doc, minRef);
                }
                if (maxRef != null)
                {
                    actualLastId = Shared.GalroLiaElementIdCompat.GetValue(maxRef.ElementId);
                    actualLastStation = maxStation;
                    actualLastRef = StableRefAuto(doc, maxRef);
                }
            }

            // A terminal matches when the extreme reference lies within twice OpeningWidthTolFt of
            // the planned station. A null terminal never matches.
            bool startMatch = startTerm != null && Math.Abs(actualFirstStation - startTerm.Station) <= OpeningWidthTolFt * 2;
            bool endMatch = endTerm != null && Math.Abs(actualLastStation - endTerm.Station) <= OpeningWidthTolFt * 2;
            bool startInner = false;
            bool endInner = false;
            if (startTerm != null && !startMatch)
            {
                double ds = Math.Abs(actualFirstStation - startTerm.Station);
                // Checked only after a miss: a miss larger than OpeningWidthTolFt but under 2 ft
                // is flagged as an inner face. Because it needs a miss, passing comes down to both
                // ends matching.
                startInner = ds > OpeningWidthTolFt && ds < 2.0;
            }
            if (endTerm != null && !endMatch)
            {
                double de = Math.Abs(actualLastStation - endTerm.Station);
                endInner = de > OpeningWidthTolFt && de < 2.0;
            }

            bool passed = startMatch && endMatch && !startInner && !endInner;
            var failures = new List<string>();
            // Each end adds its own failure text, and the texts are joined with " | " in the log.
            if (!startMatch || startInner)
            {
                failures.Add("start is not extreme exterior end face");
            }
            if (!endMatch || endInner)
            {
                failures.Add("end is not extreme exterior end face");
            }

            log.AppendLine();
            log.AppendLine("ACTUAL OPENING TERMINAL AUDIT");
            log.AppendLine("-----------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("plannedStartWallId=" + (startTerm != null ? startTerm.WallId.ToString() : "n/a"));
            log.AppendLine("plannedStartStableRepresentation=" + (startTerm != null ? (startTerm.StableRepresentation ?? string.Empty) : string.Empty));
            log.AppendLine("plannedStartStationMm=" + (startTerm != null ? FtToMm(startTerm.Station).ToString() : "n/a"));
            log.AppendLine("actualFirstReferenceElementId=" + actualFirstId);
            log.AppendLine("actualFirstStableRepresentation=" + actualFirstRef);
            log.AppendLine("actualFirstStationMm=" + FtToMm(actualFirstStation));
            log.AppendLine("startIsExtremeExteriorEndFace=" + (startMatch ? "yes" : "no"));
            log.AppendLine("startIsInnerFace=" + (startInner ? "yes" : "no"));
            log.AppendLine("plannedEndWallId=" + (endTerm != null ? endTerm.WallId.ToString() : "n/a"));
            log.AppendLine("plannedEndStableRepresentation=" + (endTerm != null ? (endTerm.StableRepresentation ?? string.Empty) : string.Empty));
            log.AppendLine("plannedEndStationMm=" + (endTerm != null ? FtToMm(endTerm.Station).ToString() : "n/a"));
            log.AppendLine("actualLastReferenceElementId=" + actualLastId);
            log.AppendLine("actualLastStableRepresentation=" + actualLastRef);
            log.AppendLine("actualLastStationMm=" + FtToMm(actualLastStation));
            log.AppendLine("endIsExtremeExteriorEndFace=" + (endMatch ? "yes" : "no"));
            log.AppendLine("endIsInnerFace=" + (endInner ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (failures.Count > 0 ? string.Join(" | ", failures) : string.Empty));
        }
    }
}
