/*
 * Creates Revit linear dimensions for one side of a run of parallel straight walls in a view. Each
 * wall becomes a near-face and far-face record. The records are deduplicated and sorted by
 * station, meaning their position along the axis across the walls. On foreground sides they can
 * then be narrowed by a V5 terminal handoff, and a wall-chain dimension and an overall dimension
 * are placed in two separate transactions. On base-path sides the chain, the overall and opening
 * cluster dimensions share one transaction. Along the way a text report is built, and any stop
 * returns Failed with an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Returns Success or Failed and hands back results through the out parameters.
        /// orderingPoint fixes where the dimension lines sit and which way along the walls they are
        /// offset. secondPoint is used only to check that the pick spans the walls. requestedCount
        /// matters only on the base-path branch, where it sets the opening axis depth.
        /// isBasePathWallDim chooses between the two placement branches.
        /// </summary>
        private static ExecutionResult CreateSideDimensions(Document doc, View view, int requestedCount, string sideName, List<Wall> sideWalls, XYZ orderingPoint, XYZ secondPoint, List<Wall> includeInGlobal, List<Wall> allDimensionWalls, bool isBasePathWallDim, FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 v5Handoff, FullStackSidePlacementContext sidePlacement, out string error, out int openingReferenceCount, out int secondaryCount, out bool dimensionAttempted, out ElementId wallChainDimId, out ElementId overallDimId, out string report)
        {
            // All outputs are reset first, so every early return leaves zero counts, invalid
            // element ids and a null report unless a later step has set them.
            error = null; openingReferenceCount = 0; secondaryCount = 0; dimensionAttempted = false;
            wallChainDimId = ElementId.InvalidElementId; overallDimId = ElementId.InvalidElementId; report = null;

            // A null or empty wall list fails here, before any geometry is read.
            if (sideWalls == null || sideWalls.Count < 1)
            {
                error = "invalid side input";
                return ExecutionResult.Failed;
            }

            // Null lists are replaced with empty ones so the report builder and the opening gate
            // further down always receive a list.
            if (includeInGlobal == null) includeInGlobal = new List<Wall>();
            if (allDimensionWalls == null) allDimensionWalls = new List<Wall>();

            try
            {
                // Every wall must have a straight location line. The first wall with an arc or
                // with no location curve fails the whole side, not just that wall.
                var wallLines = new List<Line>();
                foreach (var w in sideWalls)
                {
                    var locationCurve = w.Location as LocationCurve;
                    if (locationCurve == null || !(locationCurve.Curve is Line))
                    {
                        error = "This version works on straight walls only.";
                        return ExecutionResult.Failed;
                    }
                    wallLines.Add(locationCurve.Curve as Line);
                }

                // The reference direction comes from the first wall and is flattened to XY, so
                // walls are compared in plan. A line from (0,0,0) to (10,0,3) compares as (1,0,0).
                XYZ wallDirection = (wallLines[0].GetEndPoint(1) - wallLines[0].GetEndPoint(0)).Normalize();
                wallDirection = new XYZ(wallDirection.X, wallDirection.Y, 0.0).Normalize();
                foreach (var line in wallLines)
                {
                    XYZ lineDirection = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
                    lineDirection = new XYZ(lineDirection.X, lineDirection.Y, 0.0).Normalize();
                    // The absolute value lets walls drawn in opposite directions pass (dot -1). A
                    // dot below 0.999 means the walls are more than about 2.6 degrees apart, and
                    // the side fails.
                    if (Math.Abs(lineDirection.DotProduct(wallDirection)) < 0.999)
                    {
                        error = "All selected walls must be parallel.";
                        return ExecutionResult.Failed;
                    }
                }

                // This turns the wall direction 90 degrees counter-clockwise in plan, so a wall
                // along (1,0,0) gives (0,1,0). Stations, ordering and dedupe are all measured
                // along this axis, across the walls.
                XYZ sideDirection = new XYZ(-wallDirection.Y, wallDirection.X, 0.0);
                if (sideDirection.GetLength() < 0.0001)
                {
                    error = "Could not determine side direction.";
                    return ExecutionResult.Failed;
                }
                sideDirection = sideDirection.Normalize();

                // Both picks are flattened to plan. The pick must span at least 0.1 feet across
                // the walls. For example, picks at (0,0) and (5,0.05) with a side direction of
                // (0,1) give 0.05 and fail.
                XYZ basePoint = new XYZ(orderingPoint.X, orderingPoint.Y, 0.0);
                XYZ pickDelta = new XYZ(secondPoint.X - orderingPoint.X, secondPoint.Y - orderingPoint.Y, 0.0);
                if (Math.Abs(pickDelta.DotProduct(sideDirection)) < 0.1)
                {
                    error = "Second point is too close to the first in the dimension direction.";
                    return ExecutionResult.Failed;
                }

                // The centroid is the mean of the wall line midpoints. It is used only to decide
                // which end of the walls the pick lies toward.
                XYZ wallCentroid = XYZ.Zero;
                foreach (var line in wallLines)
                    wallCentroid += (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
                wallCentroid /= (double)wallLines.Count;

                // The sign tells whether the pick lies ahead of or behind the centroid along the
                // walls, and every dimension line is offset that way. Example: centroid (5,0),
                // pick (2,3), wall direction (1,0) gives -3, so the sign is -1. Math.Sign returns
                // an integer, so the test below catches exactly zero (the pick level with the
                // centroid) and defaults it to +1.
                double offsetSign = Math.Sign((basePoint - wallCentroid).DotProduct(wallDirection));
                if (Math.Abs(offsetSign) < 0.001)
                    offsetSign = 1.0;

                // Build per-wall record for sorting
                var walls = new List<WallInfo>();
                var skipped = new List<string>();
                int usableCount = 0;
                int inputCount = sideWalls.Count;
                // Each usable wall adds two records, its near and far face. An unusable wall adds
                // none, and its rT, rI and reason go into the skip text instead.
                foreach (var w in sideWalls)
                {
                    WallInfo nearFace, farFace;
                    int rT, rI;
                    string reason;
                    if (TryBuildWallInfoForSide(w, sideDirection, out nearFace, out farFace, out rT, out rI, out reason))
                    {
                        usableCount++;
                        walls.Add(nearFace);
                        walls.Add(farFace);
                    }
                    else
                    {
                        skipped.Add(FormatSkippedWall(w, rT, rI, reason));
                    }
                }

                // The counts before and after the stable-identity dedupe are kept only for the
                // report.
                int totalRefsBeforeDedup = walls.Count;
                walls = DedupeWallReferencesByStableIdentity(doc, walls);
                int totalRefsAfterStableDedup = walls.Count;

                // Points along the walls toward the pick side. The foreground polish and the V5
                // handoff both receive it.
                XYZ orderingDirection = wallDirection * offsetSign;

                var removedPolishRefs = new List<long>();
                var removedPolishStations = new List<int>();
                var retainedPolishRefs = new List<long>();
                var retainedPolishStations = new List<int>();
                int uniqueStationReferencesRemoved = 0;
                int wallThicknessPairsRemoved = 0;
                int totalRefsAfterGeometricDedup;
                int totalRefsBeforePolish;
                int totalRefsAfterPolish;

                // On the foreground branch the faces are sorted by station and then polished by
                // station line. The polish fills the removed and retained lists and the two
                // removal counters. There is no separate geometric pass here, so the geometric
                // count equals the sorted count.
                if (!isBasePathWallDim)
                {
                    walls = walls.OrderBy(f => f.GetFacePoint().DotProduct(sideDirection)).ToList();
                    totalRefsAfterGeometricDedup = walls.Count;
                    totalRefsBeforePolish = walls.Count;

                    walls = DedupeForegroundWallFacesByStationLine(
                        doc,
                        walls,
                        sideDirection,
                        orderingDirection,
                        removedPolishRefs,
                        removedPolishStations,
                        retainedPolishRefs,
                        retainedPolishStations,
                        out uniqueStationReferencesRemoved,
                        out wallThicknessPairsRemoved
                    );

                    totalRefsAfterPolish = walls.Count;
                }
                else
                {
                    // On the base-path branch a dedupe by projected position replaces the polish,
                    // then the faces are sorted by station. The before and after polish counts are
                    // both set to the deduped count.
                    walls = DedupeWallFacesByProjectedPosition(doc, walls, sideDirection)
                        .OrderBy(f => f.GetFacePoint().DotProduct(sideDirection))
                        .ToList();
                    totalRefsAfterGeometricDedup = walls.Count;
                    totalRefsBeforePolish = walls.Count;
                    totalRefsAfterPolish = walls.Count;
                }

                // Stations are converted from feet to millimetres with 304.8, so a face at 10 ft
                // along the side axis reports 3048. The last station is recorded only when there
                // are at least two faces.
                double? firstStationMm = null;
                double? lastStationMm = null;
                if (walls.Count >= 1)
                    firstStationMm = walls.First().GetFacePoint().DotProduct(sideDirection) * 304.8;
                if (walls.Count >= 2)
                    lastStationMm = walls.Last().GetFacePoint().DotProduct(sideDirection) * 304.8;

                // sb gathers the skipped-wall lines and, for foreground sides, the polish audit.
                // auditPassed is yes only when both removal counters are zero.
                var sb = new StringBuilder();
                foreach (var skippedWall in skipped)
                    sb.AppendLine("  skipped wall: " + skippedWall);

                if (!isBasePathWallDim)
                {
                    sb.AppendLine("V2 FOREGROUND STATION POLISH");
                    sb.AppendLine("----------------------------");
                    sb.AppendLine("facesBeforeStableDedup=" + totalRefsBeforeDedup);
                    sb.AppendLine("facesAfterStableDedup=" + totalRefsAfterStableDedup);
                    sb.AppendLine("facesAfterGeometricDedup=" + totalRefsAfterGeometricDedup);
                    sb.AppendLine("facesBeforeForegroundPolish=" + totalRefsBeforePolish);
                    sb.AppendLine("facesAfterForegroundPolish=" + totalRefsAfterPolish);
                    sb.AppendLine("removedReferenceElementIds=" + string.Join(",", removedPolishRefs));
                    sb.AppendLine("removedReferenceStationsMm=" + string.Join(",", removedPolishStations));
                    sb.AppendLine("retainedForegroundElementIds=" + string.Join(",", retainedPolishRefs));
                    sb.AppendLine("retainedForegroundStationsMm=" + string.Join(",", retainedPolishStations));
                    sb.AppendLine("uniqueStationReferencesRemoved=" + uniqueStationReferencesRemoved);
                    sb.AppendLine("wallThicknessPairsRemoved=" + wallThicknessPairsRemoved);
                    sb.AppendLine("auditPassed=" + ((uniqueStationReferencesRemoved == 0 && wallThicknessPairsRemoved == 0) ? "yes" : "no"));
                }

                // With fewer than two faces there is nothing to dimension. The report is built
                // with the error text, any sb content is appended, and the side fails.
                if (walls.Count < 2)
                {
                    error = "Need at least 2 distinct wall faces after skipping unusable walls (usable=" + usableCount + ", skipped=" + skipped.Count + ").";
                    report = CreateHardSkipReport(sideWalls, includeInGlobal, wallDirection, totalRefsBeforeDedup, totalRefsAfterStableDedup, totalRefsAfterGeometricDedup, firstStationMm, lastStationMm, error, inputCount, usableCount, skipped.Count);

                    if (sb.Length > 0)
                    {
                        report = report + Environment.NewLine + sb.ToString().TrimEnd();
                    }

                    return ExecutionResult.Failed;
                }

                // These defaults make the later report lines show unchanged counts when the
                // handoff is not applied.
                bool overallUsesV5Markers = false;
                int v5RemovedCount = 0;
                int v5BeforeCount = walls.Count;
                int v5AfterRangeCountLocal = walls.Count;
                bool v5StationMismatch = false;
                string v5Summary = null;
                string v5TerminalRangeSummary = null;

                // The handoff runs only on foreground sides that have a handoff marked valid.
                // walls is passed in without being reassigned here, and the later count checks
                // read walls.Count after this call.
                if (!isBasePathWallDim && v5Handoff != null && v5Handoff.IsValid)
                {
                    // Internal V2 prebuilt references are the provisional measurement population.
                    // Now filter them to V5's definitive terminal range.
                    ApplyV5TerminalHandoffToV2References(
                        doc,
                        view,
                        walls,
                        sideDirection,
                        orderingDirection,
                        sideWalls,
                        v5Handoff,
                        out v5RemovedCount,
                        out overallUsesV5Markers,
                        out v5BeforeCount,
                        out v5AfterRangeCountLocal,
                        out v5StationMismatch,
                        out v5Summary,
                        out v5TerminalRangeSummary
                    );
                }

                // The report is rebuilt without an error. sb is appended only when walls were
                // skipped, so a foreground side with no skips leaves the polish audit out of the
                // report.
                report = CreateHardSkipReport(sideWalls, includeInGlobal, wallDirection, totalRefsBeforeDedup, totalRefsAfterStableDedup, totalRefsAfterGeometricDedup, firstStationMm, lastStationMm, null, inputCount, usableCount, skipped.Count);

                if (skipped.Count > 0)
                {
                    report = report + Environment.NewLine + sb.ToString().TrimEnd();
                    report = report + Environment.NewLine + "  note: overall may exclude unsupported extreme wall(s).";
                }

                if (!string.IsNullOrEmpty(v5Summary))
                {
                    report = report + Environment.NewLine + v5Summary;
                }

                if (!string.IsNullOrEmpty(v5TerminalRangeSummary))
                {
                    report = report + Environment.NewLine + v5TerminalRangeSummary;
                }

                // These handoff counts are written under the same condition that ran the handoff,
                // so they appear only when it was applied.
                if (!isBasePathWallDim && v5Handoff != null && v5Handoff.IsValid)
                {
                    report = report + Environment.NewLine + "V2 TO V5 TERMINAL HANDOFF";
                    report = report + Environment.NewLine + "V2InternalReferenceCount=" + v5BeforeCount;
                    report = report + Environment.NewLine + "internalV2ReferenceCountBeforeRangeFilter=" + v5BeforeCount;
                    report = report + Environment.NewLine + "internalV2ReferenceCountAfterRangeFilter=" + v5AfterRangeCountLocal;
                    report = report + Environment.NewLine + "V2ReferencesOutsideRangeRemoved=" + v5RemovedCount;
                    report = report + Environment.NewLine + "finalWallReferenceCount=" + walls.Count;
                    report = report + Environment.NewLine + "overallUsesV5Markers=" + (overallUsesV5Markers ? "yes" : "no");
                    report = report + Environment.NewLine + "stationBasisMismatch=" + (v5StationMismatch ? "yes" : "no");
                }

                // A station-basis mismatch fails the side before the count check, so it gets its
                // own error message.
                if (v5StationMismatch)
                {
                    error = "StationBasisMismatch: all internal V2 references removed by terminal-range filter after station-basis resolution.";
                    return ExecutionResult.Failed;
                }

                // The count is checked again because the handoff can remove references. The chain
                // needs at least two.
                if (walls.Count < 2)
                {
                    error = "Need at least 2 references after V5 terminal handoff.";
                    return ExecutionResult.Failed;
                }

                // The chain gets every face in station order. The overall gets only the first and
                // last faces, which are the station extremes after sorting.
                var refs = new ReferenceArray();
                foreach (var w in walls)
                    refs.Append(w.ReferenceTargetFace());

                var overallRefs = new ReferenceArray();
                overallRefs.Append(walls.First().ReferenceTargetFace());
                overallRefs.Append(walls.Last().ReferenceTargetFace());

                var firstFace = walls.First();
                var lastFace = walls.Last();
                // The extreme faces are projected onto the side axis through the pick point, so
                // the chain line crosses the walls at the pick. Example: pick (2,3), side
                // direction (0,1), faces at y=0 and y=12 give offsets -3 and 9, and a line from
                // (2,0) to (2,12).
                double firstOffset = (firstFace.GetFacePoint() - basePoint).DotProduct(sideDirection);
                double lastOffset = (lastFace.GetFacePoint() - basePoint).DotProduct(sideDirection);

                XYZ chainStart = basePoint + sideDirection * firstOffset;
                XYZ chainEnd = basePoint + sideDirection * lastOffset;

                // If the first and last stations coincide, Line.CreateBound throws. The outer
                // catch then returns Failed.
                Line chainLine = Line.CreateBound(chainStart, chainEnd);

                // The three lines are parallel copies shifted along the walls toward the pick
                // side. lineA is the chain, lineB the openings and lineC the overall. lineA uses
                // arm on base-path sides and aro otherwise; lineC uses arn or arp the same way;
                // lineB always uses ark.
                Line lineA = OffsetLine(chainLine, wallDirection * offsetSign * (isBasePathWallDim ? arm : aro));
                Line lineB = OffsetLine(chainLine, wallDirection * offsetSign * ark);
                Line lineC = OffsetLine(chainLine, wallDirection * offsetSign * (isBasePathWallDim ? arn : arp));

                // When a resolved placement context is given on a foreground side, it can replace
                // lineA and lineC. Its axis falls back to the side direction when missing or zero
                // length. The min and max are swapped when needed so the range is always
                // ascending. Each line is replaced only when BuildLineAtDepth returns one.
                if (!isBasePathWallDim && sidePlacement != null && sidePlacement.Resolved)
                {
                    XYZ axis = sidePlacement.StationAxis;
                    if (axis == null || axis.GetLength() < 1e-9) axis = sideDirection;
                    axis = new XYZ(axis.X, axis.Y, 0.0).Normalize();

                    double minDot = firstFace.GetFacePoint().DotProduct(axis);
                    double maxDot = lastFace.GetFacePoint().DotProduct(axis);
                    if (minDot > maxDot)
                    {
                        double temp = minDot;
                        minDot = maxDot;
                        maxDot = temp;
                    }

                    XYZ anchor = firstFace.GetFacePoint();

                    Line sidePlacementLineA = sidePlacement.BuildLineAtDepth(
                        sidePlacement.WallLineDepth,
                        minDot,
                        maxDot,
                        anchor
                    );

                    Line sidePlacementOverallLine = sidePlacement.BuildLineAtDepth(
                        sidePlacement.OverallLineDepth,
                        minDot,
                        maxDot,
                        anchor
                    );

                    if (sidePlacementLineA != null)
                        lineA = sidePlacementLineA;

                    if (sidePlacementOverallLine != null)
                        lineC = sidePlacementOverallLine;
                }

                // On foreground sides the chain and the overall use separate transactions. If the
                // overall fails, the committed chain stays in the model and wallChainDimId keeps
                // its value. A rollback happens only while a transaction is still started.
                if (!isBasePathWallDim)
                {
                    dimensionAttempted = true;
                    var dt0 = ResolveDimensionType(doc);
                    using (var tx = new Transaction(doc, "FullStack Dim V2 Wall — " + sideName))
                    {
                        tx.Start();
                        try
                        {
                            // A null return is turned into an exception so it takes the same
                            // rollback and report path as a thrown error.
                            var dim = CreateDimensionLine(doc, view, lineA, refs, dt0);
                            if (dim == null) throw new Exception("CreateLinearDimension returned null.");
                            wallChainDimId = dim.Id;
                            tx.Commit();
                        }
                        catch (Exception ex)
                        {
                            if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                            error = "wall-chain dimension failed: " + ex.Message;
                            report = AppendReportLine(report, "wall-chain");
                            return ExecutionResult.Failed;
                        }
                    }

                    using (var tx = new Transaction(doc, "FullStack Dim V2 Overall — " + sideName))
                    {
                        tx.Start();
                        try
                        {
                            var dim = CreateDimensionLine(doc, view, lineC, overallRefs, dt0);
                            if (dim == null) throw new Exception("CreateLinearDimension returned null.");
                            overallDimId = dim.Id;
                            tx.Commit();
                        }
                        catch (Exception ex)
                        {
                            if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                            error = "overall dimension failed: " + ex.Message;
                            report = AppendReportLine(report, "overall");
                            return ExecutionResult.Failed;
                        }
                    }

                    // These flag lines record the fixed outcome of the foreground branch: no
                    // opening dimension, with the chain and overall created.
                    report = (report ?? string.Empty)
                        + Environment.NewLine + "V2OpeningDimensionCreated=no"
                        + Environment.NewLine + "V2WallChainCreated=yes"
                        + Environment.NewLine + "V2OverallCreated=yes"
                        + Environment.NewLine + "knownV2BehindWallDiscrepancyDeferred=no"
                        + Environment.NewLine + "foregroundStationPolishEnabled=yes";

                    // The endpoint diagnostic is appended only with a valid handoff. It uses the
                    // handoff's side name together with the overall id and the two extreme faces.
                    if (v5Handoff != null && v5Handoff.IsValid)
                    {
                        report = report + Environment.NewLine + FormatSideDimensionEndpointDiagnostic(
                            doc,
                            v5Handoff.SideName,
                            overallDimId,
                            firstFace,
                            lastFace,
                            sideDirection
                        );
                    }

                    report = AppendReportLine(report, "none (chain+overall, openings bypassed)");
                    return ExecutionResult.Success;
                }

                // From here on only base-path sides run, and they need the openings line.
                if (lineB == null)
                {
                    error = "Could not build openings dimension line.";
                    return ExecutionResult.Failed;
                }

                // The opening axis depth is zero-based, so a requestedCount of 3 gives 2.
                int axisDepth = requestedCount - 1;

                // The near and far stations of the extreme faces bound the range that the opening
                // gate considers, whatever the sign of the side axis.
                double nearAxisDot = Math.Min(firstFace.GetFacePoint().DotProduct(sideDirection), lastFace.GetFacePoint().DotProduct(sideDirection));
                double farAxisDot = Math.Max(firstFace.GetFacePoint().DotProduct(sideDirection), lastFace.GetFacePoint().DotProduct(sideDirection));
                // This is null when the view is not a plan view, and it is passed on as is.
                var effectiveActiveView = view as ViewPlan;
                // Openings go through a gate, then punch building, then clustering. The gate
                // summary and the cluster layout are written to the diagnostic log before any
                // transaction starts.
                var checkedPunches = BuildCheckedWallDepthGroupsForOpeningPunches(doc, effectiveActiveView, allDimensionWalls, sideWalls, wallDirection, sideDirection, axisDepth, nearAxisDot, farAxisDot, out string gateSummary, out List<OpeningGateCheck> gateChecks);
                WriteOpeningDiagnosticLog(gateSummary);
                var punches = BuildEnhancedOpeningPunches(doc, checkedPunches);
                var clustered = BuildOpeningClusters(punches, gateChecks, allDimensionWalls, sideDirection);
                WriteOpeningDiagnosticLog(FormatOpeningClusters(clustered));

                int clustersCreated = 0;
                int failedNum = 0;
                int clusterReferenceTotal = 0;

                dimensionAttempted = true;

                var csb = new StringBuilder();

                // On this branch the chain, the overall and the clusters share one transaction. A
                // chain or overall failure rolls back everything. A cluster failure is only
                // counted and logged, so the other dimensions still commit.
                using (var tx = new Transaction(doc, "FullStack Dim V2 — " + sideName))
                {
                    tx.Start();

                    var wallDimType = ResolveDimensionType(doc);

                    // V2 always creates the wall-chain dim
                    try
                    {
                        var dim0 = CreateDimensionLine(doc, view, lineA, refs, wallDimType);
                        if (dim0 == null) throw new Exception("CreateLinearDimension returned null.");
                        wallChainDimId = dim0.Id;
                    }
                    catch (Exception ex)
                    {
                        tx.RollBack();
                        error = "wall-chain dimension failed: " + ex.Message;
                        report = AppendReportLine(report, "wall-chain");
                        return ExecutionResult.Failed;
                    }

                    // V2 always creates the overall dim
                    try
                    {
                        var dim2 = CreateDimensionLine(doc, view, lineC, overallRefs, wallDimType);
                        if (dim2 == null) throw new Exception("CreateLinearDimension returned null.");
                        overallDimId = dim2.Id;
                    }
                    catch (Exception ex)
                    {
                        tx.RollBack();
                        error = "overall dimension failed: " + ex.Message;
                        report = AppendReportLine(report, "overall");
                        return ExecutionResult.Failed;
                    }

                    var activeViewPlan = effectiveActiveView ?? view as ViewPlan;

                    if (clustered != null)
                    {
                        for (int ci = 0; ci < clustered.Count; ci++)
                        {
                            var cl = clustered[ci];
                            // Null or empty clusters are skipped without being counted as failed.
                            if (cl == null || cl.Items == null || cl.Items.Count == 0)
                                continue;

                            // Only the cluster's station items that pass the referenceability
                            // filter become references. Their count is logged as referencePoints.
                            var stationItems = GetOpeningClusterStationItems(cl.Items);
                            var validItems = FilterReferenceableClusterItems(doc, stationItems);

                            csb.AppendLine("CLUSTER DIMENSION RESULT");
                            csb.AppendLine("------------------------");
                            csb.AppendLine("clusterIndex=" + ci);
                            csb.AppendLine("referencePoints=" + (validItems != null ? validItems.Count : 0));

                            Line clusterDimLine;
                            string clusterFailure;
                            // The cluster line is built from lineB between the cluster's near and
                            // far stations, extended by OpeningClusterLineExtendFt. If it cannot
                            // be built, the cluster counts as failed and its references are still
                            // dumped to the log.
                            if (!TryBuildClusterDimensionLine(lineB, sideDirection, cl.NearStation, cl.FarStation, OpeningClusterLineExtendFt, out clusterDimLine, out clusterFailure))
                            {
                                failedNum++;
                                csb.AppendLine("dimensionCreated=no");
                                csb.AppendLine("dimensionElementId=none");
                                csb.AppendLine("failureReason=" + (clusterFailure ?? "could not build cluster line"));
                                csb.AppendLine();
                                DumpClusterReferenceArray(csb, validItems);
                                continue;
                            }

                            try
                            {
                                Dimension clusterDim;
                                string clusterCreateFailure;
                                if (TryCreateClusterDimension(doc, activeViewPlan, clusterDimLine, validItems, wallDimType, out clusterDim, out clusterCreateFailure))
                                {
                                    clustersCreated++;
                                    clusterReferenceTotal += validItems != null ? validItems.Count : 0;
                                    // The id value is read through the compatibility helper.
                                    // Without a dimension the value is 0, which is logged as none.
                                    long clusterDimId = (clusterDim != null && clusterDim.Id != null)
                                        ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(clusterDim.Id)
                                        : 0L;
                                    csb.AppendLine("dimensionCreated=yes");
                                    csb.AppendLine("dimensionElementId=" + (clusterDimId > 0L ? clusterDimId.ToString() : "none"));
                                    csb.AppendLine("failureReason=");
                                }
                                else
                                {
                                    failedNum++;

                                    csb.AppendLine("dimensionCreated=no");
                                    csb.AppendLine("dimensionElementId=none");
                                    csb.AppendLine("failureReason=" + (clusterCreateFailure ?? "unknown"));
                                }
                            }
                            catch (Exception ex)
                            {
                                failedNum++;
                                csb.AppendLine("dimensionCreated=no");
                                csb.AppendLine("dimensionElementId=none");
                                csb.AppendLine("failureReason=" + ex.Message);
                            }
                            csb.AppendLine();
                            DumpClusterReferenceArray(csb, validItems);
                        }
                    }

                    tx.Commit();
                }

                dimensionAttempted = clustersCreated == 0; // true if nothing was created

                // openingReferenceCount is set only when at least one cluster dimension exists. It
                // then totals the valid references of the created clusters; otherwise it stays 0.
                if (clustersCreated > 0)
                {
                    openingReferenceCount = clusterReferenceTotal;
                }

                // Cluster summary
                var readyGroupsCount = new HashSet<int>();
                if (punches != null)
                {
                    foreach (var punch in punches)
                    {
                        if (punch != null && punch.WallDepthGroup >= 0)
                            readyGroupsCount.Add(punch.WallDepthGroup);
                    }
                }

                csb.AppendLine("CLUSTER DIMENSION TOTALS");
                csb.AppendLine("------------------------");
                csb.AppendLine("readyDepthGroups=" + readyGroupsCount.Count);
                csb.AppendLine("dimensionClusters=" + (clustered != null ? clustered.Count : 0));
                csb.AppendLine("clusterDimensionsCreated=" + clustersCreated);
                csb.AppendLine("clusterDimensionsFailed=" + failedNum);

                // The cluster totals go to the diagnostic log. The report gets only the one-line
                // summary below.
                WriteOpeningDiagnosticLog(csb.ToString());

                report = (report ?? string.Empty) + Environment.NewLine
                    + "Opening Engine V4 Phase 2C complete — enhanced exact refs + cluster dims."
                    + Environment.NewLine + "V4 readyPunches=" + (punches == null ? 0 : punches.Count)
                    + ", clusters=" + (clustered == null ? 0 : clustered.Count)
                    + ", created=" + clustersCreated
                    + ", failed=" + failedNum;

                // The final status line notes openings only when at least one cluster dimension
                // was created.
                report = AppendReportLine(report, "none (chain+overall" + (clustersCreated > 0 ? "+openings" : "") + " ok)");
                return ExecutionResult.Success;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                if (string.IsNullOrEmpty(report))
                    report = "exception before dimension create: " + ex.Message;
                else
                    report = AppendReportLine(report, "exception: " + ex.Message);
                return ExecutionResult.Failed;
            }
        }
    }
}
