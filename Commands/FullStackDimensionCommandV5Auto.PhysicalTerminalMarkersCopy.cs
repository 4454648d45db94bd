/*
 * Finds where a facade dimension should physically start and end, as stations along stationAxis (a
 * flattened point dotted with the axis, in feet; mm appears only in the logs), and moves terminal
 * markers and the opening dimension to match. Side walls become location and bounding-box station
 * ranges, walls near a logical terminal are grouped, and a marker is placed at a chosen station;
 * the outermost pass resolves stations from wall thickness faces or bounding boxes.
 * FacadeTerminalTraceV5Auto terms, passed by ref, carry each marker, station and stable reference
 * between steps, and verification needs both terms to hold markers. Each step appends a proof
 * section to the optional log.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Runs one closure's Collect over chainWalls and then over openingWalls. Both passes share
        /// one result list and one seenWallIds set, so anything the first pass records is visible
        /// to the second. The closure also carries doc, plan and stationAxis for Collect to use.
        /// </summary>
        private static List<SideWallStationAuto> CollectSideWallBboxStationsAuto(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewPlan plan, Autodesk.Revit.DB.XYZ stationAxis, IList<Autodesk.Revit.DB.Wall> chainWalls, IList<Autodesk.Revit.DB.Wall> openingWalls)
        {
            CollectSideWallBboxStationsClosure closure = new CollectSideWallBboxStationsClosure();
            closure.doc = doc;
            closure.plan = plan;
            closure.stationAxis = stationAxis;
            closure.result = new List<SideWallStationAuto>();
            closure.seenWallIds = new HashSet<long>();
            Action<IList<Autodesk.Revit.DB.Wall>> collect = new Action<IList<Autodesk.Revit.DB.Wall>>(closure.Collect);
            collect(chainWalls);
            collect(openingWalls);
            return closure.result;
        }
        private static bool TryGetWallLocationAndBboxStationsAuto(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewPlan plan, Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.XYZ stationAxis, out double locationMin, out double locationMax, out double bboxMin, out double bboxMax, out double wallWidthFt)
        {
            // Every out value is set before the early return below. A null wall or axis therefore
            // yields NaN stations and zero width.
            locationMin = double.NaN;
            locationMax = double.NaN;
            bboxMin = double.NaN;
            bboxMax = double.NaN;
            wallWidthFt = 0.0;
            if ((object)wall == null || (object)stationAxis == null)
            {
                return false;
            }
            // A failing Width read is treated as zero width instead of failing the whole call.
            try
            {
                wallWidthFt = wall.Width;
            }
            catch
            {
                wallWidthFt = 0.0;
            }
            try
            {
                Autodesk.Revit.DB.Location location = wall.Location;
                Autodesk.Revit.DB.LocationCurve locationCurve = location as Autodesk.Revit.DB.LocationCurve;
                if ((object)locationCurve != null && locationCurve.Curve != null)
                {
                    // Each end of the location curve is flattened and projected onto stationAxis,
                    // and min and max make the range independent of the curve's direction. For
                    // example, ends projecting to 20 and 12 give locationMin 12 and locationMax
                    // 20.
                    double startStation = Flatten(locationCurve.Curve.GetEndPoint(0)).DotProduct(stationAxis);
                    double endStation = Flatten(locationCurve.Curve.GetEndPoint(1)).DotProduct(stationAxis);
                    locationMin = Math.Min(startStation, endStation);
                    locationMax = Math.Max(startStation, endStation);
                }
            }
            catch
            {
            }
            // The bounding-box range is required. Without it the method returns false, even when
            // the location range was found.
            if (!TryGetWallBboxStationExtremesAuto(doc, plan, wall, stationAxis, out bboxMin, out bboxMax))
            {
                return false;
            }
            // A wall with no usable location curve (not a LocationCurve, a null curve, or an
            // exception while reading it) borrows the bounding-box range as its location range.
            if (double.IsNaN(locationMin) || double.IsNaN(locationMax))
            {
                locationMin = bboxMin;
                locationMax = bboxMax;
            }
            return true;
        }
        private static List<SideWallStationAuto> SelectTerminalWallGroupAuto(List<SideWallStationAuto> sideWalls, double logicalTerminal, bool isStart)
        {
            List<SideWallStationAuto> group = new List<SideWallStationAuto>();
            // A null list or a NaN terminal yields an empty group, never null.
            if (sideWalls == null || double.IsNaN(logicalTerminal))
            {
                return group;
            }
            // The window is symmetric around the logical terminal, and its tolerance is in feet
            // like the stations.
            double lower = logicalTerminal - PhysicalTerminalGroupTolFt;
            double upper = logicalTerminal + PhysicalTerminalGroupTolFt;
            for (int i = 0; i < sideWalls.Count; i++)
            {
                SideWallStationAuto candidate = sideWalls[i];
                // Keeps a wall when its range from LocationMin to LocationMax
                // overlaps the window logicalTerminal ± PhysicalTerminalGroupTolFt, with the ends
                // included. For example, a wall spanning 12 to 20 ft is kept for a terminal at
                // 20.05 ft whenever the tolerance is at least 0.05 ft. A NaN bound never excludes
                // a wall.
                if (candidate != null && !(candidate.LocationMax < lower) && !(candidate.LocationMin > upper))
                {
                    group.Add(candidate);
                }
            }
            return group;
        }
        private static void PlacePhysicalEnvelopeTerminalMarkerAuto(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewPlan plan, string sideName, string role, bool isStart, Autodesk.Revit.DB.XYZ stationAxis, Autodesk.Revit.DB.XYZ outwardDirection, Autodesk.Revit.DB.Line dimLine, List<SideWallStationAuto> terminalGroup, double logicalStation, double selectedPhysicalStation, List<Autodesk.Revit.DB.ElementId> markerIds, System.Text.StringBuilder log, ref FacadeTerminalTraceV5Auto term)
        {
            // A missing term is created here so a marker can still be placed; Role becomes "Start" or
            // "End" from isStart.
            if (term == null)
            {
                FacadeTerminalTraceV5Auto created = new FacadeTerminalTraceV5Auto();
                created.Role = (isStart ? "Start" : "End");
                created.IsResolved = true;
                created.IsWallFace = false;
                created.IsVirtual = false;
                term = created;
            }
            // The proof block is written before any model change, so it is logged even when marker
            // creation then fails.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("PHYSICAL TERMINAL PROOF");
                log.AppendLine("-----------------------");
                log.AppendLine("side=" + sideName);
                log.AppendLine("role=" + role);
                log.AppendLine("logicalTerminalStationMm=" + (double.IsNaN(logicalStation) ? "n/a" : FtToMm(logicalStation).ToString("0.###")));
                // A null group is logged as an empty id list.
                log.AppendLine("terminalCandidateWallIds=" + string.Join(",", Enumerable.Select<SideWallStationAuto, long>(terminalGroup ?? new List<SideWallStationAuto>(), (Func<SideWallStationAuto, long>)((SideWallStationAuto c) => c.WallId))));
                if (terminalGroup != null)
                {
                    for (int i = 0; i < terminalGroup.Count; i++)
                    {
                        SideWallStationAuto candidate = terminalGroup[i];
                        if (candidate != null)
                        {
                            log.AppendLine("wallId=" + candidate.WallId);
                            log.AppendLine("locationMinMm=" + FtToMm(candidate.LocationMin));
                            log.AppendLine("locationMaxMm=" + FtToMm(candidate.LocationMax));
                            log.AppendLine("bboxMinMm=" + FtToMm(candidate.BboxMin));
                            log.AppendLine("bboxMaxMm=" + FtToMm(candidate.BboxMax));
                            log.AppendLine("wallWidthMm=" + FtToMm(candidate.WallWidthFt));
                        }
                    }
                }
                // This line only states the rule. The station logged next is the one the caller
                // passed in as selectedPhysicalStation; nothing is computed here.
                log.AppendLine("physicalEnvelopeRule=" + (isStart ? "START=minimum bbox minimum" : "END=maximum bbox maximum"));
                log.AppendLine("selectedPhysicalStationMm=" + FtToMm(selectedPhysicalStation));
            }
            // The old marker id is read before the new marker is created, so the old marker can be
            // removed once its replacement exists.
            Autodesk.Revit.DB.ElementId oldMarkerId = ((term.MarkerRef != null) ? term.MarkerRef.ElementId : Autodesk.Revit.DB.ElementId.InvalidElementId);
            // On failure the method returns with the term's marker and station untouched. A term
            // that was null on entry still comes back as the new Start or End trace.
            if (!TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, dimLine, stationAxis, outwardDirection, selectedPhysicalStation, markerIds, out var marker, out var markerPoint) || marker == null)
            {
                if (log != null)
                {
                    log.AppendLine("physicalEnvelopeMarkerCreateFailed=" + role);
                }
                return;
            }
            // The old marker is deleted only when its id is valid, differs from the new marker's
            // id and still resolves to a DetailCurve. Delete errors are ignored, so a failed
            // delete leaves the old marker in place.
            if (oldMarkerId != null && oldMarkerId != Autodesk.Revit.DB.ElementId.InvalidElementId && (marker.ElementId == null || RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(oldMarkerId) != RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(marker.ElementId)) && doc.GetElement(oldMarkerId) is Autodesk.Revit.DB.DetailCurve)
            {
                try
                {
                    doc.Delete(oldMarkerId);
                }
                catch
                {
                }
            }
            // The term now points at the new marker. IsWallFace is cleared because the term's
            // reference is now the marker.
            term.MarkerRef = marker;
            term.Station = selectedPhysicalStation;
            term.MarkerPoint = markerPoint;
            term.StableRef = StableRefAuto(doc, marker);
            term.Method = "physical-bbox-envelope-marker";
            term.IsWallFace = false;
            if (terminalGroup != null && terminalGroup.Count > 0)
            {
                // The start takes the group entry with the lowest BBoxMinStation and the end the entry
                // with the highest BBoxMaxStation. On ties the earliest entry wins, because OrderBy and
                // OrderByDescending are stable.
                SideWallStationAuto face = (isStart ? Enumerable.FirstOrDefault(Enumerable.OrderBy(terminalGroup, (Func<SideWallStationAuto, double>)((SideWallStationAuto c) => c.BBoxMinStation))) : Enumerable.FirstOrDefault(Enumerable.OrderByDescending(terminalGroup, (Func<SideWallStationAuto, double>)((SideWallStationAuto c) => c.BBoxMaxStation))));
                if (face != null)
                {
                    term.oppositeFaceWallId = face.WallId;
                }
            }
            // The marker's station is read back from the model to see where it really landed. The
            // result only feeds the log and does not change the term.
            double actualMarkerStation = selectedPhysicalStation;
            TryReadMarkerStationAuto(doc, stationAxis, marker, out actualMarkerStation);
            // A marker without an ElementId is logged as id 0.
            long markerIdValue = ((marker.ElementId != null) ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(marker.ElementId) : 0);
            double difference = Math.Abs(actualMarkerStation - selectedPhysicalStation);
            // A NaN read-back makes this comparison false, so the log shows passed=no.
            bool passed = difference <= OuterFaceTerminalMarkerTolFt;
            if (log != null)
            {
                log.AppendLine("markerId=" + markerIdValue);
                log.AppendLine("markerRequestedStationMm=" + FtToMm(selectedPhysicalStation));
                log.AppendLine("markerActualStationMm=" + FtToMm(actualMarkerStation));
                log.AppendLine("markerVsPhysicalDifferenceMm=" + FtToMm(difference));
                log.AppendLine("passed=" + (passed ? "yes" : "no"));
            }
        }
        private static void VerifyAndRepairOpeningDimensionTerminalMarkersAuto(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewPlan plan, string sideName, Autodesk.Revit.DB.XYZ stationAxis, Autodesk.Revit.DB.Line openingLine, Autodesk.Revit.DB.DimensionType keepType, List<EdgeRefAuto> edges, FacadeTerminalTraceV5Auto startTerm, FacadeTerminalTraceV5Auto endTerm, FullStackDimensionCommandV5.SideDimensionResultV5 sideResult, Autodesk.Revit.DB.Dimension createdDim, System.Text.StringBuilder log)
        {
            // The closure only holds doc, so that the lambda further down can reach it.
            VerifyTerminalMarkersClosure closure = new VerifyTerminalMarkersClosure();
            closure.doc = doc;
            // Nothing is checked unless both terminal markers and a side result exist.
            if ((object)closure.doc == null || sideResult == null || startTerm == null || endTerm == null || startTerm.MarkerRef == null || endTerm.MarkerRef == null)
            {
                return;
            }
            // createdDim is preferred. Otherwise the dimension is looked up by the id stored in
            // sideResult, and a non-dimension element at that id counts as missing.
            Autodesk.Revit.DB.Dimension dimension = createdDim;
            if (dimension == null && sideResult.OpeningDimensionId != null && sideResult.OpeningDimensionId != Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                dimension = closure.doc.GetElement(sideResult.OpeningDimensionId) as Autodesk.Revit.DB.Dimension;
            }
            if (dimension == null)
            {
                return;
            }
            // Stable reference strings are the first way markers are matched. A null string
            // becomes empty, and an empty marker string never counts as a match below.
            string startRef = StableRefAuto(closure.doc, startTerm.MarkerRef) ?? "";
            string endRef = StableRefAuto(closure.doc, endTerm.MarkerRef) ?? "";
            long startMarkerId = ((startTerm.MarkerRef.ElementId != null) ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(startTerm.MarkerRef.ElementId) : 0);
            long endMarkerId = ((endTerm.MarkerRef.ElementId != null) ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(endTerm.MarkerRef.ElementId) : 0);
            List<Autodesk.Revit.DB.Reference> actualRefs = new List<Autodesk.Revit.DB.Reference>();
            List<string> actualStableRefs = new List<string>();
            // An exception while reading References is swallowed. With no references read, the
            // check below cannot pass, so the dimension is rebuilt.
            try
            {
                Autodesk.Revit.DB.ReferenceArray references = dimension.References;
                if (references != null)
                {
                    foreach (Autodesk.Revit.DB.Reference item in references)
                    {
                        if (item != null)
                        {
                            actualRefs.Add(item);
                            actualStableRefs.Add(StableRefAuto(closure.doc, item) ?? "");
                        }
                    }
                }
            }
            catch
            {
            }
            // Only the first and last references are checked, and an empty list yields empty
            // strings for both.
            string firstRef = ((actualStableRefs.Count > 0) ? actualStableRefs[0] : "");
            string lastRef = ((actualStableRefs.Count > 0) ? actualStableRefs[actualStableRefs.Count - 1] : "");
            bool firstIsStart = !string.IsNullOrEmpty(startRef) && string.Equals(firstRef, startRef, StringComparison.Ordinal);
            bool lastIsEnd = !string.IsNullOrEmpty(endRef) && string.Equals(lastRef, endRef, StringComparison.Ordinal);
            // When the stable strings disagree, identity falls back to comparing element id
            // values. A reference to the marker element therefore still counts even if its stable
            // form differs.
            if (!firstIsStart && actualRefs.Count > 0 && actualRefs[0].ElementId != null)
            {
                firstIsStart = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(actualRefs[0].ElementId) == startMarkerId;
            }
            if (!lastIsEnd && actualRefs.Count > 0 && actualRefs[actualRefs.Count - 1].ElementId != null)
            {
                lastIsEnd = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(actualRefs[actualRefs.Count - 1].ElementId) == endMarkerId;
            }
            double firstStation = double.NaN;
            double lastStation = double.NaN;
            if (actualRefs.Count > 0)
            {
                // Stations are read for the end references whatever element they point at, so a
                // wrong element at the right position still fails on identity.
                TryGetReferenceStationAuto(closure.doc, stationAxis, actualRefs[0], out firstStation);
            }
            if (actualRefs.Count > 0)
            {
                TryGetReferenceStationAuto(closure.doc, stationAxis, actualRefs[actualRefs.Count - 1], out lastStation);
            }
            // Passing needs both identities and both stations within OuterFaceTerminalMarkerTolFt
            // of the terms' stations. For example, with a start term at 10.000 ft and a first
            // reference read at 10.002 ft, the start side passes only if the tolerance is at least
            // 0.002 ft. A NaN station always fails.
            bool passed = firstIsStart && lastIsEnd && !double.IsNaN(firstStation) && !double.IsNaN(lastStation) && Math.Abs(firstStation - startTerm.Station) <= OuterFaceTerminalMarkerTolFt && Math.Abs(lastStation - endTerm.Station) <= OuterFaceTerminalMarkerTolFt;
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("OPENING DIMENSION TERMINAL REFERENCE PROOF");
                log.AppendLine("------------------------------------------");
                log.AppendLine("side=" + sideName);
                log.AppendLine("dimensionId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dimension.Id));
                log.AppendLine("startMarkerId=" + startMarkerId);
                log.AppendLine("endMarkerId=" + endMarkerId);
                log.AppendLine("startMarkerStableReference=" + startRef);
                log.AppendLine("endMarkerStableReference=" + endRef);
                log.AppendLine("actualDimensionFirstReference=" + firstRef);
                log.AppendLine("actualDimensionLastReference=" + lastRef);
                log.AppendLine("firstRefIsStartMarker=" + (firstIsStart ? "yes" : "no"));
                log.AppendLine("lastRefIsEndMarker=" + (lastIsEnd ? "yes" : "no"));
                log.AppendLine("actualDimensionFirstStationMm=" + (double.IsNaN(firstStation) ? "n/a" : FtToMm(firstStation).ToString("0.###")));
                log.AppendLine("actualDimensionLastStationMm=" + (double.IsNaN(lastStation) ? "n/a" : FtToMm(lastStation).ToString("0.###")));
                log.AppendLine("expectedPhysicalStartMm=" + FtToMm(startTerm.Station));
                log.AppendLine("expectedPhysicalEndMm=" + FtToMm(endTerm.Station));
                log.AppendLine("PASS=" + (passed ? "yes" : "no"));
            }
            // A passing dimension is left alone, and everything below rebuilds it.
            if (passed)
            {
                return;
            }
            List<Autodesk.Revit.DB.Reference> interiorRefs = new List<Autodesk.Revit.DB.Reference>();
            if (edges != null)
            {
                for (int i = 0; i < edges.Count; i++)
                {
                    EdgeRefAuto edge = edges[i];
                    // Edges with no reference or with IsTerminal set are dropped. Of the rest, only edges
                    // flagged IsInterior or named OpeningStart or OpeningEnd are carried over, so any
                    // other reference on the old dimension is lost in the rebuild.
                    if (edge == null || edge.Ref == null || edge.IsTerminal)
                    {
                        continue;
                    }
                    if (edge.IsInterior || string.Equals(edge.Kind, "OpeningStart", StringComparison.Ordinal) || string.Equals(edge.Kind, "OpeningEnd", StringComparison.Ordinal))
                    {
                        interiorRefs.Add(edge.Ref);
                    }
                }
            }
            // Stable strings of the carried-over interior references are captured now, to compare
            // with the rebuilt dimension's interior later.
            List<string> beforeInterior = Enumerable.ToList(Enumerable.Select(interiorRefs, (Autodesk.Revit.DB.Reference r) => StableRefAuto(closure.doc, r) ?? ""));
            // The new reference order is start marker, then the interior references in the order
            // of edges (not re-sorted by station), then end marker.
            Autodesk.Revit.DB.ReferenceArray newRefs = new Autodesk.Revit.DB.ReferenceArray();
            newRefs.Append(startTerm.MarkerRef);
            for (int j = 0; j < interiorRefs.Count; j++)
            {
                if (interiorRefs[j] != null)
                {
                    newRefs.Append(interiorRefs[j]);
                }
            }
            newRefs.Append(endTerm.MarkerRef);
            // The dimension line is openingLine when one is given. Otherwise it is the existing
            // dimension's bound curve, copied as a straight line between its ends if it is not
            // already a Line.
            Autodesk.Revit.DB.Line line = openingLine;
            if (line == null)
            {
                try
                {
                    Autodesk.Revit.DB.Curve curve = dimension.Curve;
                    if (curve != null && curve.IsBound)
                    {
                        line = (curve as Autodesk.Revit.DB.Line) ?? Autodesk.Revit.DB.Line.CreateBound(curve.GetEndPoint(0), curve.GetEndPoint(1));
                    }
                }
                catch
                {
                    line = null;
                }
            }
            // Without a bound line no dimension can be created, so the old dimension stays and the
            // failure is logged.
            if (line == null || !line.IsBound)
            {
                if (log != null)
                {
                    log.AppendLine("openingDimensionTerminalRepairFailed=no-bound-line");
                }
                return;
            }
            // The new dimension is created before the old one is deleted, and delete errors are
            // swallowed, so both may exist afterwards. If NewDimension fails, the old dimension
            // and the id in sideResult are left as they were.
            Autodesk.Revit.DB.ElementId oldDimensionId = dimension.Id;
            Autodesk.Revit.DB.Dimension repaired = null;
            try
            {
                // An exception from NewDimension is treated the same as a null result.
                repaired = closure.doc.Create.NewDimension(plan, line, newRefs);
            }
            catch
            {
                repaired = null;
            }
            if ((object)repaired == null)
            {
                if (log != null)
                {
                    log.AppendLine("openingDimensionTerminalRepairFailed=NewDimension-null");
                }
                return;
            }
            try
            {
                // The old dimension is deleted by the id saved before creation. Because it is
                // deleted only after creation succeeds, a failed NewDimension never leaves the
                // side without its dimension.
                closure.doc.Delete(oldDimensionId);
            }
            catch
            {
            }
            // The original dimension type is reapplied when given. If this fails, the repaired
            // dimension keeps whatever type it was created with.
            if (keepType != null)
            {
                try
                {
                    repaired.DimensionType = keepType;
                }
                catch
                {
                }
            }
            try
            {
                // The document is regenerated before the repaired dimension's references are read
                // back below, and errors from this are ignored.
                closure.doc.Regenerate();
            }
            catch
            {
            }
            // sideResult now holds the repaired dimension's id in place of the deleted one.
            sideResult.OpeningDimensionId = repaired.Id;
            sideResult.OpeningDimensionCreated = true;
            List<string> afterInterior = new List<string>();
            try
            {
                Autodesk.Revit.DB.ReferenceArray repairedReferences = repaired.References;
                if (repairedReferences != null)
                {
                    List<string> allRefs = new List<string>();
                    foreach (Autodesk.Revit.DB.Reference item2 in repairedReferences)
                    {
                        if (item2 != null)
                        {
                            allRefs.Add(StableRefAuto(closure.doc, item2) ?? "");
                        }
                    }
                    // Interior references are all but the first and last. With fewer than three
                    // references, the interior list stays empty.
                    for (int k = 1; k < allRefs.Count - 1; k++)
                    {
                        afterInterior.Add(allRefs[k]);
                    }
                }
            }
            catch
            {
            }
            // SequenceEqual compares order and content with ordinal string equality, so a
            // reordered or dropped interior reference logs unchanged=no. The result is only
            // reported.
            bool unchanged = Enumerable.SequenceEqual(beforeInterior, afterInterior);
            if (log != null)
            {
                log.AppendLine("openingInteriorReferenceCountBefore=" + interiorRefs.Count);
                log.AppendLine("openingInteriorReferenceCountAfter=" + afterInterior.Count);
                log.AppendLine("openingInteriorStableRefsBefore=" + string.Join("|", beforeInterior));
                log.AppendLine("openingInteriorStableRefsAfter=" + string.Join("|", afterInterior));
                log.AppendLine("openingInteriorRefsUnchanged=" + (unchanged ? "yes" : "no"));
                log.AppendLine("openingDimensionTerminalRepairApplied=yes");
                log.AppendLine("repairedDimensionId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(repaired.Id));
            }
        }
        private static bool TryGetReferenceStationAuto(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.XYZ stationAxis, Autodesk.Revit.DB.Reference reference, out double station)
        {
            // station is NaN on every false return, and null inputs fail at once.
            station = double.NaN;
            if ((object)doc == null || (object)stationAxis == null || (object)reference == null)
            {
                return false;
            }
            // The marker reading comes first. Only when it fails is the referenced element's
            // bounding box used.
            if (TryReadMarkerStationAuto(doc, stationAxis, reference, out station))
            {
                return true;
            }
            try
            {
                Autodesk.Revit.DB.Element element = doc.GetElement(reference.ElementId);
                if ((object)element == null)
                {
                    return false;
                }
                // With a null view the bounding box is the model box, and the station is that of
                // its flattened centre. For example, a box from x=4 to x=6 on an X station axis
                // gives station 5.
                Autodesk.Revit.DB.BoundingBoxXYZ boundingBoxXYZ = element.get_BoundingBox(null);
                if ((object)boundingBoxXYZ != null)
                {
                    station = Flatten((boundingBoxXYZ.Min + boundingBoxXYZ.Max) * 0.5).DotProduct(stationAxis);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
        private static void CorrectFacadeTerminalMarkersToOuterFaceStationsAuto(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewPlan plan, string sideName, Autodesk.Revit.DB.XYZ stationAxis, Autodesk.Revit.DB.XYZ outwardDirection, Autodesk.Revit.DB.Line dimLine, CompleteFacadeExtentResult extent, List<Autodesk.Revit.DB.ElementId> markerIds, System.Text.StringBuilder log, ref FacadeTerminalTraceV5Auto startTerm, ref FacadeTerminalTraceV5Auto endTerm)
        {
            // Without a document, plan, axis or dimension line, neither terminal is touched and
            // the extent keeps its stations.
            if ((object)doc == null || (object)plan == null || (object)stationAxis == null || dimLine == null)
            {
                return;
            }
            // Start is corrected before End. Both calls share markerIds, and each may replace its
            // term's marker.
            CorrectOneFacadeTerminalMarkerToOutermostStationAuto(doc, plan, sideName, "Start", isStart: true, stationAxis, outwardDirection, dimLine, extent, markerIds, log, ref startTerm);
            CorrectOneFacadeTerminalMarkerToOutermostStationAuto(doc, plan, sideName, "End", isStart: false, stationAxis, outwardDirection, dimLine, extent, markerIds, log, ref endTerm);
            // StartStation and EndStation take the stations stored in the terms even when a term was not changed. A
            // null term leaves its side of the extent as it was.
            if (extent != null)
            {
                if (startTerm != null)
                {
                    extent.StartStation = startTerm.Station;
                }
                if (endTerm != null)
                {
                    extent.EndStation = endTerm.Station;
                }
            }
        }
        private static void CorrectOneFacadeTerminalMarkerToOutermostStationAuto(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewPlan plan, string sideName, string role, bool isStart, Autodesk.Revit.DB.XYZ stationAxis, Autodesk.Revit.DB.XYZ outwardDirection, Autodesk.Revit.DB.Line dimLine, CompleteFacadeExtentResult extent, List<Autodesk.Revit.DB.ElementId> markerIds, System.Text.StringBuilder log, ref FacadeTerminalTraceV5Auto term)
        {
            // A term without a marker is skipped; unlike placement, this pass never creates a
            // term.
            if (term == null || term.MarkerRef == null)
            {
                return;
            }
            // The wall's width and location-curve station are only used for the log and the
            // distance-from-centre figure, not for choosing the station.
            Autodesk.Revit.DB.Wall terminalWall = ResolveGeometricTerminalWallAuto(doc, plan, stationAxis, extent, isStart, term);
            double wallCentreStation = double.NaN;
            double wallWidth = 0.0;
            if ((object)terminalWall != null)
            {
                try
                {
                    wallWidth = terminalWall.Width;
                }
                catch
                {
                    wallWidth = 0.0;
                }
                wallCentreStation = GetWallLocationCurveStationAuto(terminalWall, stationAxis, isStart);
            }
            double actualMarkerStation = term.Station;
            // actualMarkerStation is the marker's current station, and it decides below whether
            // the marker must move.
            TryReadMarkerStationAuto(doc, stationAxis, term.MarkerRef, out actualMarkerStation);
            bool resolved = TryResolveOutermostTerminalStation(doc, plan, terminalWall, stationAxis, isStart, out var selectedStation, out var terminalStationMethod, out var candidates);
            double minStation = double.NaN;
            double maxStation = double.NaN;
            // Min and max over the candidates are only logged. The selection itself happens inside
            // TryResolveOutermostTerminalStation.
            if (candidates != null && candidates.Count > 0)
            {
                minStation = Enumerable.Min(candidates);
                maxStation = Enumerable.Max(candidates);
            }
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("OUTERMOST TERMINAL MARKER PROOF");
                log.AppendLine("-------------------------------");
                log.AppendLine("side=" + sideName);
                log.AppendLine("role=" + role);
                log.AppendLine("terminalWallId=" + ((terminalWall != null) ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(terminalWall.Id).ToString() : "0"));
                log.AppendLine("wallWidthMm=" + FtToMm(wallWidth));
                log.AppendLine("wallLocationCurveStationMm=" + (double.IsNaN(wallCentreStation) ? "n/a" : FtToMm(wallCentreStation).ToString("0.###")));
                log.AppendLine("candidatePhysicalFaceCount=" + ((candidates != null) ? candidates.Count : 0));
                log.AppendLine("candidatePhysicalFaceStationsMm=" + ((candidates != null) ? string.Join(",", Enumerable.Select(candidates, (Func<double, string>)((double s) => s.ToString("0.###")))) : ""));
                log.AppendLine("minPhysicalStationMm=" + (double.IsNaN(minStation) ? "n/a" : FtToMm(minStation).ToString("0.###")));
                log.AppendLine("maxPhysicalStationMm=" + (double.IsNaN(maxStation) ? "n/a" : FtToMm(maxStation).ToString("0.###")));
                log.AppendLine("selectionRule=" + (isStart ? "MIN" : "MAX"));
                log.AppendLine("selectedStationMm=" + (resolved ? FtToMm(selectedStation).ToString("0.###") : "n/a"));
                log.AppendLine("expectedApproxHalfWidthMm=" + FtToMm(wallWidth * 0.5));
                log.AppendLine("terminalStationMethod=" + (terminalStationMethod ?? "unresolved"));
            }
            // An unresolved station leaves the term and its marker as they were, after the proof
            // block has been logged.
            if (!resolved)
            {
                return;
            }
            Autodesk.Revit.DB.ElementId oldMarkerId = term.MarkerRef.ElementId;
            // The marker is recreated only when it sits farther than OuterFaceTerminalMarkerTolFt
            // from the selected station. For example, a marker at 20.010 ft with a selected
            // station of 20.000 ft moves only if 0.010 ft exceeds the tolerance.
            if (Math.Abs(actualMarkerStation - selectedStation) > OuterFaceTerminalMarkerTolFt)
            {
                // If recreation fails, the method returns before Station is updated, so the term
                // keeps its old marker and station.
                if (!TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, dimLine, stationAxis, outwardDirection, selectedStation, markerIds, out var marker, out var markerPoint) || marker == null)
                {
                    if (log != null)
                    {
                        log.AppendLine("outermostMarkerRecreateFailed=" + role);
                    }
                    return;
                }
                // The removal rule is the same as in placement: only a valid, different id that
                // still resolves to a DetailCurve is deleted, and delete errors are ignored.
                if (oldMarkerId != null && oldMarkerId != Autodesk.Revit.DB.ElementId.InvalidElementId && (marker.ElementId == null || RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(oldMarkerId) != RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(marker.ElementId)) && doc.GetElement(oldMarkerId) is Autodesk.Revit.DB.DetailCurve)
                {
                    try
                    {
                        doc.Delete(oldMarkerId);
                    }
                    catch
                    {
                    }
                }
                term.MarkerRef = marker;
                term.MarkerPoint = markerPoint;
                term.StableRef = StableRefAuto(doc, marker);
            }
            // Station takes the resolved station whether or not the marker moved, so it can differ from
            // the marker's real station by up to the tolerance.
            term.Station = selectedStation;
            // Method records which rule produced the station, for example
            // geometric-outermost-physical-planar-face or
            // geometric-outermost-bbox-extreme-fallback.
            term.Method = "geometric-outermost-" + (terminalStationMethod ?? "marker");
            term.IsWallFace = false;
            if ((object)terminalWall != null)
            {
                // oppositeFaceWallId becomes the terminal wall's id value only when a wall was
                // resolved. Otherwise the previous value stays.
                term.oppositeFaceWallId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(terminalWall.Id);
            }
            double actualMarkerStation2 = selectedStation;
            // The station is read again after any recreation. passed only reports whether the
            // marker lies within tolerance of the selected station, and changes nothing.
            TryReadMarkerStationAuto(doc, stationAxis, term.MarkerRef, out actualMarkerStation2);
            long markerIdValue = ((term.MarkerRef != null && term.MarkerRef.ElementId != null) ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(term.MarkerRef.ElementId) : 0);
            double difference = Math.Abs(actualMarkerStation2 - selectedStation);
            double distanceFromCentre = ((!double.IsNaN(wallCentreStation)) ? Math.Abs(actualMarkerStation2 - wallCentreStation) : double.NaN);
            bool passed = difference <= OuterFaceTerminalMarkerTolFt;
            if (log != null)
            {
                log.AppendLine("markerElementId=" + markerIdValue);
                log.AppendLine("markerReferenceStableRepresentation=" + (term.StableRef ?? StableRefAuto(doc, term.MarkerRef)));
                log.AppendLine("actualMarkerStationMm=" + FtToMm(actualMarkerStation2));
                log.AppendLine("differenceMarkerVsSelectedMm=" + FtToMm(difference));
                log.AppendLine("distanceFromWallCentreMm=" + (double.IsNaN(distanceFromCentre) ? "n/a" : FtToMm(distanceFromCentre).ToString("0.###")));
                log.AppendLine("passed=" + (passed ? "yes" : "no"));
            }
        }
        private static bool TryResolveOutermostTerminalStation(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewPlan plan, Autodesk.Revit.DB.Wall terminalWall, Autodesk.Revit.DB.XYZ stationAxis, bool isStart, out double selectedStation, out string terminalStationMethod, out List<double> candidates)
        {
            // On a false return, selectedStation stays NaN and terminalStationMethod stays
            // unresolved, while candidates keeps whatever face stations were collected.
            selectedStation = double.NaN;
            terminalStationMethod = "unresolved";
            candidates = new List<double>();
            if ((object)doc == null || (object)stationAxis == null || (object)terminalWall == null)
            {
                return false;
            }
            // Thickness-face stations of the wall are collected, and the deduplicated list
            // returned by DeduplicateStationsMmAuto replaces candidates.
            CollectWallThicknessFaceStationsAlongAxisAuto(doc, plan, terminalWall, stationAxis, candidates);
            candidates = DeduplicateStationsMmAuto(candidates);
            // With at least two distinct face stations, Start takes the lowest and End the
            // highest. For example, faces at 9.8 and 10.2 ft give 9.8 for Start and 10.2 for End.
            if (candidates.Count >= 2)
            {
                selectedStation = (isStart ? Enumerable.Min(candidates) : Enumerable.Max(candidates));
                terminalStationMethod = "physical-planar-face";
                return true;
            }
            // With fewer than two face stations, the wall's bounding-box extremes are used
            // instead. candidates is then replaced by those two values, so the log shows what the
            // choice was made from.
            if (!TryGetWallBboxStationExtremesAuto(doc, plan, terminalWall, stationAxis, out var minStation, out var maxStation))
            {
                return false;
            }
            candidates.Clear();
            candidates.Add(minStation);
            candidates.Add(maxStation);
            selectedStation = (isStart ? minStation : maxStation);
            terminalStationMethod = "bbox-extreme-fallback";
            return true;
        }
    }
}
