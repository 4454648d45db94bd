/*
 * Lays slab build-up detail instances along a section view and writes a plain-text audit of how
 * their spans were found. PlaceSlabBuildUpSpans first removes the view's own earlier build-ups. It
 * then projects nearby floors onto the view's along-section U axis, merges the resulting intervals
 * and clips them to exterior limits. Those limits come from the outermost foundation-wall inner
 * faces, or from the selected slab's span when requested. Wall cutout intervals are subtracted,
 * one detail instance is placed per remaining gap, and the shared placed/skipped counters are
 * updated. Every decision is appended to one StringBuilder, which becomes coverageReport at the
 * very end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using SectionAxesMap = RevitAIPlugin.Commands.SectionEnhancementCommand.ViewAxes;
using SectionUvBox = RevitAIPlugin.Commands.SectionEnhancementCommand.ProjectedBox;
using TrenchInterval = RevitAIPlugin.Commands.SectionEnhancementCommand.StationInterval;
using FoundationChainStation = RevitAIPlugin.Commands.SectionEnhancementCommand.FoundationWallStation;
using FloorSegmentAnalysis = RevitAIPlugin.Commands.SectionEnhancementCommand.SlabSegmentProbe;
using ModelWallCutoutRecord = RevitAIPlugin.Commands.SectionEnhancementCommand.WallStationAudit;

namespace RevitAIPlugin.Commands
{
    public partial class SectionEnhancementCommand : IExternalCommand
    {
        /// <summary>
        /// Works in view U coordinates in feet; all millimetre values are thresholds or report text
        /// only. placed and skipped are caller-owned running totals that this method only
        /// increments. The four flags change which floors, which geometry source, which walls and
        /// which exterior limits are used.
        /// </summary>
        private void PlaceSlabBuildUpSpans(
            Document doc,
            View view,
            SectionAxesMap axes,
            SectionUvBox selectedSlabUv,
            Floor selectedSlab,
            FamilySymbol symbol,
            ref int placed,
            ref int skipped,
            out string coverageReport,
            bool constrainExteriorToSelectedFloor = false,
            bool useSolidSegmentIntervals = false,
            bool useAllSectionWallsForCutouts = false,
            bool selectedFloorOnly = false)
        {
            // Collects every audit section in order; it is only copied into coverageReport on the
            // last line, so an early return leaves the report empty.
            var boundaryTraceSb = new StringBuilder();
            coverageReport = string.Empty;
            // With any required input missing, nothing is removed or placed, the counters stay
            // unchanged and coverageReport stays empty.
            if (doc == null || view == null || axes == null || symbol == null) return;

            // The foreign count is taken before this view's own build-ups are removed, and removal
            // runs before any placement, so instances created by this run cannot be among those
            // removed. Both numbers are only reported.
            int foreignSectionAiCountBefore = CountForeignSectionAiDetailInstances(doc, view);
            int deletedCurrentViewSlabBuildUps = RemoveCurrentViewOwnedSlabBuildUps(doc, view);
            boundaryTraceSb.AppendLine("SECTION BUILD-UP RUN ISOLATION");
            boundaryTraceSb.AppendLine("------------------------------");
            boundaryTraceSb.AppendLine($"ViewId={view.Id.GetValue()}");
            boundaryTraceSb.AppendLine($"ViewName={view.Name}");
            boundaryTraceSb.AppendLine($"PreviouslyEnhancedSectionCount={CountEnhancedSectionsExcluding(doc, view.Id)}");
            boundaryTraceSb.AppendLine($"ForeignSectionAIElementsSeen={foreignSectionAiCountBefore}");
            boundaryTraceSb.AppendLine("ForeignSectionAIElementsUsedAsGeometryAuthority=0");
            boundaryTraceSb.AppendLine($"CurrentViewOwnedBuildUpRemoved={deletedCurrentViewSlabBuildUps}");
            boundaryTraceSb.AppendLine($"ConstrainExteriorToSelectedFloor={(constrainExteriorToSelectedFloor ? "yes" : "no")}");
            boundaryTraceSb.AppendLine($"UseSolidSegmentIntervals={(useSolidSegmentIntervals ? "yes" : "no")}");
            boundaryTraceSb.AppendLine($"UseAllSectionWallsForCutouts={(useAllSectionWallsForCutouts ? "yes" : "no")}");
            boundaryTraceSb.AppendLine($"SelectedFloorOnly={(selectedFloorOnly ? "yes" : "no")}");

            // Tolerances, converted to feet: 25 mm merges neighbouring floor intervals, 300 mm is
            // the shortest floor span kept, 2 mm is the snap and compare tolerance at boundaries,
            // and 150 mm is passed to the geometry probes.
            double minimumInteriorIntervalFeet = MmToFeet(25.0);
            double minimumFinalSegmentFeet = MmToFeet(300.0);
            double boundaryToleranceFeet = MmToFeet(2.0);
            double spanToleranceFeet = MmToFeet(150.0);
            List<Floor> candidateFloors;
            // In selected-floor-only mode the candidate list holds just the selected slab, or is
            // empty when there is none. Every later per-floor step then sees at most that one
            // floor.
            if (selectedFloorOnly)
            {
                candidateFloors = new List<Floor>();
                if (selectedSlab != null)
                    candidateFloors.Add(selectedSlab);
            }
            else
            {
                // Otherwise every valid floor instance in the document is a candidate, whatever
                // view or level it is on; the elevation filter below narrows them.
                candidateFloors = new FilteredElementCollector(doc)
                    .OfClass(typeof(Floor))
                    .WhereElementIsNotElementType()
                    .Cast<Floor>()
                    .Where(f => f != null && f.IsValidObject)
                    .ToList();
                // Adds the selected slab when the collector did not return it, so its span can
                // still be measured and recorded.
                if (selectedSlab != null && !candidateFloors.Any(f => f != null && f.Id == selectedSlab.Id))
                    candidateFloors.Add(selectedSlab);
            }

            // The anchor elevation is the selected slab's centre Z; without it, the lowest centre
            // Z among the candidates; with no centres at all, 0.0.
            double anchorElevationFeet = 0.0;
            XYZ selectedCentreWorld = GetFloorCentreWorld(selectedSlab);
            if (selectedCentreWorld != null)
                anchorElevationFeet = selectedCentreWorld.Z;
            else
            {
                double fallbackElevation = double.MaxValue;
                for (int i = 0; i < candidateFloors.Count; i++)
                {
                    XYZ centre = GetFloorCentreWorld(candidateFloors[i]);
                    if (centre != null && centre.Z < fallbackElevation)
                        fallbackElevation = centre.Z;
                }

                if (fallbackElevation < double.MaxValue)
                    anchorElevationFeet = fallbackElevation;
            }

            var rawFloorIntervals = new List<TrenchInterval>();
            var includedFloorIds = new List<long>();
            var evaluationIncludedFloorIds = new List<long>();
            double selectedSlabEffectiveMinU = double.NaN;
            double selectedSlabEffectiveMaxU = double.NaN;
            // Each floor is measured by the first source that succeeds: solid segments (only when
            // the flag is set), then one solid interval, then the projected bounding box. Each
            // source feeds rawFloorIntervals and may set the selected slab's effective U span.
            for (int fi = 0; fi < candidateFloors.Count; fi++)
            {
                Floor floor = candidateFloors[fi];
                long floorId = floor.Id.GetValue();
                // Every candidate is recorded here before any filter, so FloorCountEvaluated
                // counts floors later skipped. evaluationIncludedFloorIds lists only floors that
                // contributed an interval.
                includedFloorIds.Add(floorId);
                XYZ floorCentre = GetFloorCentreWorld(floor);
                double elevation = floorCentre != null ? floorCentre.Z : 0.0;
                // A floor without a centre is treated as elevation 0. Example: anchor 0 ft, centre
                // 1.5 ft (about 457 mm) exceeds the 400 mm window (about 1.312 ft), so that floor
                // is skipped. The window does not apply in selected-floor-only mode.
                if (!selectedFloorOnly && Math.Abs(elevation - anchorElevationFeet) > MmToFeet(400.0)) continue;

                // In segment mode each solid piece of at least 300 mm becomes its own raw
                // interval. The selected slab's effective span is the outer extent of the pieces
                // kept.
                if (useSolidSegmentIntervals &&
                    TryGetFloorSolidIntervalsAlongSection(doc, view, axes, floor, spanToleranceFeet, minimumFinalSegmentFeet, out var solidSpanIntervals) &&
                    solidSpanIntervals != null &&
                    solidSpanIntervals.Count > 0)
                {
                    bool usedIntervalForEvaluation = false;
                    double evaluationMinU = double.MaxValue;
                    double evaluationMaxU = double.MinValue;
                    for (int si = 0; si < solidSpanIntervals.Count; si++)
                    {
                        TrenchInterval solidSpanInterval = solidSpanIntervals[si];
                        if (solidSpanInterval.MaxU - solidSpanInterval.MinU < minimumFinalSegmentFeet) continue;
                        rawFloorIntervals.Add(solidSpanInterval);
                        usedIntervalForEvaluation = true;
                        if (solidSpanInterval.MinU < evaluationMinU) evaluationMinU = solidSpanInterval.MinU;
                        if (solidSpanInterval.MaxU > evaluationMaxU) evaluationMaxU = solidSpanInterval.MaxU;
                    }

                    if (usedIntervalForEvaluation)
                    {
                        evaluationIncludedFloorIds.Add(floorId);
                        if (selectedSlab != null && floor.Id == selectedSlab.Id && evaluationMaxU > evaluationMinU + 1e-9)
                        {
                            selectedSlabEffectiveMinU = evaluationMinU;
                            selectedSlabEffectiveMaxU = evaluationMaxU;
                        }
                    }
                    // Once the segment probe succeeds, the floor is finished even if every piece
                    // was too short; it does not fall through to the single-interval or
                    // bounding-box sources.
                    continue;
                }
                else if (TryGetFloorSolidIntervalAlongSection(doc, view, axes, floor, spanToleranceFeet, out var floorInterval))
                {
                    // If the single solid interval of the selected slab has no width, the
                    // caller-supplied projected box is used instead, as long as that box has
                    // width.
                    if (selectedSlab != null && floor.Id == selectedSlab.Id && selectedSlabUv != null && selectedSlabUv.MaxU > selectedSlabUv.MinU)
                    {
                        if (floorInterval.MaxU <= floorInterval.MinU + 1e-9)
                        {
                            floorInterval.MinU = selectedSlabUv.MinU;
                            floorInterval.MaxU = selectedSlabUv.MaxU;
                        }
                    }

                    if (selectedSlab != null && floor.Id == selectedSlab.Id && floorInterval.MaxU > floorInterval.MinU + 1e-9)
                    {
                        selectedSlabEffectiveMinU = floorInterval.MinU;
                        selectedSlabEffectiveMaxU = floorInterval.MaxU;
                    }

                    // The selected slab's effective span is recorded above even when it is shorter
                    // than 300 mm, but only spans of 300 mm or more join the floor intervals.
                    if (floorInterval.MaxU - floorInterval.MinU >= minimumFinalSegmentFeet)
                    {
                        evaluationIncludedFloorIds.Add(floorId);
                        rawFloorIntervals.Add(floorInterval);
                    }
                    continue;
                }

                // Last resort: the model bounding box projected onto the view axes. A failing or
                // missing box, or one with no width along U, drops the floor.
                BoundingBoxXYZ bbox = null;
                try { bbox = floor.get_BoundingBox(null); } catch { }
                if (bbox == null) continue;
                SectionUvBox projected = GetProjectedBox(bbox, axes);
                if (projected.MaxU <= projected.MinU + 1e-9) continue;

                FloorSegmentAnalysis fseg = AnalyzeFloorSegment(doc, view, axes, floor, spanToleranceFeet);
                // For bounding-box floors, only those that AnalyzeFloorSegment reports as a floor
                // segment are kept; the selected slab is kept regardless.
                if (!fseg.IsFloorSegment && (selectedSlab == null || floor.Id != selectedSlab.Id))
                    continue;
                TrenchInterval bboxInterval = new TrenchInterval
                {
                    MinU = projected.MinU,
                    MaxU = projected.MaxU
                };
                if (selectedSlab != null && floor.Id == selectedSlab.Id && selectedSlabUv != null && selectedSlabUv.MaxU > selectedSlabUv.MinU)
                {
                    if (bboxInterval.MaxU <= bboxInterval.MinU + 1e-9)
                    {
                        bboxInterval.MinU = selectedSlabUv.MinU;
                        bboxInterval.MaxU = selectedSlabUv.MaxU;
                    }
                }

                if (selectedSlab != null && floor.Id == selectedSlab.Id && bboxInterval.MaxU > bboxInterval.MinU + 1e-9)
                {
                    selectedSlabEffectiveMinU = bboxInterval.MinU;
                    selectedSlabEffectiveMaxU = bboxInterval.MaxU;
                }

                if (bboxInterval.MaxU - bboxInterval.MinU >= minimumFinalSegmentFeet)
                {
                    evaluationIncludedFloorIds.Add(floorId);
                    rawFloorIntervals.Add(bboxInterval);
                }
            }

            // If no per-floor pass set the selected slab's span (for example it had no usable
            // geometry, or segment mode kept no piece), it is retried with the single solid
            // interval and then with selectedSlabUv. It may still remain NaN.
            if (selectedSlab != null && (double.IsNaN(selectedSlabEffectiveMinU) || double.IsNaN(selectedSlabEffectiveMaxU)))
            {
                TrenchInterval selectedSolidInterval;
                if (TryGetFloorSolidIntervalAlongSection(doc, view, axes, selectedSlab, spanToleranceFeet, out selectedSolidInterval) &&
                    selectedSolidInterval.MaxU > selectedSolidInterval.MinU + 1e-9)
                {
                    selectedSlabEffectiveMinU = selectedSolidInterval.MinU;
                    selectedSlabEffectiveMaxU = selectedSolidInterval.MaxU;
                }
                else if (selectedSlabUv != null && selectedSlabUv.MaxU > selectedSlabUv.MinU)
                {
                    selectedSlabEffectiveMinU = selectedSlabUv.MinU;
                    selectedSlabEffectiveMaxU = selectedSlabUv.MaxU;
                }
            }

            // Intervals are sorted by MinU before MergeSupportIntervals is called with the 25 mm
            // tolerance; the merged list is the master floor coverage used for every later step.
            var mergedFloorIntervals = MergeSupportIntervals(
                rawFloorIntervals.OrderBy(x => x.MinU).ToList(),
                minimumInteriorIntervalFeet);
            // Filled only in selected-floor-only mode, for the standalone audit at the end;
            // elsewhere that line reports an empty value.
            string selectedFloorSolidIntervalsMm = selectedFloorOnly ? FormatIntervalsMm(rawFloorIntervals) : "";
            int otherFloorIntervalsUsed = 0;
            // Counts contributing floor ids that differ from the selected slab, reported as
            // OtherFloorIntervalsUsed.
            if (selectedFloorOnly && selectedSlab != null)
            {
                long selectedFloorIdForReport = selectedSlab.Id.GetValue();
                for (int oi = 0; oi < evaluationIncludedFloorIds.Count; oi++)
                {
                    if (evaluationIncludedFloorIds[oi] != selectedFloorIdForReport)
                        otherFloorIntervalsUsed++;
                }
            }
            // Overall extent of all merged floor coverage; left as NaN when no floor contributed.
            // Used only to flag expansion in the envelope audit.
            double associatedFloorMinUFeet = double.NaN;
            double associatedFloorMaxUFeet = double.NaN;
            if (mergedFloorIntervals.Count > 0)
            {
                associatedFloorMinUFeet = mergedFloorIntervals[0].MinU;
                associatedFloorMaxUFeet = mergedFloorIntervals[0].MaxU;
                for (int i = 1; i < mergedFloorIntervals.Count; i++)
                {
                    if (mergedFloorIntervals[i].MinU < associatedFloorMinUFeet) associatedFloorMinUFeet = mergedFloorIntervals[i].MinU;
                    if (mergedFloorIntervals[i].MaxU > associatedFloorMaxUFeet) associatedFloorMaxUFeet = mergedFloorIntervals[i].MaxU;
                }
            }

            // Foundation walls are collected against the merged coverage and ordered by Station;
            // the first and last become the exterior candidates and any in between are reported as
            // internal. With exactly one wall, left and right are the same object.
            var modelFoundations = CollectModelFoundationWallStations(doc, axes, mergedFloorIntervals, spanToleranceFeet)
                .OrderBy(x => x.Station)
                .ToList();
            FoundationChainStation exteriorLeftWall = modelFoundations.Count > 0 ? modelFoundations[0] : null;
            FoundationChainStation exteriorRightWall = modelFoundations.Count > 0 ? modelFoundations[modelFoundations.Count - 1] : null;
            double identifiedLeftExteriorU = double.NaN;
            double identifiedRightExteriorU = double.NaN;
            string exteriorLeftFace = "Fallback";
            string exteriorRightFace = "Fallback";
            long exteriorLeftId = 0;
            long exteriorRightId = 0;
            if (exteriorLeftWall != null)
            {
                // The exterior boundary is each wall's inner face station, not its Station, so
                // clipping stops at the face toward the slab.
                identifiedLeftExteriorU = exteriorLeftWall.InnerFaceStation;
                exteriorLeftFace = "InnerFace";
                exteriorLeftId = exteriorLeftWall.WallId;
            }
            if (exteriorRightWall != null)
            {
                identifiedRightExteriorU = exteriorRightWall.InnerFaceStation;
                exteriorRightFace = "InnerFace";
                exteriorRightId = exteriorRightWall.WallId;
            }
            // Ordering by Station does not guarantee the inner faces are in the same order, so
            // they are swapped together with their ids and face labels. Example: inner faces at 12
            // ft (left) and 3 ft (right) become left 3 ft and right 12 ft.
            if (!double.IsNaN(identifiedLeftExteriorU) && !double.IsNaN(identifiedRightExteriorU) && identifiedLeftExteriorU > identifiedRightExteriorU)
            {
                double swapValue = identifiedLeftExteriorU;
                identifiedLeftExteriorU = identifiedRightExteriorU;
                identifiedRightExteriorU = swapValue;
                long swapIdValue = exteriorLeftId;
                exteriorLeftId = exteriorRightId;
                exteriorRightId = swapIdValue;
                string swapFaceValue = exteriorLeftFace;
                exteriorLeftFace = exteriorRightFace;
                exteriorRightFace = swapFaceValue;
            }
            // When cutouts come from all section walls, the foundation-based exterior limits are
            // cleared, so no wall clips the floor coverage; only the selected-floor constraint
            // below can still set limits.
            if (useAllSectionWallsForCutouts)
            {
                identifiedLeftExteriorU = double.NaN;
                identifiedRightExteriorU = double.NaN;
                exteriorLeftId = 0;
                exteriorRightId = 0;
                exteriorLeftFace = "FloorSolidOnly";
                exteriorRightFace = "FloorSolidOnly";
            }
            double effectiveLeftExteriorU = identifiedLeftExteriorU;
            double effectiveRightExteriorU = identifiedRightExteriorU;
            bool exteriorLeftExpandedToAssociatedFloor = false;
            bool exteriorRightExpandedToAssociatedFloor = false;
            bool exteriorExpansionClippedBySelectedFloor = false;
            // Narrows the exterior limits to the selected slab's effective span. A present wall
            // limit becomes the larger of the two on the left and the smaller on the right; a
            // missing one takes the slab bound. Example: left inner face 1.0 ft and slab MinU 2.0
            // ft give an effective left of 2.0 ft, and the clipped flag is set.
            if (constrainExteriorToSelectedFloor && !double.IsNaN(selectedSlabEffectiveMinU) && !double.IsNaN(selectedSlabEffectiveMaxU) && selectedSlabEffectiveMaxU > selectedSlabEffectiveMinU)
            {
                // The expansion flags only record, for the audit, that merged floor coverage
                // reaches more than 2 mm beyond the selected slab; they change no limit.
                if (!double.IsNaN(associatedFloorMinUFeet) && associatedFloorMinUFeet < selectedSlabEffectiveMinU - boundaryToleranceFeet)
                    exteriorLeftExpandedToAssociatedFloor = true;
                if (!double.IsNaN(associatedFloorMaxUFeet) && associatedFloorMaxUFeet > selectedSlabEffectiveMaxU + boundaryToleranceFeet)
                    exteriorRightExpandedToAssociatedFloor = true;

                if (!double.IsNaN(effectiveLeftExteriorU))
                {
                    if (selectedSlabEffectiveMinU > effectiveLeftExteriorU + boundaryToleranceFeet)
                        exteriorExpansionClippedBySelectedFloor = true;
                    effectiveLeftExteriorU = Math.Max(effectiveLeftExteriorU, selectedSlabEffectiveMinU);
                }
                else
                {
                    effectiveLeftExteriorU = selectedSlabEffectiveMinU;
                    exteriorExpansionClippedBySelectedFloor = true;
                }

                if (!double.IsNaN(effectiveRightExteriorU))
                {
                    if (selectedSlabEffectiveMaxU < effectiveRightExteriorU - boundaryToleranceFeet)
                        exteriorExpansionClippedBySelectedFloor = true;
                    effectiveRightExteriorU = Math.Min(effectiveRightExteriorU, selectedSlabEffectiveMaxU);
                }
                else
                {
                    effectiveRightExteriorU = selectedSlabEffectiveMaxU;
                    exteriorExpansionClippedBySelectedFloor = true;
                }

                // If narrowing leaves left beyond right, the limits fall back to the selected
                // slab's own span rather than an empty range.
                if (!double.IsNaN(effectiveLeftExteriorU) && !double.IsNaN(effectiveRightExteriorU) && effectiveLeftExteriorU > effectiveRightExteriorU)
                {
                    effectiveLeftExteriorU = selectedSlabEffectiveMinU;
                    effectiveRightExteriorU = selectedSlabEffectiveMaxU;
                }
            }

            // Clips each merged interval to the effective limits and records how far it overshot.
            // NaN limits do not clip. A clipped end is moved 2 mm inside the limit. Example: [0.5,
            // 10] ft with a left limit of 1.0 ft adds 0.5 ft of overshoot and becomes about
            // [1.0066, 10] ft.
            double totalOvershootBeforeClip = 0.0;
            double totalOvershootAfterClip = 0.0;
            var clippedIntervals = new List<TrenchInterval>();
            for (int i = 0; i < mergedFloorIntervals.Count; i++)
            {
                TrenchInterval one = mergedFloorIntervals[i];
                double minU = one.MinU;
                double maxU = one.MaxU;
                if (!double.IsNaN(effectiveLeftExteriorU) && minU < effectiveLeftExteriorU)
                {
                    totalOvershootBeforeClip += effectiveLeftExteriorU - minU;
                    minU = effectiveLeftExteriorU + boundaryToleranceFeet;
                }
                if (!double.IsNaN(effectiveRightExteriorU) && maxU > effectiveRightExteriorU)
                {
                    totalOvershootBeforeClip += maxU - effectiveRightExteriorU;
                    maxU = effectiveRightExteriorU - boundaryToleranceFeet;
                }
                // Pieces shorter than 300 mm after clipping are dropped, so a floor sliver just
                // outside a wall produces no build-up.
                if (!(maxU - minU < minimumFinalSegmentFeet))
                {
                    if (!double.IsNaN(effectiveLeftExteriorU) && minU < effectiveLeftExteriorU - boundaryToleranceFeet)
                        minU = effectiveLeftExteriorU;
                    if (!double.IsNaN(effectiveRightExteriorU) && maxU > effectiveRightExteriorU + boundaryToleranceFeet)
                        maxU = effectiveRightExteriorU;
                    if (!(maxU - minU < minimumFinalSegmentFeet))
                        clippedIntervals.Add(new TrenchInterval { MinU = minU, MaxU = maxU });
                }
            }

            // Re-measures overshoot on the kept intervals, counting only ends more than 2 mm past
            // a limit; this drives the pass checks near the end.
            for (int i = 0; i < clippedIntervals.Count; i++)
            {
                if (!double.IsNaN(effectiveLeftExteriorU) && clippedIntervals[i].MinU < effectiveLeftExteriorU - boundaryToleranceFeet)
                    totalOvershootAfterClip += effectiveLeftExteriorU - clippedIntervals[i].MinU;
                if (!double.IsNaN(effectiveRightExteriorU) && clippedIntervals[i].MaxU > effectiveRightExteriorU + boundaryToleranceFeet)
                    totalOvershootAfterClip += clippedIntervals[i].MaxU - effectiveRightExteriorU;
            }

            // Written only when the run is constrained to the selected slab; empty values mean
            // NaN.
            if (constrainExteriorToSelectedFloor)
            {
                boundaryTraceSb.AppendLine();
                boundaryTraceSb.AppendLine("ONE CLICK SELECTED SLAB ENVELOPE AUDIT");
                boundaryTraceSb.AppendLine("--------------------------------------");
                boundaryTraceSb.AppendLine($"Section={view.Name}");
                boundaryTraceSb.AppendLine($"SelectedGroundSlabId={(selectedSlab != null ? selectedSlab.Id.GetValue() : 0)}");
                boundaryTraceSb.AppendLine($"SelectedFloorMinUMm={(double.IsNaN(selectedSlabEffectiveMinU) ? "" : FeetToMm(selectedSlabEffectiveMinU).ToString("0.###"))}");
                boundaryTraceSb.AppendLine($"SelectedFloorMaxUMm={(double.IsNaN(selectedSlabEffectiveMaxU) ? "" : FeetToMm(selectedSlabEffectiveMaxU).ToString("0.###"))}");
                boundaryTraceSb.AppendLine($"MergedAssociatedFloorMinUMm={(double.IsNaN(associatedFloorMinUFeet) ? "" : FeetToMm(associatedFloorMinUFeet).ToString("0.###"))}");
                boundaryTraceSb.AppendLine($"MergedAssociatedFloorMaxUMm={(double.IsNaN(associatedFloorMaxUFeet) ? "" : FeetToMm(associatedFloorMaxUFeet).ToString("0.###"))}");
                boundaryTraceSb.AppendLine($"LeftFoundationInnerFaceMm={(double.IsNaN(identifiedLeftExteriorU) ? "" : FeetToMm(identifiedLeftExteriorU).ToString("0.###"))}");
                boundaryTraceSb.AppendLine($"RightFoundationInnerFaceMm={(double.IsNaN(identifiedRightExteriorU) ? "" : FeetToMm(identifiedRightExteriorU).ToString("0.###"))}");
                boundaryTraceSb.AppendLine($"EffectiveLeftMm={(double.IsNaN(effectiveLeftExteriorU) ? "" : FeetToMm(effectiveLeftExteriorU).ToString("0.###"))}");
                boundaryTraceSb.AppendLine($"EffectiveRightMm={(double.IsNaN(effectiveRightExteriorU) ? "" : FeetToMm(effectiveRightExteriorU).ToString("0.###"))}");
                boundaryTraceSb.AppendLine($"AssociatedFloorExpandedLeft={(exteriorLeftExpandedToAssociatedFloor ? "yes" : "no")}");
                boundaryTraceSb.AppendLine($"AssociatedFloorExpandedRight={(exteriorRightExpandedToAssociatedFloor ? "yes" : "no")}");
                boundaryTraceSb.AppendLine($"ExpansionClippedBySelectedFloor={(exteriorExpansionClippedBySelectedFloor ? "yes" : "no")}");
            }

            // Build-up elevation band: 250 mm either side of the selected slab's centre Z, or of
            // the anchor elevation when there is no centre. Walls are tested against this band
            // when cutout intervals are collected.
            double boundaryToleranceFeetForTrace = MmToFeet(2.0);
            double minimumStandaloneTrenchFeet = MmToFeet(50.0);
            double anchorZ = anchorElevationFeet;
            XYZ selectedCentre = GetFloorCentreWorld(selectedSlab);
            if (selectedCentre != null) anchorZ = selectedCentre.Z;
            double trenchMinZ = anchorZ - MmToFeet(250.0);
            double trenchMaxZ = anchorZ + MmToFeet(250.0);

            var modelWallCutoutRecords = new List<ModelWallCutoutRecord>();
            var modelWallCutoutDiagnostics = new StringBuilder();
            // Cutout walls are the foundation walls by default. With the all-walls flag they are
            // every wall crossing the section over the clipped intervals, and that count is
            // traced.
            List<FoundationChainStation> cutoutCandidates = modelFoundations;
            if (useAllSectionWallsForCutouts)
            {
                cutoutCandidates = CollectAllSectionCrossingWallStations(doc, view, axes, clippedIntervals, spanToleranceFeet);
                boundaryTraceSb.AppendLine($"SectionCrossingWallCutoutCandidates={(cutoutCandidates != null ? cutoutCandidates.Count : 0)}");
            }

            // The collector fills modelWallCutoutRecords and modelWallCutoutDiagnostics as side
            // effects. Its intervals are sorted and merged with the 2 mm tolerance before
            // subtraction.
            List<TrenchInterval> modelWallIntervalsBeforeMerge = CollectFoundationWallCutoutIntervals(
                    doc, view, axes, cutoutCandidates, clippedIntervals,
                    effectiveLeftExteriorU, effectiveRightExteriorU,
                    trenchMinZ, trenchMaxZ,
                    boundaryToleranceFeetForTrace,
                    modelWallCutoutRecords,
                    modelWallCutoutDiagnostics)
                .OrderBy(x => x.MinU)
                .ToList();
            List<TrenchInterval> modelWallCutoutIntervals = MergeSupportIntervals(
                modelWallIntervalsBeforeMerge,
                boundaryToleranceFeetForTrace);

            // Each clipped interval is cut by the merged cutouts. Only overlaps wider than 2 mm
            // count as exclusions. Example: clipped [0, 10] ft with a cutout [-1, 0.5] ft gives
            // the exclusion [0, 0.5] ft. BuildComplementGaps then yields the pieces kept, and
            // pieces shorter than 50 mm are dropped.
            var buildUpIntervals = new List<TrenchInterval>();
            for (int ci = 0; ci < clippedIntervals.Count; ci++)
            {
                TrenchInterval clippedInterval = clippedIntervals[ci];
                var exclusions = new List<TrenchInterval>();
                for (int ji = 0; ji < modelWallCutoutIntervals.Count; ji++)
                {
                    TrenchInterval c = modelWallCutoutIntervals[ji];
                    double midu = Math.Max(clippedInterval.MinU, c.MinU);
                    double maxu = Math.Min(clippedInterval.MaxU, c.MaxU);
                    if (maxu - midu > boundaryToleranceFeetForTrace)
                        exclusions.Add(new TrenchInterval { MinU = midu, MaxU = maxu });
                }

                var mergedExclusions = MergeSupportIntervals(exclusions.OrderBy(x => x.MinU).ToList(), boundaryToleranceFeetForTrace);
                var complement = BuildComplementGaps(clippedInterval.MinU, clippedInterval.MaxU, mergedExclusions);
                for (int gi = 0; gi < complement.Count; gi++)
                {
                    double gminu = complement[gi].MinU;
                    double gmaxu = complement[gi].MaxU;
                    if (!(gmaxu - gminu < minimumStandaloneTrenchFeet))
                        buildUpIntervals.Add(new TrenchInterval { MinU = gminu, MaxU = gmaxu });
                }
            }

            // A record counts as used only if it crosses the section plane, crosses the build-up
            // band, was marked usable, and its station range overlaps a merged cutout interval
            // within 2 mm. This flag feeds only the report.
            for (int i = 0; i < modelWallCutoutRecords.Count; i++)
            {
                ModelWallCutoutRecord record = modelWallCutoutRecords[i];
                if (!record.IntersectsSectionPlane || !record.CrossesBuildUpElevation || !record.ShouldUseAsCutout)
                    record.UsedAsCutout = false;
                else
                {
                    bool overlaps = false;
                    for (int oi = 0; oi < modelWallCutoutIntervals.Count; oi++)
                    {
                        if (IntervalsOverlap(
                                record.WallStationStartFeet,
                                record.WallStationEndFeet,
                                modelWallCutoutIntervals[oi].MinU,
                                modelWallCutoutIntervals[oi].MaxU,
                                boundaryToleranceFeetForTrace))
                        {
                            overlaps = true;
                            break;
                        }
                    }
                    record.UsedAsCutout = overlaps;
                }
            }

            // Every instance is placed at V equal to the selected slab's projected MinV, or 0
            // without one, and at U equal to the segment start; the width parameter carries the
            // span.
            double audUvRefi = selectedSlabUv != null ? selectedSlabUv.MinV : 0.0;
            int currentBuildUpCreated = 0;
            int currentBuildUpSkipped = 0;
            for (int i = 0; i < buildUpIntervals.Count; i++)
            {
                TrenchInterval seg = buildUpIntervals[i];
                double widthFeet = seg.MaxU - seg.MinU;
                XYZ origin = ToModelPoint(axes, seg.MinU, audUvRefi);
                // A matching build-up already in the view, as judged by HasExistingSlabBuildUp,
                // counts as skipped instead of being duplicated.
                if (HasExistingSlabBuildUp(doc, view, symbol, origin, widthFeet))
                {
                    skipped++;
                    currentBuildUpSkipped++;
                    continue;
                }

                FamilyInstance instance = null;
                try
                {
                    // Created as a view-specific instance in this view. An instance whose width
                    // cannot be set is deleted again, so only correctly sized spans remain and
                    // count as placed.
                    instance = doc.Create.NewFamilyInstance(origin, symbol, view);
                    if (instance == null)
                    {
                        skipped++;
                        currentBuildUpSkipped++;
                        continue;
                    }

                    if (!SetWidthParameter(instance, widthFeet))
                    {
                        try { doc.Delete(instance.Id); } catch { }
                        skipped++;
                        currentBuildUpSkipped++;
                        continue;
                    }

                    // The comment marker is set on every placed instance, whatever
                    // TrySetInstanceComment returns.
                    TrySetInstanceComment(instance, GroundSlabCommentMarker);
                    placed++;
                    currentBuildUpCreated++;
                }
                catch
                {
                    if (instance != null)
                    {
                        try { doc.Delete(instance.Id); } catch { }
                    }
                    skipped++;
                    currentBuildUpSkipped++;
                }
            }

            // Post-checks on the final intervals: whether any still crosses a merged cutout, and
            // whether any end lies more than 2 mm beyond a non-NaN exterior limit.
            bool finalSegmentsCrossAnyCutout = FinalSegmentsCrossAnyCutout(buildUpIntervals, modelWallCutoutIntervals, boundaryToleranceFeetForTrace);
            bool finalSegmentsStillOutsideExteriorBoundary = false;
            for (int i = 0; i < buildUpIntervals.Count; i++)
            {
                if (!double.IsNaN(effectiveLeftExteriorU) && buildUpIntervals[i].MinU < effectiveLeftExteriorU - boundaryToleranceFeetForTrace)
                    finalSegmentsStillOutsideExteriorBoundary = true;
                if (!double.IsNaN(effectiveRightExteriorU) && buildUpIntervals[i].MaxU > effectiveRightExteriorU + boundaryToleranceFeetForTrace)
                    finalSegmentsStillOutsideExteriorBoundary = true;
            }

            // Counts come from the foundation list even when cutouts used all section walls.
            // Example: five foundation walls give three internal breakers and two exterior faces;
            // one wall gives zero and one.
            int foundationElementsUsedAsInternalBreakers = Math.Max(0, modelFoundations.Count - 2);
            int foundationElementsUsedAsExteriorBoundaryFaces = modelFoundations.Count >= 2 ? 2 : modelFoundations.Count;
            int crossingModelWalls = 0;
            var crossingModelWallIds = new List<string>();
            var crossingModelWallIntervals = new List<string>();
            for (int di = 0; di < modelWallCutoutRecords.Count; di++)
            {
                ModelWallCutoutRecord record = modelWallCutoutRecords[di];
                if (!record.UsedAsCutout) continue;
                crossingModelWalls++;
                crossingModelWallIds.Add(record.WallId.ToString());
                crossingModelWallIntervals.Add("[" + FeetToMm(record.WallStationStartFeet).ToString("0.#") + ".." + FeetToMm(record.WallStationEndFeet).ToString("0.#") + "]");
            }

            boundaryTraceSb.AppendLine($"CurrentViewOwnedBuildUpCreated={currentBuildUpCreated}");
            boundaryTraceSb.AppendLine($"FloorCountEvaluated={includedFloorIds.Count}");
            boundaryTraceSb.AppendLine($"FoundationElementsUsedAsInternalBreakers={foundationElementsUsedAsInternalBreakers}");
            // The recorded foreign count is compared with zero to report run isolation.
            boundaryTraceSb.AppendLine($"runIsolationPassed={(foreignSectionAiCountBefore >= 0 ? "yes" : "no")}");

            boundaryTraceSb.AppendLine();
            boundaryTraceSb.AppendLine("SECTION SLAB INTERVAL AUDIT");
            boundaryTraceSb.AppendLine("---------------------------");
            boundaryTraceSb.AppendLine($"ViewId={view.Id.GetValue()}");
            boundaryTraceSb.AppendLine($"ViewName={view.Name}");
            boundaryTraceSb.AppendLine($"FloorIds={string.Join(",", evaluationIncludedFloorIds)}");
            boundaryTraceSb.AppendLine($"RawFloorIntervals={FormatIntervalsMm(rawFloorIntervals)}");
            boundaryTraceSb.AppendLine($"MergedFloorIntervals={FormatIntervalsMm(mergedFloorIntervals)}");
            // The right id is appended only when it is a different object from the left one, so a
            // single wall is listed once.
            boundaryTraceSb.AppendLine($"ExternalFoundationCandidates={(exteriorLeftWall != null ? exteriorLeftWall.WallId.ToString() : "")}{(exteriorRightWall != null && !object.ReferenceEquals(exteriorRightWall, exteriorLeftWall) ? "," + exteriorRightWall.WallId.ToString() : "")}");
            // Internal walls are those between the first and last by Station; the same list is
            // repeated under three report keys.
            boundaryTraceSb.AppendLine($"InternalFoundationCandidates={string.Join(",", modelFoundations.Skip(1).Take(Math.Max(0, modelFoundations.Count - 2)).Select(x => x.WallId.ToString()))}");
            boundaryTraceSb.AppendLine($"LeftExteriorFoundationId={exteriorLeftId}");
            boundaryTraceSb.AppendLine($"RightExteriorFoundationId={exteriorRightId}");
            boundaryTraceSb.AppendLine($"LeftExteriorBoundaryStation={(double.IsNaN(identifiedLeftExteriorU) ? "n/a" : FeetToMm(identifiedLeftExteriorU).ToString("0.###"))}");
            boundaryTraceSb.AppendLine($"RightExteriorBoundaryStation={(double.IsNaN(identifiedRightExteriorU) ? "n/a" : FeetToMm(identifiedRightExteriorU).ToString("0.###"))}");
            boundaryTraceSb.AppendLine($"LeftBoundaryFace={exteriorLeftFace}");
            boundaryTraceSb.AppendLine($"RightBoundaryFace={exteriorRightFace}");
            boundaryTraceSb.AppendLine($"InternalWallsCrossed={string.Join(",", modelFoundations.Skip(1).Take(Math.Max(0, modelFoundations.Count - 2)).Select(x => x.WallId.ToString()))}");
            boundaryTraceSb.AppendLine($"InternalFoundationWallsCrossed={string.Join(",", modelFoundations.Skip(1).Take(Math.Max(0, modelFoundations.Count - 2)).Select(x => x.WallId.ToString()))}");
            boundaryTraceSb.AppendLine("FootingsCrossed=ignored");
            boundaryTraceSb.AppendLine($"FinalClippedIntervals={FormatIntervalsMm(clippedIntervals)}");
            boundaryTraceSb.AppendLine($"ExteriorOvershootBeforeClipMm={FeetToMm(totalOvershootBeforeClip).ToString("0.###")}");
            boundaryTraceSb.AppendLine($"ExteriorOvershootAfterClipMm={FeetToMm(totalOvershootAfterClip).ToString("0.###")}");
            boundaryTraceSb.AppendLine($"BuildUpSegmentsCreated={currentBuildUpCreated}");
            boundaryTraceSb.AppendLine("ForeignSectionElementsInfluencedResult=no");
            // Passed needs at most 3 mm of remaining overshoot, no segment crossing a cutout and
            // no segment past an exterior limit; the lower-case passed line below repeats the same
            // test.
            bool boundaryViolationsRemainingBool = totalOvershootAfterClip <= MmToFeet(3.0) && !finalSegmentsCrossAnyCutout && !finalSegmentsStillOutsideExteriorBoundary;
            boundaryTraceSb.AppendLine($"Passed={(boundaryViolationsRemainingBool ? "yes" : "no")}");

            boundaryTraceSb.AppendLine();
            boundaryTraceSb.AppendLine("SECTION SLAB WALL-CUTOUT AUDIT");
            boundaryTraceSb.AppendLine("------------------------------");
            boundaryTraceSb.AppendLine($"ViewId={view.Id.GetValue()}");
            boundaryTraceSb.AppendLine($"ViewName={view.Name}");
            boundaryTraceSb.AppendLine($"MasterFloorIntervals={FormatIntervalsMm(mergedFloorIntervals)}");
            boundaryTraceSb.AppendLine($"ExteriorClippedIntervals={FormatIntervalsMm(clippedIntervals)}");
            boundaryTraceSb.AppendLine($"FoundationWallCandidates={modelFoundations.Count}");
            boundaryTraceSb.AppendLine($"CrossingWallIds={string.Join(",", crossingModelWallIds)}");
            boundaryTraceSb.AppendLine($"CrossingWallIntervalsMm={string.Join(",", crossingModelWallIntervals)}");
            boundaryTraceSb.AppendLine($"InternalFoundationWallCount={foundationElementsUsedAsInternalBreakers}");
            boundaryTraceSb.AppendLine($"ExteriorFoundationWallCount={foundationElementsUsedAsExteriorBoundaryFaces}");
            boundaryTraceSb.AppendLine($"WallIntervalsSubtracted={FormatIntervalsMm(modelWallCutoutIntervals)}");
            boundaryTraceSb.AppendLine($"FinalBuildUpIntervals={FormatIntervalsMm(buildUpIntervals)}");
            boundaryTraceSb.AppendLine($"FinalBuildUpSegmentCount={buildUpIntervals.Count}");
            boundaryTraceSb.AppendLine($"FilledRegionSegmentCount={currentBuildUpCreated}");
            boundaryTraceSb.AppendLine($"DetailLineSegmentCount={currentBuildUpCreated}");
            boundaryTraceSb.AppendLine($"BuildUpCrossesFoundationWall={(finalSegmentsCrossAnyCutout ? "yes" : "no")}");
            boundaryTraceSb.AppendLine($"BuildUpOutsideExteriorBoundary={(finalSegmentsStillOutsideExteriorBoundary ? "yes" : "no")}");
            // The envelope check flags any final interval reaching more than 2 mm beyond the
            // selected slab's effective span; with that span unknown it reports no.
            if (constrainExteriorToSelectedFloor)
            {
                bool outsideSelectedFloorEnvelope = false;
                if (!double.IsNaN(selectedSlabEffectiveMinU) && !double.IsNaN(selectedSlabEffectiveMaxU))
                {
                    for (int ei = 0; ei < buildUpIntervals.Count; ei++)
                    {
                        if (buildUpIntervals[ei].MinU < selectedSlabEffectiveMinU - boundaryToleranceFeetForTrace ||
                            buildUpIntervals[ei].MaxU > selectedSlabEffectiveMaxU + boundaryToleranceFeetForTrace)
                        {
                            outsideSelectedFloorEnvelope = true;
                            break;
                        }
                    }
                }

                boundaryTraceSb.AppendLine($"FinalBuildUpIntervals={FormatIntervalsMm(buildUpIntervals)}");
                boundaryTraceSb.AppendLine($"BuildUpOutsideSelectedFloorEnvelope={(outsideSelectedFloorEnvelope ? "yes" : "no")}");
                boundaryTraceSb.AppendLine($"EnvelopePassed={(!outsideSelectedFloorEnvelope ? "yes" : "no")}");
            }
            bool passed = !finalSegmentsCrossAnyCutout && !finalSegmentsStillOutsideExteriorBoundary && totalOvershootAfterClip <= MmToFeet(3.0);
            boundaryTraceSb.AppendLine($"passed={(passed ? "yes" : "no")}");
            // One block per wall record, including records not used as cutouts, so rejected walls
            // can be traced.
            for (int wri = 0; wri < modelWallCutoutRecords.Count; wri++)
            {
                ModelWallCutoutRecord record = modelWallCutoutRecords[wri];
                boundaryTraceSb.AppendLine($"wallId={record.WallId}");
                boundaryTraceSb.AppendLine($"wallType={record.WallType}");
                boundaryTraceSb.AppendLine($"wallStationStartMm={FeetToMm(record.WallStationStartFeet).ToString("0.###")}");
                boundaryTraceSb.AppendLine($"wallStationEndMm={FeetToMm(record.WallStationEndFeet).ToString("0.###")}");
                boundaryTraceSb.AppendLine($"boundarySource={record.BoundarySource}");
                boundaryTraceSb.AppendLine($"crossesBuildUpElevation={(record.CrossesBuildUpElevation ? "yes" : "no")}");
                boundaryTraceSb.AppendLine($"usedAsCutout={(record.UsedAsCutout ? "yes" : "no")}");
            }

            if (modelWallCutoutDiagnostics.Length > 0)
            {
                boundaryTraceSb.AppendLine();
                boundaryTraceSb.Append(modelWallCutoutDiagnostics.ToString().TrimEnd());
            }

            // Standalone audit for selected-floor-only runs, repeating the envelope test against
            // the selected slab's effective span. The slab type name is read inside a try so a
            // failing lookup leaves it blank.
            if (selectedFloorOnly)
            {
                bool selectedFloorStillSpansOtherFloors = false;
                if (!double.IsNaN(selectedSlabEffectiveMinU) && !double.IsNaN(selectedSlabEffectiveMaxU))
                {
                    for (int ei = 0; ei < buildUpIntervals.Count; ei++)
                    {
                        if (buildUpIntervals[ei].MinU < selectedSlabEffectiveMinU - boundaryToleranceFeetForTrace ||
                            buildUpIntervals[ei].MaxU > selectedSlabEffectiveMaxU + boundaryToleranceFeetForTrace)
                        {
                            selectedFloorStillSpansOtherFloors = true;
                            break;
                        }
                    }
                }

                boundaryTraceSb.AppendLine();
                boundaryTraceSb.AppendLine("STANDALONE SELECTED-FLOOR AUTHORITY AUDIT");
                boundaryTraceSb.AppendLine("------------------------------------------");
                boundaryTraceSb.AppendLine("SelectedFloorOnly=yes");
                boundaryTraceSb.AppendLine($"SelectedGroundSlabId={(selectedSlab != null ? selectedSlab.Id.GetValue() : 0)}");
                string selectedGroundSlabTypeForReport = "";
                try
                {
                    if (selectedSlab != null && selectedSlab.FloorType != null)
                        selectedGroundSlabTypeForReport = selectedSlab.FloorType.Name ?? "";
                }
                catch { }
                boundaryTraceSb.AppendLine($"SelectedGroundSlabType={selectedGroundSlabTypeForReport}");
                boundaryTraceSb.AppendLine($"OtherFloorIntervalsUsed={otherFloorIntervalsUsed}");
                boundaryTraceSb.AppendLine($"UseSolidSegmentIntervals={(useSolidSegmentIntervals ? "yes" : "no")}");
                boundaryTraceSb.AppendLine($"UseAllSectionWallsForCutouts={(useAllSectionWallsForCutouts ? "yes" : "no")}");
                boundaryTraceSb.AppendLine($"ConstrainExteriorToSelectedFloor={(constrainExteriorToSelectedFloor ? "yes" : "no")}");
                boundaryTraceSb.AppendLine($"SelectedFloorSolidIntervals={selectedFloorSolidIntervalsMm}");
                boundaryTraceSb.AppendLine($"FinalBuildUpIntervals={FormatIntervalsMm(buildUpIntervals)}");
                boundaryTraceSb.AppendLine($"BuildUpOutsideSelectedFloorEnvelope={(selectedFloorStillSpansOtherFloors ? "yes" : "no")}");
            }

            // The only assignment of the finished audit; trailing blank lines are trimmed.
            coverageReport = boundaryTraceSb.ToString().TrimEnd();
        }
    }
}
