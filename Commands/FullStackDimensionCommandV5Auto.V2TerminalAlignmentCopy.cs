/*
 * Moves the outer terminals of each side's V5 opening dimension onto exterior positions, and logs
 * before-and-after proof as key=value lines. AlignV5OpeningTerminalsToProvenV2ExteriorAuto opens
 * one transaction, matches each V5 side result to its side definition and V2 side by name, and
 * hands each side to AlignOneSideV5OpeningTerminalsToV2ExteriorAuto. That method takes terminal
 * references from the V2 overall dimension, else the V2 wall chain, else a physical fallback. It
 * then rebuilds the opening dimension as start terminal, the old interior references, end
 * terminal, and rewrites the side result's dimension, marker and station fields.
 * ApplyOneRolePhysicalTerminalMarkerMoveAuto is a separate path: it slides an existing
 * detail-curve marker along the station axis and checks that the dimension and its interior
 * references held. The log builder is optional throughout, and every model change needs a
 * transaction the caller has open.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Plane = Autodesk.Revit.DB.Plane;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Moves one marker (role "Start" or "End") to the physical outside-face station stored in
        /// term, keeping the same dimension element, then re-reads that dimension to check its id,
        /// reference count and interior references. Each early exit logs a failureReason and leaves
        /// the model untouched. Example: marker station 10.000 ft and outside face 10.100 ft give
        /// deltaFt 0.1, so the marker moves by stationAxis*0.1 and the stored Start or End station
        /// becomes 10.100 ft.
        /// </summary>
        private static void ApplyOneRolePhysicalTerminalMarkerMoveAuto(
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
            // A null sideResult gives an empty name and an invalid dimension id here, so the
            // before and after lookups find no dimension and their lists stay empty.
            string sideName = sideResult != null ? sideResult.SideName : string.Empty;
            ElementId dimId = sideResult != null
                ? sideResult.OpeningDimensionId
                : ElementId.InvalidElementId;

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("V5 PHYSICAL TERMINAL HANDOFF");
                log.AppendLine("----------------------------");
                log.AppendLine("side=" + sideName);
                log.AppendLine("role=" + role);
            }

            // Without a resolved result there is no target station, so nothing moves. The reason
            // is "noStoredPhysicalTerminalResult" for a null term, else the term's FailureReason,
            // or "resolutionFailed" when that is null.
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

            // The stations are still logged here, so a missing marker can be told apart from a bad
            // station in the output.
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

            Element markerEl = doc.GetElement(markerId);
            // Only detail curves are moved. An id that no longer resolves gives null from
            // GetElement, fails this type test, and is reported as markerNotDetailCurve.
            if (!(markerEl is DetailCurve))
            {
                if (log != null)
                {
                    log.AppendLine("markerElementId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(markerId).ToString());
                    log.AppendLine("existingMarkerMoved=no");
                    log.AppendLine("dimensionRecreated=no");
                    log.AppendLine("passed=no");
                    log.AppendLine("failureReason=markerNotDetailCurve");
                }

                return;
            }

            double oldMarkerStation = term.V5MarkerStation;
            double physicalOutsideStation = term.SelectedOutsideFaceStation;
            // A positive delta moves the marker along stationAxis, a negative one against it.
            double deltaFt = physicalOutsideStation - oldMarkerStation;
            double deltaMm = FtToMm(deltaFt);

            if (log != null)
            {
                log.AppendLine("oldMarkerStationMm=" + FtToMm(oldMarkerStation).ToString("0.###"));
                log.AppendLine("physicalOutsideStationMm=" + FtToMm(physicalOutsideStation).ToString("0.###"));
                log.AppendLine("correctionMm=" + deltaMm.ToString("0.###"));
                log.AppendLine("markerElementId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(markerId).ToString());
                log.AppendLine("dimensionId=" + (dimId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dimId).ToString() : "0"));
                log.AppendLine("dimensionRecreated=no");
            }

            /// <summary>
            /// Captures interior opening-reference identity before the marker move so the post-move
            /// verification can prove interior references are unchanged.
            /// </summary>
            List<long> beforeInteriorIds = new List<long>();
            // These are the dimension's reference stations sorted, without the lowest and highest,
            // which are the two terminals. With two or fewer references the list stays empty.
            // Example: stations 0, 2, 5, 9 give interior stations 2 and 5.
            List<double> beforeInteriorStations = new List<double>();
            // The total reference count before the move. It is compared with afterCount, so a
            // dimension that gained or lost any reference fails verification.
            int beforeCount = 0;
            {
                Dimension beforeDim = dimId != null && dimId != ElementId.InvalidElementId
                    ? doc.GetElement(dimId) as Dimension
                    : null;
                if (beforeDim != null)
                {
                    List<Reference> beforeRefs = CollectDimensionReferencesAuto(beforeDim);
                    beforeCount = beforeRefs.Count;
                    List<StationedReferenceAuto> beforeStationed = ResolveStationedReferencesAuto(doc, stationAxis, beforeRefs);
                    List<Reference> beforeInteriorRefs;
                    List<long> beforeIds;
                    List<string> beforeStableIds;
                    ExtractInteriorOpeningReferencesAuto(doc, sideResult, beforeRefs, beforeStationed, out beforeInteriorRefs, out beforeIds, out beforeStableIds);
                    beforeInteriorIds = beforeIds != null ? beforeIds.ToList() : new List<long>();
                    if (beforeStationed != null && beforeStationed.Count > 2)
                    {
                        List<StationedReferenceAuto> ordered = beforeStationed.OrderBy(x => x.Station).ToList();
                        for (int vi = 1; vi < ordered.Count - 1; vi++)
                        {
                            beforeInteriorStations.Add(ordered[vi].Station);
                        }
                    }
                }
            }

            // 0.0032808398950131233 ft is 1/304.8 ft, one millimetre. Deltas at or below it skip
            // the move. The same value is the tolerance for interior station matching and for the
            // terminal check.
            const double markerMoveTolFt = 0.0032808398950131233;
            bool moveApplied = false;
            if (Math.Abs(deltaFt) > markerMoveTolFt)
            {
                try
                {
                    // The translation vector is stationAxis scaled by deltaFt, so the distance
                    // moved is deltaFt times the length of stationAxis.
                    ElementTransformUtils.MoveElement(doc, markerId, stationAxis * deltaFt);
                    moveApplied = true;
                    // Regenerating lets the dimension pick up the marker's new position before its
                    // references are re-read. Regeneration errors are ignored.
                    try { doc.Regenerate(); } catch { }

                    // Only "Start" and "End" (case-insensitive) write the new station back to
                    // sideResult and handoff. Any other role still moves the marker but updates
                    // neither.
                    if (string.Equals(role, "Start", StringComparison.OrdinalIgnoreCase))
                    {
                        sideResult.OpeningFacadeStartStation = physicalOutsideStation;
                        handoff.StartStation = physicalOutsideStation;
                    }
                    else if (string.Equals(role, "End", StringComparison.OrdinalIgnoreCase))
                    {
                        sideResult.OpeningFacadeEndStation = physicalOutsideStation;
                        handoff.EndStation = physicalOutsideStation;
                    }
                }
                catch (Exception ex)
                {
                    // A failed move returns before verification. Nothing is rolled back here, so
                    // the enclosing transaction decides what survives.
                    if (log != null)
                    {
                        log.AppendLine("existingMarkerMoved=no");
                        log.AppendLine("interiorReferencesChanged=no");
                        log.AppendLine("passed=no");
                        log.AppendLine("failureReason=MoveElementFailed:" + (ex != null ? ex.Message : string.Empty));
                    }

                    return;
                }
            }

            // Post-move verification.
            /// <summary>
            /// Post-move verification: the opening dimension kept the SAME element id, and interior
            /// opening-reference identity (element ids and station positions) did not regress.
            /// </summary>
            Dimension afterDim = dimId != null && dimId != ElementId.InvalidElementId
                ? doc.GetElement(dimId) as Dimension
                : null;
            // These stay 0, empty and NaN when the dimension can no longer be found or has no
            // stationed references. A NaN terminal station then fails the alignment check below.
            int afterCount = 0;
            List<long> afterInteriorIds = new List<long>();
            List<double> afterInteriorStations = new List<double>();
            double afterFirstStation = double.NaN;
            double afterLastStation = double.NaN;
            if (afterDim != null)
            {
                List<Reference> afterRefs = CollectDimensionReferencesAuto(afterDim);
                afterCount = afterRefs.Count;
                List<StationedReferenceAuto> afterStationed = ResolveStationedReferencesAuto(doc, stationAxis, afterRefs);
                if (afterStationed != null && afterStationed.Count > 0)
                {
                    // First and last are the minimum and maximum stations along the axis, not the
                    // order of the references in the dimension.
                    afterFirstStation = afterStationed.Min(x => x.Station);
                    afterLastStation = afterStationed.Max(x => x.Station);
                }

                List<Reference> afterInteriorRefs;
                List<long> afterIds;
                List<string> afterStableIds;
                ExtractInteriorOpeningReferencesAuto(doc, sideResult, afterRefs, afterStationed, out afterInteriorRefs, out afterIds, out afterStableIds);
                afterInteriorIds = afterIds != null ? afterIds.ToList() : new List<long>();

                if (afterStationed != null && afterStationed.Count > 2)
                {
                    List<StationedReferenceAuto> orderedAfter = afterStationed.OrderBy(x => x.Station).ToList();
                    for (int vi = 1; vi < orderedAfter.Count - 1; vi++)
                    {
                        afterInteriorStations.Add(orderedAfter[vi].Station);
                    }
                }
            }

            // True only when dimId is valid and still resolves to a Dimension carrying that same
            // id value.
            bool dimensionPreserved = afterDim != null
                && dimId != null
                && dimId != ElementId.InvalidElementId
                && RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(afterDim.Id)
                    == RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dimId);

            // Interior element ids must match in the same order. Extraction runs before and after
            // the move with the same sideResult.
            bool interiorIdsMatch = beforeInteriorIds.Count == afterInteriorIds.Count
                && beforeInteriorIds.SequenceEqual(afterInteriorIds);
            // Interior stations are compared pairwise by sorted position, each within 1 mm. A
            // count mismatch fails without comparing values.
            bool interiorStationsMatch = beforeInteriorStations.Count == afterInteriorStations.Count;
            if (interiorStationsMatch)
            {
                const double stationMatchTol = markerMoveTolFt;
                for (int vi = 0; vi < beforeInteriorStations.Count; vi++)
                {
                    if (Math.Abs(beforeInteriorStations[vi] - afterInteriorStations[vi]) > stationMatchTol)
                    {
                        interiorStationsMatch = false;
                        break;
                    }
                }
            }

            // All three must hold: same total reference count, same interior ids, same interior
            // stations.
            bool interiorUnchanged = (beforeCount == afterCount)
                && interiorIdsMatch
                && interiorStationsMatch;

            // Role "Start" checks the lowest final station. Every other role, "End" included,
            // checks the highest.
            double actualMarkerStation = string.Equals(role, "Start", StringComparison.OrdinalIgnoreCase)
                ? afterFirstStation
                : afterLastStation;

            bool actualTerminalAlignmentPassed = !double.IsNaN(actualMarkerStation)
                && Math.Abs(actualMarkerStation - physicalOutsideStation) <= markerMoveTolFt;

            // When no move was needed, the marker counts as aligned even if the final stations are
            // NaN.
            if (!moveApplied && Math.Abs(deltaFt) <= markerMoveTolFt)
            {
                actualTerminalAlignmentPassed = true;
            }

            // The terminal check only affects the overall result when a move actually happened.
            // Dimension survival and unchanged interior references are always required.
            bool overall = dimensionPreserved && interiorUnchanged && (moveApplied ? actualTerminalAlignmentPassed : true);

            if (log != null)
            {
                log.AppendLine("existingMarkerMoved=" + (moveApplied ? "yes" : "no"));
                log.AppendLine("markerElementId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(markerId).ToString());
                log.AppendLine("dimensionId=" + (dimId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dimId).ToString() : "0"));
                log.AppendLine("dimensionRecreated=no");
                log.AppendLine("interiorReferencesChanged=" + (interiorUnchanged ? "no" : "yes"));
                log.AppendLine("finalFirstReferenceStationMm=" + (double.IsNaN(afterFirstStation) ? "n/a" : FtToMm(afterFirstStation).ToString("0.###")));
                log.AppendLine("finalLastReferenceStationMm=" + (double.IsNaN(afterLastStation) ? "n/a" : FtToMm(afterLastStation).ToString("0.###")));
                log.AppendLine("passed=" + (overall ? "yes" : "no"));
                if (!overall)
                {
                    log.AppendLine("failureReason=postMoveVerificationFailed");
                }
            }
        }

        /// <summary>
        /// Aligns all sides inside one transaction, so every side's changes commit together, or all
        /// roll back if an exception escapes any side. Side definitions are indexed by name
        /// case-insensitively; a later definition with a duplicate name replaces the earlier one.
        /// </summary>
        private static void AlignV5OpeningTerminalsToProvenV2ExteriorAuto(
            Document doc,
            ViewPlan plan,
            IList<FullStackDimensionCommandV5.SideDimensionResultV5> sideResults,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            IDictionary<string, FullStackSidePlacementContext> sidePlacements,
            StringBuilder log)
        {
            /// <summary>
            /// V2 side results are resolved by SideName, never by index: V2 and V5 can
            /// enumerate sides in a different order.
            /// </summary>
            if (doc == null || plan == null || sideResults == null)
            {
                // Nothing is logged and no transaction is opened for a null document, plan or side
                // list.
                return;
            }

            var defs = BuildSideDefinitionsAuto();
            var defsByName = new Dictionary<string, SideDefinition>(StringComparer.OrdinalIgnoreCase);

            foreach (var d in defs)
            {
                if (d != null && !string.IsNullOrEmpty(d.SideName))
                {
                    defsByName[d.SideName] = d;
                }
            }

            using (var tx = new Transaction(doc, "Full Stack V5 Auto — Align Opening Terminals From V2"))
            {
                tx.Start();
                try
                {
                    // Sides with a null or empty name are skipped without logging. Sides lacking a
                    // definition or a PrimaryDirection log sideDefinitionMissing and are skipped.
                    foreach (var sideResult in sideResults)
                    {
                        if (sideResult == null || string.IsNullOrEmpty(sideResult.SideName))
                        {
                            continue;
                        }

                        SideDefinition def;
                        if (!defsByName.TryGetValue(sideResult.SideName, out def) || def == null || def.PrimaryDirection == null)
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

                        FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side = null;
                        if (v2Run != null && v2Run.Sides != null)
                        {
                            // Takes the first V2 side with the same name, ignoring case. A null
                            // result is passed on, and the per-side step then goes straight to the
                            // physical fallback.
                            v2Side = v2Run.Sides.FirstOrDefault(s => s != null
                                && string.Equals(s.SideName, sideResult.SideName, StringComparison.OrdinalIgnoreCase));
                        }

                        AlignOneSideV5OpeningTerminalsToV2ExteriorAuto(
                            doc,
                            plan,
                            sideResult,
                            v2Side,
                            def,
                            sidePlacements,
                            log);
                    }

                    // Regenerating before Commit brings all recreated dimensions up to date in the
                    // model the commit records.
                    try { doc.Regenerate(); } catch { }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back here undoes every side processed in this run, not only the one
                    // that threw. The status check skips rollback when the transaction is no
                    // longer in the Started state.
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                        tx.RollBack();
                    }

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
        /// Replaces one side's opening dimension with a new one whose first and last references are
        /// exterior terminals taken from V2, while keeping the old interior references in between.
        /// It needs an open Transaction, because it starts a SubTransaction, and expects non-null
        /// sideResult and sideDef, which the caller checks. sideResult is updated only after the
        /// new dimension exists. The closing checks compare the interior references before and
        /// after, and each new terminal station with the V2 station within
        /// V5OpeningTerminalHandoffTolFt.
        /// </summary>
        private static void AlignOneSideV5OpeningTerminalsToV2ExteriorAuto(
            Document doc,
            ViewPlan plan,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side,
            SideDefinition sideDef,
            IDictionary<string, FullStackSidePlacementContext> sidePlacements,
            StringBuilder log)
        {
            string sideName = sideResult.SideName;
            XYZ sideAxis = sideDef.PrimaryDirection;

            // A side that never got an opening dimension has nothing to align and is logged as
            // skipped.
            if (sideResult.OpeningDimensionId == null || sideResult.OpeningDimensionId == ElementId.InvalidElementId)
            {
                LogV5OpeningTerminalHandoffHeaderAuto(log, sideName, "skipped", ElementId.InvalidElementId, 0);
                if (log != null)
                {
                    log.AppendLine("failureReason=noOpeningDimension");
                }

                return;
            }

            Dimension openingDim = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;
            if (openingDim == null)
            {
                LogV5OpeningTerminalHandoffHeaderAuto(log, sideName, "skipped", sideResult.OpeningDimensionId, 0);
                if (log != null)
                {
                    log.AppendLine("failureReason=openingDimensionMissing");
                }

                return;
            }

            /// <summary>
            /// Pre-pick interior summary (read before any terminal replacement so the
            /// post-mutation pass can verify interior identity stability).
            /// </summary>
            var openingReferencesBefore = CollectDimensionReferencesAuto(openingDim);
            // The old first and last stations are the minimum and maximum along sideAxis. They
            // feed the START/END difference lines and are passed to the physical fallback.
            var beforeStationed = ResolveStationedReferencesAuto(doc, sideAxis, openingReferencesBefore);
            double beforeFirstStation = double.NaN;
            double beforeLastStation = double.NaN;
            if (beforeStationed.Count > 0)
            {
                beforeFirstStation = beforeStationed.Min(x => x.Station);
                beforeLastStation = beforeStationed.Max(x => x.Station);
            }

            ExtractInteriorOpeningReferencesAuto(
                doc,
                sideResult,
                openingReferencesBefore,
                beforeStationed,
                out var beforeInterior,
                out var beforeInteriorIds,
                out var beforeInteriorStableIds);

            string candidateSource = null;
            ElementId v2DimensionId = ElementId.InvalidElementId;
            StationedReferenceAuto startRef = null;
            StationedReferenceAuto endRef = null;
            int v2CandidateCount = 0;
            Dimension overallDim = null;
            Dimension wallChainDim = null;
            // A missing or invalid V2 id leaves the dimension null, and that candidate is not
            // tried.
            if (v2Side != null && v2Side.OverallDimensionId != null && v2Side.OverallDimensionId != ElementId.InvalidElementId)
            {
                overallDim = doc.GetElement(v2Side.OverallDimensionId) as Dimension;
            }

            if (v2Side != null && v2Side.WallChainDimensionId != null && v2Side.WallChainDimensionId != ElementId.InvalidElementId)
            {
                wallChainDim = doc.GetElement(v2Side.WallChainDimensionId) as Dimension;
            }

            // The V2 overall dimension is preferred. The wall chain is tried only when the overall
            // dimension is missing or yields no terminal pair, and a second attempt overwrites the
            // outputs of the first.
            if (overallDim != null && TryPickExteriorTerminalsFromDimensionAuto(doc, sideAxis, overallDim, out startRef, out endRef, out v2CandidateCount))
            {
                candidateSource = "V2Overall";
                v2DimensionId = overallDim.Id;
            }
            else if (wallChainDim != null && TryPickExteriorTerminalsFromDimensionAuto(doc, sideAxis, wallChainDim, out startRef, out endRef, out v2CandidateCount))
            {
                candidateSource = "V2WallChain";
                v2DimensionId = wallChainDim.Id;
            }
            else
            {
                // The fallback receives everything captured so far and returns here. What it
                // changes and logs is decided in that method.
                candidateSource = "PhysicalFallback";
                LogV5OpeningTerminalHandoffHeaderAuto(log, sideName, candidateSource, ElementId.InvalidElementId, 0);
                if (log != null)
                {
                    log.AppendLine("note=no reusable V2 exterior references; attempting physical bbox fallback");
                }

                ApplyPhysicalFallbackOpeningTerminalsAuto(
                    doc,
                    plan,
                    sideResult,
                    v2Side,
                    sideDef,
                    openingDim,
                    beforeInterior,
                    beforeInteriorIds,
                    beforeInteriorStableIds,
                    beforeFirstStation,
                    beforeLastStation,
                    log);
                return;
            }

            LogV5OpeningTerminalHandoffHeaderAuto(log, sideName, candidateSource, v2DimensionId, v2CandidateCount);
            LogV5OpeningTerminalEndpointAuto(log, doc, "START", startRef, beforeFirstStation);
            LogV5OpeningTerminalEndpointAuto(log, doc, "END", endRef, beforeLastStation);

            DimensionType dimType = null;
            // The type is read now because the old dimension is deleted below and can no longer be
            // read after that.
            try { dimType = openingDim.DimensionType; } catch { dimType = null; }

            // The dimension line is resolved from the old dimension and placement data before
            // deletion.
            Line lineToUse = ResolveOpeningDimensionLineForHandoffAuto(doc, plan, sideResult, sideDef, sidePlacements, openingDim);
            // These checks run before anything is deleted, so a failure here leaves the old
            // dimension and markers as they were.
            if (lineToUse == null || startRef == null || endRef == null || startRef.Reference == null || endRef.Reference == null)
            {
                if (log != null)
                {
                    log.AppendLine("failureReason=openingLineOrV2TerminalUnresolved");
                }

                return;
            }

            /// <summary>
            /// Build the replacement opening-dimension ReferenceArray as:
            ///   1. startRef.Reference  (V2 exterior terminal)
            ///   2. the previous interior opening references (unchanged)
            ///   3. endRef.Reference    (V2 exterior terminal)
            ///
            /// The V2 terminals are reused directly. The old opening dimension is deleted and
            /// replaced with NewDimension in the same plan view, keeping the previous DimensionType.
            /// The old detail-curve terminal markers
            /// (sideResult.OpeningFacadeStartMarkerId / OpeningFacadeEndMarkerId) are removed
            /// after the new dimension has been created.
            /// </summary>
            ReferenceArray refArr = new ReferenceArray();
            // Order matters: start terminal, then interior references in their extracted order,
            // then end terminal. Null interior entries are dropped.
            refArr.Append(startRef.Reference);
            foreach (Reference beforeRef in beforeInterior)
            {
                if (beforeRef != null)
                {
                    refArr.Append(beforeRef);
                }
            }

            refArr.Append(endRef.Reference);

            // The old ids are captured before the sideResult fields below are overwritten, so the
            // obsolete markers can still be found.
            ElementId oldDimId = openingDim.Id;
            ElementId oldStartMarkerId = sideResult.OpeningFacadeStartMarkerId;
            ElementId oldEndMarkerId = sideResult.OpeningFacadeEndMarkerId;

            // Delete the old opening dimension before creating its replacement.
            SubTransaction replaceDimSt = new SubTransaction(doc);
            replaceDimSt.Start();
            // A failed delete is ignored and creation goes ahead.
            try { doc.Delete(oldDimId); } catch { }

            Dimension newDim = null;
            try
            {
                // The new dimension is placed in the same plan view on the resolved line.
                newDim = doc.Create.NewDimension(plan, lineToUse, refArr);
            }
            catch (Exception ex)
            {
                // Rolling back the subtransaction restores the deleted dimension, so the side
                // keeps its previous dimension and sideResult is left unchanged.
                replaceDimSt.RollBack();
                if (log != null)
                {
                    log.AppendLine("failureReason=NewDimensionFailed");
                    log.AppendLine("message=" + (ex != null ? ex.Message : string.Empty));
                }

                return;
            }

            if (newDim == null)
            {
                replaceDimSt.RollBack();
                if (log != null)
                {
                    log.AppendLine("failureReason=NewDimensionNull");
                }

                return;
            }

            // Committing the subtransaction still leaves the deletion and creation subject to the
            // outer transaction's commit or rollback.
            replaceDimSt.Commit();

            if (dimType != null)
            {
                // The old DimensionType is put back on the new dimension. A failure leaves
                // whatever type NewDimension assigned.
                try { newDim.DimensionType = dimType; } catch { }
            }

            try { doc.Regenerate(); } catch { }

            // From here sideResult points at the new dimension. Its marker ids become the element
            // ids behind the V2 references, and OpeningReferenceCount counts only the interior
            // references, not the two terminals.
            sideResult.OpeningDimensionId = newDim.Id;
            sideResult.OpeningDimensionCreated = true;
            sideResult.OpeningReferenceCount = beforeInterior.Count;
            sideResult.OpeningFacadeStartMarkerReference = startRef.Reference;
            sideResult.OpeningFacadeStartMarkerId = startRef.Reference.ElementId != null
                ? startRef.Reference.ElementId
                : ElementId.InvalidElementId;
            sideResult.OpeningFacadeStartStation = startRef.Station;

            sideResult.OpeningFacadeEndMarkerReference = endRef.Reference;
            sideResult.OpeningFacadeEndMarkerId = endRef.Reference.ElementId != null
                ? endRef.Reference.ElementId
                : ElementId.InvalidElementId;
            sideResult.OpeningFacadeEndStation = endRef.Station;

            // Old marker curves are removed only after the new dimension exists. Each call also
            // gets the new terminal's element id, and the helper decides how that is used.
            TryDeleteObsoleteOpeningTerminalDetailCurveAuto(doc, oldStartMarkerId, startRef.Reference.ElementId);
            TryDeleteObsoleteOpeningTerminalDetailCurveAuto(doc, oldEndMarkerId, endRef.Reference.ElementId);

            /// <summary>
            /// Post-mutation proof: interior opening references should remain at the same
            /// element/stable identity as before; only the terminal references have been replaced.
            /// </summary>
            var afterReferences = CollectDimensionReferencesAuto(newDim);
            var afterStationed = ResolveStationedReferencesAuto(doc, sideAxis, afterReferences);
            List<Reference> afterInterior;
            List<long> afterInteriorIds;
            List<string> afterInteriorStableIds;
            ExtractInteriorOpeningReferencesAuto(
                doc,
                sideResult,
                afterReferences,
                afterStationed,
                out afterInterior,
                out afterInteriorIds,
                out afterInteriorStableIds);

            // Interior identity must match by element id and by stable reference, both in the same
            // order, and the interior counts must agree.
            bool interiorIdsMatch = beforeInteriorIds.Count == afterInteriorIds.Count
                && beforeInteriorIds.SequenceEqual(afterInteriorIds);
            bool interiorStableMatch = beforeInteriorStableIds.Count == afterInteriorStableIds.Count
                && beforeInteriorStableIds.SequenceEqual(afterInteriorStableIds);
            bool interiorPreserved = interiorIdsMatch && interiorStableMatch && beforeInterior.Count == afterInterior.Count;

            double afterFirstStation = double.NaN;
            double afterLastStation = double.NaN;
            if (afterStationed.Count > 0)
            {
                afterFirstStation = afterStationed.Min(x => x.Station);
                afterLastStation = afterStationed.Max(x => x.Station);
            }

            // Each error is the distance from the final extreme station to the V2 station.
            // Example: V2 start 3.000 ft and final first station 3.002 ft give 0.002 ft, about
            // 0.61 mm. A NaN on either side makes the error NaN and fails the check.
            double afterFirstDiff = !double.IsNaN(afterFirstStation) && !double.IsNaN(startRef.Station)
                ? Math.Abs(afterFirstStation - startRef.Station) : double.NaN;
            double afterLastDiff = !double.IsNaN(afterLastStation) && !double.IsNaN(endRef.Station)
                ? Math.Abs(afterLastStation - endRef.Station) : double.NaN;
            bool terminalsMatchV2 = !double.IsNaN(afterFirstDiff) && !double.IsNaN(afterLastDiff)
                && afterFirstDiff <= V5OpeningTerminalHandoffTolFt && afterLastDiff <= V5OpeningTerminalHandoffTolFt;

            if (log != null)
            {
                // These differences measure how far each terminal moved from the old dimension's
                // extremes, not the remaining error after recreation.
                if (!double.IsNaN(beforeFirstStation) && !double.IsNaN(startRef.Station))
                {
                    log.AppendLine("START.differenceMm=" + FtToMm(Math.Abs(startRef.Station - beforeFirstStation)).ToString("0.###"));
                }

                if (!double.IsNaN(beforeLastStation) && !double.IsNaN(endRef.Station))
                {
                    log.AppendLine("END.differenceMm=" + FtToMm(Math.Abs(endRef.Station - beforeLastStation)).ToString("0.###"));
                }

                log.AppendLine();
                log.AppendLine("INTERIOR REFERENCES");
                log.AppendLine("beforeCount=" + beforeInterior.Count.ToString());
                log.AppendLine("afterCount=" + afterInterior.Count.ToString());
                log.AppendLine("sameElementIds=" + (interiorIdsMatch ? "yes" : "no"));
                log.AppendLine("sameStableReferences=" + (interiorStableMatch ? "yes" : "no"));
                log.AppendLine("interiorReferencesUnchanged=" + (interiorPreserved ? "yes" : "no"));
                // These three lines are fixed text, written whatever the checks found.
                log.AppendLine("terminalAuthority=V2ExteriorReference");
                log.AppendLine("v2ReferencesReusedDirectly=yes");
                log.AppendLine("detailCurveTerminalMarkersCreated=no");
                log.AppendLine();
                log.AppendLine("FINAL PROOF");
                // The proof section reports the new dimension's id, since the old id was deleted
                // above.
                log.AppendLine("openingDimensionId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(newDim.Id).ToString());
                string firstRefToken = double.IsNaN(afterFirstStation)
                    ? "n/a"
                    : FtToMm(afterFirstStation).ToString("0.###");
                log.AppendLine("firstReferenceStationMm=" + firstRefToken);
                string lastRefToken = double.IsNaN(afterLastStation)
                    ? "n/a"
                    : FtToMm(afterLastStation).ToString("0.###");
                log.AppendLine("lastReferenceStationMm=" + lastRefToken);
                log.AppendLine("v2ExteriorStartStationMm=" + FtToMm(startRef.Station).ToString("0.###"));
                log.AppendLine("v2ExteriorEndStationMm=" + FtToMm(endRef.Station).ToString("0.###"));
                string startErrToken = double.IsNaN(afterFirstDiff) ? "n/a" : FtToMm(afterFirstDiff).ToString("0.###");
                log.AppendLine("startErrorMm=" + startErrToken);
                string endErrToken = double.IsNaN(afterLastDiff) ? "n/a" : FtToMm(afterLastDiff).ToString("0.###");
                log.AppendLine("endErrorMm=" + endErrToken);
                // Passes only when both terminal errors are known and within
                // V5OpeningTerminalHandoffTolFt. Interior preservation is reported separately
                // above and is not part of this flag.
                log.AppendLine("openingTerminalAlignmentPassed=" + (terminalsMatchV2 ? "yes" : "no"));
            }
        }
    }
}
