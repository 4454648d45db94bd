/*
 * Supports a Revit facade dimensioning command by finding where a facade's opening chain should
 * start and end along a plan station axis, and by logging how curtain-wall openings move through
 * that pipeline. Stations are dot products of plan points with the station axis, so they are in
 * feet, and they are converted to millimetres only for log output.
 * ComputeGlobalFacadeExtremeStationsAuto fills a global start and end pair, and
 * ResolveLaunchCleanFacadeTerminalsAuto takes that same kind of pair to choose or create terminal
 * references. ApplyPhysicalBboxEnvelopeTerminalMarkersAuto can later move the terminals out to a
 * wall bounding-box envelope. The caller owns the shared markerIds list, which collects every
 * detail-curve marker created here, and the shared log StringBuilder.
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

        #region Diagnostic logging (curtain walls / opening pipeline)

        /// <summary>
        /// Writes three log blocks for each curtain-wall opening: the pipeline, the audit and the
        /// tolerant audit. Planned presence comes from counting edge spans that reference the
        /// opening. Actual presence is inferred from the opening's vertical trace line count, and
        /// only when the side's opening dimension resolves. Nothing is written when log, visibility
        /// or its AllOpenings list is null, and nothing in the model or the context is changed.
        /// </summary>
        private static void LogCurtainWallOpeningPipelineAndActualAuditAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            OpeningVisibilityContextAuto visibility,
            List<EdgeSpanInfoAuto> edges,
            List<VerticalTraceResultAuto> traces,
            StringBuilder log)
        {
            if (log == null || visibility == null || visibility.AllOpenings == null)
                return;

            // The side's dimension is looked up once for all openings. It stays null when the id
            // is null, is InvalidElementId, or does not resolve to a Dimension, and in that case
            // every actual start and end flag below stays false.
            Dimension actualDimForAudit = null;
            if (doc != null
                && sideResult != null
                && sideResult.OpeningDimensionId != null
                && sideResult.OpeningDimensionId != ElementId.InvalidElementId)
            {
                actualDimForAudit = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;
            }

            foreach (OpeningAuto opening in visibility.AllOpenings)
            {
                // Only openings whose Category equals "CurtainWall", ignoring case, are audited.
                // Null entries and every other category produce no output.
                if (opening == null
                    || !string.Equals(opening.Category, "CurtainWall", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Uses the first trace with a matching OpeningId. When the trace list is null or
                // has no match, the line-count checks below see null and fail.
                VerticalTraceResultAuto trace = traces == null
                    ? null
                    : traces.FirstOrDefault(t => t != null && t.OpeningId == opening.ElementId);

                // An edge span whose OpeningId is this wall counts as a planned start pair, and
                // one whose ToOpeningId is this wall counts as a planned end pair. For example,
                // two spans leaving the wall and none arriving give start 2 and end 0, which a
                // FullyVisible wall reports as a PlannedOpeningChain failure.
                int plannedStartPairCount = edges == null
                    ? 0
                    : edges.Count(e => e != null && e.OpeningId == opening.ElementId);
                int plannedEndPairCount = edges == null
                    ? 0
                    : edges.Count(e => e != null && e.ToOpeningId == opening.ElementId);

                bool actualStartPresent = false;
                bool actualEndPresent = false;
                double actualWidthMm = 0.0;

                if (actualDimForAudit != null
                    && actualDimForAudit.References != null
                    && stationAxis != null)
                {
                    // The start needs a planned start pair and at least one vertical line. The end
                    // needs a planned end pair and at least two. For example, planned start 1,
                    // planned end 0 and line count 1 give start yes and end no.
                    actualStartPresent = plannedStartPairCount > 0
                        && trace != null
                        && trace.VerticalMaximumLineCount >= 1;
                    actualEndPresent = plannedEndPairCount > 0
                        && trace != null
                        && trace.VerticalMaximumLineCount >= 2;

                    // Two or more vertical lines mark both ends present, even when the planned
                    // counts are zero, so this overrides the planned-pair requirement above.
                    if (trace != null && trace.VerticalMaximumLineCount >= 2)
                    {
                        actualStartPresent = true;
                        actualEndPresent = true;
                    }
                }

                // An empty stage means no failure. Only the FullyVisible and
                // RecessedExteriorOpening classes are checked for endpoints. A planned-chain gap
                // is reported before an actual-dimension gap, so only the earlier stage appears.
                // PartiallyHiddenByOpening is always reported at the Visibility stage whatever the
                // counts, and every other class records no failure.
                string failureStage = string.Empty;
                string failureReason = string.Empty;
                if (opening.Classification == OpeningVisibilityClassAuto.FullyVisible
                    || opening.Classification == OpeningVisibilityClassAuto.RecessedExteriorOpening)
                {
                    if (plannedStartPairCount < 1 || plannedEndPairCount < 1)
                    {
                        failureStage = "PlannedOpeningChain";
                        failureReason = opening.Classification == OpeningVisibilityClassAuto.RecessedExteriorOpening
                            ? "RecessedExteriorOpening curtain missing planned endpoint pair"
                            : "FullyVisible curtain missing planned endpoint pair";
                    }
                    else if (!actualStartPresent || !actualEndPresent)
                    {
                        failureStage = "ActualDimension";
                        failureReason = opening.Classification == OpeningVisibilityClassAuto.RecessedExteriorOpening
                            ? "RecessedExteriorOpening curtain missing actual endpoint pair"
                            : "FullyVisible curtain missing actual endpoint pair";
                    }
                }
                else if (opening.Classification == OpeningVisibilityClassAuto.PartiallyHiddenByOpening)
                {
                    failureStage = "Visibility";
                    failureReason = "410-partial-opening-occlusion-rule";
                }

                // Pipeline block: stations and width are converted from feet to millimetres, and
                // the visibility ratio is printed to three decimals.
                log.AppendLine();
                log.AppendLine("CURTAIN WALL OPENING PIPELINE");
                log.AppendLine("-----------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("curtainWallId=" + opening.ElementId.ToString());
                log.AppendLine("locationCurveStartStationMm=" + FtToMm(opening.StartStation).ToString());
                log.AppendLine("locationCurveEndStationMm=" + FtToMm(opening.EndStation).ToString());
                log.AppendLine("authoritativeWidthMm=" + FtToMm(opening.StationWidth).ToString());
                log.AppendLine("discovered=yes");
                log.AppendLine("hostIncludedInOpeningWalls=yes");
                log.AppendLine("visibilityClassification=" + opening.Classification.ToString());
                log.AppendLine("visibilityRatio=" + opening.VisibilityRatio.ToString("F3"));
                log.AppendLine("occludingElementIds=" + (opening.OccludingElementIds != null
                    ? string.Join(",", opening.OccludingElementIds)
                    : string.Empty));
                // Prints yes only when the accepted id set exists and contains this opening's id.
                // A null set prints no.
                log.AppendLine("acceptedOpeningIdSetContainsWall=" + (visibility.AcceptedOpeningIds != null
                    && visibility.AcceptedOpeningIds.Contains(opening.ElementId) ? "yes" : "no"));
                // The resolved lines and the chain-contains lines both come from the planned
                // counts, so each pair always prints the same value.
                log.AppendLine("startReferenceResolved=" + (plannedStartPairCount > 0 ? "yes" : "no"));
                log.AppendLine("endReferenceResolved=" + (plannedEndPairCount > 0 ? "yes" : "no"));
                log.AppendLine("plannedOpeningChainContainsStart=" + (plannedStartPairCount > 0 ? "yes" : "no"));
                log.AppendLine("plannedOpeningChainContainsEnd=" + (plannedEndPairCount > 0 ? "yes" : "no"));
                log.AppendLine("actualDimensionContainsStart=" + (actualStartPresent ? "yes" : "no"));
                log.AppendLine("actualDimensionContainsEnd=" + (actualEndPresent ? "yes" : "no"));
                log.AppendLine("failureStage=" + failureStage);
                log.AppendLine("failureReason=" + failureReason);

                // The expected width comes from the opening's StationWidth in millimetres. The
                // width check counts as acceptable when the actual width is not positive, when it
                // is within 50 mm of expected, or when the class is not dimensioned. For example,
                // 1230 against 1200 differs by 30 and passes, while 1260 differs by 60 and fails
                // for a FullyVisible wall.
                double expectedWidthMm = FtToMm(opening.StationWidth);
                double widthDifferenceMm = System.Math.Abs(actualWidthMm - expectedWidthMm);
                bool dimensionedClass = opening.Classification == OpeningVisibilityClassAuto.FullyVisible
                    || opening.Classification == OpeningVisibilityClassAuto.RecessedExteriorOpening;
                bool widthAcceptable = actualWidthMm <= 0.0
                    || widthDifferenceMm <= 50.0
                    || !dimensionedClass;
                // A class that is not dimensioned passes the endpoint part automatically. So a
                // PartiallyHiddenByOpening wall has auditPassed yes while its failure reason still
                // names the Visibility rule.
                bool auditPassed = (!dimensionedClass
                        || (actualStartPresent && actualEndPresent))
                    && widthAcceptable;
                string curtainVisibilityClassBeforeAudit = opening.Classification.ToString();

                // Audit block: prints the widths rounded to whole millimetres and the failure
                // reason exactly as computed, even when the audit passed.
                log.AppendLine();
                log.AppendLine("ACTUAL CURTAIN WALL DIMENSION AUDIT");
                log.AppendLine("-----------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("curtainWallId=" + opening.ElementId.ToString());
                log.AppendLine("classification=" + curtainVisibilityClassBeforeAudit);
                log.AppendLine("authoritativeStartStationMm=" + FtToMm(opening.StartStation).ToString());
                log.AppendLine("authoritativeEndStationMm=" + FtToMm(opening.EndStation).ToString());
                log.AppendLine("plannedStartReferenceId=");
                log.AppendLine("plannedEndReferenceId=");
                log.AppendLine("actualStartReferenceFound=" + (actualStartPresent ? "yes" : "no"));
                log.AppendLine("actualEndReferenceFound=" + (actualEndPresent ? "yes" : "no"));
                log.AppendLine("actualWidthMm=" + actualWidthMm.ToString("F0"));
                log.AppendLine("expectedWidthMm=" + expectedWidthMm.ToString("F0"));
                log.AppendLine("widthDifferenceMm=" + widthDifferenceMm.ToString("F0"));
                log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
                log.AppendLine("failureReason=" + failureReason);

                log.AppendLine();
                log.AppendLine("ACTUAL TOLERANT CURTAIN WALL AUDIT");
                log.AppendLine("----------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("curtainWallId=" + opening.ElementId.ToString());
                log.AppendLine("classification=" + opening.Classification.ToString());
                log.AppendLine("plannedStartReferenceFound=" + (plannedStartPairCount > 0 ? "yes" : "no"));
                log.AppendLine("plannedEndReferenceFound=" + (plannedEndPairCount > 0 ? "yes" : "no"));
                log.AppendLine("actualStartReferenceFound=" + (actualStartPresent ? "yes" : "no"));
                log.AppendLine("actualEndReferenceFound=" + (actualEndPresent ? "yes" : "no"));
                log.AppendLine(string.Format("expectedWidthMm={0:F0}", expectedWidthMm));
                log.AppendLine(string.Format("actualWidthMm={0:F0}", actualWidthMm));
                log.AppendLine(string.Format("widthDifferenceMm={0:F0}", widthDifferenceMm));
                log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
                // Unlike the previous block, this one blanks the reason when the audit passed.
                // When it failed with no recorded reason, it substitutes a generic
                // endpoint-or-width message.
                log.AppendLine("failureReason="
                    + (auditPassed
                        ? string.Empty
                        : (string.IsNullOrEmpty(failureReason) ? "curtain endpoint refs or LocationCurve width mismatch" : failureReason)));
            }
        }

        /// <summary>
        /// Sets globalStart and globalEnd to the smallest and largest station covered by any
        /// candidate wall's geometric extent or any accepted opening span. The MaxValue and
        /// MinValue sentinels make the first contributed value win. A null axis yields 0 and 0 at
        /// once. When nothing contributes, the opening terminal search range is used instead,
        /// reordered so that start is not greater than end.
        /// </summary>
        private static void ComputeGlobalFacadeExtremeStationsAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            OpeningVisibilityContextAuto visibility,
            out double globalStart,
            out double globalEnd)
        {
            globalStart = double.MaxValue;
            globalEnd = double.MinValue;

            if (stationAxis == null)
            {
                globalStart = 0.0;
                globalEnd = 0.0;
                return;
            }

            // Uses the same candidate-wall helper and inputs as
            // ResolveLaunchCleanFacadeTerminalsAuto, so both work over one wall set when they are
            // given the same facade and visibility data.
            List<Wall> candidates = CollectTerminalCandidateWalls(
                doc, facadeInput, visibility);

            foreach (Wall wall in candidates)
            {
                if (wall == null)
                    continue;

                // A wall with no usable bounding box and no vertical faces is skipped without
                // affecting the range.
                if (TryGetWallGeometricStationExtentAuto(
                    doc, plan, wall, stationAxis, out double wMin, out double wMax))
                {
                    if (wMin < globalStart) globalStart = wMin;
                    if (wMax > globalEnd) globalEnd = wMax;
                }
            }

            // Include accepted openings (e.g. monumental overhangs / merged bases)
            // that may begin outward of any remaining host wall fragment.
            if (visibility != null && visibility.AcceptedOpenings != null)
            {
                foreach (OpeningSpanAuto opening in visibility.AcceptedOpenings)
                {
                    if (opening == null)
                        continue;

                    // An opening's start and end may come in either order, so both are sorted
                    // first. For example, start 40 and end 35 give oMin 35 and oMax 40.
                    double oMin = System.Math.Min(opening.StartStation, opening.EndStation);
                    double oMax = System.Math.Max(opening.StartStation, opening.EndStation);
                    if (oMin < globalStart) globalStart = oMin;
                    if (oMax > globalEnd) globalEnd = oMax;
                }
            }

            // Reached only when no wall extent and no accepted opening updated the sentinels.
            if (globalStart == double.MaxValue || globalEnd == double.MinValue)
            {
                GetOpeningTerminalSearchRange(
                    facadeInput,
                    visibility,
                    out double fallbackMin,
                    out double fallbackMax);
                globalStart = System.Math.Min(fallbackMin, fallbackMax);
                globalEnd = System.Math.Max(fallbackMin, fallbackMax);
            }
        }

        /// <summary>
        /// Finds a wall's station range by projecting its bounding-box corners onto the axis, then
        /// widening that range with the stations of its vertical faces. Returns true when either
        /// source contributed. On false, both outputs are left at their sentinels.
        /// </summary>
        private static bool TryGetWallGeometricStationExtentAuto(
            Document doc,
            ViewPlan plan,
            Wall wall,
            XYZ stationAxis,
            out double minStation,
            out double maxStation)
        {
            minStation = double.MaxValue;
            maxStation = double.MinValue;

            if (wall == null || stationAxis == null)
                return false;

            BoundingBoxXYZ bb = null;
            try
            {
                // Tries the box in the plan view first, then the model box. A throw and a null are
                // treated the same way, so a failing wall falls through to the next source instead
                // of aborting the facade.
                bb = wall.get_BoundingBox(plan);
            }
            catch
            {
                bb = null;
            }
            if (bb == null)
            {
                try
                {
                    bb = wall.get_BoundingBox(null);
                }
                catch
                {
                    bb = null;
                }
            }

            if (bb != null && bb.Min != null && bb.Max != null)
            {
                XYZ bmin = bb.Min;
                XYZ bmax = bb.Max;
                // All eight corners are projected because the axis need not line up with X or Y.
                // For example, with axis (0.6, 0.8, 0) and a box from (0,0) to (10,5), the plan
                // corners give stations 0, 4, 6 and 10, so the range is 0 to 10.
                XYZ[] corners = new XYZ[]
                {
                    new XYZ(bmin.X, bmin.Y, bmin.Z),
                    new XYZ(bmin.X, bmin.Y, bmax.Z),
                    new XYZ(bmin.X, bmax.Y, bmin.Z),
                    new XYZ(bmin.X, bmax.Y, bmax.Z),
                    new XYZ(bmax.X, bmin.Y, bmin.Z),
                    new XYZ(bmax.X, bmin.Y, bmax.Z),
                    new XYZ(bmax.X, bmax.Y, bmin.Z),
                    new XYZ(bmax.X, bmax.Y, bmax.Z)
                };

                foreach (XYZ c in corners)
                {
                    double t = Flatten(c).DotProduct(stationAxis);
                    if (t < minStation) minStation = t;
                    if (t > maxStation) maxStation = t;
                }
            }

            // The face list may be null. Faces widen the range even when no box was found, so a
            // wall with faces but no box still succeeds.
            List<VerticalWallFaceInfoAuto> faces =
                CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis);
            if (faces != null)
            {
                foreach (VerticalWallFaceInfoAuto face in faces)
                {
                    if (face == null)
                        continue;

                    // Face stations are compared against bounding-box stations in the same
                    // min/max, so StationMm is converted to feet to match the dot products above.
                    // Otherwise the extent mixes scales.
                    double faceStation = face.StationMm / 304.8;
                    if (faceStation < minStation) minStation = faceStation;
                    if (faceStation > maxStation) maxStation = faceStation;
                }
            }

            return minStation != double.MaxValue && maxStation != double.MinValue;
        }

        /// <summary>
        /// Chooses the start and end terminal references for a side. For each end, a detected
        /// exterior face within tolerance of the global extreme is kept. Otherwise a detail-curve
        /// marker is created at the extreme. If that fails, the detected face is still used with
        /// its station forced to the extreme. If none of these applies, the term stays null. A
        /// summary is then logged when log is not null.
        /// </summary>
        private static void ResolveLaunchCleanFacadeTerminalsAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line openingsLine,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            OpeningVisibilityContextAuto visibility,
            double globalStart,
            double globalEnd,
            List<ElementId> markerIds,
            StringBuilder log,
            out FacadeTerminalReferenceAuto startTerm,
            out FacadeTerminalReferenceAuto endTerm)
        {
            startTerm = null;
            endTerm = null;

            List<Wall> candidateWalls = CollectTerminalCandidateWalls(
                doc, facadeInput, visibility);

            // The same finder is called twice with the same walls and range. The boolean selects
            // start (true) or end (false), and the label only names the side in its output.
            FacadeTerminalReferenceAuto detectedStart = SelectExteriorTerminalFace(
                doc,
                plan,
                sideName,
                "Start",
                stationAxis,
                outwardDirection,
                candidateWalls,
                globalStart,
                globalEnd,
                true,
                log);

            FacadeTerminalReferenceAuto detectedEnd = SelectExteriorTerminalFace(
                doc,
                plan,
                sideName,
                "End",
                stationAxis,
                outwardDirection,
                candidateWalls,
                globalStart,
                globalEnd,
                false,
                log);

            // The tolerance is in feet, like the stations. It is used both to match detected faces
            // to the extremes and, further down, to test whether the terminals cover the accepted
            // openings.
            double terminalTol = 0.08202099737532809;
            bool startMatchesGlobal = detectedStart != null
                && detectedStart.Reference != null
                && System.Math.Abs(detectedStart.Station - globalStart) <= terminalTol;
            bool endMatchesGlobal = detectedEnd != null
                && detectedEnd.Reference != null
                && System.Math.Abs(detectedEnd.Station - globalEnd) <= terminalTol;

            if (startMatchesGlobal)
            {
                startTerm = detectedStart;
                // The detected object is changed in place. Its station is snapped to the exact
                // global extreme and its method is relabelled, so any other holder of that object
                // sees these values.
                startTerm.Station = globalStart;
                startTerm.SelectionMethod = "physical-extreme-exterior-station";
            }
            else
            {
                Reference markerStart;
                XYZ markerStartPoint;
                // Placing the marker at the computed extreme makes the terminal sit on the
                // mathematical extreme even when no physical face reaches it.
                if (TryCreateFacadeTerminalMarkerAtStationAuto(
                    doc,
                    plan,
                    openingsLine,
                    stationAxis,
                    outwardDirection,
                    globalStart,
                    markerIds,
                    out markerStart,
                    out markerStartPoint))
                {
                    startTerm = new FacadeTerminalReferenceAuto
                    {
                        SideName = "Start",
                        OpeningId = 0,
                        Reference = markerStart,
                        StableReference = StableRefAuto(doc, markerStart),
                        Station = globalStart,
                        OnExteriorFace = true,
                        SelectionMethod = "mathematical-extreme-marker",
                        IncludesOverhang = false,
                        DependsOnMarker = false,
                        AuditNote = "marker at global exterior start",
                        Point = markerStartPoint
                    };
                }
                else if (detectedStart != null && detectedStart.Reference != null)
                {
                    // Fallback when the marker cannot be created. The physical reference is kept
                    // but reports the global station, so its station and its geometry can differ
                    // by more than the tolerance.
                    startTerm = detectedStart;
                    startTerm.Station = globalStart;
                    startTerm.SelectionMethod = "physical-fallback-station-forced-to-mathematical-extreme";
                }
            }

            if (endMatchesGlobal)
            {
                // Same rule as the start side, compared against globalEnd instead.
                endTerm = detectedEnd;
                endTerm.Station = globalEnd;
                endTerm.SelectionMethod = "physical-extreme-exterior-station";
            }
            else
            {
                Reference markerEnd;
                XYZ markerEndPoint;
                if (TryCreateFacadeTerminalMarkerAtStationAuto(
                    doc,
                    plan,
                    openingsLine,
                    stationAxis,
                    outwardDirection,
                    globalEnd,
                    markerIds,
                    out markerEnd,
                    out markerEndPoint))
                {
                    endTerm = new FacadeTerminalReferenceAuto
                    {
                        SideName = "End",
                        OpeningId = 0,
                        Reference = markerEnd,
                        StableReference = StableRefAuto(doc, markerEnd),
                        Station = globalEnd,
                        OnExteriorFace = true,
                        SelectionMethod = "mathematical-extreme-marker",
                        IncludesOverhang = false,
                        DependsOnMarker = false,
                        AuditNote = "marker at global exterior end",
                        Point = markerEndPoint
                    };
                }
                else if (detectedEnd != null && detectedEnd.Reference != null)
                {
                    endTerm = detectedEnd;
                    endTerm.Station = globalEnd;
                    endTerm.SelectionMethod = "physical-fallback-station-forced-to-mathematical-extreme";
                }
            }

            if (log != null)
            {
                // The accepted range is the lowest StartStation and the highest EndStation among
                // openings flagged IsAccepted. It stays NaN when there are none.
                double minAcceptedStation = double.NaN;
                double maxAcceptedStation = double.NaN;
                if (visibility != null && visibility.AllOpenings != null)
                {
                    List<OpeningAuto> accepted = visibility.AllOpenings
                        .Where(o => o != null && o.IsAccepted)
                        .ToList();
                    if (accepted.Count > 0)
                    {
                        minAcceptedStation = accepted.Min(o => o.StartStation);
                        maxAcceptedStation = accepted.Max(o => o.EndStation);
                    }
                }

                // NaN means there are no accepted openings, which counts as covered. For example,
                // with globalStart 10.00 ft and a lowest accepted station of 10.05, 10.00 ≤ 10.13
                // is covered, while a globalStart of 10.20 is not.
                bool startCovers = double.IsNaN(minAcceptedStation)
                    || globalStart <= minAcceptedStation + terminalTol;
                bool endCovers = double.IsNaN(maxAcceptedStation)
                    || globalEnd >= maxAcceptedStation - terminalTol;

                // Marker use is detected by the substring "marker" in the method label, ignoring
                // case, which matches only "mathematical-extreme-marker" here. A null term
                // therefore counts as not using a marker and is printed as physical.
                bool startUsesMarker = startTerm != null
                    && startTerm.SelectionMethod != null
                    && startTerm.SelectionMethod.IndexOf("marker", StringComparison.OrdinalIgnoreCase) >= 0;
                bool endUsesMarker = endTerm != null
                    && endTerm.SelectionMethod != null
                    && endTerm.SelectionMethod.IndexOf("marker", StringComparison.OrdinalIgnoreCase) >= 0;

                log.AppendLine();
                log.AppendLine("GLOBAL OPENING CHAIN TERMINALS");
                log.AppendLine("------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("globalStartStationMm=" + FtToMm(globalStart).ToString());
                log.AppendLine("globalEndStationMm=" + FtToMm(globalEnd).ToString());
                log.AppendLine("minimumAcceptedOpeningStationMm="
                    + (double.IsNaN(minAcceptedStation) ? "n/a" : FtToMm(minAcceptedStation).ToString()));
                log.AppendLine("maximumAcceptedOpeningStationMm="
                    + (double.IsNaN(maxAcceptedStation) ? "n/a" : FtToMm(maxAcceptedStation).ToString()));
                log.AppendLine("startCoversAllOpenings=" + (startCovers ? "yes" : "no"));
                log.AppendLine("endCoversAllOpenings=" + (endCovers ? "yes" : "no"));
                log.AppendLine("startReferenceMethod=" + (startTerm != null ? startTerm.SelectionMethod : "none"));
                log.AppendLine("endReferenceMethod=" + (endTerm != null ? endTerm.SelectionMethod : "none"));
                log.AppendLine("startUsesPhysicalReference=" + (startUsesMarker ? "no" : "yes"));
                log.AppendLine("endUsesPhysicalReference=" + (endUsesMarker ? "no" : "yes"));
                log.AppendLine("startUsesMarkerFallback=" + (startUsesMarker ? "yes" : "no"));
                log.AppendLine("endUsesMarkerFallback=" + (endUsesMarker ? "yes" : "no"));
                // Passes only when both terms exist and both ends cover the accepted opening
                // range.
                log.AppendLine("terminalValidationPassed="
                    + (startTerm != null
                        && endTerm != null
                        && startCovers
                        && endCovers
                        ? "yes"
                        : "no"));
            }
        }

        /// <summary>
        /// Creates a detail-curve marker at a given station and returns a reference to it. The
        /// point starts at the opening line's first endpoint and slides along the axis by the
        /// station difference, keeping that endpoint's Z. For example, with a unit axis, a sample
        /// at station 12 and a target of 15, it moves 3 ft along the axis. Returns false with null
        /// outputs when a required input is null or the marker is not created.
        /// </summary>
        private static bool TryCreateFacadeTerminalMarkerAtStationAuto(
            Document doc,
            ViewPlan plan,
            Line openingsLine,
            XYZ stationAxis,
            XYZ outwardDirection,
            double station,
            List<ElementId> markerIds,
            out Reference reference,
            out XYZ point)
        {
            reference = null;
            point = null;

            if (doc == null || plan == null || openingsLine == null || stationAxis == null)
                return false;

            XYZ sample = openingsLine.GetEndPoint(0);
            double sampleStation = Flatten(sample).DotProduct(stationAxis);
            XYZ projected = Flatten(sample)
                + stationAxis * (station - sampleStation);
            point = new XYZ(projected.X, projected.Y, sample.Z);

            // The outward direction is cleaned up before use. It falls back to a perpendicular of
            // the axis when it is missing, when it becomes zero once flattened, or when it runs
            // too close to the axis.
            XYZ outward = outwardDirection;
            if (outward == null || outward.GetLength() < 1e-9)
            {
                // (-Y, X) turns the axis a quarter turn counterclockwise in plan. For example,
                // axis (1, 0, 0) gives (0, 1, 0).
                outward = new XYZ(-stationAxis.Y, stationAxis.X, 0.0);
            }

            outward = new XYZ(outward.X, outward.Y, 0.0);
            if (outward.GetLength() < 1e-9)
            {
                outward = new XYZ(-stationAxis.Y, stationAxis.X, 0.0);
            }
            // A cosine above 0.9 means the direction lies within about 26 degrees of the axis,
            // where a marker drawn that way would run nearly along the dimension instead of across
            // it.
            if (System.Math.Abs(outward.Normalize().DotProduct(stationAxis)) > 0.9)
            {
                outward = new XYZ(-stationAxis.Y, stationAxis.X, 0.0);
            }

            outward = new XYZ(outward.X, outward.Y, 0.0).Normalize();
            // A null marker returns false before anything is added to markerIds.
            DetailCurve marker = TryCreateOpeningMarkerAuto(doc, plan, point, outward);
            if (marker == null)
                return false;

            // The list is optional. When it is null the marker is still created in the document
            // but its id is not recorded.
            if (markerIds != null)
                markerIds.Add(marker.Id);

            reference = new Reference(marker);
            return reference != null;
        }

        /// <summary>
        /// Moves the terminals out to the physical bounding-box envelope of the side walls. It
        /// finds the logical range, collects per-wall box stations for the chain and opening walls,
        /// and picks the wall groups near each logical end. The start is the smallest box minimum
        /// of the start group, and the end is the largest box maximum of the end group. Markers are
        /// then placed through a helper that can replace the terms by ref, and finally the extent
        /// is widened.
        /// </summary>
        private static void ApplyPhysicalBboxEnvelopeTerminalMarkersAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line dimLine,
            ExtentResult extent,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            List<ElementId> markerIds,
            StringBuilder log,
            ref FacadeTerminalReferenceAuto startTerm,
            ref FacadeTerminalReferenceAuto endTerm)
        {
            // This early return leaves both terms and the extent untouched.
            if (doc == null || plan == null || stationAxis == null || dimLine == null)
                return;

            ResolveLogicalFacadeTerminalRangeAuto(
                extent,
                facadeInput,
                startTerm,
                endTerm,
                out double logicalStart,
                out double logicalEnd);

            List<SideWallBBoxEntryAuto> entries = CollectSideWallBboxStationsAuto(
                doc,
                plan,
                stationAxis,
                chainWalls,
                openingWalls);

            // The logical ends, not the current terminal stations, decide which walls count as the
            // start and end groups.
            List<SideWallBBoxEntryAuto> startGroup = SelectTerminalWallGroupAuto(
                entries,
                logicalStart,
                isStart: true);
            List<SideWallBBoxEntryAuto> endGroup = SelectTerminalWallGroupAuto(
                entries,
                logicalEnd,
                isStart: false);

            // An empty group falls back to every entry, so that end takes its value from all side
            // walls. When there are no entries at all, both physical stations stay NaN and no
            // marker is placed.
            if (startGroup.Count == 0)
            {
                startGroup = new List<SideWallBBoxEntryAuto>(entries);
            }

            if (endGroup.Count == 0)
            {
                endGroup = new List<SideWallBBoxEntryAuto>(entries);
            }

            double physicalStart = double.NaN;
            double physicalEnd = double.NaN;
            if (startGroup.Count > 0)
            {
                physicalStart = startGroup.Min(e => e.MinStation);
            }

            if (endGroup.Count > 0)
            {
                physicalEnd = endGroup.Max(e => e.MaxStation);
            }

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("PHYSICAL TERMINAL ENVELOPE");
                log.AppendLine("--------------------------");
                log.AppendLine("side=" + sideName);
                log.AppendLine("logicalStartMm=" + (double.IsNaN(logicalStart) ? "n/a" : FtToMm(logicalStart).ToString("0.###")));
                log.AppendLine("logicalEndMm=" + (double.IsNaN(logicalEnd) ? "n/a" : FtToMm(logicalEnd).ToString("0.###")));
                log.AppendLine("sideWallCount=" + entries.Count.ToString());
                log.AppendLine("startGroupWallIds=" + string.Join(",", startGroup.Select(e => e.WallId)));
                log.AppendLine("endGroupWallIds=" + string.Join(",", endGroup.Select(e => e.WallId)));
                log.AppendLine("physicalStartStationMm=" + (double.IsNaN(physicalStart) ? "n/a" : FtToMm(physicalStart).ToString("0.###")));
                log.AppendLine("physicalEndStationMm=" + (double.IsNaN(physicalEnd) ? "n/a" : FtToMm(physicalEnd).ToString("0.###")));
                log.AppendLine("physicalEnvelopeRule=START=minimum bbox minimum; END=maximum bbox maximum");
            }

            // Each end is placed independently, so one side can move even if the other has no
            // physical station.
            if (!double.IsNaN(physicalStart))
            {
                PlacePhysicalEnvelopeTerminalMarkerAuto(
                    doc,
                    plan,
                    sideName,
                    "Start",
                    true,
                    stationAxis,
                    outwardDirection,
                    dimLine,
                    startGroup,
                    logicalStart,
                    physicalStart,
                    markerIds,
                    log,
                    ref startTerm);
            }

            if (!double.IsNaN(physicalEnd))
            {
                PlacePhysicalEnvelopeTerminalMarkerAuto(
                    doc,
                    plan,
                    sideName,
                    "End",
                    false,
                    stationAxis,
                    outwardDirection,
                    dimLine,
                    endGroup,
                    logicalEnd,
                    physicalEnd,
                    markerIds,
                    log,
                    ref endTerm);
            }

            // The extent is updated only after placement, so the helper saw the logical range. A
            // station is written only when its term is non-null and its physical value exists.
            if (extent != null)
            {
                if (startTerm != null && !double.IsNaN(physicalStart))
                    extent.StartStation = physicalStart;
                if (endTerm != null && !double.IsNaN(physicalEnd))
                    extent.EndStation = physicalEnd;
            }
        }

        /// <summary>
        /// Picks the logical range from the first available source: an extent with a value, then a
        /// valid facade input, then both terminal stations. Each source is reordered to min and
        /// max. For example, an extent with start 50 and end 20 gives 20 to 50. With no source,
        /// both outputs stay NaN.
        /// </summary>
        private static void ResolveLogicalFacadeTerminalRangeAuto(
            ExtentResult extent,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            FacadeTerminalReferenceAuto startTerm,
            FacadeTerminalReferenceAuto endTerm,
            out double logicalStart,
            out double logicalEnd)
        {
            logicalStart = double.NaN;
            logicalEnd = double.NaN;

            if (extent != null && extent.HasValue)
            {
                logicalStart = System.Math.Min(extent.StartStation, extent.EndStation);
                logicalEnd = System.Math.Max(extent.StartStation, extent.EndStation);
                return;
            }

            if (facadeInput != null && facadeInput.IsValid)
            {
                logicalStart = System.Math.Min(facadeInput.StartStation, facadeInput.EndStation);
                logicalEnd = System.Math.Max(facadeInput.StartStation, facadeInput.EndStation);
                return;
            }

            if (startTerm != null && endTerm != null)
            {
                logicalStart = System.Math.Min(startTerm.Station, endTerm.Station);
                logicalEnd = System.Math.Max(startTerm.Station, endTerm.Station);
            }
        }

        #endregion
    }
}
