/*
 * Classifies one façade opening as fully visible, partially occluded or fully occluded by
 * perpendicular walls, and records the outcome in a shared OpeningVisibilityClassification.
 * EvaluateOneOpeningVisibility first accepts an opening that lies inside one of the host wall's
 * precomputed visible intervals; otherwise it samples stations along the opening against the wall
 * lookup. A curtain wall that still has blocked samples gets two more chances: the
 * endpoint-contact test, which discounts hits near its ends from walls meeting the host wall's
 * ends, and then a resampling of a trimmed interior. Each decision goes into the result's lists
 * and counters and into the StringBuilder log as key=value lines, with lengths passed through
 * FtToMm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands;

public partial class FullStackDimensionCommandV5Auto : IExternalCommand
{
    /// <summary>
    /// Evaluates one opening and records it in result. It may add to OpeningRecords,
    /// AcceptedOpeningIds, EndpointContactIgnoredOpeningIds, ConnectionReferenceWallIds or one of
    /// the two rejection counters. o0 and o1 may come in either order, because both are normalised
    /// to a start and end station first. Exactly one record is added per call, on either the
    /// early-accept path or the sampled path.
    /// </summary>
    private static void EvaluateOneOpeningVisibility(
        Document doc,
        long openingId,
        long hostWallId,
        string openingType,
        double o0,
        double o1,
        double hostDepth,
        List<WallExteriorEdgeLookupItem> lookup,
        XYZ outwardDirection,
        OpeningVisibilityClassification result,
        StringBuilder log)
    {
        double startStation = Math.Min(o0, o1);
        double endStation = Math.Max(o0, o1);
        double openingWidth = endStation - startStation;
        var ov = new OpeningVisibilityRecord
        {
            OpeningId = openingId,
            HostWallId = hostWallId,
            OpeningType = openingType ?? string.Empty,
            StartStation = startStation,
            EndStation = endStation,
            WidthFt = openingWidth
        };

        // Only the intervals of this host wall are searched, and the first one that contains the
        // whole opening wins.
        var hostIntervals = result.HostVisibleIntervals.Where(iv => iv.HostWallId == hostWallId).ToList();
        HostVisibleInterval? hosting = null;
        foreach (var interval in hostIntervals)
        {
            double ivMin = Math.Min(interval.StartStation, interval.EndStation);
            double ivMax = Math.Max(interval.StartStation, interval.EndStation);
            // The interval is widened by OrthoVisibilityTolFt on both sides, so an opening flush
            // with an interval end still counts as contained. An opening that straddles two
            // adjacent intervals matches neither and falls through to sampling.
            if (startStation >= ivMin - OrthoVisibilityTolFt && endStation <= ivMax + OrthoVisibilityTolFt)
            {
                hosting = interval;
                break;
            }
        }

        if (hosting != null)
        {
            ov.HostIntervalStartFt = Math.Min(hosting.StartStation, hosting.EndStation);
            ov.HostIntervalEndFt = Math.Max(hosting.StartStation, hosting.EndStation);
            ov.VisibleLengthFt = openingWidth;
            ov.VisibilityRatio = 1.0;
            ov.OccludedLengthFt = 0.0;
            // The occluder ids are copied from the hosting interval into a new list, so later
            // changes to the record's list do not touch the interval.
            ov.OccludingElementIds = hosting.OccludingElementIds != null ? hosting.OccludingElementIds.ToList() : new List<long>();
            ov.Classification = OpeningVisibilityKind.FullyVisible;
            ov.AcceptedIntoOpeningChain = true;
            result.AcceptedOpeningIds.Add(openingId);
            result.OpeningRecords.Add(ov);
            LogOpeningVisibility(log, ov);
            return;
        }

        // No host interval contains the opening, so visibility is estimated from 11 evenly spaced
        // station samples instead of from the precomputed intervals.
        SampleOpeningOcclusionAuto(startStation, endStation, hostDepth, hostWallId, lookup, outwardDirection, out int clear, out int blocked, out List<long> occluded);
        ov.OccludingElementIds = occluded ?? new List<long>();
        // The denominator is a double, so the ratios below use floating-point division. It is at
        // least 1, so two zero counts cannot divide by zero. Example: clear = 8 and blocked = 3 on
        // a 3 ft opening give a visible length of about 2.18 ft, an occluded length of about 0.82
        // ft and a ratio of about 0.727.
        double denom = Math.Max(1, clear + blocked);
        ov.VisibleLengthFt = openingWidth * (clear / denom);
        ov.OccludedLengthFt = openingWidth * (blocked / denom);
        ov.VisibilityRatio = clear / denom;
        ov.HostIntervalStartFt = startStation;
        // The visible length is laid out from the start station as if the clear samples were
        // contiguous, so this interval is only an extent, not the true position of the visible
        // part.
        ov.HostIntervalEndFt = startStation + ov.VisibleLengthFt;

        // This preliminary kind only decides whether the curtain-wall rescue runs. The final
        // classification is recomputed later from clear and blocked, which the rescue may rewrite.
        OpeningVisibilityKind classification = blocked == 0 && clear > 0
            ? OpeningVisibilityKind.FullyVisible
            : clear == 0
                ? OpeningVisibilityKind.FullyOccluded
                : OpeningVisibilityKind.PartiallyOccluded;

        bool endpointContactIgnored = false;

        // The type comparison ignores case. The rescue only runs when at least one sample was
        // blocked; a curtain wall with no blocked samples goes straight to the final branch.
        if (string.Equals(openingType, "CurtainWall", StringComparison.OrdinalIgnoreCase) && blocked > 0)
        {
            if (
                classification == OpeningVisibilityKind.PartiallyOccluded
                || classification == OpeningVisibilityKind.FullyOccluded)
            {
                // ov must already hold the occluder ids set above, because the endpoint test reads
                // them. On success the test also fills ov.EndpointContactWallIds, which is later
                // copied into ConnectionReferenceWallIds.
                bool contactFound = TryClassifyCurtainEndpointContactOnly(doc, openingId, hostWallId, startStation, endStation, hostDepth, lookup, outwardDirection, result?.OpeningSideName, ov, log, out endpointContactIgnored);
                if (contactFound && endpointContactIgnored)
                {
                    // Setting clear to 1 and blocked to 0 forces the final branch below to
                    // classify the opening as FullyVisible at its full width.
                    clear = 1;
                    blocked = 0;
                    ov.VisibleLengthFt = openingWidth;
                    ov.OccludedLengthFt = 0.0;
                    ov.VisibilityRatio = 1.0;
                    ov.HostIntervalStartFt = startStation;
                    ov.HostIntervalEndFt = endStation;
                }
                else if (clear > 0)
                {
                    // The fallback runs only when some of the full-width samples were clear. It
                    // resamples the opening with both ends trimmed, so hits that occur only at the
                    // edges drop out.
                    SampleOpeningOcclusionInteriorAuto(startStation, endStation, hostDepth, hostWallId, lookup, outwardDirection, out int clearInterior, out int blockedInterior, out List<long> occludedInterior);
                    if (blockedInterior == 0 && clearInterior > 0)
                    {
                        clear = clearInterior;
                        blocked = 0;
                        ov.OccludingElementIds = occludedInterior ?? new List<long>();
                        ov.VisibleLengthFt = openingWidth;
                        ov.OccludedLengthFt = 0.0;
                        ov.VisibilityRatio = 1.0;
                        ov.HostIntervalStartFt = startStation;
                        ov.HostIntervalEndFt = endStation;
                        // A clean interior resample is also reported as endpoint contact ignored.
                        // The opening then lands in EndpointContactIgnoredOpeningIds, but with no
                        // EndpointContactWallIds, because TryClassifyCurtainEndpointContactOnly
                        // returned false on this path.
                        endpointContactIgnored = true;
                    }
                }
            }
        }

        // The final classification comes from the possibly overridden counts. Zero clear samples
        // always means FullyOccluded, and any mix of clear and blocked samples means
        // PartiallyOccluded.
        if (blocked == 0 && clear > 0)
        {
            ov.Classification = OpeningVisibilityKind.FullyVisible;
            ov.AcceptedIntoOpeningChain = true;
            ov.EndpointContactIgnored = endpointContactIgnored;
            ov.RejectionReason = endpointContactIgnored ? "endpointContactIgnored=yes (EndpointContactOnly)" : null;

            result.AcceptedOpeningIds.Add(openingId);
            if (endpointContactIgnored)
            {
                result.EndpointContactIgnoredOpeningIds.Add(openingId);
                if (ov.EndpointContactWallIds != null)
                {
                    // The walls found touching the curtain wall's ends are passed on as connection
                    // references.
                    foreach (var wid in ov.EndpointContactWallIds)
                    {
                        int id = (int)wid;
                        result.ConnectionReferenceWallIds.Add(id);
                    }
                }
            }
        }
        else if (clear == 0)
        {
            ov.Classification = OpeningVisibilityKind.FullyOccluded;
            ov.RejectionReason = "opening fully hidden from façade view (direct occlusion)";
            ov.AcceptedIntoOpeningChain = false;
            result.RejectedFullyBehindOtherWallsCount++;
        }
        else
        {
            ov.Classification = OpeningVisibilityKind.PartiallyOccluded;
            // A partially visible opening is rejected outright rather than dimensioned to its
            // visible part, and both of its references are flagged as excluded.
            ov.RejectionReason = "partial opening visibility is not dimensionable under 410 rule";
            ov.PartialOpeningRejected = true;
            ov.BothReferencesExcluded = true;
            ov.AcceptedIntoOpeningChain = false;
            result.RejectedPartiallyOccludedOpeningsCount++;
        }

        result.OpeningRecords.Add(ov);
        LogOpeningVisibility(log, ov);

        // These extra lines follow the general block, so the log shows the overridden FullyVisible
        // result next to the curtain wall's id.
        if (endpointContactIgnored && log != null)
        {
            log.AppendLine("curtainWallId=" + openingId.ToString());
            log.AppendLine("endpointContactIgnored=yes");
            log.AppendLine("classification=FullyVisible");
        }
    }

    /// <summary>
    /// Decides whether a curtain wall's occlusion comes only from walls joined at the host wall's
    /// ends. It splits the span into a start allowance, a central span and an end allowance, then
    /// checks that the central span is clear while the edges or the caller's recorded occluders
    /// show some occlusion. It returns true, with endpointContactIgnored set, only when that
    /// override applies. It always writes two log blocks, except on the early returns.
    /// </summary>
    private static bool TryClassifyCurtainEndpointContactOnly(
        Document doc,
        long curtainWallId,
        long hostWallId,
        double start,
        double end,
        double hostDepth,
        List<WallExteriorEdgeLookupItem> lookup,
        XYZ outwardDirection,
        string? sideName,
        OpeningVisibilityRecord? ov,
        StringBuilder log,
        out bool endpointContactIgnored)
    {
        // The out flag starts false, so every early return reports that no endpoint contact was
        // ignored.
        endpointContactIgnored = false;
        if (ov == null || lookup == null)
        {
            return false;
        }

        // A span narrower than the tolerance cannot be split into edges and a centre, so the test
        // gives up.
        double width = Math.Abs(end - start);
        if (width < OrthoVisibilityTolFt)
        {
            return false;
        }

        // The classification before the override is always logged as PartiallyOccluded, whatever
        // kind the caller had computed.
        string classificationBefore = "PartiallyOccluded";
        string failureReason = string.Empty;

        // When the host wall is missing from the lookup, no connected walls are found.
        // hasEndpointContact is then false and the failure reason becomes noConnectedEndpointWall.
        var hostWall = lookup.FirstOrDefault(w => w.WallId == hostWallId);

        var startConnectedWallIds = new List<long>();
        var endConnectedWallIds = new List<long>();
        double startConnectedWallThicknessMm = 0.0;
        double endConnectedWallThicknessMm = 0.0;

        if (hostWall != null)
        {
            foreach (var wall in lookup)
            {
                if (wall == null)
                {
                    continue;
                }

                if (wall.WallId == hostWallId)
                {
                    continue;
                }

                // Thickness is read from the basis wall. If that is zero or throws, the wall is
                // fetched from the document instead. If both fail the thickness stays 0, and the
                // threshold falls back to its tolerance terms.
                double thicknessFt = 0.0;
                try
                {
                    if (wall.Basis?.Wall != null)
                    {
                        thicknessFt = wall.Basis.Wall.Width;
                    }
                }
                catch
                {
                    thicknessFt = 0.0;
                }

                if (thicknessFt <= 0.000000001 && doc != null)
                {
                    try
                    {
                        if (doc.GetElement(GalroLiaElementIdCompat.Create(wall.WallId)) is Wall actualWall)
                        {
                            thicknessFt = actualWall.Width;
                        }
                    }
                    catch
                    {
                    }
                }

                // A thicker neighbour may sit further from the host's endpoint and still count as
                // connected. Example: a 1 ft wall gets a threshold of 1 + OutsideTestDistanceFt,
                // unless NorthConnectTolFt is larger.
                double thresholdFt = Math.Max(NorthConnectTolFt, thicknessFt + OutsideTestDistanceFt);

                // The host's A point is tested against both ends of the other wall for the start,
                // and its B point for the end. One wall can be connected to both ends.
                double distStartA = hostWall.A.DistanceTo(wall.A);
                double distStartB = hostWall.A.DistanceTo(wall.B);
                double distEndA = hostWall.B.DistanceTo(wall.A);
                double distEndB = hostWall.B.DistanceTo(wall.B);

                bool isConnectedToStart = Math.Min(distStartA, distStartB) <= thresholdFt;
                bool isConnectedToEnd = Math.Min(distEndA, distEndB) <= thresholdFt;

                if (isConnectedToStart)
                {
                    startConnectedWallIds.Add(wall.WallId);
                    // Only the thickest connected wall at each end is kept. Despite the Mm suffix,
                    // the value is the wall Width in feet, and the log converts it with FtToMm.
                    if (thicknessFt > startConnectedWallThicknessMm)
                    {
                        startConnectedWallThicknessMm = thicknessFt;
                    }
                }

                if (isConnectedToEnd)
                {
                    endConnectedWallIds.Add(wall.WallId);
                    if (thicknessFt > endConnectedWallThicknessMm)
                    {
                        endConnectedWallThicknessMm = thicknessFt;
                    }
                }
            }
        }

        // No allowance may exceed a quarter of the span. Example: a 4 ft curtain wall caps each
        // allowance at 1 ft, unless the minimum bound passed below is larger.
        double maxEndpointAllowanceFt = width * 0.25;

        // Each edge allowance is the thickest connected wall plus OutsideTestDistanceFt, clamped
        // between the two fixed bounds and the quarter-width cap.
        double startEndpointAllowanceFt = ClampCurtainEndpointAllowance(
            startConnectedWallThicknessMm + OutsideTestDistanceFt,
            0.49212598425196846,
            1.4763779527559056,
            maxEndpointAllowanceFt);

        double endEndpointAllowanceFt = ClampCurtainEndpointAllowance(
            endConnectedWallThicknessMm + OutsideTestDistanceFt,
            0.49212598425196846,
            1.4763779527559056,
            maxEndpointAllowanceFt);

        // An end with no connected wall still gets an allowance, derived from
        // OutsideTestDistanceFt alone.
        if (startConnectedWallIds.Count == 0)
        {
            startEndpointAllowanceFt = ClampCurtainEndpointAllowance(OutsideTestDistanceFt, 0.49212598425196846, 1.4763779527559056, maxEndpointAllowanceFt);
        }
        if (endConnectedWallIds.Count == 0)
        {
            endEndpointAllowanceFt = ClampCurtainEndpointAllowance(OutsideTestDistanceFt, 0.49212598425196846, 1.4763779527559056, maxEndpointAllowanceFt);
        }

        // The central span is what remains after both allowances are removed. Its width is floored
        // at 0 when the allowances overlap on a narrow span.
        double centralSpanStartFt = Math.Min(start, end) + startEndpointAllowanceFt;
        double centralSpanEndFt = Math.Max(start, end) - endEndpointAllowanceFt;
        double centralSpanWidthFt = Math.Max(0.0, centralSpanEndFt - centralSpanStartFt);

        int centralSampleCount = 0;
        int centralVisibleSampleCount = 0;
        double startEndpointOcclusionFt = 0.0;
        double endEndpointOcclusionFt = 0.0;
        double centralOcclusionFt = 0.0;

        var unrelatedOccludingWallIds = new HashSet<long>();
        var occludedStripWallIds = new HashSet<long>();
        // Walls touching either end are excluded when central-span occluders are collected,
        // because their hits are the contact this test is meant to ignore.
        var ignoredConnectionWallIds = new HashSet<long>(startConnectedWallIds);
        foreach (long id in endConnectedWallIds)
        {
            ignoredConnectionWallIds.Add(id);
        }

        // The first pass uses 41 stations including both ends. Each hit stands for a strip of
        // width/40. Example: a 4 ft span gives 0.1 ft strips.
        const int totalSamples = 41;
        for (int i = 0; i < totalSamples; i++)
        {
            double tStation = (double)i / (totalSamples - 1);
            double station = start + (end - start) * tStation;

            bool hit;
            List<long> hitIds;
            SampleOneStationOcclusion(station, hostDepth, hostWallId, lookup, out hit, out hitIds);

            if (hit)
            {
                // The start edge is tested first. A station that falls inside both allowances on a
                // short span is therefore counted only as start-edge occlusion.
                bool isStartEdge = station <= Math.Min(start, end) + startEndpointAllowanceFt + 0.000000001;
                bool isEndEdge = station >= Math.Max(start, end) - endEndpointAllowanceFt - 0.000000001;
                bool isCentralSpan = centralSpanWidthFt > OrthoVisibilityTolFt && station > centralSpanStartFt + 0.000000001 && station < centralSpanEndFt - 0.000000001;

                double stripLength = width / Math.Max(1, totalSamples - 1);
                if (isStartEdge)
                {
                    startEndpointOcclusionFt += stripLength;
                }
                else if (isEndEdge)
                {
                    endEndpointOcclusionFt += stripLength;
                }
                else if (isCentralSpan)
                {
                    centralOcclusionFt += stripLength;
                    // Every central hit is collected, but only walls not connected at either end
                    // count as strip occluders that block the override.
                    foreach (long hitId in hitIds)
                    {
                        unrelatedOccludingWallIds.Add(hitId);
                        if (!ignoredConnectionWallIds.Contains(hitId))
                        {
                            occludedStripWallIds.Add(hitId);
                        }
                    }
                }
            }
        }

        // The second pass samples only the central span, with more stations for wider spans.
        // Example: a 3 ft span gives 3 × 304.8 / 500 ≈ 1.83, which truncates to 1 and yields 6
        // samples. A 30 ft span would give 23 samples and is clamped to 15.
        if (centralSpanWidthFt > OrthoVisibilityTolFt)
        {
            int sampleDensity = (int)(centralSpanWidthFt * 304.8 / 500.0);
            centralSampleCount = Math.Max(5, Math.Min(15, 5 + sampleDensity));
            for (int i = 0; i < centralSampleCount; i++)
            {
                double tSample = (double)i / Math.Max(1, centralSampleCount - 1);
                double station = centralSpanStartFt + (centralSpanEndFt - centralSpanStartFt) * tSample;
                bool hit;
                List<long> hitIds;
                SampleOneStationOcclusion(station, hostDepth, hostWallId, lookup, out hit, out hitIds);
                if (!hit)
                {
                    centralVisibleSampleCount++;
                }
                else
                {
                    foreach (long hitId in hitIds)
                    {
                        unrelatedOccludingWallIds.Add(hitId);
                        if (!ignoredConnectionWallIds.Contains(hitId))
                        {
                            occludedStripWallIds.Add(hitId);
                        }
                    }
                }
            }
        }
        else
        {
            centralSampleCount = 0;
            centralVisibleSampleCount = 0;
        }

        // With no central samples the ratio is 0, which fails the 0.8 test below.
        double centralVisibilityRatio = centralSampleCount > 0
            ? (double)centralVisibleSampleCount / centralSampleCount
            : 0.0;

        // The central span counts as clear when its first-pass occlusion is at most half the
        // tolerance and no non-connected wall was hit in either pass.
        bool centralSpanUnoccluded = centralOcclusionFt <= OrthoVisibilityTolFt * 0.5 && occludedStripWallIds.Count == 0;
        // At least 80% of the central samples must be clear. Example: with 6 samples, 5 clear
        // gives 0.833 and passes, while 4 clear gives 0.667 and fails.
        bool centralVisibilitySufficient = centralVisibilityRatio >= 0.8;
        bool hasEndpointContact = startConnectedWallIds.Count > 0 || endConnectedWallIds.Count > 0;
        bool endpointOccludingElementsVerified = true;
        // Any occluder the caller recorded that is not a connected wall and was also seen over the
        // central span blocks the override. It is also added to the logged set of unrelated
        // occluders.
        if (ov.OccludingElementIds != null)
        {
            foreach (var occludingId in ov.OccludingElementIds)
            {
                if (!ignoredConnectionWallIds.Contains(occludingId) && unrelatedOccludingWallIds.Contains(occludingId))
                {
                    endpointOccludingElementsVerified = false;
                    occludedStripWallIds.Add(occludingId);
                }
            }
        }

        // All five conditions must hold before the edge occlusion can be ignored.
        bool endpointContactOnlyCondition =
            hasEndpointContact
            && centralSpanUnoccluded
            && centralVisibilitySufficient
            && endpointOccludingElementsVerified
            && centralSampleCount >= 5;

        // The override also requires something to override: edge occlusion beyond a quarter of the
        // tolerance, or occluders recorded by the caller.
        bool hasGeometryOcclusion =
            startEndpointOcclusionFt > (OrthoVisibilityTolFt * 0.25)
            || endEndpointOcclusionFt > (OrthoVisibilityTolFt * 0.25)
            || (ov.OccludingElementIds != null && ov.OccludingElementIds.Count > 0);

        bool overriddenToFullyVisible = endpointContactOnlyCondition && hasGeometryOcclusion;

        string classificationAfter = overriddenToFullyVisible ? "FullyVisible" : classificationBefore;

        // The first failed check decides the reason, in the same order as the conditions above.
        // Both central-span checks report the same text.
        if (!overriddenToFullyVisible)
        {
            if (!hasEndpointContact)
            {
                failureReason = "noConnectedEndpointWall";
            }
            else if (!centralSpanUnoccluded || centralOcclusionFt > OrthoVisibilityTolFt * 0.5)
            {
                failureReason = "meaningful central-span occlusion";
            }
            else if (!centralVisibilitySufficient)
            {
                failureReason = "meaningful central-span occlusion";
            }
            else if (!endpointOccludingElementsVerified)
            {
                failureReason = "unrelated nearer wall hides curtain";
            }
            else if (centralSampleCount < 5)
            {
                failureReason = "centralSpanTooNarrowForTest";
            }
            else
            {
                failureReason = "endpointContactNotProven";
            }
        }

        // Walls connected at either end are recorded on the opening so that the caller can
        // register them as connection references.
        if (overriddenToFullyVisible && ov != null)
        {
            foreach (long wid in startConnectedWallIds)
            {
                ov.EndpointContactWallIds.Add(wid);
            }
            foreach (long wid in endConnectedWallIds)
            {
                ov.EndpointContactWallIds.Add(wid);
            }
        }

        // Detailed Curtain Wall endpoint analysis log
        if (log != null)
        {
            log.AppendLine();
            log.AppendLine("CURTAIN WALL TOLERANT ENDPOINT ANALYSIS");
            log.AppendLine("---------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("curtainWallId=" + curtainWallId.ToString());
            log.AppendLine("authoritativeStartStationMm=" + FtToMm(start).ToString());
            log.AppendLine("authoritativeEndStationMm=" + FtToMm(end).ToString());
            log.AppendLine("authoritativeWidthMm=" + FtToMm(width).ToString());
            log.AppendLine("startConnectedWallIds=" + string.Join(",", startConnectedWallIds));
            log.AppendLine("endConnectedWallIds=" + string.Join(",", endConnectedWallIds));
            log.AppendLine("startConnectedWallThicknessMm=" + FtToMm(startConnectedWallThicknessMm).ToString());
            log.AppendLine("endConnectedWallThicknessMm=" + FtToMm(endConnectedWallThicknessMm).ToString());
            log.AppendLine("startEndpointAllowanceMm=" + FtToMm(startEndpointAllowanceFt).ToString());
            log.AppendLine("endEndpointAllowanceMm=" + FtToMm(endEndpointAllowanceFt).ToString());
            log.AppendLine("centralSpanStartMm=" + FtToMm(centralSpanStartFt).ToString());
            log.AppendLine("centralSpanEndMm=" + FtToMm(centralSpanEndFt).ToString());
            log.AppendLine("centralSpanWidthMm=" + FtToMm(centralSpanWidthFt).ToString());
            log.AppendLine("centralSampleCount=" + centralSampleCount.ToString());
            log.AppendLine("centralVisibleSampleCount=" + centralVisibleSampleCount.ToString());
            log.AppendLine("centralVisibilityRatio=" + centralVisibilityRatio.ToString("F3"));
            log.AppendLine("startEndpointOcclusionLengthMm=" + FtToMm(startEndpointOcclusionFt).ToString());
            log.AppendLine("endEndpointOcclusionLengthMm=" + FtToMm(endEndpointOcclusionFt).ToString());
            log.AppendLine("centralOcclusionLengthMm=" + FtToMm(centralOcclusionFt).ToString());
            // The set logged as unrelated occluders is occludedStripWallIds, which holds only
            // walls not connected at either end.
            log.AppendLine("unrelatedOccludingElementIds=" + string.Join(",", occludedStripWallIds));
            log.AppendLine("classificationBefore=" + classificationBefore);
            log.AppendLine("classificationAfter=" + classificationAfter);
            log.AppendLine("endpointContactOnly=" + (overriddenToFullyVisible ? "yes" : "no"));
            log.AppendLine("fullAuthoritativeWidthPreserved=" + (overriddenToFullyVisible ? "yes" : "no"));
            log.AppendLine("markerFallbackUsed=pendingReferenceResolution");
            log.AppendLine("acceptedIntoOpeningChain=" + (overriddenToFullyVisible ? "yes" : "no"));
            log.AppendLine("failureReason=" + failureReason);
            log.AppendLine();
        }

        // A short summary block follows the detailed one. Its failure reason is blank when the
        // override succeeded.
        if (log != null)
        {
            log.AppendLine("CURTAIN WALL ENDPOINT OCCLUSION ANALYSIS");
            log.AppendLine("----------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("curtainWallId=" + curtainWallId.ToString());
            log.AppendLine("authoritativeWidthMm=" + FtToMm(width).ToString());
            log.AppendLine("endpointContactIgnored=" + (overriddenToFullyVisible ? "yes" : "no"));
            log.AppendLine("acceptedIntoOpeningChain=" + (overriddenToFullyVisible ? "yes" : "no"));
            log.AppendLine("failureReason=" + (overriddenToFullyVisible ? string.Empty : failureReason));
        }

        if (!overriddenToFullyVisible)
        {
            return false;
        }
        endpointContactIgnored = true;
        return true;
    }

    /// <summary>
    /// Clamps raw between minAllowance and the smaller of maxAllowance and maxByWidth. When the
    /// width cap falls below minAllowance, the minimum wins, so a very narrow span still gets
    /// minAllowance at each end.
    /// </summary>
    private static double ClampCurtainEndpointAllowance(double raw, double minAllowance, double maxAllowance, double maxByWidth)
    {
        double max = Math.Min(maxAllowance, maxByWidth);
        if (max < minAllowance)
        {
            max = minAllowance;
        }

        if (raw < minAllowance)
        {
            return minAllowance;
        }
        if (raw > max)
        {
            return max;
        }
        return raw;
    }

    /// <summary>
    /// Tests a single station against every wall in the lookup and collects the id of each
    /// qualifying wall that covers it. With a null lookup it reports no hit, whereas the
    /// multi-sample helpers report one clear sample in that case.
    /// </summary>
    private static void SampleOneStationOcclusion(double station, double hostDepth, long hostWallId, List<WallExteriorEdgeLookupItem> lookup, out bool hit, out List<long> hitIds)
    {
        hit = false;
        hitIds = new List<long>();
        if (lookup == null)
        {
            return;
        }

        foreach (var other in lookup)
        {
            // Only perpendicular walls other than the host count, and only those whose Depth
            // exceeds hostDepth by more than OrthoOcclusionDepthTolFt.
            if (other == null || other.WallId == hostWallId || !other.Perpendicular || other.Depth <= hostDepth + OrthoOcclusionDepthTolFt)
            {
                continue;
            }

            double otherMin = Math.Min(other.ProjStart, other.ProjEnd);
            double otherMax = Math.Max(other.ProjStart, other.ProjEnd);

            // The other wall's projected span is shrunk by a quarter of the tolerance at each end.
            // A station that only touches a wall's end therefore does not count as covered.
            if (station < otherMin + OrthoVisibilityTolFt * 0.25 || station > otherMax - OrthoVisibilityTolFt * 0.25)
            {
                continue;
            }

            hit = true;
            hitIds.Add(other.WallId);
        }
    }

    /// <summary>
    /// Works like SampleOpeningOcclusionInteriorAuto, but the caller supplies the trim at each end,
    /// which is raised to at least OrthoVisibilityTolFt. It then takes 9 samples. When the trimmed
    /// span collapses, it falls back to full-width sampling. A null lookup or direction yields one
    /// clear sample and no blocked ones, which callers treat as fully visible.
    /// </summary>
    private static void SampleOpeningOcclusionInteriorWithAllowance(double start, double end, double hostDepth, long hostWallId, List<WallExteriorEdgeLookupItem> lookup, XYZ outwardDirection, double endpointAllowance, out int clear, out int blocked, out List<long> occludingIds)
    {
        clear = 0;
        blocked = 0;
        occludingIds = new List<long>();
        var hitIds = new HashSet<long>();
        if (lookup == null || outwardDirection == null)
        {
            clear = 1;
            return;
        }

        double allowance = Math.Max(endpointAllowance, OrthoVisibilityTolFt);
        double startStation = Math.Min(start, end) + allowance;
        double endStation = Math.Max(start, end) - allowance;

        if (endStation <= startStation + OrthoVisibilityTolFt)
        {
            SampleOpeningOcclusionAuto(start, end, hostDepth, hostWallId, lookup, outwardDirection, out clear, out blocked, out occludingIds);
            return;
        }

        const int sampleCount = 9;
        for (int i = 0; i < sampleCount; i++)
        {
            double t = (double)i / (sampleCount - 1);
            double station = startStation + (endStation - startStation) * t;

            bool hit = false;
            foreach (var other in lookup)
            {
                if (other == null || other.WallId == hostWallId || !other.Perpendicular || other.Depth <= hostDepth + OrthoOcclusionDepthTolFt)
                {
                    continue;
                }

                double otherMin = Math.Min(other.ProjStart, other.ProjEnd);
                double otherMax = Math.Max(other.ProjStart, other.ProjEnd);
                if (station < otherMin + OrthoVisibilityTolFt * 0.25 || station > otherMax - OrthoVisibilityTolFt * 0.25)
                {
                    continue;
                }

                hit = true;
                hitIds.Add(other.WallId);
            }

            if (hit)
            {
                blocked++;
            }
            else
            {
                clear++;
            }
        }

        occludingIds = hitIds.ToList();
    }

    /// <summary>
    /// Takes 11 evenly spaced stations from start to end, both included. Example: 0 to 5 ft gives
    /// stations 0, 0.5, …, 5. A station is blocked when any qualifying wall covers it, and each
    /// occluder id is reported once through the HashSet. outwardDirection is only checked for null.
    /// </summary>
    private static void SampleOpeningOcclusionAuto(double start, double end, double hostDepth, long hostWallId, List<WallExteriorEdgeLookupItem> lookup, XYZ outwardDirection, out int clear, out int blocked, out List<long> occludingIds)
    {
        clear = 0;
        blocked = 0;
        occludingIds = new List<long>();
        var hitIds = new HashSet<long>();
        // A null lookup or direction yields clear = 1 and blocked = 0, so the caller classifies
        // the opening as FullyVisible.
        if (lookup == null || outwardDirection == null)
        {
            clear = 1;
            return;
        }

        const int sampleCount = 11;
        for (int i = 0; i < sampleCount; i++)
        {
            double t = (double)i / (sampleCount - 1);
            double station = start + (end - start) * t;

            bool hit = false;
            foreach (var other in lookup)
            {
                if (other == null || other.WallId == hostWallId || !other.Perpendicular || other.Depth <= hostDepth + OrthoOcclusionDepthTolFt)
                {
                    continue;
                }

                double otherMin = Math.Min(other.ProjStart, other.ProjEnd);
                double otherMax = Math.Max(other.ProjStart, other.ProjEnd);
                if (station < otherMin + OrthoVisibilityTolFt * 0.25 || station > otherMax - OrthoVisibilityTolFt * 0.25)
                {
                    continue;
                }

                hit = true;
                hitIds.Add(other.WallId);
            }

            if (hit)
            {
                blocked++;
            }
            else
            {
                clear++;
            }
        }

        occludingIds = hitIds.ToList();
    }

    /// <summary>
    /// Samples 9 stations over the opening with both ends trimmed, so that hits only near the edges
    /// do not count. The station test and the null handling are the same as in
    /// SampleOpeningOcclusionAuto.
    /// </summary>
    private static void SampleOpeningOcclusionInteriorAuto(double start, double end, double hostDepth, long hostWallId, List<WallExteriorEdgeLookupItem> lookup, XYZ outwardDirection, out int clear, out int blocked, out List<long> occludingIds)
    {
        clear = 0;
        blocked = 0;
        occludingIds = new List<long>();
        if (lookup == null || outwardDirection == null)
        {
            clear = 1;
            return;
        }

        double width = Math.Abs(end - start);
        // Trim 8% of the width from both ends, capped at 0.656167979ft (200mm)
        double innerTrim = Math.Max(OrthoVisibilityTolFt, Math.Min(width * 0.08, 0.6561679790026247));

        double startStation = Math.Min(start, end) + innerTrim;
        double endStation = Math.Max(start, end) - innerTrim;

        // An opening too narrow to keep an interior after trimming is sampled at full width
        // instead, with 11 untrimmed stations.
        if (endStation <= startStation + OrthoVisibilityTolFt)
        {
            SampleOpeningOcclusionAuto(start, end, hostDepth, hostWallId, lookup, outwardDirection, out clear, out blocked, out occludingIds);
            return;
        }

        var hitIds = new HashSet<long>();

        const int sampleCount = 9;
        for (int i = 0; i < sampleCount; i++)
        {
            double t = (double)i / (sampleCount - 1);
            double station = startStation + (endStation - startStation) * t;

            bool hit = false;
            foreach (var other in lookup)
            {
                if (other == null || other.WallId == hostWallId || !other.Perpendicular || other.Depth <= hostDepth + OrthoOcclusionDepthTolFt)
                {
                    continue;
                }

                double otherMin = Math.Min(other.ProjStart, other.ProjEnd);
                double otherMax = Math.Max(other.ProjStart, other.ProjEnd);
                if (station < otherMin + OrthoVisibilityTolFt * 0.25 || station > otherMax - OrthoVisibilityTolFt * 0.25)
                {
                    continue;
                }

                hit = true;
                hitIds.Add(other.WallId);
            }

            if (hit)
            {
                blocked++;
            }
            else
            {
                clear++;
            }
        }

        occludingIds = hitIds.ToList();
    }

    /// <summary>
    /// Writes one candidate wall's façade-visibility record to the log. The projected and visible
    /// stations are normalised to min and max before conversion, and a negative occluded length is
    /// logged as 0. Nothing is written when the log or the wall is null.
    /// </summary>
    private static void LogWallVisibilityCandidate(
        StringBuilder log,
        WallExteriorEdgeLookupItem wall,
        int intervalIndex,
        bool parallel,
        FacadeVisibilityCategoryAuto classification,
        double projectedStart,
        double projectedEnd,
        double visibleStart,
        double visibleEnd,
        double occludedLength,
        List<long> occludingWallIds,
        bool accepted,
        string reason)
    {
        if (log == null || wall == null)
        {
            return;
        }

        log.AppendLine("wallId=" + wall.WallId.ToString());
        log.AppendLine("intervalIndex=" + intervalIndex.ToString());
        log.AppendLine("parallelToFacade=" + (parallel ? "yes" : "no"));
        log.AppendLine("projectedStartStationMm=" + FtToMm(Math.Min(projectedStart, projectedEnd)).ToString());
        log.AppendLine("projectedEndStationMm=" + FtToMm(Math.Max(projectedStart, projectedEnd)).ToString());
        log.AppendLine("depthMm=" + FtToMm(wall.Depth).ToString());
        log.AppendLine("visibleStartStationMm=" + FtToMm(Math.Min(visibleStart, visibleEnd)).ToString());
        log.AppendLine("visibleEndStationMm=" + FtToMm(Math.Max(visibleStart, visibleEnd)).ToString());
        log.AppendLine("occludedLengthMm=" + FtToMm(Math.Max(0.0, occludedLength)).ToString());
        log.AppendLine("occludingWallIds=" + (occludingWallIds != null ? string.Join(",", occludingWallIds) : string.Empty));
        log.AppendLine("visibilityClassification=" + classification.ToString());
        log.AppendLine("acceptedIntoFacadeSet=" + (accepted ? "yes" : "no"));
        log.AppendLine("reason=" + (reason ?? string.Empty));
    }

    /// <summary>
    /// Writes the standard block for one opening record. The three extra lines appear only for a
    /// PartiallyOccluded rejection, the only case in this file that sets PartialOpeningRejected.
    /// </summary>
    private static void LogOpeningVisibility(StringBuilder log, OpeningVisibilityRecord ov)
    {
        if (log == null || ov == null)
        {
            return;
        }

        log.AppendLine();
        log.AppendLine("OPENING VISIBILITY ANALYSIS");
        log.AppendLine("---------------------------");
        log.AppendLine("openingId=" + ov.OpeningId.ToString());
        log.AppendLine("hostWallId=" + ov.HostWallId.ToString());
        log.AppendLine("openingType=" + ov.OpeningType);
        log.AppendLine("startStationMm=" + FtToMm(ov.StartStation).ToString());
        log.AppendLine("endStationMm=" + FtToMm(ov.EndStation).ToString());
        log.AppendLine("widthMm=" + FtToMm(ov.WidthFt).ToString());
        log.AppendLine("hostVisibleIntervalStartMm=" + FtToMm(ov.HostIntervalStartFt).ToString());
        log.AppendLine("hostVisibleIntervalEndMm=" + FtToMm(ov.HostIntervalEndFt).ToString());
        log.AppendLine("occludedLengthMm=" + FtToMm(ov.OccludedLengthFt).ToString());
        log.AppendLine("visibleLengthMm=" + FtToMm(ov.VisibleLengthFt).ToString());
        log.AppendLine("visibilityRatio=" + ov.VisibilityRatio.ToString("0.000"));
        log.AppendLine("occludingElementIds=" + string.Join(",", ov.OccludingElementIds));
        log.AppendLine("classification=" + ov.Classification.ToString());
        log.AppendLine("acceptedIntoOpeningChain=" + (ov.AcceptedIntoOpeningChain ? "yes" : "no"));
        log.AppendLine("rejectionReason=" + (ov.RejectionReason ?? string.Empty));
        if (ov.PartialOpeningRejected)
        {
            log.AppendLine("partialOpeningRejected=yes");
            log.AppendLine("bothReferencesExcluded=yes");
            log.AppendLine("reason=410-partial-opening-occlusion-rule");
        }
    }
}
