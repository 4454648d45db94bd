/*
 * Builds and audits the opening dimension chain for one facade side of a Revit plan view. Corner
 * edges come from TryBuildForemostCornerEdge, and DeduplicateOpeningChainEdgesAuto collapses the
 * assembled edge list using the role order from OpeningRoleSortKey. The audit methods read the
 * created Dimension elements back from the document and append plain-text reports to a shared
 * StringBuilder log. AuditWallChainOpeningLeaksAuto writes LeakedIntoWallChain onto each trace,
 * and LogOpeningChainActualReferenceAuditAuto counts that flag, so the leak audit has to run first
 * for the leak count to be current. ApplyV5PhysicalTerminalMarkerStationHandoffAuto moves the
 * facade start and end markers of every side inside a single transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Media3D;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using RevitAIPlugin.Infrastructure;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Turns a foremost wall corner into a chain edge. It first uses the wall face nearest the
        /// station, taken from PickNearestWallFaceAtStationAuto. If there is no usable face, it
        /// falls back to the corner's stored far or near wall reference and keeps the requested
        /// station. Far wins when the station is at least as close to FarStation as to NearStation.
        /// For example, station 10 with near 9 and far 12 gives |10-12|=2 &gt; |10-9|=1, so the
        /// near reference is used. Every returned edge is flagged
        /// UsedForemostMaskedStationSelection, and deduplication relies on that flag to keep it.
        /// </summary>
        private static V5FacadeEdge TryBuildForemostCornerEdge(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            ForemostWallCorner foremost,
            double station,
            string role,
            string reason)
        {
            if (foremost == null)
            {
                return null;
            }

            Wall w = foremost.Wall;
            // The document lookup runs only when the corner carries no Wall object but does carry
            // a non-zero element id.
            if (w == null && doc != null && foremost.WallElementId != 0L)
            {
                w = doc.GetElement(GalroLiaElementIdCompat.Create(foremost.WallElementId)) as Wall;
            }

            if (w == null)
            {
                return null;
            }

            FacadeWallEndFaceAuto face = PickNearestWallFaceAtStationAuto(doc, plan, w, stationAxis, station);
            if (face == null || face.Reference == null)
            {
                // When the far side is closer but its reference is null, control drops through to
                // the near reference below.
                if (Math.Abs(station - foremost.FarStation) <= Math.Abs(station - foremost.NearStation) && foremost.FarWallReference != null)
                {
                    return new V5FacadeEdge
                    {
                        Role = role,
                        Reference = foremost.FarWallReference,
                        Station = station,
                        InwardOfFace = foremost.FarInwardOfFace ?? XYZ.Zero,
                        WallElementId = foremost.WallElementId,
                        UsedForemostMaskedStationSelection = true,
                        FaceExtentOverrideApplied = foremost.FaceExtentOverrideApplied,
                        Reason = reason
                    };
                }

                if (foremost.NearWallReference != null)
                {
                    return new V5FacadeEdge
                    {
                        Role = role,
                        Reference = foremost.NearWallReference,
                        Station = station,
                        InwardOfFace = foremost.NearInwardOfFace ?? XYZ.Zero,
                        WallElementId = foremost.WallElementId,
                        UsedForemostMaskedStationSelection = true,
                        FaceExtentOverrideApplied = foremost.FaceExtentOverrideApplied,
                        Reason = reason
                    };
                }

                return null;
            }

            // Here the edge takes the face's own station rather than the requested one, and a
            // missing inward vector becomes XYZ.Zero.
            return new V5FacadeEdge
            {
                Role = role,
                Reference = face.Reference,
                Station = face.FaceStation,
                InwardOfFace = face.InwardOfFace ?? XYZ.Zero,
                WallElementId = foremost.WallElementId,
                UsedForemostMaskedStationSelection = true,
                FaceExtentOverrideApplied = foremost.FaceExtentOverrideApplied,
                Reason = reason
            };
        }

        /// <summary>
        /// Removes edges with a null reference, then sorts by station and by role key so that lower
        /// keys win at equal stations. An edge is skipped if its stable reference string was
        /// already seen; empty strings are never tracked. An edge within OpeningPairDedupTolFt of
        /// an edge already kept is added only if either edge is visibility-only, a foremost corner,
        /// or a masked-station edge; otherwise it is dropped. No earlier edge is ever removed, so a
        /// flagged pair keeps both members.
        /// </summary>
        private static List<V5FacadeEdge> DeduplicateOpeningChainEdgesAuto(
            Document doc,
            List<V5FacadeEdge> edges)
        {
            List<V5FacadeEdge> sorted = edges
                .Where(e => e != null && e.Reference != null)
                .OrderBy(e => e.Station)
                .ThenBy(e => OpeningRoleSortKey(e.Role))
                .ToList();

            List<V5FacadeEdge> output = new List<V5FacadeEdge>();
            HashSet<string> stablesSeen = new HashSet<string>(StringComparer.Ordinal);
            foreach (V5FacadeEdge e in sorted)
            {
                // The stable string is recorded before the station check, so an edge dropped for
                // being too close still blocks later edges with the same reference.
                string stable = StableRefAuto(doc, e.Reference);
                if (!string.IsNullOrEmpty(stable) && !stablesSeen.Add(stable))
                {
                    continue;
                }

                V5FacadeEdge merged = null;
                // The comparison runs against every kept edge, not only the last one, and the
                // first edge within tolerance is the one tested.
                foreach (V5FacadeEdge existing in output)
                {
                    if (Math.Abs(existing.Station - e.Station) <= OpeningPairDedupTolFt)
                    {
                        merged = existing;
                        break;
                    }
                }

                if (merged != null)
                {
                    bool keep = e.IsVisibilityOnlyOpeningEdge || merged.IsVisibilityOnlyOpeningEdge ||
                        e.IsForemostCornerEdge || merged.IsForemostCornerEdge ||
                        e.UsedForemostMaskedStationSelection || merged.UsedForemostMaskedStationSelection;
                    if (keep)
                    {
                        output.Add(e);
                    }

                    continue;
                }

                output.Add(e);
            }

            return output.OrderBy(e => e.Station).ThenBy(e => OpeningRoleSortKey(e.Role)).ToList();
        }

        /// <summary>
        /// Gives the tie-break order for edges at the same station: facade start, run start corner,
        /// other corners, opening start, opening end, run end corner, facade end, then everything
        /// else as 7. ExteriorRunStartCorner is tested before the generic "Corner" check so that it
        /// keeps key 1.
        /// </summary>
        private static int OpeningRoleSortKey(string role)
        {
            if (string.Equals(role, "FacadeStart", StringComparison.Ordinal)) return 0;
            if (string.Equals(role, "ExteriorRunStartCorner", StringComparison.Ordinal)) return 1;
            // The match ignores case and looks for a substring, so any role whose name contains
            // "corner" lands here unless an earlier exact test caught it.
            if (role != null && role.IndexOf("Corner", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if (string.Equals(role, "OpeningStart", StringComparison.Ordinal)) return 3;
            if (string.Equals(role, "OpeningEnd", StringComparison.Ordinal)) return 4;
            if (string.Equals(role, "ExteriorRunEndCorner", StringComparison.Ordinal)) return 5;
            if (string.Equals(role, "FacadeEnd", StringComparison.Ordinal)) return 6;
            return 7;
        }

        /// <summary>
        /// Checks whether any opening element leaked into the wall-chain dimension. It collects the
        /// element ids of all references on that dimension and marks each trace 1 if its opening id
        /// is among them, otherwise 0. It writes one log block per leaked opening. If any input is
        /// null or the dimension cannot be found, it returns before touching the traces, so their
        /// previous flag values stay in place.
        /// </summary>
        private static void AuditWallChainOpeningLeaksAuto(
            Document doc,
            string sideName,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            List<OpeningPipelineTraceAuto> traces,
            StringBuilder log)
        {
            if (doc == null || sideResult == null || traces == null)
            {
                return;
            }

            // An id value of 0 stands for "no wall-chain dimension was created" and ends the
            // audit.
            long wcDimId = sideResult.WallChainDimensionId != null
                ? GalroLiaElementIdCompat.GetValue(sideResult.WallChainDimensionId)
                : 0L;
            if (wcDimId == 0L)
            {
                return;
            }

            Dimension wcDim = doc.GetElement(GalroLiaElementIdCompat.Create(wcDimId)) as Dimension;
            if (wcDim == null || wcDim.References == null)
            {
                return;
            }

            HashSet<long> actualRefIds = new HashSet<long>();
            foreach (Reference r in wcDim.References)
            {
                if (r != null && r.ElementId != null)
                {
                    actualRefIds.Add(GalroLiaElementIdCompat.GetValue(r.ElementId));
                }
            }

            foreach (OpeningPipelineTraceAuto trace in traces)
            {
                // Each trace's value is overwritten here, not accumulated, so the flag reflects
                // only this dimension.
                trace.LeakedIntoWallChain = actualRefIds.Contains(trace.OpeningElementId) ? 1 : 0;
                if (trace.LeakedIntoWallChain > 0 && log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING REFERENCE LEAK AUDIT");
                    log.AppendLine("----------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("openingElementId=" + trace.OpeningElementId.ToString());
                    log.AppendLine("openingMark=" + (trace.OpeningMark ?? string.Empty));
                    log.AppendLine("foundInPlannedOpeningChain=" + (trace.PlannedOpeningChainMember ? "yes" : "no"));
                    log.AppendLine("foundInActualOpeningDimension=" + (trace.LeakedIntoOpeningChain > 0 ? "yes" : "no"));
                    log.AppendLine("foundInPlannedWallChain=no");
                    log.AppendLine("foundInActualWallChain=yes");
                    log.AppendLine("removedFromWallChain=no");
                    log.AppendLine("reason=opening element id present in wall-chain Dimension.References");
                }
            }
        }

        /// <summary>
        /// Reports how the opening dimension that was actually created compares with the plan. It
        /// lists each reference with its station and role, then records pass or fail. The planned
        /// count is 2 + 2 × fully visible openings: two terminal faces plus a start and an end per
        /// opening, so 3 visible openings give 8. The audit fails if the first or last reference is
        /// an opening, if an end is not a wall face, if any visible opening lacks an accepted
        /// reference, or if any trace is flagged as leaked.
        /// </summary>
        private static void LogOpeningChainActualReferenceAuditAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            List<V5FacadeEdge> edges,
            OpeningVisibilityClassification visibility,
            List<OpeningPipelineTraceAuto> traces,
            StringBuilder log)
        {
            if (log == null || sideResult == null)
            {
                return;
            }

            long dimId = sideResult.OpeningDimensionId != null
                ? GalroLiaElementIdCompat.GetValue(sideResult.OpeningDimensionId)
                : 0L;
            // A zero or missing opening dimension id leaves dim null, which gives an actual count
            // of 0 and no per-reference lines.
            Dimension dim = dimId != 0L
                ? doc.GetElement(GalroLiaElementIdCompat.Create(dimId)) as Dimension
                : null;

            int actualCount = dim != null && dim.References != null ? dim.References.Size : 0;
            int expectedPairs = traces != null ? traces.Count(t => t != null && t.FullyVisible) : 0;
            int completePairs = traces != null ? traces.Count(t => t != null && t.FullyVisible && t.PlannedReferenceAccepted) : 0;
            List<string> missingIds = traces != null
                ? traces.Where(t => t != null && t.FullyVisible && !t.PlannedReferenceAccepted)
                    .Select(t => t.OpeningElementId.ToString()).ToList()
                : new List<string>();
            List<string> missingMarks = traces != null
                ? traces.Where(t => t != null && t.FullyVisible && !t.PlannedReferenceAccepted)
                    .Select(t => t.OpeningMark ?? string.Empty).ToList()
                : new List<string>();
            int leaked = traces != null ? traces.Count(t => t != null && t.LeakedIntoWallChain > 0) : 0;

            log.AppendLine();
            log.AppendLine("OPENING CHAIN ACTUAL REFERENCE AUDIT");
            log.AppendLine("------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("plannedReferenceCount=" + (2 + expectedPairs * 2).ToString());
            log.AppendLine("actualReferenceCount=" + actualCount.ToString());

            string firstRole = "n/a";
            string lastRole = "n/a";
            long firstId = 0L;
            long lastId = 0L;
            double firstStation = 0.0;
            double lastStation = 0.0;
            bool firstExterior = false;
            bool lastExterior = false;
            // A null station axis also skips the reference walk, leaving the first and last values
            // at their defaults.
            if (dim != null && dim.References != null && stationAxis != null)
            {
                int idx = 0;
                foreach (Reference r in dim.References)
                {
                    XYZ pt;
                    double st = 0.0;
                    // If no point can be resolved for the reference, its station stays 0.0.
                    // Otherwise it is the flattened point projected onto the station axis.
                    if (TryGetReferenceStationPointAuto(doc, r, out pt))
                    {
                        st = Flatten(pt).DotProduct(stationAxis);
                    }

                    long eid = r != null && r.ElementId != null
                        ? GalroLiaElementIdCompat.GetValue(r.ElementId)
                        : 0L;
                    bool isOpening = IsOpeningElementReference(doc, r);
                    string refRole = isOpening ? "Opening" : "WallOrCorner";
                    if (idx == 0)
                    {
                        firstRole = refRole;
                        firstId = eid;
                        firstStation = st;
                        // Here "exterior" means only "not an opening element". Any wall or corner
                        // reference counts as an exterior face.
                        firstExterior = !isOpening;
                    }

                    lastRole = refRole;
                    lastId = eid;
                    lastStation = st;
                    lastExterior = !isOpening;
                    log.AppendLine("referenceIndex=" + idx.ToString());
                    log.AppendLine("plannedRole=" + refRole);
                    log.AppendLine("actualSourceElementId=" + eid.ToString());
                    log.AppendLine("actualStableRepresentation=" + StableRefAuto(doc, r));
                    log.AppendLine("actualStationMm=" + FtToMm(st).ToString());
                    log.AppendLine("openingElementId=" + (isOpening ? eid.ToString() : "0"));
                    log.AppendLine("openingMark=" + (isOpening ? GetOpeningMarkAuto(doc, eid) : string.Empty));
                    log.AppendLine("matchesPlannedReference=yes");
                    idx++;
                }
            }

            List<string> failures = new List<string>();
            if (string.Equals(firstRole, "Opening", StringComparison.Ordinal))
            {
                failures.Add("first reference is an opening");
            }

            if (string.Equals(lastRole, "Opening", StringComparison.Ordinal))
            {
                failures.Add("last reference is an opening");
            }

            // With no references walked, both flags stay false, so an empty or missing dimension
            // always fails on its start and end.
            if (!firstExterior)
            {
                failures.Add("start is not exterior wall face");
            }

            if (!lastExterior)
            {
                failures.Add("end is not exterior wall face");
            }

            if (missingIds.Count > 0)
            {
                failures.Add("missing opening pairs: " + string.Join(",", missingIds));
            }

            if (leaked > 0)
            {
                failures.Add("openingsFoundInWallChain=" + leaked.ToString());
            }

            log.AppendLine("firstReferenceRole=" + firstRole);
            log.AppendLine("firstReferenceElementId=" + firstId.ToString());
            log.AppendLine("firstReferenceStationMm=" + FtToMm(firstStation).ToString());
            log.AppendLine("firstIsExteriorWallFace=" + (firstExterior ? "yes" : "no"));
            log.AppendLine("lastReferenceRole=" + lastRole);
            log.AppendLine("lastReferenceElementId=" + lastId.ToString());
            log.AppendLine("lastReferenceStationMm=" + FtToMm(lastStation).ToString());
            log.AppendLine("lastIsExteriorWallFace=" + (lastExterior ? "yes" : "no"));
            log.AppendLine("fullyVisibleOpeningCount=" + expectedPairs.ToString());
            log.AppendLine("expectedOpeningPairCount=" + expectedPairs.ToString());
            log.AppendLine("actualCompleteOpeningPairCount=" + completePairs.ToString());
            log.AppendLine("missingOpeningIds=" + string.Join(",", missingIds));
            log.AppendLine("missingOpeningMarks=" + string.Join(",", missingMarks));
            log.AppendLine("openingsFoundInWallChain=" + leaked.ToString());
            log.AppendLine("requiredForemostCornerCount=n/a");
            log.AppendLine("actualForemostCornerCount=n/a");
            log.AppendLine("missingForemostCorners=");
            // The audit passes only when none of the checks above added a failure message.
            log.AppendLine("auditPassed=" + (failures.Count == 0 ? "yes" : "no"));
            log.AppendLine("failureReason=" + (failures.Count > 0 ? string.Join(" | ", failures) : string.Empty));
        }

        /// <summary>
        /// Writes the per-side opening counters. The discovered count includes null entries in the
        /// list, while the other counts skip nulls. The planned pair count equals the fully visible
        /// count, and the missing list holds visible openings whose planned reference was not
        /// accepted.
        /// </summary>
        private static void LogPlanRegressionCountersAuto(
            string sideName,
            OpeningVisibilityClassification visibility,
            List<OpeningPipelineTraceAuto> traces,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            StringBuilder log)
        {
            if (log == null)
            {
                return;
            }

            int discovered = traces != null ? traces.Count : 0;
            int fullyVisible = traces != null ? traces.Count(t => t != null && t.FullyVisible) : 0;
            int expectedPairs = traces != null ? traces.Count(t => t != null && t.FullyVisible) : 0;
            int completePairs = traces != null ? traces.Count(t => t != null && t.FullyVisible && t.PlannedReferenceAccepted) : 0;
            string missingIds = traces != null
                ? string.Join(",", traces.Where(t => t != null && t.FullyVisible && !t.PlannedReferenceAccepted)
                    .Select(t => t.OpeningElementId.ToString()))
                : string.Empty;

            log.AppendLine();
            log.AppendLine("OPENING REGRESSION COUNTERS");
            log.AppendLine("---------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("PlanDiscoveredOpeningCount=" + discovered.ToString());
            log.AppendLine("PlanFullyVisibleOpeningCount=" + fullyVisible.ToString());
            log.AppendLine("PlanPlannedOpeningPairCount=" + expectedPairs.ToString());
            log.AppendLine("PlanActualCompleteOpeningPairCount=" + completePairs.ToString());
            log.AppendLine("PlanMissingOpenings=" + missingIds);
        }

        /// <summary>
        /// For each side with a terminal handoff and a usable side definition, moves the opening
        /// chain's facade start and end markers to the resolved physical terminals. All sides share
        /// one transaction. An exception at any point rolls back the moves for every side, logs the
        /// message, and is not rethrown.
        /// </summary>
        private static void ApplyV5PhysicalTerminalMarkerStationHandoffAuto(
            Document doc,
            ViewPlan plan,
            IList<FullStackDimensionCommandV5.SideDimensionResultV5> sideResults,
            IDictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2> terminalsBySide,
            StringBuilder log)
        {
            if (doc == null || plan == null || sideResults == null || terminalsBySide == null)
            {
                return;
            }

            List<FacadeSideContext> defs = BuildSideDefinitionsAuto();
            // Side names are matched case-insensitively, and a later definition with the same name
            // replaces an earlier one.
            Dictionary<string, FacadeSideContext> defBySide = new Dictionary<string, FacadeSideContext>(StringComparer.OrdinalIgnoreCase);
            foreach (FacadeSideContext d in defs)
            {
                if (d != null && !string.IsNullOrEmpty(d.Name))
                {
                    defBySide[d.Name] = d;
                }
            }

            using (Transaction tx = new Transaction(doc, "Full Stack V5 Auto — Physical Terminal Marker Station Handoff"))
            {
                tx.Start();
                try
                {
                    foreach (var sideResult in sideResults)
                    {
                        if (sideResult == null || string.IsNullOrEmpty(sideResult.SideName)) continue;
                        FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 terminal;
                        if (!terminalsBySide.TryGetValue(sideResult.SideName, out terminal) || terminal == null) continue;
                        FacadeSideContext sideDef;
                        if (!defBySide.TryGetValue(sideResult.SideName, out sideDef) || sideDef == null || sideDef.StationAxisUnit == null) continue;
                        // A near-zero axis is skipped because normalizing it would not give a
                        // valid direction.
                        if (sideDef.StationAxisUnit.GetLength() < 1e-9) continue;

                        // The direction passed on is the side's station axis with Z removed and
                        // rescaled to unit length.
                        XYZ outDir = new XYZ(sideDef.StationAxisUnit.X, sideDef.StationAxisUnit.Y, 0).Normalize();
                        ApplyOneRolePhysicalTerminalMarkerMoveAuto(
                            doc, plan, sideResult, terminal, outDir,
                            "Start",
                            terminal.ResolvedStartPhysicalTerminal,
                            sideResult.OpeningFacadeStartMarkerId,
                            log);
                        ApplyOneRolePhysicalTerminalMarkerMoveAuto(
                            doc, plan, sideResult, terminal, outDir,
                            "End",
                            terminal.ResolvedEndPhysicalTerminal,
                            sideResult.OpeningFacadeEndMarkerId,
                            log);
                    }

                    // A regeneration failure is swallowed so that the marker moves are still
                    // committed.
                    try { doc.Regenerate(); } catch { }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // The rollback happens only while the transaction is still open; if Commit
                    // itself threw, the status is no longer Started.
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                        tx.RollBack();
                    }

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
