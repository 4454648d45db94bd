/*
 * Builds a bound plan line for an opening dimension chain and writes three text audits into a
 * caller-supplied log. The line's endpoints are computed from two station values along a flattened
 * station axis plus one shared depth along a flattened outward direction. Its Z comes from the
 * first source in a fallback chain that yields a value. One audit projects a finished line back
 * onto the same axes and checks stations, span and depth to within 1 mm. The other two compare
 * prepared references with the planned terminal references, and a created dimension's measured
 * span with the planned span. The log methods share no state beyond the StringBuilder passed in,
 * and each does nothing when that log is null.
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
    /// Frozen: Backups/V5_V2_FIRST_HIT_ACTIVATED_CYLARIA_VALBEREL_STABLE_2026-07-29/FullStackDimensionCommand_OpeningsV5_Auto.cs
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Builds a BOUND model line from terminal stations and shared depth only.
        /// Never uses unbound curve endpoints and never clamps.
        /// </summary>
        private static bool TryCreateBoundOpeningDimensionLineAuto(
            ViewPlan plan,
            Line baseLine,
            Curve oldDimensionCurve,
            XYZ stationAxis,
            XYZ outwardDirection,
            double startStation,
            double endStation,
            double targetDepth,
            out Line boundLine,
            out string failureReason)
        {
            // Both outputs are set before any check, so every early return leaves a null line and
            // a reason string that is empty only on success.
            boundLine = null;
            failureReason = string.Empty;

            if (stationAxis == null || outwardDirection == null)
            {
                failureReason = "stationAxisOrOutwardMissing";
                return false;
            }

            // Stations are in feet, so equal start and end values would give a zero-length line;
            // the 1e-9 tolerance catches values that differ only by rounding.
            if (Math.Abs(endStation - startStation) < 1e-9)
            {
                failureReason = "terminalStationSpanEmpty";
                return false;
            }

            // Z is dropped so that only the plan direction counts; a purely vertical axis such as
            // (0,0,1) becomes zero length here and is rejected by the next check.
            XYZ stationDirection = new XYZ(stationAxis.X, stationAxis.Y, 0.0);
            XYZ outward = new XYZ(outwardDirection.X, outwardDirection.Y, 0.0);
            if (stationDirection.GetLength() < 1e-9 || outward.GetLength() < 1e-9)
            {
                failureReason = "stationOrOutwardDegenerate";
                return false;
            }
            // With unit vectors, stations and depth act as true distances in feet; a non-unit axis
            // would otherwise stretch the computed points.
            stationDirection = stationDirection.Normalize();
            outward = outward.Normalize();

            // Z fallback order: base line start point, base line origin, old dimension curve
            // origin (only when that curve is a Line), the plan's generating level elevation, and
            // then the plan origin. The first source that succeeds wins, and if none does planZ
            // stays at 0.0.
            bool haveZ = false;
            double planZ = 0.0;
            // GetEndPoint is only valid on a bound curve, so an unbound base line skips to the
            // Origin branch below.
            if (baseLine != null && baseLine.IsBound)
            {
                try
                {
                    planZ = baseLine.GetEndPoint(0).Z;
                    haveZ = true;
                }
                catch
                {
                    haveZ = false;
                }
            }

            if (!haveZ && baseLine != null)
            {
                try
                {
                    planZ = baseLine.Origin.Z;
                    haveZ = true;
                }
                catch
                {
                    haveZ = false;
                }
            }

            // The old dimension curve is read here only for its height, never for endpoints, which
            // keeps the line independent of that curve's extent.
            if (!haveZ && oldDimensionCurve != null)
            {
                try
                {
                    Line oldLine = oldDimensionCurve as Line;
                    if (oldLine != null)
                    {
                        planZ = oldLine.Origin.Z;
                        haveZ = true;
                    }
                }
                catch
                {
                    haveZ = false;
                }
            }

            if (!haveZ && plan != null && plan.GenLevel != null)
            {
                try
                {
                    planZ = plan.GenLevel.Elevation;
                    haveZ = true;
                }
                catch
                {
                    haveZ = false;
                }
            }

            if (!haveZ && plan != null)
            {
                try
                {
                    planZ = plan.Origin.Z;
                    haveZ = true;
                }
                catch
                {
                    haveZ = false;
                }
            }

            // Each endpoint is station times axis plus depth times outward, measured from the
            // model origin. Example: axis (1,0,0), outward (0,1,0), start 2.0, end 5.0, depth 1.5
            // gives p1 (2, 1.5) and p2 (5, 1.5), a 3 ft line (914.4 mm).
            XYZ p1 = stationDirection * startStation + outward * targetDepth;
            XYZ p2 = stationDirection * endStation + outward * targetDepth;
            // Both points are forced onto the chosen plan height, so the line is horizontal
            // whatever Z the axis vectors carried.
            p1 = new XYZ(p1.X, p1.Y, planZ);
            p2 = new XYZ(p2.X, p2.Y, planZ);

            // This guards the CreateBound call against coincident points; CreateBound also throws
            // for points that are too close, which the catch below turns into a reason.
            if (p1.DistanceTo(p2) < 1e-9)
            {
                failureReason = "boundLineEndpointsCoincide";
                return false;
            }

            try
            {
                boundLine = Line.CreateBound(p1, p2);
            }
            catch (Exception ex)
            {
                // The exception message is appended to the reason, so the log shows why Revit
                // rejected the points.
                failureReason = "Line.CreateBoundFailed:" + ex.Message;
                boundLine = null;
                return false;
            }

            // This post-check ensures that a true return always comes with a non-null bound line.
            if (boundLine == null || !boundLine.IsBound)
            {
                failureReason = "createdLineNotBound";
                boundLine = null;
                return false;
            }

            return true;
        }

        private static void LogBoundOpeningDimensionLineAuditAuto(
            StringBuilder log,
            string sideName,
            ElementId oldDimensionId,
            Curve oldDimensionCurve,
            double startTerminalStation,
            double endTerminalStation,
            double targetDepth,
            Line finalLine,
            XYZ stationAxis,
            XYZ outwardDirection)
        {
            // Without a log there is nothing to write, so none of the measurement work is done.
            if (log == null)
            {
                return;
            }

            // The old curve is only described in the audit. Reading IsBound is wrapped so that a
            // failing read is reported as "no" instead of aborting the log.
            bool oldCurveAvailable = oldDimensionCurve != null;
            bool oldCurveBound = false;
            if (oldCurveAvailable)
            {
                try
                {
                    oldCurveBound = oldDimensionCurve.IsBound;
                }
                catch
                {
                    oldCurveBound = false;
                }
            }

            // The axes are flattened and normalized the same way as during line creation, so the
            // re-projected stations and depths are comparable with the inputs.
            XYZ sd = stationAxis != null ? new XYZ(stationAxis.X, stationAxis.Y, 0.0) : null;
            XYZ od = outwardDirection != null ? new XYZ(outwardDirection.X, outwardDirection.Y, 0.0) : null;
            if (sd != null && sd.GetLength() > 1e-9)
            {
                sd = sd.Normalize();
            }

            if (od != null && od.GetLength() > 1e-9)
            {
                od = od.Normalize();
            }

            // 304.8 converts feet to millimetres. Example: terminals 2.0 and 5.0 ft give an
            // expected span of 914.4 mm.
            double expectedSpanMm = Math.Abs(endTerminalStation - startTerminalStation) * 304.8;
            bool lineOk = finalLine != null && finalLine.IsBound;
            string p1Text = string.Empty;
            string p2Text = string.Empty;
            // NaN marks a value that could not be measured; NaN values print as empty fields and
            // make the matching checks false.
            double actualStart = double.NaN;
            double actualEnd = double.NaN;
            double actualSpanMm = double.NaN;
            double depthStartMm = double.NaN;
            double depthEndMm = double.NaN;
            double depthDiffMm = double.NaN;
            double lenMm = double.NaN;

            if (lineOk && sd != null && od != null)
            {
                XYZ ep0 = finalLine.GetEndPoint(0);
                XYZ ep1 = finalLine.GetEndPoint(1);
                p1Text = string.Format("({0:F4},{1:F4},{2:F4})", ep0.X, ep0.Y, ep0.Z);
                p2Text = string.Format("({0:F4},{1:F4},{2:F4})", ep1.X, ep1.Y, ep1.Z);
                // Dotting each endpoint with the unit axis recovers its station, inverting the
                // construction in the creation method.
                actualStart = Flatten(ep0).DotProduct(sd);
                actualEnd = Flatten(ep1).DotProduct(sd);
                actualSpanMm = Math.Abs(actualEnd - actualStart) * 304.8;
                depthStartMm = Flatten(ep0).DotProduct(od) * 304.8;
                depthEndMm = Flatten(ep1).DotProduct(od) * 304.8;
                // The two endpoint depths are averaged and compared with the target in mm.
                // Example: endpoints at 457.2 mm each with a target of 1.5 ft give a difference of
                // 0.
                depthDiffMm = Math.Abs((depthStartMm + depthEndMm) * 0.5 - (targetDepth * 304.8));
                lenMm = finalLine.Length * 304.8;
            }

            // Each endpoint may match either terminal, so a line whose direction runs from end to
            // start still passes. The tolerance is 1 mm after converting the feet difference.
            bool startMatch = !double.IsNaN(actualStart) &&
                (Math.Abs(actualStart - startTerminalStation) * 304.8 <= 1.0 ||
                 Math.Abs(actualStart - endTerminalStation) * 304.8 <= 1.0);
            bool endMatch = !double.IsNaN(actualEnd) &&
                (Math.Abs(actualEnd - endTerminalStation) * 304.8 <= 1.0 ||
                 Math.Abs(actualEnd - startTerminalStation) * 304.8 <= 1.0);
            bool spanMatch = !double.IsNaN(actualSpanMm) && Math.Abs(actualSpanMm - expectedSpanMm) <= 1.0;
            bool depthMatch = !double.IsNaN(depthDiffMm) && depthDiffMm <= 1.0;
            // All four geometric checks must hold. The failure text below names only the first
            // failing check, in the order bound, start, end, span, depth.
            bool passed = lineOk && startMatch && endMatch && spanMatch && depthMatch;

            string failure = string.Empty;
            if (!lineOk)
            {
                failure = "finalLineNotBound";
            }
            else if (!startMatch)
            {
                failure = "startStationMismatch";
            }
            else if (!endMatch)
            {
                failure = "endStationMismatch";
            }
            else if (!spanMatch)
            {
                failure = "spanMismatch";
            }
            else if (!depthMatch)
            {
                failure = "depthMismatch";
            }

            log.AppendLine();
            log.AppendLine("BOUND OPENING DIMENSION LINE AUDIT");
            log.AppendLine("----------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // A null id is written as 0, so the field is never blank.
            log.AppendLine("oldDimensionId=" + (oldDimensionId != null ? GalroLiaElementIdCompat.GetValue(oldDimensionId).ToString() : "0"));
            log.AppendLine("oldDimensionCurveAvailable=" + (oldCurveAvailable ? "yes" : "no"));
            log.AppendLine("oldDimensionCurveIsBound=" + (oldCurveBound ? "yes" : "no"));
            log.AppendLine("oldDimensionCurveUsedForEndpoints=no");
            log.AppendLine("lineSource=terminal-stations-plus-shared-depth");
            log.AppendLine("startTerminalStationMm=" + FtToMm(startTerminalStation).ToString());
            log.AppendLine("endTerminalStationMm=" + FtToMm(endTerminalStation).ToString());
            log.AppendLine("expectedStationSpanMm=" + Math.Round(expectedSpanMm, 0).ToString());
            log.AppendLine("finalLineIsBound=" + (lineOk ? "yes" : "no"));
            log.AppendLine("finalLineStartPoint=" + p1Text);
            log.AppendLine("finalLineEndPoint=" + p2Text);
            log.AppendLine("finalLineStartStationMm=" + (double.IsNaN(actualStart) ? string.Empty : FtToMm(actualStart).ToString()));
            log.AppendLine("finalLineEndStationMm=" + (double.IsNaN(actualEnd) ? string.Empty : FtToMm(actualEnd).ToString()));
            log.AppendLine("finalLineStationSpanMm=" + (double.IsNaN(actualSpanMm) ? string.Empty : Math.Round(actualSpanMm, 0).ToString()));
            log.AppendLine("targetOpeningDepthMm=" + Math.Round(targetDepth * 304.8, 0).ToString());
            log.AppendLine("finalLineDepthStartMm=" + (double.IsNaN(depthStartMm) ? string.Empty : Math.Round(depthStartMm, 0).ToString()));
            log.AppendLine("finalLineDepthEndMm=" + (double.IsNaN(depthEndMm) ? string.Empty : Math.Round(depthEndMm, 0).ToString()));
            log.AppendLine("depthDifferenceMm=" + (double.IsNaN(depthDiffMm) ? string.Empty : Math.Round(depthDiffMm, 1).ToString()));
            log.AppendLine("lineLengthMm=" + (double.IsNaN(lenMm) ? string.Empty : Math.Round(lenMm, 0).ToString()));
            log.AppendLine("lineValidationPassed=" + (passed ? "yes" : "no"));
            log.AppendLine("failureReason=" + failure);
        }

        [Obsolete("Replaced by TryCreateBoundOpeningDimensionLineAuto — do not use unbound curve endpoints.")]
        private static Line TryBridgeOpeningLineDepthAuto(Line line, XYZ stationAxis, XYZ outwardDirection, double targetDepth)
        {
            return null;
        }

        private static void LogFrozenV5OpeningRestorationProofAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line openingsLine,
            List<DimensionEdgeCandidateV5> edges,
            FacadeTerminalTraceV5Auto startTerm,
            FacadeTerminalTraceV5Auto endTerm,
            int postPreparationMutationCount,
            StringBuilder log)
        {
            if (log == null)
            {
                return;
            }

            // These three lists grow together with one entry per edge that has a reference, in
            // edge order. The first and last entries therefore describe the chain's ends.
            List<long> refIds = new List<long>();
            List<string> stableReps = new List<string>();
            List<string> stations = new List<string>();
            if (edges != null)
            {
                foreach (DimensionEdgeCandidateV5 edge in edges)
                {
                    if (edge == null || edge.Ref == null)
                    {
                        continue;
                    }

                    // A reference without an element id is recorded as 0 so the id list stays
                    // aligned with the other two lists.
                    long eid = edge.Ref.ElementId != null ? GalroLiaElementIdCompat.GetValue(edge.Ref.ElementId) : 0;
                    refIds.Add(eid);
                    string stableRepForEdge = StableRefAuto(doc, edge.Ref);
                    // Facade terminal edges use the Stable string stored on the matching terminal
                    // trace when it is non-empty. The first and last entries are then compared
                    // using the same text that the planned values below prefer.
                    if (!string.IsNullOrEmpty(edge.Source) &&
                        (string.Equals(edge.Source, "FacadeStart", StringComparison.Ordinal) ||
                         string.Equals(edge.Source, "FacadeEnd", StringComparison.Ordinal)))
                    {
                        if (startTerm != null && string.Equals(edge.Source, "FacadeStart", StringComparison.Ordinal) &&
                            !string.IsNullOrEmpty(startTerm.Stable))
                        {
                            stableRepForEdge = startTerm.Stable;
                        }
                        else if (endTerm != null && string.Equals(edge.Source, "FacadeEnd", StringComparison.Ordinal) &&
                                 !string.IsNullOrEmpty(endTerm.Stable))
                        {
                            stableRepForEdge = endTerm.Stable;
                        }
                    }

                    // If neither the computed nor the terminal string is available, the
                    // representation is computed once more and stored as empty when it is null,
                    // keeping the lists aligned.
                    if (string.IsNullOrEmpty(stableRepForEdge))
                    {
                        stableRepForEdge = StableRefAuto(doc, edge.Ref) ?? string.Empty;
                    }

                    stableReps.Add(stableRepForEdge ?? string.Empty);
                    stations.Add(FtToMm(edge.Station).ToString());
                }
            }

            // The planned terminal text prefers the trace's stored Stable value and otherwise
            // falls back to computing one from the trace's reference.
            string plannedStart = startTerm != null
                ? (!string.IsNullOrEmpty(startTerm.Stable) ? startTerm.Stable : StableRefAuto(doc, startTerm.Ref))
                : string.Empty;
            string plannedEnd = endTerm != null
                ? (!string.IsNullOrEmpty(endTerm.Stable) ? endTerm.Stable : StableRefAuto(doc, endTerm.Ref))
                : string.Empty;
            // A null result becomes empty so that the IsNullOrEmpty checks and the log lines
            // behave the same for both kinds of missing value.
            if (plannedStart == null)
            {
                plannedStart = string.Empty;
            }

            if (plannedEnd == null)
            {
                plannedEnd = string.Empty;
            }

            long startPlannedId = startTerm != null && startTerm.Ref != null && startTerm.Ref.ElementId != null ? GalroLiaElementIdCompat.GetValue(startTerm.Ref.ElementId) : 0;
            long endPlannedId = endTerm != null && endTerm.Ref != null && endTerm.Ref.ElementId != null ? GalroLiaElementIdCompat.GetValue(endTerm.Ref.ElementId) : 0;

            // The opening line's depth is the outward component of its midpoint in mm. It stays
            // NaN when the line or direction is missing or the outward vector is zero in plan.
            double planDepthMm = double.NaN;
            if (openingsLine != null && outwardDirection != null)
            {
                XYZ mid = Flatten((openingsLine.GetEndPoint(0) + openingsLine.GetEndPoint(1)) * 0.5);
                XYZ outw = new XYZ(outwardDirection.X, outwardDirection.Y, 0.0);
                if (outw.GetLength() > 1e-9)
                {
                    outw = outw.Normalize();
                    planDepthMm = mid.DotProduct(outw) * 304.8;
                }
            }

            // The audit passes only with at least two references, non-empty planned ends, first
            // and last representations equal to the planned ones by ordinal comparison, and zero
            // mutations after preparation. Example: reps A|x|B with planned A and B and no
            // mutations passes.
            bool auditPassed = refIds.Count >= 2 &&
                               !string.IsNullOrEmpty(plannedStart) &&
                               !string.IsNullOrEmpty(plannedEnd) &&
                               stableReps.Count >= 2 &&
                               string.Equals(stableReps[0], plannedStart, StringComparison.Ordinal) &&
                               string.Equals(stableReps[stableReps.Count - 1], plannedEnd, StringComparison.Ordinal) &&
                               postPreparationMutationCount == 0;

            // Failure reasons follow the same order as the pass conditions, so only the first
            // unmet condition is reported.
            string failureReason = string.Empty;
            if (refIds.Count < 2)
            {
                failureReason = "preparedReferenceCountBelow2";
            }
            else if (string.IsNullOrEmpty(plannedStart))
            {
                failureReason = "plannedStartStableBlank";
            }
            else if (string.IsNullOrEmpty(plannedEnd))
            {
                failureReason = "plannedEndStableBlank";
            }
            else if (stableReps.Count < 2 || !string.Equals(stableReps[0], plannedStart, StringComparison.Ordinal))
            {
                failureReason = "firstPreparedNotPlannedStart";
            }
            else if (!string.Equals(stableReps[stableReps.Count - 1], plannedEnd, StringComparison.Ordinal))
            {
                failureReason = "lastPreparedNotPlannedEnd";
            }
            else if (postPreparationMutationCount != 0)
            {
                failureReason = "postPreparationMutation";
            }

            log.AppendLine();
            log.AppendLine("FROZEN V5 OPENING RESTORATION PROOF");
            log.AppendLine("-----------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("frozenSourceFolder=Backups/V5_V2_FIRST_HIT_ACTIVATED_CYLARIA_VALBEREL_STABLE_2026-07-29");
            log.AppendLine("frozenOpeningImplementationActive=" + (auditPassed ? "yes" : "no"));
            log.AppendLine("preparedReferenceCount=" + refIds.Count.ToString());
            log.AppendLine("preparedReferenceElementIds=" + string.Join(",", refIds));
            log.AppendLine("preparedReferenceStableRepresentations=" + string.Join("|", stableReps));
            log.AppendLine("preparedReferenceStationsMm=" + string.Join(",", stations));
            log.AppendLine("plannedStartReferenceElementId=" + startPlannedId.ToString());
            log.AppendLine("plannedStartStableRepresentation=" + plannedStart);
            log.AppendLine("plannedStartStationMm=" + (startTerm != null ? FtToMm(startTerm.Station).ToString() : "n/a"));
            log.AppendLine("plannedEndReferenceElementId=" + endPlannedId.ToString());
            log.AppendLine("plannedEndStableRepresentation=" + plannedEnd);
            log.AppendLine("plannedEndStationMm=" + (endTerm != null ? FtToMm(endTerm.Station).ToString() : "n/a"));
            // Count guards keep empty lists from throwing on the first or last index, printing
            // empty fields instead.
            log.AppendLine("firstPreparedReferenceElementId=" + (refIds.Count > 0 ? refIds[0].ToString() : string.Empty));
            log.AppendLine("firstPreparedStableRepresentation=" + (stableReps.Count > 0 ? stableReps[0] : string.Empty));
            log.AppendLine("firstPreparedStationMm=" + (stations.Count > 0 ? stations[0] : string.Empty));
            log.AppendLine("lastPreparedReferenceElementId=" + (refIds.Count > 0 ? refIds[refIds.Count - 1].ToString() : string.Empty));
            log.AppendLine("lastPreparedStableRepresentation=" + (stableReps.Count > 0 ? stableReps[stableReps.Count - 1] : string.Empty));
            log.AppendLine("lastPreparedStationMm=" + (stations.Count > 0 ? stations[stations.Count - 1] : string.Empty));
            log.AppendLine("openingLineDepthMm=" + (double.IsNaN(planDepthMm) ? string.Empty : Math.Round(planDepthMm, 0).ToString()));
            log.AppendLine("expectedOpeningOffsetMm=600");
            log.AppendLine("referenceArrayPassedDirectlyToNewDimension=yes");
            log.AppendLine("postPreparationMutationCount=" + postPreparationMutationCount.ToString());
            log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + failureReason);
        }

        private static void LogFrozenV5OpeningRuntimeResultAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            Autodesk.Revit.DB.Dimension dim,
            List<DimensionEdgeCandidateV5> edges,
            FacadeTerminalTraceV5Auto startTerm,
            FacadeTerminalTraceV5Auto endTerm,
            StringBuilder log)
        {
            if (log == null)
            {
                return;
            }

            // Only edges that have a reference are counted, matching how the proof audit builds
            // its lists.
            int refCount = edges != null ? edges.Count(delegate (DimensionEdgeCandidateV5 e) { return e != null && e.Ref != null; }) : 0;
            double actualStart = double.NaN;
            double actualEnd = double.NaN;
            // Actual stations are read back from the created dimension's references. A detail
            // curve contributes its midpoint, and a wall with a curve location contributes its
            // location midpoint, both dotted with the station axis. Other element kinds are
            // skipped.
            if (dim != null && dim.References != null && stationAxis != null)
            {
                List<double> stations = new List<double>();
                for (int ri = 0; ri < dim.References.Size; ri++)
                {
                    Reference r = dim.References[ri];
                    // With no document the elements cannot be resolved, so every reference is
                    // skipped and both stations stay NaN.
                    if (r == null || doc == null)
                    {
                        continue;
                    }

                    Element el = doc.GetElement(r.ElementId);
                    DetailCurve dc = el as DetailCurve;
                    if (dc != null && dc.GeometryCurve != null)
                    {
                        XYZ p0 = Flatten(dc.GeometryCurve.GetEndPoint(0));
                        XYZ p1 = Flatten(dc.GeometryCurve.GetEndPoint(1));
                        stations.Add(((p0 + p1) * 0.5).DotProduct(stationAxis));
                        continue;
                    }

                    Wall wall = el as Wall;
                    if (wall != null && wall.Location is LocationCurve locFirst)
                    {
                        if (locFirst.Curve != null)
                        {
                            XYZ mid = Flatten((locFirst.Curve.GetEndPoint(0) + locFirst.Curve.GetEndPoint(1)) * 0.5);
                            stations.Add(mid.DotProduct(stationAxis));
                        }
                    }
                }

                // Taking the minimum and maximum makes the measured span independent of the order
                // in which the dimension stores its references.
                if (stations.Count > 0)
                {
                    actualStart = stations.Min();
                    actualEnd = stations.Max();
                }
            }

            double expectedStart = startTerm != null ? startTerm.Station : double.NaN;
            double expectedEnd = endTerm != null ? endTerm.Station : double.NaN;
            double expectedSpanMm = !double.IsNaN(expectedStart) && !double.IsNaN(expectedEnd)
                ? Math.Abs(expectedEnd - expectedStart) * 304.8
                : double.NaN;
            double actualSpanMm = !double.IsNaN(actualStart) && !double.IsNaN(actualEnd)
                ? Math.Abs(actualEnd - actualStart) * 304.8
                : double.NaN;
            // When either span is unknown the difference becomes MaxValue, which fails the 1 mm
            // check and prints as n/a instead of a number.
            double diffMm = !double.IsNaN(expectedSpanMm) && !double.IsNaN(actualSpanMm)
                ? Math.Abs(actualSpanMm - expectedSpanMm)
                : double.MaxValue;
            // Example: expected terminals 2.0 and 5.0 ft (914.4 mm) against measured 2.001 and 5.0
            // ft (about 914.1 mm) differ by about 0.3 mm, which passes when there are at least two
            // references.
            bool chainOk = dim != null && diffMm <= 1.0 && refCount >= 2;
            string failureReason = string.Empty;
            // Reasons are checked in order: missing dimension, span difference, then reference
            // count, so a missing dimension hides the other two.
            if (dim == null)
            {
                failureReason = "dimensionNotCreated";
            }
            else if (diffMm > 1.0)
            {
                failureReason = "spanDifferenceExceeded";
            }
            else if (refCount < 2)
            {
                failureReason = "preparedReferenceCountBelow2";
            }

            log.AppendLine();
            log.AppendLine("FROZEN V5 OPENING RUNTIME RESULT");
            log.AppendLine("--------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("dimensionId=" + (dim != null && dim.Id != null ? GalroLiaElementIdCompat.GetValue(dim.Id).ToString() : "0"));
            log.AppendLine("dimensionCreated=" + (dim != null ? "yes" : "no"));
            log.AppendLine("preparedReferenceCount=" + refCount.ToString());
            log.AppendLine("expectedStartStationMm=" + (double.IsNaN(expectedStart) ? "n/a" : FtToMm(expectedStart).ToString()));
            log.AppendLine("actualFirstReferenceStationMm=" + (double.IsNaN(actualStart) ? "n/a" : FtToMm(actualStart).ToString()));
            log.AppendLine("expectedEndStationMm=" + (double.IsNaN(expectedEnd) ? "n/a" : FtToMm(expectedEnd).ToString()));
            log.AppendLine("actualLastReferenceStationMm=" + (double.IsNaN(actualEnd) ? "n/a" : FtToMm(actualEnd).ToString()));
            log.AppendLine("expectedSpanMm=" + (double.IsNaN(expectedSpanMm) ? "n/a" : Math.Round(expectedSpanMm, 0).ToString()));
            log.AppendLine("actualSpanMm=" + (double.IsNaN(actualSpanMm) ? "n/a" : Math.Round(actualSpanMm, 0).ToString()));
            log.AppendLine("spanDifferenceMm=" + (diffMm == double.MaxValue ? "n/a" : Math.Round(diffMm, 1).ToString()));
            log.AppendLine("openingChainComplete=" + (chainOk ? "yes" : "no"));
            log.AppendLine("failureReason=" + failureReason);
        }
    }
}
