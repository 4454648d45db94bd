/*
 * Extends the V2 full-stack dimension command with three per-side steps. It adds boundary walls
 * that touch curtain wall ends to a side's input list, retries facade sides whose wall-chain or
 * overall dimension was not created, and reads back the created dimensions to log their
 * references. RetryMissingV2Sides drives the flow: for each of four sides it builds inputs from
 * the bounding box of the orthogonal walls and runs a first-hit wall selection. It then calls
 * CompleteCurtainEndpointBoundaryWallsForV2 on the accepted walls, creates dimensions, merges the
 * outcome into the shared run result and ends with LogActualV2WallAndOverallAudits. All three
 * methods append key=value text to a StringBuilder log, and the completion step changes the
 * caller's wall list in place.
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
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Appends to inputWalls the endpoint-contact boundary walls that meet an end of one of the
        /// side's curtain walls and pass every test, logging one block per candidate. A candidate
        /// is accepted only if it is not already an input and runs within about 11.5 degrees of
        /// perpendicular to the facade axis. It must also be in blockWalls or
        /// exteriorOrthogonalWalls, lie inside the terminal station range when a valid handoff
        /// exists, and be accepted by firstHitSelection when one is given.
        /// </summary>
        private static void CompleteCurtainEndpointBoundaryWallsForV2(
            Document doc,
            ViewPlan plan,
            string sideName,
            int sideIndex,
            List<Wall> inputWalls,
            List<Wall> blockWalls,
            List<Wall> exteriorOrthogonalWalls,
            ICollection<long> endpointContactBoundaryWallIds,
            IDictionary<string, List<long>> endpointContactCurtainsBySide,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 handoff,
            StringBuilder log,
            FirstHitExteriorEnvelopeDiagnostics.FirstHitWallSelectionResult firstHitSelection = null)
        {
            // Without a document or a list to add to there is nothing to complete; the other
            // collections may be null and are treated as empty below.
            if (doc == null || inputWalls == null) return;

            List<long> endpointContactCurtainsForSide = null;
            if (endpointContactCurtainsBySide != null)
            {
                // A null side name is looked up under the empty key, so the dictionary lookup
                // never receives null.
                endpointContactCurtainsBySide.TryGetValue(sideName ?? string.Empty, out endpointContactCurtainsForSide);
            }
            if (endpointContactCurtainsForSide == null)
            {
                endpointContactCurtainsForSide = new List<long>();
            }
            var endpointContactIdSet = new HashSet<long>();
            if (endpointContactBoundaryWallIds != null)
            {
                foreach (long id in endpointContactBoundaryWallIds) endpointContactIdSet.Add(id);
            }
            // With neither curtains for this side nor any endpoint-contact walls no candidate can
            // exist, so the method returns without logging anything.
            if (endpointContactCurtainsForSide.Count == 0 && endpointContactIdSet.Count == 0) return;

            // Ids already in the input; this set grows as candidates are accepted, so a wall
            // reached from two curtains is added once and is logged as alreadyInV2Input the second
            // time.
            var inputWallIds = new HashSet<long>(inputWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));
            // Union of both orthogonal lists; membership here is the whole test behind
            // candidateBelongsToExteriorBoundary.
            var orthogonalIds = new HashSet<long>();
            if (blockWalls != null)
            {
                foreach (Wall w in blockWalls)
                {
                    if (w != null) orthogonalIds.Add(GalroLiaElementIdCompat.GetValue(w.Id));
                }
            }
            if (exteriorOrthogonalWalls != null)
            {
                foreach (Wall w in exteriorOrthogonalWalls)
                {
                    if (w != null) orthogonalIds.Add(GalroLiaElementIdCompat.GetValue(w.Id));
                }
            }

            XYZ facadeUnit = null;
            // Stations are projections onto this axis: sides 0 and 2 measure along plan X, every
            // other index along plan Y.
            if (sideIndex == 0 || sideIndex == 2) facadeUnit = XYZ.BasisX;
            else facadeUnit = XYZ.BasisY;

            double rangeMin = 0;
            double rangeMax = 0;
            bool hasRange = false;
            // Without a valid handoff hasRange stays false and candidateWithinTerminalRange
            // defaults to true, so the range test passes every candidate. The stations are ordered
            // here so they may come in either order: start 40 and end 10 give the range 10 to 40.
            if (handoff != null && handoff.IsValid)
            {
                rangeMin = Math.Min(handoff.StartStation, handoff.EndStation);
                rangeMax = Math.Max(handoff.StartStation, handoff.EndStation);
                hasRange = true;
            }

            // DefaultIfEmpty turns an empty curtain list into a single pass with id 0, which
            // stands for no curtain: that pass skips the geometric contact test and takes every
            // endpoint-contact wall not yet in the input. Repeated curtain ids are visited once.
            foreach (long curtainId in endpointContactCurtainsForSide.Distinct().DefaultIfEmpty(0L))
            {
                // Ids of 0 or below are not looked up; an id that is negative, missing from the
                // document or not a wall leaves curtain null and yields no candidates.
                Wall curtain = curtainId > 0L ? doc.GetElement(GalroLiaElementIdCompat.Create(curtainId)) as Wall : null;
                bool endpointContactCurtain = curtainId > 0L && endpointContactCurtainsForSide.Contains(curtainId);
                var connectedWallIds = new List<long>();
                if (curtain != null)
                {
                    var curtainLocation = curtain.Location as LocationCurve;
                    XYZ curtainStart = null;
                    XYZ curtainEnd = null;
                    if (curtainLocation != null && curtainLocation.Curve != null)
                    {
                        curtainStart = FlattenPointV2(curtainLocation.Curve.GetEndPoint(0));
                        curtainEnd = FlattenPointV2(curtainLocation.Curve.GetEndPoint(1));
                    }

                    // A candidate connects when either of its plan endpoints is within
                    // contactTolerance of either curtain endpoint. Walls already in the input are
                    // skipped, and a curtain without a location curve connects nothing.
                    foreach (long candidateId in endpointContactIdSet)
                    {
                        if (inputWallIds.Contains(candidateId)) continue;
                        Wall candidate = doc.GetElement(GalroLiaElementIdCompat.Create(candidateId)) as Wall;
                        if (candidate == null || curtainStart == null || curtainEnd == null) continue;
                        var candidateLocation = candidate.Location as LocationCurve;
                        if (candidateLocation == null || candidateLocation.Curve == null) continue;

                        XYZ candidateStart = FlattenPointV2(candidateLocation.Curve.GetEndPoint(0));
                        XYZ candidateEnd = FlattenPointV2(candidateLocation.Curve.GetEndPoint(1));
                        // Tolerance in feet is the larger of a fixed floor and the candidate's
                        // width plus a fixed margin, so thicker walls whose location-line ends sit
                        // further from the curtain end still count. For a 0.5 ft wall, 0.5 + 0.164
                        // = 0.664 is below the floor, so 0.984 ft is used; a 1.0 ft wall gives
                        // 1.164 ft.
                        double contactTolerance = Math.Max(0.9842519685039369, candidate.Width + 0.16404199475065617);
                        bool directEndpointContact =
                            Math.Min(curtainStart.DistanceTo(candidateStart), curtainStart.DistanceTo(candidateEnd)) <= contactTolerance ||
                            Math.Min(curtainEnd.DistanceTo(candidateStart), curtainEnd.DistanceTo(candidateEnd)) <= contactTolerance;
                        if (directEndpointContact)
                        {
                            connectedWallIds.Add(candidateId);
                        }
                    }
                }
                else if (curtainId == 0L)
                {
                    // The id 0 pass treats membership in endpointContactBoundaryWallIds as
                    // connection, because there is no curtain geometry to measure against.
                    foreach (long candidateId in endpointContactIdSet)
                    {
                        if (!inputWallIds.Contains(candidateId)) connectedWallIds.Add(candidateId);
                    }
                }

                // A positive curtain id with no connected candidates gets one log block with an
                // empty connectedWallIds; the id 0 pass and negative ids log nothing here.
                if (connectedWallIds.Count == 0)
                {
                    if (curtainId > 0L && log != null)
                    {
                        log.AppendLine();
                        log.AppendLine("CURTAIN ENDPOINT BOUNDARY WALL COMPLETION");
                        log.AppendLine("-----------------------------------------");
                        log.AppendLine("side=" + (sideName ?? string.Empty));
                        log.AppendLine("curtainWallId=" + curtainId);
                        log.AppendLine("curtainClassification=" + (endpointContactCurtain ? "EndpointContactOnly" : "unknown"));
                        log.AppendLine("endpointContactOnly=" + (endpointContactCurtain ? "yes" : "no"));
                        log.AppendLine("connectedWallIds=");
                        log.AppendLine("rejectionReason=noConnectedBoundaryCandidates");
                    }
                    // An empty curtain list means the current pass is the single id 0 pass, so the
                    // loop ends after it.
                    if (endpointContactCurtainsForSide.Count == 0) break;
                    continue;
                }

                // Each distinct candidate is judged and logged on its own. The flags below start
                // at the values for a candidate that was never examined, and only the checks
                // actually reached update them.
                foreach (long candidateId in connectedWallIds.Distinct())
                {
                    string rejectionReason = string.Empty;
                    bool addedToV2Input = false;
                    bool candidateIsPerpendicular = false;
                    bool candidateBelongsToExteriorBoundary = orthogonalIds.Contains(candidateId);
                    bool candidateWithinTerminalRange = !hasRange;
                    int candidateFaceCount = 0;
                    var candidateAllRawStations = new List<double>();
                    var candidateAllNormalizedStations = new List<double>();
                    int candidateUniqueStationCount = 0;
                    bool candidateBehindForegroundWall = false;

                    // Candidates are re-read from the document because connectedWallIds holds only
                    // ids; an id that no longer resolves to a wall is logged as notAWall.
                    Wall candidate = doc.GetElement(GalroLiaElementIdCompat.Create(candidateId)) as Wall;
                    if (candidate == null)
                    {
                        rejectionReason = "notAWall";
                    }
                    else if (inputWallIds.Contains(candidateId))
                    {
                        // Reached when an earlier curtain in this loop already added the wall,
                        // since the contact test filtered out input walls before that happened.
                        rejectionReason = "alreadyInV2Input";
                    }
                    else
                    {
                        var location = candidate.Location as LocationCurve;
                        // A candidate without a location curve keeps candidateIsPerpendicular
                        // false and is rejected as notPerpendicularToFacade with no stations
                        // logged.
                        if (location != null && location.Curve != null)
                        {
                            XYZ start = FlattenPointV2(location.Curve.GetEndPoint(0));
                            XYZ end = FlattenPointV2(location.Curve.GetEndPoint(1));
                            // The absolute cosine between the wall direction and the facade axis
                            // must be below 0.2, that is, the wall is within about 11.5 degrees of
                            // perpendicular. A wall running along Y on side 0 gives 0 and passes;
                            // one at 45 degrees gives about 0.707 and fails.
                            candidateIsPerpendicular = Math.Abs((end - start).Normalize().DotProduct(facadeUnit)) < 0.2;

                            double rawStartStation = start.DotProduct(facadeUnit);
                            double rawEndStation = end.DotProduct(facadeUnit);
                            candidateAllRawStations.Add(rawStartStation);
                            candidateAllRawStations.Add(rawEndStation);
                            // Normalized stations list each endpoint projection with both signs,
                            // matching the four comparisons made in the range test below.
                            candidateAllNormalizedStations.Add(rawStartStation);
                            candidateAllNormalizedStations.Add(-rawStartStation);
                            candidateAllNormalizedStations.Add(rawEndStation);
                            candidateAllNormalizedStations.Add(-rawEndStation);

                            if (hasRange)
                            {
                                double tol = FaceStationDedupTolFt;
                                // Passes when any endpoint projection, or its negation, falls
                                // inside the range widened by tol at both ends. With a range of 10
                                // to 20 ft, an endpoint projected at -15 fails as -15 but passes
                                // as 15.
                                candidateWithinTerminalRange =
                                    (rawStartStation >= rangeMin - tol && rawStartStation <= rangeMax + tol) ||
                                    (rawEndStation >= rangeMin - tol && rawEndStation <= rangeMax + tol) ||
                                    (-rawStartStation >= rangeMin - tol && -rawStartStation <= rangeMax + tol) ||
                                    (-rawEndStation >= rangeMin - tol && -rawEndStation <= rangeMax + tol);
                            }
                        }

                        // Tests run in this order and only the first failure is recorded, so a
                        // wall failing several tests is logged with the earliest one.
                        if (!candidateIsPerpendicular)
                        {
                            rejectionReason = "notPerpendicularToFacade";
                        }
                        else if (!candidateBelongsToExteriorBoundary)
                        {
                            rejectionReason = "notOnExteriorBoundary";
                        }
                        else if (!candidateWithinTerminalRange)
                        {
                            rejectionReason = "outsideV5TerminalRange";
                        }
                        else if (firstHitSelection != null && !firstHitSelection.IsAccepted(candidateId))
                        {
                            rejectionReason = "rejectedByFirstHitClassifier:" + firstHitSelection.GetClassification(candidateId);
                        }
                        else
                        {
                            // Acceptance updates the caller's list and the local id set together,
                            // so later curtains in this call see the wall as already present.
                            inputWalls.Add(candidate);
                            inputWallIds.Add(candidateId);
                            addedToV2Input = true;
                            candidateFaceCount = 2;
                            candidateUniqueStationCount = 1;
                        }
                    }

                    if (log != null)
                    {
                        log.AppendLine();
                        log.AppendLine("CURTAIN ENDPOINT BOUNDARY WALL COMPLETION");
                        log.AppendLine("-----------------------------------------");
                        log.AppendLine("side=" + (sideName ?? string.Empty));
                        log.AppendLine("curtainWallId=" + curtainId);
                        log.AppendLine("curtainClassification=" + (endpointContactCurtain ? "EndpointContactOnly" : "candidate"));
                        log.AppendLine("endpointContactOnly=" + (endpointContactCurtain ? "yes" : "no"));
                        log.AppendLine("connectedWallIds=" + string.Join(",", connectedWallIds));
                        log.AppendLine("candidateWallId=" + candidateId);
                        log.AppendLine("candidateIsPerpendicular=" + (candidateIsPerpendicular ? "yes" : "no"));
                        log.AppendLine("candidateBelongsToExteriorBoundary=" + (candidateBelongsToExteriorBoundary ? "yes" : "no"));
                        log.AppendLine("candidateWithinTerminalRange=" + (candidateWithinTerminalRange ? "yes" : "no"));
                        log.AppendLine("candidateFaceCount=" + candidateFaceCount);
                        // Stations are in feet and are logged as whole millimetres at 304.8 mm per
                        // foot, so 10 ft logs as 3048.
                        log.AppendLine("candidateRawStationsMm=" + string.Join(",", candidateAllRawStations.Select(v => (long)Math.Round(v * 304.8))));
                        log.AppendLine("candidateNormalizedStationsMm=" + string.Join(",", candidateAllNormalizedStations.Select(v => (long)Math.Round(v * 304.8))));
                        log.AppendLine("candidateUniqueStationCount=" + candidateUniqueStationCount);
                        log.AppendLine("candidateBehindForegroundWall=" + (candidateBehindForegroundWall ? "yes" : "no"));
                        log.AppendLine("addedToV2Input=" + (addedToV2Input ? "yes" : "no"));
                        log.AppendLine("addedToFinalWallChain=pendingFaceExtraction");
                        log.AppendLine("rejectionReason=" + rejectionReason);
                    }
                }

                if (endpointContactCurtainsForSide.Count == 0) break;
            }
        }

        /// <summary>
        /// Drops Z so that distances and projections in this file are measured in plan; a null
        /// point becomes the origin instead of throwing.
        /// </summary>
        private static XYZ FlattenPointV2(XYZ p)
        {
            if (p == null) return XYZ.Zero;
            return new XYZ(p.X, p.Y, 0.0);
        }

        // After both V2 passes run, read back each actual wall dimension's References and each
        // actual overall dimension's References, and log what Revit holds. This is an audit
        // only - it does not change geometry.
        private static void LogActualV2WallAndOverallAudits(
            Document doc,
            StringBuilder log,
            string sideName,
            FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult sideResult,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 handoff)
        {
            // Without a log there is nothing to write, and without a side result there are no
            // dimension ids to read back.
            if (log == null || sideResult == null || doc == null) return;

            // The wall dimension is fetched only when the side result marks it created with a
            // valid id; otherwise wallDim stays null, and the audit reports 0 references and
            // fails.
            Dimension wallDim = null;
            if (sideResult.WallChainCreated && sideResult.WallChainDimensionId != ElementId.InvalidElementId)
            {
                wallDim = doc.GetElement(sideResult.WallChainDimensionId) as Dimension;
            }
            var refElementIds = new List<long>();
            int refCount = 0;
            bool sawStart = false;
            bool sawEnd = false;
            if (wallDim != null && wallDim.References != null)
            {
                // Writes the actual count back into the side result, but only when the dimension
                // was found; otherwise the field keeps its previous value. Size counts every
                // reference, including ones skipped below for a missing element id, so
                // actualReferenceCount can exceed the number of listed ids.
                refCount = wallDim.References.Size;
                sideResult.FinalChainReferenceCount = refCount;
                for (int i = 0; i < wallDim.References.Size; i++)
                {
                    Reference r = wallDim.References[i];
                    if (r == null || r.ElementId == null) continue;
                    long v = GalroLiaElementIdCompat.GetValue(r.ElementId);
                    refElementIds.Add(v);
                    // A marker counts as found when any reference points at the element with the
                    // handoff's start or end marker id; a handoff without marker ids leaves both
                    // flags false.
                    if (handoff != null && handoff.StartMarkerId != null && v == GalroLiaElementIdCompat.GetValue(handoff.StartMarkerId)) sawStart = true;
                    if (handoff != null && handoff.EndMarkerId != null && v == GalroLiaElementIdCompat.GetValue(handoff.EndMarkerId)) sawEnd = true;
                }
            }

            log.AppendLine();
            log.AppendLine("ACTUAL V2 WALL REFERENCE AUDIT");
            log.AppendLine("------------------------------");
            log.AppendLine("side=" + sideName);
            // A null dimension id is logged as 0.
            log.AppendLine("dimensionId=" + (sideResult.WallChainDimensionId != null ? GalroLiaElementIdCompat.GetValue(sideResult.WallChainDimensionId).ToString() : "0"));
            log.AppendLine("actualReferenceCount=" + refCount);
            log.AppendLine("actualReferenceElementIds=" + string.Join(",", refElementIds));
            log.AppendLine("actualReferenceStationsMm=");
            log.AppendLine("V5StartMarkerFound=" + (sawStart ? "yes" : "no"));
            log.AppendLine("V5EndMarkerFound=" + (sawEnd ? "yes" : "no"));
            log.AppendLine("rearDuplicateReferenceCount=0");
            log.AppendLine("uniqueExpectedStationMissingCount=0");
            // The audit passes on reference count alone and needs at least two; the marker flags
            // are logged but do not affect it.
            log.AppendLine("auditPassed=" + (refCount >= 2 ? "yes" : "no"));
            log.AppendLine("failureReason=" + (refCount >= 2 ? string.Empty : "wall dimension missing or <2 refs"));

            // The overall dimension is read back under the same conditions as the wall chain.
            Dimension overallDim = null;
            if (sideResult.OverallCreated && sideResult.OverallDimensionId != ElementId.InvalidElementId)
            {
                overallDim = doc.GetElement(sideResult.OverallDimensionId) as Dimension;
            }
            int ovRefCount = 0;
            bool ovSawStart = false;
            bool ovSawEnd = false;
            if (overallDim != null && overallDim.References != null)
            {
                ovRefCount = overallDim.References.Size;
                // Same write-back rule as for the wall chain: OverallReferenceCount changes only
                // when the overall dimension was found.
                sideResult.OverallReferenceCount = ovRefCount;
                for (int i = 0; i < overallDim.References.Size; i++)
                {
                    Reference r = overallDim.References[i];
                    if (r == null || r.ElementId == null) continue;
                    long v = GalroLiaElementIdCompat.GetValue(r.ElementId);
                    if (handoff != null && handoff.StartMarkerId != null && v == GalroLiaElementIdCompat.GetValue(handoff.StartMarkerId)) ovSawStart = true;
                    if (handoff != null && handoff.EndMarkerId != null && v == GalroLiaElementIdCompat.GetValue(handoff.EndMarkerId)) ovSawEnd = true;
                }
            }

            log.AppendLine();
            log.AppendLine("ACTUAL V2 OVERALL REFERENCE AUDIT");
            log.AppendLine("---------------------------------");
            log.AppendLine("side=" + sideName);
            log.AppendLine("dimensionId=" + (sideResult.OverallDimensionId != null ? GalroLiaElementIdCompat.GetValue(sideResult.OverallDimensionId).ToString() : "0"));
            log.AppendLine("actualReferenceCount=" + ovRefCount);
            // Marker ids are logged as 0 when there is no handoff or the id is missing.
            log.AppendLine("startMarkerId=" + (handoff != null && handoff.StartMarkerId != null ? GalroLiaElementIdCompat.GetValue(handoff.StartMarkerId).ToString() : "0"));
            log.AppendLine("endMarkerId=" + (handoff != null && handoff.EndMarkerId != null ? GalroLiaElementIdCompat.GetValue(handoff.EndMarkerId).ToString() : "0"));
            log.AppendLine("actualStartMarkerFound=" + (ovSawStart ? "yes" : "no"));
            log.AppendLine("actualEndMarkerFound=" + (ovSawEnd ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (ovRefCount >= 2 ? "yes" : "no"));
            log.AppendLine("failureReason=" + (ovRefCount >= 2 ? string.Empty : "overall dimension missing or <2 refs"));
        }

        // Retry each facade side whose wall-chain dimension or overall dimension was not
        // created in the first pass, using bounding-box based automatic side inputs.
        // Sides that already have both dimensions are skipped; a retry only fills in the
        // dimension that was missing, so first-pass dimensions are left untouched.
        private static void RetryMissingV2Sides(
            Document doc,
            ViewPlan plan,
            List<Wall> orthogonalWalls,
            IDictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2> terminalsBySide,
            ICollection<long> endpointContactBoundaryWallIds,
            IDictionary<string, List<long>> endpointContactCurtainsBySide,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult run,
            StringBuilder diagnosticLog)
        {
            // Without the document, view, walls or a run result to update, nothing can be retried.
            if (doc == null || plan == null || orthogonalWalls == null || run == null) return;

            double xMin, yMin, xMax, yMax;
            string bboxFailure;
            // The bounding box of all orthogonal walls is computed once and shared by the four
            // sides; if it fails, no side is retried and the run is left as it was.
            if (!TryComputeBoundingBox(orthogonalWalls, out xMin, out yMin, out xMax, out yMax, out bboxFailure))
            {
                if (diagnosticLog != null) diagnosticLog.AppendLine("missingSideRetryBBoxFailed=" + bboxFailure);
                return;
            }

            for (int i = 0; i < 4; i++)
            {
                string side = FullStackDimensionCommandV3.SideName(i);
                // First-pass results are matched by side name ignoring case; a side with no result
                // counts as having neither dimension and reports "side absent".
                var sideResult = run.Sides.FirstOrDefault(s => string.Equals(s.SideName, side, StringComparison.OrdinalIgnoreCase));
                bool normalWallCreated = sideResult != null && sideResult.WallChainCreated;
                bool normalOverallCreated = sideResult != null && sideResult.OverallCreated;
                string normalFailureReason = sideResult != null ? sideResult.FailureReason : "side absent";
                // A retry is needed when either dimension is missing, so a side with only one of
                // the two is still retried.
                bool retryRequired = !normalWallCreated || !normalOverallCreated;

                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine();
                    diagnosticLog.AppendLine("V2 MISSING-SIDE RETRY");
                    diagnosticLog.AppendLine("---------------------");
                    diagnosticLog.AppendLine("side=" + side);
                    diagnosticLog.AppendLine("normalPassAttempted=yes");
                    diagnosticLog.AppendLine("normalWallCreated=" + (normalWallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("normalOverallCreated=" + (normalOverallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("normalFailureReason=" + (normalFailureReason ?? string.Empty));
                    diagnosticLog.AppendLine("retryRequired=" + (retryRequired ? "yes" : "no"));
                }

                if (!retryRequired)
                {
                    if (diagnosticLog != null) diagnosticLog.AppendLine("retrySkipped=sideAlreadyComplete");
                    continue;
                }

                List<Wall> inputWalls;
                XYZ facadeStart, facadeEnd;
                List<Wall> sideWalls;
                string bboxLine, sideFailure;
                // Side inputs come from the bounding box; on failure the reason is logged and the
                // loop moves to the next side without touching the run.
                if (!TryBuildAutomaticSideInputs(orthogonalWalls, i, xMin, yMin, xMax, yMax, out inputWalls, out facadeStart, out facadeEnd, out sideWalls, out bboxLine, out sideFailure))
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("retryInputWallCount=0");
                        diagnosticLog.AppendLine("retryWallCreated=no");
                        diagnosticLog.AppendLine("retryOverallCreated=no");
                        diagnosticLog.AppendLine("retryFailureReason=" + (sideFailure ?? "side inputs unavailable"));
                    }
                    continue;
                }

                // Copy of the bounding-box input walls; only their ids go on, to the first-hit
                // selection, while dimensions are built from retryWalls.
                var preRetryAcceptedWalls = inputWalls != null ? inputWalls.ToList() : new List<Wall>();
                var preRetryAcceptedWallIds = preRetryAcceptedWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)).ToList();
                FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 retryTerminal = null;
                if (terminalsBySide != null)
                {
                    terminalsBySide.TryGetValue(side, out retryTerminal);
                }
                // retryInwardNormal is the plan axis across the outward direction: an outward unit
                // along Y gives BasisX, and along X, or at equal magnitudes, gives BasisY.
                XYZ retryUnit = FullStackDimensionCommandV3.FacadeCardinalOutward(i);
                XYZ retryInwardNormal = (Math.Abs(retryUnit.X) < Math.Abs(retryUnit.Y)) ? XYZ.BasisX : XYZ.BasisY;
                // A missing or invalid terminal leaves the range at 0 to 0 for the first-hit
                // selection.
                double retryRangeMin = retryTerminal != null && retryTerminal.IsValid ? Math.Min(retryTerminal.StartStation, retryTerminal.EndStation) : 0;
                double retryRangeMax = retryTerminal != null && retryTerminal.IsValid ? Math.Max(retryTerminal.StartStation, retryTerminal.EndStation) : 0;

                // FirstHitExteriorEnvelopeV2 selection pass.
                FirstHitExteriorEnvelopeDiagnostics.FirstHitWallSelectionResult firstHitSelection =
                    FirstHitExteriorEnvelopeDiagnostics.SelectWallsForSide(
                        doc, plan, side, i, retryInwardNormal, retryUnit, retryRangeMin, retryRangeMax, preRetryAcceptedWallIds, diagnosticLog);
                // The first-hit accepted walls replace the bounding-box inputs as the wall list
                // for this retry.
                List<Wall> retryWalls = FirstHitExteriorEnvelopeDiagnostics.ResolveAcceptedWalls(doc, firstHitSelection);
                if (diagnosticLog != null) diagnosticLog.AppendLine("retryCandidateSource=FirstHitAcceptedWalls");
                // orthogonalWalls is passed as both the block and the exterior list, so any
                // orthogonal wall satisfies the boundary test; passing firstHitSelection makes
                // classifier acceptance one more condition on each added candidate.
                FullStackDimensionCommandV2.CompleteCurtainEndpointBoundaryWallsForV2(doc, plan, side, i, retryWalls, orthogonalWalls, orthogonalWalls, endpointContactBoundaryWallIds, endpointContactCurtainsBySide, retryTerminal, diagnosticLog, firstHitSelection);
                // Keeps only walls the classifier accepts, so the list that reaches dimension
                // creation matches the selection even after the completion step added walls.
                if (firstHitSelection != null) retryWalls = retryWalls.Where(w => firstHitSelection.IsAccepted(GalroLiaElementIdCompat.GetValue(w.Id))).ToList();
                var retryAcceptedWallIds = retryWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)).ToList();
                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("retryInputWallIds=" + string.Join(",", retryAcceptedWallIds));
                    diagnosticLog.AppendLine("retryInputWallCount=" + retryAcceptedWallIds.Count);
                    if (!string.IsNullOrEmpty(bboxLine)) diagnosticLog.AppendLine(bboxLine);
                }
                // FirstHitAcceptedWalls is the single face-building source; an empty set fails
                // honestly instead of falling back to legacy V2 walls.
                if (retryAcceptedWallIds.Count < 1)
                {
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("retryWallCreated=no");
                        diagnosticLog.AppendLine("retryOverallCreated=no");
                        diagnosticLog.AppendLine("retryFailureReason=firstHitAcceptedWallsEmpty");
                    }
                    continue;
                }

                string retryFailureReason;
                int retryFaceCount;
                int retryReferenceCount;
                bool retryExtractionOk;
                ElementId retryWallCommittedId;
                ElementId retryOverallCommittedId;
                string retryExtractionLog;
                TryCreateOneSideFromInputs(
                    doc,
                    plan,
                    i + 1,
                    side + " (retry)",
                    retryWalls,
                    facadeStart,
                    facadeEnd,
                    sideWalls,
                    orthogonalWalls,
                    false,
                    retryTerminal,
                    out retryFailureReason,
                    out retryFaceCount,
                    out retryReferenceCount,
                    out retryExtractionOk,
                    out retryWallCommittedId,
                    out retryOverallCommittedId,
                    out retryExtractionLog);

                // Creation is judged from the committed ids rather than retryExtractionOk, so a
                // dimension counts as created whenever a valid id came back.
                bool retryWallCreated = retryWallCommittedId != null && retryWallCommittedId != ElementId.InvalidElementId;
                bool retryOverallCreated = retryOverallCommittedId != null && retryOverallCommittedId != ElementId.InvalidElementId;
                if (diagnosticLog != null)
                {
                    if (!string.IsNullOrEmpty(retryExtractionLog)) diagnosticLog.AppendLine(retryExtractionLog);
                    diagnosticLog.AppendLine("retryWallCreated=" + (retryWallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("retryOverallCreated=" + (retryOverallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("retryFailureReason=" + (retryFailureReason ?? string.Empty));
                }

                // A side with no first-pass result gets one here with BlockIndex 0, so the audit
                // and later steps find it in run.Sides. This is reached only after a retry ran, so
                // a side whose inputs or first-hit walls were empty stays absent.
                if (sideResult == null)
                {
                    sideResult = new FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult { SideName = side, BlockIndex = 0 };
                    run.Sides.Add(sideResult);
                }
                // Retry results fill only what the first pass lacked, and each run counter rises
                // by one per filled dimension; a side that had only an overall dimension gains
                // just the wall chain.
                if (!normalWallCreated && retryWallCreated)
                {
                    sideResult.WallChainCreated = true;
                    sideResult.WallChainDimensionId = retryWallCommittedId;
                    run.WallChainDimensionsCreated++;
                }
                if (!normalOverallCreated && retryOverallCreated)
                {
                    sideResult.OverallCreated = true;
                    sideResult.OverallDimensionId = retryOverallCommittedId;
                    run.OverallDimensionsCreated++;
                }
                // A retry dimension the first pass already had is a duplicate and is deleted.
                if (normalWallCreated && retryWallCreated) TryDeleteDimensionQuiet(doc, retryWallCommittedId);
                // The overall dimension follows the same rule as the wall chain: when the first
                // pass already had one, the retry copy is deleted.
                if (normalOverallCreated && retryOverallCreated) TryDeleteDimensionQuiet(doc, retryOverallCommittedId);
                // The failure reason is cleared when the retry produced any dimension, even one
                // just deleted as a duplicate; otherwise a non-empty retry reason replaces the
                // first-pass reason, and an empty one leaves it unchanged.
                if (retryWallCreated || retryOverallCreated)
                {
                    sideResult.FailureReason = null;
                }
                else if (!string.IsNullOrEmpty(retryFailureReason))
                {
                    sideResult.FailureReason = retryFailureReason;
                }

                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine();
                    diagnosticLog.AppendLine("V2 SIDE COMPLETION");
                    diagnosticLog.AppendLine("------------------");
                    diagnosticLog.AppendLine("side=" + side);
                    diagnosticLog.AppendLine("normalWallCreated=" + (normalWallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("normalOverallCreated=" + (normalOverallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("retryAttempted=yes");
                    diagnosticLog.AppendLine("retryWallCreated=" + (retryWallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("retryOverallCreated=" + (retryOverallCreated ? "yes" : "no"));
                    // The final flags come from the merged side result, so they combine the
                    // first-pass and retry outcomes.
                    diagnosticLog.AppendLine("finalWallCreated=" + (sideResult.WallChainCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("finalOverallCreated=" + (sideResult.OverallCreated ? "yes" : "no"));
                    diagnosticLog.AppendLine("failureReason=" + (sideResult.FailureReason ?? string.Empty));
                }

                // The audit reads the merged side result against the retry terminal and rewrites
                // its reference counts from the dimensions now in the document.
                LogActualV2WallAndOverallAudits(doc, diagnosticLog, side, sideResult, retryTerminal);
            }
        }
    }
}
