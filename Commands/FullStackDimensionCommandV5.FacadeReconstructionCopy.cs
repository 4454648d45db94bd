/*
 * Rebuilds one side of a building's opaque façade as an ordered run of station references in a
 * plan view. ReconstructArchitecturalFacadeV5 walks the chain walls and drops any that are not
 * straight, are too short, yield no usable faces or fail the connectivity gate. It turns each
 * remaining face into a station measured along stationAxis, with a depth along outwardDirection,
 * then sorts and deduplicates the stations and marks the run valid once at least two remain. For
 * the West side, when an approved extent is supplied, ApplyWestApprovedFacadeExtent widens the
 * candidate pool with faces from chain, opening and terminal walls, forces the run's start and end
 * stations to the approved range, and writes the result back into the approved extent object. Here
 * the curve helpers choose which rejection reason is logged for a wall with no straight
 * centerline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        // ==================== F10: ARCHITECTURAL FAÇADE RECONSTRUCTION ====================

        /// <summary>
        /// Reconstructs the architectural façade (opaque wall envelope) for a secondary plan view
        /// by selecting a coherent, non-contradictory chain of source walls and building station faces
        /// using the official façade identification rule.
        /// </summary>
        public static AutoFacadeRunV5 ReconstructArchitecturalFacadeV5(
            Document doc,
            ViewPlan plan,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            string sideName,
            StringBuilder diagnosticLog,
            WestApprovedFacadeExtent approvedWestExtent = null)
        {
            // The run starts invalid and is set valid further down only once at least two distinct
            // stations survive. Every early return hands back this same object with FailureReason
            // set instead of throwing.
            AutoFacadeRunV5 run = new AutoFacadeRunV5
            {
                SideName = sideName ?? string.Empty,
                StationAxis = stationAxis,
                OutwardDirection = outwardDirection,
                IsValid = false
            };

            // openingWalls is not checked here and may be null; it is passed on as given. An empty
            // or null chain fails at once, before any log header is written.
            if (doc == null || plan == null || stationAxis == null || outwardDirection == null || chainWalls == null || chainWalls.Count == 0)
            {
                run.FailureReason = "Missing inputs for façade reconstruction.";
                return run;
            }

            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("ARCHITECTURAL FACADE RECONSTRUCTION");
                diagnosticLog.AppendLine("-----------------------------------");
                diagnosticLog.AppendLine("side=" + run.SideName);
                // The id list skips null entries, as the loop below also does.
                diagnosticLog.AppendLine("sourceChainWallIds=" + string.Join(",",
                    chainWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id))));
            }

            // Build station faces from all chain walls using official logic
            List<AutoFacadeStationV5> allStations = new List<AutoFacadeStationV5>();
            List<Wall> successfulSourceWalls = new List<Wall>();

            // Each wall is handled on its own, and a rejection just moves on to the next wall, so
            // one bad wall never fails the whole run.
            foreach (Wall wall in chainWalls)
            {
                if (wall == null)
                {
                    continue;
                }

                // Every non-null wall is recorded as a source wall before any gate runs, so
                // run.SourceWalls also holds walls that end up rejected.
                run.SourceWalls.Add(wall);

                // Get wall length
                double wallLen = 0.0;
                Line wallLine = null;
                // Any exception while reading the location is treated like a missing straight
                // centerline, so the wall is rejected below rather than aborting the run.
                try
                {
                    LocationCurve lc = wall.Location as LocationCurve;
                    wallLine = lc != null ? lc.Curve as Line : null;
                    if (wallLine != null)
                    {
                        wallLen = wallLine.Length;
                    }
                }
                catch
                {
                    wallLine = null;
                }

                // Arcs and other non-line curves land here too. IsUnsupportedCurvedFacadeWall only
                // picks which rejection reason is written, and the wall is skipped either way.
                if (wallLine == null)
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("wallId=" + GalroLiaElementIdCompat.GetValue(wall.Id).ToString());
                        diagnosticLog.AppendLine("wallLengthMm=0");
                        diagnosticLog.AppendLine("usableStationFaceCount=0");
                        diagnosticLog.AppendLine("stationValuesMm=");
                        diagnosticLog.AppendLine("accepted=no");

                        if (IsUnsupportedCurvedFacadeWall(wall))
                        {
                            diagnosticLog.AppendLine("rejectionReason=unsupported curved facade wall");
                            diagnosticLog.AppendLine("unsupportedCurvedFacadeWall=yes");
                            diagnosticLog.AppendLine("curvedWallSkippedIntentionally=yes");
                        }
                        else
                        {
                            diagnosticLog.AppendLine("rejectionReason=non-straight LocationCurve");
                        }
                    }

                    continue;
                }

                // Reject tiny fragments
                if (wallLen < N)
                {
                    // Length is compared against N in the same units as the Line length. Short
                    // walls contribute no stations and never reach the face or connectivity steps.
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("wallId=" + GalroLiaElementIdCompat.GetValue(wall.Id).ToString());
                        diagnosticLog.AppendLine("wallLengthMm=" + ToMm(wallLen).ToString());
                        diagnosticLog.AppendLine("usableStationFaceCount=0");
                        diagnosticLog.AppendLine("stationValuesMm=");
                        diagnosticLog.AppendLine("accepted=no");
                        diagnosticLog.AppendLine("rejectionReason=fragment shorter than 150 mm");
                    }

                    continue;
                }

                // Get usable station faces using official rule
                List<StationFaceSelection> stationFaces = GetPreferredExteriorFacesForWallToStation(
                    doc, plan, wall, stationAxis);

                // Convert to AutoFacadeStationV5 with computed station and depth
                var wallStations = new List<AutoFacadeStationV5>();
                // Selections missing a reference or a face are skipped, since both are read below:
                // the face for the position and the reference for the station record.
                foreach (StationFaceSelection sel in stationFaces)
                {
                    if (sel == null || sel.Reference == null || sel.Face == null)
                        continue;

                    double stationMm;
                    XYZ stationPt;
                    double depthMm;
                    // When the tracked computation fails, the selection's Score stands in as the
                    // station value and the face origin supplies the point.
                    if (!TryComputeStableTrackedStationFromFaceV5(
                        sel.Face,
                        sel.FaceNormal,
                        stationAxis,
                        sel.Score,
                        out stationMm,
                        out stationPt,
                        out depthMm))
                    {
                        stationMm = sel.Score;
                        stationPt = NormalizeVector(sel.Face.Origin);
                    }

                    // Depth is the dot product of the normalized point with outwardDirection, so
                    // larger values lie further toward the outward side. The sort further down
                    // relies on this ordering.
                    XYZ stationNormalized = NormalizeVector(stationPt);

                    wallStations.Add(new AutoFacadeStationV5
                    {
                        SourceWall = wall,
                        Reference = sel.Reference,
                        Point = stationNormalized,
                        Station = stationMm,
                        Depth = stationNormalized.DotProduct(outwardDirection),
                        Method = "vertical-boundary-edge"
                    });
                }

                // Duplicates are removed per wall first, so the logged usable-face count and the
                // zero-face test reflect distinct stations only.
                List<AutoFacadeStationV5> distinctWallStations = DistinctStationsV5(wallStations);

                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("wallId=" + GalroLiaElementIdCompat.GetValue(wall.Id).ToString());
                    diagnosticLog.AppendLine("wallLengthMm=" + ToMm(wallLen).ToString());
                    diagnosticLog.AppendLine("usableStationFaceCount=" + distinctWallStations.Count.ToString());
                    diagnosticLog.AppendLine("stationValuesMm=" + string.Join(",",
                        distinctWallStations.Select(s => ToMm(s.Station).ToString())));
                }

                // A wall whose faces all fail or collapse is rejected here, again with the
                // curved-wall reason when its centerline is not a line.
                if (distinctWallStations.Count == 0)
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("accepted=no");
                        if (IsUnsupportedCurvedFacadeWall(wall))
                        {
                            diagnosticLog.AppendLine("rejectionReason=unsupported curved facade wall");
                            diagnosticLog.AppendLine("unsupportedCurvedFacadeWall=yes");
                            diagnosticLog.AppendLine("curvedWallSkippedIntentionally=yes");
                        }
                        else
                        {
                            diagnosticLog.AppendLine("rejectionReason=zero usable station faces");
                        }
                    }

                    continue;
                }

                // Connectivity gate: reject isolated interior fragments
                if (!HasFacadeConnectivity(wall, wallLine, distinctWallStations, openingWalls, chainWalls, stationAxis, outwardDirection))
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("accepted=no");
                        diagnosticLog.AppendLine("rejectionReason=isolated interior fragment (connectivity)");
                    }

                    continue;
                }

                // Reaching this point means the wall passed the straightness, length, face and
                // connectivity gates, in that order. Only then do its stations join the shared
                // pool.
                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("accepted=yes");
                    diagnosticLog.AppendLine("rejectionReason=");
                }

                successfulSourceWalls.Add(wall);

                allStations.AddRange(distinctWallStations);
            }

            // Sort deterministically
            List<AutoFacadeStationV5> sortedStations = allStations
                .OrderBy(s => s.Station)
                .ThenByDescending(s => s.Depth)
                .ToList();

            // Deduplicate across all walls
            List<AutoFacadeStationV5> dedupedStations = DistinctStationsV5(doc, sortedStations);

            // The pool was ordered by station ascending, and by depth descending at equal
            // stations, so the outermost face comes first. The doc-aware DistinctStationsV5
            // overload then removed cross-wall duplicates, and this log lists the result by index.
            if (diagnosticLog != null)
            {
                for (int i = 0; i < dedupedStations.Count; i++)
                {
                    AutoFacadeStationV5 st = dedupedStations[i];
                    diagnosticLog.AppendLine("index=" + i.ToString());
                    diagnosticLog.AppendLine("stationMm=" + ToMm(st.Station).ToString());
                    diagnosticLog.AppendLine("depthMm=" + ToMm(st.Depth).ToString());
                    // Source and reference ids print empty when missing instead of failing the
                    // log.
                    diagnosticLog.AppendLine("sourceWallId=" + (st.SourceWall != null ? GalroLiaElementIdCompat.GetValue(st.SourceWall.Id).ToString() : ""));
                    diagnosticLog.AppendLine("referenceElementId=" + (st.Reference != null ? GalroLiaElementIdCompat.GetValue(st.Reference.ElementId).ToString() : ""));
                    diagnosticLog.AppendLine("stableRepresentation=" + (BuildStableReferenceRepresentation(doc, st.Reference) ?? string.Empty));
                    diagnosticLog.AppendLine("method=" + (st.Method ?? string.Empty));
                }
            }

            // With fewer than two stations no start or end can be chosen. The partial list is
            // still attached for inspection, StartReference and EndReference stay unset, and the
            // West override is never reached.
            if (dedupedStations.Count < 2)
            {
                run.FailureReason = "Reconstructed façade has fewer than 2 distinct station references.";
                run.Stations = dedupedStations;
                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("reconstructedReferenceCount=" + dedupedStations.Count.ToString());
                    diagnosticLog.AppendLine("reconstructionValid=no");
                    diagnosticLog.AppendLine("reconstructionFailureReason=" + run.FailureReason);
                }
                return run;
            }

            // Set run properties
            run.Stations = dedupedStations;
            // Because the list is sorted ascending, the first and last entries give the lowest and
            // highest stations. For example, stations 1.2, 3.0 and 7.5 give StartStation 1.2 and
            // EndStation 7.5.
            run.StartReference = dedupedStations[0].Reference;
            run.EndReference = dedupedStations[dedupedStations.Count - 1].Reference;
            run.StartStation = dedupedStations[0].Station;
            run.EndStation = dedupedStations[dedupedStations.Count - 1].Station;
            run.IsValid = true;
            run.FailureReason = null;

            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine("reconstructedStartStationMm=" + ToMm(run.StartStation).ToString());
                diagnosticLog.AppendLine("reconstructedEndStationMm=" + ToMm(run.EndStation).ToString());
                diagnosticLog.AppendLine("reconstructedReferenceCount=" + dedupedStations.Count.ToString());
                diagnosticLog.AppendLine("startReferenceElementId=" + GalroLiaElementIdCompat.GetValue(run.StartReference.ElementId).ToString());
                diagnosticLog.AppendLine("endReferenceElementId=" + GalroLiaElementIdCompat.GetValue(run.EndReference.ElementId).ToString());
                diagnosticLog.AppendLine("reconstructionValid=yes");
                diagnosticLog.AppendLine("reconstructionFailureReason=");
            }

            // WEST-SPECIFIC: If approved extent is provided and side is West, replace reconstructed extent
            if (approvedWestExtent != null && string.Equals(sideName, "West", StringComparison.OrdinalIgnoreCase))
            {
                // The side match ignores case, so "west" also triggers the override. It changes
                // run and approvedWestExtent in place, and the same run object is then returned.
                ApplyWestApprovedFacadeExtent(doc, plan, run, approvedWestExtent, chainWalls, openingWalls, stationAxis, outwardDirection, diagnosticLog);
            }

            return run;
        }

        /// <summary>
        /// WEST-SPECIFIC: Applies the approved façade extent to the reconstructed run,
        /// using the approved start/end references where available.
        /// </summary>
        private static void ApplyWestApprovedFacadeExtent(
            Document doc,
            ViewPlan plan,
            AutoFacadeRunV5 run,
            WestApprovedFacadeExtent approvedExtent,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            StringBuilder diagnosticLog)
        {
            // Only a valid run is adjusted; otherwise both the run and the approved extent are
            // left untouched.
            if (run == null || approvedExtent == null || !run.IsValid)
            {
                return;
            }

            // The approved start and end may come in either order, so they are normalized to a min
            // and a max. Example: start 10, end 4 and exterior interval 2 to 12 give min 2 and max
            // 12.
            double approvedExtentMin = Math.Min(approvedExtent.ApprovedStartStation, approvedExtent.ApprovedEndStation);
            double approvedExtentMax = Math.Max(approvedExtent.ApprovedStartStation, approvedExtent.ApprovedEndStation);

            // The exterior interval widens the range only when it is well ordered; an interval
            // whose start exceeds its end is ignored.
            if (approvedExtent.ApprovedExteriorIntervalStart <= approvedExtent.ApprovedExteriorIntervalEnd)
            {
                approvedExtentMin = Math.Min(approvedExtentMin, approvedExtent.ApprovedExteriorIntervalStart);
                approvedExtentMax = Math.Max(approvedExtentMax, approvedExtent.ApprovedExteriorIntervalEnd);
            }

            double reconstructedMin = Math.Min(run.StartStation, run.EndStation);
            double reconstructedMax = Math.Max(run.StartStation, run.EndStation);

            // The 1e-6 tolerance keeps rounding noise from counting as shrinkage. With the range 2
            // to 12 and a reconstructed run from 3 to 12, only startShrunk is true.
            bool startShrunk = reconstructedMin > approvedExtentMin + 1e-6;
            bool endShrunk = reconstructedMax < approvedExtentMax - 1e-6;
            bool extentShrunk = startShrunk || endShrunk;

            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("WEST RECONSTRUCTED EXTENT");
                diagnosticLog.AppendLine("-------------------------");
                diagnosticLog.AppendLine("reconstructedStartStationMm=" + ToMm(reconstructedMin).ToString());
                diagnosticLog.AppendLine("reconstructedEndStationMm=" + ToMm(reconstructedMax).ToString());
                diagnosticLog.AppendLine("approvedEndStationMm=" + ToMm(approvedExtentMax).ToString());
                diagnosticLog.AppendLine("approvedStartStationMm=" + ToMm(approvedExtentMin).ToString());
                diagnosticLog.AppendLine("extentShrunk=" + (extentShrunk ? "yes" : "no"));
            }

            // Collect all candidate stations from reconstruction (broader pool for neighbors)
            List<AutoFacadeStationV5> allStations = new List<AutoFacadeStationV5>();
            
            // Start with reconstructed stations
            if (run.Stations != null)
            {
                // The pool starts from the already deduplicated reconstruction. It then takes
                // faces from every chain wall again, including walls the reconstruction rejected,
                // plus opening walls and the optional terminal wall, without the length or
                // connectivity gates.
                allStations.AddRange(run.Stations.Where(s => s != null));
            }

            // Add stations from all approved candidate faces in chain walls
            AppendSourceFacesForWall(doc, plan, chainWalls, stationAxis, outwardDirection, allStations);

            // Add stations from opening walls
            AppendSourceFacesForWall(doc, plan, openingWalls, stationAxis, outwardDirection, allStations);

            // Add stations from terminal source if provided
            if (approvedExtent.ApprovedTerminalWall != null)
            {
                AppendSourceFacesForWall(doc, plan, 
                    new List<Wall> { approvedExtent.ApprovedTerminalWall }, 
                    stationAxis, outwardDirection, allStations);
            }

            // Refresh approved start/end stations after appending
            AutoFacadeStationV5 approvedStartRefreshed = ClosestStationToV5(allStations, approvedExtentMin);
            // The closest picks are made after the pool is complete. When a closest station exists
            // and an approved reference is given, that same pool object is overwritten in place
            // with the approved reference and station, so it carries those values in the sorted
            // list too.
            AutoFacadeStationV5 approvedEndRefreshed = ClosestStationToV5(allStations, approvedExtentMax);

            // Approved references take precedence over sampled stations
            if (approvedExtent.ApprovedStartReference != null)
            {
                // With no closest station, a fresh station is created holding only the reference
                // and the station value; its other members keep their defaults.
                approvedStartRefreshed = approvedStartRefreshed ?? new AutoFacadeStationV5();
                approvedStartRefreshed.Reference = approvedExtent.ApprovedStartReference;
                approvedStartRefreshed.Station = approvedExtentMin;
            }

            if (approvedExtent.ApprovedEndReference != null)
            {
                approvedEndRefreshed = approvedEndRefreshed ?? new AutoFacadeStationV5();
                approvedEndRefreshed.Reference = approvedExtent.ApprovedEndReference;
                approvedEndRefreshed.Station = approvedExtentMax;
            }

            // Sort by station ascending
            List<AutoFacadeStationV5> sortedStations = allStations
                .Where(s => s != null && s.Reference != null)
                .OrderBy(s => s.Station)
                .ThenByDescending(s => s.Depth)
                .ToList();

            // Deduplicate by reference
            sortedStations = DistinctStationsV5(doc, sortedStations);

            // Keep stations within the approved extent range
            List<AutoFacadeStationV5> dedupedStations = sortedStations
                .Where(s => s.Station >= approvedExtentMin - 1e-6 && s.Station <= approvedExtentMax + 1e-6)
                .ToList();

            // Stations are kept only within the approved range plus tolerance. If that leaves
            // fewer than two, the whole sorted, deduplicated pool is used instead.
            if (dedupedStations.Count < 2)
            {
                dedupedStations = sortedStations;
            }

            // Add approved references explicitly
            if (approvedStartRefreshed != null && approvedStartRefreshed.Reference != null && 
                !dedupedStations.Any(s => AreSameReferenceV5(s.Reference, approvedStartRefreshed.Reference)))
            {
                // Approved references missing from the list are added at the front or the back.
                // The re-sort that follows places them by their Station value, so the insert
                // position does not decide their final order.
                dedupedStations.Insert(0, approvedStartRefreshed);
            }

            if (approvedEndRefreshed != null && approvedEndRefreshed.Reference != null && 
                !dedupedStations.Any(s => AreSameReferenceV5(s.Reference, approvedEndRefreshed.Reference)))
            {
                dedupedStations.Add(approvedEndRefreshed);
            }

            // Re-sort
            dedupedStations = dedupedStations
                .Where(s => s.Reference != null)
                .OrderBy(s => s.Station)
                .ToList();

            // Apply result if valid
            if (dedupedStations.Count >= 2)
            {
                // With fewer than two stations, Stations and both references keep their values
                // from reconstruction. The start and end station numbers below are still replaced
                // by the approved range.
                run.Stations = dedupedStations;

                // Use source-preferred reference for assignment
                if (approvedStartRefreshed != null && approvedStartRefreshed.Reference != null)
                {
                    // The closest or approved start reference is used whenever one exists; the
                    // first list entry is only a fallback when neither exists.
                    run.StartReference = approvedStartRefreshed.Reference;
                }
                else
                {
                    run.StartReference = dedupedStations[0].Reference;
                }

                if (approvedEndRefreshed != null && approvedEndRefreshed.Reference != null)
                {
                    run.EndReference = approvedEndRefreshed.Reference;
                }
                else
                {
                    run.EndReference = dedupedStations[dedupedStations.Count - 1].Reference;
                }
            }

            // The final extent is always the approved range. The shrink flags only decide the
            // logged reason, not these values.
            double finalStart = approvedExtentMin;
            double finalEnd = approvedExtentMax;
            string restoredReason = string.Empty;

            bool restored = false;
            if (startShrunk)
            {
                restored = true;
                restoredReason += "reconstructedStart>approvedStart; ";
            }
            if (endShrunk)
            {
                restored = true;
                restoredReason += "reconstructedEnd<approvedEnd; ";
            }

            run.StartStation = finalStart;
            run.EndStation = finalEnd;
            // Writing back means the caller's approved extent now holds the normalized min as its
            // start and the max as its end, plus the references chosen here. In the example above,
            // start 10 and end 4 come back as start 2 and end 12.
            approvedExtent.ApprovedStartStation = finalStart;
            approvedExtent.ApprovedEndStation = finalEnd;
            approvedExtent.ApprovedStartReference = run.StartReference;
            approvedExtent.ApprovedEndReference = run.EndReference;

            if (diagnosticLog != null)
            {
                // Logs yes when either end had been shrunk. When neither was, the reason states
                // that the approved extent was applied anyway.
                diagnosticLog.AppendLine("westExtentRestored=" + ((restored || extentShrunk) ? "yes" : "no"));
                diagnosticLog.AppendLine("restoredStartStationMm=" + ToMm(finalStart).ToString());
                diagnosticLog.AppendLine("restoredEndStationMm=" + ToMm(finalEnd).ToString());
                diagnosticLog.AppendLine("reason=" + (string.IsNullOrEmpty(restoredReason) ? "approved extent applied as authority" : restoredReason.Trim()));
                diagnosticLog.AppendLine("finalStartReferenceElementId=" + (run.StartReference != null ? GalroLiaElementIdCompat.GetValue(run.StartReference.ElementId).ToString() : ""));
                diagnosticLog.AppendLine("finalEndReferenceElementId=" + (run.EndReference != null ? GalroLiaElementIdCompat.GetValue(run.EndReference.ElementId).ToString() : ""));
            }
        }

        /// <summary>
        /// Appends source faces for a wall list to the result, filling in stations and depths.
        /// </summary>
        private static void AppendSourceFacesForWall(
            Document doc,
            ViewPlan plan,
            IList<Wall> wallList,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<AutoFacadeStationV5> result)
        {
            // Null lists are ignored, which lets callers pass openingWalls without checking it.
            if (wallList == null || result == null)
            {
                return;
            }

            foreach (Wall wall in wallList)
            {
                if (wall == null)
                {
                    continue;
                }

                // Unlike the main reconstruction, walls here face no straightness, length or
                // connectivity test; a wall with no faces simply adds nothing.
                List<StationFaceSelection> faces = GetPreferredExteriorFacesForWallToStation(
                    doc, plan, wall, stationAxis);

                var wallStations = new List<AutoFacadeStationV5>();
                foreach (StationFaceSelection sel in faces)
                {
                    if (sel == null || sel.Reference == null || sel.Face == null)
                        continue;

                    double stationMm;
                    XYZ stationPt;
                    double depthMm;
                    if (!TryComputeStableTrackedStationFromFaceV5(
                        sel.Face,
                        sel.FaceNormal,
                        stationAxis,
                        sel.Score,
                        out stationMm,
                        out stationPt,
                        out depthMm))
                    {
                        // This is the same fallback as the reconstruction loop: when tracking
                        // fails, the score becomes the station and the face origin becomes the
                        // point.
                        stationMm = sel.Score;
                        stationPt = NormalizeVector(sel.Face.Origin);
                    }

                    XYZ stationNormalized = NormalizeVector(stationPt);

                    // The method tag marks these as pool additions, which tells them apart in logs
                    // from stations made by the main reconstruction.
                    wallStations.Add(new AutoFacadeStationV5
                    {
                        SourceWall = wall,
                        Reference = sel.Reference,
                        Point = stationNormalized,
                        Station = stationMm,
                        Depth = stationNormalized.DotProduct(outwardDirection),
                        Method = "approved-extent-provider"
                    });
                }

                // Only duplicates within one wall are removed here. Duplicates across walls, and
                // against existing pool entries, are left to the caller's deduplication.
                List<AutoFacadeStationV5> distinct = DistinctStationsV5(wallStations);
                if (distinct != null)
                {
                    result.AddRange(distinct);
                }
            }
        }

        /// <summary>
        /// Finds the closest station in a list to a given station value.
        /// </summary>
        private static AutoFacadeStationV5 ClosestStationToV5(List<AutoFacadeStationV5> stations, double targetStation)
        {
            AutoFacadeStationV5 best = null;
            double bestDelta = double.MaxValue;

            // A null list gives null, as does a list whose entries are all null or lack a
            // Reference.
            if (stations == null)
            {
                return null;
            }

            foreach (AutoFacadeStationV5 station in stations)
            {
                if (station == null || station.Reference == null)
                {
                    continue;
                }

                // Strict less-than keeps the earliest station on a tie. With stations 2.0 and 5.0
                // and a target of 3.5, both deltas are 1.5, so 2.0 wins.
                double delta = Math.Abs(station.Station - targetStation);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = station;
                }
            }

            return best;
        }

        /// <summary>
        /// Reports the wall's location curve with a type label: Line or Arc by name, any other
        /// curve by its class name, none when absent, and error when reading throws. Only the none
        /// and error cases return false.
        /// </summary>
        private static bool TryGetWallCenterlineCurve(Wall wall, out Curve curve, out string curveType)
        {
            curve = null;
            curveType = "none";
            if (wall == null)
            {
                return false;
            }

            try
            {
                LocationCurve lc = wall.Location as LocationCurve;
                if (lc == null || lc.Curve == null)
                {
                    return false;
                }

                curve = lc.Curve;
                if (curve is Line)
                {
                    curveType = nameof(Line);
                }
                else if (curve is Arc)
                {
                    curveType = nameof(Arc);
                }
                else
                {
                    curveType = curve.GetType().Name;
                }

                return true;
            }
            catch
            {
                curve = null;
                curveType = "error";
                return false;
            }
        }

        /// <summary>
        /// True only for a wall whose centerline can be read and is not a Line, such as an arc.
        /// Unreadable or missing centerlines count as not curved, so they get the generic rejection
        /// reason.
        /// </summary>
        private static bool IsUnsupportedCurvedFacadeWall(Wall wall)
        {
            if (wall == null)
            {
                return false;
            }

            Curve curve;
            string curveType;
            return TryGetWallCenterlineCurve(wall, out curve, out curveType)
                && curve != null
                && !(curve is Line);
        }
    }
}
