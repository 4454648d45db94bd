/*
 * Builds elevation chain dimensions for one side of a plan extent, along with the diagnostic text
 * that explains why a side was skipped. TryBuildElevationStackedRun narrows the perpendicular
 * walls in two passes: first by position against the minE..maxE / minN..maxN extent, then by
 * connection to facade walls that outward ray samples find visible. It also computes the run's
 * endpoints outside the chosen side. EnsureDimensionInteractionView turns a prepared run's items
 * into references and draws one linear dimension along the run. The side index (0 to 3) picks the
 * same edge of the extent in every method, and the static values asw, arh, ari, arj,
 * ExposureForegroundTolFt and FacadeConnectTolFt are only read here.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using RevitAIPlugin.UI;
using RevitAIPlugin.Shared;   // GalroLiaElementIdCompat

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        // One chain dimension per prepared facade strip.

        private static bool EnsureDimensionInteractionView(Document doc, View activeView, FullStackDimensionCommandV2.StackedElevationRun run, DimensionType dimType, ref int croppedCount, ref int extendedCount, out string failure)
        {
            // Collects references for each stack item, then creates one linear dimension along
            // run.Start to run.End. croppedCount grows by two for each opening whose edges come
            // from visible geometry, and extendedCount is handed to CreateFaceDimensionReference.
            // On failure it returns false with a short reason; on success failure stays null.
            failure = null;
            // A chain needs at least two items, and every run point is required because it feeds
            // either the references or the baseline.
            if (run == null || run.Items == null || run.Items.Count < 2 || run.Station == null || run.Start == null || run.End == null || run.WallDirection == null)
            {
                failure = "invalid prepared run";
                return false;
            }

            List<Reference> refs = new List<Reference>();
            // Several items can share one opening host, so the key set lets each host contribute
            // its edges once; later items of an already seen host add nothing at all.
            HashSet<long> seenOpeningHosts = new HashSet<long>();
            foreach (FullStackDimensionCommandV2.ElevationStackItem item in run.Items)
            {
                if (item.ExistingReference != null)
                {
                    refs.Add(item.ExistingReference);
                    continue;
                }

                if (item.OpeningHost != null)
                {
                    long key = GalroLiaElementIdCompat.GetValue(item.OpeningHost.Id);
                    if (!seenOpeningHosts.Add(key))
                        continue;

                    Reference left;
                    Reference right;
                    // Preferred path: two edge references taken from the opening's visible
                    // geometry.
                    if (TryGetVisibleOpeningReferences(item.OpeningHost, run.WallDirection, out left, out right))
                    {
                        refs.Add(left);
                        refs.Add(right);
                        croppedCount += 2;
                        continue;
                    }

                    // Fallback: the edges are placed half the opening width either side of the
                    // host's insertion point along the wall direction, flattened to Z=0. For
                    // example, point (10,4), WallDirection (1,0) and width 3 ft give edges at X
                    // 8.5 and 11.5.
                    double openingWidth = GetOpeningWidthFeet(item.OpeningHost);
                    if (openingWidth > 0)
                    {
                        LocationPoint lp = item.OpeningHost.Location as LocationPoint;
                        if (lp != null)
                        {
                            XYZ p = new XYZ(lp.Point.X, lp.Point.Y, 0);
                            XYZ leftPt = p - run.WallDirection * (openingWidth / 2.0);
                            XYZ rightPt = p + run.WallDirection * (openingWidth / 2.0);
                            CreateFaceDimensionReference(doc, activeView, leftPt, run.Station, refs, ref extendedCount);
                            CreateFaceDimensionReference(doc, activeView, rightPt, run.Station, refs, ref extendedCount);
                            continue;
                        }
                    }
                }

                // Reached by items with no existing reference and by opening hosts with no
                // positive width or no point location; the item's own point is used instead.
                CreateFaceDimensionReference(doc, activeView, item.Pt, run.Station, refs, ref extendedCount);
            }

            // This counts collected references, not items, because skipped duplicate hosts and the
            // helper calls decide how many were added.
            if (refs.Count < 2)
            {
                failure = "opening refs < 2";
                return false;
            }

            ReferenceArray refArray = new ReferenceArray();
            foreach (Reference r in refs)
            {
                refArray.Append(r);
            }

            // The references are measured along this baseline; the created dimension is only
            // checked for null, not returned.
            Line baseline = Line.CreateBound(run.Start, run.End);
            Dimension dim = CreateLinearDimension(doc, activeView, baseline, refArray, dimType);
            if (dim == null)
            {
                failure = "CreateLinearDimension returned null";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Joins counts and ids into one diagnostic line. A negative value means "not known" and
        /// drops its part: the default inputWallCount of -1 switches to a plain "walls=N", and
        /// afterStableDedup or uniqueStations at -1 are omitted. Example: "walls=2 ids=[101,102],
        /// wallDir=(1,0), face stations before dedup=5, openingsWalls=0".
        /// </summary>
        private static string DescribeOperation(List<Wall> originalPerp, List<Wall> openingWalls, XYZ wallDir, int accepted, int afterStableDedup, int uniqueStations, double? firstMm, double? lastMm, string detailReport, int inputWallCount = -1, int usableWallCount = -1, int skippedWallCount = -1)
        {
            StringBuilder sb = new StringBuilder();
            if (inputWallCount >= 0)
            {
                sb.Append("input walls=").Append(inputWallCount);
                sb.Append(", usable walls=").Append(usableWallCount);
                sb.Append(", skipped unusable walls=").Append(skippedWallCount);
            }
            else
            {
                sb.Append("walls=").Append(originalPerp != null ? originalPerp.Count : 0);
            }
            // Ids are listed only for 1 to 40 walls so the text stays readable.
            if (originalPerp != null && originalPerp.Count > 0 && originalPerp.Count <= 40)
            {
                sb.Append(" ids=[");
                for (int i = 0; i < originalPerp.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(GalroLiaElementIdCompat.GetValue(originalPerp[i].Id));
                }
                sb.Append("]");
            }
            if (wallDir != null)
            {
                sb.Append(", wallDir=(").Append(Math.Round(wallDir.X, 3)).Append(",").Append(Math.Round(wallDir.Y, 3)).Append(")");
            }
            sb.Append(", face stations before dedup=").Append(accepted);
            if (afterStableDedup >= 0)
                sb.Append(", after stable-dedup=").Append(afterStableDedup);
            if (uniqueStations >= 0)
                sb.Append(", unique stations after dedup=").Append(uniqueStations);
            if (firstMm.HasValue)
                sb.Append(", first=").Append(Math.Round(firstMm.Value, 0)).Append(" mm");
            if (lastMm.HasValue)
                sb.Append(", last=").Append(Math.Round(lastMm.Value, 0)).Append(" mm");
            sb.Append(", openingsWalls=").Append(openingWalls != null ? openingWalls.Count : 0);
            // A non-empty detailReport marks the text as a failure that happened before creation.
            if (!string.IsNullOrEmpty(detailReport))
                sb.Append(", failed before create — ").Append(detailReport);
            return sb.ToString();
        }

        private static string DescribeRunAttempt(string prefix, string op)
        {
            // With no prefix, only the failed operation is named, for example
            // "failedOp=dimension".
            if (string.IsNullOrEmpty(prefix)) return "failedOp=" + op;
            return prefix + ", failedOp=" + op;
        }

        /// <summary>
        /// Prepares one facade side. It keeps perpendicular walls that touch the facade extent and
        /// then only those connected to a visible facade wall, and requires at least two of them.
        /// It then gathers facade walls with visible openings and computes the run endpoints.
        /// failurePrefix carries a multi-line diagnostic on both failure and success, while
        /// failureReason is set only on failure.
        /// </summary>
        private static bool TryBuildElevationStackedRun(
            List<Wall> originalPerp,
            int side,
            double minE,
            double maxE,
            double minN,
            double maxN,
            out List<Wall> stroke,
            out XYZ linearStart,
            out XYZ linearEnd,
            out List<Wall> openingWalls,
            out string failurePrefix,
            out string failureReason)
        {
            stroke = null;
            linearStart = linearEnd = null;
            openingWalls = null;
            failurePrefix = null;
            failureReason = null;

            // The offset is 4% of the larger plan extent, at least 1 ft. A 100 x 40 ft extent
            // gives 4 ft, and a 20 x 10 ft extent gives 0.8 ft, raised to 1 ft. It is used only by
            // the opening search.
            double offset = Math.Max(1.0, Math.Max(maxE - minE, maxN - minN) * 0.04);
            double clusterExtent = asw;
            stroke = FilterPerpWallsConnectedToFacadeExtent(originalPerp, side, minE, maxE, minN, maxN, clusterExtent);
            int perpCandidates = stroke.Count;
            string connectivityProbe;
            int rejectedCount;
            List<Wall> visibleFacadeWalls;
            // The second pass takes originalPerp as its pool of facade walls and also returns
            // visibleFacadeWalls, which the opening search below reuses.
            stroke = FilterPerpWallsConnectedToVisibleFacade(stroke, originalPerp, side, out connectivityProbe, out rejectedCount, out visibleFacadeWalls);

            if (stroke.Count < 2)
            {
                failureReason = "need at least 2 perpendicular reference walls for this side (after facade-connectivity filter: " + stroke.Count + " of " + perpCandidates + ")";
                failurePrefix = SideLabel(side) + ": perpCandidates=" + perpCandidates + ", acceptedConnected=" + stroke.Count + ", rejected=" + rejectedCount + ", openingsWalls=0, visibleFacadeOpeningWalls=" + (visibleFacadeWalls != null ? visibleFacadeWalls.Count : 0) + System.Environment.NewLine + connectivityProbe;
                return false;
            }

            int openingRunCount;
            int segmentCount;
            string openingProbe;
            openingWalls = BuildVisibleOpeningFacadeWalls(visibleFacadeWalls, originalPerp, side, minE, maxE, minN, maxN, offset, out openingRunCount, out segmentCount, out openingProbe);
            // A null result becomes an empty list so the counting loop and the diagnostic string
            // can run unchanged.
            if (openingWalls == null)
                openingWalls = new List<Wall>();
            int openingsFound = 0;
            // openingsFound only feeds the diagnostic text.
            foreach (Wall ow in openingWalls)
                openingsFound += CountUniqueOpeningHosts(ow);

            // The filtered stroke is passed here; the count check above guarantees stroke[0]
            // exists for the end-point shift.
            CreateStackedElevationRun(stroke, side, minE, maxE, minN, maxN, out linearStart, out linearEnd);
            string cropDiag = SideLabel(side) + ": perpCandidates=" + perpCandidates + ", acceptedConnected=" + stroke.Count + ", rejected=" + rejectedCount + ", visibleOpeningFacadeWalls=" + openingWalls.Count + ", openingFacadeRuns=" + openingRunCount + ", segments=" + segmentCount + ", openingsFound=" + openingsFound + System.Environment.NewLine + connectivityProbe + (string.IsNullOrEmpty(openingProbe) ? string.Empty : System.Environment.NewLine + openingProbe);
            failurePrefix = cropDiag;
            return true;
        }

        /// <summary>Start and end points of the stacked run outside the chosen facade.</summary>
        private static void CreateStackedElevationRun(List<Wall> cluster, int perpSide, double minE, double maxE, double minN, double maxN, out XYZ linearStart, out XYZ linearEnd)
        {
            // Both points sit on the facade's middle line (midE or midN), outside the chosen side
            // at distances gap and extraGap. The end point is then shifted by arj along the first
            // cluster wall's normal. For side 1 with maxE 50 and midN 20, the start is (50+gap,
            // 20) and the end is (50+extraGap, 20) before the shift.
            double gap = arh;
            double extraGap = ari;
            double midE = (minE + maxE) * 0.5;
            double midN = (minN + maxN) * 0.5;
            // Side codes: 0 lies past minN, 1 past maxE, 2 past maxN, and any other value past
            // minE. DistanceOutsideFacadeExtentMm uses the same mapping.
            switch (perpSide)
            {
                case 0:
                    {
                        linearStart = new XYZ(midE, minN - gap, 0);
                        linearEnd = new XYZ(midE, minN - extraGap, 0);
                        break;
                    }
                case 1:
                    {
                        linearStart = new XYZ(maxE + gap, midN, 0);
                        linearEnd = new XYZ(maxE + extraGap, midN, 0);
                        break;
                    }
                case 2:
                    {
                        linearStart = new XYZ(midE, maxN + gap, 0);
                        linearEnd = new XYZ(midE, maxN + extraGap, 0);
                        break;
                    }
                default:
                    {
                        linearStart = new XYZ(minE - gap, midN, 0);
                        linearEnd = new XYZ(minE - extraGap, midN, 0);
                        break;
                    }
            }
            // FacadeTangent returns the perpendicular of the first wall's direction, so the shift
            // runs across that wall.
            XYZ optionalDir = FacadeTangent(cluster);
            linearEnd = linearEnd + optionalDir * arj;
        }

        /// <summary>
        /// Returns the plan normal of the first cluster wall: its endpoint direction, flattened to
        /// XY, normalized and rotated 90° counterclockwise. A wall from (0,0) to (10,0) gives
        /// (0,1), and reversed endpoints give (0,-1). It expects a non-empty list whose first wall
        /// has a straight location line.
        /// </summary>
        private static XYZ FacadeTangent(List<Wall> cluster)
        {
            Line first = cluster[0].Location as LocationCurve != null ? ((LocationCurve)cluster[0].Location).Curve as Line : null;
            XYZ tan = (first.GetEndPoint(1) - first.GetEndPoint(0)).Normalize();
            tan = new XYZ(tan.X, tan.Y, 0).Normalize();
            XYZ normal = new XYZ(-tan.Y, tan.X, 0);
            // A near-zero normal is returned as it is rather than normalized.
            if (normal.GetLength() < 1e-9)
                return normal;
            return normal.Normalize();
        }

        /// <summary>
        /// Flattened unit direction of the first cluster wall, following its endpoint order; it has
        /// the same precondition as FacadeTangent.
        /// </summary>
        private static XYZ FacadeWallDirection(List<Wall> cluster)
        {
            Line first = cluster[0].Location as LocationCurve != null ? ((LocationCurve)cluster[0].Location).Curve as Line : null;
            XYZ wd = (first.GetEndPoint(1) - first.GetEndPoint(0)).Normalize();
            return new XYZ(wd.X, wd.Y, 0).Normalize();
        }

        /// <summary>
        /// Sums the midpoints of walls with straight location lines and divides by the whole
        /// cluster count. For example, midpoints (0,0) and (10,4) give (5,2).
        /// </summary>
        private static XYZ ClusterAverageMid(List<Wall> cluster)
        {
            XYZ sum = XYZ.Zero;
            foreach (Wall w in cluster)
            {
                LocationCurve lc = w.Location as LocationCurve;
                if (lc != null && lc.Curve is Line)
                {
                    Line line = (Line)lc.Curve;
                    sum += (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
                }
            }
            return sum / (double)cluster.Count;
        }

        /// <summary>
        /// X and Y rounded to three decimals; Z is dropped.
        /// </summary>
        private static string FormatPlanPoint(XYZ p)
        {
            return Math.Round(p.X, 3) + ", " + Math.Round(p.Y, 3);
        }

        /// <summary>
        /// How far p lies past the extent on the chosen side, converted from feet to millimetres by
        /// 304.8; points inside or on the edge give 0. For side 1 with maxE 50 and p.X 53, the
        /// result is 3 ft, or 914.4 mm.
        /// </summary>
        private static double DistanceOutsideFacadeExtentMm(int perpSide, XYZ p, double minE, double maxE, double minN, double maxN)
        {
            double raw;
            switch (perpSide)
            {
                case 0:
                    raw = minN - p.Y;
                    break;
                case 1:
                    raw = p.X - maxE;
                    break;
                case 2:
                    raw = p.Y - maxN;
                    break;
                default:
                    raw = minE - p.X;
                    break;
            }
            return Math.Max(0.0, raw) * 304.8;
        }

        /// <summary>
        /// First pass. Sides 0 and 2 keep walls accepted by WallIsParallelToWallDirection, and
        /// sides 1 and 3 keep those accepted by WallIsPerpToWallDirection. Either way, a wall must
        /// also overlap minE..maxE and have its thickness touch the minN..maxN plane, with
        /// clusterExtent as the tolerance.
        /// </summary>
        private static List<Wall> FilterPerpWallsConnectedToFacadeExtent(List<Wall> walls, int perpSide, double minE, double maxE, double minN, double maxN, double clusterExtent)
        {
            List<Wall> accepted = new List<Wall>();
            foreach (Wall w in walls)
            {
                if (perpSide == 0 || perpSide == 2)
                {
                    if (!WallIsParallelToWallDirection(w) || !WallOverlapsFacadeExtent1D(w, minE, maxE, clusterExtent)) continue;
                    if (WallThicknessTouchesFacadePlane(w, minN, maxN, clusterExtent))
                        accepted.Add(w);
                }
                else
                {
                    if (!WallIsPerpToWallDirection(w) || !WallOverlapsFacadeExtent1D(w, minE, maxE, clusterExtent)) continue;
                    if (WallThicknessTouchesFacadePlane(w, minN, maxN, clusterExtent))
                        accepted.Add(w);
                }
            }
            // Side 0 sorts by WallPathE ascending, side 1 by WallPathN ascending, side 2 by
            // WallPathE descending, and any other value by WallPathN descending. The second pass
            // repeats these orders, so the result keeps them.
            if (perpSide == 0)
                return accepted.OrderBy(w => WallPathE(w)).ToList();
            if (perpSide == 1)
                return accepted.OrderBy(w => WallPathN(w)).ToList();
            if (perpSide == 2)
                return accepted.OrderByDescending(w => WallPathE(w)).ToList();
            return accepted.OrderByDescending(w => WallPathN(w)).ToList();
        }

        /// <summary>
        /// Second pass. Facade walls are chosen from facadeParallelWalls with the opposite
        /// orientation test to the first pass and split into visible and hidden by sampled
        /// exposure. A perpendicular wall is kept only when its centerline comes within connection
        /// distance of a visible one. diagnosticText lists the visibility, the counts and one line
        /// per accepted or rejected wall.
        /// </summary>
        private static List<Wall> FilterPerpWallsConnectedToVisibleFacade(List<Wall> connectedRunWalls, List<Wall> facadeParallelWalls, int perpSide, out string diagnosticText, out int rejectedCount, out List<Wall> visibleWalls)
        {
            rejectedCount = 0;

            List<Wall> accepted = new List<Wall>();
            StringBuilder probe = new StringBuilder();
            List<Wall> usable = FilterWallFaceCandidates(facadeParallelWalls, perpSide);
            List<Wall> hiddenWalls;
            string visibilityText;
            // Every wall in facadeParallelWalls can block a sample, but only the usable walls are
            // classified.
            BuildWallVisibilityReport(usable, facadeParallelWalls, perpSide, out visibleWalls, out hiddenWalls, out visibilityText);
            probe.AppendLine(visibilityText);
            probe.AppendLine("  facadeParallel=" + usable.Count + ", visibleFacade=" + visibleWalls.Count + ", hiddenFacade=" + hiddenWalls.Count + ", perpCandidates=" + (connectedRunWalls != null ? connectedRunWalls.Count : 0));
            if (visibleWalls.Count > 0)
            {
                probe.Append("  visibleFacadeIds=[");
                for (int visIdx = 0; visIdx < visibleWalls.Count; visIdx++)
                {
                    if (visIdx > 0) probe.Append(",");
                    probe.Append(GalroLiaElementIdCompat.GetValue(visibleWalls[visIdx].Id));
                }
                probe.AppendLine("]");
            }

            if (connectedRunWalls != null)
            {
                foreach (Wall perp in connectedRunWalls)
                {
                    List<long> visibleHits;
                    if (!WallIsConnectedToFacadeRunVisible(perp, visibleWalls, out visibleHits))
                    {
                        rejectedCount++;
                        // Hidden walls are checked only to choose the rejection wording; they
                        // never make a wall accepted.
                        List<long> hiddenHits = FindConnectedRunIds(perp, hiddenWalls);
                        if (hiddenHits.Count > 0)
                            probe.AppendLine("  rejected id=" + GalroLiaElementIdCompat.GetValue(perp.Id) + ", reason=connected only to hidden facade, hiddenIds=[" + string.Join(",", hiddenHits) + "]");
                        else
                            probe.AppendLine("  rejected id=" + GalroLiaElementIdCompat.GetValue(perp.Id) + ", reason=not connected to visible facade");
                        continue;
                    }
                    accepted.Add(perp);
                    probe.AppendLine("  accepted id=" + GalroLiaElementIdCompat.GetValue(perp.Id) + ", connectedToVisible=[" + string.Join(",", visibleHits) + "]");
                }
            }

            // The trailing newline is trimmed because TryBuildElevationStackedRun adds its own
            // Environment.NewLine separators.
            diagnosticText = probe.ToString().TrimEnd();
            if (perpSide == 0)
                return accepted.OrderBy(w => WallPathE(w)).ToList();
            if (perpSide == 1)
                return accepted.OrderBy(w => WallPathN(w)).ToList();
            if (perpSide == 2)
                return accepted.OrderByDescending(w => WallPathE(w)).ToList();
            return accepted.OrderByDescending(w => WallPathN(w)).ToList();
        }

        /// <summary>
        /// Sides 0 and 2 keep walls accepted by WallIsPerpToWallDirection, and sides 1 and 3 keep
        /// those accepted by WallIsParallelToWallDirection, the reverse of the first pass. A null
        /// list gives an empty result.
        /// </summary>
        private static List<Wall> FilterWallFaceCandidates(List<Wall> facadeParallelWalls, int perpSide)
        {
            List<Wall> usable = new List<Wall>();
            if (facadeParallelWalls == null)
                return usable;

            foreach (Wall w in facadeParallelWalls)
            {
                if (perpSide == 0 || perpSide == 2)
                {
                    if (WallIsPerpToWallDirection(w))
                        usable.Add(w);
                }
                else if (WallIsParallelToWallDirection(w))
                {
                    usable.Add(w);
                }
            }
            return usable;
        }

        /// <summary>
        /// Each candidate goes into exactly one of the two lists. exposed/total is logged either
        /// way and reads 0/0 when the wall has no centerline.
        /// </summary>
        private static void BuildWallVisibilityReport(List<Wall> candidateWalls, List<Wall> facadeParallelWalls, int perpSide, out List<Wall> visibleWalls, out List<Wall> hiddenWalls, out string diagnosticText)
        {
            visibleWalls = new List<Wall>();
            hiddenWalls = new List<Wall>();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("  facade visibility:");

            foreach (Wall wall in candidateWalls)
            {
                int exposed;
                int total;
                if (TryComputeFacadeAtomExposure(wall, facadeParallelWalls, perpSide, out exposed, out total))
                {
                    visibleWalls.Add(wall);
                    sb.AppendLine("    visible id=" + GalroLiaElementIdCompat.GetValue(wall.Id) + " (exposed " + exposed + "/" + total + " samples)");
                }
                else
                {
                    hiddenWalls.Add(wall);
                    sb.AppendLine("    hidden id=" + GalroLiaElementIdCompat.GetValue(wall.Id) + " (exposed " + exposed + "/" + total + " samples)");
                }
            }

            diagnosticText = sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Samples along the centerline, each probed outward, and calls the wall visible when at
        /// least two samples are unblocked or at least a quarter are. Because total is either 1 or
        /// in the range 5..21, the ratio rule decides only single-sample walls: 1/1 is visible, 1/5
        /// = 0.2 is hidden, and 2/21 is visible.
        /// </summary>
        private static bool TryComputeFacadeAtomExposure(Wall wall, List<Wall> cluster, int perpSide, out int exposed, out int total)
        {
            exposed = 0;
            total = 0;
            XYZ a;
            XYZ b;
            if (!WallCenterline(wall, out a, out b))
                return false;

            double wallLengthFeet = a.DistanceTo(b);
            // There is about one sample per 2 ft of centerline, clamped to 5..21. A 30 ft wall
            // gives 15 samples and a 60 ft wall gives 21. Walls shorter than
            // ExposureForegroundTolFt use one midpoint sample.
            int sampleCount = Math.Max(5, (int)Math.Ceiling(wallLengthFeet / 2.0));
            if (sampleCount > 21)
                sampleCount = 21;
            if (wallLengthFeet < ExposureForegroundTolFt)
                sampleCount = 1;

            XYZ expWd = FacadeOutwardDirection(perpSide);
            for (int sampleIdx = 0; sampleIdx < sampleCount; sampleIdx++)
            {
                // Samples include both ends: five samples fall at t = 0, 0.25, 0.5, 0.75 and 1,
                // and a single sample sits at the midpoint.
                double t = sampleCount == 1 ? 0.5 : (double)sampleIdx / (double)(sampleCount - 1);
                XYZ pSide = a + (b - a) * t;
                total++;
                if (!FacadeBlockedByOtherWall(pSide, expWd, wall, cluster, perpSide))
                    exposed++;
            }

            if (total == 0)
                return false;

            if (exposed >= 2)
                return true;

            return (double)exposed / (double)total >= 0.25;
        }

        /// <summary>
        /// A sample counts as blocked as soon as RayHitsFacadeCluster finds any other cluster wall
        /// in front of it along expWd. Null walls and walls without a centerline are ignored.
        /// </summary>
        private static bool FacadeBlockedByOtherWall(XYZ probe, XYZ expWd, Wall skipWall, List<Wall> cluster, int perpSide)
        {
            // The probe starts outside the wall's own thickness, or ExposureForegroundTolFt if that
            // is larger, so the tested wall cannot block itself; it is also skipped by id.
            XYZ ray = new XYZ(probe.X, probe.Y, 0) + expWd * Math.Max(WallThicknessFeet(skipWall), ExposureForegroundTolFt);
            foreach (Wall other in cluster)
            {
                XYZ ca;
                XYZ cb;
                if (other == null || other.Id == skipWall.Id || !WallCenterline(other, out ca, out cb))
                    continue;
                if (RayHitsFacadeCluster(ray, expWd, perpSide, ca, cb, WallThicknessFeet(other)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// tolOther widens every overlap test by the blocker's own thickness plus
        /// ExposureForegroundTolFt.
        /// </summary>
        private static bool RayHitsFacadeCluster(XYZ rayOrigin2D, XYZ expWd, int perpSide, XYZ ca, XYZ cb, double otherThicknessFeet)
        {
            double tolOther = otherThicknessFeet + ExposureForegroundTolFt;

            // For sides 0 and 2 the ray runs along N. A wall running along N blocks when its
            // centerline X is within tolerance of the ray. Any other wall blocks when its X span
            // covers the ray. In both cases the blocker must lie on the outward side, past
            // ExposureForegroundTolFt.
            if (perpSide == 0 || perpSide == 2)
            {
                double px = rayOrigin2D.X;
                double minX = Math.Min(ca.X, cb.X);
                double maxX = Math.Max(ca.X, cb.X);
                if (Math.Abs(ca.X - cb.X) <= tolOther && Math.Abs(ca.Y - cb.Y) > tolOther)
                {
                    if (Math.Abs(0.5 * (ca.X + cb.X) - px) > tolOther)
                        return false;
                    if (perpSide == 0)
                        return Math.Max(ca.Y, cb.Y) < rayOrigin2D.Y - ExposureForegroundTolFt;
                    return Math.Min(ca.Y, cb.Y) > rayOrigin2D.Y + ExposureForegroundTolFt;
                }
                if (px < minX - tolOther || px > maxX + tolOther)
                    return false;
                // A crossing blocker is judged by its midpoint Y, which must lie on the outward
                // side: below the origin for side 0, above it for side 2.
                double yr = 0.5 * (ca.Y + cb.Y);
                if (perpSide == 0)
                    return yr < rayOrigin2D.Y - ExposureForegroundTolFt;
                return yr > rayOrigin2D.Y + ExposureForegroundTolFt;
            }

            // For the remaining sides the ray runs along X. Here minY and maxY hold the blocker's
            // X extent, and minYY and maxYY hold its Y extent. Side 3 looks toward smaller X, and
            // any other value toward larger X.
            double py = rayOrigin2D.Y;
            double minY = Math.Min(ca.X, cb.X);
            double maxY = Math.Max(ca.X, cb.X);
            double minYY = Math.Min(ca.Y, cb.Y);
            double maxYY = Math.Max(ca.Y, cb.Y);
            // A blocker running along X must have its mean Y within tolerance of the ray, and its
            // whole X extent must lie past the origin.
            if (Math.Abs(ca.Y - cb.Y) <= tolOther && Math.Abs(ca.X - cb.X) > tolOther)
            {
                if (Math.Abs(0.5 * (ca.Y + cb.Y) - py) > tolOther)
                    return false;
                if (perpSide == 3)
                    return maxY < rayOrigin2D.X - ExposureForegroundTolFt;
                return minY > rayOrigin2D.X + ExposureForegroundTolFt;
            }
            // Any other blocker needs its widened Y span to cover py and its midpoint X past the
            // origin. For side 1 with origin (50,10) and a blocker from (55,0) to (55,20), py lies
            // in the span and 55 exceeds 50 plus the tolerance when that is under 5 ft, so the
            // sample is blocked.
            if (py < minYY - tolOther || py > maxYY + tolOther)
                return false;
            double xh = 0.5 * (ca.X + cb.X);
            if (perpSide == 3)
                return xh < rayOrigin2D.X - ExposureForegroundTolFt;
            return xh > rayOrigin2D.X + ExposureForegroundTolFt;
        }

        /// <summary>
        /// True when at least one visible facade wall lies within connection distance; hits carries
        /// their ids for the diagnostic.
        /// </summary>
        private static bool WallIsConnectedToFacadeRunVisible(Wall wall, List<Wall> visibleWalls, out List<long> hits)
        {
            hits = FindConnectedRunIds(wall, visibleWalls);
            return hits.Count > 0;
        }

        /// <summary>
        /// Lists the ids of candidates whose centerline comes within tolerance of the wall's
        /// centerline. It returns an empty list when the wall or candidates is null, or when the
        /// wall has no centerline.
        /// </summary>
        private static List<long> FindConnectedRunIds(Wall wall, List<Wall> candidates)
        {
            List<long> ids = new List<long>();
            if (wall == null || candidates == null)
                return ids;

            XYZ a;
            XYZ b;
            if (!WallCenterline(wall, out a, out b))
                return ids;

            double thickness = WallThicknessFeet(wall);
            foreach (Wall other in candidates)
            {
                XYZ ca;
                XYZ cb;
                // Candidates without a centerline are skipped rather than treated as connected.
                if (!WallCenterline(other, out ca, out cb))
                    continue;
                // The tolerance is FacadeConnectTolFt plus both thicknesses, so walls that meet
                // face to face, not centerline to centerline, still count as connected.
                double tolerance = FacadeConnectTolFt + thickness + WallThicknessFeet(other);
                // For example, thicknesses of 0.5 and 0.75 ft let the centerlines be up to
                // FacadeConnectTolFt + 1.25 ft apart.
                if (SegmentsWithinDistance2D(a, b, ca, cb, tolerance))
                    ids.Add(GalroLiaElementIdCompat.GetValue(other.Id));
            }
            return ids;
        }
    }
}
