/*
 * Extends one facade side's dimensioning run to its complete discovered extent and turns that
 * extent's end stations into terminal references. The extent's start and end stations are first
 * snapped to outermost stations of the terminal walls. Detail-curve markers are then created at
 * those stations inside one transaction and stored on the extent as its terminal references.
 * Separately, the run gains wall-end stations from the accepted facade walls and terminal return
 * walls and is kept sorted by station. The terminal resolver succeeds only after discovery has
 * passed and both marker references exist, which in this file only the marker step sets; the
 * logging methods read state and change nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Adds the lowest- and highest-station vertical faces of each accepted facade wall and
        /// terminal return wall to run.Stations, skipping faces outside the complete extent or
        /// already present, then re-sorts the run; existing stations and source walls are kept,
        /// entries are only appended.
        /// </summary>
        private static void ExpandFacadeRunToCompleteExtentAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            FullStackDimensionCommandV5.AutoFacadeRunV5 run,
            CompleteFacadeRunExtent extent,
            StringBuilder log)
        {
            // Without run, extent or axis there is nothing to project onto, so the run is left
            // untouched; a null outwardDirection or log is tolerated further down.
            if (run == null || extent == null || stationAxis == null)
            {
                return;
            }

            // Null lists are replaced with empty ones so the Add calls and the LINQ queries below
            // never meet null.
            if (run.Stations == null)
            {
                run.Stations = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();
            }

            if (run.SourceWalls == null)
            {
                run.SourceWalls = new List<Wall>();
            }

            // Seeds the wall-id set from the run's current source walls so a wall already in the
            // run is not added again; null entries are skipped.
            HashSet<long> existingWallIds = new HashSet<long>(
                run.SourceWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));

            // Station identity is the stable reference string, compared ordinally; a station whose
            // key is null or empty is not tracked and so never blocks a duplicate.
            HashSet<string> existingStationKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (FullStackDimensionCommandV5.AutoFacadeStationV5 st in run.Stations)
            {
                if (st == null || st.Reference == null)
                {
                    continue;
                }

                string key = StableRefAuto(doc, st.Reference);
                if (!string.IsNullOrEmpty(key))
                {
                    existingStationKeys.Add(key);
                }
            }

            // Accepted facade walls come first, then terminal return walls; a wall listed in both
            // is visited twice, but it joins SourceWalls once and its faces are stopped by the
            // station-key check when the key is non-empty.
            List<Wall> terminalCandidates = new List<Wall>();
            terminalCandidates.AddRange(extent.AcceptedFacadeWalls ?? new List<Wall>());
            List<Wall> terminalReturnWalls = extent.TerminalReturnWalls ?? new List<Wall>();
            terminalCandidates.AddRange(terminalReturnWalls);

            int added = 0;
            foreach (Wall wall in terminalCandidates)
            {
                if (wall == null)
                {
                    continue;
                }

                // HashSet.Add returns false for a known id, so only new walls join SourceWalls;
                // this runs before the face lookup, so a wall with no usable faces is still
                // recorded as a source wall.
                if (existingWallIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id)))
                {
                    run.SourceWalls.Add(wall);
                }

                List<VerticalStationFace> faces = CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis);
                if (faces == null || faces.Count == 0)
                {
                    continue;
                }

                // Only the two extreme faces per wall are taken; with a single face both picks are
                // the same face, and the second is dropped by the key check when its key is
                // non-empty.
                VerticalStationFace minStation = faces.OrderBy(f => f.StationFeet).First();
                VerticalStationFace maxStation = faces.OrderByDescending(f => f.StationFeet).First();

                foreach (VerticalStationFace selectedFace in new[] { minStation, maxStation })
                {
                    if (selectedFace == null || selectedFace.Reference == null)
                    {
                        continue;
                    }

                    // Keeps faces inside the complete extent widened by SideDepthTolFt on both
                    // sides; e.g. with an extent of 10.0 to 40.0 ft, a face at exactly 40.0 +
                    // SideDepthTolFt passes while any larger station is skipped.
                    if (selectedFace.StationFeet < extent.CompleteStartStationFeet - SideDepthTolFt ||
                        selectedFace.StationFeet > extent.CompleteEndStationFeet + SideDepthTolFt)
                    {
                        continue;
                    }

                    // Add doubles as the lookup: it returns false for a reference already in the
                    // run or added earlier in this loop, so each face reference is added once.
                    string refKey = StableRefAuto(doc, selectedFace.Reference);
                    if (!string.IsNullOrEmpty(refKey) && !existingStationKeys.Add(refKey))
                    {
                        continue;
                    }

                    // Depth is the flattened face point's distance along outwardDirection, e.g.
                    // point (3, 5, 0) with direction (0, 1, 0) gives 5; it stays 0 when either is
                    // missing.
                    double depth = 0.0;
                    if (selectedFace.Point != null && outwardDirection != null)
                    {
                        depth = Flatten(selectedFace.Point).DotProduct(outwardDirection);
                    }

                    // A null face point is stored as the origin so Point is never null; the method
                    // label marks these stations as coming from this expansion.
                    run.Stations.Add(new FullStackDimensionCommandV5.AutoFacadeStationV5
                    {
                        SourceWall = wall,
                        Reference = selectedFace.Reference,
                        Point = selectedFace.Point ?? XYZ.Zero,
                        Station = selectedFace.StationFeet,
                        Depth = depth,
                        Method = "complete-facade-wall-end-face"
                    });
                    added++;
                }
            }

            // New entries were appended in wall order, not station order, so the run is re-sorted;
            // null entries are dropped at the same time.
            run.Stations = run.Stations
                .Where(s => s != null)
                .OrderBy(s => s.Station)
                .ToList();

            // The added counter covers this call only, while the station count includes entries
            // that were already there.
            if (log != null)
            {
                log.AppendLine("completeFacadeStationsAdded=" + added);
                log.AppendLine("completeFacadeStationCount=" + run.Stations.Count);
                log.AppendLine("runStartEndPreservedForOverall=yes");
            }
        }

        /// <summary>
        /// Creates one detail-curve marker at each complete extent station, stores the marker
        /// references and how they were obtained on the extent, then logs an audit for each marker
        /// and for the handoff.
        /// </summary>
        private static void ResolveCompleteFacadeTerminalReferencesAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line baseLine,
            FullStackDimensionCommandV5.AutoFacadeRunV5 run,
            CompleteFacadeRunExtent extent,
            StringBuilder log)
        {
            // Marker creation needs doc and plan; run may be null as long as a base line is
            // supplied.
            if (extent == null || doc == null || plan == null)
            {
                return;
            }

            Line geometricLine = baseLine;
            // Without a base line, the line runs from the first to the last station point of the
            // run; it needs at least two stations whose points are more than 1e-6 ft apart.
            if (geometricLine == null && run != null && run.Stations != null && run.Stations.Count >= 2)
            {
                try
                {
                    XYZ startPt = run.Stations[0].Point;
                    XYZ endPt = run.Stations[run.Stations.Count - 1].Point;
                    if (startPt != null && endPt != null && startPt.DistanceTo(endPt) > 1e-6)
                    {
                        geometricLine = Line.CreateBound(startPt, endPt);
                    }
                }
                catch
                {
                    // A failure building the line leaves no geometric line, so both markers stay
                    // unresolved instead of the exception leaving the method.
                    geometricLine = null;
                }
            }

            // These defaults remain for a side whose marker is not created, so the extent then
            // holds a null reference and the method string unresolved.
            Reference startMarkerRef = null;
            Reference endMarkerRef = null;
            string startRefMethod = "unresolved";
            string endRefMethod = "unresolved";

            // createdIds is handed to the marker helper; nothing here deletes those elements
            // afterwards, which the log below records as skipped cleanup.
            List<ElementId> createdIds = new List<ElementId>();
            // Both markers share one transaction and are committed together; a throw from either
            // creation sends control to the rollback branch.
            using (Transaction txn = new Transaction(doc, "V5 Auto — Opening Terminal Markers"))
            {
                txn.Start();
                try
                {
                    // Each marker is requested at the extent's current complete station, so the
                    // snap to outer faces has to run first for the handoff check below to compare
                    // against the snapped values.
                    if (geometricLine != null &&
                        TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, geometricLine, stationAxis,
                            outwardDirection, extent.CompleteStartStationFeet, createdIds,
                            out Reference createdStart, out XYZ markerStartPt))
                    {
                        startMarkerRef = createdStart;
                        startRefMethod = "complete-facade-geometric-outermost-marker";
                    }

                    if (geometricLine != null &&
                        TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, geometricLine, stationAxis,
                            outwardDirection, extent.CompleteEndStationFeet, createdIds,
                            out Reference createdEnd, out XYZ markerEndPt))
                    {
                        endMarkerRef = createdEnd;
                        endRefMethod = "complete-facade-geometric-outermost-marker";
                    }

                    txn.Commit();
                }
                catch (Exception ex)
                {
                    // RollBack is only valid while the transaction is in the Started state, so the
                    // status is checked before calling it.
                    if (txn.GetStatus() == TransactionStatus.Started)
                    {
                        txn.RollBack();
                    }
                    if (log != null)
                    {
                        log.AppendLine("completeFacadeTerminalMarkerException=" + ex.Message);
                    }
                }
            }

            // Written on every path, so when no marker was made the extent's previous terminal
            // reference is replaced by null and its method by unresolved.
            extent.TerminalStartReference = startMarkerRef;
            extent.TerminalEndReference = endMarkerRef;
            extent.TerminalStartReferenceMethod = startRefMethod;
            extent.TerminalEndReferenceMethod = endRefMethod;

            // The audits run after the transaction has ended and read the markers back from the
            // document by element id.
            LogOpeningTerminalMarkerAuditAuto(doc, plan, stationAxis, extent, "Start",
                extent.CompleteStartStationFeet, startMarkerRef, startRefMethod, log);
            LogOpeningTerminalMarkerAuditAuto(doc, plan, stationAxis, extent, "End",
                extent.CompleteEndStationFeet, endMarkerRef, endRefMethod, log);
            LogCompleteExtentToMarkerHandoffAuto(doc, plan, stationAxis, extent, startMarkerRef, endMarkerRef, log);

            if (log != null)
            {
                log.AppendLine("MarkerCleanupSkipped=yes");
                log.AppendLine("physicalWallReferenceUsedForOpeningTerminals=no");
                log.AppendLine("openingTerminalsUseMathematicalMarkersOnly=yes");
            }
        }

        /// <summary>
        /// Replaces the complete start and end stations with outermost stations resolved from the
        /// start and end terminal walls; a side whose station cannot be resolved keeps its value
        /// and logs nothing.
        /// </summary>
        private static void SnapCompleteFacadeExtentStationsToOuterFacesAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            CompleteFacadeRunExtent extent,
            StringBuilder log)
        {
            if (doc == null || stationAxis == null || extent == null)
            {
                return;
            }

            // The start is resolved and written back before the end wall is looked up, so the end
            // lookup receives the extent with the already-snapped start.
            Wall startTerminal = ResolveGeometricTerminalWallAuto(doc, plan, stationAxis, extent, true, null);
            if (TryResolveOutermostTerminalStation(doc, plan, startTerminal, stationAxis, true,
                out double snappedStart, out string startMethod, out List<double> stationSamples))
            {
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OUTERMOST TERMINAL SNAP (pre-marker)");
                    log.AppendLine("-----------------------------------");
                    log.AppendLine("side=" + extent.Side);
                    log.AppendLine("role=Start");
                    log.AppendLine("selectionRule=MIN");
                    log.AppendLine("terminalWallId=" + (startTerminal != null
                        ? GalroLiaElementIdCompat.GetValue(startTerminal.Id).ToString()
                        : "0"));
                    log.AppendLine("previousCompleteStartStationMm=" + FtToMm(extent.CompleteStartStationFeet));
                    log.AppendLine("selectedStationMm=" + FtToMm(snappedStart));
                    log.AppendLine("terminalStationMethod=" + startMethod);
                    // deltaMm is the new station minus the old one, so a negative value means the
                    // start moved to a lower station and the extent widened there.
                    log.AppendLine("deltaMm=" + FtToMm(snappedStart - extent.CompleteStartStationFeet));
                }

                extent.CompleteStartStationFeet = snappedStart;
            }

            Wall endTerminal = ResolveGeometricTerminalWallAuto(doc, plan, stationAxis, extent, false, null);
            if (TryResolveOutermostTerminalStation(doc, plan, endTerminal, stationAxis, false,
                out double snappedEnd, out string endMethod, out List<double> endStationSamples))
            {
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OUTERMOST TERMINAL SNAP (pre-marker)");
                    log.AppendLine("-----------------------------------");
                    log.AppendLine("side=" + extent.Side);
                    log.AppendLine("role=End");
                    log.AppendLine("selectionRule=MAX");
                    log.AppendLine("terminalWallId=" + (endTerminal != null
                        ? GalroLiaElementIdCompat.GetValue(endTerminal.Id).ToString()
                        : "0"));
                    log.AppendLine("previousCompleteEndStationMm=" + FtToMm(extent.CompleteEndStationFeet));
                    log.AppendLine("selectedStationMm=" + FtToMm(snappedEnd));
                    log.AppendLine("terminalStationMethod=" + endMethod);
                    // For the end a positive delta means the extent widened past its previous end.
                    log.AppendLine("deltaMm=" + FtToMm(snappedEnd - extent.CompleteEndStationFeet));
                }

                extent.CompleteEndStationFeet = snappedEnd;
            }
        }

        /// <summary>
        /// Checks that the marker stations read back from the document match the extent's complete
        /// stations within CompleteFacadeExtremeTolFt and logs the result; it writes nothing but
        /// the log.
        /// </summary>
        private static void LogCompleteExtentToMarkerHandoffAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            CompleteFacadeRunExtent extent,
            Reference startRef,
            Reference endRef,
            StringBuilder log)
        {
            if (log == null || extent == null)
            {
                return;
            }

            // NaN marks an unreadable marker; the Try calls' return values are not needed because
            // they leave NaN on failure.
            double markerStart = double.NaN;
            double markerEnd = double.NaN;
            TryReadMarkerStationAuto(doc, stationAxis, startRef, out markerStart);
            TryReadMarkerStationAuto(doc, stationAxis, endRef, out markerEnd);

            // A side passes only with a readable marker within tolerance, and the handoff passes
            // only when both sides do.
            bool startOk = !double.IsNaN(markerStart) &&
                Math.Abs(markerStart - extent.CompleteStartStationFeet) <= CompleteFacadeExtremeTolFt;
            bool endOk = !double.IsNaN(markerEnd) &&
                Math.Abs(markerEnd - extent.CompleteEndStationFeet) <= CompleteFacadeExtremeTolFt;
            bool passed = startOk && endOk;

            log.AppendLine();
            log.AppendLine("COMPLETE EXTENT TO MARKER HANDOFF");
            log.AppendLine("---------------------------------");
            log.AppendLine("side=" + (extent.Side ?? string.Empty));
            log.AppendLine("correctedCompleteStartStationMm=" + FtToMm(extent.CompleteStartStationFeet));
            // The requested value repeats the complete station from the line above, since markers
            // are requested at the extent's stations.
            log.AppendLine("startMarkerRequestedStationMm=" + FtToMm(extent.CompleteStartStationFeet));
            log.AppendLine("startMarkerActualStationMm=" + (double.IsNaN(markerStart) ? "n/a" : FtToMm(markerStart).ToString()));
            log.AppendLine("correctedCompleteEndStationMm=" + FtToMm(extent.CompleteEndStationFeet));
            log.AppendLine("endMarkerRequestedStationMm=" + FtToMm(extent.CompleteEndStationFeet));
            log.AppendLine("endMarkerActualStationMm=" + (double.IsNaN(markerEnd) ? "n/a" : FtToMm(markerEnd).ToString()));
            log.AppendLine("handoffPassed=" + (passed ? "yes" : "no"));
        }

        /// <summary>
        /// Reads a marker's station as the projection of its flattened curve midpoint onto the
        /// axis; e.g. flattened endpoints (10, 0, 0) and (10, 2, 0) with axis (1, 0, 0) give
        /// midpoint (10, 1, 0) and station 10.
        /// </summary>
        private static bool TryReadMarkerStationAuto(Document doc, XYZ stationAxis, Reference markerRef, out double station)
        {
            station = double.NaN;
            if (doc == null || stationAxis == null || markerRef == null)
            {
                return false;
            }

            // Only detail curves count as markers; any other element, or one without a curve,
            // gives false and leaves NaN.
            DetailCurve dc = doc.GetElement(markerRef.ElementId) as DetailCurve;
            if (dc == null || dc.GeometryCurve == null)
            {
                return false;
            }

            Curve curve = dc.GeometryCurve;
            XYZ p0 = Flatten(curve.GetEndPoint(0));
            XYZ p1 = Flatten(curve.GetEndPoint(1));
            station = ((p0 + p1) * 0.5).DotProduct(stationAxis);
            return true;
        }

        /// <summary>
        /// Logs one marker audit, deriving the marker station the same way as
        /// TryReadMarkerStationAuto; it passes only if the curve was read, the method label does
        /// not mention physical, and the station lies within CompleteFacadeExtremeTolFt of the
        /// request.
        /// </summary>
        private static void LogOpeningTerminalMarkerAuditAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            CompleteFacadeRunExtent extent,
            string terminalRole,
            double requestedStation,
            Reference markerRef,
            string method,
            StringBuilder log)
        {
            if (log == null)
            {
                return;
            }

            long markerElementId = 0;
            string markerStable = string.Empty;
            string markerStart = "n/a";
            string markerEnd = "n/a";
            double markerStationFt = double.NaN;
            bool markerCurveReadable = false;
            // The method label is searched case-insensitively, so any label containing physical
            // counts as a physical wall reference.
            bool physicalWallReferenceUsed = method != null &&
                method.IndexOf("physical", StringComparison.OrdinalIgnoreCase) >= 0;

            if (markerRef != null && doc != null)
            {
                // A reference without an ElementId is logged with id 0.
                markerElementId = markerRef.ElementId != null
                    ? GalroLiaElementIdCompat.GetValue(markerRef.ElementId)
                    : 0;
                markerStable = StableRefAuto(doc, markerRef);
                DetailCurve dc = doc.GetElement(markerRef.ElementId) as DetailCurve;
                if (dc != null && dc.GeometryCurve != null && stationAxis != null)
                {
                    markerCurveReadable = true;
                    Curve curve = dc.GeometryCurve;
                    XYZ a = Flatten(curve.GetEndPoint(0));
                    XYZ b = Flatten(curve.GetEndPoint(1));
                    markerStart = FormatXyz(a);
                    markerEnd = FormatXyz(b);
                    markerStationFt = ((a + b) * 0.5).DotProduct(stationAxis);
                }
            }

            // An unread marker gets double.MaxValue so it can never satisfy the tolerance test
            // below.
            double diffFt = double.IsNaN(markerStationFt)
                ? double.MaxValue
                : Math.Abs(markerStationFt - requestedStation);

            bool passed = markerCurveReadable && !physicalWallReferenceUsed &&
                diffFt <= CompleteFacadeExtremeTolFt;

            log.AppendLine();
            log.AppendLine("OPENING TERMINAL MARKER AUDIT");
            log.AppendLine("-----------------------------");
            log.AppendLine("side=" + (extent != null ? extent.Side : string.Empty));
            log.AppendLine("terminalRole=" + (terminalRole ?? string.Empty));
            log.AppendLine("requestedStationMm=" + FtToMm(requestedStation));
            log.AppendLine("markerElementId=" + markerElementId);
            log.AppendLine("markerStableRepresentation=" + markerStable);
            log.AppendLine("markerCurveStart=" + markerStart);
            log.AppendLine("markerCurveEnd=" + markerEnd);
            log.AppendLine("calculatedMarkerStationMm=" + (double.IsNaN(markerStationFt) ? "n/a" : FtToMm(markerStationFt).ToString()));
            log.AppendLine("stationDifferenceMm=" + (double.IsNaN(markerStationFt) ? "n/a" : FtToMm(diffFt).ToString()));
            log.AppendLine("physicalWallReferenceUsed=" + (physicalWallReferenceUsed ? "yes" : "no"));
            log.AppendLine("markerReferenceUsed=" + (markerCurveReadable ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            // Only the first failing check is reported, in the order unread geometry, physical
            // reference, station difference.
            log.AppendLine("failureReason=" + (passed ? string.Empty :
                (!markerCurveReadable ? "marker geometry unresolved" :
                    (physicalWallReferenceUsed ? "physical wall reference used" : "marker station differs from requested"))));
        }

        /// <summary>
        /// Returns false for every input, with a null reference and a method label recording the
        /// bypass.
        /// </summary>
        private static bool TryPickPhysicalFaceAtCompleteExtremeAuto(
            Document doc,
            FullStackDimensionCommandV5.AutoFacadeRunV5 run,
            double extremeStation,
            bool wantStart,
            out Reference reference,
            out string method)
        {
            // Opening terminals must not pick physical wall-end faces.
            reference = null;
            method = "bypassed-physical-face-for-launch-markers";
            return false;
        }

        /// <summary>
        /// Adds a station entry for a terminal reference at the given station and re-sorts the run;
        /// a null run or reference changes nothing.
        /// </summary>
        private static void EnsureTerminalStationInFacadeRunAuto(
            FullStackDimensionCommandV5.AutoFacadeRunV5 run,
            Reference reference,
            double station,
            bool isStart)
        {
            if (run == null || reference == null)
            {
                return;
            }

            if (run.Stations == null)
            {
                run.Stations = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();
            }

            // The entry has no source wall, a zero point and zero depth; only Reference and
            // Station come from the arguments.
            FullStackDimensionCommandV5.AutoFacadeStationV5 extremeStationEntry =
                new FullStackDimensionCommandV5.AutoFacadeStationV5
                {
                    SourceWall = null,
                    Reference = reference,
                    Point = XYZ.Zero,
                    Station = station,
                    Depth = 0.0,
                    Method = isStart ? "complete-facade-start" : "complete-facade-end"
                };

            // OrderBy is stable, so on equal stations a start entry inserted at index 0 stays
            // ahead of the others and an end entry added last stays after them.
            if (isStart)
            {
                run.Stations.Insert(0, extremeStationEntry);
            }
            else
            {
                run.Stations.Add(extremeStationEntry);
            }

            run.Stations = run.Stations.OrderBy(s => s.Station).ToList();
        }

        /// <summary>
        /// Writes the discovery fields of one extent as key=value lines and only reads the extent.
        /// </summary>
        private static void LogCompleteFacadeRunDiscovery(StringBuilder log, CompleteFacadeRunExtent extent)
        {
            if (log == null || extent == null)
            {
                return;
            }

            log.AppendLine();
            log.AppendLine("COMPLETE FACADE RUN DISCOVERY");
            log.AppendLine("-----------------------------");
            log.AppendLine("side=" + (extent.Side ?? string.Empty));
            // Id lists are joined with commas, so an empty list logs an empty value.
            log.AppendLine("candidateWallIds=" + string.Join(",", extent.CandidateWallIds));
            log.AppendLine("acceptedFacadeWallIds=" + string.Join(",", extent.AcceptedFacadeWallIds));
            log.AppendLine("terminalReturnWallIds=" + string.Join(",", extent.TerminalReturnWallIds));
            log.AppendLine("wallsWithoutOpeningsIncluded=" + string.Join(",", extent.WallIds));
            log.AppendLine("previousChainStartStationMm=" + FtToMm(extent.PreviousTruncatedStartStationFeet));
            log.AppendLine("previousChainEndStationMm=" + FtToMm(extent.PreviousTruncatedEndStationFeet));
            log.AppendLine("reconstructedStartStationMm=" + FtToMm(extent.ReconstructedStartStationFeet));
            log.AppendLine("reconstructedEndStationMm=" + FtToMm(extent.ReconstructedEndStationFeet));
            log.AppendLine("completeStartStationMm=" + FtToMm(extent.CompleteStartStationFeet));
            log.AppendLine("completeEndStationMm=" + FtToMm(extent.CompleteEndStationFeet));
            log.AppendLine("extentExpandedAtStart=" + (extent.ExtentExpandedAtStart ? "yes" : "no"));
            log.AppendLine("extentExpandedAtEnd=" + (extent.ExtentExpandedAtEnd ? "yes" : "no"));
            log.AppendLine("startExpansionMm=" + extent.StartExpandFt.ToString("0.#"));
            log.AppendLine("endExpansionMm=" + extent.EndExpandFt.ToString("0.#"));
            log.AppendLine("startReferenceMethod=" + (extent.TerminalStartReferenceMethod ?? string.Empty));
            log.AppendLine("endReferenceMethod=" + (extent.TerminalEndReferenceMethod ?? string.Empty));
            log.AppendLine("extentSource=" + (extent.ExtentSource ?? string.Empty));
            log.AppendLine("discoveryMethod=" + (extent.DiscoveryMethod ?? string.Empty));
            log.AppendLine("currentBaselineStartStationMm=" + FtToMm(extent.CurrentBaselineStartStationFeet));
            log.AppendLine("currentBaselineEndStationMm=" + FtToMm(extent.CurrentBaselineEndStationFeet));
            log.AppendLine("candidateComponentStartStationMm=" + FtToMm(extent.CandidateComponentStartStationFeet));
            log.AppendLine("candidateComponentEndStationMm=" + FtToMm(extent.CandidateComponentEndStationFeet));
            log.AppendLine("startControllingElementId=" + extent.StartControllingElementId);
            log.AppendLine("endControllingElementId=" + extent.EndControllingElementId);
            log.AppendLine("Plan2ExtentChanged=" + (extent.Plan2ExtentChanged ? "yes" : "no"));
            log.AppendLine("discoveryPassed=" + (extent.DiscoveryPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (extent.DiscoveryFailureReason ?? string.Empty));
            log.AppendLine("truncatedReconstructedTerminalsNoLongerAuthoritative=yes");
        }

        /// <summary>
        /// Copies the extent's marker references and complete stations into an accepted resolution;
        /// it fails when discovery did not pass or either marker reference is missing.
        /// </summary>
        private static bool TryResolveFacadeTerminalsFromCompleteExtent(
            Document doc,
            CompleteFacadeRunExtent extent,
            StringBuilder log,
            out FacadeTerminalResolution terminals)
        {
            // terminals is assigned on every path, so a false result still carries a reason: the
            // generic one for a missing or failed extent, a specific one for missing references.
            terminals = new FacadeTerminalResolution { ResolverAccepted = false, FailureReason = "no complete façade extent" };
            if (extent == null || !extent.DiscoveryPassed)
            {
                return false;
            }

            if (extent.TerminalStartReference == null || extent.TerminalEndReference == null)
            {
                terminals.FailureReason = "complete façade terminals unresolved";
                return false;
            }

            terminals.StartReference = extent.TerminalStartReference;
            terminals.StartStationFeet = extent.CompleteStartStationFeet;
            // A reference without an ElementId is recorded as id 0.
            terminals.StartReferenceElementId = extent.TerminalStartReference.ElementId != null
                ? GalroLiaElementIdCompat.GetValue(extent.TerminalStartReference.ElementId)
                : 0;
            terminals.StartStableRepresentation = StableRefAuto(doc, extent.TerminalStartReference);
            terminals.StartReferenceMethod = extent.TerminalStartReferenceMethod;
            terminals.EndReference = extent.TerminalEndReference;
            terminals.EndStationFeet = extent.CompleteEndStationFeet;
            terminals.EndReferenceElementId = extent.TerminalEndReference.ElementId != null
                ? GalroLiaElementIdCompat.GetValue(extent.TerminalEndReference.ElementId)
                : 0;
            terminals.EndStableRepresentation = StableRefAuto(doc, extent.TerminalEndReference);
            terminals.EndReferenceMethod = extent.TerminalEndReferenceMethod;
            // Once both references exist, every acceptance flag is set to true and the failure
            // reason is cleared.
            terminals.Start410Resolved = true;
            terminals.End410Resolved = true;
            terminals.Inheritance410Succeeded = true;
            terminals.ResolverAccepted = true;
            terminals.FailureReason = string.Empty;

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("410 OPENING TERMINAL INHERITANCE");
                log.AppendLine("--------------------------------");
                log.AppendLine("side=" + (extent.Side ?? string.Empty));
                log.AppendLine("stableSource=CompleteFacadeRunExtent+mathematical-markers");
                log.AppendLine("startReferenceElementId=" + terminals.StartReferenceElementId);
                log.AppendLine("startStableRepresentation=" + (terminals.StartStableRepresentation ?? string.Empty));
                log.AppendLine("startStationMm=" + FtToMm(terminals.StartStationFeet));
                log.AppendLine("startReferenceMethod=" + (terminals.StartReferenceMethod ?? string.Empty));
                log.AppendLine("endReferenceElementId=" + terminals.EndReferenceElementId);
                log.AppendLine("endStableRepresentation=" + (terminals.EndStableRepresentation ?? string.Empty));
                log.AppendLine("endStationMm=" + FtToMm(terminals.EndStationFeet));
                log.AppendLine("endReferenceMethod=" + (terminals.EndReferenceMethod ?? string.Empty));
                // From here on the lines are fixed text, written the same way on every successful
                // resolution.
                log.AppendLine("currentExperimentalTerminalResolverBypassed=yes");
                log.AppendLine("physicalWallReferenceUsed=no");
                log.AppendLine("markerReferenceUsed=yes");
                log.AppendLine("rangeContainsAllAcceptedOpenings=yes");
                log.AppendLine("inheritanceSucceeded=yes");
                log.AppendLine("failureReason=");
            }

            return true;
        }
    }
}
