/*
 * Chooses how to spread the required, positively sized groups over the fewest sheets without
 * scaling or rotating them, and writes a plain-text report of that choice.
 * RunSafeGlobalPerGroupPacking filters the entries and enumerates every set partition of them
 * through EnumerateSetPartitions. For each partition, TryPartitionFits asks TryBuildSheetLayout
 * and the recursive TryStripLayout whether every block fits on one sheet. Among fitting partitions
 * the fewest sheets wins, and equal counts are separated by ScorePartition, which sums
 * PairGroupQualityScore over groups sharing a sheet. If nothing fits, each group gets its own
 * sheet, and the result plus report go into a GlobalPackResult and, when given, the caller's log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace RevitAIPlugin.Shared
{
    public static partial class ArchitecturalSheetEngine
    {
        /// <summary>
        /// Wraps the static field _srcCacheAdaptiveSlots; the setter is private, so only code
        /// inside ArchitecturalSheetEngine can replace the list, while callers receive whatever
        /// reference the field currently holds.
        /// </summary>
        public static List<AdaptiveSpecialistSlot> LastAdaptiveSpecialistSlots
        {
            get { return _srcCacheAdaptiveSlots; }
            private set { _srcCacheAdaptiveSlots = value; }
        }

        /// <summary>
        /// safeWidthMm and safeHeightMm are the usable sheet area and gapMm is the spacing kept
        /// between groups placed in a row or column. The search tries every partition, so its cost
        /// grows quickly with the number of groups; EnumerateSetPartitions bounds this by returning
        /// only the all-singles partition above eight groups.
        /// </summary>
        private static GlobalPackResult RunSafeGlobalPerGroupPacking(
            IList<GroupSpecEntry> entries,
            double safeWidthMm,
            double safeHeightMm,
            double gapMm,
            StringBuilder log)
        {
            var sw = Stopwatch.StartNew();
            GlobalPackResult result = new GlobalPackResult();
            StringBuilder g = new StringBuilder();

            // Only required entries with width and height above 1e-6 mm take part; null or
            // zero-sized entries are dropped silently and appear neither in the result nor in the
            // report.
            List<GroupSpecEntry> items = new List<GroupSpecEntry>();
            if (entries != null)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    GroupSpecEntry e = entries[i];
                    if (e != null && e.IsRequired && e.WidthMm > 1e-6 && e.HeightMm > 1e-6)
                        items.Add(e);
                }
            }

            g.AppendLine();
            g.AppendLine("GALROLIA GLOBAL ADAPTIVE PACKING");
            g.AppendLine("-----------------------------------");
            g.AppendLine("GroupsPresent=" + string.Join(",", items.Select(x => x.GroupName).ToArray()));
            g.AppendLine("SafeWidthMm=" + safeWidthMm.ToString("0.###"));
            g.AppendLine("SafeHeightMm=" + safeHeightMm.ToString("0.###"));
            g.AppendLine("InterGroupGapMm=" + gapMm.ToString("0.###"));

            double totalArea = 0;
            for (int i = 0; i < items.Count; i++)
                totalArea += items[i].WidthMm * items[i].HeightMm;
            // Total group area over sheet area gives a count no packing can beat, e.g. 400x300 and
            // 500x200 groups total 220000 mm² on an 800x500 sheet of 400000 mm², so ceil(0.55) =
            // 1. The Max with 1.0 keeps the division finite when the safe area is zero or
            // negative.
            double safeArea = Math.Max(1.0, safeWidthMm * safeHeightMm);
            g.AppendLine("AreaLowerBoundSheetEstimate=" + Math.Ceiling(totalArea / safeArea).ToString("0"));
            g.AppendLine("Note=AreaLowerBound is diagnostic only — rectangular fit required");

            g.AppendLine();
            g.AppendLine("VALID PAIRS");
            g.AppendLine("-----------");
            // Every unordered pair is tested both ways purely for the report; these flags do not
            // feed the partition search below.
            for (int i = 0; i < items.Count; i++)
            {
                for (int j = i + 1; j < items.Count; j++)
                {
                    GroupSpecEntry a = items[i];
                    GroupSpecEntry b = items[j];
                    bool stacked = PairFitsStacked(a, b, safeWidthMm, safeHeightMm, gapMm);
                    bool side = PairFitsSide(a, b, safeWidthMm, safeHeightMm, gapMm);
                    g.AppendLine("GroupA=" + a.GroupName);
                    g.AppendLine("GroupB=" + b.GroupName);
                    g.AppendLine("StackedFits=" + (stacked ? "yes" : "no"));
                    g.AppendLine("SideBySideFits=" + (side ? "yes" : "no"));
                    g.AppendLine("---");
                }
            }

            // Each partition is a list of blocks of item indices, one block per sheet; an empty
            // item list yields no partitions, so bestPlans stays null and the fallback below runs.
            List<List<List<int>>> partitions = EnumerateSetPartitions(items.Count);
            int bestCount = int.MaxValue;
            double bestScore = double.MinValue;
            List<PackedSheetPlan> bestPlans = null;
            bool architecturalTie = false;
            int optimalPartitions = 0;

            for (int p = 0; p < partitions.Count; p++)
            {
                List<List<int>> partition = partitions[p];
                List<PackedSheetPlan> plans;
                if (!TryPartitionFits(items, partition, safeWidthMm, safeHeightMm, gapMm, out plans))
                    continue;
                int count = plans.Count;
                double score = ScorePartition(items, partition);
                // A lower sheet count always replaces the kept plan and resets the tie counter; a
                // later partition with the same count replaces it only when it scores strictly
                // higher.
                if (count < bestCount)
                {
                    bestCount = count;
                    bestScore = score;
                    bestPlans = plans;
                    optimalPartitions = 1;
                    architecturalTie = false;
                }
                else if (count == bestCount)
                {
                    // optimalPartitions counts every fitting partition at the current best count,
                    // and the tie flag is raised only when a later partition replaces the kept one
                    // by a strictly higher score; the 1e-9 margin absorbs floating-point noise in
                    // equal sums.
                    optimalPartitions++;
                    if (score > bestScore + 1e-9)
                    {
                        bestScore = score;
                        bestPlans = plans;
                        architecturalTie = optimalPartitions > 1;
                    }
                }
            }

            g.AppendLine();
            g.AppendLine("MINIMUM SAFE PLAN");
            g.AppendLine("-----------------");
            // Reached when no partition fits or there are no groups: each group is put on its own
            // sheet with Fits recording whether it fits alone, so the result can contain sheets
            // marked as not fitting.
            if (bestPlans == null || bestPlans.Count == 0)
            {
                bestPlans = new List<PackedSheetPlan>();
                for (int i = 0; i < items.Count; i++)
                {
                    GroupSpecEntry it = items[i];
                    bool fitsSolo = it.WidthMm <= safeWidthMm + 1e-6 && it.HeightMm <= safeHeightMm + 1e-6;
                    var plan = new PackedSheetPlan
                    {
                        GroupNames = new List<string> { it.GroupName },
                        Arrangement = "single",
                        RequiredWidthMm = it.WidthMm,
                        RequiredHeightMm = it.HeightMm,
                        Fits = fitsSolo
                    };
                    bestPlans.Add(plan);
                }
                bestCount = bestPlans.Count;
                architecturalTie = false;
            }

            // MinimumSafeSheetCount is the number of sheets in the chosen plan; with no groups it
            // is 0 because the fallback builds an empty list.
            result.MinimumSafeSheetCount = bestCount;
            result.ArchitecturalTieBreakUsed = architecturalTie;
            result.Sheets = bestPlans;
            result.SafeWidthMm = safeWidthMm;
            result.SafeHeightMm = safeHeightMm;
            result.InterGroupGapMm = gapMm;
            result.GroupsPresent = items.Select(x => x.GroupName).ToList();
            result.MeasuredGroups = items.Select(x => new MeasuredGroupRect
            {
                Name = x.GroupName,
                WidthMm = x.WidthMm,
                HeightMm = x.HeightMm
            }).ToList();

            // Sheet labels join group names with '+', and SelectedGrouping joins sheets with ' |
            // ', e.g. 'FloorPlans+Elevations | Sections'.
            List<string> sheetLabels = new List<string>();
            for (int s = 0; s < bestPlans.Count; s++)
            {
                PackedSheetPlan sp = bestPlans[s];
                string gl = string.Join("+", sp.GroupNames.ToArray());
                sheetLabels.Add(gl);
                g.AppendLine("Sheet" + (s + 1).ToString() + "Groups=" + gl);
                g.AppendLine("Sheet" + (s + 1).ToString() + "Arrangement=" + sp.Arrangement);
                g.AppendLine("Sheet" + (s + 1).ToString() + "RequiredWidthMm=" + sp.RequiredWidthMm.ToString("0.###"));
                g.AppendLine("Sheet" + (s + 1).ToString() + "RequiredHeightMm=" + sp.RequiredHeightMm.ToString("0.###"));
                g.AppendLine("Sheet" + (s + 1).ToString() + "SafeWidthMm=" + safeWidthMm.ToString("0.###"));
                g.AppendLine("Sheet" + (s + 1).ToString() + "SafeHeightMm=" + safeHeightMm.ToString("0.###"));
                g.AppendLine("Sheet" + (s + 1).ToString() + "Fits=" + (sp.Fits ? "yes" : "no"));
            }
            result.SelectedGrouping = string.Join(" | ", sheetLabels.ToArray());

            g.AppendLine("MinimumSafeSheetCount=" + result.MinimumSafeSheetCount.ToString());
            g.AppendLine("SelectedGrouping=" + result.SelectedGrouping);
            g.AppendLine("ArchitecturalTieBreakUsed=" + (result.ArchitecturalTieBreakUsed ? "yes" : "no"));
            g.AppendLine("NoScaleReduction=yes");
            g.AppendLine("NoRotation=yes");
            g.AppendLine("ProductionPlacementChanged=no");

            sw.Stop();
            result.ElapsedMs = sw.ElapsedMilliseconds;
            g.AppendLine("GlobalPackingMeasureMs=" + result.ElapsedMs.ToString());
            // The trailing newline is trimmed so the block appends to the caller's log as one
            // unit; the block is still stored on the result when log is null.
            result.LogBlock = g.ToString().TrimEnd();
            if (log != null)
                log.AppendLine(result.LogBlock);
            return result;
        }

        /// <summary>
        /// Stacked puts one group above the other: width is the wider of the two and height adds
        /// both heights plus one gap, e.g. heights 300 and 200 with a 10 mm gap need 510 mm. The
        /// 1e-6 slack lets sizes equal to the limit pass despite rounding.
        /// </summary>
        private static bool PairFitsStacked(GroupSpecEntry a, GroupSpecEntry b, double w, double h, double gap)
        {
            if (a == null || b == null) return false;
            double wide = Math.Max(a.WidthMm, b.WidthMm);
            double tall = a.HeightMm + gap + b.HeightMm;
            return wide <= w + 1e-6 && tall <= h + 1e-6;
        }

        /// <summary>
        /// Mirrors the stacked test: both widths plus one gap must fit the safe width, and the
        /// taller group must fit the safe height.
        /// </summary>
        private static bool PairFitsSide(GroupSpecEntry a, GroupSpecEntry b, double w, double h, double gap)
        {
            if (a == null || b == null) return false;
            double wide = a.WidthMm + gap + b.WidthMm;
            double tall = Math.Max(a.HeightMm, b.HeightMm);
            return wide <= w + 1e-6 && tall <= h + 1e-6;
        }

        /// <summary>
        /// Every block must produce a fitting layout; the first failing block rejects the whole
        /// partition, leaving sheets with only the plans built before it. On success sheets holds
        /// one plan per block, in partition order.
        /// </summary>
        private static bool TryPartitionFits(
            List<GroupSpecEntry> items,
            List<List<int>> partition,
            double w,
            double h,
            double gap,
            out List<PackedSheetPlan> sheets)
        {
            sheets = new List<PackedSheetPlan>();
            if (partition == null) return false;
            for (int s = 0; s < partition.Count; s++)
            {
                List<int> idxGroup = partition[s];
                List<GroupSpecEntry> subset = new List<GroupSpecEntry>();
                for (int j = 0; j < idxGroup.Count; j++)
                    subset.Add(items[idxGroup[j]]);
                PackedSheetPlan one;
                if (!TryBuildSheetLayout(subset, w, h, gap, out one) || one == null || !one.Fits)
                    return false;
                sheets.Add(one);
            }
            return sheets.Count > 0;
        }

        /// <summary>
        /// A single group fits only if its own size fits; larger boxes rely on TryStripLayout, and
        /// the returned size is checked again against w and h before reporting success.
        /// </summary>
        private static bool TryBuildSheetLayout(
            List<GroupSpecEntry> box,
            double w,
            double h,
            double gap,
            out PackedSheetPlan plan)
        {
            plan = null;
            if (box == null || box.Count == 0) return false;
            if (box.Count == 1)
            {
                GroupSpecEntry g = box[0];
                bool ok = g.WidthMm <= w + 1e-6 && g.HeightMm <= h + 1e-6;
                plan = new PackedSheetPlan
                {
                    GroupNames = new List<string> { g.GroupName },
                    Arrangement = "single",
                    RequiredWidthMm = g.WidthMm,
                    RequiredHeightMm = g.HeightMm,
                    Fits = ok
                };
                return ok;
            }

            string arrangement;
            double reqW;
            double reqH;
            if (TryStripLayout(box, w, h, gap, out arrangement, out reqW, out reqH))
            {
                plan = new PackedSheetPlan
                {
                    GroupNames = box.Select(x => x.GroupName).ToList(),
                    Arrangement = arrangement,
                    RequiredWidthMm = reqW,
                    RequiredHeightMm = reqH,
                    Fits = reqW <= w + 1e-6 && reqH <= h + 1e-6
                };
                return plan.Fits;
            }
            return false;
        }

        /// <summary>
        /// Finds a nested row and column arrangement and returns its bounding size. Two groups
        /// prefer side by side over stacked even when stacking is smaller; three or more try one
        /// row, then one column, then every split into two subsets laid out recursively and joined
        /// side by side or stacked, keeping the smallest bounding area.
        /// </summary>
        private static bool TryStripLayout(
            List<GroupSpecEntry> box,
            double w,
            double h,
            double gap,
            out string arrangement,
            out double reqW,
            out double reqH)
        {
            arrangement = "";
            reqW = 0;
            reqH = 0;
            if (box == null || box.Count == 0) return false;

            if (box.Count == 1)
            {
                arrangement = "single";
                reqW = box[0].WidthMm;
                reqH = box[0].HeightMm;
                return reqW <= w + 1e-6 && reqH <= h + 1e-6;
            }
            if (box.Count == 2)
            {
                GroupSpecEntry A = box[0];
                GroupSpecEntry B = box[1];
                if (PairFitsSide(A, B, w, h, gap))
                {
                    arrangement = "side-by-side";
                    reqW = A.WidthMm + gap + B.WidthMm;
                    reqH = Math.Max(A.HeightMm, B.HeightMm);
                    return true;
                }
                if (PairFitsStacked(A, B, w, h, gap))
                {
                    arrangement = "stacked-vertically";
                    reqW = Math.Max(A.WidthMm, B.WidthMm);
                    reqH = A.HeightMm + gap + B.HeightMm;
                    return true;
                }
                return false;
            }

            // Row width counts a gap only between neighbours, e.g. widths 200, 300 and 250 with a
            // 10 mm gap give 770.
            double sumW = 0;
            double maxH = 0;
            for (int i = 0; i < box.Count; i++)
            {
                if (i > 0) sumW += gap;
                sumW += box[i].WidthMm;
                if (box[i].HeightMm > maxH) maxH = box[i].HeightMm;
            }
            if (sumW <= w + 1e-6 && maxH <= h + 1e-6)
            {
                arrangement = "side-by-side-all";
                reqW = sumW;
                reqH = maxH;
                return true;
            }

            double maxW = 0;
            double sumH = 0;
            for (int i = 0; i < box.Count; i++)
            {
                if (i > 0) sumH += gap;
                sumH += box[i].HeightMm;
                if (box[i].WidthMm > maxW) maxW = box[i].WidthMm;
            }
            if (maxW <= w + 1e-6 && sumH <= h + 1e-6)
            {
                arrangement = "stacked-all";
                reqW = maxW;
                reqH = sumH;
                return true;
            }

            // Bit i of mask puts box[i] in the first subset, and mask runs from 1 to full-1 so
            // neither subset is empty. Each recursion level tries up to 2^n - 2 splits, so the
            // cost grows exponentially with the group count.
            int n = box.Count;
            int full = (1 << n) - 1;
            string bestArr = "";
            double bestW = 0;
            double bestH = 0;
            bool found = false;
            double bestArea = double.MaxValue;

            for (int mask = 1; mask < full; mask++)
            {
                // Masks lacking item 0 are skipped when larger than their complement; with n = 3
                // (full = 7), masks 4 and 6 are skipped while 2 is kept because 2 < 5.
                if ((mask & 1) == 0 && mask > (full ^ mask))
                    continue;
                List<GroupSpecEntry> aList = new List<GroupSpecEntry>();
                List<GroupSpecEntry> bList = new List<GroupSpecEntry>();
                for (int i = 0; i < n; i++)
                {
                    if ((mask & (1 << i)) != 0) aList.Add(box[i]);
                    else bList.Add(box[i]);
                }
                if (aList.Count == 0 || bList.Count == 0) continue;

                string arrA;
                double wA;
                double hA;
                string arrB;
                double wB;
                double hB;
                // Each half must fit on the sheet by itself; its reqW and reqH are its bounding
                // box, and the joins below add one gap between the two boxes.
                if (!TryStripLayout(aList, w, h, gap, out arrA, out wA, out hA)) continue;
                if (!TryStripLayout(bList, w, h, gap, out arrB, out wB, out hB)) continue;

                double sidebySideWidth = wA + gap + wB;
                double sidebySideHeight = Math.Max(hA, hB);
                if (sidebySideWidth <= w + 1e-6 && sidebySideHeight <= h + 1e-6)
                {
                    double area = sidebySideWidth * sidebySideHeight;
                    // Smaller bounding area wins; on equal area the first candidate found is kept,
                    // and for the same split the side-by-side join is tried before the stacked
                    // join.
                    if (!found || area < bestArea)
                    {
                        found = true;
                        bestArea = area;
                        bestW = sidebySideWidth;
                        bestH = sidebySideHeight;
                        // Arrangement strings nest the halves' own arrangements, e.g.
                        // side(single|stacked-vertically).
                        bestArr = "side(" + arrA + "|" + arrB + ")";
                    }
                }

                double stackedWidth = Math.Max(wA, wB);
                double stackedHeight = hA + gap + hB;
                if (stackedWidth <= w + 1e-6 && stackedHeight <= h + 1e-6)
                {
                    double area = stackedWidth * stackedHeight;
                    if (!found || area < bestArea)
                    {
                        found = true;
                        bestArea = area;
                        bestW = stackedWidth;
                        bestH = stackedHeight;
                        bestArr = "stack(" + arrA + "/" + arrB + ")";
                    }
                }
            }

            if (!found) return false;
            arrangement = bestArr;
            reqW = bestW;
            reqH = bestH;
            return true;
        }

        /// <summary>
        /// Sums PairGroupQualityScore over every pair of groups sharing a sheet, so single-group
        /// sheets add nothing. One sheet holding FloorPlans, Elevations and Sections scores 300
        /// from its three pairs.
        /// </summary>
        private static double ScorePartition(List<GroupSpecEntry> items, List<List<int>> partition)
        {
            double score = 0;
            if (partition == null) return score;
            for (int s = 0; s < partition.Count; s++)
            {
                List<int> idx = partition[s];
                for (int i = 0; i < idx.Count; i++)
                {
                    for (int j = i + 1; j < idx.Count; j++)
                    {
                        string na = items[idx[i]].GroupName ?? "";
                        string nb = items[idx[j]].GroupName ?? "";
                        score += PairGroupQualityScore(na, nb);
                    }
                }
            }
            return score;
        }

        /// <summary>
        /// Rules are checked in order and the first match wins: FloorPlans with SitePlan scores 50,
        /// SitePlan with CurtainWall is also 50 because the SitePlan rule comes first, and
        /// FloorPlans with CurtainWall is 10, not 15. Names compare ordinally, so case must match
        /// exactly, and unlisted pairs score 5.
        /// </summary>
        private static double PairGroupQualityScore(string a, string b)
        {
            string x = a ?? "";
            string y = b ?? "";

            if (PairMatch(x, y, "FloorPlans", "Elevations")) return 100;
            if (PairMatch(x, y, "FloorPlans", "Sections")) return 100;
            if (PairMatch(x, y, "Elevations", "Sections")) return 100;

            if (PairMatch(x, y, "Sections", "DoorWindow")) return 50;
            if (PairMatch(x, y, "Elevations", "DoorWindow")) return 50;
            if (string.Equals(x, "SitePlan", StringComparison.Ordinal) ||
                string.Equals(y, "SitePlan", StringComparison.Ordinal))
                return 50;
            if (PairMatch(x, y, "FloorPlans", "DoorWindow")) return 20;

            if (PairMatch(x, y, "FloorPlans", "CurtainWall")) return 10;
            if (string.Equals(x, "CurtainWall", StringComparison.Ordinal) ||
                string.Equals(y, "CurtainWall", StringComparison.Ordinal))
                return 15;

            return 5;
        }

        /// <summary>
        /// True when (a, b) equals (a1, a2) in either order, using ordinal comparison.
        /// </summary>
        private static bool PairMatch(string a, string b, string a1, string a2)
        {
            return (string.Equals(a, a1, StringComparison.Ordinal) && string.Equals(b, a2, StringComparison.Ordinal)) ||
                   (string.Equals(a, a2, StringComparison.Ordinal) && string.Equals(b, a1, StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns every way to split the indices 0..n-1 into non-empty, unordered blocks, each
        /// exactly once; n = 3 gives 5 partitions and n = 8 gives 4140. Above eight it returns only
        /// the partition with every index alone.
        /// </summary>
        private static List<List<List<int>>> EnumerateSetPartitions(int n)
        {
            List<List<List<int>>> outList = new List<List<List<int>>>();
            if (n <= 0) return outList;
            if (n > 8)
            {
                List<List<int>> one = new List<List<int>>();
                for (int i = 0; i < n; i++)
                    one.Add(new List<int> { i });
                outList.Add(one);
                return outList;
            }

            int[] a = new int[n];
            EnumerateSetPartitionsRec(0, 0, a, n, outList);
            return outList;
        }

        /// <summary>
        /// rgs[k] is the block number of index k, built as a restricted growth string: each index
        /// joins an existing block 0..blocks-1 or opens block number blocks. Blocks are therefore
        /// numbered in order of first use, so no partition is produced twice; for n = 2 this yields
        /// [0,0] giving {0,1} and [0,1] giving {0},{1}.
        /// </summary>
        private static void EnumerateSetPartitionsRec(
            int i,
            int blocks,
            int[] rgs,
            int n,
            List<List<List<int>>> outList)
        {
            if (i == n)
            {
                // Bucket b collects the indices whose rgs entry is b; no bucket is empty because a
                // block number is issued only when an index opens it.
                List<List<int>> buckets = new List<List<int>>();
                for (int b = 0; b < blocks; b++)
                    buckets.Add(new List<int>());
                for (int k = 0; k < n; k++)
                    buckets[rgs[k]].Add(k);
                outList.Add(buckets);
                return;
            }

            for (int b = 0; b < blocks; b++)
            {
                rgs[i] = b;
                EnumerateSetPartitionsRec(i + 1, blocks, rgs, n, outList);
            }
            rgs[i] = blocks;
            EnumerateSetPartitionsRec(i + 1, blocks + 1, rgs, n, outList);
        }
    }
}
