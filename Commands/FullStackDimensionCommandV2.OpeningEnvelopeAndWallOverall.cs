/*
 * For one facade side of a building block, finds the station bands along which each straight
 * exterior wall's face is the frontmost, and writes a text report of the candidates, the visible
 * intervals and the fully hidden walls. BuildVisibleOpeningEnvelopeV3 turns each wall into a
 * candidate through TryBuildOpeningEnvelopeCandidateV3. A candidate is a station span on the plan
 * axis, a foreground depth along the side's cardinal outward direction and optional boundary face
 * references. BuildRawVisibleIntervalsV3 then cuts the axis at every candidate endpoint and gives
 * each band to the deepest covering candidate, and MergeVisibleIntervalsV3 joins adjacent bands
 * that have the same owner. The CreateAutomaticWallAndOverallOnlyV2 overloads fill the optional
 * arguments with null and pass the call on to a fuller overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Architecture;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        // ============================================================================
        // Opening Envelope V3
        //
        // Visible block exterior segments are raw/visible-only:
        //   - segment length comes only from actual wall geometry
        //   - projected endpoints are raw projections onto the station axis
        //   - endpoints are never trimmed by neighbors or adjacent perpendicular walls
        //   - foreground occlusion is an interval operation (line-of-sight envelope)
        // ============================================================================

        // ---------------------------------------------------------------------
        // Visible opening-envelope builder (diagnostic path)
        //
        // Question per candidate: "would a human see this wall's outward face
        // from this side, or would a different wall's face already cover it?"
        //
        // Algorithm:
        //   1. Build CANDIDATES: project block exterior walls onto the block's
        //      station axis, producing raw 1D envelopes (StartStation, EndStation)
        //      and a ForegroundDepth measured from cardinal outward.
        //   2. Build VISIBLE INTERVALS: walk through station breakpoints and pick,
        //      for each 1D band, the candidate with the largest ForegroundDepth.
        //      It is in front of all others over that band → owner.
        //   3. Merge consecutive intervals with the same owner.
        //
        // No new walls are created. No wall is trimmed. Pure function over the
        // input walls + station axis.
        // ---------------------------------------------------------------------
        private static List<ExteriorForegroundInterval> BuildVisibleOpeningEnvelopeV3(
            List<Wall> blockExteriorWalls,
            XYZ wallDir,
            XYZ stationAxis,
            int sideIndex,
            out string diagnostic)
        {
            // sb collects the report, and visible starts empty so each early return still hands
            // back a non-null list with the diagnostic set.
            var sb = new StringBuilder();
            var visible = new List<ExteriorForegroundInterval>();

            sb.AppendLine("==================================================");
            sb.AppendLine("SIDE: " + FullStackDimensionCommandV3.SideName(sideIndex));
            sb.AppendLine("==================================================");
            sb.AppendLine();

            // A null or zero-length axis cannot define stations, so the report ends after the
            // header and one error line.
            if (stationAxis == null || stationAxis.GetLength() < 1e-9)
            {
                sb.AppendLine("ERROR: invalid stationAxis");
                diagnostic = sb.ToString();
                return visible;
            }

            // Z is dropped so stations are plan distances. An axis that points straight up has no
            // plan part and is rejected. The normalize below makes each station a real distance in
            // feet.
            XYZ axisPlan = new XYZ(stationAxis.X, stationAxis.Y, 0);
            if (axisPlan.GetLength() < 1e-9)
            {
                sb.AppendLine("ERROR: stationAxis has no plan component");
                diagnostic = sb.ToString();
                return visible;
            }
            axisPlan = axisPlan.Normalize();

            // Depth is measured along this direction: a larger dot product with it means the wall
            // sits further out on this side.
            XYZ cardinalOutward = FullStackDimensionCommandV3.FacadeCardinalOutward(sideIndex);

            // ---------------------------------------
            // 1. Build CANDIDATES (raw envelopes)
            // ---------------------------------------
            var candidates = new List<ExteriorEnvelopeCandidate>();
            // A null wall list counts as empty. Walls that fail the candidate tests are dropped
            // here and never appear in the report, not even as hidden.
            for (int i = 0; i < (blockExteriorWalls?.Count ?? 0); i++)
            {
                if (TryBuildOpeningEnvelopeCandidateV3(
                    blockExteriorWalls[i], axisPlan, cardinalOutward,
                    out ExteriorEnvelopeCandidate cand))
                {
                    candidates.Add(cand);
                }
            }

            sb.AppendLine("CANDIDATES");
            sb.AppendLine("----------");
            if (candidates.Count == 0)
            {
                sb.AppendLine("(none)");
            }
            else
            {
                // Sorting by WallId keeps the report order stable whatever order the walls came
                // in.
                foreach (var c in candidates.OrderBy(x => x.WallId))
                {
                    sb.AppendLine(
                        "WallId=" + c.WallId +
                        ", kind=" + (IsCurtainWall(c.Wall) ? "CurtainWall" : "BasicWall"));
                    sb.AppendLine("  endpoint0=[" + FormatXyzMm(c.RefP0) + "]");
                    sb.AppendLine("  endpoint1=[" + FormatXyzMm(c.RefP1) + "]");
                    sb.AppendLine(
                        "  StartStationMm=" + FtToMmRound(c.StartStation) +
                        ", EndStationMm=" + FtToMmRound(c.EndStation));
                    sb.AppendLine(
                        "  ForegroundDepthMm=" + FtToMmRound(c.ForegroundDepth));
                    sb.AppendLine(
                        "  startBoundaryRefResolved=" + (c.StartBoundaryRef != null ? "yes" : "no") +
                        ", endBoundaryRefResolved=" + (c.EndBoundaryRef != null ? "yes" : "no"));
                }
            }
            sb.AppendLine();

            // ---------------------------------------
            // 2. Build VISIBLE INTERVALS
            // ---------------------------------------
            visible = MergeVisibleIntervalsV3(BuildRawVisibleIntervalsV3(candidates));

            sb.AppendLine("VISIBLE INTERVALS");
            sb.AppendLine("-----------------");
            if (visible.Count == 0)
            {
                sb.AppendLine("(none)");
            }
            else
            {
                for (int i = 0; i < visible.Count; i++)
                {
                    var iv = visible[i];
                    // Owner is checked for null before each use, and 0 is printed in place of a
                    // missing id or depth.
                    var ow = iv.Owner;
                    sb.AppendLine(
                        "interval[" + i +
                        "] StartStationMm=" + FtToMmRound(iv.StartStation) +
                        ", EndStationMm=" + FtToMmRound(iv.EndStation) +
                        ", lengthMm=" + FtToMmRound(iv.EndStation - iv.StartStation) +
                        ", OwnerWallId=" + (ow != null ? ow.WallId : 0) +
                        ", kind=" + ((ow != null && IsCurtainWall(ow.Wall)) ? "CurtainWall" : "BasicWall") +
                        ", ForegroundDepthMm=" + (ow != null ? FtToMmRound(ow.ForegroundDepth) : 0));
                }
            }
            sb.AppendLine();

            // ---------------------------------------
            // 3. REJECTED / FULLY HIDDEN WALLS
            // ---------------------------------------
            var ownerSet = new HashSet<long>();
            foreach (var iv in visible)
            {
                if (iv.Owner != null)
                {
                    ownerSet.Add(iv.Owner.WallId);
                }
            }

            sb.AppendLine("REJECTED / FULLY HIDDEN WALLS");
            sb.AppendLine("-----------------------------");
            int rejectedCount = 0;
            foreach (var c in candidates.OrderBy(x => x.WallId))
            {
                if (!ownerSet.Contains(c.WallId))
                {
                    rejectedCount++;
                    sb.AppendLine(
                        "WallId=" + c.WallId +
                        ", StartStationMm=" + FtToMmRound(c.StartStation) +
                        ", EndStationMm=" + FtToMmRound(c.EndStation) +
                        ", ForegroundDepthMm=" + FtToMmRound(c.ForegroundDepth) +
                        ", reason=fully covered by foreground wall(s)");
                }
            }
            if (rejectedCount == 0)
            {
                sb.AppendLine("(none)");
            }
            sb.AppendLine();

            // The totals sum up the sections above so that different sides or runs can be compared
            // at a glance.
            sb.AppendLine("TOTALS");
            sb.AppendLine("------");
            sb.AppendLine("candidates=" + candidates.Count);
            sb.AppendLine("visibleIntervals=" + visible.Count);
            sb.AppendLine("visibleOwnerWalls=" + ownerSet.Count);
            sb.AppendLine("fullyHiddenWalls=" + rejectedCount);

            diagnostic = sb.ToString();
            return visible;
        }

        private static bool TryBuildOpeningEnvelopeCandidateV3(
            Wall w,
            XYZ stationAxis,
            XYZ cardinalOutward,
            out ExteriorEnvelopeCandidate candidate)
        {
            candidate = null;
            // A null wall or id yields no candidate, and the caller skips it.
            if (w == null || w.Id == null) return false;

            // Only walls whose location is a straight Line are used, so arc walls and walls
            // without a location curve give no candidate.
            if (!(w.Location is LocationCurve locationCurve) || !(locationCurve.Curve is Line))
            {
                // Raw-only: no straight location curve -> skip (no trim, no synthetic ends).
                return false;
            }

            var line = locationCurve.Curve as Line;
            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            // Endpoints are flattened to plan, so wall base elevation never affects stations or
            // depth.
            XYZ p0xy = new XYZ(p0.X, p0.Y, 0);
            XYZ p1xy = new XYZ(p1.X, p1.Y, 0);
            XYZ edge = p1xy - p0xy;
            // A wall whose two endpoints meet in plan has no direction and is skipped before
            // Normalize.
            if (edge.GetLength() < 1e-9) return false;
            edge = edge.Normalize();

            // Skip walls that are more than 5° off parallel to the station axis.
            double paraThreshold = Math.Cos(5.0 * Math.PI / 180.0);
            if (Math.Abs(edge.DotProduct(stationAxis)) < paraThreshold)
            {
                return false;
            }

            // Stations are the plan endpoints dotted with the unit axis. Min and max make wall
            // direction irrelevant: with axis (1,0), endpoints (10,0) and (2,0) give start 2 and
            // end 10.
            double proj0 = p0xy.DotProduct(stationAxis);
            double proj1 = p1xy.DotProduct(stationAxis);
            double startStation = Math.Min(proj0, proj1);
            double endStation = Math.Max(proj0, proj1);
            // Spans no longer than OpeningEnvelopeMinSpanFt are dropped, including a span exactly
            // equal to it.
            if (endStation - startStation <= OpeningEnvelopeMinSpanFt)
            {
                return false;
            }

            double foregroundDepth = ComputeExteriorForegroundDepthV3(w, p0xy, p1xy, cardinalOutward);

            Reference startBoundaryRef = null;
            Reference endBoundaryRef = null;
            XYZ startBoundaryPoint = null;
            XYZ endBoundaryPoint = null;
            // A failed face lookup leaves all four outputs null. The candidate is still built, and
            // the report then shows "no" for the resolved refs.
            TryResolveEnvelopeBoundaryFacesV3(
                w,
                stationAxis,
                startStation,
                endStation,
                out startBoundaryRef,
                out endBoundaryRef,
                out startBoundaryPoint,
                out endBoundaryPoint);

            candidate = new ExteriorEnvelopeCandidate
            {
                Wall = w,
                WallId = GalroLiaElementIdCompat.GetValue(w.Id),
                StartStation = startStation,
                EndStation = endStation,
                ForegroundDepth = foregroundDepth,
                StartBoundaryRef = startBoundaryRef,
                EndBoundaryRef = endBoundaryRef,
                StartBoundaryPoint = startBoundaryPoint,
                EndBoundaryPoint = endBoundaryPoint,
                RefP0 = p0xy,
                RefP1 = p1xy
            };
            return true;
        }

        /// <summary>
        /// Returns the wall's outermost extent along cardinalOutward. It tries three sources in
        /// order: the centreline offset by half the thickness along Orientation, then the exterior
        /// shell side faces, then the bare centreline midpoint.
        /// </summary>
        private static double ComputeExteriorForegroundDepthV3(
            Wall w,
            XYZ p0xy,
            XYZ p1xy,
            XYZ cardinalOutward)
        {
            XYZ mid = (p0xy + p1xy) * 0.5;
            double halfWidth = GetWallHalfWidth(w);

            XYZ wallDir = null;
            // Orientation is read inside try, so a throw falls through to the face-based fallback
            // and is not raised.
            try { wallDir = w.Orientation; } catch { wallDir = null; }

            if (wallDir != null)
            {
                XYZ wallDirPlan = new XYZ(wallDir.X, wallDir.Y, 0);
                if (wallDirPlan.GetLength() > 1e-9)
                {
                    wallDirPlan = wallDirPlan.Normalize();
                    // The midpoint is offset half a width to both sides, and the larger depth is
                    // kept, so the result does not depend on which way Orientation points. For
                    // example, with a midpoint depth of 100 and a half width of 0.5, an
                    // orientation parallel or opposite to outward gives 100.5, and a perpendicular
                    // one gives 100.
                    double depthPos = (mid + wallDirPlan * halfWidth).DotProduct(cardinalOutward);
                    double depthNeg = (mid - wallDirPlan * halfWidth).DotProduct(cardinalOutward);
                    return Math.Max(depthPos, depthNeg);
                }
            }

            try
            {
                // This is the second fallback. It takes the outermost exterior shell face point
                // along cardinal outward. Faces that cannot be turned into a FaceRefInfo are ignored,
                // and any exception drops through to the centreline.
                var sideFaces = HostObjectUtils.GetSideFaces(w, ShellLayerType.Exterior);
                if (sideFaces != null)
                {
                    // Takes the largest outward depth among the face origins, flattened to plan.
                    // any records whether at least one face converted, so negative infinity is
                    // never returned.
                    double depth = double.NegativeInfinity;
                    bool any = false;
                    foreach (var faceRef in sideFaces)
                    {
                        if (TryBuildFaceRefFromReference(w, faceRef, out FaceRefInfo fr))
                        {
                            var pFace = new XYZ(fr.Origin.X, fr.Origin.Y, 0);
                            double d = pFace.DotProduct(cardinalOutward);
                            if (!any || d > depth) { depth = d; any = true; }
                        }
                    }
                    if (any) return depth;
                }
            }
            catch { }

            // This is the last resort: the centreline midpoint, which ignores wall thickness.
            return mid.DotProduct(cardinalOutward);
        }

        /// <summary>
        /// Picks the wall's two side faces along the station axis and gives each envelope end the
        /// face whose origin station is nearest. On failure the outputs stay null.
        /// </summary>
        private static void TryResolveEnvelopeBoundaryFacesV3(
            Wall w,
            XYZ stationAxis,
            double startStation,
            double endStation,
            out Reference startRef,
            out Reference endRef,
            out XYZ startPt,
            out XYZ endPt)
        {
            startRef = null;
            endRef = null;
            startPt = null;
            endPt = null;

            // The side diagnostic and side indices are not used here. Only the two faces feed the
            // choice below.
            if (!TryGetWallDimensionSideFaces(
                    w, stationAxis,
                    out FaceRefInfo negFace, out FaceRefInfo posFace,
                    out int negSide, out int posSide,
                    out string sideDiag))
            {
                return;
            }
            // stationAxis has zero Z, so the face origin's height does not change its station.
            // Ties go to negFace. If both origins sit near one end, the same face can serve both
            // ends: with start 0 and end 10, faces at 5 and 20 both resolve to the face at 5.
            FaceRefInfo startFace = Math.Abs(negFace.Origin.DotProduct(stationAxis) - startStation) <= Math.Abs(posFace.Origin.DotProduct(stationAxis) - startStation)
                ? negFace
                : posFace;
            FaceRefInfo endFace = Math.Abs(negFace.Origin.DotProduct(stationAxis) - endStation) <= Math.Abs(posFace.Origin.DotProduct(stationAxis) - endStation)
                ? negFace
                : posFace;

            startRef = startFace.Reference;
            endRef = endFace.Reference;
            // The stored boundary points are flattened to plan like the candidate endpoints.
            startPt = new XYZ(startFace.Origin.X, startFace.Origin.Y, 0);
            endPt = new XYZ(endFace.Origin.X, endFace.Origin.Y, 0);
        }

        /// <summary>
        /// Raw visible intervals from 1D candidate station intervals.
        /// Walk breakpoints in station order; only include bands actually covered by at
        /// least one candidate (gaps are skipped).
        /// </summary>
        private static List<ExteriorForegroundInterval> BuildRawVisibleIntervalsV3(
            List<ExteriorEnvelopeCandidate> candidates)
        {
            var visible = new List<ExteriorForegroundInterval>();
            // With no candidates there are no breakpoints, so an empty list is returned.
            if (candidates == null || candidates.Count == 0) return visible;

            // Each candidate adds its two ends, so every change in which walls cover a spot falls
            // on a breakpoint.
            var breakpoints = new List<double>();
            foreach (var c in candidates)
            {
                breakpoints.Add(c.StartStation);
                breakpoints.Add(c.EndStation);
            }
            breakpoints.Sort();

            var distinct = new List<double>();
            // A point within the tolerance of the last kept point is folded into it. The
            // comparison is with the last kept point, not the previous raw one.
            foreach (var p in breakpoints)
            {
                if (distinct.Count == 0 || Math.Abs(p - distinct[distinct.Count - 1]) > OpeningEnvelopeBreakpointTolFt)
                {
                    distinct.Add(p);
                }
            }

            // Worked case: A on [0,10] at depth 5 and B on [4,6] at depth 8 give breakpoints 0, 4,
            // 6 and 10. The bands become [0,4] for A, [4,6] for B and [6,10] for A.
            for (int i = 0; i < distinct.Count - 1; i++)
            {
                double sa = distinct[i];
                double sb = distinct[i + 1];
                if (sb - sa < OpeningEnvelopeBreakpointTolFt) continue;

                // Each candidate edge is a breakpoint, so a candidate covers either a whole band
                // or none of it. Testing the band midpoint is therefore enough.
                double mid = 0.5 * (sa + sb);

                ExteriorEnvelopeCandidate best = null;
                for (int k = 0; k < candidates.Count; k++)
                {
                    ExteriorEnvelopeCandidate c = candidates[k];
                    // Both the tolerance-padded bounds and the 1e-9 bounds must hold, so the
                    // tighter of the two decides coverage.
                    bool covers = c.StartStation - OpeningEnvelopeBreakpointTolFt <= mid &&
                                  c.EndStation + OpeningEnvelopeBreakpointTolFt >= mid &&
                                  mid >= c.StartStation - 1e-9 &&
                                  mid <= c.EndStation + 1e-9;
                    if (!covers) continue;
                    // The comparison is strict, so on equal depth the candidate earlier in the
                    // list keeps the band.
                    if (best == null || c.ForegroundDepth > best.ForegroundDepth)
                    {
                        best = c;
                    }
                }

                // A band with no covering candidate, a gap between walls, adds no interval and
                // leaves a hole in the output.
                if (best != null)
                {
                    visible.Add(new ExteriorForegroundInterval
                    {
                        StartStation = sa,
                        EndStation = sb,
                        Owner = best
                    });
                }
            }

            return visible;
        }

        /// <summary>
        /// Walks the raw bands in order and extends the current interval while the next band has
        /// the same owner and starts where it ends. Otherwise it closes the current interval and
        /// starts a new one.
        /// </summary>
        private static List<ExteriorForegroundInterval> MergeVisibleIntervalsV3(
            List<ExteriorForegroundInterval> raw)
        {
            var merged = new List<ExteriorForegroundInterval>();
            if (raw == null || raw.Count == 0) return merged;

            // cur is a new object, so extending EndStation never changes the raw intervals.
            ExteriorForegroundInterval cur = new ExteriorForegroundInterval
            {
                StartStation = raw[0].StartStation,
                EndStation = raw[0].EndStation,
                Owner = raw[0].Owner
            };

            for (int i = 1; i < raw.Count; i++)
            {
                var nxt = raw[i];
                // A null owner never merges, even with another null owner.
                bool sameOwner = cur.Owner != null && nxt.Owner != null &&
                                 cur.Owner.WallId == nxt.Owner.WallId;
                // Only touching bands merge. For owner A, [0,4] and [4,7] become [0,7], but [0,4]
                // and [6,10] stay apart because B holds [4,6].
                bool adjacent = Math.Abs(nxt.StartStation - cur.EndStation) <= OpeningEnvelopeBreakpointTolFt;
                if (sameOwner && adjacent)
                {
                    cur.EndStation = nxt.EndStation;
                }
                else
                {
                    merged.Add(cur);
                    cur = new ExteriorForegroundInterval
                    {
                        StartStation = nxt.StartStation,
                        EndStation = nxt.EndStation,
                        Owner = nxt.Owner
                    };
                }
            }
            // The last open interval is added after the loop, and so is a lone first band.
            merged.Add(cur);
            return merged;
        }

        private static string FormatXyzMm(XYZ p)
        {
            // A null point prints as "null", so the report lines never throw.
            if (p == null) return "null";
            return "X=" + FtToMmRound(p.X) +
                   ", Y=" + FtToMmRound(p.Y) +
                   ", Z=" + FtToMmRound(p.Z);
        }

        private static long FtToMmRound(double ft)
        {
            // One foot is exactly 304.8 mm. AwayFromZero rounds 2.5 to 3 and -2.5 to -3, so 1 ft
            // prints as 305.
            return (long)Math.Round(ft * 304.8, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Shared v2 wall+overall engine without V5 visibility masks/terminals
        /// and without endpoint-contact curtain dimensions.
        /// </summary>
        public static FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult CreateAutomaticWallAndOverallOnlyV2(
            Document doc,
            ViewPlan plan,
            StringBuilder diagnosticLog)
        {
            // Passes null visibility masks and terminals and forwards to the five-argument
            // overload.
            return CreateAutomaticWallAndOverallOnlyV2(doc, plan, diagnosticLog,
                visibilityMasksBySide: null, terminalsBySide: null);
        }

        /// <summary>
        /// Keeps the masks and terminals and passes null for both endpoint-contact inputs.
        /// </summary>
        public static FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult CreateAutomaticWallAndOverallOnlyV2(
            Document doc,
            ViewPlan plan,
            StringBuilder diagnosticLog,
            IDictionary<string, FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2> visibilityMasksBySide,
            IDictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2> terminalsBySide)
        {
            return CreateAutomaticWallAndOverallOnlyV2(doc, plan, diagnosticLog,
                visibilityMasksBySide, terminalsBySide,
                endpointContactBoundaryWallIds: null,
                endpointContactCurtainsBySide: null);
        }

        /// <summary>
        /// Carries every input except the side placement contexts, which are passed as null.
        /// </summary>
        public static FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult CreateAutomaticWallAndOverallOnlyV2(
            Document doc,
            ViewPlan plan,
            StringBuilder diagnosticLog,
            IDictionary<string, FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2> visibilityMasksBySide,
            IDictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2> terminalsBySide,
            ICollection<long> endpointContactBoundaryWallIds,
            IDictionary<string, List<long>> endpointContactCurtainsBySide)
        {
            // The cast gives the null a type, so the call binds to the overload whose last
            // parameter is a placement-context dictionary.
            return CreateAutomaticWallAndOverallOnlyV2(doc, plan, diagnosticLog,
                visibilityMasksBySide, terminalsBySide, endpointContactBoundaryWallIds,
                endpointContactCurtainsBySide, (IDictionary<string, FullStackSidePlacementContext>)null);
        }
    }
}
