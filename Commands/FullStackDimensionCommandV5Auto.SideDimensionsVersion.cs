/*
 * Builds per-side facade dimension results from the V5 opening engine, turns a facade run's wall
 * visibility into a mask for the V2 wall/overall engine, and writes text reports that check the
 * dimensions produced. BuildSideDefinitionsAuto supplies four side definitions (North, East,
 * South, West). CreateSideDimensionsWithExactStableWallChainAuto runs the opening engine for one
 * side and clears that result's wall-chain and overall fields. The report methods rely on that
 * split: opening dimension ids come from the V5 side results, and wall and overall ids come from
 * the V2 run result. Every report method only appends to the StringBuilder it is given and changes
 * no model elements.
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
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Creates only the opening dimension for one side through
        /// FullStackDimensionCommandV5.CreateDimensionsForSideV5 and returns a result that is never
        /// null, with its wall-chain and overall fields forced to "not created".
        /// </summary>
        private static FullStackDimensionCommandV5.SideDimensionResultV5 CreateSideDimensionsWithExactStableWallChainAuto(
            Document doc,
            ViewPlan plan,
            List<Wall> openingEngineChainWalls,
            List<Wall> openingWalls,
            SideDef side,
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
            // A null chain becomes an empty list, and ToList passes the engine its own list, so
            // the engine never receives null or the caller's list object.
            List<Wall> openingOnlyChain = openingEngineChainWalls != null
                ? openingEngineChainWalls.ToList()
                : new List<Wall>();

            // The side supplies the direction, run axis, perpendicular axis and name; the last
            // three arguments (false, null, false) are passed to the engine as they stand.
            FullStackDimensionCommandV5.SideDimensionResultV5 dr = FullStackDimensionCommandV5.CreateDimensionsForSideV5(
                doc,
                plan,
                openingOnlyChain,
                openingWalls,
                side.GlobalHorizontalDimensionDirection,
                side.RunAxis,
                side.PerpAxis,
                baseLine,
                side.Name,
                logger,
                facadeForDimensions,
                acceptedOpeningIds,
                false,
                null,
                false);

            // The launch-status block is written only when a log builder is supplied; it records
            // that opening creation was attempted and that the wall-chain, overall and hybrid
            // paths were not.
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
                // Reads OpeningDimensionCreated before the null fallback below, so a null engine
                // result is logged as "no".
                diagnosticLog.AppendLine("V5OpeningCreated=" + (dr != null && dr.OpeningDimensionCreated ? "yes" : "no"));
            }

            // A null engine result is replaced with a failed result named after the side, so the
            // caller always has an object whose fields it can read and write.
            if (dr == null)
            {
                dr = new FullStackDimensionCommandV5.SideDimensionResultV5
                {
                    SideName = side != null ? side.Name : string.Empty,
                    Success = false,
                    FailureReason = "V5 opening engine returned null",
                };
            }

            // Wall-chain and overall values are reset here on both paths because, in the reports
            // below, those roles are read from the V2 run result and not from this V5 result.
            dr.WallChainCreated = false;
            dr.OverallCreated = false;
            dr.WallChainDimensionsCreated = 0;
            dr.OverallDimensionsCreated = 0;
            dr.WallChainDimensionId = ElementId.InvalidElementId;
            dr.OverallDimensionId = ElementId.InvalidElementId;

            return dr;
        }

        /// <summary>
        /// Converts each picked facade wall's visibility state into id sets on a mask for the V2
        /// engine. VisibilityResolved tells whether the sets can be relied on.
        /// </summary>
        private static FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2 BuildV5FacadeVisibilityMaskForV2(AutoFacadeRunV5 ortho)
        {
            FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2 mask =
                new FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2
                {
                    SideName = ortho != null ? ortho.SideName : string.Empty,
                    VisibilityResolved = false,
                };

            // With no facade run, or a run flagged ByLineContractMissing, the mask returns
            // unresolved with empty sets.
            if (ortho == null || ortho.ByLineContractMissing)
            {
                return mask;
            }

            // The mask counts as resolved once a run with its contract is present, even if
            // FacadeWalls is null and every set stays empty.
            mask.VisibilityResolved = true;
            if (ortho.FacadeWalls == null)
            {
                return mask;
            }

            foreach (AutoFacadePickedWallV5 w in ortho.FacadeWalls)
            {
                if (w == null)
                {
                    continue;
                }

                long wid = w.WallId;
                // Only the Full, Partial and Hidden states are sorted; a wall in any other state
                // is left out of all three sets.
                if (w.Vis == FacadeWallVisibilityState.Full)
                {
                    mask.FullFacadeWallIds.Add(wid);
                }
                else if (w.Vis == FacadeWallVisibilityState.Partial)
                {
                    mask.PartialFacadeWallIds.Add(wid);
                }
                else if (w.Vis == FacadeWallVisibilityState.Hidden)
                {
                    mask.HiddenFacadeWallIds.Add(wid);
                }
            }

            // A wall id listed more than once keeps its visible state: an id in both Hidden and
            // Full or Partial is removed from Hidden. For example, wall 7 listed as Hidden and as
            // Partial ends up only in PartialFacadeWallIds. An id can still be in both Full and
            // Partial.
            mask.HiddenFacadeWallIds.RemoveWhere(delegate(long id)
            {
                return mask.FullFacadeWallIds.Contains(id) || mask.PartialFacadeWallIds.Contains(id);
            });

            return mask;
        }

        /// <summary>
        /// A missing result counts as failed, the same as one with Success false.
        /// </summary>
        private static string SideStatus(FullStackDimensionCommandV5.SideDimensionResultV5 r)
        {
            if (r == null || !r.Success)
            {
                return "Failed";
            }

            return "Success";
        }

        /// <summary>
        /// Writes one yes/no line per compass side, followed by totals across all results.
        /// </summary>
        private static void WriteAutoSummary(StringBuilder sb, List<FullStackDimensionCommandV5.SideDimensionResultV5> results)
        {
            List<FullStackDimensionCommandV5.SideDimensionResultV5> rr = results;
            // The failed-side list keeps the order of the results and repeats a side name if it
            // appears more than once.
            List<string> failed = rr.Where(delegate(FullStackDimensionCommandV5.SideDimensionResultV5 x)
            {
                return !x.Success;
            })
                .Select(delegate(FullStackDimensionCommandV5.SideDimensionResultV5 x)
            {
                return x.SideName;
            })
                .ToList();

            sb.AppendLine();
            sb.AppendLine("AUTO ALL SIDES SUMMARY");
            sb.AppendLine("----------------------");
            // Side names are matched without regard to case; a side with no result gives null,
            // which SideStatus reports as Failed, so its line shows "no".
            sb.AppendLine("northSuccess=" + (SideStatus(rr.FirstOrDefault(x => string.Equals(x.SideName, "North", StringComparison.OrdinalIgnoreCase))) == "Success" ? "yes" : "no"));
            sb.AppendLine("eastSuccess=" + (SideStatus(rr.FirstOrDefault(x => string.Equals(x.SideName, "East", StringComparison.OrdinalIgnoreCase))) == "Success" ? "yes" : "no"));
            sb.AppendLine("southSuccess=" + (SideStatus(rr.FirstOrDefault(x => string.Equals(x.SideName, "South", StringComparison.OrdinalIgnoreCase))) == "Success" ? "yes" : "no"));
            sb.AppendLine("westSuccess=" + (SideStatus(rr.FirstOrDefault(x => string.Equals(x.SideName, "West", StringComparison.OrdinalIgnoreCase))) == "Success" ? "yes" : "no"));
            sb.AppendLine("sidesCompleted=" + rr.Count(x => x.Success));
            // These totals count results whose flag is set, not distinct dimension ids. For
            // results built by CreateSideDimensionsWithExactStableWallChainAuto, the wall-chain
            // and overall totals are 0 because that method clears both flags.
            sb.AppendLine("openingDimensionsCreated=" + rr.Sum(x => x.OpeningDimensionCreated ? 1 : 0));
            sb.AppendLine("wallChainDimensionsCreated=" + rr.Sum(x => x.WallChainCreated ? 1 : 0));
            sb.AppendLine("overallDimensionsCreated=" + rr.Sum(x => x.OverallCreated ? 1 : 0));
            sb.AppendLine("markerFallbacksUsed=" + rr.Sum(x => x.MarkerFallbackUsed ? 1 : 0));
            sb.AppendLine("failedSides=" + string.Join(",", failed));
        }

        /// <summary>
        /// Checks that the full stack has exactly four distinct opening, wall-chain and overall
        /// dimensions, with no id repeated, and writes a pass/fail report.
        /// </summary>
        private static void AppendFullStackRoleCountAssertion(
            List<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            StringBuilder sb)
        {
            if (sb == null)
            {
                return;
            }

            // Opening ids come only from the V5 side results; a missing or invalid id is skipped.
            List<long> openingIds = new List<long>();
            if (results != null)
            {
                foreach (FullStackDimensionCommandV5.SideDimensionResultV5 r in results)
                {
                    if (r == null)
                    {
                        continue;
                    }

                    if (r.OpeningDimensionId != null && r.OpeningDimensionId != ElementId.InvalidElementId)
                    {
                        openingIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.OpeningDimensionId));
                    }
                }
            }

            List<long> wallIds = new List<long>();
            List<long> overallIds = new List<long>();
            HashSet<string> successfulSidesFromV2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (v2Run != null && v2Run.Sides != null)
            {
                foreach (FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult s in v2Run.Sides)
                {
                    if (s == null || string.IsNullOrEmpty(s.SideName))
                    {
                        continue;
                    }

                    // Wall and overall ids from V2 are counted only when the matching Created flag
                    // is set and the id is valid.
                    if (s.WallChainCreated && s.WallChainDimensionId != null && s.WallChainDimensionId != ElementId.InvalidElementId)
                    {
                        wallIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(s.WallChainDimensionId));
                    }

                    if (s.OverallCreated && s.OverallDimensionId != null && s.OverallDimensionId != ElementId.InvalidElementId)
                    {
                        overallIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(s.OverallDimensionId));
                    }

                    // A side counts as successful only when V2 created both its wall chain and its
                    // overall dimension. A HashSet that ignores case means two entries for the
                    // same side count once.
                    if (s.WallChainCreated && s.OverallCreated)
                    {
                        successfulSidesFromV2.Add(s.SideName);
                    }
                }
            }

            // Each duplicate list holds the ids that occur more than once. For example, opening
            // ids 101,102,102,104 give dupOpen = [102] and openingUnique = 3, so the check fails.
            List<long> dupOpen = openingIds.GroupBy(delegate(long x)
            {
                return x;
            })
                .Where(delegate(System.Linq.IGrouping<long, long> g)
            {
                return g.Count() > 1;
            })
                .Select(delegate(System.Linq.IGrouping<long, long> g)
            {
                return g.Key;
            })
                .ToList();
            List<long> dupWall = wallIds.GroupBy(delegate(long x)
            {
                return x;
            })
                .Where(delegate(System.Linq.IGrouping<long, long> g)
            {
                return g.Count() > 1;
            })
                .Select(delegate(System.Linq.IGrouping<long, long> g)
            {
                return g.Key;
            })
                .ToList();
            List<long> dupOverall = overallIds.GroupBy(delegate(long x)
            {
                return x;
            })
                .Where(delegate(System.Linq.IGrouping<long, long> g)
            {
                return g.Count() > 1;
            })
                .Select(delegate(System.Linq.IGrouping<long, long> g)
            {
                return g.Key;
            })
                .ToList();

            int openingUnique = openingIds.Distinct().Count();
            int wallUnique = wallIds.Distinct().Count();
            int overallUnique = overallIds.Distinct().Count();
            int distinctSides = successfulSidesFromV2.Count;

            // Every count must equal exactly 4. With a null v2Run the two V2 counter checks are
            // skipped, but no wall or overall ids are collected, so wallUnique and overallUnique
            // are 0 and the check still fails.
            bool passed = distinctSides == 4
                && openingUnique == 4
                && wallUnique == 4
                && overallUnique == 4
                && dupOpen.Count == 0
                && dupWall.Count == 0
                && dupOverall.Count == 0
                && (v2Run == null || v2Run.WallChainDimensionsCreated == 4)
                && (v2Run == null || v2Run.OverallDimensionsCreated == 4);

            sb.AppendLine();
            sb.AppendLine("FULLSTACK ROLE COUNT ASSERTION");
            sb.AppendLine("------------------------------");
            sb.AppendLine("expectedSides=4");
            sb.AppendLine("distinctSuccessfulSides=" + distinctSides.ToString());
            sb.AppendLine("openingDimensions=" + openingUnique.ToString());
            sb.AppendLine("wallDimensions=" + wallUnique.ToString());
            sb.AppendLine("overallDimensions=" + overallUnique.ToString());
            sb.AppendLine("V2WallDimensionCount=" + (v2Run != null ? v2Run.WallChainDimensionsCreated : 0).ToString());
            sb.AppendLine("V2OverallDimensionCount=" + (v2Run != null ? v2Run.OverallDimensionsCreated : 0).ToString());
            sb.AppendLine("duplicateOpeningIds=" + string.Join(",", dupOpen));
            sb.AppendLine("duplicateWallIds=" + string.Join(",", dupWall));
            sb.AppendLine("duplicateOverallIds=" + string.Join(",", dupOverall));
            sb.AppendLine("passed=" + (passed ? "yes" : "no"));
            if (!passed)
            {
                // This failure line is written only when the check fails; the counts above show
                // which role is off.
                sb.AppendLine("FAILURE=role counts must be exactly 4/4/4 with one NESW stack each");
            }
        }

        /// <summary>
        /// For each of the four sides in fixed order, lists the opening, wall-chain and overall
        /// dimension ids and compares each pair of roles to flag probable duplicates.
        /// </summary>
        private static void AppendDimensionRoleDuplicationAudit(
            Document doc,
            View plan,
            List<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            StringBuilder sb)
        {
            if (sb == null)
            {
                return;
            }

            sb.AppendLine();
            sb.AppendLine("DIMENSION ROLE DUPLICATION AUDIT");
            sb.AppendLine("--------------------------------");
            sb.AppendLine("note=diagnostic-only; no deletion/merge/regeneration");

            string[] sideNames = new string[] { "North", "East", "South", "West" };
            for (int i = 0; i < sideNames.Length; i++)
            {
                string sideName = sideNames[i];
                // Takes the first result whose name matches the side, ignoring case; later results
                // with the same name are not audited.
                FullStackDimensionCommandV5.SideDimensionResultV5 v5 = results != null
                    ? results.FirstOrDefault(delegate(FullStackDimensionCommandV5.SideDimensionResultV5 x)
                    {
                        return string.Equals(x != null ? x.SideName : null, sideName, StringComparison.OrdinalIgnoreCase);
                    })
                    : null;

                FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2 = v2Run != null && v2Run.Sides != null
                    ? v2Run.Sides.FirstOrDefault(delegate(FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult x)
                    {
                        return string.Equals(x != null ? x.SideName : null, sideName, StringComparison.OrdinalIgnoreCase);
                    })
                    : null;

                List<long> openingIds = new List<long>();
                List<long> wallIds = new List<long>();
                List<long> overallIds = new List<long>();

                // Unlike the count check, these ids are listed whether or not the Created flags
                // are set, as long as the id is valid.
                if (v5 != null && v5.OpeningDimensionId != null && v5.OpeningDimensionId != ElementId.InvalidElementId)
                {
                    openingIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(v5.OpeningDimensionId));
                }

                if (v2 != null && v2.WallChainDimensionId != null && v2.WallChainDimensionId != ElementId.InvalidElementId)
                {
                    wallIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(v2.WallChainDimensionId));
                }

                if (v2 != null && v2.OverallDimensionId != null && v2.OverallDimensionId != ElementId.InvalidElementId)
                {
                    overallIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(v2.OverallDimensionId));
                }

                sb.AppendLine("side=" + sideName);
                sb.AppendLine("V5OpeningDimensionIds=" + (openingIds.Count == 0 ? "(none)" : string.Join(",", openingIds)));
                sb.AppendLine("V2WallDimensionIds=" + (wallIds.Count == 0 ? "(none)" : string.Join(",", wallIds)));
                sb.AppendLine("V2OverallDimensionIds=" + (overallIds.Count == 0 ? "(none)" : string.Join(",", overallIds)));

                // Three comparisons cover every pair of the three roles for this side. A missing
                // id in a pair gives "n/a" lines instead of a comparison.
                AuditDimPair(doc, plan, sb, sideName, "V5Opening", "V2Wall", v5 != null ? v5.OpeningDimensionId : null, v2 != null ? v2.WallChainDimensionId : null);
                AuditDimPair(doc, plan, sb, sideName, "V5Opening", "V2Overall", v5 != null ? v5.OpeningDimensionId : null, v2 != null ? v2.OverallDimensionId : null);
                AuditDimPair(doc, plan, sb, sideName, "V2Wall", "V2Overall", v2 != null ? v2.WallChainDimensionId : null, v2 != null ? v2.OverallDimensionId : null);
            }
        }

        /// <summary>
        /// Flags two dimensions as a probable duplicate only when they share an owner view,
        /// reference the same element ids, and have line depths within OpeningPairDedupTolFt of
        /// each other.
        /// </summary>
        private static void AuditDimPair(
            Document doc,
            View plan,
            StringBuilder sb,
            string sideName,
            string roleA,
            string roleB,
            ElementId idA,
            ElementId idB)
        {
            sb.AppendLine("pair=" + sideName + ":" + roleA + " vs " + roleB);
            // An absent or invalid id means there is nothing to compare, so every field is "n/a"
            // and the duplicate flag is "no".
            if (idA == null || idA == ElementId.InvalidElementId || idB == null || idB == ElementId.InvalidElementId)
            {
                sb.AppendLine("sameView=n/a");
                sb.AppendLine("sameReferenceElementIds=n/a");
                sb.AppendLine("sameReferenceCount=n/a");
                sb.AppendLine("sameDimensionLineDepthWithin5mm=n/a");
                sb.AppendLine("probableDuplicate=no");
                return;
            }

            Element e1 = doc.GetElement(idA);
            Element e2 = doc.GetElement(idB);
            Dimension d1 = e1 as Dimension;
            Dimension d2 = e2 as Dimension;
            // An id that does not resolve to a Dimension in the document is treated the same way
            // as an absent id.
            if (d1 == null || d2 == null)
            {
                sb.AppendLine("sameView=n/a");
                sb.AppendLine("sameReferenceElementIds=n/a");
                sb.AppendLine("sameReferenceCount=n/a");
                sb.AppendLine("sameDimensionLineDepthWithin5mm=n/a");
                sb.AppendLine("probableDuplicate=no");
                return;
            }

            bool sameView = d1.OwnerViewId != null
                && d2.OwnerViewId != null
                && RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(d1.OwnerViewId) == RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(d2.OwnerViewId);

            List<long> ids1 = CollectDimensionReferenceElementIds(d1);
            List<long> ids2 = CollectDimensionReferenceElementIds(d2);
            // Both id lists are sorted before comparing, so order does not matter but repeats do.
            // For example, [5,9] and [9,5] match; [5,5,9] and [5,9,9] have equal counts but differ
            // once sorted. Two empty lists never match.
            bool sameRefs = ids1.Count > 0
                && ids1.Count == ids2.Count
                && ids1.OrderBy(delegate(long x)
                {
                    return x;
                }).SequenceEqual(ids2.OrderBy(delegate(long x)
                {
                    return x;
                }));

            double depth1 = GetDimensionLineDepthApprox(d1);
            double depth2 = GetDimensionLineDepthApprox(d2);
            // A NaN depth from either dimension makes sameDepth false, and so the pair is not a
            // duplicate.
            bool sameDepth = !double.IsNaN(depth1) && !double.IsNaN(depth2)
                && Math.Abs(depth1 - depth2) <= OpeningPairDedupTolFt;

            bool probableDup = sameView && sameRefs && sameDepth;

            sb.AppendLine("sameView=" + (sameView ? "yes" : "no"));
            sb.AppendLine("sameReferenceElementIds=" + (sameRefs ? "yes" : "no"));
            // The count line compares sizes only and prints both counts, so it can show "yes" even
            // when the ids themselves differ.
            sb.AppendLine("sameReferenceCount=" + (ids1.Count == ids2.Count ? "yes" : "no") + " (a=" + ids1.Count.ToString() + ",b=" + ids2.Count.ToString() + ")");
            sb.AppendLine("sameDimensionLineDepthWithin5mm=" + (sameDepth ? "yes" : "no"));
            sb.AppendLine("probableDuplicate=" + (probableDup ? "yes" : "no"));
        }

        /// <summary>
        /// Returns the element ids of a dimension's references in their stored order, keeping
        /// repeats and dropping null references and invalid ids.
        /// </summary>
        private static List<long> CollectDimensionReferenceElementIds(Dimension dim)
        {
            List<long> ouid = new List<long>();
            if (dim == null)
            {
                return ouid;
            }

            // Any exception is swallowed, and the ids gathered up to that point are returned, so a
            // partial or empty list can come back.
            try
            {
                ReferenceArray refs = dim.References;
                if (refs == null)
                {
                    return ouid;
                }

                foreach (Reference r in refs)
                {
                    if (r == null)
                    {
                        continue;
                    }

                    ElementId id = r.ElementId;
                    if (id != null && id != ElementId.InvalidElementId)
                    {
                        ouid.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(id));
                    }
                }
            }
            catch
            {
            }

            return ouid;
        }

        /// <summary>
        /// Reduces a dimension line to one number: the X plus Y of its curve's midpoint at
        /// normalized parameter 0.5. For example, a midpoint of (10, 4, 0) gives 14.
        /// </summary>
        private static double GetDimensionLineDepthApprox(Dimension dim)
        {
            try
            {
                Curve c = dim.Curve;
                // A missing curve, a missing midpoint or any exception gives NaN, which
                // AuditDimPair reads as "depth unknown".
                if (c == null)
                {
                    return double.NaN;
                }

                XYZ mid = c.Evaluate(0.5, true);
                if (mid == null)
                {
                    return double.NaN;
                }

                return mid.X + mid.Y;
            }
            catch
            {
                return double.NaN;
            }
        }
        /// <summary>
        /// Returns the four side definitions in North, East, South, West order; the report methods
        /// use the same names and order.
        /// </summary>
        private static List<SideDef> BuildSideDefinitionsAuto()
        {
            List<SideDef> ls = new List<SideDef>();
            // North and South run along X and use Y as their dimension direction; only their
            // PerpAxis differs, +Y for North and −Y for South.
            SideDef definition = new SideDef
            {
                Name = "North",
                RunAxis = global::Autodesk.Revit.DB.XYZ.BasisX,
                PerpAxis = global::Autodesk.Revit.DB.XYZ.BasisY,
                GlobalHorizontalDimensionDirection = global::Autodesk.Revit.DB.XYZ.BasisY,
                UseBaseElevationForRunCoordinateOnly = true,
            };
            ls.Add(definition);
            // lls, llls and lllls all refer to the same list as ls, so each Add appends to the one
            // list that is returned.
            List<SideDef> lls = ls;
            // East and West run along Y and use X as their dimension direction; PerpAxis is +X for
            // East and −X for West, and UseBaseElevationForRunCoordinateOnly is false for both,
            // unlike North and South.
            SideDef sideDef = new SideDef
            {
                Name = "East",
                RunAxis = global::Autodesk.Revit.DB.XYZ.BasisY,
                PerpAxis = global::Autodesk.Revit.DB.XYZ.BasisX,
                GlobalHorizontalDimensionDirection = global::Autodesk.Revit.DB.XYZ.BasisX,
                UseBaseElevationForRunCoordinateOnly = false,
            };
            lls.Add(sideDef);
            List<SideDef> llls = ls;
            SideDef definition2 = new SideDef
            {
                Name = "South",
                RunAxis = global::Autodesk.Revit.DB.XYZ.BasisX,
                PerpAxis = -global::Autodesk.Revit.DB.XYZ.BasisY,
                GlobalHorizontalDimensionDirection = global::Autodesk.Revit.DB.XYZ.BasisY,
                UseBaseElevationForRunCoordinateOnly = true,
            };
            llls.Add(definition2);
            List<SideDef> lllls = ls;
            SideDef definition3 = new SideDef
            {
                Name = "West",
                RunAxis = global::Autodesk.Revit.DB.XYZ.BasisY,
                PerpAxis = -global::Autodesk.Revit.DB.XYZ.BasisX,
                GlobalHorizontalDimensionDirection = global::Autodesk.Revit.DB.XYZ.BasisX,
                UseBaseElevationForRunCoordinateOnly = false,
            };
            lllls.Add(definition3);

            return ls;
        }
    }
}
