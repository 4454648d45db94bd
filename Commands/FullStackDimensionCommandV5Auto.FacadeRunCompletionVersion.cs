/*
 * Audits how far the dimension chains along one façade side reach compared with a planned
 * complete-façade extent. It also upgrades some hidden or partially hidden openings in a shallow
 * recess to accepted openings. The three audit methods compare station values (feet along a
 * station axis) with the extent's start bkr and end bks, and append yes/no verdicts and FtToMm
 * values to the shared StringBuilder. The opening audit reads station values already stored on
 * edge candidates, while the wall-chain and actual-dimension audits fetch a Dimension from the
 * document and project each reference point onto an axis. The recess pass builds a wall lookup,
 * finds the first-hit depth and extent stations, and then runs each opening through depth, extent
 * and topology gates, changing the opening and the visibility set and counters before a closing
 * invariant check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        // ------------------------------------------------------------------
        // OPENING CHAIN FACADE RUN COMPLETION AUDIT
        // ------------------------------------------------------------------

        private static void LogOpeningChainFacadeRunCompletionAuto(
            string sideName,
            CompleteFacadeExtentResult extent,
            List<DimensionEdgeCandidateV5> edges,
            StringBuilder log)
        {
            // Without a log or an extent there is nothing to write to or compare against, so
            // nothing is appended. A null or empty edge list is still tolerated and shows up as
            // n/a values.
            if (log == null || extent == null)
            {
                return;
            }

            // NaN marks a station that was not measured. Every later use checks IsNaN first, so
            // missing edges give zero offsets, zero missing lengths and false stop flags rather
            // than arithmetic on sentinels.
            double actualFirstStart = double.NaN;
            double actualLastEnd = double.NaN;
            double firstActualRef = double.NaN;
            double lastActualRef = double.NaN;

            if (edges != null && edges.Count > 0)
            {
                // First and last references are taken by list position, not by smallest or largest
                // station, so these values depend on the edges being ordered along the station
                // axis.
                firstActualRef = edges[0].bhk;
                lastActualRef = edges[edges.Count - 1].bhk;

                // Only edges whose bed equals their A feed the opening start and end bounds
                // computed below.
                List<DimensionEdgeCandidateV5> acceptedOpenings =
                    edges.Where(e => e.bed == e.A).ToList();

                if (acceptedOpenings.Count > 0)
                {
                    // The first opening start is the smallest ba among those edges; the statement
                    // at 50 takes the largest bb as the last opening end.
                    actualFirstStart =
                        acceptedOpenings.Where(w => w.A == w.A)
                            .Select(w => w.ba)
                            .DefaultIfEmpty(
                                acceptedOpenings.Min(w => w.A)).Min();

                    actualLastEnd =
                        acceptedOpenings.Where(w => w.A == w.A)
                            .Select(w => w.bb)
                            .DefaultIfEmpty(
                                acceptedOpenings.Max(w => w.bb)).Max();
                }
            }

            // Offsets are absolute distances, so a gap on either side of the extent counts.
            // Example: bkr = 2.0 ft and first opening start = 3.5 ft give startOffset = 1.5 ft.
            double startOffset = double.IsNaN(actualFirstStart)
                ? 0.0
                : Math.Abs(actualFirstStart - extent.bkr);

            double endOffset = double.IsNaN(actualLastEnd)
                ? 0.0
                : Math.Abs(extent.bks - actualLastEnd);

            // This flags a chain whose first reference coincides, within tolerance, with the first
            // opening's start while lying more than tolerance away from the extent start. Example:
            // bkr = 0.0, firstActualRef = actualFirstStart = 3.5 gives true.
            bool stoppedAtFirstOpening =
                !double.IsNaN(firstActualRef) &&
                !double.IsNaN(actualFirstStart) &&
                Math.Abs(firstActualRef - actualFirstStart) <=
                    CompleteFacadeExtremeTolFt &&
                Math.Abs(firstActualRef - extent.bkr) >
                    CompleteFacadeExtremeTolFt;

            bool stoppedAtLastOpening =
                !double.IsNaN(lastActualRef) &&
                !double.IsNaN(actualLastEnd) &&
                Math.Abs(lastActualRef - actualLastEnd) <=
                    CompleteFacadeExtremeTolFt &&
                Math.Abs(lastActualRef - extent.bks) >
                    CompleteFacadeExtremeTolFt;

            // Missing lengths are clamped at zero, so only a shortfall counts. Example: bkr = 0.0
            // and firstActualRef = 1.0 give 1.0 ft missing, while firstActualRef = -0.5 gives 0.
            double missingStartLengthFt =
                Math.Max(
                    0.0,
                    !double.IsNaN(firstActualRef)
                        ? firstActualRef - extent.bkr
                        : 0.0);

            double missingEndLengthFt =
                Math.Max(
                    0.0,
                    !double.IsNaN(lastActualRef)
                        ? extent.bks - lastActualRef
                        : 0.0);

            // With no edges both stop flags are false and both missing lengths are 0, so this
            // check reads yes; the strict check at 138 reads no in that case.
            bool passed =
                !stoppedAtFirstOpening &&
                !stoppedAtLastOpening &&
                missingStartLengthFt <=
                    CompleteFacadeExtremeTolFt &&
                missingEndLengthFt <=
                    CompleteFacadeExtremeTolFt;

            // All three counts stay 0 when edges is null.
            int distinctAcceptedOpenings = 0;
            int completeOpeningPairs = 0;
            int intermediateNonOpeningReferences = 0;

            if (edges != null)
            {
                // Distinct on A means several edges sharing the same A are counted once.
                distinctAcceptedOpenings =
                    edges
                        .Where(e => e.bed == e.A)
                        .Select(e => e.A)
                        .Distinct()
                        .Count();

                // Unlike the count above, this counts edges, not distinct A values: each edge
                // whose bef equals its A adds one.
                completeOpeningPairs =
                    edges
                        .Count(e => e.bef == e.A);

                // Each edge whose beg equals its A adds one, and any such edge makes the strict
                // completion fail.
                intermediateNonOpeningReferences =
                    edges
                        .Count(e => e.beg == e.A);
            }

            // This uses an absolute difference, so unlike the clamped missing length, a reference
            // that overshoots the extent end by more than tolerance also fails.
            bool startsOnFirstAcceptedOpeningReference =
                !double.IsNaN(firstActualRef) &&
                Math.Abs(
                    firstActualRef - extent.bkr)
                    <= CompleteFacadeExtremeTolFt;

            bool endsOnLastAcceptedOpeningReference =
                !double.IsNaN(lastActualRef) &&
                Math.Abs(
                    lastActualRef - extent.bks)
                    <= CompleteFacadeExtremeTolFt;

            // The strict check needs both ends to be measured and within tolerance of the extent
            // and no counted beg edges, so an empty edge list fails it.
            bool strictTrueFacadeCompletionPassed =
                startsOnFirstAcceptedOpeningReference &&
                endsOnLastAcceptedOpeningReference &&
                intermediateNonOpeningReferences == 0;

            // The first block reports the lenient run-completion result built from the stop flags
            // and missing lengths.
            log.AppendLine();
            log.AppendLine("OPENING CHAIN FACADE RUN COMPLETION");
            log.AppendLine("-----------------------------------");
            log.AppendLine(
                "side=" + (sideName ?? string.Empty));

            log.AppendLine(
                "completeStartStationMm=" +
                FtToMm(extent.bkr));

            log.AppendLine(
                "actualFirstReferenceStationMm=" +
                (double.IsNaN(firstActualRef)
                    ? "n/a"
                    : FtToMm(firstActualRef).ToString()));

            log.AppendLine(
                "firstOpeningStartStationMm=" +
                (double.IsNaN(actualFirstStart)
                    ? "n/a"
                    : FtToMm(actualFirstStart).ToString()));

            log.AppendLine(
                "lastOpeningEndStationMm=" +
                (double.IsNaN(actualLastEnd)
                    ? "n/a"
                    : FtToMm(actualLastEnd).ToString()));

            log.AppendLine(
                "completeEndStationMm=" +
                FtToMm(extent.bks));

            log.AppendLine(
                "actualLastReferenceStationMm=" +
                (double.IsNaN(lastActualRef)
                    ? "n/a"
                    : FtToMm(lastActualRef).ToString()));

            log.AppendLine(
                "startOffsetMm=" +
                FtToMm(startOffset));

            log.AppendLine(
                "endOffsetMm=" +
                FtToMm(endOffset));

            log.AppendLine(
                "stoppedAtFirstOpening=" +
                (stoppedAtFirstOpening ? "yes" : "no"));

            log.AppendLine(
                "stoppedAtLastOpening=" +
                (stoppedAtLastOpening ? "yes" : "no"));

            log.AppendLine(
                "missingStartLengthMm=" +
                FtToMm(missingStartLengthFt));

            log.AppendLine(
                "missingEndLengthMm=" +
                FtToMm(missingEndLengthFt));

            log.AppendLine(
                "facadeRunCompletionPassed=" +
                (passed ? "yes" : "no"));

            // The reason is chosen in a fixed order: a stop at the last opening is reported first,
            // then a stop at the first opening. Any remaining failure, including a start-side gap,
            // gets the end-length text.
            log.AppendLine(
                "failureReason=" +
                (passed
                    ? string.Empty
                    : stoppedAtLastOpening
                        ? "opening chain stops at last opening"
                        : stoppedAtFirstOpening
                            ? "opening chain starts at first opening"
                            : "missing façade end length"));

            // The second block reports the strict result under component names and adds the
            // extent's controlling element ids blo and blp.
            log.AppendLine();
            log.AppendLine("OPENING CHAIN TRUE FACADE COMPLETION");
            log.AppendLine("------------------------------------");

            log.AppendLine(
                "side=" + (sideName ?? string.Empty));

            log.AppendLine(
                "componentStartStationMm=" +
                FtToMm(extent.bkr));

            log.AppendLine(
                "actualFirstReferenceStationMm=" +
                (double.IsNaN(firstActualRef)
                    ? "n/a"
                    : FtToMm(firstActualRef).ToString()));

            log.AppendLine(
                "componentEndStationMm=" +
                FtToMm(extent.bks));

            log.AppendLine(
                "actualLastReferenceStationMm=" +
                (double.IsNaN(lastActualRef)
                    ? "n/a"
                    : FtToMm(lastActualRef).ToString()));

            log.AppendLine(
                "startControllingElementId=" +
                extent.blo);

            log.AppendLine(
                "endControllingElementId=" +
                extent.blp);

            log.AppendLine(
                "startMatchesComponent=" +
                (startsOnFirstAcceptedOpeningReference
                    ? "yes"
                    : "no"));

            log.AppendLine(
                "endMatchesComponent=" +
                (endsOnLastAcceptedOpeningReference
                    ? "yes"
                    : "no"));

            log.AppendLine(
                "acceptedOpeningCount=" +
                distinctAcceptedOpenings);

            log.AppendLine(
                "completeOpeningPairCount=" +
                completeOpeningPairs);

            log.AppendLine(
                "intermediateNonOpeningReferenceCount=" +
                intermediateNonOpeningReferences);

            log.AppendLine(
                "completionPassed=" +
                (strictTrueFacadeCompletionPassed
                    ? "yes"
                    : "no"));

            // The reason follows the same precedence as the checks: start mismatch first, then end
            // mismatch, then counted beg references.
            log.AppendLine(
                "failureReason=" +
                (strictTrueFacadeCompletionPassed
                    ? string.Empty
                    : !startsOnFirstAcceptedOpeningReference
                        ? "first reference does not match component start"
                        : !endsOnLastAcceptedOpeningReference
                            ? "last reference does not match component end"
                            : "intermediate non-opening references present"));
        }

        /// <summary>
        /// Measures the wall chain dimension recorded on sideResult against the extent. Its station
        /// axis is extent.bkq, and its tolerance is twice that of the opening audit.
        /// </summary>
        private static void LogWallChainFacadeRunCompletionAuto(
            Document doc,
            string sideName,
            CompleteFacadeExtentResult extent,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            StringBuilder log)
        {
            // As in the opening audit, a missing log or extent suppresses all output.
            if (log == null || extent == null)
            {
                return;
            }

            double actualFirstStart = double.NaN;
            double actualLastEnd = double.NaN;
            int wallChainReferenceCount = 0;

            // Holds the long values of every element referenced by the chain, for comparison with
            // the façade wall ids in extent.bkx.
            HashSet<long> wallChainWallIds =
                new HashSet<long>();

            // Each of these is needed to read the chain; if any is missing, the stations stay NaN
            // and the reference count stays 0.
            if (doc != null &&
                sideResult != null &&
                sideResult.WallChainDimensionId != null &&
                sideResult.WallChainDimensionId != ElementId.InvalidElementId &&
                extent.bkq != null)
            {
                Dimension chain =
                    doc.GetElement(
                        sideResult.WallChainDimensionId)
                    as Dimension;

                if (chain != null &&
                    chain.References != null)
                {
                    // Size counts every reference, including null ones and those whose point
                    // cannot be resolved, so it can exceed the number of stations measured.
                    wallChainReferenceCount = chain.References.Size;

                    // The sentinels start at the extremes so that the first resolved station
                    // replaces both of them.
                    double minS = double.MaxValue;
                    double maxS = double.MinValue;

                    foreach (Reference reference in chain.References)
                    {
                        if (reference == null)
                        {
                            continue;
                        }

                        // The element id is recorded before the point lookup, so a wall counts as
                        // covered even when its reference yields no station.
                        if (reference.ElementId != null)
                        {
                            wallChainWallIds.Add(
                                GalroLiaElementIdCompat.GetValue(
                                    reference.ElementId));
                        }

                        XYZ point;
                        if (TryGetReferenceStationPointAuto(
                            doc,
                            reference,
                            out point) &&
                            point != null)
                        {
                            // The station is the flattened point's dot product with bkq, in the
                            // same units as bkr and bks.
                            double s =
                                Flatten(point)
                                .DotProduct(extent.bkq);

                            if (s < minS)
                            {
                                minS = s;
                            }

                            if (s > maxS)
                            {
                                maxS = s;
                            }
                        }
                    }

                    // If minS is still MaxValue, no reference resolved to a point, and the
                    // stations are left as NaN.
                    if (minS != double.MaxValue)
                    {
                        actualFirstStart = minS;
                        actualLastEnd = maxS;
                    }
                }
            }

            // These are the façade walls in bkx that the chain does not reference.
            var missingFacadeWallIds =
                extent.bkx
                    .Where(id => !wallChainWallIds.Contains(id))
                    .ToList();

            // When extent.bln is set, every id is dropped here, so the logged missing list is
            // empty.
            missingFacadeWallIds =
                missingFacadeWallIds
                    .Where(id => !extent.bln)
                    .ToList();


            // Shortfalls are clamped at zero, and an unmeasured chain yields 0 rather than a gap.
            double missingStartLengthFt =
                !double.IsNaN(actualFirstStart)
                    ? Math.Max(
                        0.0,
                        actualFirstStart - extent.bkr)
                    : 0.0;

            double missingEndLengthFt =
                !double.IsNaN(actualLastEnd)
                    ? Math.Max(
                        0.0,
                        extent.bks - actualLastEnd)
                    : 0.0;

            // Passing needs a created chain and both gaps within twice the tolerance. Example:
            // with tolerance T, a 1.5T end gap passes here but would fail the opening audit's
            // single-T test.
            bool passed =
                sideResult != null &&
                sideResult.WallChainCreated &&
                missingStartLengthFt <=
                    CompleteFacadeExtremeTolFt * 2.0 &&
                missingEndLengthFt <=
                    CompleteFacadeExtremeTolFt * 2.0;

            // When bln is set, the end gap is held to the single tolerance. Example: a 1.5T end
            // gap that passed the doubled test above is turned into a failure.
            bool stoppedAtEndAreaButAreasMissing =
                extent.bln &&
                missingEndLengthFt >
                CompleteFacadeExtremeTolFt;

            if (stoppedAtEndAreaButAreasMissing)
            {
                passed = false;
            }

            log.AppendLine();
            log.AppendLine("WALL CHAIN FACADE RUN COMPLETION");
            log.AppendLine("--------------------------------");

            log.AppendLine(
                "side=" + (sideName ?? string.Empty));

            log.AppendLine(
                "completeStartStationMm=" +
                FtToMm(extent.bkr));

            log.AppendLine(
                "actualFirstReferenceStationMm=" +
                (double.IsNaN(actualFirstStart)
                    ? "n/a"
                    : FtToMm(actualFirstStart).ToString()));

            log.AppendLine(
                "completeEndStationMm=" +
                FtToMm(extent.bks));

            log.AppendLine(
                "actualLastReferenceStationMm=" +
                (double.IsNaN(actualLastEnd)
                    ? "n/a"
                    : FtToMm(actualLastEnd).ToString()));


            log.AppendLine(
                "completeFacadeWallCount=" +
                extent.bkx.Count);

            log.AppendLine(
                "wallChainSourceWallCount=" +
                wallChainWallIds.Count);

            log.AppendLine(
                "missingFacadeWallIds=" +
                string.Join(",", missingFacadeWallIds));

            log.AppendLine(
                "missingStartLengthMm=" +
                FtToMm(missingStartLengthFt));

            log.AppendLine(
                "missingEndLengthMm=" +
                FtToMm(missingEndLengthFt));

            log.AppendLine(
                "facadeRunCompletionPassed=" +
                (passed ? "yes" : "no"));

            // An end gap beyond the single tolerance gets the specific message; every other
            // failure, including a chain not created, is reported as incomplete.
            log.AppendLine(
                "failureReason=" +
                (passed
                    ? string.Empty
                    : missingEndLengthFt >
                            CompleteFacadeExtremeTolFt
                        ? "wall chain ends before complete façade end"
                        : "wall chain incomplete"));


            log.AppendLine(
                "actualReferenceCount=" +
                wallChainReferenceCount);

            // A fixed line appended to every wall-chain report.
            log.AppendLine(
                "note=parity with truncated reconstruction is not success");
        }

        /// <summary>
        /// Checks any existing dimension, named by its role and id, against the extent using a
        /// caller-supplied station axis rather than extent.bkq.
        /// </summary>
        private static void LogActualCompleteFacadeDimensionAuditAuto(
            Document doc,
            string sideName,
            string dimensionRole,
            ElementId dimensionId,
            CompleteFacadeExtentResult extent,
            XYZ stationAxis,
            StringBuilder log)
        {
            // No log or extent means no output.
            if (log == null || extent == null)
            {
                return;
            }

            double actualMin = double.NaN;
            double actualMax = double.NaN;
            int referenceCount = 0;

            // A missing document, id or axis leaves both stations NaN, which makes the audit fail
            // with the end-mismatch reason.
            if (doc != null &&
                dimensionId != null &&
                dimensionId != ElementId.InvalidElementId &&
                stationAxis != null)
            {
                Dimension dim =
                    doc.GetElement(dimensionId) as Dimension;

                if (dim != null && dim.References != null)
                {
                    // The count covers every reference, whether or not its point resolves.
                    referenceCount = dim.References.Size;

                    double minS = double.MaxValue;
                    double maxS = double.MinValue;

                    // Null references and references without a resolvable point are skipped and do
                    // not affect the bounds.
                    foreach (Reference reference in dim.References)
                    {
                        XYZ point;
                        if (reference == null ||
                            !TryGetReferenceStationPointAuto(
                                doc,
                                reference,
                                out point) ||
                            point == null)
                        {
                            continue;
                        }

                        double s =
                            Flatten(point)
                            .DotProduct(stationAxis);

                        if (s < minS)
                        {
                            minS = s;
                        }

                        if (s > maxS)
                        {
                            maxS = s;
                        }
                    }

                    if (minS != double.MaxValue)
                    {
                        actualMin = minS;
                        actualMax = maxS;
                    }
                }
            }

            // Both ends use absolute differences within twice the tolerance, so overshoot fails as
            // well as shortfall. Example: bkr = 0.0 and actualMin = -0.5 with tolerance 0.1 fails.
            bool startMatches =
                !double.IsNaN(actualMin) &&
                Math.Abs(actualMin - extent.bkr) <=
                    CompleteFacadeExtremeTolFt * 2.0;

            bool endMatches =
                !double.IsNaN(actualMax) &&
                Math.Abs(actualMax - extent.bks) <=
                    CompleteFacadeExtremeTolFt * 2.0;

            bool passed = startMatches && endMatches;

            log.AppendLine();
            log.AppendLine("ACTUAL COMPLETE FACADE DIMENSION AUDIT");
            log.AppendLine("--------------------------------------");

            log.AppendLine(
                "side=" + (sideName ?? string.Empty));

            log.AppendLine(
                "dimensionRole=" + (dimensionRole ?? string.Empty));

            // A null id is written as 0; otherwise the compat helper supplies the numeric value.
            log.AppendLine(
                "dimensionId=" +
                (dimensionId != null
                    ? GalroLiaElementIdCompat.GetValue(dimensionId).ToString()
                    : "0"));

            log.AppendLine(
                "plannedStartStationMm=" +
                FtToMm(extent.bkr));

            log.AppendLine(
                "actualStartStationMm=" +
                (double.IsNaN(actualMin)
                    ? "n/a"
                    : FtToMm(actualMin).ToString()));

            log.AppendLine(
                "plannedEndStationMm=" +
                FtToMm(extent.bks));

            log.AppendLine(
                "actualEndStationMm=" +
                (double.IsNaN(actualMax)
                    ? "n/a"
                    : FtToMm(actualMax).ToString()));

            log.AppendLine(
                "startMatchesCompleteFacade=" +
                (startMatches ? "yes" : "no"));

            log.AppendLine(
                "endMatchesCompleteFacade=" +
                (endMatches ? "yes" : "no"));

            log.AppendLine(
                "actualReferenceCount=" +
                referenceCount);

            log.AppendLine(
                "facadeRunCompletionPassed=" +
                (passed ? "yes" : "no"));

            // An end mismatch is reported first; the start text appears only when the end matched.
            log.AppendLine(
                "failureReason=" +
                (passed
                    ? string.Empty
                    : !endMatches
                        ? "actual end does not match complete façade end"
                        : "actual start does not match complete façade start"));
        }

        // ------------------------------------------------------------------
        // RECESSED EXTERIOR OPENING PASS
        //
        // Hidden or partially hidden openings whose host wall lies inward of
        // the first-hit exterior envelope by a one-step recess depth
        // (MinRecessDepthFt..MaxRecessDepthFt), inside the complete-facade
        // station extent and with a return connection back to the envelope,
        // are upgraded to accepted exterior openings.
        // ------------------------------------------------------------------

        private static void ApplyRecessedExteriorOpeningExceptionsAuto(
            Document doc,
            ViewPlan plan,
            FacadeSideContext side,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<FacadeWallInfo> allStraightWalls,
            CompleteFacadeExtentResult completeFacadeExtent,
            OpeningVisibilityClassification visibility,
            StringBuilder log)
        {
            // The pass needs openings in visibility.bgh to work on, and returns without logging
            // when there are none.
            if (doc == null ||
                plan == null ||
                side == null ||
                stationAxis == null ||
                outwardDirection == null ||
                visibility == null ||
                visibility.bgh == null ||
                visibility.bgh.Count == 0)
            {
                return;
            }

            // When the caller passes no wall list, straight walls are collected again from the
            // plan.
            List<WallExteriorEdgeLookupItem> facadeWalls =
                BuildFacadeWallLookup(
                    allStraightWalls ?? CollectStraightWallsAuto(doc, plan),
                    stationAxis,
                    outwardDirection);

            double firstHitDepth;
            HashSet<long> firstHitWallIds;
            // Yields the first-hit depth along outwardDirection and the ids of the walls at that
            // depth, which the gates below measure recesses against.
            ComputeFirstHitExteriorEnvelopeAuto(
                visibility,
                facadeWalls,
                outwardDirection,
                out firstHitDepth,
                out firstHitWallIds);

            double extentStart;
            double extentEnd;
            // The extent stations come from the visibility data and the complete extent, which may
            // be null here.
            ResolveFacadeExtentStationsAuto(
                visibility,
                completeFacadeExtent,
                out extentStart,
                out extentEnd);

            // Collects the c, bkx and bky ids plus the first-hit walls into one set; the HashSet
            // drops duplicates, and the result is handed to the topology evaluation.
            HashSet<long> facadeWallIds =
                new HashSet<long>();

            if (completeFacadeExtent != null &&
                completeFacadeExtent.c != null)
            {
                foreach (long wallId in completeFacadeExtent.c)
                {
                    facadeWallIds.Add(wallId);
                }
            }

            if (completeFacadeExtent != null &&
                completeFacadeExtent.bkx != null)
            {
                foreach (long wallId in completeFacadeExtent.bkx)
                {
                    facadeWallIds.Add(wallId);
                }
            }

            if (completeFacadeExtent != null &&
                completeFacadeExtent.bky != null)
            {
                foreach (long wallId in completeFacadeExtent.bky)
                {
                    facadeWallIds.Add(wallId);
                }
            }

            foreach (long wallId in firstHitWallIds)
            {
                facadeWallIds.Add(wallId);
            }

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("RECESSED EXTERIOR OPENING PASS");
                log.AppendLine("------------------------------");
                log.AppendLine("side=" + side.A);
                log.AppendLine(
                    "firstHitExteriorDepthMm=" +
                    FtToMm(firstHitDepth));
                log.AppendLine(
                    "firstHitWallIds=" +
                    string.Join(",", firstHitWallIds));
                log.AppendLine(
                    "extentStartMm=" +
                    FtToMm(extentStart));
                log.AppendLine(
                    "extentEndMm=" +
                    FtToMm(extentEnd));
            }

            // Each opening is judged on its own through ordered gates: status, host wall, recess
            // depth, extent, occluder and return topology. Each rejection logs an audit line and
            // moves on.
            for (int i = 0; i < visibility.bgh.Count; i++)
            {
                var opening = visibility.bgh[i];
                if (opening == null)
                {
                    continue;
                }

                // The acceptance flag and status are captured before any change, so the later
                // fully-hidden test uses the status the opening had on entry.
                bool alreadyAccepted = opening.bfs;
                string originalStatus = opening.bfq.ToString();

                RecessedExteriorOpeningAudit audit = new RecessedExteriorOpeningAudit
                {
                    A = side.A ?? "",
                    bls = opening.A,
                    a = opening.bfn ?? "",
                    blt = opening.a,
                    blu = FtToMm(opening.bfo),
                    blv = FtToMm(opening.bfp),
                    B = 0.0,
                    b = FtToMm(firstHitDepth),
                    bmd = originalStatus
                };

                // An already accepted opening whose status is neither e.B nor e.a is logged and
                // left untouched.
                if (alreadyAccepted &&
                    opening.bfq != e.B &&
                    opening.bfq != e.a)
                {
                    audit.d = false;
                    audit.E = true;
                    audit.bmf = "alreadyAccepted";
                    LogRecessedExteriorOpeningAudit(log, audit);
                    continue;
                }

                // Any other opening whose status is neither e.B nor e.a is not a candidate; its
                // current acceptance is copied into the audit.
                if (opening.bfq != e.B &&
                    opening.bfq != e.a)
                {
                    audit.d = false;
                    audit.E = opening.bfs;
                    audit.bmf = "visibilityNotHiddenOrPartial";
                    LogRecessedExteriorOpeningAudit(log, audit);
                    continue;
                }

                // The host is the first lookup entry whose A equals the opening's a.
                b hostWall =
                    facadeWalls.FirstOrDefault(
                        w => w.A == opening.a);

                // The host must exist and have bdb set; otherwise the opening is rejected before
                // any depth is measured.
                if (hostWall == null || !hostWall.bdb)
                {
                    audit.blw = hostWall != null && hostWall.bdb;
                    audit.D = false;
                    audit.bme = "hostMissingOrNotParallel";
                    audit.bmf = audit.bme;
                    LogRecessedExteriorOpeningAudit(log, audit);
                    continue;
                }

                audit.blw = true;
                double hostDepth = hostWall.C;
                audit.B = FtToMm(hostDepth);

                // Recess depth is the first-hit depth minus the host depth, and it must lie within
                // the Min and Max bounds inclusive. Example: first hit 10.0 ft and host 9.6 ft
                // give 0.4 ft; a negative value means the host sits outward of the first hit.
                double recessDepth = firstHitDepth - hostDepth;
                audit.C = FtToMm(recessDepth);

                if (recessDepth < MinRecessDepthFt)
                {
                    audit.D = false;
                    audit.bme =
                        "notInwardOfFirstHit (recessDepthMm=" +
                        FtToMm(recessDepth) + ")";
                    audit.bmf = audit.bme;
                    LogRecessedExteriorOpeningAudit(log, audit);
                    continue;
                }

                if (recessDepth > MaxRecessDepthFt)
                {
                    audit.D = false;
                    audit.bme =
                        "recessDeeperThanOneStep (recessDepthMm=" +
                        FtToMm(recessDepth) + ")";
                    audit.bmf = audit.bme;
                    LogRecessedExteriorOpeningAudit(log, audit);
                    continue;
                }

                audit.D = true;
                audit.bme = "inwardOfFirstHitWithinOneStep";

                // Ordering the two ends makes the test independent of which of bfo and bfp is
                // larger.
                double openingMin = Math.Min(opening.bfo, opening.bfp);
                double openingMax = Math.Max(opening.bfo, opening.bfp);

                // The extent is widened by the connect tolerance on both sides. Example: extent
                // 0–20 ft with tolerance 0.1 accepts a span from -0.05 to 20.05.
                bool insideExtent =
                    openingMin >= extentStart - RecessReturnConnectTolFt &&
                    openingMax <= extentEnd + RecessReturnConnectTolFt;

                audit.blx = insideExtent;

                if (!insideExtent)
                {
                    audit.bmf = "openingSpanOutsideCompleteFacadeExtent";
                    LogRecessedExteriorOpeningAudit(log, audit);
                    continue;
                }

                List<long> connectingWallIds;
                bool opensToExterior;
                bool returnContinuity;
                bool occluderIsFirstHitEdge;
                // Evaluates, for this host, the connecting walls, whether the recess opens
                // outward, return continuity to the envelope, and whether bfr's occluder is a
                // first-hit edge.
                EvaluateRecessReturnTopologyAuto(
                    hostWall,
                    facadeWalls,
                    firstHitWallIds,
                    firstHitDepth,
                    facadeWallIds,
                    opening.bfr,
                    out connectingWallIds,
                    out opensToExterior,
                    out returnContinuity,
                    out occluderIsFirstHitEdge);

                audit.bly = string.Join(",", connectingWallIds);
                audit.blz = opensToExterior;
                audit.bma = returnContinuity;
                audit.bmc = occluderIsFirstHitEdge;

                // A recess mouth needs at least one connecting wall and an opening toward the
                // exterior.
                bool hasRecessMouth =
                    connectingWallIds != null &&
                    connectingWallIds.Count > 0 &&
                    opensToExterior;

                audit.c = hasRecessMouth;
                audit.bmb =
                    opening.bfr != null
                        ? string.Join(",", opening.bfr)
                        : "";

                // The topology results are stored on the opening before the remaining gates, so a
                // later rejection still carries them, and E is reset to false.
                opening.bfy = originalStatus ?? "";
                opening.bfz = audit.bme ?? "";
                opening.bga =
                    connectingWallIds != null
                        ? connectingWallIds.ToList()
                        : new List<long>();
                opening.bgb = opensToExterior;
                opening.bgc = returnContinuity;
                opening.bgd = occluderIsFirstHitEdge;
                opening.bge = hasRecessMouth;
                opening.E = false;

                // This gate applies only when the opening lists occluders in bfr; with none, it is
                // skipped.
                if (!occluderIsFirstHitEdge &&
                    opening.bfr != null &&
                    opening.bfr.Count > 0)
                {
                    audit.bmf = "occluderNotFirstHitExteriorEdge";
                    LogOneStepRecessedAcceptanceGate(log, side, audit, opening, false);
                    LogRecessedExteriorOpeningAudit(log, audit);
                    continue;
                }

                // Fully hidden is judged from the status on entry, compared as ordinal strings
                // against e.B.
                bool fullyHidden =
                    string.Equals(
                        originalStatus,
                        e.B.ToString(),
                        StringComparison.Ordinal);

                if (fullyHidden)
                {
                    // A fully hidden opening without a mouth is forced to status e.B, unaccepted,
                    // and removed from bgi.
                    if (!hasRecessMouth)
                    {
                        audit.bmf = "fullyHiddenWithoutExteriorRecessMouth";
                        opening.bft = audit.bmf;
                        opening.bfs = false;
                        opening.bfq = e.B;

                        if (visibility.bgi != null)
                        {
                            visibility.bgi.Remove(opening.A);
                        }

                        LogOneStepRecessedAcceptanceGate(log, side, audit, opening, false);
                        LogRecessedExteriorOpeningAudit(log, audit);
                        continue;
                    }

                    // A fully hidden opening that has a mouth still needs return continuity to be
                    // accepted.
                    if (!returnContinuity)
                    {
                        audit.bmf = "noExteriorReturnContinuityToFirstHitEnvelope";
                        opening.bft = audit.bmf;
                        opening.bfs = false;
                        LogOneStepRecessedAcceptanceGate(log, side, audit, opening, false);
                        LogRecessedExteriorOpeningAudit(log, audit);
                        continue;
                    }
                }
                else if (!opensToExterior && !returnContinuity)
                {
                    // A partially hidden opening is rejected only when both tests fail; either one
                    // on its own is enough to go on to acceptance.
                    audit.bmf = "noExteriorReturnContinuityToFirstHitEnvelope";
                    opening.bft = audit.bmf;
                    opening.bfs = false;
                    LogOneStepRecessedAcceptanceGate(log, side, audit, opening, false);
                    LogRecessedExteriorOpeningAudit(log, audit);
                    continue;
                }

                // Acceptance sets status e.c, clears the reason and the bfu and bfv flags, and
                // stores in E whether the opening started out fully hidden.
                opening.bfq = e.c;
                opening.bfs = true;
                opening.bft = null;
                opening.bfu = false;
                opening.bfv = false;
                opening.E = fullyHidden;

                // The accepted-id set is created on demand so the add below cannot fail.
                if (visibility.bgi == null)
                {
                    visibility.bgi = new HashSet<long>();
                }

                visibility.bgi.Add(opening.A);

                // The counter that matches the original status is decremented by one; the
                // greater-than-zero guards keep both counters from going negative.
                if (visibility.bgo > 0 && fullyHidden)
                {
                    visibility.bgo--;
                }

                if (visibility.bgn > 0 &&
                    string.Equals(
                        originalStatus,
                        e.a.ToString(),
                        StringComparison.Ordinal))
                {
                    visibility.bgn--;
                }

                audit.d = true;
                audit.E = true;
                audit.bmf = "";
                LogOneStepRecessedAcceptanceGate(log, side, audit, opening, true);
                LogRecessedExteriorOpeningAudit(log, audit);
            }

            // Runs once after every opening has been processed, so it checks the final state of
            // the whole visibility classification.
            EnforceFullyHiddenOneStepRecessMouthInvariant(visibility, log);
        }
    }
}
