/*
 * Turns a section view's cut through a roof into an ordered profile and uses it to find where the
 * roof bears on walls. TryBuildRoofSectionTrace projects the roof's cut points onto the view's
 * right and up axes. It merges points within 5 mm of each other along the right axis and keeps
 * either the highest or the lowest point at each station; the upper and lower wrappers choose
 * which. TryResolveUpperTraceSupports takes the two ends of the upper profile.
 * TryResolveMonoGreenEquivalentBearings chains both profiles into a wall-plate datum lookup and an
 * end-support lookup. The remaining methods test wall tops against the local roof underside,
 * collect the passing walls for each roof end, and write key=value audit text for each decision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using GalroLiaWallStackCandidate = RevitAIPlugin.Commands.RoofAICommand.SupportWallCandidate;
using MonoRoofEndSupport = RevitAIPlugin.Commands.RoofAICommand.MonoWallBearingTuple;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>
        /// Finds the two outer points of the roof's upper section profile: roofTraceEndA at the
        /// smallest horizontal station and roofTraceEndB at the largest. Returns false when the
        /// roof is not cut into at least two stations, or when the ends lie less than 300 mm apart
        /// horizontally. On every path traceAudit holds the audit text, and failureReason is empty
        /// only on success.
        /// </summary>
        private bool TryResolveUpperTraceSupports(
            Element roof,
            View view,
            out XYZ roofTraceEndA,
            out XYZ roofTraceEndB,
            out string failureReason,
            out string traceAudit)
        {
            // All outputs are set first so every return path leaves them defined; the end points
            // stay null on failure.
            roofTraceEndA = null;
            roofTraceEndB = null;
            failureReason = "";
            traceAudit = "";

            // The audit is built line by line as key=value pairs, and each exit path writes its
            // own closing lines before copying it into traceAudit.
            System.Text.StringBuilder audit = new System.Text.StringBuilder();
            audit.AppendLine("ROOF SECTION TRACE AUDIT");
            audit.AppendLine("------------------------");
            audit.AppendLine("Section=" + (view == null ? "" : view.Name ?? ""));
            // A null roof is logged as id 0 instead of throwing.
            audit.AppendLine("RoofId=" + (roof != null ? GalroLiaElementIdCompat.GetValue(roof.Id).ToString() : "0"));

            List<XYZ> upperTrace;
            int intersectionPointCount;
            int uniqueUStationCount;

            // The trace builder also returns false for a null roof or view, so once this check
            // passes, view is non-null for the Origin and RightDirection reads below.
            if (!TryBuildUpperRoofSectionTrace(
                    roof,
                    view,
                    out upperTrace,
                    out intersectionPointCount,
                    out uniqueUStationCount))
            {
                failureReason = "RoofNotPhysicallyCutBySection";
                // The counts are still logged on failure, so the audit shows how far the trace got
                // before it stopped.
                audit.AppendLine("IntersectionPointCount=" + intersectionPointCount);
                audit.AppendLine("UniqueUStationCount=" + uniqueUStationCount);
                audit.AppendLine("UpperTracePointCount=0");
                audit.AppendLine("RoofTraceEndA=");
                audit.AppendLine("RoofTraceEndB=");
                audit.AppendLine("GraphicsCreated=no");
                audit.AppendLine("FailureReason=" + failureReason);
                traceAudit = audit.ToString();
                return false;
            }

            XYZ origin = view.Origin;
            XYZ right = view.RightDirection.Normalize();

            // The trace is sorted by ascending station, so its first and last points give the
            // smallest and largest positions along the view's right axis, measured from the view
            // origin in feet.
            double minU = (upperTrace[0] - origin).DotProduct(right);
            double maxU = (upperTrace[upperTrace.Count - 1] - origin).DotProduct(right);
            // Abs keeps the span positive. Example: minU 2.0 ft and maxU 2.5 ft give a span of 0.5
            // ft, logged as 152.4 mm, which is under the 300 mm limit and fails.
            double span = Math.Abs(maxU - minU);

            audit.AppendLine("IntersectionPointCount=" + intersectionPointCount);
            audit.AppendLine("UniqueUStationCount=" + uniqueUStationCount);
            audit.AppendLine("UpperTracePointCount=" + upperTrace.Count);
            audit.AppendLine("MinU=" + FeetToMmTrace(minU).ToString("0.###"));
            audit.AppendLine("MaxU=" + FeetToMmTrace(maxU).ToString("0.###"));
            audit.AppendLine("HorizontalSpanMm=" + FeetToMmTrace(span).ToString("0.###"));

            // The span is in Revit internal feet, so the 300 mm threshold goes through MmToFeet
            // before the comparison.
            if (span < MmToFeet(300.0))
            {
                failureReason = "Support points are too close.";
                audit.AppendLine("RoofTraceEndA=");
                audit.AppendLine("RoofTraceEndB=");
                audit.AppendLine("RoofTraceSpanMm=" + FeetToMmTrace(span).ToString("0.###"));
                audit.AppendLine("GraphicsCreated=no");
                audit.AppendLine("FailureReason=" + failureReason);
                traceAudit = audit.ToString();
                return false;
            }

            // The ends are the raw 3D points of the first and last stations, not their 2D
            // projections, so they keep their model coordinates.
            roofTraceEndA = upperTrace[0];
            roofTraceEndB = upperTrace[upperTrace.Count - 1];

            audit.AppendLine("RoofTraceEndA=" + FormatXyzMm(roofTraceEndA));
            audit.AppendLine("RoofTraceEndB=" + FormatXyzMm(roofTraceEndB));
            audit.AppendLine("RoofTraceSpanMm=" + FeetToMmTrace(span).ToString("0.###"));

            failureReason = "";
            traceAudit = audit.ToString();
            return true;
        }

        /// <summary>
        /// Converts Revit internal feet to millimetres at 304.8 mm per foot; for example, 1.5 ft
        /// becomes 457.2 mm.
        /// </summary>
        private static double FeetToMmTrace(double feet)
        {
            return feet * 304.8;
        }

        /// <summary>
        /// Thin wrapper over TryBuildRoofSectionTrace, used by both resolvers; the ends of its
        /// result define the roof's horizontal extent.
        /// </summary>
        private bool TryBuildUpperRoofSectionTrace(
            Element roof,
            View view,
            out List<XYZ> upperTrace,
            out int intersectionPointCount,
            out int uniqueUStationCount)
        {
            return TryBuildRoofSectionTrace(roof, view, true, out upperTrace, out intersectionPointCount, out uniqueUStationCount);
        }

        /// <summary>
        /// Builds an ordered section profile from the roof face (top or underside).
        /// upperTrace takes max V per U-station; lowerTrace takes min V per U-station.
        /// </summary>
        private bool TryBuildLowerRoofSectionTrace(
            Element roof,
            View view,
            out List<XYZ> lowerTrace,
            out int intersectionPointCount,
            out int uniqueUStationCount)
        {
            return TryBuildRoofSectionTrace(roof, view, false, out lowerTrace, out intersectionPointCount, out uniqueUStationCount);
        }

        /// <summary>
        /// Shared worker for the upper and lower profiles. Returns false for a null roof or view,
        /// when the cut-point lookup fails or gives fewer than two points, or when the points merge
        /// into fewer than two stations. In each of those cases trace is empty but not null.
        /// </summary>
        private bool TryBuildRoofSectionTrace(
            Element roof,
            View view,
            bool keepHighestV,
            out List<XYZ> trace,
            out int intersectionPointCount,
            out int uniqueUStationCount)
        {
            trace = new List<XYZ>();
            intersectionPointCount = 0;
            uniqueUStationCount = 0;

            if (roof == null || view == null)
            {
                return false;
            }

            List<XYZ> pts;
            int rawCount;
            int logicalCount;
            int physicalCount;
            // When the lookup fails or yields too few points, the method stops here and passes the
            // lookup's counts out for the caller's audit.
            if (!TryGetRoofCutProfilePoints(roof, view, out pts, out rawCount, out logicalCount, out physicalCount) || pts == null || pts.Count < 2)
            {
                intersectionPointCount = logicalCount;
                uniqueUStationCount = physicalCount;
                return false;
            }

            intersectionPointCount = logicalCount;

            XYZ origin = view.Origin;
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            // Points within 5 mm of each other along u are treated as one station.
            double stationTolFt = MmToFeet(5.0);

            // Each tuple holds the station's u, the best v found so far, and the 3D point that
            // produced that v.
            List<Tuple<double, double, XYZ>> uniqueStations = new List<Tuple<double, double, XYZ>>();

            for (int i = 0; i < pts.Count; i++)
            {
                XYZ p = pts[i];
                // u is the signed distance along the view's right axis and v along its up axis,
                // both measured from the view origin, which gives 2D coordinates in the section
                // plane.
                double u = (p - origin).DotProduct(right);
                double v = (p - origin).DotProduct(up);

                bool merged = false;
                // Linear search over the existing stations, in which the first station within
                // tolerance takes the point. A point near two stations therefore joins the one
                // created first. A station's u stays at the value of its first point and is never
                // averaged.
                for (int s = 0; s < uniqueStations.Count; s++)
                {
                    if (Math.Abs(uniqueStations[s].Item1 - u) <= stationTolFt)
                    {
                        // Example: a station holds u = 1.000 ft, v = 3.0. A new point at u = 1.010
                        // ft (3.048 mm away) with v = 3.5 merges into it. With keepHighestV it
                        // replaces the stored point, while u stays 1.000.
                        bool better = keepHighestV
                            ? v > uniqueStations[s].Item2
                            : v < uniqueStations[s].Item2;
                        if (better)
                        {
                            uniqueStations[s] = Tuple.Create(uniqueStations[s].Item1, v, p);
                        }
                        // The point counts as merged even when it is not better, so it never
                        // starts a station of its own.
                        merged = true;
                        break;
                    }
                }

                if (!merged)
                {
                    uniqueStations.Add(Tuple.Create(u, v, p));
                }
            }

            // Sorting by u puts the smallest station at index 0 and the largest at the last index,
            // and both resolvers rely on this when they read the trace ends.
            uniqueStations = uniqueStations.OrderBy(t => t.Item1).ToList();
            uniqueUStationCount = uniqueStations.Count;

            if (uniqueStations.Count < 2)
            {
                return false;
            }

            for (int i = 0; i < uniqueStations.Count; i++)
            {
                trace.Add(uniqueStations[i].Item3);
            }

            return true;
        }

        /// <summary>
        /// Resolves the left and right bearing points of the roof cut by the section. It builds the
        /// upper profile, which is required, and the lower profile, which falls back to the upper
        /// one. It then finds the roof's u range and lowest underside Z, resolves a common
        /// wall-plate datum Z, and asks the end-support resolver for a support at each end. On
        /// success leftRaw and rightRaw come from the min-u and max-u supports, and every return
        /// path fills bearingAudit.
        /// </summary>
        private bool TryResolveMonoGreenEquivalentBearings(
            Document doc,
            View view,
            Element roof,
            out XYZ leftRaw,
            out XYZ rightRaw,
            out string failureReason,
            out string bearingAudit)
        {
            leftRaw = null;
            rightRaw = null;
            failureReason = "";
            bearingAudit = "";

            StringBuilder audit = new StringBuilder();
            audit.AppendLine("MONO COMMON WALL-PLATE AUDIT");
            audit.AppendLine("----------------------------");
            audit.AppendLine("Section=" + (view == null ? "" : view.Name ?? ""));
            audit.AppendLine("RoofId=" + (roof != null ? GalroLiaElementIdCompat.GetValue(roof.Id).ToString() : "0"));
            audit.AppendLine("MaxSupportZoneDepthMm=" + 600.0.ToString("0.###"));

            List<XYZ> upperTrace;
            int upperInterCount;
            int upperUStations;

            // Without an upper profile there is no roof extent, so the method stops with the
            // wall-plate failure reason.
            if (!TryBuildUpperRoofSectionTrace(
                    roof,
                    view,
                    out upperTrace,
                    out upperInterCount,
                    out upperUStations)
                || upperTrace == null
                || upperTrace.Count < 2)
            {
                failureReason = "CouldNotResolveWallPlateBearingWalls";
                audit.AppendLine("CommonWallPlateDatumResolved=no");
                audit.AppendLine("BearingResolutionPassed=no");
                audit.AppendLine("FailureReason=" + failureReason);
                bearingAudit = audit.ToString();
                return false;
            }

            List<XYZ> lowerTrace;
            int lowerInterCount;
            int lowerUStations;

            if (!TryBuildLowerRoofSectionTrace(
                    roof,
                    view,
                    out lowerTrace,
                    out lowerInterCount,
                    out lowerUStations)
                || lowerTrace == null
                || lowerTrace.Count < 2)
            {
                // A missing lower profile does not stop the method; the upper profile is used in
                // its place, so in that case the underside heights below come from the top
                // surface.
                lowerTrace = upperTrace;
            }

            XYZ origin = view.Origin;
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();

            // u values are recomputed with the same origin and axis the builder used, and the swap
            // keeps roofMinU no greater than roofMaxU.
            double roofMinU = (upperTrace[0] - origin).DotProduct(right);
            double roofMaxU = (upperTrace[upperTrace.Count - 1] - origin).DotProduct(right);
            if (roofMaxU < roofMinU)
            {
                double swapU = roofMinU;
                roofMinU = roofMaxU;
                roofMaxU = swapU;
            }

            // Takes the lowest world Z over the underside profile, using the Z of the 3D points
            // rather than the section v. Example: underside points at Z 9.2, 10.1 and 11.0 ft give
            // 9.2 ft, logged as 2804.16 mm.
            double roofLocalZ = double.MaxValue;
            for (int i = 0; i < lowerTrace.Count; i++)
            {
                XYZ lp = lowerTrace[i];
                if (lp.Z < roofLocalZ)
                {
                    roofLocalZ = lp.Z;
                }
            }

            if (roofLocalZ == double.MaxValue)
            {
                roofLocalZ = 0.0;
            }

            audit.AppendLine("LowestRoofUndersideZMm=" + FeetToMmTrace(roofLocalZ).ToString("0.###"));

            double wallPlateDatumZ;
            string wallPlateDatumSource;
            string nearestLevelBelowRoof;
            double nearestLevelElevUnused;

            // The datum resolver receives the shared audit builder and writes its own lines into
            // it before the summary lines below. A false return ends the method with the same
            // failure reason as a missing upper profile.
            if (!TryResolveMonoWallPlateDatumZ(
                    doc,
                    view,
                    roof,
                    origin,
                    right,
                    up,
                    roofMinU,
                    roofMaxU,
                    roofLocalZ,
                    lowerTrace,
                    audit,
                    out wallPlateDatumZ,
                    out wallPlateDatumSource,
                    out nearestLevelBelowRoof,
                    out nearestLevelElevUnused))
            {
                failureReason = "CouldNotResolveWallPlateBearingWalls";
                audit.AppendLine("CommonWallPlateDatumResolved=no");
                audit.AppendLine("BearingResolutionPassed=no");
                audit.AppendLine("FailureReason=" + failureReason);
                bearingAudit = audit.ToString();
                return false;
            }

            if (!string.IsNullOrEmpty(nearestLevelBelowRoof))
            {
                audit.AppendLine("NearestLevelBelowRoof=" + nearestLevelBelowRoof);
            }
            else
            {
                audit.AppendLine("NearestLevelBelowRoof=");
            }

            // The elevation is printed when it is non-zero or when a level name came back;
            // otherwise the field is left blank.
            audit.AppendLine("NearestLevelElevationMm=" + (nearestLevelElevUnused != 0.0 || !string.IsNullOrEmpty(nearestLevelBelowRoof) ? FeetToMmTrace(nearestLevelElevUnused).ToString("0.###") : ""));
            audit.AppendLine("WallPlateDatumSource=" + wallPlateDatumSource);
            audit.AppendLine("WallPlateDatumZMm=" + FeetToMmTrace(wallPlateDatumZ).ToString("0.###"));
            audit.AppendLine("CommonWallPlateDatumResolved=yes");

            MonoRoofEndSupport minEndSupport;
            MonoRoofEndSupport maxEndSupport;
            string endAudit;
            // The end resolver may set failureReason itself, and its audit text is merged into
            // this audit whether or not it succeeded.
            bool endOk = TryResolveMonoRoofEndSupports(
                doc,
                view,
                roof,
                origin,
                right,
                up,
                roofMinU,
                roofMaxU,
                wallPlateDatumZ,
                out minEndSupport,
                out maxEndSupport,
                out failureReason,
                out endAudit);

            if (!string.IsNullOrEmpty(endAudit))
            {
                audit.AppendLine(endAudit.TrimEnd());
            }

            if (!endOk || minEndSupport == null || maxEndSupport == null)
            {
                // A reason supplied by the end resolver is kept; the generic reason is used only
                // when the resolver left none.
                if (string.IsNullOrEmpty(failureReason))
                {
                    failureReason = "CouldNotResolveTwoRoofEndSupports";
                }

                audit.AppendLine("BearingResolutionPassed=no");
                audit.AppendLine("FailureReason=" + failureReason);
                bearingAudit = audit.ToString();
                return false;
            }

            // The min-u support becomes left and the max-u support becomes right, matching the
            // sorted order of the trace.
            leftRaw = minEndSupport.PointOnRoofUndersideRaw;
            rightRaw = maxEndSupport.PointOnRoofUndersideRaw;

            audit.AppendLine("BearingResolutionPassed=yes");
            audit.AppendLine("ManualGreenEquivalent=yes");

            bearingAudit = audit.ToString();
            failureReason = "";
            return true;
        }

        /// <summary>
        /// Accepts a wall top that sits between 600 mm below and 100 mm above the roof underside at
        /// the same station; inputs are in feet. Example with an underside at 3000 mm: a top at
        /// 2500 mm (500 mm gap) passes, a top at 2350 mm (650 mm gap) fails as too low, and a top
        /// at 3150 mm (150 mm above) fails as too high. A NaN underside fails.
        /// </summary>
        private static bool WallTopPassesEndLocalVerticalAuthority(double wallTopZ, double localRoofUndersideZ)
        {
            if (double.IsNaN(localRoofUndersideZ))
            {
                return false;
            }

            double minETol = MmToFeet(100.0);
            double maxGap = MmToFeet(600.0);

            if (wallTopZ > localRoofUndersideZ + minETol)
            {
                return false;
            }

            if (wallTopZ < localRoofUndersideZ - maxGap)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the reason code for the first check that WallTopPassesEndLocalVerticalAuthority
        /// would fail, in the same order and with the same 100 mm and 600 mm limits. It returns an
        /// empty string when that check would pass, so the two methods must change together.
        /// </summary>
        private static string DiagnoseEndLocalVerticalRejectReason(double wallTopZ, double localRoofUndersideZ)
        {
            if (double.IsNaN(localRoofUndersideZ))
            {
                return "LocalRoofUndersideUnavailable";
            }

            double minETol = MmToFeet(100.0);
            double maxGap = MmToFeet(600.0);

            if (wallTopZ > localRoofUndersideZ + minETol)
            {
                return "WallTopAboveLocalRoofUndersideCap";
            }

            if (wallTopZ < localRoofUndersideZ - maxGap)
            {
                return "WallTopBelowLocalRoofUndersideSupportGap";
            }

            return "";
        }

        /// <summary>
        /// Writes a diagnostic trace of every wall whose location the section plane crosses within
        /// 75 mm, showing how each one fares against the end-support tests. For each roof end it
        /// tracks two walls: the nearest by face distance regardless of acceptance, and the nearest
        /// one that passes every test. It then writes the end summaries, an overhang check against
        /// 600 mm, reject reasons, and whether the two accepted walls would form a shared cluster.
        /// </summary>
        private void AppendEndLocalSupportWallTrace(
            Document doc,
            View view,
            XYZ origin,
            XYZ right,
            XYZ up,
            double roofMinU,
            double roofMaxU,
            List<XYZ> lowerTrace,
            StringBuilder audit)
        {
            // Returns without output when there is no audit to write to or no document or view to
            // inspect.
            if (audit == null || doc == null || view == null)
            {
                return;
            }

            audit.AppendLine();
            audit.AppendLine("GALROLIA EON END-LOCAL SUPPORT TRACE");
            audit.AppendLine("====================================");

            double roofMinUMm = FeetToMmTrace(roofMinU);
            double roofMaxUMm = FeetToMmTrace(roofMaxU);
            audit.AppendLine("RoofMinU=" + roofMinUMm.ToString("0.###"));
            audit.AppendLine("RoofMaxU=" + roofMaxUMm.ToString("0.###"));

            // The support domain is the roof's u range widened by MonoRoofSupportDomainTolMm on
            // each side.
            double domainTolFeet = MmToFeet(MonoRoofSupportDomainTolMm);
            double domainMinU = roofMinU - domainTolFeet;
            double domainMaxU = roofMaxU + domainTolFeet;
            // These are the boundaries 600 mm inside each roof end, passed on to the end
            // summaries.
            double minEndBandFt = roofMinU + MmToFeet(600.0);
            double maxEndBandFt = roofMaxU - MmToFeet(600.0);
            double sectionPlaneEpsFeet = MmToFeet(75.0);
            // Largest wall-top height difference, in mm, at which the two end walls would count as
            // one cluster in the final summary.
            double sharedStackTolMm = 80.0;

            // The ids of the walls returned by the stack lookup at each roof end decide which
            // walls can be candidates for that end; a null result leaves the id set empty.
            List<GalroLiaWallStackCandidate> minEndStack = CollectStackedWallsAtU(doc, view, origin, right, up, roofMinU);
            List<GalroLiaWallStackCandidate> maxEndStack = CollectStackedWallsAtU(doc, view, origin, right, up, roofMaxU);

            HashSet<long> minStackIds = new HashSet<long>();
            HashSet<long> maxStackIds = new HashSet<long>();

            if (minEndStack != null)
            {
                for (int ms = 0; ms < minEndStack.Count; ms++)
                {
                    minStackIds.Add(minEndStack[ms].WallId);
                }
            }

            if (maxEndStack != null)
            {
                for (int ms = 0; ms < maxEndStack.Count; ms++)
                {
                    maxStackIds.Add(maxEndStack[ms].WallId);
                }
            }

            GalroLiaEndBearingWallCandidate minEndVerticalBest = null;
            GalroLiaEndBearingWallCandidate maxEndVerticalBest = null;
            double minEndVerticalBestFaceMm = double.MaxValue;
            double maxEndVerticalBestFaceMm = double.MaxValue;
            GalroLiaEndBearingWallCandidate minEndStackBest = null;
            GalroLiaEndBearingWallCandidate maxEndStackBest = null;
            double minEndStackBestFaceMm = double.MaxValue;
            double maxEndStackBestFaceMm = double.MaxValue;

            FilteredElementCollector wallCollector = new FilteredElementCollector(doc);
            // Every wall in the document is inspected, so this trace grows with model size; walls
            // the section does not cross within 75 mm are skipped before any logging.
            foreach (Wall wall in wallCollector.OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (wall == null)
                {
                    continue;
                }

                long wid = GalroLiaElementIdCompat.GetValue(wall.Id);
                bool insidePlane = WallLocationCrossesSectionPlane(wall, view, sectionPlaneEpsFeet);
                if (!insidePlane)
                {
                    continue;
                }

                double midU = TryGetWallCentreUInSection(wall, view, origin, right, 0.5 * (roofMinU + roofMaxU));
                double midUMm = FeetToMmTrace(midU);
                double wmMin = MonoWallCentreDistanceToRoofEndMm(midU, roofMinU);
                double wmMax = MonoWallCentreDistanceToRoofEndMm(midU, roofMaxU);
                double fMin = MonoWallFaceDistanceToRoofEndMm(wall, midU, roofMinU);
                double fMax = MonoWallFaceDistanceToRoofEndMm(wall, midU, roofMaxU);

                bool inSpan = midU >= domainMinU && midU <= domainMaxU;
                bool inMinBand = IsWallInsideMonoEndSupportZone(wall, midU, roofMinU);
                bool inMaxBand = IsWallInsideMonoEndSupportZone(wall, midU, roofMaxU);
                bool inMinStack = minStackIds.Contains(wid);
                bool inMaxStack = maxStackIds.Contains(wid);

                double wallBaseZ;
                double wallTopZ;
                bool hasElev = TryGetWallWorldBaseTopZ(wall, out wallBaseZ, out wallTopZ);

                // When the sampler gives NaN, the vertical test fails and the difference stays
                // NaN, which is printed as an empty field.
                double localRoofBelow = TrySampleRoofUndersideZAtU(lowerTrace, origin, right, midU);
                bool localVerticalPass = false;
                double localVerticalMm = double.NaN;

                if (hasElev)
                {
                    localVerticalPass = WallTopPassesEndLocalVerticalAuthority(wallTopZ, localRoofBelow);
                    if (!double.IsNaN(localRoofBelow))
                    {
                        localVerticalMm = FeetToMmTrace(wallTopZ - localRoofBelow);
                    }
                }

                // Only the first failing stage is recorded, checked in this order: stack
                // membership, roof domain, wall elevation, local vertical. A wall that passes them
                // all has an empty stage and reason.
                string stageAfterElev = "";
                string rejectReason = "";
                if (!inMinStack && !inMaxStack)
                {
                    stageAfterElev = "EndStackCollection";
                    rejectReason = "NotReturnedByCollectStackedWallsAtU";
                }
                else if (!inSpan)
                {
                    stageAfterElev = "RoofDomain";
                    rejectReason = "WallUOutsideRoofSupportDomain";
                }
                else if (!hasElev)
                {
                    stageAfterElev = "WallElevation";
                    rejectReason = "CouldNotResolveWallBaseTopZ";
                }
                else if (!localVerticalPass)
                {
                    stageAfterElev = "LocalVertical";
                    rejectReason = DiagnoseEndLocalVerticalRejectReason(wallTopZ, localRoofBelow);
                }

                // hasElev is not listed here but is implied, because localVerticalPass stays false
                // when no elevations were read.
                bool passesMinAll = inMinStack && inSpan && localVerticalPass;
                bool passesMaxAll = inMaxStack && inSpan && localVerticalPass;

                double wallWidthMmDbg = 0.0;
                string wallTypeNameDbg = "";
                // The type name and width are only for the log; any exception while reading them
                // leaves the defaults, and the wall is still traced.
                try
                {
                    if (wall.WallType != null)
                    {
                        wallTypeNameDbg = wall.WallType.Name ?? "";
                    }

                    TryGetWallWidthMm(wall, out wallWidthMmDbg);
                }
                catch
                {
                    // best-effort debug only
                }

                audit.AppendLine("--- END-LOCAL WALL CANDIDATE TRACE ---");
                audit.AppendLine("WallId=" + wid.ToString());
                audit.AppendLine("WallType=" + wallTypeNameDbg);
                audit.AppendLine("WallWidthMm=" + wallWidthMmDbg.ToString("0.###"));
                audit.AppendLine("WallU=" + midUMm.ToString("0.###"));
                audit.AppendLine("RoofMinU=" + roofMinUMm.ToString("0.###"));
                audit.AppendLine("RoofMaxU=" + roofMaxUMm.ToString("0.###"));
                audit.AppendLine("DistanceFromRoofMinUMm=" + wmMin.ToString("0.###"));
                audit.AppendLine("DistanceFromRoofMaxUMm=" + wmMax.ToString("0.###"));
                audit.AppendLine("FaceDistanceFromRoofMinUMm=" + fMin.ToString("0.###"));
                audit.AppendLine("FaceDistanceFromRoofMaxUMm=" + fMax.ToString("0.###"));
                audit.AppendLine("InsideSectionPlane=" + (insidePlane ? "yes" : "no"));
                audit.AppendLine("SectionPlaneDistanceMm="
                    + GetWallSectionPlaneDistanceMm(wall, view).ToString("0.###"));
                audit.AppendLine("InsideRoofSupportDomain=" + (inSpan ? "yes" : "no"));
                audit.AppendLine("InsideMinEnd600Zone=" + (inMinBand ? "yes" : "no"));
                audit.AppendLine("InsideMaxEnd600Zone=" + (inMaxBand ? "yes" : "no"));
                audit.AppendLine("InMinEndStack=" + (inMinStack ? "yes" : "no"));
                audit.AppendLine("InMaxEndStack=" + (inMaxStack ? "yes" : "no"));
                audit.AppendLine("WallBaseZMm=" + (hasElev ? FeetToMmTrace(wallBaseZ).ToString("0.###") : ""));
                audit.AppendLine("WallTopZMm=" + (hasElev ? FeetToMmTrace(wallTopZ).ToString("0.###") : ""));
                audit.AppendLine("LocalRoofUndersideAtWallUMm=" + (double.IsNaN(localRoofBelow) ? "" : FeetToMmTrace(localRoofBelow).ToString("0.###")));
                audit.AppendLine("WallTopMinusLocalRoofUndersideMm=" + (double.IsNaN(localVerticalMm) ? "" : localVerticalMm.ToString("0.###")));
                audit.AppendLine("LocalVerticalPassed=" + (localVerticalPass ? "yes" : "no"));
                audit.AppendLine("CandidateForMinEnd=" + (passesMinAll ? "yes" : "no"));
                audit.AppendLine("CandidateForMaxEnd=" + (passesMaxAll ? "yes" : "no"));
                audit.AppendLine("RejectedStage=" + stageAfterElev);
                audit.AppendLine("RejectedReason=" + rejectReason);

                // Tracks the nearest wall to each end by face distance, whether or not it passed;
                // the strict less-than keeps the first wall on ties. Its WallPlateTopZ is 0 when
                // elevations could not be read.
                if (fMin < minEndVerticalBestFaceMm)
                {
                    GalroLiaEndBearingWallCandidate dbgMin = new GalroLiaEndBearingWallCandidate();
                    dbgMin.WallId = wid;
                    dbgMin.WallCenterU = midU;
                    dbgMin.WallPlateTopZ = hasElev ? wallTopZ : 0.0;
                    dbgMin.LocalRoofUndersideZAtWallU = localRoofBelow;
                    dbgMin.WallRoofVerticalDifferenceMm = localVerticalMm;
                    dbgMin.Accepted = localVerticalPass;
                    minEndVerticalBest = dbgMin;
                    minEndVerticalBestFaceMm = fMin;
                }

                if (fMax < maxEndVerticalBestFaceMm)
                {
                    GalroLiaEndBearingWallCandidate dbgMax = new GalroLiaEndBearingWallCandidate();
                    dbgMax.WallId = wid;
                    dbgMax.WallCenterU = midU;
                    dbgMax.WallPlateTopZ = hasElev ? wallTopZ : 0.0;
                    dbgMax.LocalRoofUndersideZAtWallU = localRoofBelow;
                    dbgMax.WallRoofVerticalDifferenceMm = localVerticalMm;
                    dbgMax.Accepted = localVerticalPass;
                    maxEndVerticalBest = dbgMax;
                    maxEndVerticalBestFaceMm = fMax;
                }

                // Tracks the nearest wall to each end among those passing the stack, domain and
                // vertical tests; these walls feed the cluster summary.
                if (passesMinAll)
                {
                    if (minEndStackBest == null || fMin < minEndStackBestFaceMm)
                    {
                        minEndStackBestFaceMm = fMin;
                        minEndStackBest = new GalroLiaEndBearingWallCandidate();
                        minEndStackBest.WallId = wid;
                        minEndStackBest.WallCenterU = midU;
                        minEndStackBest.WallPlateTopZ = wallTopZ;
                        minEndStackBest.LocalRoofUndersideZAtWallU = localRoofBelow;
                        minEndStackBest.WallRoofVerticalDifferenceMm = localVerticalMm;
                        minEndStackBest.Accepted = true;
                    }
                }

                if (passesMaxAll)
                {
                    if (maxEndStackBest == null || fMax < maxEndStackBestFaceMm)
                    {
                        maxEndStackBestFaceMm = fMax;
                        maxEndStackBest = new GalroLiaEndBearingWallCandidate();
                        maxEndStackBest.WallId = wid;
                        maxEndStackBest.WallCenterU = midU;
                        maxEndStackBest.WallPlateTopZ = wallTopZ;
                        maxEndStackBest.LocalRoofUndersideZAtWallU = localRoofBelow;
                        maxEndStackBest.WallRoofVerticalDifferenceMm = localVerticalMm;
                        maxEndStackBest.Accepted = true;
                    }
                }
            }

            AppendEndLocalBearingWallSummary(
                audit,
                "LOW/LEFT SUPPORT (nearest to MinU)",
                minEndVerticalBest,
                roofMinU,
                roofMinUMm,
                minEndBandFt,
                minEndVerticalBestFaceMm);

            AppendEndLocalBearingWallSummary(
                audit,
                "HIGH/RIGHT SUPPORT (nearest to MaxU)",
                maxEndVerticalBest,
                roofMaxU,
                roofMaxUMm,
                maxEndBandFt,
                maxEndVerticalBestFaceMm);

            // The 0.01 mm margin means a face distance of exactly 600 mm still counts as inside
            // the zone.
            bool minBeyond600 = minEndVerticalBest != null && minEndVerticalBestFaceMm > 600.01;
            bool maxBeyond600 = maxEndVerticalBest != null && maxEndVerticalBestFaceMm > 600.01;
            double minOverhangMm = minEndVerticalBest != null ? minEndVerticalBestFaceMm : 0.0;
            double maxOverhangMm = maxEndVerticalBest != null ? maxEndVerticalBestFaceMm : 0.0;

            audit.AppendLine();
            audit.AppendLine("OVERHANG HYPOTHESIS");
            audit.AppendLine(
                "MinEndRoofOverhangToBearingWallMm=" + minOverhangMm.ToString("0.###"));
            audit.AppendLine(
                "MaxEndRoofOverhangToBearingWallMm=" + maxOverhangMm.ToString("0.###"));
            audit.AppendLine(
                "IsEitherBearingWallBeyond600MmFromRoofEnd=" + (minBeyond600 || maxBeyond600 ? "yes" : "no"));

            // Only one end is reported, and the min-u end takes precedence when both exceed 600
            // mm.
            if (minBeyond600)
            {
                audit.AppendLine("WhichEnd=MinU");
                audit.AppendLine("MeasuredDistanceMm=" + minOverhangMm.ToString("0.###"));
            }
            else if (maxBeyond600)
            {
                audit.AppendLine("WhichEnd=MaxU");
                audit.AppendLine("MeasuredDistanceMm=" + maxOverhangMm.ToString("0.###"));
            }

            audit.AppendLine();
            audit.AppendLine("CLUSTER CANDIDATE SUMMARY");
            audit.AppendLine("MinEndCandidateAcceptedToCluster=" + (minEndStackBest != null ? "yes" : "no"));
            string minReject = "";
            // When this end has no accepted wall, the reason depends on the nearest wall. If it
            // failed the vertical test, that test's reason is used; otherwise the reason says
            // whether it was in this end's stack. With no nearest wall at all, the generic reason
            // is used.
            if (minEndStackBest == null)
            {
                if (minEndVerticalBest != null && !minEndVerticalBest.Accepted)
                {
                    minReject = DiagnoseEndLocalVerticalRejectReason(
                        minEndVerticalBest.WallPlateTopZ,
                        minEndVerticalBest.LocalRoofUndersideZAtWallU);
                }
                else if (minEndVerticalBest != null)
                {
                    long wMin = minEndVerticalBest.WallId;
                    if (!minStackIds.Contains(wMin))
                    {
                        minReject = "NotInMinEndStack";
                    }
                    else
                    {
                        minReject = "NoVerticalOrStackCandidate";
                    }
                }
                else
                {
                    minReject = "NoVerticalOrStackCandidate";
                }
            }

            audit.AppendLine("MinEndCandidateRejectReason=" + minReject);

            audit.AppendLine("MaxEndCandidateAcceptedToCluster=" + (maxEndStackBest != null ? "yes" : "no"));
            string maxReject = "";
            if (maxEndStackBest == null)
            {
                if (maxEndVerticalBest != null && !maxEndVerticalBest.Accepted)
                {
                    maxReject = DiagnoseEndLocalVerticalRejectReason(
                        maxEndVerticalBest.WallPlateTopZ,
                        maxEndVerticalBest.LocalRoofUndersideZAtWallU);
                }
                else if (maxEndVerticalBest != null)
                {
                    long wMax = maxEndVerticalBest.WallId;
                    if (!maxStackIds.Contains(wMax))
                    {
                        maxReject = "NotInMaxEndStack";
                    }
                    else
                    {
                        maxReject = "NoVerticalOrStackCandidate";
                    }
                }
                else
                {
                    maxReject = "NoVerticalOrStackCandidate";
                }
            }

            audit.AppendLine("MaxEndCandidateRejectReason=" + maxReject);

            // Both ends need an accepted wall. They would form a shared cluster only if they are
            // different walls whose tops differ by at most 80 mm. Example: tops at 2700 mm and
            // 2760 mm differ by 60 mm, giving yes; tops at 2700 mm and 2800 mm give no.
            if (minEndStackBest != null && maxEndStackBest != null)
            {
                double minWTop = minEndStackBest.WallPlateTopZ;
                double maxWTop = maxEndStackBest.WallPlateTopZ;
                double diffFTop = Math.Abs(maxWTop - minWTop);
                double diffMTop = FeetToMmTrace(diffFTop);

                audit.AppendLine("MinEndWallTopZMm=" + FeetToMmTrace(minWTop).ToString("0.###"));
                audit.AppendLine("MaxEndWallTopZMm=" + FeetToMmTrace(maxWTop).ToString("0.###"));
                audit.AppendLine("SharedWallTopDifferenceMm=" + diffMTop.ToString("0.###"));
                audit.AppendLine("SharedClusterToleranceMm=" + sharedStackTolMm.ToString("0.###"));
                audit.AppendLine(
                    "WouldSharedClusterResolve=" +
                    ((minEndStackBest.WallId != maxEndStackBest.WallId && diffMTop <= sharedStackTolMm) ? "yes" : "no"));
            }
            else
            {
                audit.AppendLine("WouldSharedClusterResolve=no");
            }
        }

        private static void AppendEndLocalBearingWallSummary(
            StringBuilder audit,
            string label,
            GalroLiaEndBearingWallCandidate wall,
            double roofEndU,
            double roofEndUMm,
            double zoneBoundaryU,
            double faceDistanceMm)
        {
            if (audit == null)
            {
                return;
            }

            audit.AppendLine();
            audit.AppendLine(label);

            if (wall == null)
            {
                audit.AppendLine("WallId=");
                audit.AppendLine("RejectedReason=NoSectionWallFound");
                return;
            }

            double wallDistanceMm = FeetToMmTrace(Math.Abs(wall.WallCenterU - roofEndU));
            bool inside600 = faceDistanceMm <= 600.01;

            audit.AppendLine("WallId=" + wall.WallId.ToString());
            audit.AppendLine("WallU=" + FeetToMmTrace(wall.WallCenterU).ToString("0.###"));
            audit.AppendLine("DistanceFromRoofEndMm=" + wallDistanceMm.ToString("0.###"));
            audit.AppendLine("FaceDistanceFromRoofEndMm=" + faceDistanceMm.ToString("0.###"));
            audit.AppendLine("WallTopZMm=" + FeetToMmTrace(wall.WallPlateTopZ).ToString("0.###"));
            audit.AppendLine("LocalRoofUndersideMm=" +
                (double.IsNaN(wall.LocalRoofUndersideZAtWallU)
                    ? ""
                    : FeetToMmTrace(wall.LocalRoofUndersideZAtWallU).ToString("0.###")));
            audit.AppendLine("VerticalDifferenceMm=" +
                (double.IsNaN(wall.WallRoofVerticalDifferenceMm) ? "" : wall.WallRoofVerticalDifferenceMm.ToString("0.###")));
            audit.AppendLine("Inside600EndZone=" + (inside600 ? "yes" : "no"));

            string rej = "";
            if (!wall.Accepted)
            {
                rej = DiagnoseEndLocalVerticalRejectReason(wall.WallPlateTopZ, wall.LocalRoofUndersideZAtWallU);
            }

            audit.AppendLine("RejectedReason=" + rej);
        }

        /// <summary>
        /// Returns the walls from the stack lookup at searchU that lie in the roof's support domain
        /// and pass the wall-top versus local underside test, as accepted candidates in lookup
        /// order. Returns an empty list for a null doc or view, or when the lookup finds nothing.
        /// When an audit is given, every in-domain candidate is logged to it, rejected ones
        /// included.
        /// </summary>
        private List<GalroLiaEndBearingWallCandidate> CollectEndLocalWallPlateCandidates(
            Document doc,
            View view,
            XYZ origin,
            XYZ right,
            XYZ up,
            double roofMinU,
            double roofMaxU,
            double searchU,
            string roofEndLabel,
            List<XYZ> lowerTrace,
            StringBuilder audit)
        {
            List<GalroLiaEndBearingWallCandidate> candidates = new List<GalroLiaEndBearingWallCandidate>();

            if (doc == null || view == null)
            {
                return candidates;
            }

            double domainTolFeet = MmToFeet(MonoRoofSupportDomainTolMm);
            double domainMinU = roofMinU - domainTolFeet;
            double domainMaxU = roofMaxU + domainTolFeet;

            List<GalroLiaWallStackCandidate> stackCandidates =
                CollectStackedWallsAtU(doc, view, origin, right, up, searchU);

            if (stackCandidates == null || stackCandidates.Count == 0)
            {
                return candidates;
            }

            for (int i = 0; i < stackCandidates.Count; i++)
            {
                GalroLiaWallStackCandidate stackCandidate = stackCandidates[i];
                if (stackCandidate == null)
                {
                    continue;
                }

                // Walls whose centre u falls outside the widened roof span are dropped without
                // being logged.
                if (stackCandidate.WallU < domainMinU || stackCandidate.WallU > domainMaxU)
                {
                    continue;
                }

                // The underside height is sampled at the wall's own u from the lower profile, so
                // the test uses the roof height above that wall rather than the roof's lowest
                // point.
                double localRoofBelow = TrySampleRoofUndersideZAtU(lowerTrace, origin, right, stackCandidate.WallU);
                bool passedLocalVertical = WallTopPassesEndLocalVerticalAuthority(
                    stackCandidate.WallPlateTopZ,
                    localRoofBelow);

                // NaN marks an unavailable underside, so the audit prints an empty field instead
                // of a number.
                double verticalDiffMm = double.IsNaN(localRoofBelow)
                    ? double.NaN
                    : FeetToMmTrace(stackCandidate.WallPlateTopZ - localRoofBelow);

                if (audit != null)
                {
                    audit.AppendLine("--- END-LOCAL WALL-PLATE CANDIDATE ---");
                    audit.AppendLine("RoofEnd=" + roofEndLabel);
                    audit.AppendLine("CandidateWallId=" + stackCandidate.WallId.ToString());
                    audit.AppendLine("WallU=" + FeetToMmTrace(stackCandidate.WallU).ToString("0.###"));
                    audit.AppendLine("WallTopZMm=" + FeetToMmTrace(stackCandidate.WallPlateTopZ).ToString("0.###"));
                    audit.AppendLine("LocalRoofUndersideZMm=" +
                        (double.IsNaN(localRoofBelow) ? "" : FeetToMmTrace(localRoofBelow).ToString("0.###")));
                    audit.AppendLine("VerticalDifferenceMm=" +
                        (double.IsNaN(verticalDiffMm) ? "" : verticalDiffMm.ToString("0.###")));
                    audit.AppendLine("EndLocalVerticalPassed=" + (passedLocalVertical ? "yes" : "no"));
                }

                if (!passedLocalVertical)
                {
                    continue;
                }

                GalroLiaEndBearingWallCandidate cand = new GalroLiaEndBearingWallCandidate();
                cand.WallId = stackCandidate.WallId;
                cand.WallCenterU = stackCandidate.WallU;
                cand.WallPlateTopZ = stackCandidate.WallPlateTopZ;
                cand.LocalRoofUndersideZAtWallU = localRoofBelow;
                cand.WallRoofVerticalDifferenceMm = verticalDiffMm;
                cand.Accepted = true;
                candidates.Add(cand);
            }

            return candidates;
        }
    }
}
