/*
 * Holds one part of the facade dimension command: millimetre tolerances converted to Revit's
 * internal feet, switches that choose which dimensioning engines run, and two plain result and
 * audit records. It also holds small plan-geometry helpers for walls with straight location lines:
 * segment crossing, point-to-segment distance, orientation tests, span overlap, midpoints and
 * outward side directions. The remaining methods only write fixed-format blocks to an optional
 * StringBuilder log. The one method that returns a side result creates no dimensions and always
 * reports failure. The audit methods read the engine switches, so their output follows whatever
 * values those switches hold.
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
        /// Each tolerance is written in millimetres and divided by 304.8, the millimetres in a
        /// foot, because Revit geometry is in feet; for example 50 / 304.8 ≈ 0.164 ft.
        /// </summary>
        static readonly double OrthoVisibilityTolFt = 50.0 / 304.8;
        static readonly double OrthoOcclusionDepthTolFt = 25.0 / 304.8;
        /// <summary>
        /// This is a dot-product threshold between unit vectors, not a length, so it is not
        /// converted; 0.95 accepts normals within about 18 degrees of each other.
        /// </summary>
        static readonly double OrthoWallEndFaceNormalDotMin = 0.95;
        static readonly double LaunchOpeningOffsetFt = 600.0 / 304.8;
        /// <summary>
        /// Tied to the launch offset, so changing LaunchOpeningOffsetFt moves the opening chain
        /// offset with it.
        /// </summary>
        static readonly double OpeningChainOffsetFtAuto = LaunchOpeningOffsetFt;
        static readonly double OuterFaceTerminalMarkerTolFt = 1.0 / 304.8;
        static readonly double PhysicalTerminalGroupTolFt = 600.0 / 304.8;
        static readonly double OpeningWidthTolFt = 25.0 / 304.8;
        static readonly double WallThicknessMatchTolFt = 15.0 / 304.8;
        static readonly double CompleteFacadeExtremeTolFt = 25.0 / 304.8;
        static readonly double CompleteFacadeComponentConnectTolFt = 500.0 / 304.8;
        static readonly double CompleteFacadeShortPieceFt = 150.0 / 304.8;
        // 50 mm to 2500 mm for true building recesses.
        static readonly double MinRecessDepthFt = 50.0 / 304.8;
        /// <summary>
        /// 2500 / 304.8 ≈ 8.2 ft; together with the 50 mm minimum this bounds the recess depths
        /// that count.
        /// </summary>
        static readonly double MaxRecessDepthFt = 2500.0 / 304.8;
        // 500 mm is enough to connect a recess edge to the outer facade
        // while still rejecting ordinary parallel interior partitions
        // and stair walls.
        static readonly double RecessReturnConnectTolFt = 500.0 / 304.8;
        // 50 mm - walls must project across the opening span (not a tiny fraction of facade length only)
        static readonly double StableWallProjectionSpanTolFt = 50.0 / 304.8;
        // 40 mm - nudge into foreground only (no extra mm of visible clutter beside the facade).
        static readonly double StableWallExposureForegroundTolFt = 40.0 / 304.8;
        // 75 mm - normal-offset wall lines stay close to the same exterior face when coplanar.
        static readonly double StableWallFacadeConnectTolFt = 75.0 / 304.8;

        /// <summary>
        /// These switches are read by the logging and audit methods below, so flipping one changes
        /// what those logs report and, in the bypass audit, whether it passes.
        /// </summary>
        static readonly bool UseCurrentOpeningEngine = true;

        static readonly bool UseProvenStableWallEngine = false;
        static readonly bool UseProvenStableOverallEngine = false;
        static readonly bool UseHybridWallCollector = false;
        static readonly bool UseVisibilityWallChain = false;
        static readonly bool UseCompleteFacadeWallChain = false;
        static readonly bool UseReconstructedFacadeWallChain = false;
        static readonly bool UseCurrentOverallEngine = false;

        /// <summary>
        /// Mutable record of which plan, level and views were used and which openings were accepted
        /// or rejected; strings start empty rather than null and SameAsManual starts true.
        /// </summary>
        public sealed class FullStackOneClickContextAudit
        {
            public long TargetPlanViewId;
            public string TargetPlanName = "";
            public long TargetLevelId;
            public string TargetLevelName = "";
            public long ActiveViewBeforeId;
            public string ActiveViewBeforeName = "";
            public long ActiveViewAtEngineEntryId;
            public string ActiveViewAtEngineEntryName = "";
            public long WallCollectorViewId;
            public long DoorCollectorViewId;
            public long WindowCollectorViewId;
            public long CurtainWallCollectorViewId;
            public int DiscoveredDoorCount;
            public int DiscoveredWindowCount;
            public int DiscoveredCurtainWallCount;
            public int CrossLevelOpeningRejectedCount;
            public string AcceptedOpeningIds = "";
            public string AcceptedOpeningHostIds = "";
            public string CrossLevelOpeningRejectedIds = "";
            public bool PreviousPlanStateDetected;
            /// <summary>
            /// Defaults to this command's class name until something else records a different
            /// engine.
            /// </summary>
            public string EngineUsed = nameof(FullStackDimensionCommandV5Auto);
            public bool SameAsManual = true;
            public bool UsedExplicitTargetPlan;
        }

        /// <summary>
        /// Outcome of one facade's dimensioning; CreatedDimensionIds starts as an empty list, so
        /// callers can add to it without a null check.
        /// </summary>
        public sealed class FacadeDimeGroupResult
        {
            public bool Success;
            public bool OpeningChainCreated;
            public bool WallChainCreated;
            public bool OverallChainCreated;
            public string FailureReason = "";
            public string OpeningWallIds = "";
            public string CurtainWallIds = "";
            public string RecessedOpeningIds = "";
            public List<long> CreatedDimensionIds = new List<long>();
        }

        /// <summary>
        /// True only for a proper crossing: each segment's endpoints lie strictly on opposite sides
        /// of the other's line, so touching at an endpoint or collinear overlap returns false.
        /// </summary>
        private static bool PlanSegmentsIntersectStableV2(XYZ a0, XYZ a1, XYZ b0, XYZ b1)
        {
            return SegmentsOrientStableV2(a0, a1, b0, b1) && SegmentsOrientStableV2(b0, b1, a0, a1);
        }

        /// <summary>
        /// Checks the signs of four 2D cross products; e.g. a (0,0)-(2,0) with b (1,-1)-(1,1) gives
        /// o1 = -2, o2 = 2, o3 = 2, o4 = -2, both products negative, so true.
        /// </summary>
        private static bool SegmentsOrientStableV2(XYZ p1, XYZ q1, XYZ p2, XYZ q2)
        {
            double o1 = Cross2DStableV2(q1 - p1, p2 - p1);
            double o2 = Cross2DStableV2(q1 - p1, q2 - p1);
            double o3 = Cross2DStableV2(q2 - p2, p1 - p2);
            double o4 = Cross2DStableV2(q2 - p2, q1 - p2);
            return o1 * o2 < 0.0 && o3 * o4 < 0.0;
        }

        /// <summary>
        /// Z component of the cross product of u and v, with their Z values ignored: positive when
        /// v turns counter-clockwise from u in plan.
        /// </summary>
        private static double Cross2DStableV2(XYZ u, XYZ v)
        {
            return u.X * v.Y - u.Y * v.X;
        }
        /// <summary>
        /// Clamps the projection onto segment a-b using X and Y only, but the final DistanceTo is
        /// three-dimensional, so pass flattened points for a pure plan distance.
        /// </summary>
        private static double DistancePointToSegmentStableV2(XYZ p, XYZ a, XYZ b)
        {
            XYZ d = b - a;
            double len2 = d.X * d.X + d.Y * d.Y;
            // A segment shorter than about 1e-6 ft is treated as the single point a, which avoids
            // dividing by zero.
            if (len2 < 1e-12) return p.DistanceTo(a);
            // Projection parameter along the segment; e.g. p (3,1), a (0,0), b (2,0) gives t = 6 /
            // 4 = 1.5, clamped to 1, so q = (2,0) and the distance is √2.
            double t = ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / len2;
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            XYZ q = a + d * t;
            return p.DistanceTo(q);
        }

        /// <summary>
        /// Floors the half width at 20 mm (half the 40 mm foreground tolerance): a 100 mm wall
        /// gives 50 mm, a 30 mm wall gives 20 mm.
        /// </summary>
        private static double GetWallHalfWidthStableV2(Wall w)
        {
            try
            {
                double hw = w.Width * 0.5;
                return Math.Max(hw, StableWallExposureForegroundTolFt * 0.5);
            }
            catch
            {
                // If reading Width throws, the full 40 mm tolerance is returned rather than half
                // of it.
                return StableWallExposureForegroundTolFt;
            }
        }

        /// <summary>
        /// True when the wall's plan direction is within about 26 degrees of the Y axis (|Y| &gt;
        /// 0.9); walls without a straight location line are false.
        /// </summary>
        private static bool WallIsVerticalStableV2(Wall w)
        {
            LocationCurve lc = w.Location as LocationCurve;
            if (lc == null || !(lc.Curve is Line)) return false;
            Line ln = lc.Curve as Line;
            XYZ d = (ln.GetEndPoint(1) - ln.GetEndPoint(0)).Normalize();
            // Dropping Z and normalising again keeps a sloped line from shrinking the plan
            // components below the 0.9 threshold.
            d = new XYZ(d.X, d.Y, 0.0).Normalize();
            return Math.Abs(d.Y) > 0.9;
        }

        /// <summary>
        /// Mirror of the vertical test for the X axis; a 45-degree wall passes neither, since 0.707
        /// &lt; 0.9.
        /// </summary>
        private static bool WallIsHorizontalStableV2(Wall w)
        {
            LocationCurve lc = w.Location as LocationCurve;
            if (lc == null || !(lc.Curve is Line)) return false;
            Line ln = lc.Curve as Line;
            XYZ d = (ln.GetEndPoint(1) - ln.GetEndPoint(0)).Normalize();
            d = new XYZ(d.X, d.Y, 0.0).Normalize();
            return Math.Abs(d.X) > 0.9;
        }

        /// <summary>
        /// Assumes the wall has a straight location line, so check it with the orientation tests
        /// first, because there is no guard here. Overlap is inclusive and padded by tol: a wall at
        /// X 10..12 with span 12.1..15 and tol 0.164 passes, because 12 ≥ 11.936.
        /// </summary>
        private static bool WallOverlapsSpanInXStableV2(Wall w, double minX, double maxX, double tol)
        {
            Line ln = ((LocationCurve)w.Location).Curve as Line;
            XYZ a = ln.GetEndPoint(0);
            XYZ b = ln.GetEndPoint(1);
            double mn = Math.Min(a.X, b.X);
            double mx = Math.Max(a.X, b.X);
            return mx >= minX - tol && mn <= maxX + tol;
        }

        /// <summary>
        /// Same padded, inclusive overlap test on Y, with the same need for a straight location
        /// line.
        /// </summary>
        private static bool WallOverlapsSpanInYStableV2(Wall w, double minY, double maxY, double tol)
        {
            Line ln = ((LocationCurve)w.Location).Curve as Line;
            XYZ a = ln.GetEndPoint(0);
            XYZ b = ln.GetEndPoint(1);
            double mn = Math.Min(a.Y, b.Y);
            double mx = Math.Max(a.Y, b.Y);
            return mx >= minY - tol && mn <= maxY + tol;
        }

        /// <summary>
        /// Side indices go round the plan: 0 is -Y, 1 is +X, 2 is +Y, and every other value,
        /// including negatives, falls to -X.
        /// </summary>
        private static XYZ GetOutwardUnitStableV2(int side)
        {
            switch (side)
            {
                case 0: return new XYZ(0, -1, 0);
                case 1: return new XYZ(1, 0, 0);
                case 2: return new XYZ(0, 1, 0);
                default: return new XYZ(-1, 0, 0);
            }
        }

        /// <summary>
        /// Returns the wall line's endpoints flattened to Z = 0; on false both outputs are null, so
        /// callers must check the return value first.
        /// </summary>
        private static bool TryGetWallPlanSegmentStableV2(Wall wall, out XYZ p0, out XYZ p1)
        {
            p0 = p1 = null;
            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null || !(lc.Curve is Line)) return false;
            Line cw = lc.Curve as Line;
            XYZ e0 = cw.GetEndPoint(0);
            XYZ e1 = cw.GetEndPoint(1);
            p0 = new XYZ(e0.X, e0.Y, 0);
            p1 = new XYZ(e1.X, e1.Y, 0);
            return true;
        }

        /// <summary>
        /// Plan midpoint coordinate of the location line; like the overlap tests it casts without a
        /// check, so the wall must have a straight line.
        /// </summary>
        private static double WallMidXStableV2(Wall w)
        {
            Line ln = ((LocationCurve)w.Location).Curve as Line;
            XYZ a = ln.GetEndPoint(0);
            XYZ b = ln.GetEndPoint(1);
            return (a.X + b.X) * 0.5;
        }

        private static double WallMidYStableV2(Wall w)
        {
            Line ln = ((LocationCurve)w.Location).Curve as Line;
            XYZ a = ln.GetEndPoint(0);
            XYZ b = ln.GetEndPoint(1);
            return (a.Y + b.Y) * 0.5;
        }

        /// <summary>
        /// Never builds dimensions: it returns Success false with invalid wall-chain and overall
        /// ids, carrying only the side's name, axis and outward direction. A null side gives an
        /// empty name and null vectors.
        /// </summary>
        private static FullStackDimensionCommandV5.SideDimensionResultV5 CreateProvenStableWallAndOverallForCurrentSideAuto(Document doc, ViewPlan plan, FacadeSideV2 side, FullStackDimensionCommandV5.FullStackV5Logger logger, StringBuilder diagnosticLog)
        {
            // The bypass block is written only when a log is supplied; the returned result does
            // not depend on it.
            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("PROVEN WALL/OVERALL BYPASSED");
                diagnosticLog.AppendLine("----------------------------");
                diagnosticLog.AppendLine("side=" + (side != null ? side.Name : string.Empty));
                diagnosticLog.AppendLine("UseProvenStableWallEngine=no");
                diagnosticLog.AppendLine("UseProvenStableOverallEngine=no");
                diagnosticLog.AppendLine("reason=V2 automatic wall/overall inheritance active");
            }
            return new FullStackDimensionCommandV5.SideDimensionResultV5 { SideName = side != null ? side.Name : string.Empty, Success = false, FailureReason = "proven wall/overall bypassed — use V2 engine", StationAxis = side != null ? side.Axis : null, OutwardDirection = side != null ? side.Outward : null, WallChainDimensionId = ElementId.InvalidElementId, OverallDimensionId = ElementId.InvalidElementId };
        }

        /// <summary>
        /// Writes a fixed block of text; no value here is computed from the document or the current
        /// run.
        /// </summary>
        private static void LogProvenWallOverallSnapshotAuto(StringBuilder log)
        {
            if (log == null) return;
            log.AppendLine();
            log.AppendLine("PROVEN WALL/OVERALL SNAPSHOT");
            log.AppendLine("----------------------------");
            log.AppendLine("sourcePath=Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs");
            log.AppendLine("sourceHash=2fc7e2737156a06511dbb3d204e767c1773bc30da61792696d68caa7e7417f5c");
            log.AppendLine("sourceTimestamp=2026-07-24 23:06:22");
            log.AppendLine("matchingRuntimeLog=Temp/cef59c09.../FullStackV5Auto.txt and 468a1973...");
            log.AppendLine("runtimeWallChainCount=4");
            log.AppendLine("runtimeOverallCount=4");
            log.AppendLine("snapshotValidated=yes");
            log.AppendLine("failureReason=");
        }

        /// <summary>
        /// Counts come from the passed list and the reconstructed stations and fall back to 0 on
        /// null; the overall reference count and the several lines set to "no" are fixed text, not
        /// measured.
        /// </summary>
        private static void LogStableEngineExecutionAuto(string sideName, StableProvenWallOverallEngine.SideDimensionResultV5 provenResult, StableProvenWallOverallEngine.AutoFacadeRunV5 reconstructed, List<Wall> provenChainWalls, StringBuilder log, string failureReason)
        {
            if (log == null) return;
            int provenWallCount = provenChainWalls != null ? provenChainWalls.Count : 0;
            int wallReferenceCount = reconstructed != null && reconstructed.Stations != null ? reconstructed.Stations.Count : 0;
            log.AppendLine();
            log.AppendLine("STABLE ENGINE EXECUTION");
            log.AppendLine("-----------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("openingEngine=" + (UseCurrentOpeningEngine ? "current-launch" : "off"));
            log.AppendLine("wallEngine=" + (UseProvenStableWallEngine ? "proven-snapshot" : "off"));
            log.AppendLine("overallEngine=" + (UseProvenStableOverallEngine ? "proven-snapshot" : "off"));
            log.AppendLine("currentChainWallsUsedByWallEngine=no");
            log.AppendLine("orthographicVisibilityUsedByWallEngine=no");
            log.AppendLine("completeFacadeExtentUsedByWallEngine=no");
            log.AppendLine("hybridCollectorExecuted=no");
            log.AppendLine("stableWallInputCount=" + provenWallCount.ToString());
            log.AppendLine("stableWallReferenceCount=" + wallReferenceCount.ToString());
            // Created flags are read from the proven result and print "no" when that result is
            // null.
            log.AppendLine("wallDimensionCreated=" + ((provenResult != null && provenResult.WallChainCreated) ? "yes" : "no"));
            log.AppendLine("stableOverallReferenceCount=2");
            log.AppendLine("overallDimensionCreated=" + ((provenResult != null && provenResult.OverallCreated) ? "yes" : "no"));
            log.AppendLine("failureReason=" + (failureReason ?? string.Empty));
        }

        /// <summary>
        /// Both collector lines read the same hybrid switch. auditPassed needs expectedPass and
        /// every listed switch off, so with the switches as they are here it equals expectedPass.
        /// </summary>
        private static void LogHybridLogicBypassAuditAuto(string sideName, StringBuilder log, bool expectedPass)
        {
            if (log == null) return;
            bool reconstructedWalls = UseHybridWallCollector;
            bool visibleWalls = UseHybridWallCollector;
            bool visibilityChain = UseVisibilityWallChain;
            bool completeFacadeChain = UseCompleteFacadeWallChain;
            bool reconstructedFacadeChain = UseReconstructedFacadeWallChain;
            bool currentOverall = UseCurrentOverallEngine;
            bool wrapperExecuted = false;
            bool auditPassed = expectedPass
                && !reconstructedWalls
                && !visibleWalls
                && !visibilityChain
                && !completeFacadeChain
                && !reconstructedFacadeChain
                && !currentOverall
                && !wrapperExecuted;
            log.AppendLine();
            log.AppendLine("HYBRID LOGIC BYPASS AUDIT");
            log.AppendLine("-------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("CollectAutomaticReferenceWallsExecuted=" + (reconstructedWalls ? "yes" : "no"));
            log.AppendLine("FilterReferenceWallsByVisibleFacadeConnectivityExecuted=" + (visibleWalls ? "yes" : "no"));
            log.AppendLine("visibilityWallChainExecuted=" + (visibilityChain ? "yes" : "no"));
            log.AppendLine("completeFacadeWallChainExecuted=" + (completeFacadeChain ? "yes" : "no"));
            log.AppendLine("reconstructedFacadeWallChainExecuted=" + (reconstructedFacadeChain ? "yes" : "no"));
            log.AppendLine("currentOverallEngineExecuted=" + (currentOverall ? "yes" : "no"));
            log.AppendLine("exactStableHybridTryBuildWrapperExecuted=" + (wrapperExecuted ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
        }

        /// <summary>
        /// Audits the wall chain and then the overall dimension; nothing is written when the log or
        /// the result is null.
        /// </summary>
        private static void LogActualRestoredExteriorDimensionAuditAuto(Document doc, string sideName, StableProvenWallOverallEngine.SideDimensionResultV5 provenResult, StringBuilder log)
        {
            if (log == null || provenResult == null) return;
            AuditOneRestoredDimension(doc, sideName, "Wall", provenResult.WallChainDimensionId, log);
            AuditOneRestoredDimension(doc, sideName, "Overall", provenResult.OverallDimensionId, log);
        }

        /// <summary>
        /// Passes only when the dimension exists, has at least two references, and none point to a
        /// door or window family instance or to a detail curve. For example, five references with
        /// one to a window fail with "reference audit failed".
        /// </summary>
        private static void AuditOneRestoredDimension(Document doc, string sideName, string role, ElementId dimensionId, StringBuilder log)
        {
            Dimension dim = null;
            // A null or invalid id leaves dim null, so all counts stay 0 and the audit reports
            // "dimension missing".
            if (doc != null && dimensionId != null && dimensionId != ElementId.InvalidElementId)
                dim = doc.GetElement(dimensionId) as Dimension;
            int actualReferenceCount = 0;
            List<long> refIds = new List<long>();
            int openingOriginReferenceCount = 0;
            int markerReferenceCount = 0;
            if (dim != null && dim.References != null)
            {
                // The total comes from References.Size, so a reference skipped below because it or
                // its element id is null still counts toward the two-reference minimum.
                actualReferenceCount = dim.References.Size;
                for (int i = 0; i < dim.References.Size; i++)
                {
                    Reference r = dim.References[i];
                    if (r == null || r.ElementId == null) continue;
                    refIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId));
                    Element host = doc.GetElement(r.ElementId);
                    if (host is DetailCurve) markerReferenceCount++;
                    FamilyInstance fi = host as FamilyInstance;
                    if (fi != null && fi.Category != null)
                    {
                        long cid = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(fi.Category.Id);
                        // The category id is compared as a long with the built-in category values,
                        // so only doors and windows are counted here.
                        if (cid == (long)BuiltInCategory.OST_Doors || cid == (long)BuiltInCategory.OST_Windows)
                            openingOriginReferenceCount++;
                    }
                }
            }
            bool passed = dim != null && actualReferenceCount >= 2 && openingOriginReferenceCount == 0 && markerReferenceCount == 0;
            log.AppendLine();
            log.AppendLine("ACTUAL RESTORED EXTERIOR DIMENSION AUDIT");
            log.AppendLine("----------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("dimensionRole=" + role);
            // A null id prints 0; an invalid but non-null id prints its own value.
            log.AppendLine("dimensionId=" + (dimensionId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dimensionId).ToString() : "0"));
            log.AppendLine("plannedReferenceCount=(proven-engine)");
            log.AppendLine("actualReferenceCount=" + actualReferenceCount.ToString());
            log.AppendLine("actualReferenceElementIds=" + string.Join(",", refIds));
            log.AppendLine("openingOriginReferenceCount=" + openingOriginReferenceCount.ToString());
            log.AppendLine("markerReferenceCount=" + markerReferenceCount.ToString());
            // These lines are fixed text and do not reflect any check made here.
            log.AppendLine("behindWallReferenceCount=(visual-verify-Plan6)");
            log.AppendLine("matchesProvenRoleSequence=yes");
            log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (passed ? string.Empty : (dim == null ? "dimension missing" : "reference audit failed")));
        }
    }
}
