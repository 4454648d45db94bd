/*
 * Derives facade topology from a Revit plan view. It collects the visible straight walls whose
 * type function is Exterior, clusters them into building bodies by centreline contact, and walks
 * each body's outline in order. It then cuts that outline into facade groups per compass side,
 * each with face walls, return walls, a station range and a recess depth. Build drives the stages
 * in order: GetShellWallsForExportView, GroupWallsByCenterline, MergeCollinearTouchingGroups,
 * RejectClearlyInteriorClosedBodies, then BuildTopologyForClosedBody, which runs
 * TryBuildOrderedPerimeter and BuildFacadeGroupsFromPerimeter per body. Distance and box tests
 * work in plan in internal feet, and station and depth outputs are converted to millimetres by
 * 304.8. ResolveScope turns one FacadeGroup into a FacadeDimeScope, and AppendTopologyAudit writes
 * a TopologyResult as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Shared.Facade
{
    /// <summary>
    /// Holds only constants and static methods; each Build call creates its own lists, union-find
    /// arrays and result objects, so separate calls share no mutable state.
    /// </summary>
    internal static class FacadeTopologyBuilder
    {
        /// <summary>
        /// This is the depth in millimetres above which a facade is flagged as a deep split.
        /// </summary>
        public const double DeepSplitThresholdMm = 15000.0;

        /// <summary>
        /// 0.24606299212598423 ft × 304.8 = 75 mm. This is the gap under which two centreline ends,
        /// or an end and a line, count as touching, in the perimeter walk and in the return-wall
        /// station test as well.
        /// </summary>
        private static readonly double EndpointTolerance = 0.24606299212598423;

        /// <summary>
        /// A limit on dot products of unit plan vectors: an absolute value at or above 0.98 counts
        /// as parallel in the face-wall, return-wall and merge tests, and a value below -0.98 marks
        /// a reversal in the perimeter walk. GetShellWallsForExportView also uses it to keep only
        /// walls whose X or Y component reaches 0.98.
        /// </summary>
        private static readonly double ParallelDotThreshold = 0.98;

        /// <summary>
        /// Consecutive perimeter walls whose absolute dot product is at or under 0.15 start a new
        /// run. For example, walls meeting square (dot 0) split, while a 45-degree kink (dot about
        /// 0.707) stays in one run.
        /// </summary>
        private static readonly double CornerDotThreshold = 0.15;

        /// <summary>
        /// 0.49212598425196846 ft × 304.8 = 150 mm. Centrelines shorter than this are dropped both
        /// when collecting shell walls and when making perimeter candidates.
        /// </summary>
        private static readonly double MinimumWallLength = 0.49212598425196846;

        /// <summary>
        /// 49.21259842519685 ft × 304.8 = 15000 mm. Two runs facing the same way are merged only
        /// when their outermost midpoint depths differ by no more than this.
        /// </summary>
        private static readonly double MaximumFacadeDepthGap = 49.21259842519685;

        /// <summary>
        /// 0.9842519685039369 ft × 304.8 = 300 mm. This is the box-containment slack in
        /// MergeCollinearTouchingGroups.
        /// </summary>
        private static readonly double ConnectedTolerance = 0.9842519685039369;

        /// <summary>
        /// Runs the stages in fixed order and records the first failure in FailureReason, leaving
        /// Components empty. Each stage narrows the wall set: view walls, touching clusters, joined
        /// clusters, then clusters not nested inside a larger one. Component ids are i + 1 over the
        /// surviving clusters, so a cluster that yields no facade groups leaves a gap in the
        /// numbering.
        /// </summary>
        public static TopologyResult Build(Document doc, ViewPlan plan)
        {
            TopologyResult result = new TopologyResult();
            if (doc == null || plan == null)
            {
                result.FailureReason = "NullDocumentOrPlan";
                return result;
            }
            // The plan's generated level is required; its id is passed on to wall collection.
            if (plan.GenLevel == null)
            {
                result.FailureReason = "MissingGenLevel";
                return result;
            }
            List<Wall> shellWalls = GetShellWallsForExportView(
                doc,
                plan,
                plan.GenLevel.Id);
            result.ShellWallCount = shellWalls.Count;
            // Fewer than three straight exterior walls cannot bound an area, so the method stops
            // before grouping. ShellWallCount is still set for the audit.
            if (shellWalls.Count < 3)
            {
                result.FailureReason = "NotEnoughExteriorShellWalls";
                return result;
            }

            // Clustering first uses the 75 mm contact tolerance. Clusters that come within 600 mm
            // are then joined, and clusters whose box sits well inside another's are dropped.
            // Reordering these steps would change which walls form a body.
            List<List<Wall>> bodyGroups = GroupWallsByCenterline(shellWalls);
            bodyGroups = MergeCollinearTouchingGroups(bodyGroups);
            int rejectedInternalCount;
            bodyGroups = RejectClearlyInteriorClosedBodies(bodyGroups, out rejectedInternalCount);
            result.RejectedInternalLoopCount = rejectedInternalCount;
            // Nothing in this builder promotes an interior loop, so the count is set to zero and
            // is only reported by the audit.
            result.PromotedInternalLoopCount = 0;

            for (int i = 0; i < bodyGroups.Count; i++)
            {
                ExteriorComponent topology = BuildTopologyForClosedBody(
                    doc,
                    bodyGroups[i],
                    i + 1);
                // A body whose box or perimeter walk fails comes back null, and a body with no
                // facade groups is skipped as well.
                if (topology != null && topology.FacadeGroups.Count > 0)
                {
                    result.Components.Add(topology);
                }
            }

            if (result.Components.Count == 0)
            {
                result.FailureReason = "NoExteriorComponents";
            }
            return result;
        }

        /// <summary>
        /// Copies one facade group into a dimensioning scope. Stations go back from millimetres to
        /// internal feet by dividing by 304.8, so 3048 mm becomes 10 ft. PlacementAnchor is already
        /// in feet and is copied unchanged. The id lists are appended element by element into the
        /// scope's lists. A null group throws when its first field is read.
        /// </summary>
        public static FacadeDimeScope ResolveScope(FacadeGroup group, FacadeDimeRuntimeContext.WallReferenceMode referenceMode)
        {
            FacadeDimeScope facadeDimeScope = new FacadeDimeScope();
            facadeDimeScope.ComponentId = group.ComponentId;
            facadeDimeScope.FacadeGroupId = group.FacadeGroupId;
            // A null orientation becomes an empty string, so the scope carries a non-null value.
            facadeDimeScope.Orientation = group.Orientation ?? "";
            facadeDimeScope.StationAxis = group.StationAxis;
            facadeDimeScope.OutwardDirection = group.OutwardDirection;
            facadeDimeScope.FacadeStartStation = group.StartStationMm / 304.8;
            facadeDimeScope.FacadeEndStation = group.EndStationMm / 304.8;
            facadeDimeScope.ExteriorPlacementAnchor = group.PlacementAnchor;
            facadeDimeScope.WallReferenceMode = referenceMode;
            facadeDimeScope.StartCornerWallId = group.StartCornerWallId;
            facadeDimeScope.EndCornerWallId = group.EndCornerWallId;
            facadeDimeScope.MaximumRecessDepthMm = group.MaximumRecessDepthMm;
            facadeDimeScope.DeepSplitTriggered = group.DeepSplitTriggered;
            for (int i = 0; i < group.AllowedExteriorWallIds.Count; i++)
            {
                facadeDimeScope.AllowedExteriorWallIds.Add(group.AllowedExteriorWallIds[i]);
            }
            for (int j = 0; j < group.AllowedOpeningHostWallIds.Count; j++)
            {
                facadeDimeScope.AllowedOpeningHostWallIds.Add(group.AllowedOpeningHostWallIds[j]);
            }
            for (int k = 0; k < group.ParallelWallIds.Count; k++)
            {
                facadeDimeScope.ParallelExteriorWallIds.Add(group.ParallelWallIds[k]);
            }
            for (int l = 0; l < group.ReturnConnectorIds.Count; l++)
            {
                facadeDimeScope.ReturnConnectorIds.Add(group.ReturnConnectorIds[l]);
            }
            for (int m = 0; m < group.RejectedInteriorContinuationIds.Count; m++)
            {
                facadeDimeScope.RejectedInteriorContinuationIds.Add(group.RejectedInteriorContinuationIds[m]);
            }
            return facadeDimeScope;
        }

        /// <summary>
        /// Turns one wall cluster into a component. It computes the cluster's plan box, uses the
        /// box centre as the reference for each wall's outward side, walks the perimeter and then
        /// cuts the walk into facade groups. Returns null when no wall has a straight centreline or
        /// the walk covers fewer than three walls.
        /// </summary>
        private static ExteriorComponent BuildTopologyForClosedBody(Document doc, List<Wall> walls, int componentId)
        {
            ExteriorComponent component = new ExteriorComponent();
            component.ComponentId = componentId;
            component.Walls = walls.ToList();
            if (!TryGroupBox(walls, out component.MinX, out component.MaxX, out component.MinY, out component.MaxY))
            {
                return null;
            }
            // The box centre is the reference point. For a box from (0,0) to (40,20) it is
            // (20,10), and each wall's outward normal is the one pointing away from it.
            XYZ center = new XYZ((component.MinX + component.MaxX) * 0.5, (component.MinY + component.MaxY) * 0.5, 0.0);
            List<WallCandidate> perimeter;
            List<long> rejectedBranchIds;
            bool closed;
            if (!TryBuildOrderedPerimeter(walls, center, out perimeter, out rejectedBranchIds, out closed))
            {
                return null;
            }

            component.PerimeterClosed = closed;
            // A null list is replaced so that facade building and the audit can iterate without
            // checks.
            component.RejectedBranchIds = ((rejectedBranchIds != null) ? rejectedBranchIds : new List<long>());
            for (int i = 0; i < perimeter.Count; i++)
            {
                component.PerimeterWallIds.Add(perimeter[i].WallId);
            }
            // The id list is deduplicated and sorted ascending, so it loses walk order. The
            // ordered walk survives only in perimeter, which is passed on to facade building.
            component.PerimeterWallIds = component.PerimeterWallIds.Distinct().ToList();
            component.PerimeterWallIds.Sort();

            component.FacadeGroups = BuildFacadeGroupsFromPerimeter(doc, component, perimeter);
            return component;
        }

        /// <summary>
        /// Splits the ordered perimeter into runs at square corners, rejoins the run that wraps
        /// past the start, merges runs facing the same side, and builds one FacadeGroup per merged
        /// run. Runs are consecutive walls of the walk, so the input must be in walk order.
        /// </summary>
        private static List<FacadeGroup> BuildFacadeGroupsFromPerimeter(Document doc, ExteriorComponent component, List<WallCandidate> perimeter)
        {
            List<FacadeGroup> groups = new List<FacadeGroup>();
            if (perimeter == null || perimeter.Count == 0)
            {
                return groups;
            }
            List<List<WallCandidate>> runs = new List<List<WallCandidate>>();
            List<WallCandidate> currentRun = new List<WallCandidate> { perimeter[0] };
            for (int i = 1; i < perimeter.Count; i++)
            {
                WallCandidate previous = perimeter[i - 1];
                WallCandidate current = perimeter[i];
                // Consecutive walls with an absolute dot product at or under 0.15 form a corner.
                // Anything straighter, including shallow kinks and near-reversals, stays in the
                // current run.
                if (Math.Abs(previous.Direction.DotProduct(current.Direction)) <= CornerDotThreshold)
                {
                    if (currentRun.Count > 0)
                    {
                        runs.Add(currentRun);
                    }
                    currentRun = new List<WallCandidate> { current };
                }
                else
                {
                    currentRun.Add(current);
                }
            }
            if (currentRun.Count > 0)
            {
                runs.Add(currentRun);
            }
            // On a closed loop the walk can start partway along a side, so the last run and the
            // first run may be one facade. They are joined only when the last and first walls are
            // nearly parallel (|dot| above 0.98). The last run's walls go first to keep walk
            // order, and the last entry is then removed.
            if (runs.Count >= 2 && component.PerimeterClosed)
            {
                WallCandidate last = perimeter[perimeter.Count - 1];
                WallCandidate first = perimeter[0];
                if (Math.Abs(last.Direction.DotProduct(first.Direction)) > ParallelDotThreshold)
                {
                    List<WallCandidate> joined = new List<WallCandidate>();
                    joined.AddRange(runs[runs.Count - 1]);
                    joined.AddRange(runs[0]);
                    runs[0] = joined;
                    runs.RemoveAt(runs.Count - 1);
                }
            }
            // Merged runs are handed to BuildFacadeGroup with ids counted from 1. The counter is
            // advanced before the null check, so a run that yields no group leaves a gap in
            // FacadeGroupId.
            List<List<WallCandidate>> mergedRuns = MergeAdjacentFacadeGroupsWithSameOrientation(runs);
            int groupId = 0;
            for (int j = 0; j < mergedRuns.Count; j++)
            {
                FacadeGroup group = BuildFacadeGroup(doc, component, mergedRuns[j], ++groupId);
                if (group != null)
                {
                    groups.Add(group);
                }
            }
            return groups;
        }

        /// <summary>
        /// Gathers runs around each unused seed run, in list order. A run joins when its dominant
        /// orientation matches the seed's, its outward direction has a dot product of at least 0.98
        /// with the seed's, and its outermost depth is within 15000 mm of the seed's. Runs need not
        /// be neighbours in the walk, so two separate sides of a stepped plan facing the same way
        /// can end up in one group. Null or empty runs are dropped, and the output is in seed
        /// order.
        /// </summary>
        private static List<List<WallCandidate>> MergeAdjacentFacadeGroupsWithSameOrientation(List<List<WallCandidate>> runs)
        {
            List<List<WallCandidate>> merged = new List<List<WallCandidate>>();
            if (runs == null || runs.Count == 0)
            {
                return merged;
            }
            bool[] used = new bool[runs.Count];
            for (int i = 0; i < runs.Count; i++)
            {
                if (!used[i] && runs[i] != null && runs[i].Count != 0)
                {
                    List<WallCandidate> group = runs[i].ToList();
                    used[i] = true;
                    // Orientation, outward and depth come from the seed run alone and are not
                    // recomputed as runs are added, so each comparison is against the seed.
                    string orientation = DetermineDominantOrientation(group);
                    XYZ outward = ComputeOutwardDirectionForGroup(group);
                    double depth = ComputeMaxAlongDot(group);
                    bool changed = true;
                    while (changed)
                    {
                        changed = false;
                        for (int j = 0; j < runs.Count; j++)
                        {
                            if (!used[j] && runs[j] != null && runs[j].Count != 0)
                            {
                                string otherOrientation = DetermineDominantOrientation(runs[j]);
                                if (string.Equals(orientation, otherOrientation, StringComparison.OrdinalIgnoreCase))
                                {
                                    XYZ otherOutward = ComputeOutwardDirectionForGroup(runs[j]);
                                    // Example: seed outward (0,1) at depth 50 ft and another North
                                    // run with outward (0.1,0.995) at depth 60 ft give a dot of
                                    // 0.995 and a gap of 10 ft (3048 mm), so that run joins.
                                    if (!(outward.DotProduct(otherOutward) < ParallelDotThreshold) && !(Math.Abs(ComputeMaxAlongDot(runs[j]) - depth) > MaximumFacadeDepthGap))
                                    {
                                        group.AddRange(runs[j]);
                                        used[j] = true;
                                        changed = true;
                                    }
                                }
                            }
                        }
                    }
                    merged.Add(group);
                }
            }
            return merged;
        }

        /// <summary>
        /// Builds one facade from a run. It takes the run's length-weighted outward direction and
        /// sets the station axis perpendicular to it. It classifies each wall as a face wall (along
        /// the axis) or a return (across it), measures the station range and depth spread from the
        /// face walls, then adds other walls of the body that cross the facade and touch a face
        /// wall. Returns null for an empty run.
        /// </summary>
        private static FacadeGroup BuildFacadeGroup(Document doc, ExteriorComponent component, List<WallCandidate> run, int facadeGroupId)
        {
            if (run == null || run.Count == 0)
            {
                return null;
            }
            string orientation = DetermineDominantOrientation(run);
            XYZ outward = ComputeOutwardDirectionForGroup(run);
            if (outward.GetLength() < 1e-9)
            {
                return null;
            }
            outward = outward.Normalize();
            // The station axis is the outward direction turned 90 degrees anticlockwise. Outward
            // (0,1) gives axis (-1,0), and outward (1,0) gives axis (0,1). Stations grow along
            // that axis.
            XYZ stationAxis = new XYZ(-outward.Y, outward.X, 0.0);
            if (stationAxis.GetLength() < 1e-9)
            {
                stationAxis = XYZ.BasisX;
            }
            stationAxis = stationAxis.Normalize();
            List<WallCandidate> faceWalls = new List<WallCandidate>();
            List<WallCandidate> returnWalls = new List<WallCandidate>();
            for (int j = 0; j < run.Count; j++)
            {
                WallCandidate candidate = run[j];
                // A wall whose direction has an absolute dot product of at least 0.98 with the
                // station axis runs along the facade and is a face wall. Every other wall of the
                // run, including shallow kinks, is treated as a return.
                if (Math.Abs(candidate.Direction.DotProduct(stationAxis)) >= ParallelDotThreshold)
                {
                    faceWalls.Add(candidate);
                }
                else
                {
                    returnWalls.Add(candidate);
                }
            }
            // If nothing in the run lines up with the station axis, the whole run becomes face
            // walls and no returns are kept, so station and depth are still defined.
            if (faceWalls.Count == 0)
            {
                for (int k = 0; k < run.Count; k++)
                {
                    faceWalls.Add(run[k]);
                }
                returnWalls.Clear();
            }
            // Stations come from wall ends and depths from wall midpoints. Example: face walls
            // from (0,10) to (20,10) and from (20,12) to (30,12), with outward (0,1) and axis
            // (-1,0), give stations from -30 to 0 ft and depths from 10 to 12 ft.
            double minStation = double.MaxValue;
            double maxStation = double.MinValue;
            double maxDepth = double.MinValue;
            double minDepth = double.MaxValue;
            for (int l = 0; l < faceWalls.Count; l++)
            {
                XYZ midpoint = (faceWalls[l].Start + faceWalls[l].End) * 0.5;
                double startStation = faceWalls[l].Start.DotProduct(stationAxis);
                double endStation = faceWalls[l].End.DotProduct(stationAxis);
                minStation = Math.Min(minStation, Math.Min(startStation, endStation));
                maxStation = Math.Max(maxStation, Math.Max(startStation, endStation));
                double depth = midpoint.DotProduct(outward);
                maxDepth = Math.Max(maxDepth, depth);
                minDepth = Math.Min(minDepth, depth);
            }
            // Continuing that example, (12 - 10) × 304.8 = 609.6 mm of recess, well under the
            // 15000 mm threshold, so DeepSplitTriggered stays false. StartStationMm becomes -9144,
            // EndStationMm becomes 0, and PlacementAnchor stays in feet as the outermost depth, 12
            // ft there.
            double recessDepthMm = (maxDepth - minDepth) * 304.8;
            bool deepSplit = recessDepthMm > DeepSplitThresholdMm;
            FacadeGroup group = new FacadeGroup
            {
                ComponentId = component.ComponentId,
                FacadeGroupId = facadeGroupId,
                Orientation = orientation,
                StationAxis = stationAxis,
                OutwardDirection = outward,
                StartStationMm = minStation * 304.8,
                EndStationMm = maxStation * 304.8,
                PlacementAnchor = maxDepth,
                MaximumRecessDepthMm = Math.Max(0.0, recessDepthMm),
                DeepSplitTriggered = deepSplit,
                RejectedInteriorContinuationIds = component.RejectedBranchIds.ToList()
            };
            // Face walls are allowed both as dimension targets and as opening hosts. Return walls
            // are allowed only as exterior targets.
            for (int m = 0; m < faceWalls.Count; m++)
            {
                group.ParallelWalls.Add(faceWalls[m].Wall);
                group.ParallelWallIds.Add(faceWalls[m].WallId);
                group.AllowedExteriorWallIds.Add(faceWalls[m].WallId);
                group.AllowedOpeningHostWallIds.Add(faceWalls[m].WallId);
            }
            if (returnWalls.Count > 0)
            {
                for (int n = 0; n < returnWalls.Count; n++)
                {
                    group.ReturnWalls.Add(returnWalls[n].Wall);
                    group.ReturnConnectorIds.Add(returnWalls[n].WallId);
                    group.AllowedExteriorWallIds.Add(returnWalls[n].WallId);
                }
            }
            // This second pass covers every wall of the body, including walls outside this run. A
            // wall not yet listed is added as a return when it runs along the outward direction
            // (|dot| at least 0.98), its midpoint station lies within the face-wall range widened
            // by 75 mm on each side, and it touches a face wall within 75 mm. It picks up returns
            // that the walk placed in other runs or left as rejected branches.
            for (int wallIndex = 0; wallIndex < component.Walls.Count; wallIndex++)
            {
                Wall wall = component.Walls[wallIndex];
                long wallId = GalroLiaElementIdCompat.GetValue(wall.Id);
                Line line;
                if (!group.AllowedExteriorWallIds.Contains(wallId) && TryGetWallCenterlineLine(wall, out line))
                {
                    XYZ direction = line.Direction.Normalize();
                    if (!(Math.Abs(direction.DotProduct(outward)) < ParallelDotThreshold))
                    {
                        double station = ((line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5).DotProduct(stationAxis);
                        // A midpoint lying exactly on a widened limit is kept. For a station range
                        // of -30 to 0 ft, a midpoint station of 0.2 ft passes and 0.3 ft does not.
                        if (!(station < minStation - EndpointTolerance) && !(station > maxStation + EndpointTolerance))
                        {
                            bool touchesFaceWall = false;
                            for (int q = 0; q < group.ParallelWalls.Count; q++)
                            {
                                if (WallsTouchOrConnect(wall, group.ParallelWalls[q]))
                                {
                                    touchesFaceWall = true;
                                    break;
                                }
                            }
                            if (touchesFaceWall)
                            {
                                group.ReturnWalls.Add(wall);
                                group.ReturnConnectorIds.Add(wallId);
                                group.AllowedExteriorWallIds.Add(wallId);
                            }
                        }
                    }
                }
            }
            // Both passes can add the same id, so each id list is deduplicated. Three lists are
            // then sorted ascending, while AllowedOpeningHostWallIds keeps first-seen order.
            group.ParallelWallIds = group.ParallelWallIds.Distinct().ToList();
            group.ReturnConnectorIds = group.ReturnConnectorIds.Distinct().ToList();
            group.AllowedExteriorWallIds = group.AllowedExteriorWallIds.Distinct().ToList();
            group.AllowedOpeningHostWallIds = group.AllowedOpeningHostWallIds.Distinct().ToList();
            group.ParallelWallIds.Sort();
            group.ReturnConnectorIds.Sort();
            group.AllowedExteriorWallIds.Sort();
            // Corner ids default to the first and last face walls in run order. If returns exist,
            // the smallest return id replaces the start, and with two or more returns the largest
            // replaces the end. Because ReturnConnectorIds is sorted, these picks follow id order,
            // not position along the facade. With exactly one return, the end stays the last face
            // wall.
            if (group.ParallelWalls.Count > 0)
            {
                group.StartCornerWallId = GalroLiaElementIdCompat.GetValue(group.ParallelWalls[0].Id);
                group.EndCornerWallId = GalroLiaElementIdCompat.GetValue(group.ParallelWalls[group.ParallelWalls.Count - 1].Id);
            }
            if (group.ReturnConnectorIds.Count >= 1)
            {
                group.StartCornerWallId = group.ReturnConnectorIds[0];
            }
            if (group.ReturnConnectorIds.Count >= 2)
            {
                group.EndCornerWallId = group.ReturnConnectorIds[group.ReturnConnectorIds.Count - 1];
            }
            return group;
        }

        /// <summary>
        /// This walks the body counter-clockwise from a fixed start wall, at each end picking the
        /// best touching unvisited wall. perimeter receives the ordered walk, rejectedBranchIds the ids
        /// of branches not taken, and closed whether the walk came back to the start. It returns false when fewer than
        /// three walls were walked.
        /// </summary>
        private static bool TryBuildOrderedPerimeter(List<Wall> walls, XYZ center, out List<WallCandidate> perimeter, out List<long> rejectedBranchIds, out bool closed)
        {
            perimeter = new List<WallCandidate>();
            rejectedBranchIds = new List<long>();
            closed = false;
            // Walls without a straight centreline or shorter than 150 mm are skipped here, so the
            // walk may cover fewer walls than the body holds.
            List<WallCandidate> candidates = new List<WallCandidate>();
            for (int k = 0; k < walls.Count; k++)
            {
                WallCandidate candidate;
                if (TryMakeWallCandidate(walls[k], center, out candidate))
                {
                    candidates.Add(candidate);
                }
            }
            if (candidates.Count < 3)
            {
                return false;
            }
            // The start wall has the lowest bottom Y, with ties broken by lowest left X, so the
            // walk begins on the bottom-most wall of the body.
            WallCandidate start = (from x in candidates
                        orderby Math.Min(x.Start.Y, x.End.Y), Math.Min(x.Start.X, x.End.X)
                        select x).First();
            XYZ startDirection = start.Direction;
            // A positive cross product means the outward normal lies to the left of the wall's
            // direction. The start wall is then reversed so that outward is on the right and the
            // interior on the left, the counter-clockwise sense the turn scoring expects.
            // WallCandidate is a class, so this edits the entry in candidates as well, and its
            // Outward is left unchanged.
            if (startDirection.X * start.Outward.Y - startDirection.Y * start.Outward.X > 0.0)
            {
                XYZ swap = start.Start;
                start.Start = start.End;
                start.End = swap;
                start.Direction = (start.End - start.Start).Normalize();
            }
            HashSet<long> visited = new HashSet<long>();
            WallCandidate current = start;
            XYZ currentEnd = start.End;
            perimeter.Add(CloneCandidate(current));
            visited.Add(current.WallId);
            // The budget of three steps per candidate bounds the loop. Each step adds one
            // unvisited wall or stops, so the walk also ends when the walls run out.
            int stepsLeft = candidates.Count * 3;
            while (stepsLeft-- > 0)
            {
                List<WallCandidate> touching = new List<WallCandidate>();
                for (int k = 0; k < candidates.Count; k++)
                {
                    WallCandidate other = candidates[k];
                    // A wall counts as touching when either of its ends lies within 75 mm of the
                    // current end. The start wall is let through even though it is visited, so
                    // that closure can be detected.
                    if ((!visited.Contains(other.WallId) || other.WallId == start.WallId) && (DistanceXY(currentEnd, other.Start) <= EndpointTolerance || DistanceXY(currentEnd, other.End) <= EndpointTolerance))
                    {
                        WallCandidate oriented = CloneCandidate(other);
                        // Each touching wall is cloned and oriented so that its Start sits at the
                        // current end, which means it is reversed when only its End touches. The
                        // clone keeps the original Outward, so orientation changes the walking
                        // direction but never the side that faces out.
                        if (DistanceXY(currentEnd, other.End) <= EndpointTolerance && DistanceXY(currentEnd, other.Start) > EndpointTolerance)
                        {
                            XYZ swap = oriented.Start;
                            oriented.Start = oriented.End;
                            oriented.End = swap;
                            oriented.Direction = (oriented.End - oriented.Start).Normalize();
                        }
                        else if (DistanceXY(currentEnd, oriented.Start) <= EndpointTolerance)
                        {
                            oriented.Direction = (oriented.End - oriented.Start).Normalize();
                        }
                        // Meeting the start wall again after at least three walls closes the loop.
                        // On the first step the start wall also touches, because its own End is
                        // the current end. With one wall walked it is ignored there, and since it
                        // is visited it is not offered as an option.
                        if (visited.Contains(other.WallId) && other.WallId == start.WallId)
                        {
                            if (perimeter.Count >= 3)
                            {
                                closed = true;
                                return perimeter.Count >= 3;
                            }
                        }
                        else if (!visited.Contains(other.WallId))
                        {
                            touching.Add(oriented);
                        }
                    }
                }
                // A dead end leaves closed false; the walk still succeeds if it already holds
                // three walls.
                if (touching.Count == 0)
                {
                    break;
                }
                WallCandidate best = null;
                double bestScore = double.MaxValue;
                for (int k = 0; k < touching.Count; k++)
                {
                    WallCandidate option = touching[k];
                    // Lowest score wins, and the first of equal scores is kept. A reversal (dot
                    // below -0.98) adds 10. A left turn or straight step (cross at least -0.01)
                    // costs 0 and a right turn costs 2. Up to 1 is subtracted when the outward
                    // normal points along the ray from center to the midpoint. Example: a left
                    // turn facing outward scores 0 - 1 = -1, and a right turn facing outward
                    // scores 2 - 1 = 1.
                    double turnCost = ((current.Direction.X * option.Direction.Y - current.Direction.Y * option.Direction.X >= -0.01) ? 0.0 : 2.0);
                    XYZ toMidpoint = (option.Start + option.End) * 0.5 - center;
                    if (toMidpoint.GetLength() > 1e-9)
                    {
                        toMidpoint = toMidpoint.Normalize();
                    }
                    double outwardBonus = option.Outward.DotProduct(toMidpoint);
                    double score = turnCost - outwardBonus;
                    if (option.Direction.DotProduct(current.Direction) < -ParallelDotThreshold)
                    {
                        score += 10.0;
                    }
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = option;
                    }
                }
                // Each touching wall not chosen is recorded once as a rejected branch. Its id
                // stays listed even if a later step walks that wall.
                for (int k = 0; k < touching.Count; k++)
                {
                    if (best == null || touching[k].WallId != best.WallId)
                    {
                        if (!rejectedBranchIds.Contains(touching[k].WallId))
                        {
                            rejectedBranchIds.Add(touching[k].WallId);
                        }
                    }
                }
                if (best == null)
                {
                    break;
                }
                perimeter.Add(best);
                visited.Add(best.WallId);
                current = best;
                currentEnd = best.End;
                // The loop also closes when the newest wall ends within 75 mm of the start wall's
                // Start, the point where the walk began.
                if (DistanceXY(currentEnd, start.Start) <= EndpointTolerance && perimeter.Count >= 3)
                {
                    closed = true;
                    break;
                }
            }
            // Reaching here means a dead end or an exhausted step budget; closed stays false
            // unless the check above set it.
            return perimeter.Count >= 3;
        }

        /// <summary>
        /// This builds a flattened candidate for one wall, rejecting non-line and short walls.
        /// Outward is whichever normal points away from the reference point center. If the midpoint
        /// sits exactly on center, the left normal is used.
        /// </summary>
        private static bool TryMakeWallCandidate(Wall wall, XYZ center, out WallCandidate candidate)
        {
            candidate = null;
            Line line;
            if (!TryGetWallCenterlineLine(wall, out line))
            {
                return false;
            }
            if (line.Length < MinimumWallLength)
            {
                return false;
            }
            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            XYZ direction = end - start;
            // Z is zeroed before normalising, so Direction is a unit vector in plan.
            direction = new XYZ(direction.X, direction.Y, 0.0);
            if (direction.GetLength() < 1e-9)
            {
                return false;
            }
            direction = direction.Normalize();
            XYZ midpoint = (start + end) * 0.5;
            XYZ leftNormal = new XYZ(-direction.Y, direction.X, 0.0);
            XYZ rightNormal = new XYZ(direction.Y, -direction.X, 0.0);
            XYZ toMidpoint = midpoint - center;
            if (toMidpoint.GetLength() < 1e-9)
            {
                toMidpoint = leftNormal;
            }
            else
            {
                toMidpoint = toMidpoint.Normalize();
            }
            // The normal with the larger dot against the unit ray from center to the midpoint
            // wins, and ties go to the left normal. Example: a wall from (0,0) to (10,0) with
            // center (5,5) has the ray (0,-1). The left normal (0,1) dots -1 and the right normal
            // (0,-1) dots 1, so outward is (0,-1) and the orientation is South.
            XYZ outward = ((leftNormal.DotProduct(toMidpoint) >= rightNormal.DotProduct(toMidpoint)) ? leftNormal : rightNormal);
            outward = outward.Normalize();
            string orientation = DetermineOrientationCategory(outward);
            candidate = new WallCandidate();
            candidate.Wall = wall;
            candidate.WallId = GalroLiaElementIdCompat.GetValue(wall.Id);
            candidate.Start = new XYZ(start.X, start.Y, 0.0);
            candidate.End = new XYZ(end.X, end.Y, 0.0);
            candidate.Direction = direction;
            candidate.Outward = outward;
            candidate.Orientation = orientation;
            // OutwardOffset is the midpoint's projection onto the outward normal, measured from
            // the model origin.
            candidate.OutwardOffset = midpoint.DotProduct(outward);
            return true;
        }

        /// <summary>
        /// Copies the candidate field by field so that the walk can reorient a copy without
        /// changing the entry in candidates.
        /// </summary>
        private static WallCandidate CloneCandidate(WallCandidate source)
        {
            WallCandidate copy = new WallCandidate();
            copy.Wall = source.Wall;
            copy.WallId = source.WallId;
            copy.Start = source.Start;
            copy.End = source.End;
            copy.Direction = source.Direction;
            copy.Outward = source.Outward;
            copy.Orientation = source.Orientation;
            copy.OutwardOffset = source.OutwardOffset;
            copy.Marked = source.Marked;
            return copy;
        }

        /// <summary>
        /// Maps a vector to the compass side of its larger component, with +Y as North and +X as
        /// East. Ties go to North or South: (0.7071, 0.7071) gives North, (0.6, -0.8) gives South
        /// and (-0.9, 0.1) gives West. A null vector gives Unknown.
        /// </summary>
        private static string DetermineOrientationCategory(XYZ direction)
        {
            if (direction == null)
            {
                return "Unknown";
            }
            if (Math.Abs(direction.Y) >= Math.Abs(direction.X))
            {
                if (!(direction.Y >= 0.0))
                {
                    return "South";
                }
                return "North";
            }
            else
            {
                if (!(direction.X >= 0.0))
                {
                    return "West";
                }
                return "East";
            }
        }

        /// <summary>
        /// Picks the orientation with the greatest total plan length. For walls of 20 ft North and
        /// two of 3 ft East, North wins with 20 against 6. A null orientation is counted as
        /// Unknown, and an empty or null list returns Unknown.
        /// </summary>
        private static string DetermineDominantOrientation(List<WallCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return "Unknown";
            }
            Dictionary<string, double> lengthByOrientation = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < candidates.Count; i++)
            {
                string orientation = candidates[i].Orientation ?? "Unknown";
                double length = DistanceXY(candidates[i].Start, candidates[i].End);
                if (!lengthByOrientation.ContainsKey(orientation))
                {
                    lengthByOrientation[orientation] = 0.0;
                }
                lengthByOrientation[orientation] += length;
            }
            return (from x in lengthByOrientation
                    orderby x.Value descending
                    select x).First().Key;
        }

        /// <summary>
        /// Returns the length-weighted mean of the outward normals, normalised. Walls of 10 ft
        /// facing (0,1) and 2 ft facing (1,0) sum to (2,10), divide to about (0.167,0.833) and
        /// normalise to about (0.196,0.981). An empty or zero-length list gives +Y. Equal lengths
        /// facing opposite ways cancel and fall back to the first candidate's outward.
        /// </summary>
        private static XYZ ComputeOutwardDirectionForGroup(List<WallCandidate> candidates)
        {
            XYZ sum = XYZ.Zero;
            double totalLength = 0.0;
            for (int i = 0; i < candidates.Count; i++)
            {
                double length = DistanceXY(candidates[i].Start, candidates[i].End);
                sum += candidates[i].Outward * length;
                totalLength += length;
            }
            if (totalLength < 1e-9)
            {
                return XYZ.BasisY;
            }
            XYZ average = sum / totalLength;
            if (average.GetLength() < 1e-9)
            {
                return candidates[0].Outward;
            }
            return average.Normalize();
        }

        /// <summary>
        /// Gives the depth of the run's outermost wall: the largest midpoint projection onto the
        /// run's averaged outward direction. An empty list returns double.MinValue.
        /// </summary>
        private static double ComputeMaxAlongDot(List<WallCandidate> candidates)
        {
            XYZ outward = ComputeOutwardDirectionForGroup(candidates);
            double maxDepth = double.MinValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                double depth = ((candidates[i].Start + candidates[i].End) * 0.5).DotProduct(outward);
                if (depth > maxDepth)
                {
                    maxDepth = depth;
                }
            }
            return maxDepth;
        }

        /// <summary>
        /// Collects walls shown in the plan view whose type function is Exterior, whose location is
        /// a straight line of at least 150 mm, and whose plan direction reaches the 0.98 limit on
        /// the X or Y axis. Curved walls, angled walls and walls without a WallType are left out,
        /// so later steps only see near-orthogonal straight walls. A null level id gives an empty
        /// list.
        /// </summary>
        private static List<Wall> GetShellWallsForExportView(Document doc, ViewPlan plan, ElementId levelId)
        {
            List<Wall> walls = new List<Wall>();
            if (levelId == null)
            {
                return walls;
            }
            // The collector is scoped to the view, so it gathers only the walls the view shows,
            // not every wall in the document.
            foreach (Wall wall in new FilteredElementCollector(doc, plan.Id).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().OfType<Wall>())
            {
                if (wall != null)
                {
                    WallType wallType = doc.GetElement(wall.GetTypeId()) as WallType;
                    if ((wallType != null) && (wallType.Function == WallFunction.Exterior))
                    {
                        LocationCurve locationCurve = wall.Location as LocationCurve;
                        if (locationCurve != null && locationCurve.Curve is Line)
                        {
                            Line line = locationCurve.Curve as Line;
                            if (line != null && line.Length >= MinimumWallLength)
                            {
                                XYZ direction = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
                                if (!(direction.GetLength() < 1e-09))
                                {
                                    direction = direction.Normalize();
                                    // A wall at 45 degrees has both components near 0.707, so it
                                    // fails both tests and is excluded.
                                    if (!(Math.Abs(direction.X) < ParallelDotThreshold) || !(Math.Abs(direction.Y) < ParallelDotThreshold))
                                    {
                                        walls.Add(wall);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return walls;
        }

        /// <summary>
        /// Joins clusters with union-find when neither cluster's box lies inside the other's (300
        /// mm slack) and some pair of their walls comes within 600 mm, end to end or end to
        /// segment. Nested clusters are kept apart here so that RejectClearlyInteriorClosedBodies
        /// can judge them. Output clusters are ordered by smallest wall-centre X, then smallest
        /// wall-centre Y.
        /// </summary>
        private static List<List<Wall>> MergeCollinearTouchingGroups(List<List<Wall>> groups)
        {
            if (groups == null || groups.Count <= 1)
            {
                return groups ?? new List<List<Wall>>();
            }
            // 1.9685039370078738 ft × 304.8 = 600 mm, eight times the 75 mm contact tolerance.
            double tolerance = 1.9685039370078738;
            int count = groups.Count;
            // parent holds the union-find forest. Find compresses paths as it recurses, and Union
            // hangs the second root under the first.
            int[] parent = Enumerable.Range(0, count).ToArray();
            int Find(int x)
            {
                if (parent[x] != x)
                {
                    parent[x] = Find(parent[x]);
                }
                return parent[x];
            }
            void Union(int x, int y)
            {
                int rootX = Find(x);
                int rootY = Find(y);
                if (rootX != rootY)
                {
                    parent[rootY] = rootX;
                }
            }
            double[] minX = new double[count];
            double[] maxX = new double[count];
            double[] minY = new double[count];
            double[] maxY = new double[count];
            for (int i = 0; i < count; i++)
            {
                if (!TryGroupBox(groups[i], out minX[i], out maxX[i], out minY[i], out maxY[i]))
                {
                    // A cluster with no straight centreline gets a zero box at the origin, which
                    // then takes part in the containment tests like any other box.
                    minX[i] = maxX[i] = minY[i] = maxY[i] = 0.0;
                }
            }
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    if (!BoxesContain(minX[i], maxX[i], minY[i], maxY[i], minX[j], maxX[j], minY[j], maxY[j], ConnectedTolerance)
                        && !BoxesContain(minX[j], maxX[j], minY[j], maxY[j], minX[i], maxX[i], minY[i], maxY[i], ConnectedTolerance)
                        && ShouldMergeGroupWithReference(groups[i], groups[j], tolerance))
                    {
                        Union(i, j);
                    }
                }
            }
            // Clusters are collected by root, and the walls of joined clusters are concatenated in
            // index order.
            Dictionary<int, List<Wall>> dictionary = new Dictionary<int, List<Wall>>();
            for (int i = 0; i < count; i++)
            {
                int root = Find(i);
                if (!dictionary.ContainsKey(root))
                {
                    dictionary[root] = new List<Wall>();
                }
                dictionary[root].AddRange(groups[i]);
            }
            // Sorting by the smallest wall-centre coordinates gives a geometry-based order, which
            // Build turns into component ids.
            return dictionary.Values
                .OrderBy(x => x.Min(w => CenterX(w)))
                .ThenBy(x => x.Min(w => CenterY(w)))
                .ToList();
        }

        /// <summary>
        /// This drops a body when its box lies inside another body's box with 150 mm slack and its
        /// area is under half of that box. The output count rejectedCount says how many were dropped.
        /// </summary>
        private static List<List<Wall>> RejectClearlyInteriorClosedBodies(List<List<Wall>> groups, out int rejectedCount)
        {
            rejectedCount = 0;
            if (groups == null || groups.Count <= 1)
            {
                return groups ?? new List<List<Wall>>();
            }
            int count = groups.Count;
            double[] minX = new double[count];
            double[] maxX = new double[count];
            double[] minY = new double[count];
            double[] maxY = new double[count];
            double[] area = new double[count];
            bool[] hasBox = new bool[count];
            for (int i = 0; i < count; i++)
            {
                hasBox[i] = TryGroupBox(groups[i], out minX[i], out maxX[i], out minY[i], out maxY[i]);
                if (hasBox[i])
                {
                    // Areas are of centreline boxes in square feet; a box 40 by 20 ft has an area
                    // of 800.
                    area[i] = Math.Max(0.0, (maxX[i] - minX[i]) * (maxY[i] - minY[i]));
                }
            }
            double maxArea = 0.0;
            for (int i = 0; i < count; i++)
            {
                if (hasBox[i] && area[i] > maxArea)
                {
                    maxArea = area[i];
                }
            }
            bool[] rejected = new bool[count];
            for (int i = 0; i < count; i++)
            {
                if (hasBox[i])
                {
                    for (int j = 0; j < count; j++)
                    {
                        if (i != j && hasBox[j])
                        {
                            // Cluster i counts as inside j when its box fits in j's box widened by
                            // 150 mm and covers under 98% of j's area. Example: a 10 by 10 ft core
                            // inside a 40 by 20 ft shell has area 100, under half of 800, so it is
                            // rejected. A 30 by 18 ft inner box of 540 is not under 400 and stays.
                            // The first such j ends the search for i.
                            bool contained = BoxesContain(minX[j], maxX[j], minY[j], maxY[j], minX[i], maxX[i], minY[i], maxY[i], 0.49212598425196846);
                            // isLargest is only true when contained is false, so it never blocks a
                            // rejection. The 85% largest-area rule does not protect a contained
                            // body here.
                            bool isLargest = !contained && area[i] >= maxArea * 0.85;
                            if (contained && !isLargest && area[i] < area[j] * 0.5)
                            {
                                rejected[i] = true;
                                break;
                            }
                        }
                    }
                }
            }
            List<List<Wall>> kept = new List<List<Wall>>();
            for (int i = 0; i < count; i++)
            {
                if (rejected[i])
                {
                    rejectedCount++;
                }
                else
                {
                    kept.Add(groups[i]);
                }
            }
            return kept;
        }

        /// <summary>
        /// This is true when the inner box fits inside the outer box widened by slack on every
        /// side and its area is under 98% of the outer box. The area rule stops two near-identical
        /// boxes from each counting as containing the other.
        /// </summary>
        private static bool BoxesContain(double outerMinX, double outerMaxX, double outerMinY, double outerMaxY, double innerMinX, double innerMaxX, double innerMinY, double innerMaxY, double slack)
        {
            return innerMinX >= outerMinX - slack && innerMaxX <= outerMaxX + slack && innerMinY >= outerMinY - slack && innerMaxY <= outerMaxY + slack
                && (innerMaxX - innerMinX) * (innerMaxY - innerMinY) < (outerMaxX - outerMinX) * (outerMaxY - outerMinY) * 0.98;
        }

        /// <summary>
        /// This uses the same tests as WallsTouchOrConnect with the wider tolerance. The direct
        /// touch call at 75 mm comes first and then the same pairs are checked again at tolerance.
        /// </summary>
        private static bool ShouldMergeGroupWithReference(List<Wall> first, List<Wall> second, double tolerance)
        {
            if (first == null || second == null)
            {
                return false;
            }
            for (int i = 0; i < first.Count; i++)
            {
                for (int j = 0; j < second.Count; j++)
                {
                    if (WallsTouchOrConnect(first[i], second[j]))
                    {
                        return true;
                    }
                    Line firstLine;
                    Line secondLine;
                    if (TryGetWallCenterlineLine(first[i], out firstLine) && TryGetWallCenterlineLine(second[j], out secondLine))
                    {
                        XYZ[] firstEnds = new XYZ[] { firstLine.GetEndPoint(0), firstLine.GetEndPoint(1) };
                        XYZ[] secondEnds = new XYZ[] { secondLine.GetEndPoint(0), secondLine.GetEndPoint(1) };
                        for (int k = 0; k < 2; k++)
                        {
                            for (int l = 0; l < 2; l++)
                            {
                                // Example: two walls whose nearest ends are 400 mm (about 1.31 ft)
                                // apart fail the 75 mm test but pass this 600 mm one.
                                if (DistanceXY(firstEnds[k], secondEnds[l]) <= tolerance)
                                {
                                    return true;
                                }
                            }
                            // Inside the k loop, first end k is tested against the second line and
                            // second end k against the first line, so k = 0 and 1 cover all four
                            // end-to-segment checks.
                            if (DistanceXY(firstEnds[k], secondLine) <= tolerance)
                            {
                                return true;
                            }
                            if (DistanceXY(secondEnds[k], firstLine) <= tolerance)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Clusters walls into connected sets. Every pair is tested with WallsTouchOrConnect and
        /// touching pairs are unioned, so contact is transitive: if A touches B and B touches C,
        /// all three share a cluster even when A and C are far apart. The pair count grows with the
        /// square of the wall count. Clusters are ordered by smallest wall-centre X, then Y.
        /// </summary>
        private static List<List<Wall>> GroupWallsByCenterline(List<Wall> walls)
        {
            List<List<Wall>> groups = new List<List<Wall>>();
            if (walls == null || walls.Count == 0)
            {
                return groups;
            }
            int count = walls.Count;
            int[] parent = Enumerable.Range(0, count).ToArray();
            int Find(int x)
            {
                if (parent[x] != x)
                {
                    parent[x] = Find(parent[x]);
                }
                return parent[x];
            }
            void Union(int x, int y)
            {
                int rootX = Find(x);
                int rootY = Find(y);
                if (rootX != rootY)
                {
                    parent[rootY] = rootX;
                }
            }
            for (int k = 0; k < count; k++)
            {
                for (int l = k + 1; l < count; l++)
                {
                    if (WallsTouchOrConnect(walls[k], walls[l]))
                    {
                        Union(k, l);
                    }
                }
            }
            Dictionary<int, List<Wall>> dictionary = new Dictionary<int, List<Wall>>();
            for (int i = 0; i < count; i++)
            {
                int root = Find(i);
                if (!dictionary.ContainsKey(root))
                {
                    dictionary[root] = new List<Wall>();
                }
                dictionary[root].Add(walls[i]);
            }
            return dictionary.Values
                .OrderBy(x => x.Min(w => CenterX(w)))
                .ThenBy(x => x.Min(w => CenterY(w)))
                .ToList();
        }

        /// <summary>
        /// True when any end of one centreline lies within 75 mm of either end of the other, or of
        /// any point on the other segment, all measured in plan. The end-to-segment test catches
        /// T-junctions where one wall butts into the middle of another. A wall without a straight
        /// centreline never touches anything.
        /// </summary>
        private static bool WallsTouchOrConnect(Wall first, Wall second)
        {
            Line firstLine;
            Line secondLine;
            if (!TryGetWallCenterlineLine(first, out firstLine) || !TryGetWallCenterlineLine(second, out secondLine))
            {
                return false;
            }
            XYZ[] firstEnds = { firstLine.GetEndPoint(0), firstLine.GetEndPoint(1) };
            XYZ[] secondEnds = { secondLine.GetEndPoint(0), secondLine.GetEndPoint(1) };
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    if (DistanceXY(firstEnds[i], secondEnds[j]) <= EndpointTolerance)
                    {
                        return true;
                    }
                }
            }
            for (int k = 0; k < 2; k++)
            {
                if (DistanceXY(firstEnds[k], secondLine) <= EndpointTolerance)
                {
                    return true;
                }
                if (DistanceXY(secondEnds[k], firstLine) <= EndpointTolerance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the wall's straight location line with both ends moved to z = 0, so later
        /// distance and box tests work in plan regardless of the wall's height. A curved or missing
        /// location curve, or a null wall, gives false.
        /// </summary>
        private static bool TryGetWallCenterlineLine(Wall wall, out Line centerline)
        {
            centerline = null;
            LocationCurve locationCurve = wall != null ? wall.Location as LocationCurve : null;
            if (locationCurve == null || locationCurve.Curve == null)
            {
                return false;
            }
            Line line = locationCurve.Curve as Line;
            if (line == null)
            {
                return false;
            }
            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            centerline = Line.CreateBound(new XYZ(start.X, start.Y, 0.0), new XYZ(end.X, end.Y, 0.0));
            return centerline != null;
        }

        /// <summary>
        /// Plan distance that ignores Z; (0,0,5) to (3,4,0) gives 5.
        /// </summary>
        private static double DistanceXY(XYZ a, XYZ b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Gives the distance in plan from a point to a segment. The point is projected onto the
        /// segment's line, the parameter t is clamped to 0..1 so the nearest point stays on the
        /// segment, and the plan distance to that point is returned. Example: segment (0,0)-(10,0)
        /// and point (12,3) give t = 1.2, clamped to 1, closest point (10,0), distance about 3.606.
        /// A segment shorter than about 1e-9 ft is treated as its start point.
        /// </summary>
        private static double DistanceXY(XYZ point, Line line)
        {
            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            XYZ segment = new XYZ(end.X - start.X, end.Y - start.Y, 0.0);
            double lengthSquared = segment.X * segment.X + segment.Y * segment.Y;
            if (lengthSquared < 1e-18)
            {
                return DistanceXY(point, start);
            }
            double t = ((point.X - start.X) * segment.X + (point.Y - start.Y) * segment.Y) / lengthSquared;
            if (t < 0.0)
            {
                t = 0.0;
            }
            if (t > 1.0)
            {
                t = 1.0;
            }
            XYZ closest = new XYZ(start.X + t * segment.X, start.Y + t * segment.Y, 0.0);
            return DistanceXY(point, closest);
        }

        /// <summary>
        /// Gives the midpoint X of the wall's plan centreline, or 0 for a wall without one. Here it
        /// serves as a cluster sort key, like CenterY.
        /// </summary>
        private static double CenterX(Wall wall)
        {
            Line line;
            if (!TryGetWallCenterlineLine(wall, out line))
            {
                return 0.0;
            }
            return (line.GetEndPoint(0).X + line.GetEndPoint(1).X) * 0.5;
        }

        private static double CenterY(Wall wall)
        {
            Line line;
            if (!TryGetWallCenterlineLine(wall, out line))
            {
                return 0.0;
            }
            return (line.GetEndPoint(0).Y + line.GetEndPoint(1).Y) * 0.5;
        }

        /// <summary>
        /// Builds the axis-aligned box over the plan centreline ends of the walls. Walls without a
        /// straight centreline are skipped. If none qualify, the method returns false with all four
        /// outputs zero, and a null list throws on walls.Count.
        /// </summary>
        private static bool TryGroupBox(List<Wall> walls, out double minX, out double maxX, out double minY, out double maxY)
        {
            minX = (maxX = (minY = (maxY = 0.0)));
            bool found = false;
            for (int k = 0; k < walls.Count; k++)
            {
                Line line;
                if (TryGetWallCenterlineLine(walls[k], out line))
                {
                    XYZ start = line.GetEndPoint(0);
                    XYZ end = line.GetEndPoint(1);
                    double lineMinX = Math.Min(start.X, end.X);
                    double lineMaxX = Math.Max(start.X, end.X);
                    double lineMinY = Math.Min(start.Y, end.Y);
                    double lineMaxY = Math.Max(start.Y, end.Y);
                    if (!found)
                    {
                        minX = lineMinX;
                        maxX = lineMaxX;
                        minY = lineMinY;
                        maxY = lineMaxY;
                        found = true;
                    }
                    else
                    {
                        if (lineMinX < minX)
                        {
                            minX = lineMinX;
                        }
                        if (lineMaxX > maxX)
                        {
                            maxX = lineMaxX;
                        }
                        if (lineMinY < minY)
                        {
                            minY = lineMinY;
                        }
                        if (lineMaxY > maxY)
                        {
                            maxY = lineMaxY;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Appends a plain-text report of the result. A header block gives counts and the
        /// deep-split threshold. Each component then lists its box, wall ids, perimeter ids,
        /// rejected branches and closure, and each facade group its direction, id lists, corners,
        /// stations and recess depth. The bounding envelope is printed in internal feet while
        /// stations and depths are in millimetres. No culture is passed, so numbers follow the
        /// current culture's formatting. A null audit or topology writes nothing.
        /// </summary>
        public static void AppendTopologyAudit(StringBuilder audit, TopologyResult topology)
        {
            if (audit == null || topology == null)
            {
                return;
            }
            audit.AppendLine();
            audit.AppendLine("FACADE DIME TOPOLOGY");
            audit.AppendLine("--------------------");
            audit.AppendLine("ExteriorComponentCount=" + topology.Components.Count.ToString());
            audit.AppendLine("ExteriorShellWallCount=" + topology.ShellWallCount.ToString());
            audit.AppendLine("ClosedInternalLoopsRejected=" + topology.RejectedInternalLoopCount.ToString());
            audit.AppendLine("ClosedInternalLoopsPromotedToExterior=" + topology.PromotedInternalLoopCount.ToString());
            audit.AppendLine("GlobalV2SideDiscoveryUsed=no");
            audit.AppendLine("DeepFacadeSplitThresholdMm=" + DeepSplitThresholdMm.ToString("0.###"));
            for (int i = 0; i < topology.Components.Count; i++)
            {
                ExteriorComponent component = topology.Components[i];
                audit.AppendLine();
                audit.AppendLine("ComponentId=" + component.ComponentId.ToString());
                audit.AppendLine("BoundingEnvelope=" + component.MinX.ToString("0.###") + "," + component.MinY.ToString("0.###") + " -> " + component.MaxX.ToString("0.###") + "," + component.MaxY.ToString("0.###"));
                // Null walls are skipped, and ids follow the component's wall order, unlike the
                // sorted perimeter ids.
                audit.AppendLine("ExteriorWallIds=" + string.Join(",", (from x in component.Walls
                                                                     where x != null
                                                                     select GalroLiaElementIdCompat.GetValue(x.Id).ToString()).ToArray()));
                audit.AppendLine("ExteriorPerimeterWallIds=" + string.Join(",", (from x in component.PerimeterWallIds
                                                                              select x.ToString()).ToArray()));
                audit.AppendLine("InteriorBranchesRejected=" + string.Join(",", (from x in component.RejectedBranchIds
                                                                              select x.ToString()).ToArray()));
                audit.AppendLine("PerimeterClosed=" + (component.PerimeterClosed ? "yes" : "no"));
                audit.AppendLine("FacadeGroupCount=" + component.FacadeGroups.Count.ToString());
                for (int j = 0; j < component.FacadeGroups.Count; j++)
                {
                    FacadeGroup facadeGroup = component.FacadeGroups[j];
                    audit.AppendLine();
                    audit.AppendLine("FacadeGroupId=" + facadeGroup.FacadeGroupId.ToString());
                    audit.AppendLine("Orientation=" + facadeGroup.Orientation);
                    audit.AppendLine("OutwardDirection=" + ((facadeGroup.OutwardDirection != null) ? (facadeGroup.OutwardDirection.X.ToString("F3") + "," + facadeGroup.OutwardDirection.Y.ToString("F3")) : ""));
                    audit.AppendLine("AllowedExteriorWallIds=" + string.Join(",", (from x in facadeGroup.AllowedExteriorWallIds
                                                                                select x.ToString()).ToArray()));
                    audit.AppendLine("AllowedOpeningHostWallIds=" + string.Join(",", (from x in facadeGroup.AllowedOpeningHostWallIds
                                                                                   select x.ToString()).ToArray()));
                    audit.AppendLine("ParallelExteriorWallIds=" + string.Join(",", (from x in facadeGroup.ParallelWallIds
                                                                                 select x.ToString()).ToArray()));
                    audit.AppendLine("ReturnConnectorIds=" + string.Join(",", (from x in facadeGroup.ReturnConnectorIds
                                                                            select x.ToString()).ToArray()));
                    audit.AppendLine("RejectedInteriorContinuationIds=" + string.Join(",", (from x in facadeGroup.RejectedInteriorContinuationIds
                                                                                         select x.ToString()).ToArray()));
                    audit.AppendLine("StartCornerWallId=" + facadeGroup.StartCornerWallId.ToString());
                    audit.AppendLine("EndCornerWallId=" + facadeGroup.EndCornerWallId.ToString());
                    audit.AppendLine("StartStationMm=" + facadeGroup.StartStationMm.ToString("0.###"));
                    audit.AppendLine("EndStationMm=" + facadeGroup.EndStationMm.ToString("0.###"));
                    audit.AppendLine("MaximumRecessDepthMm=" + facadeGroup.MaximumRecessDepthMm.ToString("0.###"));
                    audit.AppendLine("DeepSplitTriggered=" + (facadeGroup.DeepSplitTriggered ? "yes" : "no"));
                }
            }
        }

        /// <summary>
        /// Plan-flattened view of one wall as the perimeter walk uses it. Start, End and Direction
        /// are swapped or recomputed as the walk orients the wall, while Outward keeps pointing
        /// away from the body's box centre whichever way the wall is walked.
        /// </summary>
        public sealed class WallCandidate
        {
            public Wall Wall;

            public long WallId;

            public XYZ Start;

            public XYZ End;

            public XYZ Direction;

            public XYZ Outward;

            public string Orientation;

            public double OutwardOffset;

            public bool Marked;
        }

        /// <summary>
        /// Result for one facade side. Station values are millimetres measured along StationAxis
        /// from the model origin, while PlacementAnchor stays in internal feet.
        /// </summary>
        public sealed class FacadeGroup
        {
            public int ComponentId;

            public int FacadeGroupId;

            public string Orientation = "";

            public XYZ StationAxis;

            public XYZ OutwardDirection;

            public long StartCornerWallId;

            public long EndCornerWallId;

            public double StartStationMm;

            public double EndStationMm;

            public double PlacementAnchor;

            /// <summary>
            /// Spread in millimetres between the nearest and farthest face-wall midpoints along the
            /// outward direction, clamped at zero.
            /// </summary>
            public double MaximumRecessDepthMm;

            public bool DeepSplitTriggered;

            public List<Wall> ParallelWalls = new List<Wall>();

            public List<Wall> ReturnWalls = new List<Wall>();

            public List<long> ParallelWallIds = new List<long>();

            public List<long> ReturnConnectorIds = new List<long>();

            public List<long> RejectedInteriorContinuationIds = new List<long>();

            public List<long> AllowedExteriorWallIds = new List<long>();

            public List<long> AllowedOpeningHostWallIds = new List<long>();
        }

        /// <summary>
        /// One body of touching exterior walls. MinX to MaxY form its plan centreline box in feet,
        /// PerimeterWallIds is sorted by id, and RejectedBranchIds lists walls the walk touched but
        /// did not take.
        /// </summary>
        public sealed class ExteriorComponent
        {
            public int ComponentId;

            public bool PerimeterClosed;

            public double MinX;

            public double MaxX;

            public double MinY;

            public double MaxY;

            public List<Wall> Walls = new List<Wall>();

            public List<long> PerimeterWallIds = new List<long>();

            public List<long> RejectedBranchIds = new List<long>();

            public List<FacadeGroup> FacadeGroups = new List<FacadeGroup>();
        }

        public sealed class TopologyResult
        {
            public int ShellWallCount;

            public int RejectedInternalLoopCount;

            /// <summary>
            /// Build sets this to zero.
            /// </summary>
            public int PromotedInternalLoopCount;

            public List<ExteriorComponent> Components = new List<ExteriorComponent>();

            /// <summary>
            /// Stays empty on success and otherwise names the first step that failed; counts set
            /// before that step are still filled.
            /// </summary>
            public string FailureReason = "";
        }
    }
}
