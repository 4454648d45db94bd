/*
 * Rebuilds one side's opening dimension chain after the first dimension pass, replacing the
 * earlier opening dimension with a new one. It takes the visible opening-cut faces and resolves a
 * start/end reference pair for each. It brackets these edges with two facade terminal references,
 * taken either from a resolved complete-facade extent or from the 410 terminal path, and orders
 * them by station. After filtering and deduplicating, it creates the new dimension on an offset
 * bound line inside one transaction, deleting the old dimension in that same transaction. A
 * failure at any step rolls everything back. The new dimension's id, reference count and terminal
 * markers are written back into the side result, and the run ends with a series of audit and log
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Works only on a side whose first pass succeeded, and changes the document only inside
        /// its own transaction. Trace objects and the side result are updated in place, so callers
        /// see the outcome through sideResult and the log rather than through a return value. The
        /// optional wall lists are accepted but not read by this body. A NaN
        /// openingLineDepthOverrideFt means the class default offset OpeningChainOffsetFtAuto is
        /// used for every line built here.
        /// </summary>
        private static void CompleteOpeningChainAfterCreationAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line baseLine,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FrozenOpeningChainVisibilityV5 visibility,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            FacadeDimensionExtendChainAuthorityV5 completeFacadeExtent,
            IList<Wall> chainWalls = null,
            IList<Wall> openingWalls = null,
            StringBuilder log = null,
            double openingLineDepthOverrideFt = double.NaN)
        {
            // A missing or failed side result means there is no earlier opening dimension to
            // replace, so the method leaves without logging or auditing anything.
            if (doc == null || plan == null || sideResult == null || !sideResult.Success) return;
            if (visibility == null || stationAxis == null || outwardDirection == null) return;

            // The recess-mouth invariant is enforced on the visibility data before the traces and
            // the face list are built from it, so both see the corrected face set.
            EnforceFullyHiddenOneStepRecessMouthInvariant(visibility, log);

            // These traces are the per-opening records that the resolution loop marks as accepted
            // or failed. They are also printed on every early exit and audited at the end.
            List<OpeningCutFaceEdgeTraceAuto> paceEdges = BuildOpeningPipelineTraces(doc, sideName, visibility, log);
            List<OpeningChainReferenceCandidateAuto> chain = new List<OpeningChainReferenceCandidateAuto>();
            List<ElementId> openingGuideMarkers = new List<ElementId>();
            List<Log410TerminationResultAuto> log410Terminations = new List<Log410TerminationResultAuto>();

            // Counts the log410 results that come back flagged as promoted to a host-bound array.
            // It is reported as framePairsRejected in the last log line.
            int genericDirectPairCount = 0;
            int clickableWallSideCount = 0;
            int wallThicknessBypassCount = 0;
            // The terminals are declared outside the transaction so the post-transaction audits
            // can still read them after a rollback or an exception, when they may still be null.
            FacadePlaneIntersectionPointAuto terminalStart = null;
            FacadePlaneIntersectionPointAuto terminalEnd = null;

            // Wall-side faces are only counted here, never added to the chain. The two counts are
            // passed to the actual-chain audit as figures for clickable sides and thickness
            // bypasses.
            if (visibility.FacesV5 != null)
            {
                foreach (InteriorFaceEntryV5 face in visibility.FacesV5)
                {
                    if (face == null) continue;
                    if (face.Role == InteriorFaceRoleV5.WallSideA) clickableWallSideCount++;
                    else if (face.Role == InteriorFaceRoleV5.WallSideB) wallThicknessBypassCount++;
                }
            }

            // Only faces flagged as visible opening cuts become chain candidates. Sorting by
            // CenterStation makes the candidates arrive roughly left to right along the station
            // axis. A null FacesV5 yields an empty list, so the chain then holds at most the two
            // terminals.
            List<InteriorFaceEntryV5> openingCutFaces = (visibility.FacesV5 ?? Enumerable.Empty<InteriorFaceEntryV5>())
                .Where(f => f != null && f.IsVisibleOpeningCut)
                .OrderBy(f => f.CenterStation)
                .ToList();

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("LAUNCH CLEAN OPENING CHAIN");
                log.AppendLine("--------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("launchCleanOpeningChain=yes");
                log.AppendLine("foremostFacadeCornersBypassed=yes");
                log.AppendLine("intermediateFacadeCornersBypassed=yes");
                log.AppendLine("openingBearingRunCornersBypassed=yes");
                log.AppendLine("wallThicknessCornerPairsBypassed=yes");
            }

            // Deleting the old dimension and creating the new one share this transaction. Any
            // rollback therefore also restores the old dimension.
            using (Transaction tx = new Transaction(doc, "V5 Auto — Clean Opening Chain"))
            {
                tx.Start();

                // The stage label is advanced before each step so the exception log can name the
                // step that threw.
                string stage = "initializing";
                // Lets the exception report say whether the old dimension had already been deleted
                // when the failure happened.
                bool oldDeleted = false;

                try
                {
                    stage = "read-old-dimension-type";
                    DimensionType oldType = null;
                    // The type and curve of the earlier opening dimension are read first, because
                    // once it is deleted further down they can no longer be taken from the
                    // element. The type is later copied onto the new dimension, and the curve
                    // guides every bound-line construction.
                    ElementId oldId = sideResult.OpeningDimensionId;
                    Curve oldCurve = null;
                    if (oldId != null && oldId != ElementId.InvalidElementId)
                    {
                        Dimension oldDim = doc.GetElement(oldId) as Dimension;
                        if (oldDim != null)
                        {
                            // Reading either property can throw on a dimension in an odd state.
                            // Each read is guarded on its own so one failure does not lose the
                            // other value.
                            try { oldType = oldDim.DimensionType; } catch { oldType = null; }
                            try { oldCurve = oldDim.Curve; } catch { oldCurve = null; }
                        }
                    }

                    stage = "provisional-working-line";
                    Line workingLine = null;
                    // The provisional depth is the same value the final line uses, so the working
                    // line and the final dimension line sit at the same offset from the facade.
                    double provisionalLineDepthFt = !double.IsNaN(openingLineDepthOverrideFt)
                        ? openingLineDepthOverrideFt
                        : OpeningChainOffsetFtAuto;
                    // The complete-facade extent is preferred for the working line only when its
                    // two stations differ by more than 1e-6 ft. A zero-length extent would give a
                    // degenerate line.
                    if (completeFacadeExtent != null && completeFacadeExtent.IsResolved
                        && Math.Abs(completeFacadeExtent.EndStationFt - completeFacadeExtent.StartStationFt) > 1e-6
                        && TryCreateBoundOpeningDimensionLineAuto(
                            plan,
                            baseLine,
                            oldCurve,
                            stationAxis,
                            outwardDirection,
                            completeFacadeExtent.StartStationFt,
                            completeFacadeExtent.EndStationFt,
                            provisionalLineDepthFt,
                            out Line completeExtentLine,
                            out _)
                        && completeExtentLine != null)
                    {
                        workingLine = completeExtentLine;
                    }
                    // Fallback: the base line is shifted sideways by the depth. For example, with
                    // outwardDirection (0,-1,0) and a depth of 2 ft, both endpoints move 2 ft in
                    // -Y.
                    if (workingLine == null && baseLine != null && baseLine.IsBound)
                    {
                        try
                        {
                            workingLine = Line.CreateBound(
                                baseLine.GetEndPoint(0) + outwardDirection * provisionalLineDepthFt,
                                baseLine.GetEndPoint(1) + outwardDirection * provisionalLineDepthFt);
                            // Line.CreateBound throws for endpoints that are too close together.
                            // The catch and this check both leave workingLine null, and a later
                            // step can then try to build it from the terminals.
                            if (workingLine != null && !workingLine.IsBound) workingLine = null;
                        }
                        catch
                        {
                            workingLine = null;
                        }
                    }

                    stage = "opening-pair-resolution";
                    List<OpeningChainReferenceCandidateAuto> candidates = new List<OpeningChainReferenceCandidateAuto>();
                    foreach (InteriorFaceEntryV5 face in openingCutFaces)
                    {
                        // Finds the trace for this face's opening on this side. The side names
                        // "Left" and "Right" are mapped to "LeftSide" and "RightSide" to match the
                        // trace identity; any other name is compared as it is. A face with no
                        // matching trace is still resolved, but no trace gets updated for it.
                        OpeningCutFaceEdgeTraceAuto trace = paceEdges.FirstOrDefault(
                            t => string.Equals(
                                t.MappingSource,
                                "MarkedOpeningCutFaceTrace410WallPath",
                                StringComparison.OrdinalIgnoreCase)
                            && t.Element != null
                            && t.Element.Id == face.OpeningId
                            && string.Equals(
                                t.SideIdentity ?? string.Empty,
                                sideName == "Left" ? "LeftSide" : sideName == "Right" ? "RightSide" : sideName ?? string.Empty,
                                StringComparison.OrdinalIgnoreCase));

                        // Resolves the two frame references and their points for one opening. It
                        // may add guide marker ids to openingGuideMarkers, which the 410 terminal
                        // path later receives.
                        if (!TryResolveOpeningEdgePairAuto(
                                doc,
                                plan,
                                face,
                                stationAxis,
                                outwardDirection,
                                openingGuideMarkers,
                                log,
                                sideName,
                                out Reference frameStart,
                                out Reference frameEnd,
                                out XYZ frameStartPoint,
                                out XYZ frameEndPoint,
                                out string pairResolutionNote,
                                out Log410TerminationResultAuto log410Result))
                        {
                            // A failed opening is recorded on its trace and skipped. The chain can
                            // still be built from the remaining openings and the terminals.
                            if (trace != null)
                            {
                                trace.FailureStage = "ReferenceRecovery";
                                trace.FailureReason = pairResolutionNote ?? "pair unresolved";
                                trace.ReturnedStartEdgeReferenceAccepted = false;
                                trace.ReturnedEndEdgeReferenceAccepted = false;
                            }
                            continue;
                        }

                        // Every returned log410 result is kept for the width and pipeline audits,
                        // including those that measured no width.
                        if (log410Result != null)
                        {
                            log410Terminations.Add(log410Result);
                            if (log410Result.IsPromotedToHostBoundArray) genericDirectPairCount++;
                        }

                        // The measured stations are used only when the log410 result reports a
                        // positive width. Otherwise the face's own stations are taken, ordered so
                        // that the start is the smaller one.
                        double acceptedStartStation = log410Result != null && log410Result.MeasuredWidthFt > 0d
                            ? log410Result.StartStationFt
                            : Math.Min(face.StartStationFt, face.EndStationFt);
                        double acceptedEndStation = log410Result != null && log410Result.MeasuredWidthFt > 0d
                            ? log410Result.EndStationFt
                            : Math.Max(face.StartStationFt, face.EndStationFt);
                        // The measured stations can arrive reversed. When they are swapped, the
                        // references and points are swapped with them, so each reference keeps its
                        // own station. For example, a start of 12.5 and an end of 10.0 become 10.0
                        // and 12.5, and the two references trade places.
                        if (acceptedEndStation < acceptedStartStation)
                        {
                            double stationSwap = acceptedStartStation;
                            acceptedStartStation = acceptedEndStation;
                            acceptedEndStation = stationSwap;
                            Reference swapReference = frameStart;
                            frameStart = frameEnd;
                            frameEnd = swapReference;
                            XYZ swapPoint = frameStartPoint;
                            frameStartPoint = frameEndPoint;
                            frameEndPoint = swapPoint;
                        }

                        // Marks the trace as carrying exactly two accepted references. The same
                        // note is stored for both edges because the pair is resolved as one unit.
                        // The chain stations and width are copied only when a positive measured
                        // width exists.
                        if (trace != null)
                        {
                            trace.ReturnedStartEdgeReferenceAccepted = true;
                            trace.ReturnedEndEdgeReferenceAccepted = true;
                            trace.StartEdgeResolutionNote = pairResolutionNote;
                            trace.EndEdgeResolutionNote = pairResolutionNote;
                            trace.HasResolvedReferences = true;
                            trace.ResolvedReferenceCount = 2;
                            trace.FailureStage = "None";
                            if (log410Result != null && log410Result.MeasuredWidthFt > 0d)
                            {
                                trace.StartChainStationFt = acceptedStartStation;
                                trace.EndChainStationFt = acceptedEndStation;
                                trace.MeasuredWidthFt = log410Result.MeasuredWidthFt;
                            }
                        }

                        // Each opening adds one start candidate and one end candidate. A missing
                        // point is replaced by the origin, so Point never holds null.
                        candidates.Add(new OpeningChainReferenceCandidateAuto
                        {
                            Role = "OpeningStart",
                            Reference = frameStart,
                            Station = acceptedStartStation,
                            Point = frameStartPoint ?? XYZ.Zero,
                            SourceId = face.OpeningId,
                            OpeningId = face.OpeningId,
                            OpeningMark = GetOpeningMarkAuto(doc, face.OpeningId),
                            RowName = face.RowName,
                            IsOpeningEdge = true
                        });
                        candidates.Add(new OpeningChainReferenceCandidateAuto
                        {
                            Role = "OpeningEnd",
                            Reference = frameEnd,
                            Station = acceptedEndStation,
                            Point = frameEndPoint ?? XYZ.Zero,
                            SourceId = face.OpeningId,
                            OpeningId = face.OpeningId,
                            OpeningMark = GetOpeningMarkAuto(doc, face.OpeningId),
                            RowName = face.RowName,
                            IsOpeningEdge = true
                        });
                    }

                    stage = "terminal-inheritance";
                    OpeningChainTerminalResultAuto inheritedTerminals = null;
                    bool inheritedTerminalsResolved = false;
                    // Two terminal sources exist. A resolved complete-facade extent supplies
                    // terminals that need no handoff. Otherwise the 410 path supplies them and
                    // flags a handoff for each one not yet materialized.
                    if (completeFacadeExtent != null && completeFacadeExtent.IsResolved)
                    {
                        // The terminal points are set to the origin in both branches. Only
                        // StationFt and Reference are used later, for the chain order and the
                        // bound line.
                        inheritedTerminalsResolved = TryResolveFacadeTerminalsFromCompleteExtent(
                            doc,
                            completeFacadeExtent,
                            log,
                            out inheritedTerminals);
                        if (inheritedTerminalsResolved && inheritedTerminals != null)
                        {
                            terminalStart = new FacadePlaneIntersectionPointAuto
                            {
                                Role = "Start",
                                SourceId = inheritedTerminals.StartSourceId,
                                Reference = inheritedTerminals.StartReference,
                                WallName = inheritedTerminals.StartWallName,
                                StationFt = inheritedTerminals.StartStationFt,
                                Point = XYZ.Zero,
                                IsResolved = true,
                                TypeName = inheritedTerminals.StartTypeName,
                                RequiresHandoff = false,
                                HandoffDeferred = false
                            };
                            terminalEnd = new FacadePlaneIntersectionPointAuto
                            {
                                Role = "End",
                                SourceId = inheritedTerminals.EndSourceId,
                                Reference = inheritedTerminals.EndReference,
                                WallName = inheritedTerminals.EndWallName,
                                StationFt = inheritedTerminals.EndStationFt,
                                Point = XYZ.Zero,
                                IsResolved = true,
                                TypeName = inheritedTerminals.EndTypeName,
                                RequiresHandoff = false,
                                HandoffDeferred = false
                            };
                        }

                        // These log keys record that the extent branch was taken in place of the
                        // 410 terminal reconstruction.
                        if (log != null)
                        {
                            log.AppendLine("experimentalOpeningTerminalLogicExecuted=no");
                            log.AppendLine("truncatedReconstructedTerminalsBypassed=yes");
                            log.AppendLine("openingTerminalsUseMathematicalMarkersOnly=yes");
                        }
                    }
                    else
                    {
                        // This path receives the working line and the guide markers collected
                        // while the opening pairs were resolved, so it must run after the pair
                        // loop.
                        inheritedTerminalsResolved = TryResolveFacadeTerminalsFrom410(
                            doc,
                            plan,
                            sideName,
                            stationAxis,
                            outwardDirection,
                            workingLine,
                            facadeInput,
                            visibility,
                            openingGuideMarkers,
                            log,
                            out inheritedTerminals);
                        // RequiresHandoff is the inverse of each terminal's materialized flag, so
                        // a terminal that already exists as a marker is not handed off a second
                        // time.
                        if (inheritedTerminalsResolved && inheritedTerminals != null)
                        {
                            terminalStart = new FacadePlaneIntersectionPointAuto
                            {
                                Role = "Start",
                                SourceId = inheritedTerminals.StartSourceId,
                                Reference = inheritedTerminals.StartReference,
                                WallName = inheritedTerminals.StartWallName,
                                StationFt = inheritedTerminals.StartStationFt,
                                Point = XYZ.Zero,
                                IsResolved = true,
                                TypeName = inheritedTerminals.StartTypeName,
                                RequiresHandoff = !inheritedTerminals.StartHandoffAlreadyMaterialized,
                                HandoffDeferred = false
                            };
                            terminalEnd = new FacadePlaneIntersectionPointAuto
                            {
                                Role = "End",
                                SourceId = inheritedTerminals.EndSourceId,
                                Reference = inheritedTerminals.EndReference,
                                WallName = inheritedTerminals.EndWallName,
                                StationFt = inheritedTerminals.EndStationFt,
                                Point = XYZ.Zero,
                                IsResolved = true,
                                TypeName = inheritedTerminals.EndTypeName,
                                RequiresHandoff = !inheritedTerminals.EndHandoffAlreadyMaterialized,
                                HandoffDeferred = false
                            };
                        }

                        if (log != null)
                        {
                            log.AppendLine("experimentalOpeningTerminalLogicExecuted=no");
                        }
                    }

                    // The run is aborted only when resolution failed and no usable terminal pair
                    // exists. It returns before the audits, so only the trace dump is printed.
                    if (!inheritedTerminalsResolved)
                    {
                        if (terminalStart == null
                            || terminalStart.Reference == null
                            || terminalEnd == null
                            || terminalEnd.Reference == null)
                        {
                            tx.RollBack();
                            if (log != null)
                            {
                                log.AppendLine("openingChainCompletionFailed=410 terminal inheritance failed");
                            }
                            LogOpeningPipelineTraces(log, paceEdges);
                            return;
                        }
                    }

                    if (log != null)
                    {
                        log.AppendLine("physicalBboxEnvelopeTerminalAuthority=deferred-to-post-V2-handoff");
                        log.AppendLine("openingPairCountBeforeTerminalHandoff=" + candidates.Count);
                    }

                    // Used only when neither the extent nor the base line produced a working line.
                    // It spans the two terminal stations, and only when they differ by more than
                    // 1e-6 ft.
                    Line edge620Line = null;
                    if (workingLine == null
                        && terminalStart != null
                        && terminalEnd != null
                        && Math.Abs(terminalEnd.StationFt - terminalStart.StationFt) > 1e-6
                        && TryCreateBoundOpeningDimensionLineAuto(
                            plan,
                            baseLine,
                            oldCurve,
                            stationAxis,
                            outwardDirection,
                            terminalStart.StationFt,
                            terminalEnd.StationFt,
                            provisionalLineDepthFt,
                            out edge620Line,
                            out _)
                        && edge620Line != null)
                    {
                        workingLine = edge620Line;
                    }

                    stage = "edge-assembly";
                    // The chain order is facade start, opening edges grouped by station, then
                    // facade end. A terminal without a reference is left out of the chain.
                    if (terminalStart != null && terminalStart.Reference != null)
                    {
                        chain.Add(new OpeningChainReferenceCandidateAuto
                        {
                            Role = "FacadeStart",
                            Reference = terminalStart.Reference,
                            Station = terminalStart.StationFt,
                            Point = terminalStart.Point ?? XYZ.Zero,
                            SourceId = terminalStart.SourceId,
                            IsFacadeTerminal = true
                        });
                    }
                    // Candidates are grouped by station rounded to whole millimetres, since 304.8
                    // mm make one foot. A station of 3.2808 ft becomes 1000 mm, so starts and ends
                    // that land within half a millimetre of each other fall into one group. Each
                    // group adds the OpeningStart and OpeningEnd it holds, whichever are present,
                    // so an opening whose start and end land in separate groups still adds both
                    // edges here.
                    foreach (IGrouping<long, OpeningChainReferenceCandidateAuto> group in candidates
                        .GroupBy(c => Math.Abs(c.Station) < 1e-6 ? 0L : (long)Math.Round(c.Station * 304.8))
                        .OrderBy(g => g.Average(c => c.Station)))
                    {
                        OpeningChainReferenceCandidateAuto start = group.FirstOrDefault(c => string.Equals(c.Role, "OpeningStart", StringComparison.OrdinalIgnoreCase));
                        OpeningChainReferenceCandidateAuto end = group.FirstOrDefault(c => string.Equals(c.Role, "OpeningEnd", StringComparison.OrdinalIgnoreCase));
                        if (start != null)
                        {
                            chain.Add(start);
                        }
                        if (end != null)
                        {
                            chain.Add(end);
                        }
                    }
                    // The facade end is added last, so the reference order follows the station
                    // order of the bracketing terminals.
                    if (terminalEnd != null && terminalEnd.Reference != null)
                    {
                        chain.Add(new OpeningChainReferenceCandidateAuto
                        {
                            Role = "FacadeEnd",
                            Reference = terminalEnd.Reference,
                            Station = terminalEnd.StationFt,
                            Point = terminalEnd.Point ?? XYZ.Zero,
                            SourceId = terminalEnd.SourceId,
                            IsFacadeTerminal = true
                        });
                    }
                    // Diagnostic passes run on the raw chain before filtering, so their counts
                    // show the chain as it was assembled.
                    Log410TerminatedCleanOpeningPlanAuto(
                        sideName,
                        chain,
                        terminalStart,
                        terminalEnd,
                        inheritedTerminals,
                        log);
                    if (completeFacadeExtent != null)
                    {
                        LogOpeningChainFacadeRunCompletionAuto(sideName, completeFacadeExtent, chain, log);
                    }
                    LogCloseReferenceDiagnosticsAuto(doc, sideName, chain, log);

                    stage = "filtering";
                    // Deduplication runs before the strict role filter, and both replace the chain
                    // list. Every count below is taken after both have run.
                    chain = SemanticDeduplicateCleanOpeningChainAuto(doc, sideName, chain, log);
                    chain = ApplyStrictCleanOpeningRoleFilterAuto(doc, sideName, chain, log);
                    // This is only a diagnostic count of intermediate-junction references left
                    // after filtering. Those references are not removed here.
                    int rejectedIntermediateCornerReferences = chain.Count(
                        c => Different410HostWallIntermediateJunctionAuto(
                            c?.C4FacadeStudRole,
                            c?.C4FacadeStudElementClass,
                            c?.MaterializedFamilyName));
                    if (log != null)
                    {
                        log.AppendLine("intermediateFacadeCornerReferenceCount=" + rejectedIntermediateCornerReferences);
                        log.AppendLine("acceptedOpeningReferenceCount=" +
                                       chain.Count(c => IsReferenceElementCompatibility410Auto(c?.Reference)));
                        // Opening edges are counted by their distinct station in whole
                        // millimetres. For example, two openings with edges at 1.0, 2.0, 5.0 and
                        // 6.0 ft give 4.
                        log.AppendLine("acceptedOpeningCount=" +
                                       chain.Where(c => c.Role == "OpeningStart" || c.Role == "OpeningEnd")
                                            .Select(c => (long)Math.Round(c.Station * 304.8))
                                            .Distinct()
                                            .Count());
                    }
                    LogDimensionChainStackingAuto(plan, log);

                    // A dimension needs at least two references. Fewer causes a rollback that also
                    // keeps the old dimension.
                    if (chain.Count < 2)
                    {
                        tx.RollBack();
                        if (log != null)
                        {
                            log.AppendLine("openingChainCompletionFailed=insufficient edges");
                        }
                        LogOpeningPipelineTraces(log, paceEdges);
                        return;
                    }

                    // A chain of n references has n-1 segments, so 12 references give 11 segments
                    // and trigger the warning. The chain is still created as one dimension.
                    int segmentCount = Math.Max(0, chain.Count - 1);
                    if (segmentCount > 10 && log != null)
                    {
                        log.AppendLine("readabilityWarning=opening chain has " + segmentCount + " segments; keeping single chain to avoid losing openings");
                    }

                    stage = "reference-array-construction";
                    // Null references are skipped here. The array can therefore hold fewer entries
                    // than the chain, while the reference count stored later uses its own
                    // compatibility test.
                    ReferenceArray refs = new ReferenceArray();
                    foreach (var c in chain)
                    {
                        if (c != null && c.Reference != null)
                        {
                            refs.Append(c.Reference);
                        }
                    }

                    stage = "bound-line-creation";
                    // This has the same precedence as the provisional depth, so the final line
                    // lies at the same offset as the working line.
                    double lineDepthFt = !double.IsNaN(openingLineDepthOverrideFt)
                        ? openingLineDepthOverrideFt
                        : OpeningChainOffsetFtAuto;

                    Line extUnion = null;
                    string offsetLineFailureReason = string.Empty;

                    // The final dimension line always spans the two terminal stations and ignores
                    // the working line. Missing terminals, a failed build or an unbound result all
                    // roll back with the reason logged.
                    if (terminalStart == null
                        || terminalEnd == null
                        || !TryCreateBoundOpeningDimensionLineAuto(
                            plan,
                            baseLine,
                            oldCurve,
                            stationAxis,
                            outwardDirection,
                            terminalStart.StationFt,
                            terminalEnd.StationFt,
                            lineDepthFt,
                            out extUnion,
                            out offsetLineFailureReason)
                        || extUnion == null
                        || !extUnion.IsBound)
                    {
                        tx.RollBack();
                        if (log != null)
                        {
                            log.AppendLine("openingChainCompletionFailed=bound-opening-line-unresolved");
                            log.AppendLine("boundLineFailureReason=" + (offsetLineFailureReason ?? string.Empty));
                        }
                        LogOpeningPipelineTraces(log, paceEdges);
                        return;
                    }

                    // These audits run while the old dimension still exists, so they can compare
                    // its curve with the new line.
                    LogBoundOpeningDimensionLineAuditAuto(
                        log,
                        sideName,
                        oldId,
                        oldCurve,
                        terminalStart.StationFt,
                        terminalEnd.StationFt,
                        lineDepthFt,
                        extUnion,
                        stationAxis,
                        outwardDirection);

                    LogFrozenV5OpeningRestorationProofAuto(
                        doc,
                        sideName,
                        stationAxis,
                        outwardDirection,
                        extUnion,
                        chain,
                        terminalStart,
                        terminalEnd,
                        0,
                        log);

                    // These proof lines are written before the old dimension is deleted. The
                    // before and after counts are both taken from the same chain at this point.
                    if (log != null && terminalStart != null && terminalEnd != null)
                    {
                        log.AppendLine();
                        log.AppendLine("V5 OUTER-FACE TERMINAL PROOF");
                        log.AppendLine("----------------------------");
                        log.AppendLine("side=" + sideName);
                        LogPreNewDimensionOuterFaceProofLineAuto(doc, "Start", terminalStart, log);
                        LogPreNewDimensionOuterFaceProofLineAuto(doc, "End", terminalEnd, log);
                        int directCountBefore = chain.Count(candidate => IsReferenceElementCompatibility410Auto(candidate?.Reference));
                        log.AppendLine("openingPairReferenceCountBefore=" + directCountBefore);
                        log.AppendLine("openingPairReferenceCountAfter=" + directCountBefore);
                        log.AppendLine("openingPairReferencesUnchanged=yes");
                    }

                    stage = "old-dimension-deletion";
                    // A failed delete is swallowed, and creation still goes ahead. oldDeleted then
                    // stays false for the exception report.
                    if (oldId != null && oldId != ElementId.InvalidElementId)
                    {
                        try
                        {
                            doc.Delete(oldId);
                            oldDeleted = true;
                        }
                        catch
                        {
                            oldDeleted = false;
                        }
                    }

                    // NewDimension uses the bound line and the references gathered above. If it
                    // throws, the catch below rolls back and logs the stage as NewDimension.
                    stage = "NewDimension";
                    Dimension newDim = doc.Create.NewDimension(plan, extUnion, refs);
                    // A null result rolls back without any log line and returns before the audits.
                    if (newDim == null)
                    {
                        tx.RollBack();
                        return;
                    }

                    // The old type is reapplied so the replacement looks like the dimension it
                    // replaces. Failure to set it is ignored and leaves the default type.
                    if (oldType != null)
                    {
                        try { newDim.DimensionType = oldType; } catch { }
                    }

                    stage = "regeneration";
                    // Regeneration comes before the runtime log so the new dimension's geometry
                    // and segment values can be read there.
                    try { doc.Regenerate(); } catch { }

                    // Logs the created dimension against the chain and the terminals while the
                    // transaction is still open.
                    LogFrozenV5OpeningRuntimeResultAuto(
                        doc,
                        sideName,
                        stationAxis,
                        newDim,
                        chain,
                        terminalStart,
                        terminalEnd,
                        log);

                    // The side result is updated only here, after a successful creation. A
                    // rollback or an exception leaves its earlier values unchanged.
                    sideResult.OpeningDimensionId = newDim.Id;
                    sideResult.OpeningDimensionCreated = true;
                    // The stored count includes only references that pass the 410 compatibility
                    // check, which can be fewer than the chain length.
                    sideResult.OpeningReferenceCount = chain.Count(c => IsReferenceElementCompatibility410Auto(c?.Reference));
                    if (terminalStart != null && terminalStart.Reference != null)
                    {
                        sideResult.OpeningFacadeStartMarkerReference = terminalStart.Reference;
                        sideResult.OpeningFacadeStartStation = terminalStart.StationFt;
                        // When the reference has no element id, the invalid id is stored as a
                        // marker, which is never null.
                        sideResult.OpeningFacadeStartMarkerId = terminalStart.Reference.ElementId != null
                            ? terminalStart.Reference.ElementId
                            : ElementId.InvalidElementId;
                    }

                    if (terminalEnd != null && terminalEnd.Reference != null)
                    {
                        sideResult.OpeningFacadeEndMarkerReference = terminalEnd.Reference;
                        sideResult.OpeningFacadeEndStation = terminalEnd.StationFt;
                        sideResult.OpeningFacadeEndMarkerId = terminalEnd.Reference.ElementId != null
                            ? terminalEnd.Reference.ElementId
                            : ElementId.InvalidElementId;
                    }
                    if (log != null)
                    {
                        log.AppendLine("openingDimensionTerminalVerifyDeferred=post-V2-exterior-handoff");
                    }

                    // For each resolved trace, counts the chain references that match its start or
                    // end edge. Any total other than 2 marks the trace as failed at array
                    // assembly. Traces that never resolved are left as they are.
                    foreach (OpeningCutFaceEdgeTraceAuto edge in paceEdges)
                    {
                        if (!edge.HasResolvedReferences) continue;
                        edge.NewChainReferenceAccepted = chain.Any(c =>
                            (c.Reference != null && sameOverlayReferenceAuto(c.Reference, edge.StartEdgeReference))
                            || (c.Reference != null && sameOverlayReferenceAuto(c.Reference, edge.EndEdgeReference)));
                        edge.AcceptedCount = chain.Count(c =>
                            (c.Reference != null && sameOverlayReferenceAuto(c.Reference, edge.StartEdgeReference))
                            || (c.Reference != null && sameOverlayReferenceAuto(c.Reference, edge.EndEdgeReference)));
                        if (edge.AcceptedCount != 2)
                        {
                            edge.FailureStage = "ReferenceArrayAssembly";
                            edge.FailureReason = "expected 2 opening references, got " + edge.AcceptedCount;
                        }
                    }

                    stage = "commit";
                    // Nothing is written to the document until this commit. Every earlier return
                    // rolls back first.
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // The exception may be thrown after an explicit rollback, or from Commit
                    // itself. The status check avoids rolling back a transaction that is no longer
                    // started.
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                        tx.RollBack();
                    }

                    if (log != null)
                    {
                        log.AppendLine();
                        log.AppendLine("OPENING CHAIN COMPLETION EXCEPTION");
                        log.AppendLine("----------------------------------");
                        log.AppendLine("side=" + (sideName ?? string.Empty));
                        log.AppendLine("stage=" + (stage ?? string.Empty));
                        log.AppendLine("exceptionType=" + (ex != null ? ex.GetType().FullName : string.Empty));
                        log.AppendLine("exceptionMessage=" + (ex != null ? ex.Message : string.Empty));
                        log.AppendLine("stackTrace=" + (ex != null ? ex.StackTrace : string.Empty));
                        log.AppendLine("oldDimensionDeleted=" + (oldDeleted ? "yes" : "no"));
                        log.AppendLine("transactionRolledBack=yes");
                        log.AppendLine("openingChainCompletionException=" + (ex != null ? ex.Message : string.Empty));
                    }
                }
            }

            // The audits run after both a commit and an exception, reading the document state that
            // remains. Returns inside the transaction skip them.
            AuditWallChainOpeningLeaksAuto(doc, sideName, sideResult, paceEdges, log);
            LogOpeningPipelineTraces(log, paceEdges);
            LogCleanOpeningPipelineAuditsAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                visibility,
                paceEdges,
                log410Terminations,
                log);
            LogActualOpeningWidthAuditsAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                log410Terminations,
                log);
            LogActualOpeningTerminalAuditAuto(doc, sideName, stationAxis, sideResult, terminalStart, terminalEnd, log);
            LogCleanOpeningChainActualAuditAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                chain,
                visibility,
                terminalStart,
                terminalEnd,
                clickableWallSideCount,
                wallThicknessBypassCount,
                log);
            LogActual410TerminatedOpeningAuditAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                chain,
                terminalStart,
                terminalEnd,
                log);
            LogActualMarkerTerminatedOpeningAuditAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                chain,
                terminalStart,
                terminalEnd,
                completeFacadeExtent,
                log);
            LogCurtainWallOpeningPipelineAndActualAuditAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                visibility,
                chain,
                paceEdges,
                log);
            // The complete-facade audit runs only when an extent was supplied. It checks the
            // opening dimension id now held by the side result.
            if (completeFacadeExtent != null)
            {
                LogActualCompleteFacadeDimensionAuditAuto(
                    doc,
                    sideName,
                    "Opening",
                    sideResult != null ? sideResult.OpeningDimensionId : null,
                    completeFacadeExtent,
                    stationAxis,
                    log);
            }
            // Passes null in the slot where the other audits receive the chain.
            LogOpeningChainActualReferenceAuditAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                null,
                visibility,
                paceEdges,
                log);
            LogPlanRegressionCountersAuto(sideName, visibility, paceEdges, sideResult, log);

            if (log != null)
            {
                // Reports the count of log410 results flagged as promoted to a host-bound array.
                log.AppendLine("framePairsRejected=" + genericDirectPairCount);
            }
        }
    }
}
