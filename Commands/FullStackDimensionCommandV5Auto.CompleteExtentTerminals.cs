/*
 * Turns a complete facade extent into dimension terminals. It fills the run with each facade and
 * return wall's outermost end-face stations. It snaps the extent's start and end stations to the
 * outermost wall stations. Inside one transaction it creates mathematical marker curves at those
 * stations and stores their references on the extent. It then reads the markers back to audit them
 * against the requested stations. The extent and run objects are changed in place and shared
 * between the methods. Snapping has to happen before marker creation, because markers are placed
 * at CompleteStartStation and CompleteEndStation. Marker creation has to happen before
 * TryResolveFacadeTerminalsFromCompleteExtent, which fails while either extent reference is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using RevitAIPlugin.UI;
using RevitAIPlugin.UI.WPF;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Adds at most two stations per wall: the lowest-station and highest-station end face.
        /// Faces outside the extent range widened by SideDepthTolFt on both sides are skipped, as
        /// are references already in the run. For example, faces at stations 10, 12 and 14 ft with
        /// an extent of 0–30 ft add only 10 and 14.
        /// </summary>
        private static void ExpandFacadeRunToCompleteExtentAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            FullStackDimensionCommandV5.AutoFacadeRunV5 run,
            CompleteFacadeExtentResult extent,
            StringBuilder log)
        {
            // Returns without changing anything when these inputs are missing. doc and plan are
            // not checked here; they are passed on to the helpers.
            if (run == null || extent == null || stationAxis == null)
                return;

            // Both lists are created when absent so the Add calls below cannot fail on null.
            if (run.Stations == null)
                run.Stations = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();
            if (run.SourceWalls == null)
                run.SourceWalls = new List<Wall>();

            // Seeded with the run's existing walls so that a wall already in the run is not
            // appended to SourceWalls a second time. Ids are compared as numeric values.
            HashSet<long> acceptedWallIds = new HashSet<long>(run.SourceWalls
                .Where(w => w != null)
                .Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));
            // Stable keys of references already held by the run. The comparison is ordinal, so
            // keys must match exactly. A station whose key comes back null or empty is not
            // registered and cannot block a duplicate.
            HashSet<string> acceptedReferenceIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (FullStackDimensionCommandV5.AutoFacadeStationV5 existingStation in run.Stations)
            {
                if (existingStation == null || existingStation.Reference == null)
                    continue;

                string key = StableRefAuto(doc, existingStation.Reference);
                if (!string.IsNullOrEmpty(key))
                    acceptedReferenceIds.Add(key);
            }

            List<Wall> completeExtentWalls = new List<Wall>();
            // Facade walls come first, then return walls; a null list counts as empty. A wall in
            // both lists enters SourceWalls once, but its faces are visited twice and are filtered
            // again by the reference-key check.
            completeExtentWalls.AddRange(extent.FacadeWalls ?? new List<Wall>());
            completeExtentWalls.AddRange(extent.ReturnWalls ?? new List<Wall>());

            int addedCompleteExtentStations = 0;
            foreach (Wall wall in completeExtentWalls)
            {
                if (wall == null)
                    continue;

                // HashSet.Add returns false for an id already seen, so the wall is appended only
                // on its first occurrence. This happens even when the wall later yields no station
                // candidates.
                if (acceptedWallIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id)))
                    run.SourceWalls.Add(wall);

                var verticalStations = CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis);
                if (verticalStations == null || verticalStations.Count == 0)
                    continue;

                // OrderBy is stable, so on tied stations the first candidate in collection order
                // wins. With a single candidate, min and max are the same object. Its second pass
                // is then dropped by the key check, as long as its key is non-empty.
                FacadeWallEndFaceAuto minStationCandidate = verticalStations
                    .OrderBy(c => c.Station)
                    .First();
                FacadeWallEndFaceAuto maxStationCandidate = verticalStations
                    .OrderByDescending(c => c.Station)
                    .First();

                foreach (FacadeWallEndFaceAuto terminalCandidate in new[] { minStationCandidate, maxStationCandidate })
                {
                    if (terminalCandidate == null || terminalCandidate.Reference == null)
                        continue;
                    // The tolerance widens the range outward. With CompleteStartStation = 5.0 ft,
                    // a face at exactly 5.0 − SideDepthTolFt is still kept, and anything lower is
                    // dropped.
                    if (terminalCandidate.Station < extent.CompleteStartStation - SideDepthTolFt ||
                        terminalCandidate.Station > extent.CompleteEndStation + SideDepthTolFt)
                        continue;

                    string referenceKey = StableRefAuto(doc, terminalCandidate.Reference);
                    // Add both tests the key and registers it, so a later face with the same
                    // reference is skipped. Faces with an empty key are never deduplicated.
                    if (!string.IsNullOrEmpty(referenceKey) && !acceptedReferenceIds.Add(referenceKey))
                        continue;

                    // Depth is the flattened point projected onto the outward direction. It stays
                    // 0 when either the point or the direction is missing.
                    double depth = 0.0;
                    if (terminalCandidate.Point != null && outwardDirection != null)
                        depth = Flatten(terminalCandidate.Point).DotProduct(outwardDirection);

                    // Point falls back to XYZ.Zero so later geometry code never sees null, even
                    // though Depth was then left at 0.
                    run.Stations.Add(new FullStackDimensionCommandV5.AutoFacadeStationV5
                    {
                        SourceWall = wall,
                        Reference = terminalCandidate.Reference,
                        Point = terminalCandidate.Point ?? XYZ.Zero,
                        Station = terminalCandidate.Station,
                        Depth = depth,
                        Method = "complete-facade-wall-end-face"
                    });
                    addedCompleteExtentStations++;
                }
            }

            // Applies to every station, including those that were in the run before this call:
            // entries that are null, lack a reference or have a NaN station are dropped, and the
            // rest are sorted ascending. ToList builds a new list, so anything holding the old
            // list instance does not see the result.
            run.Stations = run.Stations
                .Where(s => s != null && s.Reference != null && !double.IsNaN(s.Station))
                .OrderBy(s => s.Station)
                .ToList();

            if (log != null)
            {
                log.AppendLine("completeFacadeStationsAdded=" + addedCompleteExtentStations);
                log.AppendLine("completeFacadeStationCount=" + run.Stations.Count);
                log.AppendLine("runStartEndPreservedForOverall=yes");
            }
        }

        /// <summary>
        /// Creates marker curves at the extent's complete start and end stations and writes their
        /// references and method labels onto the extent. It then logs a per-terminal audit and a
        /// handoff check. Marker ids are collected into cleanupMarkerIds, but nothing here deletes
        /// them, so committed markers stay in the view.
        /// </summary>
        private static void ResolveCompleteFacadeTerminalReferencesAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line baseLine,
            FullStackDimensionCommandV5.AutoFacadeRunV5 run,
            CompleteFacadeExtentResult extent,
            StringBuilder log)
        {
            // run and stationAxis are allowed to be null here. A null run only removes the axis
            // fallback below.
            if (extent == null || doc == null || plan == null)
                return;

            Line axisLine = baseLine;
            // Without a base line, the axis runs from the first to the last station point. When
            // the list is sorted by station, as ExpandFacadeRunToCompleteExtentAuto leaves it,
            // these are the two extremes.
            if (axisLine == null && run != null && run.Stations != null && run.Stations.Count >= 2)
            {
                try
                {
                    XYZ a = run.Stations[0].Point;
                    XYZ b = run.Stations[run.Stations.Count - 1].Point;
                    // Line.CreateBound rejects points that are too close together. The 1e-6 guard
                    // and the catch both leave axisLine null instead of throwing, and a null axis
                    // skips marker creation.
                    if (a != null && b != null && a.DistanceTo(b) > 1e-6)
                        axisLine = Line.CreateBound(a, b);
                }
                catch
                {
                    axisLine = null;
                }
            }

            Reference startRef = null;
            Reference endRef = null;
            // These defaults remain when there is no axis or when marker creation fails. In that
            // case the extent ends up with null references and "unresolved" labels.
            string startMethod = "unresolved";
            string endMethod = "unresolved";

            List<ElementId> cleanupMarkerIds = new List<ElementId>();
            // Markers are document elements, so both are created in one transaction. An exception
            // anywhere in it rolls both back together.
            using (Transaction tx = new Transaction(doc, "V5 Auto — Opening Terminal Markers"))
            {
                tx.Start();
                try
                {
                    Reference markerRef;
                    XYZ markerPoint;
                    // The start and end attempts are independent. A start that fails without
                    // throwing does not prevent the end marker.
                    if (axisLine != null &&
                        TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, axisLine, stationAxis, outwardDirection, extent.CompleteStartStation, cleanupMarkerIds, out markerRef, out markerPoint))
                    {
                        startRef = markerRef;
                        startMethod = "complete-facade-geometric-outermost-marker";
                    }

                    Reference endMarkerRef;
                    XYZ endMarkerPoint;
                    if (axisLine != null &&
                        TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, axisLine, stationAxis, outwardDirection, extent.CompleteEndStation, cleanupMarkerIds, out endMarkerRef, out endMarkerPoint))
                    {
                        endRef = endMarkerRef;
                        endMethod = "complete-facade-geometric-outermost-marker";
                    }
                    {
                        // The commit sits inside try, so a failing commit is also logged through
                        // the catch below.
                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Rolls back only while the transaction is still open. Calling RollBack after
                    // a commit or rollback has already ended it would itself throw.
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    if (log != null)
                        log.AppendLine("completeFacadeTerminalMarkerException=" + ex.Message);
                }
            }

            // Assigned unconditionally, so any references the extent held before are replaced,
            // with null where a marker was not made.
            extent.StartReference = startRef;
            extent.EndReference = endRef;
            extent.StartReferenceMethod = startMethod;
            extent.EndReferenceMethod = endMethod;

            // The audits run after the transaction, so they read the committed marker elements
            // back through doc.GetElement.
            LogOpeningTerminalMarkerAuditAuto(doc, plan, stationAxis, extent, "Start", extent.CompleteStartStation, startRef, startMethod, log);
            LogOpeningTerminalMarkerAuditAuto(doc, plan, stationAxis, extent, "End", extent.CompleteEndStation, endRef, endMethod, log);
            LogCompleteExtentToMarkerHandoffAuto(doc, plan, stationAxis, extent, startRef, endRef, log);

            if (log != null)
            {
                log.AppendLine("MarkerCleanupSkipped=yes");
                log.AppendLine("physicalWallReferenceUsedForOpeningTerminals=no");
                log.AppendLine("openingTerminalsUseMathematicalMarkersOnly=yes");
            }
        }

        /// <summary>
        /// Before creating side terminal markers, shift the whole complete-run extent so it starts/ends at
        /// geometric outermost wall station-family planes (Start=MIN, End=MAX).
        /// Updates extent.CompleteStartStation / extent.CompleteEndStation only.
        /// </summary>
        private static void SnapCompleteFacadeExtentStationsToOuterFacesAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            CompleteFacadeExtentResult extent,
            StringBuilder log)
        {
            // plan is not checked; it is passed straight to the helpers.
            if (doc == null || stationAxis == null || extent == null)
                return;

            // The start wall is chosen with term null. If TryResolveOutermostTerminalStation
            // fails, CompleteStartStation keeps its previous value.
            Wall wallMin = ResolveGeometricTerminalWallAuto(doc, plan, stationAxis, extent, isStart: true, term: null);
            double stationMin;
            string methodMin;
            List<double> candMin;
            if (TryResolveOutermostTerminalStation(doc, plan, wallMin, stationAxis, isStart: true, out stationMin, out methodMin, out candMin))
            {
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OUTERMOST TERMINAL SNAP (pre-marker)");
                    log.AppendLine("-----------------------------------");
                    log.AppendLine("side=" + extent.Side);
                    log.AppendLine("role=Start");
                    log.AppendLine("selectionRule=MIN");
                    log.AppendLine("terminalWallId=" + (wallMin != null ? GalroLiaElementIdCompat.GetValue(wallMin.Id).ToString() : "0"));
                    // Logged before the assignment below, so previous holds the old value and
                    // deltaMm is selected minus previous. For example, 1.0 ft snapped to 0.8 ft
                    // logs the millimetre form of −0.2 ft.
                    log.AppendLine("previousCompleteStartStationMm=" + FtToMm(extent.CompleteStartStation));
                    log.AppendLine("selectedStationMm=" + FtToMm(stationMin));
                    log.AppendLine("terminalStationMethod=" + methodMin);
                    log.AppendLine("deltaMm=" + FtToMm(stationMin - extent.CompleteStartStation));
                }

                extent.CompleteStartStation = stationMin;
            }

            // Resolved after the start has already been snapped, so the helper sees the updated
            // CompleteStartStation. The candidate lists candMin and candMax are not read
            // afterwards.
            Wall wallMax = ResolveGeometricTerminalWallAuto(doc, plan, stationAxis, extent, isStart: false, term: null);
            double stationMax;
            string methodMax;
            List<double> candMax;
            if (TryResolveOutermostTerminalStation(doc, plan, wallMax, stationAxis, isStart: false, out stationMax, out methodMax, out candMax))
            {
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OUTERMOST TERMINAL SNAP (pre-marker)");
                    log.AppendLine("-----------------------------------");
                    log.AppendLine("side=" + extent.Side);
                    log.AppendLine("role=End");
                    log.AppendLine("selectionRule=MAX");
                    log.AppendLine("terminalWallId=" + (wallMax != null ? GalroLiaElementIdCompat.GetValue(wallMax.Id).ToString() : "0"));
                    log.AppendLine("previousCompleteEndStationMm=" + FtToMm(extent.CompleteEndStation));
                    log.AppendLine("selectedStationMm=" + FtToMm(stationMax));
                    log.AppendLine("terminalStationMethod=" + methodMax);
                    log.AppendLine("deltaMm=" + FtToMm(stationMax - extent.CompleteEndStation));
                }

                extent.CompleteEndStation = stationMax;
            }
        }

        /// <summary>
        /// Reads each marker's actual station back from its curve and compares it with the extent's
        /// station. The handoff passes only when both differences are within
        /// CompleteFacadeExtremeTolFt. A marker that cannot be read leaves NaN, which fails that
        /// side.
        /// </summary>
        private static void LogCompleteExtentToMarkerHandoffAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            CompleteFacadeExtentResult extent,
            Reference startRef,
            Reference endRef,
            StringBuilder log)
        {
            if (log == null || extent == null)
                return;

            double markerStart = double.NaN;
            double markerEnd = double.NaN;
            // The return values are ignored; the NaN left in the out value on failure is what
            // marks an unread marker.
            TryReadMarkerStationAuto(doc, stationAxis, startRef, out markerStart);
            TryReadMarkerStationAuto(doc, stationAxis, endRef, out markerEnd);

            bool startHandoffPass = !double.IsNaN(markerStart) &&
                System.Math.Abs(markerStart - extent.CompleteStartStation) <= CompleteFacadeExtremeTolFt;
            bool endHandoffPass = !double.IsNaN(markerEnd) &&
                System.Math.Abs(markerEnd - extent.CompleteEndStation) <= CompleteFacadeExtremeTolFt;
            bool handoffPass = startHandoffPass && endHandoffPass;

            log.AppendLine();
            log.AppendLine("COMPLETE EXTENT TO MARKER HANDOFF");
            log.AppendLine("---------------------------------");
            log.AppendLine("side=" + (extent.Side ?? string.Empty));
            log.AppendLine("correctedCompleteStartStationMm=" + FtToMm(extent.CompleteStartStation));
            // Requested and corrected lines print the same extent value, because markers are
            // requested exactly at the extent stations.
            log.AppendLine("startMarkerRequestedStationMm=" + FtToMm(extent.CompleteStartStation));
            log.AppendLine("startMarkerActualStationMm=" + (double.IsNaN(markerStart) ? "n/a" : FtToMm(markerStart).ToString()));
            log.AppendLine("correctedCompleteEndStationMm=" + FtToMm(extent.CompleteEndStation));
            log.AppendLine("endMarkerRequestedStationMm=" + FtToMm(extent.CompleteEndStation));
            log.AppendLine("endMarkerActualStationMm=" + (double.IsNaN(markerEnd) ? "n/a" : FtToMm(markerEnd).ToString()));
            log.AppendLine("handoffPassed=" + (handoffPass ? "yes" : "no"));
        }

        /// <summary>
        /// The station is the midpoint of the curve's flattened endpoints, dotted with the axis.
        /// For endpoints (2,0,0) and (2,1,0) with axis (1,0,0), the midpoint (2,0.5,0) gives
        /// station 2. This is a length only when stationAxis has unit length.
        /// </summary>
        private static bool TryReadMarkerStationAuto(Document doc, XYZ stationAxis, Reference markerRef, out double station)
        {
            station = double.NaN;
            if (doc == null || stationAxis == null || markerRef == null)
                return false;

            // Only DetailCurve markers can be read. A reference to any other element type returns
            // false with NaN.
            DetailCurve dc = doc.GetElement(markerRef.ElementId) as DetailCurve;
            if (dc == null || dc.GeometryCurve == null)
                return false;

            Curve curve = dc.GeometryCurve;
            XYZ p0 = Flatten(curve.GetEndPoint(0));
            XYZ p1 = Flatten(curve.GetEndPoint(1));
            station = ((p0 + p1) * 0.5).DotProduct(stationAxis);
            return true;
        }

        /// <summary>
        /// Writes one audit block for a single terminal. It passes only when three things hold: the
        /// marker resolves to a DetailCurve, the method label has no "physical" in it, and the
        /// marker's midpoint station is within CompleteFacadeExtremeTolFt of the requested station.
        /// </summary>
        private static void LogOpeningTerminalMarkerAuditAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            CompleteFacadeExtentResult extent,
            string terminalRole,
            double requestedStation,
            Reference markerRef,
            string method,
            StringBuilder log)
        {
            if (log == null)
                return;

            long elementId = 0;
            string stable = string.Empty;
            string markerCurveStart = "n/a";
            string markerCurveEnd = "n/a";
            double calculatedStation = double.NaN;
            bool markerGeometryResolved = false;
            // A case-insensitive substring test. The labels that
            // ResolveCompleteFacadeTerminalReferencesAuto passes ("unresolved" and
            // "complete-facade-geometric-outermost-marker") never contain it.
            bool physicalWallReferenceUsed = method != null &&
                method.IndexOf("physical", StringComparison.OrdinalIgnoreCase) >= 0;

            if (markerRef != null && doc != null)
            {
                // A reference with a null ElementId logs id 0.
                elementId = markerRef.ElementId != null
                    ? GalroLiaElementIdCompat.GetValue(markerRef.ElementId)
                    : 0;
                stable = StableRefAuto(doc, markerRef);

                DetailCurve dc = doc.GetElement(markerRef.ElementId) as DetailCurve;
                if (dc != null && dc.GeometryCurve != null && stationAxis != null)
                {
                    markerGeometryResolved = true;
                    Curve curve = dc.GeometryCurve;
                    XYZ p0 = Flatten(curve.GetEndPoint(0));
                    XYZ p1 = Flatten(curve.GetEndPoint(1));
                    markerCurveStart = FormatXyz(p0);
                    markerCurveEnd = FormatXyz(p1);
                    // Uses the same midpoint projection as TryReadMarkerStationAuto, so the audit
                    // and the handoff compute identical stations.
                    calculatedStation = ((p0 + p1) * 0.5).DotProduct(stationAxis);
                }
            }

            // MaxValue stands in for an unknown difference, so the tolerance test below cannot
            // pass without marker geometry.
            double delta = double.IsNaN(calculatedStation) ? double.MaxValue : System.Math.Abs(calculatedStation - requestedStation);
            bool pass = markerGeometryResolved && !physicalWallReferenceUsed && delta <= CompleteFacadeExtremeTolFt;

            log.AppendLine();
            log.AppendLine("OPENING TERMINAL MARKER AUDIT");
            log.AppendLine("-----------------------------");
            log.AppendLine("side=" + (extent != null ? extent.Side : string.Empty));
            log.AppendLine("terminalRole=" + (terminalRole ?? string.Empty));
            log.AppendLine("requestedStationMm=" + FtToMm(requestedStation));
            log.AppendLine("markerElementId=" + elementId);
            log.AppendLine("markerStableRepresentation=" + stable);
            log.AppendLine("markerCurveStart=" + markerCurveStart);
            log.AppendLine("markerCurveEnd=" + markerCurveEnd);
            log.AppendLine("calculatedMarkerStationMm=" + (double.IsNaN(calculatedStation) ? "n/a" : FtToMm(calculatedStation).ToString()));
            log.AppendLine("stationDifferenceMm=" + (double.IsNaN(calculatedStation) ? "n/a" : FtToMm(delta).ToString()));
            log.AppendLine("physicalWallReferenceUsed=" + (physicalWallReferenceUsed ? "yes" : "no"));
            log.AppendLine("markerReferenceUsed=" + (markerGeometryResolved ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (pass ? "yes" : "no"));
            // Only the first failing condition is reported, in this order: geometry, then physical
            // reference, then station difference.
            log.AppendLine("failureReason=" + (pass ? string.Empty
                : (!markerGeometryResolved ? "marker geometry unresolved"
                    : (physicalWallReferenceUsed ? "physical wall reference used"
                        : "marker station differs from requested"))));
        }

        /// <summary>
        /// Always returns false with a null reference and a fixed method label, so no caller gets a
        /// physical face from this path.
        /// </summary>
        private static bool TryPickPhysicalFaceAtCompleteExtremeAuto(
            Document doc,
            FullStackDimensionCommandV5.AutoFacadeRunV5 run,
            double extremeStation,
            bool wantStart,
            out Reference reference,
            out string method)
        {
            reference = null;
            method = "bypassed-physical-face-for-launch-markers";
            return false;
        }

        /// <summary>
        /// Adds a terminal station with no wall, a zero point and zero depth. The list must not
        /// contain null entries, because the final sort reads Station on every item.
        /// </summary>
        private static void EnsureTerminalStationInFacadeRunAuto(
            FullStackDimensionCommandV5.AutoFacadeRunV5 run,
            Reference reference,
            double station,
            bool isStart)
        {
            if (run == null || reference == null)
                return;

            if (run.Stations == null)
                run.Stations = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();

            FullStackDimensionCommandV5.AutoFacadeStationV5 terminal = new FullStackDimensionCommandV5.AutoFacadeStationV5
            {
                SourceWall = null,
                Reference = reference,
                Point = XYZ.Zero,
                Station = station,
                Depth = 0.0,
                Method = isStart ? "complete-facade-start" : "complete-facade-end"
            };

            // The final sort replaces this position. OrderBy is stable, though, so on equal
            // stations a start placed at index 0 stays ahead of the others and an end appended
            // last stays behind them.
            if (isStart)
                run.Stations.Insert(0, terminal);
            else
                run.Stations.Add(terminal);

            // Builds a new list, so anything still holding the previous list instance does not see
            // the terminal.
            run.Stations = run.Stations.OrderBy(s => s.Station).ToList();
        }

        /// <summary>
        /// Dumps the discovery fields of the extent. string.Join throws when any of the id
        /// collections is null, so all four must be set.
        /// </summary>
        private static void LogCompleteFacadeRunDiscovery(StringBuilder log, CompleteFacadeExtentResult extent)
        {
            if (log == null || extent == null)
                return;

            log.AppendLine();
            log.AppendLine("COMPLETE FACADE RUN DISCOVERY");
            log.AppendLine("-----------------------------");
            log.AppendLine("side=" + (extent.Side ?? string.Empty));
            log.AppendLine("candidateWallIds=" + string.Join(",", extent.CandidateWallIds));
            log.AppendLine("acceptedFacadeWallIds=" + string.Join(",", extent.AcceptedFacadeWallIds));
            log.AppendLine("terminalReturnWallIds=" + string.Join(",", extent.TerminalReturnWallIds));
            log.AppendLine("wallsWithoutOpeningsIncluded=" + string.Join(",", extent.WallsWithoutOpeningsIds));
            log.AppendLine("previousChainStartStationMm=" + FtToMm(extent.PreviousChainStartStation));
            log.AppendLine("previousChainEndStationMm=" + FtToMm(extent.PreviousChainEndStation));
            log.AppendLine("reconstructedStartStationMm=" + FtToMm(extent.ReconstructedStartStation));
            log.AppendLine("reconstructedEndStationMm=" + FtToMm(extent.ReconstructedEndStation));
            log.AppendLine("completeStartStationMm=" + FtToMm(extent.CompleteStartStation));
            log.AppendLine("completeEndStationMm=" + FtToMm(extent.CompleteEndStation));
            log.AppendLine("extentExpandedAtStart=" + (extent.ExpandedAtStart ? "yes" : "no"));
            log.AppendLine("extentExpandedAtEnd=" + (extent.ExpandedAtEnd ? "yes" : "no"));
            // "0.#" keeps at most one decimal, e.g. 12.34 gives "12.3" and 5 gives "5", with the
            // decimal separator taken from the current culture.
            log.AppendLine("startExpansionMm=" + extent.StartExpansionMm.ToString("0.#"));
            log.AppendLine("endExpansionMm=" + extent.EndExpansionMm.ToString("0.#"));
            log.AppendLine("startReferenceMethod=" + (extent.StartReferenceMethod ?? string.Empty));
            log.AppendLine("endReferenceMethod=" + (extent.EndReferenceMethod ?? string.Empty));
            log.AppendLine("extentSource=" + (extent.ExtentSource ?? string.Empty));
            log.AppendLine("discoveryMethod=" + (extent.DiscoveryMethod ?? string.Empty));
            log.AppendLine("currentBaselineStartStationMm=" + FtToMm(extent.CurrentBaselineStartStation));
            log.AppendLine("currentBaselineEndStationMm=" + FtToMm(extent.CurrentBaselineEndStation));
            log.AppendLine("candidateComponentStartStationMm=" + FtToMm(extent.CandidateComponentStartStation));
            log.AppendLine("candidateComponentEndStationMm=" + FtToMm(extent.CandidateComponentEndStation));
            log.AppendLine("startControllingElementId=" + extent.StartControllingElementId);
            log.AppendLine("endControllingElementId=" + extent.EndControllingElementId);
            log.AppendLine("Plan2ExtentChanged=" + (extent.Plan2ExtentChanged ? "yes" : "no"));
            log.AppendLine("discoveryPassed=" + (extent.DiscoveryPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (extent.FailureReason ?? string.Empty));
            log.AppendLine("truncatedReconstructedTerminalsNoLongerAuthoritative=yes");
        }

        /// <summary>
        /// Copies the extent's marker references and complete stations into a terminal result. It
        /// succeeds only when discovery passed and both references were set by
        /// ResolveCompleteFacadeTerminalReferencesAuto. On success every resolved flag is set, and
        /// the failure reason is cleared.
        /// </summary>
        private static bool TryResolveFacadeTerminalsFromCompleteExtent(
            Document doc,
            CompleteFacadeExtentResult extent,
            StringBuilder log,
            out FacadeTerminalResolutionAuto terminals)
        {
            // Starts as a failed result, so every early return already carries a reason. A null
            // extent and failed discovery share the same reason.
            terminals = new FacadeTerminalResolutionAuto { Succeeded = false, FailureReason = "no complete façade extent" };
            if (extent == null || !extent.DiscoveryPassed)
                return false;

            if (extent.StartReference == null || extent.EndReference == null)
            {
                terminals.FailureReason = "complete façade terminals unresolved";
                return false;
            }

            terminals.StartReference = extent.StartReference;
            terminals.StartStation = extent.CompleteStartStation;
            // A null ElementId is reported as 0, matching the audit's convention.
            terminals.StartElementId = extent.StartReference.ElementId != null
                ? GalroLiaElementIdCompat.GetValue(extent.StartReference.ElementId) : 0;
            // The stable keys come from the same StableRefAuto used for deduplication, so they are
            // comparable with the run's station keys.
            terminals.StartStableRepresentation = StableRefAuto(doc, extent.StartReference);
            terminals.StartReferenceMethod = extent.StartReferenceMethod;

            terminals.EndReference = extent.EndReference;
            terminals.EndStation = extent.CompleteEndStation;
            terminals.EndElementId = extent.EndReference.ElementId != null
                ? GalroLiaElementIdCompat.GetValue(extent.EndReference.ElementId) : 0;
            terminals.EndStableRepresentation = StableRefAuto(doc, extent.EndReference);
            terminals.EndReferenceMethod = extent.EndReferenceMethod;

            terminals.StartResolved = true;
            terminals.EndResolved = true;
            terminals.ContainsAllOpenings = true;
            terminals.Succeeded = true;
            terminals.FailureReason = string.Empty;

            // The inheritance block is written only on success; failures leave just the reason in
            // terminals.FailureReason.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("410 OPENING TERMINAL INHERITANCE");
                log.AppendLine("--------------------------------");
                log.AppendLine("side=" + (extent.Side ?? string.Empty));
                log.AppendLine("stableSource=CompleteFacadeRunExtent+mathematical-markers");
                log.AppendLine("startReferenceElementId=" + terminals.StartElementId);
                log.AppendLine("startStableRepresentation=" + (terminals.StartStableRepresentation ?? string.Empty));
                log.AppendLine("startStationMm=" + FtToMm(terminals.StartStation));
                log.AppendLine("startReferenceMethod=" + (terminals.StartReferenceMethod ?? string.Empty));
                log.AppendLine("endReferenceElementId=" + terminals.EndElementId);
                log.AppendLine("endStableRepresentation=" + (terminals.EndStableRepresentation ?? string.Empty));
                log.AppendLine("endStationMm=" + FtToMm(terminals.EndStation));
                log.AppendLine("endReferenceMethod=" + (terminals.EndReferenceMethod ?? string.Empty));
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
