/*
 * Cleans up and classifies 2D roof section silhouettes, and sends gable and mono roof sections to
 * the right drawing path. Point lists are tuples of horizontal and vertical section coordinates
 * plus the source XYZ. Kink filtering and end-return trimming reduce an upper boundary, and
 * hull-based or chain-based classifiers turn the result into hip section labels. Gable routing
 * combines a pick-based classifier, an optional forced or prompted choice and an independent
 * three-point trace test, then appends an audit block to a shared buffer. The diagnostic counters
 * and messages are instance fields that persist between calls until ResetRoofAiDiagnostics clears
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Newtonsoft.Json;
using RevitAIPlugin.Services;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Models;

namespace RevitAIPlugin.Commands
{
    public partial class RoofAICommand : IExternalCommand
    {
        /// <summary>
        /// Keeps both endpoints and every interior vertex where the heading changes by at least
        /// angleTolRad. The turn is measured against the original neighbours, not the kept ones, so
        /// a long gentle curve made of many small turns can lose all of its interior points. For
        /// example, (0,0),(1,0),(2,0.01) gives a turn of about 0.01 rad, so with a tolerance of
        /// 0.05 the middle point is dropped.
        /// </summary>
        private List<Tuple<double, double, XYZ>> RetainKinkPoints(List<Tuple<double, double, XYZ>> pts, double angleTolRad)
        {
            // Null yields a new empty list, but a list of two or fewer points is returned as the
            // same instance rather than a copy.
            if (pts == null || pts.Count <= 2) return pts ?? new List<Tuple<double, double, XYZ>>();
            var kept = new List<Tuple<double, double, XYZ>>();
            kept.Add(pts[0]);
            for (int i = 1; i < pts.Count - 1; i++)
            {
                var a = pts[i - 1];
                var b = pts[i];
                var c = pts[i + 1];
                double wIn = Math.Atan2(b.Item2 - a.Item2, b.Item1 - a.Item1);
                double wOut = Math.Atan2(c.Item2 - b.Item2, c.Item1 - b.Item1);
                double d = Math.Abs(wOut - wIn);
                // Folds the difference into [0, π] so headings on either side of ±π compare
                // correctly: wIn 3.1 and wOut -3.1 give a raw 6.2, which folds to about 0.083.
                if (d > Math.PI) d = 2.0 * Math.PI - d;
                if (d >= angleTolRad) kept.Add(b);
            }
            kept.Add(pts[pts.Count - 1]);
            return kept;
        }

        /// <summary>
        /// Trim obtuse turn-backs glued to the ends of the upper boundary. Drops end vertices whose turn is
        /// strongly backward on an end run, and those lifted above what the rest of the silhouette suggests.
        /// </summary>
        private List<Tuple<double, double, XYZ>> TrimUpperBoundaryEndReturns(List<Tuple<double, double, XYZ>> upperPts, out List<Tuple<double, double, XYZ>> rejected)
        {
            // rejected is always non-null and collects the removed end points in removal order.
            rejected = new List<Tuple<double, double, XYZ>>();
            if (upperPts == null) return new List<Tuple<double, double, XYZ>>();
            // Works on a copy, so the caller's list is never shortened.
            var pts = new List<Tuple<double, double, XYZ>>(upperPts);
            if (pts.Count < 3) return pts;

            double purlinFt = MmToFeet(PurlinSizeMm);
            double insetFt = MmToFeet(MonoPickInsetBelowTopMm);
            // An 80 mm allowance past the eave run before an end point counts as lying beyond it.
            double los = MmToFeet(80);
            const double syntheticTurnBack = 0.30;
            const double syntheticUpTurn = 0.45;

            // Wraps any angle into (-π, π], so turns and heading differences are signed and
            // comparable.
            Func<double, double> normAngleDiff = delta =>
            {
                double d = delta;
                while (d > Math.PI) d -= 2.0 * Math.PI;
                while (d <= -Math.PI) d += 2.0 * Math.PI;
                return d;
            };

            // Dominant eave direction — drops obtuse bat-wing wedges on either end.
            var refDirs = new List<Tuple<double, double, double>>();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double ddx = pts[i + 1].Item1 - pts[i].Item1;
                double ddy = pts[i + 1].Item2 - pts[i].Item2;
                double segL = Math.Sqrt(ddx * ddx + ddy * ddy);
                if (segL <= MmToFeet(1)) continue;
                refDirs.Add(Tuple.Create(Math.Atan2(ddy, ddx), segL, pts[i].Item1));
            }

            double refHeading = 0;
            double refHeading2 = 0;
            bool hasRefHeading2 = false;
            if (refDirs.Count > 0)
            {
                // A length-weighted histogram of 24 bins, each 15° wide, over (-π, π]. The
                // heaviest and runner-up bin centres become the reference eave headings. For
                // example, a heading of -π/2 falls in bin 6, whose centre is -π + 6.5·π/12.
                int binCount = 24;
                double binWidth = (Math.PI * 2.0) / binCount;
                var weights = new double[binCount];
                for (int ri = 0; ri < refDirs.Count; ri++)
                {
                    double a = normAngleDiff(refDirs[ri].Item1);
                    int bi = (int)Math.Floor((a + Math.PI) / binWidth);
                    // Clamping keeps a heading of exactly π, which would compute as bin 24, in the
                    // last bin.
                    if (bi < 0) bi = 0;
                    if (bi >= binCount) bi = binCount - 1;
                    weights[bi] += refDirs[ri].Item2;
                }

                // When a new maximum is found, the previous best becomes the runner-up. If bin 0
                // stays heaviest, second stays 0 and both reference headings coincide.
                int best = 0;
                int second = 0;
                for (int bi = 0; bi < binCount; bi++)
                {
                    if (weights[bi] > weights[best])
                    {
                        second = best;
                        best = bi;
                    }
                    else if (bi != best && weights[bi] > weights[second])
                    {
                        second = bi;
                    }
                }

                refHeading = -Math.PI + (best + 0.5) * binWidth;
                refHeading2 = -Math.PI + (second + 0.5) * binWidth;
                // Becomes true once any segment carries weight. Without it, isEave is false for
                // every heading.
                hasRefHeading2 = weights[best] > 0;
            }

            // A heading counts as an eave direction when it lies within 30° of either reference
            // heading.
            Func<double, bool> isEave = h => hasRefHeading2 && Math.Min(
                Math.Abs(normAngleDiff(h - refHeading)),
                Math.Abs(normAngleDiff(h - refHeading2))) < Math.PI / 6.0;

            // The eave run defaults to the first and last x. When eave segments exist, it narrows
            // to the span of their start x values, with 1 mm added on the right.
            double runMinX = pts[0].Item1;
            double runMaxX = pts[pts.Count - 1].Item1;
            if (refDirs.Count > 0 && hasRefHeading2)
            {
                var eaveXs = refDirs
                    .Where(d => isEave(d.Item1))
                    .ToList();
                if (eaveXs.Count > 0)
                {
                    runMinX = eaveXs.Min(d => d.Item3);
                    runMaxX = eaveXs.Max(d => d.Item3) + MmToFeet(1);
                }
            }

            // Right end: repeatedly tests the last three points and drops the last one until
            // nothing changes or only two points remain.
            bool changed = true;
            while (changed && pts.Count >= 3)
            {
                changed = false;
                int n = pts.Count;
                var a = pts[n - 3];
                var b = pts[n - 2];
                var c = pts[n - 1];
                double inAng = Math.Atan2(b.Item2 - a.Item2, b.Item1 - a.Item1);
                double outAng = Math.Atan2(c.Item2 - b.Item2, c.Item1 - b.Item1);
                double turn = normAngleDiff(outAng - inAng);
                // Positive when the end point c lies below its neighbour b.
                double vDy = b.Item2 - c.Item2;

                // A drop larger than one purlin depth removes c whatever its heading.
                bool wayUp = vDy > purlinFt;
                // Otherwise, a drop beyond the inset together with a turn of at least 0.5 rad, or
                // an outgoing heading steeper than -0.45 rad, removes c, but only when that
                // heading is not an eave direction.
                bool obtuseBacktrack = vDy > insetFt && (turn >= 0.5 || outAng < -syntheticUpTurn);
                // Also removes c when it sits more than 80 mm past the eave run and more than the
                // inset below b.
                bool farRightOnRun = c.Item1 > runMaxX + los && c.Item2 < b.Item2 - insetFt;
                bool breaksRefHeading = !isEave(outAng);

                if ((wayUp || (obtuseBacktrack && breaksRefHeading)) || farRightOnRun)
                {
                    rejected.Add(c);
                    pts.RemoveAt(n - 1);
                    changed = true;
                }
            }

            // Left end mirror: tests the first three points, measuring how far b rises above a and
            // whether the incoming heading climbs more steeply than 0.45 rad.
            changed = true;
            while (changed && pts.Count >= 3)
            {
                changed = false;
                var a = pts[0];
                var b = pts[1];
                var c = pts[2];
                double inAng = Math.Atan2(b.Item2 - a.Item2, b.Item1 - a.Item1);
                double outAng = Math.Atan2(c.Item2 - b.Item2, c.Item1 - b.Item1);
                double turn = normAngleDiff(outAng - inAng);
                double vDy = b.Item2 - a.Item2;

                bool wayUp = vDy > purlinFt;
                bool obtuseBacktrack = vDy > insetFt && (turn >= 0.5 || inAng > syntheticUpTurn);
                bool farLeftOnRun = a.Item1 < runMinX - los && a.Item2 < b.Item2 - insetFt;
                bool breaksRefHeading = !isEave(inAng);

                if ((wayUp || (obtuseBacktrack && breaksRefHeading)) || farLeftOnRun)
                {
                    rejected.Add(a);
                    pts.RemoveAt(0);
                    changed = true;
                }
            }
            // If the input had at least three points, at least two remain after trimming.
            return pts;
        }

        /// <summary>
        /// The center is projected onto the view plane first. size is the half-extent along each
        /// view axis, so each red diagonal is 2·size·√2 long.
        /// </summary>
        private void DrawDebugXMarker(Document doc, View view, XYZ center, double size)
        {
            XYZ c = ProjectPointToViewPlane(view, center);
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            XYZ p1 = c - right * size - up * size;
            XYZ p2 = c + right * size + up * size;
            XYZ p3 = c - right * size + up * size;
            XYZ p4 = c + right * size - up * size;
            CreateRedDebugDetailLine(doc, view, p1, p2);
            CreateRedDebugDetailLine(doc, view, p3, p4);
        }

        /// <summary>
        /// Draws a blue, weight-4 detail line that is brought to the front. As with any Revit
        /// element creation, this needs an open transaction.
        /// </summary>
        private void CreateBlueDebugDetailLine(Document doc, View view, XYZ p1, XYZ p2)
        {
            p1 = ProjectPointToViewPlane(view, p1);
            p2 = ProjectPointToViewPlane(view, p2);
            // Lines shorter than 0.0001 ft after projection are skipped and are not counted.
            if (p1.DistanceTo(p2) < 0.0001) return;

            DetailCurve dc = doc.Create.NewDetailCurve(view, Line.CreateBound(p1, p2));
            // Shared counter reported by BuildRoofAiDiagnosticsSummary. It keeps growing until
            // ResetRoofAiDiagnostics runs.
            _detailLinesCreated++;

            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(new Color(0, 80, 255));
            ogs.SetCutLineColor(new Color(0, 80, 255));
            ogs.SetProjectionLineWeight(4);
            ogs.SetCutLineWeight(4);
            view.SetElementOverrides(dc.Id, ogs);
            DetailElementOrderUtils.BringToFront(doc, view, dc.Id);
        }

        /// <summary>
        /// Only the upper chain decides the label; lowerPts is checked just for having at least two
        /// points. For two upper points, 10.00 ft and 10.05 ft differ by about 15 mm, which is
        /// within 20 mm, so the result is "Hip Section 01".
        /// </summary>
        private string ClassifyHipBoundaryTypeFromChains(List<Tuple<double, double, XYZ>> upperPts, List<Tuple<double, double, XYZ>> lowerPts)
        {
            if (upperPts == null || lowerPts == null || upperPts.Count < 2 || lowerPts.Count < 2)
                return "Unknown";
            if (upperPts.Count == 2)
            {
                double yDelta = Math.Abs(upperPts[1].Item2 - upperPts[0].Item2);
                if (yDelta <= MmToFeet(20))
                    return "Hip Section 01";
                return "Hip Section 01 Type 2";
            }
            if (upperPts.Count >= 3)
                return "Hip Section 01 Type 2";
            return "Hip Section 02";
        }

        /// <summary>
        /// Convex hull by Andrew's monotone chain. Points are sorted by x then y, and the lower and
        /// upper chains are built with a cross-product test. The result runs counter-clockwise from
        /// the lowest-x point.
        /// </summary>
        private static List<Tuple<double, double, XYZ>> BuildHipBoundaryHull(List<Tuple<double, double, XYZ>> ptsIn)
        {
            if (ptsIn == null || ptsIn.Count < 3) return null;

            // Positive when o→a→b turns counter-clockwise. Popping on ≤ 0 discards collinear and
            // duplicate points, so only strict corners survive.
            double Cross(Tuple<double, double, XYZ> o, Tuple<double, double, XYZ> a, Tuple<double, double, XYZ> b)
                => (a.Item1 - o.Item1) * (b.Item2 - o.Item2) - (a.Item2 - o.Item2) * (b.Item1 - o.Item1);

            var pts = ptsIn.OrderBy(p => p.Item1).ThenBy(p => p.Item2).ToList();
            var lower = new List<Tuple<double, double, XYZ>>();
            foreach (var p in pts)
            {
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }

            var upper = new List<Tuple<double, double, XYZ>>();
            for (int i = pts.Count - 1; i >= 0; i--)
            {
                var p = pts[i];
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }

            if (lower.Count == 0 || upper.Count == 0) return null;
            // Each chain ends on the other chain's first point, so dropping both last entries
            // avoids duplicating the two extreme points.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            // Fully collinear input collapses to two points, so the method returns null instead of
            // a degenerate hull.
            if (lower.Count < 3) return null;
            return lower;
        }

        /// <summary>
        /// A three-corner hull is read as "Hip Section 02". Otherwise, the method looks for a flat
        /// top edge whose ends both lie within the inset band of the highest point and within that
        /// band of each other.
        /// </summary>
        private string ClassifyHipBoundaryType(List<Tuple<double, double, XYZ>> hull)
        {
            if (hull == null || hull.Count < 3) return "Unknown";
            int n = hull.Count;
            if (n == 3) return "Hip Section 02";

            double maxY = hull.Max(p => p.Item2);
            double faceMarginFt = MmToFeet(MonoPickInsetBelowTopMm);
            double faceBandFt = MmToFeet(MonoPickInsetBelowTopMm);
            int topFaceSegments = 0;
            for (int i = 0; i < n; i++)
            {
                var a = hull[i];
                var b = hull[(i + 1) % n];
                bool aOnTop = a.Item2 >= (maxY - faceMarginFt);
                bool bOnTop = b.Item2 >= (maxY - faceMarginFt);
                bool sameFace = Math.Abs(a.Item2 - b.Item2) <= faceBandFt;
                if (aOnTop && bOnTop && sameFace) topFaceSegments++;
            }

            if (topFaceSegments >= 1)
            {
                double minX = hull.Min(p => p.Item1);
                double maxX = hull.Max(p => p.Item1);
                double midX = (minX + maxX) * 0.5;
                // Points exactly at midX belong to both halves. For a hull with a flat top running
                // from x=0 to x=10 at y=3, both sides peak at 3, so the result is "Hip Section
                // 01".
                var leftHigh = hull.Where(p => p.Item1 <= midX).OrderByDescending(p => p.Item2).FirstOrDefault();
                var rightHigh = hull.Where(p => p.Item1 >= midX).OrderByDescending(p => p.Item2).FirstOrDefault();
                if (leftHigh != null && rightHigh != null && Math.Abs(leftHigh.Item2 - rightHigh.Item2) <= MmToFeet(20))
                    return "Hip Section 01";

                return "Hip Section 01 Type 2";
            }

            return "Unknown";
        }

        /// <summary>
        /// Clears the shared counters, the failure text and the audit buffer that drawing methods
        /// accumulate into. Call it before a run so the summary reflects only that run.
        /// </summary>
        private void ResetRoofAiDiagnostics()
        {
            _filledRegionsCreated = 0;
            _filledRegionsFailed = 0;
            _detailLinesCreated = 0;
            _filledRegionFailureMessages.Clear();
            _gableKingpostAlignmentReport = "n/a";
            _lastRoofDrawFailureReason = "";
            _lastRoofDrawAuditExtras.Clear();
        }

        private string BuildRoofAiDiagnosticsSummary()
        {
            string s = "FilledRegions created: " + _filledRegionsCreated + "\n";
            s += "FilledRegions failed: " + _filledRegionsFailed + "\n";
            s += "Detail lines created: " + _detailLinesCreated + "\n";
            s += _gableKingpostAlignmentReport;
            if (_filledRegionFailureMessages.Count > 0)
            {
                string blob = string.Join("\n", _filledRegionFailureMessages);
                // The error list is capped at 3500 characters, followed by a truncation marker, so
                // the summary stays readable.
                if (blob.Length > 3500) blob = blob.Substring(0, 3500) + "\n…(truncated)";
                s += "\n\nFilledRegion errors:\n" + blob;
            }
            return s;
        }

        private void DrawGableBySectionView(Document doc, View view, XYZ left, XYZ right, XYZ ridge, Element roof,
            GableSectionViewKind? forceSection = null, bool suppressInternalClassificationUi = false)
        {
            double tOut; double uOut; double vOut;
            // Precedence: a forced kind wins, then the classifier result, and the user is prompted
            // only when the result is Uncertain and UI is allowed. With UI suppressed, Uncertain
            // stays and falls through to the Fink path.
            GableSectionViewKind effective = ClassifyGableSectionView(view, roof, left, right, out tOut, out uOut, out vOut);
            if (forceSection.HasValue)
                effective = forceSection.Value;
            else if (effective == GableSectionViewKind.Uncertain && !suppressInternalClassificationUi)
                effective = PromptGableSectionView();

            int gPhysTpc;
            int gPhysSegs;
            double gPhysLs;
            double gPhysRs;
            bool gPhysOpp;
            int gPhysRidgeBetween;
            bool gPhysRidgeStrict;
            bool gPhysLooksFront;
            // The physical trace is always evaluated, so every route writes a complete audit
            // record.
            EvaluateGablePhysicalFrontLikeTrace(roof, view, out gPhysTpc, out gPhysSegs, out gPhysLs, out gPhysRs,
                out gPhysOpp, out gPhysRidgeBetween, out gPhysRidgeStrict, out gPhysLooksFront);

            if (effective == GableSectionViewKind.Side)
            {
                // The classifier says Side but the trace looks like a gable front, so nothing is
                // drawn and the conflict is recorded as the failure reason.
                if (gPhysLooksFront)
                {
                    _lastRoofDrawFailureReason = "GableSectionOrientationConflict";
                    AppendGableSectionRoutingAudit(roof, effective, gPhysTpc, gPhysSegs, gPhysLs, gPhysRs, gPhysOpp,
                        gPhysRidgeBetween, gPhysRidgeStrict, gPhysLooksFront, routingConflict: true,
                        finalRoute: "SkippedOrientationConflict", graphicsCreated: false,
                        failureReason: "GableSectionOrientationConflict");
                    return;
                }

                AppendGableSectionRoutingAudit(roof, effective, gPhysTpc, gPhysSegs, gPhysLs, gPhysRs, gPhysOpp,
                    gPhysRidgeBetween, gPhysRidgeStrict, gPhysLooksFront, routingConflict: false,
                    finalRoute: "SideRepeat", graphicsCreated: true, failureReason: "");
                DrawGableSideRepeatView(doc, view, left, right, roof);
                return;
            }

            string finkFail;
            bool created = TryDrawFinkGableTruss(doc, view, left, right, ridge, roof, alignTopChordsToLowerRoofCutBoundary: true, out finkFail);
            // An earlier failure reason is overwritten only when the Fink attempt reports one.
            if (!created && !string.IsNullOrEmpty(finkFail))
                _lastRoofDrawFailureReason = finkFail;
            AppendGableSectionRoutingAudit(roof, effective, gPhysTpc, gPhysSegs, gPhysLs, gPhysRs, gPhysOpp,
                gPhysRidgeBetween, gPhysRidgeStrict, gPhysLooksFront, routingConflict: false,
                finalRoute: "FrontFink", graphicsCreated: created,
                failureReason: created ? "" : (finkFail ?? ""));
        }

        /// <summary>
        /// Uses the same section polyline extraction as Front Fink to classify whether this section looks
        /// like a physical gable/front silhouette independent of the pick-based classifier.
        /// </summary>
        private void EvaluateGablePhysicalFrontLikeTrace(Element roof, View view,
            out int upperTracePointCount, out int traceSegmentCount,
            out double leftSlope, out double rightSlope,
            out bool slopesOppositeSign, out int ridgeCandidateCount,
            out bool ridgeStrictlyBetweenTraceEnds, out bool physicalTraceLooksFront)
        {
            // All outputs are reset first, so every early return reports zeros and false.
            upperTracePointCount = 0;
            traceSegmentCount = 0;
            leftSlope = 0;
            rightSlope = 0;
            slopesOppositeSign = false;
            ridgeCandidateCount = 0;
            ridgeStrictlyBetweenTraceEnds = false;
            physicalTraceLooksFront = false;

            List<XYZ> up;
            int traceInfoA, traceInfoB;
            if (!TryBuildUpperRoofSectionTrace(roof, view, out up, out traceInfoA, out traceInfoB) || up == null || up.Count < 2)
                return;

            upperTracePointCount = up.Count;
            traceSegmentCount = up.Count - 1;
            // Only a trace of exactly three points, read as eave, ridge and eave, can qualify as a
            // front.
            if (up.Count != 3)
                return;

            double u1 = GetSectionU(view, up[0]);
            double v1 = GetSectionV(view, up[0]);
            double u2 = GetSectionU(view, up[1]);
            double v2 = GetSectionV(view, up[1]);
            double u3 = GetSectionU(view, up[2]);
            double v3 = GetSectionV(view, up[2]);

            double du1 = u2 - u1;
            double du2 = u3 - u2;
            if (System.Math.Abs(du1) <= 1e-9 || System.Math.Abs(du2) <= 1e-9)
                return;

            // Slopes are dv/du in section coordinates. For u = 0, 5, 10 and v = 0, 2, 0, they are
            // 0.4 and -0.4: opposite signs, a peak in the middle, and u increasing, so the trace
            // looks like a front.
            leftSlope = (v2 - v1) / du1;
            rightSlope = (v3 - v2) / du2;
            slopesOppositeSign = (System.Math.Sign(leftSlope) != 0 && System.Math.Sign(rightSlope) != 0 &&
                System.Math.Sign(leftSlope) != System.Math.Sign(rightSlope));

            if (v2 > v1 && v2 > v3)
                ridgeCandidateCount = 1;
            // Requires u to increase along the trace, so a trace ordered from right to left does
            // not qualify.
            ridgeStrictlyBetweenTraceEnds = u1 < u2 && u2 < u3;

            physicalTraceLooksFront = upperTracePointCount == 3 &&
                traceSegmentCount == 2 &&
                slopesOppositeSign &&
                ridgeCandidateCount == 1 &&
                ridgeStrictlyBetweenTraceEnds;
        }

        private void AppendGableSectionRoutingAudit(Element roof, GableSectionViewKind classifierKind,
            int upperTracePointCount, int traceSegmentCount, double leftSlope, double rightSlope,
            bool slopesOppositeSign, int ridgeCandidateCount, bool ridgeStrictlyBetweenTraceEnds,
            bool physicalTraceLooksFront, bool routingConflict, string finalRoute, bool graphicsCreated,
            string failureReason)
        {
            // Adds one key=value block per routing decision. Slopes use up to six decimals in the
            // current culture's format, and RoofId is 0 when roof is null.
            string kindName = classifierKind == GableSectionViewKind.Side ? "Side" :
                classifierKind == GableSectionViewKind.Front ? "Front" : "Uncertain";
            _lastRoofDrawAuditExtras.AppendLine("GABLE SECTION ROUTING AUDIT");
            _lastRoofDrawAuditExtras.AppendLine("---------------------------");
            _lastRoofDrawAuditExtras.AppendLine("RoofId=" + (roof != null ? GalroLiaElementIdCompat.GetValue(roof.Id).ToString() : "0"));
            _lastRoofDrawAuditExtras.AppendLine("ClassifierKind=" + kindName);
            _lastRoofDrawAuditExtras.AppendLine("UpperTracePointCount=" + upperTracePointCount);
            _lastRoofDrawAuditExtras.AppendLine("TraceSegmentCount=" + traceSegmentCount);
            _lastRoofDrawAuditExtras.AppendLine("LeftSlope=" + leftSlope.ToString("0.######"));
            _lastRoofDrawAuditExtras.AppendLine("RightSlope=" + rightSlope.ToString("0.######"));
            _lastRoofDrawAuditExtras.AppendLine("SlopesOppositeSign=" + (slopesOppositeSign ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("RidgeCandidateCount=" + ridgeCandidateCount);
            _lastRoofDrawAuditExtras.AppendLine("RidgeStrictlyBetweenTraceEnds=" + (ridgeStrictlyBetweenTraceEnds ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("PhysicalTraceLooksFront=" + (physicalTraceLooksFront ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("RoutingConflict=" + (routingConflict ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("FinalRoute=" + finalRoute);
            _lastRoofDrawAuditExtras.AppendLine("GraphicsCreated=" + (graphicsCreated ? "yes" : "no"));
            _lastRoofDrawAuditExtras.AppendLine("FailureReason=" + failureReason);
        }

        private MonoSectionDrawResult DrawMonoBySectionView(Document doc, View view, XYZ left, XYZ right, XYZ ridge,
            Element roof, double pitchRad,
            GableSectionViewKind? forceSection = null, bool suppressInternalClassificationUi = false)
        {
            // Starts with nothing created; the side-repeat or truss path fills in and returns this
            // result.
            MonoSectionDrawResult R = new MonoSectionDrawResult { Created = false, ComponentsCreated = 0, FilledRegionsCreated = 0, FilledRegionsFailed = 0, DetailLinesCreated = 0 };
            XYZ up = view.UpDirection.Normalize();
            double width = left.DistanceTo(right);
            double pitch = pitchRad;
            XYZ dirXY = null;
            if (_roofTypeClassification != null)
            {
                // The classifier's slope replaces the given pitch only when it exceeds 0.5°.
                if (_roofTypeClassification.SlopeAngleRadiansXY > DegToRad(0.5)) pitch = _roofTypeClassification.SlopeAngleRadiansXY;
                dirXY = _roofTypeClassification.DominantSlopeDirectionXY;
            }
            // Fallback direction: the horizontal view right vector, reversed when the roof slopes
            // against it in this view.
            if (dirXY == null || dirXY.GetLength() < 1e-9)
            {
                int slopeSign = RoofTypeClassifier.GetViewSlopeSign(roof, view);
                XYZ db = FlattenHorizontal(view.RightDirection);
                dirXY = (slopeSign >= 0) ? db : (-db);
            }

            // For example, a width of 6 ft at a 15° pitch gives a rise of 6·tan 15° ≈ 1.61 ft. The
            // high top sits above the pick on the side the slope direction points toward, and the
            // low bottom is the opposite pick.
            double rise = width * Math.Tan(pitch);
            int signyt = GetMonoSlopeSignInSection(view, dirXY);
            XYZ hiT = (signyt >= 0) ? (right + up * rise) : (left + up * rise);
            XYZ loB = (signyt >= 0) ? left : right;

            double sepInfer;
            MonoSectionViewKind sec = ClassifyMonoSectionView(view, dirXY, out sepInfer);
            R.MonoAlongAcrossInferredInches = sepInfer;

            if (forceSection.HasValue)
            {
                // A forced gable kind maps directly onto the matching mono kind.
                sec = forceSection.Value == GableSectionViewKind.Side ? MonoSectionViewKind.Side
                    : forceSection.Value == GableSectionViewKind.Front ? MonoSectionViewKind.Front
                    : MonoSectionViewKind.Uncertain;
                R.MonoAlongAcrossPickedMode = "Manual force";
            }
            else if (sec == MonoSectionViewKind.Uncertain)
            {
                if (!suppressInternalClassificationUi)
                {
                    sec = PromptMonoSectionView() == GableSectionViewKind.Side ? MonoSectionViewKind.Side : MonoSectionViewKind.Front;
                    R.MonoAlongAcrossPickedMode = "Manual fallback";
                }
                else
                {
                    // With UI suppressed, an uncertain mono section defaults to the across-slope
                    // (front) truss.
                    sec = MonoSectionViewKind.Front;
                    R.MonoAlongAcrossPickedMode = "Across slope (default)";
                }
            }
            else
            {
                R.MonoAlongAcrossPickedMode = (sec == MonoSectionViewKind.Front) ? "Across slope" : "Along slope";
            }

            if (sec == MonoSectionViewKind.Side)
            {
                // The side-repeat path returns its own result. Afterwards the picked mode is
                // filled in only if it is missing, and the inferred separation is restored.
                R = DrawMonoSideRepeatView(doc, view, left, right, roof, R);
                R.MonoAlongAcrossPickedMode = R.MonoAlongAcrossPickedMode ?? "Along slope";
                R.MonoAlongAcrossInferredInches = sepInfer;
                return R;
            }

            return DrawMonoSection01Truss(doc, view, left, right, loB, hiT, roof, pitch, dirXY, R);
        }

        /// <summary>
        /// Drops Z and normalises. Null input or a vertical vector yields BasisX.
        /// </summary>
        private static XYZ FlattenHorizontal(XYZ v)
        {
            if (v == null) return XYZ.BasisX;
            var z = new XYZ(v.X, v.Y, 0);
            if (z.GetLength() < 1e-9) return XYZ.BasisX;
            return z.Normalize();
        }

        /// <summary>
        /// Returns +1 when the horizontal slope direction points along the view's right direction,
        /// with a perpendicular direction also giving +1, and -1 otherwise. Null input gives +1.
        /// For example, view right (1,0,0) and slope (-0.7,0.7,0) give a dot product of -0.7, so
        /// the result is -1.
        /// </summary>
        private static int GetMonoSlopeSignInSection(View view, XYZ dominantSlopeDirectionXY)
        {
            if (view == null || dominantSlopeDirectionXY == null) return 1;
            XYZ di = FlattenHorizontal(dominantSlopeDirectionXY);
            XYZ sc = FlattenHorizontal(view.RightDirection);
            return di.DotProduct(sc) >= 0 ? 1 : -1;
        }
    }
}
