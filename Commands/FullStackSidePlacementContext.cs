using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// FullStackSidePlacementContext — resolves the outward exterior anchor for each side of an
    /// elevation view and computes three collinear dimension line depths at mandated offsets:
    ///   0 mm  = exterior anchor
    ///   600 mm  = obstruction/opening line (innermost, nearest building)
    ///   1200 mm  = wall line
    ///   1800 mm  = overall line (outermost)
    /// </summary>
    public sealed class FullStackSidePlacementContext
    {
        // ── Mandated offsets in internal units (feet) ──
        public static readonly double OpeningOffsetFt = 1.9685039370078738;   // 600 mm
        /// <summary>
        /// Twice the opening offset, so the gap from the opening line to the wall line is also 600
        /// mm.
        /// </summary>
        public static readonly double WallOffsetFt = 3.9370078740157477;     // 1200 mm
        /// <summary>
        /// Three times the opening offset, so the three lines are evenly spaced 600 mm apart.
        /// </summary>
        public static readonly double OverallOffsetFt = 5.905511811023622;     // 1800 mm

        // ── Mandated spacing above in mm (for audit output) ──
        public string SideName = string.Empty;
        /// <summary>
        /// Records which rule chose the anchor, or why resolution stopped. Early returns set one of
        /// the "unresolved…" values here and leave Resolved false.
        /// </summary>
        public string ExteriorAnchorSource = string.Empty;
        /// <summary>
        /// These mm figures keep their initial values; nothing in this class reassigns them. The
        /// log blocks write the same numbers as literals.
        /// </summary>
        public double OpeningOffsetMm = 600.0;
        public double WallOffsetMm = 1200.0;
        public double OverallOffsetMm = 1800.0;
        /// <summary>
        /// Equals WallOffsetMm minus OpeningOffsetMm.
        /// </summary>
        public double OpeningToWallGapMm = 600.0;
        public double WallToOverallGapMm = 600.0;

        // ── Internal anchor depth along outward direction (feet) ──
        public XYZ? StationAxis = null;
        /// <summary>
        /// Stored as supplied, without flattening or normalising. BuildLineAtDepth and the audit
        /// flatten it to plan before use.
        /// </summary>
        public XYZ? OutwardDirection = null;
        /// <summary>
        /// Outward depth of the exterior face in feet, measured as a dot product from the project
        /// origin. A wall whose face passes 10.5 ft out along the outward direction gives 10.5
        /// here.
        /// </summary>
        public double ExteriorAnchorDepth = 0;
        /// <summary>
        /// Equals ExteriorAnchorDepth + OpeningOffsetFt. With a 10.5 ft anchor this is about
        /// 12.4685 ft.
        /// </summary>
        public double OpeningLineDepth = 0;
        public double WallLineDepth = 0;
        public double OverallLineDepth = 0;
        /// <summary>
        /// Set true only after an anchor depth is chosen and all three line depths are filled. The
        /// audit fails with placementContextUnresolved when this is false.
        /// </summary>
        public bool Resolved = false;

        // ── tolerance for opening-line collinearity check (feet) — 1.0 mm in feet ──
        private static readonly double AnchorDepthTolerance = 0.0032808398950131233;

        /// <summary>
        /// Resolves exterior anchor depth from supplied seed walls and the walls visible
        /// in the plan. The winner is the wall whose exterior face (location-line midpoint
        /// projection + 0.5*width) has the LARGEST projection along the outward direction
        /// — i.e. the most exterior wall on that side.
        /// </summary>
        /// <param name="doc">Active document.</param>
        /// <param name="plan">Source plan view (used as wall-collection filter).</param>
        /// <param name="sideName">"North"/"South"/"East"/"West" — drives the principal facade
        /// anchor for North/South and downstream log labelling.</param>
        /// <param name="stationAxis">Normalised station direction along the elevation face.</param>
        /// <param name="outwardDirection">Normalised outward (into-the-yard) direction.</param>
        /// <param name="seedWalls">Pre-collected exterior-wall stack for the side.</param>
        /// <param name="log">Optional log buffer; appends the placement context block.</param>
        public static FullStackSidePlacementContext Resolve(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ? stationAxis,
            XYZ? outwardDirection,
            IEnumerable<Wall> seedWalls,
            StringBuilder? log)
        {
            // Passing invalid terminal ids means the principal-facade override in the full
            // overload never runs. The anchor is then always the most exterior wall projection.
            return Resolve(doc, plan, sideName, stationAxis, outwardDirection, seedWalls, ElementId.InvalidElementId, ElementId.InvalidElementId, log);
        }

        /// <summary>
        /// Candidate walls come first from seedWalls, then from every wall the plan view collects;
        /// each id is scored once. For North or South, when both terminal walls project and their
        /// faces are within 300 mm, the anchor becomes their average depth instead.
        /// </summary>
        public static FullStackSidePlacementContext Resolve(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ? stationAxis,
            XYZ? outwardDirection,
            IEnumerable<Wall> seedWalls,
            ElementId startTerminalWallId,
            ElementId endTerminalWallId,
            StringBuilder? log)
        {
            var ctx = new FullStackSidePlacementContext();
            ctx.SideName = sideName ?? string.Empty;
            ctx.StationAxis = stationAxis;
            ctx.OutwardDirection = outwardDirection;

            // Without a usable outward direction no projection is possible, so the context returns
            // unresolved with all depths at zero.
            if (outwardDirection == null || outwardDirection.GetLength() < 1e-9)
            {
                ctx.ExteriorAnchorSource = "unresolved-outward";
                return ctx;
            }

            // Z is dropped so a sloped direction still measures only plan distance. The result is
            // unit length, so dot products give depths in feet.
            var dir = new XYZ(outwardDirection.X, outwardDirection.Y, 0.0).Normalize();
            // double.MinValue marks that no wall has projected yet; it is tested again after both
            // loops.
            double bestExterior = double.MinValue;
            string bestSource = "none";
            long bestWallId = 0L;
            // Shared by both loops, so a wall in both the seed list and the plan view is scored
            // once, from the seed pass. The comparison is strictly greater, so on a tie the
            // earlier wall keeps the win and seed walls beat plan walls.
            var seenWallIds = new HashSet<long>();

            if (seedWalls != null)
            {
                foreach (var wall in seedWalls)
                {
                    if (wall == null) continue;
                    // A repeated id returns false from Add and is skipped.
                    if (!seenWallIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id))) continue;
                    double depth;
                    string source;
                    // A wall that cannot be projected, for example one without a location curve,
                    // returns false and is ignored.
                    if (TryProjectExteriorFace(wall, dir, out depth, out source) &&
                        depth > bestExterior)
                    {
                        bestExterior = depth;
                        bestSource = source;
                        bestWallId = GalroLiaElementIdCompat.GetValue(wall.Id);
                    }
                }
            }

            if (doc != null && plan != null)
            {
                // Collects only walls visible in the plan view, not every wall in the document.
                var allWalls = new FilteredElementCollector(doc, plan.Id)
                    .OfClass(typeof(Wall)).Cast<Wall>();
                foreach (var wall in allWalls)
                {
                    if (wall == null) continue;
                    if (!seenWallIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id))) continue;
                    double depth;
                    string source;
                    if (TryProjectExteriorFace(wall, dir, out depth, out source) &&
                        depth > bestExterior)
                    {
                        bestExterior = depth;
                        bestSource = source;
                        bestWallId = GalroLiaElementIdCompat.GetValue(wall.Id);
                    }
                }
            }

            // Still MinValue means no seed or plan wall produced a depth.
            if (bestExterior == double.MinValue)
            {
                ctx.ExteriorAnchorSource = "unresolved";
                return ctx;
            }

            // Holds the most-exterior result so the North/South log block can show it beside the
            // final anchor, even after the principal-facade rule replaces it.
            var candidateAnchorDepth = bestExterior;
            var candidateAnchorSource = bestSource + ":wallId=" + bestWallId;
            var finalAnchorDepth = bestExterior;
            var finalAnchorSource = candidateAnchorSource;
            var principalFacadePlaneResolved = false;
            var intermediateProjectionAnchorRejected = false;
            var startTerminalExteriorDepth = 0.0;
            var endTerminalExteriorDepth = 0.0;
            var terminalDepthDifferenceMm = 0.0;
            var principalFacadePlaneDepth = 0.0;
            // Only log labels use these numeric ids.
            var startTerminalWallIdValue = startTerminalWallId != null ? GalroLiaElementIdCompat.GetValue(startTerminalWallId) : 0L;
            var endTerminalWallIdValue = endTerminalWallId != null ? GalroLiaElementIdCompat.GetValue(endTerminalWallId) : 0L;

            var isNorthSouth = string.Equals(sideName, "North", StringComparison.OrdinalIgnoreCase) || string.Equals(sideName, "South", StringComparison.OrdinalIgnoreCase);
            // The override runs only for North or South sides and only with both terminal ids
            // valid. East, West and the short Resolve overload keep the most-exterior anchor.
            if (isNorthSouth && doc != null && startTerminalWallId != null && startTerminalWallId != ElementId.InvalidElementId && endTerminalWallId != null && endTerminalWallId != ElementId.InvalidElementId)
            {
                var startTerminalWall = doc.GetElement(startTerminalWallId) as Wall;
                var endTerminalWall = doc.GetElement(endTerminalWallId) as Wall;
                // These calls use the station-axis overload. It returns false for a null wall, so
                // a missing element skips the override. A null station axis makes the parallel
                // test fail, so both walls fall to the outermost-endpoint projection.
                if (TryProjectExteriorFace(startTerminalWall!, dir, stationAxis!, out double startTerminalDepthFt, out string startTerminalSource) &&
                    TryProjectExteriorFace(endTerminalWall!, dir, stationAxis!, out double endTerminalDepthFt, out string endTerminalSource))
                {
                    // The comparison uses whole-mm values. For example, 10.0 ft gives 3048 mm and
                    // 10.5 ft gives 3200 mm, a difference of 152 mm.
                    startTerminalExteriorDepth = Math.Round(startTerminalDepthFt * 304.8, 0);
                    endTerminalExteriorDepth = Math.Round(endTerminalDepthFt * 304.8, 0);
                    terminalDepthDifferenceMm = Math.Abs(startTerminalExteriorDepth - endTerminalExteriorDepth);
                    // If the two terminal faces differ by more than 300 mm, they are not treated
                    // as one facade plane and the most-exterior anchor stays.
                    if (terminalDepthDifferenceMm <= 300.0)
                    {
                        // Average of the unrounded foot depths. With 10.0 and 10.5 ft the plane
                        // sits at 10.25 ft, logged as 3124 mm.
                        var principalDepthFeet = 0.5 * (startTerminalDepthFt + endTerminalDepthFt);
                        principalFacadePlaneDepth = Math.Round(principalDepthFeet * 304.8, 0);
                        principalFacadePlaneResolved = true;
                        // 150 mm in feet
                        if (bestExterior > principalDepthFeet + 0.49212598425196846)
                        {
                            // This flag only feeds the log. The principal plane is used whether
                            // the most-exterior wall projected more than 150 mm past it or not. In
                            // the example, a best of 11.0 ft exceeds 10.25 + 0.492 ft, so the log
                            // reports yes.
                            intermediateProjectionAnchorRejected = true;
                        }
                        // Can move the anchor inward or outward from the most-exterior result.
                        finalAnchorDepth = principalDepthFeet;
                        finalAnchorSource = "principal-terminal-facade-plane:startWallId=" + startTerminalWallIdValue + ":endWallId=" + endTerminalWallIdValue + ":" + startTerminalSource + "+" + endTerminalSource;
                    }
                }
            }

            ctx.ExteriorAnchorDepth = finalAnchorDepth;
            ctx.ExteriorAnchorSource = finalAnchorSource;
            // All three lines step out from the same anchor, so they stay parallel and evenly
            // spaced whichever rule chose it.
            ctx.OpeningLineDepth = finalAnchorDepth + OpeningOffsetFt;
            ctx.WallLineDepth = finalAnchorDepth + WallOffsetFt;
            ctx.OverallLineDepth = finalAnchorDepth + OverallOffsetFt;
            ctx.Resolved = true;

            // Written only for resolved contexts; early returns add nothing to the log.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("FULL STACK SIDE PLACEMENT CONTEXT");
                log.AppendLine("---------------------------------");
                log.AppendLine("side=" + ctx.SideName);
                log.AppendLine("exteriorAnchorDepthMm=" + Math.Round(ctx.ExteriorAnchorDepth * 304.8, 0));
                log.AppendLine("exteriorAnchorSource=" + ctx.ExteriorAnchorSource);
                // Literals rather than the mm fields; they match those fields' initial values.
                log.AppendLine("openingOffsetMm=600");
                log.AppendLine("wallOffsetMm=1200");
                log.AppendLine("overallOffsetMm=1800");
                log.AppendLine("openingToWallGapMm=600");
                log.AppendLine("wallToOverallGapMm=600");
                log.AppendLine("equalSpacing=yes");
                log.AppendLine("openingLineDepthMm=" + Math.Round(ctx.OpeningLineDepth * 304.8, 0));
                log.AppendLine("wallLineDepthMm=" + Math.Round(ctx.WallLineDepth * 304.8, 0));
                log.AppendLine("overallLineDepthMm=" + Math.Round(ctx.OverallLineDepth * 304.8, 0));
                log.AppendLine("resolved=" + (ctx.Resolved ? "yes" : "no"));
                // North/South sides always get this block, even when the terminal ids were
                // invalid. In that case the terminal depths and principal depth print as 0 and
                // principalFacadePlaneResolved=no.
                if (isNorthSouth)
                {
                    log.AppendLine();
                    log.AppendLine("PRINCIPAL FACADE PLACEMENT ANCHOR");
                    log.AppendLine("---------------------------------");
                    log.AppendLine("side=" + ctx.SideName);
                    // The most-exterior candidate before any principal-facade replacement, for
                    // comparison with finalAnchorDepthMm.
                    log.AppendLine("existingAnchorDepthMm=" + Math.Round(candidateAnchorDepth * 304.8, 0));
                    log.AppendLine("existingAnchorSource=" + candidateAnchorSource);
                    log.AppendLine("startTerminalWallId=" + startTerminalWallIdValue);
                    log.AppendLine("startTerminalExteriorDepthMm=" + startTerminalExteriorDepth);
                    log.AppendLine("endTerminalWallId=" + endTerminalWallIdValue);
                    log.AppendLine("endTerminalExteriorDepthMm=" + endTerminalExteriorDepth);
                    log.AppendLine("terminalDepthDifferenceMm=" + terminalDepthDifferenceMm);
                    log.AppendLine("principalFacadePlaneResolved=" + (principalFacadePlaneResolved ? "yes" : "no"));
                    log.AppendLine("principalAnchorDepthMm=" + principalFacadePlaneDepth);
                    log.AppendLine("intermediateProjectionAnchorRejected=" + (intermediateProjectionAnchorRejected ? "yes" : "no"));
                    log.AppendLine("finalAnchorDepthMm=" + Math.Round(ctx.ExteriorAnchorDepth * 304.8, 0));
                    log.AppendLine("finalAnchorSource=" + ctx.ExteriorAnchorSource);
                }
            }

            return ctx;
        }

        /// <summary>
        /// Resolves the facade wall-side placement plane from the active component's own
        /// staged walls only; no global wall collector is used.
        /// </summary>
        public static FullStackSidePlacementContext ResolveForFacadeScope(
            Document doc,
            ViewPlan plan,
            FacadeDimeScope scope,
            IEnumerable<Wall> facadeOwnedWalls,
            StringBuilder? log)
        {
            // Unlike Resolve, no plan-view collector is used. Only facadeOwnedWalls are
            // candidates, narrowed further by the scope's id lists when any are present.
            var ctx = new FullStackSidePlacementContext();
            // A null scope gives no side name or directions; the context returns unresolved
            // without logging.
            if (scope == null)
            {
                ctx.ExteriorAnchorSource = "unresolved-null-scope";
                return ctx;
            }

            ctx.SideName = scope.Orientation ?? string.Empty;
            ctx.StationAxis = scope.StationAxis;
            ctx.OutwardDirection = scope.OutwardDirection;

            var outwardDirection = scope.OutwardDirection;
            if (outwardDirection == null || outwardDirection.GetLength() < 1e-9)
            {
                ctx.ExteriorAnchorSource = "unresolved-outward";
                return ctx;
            }

            // Flattened and normalised as in Resolve, so depths from both methods are on the same
            // scale.
            var dir = new XYZ(outwardDirection.X, outwardDirection.Y, 0.0).Normalize();
            // Union of the allowed, parallel and return-connector id lists. An empty union
            // switches the filter off and every owned wall is eligible.
            var idSet = new HashSet<long>();
            if (scope.AllowedExteriorWallIds != null)
                foreach (var id in scope.AllowedExteriorWallIds) idSet.Add(id);
            if (scope.ParallelExteriorWallIds != null)
                foreach (var id in scope.ParallelExteriorWallIds) idSet.Add(id);
            if (scope.ReturnConnectorIds != null)
                foreach (var id in scope.ReturnConnectorIds) idSet.Add(id);

            var bestExterior = double.MinValue;
            var bestWallId = 0L;
            var bestSource = "none";
            // Deduplicates only the first pass; the fallback pass below does not consult it.
            var seen = new HashSet<long>();
            if (facadeOwnedWalls != null)
            {
                foreach (var wall in facadeOwnedWalls)
                {
                    if (wall == null) continue;
                    var id = GalroLiaElementIdCompat.GetValue(wall.Id);
                    if (idSet.Count > 0 && !idSet.Contains(id)) continue;
                    if (!seen.Add(id)) continue;
                    // First pass: only walls running within about 18° of the station axis,
                    // projected as midpoint plus half width. Walls facing the elevation therefore
                    // set the anchor ahead of return walls.
                    if (IsParallelToDirection(wall, scope.StationAxis) &&
                        TryProjectExteriorFace(wall, dir, out double depth, out string source) &&
                        depth > bestExterior)
                    {
                        bestExterior = depth;
                        bestWallId = id;
                        bestSource = "facadeScope-parallel-" + source;
                    }
                }
            }

            // Runs only when no parallel wall gave a depth, for example when the station axis is
            // null or every owned wall is a return.
            if (bestExterior == double.MinValue && facadeOwnedWalls != null)
            {
                foreach (var wall in facadeOwnedWalls)
                {
                    if (wall == null) continue;
                    var id = GalroLiaElementIdCompat.GetValue(wall.Id);
                    if (idSet.Count > 0 && !idSet.Contains(id)) continue;
                    // Tries the midpoint-plus-half-width projection first. When that is not a new
                    // best, the branch below retries with the station-axis projection, which for
                    // non-parallel straight walls uses the outermost endpoint.
                    if (TryProjectExteriorFace(wall, dir, out double depth, out string source) &&
                        depth > bestExterior)
                    {
                        bestExterior = depth;
                        bestWallId = id;
                        bestSource = "facadeScope-fallback-" + source;
                    }
                    else if (TryProjectExteriorFace(wall, dir, scope.StationAxis, out depth, out source) &&
                             depth > bestExterior)
                    {
                        bestExterior = depth;
                        bestWallId = id;
                        bestSource = "facadeScope-" + source;
                    }
                }
            }

            // Last resort: a non-zero anchor depth already stored on the scope. The start corner
            // wall id is reported, and it may fall outside the id set, which the log then flags as
            // a scope violation.
            if (bestExterior == double.MinValue && scope.ExteriorPlacementAnchor != 0.0)
            {
                bestExterior = scope.ExteriorPlacementAnchor;
                bestSource = "facadeScope-topologyAnchor";
                bestWallId = scope.StartCornerWallId;
            }

            // Nothing in the owned walls or the scope gave a depth. This case logs a failure
            // block, whereas Resolve returns silently.
            if (bestExterior == double.MinValue)
            {
                ctx.ExteriorAnchorSource = "unresolved-facade-scope";
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("FACADE DIME SCOPED PLACEMENT");
                    log.AppendLine("----------------------------");
                    log.AppendLine("GlobalCollectorUsedForPlacement=no");
                    log.AppendLine("PlacementScopeViolation=yes");
                    log.AppendLine("failure=noOwnedWallDepth");
                }
                return ctx;
            }

            ctx.ExteriorAnchorDepth = bestExterior;
            ctx.ExteriorAnchorSource = bestSource + ":wallId=" + bestWallId;
            ctx.OpeningLineDepth = bestExterior + OpeningOffsetFt;
            ctx.WallLineDepth = bestExterior + WallOffsetFt;
            ctx.OverallLineDepth = bestExterior + OverallOffsetFt;
            ctx.Resolved = true;

            // True when no id filter applied or the winning wall is in the filter. Only the
            // topology-anchor path can pick an id outside it.
            var anchorInsideScope = idSet.Count == 0 || idSet.Contains(bestWallId);
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("FACADE DIME SCOPED PLACEMENT");
                log.AppendLine("----------------------------");
                log.AppendLine("GlobalCollectorUsedForPlacement=no");
                log.AppendLine("ComponentId=" + scope.ComponentId);
                log.AppendLine("FacadeGroupId=" + scope.FacadeGroupId);
                log.AppendLine("SelectedPlacementAnchorWallId=" + bestWallId);
                // Both scope lines report the same test; no separate component check is made.
                log.AppendLine("SelectedAnchorInsideCurrentComponent=" + (anchorInsideScope ? "yes" : "no"));
                log.AppendLine("SelectedAnchorInsideCurrentFacadeScope=" + (anchorInsideScope ? "yes" : "no"));
                log.AppendLine("PlacementScopeViolation=" + (anchorInsideScope ? "no" : "yes"));
                // Reports the anchor depth with the same 304.8 feet-to-mm factor as the other log
                // blocks.
                log.AppendLine("ExpectedLocalExteriorDepthMm=" + Math.Round(bestExterior * 304.8, 0));
                log.AppendLine("OpeningDimensionLineDepthMm=" + Math.Round(ctx.OpeningLineDepth * 304.8, 0));
                log.AppendLine("WallDimensionLineDepthMm=" + Math.Round(ctx.WallLineDepth * 304.8, 0));
                log.AppendLine("OverallDimensionLineDepthMm=" + Math.Round(ctx.OverallLineDepth * 304.8, 0));
                log.AppendLine("finalAnchorSource=" + ctx.ExteriorAnchorSource);
            }

            return ctx;
        }

        /// <summary>
        /// Returns true when the wall's straight location line is parallel (or anti-parallel)
        /// to the given direction in plan.
        /// </summary>
        private static bool IsParallelToDirection(Wall wall, XYZ? dir)
        {
            // Arcs and other non-line curves return false, so only straight walls count as
            // parallel.
            if (wall == null || dir == null) return false;
            var lc = wall.Location as LocationCurve;
            if (lc == null || lc.Curve == null) return false;

            var line = lc.Curve as Line;
            if (line == null) return false;

            // Wall direction flattened to plan; a wall whose ends coincide in plan has no
            // direction and is rejected.
            XYZ d = line.GetEndPoint(1) - line.GetEndPoint(0);
            d = new XYZ(d.X, d.Y, 0.0);
            if (d.GetLength() < 1e-9) return false;
            d = d.Normalize();

            XYZ flatDir = new XYZ(dir.X, dir.Y, 0.0);
            if (flatDir.GetLength() < 1e-9) return false;
            flatDir = flatDir.Normalize();

            // The absolute value accepts either wall orientation. A dot product of 0.95
            // corresponds to about 18.2°, so walls within that angle of the axis count as
            // parallel.
            return Math.Abs(d.DotProduct(flatDir)) >= 0.95;
        }

        /// <summary>
        /// Scores a wall by how it meets the station axis. A parallel wall gets the
        /// midpoint-plus-half-width face with a "parallel-" source prefix. A straight non-parallel
        /// wall, usually a return, gets the larger of its two endpoint projections with no
        /// thickness added. A curved non-parallel wall returns false.
        /// </summary>
        private static bool TryProjectExteriorFace(Wall wall, XYZ? dir, XYZ stationAxis, out double depth, out string source)
        {
            depth = 0.0;
            source = string.Empty;
            if (wall == null || dir == null) return false;
            if (IsParallelToDirection(wall, stationAxis))
            {
                if (!TryProjectExteriorFace(wall, dir, out depth, out source)) return false;
                source = "parallel-" + source;
                return true;
            }
            var lc = wall.Location as LocationCurve;
            if (lc == null || lc.Curve == null) return false;
            var line = lc.Curve as Line;
            if (line == null) return false;
            var p0 = new XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, 0.0);
            var p1 = new XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, 0.0);
            // Example: a return from (0,10) to (0,14) with outward (0,1) projects to 10 and 14, so
            // the depth is 14.
            depth = Math.Max(p0.DotProduct(dir), p1.DotProduct(dir));
            source = "return-outermost-endpoint";
            return true;
        }

        /// <summary>
        /// Projects the exterior surface of a wall along the outward direction.
        /// For straight walls: projects the location line midpoint and adds half the wall thickness.
        /// For curved walls: computes the maximum projection of the tessellated location curve points.
        /// Returns false if the wall is not usable for exterior anchor resolution.
        /// </summary>
        private static bool TryProjectExteriorFace(Wall wall, XYZ? dir, out double depth, out string source)
        {
            depth = 0.0;
            source = string.Empty;
            if (wall == null || dir == null) return false;

            var lc = wall.Location as LocationCurve;
            if (lc == null || lc.Curve == null) return false;

            // Get wall thickness for exterior-face calculation
            double wallThickness = 0.0;
            // A wall whose width cannot be read is scored at its location line with no thickness.
            try { wallThickness = wall.Width; } catch { wallThickness = 0.0; }

            // Try straight wall exterior-face computation
            var line = lc.Curve as Line;
            // The half width is always added in the outward direction. The result is the outer
            // face only when the location line sits on the wall centre.
            if (line != null)
            {
                // Compute midpoint of location line
                var mid = new XYZ(
                    (line.GetEndPoint(0).X + line.GetEndPoint(1).X) * 0.5,
                    (line.GetEndPoint(0).Y + line.GetEndPoint(1).Y) * 0.5,
                    0.0);

                // Project midpoint along outward direction
                double projectedMid = mid.DotProduct(dir);

                // Exterior face is half-thickness beyond the location line along outward direction
                depth = projectedMid + (wallThickness * 0.5);
                // Example: endpoints (0,10) and (20,10), outward (0,1), width 0.8 ft. The midpoint
                // projects to 10 and the depth is 10.4.
                source = "straight-wall-exterior-face";
                return true;
            }

            // Fallback: curved or complex wall — use the tessellated location curve
            // and find maximum projection
            double maxProjection = double.MinValue;
            // Tessellation errors are swallowed. maxProjection then stays at MinValue and the wall
            // is reported unusable.
            try
            {
                var curve = lc.Curve;
                var tessellated = curve.Tessellate();
                if (tessellated != null)
                {
                    foreach (var pt in tessellated)
                    {
                        if (pt == null) continue;
                        var flat = new XYZ(pt.X, pt.Y, 0.0);
                        double proj = flat.DotProduct(dir);
                        if (proj > maxProjection) maxProjection = proj;
                    }
                }
            }
            catch { }

            // No tessellated points were read, so the wall gives no depth.
            if (maxProjection == double.MinValue) return false;

            // Half the thickness is added to the farthest curve point. For an arc bulging outward
            // this approximates its outer face at the apex.
            depth = maxProjection + (wallThickness * 0.5);
            source = "curved-wall-exterior-footprint";
            return true;
        }

        /// <summary>
        /// Builds a bound line along the station axis at the provided outward depth.
        /// No snapping — depth is used directly.
        /// </summary>
        public Line? BuildLineAtDepth(double lineDepth,
            double station0, double station1,
            XYZ? zRef)
        {
            // A context that returned before the direction fields were set, or with a null station
            // axis, cannot build lines.
            if (StationAxis == null || OutwardDirection == null) return null;

            var stationDir = new XYZ(StationAxis.X, StationAxis.Y, 0.0);
            if (stationDir.GetLength() < 1e-9) return null;
            stationDir = stationDir.Normalize();

            var outDir = new XYZ(OutwardDirection.X, OutwardDirection.Y, 0.0).Normalize();
            // The line lies in plan at the reference point's height, or at zero without a
            // reference.
            double zHeight = zRef != null ? zRef.Z : 0.0;

            // Stations are scalar positions along the station axis, measured like depths from the
            // project origin. Their order does not matter, and a span under 1e-6 ft gives no line.
            double rangeMin = Math.Min(station0, station1);
            double rangeMax = Math.Max(station0, station1);
            if (rangeMax - rangeMin < 1e-6) return null;

            // Origin-based station and depth coordinates combine back into a plan point. Example:
            // station (1,0,0), outward (0,1,0), depth 12.47 and stations 5 to 25 give a line from
            // (5,12.47) to (25,12.47).
            var p0 = stationDir * rangeMin + outDir * lineDepth;
            var p1 = stationDir * rangeMax + outDir * lineDepth;
            p0 = new XYZ(p0.X, p0.Y, zHeight);
            p1 = new XYZ(p1.X, p1.Y, zHeight);

            // CreateBound throws when the points are too close for a line. That becomes null, so
            // callers must check for null before placing a dimension.
            try { return Line.CreateBound(p0, p1); } catch { return null; }
        }

        /// <summary>
        /// After all dimensions have been created, reads the actual depths back from the
        /// committed dimension elements and writes a full spacing audit to the log.
        /// </summary>
        public static void LogActualSpacingAudit(
            StringBuilder? log,
            FullStackSidePlacementContext ctx,
            Document doc,
            IList<ElementId>? openingDimIds,
            ElementId wallDimId,
            ElementId overallDimId)
        {
            // No log means nothing to write, so the dimensions are not even read.
            if (log == null || ctx == null) return;

            var dir = ctx.OutwardDirection;
            // The outward direction is flattened and normalised so measured depths match the
            // anchor's scale. A null direction makes every depth lookup fail and the audit report
            // measuredDepthBlank.
            if (dir != null && dir.GetLength() > 1e-9)
                dir = new XYZ(dir.X, dir.Y, 0.0).Normalize();

            var openingDepths = new List<double>();
            if (doc != null && openingDimIds != null)
            {
                foreach (var id in openingDimIds)
                {
                    // Dimensions that cannot be read are dropped, so openingDepths can be shorter
                    // than openingDimIds.
                    if (TryGetDimensionOriginDepth(doc, id, dir, out double depth))
                        openingDepths.Add(depth);
                }
            }

            double wallDepth = double.NaN, overallDepth = double.NaN;
            // The return value is ignored; a failed read leaves the depth as NaN, which every
            // later check tests.
            TryGetDimensionOriginDepth(doc, wallDimId, dir, out wallDepth);
            TryGetDimensionOriginDepth(doc, overallDimId, dir, out overallDepth);

            // Offsets from the anchor in mm. A dimension 12.4685 ft out from a 10.5 ft anchor
            // gives about 600 mm.
            var openingOffsetsFromAnchor = openingDepths.Select(d => (d - ctx.ExteriorAnchorDepth) * 304.8).ToList();
            var wallOffsetFromAnchor = double.IsNaN(wallDepth) ? double.NaN : (wallDepth - ctx.ExteriorAnchorDepth) * 304.8;
            var overallOffsetFromAnchor = double.IsNaN(overallDepth) ? double.NaN : (overallDepth - ctx.ExteriorAnchorDepth) * 304.8;
            var openingToWallGaps = new List<double>();
            // One gap per opening dimension, wall line minus opening line; positive when the wall
            // line is farther out. The list stays empty if the wall dimension was not read.
            foreach (var d in openingDepths)
            {
                if (!double.IsNaN(wallDepth))
                    openingToWallGaps.Add((wallDepth - d) * 304.8);
            }
            var wallToOverallGap = (!double.IsNaN(wallDepth) && !double.IsNaN(overallDepth))
                ? (overallDepth - wallDepth) * 304.8
                : double.NaN;

            // Each check allows ±1 mm and fails on missing data. An empty opening list fails
            // rather than passing vacuously.
            var openingOffsetPassed = openingOffsetsFromAnchor.Count > 0 && openingOffsetsFromAnchor.All(v => Math.Abs(v - 600.0) <= 1.0);
            var wallOffsetPassed = !double.IsNaN(wallOffsetFromAnchor) && Math.Abs(wallOffsetFromAnchor - 1200.0) <= 1.0;
            var overallOffsetPassed = !double.IsNaN(overallOffsetFromAnchor) && Math.Abs(overallOffsetFromAnchor - 1800.0) <= 1.0;
            var openingToWallGapPassed = openingToWallGaps.Count > 0 && openingToWallGaps.All(v => Math.Abs(v - 600.0) <= 1.0);
            var wallToOverallGapPassed = !double.IsNaN(wallToOverallGap) && Math.Abs(wallToOverallGap - 600.0) <= 1.0;
            // Reported only; collinearity does not affect auditPassed. One or no opening dimension
            // counts as collinear.
            var openingCollinear = openingDepths.Count <= 1 || openingDepths.Max() - openingDepths.Min() <= AnchorDepthTolerance;
            var measuredPresent = openingDepths.Count > 0 && !double.IsNaN(wallDepth) && !double.IsNaN(overallDepth);
            var auditPassed = ctx.Resolved && measuredPresent && openingOffsetPassed && wallOffsetPassed && overallOffsetPassed && openingToWallGapPassed && wallToOverallGapPassed;

            var failureReason = string.Empty;
            // Only the first failing check is named, in the order of this chain. An empty string
            // means the audit passed.
            if (!ctx.Resolved) failureReason = "placementContextUnresolved";
            else if (!measuredPresent) failureReason = "measuredDepthBlank";
            else if (!openingOffsetPassed) failureReason = "openingOffsetFailed";
            else if (!wallOffsetPassed) failureReason = "wallOffsetFailed";
            else if (!overallOffsetPassed) failureReason = "overallOffsetFailed";
            else if (!openingToWallGapPassed) failureReason = "openingToWallGapFailed";
            else if (!wallToOverallGapPassed) failureReason = "wallToOverallGapFailed";

            log.AppendLine();
            log.AppendLine("FULL STACK ACTUAL SPACING AUDIT");
            log.AppendLine("-------------------------------");
            log.AppendLine("side=" + ctx.SideName);
            log.AppendLine("exteriorAnchorDepthMm=" + Math.Round(ctx.ExteriorAnchorDepth * 304.8, 0));
            log.AppendLine("exteriorAnchorSource=" + ctx.ExteriorAnchorSource);
            // Lists every requested id, including ones whose depth could not be read.
            log.AppendLine("openingDimensionIds=" + (openingDimIds != null ? string.Join(",", openingDimIds.Select(id => GalroLiaElementIdCompat.GetValue(id))) : string.Empty));
            log.AppendLine("openingActualDepthsMm=" + string.Join(",", openingDepths.Select(d => Math.Round(d * 304.8, 0))));
            log.AppendLine("wallDimensionId=" + (wallDimId != null ? GalroLiaElementIdCompat.GetValue(wallDimId).ToString() : string.Empty));
            log.AppendLine("wallActualDepthMm=" + (double.IsNaN(wallDepth) ? string.Empty : Math.Round(wallDepth * 304.8, 0).ToString()));
            log.AppendLine("overallDimensionId=" + (overallDimId != null ? GalroLiaElementIdCompat.GetValue(overallDimId).ToString() : string.Empty));
            log.AppendLine("overallActualDepthMm=" + (double.IsNaN(overallDepth) ? string.Empty : Math.Round(overallDepth * 304.8, 0).ToString()));
            log.AppendLine("expectedOpeningOffsetMm=600");
            log.AppendLine("expectedWallOffsetMm=1200");
            log.AppendLine("expectedOverallOffsetMm=1800");
            log.AppendLine("actualOpeningOffsetsFromAnchorMm=" + string.Join(",", openingOffsetsFromAnchor.Select(v => Math.Round(v, 0))));
            log.AppendLine("actualWallOffsetFromAnchorMm=" + (double.IsNaN(wallOffsetFromAnchor) ? string.Empty : Math.Round(wallOffsetFromAnchor, 0).ToString()));
            log.AppendLine("actualOverallOffsetFromAnchorMm=" + (double.IsNaN(overallOffsetFromAnchor) ? string.Empty : Math.Round(overallOffsetFromAnchor, 0).ToString()));
            log.AppendLine("actualOpeningToWallGapsMm=" + string.Join(",", openingToWallGaps.Select(v => Math.Round(v, 0))));
            log.AppendLine("actualWallToOverallGapMm=" + (double.IsNaN(wallToOverallGap) ? string.Empty : Math.Round(wallToOverallGap, 0).ToString()));
            // These single-value lines repeat the first entry of each list, or are omitted when
            // there is no value.
            if (openingOffsetsFromAnchor.Count > 0)
                log.AppendLine("openingOffsetFromAnchorMm=" + Math.Round(openingOffsetsFromAnchor[0], 0));
            if (!double.IsNaN(wallOffsetFromAnchor))
                log.AppendLine("wallOffsetFromAnchorMm=" + Math.Round(wallOffsetFromAnchor, 0));
            if (!double.IsNaN(overallOffsetFromAnchor))
                log.AppendLine("overallOffsetFromAnchorMm=" + Math.Round(overallOffsetFromAnchor, 0));
            if (openingToWallGaps.Count > 0)
                log.AppendLine("openingToWallGapMm=" + Math.Round(openingToWallGaps[0], 0));
            if (!double.IsNaN(wallToOverallGap))
                log.AppendLine("wallToOverallGapMm=" + Math.Round(wallToOverallGap, 0));
            log.AppendLine("openingLinesCollinear=" + (openingCollinear ? "yes" : "no"));
            log.AppendLine("openingOffsetPassed=" + (openingOffsetPassed ? "yes" : "no"));
            log.AppendLine("wallOffsetPassed=" + (wallOffsetPassed ? "yes" : "no"));
            log.AppendLine("overallOffsetPassed=" + (overallOffsetPassed ? "yes" : "no"));
            log.AppendLine("openingToWallGapPassed=" + (openingToWallGapPassed ? "yes" : "no"));
            log.AppendLine("wallToOverallGapPassed=" + (wallToOverallGapPassed ? "yes" : "no"));
            log.AppendLine("spacingAuditPassed=" + (auditPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + failureReason);
        }

        /// <summary>
        /// Depth of a dimension's line along the outward direction, NaN on any failure. Any point
        /// on a line running along the station axis projects to the same depth, so the line's
        /// origin is enough.
        /// </summary>
        private static bool TryGetDimensionOriginDepth(Document doc, ElementId? dimId, XYZ? dir, out double depth)
        {
            depth = double.NaN;
            // An invalid id is treated as missing, so a skipped wall or overall dimension just
            // reports as blank.
            if (doc == null || dimId == null || dimId == ElementId.InvalidElementId || dir == null) return false;
            var dim = doc.GetElement(dimId) as Dimension;
            if (dim == null || dim.Curve == null) return false;
            try
            {
                var line = dim.Curve as Line;
                // Dimensions whose curve is not a straight line give no depth.
                if (line == null) return false;
                var pt = line.Origin;
                if (pt == null) return false;
                var flat = new XYZ(pt.X, pt.Y, 0.0);
                // The height is discarded first so the depth matches the plan-only anchor depths.
                depth = flat.DotProduct(dir);
                return true;
            }
            catch { return false; }
        }
    }
}
