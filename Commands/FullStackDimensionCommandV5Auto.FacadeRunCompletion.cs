/*
 * Checks whether the dimension chains placed on one façade side reach the façade extent bounds
 * extent.yc and extent.yd, and writes the findings to a StringBuilder as key=value blocks. It also
 * revises the opening visibility candidates for openings set back in a recess. The three Log
 * methods only read their inputs. Each one projects reference points onto an axis, takes the
 * minimum and maximum stations, and compares them with the extent using CompleteFacadeExtremeTolFt
 * or twice that value. ApplyRecessedExteriorOpeningExceptionsAuto changes the candidates in
 * visibility.wx, the set visibility.wy and the counters xe and xd, passing each candidate through
 * gates that stop at the first failure and record an audit line. After its loop it calls
 * EnforceFullyHiddenOneStepRecessMouthInvariant once over the whole classification.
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
        /// Writes two records for one side's opening chain. The run-completion record detects a
        /// chain that starts or ends at an opening instead of at the façade ends. The component
        /// record also fails when any edge has isIntermediateReference set. The edge list is read
        /// in the order given, so edges[0] and the last element are taken as the chain's ends.
        /// Nothing is written when log or extent is null.
        /// </summary>
        private static void LogOpeningChainFacadeRunCompletionAuto(
            string sideName,
            CompleteFacadeExtentResult extent,
            List<DimensionEdgeCandidateV5> edges,
            StringBuilder log)
        {
            if (log == null || extent == null) return;

            // NaN marks a value as not available. Every later use tests IsNaN and the log prints
            // "n/a", so a null or empty edge list produces zero offsets and zero missing lengths
            // instead of an exception.
            double firstOpeningStart = double.NaN;
            double lastOpeningEnd = double.NaN;
            double actualFirstRef = double.NaN;
            double actualLastRef = double.NaN;
            if (edges != null && edges.Count > 0)
            {
                // The end stations come from sj of the first and last list elements, not from a
                // minimum and maximum, so they are the chain's ends only if the list is already
                // ordered along the side.
                actualFirstRef = edges[0].sj;
                actualLastRef = edges[edges.Count - 1].sj;

                var acceptedTops = edges
                    .Where(ed => ed.acceptedAsOpening)
                    .ToList();
                if (acceptedTops.Count > 0)
                {
                    // Takes the smallest x among accepted edges whose opening has EdgeIndex 0, and
                    // falls back to the smallest x of all accepted edges. For example, accepted x
                    // values 3.0 (EdgeIndex 1), 5.0 (EdgeIndex 0) and 8.0 (EdgeIndex 0) give 5.0;
                    // with no EdgeIndex 0 edge the result is 3.0. The fallback Min is always
                    // evaluated, but acceptedTops is non-empty here, so it cannot throw.
                    firstOpeningStart = acceptedTops
                        .Where(ed => ed.opening != null && ed.opening.EdgeIndex == 0)
                        .Select(ed => ed.x)
                        .DefaultIfEmpty(acceptedTops.Min(ed => ed.x))
                        .Min();
                    // Mirrors the start search: takes the largest x among EdgeIndex 1 edges, or
                    // else the largest x of all accepted edges.
                    lastOpeningEnd = acceptedTops
                        .Where(ed => ed.opening != null && ed.opening.EdgeIndex == 1)
                        .Select(ed => ed.x)
                        .DefaultIfEmpty(acceptedTops.Max(ed => ed.x))
                        .Max();
                }
            }

            // The offsets are absolute distances, so an opening outside the extent still gives a
            // positive offset. They are only logged and do not affect the pass result.
            var startOffset = double.IsNaN(firstOpeningStart)
                ? 0.0
                : Math.Abs(firstOpeningStart - extent.yc);
            var endOffset = double.IsNaN(lastOpeningEnd)
                ? 0.0
                : Math.Abs(extent.yd - lastOpeningEnd);

            // True when the first reference lies within tolerance of the first opening's start but
            // more than tolerance away from extent.yc, meaning the chain begins at an opening. If
            // the opening start equals extent.yc exactly, the two conditions cannot both hold and
            // the flag stays false.
            bool stoppedAtFirstOpening = !double.IsNaN(actualFirstRef)
                && !double.IsNaN(firstOpeningStart)
                && Math.Abs(actualFirstRef - firstOpeningStart) <= CompleteFacadeExtremeTolFt
                && Math.Abs(actualFirstRef - extent.yc) > CompleteFacadeExtremeTolFt;
            bool stoppedAtLastOpening = !double.IsNaN(actualLastRef)
                && !double.IsNaN(lastOpeningEnd)
                && Math.Abs(actualLastRef - lastOpeningEnd) <= CompleteFacadeExtremeTolFt
                && Math.Abs(actualLastRef - extent.yd) > CompleteFacadeExtremeTolFt;

            // Missing lengths are signed gaps clamped at zero, so a reference past the extent
            // counts as 0. For example, with yc = 2.0, a first reference at 2.5 gives 0.5, and one
            // at 1.8 gives 0.
            var missingStart = Math.Max(0.0, double.IsNaN(actualFirstRef)
                ? 0.0 : actualFirstRef - extent.yc);
            var missingEnd = Math.Max(0.0, double.IsNaN(actualLastRef)
                ? 0.0 : extent.yd - actualLastRef);

            // Passing requires both stop flags to be false and both gaps to be within one
            // tolerance. With no edges every input is NaN-derived, the flags are false and the
            // gaps are 0, so this check passes; the component check below still fails because
            // startMatches needs a real station.
            bool passed = !stoppedAtFirstOpening
                && !stoppedAtLastOpening
                && missingStart <= CompleteFacadeExtremeTolFt
                && missingEnd <= CompleteFacadeExtremeTolFt;

            int acceptedOpeningCount = 0;
            int completePairCount = 0;
            int intermediateRefCount = 0;
            if (edges != null)
            {
                // Counts distinct opening ids among accepted edges, so the two edges of one
                // opening count once. completePairCount and intermediateRefCount count edges, not
                // openings, and include edges that were not accepted.
                acceptedOpeningCount = edges
                    .Where(ed => ed.acceptedAsOpening && ed.opening != null)
                    .Select(ed => ed.opening.id)
                    .Distinct()
                    .Count();
                completePairCount = edges.Count(ed => ed.opening != null && ed.opening.isComplete);
                intermediateRefCount = edges.Count(ed => ed.isIntermediateReference);
            }

            log.AppendLine();
            log.AppendLine("OPENING CHAIN FACADE RUN COMPLETION");
            log.AppendLine("-----------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("completeStartStationMm=" + FtToMm(extent.yc));
            log.AppendLine("actualFirstReferenceStationMm=" + (double.IsNaN(actualFirstRef) ? "n/a" : FtToMm(actualFirstRef).ToString()));
            log.AppendLine("firstOpeningStartStationMm=" + (double.IsNaN(firstOpeningStart) ? "n/a" : FtToMm(firstOpeningStart).ToString()));
            log.AppendLine("lastOpeningEndStationMm=" + (double.IsNaN(lastOpeningEnd) ? "n/a" : FtToMm(lastOpeningEnd).ToString()));
            log.AppendLine("completeEndStationMm=" + FtToMm(extent.yd));
            log.AppendLine("actualLastReferenceStationMm=" + (double.IsNaN(actualLastRef) ? "n/a" : FtToMm(actualLastRef).ToString()));
            log.AppendLine("startOffsetMm=" + FtToMm(startOffset));
            log.AppendLine("endOffsetMm=" + FtToMm(endOffset));
            log.AppendLine("stoppedAtFirstOpening=" + (stoppedAtFirstOpening ? "yes" : "no"));
            log.AppendLine("stoppedAtLastOpening=" + (stoppedAtLastOpening ? "yes" : "no"));
            log.AppendLine("missingStartLengthMm=" + FtToMm(missingStart));
            log.AppendLine("missingEndLengthMm=" + FtToMm(missingEnd));
            log.AppendLine("facadeRunCompletionPassed=" + (passed ? "yes" : "no"));
            // The stop at the last opening is reported first, then the stop at the first opening.
            // Any other failure, including a start gap, is reported with the end-length text.
            log.AppendLine("failureReason=" + (passed ? string.Empty
                : stoppedAtLastOpening ? "opening chain stops at last opening"
                : stoppedAtFirstOpening ? "opening chain starts at first opening"
                : "missing façade end length"));

            // Append the explicit TRUE FACADE component completion record.
            log.AppendLine();
            log.AppendLine("OPENING CHAIN TRUE FACADE COMPLETION");
            log.AppendLine("------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("componentStartStationMm=" + FtToMm(extent.yc));
            log.AppendLine("actualFirstReferenceStationMm=" + (double.IsNaN(actualFirstRef) ? "n/a" : FtToMm(actualFirstRef).ToString()));
            log.AppendLine("componentEndStationMm=" + FtToMm(extent.yd));
            log.AppendLine("actualLastReferenceStationMm=" + (double.IsNaN(actualLastRef) ? "n/a" : FtToMm(actualLastRef).ToString()));
            log.AppendLine("startControllingElementId=" + extent.yz);
            log.AppendLine("endControllingElementId=" + extent.za);
            // Unlike the run check, a NaN station makes the match false, so an empty chain fails
            // here.
            bool startMatches = !double.IsNaN(actualFirstRef)
                && Math.Abs(actualFirstRef - extent.yc) <= CompleteFacadeExtremeTolFt;
            bool endMatches = !double.IsNaN(actualLastRef)
                && Math.Abs(actualLastRef - extent.yd) <= CompleteFacadeExtremeTolFt;
            // Requires both ends to lie within one tolerance of the extent in either direction and
            // no intermediate references. The failure reason reports a start mismatch before an
            // end mismatch, and both before intermediate references.
            bool trueFacadeCompletionPassed = startMatches && endMatches
                && intermediateRefCount == 0;
            log.AppendLine("startMatchesComponent=" + (startMatches ? "yes" : "no"));
            log.AppendLine("endMatchesComponent=" + (endMatches ? "yes" : "no"));
            log.AppendLine("acceptedOpeningCount=" + acceptedOpeningCount);
            log.AppendLine("completeOpeningPairCount=" + completePairCount);
            log.AppendLine("intermediateNonOpeningReferenceCount=" + intermediateRefCount);
            log.AppendLine("completionPassed=" + (trueFacadeCompletionPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (trueFacadeCompletionPassed ? string.Empty
                : !startMatches ? "first reference does not match component start"
                : !endMatches ? "last reference does not match component end"
                : "intermediate non-opening references present"));
        }

        /// <summary>
        /// Audits the wall chain dimension recorded on sideResult. It reads the Dimension back from
        /// the document, projects its references onto extent.yb, and compares the resulting span
        /// and the referenced element ids with the extent's wall lists. extent.yi is read without a
        /// null check, so it must be set.
        /// </summary>
        private static void LogWallChainFacadeRunCompletionAuto(
            Document doc,
            string sideName,
            CompleteFacadeExtentResult extent,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            StringBuilder log)
        {
            if (log == null || extent == null) return;

            double actualStartStation = double.NaN;
            double actualEndStation = double.NaN;
            var wallIds = new HashSet<long>();
            int actualReferenceCount = 0;

            // The dimension is inspected only when the side result holds a valid id and extent.yb
            // is present. Otherwise the stations stay NaN and wallIds stays empty.
            if (doc != null && sideResult != null
                && sideResult.WallChainDimensionId != null
                && sideResult.WallChainDimensionId != ElementId.InvalidElementId
                && extent.yb != null)
            {
                var dim = doc.GetElement(sideResult.WallChainDimensionId) as Dimension;
                if (dim != null && dim.References != null)
                {
                    // Counts every reference, including those later skipped because they have no
                    // station point.
                    actualReferenceCount = dim.References.Size;
                    double min = double.MaxValue;
                    double max = double.MinValue;
                    foreach (Reference r in dim.References)
                    {
                        if (r == null) continue;
                        // Records the element id of each reference before the station lookup, so
                        // references without a station point still count as covered.
                        if (r.ElementId != null)
                            wallIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId));
                        XYZ p;
                        if (!TryGetReferenceStationPointAuto(doc, r, out p) || p == null) continue;
                        // The flattened point's dot product with extent.yb gives its station. The
                        // minimum and maximum over all references become the chain's start and
                        // end.
                        var s = Flatten(p).DotProduct(extent.yb);
                        if (s < min) min = s;
                        if (s > max) max = s;
                    }
                    // min keeps double.MaxValue only when no reference produced a point, which
                    // leaves both stations NaN.
                    if (min != double.MaxValue)
                    {
                        actualStartStation = min;
                        actualEndStation = max;
                    }
                }
            }

            // Walls in the complete façade that are not referenced by the wall chain.
            var missingStartWalls = extent.yi
                .Where(w => !wallIds.Contains(w))
                .ToList();
            // Also removes ids listed in extent.yj, so the log lists ids that are in yi but
            // neither referenced nor in yj, taken from the whole of yi regardless of position.
            missingStartWalls = missingStartWalls
                .Where(w => !extent.yj.Contains(w))
                .ToList();

            // A NaN station gives a zero missing length, and the pass result then depends on
            // WallChainCreated alone.
            double missingStartLength = double.IsNaN(actualStartStation)
                ? 0.0 : Math.Max(0.0, actualStartStation - extent.yc);
            double missingEndLength = double.IsNaN(actualEndStation)
                ? 0.0 : Math.Max(0.0, extent.yd - actualEndStation);

            // The wall chain is allowed twice the tolerance at each end. For example, with
            // tolerance T, a chain ending 1.5T short of yd passes here.
            bool passed = sideResult != null && sideResult.WallChainCreated
                && missingStartLength <= CompleteFacadeExtremeTolFt * 2.0
                && missingEndLength <= CompleteFacadeExtremeTolFt * 2.0;

            // When extent.yy is true, the end tolerance drops back to one T, so the 1.5T example
            // above fails.
            if (passed && extent.yy && missingEndLength > CompleteFacadeExtremeTolFt)
                passed = false;

            log.AppendLine();
            log.AppendLine("WALL CHAIN FACADE RUN COMPLETION");
            log.AppendLine("--------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("completeStartStationMm=" + FtToMm(extent.yc));
            log.AppendLine("actualFirstReferenceStationMm=" + (double.IsNaN(actualStartStation) ? "n/a" : FtToMm(actualStartStation).ToString()));
            log.AppendLine("completeEndStationMm=" + FtToMm(extent.yd));
            log.AppendLine("actualLastReferenceStationMm=" + (double.IsNaN(actualEndStation) ? "n/a" : FtToMm(actualEndStation).ToString()));
            log.AppendLine("completeFacadeWallCount=" + extent.yi.Count);
            log.AppendLine("wallChainSourceWallCount=" + wallIds.Count);
            log.AppendLine("missingFacadeWallIds=" + string.Join(",", missingStartWalls));
            log.AppendLine("missingStartLengthMm=" + FtToMm(missingStartLength));
            log.AppendLine("missingEndLengthMm=" + FtToMm(missingEndLength));
            log.AppendLine("facadeRunCompletionPassed=" + (passed ? "yes" : "no"));
            // The end-gap text appears whenever the end gap exceeds one tolerance, even if the
            // failure came from the start gap or from WallChainCreated.
            log.AppendLine("failureReason=" + (passed ? string.Empty : (missingEndLength > CompleteFacadeExtremeTolFt ? "wall chain ends before complete façade end" : "wall chain incomplete")));
            log.AppendLine("actualReferenceCount=" + actualReferenceCount);
            log.AppendLine("note=parity with truncated reconstruction is not success");
        }

        /// <summary>
        /// Audits any dimension against the extent along the stationAxis supplied by the caller,
        /// allowing twice the tolerance at both ends. It uses absolute differences, so a dimension
        /// that runs past the extent fails just as one that falls short does. It does not look at
        /// element ids.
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
            if (log == null || extent == null) return;

            double actualStart = double.NaN;
            double actualEnd = double.NaN;
            int actualReferenceCount = 0;
            if (doc != null && dimensionId != null
                && dimensionId != ElementId.InvalidElementId
                && stationAxis != null)
            {
                var dim = doc.GetElement(dimensionId) as Dimension;
                if (dim != null && dim.References != null)
                {
                    actualReferenceCount = dim.References.Size;
                    double min = double.MaxValue;
                    double max = double.MinValue;
                    foreach (Reference r in dim.References)
                    {
                        if (r == null) continue;
                        XYZ p;
                        if (!TryGetReferenceStationPointAuto(doc, r, out p) || p == null) continue;
                        var s = Flatten(p).DotProduct(stationAxis);
                        if (s < min) min = s;
                        if (s > max) max = s;
                    }
                    // If no reference yields a point, both stations stay NaN, both matches are
                    // false and the audit fails.
                    if (min != double.MaxValue)
                    {
                        actualStart = min;
                        actualEnd = max;
                    }
                }
            }

            bool startMatches = !double.IsNaN(actualStart)
                && Math.Abs(actualStart - extent.yc) <= CompleteFacadeExtremeTolFt * 2.0;
            bool endMatches = !double.IsNaN(actualEnd)
                && Math.Abs(actualEnd - extent.yd) <= CompleteFacadeExtremeTolFt * 2.0;
            bool passed = startMatches && endMatches;

            log.AppendLine();
            log.AppendLine("ACTUAL COMPLETE FACADE DIMENSION AUDIT");
            log.AppendLine("--------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("dimensionRole=" + (dimensionRole ?? string.Empty));
            // A null id is logged as "0"; any other id, including an invalid one, goes through the
            // compatibility helper.
            log.AppendLine("dimensionId=" + (dimensionId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dimensionId).ToString() : "0"));
            log.AppendLine("plannedStartStationMm=" + FtToMm(extent.yc));
            log.AppendLine("actualStartStationMm=" + (double.IsNaN(actualStart) ? "n/a" : FtToMm(actualStart).ToString()));
            log.AppendLine("plannedEndStationMm=" + FtToMm(extent.yd));
            log.AppendLine("actualEndStationMm=" + (double.IsNaN(actualEnd) ? "n/a" : FtToMm(actualEnd).ToString()));
            log.AppendLine("startMatchesCompleteFacade=" + (startMatches ? "yes" : "no"));
            log.AppendLine("endMatchesCompleteFacade=" + (endMatches ? "yes" : "no"));
            log.AppendLine("actualReferenceCount=" + actualReferenceCount);
            log.AppendLine("facadeRunCompletionPassed=" + (passed ? "yes" : "no"));
            // When both ends fail, the end mismatch is reported in preference to the start
            // mismatch.
            log.AppendLine("failureReason=" + (passed ? string.Empty : (!endMatches ? "actual end does not match complete façade end" : "actual start does not match complete façade start")));
        }

        /// <summary>
        /// Re-examines opening candidates in state j.B or j.a and promotes qualifying ones to state
        /// j.c with wi set. A candidate qualifies when its host wall lies a bounded depth inward of
        /// the first-hit exterior envelope and returns to that envelope. Each candidate stops at
        /// the first unmet gate and writes an audit record. Only accepted candidates are added to
        /// visibility.wy and decrement xe or xd.
        /// </summary>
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
            // Returns without logging and without enforcing the invariant when there are no
            // candidates or a required input is null.
            if (doc == null || plan == null || side == null
                || stationAxis == null || outwardDirection == null
                || visibility == null || visibility.wx == null || visibility.wx.Count == 0)
                return;

            // Collects the plan's straight walls itself when the caller passes none.
            var lookup = BuildFacadeWallLookup(
                allStraightWalls ?? CollectStraightWallsAuto(doc, plan), stationAxis, outwardDirection);

            double firstHitExteriorDepth;
            var firstHitWallIds = new HashSet<long>();
            // firstHitExteriorDepth is the depth from which each host's C value is subtracted in
            // step 3. firstHitWallIds is merged into the extent wall set below.
            ComputeFirstHitExteriorEnvelopeAuto(
                visibility, lookup, outwardDirection, out firstHitExteriorDepth, out firstHitWallIds);

            double extentStartSt;
            double extentEndSt;
            // These stations bound the opening span check in step 4.
            ResolveFacadeExtentStationsAuto(visibility, completeFacadeExtent,
                out extentStartSt, out extentEndSt);

            // Builds the union of extent.c, yi, yj and the first-hit walls for the return-topology
            // evaluation; each source may be null.
            var completeExtentWallIds = new HashSet<long>();
            if (completeFacadeExtent != null && completeFacadeExtent.c != null)
                foreach (var wid in completeFacadeExtent.c) completeExtentWallIds.Add(wid);
            if (completeFacadeExtent != null && completeFacadeExtent.yi != null)
                foreach (var wid in completeFacadeExtent.yi) completeExtentWallIds.Add(wid);
            if (completeFacadeExtent != null && completeFacadeExtent.yj != null)
                foreach (var wid in completeFacadeExtent.yj) completeExtentWallIds.Add(wid);
            foreach (var wid in firstHitWallIds) completeExtentWallIds.Add(wid);

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("RECESSED EXTERIOR OPENING PASS");
                log.AppendLine("------------------------------");
                log.AppendLine("side=" + side.A);
                log.AppendLine("firstHitExteriorDepthMm=" + FtToMm(firstHitExteriorDepth));
                log.AppendLine("firstHitWallIds=" + string.Join(",", firstHitWallIds));
                log.AppendLine("extentStartMm=" + FtToMm(extentStartSt));
                log.AppendLine("extentEndMm=" + FtToMm(extentEndSt));
            }

            for (int ci = 0; ci < visibility.wx.Count; ci++)
            {
                var candidate = visibility.wx[ci];
                if (candidate == null) continue;

            // Both values are captured before any gate changes the candidate, so later comparisons
            // use the state at loop entry.
            bool wasAlreadyHidden = candidate.wi;
            string originalState = candidate.wg.ToString();

            // B starts at 0.0 and receives the host station only after the host passes step 2.
            var auditRecord = new RecessedExteriorOpeningAudit
            {
                    A = side.A ?? "",
                    zd = candidate.A,
                    a = candidate.wd ?? "",
                    ze = candidate.a,
                    zf = FtToMm(candidate.we),
                    zg = FtToMm(candidate.wf),
                    B = 0.0,
                    b = FtToMm(firstHitExteriorDepth),
                    zo = originalState
                };

            // An already accepted candidate that is neither hidden nor partial is only audited.
            if (wasAlreadyHidden && candidate.wg != j.B && candidate.wg != j.a)
            {
                auditRecord.d = false;
                auditRecord.E = true;
                auditRecord.zq = "alreadyAccepted";
                LogRecessedExteriorOpeningAudit(log, auditRecord);
                continue;
            }

            // 1) Candidate visibility check.
            if (candidate.wg != j.B && candidate.wg != j.a)
            {
                // Reached only when wi is false, so the audit's E records false.
                auditRecord.d = false;
                auditRecord.E = candidate.wi;
                auditRecord.zq = "visibilityNotHiddenOrPartial";
                LogRecessedExteriorOpeningAudit(log, auditRecord);
                continue;
            }

            // 2) Find the candidate's own host wall; it must be parallel.
            WallExteriorEdgeLookupItem bestHost = lookup.FirstOrDefault(w => w.WallId == candidate.a);
            // The host is looked up by WallId equal to candidate.a and must have qf set. zh
            // records the same test for the audit.
            if (bestHost == null || !bestHost.qf)
            {
                auditRecord.zh = bestHost != null && bestHost.qf;
                auditRecord.D = false;
                auditRecord.zp = "hostMissingOrNotParallel";
                auditRecord.zq = auditRecord.zp;
                LogRecessedExteriorOpeningAudit(log, auditRecord);
                continue;
            }

            auditRecord.zh = true;
            // bestHost.C is kept in the same units as firstHitExteriorDepth for the subtraction
            // and is converted with FtToMm only for the audit.
            double hostStationMm = bestHost.C;
            auditRecord.B = FtToMm(hostStationMm);

            // 3) Recess geometry: candidate must be inward of the complete exterior
            // first-hit depth, and within one step.
            double recessDepth = firstHitExteriorDepth - hostStationMm;
            // recessDepth is positive when the host lies inward of the first-hit depth. For
            // example, a first-hit depth of 12.0 and a host C of 11.4 give 0.6, which passes this
            // step only if MinRecessDepthFt ≤ 0.6 ≤ MaxRecessDepthFt.
            auditRecord.C = FtToMm(recessDepth);

            // Rejects any depth below the minimum, including zero and negative depths where the
            // host is at or outside the envelope.
            if (recessDepth < MinRecessDepthFt)
            {
                auditRecord.D = false;
                auditRecord.zp = "notInwardOfFirstHit (recessDepthMm=" + FtToMm(recessDepth) + ")";
                auditRecord.zq = auditRecord.zp;
                LogRecessedExteriorOpeningAudit(log, auditRecord);
                continue;
            }
            if (recessDepth > MaxRecessDepthFt)
            {
                auditRecord.D = false;
                auditRecord.zp = "recessDeeperThanOneStep (recessDepthMm=" + FtToMm(recessDepth) + ")";
                auditRecord.zq = auditRecord.zp;
                LogRecessedExteriorOpeningAudit(log, auditRecord);
                continue;
            }

            auditRecord.D = true;
            auditRecord.zp = "inwardOfFirstHitWithinOneStep";

            // 4) The opening span must lie within the complete façade extent.
            var openingSpanWithinExtent = Math.Min(candidate.we, candidate.wf)
                >= extentStartSt - RecessReturnConnectTolFt
                && Math.Max(candidate.we, candidate.wf)
                <= extentEndSt + RecessReturnConnectTolFt;
            // Min and Max make the test independent of the order of we and wf. Each end may extend
            // past the extent by up to RecessReturnConnectTolFt.
            auditRecord.zi = openingSpanWithinExtent;
            if (!openingSpanWithinExtent)
            {
                auditRecord.zq = "openingSpanOutsideCompleteFacadeExtent";
                LogRecessedExteriorOpeningAudit(log, auditRecord);
                continue;
            }

            // 5) Return topology from the recess back to the first-hit envelope.
            List<long> prefixWallIds;
            bool nearCorner, yPositionallyCorroborated, occluderIsFirstHitEdge;
            // Returns the walls leading from the host back toward the first-hit envelope, plus
            // three flags. candidate.wh is passed in as the occluding-line ids.
            EvaluateRecessReturnTopologyAuto(bestHost, lookup, firstHitWallIds,
                firstHitExteriorDepth, completeExtentWallIds,
                candidate.wh, out prefixWallIds, out nearCorner, out yPositionallyCorroborated, out occluderIsFirstHitEdge);
            auditRecord.zj = string.Join(",", prefixWallIds);
            auditRecord.zk = nearCorner;
            auditRecord.zl = yPositionallyCorroborated;
            auditRecord.zn = occluderIsFirstHitEdge;
            // A mouth needs at least one prefix wall and nearCorner to be true; positional
            // corroboration alone does not create one.
            bool hasRecessMouth = prefixWallIds != null && prefixWallIds.Count > 0 && nearCorner;
            auditRecord.c = hasRecessMouth;
            auditRecord.zm = candidate.wh != null ? string.Join(",", candidate.wh) : "";
            // The diagnostic fields are written before the remaining gates, so candidates rejected
            // after this point still carry them. E is reset to false here and set again only on
            // acceptance.
            candidate.wo = originalState ?? "";
            candidate.wp = auditRecord.zp ?? "";
            candidate.wq = prefixWallIds != null ? prefixWallIds.ToList() : new List<long>();
            candidate.wr = nearCorner;
            candidate.ws = yPositionallyCorroborated;
            candidate.wt = occluderIsFirstHitEdge;
            candidate.wu = hasRecessMouth;
            candidate.E = false;

            // 6) The occluding lines must be the first-hit exterior edge.
            if (!occluderIsFirstHitEdge && candidate.wh != null && candidate.wh.Count > 0)
            {
                // The occluder test applies only when the candidate has occluding lines; when wh
                // is null or empty this gate is skipped. A rejection here leaves wg and wi
                // unchanged.
                auditRecord.zq = "occluderNotFirstHitExteriorEdge";
                LogOneStepRecessedAcceptanceGate(log, side, auditRecord, candidate, false);
                LogRecessedExteriorOpeningAudit(log, auditRecord);
                continue;
            }

            // The comparison is done on strings because originalState was captured as text before
            // any change.
            bool wasFullyHidden = string.Equals(originalState, j.B.ToString(), StringComparison.Ordinal);

            // A fully hidden candidate needs an exterior recess mouth.
            if (wasFullyHidden && !hasRecessMouth)
            {
                // This rejection resets wi to false, forces wg back to j.B and removes the id from
                // visibility.wy, which undoes any earlier inclusion.
                auditRecord.zq = "fullyHiddenWithoutExteriorRecessMouth";
                candidate.wj = auditRecord.zq;
                candidate.wi = false;
                candidate.wg = j.B;
                if (visibility.wy != null) visibility.wy.Remove(candidate.A);
                LogOneStepRecessedAcceptanceGate(log, side, auditRecord, candidate, false);
                LogRecessedExteriorOpeningAudit(log, auditRecord);
                continue;
            }

            // Fully hidden candidates need positional corroboration, while for j.a candidates
            // nearCorner alone is enough. For example, with nearCorner true and corroboration
            // false, a j.a candidate passes and a j.B candidate fails.
            bool returnsToFirstHitEnvelope = wasFullyHidden
                ? yPositionallyCorroborated
                : nearCorner || yPositionallyCorroborated;
            if (!returnsToFirstHitEnvelope)
            {
                auditRecord.zq = "noExteriorReturnContinuityToFirstHitEnvelope";
                candidate.wj = auditRecord.zq;
                // This rejection clears wi but leaves wg and visibility.wy as they were.
                candidate.wi = false;
                LogOneStepRecessedAcceptanceGate(log, side, auditRecord, candidate, false);
                LogRecessedExteriorOpeningAudit(log, auditRecord);
                continue;
            }

            // 7) Accept: mark as recessed and keep it visible for normal opening
            // dimension generation.
            candidate.wg = j.c;
            // E is set to whether the accepted candidate started in state j.B.
            candidate.wi = true;
            candidate.wj = null;
            candidate.wk = false;
            candidate.wl = false;
            candidate.E = wasFullyHidden;

            // Creates the set on first use; adding an id that is already present has no effect.
            if (visibility.wy == null) visibility.wy = new HashSet<long>();
            visibility.wy.Add(candidate.A);

            // An accepted candidate leaves its original count: xe drops for j.B origins and xd
            // drops for j.a origins. Both stop at zero rather than going negative.
            if (visibility.xe > 0)
            {
                if (String.Equals(originalState, j.B.ToString(), StringComparison.Ordinal))
                    visibility.xe--;
            }
            if (visibility.xd > 0)
            {
                if (String.Equals(originalState, j.a.ToString(), StringComparison.Ordinal))
                    visibility.xd--;
            }
            auditRecord.d = true;
            auditRecord.E = true;
            auditRecord.zq = "";

            // On acceptance, the gate line is logged with true, followed by the audit record.
            LogOneStepRecessedAcceptanceGate(log, side, auditRecord, candidate, true);
            LogRecessedExteriorOpeningAudit(log, auditRecord);
            }

            // Runs once after every candidate has been processed, so it sees the final states from
            // this pass.
            EnforceFullyHiddenOneStepRecessMouthInvariant(visibility, log);
        }
    }
}
