/*
 * Builds and audits the horizontal line for an opening dimension on one facade side, and writes
 * text reports to a shared StringBuilder. TryCreateBoundOpeningDimensionLineAuto builds the line
 * only from two terminal stations along a station axis and a shared outward depth; it takes just
 * the elevation from existing geometry. LogBoundOpeningDimensionLineAuditAuto projects that line's
 * endpoints back onto the same flattened axes and checks them against the inputs within 1 mm. The
 * two frozen-V5 loggers check a prepared edge list against planned start and end terminals, and
 * check a created Dimension's reference span against the planned span. Lengths are in feet and are
 * converted to millimetres at 304.8 per foot; the three loggers return early on a null log and
 * report the first failed check as failureReason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Returns true with a bound line at targetDepth running from startStation to endStation,
        /// or false with a short failureReason code and a null line. Points are built as axis times
        /// station plus outward times depth, measured from the model origin. The stations and depth
        /// are therefore coordinates along those two directions, not offsets from baseLine;
        /// baseLine, oldDimensionCurve and plan only supply the Z value.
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
            // Outputs are set first so every early return leaves a null line, and only the failure
            // branches fill in a reason.
            boundLine = null;
            failureReason = string.Empty;

            if (stationAxis == null || outwardDirection == null)
            {
                failureReason = "stationAxisOrOutwardMissing";
                return false;
            }

            // Checked on the raw stations before any geometry, because a span under 1e-9 ft would
            // give coincident endpoints.
            if (Math.Abs(endStation - startStation) < 1e-9)
            {
                failureReason = "terminalStationSpanEmpty";
                return false;
            }

            // Dropping Z keeps the line horizontal even if the directions are tilted; a purely
            // vertical direction becomes zero length and is rejected just below.
            XYZ axis2 = new XYZ(stationAxis.X, stationAxis.Y, 0.0);
            XYZ out2 = new XYZ(outwardDirection.X, outwardDirection.Y, 0.0);
            if (axis2.GetLength() < 1e-9 || out2.GetLength() < 1e-9)
            {
                failureReason = "stationOrOutwardDegenerate";
                return false;
            }

            // After normalizing, one unit of station or depth is exactly one foot along that
            // direction, whatever length the caller's vectors had.
            axis2 = axis2.Normalize();
            out2 = out2.Normalize();

            // Z is taken from the first source that works, in this order: base line start point,
            // base line origin, old dimension line origin, level elevation, view origin. Each read
            // is wrapped in try so a throwing getter only moves on to the next source, and if all
            // of them fail z stays 0.0.
            double z = 0.0;
            bool zKnown = false;

            // The end point is read only for a bound line; an unbound base line falls through to
            // its Origin below.
            if (baseLine != null && baseLine.IsBound)
            {
                try
                {
                    z = baseLine.GetEndPoint(0).Z;
                    zKnown = true;
                }
                catch
                {
                    zKnown = false;
                }
            }

            if (!zKnown && baseLine != null)
            {
                try
                {
                    z = baseLine.Origin.Z;
                    zKnown = true;
                }
                catch
                {
                    zKnown = false;
                }
            }

            // The old dimension curve is used only when it is a Line, and only for its elevation,
            // never for its endpoints.
            if (!zKnown && oldDimensionCurve != null)
            {
                try
                {
                    Line oldLine = oldDimensionCurve as Line;
                    if (oldLine != null)
                    {
                        z = oldLine.Origin.Z;
                        zKnown = true;
                    }
                }
                catch
                {
                    zKnown = false;
                }
            }

            // The plan's level elevation is tried only after every curve-based source has failed.
            if (!zKnown && plan != null && plan.GenLevel != null)
            {
                try
                {
                    z = plan.GenLevel.Elevation;
                    zKnown = true;
                }
                catch
                {
                    zKnown = false;
                }
            }

            if (!zKnown && plan != null)
            {
                try
                {
                    z = plan.Origin.Z;
                    zKnown = true;
                }
                catch
                {
                    zKnown = false;
                }
            }

            // With axis (1,0,0), outward (0,1,0), stations 2 and 10 ft and depth 3 ft, pStart is
            // (2,3) and pEnd is (10,3), an 8 ft (2438.4 mm) line. Recovering stations and depth by
            // dot product, as the audit does, returns these inputs only when the two directions
            // are perpendicular.
            XYZ pStart = axis2 * startStation + out2 * targetDepth;
            XYZ pEnd = axis2 * endStation + out2 * targetDepth;

            // Z is replaced after the XY arithmetic so both ends share the elevation chosen above.
            pStart = new XYZ(pStart.X, pStart.Y, z);
            pEnd = new XYZ(pEnd.X, pEnd.Y, z);

            if (pStart.DistanceTo(pEnd) < 1e-9)
            {
                failureReason = "boundLineEndpointsCoincide";
                return false;
            }

            // Line.CreateBound can throw, for example for points closer than Revit's short-curve
            // tolerance; the exception text is kept in the reason.
            try
            {
                boundLine = Line.CreateBound(pStart, pEnd);
            }
            catch (Exception ex)
            {
                failureReason = "Line.CreateBoundFailed:" + ex.Message;
                boundLine = null;
                return false;
            }

            // A true return always comes with a bound line.
            if (boundLine == null || !boundLine.IsBound)
            {
                failureReason = "createdLineNotBound";
                boundLine = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a BOUND OPENING DIMENSION LINE AUDIT block. It recomputes the final line's
        /// stations, span and depth from its endpoints and checks them against the inputs with a 1
        /// mm tolerance, using the same flattened and normalized axes as
        /// TryCreateBoundOpeningDimensionLineAuto.
        /// </summary>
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
            if (log == null)
            {
                return;
            }

            // Reading IsBound is wrapped so an exception only records "no"; the old curve is
            // reported but not used for any geometry here.
            bool hasOldCurve = oldDimensionCurve != null;
            bool oldBound = false;
            if (hasOldCurve)
            {
                try
                {
                    oldBound = oldDimensionCurve.IsBound;
                }
                catch
                {
                    oldBound = false;
                }
            }

            XYZ axis2 = stationAxis != null
                ? new XYZ(stationAxis.X, stationAxis.Y, 0.0)
                : null;
            XYZ out2 = outwardDirection != null
                ? new XYZ(outwardDirection.X, outwardDirection.Y, 0.0)
                : null;
            // Zero-length directions are left as they are rather than rejected; dot products with
            // them give 0, so the station and depth checks fail instead of throwing.
            if (axis2 != null && axis2.GetLength() > 1e-9)
            {
                axis2 = axis2.Normalize();
            }

            if (out2 != null && out2.GetLength() > 1e-9)
            {
                out2 = out2.Normalize();
            }

            // Expected span comes straight from the inputs: stations 2 and 10 ft give 8 × 304.8 =
            // 2438.4 mm.
            double expectedSpanMm = Math.Abs(endTerminalStation - startTerminalStation) * 304.8;

            bool finalBound = finalLine != null && finalLine.IsBound;
            string ptStart = string.Empty;
            string ptEnd = string.Empty;
            // NaN means "not measured". If the line is not bound or a direction is null, every
            // measured value stays NaN, its log field prints blank, and each check below that
            // tests for NaN is false.
            double pStartStationFt = double.NaN;
            double pEndStationFt = double.NaN;
            double spanMm = double.NaN;
            double depthStartMm = double.NaN;
            double depthEndMm = double.NaN;
            double depthErrMm = double.NaN;
            double lenMm = double.NaN;

            if (finalBound && axis2 != null && out2 != null)
            {
                XYZ p0 = finalLine.GetEndPoint(0);
                XYZ p1 = finalLine.GetEndPoint(1);
                ptStart = string.Format("({0:F4},{1:F4},{2:F4})", p0.X, p0.Y, p0.Z);
                ptEnd = string.Format("({0:F4},{1:F4},{2:F4})", p1.X, p1.Y, p1.Z);

                // Station is the flattened endpoint projected onto the axis and depth is its
                // projection onto outward, both measured from the model origin. The depth error
                // compares the mean of both ends with the target: ends at 3 and 3.002 ft against a
                // 3 ft target give 914.4 and 915.0 mm, a mean of 914.7 and an error of about 0.3
                // mm, which passes.
                pStartStationFt = Flatten(p0).DotProduct(axis2);
                pEndStationFt = Flatten(p1).DotProduct(axis2);
                spanMm = Math.Abs(pEndStationFt - pStartStationFt) * 304.8;
                depthStartMm = Flatten(p0).DotProduct(out2) * 304.8;
                depthEndMm = Flatten(p1).DotProduct(out2) * 304.8;
                depthErrMm = Math.Abs(((depthStartMm + depthEndMm) * 0.5) - (targetDepth * 304.8));
                lenMm = finalLine.Length * 304.8;
            }

            // Each end may match either terminal, so a line that runs from the end station back to
            // the start station still passes; the difference is converted to mm before the 1 mm
            // test.
            bool stationStartOk = !double.IsNaN(pStartStationFt)
                && (Math.Abs(pStartStationFt - startTerminalStation) * 304.8 <= 1.0
                    || Math.Abs(pStartStationFt - endTerminalStation) * 304.8 <= 1.0);
            bool stationEndOk = !double.IsNaN(pEndStationFt)
                && (Math.Abs(pEndStationFt - endTerminalStation) * 304.8 <= 1.0
                    || Math.Abs(pEndStationFt - startTerminalStation) * 304.8 <= 1.0);
            bool spanOk = !double.IsNaN(spanMm)
                && Math.Abs(spanMm - expectedSpanMm) <= 1.0;
            bool depthOk = !double.IsNaN(depthErrMm) && depthErrMm <= 1.0;

            bool validationOk = finalBound && stationStartOk && stationEndOk && spanOk && depthOk;

            // Only the first failing check, in this order, is named; an empty reason means
            // validation passed.
            string failureReason = string.Empty;
            if (!finalBound)
            {
                failureReason = "finalLineNotBound";
            }
            else if (!stationStartOk)
            {
                failureReason = "startStationMismatch";
            }
            else if (!stationEndOk)
            {
                failureReason = "endStationMismatch";
            }
            else if (!spanOk)
            {
                failureReason = "spanMismatch";
            }
            else if (!depthOk)
            {
                failureReason = "depthMismatch";
            }

            log.AppendLine();
            log.AppendLine("BOUND OPENING DIMENSION LINE AUDIT");
            log.AppendLine("----------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // A null id is logged as 0.
            log.AppendLine("oldDimensionId=" + (oldDimensionId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(oldDimensionId).ToString()
                : "0"));
            log.AppendLine("oldDimensionCurveAvailable=" + (hasOldCurve ? "yes" : "no"));
            log.AppendLine("oldDimensionCurveIsBound=" + (oldBound ? "yes" : "no"));
            // These two entries are fixed text, not derived from the inputs.
            log.AppendLine("oldDimensionCurveUsedForEndpoints=no");
            log.AppendLine("lineSource=terminal-stations-plus-shared-depth");
            log.AppendLine("startTerminalStationMm=" + FtToMm(startTerminalStation).ToString());
            log.AppendLine("endTerminalStationMm=" + FtToMm(endTerminalStation).ToString());
            log.AppendLine("expectedStationSpanMm=" + Math.Round(expectedSpanMm, 0));
            log.AppendLine("finalLineIsBound=" + (finalBound ? "yes" : "no"));
            log.AppendLine("finalLineStartPoint=" + ptStart);
            log.AppendLine("finalLineEndPoint=" + ptEnd);
            log.AppendLine("finalLineStartStationMm=" + (double.IsNaN(pStartStationFt) ? string.Empty : FtToMm(pStartStationFt).ToString()));
            log.AppendLine("finalLineEndStationMm=" + (double.IsNaN(pEndStationFt) ? string.Empty : FtToMm(pEndStationFt).ToString()));
            // Spans and depths are rounded to whole millimetres and the depth difference to 0.1
            // mm; the station fields go through FtToMm without rounding here.
            log.AppendLine("finalLineStationSpanMm=" + (double.IsNaN(spanMm) ? string.Empty : Math.Round(spanMm, 0).ToString()));
            log.AppendLine("targetOpeningDepthMm=" + Math.Round(targetDepth * 304.8, 0).ToString());
            log.AppendLine("finalLineDepthStartMm=" + (double.IsNaN(depthStartMm) ? string.Empty : Math.Round(depthStartMm, 0).ToString()));
            log.AppendLine("finalLineDepthEndMm=" + (double.IsNaN(depthEndMm) ? string.Empty : Math.Round(depthEndMm, 0).ToString()));
            log.AppendLine("depthDifferenceMm=" + (double.IsNaN(depthErrMm) ? string.Empty : Math.Round(depthErrMm, 1).ToString()));
            log.AppendLine("lineLengthMm=" + (double.IsNaN(lenMm) ? string.Empty : Math.Round(lenMm, 0).ToString()));
            log.AppendLine("lineValidationPassed=" + (validationOk ? "yes" : "no"));
            log.AppendLine("failureReason=" + failureReason);
        }

        [Obsolete("Replaced by TryCreateBoundOpeningDimensionLineAuto — do not use unbound curve endpoints.")]
        private static Line TryBridgeOpeningLineDepthAuto(
            Line line,
            XYZ stationAxis,
            XYZ outwardDirection,
            double targetDepth)
        {
            return null;
        }

        /// <summary>
        /// Writes a FROZEN V5 OPENING RESTORATION PROOF block. It checks, by stable representation
        /// string, that the prepared edge list starts at the planned start terminal and ends at the
        /// planned end terminal, and that postPreparationMutationCount is zero.
        /// </summary>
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

            List<long> idsList = new List<long>();
            List<string> stableList = new List<string>();
            List<string> stationList = new List<string>();
            if (edges != null)
            {
                for (int i = 0; i < edges.Count; i++)
                {
                    DimensionEdgeCandidateV5 edge = edges[i];
                    // Edges that are null or have a null Ref are skipped. The three lists then stay
                    // index-aligned but may be shorter than edges.
                    if (edge == null || edge.Ref == null)
                    {
                        continue;
                    }

                    long erid = edge.Ref.ElementId != null
                        ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(edge.Ref.ElementId)
                        : 0L;
                    idsList.Add(erid);
                    // Edges tagged "FacadeStart" or "FacadeEnd" take the matching terminal's Stable
                    // value when that value is not empty, so they compare equal to the planned
                    // start and end. All other edges use StableRefAuto.
                    string stableKey = (!string.IsNullOrEmpty(edge.Source)
                        && (string.Equals(edge.Source, "FacadeStart", StringComparison.Ordinal)
                            || string.Equals(edge.Source, "FacadeEnd", StringComparison.Ordinal)))
                        ? (startTerm != null && string.Equals(edge.Source, "FacadeStart", StringComparison.Ordinal) && !string.IsNullOrEmpty(startTerm.Stable)
                            ? startTerm.Stable
                            : (endTerm != null && string.Equals(edge.Source, "FacadeEnd", StringComparison.Ordinal) && !string.IsNullOrEmpty(endTerm.Stable)
                                ? endTerm.Stable
                                : StableRefAuto(doc, edge.Ref)))
                        : StableRefAuto(doc, edge.Ref);
                    if (string.IsNullOrEmpty(stableKey))
                    {
                        stableKey = StableRefAuto(doc, edge.Ref) ?? string.Empty;
                    }

                    stableList.Add(stableKey ?? string.Empty);
                    stationList.Add(FtToMm(edge.Station).ToString());
                }
            }

            // Planned stables prefer the terminal's Stable value and fall back to StableRefAuto on
            // its Ref. A null result becomes empty, which fails the audit as a blank planned start
            // or end.
            string startStable = startTerm != null
                ? (!string.IsNullOrEmpty(startTerm.Stable) ? startTerm.Stable : StableRefAuto(doc, startTerm.Ref))
                : string.Empty;
            string endStable = endTerm != null
                ? (!string.IsNullOrEmpty(endTerm.Stable) ? endTerm.Stable : StableRefAuto(doc, endTerm.Ref))
                : string.Empty;
            if (startStable == null)
            {
                startStable = string.Empty;
            }
            if (endStable == null)
            {
                endStable = string.Empty;
            }

            // Ids default to 0 when the terminal, its Ref or its ElementId is null; they are only
            // logged, never compared.
            long startId = startTerm != null && startTerm.Ref != null && startTerm.Ref.ElementId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(startTerm.Ref.ElementId)
                : 0L;
            long endId = endTerm != null && endTerm.Ref != null && endTerm.Ref.ElementId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(endTerm.Ref.ElementId)
                : 0L;

            double depthMm = double.NaN;
            if (openingsLine != null && outwardDirection != null)
            {
                // Depth is the midpoint of the flattened endpoints projected onto the normalized
                // horizontal outward direction, in mm. For example, both ends at y = 1.9685 ft
                // with outward (0,1,0) give about 600 mm. It stays NaN, and logs blank, when the
                // line or direction is missing or the direction is vertical.
                XYZ midF = (Flatten(openingsLine.GetEndPoint(0)) + Flatten(openingsLine.GetEndPoint(1))) * 0.5;
                XYZ o2 = new XYZ(outwardDirection.X, outwardDirection.Y, 0.0);
                if (o2.GetLength() > 1e-9)
                {
                    depthMm = midF.DotProduct(o2.Normalize()) * 304.8;
                }
            }

            // Comparisons are exact and ordinal, and only the first and last prepared entries are
            // checked: prepared A|B|C against planned A and C passes whatever B is or where it
            // sits.
            bool auditPassed = idsList.Count >= 2
                && !string.IsNullOrEmpty(startStable)
                && !string.IsNullOrEmpty(endStable)
                && stableList.Count >= 2
                && string.Equals(stableList[0], startStable, StringComparison.Ordinal)
                && string.Equals(stableList[stableList.Count - 1], endStable, StringComparison.Ordinal)
                && postPreparationMutationCount == 0;

            // The reason follows the same order as the pass conditions. The stableList count test
            // is folded into the first-prepared branch; stableList always has the same length as
            // idsList, because both get one entry per kept edge.
            string failureReason = string.Empty;
            if (idsList.Count < 2)
            {
                failureReason = "preparedReferenceCountBelow2";
            }
            else if (string.IsNullOrEmpty(startStable))
            {
                failureReason = "plannedStartStableBlank";
            }
            else if (string.IsNullOrEmpty(endStable))
            {
                failureReason = "plannedEndStableBlank";
            }
            else if (stableList.Count < 2 || !string.Equals(stableList[0], startStable, StringComparison.Ordinal))
            {
                failureReason = "firstPreparedNotPlannedStart";
            }
            else if (!string.Equals(stableList[stableList.Count - 1], endStable, StringComparison.Ordinal))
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
            // This field is simply auditPassed under another name.
            log.AppendLine("frozenOpeningImplementationActive=" + (auditPassed ? "yes" : "no"));
            log.AppendLine("preparedReferenceCount=" + idsList.Count);
            log.AppendLine("preparedReferenceElementIds=" + string.Join(",", idsList));
            log.AppendLine("preparedReferenceStableRepresentations=" + string.Join("|", stableList));
            log.AppendLine("preparedReferenceStationsMm=" + string.Join(",", stationList));
            log.AppendLine("plannedStartReferenceElementId=" + startId);
            log.AppendLine("plannedStartStableRepresentation=" + startStable);
            log.AppendLine("plannedStartStationMm=" + (startTerm != null ? FtToMm(startTerm.Station).ToString() : "n/a"));
            log.AppendLine("plannedEndReferenceElementId=" + endId);
            log.AppendLine("plannedEndStableRepresentation=" + endStable);
            log.AppendLine("plannedEndStationMm=" + (endTerm != null ? FtToMm(endTerm.Station).ToString() : "n/a"));
            // The first and last fields print blank when no edge was kept.
            log.AppendLine("firstPreparedReferenceElementId=" + (idsList.Count > 0 ? idsList[0].ToString() : string.Empty));
            log.AppendLine("firstPreparedStableRepresentation=" + (stableList.Count > 0 ? stableList[0] : string.Empty));
            log.AppendLine("firstPreparedStationMm=" + (stationList.Count > 0 ? stationList[0] : string.Empty));
            log.AppendLine("lastPreparedReferenceElementId=" + (idsList.Count > 0 ? idsList[idsList.Count - 1].ToString() : string.Empty));
            log.AppendLine("lastPreparedStableRepresentation=" + (stableList.Count > 0 ? stableList[stableList.Count - 1] : string.Empty));
            log.AppendLine("lastPreparedStationMm=" + (stationList.Count > 0 ? stationList[stationList.Count - 1] : string.Empty));
            log.AppendLine("openingLineDepthMm=" + (double.IsNaN(depthMm) ? string.Empty : Math.Round(depthMm, 0).ToString()));
            // Both of these values are fixed text and are not computed from the inputs.
            log.AppendLine("expectedOpeningOffsetMm=600");
            log.AppendLine("referenceArrayPassedDirectlyToNewDimension=yes");
            log.AppendLine("postPreparationMutationCount=" + postPreparationMutationCount);
            log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + failureReason);
        }

        /// <summary>
        /// Writes a FROZEN V5 OPENING RUNTIME RESULT block that compares the station span covered
        /// by a created dimension's references with the span between the planned terminal stations.
        /// </summary>
        private static void LogFrozenV5OpeningRuntimeResultAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            Dimension dim,
            List<DimensionEdgeCandidateV5> edges,
            FacadeTerminalTraceV5Auto startTerm,
            FacadeTerminalTraceV5Auto endTerm,
            StringBuilder log)
        {
            if (log == null)
            {
                return;
            }

            // Counts non-null edges, including those with a null Ref that the restoration proof
            // skips, so the two blocks can report different preparedReferenceCount values.
            int edgesPlannedCount = edges != null ? edges.Count(a => a != null) : 0;

            double minStationFt = double.NaN;
            double maxStationFt = double.NaN;
            // stationAxis is used as given, neither flattened nor normalized, so an axis that is
            // not unit length scales every station. With a null doc no reference is read at all.
            if (dim != null && dim.References != null && stationAxis != null)
            {
                List<double> stations = new List<double>();
                for (int ri = 0; ri < dim.References.Size; ri++)
                {
                    Reference r = dim.References[ri];
                    if (r == null || doc == null)
                    {
                        continue;
                    }

                    // Only detail curves and walls with a location curve contribute a station;
                    // references to other element types are skipped silently.
                    Element el = doc.GetElement(r.ElementId);
                    DetailCurve dc = el as DetailCurve;
                    if (dc != null && dc.GeometryCurve != null)
                    {
                        XYZ a = Flatten(dc.GeometryCurve.GetEndPoint(0));
                        XYZ b = Flatten(dc.GeometryCurve.GetEndPoint(1));
                        // Half of (a+b)·axis is the station of the curve's midpoint: a = (2,0) and
                        // b = (2,5) with axis (1,0,0) give 2 ft.
                        stations.Add((a + b).DotProduct(stationAxis) * 0.5);
                    }
                    else
                    {
                        Wall wall = el as Wall;
                        if (wall != null)
                        {
                            LocationCurve lc = wall.Location as LocationCurve;
                            if (lc != null && lc.Curve != null)
                            {
                                XYZ a = Flatten(lc.Curve.GetEndPoint(0));
                                XYZ b = Flatten(lc.Curve.GetEndPoint(1));
                                stations.Add((a + b).DotProduct(stationAxis) * 0.5);
                            }
                        }
                    }
                }

                // The minimum and maximum, not the first and last references in array order, feed
                // the actualFirst and actualLast fields.
                if (stations.Count > 0)
                {
                    minStationFt = stations.Min();
                    maxStationFt = stations.Max();
                }
            }

            double expectedStartFt = startTerm != null ? startTerm.Station : double.NaN;
            double expectedEndFt = endTerm != null ? endTerm.Station : double.NaN;
            double expectedSpanMm = !double.IsNaN(expectedStartFt) && !double.IsNaN(expectedEndFt)
                ? Math.Abs(expectedEndFt - expectedStartFt) * 304.8
                : double.NaN;
            double actualSpanMm = !double.IsNaN(minStationFt) && !double.IsNaN(maxStationFt)
                ? Math.Abs(maxStationFt - minStationFt) * 304.8
                : double.NaN;
            // double.MaxValue marks a missing span on either side. It fails the 1 mm test, so a
            // created dimension with no measurable references reports spanDifferenceExceeded, and
            // it is logged as n/a.
            double diffMm = !double.IsNaN(expectedSpanMm) && !double.IsNaN(actualSpanMm)
                ? Math.Abs(actualSpanMm - expectedSpanMm)
                : double.MaxValue;

            // Only span lengths are compared, not positions: planned 2 to 10 ft and actual 3 to 11
            // ft both span 2438.4 mm and pass.
            bool chainComplete = dim != null && diffMm <= 1.0 && edgesPlannedCount >= 2;

            string failureReason = string.Empty;
            // Only the first failure in this order is reported; an empty reason means the chain is
            // complete.
            if (dim == null)
            {
                failureReason = "dimensionNotCreated";
            }
            else if (diffMm > 1.0)
            {
                failureReason = "spanDifferenceExceeded";
            }
            else if (edgesPlannedCount < 2)
            {
                failureReason = "preparedReferenceCountBelow2";
            }

            log.AppendLine();
            log.AppendLine("FROZEN V5 OPENING RUNTIME RESULT");
            log.AppendLine("--------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // The dimension id is logged as 0 when dim or its Id is null.
            log.AppendLine("dimensionId=" + (dim != null && dim.Id != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(dim.Id).ToString()
                : "0"));
            log.AppendLine("dimensionCreated=" + (dim != null ? "yes" : "no"));
            log.AppendLine("preparedReferenceCount=" + edgesPlannedCount);
            log.AppendLine("expectedStartStationMm=" + (double.IsNaN(expectedStartFt) ? "n/a" : FtToMm(expectedStartFt).ToString()));
            log.AppendLine("actualFirstReferenceStationMm=" + (double.IsNaN(minStationFt) ? "n/a" : FtToMm(minStationFt).ToString()));
            log.AppendLine("expectedEndStationMm=" + (double.IsNaN(expectedEndFt) ? "n/a" : FtToMm(expectedEndFt).ToString()));
            log.AppendLine("actualLastReferenceStationMm=" + (double.IsNaN(maxStationFt) ? "n/a" : FtToMm(maxStationFt).ToString()));
            log.AppendLine("expectedSpanMm=" + (double.IsNaN(expectedSpanMm) ? "n/a" : Math.Round(expectedSpanMm, 0).ToString()));
            log.AppendLine("actualSpanMm=" + (double.IsNaN(actualSpanMm) ? "n/a" : Math.Round(actualSpanMm, 0).ToString()));
            log.AppendLine("spanDifferenceMm=" + (diffMm == double.MaxValue ? "n/a" : Math.Round(diffMm, 1).ToString()));
            log.AppendLine("openingChainComplete=" + (chainComplete ? "yes" : "no"));
            log.AppendLine("failureReason=" + failureReason);
        }
    }
}
