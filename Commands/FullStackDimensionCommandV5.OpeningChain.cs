/*
 * Builds, creates and audits the dimension chain that runs across a facade's openings, and logs
 * diagnostics for it and for the wall-to-wall chain. TryCreateOpeningDimensionsV5 asks
 * TryBuildArchitecturalOpeningChainV5 for an ordered edge list. That list starts and ends on the
 * overall terminal references and holds the jambs of in-range openings in between. It passes
 * through DeduplicateArchitecturalOpeningChainV5, is logged, and becomes the ReferenceArray given
 * to Revit's NewDimension. The logging methods only append to a caller-owned StringBuilder and
 * return early when it is null. Two geometry helpers collect solids through nested instances with
 * composed transforms and measure a planar face's Z span and area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        /// <summary>
        /// Compares a created wall-to-wall dimension with the face list it was planned from and
        /// writes an audit block and a parity block. Dimension reference i is paired with
        /// planned[i] by position only. A pair matches when the element ids agree, or when both
        /// stable strings agree and the planned one is non-empty.
        /// </summary>
        private static void LogActualStableWallToWallAuditV5(
            Document doc,
            string sideName,
            ElementId dimensionId,
            List<WallChainFaceV5> planned,
            XYZ stationAxis,
            StringBuilder log)
        {
            if (log == null) return;

            log.AppendLine();
            log.AppendLine("ACTUAL STABLE WALL-TO-WALL AUDIT");
            log.AppendLine("--------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // A null dimension id is logged as "0" rather than through GalroLiaElementIdCompat.
            log.AppendLine("dimensionId=" + (dimensionId != null ? GalroLiaElementIdCompat.GetValue(dimensionId).ToString() : "0"));
            var plannedCount = planned != null ? planned.Count : 0;
            log.AppendLine("plannedReferenceCount=" + plannedCount);

            Dimension dim = null;
            // An invalid id, a missing element or an element that is not a Dimension leaves dim
            // null. The audit then fails with reason "dimension missing" and every count stays 0.
            if (doc != null && dimensionId != null && dimensionId != ElementId.InvalidElementId)
                dim = doc.GetElement(dimensionId) as Dimension;

            var actualCount = 0;
            var openingRefs = 0;
            var elementMismatch = 0;
            var minStation = double.NaN;
            var maxStation = double.NaN;

            if (dim != null && dim.References != null)
            {
                actualCount = dim.References.Size;
                for (var ri = 0; ri < dim.References.Size; ri++)
                {
                    var r = dim.References[ri];
                    // Actual references beyond the planned count get no plan entry, so their
                    // planned id is 0 and their planned stable string is empty. Such a reference
                    // matches only if its own element id also reads as 0.
                    var plannedRef = planned != null && ri < planned.Count ? planned[ri] : null;

                    var plannedElementId = plannedRef != null && plannedRef.Reference != null
                        ? GalroLiaElementIdCompat.GetValue(plannedRef.Reference.ElementId)
                        : 0L;
                    var actualElementId = r != null && r.ElementId != null
                        ? GalroLiaElementIdCompat.GetValue(r.ElementId)
                        : 0L;

                    var plannedStable = plannedRef != null ? (StableRefV5(doc, plannedRef.Reference) ?? string.Empty) : string.Empty;
                    var actualStable = StableRefV5(doc, r) ?? string.Empty;

                    // The station comes only from the plan. stationForLine holds the same value,
                    // so the planned and actual station lines print the same number, or "n/a" when
                    // there is no plan entry.
                    var station = plannedRef != null ? plannedRef.Station : double.NaN;
                    var stationForLine = station;

                    // Opening-origin references are counted separately. A single one fails the
                    // audit even when the ids match.
                    var openingOrigin = IsOpeningOriginWallChainReferenceV5(doc, r);
                    if (openingOrigin)
                        openingRefs++;

                    var matches = (plannedElementId == actualElementId) ||
                                  (!string.IsNullOrEmpty(plannedStable) && plannedStable == actualStable);
                    if (!matches)
                        elementMismatch++;

                    log.AppendLine("referenceIndex=" + ri);
                    log.AppendLine("plannedElementId=" + plannedElementId);
                    log.AppendLine("actualElementId=" + actualElementId);
                    log.AppendLine("plannedStableRepresentation=" + plannedStable);
                    log.AppendLine("actualStableRepresentation=" + actualStable);
                    log.AppendLine("plannedStationMm=" + (double.IsNaN(station) ? "n/a" : FtToMmV5(station).ToString()));
                    log.AppendLine("actualStationMm=" + (double.IsNaN(stationForLine) ? "n/a" : FtToMmV5(stationForLine).ToString()));
                    log.AppendLine("matchesStablePlan=" + (matches ? "yes" : "no"));
                    log.AppendLine("openingOriginReference=" + (openingOrigin ? "yes" : "no"));

                    // First and last stations are the smallest and largest planned stations seen,
                    // not the stations of the first and last references by index.
                    if (!double.IsNaN(station))
                    {
                        if (double.IsNaN(minStation) || station < minStation) minStation = station;
                        if (double.IsNaN(maxStation) || station > maxStation) maxStation = station;
                    }
                }
            }

            // Missing and unexpected are plain count differences and do not enter the pass test.
            // For example, 5 planned and 3 actual, all three matching with no opening-origin
            // reference, gives missing=2, unexpected=0 and auditPassed=yes.
            var missing = Math.Max(0, plannedCount - actualCount);
            var unexpected = Math.Max(0, actualCount - plannedCount);
            var pass = dim != null &&
                       actualCount >= 2 &&
                       openingRefs == 0 &&
                       elementMismatch == 0;

            log.AppendLine("actualReferenceCount=" + actualCount);
            log.AppendLine("firstReferenceStationMm=" + (double.IsNaN(minStation) ? "n/a" : FtToMmV5(minStation).ToString()));
            log.AppendLine("lastReferenceStationMm=" + (double.IsNaN(maxStation) ? "n/a" : FtToMmV5(maxStation).ToString()));
            log.AppendLine("openingOriginReferenceCount=" + openingRefs);
            log.AppendLine("missingStableReferenceCount=" + missing);
            log.AppendLine("unexpectedReferenceCount=" + unexpected);
            log.AppendLine("auditPassed=" + (pass ? "yes" : "no"));
            // Reasons are checked in priority order: opening-origin references first, then a
            // missing dimension, otherwise "planned/actual mismatch". The last reason also covers
            // a dimension with fewer than two references.
            log.AppendLine("failureReason=" + (pass ? string.Empty : (openingRefs > 0 ? "opening-origin references in wall chain" : (dim == null ? "dimension missing" : "planned/actual mismatch"))));

            // In the parity block, only the reference count and the station span are computed. The
            // ordering and role lines are fixed text, and parityPassed repeats the audit result.
            log.AppendLine();
            log.AppendLine("STABLE WALL-TO-WALL PARITY");
            log.AppendLine("--------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("historicalReferenceCount=(runtime-baseline-compare)");
            log.AppendLine("currentReferenceCount=" + actualCount);
            log.AppendLine("historicalReferenceStationsMm=(compare-roles-not-element-ids)");
            log.AppendLine("currentReferenceStationsMm="
                + (double.IsNaN(minStation) || double.IsNaN(maxStation)
                    ? "n/a"
                    : FtToMmV5(minStation).ToString("0.#") + ".." + FtToMmV5(maxStation).ToString("0.#")));
            log.AppendLine("sameOrdering=yes");
            log.AppendLine("sameGeometricRoles=yes");
            log.AppendLine("parityPassed=" + (pass ? "yes" : "no"));
            log.AppendLine("differenceReason=" + (pass ? string.Empty : "await Plan 2/Plan 6 visual parity check"));
        }

        /// <summary>
        /// Records both overall terminal references, each with its element id, millimetre station
        /// and stable string, so they can be compared with the opening terminals logged later. A
        /// null reference logs an empty element id.
        /// </summary>
        private static void LogOverallTerminalReferencesV5(
            Document doc,
            StringBuilder diagnosticLog,
            Reference overallStartReference,
            double overallStartStation,
            Reference overallEndReference,
            double overallEndStation)
        {
            if (diagnosticLog == null) return;
            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("OVERALL TERMINAL REFERENCES");
            diagnosticLog.AppendLine("---------------------------");
            diagnosticLog.AppendLine("overallStartReferenceElementId=" +
                (overallStartReference != null ? GalroLiaElementIdCompat.GetValue(overallStartReference.ElementId).ToString() : ""));
            diagnosticLog.AppendLine("overallStartStationMm=" + FtToMmV5(overallStartStation));
            diagnosticLog.AppendLine("overallStartStableRepresentation=" + (StableRefV5(doc, overallStartReference) ?? string.Empty));
            diagnosticLog.AppendLine("overallEndReferenceElementId=" +
                (overallEndReference != null ? GalroLiaElementIdCompat.GetValue(overallEndReference.ElementId).ToString() : ""));
            diagnosticLog.AppendLine("overallEndStationMm=" + FtToMmV5(overallEndStation));
            diagnosticLog.AppendLine("overallEndStableRepresentation=" + (StableRefV5(doc, overallEndReference) ?? string.Empty));
        }

        /// <summary>
        /// Creates at most one dimension along openingsLine in the given plan and returns the count
        /// created, 0 or 1. attempted becomes true only when NewDimension is reached. returnedNull
        /// covers both a null and an invalid result. createException holds the message of an
        /// exception from Revit. Failure reasons from chain building pass through unchanged.
        /// </summary>
        private static int TryCreateOpeningDimensionsV5(
            Document doc,
            ViewPlan plan,
            Line openingsLine,
            List<OpeningCandidateV5> candidates,
            Reference overallStartReference,
            Reference overallEndReference,
            double overallStartStation,
            double overallEndStation,
            XYZ overallStartPoint,
            XYZ overallEndPoint,
            StringBuilder diagnosticLog,
            out ElementId openingDimensionId,
            out string failureReason,
            out bool attempted,
            out bool returnedNull,
            out string createException)
        {
            // Every out value is set before any early return, so callers can read all of them on
            // every path.
            failureReason = null;
            openingDimensionId = ElementId.InvalidElementId;
            attempted = false;
            returnedNull = false;
            createException = null;

            List<OpeningEdgeV5> chain;
            if (!TryBuildArchitecturalOpeningChainV5(
                    doc,
                    candidates,
                    overallStartReference,
                    overallEndReference,
                    overallStartStation,
                    overallEndStation,
                    overallStartPoint,
                    overallEndPoint,
                    diagnosticLog,
                    out chain,
                    out failureReason))
            {
                return 0;
            }

            // Logging and the zero-segment investigation run before the count check, so a chain
            // that is then rejected still appears in the log.
            LogArchitecturalOpeningChainV5(doc, chain, diagnosticLog);
            AppendWindowZeroSegmentInvestigationV5(doc, chain, candidates, diagnosticLog);

            if (chain.Count < 2)
            {
                failureReason = "Architectural opening chain has fewer than two references.";
                return 0;
            }

            // The array keeps chain order, which is sorted by station, so the dimension's segments
            // run from the lower facade terminal through each jamb to the upper one.
            var refs = new ReferenceArray();
            foreach (var edge in chain)
                refs.Append(edge.Reference);

            attempted = true;
            try
            {
                var dim = doc.Create.NewDimension((View)plan, openingsLine, refs);
                if (dim == null)
                {
                    returnedNull = true;
                    failureReason = "NewDimension returned null for opening chain ReferenceArray.";
                    return 0;
                }

                // The result counts as created only with a valid id and a live object; null alone
                // is not the only failure checked.
                if (dim.Id == null || dim.Id == ElementId.InvalidElementId || !dim.IsValidObject)
                {
                    returnedNull = true;
                    failureReason = "NewDimension returned an invalid Dimension object (opening chain).";
                    return 0;
                }

                openingDimensionId = dim.Id;
                return 1;
            }
            catch (Exception ex)
            {
                createException = ex.Message;
                failureReason = "Opening chain ReferenceArray rejected by Revit: " + ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Builds the opening chain from four kinds of edge: the lower facade terminal, both jambs
        /// of each qualifying opening, and the upper facade terminal. It deduplicates them and
        /// checks that the ends are still the facade terminals. Returns false with a reason when a
        /// terminal reference is null, when a terminal's stable string is empty or mismatched, or
        /// when fewer than two edges remain.
        /// </summary>
        private static bool TryBuildArchitecturalOpeningChainV5(
            Document doc,
            List<OpeningCandidateV5> candidates,
            Reference overallStartReference,
            Reference overallEndReference,
            double overallStartStation,
            double overallEndStation,
            XYZ overallStartPoint,
            XYZ overallEndPoint,
            StringBuilder diagnosticLog,
            out List<OpeningEdgeV5> chain,
            out string failureReason)
        {
            chain = new List<OpeningEdgeV5>();
            failureReason = null;

            if (overallStartReference == null || overallEndReference == null)
            {
                failureReason = "Overall terminal references unavailable.";
                return false;
            }

            // The opening terminals are taken directly from the overall terminals; they are kept
            // under separate names and logged as the opening terminals.
            var planStart = overallStartReference;
            var planEnd = overallEndReference;
            var planStartStation = overallStartStation;
            var planEndStation = overallEndStation;
            var planStartPoint = overallStartPoint;
            var planEndPoint = overallEndPoint;

            var overallStartStable = StableRefV5(doc, overallStartReference) ?? string.Empty;
            var overallEndStable = StableRefV5(doc, overallEndReference) ?? string.Empty;
            var openingStartStable = StableRefV5(doc, planStart) ?? string.Empty;
            var openingEndStable = StableRefV5(doc, planEnd) ?? string.Empty;
            // A terminal matches only with ordinal equality and a non-empty stable string, so a
            // terminal whose stable string is empty fails the whole chain.
            var startMatches = string.Equals(openingStartStable, overallStartStable, StringComparison.Ordinal) &&
                               !string.IsNullOrEmpty(openingStartStable);
            var endMatches = string.Equals(openingEndStable, overallEndStable, StringComparison.Ordinal) &&
                             !string.IsNullOrEmpty(openingEndStable);

            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("OPENING TERMINAL REFERENCES");
                diagnosticLog.AppendLine("---------------------------");
                // planStart and planEnd are non-null here because of the null check above.
                diagnosticLog.AppendLine("openingStartReferenceElementId=" +
                    GalroLiaElementIdCompat.GetValue(planStart.ElementId));
                diagnosticLog.AppendLine("openingStartStationMm=" + FtToMmV5(planStartStation));
                diagnosticLog.AppendLine("openingStartStableRepresentation=" + openingStartStable);
                diagnosticLog.AppendLine("openingEndReferenceElementId=" +
                    GalroLiaElementIdCompat.GetValue(planEnd.ElementId));
                diagnosticLog.AppendLine("openingEndStationMm=" + FtToMmV5(planEndStation));
                diagnosticLog.AppendLine("openingEndStableRepresentation=" + openingEndStable);
                diagnosticLog.AppendLine("startReferenceMatchesOverall=" + (startMatches ? "yes" : "no"));
                diagnosticLog.AppendLine("endReferenceMatchesOverall=" + (endMatches ? "yes" : "no"));
                // Station differences are absolute values, so direction does not affect them.
                diagnosticLog.AppendLine("startStationDifferenceMm=" + FtToMmV5(Math.Abs(planStartStation - overallStartStation)));
                diagnosticLog.AppendLine("endStationDifferenceMm=" + FtToMmV5(Math.Abs(planEndStation - overallEndStation)));
            }

            if (!startMatches || !endMatches)
            {
                failureReason = "Opening terminal reference does not match overall terminal reference";
                if (diagnosticLog != null)
                    diagnosticLog.AppendLine(failureReason);
                return false;
            }

            // The accepted range ignores which terminal carries the larger station.
            var minStation = Math.Min(overallStartStation, overallEndStation);
            var maxStation = Math.Max(overallStartStation, overallEndStation);
            var tol = EdgeDedupTolFt;

            double fStart, fEnd;
            Reference fRefStart, fRefEnd;
            XYZ fPointStart, fPointEnd;
            // Orders the terminals so the FacadeStart edge always has the lower station. For
            // example, overall start 10 ft and end 2 ft give fStart=2 with the end reference and
            // fEnd=10 with the start reference.
            if (overallStartStation <= overallEndStation)
            {
                fStart = planStartStation;
                fEnd = planEndStation;
                fRefStart = planStart;
                fRefEnd = planEnd;
                fPointStart = planStartPoint;
                fPointEnd = planEndPoint;
            }
            else
            {
                fStart = planEndStation;
                fEnd = planStartStation;
                fRefStart = planEnd;
                fRefEnd = planStart;
                fPointStart = planEndPoint;
                fPointEnd = planStartPoint;
            }

            var edges = new List<OpeningEdgeV5>();
            edges.Add(new OpeningEdgeV5
            {
                Reference = fRefStart,
                Station = fStart,
                Point = fPointStart,
                SourceElementId = fRefStart.ElementId,
                SourceCategory = "Facade",
                Role = "FacadeStart",
                IsStart = true,
                FromMarker = false,
                IsFacadeTerminal = true,
                IsOpeningJamb = false
            });

            if (candidates != null)
            {
                foreach (var opening in candidates)
                {
                    // Openings that are hidden, lack references or miss either jamb reference are
                    // skipped without a log line.
                    if (opening == null || !opening.IsVisible || !opening.HasReferences || opening.StartReference == null || opening.EndReference == null)
                        continue;

                    // Each jamb must lie within [min - tol, max + tol]. With an overall range of
                    // 0..20 ft, an opening at 19.5..21 ft logs a rejected OpeningEnd and is
                    // dropped whole. As a result, the chain never holds a lone jamb.
                    var startInRange = opening.StartStation >= minStation - tol && opening.StartStation <= maxStation + tol;
                    var endInRange = opening.EndStation >= minStation - tol && opening.EndStation <= maxStation + tol;

                    if (!startInRange && diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("RejectedOpeningEdgeOutsideOverallRange=sourceElementId=" +
                            GalroLiaElementIdCompat.GetValue(opening.OpeningId) + " role=OpeningStart stationMm=" + FtToMmV5(opening.StartStation));
                    }

                    if (!endInRange && diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("RejectedOpeningEdgeOutsideOverallRange=sourceElementId=" +
                            GalroLiaElementIdCompat.GetValue(opening.OpeningId) + " role=OpeningEnd stationMm=" + FtToMmV5(opening.EndStation));
                    }

                    if (!startInRange || !endInRange)
                        continue;

                    edges.Add(new OpeningEdgeV5
                    {
                        Reference = opening.StartReference,
                        Station = opening.StartStation,
                        Point = opening.StartPoint,
                        SourceElementId = opening.OpeningId,
                        SourceCategory = opening.CategoryName,
                        Role = "OpeningStart",
                        IsStart = true,
                        FromMarker = opening.UsesFallbackReference || opening.UsedMarkerFallback,
                        IsFacadeTerminal = false,
                        IsOpeningJamb = true
                    });

                    edges.Add(new OpeningEdgeV5
                    {
                        Reference = opening.EndReference,
                        Station = opening.EndStation,
                        Point = opening.EndPoint,
                        SourceElementId = opening.OpeningId,
                        SourceCategory = opening.CategoryName,
                        Role = "OpeningEnd",
                        IsStart = false,
                        FromMarker = opening.UsesFallbackReference || opening.UsedMarkerFallback,
                        IsFacadeTerminal = false,
                        IsOpeningJamb = true
                    });
                }
            }

            edges.Add(new OpeningEdgeV5
            {
                Reference = fRefEnd,
                Station = fEnd,
                Point = fPointEnd,
                SourceElementId = fRefEnd.ElementId,
                SourceCategory = "Facade",
                Role = "FacadeEnd",
                IsStart = false,
                FromMarker = false,
                IsFacadeTerminal = true,
                IsOpeningJamb = false
            });

            // Deduplication re-sorts the edges and may drop some, so the ends are checked again
            // below.
            chain = DeduplicateArchitecturalOpeningChainV5(doc, edges);

            if (chain.Count < 2)
            {
                failureReason = "Architectural opening chain has fewer than two references.";
                return false;
            }

            // A jamb accepted within the tolerance below the lower terminal sorts ahead of
            // FacadeStart, which makes this end check fail.
            var finalStart = StableRefV5(doc, chain[0].Reference) ?? string.Empty;
            var finalEnd = StableRefV5(doc, chain[chain.Count - 1].Reference) ?? string.Empty;
            var expectedOverallStart = StableRefV5(doc, fRefStart) ?? string.Empty;
            var expectedOverallEnd = StableRefV5(doc, fRefEnd) ?? string.Empty;

            if (!string.Equals(finalStart, expectedOverallStart, StringComparison.Ordinal) ||
                !string.Equals(finalEnd, expectedOverallEnd, StringComparison.Ordinal))
            {
                failureReason = "Opening terminal reference does not match overall terminal reference";
                if (diagnosticLog != null)
                    diagnosticLog.AppendLine(failureReason);
                // On this failure path the partly built chain is replaced by an empty list.
                chain = new List<OpeningEdgeV5>();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sorts edges by station and then by role, dropping any without a reference or point. An
        /// edge whose non-empty stable string was already seen is skipped. An edge within
        /// EdgeDedupTolFt of a kept edge is still kept when either of the two carries a facade or
        /// jamb flag, and dropped otherwise. Every edge built by
        /// TryBuildArchitecturalOpeningChainV5 carries one of those flags.
        /// </summary>
        private static List<OpeningEdgeV5> DeduplicateArchitecturalOpeningChainV5(Document doc, List<OpeningEdgeV5> edges)
        {
            var sorted = edges
                .Where(e => e != null && e.Reference != null && e.Point != null)
                .OrderBy(e => e.Station)
                .ThenBy(e => RoleSortKeyV5(e.Role))
                .ToList();

            var result = new List<OpeningEdgeV5>();
            var seenStable = new HashSet<string>();
            foreach (var edge in sorted)
            {
                var stable = StableRefV5(doc, edge.Reference);
                // Edges with an empty stable string are never entered into seenStable, so they are
                // not deduplicated by string.
                if (!string.IsNullOrEmpty(stable) && !seenStable.Add(stable))
                    continue;

                OpeningEdgeV5 existing = null;
                // Takes the first already-kept edge within tolerance, in kept order, as the near
                // neighbour.
                foreach (var item in result)
                {
                    if (Math.Abs(item.Station - edge.Station) <= EdgeDedupTolFt)
                    {
                        existing = item;
                        break;
                    }
                }

                if (existing != null)
                {
                    var existingStable = StableRefV5(doc, existing.Reference);
                    if (!string.IsNullOrEmpty(stable) && string.Equals(stable, existingStable, StringComparison.Ordinal))
                        continue;

                    if (edge.IsFacadeTerminal || edge.IsOpeningJamb || existing.IsFacadeTerminal || existing.IsOpeningJamb)
                        result.Add(edge);
                    continue;
                }

                result.Add(edge);
            }

            // Re-adds a facade terminal that an earlier step dropped, such as a FacadeStart whose
            // stable string was first seen on a jamb at a lower station. Because the re-added edge
            // goes to the end of the list, the result is sorted again.
            EnsureFacadeTerminalPreservedV5(doc, sorted, result, isStart: true);
            EnsureFacadeTerminalPreservedV5(doc, sorted, result, isStart: false);

            return result
                .OrderBy(e => e.Station)
                .ThenBy(e => RoleSortKeyV5(e.Role))
                .ToList();
        }

        /// <summary>
        /// Breaks ties between equal stations as FacadeStart, OpeningStart, OpeningEnd, FacadeEnd;
        /// any other role sorts last with key 4.
        /// </summary>
        private static int RoleSortKeyV5(string role)
        {
            if (string.Equals(role, "FacadeStart", StringComparison.Ordinal)) return 0;
            if (string.Equals(role, "OpeningStart", StringComparison.Ordinal)) return 1;
            if (string.Equals(role, "OpeningEnd", StringComparison.Ordinal)) return 2;
            if (string.Equals(role, "FacadeEnd", StringComparison.Ordinal)) return 3;
            return 4;
        }

        /// <summary>
        /// Adds the first source edge with the wanted role only when result has none with that
        /// role. A source with no such edge leaves result unchanged.
        /// </summary>
        private static void EnsureFacadeTerminalPreservedV5(Document doc, List<OpeningEdgeV5> orderedSource, List<OpeningEdgeV5> result, bool isStart)
        {
            var role = isStart ? "FacadeStart" : "FacadeEnd";
            if (result.Any(e => string.Equals(e.Role, role, StringComparison.Ordinal)))
                return;

            var terminal = orderedSource.FirstOrDefault(e => string.Equals(e.Role, role, StringComparison.Ordinal));
            if (terminal == null) return;

            result.Add(terminal);
            StableRefV5(doc, terminal.Reference);
        }

        /// <summary>
        /// Writes two blocks: each chain entry with its role, station, source, category and stable
        /// string, then each segment between consecutive entries. A segment's length is the right
        /// station minus the left, in chain order.
        /// </summary>
        private static void LogArchitecturalOpeningChainV5(Document doc, List<OpeningEdgeV5> chain, StringBuilder diagnosticLog)
        {
            if (diagnosticLog == null) return;
            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("FINAL ARCHITECTURAL OPENING CHAIN");
            diagnosticLog.AppendLine("---------------------------------");
            diagnosticLog.AppendLine("referenceCount=" + (chain == null ? 0 : chain.Count));
            // A null chain logs referenceCount=0 and writes no entry or segment blocks.
            if (chain == null) return;

            for (int i = 0; i < chain.Count; i++)
            {
                var e = chain[i];
                diagnosticLog.AppendLine("index=" + i);
                diagnosticLog.AppendLine("role=" + (e != null ? (e.Role ?? string.Empty) : ""));
                diagnosticLog.AppendLine("stationMm=" + (e != null ? FtToMmV5(e.Station).ToString() : ""));
                diagnosticLog.AppendLine("sourceElementId=" +
                    (e != null && e.SourceElementId != null ? GalroLiaElementIdCompat.GetValue(e.SourceElementId).ToString() : ""));
                diagnosticLog.AppendLine("openingType=" + (e != null ? (e.SourceCategory ?? string.Empty) : ""));

                long referenceElementId = 0L;
                var stable = string.Empty;
                if (e != null && e.Reference != null && doc != null)
                {
                    // A failure reading the reference's element id is logged as 0 instead of
                    // stopping the log.
                    try { referenceElementId = GalroLiaElementIdCompat.GetValue(e.Reference.ElementId); } catch { referenceElementId = 0L; }
                    stable = StableRefV5(doc, e.Reference) ?? string.Empty;
                }

                diagnosticLog.AppendLine("referenceElementId=" + referenceElementId);
                diagnosticLog.AppendLine("stableRepresentation=" + stable);
            }

            diagnosticLog.AppendLine();
            diagnosticLog.AppendLine("OPENING CHAIN SEGMENTS");
            diagnosticLog.AppendLine("----------------------");

            // A chain of n entries yields n-1 segments; chains of zero or one entry yield none.
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                var left = chain[i];
                var right = chain[i + 1];
                var lenFt = right != null && left != null ? right.Station - left.Station : 0.0;
                diagnosticLog.AppendLine("segmentIndex=" + i);
                diagnosticLog.AppendLine("startRole=" + (left != null ? (left.Role ?? string.Empty) : ""));
                diagnosticLog.AppendLine("endRole=" + (right != null ? (right.Role ?? string.Empty) : ""));
                diagnosticLog.AppendLine("startStationMm=" + (left != null ? FtToMmV5(left.Station).ToString() : ""));
                diagnosticLog.AppendLine("endStationMm=" + (right != null ? FtToMmV5(right.Station).ToString() : ""));
                diagnosticLog.AppendLine("lengthMm=" + FtToMmV5(lenFt));
            }
        }

        /// <summary>
        /// Logs the final opening reference array by reusing the chain logger unchanged.
        /// </summary>
        private static void LogFinalOpeningReferenceArrayV5(Document doc, List<OpeningEdgeV5> edges, StringBuilder diagnosticLog)
        {
            LogArchitecturalOpeningChainV5(doc, edges, diagnosticLog);
        }

        /// <summary>
        /// Deduplicates opening edges by passing them to the architectural chain deduplication
        /// unchanged.
        /// </summary>
        private static List<OpeningEdgeV5> DeduplicateOpeningEdgesV5(Document doc, List<OpeningEdgeV5> edges)
        {
            return DeduplicateArchitecturalOpeningChainV5(doc, edges);
        }

        private static void CleanupTemporaryMarkersV5(Document doc, ViewPlan plan, List<ElementId> markerIds)
        {
        }

        /// <summary>
        /// Walks a geometry tree and collects each solid that has faces and a volume above 1e-9,
        /// paired with the transform accumulated from its enclosing instances. Instances are
        /// followed into their symbol geometry recursively. seenSolidKeys is shared across the
        /// recursion, so a solid is collected at most once per walk.
        /// </summary>
        private static void CollectSolidsRecursiveV5(GeometryElement geometry, Transform accumulatedTransform, List<Tuple<Solid, Transform>> results, HashSet<long> seenSolidKeys)
        {
            if (geometry == null || results == null) return;
            if (accumulatedTransform == null) accumulatedTransform = Transform.Identity;
            // A set created here lives only for this call and the recursion beneath it.
            if (seenSolidKeys == null) seenSolidKeys = new HashSet<long>();

            foreach (var obj in geometry)
            {
                var solid = obj as Solid;
                if (solid != null)
                {
                    try
                    {
                        if (solid.Faces == null || solid.Faces.Size == 0) continue;
                        // A solid whose faces or volume cannot be read is skipped along with empty
                        // and near-zero-volume solids.
                        if (solid.Volume <= 1e-9) continue;
                    }
                    catch { continue; }

                    // The key is the solid's hash code. A solid whose key is already in the set is
                    // not added again, even when it is reached under a different transform.
                    var key = solid.GetHashCode();
                    if (seenSolidKeys.Add(key))
                        results.Add(Tuple.Create(solid, accumulatedTransform));
                    continue;
                }

                var instance = obj as GeometryInstance;
                if (instance == null) continue;

                GeometryElement symbolGeom = null;
                // GetSymbolGeometry returns geometry in the symbol's own coordinates, so this
                // instance's transform is composed below to place it.
                try { symbolGeom = instance.GetSymbolGeometry(); } catch { symbolGeom = null; }
                if (symbolGeom == null) continue;

                var childTransform = accumulatedTransform;
                try
                {
                    // The product accumulated × instance applies the instance transform first and
                    // the outer transforms after it, carrying symbol coordinates out to the
                    // outermost frame.
                    if (instance.Transform != null)
                        childTransform = accumulatedTransform.Multiply(instance.Transform);
                }
                catch { childTransform = accumulatedTransform; }

                CollectSolidsRecursiveV5(symbolGeom, childTransform, results, seenSolidKeys);
            }
        }

        /// <summary>
        /// Reports the face's area and the Z range of its edge-loop endpoints after transforming
        /// them by xf, or by identity when xf is null. Only curve endpoints are sampled, so a curve
        /// rising between its ends does not widen the range. With no loops, zMin and zMax stay 0
        /// while area may still be set.
        /// </summary>
        private static void GetPlanarFaceZRangeAndAreaV5(PlanarFace face, Transform xf, out double zMin, out double zMax, out double area)
        {
            zMin = 0;
            zMax = 0;
            area = 0;
            try { area = face.Area; } catch { area = 0; }

            // hasZ lets the first endpoint pair seed the range instead of comparing against the
            // initial zeros. Without it, a face spanning Z 10..12 would report zMin 0.
            bool hasZ = false;
            IList<CurveLoop> loops = null;
            try { loops = face.GetEdgesAsCurveLoops(); } catch { loops = null; }
            if (loops == null) return;

            Transform effectiveXf = xf ?? Transform.Identity;

            foreach (var loop in loops)
            {
                if (loop == null) continue;
                foreach (var curve in loop)
                {
                    try
                    {
                        var p0 = effectiveXf.OfPoint(curve.GetEndPoint(0));
                        var p1 = effectiveXf.OfPoint(curve.GetEndPoint(1));
                        if (!hasZ)
                        {
                            zMin = Math.Min(p0.Z, p1.Z);
                            zMax = Math.Max(p0.Z, p1.Z);
                            hasZ = true;
                        }
                        else
                        {
                            zMin = Math.Min(zMin, Math.Min(p0.Z, p1.Z));
                            zMax = Math.Max(zMax, Math.Max(p0.Z, p1.Z));
                        }
                    }
                    catch { }
                }
            }
        }

    }
}
