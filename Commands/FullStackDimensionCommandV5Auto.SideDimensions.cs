/*
 * Dimensions the four facades of a Revit plan and writes text reports about the result into a
 * StringBuilder. The side method runs only the V5 opening engine for one side and clears the
 * wall-chain and overall fields of what it returns. Wall-chain and overall dimensions come from a
 * separate V2 run, which the builder here feeds with a mask of full, partial and hidden wall ids.
 * The summary, role-count assertion and duplication audit read the V5 side results and the V2 run
 * together, matching sides by name against the fixed North, East, South, West set. The report
 * methods only read elements and append lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Runs only the V5 opening engine for one side and returns its result with the wall-chain
        /// and overall roles marked as not created, so no wall-to-wall or overall dimension comes
        /// from this path.
        /// </summary>
        private static FullStackDimensionCommandV5.SideDimensionResultV5 CreateSideDimensionsWithExactStableWallChainAuto(
            Document doc,
            ViewPlan plan,
            List<Wall> openingEngineChainWalls,
            List<Wall> openingWalls,
            FacadeSideContext side,
            Line baseLine,
            FullStackDimensionCommandV5.FullStackV5Logger logger,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeForDimensions,
            ICollection<long> acceptedOpeningIds,
            double minX,
            double maxX,
            double minY,
            double maxY,
            StringBuilder diagnosticLog)
        {
            // ToList gives the engine its own list instance, and a null chain becomes an empty
            // list instead of being passed on as null.
            var owSafeChain = openingEngineChainWalls != null
                ? openingEngineChainWalls.ToList()
                : new List<Wall>();

            // side must be non-null here, because its axes and name are read for this call before
            // any null check; the side's depth, along and outward vectors decide where the engine
            // places the opening chain.
            var openingResult = FullStackDimensionCommandV5.CreateDimensionsForSideV5(
                doc,
                plan,
                owSafeChain,
                openingWalls,
                side.DepthAxis,
                side.AlongAxis,
                side.OutwardNormal,
                baseLine,
                side.Name,
                logger,
                facadeForDimensions,
                acceptedOpeningIds,
                false,
                null,
                false);

            // Every flag in this block is fixed text describing an opening-only attempt; only the
            // final V5OpeningCreated line depends on the engine result, and it reads "no" for a
            // null result.
            if (diagnosticLog != null)
            {
                diagnosticLog.AppendLine();
                diagnosticLog.AppendLine("V5 OPENING-ONLY LAUNCH STATUS");
                diagnosticLog.AppendLine("-----------------------------");
                diagnosticLog.AppendLine("side=" + (side != null ? side.Name : string.Empty));
                diagnosticLog.AppendLine("V5OpeningCreationAttempted=yes");
                diagnosticLog.AppendLine("V5WallChainCreationAttempted=no");
                diagnosticLog.AppendLine("V5OverallCreationAttempted=no");
                diagnosticLog.AppendLine("UseProvenStableWallEngine=no");
                diagnosticLog.AppendLine("UseProvenStableOverallEngine=no");
                diagnosticLog.AppendLine("UseExactStableWallToWallChain=no");
                diagnosticLog.AppendLine("hybridCollectorExecuted=no");
                diagnosticLog.AppendLine("V5OpeningCreated="
                    + (openingResult != null && openingResult.OpeningDimensionCreated ? "yes" : "no"));
            }

            // A null engine result is replaced by a failed result carrying the side name, so
            // callers always receive a non-null object and SideStatus reports "Failed" for it.
            if (openingResult == null)
            {
                openingResult = new FullStackDimensionCommandV5.SideDimensionResultV5
                {
                    SideName = side != null ? side.Name : string.Empty,
                    Success = false,
                    FailureReason = "V5 opening engine returned null"
                };
            }

            // These fields are reset whatever the engine reported, so this result never claims a
            // wall chain or overall; the role-count assertion and the duplication audit take those
            // ids from the V2 run instead.
            openingResult.WallChainCreated = false;
            openingResult.OverallCreated = false;
            openingResult.WallChainDimensionsCreated = 0;
            openingResult.OverallDimensionsCreated = 0;
            openingResult.WallChainDimensionId = ElementId.InvalidElementId;
            openingResult.OverallDimensionId = ElementId.InvalidElementId;

            return openingResult;
        }

        /// <summary>
        /// Converts an orthographic visibility classification into the mask the V2 wall/overall
        /// engine consumes, sorting each wall id into the full, partial or hidden set by its facade
        /// role.
        /// </summary>
        private static FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2 BuildV5FacadeVisibilityMaskForV2(
            OpeningVisibilityClassification ortho)
        {
            var mask = new FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2
            {
                SideName = ortho != null ? ortho.SideName : string.Empty,
                VisibilityResolved = false
            };

            // A null or unresolved classification yields a mask with VisibilityResolved false and
            // empty id sets.
            if (ortho == null || ortho.Unresolved)
                return mask;

            // From here the mask counts as resolved even if no wall entries follow, so a resolved
            // mask with empty sets is possible.
            mask.VisibilityResolved = true;

            if (ortho.WallEntries == null)
                return mask;

            // Null entries are skipped, and entries whose role is none of Full, Partial or Hidden
            // add nothing.
            foreach (var entry in ortho.WallEntries)
            {
                if (entry == null)
                    continue;

                var wallId = entry.WallId;
                if (entry.Role == FacadeSpanRoleV5.Full)
                {
                    mask.FullFacadeWallIds.Add(wallId);
                }
                else if (entry.Role == FacadeSpanRoleV5.Partial)
                {
                    mask.PartialFacadeWallIds.Add(wallId);
                }
                else if (entry.Role == FacadeSpanRoleV5.Hidden)
                {
                    mask.HiddenFacadeWallIds.Add(wallId);
                }
            }

            // A wall that appears both as hidden and as full or partial is kept only as visible;
            // for example, wall 12 listed once Full and once Hidden ends up in the full set only.
            // A wall listed as both Full and Partial stays in both sets.
            mask.HiddenFacadeWallIds.RemoveWhere(wallId =>
                mask.FullFacadeWallIds.Contains(wallId) || mask.PartialFacadeWallIds.Contains(wallId));

            return mask;
        }

        /// <summary>
        /// A null result and an unsuccessful result both map to "Failed"; only a non-null result
        /// with Success set gives "Success".
        /// </summary>
        private static string SideStatus(FullStackDimensionCommandV5.SideDimensionResultV5 r)
        {
            if (r == null) return "Failed";
            if (!r.Success) return "Failed";
            return "Success";
        }

        /// <summary>
        /// Appends a per-run summary of side success and summed dimension counts; results must be
        /// non-null, since every Enumerable call here reads it directly.
        /// </summary>
        private static void WriteAutoSummary(
            StringBuilder sb,
            System.Collections.Generic.List<FullStackDimensionCommandV5.SideDimensionResultV5> results)
        {
            // Failed sides are the non-null results with Success false, named "?" when the side
            // name is null; null results are neither listed as failed nor counted as completed.
            System.Collections.Generic.List<string> failed = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(results, r => r != null && !r.Success),
                    r => r.SideName ?? "?"));

            sb.AppendLine();
            sb.AppendLine("AUTO ALL SIDES SUMMARY");
            sb.AppendLine("----------------------");
            // Side names match case-insensitively, and a side is "yes" if any of its results
            // succeeded, even when another result for the same name failed.
            sb.AppendLine("northSuccess=" + (System.Linq.Enumerable.Any(results, r => r != null && r.Success && string.Equals(r.SideName, "North", StringComparison.OrdinalIgnoreCase)) ? "yes" : "no"));
            sb.AppendLine("eastSuccess=" + (System.Linq.Enumerable.Any(results, r => r != null && r.Success && string.Equals(r.SideName, "East", StringComparison.OrdinalIgnoreCase)) ? "yes" : "no"));
            sb.AppendLine("southSuccess=" + (System.Linq.Enumerable.Any(results, r => r != null && r.Success && string.Equals(r.SideName, "South", StringComparison.OrdinalIgnoreCase)) ? "yes" : "no"));
            sb.AppendLine("westSuccess=" + (System.Linq.Enumerable.Any(results, r => r != null && r.Success && string.Equals(r.SideName, "West", StringComparison.OrdinalIgnoreCase)) ? "yes" : "no"));
            // This counts successful result objects, not distinct names, so two successful North
            // results add two.
            sb.AppendLine("sidesCompleted=" + System.Linq.Enumerable.Count(results, r => r != null && r.Success));
            // Null results contribute zero to each sum. Results built by the opening-only side
            // method always add zero wall-chain and overall dimensions.
            sb.AppendLine("openingDimensionsCreated=" + System.Linq.Enumerable.Sum(results, r => r != null ? r.OpeningDimensionsCreated : 0));
            sb.AppendLine("wallChainDimensionsCreated=" + System.Linq.Enumerable.Sum(results, r => r != null ? r.WallChainDimensionsCreated : 0));
            sb.AppendLine("overallDimensionsCreated=" + System.Linq.Enumerable.Sum(results, r => r != null ? r.OverallDimensionsCreated : 0));
            sb.AppendLine("markerFallbacksUsed=" + System.Linq.Enumerable.Sum(results, r => r != null ? r.MarkerFallbacksUsed : 0));
            sb.AppendLine("failedSides=" + string.Join(",", failed));
        }

        /// <summary>
        /// Final read-only assertion that the NESW full stack contains exactly one
        /// opening-to-opening, one wall-to-wall, and one overall dimension per
        /// successful side, with zero duplicate ids within each role. Does not
        /// create, modify, delete, move or execute any Revit command; read-only
        /// assertion for QA.
        /// </summary>
        private static void AppendFullStackRoleCountAssertion(
            System.Collections.Generic.List<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            System.Text.StringBuilder sb)
        {
            // Without a target builder there is nowhere to report, so nothing is checked.
            if (sb == null)
            {
                return;
            }

            // Collect surviving opening dimension ids from the V5 opening engine
            // results (only sides with a valid opening dimension id).
            var openingDimIds = new System.Collections.Generic.List<long>();
            if (results != null)
            {
                foreach (var r in results)
                {
                    if (r == null) continue;
                    // Opening ids are gathered from every non-null result with a valid id, whether
                    // or not that result's Success flag is set.
                    if (r.OpeningDimensionId == null || r.OpeningDimensionId == ElementId.InvalidElementId)
                    {
                        continue;
                    }
                    openingDimIds.Add(GalroLiaElementIdCompat.GetValue(r.OpeningDimensionId));
                }
            }

            // Collect surviving wall-chain and overall dimension ids from the
            // V2 engine result (only sides that reported those roles created).
            var v2WallDimIds = new System.Collections.Generic.List<long>();
            var v2OverallDimIds = new System.Collections.Generic.List<long>();
            var successfulV2Sides = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (v2Run != null && v2Run.Sides != null)
            {
                foreach (var sr in v2Run.Sides)
                {
                    if (sr == null || string.IsNullOrEmpty(sr.SideName))
                    {
                        continue;
                    }
                    // A wall-chain id counts only when the side reports WallChainCreated and the
                    // id is valid; the overall id below follows the same rule.
                    if (sr.WallChainCreated && sr.WallChainDimensionId != null
                        && sr.WallChainDimensionId != ElementId.InvalidElementId)
                    {
                        v2WallDimIds.Add(GalroLiaElementIdCompat.GetValue(sr.WallChainDimensionId));
                    }
                    if (sr.OverallCreated && sr.OverallDimensionId != null
                        && sr.OverallDimensionId != ElementId.InvalidElementId)
                    {
                        v2OverallDimIds.Add(GalroLiaElementIdCompat.GetValue(sr.OverallDimensionId));
                    }
                    // A V2 side counts as successful only when it created both a wall chain and an
                    // overall; opening success plays no part. The set ignores case, so "North" and
                    // "north" count once.
                    if (sr.WallChainCreated && sr.OverallCreated)
                    {
                        successfulV2Sides.Add(sr.SideName);
                    }
                }
            }

            // Duplicates are the ids that occur more than once in a role; for example, wall ids
            // [5, 7, 5] give duplicates [5].
            var duplicateOpeningIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.GroupBy(openingDimIds, x => x), g => g.Count() > 1), g => g.Key));
            var duplicateWallIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.GroupBy(v2WallDimIds, x => x), g => g.Count() > 1), g => g.Key));
            var duplicateOverallIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.GroupBy(v2OverallDimIds, x => x), g => g.Count() > 1), g => g.Key));

            // The expected count is fixed at four, one per compass side.
            const int expectedSides = 4;
            int successfulSideCount = successfulV2Sides.Count;
            int distinctOpeningIds = System.Linq.Enumerable.Distinct(openingDimIds).Count();
            int distinctWallIds = System.Linq.Enumerable.Distinct(v2WallDimIds).Count();
            int distinctOverallIds = System.Linq.Enumerable.Distinct(v2OverallDimIds).Count();
            // Passing needs four distinct successful V2 sides, four distinct ids in every role, no
            // duplicates, and, when a V2 run exists, its reported totals equal to four. Opening
            // ids [10, 11, 12, 12] give three distinct ids and duplicates [12], so the check
            // fails. With v2Run null the successful side count is zero, so the result is always
            // "no".
            bool passed = successfulSideCount == expectedSides
                          && distinctOpeningIds == expectedSides
                          && distinctWallIds == expectedSides
                          && distinctOverallIds == expectedSides
                          && duplicateOpeningIds.Count == 0
                          && duplicateWallIds.Count == 0
                          && duplicateOverallIds.Count == 0
                          && (v2Run == null || v2Run.WallChainDimensionsCreated == expectedSides)
                          && (v2Run == null || v2Run.OverallDimensionsCreated == expectedSides);

            sb.AppendLine();
            sb.AppendLine("FULLSTACK ROLE COUNT ASSERTION");
            sb.AppendLine("------------------------------");
            sb.AppendLine("expectedSides=" + expectedSides);
            sb.AppendLine("distinctSuccessfulSides=" + successfulSideCount);
            sb.AppendLine("openingDimensions=" + distinctOpeningIds);
            sb.AppendLine("wallDimensions=" + distinctWallIds);
            sb.AppendLine("overallDimensions=" + distinctOverallIds);
            // Raw V2 totals are printed beside the distinct counts so a total that disagrees with
            // the ids found per side shows up.
            sb.AppendLine("V2WallDimensionCount=" + (v2Run != null ? v2Run.WallChainDimensionsCreated : 0));
            sb.AppendLine("V2OverallDimensionCount=" + (v2Run != null ? v2Run.OverallDimensionsCreated : 0));
            sb.AppendLine("duplicateOpeningIds=" + string.Join(",", duplicateOpeningIds));
            sb.AppendLine("duplicateWallIds=" + string.Join(",", duplicateWallIds));
            sb.AppendLine("duplicateOverallIds=" + string.Join(",", duplicateOverallIds));
            sb.AppendLine("passed=" + (passed ? "yes" : "no"));
            if (!passed)
            {
                // The failure line is written only when the check fails; the individual numbers
                // above show which condition failed.
                sb.AppendLine("FAILURE=role counts must be exactly 4/4/4 with one NESW stack each");
            }
        }

        /// <summary>
        /// Read-only diagnostic that identifies whether the opening-to-opening,
        /// wall-to-wall and overall-to-overall dimension ids of a per-side stack are
        /// genuinely different elements in the plan, or whether a later role reuses
        /// the same dimension element / a near-coincident dimension chain. Never
        /// deletes, merges, regenerates, moves or otherwise modifies dimensions.
        /// </summary>
        private static void AppendDimensionRoleDuplicationAudit(
            Document doc,
            View plan,
            System.Collections.Generic.List<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            System.Text.StringBuilder sb)
        {
            // Without a target builder the audit writes nothing.
            if (sb == null)
            {
                return;
            }
            sb.AppendLine();
            sb.AppendLine("DIMENSION ROLE DUPLICATION AUDIT");
            sb.AppendLine("--------------------------------");
            sb.AppendLine("note=diagnostic-only; no deletion/merge/regeneration");

            // Sides are audited in this fixed order, so results carrying any other side name are
            // never examined here.
            string[] sides = new string[] { "North", "East", "South", "West" };
            for (int i = 0; i < sides.Length; i++)
            {
                string sideName = sides[i];
                // Only the first result whose name matches, ignoring case, is used for each side;
                // later results with the same name are not audited.
                FullStackDimensionCommandV5.SideDimensionResultV5 openingSide =
                    results != null
                        ? results.FirstOrDefault(r => r != null && string.Equals(r.SideName, sideName, StringComparison.OrdinalIgnoreCase))
                        : null;
                FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult repairSide =
                    v2Run != null && v2Run.Sides != null
                        ? v2Run.Sides.FirstOrDefault(r => r != null && string.Equals(r.SideName, sideName, StringComparison.OrdinalIgnoreCase))
                        : null;

                // Each list holds at most one id; the lists exist so that a missing role prints
                // "(none)" rather than an invalid id.
                System.Collections.Generic.List<long> openingDimIds = new System.Collections.Generic.List<long>();
                System.Collections.Generic.List<long> wallDimIds = new System.Collections.Generic.List<long>();
                System.Collections.Generic.List<long> overallDimIds = new System.Collections.Generic.List<long>();

                if (openingSide != null
                    && openingSide.OpeningDimensionId != null
                    && openingSide.OpeningDimensionId != ElementId.InvalidElementId)
                {
                    openingDimIds.Add(GalroLiaElementIdCompat.GetValue(openingSide.OpeningDimensionId));
                }
                if (repairSide != null
                    && repairSide.WallChainDimensionId != null
                    && repairSide.WallChainDimensionId != ElementId.InvalidElementId)
                {
                    wallDimIds.Add(GalroLiaElementIdCompat.GetValue(repairSide.WallChainDimensionId));
                }
                if (repairSide != null
                    && repairSide.OverallDimensionId != null
                    && repairSide.OverallDimensionId != ElementId.InvalidElementId)
                {
                    overallDimIds.Add(GalroLiaElementIdCompat.GetValue(repairSide.OverallDimensionId));
                }

                sb.AppendLine("side=" + sideName);
                sb.AppendLine("V5OpeningDimensionIds=" + (openingDimIds.Count == 0 ? "(none)" : string.Join(",", openingDimIds)));
                sb.AppendLine("V2WallDimensionIds=" + (wallDimIds.Count == 0 ? "(none)" : string.Join(",", wallDimIds)));
                sb.AppendLine("V2OverallDimensionIds=" + (overallDimIds.Count == 0 ? "(none)" : string.Join(",", overallDimIds)));

                // Three pairwise checks per side compare opening against wall chain, opening
                // against overall, and wall chain against overall.
                AuditDimPair(
                    doc,
                    plan,
                    sb,
                    sideName,
                    "V5Opening",
                    "V2Wall",
                    openingSide != null ? openingSide.OpeningDimensionId : null,
                    repairSide != null ? repairSide.WallChainDimensionId : null);
                AuditDimPair(
                    doc,
                    plan,
                    sb,
                    sideName,
                    "V5Opening",
                    "V2Overall",
                    openingSide != null ? openingSide.OpeningDimensionId : null,
                    repairSide != null ? repairSide.OverallDimensionId : null);
                AuditDimPair(
                    doc,
                    plan,
                    sb,
                    sideName,
                    "V2Wall",
                    "V2Overall",
                    repairSide != null ? repairSide.WallChainDimensionId : null,
                    repairSide != null ? repairSide.OverallDimensionId : null);
            }
        }

        /// <summary>
        /// Writes one block of comparison lines for two dimension ids; a pair is a probable
        /// duplicate only when both ids resolve to dimensions in the same owner view, with the same
        /// reference element ids, at nearly the same line position.
        /// </summary>
        private static void AuditDimPair(
            Document doc,
            View plan,
            System.Text.StringBuilder sb,
            string sideName,
            string roleA,
            string roleB,
            ElementId idA,
            ElementId idB)
        {
            sb.AppendLine("pair=" + sideName + ":" + roleA + " vs " + roleB);
            // A missing or invalid id on either side means there is nothing to compare, so every
            // check prints n/a and the pair is never a probable duplicate.
            if (idA == null || idA == ElementId.InvalidElementId
                || idB == null || idB == ElementId.InvalidElementId)
            {
                sb.AppendLine("sameView=n/a");
                sb.AppendLine("sameReferenceElementIds=n/a");
                sb.AppendLine("sameReferenceCount=n/a");
                sb.AppendLine("sameDimensionLineDepthWithin5mm=n/a");
                sb.AppendLine("probableDuplicate=no");
                return;
            }

            // Ids that do not resolve to a Dimension element, such as a deleted element or another
            // element type, get the same n/a result.
            Dimension dimA = doc.GetElement(idA) as Dimension;
            Dimension dimB = doc.GetElement(idB) as Dimension;
            if (dimA == null || dimB == null)
            {
                sb.AppendLine("sameView=n/a");
                sb.AppendLine("sameReferenceElementIds=n/a");
                sb.AppendLine("sameReferenceCount=n/a");
                sb.AppendLine("sameDimensionLineDepthWithin5mm=n/a");
                sb.AppendLine("probableDuplicate=no");
                return;
            }

            // Owner views are compared by their numeric id values.
            bool sameView = dimA.OwnerViewId != null && dimB.OwnerViewId != null
                && GalroLiaElementIdCompat.GetValue(dimA.OwnerViewId) == GalroLiaElementIdCompat.GetValue(dimB.OwnerViewId);

            System.Collections.Generic.List<long> refIdsA = CollectDimensionReferenceElementIds(dimA);
            System.Collections.Generic.List<long> refIdsB = CollectDimensionReferenceElementIds(dimB);
            // Reference ids are compared as sorted sequences, so order does not matter but repeats
            // do: [3, 4, 4] does not match [3, 4]. Two dimensions with no element references never
            // match.
            bool sameRefIds = refIdsA.Count > 0 && refIdsA.Count == refIdsB.Count
                && refIdsA.OrderBy(x => x).SequenceEqual(refIdsB.OrderBy(x => x));

            double depthA = GetDimensionLineDepthApprox(dimA);
            double depthB = GetDimensionLineDepthApprox(dimB);
            // Either key being NaN makes the depths count as different; otherwise they must lie
            // within OpeningPairDedupTolFt of each other.
            bool sameDepth = !double.IsNaN(depthA) && !double.IsNaN(depthB)
                && System.Math.Abs(depthA - depthB) <= OpeningPairDedupTolFt;

            // All three conditions must hold; a shared reference set alone at a different depth is
            // not flagged.
            bool probableDuplicate = sameView && sameRefIds && sameDepth;
            sb.AppendLine("sameView=" + (sameView ? "yes" : "no"));
            sb.AppendLine("sameReferenceElementIds=" + (sameRefIds ? "yes" : "no"));
            // The count comparison is printed separately so a pair with equal reference counts but
            // different ids can still be spotted.
            sb.AppendLine("sameReferenceCount=" + (refIdsA.Count == refIdsB.Count ? "yes" : "no")
                + " (a=" + refIdsA.Count + ",b=" + refIdsB.Count + ")");
            sb.AppendLine("sameDimensionLineDepthWithin5mm=" + (sameDepth ? "yes" : "no"));
            sb.AppendLine("probableDuplicate=" + (probableDuplicate ? "yes" : "no"));
        }

        /// <summary>
        /// Lists the element ids behind each reference of the dimension, in reference order,
        /// skipping null references and invalid ids; repeated elements are kept.
        /// </summary>
        private static System.Collections.Generic.List<long> CollectDimensionReferenceElementIds(Dimension dim)
        {
            var ids = new System.Collections.Generic.List<long>();
            if (dim == null) return ids;
            // Any exception while reading references is swallowed, and the ids gathered before it
            // are still returned.
            try
            {
                ReferenceArray refs = dim.References;
                if (refs == null) return ids;
                foreach (Reference r in refs)
                {
                    if (r == null) continue;
                    ElementId id = r.ElementId;
                    if (id != null && id != ElementId.InvalidElementId)
                    {
                        ids.Add(GalroLiaElementIdCompat.GetValue(id));
                    }
                }
            }
            catch
            {
            }
            return ids;
        }

        /// <summary>
        /// Returns a compact, comparable key for the dimension line depth of a
        /// linear dimension (the sum of X and Y at the midpoint of its curve), or
        /// NaN when it cannot be evaluated. Two dimensions that share the same line
        /// through this key are a strong indicator of a duplicated / coincident
        /// dimension chain in the same view.
        /// </summary>
        private static double GetDimensionLineDepthApprox(Dimension dim)
        {
            try
            {
                Curve curve = dim.Curve;
                if (curve == null)
                {
                    return double.NaN;
                }
                // The normalized parameter 0.5 evaluates the midpoint of the dimension curve.
                XYZ mid = curve.Evaluate(0.5, true);
                if (mid == null)
                {
                    return double.NaN;
                }
                // The key is not unique to one line: a midpoint at (10, 3) and one at (12, 1) both
                // give 13, so those two dimensions would count as the same depth.
                return mid.X + mid.Y;
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Builds the four side contexts in North, East, South, West order; DepthAxis always points
        /// along positive Y or X, so only OutwardNormal tells opposite sides apart.
        /// </summary>
        private static System.Collections.Generic.List<FacadeSideContext> BuildSideDefinitionsAuto()
        {
            var list = new System.Collections.Generic.List<FacadeSideContext>();

            // North measures along X, takes its depth along Y, and faces positive Y.
            list.Add(new FacadeSideContext
            {
                Name = "North",
                OutwardNormal = new XYZ(0, 1, 0),
                AlongAxis = new XYZ(1, 0, 0),
                DepthAxis = new XYZ(0, 1, 0),
                IsHorizontal = true
            });

            // East measures along Y, takes its depth along X, and faces positive X.
            list.Add(new FacadeSideContext
            {
                Name = "East",
                OutwardNormal = new XYZ(1, 0, 0),
                AlongAxis = new XYZ(0, 1, 0),
                DepthAxis = new XYZ(1, 0, 0),
                IsHorizontal = false
            });

            // South shares North's along and depth axes and differs only by its negative Y outward
            // normal.
            list.Add(new FacadeSideContext
            {
                Name = "South",
                OutwardNormal = new XYZ(0, -1, 0),
                AlongAxis = new XYZ(1, 0, 0),
                DepthAxis = new XYZ(0, 1, 0),
                IsHorizontal = true
            });

            // West shares East's along and depth axes and differs only by its negative X outward
            // normal.
            list.Add(new FacadeSideContext
            {
                Name = "West",
                OutwardNormal = new XYZ(-1, 0, 0),
                AlongAxis = new XYZ(0, 1, 0),
                DepthAxis = new XYZ(1, 0, 0),
                IsHorizontal = false
            });

            return list;
        }
    }
}
