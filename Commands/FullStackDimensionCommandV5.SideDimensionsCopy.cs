/*
 * Dimensions one side of a building facade in a Revit plan view and reports the outcome in a
 * SideDimensionResultV5. The span comes either from a reconstructed facade or from the extents and
 * faces of the chain walls. Openings are then collected in that span, filtered by the active scope
 * and classified, and their visibility can be overridden by an orthographic accepted set. One
 * transaction then adds marker lines, the opening dimension, an optional wall-to-wall chain and an
 * optional overall dimension. After commit, the opening dimension is checked again and Success is
 * derived only from whichever chain and overall dimensions were required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Returns a result in every path; validation failures, face-building failures and
        /// exceptions inside the transaction set FailureReason and return early, without throwing.
        /// Log lines go to the logger's builder, or to a local builder that is never returned when
        /// logger is null. stableWallChainInputWalls, when given, replaces chainWalls as the source
        /// of the wall-to-wall chain faces. orthographicAcceptedOpeningIds, when given, decides
        /// opening visibility in both directions. The two create flags decide which of the chain
        /// and overall dimensions are attempted and also required for Success.
        /// </summary>
        public static SideDimensionResultV5 CreateDimensionsForSideV5(
            Document doc,
            ViewPlan plan,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ globalWallDirection,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line baseLine,
            string sideName,
            FullStackV5Logger logger,
            AutoFacadeRunV5 reconstructedFacade,
            ICollection<long> orthographicAcceptedOpeningIds = null,
            bool createWallChainDimension = true,
            IList<Wall> stableWallChainInputWalls = null,
            bool createOverallDimension = true)
        {
            // OpeningDimensionId starts invalid so early returns never carry a stale or default
            // id; a null sideName becomes empty so log lines and the transaction name can
            // concatenate it.
            var result = new SideDimensionResultV5
            {
                SideName = sideName ?? string.Empty,
                StationAxis = stationAxis,
                OutwardDirection = outwardDirection,
                OpeningDimensionId = ElementId.InvalidElementId
            };
            var sb = logger != null ? logger.Builder : new StringBuilder();
            string logPath = logger != null ? logger.Path : null;

            bool doWallChain = createWallChainDimension;
            bool doOverall = createOverallDimension;

            // The reconstructed facade is used only when it is valid, has at least two stations
            // and has both end references, because those references become the overall dimension
            // endpoints later. Any missing piece falls back to the wall-chain path.
            bool useReconstructedFacade = reconstructedFacade != null
                && reconstructedFacade.IsValid
                && reconstructedFacade.Stations != null
                && reconstructedFacade.Stations.Count >= 2
                && reconstructedFacade.StartReference != null
                && reconstructedFacade.EndReference != null;

            // The facade path already supplies its own endpoints, so one chain wall is enough
            // there; the wall path needs two walls to span a side. The failure message is chosen
            // by the mode, even when the cause is a null doc or plan.
            if ((doc == null)
                || (plan == null)
                || (chainWalls == null)
                || (useReconstructedFacade ? chainWalls.Count < 1 : chainWalls.Count < 2))
            {
                result.FailureReason = useReconstructedFacade
                    ? "Need at least 1 chain wall with a reconstructed façade."
                    : "Need at least 2 chain walls.";
                return result;
            }

            // The cast to object forces a reference null test on baseLine and bypasses any ==
            // operator overload on the Line type.
            if (stationAxis == null || outwardDirection == null || (object)baseLine == null)
            {
                result.FailureReason = "Missing side axes or base line.";
                return result;
            }

            // Null walls are skipped, so the recorded id lists can be shorter than the input
            // lists.
            foreach (var w in chainWalls)
            {
                if (w == null) continue;
                result.ChainWallIds.Add(GalroLiaElementIdCompat.GetValue(w.Id));
            }
            if (openingWalls != null)
            {
                foreach (var w in openingWalls)
                {
                    if (w == null) continue;
                    result.OpeningWallIds.Add(GalroLiaElementIdCompat.GetValue(w.Id));
                }
            }
            sb.AppendLine();
            sb.AppendLine("SIDE ENGINE: " + result.SideName);
            sb.AppendLine("chainWallIds=" + string.Join(",", result.ChainWallIds));
            sb.AppendLine("openingWallIds=" + string.Join(",", result.OpeningWallIds));
            sb.AppendLine("outwardDirection=" + V(outwardDirection));
            sb.AppendLine("stationAxis=" + V(stationAxis));
            sb.AppendLine("globalWallDirection=" + V(globalWallDirection));
            sb.AppendLine("usingReconstructedFacade=" + (useReconstructedFacade ? "yes" : "no"));
            // Flushing after the header keeps the side's inputs on disk even if a later step
            // fails.
            logger?.Flush();

            double visibleStart;
            double visibleEnd;
            // The visible span is taken from the facade's start and end stations, or from the
            // projection of the chain walls onto stationAxis.
            if (useReconstructedFacade)
            {
                visibleStart = reconstructedFacade.StartStation;
                visibleEnd = reconstructedFacade.EndStation;
            }
            else
            {
                ComputeWallChainExtents(chainWalls.ToList(), stationAxis, out visibleStart, out visibleEnd);
            }
            // The extraction window is widened by SideRangeToleranceFt on each side of the visible
            // span so openings near the ends are still picked up. For example, a span of 0 to 40 ft
            // with SideRangeToleranceFt of 1 ft extracts from -1 to 41 ft.
            double halfSpanFt = SideRangeToleranceFt;
            double minExtract = visibleStart - halfSpanFt;
            double maxExtract = visibleEnd + halfSpanFt;

            // Only openings whose station extent falls in the widened window are collected here,
            // and visibility classification comes later.
            List<OpeningRefV5> openings = ExtractOpeningsV5WithExtent(
                doc,
                plan,
                stationAxis,
                outwardDirection,
                minExtract,
                maxExtract);

            // Series-driven scope filter — runs BEFORE reference extraction so foreign opening families
            // never enter the dimension references.
            if (RevitAIPlugin.Shared.FacadeDimeRuntimeContext.IsActive
                && RevitAIPlugin.Shared.FacadeDimeRuntimeContext.ActiveScope != null)
            {
                // The active scope is read once and used for every opening in the loop below.
                var scope = RevitAIPlugin.Shared.FacadeDimeRuntimeContext.ActiveScope;
                int rejectedByFamilyBeforeExtract = 0;
                var filteredOpenings = new System.Collections.Generic.List<OpeningRefV5>();
                for (int oi = 0; oi < openings.Count; oi++)
                {
                    var op = openings[oi];
                    if (op == null) continue;
                    // A missing host or opening id becomes 0, and the test below treats 0 as not
                    // accepted, so an unhosted opening can pass only through the curtain-wall
                    // fallback.
                    long hostWallId = op.HostWallId != null
                        ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(op.HostWallId)
                        : 0L;
                    long instanceId = op.OpeningElementId != null
                        ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(op.OpeningElementId)
                        : 0L;

                    // An opening is kept when its host id is allowed either as an opening host or
                    // as a wall.
                    bool acceptedByScope = hostWallId != 0 && (scope.AllowsOpeningHost(hostWallId) || scope.AllowsWall(hostWallId));
                    if (!acceptedByScope)
                    {
                        // Curtain wall fallback: curtain openings may be accepted by their own element id.
                        if (string.Equals(op.ExteriorOpeningKindV5, "CurtainWall", System.StringComparison.OrdinalIgnoreCase)
                            && instanceId != 0L
                            && (scope.AllowsOpeningHost(instanceId) || scope.AllowsWall(instanceId)))
                        {
                            acceptedByScope = true;
                        }
                    }

                    // Rejected candidates are logged one line each with their ids and kind, so a
                    // filtered side can be traced back to the scope's component id.
                    if (!acceptedByScope)
                    {
                        rejectedByFamilyBeforeExtract++;
                        sb.AppendLine("ForeignOpeningCandidateRejectedBeforeReferenceExtraction=sourceId=" + instanceId + " hostWallId=" + hostWallId + " openingType=" + op.ExteriorOpeningKindV5 + " expectedComponentId=" + scope.ComponentId);
                        continue;
                    }
                    filteredOpenings.Add(op);
                }
                // The filtered list replaces the original, so classification, markers and
                // dimensions all see only scoped openings.
                openings = filteredOpenings;
                sb.AppendLine("ForeignOpeningCandidatesRejectedBeforeReferenceExtraction=" + rejectedByFamilyBeforeExtract);
                sb.AppendLine("ScopedOpeningCandidateCount=" + openings.Count);
                logger?.Flush();
            }

            // Classification sets IsApproxVisible and ReasonV5 on each opening; the override below
            // and every later count read those flags.
            ClassifyOpeningsV5(doc, plan, openings, stationAxis, outwardDirection);

            // Promote orthographic-accepted openings into ApproxVisible so dimension creation
            // proceeds for them. The engine's classifier marks openings PartiallyOccluded for
            // misc-geometry reasons, but the renderer's RecessedExteriorOpening override or
            // its FullyVisible set determined this reference is part of the genuine facade
            // reveal and must participate in dimensioning. Rejected openings stay rejected.
            if (orthographicAcceptedOpeningIds != null)
            {
                foreach (var o in openings)
                {
                    if (o == null) continue;
                    // An opening without an element id maps to 0 and so matches only if the
                    // accepted set contains 0.
                    long oid = o.OpeningElementId != null
                        ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(o.OpeningElementId)
                        : 0L;
                    if (orthographicAcceptedOpeningIds.Contains(oid))
                    {
                        // Only openings that were not already visible are changed, which leaves
                        // the reason of an already visible opening untouched.
                        if (!o.IsApproxVisible)
                        {
                            o.IsApproxVisible = true;
                            // The reason is replaced only when it is empty or names a hidden or
                            // occluded state, so other recorded reasons survive the promotion.
                            if (string.IsNullOrEmpty(o.ReasonV5)
                                || o.ReasonV5.IndexOf("FullyHidden", System.StringComparison.OrdinalIgnoreCase) >= 0
                                || o.ReasonV5.IndexOf("PartiallyOccluded", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                o.ReasonV5 = "accepted by orthographic façade (RecessedExteriorOpening or FullyVisible set)";
                            }
                        }
                    }
                    else if (o.IsApproxVisible)
                    {
                        o.IsApproxVisible = false;
                        // An existing reason that contains the code tested here is kept; any other
                        // reason is replaced by the filter message.
                        if (string.IsNullOrEmpty(o.ReasonV5)
                            || o.ReasonV5.IndexOf("410", System.StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            o.ReasonV5 = "rejected by orthographic façade visibility filter";
                        }
                    }
                }
            }

            // Counts visibility after the orthographic override, so the logged count matches what
            // dimensioning will use.
            result.VisibleOpeningCount = openings.Count(o => o.IsApproxVisible);

            List<ElementId> markerIds = new List<ElementId>();
            List<FaceRefV5> wallsMethodFaces = null;
            List<Wall> stableInputWalls = null;
            string wallChainError = null;
            // stableInputWalls stays null when no wall chain is requested, which also skips the
            // face building below.
            if (doWallChain)
            {
                if (stableWallChainInputWalls != null)
                {
                    stableInputWalls = stableWallChainInputWalls
                        .Where(w => w != null)
                        .ToList();
                    // Fewer than two non-null stable walls cannot form a chain; the chain is then
                    // switched off, which also removes it from the Success requirement at the end.
                    if (stableInputWalls.Count < 2)
                    {
                        sb.AppendLine();
                        sb.AppendLine("EXACT STABLE WALL-TO-WALL RESTORATION");
                        sb.AppendLine("-------------------------------------");
                        sb.AppendLine("side=" + result.SideName);
                        sb.AppendLine("failureReason=stableWallChainInputWalls has fewer than 2 walls");
                        sb.AppendLine("restoreSucceeded=no");
                        doWallChain = false;
                        stableInputWalls = null;
                    }
                }
                else
                {
                    // Without a separate stable input list, the chain is built from the same walls
                    // that define the side.
                    stableInputWalls = chainWalls.ToList();
                }
            }
            if (doWallChain && stableInputWalls != null)
            {
                bool stableBuilt = TryBuildWallChainFacesV5(
                    doc,
                    plan,
                    stableInputWalls,
                    stationAxis,
                    out wallsMethodFaces,
                    out wallChainError);
                // A failure here disables only the wall chain and does not abort the side, unlike
                // the face-building failure for the overall endpoints further down.
                if (!stableBuilt)
                {
                    sb.AppendLine();
                    sb.AppendLine("EXACT STABLE WALL-TO-WALL RESTORATION");
                    sb.AppendLine("-------------------------------------");
                    sb.AppendLine("side=" + result.SideName);
                    sb.AppendLine("stableSourceFile=Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs");
                    sb.AppendLine("stableEntryMethod=TryBuildWallChainFacesV5");
                    sb.AppendLine("stableWallChainInputSource=" + (stableWallChainInputWalls != null ? "CollectAutomaticReferenceWalls+FilterReferenceWallsByVisibleFacadeConnectivity" : "chainWalls(guided-or-legacy)"));
                    sb.AppendLine("dimensionCreated=no");
                    sb.AppendLine("restoreSucceeded=no");
                    sb.AppendLine("failureReason=" + (wallChainError ?? "TryBuildWallChainFacesV5 failed"));
                    doWallChain = false;
                    wallsMethodFaces = null;
                }
                else
                {
                    int insertedOpeningFaceMarkers = 0;
                    // Opening face endpoints are inserted into the chain faces, and the count of
                    // inserted markers is passed to the restoration log.
                    wallsMethodFaces = InsertExactWallChainOpeningFaceEndpointsV5(
                        doc,
                        wallsMethodFaces,
                        out insertedOpeningFaceMarkers);
                    // The chain can still drop below two faces after the insertion step, and a
                    // one-reference dimension cannot be built, so the chain is disabled.
                    if (wallsMethodFaces == null || wallsMethodFaces.Count < 2)
                    {
                        sb.AppendLine("exactStableWallChainRejected=too-few-faces-after-opening-filter");
                        doWallChain = false;
                        wallsMethodFaces = null;
                    }
                    else
                    {
                        LogExactStableFullSpanRestorationV5(
                            doc,
                            result.SideName,
                            stableInputWalls,
                            wallsMethodFaces,
                            insertedOpeningFaceMarkers,
                            sb);
                        LogCurtainWallRunRestorationV5(
                            doc,
                            plan,
                            result.SideName,
                            stableInputWalls,
                            stationAxis,
                            wallsMethodFaces,
                            sb);
                    }
                }
            }

            List<FaceRefV5> allMethodFaces;
            // Station references are converted to face records, and stations without a reference
            // are dropped, so allMethodFaces may be shorter than Stations.
            if (useReconstructedFacade)
            {
                allMethodFaces = new List<FaceRefV5>();
                foreach (var station in reconstructedFacade.Stations)
                {
                    if (station == null || station.Reference == null) continue;
                    allMethodFaces.Add(new FaceRefV5
                    {
                        Ref = station.Reference,
                        Point = station.Point,
                        Station = station.Station
                    });
                }
                // Guided façade selection stores a path, but sides still need true cross-station ordering.
                allMethodFaces = allMethodFaces.OrderBy(f => f.Station).ToList();
            }
            else if (!TryBuildWallChainFacesV5(doc, plan, chainWalls.ToList(), stationAxis, out allMethodFaces, out wallChainError))
            {
                result.FailureReason = wallChainError ?? "Failed to build wall-chain faces.";
                sb.AppendLine("failureReason=" + result.FailureReason);
                logger?.Flush();
                return result;
            }

            // When the stable chain faces are usable they replace the faces just built, so the
            // overall endpoints below come from the first and last stable faces.
            if (!useReconstructedFacade && wallsMethodFaces != null && wallsMethodFaces.Count >= 2)
            {
                allMethodFaces = wallsMethodFaces;
            }

            // The facade path skips this check because its endpoints come from the facade's own
            // references rather than from allMethodFaces.
            if (!useReconstructedFacade)
            {
                if (allMethodFaces == null || allMethodFaces.Count < 2)
                {
                    result.FailureReason = "Need at least 2 distinct wall faces.";
                    sb.AppendLine("failureReason=" + result.FailureReason);
                    logger?.Flush();
                    return result;
                }
            }

            bool wallChainCreated = false;
            bool overallCreated = false;
            int openingDimensionsCreated = 0;
            string failureReason = null;
            ElementId openingDimensionId = ElementId.InvalidElementId;
            ElementId wallChainDimensionId = ElementId.InvalidElementId;
            ElementId overallDimensionId = ElementId.InvalidElementId;

            // Markers and all dimensions share one transaction, so any exception inside rolls back
            // every element created for this side.
            using (Transaction tx = new Transaction(doc, "Full Stack V5 — " + result.SideName))
            {
                tx.Start();

                try
                {
                    // The three lines sit at different offsets from the base line along
                    // outwardDirection, with the overall line at 2.0 units, so the opening, chain
                    // and overall strings do not overlap.
                    Line markerLine = OffsetLineAlongNormalV5(baseLine, outwardDirection, J);
                    Line chainLine = OffsetLineAlongNormalV5(baseLine, outwardDirection, j);
                    Line overallLine = OffsetLineAlongNormalV5(baseLine, outwardDirection, 2.0);

                    // Both marker routines append the ids of the lines they create to markerIds;
                    // the regenerate then lets diagnostics and dimensioning read the new lines.
                    CreateTemporaryDetailModelLinesV5(doc, plan, openings, stationAxis, outwardDirection, markerIds);
                    CreateFallbackMarkerLinesV5(doc, plan, openings, stationAxis, outwardDirection, markerIds);
                    doc.Regenerate();

                    WriteOpeningDiagnosticsV5(doc, openings, logPath, sb);

                    Reference startRef;
                    Reference endRef;
                    double startSta;
                    double endSta;
                    XYZ startPt;
                    XYZ endPt;

                    if (useReconstructedFacade)
                    {
                        startRef = reconstructedFacade.StartReference;
                        endRef = reconstructedFacade.EndReference;
                        startSta = reconstructedFacade.StartStation;
                        endSta = reconstructedFacade.EndStation;
                        startPt = reconstructedFacade.Stations[0].Point;
                        endPt = reconstructedFacade.Stations[reconstructedFacade.Stations.Count - 1].Point;
                    }
                    else
                    {
                        // allMethodFaces is ordered by station on the facade path and built per
                        // station on the wall path, so its first and last entries are the span
                        // ends.
                        FaceRefV5 startFace = allMethodFaces[0];
                        FaceRefV5 endFace = allMethodFaces[allMethodFaces.Count - 1];
                        startRef = startFace.Ref;
                        endRef = endFace.Ref;
                        startSta = startFace.Station;
                        endSta = endFace.Station;
                        startPt = startFace.Point;
                        endPt = endFace.Point;
                    }

                    // Min and max make the stored range independent of direction; start 40 and end
                    // 0 give 0 to 40.
                    result.OverallStartStation = Math.Min(startSta, endSta);
                    result.OverallEndStation = Math.Max(startSta, endSta);

                    LogOverallBaselineEndpointsV5(doc, sb, startRef, startSta, endRef, endSta);

                    // The opening string uses the marker line and the two span end references; its
                    // dimension id and failure text are kept, and three other outputs are
                    // discarded.
                    openingDimensionsCreated = CreateVerticalOpeningSegmentDimensionsWithOverallV5(
                        doc,
                        plan,
                        markerLine,
                        openings,
                        startRef,
                        endRef,
                        startSta,
                        endSta,
                        startPt,
                        endPt,
                        sb,
                        out openingDimensionId,
                        out failureReason,
                        out _,
                        out _,
                        out _);
                    // Counts one reference per present left or right edge of each visible opening
                    // in the selected run; two such openings with both edges give 4.
                    result.OpeningReferenceCount = 0;
                    foreach (OpeningRefV5 o in openings)
                    {
                        if (o == null || !o.IsApproxVisible || !o.IsInSelectedRun) continue;
                        if (o.LeftRef != null) result.OpeningReferenceCount++;
                        if (o.RightRef != null) result.OpeningReferenceCount++;
                    }

                    doc.Regenerate();

                    if (doWallChain && wallsMethodFaces != null && wallsMethodFaces.Count >= 2)
                    {
                        // References are appended in face order, and faces with no reference are
                        // skipped, so the chain can have fewer segments than faces.
                        ReferenceArray brLR = new ReferenceArray();
                        foreach (FaceRefV5 f in wallsMethodFaces)
                        {
                            if (f != null && f.Ref != null) brLR.Append(f.Ref);
                        }

                        Dimension dimA = doc.Create.NewDimension(plan, chainLine, brLR);
                        wallChainCreated = dimA != null;
                        // Throwing here rolls back the opening dimension and markers already
                        // created in this transaction.
                        if (!wallChainCreated) throw new Exception("Failed to create wall-to-wall dimension.");
                        wallChainDimensionId = dimA.Id;
                        sb.AppendLine("exactStableWallChainExecuted=yes");
                        sb.AppendLine("experimentalWallChainLogicExecuted=no");
                        sb.AppendLine("hybridCompleteFacadeWallChainExecuted=no");
                        sb.AppendLine("experimentalWallChainReferencesAdded=0");
                        sb.AppendLine("completeFacadeHybridReferencesAdded=0");
                    }
                    else if (doWallChain)
                    {
                        wallChainCreated = false;
                        wallChainDimensionId = ElementId.InvalidElementId;
                        sb.AppendLine("exactStableWallChainExecuted=no");
                        sb.AppendLine("failureReason=exact stable wall faces unavailable");
                    }
                    else
                    {
                        wallChainCreated = false;
                        wallChainDimensionId = ElementId.InvalidElementId;
                        sb.AppendLine();
                        sb.AppendLine("WALL CHAIN LAUNCH STATUS");
                        sb.AppendLine("------------------------");
                        sb.AppendLine("side=" + result.SideName);
                        sb.AppendLine("wallChainCreationAttempted=no");
                        sb.AppendLine("reason=wall-chain creation not requested for this call");
                    }

                    if (doOverall)
                    {
                        // The overall dimension uses only the two span end references on the
                        // outermost line.
                        ReferenceArray brOverall = new ReferenceArray();
                        brOverall.Append(startRef);
                        brOverall.Append(endRef);
                        Dimension dimO = doc.Create.NewDimension(plan, overallLine, brOverall);
                        overallCreated = dimO != null;
                        if (!overallCreated) throw new Exception("Failed to create overall dimension.");
                        overallDimensionId = dimO.Id;
                    }
                    else
                    {
                        overallCreated = false;
                        overallDimensionId = ElementId.InvalidElementId;
                        sb.AppendLine("overallCreationAttempted=no");
                        sb.AppendLine("reason=overall creation not requested for this call");
                    }

                    // A commit that does not reach Committed is turned into an exception so it
                    // takes the same rollback and failure path.
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        throw new Exception("Transaction did not commit.");
                    }
                }
                catch (Exception ex)
                {
                    // Rollback is attempted only while the transaction is still started, because a
                    // failed commit may already have left that state.
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();

                    result.FailureReason = ex.Message;
                    sb.AppendLine("failureReason=" + result.FailureReason);
                    logger?.Flush();
                    return result;
                }
            }

            // The marker lines are left in the document after the commit and their ids are
            // returned in MarkerIds.
            sb.AppendLine("MarkerCleanupSkipped=yes (diagnostic retain markers)");

            bool finalOpeningVerified = false;
            // The opening dimension is checked after commit by looking it up again and testing
            // that it is still a valid object.
            if (openingDimensionId != null && openingDimensionId != ElementId.InvalidElementId)
            {
                Dimension postOp = doc.GetElement(openingDimensionId) as Dimension;
                finalOpeningVerified = postOp != null && postOp.IsValidObject;
            }
            // The count becomes 1 or 0 by this check, whatever number the creation call returned.
            if (finalOpeningVerified)
            {
                openingDimensionsCreated = 1;
            }
            else
            {
                openingDimensionsCreated = 0;
                // An earlier failure reason from opening creation is kept in preference to the
                // generic verification message.
                if (string.IsNullOrEmpty(failureReason))
                {
                    failureReason = "Opening dimension did not survive post-commit verification.";
                }
            }

            result.MarkerIds = markerIds;
            result.OpeningDimensionId = openingDimensionId;
            result.WallChainDimensionId = wallChainDimensionId;
            result.OverallDimensionId = overallDimensionId;
            result.OpeningDimensionsCreated = openingDimensionsCreated;
            result.OpeningDimensionCreated = openingDimensionsCreated > 0;
            result.WallChainCreated = wallChainCreated;
            result.OverallCreated = overallCreated;
            result.WallChainDimensionsCreated = wallChainCreated ? 1 : 0;
            result.OverallDimensionsCreated = overallCreated ? 1 : 0;
            // Placement and restoration logs run only when the chain exists and its faces are
            // known, and they read the committed dimension by id.
            if (wallChainCreated && wallsMethodFaces != null)
            {
                LogCurtainWallDimensionPlacementV5(doc, result.SideName, wallChainDimensionId, wallsMethodFaces, stationAxis, sb);
                LogExactStableWallChainDimensionV5(
                    doc,
                    result.SideName,
                    wallChainDimensionId,
                    stableInputWalls,
                    wallsMethodFaces,
                    sb);
                if (sb != null)
                {
                    sb.AppendLine("dimensionCreated=yes");
                    sb.AppendLine("dimensionId=" + GalroLiaElementIdCompat.GetValue(wallChainDimensionId));
                    sb.AppendLine("restoreSucceeded=yes");
                    sb.AppendLine("failureReason=");
                }
            }
            result.MarkerFallbacksUsed = openings.Count(o => o.MarkerFallbackUsedV5);

            // A requirement counts as met when it was never requested or was switched off earlier;
            // for example, a stable chain that failed to build sets doWallChain to false, so its
            // absence does not fail the side.
            bool requiredWallRefsOk = !doWallChain || wallChainCreated;
            bool requiredOverallRefsOk = !doOverall || overallCreated;

            // An opening dimension failure never sets Success to false; its reason is reported
            // even when Success is true.
            if (!requiredWallRefsOk || !requiredOverallRefsOk)
            {
                result.FailureReason = string.IsNullOrEmpty(failureReason)
                    ? "Required wall-chain/overall dimensions failed."
                    : failureReason;
                result.Success = false;
            }
            else
            {
                result.FailureReason = failureReason;
                result.Success = true;
            }

            // Stations are kept in feet internally and converted to millimetres for the log only.
            sb.AppendLine("overallStartStationMm=" + FeetToMillimeters(result.OverallStartStation));
            sb.AppendLine("overallEndStationMm=" + FeetToMillimeters(result.OverallEndStation));
            sb.AppendLine("visibleOpeningCount=" + result.VisibleOpeningCount);
            sb.AppendLine("openingReferenceCount=" + result.OpeningReferenceCount);
            sb.AppendLine("openingDimensionCreated=" + (result.OpeningDimensionCreated ? "yes" : "no"));
            sb.AppendLine("wallChainCreated=" + (result.WallChainCreated ? "yes" : "no"));
            sb.AppendLine("overallCreated=" + (result.OverallCreated ? "yes" : "no"));
            sb.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
            logger?.Flush();
            return result;
        }
    }
}
