/*
 * Prepares the facade run used for an opening dimension chain on one side of a plan view.
 * PrepareOpeningChainInputsAuto asks TryResolveOpeningFacadeTerminalReferences for a start and end
 * exterior face, inserts each one it finds into the run as a station, then calls
 * FilterOpeningLeaksFromWallChainStationsAuto. That filter drops stations that come from doors,
 * windows or detail curves, or that sit inside an accepted opening span. The AutoFacadeRunV5
 * passed in is changed in place at every step, so later steps see the earlier edits. The other
 * helpers score face normals, test a point against wall bounding boxes, read opening marks and
 * write trace blocks to the optional log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Writes the three coordinates with six decimals, separated by commas, and returns the
        /// text "null" for a null point.
        /// </summary>
        private static string FormatXyz(XYZ p)
        {
            if (p == null) return "null";
            return p.X.ToString("F6") + "," + p.Y.ToString("F6") + "," + p.Z.ToString("F6");
        }

        /// <summary>
        /// Converts feet to whole millimetres at 304.8 mm per foot, using Math.Round's default
        /// midpoint-to-even rounding; for example 1.5 ft gives 457.2 and then 457.
        /// </summary>
        private static int FtToMm(double ft)
        {
            return (int)Math.Round(ft * 304.8);
        }

        /// <summary>
        /// Ignores every input and always fails: groupResult gets Success false, and the same
        /// failure reason is copied into message.
        /// </summary>
        [Obsolete("Use FacadeDimeScopedRunner via FacadeDimensionCommand.")]
        public static Result ExecuteFacadeDimeGroup(
            ExternalCommandData commandData,
            ViewPlan targetPlan,
            ICollection<long> wallIds,
            FacadeDimeRuntimeContext.WallReferenceMode referenceMode,
            string groupLabel,
            ref string message,
            ElementSet elements,
            out FacadeDimeGroupResult groupResult)
        {
            groupResult = new FacadeDimeGroupResult
            {
                Success = false,
                FailureReason = "LegacyPostFilterPathDisabled_UseScopedRunner",
            };
            message = groupResult.FailureReason;
            return Result.Failed;
        }

        /// <summary>
        /// Stores the result in the shared static field, replacing null with a new default instance
        /// so the field is never set to null here.
        /// </summary>
        private static void RememberFacadeDimeGroupResult(FacadeDimeGroupResult result)
        {
            s_lastFacadeDimeGroupResult = result ?? new FacadeDimeGroupResult();
        }

        /// <summary>
        /// Does nothing when doc or facadeInput is null or the run reports itself invalid. The bool
        /// from the terminal lookup is not checked, so each end found with a reference is applied
        /// on its own even if the other end failed.
        /// </summary>
        private static void PrepareOpeningChainInputsAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            OpeningVisibilityClassification visibility,
            StringBuilder log)
        {
            if (doc == null || facadeInput == null || !facadeInput.IsValid)
            {
                return;
            }

            FacadeTerminalTraceV5Auto? start;
            FacadeTerminalTraceV5Auto? end;
            // Either out value may come back null, and a terminal without a Reference is skipped
            // below just as a null one is.
            TryResolveOpeningFacadeTerminalReferences(doc, plan, sideName, stationAxis, outwardDirection, facadeInput, visibility, log, out start, out end);
            {
                if (start != null && start.Reference != null)
                {
                    facadeInput.StartReference = start.Reference;
                    facadeInput.StartStation = start.Station;
                    EnsureTerminalStationInRun(facadeInput, start, true);
                }

                if (end != null && end.Reference != null)
                {
                    facadeInput.EndReference = end.Reference;
                    facadeInput.EndStation = end.Station;
                    EnsureTerminalStationInRun(facadeInput, end, false);
                }
            }

            // The filter runs after the terminal stations are inserted, so those stations are also
            // tested. If there are at least two survivors, it re-sorts the stations and resets the
            // start and end stations from them.
            FilterOpeningLeaksFromWallChainStationsAuto(doc, sideName, facadeInput, visibility, log);
        }

        /// <summary>
        /// Builds a synthetic station with no source wall, zero depth and a Method tag that marks
        /// it as an opening terminal. It also overwrites the run's start or end reference and
        /// station. Existing stations are not checked, so calling it twice for the same end adds
        /// two stations.
        /// </summary>
        private static void EnsureTerminalStationInRun(FullStackDimensionCommandV5.AutoFacadeRunV5 run, FacadeTerminalTraceV5Auto term, bool isStart)
        {
            if (run == null || term == null || term.Reference == null)
            {
                return;
            }

            if (run.Stations == null)
            {
                run.Stations = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();
            }

            // The Method tag tells inserted terminals apart from wall-derived stations in later
            // processing and in logs.
            string method = isStart ? "opening-exterior-start" : "opening-exterior-end";
            FullStackDimensionCommandV5.AutoFacadeStationV5 station = new FullStackDimensionCommandV5.AutoFacadeStationV5
            {
                SourceWall = null,
                Reference = term.Reference,
                Point = term.StablePoint ?? XYZ.Zero,
                Station = term.Station,
                Depth = 0.0,
                Method = method,
            };

            if (isStart)
            {
                // Inserting at index 0 puts the start terminal first and appending puts the end
                // terminal last. The filter later sorts by Station anyway when it keeps two or
                // more stations.
                run.Stations.Insert(0, station);
                run.StartReference = term.Reference;
                run.StartStation = term.Station;
            }
            else
            {
                run.Stations.Add(station);
                run.EndReference = term.Reference;
                run.EndStation = term.Station;
            }
        }

        /// <summary>
        /// Returns false with both outputs null if doc, stationAxis or outwardDirection is null.
        /// Otherwise it returns true only when both terminals were found and both carry a
        /// Reference. The start search passes true to look toward the low-station end, and the end
        /// search passes false.
        /// </summary>
        private static bool TryResolveOpeningFacadeTerminalReferences(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            OpeningVisibilityClassification visibility,
            StringBuilder log,
            out FacadeTerminalTraceV5Auto startTerm,
            out FacadeTerminalTraceV5Auto endTerm)
        {
            startTerm = null;
            endTerm = null;
            if (doc == null || stationAxis == null || outwardDirection == null)
            {
                return false;
            }

            double rangeStart;
            double rangeEnd;
            // The range comes from the visibility face candidates when they span a real distance,
            // and otherwise from the run's own ends.
            GetOpeningTerminalSearchRange(facadeInput, visibility, out rangeStart, out rangeEnd);

            List<Wall> candidateWalls = CollectTerminalCandidateWalls(doc, facadeInput, visibility);
            startTerm = SelectExteriorTerminalFace(doc, plan, sideName, "Start", stationAxis, outwardDirection, candidateWalls, rangeStart, rangeEnd, true, log);
            endTerm = SelectExteriorTerminalFace(doc, plan, sideName, "End", stationAxis, outwardDirection, candidateWalls, rangeStart, rangeEnd, false, log);

            // The trace block is written whether or not the terminals were found;
            // LogSelectedTerminal reports a missing one as failed.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("SELECTED OPENING TERMINALS");
                log.AppendLine("--------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                LogSelectedTerminal(log, "start", startTerm);
                LogSelectedTerminal(log, "end", endTerm);
            }

            return startTerm != null && startTerm.Reference != null && endTerm != null && endTerm.Reference != null;
        }

        /// <summary>
        /// Uses the smallest and largest FaceStation among the face candidates. For example,
        /// candidates at 3.2 and 18.7 give 3.2 to 18.7. If that span is 1e-9 or less, for instance
        /// a single candidate at 5.0, it falls back to the valid run's ends in ascending order, so
        /// a run from 20 to 2 gives 2 to 20.
        /// </summary>
        private static void GetOpeningTerminalSearchRange(FullStackDimensionCommandV5.AutoFacadeRunV5 run, OpeningVisibilityClassification visibility, out double rangeStart, out double rangeEnd)
        {
            rangeStart = 0.0;
            rangeEnd = 0.0;
            if (visibility != null && visibility.FaceCandidates != null && visibility.FaceCandidates.Count > 0)
            {
                rangeStart = visibility.FaceCandidates.Min(c => c.FaceStation);
                rangeEnd = visibility.FaceCandidates.Max(c => c.FaceStation);
                if (Math.Abs(rangeEnd - rangeStart) > 1e-9)
                {
                    return;
                }
            }

            // If the run is null or invalid, the collapsed candidate value stays in both outputs
            // (5.0 to 5.0 in the example above). Only when there are no candidates either does the
            // range remain 0 to 0.
            if (run != null && run.IsValid)
            {
                rangeStart = Math.Min(run.StartStation, run.EndStation);
                rangeEnd = Math.Max(run.StartStation, run.EndStation);
            }
        }

        /// <summary>
        /// Merges walls from three sources into one set keyed by element id value: visibility face
        /// candidates, the run's SourceWalls and each station's SourceWall. A wall that appears in
        /// more than one source is kept once.
        /// </summary>
        private static List<Wall> CollectTerminalCandidateWalls(Document doc, FullStackDimensionCommandV5.AutoFacadeRunV5 run, OpeningVisibilityClassification visibility)
        {
            Dictionary<long, Wall> unique = new Dictionary<long, Wall>();
            if (visibility != null && visibility.FaceCandidates != null)
            {
                foreach (FacadeCandidateAuto c in visibility.FaceCandidates)
                {
                    if (c == null)
                    {
                        continue;
                    }

                    Wall wall = c.Wall;
                    // A candidate without a Wall object is looked up by its WallId, and an id of 0
                    // is treated as no id.
                    if (wall == null && doc != null && c.WallId != 0)
                    {
                        wall = doc.GetElement(GalroLiaElementIdCompat.Create(c.WallId)) as Wall;
                    }

                    if (wall != null)
                    {
                        unique[GalroLiaElementIdCompat.GetValue(wall.Id)] = wall;
                    }
                }
            }

            if (run != null && run.SourceWalls != null)
            {
                foreach (Wall wall in run.SourceWalls)
                {
                    if (wall != null)
                    {
                        unique[GalroLiaElementIdCompat.GetValue(wall.Id)] = wall;
                    }
                }
            }

            if (run != null && run.Stations != null)
            {
                foreach (FullStackDimensionCommandV5.AutoFacadeStationV5 station in run.Stations)
                {
                    if (station != null && station.SourceWall != null)
                    {
                        unique[GalroLiaElementIdCompat.GetValue(station.SourceWall.Id)] = station.SourceWall;
                    }
                }
            }

            return unique.Values.ToList();
        }

        /// <summary>
        /// Drops Z, normalizes the normal and returns its dot product with the axis, reversed when
        /// searching for the minimum station. The score runs from -1 to 1, and is 0 for null input
        /// or a purely vertical normal. For example, normal (-1,0,0) with axis (1,0,0) scores 1 for
        /// the start end.
        /// </summary>
        private static double ScoreExteriorNormal(XYZ normal, XYZ stationAxis, bool wantMinimumStation)
        {
            if (normal == null || stationAxis == null)
            {
                return 0.0;
            }

            XYZ flat = new XYZ(normal.X, normal.Y, 0.0);
            if (flat.GetLength() < 1e-9)
            {
                return 0.0;
            }

            flat = flat.Normalize();
            XYZ desired = wantMinimumStation ? stationAxis.Negate() : stationAxis;
            return flat.DotProduct(desired);
        }

        /// <summary>
        /// Outputs "unresolved" with false when doc, axis or centroid is null. Otherwise it places
        /// a test point outside the face and reports "inside another wall" or "outside the
        /// building" depending on the wall-box test.
        /// </summary>
        private static bool ValidateOutsideTestPoint(Document doc, ViewPlan plan, XYZ stationAxis, XYZ outwardDirection, Wall sourceWall, double faceStation, XYZ centroid, XYZ normal, bool wantMinimumStation, out string result)
        {
            result = "unresolved";
            if (doc == null || stationAxis == null || centroid == null)
            {
                return false;
            }

            // The probe direction defaults to the station axis, pointing toward the end being
            // searched.
            XYZ chosen = wantMinimumStation ? stationAxis.Negate() : stationAxis;
            if (normal != null)
            {
                XYZ flat = new XYZ(normal.X, normal.Y, 0.0);
                if (flat.GetLength() > 1e-9)
                {
                    flat = flat.Normalize();
                    // The face's flattened normal replaces the default only when their dot product
                    // exceeds 0.2, so a normal that points sideways or back does not steer the
                    // probe.
                    if (flat.DotProduct(chosen) > 0.2)
                    {
                        chosen = flat;
                    }
                }
            }

            // The probe starts at Flatten(centroid) and moves OutsideTestDistanceFt along the
            // chosen direction, then a further small step along outwardDirection when that is
            // given.
            XYZ test = Flatten(centroid) + chosen * OutsideTestDistanceFt;
            if (outwardDirection != null)
            {
                test = test + outwardDirection * 0.06151574803149606;
            }

            // Passing the source wall's id keeps the face's own wall from counting as the wall
            // that contains the probe; 0 is used when there is no wall.
            long excludeId = sourceWall != null ? GalroLiaElementIdCompat.GetValue(sourceWall.Id) : 0;
            if (IsPointInsideAnyWallSolidAuto(doc, plan, test, excludeId))
            {
                result = "inside another wall";
                return false;
            }

            result = "outside the building";
            return true;
        }

        /// <summary>
        /// Despite its name, this checks plan-view bounding boxes, not solids. It returns true on
        /// the first non-excluded wall whose XY box, widened by 0.05 ft on each side, contains the
        /// point; Z is ignored. For example, a box spanning X 10 to 11 contains a point at X 11.04.
        /// </summary>
        private static bool IsPointInsideAnyWallSolidAuto(Document doc, ViewPlan plan, XYZ point, long excludeWallId)
        {
            if (doc == null || point == null)
            {
                return false;
            }

            List<Wall> walls;
            if (plan != null)
            {
                // With a plan, only walls collected for that view are tested. Without one, only
                // the first 200 model walls returned by the collector are tested.
                walls = new FilteredElementCollector(doc, plan.Id)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .Where(w => w != null && w.ViewSpecific == false)
                    .ToList();
            }
            else
            {
                walls = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .Where(w => w != null && w.ViewSpecific == false)
                    .Take(200)
                    .ToList();
            }

            foreach (Wall wall in walls)
            {
                if (GalroLiaElementIdCompat.GetValue(wall.Id) == excludeWallId)
                {
                    continue;
                }

                BoundingBoxXYZ box = null;
                // The view-specific box is tried first and the model box second. Exceptions count
                // as no box, and a wall without any box is skipped.
                try { box = wall.get_BoundingBox(plan); } catch { box = null; }
                if (box == null)
                {
                    try { box = wall.get_BoundingBox(null); } catch { box = null; }
                }

                if (box == null)
                {
                    continue;
                }

                if (point.X >= box.Min.X - 0.05 && point.X <= box.Max.X + 0.05 &&
                    point.Y >= box.Min.Y - 0.05 && point.Y <= box.Max.Y + 0.05)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true for any DetailCurve element, and for family instances in the Windows or
        /// Doors category. An unresolved element, a non-family element or one without a category
        /// gives false.
        /// </summary>
        private static bool IsOpeningElementReference(Document doc, Reference reference)
        {
            if (doc == null || reference == null)
            {
                return false;
            }

            Element el = doc.GetElement(reference.ElementId);
            if (el == null)
            {
                return false;
            }

            DetailCurve detailCurve = el as DetailCurve;
            if (detailCurve != null)
            {
                return true;
            }

            FamilyInstance fi = el as FamilyInstance;
            if (fi == null || fi.Category == null)
            {
                return false;
            }

            long catValue = GalroLiaElementIdCompat.GetValue(fi.Category.Id);
            // The built-in category enum is widened through int to long so it can be compared with
            // the id value from the compatibility helper.
            return catValue == (long)(int)BuiltInCategory.OST_Windows
                || catValue == (long)(int)BuiltInCategory.OST_Doors;
        }

        /// <summary>
        /// Both outputs stay null unless a wall is given and the reference resolves on it to a
        /// PlanarFace. The "centroid" is the face's Origin, which is a point on the plane and not
        /// necessarily its centre. Exceptions are swallowed and leave the outputs null.
        /// </summary>
        private static void TryGetFaceNormalAndCentroid(Document doc, Reference reference, Wall wall, out XYZ normal, out XYZ centroid)
        {
            normal = null;
            centroid = null;
            if (doc == null || reference == null)
            {
                return;
            }

            try
            {
                PlanarFace pf = (wall != null ? wall.GetGeometryObjectFromReference(reference) : null) as PlanarFace;
                if (pf != null)
                {
                    normal = pf.FaceNormal;
                    centroid = pf.Origin;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The prefix is joined with no separator, so "start" produces keys such as "startWallId".
        /// A null terminal writes only WallId n/a and ResolutionMethod failed.
        /// </summary>
        private static void LogSelectedTerminal(StringBuilder log, string prefix, FacadeTerminalTraceV5Auto term)
        {
            if (log == null)
            {
                return;
            }

            if (term == null)
            {
                log.AppendLine(prefix + "WallId=n/a");
                log.AppendLine(prefix + "ResolutionMethod=failed");
                return;
            }

            log.AppendLine(prefix + "WallId=" + term.WallId.ToString());
            log.AppendLine(prefix + "ReferenceElementId=" + (term.Reference != null ? GalroLiaElementIdCompat.GetValue(term.Reference.ElementId).ToString() : "n/a"));
            log.AppendLine(prefix + "StableRepresentation=" + (term.StableRepresentation ?? string.Empty));
            // Station is written in rounded millimetres through FtToMm.
            log.AppendLine(prefix + "StationMm=" + FtToMm(term.Station).ToString());
            log.AppendLine(prefix + "ResolutionMethod=" + (term.ResolutionMethod ?? string.Empty));
            log.AppendLine(prefix + "OutsideValidationPassed=" + (term.OutsideValidationPassed ? "yes" : "no"));
        }

        /// <summary>
        /// Stations that are null or have no Reference are dropped without being logged. Every
        /// other station is removed if its reference is an opening element, or if it falls inside
        /// an accepted opening pair. The first such pair found is recorded for the log.
        /// </summary>
        private static void FilterOpeningLeaksFromWallChainStationsAuto(Document doc, string sideName, FullStackDimensionCommandV5.AutoFacadeRunV5 run, OpeningVisibilityClassification visibility, StringBuilder log)
        {
            if (run == null || run.Stations == null || visibility == null)
            {
                return;
            }

            List<FullStackDimensionCommandV5.AutoFacadeStationV5> kept = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();
            foreach (FullStackDimensionCommandV5.AutoFacadeStationV5 st in run.Stations)
            {
                if (st == null || st.Reference == null)
                {
                    continue;
                }

                bool openingReference = IsOpeningElementReference(doc, st.Reference);
                OpeningPairAuto matchedPair = null;
                // Pairs are only checked for stations whose reference is not itself an opening
                // element.
                if (!openingReference && visibility.OpeningPairs != null)
                {
                    foreach (OpeningPairAuto pair in visibility.OpeningPairs)
                    {
                        if (pair == null || !pair.Accepted)
                        {
                            continue;
                        }

                        double lo = Math.Min(pair.StartStation, pair.EndStation);
                        double hi = Math.Max(pair.StartStation, pair.EndStation);
                        // The test is strict and shrunk by OpeningPairDedupTolFt at both ends, so
                        // stations at or near an opening's edges survive. With a pair spanning 10
                        // to 14 ft, a station at 12 is removed, while one at 10 is kept.
                        if (st.Station > lo + OpeningPairDedupTolFt && st.Station < hi - OpeningPairDedupTolFt)
                        {
                            matchedPair = pair;
                            break;
                        }
                    }
                }

                bool remove = openingReference || matchedPair != null;
                if (log != null)
                {
                    // A block is written only for removed stations, so removedFromWallChain always
                    // reads yes here. The planned-chain fields are fixed text.
                    if (openingReference || matchedPair != null)
                    {
                        log.AppendLine();
                        log.AppendLine("OPENING REFERENCE LEAK AUDIT");
                        log.AppendLine("----------------------------");
                        log.AppendLine("side=" + (sideName ?? string.Empty));
                        // The pair's opening id is preferred; otherwise the reference's own
                        // element id is reported, with "0" when it is missing.
                        log.AppendLine("openingElementId=" + (matchedPair != null ? matchedPair.OpeningElementId.ToString() : (st.Reference.ElementId != null ? GalroLiaElementIdCompat.GetValue(st.Reference.ElementId).ToString() : "0")));
                        log.AppendLine("openingMark=" + (matchedPair != null ? GetOpeningMarkAuto(doc, matchedPair.OpeningElementId) : string.Empty));
                        log.AppendLine("openingReferenceStableRepresentation=" + StableRefAuto(doc, st.Reference));
                        log.AppendLine("foundInPlannedOpeningChain=yes");
                        log.AppendLine("foundInActualOpeningDimension=n/a");
                        log.AppendLine("foundInPlannedWallChain=yes");
                        log.AppendLine("foundInActualWallChain=n/a");
                        log.AppendLine("removedFromWallChain=" + (remove ? "yes" : "no"));
                        log.AppendLine("reason=" + (openingReference ? "reference originates from door/window/marker" : "station lies inside accepted opening width"));
                    }
                }

                if (!remove)
                {
                    kept.Add(st);
                }
            }

            // The filtered list is committed only when at least two stations survive. Otherwise
            // run.Stations is left exactly as it was, removed stations included.
            if (kept.Count >= 2)
            {
                // After sorting, the start and end stations follow the first and last survivors,
                // but only where a reference is already set. The references themselves are not
                // replaced with the survivors' references.
                run.Stations = kept.OrderBy(s => s.Station).ToList();
                if (run.StartReference != null)
                {
                    run.StartStation = run.Stations[0].Station;
                }

                if (run.EndReference != null)
                {
                    run.EndStation = run.Stations[run.Stations.Count - 1].Station;
                }
            }
        }

        /// <summary>
        /// Reads the element's Mark parameter. An empty string is returned for id 0, a missing
        /// element, a non-string parameter or any exception.
        /// </summary>
        private static string GetOpeningMarkAuto(Document doc, long openingElementId)
        {
            if (doc == null || openingElementId == 0)
            {
                return string.Empty;
            }

            Element el = doc.GetElement(GalroLiaElementIdCompat.Create(openingElementId));
            if (el == null)
            {
                return string.Empty;
            }

            try
            {
                Parameter p = el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (p != null && p.StorageType == StorageType.String)
                {
                    return p.AsString() ?? string.Empty;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Forwards every argument unchanged to the overload that takes one more double, passing
        /// double.NaN for it.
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
            StringBuilder log)
        {
            CompleteOpeningChainAfterCreationAuto(doc, plan, sideName, stationAxis, outwardDirection, baseLine, sideResult, visibility, facadeInput, completeFacadeExtent, chainWalls, openingWalls, log, double.NaN);
        }
    }
}
