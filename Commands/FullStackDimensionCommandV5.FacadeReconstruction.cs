/*
 * Rebuilds one side of a building façade in plan as an ordered list of dimension stations. Each
 * station is a face reference with a position along a station axis and a depth along an outward
 * direction. ReconstructArchitecturalFacadeV5 walks the chain walls and drops walls that lack a
 * straight centerline, are too short, have no usable vertical faces or are not connected to the
 * façade. It then sorts and deduplicates the accepted stations and takes the first and last as the
 * run's ends. For the West side with an approved extent, ApplyWestApprovedFacadeExtentToRunV5 then
 * pins the run's ends to the approved bounds and writes the chosen references back into that
 * extent object.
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
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        #region Façade / station provider

        /// <summary>V5 façade: foreach → mm filter → centerline fragment → ≥1 station face per accepted wall.</summary>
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
            // The run starts invalid, so every early return below leaves IsValid false with
            // FailureReason set; a null side name becomes an empty string.
            var run = new AutoFacadeRunV5 { SideName = sideName ?? string.Empty, StationAxis = stationAxis, OutwardDirection = outwardDirection, IsValid = false };
            // Only an empty or null chain list and the geometric inputs are fatal here;
            // openingWalls may be null because it is only passed on to the connectivity check.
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
                // Null walls are skipped when listing ids, so the log shows only walls that are
                // actually examined.
                diagnosticLog.AppendLine("sourceChainWallIds=" + string.Join(",", chainWalls.Where(w => w != null).Select(w => w.Id.GetValue())));
            }

            // Stations are gathered in wall order and sorted only after the loop, so the order of
            // chainWalls does not affect the result's ordering.
            var acceptedFragments = new List<AutoFacadeStationV5>();
            var acceptedWalls = new List<Wall>();

            foreach (var chainWall in chainWalls)
            {
                if (chainWall == null)
                    continue;
                // Every non-null wall is recorded as a source, including walls rejected further
                // down.
                run.SourceWalls.Add(chainWall);

                double lengthFt = 0.0;
                Line centerline = null;
                // Only a straight LocationCurve yields a centerline; an arc or any other curve
                // type leaves it null, and an exception while reading the location is treated the
                // same way.
                try
                {
                    var loc = chainWall.Location as LocationCurve;
                    centerline = loc != null ? loc.Curve as Line : null;
                    if (centerline != null)
                    {
                        lengthFt = centerline.Length;
                    }
                }
                catch
                {
                    centerline = null;
                }

                // The curved-wall flag only changes the rejection text written to the log;
                // acceptance depends on the centerline and face checks.
                bool unsupportedCurvedFacadeWall = IsUnsupportedCurvedFacadeWallV5(chainWall);

                // Walls without a straight centerline are rejected before any length or face work
                // and are logged with length 0.
                if (centerline == null)
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("wallId=" + chainWall.Id.GetValue());
                        diagnosticLog.AppendLine("wallLengthMm=0");
                        diagnosticLog.AppendLine("usableStationFaceCount=0");
                        diagnosticLog.AppendLine("stationValuesMm=");
                        diagnosticLog.AppendLine("accepted=no");
                        if (unsupportedCurvedFacadeWall)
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

                // Length is in Revit internal feet; walls shorter than FacadeMinFragmentLengthFt
                // are rejected before their faces are collected.
                if (lengthFt < FacadeMinFragmentLengthFt)
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("wallId=" + chainWall.Id.GetValue());
                        diagnosticLog.AppendLine("wallLengthMm=" + FtToMmV5(lengthFt).ToString());
                        diagnosticLog.AppendLine("usableStationFaceCount=0");
                        diagnosticLog.AppendLine("stationValuesMm=");
                        diagnosticLog.AppendLine("accepted=no");
                        diagnosticLog.AppendLine("rejectionReason=fragment shorter than 150 mm");
                    }
                    continue;
                }

                // Candidate faces are gathered per wall relative to the station axis, and each
                // carries its own reference, transform and precomputed station.
                var providerFaces = CollectVerticalStationFacesV5(doc, plan, chainWall, stationAxis);
                var fragmentStations = new List<AutoFacadeStationV5>();
                foreach (var pf in providerFaces)
                {
                    // A face with no reference cannot be dimensioned and a face with no geometry
                    // cannot be measured, so either is skipped.
                    if (pf == null || pf.Reference == null || pf.Face == null)
                        continue;

                    double station;
                    XYZ point;
                    double ignoredOffset;
                    // The station is taken preferably from the face's vertical boundary edge; if
                    // that fails, the precomputed station and the face origin are used instead,
                    // and the offset output is discarded.
                    if (!TryGetVerticalBoundaryEdgeStationV5(pf.Face, pf.Transform, stationAxis, pf.Station, out station, out point, out ignoredOffset))
                    {
                        station = pf.Station;
                        point = FlattenV5(pf.Face.Origin);
                    }

                    // Depth is the plan point projected onto outwardDirection, so a larger depth
                    // means further out; for example, outward (1,0,0) and point (12.5,3,0) give
                    // depth 12.5.
                    var flatPoint = FlattenV5(point);
                    fragmentStations.Add(new AutoFacadeStationV5
                    {
                        SourceWall = chainWall,
                        Reference = pf.Reference,
                        Point = flatPoint,
                        Station = station,
                        Depth = flatPoint.DotProduct(outwardDirection),
                        Method = "vertical-boundary-edge"
                    });
                }

                // SelectWallStationFacesV5 narrows the wall's candidates, and only the stations it
                // keeps are logged and can be accepted.
                var usableStations = SelectWallStationFacesV5(fragmentStations);

                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("wallId=" + chainWall.Id.GetValue());
                    diagnosticLog.AppendLine("wallLengthMm=" + FtToMmV5(lengthFt).ToString());
                    diagnosticLog.AppendLine("usableStationFaceCount=" + usableStations.Count.ToString());
                    diagnosticLog.AppendLine("stationValuesMm=" + string.Join(",", usableStations.Select(s => FtToMmV5(s.Station).ToString()).ToList()));
                }

                // A straight wall that yields no usable faces is rejected; the curved-wall flag
                // again only picks the message.
                if (usableStations.Count == 0)
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("accepted=no");
                        if (unsupportedCurvedFacadeWall)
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

                // Connectivity is judged against both the opening walls and the full chain list,
                // so a wall with usable faces is still dropped if it is an isolated interior
                // fragment.
                if (!IsFragmentConnectedToFacadeV5(chainWall, centerline, usableStations, openingWalls, chainWalls, stationAxis, outwardDirection))
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("accepted=no");
                        diagnosticLog.AppendLine("rejectionReason=isolated interior fragment (connectivity)");
                    }
                    continue;
                }

                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("accepted=yes");
                    diagnosticLog.AppendLine("rejectionReason=");
                }

                // A wall contributes stations only after passing every check above.
                acceptedWalls.Add(chainWall);
                acceptedFragments.AddRange(usableStations);
            }

            // Stations are sorted by position, and at equal positions the outermost comes first,
            // so deduplication sees the outward candidate first.
            var ordered = acceptedFragments
                .OrderBy(s => s.Station)
                .ThenByDescending(s => s.Depth)
                .ToList();
            var deduped = DeduplicateAndPreferOutwardStationsV5(doc, ordered);

            if (diagnosticLog != null)
            {
                // Each surviving station gets its own indexed block of log lines, including its
                // stable reference string.
                for (int i = 0; i < deduped.Count; i++)
                {
                    var s = deduped[i];
                    diagnosticLog.AppendLine("index=" + i.ToString());
                    diagnosticLog.AppendLine("stationMm=" + FtToMmV5(s.Station).ToString());
                    diagnosticLog.AppendLine("depthMm=" + FtToMmV5(s.Depth).ToString());
                    diagnosticLog.AppendLine("sourceWallId=" + (s.SourceWall != null ? s.SourceWall.Id.GetValue().ToString() : ""));
                    diagnosticLog.AppendLine("referenceElementId=" + (s.Reference != null ? s.Reference.ElementId.GetValue().ToString() : ""));
                    diagnosticLog.AppendLine("stableRepresentation=" + (StableRefV5(doc, s.Reference) ?? string.Empty));
                    diagnosticLog.AppendLine("method=" + (s.Method ?? string.Empty));
                }
            }

            // A dimension needs at least two references, so fewer than two is a failure, but the
            // partial stations are still stored on the run for inspection.
            if (deduped.Count < 2)
            {
                run.FailureReason = "Reconstructed façade has fewer than 2 distinct station references.";
                run.Stations = deduped;
                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("reconstructedReferenceCount=" + deduped.Count.ToString());
                    diagnosticLog.AppendLine("reconstructionValid=no");
                    diagnosticLog.AppendLine("reconstructionFailureReason=" + run.FailureReason);
                }
                return run;
            }

            run.Stations = deduped;
            // The ends are the first and last entries of the deduplicated list, which was built
            // from the station-sorted list.
            run.StartReference = deduped[0].Reference;
            run.EndReference = deduped[deduped.Count - 1].Reference;
            run.StartStation = deduped[0].Station;
            run.EndStation = deduped[deduped.Count - 1].Station;
            run.IsValid = true;
            run.FailureReason = null;

            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine("reconstructedStartStationMm=" + FtToMmV5(run.StartStation).ToString());
                diagnosticLog.AppendLine("reconstructedEndStationMm=" + FtToMmV5(run.EndStation).ToString());
                diagnosticLog.AppendLine("reconstructedReferenceCount=" + deduped.Count.ToString());
                diagnosticLog.AppendLine("startReferenceElementId=" + run.StartReference.ElementId.GetValue().ToString());
                diagnosticLog.AppendLine("endReferenceElementId=" + run.EndReference.ElementId.GetValue().ToString());
                diagnosticLog.AppendLine("reconstructionValid=yes");
                diagnosticLog.AppendLine("reconstructionFailureReason=");
            }

            // The approved-extent override runs only for a side named West, compared
            // case-insensitively, and only after the run has been marked valid, so the apply
            // method's validity guard passes.
            if (approvedWestExtent != null && string.Equals(sideName, "West", StringComparison.OrdinalIgnoreCase))
            {
                ApplyWestApprovedFacadeExtentToRunV5(doc, plan, run, approvedWestExtent, chainWalls, openingWalls, stationAxis, outwardDirection, diagnosticLog);
            }

            return run;
        }

        private static void ApplyWestApprovedFacadeExtentToRunV5(
            Document doc,
            ViewPlan plan,
            AutoFacadeRunV5 run,
            WestApprovedFacadeExtent approved,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            StringBuilder diagnosticLog)
        {
            // Runs that are null or invalid are left untouched, and so is the approved extent in
            // that case.
            if (run == null || approved == null || !run.IsValid)
                return;

            // The approved start and end may come in either order, so they are normalised to a min
            // and max; the exterior interval is used only when its start is not after its end and
            // can only widen them. For example, stations 10 and 2 with interval 1..8 give min 1
            // and max 10.
            double approvedMin = Math.Min(approved.ApprovedStartStation, approved.ApprovedEndStation);
            double approvedMax = Math.Max(approved.ApprovedStartStation, approved.ApprovedEndStation);
            if (approved.ApprovedExteriorIntervalStart <= approved.ApprovedExteriorIntervalEnd)
            {
                approvedMin = Math.Min(approvedMin, approved.ApprovedExteriorIntervalStart);
                approvedMax = Math.Max(approvedMax, approved.ApprovedExteriorIntervalEnd);
            }

            double reconstructedMin = Math.Min(run.StartStation, run.EndStation);
            double reconstructedMax = Math.Max(run.StartStation, run.EndStation);
            // A tolerance of 1e-6 ft is used. With approved 1..10 and reconstructed 3..10,
            // startShrunk is true and endShrunk is false.
            bool startShrunk = reconstructedMin > approvedMin + 1e-6;
            bool endShrunk = reconstructedMax < approvedMax - 1e-6;
            bool shrunk = startShrunk || endShrunk;

            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("WEST RECONSTRUCTED EXTENT");
                diagnosticLog.AppendLine("-------------------------");
                diagnosticLog.AppendLine("reconstructedStartStationMm=" + FtToMmV5(reconstructedMin).ToString());
                diagnosticLog.AppendLine("reconstructedEndStationMm=" + FtToMmV5(reconstructedMax).ToString());
                diagnosticLog.AppendLine("approvedEndStationMm=" + FtToMmV5(approvedMax).ToString());
                diagnosticLog.AppendLine("approvedStartStationMm=" + FtToMmV5(approvedMin).ToString());
                diagnosticLog.AppendLine("extentShrunk=" + (shrunk ? "yes" : "no"));
            }

            // The pool starts with the reconstructed stations and then gains provider stations
            // from chain, opening and terminal walls, which skip the length and connectivity
            // filters applied during reconstruction.
            var pool = new List<AutoFacadeStationV5>();
            if (run.Stations != null)
            {
                pool.AddRange(run.Stations.Where(s => s != null));
            }

            AppendFacadeStationsFromWallsV5(doc, plan, chainWalls, stationAxis, outwardDirection, pool);
            AppendFacadeStationsFromWallsV5(doc, plan, openingWalls, stationAxis, outwardDirection, pool);
            if (approved.ApprovedTerminalWall != null)
            {
                AppendFacadeStationsFromWallsV5(doc, plan, new List<Wall> { approved.ApprovedTerminalWall }, stationAxis, outwardDirection, pool);
            }

            // The nearest stations to each approved bound are chosen; both can be the same object
            // when one station is closest to both bounds.
            var restoredStart = PickNearestFacadeStationV5(pool, approvedMin);
            var restoredEnd = PickNearestFacadeStationV5(pool, approvedMax);

            // An explicit approved reference overrides the picked one. The picked station is
            // usually an object taken from pool, so this rewrites that pool entry's reference and
            // position before the sort below.
            if (approved.ApprovedStartReference != null)
            {
                restoredStart = restoredStart ?? new AutoFacadeStationV5();
                restoredStart.Reference = approved.ApprovedStartReference;
                restoredStart.Station = approvedMin;
            }

            if (approved.ApprovedEndReference != null)
            {
                restoredEnd = restoredEnd ?? new AutoFacadeStationV5();
                restoredEnd.Reference = approved.ApprovedEndReference;
                restoredEnd.Station = approvedMax;
            }

            // Entries without references are dropped, and the list gets the same
            // station-then-outward ordering and deduplication as the reconstruction.
            var ordered = pool
                .Where(s => s != null && s.Reference != null)
                .OrderBy(s => s.Station)
                .ThenByDescending(s => s.Depth)
                .ToList();
            ordered = DeduplicateAndPreferOutwardStationsV5(doc, ordered);

            // The filter produces a separate list, so the inserts below do not change ordered.
            var candidateStations = ordered.Where(s => s.Reference != null).ToList();
            if (candidateStations.Count < 2)
                candidateStations = ordered;

            // The restored ends are added only when no candidate already holds an equal reference,
            // which avoids duplicate references in the dimension chain.
            if (restoredStart != null && restoredStart.Reference != null && !candidateStations.Any(s => ReferencesEqual(s.Reference, restoredStart.Reference)))
                candidateStations.Insert(0, restoredStart);

            if (restoredEnd != null && restoredEnd.Reference != null && !candidateStations.Any(s => ReferencesEqual(s.Reference, restoredEnd.Reference)))
                candidateStations.Add(restoredEnd);

            // The candidates are re-sorted by station, so the Insert at index 0 does not by itself
            // fix the start's position.
            candidateStations = candidateStations.Where(s => s != null).OrderBy(s => s.Station).ToList();

            // With fewer than two candidates the stations and references from reconstruction are
            // kept, although the station values below are still overwritten.
            if (candidateStations.Count >= 2)
            {
                run.Stations = candidateStations;
                // The restored start and end references take priority over the first and last
                // sorted candidates.
                if (restoredStart != null && restoredStart.Reference != null)
                {
                    run.StartReference = restoredStart.Reference;
                }
                else
                {
                    run.StartReference = candidateStations[0].Reference;
                }

                if (restoredEnd != null && restoredEnd.Reference != null)
                {
                    run.EndReference = restoredEnd.Reference;
                }
                else
                {
                    run.EndReference = candidateStations[candidateStations.Count - 1].Reference;
                }
            }

            // The final extent is always the approved min and max; the reason text only records
            // which side of the reconstruction fell inside it.
            double finalMin = approvedMin;
            double finalMax = approvedMax;
            string restorationReason = string.Empty;
            bool restored = false;
            if (startShrunk)
            {
                restored = true;
                restorationReason += "reconstructedStart>approvedStart; ";
            }
            if (endShrunk)
            {
                restored = true;
                restorationReason += "reconstructedEnd<approvedEnd; ";
            }

            // The results are written back into the approved object as well, so later users of it
            // see the normalised stations and the references chosen here; the exterior interval
            // fields are not changed.
            run.StartStation = finalMin;
            run.EndStation = finalMax;
            approved.ApprovedStartStation = finalMin;
            approved.ApprovedEndStation = finalMax;
            approved.ApprovedStartReference = run.StartReference;
            approved.ApprovedEndReference = run.EndReference;

            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine("westExtentRestored=" + ((restored || shrunk) ? "yes" : "no"));
                diagnosticLog.AppendLine("restoredStartStationMm=" + FtToMmV5(finalMin).ToString());
                diagnosticLog.AppendLine("restoredEndStationMm=" + FtToMmV5(finalMax).ToString());
                // When neither end shrank, the log states that the approved extent was applied as
                // the authority.
                diagnosticLog.AppendLine("reason=" + (string.IsNullOrEmpty(restorationReason) ? "approved extent applied as authority" : restorationReason.Trim()));
                diagnosticLog.AppendLine("finalStartReferenceElementId=" + (run.StartReference != null ? run.StartReference.ElementId.GetValue().ToString() : ""));
                diagnosticLog.AppendLine("finalEndReferenceElementId=" + (run.EndReference != null ? run.EndReference.ElementId.GetValue().ToString() : ""));
            }
        }

        /// <summary>
        /// Converts each wall's faces into stations in the same way as the reconstruction loop and
        /// labels them approved-extent-provider. It applies no centerline, length or connectivity
        /// checks and appends the stations selected per wall into the caller's pool.
        /// </summary>
        private static void AppendFacadeStationsFromWallsV5(
            Document doc,
            ViewPlan plan,
            IList<Wall> walls,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<AutoFacadeStationV5> pool)
        {
            // A null wall list is allowed, since opening walls and the terminal wall list may be
            // absent, and it adds nothing.
            if (walls == null || pool == null)
                return;

            foreach (var wall in walls)
            {
                if (wall == null)
                    continue;

                var providerFaces = CollectVerticalStationFacesV5(doc, plan, wall, stationAxis);
                var fragmentStations = new List<AutoFacadeStationV5>();
                foreach (var pf in providerFaces)
                {
                    if (pf == null || pf.Reference == null || pf.Face == null)
                        continue;

                    double station;
                    XYZ point;
                    double ignoredOffset;
                    // As in reconstruction, the boundary-edge station is tried first, with the
                    // face's own station and origin as the fallback.
                    if (!TryGetVerticalBoundaryEdgeStationV5(pf.Face, pf.Transform, stationAxis, pf.Station, out station, out point, out ignoredOffset))
                    {
                        station = pf.Station;
                        point = FlattenV5(pf.Face.Origin);
                    }

                    var flatPoint = FlattenV5(point);
                    fragmentStations.Add(new AutoFacadeStationV5
                    {
                        SourceWall = wall,
                        Reference = pf.Reference,
                        Point = flatPoint,
                        Station = station,
                        Depth = flatPoint.DotProduct(outwardDirection),
                        Method = "approved-extent-provider"
                    });
                }

                var usableStations = SelectWallStationFacesV5(fragmentStations);
                // The selection result is null-checked before merging, so a wall with no usable
                // faces adds nothing.
                if (usableStations != null)
                {
                    pool.AddRange(usableStations);
                }
            }
        }

        /// <summary>
        /// A linear scan returns the station closest to targetStation by absolute distance; for
        /// stations 0, 4 and 7 with target 5 it returns 4. Entries without references are ignored,
        /// the first one found wins a tie, and the result is null when nothing qualifies.
        /// </summary>
        private static AutoFacadeStationV5 PickNearestFacadeStationV5(List<AutoFacadeStationV5> pool, double targetStation)
        {
            AutoFacadeStationV5 best = null;
            double bestDist = double.MaxValue;
            if (pool == null)
                return null;

            foreach (var s in pool)
            {
                if (s == null || s.Reference == null)
                    continue;

                double dist = Math.Abs(s.Station - targetStation);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = s;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns true only for a readable location curve that is not a Line, such as an Arc; a
        /// missing or unreadable curve returns false, so such walls are logged as non-straight
        /// instead.
        /// </summary>
        private static bool IsUnsupportedCurvedFacadeWallV5(Wall wall)
        {
            Curve curve;
            string curveType;
            if (!TryGetWallLocationCurveInfoV5(wall, out curve, out curveType))
                return false;

            return curve != null && !(curve is Line);
        }

        /// <summary>
        /// Reads a wall's location curve and a type label. The label is none when there is no wall
        /// or curve, error when reading throws, and otherwise Line, Arc or the curve's type name.
        /// It returns true only when a curve was actually read.
        /// </summary>
        private static bool TryGetWallLocationCurveInfoV5(Wall wall, out Curve curve, out string curveType)
        {
            curve = null;
            curveType = "none";
            if (wall == null)
                return false;

            try
            {
                var locationCurve = wall.Location as LocationCurve;
                if (locationCurve == null || locationCurve.Curve == null)
                    return false;

                curve = locationCurve.Curve;
                if (curve is Line)
                    curveType = "Line";
                else if (curve is Arc)
                    curveType = "Arc";
                else
                    curveType = curve.GetType().Name;

                return true;
            }
            catch
            {
                curve = null;
                curveType = "error";
                return false;
            }
        }

        #endregion
    }
}
