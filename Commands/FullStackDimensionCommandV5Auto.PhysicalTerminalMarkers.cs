/*
 * Finds where a facade's dimension chain physically ends and keeps its terminal marker lines and
 * opening dimension in step with those ends. Side walls are projected onto a station axis as
 * location-curve and bounding-box ranges, deduplicated by element id, and those near a logical
 * terminal are grouped. A marker is placed at a supplied station or moved to an outermost station
 * resolved from the terminal wall. The old marker is removed only when it is a DetailCurve with a
 * different id. The opening dimension is then checked against the current markers and, if it
 * fails, rebuilt around the same interior references.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Projects each distinct wall from the chain list and then from the opening list onto the
        /// station axis. A wall present in both lists is kept once, at its position in the first
        /// list that contains it. Walls whose bounding-box stations cannot be read are dropped
        /// silently, so the result may be shorter than the inputs, or empty.
        /// </summary>
        private static List<SideWallStationAuto> CollectSideWallBboxStationsAuto(Document doc, ViewPlan plan, XYZ stationAxis, IList<Wall> chainWalls, IList<Wall> openingWalls)
        {
            var result = new List<SideWallStationAuto>();
            // Ids already projected; HashSet.Add returning false marks a duplicate, which is
            // skipped.
            var seenWallIds = new HashSet<long>();
            var sources = new List<IList<Wall>>();
            if (chainWalls != null) sources.Add(chainWalls);
            if (openingWalls != null) sources.Add(openingWalls);
            foreach (IList<Wall> source in sources)
            {
                if (source == null) continue;
                foreach (Wall wall in source)
                {
                    if (wall == null) continue;
                    long eid = GalroLiaElementIdCompat.GetValue(wall.Id);
                    if (!seenWallIds.Add(eid)) continue;

                    double locMin, locMax, bboxMin, bboxMax;
                    double wallWidthFt;
                    // A false result means no bounding-box stations were found. A missing location
                    // curve alone does not reject the wall, because the helper falls back to the
                    // box range.
                    if (!TryGetWallLocationAndBboxStationsAuto(doc, plan, wall, stationAxis, out locMin, out locMax, out bboxMin, out bboxMax, out wallWidthFt)) continue;
                    result.Add(new SideWallStationAuto { WallId = eid, LocationMax = locMax, LocationMin = locMin, BboxMin = bboxMin, BboxMax = bboxMax, WallWidthFt = wallWidthFt });
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the wall's location-curve end stations sorted into min and max, its bounding-box
        /// station extremes and its width. Only a missing box range makes it fail. A missing or
        /// unreadable location curve is replaced by the box range, and an unreadable width becomes
        /// 0.
        /// </summary>
        private static bool TryGetWallLocationAndBboxStationsAuto(Document doc, ViewPlan plan, Wall wall, XYZ stationAxis,
            out double locationMin, out double locationMax, out double bboxMin, out double bboxMax, out double wallWidthFt)
        {
            // The outputs start as NaN so that the later NaN test can tell whether the location
            // curve was read.
            locationMin = double.NaN;
            locationMax = double.NaN;
            bboxMin = double.NaN;
            bboxMax = double.NaN;
            wallWidthFt = 0.0;
            if (wall == null || stationAxis == null) return false;
            try { wallWidthFt = wall.Width; } catch { wallWidthFt = 0.0; }
            try
            {
                LocationCurve lc = wall.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    // Each curve end is flattened and dotted with the axis. For ends projecting to
                    // 12.0 and 4.0, the span becomes min 4.0 and max 12.0 whatever the curve's
                    // direction.
                    double startStation = Flatten(lc.Curve.GetEndPoint(0)).DotProduct(stationAxis);
                    double endStation = Flatten(lc.Curve.GetEndPoint(1)).DotProduct(stationAxis);
                    locationMin = Math.Min(startStation, endStation);
                    locationMax = Math.Max(startStation, endStation);
                }
            }
            catch { }
            if (!TryGetWallBboxStationExtremesAuto(doc, plan, wall, stationAxis, out bboxMin, out bboxMax)) return false;
            // Example: a wall with no LocationCurve but box stations 3.0 and 5.0 reports a
            // location span of 3.0 to 5.0 as well, so later span-overlap tests still work.
            if (double.IsNaN(locationMin) || double.IsNaN(locationMax))
            {
                locationMin = bboxMin;
                locationMax = bboxMax;
            }
            return true;
        }

        /// <summary>
        /// Keeps the walls whose location span overlaps the window logicalTerminal ±
        /// PhysicalTerminalGroupTolFt. With tolerance t and a terminal at 10.0, a wall spanning 8.0
        /// to 9.99 is kept whenever 9.99 ≥ 10.0 − t. A NaN terminal or a null list gives an empty
        /// group, and isStart does not affect the choice.
        /// </summary>
        private static List<SideWallStationAuto> SelectTerminalWallGroupAuto(List<SideWallStationAuto> sideWalls, double logicalTerminal, bool isStart)
        {
            var result = new List<SideWallStationAuto>();
            if (sideWalls == null || double.IsNaN(logicalTerminal)) return result;
            double lo = logicalTerminal - PhysicalTerminalGroupTolFt;
            double hi = logicalTerminal + PhysicalTerminalGroupTolFt;
            for (int i = 0; i < sideWalls.Count; i++)
            {
                SideWallStationAuto candidate = sideWalls[i];
                if (candidate == null) continue;
                // Use full location span, not just centre: some rejected walls may touch the
                // traced terminal edge while their centre remains slightly inside the track.
                if (candidate.LocationMax < lo || candidate.LocationMin > hi) continue;
                result.Add(candidate);
            }
            return result;
        }

        /// <summary>
        /// Puts a terminal marker at the caller's selectedPhysicalStation, swaps it into term and
        /// logs how the marker compares with the request. The station is not computed here; the
        /// envelope-rule line only records which extreme the caller is expected to have used. If
        /// marker creation fails, term keeps its previous marker and station.
        /// </summary>
        private static void PlacePhysicalEnvelopeTerminalMarkerAuto(Document doc, ViewPlan plan, string sideName, string role, bool isStart,
            XYZ stationAxis, XYZ outwardDirection, Line dimLine, List<SideWallStationAuto> terminalGroup, double logicalStation, double selectedPhysicalStation,
            List<ElementId> markerIds, StringBuilder log, ref FacadeTerminalTraceV5Auto term)
        {
            // A null trace is replaced by a fresh resolved one. The caller receives it through ref
            // even when marker creation later fails.
            if (term == null) term = new FacadeTerminalTraceV5Auto { Role = isStart ? "Start" : "End", IsResolved = true, IsWallFace = false, IsVirtual = false };
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("PHYSICAL TERMINAL PROOF");
                log.AppendLine("-----------------------");
                log.AppendLine("side=" + sideName);
                log.AppendLine("role=" + role);
                log.AppendLine("logicalTerminalStationMm=" + (double.IsNaN(logicalStation) ? "n/a" : FtToMm(logicalStation).ToString("0.###")));
                log.AppendLine("terminalCandidateWallIds=" + string.Join(",", (terminalGroup ?? new List<SideWallStationAuto>()).Select(w => w.WallId)));
                if (terminalGroup != null)
                {
                    for (int i = 0; i < terminalGroup.Count; i++)
                    {
                        SideWallStationAuto w = terminalGroup[i];
                        if (w == null) continue;
                        log.AppendLine("wallId=" + w.WallId);
                        log.AppendLine("locationMinMm=" + FtToMm(w.LocationMin));
                        log.AppendLine("locationMaxMm=" + FtToMm(w.LocationMax));
                        log.AppendLine("bboxMinMm=" + FtToMm(w.BboxMin));
                        log.AppendLine("bboxMaxMm=" + FtToMm(w.BboxMax));
                        log.AppendLine("wallWidthMm=" + FtToMm(w.WallWidthFt));
                    }
                }
                log.AppendLine("physicalEnvelopeRule=" + (isStart
                    ? "START=minimum bbox minimum"
                    : "END=maximum bbox maximum"));
                log.AppendLine("selectedPhysicalStationMm=" + FtToMm(selectedPhysicalStation));
            }

            // The previous marker id is captured before the new marker exists, so it can be
            // compared with the replacement and then removed.
            ElementId oldMarkerId = term.MarkerRef != null ? term.MarkerRef.ElementId : ElementId.InvalidElementId;
            Reference marker;
            XYZ markerPoint;
            if (!TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, dimLine, stationAxis, outwardDirection, selectedPhysicalStation, markerIds, out marker, out markerPoint) || marker == null)
            {
                if (log != null) log.AppendLine("physicalEnvelopeMarkerCreateFailed=" + role);
                return;
            }
            // Deletes the old marker only when its id is valid, differs from the new one and still
            // resolves to a DetailCurve. A reused marker, or any other element kind, is left
            // alone, and delete errors are swallowed.
            if (oldMarkerId != null && oldMarkerId != ElementId.InvalidElementId && (marker.ElementId == null || GalroLiaElementIdCompat.GetValue(oldMarkerId) != GalroLiaElementIdCompat.GetValue(marker.ElementId)))
            {
                if (doc.GetElement(oldMarkerId) is DetailCurve)
                {
                    try { doc.Delete(oldMarkerId); } catch { }
                }
            }
            term.MarkerRef = marker;
            term.Station = selectedPhysicalStation;
            term.MarkerPoint = markerPoint;
            term.StableRef = StableRefAuto(doc, marker);
            term.Method = "physical-bbox-envelope-marker";
            term.IsWallFace = false;
            if (terminalGroup != null && terminalGroup.Count > 0)
            {
                // The extreme wall is the one with the smallest BboxMin for a start, or the
                // largest BboxMax for an end. OrderBy is stable, so ties keep group order.
                SideWallStationAuto ep = isStart ? terminalGroup.OrderBy(w => w.BboxMin).FirstOrDefault() : terminalGroup.OrderByDescending(w => w.BboxMax).FirstOrDefault();
                if (ep != null) term.oppositeFaceWallId = ep.WallId;
            }
            double actualStation = selectedPhysicalStation;
            // The station is read back from the created marker and compared with the request. The
            // passed flag only reports the result; it does not undo the placement.
            TryReadMarkerStationAuto(doc, stationAxis, marker, out actualStation);
            long markerElementId = marker.ElementId != null ? GalroLiaElementIdCompat.GetValue(marker.ElementId) : 0;
            double markerDiff = Math.Abs(actualStation - selectedPhysicalStation);
            bool markerPassed = markerDiff <= OuterFaceTerminalMarkerTolFt;
            if (log != null)
            {
                log.AppendLine("markerId=" + markerElementId);
                log.AppendLine("markerRequestedStationMm=" + FtToMm(selectedPhysicalStation));
                log.AppendLine("markerActualStationMm=" + FtToMm(actualStation));
                log.AppendLine("markerVsPhysicalDifferenceMm=" + FtToMm(markerDiff));
                log.AppendLine("passed=" + (markerPassed ? "yes" : "no"));
            }
        }

        /// <summary>
        /// Checks that the opening dimension's first reference is the start marker and its last is
        /// the end marker, both within OuterFaceTerminalMarkerTolFt of the trace stations. If any
        /// test fails, it builds a new dimension from start marker, interior edge references and
        /// end marker. It then deletes the old one and points sideResult at the new id. The
        /// dimension comes from createdDim, or else from the id in sideResult.
        /// </summary>
        private static void VerifyAndRepairOpeningDimensionTerminalMarkersAuto(Document doc, ViewPlan plan, string sideName,
            XYZ stationAxis, Line openingLine, DimensionType keepType, List<EdgeRefAuto> edges, FacadeTerminalTraceV5Auto startTerm, FacadeTerminalTraceV5Auto endTerm, FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            Dimension createdDim, StringBuilder log)
        {
            if (doc == null || sideResult == null || startTerm == null || endTerm == null) return;
            if (startTerm.MarkerRef == null || endTerm.MarkerRef == null) return;

            Dimension actualDim = createdDim;
            if (actualDim == null && sideResult.OpeningDimensionId != null && sideResult.OpeningDimensionId != ElementId.InvalidElementId)
                actualDim = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;
            if (actualDim == null) return;

            // Stable strings are the primary identity test. A null string becomes empty, and an
            // empty expected string never matches.
            string expectedStartRef = StableRefAuto(doc, startTerm.MarkerRef) ?? "";
            string expectedEndRef = StableRefAuto(doc, endTerm.MarkerRef) ?? "";
            // 0 stands for a marker reference without an element id in the fallback id comparison.
            long startMarkerEid = startTerm.MarkerRef.ElementId != null ? GalroLiaElementIdCompat.GetValue(startTerm.MarkerRef.ElementId) : 0;
            long endMarkerEid = endTerm.MarkerRef.ElementId != null ? GalroLiaElementIdCompat.GetValue(endTerm.MarkerRef.ElementId) : 0;

            List<Reference> dimRefs = new List<Reference>();
            List<string> dimRefStables = new List<string>();
            try
            {
                // Reading the references can throw, leaving the lists empty. In that case both
                // terminal tests fail and the dimension goes on to be rebuilt.
                ReferenceArray ra = actualDim.References;
                if (ra != null)
                {
                    foreach (Reference rr in ra)
                    {
                        if (rr == null) continue;
                        dimRefs.Add(rr);
                        dimRefStables.Add(StableRefAuto(doc, rr) ?? "");
                    }
                }
            }
            catch { }

            string actualFirstRef = dimRefStables.Count > 0 ? dimRefStables[0] : "";
            string actualLastRef = dimRefStables.Count > 0 ? dimRefStables[dimRefStables.Count - 1] : "";
            bool firstIsStart = !string.IsNullOrEmpty(expectedStartRef) && string.Equals(actualFirstRef, expectedStartRef, StringComparison.Ordinal);
            bool lastIsEnd = !string.IsNullOrEmpty(expectedEndRef) && string.Equals(actualLastRef, expectedEndRef, StringComparison.Ordinal);
            // Fallback when the stable strings differ: a reference on the same element id as the
            // marker still counts, such as another reference into the same detail line.
            if (!firstIsStart && dimRefs.Count > 0 && dimRefs[0].ElementId != null)
                firstIsStart = GalroLiaElementIdCompat.GetValue(dimRefs[0].ElementId) == startMarkerEid;
            if (!lastIsEnd && dimRefs.Count > 0 && dimRefs[dimRefs.Count - 1].ElementId != null)
                lastIsEnd = GalroLiaElementIdCompat.GetValue(dimRefs[dimRefs.Count - 1].ElementId) == endMarkerEid;

            double actualFirstStation = double.NaN;
            double actualLastStation = double.NaN;
            if (dimRefs.Count > 0) TryGetReferenceStationAuto(doc, stationAxis, dimRefs[0], out actualFirstStation);
            if (dimRefs.Count > 0) TryGetReferenceStationAuto(doc, stationAxis, dimRefs[dimRefs.Count - 1], out actualLastStation);
            // Identity alone is not enough. The first and last references must also measure within
            // tolerance of startTerm.Station and endTerm.Station, and a NaN station fails.
            bool terminalStationsPass = firstIsStart && lastIsEnd
                && !double.IsNaN(actualFirstStation)
                && !double.IsNaN(actualLastStation)
                && Math.Abs(actualFirstStation - startTerm.Station) <= OuterFaceTerminalMarkerTolFt
                && Math.Abs(actualLastStation - endTerm.Station) <= OuterFaceTerminalMarkerTolFt;

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("OPENING DIMENSION TERMINAL REFERENCE PROOF");
                log.AppendLine("------------------------------------------");
                log.AppendLine("side=" + sideName);
                log.AppendLine("dimensionId=" + GalroLiaElementIdCompat.GetValue(actualDim.Id));
                log.AppendLine("startMarkerId=" + startMarkerEid);
                log.AppendLine("endMarkerId=" + endMarkerEid);
                log.AppendLine("startMarkerStableReference=" + expectedStartRef);
                log.AppendLine("endMarkerStableReference=" + expectedEndRef);
                log.AppendLine("actualDimensionFirstReference=" + actualFirstRef);
                log.AppendLine("actualDimensionLastReference=" + actualLastRef);
                log.AppendLine("firstRefIsStartMarker=" + (firstIsStart ? "yes" : "no"));
                log.AppendLine("lastRefIsEndMarker=" + (lastIsEnd ? "yes" : "no"));
                log.AppendLine("actualDimensionFirstStationMm=" + (double.IsNaN(actualFirstStation) ? "n/a" : FtToMm(actualFirstStation).ToString("0.###")));
                log.AppendLine("actualDimensionLastStationMm=" + (double.IsNaN(actualLastStation) ? "n/a" : FtToMm(actualLastStation).ToString("0.###")));
                log.AppendLine("expectedPhysicalStartMm=" + FtToMm(startTerm.Station));
                log.AppendLine("expectedPhysicalEndMm=" + FtToMm(endTerm.Station));
                log.AppendLine("PASS=" + (terminalStationsPass ? "yes" : "no"));
            }

            // A passing dimension is left untouched; everything below runs only for a repair.
            if (terminalStationsPass) return;

            // Preserve the interior references (including OpeningStart/OpeningEnd); only the
            // terminal references are replaced with validated physical-envelope markers.
            List<Reference> existingInteriorRefs = new List<Reference>();
            // Interior references come from the edge list, not from the existing dimension.
            // Terminal edges are excluded even if flagged interior, and the opening edges are kept
            // by their Kind.
            if (edges != null)
            {
                for (int i = 0; i < edges.Count; i++)
                {
                    EdgeRefAuto edge = edges[i];
                    if (edge == null || edge.Ref == null || edge.IsTerminal) continue;
                    if (edge.IsInterior || string.Equals(edge.Kind, "OpeningStart", StringComparison.Ordinal) || string.Equals(edge.Kind, "OpeningEnd", StringComparison.Ordinal))
                        existingInteriorRefs.Add(edge.Ref);
                }
            }

            // Snapshot of the interior stable strings, compared later with what the rebuilt
            // dimension actually holds.
            List<string> beforeStable = existingInteriorRefs.Select(r => StableRefAuto(doc, r) ?? "").ToList();

            // The reference order is start marker, interior references in edge-list order, then
            // end marker, so the first and last references are the markers again.
            ReferenceArray ra2 = new ReferenceArray();
            ra2.Append(startTerm.MarkerRef);
            for (int i = 0; i < existingInteriorRefs.Count; i++)
            {
                if (existingInteriorRefs[i] != null) ra2.Append(existingInteriorRefs[i]);
            }
            ra2.Append(endTerm.MarkerRef);

            // Without openingLine, the existing dimension's curve is reused. A bound curve that is
            // not a Line is replaced by the straight line through its ends; an arc, for example,
            // becomes its chord.
            Line rebuildLine = openingLine;
            if (rebuildLine == null)
            {
                try
                {
                    Curve existingCurve = actualDim.Curve;
                    if (existingCurve != null && existingCurve.IsBound) rebuildLine = existingCurve as Line ?? Line.CreateBound(existingCurve.GetEndPoint(0), existingCurve.GetEndPoint(1));
                }
                catch { rebuildLine = null; }
            }
            if (rebuildLine == null || !rebuildLine.IsBound)
            {
                if (log != null) log.AppendLine("openingDimensionTerminalRepairFailed=no-bound-line");
                return;
            }

            // The new dimension is created before the old one is deleted, and any delete failure
            // is ignored. If NewDimension returns null, the old dimension and the id in
            // sideResult are left as they were.
            ElementId deleteId = actualDim.Id;

            // The new dimension is created in the same plan view. The old id was taken first
            // because the old dimension is deleted only once this call succeeds.
            Dimension rebuilt = doc.Create.NewDimension(plan, rebuildLine, ra2);
            if (rebuilt == null)
            {
                if (log != null) log.AppendLine("openingDimensionTerminalRepairFailed=NewDimension-null");
                return;
            }
            try { doc.Delete(deleteId); } catch { }
            if (keepType != null)
            {
                // The kept type is applied after creation; if that fails, the new dimension keeps
                // its default type and nothing is logged.
                try { rebuilt.DimensionType = keepType; } catch { }
            }
            try { doc.Regenerate(); } catch { }

            // sideResult changes only after a successful rebuild, so a failed repair leaves it
            // naming the old dimension.
            sideResult.OpeningDimensionId = rebuilt.Id;
            sideResult.OpeningDimensionCreated = true;

            List<string> afterStable = new List<string>();
            try
            {
                ReferenceArray rr = rebuilt.References;
                if (rr != null)
                {
                    List<string> tmp = new List<string>();
                    foreach (Reference r in rr)
                    {
                        if (r != null) tmp.Add(StableRefAuto(doc, r) ?? "");
                    }
                    // Drops the first and last references. With 5 references, indices 1 to 3 are
                    // kept, matching the shape of the interior snapshot. Fewer than three
                    // references give an empty list.
                    for (int i = 1; i < tmp.Count - 1; i++) afterStable.Add(tmp[i]);
                }
            }
            catch { }
            // SequenceEqual checks count, order and content, so a reordered or lost interior
            // reference logs "no". The result is only logged.
            bool interiorRefsUnchanged = beforeStable.SequenceEqual(afterStable);

            if (log != null)
            {
                log.AppendLine("openingInteriorReferenceCountBefore=" + existingInteriorRefs.Count);
                log.AppendLine("openingInteriorReferenceCountAfter=" + afterStable.Count);
                log.AppendLine("openingInteriorStableRefsBefore=" + string.Join("|", beforeStable));
                log.AppendLine("openingInteriorStableRefsAfter=" + string.Join("|", afterStable));
                log.AppendLine("openingInteriorRefsUnchanged=" + (interiorRefsUnchanged ? "yes" : "no"));
                log.AppendLine("openingDimensionTerminalRepairApplied=yes");
                log.AppendLine("repairedDimensionId=" + GalroLiaElementIdCompat.GetValue(rebuilt.Id));
            }
        }

        /// <summary>
        /// Gets a station for any reference: first from the marker geometry, otherwise from the
        /// centre of the referenced element's model bounding box projected onto the axis. For
        /// example, a box from (0,0,0) to (4,2,6) gives centre (2,1,3), which is flattened before
        /// the dot product. Returns false with NaN when neither works.
        /// </summary>
        private static bool TryGetReferenceStationAuto(Document doc, XYZ stationAxis, Reference reference, out double station)
        {
            station = double.NaN;
            if (doc == null || stationAxis == null || reference == null) return false;
            if (TryReadMarkerStationAuto(doc, stationAxis, reference, out station)) return true;
            try
            {
                Element e = doc.GetElement(reference.ElementId);
                if (e == null) return false;
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null)
                {
                    XYZ c = (bb.Min + bb.Max) * 0.5;
                    station = Flatten(c).DotProduct(stationAxis);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Moves both terminal markers to outermost physical stations, start first and then end,
        /// and copies the resulting trace stations back into extent. The copy happens even when a
        /// correction was skipped; in that case the trace's existing station is written.
        /// </summary>
        private static void CorrectFacadeTerminalMarkersToOuterFaceStationsAuto(Document doc, ViewPlan plan, string sideName, XYZ stationAxis, XYZ outwardDirection,
            Line dimLine, CompleteFacadeExtentResult extent, List<ElementId> markerIds, StringBuilder log, ref FacadeTerminalTraceV5Auto startTerm, ref FacadeTerminalTraceV5Auto endTerm)
        {
            if (doc == null || plan == null || stationAxis == null || dimLine == null) return;

            CorrectOneFacadeTerminalMarkerToOutermostStationAuto(doc, plan, sideName, "Start", true, stationAxis, outwardDirection,
                dimLine, extent, markerIds, log, ref startTerm);
            CorrectOneFacadeTerminalMarkerToOutermostStationAuto(doc, plan, sideName, "End", false, stationAxis, outwardDirection,
                dimLine, extent, markerIds, log, ref endTerm);

            if (extent != null)
            {
                if (startTerm != null) extent.StartStation = startTerm.Station;
                if (endTerm != null) extent.EndStation = endTerm.Station;
            }
        }

        /// <summary>
        /// Resolves the terminal wall for one end and picks its outermost physical station: the
        /// minimum for a start, the maximum for an end. It moves the marker there only when it is
        /// off by more than OuterFaceTerminalMarkerTolFt. When no station resolves, only the proof
        /// is logged and the trace is unchanged. Within tolerance, the marker is kept but the trace
        /// station is snapped to the selected value.
        /// </summary>
        private static void CorrectOneFacadeTerminalMarkerToOutermostStationAuto(Document doc, ViewPlan plan, string sideName, string role, bool isStart,
            XYZ stationAxis, XYZ outwardDirection, Line dimLine, CompleteFacadeExtentResult extent, List<ElementId> markerIds, StringBuilder log, ref FacadeTerminalTraceV5Auto term)
        {
            if (term == null || term.MarkerRef == null) return;

            Wall terminalWall = ResolveGeometricTerminalWallAuto(doc, plan, stationAxis, extent, isStart, term);
            // NaN and 0 mark a missing terminal wall or an unreadable width in the log.
            double locationCurvePiece = double.NaN;
            double terminalWallWidthFt = 0.0;
            if (terminalWall != null)
            {
                try { terminalWallWidthFt = terminalWall.Width; } catch { terminalWallWidthFt = 0.0; }
                locationCurvePiece = GetWallLocationCurveStationAuto(terminalWall, stationAxis, isStart);
            }

            // The previous station is read from the marker itself, so the move decision compares
            // actual marker geometry with the selection.
            double previousStation = term.Station;
            TryReadMarkerStationAuto(doc, stationAxis, term.MarkerRef, out previousStation);

            double selectedOutermostStation;
            string selectionMethod;
            List<double> pieceStations;
            bool resolved = TryResolveOutermostTerminalStation(doc, plan, terminalWall, stationAxis, isStart, out selectedOutermostStation, out selectionMethod, out pieceStations);

            // The min and max of the candidate face stations are only logged; the selected station
            // comes from the resolver.
            double candidateMin = double.NaN, candidateMax = double.NaN;
            if (pieceStations != null && pieceStations.Count > 0)
            {
                candidateMin = pieceStations.Min();
                candidateMax = pieceStations.Max();
            }

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("OUTERMOST TERMINAL MARKER PROOF");
                log.AppendLine("-------------------------------");
                log.AppendLine("side=" + sideName);
                log.AppendLine("role=" + role);
                log.AppendLine("terminalWallId=" + (terminalWall != null ? GalroLiaElementIdCompat.GetValue(terminalWall.Id).ToString() : "0"));
                log.AppendLine("wallWidthMm=" + FtToMm(terminalWallWidthFt));
                log.AppendLine("wallLocationCurveStationMm=" + (double.IsNaN(locationCurvePiece) ? "n/a" : FtToMm(locationCurvePiece).ToString("0.###")));
                log.AppendLine("candidatePhysicalFaceCount=" + (pieceStations != null ? pieceStations.Count : 0));
                log.AppendLine("candidatePhysicalFaceStationsMm=" + (pieceStations == null ? "" : string.Join(",", pieceStations.Select(s => FtToMm(s).ToString("0.###", CultureInfo.InvariantCulture)))));
                log.AppendLine("minPhysicalStationMm=" + (double.IsNaN(candidateMin) ? "n/a" : FtToMm(candidateMin).ToString("0.###")));
                log.AppendLine("maxPhysicalStationMm=" + (double.IsNaN(candidateMax) ? "n/a" : FtToMm(candidateMax).ToString("0.###")));
                log.AppendLine("selectionRule=" + (isStart ? "MIN" : "MAX"));
                log.AppendLine("selectedStationMm=" + (resolved ? FtToMm(selectedOutermostStation).ToString("0.###") : "n/a"));
                // Half the wall width is logged beside the marker's distance from the
                // location-curve station for comparison; a 1.0 ft wall logs FtToMm(0.5).
                log.AppendLine("expectedApproxHalfWidthMm=" + FtToMm(terminalWallWidthFt * 0.5));
                log.AppendLine("terminalStationMethod=" + (selectionMethod ?? "unresolved"));
            }

            if (!resolved) return;

            ElementId oldMarkerId = term.MarkerRef.ElementId;
            // Example: previous 10.00 and selected 10.15, with a tolerance below 0.15, triggers a
            // new marker. Within tolerance, the old marker stays.
            if (Math.Abs(previousStation - selectedOutermostStation) > OuterFaceTerminalMarkerTolFt)
            {
                XYZ replacementPoint;
                Reference replacement;
                if (!TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, dimLine, stationAxis, outwardDirection,
                        selectedOutermostStation, markerIds, out replacement, out replacementPoint) || replacement == null)
                {
                    if (log != null) log.AppendLine("outermostMarkerRecreateFailed=" + role);
                    return;
                }
                // Same deletion guard as in the envelope placement: only a valid, different id
                // that still resolves to a DetailCurve is removed.
                if (oldMarkerId != null && oldMarkerId != ElementId.InvalidElementId
                    && (replacement.ElementId == null || GalroLiaElementIdCompat.GetValue(oldMarkerId) != GalroLiaElementIdCompat.GetValue(replacement.ElementId)))
                {
                    DetailCurve oldMarker = doc.GetElement(oldMarkerId) as DetailCurve;
                    if (oldMarker != null)
                    {
                        try { doc.Delete(oldMarkerId); } catch { }
                    }
                }
                term.MarkerRef = replacement;
                term.MarkerPoint = replacementPoint;
                term.StableRef = StableRefAuto(doc, replacement);
            }
            term.Station = selectedOutermostStation;
            // The method label records the resolver's method name, or "marker" when it returned
            // none.
            term.Method = "geometric-outermost-" + (selectionMethod ?? "marker");
            term.IsWallFace = false;
            // oppositeFaceWallId is set only when a terminal wall was resolved; otherwise the
            // previous value stays.
            if (terminalWall != null) term.oppositeFaceWallId = GalroLiaElementIdCompat.GetValue(terminalWall.Id);

            double recheckStation = selectedOutermostStation;
            TryReadMarkerStationAuto(doc, stationAxis, term.MarkerRef, out recheckStation);
            long recheckEid = term.MarkerRef != null && term.MarkerRef.ElementId != null ? GalroLiaElementIdCompat.GetValue(term.MarkerRef.ElementId) : 0;
            double recheckDiff = Math.Abs(recheckStation - selectedOutermostStation);
            // Holds the distance between the rechecked marker station and the wall's
            // location-curve station, not a station; it is NaN without a terminal wall.
            double wallCentreStation = double.IsNaN(locationCurvePiece) ? double.NaN : Math.Abs(recheckStation - locationCurvePiece);
            bool recheckPassed = recheckDiff <= OuterFaceTerminalMarkerTolFt;
            if (log != null)
            {
                log.AppendLine("markerElementId=" + recheckEid);
                log.AppendLine("markerReferenceStableRepresentation=" + (term.StableRef ?? StableRefAuto(doc, term.MarkerRef)));
                log.AppendLine("actualMarkerStationMm=" + FtToMm(recheckStation));
                log.AppendLine("differenceMarkerVsSelectedMm=" + FtToMm(recheckDiff));
                log.AppendLine("distanceFromWallCentreMm=" + (double.IsNaN(wallCentreStation) ? "n/a" : FtToMm(wallCentreStation).ToString("0.###")));
                log.AppendLine("passed=" + (recheckPassed ? "yes" : "no"));
            }
        }
    }
}
