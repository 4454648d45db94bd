/*
 * Builds the dimensions for one side of a set of parallel straight walls from two picked points: a
 * chain across every usable wall face, an overall dimension between the two end faces, and, when
 * asked, one dimension per cluster of wall openings. The walls set a plan direction along their
 * length and a perpendicular station axis. Face references are sorted along that axis,
 * de-duplicated and optionally trimmed by the V5 terminal handoff. The dimension lines run along
 * the station axis, offset past the wall ends on the side of the first pick. Every step adds to a
 * debug text returned to the caller, and each failure returns Failed with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;
using ElementId = Autodesk.Revit.DB.ElementId;
using Element = Autodesk.Revit.DB.Element;
using View = Autodesk.Revit.DB.View;
using Document = Autodesk.Revit.DB.Document;
using Reference = Autodesk.Revit.DB.Reference;
using Line = Autodesk.Revit.DB.Line;
using Curve = Autodesk.Revit.DB.Curve;
using Wall = Autodesk.Revit.DB.Wall;
using Transaction = Autodesk.Revit.DB.Transaction;
using TransactionStatus = Autodesk.Revit.DB.TransactionStatus;
using LocationCurve = Autodesk.Revit.DB.LocationCurve;
using Options = Autodesk.Revit.DB.Options;
using ViewPlan = Autodesk.Revit.DB.ViewPlan;
using ViewDetailLevel = Autodesk.Revit.DB.ViewDetailLevel;
using PlanViewRange = Autodesk.Revit.DB.PlanViewRange;
using PlanViewPlane = Autodesk.Revit.DB.PlanViewPlane;
using DimensionType = Autodesk.Revit.DB.DimensionType;
using Dimension = Autodesk.Revit.DB.Dimension;
using Transform = Autodesk.Revit.DB.Transform;
using XYZ = Autodesk.Revit.DB.XYZ;
using UV = Autodesk.Revit.DB.UV;
using ArgumentException = System.ArgumentException;
using DateTime = System.DateTime;
using Environment = System.Environment;
using FormatException = System.FormatException;
using InvalidOperationException = System.InvalidOperationException;
using StringComparison = System.StringComparison;
using Exception = System.Exception;
using Path = System.IO.Path;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2
    {
        /// <summary>
        /// Returns Full once the chain and overall dimensions exist. In openings mode that holds
        /// even if every cluster dimension fails, and cluster results are only reported. In
        /// wall-only mode the chain and overall dimensions are committed in separate transactions,
        /// so a failed overall still leaves a committed chain whose id stays in
        /// wallChainDimensionId. Opening dimensions are only attempted when createOpeningDimensions
        /// is true. roughPt1 fixes where the line sits across the walls and which wall end it is
        /// offset toward, while roughPt2 is only checked for distance.
        /// </summary>
        private static Outcome TryCreateOneSideFromInputs(
            Document doc,
            View activeView,
            int sideNumber,
            string transactionLabel,
            List<Wall> walls,
            XYZ roughPt1,
            XYZ roughPt2,
            List<Wall> openingsWalls,
            List<Wall> blockExteriorWalls,
            bool createOpeningDimensions,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 v5Terminals,
            FullStackSidePlacementContext sidePlacement,
            out string failMsg,
            out int realOpeningRefsUsed,
            out int fallbackMarkerRefsUsed,
            out bool openingsStackSkippedNoInserts,
            out ElementId wallChainDimensionId,
            out ElementId overallDimensionId,
            out string geomDebug)
        {
            // Every out value is set before the first return, so each early Failed exit hands back
            // these defaults.
            failMsg = null;
            realOpeningRefsUsed = 0;
            fallbackMarkerRefsUsed = 0;
            openingsStackSkippedNoInserts = false;
            wallChainDimensionId = ElementId.InvalidElementId;
            overallDimensionId = ElementId.InvalidElementId;
            geomDebug = null;

            if (walls == null || walls.Count < 1)
            {
                failMsg = "invalid side input";
                return Outcome.Failed;
            }

            // Empty lists replace nulls because both lists are passed on without further null
            // checks: openingsWalls to the debug builder and blockExteriorWalls to the opening
            // collector.
            if (openingsWalls == null)
                openingsWalls = new List<Wall>();
            if (blockExteriorWalls == null)
                blockExteriorWalls = new List<Wall>();

            try
            {
                var wallLines = new List<Line>();
                foreach (var w in walls)
                {
                    // Curved or location-less walls reject the whole side rather than being
                    // skipped, since the direction and offset math below assumes straight lines.
                    var lc = w.Location as LocationCurve;
                    if (lc == null || !(lc.Curve is Line))
                    {
                        failMsg = "This version works on straight walls only.";
                        return Outcome.Failed;
                    }

                    wallLines.Add(lc.Curve as Line);
                }

                // The first wall's direction, flattened to plan, becomes the x axis for the whole
                // side; sloped walls still give a horizontal axis.
                var x = (wallLines[0].GetEndPoint(1) - wallLines[0].GetEndPoint(0)).Normalize();
                x = new XYZ(x.X, x.Y, 0).Normalize();

                foreach (var ln in wallLines)
                {
                    var d = (ln.GetEndPoint(1) - ln.GetEndPoint(0)).Normalize();
                    d = new XYZ(d.X, d.Y, 0).Normalize();
                    // The absolute dot product accepts walls drawn in opposite directions. The
                    // 0.999 limit allows roughly 2.5 degrees of deviation from the first wall.
                    if (Math.Abs(d.DotProduct(x)) < 0.999)
                    {
                        failMsg = "All selected walls must be parallel.";
                        return Outcome.Failed;
                    }
                }

                // Rotating x by 90 degrees in plan gives the station axis that runs across the
                // walls; the dimensions measure along it.
                var sideDirReal = new XYZ(-x.Y, x.X, 0);
                if (sideDirReal.GetLength() < 0.0001)
                {
                    failMsg = "Could not determine side direction.";
                    return Outcome.Failed;
                }

                sideDirReal = sideDirReal.Normalize();

                var p1Flat = new XYZ(roughPt1.X, roughPt1.Y, 0);
                var drag = new XYZ(roughPt2.X - roughPt1.X, roughPt2.Y - roughPt1.Y, 0);
                // Only the part of the drag across the walls counts. A pick moved just along the
                // walls, or less than 0.1 internal units across, is rejected.
                if (Math.Abs(drag.DotProduct(sideDirReal)) < 0.1)
                {
                    failMsg = "Second point is too close to the first in the dimension direction.";
                    return Outcome.Failed;
                }

                // Averaging the wall midpoints gives a reference point to tell which wall end the
                // user picked near.
                var centroid = XYZ.Zero;
                foreach (var ln in wallLines)
                {
                    centroid += (ln.GetEndPoint(0) + ln.GetEndPoint(1)) * 0.5;
                }

                centroid /= wallLines.Count;

                // outwardSign is +1 when the first pick lies ahead of the centroid along x and -1
                // when behind. Math.Sign returns 0 exactly on the perpendicular through the
                // centroid, and 1 is then used.
                double outwardSign = Math.Sign((p1Flat - centroid).DotProduct(x));
                if (Math.Abs(outwardSign) < 0.001)
                    outwardSign = 1.0;

                var usableWalls = 0;
                var skipped = new List<string>();

                // Each usable wall contributes two face references on the station axis. Walls
                // whose faces cannot be resolved are skipped with a diagnostic line rather than
                // failing the side.
                var faceRefs = new List<FaceRefInfo>();
                foreach (var w in walls)
                {
                    FaceRefInfo exactT, exactR;
                    int usedS, stenc;
                    string face;
                    if (!TryGetWallDimensionSideFaces(w, sideDirReal, out exactT, out exactR, out usedS,
                            out stenc, out face))
                    {
                        skipped.Add(FormatSkippedWallDiagnostic(w, usedS, stenc, face));
                        continue;
                    }

                    usableWalls++;
                    faceRefs.Add(exactT);
                    faceRefs.Add(exactR);
                }

                // Counts before and after each filtering stage are kept only for the diagnostic
                // report.
                var face_chain_before_dim_dedup = faceRefs.Count;
                // dimActualLine is x scaled by outwardSign, the direction the dimension lines are
                // pushed away from the walls.
                faceRefs = DeduplicateFaceRefs(doc, faceRefs);
                var face_chain_after_stable_dim_dedup = faceRefs.Count;
                var dimActualLine = x * outwardSign;

                var removedIds = new List<long>();
                var removedStations = new List<int>();
                var retainedIds = new List<long>();
                var retainedStations = new List<int>();
                var removedRefs = 0;
                var removedPairs = 0;
                int face_chain_after_dim_dedup;
                int face_chain_before_polish;
                int face_chain_after_polish;
                // Wall-only mode sorts faces by station and then runs the foreground polish, which
                // fills the removed and retained lists for the report. Openings mode instead
                // de-duplicates faces that share a station on the dimension axis and sorts them,
                // so its polish counts stay equal.
                if (!createOpeningDimensions)
                {
                    faceRefs = faceRefs.OrderBy(f => f.Origin.DotProduct(sideDirReal)).ToList();
                    face_chain_after_dim_dedup = faceRefs.Count;
                    face_chain_before_polish = faceRefs.Count;
                    faceRefs = PolishFaceStationsPreferForeground(
                        doc, faceRefs, sideDirReal, dimActualLine,
                        removedIds, removedStations, retainedIds, retainedStations,
                        out removedRefs, out removedPairs);
                    face_chain_after_polish = faceRefs.Count;
                }
                else
                {
                    faceRefs = DeduplicateFaceRefsByDimensionAxis(doc, faceRefs, sideDirReal)
                        .OrderBy(f => f.Origin.DotProduct(sideDirReal)).ToList();
                    face_chain_after_dim_dedup = faceRefs.Count;
                    face_chain_before_polish = faceRefs.Count;
                    face_chain_after_polish = faceRefs.Count;
                }

                // Stations are converted from Revit's internal feet to millimetres for the debug
                // text. chainEnd is set only when there are at least two faces.
                double? chainStart = null, chainEnd = null;
                if (faceRefs.Count >= 1)
                    chainStart = faceRefs.First().Origin.DotProduct(sideDirReal) * 304.8;
                if (faceRefs.Count >= 2)
                    chainEnd = faceRefs.Last().Origin.DotProduct(sideDirReal) * 304.8;

                // skipD collects the skipped-wall lines and, in wall-only mode, the polish audit.
                // The audit passes only when the polish removed no references and no thickness
                // pairs.
                var skipD = new StringBuilder();
                foreach (var s in skipped)
                    skipD.AppendLine("  skipped wall: " + s);

                if (!createOpeningDimensions)
                {
                    skipD.AppendLine("V2 FOREGROUND STATION POLISH");
                    skipD.AppendLine("----------------------------");
                    skipD.AppendLine("facesBeforeStableDedup=" + face_chain_before_dim_dedup);
                    skipD.AppendLine("facesAfterStableDedup=" + face_chain_after_stable_dim_dedup);
                    skipD.AppendLine("facesAfterGeometricDedup=" + face_chain_after_dim_dedup);
                    skipD.AppendLine("facesBeforeForegroundPolish=" + face_chain_before_polish);
                    skipD.AppendLine("facesAfterForegroundPolish=" + face_chain_after_polish);
                    skipD.AppendLine("removedReferenceElementIds=" + string.Join(",", removedIds));
                    skipD.AppendLine("removedReferenceStationsMm=" + string.Join(",", removedStations));
                    skipD.AppendLine("retainedForegroundElementIds=" + string.Join(",", retainedIds));
                    skipD.AppendLine("retainedForegroundStationsMm=" + string.Join(",", retainedStations));
                    skipD.AppendLine("uniqueStationReferencesRemoved=" + removedRefs);
                    skipD.AppendLine("wallThicknessPairsRemoved=" + removedPairs);
                    skipD.AppendLine("auditPassed=" + (removedRefs == 0 && removedPairs == 0 ? "yes" : "no"));
                }

                // A dimension needs two references, so one face, or none because every wall was
                // skipped, fails the side. The geometry debug and skipD text are returned so the
                // cause is visible.
                if (faceRefs.Count < 2)
                {
                    failMsg = $"Need at least 2 distinct wall faces after skipping unusable walls (usable={usableWalls}, skipped={skipped.Count}).";
                    geomDebug = BuildSideGeomDebug(
                        walls, openingsWalls, x, face_chain_before_dim_dedup, face_chain_after_stable_dim_dedup,
                        face_chain_after_dim_dedup, chainStart, chainEnd, failMsg, wallLines.Count,
                        usableWalls, skipped.Count);
                    if (skipD.Length > 0)
                        geomDebug += Environment.NewLine + skipD.ToString().TrimEnd();
                    return Outcome.Failed;
                }

                var overallUsesV5Markers = false;
                var v5RefsRemoved = 0;
                var internalV2CountBefore = faceRefs.Count;
                var internalV2CountAfter = faceRefs.Count;
                var stationBasisMismatch = false;
                string v5TerminalDebug = null;
                string v5TerminalFilterDebug = null;
                // The V5 terminal handoff only applies to wall-only mode with valid terminals. It
                // receives the same faceRefs list and reports how many references fell outside the
                // terminal range, so the count is checked again below.
                if (!createOpeningDimensions && v5Terminals != null && v5Terminals.IsValid)
                {
                    ApplyV5TerminalHandoffToChainFaces(doc, activeView, faceRefs, sideDirReal, dimActualLine, walls,
                        v5Terminals, out v5RefsRemoved, out overallUsesV5Markers, out internalV2CountBefore, out internalV2CountAfter,
                        out stationBasisMismatch, out v5TerminalDebug, out v5TerminalFilterDebug);
                }

                // geomDebug is rebuilt with no failure message. skipD, including the polish audit,
                // is appended only when at least one wall was skipped.
                geomDebug = BuildSideGeomDebug(
                    walls, openingsWalls, x, face_chain_before_dim_dedup, face_chain_after_stable_dim_dedup,
                    face_chain_after_dim_dedup, chainStart, chainEnd, null, wallLines.Count,
                    usableWalls, skipped.Count);
                if (skipped.Count > 0)
                {
                    geomDebug += Environment.NewLine + skipD.ToString().TrimEnd();
                    geomDebug += Environment.NewLine + "  note: overall may exclude unsupported extreme wall(s).";
                }

                if (!string.IsNullOrEmpty(v5TerminalDebug))
                    geomDebug += Environment.NewLine + v5TerminalDebug;
                if (!string.IsNullOrEmpty(v5TerminalFilterDebug))
                    geomDebug += Environment.NewLine + v5TerminalFilterDebug;

                if (!createOpeningDimensions && v5Terminals != null && v5Terminals.IsValid)
                {
                    geomDebug += Environment.NewLine + "V2 TO V5 TERMINAL HANDOFF";
                    geomDebug +=
                        Environment.NewLine + "V2InternalReferenceCount=" + internalV2CountBefore;
                    geomDebug +=
                        Environment.NewLine + "internalV2ReferenceCountBeforeRangeFilter=" + internalV2CountBefore;
                    geomDebug +=
                        Environment.NewLine + "internalV2ReferenceCountAfterRangeFilter=" + internalV2CountAfter;
                    geomDebug +=
                        Environment.NewLine + "V2ReferencesOutsideRangeRemoved=" + v5RefsRemoved;
                    geomDebug +=
                        Environment.NewLine + "finalWallReferenceCount=" + faceRefs.Count;
                    geomDebug +=
                        Environment.NewLine + "overallUsesV5Markers=" + (overallUsesV5Markers ? "yes" : "no");
                    geomDebug +=
                        Environment.NewLine + "stationBasisMismatch=" + (stationBasisMismatch ? "yes" : "no");
                }

                // A station-basis mismatch means the range filter removed every internal
                // reference. That is reported as its own failure before the generic count check.
                if (stationBasisMismatch)
                {
                    failMsg =
                        "StationBasisMismatch: all internal V2 references removed by terminal-range filter after station-basis resolution.";
                    return Outcome.Failed;
                }

                if (faceRefs.Count < 2)
                {
                    failMsg = "Need at least 2 references after V5 terminal handoff.";
                    return Outcome.Failed;
                }

                // The chain uses every remaining face in station order, while the overall uses
                // only the first and last faces.
                var ordered = new ReferenceArray();
                foreach (var fr in faceRefs)
                    ordered.Append(fr.Reference);

                var overallRefs = new ReferenceArray();
                overallRefs.Append(faceRefs.First().Reference);
                overallRefs.Append(faceRefs.Last().Reference);

                var chainFirst = faceRefs.First();
                var chainLast = faceRefs.Last();

                // Projecting the end faces onto the axis through the first pick makes the line
                // pass through roughPt1 and span exactly from first to last face. For example,
                // with the pick at station 10 and end faces at 2 and 14, the depths are -8 and 4,
                // giving a line from station 2 to 14 at the pick's position along the walls.
                var axisDepth0 = (chainFirst.Origin - p1Flat).DotProduct(sideDirReal);
                var axisDepth1 = (chainLast.Origin - p1Flat).DotProduct(sideDirReal);
                var baseStart = p1Flat + sideDirReal * axisDepth0;
                var baseEnd = p1Flat + sideDirReal * axisDepth1;

                // If both end faces sit at the same station, Line.CreateBound throws, and the
                // outer catch turns that into Failed.
                var overallLineWorld = Line.CreateBound(baseStart, baseEnd);
                // The chain, overall and openings lines are parallel copies pushed along
                // dimActualLine. Openings mode uses the stack offsets, wall-only mode the launch
                // offsets, and the openings line is only used in openings mode.
                var linePair = OffsetLine(overallLineWorld, x * outwardSign * (createOpeningDimensions ? StackChainOffsetFt : LaunchWallOffsetFt));
                var lineOverall = OffsetLine(overallLineWorld, x * outwardSign * (createOpeningDimensions ? StackOverallOffsetFt : LaunchOverallOffsetFt));
                var lineOpenings = OffsetLine(overallLineWorld, x * outwardSign * StackOpeningsOffsetFt);

                // In wall-only mode a resolved shared placement replaces the offset chain and
                // overall lines with lines at its own depths. Any line it cannot build keeps the
                // offset version.
                if (!createOpeningDimensions && sidePlacement != null && sidePlacement.Resolved)
                {
                    var stationAxis = sidePlacement.StationAxis;
                    if (stationAxis == null || stationAxis.GetLength() < 1e-9)
                        stationAxis = sideDirReal;
                    // A missing or zero station axis falls back to sideDirReal, and it is
                    // flattened so stations ignore height.
                    stationAxis = new XYZ(stationAxis.X, stationAxis.Y, 0).Normalize();
                    double minS = chainFirst.Origin.DotProduct(stationAxis);
                    double maxS = chainLast.Origin.DotProduct(stationAxis);
                    // The ends are swapped when the shared axis points the opposite way, so minS
                    // is never greater than maxS.
                    if (minS > maxS)
                    {
                        var temp = minS;
                        minS = maxS;
                        maxS = temp;
                    }

                    var anchorXY = chainFirst.Origin;
                    var sharedChainLine = sidePlacement.BuildLineAtDepth(
                        sidePlacement.WallLineDepth, minS, maxS, anchorXY);
                    var sharedOverallLine = sidePlacement.BuildLineAtDepth(
                        sidePlacement.OverallLineDepth, minS, maxS, anchorXY);
                    if (sharedChainLine != null)
                        linePair = sharedChainLine;
                    if (sharedOverallLine != null)
                        lineOverall = sharedOverallLine;
                }

                if (!createOpeningDimensions)
                {
                    // Wall-only mode never attempts openings, so this flag reports them as
                    // skipped.
                    openingsStackSkippedNoInserts = true;
                    var dimTypeAi = TryGetAiFullStackDimensionType(doc);

                    // The chain gets its own transaction so that an overall failure cannot undo
                    // it.
                    using (var tx = new Transaction(doc, "FullStack Dim V2 Wall — " + transactionLabel))
                    {
                        tx.Start();
                        try
                        {
                            var chainDim = CreateLinearDimension(doc, activeView, linePair, ordered, dimTypeAi);
                            if (chainDim == null)
                                throw new Exception("CreateLinearDimension returned null.");
                            wallChainDimensionId = chainDim.Id;
                            tx.Commit();
                        }
                        catch (Exception exWall)
                        {
                            // RollBack only runs if the transaction is still open; a throw from
                            // Commit itself may already have ended it.
                            if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                            failMsg = "wall-chain dimension failed: " + exWall.Message;
                            geomDebug = AppendFailedOp(geomDebug, "wall-chain");
                            return Outcome.Failed;
                        }
                    }

                    using (var tx = new Transaction(doc, "FullStack Dim V2 Overall — " + transactionLabel))
                    {
                        tx.Start();
                        try
                        {
                            var overallDim = CreateLinearDimension(doc, activeView, lineOverall, overallRefs, dimTypeAi);
                            if (overallDim == null)
                                throw new Exception("CreateLinearDimension returned null.");
                            overallDimensionId = overallDim.Id;
                            tx.Commit();
                        }
                        catch (Exception exOvr)
                        {
                            if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                            failMsg = "overall dimension failed: " + exOvr.Message;
                            geomDebug = AppendFailedOp(geomDebug, "overall");
                            return Outcome.Failed;
                        }
                    }

                    // These fixed flags document the wall-only result in the debug text.
                    geomDebug = (geomDebug ?? string.Empty)
                        + Environment.NewLine + "V2OpeningDimensionCreated=no"
                        + Environment.NewLine + "V2WallChainCreated=yes"
                        + Environment.NewLine + "V2OverallCreated=yes"
                        + Environment.NewLine + "knownV2BehindWallDiscrepancyDeferred=no"
                        + Environment.NewLine + "foregroundStationPolishEnabled=yes";
                    // The physical terminal audit compares the created overall dimension with the
                    // chain end faces; it needs valid V5 terminals for the side name.
                    if (v5Terminals != null && v5Terminals.IsValid)
                    {
                        geomDebug += Environment.NewLine
                                     + BuildV2OverallPhysicalTerminalAudit(
                                         doc, v5Terminals.SideName, overallDimensionId,
                                         chainFirst, chainLast, sideDirReal);
                    }

                    geomDebug = AppendFailedOp(geomDebug, "none (chain+overall, openings bypassed)");
                    return Outcome.Full;
                }

                // The openings line comes from OffsetLine, and a null result stops openings mode
                // before any transaction starts.
                if (lineOpenings == null)
                {
                    failMsg = "Could not build openings dimension line.";
                    return Outcome.Failed;
                }

                // Opening collection takes a zero-based side index, while sideNumber counts from
                // 1.
                var sideIndex = sideNumber - 1;

                // The station range of the chain ends, in internal units along sideDirReal, limits
                // which openings are collected. Min and max keep the range ordered whichever end
                // sorts first.
                double minStationMetersOp = Math.Min(
                    chainFirst.Origin.DotProduct(sideDirReal),
                    chainLast.Origin.DotProduct(sideDirReal));
                double maxStationMetersOp = Math.Max(
                    chainFirst.Origin.DotProduct(sideDirReal),
                    chainLast.Origin.DotProduct(sideDirReal));

                // planView is null when the active view is not a plan. It is passed through as is
                // to the collector and to cluster creation.
                var planView = activeView as ViewPlan;
                // Collected punches and the excluded ones both feed the clustering step, which
                // decides which openings become dimension points.
                var punchesV4 = CollectOpeningPunchCandidatesV4(
                    doc, planView, blockExteriorWalls, walls,
                    x, sideDirReal, sideIndex,
                    minStationMetersOp, maxStationMetersOp,
                    out var punchSummaryV4, out var excludedPunchesV4);

                AppendOpeningPunchesV4SideReport(punchSummaryV4);

                var readyPunches = SelectDimensionReadyPunchesV4(doc, punchesV4);
                var clustersV4 = BuildOpeningDimensionClustersV4(readyPunches, excludedPunchesV4, blockExteriorWalls, sideDirReal);

                AppendOpeningPunchesV4SideReport(BuildOpeningDimensionClustersDiagnosticV4(clustersV4));

                var createdCount = 0;
                var failedCount = 0;
                var totalClusterRefs = 0;
                var allCreatedRefs = new StringBuilder();
                openingsStackSkippedNoInserts = true;

                // In openings mode the chain, overall and all cluster dimensions share one
                // transaction. A chain or overall failure rolls everything back, while a cluster
                // failure is only counted and the rest are still committed.
                using (var tx = new Transaction(doc, "FullStack Dim V2 — " + transactionLabel))
                {
                    tx.Start();
                    var dimTypeAi = TryGetAiFullStackDimensionType(doc);
                    try
                    {
                        var chainDim = CreateLinearDimension(doc, activeView, linePair, ordered, dimTypeAi);
                        if (chainDim == null)
                            throw new Exception("CreateLinearDimension returned null.");
                        wallChainDimensionId = chainDim.Id;
                    }
                    catch (Exception exWall)
                    {
                        // The transaction was started just above and nothing has committed it, so
                        // it can be rolled back without a status check.
                        tx.RollBack();
                        failMsg = "wall-chain dimension failed: " + exWall.Message;
                        geomDebug = AppendFailedOp(geomDebug, "wall-chain");
                        return Outcome.Failed;
                    }

                    try
                    {
                        var overallDim = CreateLinearDimension(doc, activeView, lineOverall, overallRefs, dimTypeAi);
                        if (overallDim == null)
                            throw new Exception("CreateLinearDimension returned null.");
                        overallDimensionId = overallDim.Id;
                    }
                    catch (Exception exOvr)
                    {
                        tx.RollBack();
                        failMsg = "overall dimension failed: " + exOvr.Message;
                        geomDebug = AppendFailedOp(geomDebug, "overall");
                        return Outcome.Failed;
                    }

                    {
                        ViewPlan createView = planView ?? activeView as ViewPlan;
                        if (clustersV4 != null)
                        {
                            for (int clusterIndex = 0; clusterIndex < clustersV4.Count; clusterIndex++)
                            {
                                var cluster = clustersV4[clusterIndex];
                                // Null or empty clusters are skipped without counting as failures.
                                if (cluster == null || cluster.Punches == null || cluster.Punches.Count == 0)
                                    continue;

                                // Points are built from the cluster's punches and then
                                // de-duplicated, so coincident references do not produce
                                // zero-length segments.
                                var partitionedPoints = BuildOpeningDimensionPointsV4(cluster.Punches);
                                var points = DeduplicateOpeningDimensionPointsV4(doc, partitionedPoints);

                                allCreatedRefs.AppendLine("CLUSTER DIMENSION RESULT");
                                allCreatedRefs.AppendLine("------------------------");
                                allCreatedRefs.AppendLine("clusterIndex=" + clusterIndex);
                                allCreatedRefs.AppendLine("referencePoints=" + (points != null ? points.Count : 0));

                                // The cluster line lies on the openings line between the cluster's
                                // start and end stations, extended by OpeningClusterLineExtendFt.
                                // A line that cannot be built counts as a failure, is reported
                                // with its expected segments, and the loop moves on.
                                if (!TryBuildClusterDimensionLineV4(
                                        lineOpenings, sideDirReal,
                                        cluster.StartStation, cluster.EndStation,
                                        OpeningClusterLineExtendFt,
                                        out var clusterLine, out var lineErr))
                                {
                                    failedCount++;
                                    allCreatedRefs.AppendLine("dimensionCreated=no");
                                    allCreatedRefs.AppendLine("dimensionElementId=none");
                                    allCreatedRefs.AppendLine("failureReason=" + (lineErr ?? "could not build cluster line"));
                                    allCreatedRefs.AppendLine();
                                    AppendExpectedSegmentsForPointsV4(allCreatedRefs, points);
                                    continue;
                                }

                                // Exceptions are caught per cluster, so one bad cluster does not
                                // abort the others or the shared transaction.
                                try
                                {
                                    Dimension dimCluster;
                                    string dimErr;
                                    if (TryCreateOpeningEdgesDimensionV4(
                                            doc, createView, clusterLine, points, dimTypeAi,
                                            out dimCluster, out dimErr))
                                    {
                                        createdCount++;
                                        // Only clusters whose dimension was created add their
                                        // point count, so realOpeningRefsUsed reflects references
                                        // actually placed.
                                        totalClusterRefs += points != null ? points.Count : 0;
                                        // The element id value comes from
                                        // GalroLiaElementIdCompat.GetValue. A missing dimension
                                        // gives 0, which is reported as none.
                                        var cid = dimCluster != null && dimCluster.Id != null
                                            ? GalroLiaElementIdCompat.GetValue(dimCluster.Id) : 0L;
                                        allCreatedRefs.AppendLine("dimensionCreated=yes");
                                        allCreatedRefs.AppendLine("dimensionElementId=" + (cid > 0L ? cid.ToString() : "none"));
                                        allCreatedRefs.AppendLine("failureReason=");
                                    }
                                    else
                                    {
                                        failedCount++;
                                        allCreatedRefs.AppendLine("dimensionCreated=no");
                                        allCreatedRefs.AppendLine("dimensionElementId=none");
                                        allCreatedRefs.AppendLine("failureReason=" + (dimErr ?? "unknown"));
                                    }
                                }
                                catch (Exception exCluster)
                                {
                                    failedCount++;
                                    allCreatedRefs.AppendLine("dimensionCreated=no");
                                    allCreatedRefs.AppendLine("dimensionElementId=none");
                                    allCreatedRefs.AppendLine("failureReason=" + exCluster.Message);
                                }

                                allCreatedRefs.AppendLine();
                                AppendExpectedSegmentsForPointsV4(allCreatedRefs, points);
                            }
                        }
                    }

                    // Commit happens after the loop, whatever the cluster results, once the chain
                    // and overall succeeded.
                    tx.Commit();
                }

                // The skipped flag means no cluster dimension was created, whether there were no
                // clusters or all of them failed.
                openingsStackSkippedNoInserts = createdCount == 0;
                if (createdCount > 0)
                    realOpeningRefsUsed = totalClusterRefs;

                // Counts the distinct depth groups matched by ready punches; negative indexes mark
                // unmatched punches and are ignored.
                var readyGroupCount = new HashSet<int>();
                if (readyPunches != null)
                {
                    foreach (var rp in readyPunches)
                    {
                        if (rp == null || rp.MatchedDepthGroupIndex < 0)
                            continue;

                        readyGroupCount.Add(rp.MatchedDepthGroupIndex);
                    }
                }

                allCreatedRefs.AppendLine("CLUSTER DIMENSION TOTALS");
                allCreatedRefs.AppendLine("------------------------");
                allCreatedRefs.AppendLine("readyDepthGroups=" + readyGroupCount.Count);
                allCreatedRefs.AppendLine("dimensionClusters=" + (clustersV4 != null ? clustersV4.Count : 0));
                allCreatedRefs.AppendLine("clusterDimensionsCreated=" + createdCount);
                allCreatedRefs.AppendLine("clusterDimensionsFailed=" + failedCount);
                AppendOpeningPunchesV4SideReport(allCreatedRefs.ToString());

                // The summary counts are appended to geomDebug. The final operation note mentions
                // openings only when at least one cluster dimension was created.
                geomDebug = (geomDebug ?? string.Empty)
                    + Environment.NewLine + "Opening Engine V4 Phase 2C complete — enhanced exact refs + cluster dims."
                    + Environment.NewLine + "V4 readyPunches=" + (readyPunches == null ? 0 : readyPunches.Count)
                    + ", clusters=" + (clustersV4 == null ? 0 : clustersV4.Count)
                    + ", created=" + createdCount + ", failed=" + failedCount;
                geomDebug = AppendFailedOp(geomDebug, "none (chain+overall" +
                    (createdCount > 0 ? "+openings" : "") + " ok)");
                return Outcome.Full;
            }
            catch (Exception ex)
            {
                // Any uncaught exception, such as one from a Revit API call before dimension
                // creation, becomes Failed. The message is kept as failMsg and either starts the
                // debug text or is appended to it.
                failMsg = ex.Message;
                if (string.IsNullOrEmpty(geomDebug))
                    geomDebug = "exception before dimension create: " + ex.Message;
                else
                    geomDebug = AppendFailedOp(geomDebug, "exception: " + ex.Message);
                return Outcome.Failed;
            }
        }
    }
}
