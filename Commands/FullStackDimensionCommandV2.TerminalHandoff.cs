/*
 * Hands V5 overall-dimension terminal markers over to the V2 chain of wall face references, and
 * supplies plan-geometry tests for outward rays and facade connections.
 * ApplyV5TerminalHandoffToChainFaces projects each chain face onto perpDir and picks whether V2
 * stations must be negated to match the V5 range. It then asks ResolveV2PhysicalTerminal to snap
 * each V5 marker to the outside face of the accepted wall whose thickness contains it. The chain
 * is clipped to the terminal range, stripped of copies of the terminal outside faces, bracketed
 * with one terminal face ref at each end and sorted by station. FacesMatchTerminal is the shared
 * identity test behind the duplicate, inside-face and reordering helpers, and the resolved
 * terminals and diagnostic text are written back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Tests whether a wall segment lies beyond rayOrigin in the outward direction chosen by
        /// side: side 0 looks toward lower Y, side 2 toward higher Y, side 3 toward lower X, and
        /// any other value toward higher X. A segment counts only when it reaches the ray's line
        /// and sits more than ExposureForegroundTolFt past the origin.
        /// </summary>
        private static bool DoesOutwardRayHitWall(
            XYZ rayOrigin,
            XYZ outward,
            int side,
            XYZ segA,
            XYZ segB,
            double halfWidth)
        {
            // rt is the lateral reach of the ray: a wall is on the ray line when its centerline
            // comes within its half width plus the foreground tolerance.
            double rt = halfWidth + ExposureForegroundTolFt;
            if (side == 0 || side == 2)
            {
                double rayX = rayOrigin.X;
                double minX = Math.Min(segA.X, segB.X);
                double maxX = Math.Max(segA.X, segB.X);
                double minY = Math.Min(segA.Y, segB.Y);
                double maxY = Math.Max(segA.Y, segB.Y);
                // A segment parallel to the ray (nearly constant X with real length in Y) can only
                // be met end-on, so it must sit on the ray line and lie wholly beyond the origin.
                bool vertical = Math.Abs(segA.X - segB.X) <= rt && Math.Abs(segA.Y - segB.Y) > rt;
                if (vertical)
                {
                    if (Math.Abs(0.5 * (segA.X + segB.X) - rayX) > rt)
                        return false;
                    // Example: side 0 with origin Y=10 and a segment from Y=2 to Y=6 gives maxY 6
                    // < 10 - tol, a hit; a segment from Y=2 to Y=12 straddles the origin and is
                    // rejected.
                    return side == 0 ? maxY < rayOrigin.Y - ExposureForegroundTolFt : minY > rayOrigin.Y + ExposureForegroundTolFt;
                }

                // Any other segment is treated as crossing the ray: the ray's X must fall inside
                // its X extent widened by rt, and its midpoint Y decides which side of the origin
                // it is on.
                if (rayX < minX - rt || rayX > maxX + rt)
                    return false;
                // Example: side 0, origin (5,10), segment (0,2)-(10,2): X=5 lies in [0-rt, 10+rt]
                // and wy=2 < 10 - tol, so the wall is hit.
                double wy = 0.5 * (segA.Y + segB.Y);
                return side == 0 ? wy < rayOrigin.Y - ExposureForegroundTolFt : wy > rayOrigin.Y + ExposureForegroundTolFt;
            }

            // Sides 1 and 3 mirror the branch above with X and Y swapped, the ray running along Y
            // = rayOrigin.Y.
            double rayY = rayOrigin.Y;
            double minX2 = Math.Min(segA.X, segB.X);
            double maxX2 = Math.Max(segA.X, segB.X);
            double minY2 = Math.Min(segA.Y, segB.Y);
            double maxY2 = Math.Max(segA.Y, segB.Y);
            // Here a horizontal segment is the one parallel to the ray, so it gets the same end-on
            // test as the vertical case above.
            bool horizontal = Math.Abs(segA.Y - segB.Y) <= rt && Math.Abs(segA.X - segB.X) > rt;
            if (horizontal)
            {
                if (Math.Abs(0.5 * (segA.Y + segB.Y) - rayY) > rt)
                    return false;
                return side == 3 ? maxX2 < rayOrigin.X - ExposureForegroundTolFt : minX2 > rayOrigin.X + ExposureForegroundTolFt;
            }

            // Crossing segments must cover the ray's Y within rt; the midpoint X then decides
            // whether the wall lies on the outward side.
            if (rayY < minY2 - rt || rayY > maxY2 + rt)
                return false;
            double wx = 0.5 * (segA.X + segB.X);
            return side == 3 ? wx < rayOrigin.X - ExposureForegroundTolFt : wx > rayOrigin.X + ExposureForegroundTolFt;
        }

        /// <summary>
        /// Returns true when perp meets at least one facade wall; the matching element id values
        /// come back through connectedVisibleIds, which is never null because
        /// FindConnectedFacadeIds returns an empty list on bad input.
        /// </summary>
        private static bool DoesPerpendicularWallConnectToVisibleFacade(
            Wall perp,
            List<Wall> visibleFacade,
            out List<long> connectedVisibleIds)
        {
            connectedVisibleIds = FindConnectedFacadeIds(perp, visibleFacade);
            return connectedVisibleIds.Count > 0;
        }

        /// <summary>
        /// Collects id values of facade walls whose plan segment meets perp's. Null inputs or a
        /// perp without a plan segment give an empty list, and facade walls without a segment are
        /// skipped.
        /// </summary>
        private static List<long> FindConnectedFacadeIds(Wall perp, List<Wall> facadeWalls)
        {
            var ids = new List<long>();
            if (perp == null || facadeWalls == null)
                return ids;
            if (!TryGetWallPlanSegment(perp, out var b0, out var b1))
                return ids;
            double perpR = GetWallHalfWidth(perp);
            foreach (var fw in facadeWalls)
            {
                if (!TryGetWallPlanSegment(fw, out var f0, out var f1))
                    continue;
                // The tolerance adds both half widths to FacadeConnectTolFt, so centerlines that
                // stop short of each other by up to the walls' combined half thickness still count
                // as joined, for example one wall ending against the other's face.
                double tol = FacadeConnectTolFt + perpR + GetWallHalfWidth(fw);
                if (SegmentsIntersectOrTouchPlan(b0, b1, f0, f1, tol))
                    ids.Add(GalroLiaElementIdCompat.GetValue(fw.Id));
            }

            return ids;
        }

        /// <summary>
        /// Rewrites chainFaces in place so it runs between the two V5 terminals. chainFaces is left
        /// untouched when inputs are missing, emptied on a station basis mismatch, and otherwise
        /// replaced with the clipped, bracketed and reordered list. The FaceRefInfo objects are
        /// shared with the caller, so the mirroring below changes their Origin values even when
        /// chainFaces is later cleared.
        /// </summary>
        private static void ApplyV5TerminalHandoffToChainFaces(
            Document doc,
            View activeView,
            List<FaceRefInfo> chainFaces,
            XYZ perpDir,
            XYZ outwardDirection,
            List<Wall> acceptedWalls,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 v5Terminals,
            out int outsideRemoved,
            out bool overallUsesV5Markers,
            out int internalBeforeRangeFilter,
            out int internalAfterRangeFilter,
            out bool stationBasisMismatch,
            out string stationBasisDiag,
            out string v2TerminalResolutionDiag)
        {
            // Every out is reset first so an early return leaves defined, neutral values.
            outsideRemoved = 0;
            overallUsesV5Markers = false;
            internalBeforeRangeFilter = 0;
            internalAfterRangeFilter = 0;
            stationBasisMismatch = false;
            stationBasisDiag = null;
            v2TerminalResolutionDiag = null;

            if (chainFaces == null || perpDir == null || v5Terminals == null || !v5Terminals.IsValid)
                return;

            // V5 may list its terminals in either order; the basis comparison needs them as min
            // and max.
            double startStation = Math.Min(v5Terminals.StartStation, v5Terminals.EndStation);
            double endStation = Math.Max(v5Terminals.StartStation, v5Terminals.EndStation);
            double dedupTol = FaceStationDedupTolFt;
            double oneMm = V2TerminalOneMmFt;

            // Only faces with both a reference and an origin take part; the others are not carried
            // into the rewritten chain.
            List<FaceRefInfo> internalV5 = chainFaces.Where(f => f != null && f.Reference != null && f.Origin != null).ToList();
            internalBeforeRangeFilter = internalV5.Count;
            var rawStations = internalV5.Select(f => f.Origin.DotProduct(perpDir)).ToList();
            double rawMinS = 0, rawMaxS = 0, negMinS = 0, negMaxS = 0;
            if (rawStations.Count > 0)
            {
                rawMinS = rawStations.Min();
                rawMaxS = rawStations.Max();
                negMinS = rawStations.Select(s => -s).Min();
                negMaxS = rawStations.Select(s => -s).Max();
            }

            // Decides whether V2 stations are measured with the opposite sign to V5. Example: V2
            // stations 2..8 against V5 terminals -8..-2 give identity error 10+10=20 and negated
            // error 0, so Negated is chosen; the 1e-9 margin keeps Identity on a tie.
            double errIdentity = Math.Abs(rawMinS - startStation) + Math.Abs(rawMaxS - endStation);
            double errNegated = Math.Abs(negMinS - startStation) + Math.Abs(negMaxS - endStation);
            bool v2RangeUsesNegatedSigned = errNegated + 1e-9 < errIdentity;
            string v2RangeBasisSelectedForRangeMatch = v2RangeUsesNegatedSigned ? "Negated" : "Identity";

            if (v2RangeUsesNegatedSigned)
            {
                // Mirrors each origin across the plane through the model origin normal to perpDir,
                // so with a unit perpDir its station d becomes -d; Z is flattened to 0.
                foreach (FaceRefInfo b in internalV5)
                {
                    double d = b.Origin.DotProduct(perpDir);
                    XYZ r = b.Origin - perpDir * (2.0 * d);
                    b.Origin = new XYZ(r.X, r.Y, 0.0);
                }
            }

            // Ids of accepted walls limit which walls ResolveV2PhysicalTerminal may use as
            // terminal walls.
            var acceptedWallIds = new HashSet<long>();
            if (acceptedWalls != null)
            {
                foreach (var w in acceptedWalls)
                {
                    if (w != null)
                        acceptedWallIds.Add(GalroLiaElementIdCompat.GetValue(w.Id));
                }
            }

            // The terminal at the lower station takes the minimum face as outside, whichever of
            // the V5 start or end lies there.
            bool v5StartIsMin = v5Terminals.StartStation <= v5Terminals.EndStation;
            var startPhysTerm = ResolveV2PhysicalTerminal(
                doc,
                v5Terminals.SideName,
                v5StartIsMin ? "Start" : "End",
                v5Terminals.StartMarkerReference,
                v5Terminals.StartMarkerId,
                v5Terminals.StartStation,
                internalV5,
                perpDir,
                acceptedWallIds);

            var endPhysTerm = ResolveV2PhysicalTerminal(
                doc,
                v5Terminals.SideName,
                v5StartIsMin ? "End" : "Start",
                v5Terminals.EndMarkerReference,
                v5Terminals.EndMarkerId,
                v5Terminals.EndStation,
                internalV5,
                perpDir,
                acceptedWallIds);

            // Roles are reset to the V5 labels here, replacing the station-based role that chose
            // which face counted as outside.
            startPhysTerm.TerminalRole = "Start";
            endPhysTerm.TerminalRole = "End";
            v5Terminals.ResolvedStartPhysicalTerminal = startPhysTerm;
            v5Terminals.ResolvedEndPhysicalTerminal = endPhysTerm;

            // A corrected terminal moves the range edge to its physical outside face; otherwise
            // the V5 marker station stands.
            double startStationForRange = startPhysTerm.CorrectionApplied ? startPhysTerm.SelectedOutsideFaceStation : v5Terminals.StartStation;
            double endStationForRange = endPhysTerm.CorrectionApplied ? endPhysTerm.SelectedOutsideFaceStation : v5Terminals.EndStation;
            double rangeMin = Math.Min(startStationForRange, endStationForRange);
            double rangeMax = Math.Max(startStationForRange, endStationForRange);

            var inRange = new List<FaceRefInfo>();
            foreach (FaceRefInfo b in internalV5)
            {
                double station = b.Origin.DotProduct(perpDir);
                // dedupTol widens both ends, so faces lying on a terminal within that tolerance
                // are kept.
                if (station < rangeMin - dedupTol || station > rangeMax + dedupTol)
                {
                    outsideRemoved++;
                    continue;
                }
                inRange.Add(b);
            }

            bool v2OutsideStartFaceFilteredUnused = false;
            bool v2OutsideEndFaceFilteredUnused = false;
            var filtered = new List<FaceRefInfo>();
            // Faces matching a terminal's outside face are dropped because BuildV2TerminalFaceRef
            // adds that terminal again below; a face matching both terminals is counted against
            // the start.
            foreach (FaceRefInfo b in inRange)
            {
                bool dupStart = IsDuplicateOfTerminalOutside(doc, b, startPhysTerm, startStationForRange, perpDir, oneMm);
                bool dupEnd = IsDuplicateOfTerminalOutside(doc, b, endPhysTerm, endStationForRange, perpDir, oneMm);
                if (dupStart) { v2OutsideStartFaceFilteredUnused = true; continue; }
                if (dupEnd) { v2OutsideEndFaceFilteredUnused = true; continue; }
                filtered.Add(b);
            }
            inRange = filtered;

            // Measured before the mismatch check so the failure diagnostics can also report
            // inside-face presence.
            bool insideStartPresent = IsInsideFacePresent(doc, inRange, startPhysTerm, perpDir, oneMm);
            bool insideEndPresent = IsInsideFacePresent(doc, inRange, endPhysTerm, perpDir, oneMm);

            internalAfterRangeFilter = inRange.Count;

            var basisSb = new System.Text.StringBuilder();
            basisSb.AppendLine("V2 TO V5 STATION BASIS RESOLUTION");
            basisSb.AppendLine("---------------------------------");
            basisSb.AppendLine("side=" + (v5Terminals.SideName ?? string.Empty));
            basisSb.AppendLine("rawV2StationMinMm=" + FtToMmRound(rawMinS));
            basisSb.AppendLine("rawV2StationMaxMm=" + FtToMmRound(rawMaxS));
            basisSb.AppendLine("negatedV2StationMinMm=" + FtToMmRound(negMinS));
            basisSb.AppendLine("negatedV2StationMaxMm=" + FtToMmRound(negMaxS));
            basisSb.AppendLine("V5TerminalMinMm=" + FtToMmRound(startStation));
            basisSb.AppendLine("V5TerminalMaxMm=" + FtToMmRound(endStation));
            basisSb.AppendLine("identityRangeErrorMm=" + FtToMmRound(errIdentity));
            basisSb.AppendLine("negatedRangeErrorMm=" + FtToMmRound(errNegated));
            basisSb.AppendLine("selectedTransform=" + v2RangeBasisSelectedForRangeMatch);
            basisSb.AppendLine("internalReferenceCountBefore=" + internalBeforeRangeFilter);
            basisSb.AppendLine("internalReferenceCountAfter=" + internalAfterRangeFilter);
            basisSb.AppendLine("referencesRemovedOutsideRange=" + outsideRemoved);
            // Resolved is reported when there was nothing to map, fewer than two faces, or any
            // face survived the range; only the case tested next counts as failure.
            basisSb.AppendLine("stationBasisResolved=" + ((internalBeforeRangeFilter == 0 || internalAfterRangeFilter > 0 || internalBeforeRangeFilter < 2) ? "yes" : "no"));

            // Two or more faces with none left inside the range means the V2 stations do not fall
            // within the V5 span under the chosen basis; the chain is emptied and no terminal
            // faces are added.
            if (internalBeforeRangeFilter >= 2 && internalAfterRangeFilter == 0)
            {
                stationBasisMismatch = true;
                overallUsesV5Markers = false;
                basisSb.AppendLine("failureReason=StationBasisMismatch");
                stationBasisDiag = basisSb.ToString().TrimEnd();
                v2TerminalResolutionDiag = BuildV2TerminalResolutionDiagnostics(
                    doc,
                    v5Terminals,
                    startPhysTerm,
                    endPhysTerm,
                    startStation,
                    endStation,
                    startStationForRange,
                    endStationForRange,
                    internalBeforeRangeFilter,
                    internalAfterRangeFilter,
                    outsideRemoved,
                    v2OutsideStartFaceFilteredUnused,
                    v2OutsideEndFaceFilteredUnused,
                    insideStartPresent,
                    insideEndPresent,
                    null,
                    perpDir,
                    false);
                chainFaces.Clear();
                return;
            }

            basisSb.AppendLine("failureReason=");
            stationBasisDiag = basisSb.ToString().TrimEnd();

            // Both terminal refs are built from inRange before either is inserted, so each takes
            // its sample point from the first surviving internal face, or from the model origin if
            // none remain.
            FaceRefInfo startV2 = BuildV2TerminalFaceRef(
                startPhysTerm,
                v5Terminals.StartMarkerReference,
                startStationForRange,
                perpDir,
                inRange);
            FaceRefInfo endV2 = BuildV2TerminalFaceRef(
                endPhysTerm,
                v5Terminals.EndMarkerReference,
                endStationForRange,
                perpDir,
                inRange);

            inRange.Insert(0, startV2);
            inRange.Add(endV2);
            // Sorting by station restores order after the terminal refs are added; OrderBy is
            // stable, so faces with equal stations keep their relative order.
            inRange = inRange.OrderBy(f => f.Origin.DotProduct(perpDir)).ToList();
            // Sorting alone can leave another face at the same or a lower station ahead of a
            // corrected outside face; these calls move that face to the front for the terminal at
            // the lower station and to the back for the other.
            ForceTerminalOutsideToEnd(doc, inRange, startPhysTerm, asStart: v5StartIsMin, perpDir, oneMm);
            ForceTerminalOutsideToEnd(doc, inRange, endPhysTerm, asStart: !v5StartIsMin, perpDir, oneMm);

            chainFaces.Clear();
            chainFaces.AddRange(inRange);
            overallUsesV5Markers = true;

            // Inside presence is measured again on the final chain, which now holds the inserted
            // terminal refs.
            insideStartPresent = IsInsideFacePresent(doc, chainFaces, startPhysTerm, perpDir, oneMm);
            insideEndPresent = IsInsideFacePresent(doc, chainFaces, endPhysTerm, perpDir, oneMm);

            v2TerminalResolutionDiag = BuildV2TerminalResolutionDiagnostics(
                doc,
                v5Terminals,
                startPhysTerm,
                endPhysTerm,
                startStation,
                endStation,
                startStationForRange,
                endStationForRange,
                internalBeforeRangeFilter,
                internalAfterRangeFilter,
                outsideRemoved,
                v2OutsideStartFaceFilteredUnused,
                v2OutsideEndFaceFilteredUnused,
                insideStartPresent,
                insideEndPresent,
                chainFaces,
                perpDir,
                true);
        }

        /// <summary>
        /// Tells whether face is the one a terminal will be represented by. A corrected terminal is
        /// matched by reference identity; otherwise any face within oneMm of fallbackStation
        /// counts, whatever element it belongs to.
        /// </summary>
        private static bool IsDuplicateOfTerminalOutside(
            Document doc,
            FaceRefInfo face,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult term,
            double fallbackStation,
            XYZ perpDir,
            double oneMm)
        {
            if (face == null || face.Reference == null || face.Origin == null)
                return false;
            if (term != null && term.CorrectionApplied && term.SelectedOutsideFaceReference != null)
                return FacesMatchTerminal(
                    doc,
                    face,
                    term.SelectedOutsideFaceReference,
                    term.SelectedOutsideFaceStableRepresentation,
                    term.SelectedOutsideFaceElementId,
                    term.SelectedOutsideFaceStation,
                    perpDir,
                    oneMm);
            double s = face.Origin.DotProduct(perpDir);
            return Math.Abs(s - fallbackStation) <= oneMm;
        }

        /// <summary>
        /// Reports whether the terminal wall's inner face appears in faces. With a correction it
        /// looks for the selected inside face; without one it looks for the marker reference
        /// itself, and only when the marker was found inside an accepted wall's thickness.
        /// </summary>
        private static bool IsInsideFacePresent(
            Document doc,
            List<FaceRefInfo> faces,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult term,
            XYZ perpDir,
            double oneMm)
        {
            if (faces == null || term == null)
                return false;
            if (term.CorrectionApplied && term.SelectedInsideFaceReference != null)
                return faces.Any(f => FacesMatchTerminal(
                    doc,
                    f,
                    term.SelectedInsideFaceReference,
                    term.SelectedInsideFaceStableRepresentation,
                    term.SelectedInsideFaceElementId,
                    term.SelectedInsideFaceStation,
                    perpDir,
                    oneMm));
            if (!term.MarkerInsideTerminalWallThickness)
                return false;
            return faces.Any(f => FacesMatchTerminal(
                doc,
                f,
                term.TerminalReferenceUsed,
                term.TerminalReferenceUsedStableRepresentation,
                term.TerminalReferenceUsedElementId,
                term.TerminalReferenceUsedStation,
                perpDir,
                oneMm));
        }

        /// <summary>
        /// Matches in one of two ways: equal non-empty stable reference strings compared ordinally,
        /// or the same element id with stations within oneMm. Example: two faces of one wall at
        /// stations 4.0 and 4.5 share an element id, so only the station test tells them apart.
        /// </summary>
        private static bool FacesMatchTerminal(
            Document doc,
            FaceRefInfo face,
            Reference targetReference,
            string targetStable,
            ElementId targetElementId,
            double targetStation,
            XYZ perpDir,
            double oneMm)
        {
            if (face == null || face.Reference == null || targetReference == null)
                return false;
            string faceStable = TryGetStableReferenceStringV4(doc, face.Reference);
            if (!string.IsNullOrEmpty(targetStable) && !string.IsNullOrEmpty(faceStable) &&
                string.Equals(faceStable, targetStable, StringComparison.Ordinal))
                return true;
            if (targetElementId != null && targetElementId != ElementId.InvalidElementId &&
                GalroLiaElementIdCompat.GetValue(face.Reference.ElementId) == GalroLiaElementIdCompat.GetValue(targetElementId) &&
                face.Origin != null)
            {
                double faceStation = face.Origin.DotProduct(perpDir);
                if (Math.Abs(faceStation - targetStation) <= oneMm)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the terminal's corrected outside face to the front when asStart is true, or to the
        /// back otherwise. Only the first match moves, and nothing happens when the terminal is
        /// uncorrected or its face is not in the list.
        /// </summary>
        private static void ForceTerminalOutsideToEnd(
            Document doc,
            List<FaceRefInfo> faces,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult term,
            bool asStart,
            XYZ perpDir,
            double oneMm)
        {
            if (faces == null || term == null || !term.CorrectionApplied || term.SelectedOutsideFaceReference == null)
                return;
            int idx = -1;
            for (int i = 0; i < faces.Count; i++)
            {
                if (FacesMatchTerminal(
                    doc,
                    faces[i],
                    term.SelectedOutsideFaceReference,
                    term.SelectedOutsideFaceStableRepresentation,
                    term.SelectedOutsideFaceElementId,
                    term.SelectedOutsideFaceStation,
                    perpDir,
                    oneMm))
                {
                    idx = i;
                    break;
                }
            }
            if (idx < 0)
                return;
            if (asStart)
            {
                if (idx == 0)
                    return;
                var turning = faces[idx];
                faces.RemoveAt(idx);
                faces.Insert(0, turning);
            }
            else
            {
                if (idx == faces.Count - 1)
                    return;
                var turning = faces[idx];
                faces.RemoveAt(idx);
                faces.Add(turning);
            }
        }

        /// <summary>
        /// Creates the face ref that stands for a terminal in the chain. Its origin keeps the plan
        /// position of the first sample face but replaces its station: perpDir (0,1,0), first
        /// origin (3,4,5) and station 10 give (3,10,0). A corrected terminal uses its physical
        /// outside face reference and station; otherwise the V5 marker reference at the given
        /// station is used.
        /// </summary>
        private static FaceRefInfo BuildV2TerminalFaceRef(
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult term,
            Reference v5MarkerReference,
            double station,
            XYZ perpDir,
            List<FaceRefInfo> sampleFaces)
        {
            XYZ p0 = sampleFaces != null && sampleFaces.Count > 0 && sampleFaces[0].Origin != null
                ? sampleFaces[0].Origin
                : XYZ.Zero;
            XYZ proj0 = p0 - perpDir * p0.DotProduct(perpDir) + perpDir * station;
            proj0 = new XYZ(proj0.X, proj0.Y, 0.0);

            if (term != null && term.CorrectionApplied && term.SelectedOutsideFaceReference != null)
            {
                XYZ pProj = p0 - perpDir * p0.DotProduct(perpDir) + perpDir * term.SelectedOutsideFaceStation;
                pProj = new XYZ(pProj.X, pProj.Y, 0.0);
                return new FaceRefInfo
                {
                    Reference = term.SelectedOutsideFaceReference,
                    Origin = pProj
                };
            }

            return new FaceRefInfo
            {
                Reference = v5MarkerReference,
                Origin = proj0
            };
        }

        /// <summary>
        /// Finds the accepted wall whose outermost chain faces bracket the V5 marker station and
        /// decides whether the terminal should move to that wall's outside face. The result starts
        /// as an uncorrected V5 marker terminal and is upgraded only as each test passes;
        /// FailureReason names the test that stopped it.
        /// </summary>
        private static FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult ResolveV2PhysicalTerminal(
            Document doc,
            string sideName,
            string terminalRole,
            Reference v5MarkerReference,
            ElementId v5MarkerElementId,
            double v5MarkerStation,
            List<FaceRefInfo> normalizedInternals,
            XYZ perpDir,
            HashSet<long> acceptedWallIds)
        {
            var result = new FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult
            {
                SideName = sideName ?? string.Empty,
                TerminalRole = terminalRole ?? string.Empty,
                V5MarkerReference = v5MarkerReference,
                V5MarkerElementId = v5MarkerElementId ?? ElementId.InvalidElementId,
                V5MarkerStation = v5MarkerStation,
                ResolutionSucceeded = false,
                CorrectionApplied = false,
                CorrectionRequired = false,
                CorrectedV2MarkerCreationAttempted = false,
                PhysicalReferenceValid = false,
                TerminalReferenceAuthority = "V5Marker",
                FailureReason = "NoValidTerminalWallFacePair"
            };

            result.TerminalReferenceUsed = v5MarkerReference;
            result.TerminalReferenceUsedElementId = v5MarkerElementId ?? ElementId.InvalidElementId;
            result.TerminalReferenceUsedStableRepresentation = TryGetStableReferenceStringV4(doc, v5MarkerReference) ?? string.Empty;
            result.TerminalReferenceUsedStation = v5MarkerStation;

            // An empty accepted set is treated like a missing input, since no face could then be
            // grouped to a wall.
            if (doc == null || normalizedInternals == null || perpDir == null || acceptedWallIds == null || acceptedWallIds.Count == 0)
            {
                result.FailureReason = "MissingInputs";
                return result;
            }

            double oneMm = V2TerminalOneMmFt;
            bool isStart = string.Equals(terminalRole, "Start", StringComparison.OrdinalIgnoreCase);
            // Chain faces are grouped by the element their reference points to, keeping only
            // accepted walls.
            var facesByWallId = new Dictionary<long, List<FaceRefInfo>>();
            foreach (var f in normalizedInternals)
            {
                if (f == null || f.Reference == null || f.Origin == null)
                    continue;
                long wid = GalroLiaElementIdCompat.GetValue(f.Reference.ElementId);
                if (!acceptedWallIds.Contains(wid))
                    continue;
                if (!facesByWallId.TryGetValue(wid, out var list))
                {
                    list = new List<FaceRefInfo>();
                    facesByWallId[wid] = list;
                }
                list.Add(f);
            }

            long chosenWallId = 0;
            double chosenMin = 0, chosenMax = 0, chosenDepth = 0;
            FaceRefInfo chosenOutside = null;
            FaceRefInfo chosenInside = null;
            bool found = false;

            foreach (var kv in facesByWallId)
            {
                var wallFaces = kv.Value;
                // A wall needs at least two faces to have a measurable thickness; curtain walls
                // and walls thinner than oneMm are skipped.
                if (wallFaces == null || wallFaces.Count < 2)
                    continue;

                var wall = doc.GetElement(GalroLiaElementIdCompat.Create(kv.Key)) as Wall;
                if (wall == null || (wall.WallType != null && wall.WallType.Kind == WallKind.Curtain))
                    continue;
                double wallWidth = wall.Width;
                if (wallWidth < oneMm)
                    continue;

                var minFace = wallFaces.OrderBy(f => f.Origin.DotProduct(perpDir)).First();
                var maxFace = wallFaces.OrderByDescending(f => f.Origin.DotProduct(perpDir)).First();
                double minFaceStation = minFace.Origin.DotProduct(perpDir);
                double maxFaceStation = maxFace.Origin.DotProduct(perpDir);
                // The span between the wall's lowest and highest face stations is taken as its
                // thickness along perpDir.
                double thickness = maxFaceStation - minFaceStation;
                if (thickness < oneMm)
                    continue;

                // The marker must fall inside that span widened by oneMm at each end, and the span
                // must agree with Wall.Width within V2TerminalThicknessMatchTolFt. Example: faces
                // at 10.0 and 10.5 with width 0.5 accept a marker at 10.02 but not one at 11.0.
                if (v5MarkerStation < minFaceStation - oneMm || v5MarkerStation > maxFaceStation + oneMm)
                    continue;
                if (Math.Abs(thickness - wallWidth) > V2TerminalThicknessMatchTolFt)
                    continue;

                // Every wall passing the tests is listed as a candidate; the start terminal keeps
                // the one reaching the lowest station and the end terminal the one reaching the
                // highest, with the first wall seen kept on an exact tie.
                result.CandidateTerminalWallIds.Add(kv.Key);
                bool better = false;
                if (!found)
                    better = true;
                else if (isStart && minFaceStation < chosenMin - 1e-12)
                    better = true;
                else if (!isStart && maxFaceStation > chosenMax + 1e-12)
                    better = true;
                if (!better)
                    continue;

                found = true;
                chosenWallId = kv.Key;
                chosenMin = minFaceStation;
                chosenMax = maxFaceStation;
                chosenDepth = wallWidth;
                // The outside face is the one at the far end of the chain: the lowest station for
                // a start, the highest for an end.
                chosenOutside = isStart ? minFace : maxFace;
                chosenInside = isStart ? maxFace : minFace;
            }

            if (!found || chosenOutside == null || chosenInside == null)
            {
                result.FailureReason = "MarkerNotInsideAcceptedTerminalWallThickness";
                return result;
            }

            result.ControllingWallId = chosenWallId;
            result.WallWidth = chosenDepth;
            result.MinimumPhysicalFaceStation = chosenMin;
            result.MaximumPhysicalFaceStation = chosenMax;
            result.MarkerInsideTerminalWallThickness = true;

            result.SelectedOutsideFaceReference = chosenOutside.Reference;
            result.SelectedOutsideFaceStation = chosenOutside.Origin.DotProduct(perpDir);
            result.SelectedOutsideFaceElementId = chosenOutside.Reference.ElementId;
            result.SelectedOutsideFaceStableRepresentation = TryGetStableReferenceStringV4(doc, chosenOutside.Reference) ?? string.Empty;
            result.SelectedInsideFaceReference = chosenInside.Reference;
            result.SelectedInsideFaceStation = chosenInside.Origin.DotProduct(perpDir);
            result.SelectedInsideFaceElementId = chosenInside.Reference.ElementId;
            result.SelectedInsideFaceStableRepresentation = TryGetStableReferenceStringV4(doc, chosenInside.Reference) ?? string.Empty;
            // A physical face counts as valid only when a stable reference string could be
            // produced for it.
            result.PhysicalReferenceValid = result.SelectedOutsideFaceReference != null && !string.IsNullOrEmpty(result.SelectedOutsideFaceStableRepresentation);

            // Example: a marker at 10.02 and a start outside face at 10.0 give CorrectionDistance
            // 0.02; if that exceeds oneMm the terminal moves to the face, otherwise the V5 marker
            // is kept.
            result.CorrectionDistance = Math.Abs(result.SelectedOutsideFaceStation - v5MarkerStation);
            result.CorrectionRequired = result.CorrectionDistance > oneMm;
            result.CorrectedV2MarkerCreationAttempted = false;

            // Within oneMm the V5 marker stays the terminal reference even though a wall was
            // found; the selected faces remain recorded on the result.
            if (!result.CorrectionRequired)
            {
                result.ResolutionSucceeded = true;
                result.CorrectionApplied = false;
                result.TerminalReferenceAuthority = "V5Marker";
                result.FailureReason = string.Empty;
                return result;
            }

            // A needed correction without a stable outside reference fails here, leaving
            // CorrectionApplied false so the handoff keeps the V5 station.
            if (!result.PhysicalReferenceValid)
            {
                result.ResolutionSucceeded = false;
                result.CorrectionApplied = false;
                result.FailureReason = "PhysicalOutsideFaceReferenceInvalid";
                return result;
            }

            // From here the physical outside face becomes the terminal reference used, and no
            // corrected marker element is created.
            result.CorrectionApplied = true;
            result.ResolutionSucceeded = true;
            result.TerminalReferenceAuthority = "PhysicalOutsideFace";
            result.TerminalReferenceUsed = result.SelectedOutsideFaceReference;
            result.TerminalReferenceUsedElementId = result.SelectedOutsideFaceElementId;
            result.TerminalReferenceUsedStableRepresentation = result.SelectedOutsideFaceStableRepresentation;
            result.TerminalReferenceUsedStation = result.SelectedOutsideFaceStation;

            result.CorrectedV2MarkerReference = null;
            result.CorrectedV2MarkerElementId = ElementId.InvalidElementId;
            result.FailureReason = string.Empty;
            return result;
        }
    }
}
