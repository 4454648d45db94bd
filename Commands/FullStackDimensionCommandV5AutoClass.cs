/*
 * Replaces one side's opening dimension with a single chain. The chain runs from a facade start
 * terminal, through each visible opening's start and end edges in station order, to a facade end
 * terminal. Openings are first resolved to pairs of edge references. Terminals come either from a
 * resolved complete facade extent or from a fallback resolver, and the edge list is deduplicated
 * and role-filtered before a bound line is built between the terminal stations. All model changes,
 * including deleting the old dimension, happen in one transaction that is rolled back on a failed
 * step or an exception, while per-opening pipeline traces record each outcome for the audit
 * logging that follows.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Needs a successful side result from the earlier dimension pass, whose OpeningDimensionId
        /// names the dimension to replace and supplies the dimension type and curve reused here. On
        /// commit, the side result's opening fields are overwritten with the new dimension. On an
        /// early failure inside the transaction, the method returns without running the trailing
        /// audits. After a caught exception, those audits still run against the unchanged side
        /// result. A NaN openingLineDepthOverrideFt means no override.
        /// </summary>
        private static void CompleteOpeningChainAfterCreationAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line baseLine,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            OpeningVisibilityClassification visibility,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            CompleteFacadeExtentResult completeFacadeExtent,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            StringBuilder log,
            double openingLineDepthOverrideFt)
        {
            // Without a document, a plan view and a side whose first pass succeeded there is
            // nothing to replace, so this returns before any logging or transaction.
            if (doc == null || plan == null || sideResult == null || !sideResult.Success)
            {
                return;
            }

            // Station axis and outward direction place every line and order every station.
            // Returning here leaves the side result untouched.
            if (visibility == null || stationAxis == null || outwardDirection == null)
            {
                return;
            }

            // Called before the traces are built, so any adjustment it makes to the visibility
            // data is what the traces and the chain below see.
            EnforceFullyHiddenOneStepRecessMouthInvariant(visibility, log);

            // One trace per opening. Each is later matched by object identity to a chain opening
            // and updated with its pair outcome and its final reference count.
            List<OpeningPipelineTraceAuto> pipelineTraces = BuildOpeningPipelineTraces(doc, sideName, visibility, log);
            List<DimensionEdgeCandidateV5> acceptedEdges = new List<DimensionEdgeCandidateV5>();
            List<ElementId> terminalMarkerIds = new List<ElementId>();
            List<OpeningWidthAuthorityRecord> pairTraces = new List<OpeningWidthAuthorityRecord>();
            // Counters for the closing log and audits. pairRejectedCount tallies pairs that came
            // from the truncated reconstruction fallback, even though those pairs are still added
            // to the chain. The other two count recess windows and unclassified openings among the
            // visible openings.
            int pairRejectedCount = 0;
            int unpairedRejectedCount = 0;
            int rejectedRecessWindowCount = 0;

            // Assigned only when a terminal resolver reports success and returns a result, so both
            // stay null after a failed resolution. They are declared outside the transaction
            // because the audits after it read them.
            FacadeTerminalTraceV5Auto appendedFacadeStart = null;
            FacadeTerminalTraceV5Auto appendedFacadeEnd = null;

            // Counts every visible opening of these two kinds, whether or not it later enters the
            // chain. The counts are only passed on to the audit.
            if (visibility.VisibleOpenings != null)
            {
                foreach (OpeningVisibilityItem item in visibility.VisibleOpenings)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    if (item.ClassificationKind == OpeningClassification5Kind.RecessWindow)
                    {
                        rejectedRecessWindowCount++;
                    }
                    else if (item.ClassificationKind == OpeningClassification5Kind.UnclassifiedOpening)
                    {
                        unpairedRejectedCount++;
                    }
                }
            }

            // Only openings carrying a wall station interval for the complete facade chain take
            // part. They are ordered by the lower end of that interval, so a reversed interval of
            // 20.0 to 14.0 sorts at 14.0, ahead of an opening spanning 15.0 to 18.0.
            List<OpeningVisibilityItem> chainOpenings = visibility.VisibleOpenings == null
                ? new List<OpeningVisibilityItem>()
                : visibility.VisibleOpenings
                    .Where(delegate (OpeningVisibilityItem item)
                    {
                        return item != null && item.WallStationIntervalForCompleteFacadeChainV5 != null;
                    })
                    .OrderBy(delegate (OpeningVisibilityItem item)
                    {
                        OpeningStationIntervalV5Auto interval = item.WallStationIntervalForCompleteFacadeChainV5;
                        double start = interval != null ? interval.SurfaceStationStart : item.SurfaceStationStart;
                        double end = interval != null ? interval.SurfaceStationEnd : item.SurfaceStationEnd;
                        return Math.Min(start, end);
                    })
                    .ToList();

            // Fixed flag lines stating which corner sources this chain leaves out. Their values do
            // not depend on the input.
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

            // Deleting the old dimension and creating the new one share this transaction, so a
            // rollback at any later step restores the old dimension.
            using (Transaction tx = new Transaction(doc, "V5 Auto — Clean Opening Chain"))
            {
                tx.Start();
                // stage names the step in progress and is written to the log if an exception
                // reaches the catch block. oldDimensionDeleted records whether deletion had run by
                // then.
                string stage = "initializing";
                bool oldDimensionDeleted = false;

                try
                {
                    // The old dimension's type and curve must be read now, before it is deleted
                    // further down. A failure reading either leaves it null: the new dimension
                    // then keeps its default type, or the line builder receives null instead of
                    // the old curve.
                    stage = "read-old-dimension-type";
                    DimensionType openingDimensionType = null;
                    ElementId oldDimensionId = sideResult.OpeningDimensionId;
                    Curve oldOpeningLine = null;
                    if (oldDimensionId != null && oldDimensionId != ElementId.InvalidElementId)
                    {
                        Dimension oldDimension = doc.GetElement(oldDimensionId) as Dimension;
                        if (oldDimension != null)
                        {
                            try
                            {
                                openingDimensionType = oldDimension.DimensionType;
                            }
                            catch
                            {
                                openingDimensionType = null;
                            }

                            try
                            {
                                oldOpeningLine = oldDimension.Curve;
                            }
                            catch
                            {
                                oldOpeningLine = null;
                            }
                        }
                    }

                    stage = "provisional-working-line";
                    Line provisionalOpeningLine = null;
                    double sectionOffset = !double.IsNaN(openingLineDepthOverrideFt)
                        ? openingLineDepthOverrideFt
                        : OpeningChainOffsetFtAuto;
                    // The first choice for the working line is the resolved complete facade
                    // extent. It is skipped when the start and end stations differ by no more than
                    // 0.000001, because a zero-length span cannot bound a line.
                    if (completeFacadeExtent != null
                        && completeFacadeExtent.IsResolvedInModelV5
                        && Math.Abs(completeFacadeExtent.StationEnd - completeFacadeExtent.StationStart) > 0.000001)
                    {
                        Line boundLineCandidate;
                        string boundFailure;
                        if (TryCreateBoundOpeningDimensionLineAuto(plan, baseLine, oldOpeningLine, stationAxis, outwardDirection, completeFacadeExtent.StationStart, completeFacadeExtent.StationEnd, sectionOffset, out boundLineCandidate, out boundFailure)
                            && boundLineCandidate != null)
                        {
                            provisionalOpeningLine = boundLineCandidate;
                        }
                    }

                    // The second choice shifts both ends of the base line outward by the same
                    // distance, giving a parallel line. An exception or an unbound result leaves
                    // no working line.
                    if (provisionalOpeningLine == null && baseLine != null && baseLine.IsBound)
                    {
                        try
                        {
                            provisionalOpeningLine = Line.CreateBound(
                                baseLine.GetEndPoint(0) + outwardDirection * sectionOffset,
                                baseLine.GetEndPoint(1) + outwardDirection * sectionOffset);
                            if (provisionalOpeningLine != null && !provisionalOpeningLine.IsBound)
                            {
                                provisionalOpeningLine = null;
                            }
                        }
                        catch
                        {
                            provisionalOpeningLine = null;
                        }
                    }

                    // Each chain opening, in station order, becomes an OpeningStart/OpeningEnd
                    // edge pair. Openings whose references cannot be resolved are skipped, and the
                    // reason is recorded on their trace.
                    stage = "opening-pair-resolution";
                    List<DimensionEdgeCandidateV5> openingEdges = new List<DimensionEdgeCandidateV5>();

                    foreach (OpeningVisibilityItem opening in chainOpenings)
                    {
                        // Copied to a local so the lambda below can match a trace by reference
                        // identity to this exact opening object.
                        OpeningVisibilityItem capturedOpening = opening;
                        OpeningPipelineTraceAuto trace = pipelineTraces.FirstOrDefault(delegate (OpeningPipelineTraceAuto item)
                        {
                            return item != null
                                && object.ReferenceEquals(item.Opening, capturedOpening);
                        });

                        Reference startReference;
                    Reference endReference;
                    XYZ startPoint;
                    XYZ endPoint;
                    string pairFailure;
                    OpeningWidthAuthorityRecord trace410;
                    // Resolves the opening's two edge references and points, with pairFailure
                    // explaining any failure. It shares terminalMarkerIds with the fallback
                    // terminal resolver further down.
                    if (!TryResolveOpeningEdgePairAuto(
                            doc,
                            plan,
                            capturedOpening,
                            stationAxis,
                            outwardDirection,
                            terminalMarkerIds,
                            log,
                            sideName,
                            out startReference,
                            out endReference,
                            out startPoint,
                            out endPoint,
                            out pairFailure,
                            out trace410))
                    {
                        // A failed pair marks the trace ineligible with role ReferenceRecovery,
                        // and the opening contributes no edges to the chain.
                        if (trace != null)
                        {
                            trace.DeterministicRole = "ReferenceRecovery";
                            trace.RejectReason = pairFailure ?? "pair unresolved";
                            trace.EdgePairEligible = false;
                            trace.WillAppendedInClean = false;
                        }

                        continue;
                    }

                    // The width record is kept for the width and pipeline audits whenever one is
                    // returned. A pair built by the truncated reconstruction fallback is counted
                    // but still used.
                    if (trace410 != null)
                    {
                        pairTraces.Add(trace410);
                        if (trace410.UsedTruncatedReconstructionFallback)
                        {
                            pairRejectedCount++;
                        }
                    }

                    // With a positive sorted span, the width record's outer and inner edge
                    // stations become start and end. Otherwise the opening's own two stations are
                    // taken as minimum then maximum, so an outer edge at 12.5 and an inner edge at
                    // 9.0 give start 9.0 and end 12.5.
                    double edgeSortedStart = trace410 != null && trace410.SortedStationSpan > 0.0
                        ? trace410.OuterEdgeStation
                        : Math.Min(capturedOpening.OuterEdgeStation, capturedOpening.InnerEdgeStation);
                    double edgeSortedEnd = trace410 != null && trace410.SortedStationSpan > 0.0
                        ? trace410.InnerEdgeStation
                        : Math.Max(capturedOpening.OuterEdgeStation, capturedOpening.InnerEdgeStation);
                    // Only the width-record path can yield a reversed pair. Stations, references
                    // and points are swapped together so each reference stays with its own
                    // station: a record with outer 12.5 and inner 9.0 becomes start 9.0, carrying
                    // the former end reference and point.
                    if (edgeSortedEnd < edgeSortedStart)
                    {
                        double stTmp = edgeSortedStart;
                        edgeSortedStart = edgeSortedEnd;
                        edgeSortedEnd = stTmp;
                        Reference refTmp = startReference;
                        startReference = endReference;
                        endReference = refTmp;
                        XYZ ptTmp = startPoint;
                        startPoint = endPoint;
                        endPoint = ptTmp;
                    }

                    // The trace is marked as appended with two expected references. Its surface
                    // stations are replaced by the sorted edge stations only when the width record
                    // supplied a positive span.
                    if (trace != null)
                    {
                        trace.WillAppendedInClean = true;
                        trace.EdgePairEligible = true;
                        trace.PairResolutionSource = pairFailure;
                        trace.PairResolutionDetail = pairFailure;
                        trace.WasAppendedInCleanChain = true;
                        trace.ExpectedReferenceCount = 2;
                        trace.DeterministicRole = "None";
                        if (trace410 != null && trace410.SortedStationSpan > 0.0)
                        {
                            trace.SurfaceStationStart = edgeSortedStart;
                            trace.SurfaceStationEnd = edgeSortedEnd;
                            trace.SortedStationSpan = trace410.SortedStationSpan;
                        }
                    }

                    // Both edges carry the opening and host wall ids and the
                    // AcceptedInFacadeChainConstruction flag that the final trace check looks for.
                    // A missing point becomes the origin.
                    openingEdges.Add(new DimensionEdgeCandidateV5
                    {
                        EdgeRole = "OpeningStart",
                        Reference = startReference,
                        Station = edgeSortedStart,
                        Point = startPoint ?? XYZ.Zero,
                        SourceElementId = capturedOpening.OpeningId,
                        OpeningId = capturedOpening.OpeningId,
                        OpeningMarkValue = GetOpeningMarkAuto(doc, capturedOpening.OpeningId),
                        HostWallId = capturedOpening.HostWallId,
                        AcceptedInFacadeChainConstruction = true
                    });

                    openingEdges.Add(new DimensionEdgeCandidateV5
                    {
                        EdgeRole = "OpeningEnd",
                        Reference = endReference,
                        Station = edgeSortedEnd,
                        Point = endPoint ?? XYZ.Zero,
                        SourceElementId = capturedOpening.OpeningId,
                        OpeningId = capturedOpening.OpeningId,
                        OpeningMarkValue = GetOpeningMarkAuto(doc, capturedOpening.OpeningId),
                        HostWallId = capturedOpening.HostWallId,
                        AcceptedInFacadeChainConstruction = true
                    });
                    }
                    // Terminals come from the complete facade extent when it is resolved in the
                    // model. Otherwise they come from the fallback resolver, which works from the
                    // working line, the facade run input and the visibility data.
                    stage = "terminal-inheritance";
                    FacadeTerminalResolutionAuto facadeTerminals = null;
                    bool terminalResolved = false;

                    if (completeFacadeExtent != null && completeFacadeExtent.IsResolvedInModelV5)
                    {
                        terminalResolved = TryResolveFacadeTerminalsFromCompleteExtent(
                            doc,
                            completeFacadeExtent,
                            log,
                            out facadeTerminals);

                        // Extent terminals are taken as they are, with MaterialRejected set to
                        // false. Point is the origin here, and the terminal's position along the
                        // facade is carried by Station.
                        if (terminalResolved && facadeTerminals != null)
                        {
                            appendedFacadeStart = new FacadeTerminalTraceV5Auto
                            {
                                TerminalRole = "Start",
                                Reference = facadeTerminals.StartReference,
                                Diagnostics = facadeTerminals.StartDiagnostics,
                                Station = facadeTerminals.StartStation,
                                Point = XYZ.Zero,
                                SourceElementId = facadeTerminals.StartSourceElementId,
                                IsFacadeTerminal = true,
                                Facade = facadeTerminals.StartFacade,
                                MaterialRejected = false,
                                ChainRejected = false
                            };
                            appendedFacadeEnd = new FacadeTerminalTraceV5Auto
                            {
                                TerminalRole = "End",
                                Reference = facadeTerminals.EndReference,
                                Diagnostics = facadeTerminals.EndDiagnostics,
                                Station = facadeTerminals.EndStation,
                                Point = XYZ.Zero,
                                SourceElementId = facadeTerminals.EndSourceElementId,
                                IsFacadeTerminal = true,
                                Facade = facadeTerminals.EndFacade,
                                MaterialRejected = false,
                                ChainRejected = false
                            };
                        }

                        if (log != null)
                        {
                            log.AppendLine("experimentalOpeningTerminalLogicExecuted=no");
                            log.AppendLine("truncatedReconstructedTerminalsBypassed=yes");
                            log.AppendLine("openingTerminalsUseMathematicalMarkersOnly=yes");
                        }
                    }
                    else
                    {
                        terminalResolved = TryResolveFacadeTerminalsFrom410(
                            doc,
                            plan,
                            sideName,
                            stationAxis,
                            outwardDirection,
                            provisionalOpeningLine,
                            facadeInput,
                            visibility,
                            terminalMarkerIds,
                            log,
                            out facadeTerminals);

                        // Unlike the extent branch, these terminals set MaterialRejected when the
                        // resolver reports no strict material match. The flag does not keep them
                        // out of the chain here.
                        if (terminalResolved && facadeTerminals != null)
                        {
                            appendedFacadeStart = new FacadeTerminalTraceV5Auto
                            {
                                TerminalRole = "Start",
                                Reference = facadeTerminals.StartReference,
                                Diagnostics = facadeTerminals.StartDiagnostics,
                                Station = facadeTerminals.StartStation,
                                Point = XYZ.Zero,
                                SourceElementId = facadeTerminals.StartSourceElementId,
                                IsFacadeTerminal = true,
                                Facade = facadeTerminals.StartFacade,
                                MaterialRejected = !facadeTerminals.StartStrictMaterialMatch,
                                ChainRejected = false
                            };
                            appendedFacadeEnd = new FacadeTerminalTraceV5Auto
                            {
                                TerminalRole = "End",
                                Reference = facadeTerminals.EndReference,
                                Diagnostics = facadeTerminals.EndDiagnostics,
                                Station = facadeTerminals.EndStation,
                                Point = XYZ.Zero,
                                SourceElementId = facadeTerminals.EndSourceElementId,
                                IsFacadeTerminal = true,
                                Facade = facadeTerminals.EndFacade,
                                MaterialRejected = !facadeTerminals.EndStrictMaterialMatch,
                                ChainRejected = false
                            };
                        }

                        if (log != null)
                        {
                            log.AppendLine("experimentalOpeningTerminalLogicExecuted=no");
                        }
                    }

                    // Both terminal traces are assigned only after a successful resolution, so an
                    // unresolved result always meets this test. It then rolls back, logs the
                    // traces and returns, skipping the audits after the transaction.
                    if (!terminalResolved)
                    {
                        if (appendedFacadeStart == null
                            || appendedFacadeStart.Reference == null
                            || appendedFacadeEnd == null
                            || appendedFacadeEnd.Reference == null)
                        {
                            tx.RollBack();
                            if (log != null)
                            {
                                log.AppendLine("openingChainCompletionFailed=410 terminal inheritance failed");
                            }
                            LogOpeningPipelineTraces(log, pipelineTraces);
                            return;
                        }
                    }

                    if (log != null)
                    {
                        log.AppendLine("physicalBboxEnvelopeTerminalAuthority=deferred-to-post-V2-handoff");
                        log.AppendLine("openingPairCountBeforeTerminalHandoff=" + openingEdges.Count);
                    }

                    Line terminalLineCandidate;
                    string terminalLineFailure;
                    // A third attempt at a working line, spanning the two terminal stations. It is
                    // made only when both earlier attempts produced no line and the stations
                    // differ by more than 0.000001.
                    if (provisionalOpeningLine == null
                        && appendedFacadeStart != null
                        && appendedFacadeEnd != null
                        && Math.Abs(appendedFacadeEnd.Station - appendedFacadeStart.Station) > 0.000001
                        && TryCreateBoundOpeningDimensionLineAuto(plan, baseLine, oldOpeningLine, stationAxis, outwardDirection, appendedFacadeStart.Station, appendedFacadeEnd.Station, sectionOffset, out terminalLineCandidate, out terminalLineFailure)
                        && terminalLineCandidate != null)
                    {
                        provisionalOpeningLine = terminalLineCandidate;
                    }

                    // The list is built in chain order: facade start, opening pairs, facade end. A
                    // terminal without a reference is left out of the list.
                    stage = "edge-assembly";
                    if (appendedFacadeStart != null && appendedFacadeStart.Reference != null)
                    {
                        acceptedEdges.Add(new DimensionEdgeCandidateV5
                        {
                            EdgeRole = "FacadeStart",
                            Reference = appendedFacadeStart.Reference,
                            Station = appendedFacadeStart.Station,
                            Point = appendedFacadeStart.Point ?? XYZ.Zero,
                            SourceElementId = appendedFacadeStart.SourceElementId,
                            IsFacadeTerminal = true
                        });
                    }

                    // Edges are grouped by the rounded station of their pair's start edge (edges are
                    // added in start/end pairs), and a group is kept only when it holds
                    // at least one OpeningStart and one OpeningEnd. Only the first of each role is
                    // added, so other edges in that group are dropped. Groups are emitted in
                    // ascending order of their smallest station, which places them between the
                    // facade start and end terminals.
                    foreach (IGrouping<long, DimensionEdgeCandidateV5> group in openingEdges
                        .GroupBy(delegate (DimensionEdgeCandidateV5 item)
                        {
                            // Integer division maps index 5 to 4 and leaves 4 at 4, so the
                            // OpeningEnd at index 5 takes its key from the OpeningStart at index
                            // 4. Two openings whose start stations round to the same key therefore
                            // share one group.
                            return RoundedStationKeyAuto(openingEdges[openingEdges.IndexOf(item) / 2 * 2].Station);
                        })
                        .OrderBy(delegate (IGrouping<long, DimensionEdgeCandidateV5> item)
                        {
                            return item.Min(delegate (DimensionEdgeCandidateV5 candidate) { return candidate.Station; });
                        }))
                    {
                        DimensionEdgeCandidateV5 start = group.FirstOrDefault(delegate (DimensionEdgeCandidateV5 item)
                        {
                            return item.EdgeRole == "OpeningStart";
                        });
                        DimensionEdgeCandidateV5 end = group.FirstOrDefault(delegate (DimensionEdgeCandidateV5 item)
                        {
                            return item.EdgeRole == "OpeningEnd";
                        });

                        if (start != null && end != null)
                        {
                            acceptedEdges.Add(start);
                            acceptedEdges.Add(end);
                        }
                    }

                    if (appendedFacadeEnd != null && appendedFacadeEnd.Reference != null)
                    {
                        acceptedEdges.Add(new DimensionEdgeCandidateV5
                        {
                            EdgeRole = "FacadeEnd",
                            Reference = appendedFacadeEnd.Reference,
                            Station = appendedFacadeEnd.Station,
                            Point = appendedFacadeEnd.Point ?? XYZ.Zero,
                            SourceElementId = appendedFacadeEnd.SourceElementId,
                            IsFacadeTerminal = true
                        });
                    }

                    // These logging calls run before filtering, so they describe the assembled
                    // list rather than the final one.
                    Log410TerminatedCleanOpeningPlanAuto(
                        sideName,
                        acceptedEdges,
                        appendedFacadeStart,
                        appendedFacadeEnd,
                        facadeTerminals,
                        log);

                    if (completeFacadeExtent != null)
                    {
                        LogOpeningChainFacadeRunCompletionAuto(
                            sideName,
                            completeFacadeExtent,
                            acceptedEdges,
                            log);
                    }

                    LogCloseReferenceDiagnosticsAuto(doc, sideName, acceptedEdges, log);

                    stage = "filtering";
                    // Deduplication and the strict role filter each return a list that replaces
                    // acceptedEdges. The counts below, the reference array, the side result and
                    // the trace check all use this filtered list.
                    acceptedEdges = SemanticDeduplicateCleanOpeningChainAuto(
                        doc,
                        sideName,
                        acceptedEdges,
                        log);
                    acceptedEdges = ApplyStrictCleanOpeningRoleFilterAuto(
                        doc,
                        sideName,
                        acceptedEdges,
                        log);

                    // Counts are taken after filtering. An opening is counted once, however many
                    // of its edges carry AcceptedForOpeningDimension.
                    int bulkheadReferenceCount = acceptedEdges.Count(delegate (DimensionEdgeCandidateV5 item) { return item.IsBulkhead; });
                    if (log != null)
                    {
                        log.AppendLine("intermediateFacadeCornerReferenceCount=" + bulkheadReferenceCount);
                        log.AppendLine("acceptedOpeningReferenceCount=" + acceptedEdges.Count(delegate (DimensionEdgeCandidateV5 item) { return item.AcceptedForOpeningDimension; }));
                        log.AppendLine("acceptedOpeningCount=" + acceptedEdges
                            .Where(delegate (DimensionEdgeCandidateV5 item) { return item.AcceptedForOpeningDimension; })
                            .Select(delegate (DimensionEdgeCandidateV5 item) { return item.OpeningId; })
                            .Distinct()
                            .Count());
                    }

                    LogDimensionChainStackingAuto(plan, log);

                    // A dimension needs at least two references, so fewer surviving edges rolls
                    // back and returns before the audits.
                    if (acceptedEdges.Count < 2)
                    {
                        tx.RollBack();
                        if (log != null)
                        {
                            log.AppendLine("openingChainCompletionFailed=insufficient edges");
                        }
                        LogOpeningPipelineTraces(log, pipelineTraces);
                        return;
                    }

                    // Segments are the edge count minus one. Twelve edges give 11 segments, which
                    // exceeds 10 and only logs a warning; the chain is not split.
                    int segmentCount = Math.Max(0, acceptedEdges.Count - 1);
                    if (segmentCount > 10 && log != null)
                    {
                        log.AppendLine("readabilityWarning=opening chain has " + segmentCount + " segments; keeping single chain to avoid losing openings");
                    }

                    stage = "reference-array-construction";
                    // Edges with a null reference are skipped, so the array can hold fewer
                    // references than acceptedEdges has edges.
                    ReferenceArray referenceArray = new ReferenceArray();
                    foreach (DimensionEdgeCandidateV5 edge in acceptedEdges)
                    {
                        if (edge != null && edge.Reference != null)
                        {
                            referenceArray.Append(edge.Reference);
                        }
                    }

                    stage = "bound-line-creation";
                    // The final line is rebuilt from the facade terminal stations, with the same
                    // offset rule as the working line and regardless of which working line was
                    // chosen earlier. The null checks come first, so the station reads never touch
                    // a missing terminal.
                    Line finalOpeningLine = null;
                    double finalSectionOffset = !double.IsNaN(openingLineDepthOverrideFt)
                        ? openingLineDepthOverrideFt
                        : OpeningChainOffsetFtAuto;
                    string finalFailureReason = string.Empty;
                    if (appendedFacadeStart == null
                        || appendedFacadeEnd == null
                        || !TryCreateBoundOpeningDimensionLineAuto(
                            plan,
                            baseLine,
                            oldOpeningLine,
                            stationAxis,
                            outwardDirection,
                            appendedFacadeStart.Station,
                            appendedFacadeEnd.Station,
                            finalSectionOffset,
                            out finalOpeningLine,
                            out finalFailureReason)
                        || finalOpeningLine == null
                        || !finalOpeningLine.IsBound)
                    {
                        // A missing terminal, or a line that cannot be built or is unbound, rolls
                        // back, logs the builder's reason and returns without running the audits.
                        tx.RollBack();
                        if (log != null)
                        {
                            log.AppendLine("openingChainCompletionFailed=bound-opening-line-unresolved");
                            log.AppendLine("boundLineFailureReason=" + (finalFailureReason ?? string.Empty));
                        }
                        LogOpeningPipelineTraces(log, pipelineTraces);
                        return;
                    }

                    // These proof logs run while the old dimension still exists in the document.
                    LogBoundOpeningDimensionLineAuditAuto(
                        log,
                        sideName,
                        oldDimensionId,
                        oldOpeningLine,
                        appendedFacadeStart.Station,
                        appendedFacadeEnd.Station,
                        finalSectionOffset,
                        finalOpeningLine,
                        stationAxis,
                        outwardDirection);
                    LogFrozenV5OpeningRestorationProofAuto(
                        doc,
                        sideName,
                        stationAxis,
                        outwardDirection,
                        finalOpeningLine,
                        acceptedEdges,
                        appendedFacadeStart,
                        appendedFacadeEnd,
                        0,
                        log);
                    if (log != null && appendedFacadeStart != null && appendedFacadeEnd != null)
                    {
                        log.AppendLine();
                        log.AppendLine("V5 OUTER-FACE TERMINAL PROOF");
                        log.AppendLine("----------------------------");
                        log.AppendLine("side=" + sideName);
                        LogPreNewDimensionOuterFaceProofLineAuto(doc, "Start", appendedFacadeStart, log);
                        LogPreNewDimensionOuterFaceProofLineAuto(doc, "End", appendedFacadeEnd, log);
                        // The before and after counts are the same value, read once from the
                        // filtered list, so these lines report the pair references as unchanged.
                        int pairCountFinal = acceptedEdges.Count(delegate (DimensionEdgeCandidateV5 item) { return item.AcceptedForOpeningDimension; });
                        log.AppendLine("openingPairReferenceCountBefore=" + pairCountFinal);
                        log.AppendLine("openingPairReferenceCountAfter=" + pairCountFinal);
                        log.AppendLine("openingPairReferencesUnchanged=yes");
                    }

                    // Deletion and the creation below both sit in the open transaction. A deletion
                    // failure is swallowed and leaves the old dimension alongside the new one. An
                    // exception from NewDimension reaches the catch block, where the rollback
                    // restores the deleted dimension.
                    stage = "old-dimension-deletion";
                    if (oldDimensionId != null && oldDimensionId != ElementId.InvalidElementId)
                    {
                        try
                        {
                            doc.Delete(oldDimensionId);
                            oldDimensionDeleted = true;
                        }
                        catch
                        {
                            oldDimensionDeleted = false;
                        }
                    }

                    stage = "NewDimension";
                    // References are laid along finalOpeningLine in the plan view. A null result
                    // rolls back and returns with no log line and no audits, leaving the side
                    // result unchanged.
                    Dimension newDimension = doc.Create.NewDimension(plan, finalOpeningLine, referenceArray);
                    if (newDimension == null)
                    {
                        tx.RollBack();
                        return;
                    }

                    // Reapplies the old dimension's type to the new chain. A failure here is
                    // ignored, and the default type stays.
                    if (openingDimensionType != null)
                    {
                        try
                        {
                            newDimension.DimensionType = openingDimensionType;
                        }
                        catch
                        {
                        }
                    }

                    // Regeneration happens before the runtime log inspects the new dimension. A
                    // failure here is ignored and does not stop the commit.
                    stage = "regeneration";
                    try
                    {
                        doc.Regenerate();
                    }
                    catch
                    {
                    }

                    LogFrozenV5OpeningRuntimeResultAuto(
                        doc,
                        sideName,
                        stationAxis,
                        newDimension,
                        acceptedEdges,
                        appendedFacadeStart,
                        appendedFacadeEnd,
                        log);

                    // The side result now points at the new dimension. The reference count
                    // includes only edges flagged AcceptedForOpeningDimension, which can differ
                    // from the array size.
                    sideResult.OpeningDimensionId = newDimension.Id;
                    sideResult.OpeningDimensionCreated = true;
                    sideResult.OpeningReferenceCount = acceptedEdges.Count(delegate (DimensionEdgeCandidateV5 item)
                    {
                        return item.AcceptedForOpeningDimension;
                    });

                    // Terminal references, stations and element ids are stored on the side result.
                    // A null element id is replaced by InvalidElementId.
                    if (appendedFacadeStart != null && appendedFacadeStart.Reference != null)
                    {
                        sideResult.OpeningFacadeStartMarkerReference = appendedFacadeStart.Reference;
                        sideResult.OpeningFacadeStartStation = appendedFacadeStart.Station;
                        sideResult.OpeningFacadeStartMarkerId = appendedFacadeStart.Reference.ElementId != null
                            ? appendedFacadeStart.Reference.ElementId
                            : ElementId.InvalidElementId;
                    }

                    if (appendedFacadeEnd != null && appendedFacadeEnd.Reference != null)
                    {
                        sideResult.OpeningFacadeEndMarkerReference = appendedFacadeEnd.Reference;
                        sideResult.OpeningFacadeEndStation = appendedFacadeEnd.Station;
                        sideResult.OpeningFacadeEndMarkerId = appendedFacadeEnd.Reference.ElementId != null
                            ? appendedFacadeEnd.Reference.ElementId
                            : ElementId.InvalidElementId;
                    }

                    if (log != null)
                    {
                        log.AppendLine("openingDimensionTerminalVerifyDeferred=post-V2-exterior-handoff");
                    }

                    // Each appended opening is checked against the filtered list, and any count
                    // other than exactly two edges with its id marks the trace. If filtering
                    // dropped its OpeningEnd, the count is 1 and the reason reads expected 2
                    // opening references, got 1.
                    foreach (OpeningPipelineTraceAuto pairTrace in pipelineTraces)
                    {
                        if (pairTrace.WasAppendedInCleanChain)
                        {
                            pairTrace.PairAppendedInAcceptedChain = acceptedEdges.Any(delegate (DimensionEdgeCandidateV5 item)
                            {
                                return item.AcceptedInFacadeChainConstruction
                                    && item.OpeningId == pairTrace.OpeningId;
                            });
                            pairTrace.AcceptedPairCountInFinalChain = acceptedEdges.Count(delegate (DimensionEdgeCandidateV5 item)
                            {
                                return item.OpeningId == pairTrace.OpeningId;
                            });
                            if (pairTrace.AcceptedPairCountInFinalChain != 2)
                            {
                                pairTrace.DeterministicRole = "ReferenceArrayAssembly";
                                pairTrace.RejectReason = "expected 2 opening references, got " + pairTrace.AcceptedPairCountInFinalChain;
                            }
                        }
                    }

                    // Committed last, so every return or exception inside the transaction rolls
                    // back all of its changes.
                    stage = "commit";
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Rolls back only a transaction that is still started. The logged stage names
                    // the step that threw, and oldDimensionDeleted shows whether the now-undone
                    // deletion had run.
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
                        log.AppendLine("oldDimensionDeleted=" + (oldDimensionDeleted ? "yes" : "no"));
                        log.AppendLine("transactionRolledBack=yes");
                        log.AppendLine("openingChainCompletionException=" + (ex != null ? ex.Message : string.Empty));
                    }
                }
            }

            // These audits run after a commit or after a caught exception. They read the side
            // result, traces, terminals and edge list as they stood when the transaction ended.
            AuditWallChainOpeningLeaksAuto(doc, sideName, sideResult, pipelineTraces, log);
            LogOpeningPipelineTraces(log, pipelineTraces);
            LogCleanOpeningPipelineAuditsAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                visibility,
                pipelineTraces,
                pairTraces,
                log);

            LogActualOpeningWidthAuditsAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                pairTraces,
                log);
            LogActualOpeningTerminalAuditAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                appendedFacadeStart,
                appendedFacadeEnd,
                log);
            LogCleanOpeningChainActualAuditAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                acceptedEdges,
                visibility,
                appendedFacadeStart,
                appendedFacadeEnd,
                unpairedRejectedCount,
                rejectedRecessWindowCount,
                log);

            LogActual410TerminatedOpeningAuditAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                acceptedEdges,
                appendedFacadeStart,
                appendedFacadeEnd,
                log);

            LogActualMarkerTerminatedOpeningAuditAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                acceptedEdges,
                appendedFacadeStart,
                appendedFacadeEnd,
                completeFacadeExtent,
                log);
            LogCurtainWallOpeningPipelineAndActualAuditAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                visibility,
                acceptedEdges,
                pipelineTraces,
                log);

            // Runs only when an extent exists, and reads whichever opening dimension id the side
            // result holds: the new one after a commit, or the old one after an exception.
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

            LogOpeningChainActualReferenceAuditAuto(
                doc,
                sideName,
                stationAxis,
                sideResult,
                null,
                visibility,
                pipelineTraces,
                log);

            LogPlanRegressionCountersAuto(
                sideName,
                visibility,
                pipelineTraces,
                sideResult,
                log);
            // Closes the log with the number of pairs that used the truncated reconstruction
            // fallback.
            if (log != null)
            {
                log.AppendLine("framePairsRejected=" + pairRejectedCount);
            }
        }
    }
}
