/*
 * Decides, for one façade side in a Revit plan, which openings and curtain-wall stretches are
 * unoccluded, and rebuilds a façade dimension run from the visible intervals. Occlusion is tested
 * by sampling stations (positions along the façade axis, in feet) against a list of
 * WopiDepthInterval entries. A station counts as covered when a qualifying non-host wall is deeper
 * than the host by more than OrthoOcclusionDepthTolFt and its projected interval holds the station
 * with a quarter-tolerance inset. ApplyOrthographicVisibilityToFacadeRunAuto replaces a run's
 * stations only when at least two survive, and otherwise sets fallback flags on the shared
 * VisibilityFilteredPlan. Every step writes key=value diagnostics in millimetres to an optional
 * StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        // Decides whether a curtain wall that only touches other walls at its
        // endpoints can still count as fully visible. The endpoint zones (sized
        // by the thickness of the connected walls) are excluded, and the central
        // span is sampled for occlusion by unrelated walls. Returns true, and
        // sets endpointContactIgnored, only when the central span is clear; the
        // analysis is written to the log either way.
        private static bool TryClassifyCurtainEndpointContactOnly(
            Document doc,
            long curtainWallId,
            long hostWallId,
            double start,
            double end,
            double hostDepth,
            List<WopiDepthInterval> lookup,
            XYZ outwardDirection,
            string sideName,
            OpeningVisibility ov,
            StringBuilder log,
            out bool endpointContactIgnored)
        {
            // The out flag is assigned before any early return, so callers always see false unless
            // the full test passes; a null ov or lookup ends the test at once.
            endpointContactIgnored = false;
            if (ov == null || lookup == null) return false;

            // We only trust the extended test for wider extents; narrow slivers
            // stay whatever the strict central test said.
            double extentWidth = Math.Abs(end - start);
            if (extentWidth < OrthoVisibilityTolFt) return false;

            // classBefore is a fixed label used only in the log; classAfter becomes "FullyVisible"
            // only when the curtain wall is eligible.
            string classBefore = "PartiallyOccluded";
            string failureReason = string.Empty;

            // 1) Identify endpoint-touching walls using a thickness-aware tolerance.
            WopiDepthInterval startHost = lookup.FirstOrDefault(w => w.WallId == hostWallId);
            // Touch tests compare the host interval's own StartPoint and EndPoint, not the start
            // and end stations passed in. If the host is missing from lookup, both lists stay
            // empty and the result is later "noConnectedEndpointWall".
            List<long> startTouching = new List<long>();
            List<long> endTouching = new List<long>();
            double maxStartWidth = 0.0;
            double maxEndWidth = 0.0;
            if (startHost != null)
            {
                foreach (WopiDepthInterval w in lookup)
                {
                    // Null entries and the host itself can never count as touching walls.
                    if (w == null || w.WallId == hostWallId) continue;
                    double otherWidth = 0.0;
                    // Width is read first from the cached Source wall; any exception while reading
                    // it counts as zero width.
                    try
                    {
                        if (w.Source != null && w.Source.Wall != null)
                            otherWidth = w.Source.Wall.Width;
                    }
                    catch { otherWidth = 0.0; }
                    // When no positive width was cached, the wall is fetched from the document by
                    // id, and a failed lookup leaves the width at zero.
                    if (otherWidth <= 1e-9 && doc != null)
                    {
                        try
                        {
                            Wall wNative = doc.GetElement(GalroLiaElementIdCompat.Create(w.WallId)) as Wall;
                            if (wNative != null) otherWidth = wNative.Width;
                        }
                        catch { }
                    }
                    // Thicker walls get a wider catch radius: for a 1.0 ft wall the radius is 1.0
                    // + OutsideTestDistanceFt, unless NorthConnectTolFt is larger. A short host
                    // can have the same wall listed at both ends.
                    double tol = Math.Max(NorthConnectTolFt, otherWidth + OutsideTestDistanceFt);
                    bool touchesStart = Math.Min(startHost.StartPoint.DistanceTo(w.StartPoint), startHost.StartPoint.DistanceTo(w.EndPoint)) <= tol;
                    bool touchesEnd = Math.Min(startHost.EndPoint.DistanceTo(w.StartPoint), startHost.EndPoint.DistanceTo(w.EndPoint)) <= tol;
                    // Only the thickest touching wall at each end sets that end's allowance.
                    if (touchesStart)
                    {
                        startTouching.Add(w.WallId);
                        if (otherWidth > maxStartWidth) maxStartWidth = otherWidth;
                    }
                    if (touchesEnd)
                    {
                        endTouching.Add(w.WallId);
                        if (otherWidth > maxEndWidth) maxEndWidth = otherWidth;
                    }
                }
            }

            // 2) Endpoint allowances we do NOT treat as opaque-defect evidence.
            double endpointSpan = extentWidth * 0.25;
            // Each end allowance is the thickest touching wall plus OutsideTestDistanceFt, clamped
            // by ClampCurtainEndpointAllowance to between 0.5 and 1.5 times NorthConnectTolFt and
            // to a quarter of the extent width.
            double startAllowance = ClampCurtainEndpointAllowance(maxStartWidth + OutsideTestDistanceFt, 0.5 * NorthConnectTolFt, 1.5 * NorthConnectTolFt, endpointSpan);
            double endAllowance = ClampCurtainEndpointAllowance(maxEndWidth + OutsideTestDistanceFt, 0.5 * NorthConnectTolFt, 1.5 * NorthConnectTolFt, endpointSpan);
            // An end with no touching wall uses OutsideTestDistanceFt alone as the raw allowance.
            if (startTouching.Count == 0) startAllowance = ClampCurtainEndpointAllowance(OutsideTestDistanceFt, 0.5 * NorthConnectTolFt, 1.5 * NorthConnectTolFt, endpointSpan);
            if (endTouching.Count == 0) endAllowance = ClampCurtainEndpointAllowance(OutsideTestDistanceFt, 0.5 * NorthConnectTolFt, 1.5 * NorthConnectTolFt, endpointSpan);

            // Min and Max keep the central span ordered even when start is greater than end;
            // centralWidth drops to zero when the two allowances overlap.
            double centralStart = Math.Min(start, end) + startAllowance;
            double centralEnd = Math.Max(start, end) - endAllowance;
            double centralWidth = Math.Max(0.0, centralEnd - centralStart);

            // 3) Classify the central opaque span independently.
            int sampleCount = 0;
            int sampleVisible = 0;
            double startEpLen = 0.0;
            double endEpLen = 0.0;
            double centralOcclLen = 0.0;
            HashSet<long> occluderIdsAll = new HashSet<long>();
            HashSet<long> unrelatedOcclIds = new HashSet<long>();
            // Hits by walls touching either end are endpoint-related and never count as unrelated
            // occluders.
            HashSet<long> endpointAssociatedOcclIds = new HashSet<long>(startTouching);
            foreach (long id in endTouching) endpointAssociatedOcclIds.Add(id);

            // 41 stations make 40 equal steps, so each covered station is charged extentWidth /
            // 40. For a 10 ft extent, each covered station adds 0.25 ft of occluded length.
            const int TotalSamples = 41; // sweep across the full extent, endpoints included
            for (int i = 0; i < TotalSamples; i++)
            {
                double frac = (double)i / (double)(TotalSamples - 1);
                // Stations follow the input direction, so they decrease when end is less than
                // start.
                double station = start + ((end - start) * frac);
                bool hitNative;
                List<long> hitIds;
                SampleOneStationOcclusion(station, hostDepth, hostWallId, lookup, out hitNative, out hitIds);

                // A clear station adds no length and no ids.
                if (!hitNative) continue;

                // The start zone is checked first, so on a narrow extent with overlapping zones a
                // station counts toward the start. When centralWidth is no more than
                // OrthoVisibilityTolFt, stations between the zones fall into no bucket and add
                // nothing.
                bool atStart = station <= Math.Min(start, end) + startAllowance + 1e-9;
                bool atEnd = station >= Math.Max(start, end) - endAllowance - 1e-9;
                bool central = centralWidth > OrthoVisibilityTolFt && station > centralStart + 1e-9 && station < centralEnd - 1e-9;

                // The share per station is the same on every pass: extentWidth divided by the 40
                // steps.
                double sampleShare = extentWidth / (double)Math.Max(1, TotalSamples - 1);
                if (atStart) startEpLen += sampleShare;
                else if (atEnd) endEpLen += sampleShare;
                else if (central)
                {
                    centralOcclLen += sampleShare;
                    // Only central hits record occluder ids; hits in an endpoint zone add length
                    // only.
                    foreach (long hitId in hitIds)
                    {
                        occluderIdsAll.Add(hitId);
                        if (!endpointAssociatedOcclIds.Contains(hitId)) unrelatedOcclIds.Add(hitId);
                    }
                }
            }

            // 4) Additional interior sweep inside the central span.
            if (centralWidth > OrthoVisibilityTolFt)
            {
                // Uses five samples plus one per 500 mm of central width (304.8 converts feet to
                // mm), capped at 15. A 6 ft span is 1828.8 mm, giving 3 extra and 8 samples in
                // total; a 20 ft span gives 12 extra and is capped at 15.
                int interiorSamples = Math.Max(5, Math.Min(15, 5 + (int)((centralWidth * 304.8) / 500.0)));
                int interiorClear = 0;
                for (int i = 0; i < interiorSamples; i++)
                {
                    // The first and last interior samples land exactly on the central span's ends.
                    double frac = (double)i / (double)Math.Max(1, interiorSamples - 1);
                    double station = centralStart + ((centralEnd - centralStart) * frac);
                    bool hitIt;
                    List<long> hitIds;
                    SampleOneStationOcclusion(station, hostDepth, hostWallId, lookup, out hitIt, out hitIds);
                    if (hitIt)
                    {
                        foreach (long hitId in hitIds)
                        {
                            occluderIdsAll.Add(hitId);
                            if (!endpointAssociatedOcclIds.Contains(hitId)) unrelatedOcclIds.Add(hitId);
                        }
                    }
                    else interiorClear++;
                }
                // The visible ratio comes only from this interior sweep, not from the 41-station
                // sweep.
                sampleCount = interiorSamples;
                sampleVisible = interiorClear;
            }
            else
            {
                // A central span too narrow to sample gives zero samples, which fails both the 80%
                // ratio and the five-sample minimum.
                sampleCount = 0;
                sampleVisible = 0;
            }

            // 5) Eligibility.
            double visibilityRatio = (sampleCount > 0) ? (double)sampleVisible / (double)sampleCount : 0.0;
            // Central visibility needs the occluded central length from the 41-station sweep to be
            // at most half the tolerance, and no unrelated wall hit by either sweep.
            bool centralVisible = centralOcclLen <= OrthoVisibilityTolFt * 0.5 && unrelatedOcclIds.Count == 0;
            // With 8 interior samples, 7 clear gives 0.875 and passes, while 6 clear gives 0.75
            // and fails. Hits by endpoint walls also lower this ratio.
            bool centralComplete = visibilityRatio >= 0.80;
            bool endpointContactExists = startTouching.Count > 0 || endTouching.Count > 0;
            // Eligibility also needs evidence of occlusion: endpoint-zone occluded length above a
            // quarter tolerance, or occluders already recorded on ov. Without it the result is
            // "endpointContactNotProven".
            bool nearerUnrelatedHitsExist = startEpLen > OrthoVisibilityTolFt * 0.25 ||
                                            endEpLen > OrthoVisibilityTolFt * 0.25 ||
                                            (ov.OccludingWallIds != null && ov.OccludingWallIds.Count > 0);
            // An earlier occluder on ov disqualifies the wall only when it is not
            // endpoint-connected and was also hit inside the central span. Occluders seen only at
            // the ends are tolerated.
            bool occluderIsNotMeaningful = true;
            if (ov.OccludingWallIds != null)
            {
                foreach (long id in ov.OccludingWallIds)
                {
                    if (!endpointAssociatedOcclIds.Contains(id) && occluderIdsAll.Contains(id))
                    {
                        occluderIsNotMeaningful = false; // an unrelated nearer wall blocks the CENTRAL span
                        unrelatedOcclIds.Add(id);
                    }
                }
            }
            // All six conditions must hold; any single failure leaves the wall at
            // "PartiallyOccluded".
            bool eligible = endpointContactExists && centralVisible && centralComplete && occluderIsNotMeaningful && sampleCount >= 5 && nearerUnrelatedHitsExist;

            string classAfter = eligible ? "FullyVisible" : classBefore;
            if (!eligible)
            {
                // The reason names the first failed check in this order. Both central checks map
                // to the same text, and a missing occlusion signal falls through to the last
                // branch.
                if (!endpointContactExists) failureReason = "noConnectedEndpointWall";
                else if (!centralVisible || centralOcclLen > OrthoVisibilityTolFt * 0.5) failureReason = "meaningful central-span occlusion";
                else if (!centralComplete) failureReason = "meaningful central-span occlusion";
                else if (!occluderIsNotMeaningful) failureReason = "unrelated nearer wall hides curtain";
                else if (sampleCount < 5) failureReason = "centralSpanTooNarrowForTest";
                else failureReason = "endpointContactNotProven";
            }

            // 6) Record the endpoint-connected walls on the opening when eligible.
            if (eligible && ov != null)
            {
                // This is the only change made to ov here, and it happens only on success; walls
                // from both end lists are added.
                foreach (long t in startTouching) ov.EndpointConnectedWallIds.Add(t);
                foreach (long t in endTouching) ov.EndpointConnectedWallIds.Add(t);
            }

            // 7) Tolerant diagnostic log keyed to the curtain-wall side.
            if (log != null)
            {
                // The first block lists zones, allowances, sample counts and occluded lengths for
                // this side, all converted to mm through FtToMm.
                log.AppendLine();
                log.AppendLine("CURTAIN WALL TOLERANT ENDPOINT ANALYSIS");
                log.AppendLine("---------------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("curtainWallId=" + curtainWallId.ToString());
                // The stations are logged as passed in, not put in order.
                log.AppendLine("authoritativeStartStationMm=" + FtToMm(start).ToString());
                log.AppendLine("authoritativeEndStationMm=" + FtToMm(end).ToString());
                log.AppendLine("authoritativeWidthMm=" + FtToMm(extentWidth).ToString());
                log.AppendLine("startConnectedWallIds=" + string.Join(",", startTouching));
                log.AppendLine("endConnectedWallIds=" + string.Join(",", endTouching));
                log.AppendLine("startConnectedWallThicknessMm=" + FtToMm(maxStartWidth).ToString());
                log.AppendLine("endConnectedWallThicknessMm=" + FtToMm(maxEndWidth).ToString());
                log.AppendLine("startEndpointAllowanceMm=" + FtToMm(startAllowance).ToString());
                log.AppendLine("endEndpointAllowanceMm=" + FtToMm(endAllowance).ToString());
                log.AppendLine("centralSpanStartMm=" + FtToMm(centralStart).ToString());
                log.AppendLine("centralSpanEndMm=" + FtToMm(centralEnd).ToString());
                log.AppendLine("centralSpanWidthMm=" + FtToMm(centralWidth).ToString());
                log.AppendLine("centralSampleCount=" + sampleCount.ToString());
                log.AppendLine("centralVisibleSampleCount=" + sampleVisible.ToString());
                log.AppendLine("centralVisibilityRatio=" + visibilityRatio.ToString("F3"));
                log.AppendLine("startEndpointOcclusionLengthMm=" + FtToMm(startEpLen).ToString());
                log.AppendLine("endEndpointOcclusionLengthMm=" + FtToMm(endEpLen).ToString());
                log.AppendLine("centralOcclusionLengthMm=" + FtToMm(centralOcclLen).ToString());
                log.AppendLine("unrelatedOccludingElementIds=" + string.Join(",", unrelatedOcclIds));
                log.AppendLine("classificationBefore=" + classBefore);
                log.AppendLine("classificationAfter=" + classAfter);
                log.AppendLine("endpointContactOnly=" + (eligible ? "yes" : "no"));
                log.AppendLine("fullAuthoritativeWidthPreserved=" + (eligible ? "yes" : "no"));
                // This value is a fixed text.
                log.AppendLine("markerFallbackUsed=pendingReferenceResolution");
                log.AppendLine("acceptedIntoOpeningChain=" + (eligible ? "yes" : "no"));
                log.AppendLine("failureReason=" + failureReason);

                // Keep the older curtain-specific log format too for diagnostic continuity.
                log.AppendLine();
                // The second, shorter block repeats the outcome in a separate section.
                log.AppendLine("CURTAIN WALL ENDPOINT OCCLUSION ANALYSIS");
                log.AppendLine("----------------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("curtainWallId=" + curtainWallId.ToString());
                log.AppendLine("authoritativeWidthMm=" + FtToMm(extentWidth).ToString());
                log.AppendLine("endpointContactIgnored=" + (eligible ? "yes" : "no"));
                log.AppendLine("acceptedIntoOpeningChain=" + (eligible ? "yes" : "no"));
                log.AppendLine("failureReason=" + failureReason);
            }

            // The out flag turns true only on the eligible path, together with the true return
            // value.
            if (!eligible) return false;
            endpointContactIgnored = true;
            return true;
        }

        // Clamp an endpoint allowance between a floor, a ceiling by thickness,
        // and a cap bounded by the extent width so the central span never
        // collapses to zero on tiny curtain walls.
        private static double ClampCurtainEndpointAllowance(double raw, double minAllowance, double maxAllowance, double maxByWidth)
        {
            // Worked case: raw 2.0, min 0.5, max 1.5, maxByWidth 1.0 gives a cap of 1.0, so the
            // result is 1.0. With maxByWidth 0.3 the cap is raised to the 0.5 floor, so the
            // allowance can exceed a quarter of the extent.
            double cap = Math.Min(maxAllowance, maxByWidth);
            if (cap < minAllowance) cap = minAllowance;
            if (raw < minAllowance) return minAllowance;
            if (raw > cap) return cap;
            return raw;
        }

        // Report whether any qualifying wall other than the host, whose depth
        // exceeds the host depth by the occlusion tolerance, covers the station.
        private static void SampleOneStationOcclusion(
            double station,
            double hostDepth,
            long hostWallId,
            List<WopiDepthInterval> lookup,
            out bool hit,
            out List<long> hitIds)
        {
            // hitIds is never null, even when lookup is null; a wall id appears at most once per
            // station.
            hit = false;
            hitIds = new List<long>();
            if (lookup == null) return;
            foreach (WopiDepthInterval w in lookup)
            {
                if (w == null || w.WallId == hostWallId || !w.IsQualifyingCandidate) continue;
                if (w.DepthFromOutsideFace <= hostDepth + OrthoOcclusionDepthTolFt) continue;
                double lo = Math.Min(w.ProjectedStart, w.ProjectedEnd);
                double hi = Math.Max(w.ProjectedStart, w.ProjectedEnd);
                // The quarter-tolerance inset means a station exactly on, or very close to, a
                // wall's projected edge is not covered. Walls that merely abut the sampled extent
                // do not count as occluders.
                if (station < lo + OrthoVisibilityTolFt * 0.25) continue;
                if (station > hi - OrthoVisibilityTolFt * 0.25) continue;
                hit = true;
                hitIds.Add(w.WallId);
            }
        }

        // Opening occlusion sampling with an endpoint allowance: only stations
        // at least endpointAllowance inside both ends are sampled. If the extent
        // is too narrow for that, the plain full-extent sweep is used instead.
        private static void SampleOpeningOcclusionInteriorWithAllowance(
            double start,
            double end,
            double hostDepth,
            long hostWallId,
            List<WopiDepthInterval> lookup,
            XYZ outwardDirection,
            double endpointAllowance,
            out int clear,
            out int blocked,
            out List<long> occludingIds)
        {
            // Returns counts of clear and blocked stations plus the distinct ids of walls that
            // cover any sampled station.
            clear = 0;
            blocked = 0;
            HashSet<long> ids = new HashSet<long>();
            // With no lookup or direction, the result is one clear sample and zero blocked, which
            // reads as fully visible to a ratio computed from these counts.
            if (lookup == null || outwardDirection == null)
            {
                clear = 1;
                occludingIds = new List<long>();
                return;
            }
            // The allowance is never smaller than OrthoVisibilityTolFt, whatever the caller
            // passes.
            double allowance = Math.Max(endpointAllowance, OrthoVisibilityTolFt);
            double centerStart = Math.Min(start, end) + allowance;
            double centerEnd = Math.Max(start, end) - allowance;
            // When the two allowances leave a span of at most one tolerance, all 11 full-extent
            // stations are sampled instead.
            if (centerEnd <= centerStart + OrthoVisibilityTolFt)
            {
                // Extent is too narrow to sample a clean central span; degrade to
                // the straight sweep.
                SampleOpeningOcclusionAuto(start, end, hostDepth, hostWallId, lookup, outwardDirection, out clear, out blocked, out occludingIds);
                return;
            }
            // Nine evenly spaced stations include both central ends. Each station counts once as
            // blocked, however many walls cover it, using the same coverage rule as
            // SampleOneStationOcclusion.
            const int Samples = 9;
            for (int i = 0; i < Samples; i++)
            {
                double t = (double)i / (double)(Samples - 1);
                double station = centerStart + (centerEnd - centerStart) * t;
                bool sampleHit = false;
                foreach (WopiDepthInterval w in lookup)
                {
                    if (w == null || w.WallId == hostWallId || !w.IsQualifyingCandidate) continue;
                    if (w.DepthFromOutsideFace <= hostDepth + OrthoOcclusionDepthTolFt) continue;
                    double lo = Math.Min(w.ProjectedStart, w.ProjectedEnd);
                    double hi = Math.Max(w.ProjectedStart, w.ProjectedEnd);
                    if (station < lo + OrthoVisibilityTolFt * 0.25) continue;
                    if (station > hi - OrthoVisibilityTolFt * 0.25) continue;
                    sampleHit = true;
                    ids.Add(w.WallId);
                }
                if (sampleHit) blocked++;
                else clear++;
            }
            // The HashSet removes duplicate wall ids across stations before the list is built.
            occludingIds = ids.ToList();
        }

        /// <summary>
        /// Samples 11 stations at every tenth of the full extent, both ends included, with the same
        /// coverage rule. A null lookup or direction reports one clear sample.
        /// </summary>
        private static void SampleOpeningOcclusionAuto(
            double start,
            double end,
            double hostDepth,
            long hostWallId,
            List<WopiDepthInterval> lookup,
            XYZ outwardDirection,
            out int clear,
            out int blocked,
            out List<long> occludingIds)
        {
            clear = 0;
            blocked = 0;
            HashSet<long> ids = new HashSet<long>();
            if (lookup == null || outwardDirection == null)
            {
                clear = 1;
                occludingIds = new List<long>();
                return;
            }
            const int Samples = 11;
            for (int i = 0; i < Samples; i++)
            {
                double t = (double)i / (double)(Samples - 1);
                double station = start + ((end - start) * t);
                bool sampleHit = false;
                foreach (WopiDepthInterval w in lookup)
                {
                    if (w == null || w.WallId == hostWallId || !w.IsQualifyingCandidate) continue;
                    if (w.DepthFromOutsideFace <= hostDepth + OrthoOcclusionDepthTolFt) continue;
                    double lo = Math.Min(w.ProjectedStart, w.ProjectedEnd);
                    double hi = Math.Max(w.ProjectedStart, w.ProjectedEnd);
                    if (station < lo + OrthoVisibilityTolFt * 0.25) continue;
                    if (station > hi - OrthoVisibilityTolFt * 0.25) continue;
                    sampleHit = true;
                    ids.Add(w.WallId);
                }
                if (sampleHit) blocked++;
                else clear++;
            }
            occludingIds = ids.ToList();
        }

        /// <summary>
        /// Samples nine stations inside an inset that scales with the extent width, and falls back
        /// to the full-extent sweep when the extent is too narrow.
        /// </summary>
        private static void SampleOpeningOcclusionInteriorAuto(
            double start,
            double end,
            double hostDepth,
            long hostWallId,
            List<WopiDepthInterval> lookup,
            XYZ outwardDirection,
            out int clear,
            out int blocked,
            out List<long> occludingIds)
        {
            clear = 0;
            blocked = 0;
            HashSet<long> ids = new HashSet<long>();
            if (lookup == null || outwardDirection == null)
            {
                clear = 1;
                occludingIds = new List<long>();
                return;
            }
            double span = Math.Abs(end - start);
            // The inset is 8% of the span, capped near 0.656 ft and never below the tolerance. A 5
            // ft span gives 0.4 ft; a 10 ft span gives 0.8 ft, capped to the limit.
            double allowance = Math.Max(OrthoVisibilityTolFt, Math.Min(span * 0.08, 0.6561679790026247));
            double innerStart = Math.Min(start, end) + allowance;
            double innerEnd = Math.Max(start, end) - allowance;
            // An inner span of at most one tolerance switches to the 11-station full-extent sweep.
            if (innerEnd <= innerStart + OrthoVisibilityTolFt)
            {
                SampleOpeningOcclusionAuto(start, end, hostDepth, hostWallId, lookup, outwardDirection, out clear, out blocked, out occludingIds);
                return;
            }
            const int Samples = 9;
            for (int i = 0; i < Samples; i++)
            {
                double t = (double)i / (double)(Samples - 1);
                double station = innerStart + ((innerEnd - innerStart) * t);
                bool sampleHit = false;
                foreach (WopiDepthInterval w in lookup)
                {
                    if (w == null || w.WallId == hostWallId || !w.IsQualifyingCandidate) continue;
                    if (w.DepthFromOutsideFace <= hostDepth + OrthoOcclusionDepthTolFt) continue;
                    double lo = Math.Min(w.ProjectedStart, w.ProjectedEnd);
                    double hi = Math.Max(w.ProjectedStart, w.ProjectedEnd);
                    if (station < lo + OrthoVisibilityTolFt * 0.25) continue;
                    if (station > hi - OrthoVisibilityTolFt * 0.25) continue;
                    sampleHit = true;
                    ids.Add(w.WallId);
                }
                if (sampleHit) blocked++;
                else clear++;
            }
            occludingIds = ids.ToList();
        }

        /// <summary>
        /// Writes one candidate wall's block and does nothing when log or wall is null. Start and
        /// end are put in order, and a negative occluded length is logged as zero.
        /// </summary>
        private static void LogWallVisibilityCandidate(
            StringBuilder log,
            WopiDepthInterval wall,
            int intervalIndex,
            bool parallel,
            WallVisibilityClass classification,
            double projectedStart,
            double projectedEnd,
            double visibleStart,
            double visibleEnd,
            double occludedLength,
            List<long> occludingWallIds,
            bool accepted,
            string reason)
        {
            if (log == null || wall == null) return;
            log.AppendLine("wallId=" + wall.WallId.ToString());
            log.AppendLine("intervalIndex=" + intervalIndex.ToString());
            log.AppendLine("parallelToFacade=" + (parallel ? "yes" : "no"));
            log.AppendLine("projectedStartStationMm=" + FtToMm(Math.Min(projectedStart, projectedEnd)).ToString());
            log.AppendLine("projectedEndStationMm=" + FtToMm(Math.Max(projectedStart, projectedEnd)).ToString());
            log.AppendLine("depthMm=" + FtToMm(wall.DepthFromOutsideFace).ToString());
            log.AppendLine("visibleStartStationMm=" + FtToMm(Math.Min(visibleStart, visibleEnd)).ToString());
            log.AppendLine("visibleEndStationMm=" + FtToMm(Math.Max(visibleStart, visibleEnd)).ToString());
            log.AppendLine("occludedLengthMm=" + FtToMm(Math.Max(0.0, occludedLength)).ToString());
            log.AppendLine("occludingWallIds=" + (occludingWallIds != null ? string.Join(",", occludingWallIds) : string.Empty));
            log.AppendLine("visibilityClassification=" + classification.ToString());
            log.AppendLine("acceptedIntoFacadeSet=" + (accepted ? "yes" : "no"));
            log.AppendLine("reason=" + (reason ?? string.Empty));
        }

        /// <summary>
        /// Writes one opening's visibility block and does nothing when log or ov is null; stations
        /// and lengths are converted to mm.
        /// </summary>
        private static void LogOpeningVisibility(StringBuilder log, OpeningVisibility ov)
        {
            if (log == null || ov == null) return;
            log.AppendLine();
            log.AppendLine("OPENING VISIBILITY ANALYSIS");
            log.AppendLine("---------------------------");
            log.AppendLine("openingId=" + ov.OpeningId.ToString());
            log.AppendLine("hostWallId=" + ov.HostWallId.ToString());
            log.AppendLine("openingType=" + ov.OpeningKind);
            log.AppendLine("startStationMm=" + FtToMm(ov.StartStation).ToString());
            log.AppendLine("endStationMm=" + FtToMm(ov.EndStation).ToString());
            log.AppendLine("widthMm=" + FtToMm(ov.Width).ToString());
            log.AppendLine("hostVisibleIntervalStartMm=" + FtToMm(ov.VisibleHostStart).ToString());
            log.AppendLine("hostVisibleIntervalEndMm=" + FtToMm(ov.VisibleHostEnd).ToString());
            log.AppendLine("occludedLengthMm=" + FtToMm(ov.OccludedLength).ToString());
            log.AppendLine("visibleLengthMm=" + FtToMm(ov.VisibleLength).ToString());
            log.AppendLine("visibilityRatio=" + ov.VisibilityRatio.ToString("0.000"));
            log.AppendLine("occludingElementIds=" + string.Join(",", ov.OccludingWallIds));
            log.AppendLine("classification=" + ov.Classification.ToString());
            log.AppendLine("acceptedIntoOpeningChain=" + (ov.AcceptedIntoOpeningChain ? "yes" : "no"));
            log.AppendLine("rejectionReason=" + (ov.RejectionReason ?? string.Empty));
            // Partially occluded rejected openings get three extra fixed lines saying both
            // references were excluded.
            if (ov.PartiallyOccludedRejected)
            {
                log.AppendLine("partialOpeningRejected=yes");
                log.AppendLine("bothReferencesExcluded=yes");
                log.AppendLine("reason=410-partial-opening-occlusion-rule");
            }
        }

        /// <summary>
        /// Returns true only when the run's stations were replaced by stations built from visible
        /// intervals. Every failure path sets the reason on visibility and logs the plan before
        /// returning false.
        /// </summary>
        private static bool ApplyOrthographicVisibilityToFacadeRunAuto(
            Document doc,
            ViewPlan plan,
            FullStackDimensionCommandV5.AutoFacadeRunV5 run,
            VisibilityFilteredPlan visibility,
            XYZ stationAxis,
            XYZ outwardDirection,
            StringBuilder log)
        {
            // A null plan returns false without logging. Otherwise the flags and planned lists are
            // reset so results from an earlier side or call do not carry over.
            if (visibility == null) return false;
            visibility.FacadeVisibilityFallbackNeeded = false;
            visibility.FacadeRunReplacedByVisibility = false;
            visibility.VisibilityIntegrationFailed = false;
            visibility.VisibilityIntegrationFailureReason = null;
            visibility.PlannedOpeningRefs.Clear();
            visibility.PlannedWallRefs.Clear();
            visibility.PlannedOverallRefs.Clear();

            int visibleFacadeCount = visibility.VisibleFacades != null ? visibility.VisibleFacades.Count : 0;
            // An invalid run counts as a failure, but the fallback flags stay false.
            if (run == null || !run.IsValid)
            {
                visibility.VisibilityIntegrationFailed = true;
                visibility.VisibilityIntegrationFailureReason = "no reconstructed facade run available for reference integration";
                LogVisibilityFilteredPlan(visibility, log, visibleFacadeCount);
                return false;
            }

            // With no visible façade intervals, both fallback flags are set and the reconstructed
            // run is left unchanged.
            if (visibleFacadeCount == 0)
            {
                visibility.VisibilityIntegrationFailed = true;
                visibility.VisibilityIntegrationFailureReason = "no accepted visible facade intervals";
                visibility.FacadeVisibilityFallbackNeeded = true;
                visibility.FacadeRunReplacedByVisibility = true;
                LogVisibilityFilteredPlan(visibility, log, visibleFacadeCount);
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("ORTHOGRAPHIC FACADE RUN FILTER");
                    log.AppendLine("------------------------------");
                    log.AppendLine("filteredStationCount=0");
                    log.AppendLine("visibilityFallbackUsed=yes");
                    log.AppendLine("oldReconstructedRunUsed=yes");
                    log.AppendLine("reason=no visible intervals — explicit fallback to reconstructed run");
                }
                return false;
            }

            // References are attached to visible intervals before stations are built from those
            // intervals.
            AttachReferencesToVisibleIntervalsAuto(doc, plan, stationAxis, outwardDirection, visibility, log);
            List<FullStackDimensionCommandV5.AutoFacadeStationV5> newStations = BuildStationsFromVisibleIntervalsAuto(doc, plan, stationAxis, outwardDirection, visibility, log);

            // Fewer than two stations cannot form a dimension chain, so the reconstructed run is
            // kept and each façade's conversion failure is logged.
            if (newStations == null || newStations.Count < 2)
            {
                visibility.VisibilityIntegrationFailed = true;
                visibility.VisibilityIntegrationFailureReason = "visible intervals exist but reference conversion produced fewer than 2 stations";
                visibility.FacadeRunReplacedByVisibility = true;
                visibility.FacadeVisibilityFallbackNeeded = true;
                LogVisibilityFilteredPlan(visibility, log, visibleFacadeCount);
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("ORTHOGRAPHIC FACADE RUN FILTER");
                    log.AppendLine("------------------------------");
                    log.AppendLine("filteredStationCount=" + (newStations != null ? newStations.Count : 0).ToString());
                    log.AppendLine("visibilityFallbackUsed=yes");
                    log.AppendLine("oldReconstructedRunUsed=yes");
                    log.AppendLine("visibilityIntegrationFailed=yes");
                    log.AppendLine("reason=" + visibility.VisibilityIntegrationFailureReason);
                    foreach (VisibilityFilteredFacade f in visibility.VisibleFacades)
                    {
                        if (f != null && !string.IsNullOrEmpty(f.FailureReason))
                            log.AppendLine("referenceConversionFailure wallId=" + f.WallId.ToString() + " detail=" + f.FailureReason);
                    }
                }
                return false;
            }

            // Among stations at the same position, the one with the largest Rank + StartExtra +
            // EndExtra comes first before deduplication.
            newStations = newStations
                .OrderBy(s => s.Station)
                .ThenByDescending(s => s.Rank + s.StartExtra + s.EndExtra)
                .ToList();
            newStations = DeduplicateFacadeStationsByStationAuto(newStations);
            // Deduplication can drop the count below two, which triggers the same fallback without
            // the filter block.
            if (newStations.Count < 2)
            {
                visibility.VisibilityIntegrationFailed = true;
                visibility.VisibilityIntegrationFailureReason = "deduplicated visible stations fewer than 2";
                visibility.FacadeRunReplacedByVisibility = true;
                visibility.FacadeVisibilityFallbackNeeded = true;
                LogVisibilityFilteredPlan(visibility, log, visibleFacadeCount);
                return false;
            }

            // The run changes only after every check passes. SourceWalls keeps the first wall for
            // each element id, in station order.
            run.Stations = newStations;
            run.SourceWalls = newStations.Where(s => s.Wall != null).Select(s => s.Wall).GroupBy(w => w.Id.Value).Select(g => g.First()).ToList();
            // The first and last sorted stations set the run's ends and the plan's overall range.
            run.StartReference = newStations[0].Reference;
            run.EndReference = newStations[newStations.Count - 1].Reference;
            run.StartStation = newStations[0].Station;
            run.EndStation = newStations[newStations.Count - 1].Station;
            visibility.OverallStart = run.StartStation;
            visibility.OverallEnd = run.EndStation;
            // Both flags are cleared again on success, and the planned reference lists are built
            // from the final stations.
            visibility.FacadeVisibilityFallbackNeeded = false;
            visibility.FacadeRunReplacedByVisibility = false;
            BuildPlannedReferenceListsAuto(doc, visibility, newStations);
            LogVisibilityFilteredPlan(visibility, log, visibleFacadeCount);
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("ORTHOGRAPHIC FACADE RUN FILTER");
                log.AppendLine("------------------------------");
                log.AppendLine("filteredStationCount=" + newStations.Count.ToString());
                log.AppendLine("visibleFacadeIntervalCount=" + visibleFacadeCount.ToString());
                log.AppendLine("visibilityFallbackUsed=no");
                log.AppendLine("oldReconstructedRunUsed=no");
                log.AppendLine("visibleOverallStartMm=" + FtToMm(run.StartStation).ToString());
                log.AppendLine("visibleOverallEndMm=" + FtToMm(run.EndStation).ToString());
                // The end representation is logged only when at least two overall references
                // exist.
                log.AppendLine("startStableRepresentation=" + (visibility.PlannedOverallRefs.Count > 0 ? visibility.PlannedOverallRefs[0].SourceRepresentation : string.Empty));
                log.AppendLine("endStableRepresentation=" + (visibility.PlannedOverallRefs.Count > 1 ? visibility.PlannedOverallRefs[visibility.PlannedOverallRefs.Count - 1].SourceRepresentation : string.Empty));
            }
            return true;
        }

        /// <summary>
        /// Writes the plan summary; the failure lines appear only when integration failed.
        /// </summary>
        private static void LogVisibilityFilteredPlan(VisibilityFilteredPlan visibility, StringBuilder log, int visibleCount)
        {
            if (log == null || visibility == null) return;
            log.AppendLine();
            log.AppendLine("VISIBILITY-FILTERED DIMENSION PLAN");
            log.AppendLine("----------------------------------");
            log.AppendLine("side=" + visibility.Side);
            log.AppendLine("visibleFacadeIntervalCount=" + visibleCount.ToString());
            log.AppendLine("visibleOpeningCount=" + (visibility.VisibleOpenings != null ? visibility.VisibleOpenings.Count : 0).ToString());
            log.AppendLine("partialOpeningRejectedCount=" + visibility.PartialOpeningRejectedCount.ToString());
            log.AppendLine("hiddenOpeningRejectedCount=" + visibility.HiddenOpeningRejectedCount.ToString());
            log.AppendLine("plannedOpeningReferences=" + FormatPlannedRefs(visibility.PlannedOpeningRefs));
            log.AppendLine("plannedWallChainReferences=" + FormatPlannedRefs(visibility.PlannedWallRefs));
            log.AppendLine("plannedOverallReferences=" + FormatPlannedRefs(visibility.PlannedOverallRefs));
            log.AppendLine("oldReconstructedRunUsed=" + (visibility.FacadeRunReplacedByVisibility ? "yes" : "no"));
            log.AppendLine("visibilityFallbackUsed=" + (visibility.FacadeVisibilityFallbackNeeded ? "yes" : "no"));
            if (visibility.VisibilityIntegrationFailed)
            {
                log.AppendLine("visibilityIntegrationFailed=yes");
                log.AppendLine("visibilityIntegrationFailureReason=" + (visibility.VisibilityIntegrationFailureReason ?? string.Empty));
            }
        }

        /// <summary>
        /// Formats each reference as type:id:mm, joined with semicolons; a null or empty list gives
        /// an empty string.
        /// </summary>
        private static string FormatPlannedRefs(List<PlannedReference> refs)
        {
            if (refs == null || refs.Count == 0) return string.Empty;
            return string.Join(";", refs.Select(r => r.OwnerType + ":" + r.OwnerId + ":" + FtToMm(r.Station).ToString())
                .ToArray());
        }
    }
}
