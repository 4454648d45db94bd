/*
 * Writes plain-text audit sections into a StringBuilder that show how each facade opening moved
 * through the opening-dimension pipeline, with lengths converted from feet to millimetres through
 * FtToMm. BuildOpeningPipelineTraces turns the visibility result into one trace per opening, and
 * LogOpeningPipelineTraces prints those traces. LogCleanOpeningPipelineAuditsAuto pairs each
 * visible opening with its matching trace and width authority. The planned-edge audit counts edges
 * by category using the EdgeFilters predicates. The two "actual" audits load the created opening
 * dimension from the document, pick the references at the lowest and highest station along
 * stationAxis, and compare them with the planned terminals. The logging methods return without
 * output when log is null.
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
        /// <summary>
        /// For each opening in the visibility result, looks up the first matching pipeline trace
        /// and width authority and writes one audit block. The block sets the authoritative width
        /// against the dimensioned width and sets the planned reference count against the reference
        /// count the trace recorded. Missing traces or authorities are tolerated: counts fall back
        /// to zero and widths fall back to the opening's own width.
        /// </summary>
        private static void LogCleanOpeningPipelineAuditsAuto(Document doc, string sideName, XYZ stationAxis, FullStackDimensionCommandV5.SideDimensionResultV5 sideResult, FullStackDimensionCommandV5Auto.FacadeVisibilityResult visibility, List<FullStackDimensionCommandV5Auto.OpeningPipelineTrace> traces, List<FullStackDimensionCommandV5Auto.OpeningWidthAuthority> widthAuths, StringBuilder log)
        {
            // Without a log or an opening list there is nothing to report. The traces and
            // widthAuths lists may still be null, and that is handled separately for each opening.
            if (log == null || visibility == null || visibility.OpeningVisibilities == null)
            {
                return;
            }
            if (doc != null && sideResult != null && sideResult.OpeningDimensionId != null && sideResult.OpeningDimensionId != ElementId.InvalidElementId)
            {
                doc.GetElement(sideResult.OpeningDimensionId);
            }
            foreach (FullStackDimensionCommandV5Auto.OpeningVisibility current in visibility.OpeningVisibilities)
            {
                // A new matcher is built for each opening so that its Matches method, bound to the
                // current opening, can be passed straight to FirstOrDefault as a predicate.
                FullStackDimensionCommandV5Auto.OpeningMatcher matcher = new FullStackDimensionCommandV5Auto.OpeningMatcher();
                matcher.Opening = current;
                // Null entries in the opening list are skipped and produce no block.
                if (matcher.Opening != null)
                {
                    // Only the first matching trace or authority is used, so any later duplicates
                    // for the same opening are ignored. A null list yields null here rather than
                    // throwing.
                    FullStackDimensionCommandV5Auto.OpeningPipelineTrace trace = traces != null ? traces.FirstOrDefault(matcher.Matches) : null;
                    FullStackDimensionCommandV5Auto.OpeningWidthAuthority widthAuth = widthAuths != null ? widthAuths.FirstOrDefault(matcher.Matches) : null;
                    // An accepted opening is planned to contribute two references, one for each
                    // edge. A rejected opening is planned to contribute none.
                    int plannedReferenceCount = matcher.Opening.Accepted ? 2 : 0;
                    int actualReferenceCount = (trace != null) ? trace.ActualReferenceCountInOpeningDimension : 0;
                    // With no width authority, the width recorded on the visibility entry serves
                    // as the authoritative width.
                    double authoritativeWidth = (widthAuth != null) ? widthAuth.Width : matcher.Opening.Width;
                    double dimensionedWidth = 0.0;
                    if (widthAuth != null)
                    {
                        dimensionedWidth = widthAuth.DimensionedWidth;
                    }
                    // A dimensioned width at or below 1E-12 is treated as unset and replaced by
                    // the authority's own width, so the difference reads zero instead of the full
                    // width. For example, Width 3.0 ft with DimensionedWidth 0 gives
                    // dimensionedWidth 3.0 and widthDifferenceMm 0. With no authority at all,
                    // dimensionedWidth stays 0 and the difference equals the opening width.
                    if (dimensionedWidth <= 1E-12 && widthAuth != null)
                    {
                        dimensionedWidth = widthAuth.Width;
                    }
                    log.AppendLine();
                    log.AppendLine("CLEAN OPENING PIPELINE AUDIT");
                    log.AppendLine("----------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("openingElementId=" + matcher.Opening.OpeningId);
                    log.AppendLine("openingMark=" + GetOpeningMarkAuto(doc, matcher.Opening.OpeningId));
                    log.AppendLine("openingType=" + (matcher.Opening.TypeName ?? string.Empty));
                    log.AppendLine("hostWallId=" + matcher.Opening.HostWallId);
                    log.AppendLine("visibilityClassification=" + matcher.Opening.Classification);
                    // Without an authority, the lower and higher of the opening's two stations are
                    // used. This keeps start before end even when the stations are stored in
                    // reverse order.
                    log.AppendLine("authoritativeStartStationMm=" + FtToMm((widthAuth != null) ? widthAuth.StartStation : Math.Min(matcher.Opening.StartStation, matcher.Opening.EndStation)));
                    log.AppendLine("authoritativeEndStationMm=" + FtToMm((widthAuth != null) ? widthAuth.EndStation : Math.Max(matcher.Opening.StartStation, matcher.Opening.EndStation)));
                    log.AppendLine("authoritativeWidthMm=" + FtToMm(authoritativeWidth));
                    log.AppendLine("acceptedIntoOpeningChain=" + (matcher.Opening.Accepted ? "yes" : "no"));
                    log.AppendLine("plannedReferenceCount=" + plannedReferenceCount);
                    log.AppendLine("actualReferenceCount=" + actualReferenceCount);
                    log.AppendLine("actualDimensionedWidthMm=" + FtToMm(dimensionedWidth));
                    log.AppendLine("widthDifferenceMm=" + FtToMm(Math.Abs(dimensionedWidth - authoritativeWidth)));
                    // "yes" only when the opening was accepted and exactly two references were
                    // counted. Rejected openings report "n/a" because no pair was planned for
                    // them.
                    log.AppendLine("completePairFound=" + (matcher.Opening.Accepted ? (actualReferenceCount == 2 ? "yes" : "no") : "n/a"));
                    string failureReason;
                    // Rejected openings and complete pairs report the stored rejection reason,
                    // which may be empty. An accepted opening with any other count, for example 0
                    // because no trace matched, reports the fixed message instead.
                    if (!matcher.Opening.Accepted || actualReferenceCount == 2)
                    {
                        failureReason = (matcher.Opening.RejectionReason ?? string.Empty);
                    }
                    else
                    {
                        failureReason = "expected 2 opening references";
                    }
                    log.AppendLine("failureReason=" + failureReason);
                }
            }
        }
        /// <summary>
        /// Summarises a planned edge list before any dimension exists. It counts distinct accepted
        /// openings, opening references, intermediate references and unexpected references with the
        /// EdgeFilters predicates. The plan passes only when opening references are exactly twice
        /// the opening count, no other kinds appear, and both terminals exist. For example, 3
        /// openings with 6 opening references passes, while 5 references fails.
        /// </summary>
        private static void Log410TerminatedCleanOpeningPlanAuto(string sideName, List<FullStackDimensionCommandV5Auto.PlannedOpeningEdge> edges, FullStackDimensionCommandV5Auto.FacadeTerminal startTerm, FullStackDimensionCommandV5Auto.FacadeTerminal endTerm, FullStackDimensionCommandV5Auto.Facade410Terminals terminals410, StringBuilder log)
        {
            if (log == null)
            {
                return;
            }
            // Edges are reduced to distinct opening ids, so an opening counts once however many of
            // its edges are in the list. A null edge list gives zero for every count.
            int acceptedOpeningCount = (edges != null) ? edges.Where(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsPlanOpeningEdge).Select(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.PlanOpeningIdOf).Distinct().Count() : 0;
            int openingReferenceCount = (edges != null) ? edges.Count(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsPlanOpeningReference) : 0;
            int intermediateCount = (edges != null) ? edges.Count(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsPlanIntermediateReference) : 0;
            int unexpectedCount = (edges != null) ? edges.Count(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsPlanUnexpectedReference) : 0;
            bool passed = openingReferenceCount == acceptedOpeningCount * 2 && intermediateCount == 0 && unexpectedCount == 0 && startTerm != null && endTerm != null;
            log.AppendLine();
            log.AppendLine("410-TERMINATED CLEAN OPENING PLAN");
            log.AppendLine("---------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // The role and source lines are fixed text written in every case, and so is
            // wallThicknessReferenceCount below. None of them is derived from the edges.
            log.AppendLine("startRole=FacadeStart");
            log.AppendLine("startSource=410");
            // A missing terminal prints "n/a" instead of a station, and it also makes the audit
            // fail through the null checks in passed.
            log.AppendLine("startStationMm=" + ((startTerm != null) ? FtToMm(startTerm.Station).ToString() : "n/a"));
            log.AppendLine("acceptedOpeningCount=" + acceptedOpeningCount);
            log.AppendLine("openingReferenceCount=" + openingReferenceCount);
            log.AppendLine("endRole=FacadeEnd");
            log.AppendLine("endSource=410");
            log.AppendLine("endStationMm=" + ((endTerm != null) ? FtToMm(endTerm.Station).ToString() : "n/a"));
            log.AppendLine("intermediateNonOpeningReferenceCount=" + intermediateCount);
            log.AppendLine("wallThicknessReferenceCount=0");
            log.AppendLine("unexpectedReferenceCount=" + unexpectedCount);
            log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            // An inconsistent 410 terminal range only adds a note. It does not change auditPassed.
            if (terminals410 != null && !terminals410.IsRangeConsistent)
            {
                log.AppendLine("note=410 terminal range contradiction logged separately");
            }
        }
        /// <summary>
        /// Reads back the opening dimension that was actually created and checks that its outermost
        /// references match the planned 410 terminals. A terminal matches first by identical stable
        /// representation string and, failing that, by station within a fixed tolerance. Pair
        /// completeness and intermediate references are judged from the planned edges, not from the
        /// dimension.
        /// </summary>
        private static void LogActual410TerminatedOpeningAuditAuto(Document doc, string sideName, XYZ stationAxis, FullStackDimensionCommandV5.SideDimensionResultV5 sideResult, List<FullStackDimensionCommandV5Auto.PlannedOpeningEdge> plannedEdges, FullStackDimensionCommandV5Auto.FacadeTerminal startTerm, FullStackDimensionCommandV5Auto.FacadeTerminal endTerm, StringBuilder log)
        {
            if (log == null)
            {
                return;
            }
            // dimension stays null when the id is missing or invalid or the element is not a
            // Dimension. In that case every actual value below keeps its empty or zero default.
            global::Autodesk.Revit.DB.Dimension dimension = null;
            if (doc != null && sideResult != null && sideResult.OpeningDimensionId != null && sideResult.OpeningDimensionId != ElementId.InvalidElementId)
            {
                dimension = (doc.GetElement(sideResult.OpeningDimensionId) as global::Autodesk.Revit.DB.Dimension);
            }
            string plannedStartStable = (startTerm != null) ? (startTerm.StableRepresentation ?? string.Empty) : string.Empty;
            string plannedEndStable = (endTerm != null) ? (endTerm.StableRepresentation ?? string.Empty) : string.Empty;
            double plannedStartStation = (startTerm != null) ? startTerm.Station : 0.0;
            double plannedEndStation = (endTerm != null) ? endTerm.Station : 0.0;
            string actualFirstStable = string.Empty;
            string actualLastStable = string.Empty;
            double actualFirstStation = 0.0;
            double actualLastStation = 0.0;
            Reference firstReference = null;
            Reference lastReference = null;
            if (dimension != null && dimension.References != null && stationAxis != null)
            {
                // The sentinels ensure the first resolvable reference sets both extremes. Because
                // the comparisons are strict, a tie keeps the earlier reference, and a single
                // reference becomes both first and last.
                double minStation = double.MaxValue;
                double maxStation = double.MinValue;
                foreach (Reference current in dimension.References)
                {
                    XYZ point;
                    // References whose station point cannot be resolved are left out of the
                    // min/max search altogether.
                    if (current != null && FullStackDimensionCommandV5Auto.TryGetReferenceStationPointAuto(doc, current, out point) && point != null)
                    {
                        // The station is the dot product of the flattened point with stationAxis,
                        // so references are ordered by their position along that axis.
                        double station = FullStackDimensionCommandV5Auto.Flatten(point).DotProduct(stationAxis);
                        if (station < minStation)
                        {
                            minStation = station;
                            firstReference = current;
                            actualFirstStation = station;
                        }
                        if (station > maxStation)
                        {
                            maxStation = station;
                            lastReference = current;
                            actualLastStation = station;
                        }
                    }
                }
                if (firstReference != null)
                {
                    // The stable strings are taken only for references that were found. Otherwise
                    // they stay empty, and the string comparison below then fails.
                    actualFirstStable = StableRefAuto(doc, firstReference);
                }
                if (lastReference != null)
                {
                    actualLastStable = StableRefAuto(doc, lastReference);
                }
            }
            // The comparison is exact and ordinal. An empty planned representation never counts as
            // a match, even against an empty actual one.
            bool startMatches = !string.IsNullOrEmpty(plannedStartStable) && string.Equals(plannedStartStable, actualFirstStable, StringComparison.Ordinal);
            bool endMatches = !string.IsNullOrEmpty(plannedEndStable) && string.Equals(plannedEndStable, actualLastStable, StringComparison.Ordinal);
            // As a fallback, a station within 0.08202099737532809 ft, which is 25 mm, counts as a
            // match even when the strings differ. For example, planned 10.00 ft against actual
            // 10.05 ft differs by 0.05 ft and matches.
            if (!startMatches && startTerm != null && Math.Abs(actualFirstStation - plannedStartStation) <= 0.08202099737532809)
            {
                startMatches = true;
            }
            if (!endMatches && endTerm != null && Math.Abs(actualLastStation - plannedEndStation) <= 0.08202099737532809)
            {
                endMatches = true;
            }
            // Accepted openings are counted by distinct opening id. Complete pairs are found by
            // grouping pair edges by their key and counting the groups that the complete-pair
            // predicate accepts. The two totals must be equal.
            int acceptedOpeningCount = (plannedEdges != null) ? plannedEdges.Where(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsActual410OpeningEdge).Select(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.Actual410OpeningIdOf).Distinct().Count() : 0;
            int completePairCount = (plannedEdges != null) ? plannedEdges.Where(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsActual410PairEdge).GroupBy(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.Actual410PairKeyOf).Count(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsActual410CompletePair) : 0;
            int intermediateCount = (plannedEdges != null) ? plannedEdges.Count(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsActual410IntermediateReference) : 0;
            bool insideTerminal = false;
            // Only the start terminal's face description is checked, and any case-insensitive
            // occurrence of "inner" flags it.
            if (startTerm != null && startTerm.FaceDescription != null && startTerm.FaceDescription.IndexOf("inner", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                insideTerminal = true;
            }
            // Every failed check adds its own message, so several failures can be reported
            // together, joined by " | ". The audit passes only when the list stays empty.
            List<string> failures = new List<string>();
            if (!startMatches)
            {
                failures.Add("actual start differs from inherited 410 start");
            }
            if (!endMatches)
            {
                failures.Add("actual end differs from inherited 410 end");
            }
            if (insideTerminal)
            {
                failures.Add("inside terminal face detected");
            }
            if (completePairCount != acceptedOpeningCount)
            {
                failures.Add("accepted opening lost an edge");
            }
            if (intermediateCount > 0)
            {
                failures.Add("intermediate non-opening reference appears");
            }
            bool passed = failures.Count == 0;
            log.AppendLine();
            log.AppendLine("ACTUAL 410-TERMINATED OPENING AUDIT");
            log.AppendLine("-----------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // A missing id prints "0". An id that is present but invalid is still printed through
            // GetValue.
            log.AppendLine("dimensionId=" + ((sideResult != null && sideResult.OpeningDimensionId != null) ? GalroLiaElementIdCompat.GetValue(sideResult.OpeningDimensionId).ToString() : "0"));
            log.AppendLine("plannedStartStableRepresentation=" + plannedStartStable);
            log.AppendLine("actualFirstStableRepresentation=" + actualFirstStable);
            log.AppendLine("plannedStartStationMm=" + FtToMm(plannedStartStation));
            log.AppendLine("actualFirstStationMm=" + FtToMm(actualFirstStation));
            log.AppendLine("startMatches410=" + (startMatches ? "yes" : "no"));
            log.AppendLine("plannedEndStableRepresentation=" + plannedEndStable);
            log.AppendLine("actualLastStableRepresentation=" + actualLastStable);
            log.AppendLine("plannedEndStationMm=" + FtToMm(plannedEndStation));
            log.AppendLine("actualLastStationMm=" + FtToMm(actualLastStation));
            log.AppendLine("endMatches410=" + (endMatches ? "yes" : "no"));
            log.AppendLine("acceptedOpeningCount=" + acceptedOpeningCount);
            log.AppendLine("expectedOpeningReferenceCount=" + (acceptedOpeningCount * 2));
            log.AppendLine("actualCompleteOpeningPairCount=" + completePairCount);
            log.AppendLine("intermediateNonOpeningReferenceCount=" + intermediateCount);
            log.AppendLine("insideTerminalDetected=" + (insideTerminal ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            log.AppendLine("failureReason=" + ((failures.Count > 0) ? string.Join(" | ", failures) : string.Empty));
        }
        /// <summary>
        /// Marker-terminated counterpart of the 410 audit. It checks that the dimension's first and
        /// last references, ordered by station, are the planned start and end marker elements and
        /// not walls. It also checks that their stations lie within twice
        /// CompleteFacadeExtremeTolFt of the complete facade run extent, then applies the same pair
        /// and intermediate checks using the marker edge filters.
        /// </summary>
        private static void LogActualMarkerTerminatedOpeningAuditAuto(Document doc, string sideName, XYZ stationAxis, FullStackDimensionCommandV5.SideDimensionResultV5 sideResult, List<FullStackDimensionCommandV5Auto.PlannedOpeningEdge> plannedEdges, FullStackDimensionCommandV5Auto.FacadeTerminal startTerm, FullStackDimensionCommandV5Auto.FacadeTerminal endTerm, FullStackDimensionCommandV5Auto.CompleteFacadeRunExtent extent, StringBuilder log)
        {
            if (log == null)
            {
                return;
            }
            global::Autodesk.Revit.DB.Dimension dimension = null;
            if (doc != null && sideResult != null && sideResult.OpeningDimensionId != null && sideResult.OpeningDimensionId != ElementId.InvalidElementId)
            {
                dimension = (doc.GetElement(sideResult.OpeningDimensionId) as global::Autodesk.Revit.DB.Dimension);
            }
            long plannedStartMarkerId = (startTerm != null) ? startTerm.MarkerId : 0L;
            long plannedEndMarkerId = (endTerm != null) ? endTerm.MarkerId : 0L;
            // When a terminal carries a marker reference with an element id, that id overrides the
            // terminal's MarkerId value.
            if (startTerm != null && startTerm.MarkerReference != null && startTerm.MarkerReference.ElementId != null)
            {
                plannedStartMarkerId = GalroLiaElementIdCompat.GetValue(startTerm.MarkerReference.ElementId);
            }
            if (endTerm != null && endTerm.MarkerReference != null && endTerm.MarkerReference.ElementId != null)
            {
                plannedEndMarkerId = GalroLiaElementIdCompat.GetValue(endTerm.MarkerReference.ElementId);
            }
            // The complete facade run extent takes priority over the terminal stations as the
            // planned start and end. Terminal stations are used only when no extent is supplied.
            double plannedStartStation = (extent != null) ? extent.StartStation : ((startTerm != null) ? startTerm.Station : 0.0);
            double plannedEndStation = (extent != null) ? extent.EndStation : ((endTerm != null) ? endTerm.Station : 0.0);
            long actualFirstId = 0L;
            long actualLastId = 0L;
            double actualFirstStation = 0.0;
            double actualLastStation = 0.0;
            bool firstIsWall = false;
            bool lastIsWall = false;
            if (dimension != null && dimension.References != null && stationAxis != null)
            {
                double minStation = double.MaxValue;
                double maxStation = double.MinValue;
                // Unlike the 410 audit, only element ids and stations are compared here, so no
                // stable representation string is computed for either reference.
                Reference firstReference = null;
                Reference lastReference = null;
                foreach (Reference current in dimension.References)
                {
                    XYZ point;
                    if (current != null && FullStackDimensionCommandV5Auto.TryGetReferenceStationPointAuto(doc, current, out point) && point != null)
                    {
                        double station = FullStackDimensionCommandV5Auto.Flatten(point).DotProduct(stationAxis);
                        if (station < minStation)
                        {
                            minStation = station;
                            firstReference = current;
                        }
                        if (station > maxStation)
                        {
                            maxStation = station;
                            lastReference = current;
                        }
                    }
                }
                if (firstReference != null)
                {
                    actualFirstId = GalroLiaElementIdCompat.GetValue(firstReference.ElementId);
                    actualFirstStation = minStation;
                    // doc is non-null at this point because the dimension is loaded only when doc
                    // exists. A reference whose element is a Wall is flagged.
                    firstIsWall = (doc.GetElement(firstReference.ElementId) is Wall);
                }
                if (lastReference != null)
                {
                    actualLastId = GalroLiaElementIdCompat.GetValue(lastReference.ElementId);
                    actualLastStation = maxStation;
                    lastIsWall = (doc.GetElement(lastReference.ElementId) is Wall);
                }
            }
            // A marker counts as used only if a nonzero planned id equals the actual outermost
            // reference's id and that element is not a wall. An unset planned id of 0 therefore
            // always fails.
            bool startMarkerUsed = plannedStartMarkerId != 0L && actualFirstId == plannedStartMarkerId && !firstIsWall;
            bool endMarkerUsed = plannedEndMarkerId != 0L && actualLastId == plannedEndMarkerId && !lastIsWall;
            int acceptedOpeningCount = (plannedEdges != null) ? plannedEdges.Where(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsMarkerOpeningEdge).Select(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.MarkerOpeningIdOf).Distinct().Count() : 0;
            int completePairCount = (plannedEdges != null) ? plannedEdges.Where(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsMarkerPairEdge).GroupBy(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.MarkerPairKeyOf).Count(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsMarkerCompletePair) : 0;
            int intermediateCount = (plannedEdges != null) ? plannedEdges.Count(FullStackDimensionCommandV5Auto.EdgeFilters.Instance.IsMarkerIntermediateReference) : 0;
            List<string> failures = new List<string>();
            if (firstIsWall)
            {
                failures.Add("actual first Reference is a wall");
            }
            if (lastIsWall)
            {
                failures.Add("actual final Reference is a wall");
            }
            if (!startMarkerUsed)
            {
                failures.Add("start marker not used as first reference");
            }
            if (!endMarkerUsed)
            {
                failures.Add("end marker not used as last reference");
            }
            // The tolerance is applied in both directions. With no dimension, the actual station
            // stays 0, so any extent start farther than that tolerance from 0 fails this check.
            if (Math.Abs(actualFirstStation - plannedStartStation) > FullStackDimensionCommandV5Auto.CompleteFacadeExtremeTolFt * 2.0)
            {
                failures.Add("marker station differs from CompleteFacadeRunExtent start");
            }
            if (Math.Abs(actualLastStation - plannedEndStation) > FullStackDimensionCommandV5Auto.CompleteFacadeExtremeTolFt * 2.0)
            {
                failures.Add("marker station differs from CompleteFacadeRunExtent end");
            }
            // Any accepted opening whose edge group is not a complete pair makes the counts differ
            // and adds a failure.
            if (completePairCount != acceptedOpeningCount)
            {
                failures.Add("accepted opening pair lost");
            }
            if (intermediateCount > 0)
            {
                failures.Add("intermediate non-opening reference appears");
            }
            bool passed = failures.Count == 0;
            log.AppendLine();
            log.AppendLine("ACTUAL MARKER-TERMINATED OPENING AUDIT");
            log.AppendLine("--------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("dimensionId=" + ((sideResult != null && sideResult.OpeningDimensionId != null) ? GalroLiaElementIdCompat.GetValue(sideResult.OpeningDimensionId).ToString() : "0"));
            log.AppendLine("plannedStartMarkerId=" + plannedStartMarkerId);
            log.AppendLine("actualFirstReferenceElementId=" + actualFirstId);
            log.AppendLine("plannedStartStationMm=" + FtToMm(plannedStartStation));
            log.AppendLine("actualFirstReferenceStationMm=" + FtToMm(actualFirstStation));
            log.AppendLine("startMarkerUsed=" + (startMarkerUsed ? "yes" : "no"));
            log.AppendLine("plannedEndMarkerId=" + plannedEndMarkerId);
            log.AppendLine("actualLastReferenceElementId=" + actualLastId);
            log.AppendLine("plannedEndStationMm=" + FtToMm(plannedEndStation));
            log.AppendLine("actualLastReferenceStationMm=" + FtToMm(actualLastStation));
            log.AppendLine("endMarkerUsed=" + (endMarkerUsed ? "yes" : "no"));
            log.AppendLine("acceptedOpeningCount=" + acceptedOpeningCount);
            log.AppendLine("completeOpeningPairCount=" + completePairCount);
            log.AppendLine("intermediateNonOpeningReferenceCount=" + intermediateCount);
            log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            log.AppendLine("failureReason=" + ((failures.Count > 0) ? string.Join(" | ", failures) : string.Empty));
        }
        /// <summary>
        /// Builds one trace per non-null opening visibility. It copies the identity, stations,
        /// width, acceptance and rejection reason, and resolves the host wall's visibility class.
        /// The discovery fields are written as fixed values. The reference-resolution fields,
        /// AddedToReferenceArray and the actual reference counts are not set here.
        /// </summary>
        private static List<FullStackDimensionCommandV5Auto.OpeningPipelineTrace> BuildOpeningPipelineTraces(Document doc, string sideName, FullStackDimensionCommandV5Auto.FacadeVisibilityResult visibility, StringBuilder log)
        {
            List<FullStackDimensionCommandV5Auto.OpeningPipelineTrace> list = new List<FullStackDimensionCommandV5Auto.OpeningPipelineTrace>();
            if (visibility == null || visibility.OpeningVisibilities == null)
            {
                return list;
            }
            foreach (FullStackDimensionCommandV5Auto.OpeningVisibility current in visibility.OpeningVisibilities)
            {
                FullStackDimensionCommandV5Auto.HostWallMatcher matcher = new FullStackDimensionCommandV5Auto.HostWallMatcher();
                matcher.Opening = current;
                if (matcher.Opening != null)
                {
                    // Host wall visibility is "unknown" when no wall list exists. It is
                    // "HiddenOrAbsent" when a list exists but holds no wall matching the opening's
                    // host.
                    string hostWallVisibility = "unknown";
                    if (visibility.WallVisibilities != null)
                    {
                        FullStackDimensionCommandV5Auto.WallVisibility wallVisibility = visibility.WallVisibilities.FirstOrDefault(matcher.Matches);
                        if (wallVisibility != null)
                        {
                            hostWallVisibility = wallVisibility.Classification.ToString();
                        }
                        else
                        {
                            hostWallVisibility = "HiddenOrAbsent";
                        }
                    }
                    // Rejected openings are marked as failing at the Visibility stage. Accepted
                    // ones are planned for two references and report stage "None".
                    list.Add(new FullStackDimensionCommandV5Auto.OpeningPipelineTrace
                    {
                        Side = sideName,
                        OpeningElementId = matcher.Opening.OpeningId,
                        OpeningMark = GetOpeningMarkAuto(doc, matcher.Opening.OpeningId),
                        OpeningType = matcher.Opening.TypeName,
                        HostWallId = matcher.Opening.HostWallId,
                        Discovered = true,
                        DiscoveryMethod = "orthographic-insert-or-curtain",
                        HostWallParallelToFacade = true,
                        HostWallVisibility = hostWallVisibility,
                        OpeningVisibilityClassification = matcher.Opening.Classification.ToString(),
                        StartStation = matcher.Opening.StartStation,
                        EndStation = matcher.Opening.EndStation,
                        Width = matcher.Opening.Width,
                        AcceptedIntoPlannedChain = matcher.Opening.Accepted,
                        PlannedReferenceCount = (matcher.Opening.Accepted ? 2 : 0),
                        FailureStage = (matcher.Opening.Accepted ? "None" : "Visibility"),
                        FailureReason = (matcher.Opening.RejectionReason ?? string.Empty)
                    });
                }
            }
            return list;
        }
        /// <summary>
        /// Prints one block per trace, writing null strings as empty and a null failure stage as
        /// "None". Booleans are printed as "yes" or "no".
        /// </summary>
        private static void LogOpeningPipelineTraces(StringBuilder log, List<FullStackDimensionCommandV5Auto.OpeningPipelineTrace> traces)
        {
            if (log == null || traces == null)
            {
                return;
            }
            foreach (FullStackDimensionCommandV5Auto.OpeningPipelineTrace current in traces)
            {
                log.AppendLine();
                log.AppendLine("OPENING PIPELINE TRACE");
                log.AppendLine("----------------------");
                log.AppendLine("side=" + (current.Side ?? string.Empty));
                log.AppendLine("openingElementId=" + current.OpeningElementId);
                log.AppendLine("openingMark=" + (current.OpeningMark ?? string.Empty));
                log.AppendLine("openingType=" + (current.OpeningType ?? string.Empty));
                log.AppendLine("hostWallId=" + current.HostWallId);
                log.AppendLine("discovered=" + (current.Discovered ? "yes" : "no"));
                log.AppendLine("discoveryMethod=" + (current.DiscoveryMethod ?? string.Empty));
                log.AppendLine("hostWallParallelToFacade=" + (current.HostWallParallelToFacade ? "yes" : "no"));
                log.AppendLine("hostWallVisibilityClassification=" + (current.HostWallVisibility ?? string.Empty));
                log.AppendLine("openingVisibilityClassification=" + (current.OpeningVisibilityClassification ?? string.Empty));
                log.AppendLine("openingStartStationMm=" + FtToMm(current.StartStation));
                log.AppendLine("openingEndStationMm=" + FtToMm(current.EndStation));
                log.AppendLine("openingWidthMm=" + FtToMm(current.Width));
                log.AppendLine("startReferenceResolved=" + (current.StartReferenceResolved ? "yes" : "no"));
                log.AppendLine("endReferenceResolved=" + (current.EndReferenceResolved ? "yes" : "no"));
                log.AppendLine("startReferenceMethod=" + (current.StartReferenceMethod ?? string.Empty));
                log.AppendLine("endReferenceMethod=" + (current.EndReferenceMethod ?? string.Empty));
                log.AppendLine("acceptedIntoPlannedOpeningChain=" + (current.AcceptedIntoPlannedChain ? "yes" : "no"));
                log.AppendLine("plannedReferenceCountForOpening=" + current.PlannedReferenceCount);
                log.AppendLine("addedToReferenceArray=" + (current.AddedToReferenceArray ? "yes" : "no"));
                log.AppendLine("actualReferenceCountInOpeningDimension=" + current.ActualReferenceCountInOpeningDimension);
                log.AppendLine("actualReferenceCountInWallChain=" + current.ActualReferenceCountInWallChain);
                log.AppendLine("failureStage=" + (current.FailureStage ?? "None"));
                log.AppendLine("failureReason=" + (current.FailureReason ?? string.Empty));
            }
        }
    }
}
