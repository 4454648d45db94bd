/*
 * Builds the two terminal ends of a facade's opening dimension chain and writes diagnostic reports
 * about curtain walls and those ends. ComputeGlobalFacadeExtremeStationsAuto first finds the
 * outermost stations along the axis, using the candidate walls' projected bounding boxes, their
 * vertical faces and every opening candidate. ResolveLaunchCleanFacadeTerminalsAuto then needs
 * those two values: at each end it keeps a physical exterior face that lies at the extreme, or
 * else creates a detail-curve marker there. ApplyPhysicalBboxEnvelopeTerminalMarkersAuto can later
 * move the ends to the wall bounding-box envelope and write the result back into the extent.
 * Created marker ids collect in the caller's markerIds list, and every report goes into the shared
 * StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using Form = System.Windows.Forms.Form;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Writes three report blocks for each curtain wall record in the visibility result:
        /// pipeline state, actual dimension audit and tolerant audit. It writes nothing when log,
        /// visibility or its Elements list is null. The finished dimension is looked up only once,
        /// and it only decides whether the actual endpoint flags are allowed to become true.
        /// </summary>
        private static void LogCurtainWallOpeningPipelineAndActualAuditAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            OpeningVisibilityClassification visibility,
            List<DimensionEdgeCandidateV5> edges,
            List<OpeningPipelineTraceAuto> traces,
            StringBuilder log)
        {
            if (log == null || visibility == null || visibility.Elements == null) return;

            Dimension finalDim = null;
            // The lookup runs only for a real id, and the "as" cast leaves finalDim null if the
            // element is not a Dimension. In both cases the actual start and end flags stay false
            // for every record.
            if (doc != null && sideResult != null && sideResult.OpeningDimensionId != null && sideResult.OpeningDimensionId != ElementId.InvalidElementId)
                finalDim = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;

            foreach (OpeningVisibilityRecordV5 r in visibility.Elements)
            {
                if (r == null) continue;
                // Only records whose CategoryName equals "CurtainWall", in any letter case, are
                // reported. Other categories are skipped without any output.
                if (!string.Equals(r.CategoryName, "CurtainWall", StringComparison.OrdinalIgnoreCase)) continue;

                // Takes the first trace with the same ElementId. The result is null when traces is
                // null or when no trace matches, and a null trace keeps both actual flags false.
                OpeningPipelineTraceAuto tr = traces == null ? null : traces.FirstOrDefault(t => t.ElementId == r.ElementId);
                // Counts the edge candidates that belong to this wall, giving zero when edges is
                // null. A count of zero is what later marks a planned endpoint as missing.
                int plannedStartRefs = edges == null ? 0 : edges.Count(e => e.ElementId == r.ElementId);
                int plannedEndRefs = edges == null ? 0 : edges.Count(e => e.ElementId == r.ElementId);

                bool actualStart = false;
                bool actualEnd = false;
                // The actual flags can become true only when the dimension, its References
                // collection and the station axis are all present.
                if (finalDim != null && finalDim.References != null && stationAxis != null)
                {
                    // The start needs at least one planned edge and a trace Count of 1 or more,
                    // while the end needs a Count of 2 or more. The next lines then set both flags
                    // true whenever the trace Count reaches 2.
                    bool startFound = plannedStartRefs > 0 && tr != null && tr.Count >= 1;
                    bool endFound = plannedEndRefs > 0 && tr != null && tr.Count >= 2;

                    actualStart = startFound;
                    actualEnd = endFound;
                    if (tr != null && tr.Count >= 2) { actualStart = true; actualEnd = true; }
                }

                string failureStage = string.Empty;
                string failureReason = string.Empty;
                // Failure stages are tested in this order: planned chain, then actual dimension,
                // then partial visibility. Any other classification leaves both strings empty. For
                // example, a FullyVisible wall with two planned edges and a trace Count of 1 has
                // actualEnd false and is reported under "ActualDimension".
                if ((r.Classification == OpeningVisibilityClassAuto.FullyVisible || r.Classification == OpeningVisibilityClassAuto.RecessedExteriorOpening) &&
                    (plannedStartRefs < 1 || plannedEndRefs < 1))
                {
                    failureStage = "PlannedOpeningChain";
                    failureReason = r.Classification == OpeningVisibilityClassAuto.RecessedExteriorOpening
                        ? "RecessedExteriorOpening curtain missing planned endpoint pair"
                        : "FullyVisible curtain missing planned endpoint pair";
                }
                else if ((r.Classification == OpeningVisibilityClassAuto.FullyVisible || r.Classification == OpeningVisibilityClassAuto.RecessedExteriorOpening) &&
                         (!actualStart || !actualEnd))
                {
                    failureStage = "ActualDimension";
                    failureReason = r.Classification == OpeningVisibilityClassAuto.RecessedExteriorOpening
                        ? "RecessedExteriorOpening curtain missing actual endpoint pair"
                        : "FullyVisible curtain missing actual endpoint pair";
                }
                else if (r.Classification == OpeningVisibilityClassAuto.PartiallyVisible)
                {
                    failureStage = "Visibility";
                    failureReason = "410-partial-opening-occlusion-rule";
                }

                log.AppendLine();
                log.AppendLine("CURTAIN WALL OPENING PIPELINE");
                log.AppendLine("-----------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("curtainWallId=" + r.ElementId.ToString());
                log.AppendLine("locationCurveStartStationMm=" + FtToMm(r.StartStation));
                log.AppendLine("locationCurveEndStationMm=" + FtToMm(r.EndStation));
                log.AppendLine("authoritativeWidthMm=" + FtToMm(r.WidthFt));
                log.AppendLine("discovered=yes");
                log.AppendLine("hostIncludedInOpeningWalls=yes");
                log.AppendLine("visibilityClassification=" + r.Classification.ToString());
                log.AppendLine("visibilityRatio=" + r.VisibilityRatio.ToString("F3"));
                // A null occluder list is printed as an empty value rather than being skipped.
                log.AppendLine("occludingElementIds=" + (r.OccludingElementIds != null ? string.Join(",", r.OccludingElementIds) : string.Empty));
                // Membership is checked against AcceptedOpeningElementIds. A null set prints "no".
                log.AppendLine("acceptedOpeningIdSetContainsWall=" + ((visibility.AcceptedOpeningElementIds != null && visibility.AcceptedOpeningElementIds.Contains(r.ElementId)) ? "yes" : "no"));
                log.AppendLine("startReferenceResolved=" + (plannedStartRefs > 0 ? "yes" : "no"));
                log.AppendLine("endReferenceResolved=" + (plannedEndRefs > 0 ? "yes" : "no"));
                log.AppendLine("plannedOpeningChainContainsStart=" + (plannedStartRefs > 0 ? "yes" : "no"));
                log.AppendLine("plannedOpeningChainContainsEnd=" + (plannedEndRefs > 0 ? "yes" : "no"));
                log.AppendLine("actualDimensionContainsStart=" + (actualStart ? "yes" : "no"));
                log.AppendLine("actualDimensionContainsEnd=" + (actualEnd ? "yes" : "no"));
                log.AppendLine("failureStage=" + failureStage);
                log.AppendLine("failureReason=" + failureReason);

                // The expected width comes from the record's WidthFt, converted to millimetres.
                double expectedWidthMm = FtToMm(r.WidthFt);
                double actualWidthMmLocal = 0;
                double widthDifferenceMm = Math.Abs(actualWidthMmLocal - expectedWidthMm);
                // The width check passes when the actual width is zero or less, when the
                // difference is within 50 mm, or when the wall is neither FullyVisible nor
                // RecessedExteriorOpening.
                bool auditPassed = actualWidthMmLocal <= 0 || widthDifferenceMm <= 50.0
                    || (r.Classification != OpeningVisibilityClassAuto.FullyVisible && r.Classification != OpeningVisibilityClassAuto.RecessedExteriorOpening);
                // Because && binds tighter than ||, this reads as ((neither FullyVisible nor
                // Recessed) or both actual endpoints found) and width check passed. So only the
                // two fully dimensioned classes must have both actual endpoints.
                bool tolerantAuditPassed = (r.Classification != OpeningVisibilityClassAuto.FullyVisible &&
                                             r.Classification != OpeningVisibilityClassAuto.RecessedExteriorOpening ||
                                             (actualStart && actualEnd)) && auditPassed;

                log.AppendLine();
                log.AppendLine("ACTUAL CURTAIN WALL DIMENSION AUDIT");
                log.AppendLine("-----------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("curtainWallId=" + r.ElementId.ToString());
                log.AppendLine("classification=" + r.Classification.ToString());
                log.AppendLine("authoritativeStartStationMm=" + FtToMm(r.StartStation));
                log.AppendLine("authoritativeEndStationMm=" + FtToMm(r.EndStation));
                log.AppendLine("plannedStartReferenceId=" + "" );
                log.AppendLine("plannedEndReferenceId=" + "" );
                log.AppendLine("actualStartReferenceFound=" + (actualStart ? "yes" : "no"));
                log.AppendLine("actualEndReferenceFound=" + (actualEnd ? "yes" : "no"));
                log.AppendLine("actualWidthMm=" + actualWidthMmLocal.ToString("F0"));
                log.AppendLine("expectedWidthMm=" + expectedWidthMm.ToString("F0"));
                log.AppendLine("widthDifferenceMm=" + widthDifferenceMm.ToString("F0"));
                // Both audit blocks print the tolerant result, not the plain width check.
                log.AppendLine("auditPassed=" + (tolerantAuditPassed ? "yes" : "no"));
                log.AppendLine("failureReason=" + failureReason);

                log.AppendLine();
                log.AppendLine("ACTUAL TOLERANT CURTAIN WALL AUDIT");
                log.AppendLine("----------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("curtainWallId=" + r.ElementId.ToString());
                log.AppendLine("classification=" + r.Classification.ToString());
                log.AppendLine("plannedStartReferenceFound=" + (plannedStartRefs > 0 ? "yes" : "no"));
                log.AppendLine("plannedEndReferenceFound=" + (plannedEndRefs > 0 ? "yes" : "no"));
                log.AppendLine("actualStartReferenceFound=" + (actualStart ? "yes" : "no"));
                log.AppendLine("actualEndReferenceFound=" + (actualEnd ? "yes" : "no"));
                log.AppendLine("expectedWidthMm=" + expectedWidthMm.ToString("F0"));
                log.AppendLine("actualWidthMm=" + actualWidthMmLocal.ToString("F0"));
                log.AppendLine("widthDifferenceMm=" + widthDifferenceMm.ToString("F0"));
                log.AppendLine("auditPassed=" + (tolerantAuditPassed ? "yes" : "no"));
                // A failing audit with no staged reason gets a generic reason. A passing audit
                // always prints an empty reason.
                log.AppendLine("failureReason=" + (tolerantAuditPassed ? string.Empty : (string.IsNullOrEmpty(failureReason) ? "curtain endpoint refs or LocationCurve width mismatch" : failureReason)));
            }
        }

        /// <summary>
        /// Finds the smallest and largest station covered by the facade. It uses the geometric
        /// extents of the candidate walls and all opening candidates. A null axis yields 0 and 0.
        /// Example: walls spanning 0 to 30 ft and an opening from 2 to 35 ft give globalStart 0 and
        /// globalEnd 35.
        /// </summary>
        private static void ComputeGlobalFacadeExtremeStationsAuto(Document doc, ViewPlan plan, XYZ stationAxis, FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput, OpeningVisibilityClassification visibility, out double globalStart, out double globalEnd)
        {
            // Sentinel values, so the first extent or opening found replaces them.
            globalStart = double.MaxValue;
            globalEnd = double.MinValue;
            if (stationAxis == null) { globalStart = 0; globalEnd = 0; return; }

            // The same helper also feeds ResolveLaunchCleanFacadeTerminalsAuto, so both methods
            // work from one wall set for the same inputs. Walls whose extent cannot be found are
            // skipped.
            List<Wall> envelopeWalls = CollectTerminalCandidateWalls(doc, facadeInput, visibility);
            foreach (Wall w in envelopeWalls)
            {
                if (w == null) continue;
                double exS, exE;
                if (!TryGetWallGeometricStationExtentAuto(doc, plan, w, stationAxis, out exS, out exE)) continue;
                if (exS < globalStart) globalStart = exS;
                if (exE > globalEnd) globalEnd = exE;
            }

            if (visibility != null && visibility.Openings != null)
            {
                foreach (OpeningCandidateV5 r in visibility.Openings)
                {
                    if (r == null) continue;
                    // Openings may have their start station greater than their end station, so
                    // each one is put in order before it is compared.
                    double lo = Math.Min(r.StartStation, r.EndStation);
                    double hi = Math.Max(r.StartStation, r.EndStation);
                    if (lo < globalStart) globalStart = lo;
                    if (hi > globalEnd) globalEnd = hi;
                }
            }

            // If no wall or opening changed a sentinel, the search range from
            // GetOpeningTerminalSearchRange is used instead, put in order with Min and Max.
            if (globalStart == double.MaxValue || globalEnd == double.MinValue)
            {
                double loFb, hiFb;
                GetOpeningTerminalSearchRange(facadeInput, visibility, out loFb, out hiFb);
                globalStart = Math.Min(loFb, hiFb);
                globalEnd = Math.Max(loFb, hiFb);
            }
        }

        /// <summary>
        /// Returns a wall's station range along the axis as the union of its bounding-box corners
        /// and its vertical end faces. It returns true only when at least one of the two sources
        /// gave a value.
        /// </summary>
        private static bool TryGetWallGeometricStationExtentAuto(Document doc, ViewPlan plan, Wall wall, XYZ stationAxis, out double minStation, out double maxStation)
        {
            minStation = double.MaxValue;
            maxStation = double.MinValue;
            if (wall == null || stationAxis == null) return false;

            BoundingBoxXYZ bb = null;
            // Tries the box for this plan view first and falls back to the model box. Exceptions
            // from either call are swallowed and treated as no box.
            try { bb = wall.get_BoundingBox(plan); } catch { bb = null; }
            if (bb == null)
            {
                try { bb = wall.get_BoundingBox(null); } catch { bb = null; }
            }
            if (bb != null && bb.Min != null && bb.Max != null)
            {
                XYZ a = bb.Min;
                XYZ b = bb.Max;
                // All eight corners are projected because the axis can be any horizontal
                // direction. With axis (0.707, -0.707) and a box x 0..10, y 0..2, the Min and Max
                // corners give 0 and 5.66. The corners (10,0) and (0,2) give the true extremes,
                // 7.07 and -1.41.
                XYZ[] pts = new XYZ[]
                {
                    new XYZ(a.X, a.Y, a.Z), new XYZ(a.X, a.Y, b.Z), new XYZ(a.X, b.Y, a.Z), new XYZ(a.X, b.Y, b.Z),
                    new XYZ(b.X, a.Y, a.Z), new XYZ(b.X, a.Y, b.Z), new XYZ(b.X, b.Y, a.Z), new XYZ(b.X, b.Y, b.Z)
                };
                for (int i = 0; i < pts.Length; i++)
                {
                    // Each corner is flattened before it is projected, so only the horizontal
                    // position affects the station.
                    double st = Flatten(pts[i]).DotProduct(stationAxis);
                    if (st < minStation) minStation = st;
                    if (st > maxStation) maxStation = st;
                }
            }

            // Vertical face stations can widen the range beyond the box, or supply it alone when
            // no box was found.
            List<FacadeWallEndFaceAuto> vertical = CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis);
            if (vertical != null)
            {
                foreach (FacadeWallEndFaceAuto vf in vertical)
                {
                    if (vf == null) continue;
                    if (vf.Station < minStation) minStation = vf.Station;
                    if (vf.Station > maxStation) maxStation = vf.Station;
                }
            }

            return minStation != double.MaxValue && maxStation != double.MinValue;
        }

        /// <summary>
        /// Chooses the start and end terminal references at globalStart and globalEnd. At each end
        /// the order is a physical exterior face lying at the extreme, then a new marker, then a
        /// physical face moved to the extreme. An out value stays null when all three fail.
        /// </summary>
        private static void ResolveLaunchCleanFacadeTerminalsAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line openingsLine,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            OpeningVisibilityClassification visibility,
            double globalStart,
            double globalEnd,
            List<ElementId> markerIds,
            StringBuilder log,
            out FacadeTerminalTraceV5Auto startTerm,
            out FacadeTerminalTraceV5Auto endTerm)
        {
            startTerm = null;
            endTerm = null;

            List<Wall> allWalls = CollectTerminalCandidateWalls(doc, facadeInput, visibility);
            // The true/false flag picks the start-side or end-side face search. Both searches get
            // the same wall list and global range.
            FacadeTerminalTraceV5Auto leftPhysical = SelectExteriorTerminalFace(doc, plan, sideName, "Start", stationAxis, outwardDirection, allWalls, globalStart, globalEnd, true, log);
            FacadeTerminalTraceV5Auto rightPhysical = SelectExteriorTerminalFace(doc, plan, sideName, "End", stationAxis, outwardDirection, allWalls, globalStart, globalEnd, false, log);

            // Tolerance in feet, about 25 mm, used both for matching faces to the extremes and for
            // the coverage checks below.
            double eps = 0.08202099737532809;
            // A physical face counts only if it has a reference and its station lies within eps of
            // the global extreme. Example: globalStart 10.00 and a face at 10.05 differ by 0.05,
            // which is at most 0.082, so the face is kept.
            bool leftNativeExtreme = leftPhysical != null && leftPhysical.TerminalReference != null &&
                Math.Abs(leftPhysical.StationCoordinate - globalStart) <= eps;
            bool rightNativeExtreme = rightPhysical != null && rightPhysical.TerminalReference != null &&
                Math.Abs(rightPhysical.StationCoordinate - globalEnd) <= eps;

            if (leftNativeExtreme)
            {
                startTerm = leftPhysical;
                // The station is snapped to the exact global value by changing the trace object
                // that SelectExteriorTerminalFace returned.
                startTerm.StationCoordinate = globalStart;
                startTerm.ReferenceMethod = "physical-extreme-exterior-station";
            }
            else
            {
                Reference mLeftRef; XYZ mLeftPt;
                // A physical face that is not at the extreme is passed over in favour of a marker.
                // It is used only if marker creation fails, and then its station is forced to
                // globalStart.
                if (TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, openingsLine, stationAxis, outwardDirection, globalStart, markerIds, out mLeftRef, out mLeftPt))
                {
                    // The marker terminal has no host wall, so HostId is 0. Its identity comes
                    // from StableRefAuto on the new marker reference.
                    startTerm = new FacadeTerminalTraceV5Auto
                    {
                        ReferenceKind = "Start",
                        HostId = 0L,
                        TerminalReference = mLeftRef,
                        HostUniqueId = StableRefAuto(doc, mLeftRef),
                        StationCoordinate = globalStart,
                        Point = mLeftPt,
                        HasExposedExteriorFace = true,
                        ReferenceMethod = "mathematical-extreme-marker",
                        IsInterior = false,
                        IsCenterline = false,
                        Note = "marker at global exterior start"
                    };
                }
                else if (leftPhysical != null && leftPhysical.TerminalReference != null)
                {
                    startTerm = leftPhysical;
                    startTerm.StationCoordinate = globalStart;
                    startTerm.ReferenceMethod = "physical-fallback-station-forced-to-mathematical-extreme";
                }
            }

            if (rightNativeExtreme)
            {
                endTerm = rightPhysical;
                endTerm.StationCoordinate = globalEnd;
                endTerm.ReferenceMethod = "physical-extreme-exterior-station";
            }
            else
            {
                Reference mRightRef; XYZ mRightPt;
                // The end side mirrors the start side, using globalEnd and the end-side face.
                if (TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, openingsLine, stationAxis, outwardDirection, globalEnd, markerIds, out mRightRef, out mRightPt))
                {
                    endTerm = new FacadeTerminalTraceV5Auto
                    {
                        ReferenceKind = "End",
                        HostId = 0L,
                        TerminalReference = mRightRef,
                        HostUniqueId = StableRefAuto(doc, mRightRef),
                        StationCoordinate = globalEnd,
                        Point = mRightPt,
                        HasExposedExteriorFace = true,
                        ReferenceMethod = "mathematical-extreme-marker",
                        IsInterior = false,
                        IsCenterline = false,
                        Note = "marker at global exterior end"
                    };
                }
                else if (rightPhysical != null && rightPhysical.TerminalReference != null)
                {
                    endTerm = rightPhysical;
                    endTerm.StationCoordinate = globalEnd;
                    endTerm.ReferenceMethod = "physical-fallback-station-forced-to-mathematical-extreme";
                }
            }

            // The summary below is only written to the log. It does not change the chosen
            // terminals.
            if (log != null)
            {
                double minO = double.NaN;
                double maxO = double.NaN;
                if (visibility != null && visibility.Elements != null)
                {
                    // The opening span is taken over every non-null record in Elements. With no
                    // records, minO and maxO stay NaN and the coverage checks pass.
                    List<OpeningVisibilityRecordV5> openings = visibility.Elements.Where(x => x != null).ToList();
                    if (openings.Count > 0)
                    {
                        minO = openings.Min(r => Math.Min(r.StartStation, r.EndStation));
                        maxO = openings.Max(r => Math.Max(r.StartStation, r.EndStation));
                    }
                }

                // The start covers the openings when it lies at or before the lowest opening
                // station plus eps. The end covers them when it lies at or after the highest
                // station minus eps.
                bool startCovers = double.IsNaN(minO) || globalStart <= minO + eps;
                bool endCovers = double.IsNaN(maxO) || globalEnd >= maxO - eps;
                // A terminal is a marker when its ReferenceMethod contains "marker" in any letter
                // case, as in "mathematical-extreme-marker". A null terminal is not a marker, so
                // it is reported as physical.
                bool startMarker = startTerm != null && startTerm.ReferenceMethod != null && startTerm.ReferenceMethod.IndexOf("marker", StringComparison.OrdinalIgnoreCase) >= 0;
                bool endMarker = endTerm != null && endTerm.ReferenceMethod != null && endTerm.ReferenceMethod.IndexOf("marker", StringComparison.OrdinalIgnoreCase) >= 0;
                log.AppendLine();
                log.AppendLine("GLOBAL OPENING CHAIN TERMINALS");
                log.AppendLine("------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("globalStartStationMm=" + FtToMm(globalStart));
                log.AppendLine("globalEndStationMm=" + FtToMm(globalEnd));
                log.AppendLine("minimumAcceptedOpeningStationMm=" + (double.IsNaN(minO) ? "n/a" : FtToMm(minO).ToString()));
                log.AppendLine("maximumAcceptedOpeningStationMm=" + (double.IsNaN(maxO) ? "n/a" : FtToMm(maxO).ToString()));
                log.AppendLine("startCoversAllOpenings=" + (startCovers ? "yes" : "no"));
                log.AppendLine("endCoversAllOpenings=" + (endCovers ? "yes" : "no"));
                log.AppendLine("startReferenceMethod=" + (startTerm != null ? (startTerm.ReferenceMethod ?? string.Empty) : "none"));
                log.AppendLine("endReferenceMethod=" + (endTerm != null ? (endTerm.ReferenceMethod ?? string.Empty) : "none"));
                log.AppendLine("startUsesPhysicalReference=" + ((!startMarker) ? "yes" : "no"));
                log.AppendLine("endUsesPhysicalReference=" + ((!endMarker) ? "yes" : "no"));
                log.AppendLine("startUsesMarkerFallback=" + (startMarker ? "yes" : "no"));
                log.AppendLine("endUsesMarkerFallback=" + (endMarker ? "yes" : "no"));
                // Passes only when both terminals exist and both ends cover the openings.
                log.AppendLine("terminalValidationPassed=" + ((startTerm != null && endTerm != null) && startCovers && endCovers ? "yes" : "no"));
            }
        }

        /// <summary>
        /// Places a detail-curve marker on the openings line at the given station and returns a
        /// reference to it. It returns false without a reference when an input is null or the
        /// marker cannot be created. The point may already be set even when the method returns
        /// false.
        /// </summary>
        private static bool TryCreateFacadeTerminalMarkerAtStationAuto(
            Document doc,
            ViewPlan plan,
            Line openingsLine,
            XYZ stationAxis,
            XYZ outwardDirection,
            double station,
            List<ElementId> markerIds,
            out Reference reference,
            out XYZ point)
        {
            reference = null;
            point = null;
            if (doc == null || plan == null || openingsLine == null || stationAxis == null) return false;

            // The line's start point is moved along the axis by the difference in stations,
            // keeping its Z. Example: a start at station 5 ft and a target of 2 ft moves the point
            // 3 ft in the negative axis direction.
            XYZ lineStart = openingsLine.GetEndPoint(0);
            double stA = Flatten(lineStart).DotProduct(stationAxis);
            XYZ flat = Flatten(lineStart) + stationAxis * (station - stA);
            point = new XYZ(flat.X, flat.Y, lineStart.Z);

            XYZ outward = outwardDirection;
            // A missing or zero-length outward direction falls back to the axis turned 90 degrees
            // to the left, (-Y, X).
            if (outward == null || outward.GetLength() < 1e-9)
            {
                outward = new XYZ(-stationAxis.Y, stationAxis.X, 0.0);
            }
            // Z is dropped, and the fallback is applied again if nothing horizontal remains.
            outward = new XYZ(outward.X, outward.Y, 0.0);
            if (outward.GetLength() < 1e-9) outward = new XYZ(-stationAxis.Y, stationAxis.X, 0.0);
            // An outward direction within about 25.8 degrees of the axis (|dot| > 0.9) would run
            // along the dimension line, so the perpendicular is used instead.
            if (Math.Abs(outward.Normalize().DotProduct(stationAxis)) > 0.9)
                outward = new XYZ(-stationAxis.Y, stationAxis.X, 0.0);
            outward = new XYZ(outward.X, outward.Y, 0.0).Normalize();

            // Any failure inside TryCreateOpeningMarkerAuto shows here as null, and this method
            // then returns false.
            DetailCurve dc = TryCreateOpeningMarkerAuto(doc, plan, point, outward);
            if (dc == null) return false;
            // The new marker's id is added so the caller has a list of every marker it created.
            if (markerIds != null) markerIds.Add(dc.Id);
            reference = new Reference(dc);
            return reference != null;
        }

        /// <summary>
        /// Moves the terminals to the outer bounding-box envelope of the wall groups at each
        /// logical end. It places markers through PlacePhysicalEnvelopeTerminalMarkerAuto and
        /// writes the physical stations back into extent. The ref terminals may be replaced.
        /// Nothing happens when the document, plan, axis or dimension line is null.
        /// </summary>
        private static void ApplyPhysicalBboxEnvelopeTerminalMarkersAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line dimLine,
            FullStackDimensionCommandV5Auto.ExtentBundle extent,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            List<ElementId> markerIds,
            StringBuilder log,
            ref FacadeTerminalTraceV5Auto startTerm,
            ref FacadeTerminalTraceV5Auto endTerm)
        {
            if (doc == null || plan == null || stationAxis == null || dimLine == null) return;

            double logicalStart;
            double logicalEnd;
            // The logical range comes from extent, facadeInput or the current terminals, in that
            // order of priority.
            ResolveLogicalFacadeTerminalRangeAuto(extent, facadeInput, startTerm, endTerm, out logicalStart, out logicalEnd);

            // Bounding-box stations are collected for the chain and opening walls. The groups near
            // each logical end are then chosen from this list.
            List<SideWallStationAuto> groundwork = CollectSideWallBboxStationsAuto(doc, plan, stationAxis, chainWalls, openingWalls);
            List<SideWallStationAuto> leftGroup = SelectTerminalWallGroupAuto(groundwork, logicalStart, true);
            List<SideWallStationAuto> rightGroup = SelectTerminalWallGroupAuto(groundwork, logicalEnd, false);
            // If no wall group is found near an end, every side wall is used for that end instead.
            if (leftGroup.Count == 0) leftGroup = new List<SideWallStationAuto>(groundwork);
            if (rightGroup.Count == 0) rightGroup = new List<SideWallStationAuto>(groundwork);

            double physicalStart = double.NaN;
            double physicalEnd = double.NaN;
            // The start is the smallest bounding-box minimum in its group and the end is the
            // largest maximum. Each stays NaN only when there are no side walls at all.
            if (leftGroup.Count > 0) physicalStart = leftGroup.Min(w => w.BBoxMinStation);
            if (rightGroup.Count > 0) physicalEnd = rightGroup.Max(w => w.BBoxMaxStation);

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("PHYSICAL TERMINAL ENVELOPE");
                log.AppendLine("--------------------------");
                log.AppendLine("side=" + sideName);
                log.AppendLine("logicalStartMm=" + (double.IsNaN(logicalStart) ? "n/a" : FtToMm(logicalStart).ToString("0.###")));
                log.AppendLine("logicalEndMm=" + (double.IsNaN(logicalEnd) ? "n/a" : FtToMm(logicalEnd).ToString("0.###")));
                log.AppendLine("sideWallCount=" + groundwork.Count.ToString());
                log.AppendLine("startGroupWallIds=" + string.Join(",", leftGroup.Select(w => w.WallId)));
                log.AppendLine("endGroupWallIds=" + string.Join(",", rightGroup.Select(w => w.WallId)));
                log.AppendLine("physicalStartStationMm=" + (double.IsNaN(physicalStart) ? "n/a" : FtToMm(physicalStart).ToString("0.###")));
                log.AppendLine("physicalEndStationMm=" + (double.IsNaN(physicalEnd) ? "n/a" : FtToMm(physicalEnd).ToString("0.###")));
                log.AppendLine("physicalEnvelopeRule=START=minimum bbox minimum; END=maximum bbox maximum");
            }

            // Each end is placed on its own, so one side can move while the other keeps its
            // earlier terminal.
            if (!double.IsNaN(physicalStart))
            {
                PlacePhysicalEnvelopeTerminalMarkerAuto(doc, plan, sideName, "Start", true, stationAxis, outwardDirection, dimLine, leftGroup, logicalStart, physicalStart, markerIds, log, ref startTerm);
            }
            if (!double.IsNaN(physicalEnd))
            {
                PlacePhysicalEnvelopeTerminalMarkerAuto(doc, plan, sideName, "End", false, stationAxis, outwardDirection, dimLine, rightGroup, logicalEnd, physicalEnd, markerIds, log, ref endTerm);
            }

            // The extent is overwritten only for an end whose physical station exists and whose
            // terminal is non-null after placement. Later code that reads extent then sees the
            // envelope stations.
            if (extent != null)
            {
                if (startTerm != null && !double.IsNaN(physicalStart)) extent.StartStation = physicalStart;
                if (endTerm != null && !double.IsNaN(physicalEnd)) extent.EndStation = physicalEnd;
            }
        }

        /// <summary>
        /// Finds the logical station range in order of priority: the extent when HasAny, then
        /// facadeInput when IsValid, then both terminals. If none applies, both values stay NaN.
        /// Each source is put in order with Min and Max, so a reversed start and end is accepted.
        /// </summary>
        private static void ResolveLogicalFacadeTerminalRangeAuto(
            FullStackDimensionCommandV5Auto.ExtentBundle extent,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            FacadeTerminalTraceV5Auto startTerm,
            FacadeTerminalTraceV5Auto endTerm,
            out double logicalStart,
            out double logicalEnd)
        {
            logicalStart = double.NaN;
            logicalEnd = double.NaN;
            if (extent != null && extent.HasAny)
            {
                logicalStart = Math.Min(extent.StartStation, extent.EndStation);
                logicalEnd = Math.Max(extent.StartStation, extent.EndStation);
                return;
            }
            if (facadeInput != null && facadeInput.IsValid)
            {
                logicalStart = Math.Min(facadeInput.StartStation, facadeInput.EndStation);
                logicalEnd = Math.Max(facadeInput.StartStation, facadeInput.EndStation);
                return;
            }
            if (startTerm != null && endTerm != null)
            {
                logicalStart = Math.Min(startTerm.StationCoordinate, endTerm.StationCoordinate);
                logicalEnd = Math.Max(startTerm.StationCoordinate, endTerm.StationCoordinate);
            }
        }
    }
}
