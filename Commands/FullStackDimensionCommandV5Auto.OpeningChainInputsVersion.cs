/*
 * Prepares and checks the opening-dimension chain for one facade side of a plan view, where
 * positions are stations measured along a plan axis. PrepareOpeningChainInputsAuto picks exterior
 * wall faces at both ends of the facade's station range and writes them into the run as start and
 * end stations. It then removes stations that come from doors, windows or detail curves, or that
 * fall inside an accepted opening's width. The run object is changed in place, so the filter has
 * to run after the terminals are added. Once a dimension exists, LogActualDimensionReferenceAudit
 * compares its references index by index with the planned list and writes a key=value report to
 * the shared log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Writes an audit block and does nothing when log is null. The audit passes only when the
        /// planned and actual counts are equal, visibility did not use its fallback, and every
        /// actual reference matches the planned entry at the same index. A match first needs the
        /// two stable representations to be ordinally equal. Failing that, the "Opening" role
        /// accepts equal element ids or stations within 2 × OrthoVisibilityTolFt. Any other role
        /// needs equal ids. Actual references past the end of the planned list have no expected
        /// entry and fail. Stations are the flattened reference point dotted with
        /// visibility.UnitVector, and are 0 when there is no axis or point.
        /// </summary>
        static void LogActualDimensionReferenceAudit(Document doc, string sideName, string dimensionRole, List<PlannedChainReferenceV5Fixed> planned, long dimensionId, VisibilityResultV5Fixed visibility, StringBuilder log) { if (log == null) return; log.AppendLine(); log.AppendLine("ACTUAL DIMENSION REFERENCE AUDIT"); log.AppendLine("--------------------------------"); log.AppendLine("side=" + (sideName ?? string.Empty)); log.AppendLine("dimensionRole=" + dimensionRole); int plannedCount = planned != null ? planned.Count : 0; log.AppendLine("plannedReferenceCount=" + plannedCount.ToString()); Dimension actualDim = null; if (doc != null && dimensionId != 0L) actualDim = doc.GetElement(GalroLiaElementIdCompat.Create(dimensionId)) as Dimension; int actualCount = actualDim != null && actualDim.References != null ? actualDim.References.Size : 0; log.AppendLine("actualReferenceCount=" + actualCount.ToString()); XYZ axis = visibility != null ? visibility.UnitVector : null; bool passed = plannedCount == actualCount && (visibility == null || !visibility.FallbackUsed); List<string> failures = new List<string>(); if (plannedCount != actualCount) failures.Add("planned/actual count mismatch"); if (visibility != null && visibility.FallbackUsed) failures.Add("visibilityFallbackUsed"); int i = 0; if (actualDim != null && actualDim.References != null) { foreach (Reference reference in actualDim.References) { PlannedChainReferenceV5Fixed expected = planned != null && i < planned.Count ? planned[i] : null; long actualId = reference != null && reference.ElementId != null ? GalroLiaElementIdCompat.GetValue(reference.ElementId) : 0L; string actualStable = StableRefAuto(doc, reference); double actualStation = 0.0; XYZ actualPoint; if (axis != null && TryGetReferenceStationPointAuto(doc, reference, out actualPoint)) actualStation = Flatten(actualPoint).DotProduct(axis); bool matches = false; if (expected != null && !string.IsNullOrEmpty(expected.StableRepresentation) && !string.IsNullOrEmpty(actualStable)) matches = string.Equals(expected.StableRepresentation, actualStable, StringComparison.Ordinal); else if (string.Equals(dimensionRole, "Opening", StringComparison.Ordinal) && expected != null && expected.ElementId != 0L && actualId != 0L) matches = expected.ElementId == actualId || Math.Abs(expected.Station - actualStation) <= OrthoVisibilityTolFt * 2.0; else if (expected != null && expected.ElementId != 0L) matches = expected.ElementId == actualId; if (!matches) { passed = false; failures.Add("index=" + i.ToString() + " mismatch"); } log.AppendLine("referenceIndex=" + i.ToString()); log.AppendLine("plannedElementId=" + (expected != null ? expected.ElementId.ToString() : "n/a")); log.AppendLine("actualElementId=" + actualId.ToString()); log.AppendLine("plannedStableRepresentation=" + (expected != null ? expected.StableRepresentation ?? string.Empty : string.Empty)); log.AppendLine("actualStableRepresentation=" + actualStable); log.AppendLine("plannedStationMm=" + (expected != null ? FtToMm(expected.Station).ToString() : "n/a")); log.AppendLine("actualStationMm=" + FtToMm(actualStation).ToString()); log.AppendLine("matchesPlannedReference=" + (matches ? "yes" : "no")); log.AppendLine("sourceVisibilityClassification=" + (expected != null ? expected.Context ?? string.Empty : string.Empty)); i++; } } log.AppendLine("auditPassed=" + (passed ? "yes" : "no")); log.AppendLine("failureReason=" + (failures.Count > 0 ? string.Join(" | ", failures) : string.Empty)); }

        /// <summary>
        /// Mutates facadeInput in place. It returns with no change when doc is null or the run is
        /// missing or invalid. plan and visibility may be null and are passed on to the helpers.
        /// </summary>
        private static void PrepareOpeningChainInputsAuto(Document doc, ViewPlan plan, string sideName, XYZ stationAxis, XYZ outwardDirection, FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput, VisibilityResultV5Fixed visibility, StringBuilder log)
        {
            if (doc == null || facadeInput == null || !facadeInput.IsValid) return;
            OpeningTerminalResolutionV5Fixed startTerm;
            OpeningTerminalResolutionV5Fixed endTerm;
            // The bool result is ignored. Each end is applied on its own, so a resolved start is
            // still written even when the end failed, and the other way round.
            TryResolveOpeningFacadeTerminalReferences(doc, plan, sideName, stationAxis, outwardDirection, facadeInput, visibility, log, out startTerm, out endTerm);
            {
                if (startTerm != null && startTerm.Reference != null)
                {
                    facadeInput.StartReference = startTerm.Reference;
                    facadeInput.StartStation = startTerm.Station;
                    // Besides setting these same two fields again, this adds a terminal station at
                    // the front of the station list. For the end terminal it appends the station
                    // instead.
                    EnsureTerminalStationInRun(facadeInput, startTerm, true);
                }
                if (endTerm != null && endTerm.Reference != null)
                {
                    facadeInput.EndReference = endTerm.Reference;
                    facadeInput.EndStation = endTerm.Station;
                    EnsureTerminalStationInRun(facadeInput, endTerm, false);
                }
            }
            // Runs after the terminals are inserted, so the new terminal stations go through the
            // same leak filter and sort as every other station.
            FilterOpeningLeaksFromWallChainStationsAuto(doc, sideName, facadeInput, visibility, log);
        }
        /// <summary>
        /// Builds a station with no source wall, zero depth and a method tag naming the end. Point
        /// falls back to XYZ.Zero when the terminal has none. The station is inserted at index 0
        /// for the start or appended for the end, and the run's reference and station for that end
        /// are set as well. The station list is created when null. Existing stations are never
        /// checked, so each call adds one more station.
        /// </summary>
        static void EnsureTerminalStationInRun(FullStackDimensionCommandV5.AutoFacadeRunV5 run, OpeningTerminalResolutionV5Fixed term, bool isStart) { if (run == null || term == null || term.Reference == null) return; if (run.Stations == null) run.Stations = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>(); string method = isStart ? "opening-exterior-start" : "opening-exterior-end"; FullStackDimensionCommandV5.AutoFacadeStationV5 terminalStation = new FullStackDimensionCommandV5.AutoFacadeStationV5 { SourceWall = null, Reference = term.Reference, Point = term.Point != null ? term.Point : XYZ.Zero, Station = term.Station, Depth = 0.0, Method = method }; if (isStart) { run.Stations.Insert(0, terminalStation); run.StartReference = term.Reference; run.StartStation = term.Station; } else { run.Stations.Add(terminalStation); run.EndReference = term.Reference; run.EndStation = term.Station; } }

        static bool TryResolveOpeningFacadeTerminalReferences(Document doc, ViewPlan plan, string sideName, XYZ stationAxis, XYZ outwardDirection, FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput, VisibilityResultV5Fixed visibility, StringBuilder log, out OpeningTerminalResolutionV5Fixed startTerm, out OpeningTerminalResolutionV5Fixed endTerm)
        {
            startTerm = null;
            endTerm = null;
            // Without an axis and an outward direction no face can be scored or tested, so both
            // terminals stay null.
            if (doc == null || stationAxis == null || outwardDirection == null) return false;
            double rangeStart;
            double rangeEnd;
            GetOpeningTerminalSearchRange(facadeInput, visibility, out rangeStart, out rangeEnd);
            List<Wall> candidateWalls = CollectTerminalCandidateWalls(doc, facadeInput, visibility);
            // Start and end search the same candidate walls and the same station range; only the
            // label and the final flag differ.
            startTerm = SelectExteriorTerminalFace(doc, plan, sideName, "Start", stationAxis, outwardDirection, candidateWalls, rangeStart, rangeEnd, true, log);
            endTerm = SelectExteriorTerminalFace(doc, plan, sideName, "End", stationAxis, outwardDirection, candidateWalls, rangeStart, rangeEnd, false, log);
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("SELECTED OPENING TERMINALS");
                log.AppendLine("--------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                LogSelectedTerminal(log, "start", startTerm);
                LogSelectedTerminal(log, "end", endTerm);
            }
            // True only when both ends produced a terminal that carries a reference. A terminal
            // object with a null reference counts as a failure.
            return startTerm != null && startTerm.Reference != null && endTerm != null && endTerm.Reference != null;
        }
        /// <summary>
        /// Prefers the extent of the visible segments: the smallest StartStation to the largest
        /// EndStation. For example, segments [2,5] and [4,9] give 2..9. If that span is zero within
        /// 1e-9, or there are no visible segments, it uses the run's start and end stations in
        /// ascending order. With neither source the range stays 0..0.
        /// </summary>
        static void GetOpeningTerminalSearchRange(FullStackDimensionCommandV5.AutoFacadeRunV5 run, VisibilityResultV5Fixed visibility, out double rangeStart, out double rangeEnd) { rangeStart = 0.0; rangeEnd = 0.0; if (visibility != null && visibility.Visible != null && visibility.Visible.Count > 0) { rangeStart = visibility.Visible.Min(delegate(VisibleWallSegmentV5Fixed w){ return w.StartStation; }); rangeEnd = visibility.Visible.Max(delegate(VisibleWallSegmentV5Fixed w){ return w.EndStation; }); if (Math.Abs(rangeEnd - rangeStart) > 1e-9) return; } if (run != null && run.IsValid) { rangeStart = Math.Min(run.StartStation, run.EndStation); rangeEnd = Math.Max(run.StartStation, run.EndStation); } }
        /// <summary>
        /// Gathers walls from three sources: visible segments (looked up by WallId when the segment
        /// has no Wall), the run's source walls, and the source walls of stations. The dictionary
        /// is keyed by element id, so a wall named by several sources appears once. A segment with
        /// WallId 0 and no Wall adds nothing.
        /// </summary>
        static List<Wall> CollectTerminalCandidateWalls(Document doc, FullStackDimensionCommandV5.AutoFacadeRunV5 run, VisibilityResultV5Fixed visibility) { Dictionary<long, Wall> walls = new Dictionary<long, Wall>(); if (visibility != null && visibility.Visible != null) { foreach (VisibleWallSegmentV5Fixed segment in visibility.Visible) { if (segment == null) continue; Wall w = segment.Wall; if (w == null && doc != null && segment.WallId != 0L) w = doc.GetElement(GalroLiaElementIdCompat.Create(segment.WallId)) as Wall; if (w != null) walls[GalroLiaElementIdCompat.GetValue(w.Id)] = w; } } if (run != null && run.SourceWalls != null) { foreach (Wall w in run.SourceWalls) { if (w != null) walls[GalroLiaElementIdCompat.GetValue(w.Id)] = w; } } if (run != null && run.Stations != null) { foreach (FullStackDimensionCommandV5.AutoFacadeStationV5 station in run.Stations) { if (station != null && station.SourceWall != null) walls[GalroLiaElementIdCompat.GetValue(station.SourceWall.Id)] = station.SourceWall; } } return walls.Values.ToList(); }

        /// <summary>
        /// Projects the normal onto the XY plane and returns its cosine against −stationAxis when
        /// the minimum station is wanted, or +stationAxis when the maximum is wanted. The result
        /// lies in −1..1. Null input or a vertical normal scores 0. For example, normal (−1,0,0)
        /// with axis (1,0,0) for the minimum end scores 1.
        /// </summary>
        static double ScoreExteriorNormal(XYZ normal, XYZ stationAxis, bool wantMinimumStation) { if (normal == null || stationAxis == null) return 0.0; XYZ n = new XYZ(normal.X, normal.Y, 0.0); if (n.GetLength() < 1e-9) return 0.0; n = n.Normalize(); XYZ desiredDir = wantMinimumStation ? stationAxis.Negate() : stationAxis; return n.DotProduct(desiredDir); }
        /// <summary>
        /// Steps off the face along ±stationAxis by OutsideTestDistanceFt. When the flattened
        /// normal is within about 78° of that direction (dot &gt; 0.2), it steps along the normal
        /// instead. The point is then pushed 18.75 mm (18.75/304.8 ft) along outwardDirection. It
        /// fails with "inside another wall" when the point lands in any wall other than sourceWall,
        /// and passes otherwise. With null doc, axis or centroid the result stays "unresolved" and
        /// false.
        /// </summary>
        static bool ValidateOutsideTestPoint(Document doc, ViewPlan plan, XYZ stationAxis, XYZ outwardDirection, Wall sourceWall, double faceStation, XYZ centroid, XYZ normal, bool wantMinimumStation, out string result) { result = "unresolved"; if (doc == null || stationAxis == null || centroid == null) return false; XYZ desiredDir = wantMinimumStation ? stationAxis.Negate() : stationAxis; if (normal != null) { XYZ n = new XYZ(normal.X, normal.Y, 0.0); if (n.GetLength() > 1e-9) { n = n.Normalize(); if (n.DotProduct(desiredDir) > 0.2) desiredDir = n; } } XYZ testPoint = Flatten(centroid) + desiredDir * OutsideTestDistanceFt; if (outwardDirection != null) testPoint += outwardDirection * (18.75 / 304.8); long sourceWallId = sourceWall != null ? GalroLiaElementIdCompat.GetValue(sourceWall.Id) : 0L; if (IsPointInsideAnyWallSolidAuto(doc, plan, testPoint, sourceWallId)) { result = "inside another wall"; return false; } result = "outside the building"; return true; }
        /// <summary>
        /// Despite the name, only bounding boxes are tested, in X and Y with a 0.05 ft (about 15
        /// mm) margin; Z is ignored. With a plan view, only walls collected in that view are
        /// checked. Without one, only the first 200 walls in the document are checked. The view's
        /// box is tried first, then the model box. Walls with no box are skipped.
        /// </summary>
        static bool IsPointInsideAnyWallSolidAuto(Document doc, ViewPlan plan, XYZ point, long excludeWallId) { if (doc == null || point == null) return false; List<Wall> walls; if (plan != null) walls = new FilteredElementCollector(doc, plan.Id).OfClass(typeof(Wall)).Cast<Wall>().Where(delegate(Wall w) { return w != null; }).ToList(); else walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(delegate(Wall w) { return w != null; }).Take(200).ToList(); foreach (Wall wall in walls) { if (GalroLiaElementIdCompat.GetValue(wall.Id) == excludeWallId) continue; BoundingBoxXYZ bb = null; try { bb = wall.get_BoundingBox(plan); } catch { bb = null; } if (bb == null) { try { bb = wall.get_BoundingBox(null); } catch { bb = null; } } if (bb == null) continue; if (point.X < bb.Min.X - 0.05 || point.X > bb.Max.X + 0.05) continue; if (point.Y < bb.Min.Y - 0.05 || point.Y > bb.Max.Y + 0.05) continue; return true; } return false; }

        /// <summary>
        /// True for any DetailCurve element, or for a family instance in the Doors or Windows
        /// category. Anything else, including an unresolved element, returns false.
        /// </summary>
        static bool IsOpeningElementReference(Document doc, Reference reference) { if (doc == null || reference == null) return false; Element element = doc.GetElement(reference.ElementId); if (element == null) return false; if (element is DetailCurve) return true; FamilyInstance fi = element as FamilyInstance; if (fi == null || fi.Category == null) return false; long catId = GalroLiaElementIdCompat.GetValue(fi.Category.Id); return catId == (long)BuiltInCategory.OST_Doors || catId == (long)BuiltInCategory.OST_Windows; }

        /// <summary>
        /// Reads only planar faces that belong to the given wall. The "centroid" returned is the
        /// face's Origin. Any exception, a null wall or a non-planar face leaves both outputs null.
        /// </summary>
        static void TryGetFaceNormalAndCentroid(Document doc, Reference reference, Wall wall, out XYZ normal, out XYZ centroid) { normal = null; centroid = null; if (doc == null || reference == null) return; try { if ((wall != null ? wall.GetGeometryObjectFromReference(reference) : null) is PlanarFace pf) { normal = pf.FaceNormal; centroid = pf.Origin; } } catch { } }
        /// <summary>
        /// A null terminal is logged as WallId=n/a with ResolutionMethod=failed. Otherwise every
        /// key is written with the given prefix.
        /// </summary>
        static void LogSelectedTerminal(StringBuilder log, string prefix, OpeningTerminalResolutionV5Fixed term) { if (log == null) return; if (term == null) { log.AppendLine(prefix + "WallId=n/a"); log.AppendLine(prefix + "ResolutionMethod=failed"); return; } log.AppendLine(prefix + "WallId=" + term.WallId.ToString()); log.AppendLine(prefix + "ReferenceElementId=" + (term.Reference != null ? GalroLiaElementIdCompat.GetValue(term.Reference.ElementId).ToString() : "n/a")); log.AppendLine(prefix + "StableRepresentation=" + (term.StableRepresentation ?? string.Empty)); log.AppendLine(prefix + "StationMm=" + FtToMm(term.Station).ToString()); log.AppendLine(prefix + "ResolutionMethod=" + (term.ResolutionMethod ?? string.Empty)); log.AppendLine(prefix + "OutsideValidationPassed=" + (term.OutsideValidationPassed ? "yes" : "no")); }
        /// <summary>
        /// Drops stations with a null reference, stations whose reference is a door, window or
        /// detail curve, and stations strictly inside an accepted opening's outer extent shrunk by
        /// OpeningPairDedupTolFt at each end. For example, with an opening at 10..13 ft, a station
        /// at 11.5 is dropped, while one at 10 is kept because it sits on the edge. The run is only
        /// replaced when at least two stations survive; they are then sorted by station, and the
        /// start and end stations are resynced wherever a reference is set. With fewer survivors
        /// the original list, dropped stations included, stays as it was. The log block is written
        /// only for dropped stations.
        /// </summary>
        static void FilterOpeningLeaksFromWallChainStationsAuto(Document doc, string sideName, FullStackDimensionCommandV5.AutoFacadeRunV5 run, VisibilityResultV5Fixed visibility, StringBuilder log) { if (run == null || run.Stations == null || visibility == null) return; List<FullStackDimensionCommandV5.AutoFacadeStationV5> kept = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>(); foreach (FullStackDimensionCommandV5.AutoFacadeStationV5 st in run.Stations) { if (st == null || st.Reference == null) continue; bool opening = IsOpeningElementReference(doc, st.Reference); OpeningInfoV5Fixed foundIn = null; if (!opening && visibility.Openings != null) { foreach (OpeningInfoV5Fixed o in visibility.Openings) { if (o == null || !o.WidthStationsAccepted) continue; double a1 = Math.Min(o.OuterStart, o.OuterEnd); double a2 = Math.Max(o.OuterStart, o.OuterEnd); if (st.Station > a1 + OpeningPairDedupTolFt && st.Station < a2 - OpeningPairDedupTolFt) { foundIn = o; break; } } } bool drop = opening || foundIn != null; if (log != null && (opening || foundIn != null)) { log.AppendLine(); log.AppendLine("OPENING REFERENCE LEAK AUDIT"); log.AppendLine("----------------------------"); log.AppendLine("side=" + (sideName ?? string.Empty)); log.AppendLine("openingElementId=" + (foundIn != null ? foundIn.ElementId.ToString() : (st.Reference.ElementId != null ? GalroLiaElementIdCompat.GetValue(st.Reference.ElementId).ToString() : "0"))); log.AppendLine("openingMark=" + (foundIn != null ? GetOpeningMarkAuto(doc, foundIn.ElementId) : string.Empty)); log.AppendLine("openingReferenceStableRepresentation=" + StableRefAuto(doc, st.Reference)); log.AppendLine("foundInPlannedOpeningChain=yes"); log.AppendLine("foundInActualOpeningDimension=n/a"); log.AppendLine("foundInPlannedWallChain=yes"); log.AppendLine("foundInActualWallChain=n/a"); log.AppendLine("removedFromWallChain=" + (drop ? "yes" : "no")); log.AppendLine("reason=" + (opening ? "reference originates from door/window/marker" : "station lies inside accepted opening width")); } if (drop) continue; kept.Add(st); } if (kept.Count >= 2) { run.Stations = kept.OrderBy(delegate(FullStackDimensionCommandV5.AutoFacadeStationV5 s){ return s.Station; }).ToList(); if (run.StartReference != null) run.StartStation = run.Stations[0].Station; if (run.EndReference != null) run.EndStation = run.Stations[run.Stations.Count - 1].Station; } }

        /// <summary>
        /// Returns the string Mark parameter of the element, or empty for a zero id, a missing
        /// element, a non-string parameter or any exception.
        /// </summary>
        static string GetOpeningMarkAuto(Document doc, long openingElementId) { if (doc == null || openingElementId == 0L) return string.Empty; Element element = doc.GetElement(GalroLiaElementIdCompat.Create(openingElementId)); if (element == null) return string.Empty; try { Parameter markParam = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK); if (markParam != null && markParam.StorageType == StorageType.String) return markParam.AsString() ?? string.Empty; } catch { } return string.Empty; }

        /// <summary>
        /// Forwards every argument to the fuller overload and passes double.NaN as its extra last
        /// argument.
        /// </summary>
        static void CompleteOpeningChainAfterCreationAuto(Document doc, ViewPlan plan, string sideName, XYZ stationAxis, XYZ outwardDirection, Line baseLine, FullStackDimensionCommandV5.SideDimensionResultV5 sideResult, VisibilityResultV5Fixed visibility, FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput, CompleteFacadeExtentV5Fixed completeFacadeExtent, IList<Wall> chainWalls, IList<Wall> openingWalls, StringBuilder log) { CompleteOpeningChainAfterCreationAuto(doc, plan, sideName, stationAxis, outwardDirection, baseLine, sideResult, visibility, facadeInput, completeFacadeExtent, chainWalls, openingWalls, log, double.NaN); }
    }
}
