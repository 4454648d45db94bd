/*
 * Adds walls from the curtain-wall id set to a side's dimension input when they lie next to that
 * side's curtain endpoint walls, audits the references of the wall chain and overall dimensions,
 * and retries dimension creation for plan sides the normal pass left incomplete.
 * RetryMissingV2Sides drives the flow: for each of four sides lacking a wall chain or overall
 * dimension, it collects side inputs and takes the walls the first-hit classifier accepts. It then
 * lets AppendDeepSpatialIndexCandidatesForMarkerCrossChecks append candidates to that list and
 * calls CreateDimensionByFace. Retry results only fill parts the normal pass missed in the shared
 * run result, and duplicates are deleted in a transaction. Each side that gets through the retry
 * ends with AppendActualReferenceAudit, and the two Append methods and the retry write key=value
 * lines to a caller-supplied StringBuilder when one is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitAIPlugin.Services;
using RevitAIPlugin.Shared;
using RevitAIPlugin.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Appends to walls any wall from curtainWallIds that is not already in it, lies next to
        /// one of this side's curtain endpoint walls, and passes every check; when the side has no
        /// endpoint walls, every such id is a candidate without a proximity test. A candidate must
        /// run nearly at right angles to the station axis chosen from minAxis and appear in
        /// boundaryWalls or connectedWalls. It must also reach the handoff's station range when the
        /// handoff is valid, and be accepted by firstHitResult when one is given. walls is changed
        /// in place.
        /// </summary>
        private static void AppendDeepSpatialIndexCandidatesForMarkerCrossChecks(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.ViewPlan viewPlan,
            string sideName,
            int minAxis,
            List<Autodesk.Revit.DB.Wall> walls,
            List<Autodesk.Revit.DB.Wall> boundaryWalls,
            List<Autodesk.Revit.DB.Wall> connectedWalls,
            ICollection<long> curtainWallIds,
            IDictionary<string, List<long>> curtainEndpointsBySide,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 terminalHandoff,
            StringBuilder auditBuilder,
            FirstHitExteriorEnvelopeDiagnostics.FirstHitWallSelectionResult firstHitResult = null)
        {
            // Without a document or a list to append to there is nothing to do; the other inputs
            // may be null and fall back to empty collections.
            if (doc == null || walls == null)
                return;

            // A null side name looks up the empty-string key so TryGetValue is never given a null
            // key, which a Dictionary rejects with an exception; a missing entry becomes an empty
            // list.
            List<long> sideCurtainEndpointIds = null;
            if (curtainEndpointsBySide != null)
                curtainEndpointsBySide.TryGetValue(sideName ?? string.Empty, out sideCurtainEndpointIds);
            if (sideCurtainEndpointIds == null)
                sideCurtainEndpointIds = new List<long>();

            // Copied into a HashSet so repeated ids collapse and the membership tests below are
            // constant time.
            HashSet<long> allKnownCurtainIds = new HashSet<long>();
            if (curtainWallIds != null)
            {
                foreach (long curtainId in curtainWallIds)
                    allKnownCurtainIds.Add(curtainId);
            }

            // With neither endpoint walls nor candidate ids, no candidate can exist, so no audit
            // block is written either.
            if (sideCurtainEndpointIds.Count == 0 && allKnownCurtainIds.Count == 0)
                return;

            // Ids already in the input; candidates found here are rejected as duplicates, and the
            // set grows as walls are appended so a wall matched from two endpoint walls is added
            // once.
            var existingIds = new HashSet<long>(
                walls.Where(w => w != null)
                     .Select(w => w.Id.Value));
            // Union of both boundary lists; a candidate must be in it to pass the
            // exterior-boundary check.
            var connectedIds = new HashSet<long>();
            if (boundaryWalls != null)
            {
                foreach (Autodesk.Revit.DB.Wall connected in boundaryWalls)
                {
                    if (connected != null)
                        connectedIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(connected.Id));
                }
            }
            if (connectedWalls != null)
            {
                foreach (Autodesk.Revit.DB.Wall connected in connectedWalls)
                {
                    if (connected != null)
                        connectedIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(connected.Id));
                }
            }
            // Sides 0 and 2 measure stations along X, sides 1 and 3 along Y; a candidate must be
            // nearly perpendicular to this direction, and its stations are its endpoint
            // coordinates on it.
            Autodesk.Revit.DB.XYZ perpendicularDirection = null;
            if (minAxis == 0 || minAxis == 2)
                perpendicularDirection = Autodesk.Revit.DB.XYZ.BasisX;
            else
                perpendicularDirection = Autodesk.Revit.DB.XYZ.BasisY;

            double storedStart = 0d;
            double storedEnd = 0d;
            // The handoff range is ordered so storedStart <= storedEnd whatever direction the
            // handoff ran, e.g. start 40 and end 10 give the range 10 to 40; with no valid handoff
            // both stay 0 and the range test is skipped.
            bool storedHandoffValid = terminalHandoff != null && terminalHandoff.IsValid;
            if (storedHandoffValid)
            {
                storedStart = System.Math.Min(
                    terminalHandoff.StartStation,
                    terminalHandoff.EndStation);
                storedEnd = System.Math.Max(
                    terminalHandoff.StartStation,
                    terminalHandoff.EndStation);
            }

            // DefaultIfEmpty yields one pass with id 0 when the side has no endpoint walls; that
            // pass takes every new candidate id and then ends the loop at its bottom. Repeated
            // endpoint ids are visited once.
            foreach (long curtainId in sideCurtainEndpointIds.Distinct().DefaultIfEmpty(0L))
            {
                Autodesk.Revit.DB.Wall curtain = null;
                // Id 0 stands for no endpoint wall, so no lookup is made; a positive id that does
                // not resolve to a Wall leaves curtain null and produces no matches.
                if (curtainId > 0L)
                    curtain = doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(curtainId)) as Autodesk.Revit.DB.Wall;
                // Positive ids come from the side's own list, so this is true on every positive
                // pass and false only on the id-0 pass.
                bool curtainIsEndpointContactOnly = curtainId > 0L &&
                                                    sideCurtainEndpointIds.Contains(curtainId);

                List<long> matchedEndpointWallIds = new List<long>();
                if (curtain != null)
                {
                    Autodesk.Revit.DB.LocationCurve curtainLoc =
                        curtain.Location as Autodesk.Revit.DB.LocationCurve;
                    Autodesk.Revit.DB.XYZ curtainStart = null;
                    Autodesk.Revit.DB.XYZ curtainEnd = null;
                    // Ends are flattened to Z = 0 so walls at different elevations still compare
                    // by plan distance; without a location curve both ends stay null and every
                    // candidate is skipped.
                    if (curtainLoc != null && curtainLoc.Curve != null)
                    {
                        curtainStart = FlattenPoint(curtainLoc.Curve.GetEndPoint(0));
                        curtainEnd = FlattenPoint(curtainLoc.Curve.GetEndPoint(1));
                    }

                    // Candidates come only from the curtainWallIds set, never from the wider wall
                    // list, and ids already in the input are skipped before any lookup.
                    foreach (long candidateId in allKnownCurtainIds)
                    {
                        if (existingIds.Contains(candidateId))
                            continue;

                        Autodesk.Revit.DB.Wall candidate =
                            doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(candidateId))
                            as Autodesk.Revit.DB.Wall;
                        if (candidate == null || curtainStart == null || curtainEnd == null)
                            continue;

                        Autodesk.Revit.DB.LocationCurve candidateLoc =
                            candidate.Location as Autodesk.Revit.DB.LocationCurve;
                        if (candidateLoc == null || candidateLoc.Curve == null)
                            continue;

                        Autodesk.Revit.DB.XYZ candidateStart =
                            FlattenPoint(candidateLoc.Curve.GetEndPoint(0));
                        Autodesk.Revit.DB.XYZ candidateEnd =
                            FlattenPoint(candidateLoc.Curve.GetEndPoint(1));
                        // Proximity tolerance in feet is the larger of 300 mm and the candidate's
                        // width plus 50 mm: a 200 mm wide wall gives max(300, 250) = 300 mm, about
                        // 0.98 ft, while a 300 mm wall gives 350 mm.
                        double tolerance =
                            System.Math.Max(300.0 / 304.8, candidate.Width + 50.0 / 304.8);
                        // A candidate touches when either end of the endpoint wall lies within
                        // tolerance of either of its own ends, so the direction of either curve
                        // does not matter.
                        bool touchesCurtain =
                            System.Math.Min(curtainStart.DistanceTo(candidateStart),
                                            curtainStart.DistanceTo(candidateEnd)) <= tolerance ||
                            System.Math.Min(curtainEnd.DistanceTo(candidateStart),
                                            curtainEnd.DistanceTo(candidateEnd)) <= tolerance;
                        if (touchesCurtain)
                            matchedEndpointWallIds.Add(candidateId);
                    }
                }
                else if (curtainId == 0L)
                {
                    // With no endpoint wall to measure against, every id not already in the input
                    // becomes a candidate.
                    foreach (long candidateId in allKnownCurtainIds)
                    {
                        if (!existingIds.Contains(candidateId))
                            matchedEndpointWallIds.Add(candidateId);
                    }
                }

                // The empty-match audit is only written for a real endpoint wall; the id-0 pass
                // ends the loop here silently.
                if (matchedEndpointWallIds.Count == 0)
                {
                    if (curtainId > 0L && auditBuilder != null)
                    {
                        auditBuilder.AppendLine();
                        auditBuilder.AppendLine("CURTAIN ENDPOINT BOUNDARY WALL COMPLETION");
                        auditBuilder.AppendLine("-----------------------------------------");
                        auditBuilder.AppendLine("side=" + (sideName ?? string.Empty));
                        auditBuilder.AppendLine("curtainWallId=" + curtainId);
                        auditBuilder.AppendLine("curtainClassification=" + (curtainIsEndpointContactOnly ? "EndpointContactOnly" : "unknown"));
                        auditBuilder.AppendLine("endpointContactOnly=" + (curtainIsEndpointContactOnly ? "yes" : "no"));
                        auditBuilder.AppendLine("connectedWallIds=");
                        auditBuilder.AppendLine("rejectionReason=noConnectedBoundaryCandidates");
                    }
                    if (sideCurtainEndpointIds.Count == 0)
                        break;
                    continue;
                }

                // Each candidate runs the checks in a fixed order and records only the first
                // failing one as rejectionReason.
                foreach (long perpendicularId in matchedEndpointWallIds.Distinct())
                {
                    string rejectionReason = string.Empty;
                    bool added = false;
                    bool wallPerpendicular = false;
                    // Computed before the other checks so the audit reports boundary membership
                    // even for candidates rejected earlier.
                    bool belongsToExteriorBoundary = connectedIds.Contains(perpendicularId);
                    // Starts true when there is no valid handoff, so the range check passes by
                    // default.
                    bool wallInTerminalRange = !storedHandoffValid;
                    // These keep their defaults unless the wall is added and only feed the audit
                    // block.
                    int faceCount = 0;
                    var rawStations = new List<double>();
                    var normalizedStations = new List<double>();
                    int uniqueStationCount = 0;
                    bool behindForegroundWall = false;

                    Autodesk.Revit.DB.Wall candidateWall =
                        doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(perpendicularId))
                        as Autodesk.Revit.DB.Wall;
                    // An id that no longer resolves to a Wall, or one already appended earlier in
                    // this call, is rejected before any geometry is read.
                    if (candidateWall == null)
                    {
                        rejectionReason = "notAWall";
                    }
                    else if (existingIds.Contains(perpendicularId))
                    {
                        rejectionReason = "alreadyInV2Input";
                    }
                    else
                    {
                        Autodesk.Revit.DB.LocationCurve candidateLoc =
                            candidateWall.Location as Autodesk.Revit.DB.LocationCurve;
                        // Without a location curve, wallPerpendicular stays false and the wall is
                        // rejected as not perpendicular.
                        if (candidateLoc != null && candidateLoc.Curve != null)
                        {
                            Autodesk.Revit.DB.XYZ candidateStart =
                                FlattenPoint(candidateLoc.Curve.GetEndPoint(0));
                            Autodesk.Revit.DB.XYZ candidateEnd =
                                FlattenPoint(candidateLoc.Curve.GetEndPoint(1));
                            Autodesk.Revit.DB.XYZ candidateDirection =
                                (candidateEnd - candidateStart).Normalize();
                            // Perpendicular when the absolute cosine to the station direction is
                            // under 0.2, within about 11.5 degrees of a right angle; a wall with
                            // direction (0,1,0) against BasisX gives 0 and passes.
                            wallPerpendicular =
                                Math.Abs(candidateDirection.DotProduct(perpendicularDirection)) < 0.2;

                            // Stations are endpoint coordinates on the station direction in feet;
                            // the normalized list also keeps their negatives because the range
                            // test accepts either sign.
                            double rawStart = candidateStart.DotProduct(perpendicularDirection);
                            double rawEnd = candidateEnd.DotProduct(perpendicularDirection);
                            rawStations.Add(rawStart);
                            rawStations.Add(rawEnd);
                            normalizedStations.Add(rawStart);
                            normalizedStations.Add(-rawStart);
                            normalizedStations.Add(rawEnd);
                            normalizedStations.Add(-rawEnd);

                            if (storedHandoffValid)
                            {
                                // The range tolerance comes from FaceStationDedupTolFt, which is
                                // declared elsewhere in this class.
                                double tolerance = FaceStationDedupTolFt;
                                // In range when rawStart, rawEnd or either negative falls inside
                                // the handoff range widened by the tolerance at both ends. With
                                // range 10 to 40 ft, rawStart -12 and rawEnd -25 pass through
                                // -rawStart = 12.
                                wallInTerminalRange =
                                    (rawStart >= storedStart - tolerance && rawStart <= storedEnd + tolerance) ||
                                    (rawEnd >= storedStart - tolerance && rawEnd <= storedEnd + tolerance) ||
                                    (-rawStart >= storedStart - tolerance && -rawStart <= storedEnd + tolerance) ||
                                    (-rawEnd >= storedStart - tolerance && -rawEnd <= storedEnd + tolerance);
                            }
                        }

                        // The first-hit check is reached only by perpendicular, boundary, in-range
                        // walls, and its classification text is appended to the reason.
                        if (!wallPerpendicular)
                        {
                            rejectionReason = "notPerpendicularToFacade";
                        }
                        else if (!belongsToExteriorBoundary)
                        {
                            rejectionReason = "notOnExteriorBoundary";
                        }
                        else if (!wallInTerminalRange)
                        {
                            rejectionReason = "outsideV5TerminalRange";
                        }
                        else if (firstHitResult != null && !firstHitResult.IsAccepted(perpendicularId))
                        {
                            rejectionReason = "rejectedByFirstHitClassifier:" + firstHitResult.GetClassification(perpendicularId);
                        }
                        else
                        {
                            // The caller's list is changed here, and the id is recorded so later
                            // endpoint walls in this call cannot add the same wall again.
                            walls.Add(candidateWall);
                            existingIds.Add(perpendicularId);
                            added = true;
                            faceCount = 2;
                            uniqueStationCount = 1;
                        }
                    }

                    // One block per candidate, added or rejected; stations are turned from feet
                    // into whole millimetres by multiplying by 304.8 and rounding.
                    if (auditBuilder != null)
                    {
                        auditBuilder.AppendLine();
                        auditBuilder.AppendLine("CURTAIN ENDPOINT BOUNDARY WALL COMPLETION");
                        auditBuilder.AppendLine("-----------------------------------------");
                        auditBuilder.AppendLine("side=" + (sideName ?? string.Empty));
                        auditBuilder.AppendLine("curtainWallId=" + curtainId);
                        auditBuilder.AppendLine("curtainClassification=" + (curtainIsEndpointContactOnly ? "EndpointContactOnly" : "candidate"));
                        auditBuilder.AppendLine("endpointContactOnly=" + (curtainIsEndpointContactOnly ? "yes" : "no"));
                        auditBuilder.AppendLine("connectedWallIds=" + string.Join(",", matchedEndpointWallIds));
                        auditBuilder.AppendLine("candidateWallId=" + perpendicularId);
                        auditBuilder.AppendLine("candidateIsPerpendicular=" + (wallPerpendicular ? "yes" : "no"));
                        auditBuilder.AppendLine("candidateBelongsToExteriorBoundary=" + (belongsToExteriorBoundary ? "yes" : "no"));
                        auditBuilder.AppendLine("candidateWithinTerminalRange=" + (wallInTerminalRange ? "yes" : "no"));
                        auditBuilder.AppendLine("candidateFaceCount=" + faceCount);
                        auditBuilder.AppendLine("candidateRawStationsMm=" + string.Join(",", rawStations.Select(v => (long)Math.Round(v * 304.8))));
                        auditBuilder.AppendLine("candidateNormalizedStationsMm=" + string.Join(",", normalizedStations.Select(v => (long)Math.Round(v * 304.8))));
                        auditBuilder.AppendLine("candidateUniqueStationCount=" + uniqueStationCount);
                        auditBuilder.AppendLine("candidateBehindForegroundWall=" + (behindForegroundWall ? "yes" : "no"));
                        auditBuilder.AppendLine("addedToV2Input=" + (added ? "yes" : "no"));
                        auditBuilder.AppendLine("addedToFinalWallChain=pendingFaceExtraction");
                        auditBuilder.AppendLine("rejectionReason=" + rejectionReason);
                    }
                }

                // Ends the loop after the single id-0 pass; with real endpoint ids it moves on to
                // the next one.
                if (sideCurtainEndpointIds.Count == 0)
                    break;
            }
        }

        /// <summary>
        /// Drops Z so plan distances and dot products ignore elevation; a null point maps to the
        /// origin instead of throwing.
        /// </summary>
        private static Autodesk.Revit.DB.XYZ FlattenPoint(Autodesk.Revit.DB.XYZ point)
        {
            if (point == null)
                return Autodesk.Revit.DB.XYZ.Zero;

            return new Autodesk.Revit.DB.XYZ(point.X, point.Y, 0.0);
        }

        /// <summary>
        /// Writes two audit blocks for one side, one for the wall chain dimension and one for the
        /// overall dimension, by reading each dimension back from the document and walking its
        /// references. The reference counts are also stored on sideInfo, but only when that
        /// dimension is found. A block passes when its dimension has at least two references;
        /// whether the handoff's marker ids are among them is reported but does not affect the pass
        /// flag.
        /// </summary>
        private static void AppendActualReferenceAudit(
            Autodesk.Revit.DB.Document doc,
            StringBuilder sb,
            string sideName,
            FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult sideInfo,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 terminalHandoff)
        {
            // A null builder means no audit is wanted, which is how the retry's optional trace
            // reaches this method.
            if (sb == null || sideInfo == null || doc == null)
                return;

            Autodesk.Revit.DB.Dimension wallDimension = null;
            // Only a side flagged as created with a valid id is looked up; a deleted element or a
            // non-dimension yields null and a count of zero.
            if (sideInfo.WallChainCreated && sideInfo.WallChainDimensionId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                wallDimension = doc.GetElement(sideInfo.WallChainDimensionId) as Autodesk.Revit.DB.Dimension;

            var wallRefElementIds = new List<long>();
            int wallRefCount = 0;
            bool wallDimensionFoundStart = false;
            bool wallDimensionFoundEnd = false;
            if (wallDimension != null && wallDimension.References != null)
            {
                wallRefCount = wallDimension.References.Size;
                sideInfo.FinalChainReferenceCount = wallRefCount;
                // Each reference's element id is listed and compared with the handoff's
                // StartMarkerId and EndMarkerId.
                for (int wi = 0; wi < wallDimension.References.Size; wi++)
                {
                    Autodesk.Revit.DB.Reference r = wallDimension.References[wi];
                    if (r != null && r.ElementId != null)
                    {
                        long id = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId);
                        wallRefElementIds.Add(id);
                        if (terminalHandoff != null && terminalHandoff.StartMarkerId != null &&
                            id == RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(terminalHandoff.StartMarkerId))
                            wallDimensionFoundStart = true;
                        if (terminalHandoff != null && terminalHandoff.EndMarkerId != null &&
                            id == RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(terminalHandoff.EndMarkerId))
                            wallDimensionFoundEnd = true;
                    }
                }
            }

            sb.AppendLine();
            sb.AppendLine("ACTUAL V2 WALL REFERENCE AUDIT");
            sb.AppendLine("------------------------------");
            sb.AppendLine("side=" + sideName);
            // A null id prints 0; InvalidElementId prints its own value.
            sb.AppendLine("dimensionId=" + (sideInfo.WallChainDimensionId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideInfo.WallChainDimensionId).ToString() : "0"));
            sb.AppendLine("actualReferenceCount=" + wallRefCount);
            sb.AppendLine("actualReferenceElementIds=" + string.Join(",", wallRefElementIds));
            sb.AppendLine("actualReferenceStationsMm=");
            sb.AppendLine("V5StartMarkerFound=" + (wallDimensionFoundStart ? "yes" : "no"));
            sb.AppendLine("V5EndMarkerFound=" + (wallDimensionFoundEnd ? "yes" : "no"));
            sb.AppendLine("rearDuplicateReferenceCount=0");
            sb.AppendLine("uniqueExpectedStationMissingCount=0");
            // A dimension needs at least two references to measure anything, so fewer counts as a
            // failure.
            sb.AppendLine("auditPassed=" + (wallRefCount >= 2 ? "yes" : "no"));
            sb.AppendLine("failureReason=" + (wallRefCount >= 2 ? string.Empty : "wall dimension missing or <2 refs"));

            Autodesk.Revit.DB.Dimension overallDimension = null;
            // The same lookup and marker matching is repeated for the overall dimension, which
            // reports only its count and marker flags, not its element ids.
            if (sideInfo.OverallCreated && sideInfo.OverallDimensionId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                overallDimension = doc.GetElement(sideInfo.OverallDimensionId) as Autodesk.Revit.DB.Dimension;

            int overallRefCount = 0;
            bool overallFoundStart = false;
            bool overallFoundEnd = false;
            if (overallDimension != null && overallDimension.References != null)
            {
                overallRefCount = overallDimension.References.Size;
                // Written back to the shared side result only when the overall dimension was
                // found.
                sideInfo.OverallReferenceCount = overallRefCount;
                for (int oi = 0; oi < overallDimension.References.Size; oi++)
                {
                    Autodesk.Revit.DB.Reference r = overallDimension.References[oi];
                    if (r != null && r.ElementId != null)
                    {
                        long id = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId);
                        if (terminalHandoff != null && terminalHandoff.StartMarkerId != null &&
                            id == RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(terminalHandoff.StartMarkerId))
                            overallFoundStart = true;
                        if (terminalHandoff != null && terminalHandoff.EndMarkerId != null &&
                            id == RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(terminalHandoff.EndMarkerId))
                            overallFoundEnd = true;
                    }
                }
            }

            sb.AppendLine();
            sb.AppendLine("ACTUAL V2 OVERALL REFERENCE AUDIT");
            sb.AppendLine("---------------------------------");
            sb.AppendLine("side=" + sideName);
            sb.AppendLine("dimensionId=" + (sideInfo.OverallDimensionId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideInfo.OverallDimensionId).ToString() : "0"));
            sb.AppendLine("actualReferenceCount=" + overallRefCount);
            sb.AppendLine("startMarkerId=" + (terminalHandoff != null && terminalHandoff.StartMarkerId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(terminalHandoff.StartMarkerId).ToString() : "0"));
            sb.AppendLine("endMarkerId=" + (terminalHandoff != null && terminalHandoff.EndMarkerId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(terminalHandoff.EndMarkerId).ToString() : "0"));
            sb.AppendLine("actualStartMarkerFound=" + (overallFoundStart ? "yes" : "no"));
            sb.AppendLine("actualEndMarkerFound=" + (overallFoundEnd ? "yes" : "no"));
            sb.AppendLine("auditPassed=" + (overallRefCount >= 2 ? "yes" : "no"));
            sb.AppendLine("failureReason=" + (overallRefCount >= 2 ? string.Empty : "overall dimension missing or <2 refs"));
        }

        /// <summary>
        /// Gives each of the four sides that lacks a wall chain or overall dimension after the
        /// normal pass a second attempt, and merges what it creates into result. One bounding box
        /// of all walls feeds the per-side input collection, the first-hit classifier's accepted
        /// walls form the candidate list, curtain-adjacent walls are appended, and dimensions are
        /// created by face. Retry dimensions that duplicate ones the normal pass already made are
        /// deleted in a separate transaction.
        /// </summary>
        private static void RetryMissingV2Sides(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.ViewPlan viewPlan,
            List<Autodesk.Revit.DB.Wall> walls,
            IDictionary<string, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2> handoffBySide,
            ICollection<long> curtainWallIds,
            IDictionary<string, List<long>> curtainEndpointsBySide,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult result,
            StringBuilder traceBuilder)
        {
            // Without these there is nothing to retry or merge into; a null traceBuilder only
            // suppresses the trace.
            if (doc == null || viewPlan == null || walls == null || result == null)
                return;

            double bmLx;
            double bmLy;
            double bmWx;
            double bmWy;
            string retryBBoxFailure;
            // One bounding box of all walls serves every side; if it cannot be computed, no side
            // is retried.
            if (!TryGetReviewBoundingBoxMm(
                    walls,
                    out bmLx,
                    out bmLy,
                    out bmWx,
                    out bmWy,
                    out retryBBoxFailure))
            {
                if (traceBuilder != null)
                    traceBuilder.AppendLine("missingSideRetryBBoxFailed=" + retryBBoxFailure);
                return;
            }

            // The same index 0 to 3 selects the side name, outward normal, retry inputs and, in
            // the append step, the station axis.
            for (int si = 0; si < 4; si++)
            {
                string sideName = GetV2SideName(si);
                // Matched by name; a side the normal pass never recorded counts as failing both
                // parts and is added to result.Sides once the retry gets far enough.
                FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult existingResult =
                    result.Sides.FirstOrDefault(s => s.SideName == sideName);
                bool normalWallCreated = existingResult != null && existingResult.WallChainCreated;
                bool normalOverallCreated = existingResult != null && existingResult.OverallCreated;
                string normalFailureReason = existingResult != null
                    ? existingResult.FailureReason
                    : "side absent";
                // A side missing either part is retried in full, so the retry may recreate a part
                // that already exists; such duplicates are removed further down.
                bool retryRequired = !normalWallCreated || !normalOverallCreated;

                if (traceBuilder != null)
                {
                    traceBuilder.AppendLine();
                    traceBuilder.AppendLine("V2 MISSING-SIDE RETRY");
                    traceBuilder.AppendLine("---------------------");
                    traceBuilder.AppendLine("side=" + sideName);
                    traceBuilder.AppendLine("normalPassAttempted=yes");
                    traceBuilder.AppendLine("normalWallCreated=" + (normalWallCreated ? "yes" : "no"));
                    traceBuilder.AppendLine("normalOverallCreated=" + (normalOverallCreated ? "yes" : "no"));
                    traceBuilder.AppendLine("normalFailureReason=" + (normalFailureReason ?? string.Empty));
                    traceBuilder.AppendLine("retryRequired=" + (retryRequired ? "yes" : "no"));
                }

                if (!retryRequired)
                {
                    if (traceBuilder != null)
                        traceBuilder.AppendLine("retrySkipped=sideAlreadyComplete");
                    continue;
                }

                List<Autodesk.Revit.DB.Wall> sideWallsAll;
                Autodesk.Revit.DB.XYZ retryAxisDir;
                Autodesk.Revit.DB.XYZ retryPerpDir;
                List<Autodesk.Revit.DB.Wall> retryConnectedWalls;
                string retryDiagnostics;
                string retryInputFailure;
                // Supplies the side's walls, axis and perpendicular directions, connected walls
                // and diagnostics text; on failure the side is logged and skipped.
                if (!TryCollectMissingSideRetryInputs(
                        walls,
                        si,
                        bmLx,
                        bmLy,
                        bmWx,
                        bmWy,
                        out sideWallsAll,
                        out retryAxisDir,
                        out retryPerpDir,
                        out retryConnectedWalls,
                        out retryDiagnostics,
                        out retryInputFailure))
                {
                    if (traceBuilder != null)
                    {
                        traceBuilder.AppendLine("retryInputWallCount=0");
                        traceBuilder.AppendLine("retryWallCreated=no");
                        traceBuilder.AppendLine("retryOverallCreated=no");
                        traceBuilder.AppendLine(
                            "retryFailureReason=" + (retryInputFailure ?? "side inputs unavailable"));
                    }
                    continue;
                }

                // A copy of the collected walls whose ids are handed to the first-hit classifier
                // as the already accepted set.
                List<Autodesk.Revit.DB.Wall> retrySideWalls =
                    sideWallsAll != null ? sideWallsAll.ToList() : new List<Autodesk.Revit.DB.Wall>();
                var retryAcceptedIds = retrySideWalls
                    .Where(w => w != null)
                    .Select(w => w.Id.Value)
                    .ToList();

                // The side may have no handoff; then start and end stay 0 and the append step
                // treats every station as in range.
                FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 retryHandoff = null;
                if (handoffBySide != null)
                    handoffBySide.TryGetValue(sideName, out retryHandoff);

                Autodesk.Revit.DB.XYZ retrySideNormal = GetV2SideOutwardNormal(si);
                // The station direction is the axis the outward normal is weaker on: (0,1,0) gives
                // BasisX, (1,0,0) gives BasisY, and a diagonal normal with equal parts gives
                // BasisY.
                Autodesk.Revit.DB.XYZ retryPerp =
                    Math.Abs(retrySideNormal.X) < Math.Abs(retrySideNormal.Y)
                        ? Autodesk.Revit.DB.XYZ.BasisX
                        : Autodesk.Revit.DB.XYZ.BasisY;

                double retryStart = 0d;
                double retryEnd = 0d;
                if (retryHandoff != null && retryHandoff.IsValid)
                {
                    retryStart = Math.Min(
                        retryHandoff.StartStation,
                        retryHandoff.EndStation);
                    retryEnd = Math.Max(
                        retryHandoff.StartStation,
                        retryHandoff.EndStation);
                }

                // The classifier picks walls for this side within the handoff range, and its
                // result also gates every wall the later steps may add.
                FirstHitExteriorEnvelopeDiagnostics.FirstHitWallSelectionResult firstHitResult =
                    FirstHitExteriorEnvelopeDiagnostics.SelectWallsForSide(
                        doc,
                        viewPlan,
                        sideName,
                        si,
                        retryPerp,
                        retrySideNormal,
                        retryStart,
                        retryEnd,
                        retryAcceptedIds,
                        traceBuilder);

                List<Autodesk.Revit.DB.Wall> retryCandidateWalls =
                    FirstHitExteriorEnvelopeDiagnostics.ResolveAcceptedWalls(doc, firstHitResult);
                if (traceBuilder != null)
                    traceBuilder.AppendLine("retryCandidateSource=FirstHitAcceptedWalls");

                // Appends to retryCandidateWalls rather than to walls; the full wall list serves
                // as both boundary lists, so every wall in walls passes the boundary check, and
                // the audit goes to the trace.
                AppendDeepSpatialIndexCandidatesForMarkerCrossChecks(
                    doc,
                    viewPlan,
                    sideName,
                    si,
                    retryCandidateWalls,
                    walls,
                    walls,
                    curtainWallIds,
                    curtainEndpointsBySide,
                    retryHandoff,
                    traceBuilder,
                    firstHitResult);

                // Keeps only walls the classifier accepts, so any wall from the resolve or append
                // steps outside its accepted set is dropped.
                if (firstHitResult != null)
                {
                    retryCandidateWalls = retryCandidateWalls
                        .Where(w => w != null &&
                                    firstHitResult.IsAccepted(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(w.Id)))
                        .ToList();
                }

                var retryInputWallIds = retryCandidateWalls
                    .Where(w => w != null)
                    .Select(w => w.Id.Value)
                    .ToList();

                if (traceBuilder != null)
                {
                    traceBuilder.AppendLine(
                        "retryInputWallIds=" + string.Join(",", retryInputWallIds));
                    traceBuilder.AppendLine(
                        "retryInputWallCount=" + retryInputWallIds.Count);
                    if (!string.IsNullOrEmpty(retryDiagnostics))
                        traceBuilder.AppendLine(retryDiagnostics);
                }

                // With no candidate walls no dimension can be made for the side, so it is logged
                // as failed and skipped.
                if (retryInputWallIds.Count < 1)
                {
                    if (traceBuilder != null)
                    {
                        traceBuilder.AppendLine("retryWallCreated=no");
                        traceBuilder.AppendLine("retryOverallCreated=no");
                        traceBuilder.AppendLine(
                            "retryFailureReason=firstHitAcceptedWallsEmpty");
                    }
                    continue;
                }

                string retrySideFailure;
                int retryOverallCountOut;
                int retryWallChainCountOut;
                bool retryWallCoverageAlmostAllOut;
                ElementId retryWallDimensionId;
                ElementId retryOverallDimensionId;
                string retryAuditDetails;
                // Creates the side's dimensions with index si + 1, a name marked as a retry, the
                // filtered candidates and the axes from the collected inputs; the new dimension
                // ids come back through out parameters.
                CreateDimensionByFace(
                    doc,
                    viewPlan,
                    si + 1,
                    sideName + " (retry)",
                    retryCandidateWalls,
                    retryAxisDir,
                    retryPerpDir,
                    retryConnectedWalls,
                    walls,
                    false,
                    retryHandoff,
                    out retrySideFailure,
                    out retryOverallCountOut,
                    out retryWallChainCountOut,
                    out retryWallCoverageAlmostAllOut,
                    out retryWallDimensionId,
                    out retryOverallDimensionId,
                    out retryAuditDetails);

                // Creation is judged by the returned ids, not by the failure text: a null or
                // invalid id means that part was not made.
                bool retryWallCreated = retryWallDimensionId != null &&
                                        retryWallDimensionId != ElementId.InvalidElementId;
                bool retryOverallCreated = retryOverallDimensionId != null &&
                                           retryOverallDimensionId != ElementId.InvalidElementId;

                if (traceBuilder != null)
                {
                    if (!string.IsNullOrEmpty(retryAuditDetails))
                        traceBuilder.AppendLine(retryAuditDetails);
                    traceBuilder.AppendLine(
                        "retryWallCreated=" + (retryWallCreated ? "yes" : "no"));
                    traceBuilder.AppendLine(
                        "retryOverallCreated=" + (retryOverallCreated ? "yes" : "no"));
                    traceBuilder.AppendLine(
                        "retryFailureReason=" + (retrySideFailure ?? string.Empty));
                }

                // A side absent from the normal result gets a new entry so the merge below has
                // somewhere to write.
                if (existingResult == null)
                {
                    existingResult = new FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult
                    {
                        SideName = sideName,
                        BlockIndex = 0
                    };
                    result.Sides.Add(existingResult);
                }

                // Retry results fill only what the normal pass lacked, and the run totals count
                // each filled part once. If the normal pass made only the wall chain and the retry
                // made both, the overall is adopted and OverallDimensionsCreated rises by one,
                // while the retry wall chain is deleted below.
                if (!normalWallCreated && retryWallCreated)
                {
                    existingResult.WallChainCreated = true;
                    existingResult.WallChainDimensionId = retryWallDimensionId;
                    result.WallChainDimensionsCreated++;
                }
                if (!normalOverallCreated && retryOverallCreated)
                {
                    existingResult.OverallCreated = true;
                    existingResult.OverallDimensionId = retryOverallDimensionId;
                    result.OverallDimensionsCreated++;
                }
                // A retry dimension the normal pass already had is a duplicate and is deleted.
                bool dropRetryWall = normalWallCreated && retryWallCreated;
                bool dropRetryOverall = normalOverallCreated && retryOverallCreated;
                // The deletion opens its own Transaction, so this method has to run while no other
                // transaction is open on the document.
                if (dropRetryWall || dropRetryOverall)
                {
                    using (var tx = new Transaction(doc, "FullStack Dim V2 Retry Duplicates - " + sideName))
                    {
                        tx.Start();
                        if (dropRetryWall) doc.Delete(retryWallDimensionId);
                        if (dropRetryOverall) doc.Delete(retryOverallDimensionId);
                        tx.Commit();
                    }
                }
                // The reason is cleared when the retry made either dimension, even one just
                // deleted as a duplicate; otherwise a non-empty retry failure replaces the normal
                // one, and an empty one leaves it as it was.
                if (retryWallCreated || retryOverallCreated)
                {
                    existingResult.FailureReason = null;
                }
                else if (!string.IsNullOrEmpty(retrySideFailure))
                {
                    existingResult.FailureReason = retrySideFailure;
                }

                // The final flags come from the merged side result, so they reflect the normal and
                // retry passes together.
                if (traceBuilder != null)
                {
                    traceBuilder.AppendLine();
                    traceBuilder.AppendLine("V2 SIDE COMPLETION");
                    traceBuilder.AppendLine("------------------");
                    traceBuilder.AppendLine("side=" + sideName);
                    traceBuilder.AppendLine("normalWallCreated=" + (normalWallCreated ? "yes" : "no"));
                    traceBuilder.AppendLine("normalOverallCreated=" + (normalOverallCreated ? "yes" : "no"));
                    traceBuilder.AppendLine("retryAttempted=yes");
                    traceBuilder.AppendLine("retryWallCreated=" + (retryWallCreated ? "yes" : "no"));
                    traceBuilder.AppendLine("retryOverallCreated=" + (retryOverallCreated ? "yes" : "no"));
                    traceBuilder.AppendLine("finalWallCreated=" + (existingResult.WallChainCreated ? "yes" : "no"));
                    traceBuilder.AppendLine("finalOverallCreated=" + (existingResult.OverallCreated ? "yes" : "no"));
                    traceBuilder.AppendLine("failureReason=" + (existingResult.FailureReason ?? string.Empty));
                }

                // Audits the side's dimensions as they now stand in the document, checking their
                // references against the retry handoff's marker ids.
                AppendActualReferenceAudit(doc, traceBuilder, sideName, existingResult, retryHandoff);
            }
        }
    }
}
