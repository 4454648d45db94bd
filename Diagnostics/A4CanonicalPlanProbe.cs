/*
 * Writes key=value audit text into a StringBuilder describing how one plan view's walls were
 * classified as exterior shell, where a side placement anchored its dimensions, and whether a
 * dimension's references leave the facade scope. The component and seed types are local aliases
 * for the topology builder's exterior component and topology result. AppendReport gathers
 * straight, near-axis walls visible in the plan, gives each a ray-sampled exposure score and an
 * endpoint adjacency list, and compares the topology components by bounding-box containment. The
 * static wall-to-component map is shared: AppendTargetPlanIsolation and AppendReport replace it
 * and AppendReport refills it, while the placement and reference audits only read it, so they see
 * component 0 unless AppendReport ran last. Geometry stays in feet until printing converts it with
 * 304.8.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;
using Autodesk.Revit.DB;
using CanonicalFacadeComponent = RevitAIPlugin.Shared.Facade.FacadeTopologyBuilder.ExteriorComponent;
using FullStackSidePlacementContractSeed = RevitAIPlugin.Shared.Facade.FacadeTopologyBuilder.TopologyResult;

namespace RevitAIPlugin.Diagnostics
{
    internal static class A4CanonicalPlanProbe
    {
        /// <summary>
        /// Two location lines are treated as touching when any endpoint pair lies within this plan
        /// distance, about 0.246 ft.
        /// </summary>
        private static readonly double EndpointTol = 75.0 / 304.8; // 75 mm -> feet
        /// <summary>
        /// A wall is kept when the X or Y component of its unit plan direction is at least 0.98,
        /// about 11.5 degrees off an axis. At 10 degrees (cos 0.985) it stays; at 15 degrees (cos
        /// 0.966, sin 0.259) it goes.
        /// </summary>
        private static readonly double AxisAlignedThreshold = 0.98;
        /// <summary>
        /// Minimum location-line length, about 0.492 ft, for a wall to enter the candidate list.
        /// </summary>
        private static readonly double MinWallLength = 150.0 / 304.8; // 150 mm -> feet
        /// <summary>
        /// Doubled in CountRayExposure, so a sample within 100 mm (about 0.328 ft) of another
        /// wall's segment is blocked.
        /// </summary>
        private static readonly double RayHitTol = 50.0 / 304.8; // 50 mm -> feet
        /// <summary>
        /// Ray reach of about 98.43 ft. Over N_SamplesPerWall samples that is one sample every 2.5
        /// m.
        /// </summary>
        private static readonly double ExteriorRayLengthFeet = 30000.0 / 304.8; // 30 m -> feet
        /// <summary>
        /// Samples per ray, and the divisor of the exposure ratio: 6 free samples give 6/12 = 0.5.
        /// </summary>
        private static readonly int N_SamplesPerWall = 12;
        /// <summary>
        /// Wall id to component id map used by all audit methods. A reset installs a new instance,
        /// and an absent key reads as component 0.
        /// </summary>
        private static Dictionary<long, int> g_canonicalToComponentId = new Dictionary<long, int>();

        /// <summary>
        /// Hands out the live dictionary. A reference taken before a reset keeps pointing at the
        /// replaced instance.
        /// </summary>
        public static Dictionary<long, int> CanonicalToComponentId
        {
            get { return g_canonicalToComponentId; }
            private set { g_canonicalToComponentId = value; }
        }

        /// <summary>
        /// Component lookups return 0 from here until AppendReport fills the new map.
        /// </summary>
        public static void ResetComponentAssignmentMapping()
        {
            CanonicalToComponentId = new Dictionary<long, int>();
        }

        public static void AppendTargetPlanIsolation(
            StringBuilder sb,
            Document doc,
            ViewPlan targetPlan)
        {
            // Nothing is written and the map is kept when the builder or the plan is null.
            if (sb == null || targetPlan == null) return;
            // Because the map is emptied here, running this after AppendReport leaves the
            // placement and reference audits with component 0 for every wall.
            ResetComponentAssignmentMapping();

            // A plan with no associated level prints level id 0 and an empty elevation.
            Level targetLevel = targetPlan.GenLevel;
            sb.AppendLine();
            sb.AppendLine("TARGET PLAN ISOLATION");
            sb.AppendLine("---------------------");
            sb.AppendLine("TargetPlanId=" + GalroLiaElementIdCompat.GetValue(targetPlan.Id));
            sb.AppendLine("TargetPlanName=" + targetPlan.Name);
            sb.AppendLine("TargetPlanLevelId=" + (targetLevel != null ? GalroLiaElementIdCompat.GetValue(targetLevel.Id).ToString() : "0"));
            // Elevation in feet times 304.8; a 12 ft level prints 3657.6.
            sb.AppendLine("TargetPlanLevelElevation=" + (targetLevel != null ? (targetLevel.Elevation * 304.8).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : ""));
            // These three flags are constant text, the same on every call.
            sb.AppendLine("GeometryClassificationFresh=yes");
            sb.AppendLine("PriorPlanGeometryReused=no");
            sb.AppendLine("OtherPlanComponentDataUsed=no");
        }

        /// <summary>
        /// Writes the exterior shell audit for one plan: wall blocks, then component blocks, then
        /// summary counters. It first rebuilds the shared wall-to-component map from the topology
        /// result, and the later audits depend on that map. With a null result the map stays empty,
        /// every wall is marked rejected, no component blocks appear and the loop counters print 0.
        /// </summary>
        public static void AppendReport(
            StringBuilder sb,
            Document doc,
            ViewPlan targetPlan,
            FullStackSidePlacementContractSeed contractSeed)
        {
            // doc is needed because walls are collected and wall types are looked up from it.
            if (sb == null || doc == null || targetPlan == null) return;

            Level targetLevel = targetPlan.GenLevel;
            // An invalid id here means no wall is flagged as based on another level.
            ElementId targetLevelId = targetLevel != null ? targetLevel.Id : ElementId.InvalidElementId;

            // Candidates are the straight, near-axis walls of 150 mm or more visible in the plan.
            // The id list is sorted, while the wall blocks follow collector order.
            List<Wall> planWalls = CollectPlanWalls(doc, targetPlan);
            List<long> canonicalIdsInPlan = planWalls
                .Select(w => GalroLiaElementIdCompat.GetValue(w.Id))
                .OrderBy(id => id)
                .ToList();

            ResetComponentAssignmentMapping();
            // Each component's Walls are written into the map in order, so a wall listed by two
            // components keeps the later component id.
            if (contractSeed != null && contractSeed.Components != null)
            {
                for (int ci = 0; ci < contractSeed.Components.Count; ci++)
                {
                    CanonicalFacadeComponent comp = contractSeed.Components[ci];
                    if (comp == null || comp.Walls == null) continue;
                    for (int wi = 0; wi < comp.Walls.Count; wi++)
                    {
                        Wall w = comp.Walls[wi];
                        if (w == null) continue;
                        g_canonicalToComponentId[GalroLiaElementIdCompat.GetValue(w.Id)] = comp.ComponentId;
                    }
                }
            }

            HashSet<long> finalExteriorIds = new HashSet<long>();
            // The union of each component's PerimeterWallIds and the ids of its Walls. It holds
            // every mapped wall plus any perimeter id without a Wall object.
            if (contractSeed != null && contractSeed.Components != null)
            {
                for (int ci = 0; ci < contractSeed.Components.Count; ci++)
                {
                    CanonicalFacadeComponent comp = contractSeed.Components[ci];
                    if (comp == null) continue;
                    for (int wi = 0; wi < comp.PerimeterWallIds.Count; wi++)
                    {
                        finalExteriorIds.Add(comp.PerimeterWallIds[wi]);
                    }
                    for (int wi = 0; wi < comp.Walls.Count; wi++)
                    {
                        if (comp.Walls[wi] != null) finalExteriorIds.Add(GalroLiaElementIdCompat.GetValue(comp.Walls[wi].Id));
                    }
                }
            }

            List<long> baseConstraintOtherLevelIds = new List<long>();
            List<long> crossPlanIdsUsed = new List<long>();

            sb.AppendLine();
            sb.AppendLine("EXTERIOR SHELL CLASSIFICATION AUDIT");
            sb.AppendLine("----------------------------------");
            sb.AppendLine("ViewScopedCandidateWallIds=" + string.Join(",", canonicalIdsInPlan.Select(id => id.ToString()).ToArray()));
            sb.AppendLine("FinalTargetPlanExteriorWallIds=" + string.Join(",", finalExteriorIds.OrderBy(id => id).Select(id => id.ToString()).ToArray()));

            sb.AppendLine("CrossPlanWallIdsUsed=" + string.Join(",", crossPlanIdsUsed));
            sb.AppendLine("CrossPlanWallIdsUsedCount=" + crossPlanIdsUsed.Count);

            List<WallCandidateRecord> wallCandidates = new List<WallCandidateRecord>();
            // Records use the map just filled and are printed immediately, one block per candidate
            // wall.
            for (int i = 0; i < planWalls.Count; i++)
            {
                Wall w = planWalls[i];
                WallCandidateRecord record = BuildWallCandidateRecord(doc, targetPlan, w, targetLevelId, contractSeed, finalExteriorIds);
                wallCandidates.Add(record);
                // Walls on another base level are listed but stay candidates; the rejection rules
                // decide their fate.
                if (record.BaseConstraintOtherLevel) baseConstraintOtherLevelIds.Add(record.CanonicalWallId);
                AppendWallCandidateRecord(sb, record);
            }

            sb.AppendLine();
            sb.AppendLine("WallsWithBaseConstraintOtherLevelIds=" + string.Join(",", baseConstraintOtherLevelIds.Select(id => id.ToString()).ToArray()));
            sb.AppendLine("Note=BaseConstraintOtherLevel does not imply CrossPlanWallIdsUsed; view-scoped collector is authority (Base Constraint alone does not decide membership).");

            int closedLoopCount = 0;
            // closedLoopCount counts small closed loops inside another component.
            // mainShellIncomplete is set by an open largest component or by too many exterior
            // walls left without a component.
            bool mainShellIncomplete = false;
            List<RegionComponentRecord> regionComps = new List<RegionComponentRecord>();
            if (contractSeed != null && contractSeed.Components != null)
            {
                for (int ri = 0; ri < contractSeed.Components.Count; ri++)
                {
                    CanonicalFacadeComponent comp = contractSeed.Components[ri];
                    if (comp == null) continue;
                    // Component records come after the wall records, because each one averages its
                    // walls' exposure ratios.
                    RegionComponentRecord rec = BuildRegionComponentRecord(comp, wallCandidates);
                    regionComps.Add(rec);
                }

                // All ordered pairs are compared, n*(n-1) tests for n components. Being contained
                // requires the record itself to be closed; containing requires the inner record to
                // be closed.
                for (int i = 0; i < regionComps.Count; i++)
                {
                    RegionComponentRecord a = regionComps[i];
                    for (int j = 0; j < regionComps.Count; j++)
                    {
                        if (i == j) continue;
                        RegionComponentRecord b = regionComps[j];
                        if (RegionComponentStrictlyContains(b, a) && a.ClosedLoop)
                        {
                            a.ContainedByAnotherCandidateLoop = true;
                        }
                        if (RegionComponentStrictlyContains(a, b) && b.ClosedLoop)
                        {
                            a.ContainsAnotherCandidateLoop = true;
                        }
                    }
                }

                // Largest bounding-box area in square metres, or 0 when there are no components.
                double maxArea = regionComps.Count > 0 ? regionComps.Max(c => c.Area) : 0;
                for (int i = 0; i < regionComps.Count; i++)
                {
                    RegionComponentRecord rec = regionComps[i];
                    // With maxArea 150, an uncontained component of 130 (about 87 percent) is an
                    // outermost candidate and one of 120 (80 percent) is not.
                    rec.OutermostShellCandidate = !rec.ContainedByAnotherCandidateLoop && rec.Area >= maxArea * 0.85;

                    // With maxArea 150, a closed, contained loop of 60 counts because it is below
                    // 75; one of 90 does not.
                    if (rec.ClosedLoop && rec.ContainedByAnotherCandidateLoop && rec.Area < maxArea * 0.5)
                    {
                        closedLoopCount++;
                    }
                }

                // On equal areas the first such component in topology order wins, since the
                // descending sort is stable.
                RegionComponentRecord largest = regionComps.OrderByDescending(c => c.Area).FirstOrDefault();
                if (largest != null && !largest.ClosedLoop) mainShellIncomplete = true;

                int unassignedExteriorWallCount = 0;
                for (int wi = 0; wi < wallCandidates.Count; wi++)
                {
                    // Under the rejection rules, a wall counted here is exterior-typed and in the
                    // final id set but absent from the map, which happens when its id appears only
                    // in PerimeterWallIds.
                    if (wallCandidates[wi].IsWallFunctionExterior && wallCandidates[wi].AssignedComponentId == 0 && !wallCandidates[wi].RejectedAsInterior)
                        unassignedExteriorWallCount++;
                }
                // Five such walls or more mark the main shell incomplete, even when the largest
                // component is closed.
                if (unassignedExteriorWallCount > 4) mainShellIncomplete = true;

                for (int i = 0; i < regionComps.Count; i++)
                {
                    AppendRegionComponentRecord(sb, regionComps[i]);
                }
            }

            sb.AppendLine();
            sb.AppendLine("ClosedInternalLoopsMistakenForExteriorCandidates=" + closedLoopCount);
            // The rejected and promoted internal loop counts are copied from the topology result
            // rather than computed here.
            sb.AppendLine("ClosedInternalLoopsRejected=" + (contractSeed != null ? contractSeed.RejectedInternalLoopCount : 0));
            // With no topology result this prints the local closedLoopCount, which is then 0.
            sb.AppendLine("ClosedInternalLoopsPromotedToExterior=" + (contractSeed != null ? contractSeed.PromotedInternalLoopCount : closedLoopCount));
            sb.AppendLine("MainExteriorShellIncomplete=" + (mainShellIncomplete ? "yes" : "no"));
            // Number of components flagged OutermostShellCandidate; 0 when there are none.
            sb.AppendLine("LShapeActualExteriorShellComponentCountHeuristic=" + regionComps.Count(c => c.OutermostShellCandidate));
            sb.AppendLine("InternalClosedLoopsDetected=" + closedLoopCount);
        }

        /// <summary>
        /// Audits one side placement's exterior anchor against a facade scope. The anchor wall id
        /// is parsed from the anchor source text and its component is looked up in the shared map,
        /// so the component id is non-zero only after AppendReport. No output when sb or
        /// facadeScope is null. A null sidePlacement gives anchor id 0, depth 0, no violation and
        /// no line-depth lines.
        /// </summary>
        public static void AppendPlacementScopeAudit(
            StringBuilder sb,
            Document doc,
            FacadeDimeScope facadeScope,
            FullStackSidePlacementContext sidePlacement,
            IEnumerable<Wall> allWallsInPlan,
            bool globalCollectorUsed = true)
        {
            if (sb == null || facadeScope == null) return;

            sb.AppendLine();
            sb.AppendLine("PLACEMENT SCOPE AUDIT");
            sb.AppendLine("--------------------");
            sb.AppendLine("ComponentId=" + facadeScope.ComponentId);
            sb.AppendLine("FacadeGroupId=" + facadeScope.FacadeGroupId);
            sb.AppendLine("AllowedExteriorWallIds=" + string.Join(",", facadeScope.AllowedExteriorWallIds.OrderBy(id => id).Select(id => id.ToString()).ToArray()));

            // Seed ids keep enumeration order, and null walls are skipped.
            List<long> seedIdsInPlan = new List<long>();
            if (allWallsInPlan != null)
            {
                foreach (Wall w in allWallsInPlan)
                {
                    if (w == null) continue;
                    seedIdsInPlan.Add(GalroLiaElementIdCompat.GetValue(w.Id));
                }
            }
            sb.AppendLine("PlacementResolverSeedWallIds=" + string.Join(",", seedIdsInPlan.Select(id => id.ToString()).ToArray()));
            sb.AppendLine("GlobalCollectorUsedForPlacement=" + (globalCollectorUsed ? "yes" : "no"));
            // The flag only picks the note and candidate-list text; no computed value depends on
            // it here.
            if (globalCollectorUsed)
            {
                sb.AppendLine("Note=FullStackSidePlacementContext.Resolve scans FilteredElementCollector(doc, plan.Id) after seeds.");
            }
            else
            {
                sb.AppendLine("Note=ResolveForFacadeScope — facade-owned walls only; no plan-global collector.");
            }

            long selectedAnchorWallId = 0;
            string rawAnchorSource = sidePlacement != null ? (sidePlacement.ExteriorAnchorSource ?? "") : "";
            // 0 when the source text is empty or has no parsable id. The scope flags then print no
            // and no violation is flagged.
            selectedAnchorWallId = TryParseWallIdFromAnchorSource(rawAnchorSource);

            sb.AppendLine("PlacementResolverCandidateWallIds=" + (globalCollectorUsed
                ? "(see resolver global scan — not enumerated)"
                : string.Join(",", seedIdsInPlan.Select(id => id.ToString()).ToArray())));
            sb.AppendLine("SelectedPlacementAnchorWallId=" + selectedAnchorWallId);
            sb.AppendLine("SelectedAnchorSourceRaw=" + rawAnchorSource);

            int anchorWallComponentId = 0;
            // With no map entry the component id stays 0.
            if (selectedAnchorWallId != 0 && g_canonicalToComponentId != null)
            {
                g_canonicalToComponentId.TryGetValue(selectedAnchorWallId, out anchorWallComponentId);
            }

            sb.AppendLine("SelectedAnchorWallComponentId=" + anchorWallComponentId);

            // This wider check also accepts an anchor whose mapped component equals the scope's
            // component. Such an anchor outside the allowed, parallel and return-connector sets
            // prints yes here, no on the next flag, and is still a violation.
            bool insideCurrentFacadeScope = selectedAnchorWallId != 0 &&
                (facadeScope.AllowsWall(selectedAnchorWallId)
                                 || facadeScope.ParallelExteriorWallIds.Contains(selectedAnchorWallId)
                                 || facadeScope.ReturnConnectorIds.Contains(selectedAnchorWallId)
                                 || (anchorWallComponentId != 0 && anchorWallComponentId == facadeScope.ComponentId));
            bool insideCurrentAllowedExterior = selectedAnchorWallId != 0 &&
                (facadeScope.AllowsWall(selectedAnchorWallId)
                                  || facadeScope.ParallelExteriorWallIds.Contains(selectedAnchorWallId)
                                  || facadeScope.ReturnConnectorIds.Contains(selectedAnchorWallId));
            // Only the narrower check clears a violation; a shared component is not enough.
            bool violation = selectedAnchorWallId != 0 && !insideCurrentAllowedExterior;

            // InsideCurrentComponent prints the wider check; InsideCurrentFacadeScope prints the
            // narrower one.
            sb.AppendLine("SelectedAnchorInsideCurrentComponent=" + (insideCurrentFacadeScope ? "yes" : "no"));
            sb.AppendLine("SelectedAnchorInsideCurrentFacadeScope=" + (insideCurrentAllowedExterior ? "yes" : "no"));

            // Depths are feet on the source objects; times 304.8 gives millimetres.
            double anchorDepth = sidePlacement != null ? sidePlacement.ExteriorAnchorDepth * 304.8 : 0;
            sb.AppendLine("SelectedAnchorDepthMm=" + anchorDepth.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("PlacementScopeViolation=" + (violation ? "yes" : "no"));

            double expectedLocalExterior = facadeScope.ExteriorPlacementAnchor * 304.8;
            sb.AppendLine("ExpectedLocalExteriorDepthMm=" + expectedLocalExterior.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

            if (sidePlacement != null)
            {
                sb.AppendLine("OpeningDimensionLineDepthMm=" + (sidePlacement.OpeningLineDepth * 304.8).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine("WallDimensionLineDepthMm=" + (sidePlacement.WallLineDepth * 304.8).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine("OverallDimensionLineDepthMm=" + (sidePlacement.OverallLineDepth * 304.8).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                // Absolute difference of the two depths: 609.6 mm against 457.2 mm prints 152.4.
                sb.AppendLine("DistanceFromLocalExteriorMm=" + Math.Abs(anchorDepth - expectedLocalExterior).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Resolves each reference of a dimension to a wall, directly or through an opening host.
        /// It counts the references whose wall is neither an allowed exterior wall nor an allowed
        /// opening host, writes one block per non-null reference, and returns the count. It returns
        /// 0 with no output for missing inputs or an id that is not a Dimension. Component ids come
        /// from the shared map and read 0 before AppendReport fills it.
        /// </summary>
        public static int AppendReferenceDetail(StringBuilder sb, Document doc, ElementId dimensionId, FacadeDimeScope facadeScope, string dimensionRole)
        {
            int crossComponentCount = 0;
            if (sb == null || doc == null || facadeScope == null || dimensionId == null || dimensionId == ElementId.InvalidElementId) return 0;
            Dimension dim = doc.GetElement(dimensionId) as Dimension;
            if (dim == null || dim.References == null) return 0;

            sb.AppendLine();
            sb.AppendLine("CROSS-COMPONENT REFERENCE DETAIL");
            sb.AppendLine("--------------------------------");
            sb.AppendLine("DimensionRole=" + dimensionRole);
            sb.AppendLine("DimensionId=" + GalroLiaElementIdCompat.GetValue(dimensionId));
            sb.AppendLine("ExpectedComponentId=" + facadeScope.ComponentId);
            sb.AppendLine("ExpectedFacadeGroupId=" + facadeScope.FacadeGroupId);

            int index = 0;
            // Null references are skipped before the index increment, so ReferenceIndex numbers
            // only the printed blocks.
            foreach (Reference reference in dim.References)
            {
                if (reference == null) continue;
                Element elemRef = null;
                // A lookup that throws leaves elemRef null, and the reference is then listed as a
                // non-wall element of type null.
                try { elemRef = doc.GetElement(reference.ElementId); } catch { elemRef = null; }
                long refElemId = GalroLiaElementIdCompat.GetValue(reference.ElementId);
                Wall refWall = elemRef as Wall;
                FamilyInstance refFamInst = elemRef as FamilyInstance;
                bool isDetailCurveMarker = elemRef is DetailCurve;
                bool isOpeningReference = refFamInst != null;
                bool isPhysicalWallRef = refWall != null;
                long wallId = 0;
                long openingId = 0;
                // An opening keeps its own id as openingId and takes its host's id as wallId, even
                // when the host is not a Wall; refWall becomes the host cast to Wall, possibly
                // null.
                if (refFamInst != null)
                {
                    openingId = refElemId;
                    if (refFamInst.Host != null) wallId = GalroLiaElementIdCompat.GetValue(refFamInst.Host.Id);
                    refWall = refFamInst.Host as Wall;
                }
                // Direct wall references take their own id; an opening's host id is not
                // overwritten.
                if (refWall != null && wallId == 0) wallId = GalroLiaElementIdCompat.GetValue(refWall.Id);

                int refComponentId = 0;
                if (wallId != 0 && g_canonicalToComponentId != null)
                {
                    g_canonicalToComponentId.TryGetValue(wallId, out refComponentId);
                }

                string stable = "";
                // If the stable representation cannot be built, the text stays empty and the loop
                // goes on.
                try { stable = reference.ConvertToStableRepresentation(doc) ?? ""; } catch { }

                bool reallyCross = false;
                string reason = "";
                // Detail curves are decided first and are never counted.
                if (isDetailCurveMarker)
                {
                    reallyCross = false;
                    reason = "DetailCurveMarker_NotCountedByProductionCounter";
                }
                else if (isPhysicalWallRef || wallId != 0)
                {
                    // wallId is already set for direct wall references, so the fallback yields the
                    // same id. Openings hosted by non-wall elements also arrive here through the
                    // host id.
                    long effectiveWallId = wallId != 0 ? wallId : GalroLiaElementIdCompat.GetValue(refWall.Id);
                    // In scope when the id is an allowed exterior wall or an allowed opening host.
                    bool inScope = facadeScope.AllowsWall(effectiveWallId) || facadeScope.AllowsOpeningHost(effectiveWallId);
                    if (!inScope)
                    {
                        reallyCross = true;
                        reason = "WallOrHostNotInAllowedExteriorOrOpeningHostScope:wallId=" + effectiveWallId + ":wallComponentId=" + refComponentId;
                        crossComponentCount++;
                    }
                    else
                    {
                        reason = "InScope";
                    }
                }
                else
                {
                    // Elements with no wall and no host, including unresolved ones, are reported
                    // but not counted.
                    reallyCross = false;
                    reason = "NonWallElement_NotCountedByProductionCounter:elementType=" + (elemRef != null ? elemRef.GetType().Name : "null");
                }

                bool markerFalsePositiveRisk = isDetailCurveMarker && reallyCross;

                sb.AppendLine();
                sb.AppendLine("ReferenceIndex=" + index);
                sb.AppendLine("ReferenceRole=" + (dimensionRole ?? "Unknown"));
                sb.AppendLine("ReferenceElementId=" + refElemId);
                sb.AppendLine("SourceOpeningId=" + openingId);
                sb.AppendLine("SourceHostWallId=" + wallId);
                sb.AppendLine("SourceComponentId=" + facadeScope.ComponentId);
                sb.AppendLine("ReferenceElementComponentId=" + refComponentId);
                sb.AppendLine("IsMathematicalMarker=" + (isDetailCurveMarker ? "yes" : "no"));
                sb.AppendLine("IsDetailCurveMarker=" + (isDetailCurveMarker ? "yes" : "no"));
                sb.AppendLine("IsPhysicalWallReference=" + (isPhysicalWallRef ? "yes" : "no"));
                sb.AppendLine("IsOpeningReference=" + (isOpeningReference ? "yes" : "no"));
                sb.AppendLine("CountedAsCrossComponent=" + (reallyCross ? "yes" : "no"));
                sb.AppendLine("CrossComponentReason=" + reason);
                sb.AppendLine("MarkerOwnershipFalsePositiveRisk=" + (markerFalsePositiveRisk ? "yes" : "no"));
                sb.AppendLine("StableRepresentation=" + stable);

                index++;
            }

            sb.AppendLine();
            sb.AppendLine("CrossComponentReferenceCountDetailed=" + crossComponentCount);
            return crossComponentCount;
        }

        /// <summary>
        /// Parses the digits directly after the first case-insensitive "wallId=", or after
        /// "startWallId=" when the first key is absent. "edge;wallId=880;x" gives 880. No digits
        /// after the key, a minus sign, or a value too large for long gives 0.
        /// </summary>
        private static long TryParseWallIdFromAnchorSource(string src)
        {
            if (string.IsNullOrEmpty(src)) return 0;
            int idx = src.IndexOf("wallId=", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                idx = src.IndexOf("startWallId=", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return 0;
                idx += "startWallId=".Length;
            }
            else
            {
                idx += "wallId=".Length;
            }
            // end walks forward over digits only, stopping at the first other character or at the
            // end of the text.
            int end = idx;
            while (end < src.Length && char.IsDigit(src[end])) end++;
            long parsed;
            if (long.TryParse(src.Substring(idx, end - idx), out parsed)) return parsed;
            return 0;
        }

        /// <summary>
        /// Collects walls visible in the plan view and keeps those with a straight Line location of
        /// at least 150 mm whose plan direction lies within about 11.5 degrees of an axis. Curved,
        /// short and diagonal walls are left out, and collector order is kept.
        /// </summary>
        private static List<Wall> CollectPlanWalls(Document doc, ViewPlan plan)
        {
            List<Wall> result = new List<Wall>();
            FilteredElementCollector wallCollector = new FilteredElementCollector(doc, plan.Id).OfClass(typeof(Wall));
            foreach (Wall w in wallCollector.Cast<Wall>())
            {
                if (w == null) continue;
                LocationCurve lc = w.Location as LocationCurve;
                if (lc == null || !(lc.Curve is Line)) continue;
                Line line = lc.Curve as Line;
                if (line == null || line.Length < MinWallLength) continue;
                // Plan-only direction; a line with no plan extent has length 0 here and is skipped
                // next.
                XYZ dir = new XYZ(line.Direction.X, line.Direction.Y, 0);
                if (dir.GetLength() < 1e-9) continue;
                dir = dir.Normalize();
                // A wall fails only when both components are below 0.98, as with a 30 degree wall
                // at (0.866, 0.5).
                if (Math.Abs(dir.X) < AxisAlignedThreshold && Math.Abs(dir.Y) < AxisAlignedThreshold) continue;
                result.Add(w);
            }
            return result;
        }

        /// <summary>
        /// Builds one wall's audit record: type and function, flattened endpoints, the other-level
        /// flag, two-sided ray exposure, endpoint neighbours and component id, then applies the
        /// rejection ladder. The wall must have a straight location line, as CollectPlanWalls
        /// ensures, and the shared map must already be filled by AppendReport.
        /// </summary>
        private static WallCandidateRecord BuildWallCandidateRecord(
            Document doc, ViewPlan plan, Wall wall, ElementId targetLevelId, FullStackSidePlacementContractSeed contractSeed, HashSet<long> finalExteriorIds)
        {
            WallCandidateRecord r = new WallCandidateRecord();
            r.CanonicalWallId = GalroLiaElementIdCompat.GetValue(wall.Id);
            WallType wallType = doc.GetElement(wall.GetTypeId()) as WallType;
            r.WallType = wallType != null ? wallType.Name ?? "" : "";
            // A wall type whose Function throws on read is counted as not exterior.
            try { r.IsWallFunctionExterior = wallType != null && wallType.Function == WallFunction.Exterior; } catch { r.IsWallFunctionExterior = false; }

            Line line = ((LocationCurve)wall.Location).Curve as Line;
            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            // Z is set to 0 so the midpoint and ray samples match the plan-only distance checks.
            r.LocationStart = new XYZ(start.X, start.Y, 0);
            r.LocationEnd = new XYZ(end.X, end.Y, 0);
            r.LengthMm = line.Length * 304.8;

            try
            {
                // True only when the plan has a level and the wall's base level differs from it;
                // an exception yields false.
                r.BaseConstraintOtherLevel = targetLevelId != null && targetLevelId != ElementId.InvalidElementId && wall.LevelId != targetLevelId;
            }
            catch { r.BaseConstraintOtherLevel = false; }

            r.ExteriorFaceCandidate = r.IsWallFunctionExterior;
            // Looks the wall up in the union of topology ids built once in AppendReport.
            r.InExteriorShellCandidateSet = finalExteriorIds != null && finalExteriorIds.Contains(r.CanonicalWallId);

            XYZ midpoint = (r.LocationStart + r.LocationEnd) * 0.5;
            XYZ wallDir = (r.LocationEnd - r.LocationStart).Normalize();
            // perpA turns the wall direction 90 degrees counter-clockwise: a wall running along +Y
            // gets perpA = -X and perpB = +X.
            XYZ perpA = new XYZ(-wallDir.Y, wallDir.X, 0);
            XYZ perpB = -perpA;

            int exposureA;
            List<long> occA;
            CountRayExposure(doc, plan, wall, midpoint, perpA, out exposureA, out occA);
            int exposureB;
            List<long> occB;
            CountRayExposure(doc, plan, wall, midpoint, perpB, out exposureB, out occB);

            // The side with more free samples is called outward, and a tie goes to perpA.
            if (exposureA >= exposureB)
            {
                r.RayOutwardDirection = perpA;
                r.ExteriorExposurePassedCount = exposureA;
                r.NearestOutwardOccluderIds = occA;
            }
            else
            {
                r.RayOutwardDirection = perpB;
                r.ExteriorExposurePassedCount = exposureB;
                r.NearestOutwardOccluderIds = occB;
            }
            r.ExteriorExposureSampleCount = N_SamplesPerWall;
            // Free samples over 12: 3 free gives 0.25; zero samples would give 0.
            r.ExteriorExposureRatio = r.ExteriorExposureSampleCount > 0 ? (double)r.ExteriorExposurePassedCount / r.ExteriorExposureSampleCount : 0.0;

            List<Wall> allWalls = new FilteredElementCollector(doc, plan.Id).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w != null && w.Id != wall.Id).ToList();
            // Every wall in the view is compared, not only candidates, but curved walls never
            // match. A fresh collector here and in both ray calls per wall makes the cost grow
            // roughly with the square of the wall count.
            foreach (Wall other in allWalls)
            {
                if (AreEndpointsWithinTol(wall, other))
                {
                    r.ConnectedCandidateIds.Add(GalroLiaElementIdCompat.GetValue(other.Id));
                }
            }
            // Removes duplicates and sorts so the printed list is stable.
            r.ConnectedCandidateIds = r.ConnectedCandidateIds.Distinct().OrderBy(id => id).ToList();

            int compId = 0;
            // Walls missing from the map get component 0.
            if (g_canonicalToComponentId != null) g_canonicalToComponentId.TryGetValue(r.CanonicalWallId, out compId);
            r.AssignedComponentId = compId;

            // The order matters: a wall without the exterior function is rejected for that reason
            // even if it is mapped or in the exterior set.
            if (!r.IsWallFunctionExterior)
            {
                r.RejectedAsInterior = true;
                r.RejectionReason = "WallFunctionNotExterior";
            }
            else if (r.BaseConstraintOtherLevel)
            {
                // A wall based on another level is kept only when the exterior set lists it,
                // whatever its component id.
                r.RejectedAsInterior = !r.InExteriorShellCandidateSet;
                r.RejectionReason = r.InExteriorShellCandidateSet ? "" : "ExcludedByCurrentLevelIdFilter_BaseConstraintOtherLevel";
            }
            else if (!r.InExteriorShellCandidateSet && r.AssignedComponentId == 0)
            {
                // Only same-level exterior walls found in neither the exterior set nor the map
                // reach this branch.
                r.RejectedAsInterior = true;
                r.RejectionReason = "NotAssignedToAnyExteriorComponent";
            }
            else
            {
                r.RejectedAsInterior = false;
                r.RejectionReason = "";
            }
            return r;
        }

        /// <summary>
        /// Takes 12 samples along a ray from the wall midpoint, 2.5 m apart up to 30 m. A sample
        /// counts as exposed when no other wall segment lies within 100 mm of it. A blocked sample
        /// records its first matching wall, keeping up to 8 distinct ids in nearest-first order.
        /// Walls that pass between samples without coming within 100 mm of one are not detected.
        /// </summary>
        private static void CountRayExposure(
            Document doc, ViewPlan plan, Wall wall, XYZ midpoint, XYZ direction, out int outExposure, out List<long> outOccluderIds)
        {
            outOccluderIds = new List<long>();
            outExposure = 0;
            // A null or zero-length direction returns exposure 0 and no occluders.
            if (direction == null || direction.GetLength() < 1e-9) return;
            XYZ outwardDir = direction.Normalize();
            double rayLength = ExteriorRayLengthFeet;
            int RaySamples = N_SamplesPerWall;
            // All walls visible in the plan except this one are tested; walls without a Line
            // location are skipped in the loop.
            List<Wall> planWalls = new FilteredElementCollector(doc, plan.Id).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w != null && w.Id != wall.Id).ToList();
            for (int s = 1; s <= RaySamples; s++)
            {
                // The first sample is at 2.5 m and the twelfth at exactly 30 m; the midpoint is
                // never tested.
                double dist = s * (rayLength / RaySamples);
                XYZ spot = midpoint + outwardDir.Multiply(dist);
                bool anyWallOnRay = false;
                long blockingWallId = 0;
                for (int i = 0; i < planWalls.Count; i++)
                {
                    LocationCurve lc = planWalls[i].Location as LocationCurve;
                    Line other = lc != null ? lc.Curve as Line : null;
                    if (other == null) continue;
                    double distToLine = DistancePointToLineXY(spot, other);
                    // The scan stops at the first wall in range, so that wall's id is the one
                    // kept.
                    if (distToLine <= RayHitTol * 2.0)
                    {
                        anyWallOnRay = true;
                        blockingWallId = GalroLiaElementIdCompat.GetValue(planWalls[i].Id);
                        break;
                    }
                }
                if (!anyWallOnRay)
                {
                    outExposure++;
                }
                else if (blockingWallId != 0 && !outOccluderIds.Contains(blockingWallId) && outOccluderIds.Count < 8)
                {
                    // Occluder ids stop at 8, while further blocked samples still keep exposure
                    // down.
                    outOccluderIds.Add(blockingWallId);
                }
            }
        }

        /// <summary>
        /// Shortest plan distance from a point to a finite segment, ignoring Z, found by clamping
        /// the projection parameter to 0..1. Segment (0,0)-(4,0) and point (-3,4) give t = -0.75,
        /// clamped to 0, closest point (0,0), distance 5.
        /// </summary>
        private static double DistancePointToLineXY(XYZ point, Line line)
        {
            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            XYZ d = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);
            double len2 = d.X * d.X + d.Y * d.Y;
            // A segment with plan length below about 1e-9 is measured as its start point.
            if (len2 < 1e-18)
            {
                double ex = point.X - p0.X;
                double ey = point.Y - p0.Y;
                return Math.Sqrt(ex * ex + ey * ey);
            }
            double t = ((point.X - p0.X) * d.X + (point.Y - p0.Y) * d.Y) / len2;
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            XYZ closest = new XYZ(p0.X + t * d.X, p0.Y + t * d.Y, 0);
            double ex2 = point.X - closest.X;
            double ey2 = point.Y - closest.Y;
            return Math.Sqrt(ex2 * ex2 + ey2 * ey2);
        }

        /// <summary>
        /// True if any of the four endpoint pairs of two straight walls is within 75 mm in plan; Z
        /// is ignored and non-line locations give false. Endpoints 0.3 ft apart (about 91 mm) do
        /// not count as connected.
        /// </summary>
        private static bool AreEndpointsWithinTol(Wall a, Wall b)
        {
            LocationCurve la = a.Location as LocationCurve;
            LocationCurve lb = b.Location as LocationCurve;
            Line lineA = la != null ? la.Curve as Line : null;
            Line lineB = lb != null ? lb.Curve as Line : null;
            if (lineA == null || lineB == null) return false;
            XYZ[] ptsA = new XYZ[] { lineA.GetEndPoint(0), lineA.GetEndPoint(1) };
            XYZ[] ptsB = new XYZ[] { lineB.GetEndPoint(0), lineB.GetEndPoint(1) };
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    double dx = ptsA[i].X - ptsB[j].X;
                    double dy = ptsA[i].Y - ptsB[j].Y;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (d <= EndpointTol)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Takes a topology component's closed flag and bounds, computes width, height and envelope
        /// area, and averages the exposure ratios of its walls that have audit records. The area is
        /// the bounding box in square feet times 0.09290304, giving square metres, so 20 ft by 50
        /// ft is 1000 sq ft, about 92.903 m2, whatever the wall outline inside.
        /// </summary>
        private static RegionComponentRecord BuildRegionComponentRecord(CanonicalFacadeComponent comp, List<WallCandidateRecord> allWallCandidates)
        {
            RegionComponentRecord r = new RegionComponentRecord();
            r.ComponentId = comp.ComponentId;
            r.ClosedLoop = comp.PerimeterClosed;
            r.BoundingMinX = comp.MinX;
            r.BoundingMaxX = comp.MaxX;
            r.BoundingMinY = comp.MinY;
            r.BoundingMaxY = comp.MaxY;
            r.WidthMm = (comp.MaxX - comp.MinX) * 304.8;
            r.HeightMm = (comp.MaxY - comp.MinY) * 304.8;
            r.Area = (comp.MaxX - comp.MinX) * (comp.MaxY - comp.MinY) * 0.09290304;

            for (int i = 0; i < comp.Walls.Count; i++)
            {
                if (comp.Walls[i] != null) r.WallIds.Add(GalroLiaElementIdCompat.GetValue(comp.Walls[i].Id));
            }
            // Null walls are skipped, and ids are made unique and sorted for output.
            r.WallIds = r.WallIds.Distinct().OrderBy(id => id).ToList();

            double exposureSum = 0;
            int exposureCount = 0;
            // Only walls kept by CollectPlanWalls have records, so other component walls do not
            // affect the average. When none match, the ratio is 0.
            for (int i = 0; i < allWallCandidates.Count; i++)
            {
                if (r.WallIds.Contains(allWallCandidates[i].CanonicalWallId))
                {
                    exposureSum += allWallCandidates[i].ExteriorExposureRatio;
                    exposureCount++;
                }
            }
            r.ExteriorExposureRatio = exposureCount > 0 ? (exposureSum / exposureCount) : 0.0;
            return r;
        }

        /// <summary>
        /// Bounding boxes must nest within 0.1 ft (about 30 mm) on each side, and the outer area
        /// must exceed the inner by more than 5 percent. Outer 80 m2 against inner 77 m2 fails,
        /// since 80 is not above 80.85; inner 70 m2 passes, since 80 is above 73.5. The same
        /// component id never contains itself.
        /// </summary>
        private static bool RegionComponentStrictlyContains(RegionComponentRecord outer, RegionComponentRecord inner)
        {
            if (outer == null || inner == null) return false;
            if (outer.ComponentId == inner.ComponentId) return false;
            return inner.BoundingMinX >= outer.BoundingMinX - 0.1 &&
                   inner.BoundingMaxX <= outer.BoundingMaxX + 0.1 &&
                   inner.BoundingMinY >= outer.BoundingMinY - 0.1 &&
                   inner.BoundingMaxY <= outer.BoundingMaxY + 0.1 &&
                   outer.Area > inner.Area * 1.05;
        }

        /// <summary>
        /// One wall block: coordinates in feet at three decimals and length in millimetres, both in
        /// invariant culture.
        /// </summary>
        private static void AppendWallCandidateRecord(StringBuilder sb, WallCandidateRecord r)
        {
            sb.AppendLine();
            sb.AppendLine("WallId=" + r.CanonicalWallId);
            sb.AppendLine("WallType=" + r.WallType);
            sb.AppendLine("LocationStart=" + FormatXYZ(r.LocationStart));
            sb.AppendLine("LocationEnd=" + FormatXYZ(r.LocationEnd));
            sb.AppendLine("LengthMm=" + r.LengthMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("ExteriorFaceCandidate=" + (r.ExteriorFaceCandidate ? "yes" : "no"));
            sb.AppendLine("ExteriorExposureSampleCount=" + r.ExteriorExposureSampleCount);
            sb.AppendLine("ExteriorExposurePassedCount=" + r.ExteriorExposurePassedCount);
            sb.AppendLine("ExteriorExposureRatio=" + r.ExteriorExposureRatio.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("RayOutwardDirection=" + FormatXYZ(r.RayOutwardDirection));
            sb.AppendLine("NearestOutwardOccluderIds=" + string.Join(",", r.NearestOutwardOccluderIds.Select(id => id.ToString()).ToArray()));
            sb.AppendLine("ConnectedCandidateIds=" + string.Join(",", r.ConnectedCandidateIds.Select(id => id.ToString()).ToArray()));
            sb.AppendLine("AssignedComponentId=" + r.AssignedComponentId);
            sb.AppendLine("RejectedAsInterior=" + (r.RejectedAsInterior ? "yes" : "no"));
            sb.AppendLine("RejectionReason=" + r.RejectionReason);
        }

        /// <summary>
        /// Prints bounds in feet, width and height in millimetres, and area in square metres.
        /// </summary>
        private static void AppendRegionComponentRecord(StringBuilder sb, RegionComponentRecord r)
        {
            sb.AppendLine();
            sb.AppendLine("ComponentId=" + r.ComponentId);
            sb.AppendLine("WallIds=" + string.Join(",", r.WallIds.Select(id => id.ToString()).ToArray()));
            sb.AppendLine("ClosedLoop=" + (r.ClosedLoop ? "yes" : "no"));
            sb.AppendLine("BoundingMinX=" + r.BoundingMinX.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("BoundingMaxX=" + r.BoundingMaxX.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("BoundingMinY=" + r.BoundingMinY.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("BoundingMaxY=" + r.BoundingMaxY.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("WidthMm=" + r.WidthMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("HeightMm=" + r.HeightMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("AreaEnvelopeM2=" + r.Area.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("ExteriorExposureRatio=" + r.ExteriorExposureRatio.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("ContainsAnotherCandidateLoop=" + (r.ContainsAnotherCandidateLoop ? "yes" : "no"));
            sb.AppendLine("ContainedByAnotherCandidateLoop=" + (r.ContainedByAnotherCandidateLoop ? "yes" : "no"));
            sb.AppendLine("OutermostShellCandidate=" + (r.OutermostShellCandidate ? "yes" : "no"));
        }

        /// <summary>
        /// X, Y and Z joined by commas at three decimals in invariant culture, so a dot is the
        /// separator; null prints empty.
        /// </summary>
        private static string FormatXYZ(XYZ p)
        {
            if (p == null) return "";
            return p.X.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "," +
                   p.Y.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "," +
                   p.Z.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Per-wall audit data, built by BuildWallCandidateRecord and printed by
        /// AppendWallCandidateRecord; its exposure ratio is later averaged per component.
        /// </summary>
        private sealed class WallCandidateRecord
        {
            public long CanonicalWallId;
            public string WallType = "";
            public bool IsWallFunctionExterior;
            /// <summary>
            /// Plan endpoints in feet with Z forced to 0.
            /// </summary>
            public XYZ LocationStart;
            public XYZ LocationEnd;
            public double LengthMm;
            public bool ExteriorFaceCandidate;
            public int ExteriorExposureSampleCount;
            public int ExteriorExposurePassedCount;
            public double ExteriorExposureRatio;
            /// <summary>
            /// The unit perpendicular on the side with more free samples.
            /// </summary>
            public XYZ RayOutwardDirection;
            /// <summary>
            /// Up to 8 distinct wall ids, nearest blocked sample first.
            /// </summary>
            public List<long> NearestOutwardOccluderIds = new List<long>();
            public List<long> ConnectedCandidateIds = new List<long>();
            /// <summary>
            /// 0 when the wall has no entry in the shared map.
            /// </summary>
            public int AssignedComponentId;
            public bool RejectedAsInterior;
            public string RejectionReason = "";
            public bool InExteriorShellCandidateSet;
            public bool BaseConstraintOtherLevel;
        }

        /// <summary>
        /// Per-component summary whose containment and shell flags stay false until AppendReport
        /// compares all records with each other.
        /// </summary>
        private sealed class RegionComponentRecord
        {
            public int ComponentId;
            public List<long> WallIds = new List<long>();
            public bool ClosedLoop;
            /// <summary>
            /// Bounds in feet, copied from the topology component.
            /// </summary>
            public double BoundingMinX;
            public double BoundingMaxX;
            public double BoundingMinY;
            public double BoundingMaxY;
            public double WidthMm;
            public double HeightMm;
            /// <summary>
            /// Envelope area in square metres from the bounding box, not from the wall outline.
            /// </summary>
            public double Area;
            /// <summary>
            /// Average exposure ratio of the member walls that have records.
            /// </summary>
            public double ExteriorExposureRatio;
            public bool ContainsAnotherCandidateLoop;
            public bool ContainedByAnotherCandidateLoop;
            public bool OutermostShellCandidate;
        }
    }
}
