/*
 * Rebuilds a facade run's dimension stations from the visible facade intervals of an orthographic
 * visibility classification, so that dimensions reference only wall faces seen from the facade
 * side. The entry method resets the classification and resolves each interval's wall and
 * station-end faces into Revit references. It turns those into stations, adds faces of side walls
 * that meet near interval ends, then sorts, merges close stations and writes the result onto the
 * run. The planned wall-chain, overall and opening lists are then filled from the final stations
 * and logged. Failure paths record a reason and return false, most also flagging the
 * reconstructed-run fallback.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;
using System.IO;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Returns true only when at least two distinct referenced stations survive. On true, the
        /// run's Stations, SourceWalls, start/end references and start/end stations are replaced.
        /// On every false return the run object is left as it was, though the facade intervals may
        /// already have been updated by AttachReferencesToVisibleIntervalsAuto.
        /// </summary>
        private static bool ApplyOrthographicVisibilityToFacadeRunAuto(Document doc, ViewPlan plan, FullStackDimensionCommandV5.AutoFacadeRunV5 run,
            OpeningVisibilityClassification visibility, XYZ stationAxis, XYZ outwardDirection, StringBuilder log)
        {
            if (visibility == null)
                return false;

            // Reset the outcome flags and the planned lists first so nothing from an earlier call
            // on the same classification survives. BuildPlannedReferenceListsAuto only appends, so
            // it relies on these cleared lists. The three planned lists must already exist, since
            // Clear is called on them directly.
            visibility.ShowExtensionLines = false;
            visibility.OldReconstructedRunUsed = false;
            visibility.VisibilityIntegrationFailed = false;
            visibility.VisibilityIntegrationFailureReason = null;
            visibility.PlannedOpeningReferences.Clear();
            visibility.PlannedWallChainReferences.Clear();
            visibility.PlannedOverallReferences.Clear();

            // Counted before the run check so every log block reports the same interval count; a
            // null interval list counts as zero.
            int facadeIntervalCount = visibility.FacadeIntervals != null ? visibility.FacadeIntervals.Count : 0;
            // Without a valid run there is nothing to write stations into. Unlike the later
            // failures, this path leaves ShowExtensionLines and OldReconstructedRunUsed false.
            if (run == null || !run.IsValid)
            {
                visibility.VisibilityIntegrationFailed = true;
                visibility.VisibilityIntegrationFailureReason = "no reconstructed facade run available for reference integration";
                LogVisibilityFilteredPlan(visibility, log, facadeIntervalCount);
                return false;
            }

            // With no visible intervals the caller is told to keep the reconstructed run and show
            // extension lines; the filter block logs zero stations.
            if (facadeIntervalCount == 0)
            {
                visibility.VisibilityIntegrationFailed = true;
                visibility.VisibilityIntegrationFailureReason = "no accepted visible facade intervals";
                visibility.OldReconstructedRunUsed = true;
                visibility.ShowExtensionLines = true;
                LogVisibilityFilteredPlan(visibility, log, facadeIntervalCount);
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("ORTHOGRAPHIC FACADE RUN FILTER");
                    log.AppendLine("------------------------------");
                    log.AppendLine("filteredStationCount=0");
                    log.AppendLine("visibilityFallbackUsed=yes");
                    log.AppendLine("oldReconstructedRunUsed=yes");
                    log.AppendLine("reason=no visible intervals — explicit fallback to reconstructed run");
                }
                return false;
            }

            // Must run before station building, because it fills each interval's visible start/end
            // references, points and stations that BuildStationsFromVisibleIntervalsAuto reads.
            AttachReferencesToVisibleIntervalsAuto(doc, plan, stationAxis, outwardDirection, visibility, log);

            List<FullStackDimensionCommandV5.AutoFacadeStationV5> visibleStations = BuildStationsFromVisibleIntervalsAuto(doc, plan, stationAxis, outwardDirection, visibility, log);
            // A dimension needs at least two references, so zero or one station counts as a failed
            // conversion.
            if (visibleStations == null || visibleStations.Count < 2)
            {
                visibility.VisibilityIntegrationFailed = true;
                visibility.VisibilityIntegrationFailureReason = "visible intervals exist but reference conversion produced fewer than 2 stations";
                visibility.ShowExtensionLines = true;
                visibility.OldReconstructedRunUsed = true;
                LogVisibilityFilteredPlan(visibility, log, facadeIntervalCount);
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("ORTHOGRAPHIC FACADE RUN FILTER");
                    log.AppendLine("------------------------------");
                    log.AppendLine("filteredStationCount=" + (visibleStations != null ? visibleStations.Count : 0));
                    log.AppendLine("visibilityFallbackUsed=yes");
                    log.AppendLine("oldReconstructedRunUsed=yes");
                    log.AppendLine("visibilityIntegrationFailed=yes");
                    log.AppendLine("reason=" + visibility.VisibilityIntegrationFailureReason);
                    // FacadeIntervals is non-null here because the zero-count case already
                    // returned. Intervals whose wall or face lookup failed carry a detail string
                    // set by AttachReferencesToVisibleIntervalsAuto, and each is listed.
                    foreach (FacadeIntervalV5 failedFi in visibility.FacadeIntervals)
                    {
                        if (failedFi != null && !string.IsNullOrEmpty(failedFi.ReferenceFailureDetail))
                            log.AppendLine("referenceConversionFailure wallId=" + failedFi.WallId + " detail=" + failedFi.ReferenceFailureDetail);
                    }
                }
                return false;
            }

            // Sort by station and, at equal stations, put the deeper one first. Example: two
            // stations at 10.0 with depths 0.5 and 0.8 sort with the 0.8 one first, so
            // deduplication keeps it.
            List<FullStackDimensionCommandV5.AutoFacadeStationV5> ordered = visibleStations
                .OrderBy(s => s.Station)
                .ThenByDescending(s => s.Depth)
                .ToList();
            // Merging can drop stations, so the two-station check is repeated on the merged list.
            ordered = DeduplicateFacadeStationsByStationAuto(ordered);
            if (ordered.Count < 2)
            {
                visibility.VisibilityIntegrationFailed = true;
                visibility.VisibilityIntegrationFailureReason = "deduplicated visible stations fewer than 2";
                visibility.ShowExtensionLines = true;
                visibility.OldReconstructedRunUsed = true;
                LogVisibilityFilteredPlan(visibility, log, facadeIntervalCount);
                return false;
            }

            // The run is overwritten only here, so every earlier failure return leaves the
            // caller's run unchanged.
            run.Stations = ordered;
            // Distinct walls in station order, grouped by the value
            // GalroLiaElementIdCompat.GetValue returns for the wall id, so a wall seen at several
            // stations appears once.
            run.SourceWalls = ordered
                .Where(s => s.SourceWall != null)
                .Select(s => s.SourceWall)
                .GroupBy(w => RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(w.Id))
                .Select(g => g.First())
                .ToList();
            // Because ordered is sorted ascending, the first and last stations give the overall
            // extent with StartStation no greater than EndStation.
            run.StartReference = ordered[0].Reference;
            run.EndReference = ordered[ordered.Count - 1].Reference;
            run.StartStation = ordered[0].Station;
            run.EndStation = ordered[ordered.Count - 1].Station;
            visibility.VisibleOverallStartStation = run.StartStation;
            visibility.VisibleOverallEndStation = run.EndStation;
            // Success clears the fallback flags, which the failure paths above may have set on
            // this classification.
            visibility.ShowExtensionLines = false;
            visibility.OldReconstructedRunUsed = false;

            // Built from the final merged list. That list holds no null references, so the planned
            // wall-chain entries match run.Stations one for one.
            BuildPlannedReferenceListsAuto(doc, visibility, ordered);

            LogVisibilityFilteredPlan(visibility, log, facadeIntervalCount);
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("ORTHOGRAPHIC FACADE RUN FILTER");
                log.AppendLine("------------------------------");
                log.AppendLine("filteredStationCount=" + ordered.Count);
                log.AppendLine("visibleFacadeIntervalCount=" + facadeIntervalCount);
                log.AppendLine("visibilityFallbackUsed=no");
                log.AppendLine("oldReconstructedRunUsed=no");
                log.AppendLine("visibleOverallStartMm=" + FtToMm(run.StartStation).ToString());
                log.AppendLine("visibleOverallEndMm=" + FtToMm(run.EndStation).ToString());
                // The Count guards yield empty text when fewer than two overall references exist.
                // On this path BuildPlannedReferenceListsAuto has just added both from at least
                // two stations.
                log.AppendLine("startStableRepresentation=" + (visibility.PlannedOverallReferences.Count > 0 ? visibility.PlannedOverallReferences[0].StableRepresentation : string.Empty));
                log.AppendLine("endStableRepresentation=" + (visibility.PlannedOverallReferences.Count > 1 ? visibility.PlannedOverallReferences[visibility.PlannedOverallReferences.Count - 1].StableRepresentation : string.Empty));
            }

            return true;
        }

        /// <summary>
        /// Writes one summary block and is called on every outcome of the entry method. It
        /// therefore reflects the classification's state at that moment; for example, planned lists
        /// are empty on failure paths. The interval count is passed in rather than recomputed. The
        /// visibilityFallbackUsed line mirrors ShowExtensionLines, not a separate flag.
        /// </summary>
        private static void LogVisibilityFilteredPlan(OpeningVisibilityClassification visibility, StringBuilder log, int visibleCount)
        {
            if (log == null || visibility == null)
                return;

            log.AppendLine();
            log.AppendLine("VISIBILITY-FILTERED DIMENSION PLAN");
            log.AppendLine("----------------------------------");
            log.AppendLine("side=" + visibility.Side);
            log.AppendLine("visibleFacadeIntervalCount=" + visibleCount);
            log.AppendLine("visibleOpeningCount=" + (visibility.VisibleOpenings != null ? visibility.VisibleOpenings.Count : 0));
            log.AppendLine("partialOpeningRejectedCount=" + visibility.PartialOpeningRejectedCount);
            log.AppendLine("hiddenOpeningRejectedCount=" + visibility.HiddenOpeningRejectedCount);
            log.AppendLine("plannedOpeningReferences=" + FormatPlannedRefs(visibility.PlannedOpeningReferences));
            log.AppendLine("plannedWallChainReferences=" + FormatPlannedRefs(visibility.PlannedWallChainReferences));
            log.AppendLine("plannedOverallReferences=" + FormatPlannedRefs(visibility.PlannedOverallReferences));
            log.AppendLine("oldReconstructedRunUsed=" + (visibility.OldReconstructedRunUsed ? "yes" : "no"));
            log.AppendLine("visibilityFallbackUsed=" + (visibility.ShowExtensionLines ? "yes" : "no"));
            // Failure lines are written only when the flag is set, so success blocks omit them.
            if (visibility.VisibilityIntegrationFailed)
            {
                log.AppendLine("visibilityIntegrationFailed=yes");
                log.AppendLine("visibilityIntegrationFailureReason=" + (visibility.VisibilityIntegrationFailureReason ?? string.Empty));
            }
        }

        /// <summary>
        /// Joins stable representations with ';'. A null or empty list gives an empty string, and
        /// two references 'a' and 'b' give 'a;b'.
        /// </summary>
        private static string FormatPlannedRefs(List<PlannedDimensionReferenceV53> refs)
        {
            if (refs == null || refs.Count == 0)
                return string.Empty;
            return string.Join(";", refs.Select(r => r.StableRepresentation));
        }

        /// <summary>
        /// Appends to the three planned lists without clearing them, so it depends on the reset
        /// done in the entry method. The built list is expected in ascending station order, because
        /// its first and last entries become the overall start and end.
        /// </summary>
        private static void BuildPlannedReferenceListsAuto(Document doc, OpeningVisibilityClassification visibility, List<FullStackDimensionCommandV5.AutoFacadeStationV5> built)
        {
            if (visibility == null || built == null)
                return;

            // One WallChain entry per station that has a reference, in list order. A station
            // without a source wall gets WallId 0.
            foreach (FullStackDimensionCommandV5.AutoFacadeStationV5 st in built)
            {
                if (st == null || st.Reference == null)
                    continue;
                visibility.PlannedWallChainReferences.Add(new PlannedDimensionReferenceV53
                {
                    Role = "WallChain",
                    WallId = st.SourceWall != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(st.SourceWall.Id) : 0L,
                    Reference = st.Reference,
                    StableRepresentation = StableRefAuto(doc, st.Reference),
                    Station = st.Station,
                    Side = "Full"
                });
            }

            // The overall dimension uses the outermost two stations. With fewer than two, nothing
            // is added here and the opening list below also stays empty.
            if (built.Count >= 2)
            {
                visibility.PlannedOverallReferences.Add(new PlannedDimensionReferenceV53
                {
                    Role = "OverallStart",
                    WallId = built[0].SourceWall != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(built[0].SourceWall.Id) : 0L,
                    Reference = built[0].Reference,
                    StableRepresentation = StableRefAuto(doc, built[0].Reference),
                    Station = built[0].Station,
                    Side = "Full"
                });
                FullStackDimensionCommandV5.AutoFacadeStationV5 last = built[built.Count - 1];
                visibility.PlannedOverallReferences.Add(new PlannedDimensionReferenceV53
                {
                    Role = "OverallEnd",
                    WallId = last.SourceWall != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(last.SourceWall.Id) : 0L,
                    Reference = last.Reference,
                    StableRepresentation = StableRefAuto(doc, last.Reference),
                    Station = last.Station,
                    Side = "Full"
                });
            }

            // Opening references are framed by the overall start and end entries, reusing those
            // same objects, with two entries between them for each opening flagged WasManualTruth.
            // Opening entries carry only a wall id, a station and the face as Side, not a Revit
            // Reference or stable representation. They follow the Openings list order rather than
            // station order, and that list must be non-null. Example: two manual openings yield 1
            // + 4 + 1 = 6 entries.
            if (visibility.PlannedOverallReferences.Count >= 2)
            {
                visibility.PlannedOpeningReferences.Add(visibility.PlannedOverallReferences[0]);
                foreach (OpeningCandidateV5 open in visibility.Openings)
                {
                    if (open == null || !open.WasManualTruth)
                        continue;
                    visibility.PlannedOpeningReferences.Add(new PlannedDimensionReferenceV53
                    {
                        Role = "OpeningStart",
                        WallId = open.WallId,
                        Station = open.Start,
                        Side = open.Face.ToString()
                    });
                    visibility.PlannedOpeningReferences.Add(new PlannedDimensionReferenceV53
                    {
                        Role = "OpeningEnd",
                        WallId = open.WallId,
                        Station = open.End,
                        Side = open.Face.ToString()
                    });
                }
                visibility.PlannedOpeningReferences.Add(visibility.PlannedOverallReferences[visibility.PlannedOverallReferences.Count - 1]);
            }
        }

        /// <summary>
        /// For each interval, resolves its wall and replaces the interval's visible ends with the
        /// nearest real end faces of that wall, so later stations carry Revit references. The wall
        /// comes from the cached WallReference, or else is looked up by id. A failure stores a
        /// reason in ReferenceFailureDetail and skips the interval, so its references are not set
        /// here. The entry method lists these reasons when too few stations result.
        /// </summary>
        private static void AttachReferencesToVisibleIntervalsAuto(Document doc, ViewPlan plan, XYZ stationAxis, XYZ outwardDirection, OpeningVisibilityClassification visibility, StringBuilder log)
        {
            if (doc == null || visibility == null || visibility.FacadeIntervals == null)
                return;

            foreach (FacadeIntervalV5 fi in visibility.FacadeIntervals)
            {
                if (fi == null)
                    continue;
                // These flags are set before any lookup, so they are set even on intervals whose
                // wall or faces later fail. Only Primary and ExtensionPrimary roles are marked as
                // having stable end-face references.
                fi.IntervalReferenceIsAuthoritative = true;
                fi.IntervalAcceptedByIdenticalUpperLowerReferences = true;
                fi.HasStableEndFaceReferences = (fi.Role == FacadeRoleV5.Primary || fi.Role == FacadeRoleV5.ExtensionPrimary);
                Wall wall = fi.WallReference;
                // A WallId of 0 is treated as having no id to look up.
                if (wall == null && fi.WallId != 0L)
                    wall = doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(fi.WallId)) as Wall;
                // The resolved wall, or null, is stored back on the interval so station building
                // and the join pass can read it.
                fi.WallReference = wall;
                if (wall == null)
                {
                    fi.ReferenceFailureDetail = "source wall element not found";
                    continue;
                }

                // The face search window is the interval's lower/upper stations. If these coincide
                // within 1e-12, the visible start/end are used instead. Example: lower = upper =
                // 5.0 with visible 4.0..6.0 searches 4.0..6.0.
                double faceStart = Math.Min(fi.LowerStation, fi.UpperStation);
                double faceEnd = Math.Max(fi.LowerStation, fi.UpperStation);
                if (Math.Abs(faceEnd - faceStart) < 1e-12)
                {
                    faceStart = Math.Min(fi.VisibleStart, fi.VisibleEnd);
                    faceEnd = Math.Max(fi.VisibleStart, fi.VisibleEnd);
                }
                FacadeWallEndFaceAuto startFace;
                FacadeWallEndFaceAuto endFace;
                string faceReferenceFailure;
                if (!TryGetWallStationEndFacesAuto(doc, plan, wall, stationAxis, outwardDirection, faceStart, faceEnd, out startFace, out endFace, out faceReferenceFailure))
                {
                    fi.ReferenceFailureDetail = faceReferenceFailure ?? "wall end-face references unavailable";
                    continue;
                }

                // The interval is snapped to the found faces: visible ends, lower/upper stations
                // and points all move to the faces' projected origins, so later passes see face
                // stations, not the original ones.
                fi.VisibleStartReference = startFace.Reference;
                fi.VisibleEndReference = endFace.Reference;
                fi.VisibleStartPoint = startFace.Point;
                fi.VisibleEndPoint = endFace.Point;
                fi.VisibleStart = startFace.Station;
                fi.VisibleEnd = endFace.Station;
                fi.LowerStation = Math.Min(startFace.Station, endFace.Station);
                fi.UpperStation = Math.Max(startFace.Station, endFace.Station);
                fi.VisibleStartStableRepresentation = StableRefAuto(doc, startFace.Reference);
                fi.VisibleEndStableRepresentation = StableRefAuto(doc, endFace.Reference);
            }
        }

        /// <summary>
        /// Adds stations interval by interval in ascending LowerStation order, start before end,
        /// then appends join stations. The seenStable set is shared with the join pass, so a face
        /// reference with a non-empty stable representation is added at most once. The list is not
        /// sorted here; the entry method sorts it.
        /// </summary>
        private static List<FullStackDimensionCommandV5.AutoFacadeStationV5> BuildStationsFromVisibleIntervalsAuto(Document doc, ViewPlan plan, XYZ stationAxis, XYZ outwardDirection, OpeningVisibilityClassification visibility, StringBuilder log)
        {
            List<FullStackDimensionCommandV5.AutoFacadeStationV5> result = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();
            if (visibility == null || visibility.FacadeIntervals == null)
                return result;

            HashSet<string> seenStable = new HashSet<string>(StringComparer.Ordinal);
            foreach (FacadeIntervalV5 fi in visibility.FacadeIntervals.OrderBy(x => x.LowerStation))
            {
                if (fi == null)
                    continue;
                AddStationIfNew(result, seenStable, doc, fi.WallReference, fi.VisibleStartReference, fi.VisibleStartPoint, fi.VisibleStart, fi.Depth, "visible-interval-start");
                AddStationIfNew(result, seenStable, doc, fi.WallReference, fi.VisibleEndReference, fi.VisibleEndPoint, fi.VisibleEnd, fi.Depth, "visible-interval-end");
            }

            AddPerpendicularJoinStationsAuto(doc, plan, stationAxis, outwardDirection, visibility, result, seenStable, log);
            return result;
        }

        /// <summary>
        /// A null reference is skipped. Deduplication by stable representation applies only when
        /// that text is non-empty, so references with an empty representation are always added. A
        /// missing point becomes XYZ.Zero.
        /// </summary>
        private static void AddStationIfNew(List<FullStackDimensionCommandV5.AutoFacadeStationV5> result, HashSet<string> seenStable, Document doc,
            Wall wall, Reference reference, XYZ point, double station, double depth, string method)
        {
            if (result == null || reference == null)
                return;
            string stable = StableRefAuto(doc, reference);
            if (!string.IsNullOrEmpty(stable) && !seenStable.Add(stable))
                return;
            result.Add(new FullStackDimensionCommandV5.AutoFacadeStationV5
            {
                SourceWall = wall,
                Reference = reference,
                Point = point ?? XYZ.Zero,
                Station = station,
                Depth = depth,
                Method = method
            });
        }

        /// <summary>
        /// Adds faces of other straight walls that meet an interval near either end, so the meeting
        /// wall's faces become stations. A lookup item of a different wall qualifies when either
        /// base-station end lies within NorthConnectTolFt of the interval's low or high end. It
        /// also qualifies when that interval end falls inside the item's base range widened by the
        /// tolerance. Its inward offset must also lie within the literal bound of the interval's
        /// depth.
        /// </summary>
        private static void AddPerpendicularJoinStationsAuto(Document doc, ViewPlan plan, XYZ stationAxis, XYZ outwardDirection,
            OpeningVisibilityClassification visibility, List<FullStackDimensionCommandV5.AutoFacadeStationV5> result, HashSet<string> seenStable, StringBuilder log)
        {
            if (doc == null || plan == null || visibility == null || result == null)
                return;

            // The wall list and lookup are rebuilt from the plan on every call, independent of
            // which intervals are visible.
            List<FacadeWallInfo> walls = CollectStraightWallsAuto(doc, plan);
            List<WallExteriorEdgeLookupItem> baseItems = BuildFacadeWallLookup(walls, stationAxis, outwardDirection);

            foreach (FacadeIntervalV5 fi in visibility.FacadeIntervals)
            {
                if (fi == null || fi.WallReference == null)
                    continue;
                double s1 = Math.Min(fi.LowerStation, fi.UpperStation);
                double s2 = Math.Max(fi.LowerStation, fi.UpperStation);
                foreach (WallExteriorEdgeLookupItem item in baseItems)
                {
                    if (item == null || !item.SupportsStation || item.WallId == fi.WallId)
                        continue;
                    double os1 = Math.Min(item.BaseStationStart, item.BaseStationEnd);
                    double os2 = Math.Max(item.BaseStationStart, item.BaseStationEnd);
                    // gapNear tests the interval's low end s1 and edgeNear the high end s2.
                    // Example with tolerance t: an item spanning 9.9..10.5 and an interval
                    // 10.0..20.0 give gapNear, since 10.0 lies inside 9.9 - t..10.5 + t.
                    bool gapNear =
                        Math.Abs(os1 - s1) <= NorthConnectTolFt ||
                        Math.Abs(os2 - s1) <= NorthConnectTolFt ||
                        (s1 >= os1 - NorthConnectTolFt && s1 <= os2 + NorthConnectTolFt);
                    bool edgeNear =
                        Math.Abs(os1 - s2) <= NorthConnectTolFt ||
                        Math.Abs(os2 - s2) <= NorthConnectTolFt ||
                        (s2 >= os1 - NorthConnectTolFt && s2 <= os2 + NorthConnectTolFt);
                    if (!gapNear && !edgeNear)
                        continue;
                    if (Math.Abs(item.FacadeInwardOffset - fi.Depth) > 3.9370078740157477)
                        continue;

                    Wall sideWall = item.Reference != null ? item.Reference.Wall : null;
                    if (sideWall == null)
                        continue;
                    // When both ends qualify, the low end wins. The side wall's face nearest that
                    // station is taken regardless of distance, since PickNearestFace has no limit.
                    double refStation = gapNear ? s1 : s2;
                    FacadeWallEndFaceAuto hit = PickNearestWallFaceAtStationAuto(doc, plan, sideWall, stationAxis, refStation);
                    // The join station takes the side wall's inward offset as its depth, which
                    // decides which station survives when deduplication merges close stations.
                    if (hit != null && hit.Reference != null)
                        AddStationIfNew(result, seenStable, doc, sideWall, hit.Reference, hit.Point, hit.Station, item.FacadeInwardOffset, "perpendicular-join-thickness");
                }
            }
        }

        /// <summary>
        /// Single greedy pass over a station-sorted list. A station within OrthoVisibilityTolFt of
        /// the last kept one replaces it only if deeper by more than 1e-9; otherwise it is dropped.
        /// The comparison is always against the last kept station. Example with tolerance t and
        /// equal depths: stations 0, 0.8t and 1.6t keep 0 and 1.6t, since 1.6t is more than t from
        /// 0.
        /// </summary>
        private static List<FullStackDimensionCommandV5.AutoFacadeStationV5> DeduplicateFacadeStationsByStationAuto(List<FullStackDimensionCommandV5.AutoFacadeStationV5> ordered)
        {
            List<FullStackDimensionCommandV5.AutoFacadeStationV5> result = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();
            if (ordered == null)
                return result;
            foreach (FullStackDimensionCommandV5.AutoFacadeStationV5 st in ordered)
            {
                // A station without a reference cannot be dimensioned and is dropped.
                if (st == null || st.Reference == null)
                    continue;
                if (result.Count == 0)
                {
                    result.Add(st);
                    continue;
                }
                FullStackDimensionCommandV5.AutoFacadeStationV5 prev = result[result.Count - 1];
                if (Math.Abs(st.Station - prev.Station) <= OrthoVisibilityTolFt)
                {
                    if (st.Depth > prev.Depth + 1e-9)
                        result[result.Count - 1] = st;
                }
                else
                    result.Add(st);
            }
            return result;
        }
        /// <summary>
        /// Chooses two station-normal faces of the wall that bound the window lo..hi. The lowest
        /// and highest faces inside the window, widened by OrthoVisibilityTolFt, are preferred.
        /// Otherwise the faces nearest lo and hi are taken, widening to the wall's extreme faces
        /// when both pick the same face. Fails when no faces exist or the chosen two lie closer
        /// than a quarter of the tolerance.
        /// </summary>
        private static bool TryGetWallStationEndFacesAuto(Document doc, ViewPlan plan, Wall wall, XYZ stationAxis, XYZ outwardDirection,
            double visibleStart, double visibleEnd, out FacadeWallEndFaceAuto startFace, out FacadeWallEndFaceAuto endFace, out string failureReason)
        {
            startFace = null;
            endFace = null;
            failureReason = null;
            List<FacadeWallEndFaceAuto> faces = CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis);
            if (faces.Count == 0)
            {
                failureReason = "no vertical station-normal faces with references";
                return false;
            }

            double lo = Math.Min(visibleStart, visibleEnd);
            double hi = Math.Max(visibleStart, visibleEnd);
            List<FacadeWallEndFaceAuto> rangeFaces = faces
                .Where(f => f.Station >= lo - OrthoVisibilityTolFt && f.Station <= hi + OrthoVisibilityTolFt)
                .OrderBy(f => f.Station)
                .ToList();

            // Example: faces at 0, 4 and 10 with window 0..10 give start 0 and end 10; the face at
            // 4 is ignored.
            if (rangeFaces.Count >= 2)
            {
                startFace = rangeFaces[0];
                endFace = rangeFaces[rangeFaces.Count - 1];
                return true;
            }

            List<FacadeWallEndFaceAuto> allSorted = faces.OrderBy(f => f.Station).ToList();
            // faces is non-empty here, so both indexes exist.
            FacadeWallEndFaceAuto geoMin = allSorted[0];
            FacadeWallEndFaceAuto geoMax = allSorted[allSorted.Count - 1];

            startFace = PickNearestFace(faces, lo) ?? geoMin;
            endFace = PickNearestFace(faces, hi) ?? geoMax;
            if (startFace == null || endFace == null)
            {
                failureReason = "could not pick start/end face references";
                return false;
            }
            // Both ends picked the same face, so widen to the wall's extremes. Example: faces 0
            // and 10 with window 3..4 pick 0 for both ends, then become start 0 and end 10.
            if (startFace == endFace && allSorted.Count >= 2)
            {
                startFace = geoMin;
                endFace = geoMax;
            }
            // Two faces at almost the same station would give a zero-length dimension, so this
            // counts as a failure.
            if (Math.Abs(startFace.Station - endFace.Station) < OrthoVisibilityTolFt * 0.25)
            {
                failureReason = "start and end face stations coincide";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Linear scan for the smallest distance between a face station and the target. The
        /// comparison is strict, so ties keep the earlier face. Null entries are skipped, and a
        /// null or all-null list gives null.
        /// </summary>
        private static FacadeWallEndFaceAuto PickNearestFace(List<FacadeWallEndFaceAuto> faces, double station)
        {
            FacadeWallEndFaceAuto best = null;
            double bestDist = double.MaxValue;
            if (faces == null)
                return null;
            foreach (FacadeWallEndFaceAuto f in faces)
            {
                if (f == null)
                    continue;
                double d = Math.Abs(f.Station - station);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = f;
                }
            }
            return best;
        }

        /// <summary>
        /// Collects the wall's geometry again on every call; used for side walls in the join pass.
        /// </summary>
        private static FacadeWallEndFaceAuto PickNearestWallFaceAtStationAuto(Document doc, ViewPlan plan, Wall wall, XYZ stationAxis, double station)
        {
            return PickNearestFace(CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis), station);
        }

        /// <summary>
        /// Returns each planar face of the wall's solids whose plan normal lies close to the
        /// station axis, in either direction. Each result carries the face's Reference and the
        /// station of its origin projected onto that axis. Geometry errors at each step are caught
        /// and yield fewer faces instead of exceptions. Returns an empty list for a null wall or
        /// axis.
        /// </summary>
        private static List<FacadeWallEndFaceAuto> CollectVerticalStationFacesAuto(Document doc, ViewPlan plan, Wall wall, XYZ stationAxis)
        {
            List<FacadeWallEndFaceAuto> result = new List<FacadeWallEndFaceAuto>();
            if (wall == null || stationAxis == null)
                return result;
            Options options = new Options();
            // Dimensions need face references, and Revit computes them only when ComputeReferences
            // is set.
            options.ComputeReferences = true;
            options.IncludeNonVisibleObjects = false;
            try
            {
                // A view makes the geometry view-specific; an exception here leaves the options
                // without a view.
                if (plan != null)
                    options.View = plan;
            }
            catch
            {
            }
            GeometryElement geom = null;
            try
            {
                geom = wall.get_Geometry(options);
            }
            catch
            {
                geom = null;
            }
            if (geom == null)
                return result;
            List<System.Tuple<Solid, Transform>> solids = new List<System.Tuple<Solid, Transform>>();
            // Solids are collected together with their accumulated transforms into the list,
            // starting from identity with a fresh id set per call.
            CollectSolidsRecursiveAuto(geom, Transform.Identity, solids, new HashSet<long>());
            foreach (System.Tuple<Solid, Transform> entry in solids)
            {
                Solid solid = entry.Item1;
                // A null transform is treated as identity.
                Transform tf = entry.Item2 ?? Transform.Identity;
                if (solid == null || solid.Faces == null)
                    continue;
                foreach (Face gf in solid.Faces)
                {
                    PlanarFace pf = gf as PlanarFace;
                    if (pf == null)
                        continue;
                    Reference reference = null;
                    try
                    {
                        reference = pf.Reference;
                    }
                    catch
                    {
                        reference = null;
                    }
                    if (reference == null)
                        continue;
                    XYZ fn = pf.FaceNormal;
                    try
                    {
                        // The normal is moved into model coordinates by the entry's transform; if
                        // transforming throws, the untransformed normal is kept.
                        fn = tf.OfVector(fn);
                    }
                    catch
                    {
                    }
                    // A station-end face is vertical and its plan normal runs along the
                    // station axis; top/bottom and sloped faces are skipped.
                    if (Math.Abs(fn.Z) > 0.3)
                        continue;
                    // Only the plan component of the normal is compared with the axis.
                    XYZ plan2 = new XYZ(fn.X, fn.Y, 0.0);
                    if (plan2.GetLength() < 1e-9)
                        continue;
                    plan2 = plan2.Normalize();
                    // The absolute dot product accepts faces pointing either way along the station
                    // axis; faces whose normals are not close enough to it are excluded.
                    if (Math.Abs(plan2.DotProduct(stationAxis)) < OrthoWallEndFaceNormalDotMin)
                        continue;
                    XYZ origin = pf.Origin;
                    try
                    {
                        // The origin gets the same transform, keeping the untransformed point if
                        // transforming throws.
                        origin = tf.OfPoint(origin);
                    }
                    catch
                    {
                    }
                    XYZ op = Flatten(origin);
                    // The station is the projection onto stationAxis. For example, with axis (1,
                    // 0, 0) it is the point's X coordinate; it is a true distance only when the
                    // axis is a horizontal unit vector.
                    double station = op.DotProduct(stationAxis);
                    double area = 0.0;
                    try
                    {
                        area = pf.Area;
                    }
                    catch
                    {
                        area = 0.0;
                    }
                    result.Add(new FacadeWallEndFaceAuto
                    {
                        Reference = reference,
                        Station = station,
                        Point = op,
                        Area = area,
                        WallId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(wall.Id),
                        Wall = wall
                    });
                }
            }
            // Faces are returned in geometry order, unsorted; callers sort by station or scan for
            // the nearest one.
            return result;
        }
    }
}
