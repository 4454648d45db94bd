/*
 * Moves the outer ends of each facade side's opening dimension onto exterior wall references,
 * either by moving an existing detail-curve marker or by rebuilding the dimension.
 * AlignV5OpeningTerminalsToProvenV2ExteriorAuto opens one transaction, maps each side result to
 * its side definition and matching V2 side result, and hands each side to
 * AlignOneSideV5OpeningTerminalsToV2ExteriorAuto. That method takes terminal references from the
 * V2 overall dimension, then from the V2 wall chain, and otherwise delegates to the physical bbox
 * fallback. It creates a new dimension from start terminal, the unchanged interior references and
 * end terminal, and updates the side result. ApplyOneRolePhysicalTerminalMarkerMoveAuto shifts one
 * existing marker along the station axis and must run inside an open transaction, since it moves
 * an element. Every path writes key=value lines to the optional log and then checks that the
 * interior references survived.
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
        /// Moves the existing opening terminal marker for one role (Start/End) onto the resolved physical outside-face station
        /// and verifies that the opening dimension keeps its interior references.
        /// </summary>
        static void ApplyOneRolePhysicalTerminalMarkerMoveAuto(
            Document doc,
            ViewPlan plan,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 handoff,
            XYZ stationAxis,
            string role,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult term,
            ElementId markerId,
            StringBuilder log)
        {
            // ~1 mm
            const double markerMoveTolFt = 0.0032808398950131233;

            // A null sideResult gives an empty side name and an invalid dimension id, so the
            // before and after dimension lookups below resolve nothing.
            string sideName = sideResult != null ? sideResult.SideName : string.Empty;
            ElementId dimId = sideResult != null ? sideResult.OpeningDimensionId : ElementId.InvalidElementId;
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("V5 PHYSICAL TERMINAL HANDOFF");
                log.AppendLine("----------------------------");
                log.AppendLine("side=" + sideName);
                log.AppendLine("role=" + role);
            }

            // With no resolved physical terminal there is no target station, so the method returns
            // before touching the model. The logged reason falls back to "resolutionFailed" when
            // the result has no reason of its own.
            if (term == null || !term.ResolutionSucceeded)
            {
                if (log != null)
                {
                    log.AppendLine("existingMarkerMoved=no");
                    log.AppendLine("dimensionRecreated=no");
                    log.AppendLine("interiorReferencesChanged=no");
                    log.AppendLine("passed=no");
                    log.AppendLine("failureReason=" + (term != null ? (term.FailureReason ?? "resolutionFailed") : "noStoredPhysicalTerminalResult"));
                }

                return;
            }

            // The stations are still logged in this case, so the intended correction can be read
            // even though no marker can be moved.
            if (markerId == null || markerId == ElementId.InvalidElementId)
            {
                if (log != null)
                {
                    log.AppendLine("oldMarkerStationMm=" + FtToMm(term.V5MarkerStation).ToString("0.###"));
                    log.AppendLine("physicalOutsideStationMm=" + FtToMm(term.SelectedOutsideFaceStation).ToString("0.###"));
                    log.AppendLine("existingMarkerMoved=no");
                    log.AppendLine("dimensionRecreated=no");
                    log.AppendLine("passed=no");
                    log.AppendLine("failureReason=markerElementMissing");
                }

                return;
            }

            // Only a DetailCurve marker is moved. Any other element kind under this id is rejected
            // with no change to the model.
            if (!(doc.GetElement(markerId) is DetailCurve))
            {
                if (log != null)
                {
                    log.AppendLine("markerElementId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(markerId));
                    log.AppendLine("existingMarkerMoved=no");
                    log.AppendLine("dimensionRecreated=no");
                    log.AppendLine("passed=no");
                    log.AppendLine("failureReason=markerNotDetailCurve");
                }

                return;
            }

            double markerSta = term.V5MarkerStation;
            double outsideSta = term.SelectedOutsideFaceStation;
            // The signed correction is measured along the station axis. For example, a marker at
            // 10.0 ft and an outside face at 10.5 ft give delta = 0.5 ft, which is logged as 152.4
            // mm. A negative delta moves the marker toward lower stations.
            double delta = outsideSta - markerSta;
            double deltaMmSigned = FtToMm(delta);
            if (log != null)
            {
                log.AppendLine("oldMarkerStationMm=" + FtToMm(markerSta).ToString("0.###"));
                log.AppendLine("physicalOutsideStationMm=" + FtToMm(outsideSta).ToString("0.###"));
                log.AppendLine("correctionMm=" + deltaMmSigned.ToString("0.###"));
                log.AppendLine("markerElementId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(markerId));
                log.AppendLine("dimensionId=" + (dimId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dimId).ToString() : "0"));
                log.AppendLine("dimensionRecreated=no");
            }

            // Takes a snapshot of the opening dimension before the move: its total reference
            // count, the ordered interior element ids, and the stations of every reference except
            // the lowest and the highest. The post-move state is compared against this snapshot.
            List<long> idsBefore = new List<long>();
            List<double> interiorStationsBefore = new List<double>();
            int beforeCount = 0;
            Dimension dimBefore = dimId != null && dimId != ElementId.InvalidElementId
                ? doc.GetElement(dimId) as Dimension
                : null;
            if (dimBefore != null)
            {
                List<Reference> refsB = CollectDimensionReferencesAuto(dimBefore);
                beforeCount = refsB.Count;
                List<StationedReferenceAuto> stB = ResolveStationedReferencesAuto(doc, stationAxis, refsB);
                List<Reference> refsInt;
                List<long> idsInt;
                List<string> keysInt;
                ExtractInteriorOpeningReferencesAuto(doc, sideResult, refsB, stB, out refsInt, out idsInt, out keysInt);
                idsBefore = idsInt != null ? idsInt.ToList() : new List<long>();
                // Interior stations exist only when there are at least three references. For
                // example, five references sorted by station keep indices 1 to 3 and drop the two
                // terminals.
                if (stB != null && stB.Count > 2)
                {
                    List<StationedReferenceAuto> refOrderedB = stB.OrderBy(x => x.Station).ToList();
                    for (int k = 1; k < refOrderedB.Count - 1; k++)
                        interiorStationsBefore.Add(refOrderedB[k].Station);
                }
            }

            bool movedOk = false;
            // A correction within about 1 mm is treated as already aligned. The marker is not
            // moved, movedOk stays false, and the stations in sideResult and handoff are left as
            // they were.
            if (Math.Abs(delta) > markerMoveTolFt)
            {
                try
                {
                    // The move vector is stationAxis scaled by delta, so the distance moved equals
                    // delta only when stationAxis is unit length. Regenerate lets the dimension
                    // pick up the marker's new geometry before it is re-read, and a failed
                    // regenerate is ignored.
                    ElementTransformUtils.MoveElement(doc, markerId, stationAxis * delta);
                    movedOk = true;
                    try { doc.Regenerate(); } catch { }
                    // Role is matched case-insensitively. Only "Start" or "End" updates the stored
                    // station in both sideResult and handoff. Any other role still moves the
                    // marker but records no station.
                    if (string.Equals(role, "Start", StringComparison.OrdinalIgnoreCase))
                    {
                        sideResult.OpeningFacadeStartStation = outsideSta;
                        handoff.StartStation = outsideSta;
                    }
                    else if (string.Equals(role, "End", StringComparison.OrdinalIgnoreCase))
                    {
                        sideResult.OpeningFacadeEndStation = outsideSta;
                        handoff.EndStation = outsideSta;
                    }
                }
                catch (Exception mvEx)
                {
                    // A failed move returns before verification. The stored stations stay
                    // unchanged because they are assigned only after MoveElement succeeds.
                    if (log != null)
                    {
                        log.AppendLine("existingMarkerMoved=no");
                        log.AppendLine("interiorReferencesChanged=no");
                        log.AppendLine("passed=no");
                        log.AppendLine("failureReason=MoveElementFailed:" + (mvEx != null ? mvEx.Message : string.Empty));
                    }

                    return;
                }
            }

            // The dimension is fetched again by the same id. If it no longer resolves to a
            // Dimension, dimAfter is null and the final check fails.
            Dimension dimAfter = dimId != null && dimId != ElementId.InvalidElementId
                ? doc.GetElement(dimId) as Dimension
                : null;
            int afterCount = 0;
            List<long> idsAfter = new List<long>();
            List<double> interiorStationsAfter = new List<double>();
            double firstStaAfter = double.NaN;
            double lastStaAfter = double.NaN;
            if (dimAfter != null)
            {
                List<Reference> refsA = CollectDimensionReferencesAuto(dimAfter);
                afterCount = refsA.Count;
                List<StationedReferenceAuto> stA = ResolveStationedReferencesAuto(doc, stationAxis, refsA);
                // The first and last stations are the minimum and maximum over all resolved
                // references. They stay NaN when nothing resolves, which later fails the role
                // check and logs "n/a".
                if (stA != null && stA.Count > 0)
                {
                    firstStaAfter = stA.Min(x => x.Station);
                    lastStaAfter = stA.Max(x => x.Station);
                }

                List<Reference> refsInt2;
                List<long> idsInt2;
                List<string> keysInt2;
                ExtractInteriorOpeningReferencesAuto(doc, sideResult, refsA, stA, out refsInt2, out idsInt2, out keysInt2);
                idsAfter = idsInt2 != null ? idsInt2.ToList() : new List<long>();
                if (stA != null && stA.Count > 2)
                {
                    List<StationedReferenceAuto> refOrderedA = stA.OrderBy(x => x.Station).ToList();
                    for (int k = 1; k < refOrderedA.Count - 1; k++)
                        interiorStationsAfter.Add(refOrderedA[k].Station);
                }
            }

            // Despite its name, this flag means the interior is unchanged. It requires the same
            // total reference count, the same interior id order, and each interior station within
            // the 1 mm tolerance of its position before the move. It is logged inverted as
            // interiorReferencesChanged.
            bool sameSizedSequence = beforeCount == afterCount
                && idsBefore.Count == idsAfter.Count
                && idsBefore.SequenceEqual(idsAfter)
                && interiorStationsBefore.Count == interiorStationsAfter.Count;
            if (sameSizedSequence)
            {
                for (int m = 0; m < interiorStationsBefore.Count; m++)
                {
                    if (Math.Abs(interiorStationsBefore[m] - interiorStationsAfter[m]) > markerMoveTolFt)
                    {
                        sameSizedSequence = false;
                        break;
                    }
                }
            }

            // Start is compared with the lowest station after the move, and End or any other role
            // with the highest.
            double observedRole = string.Equals(role, "Start", StringComparison.OrdinalIgnoreCase) ? firstStaAfter : lastStaAfter;
            bool roleTerminalStationOk = !double.IsNaN(observedRole) && Math.Abs(observedRole - outsideSta) <= markerMoveTolFt;
            // When no move was needed, the terminal check is treated as satisfied whatever the
            // dimension reports.
            if (!movedOk && Math.Abs(delta) <= markerMoveTolFt)
                roleTerminalStationOk = true;

            // A pass needs the dimension to still exist under the same id, an unchanged interior,
            // and, only if the marker moved, the matching terminal within 1 mm of the outside
            // face. For example, an outside face at 10.5 ft and a last reference at 10.501 ft
            // differ by about 0.3 mm, which passes.
            bool finalPassed = dimAfter != null && dimId != null && RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dimAfter.Id) == RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dimId)
                && sameSizedSequence
                && (movedOk ? roleTerminalStationOk : true);

            if (log != null)
            {
                log.AppendLine("existingMarkerMoved=" + (movedOk ? "yes" : "no"));
                log.AppendLine("markerElementId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(markerId));
                log.AppendLine("dimensionId=" + (dimId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dimId).ToString() : "0"));
                log.AppendLine("dimensionRecreated=no");
                log.AppendLine("interiorReferencesChanged=" + (sameSizedSequence ? "no" : "yes"));
                log.AppendLine("finalFirstReferenceStationMm=" + (double.IsNaN(firstStaAfter) ? "n/a" : FtToMm(firstStaAfter).ToString("0.###")));
                log.AppendLine("finalLastReferenceStationMm=" + (double.IsNaN(lastStaAfter) ? "n/a" : FtToMm(lastStaAfter).ToString("0.###")));
                log.AppendLine("passed=" + (finalPassed ? "yes" : "no"));
                // A single generic reason is logged. The yes/no lines above show which check
                // failed.
                if (!finalPassed)
                    log.AppendLine("failureReason=postMoveVerificationFailed");
            }
        }

        /// <summary>
        /// Overrides the opening-side terminal markers after V2 exists so rollout + marker chain match the V2 exterior wall edge
        /// (same references consumed by the V2 overall).
        /// </summary>
        static void AlignV5OpeningTerminalsToProvenV2ExteriorAuto(
            Document doc,
            ViewPlan plan,
            IList<FullStackDimensionCommandV5.SideDimensionResultV5> sideResults,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            IDictionary<string, FullStackSidePlacementContext> sidePlacements,
            StringBuilder log)
        {
            // Returns silently without opening a transaction, so nothing is logged for these
            // inputs.
            if (doc == null || plan == null || sideResults == null)
                return;

            // Side definitions are keyed by name case-insensitively. Definitions without a name
            // are skipped, and a later definition with the same name replaces an earlier one.
            List<FacadeSideContext> sideDefinitions = BuildSideDefinitionsAuto();
            Dictionary<string, FacadeSideContext> sideDefinitionMap = new Dictionary<string, FacadeSideContext>(StringComparer.OrdinalIgnoreCase);
            foreach (FacadeSideContext defn in sideDefinitions)
            {
                if (defn == null || string.IsNullOrEmpty(defn.Name))
                    continue;
                sideDefinitionMap[defn.Name] = defn;
            }

            // All sides share one transaction, so an exception thrown while processing any side
            // rolls back the changes already made for earlier sides.
            using (Transaction tx = new Transaction(doc, "Full Stack V5 Auto — Align Opening Terminals From V2"))
            {
                tx.Start();
                try
                {
                    foreach (FullStackDimensionCommandV5.SideDimensionResultV5 sideResult in sideResults)
                    {
                        if (sideResult == null || string.IsNullOrEmpty(sideResult.SideName))
                            continue;

                        FacadeSideContext sideDef;
                        // A side with no matching definition, or with no station axis, cannot be
                        // projected onto stations and is skipped with a logged reason.
                        if (!sideDefinitionMap.TryGetValue(sideResult.SideName, out sideDef) || sideDef == null || sideDef.StationAxisDirection == null)
                        {
                            if (log != null)
                            {
                                log.AppendLine();
                                log.AppendLine("V5 OPENING TERMINAL HANDOFF FROM V2");
                                log.AppendLine("-----------------------------------");
                                log.AppendLine("side=" + sideResult.SideName);
                                log.AppendLine("authority=skipped");
                                log.AppendLine("failureReason=sideDefinitionMissing");
                            }

                            continue;
                        }

                        // v2Side stays null when there is no V2 run or no side matches. The
                        // per-side method then finds no V2 dimensions and goes to the physical
                        // fallback.
                        FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side = null;
                        if (v2Run != null && v2Run.Sides != null)
                        {
                            v2Side = v2Run.Sides.FirstOrDefault(s => s.Matches(sideResult.SideName));
                        }

                        AlignOneSideV5OpeningTerminalsToV2ExteriorAuto(doc, plan, sideResult, v2Side, sideDef, sidePlacements, log);
                    }

                    // Regenerates before commit so the recreated dimensions are up to date. A
                    // regenerate failure is ignored and the commit still runs.
                    try { doc.Regenerate(); } catch { }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Rollback is attempted only while the transaction is still started. The
                    // exception is logged and not rethrown, so the caller gets no error signal.
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    if (log != null)
                    {
                        log.AppendLine();
                        log.AppendLine("V5 OPENING TERMINAL HANDOFF EXCEPTION");
                        log.AppendLine("------------------------------------");
                        log.AppendLine("message=" + (ex != null ? ex.Message : string.Empty));
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds one side's opening dimension so that its first and last references are V2
        /// exterior references, and keeps the existing interior references in their current order.
        /// It records the new ids and stations in sideResult and logs a before/after proof.
        /// </summary>
        static void AlignOneSideV5OpeningTerminalsToV2ExteriorAuto(
            Document doc,
            ViewPlan plan,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side,
            FacadeSideContext sideDef,
            IDictionary<string, FullStackSidePlacementContext> sidePlacements,
            StringBuilder log)
        {
            string sideName = sideResult.SideName;
            XYZ sideTangent = sideDef.StationAxisDirection;
            XYZ outward = sideDef.OutwardNormalDirection;
            // Without an opening dimension there are no interior references to keep, so the side
            // is skipped.
            if (sideResult.OpeningDimensionId == null || sideResult.OpeningDimensionId == ElementId.InvalidElementId)
            {
                LogV5OpeningTerminalHandoffHeaderAuto(log, sideName, "skipped", ElementId.InvalidElementId, 0);
                if (log != null)
                    log.AppendLine("failureReason=noOpeningDimension");
                return;
            }

            Dimension openingDim = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;
            if (openingDim == null)
            {
                LogV5OpeningTerminalHandoffHeaderAuto(log, sideName, "skipped", sideResult.OpeningDimensionId, 0);
                if (log != null)
                    log.AppendLine("failureReason=openingDimensionMissing");
                return;
            }

            // Projects the current opening references onto the side tangent. openingMinSta and
            // openingMaxSta stay NaN when no reference resolves, and the START/END difference
            // lines are then left out of the log.
            List<Reference> openingRefs = CollectDimensionReferencesAuto(openingDim);
            List<StationedReferenceAuto> openingStationed = ResolveStationedReferencesAuto(doc, sideTangent, openingRefs);
            double openingMinSta = double.NaN;
            double openingMaxSta = double.NaN;
            if (openingStationed.Count > 0)
            {
                openingMinSta = openingStationed.Min(x => x.Station);
                openingMaxSta = openingStationed.Max(x => x.Station);
            }

            // The interior references are captured from the old dimension before it is deleted.
            // They are appended to the new dimension as they are, and their ids and keys serve as
            // the baseline for the check after recreation.
            List<Reference> beforeInteriorRefs;
            List<long> beforeInteriorIdOrder;
            List<string> beforeInteriorStableKeys;
            ExtractInteriorOpeningReferencesAuto(doc, sideResult, openingRefs, openingStationed, out beforeInteriorRefs, out beforeInteriorIdOrder, out beforeInteriorStableKeys);

            string terminalSource = null;
            ElementId terminalSourceElementId = ElementId.InvalidElementId;
            StationedReferenceAuto terminalStart = null;
            StationedReferenceAuto terminalEnd = null;
            int terminalCandidateCount = 0;
            Dimension v2OverallDimReg = null;
            // The V2 overall dimension is preferred as the terminal source, with the wall chain
            // dimension as the second choice. Each is used only if its id still resolves to a
            // Dimension.
            if (v2Side != null && v2Side.OverallDimensionId != null && v2Side.OverallDimensionId != ElementId.InvalidElementId)
            {
                v2OverallDimReg = doc.GetElement(v2Side.OverallDimensionId) as Dimension;
            }

            Dimension wallChainDimReg = null;
            if (v2Side != null && v2Side.WallChainDimensionId != null && v2Side.WallChainDimensionId != ElementId.InvalidElementId)
            {
                wallChainDimReg = doc.GetElement(v2Side.WallChainDimensionId) as Dimension;
            }

            // If picking from the overall dimension fails, the wall chain call overwrites the same
            // out variables, so the terminals and candidate count always come from the source that
            // succeeded.
            if (v2OverallDimReg != null && TryPickExteriorTerminalsFromDimensionAuto(doc, sideTangent, v2OverallDimReg, out terminalStart, out terminalEnd, out terminalCandidateCount))
            {
                terminalSource = "V2Overall";
                terminalSourceElementId = v2OverallDimReg.Id;
            }
            else if (wallChainDimReg != null && TryPickExteriorTerminalsFromDimensionAuto(doc, sideTangent, wallChainDimReg, out terminalStart, out terminalEnd, out terminalCandidateCount))
            {
                terminalSource = "V2WallChain";
                terminalSourceElementId = wallChainDimReg.Id;
            }
            else
            {
                // With no usable V2 dimension, the physical fallback takes over this side and the
                // rest of this method does not run.
                terminalSource = "PhysicalFallback";
                LogV5OpeningTerminalHandoffHeaderAuto(log, sideName, terminalSource, ElementId.InvalidElementId, 0);
                if (log != null)
                {
                    log.AppendLine("note=no reusable V2 exterior references; attempting physical bbox fallback");
                }

                ApplyPhysicalFallbackOpeningTerminalsAuto(doc, plan, sideResult, v2Side, sideDef, openingDim, beforeInteriorRefs, beforeInteriorIdOrder, beforeInteriorStableKeys, openingMinSta, openingMaxSta, log);
                return;
            }

            LogV5OpeningTerminalHandoffHeaderAuto(log, sideName, terminalSource, terminalSourceElementId, terminalCandidateCount);
            LogV5OpeningTerminalEndpointAuto(log, doc, "START", terminalStart, openingMinSta);
            LogV5OpeningTerminalEndpointAuto(log, doc, "END", terminalEnd, openingMaxSta);

            // The type is read before the old dimension is deleted so it can be copied onto the
            // new one. If the read fails, the new dimension keeps whatever type NewDimension
            // assigned.
            DimensionType openingDimType = null;
            try { openingDimType = openingDim.DimensionType; } catch { openingDimType = null; }
            Line dimLine = ResolveOpeningDimensionLineForHandoffAuto(doc, plan, sideResult, sideDef, sidePlacements, openingDim);
            if (dimLine == null || terminalStart == null || terminalEnd == null || terminalStart.Reference == null || terminalEnd.Reference == null)
            {
                if (log != null)
                    log.AppendLine("failureReason=openingLineOrV2TerminalUnresolved");
                return;
            }

            // Reference order is start terminal, then the interior references in their extracted
            // order, then end terminal. Null interior entries are skipped.
            ReferenceArray arr = new ReferenceArray();
            arr.Append(terminalStart.Reference);
            foreach (Reference ir in beforeInteriorRefs)
            {
                if (ir != null)
                    arr.Append(ir);
            }

            arr.Append(terminalEnd.Reference);

            // The old dimension and marker ids are saved before sideResult is overwritten, because
            // they are needed afterwards for deletion.
            ElementId oldOpeningDimId = openingDim.Id;
            ElementId oldScanMarkerStart = sideResult.OpeningFacadeStartMarkerId;
            ElementId oldScanMarkerEnd = sideResult.OpeningFacadeEndMarkerId;

            // The new dimension is created before the old one is deleted. If creation fails, the
            // old dimension and the id in sideResult are left as they were.
            Dimension newDim = null;
            try
            {
                newDim = doc.Create.NewDimension(plan, dimLine, arr);
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.AppendLine("failureReason=NewDimensionFailed");
                    log.AppendLine("message=" + (ex != null ? ex.Message : string.Empty));
                }

                return;
            }

            if (newDim == null)
            {
                if (log != null)
                    log.AppendLine("failureReason=NewDimensionNull");
                return;
            }

            // A failed delete is ignored and the method continues with the new dimension.
            try { doc.Delete(oldOpeningDimId); } catch { }

            if (openingDimType != null)
            {
                try { newDim.DimensionType = openingDimType; } catch { }
            }

            try { doc.Regenerate(); } catch { }

            // OpeningReferenceCount counts only the interior references. For example, three
            // interior references give 3, while the new dimension holds 5 references including the
            // two terminals.
            sideResult.OpeningDimensionId = newDim.Id;
            sideResult.OpeningDimensionCreated = true;
            sideResult.OpeningReferenceCount = beforeInteriorRefs.Count;

            // The terminal marker fields now point at the V2 reference and its element, not at a
            // detail curve. Both stations come from the V2 terminal stations.
            sideResult.OpeningFacadeStartMarkerReference = terminalStart.Reference;
            sideResult.OpeningFacadeStartMarkerId = terminalStart.Reference.ElementId != null ? terminalStart.Reference.ElementId : ElementId.InvalidElementId;
            sideResult.OpeningFacadeStartStation = terminalStart.Station;

            sideResult.OpeningFacadeEndMarkerReference = terminalEnd.Reference;
            sideResult.OpeningFacadeEndMarkerId = terminalEnd.Reference.ElementId != null ? terminalEnd.Reference.ElementId : ElementId.InvalidElementId;
            sideResult.OpeningFacadeEndStation = terminalEnd.Station;

            // Each old scan marker id is passed along with the element now used as that terminal,
            // so the helper can tell the obsolete curve apart from the element now in use.
            TryDeleteObsoleteOpeningTerminalDetailCurveAuto(doc, oldScanMarkerStart, terminalStart.Reference.ElementId);
            TryDeleteObsoleteOpeningTerminalDetailCurveAuto(doc, oldScanMarkerEnd, terminalEnd.Reference.ElementId);

            // Re-reads the new dimension and extracts its interior in the same way as before, so
            // the id order, stable keys and counts can be compared one to one.
            List<Reference> afterRefs = CollectDimensionReferencesAuto(newDim);
            List<StationedReferenceAuto> afterStationed = ResolveStationedReferencesAuto(doc, sideTangent, afterRefs);
            List<Reference> afterInteriorRefs;
            List<long> afterInteriorIdOrder;
            List<string> afterInteriorKeys;
            ExtractInteriorOpeningReferencesAuto(doc, sideResult, afterRefs, afterStationed, out afterInteriorRefs, out afterInteriorIdOrder, out afterInteriorKeys);

            bool sameElementIdOrder = beforeInteriorIdOrder.Count == afterInteriorIdOrder.Count
                && beforeInteriorIdOrder.SequenceEqual(afterInteriorIdOrder);
            bool sameStableReferences = beforeInteriorStableKeys.Count == afterInteriorKeys.Count
                && beforeInteriorStableKeys.SequenceEqual(afterInteriorKeys);
            bool interiorReferencesUnchanged = sameElementIdOrder && sameStableReferences && beforeInteriorRefs.Count == afterInteriorRefs.Count;

            // The new first and last stations are the minimum and maximum over all resolved
            // references, and each is compared with its V2 terminal station.
            double firstAfterSta = double.NaN;
            double lastAfterSta = double.NaN;
            if (afterStationed.Count > 0)
            {
                firstAfterSta = afterStationed.Min(x => x.Station);
                lastAfterSta = afterStationed.Max(x => x.Station);
            }
            double firstStartErrorAbs = double.NaN;
            double lastEndErrorAbs = double.NaN;
            if (!double.IsNaN(firstAfterSta) && !double.IsNaN(terminalStart.Station))
                firstStartErrorAbs = Math.Abs(firstAfterSta - terminalStart.Station);
            if (!double.IsNaN(lastAfterSta) && !double.IsNaN(terminalEnd.Station))
                lastEndErrorAbs = Math.Abs(lastAfterSta - terminalEnd.Station);

            // Alignment passes only when both errors are finite and within
            // V5OpeningTerminalHandoffTolFt. interiorReferencesUnchanged is logged but is not part
            // of this flag.
            bool openingTerminalAlignmentPassed = !double.IsNaN(firstStartErrorAbs)
                && !double.IsNaN(lastEndErrorAbs)
                && firstStartErrorAbs <= V5OpeningTerminalHandoffTolFt
                && lastEndErrorAbs <= V5OpeningTerminalHandoffTolFt;

            if (log != null)
            {
                // These lines show how far each end of the opening dimension moved, from the old
                // extent to the V2 terminal.
                if (!double.IsNaN(openingMinSta) && !double.IsNaN(terminalStart.Station))
                    log.AppendLine("START.differenceMm=" + FtToMm(Math.Abs(terminalStart.Station - openingMinSta)).ToString("0.###"));
                if (!double.IsNaN(openingMaxSta) && !double.IsNaN(terminalEnd.Station))
                    log.AppendLine("END.differenceMm=" + FtToMm(Math.Abs(terminalEnd.Station - openingMaxSta)).ToString("0.###"));
                log.AppendLine();

                log.AppendLine("INTERIOR REFERENCES");
                log.AppendLine("beforeCount=" + beforeInteriorRefs.Count);
                log.AppendLine("afterCount=" + afterInteriorRefs.Count);
                log.AppendLine("sameElementIds=" + (sameElementIdOrder ? "yes" : "no"));
                log.AppendLine("sameStableReferences=" + (sameStableReferences ? "yes" : "no"));
                log.AppendLine("interiorReferencesUnchanged=" + (interiorReferencesUnchanged ? "yes" : "no"));
                // These authority lines are fixed text and are written whenever this branch is
                // reached, whatever the checks found.
                log.AppendLine("terminalAuthority=V2ExteriorReference");
                log.AppendLine("v2ReferencesReusedDirectly=yes");
                log.AppendLine("detailCurveTerminalMarkersCreated=no");
                log.AppendLine();

                log.AppendLine("FINAL PROOF");
                log.AppendLine("openingDimensionId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(newDim.Id));
                log.AppendLine("firstReferenceStationMm=" + (double.IsNaN(firstAfterSta) ? "n/a" : FtToMm(firstAfterSta).ToString("0.###")));
                log.AppendLine("lastReferenceStationMm=" + (double.IsNaN(lastAfterSta) ? "n/a" : FtToMm(lastAfterSta).ToString("0.###")));
                log.AppendLine("v2ExteriorStartStationMm=" + FtToMm(terminalStart.Station).ToString("0.###"));
                log.AppendLine("v2ExteriorEndStationMm=" + FtToMm(terminalEnd.Station).ToString("0.###"));
                log.AppendLine("startErrorMm=" + (double.IsNaN(firstStartErrorAbs) ? "n/a" : FtToMm(firstStartErrorAbs).ToString("0.###")));
                log.AppendLine("endErrorMm=" + (double.IsNaN(lastEndErrorAbs) ? "n/a" : FtToMm(lastEndErrorAbs).ToString("0.###")));
                log.AppendLine("openingTerminalAlignmentPassed=" + (openingTerminalAlignmentPassed ? "yes" : "no"));
            }
        }
    }
}
