/*
 * Extends a south facade's dimension chain past its current ends by walking wall-to-wall from the
 * terminal walls. BuildNorthWallLookup projects every straight wall onto a station axis and an
 * outward axis. ExtendSouthFacadeOneStepV5 then runs WalkSouthTerminal once for the start and once
 * for the end, with the same known-id set, wall lists and range variables. Each walk takes up to
 * two hops: FindConnectedToFrontier gathers touching walls, TryValidateSouthContinuation
 * classifies them, and the best candidate by priority is added to the chain or opening list. If
 * walls were added but neither end grew by more than 150 mm, the lists are restored from
 * snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto
    {
        // ====================================================================
        // Walk helpers
        // ====================================================================

        private static double MinDistanceToFrontier(WallLookupEntry cand, HashSet<long> frontier, List<WallLookupEntry> lookup)
        {
            // Starts at double.MaxValue, so a candidate with no frontier wall present in lookup
            // reports MaxValue rather than zero.
            double d = double.MaxValue;
            foreach (WallLookupEntry other in lookup)
            {
                // Frontier membership is checked by id against the lookup entries, so frontier ids
                // without a lookup entry add no distance.
                if (other == null || !frontier.Contains(other.WallId)) continue;
                // Keeps the smallest of the four endpoint-to-endpoint distances over all frontier
                // walls.
                d = Math.Min(d, MinEndpointDistance(cand, other));
            }

            return d;
        }
        private static bool IsFullyCoveredByMoreOutwardParallel(WallLookupEntry cand, List<WallLookupEntry> lookup, XYZ outwardDirection)
        {
            // Orders the candidate's station interval so the containment test below does not
            // depend on endpoint order.
            double candMin = Math.Min(cand.Sa, cand.Sb);
            double candMax = Math.Max(cand.Sa, cand.Sb);
            foreach (WallLookupEntry other in lookup)
            {
                if (other == null || other.WallId == cand.WallId) continue;
                if (!other.IsParallel) continue;
                // Only parallel walls whose outward centre lies strictly further out (by more than
                // 1e-6 ft) can cover the candidate; equal or inward walls are skipped.
                if (other.CenterOut <= cand.CenterOut + 1e-6) continue;
                double otherMin = Math.Min(other.Sa, other.Sb);
                double otherMax = Math.Max(other.Sa, other.Sb);
                // Containment with 1e-6 slack on both ends. For example, a candidate spanning
                // stations 2..4 inside an outward wall spanning 1..5 returns true, while 0.5..4
                // would not.
                if (candMin >= otherMin - 1e-6 && candMax <= otherMax + 1e-6) return true;
            }
            // No other wall both lies further out and spans the candidate's whole station range.
            return false;
        }

        private static List<WallLookupEntry> FindConnectedToFrontier(HashSet<long> frontier, List<WallLookupEntry> lookup, HashSet<long> known, double tol)
        {
            // Resolves frontier ids to lookup entries once, so the inner loop does not rescan
            // lookup for every candidate.
            List<WallLookupEntry> frontierWalls = lookup.Where(w => w != null && frontier.Contains(w.WallId)).ToList();
            List<WallLookupEntry> results = new List<WallLookupEntry>();
            // Guards against the same wall id appearing twice in lookup, so a wall is returned at
            // most once.
            HashSet<long> seen = new HashSet<long>();
            foreach (WallLookupEntry candidate in lookup)
            {
                if (candidate == null) continue;
                // Walls already in the facade lists and the current frontier walls themselves are
                // never offered as continuations.
                if (known.Contains(candidate.WallId)) continue;
                if (frontier.Contains(candidate.WallId)) continue;
                if (!seen.Add(candidate.WallId)) continue;
                // With an empty frontier, minDist stays at MaxValue and nothing is returned.
                double minDist = double.MaxValue;
                foreach (WallLookupEntry f in frontierWalls)
                {
                    double d = MinEndpointDistance(candidate, f);
                    if (d < minDist) minDist = d;
                }
                // A candidate counts as connected when any of its endpoints lies within tol of any
                // endpoint of any frontier wall.
                if (minDist <= tol) results.Add(candidate);
            }
            return results;
        }

        private static double MinEndpointDistance(WallLookupEntry a, WallLookupEntry b)
        {
            // Compares all four endpoint pairings, so touching is detected whichever way either
            // wall's curve runs. Midpoint and T-junction contacts are not measured.
            return Math.Min(
                Math.Min(a.A.DistanceTo(b.A), a.A.DistanceTo(b.B)),
                Math.Min(a.B.DistanceTo(b.A), a.B.DistanceTo(b.B)));
        }

        /// <summary>
        /// Builds one entry per straight wall, with station values along stationAxis and offsets
        /// along outwardDirection. The result feeds the south walk.
        /// </summary>
        private static List<WallLookupEntry> BuildNorthWallLookup(
            List<StraightWallLookupEntry> all,
            XYZ stationAxis,
            XYZ outwardDirection)
        {
            List<WallLookupEntry> lookup = new List<WallLookupEntry>();
            // A null input yields an empty lookup, which leaves every later walk with no
            // candidates.
            if (all == null) return lookup;
            foreach (StraightWallLookupEntry e in all)
            {
                // Entries lacking a wall or curve are dropped here, so later code can dereference
                // Entry.Wall and the endpoints.
                if (e == null || e.Wall == null || e.Curve == null) continue;
                XYZ p0 = Flatten(e.Curve.GetEndPoint(0));
                XYZ p1 = Flatten(e.Curve.GetEndPoint(1));
                // Station positions of the two flattened endpoints. They are stored ordered, so Sa
                // is always the lower station.
                double s1 = p0.DotProduct(stationAxis);
                double s2 = p1.DotProduct(stationAxis);
                // Outward positions of the endpoints. CenterOut is their average: endpoints at 3
                // and 5 give 4.
                double o1 = p0.DotProduct(outwardDirection);
                double o2 = p1.DotProduct(outwardDirection);
                // Absolute values make both classifications independent of which way the wall's
                // curve was drawn.
                double dotStation = Math.Abs(e.Direction.DotProduct(stationAxis));
                double dotOut = Math.Abs(e.Direction.DotProduct(outwardDirection));
                bool parallel = dotStation >= ParallelDotMin;
                // A wall counts as perpendicular when it runs close enough to the outward axis, or
                // when it is neither parallel nor better aligned with the station axis than 0.2.
                bool perp = dotOut >= ParallelDotMin || (!parallel && dotStation < 0.2);
                // Overrides geometry. A wall with an opening is always treated as parallel, and a
                // curtain wall without an opening as perpendicular. HasOpening takes precedence
                // when both are set.
                if (e.HasOpening) { parallel = true; perp = false; }
                else if (e.IsCurtain) { parallel = false; perp = true; }
                lookup.Add(new WallLookupEntry
                {
                    Entry = e,
                    WallId = GalroLiaElementIdCompat.GetValue(e.Wall.Id),
                    Direction = e.Direction,
                    A = p0,
                    B = p1,
                    Sa = Math.Min(s1, s2),
                    Sb = Math.Max(s1, s2),
                    CenterOut = (o1 + o2) * 0.5,
                    Ao = o1,
                    Bo = o2,
                    IsParallel = parallel,
                    IsPerpendicular = perp
                });
            }
            return lookup;
        }

        private static bool ExtendSouthFacadeOneStepV5(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            FullStackDimensionCommandV5.FullStackV5Logger logger)
        {
            // Without a logger, the lines go into a throwaway builder, so the rest of the method
            // can log unconditionally.
            StringBuilder log = logger != null ? logger.Builder : new StringBuilder();
            List<long> originalChainIds = chainWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)).ToList();
            List<long> originalOpeningIds = openingWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)).ToList();
            // Snapshots of the caller's lists, taken before any walk mutates them, so a rollback
            // can put back exactly the original walls in their order.
            List<Wall> originalChainSpanSnapshot = chainWalls.Where(w => w != null).ToList();
            List<Wall> originalOpeningSpanSnapshot = openingWalls.Where(w => w != null).ToList();

            log.AppendLine();
            log.AppendLine("SOUTH FACADE EXTENSION");
            log.AppendLine("----------------------");
            log.AppendLine("originalChainWallIds=" + string.Join(",", originalChainIds));
            log.AppendLine("originalOpeningWallIds=" + string.Join(",", originalOpeningIds));

            // The lookup is built once from every straight wall the collector returns for this
            // document and plan, and is shared by both terminal walks.
            List<WallLookupEntry> lookup = BuildNorthWallLookup(
                CollectStraightWallsAuto(doc, plan),
                stationAxis,
                outwardDirection);

            double stationMinimum, stationMaximum;
            // Current extent of the chain and opening walls along the station axis. stationMinimum
            // and stationMaximum are passed by ref into both walks and updated as walls are
            // accepted.
            GetWallsStationRange(chainWalls, openingWalls, stationAxis, out stationMinimum, out stationMaximum);
            double originalStartMinimum = stationMinimum;
            double originalEndMaximum = stationMaximum;
            log.AppendLine("originalStartMm=" + FtToMm(originalStartMinimum).ToString());
            log.AppendLine("originalEndMm=" + FtToMm(originalEndMaximum).ToString());
            log.AppendLine("unsupportedCurtainWallIds=" + SouthUnsupportedCurtainWallId.ToString());

            // The blacklisted id is excluded from seeding here and also rejected during
            // validation, so that wall can never start or join a walk.
            HashSet<long> southBlacklist = new HashSet<long> { SouthUnsupportedCurtainWallId };
            // Seeds for the start walk are computed from the range minimum, and seeds for the end
            // walk from the maximum.
            List<long> seedsStart = FindNearestWallIdsExcluding(chainWalls, openingWalls, stationAxis, stationMinimum, southBlacklist);
            List<long> seedsEnd = FindNearestWallIdsExcluding(chainWalls, openingWalls, stationAxis, stationMaximum, southBlacklist);

            if (logger != null)
            {
                logger.Flush();
            }

            // Every wall already in either list is known, so the walks cannot re-add it.
            HashSet<long> knownIds = new HashSet<long>(originalChainIds);
            foreach (long oid in originalOpeningIds) knownIds.Add(oid);

            List<long> newChainIds = new List<long>();
            List<long> newOpeningIds = new List<long>();

            // The start walk runs first. Its additions to known, the lists and the ref range are
            // visible to the end walk that follows.
            WalkSouthTerminal(
                "start", isStart: true,
                seedIds: seedsStart,
                lookup: lookup, known: knownIds,
                blacklist: southBlacklist,
                chainWalls: chainWalls, openingWalls: openingWalls,
                stationAxis: stationAxis, outwardDirection: outwardDirection,
                currentStart: ref stationMinimum, currentEnd: ref stationMaximum,
                addedChain: newChainIds, addedOpening: newOpeningIds,
                log: log);
            WalkSouthTerminal(
                "end", isStart: false,
                seedIds: seedsEnd,
                lookup: lookup, known: knownIds,
                blacklist: southBlacklist,
                chainWalls: chainWalls, openingWalls: openingWalls,
                stationAxis: stationAxis, outwardDirection: outwardDirection,
                currentStart: ref stationMinimum, currentEnd: ref stationMaximum,
                addedChain: newChainIds, addedOpening: newOpeningIds,
                log: log);

            // True if either walk added a chain or opening wall. A facade-bridge choice adds to
            // neither list, so it alone does not count.
            bool extensionApplied = newChainIds.Count > 0 || newOpeningIds.Count > 0;

            double stationAfterExtMinimum, stationAfterExtMaximum;
            // The range is recomputed from the actual lists rather than taken from the walk
            // variables, which a bridge wall can widen without adding to any list.
            GetWallsStationRange(chainWalls, openingWalls, stationAxis, out stationAfterExtMinimum, out stationAfterExtMaximum);
            double attemptedStartMinimum = stationAfterExtMinimum;
            double attemptedEndMaximum = stationAfterExtMaximum;
            // 150 mm in feet (about 0.492 ft). An end counts as expanded only if it moved outward
            // by more than this.
            const double ExtensionEpsFt = 150.0 / 304.8; // 150 mm
            // Example: original minimum 10.0 ft, new minimum 9.4 ft; 9.4 < 10.0 - 0.492, so the
            // start expanded.
            bool stationExpandedAtStart = stationAfterExtMinimum < originalStartMinimum - ExtensionEpsFt;
            bool stationExpandedAtEnd = stationAfterExtMaximum > originalEndMaximum + ExtensionEpsFt;
            bool addedWallsRolledBack = false;
            // Added walls that leave both ends within 150 mm of the original extent are undone.
            // Only the lists are restored; knownIds keeps the visited ids.
            if (extensionApplied && !stationExpandedAtStart && !stationExpandedAtEnd)
            {
                RestoreWallListExact(chainWalls, originalChainSpanSnapshot);
                RestoreWallListExact(openingWalls, originalOpeningSpanSnapshot);
                addedWallsRolledBack = true;
                // Recomputed after the restore, so the extended* lines log the restored range
                // while the attempted* values keep the pre-rollback range.
                GetWallsStationRange(chainWalls, openingWalls, stationAxis, out stationAfterExtMinimum, out stationAfterExtMaximum);
            }

            // Reported success requires that something was added and then kept.
            bool effectiveExtensionApplied = !addedWallsRolledBack && extensionApplied;

            // After a rollback, the added-id lines are logged empty, since the lists no longer
            // contain those walls.
            log.AppendLine("addedChainWallIds=" + (addedWallsRolledBack ? string.Empty : string.Join(",", newChainIds)));
            log.AppendLine("addedOpeningWallIds=" + (addedWallsRolledBack ? string.Empty : string.Join(",", newOpeningIds)));
            log.AppendLine("extendedStartMm=" + FtToMm(stationAfterExtMinimum).ToString());
            log.AppendLine("extendedEndMm=" + FtToMm(stationAfterExtMaximum).ToString());
            log.AppendLine("southExtensionApplied=" + (effectiveExtensionApplied ? "yes" : "no"));
            if (!effectiveExtensionApplied)
            {
                if (addedWallsRolledBack)
                    log.AppendLine("southExtensionReason=no-op extension rolled back (no terminal station expansion)");
                else
                    log.AppendLine("southExtensionReason=no valid local continuation");
            }
            log.AppendLine("extentExpandedAtStart=" + (stationExpandedAtStart ? "yes" : "no"));
            log.AppendLine("extentExpandedAtEnd=" + (stationExpandedAtEnd ? "yes" : "no"));

            log.AppendLine();
            log.AppendLine("NO-OP FACADE EXTENSION GUARD");
            log.AppendLine("---------------------------");
            log.AppendLine("side=South");
            log.AppendLine("originalStartStationMm=" + FtToMm(originalStartMinimum).ToString());
            log.AppendLine("originalEndStationMm=" + FtToMm(originalEndMaximum).ToString());
            log.AppendLine("attemptedStartStationMm=" + FtToMm(attemptedStartMinimum).ToString());
            log.AppendLine("attemptedEndStationMm=" + FtToMm(attemptedEndMaximum).ToString());
            log.AppendLine("stationExpandedAtStart=" + (stationExpandedAtStart ? "yes" : "no"));
            log.AppendLine("stationExpandedAtEnd=" + (stationExpandedAtEnd ? "yes" : "no"));
            log.AppendLine("addedWallsRolledBack=" + (addedWallsRolledBack ? "yes" : "no"));
            log.AppendLine("noOpExtensionRolledBack=" + (addedWallsRolledBack ? "yes" : "no"));
            // These two lines are constant here. This method has no failure or fallback path of
            // its own.
            log.AppendLine("extendedSouthFailed=no");
            log.AppendLine("baselineSouthFallbackUsed=no");

            if (logger != null)
            {
                logger.Flush();
            }

            // The caller receives true only when the lists really grew and stayed grown.
            return effectiveExtensionApplied;
        }

        private static void WalkSouthTerminal(
            string terminalLabel,
            bool isStart,
            List<long> seedIds,
            List<WallLookupEntry> lookup,
            HashSet<long> known,
            HashSet<long> blacklist,
            IList<Wall> chainWalls,
            IList<Wall> openingWalls,
            XYZ stationAxis,
            XYZ outwardDirection,
            ref double currentStart,
            ref double currentEnd,
            List<long> addedChain,
            List<long> addedOpening,
            StringBuilder log)
        {
            // Blacklisted seeds are filtered out, and a null seed list gives an empty frontier,
            // which ends the walk before the first hop.
            HashSet<long> frontier = new HashSet<long>((seedIds ?? new List<long>()).Where(id => !blacklist.Contains(id)));
            bool openingAccepted = false;
            // At most two hops per terminal. An accepted opening wall or a hop with no chosen
            // candidate stops the walk early.
            const int maxHops = 2;
            for (int hop = 1; hop <= maxHops; hop++)
            {
                if (openingAccepted || frontier.Count == 0) break;
                // Only walls touching the current frontier within NorthConnectTolFt and not yet
                // known are considered on this hop.
                List<WallLookupEntry> frontierConnectedNew = FindConnectedToFrontier(frontier, lookup, known, NorthConnectTolFt);
                WallLookupEntry chosenEntry = null;
                string class_ = null;
                string reason = null;
                double chosenDist = 0d;
                // Keeps the best candidate separately per class, so the priority rules below can
                // choose between classes after every candidate is seen.
                WallLookupEntry extremeOpeningEntry = null;
                double extremeOpeningExtension = double.MinValue;
                double extremeOpeningDist2 = 0d;
                WallLookupEntry extremeReturnEntry = null;
                double extremeReturnExtension = double.MinValue;
                double extremeReturnDist2 = 0d;
                WallLookupEntry extremeBridgeEntry = null;
                double extremeBridgeExtension = double.MinValue;
                double extremeBridgeDist2 = 0d;
                foreach (WallLookupEntry candidate in frontierConnectedNew)
                {
                    // Distance is recorded only for the log and for the chosen entry. It plays no
                    // part in ranking.
                    double distFromSeed = MinDistanceToFrontier(candidate, frontier, lookup);
                    string cls;
                    string rsn;
                    // Validation sees the range as it stood at the start of this hop, including
                    // growth from earlier hops and from the start walk.
                    bool ok = TryValidateSouthContinuation(candidate, isStart, currentStart, currentEnd, lookup, known, blacklist, outwardDirection, out cls, out rsn);
                    log.AppendLine("terminal=" + terminalLabel);
                    log.AppendLine("hop=" + hop.ToString());
                    log.AppendLine("candidateWallId=" + candidate.WallId.ToString());
                    log.AppendLine("classification=" + cls);
                    log.AppendLine("stationStartMm=" + FtToMm(candidate.Sa).ToString());
                    log.AppendLine("stationEndMm=" + FtToMm(candidate.Sb).ToString());
                    log.AppendLine("endpointDistanceMm=" + FtToMm(distFromSeed).ToString());
                    // Valid candidates are logged as pending because only one per hop is accepted
                    // after ranking.
                    log.AppendLine("accepted=" + (ok ? "pending" : "no"));
                    log.AppendLine("reason=" + rsn);
                    if (ok)
                    {
                        // Signed growth at this terminal. Example at the start: currentStart 10 ft
                        // and candidate stations 8..12 give extension 2 ft. Candidates that do not
                        // pass the end get negative values but can still rank.
                        double extension = isStart
                            ? currentStart - Math.Min(candidate.Sa, candidate.Sb)
                            : Math.Max(candidate.Sa, candidate.Sb) - currentEnd;
                        if (string.Equals(cls, "opening-wall", StringComparison.Ordinal))
                        {
                            // Strictly greater, so among equal extensions the first candidate in
                            // lookup order wins.
                            if (extension > extremeOpeningExtension)
                            {
                                extremeOpeningExtension = extension;
                                extremeOpeningEntry = candidate;
                                extremeOpeningDist2 = distFromSeed;
                            }
                        }
                        else if (string.Equals(cls, "return-wall", StringComparison.Ordinal))
                        {
                            if (extension > extremeReturnExtension)
                            {
                                extremeReturnExtension = extension;
                                extremeReturnEntry = candidate;
                                extremeReturnDist2 = distFromSeed;
                            }
                        }
                        else if (string.Equals(cls, "facade-bridge", StringComparison.Ordinal))
                        {
                            if (extension > extremeBridgeExtension)
                            {
                                extremeBridgeExtension = extension;
                                extremeBridgeEntry = candidate;
                                extremeBridgeDist2 = distFromSeed;
                            }
                        }
                    }
                }
                // Priority: an opening wall always wins. A return wall beats a bridge only on the
                // first hop. On the second hop a bridge beats a return wall, and a return wall is
                // taken only when no bridge exists.
                if (extremeOpeningEntry != null)
                {
                    chosenEntry = extremeOpeningEntry;
                    class_ = "opening-wall";
                    reason = "accepted south-facing opening/curtain continuation";
                    chosenDist = extremeOpeningDist2;
                }
                else if (extremeReturnEntry != null && hop == 1)
                {
                    chosenEntry = extremeReturnEntry;
                    class_ = "return-wall";
                    reason = "accepted perpendicular return at terminal";
                    chosenDist = extremeReturnDist2;
                }
                else if (extremeBridgeEntry != null)
                {
                    chosenEntry = extremeBridgeEntry;
                    class_ = "facade-bridge";
                    reason = "accepted south-facing bridge toward openings";
                    chosenDist = extremeBridgeDist2;
                }
                else if (extremeReturnEntry != null)
                {
                    chosenEntry = extremeReturnEntry;
                    class_ = "return-wall";
                    reason = "accepted perpendicular return";
                    chosenDist = extremeReturnDist2;
                }

                // No valid continuation at this hop ends the walk for this terminal.
                if (chosenEntry == null)
                {
                    break;
                }

                log.AppendLine("terminal=" + terminalLabel);
                log.AppendLine("hop=" + hop.ToString());
                log.AppendLine("candidateWallId=" + chosenEntry.WallId.ToString());
                log.AppendLine("classification=" + class_);
                log.AppendLine("stationStartMm=" + FtToMm(chosenEntry.Sa).ToString());
                log.AppendLine("stationEndMm=" + FtToMm(chosenEntry.Sb).ToString());
                log.AppendLine("endpointDistanceMm=" + FtToMm(chosenDist).ToString());
                log.AppendLine("accepted=yes");
                log.AppendLine("reason=" + reason);

                // Marks the wall known before the next hop, so it cannot be offered again at this
                // terminal or the other one.
                known.Add(chosenEntry.WallId);
                if (string.Equals(class_, "opening-wall", StringComparison.Ordinal))
                {
                    // An opening wall goes to the opening list and stops further hops. A return
                    // wall goes to the chain list. A bridge is added to neither list but still
                    // moves the frontier and the range.
                    openingWalls.Add(chosenEntry.Entry.Wall);
                    addedOpening.Add(chosenEntry.WallId);
                    openingAccepted = true;
                }
                else if (string.Equals(class_, "return-wall", StringComparison.Ordinal))
                {
                    chainWalls.Add(chosenEntry.Entry.Wall);
                    addedChain.Add(chosenEntry.WallId);
                }

                // The next hop searches only from the wall just accepted, not from the original
                // seeds.
                frontier.Clear();
                frontier.Add(chosenEntry.WallId);
                // Widens both ends, so a long return or bridge can grow the range at the opposite
                // terminal as well.
                currentStart = Math.Min(currentStart, Math.Min(chosenEntry.Sa, chosenEntry.Sb));
                currentEnd = Math.Max(currentEnd, Math.Max(chosenEntry.Sa, chosenEntry.Sb));
            }

        }

        private static bool TryValidateSouthContinuation(
            WallLookupEntry cand,
            bool isStart,
            double currentStart,
            double currentEnd,
            List<WallLookupEntry> lookup,
            HashSet<long> known,
            HashSet<long> blacklist,
            XYZ outwardDirection,
            out string classification,
            out string reason)
        {
            // The same 150 mm threshold serves as the minimum wall length and the minimum parallel
            // extension.
            const double MinLengthFt = 150.0 / 304.8; // 150 mm
            // Defaults every early exit to "rejected" with the reason filled in below. Only the
            // three accepting paths return true.
            classification = "rejected";
            reason = "";
            if (cand == null || cand.Entry == null || cand.Entry.Wall == null)
            {
                reason = "null candidate";
                return false;
            }
            // Blacklisted walls get their own classification so the log separates them from
            // ordinary rejections.
            if (blacklist != null && blacklist.Contains(cand.WallId))
            {
                classification = "unsupported-curtain";
                reason = "unsupported stair curtain wall; intentionally skipped";
                return false;
            }
            if (known.Contains(cand.WallId))
            {
                reason = "already in façade lists";
                return false;
            }
            // The length check runs before the orientation check, so short walls are rejected even
            // when they are orthogonal.
            if (cand.Entry.LengthFt < MinLengthFt)
            {
                reason = "shorter than 150 mm";
                return false;
            }
            // After the overrides in BuildNorthWallLookup, walls with openings and curtain walls
            // always pass this test.
            if (!cand.IsParallel && !cand.IsPerpendicular)
            {
                reason = "not orthogonal";
                return false;
            }
            double minA = Math.Min(cand.Sa, cand.Sb);
            double maxA = Math.Max(cand.Sa, cand.Sb);
            double extension = isStart
                ? currentStart - minA
                : maxA - currentEnd;
            // Perpendicular returns are accepted without any extension or coverage check. This
            // lets a return wall at the terminal join even when it does not move the end.
            if (cand.IsPerpendicular)
            {
                classification = "return-wall";
                reason = "perpendicular return candidate";
                return true;
            }
            // Parallel walls must push this terminal outward by at least 150 mm: currentEnd 20 ft
            // and candidate maximum 20.3 ft give 0.3 ft, below 0.492 ft, so the wall is rejected.
            if (extension < MinLengthFt)
            {
                reason = "does not extend station range by 150 mm";
                return false;
            }
            // Logged as opening-wall but rejected, so a log line with that class and accepted=no
            // marks a wall hidden behind a more outward parallel wall.
            if (IsFullyCoveredByMoreOutwardParallel(cand, lookup, outwardDirection))
            {
                reason = "fully covered by more outward parallel wall";
                classification = "opening-wall";
                return false;
            }
            // Parallel, extending and not covered: a wall that hosts openings becomes an
            // opening-wall, and any other becomes a bridge that can lead on to openings on the
            // next hop.
            if (WallLooksLikeOpeningHost(cand.Entry.Wall))
            {
                classification = "opening-wall";
                reason = "south-facing opening/curtain candidate";
                return true;
            }
            classification = "facade-bridge";
            reason = "south-facing basic wall bridge candidate";
            return true;
        }
    }
}
