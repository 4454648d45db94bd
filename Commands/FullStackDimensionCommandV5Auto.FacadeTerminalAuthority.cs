/*
 * Works out where an exterior facade run really ends along a station axis, and writes audit text
 * about those decisions. IsIntermediateFacadeProjectionAuto sorts single walls against a component
 * range and a current range. TryRefineGlobalStartTerminalReturnAuto walks the walls connected at
 * the start end of the south side's controlling wall and classifies each one, using
 * ReturnWallTouchesExteriorFacadeBandAuto to tell real returns from inward continuations. It may
 * lower the shared CompleteFacadeExtentResult's ExpandedMinStation and add ids to its
 * terminal-return and short-piece lists. The Log helpers only read their inputs and append to a
 * caller-owned StringBuilder, returning at once when it is null. Stations are projections on the
 * station axis, depths are projections on the outward direction, and tolerances come from
 * class-level constants.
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
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Returns true when ep should count as a projection between the ends of the facade rather
        /// than as one of its terminals. The test depends on orientation: a perpendicular wall is
        /// judged by how close it comes to the component ends, and a parallel member by whether it
        /// lies strictly inside both ranges and is covered by a deeper member. Anything else counts
        /// as intermediate.
        /// </summary>
        private static bool IsIntermediateFacadeProjectionAuto(WallExteriorEdgeLookupItem ep, double geomStart,
            double geomEnd, double componentStart, double componentEnd,
            double currentStart, double currentEnd,
            Dictionary<long, WallExteriorEdgeLookupItem> byId, HashSet<long> componentIds)
        {
            // A missing lookup item is treated as intermediate, so it can never become a terminal.
            if (ep == null) return true;
            if (ep.IsPerpendicular)
            {
                // A perpendicular wall is near a component end if its start, end or midpoint
                // station is within the connect tolerance of that end, so either edge or the
                // centre line of the return can count.
                bool nearComponentStart = Math.Abs(geomStart - componentStart) <= CompleteFacadeComponentConnectTolFt
                    || Math.Abs(geomEnd - componentStart) <= CompleteFacadeComponentConnectTolFt
                    || Math.Abs(0.5 * (geomStart + geomEnd) - componentStart) <= CompleteFacadeComponentConnectTolFt;
                bool nearComponentEnd = Math.Abs(geomStart - componentEnd) <= CompleteFacadeComponentConnectTolFt
                    || Math.Abs(geomEnd - componentEnd) <= CompleteFacadeComponentConnectTolFt
                    || Math.Abs(0.5 * (geomStart + geomEnd) - componentEnd) <= CompleteFacadeComponentConnectTolFt;
                // Example: with a component from 0 to 40 ft, a return spanning 40.1 to 40.6 ft is
                // near the end whenever the tolerance is at least 0.1 ft, so the method returns
                // false. A return at 20 ft returns true.
                return !(nearComponentStart || nearComponentEnd);
            }
            // Walls that are neither perpendicular nor parallel members are treated as
            // intermediate.
            if (!ep.IsParallelMember) return true;
            // Orders the station pair so the inside tests below hold even when geomStart is
            // greater than geomEnd.
            double cgStart = System.Math.Min(geomStart, geomEnd);
            double cgEnd = System.Math.Max(geomStart, geomEnd);
            // Both tests are strict and shrink each range by the tolerance at both ends. A piece
            // that touches or nearly touches either end of either range is therefore not inside.
            bool insideComponent = cgStart > componentStart + CompleteFacadeComponentConnectTolFt
                && cgEnd < componentEnd - CompleteFacadeComponentConnectTolFt;
            bool insideCurrent = cgStart > currentStart + CompleteFacadeComponentConnectTolFt
                && cgEnd < currentEnd - CompleteFacadeComponentConnectTolFt;
            // A parallel piece reaching an end of the component or of the current range may be a
            // terminal, so it is never flagged as intermediate.
            if (!(insideComponent && insideCurrent)) return false;
            // A short inner parallel piece is intermediate unless WallLooksLikeOpeningHost reports
            // that its wall hosts openings; in that case it falls through to the coverage test.
            if (cgEnd - cgStart <= SideDepthTolFt && !WallLooksLikeOpeningHost(ep.Locator.Wall)) return true;
            // A null componentIds set is read as empty, which makes the result false for any piece
            // that gets this far.
            foreach (long componentId in componentIds ?? new HashSet<long>())
            {
                WallExteriorEdgeLookupItem other;
                // Only other parallel members of the component that sit deeper than ep by more
                // than 1e-06 can cover it. ep itself and members at equal or smaller depth are
                // skipped.
                if (componentId != ep.Id && byId.TryGetValue(componentId, out other) && other != null
                    && other.IsParallelMember && !(other.Depth <= ep.Depth + 1e-06))
                {
                    double otherStart = Math.Min(other.GeometryMinStation, other.GeometryMaxStation);
                    double otherEnd = Math.Max(other.GeometryMinStation, other.GeometryMaxStation);
                    // ep is intermediate when its whole station range lies within the deeper
                    // member's range, allowing 1e-06 of slack. Example: ep spanning 10 to 12 ft
                    // under a deeper member spanning 5 to 30 ft returns true.
                    if (cgStart >= otherStart - 1e-06 && cgEnd <= otherEnd + 1e-06)
                        return true;
                }
            }
            // A parallel piece inside both ranges but not covered by a deeper member stays part of
            // the facade, not an intermediate projection.
            return false;
        }
        /// <summary>
        /// Gives the outward depth of the building envelope for a side, so that larger values are
        /// always further out. North and East use the max bounds; South and West negate the min
        /// bounds. Example: minY = -25 ft gives a South depth of 25. Side names match
        /// case-sensitively, and any other name yields 0.
        /// </summary>
        private static double GetEnvelopeDepthForSideAuto(string sideName,
            double minX, double maxX, double minY, double maxY)
        {
            switch (sideName)
            {
                case "North": return maxY;
                case "South": return -minY;
                case "East":  return maxX;
                case "West":  return -minX;
                default:      return 0;
            }
        }
        /// <summary>
        /// True when the outermost depth reached by ep, the larger of its two geometry depths,
        /// comes within NorthConnectTolFt of the exterior facade depth or passes it. Example: with
        /// a facade depth of 30 ft, ep reaching 29.95 ft touches whenever the tolerance is at least
        /// 0.05 ft, while a return stopping at 25 ft does not. A null item never touches.
        /// </summary>
        private static bool ReturnWallTouchesExteriorFacadeBandAuto(WallExteriorEdgeLookupItem ep,
            double exteriorFacadeDepth)
        {
            if (ep == null) return false;
            return Math.Max(ep.GeometryMinDepth, ep.GeometryMaxDepth) >= exteriorFacadeDepth - NorthConnectTolFt;
        }
        /// <summary>
        /// Writes one audit block comparing the raw connected-component ends with the corrected
        /// exterior ends and the walls that control each end. It changes nothing. Controller ids
        /// missing from byId, or a null byId, make the per-end flags read no or n/a.
        /// </summary>
        private static void LogNorthSouthTerminalAuthorityAuditAuto(
            StringBuilder log,
            string sideName,
            Dictionary<long, WallExteriorEdgeLookupItem> byId,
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
            WallExteriorEdgeLookupItem rawStart = null;
            WallExteriorEdgeLookupItem rawEnd = null;
            if (byId != null)
            {
                byId.TryGetValue(rawStartController, out rawStart);
                byId.TryGetValue(rawEndController, out rawEnd);
            }
            bool startParallel = rawStart != null && rawStart.IsParallelMember;
            bool endParallel = rawEnd != null && rawEnd.IsParallelMember;
            // A return controller is perpendicular but not a parallel member. The band test runs
            // only for returns, so other controllers log n/a.
            bool startReturn = rawStart != null && rawStart.IsPerpendicular && !rawStart.IsParallelMember;
            bool endReturn = rawEnd != null && rawEnd.IsPerpendicular && !rawEnd.IsParallelMember;
            bool startReturnTouches = startReturn && ReturnWallTouchesExteriorFacadeBandAuto(rawStart, exteriorFacadeDepth);
            bool endReturnTouches = endReturn && ReturnWallTouchesExteriorFacadeBandAuto(rawEnd, exteriorFacadeDepth);
            // An end counts as rejected when its raw controller is in the inward-continuation set;
            // a null set means nothing was rejected.
            bool startRejected = inwardContinuationRejectedIds != null && inwardContinuationRejectedIds.Contains(rawStartController);
            bool endRejected = inwardContinuationRejectedIds != null && inwardContinuationRejectedIds.Contains(rawEndController);
            // An overrun counts as prevented when correction pulled either end inward by more than
            // CompleteFacadeExtremeTolFt, or when either raw controller was rejected. Example: a
            // raw start of 2.0 ft and a corrected start of 2.5 ft give yes whenever the tolerance
            // is below 0.5 ft.
            bool overrunPrevented = (rawComponentStart < correctedStart - CompleteFacadeExtremeTolFt
                || rawComponentEnd > correctedEnd + CompleteFacadeExtremeTolFt
                || startRejected || endRejected);
            log.AppendLine();
            log.AppendLine("NORTH/SOUTH TERMINAL AUTHORITY AUDIT");
            log.AppendLine("------------------------------------");
            // Null strings are written as empty, so every key line is always present in the block.
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("rawConnectedComponentStartMm=" + FtToMm(rawComponentStart));
            log.AppendLine("rawConnectedComponentEndMm=" + FtToMm(rawComponentEnd));
            log.AppendLine("correctedExteriorStartMm=" + FtToMm(correctedStart));
            log.AppendLine("correctedExteriorEndMm=" + FtToMm(correctedEnd));
            log.AppendLine("rawStartControllingWallId=" + rawStartController);
            log.AppendLine("rawEndControllingWallId=" + rawEndController);
            log.AppendLine("startControllerParallelToFacade=" + (startParallel ? "yes" : "no"));
            log.AppendLine("endControllerParallelToFacade=" + (endParallel ? "yes" : "no"));
            log.AppendLine("startReturnTouchesExteriorBand=" + (startReturn ? (startReturnTouches ? "yes" : "no") : "n/a"));
            log.AppendLine("endReturnTouchesExteriorBand=" + (endReturn ? (endReturnTouches ? "yes" : "no") : "n/a"));
            log.AppendLine("startInwardContinuationRejected=" + (startRejected ? "yes" : "no"));
            log.AppendLine("endInwardContinuationRejected=" + (endRejected ? "yes" : "no"));
            log.AppendLine("finalStartControllingElementId=" + finalStartController);
            log.AppendLine("finalEndControllingElementId=" + finalEndController);
            log.AppendLine("finalStartStationMm=" + FtToMm(correctedStart));
            log.AppendLine("finalEndStationMm=" + FtToMm(correctedEnd));
            log.AppendLine("terminalOverrunPrevented=" + (overrunPrevented ? "yes" : "no"));
        }
        /// <summary>
        /// Writes one block describing how a single terminal candidate was judged. Every decision
        /// comes from the caller, and null text fields print as empty.
        /// </summary>
        private static void LogFacadeTerminalCandidateAuto(StringBuilder log, string side,
            string terminalRole, long candidateElementId, string candidateCategory,
            bool connectedToExteriorComponent, bool exposedToOutside,
            bool isTerminalReturn, bool isShortTerminalPiece,
            bool isIntermediateProjection,
            double geometryStartStation, double geometryEndStation,
            bool extendsCurrentRange, bool acceptedForExtent,
            string rejectionReason)
        {
            if (log == null) return;
            log.AppendLine();
            log.AppendLine("FACADE TERMINAL CANDIDATE");
            log.AppendLine("-------------------------");
            log.AppendLine("side=" + (side ?? string.Empty));
            log.AppendLine("terminalRole=" + (terminalRole ?? string.Empty));
            log.AppendLine("candidateElementId=" + candidateElementId);
            log.AppendLine("candidateCategory=" + (candidateCategory ?? string.Empty));
            log.AppendLine("connectedToExteriorComponent=" + (connectedToExteriorComponent ? "yes" : "no"));
            log.AppendLine("exposedToOutside=" + (exposedToOutside ? "yes" : "no"));
            log.AppendLine("isTerminalReturn=" + (isTerminalReturn ? "yes" : "no"));
            log.AppendLine("isShortTerminalPiece=" + (isShortTerminalPiece ? "yes" : "no"));
            log.AppendLine("isIntermediateProjection=" + (isIntermediateProjection ? "yes" : "no"));
            log.AppendLine("geometryStartStationMm=" + FtToMm(geometryStartStation));
            log.AppendLine("geometryEndStationMm=" + FtToMm(geometryEndStation));
            log.AppendLine("extendsCurrentRange=" + (extendsCurrentRange ? "yes" : "no"));
            log.AppendLine("acceptedForExtent=" + (acceptedForExtent ? "yes" : "no"));
            log.AppendLine("rejectionReason=" + (rejectionReason ?? string.Empty));
        }
        /// <summary>
        /// Writes the component expansion summary. Nothing is written when either the builder or
        /// the extent is null.
        /// </summary>
        private static void LogCompleteFacadeComponentExpansionAuto(StringBuilder log,
            CompleteFacadeExtentResult extent, double currentStart, double currentEnd,
            double candidateStart, double candidateEnd)
        {
            if (log == null || extent == null) return;
            // The expansion flags use the same CompleteFacadeExtremeTolFt margin as the other
            // extent tests, so a shift within the tolerance reads no.
            bool startExpanded = extent.ExpandedMinStation < currentStart - CompleteFacadeExtremeTolFt;
            bool endExpanded = extent.ExpandedMaxStation > currentEnd + CompleteFacadeExtremeTolFt;
            log.AppendLine();
            log.AppendLine("COMPLETE FACADE COMPONENT EXPANSION");
            log.AppendLine("-----------------------------------");
            log.AppendLine("side=" + (extent.SideName ?? string.Empty));
            // Each id collection on the extent must be non-null, since string.Join throws on a
            // null collection. Empty collections print as an empty value.
            log.AppendLine("seedWallIds=" + string.Join(",", extent.SeedWallIds));
            log.AppendLine("connectedExteriorComponentWallIds=" + string.Join(",", extent.ConnectedIds));
            log.AppendLine("parallelFacadeWallIds=" + string.Join(",", extent.ParallelFacadeIds));
            log.AppendLine("terminalReturnWallIds=" + string.Join(",", extent.TerminalReturnIds));
            log.AppendLine("shortTerminalPieceWallIds=" + string.Join(",", extent.ShortTerminalPieceIds));
            log.AppendLine("wallsWithoutOpeningsIncluded=" + string.Join(",", extent.WallsWithoutOpeningsIncludedIds));
            log.AppendLine("intermediateProjectionWallIdsRejected=" + string.Join(",", extent.IntermediateProjectionRejectedIds));
            log.AppendLine("currentStartStationMm=" + FtToMm(currentStart));
            log.AppendLine("currentEndStationMm=" + FtToMm(currentEnd));
            log.AppendLine("candidateStartStationMm=" + FtToMm(candidateStart));
            log.AppendLine("candidateEndStationMm=" + FtToMm(candidateEnd));
            log.AppendLine("startExpanded=" + (startExpanded ? "yes" : "no"));
            log.AppendLine("endExpanded=" + (endExpanded ? "yes" : "no"));
            log.AppendLine("startExpansionMm=" + extent.ExpandStartMm.ToString("0.#"));
            log.AppendLine("endExpansionMm=" + extent.ExpandEndMm.ToString("0.#"));
            log.AppendLine("startControllingElementId=" + extent.StartTerminalControllerId);
            log.AppendLine("endControllingElementId=" + extent.EndTerminalControllerId);
            log.AppendLine("discoveryMethod=" + (extent.DiscoveryMethod ?? string.Empty));
            log.AppendLine("Plan2ExtentChanged=" + (extent.ExtentChanged ? "yes" : "no"));
            log.AppendLine("plan2ExtentGuardRetainedCurrent=" + (extent.GuardRetainedCurrentExtent ? "yes" : "no"));
            log.AppendLine("validationPassed=" + (extent.ValidationPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (extent.FailureReason ?? string.Empty));
        }
        /// <summary>
        /// Works only on the South side. It tries to move the facade's start terminal outward to a
        /// return wall connected at the start end of the controlling facade wall, updating extent
        /// in place. Each connected wall in lookup is classified and logged, and the accepted one
        /// reaching the smallest physical station wins. Here the extent's minimum station never
        /// rises and ExpandStartMm never shrinks.
        /// </summary>
        private static void TryRefineGlobalStartTerminalReturnAuto(Document doc, ViewPlan plan, FacadeSideContext side,
            XYZ stationAxis, XYZ outwardDirection,
            List<FacadeWallInfo> allStraightWalls, Dictionary<long, WallExteriorEdgeLookupItem> byId, List<WallExteriorEdgeLookupItem> lookup,
            HashSet<long> componentIds, double minX, double maxX, double minY, double maxY,
            CompleteFacadeExtentResult extent, StringBuilder log)
        {
            // A missing document, view, side, axis, extent, id map or lookup leaves extent
            // untouched.
            if (doc == null || plan == null || side == null || stationAxis == null
                || extent == null || byId == null || lookup == null)
                return;
            // The side name is compared ignoring case, so any casing of South proceeds and every
            // other side returns here.
            if (!string.Equals(side.SideName, "South", StringComparison.OrdinalIgnoreCase))
                return;
            long controllingId = extent.StartTerminalControllerId;
            WallExteriorEdgeLookupItem controlling;
            // Falls back when the extent names no start controller (id 0) or the named item lacks
            // a wall. In that case the non-perpendicular item with a usable flattened direction
            // and the lowest station becomes the controller.
            if (controllingId == 0L || !byId.TryGetValue(controllingId, out controlling) || controlling == null || controlling.Locator == null || controlling.Locator.Wall == null)
            {
                // Example: among items whose lower stations are 12, 3 and 7 ft, the 3 ft one is
                // picked. Perpendicular items, and items whose direction flattens to length 1e-9
                // or less, are never chosen.
                controlling = lookup.Where(W => W != null && !W.IsPerpendicular && Flatten(W.Direction).GetLength() > 1e-9)
                    .OrderBy(W => Math.Min(W.GeometryMinStation, W.GeometryMaxStation)).FirstOrDefault();
                if (controlling == null)
                    return;
                controllingId = controlling.Id;
            }
            // The start before this search. Every extension test below is measured from it, and
            // the loop never updates it, so all candidates are compared with the same baseline.
            double previousStart = extent.ExpandedMinStation;
            // facadeEnd ends up as the controller endpoint with the smaller projection on the
            // station axis, which is the end facing the start direction. On a tie the start point
            // is used.
            XYZ facadeEnd = controlling.StartPoint;
            double minimum = Flatten(controlling.StartPoint).DotProduct(stationAxis);
            if (Flatten(controlling.EndPoint).DotProduct(stationAxis) < minimum)
                facadeEnd = controlling.EndPoint;
            else
                facadeEnd = controlling.StartPoint;
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("SOUTH GLOBAL START TERMINAL SEARCH");
                log.AppendLine("----------------------------------");
                log.AppendLine("currentControllingFacadeWallId=" + controllingId);
                log.AppendLine("currentStartStationMm=" + FtToMm(previousStart));
                log.AppendLine("currentFacadeEndpoint=" + FormatXyz(facadeEnd));
            }
            // Tracks the best accepted candidate. acceptedMinimum starts at the current start, so
            // only candidates reaching below it can be recorded, and NaN physical bounds mean none
            // was.
            var connectedCandidateWallIds = new List<long>();
            long acceptedTerminalId = 0L;
            double acceptedMinimum = previousStart;
            double acceptedPhysicalMinimum = double.NaN;
            double acceptedPhysicalMaximum = double.NaN;
            string acceptedClassification = string.Empty;
            foreach (WallExteriorEdgeLookupItem candidate in lookup)
            {
                if (candidate == null || candidate.Id == controllingId || candidate.Locator == null || candidate.Locator.Wall == null)
                    continue;
                // A candidate is connected when its nearer endpoint is within
                // CompleteFacadeComponentConnectTolFt of facadeEnd, or when Revit reports its wall
                // joined to the controller's wall. A join query that throws counts as not joined.
                double aDist = candidate.StartPoint.DistanceTo(facadeEnd);
                double bDist = candidate.EndPoint.DistanceTo(facadeEnd);
                double endpointDistance = Math.Min(aDist, bDist);
                bool endpointConnected = endpointDistance <= CompleteFacadeComponentConnectTolFt;
                bool joined = false;
                try
                {
                    joined = Autodesk.Revit.DB.JoinGeometryUtils.AreElementsJoined(doc, controlling.Locator.Wall, candidate.Locator.Wall);
                }
                catch { joined = false; }
                if (!endpointConnected && !joined)
                    continue;
                connectedCandidateWallIds.Add(candidate.Id);
                // The nearer endpoint is taken as the junction point; on equal distances the start
                // point is used.
                XYZ connection = aDist <= bDist ? candidate.StartPoint : candidate.EndPoint;
                bool touchesEndpoint = aDist <= CompleteFacadeComponentConnectTolFt || bDist <= CompleteFacadeComponentConnectTolFt || joined;
                bool orthogonal = candidate.IsPerpendicular;
                bool belongsToComponent = (componentIds != null && componentIds.Contains(candidate.Id)) || endpointConnected || joined;
                double geometricStart = Math.Min(candidate.GeometryMinStation, candidate.GeometryMaxStation);
                double geometricEnd = Math.Max(candidate.GeometryMinStation, candidate.GeometryMaxStation);

                // Uses the wall's physical station extent where
                // TryGetWallGeometricStationExtentAuto succeeds, and otherwise the lookup's stored
                // geometry stations. This lets thickness beyond the location line show up as an
                // extension.
                double physicalMinimum, physicalMaximum;
                if (!TryGetWallGeometricStationExtentAuto(doc, plan, candidate.Locator.Wall, stationAxis,
                        out physicalMinimum, out physicalMaximum))
                {
                    physicalMinimum = geometricStart;
                    physicalMaximum = geometricEnd;
                }
                // extendsStart requires reaching below the current start by more than
                // CompleteFacadeExtremeTolFt, so contact within the tolerance is not an extension.
                bool extendsStart = physicalMinimum < previousStart - CompleteFacadeExtremeTolFt;
                // True when some other non-perpendicular wall at the controller's depth (within
                // the connect tolerance) begins below the current start. That means the facade
                // line carries on past this junction, so the candidate cannot be the global start.
                bool parallelFacadeContinuesPast = lookup.Any(other => other != null
                    && other.Id != controllingId && other.Id != candidate.Id
                    && !other.IsPerpendicular
                    && Math.Abs(other.Depth - controlling.Depth) <= CompleteFacadeComponentConnectTolFt
                    && Math.Min(other.GeometryMinStation, other.GeometryMaxStation) < previousStart - CompleteFacadeExtremeTolFt);
                // Continuity uses the outward depth of the junction point, not the candidate's
                // midpoint depth. The midpoint depth is only logged.
                double candidateDepth = Flatten(connection).DotProduct(outwardDirection);
                double candidateMidpointDepth = candidate.Depth;
                double localDepth = Flatten(facadeEnd).DotProduct(outwardDirection);
                // Continuity needs the junction within a fixed depth distance of the facade
                // endpoint and no facade continuing past it. A return that meets the endpoint from
                // far inward fails this test.
                bool localExteriorContinuity = touchesEndpoint && (endpointConnected || joined)
                    && Math.Abs(candidateDepth - localDepth) <= 3.9370078740157477
                    && !parallelFacadeContinuesPast;
                string classification;
                string rejectionReason;
                bool acceptedForConnectivity = false;

                // Classification is a first-match cascade: membership is tested first, then
                // oblique walls, then parallel members, then perpendicular walls filtered in turn
                // by endpoint contact, facade continuation, local continuity and whether they
                // reach below the start.
                if (!belongsToComponent)
                {
                    classification = "InternalPartition";
                    rejectionReason = "not connected to exterior façade component";
                }
                else if (!orthogonal && !candidate.IsParallelMember)
                {
                    classification = "UnresolvedConnector";
                    rejectionReason = "not orthogonal to façade";
                }
                else if (!orthogonal)
                {
                    // A parallel member is accepted only when it reaches below the current start
                    // with local continuity at the endpoint. Otherwise it is an intermediate
                    // projection if the facade continues past it, and unresolved if not.
                    if (extendsStart && touchesEndpoint && localExteriorContinuity)
                    {
                        classification = "GlobalStartTerminalReturn";
                        rejectionReason = string.Empty;
                        acceptedForConnectivity = true;
                    }
                    else
                    {
                        classification = parallelFacadeContinuesPast
                            ? "IntermediateProjection"
                            : "UnresolvedConnector";
                        rejectionReason = extendsStart
                            ? "parallel piece does not form terminal return" : "does not extend current start";
                    }
                }
                else if (!touchesEndpoint)
                {
                    classification = "IntermediateProjection";
                    rejectionReason = "connection is not at candidate endpoint";
                }
                else if (parallelFacadeContinuesPast)
                {
                    classification = "IntermediateProjection";
                    rejectionReason = "façade continues past candidate in start direction";
                }
                else if (!localExteriorContinuity)
                {
                    classification = "InternalPartition";
                    rejectionReason = "junction lacks local exterior continuity with façade endpoint";
                }
                else if (physicalMinimum < previousStart - 1e-09)
                {
                    double hostDepth = Math.Max(controlling.GeometryMinDepth, controlling.GeometryMaxDepth);
                    if (!ReturnWallTouchesExteriorFacadeBandAuto(candidate, hostDepth))
                    {
                        classification = "InternalPartition";
                        rejectionReason = "inward continuation — does not touch exterior facade band";
                        acceptedForConnectivity = false;
                    }
                    else
                    {
                        classification = "GlobalStartTerminalReturn";
                        rejectionReason = string.Empty;
                        acceptedForConnectivity = true;
                    }
                }
                else
                {
                    classification = "GlobalStartTerminalReturn";
                    rejectionReason = "terminal return does not extend projected start";
                    acceptedForConnectivity = false;
                }

                // The candidate's location-curve bounds are kept apart from its physical bounds so
                // that extensions coming only from wall thickness can be spotted.
                double candidateStartMinimum = Math.Min(geometricStart, geometricEnd);
                double candidateStartMaximum = Math.Max(geometricStart, geometricEnd);
                bool locationCurveExtendsStart = candidateStartMinimum < previousStart - CompleteFacadeExtremeTolFt;
                // A perpendicular candidate whose physical faces reach below the start, while its
                // location curve does not, extends the start only by its thickness. Example: with
                // a start of 0, a physical minimum of -0.4 ft, a curve minimum of -0.05 ft and a
                // tolerance of 0.1 ft, the candidate is thickness-only. It stays connected but
                // cannot move the extent.
                bool thicknessOnlyExtension = orthogonal
                    && physicalMinimum < previousStart - CompleteFacadeExtremeTolFt
                    && !locationCurveExtendsStart;
                // Only candidates accepted for connectivity that are not thickness-only may set
                // the new start.
                bool acceptedForExtent = acceptedForConnectivity && !thicknessOnlyExtension;

                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("SOUTH TERMINAL THICKNESS OVERRUN GUARD");
                    log.AppendLine("-------------------------------------");
                    log.AppendLine("candidateWallId=" + candidate.Id);
                    log.AppendLine("candidateOrientation=" + (orthogonal ? "perpendicular" : "parallel"));
                    log.AppendLine("currentFacadeStationMm=" + FtToMm(previousStart));
                    log.AppendLine("candidateLocationCurveStationMinMm=" + FtToMm(candidateStartMinimum));
                    log.AppendLine("candidateLocationCurveStationMaxMm=" + FtToMm(candidateStartMaximum));
                    log.AppendLine("candidatePhysicalGeometryMinMm=" + FtToMm(physicalMinimum));
                    log.AppendLine("candidatePhysicalGeometryMaxMm=" + FtToMm(physicalMaximum));
                    log.AppendLine("locationCurveExtendsTerminal=" + (locationCurveExtendsStart ? "yes" : "no"));
                    log.AppendLine("physicalThicknessOnlyExtension=" + (thicknessOnlyExtension ? "yes" : "no"));
                    log.AppendLine("acceptedForConnectivity=" + (acceptedForConnectivity ? "yes" : "no"));
                    log.AppendLine("acceptedForStationExtent=" + (acceptedForExtent ? "yes" : "no"));
                    // Shows what this candidate alone would give; the real start is chosen after
                    // the loop from all accepted candidates.
                    log.AppendLine("finalTerminalStationMm=" + FtToMm(acceptedForExtent
                        ? Math.Min(previousStart, physicalMinimum) : previousStart));
                    log.AppendLine("terminalOverrunPrevented=" + (thicknessOnlyExtension ? "yes" : "no"));
                }
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("SOUTH START TERMINAL LOCAL-JUNCTION ANALYSIS");
                    log.AppendLine("--------------------------------------------");
                    log.AppendLine("controllingFacadeWallId=" + controllingId);
                    log.AppendLine("currentStartStationMm=" + FtToMm(previousStart));
                    log.AppendLine("facadeEndpoint=" + FormatXyz(facadeEnd));
                    log.AppendLine("candidateWallId=" + candidate.Id);
                    log.AppendLine("candidateConnectionPoint=" + FormatXyz(connection));
                    log.AppendLine("endpointDistanceMm=" + FtToMm(endpointDistance));
                    log.AppendLine("connectionAtCandidateEndpoint=" + (touchesEndpoint ? "yes" : "no"));
                    log.AppendLine("candidateDirection=" + FormatXyz(candidate.Direction));
                    log.AppendLine("isPerpendicularReturn=" + (orthogonal ? "yes" : "no"));
                    log.AppendLine("belongsToExteriorComponent=" + (belongsToComponent ? "yes" : "no"));
                    log.AppendLine("candidateMidpointDepthMm=" + FtToMm(candidateMidpointDepth));
                    log.AppendLine("junctionLocalDepthMm=" + FtToMm(candidateDepth));
                    log.AppendLine("physicalGeometryStartStationMm=" + FtToMm(physicalMinimum));
                    log.AppendLine("physicalGeometryEndStationMm=" + FtToMm(physicalMaximum));
                    log.AppendLine("extendsCurrentStart=" + (extendsStart ? "yes" : "no"));
                    log.AppendLine("parallelFacadeContinuesBeyondJunction=" + (parallelFacadeContinuesPast ? "yes" : "no"));
                    log.AppendLine("localExteriorContinuity=" + (localExteriorContinuity ? "yes" : "no"));
                    log.AppendLine("classification=" + classification);
                    log.AppendLine("accepted=" + (acceptedForConnectivity ? "yes" : "no"));
                    log.AppendLine("rejectionReason=" + (rejectionReason ?? string.Empty));

                    log.AppendLine("candidateWallId=" + candidate.Id);
                    log.AppendLine("candidateDirection=" + FormatXyz(candidate.Direction));
                    log.AppendLine("candidateConnectionPoint=" + FormatXyz(connection));
                    log.AppendLine("distanceToFacadeEndpointMm=" + FtToMm(endpointDistance));
                    log.AppendLine("connectionAtCandidateEndpoint=" + (touchesEndpoint ? "yes" : "no"));
                    log.AppendLine("belongsToExteriorComponent=" + (belongsToComponent ? "yes" : "no"));
                    log.AppendLine("isPerpendicularReturn=" + (orthogonal ? "yes" : "no"));
                    log.AppendLine("isGlobalTerminal=" + (classification == "GlobalStartTerminalReturn" ? "yes" : "no"));
                    log.AppendLine("isIntermediateProjection=" + (classification == "IntermediateProjection" ? "yes" : "no"));
                    log.AppendLine("isInternalPartition=" + (classification == "InternalPartition" ? "yes" : "no"));
                    log.AppendLine("locationCurveStartStationMm=" + FtToMm(geometricStart));
                    log.AppendLine("locationCurveEndStationMm=" + FtToMm(geometricEnd));
                    log.AppendLine("physicalGeometryStartStationMm=" + FtToMm(physicalMinimum));
                    log.AppendLine("physicalGeometryEndStationMm=" + FtToMm(physicalMaximum));
                    log.AppendLine("extendsCurrentStart=" + (extendsStart ? "yes" : "no"));
                    log.AppendLine("classification=" + classification);
                    log.AppendLine("accepted=" + (acceptedForConnectivity ? "yes" : "no"));
                    log.AppendLine("rejectionReason=" + (rejectionReason ?? string.Empty));
                }
                // Thickness-only returns are still recorded once as terminal returns, with their
                // wall added to TerminalReturnWallCurveIds, even though they do not move the
                // start.
                if (acceptedForConnectivity && thicknessOnlyExtension && !extent.TerminalReturnIds.Contains(candidate.Id))
                {
                    extent.TerminalReturnIds.Add(candidate.Id);
                    if (candidate.Locator != null && candidate.Locator.Wall != null)
                        extent.TerminalReturnWallCurveIds.Add(candidate.Locator.Wall);
                }
                // Keeps the accepted candidate that reaches furthest below the start. The strict
                // comparison means that on equal minima the first one in lookup order wins.
                if (acceptedForExtent && physicalMinimum < acceptedMinimum - 1e-12)
                {
                    acceptedMinimum = physicalMinimum;
                    acceptedTerminalId = candidate.Id;
                    acceptedPhysicalMinimum = physicalMinimum;
                    acceptedPhysicalMaximum = physicalMaximum;
                    acceptedClassification = classification;
                }
            }
            if (log != null)
                log.AppendLine("connectedCandidateWallIds=" + string.Join(",", connectedCandidateWallIds));
            // With no accepted terminal, final stays at the previous start and the extent keeps
            // its minimum.
            double final = previousStart;
            if (acceptedTerminalId != 0L && !double.IsNaN(acceptedPhysicalMinimum))
            {
                // The controller's own physical minimum is folded in as well, so the start also
                // covers the controlling wall's own end whenever that extent can be read.
                final = Math.Min(previousStart, acceptedPhysicalMinimum);
                double ownGeometryMinimum, ownGeometryMaximum;
                if (TryGetWallGeometricStationExtentAuto(doc, plan, controlling.Locator.Wall, stationAxis, out ownGeometryMinimum, out ownGeometryMaximum))
                    final = Math.Min(final, ownGeometryMinimum);
                // The winning terminal is recorded once. Its wall is added to
                // TerminalReturnWallCurveIds only when byId holds it with a wall.
                if (!extent.TerminalReturnIds.Contains(acceptedTerminalId))
                {
                    extent.TerminalReturnIds.Add(acceptedTerminalId);
                    WallExteriorEdgeLookupItem terminalWall;
                    if (byId.TryGetValue(acceptedTerminalId, out terminalWall) && terminalWall != null && terminalWall.Locator != null && terminalWall.Locator.Wall != null)
                        extent.TerminalReturnWallCurveIds.Add(terminalWall.Locator.Wall);
                }
                WallExteriorEdgeLookupItem acceptedTerminalWall;
                // The winner is also listed as a short terminal piece when it is short. Length is
                // measured across depth for perpendicular walls and along stations otherwise, and
                // a short location curve alone also qualifies. Example: a perpendicular return
                // spanning depths 18.0 to 18.6 ft has length 0.6 ft and is short whenever
                // CompleteFacadeShortPieceFt is at least 0.6.
                if (!extent.ShortTerminalPieceIds.Contains(acceptedTerminalId) && byId.TryGetValue(acceptedTerminalId, out acceptedTerminalWall) && acceptedTerminalWall != null)
                {
                    double geomLength = Math.Abs(acceptedTerminalWall.GeometryMaxStation - acceptedTerminalWall.GeometryMinStation);
                    if (acceptedTerminalWall.IsPerpendicular)
                        geomLength = Math.Abs(acceptedTerminalWall.GeometryMaxDepth - acceptedTerminalWall.GeometryMinDepth);
                    if (geomLength <= CompleteFacadeShortPieceFt || (acceptedTerminalWall.Locator != null && acceptedTerminalWall.Locator.Length <= CompleteFacadeShortPieceFt))
                        extent.ShortTerminalPieceIds.Add(acceptedTerminalId);
                }
            }
            // Min keeps any lower start already on the extent, and ExpandStartMm takes the larger
            // of its earlier value and this shift. Example: a previous start of 10 ft and a final
            // of 9.5 ft set ExpandedMinStation to 9.5 and the expansion to FtToMm(0.5).
            extent.ExpandedMinStation = Math.Min(extent.ExpandedMinStation, final);
            double startExpansionMm = FtToMm(Math.Max(0, previousStart - extent.ExpandedMinStation));
            extent.ExpandStartMm = Math.Max(extent.ExpandStartMm, startExpansionMm);
            // StartExtentCorrected is only ever set, never cleared, and only when the move exceeds
            // CompleteFacadeExtremeTolFt.
            if (extent.ExpandedMinStation < previousStart - CompleteFacadeExtremeTolFt)
                extent.StartExtentCorrected = true;
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("SOUTH FINAL START HANDOFF");
                log.AppendLine("-------------------------");
                log.AppendLine("previousStartStationMm=" + FtToMm(previousStart));
                log.AppendLine("correctedStartStationMm=" + FtToMm(extent.ExpandedMinStation));
                log.AppendLine("startExpansionMm=" + startExpansionMm.ToString("0.#"));
                log.AppendLine("acceptedTerminalReturnWallId=" + acceptedTerminalId);
                log.AppendLine("markerRequestedStationMm=" + FtToMm(extent.ExpandedMinStation));
                log.AppendLine("markerActualStationMm=(see-extent-to-marker-handoff)");
                log.AppendLine("openingPairCountBefore=(unchanged-opening-discovery)");
                log.AppendLine("openingPairCountAfter=(unchanged-opening-discovery)");
                // correctionPassed reads yes when a terminal was accepted and the start moved
                // beyond the tolerance, partial when one was accepted but the move stayed within
                // it, and no when nothing was accepted.
                log.AppendLine("correctionPassed=" + (acceptedTerminalId != 0 && extent.ExpandedMinStation < previousStart - CompleteFacadeExtremeTolFt ? "yes" : (acceptedTerminalId != 0 ? "partial" : "no")));
                log.AppendLine("acceptedClassification=" + (acceptedClassification ?? string.Empty));
                log.AppendLine();
                log.AppendLine("SOUTH CORRECTED START EXTENT");
                log.AppendLine("----------------------------");
                log.AppendLine("previousStartStationMm=" + FtToMm(previousStart));
                log.AppendLine("correctedStartStationMm=" + FtToMm(extent.ExpandedMinStation));
                log.AppendLine("startExpansionMm=" + startExpansionMm.ToString("0.#"));
                log.AppendLine("controllingFacadeWallId=" + controllingId);
                log.AppendLine("acceptedTerminalReturnWallId=" + acceptedTerminalId);
                // NaN physical bounds mean no terminal was accepted, so they are written as n/a.
                log.AppendLine("terminalPhysicalMinimumStationMm=" + (double.IsNaN(acceptedPhysicalMinimum) ? "n/a" : FtToMm(acceptedPhysicalMinimum).ToString()));
                log.AppendLine("terminalPhysicalMaximumStationMm=" + (double.IsNaN(acceptedPhysicalMaximum) ? "n/a" : FtToMm(acceptedPhysicalMaximum).ToString()));
                log.AppendLine("markerRequestedStationMm=" + FtToMm(extent.ExpandedMinStation));
                log.AppendLine("markerActualStationMm=(see-extent-to-marker-handoff)");
                log.AppendLine("correctionPassed=" + (acceptedTerminalId != 0 && extent.ExpandedMinStation < previousStart - CompleteFacadeExtremeTolFt ? "yes" : (acceptedTerminalId != 0 ? "partial" : "no")));
            }
        }
        /// <summary>
        /// True when the wall's midpoint lies within a fixed strip inside the envelope bound of the
        /// given side, or beyond that bound. Example: for South with minY = 0, a midpoint at Y = 3
        /// ft falls within the strip and one at Y = 20 ft does not. Side names match
        /// case-sensitively; null input or any other side gives false.
        /// </summary>
        private static bool IsFacadeParallelMemberOfSideAuto(FacadeWallInfo w, FacadeSideContext side,
            double minX, double maxX, double minY, double maxY)
        {
            if (w == null || side == null) return false;
            XYZ m = w.Midpoint;
            double strip = 7.874015748031495;
            switch (side.SideName)
            {
                case "North": return m.Y >= maxY - strip;
                case "South": return m.Y <= minY + strip;
                case "East":  return m.X >= maxX - strip;
                case "West":  return m.X <= minX + strip;
                default:      return false;
            }
        }
        /// <summary>
        /// Appends each wall of add whose id is not already in target, so target keeps its order
        /// and no id appears twice. Duplicates inside add are dropped too, because the id set grows
        /// as walls are added. Null walls are skipped, and a null list on either side does nothing.
        /// </summary>
        private static void MergeWallsIntoList(List<Wall> target, List<Wall> add)
        {
            if (target == null || add == null) return;
            // Ids from both lists are read as long values through
            // GalroLiaElementIdCompat.GetValue, so they compare the same way.
            var existing = new HashSet<long>(target.Where(W => W != null)
                .Select(W => GalroLiaElementIdCompat.GetValue(W.Id)));
            foreach (Wall w in add)
            {
                if (w == null) continue;
                long id = GalroLiaElementIdCompat.GetValue(w.Id);
                if (existing.Add(id)) target.Add(w);
            }
        }
    }
}
