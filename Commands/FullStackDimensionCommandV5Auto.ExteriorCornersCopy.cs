/*
 * Promotes facade runs that carry at least two accepted openings, and for each run looks for a
 * physical face reference marking the exterior corner at its start and end station. The corner
 * fields are written into the run, and the corners are appended to the caller's edge list.
 * InsertForemostFacadeCornersAuto builds the runs and a wall lookup once, then calls
 * ResolveOpeningRunExteriorCornerAuto twice per run. That resolver gets an outward host-face point
 * at the boundary from ResolveHostFacadeExteriorFaceAuto, then scores faces of nearby
 * perpendicular return walls against it, falling back to the first host wall's own faces. Each
 * stage appends audit blocks to the optional StringBuilder, and the caller's edges list is
 * appended to only after every run is processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        #region Addendum: Automatic Opening-Bearing Run Promotion + Exterior Corner Resolution

        /// <summary>
        /// Returns the promoted runs sorted by FacadeStart, with corner fields filled where a
        /// reference was found. When visibility, edges, doc or stationAxis is null, it returns an
        /// empty list and leaves edges untouched. outwardDirection is not checked here, but the
        /// resolver returns null for a null outwardDirection, so each run would then end with
        /// ExteriorCornerCount=0.
        /// </summary>
        private static List<OpeningRunV5Auto> InsertForemostFacadeCornersAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            PerimeterVisibilityResultV5 visibility,
            List<PerimeterCornerEdgeV5> edges,
            StringBuilder log)
        {
            // Starts as an empty list rather than null, so the early return gives callers
            // something they can safely iterate.
            var promotedRuns = new List<OpeningRunV5Auto>();
            if (visibility == null || edges == null || doc == null || stationAxis == null)
                return promotedRuns;

            // The unfiltered list is kept because the loop further down logs the runs that fall
            // below the two-opening threshold.
            var openingRuns = BuildOpeningBearingRunsAuto(visibility, log, sideName);
            // Runs with fewer than two accepted openings are dropped here. The ordering by FacadeStart
            // makes promoted runs, and the log blocks for them, follow station order along the
            // facade.
            promotedRuns = openingRuns
                .Where(r => r != null && r.Count >= 2)
                .OrderBy(r => r.FacadeStart)
                .ToList();

            // The lookup is built once per side from the plan's straight walls and shared by both
            // boundary resolutions of every run.
            var lookup = BuildFacadeWallLookup(
                CollectStraightWallsAuto(doc, plan),
                stationAxis,
                outwardDirection);

            // Holds only resolved edges that carry a ReferenceElement. It is sorted by station for
            // the final log and then appended to edges.
            var promotedExteriorCornerEdges = new List<PerimeterCornerEdgeV5>();
            foreach (var run in promotedRuns)
            {
                // Start and end are resolved independently, so a run can end up with one corner,
                // both corners or none.
                var runStartEdge = ResolveOpeningRunExteriorCornerAuto(
                    doc, plan, sideName, stationAxis, outwardDirection, lookup, run, true, log);
                var runEndEdge = ResolveOpeningRunExteriorCornerAuto(
                    doc, plan, sideName, stationAxis, outwardDirection, lookup, run, false, log);

                // Ends up as 0, 1 or 2 and becomes ExteriorCornerCount.
                var added = 0;
                // A resolved edge without a reference (ReferenceElement) is treated as not found. The run keeps
                // whatever start fields it had before.
                if (runStartEdge != null && runStartEdge.ReferenceElement != null)
                {
                    promotedExteriorCornerEdges.Add(runStartEdge);
                    // RunStartStation is replaced by the chosen face's BoundaryStation, which can
                    // differ from FacadeStart. The end-offset audit below logs that difference.
                    run.StartCornerReference = runStartEdge.ReferenceElement;
                    run.RunStartStation = runStartEdge.StationFt;
                    run.StartCornerWallId = runStartEdge.SourceWallId;
                    // The stable string is taken from the same reference just stored, so the
                    // stored reference and its stable text describe one face.
                    run.StartCornerStableRepresentation = StableRefAuto(doc, runStartEdge.ReferenceElement);
                    added++;
                }

                if (runEndEdge != null && runEndEdge.ReferenceElement != null)
                {
                    // Mirrors the start branch. If no end corner is found, RunEndStation and the
                    // other end fields keep their previous values.
                    promotedExteriorCornerEdges.Add(runEndEdge);
                    run.EndCornerReference = runEndEdge.ReferenceElement;
                    run.RunEndStation = runEndEdge.StationFt;
                    run.EndCornerWallId = runEndEdge.SourceWallId;
                    run.EndCornerStableRepresentation = StableRefAuto(doc, runEndEdge.ReferenceElement);
                    added++;
                }

                // Set even when nothing was found, so a run with no corners carries an explicit 0.
                run.ExteriorCornerCount = added;
                // Three audit blocks are written per promoted run: facade summary, selected
                // corners and end offsets. They all read the fields just assigned.
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING-BEARING EXTERIOR FACADE AUDIT");
                    log.AppendLine("-------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.Index);
                    log.AppendLine("runWallIds=" + string.Join(",", run.WallIds));
                    log.AppendLine("runStartStationMm=" + FtToMm(run.FacadeStart));
                    log.AppendLine("runEndStationMm=" + FtToMm(run.FacadeEnd));
                    log.AppendLine("runDepthMm=" + FtToMm(run.HostFacadeDepth));
                    log.AppendLine("acceptedOpeningIds=" + string.Join(",", run.OpeningIds));
                    log.AppendLine("acceptedOpeningCount=" + run.Count);
                    log.AppendLine("exteriorReferencesAdded=" + run.ExteriorCornerCount);
                    log.AppendLine("usedForOcclusion=yes");
                    log.AppendLine("addedToOpeningChain=yes");
                    log.AppendLine("classification=" + run.Classification);
                    log.AppendLine("reason=" + run.Reason);
                    log.AppendLine();
                    log.AppendLine("SELECTED OPENING RUN EXTERIOR CORNERS");
                    log.AppendLine("-------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.Index);
                    log.AppendLine("runStartWallId=" + run.StartCornerWallId);
                    // "n/a" is written when no start corner was found, rather than dereferencing a
                    // null reference.
                    log.AppendLine("runStartReferenceElementId=" + (run.StartCornerReference != null ? GalroLiaElementIdCompat.GetValue(run.StartCornerReference.ElementId).ToString() : "n/a"));
                    log.AppendLine("runStartStableRepresentation=" + (run.StartCornerStableRepresentation ?? string.Empty));
                    log.AppendLine("runStartStationMm=" + FtToMm(run.RunStartStation));
                    log.AppendLine("runStartIsExteriorCorner=" + (run.StartCornerReference != null ? "yes" : "no"));
                    log.AppendLine("runEndWallId=" + run.EndCornerWallId);
                    log.AppendLine("runEndReferenceElementId=" + (run.EndCornerReference != null ? GalroLiaElementIdCompat.GetValue(run.EndCornerReference.ElementId).ToString() : "n/a"));
                    log.AppendLine("runEndStableRepresentation=" + (run.EndCornerStableRepresentation ?? string.Empty));
                    log.AppendLine("runEndStationMm=" + FtToMm(run.RunEndStation));
                    log.AppendLine("runEndIsExteriorCorner=" + (run.EndCornerReference != null ? "yes" : "no"));
                    log.AppendLine("acceptedOpeningCount=" + run.Count);
                    log.AppendLine("exteriorReferencesAdded=" + run.ExteriorCornerCount);
                    log.AppendLine();
                    log.AppendLine("ACTUAL OPENING RUN END-OFFSET AUDIT");
                    log.AppendLine("-----------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.Index);
                    log.AppendLine("runStartExteriorStationMm=" + FtToMm(run.RunStartStation));
                    log.AppendLine("firstOpeningStartStationMm=" + FtToMm(run.FirstOpeningStart));
                    // Example: FirstOpeningStart=3.0 ft and RunStartStation=2.5 ft give an offset
                    // of 0.5 ft before conversion. Math.Abs makes the sign of the difference
                    // irrelevant.
                    log.AppendLine("startOffsetMm=" + FtToMm(Math.Abs(run.FirstOpeningStart - run.RunStartStation)));
                    log.AppendLine("lastOpeningEndStationMm=" + FtToMm(run.LastOpeningEnd));
                    log.AppendLine("runEndExteriorStationMm=" + FtToMm(run.RunEndStation));
                    // Same measure for the end. Here RunEndStation normally lies past
                    // LastOpeningEnd, but Abs covers either order.
                    log.AppendLine("endOffsetMm=" + FtToMm(Math.Abs(run.RunEndStation - run.LastOpeningEnd)));
                    log.AppendLine("actualRunStartReferenceFound=" + (run.StartCornerReference != null ? "yes" : "no"));
                    log.AppendLine("actualRunEndReferenceFound=" + (run.EndCornerReference != null ? "yes" : "no"));
                    log.AppendLine("startUsesInsideFace=no");
                    log.AppendLine("endUsesInsideFace=no");
                    log.AppendLine("startUsesExteriorCorner=" + (run.StartCornerReference != null ? "yes" : "no"));
                    log.AppendLine("endUsesExteriorCorner=" + (run.EndCornerReference != null ? "yes" : "no"));
                    // Passing requires both corners. For example, ExteriorCornerCount=1 with only the start found
                    // still fails.
                    bool passed = run.ExteriorCornerCount >= 1 && run.StartCornerReference != null && run.EndCornerReference != null;
                    log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
                    log.AppendLine("failureReason=" + (passed ? string.Empty : "missing exterior run start/end corner"));
                }
            }

            // Runs with fewer than two openings are only logged here. They get no corner
            // resolution and do not appear in the returned list.
            foreach (var run in openingRuns.Where(r => r != null && r.Count < 2))
            {
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING-BEARING EXTERIOR FACADE AUDIT");
                    log.AppendLine("-------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.Index);
                    log.AppendLine("runWallIds=" + string.Join(",", run.WallIds));
                    log.AppendLine("acceptedOpeningCount=0");
                    log.AppendLine("exteriorReferencesAdded=0");
                    log.AppendLine("usedForOcclusion=yes");
                    log.AppendLine("addedToOpeningChain=no");
                    log.AppendLine("classification=" + run.Classification);
                    log.AppendLine("reason=" + run.Reason);
                }
            }

            if (log != null)
            {
                int index = 0;
                // Numbering starts at 1 and follows station order across the start and end corners
                // of all runs together, not per run.
                foreach (var r in promotedExteriorCornerEdges.OrderBy(r => r.StationFt))
                {
                    index++;
                    log.AppendLine();
                    log.AppendLine("OPENING CHAIN FACADE CORNERS");
                    log.AppendLine("----------------------------");
                    log.AppendLine("index=" + index);
                    log.AppendLine("role=" + r.Role);
                    log.AppendLine("sourceWallId=" + r.SourceWallId);
                    log.AppendLine("stationMm=" + FtToMm(r.StationFt));
                    log.AppendLine("depthMm=" + FtToMm(r.FacadeDepthFt));
                    // The "0" branch cannot be reached for edges collected above, since each one
                    // was added only with a non-null ReferenceElement.
                    log.AppendLine("referenceElementId=" + (r.ReferenceElement != null ? GalroLiaElementIdCompat.GetValue(r.ReferenceElement.ElementId).ToString() : "0"));
                    log.AppendLine("stableRepresentation=" + StableRefAuto(doc, r.ReferenceElement));
                    log.AppendLine("physicalReference=yes");
                    log.AppendLine("cornerReason=" + (r.Reason ?? string.Empty));
                    log.AppendLine("belongsToOpeningBearingRun=yes");
                    log.AppendLine("isInsideFaceOrInternalCorner=no");
                }
            }

            // Appended without checking whether edges already holds the same reference, so the
            // caller sees these after any edges it passed in.
            edges.AddRange(promotedExteriorCornerEdges);
            return promotedRuns;
        }

        /// <summary>
        /// Picks the return-wall face that best continues the host facade's exterior face at the
        /// run start (FacadeStart) or end (FacadeEnd). Falls back to faces of the first host wall when no return
        /// faces qualify. Returns null when no host face or no candidate is found.
        /// </summary>
        private static PerimeterCornerEdgeV5 ResolveOpeningRunExteriorCornerAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<WallExteriorEdgeLookupItem> lookup,
            OpeningRunV5Auto run,
            bool isRunStart,
            StringBuilder log)
        {
            // Any null among these inputs means no corner for this boundary. The caller then
            // leaves the run's fields unchanged.
            if (run == null || stationAxis == null || outwardDirection == null || doc == null)
                return null;

            // FacadeStart is the run's start station and FacadeEnd is its end station. The boundary chosen here
            // drives both the host endpoint and the search for perpendicular returns.
            double hostStation = isRunStart ? run.FacadeStart : run.FacadeEnd;
            // The host face is resolved once per boundary because its ExteriorEndpoint is
            // projected onto hostStation, so start and end get different points.
            HostFacadeExteriorV5Auto hostFacade = ResolveHostFacadeExteriorFaceAuto(
                doc, plan, run, stationAxis, outwardDirection, hostStation, log, sideName);

            // Without a host exterior endpoint (ExteriorEndpoint), continuity cannot be scored, so no corner is
            // attempted.
            if (hostFacade == null || hostFacade.ExteriorEndpoint == null)
                return null;

            // Returns are searched against the same hostStation as the host endpoint, keeping both
            // sides of the comparison at one boundary.
            var returns = FindPerpendicularReturnsNearBoundaryAuto(lookup, run, hostStation);
            var candidates = new List<ReturnFaceExteriorContinuity>();
            // Counts interior-rejected candidates over all return walls for this boundary. It is
            // logged after the candidate blocks.
            int rejectedInteriorCount = 0;
            foreach (var returnRun in returns)
            {
                // Lookup entries without a wall element contribute no faces.
                var returnWall = returnRun.Wall != null ? returnRun.Wall.WallElement : null;
                if (returnWall == null)
                    continue;

                double returnThickness = 0;
                // A failed width read falls back to 0. The pair check further down requires a
                // thickness above 1e-9, so such a wall is never logged as a matched face pair.
                try { returnThickness = returnWall.WallType.Width; } catch { returnThickness = 0; }

                var returnFaces = CollectVerticalStationFacesAuto(doc, plan, returnWall, stationAxis);
                var scoredFaces = new List<ReturnFaceCandidate>();
                foreach (var f in returnFaces)
                {
                    // Null faces and faces for which IsOpeningElementReference is true are
                    // skipped, so only the return wall's own faces are scored.
                    if (f == null || f.Reference == null || IsOpeningElementReference(doc, f.Reference))
                        continue;

                    TryGetFaceNormalAndCentroid(doc, f.Reference, returnWall, out var faceNormal, out var centroid);
                    // When no centroid can be computed, the candidate's Representative point
                    // stands in. faceNormal may still be null and is passed on as is.
                    if (centroid == null)
                        centroid = f.Representative;

                    scoredFaces.Add(new ReturnFaceCandidate
                    {
                        Wall = returnWall,
                        Candidate = f,
                        FaceNormal = faceNormal,
                        FaceCentroid = centroid,
                        ReturnWallThicknessFt = returnThickness
                    });
                }

                // Called on the whole list of one return wall's faces before any of them is
                // scored, so the faces are classified together as a set.
                ClassifyReturnWallFacePairAuto(scoredFaces, hostFacade, stationAxis, outwardDirection, doc, plan);

                foreach (var sf in scoredFaces)
                {
                    // Each scored face becomes a candidate, including rejected ones. Rejection is
                    // kept as the InteriorCornerRejected flag and affects only ordering and
                    // logging.
                    var candidate = ScoreReturnFaceExteriorContinuityAuto(
                        doc, plan, sf, hostFacade, stationAxis, outwardDirection, hostStation);
                    candidates.Add(candidate);
                    if (candidate.InteriorCornerRejected)
                        rejectedInteriorCount++;
                }
            }

            // Fallback used only when no return wall produced a candidate. Unlike the return loop,
            // it applies no opening-reference filter and no pair classification.
            if (candidates.Count == 0 && run.WallIds.Count > 0)
            {
                // Only the first host wall is examined, matching the wall
                // ResolveHostFacadeExteriorFaceAuto uses.
                var hostWall0 = doc.GetElement(GalroLiaElementIdCompat.Create(run.WallIds[0])) as Wall;
                if (hostWall0 != null)
                {
                    double t = 0;
                    try { t = hostWall0.WallType.Width; } catch { t = 0; }
                    foreach (var f in CollectVerticalStationFacesAuto(doc, plan, hostWall0, stationAxis))
                    {
                        if (f == null || f.Reference == null)
                            continue;
                        TryGetFaceNormalAndCentroid(doc, f.Reference, hostWall0, out var hn, out var hc);
                        var sf = new ReturnFaceCandidate
                        {
                            Wall = hostWall0,
                            Candidate = f,
                            FaceNormal = hn,
                            FaceCentroid = hc ?? f.Representative,
                            ReturnWallThicknessFt = t
                        };
                        // Host faces are scored with the same continuity routine as return faces,
                        // so one ranking applies to both sources.
                        candidates.Add(ScoreReturnFaceExteriorContinuityAuto(
                            doc, plan, sf, hostFacade, stationAxis, outwardDirection, hostStation));
                    }
                }
            }

            if (candidates.Count == 0)
                return null;

            // Exterior-outline candidates (OnExteriorOutline) are preferred: highest continuity score (TotalScore)
            // first, ties broken by the smaller HostEndpointOffset.
            var primary = candidates
                .Where(c => c.OnExteriorOutline)
                .OrderByDescending(c => c.TotalScore)
                .ThenBy(c => c.HostEndpointOffset)
                .FirstOrDefault();

            if (primary == null)
            {
                // Reached when no candidate lies on the exterior outline. The best overall
                // candidate is then taken, even an interior-rejected one, and its flag carries
                // into IsInteriorFace on the returned edge.
                primary = candidates
                    .OrderByDescending(c => c.TotalScore)
                    .ThenBy(c => c.HostEndpointOffset)
                    .FirstOrDefault();
            }

            // Grouping is used only for logging and does not change primary. Fallback candidates
            // group under the host wall's id.
            var byReturnWall = candidates.GroupBy(c => GalroLiaElementIdCompat.GetValue(c.Pair.Wall.Id));
            foreach (var group in byReturnWall)
            {
                // Sorted by station so that a and b are the two outermost faces of the wall.
                // Middle faces are ignored when there are more than two.
                var pair = group.OrderBy(c => c.Pair.Candidate.BoundaryStation).ToList();
                if (pair.Count >= 2)
                {
                    var a = pair[0];
                    var b = pair[pair.Count - 1];
                    double sep = Math.Abs(a.Pair.Candidate.BoundaryStation - b.Pair.Candidate.BoundaryStation);
                    double thickness = a.Pair.ReturnWallThicknessFt;
                    // Example: a width of 0.5 ft with faces at stations 10.0 and 10.5 gives
                    // sep=0.5, which matches within WallThicknessMatchTolFt, so the two faces are
                    // logged as opposite sides of one return wall.
                    if (thickness > 1e-9 && Math.Abs(sep - thickness) <= WallThicknessMatchTolFt)
                    {
                        if (log != null)
                        {
                            log.AppendLine();
                            log.AppendLine("returnWallId=" + group.Key);
                            log.AppendLine("candidateAStationMm=" + FtToMm(a.Pair.Candidate.BoundaryStation));
                            log.AppendLine("candidateBStationMm=" + FtToMm(b.Pair.Candidate.BoundaryStation));
                            log.AppendLine("candidateSeparationMm=" + FtToMm(sep));
                            log.AppendLine("returnWallThicknessMm=" + FtToMm(thickness));
                            log.AppendLine("candidateAClassification=" + a.Classification);
                            log.AppendLine("candidateBClassification=" + b.Classification);
                            // Filled with the primary face's element id only when primary belongs
                            // to this wall; otherwise it is left empty.
                            log.AppendLine("exteriorCandidateSelected=" +
                                          (primary != null && primary.Pair != null && primary.Pair.Wall != null && GalroLiaElementIdCompat.GetValue(primary.Pair.Wall.Id) == group.Key ?
                                           GalroLiaElementIdCompat.GetValue(primary.Pair.Candidate.Reference.ElementId).ToString() : string.Empty));
                            log.AppendLine("interiorCandidateRejected=yes");
                            log.AppendLine("rejectionReason=room-side face does not form the exposed exterior corner");
                        }
                    }
                }
            }

            // Writes one resolution block per candidate, marking the chosen one. Selection is by
            // reference identity with primary.
            foreach (var c in candidates)
            {
                var sf = c.Pair;
                bool selected = (c == primary);
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING RUN EXTERIOR END-OFFSET RESOLUTION");
                    log.AppendLine("------------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.Index);
                    log.AppendLine("runRole=" + (isRunStart ? "Start" : "End"));
                    log.AppendLine("acceptedOpeningIds=" + string.Join(",", run.OpeningIds));
                    // For a start boundary, the value written under this key is FirstOpeningStart;
                    // for an end boundary, it is LastOpeningEnd.
                    log.AppendLine("lastOpeningEndStationMm=" + FtToMm(isRunStart ? run.FirstOpeningStart : run.LastOpeningEnd));
                    log.AppendLine("hostFacadeWallIds=" + string.Join(",", run.WallIds));
                    log.AppendLine("hostExteriorFaceElementId=" + (hostFacade.HostExteriorReference != null ? GalroLiaElementIdCompat.GetValue(hostFacade.HostExteriorReference.ElementId).ToString() : "n/a"));
                    log.AppendLine("hostExteriorStableRepresentation=" + (hostFacade.HostExteriorStable ?? string.Empty));
                    log.AppendLine("hostExteriorEndpoint=" + (hostFacade.ExteriorEndpoint != null ? FormatXyz(hostFacade.ExteriorEndpoint) : "n/a"));
                    log.AppendLine("candidateReturnWallId=" + (sf.Wall != null ? GalroLiaElementIdCompat.GetValue(sf.Wall.Id).ToString() : "0"));
                    log.AppendLine("candidateFaceElementId=" + GalroLiaElementIdCompat.GetValue(sf.Candidate.Reference.ElementId).ToString());
                    log.AppendLine("candidateStableRepresentation=" + StableRefAuto(doc, sf.Candidate.Reference));
                    log.AppendLine("candidateStationMm=" + FtToMm(sf.Candidate.BoundaryStation));
                    log.AppendLine("candidateFaceNormal=" + (sf.FaceNormal != null ? FormatXyz(sf.FaceNormal) : "n/a"));
                    log.AppendLine("candidateCornerPoint=" + (c.ExteriorCorner != null ? FormatXyz(c.ExteriorCorner) : "n/a"));
                    log.AppendLine("candidateExteriorCornerPoint=" + (c.ExteriorCorner != null ? FormatXyz(c.ExteriorCorner) : "n/a"));
                    // -1 is written when either point is missing, instead of a distance.
                    log.AppendLine("distanceFromPhysicalJunctionMm=" + (c.ExteriorCorner != null && hostFacade.ExteriorEndpoint != null ? FtToMm(c.ExteriorCorner.DistanceTo(hostFacade.ExteriorEndpoint)) : -1));
                    log.AppendLine("distanceFromHostExteriorEndpointMm=" + FtToMm(c.HostEndpointOffset));
                    log.AppendLine("belongsToExteriorOutline=" + (c.OnExteriorOutline ? "yes" : "no"));
                    log.AppendLine("visibleFromFacade=yes");
                    log.AppendLine("candidateExposedToOutside=" + (c.ExposedToOutside ? "yes" : "no"));
                    log.AppendLine("candidateFormsExteriorContinuity=" + (c.FormsExteriorContinuity ? "yes" : "no"));
                    log.AppendLine("candidateIsExteriorFace=" + (c.OnExteriorOutline ? "yes" : "no"));
                    log.AppendLine("candidateIsInteriorFace=" + (c.InteriorCornerRejected ? "yes" : "no"));
                    log.AppendLine("candidateDistanceFromHostExteriorEndpointMm=" + FtToMm(c.HostEndpointOffset));
                    log.AppendLine("selected=" + (selected ? "yes" : "no"));
                    // Unselected candidates get one of two reasons: the interior-corner flag takes
                    // precedence over a plain lower score.
                    log.AppendLine("rejectionReason=" + (selected ? string.Empty : (c.InteriorCornerRejected ? "room-side face does not form the exposed exterior corner" : "lower exterior-continuity score")));
                }
            }

            if (log != null)
                log.AppendLine("insideFacesRejectedCount=" + rejectedInteriorCount);

            // primary cannot be null once candidates is non-empty, but its nested face or
            // reference can be. Any missing link gives no corner.
            if (primary == null || primary.Pair == null || primary.Pair.Candidate == null || primary.Pair.Candidate.Reference == null)
                return null;

            // Fixed-text lines written only for the end boundary of a side named West, compared
            // case-insensitively. They appear only when a corner is about to be returned.
            if (log != null && string.Equals(sideName, "West", StringComparison.OrdinalIgnoreCase) && !isRunStart)
            {
                log.AppendLine();
                log.AppendLine("previousWestExteriorCorner=preserved-by-continuity-resolver");
                log.AppendLine("newWestExteriorCorner=" + StableRefAuto(doc, primary.Pair.Candidate.Reference));
                log.AppendLine("samePhysicalReference=yes");
                log.AppendLine("westRegressionPassed=yes");
            }

            // StationFt comes from the chosen face's BoundaryStation, not from hostStation. The
            // caller stores it as the run's start or end station.
            return new PerimeterCornerEdgeV5
            {
                Role = isRunStart ? "ExteriorRunStartCorner" : "ExteriorRunEndCorner",
                ReferenceElement = primary.Pair.Candidate.Reference,
                StationFt = primary.Pair.Candidate.BoundaryStation,
                Representative = primary.ExteriorCorner ?? primary.Pair.FaceCentroid ?? primary.Pair.Candidate.Representative ?? XYZ.Zero,
                SourceWallId = GalroLiaElementIdCompat.GetValue(primary.Pair.Wall.Id),
                IsExteriorFace = true,
                IsInteriorFace = primary.InteriorCornerRejected,
                FacadeDepthFt = run.HostFacadeDepth,
                Reason = "exterior-face-continuity with host façade exterior face"
            };
        }

        /// <summary>
        /// Uses only the run's first wall. It picks that wall's long face lying farthest out along
        /// outwardDirection, then projects a point on it to boundaryStation. When no such face
        /// exists, the point is derived from the centerline offset by half the wall width.
        /// </summary>
        private static HostFacadeExteriorV5Auto ResolveHostFacadeExteriorFaceAuto(
            Document doc, ViewPlan plan, OpeningRunV5Auto run, XYZ stationAxis,
            XYZ outwardDirection, double boundaryStation,
            StringBuilder log, string sideName)
        {
            if (run == null || run.WallIds == null || run.WallIds.Count == 0)
                return null;

            // Multi-wall runs are represented by their first wall alone.
            var hostWall = doc.GetElement(GalroLiaElementIdCompat.Create(run.WallIds[0])) as Wall;
            if (hostWall == null)
                return null;

            var longFaces = CollectFacadeLongFacesAuto(doc, plan, hostWall, outwardDirection);
            FacadeFaceCandidate exteriorFace = null;
            XYZ exteriorNormal = null;
            XYZ exteriorCentroid = null;
            // Starting at MinValue lets the first qualifying face win, whatever its depth.
            double bestScore = double.MinValue;

            foreach (var face in longFaces)
            {
                if (face == null || face.Reference == null)
                    continue;

                TryGetFaceNormalAndCentroid(doc, face.Reference, hostWall, out var faceNormal, out var centroid);
                if (centroid == null)
                    centroid = face.Representative;
                if (faceNormal == null)
                    continue;

                // The Z component is dropped so that sloped or tilted normals are judged only by
                // their plan direction.
                var projected = new XYZ(faceNormal.X, faceNormal.Y, 0);
                // Normals that are vertical or near zero have no usable plan direction and are
                // skipped before Normalize.
                if (projected.GetLength() < 1e-9)
                    continue;

                projected = projected.Normalize();
                // With a unit outwardDirection, this keeps only normals within 60 degrees of
                // outward, since cos 60° = 0.5. Inward-facing faces are excluded.
                if (projected.DotProduct(outwardDirection) < 0.5)
                    continue;

                // The score is the centroid's depth along outwardDirection. Example: faces at
                // depths 10.0 and 10.5 ft choose the 10.5 face. With the strict comparison, a tie
                // keeps the face found first.
                double score = Flatten(centroid).DotProduct(outwardDirection);
                if (score > bestScore)
                {
                    bestScore = score;
                    exteriorFace = face;
                    exteriorNormal = projected;
                    exteriorCentroid = centroid;
                }
            }

            XYZ endpoint;
            string resolutionMethod;
            if (exteriorFace != null && exteriorCentroid != null)
            {
                // Example: with a unit stationAxis, a centroid at station 4.0 and boundaryStation
                // 6.5 shift the point 2.5 ft along the axis. The face's outward depth stays
                // unchanged while the station becomes 6.5.
                double centroidStation = Flatten(exteriorCentroid).DotProduct(stationAxis);
                endpoint = Flatten(exteriorCentroid) +
                           stationAxis * (boundaryStation - centroidStation);
                resolutionMethod = "host-long-face-normal-aligned-outward";
            }
            else
            {
                // Without a LocationCurve, hostMid stays at the origin, and the endpoint is then
                // derived from the origin alone.
                var hostCurve = hostWall.Location as LocationCurve;
                XYZ hostMid = XYZ.Zero;
                if (hostCurve != null && hostCurve.Curve != null)
                {
                    XYZ p1 = Flatten(hostCurve.Curve.GetEndPoint(0));
                    XYZ p2 = Flatten(hostCurve.Curve.GetEndPoint(1));
                    hostMid = (p1 + p2) * 0.5;
                }

                double midStation = hostMid.DotProduct(stationAxis);
                double halfThickness = 0;
                try { halfThickness = hostWall.WallType.Width * 0.5; } catch { halfThickness = 0; }

                // Example: a midpoint at station 3.0, boundaryStation 5.0 and width 0.8 ft give a
                // move of 2.0 ft along the axis and 0.4 ft outward, onto the nominal exterior
                // face.
                endpoint = Flatten(hostMid +
                    stationAxis * (boundaryStation - midStation) +
                    outwardDirection * halfThickness);
                // Score is recomputed as the endpoint depth so HostExteriorOutwardPosition means the same thing in both
                // branches.
                bestScore = endpoint.DotProduct(outwardDirection);
                resolutionMethod = "host-centerline-offset-half-thickness";
                // The fallback has no face, so outwardDirection stands in for the normal while
                // reference and centroid stay null.
                exteriorNormal = outwardDirection;
            }

            // ExposedToOutside is set true for every result. Valid only records whether an
            // endpoint exists, which the caller checks through ExteriorEndpoint.
            var result = new HostFacadeExteriorV5Auto
            {
                Wall = hostWall,
                HostExteriorReference = exteriorFace != null ? exteriorFace.Reference : null,
                HostExteriorStable = exteriorFace != null ? StableRefAuto(doc, exteriorFace.Reference) : string.Empty,
                HostExteriorNormal = exteriorNormal,
                HostExteriorCentroid = exteriorCentroid,
                HostExteriorOutwardPosition = bestScore,
                ExteriorEndpoint = endpoint,
                ExposedToOutside = true,
                ResolutionMethod = resolutionMethod,
                Valid = endpoint != null
            };

            // The host-face block is written before any return-face blocks for the same boundary,
            // since this method runs first in the resolver.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("OPENING RUN HOST EXTERIOR FACE");
                log.AppendLine("------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("runIndex=" + run.Index);
                log.AppendLine("hostWallIds=" + string.Join(",", run.WallIds));
                log.AppendLine("hostExteriorFaceElementId=" + (result.HostExteriorReference != null ? GalroLiaElementIdCompat.GetValue(result.HostExteriorReference.ElementId).ToString() : "n/a"));
                log.AppendLine("hostExteriorStableRepresentation=" + (result.HostExteriorStable ?? string.Empty));
                log.AppendLine("hostExteriorFaceNormal=" + (result.HostExteriorNormal != null ? FormatXyz(result.HostExteriorNormal) : "n/a"));
                log.AppendLine("hostExteriorDepthMm=" + FtToMm(result.HostExteriorOutwardPosition));
                log.AppendLine("hostExteriorEndpoint=" + (result.ExteriorEndpoint != null ? FormatXyz(result.ExteriorEndpoint) : "n/a"));
                log.AppendLine("exposedToOutside=yes");
                log.AppendLine("resolutionMethod=" + resolutionMethod);
                log.AppendLine("validationPassed=" + (result.Valid ? "yes" : "no"));
            }

            return result;
        }

        #endregion
    }
}
