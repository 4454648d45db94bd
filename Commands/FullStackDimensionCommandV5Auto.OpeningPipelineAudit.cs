/*
 * Writes diagnostic audit blocks into a shared StringBuilder log for one facade side, comparing
 * the planned opening chain with the opening dimension actually placed, and draws small plan
 * markers. BuildOpeningPipelineTraces turns the visibility classification into one trace per
 * opening, and LogOpeningPipelineTraces prints those traces. LogCleanOpeningPipelineAuditsAuto
 * matches each opening to its trace and width authority record by opening id. The two "Actual"
 * audits read the created Dimension back from the document, take its lowest- and highest-station
 * references along the station axis, and check them against the planned terminals and edge pairs.
 * The logging methods return at once when log is null.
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
        /// Writes one audit block per opening in the visibility classification, joining the
        /// opening's own data with its pipeline trace (actual reference count) and its width
        /// authority record (stations and widths). When a trace or record is absent, the block
        /// falls back to the classification's values or to zero. Every length goes through FtToMm
        /// as it is written, so inputs are taken as feet.
        /// </summary>
        private static void LogCleanOpeningPipelineAuditsAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            OpeningVisibilityClassification visibility,
            List<OpeningPipelineTraceAuto> traces,
            List<OpeningWidthAuthorityRecord> widthAuths,
            StringBuilder log)
        {
            // Without a log or an opening list there is nothing to report. A null doc, trace list
            // or width list is tolerated further down.
            if (log == null || visibility == null || visibility.Openings == null)
                return;

            // Resolved only when the side result holds a valid id; GetElement with the as-cast
            // yields null for a missing element or one that is not a Dimension.
            Dimension openingDim = (doc != null && sideResult != null &&
                                    sideResult.OpeningDimensionId != null &&
                                    sideResult.OpeningDimensionId != ElementId.InvalidElementId)
                ? doc.GetElement(sideResult.OpeningDimensionId) as Dimension
                : null;

            foreach (var op in visibility.Openings)
            {
                // Null entries in the opening list are skipped rather than logged.
                if (op == null)
                    continue;

                // FirstOrDefault takes the first trace whose id matches, so any later duplicates
                // for the same opening are ignored. No match gives null, and the actual reference
                // count then drops to 0.
                var trace = traces == null
                    ? null
                    : traces.FirstOrDefault(t => t.OpeningElementId == op.OpeningId);
                var width = widthAuths == null
                    ? null
                    : widthAuths.FirstOrDefault(w => w.OpeningId == op.OpeningId);

                // A rejected opening is expected to contribute no references to the chain and an
                // accepted one exactly two; completePairFound and failureReason below check
                // against this 2.
                int plannedRefs = op.Accepted ? 2 : 0;
                int actualRefs = trace != null ? trace.ActualReferenceCountInOpeningDimension : 0;
                // The width record's authoritative width wins over the classification's own width.
                // With no record, the actual dimensioned width starts at 0.
                double authoritativeWidthMm = width != null ? width.AuthoritativeWidth : op.Width;
                double actualWidthMm = width != null ? width.ActualDimensionedWidth : 0;
                // A record with no measured width (at or below 1e-12) reports its authoritative
                // width instead, so the difference line shows 0 rather than the whole width.
                // Example: authoritative 3.0 ft with actual 0 gives difference 0. Without a record
                // the actual width stays 0 and the difference equals op.Width.
                if (actualWidthMm <= 1e-12 && width != null)
                    actualWidthMm = width.AuthoritativeWidth;

                // Each opening's block starts with a blank line and a fixed heading, so blocks can
                // be split apart when reading the log.
                log.AppendLine();
                log.AppendLine("CLEAN OPENING PIPELINE AUDIT");
                log.AppendLine("----------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("openingElementId=" + op.OpeningId.ToString());
                log.AppendLine("openingMark=" + GetOpeningMarkAuto(doc, op.OpeningId));
                log.AppendLine("openingType=" + (op.OpeningType ?? string.Empty));
                log.AppendLine("hostWallId=" + op.HostWallId.ToString());
                log.AppendLine("visibilityClassification=" + op.Visibility.ToString());
                // Without a width record, Min and Max order the opening's stations, so the start
                // printed is never greater than the end even when the stations are stored
                // reversed.
                log.AppendLine("authoritativeStartStationMm=" +
                    FtToMm(width != null ? width.StartStation : Math.Min(op.StartStation, op.EndStation)));
                log.AppendLine("authoritativeEndStationMm=" +
                    FtToMm(width != null ? width.EndStation : Math.Max(op.StartStation, op.EndStation)));
                log.AppendLine("authoritativeWidthMm=" + FtToMm(authoritativeWidthMm));
                log.AppendLine("acceptedIntoOpeningChain=" + (op.Accepted ? "yes" : "no"));
                log.AppendLine("plannedReferenceCount=" + plannedRefs.ToString());
                log.AppendLine("actualReferenceCount=" + actualRefs.ToString());
                log.AppendLine("actualDimensionedWidthMm=" + FtToMm(actualWidthMm));
                log.AppendLine("widthDifferenceMm=" + FtToMm(Math.Abs(actualWidthMm - authoritativeWidthMm)));
                // Prints yes only for an accepted opening whose trace reports exactly two
                // references; rejected openings print n/a.
                log.AppendLine("completePairFound=" + (op.Accepted
                    ? (actualRefs == 2 ? "yes" : "no")
                    : "n/a"));
                // ?? binds tighter than ?:, so the else branch is the reject reason or empty. An
                // accepted opening with exactly two references therefore prints its reject reason,
                // if it has one.
                log.AppendLine("failureReason=" + (op.Accepted && actualRefs != 2
                    ? "expected 2 opening references"
                    : op.RejectReason ?? string.Empty));
            }
        }

        /// <summary>
        /// Summarises the planned edge list for one side. It counts accepted openings, opening
        /// references, intermediate non-opening edges and unexpected edges. It passes only when
        /// references are exactly twice the accepted openings, no intermediate or unexpected edge
        /// exists, and both terminals are present.
        /// </summary>
        private static void Log410TerminatedCleanOpeningPlanAuto(
            string sideName,
            List<DimensionEdgeCandidateV5> edges,
            FacadeTerminalTraceV5Auto startTerm,
            FacadeTerminalTraceV5Auto endTerm,
            FacadeTerminalResolutionAuto terminals410,
            StringBuilder log)
        {
            if (log == null)
                return;

            // Distinct on OpeningId counts openings, not edges, so the two edges of one opening
            // count once; null edges are skipped in every count.
            int acceptedCount = edges != null
                ? edges.Where(ed => ed != null && ed.IsAcceptedOpeningEdge).Select(ed => ed.OpeningId).Distinct().Count()
                : 0;
            int referenceCount = edges != null
                ? edges.Count(ed => ed != null && ed.IsOpeningReference)
                : 0;
            int intermediate = edges != null
                ? edges.Count(ed => ed != null && ed.IsIntermediateNonOpening)
                : 0;
            int unexpected = edges != null
                ? edges.Count(ed => ed != null && ed.IsUnexpected)
                : 0;
            // Example: 3 accepted openings need exactly 6 opening references. 5 references (one
            // edge missing), any intermediate or unexpected edge, or a null start or end terminal
            // fails the audit.
            bool auditPassed = referenceCount == acceptedCount * 2 &&
                               intermediate == 0 &&
                               unexpected == 0 &&
                               startTerm != null &&
                               endTerm != null;

            log.AppendLine();
            log.AppendLine("410-TERMINATED CLEAN OPENING PLAN");
            log.AppendLine("---------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // Roles and sources are fixed text here, and wallThicknessReferenceCount is always
            // written as 0; only the stations and counts come from the inputs.
            log.AppendLine("startRole=FacadeStart");
            log.AppendLine("startSource=410");
            log.AppendLine("startStationMm=" + (startTerm != null ? FtToMm(startTerm.Station).ToString() : "n/a"));
            log.AppendLine("acceptedOpeningCount=" + acceptedCount.ToString());
            log.AppendLine("openingReferenceCount=" + referenceCount.ToString());
            log.AppendLine("endRole=FacadeEnd");
            log.AppendLine("endSource=410");
            log.AppendLine("endStationMm=" + (endTerm != null ? FtToMm(endTerm.Station).ToString() : "n/a"));
            log.AppendLine("intermediateNonOpeningReferenceCount=" + intermediate.ToString());
            log.AppendLine("wallThicknessReferenceCount=0");
            log.AppendLine("unexpectedReferenceCount=" + unexpected.ToString());
            log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
            // terminals410 is used only for this note; an inconsistent range adds the note line
            // but does not change auditPassed.
            if (terminals410 != null && !terminals410.RangeConsistent)
                log.AppendLine("note=410 terminal range contradiction logged separately");
        }

        /// <summary>
        /// Reads the created opening dimension back from the document and checks its outermost
        /// references against the planned 410 terminals. Each end matches when its stable
        /// representation equals the planned one, or when its station lies within a fixed
        /// tolerance. The audit also fails when the start face mentions "inner", when an accepted
        /// opening lacks two referenced edges, or when intermediate non-opening edges were planned.
        /// </summary>
        private static void LogActual410TerminatedOpeningAuditAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            List<DimensionEdgeCandidateV5> plannedEdges,
            FacadeTerminalTraceV5Auto startTerm,
            FacadeTerminalTraceV5Auto endTerm,
            StringBuilder log)
        {
            if (log == null)
                return;

            Dimension dimension = (doc != null && sideResult != null &&
                                   sideResult.OpeningDimensionId != null &&
                                   sideResult.OpeningDimensionId != ElementId.InvalidElementId)
                ? doc.GetElement(sideResult.OpeningDimensionId) as Dimension
                : null;

            // An empty planned representation never counts as a text match, because startMatches
            // and endMatches below require a non-empty value.
            string plannedStart = startTerm != null ? startTerm.StableRepresentation ?? string.Empty : string.Empty;
            string plannedEnd = endTerm != null ? endTerm.StableRepresentation ?? string.Empty : string.Empty;
            // A missing terminal leaves its planned station at 0.
            double plannedStartStation = startTerm != null ? startTerm.Station : 0;
            double plannedEndStation = endTerm != null ? endTerm.Station : 0;
            string actualFirst = string.Empty;
            string actualLast = string.Empty;
            double actualFirstStation = 0;
            double actualLastStation = 0;
            Reference firstRef = null, lastRef = null;

            // Without a dimension, its references or the axis, the actual representations stay
            // empty and the stations stay 0. Only the station fallback can then mark an end as
            // matching, by comparing the planned station with 0.
            if (dimension != null && dimension.References != null && stationAxis != null)
            {
                // Starting at MaxValue and MinValue makes the first resolved reference both first
                // and last. A dimension with one locatable reference therefore reports that
                // reference at both ends.
                double minStation = double.MaxValue;
                double maxStation = double.MinValue;
                foreach (Reference r in dimension.References)
                {
                    if (r == null)
                        continue;
                    // References whose station point cannot be resolved are skipped and can never
                    // become first or last.
                    if (TryGetReferenceStationPointAuto(doc, r, out XYZ pt) && pt != null)
                    {
                        // The station is the flattened point's projection onto stationAxis; with
                        // axis (1,0,0) it is the X of the flattened point.
                        double station = Flatten(pt).DotProduct(stationAxis);
                        // Strict < and > keep the earliest reference on ties, so of two references
                        // at the same station the one listed first in the dimension wins.
                        if (station < minStation)
                        {
                            minStation = station;
                            firstRef = r;
                            actualFirstStation = station;
                        }
                        if (station > maxStation)
                        {
                            maxStation = station;
                            lastRef = r;
                            actualLastStation = station;
                        }
                    }
                }
                if (firstRef != null)
                    actualFirst = StableRefAuto(doc, firstRef);
                if (lastRef != null)
                    actualLast = StableRefAuto(doc, lastRef);
            }

            // Ordinal comparison: the stable representations must match character for character,
            // case included.
            bool startMatches = !string.IsNullOrEmpty(plannedStart) &&
                                string.Equals(plannedStart, actualFirst, StringComparison.Ordinal);
            bool endMatches = !string.IsNullOrEmpty(plannedEnd) &&
                              string.Equals(plannedEnd, actualLast, StringComparison.Ordinal);

            // A representation mismatch is still accepted when the planned and actual stations
            // agree within the fixed tolerance in feet, so a different but coincident reference
            // passes.
            if (!startMatches && startTerm != null &&
                Math.Abs(actualFirstStation - plannedStartStation) <= 0.08202099737532809)
                startMatches = true;
            if (!endMatches && endTerm != null &&
                Math.Abs(actualLastStation - plannedEndStation) <= 0.08202099737532809)
                endMatches = true;

            // Counts distinct accepted openings, the number of complete pairs that must be found.
            int acceptedCount = plannedEdges != null
                ? plannedEdges.Where(ed => ed != null && ed.IsAcceptedOpeningEdge).Select(ed => ed.OpeningId).Distinct().Count()
                : 0;
            // A group is a complete pair only when exactly two of its accepted edges carry a
            // Reference. An opening with one resolved and one null edge, or with three resolved
            // edges, is not complete, so completePairs falls below acceptedCount and the audit
            // fails.
            int completePairs = plannedEdges != null
                ? plannedEdges
                    .Where(ed => ed != null && ed.IsAcceptedOpeningEdge)
                    .GroupBy(ed => ed.OpeningId)
                    .Count(g => g.Count(x => x.Reference != null) == 2)
                : 0;
            int intermediate = plannedEdges != null
                ? plannedEdges.Count(ed => ed != null && ed.IsIntermediateNonOpening)
                : 0;

            // Only the start terminal's face description is checked, by a case-insensitive search
            // for "inner" anywhere in the text.
            bool insideTerminal = false;
            if (startTerm != null && startTerm.FaceDescription != null &&
                startTerm.FaceDescription.IndexOf("inner", StringComparison.OrdinalIgnoreCase) >= 0)
                insideTerminal = true;

            // Every failed check adds its own reason, so several can appear together, in the order
            // start, end, inside face, pairs, intermediate.
            var failureReasons = new List<string>();
            if (!startMatches)
                failureReasons.Add("actual start differs from inherited 410 start");
            if (!endMatches)
                failureReasons.Add("actual end differs from inherited 410 end");
            if (insideTerminal)
                failureReasons.Add("inside terminal face detected");
            if (completePairs != acceptedCount)
                failureReasons.Add("accepted opening lost an edge");
            if (intermediate > 0)
                failureReasons.Add("intermediate non-opening reference appears");

            bool auditPassed = failureReasons.Count == 0;
            log.AppendLine();
            log.AppendLine("ACTUAL 410-TERMINATED OPENING AUDIT");
            log.AppendLine("-----------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // A null id prints 0; any other id, including an invalid one, is printed through
            // GetValue.
            log.AppendLine("dimensionId=" + (sideResult != null && sideResult.OpeningDimensionId != null
                ? GalroLiaElementIdCompat.GetValue(sideResult.OpeningDimensionId).ToString()
                : "0"));
            log.AppendLine("plannedStartStableRepresentation=" + plannedStart);
            log.AppendLine("actualFirstStableRepresentation=" + actualFirst);
            log.AppendLine("plannedStartStationMm=" + FtToMm(plannedStartStation));
            log.AppendLine("actualFirstStationMm=" + FtToMm(actualFirstStation));
            log.AppendLine("startMatches410=" + (startMatches ? "yes" : "no"));
            log.AppendLine("plannedEndStableRepresentation=" + plannedEnd);
            log.AppendLine("actualLastStableRepresentation=" + actualLast);
            log.AppendLine("plannedEndStationMm=" + FtToMm(plannedEndStation));
            log.AppendLine("actualLastStationMm=" + FtToMm(actualLastStation));
            log.AppendLine("endMatches410=" + (endMatches ? "yes" : "no"));
            log.AppendLine("acceptedOpeningCount=" + acceptedCount.ToString());
            log.AppendLine("expectedOpeningReferenceCount=" + (acceptedCount * 2).ToString());
            log.AppendLine("actualCompleteOpeningPairCount=" + completePairs.ToString());
            log.AppendLine("intermediateNonOpeningReferenceCount=" + intermediate.ToString());
            log.AppendLine("insideTerminalDetected=" + (insideTerminal ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (failureReasons.Count > 0
                ? string.Join(" | ", failureReasons)
                : string.Empty));
        }

        /// <summary>
        /// Audits the built opening dimension against marker-based terminals. The lowest-station
        /// reference must be the planned start marker and the highest the planned end marker, and
        /// neither may be a wall. Their stations must lie within twice CompleteFacadeExtremeTolFt
        /// of the planned extent. Accepted pairs and intermediate edges are checked as in the 410
        /// audit, and all failures are joined into one reason line.
        /// </summary>
        private static void LogActualMarkerTerminatedOpeningAuditAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            List<DimensionEdgeCandidateV5> plannedEdges,
            FacadeTerminalTraceV5Auto startTerm,
            FacadeTerminalTraceV5Auto endTerm,
            CompleteFacadeExtentResult extent,
            StringBuilder log)
        {
            if (log == null)
                return;

            Dimension dimension = (doc != null && sideResult != null &&
                                   sideResult.OpeningDimensionId != null &&
                                   sideResult.OpeningDimensionId != ElementId.InvalidElementId)
                ? doc.GetElement(sideResult.OpeningDimensionId) as Dimension
                : null;

            // When the marker reference has an element id, it overrides MarkerId. A planned id of
            // 0 means no marker and always fails the marker check.
            long plannedStartMarkerId = startTerm != null ? startTerm.MarkerId : 0;
            long plannedEndMarkerId = endTerm != null ? endTerm.MarkerId : 0;
            if (startTerm != null && startTerm.MarkerReference != null && startTerm.MarkerReference.ElementId != null)
                plannedStartMarkerId = GalroLiaElementIdCompat.GetValue(startTerm.MarkerReference.ElementId);
            if (endTerm != null && endTerm.MarkerReference != null && endTerm.MarkerReference.ElementId != null)
                plannedEndMarkerId = GalroLiaElementIdCompat.GetValue(endTerm.MarkerReference.ElementId);

            // The complete facade extent, when given, supplies the planned stations in preference
            // to the terminal stations.
            double plannedStartStation = extent != null ? extent.StartStation : (startTerm != null ? startTerm.Station : 0);
            double plannedEndStation = extent != null ? extent.EndStation : (endTerm != null ? endTerm.Station : 0);

            long actualFirstElementId = 0;
            long actualLastElementId = 0;
            double actualFirstStation = 0;
            double actualLastStation = 0;
            bool firstRefIsWall = false;
            bool lastRefIsWall = false;

            // doc is non-null inside this block because dimension is only resolved when a document
            // exists, so the GetElement calls below have a document to read.
            if (dimension != null && dimension.References != null && stationAxis != null)
            {
                double minStation = double.MaxValue;
                double maxStation = double.MinValue;
                Reference firstRef = null, lastRef = null;
                foreach (Reference r in dimension.References)
                {
                    if (r == null)
                        continue;
                    if (TryGetReferenceStationPointAuto(doc, r, out XYZ pt) && pt != null)
                    {
                        double station = Flatten(pt).DotProduct(stationAxis);
                        if (station < minStation)
                        {
                            minStation = station;
                            firstRef = r;
                        }
                        if (station > maxStation)
                        {
                            maxStation = station;
                            lastRef = r;
                        }
                    }
                }
                if (firstRef != null)
                {
                    // The logged stations are the final running min and max, which equal the
                    // chosen references' stations.
                    actualFirstElementId = GalroLiaElementIdCompat.GetValue(firstRef.ElementId);
                    actualFirstStation = minStation;
                    // A reference whose element is a Wall is reported as a failure even when its
                    // id matches the planned marker.
                    firstRefIsWall = doc.GetElement(firstRef.ElementId) is Wall;
                }
                if (lastRef != null)
                {
                    actualLastElementId = GalroLiaElementIdCompat.GetValue(lastRef.ElementId);
                    actualLastStation = maxStation;
                    lastRefIsWall = doc.GetElement(lastRef.ElementId) is Wall;
                }
            }

            // Example: planned start marker 812345 and a first reference on element 812345 that is
            // not a wall gives yes. A planned id of 0, a different element, or a wall gives no.
            bool startMarkerUsed = plannedStartMarkerId != 0 &&
                                    actualFirstElementId == plannedStartMarkerId &&
                                    !firstRefIsWall;
            bool endMarkerUsed = plannedEndMarkerId != 0 &&
                                  actualLastElementId == plannedEndMarkerId &&
                                  !lastRefIsWall;

            int acceptedCount = plannedEdges != null
                ? plannedEdges.Where(ed => ed != null && ed.IsAcceptedOpeningEdge).Select(ed => ed.OpeningId).Distinct().Count()
                : 0;
            // Same pair rule as the 410 audit: an accepted opening counts only when exactly two of
            // its edges hold a Reference.
            int completePairs = plannedEdges != null
                ? plannedEdges
                    .Where(ed => ed != null && ed.IsAcceptedOpeningEdge)
                    .GroupBy(ed => ed.OpeningId)
                    .Count(g => g.Count(x => x.Reference != null) == 2)
                : 0;
            int intermediate = plannedEdges != null
                ? plannedEdges.Count(ed => ed != null && ed.IsIntermediateNonOpening)
                : 0;

            var failureReasons = new List<string>();
            if (firstRefIsWall)
                failureReasons.Add("actual first Reference is a wall");
            if (lastRefIsWall)
                failureReasons.Add("actual final Reference is a wall");
            if (!startMarkerUsed)
                failureReasons.Add("start marker not used as first reference");
            if (!endMarkerUsed)
                failureReasons.Add("end marker not used as last reference");
            // The tolerance is doubled, so a station may differ from the extent by up to 2 ×
            // CompleteFacadeExtremeTolFt. If the dimension was not read, the actual stations are 0
            // and are compared as such.
            if (Math.Abs(actualFirstStation - plannedStartStation) > CompleteFacadeExtremeTolFt * 2)
                failureReasons.Add("marker station differs from CompleteFacadeRunExtent start");
            if (Math.Abs(actualLastStation - plannedEndStation) > CompleteFacadeExtremeTolFt * 2)
                failureReasons.Add("marker station differs from CompleteFacadeRunExtent end");
            if (completePairs != acceptedCount)
                failureReasons.Add("accepted opening pair lost");
            if (intermediate > 0)
                failureReasons.Add("intermediate non-opening reference appears");

            bool auditPassed = failureReasons.Count == 0;
            log.AppendLine();
            log.AppendLine("ACTUAL MARKER-TERMINATED OPENING AUDIT");
            log.AppendLine("--------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("dimensionId=" + (sideResult != null && sideResult.OpeningDimensionId != null
                ? GalroLiaElementIdCompat.GetValue(sideResult.OpeningDimensionId).ToString()
                : "0"));
            log.AppendLine("plannedStartMarkerId=" + plannedStartMarkerId.ToString());
            log.AppendLine("actualFirstReferenceElementId=" + actualFirstElementId.ToString());
            log.AppendLine("plannedStartStationMm=" + FtToMm(plannedStartStation));
            log.AppendLine("actualFirstReferenceStationMm=" + FtToMm(actualFirstStation));
            log.AppendLine("startMarkerUsed=" + (startMarkerUsed ? "yes" : "no"));
            log.AppendLine("plannedEndMarkerId=" + plannedEndMarkerId.ToString());
            log.AppendLine("actualLastReferenceElementId=" + actualLastElementId.ToString());
            log.AppendLine("plannedEndStationMm=" + FtToMm(plannedEndStation));
            log.AppendLine("actualLastReferenceStationMm=" + FtToMm(actualLastStation));
            log.AppendLine("endMarkerUsed=" + (endMarkerUsed ? "yes" : "no"));
            log.AppendLine("acceptedOpeningCount=" + acceptedCount.ToString());
            log.AppendLine("completeOpeningPairCount=" + completePairs.ToString());
            log.AppendLine("intermediateNonOpeningReferenceCount=" + intermediate.ToString());
            log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (failureReasons.Count > 0
                ? string.Join(" | ", failureReasons)
                : string.Empty));
        }

        /// <summary>
        /// Builds one trace per non-null opening from the visibility classification, filling the
        /// identity, visibility, station and acceptance fields. The reference-resolution flags,
        /// reference methods and actual reference counts are not set here and keep their defaults.
        /// log is not written to.
        /// </summary>
        private static List<OpeningPipelineTraceAuto> BuildOpeningPipelineTraces(
            Document doc,
            string sideName,
            OpeningVisibilityClassification visibility,
            StringBuilder log)
        {
            // An empty list, never null, comes back when there is nothing to trace, so callers can
            // enumerate the result directly.
            var traces = new List<OpeningPipelineTraceAuto>();
            if (visibility == null || visibility.Openings == null)
                return traces;

            foreach (OpeningCandidateV5 op in visibility.Openings)
            {
                if (op == null)
                    continue;

                // Host wall class is "unknown" when no host wall audits exist. It is
                // "HiddenOrAbsent" when audits exist but none covers this opening's host wall.
                // Otherwise it is the first matching audit's classification.
                string cls = "unknown";
                if (visibility.HostWallAudits != null)
                {
                    HostWallVisibilityAuditAuto hostAudit = visibility.HostWallAudits.FirstOrDefault(e => e != null && e.WallId == op.HostWallId);
                    if (hostAudit != null)
                        cls = hostAudit.Classification.ToString();
                    else
                        cls = "HiddenOrAbsent";
                }

                // Discovered, DiscoveryMethod and HostWallParallelToFacade are set to fixed values
                // rather than tested per opening. A rejected opening gets FailureStage Visibility
                // and zero planned references; an accepted one gets stage None and two.
                var trace = new OpeningPipelineTraceAuto
                {
                    SideName = sideName,
                    OpeningElementId = op.OpeningId,
                    OpeningMark = GetOpeningMarkAuto(doc, op.OpeningId),
                    OpeningType = op.OpeningType,
                    HostWallId = op.HostWallId,
                    Discovered = true,
                    DiscoveryMethod = "orthographic-insert-or-curtain",
                    HostWallParallelToFacade = true,
                    HostWallVisibility = cls,
                    OpeningVisibility = op.Visibility.ToString(),
                    OpeningStartStation = op.StartStation,
                    OpeningEndStation = op.EndStation,
                    OpeningWidth = op.Width,
                    AcceptedIntoPlannedChain = op.Accepted,
                    PlannedReferenceCount = op.Accepted ? 2 : 0,
                    FailureStage = op.Accepted ? "None" : "Visibility",
                    FailureReason = op.RejectReason ?? string.Empty
                };
                traces.Add(trace);
            }

            return traces;
        }

        /// <summary>
        /// Prints every trace in list order as its own block. Null strings print as empty, and a
        /// null FailureStage prints as None.
        /// </summary>
        private static void LogOpeningPipelineTraces(
            StringBuilder log,
            List<OpeningPipelineTraceAuto> traces)
        {
            if (log == null || traces == null)
                return;

            foreach (OpeningPipelineTraceAuto trace in traces)
            {
                log.AppendLine();
                log.AppendLine("OPENING PIPELINE TRACE");
                log.AppendLine("----------------------");
                log.AppendLine("side=" + (trace.SideName ?? string.Empty));
                log.AppendLine("openingElementId=" + trace.OpeningElementId.ToString());
                log.AppendLine("openingMark=" + (trace.OpeningMark ?? string.Empty));
                log.AppendLine("openingType=" + (trace.OpeningType ?? string.Empty));
                log.AppendLine("hostWallId=" + trace.HostWallId.ToString());
                log.AppendLine("discovered=" + (trace.Discovered ? "yes" : "no"));
                log.AppendLine("discoveryMethod=" + (trace.DiscoveryMethod ?? string.Empty));
                log.AppendLine("hostWallParallelToFacade=" + (trace.HostWallParallelToFacade ? "yes" : "no"));
                log.AppendLine("hostWallVisibilityClassification=" + (trace.HostWallVisibility ?? string.Empty));
                log.AppendLine("openingVisibilityClassification=" + (trace.OpeningVisibility ?? string.Empty));
                log.AppendLine("openingStartStationMm=" + FtToMm(trace.OpeningStartStation));
                log.AppendLine("openingEndStationMm=" + FtToMm(trace.OpeningEndStation));
                log.AppendLine("openingWidthMm=" + FtToMm(trace.OpeningWidth));
                log.AppendLine("startReferenceResolved=" + (trace.StartReferenceResolved ? "yes" : "no"));
                log.AppendLine("endReferenceResolved=" + (trace.EndReferenceResolved ? "yes" : "no"));
                log.AppendLine("startReferenceMethod=" + (trace.StartReferenceMethod ?? string.Empty));
                log.AppendLine("endReferenceMethod=" + (trace.EndReferenceMethod ?? string.Empty));
                log.AppendLine("acceptedIntoPlannedOpeningChain=" + (trace.AcceptedIntoPlannedChain ? "yes" : "no"));
                log.AppendLine("plannedReferenceCountForOpening=" + trace.PlannedReferenceCount.ToString());
                log.AppendLine("addedToReferenceArray=" + (trace.AddedToReferenceArray ? "yes" : "no"));
                log.AppendLine("actualReferenceCountInOpeningDimension=" + trace.ActualReferenceCountInOpeningDimension.ToString());
                log.AppendLine("actualReferenceCountInWallChain=" + trace.ActualReferenceCountInWallChain.ToString());
                log.AppendLine("failureStage=" + (trace.FailureStage ?? "None"));
                log.AppendLine("failureReason=" + (trace.FailureReason ?? string.Empty));
            }
        }

        /// <summary>
        /// Draws a short detail line in the given plan, centred on point and running along
        /// direction flattened to the XY plane. It then asks FullStackHelperMarkerGraphics to apply
        /// an invisible line style. Returns null for a missing input, a direction with no
        /// horizontal component, or any exception during creation.
        /// </summary>
        private static DetailCurve TryCreateOpeningMarkerAuto(
            Document doc,
            ViewPlan plan,
            XYZ point,
            XYZ direction)
        {
            if (doc == null || plan == null || point == null || direction == null)
                return null;

            // Dropping Z keeps the marker horizontal. A vertical direction such as (0,0,1) has
            // zero length here and returns null before Normalize is reached.
            XYZ line = new XYZ(direction.X, direction.Y, 0);
            if (line.GetLength() < 1e-9)
                return null;
            line = line.Normalize();

            // A half length of 0.15 in Revit's internal feet gives a 0.3 ft line. Example: point
            // (10,5,0) with direction (0,2,0) yields endpoints (10,4.85,0) and (10,5.15,0).
            double halfLen = 0.15;
            XYZ a = point - line * halfLen;
            XYZ b = point + line * halfLen;

            // Revit document changes need an open transaction. Any exception, whether from
            // CreateBound, NewDetailCurve or the style helper, is swallowed and returned as null,
            // so callers must check the result.
            try
            {
                Line curve = Autodesk.Revit.DB.Line.CreateBound(a, b);
                DetailCurve dc = doc.Create.NewDetailCurve(plan, curve) as DetailCurve;
                if (dc != null)
                    FullStackHelperMarkerGraphics.TryApplyInvisibleLineStyle(doc, dc);
                return dc;
            }
            catch
            {
                return null;
            }
        }
    }
}
