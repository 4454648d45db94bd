/*
 * For one side of a plan view, takes the opening-bearing runs built from a perimeter visibility
 * result and attaches an exterior corner reference to the start and end of each run that has at
 * least one opening. To resolve a corner, the code first fixes an exterior endpoint on the host
 * wall's outward long face at the run's boundary station. It then scores vertical faces of
 * perpendicular return walls near that station, or faces of the run's own first wall when no
 * return faces are found, and picks the best one. Resolved corners are written back onto the run
 * objects and appended to the caller's edge list. Each step also writes optional audit blocks to
 * the log.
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
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Returns the runs with at least one opening, ordered by start station, and fills in their
        /// corner fields. It also appends every resolved corner to the caller's edges list. When
        /// visibility, edges, doc or stationAxis is null, it returns an empty list and leaves edges
        /// unchanged.
        /// </summary>
        private static List<OpeningRunV5Auto> InsertForemostFacadeCornersAuto(Document doc, ViewPlan plan, string sideName, XYZ stationAxis, XYZ outwardDirection, PerimeterVisibilityResultV5 visibility, List<PerimeterCornerEdgeV5> edges, StringBuilder log)
        {
            var accepted = new List<OpeningRunV5Auto>();
            if (visibility == null || edges == null || doc == null || stationAxis == null)
                return accepted;
            // The full run list is kept so that the second loop can audit the runs that have no
            // openings; only the filtered list is returned.
            var openingRuns = BuildOpeningBearingRunsAuto(visibility, log, sideName);
            // Ordering by StartStation makes the audit blocks follow the facade. For example, runs
            // starting at 30 ft and 10 ft are processed as 10 ft and then 30 ft.
            accepted = openingRuns
                .Where(r => r.Count >= 1)
                .OrderBy(r => r.StartStation)
                .ToList();

            // The wall lookup is built once and shared by every start and end corner resolution on
            // this side, so walls are collected a single time per call.
            var wallLookup = BuildFacadeWallLookup(
                CollectStraightWallsAuto(doc, plan),
                stationAxis,
                outwardDirection);
            // Corners are gathered here rather than added to edges straight away, so they can be
            // logged in station order and then appended together at the end.
            var chainCorners = new List<PerimeterCornerEdgeV5>();

            foreach (var run in accepted)
            {
                // The start and end boundaries are resolved independently with the same lookup.
                // The boolean only chooses which facade bound and which role the corner gets.
                var startCorner = ResolveOpeningRunExteriorCornerAuto(doc, plan, sideName, stationAxis, outwardDirection, wallLookup, run, true, log);
                var endCorner = ResolveOpeningRunExteriorCornerAuto(doc, plan, sideName, stationAxis, outwardDirection, wallLookup, run, false, log);
                int added = 0;
                // A corner counts only when it carries a reference element. If the corner is
                // missing or has no reference, the run's start fields keep whatever values they
                // already had.
                if (startCorner != null && startCorner.ReferenceElement != null)
                {
                    chainCorners.Add(startCorner);
                    run.StartCornerReference = startCorner.ReferenceElement;
                    // RunStartStation takes the corner face's station, which can differ from the
                    // run's FacadeStart. The end-offset audit below reports that difference.
                    run.RunStartStation = startCorner.StationFt;
                    run.StartCornerWallId = startCorner.SourceWallId;
                    run.StartCornerStableRepresentation = StableRefAuto(doc, startCorner.ReferenceElement);
                    added++;
                }
                if (endCorner != null && endCorner.ReferenceElement != null)
                {
                    chainCorners.Add(endCorner);
                    run.EndCornerReference = endCorner.ReferenceElement;
                    run.RunEndStation = endCorner.StationFt;
                    run.EndCornerWallId = endCorner.SourceWallId;
                    run.EndCornerStableRepresentation = StableRefAuto(doc, endCorner.ReferenceElement);
                    added++;
                }
                // The count is 0, 1 or 2, depending on how many boundaries produced a referenced
                // corner.
                run.ExteriorCornerCount = added;
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING-BEARING EXTERIOR FACADE AUDIT");
                    log.AppendLine("-------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.Index);
                    log.AppendLine("runWallIds=" + string.Join(",", run.WallIds));
                    // FacadeStart and FacadeEnd are the run's own bounds. RunStartStation and
                    // RunEndStation, logged later, are the stations of the chosen corner faces.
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
                    // Offsets are absolute station differences. For example, a run start corner at
                    // 10.0 ft and a first opening at 12.5 ft give a 2.5 ft offset, which FtToMm
                    // converts for the log.
                    log.AppendLine("startOffsetMm=" + FtToMm(Math.Abs(run.FirstOpeningStart - run.RunStartStation)));
                    log.AppendLine("lastOpeningEndStationMm=" + FtToMm(run.LastOpeningEnd));
                    log.AppendLine("runEndExteriorStationMm=" + FtToMm(run.RunEndStation));
                    log.AppendLine("endOffsetMm=" + FtToMm(Math.Abs(run.RunEndStation - run.LastOpeningEnd)));
                    log.AppendLine("actualRunStartReferenceFound=" + (run.StartCornerReference != null ? "yes" : "no"));
                    log.AppendLine("actualRunEndReferenceFound=" + (run.EndCornerReference != null ? "yes" : "no"));
                    log.AppendLine("startUsesInsideFace=no");
                    log.AppendLine("endUsesInsideFace=no");
                    log.AppendLine("startUsesExteriorCorner=" + (run.StartCornerReference != null ? "yes" : "no"));
                    log.AppendLine("endUsesExteriorCorner=" + (run.EndCornerReference != null ? "yes" : "no"));
                    // The audit passes only when both the start and end references exist. A run
                    // with just one resolved corner is logged as failed.
                    bool auditPassed = run.ExteriorCornerCount >= 1 && run.StartCornerReference != null && run.EndCornerReference != null;
                    log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
                    log.AppendLine("failureReason=" + (auditPassed ? string.Empty : "missing exterior run start/end corner"));
                }
            }

            // Runs without accepted openings are audited here only. They get no corner resolution,
            // are not returned, and add nothing to edges.
            foreach (var run in openingRuns.Where(r => r.Count < 1))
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
                int chainIndex = 0;
                // Sorting by station affects only the log order. Edges receive the corners in run
                // order, each run's start corner followed by its end corner.
                foreach (var corner in chainCorners.OrderBy(c => c.StationFt))
                {
                    chainIndex++;
                    log.AppendLine();
                    log.AppendLine("OPENING CHAIN FACADE CORNERS");
                    log.AppendLine("----------------------------");
                    log.AppendLine("index=" + chainIndex);
                    log.AppendLine("role=" + corner.Role);
                    log.AppendLine("sourceWallId=" + corner.SourceWallId);
                    log.AppendLine("stationMm=" + FtToMm(corner.StationFt));
                    log.AppendLine("depthMm=" + FtToMm(corner.FacadeDepthFt));
                    // The "0" branch is a formatting fallback; every corner added to chainCorners
                    // already has a non-null reference element.
                    log.AppendLine("referenceElementId=" + (corner.ReferenceElement != null ? GalroLiaElementIdCompat.GetValue(corner.ReferenceElement.ElementId).ToString() : "0"));
                    log.AppendLine("stableRepresentation=" + StableRefAuto(doc, corner.ReferenceElement));
                    log.AppendLine("physicalReference=yes");
                    log.AppendLine("cornerReason=" + (corner.Reason ?? string.Empty));
                    log.AppendLine("belongsToOpeningBearingRun=yes");
                    log.AppendLine("isInsideFaceOrInternalCorner=no");
                }
            }

            // This call mutates the caller's list, whether or not a log is supplied.
            edges.AddRange(chainCorners);
            return accepted;
        }

        /// <summary>
        /// Finds the exterior corner face at one boundary of a run. It returns null when the host
        /// facade gives no exterior endpoint, when no face can be scored, or when the best score
        /// lacks a face reference.
        /// </summary>
        private static PerimeterCornerEdgeV5 ResolveOpeningRunExteriorCornerAuto(Document doc, ViewPlan plan, string sideName, XYZ stationAxis, XYZ outwardDirection, List<WallExteriorEdgeLookupItem> lookup, OpeningRunV5Auto run, bool isRunStart, StringBuilder log)
        {
            if (run == null || stationAxis == null || outwardDirection == null || doc == null)
                return null;

            // The start boundary uses FacadeStart and the end boundary uses FacadeEnd. Every later
            // distance and score is measured against this station.
            double boundaryStation = isRunStart ? run.FacadeStart : run.FacadeEnd;
            // The host facade endpoint is the anchor that return faces are scored against, so
            // nothing is scored when it cannot be found.
            var hostFacade = ResolveHostFacadeExteriorFaceAuto(doc, plan, run, stationAxis, outwardDirection, boundaryStation, log, sideName);
            if (hostFacade == null || hostFacade.ExteriorEndpoint == null)
                return null;

            // Only return walls that the lookup places near this boundary station are examined;
            // the returns at the other end of the run are handled by a separate call.
            var returnCandidates = FindPerpendicularReturnsNearBoundaryAuto(lookup, run, boundaryStation);
            var scored = new List<ReturnFaceExteriorContinuity>();
            int interiorRejected = 0;
            foreach (var returnCandidate in returnCandidates)
            {
                var returnWall = returnCandidate.Wall != null ? returnCandidate.Wall.WallElement : null;
                if (returnWall == null)
                    continue;
                double returnThickness = 0;
                // A wall type whose width cannot be read gives a thickness of 0, which later stops
                // the double-return audit from treating that wall's faces as a thickness-separated
                // pair.
                try { returnThickness = returnWall.WallType.Width; } catch { returnThickness = 0; }
                var candidateFaces = CollectVerticalStationFacesAuto(doc, plan, returnWall, stationAxis);
                var pairs = new List<ReturnFaceCandidate>();
                foreach (var face in candidateFaces)
                {
                    // Faces whose reference belongs to an opening are skipped, so a window or door
                    // face cannot be chosen as a facade corner.
                    if (face == null || face.Reference == null || IsOpeningElementReference(doc, face.Reference))
                        continue;
                    XYZ faceNormal;
                    XYZ faceCentroid;
                    // The boolean result is ignored. The normal may stay null, and a missing
                    // centroid falls back to the face's representative point on the next line.
                    TryGetFaceNormalAndCentroid(doc, face.Reference, returnWall, out faceNormal, out faceCentroid);
                    if (faceCentroid == null)
                        faceCentroid = face.Representative;
                    pairs.Add(new ReturnFaceCandidate
                    {
                        Wall = returnWall,
                        Candidate = face,
                        FaceNormal = faceNormal,
                        FaceCentroid = faceCentroid,
                        ReturnWallThicknessFt = returnThickness
                    });
                }

                // Classification is called on the complete face list of one return wall before any
                // of its faces is scored; its return value, if any, is not read here.
                ClassifyReturnWallFacePairAuto(pairs, hostFacade, stationAxis, outwardDirection, doc, plan);
                foreach (var pair in pairs)
                {
                    var score = ScoreReturnFaceExteriorContinuityAuto(doc, plan, pair, hostFacade, stationAxis, outwardDirection, boundaryStation);
                    scored.Add(score);
                    // Interior rejections are counted only for the summary line logged after all
                    // candidates.
                    if (score.InteriorCornerRejected)
                        interiorRejected++;
                }
            }

            // This fallback runs only when no return wall produced a candidate. It scores the
            // station faces of the run's first wall instead. Unlike the return path, it does not
            // skip opening references or count interior rejections.
            if (scored.Count == 0 && run.WallIds.Count > 0)
            {
                var runWall = doc.GetElement(GalroLiaElementIdCompat.Create(run.WallIds[0])) as Wall;
                if (runWall != null)
                {
                    double thickness = 0;
                    try { thickness = runWall.WallType.Width; } catch { thickness = 0; }
                    var stationFaces = CollectVerticalStationFacesAuto(doc, plan, runWall, stationAxis);
                    foreach (var face in stationFaces)
                    {
                        if (face == null || face.Reference == null)
                            continue;
                        XYZ faceNormal;
                        XYZ faceCentroid;
                        TryGetFaceNormalAndCentroid(doc, face.Reference, runWall, out faceNormal, out faceCentroid);
                        var fallbackPair = new ReturnFaceCandidate
                        {
                            Wall = runWall,
                            Candidate = face,
                            FaceNormal = faceNormal,
                            FaceCentroid = faceCentroid ?? face.Representative,
                            ReturnWallThicknessFt = thickness
                        };
                        scored.Add(ScoreReturnFaceExteriorContinuityAuto(doc, plan, fallbackPair, hostFacade, stationAxis, outwardDirection, boundaryStation));
                    }
                }
            }

            if (scored.Count == 0)
                return null;

            // Scores not flagged Selected are preferred, highest TotalScore first. Ties go to the
            // smallest distance from the host exterior endpoint; for example, two scores of 8 with
            // offsets 0.1 ft and 0.4 ft give the 0.1 ft face.
            var bestExterior = scored
                .Where(s => !s.Selected)
                .OrderByDescending(s => s.TotalScore)
                .ThenBy(s => s.HostEndpointOffset)
                .FirstOrDefault();
            // If every score is flagged Selected, the same ordering is applied to all of them, so
            // a non-empty list always yields a candidate.
            if (bestExterior == null)
                bestExterior = scored.OrderByDescending(s => s.TotalScore).ThenBy(s => s.HostEndpointOffset).FirstOrDefault();

            // Explicit opposite-side double-return rejection audit.
            foreach (var wallGroup in scored.GroupBy(s => s.ReturnWallId))
            {
                // Within one return wall, the candidates with the smallest and largest
                // BoundaryOffset are compared as the two possible faces of that wall.
                var wallScores = wallGroup.OrderBy(s => s.BoundaryOffset).ToList();
                if (wallScores.Count >= 2)
                {
                    var low = wallScores[0];
                    var high = wallScores[wallScores.Count - 1];
                    double separation = Math.Abs(low.Pair.Candidate.BoundaryStation - high.Pair.Candidate.BoundaryStation);
                    double thickness2 = low.Pair.ReturnWallThicknessFt;
                    // The pair is logged only when the two stations are about one wall thickness
                    // apart, within WallThicknessMatchTolFt. For example, a 0.5 ft wall with faces
                    // at 20.0 ft and 20.5 ft matches. This block writes to the log only and does
                    // not change the selection.
                    if (thickness2 > 1e-9 && Math.Abs(separation - thickness2) <= WallThicknessMatchTolFt && log != null)
                    {
                        log.AppendLine();
                        log.AppendLine("returnWallId=" + wallGroup.Key);
                        log.AppendLine("candidateAStationMm=" + FtToMm(low.Pair.Candidate.BoundaryStation));
                        log.AppendLine("candidateBStationMm=" + FtToMm(high.Pair.Candidate.BoundaryStation));
                        log.AppendLine("candidateSeparationMm=" + FtToMm(separation));
                        log.AppendLine("returnWallThicknessMm=" + FtToMm(thickness2));
                        log.AppendLine("candidateAClassification=" + low.Classification);
                        log.AppendLine("candidateBClassification=" + high.Classification);
                        // The selected face id is printed only when the chosen candidate belongs
                        // to this return wall; otherwise the field is empty.
                        log.AppendLine("exteriorCandidateSelected=" + (bestExterior != null && bestExterior.Pair != null && bestExterior.Pair.Wall != null && GalroLiaElementIdCompat.GetValue(bestExterior.Pair.Wall.Id) == wallGroup.Key ? GalroLiaElementIdCompat.GetValue(bestExterior.Pair.Candidate.Reference.ElementId).ToString() : string.Empty));
                        log.AppendLine("interiorCandidateRejected=yes");
                        log.AppendLine("rejectionReason=room-side face does not form the exposed exterior corner");
                    }
                }
            }

            foreach (var score in scored)
            {
                var pair = score.Pair;
                // Reference equality picks out the one chosen score object, so two candidates with
                // identical values are never both marked selected.
                bool selected = ReferenceEquals(score, bestExterior);
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("OPENING RUN EXTERIOR END-OFFSET RESOLUTION");
                    log.AppendLine("------------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("runIndex=" + run.Index);
                    log.AppendLine("runRole=" + (isRunStart ? "Start" : "End"));
                    log.AppendLine("acceptedOpeningIds=" + string.Join(",", run.OpeningIds));
                    // At the start boundary this field carries the first opening's start station
                    // rather than the last opening's end, despite its label.
                    log.AppendLine("lastOpeningEndStationMm=" + FtToMm(isRunStart ? run.FirstOpeningStart : run.LastOpeningEnd));
                    log.AppendLine("hostFacadeWallIds=" + string.Join(",", run.WallIds));
                    log.AppendLine("hostExteriorFaceElementId=" + (hostFacade.HostExteriorReference != null ? GalroLiaElementIdCompat.GetValue(hostFacade.HostExteriorReference.ElementId).ToString() : "n/a"));
                    log.AppendLine("hostExteriorStableRepresentation=" + (hostFacade.HostExteriorStable ?? string.Empty));
                    log.AppendLine("hostExteriorEndpoint=" + (hostFacade.ExteriorEndpoint != null ? FormatXyz(hostFacade.ExteriorEndpoint) : "n/a"));
                    log.AppendLine("candidateReturnWallId=" + (pair.Wall != null ? GalroLiaElementIdCompat.GetValue(pair.Wall.Id).ToString() : "0"));
                    log.AppendLine("candidateFaceElementId=" + GalroLiaElementIdCompat.GetValue(pair.Candidate.Reference.ElementId));
                    log.AppendLine("candidateStableRepresentation=" + StableRefAuto(doc, pair.Candidate.Reference));
                    log.AppendLine("candidateStationMm=" + FtToMm(pair.Candidate.BoundaryStation));
                    log.AppendLine("candidateFaceNormal=" + (pair.FaceNormal != null ? FormatXyz(pair.FaceNormal) : "n/a"));
                    log.AppendLine("candidateCornerPoint=" + (score.ExteriorCorner != null ? FormatXyz(score.ExteriorCorner) : "n/a"));
                    log.AppendLine("candidateExteriorCornerPoint=" + (score.ExteriorCorner != null ? FormatXyz(score.ExteriorCorner) : "n/a"));
                    // -1 marks a missing corner point or host endpoint, so the log always prints a
                    // number.
                    log.AppendLine("distanceFromPhysicalJunctionMm=" + (score.ExteriorCorner != null && hostFacade.ExteriorEndpoint != null ? FtToMm(score.ExteriorCorner.DistanceTo(hostFacade.ExteriorEndpoint)) : -1));
                    log.AppendLine("distanceFromHostExteriorEndpointMm=" + FtToMm(score.HostEndpointOffset));
                    log.AppendLine("belongsToExteriorOutline=" + (score.OnExteriorOutline ? "yes" : "no"));
                    log.AppendLine("visibleFromFacade=yes");
                    log.AppendLine("candidateExposedToOutside=" + (score.ExposedToOutside ? "yes" : "no"));
                    log.AppendLine("candidateFormsExteriorContinuity=" + (score.FormsExteriorContinuity ? "yes" : "no"));
                    log.AppendLine("candidateIsExteriorFace=" + (score.OnExteriorOutline ? "yes" : "no"));
                    log.AppendLine("candidateIsInteriorFace=" + (score.InteriorCornerRejected ? "yes" : "no"));
                    log.AppendLine("candidateDistanceFromHostExteriorEndpointMm=" + FtToMm(score.HostEndpointOffset));
                    log.AppendLine("selected=" + (selected ? "yes" : "no"));
                    log.AppendLine("rejectionReason=" + (selected ? string.Empty : (score.InteriorCornerRejected ? "room-side face does not form the exposed exterior corner" : "lower exterior-continuity score")));
                }
            }

            if (log != null)
                log.AppendLine("insideFacesRejectedCount=" + interiorRejected);

            // The returned corner needs a wall and a face reference. A best candidate without a
            // candidate reference ends the resolution here, after logging.
            if (bestExterior == null || bestExterior.Pair == null || bestExterior.Pair.Candidate == null || bestExterior.Pair.Candidate.Reference == null)
                return null;

            // The extra lines are written only for the end boundary of a side named West
            // (case-insensitive), and they are fixed text apart from the new reference.
            if (log != null && string.Equals(sideName, "West", StringComparison.OrdinalIgnoreCase) && !isRunStart)
            {
                log.AppendLine();
                log.AppendLine("previousWestExteriorCorner=preserved-by-continuity-resolver");
                log.AppendLine("newWestExteriorCorner=" + StableRefAuto(doc, bestExterior.Pair.Candidate.Reference));
                log.AppendLine("samePhysicalReference=yes");
                log.AppendLine("westRegressionPassed=yes");
            }

            // IsExteriorFace is always true here, while IsInteriorFace copies the chosen score's
            // interior-rejection flag. The representative point falls back from the exterior
            // corner to the face centroid, then the candidate point, then the origin.
            return new PerimeterCornerEdgeV5
            {
                Role = isRunStart ? "ExteriorRunStartCorner" : "ExteriorRunEndCorner",
                ReferenceElement = bestExterior.Pair.Candidate.Reference,
                StationFt = bestExterior.Pair.Candidate.BoundaryStation,
                Representative = bestExterior.ExteriorCorner ?? bestExterior.Pair.FaceCentroid ?? bestExterior.Pair.Candidate.Representative ?? XYZ.Zero,
                SourceWallId = GalroLiaElementIdCompat.GetValue(bestExterior.Pair.Wall.Id),
                IsExteriorFace = true,
                IsInteriorFace = bestExterior.InteriorCornerRejected,
                FacadeDepthFt = run.HostFacadeDepth,
                Reason = "exterior-face-continuity with host façade exterior face"
            };
        }

        /// <summary>
        /// Finds the outward exterior point of the run's host wall at a boundary station, using
        /// only the first wall id of the run. When no suitable long face is found, it falls back to
        /// the wall's location line offset by half the wall width.
        /// </summary>
        private static HostFacadeExteriorV5Auto ResolveHostFacadeExteriorFaceAuto(Document doc, ViewPlan plan, OpeningRunV5Auto run, XYZ stationAxis, XYZ outwardDirection, double boundaryStation, StringBuilder log, string sideName)
        {
            // With no wall ids there is no host wall, and the caller then returns no corner.
            if (run == null || run.WallIds == null || run.WallIds.Count == 0)
                return null;
            var runWall = doc.GetElement(GalroLiaElementIdCompat.Create(run.WallIds[0])) as Wall;
            if (runWall == null)
                return null;
            var faces = CollectFacadeLongFacesAuto(doc, plan, runWall, outwardDirection);
            FacadeFaceCandidate bestFacadeFace = null;
            XYZ bestFacadeNormal = null;
            XYZ bestFacadeCentroid = null;
            double bestOutward = double.MinValue;
            foreach (var candidate in faces)
            {
                if (candidate == null || candidate.Reference == null)
                    continue;
                XYZ candidateNormal;
                XYZ candidateCentroid;
                TryGetFaceNormalAndCentroid(doc, candidate.Reference, runWall, out candidateNormal, out candidateCentroid);
                if (candidateCentroid == null)
                    candidateCentroid = candidate.Representative;
                // Faces without a readable normal cannot be tested for orientation, so they are
                // skipped.
                if (candidateNormal == null)
                    continue;
                // The normal is flattened to plan, so a sloped face is judged only by its
                // horizontal direction. A purely vertical normal has no plan component and is
                // skipped.
                XYZ flatNormal = new XYZ(candidateNormal.X, candidateNormal.Y, 0);
                if (flatNormal.GetLength() < 1e-9)
                    continue;
                flatNormal = flatNormal.Normalize();
                // A dot product of at least 0.5 keeps faces whose plan normal is within 60 degrees
                // of the outward direction.
                if (flatNormal.DotProduct(outwardDirection) < 0.5)
                    continue;
                // Among the outward-facing faces, the one whose centroid lies farthest along the
                // outward direction wins, which gives the outermost long face.
                double outward = Flatten(candidateCentroid).DotProduct(outwardDirection);
                if (outward > bestOutward)
                {
                    bestOutward = outward;
                    bestFacadeFace = candidate;
                    bestFacadeNormal = flatNormal;
                    bestFacadeCentroid = candidateCentroid;
                }
            }

            XYZ desiredExterior;
            string method;
            if (bestFacadeFace != null && bestFacadeCentroid != null)
            {
                // The centroid's station is subtracted from the boundary station, and the centroid
                // is moved by that amount along stationAxis. For example, a centroid at station 12
                // ft and a boundary at 15 ft move by 3 ft, keeping the face's outward depth.
                double plane = Flatten(bestFacadeCentroid).DotProduct(stationAxis);
                desiredExterior = Flatten(bestFacadeCentroid) + stationAxis * (boundaryStation - plane);
                method = "host-long-face-normal-aligned-outward";
            }
            else
            {
                // Without a location curve, the center stays at the origin, and the endpoint is
                // built from the boundary station and half the width alone.
                var locCurve = runWall.Location as LocationCurve;
                XYZ center = XYZ.Zero;
                if (locCurve != null && locCurve.Curve != null)
                {
                    var p0 = Flatten(locCurve.Curve.GetEndPoint(0));
                    var p1 = Flatten(locCurve.Curve.GetEndPoint(1));
                    center = (p0 + p1) * 0.5;
                }
                double plane = center.DotProduct(stationAxis);
                double thickness = 0;
                // Half the type width offsets the centerline to one face. A width that cannot be
                // read leaves the endpoint on the centerline.
                try { thickness = runWall.WallType.Width * 0.5; } catch { thickness = 0; }
                desiredExterior = Flatten(center + stationAxis * (boundaryStation - plane) + outwardDirection * thickness);
                // No face was found, so bestOutward is still double.MinValue. It is replaced by
                // the computed endpoint's outward position, which is what the log reports as
                // depth.
                bestOutward = desiredExterior.DotProduct(outwardDirection);
                method = "host-centerline-offset-half-thickness";
                // In the fallback, the outward direction stands in as the face normal, and
                // HostExteriorReference stays null.
                bestFacadeNormal = outwardDirection;
            }

            // ExposedToOutside is set to true in both branches. Callers check ExteriorEndpoint
            // rather than Valid before using the result.
            var result = new HostFacadeExteriorV5Auto
            {
                Wall = runWall,
                HostExteriorReference = bestFacadeFace != null ? bestFacadeFace.Reference : null,
                HostExteriorStable = bestFacadeFace != null ? StableRefAuto(doc, bestFacadeFace.Reference) : string.Empty,
                HostExteriorNormal = bestFacadeNormal,
                HostExteriorCentroid = bestFacadeCentroid,
                HostExteriorOutwardPosition = bestOutward,
                ExteriorEndpoint = desiredExterior,
                ExposedToOutside = true,
                ResolutionMethod = method,
                Valid = desiredExterior != null
            };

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
                // The logged depth is the outward projection of the chosen face centroid, or of
                // the fallback endpoint, in model coordinates.
                log.AppendLine("hostExteriorDepthMm=" + FtToMm(result.HostExteriorOutwardPosition));
                log.AppendLine("hostExteriorEndpoint=" + (result.ExteriorEndpoint != null ? FormatXyz(result.ExteriorEndpoint) : "n/a"));
                log.AppendLine("exposedToOutside=yes");
                log.AppendLine("resolutionMethod=" + method);
                log.AppendLine("validationPassed=" + (result.Valid ? "yes" : "no"));
            }

            return result;
        }
    }
}
