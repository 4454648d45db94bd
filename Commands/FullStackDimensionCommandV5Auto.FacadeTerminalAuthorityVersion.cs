/*
 * Decides where a facade's dimensioned extent starts and ends along a station axis in a plan view,
 * and writes plain-text audit blocks into a StringBuilder log. The projection test and the
 * exterior-band test classify individual wall chains. The South start refinement uses these tests
 * and mutates a shared Ext in place: it can lower S, raise SX, set SMoved and add walls to Rtn,
 * Reqs and Short. The logging helpers only append text, and each returns at once when the log is
 * null. Stations and depths are compared in model units and are only passed through FtToMm when
 * written to the log.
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
        /// <summary>
        /// Returns true when a wall should count as a projection within the facade rather than a
        /// wall that bounds it. A null chain, or one that is neither perpendicular nor parallel,
        /// returns true. A perpendicular wall returns true unless one of its ends or its midpoint
        /// sits within tolerance of either component end. A parallel wall is a projection only if
        /// it lies strictly inside both ranges and is either short and free of openings, or covered
        /// by a longer parallel member of the component.
        /// </summary>
        private static bool IsIntermediateFacadeProjectionAuto(
            WallChain ep,
            double geomStart,
            double geomEnd,
            double componentStart,
            double componentEnd,
            double currentStart,
            double currentEnd,
            Dictionary<long, WallChain> byId,
            HashSet<long> componentIds)
        {
            // Fails closed: an exterior-component member with no trustworthy
            // orientation/boundary data must not be allowed to project into a range.
            if (ep == null) return true;

            // Take a component from 0 to 20 with a tolerance of 0.1. A perpendicular wall spanning
            // 9.9 to 10.1 has its midpoint at 10, so it is near neither end and returns true. One
            // spanning 19.95 to 20.05 has its midpoint at 20, so it sits at the end and returns
            // false.
            if (ep.IsPerp)
            {
                // Three points are tested against the start: the wall's start, its end and its
                // midpoint. Any one of them within tolerance of the component start is enough, so
                // the order of geomStart and geomEnd does not matter.
                bool beyondStart = Math.Abs(geomStart - componentStart) <= CompleteFacadeComponentConnectTolFt
                    || Math.Abs(geomEnd - componentStart) <= CompleteFacadeComponentConnectTolFt
                    || Math.Abs((geomStart + geomEnd) * 0.5 - componentStart) <= CompleteFacadeComponentConnectTolFt;
                bool beyondEnd = Math.Abs(geomStart - componentEnd) <= CompleteFacadeComponentConnectTolFt
                    || Math.Abs(geomEnd - componentEnd) <= CompleteFacadeComponentConnectTolFt
                    || Math.Abs((geomStart + geomEnd) * 0.5 - componentEnd) <= CompleteFacadeComponentConnectTolFt;
                // A perpendicular wall at either end of the component is a terminal return and is
                // kept as a boundary. Every other perpendicular wall is treated as a projection.
                return !(beyondStart || beyondEnd);
            }

            // Skewed walls are treated like a null chain, so they can never widen the range.
            if (!ep.IsPara) return true;

            // Sorting the two stations lets the interior tests work whatever the direction of the
            // wall's geometry.
            double thisMin = Math.Min(geomStart, geomEnd);
            double thisMax = Math.Max(geomStart, geomEnd);

            // Both interiors are shrunk by the tolerance at each end. With a component from 0 to
            // 20, a tolerance of 0.1 and a current range from 2 to 18, a piece from 5 to 8 is
            // inside both. A piece from 1 to 8 fails, because it is outside the current interior.
            bool insideComponentInterior = thisMin > componentStart + CompleteFacadeComponentConnectTolFt
                                        && thisMax < componentEnd - CompleteFacadeComponentConnectTolFt;
            bool insideCurrentInterior = thisMin > currentStart + CompleteFacadeComponentConnectTolFt
                                      && thisMax < currentEnd - CompleteFacadeComponentConnectTolFt;

            // A parallel piece that reaches within tolerance of an end of either range may define
            // that end, so it is never reported as a projection.
            if (!(insideComponentInterior && insideCurrentInterior))
                return false;

            // A short interior piece without openings, or one that a longer
            // parallel component member already spans, counts as a projection.
            if (thisMax - thisMin <= SideDepthTolFt && !WallLooksLikeOpeningHost(ep.Info.El))
                return true;

            // A null componentIds is treated as an empty set, which leaves the short-piece rule as
            // the only way to return true.
            foreach (long compId in componentIds ?? new HashSet<long>())
            {
                // The wall itself is skipped, so it cannot count as its own covering member.
                if (compId == ep.WId) continue;
                if (!byId.TryGetValue(compId, out WallChain cep) || cep == null) continue;
                // Only members strictly longer than this wall can cover it, so two pieces of equal
                // length never absorb each other.
                if (!cep.IsPara || cep.Ln <= ep.Ln + 1e-6) continue;

                double cepMin = Math.Min(cep.CS, cep.CE);
                double cepMax = Math.Max(cep.CS, cep.CE);

                // Containment allows a slack of 1e-6 at each end, so a piece ending exactly where
                // the longer member ends still counts as covered.
                if (thisMin >= cepMin - 1e-6 && thisMax <= cepMax + 1e-6)
                    return true;
            }

            // An interior parallel piece that is long, or hosts openings, and that no longer
            // member covers stays a real facade member.
            return false;
        }

        /// <summary>
        /// Returns the bounding-box edge on the named side as an outward-positive depth. South and
        /// West are negated, so a larger value means further out on every side. For example, minY =
        /// -30 gives a South depth of 30. The switch is case-sensitive, and a null or unknown name
        /// yields 0.0.
        /// </summary>
        private static double GetEnvelopeDepthForSideAuto(
            string sideName,
            double minX,
            double maxX,
            double minY,
            double maxY)
        {
            switch (sideName)
            {
                case "North":
                    return maxY;
                case "South":
                    return -minY;
                case "East":
                    return maxX;
                case "West":
                    return -minX;
                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Tests whether the deeper of the wall's ED and BD values reaches the exterior band,
        /// allowing NorthConnectTolFt of slack. With a band depth of 50 and a tolerance of 0.5, any
        /// wall whose deeper value is at least 49.5 qualifies. A null chain returns false.
        /// </summary>
        private static bool ReturnWallTouchesExteriorFacadeBandAuto(
            WallChain ep,
            double exteriorFacadeDepth)
        {
            if (ep == null) return false;

            return Math.Max(ep.ED, ep.BD) >= exteriorFacadeDepth - NorthConnectTolFt;
        }

        /// <summary>
        /// Writes one audit block for a North or South side. It compares the raw
        /// connected-component range and its controllers with the corrected range and final
        /// controllers. Nothing is decided here; the booleans it derives exist only to explain the
        /// correction in the log.
        /// </summary>
        private static void LogNorthSouthTerminalAuthorityAuditAuto(
            StringBuilder log,
            string sideName,
            Dictionary<long, WallChain> byId,
            double exteriorFacadeDepth,
            double rawComponentStart,
            double rawComponentEnd,
            long rawStartController,
            long rawEndController,
            double correctedStart,
            double correctedEnd,
            long finalStartController,
            long finalEndController,
            HashSet<long> inwardContinuationRejectedIds)
        {
            if (log == null) return;

            // The controllers stay null when byId is null. TryGetValue also sets them to null when
            // an id is missing, so an unknown id simply reads as neither parallel nor a return.
            WallChain rawStartEp = null;
            WallChain rawEndEp = null;
            if (byId != null)
            {
                byId.TryGetValue(rawStartController, out rawStartEp);
                byId.TryGetValue(rawEndController, out rawEndEp);
            }

            bool rawStartParallel = rawStartEp != null && rawStartEp.IsPara;
            bool rawEndParallel = rawEndEp != null && rawEndEp.IsPara;
            // A return must be perpendicular and not parallel as well, so a chain flagged as both
            // is reported only as parallel.
            bool rawStartReturn = rawStartEp != null && rawStartEp.IsPerp && !rawStartEp.IsPara;
            bool rawEndReturn = rawEndEp != null && rawEndEp.IsPerp && !rawEndEp.IsPara;
            // The band test runs only for return controllers. For any other controller the band
            // line is written as "n/a" instead of yes or no.
            bool startReturnOutsideFacadeBand = rawStartReturn
                && ReturnWallTouchesExteriorFacadeBandAuto(rawStartEp, exteriorFacadeDepth);
            bool endReturnOutsideFacadeBand = rawEndReturn
                && ReturnWallTouchesExteriorFacadeBandAuto(rawEndEp, exteriorFacadeDepth);
            bool rawStartInwardRejected = inwardContinuationRejectedIds != null
                && inwardContinuationRejectedIds.Contains(rawStartController);
            bool rawEndInwardRejected = inwardContinuationRejectedIds != null
                && inwardContinuationRejectedIds.Contains(rawEndController);
            // An overrun counts as prevented when the raw range passes the corrected range at
            // either end by more than CompleteFacadeExtremeTolFt, or when either raw controller
            // was rejected as an inward continuation. For example, a raw start of 10.0 with a
            // corrected start of 10.5 and a tolerance of 0.1 gives 10.0 < 10.4, so the answer is
            // yes.
            bool anyContinuationRejected = (rawComponentStart < correctedStart - CompleteFacadeExtremeTolFt
                                         || rawComponentEnd > correctedEnd + CompleteFacadeExtremeTolFt)
                                      || rawStartInwardRejected || rawEndInwardRejected;

            log.AppendLine();
            log.AppendLine("NORTH/SOUTH TERMINAL AUTHORITY AUDIT");
            log.AppendLine("------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // These numbers are written with the default ToString, so the decimal separator
            // follows the current culture.
            log.AppendLine("rawConnectedComponentStartMm=" + FtToMm(rawComponentStart).ToString());
            log.AppendLine("rawConnectedComponentEndMm=" + FtToMm(rawComponentEnd).ToString());
            log.AppendLine("correctedExteriorStartMm=" + FtToMm(correctedStart).ToString());
            log.AppendLine("correctedExteriorEndMm=" + FtToMm(correctedEnd).ToString());
            log.AppendLine("rawStartControllingWallId=" + rawStartController.ToString());
            log.AppendLine("rawEndControllingWallId=" + rawEndController.ToString());
            log.AppendLine("startControllerParallelToFacade=" + (rawStartParallel ? "yes" : "no"));
            log.AppendLine("endControllerParallelToFacade=" + (rawEndParallel ? "yes" : "no"));
            log.AppendLine("startReturnTouchesExteriorBand=" + (rawStartReturn ? (startReturnOutsideFacadeBand ? "yes" : "no") : "n/a"));
            log.AppendLine("endReturnTouchesExteriorBand=" + (rawEndReturn ? (endReturnOutsideFacadeBand ? "yes" : "no") : "n/a"));
            log.AppendLine("startInwardContinuationRejected=" + (rawStartInwardRejected ? "yes" : "no"));
            log.AppendLine("endInwardContinuationRejected=" + (rawEndInwardRejected ? "yes" : "no"));
            log.AppendLine("finalStartControllingElementId=" + finalStartController.ToString());
            log.AppendLine("finalEndControllingElementId=" + finalEndController.ToString());
            // The final stations repeat the corrected range, because this method receives no
            // separate final values.
            log.AppendLine("finalStartStationMm=" + FtToMm(correctedStart).ToString());
            log.AppendLine("finalEndStationMm=" + FtToMm(correctedEnd).ToString());
            log.AppendLine("terminalOverrunPrevented=" + (anyContinuationRejected ? "yes" : "no"));
        }

        /// <summary>
        /// Writes one block for a single terminal candidate exactly as the caller classified it. It
        /// makes no decisions, and null strings are written as empty values.
        /// </summary>
        private static void LogFacadeTerminalCandidateAuto(
            StringBuilder log,
            string side,
            string terminalRole,
            long candidateElementId,
            string candidateCategory,
            bool connectedToExteriorComponent,
            bool exposedToOutside,
            bool isTerminalReturn,
            bool isShortTerminalPiece,
            bool isIntermediateProjection,
            double geometryStartStation,
            double geometryEndStation,
            bool extendsCurrentRange,
            bool acceptedForExtent,
            string rejectionReason)
        {
            if (log == null) return;

            log.AppendLine();
            log.AppendLine("FACADE TERMINAL CANDIDATE");
            log.AppendLine("-------------------------");
            log.AppendLine("side=" + (side ?? string.Empty));
            log.AppendLine("terminalRole=" + (terminalRole ?? string.Empty));
            log.AppendLine("candidateElementId=" + candidateElementId.ToString());
            log.AppendLine("candidateCategory=" + (candidateCategory ?? string.Empty));
            log.AppendLine("connectedToExteriorComponent=" + (connectedToExteriorComponent ? "yes" : "no"));
            log.AppendLine("exposedToOutside=" + (exposedToOutside ? "yes" : "no"));
            log.AppendLine("isTerminalReturn=" + (isTerminalReturn ? "yes" : "no"));
            log.AppendLine("isShortTerminalPiece=" + (isShortTerminalPiece ? "yes" : "no"));
            log.AppendLine("isIntermediateProjection=" + (isIntermediateProjection ? "yes" : "no"));
            log.AppendLine("geometryStartStationMm=" + FtToMm(geometryStartStation).ToString());
            log.AppendLine("geometryEndStationMm=" + FtToMm(geometryEndStation).ToString());
            log.AppendLine("extendsCurrentRange=" + (extendsCurrentRange ? "yes" : "no"));
            log.AppendLine("acceptedForExtent=" + (acceptedForExtent ? "yes" : "no"));
            log.AppendLine("rejectionReason=" + (rejectionReason ?? string.Empty));
        }

        /// <summary>
        /// Summarises a facade extent after its component has been expanded. It returns without
        /// writing anything when either the log or the extent is null.
        /// </summary>
        private static void LogCompleteFacadeComponentExpansionAuto(
            StringBuilder log,
            Ext extent,
            double currentStart,
            double currentEnd,
            double candidateStart,
            double candidateEnd)
        {
            if (log == null || extent == null) return;

            // An end counts as expanded only when it moved outward by more than
            // CompleteFacadeExtremeTolFt. A move inside that tolerance reads as "no".
            bool expandedStart = extent.S < currentStart - CompleteFacadeExtremeTolFt;
            bool expandedEnd = extent.E > currentEnd + CompleteFacadeExtremeTolFt;

            log.AppendLine();
            log.AppendLine("COMPLETE FACADE COMPONENT EXPANSION");
            log.AppendLine("-----------------------------------");
            log.AppendLine("side=" + (extent.Side ?? string.Empty));
            log.AppendLine("seedWallIds=" + string.Join(",", extent.Seed));
            log.AppendLine("connectedExteriorComponentWallIds=" + string.Join(",", extent.Comp));
            log.AppendLine("parallelFacadeWallIds=" + string.Join(",", extent.Para));
            log.AppendLine("terminalReturnWallIds=" + string.Join(",", extent.Rtn));
            log.AppendLine("shortTerminalPieceWallIds=" + string.Join(",", extent.Short));
            log.AppendLine("wallsWithoutOpeningsIncluded=" + string.Join(",", extent.NoOpening));
            log.AppendLine("intermediateProjectionWallIdsRejected=" + string.Join(",", extent.Projections));
            log.AppendLine("currentStartStationMm=" + FtToMm(currentStart).ToString());
            log.AppendLine("currentEndStationMm=" + FtToMm(currentEnd).ToString());
            log.AppendLine("candidateStartStationMm=" + FtToMm(candidateStart).ToString());
            log.AppendLine("candidateEndStationMm=" + FtToMm(candidateEnd).ToString());
            log.AppendLine("startExpanded=" + (expandedStart ? "yes" : "no"));
            log.AppendLine("endExpanded=" + (expandedEnd ? "yes" : "no"));
            // SX and EX already hold millimetres, since the South refinement fills SX from FtToMm.
            // They are printed with at most one decimal place.
            log.AppendLine("startExpansionMm=" + extent.SX.ToString("0.#"));
            log.AppendLine("endExpansionMm=" + extent.EX.ToString("0.#"));
            log.AppendLine("startControllingElementId=" + extent.SC.ToString());
            log.AppendLine("endControllingElementId=" + extent.EC.ToString());
            log.AppendLine("discoveryMethod=" + (extent.Method ?? string.Empty));
            log.AppendLine("Plan2ExtentChanged=" + (extent.E2Changed ? "yes" : "no"));
            log.AppendLine("plan2ExtentGuardRetainedCurrent=" + (extent.E2Guard ? "yes" : "no"));
            log.AppendLine("validationPassed=" + (extent.Ok ? "yes" : "no"));
            log.AppendLine("failureReason=" + (extent.Reason ?? string.Empty));
        }

        /// <summary>
        /// Refines the global start of the South facade. It looks for walls that touch, or are
        /// joined to, the low-station endpoint of the wall controlling the start, and classifies
        /// each one. Of the walls accepted for the station extent, the one whose body reaches the
        /// lowest station becomes the terminal return. extent.S is only ever lowered, never raised.
        /// Returns that add only wall thickness are recorded in Rtn without moving the station.
        /// </summary>
        private static void TryRefineGlobalStartTerminalReturnAuto(
            Document doc,
            ViewPlan plan,
            Side side,
            XYZ stationAxis,
            XYZ outwardDirection,
            List<WallInfo> allStraightWalls,
            Dictionary<long, WallChain> byId,
            List<WallChain> lookup,
            HashSet<long> componentIds,
            double minX,
            double maxX,
            double minY,
            double maxY,
            Ext extent,
            StringBuilder log)
        {
            // If any required input is null, the extent is left untouched. componentIds and log
            // may be null.
            if (doc == null || plan == null || side == null || stationAxis == null
                || extent == null || byId == null || lookup == null)
                return;

            // Only the South side is refined here.
            if (!string.Equals(side.Name, "South", StringComparison.OrdinalIgnoreCase))
                return;

            // Start from the wall that currently controls the start; fall back
            // to the first parallel facade wall when it is missing.
            long controllingEnd = extent.SC;
            WallChain controllingCep;
            if (controllingEnd == 0L || !byId.TryGetValue(controllingEnd, out controllingCep)
                || controllingCep == null || controllingCep.Info == null || controllingCep.Info.El == null)
            {
                // When SC is zero or unresolved, this falls back to the parallel chain with the
                // smallest CE. If lookup has no parallel chain at all, the method returns with no
                // change.
                controllingCep = lookup
                    .Where(x => x.IsPara)
                    .OrderBy(x => x.CE)
                    .FirstOrDefault();
                if (controllingCep == null) return;
                controllingEnd = controllingCep.WId;
            }

            // currentStart is a snapshot of extent.S taken before any change. Every candidate is
            // compared against this snapshot, and so is the final expansion.
            long controllingFacadeWallId = controllingEnd;
            double currentStart = extent.S;
            XYZ facadeEndpoint = controllingCep.P;
            // The facade endpoint is whichever end of the controlling wall projects lower on the
            // station axis after flattening. If P sits at 12 and Q at 4, Q is chosen. On a tie, P
            // is kept.
            if (Flatten(controllingCep.Q).DotProduct(stationAxis) < Flatten(controllingCep.P).DotProduct(stationAxis))
                facadeEndpoint = controllingCep.Q;
            else
                facadeEndpoint = controllingCep.P;

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("SOUTH GLOBAL START TERMINAL SEARCH");
                log.AppendLine("----------------------------------");
                log.AppendLine("currentControllingFacadeWallId=" + controllingFacadeWallId.ToString());
                log.AppendLine("currentStartStationMm=" + FtToMm(currentStart).ToString());
                log.AppendLine("currentFacadeEndpoint=" + FormatXyz(facadeEndpoint));
            }

            // bestStation starts at currentStart, so only a candidate reaching strictly lower can
            // win. A best of 0 means no candidate was accepted for the station.
            List<long> connectedCandidateIds = new List<long>();
            long best = 0L;
            double bestStation = currentStart;
            double bestPhysicalMin = double.NaN;
            double bestPhysicalMax = double.NaN;
            string bestClassification = string.Empty;

            foreach (WallChain ep in lookup)
            {
                // The controlling wall is skipped. So are chains without an element, because the
                // join query below needs one.
                if (ep == null || ep.WId == controllingFacadeWallId || ep.Info == null || ep.Info.El == null)
                    continue;

                // The distances are measured in 3D between the unflattened candidate endpoints and
                // the facade endpoint.
                double dStart = ep.P.DistanceTo(facadeEndpoint);
                double dEnd = ep.Q.DistanceTo(facadeEndpoint);
                double endpointDistance = Math.Min(dStart, dEnd);
                bool endpointTouches = endpointDistance <= CompleteFacadeComponentConnectTolFt;
                bool joined = false;
                // If the join query throws, the candidate is treated as not joined. A failing
                // element then only narrows the set of candidates; it does not abort the search.
                try { joined = JoinGeometryUtils.AreElementsJoined(doc, controllingCep.Info.El, ep.Info.El); }
                catch { joined = false; }

                // A candidate must have an endpoint within the connect tolerance of the facade
                // endpoint, or be geometrically joined to the controlling wall.
                if (!endpointTouches && !joined) continue;

                connectedCandidateIds.Add(ep.WId);
                // The connection point is the candidate's end nearer the facade endpoint. On a
                // tie, P is used.
                XYZ connectionPoint = dStart <= dEnd ? ep.P : ep.Q;
                bool connectionAtCandidateEnd = (dStart <= CompleteFacadeComponentConnectTolFt
                    || dEnd <= CompleteFacadeComponentConnectTolFt) || joined;

                bool isPerpendicular = ep.IsPerp;
                bool belongsToComponent = (componentIds != null && componentIds.Contains(ep.WId)) || (endpointTouches || joined);

                double candidateLocationStart = Math.Min(ep.CS, ep.CE);
                double candidateLocationEnd = Math.Max(ep.CS, ep.CE);
                // CS/CE are the location-curve stations; the physical body
                // extent falls back to them when no solid geometry is found.
                double candidatePhysicalMin;
                double candidatePhysicalMax;
                if (!TryGetWallGeometricStationExtentAuto(doc, plan, ep.Info.El, stationAxis,
                    out candidatePhysicalMin, out candidatePhysicalMax))
                {
                    candidatePhysicalMin = candidateLocationStart;
                    candidatePhysicalMax = candidateLocationEnd;
                }
                // This compares the candidate's physical body, not its location curve, with the
                // snapshot start, using CompleteFacadeExtremeTolFt as the margin.
                bool extendsStart = candidatePhysicalMin < currentStart - CompleteFacadeExtremeTolFt;
                // This is true when some other parallel chain, neither the candidate nor the
                // controlling wall, begins more than the tolerance below currentStart. The facade
                // then carries on in the start direction. Apart from excluding the candidate, the
                // result is the same for every candidate.
                bool parallelContinues = lookup.Any(other => other != null
                    && other.WId != ep.WId
                    && other.WId != controllingFacadeWallId
                    && other.IsPara
                    && Math.Min(other.CS, other.CE) < currentStart - CompleteFacadeExtremeTolFt);
                // Both depths are projections of flattened points onto outwardDirection, so the
                // check below ignores height.
                double junctionDepth = Flatten(connectionPoint).DotProduct(outwardDirection);
                // ep.Ln is logged under the midpoint-depth label and is not used in any decision.
                double candidateMidDepth = ep.Ln;
                double facadeDepth = Flatten(facadeEndpoint).DotProduct(outwardDirection);
                // Take a facade endpoint at depth -40.0 and a junction at -42.5. The gap of 2.5 is
                // within 3.937, so the junction has local continuity, provided no parallel wall
                // continues past the start.
                bool localExteriorContinuity = connectionAtCandidateEnd
                    && (endpointTouches || joined)
                    && Math.Abs(junctionDepth - facadeDepth) <= 3.9370078740157477 // 1200 mm
                    && !parallelContinues;

                string classification;
                string reason;
                bool accepted = false;
                // The branches are tested in order and the first match wins. Connection is checked
                // first, then skewed orientation, then parallel walls, then the perpendicular
                // cases.
                if (!belongsToComponent)
                {
                    classification = "InternalPartition";
                    reason = "not connected to exterior façade component";
                }
                else if (!isPerpendicular && !ep.IsPara)
                {
                    classification = "UnresolvedConnector";
                    reason = "not orthogonal to façade";
                }
                else if (!isPerpendicular)
                {
                    if (extendsStart && connectionAtCandidateEnd && localExteriorContinuity)
                    {
                        classification = "GlobalStartTerminalReturn";
                        reason = string.Empty;
                        accepted = true;
                    }
                    else
                    {
                        classification = parallelContinues ? "IntermediateProjection" : "UnresolvedConnector";
                        reason = extendsStart ? "parallel piece does not form terminal return" : "does not extend current start";
                    }
                }
                else if (!connectionAtCandidateEnd)
                {
                    classification = "IntermediateProjection";
                    reason = "connection is not at candidate endpoint";
                }
                else if (parallelContinues)
                {
                    classification = "IntermediateProjection";
                    reason = "façade continues past candidate in start direction";
                }
                else if (!localExteriorContinuity)
                {
                    classification = "InternalPartition";
                    reason = "junction lacks local exterior continuity with façade endpoint";
                }
                else if (candidatePhysicalMin < currentStart - 1e-9)
                {
                    // The return must reach the exterior band of the controlling facade wall.
                    double returnDepth = Math.Max(controllingCep.ED, controllingCep.BD);
                    // The band depth comes from the controlling wall, not the candidate. Take a
                    // controlling wall with ED 30.0 and BD 30.8, so the band is 30.8. With a
                    // tolerance of 0.5, a candidate whose deeper value is 30.4 passes, because
                    // 30.4 is at least 30.3.
                    if (!ReturnWallTouchesExteriorFacadeBandAuto(ep, returnDepth))
                    {
                        classification = "InternalPartition";
                        reason = "inward continuation — does not touch exterior facade band";
                        accepted = false;
                    }
                    else
                    {
                        classification = "GlobalStartTerminalReturn";
                        reason = string.Empty;
                        accepted = true;
                    }
                }
                else
                {
                    // A perpendicular return whose body does not reach below currentStart is still
                    // labelled a terminal return, but it cannot move the station.
                    classification = "GlobalStartTerminalReturn";
                    reason = "terminal return does not extend projected start";
                    accepted = false;
                }

                // A perpendicular return whose body, but not its location curve,
                // passes the start only adds wall thickness; it must not move the station.
                bool locationExtendsTerminal = candidateLocationStart < currentStart - CompleteFacadeExtremeTolFt;
                // Take a current start of 100 and a tolerance of 0.1. A return whose location
                // curve begins at 100.0 but whose body begins at 99.6 is a thickness-only
                // observation, so the station stays at 100.
                bool physicalOnlyObservation = isPerpendicular
                    && candidatePhysicalMin < currentStart - CompleteFacadeExtremeTolFt
                    && !locationExtendsTerminal;
                // Connectivity and station extent are kept apart. A thickness-only return still
                // counts as connected, but it is barred from moving the start.
                bool acceptedForStationExtent = accepted && !physicalOnlyObservation;
                bool acceptedForConnectivity = accepted;

                // finalTerminalStationMm shows the start this candidate alone would produce, not
                // the start that results once every candidate has been compared.
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("SOUTH TERMINAL THICKNESS OVERRUN GUARD");
                    log.AppendLine("-------------------------------------");
                    log.AppendLine("candidateWallId=" + ep.WId.ToString());
                    log.AppendLine("candidateOrientation=" + (isPerpendicular ? "perpendicular" : "parallel"));
                    log.AppendLine("currentFacadeStationMm=" + FtToMm(currentStart).ToString());
                    log.AppendLine("candidateLocationCurveStationMinMm=" + FtToMm(candidateLocationStart).ToString());
                    log.AppendLine("candidateLocationCurveStationMaxMm=" + FtToMm(candidateLocationEnd).ToString());
                    log.AppendLine("candidatePhysicalGeometryMinMm=" + FtToMm(candidatePhysicalMin).ToString());
                    log.AppendLine("candidatePhysicalGeometryMaxMm=" + FtToMm(candidatePhysicalMax).ToString());
                    log.AppendLine("locationCurveExtendsTerminal=" + (locationExtendsTerminal ? "yes" : "no"));
                    log.AppendLine("physicalThicknessOnlyExtension=" + (physicalOnlyObservation ? "yes" : "no"));
                    log.AppendLine("acceptedForConnectivity=" + (acceptedForConnectivity ? "yes" : "no"));
                    log.AppendLine("acceptedForStationExtent=" + (acceptedForStationExtent ? "yes" : "no"));
                    log.AppendLine("finalTerminalStationMm=" + FtToMm(acceptedForStationExtent ? Math.Min(currentStart, candidatePhysicalMin) : currentStart).ToString());
                    log.AppendLine("terminalOverrunPrevented=" + (physicalOnlyObservation ? "yes" : "no"));
                }

                // This block writes the junction analysis for the candidate. Several keys, such as
                // classification and accepted, appear twice in the same block.
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("SOUTH START TERMINAL LOCAL-JUNCTION ANALYSIS");
                    log.AppendLine("--------------------------------------------");
                    log.AppendLine("controllingFacadeWallId=" + controllingFacadeWallId.ToString());
                    log.AppendLine("currentStartStationMm=" + FtToMm(currentStart).ToString());
                    log.AppendLine("facadeEndpoint=" + FormatXyz(facadeEndpoint));
                    log.AppendLine("candidateWallId=" + ep.WId.ToString());
                    log.AppendLine("candidateConnectionPoint=" + FormatXyz(connectionPoint));
                    log.AppendLine("endpointDistanceMm=" + FtToMm(endpointDistance).ToString());
                    log.AppendLine("connectionAtCandidateEndpoint=" + (connectionAtCandidateEnd ? "yes" : "no"));
                    log.AppendLine("candidateDirection=" + FormatXyz(ep.Dir));
                    log.AppendLine("isPerpendicularReturn=" + (isPerpendicular ? "yes" : "no"));
                    log.AppendLine("belongsToExteriorComponent=" + (belongsToComponent ? "yes" : "no"));
                    log.AppendLine("candidateMidpointDepthMm=" + FtToMm(candidateMidDepth).ToString());
                    log.AppendLine("junctionLocalDepthMm=" + FtToMm(junctionDepth).ToString());
                    log.AppendLine("physicalGeometryStartStationMm=" + FtToMm(candidatePhysicalMin).ToString());
                    log.AppendLine("physicalGeometryEndStationMm=" + FtToMm(candidatePhysicalMax).ToString());
                    log.AppendLine("extendsCurrentStart=" + (extendsStart ? "yes" : "no"));
                    log.AppendLine("parallelFacadeContinuesBeyondJunction=" + (parallelContinues ? "yes" : "no"));
                    log.AppendLine("localExteriorContinuity=" + (localExteriorContinuity ? "yes" : "no"));
                    log.AppendLine("classification=" + classification);
                    log.AppendLine("accepted=" + (accepted ? "yes" : "no"));
                    log.AppendLine("rejectionReason=" + (reason ?? string.Empty));
                    log.AppendLine("candidateWallId=" + ep.WId.ToString());
                    log.AppendLine("candidateDirection=" + FormatXyz(ep.Dir));
                    log.AppendLine("candidateConnectionPoint=" + FormatXyz(connectionPoint));
                    log.AppendLine("distanceToFacadeEndpointMm=" + FtToMm(endpointDistance).ToString());
                    log.AppendLine("connectionAtCandidateEndpoint=" + (connectionAtCandidateEnd ? "yes" : "no"));
                    log.AppendLine("belongsToExteriorComponent=" + (belongsToComponent ? "yes" : "no"));
                    log.AppendLine("isPerpendicularReturn=" + (isPerpendicular ? "yes" : "no"));
                    log.AppendLine("isGlobalTerminal=" + (classification == "GlobalStartTerminalReturn" ? "yes" : "no"));
                    log.AppendLine("isIntermediateProjection=" + (classification == "IntermediateProjection" ? "yes" : "no"));
                    log.AppendLine("isInternalPartition=" + (classification == "InternalPartition" ? "yes" : "no"));
                    log.AppendLine("locationCurveStartStationMm=" + FtToMm(candidateLocationStart).ToString());
                    log.AppendLine("locationCurveEndStationMm=" + FtToMm(candidateLocationEnd).ToString());
                    log.AppendLine("physicalGeometryStartStationMm=" + FtToMm(candidatePhysicalMin).ToString());
                    log.AppendLine("physicalGeometryEndStationMm=" + FtToMm(candidatePhysicalMax).ToString());
                    log.AppendLine("extendsCurrentStart=" + (extendsStart ? "yes" : "no"));
                    log.AppendLine("classification=" + classification);
                    log.AppendLine("accepted=" + (accepted ? "yes" : "no"));
                    log.AppendLine("rejectionReason=" + (reason ?? string.Empty));
                }

                // Thickness-only returns stay connected but do not move the station.
                if (acceptedForConnectivity && physicalOnlyObservation && !extent.Rtn.Contains(ep.WId))
                {
                    // The Contains check stops a wall from being added twice to Rtn or Reqs when
                    // the method runs again on the same extent.
                    extent.Rtn.Add(ep.WId);
                    if (ep.Info != null && ep.Info.El != null) extent.Reqs.Add(ep.Info.El);
                }

                // The 1e-12 margin means that of candidates reaching the same station, the first
                // in lookup order is kept.
                if (acceptedForStationExtent && candidatePhysicalMin < bestStation - 1e-12)
                {
                    bestStation = candidatePhysicalMin;
                    best = ep.WId;
                    bestPhysicalMin = candidatePhysicalMin;
                    bestPhysicalMax = candidatePhysicalMax;
                    bestClassification = classification;
                }
            }

            if (log != null)
                log.AppendLine("connectedCandidateWallIds=" + string.Join(",", connectedCandidateIds));

            // correctedStart stays at currentStart when nothing was accepted, so the updates below
            // leave S unchanged.
            double correctedStart = currentStart;
            if (best != 0L && !double.IsNaN(bestPhysicalMin))
            {
                // The controlling wall's own body end also caps the start. If its geometry cannot
                // be read, only the candidate's physical minimum is used.
                correctedStart = Math.Min(currentStart, bestPhysicalMin);
                double controllingPhysMin;
                double controllingPhysMax;
                if (TryGetWallGeometricStationExtentAuto(doc, plan, controllingCep.Info.El, stationAxis,
                    out controllingPhysMin, out controllingPhysMax))
                    correctedStart = Math.Min(correctedStart, controllingPhysMin);

                WallChain cepBest;
                // The best wall is recorded as a return. Its element is added to Reqs only if byId
                // also contains it, because the wall was found through lookup rather than through
                // byId.
                if (!extent.Rtn.Contains(best))
                {
                    extent.Rtn.Add(best);
                    if (byId.TryGetValue(best, out cepBest) && cepBest != null && cepBest.Info != null && cepBest.Info.El != null)
                        extent.Reqs.Add(cepBest.Info.El);
                }
                // For a perpendicular wall, the length used in the short test is its depth span,
                // |BD - ED|, rather than its station span. The wall is also short when its
                // Info.Len is within CompleteFacadeShortPieceFt.
                if (!extent.Short.Contains(best) && byId.TryGetValue(best, out cepBest) && cepBest != null)
                {
                    double ownLen = Math.Abs(cepBest.CE - cepBest.CS);
                    if (cepBest.IsPerp) ownLen = Math.Abs(cepBest.BD - cepBest.ED);
                    if (ownLen <= CompleteFacadeShortPieceFt || cepBest.Info != null && cepBest.Info.Len <= CompleteFacadeShortPieceFt)
                        extent.Short.Add(best);
                }
            }
            // Math.Min keeps S from ever moving outward past an earlier, lower value set by other
            // code.
            extent.S = Math.Min(extent.S, correctedStart);
            // The expansion is in millimetres and is never negative. For example, a snapshot of
            // 100 with a new S of 99.5 gives 0.5, converted by FtToMm. SX only grows, so a larger
            // earlier expansion is kept.
            double startConsistencyCorrection = FtToMm(Math.Max(0.0, currentStart - extent.S));
            extent.SX = Math.Max(extent.SX, startConsistencyCorrection);
            // SMoved is set here but never cleared, so an earlier move stays recorded.
            if (extent.S < currentStart - CompleteFacadeExtremeTolFt) extent.SMoved = true;

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("SOUTH FINAL START HANDOFF");
                log.AppendLine("-------------------------");
                log.AppendLine("previousStartStationMm=" + FtToMm(currentStart).ToString());
                log.AppendLine("correctedStartStationMm=" + FtToMm(extent.S).ToString());
                log.AppendLine("startExpansionMm=" + startConsistencyCorrection.ToString("0.#"));
                log.AppendLine("acceptedTerminalReturnWallId=" + best.ToString());
                log.AppendLine("markerRequestedStationMm=" + FtToMm(extent.S).ToString());
                log.AppendLine("markerActualStationMm=(see-extent-to-marker-handoff)");
                log.AppendLine("openingPairCountBefore=(unchanged-opening-discovery)");
                log.AppendLine("openingPairCountAfter=(unchanged-opening-discovery)");
                // "partial" means a return was accepted but the start moved by no more than the
                // tolerance. "no" means nothing was accepted.
                log.AppendLine("correctionPassed=" + (best != 0L && extent.S < currentStart - CompleteFacadeExtremeTolFt ? "yes"
                    : best != 0L ? "partial" : "no"));
                log.AppendLine("acceptedClassification=" + (bestClassification ?? string.Empty));
                log.AppendLine();

                log.AppendLine("SOUTH CORRECTED START EXTENT");
                log.AppendLine("----------------------------");
                log.AppendLine("previousStartStationMm=" + FtToMm(currentStart).ToString());
                log.AppendLine("correctedStartStationMm=" + FtToMm(extent.S).ToString());
                log.AppendLine("startExpansionMm=" + startConsistencyCorrection.ToString("0.#"));
                log.AppendLine("controllingFacadeWallId=" + controllingFacadeWallId.ToString());
                log.AppendLine("acceptedTerminalReturnWallId=" + best.ToString());
                log.AppendLine("terminalPhysicalMinimumStationMm=" + (double.IsNaN(bestPhysicalMin) ? "n/a" : FtToMm(bestPhysicalMin).ToString()));
                log.AppendLine("terminalPhysicalMaximumStationMm=" + (double.IsNaN(bestPhysicalMax) ? "n/a" : FtToMm(bestPhysicalMax).ToString()));
                log.AppendLine("markerRequestedStationMm=" + FtToMm(extent.S).ToString());
                log.AppendLine("markerActualStationMm=(see-extent-to-marker-handoff)");
                log.AppendLine("correctionPassed=" + (best != 0L && extent.S < currentStart - CompleteFacadeExtremeTolFt ? "yes" : best != 0L ? "partial" : "no"));
            }
        }

        /// <summary>
        /// Decides whether a wall lies near a side purely from its midpoint: it must be within 2400
        /// mm inside that side's bounding edge. Orientation is not checked. For example, with maxY
        /// = 60, a midpoint at Y = 53 is at least 52.126, so it belongs to North. Side names are
        /// matched case-sensitively.
        /// </summary>
        private static bool IsFacadeParallelMemberOfSideAuto(
            WallInfo w,
            Side side,
            double minX,
            double maxX,
            double minY,
            double maxY)
        {
            if (w == null || side == null) return false;

            XYZ midpoint = w.Mid;
            double outboardTol = 7.874015748031495; // 2400 mm

            switch (side.Name)
            {
                case "North":
                    return midpoint.Y >= (maxY - outboardTol);
                case "South":
                    return midpoint.Y <= (minY + outboardTol);
                case "East":
                    return midpoint.X >= (maxX - outboardTol);
                case "West":
                    return midpoint.X <= (minX + outboardTol);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Appends to target the walls from add whose id values, as read by
        /// GalroLiaElementIdCompat.GetValue, are not already present. Existing order is kept, and
        /// nulls are skipped in both lists.
        /// </summary>
        private static void MergeWallsIntoList(List<Wall> target, List<Wall> add)
        {
            if (target == null || add == null) return;
            HashSet<long> existingIds = new HashSet<long>(
                target.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)));

            foreach (Wall w in add)
            {
                if (w == null) continue;
                long id = GalroLiaElementIdCompat.GetValue(w.Id);
                if (!existingIds.Contains(id))
                {
                    // The new id is recorded at once, so a duplicate inside add is appended only
                    // once.
                    existingIds.Add(id);
                    target.Add(w);
                }
            }
        }
    }
}
