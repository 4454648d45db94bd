/*
 * Builds the dimensions for one façade side of a Revit plan view and returns a result that records
 * what was created and why anything failed. It first checks the inputs and takes the side's
 * station range, either from a reconstructed façade or from the chain walls. It then collects
 * opening candidates in that range and narrows them by an active guided scope and by an optional
 * orthographic accept-list. Inside one transaction it resolves opening references, creates the
 * opening dimensions, the wall-chain dimension and the overall dimension, and rolls the whole side
 * back if a required creation throws. After the commit it re-checks the opening dimension, fills
 * the result and writes a text report through the optional logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        /// <summary>
        /// Success depends only on the wall-chain and overall dimensions that are still requested
        /// when the transaction runs. Each early return leaves Success unset and puts the cause in
        /// FailureReason. The optional arguments default to creating both dimensions and to using
        /// chainWalls as the wall-chain source.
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
            // OpeningDimensionId starts invalid, so an early return never reports an opening
            // dimension. The other ids keep their defaults until the end of the method.
            SideDimensionResultV5 result = new SideDimensionResultV5
            {
                SideName = sideName ?? string.Empty,
                StationAxis = stationAxis,
                OutwardDirection = outwardDirection,
                OpeningDimensionId = ElementId.InvalidElementId
            };

            // Without a logger, a private builder takes every report line and is dropped on
            // return, so the report is kept only when a logger is passed.
            StringBuilder report = logger != null ? logger.Builder : new StringBuilder();
            string reportPath = logger != null ? logger.Path : null;

            // These are working copies of the two requests. Later steps can switch them off, and
            // that also changes the success rule at the end.
            bool effectiveCreateWallChainDimension = createWallChainDimension;
            bool effectiveCreateOverallDimension = createOverallDimension;

            // The reconstructed façade is used only when it is valid and carries at least two
            // stations and both terminal references. Otherwise the range, the faces and the
            // overall ends all come from the chain walls.
            bool useReconstructedFacadeScope = reconstructedFacade != null
                && reconstructedFacade.IsValid
                && reconstructedFacade.Stations != null
                && reconstructedFacade.Stations.Count >= 2
                && reconstructedFacade.StartReference != null
                && reconstructedFacade.EndReference != null;
            // A usable façade supplies its own terminal references, so one chain wall is enough.
            // Without a façade, two walls are needed; for example, a single wall passes with a
            // valid façade but fails here without one.
            int minChainWalls = useReconstructedFacadeScope ? 1 : 2;
            if (doc == null || plan == null || chainWalls == null || chainWalls.Count < minChainWalls)
            {
                result.FailureReason = useReconstructedFacadeScope
                    ? "Need at least 1 chain wall with a reconstructed façade."
                    : "Need at least 2 chain walls.";
                return result;
            }

            // The station axis, outward direction and base line drive every projection and offset
            // line below, so the method stops before touching the model if any of them is missing.
            if (stationAxis == null || outwardDirection == null || baseLine == null)
            {
                result.FailureReason = "Missing side axes or base line.";
                return result;
            }

            // Null entries are skipped, so the recorded id lists can be shorter than the inputs.
            // The count check above still counted null walls.
            foreach (Wall wall in chainWalls)
            {
                if (wall == null)
                {
                    continue;
                }

                result.ChainWallIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id));
            }

            if (openingWalls != null)
            {
                foreach (Wall wall in openingWalls)
                {
                    if (wall == null)
                    {
                        continue;
                    }

                    result.OpeningWallIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id));
                }
            }

            report.AppendLine();
            report.AppendLine("SIDE ENGINE: " + result.SideName);
            report.AppendLine("chainWallIds=" + string.Join(",", result.ChainWallIds));
            report.AppendLine("openingWallIds=" + string.Join(",", result.OpeningWallIds));
            report.AppendLine("outwardDirection=" + FormatXyzV5(outwardDirection));
            report.AppendLine("stationAxis=" + FormatXyzV5(stationAxis));
            report.AppendLine("globalWallDirection=" + FormatXyzV5(globalWallDirection));
            report.AppendLine("usingReconstructedFacade=" + (useReconstructedFacadeScope ? "yes" : "no"));
            // The logger is flushed after the side header and again after each later stage.
            if (logger != null)
            {
                logger.Flush();
            }

            double sideStart;
            double sideEnd;
            // With a façade, its start and end stations bound the side. Otherwise the range is
            // computed from the chain walls along the station axis.
            if (useReconstructedFacadeScope)
            {
                sideStart = reconstructedFacade.StartStation;
                sideEnd = reconstructedFacade.EndStation;
            }
            else
            {
                GetSelectedSideStationRangeV5(chainWalls.ToList(), stationAxis, out sideStart, out sideEnd);
            }
            // The collection window is widened by SideRangeToleranceFt at both ends, so candidates
            // sitting at the end stations still fall inside. For a side from 10 to 40, the window
            // runs from 10 minus the tolerance to 40 plus it.
            double rangeMin = sideStart - SideRangeToleranceFt;
            double rangeMax = sideEnd + SideRangeToleranceFt;

            List<OpeningCandidateV5> openings = CollectAllOpeningCandidatesV5(doc, plan, stationAxis, outwardDirection, rangeMin, rangeMax);

            // GUIDED-CLICK SCOPE BINDER V6 (Gate A): when a FacadeDimeScope is
            // active, drop every opening/door/window/curtain candidate this
            // side engine collected that does not belong to the user-selected
            // façade.
            if (FacadeDimeRuntimeContext.IsActive && FacadeDimeRuntimeContext.ActiveScope != null)
            {
                // A candidate is kept when its host wall id is allowed by the scope, either as an
                // opening host or as a wall. A missing host id becomes 0, and this test never
                // accepts 0.
                FacadeDimeScope guidedScope = FacadeDimeRuntimeContext.ActiveScope;
                int forbiddenCount = 0;
                List<OpeningCandidateV5> keepOpenings = new List<OpeningCandidateV5>();
                for (int i = 0; i < openings.Count; i++)
                {
                    OpeningCandidateV5 candidate = openings[i];
                    if (candidate == null) continue;
                    long hostWallIdLong = candidate.HostWallId != null
                        ? GalroLiaElementIdCompat.GetValue(candidate.HostWallId) : 0L;
                    long sourceIdLong = candidate.OpeningId != null
                        ? GalroLiaElementIdCompat.GetValue(candidate.OpeningId) : 0L;
                    bool accepted = hostWallIdLong != 0L
                        && (guidedScope.AllowsOpeningHost(hostWallIdLong) || guidedScope.AllowsWall(hostWallIdLong));
                    // Curtain-wall candidates that fail the host test get a second check, in which
                    // the candidate's own element id is tested against the same two scope lists.
                    if (!accepted
                        && string.Equals(candidate.CategoryName, "CurtainWall", StringComparison.OrdinalIgnoreCase)
                        && sourceIdLong != 0L)
                    {
                        if (guidedScope.AllowsOpeningHost(sourceIdLong) || guidedScope.AllowsWall(sourceIdLong))
                        {
                            accepted = true;
                        }
                    }
                    // Each rejected candidate is logged and dropped before visibility and
                    // reference work, so it can never reach a dimension.
                    if (!accepted)
                    {
                        forbiddenCount++;
                        report.AppendLine("ForeignOpeningCandidateRejectedBeforeReferenceExtraction=" +
                            "sourceId=" + sourceIdLong +
                            " hostWallId=" + hostWallIdLong +
                            " openingType=" + candidate.CategoryName +
                            " expectedComponentId=" + guidedScope.ComponentId);
                        continue;
                    }
                    keepOpenings.Add(candidate);
                }
                openings = keepOpenings;
                report.AppendLine("ForeignOpeningCandidatesRejectedBeforeReferenceExtraction=" + forbiddenCount);
                report.AppendLine("ScopedOpeningCandidateCount=" + openings.Count);
                if (logger != null) logger.Flush();
            }

            // ApplyVisibilityV5 sets IsVisible on the remaining candidates, and the block below
            // may override that result.
            ApplyVisibilityV5(doc, plan, openings, stationAxis, outwardDirection);

            // An accept-list overrides the computed visibility in both directions: listed ids are
            // forced visible, and any other visible candidate is forced hidden. A candidate
            // without an opening id is looked up as 0.
            if (orthographicAcceptedOpeningIds != null)
            {
                foreach (OpeningCandidateV5 oc in openings)
                {
                    if (oc == null) continue;
                    long openingIdLong = oc.OpeningId != null
                        ? GalroLiaElementIdCompat.GetValue(oc.OpeningId)
                        : 0L;
                    if (orthographicAcceptedOpeningIds.Contains(openingIdLong))
                    {
                        if (!oc.IsVisible)
                        {
                            oc.IsVisible = true;
                            // Only an empty reason, or one from the hidden or occluded checks, is
                            // replaced, so other rejection texts survive the forced acceptance.
                            if (string.IsNullOrEmpty(oc.RejectionReason)
                                || oc.RejectionReason.IndexOf("FullyHidden", StringComparison.OrdinalIgnoreCase) >= 0
                                || oc.RejectionReason.IndexOf("PartiallyOccluded", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                oc.RejectionReason = "accepted by orthographic façade (RecessedExteriorOpening or FullyVisible set)";
                            }
                        }
                    }
                    else if (oc.IsVisible)
                    {
                        oc.IsVisible = false;
                        // An existing reason containing the text 410 is kept. Any other reason, or
                        // an empty one, is replaced with the façade filter message.
                        if (string.IsNullOrEmpty(oc.RejectionReason)
                            || oc.RejectionReason.IndexOf("410", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            oc.RejectionReason = "rejected by orthographic façade visibility filter";
                        }
                    }
                }
            }

            // The visible count is taken after both filters and before any references are
            // resolved.
            result.VisibleOpeningCount = openings.Count(oc => oc != null && oc.IsVisible);
            List<ElementId> markerIds = new List<ElementId>();

            // ====================================================================
            // EXACT STABLE WALL-TO-WALL BUILDER (V5).
            // This is the only wall-to-wall source; it runs only when
            // createWallChainDimension is requested.
            // ====================================================================
            List<Wall> stableWallChainWalls = null;
            List<WallChainFaceV5> stableWallChainFaces = null;
            if (effectiveCreateWallChainDimension)
            {
                // With an explicit stable input list, nulls are removed first. If fewer than two
                // walls remain, the wall chain is switched off for this call rather than failing
                // the side; for example, one wall plus a null logs a failed restoration and the
                // side continues.
                if (stableWallChainInputWalls != null)
                {
                    stableWallChainWalls = stableWallChainInputWalls.Where(w => w != null).ToList();
                    if (stableWallChainWalls.Count < 2)
                    {
                        report.AppendLine();
                        report.AppendLine("EXACT STABLE WALL-TO-WALL RESTORATION");
                        report.AppendLine("-------------------------------------");
                        report.AppendLine("side=" + result.SideName);
                        report.AppendLine("failureReason=stableWallChainInputWalls has fewer than 2 walls");
                        report.AppendLine("restoreSucceeded=no");
                        effectiveCreateWallChainDimension = false;
                        stableWallChainWalls = null;
                    }
                }
                else
                {
                    // Without an explicit list, the chain walls themselves feed the wall-to-wall
                    // builder.
                    stableWallChainWalls = chainWalls.ToList();
                }
            }

            if (effectiveCreateWallChainDimension && stableWallChainWalls != null)
            {
                string stableError;
                // A failure to build the faces also only disables the wall chain; the side still
                // goes on to the openings and the overall dimension.
                if (!TryBuildWallChainFacesV5(doc, plan, stableWallChainWalls, stationAxis, out stableWallChainFaces, out stableError))
                {
                    report.AppendLine();
                    report.AppendLine("EXACT STABLE WALL-TO-WALL RESTORATION");
                    report.AppendLine("-------------------------------------");
                    report.AppendLine("side=" + result.SideName);
                    report.AppendLine("stableSourceFile=Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs");
                    report.AppendLine("stableEntryMethod=TryBuildWallChainFacesV5");
                    report.AppendLine("stableWallChainInputSource=" + (stableWallChainInputWalls != null ? "CollectAutomaticReferenceWalls+FilterReferenceWallsByVisibleFacadeConnectivity" : "chainWalls(guided-or-legacy)"));
                    report.AppendLine("dimensionCreated=no");
                    report.AppendLine("restoreSucceeded=no");
                    report.AppendLine("failureReason=" + (stableError ?? "TryBuildWallChainFacesV5 failed"));
                    effectiveCreateWallChainDimension = false;
                    stableWallChainFaces = null;
                }
                else
                {
                    int openingOriginWallChainFacesRejected;
                    // Faces that originate from openings are removed. If fewer than two remain
                    // there is nothing to span, so the chain is switched off.
                    stableWallChainFaces = FilterOpeningOriginWallChainFacesV5(
                        doc, stableWallChainFaces, out openingOriginWallChainFacesRejected);
                    if (stableWallChainFaces == null || stableWallChainFaces.Count < 2)
                    {
                        report.AppendLine("exactStableWallChainRejected=too-few-faces-after-opening-filter");
                        effectiveCreateWallChainDimension = false;
                        stableWallChainFaces = null;
                    }
                    else
                    {
                        LogExactStableWallToWallPlanV5(
                            doc, result.SideName, stableWallChainWalls, stableWallChainFaces,
                            openingOriginWallChainFacesRejected, report);
                        LogStableWallReferenceExtractionAuditV5(
                            doc, plan, result.SideName, stableWallChainWalls, stationAxis,
                            stableWallChainFaces, report);
                    }
                }
            }
            List<WallChainFaceV5> chainFaces = null;
            string error;
            // In the reconstructed scope, the faces come directly from the façade stations that
            // have a reference, sorted by ascending station. Otherwise they are built from the
            // chain walls, and a build failure ends the call before any transaction starts.
            if (useReconstructedFacadeScope)
            {
                chainFaces = new List<WallChainFaceV5>();
                foreach (AutoFacadeStationV5 railingStation in reconstructedFacade.Stations)
                {
                    if (railingStation == null || railingStation.Reference == null)
                    {
                        continue;
                    }

                    chainFaces.Add(new WallChainFaceV5
                    {
                        Reference = railingStation.Reference,
                        Point = railingStation.Point,
                        Station = railingStation.Station
                    });
                }

                chainFaces = chainFaces.OrderBy(f => f.Station).ToList();
            }
            else if (!TryBuildWallChainFacesV5(doc, plan, chainWalls.ToList(), stationAxis, out chainFaces, out error))
            {
                result.FailureReason = error ?? "Failed to build wall-chain faces.";
                report.AppendLine("failureReason=" + result.FailureReason);
                if (logger != null)
                {
                    logger.Flush();
                }
                return result;
            }

            // Outside the reconstructed scope, stable faces replace the chain-wall faces when at
            // least two exist, so the overall dimension's ends also come from the stable list.
            if (!useReconstructedFacadeScope && stableWallChainFaces != null && stableWallChainFaces.Count >= 2)
            {
                chainFaces = stableWallChainFaces;
            }
            // The reconstructed path skips this check because its terminal references come from
            // the façade rather than from the face list.
            if (!useReconstructedFacadeScope && (chainFaces == null || chainFaces.Count < 2))
            {
                result.FailureReason = "Need at least 2 distinct wall faces.";
                report.AppendLine("failureReason=" + result.FailureReason);
                if (logger != null)
                {
                    logger.Flush();
                }
                return result;
            }

            bool wallChainCreatedLocal = false;
            bool overallCreatedLocal = false;
            int openingDimsCreatedLocal = 0;
            string openingFailure = null;
            ElementId openingDimensionIdLocal = ElementId.InvalidElementId;
            ElementId wallChainDimensionIdLocal = ElementId.InvalidElementId;
            ElementId overallDimensionIdLocal = ElementId.InvalidElementId;

            // All model changes below share one transaction. Any exception, including a failed
            // required dimension, rolls back the markers and opening dimensions already created in
            // it.
            using (Transaction tx = new Transaction(doc, "Full Stack V5 — " + result.SideName))
            {
                tx.Start();
                try
                {
                    // Three lines are offset outward from the base line. The first carries the
                    // opening dimensions, the second the wall chain, and the third, at a fixed
                    // 2.0, the overall dimension.
                    Line overallLineV5 = OffsetLineAlongOutwardV5(baseLine, outwardDirection, OpeningOffsetFtV5);
                    Line wallChainLineV5 = OffsetLineAlongOutwardV5(baseLine, outwardDirection, WallChainOffsetFtV5);
                    Line openingOwnedLineV5 = OffsetLineAlongOutwardV5(baseLine, outwardDirection, 2.0);

                    // References are resolved first and marker references ensured next; both steps
                    // add the ids of markers they create to markerIds. The regeneration then
                    // brings the new elements into the model before their references are logged
                    // and dimensioned.
                    ResolveReferencesForVisibleCandidatesV5(doc, plan, openings, stationAxis, outwardDirection, markerIds);
                    EnsureMarkerReferencesInTransactionV5(doc, plan, openings, stationAxis, outwardDirection, markerIds);
                    doc.Regenerate();
                    LogCurtainReferenceOwnershipV5(doc, openings, reportPath, report);

                    Reference startReference;
                    Reference endReference;
                    double overallStart;
                    double overallEnd;
                    XYZ overallStartPoint;
                    XYZ overallEndPoint;

                    // The terminal references, stations and points come from the façade's ends, or
                    // otherwise from the first and last face in list order.
                    if (useReconstructedFacadeScope)
                    {
                        startReference = reconstructedFacade.StartReference;
                        endReference = reconstructedFacade.EndReference;
                        overallStart = reconstructedFacade.StartStation;
                        overallEnd = reconstructedFacade.EndStation;
                        overallStartPoint = reconstructedFacade.Stations[0].Point;
                        overallEndPoint = reconstructedFacade.Stations[reconstructedFacade.Stations.Count - 1].Point;
                    }
                    else
                    {
                        WallChainFaceV5 firstFace = chainFaces[0];
                        WallChainFaceV5 lastFace = chainFaces[chainFaces.Count - 1];
                        startReference = firstFace.Reference;
                        endReference = lastFace.Reference;
                        overallStart = firstFace.Station;
                        overallEnd = lastFace.Station;
                        overallStartPoint = firstFace.Point;
                        overallEndPoint = lastFace.Point;
                    }

                    // The stored range is always low to high; start 25 and end 5 give 5 and 25.
                    result.OverallStartStation = Math.Min(overallStart, overallEnd);
                    result.OverallEndStation = Math.Max(overallStart, overallEnd);
                    LogOverallTerminalReferencesV5(doc, report, startReference, overallStart, endReference, overallEnd);

                    // The opening dimensions are built against the same terminal references and
                    // stations as the overall dimension. The returned count and failure text are
                    // provisional, because the post-commit check decides the number that is
                    // reported.
                    int openingDimsCreated = TryCreateOpeningDimensionsV5(
                        doc,
                        plan,
                        overallLineV5,
                        openings,
                        startReference,
                        endReference,
                        overallStart,
                        overallEnd,
                        overallStartPoint,
                        overallEndPoint,
                        report,
                        out openingDimensionIdLocal,
                        out openingFailure,
                        out bool createdStart,
                        out bool createdEnd,
                        out string shortLine);
                    openingDimsCreatedLocal = openingDimsCreated;

                    // This counts each non-null start and end reference on visible candidates that
                    // report references; three visible openings, each with both references, give
                    // 6.
                    result.OpeningReferenceCount = 0;
                    foreach (OpeningCandidateV5 oc in openings)
                    {
                        if (oc != null && oc.IsVisible && oc.HasReferences)
                        {
                            if (oc.StartReference != null)
                            {
                                result.OpeningReferenceCount += 1;
                            }

                            if (oc.EndReference != null)
                            {
                                result.OpeningReferenceCount += 1;
                            }
                        }
                    }

                    // The model is regenerated after the opening dimensions so the wall-chain
                    // dimension is created against the updated model.
                    doc.Regenerate();

                    // Only stable faces feed the wall-chain dimension, and faces that are null or
                    // lack a reference are skipped when the array is filled.
                    if (effectiveCreateWallChainDimension && stableWallChainFaces != null && stableWallChainFaces.Count >= 2)
                    {
                        ReferenceArray wallChainReferencesV5 = new ReferenceArray();
                        foreach (WallChainFaceV5 wallChainFace in stableWallChainFaces)
                        {
                            if (wallChainFace != null && wallChainFace.Reference != null)
                            {
                                wallChainReferencesV5.Append(wallChainFace.Reference);
                            }
                        }

                        // A null return is turned into an exception, so the catch rolls back the
                        // whole side instead of committing a partial set.
                        Element wallChainDimensionV5 = doc.Create.NewDimension(plan, wallChainLineV5, wallChainReferencesV5);
                        wallChainCreatedLocal = wallChainDimensionV5 != null;
                        if (!wallChainCreatedLocal)
                        {
                            throw new Exception("Failed to create wall-to-wall dimension.");
                        }
                        wallChainDimensionIdLocal = wallChainDimensionV5.Id;
                        report.AppendLine("exactStableWallChainExecuted=yes");
                        report.AppendLine("experimentalWallChainLogicExecuted=no");
                        report.AppendLine("hybridCompleteFacadeWallChainExecuted=no");
                        report.AppendLine("experimentalWallChainReferencesAdded=0");
                        report.AppendLine("completeFacadeHybridReferencesAdded=0");
                    }
                    else if (effectiveCreateWallChainDimension)
                    {
                        wallChainCreatedLocal = false;
                        wallChainDimensionIdLocal = ElementId.InvalidElementId;
                        report.AppendLine("exactStableWallChainExecuted=no");
                        report.AppendLine("failureReason=exact stable wall faces unavailable");
                    }
                    else
                    {
                        wallChainCreatedLocal = false;
                        wallChainDimensionIdLocal = ElementId.InvalidElementId;
                        report.AppendLine();
                        report.AppendLine("WALL CHAIN LAUNCH STATUS");
                        report.AppendLine("------------------------");
                        report.AppendLine("side=" + result.SideName);
                        report.AppendLine("wallChainCreationAttempted=no");
                        report.AppendLine("reason=wall-chain creation not requested for this call");
                    }

                    // The overall dimension spans only the two terminal references and is placed
                    // on the third offset line.
                    if (effectiveCreateOverallDimension)
                    {
                        ReferenceArray overallReferences = new ReferenceArray();
                        overallReferences.Append(startReference);
                        overallReferences.Append(endReference);
                        Element overallDimension = doc.Create.NewDimension(plan, openingOwnedLineV5, overallReferences);
                        overallCreatedLocal = overallDimension != null;
                        if (!overallCreatedLocal)
                        {
                            throw new Exception("Failed to create overall dimension.");
                        }
                        overallDimensionIdLocal = overallDimension.Id;
                    }
                    else
                    {
                        overallCreatedLocal = false;
                        overallDimensionIdLocal = ElementId.InvalidElementId;
                        report.AppendLine("overallCreationAttempted=no");
                        report.AppendLine("reason=overall creation not requested for this call");
                    }
                    // A commit that does not end in Committed is treated like any other failure
                    // and reported through the catch.
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        throw new Exception("Transaction did not commit.");
                    }
                }
                catch (Exception ex)
                {
                    // Rollback runs only while the transaction is still in the Started state.
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                    tx.RollBack();
                    }

                    // This early return leaves the dimension ids, counts and marker ids out of the
                    // result, so callers see only the failure reason.
                    result.FailureReason = ex.Message;
                    report.AppendLine("failureReason=" + result.FailureReason);
                    if (logger != null)
                    {
                        logger.Flush();
                    }
                    return result;
                }
            }

            // Opening markers are diagnostic visual references and are retained.
            report.AppendLine("MarkerCleanupSkipped=yes (diagnostic retain markers)");

            // The opening dimension counts only if its id still resolves to a valid Dimension
            // after the commit.
            bool openingSurvives = false;
            if (openingDimensionIdLocal != null && openingDimensionIdLocal != ElementId.InvalidElementId)
            {
                Dimension od = doc.GetElement(openingDimensionIdLocal) as Dimension;
                openingSurvives = od != null && od.IsValidObject;
            }

            // The reported opening count collapses to 1 or 0. A surviving dimension gives 1 even
            // if the creator returned more, and a missing one gives 0 with a default failure text
            // when none was set.
            if (openingSurvives)
            {
                openingDimsCreatedLocal = 1;
            }
            else
            {
                openingDimsCreatedLocal = 0;
                if (string.IsNullOrEmpty(openingFailure))
                {
                    openingFailure = "Opening dimension did not survive post-commit verification.";
                }
            }

            result.MarkerIds = markerIds;
            result.OpeningDimensionId = openingDimensionIdLocal;
            result.WallChainDimensionId = wallChainDimensionIdLocal;
            result.OverallDimensionId = overallDimensionIdLocal;
            result.OpeningDimensionsCreated = openingDimsCreatedLocal;
            result.OpeningDimensionCreated = openingDimsCreatedLocal > 0;
            result.WallChainCreated = wallChainCreatedLocal;
            result.OverallCreated = overallCreatedLocal;
            result.WallChainDimensionsCreated = wallChainCreatedLocal ? 1 : 0;
            result.OverallDimensionsCreated = overallCreatedLocal ? 1 : 0;

            // The post-creation audits and the restoration summary run only when the wall chain
            // was actually created from stable faces.
            if (wallChainCreatedLocal && stableWallChainFaces != null)
            {
                LogActualStableWallToWallAuditV5(
                    doc, result.SideName, wallChainDimensionIdLocal,
                    stableWallChainFaces, stationAxis, report);
                LogActualCompleteStableWallChainV5(
                    doc, result.SideName, wallChainDimensionIdLocal,
                    stableWallChainWalls, stableWallChainFaces, report);
                if (report != null)
                {
                    report.AppendLine("dimensionCreated=yes");
                    report.AppendLine("dimensionId=" + GalroLiaElementIdCompat.GetValue(wallChainDimensionIdLocal));
                    report.AppendLine("restoreSucceeded=yes");
                    report.AppendLine("failureReason=");
                }
            }

            // Marker fallbacks are counted only among visible candidates.
            result.MarkerFallbacksUsed = openings.Count(oc => oc != null && oc.IsVisible && oc.UsedMarkerFallback);

            // GW-FINAL-3 success/failure rule:
            //   success = required wall-chain dim (if requested) +
            //             required overall dim (if requested)
            //   openingDimensionCreated is INFORMATIONAL and must NEVER cause
            //   success=false when wall-chain/overall both succeeded.
            bool wallChainRequiredSatisfied = !effectiveCreateWallChainDimension || wallChainCreatedLocal;
            bool overallRequiredSatisfied = !effectiveCreateOverallDimension || overallCreatedLocal;
            // The requirement flags are the effective ones, so a wall chain switched off earlier
            // for too few walls or faces counts as satisfied. For example, a requested wall chain
            // with one stable wall, plus a created overall dimension, still yields success.
            if (!wallChainRequiredSatisfied || !overallRequiredSatisfied)
            {
                // On failure, any opening failure text is reported in place of the generic
                // message.
                result.FailureReason = string.IsNullOrEmpty(openingFailure)
                    ? "Required wall-chain/overall dimensions failed."
                    : openingFailure;
                result.Success = false;
            }
            else
            {
                // On success, the opening failure text is still exposed but does not change
                // Success.
                result.FailureReason = openingFailure; // informational only
                result.Success = true;
            }
            // The summary gives the stored overall range in millimetres, converted from the feet
            // used for the stations.
            report.AppendLine("overallStartStationMm=" + FtToMmV5(result.OverallStartStation));
            report.AppendLine("overallEndStationMm=" + FtToMmV5(result.OverallEndStation));
            report.AppendLine("visibleOpeningCount=" + result.VisibleOpeningCount);
            report.AppendLine("openingReferenceCount=" + result.OpeningReferenceCount);
            report.AppendLine("openingDimensionCreated=" + (result.OpeningDimensionCreated ? "yes" : "no"));
            report.AppendLine("wallChainCreated=" + (result.WallChainCreated ? "yes" : "no"));
            report.AppendLine("overallCreated=" + (result.OverallCreated ? "yes" : "no"));
            report.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
            if (logger != null)
            {
                logger.Flush();
            }

            return result;
        }
    }
}
