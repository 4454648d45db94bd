/*
 * Builds one Revit linear dimension chain along a side-level line that runs through wall openings
 * and ends at two chain-end wall faces. TryCreateSideLevelOpeningDimension turns each opening
 * insert into one or more stations: positions projected onto perpDir, each paired with a
 * Reference. It gets these from the family's left/right references, from width-based marker
 * references, or from a single marker at the insert position. The stations are sorted and
 * deduplicated to the millimetre, and a diagnostic text is built.
 * BuildOpeningReferenceArrayWithRunBreaks then orders the references run by run before
 * CreateLinearDimension places the dimension. The ref counters are shared with the caller and only
 * ever increase here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        private static bool TryCreateSideLevelOpeningDimension(
            Document doc,
            View activeView,
            Line openingsLine,
            XYZ baseStart,
            XYZ baseEnd,
            WallFace firstFace,
            WallFace lastFace,
            XYZ perpDir,
            XYZ stackOutward,
            List<SideOpeningInsert> sideOpeningInserts,
            DimensionType dimensionType,
            ref int realOpeningRefsUsed,
            ref int fallbackMarkerRefsUsed,
            out string diag,
            out string failReason)
        {
            // Both outs are cleared first; diag stays null on the two early input failures and is
            // filled on every later return.
            diag = null; failReason = null;
            if (openingsLine == null || firstFace == null || lastFace == null || perpDir == null)
            {
                failReason = "invalid side opening inputs"; return false;
            }
            if (sideOpeningInserts == null || sideOpeningInserts.Count < 1)
            {
                failReason = "no opening inserts"; return false;
            }
            var stations = new List<OpeningStationRecord>();
            // A face without a Reference gets wall id 0 rather than failing; the station is still
            // added with a null Ref and is skipped later when references are collected.
            long firstFaceWallId = firstFace.Reference != null ? GalroLiaElementIdCompat.GetValue(firstFace.Reference.ElementId) : 0L;
            long lastFaceWallId = lastFace.Reference != null ? GalroLiaElementIdCompat.GetValue(lastFace.Reference.ElementId) : 0L;
            // The two chain-end faces are always seeded first, so the station list holds at least
            // two entries before any opening is processed.
            stations.Add(new OpeningStationRecord
            {
                Ref = firstFace.Reference,
                Station = firstFace.Position.DotProduct(perpDir),
                Source = "chain-end",
                HostWallId = firstFaceWallId,
                CurtainWallId = 0,
                OriginType = "chain-end",
                FacadeRunIndex = -1
            });
            stations.Add(new OpeningStationRecord
            {
                Ref = lastFace.Reference,
                Station = lastFace.Position.DotProduct(perpDir),
                Source = "chain-end",
                HostWallId = lastFaceWallId,
                CurtainWallId = 0,
                OriginType = "chain-end",
                FacadeRunIndex = -1
            });

            // Element ids already expanded; a host element listed twice yields stations only once.
            var seen = new HashSet<long>();
            int insertRefsUsed = 0;
            foreach (var opening in sideOpeningInserts)
            {
                if (opening == null) continue;

                // Run-extent inserts bypass the duplicate check and the counters. Each adds
                // exactly one station at its own position, or none when its reference or position
                // is missing.
                if (string.Equals(opening.SourceKind, "run-extent", StringComparison.Ordinal))
                {
                    if (opening.Reference == null || opening.Position == null)
                        continue;
                    stations.Add(new OpeningStationRecord
                    {
                        Ref = opening.Reference,
                        Station = opening.Position.DotProduct(perpDir),
                        Source = "run-extent",
                        HostWallId = opening.HostWallId,
                        CurtainWallId = 0,
                        OriginType = "run-extent",
                        FacadeRunIndex = opening.FacadeRunIndex
                    });
                    continue;
                }

                // Three fallbacks are tried in order: the family's left/right references, then two
                // width-based markers, then a single marker at Position. Each branch that succeeds
                // continues, so only one is used per insert.
                if (opening.HostElement != null)
                {
                    long eid = GalroLiaElementIdCompat.GetValue(opening.HostElement.Id);
                    if (!seen.Add(eid))
                        continue;

                    if (TryGetFamilyOpeningReferences(
                        opening.HostElement,
                        perpDir,
                        out var lr,
                        out var rr))
                    {
                        // If a reference has no plan point, the insert position is used for both
                        // sides; both stations then share one station and the dedup step keeps one
                        // of them.
                        var leftPlan = GetReferencePlanPoint(lr) ?? opening.Position;
                        var rightPlan = GetReferencePlanPoint(rr) ?? opening.Position;
                        stations.Add(new OpeningStationRecord
                        {
                            Ref = lr,
                            Station = leftPlan.DotProduct(perpDir),
                            Source = opening.SourceKind ?? "door",
                            HostWallId = opening.HostWallId,
                            CurtainWallId = 0,
                            OriginType = "family-left-reference",
                            FacadeRunIndex = opening.FacadeRunIndex
                        });
                        stations.Add(new OpeningStationRecord
                        {
                            Ref = rr,
                            Station = rightPlan.DotProduct(perpDir),
                            Source = opening.SourceKind ?? "door",
                            HostWallId = opening.HostWallId,
                            CurtainWallId = 0,
                            OriginType = "family-right-reference",
                            FacadeRunIndex = opening.FacadeRunIndex
                        });
                        // Both counters count references, not openings, so one door adds 2.
                        realOpeningRefsUsed += 2;
                        insertRefsUsed += 2;
                        continue;
                    }

                    // Reached only when the family references are unavailable. A non-positive
                    // width, or a host without a LocationPoint, drops through to the single-marker
                    // path at Position.
                    var w = GetFamilyWidth(opening.HostElement);
                    if (w > 0)
                    {
                        var loc = opening.HostElement.Location as LocationPoint;
                        if (loc != null)
                        {
                            // The insertion point is flattened to Z = 0 so the half-width offsets
                            // along perpDir stay in plan. For example, with w = 3 ft the markers
                            // sit 1.5 ft either side of the centre.
                            var center = new XYZ(loc.Point.X, loc.Point.Y, 0);
                            var left = center - perpDir * (w / 2.0);
                            var right = center + perpDir * (w / 2.0);
                            // The list length is recorded before each marker call so that only the
                            // stations this call added receive host-wall and run metadata.
                            int before0 = stations.Count;
                            TryAddOpeningMarkerRefStation(
                                doc,
                                activeView,
                                left,
                                stackOutward,
                                perpDir,
                                opening.SourceKind ?? "door",
                                stations,
                                ref fallbackMarkerRefsUsed);
                            AnnotateNewOpeningStations(
                                stations,
                                before0,
                                opening.HostWallId,
                                0,
                                "fallback-marker",
                                opening.FacadeRunIndex);
                            int before1 = stations.Count;
                            TryAddOpeningMarkerRefStation(
                                doc,
                                activeView,
                                right,
                                stackOutward,
                                perpDir,
                                opening.SourceKind ?? "door",
                                stations,
                                ref fallbackMarkerRefsUsed);
                            AnnotateNewOpeningStations(
                                stations,
                                before1,
                                opening.HostWallId,
                                0,
                                "fallback-marker",
                                opening.FacadeRunIndex);
                            // Counting from before0 includes both the left and right markers; each
                            // marker call may add zero or one station.
                            insertRefsUsed += stations.Count - before0;
                            continue;
                        }
                    }
                }

                if (opening.Position != null)
                {
                    int before = stations.Count;
                    TryAddOpeningMarkerRefStation(
                        doc,
                        activeView,
                        opening.Position,
                        stackOutward,
                        perpDir,
                        opening.SourceKind ?? "curtain-span",
                        stations,
                        ref fallbackMarkerRefsUsed);
                    // Curtain-span markers record the host wall id as their curtain wall id too;
                    // other fallback markers get 0 there.
                    bool isCurtainSpan = string.Equals(opening.SourceKind, "curtain-span", StringComparison.Ordinal);
                    AnnotateNewOpeningStations(
                        stations,
                        before,
                        opening.HostWallId,
                        isCurtainSpan ? opening.HostWallId : 0,
                        isCurtainSpan ? "curtain-span-marker" : "fallback-marker",
                        opening.FacadeRunIndex);
                    insertRefsUsed += stations.Count - before;
                }
            }

            int rawRefsBeforeDedup = stations.Count;
            // Stations are sorted and then grouped by their station rounded to whole millimetres
            // (feet × 304.8). GroupBy keeps the order in which keys first appear, so the result
            // stays sorted. For example, 10.0000 ft and 10.0010 ft give 3048.0 and 3048.3 mm, both
            // keys are "3048", and only one station survives, picked by OpeningStationDedupRank.
            stations = stations
                .OrderBy(s => s.Station)
                .GroupBy(s => System.Math.Round(s.Station * 304.8, 0).ToString())
                .Select(g => g.OrderBy(s => OpeningStationDedupRank(s)).First())
                .ToList();
            int dedupedRefsTotal = stations.Count;

            var diagSb = new System.Text.StringBuilder();
            // Every length in the diagnostic is converted from feet to whole millimetres; the line
            // start and end are reported before the opening offset is applied.
            diagSb.AppendLine($"  sideLevelOpenings: refsBeforeDedup={rawRefsBeforeDedup}, refsAfterDedup={dedupedRefsTotal}, openingInsertRefs={insertRefsUsed}, openingOffsetMm={System.Math.Round(StackOpeningsOffsetFt * 304.8, 0)}, openingLineStartMm=({System.Math.Round(baseStart.X * 304.8, 0)},{System.Math.Round(baseStart.Y * 304.8, 0)}) +offset, openingLineEndMm=({System.Math.Round(baseEnd.X * 304.8, 0)},{System.Math.Round(baseEnd.Y * 304.8, 0)}) +offset");
            diagSb.Append("  orderedOpeningStationsMm=[");
            for (int di = 0; di < stations.Count; di++)
            {
                if (di > 0) diagSb.Append(",");
                diagSb.Append(System.Math.Round(stations[di].Station * 304.8, 0));
                if (!string.IsNullOrEmpty(stations[di].Source))
                    diagSb.Append("(").Append(stations[di].Source).Append(")");
            }
            diagSb.AppendLine("]");

            // Fewer than two distinct stations cannot form a dimension segment, for example when
            // both chain ends and every opening collapse to one millimetre.
            if (dedupedRefsTotal < 2)
            {
                failReason = "opening refs < 2 after dedup";
                diag = diagSb.ToString().TrimEnd();
                return false;
            }
            // Run-extent stations count as non-chain-end here, so a chain made only of faces and
            // run extents still passes this check.
            if (!stations.Any(s => !string.Equals(s.Source, "chain-end", StringComparison.Ordinal)))
            {
                failReason = "only chain-end refs, no openings";
                diag = diagSb.ToString().TrimEnd();
                return false;
            }

            var orderedRa = BuildOpeningReferenceArrayWithRunBreaks(stations);
            // The dimension is drawn along openingsLine as passed in; the stations only decide
            // which references go into it and in what order.
            var created = CreateLinearDimension(doc, activeView, openingsLine, orderedRa, dimensionType);
            if (created == null)
            {
                failReason = "CreateLinearDimension returned null";
                diag = diagSb.ToString().TrimEnd();
                return false;
            }
            diagSb.AppendLine("  created exactly one side-level opening chain");
            diag = diagSb.ToString().TrimEnd();
            return true;
        }
        /// <summary>
        /// Lower rank wins within a millimetre group: a chain-end face beats a run extent, and a
        /// run extent beats any opening or marker reference. A null record ranks last.
        /// </summary>
        private static int OpeningStationDedupRank(OpeningStationRecord s)
        {
            if (s == null) return 9;
            if (string.Equals(s.Source, "chain-end", StringComparison.Ordinal)) return 0;
            if (string.Equals(s.Source, "run-extent", StringComparison.Ordinal)) return 1;
            return 2;
        }


        /// <summary>
        /// Overwrites metadata on every record from fromIndex to the end of the list, so it must
        /// run right after the add call whose stations it labels, before anything else is appended.
        /// </summary>
        private static void AnnotateNewOpeningStations(
            List<OpeningStationRecord> stations,
            int fromIndex,
            long hostWallId,
            long curtainWallId,
            string originType,
            int facadeRunIndex)
        {
            if (stations == null) return;
            for (int i2 = fromIndex; i2 < stations.Count; i2++)
            {
                stations[i2].HostWallId = hostWallId;
                stations[i2].CurtainWallId = curtainWallId;
                stations[i2].OriginType = originType;
                stations[i2].FacadeRunIndex = facadeRunIndex;
            }
        }

        /// <summary>
        /// Orders references run by run instead of purely by station. The optional leading chain
        /// end comes first. Each facade run then contributes its first extent, its openings and its
        /// last extent, and the optional trailing chain end comes last.
        /// </summary>
        private static ReferenceArray BuildOpeningReferenceArrayWithRunBreaks(List<OpeningStationRecord> stations)
        {
            var refArray = new ReferenceArray();
            if (stations == null || stations.Count < 1) return refArray;

            // Stations closer together than this tolerance, in feet, count as one point, both when
            // skipping near-duplicates and when deciding whether a chain end lies outside the
            // runs.
            double openingRunHostWallLineToleranceFt = MainOpeningWallLineToleranceFt;
            // For each run index, these hold the run-extent stations with the lowest and the
            // highest station.
            var firstRunExtentPerRun = new Dictionary<int, OpeningStationRecord>();
            var lastRunExtentPerRun = new Dictionary<int, OpeningStationRecord>();
            foreach (var s in stations)
            {
                if (s == null || s.Ref == null) continue;
                if (s.FacadeRunIndex < 0) continue;
                if (!string.Equals(s.Source, "run-extent", StringComparison.Ordinal))
                    continue;
                if (!firstRunExtentPerRun.TryGetValue(s.FacadeRunIndex, out var f) || s.Station < f.Station)
                    firstRunExtentPerRun[s.FacadeRunIndex] = s;
                if (!lastRunExtentPerRun.TryGetValue(s.FacadeRunIndex, out var l) || s.Station > l.Station)
                    lastRunExtentPerRun[s.FacadeRunIndex] = s;
            }

            // Stations with a null Ref are left out of both lists and so never reach the
            // ReferenceArray.
            var chainEnds = new List<OpeningStationRecord>();
            var others = new List<OpeningStationRecord>();
            foreach (var s in stations)
            {
                if (s == null || s.Ref == null) continue;
                if (string.Equals(s.Source, "chain-end", StringComparison.Ordinal))
                    chainEnds.Add(s);
                else if (!string.Equals(s.Source, "run-extent", StringComparison.Ordinal))
                    others.Add(s);
            }
            chainEnds = chainEnds.OrderBy(s => s.Station).ToList();

            // Runs are known either from their extents or from opening stations that carry a
            // non-negative run index.
            var allRunIndices = new HashSet<int>(firstRunExtentPerRun.Keys);
            foreach (var o in others)
                if (o.FacadeRunIndex >= 0) allRunIndices.Add(o.FacadeRunIndex);

            var consumedStations = new List<OpeningStationRecord>();
            // Appends a station unless it lies within tolerance of the last one appended. Only the
            // immediately previous station is compared, so order of calls matters.
            Action<OpeningStationRecord> appendSegmentStation = station =>
            {
                if (station == null || station.Ref == null) return;
                if (consumedStations.Count > 0 &&
                    Math.Abs(consumedStations[consumedStations.Count - 1].Station - station.Station) < openingRunHostWallLineToleranceFt)
                    return;
                consumedStations.Add(station);
            };
            // A run sorts by its lowest run-extent station, or, when it has no extent, by the
            // lowest station among its openings.
            Func<int, double> runSortStation = runIdx =>
            {
                if (firstRunExtentPerRun.TryGetValue(runIdx, out var runFirst))
                    return runFirst.Station;
                double minStation = double.MaxValue;
                foreach (var o in others)
                    if (o.FacadeRunIndex == runIdx && o.Station < minStation)
                        minStation = o.Station;
                return minStation;
            };

            // Without any run indices the chain is simply: first chain end, all openings by
            // station, last chain end.
            if (allRunIndices.Count == 0)
            {
                if (chainEnds.Count >= 1)
                    appendSegmentStation(chainEnds[0]);
                foreach (var o in others.OrderBy(o => o.Station))
                    appendSegmentStation(o);
                if (chainEnds.Count >= 2)
                    appendSegmentStation(chainEnds[chainEnds.Count - 1]);
            }
            else
            {
                var sortedRunIndices = allRunIndices
                    .OrderBy(runSortStation)
                    .ToList();

                // The reference marking where the first run starts: its lowest extent, or else its
                // lowest opening station.
                OpeningStationRecord firstRunRef = null;
                if (firstRunExtentPerRun.ContainsKey(sortedRunIndices[0]))
                    firstRunRef = firstRunExtentPerRun[sortedRunIndices[0]];
                else
                {
                    foreach (var o in others)
                        if (o.FacadeRunIndex == sortedRunIndices[0])
                        {
                            if (firstRunRef == null || o.Station < firstRunRef.Station)
                                firstRunRef = o;
                        }
                }

                // The leading chain end is added only if it lies more than one tolerance before
                // the first run start; otherwise the run's own reference stands for that end.
                if (chainEnds.Count >= 1 && firstRunRef != null &&
                    chainEnds[0].Station < firstRunRef.Station - openingRunHostWallLineToleranceFt)
                {
                    appendSegmentStation(chainEnds[0]);
                }

                for (int s = 0; s < sortedRunIndices.Count; s++)
                {
                    int idx = sortedRunIndices[s];

                    OpeningStationRecord first = null;
                    OpeningStationRecord last = null;
                    if (firstRunExtentPerRun.TryGetValue(idx, out var f)) first = f;
                    lastRunExtentPerRun.TryGetValue(idx, out last);

                    // Normalizes the pair so that first is the lower station and a run with only
                    // one extent uses it for both ends.
                    if (first != null && last != null && last.Station < first.Station)
                    { var tmp = first; first = last; last = tmp; }
                    else if (first != null && last == null) last = first;
                    else if (first == null && last != null) first = last;

                    if (first != null) appendSegmentStation(first);

                    // Openings of this run are kept only within the extent span widened by one
                    // tolerance on each side. A run with no extents keeps all of its openings.
                    var candidateLocals = new List<OpeningStationRecord>();
                    foreach (var o in others)
                    {
                        if (o.FacadeRunIndex != idx) continue;
                        if (first != null && last != null)
                        {
                            double lo = Math.Min(first.Station, last.Station);
                            double hi = Math.Max(first.Station, last.Station);
                            if (o.Station < lo - openingRunHostWallLineToleranceFt ||
                                o.Station > hi + openingRunHostWallLineToleranceFt)
                                continue;
                        }
                        candidateLocals.Add(o);
                    }

                    foreach (var o in candidateLocals.OrderBy(o => o.Station))
                    {
                        appendSegmentStation(o);
                    }

                    // If last equals first, or lies within tolerance of the previous station,
                    // appendSegmentStation skips it.
                    if (last != null) appendSegmentStation(last);
                }

                // The trailing end of the last run is its highest extent, else its lowest extent,
                // else its highest opening station.
                OpeningStationRecord lastRunRef = null;
                int lastRunIdx = sortedRunIndices[sortedRunIndices.Count - 1];
                if (lastRunExtentPerRun.ContainsKey(lastRunIdx))
                    lastRunRef = lastRunExtentPerRun[lastRunIdx];
                else if (firstRunExtentPerRun.ContainsKey(lastRunIdx))
                    lastRunRef = firstRunExtentPerRun[lastRunIdx];
                else
                {
                    foreach (var o in others)
                        if (o.FacadeRunIndex == lastRunIdx)
                        {
                            if (lastRunRef == null || o.Station > lastRunRef.Station)
                                lastRunRef = o;
                        }
                }
                // As with the leading end, the last chain end is added only when it extends more
                // than one tolerance past the last run.
                if (chainEnds.Count >= 2 && lastRunRef != null &&
                    chainEnds[chainEnds.Count - 1].Station > lastRunRef.Station + openingRunHostWallLineToleranceFt)
                {
                    appendSegmentStation(chainEnds[chainEnds.Count - 1]);
                }
            }

            foreach (var s in consumedStations)
                refArray.Append(s.Ref);
            return refArray;
        }

        /// <summary>
        /// Adds at most one station, and only when the marker call both returned a reference and
        /// raised the counter. The station is the flattened position projected onto stationAxis.
        /// Host wall, curtain wall, origin type and run index are left at their defaults for the
        /// caller to set through AnnotateNewOpeningStations.
        /// </summary>
        private static void TryAddOpeningMarkerRefStation(
            Document doc,
            View activeView,
            XYZ position,
            XYZ openingsPerpDir,
            XYZ stationAxis,
            string sourceType,
            List<OpeningStationRecord> stations,
            ref int fallbackMarkerRefsUsed)
        {
            if (position == null || stations == null) return;
            var refs = new List<Reference>();
            int before = fallbackMarkerRefsUsed;
            TryAddOpeningMarkerRef(doc, activeView, position, openingsPerpDir, refs, ref fallbackMarkerRefsUsed);
            if (refs.Count < 1 || fallbackMarkerRefsUsed <= before) return;
            stations.Add(new OpeningStationRecord
            {
                Ref = refs[0],
                Station = new XYZ(position.X, position.Y, 0).DotProduct(stationAxis),
                Source = sourceType
            });
        }
    }
}
