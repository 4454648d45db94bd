/*
 * Finds door, window and curtain-wall punches on one side of a building block and turns each into
 * a station interval along a plan station axis, tagged with a stepped-facade depth group. For a
 * basic wall, its inserts are filtered by category, by the shared seenSourceIds set, and by
 * host-wall block membership, level and parallelism. Door and window edges are then resolved
 * through a fallback chain: family references, then the bounding box, then the width parameter,
 * then planar solid faces. Curtain walls use their location-line endpoints directly. Each failure
 * after a source enters seenSourceIds is logged through RejectNoteV4, and each success appends a
 * candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Matches a host depth to the stepped-plan depth group whose span overlaps the punch; depths must match within
        /// <see cref="OpeningDepthGroupToleranceFt"/>.
        /// </summary>
        private static bool TryMatchSteppedDepthGroupV4(
            double hostDepth,
            double punchStart,
            double punchEnd,
            List<OpeningDepthGroupV4> depthGroups,
            out int matchedIndex,
            out double matchedRepresentative,
            out double hostDepthDifference)
        {
            // The out values are reset first, so a false return leaves index -1, zero depth and
            // zero difference.
            matchedIndex = -1;
            matchedRepresentative = 0.0;
            hostDepthDifference = 0.0;
            if (depthGroups == null || depthGroups.Count == 0)
                return false;

            double bestDiff = double.MaxValue;
            int best = -1;
            double bestRep = 0.0;
            for (int gi = 0; gi < depthGroups.Count; gi++)
            {
                var g = depthGroups[gi];
                if (g == null)
                    continue;
                // Only groups whose station span passes ProjectedSpanOverlapsSideRangeV4 against
                // the punch span can match, so a group lying elsewhere on the facade is ignored
                // even if its depth fits.
                if (!ProjectedSpanOverlapsSideRangeV4(punchStart, punchEnd, g.StartStation, g.EndStation, ProjectionSpanTolFt))
                    continue;

                double dist;
                // Distance from hostDepth to the closed interval [MinDepth, MaxDepth], which is
                // zero inside it. For example, Min 2.0, Max 2.5 and host 2.8 give 0.3.
                if (hostDepth < g.MinDepth)
                    dist = g.MinDepth - hostDepth;
                else if (hostDepth > g.MaxDepth)
                    dist = hostDepth - g.MaxDepth;
                else
                    dist = 0.0;

                // The distance to the representative depth can replace the interval distance when
                // smaller. With the example above and RepresentativeDepth 2.75, toRep is 0.05, so
                // 0.05 is used.
                double toRep = Math.Abs(hostDepth - g.RepresentativeDepth);
                if (toRep < dist)
                    dist = toRep;

                // The strict less-than keeps the earliest group in list order when two groups tie
                // on distance. A group beyond OpeningDepthGroupToleranceFt can never be chosen,
                // even if it is the only overlapping one.
                if (dist <= OpeningDepthGroupToleranceFt && dist < bestDiff)
                {
                    bestDiff = dist;
                    best = gi;
                    bestRep = g.RepresentativeDepth;
                }
            }

            // No group both overlapped the punch and fell within tolerance.
            if (best < 0)
                return false;
            matchedIndex = best;
            matchedRepresentative = bestRep;
            hostDepthDifference = bestDiff;
            return true;
        }

        /// <summary>
        /// Authoritative host-wall scan limited to the current building block (<paramref name="blockWallIds"/>).
        /// </summary>
        private static void CollectBasicWallInsertPunchesV4(
            Document doc,
            ViewPlan plan,
            Wall w,
            ElementId planLevelId,
            XYZ stationAxis,
            int sideIndex,
            double sideStart,
            double sideEnd,
            HashSet<long> blockWallIds,
            List<OpeningDepthGroupV4> depthGroups,
            XYZ cardinalOutward,
            HashSet<long> seenSourceIds,
            List<OpeningPunchCandidateV4> candidates,
            List<RejectedOpeningPunchV4> rejects)
        {
            // Walls that fail these early checks are skipped without a reject note, because the
            // scan is over this wall's inserts and nothing has been claimed yet.
            if (w == null || doc == null)
                return;

            var locW = w.Location as LocationCurve;
            // Only walls with a straight location line are scanned, which also excludes arc walls.
            if (locW?.Curve as Line == null)
                return;
            if (w.LevelId != planLevelId)
                return;
            // Either the axis-parallel test or the side-parallel test is enough to keep the wall.
            if (!IsWallApproxParallelToAxisV4(w, stationAxis) && !FullStackDimensionCommandV3.IsParallelToSide(w, sideIndex))
                return;
            // Element ids are compared as long values through GalroLiaElementIdCompat, matching
            // how blockWallIds is keyed.
            if (blockWallIds == null || !blockWallIds.Contains(GalroLiaElementIdCompat.GetValue(w.Id)))
                return;

            IList<ElementId> fids = null;
            try
            {
                // All four flags are true, so rectangular openings, shadows, embedded walls and
                // shared embedded inserts are all requested. Any exception is swallowed and
                // treated as no inserts.
                fids = w.FindInserts(true, true, true, true);
            }
            catch
            {
                fids = null;
            }

            if (fids == null)
                return;

            foreach (var fid in fids)
            {
                if (fid == null)
                    continue;
                if (!(doc.GetElement(fid) is FamilyInstance fi) || fi.Category == null)
                    continue;

                long catId = GalroLiaElementIdCompat.GetValue(fi.Category.Id);
                OpeningPunchType kind;
                // Only Doors and Windows categories pass. Any other insert is skipped without a
                // note and without entering seenSourceIds.
                if (catId == (int)BuiltInCategory.OST_Doors)
                    kind = OpeningPunchType.Door;
                else if (catId == (int)BuiltInCategory.OST_Windows)
                    kind = OpeningPunchType.Window;
                else
                    continue;

                // The id is claimed before any validation. An insert rejected below therefore
                // stays in the set, and a later call sharing the same set skips it silently.
                if (!seenSourceIds.Add(GalroLiaElementIdCompat.GetValue(fi.Id)))
                    continue;

                // The insert's host may differ from w. An insert without a wall host is logged
                // with host id 0.
                if (!(fi.Host is Wall testWall) || testWall.Id == null)
                {
                    RejectNoteV4(rejects, kind, GalroLiaElementIdCompat.GetValue(fi.Id), 0L, "could not resolve opening edges", "unresolved");
                    continue;
                }

                long testWid = GalroLiaElementIdCompat.GetValue(testWall.Id);
                // The block, level and parallel checks are repeated on the actual host wall,
                // because it need not be w.
                if (blockWallIds == null || !blockWallIds.Contains(testWid))
                {
                    RejectNoteV4(rejects, kind, GalroLiaElementIdCompat.GetValue(fi.Id), testWid, "source wall outside current building block", "unresolved");
                    continue;
                }
                if (testWall.LevelId != planLevelId)
                {
                    RejectNoteV4(rejects, kind, GalroLiaElementIdCompat.GetValue(fi.Id), testWid, "wrong level", "unresolved");
                    continue;
                }

                XYZ hostDir;
                // hostDir is the host wall's plan direction, flipped to agree with the station
                // axis. It is the axis along which all the edge fallbacks measure.
                if (!TryGetHostDirectionAlignedToStationV4(testWall, stationAxis, out hostDir))
                {
                    RejectNoteV4(rejects, kind, GalroLiaElementIdCompat.GetValue(fi.Id), testWid, "not side-parallel", "unresolved");
                    continue;
                }
                if (!IsWallApproxParallelToAxisV4(testWall, stationAxis) && !FullStackDimensionCommandV3.IsParallelToSide(testWall, sideIndex))
                {
                    RejectNoteV4(rejects, kind, GalroLiaElementIdCompat.GetValue(fi.Id), testWid, "not side-parallel", "unresolved");
                    continue;
                }

                Reference edgeRefA;
                Reference edgeRefB;
                XYZ edgeA;
                XYZ edgeB;
                string edgeMethod;
                string edgeDecision;
                if (!TryResolveDoorWindowEdgesV4(fi, testWall, hostDir, plan, out edgeA, out edgeB, out edgeRefA, out edgeRefB, out edgeMethod, out edgeDecision))
                {
                    RejectNoteV4(rejects, kind, GalroLiaElementIdCompat.GetValue(fi.Id), testWid, "could not resolve opening edges", "unresolved");
                    continue;
                }

                // Both edges are projected onto the station axis and ordered, so edge order does
                // not matter. For example, edge stations 12.5 and 9.0 give start 9.0, end 12.5 and
                // width 3.5.
                double sEdge0 = edgeA.DotProduct(stationAxis);
                double sEdge1 = edgeB.DotProduct(stationAxis);
                double start = Math.Min(sEdge0, sEdge1);
                double end = Math.Max(sEdge0, sEdge1);
                double width = end - start;
                // The comparison is less-than-or-equal, so a width exactly equal to
                // OpeningPunchMinWidthFt is rejected.
                if (width <= OpeningPunchMinWidthFt)
                {
                    RejectNoteV4(rejects, kind, GalroLiaElementIdCompat.GetValue(fi.Id), testWid, "width below minimum", edgeMethod);
                    continue;
                }

                if (!ProjectedSpanOverlapsSideRangeV4(start, end, sideStart, sideEnd, ProjectionSpanTolFt))
                {
                    RejectNoteV4(rejects, kind, GalroLiaElementIdCompat.GetValue(fi.Id), testWid, "outside side range", edgeMethod);
                    continue;
                }

                // Host depth is computed from the host wall, not from w, against the side's
                // cardinal outward direction.
                double hostDepth = ComputeHostDepthV4(testWall, stationAxis, cardinalOutward);
                int matchedDepthIndex;
                double representativeDepth;
                double matchedDepthDifferenceFt;
                if (!TryMatchSteppedDepthGroupV4(
                        hostDepth,
                        start,
                        end,
                        depthGroups,
                        out matchedDepthIndex,
                        out representativeDepth,
                        out matchedDepthDifferenceFt))
                {
                    RejectNoteV4(rejects, kind, GalroLiaElementIdCompat.GetValue(fi.Id), testWid, "no matching stepped facade depth group", edgeMethod);
                    continue;
                }

                // No decimal cleanup happens here, so the Raw fields copy start, end and width and
                // the sanitized fields stay null. HostDepthDifferenceFt and
                // MatchedDepthDifferenceFt receive the same value, and the plane offset is the
                // representative depth rather than the wall's own depth.
                candidates.Add(new OpeningPunchCandidateV4
                {
                    Kind = kind,
                    Source = fi,
                    SourceId = GalroLiaElementIdCompat.GetValue(fi.Id),
                    HostWall = testWall,
                    HostWallId = testWid,
                    CandidateEdgeA = edgeA,
                    CandidateEdgeB = edgeB,
                    CandidateEdgeRefA = edgeRefA,
                    CandidateEdgeRefB = edgeRefB,
                    Start = start,
                    End = end,
                    Center = 0.5 * (start + end),
                    HostDepth = hostDepth,
                    Width = width,
                    CurtainFallback = false,
                    CurtainPanelId = 0L,
                    CandidateResultCategory = edgeDecision,
                    CurtainCellIndex = 0,
                    EdgeDetectionMethod = edgeMethod,
                    DepthDimensionPlaneOffsetFt = representativeDepth,
                    RepresentativeDepth = representativeDepth,
                    HostDepthDifferenceFt = matchedDepthDifferenceFt,
                    MatchedDepthGroupIndex = matchedDepthIndex,
                    MatchedDepthDifferenceFt = matchedDepthDifferenceFt,
                    RawStart = start,
                    RawEnd = end,
                    RawWidth = width,
                    DecimalClean = false,
                    DecimalCleanEdgeA = null,
                    DecimalCleanEdgeB = null,
                    DecimalSanitizeApplied = false,
                    CandidateEdgeADecimalSanitized = null,
                    CandidateEdgeBDecimalSanitized = null
                });
            }
        }

        /// <summary>
        /// System curtain / storefront walls: the location-curve span is used as the punch when it passes the side,
        /// level and depth-group checks.
        /// </summary>
        private static void TryCollectCurtainPunchV4(
            Wall curtain,
            ElementId planLevelId,
            XYZ stationAxis,
            int sideIndex,
            double sideStart,
            double sideEnd,
            HashSet<long> blockWallIds,
            List<OpeningDepthGroupV4> depthGroups,
            XYZ cardinalOutward,
            HashSet<long> seenSourceIds,
            List<OpeningPunchCandidateV4> candidates,
            List<RejectedOpeningPunchV4> rejects)
        {
            if (curtain == null)
                return;

            long id = GalroLiaElementIdCompat.GetValue(curtain.Id);
            // A curtain wall already in seenSourceIds returns without a note. Every later failure
            // is logged, because the id has now been claimed.
            if (!seenSourceIds.Add(id))
                return;

            // The curtain wall is both source and host, so the same id fills both reject fields.
            if (blockWallIds == null || !blockWallIds.Contains(id))
            {
                RejectNoteV4(rejects, OpeningPunchType.CurtainWall, id, id, "source wall outside current building block", "unresolved");
                return;
            }

            // The curtain wall needs a straight location line, since its endpoints become the
            // punch edges.
            if (!(curtain.Location is LocationCurve lc) || !(lc.Curve as Line is Line ln))
            {
                RejectNoteV4(rejects, OpeningPunchType.CurtainWall, id, id, "missing location", "unresolved");
                return;
            }

            if (curtain.LevelId != planLevelId)
            {
                RejectNoteV4(rejects, OpeningPunchType.CurtainWall, id, id, "wrong level", "unresolved");
                return;
            }

            if (!IsWallApproxParallelToAxisV4(curtain, stationAxis) && !FullStackDimensionCommandV3.IsParallelToSide(curtain, sideIndex))
            {
                RejectNoteV4(rejects, OpeningPunchType.CurtainWall, id, id, "not side-parallel", "unresolved");
                return;
            }

            // The endpoints are flattened to z = 0 and used as edges A and B. No geometry
            // references exist for them, so the candidate carries null references.
            var p0 = ln.GetEndPoint(0);
            var p1 = ln.GetEndPoint(1);
            XYZ a = new XYZ(p0.X, p0.Y, 0);
            XYZ b = new XYZ(p1.X, p1.Y, 0);
            double sA = a.DotProduct(stationAxis);
            double sB = b.DotProduct(stationAxis);
            double start = Math.Min(sA, sB);
            double end = Math.Max(sA, sB);
            double width = end - start;
            // The span is the full projected wall length along the station axis. A wall
            // perpendicular to the axis projects to nearly zero width and fails here.
            if (width <= OpeningPunchMinWidthFt)
            {
                RejectNoteV4(rejects, OpeningPunchType.CurtainWall, id, id, "width below minimum", "unresolved");
                return;
            }

            if (!ProjectedSpanOverlapsSideRangeV4(start, end, sideStart, sideEnd, ProjectionSpanTolFt))
            {
                RejectNoteV4(rejects, OpeningPunchType.CurtainWall, id, id, "outside side range", "unresolved");
                return;
            }

            double hostDepth = ComputeHostDepthV4(curtain, stationAxis, cardinalOutward);
            int matchedDepthIndex;
            double representativeDepth;
            double matchedDepthDifferenceFt;
            if (!TryMatchSteppedDepthGroupV4(
                    hostDepth,
                    start,
                    end,
                    depthGroups,
                    out matchedDepthIndex,
                    out representativeDepth,
                    out matchedDepthDifferenceFt))
            {
                // Only this reject carries the location-curve method label. The earlier rejects
                // say unresolved.
                RejectNoteV4(rejects, OpeningPunchType.CurtainWall, id, id, "no matching stepped facade depth group", "location-curve");
                return;
            }

            candidates.Add(new OpeningPunchCandidateV4
            {
                Kind = OpeningPunchType.CurtainWall,
                Source = curtain,
                SourceId = id,
                HostWall = curtain,
                HostWallId = id,
                CandidateEdgeA = a,
                CandidateEdgeB = b,
                CandidateEdgeRefA = null,
                CandidateEdgeRefB = null,
                Start = start,
                End = end,
                Center = 0.5 * (start + end),
                HostDepth = hostDepth,
                Width = width,
                CurtainFallback = false,
                CurtainPanelId = 0L,
                CandidateResultCategory = "geometry-only candidate",
                CurtainCellIndex = 0,
                EdgeDetectionMethod = "location-curve",
                DepthDimensionPlaneOffsetFt = representativeDepth,
                RepresentativeDepth = representativeDepth,
                HostDepthDifferenceFt = matchedDepthDifferenceFt,
                MatchedDepthGroupIndex = matchedDepthIndex,
                MatchedDepthDifferenceFt = matchedDepthDifferenceFt,
                RawStart = start,
                RawEnd = end,
                RawWidth = width,
                DecimalClean = false,
                DecimalCleanEdgeA = null,
                DecimalCleanEdgeB = null,
                DecimalSanitizeApplied = false,
                CandidateEdgeADecimalSanitized = null,
                CandidateEdgeBDecimalSanitized = null
            });
        }

        /// <summary>
        /// Tries the four edge sources in a fixed order and returns on the first success. Only the
        /// family-reference path yields References, so later paths null edgeRefA and edgeRefB. Each
        /// fallback resets edgeA and edgeB when it fails, so the outs are null if every path fails.
        /// </summary>
        private static bool TryResolveDoorWindowEdgesV4(
            FamilyInstance fi,
            Wall hostWall,
            XYZ hostDir,
            ViewPlan plan,
            out XYZ edgeA,
            out XYZ edgeB,
            out Reference edgeRefA,
            out Reference edgeRefB,
            out string edgeMethod,
            out string decision)
        {
            edgeA = null;
            edgeB = null;
            edgeRefA = null;
            edgeRefB = null;
            edgeMethod = "unresolved";
            decision = null;

            Reference refA;
            Reference refB;
            if (TryGetFamilyOpeningReferences(fi, hostDir, out refA, out refB))
            {
                var pA = GetReferencePlanPoint(refA);
                var pB = GetReferencePlanPoint(refB);
                // Family references are accepted only when both plan points resolve and lie more
                // than OpeningPunchMinWidthFt apart along hostDir. Otherwise the geometric
                // fallbacks run.
                if (pA != null && pB != null &&
                    Math.Abs(pA.DotProduct(hostDir) - pB.DotProduct(hostDir)) > OpeningPunchMinWidthFt)
                {
                    edgeA = pA;
                    edgeB = pB;
                    edgeRefA = refA;
                    edgeRefB = refB;
                    edgeMethod = "family-references";
                    decision = "family-refs resolved";
                    return true;
                }
            }

            if (TryResolveEdgesFromBoundingBoxV4(fi, hostWall, hostDir, plan, out edgeA, out edgeB))
            {
                edgeRefA = null;
                edgeRefB = null;
                edgeMethod = "bounding-box";
                decision = "bounding-box geometry candidate";
                return true;
            }

            if (TryResolveEdgesFromParameterWidthV4(fi, hostDir, out edgeA, out edgeB))
            {
                edgeRefA = null;
                edgeRefB = null;
                edgeMethod = "parameter-width";
                decision = "parameter-width geometry candidate";
                return true;
            }

            if (TryResolveEdgesFromGeometryFacesV4(fi, hostDir, plan, out edgeA, out edgeB))
            {
                edgeRefA = null;
                edgeRefB = null;
                edgeMethod = "geometry-faces";
                decision = "geometry-face candidate";
                return true;
            }

            edgeMethod = "unresolved";
            return false;
        }

        /// <summary>
        /// Bounding box corners → min/max stations along hostDir, placed on the host wall's location line
        /// (raw non-decimal stations).
        /// </summary>
        private static bool TryResolveEdgesFromBoundingBoxV4(
            FamilyInstance fi,
            Wall hostWall,
            XYZ hostDir,
            ViewPlan plan,
            out XYZ edgeA,
            out XYZ edgeB)
        {
            edgeA = null;
            edgeB = null;
            if (fi == null || hostWall == null || hostDir == null)
                return false;

            // The view-specific bounding box is tried first. The model bounding box is the
            // fallback when the plan is null, the call throws, or it returns null.
            BoundingBoxXYZ bb = null;
            try
            {
                if (plan != null)
                    bb = fi.get_BoundingBox(plan);
            }
            catch
            {
                bb = null;
            }

            if (bb == null)
            {
                try
                {
                    bb = fi.get_BoundingBox(null);
                }
                catch
                {
                    bb = null;
                }
            }

            if (bb == null || bb.Min == null || bb.Max == null)
                return false;

            XYZ min = bb.Min;
            XYZ max = bb.Max;
            Transform tf = bb.Transform;
            // All eight corners are taken because the box transform may rotate it. An axis-aligned
            // min and max alone would then misstate the extent along hostDir.
            XYZ[] corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(min.X, max.Y, max.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, max.Z)
            };

            double localMin = double.MaxValue;
            double localMax = double.MinValue;
            for (int i = 0; i < corners.Length; i++)
            {
                // Corners are mapped to model coordinates when a transform exists, then flattened
                // before projection.
                XYZ c = tf != null ? tf.OfPoint(corners[i]) : corners[i];
                XYZ planPt = new XYZ(c.X, c.Y, 0.0);
                double s = planPt.DotProduct(hostDir);
                if (s < localMin)
                    localMin = s;
                if (s > localMax)
                    localMax = s;
            }

            if (localMax - localMin <= OpeningPunchMinWidthFt)
                return false;

            // The interval is anchored on the host wall's straight location line, so the edges
            // land on the wall rather than on the family's own position.
            var wallLc = hostWall.Location as LocationCurve;
            var line = wallLc?.Curve as Line;
            if (line == null)
                return false;

            XYZ wp0 = line.GetEndPoint(0);
            XYZ proj0 = new XYZ(wp0.X, wp0.Y, 0.0);
            // proj0 + hostDir * (s − dist0) has station s along unit hostDir. For example, dist0
            // 10, localMin 13 and localMax 16 place the edges 3 and 6 feet from the wall start.
            double dist0 = proj0.DotProduct(hostDir);

            // Place the bbox station interval on the wall line
            edgeA = proj0 + hostDir * (localMin - dist0);
            edgeB = proj0 + hostDir * (localMax - dist0);
            return true;
        }

        /// <summary>
        /// LocationPoint.Point ± half the width parameter along hostDir.
        /// </summary>
        private static bool TryResolveEdgesFromParameterWidthV4(
            FamilyInstance fi,
            XYZ hostDir,
            out XYZ edgeA,
            out XYZ edgeB)
        {
            edgeA = null;
            edgeB = null;
            if (fi == null || hostDir == null)
                return false;

            var lp = fi.Location as LocationPoint;
            if (lp == null || lp.Point == null)
                return false;

            double widthFt;
            if (!TryGetDoorWindowWidthParameterV4(fi, out widthFt))
                return false;

            // The edges are centered on the flattened location point. For example, a width of 3.0
            // puts them 1.5 feet either side along hostDir.
            var pt = new XYZ(lp.Point.X, lp.Point.Y, 0.0);
            edgeA = pt - hostDir * (widthFt * 0.5);
            edgeB = pt + hostDir * (widthFt * 0.5);
            return true;
        }

        /// <summary>
        /// The lookup order is the built-in family width, instance Width, type Width, instance
        /// Rough Width, then type Rough Width. The first double value above OpeningPunchMinWidthFt
        /// wins.
        /// </summary>
        private static bool TryGetDoorWindowWidthParameterV4(FamilyInstance fi, out double widthFeet)
        {
            widthFeet = 0.0;
            if (fi == null)
                return false;

            if (TryReadPositiveWidthParamV4(fi.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM), out widthFeet))
                return true;
            if (TryReadPositiveWidthParamV4(fi.LookupParameter("Width"), out widthFeet))
                return true;

            var sym = fi.Symbol;
            if (sym != null && TryReadPositiveWidthParamV4(sym.LookupParameter("Width"), out widthFeet))
                return true;

            if (TryReadPositiveWidthParamV4(fi.LookupParameter("Rough Width"), out widthFeet))
                return true;
            if (sym != null && TryReadPositiveWidthParamV4(sym.LookupParameter("Rough Width"), out widthFeet))
                return true;

            return false;
        }

        private static bool TryReadPositiveWidthParamV4(Parameter p, out double widthFeet)
        {
            widthFeet = 0.0;
            // Non-double parameters, such as text entries named Width, are ignored. AsDouble
            // returns internal length units, which are feet.
            if (p == null || p.StorageType != StorageType.Double)
                return false;
            double w = p.AsDouble();
            if (w <= OpeningPunchMinWidthFt)
                return false;
            widthFeet = w;
            return true;
        }

        /// <summary>
        /// Scan solid face plan origins along hostDir; min/max stations are interpreted as edge A/B (raw non-decimal stations).
        /// </summary>
        private static bool TryResolveEdgesFromGeometryFacesV4(
            FamilyInstance fi,
            XYZ hostDir,
            ViewPlan plan,
            out XYZ edgeA,
            out XYZ edgeB)
        {
            edgeA = null;
            edgeB = null;
            if (fi == null || hostDir == null)
                return false;

            // References are computed and non-visible objects included. The plan view, when
            // present, limits geometry to what that view extracts.
            Options opt = new Options();
            opt.ComputeReferences = true;
            opt.IncludeNonVisibleObjects = true;
            if (plan != null)
                opt.View = plan;

            GeometryElement ge = null;
            try
            {
                ge = fi.get_Geometry(opt);
            }
            catch
            {
                ge = null;
            }

            if (ge == null)
                return false;

            List<double> stations = new List<double>();
            CollectPlanarFaceStationsAlongDirV4(ge, hostDir, stations);

            // At least two distinct stations are needed to form an interval.
            if (stations.Count < 2)
                return false;

            // Only the outermost stations are used, so inner faces such as frame or sash faces are
            // ignored.
            stations.Sort();
            double s0 = stations[0];
            double s1 = stations[stations.Count - 1];
            if (s1 - s0 <= OpeningPunchMinWidthFt)
                return false;

            XYZ center;
            var lp = fi.Location as LocationPoint;
            // Without a location point, the edges are placed on the line through the origin. Their
            // stations are still s0 and s1 because hostDir is unit length.
            if (lp?.Point != null)
                center = new XYZ(lp.Point.X, lp.Point.Y, 0.0);
            else
                center = XYZ.Zero;

            double centerDist = center.DotProduct(hostDir);

            edgeA = center + hostDir * (s0 - centerDist);
            edgeB = center + hostDir * (s1 - centerDist);
            return true;
        }

        private static void CollectPlanarFaceStationsAlongDirV4(
            GeometryElement ge,
            XYZ hostDir,
            List<double> stations)
        {
            if (ge == null)
                return;

            // Keep only faces whose plan normal lies within 5 degrees of hostDir
            double cosMinAlignH = Math.Cos(5.0 * Math.PI / 180.0);

            foreach (GeometryObject go in ge)
            {
                if (go is Solid solid && solid.Faces != null)
                {
                    foreach (var facesObj in solid.Faces)
                    {
                        var face = facesObj as Face;
                        if (!(face is PlanarFace pf))
                            continue;

                        XYZ nRaw = pf.FaceNormal;
                        XYZ n = new XYZ(nRaw.X, nRaw.Y, 0.0);
                        // Horizontal faces flatten to a zero normal and are skipped.
                        if (n.GetLength() < 1e-9)
                            continue;
                        n = n.Normalize();

                        if (Math.Abs(n.DotProduct(hostDir)) < cosMinAlignH)
                            continue;

                        // For a face whose normal is near hostDir, the origin's station
                        // approximates the station of the face's plane.
                        XYZ organn = pf.Origin;
                        XYZ org = new XYZ(organn.X, organn.Y, 0.0);
                        double sta = org.DotProduct(hostDir);
                        bool dup = false;
                        // A linear scan drops stations within FaceStationDedupTolFt of one already
                        // kept. Both faces of a thin element at nearly equal stations therefore
                        // give one entry.
                        for (int i = 0; i < stations.Count; i++)
                        {
                            if (Math.Abs(stations[i] - sta) <= FaceStationDedupTolFt)
                            {
                                dup = true;
                                break;
                            }
                        }

                        if (!dup)
                            stations.Add(sta);
                    }

                    continue;
                }

                // Nested family geometry is recursed into with the same stations list. A failing
                // GetInstanceGeometry is swallowed, and the null result makes the recursive call
                // return immediately.
                if (go is GeometryInstance gi)
                {
                    GeometryElement sub = null;
                    try
                    {
                        sub = gi.GetInstanceGeometry();
                    }
                    catch
                    {
                        sub = null;
                    }

                    CollectPlanarFaceStationsAlongDirV4(sub, hostDir, stations);
                }
            }
        }

        private static bool TryGetHostDirectionAlignedToStationV4(Wall hostWall, XYZ stationAxis, out XYZ hostDir)
        {
            hostDir = null;
            var lc = hostWall?.Location as LocationCurve;
            var line = lc?.Curve as Line;
            if (line == null || stationAxis == null)
                return false;

            // The wall direction is flattened to plan. A zero-length or vertical run is rejected
            // before normalizing.
            XYZ raw = line.GetEndPoint(1) - line.GetEndPoint(0);
            XYZ dir = new XYZ(raw.X, raw.Y, 0.0);
            if (dir.GetLength() < 1e-9)
                return false;

            dir = dir.Normalize();
            XYZ axis = NormalizePlanAxisV4(stationAxis);
            if (axis == null)
                return false;

            // The direction is flipped so its dot with the normalized station axis is nonnegative.
            // A wall drawn against the axis thus yields increasing stations from edge A to edge B.
            // A wall exactly perpendicular to the axis keeps its drawn direction.
            if (dir.DotProduct(axis) < 0.0)
                dir = dir.Negate();

            hostDir = dir;
            return true;
        }
    }
}
