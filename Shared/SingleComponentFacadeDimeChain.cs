/*
 * Builds up to three dimensions for one scoped facade in a plan view: an opening chain, a wall
 * chain and an overall chain. It then deletes any of them with a reference to a wall outside the
 * scope. TryExecute resolves the scope's wall id lists into Wall elements, picks connector walls
 * and computes placement points and an overall baseline. It then opens a runtime scope that
 * CountCrossComponentReferences reads back through FacadeDimeRuntimeContext.ActiveScope, so every
 * check must run between BeginScope and End. All model changes happen inside one TransactionGroup,
 * and the ids of the kept dimensions are saved as a chain record before the group is assimilated.
 * Results go back on a ChainOutcome and, when a log is given, also as key=value lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Commands;
using FacadeDimeScopeGuard = RevitAIPlugin.Diagnostics.A4CanonicalPlanProbe;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Single-component Opening -> Wall -> Overall dimension chain for one scoped facade in a plan view.
    /// Dimensions that reference walls outside the scope are removed.
    /// </summary>
    internal static class SingleComponentFacadeDimeChain
    {
        /// <summary>
        /// Result returned to the caller: one flag per chain, the kept dimension ids, diagnostic id
        /// lists and a reason when nothing was produced.
        /// </summary>
        public sealed class ChainOutcome
        {
            /// <summary>
            /// Set only at the very end of TryExecute, true when at least one of the three chains
            /// survived its scope check.
            /// </summary>
            public bool ChainCreated;
            public bool OpeningCreated;
            public bool WallCreated;
            public bool OverallCreated;
            /// <summary>
            /// Sums out-of-scope references over every checked dimension, including the ones that
            /// were then deleted.
            /// </summary>
            public int CrossInterferenceCount;
            /// <summary>
            /// Ends up as "NullScope", "NoScopedWalls", an exception message,
            /// "NoDimensionsCreated", or stays empty when a chain was kept.
            /// </summary>
            public string BlockedReason = "";
            /// <summary>
            /// Holds only dimensions that passed the scope check, with no duplicates; this is the
            /// list SaveChainRecord persists.
            /// </summary>
            public List<long> DimensionIds = new List<long>();
            /// <summary>
            /// Each list receives the scope's ComponentId once for every reference that resolved to
            /// a wall, so it can repeat; JoinIds removes the repeats when logging.
            /// </summary>
            public List<long> OpeningReferenceComponentIds = new List<long>();
            public List<long> WallReferenceComponentIds = new List<long>();
            public List<long> OverallReferenceComponentIds = new List<long>();
            public string OpeningWallIds = "";
            public string WallChainWallIds = "";
            public string OverallWallIds = "";
        }

        /// <summary>
        /// Never returns null. The log is optional, and every log write is skipped when it is null.
        /// </summary>
        public static ChainOutcome TryExecute(
            Document doc,
            ViewPlan plan,
            FacadeDimeScope scope,
            StringBuilder log)
        {
            var outcome = new ChainOutcome();
            // Exits before any logging, transaction or runtime scope is opened.
            if (doc == null || plan == null || scope == null)
            {
                outcome.BlockedReason = "NullScope";
                return outcome;
            }

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("SCOPED_EXECUTE=" + scope.GroupLabel);
                log.AppendLine("GlobalV2SideDiscoveryUsed=no");
                log.AppendLine("V2WallInputSource=FacadeDimeScopedFacade");
                log.AppendLine("ComponentId=" + scope.ComponentId.ToString());
                log.AppendLine("FacadeGroupId=" + scope.FacadeGroupId.ToString());
            }

            // ResolveWalls drops ids that do not resolve to a Wall, so these lists can be shorter
            // than the scope's id lists.
            var planWalls = ResolveWalls(doc, scope.ParallelExteriorWallIds);
            var returnConnectors = ResolveWalls(doc, scope.ReturnConnectorIds);
            var allowedExteriors = ResolveWalls(doc, scope.AllowedExteriorWallIds);
            var allowedHosts = ResolveWalls(doc, scope.AllowedOpeningHostWallIds);
            // Blocks only when both the parallel exterior walls and the allowed exteriors resolve
            // to nothing; connectors or opening hosts alone are not enough.
            if (planWalls.Count < 1 && allowedExteriors.Count < 1)
            {
                outcome.BlockedReason = "NoScopedWalls";
                return outcome;
            }

            // Openings are measured on the allowed host walls, or on the parallel exterior walls
            // when no host resolves.
            var openingWalls = allowedHosts.Count > 0 ? allowedHosts : planWalls;
            // The wall chain needs two bounding walls. If the scope lists fewer than two return
            // connectors, allowed exterior walls that run along the outward direction are used
            // instead.
            var wallChainConnectors = returnConnectors.Count >= 2
                ? returnConnectors
                : ResolvePerpendicularConnectors(doc, scope, planWalls, allowedExteriors);
            // Union of plan walls, allowed exteriors and return connectors in that order, with
            // each Wall object added once; it feeds the placement context and the scope audit.
            var refWalls = new List<Wall>();
            if (planWalls.Count > 0) refWalls.AddRange(planWalls);
            foreach (var w in allowedExteriors)
                if (!refWalls.Contains(w)) refWalls.Add(w);
            foreach (var w in returnConnectors)
                if (!refWalls.Contains(w)) refWalls.Add(w);

            // Computed before any transaction starts, and later handed to the wall and overall
            // chain creation.
            var fullStackContext = FullStackSidePlacementContext.ResolveForFacadeScope(
                doc, plan, scope, refWalls, log);
            FacadeDimeScopeGuard.AppendPlacementScopeAudit(log, doc, scope, fullStackContext, refWalls, false);

            Line overallBaseline;
            XYZ wallChainEnd1, wallChainEnd2;
            // Pure geometry, with no document changes; see ResolveChainGeometry for the fallback
            // points.
            ResolveChainGeometry(scope, planWalls, wallChainConnectors, out wallChainEnd1, out wallChainEnd2);
            overallBaseline = ResolveOverallBaselineLine(scope, planWalls);

            // Must precede every CountCrossComponentReferences call, which returns 0 without an
            // active scope; the finally block ends the scope even on the exception path.
            FacadeDimeRuntimeContext.BeginScope(scope, true);
            try
            {
                // Groups all inner transactions so that Assimilate leaves one undo step and
                // RollBack removes every dimension made here.
                using (var tg = new TransactionGroup(doc, "GALROLIA Facade Dime — " + scope.GroupLabel))
                {
                    tg.Start();
                    try
                    {
                        // ---- Opening chain first.
                        var openLogger = new FullStackDimensionCommandV5.FullStackV5Logger(log ?? new StringBuilder(), null);
                        // The plan walls plus the chosen connectors, each once; if both are empty,
                        // the opening walls are passed in their place.
                        var sideWalls = new List<Wall>();
                        sideWalls.AddRange(planWalls);
                        foreach (var w in wallChainConnectors)
                            if (!sideWalls.Contains(w)) sideWalls.Add(w);

                        var openingResult = FullStackDimensionCommandV5.CreateDimensionsForSideV5(
                            doc,
                            plan,
                            sideWalls.Count >= 1 ? sideWalls : openingWalls,
                            openingWalls,
                            scope.StationAxis ?? XYZ.BasisX,
                            scope.StationAxis,
                            scope.OutwardDirection,
                            overallBaseline,
                            scope.Orientation,
                            openLogger,
                            null,
                            null,
                            false,
                            null,
                            false);

                        // Only a created opening dimension is checked; a failed attempt leaves
                        // OpeningCreated false with no reason recorded.
                        if (openingResult != null && openingResult.OpeningDimensionCreated)
                        {
                            outcome.OpeningCreated = true;
                            AddChainDimensionId(outcome.DimensionIds, openingResult.OpeningDimensionId);
                            int cross = CountCrossComponentReferences(
                                doc, openingResult.OpeningDimensionId, scope.ComponentId, outcome.OpeningReferenceComponentIds);
                            int detailedCross = FacadeDimeScopeGuard.AppendReferenceDetail(log, doc, openingResult.OpeningDimensionId, scope, "Opening");
                            if (log != null)
                            {
                                log.AppendLine("CrossComponentProductionCounter=" + cross.ToString());
                                log.AppendLine("CrossComponentDetailedCounter=" + detailedCross.ToString());
                            }
                            outcome.CrossInterferenceCount += cross;
                            if (log != null)
                                log.AppendLine("OpeningReferenceComponentIds=" + JoinIds(outcome.OpeningReferenceComponentIds));
                            // A single out-of-scope reference rejects the whole opening chain. The
                            // group has no open transaction here, so DeleteChainDimension starts
                            // its own, which joins the group.
                            if (cross > 0)
                            {
                                DeleteChainDimension(doc, openingResult.OpeningDimensionId);
                                outcome.OpeningCreated = false;
                                // Undoes the id added a few lines above, so DimensionIds keeps
                                // only the dimensions that survived.
                                outcome.DimensionIds.Remove(GalroLiaElementIdCompat.GetValue(openingResult.OpeningDimensionId));
                                if (log != null)
                                    log.AppendLine("OpeningChainRejected=CrossComponentReferenceCount=" + cross.ToString());
                            }
                        }
                        // Recorded whether or not the opening dimension was kept.
                        outcome.OpeningWallIds = string.Join(",",
                            openingWalls.Select(w => GalroLiaElementIdCompat.GetValue(w.Id).ToString()).ToArray());

                        // ---- Wall and overall chains second, as separate dimensions.
                        if (wallChainConnectors.Count >= 2)
                        {
                            string failReason;
                            ElementId wallDimensionId, overallDimensionId;
                            string traceText;
                            bool created = FullStackDimensionCommandV2.TryCreateFacadeDimeWallAndOverall(
                                doc,
                                plan,
                                scope.Orientation,
                                wallChainConnectors,
                                openingWalls,
                                allowedExteriors,
                                wallChainEnd1,
                                wallChainEnd2,
                                fullStackContext,
                                out failReason,
                                out wallDimensionId,
                                out overallDimensionId,
                                out traceText);
                            if (log != null && !string.IsNullOrEmpty(traceText))
                                log.AppendLine(traceText);
                            if (log != null && !string.IsNullOrEmpty(failReason))
                                log.AppendLine("WallOverallFail=" + failReason);

                            // The wall and overall dimensions are checked independently, so
                            // rejecting one leaves the other in place.
                            if (created)
                            {
                                // Each id may be null or invalid even when creation reports
                                // success, so each is tested before counting.
                                if (wallDimensionId != null && wallDimensionId != ElementId.InvalidElementId)
                                {
                                    int wallCross = CountCrossComponentReferences(
                                        doc, wallDimensionId, scope.ComponentId, outcome.WallReferenceComponentIds);
                                    FacadeDimeScopeGuard.AppendReferenceDetail(log, doc, wallDimensionId, scope, "Wall");
                                    outcome.CrossInterferenceCount += wallCross;
                                    if (wallCross > 0)
                                    {
                                        DeleteChainDimension(doc, wallDimensionId);
                                        if (log != null)
                                            log.AppendLine("WallChainRejected=CrossComponentReferenceCount=" + wallCross.ToString());
                                    }
                                    else
                                    {
                                        outcome.WallCreated = true;
                                        AddChainDimensionId(outcome.DimensionIds, wallDimensionId);
                                    }
                                }

                                if (overallDimensionId != null && overallDimensionId != ElementId.InvalidElementId)
                                {
                                    int overallCross = CountCrossComponentReferences(
                                        doc, overallDimensionId, scope.ComponentId, outcome.OverallReferenceComponentIds);
                                    FacadeDimeScopeGuard.AppendReferenceDetail(log, doc, overallDimensionId, scope, "Overall");
                                    outcome.CrossInterferenceCount += overallCross;
                                    if (overallCross > 0)
                                    {
                                        DeleteChainDimension(doc, overallDimensionId);
                                        if (log != null)
                                            log.AppendLine("OverallChainRejected=CrossComponentReferenceCount=" + overallCross.ToString());
                                    }
                                    else
                                    {
                                        outcome.OverallCreated = true;
                                        AddChainDimensionId(outcome.DimensionIds, overallDimensionId);
                                    }
                                }
                            }
                            else if (log != null)
                            {
                                // A failure without a reason is logged as
                                // insufficientScopedReferences.
                                log.AppendLine("WallChainSkippedReason=" + (failReason ?? "insufficientScopedReferences"));
                            }
                        }
                        else if (log != null)
                        {
                            log.AppendLine("WallChainSkippedReason=needAtLeast2PerpendicularReturnConnectors got=" + wallChainConnectors.Count.ToString());
                        }

                        // Runs in its own transaction inside the group; SaveChainRecord returns
                        // without writing when no dimension was kept.
                        using (var ownershipTx = new Transaction(doc, "GALROLIA Facade Dime — Ownership"))
                        {
                            ownershipTx.Start();
                            SaveChainRecord(doc, plan, scope, outcome);
                            ownershipTx.Commit();
                        }

                        if (log != null)
                        {
                            log.AppendLine("OpeningChainCreated=" + (outcome.OpeningCreated ? "yes" : "no"));
                            log.AppendLine("WallChainCreated=" + (outcome.WallCreated ? "yes" : "no"));
                            log.AppendLine("OverallChainCreated=" + (outcome.OverallCreated ? "yes" : "no"));
                            log.AppendLine("CrossComponentReferenceCount=" + outcome.CrossInterferenceCount.ToString());
                            log.AppendLine("WallReferenceComponentIds=" + JoinIds(outcome.WallReferenceComponentIds));
                            log.AppendLine("OverallReferenceComponentIds=" + JoinIds(outcome.OverallReferenceComponentIds));
                        }
                        // Merges the opening, wall, overall, reject and ownership transactions
                        // into one undo step.
                        tg.Assimilate();
                    }
                    catch (Exception chainEx)
                    {
                        // RollBack errors are ignored so the exception message still reaches
                        // BlockedReason. The finally block still ends the runtime scope, and
                        // ChainCreated stays false.
                        try { tg.RollBack(); } catch { }
                        outcome.BlockedReason = chainEx.Message;
                        return outcome;
                    }
                }
            }
            finally
            {
                FacadeDimeRuntimeContext.End();
            }

            // Example: opening rejected, wall kept and overall missing gives ChainCreated true and
            // leaves BlockedReason empty.
            outcome.ChainCreated = outcome.OpeningCreated || outcome.WallCreated || outcome.OverallCreated;
            if (!outcome.ChainCreated && string.IsNullOrEmpty(outcome.BlockedReason))
                outcome.BlockedReason = "NoDimensionsCreated";

            return outcome;
        }

        /// <summary>
        /// Distinct keeps the first-seen order, so [7,7,3] becomes "7,3"; an empty list gives "".
        /// </summary>
        private static string JoinIds(List<long> ids)
        {
            return string.Join(",", ids.Distinct().Select(id => id.ToString()).ToArray());
        }

        /// <summary>
        /// Returns without writing when there is nothing to record. It is called inside an open
        /// transaction because SaveChain changes the document.
        /// </summary>
        private static void SaveChainRecord(
            Document doc,
            ViewPlan plan,
            FacadeDimeScope scope,
            ChainOutcome outcome)
        {
            if (doc == null || plan == null || scope == null || outcome == null)
                return;
            if (outcome.DimensionIds == null || outcome.DimensionIds.Count == 0)
                return;

            // Each call makes a new 32-hex-digit ChainId (Guid format "N"), so repeated runs add
            // separate records. ToList copies the ids, so later changes to the outcome do not
            // reach the record.
            var record = new FacadeDimePreflight.ChainRecord
            {
                ChainId = Guid.NewGuid().ToString("N"),
                PlanViewId = GalroLiaElementIdCompat.GetValue(plan.Id),
                PlanName = plan.Name ?? "",
                SideName = scope.Orientation ?? "",
                GroupLabel = scope.GroupLabel,
                ComponentId = scope.ComponentId,
                FacadeGroupId = scope.FacadeGroupId,
                Role = "Opening|Wall|Overall",
                DocumentTitle = doc.Title ?? "",
                DimensionIds = outcome.DimensionIds.ToList()
            };
            FacadeDimePreflight.SaveChain(doc, record);
        }

        /// <summary>
        /// Counts references on the dimension that reach a wall outside the active scope. A
        /// reference counts through the wall itself or through the wall hosting a family instance;
        /// references to other elements are ignored. Example: references to an allowed exterior
        /// wall, a window hosted in an allowed host wall and a grid give 0. Any exception stops the
        /// loop and returns the count reached so far.
        /// </summary>
        private static int CountCrossComponentReferences(
            Document doc,
            ElementId dimensionId,
            int currentComponentId,
            List<long> referenceComponentIds)
        {
            if (doc == null || dimensionId == null || dimensionId == ElementId.InvalidElementId)
                return 0;
            var dim = doc.GetElement(dimensionId) as Dimension;
            if (dim == null || dim.References == null)
                return 0;
            var scope = FacadeDimeRuntimeContext.ActiveScope;
            if (scope == null)
                return 0;

            int violations = 0;
            try
            {
                foreach (Reference r in dim.References)
                {
                    if (r == null) continue;
                    // A reference whose element is missing or is neither a wall nor a hosted
                    // instance falls through to the continue below.
                    var refEl = doc.GetElement(r.ElementId);
                    Wall wall = refEl as Wall;
                    if (wall == null)
                    {
                        var fi = refEl as FamilyInstance;
                        if (fi != null) wall = fi.Host as Wall;
                    }
                    if (wall == null) continue;
                    long wid = GalroLiaElementIdCompat.GetValue(wall.Id);
                    if (referenceComponentIds != null) referenceComponentIds.Add(currentComponentId);
                    // A wall counts as in scope if the scope's allow checks accept it, or if its
                    // id is in the raw parallel-exterior or return-connector lists.
                    if (scope.AllowsWall(wid) || scope.AllowsOpeningHost(wid)) continue;
                    if (scope.ParallelExteriorWallIds.Contains(wid) || scope.ReturnConnectorIds.Contains(wid)) continue;
                    var hostId = ElementId.InvalidElementId;
                    var fi2 = refEl as FamilyInstance;
                    if (fi2 != null && fi2.Host != null) hostId = fi2.Host.Id;
                    if (hostId != ElementId.InvalidElementId &&
                        (scope.AllowsOpeningHost(GalroLiaElementIdCompat.GetValue(hostId)) ||
                         scope.AllowsWall(GalroLiaElementIdCompat.GetValue(hostId))))
                        continue;
                    violations++;
                }
            }
            catch { }
            return violations;
        }

        /// <summary>
        /// Keeps the order of the ids and silently skips any id that is missing or is not a Wall.
        /// </summary>
        private static List<Wall> ResolveWalls(Document doc, IEnumerable<long> ids)
        {
            var walls = new List<Wall>();
            if (doc == null || ids == null) return walls;
            foreach (var rawId in ids)
            {
                var wall = doc.GetElement(GalroLiaElementIdCompat.Create(rawId)) as Wall;
                if (wall != null) walls.Add(wall);
            }
            return walls;
        }

        /// <summary>
        /// Selects straight walls whose flattened direction runs along the outward direction, which
        /// makes them perpendicular to the facade. |dot| ≥ 0.98 allows about 11.5 degrees either
        /// way, and both signs are accepted. Example: direction (0.1, 0.995) against outward (0,1)
        /// gives a dot of about 0.995, so the wall is kept. Curved walls are skipped, and without
        /// an outward direction the result is empty, which skips the wall chain.
        /// </summary>
        private static List<Wall> ResolvePerpendicularConnectors(
            Document doc,
            FacadeDimeScope scope,
            List<Wall> planWalls,
            List<Wall> candidates)
        {
            var connectors = new List<Wall>();
            var outward = scope.OutwardDirection;
            if (outward == null) return connectors;
            for (int i = 0; i < candidates.Count; i++)
            {
                var wall = candidates[i];
                var loc = wall.Location as LocationCurve;
                var line = loc != null ? loc.Curve as Line : null;
                if (line == null) continue;
                var flatDirection = new XYZ(line.Direction.X, line.Direction.Y, 0).Normalize();
                if (Math.Abs(flatDirection.DotProduct(outward)) < 0.98) continue;
                connectors.Add(wall);
            }
            return connectors;
        }

        /// <summary>
        /// Default: the average of the chain walls' curve midpoints, moved to z=0, offset 0.5
        /// outward and running 3 along the axis. Example: midpoints (0,0) and (10,0), outward (0,1)
        /// and axis (1,0) give ends (5,0.5) and (8,0.5). With two or more connectors, the ends
        /// become the first and last connector midpoints offset 1.0 outward, so the order of the
        /// connectors decides the direction.
        /// </summary>
        private static void ResolveChainGeometry(
            FacadeDimeScope scope,
            List<Wall> planWalls,
            List<Wall> returnConnectors,
            out XYZ wallChainEnd1,
            out XYZ wallChainEnd2)
        {
            wallChainEnd1 = XYZ.Zero;
            wallChainEnd2 = XYZ.Zero;
            var outward = scope.OutwardDirection ?? XYZ.BasisY;
            var axis = scope.StationAxis ?? XYZ.BasisX;
            var center = XYZ.Zero;
            int n = 0;
            var chainWalls = planWalls.Count > 0 ? planWalls : returnConnectors;
            for (int i = 0; i < chainWalls.Count; i++)
            {
                var loc = chainWalls[i].Location as LocationCurve;
                if (loc == null || loc.Curve == null) continue;
                center += (loc.Curve.GetEndPoint(0) + loc.Curve.GetEndPoint(1)) * 0.5;
                n++;
            }
            // With no usable curve the centre stays at the origin, so the default points sit near
            // the origin.
            if (n > 0) center /= n;
            wallChainEnd1 = new XYZ(center.X, center.Y, 0) + outward.Multiply(0.5);
            wallChainEnd2 = wallChainEnd1 + axis.Multiply(3.0);

            if (returnConnectors.Count >= 2)
            {
                var first = returnConnectors[0].Location as LocationCurve;
                var last = returnConnectors[returnConnectors.Count - 1].Location as LocationCurve;
                if (first != null && last != null)
                {
                    var a = (first.Curve.GetEndPoint(0) + first.Curve.GetEndPoint(1)) * 0.5;
                    var b = (last.Curve.GetEndPoint(0) + last.Curve.GetEndPoint(1)) * 0.5;
                    wallChainEnd1 = new XYZ(a.X, a.Y, 0) + outward.Multiply(1.0);
                    wallChainEnd2 = new XYZ(b.X, b.Y, 0) + outward.Multiply(1.0);
                }
            }
        }

        /// <summary>
        /// The baseline starts from the first wall's start point flattened to z=0, and the stations
        /// are measured along the axis from that anchor, not from the origin. Example: anchor
        /// (2,3,5), axis (1,0,0) and stations 0 and 20 give the line (2,3,0)–(22,3,0).
        /// </summary>
        private static Line ResolveOverallBaselineLine(FacadeDimeScope scope, List<Wall> chainWalls)
        {
            var axis = scope.StationAxis ?? XYZ.BasisX;
            var outward = scope.OutwardDirection ?? XYZ.BasisY;
            var anchor = XYZ.Zero;
            if (chainWalls != null && chainWalls.Count > 0)
            {
                var loc = chainWalls[0].Location as LocationCurve;
                if (loc != null)
                    anchor = loc.Curve.GetEndPoint(0);
            }
            var baselinePoint = new XYZ(anchor.X, anchor.Y, 0) + outward.Multiply(scope.ExteriorPlacementAnchor * 0.0);
            var start = baselinePoint + axis.Multiply(scope.FacadeStartStation);
            var end = baselinePoint + axis.Multiply(scope.FacadeEndStation);
            // When both stations coincide the line is stretched 10 along the axis, so
            // Line.CreateBound never receives two equal points.
            if (start.DistanceTo(end) < 0.000001)
                end = start + axis.Multiply(10.0);
            return Line.CreateBound(start, end);
        }

        /// <summary>
        /// Ignores null and invalid ids and never adds the same value twice.
        /// </summary>
        private static void AddChainDimensionId(List<long> ids, ElementId id)
        {
            if (ids == null || id == null || id == ElementId.InvalidElementId) return;
            long value = GalroLiaElementIdCompat.GetValue(id);
            if (!ids.Contains(value)) ids.Add(value);
        }

        /// <summary>
        /// Deletes directly when a transaction is already open; otherwise it wraps the delete in
        /// its own transaction. Any failure is ignored, and callers update their flags whether or
        /// not the delete succeeded.
        /// </summary>
        private static void DeleteChainDimension(Document doc, ElementId id)
        {
            if (doc == null || id == null || id == ElementId.InvalidElementId) return;
            try
            {
                if (doc.IsModifiable) { doc.Delete(id); return; }
                using (var tx = new Transaction(doc, "GALROLIA Facade Dime — Reject"))
                {
                    tx.Start();
                    doc.Delete(id);
                    tx.Commit();
                }
            }
            catch { }
        }
    }
}
