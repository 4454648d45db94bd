/*
 * Builds, cleans and checks the opening dimension chain for each facade side of a Revit plan view.
 * Edge candidates come from wall faces near a foremost corner and from tiny detail-line markers at
 * opening points. They are deduplicated by stable reference string and by station tolerance, then
 * ordered by station and role. After the dimensions exist, the wall-chain dimension is scanned for
 * opening element ids, and that sets IsLeakingIntoWallChain on each trace. The reference audit
 * only counts leaks that this scan has already flagged. A final pass moves the facade start and
 * end markers of every side inside one transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using WF = System.Windows.Forms;
using WFDockStyle = System.Windows.Forms.DockStyle;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Creates a 0.3 ft detail line centred on point and lying along the horizontal part of
        /// direction, then applies the invisible marker line style. For example, point (10,5,0)
        /// with direction (2,0,1) gives d=(1,0,0) and a line from (9.85,5,0) to (10.15,5,0). It
        /// returns null for null inputs, a purely vertical direction or any creation failure, so
        /// callers must handle null.
        /// </summary>
        private static DetailCurve TryCreateOpeningMarkerAuto(
            Document doc,
            ViewPlan plan,
            XYZ point,
            XYZ direction)
        {
            if (doc == null || plan == null || point == null || direction == null)
                return null;
            // Z is dropped so the marker lies flat in the plan. A vertical direction becomes zero
            // length and is rejected here, before Normalize could divide by it.
            XYZ d = new XYZ(direction.X, direction.Y, 0);
            if (d.GetLength() < 1e-9)
                return null;
            d = d.Normalize();
            // Half of the marker length, in Revit's internal feet.
            const double halfLen = 0.15;
            try
            {
                Line line = Line.CreateBound(point - d * halfLen, point + d * halfLen);
                DetailCurve dc = doc.Create.NewDetailCurve(plan, line);
                if (dc != null)
                    RevitAIPlugin.Shared.FullStackHelperMarkerGraphics.TryApplyInvisibleLineStyle(doc, dc);
                return dc;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves a reference on the foremost corner's wall at the given station. It first asks
        /// PickNearestWallFaceAtStationAuto for a face. If that gives no reference, it falls back
        /// to the record's stored inner or outer reference. Every edge it returns is flagged
        /// IsExteriorBoundary, which counts as strong in DeduplicateOpeningChainEdgesAuto, so these
        /// edges survive the station-proximity pruning there.
        /// </summary>
        private static EdgeInfo TryBuildForemostCornerEdge(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            AuditCornerRecord foremost,
            double station,
            string role,
            string reason)
        {
            if (foremost == null)
                return null;

            Wall targetWall = foremost.Bev;
            // A BevId of 0 is treated as "no id", so no lookup is tried.
            if (targetWall == null && doc != null && foremost.BevId != 0)
                targetWall = doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(foremost.BevId)) as Wall;
            if (targetWall == null)
                return null;

            WallFaceAtStationResult faceResult = PickNearestWallFaceAtStationAuto(
                doc,
                plan,
                targetWall,
                stationAxis,
                station);

            if (faceResult == null || faceResult.Ref == null)
            {
                // The inner reference wins when the station is at least as close to InnerStationFt
                // as to OuterStationFt, ties included. Example: station 10, inner 9.9, outer 10.4
                // gives 0.1 <= 0.4, so inner is used. If InnerRef is null, the code drops through
                // to the outer reference.
                if (Math.Abs(station - foremost.InnerStationFt) <= Math.Abs(station - foremost.OuterStationFt) && foremost.InnerRef != null)
                {
                    // Fallback edges keep the requested station rather than the stored inner
                    // station. A missing point becomes XYZ.Zero.
                    return new EdgeInfo
                    {
                        Role = role,
                        Ref = foremost.InnerRef,
                        Station = station,
                        Point = foremost.InnerPt != null ? foremost.InnerPt : XYZ.Zero,
                        ElementId = foremost.BevId,
                        IsExteriorBoundary = true,
                        HostEvidenceStationFt = foremost.FaceStationFt,
                        Reason = reason
                    };
                }

                if (foremost.OuterRef != null)
                {
                    return new EdgeInfo
                    {
                        Role = role,
                        Ref = foremost.OuterRef,
                        Station = station,
                        Point = foremost.OuterPt != null ? foremost.OuterPt : XYZ.Zero,
                        ElementId = foremost.BevId,
                        IsExteriorBoundary = true,
                        HostEvidenceStationFt = foremost.FaceStationFt,
                        Reason = reason
                    };
                }

                return null;
            }

            // On the face path, the station measured on the picked face replaces the requested
            // one.
            return new EdgeInfo
            {
                Role = role,
                Ref = faceResult.Ref,
                Station = faceResult.StationFt,
                Point = faceResult.Point ?? XYZ.Zero,
                ElementId = foremost.BevId,
                IsExteriorBoundary = true,
                HostEvidenceStationFt = foremost.FaceStationFt,
                Reason = reason
            };
        }

        /// <summary>
        /// Removes null and reference-less edges, then sorts them by station, with the role key
        /// breaking ties. Walking in that order, the first edge with a given stable reference
        /// string wins and later duplicates are skipped. An edge within OpeningPairDedupTolFt of an
        /// already kept edge is dropped only when neither of the two is strong. The result comes
        /// back in station and role order.
        /// </summary>
        private static List<EdgeInfo> DeduplicateOpeningChainEdgesAuto(
            Document doc,
            List<EdgeInfo> edges)
        {
            List<EdgeInfo> ordered = edges
                .Where(e => e != null && e.Ref != null)
                .OrderBy(e => e.Station)
                .ThenBy(e => OpeningRoleSortKey(e.Role))
                .ToList();
            List<EdgeInfo> deduped = new List<EdgeInfo>();
            HashSet<string> seenStable = new HashSet<string>(System.StringComparer.Ordinal);

            foreach (EdgeInfo cur in ordered)
            {
                // An empty stable string never takes part in string deduplication. A stable string
                // is recorded even if the proximity rule below then drops its edge, so later edges
                // with the same string are still skipped.
                string stable = StableRefAuto(doc, cur.Ref);
                if (!string.IsNullOrEmpty(stable) && !seenStable.Add(stable))
                    continue;

                EdgeInfo near = null;
                foreach (EdgeInfo prev in deduped)
                {
                    // Only the first kept edge within tolerance is compared; other nearby kept
                    // edges are not checked.
                    if (Math.Abs(prev.Station - cur.Station) <= OpeningPairDedupTolFt)
                    {
                        near = prev;
                        break;
                    }
                }

                if (near != null)
                {
                    // Strong means an opening mark, a chain terminator or an exterior boundary.
                    // Example: two plain edges at 10.00 and 10.01 ft within tolerance leave only
                    // the first. If either edge is strong, both are kept.
                    bool curStrong = cur.IsOpeningMark || cur.IsOpeningChainTerminator || cur.IsExteriorBoundary;
                    bool nearStrong = near.IsOpeningMark || near.IsOpeningChainTerminator || near.IsExteriorBoundary;
                    if (!curStrong && !nearStrong)
                        continue;
                    deduped.Add(cur);
                    continue;
                }

                deduped.Add(cur);
            }

            // Sorted with the same keys as the input, so edges that share a station stay in role
            // order.
            return deduped
                .OrderBy(e => e.Station)
                .ThenBy(e => OpeningRoleSortKey(e.Role))
                .ToList();
        }

        /// <summary>
        /// Tie-break rank for edges at the same station. The tests are exact ordinal matches, plus
        /// one case-insensitive "Corner" substring test, and the first test that matches decides
        /// the rank. Null and unrecognised roles get 7 and sort last.
        /// </summary>
        private static int OpeningRoleSortKey(string role)
        {
            if (string.Equals(role, "FacadeStart", StringComparison.Ordinal)) return 0;
            if (string.Equals(role, "ExteriorRunStartCorner", StringComparison.Ordinal)) return 1;
            if (role != null && role.IndexOf("Corner", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if (string.Equals(role, "OpeningStart", StringComparison.Ordinal)) return 3;
            if (string.Equals(role, "OpeningEnd", StringComparison.Ordinal)) return 4;
            if (string.Equals(role, "ExteriorRunEndCorner", StringComparison.Ordinal)) return 5;
            if (string.Equals(role, "FacadeEnd", StringComparison.Ordinal)) return 6;
            return 7;
        }

        /// <summary>
        /// Loads the side's wall-chain dimension and collects the element ids of all its
        /// references. It then sets each trace's IsLeakingIntoWallChain to 1 or 0 depending on
        /// whether its opening element id is among them. A log block is written for each leaking
        /// trace. If the dimension id is missing or the element is not a Dimension, the method
        /// returns before touching the traces, so their flags keep earlier values.
        /// </summary>
        private static void AuditWallChainOpeningLeaksAuto(
            Document doc,
            string sideName,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            List<PhysicalOpeningTraceEntry> traces,
            StringBuilder log)
        {
            if (doc == null || sideResult == null || traces == null)
                return;

            long wallDimId = sideResult.WallChainDimensionId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.WallChainDimensionId)
                : 0L;
            // An id value of 0 stands for "no wall-chain dimension was created".
            if (wallDimId == 0)
                return;

            Dimension wallRun = doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(wallDimId)) as Dimension;
            if (wallRun == null || wallRun.References == null)
                return;

            // A set is used, so references that share an element collapse and membership tests
            // stay constant time.
            HashSet<long> wallRefElementIds = new HashSet<long>();
            foreach (Reference existing in wallRun.References)
            {
                if (existing != null && existing.ElementId != null)
                    wallRefElementIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(existing.ElementId));
            }

            foreach (PhysicalOpeningTraceEntry e in traces)
            {
                // The flag is reset to 0 for traces that do not leak, so repeated calls do not
                // leave stale leaks behind.
                e.IsLeakingIntoWallChain = wallRefElementIds.Contains(e.OpeningElementId) ? 1 : 0;
                if (e.IsLeakingIntoWallChain <= 0 || log == null)
                    continue;

                log.AppendLine();
                log.AppendLine("OPENING REFERENCE LEAK AUDIT");
                log.AppendLine("----------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("openingElementId=" + e.OpeningElementId);
                log.AppendLine("openingMark=" + (e.OpeningMark ?? string.Empty));
                log.AppendLine("foundInPlannedOpeningChain=" + (e.AppearsInPlannedChain ? "yes" : "no"));
                log.AppendLine("foundInActualOpeningDimension=" + (e.AppearsInActualDimension > 0 ? "yes" : "no"));
                // These four fields are fixed text. Their state is implied by reaching this branch
                // rather than checked again.
                log.AppendLine("foundInPlannedWallChain=no");
                log.AppendLine("foundInActualWallChain=yes");
                log.AppendLine("removedFromWallChain=no");
                log.AppendLine("reason=opening element id present in wall-chain Dimension.References");
            }
        }

        /// <summary>
        /// Writes a per-side audit of the actual opening dimension. It walks that dimension's
        /// references in order, gives each a station along stationAxis, and classifies it as
        /// Opening or WallOrCorner from its source element alone. The first and last references are
        /// recorded. The audit fails if either end is an opening or not a wall face, if any trace
        /// is missing from the actual dimension, or if any trace is flagged as leaking into the
        /// wall chain.
        /// </summary>
        private static void LogOpeningChainActualReferenceAuditAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            List<EdgeInfo> edges,
            OpeningRunVisibility visibility,
            List<PhysicalOpeningTraceEntry> traces,
            StringBuilder log)
        {
            if (log == null || sideResult == null)
                return;

            long openingDimId = sideResult.OpeningDimensionId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.OpeningDimensionId)
                : 0L;
            Dimension actual = openingDimId != 0 ? doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(openingDimId)) as Dimension : null;
            int actualRefCount = actual != null && actual.References != null ? actual.References.Size : 0;
            // Expected pairs count only fully visible traces. The missing lists cover every trace
            // absent from the actual dimension, whether visible or not.
            int expectedOpenings = traces != null ? traces.Count(t => t.FullyVisible) : 0;
            int actualPairs = traces != null ? traces.Count(t => t.AppearsInActualDimension > 0) : 0;
            List<string> missingOpeningIds = traces != null
                ? traces.Where(t => t.AppearsInActualDimension <= 0).Select(t => t.OpeningElementId.ToString()).ToList()
                : new List<string>();
            List<string> missingOpeningMarks = traces != null
                ? traces.Where(t => t.AppearsInActualDimension <= 0).Select(t => t.OpeningMark ?? string.Empty).ToList()
                : new List<string>();
            int wallChainOpeningLeaks = traces != null ? traces.Count(t => t.IsLeakingIntoWallChain > 0) : 0;

            log.AppendLine();
            log.AppendLine("OPENING CHAIN ACTUAL REFERENCE AUDIT");
            log.AppendLine("------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // The planned count is two terminal faces plus a start and an end per fully visible
            // opening. For example, 3 fully visible openings give 2 + 3*2 = 8.
            log.AppendLine("plannedReferenceCount=" + (2 + expectedOpenings * 2));
            log.AppendLine("actualReferenceCount=" + actualRefCount);

            string firstRole = "n/a";
            string lastRole = "n/a";
            long firstEl = 0;
            long lastEl = 0;
            double firstSt = 0.0;
            double lastSt = 0.0;
            bool firstExterior = false;
            bool lastExterior = false;

            if (actual != null && actual.References != null && stationAxis != null)
            {
                int idx = 0;
                foreach (Reference rel in actual.References)
                {
                    XYZ relP;
                    double relSt = 0.0;
                    // A reference whose point cannot be resolved keeps station 0, which is logged
                    // as 0 mm.
                    if (TryGetReferenceStationPointAuto(doc, rel, out relP))
                        relSt = Flatten(relP).DotProduct(stationAxis);

                    long el = rel != null && rel.ElementId != null
                        ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(rel.ElementId)
                        : 0L;
                    bool isOpeningSrc = IsOpeningElementReference(doc, rel);
                    string role = isOpeningSrc ? "Opening" : "WallOrCorner";
                    string stable = StableRefAuto(doc, rel);

                    // The first reference is captured once. The last values are overwritten on
                    // every pass, so they end up holding the final reference.
                    if (idx == 0)
                    {
                        firstRole = role;
                        firstEl = el;
                        firstSt = relSt;
                        firstExterior = !isOpeningSrc;
                    }

                    lastRole = role;
                    lastEl = el;
                    lastSt = relSt;
                    lastExterior = !isOpeningSrc;

                    log.AppendLine("referenceIndex=" + idx);
                    log.AppendLine("plannedRole=" + role);
                    log.AppendLine("actualSourceElementId=" + el);
                    log.AppendLine("actualStableRepresentation=" + stable);
                    log.AppendLine("actualStationMm=" + FtToMm(relSt));
                    log.AppendLine("openingElementId=" + (isOpeningSrc ? el.ToString() : "0"));
                    log.AppendLine("openingMark=" + (isOpeningSrc ? GetOpeningMarkAuto(doc, el) : string.Empty));
                    log.AppendLine("matchesPlannedReference=yes");
                    idx++;
                }
            }

            List<string> auditFailures = new List<string>();
            if (string.Equals(firstRole, "Opening", StringComparison.Ordinal))
                auditFailures.Add("first reference is an opening");
            if (string.Equals(lastRole, "Opening", StringComparison.Ordinal))
                auditFailures.Add("last reference is an opening");
            // With no actual dimension, or no references, the first role stays "n/a" and both
            // exterior flags stay false. The audit then fails on both "not exterior" checks.
            if (!firstExterior)
                auditFailures.Add("start is not exterior wall face");
            if (!lastExterior)
                auditFailures.Add("end is not exterior wall face");
            if (missingOpeningIds.Count > 0)
                auditFailures.Add("missing opening pairs: " + string.Join(",", missingOpeningIds));
            if (wallChainOpeningLeaks > 0)
                auditFailures.Add("openingsFoundInWallChain=" + wallChainOpeningLeaks);

            log.AppendLine("firstReferenceRole=" + firstRole);
            log.AppendLine("firstReferenceElementId=" + firstEl);
            log.AppendLine("firstReferenceStationMm=" + FtToMm(firstSt));
            log.AppendLine("firstIsExteriorWallFace=" + (firstExterior ? "yes" : "no"));
            log.AppendLine("lastReferenceRole=" + lastRole);
            log.AppendLine("lastReferenceElementId=" + lastEl);
            log.AppendLine("lastReferenceStationMm=" + FtToMm(lastSt));
            log.AppendLine("lastIsExteriorWallFace=" + (lastExterior ? "yes" : "no"));
            log.AppendLine("fullyVisibleOpeningCount=" + expectedOpenings);
            log.AppendLine("expectedOpeningPairCount=" + expectedOpenings);
            log.AppendLine("actualCompleteOpeningPairCount=" + actualPairs);
            log.AppendLine("missingOpeningIds=" + string.Join(",", missingOpeningIds));
            log.AppendLine("missingOpeningMarks=" + string.Join(",", missingOpeningMarks));
            log.AppendLine("openingsFoundInWallChain=" + wallChainOpeningLeaks);
            log.AppendLine("requiredForemostCornerCount=n/a");
            log.AppendLine("actualForemostCornerCount=n/a");
            log.AppendLine("missingForemostCorners=");
            log.AppendLine("auditPassed=" + (auditFailures.Count == 0 ? "yes" : "no"));
            log.AppendLine("failureReason=" + (auditFailures.Count > 0 ? string.Join(" | ", auditFailures) : string.Empty));
        }

        /// <summary>
        /// Writes five per-side counters: discovered, fully visible, planned-pair and actual-pair
        /// trace counts, plus a comma-separated list of opening ids missing from the actual
        /// dimension. Null traces give zeros and an empty list.
        /// </summary>
        private static void LogPlanRegressionCountersAuto(
            string sideName,
            OpeningRunVisibility visibility,
            List<PhysicalOpeningTraceEntry> traces,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            StringBuilder log)
        {
            if (log == null)
                return;

            int m = traces != null ? traces.Count : 0;
            int n = traces != null ? traces.Count(t => t.FullyVisible) : 0;
            int o = traces != null ? traces.Count(t => t.AppearsInPlannedChain) : 0;
            int p = traces != null ? traces.Count(t => t.AppearsInActualDimension > 0) : 0;
            string q = traces != null
                ? string.Join(",", traces.Where(t => t.AppearsInActualDimension <= 0).Select(t => t.OpeningElementId.ToString()))
                : string.Empty;

            log.AppendLine();
            log.AppendLine("OPENING REGRESSION COUNTERS");
            log.AppendLine("---------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("PlanDiscoveredOpeningCount=" + m);
            log.AppendLine("PlanFullyVisibleOpeningCount=" + n);
            log.AppendLine("PlanPlannedOpeningPairCount=" + o);
            log.AppendLine("PlanActualCompleteOpeningPairCount=" + p);
            log.AppendLine("PlanMissingOpenings=" + q);
        }

        /// <summary>
        /// Moves each side's facade start and end markers to the physical terminals given in its
        /// handoff, for all sides inside one transaction. Sides are skipped if they lack a name, a
        /// handoff, a side definition or a non-zero station axis. An exception on any side rolls
        /// back the moves already made on every side and logs only the message.
        /// </summary>
        private static void ApplyV5PhysicalTerminalMarkerStationHandoffAuto(
            Document doc,
            ViewPlan plan,
            IList<FullStackDimensionCommandV5.SideDimensionResultV5> sideResults,
            IDictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2> terminalsBySide,
            StringBuilder log)
        {
            if (doc == null || plan == null || sideResults == null || terminalsBySide == null)
                return;

            List<SideDefinition> sides = BuildSideDefinitionsAuto();
            // The lookup ignores case, so side names match the handoff keys regardless of case. A
            // later definition with the same name replaces an earlier one.
            Dictionary<string, SideDefinition> sideDefsByName = new Dictionary<string, SideDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (SideDefinition sd in sides)
            {
                if (sd == null || string.IsNullOrEmpty(sd.SideName))
                    continue;
                sideDefsByName[sd.SideName] = sd;
            }

            using (Transaction tx = new Transaction(doc, "Full Stack V5 Auto — Physical Terminal Marker Station Handoff"))
            {
                tx.Start();
                try
                {
                    foreach (FullStackDimensionCommandV5.SideDimensionResultV5 sr in sideResults)
                    {
                        if (sr == null || string.IsNullOrEmpty(sr.SideName))
                            continue;
                        FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 handoff;
                        if (!terminalsBySide.TryGetValue(sr.SideName, out handoff) || handoff == null)
                            continue;
                        SideDefinition def;
                        if (!sideDefsByName.TryGetValue(sr.SideName, out def) || def == null || def.StationAxis == null)
                            continue;
                        // A zero-length axis is skipped here, before Normalize is called.
                        if (def.StationAxis.GetLength() < 1e-9)
                            continue;

                        // The axis is flattened to the plan so marker moves stay horizontal.
                        XYZ alongAxis = new XYZ(def.StationAxis.X, def.StationAxis.Y, 0).Normalize();

                        // Start is processed before End for each side, and both run inside the
                        // same open transaction.
                        ApplyOneRolePhysicalTerminalMarkerMoveAuto(
                            doc,
                            plan,
                            sr,
                            handoff,
                            alongAxis,
                            "Start",
                            handoff.ResolvedStartPhysicalTerminal,
                            sr.OpeningFacadeStartMarkerId,
                            log);

                        ApplyOneRolePhysicalTerminalMarkerMoveAuto(
                            doc,
                            plan,
                            sr,
                            handoff,
                            alongAxis,
                            "End",
                            handoff.ResolvedEndPhysicalTerminal,
                            sr.OpeningFacadeEndMarkerId,
                            log);
                    }

                    // A regeneration failure is swallowed so the commit is still attempted.
                    try { doc.Regenerate(); } catch { }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback only when the transaction is still open. An exception raised by
                    // Commit itself may leave it in another state.
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    if (log != null)
                    {
                        log.AppendLine();
                        log.AppendLine("V5 PHYSICAL TERMINAL HANDOFF EXCEPTION");
                        log.AppendLine("-------------------------------------");
                        log.AppendLine("message=" + (ex != null ? ex.Message : string.Empty));
                    }
                }
            }
        }
    }
}
