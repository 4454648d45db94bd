using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Shared.Facade
{
    internal static class FacadeTopologyBuilder
    {
        /// <summary>
        /// This is the depth in millimetres above which a facade is flagged as a deep split.
        /// BuildFacadeGroup and the report repeat the literal, so changing it here alone does not
        /// change either of them.
        /// </summary>
        public const double DeepSplitThresholdMm = 15000.0;

        /// <summary>
        /// 0.24606299212598423 ft × 304.8 = 75 mm. This is the gap under which two centreline ends,
        /// or an end and a line, count as touching. The same literal is repeated inline in the
        /// perimeter walk and in the return-wall station test.
        /// </summary>
        private static readonly double EndpointTolerance = 0.24606299212598423;

        /// <summary>
        /// Two unit directions count as parallel when |dot| is at least 0.98, which is within about
        /// 11.5 degrees.
        /// </summary>
        private static readonly double ParallelDotThreshold = 0.98;

        /// <summary>
        /// A step along the perimeter starts a new facade run when |dot| is at most 0.15, which is
        /// about 81 degrees or more between walls.
        /// </summary>
        private static readonly double CornerDotThreshold = 0.15;

        /// <summary>
        /// 0.49212598425196846 ft × 304.8 = 150 mm. Walls shorter than this are dropped before
        /// grouping and before the perimeter walk.
        /// </summary>
        private static readonly double MinimumWallLength = 0.49212598425196846;

        /// <summary>
        /// 49.21259842519685 ft × 304.8 = 15000 mm. Same-side runs whose outermost midpoints differ
        /// by more than this are kept as separate facades.
        /// </summary>
        private static readonly double MaximumFacadeDepthGap = 49.21259842519685;

        /// <summary>
        /// 0.9842519685039369 ft × 304.8 = 300 mm. The same value is written inline as the
        /// box-containment slack in MergeCollinearTouchingGroups.
        /// </summary>
        private static readonly double ConnectedTolerance = 0.9842519685039369;

        /// <summary>
        /// This is the pipeline entry point. It collects exterior walls on the plan's level, unions
        /// touching walls into bodies, merges nearby bodies, and drops small bodies boxed inside
        /// bigger ones. It then traces each body into facades. On any early failure, FailureReason
        /// is set and Components stays empty.
        /// </summary>
        public static TopologyResult Build(Document f, ViewPlan g)
        {
            TopologyResult bResult = new TopologyResult();
            if (f == null || g == null)
            {
                bResult.FailureReason = "NullDocumentOrPlan";
                return bResult;
            }
            if (g.GenLevel == null)
            {
                bResult.FailureReason = "MissingGenLevel";
                return bResult;
            }
            List<Wall> shellWalls = GetShellWallsForExportView(
                f,
                g,
                g.GenLevel.Id);
            bResult.ShellWallCount = shellWalls.Count;
            // Fewer than three walls cannot enclose a body, so the pipeline stops before grouping.
            if (shellWalls.Count < 3)
            {
                bResult.FailureReason = "NotEnoughExteriorShellWalls";
                return bResult;
            }

            List<List<Wall>> bodyGroups = GroupWallsByCenterline(shellWalls);
            // Merging must come after the strict touch grouping and before the interior rejection.
            // Otherwise a body split by a small gap would be judged as two boxes, and the smaller
            // one could be discarded as interior.
            bodyGroups = MergeCollinearTouchingGroups(bodyGroups);
            int rejectedInternalCount;
            bodyGroups = RejectClearlyInteriorClosedBodies(bodyGroups, out rejectedInternalCount);
            bResult.RejectedInternalLoopCount = rejectedInternalCount;
            // Interior bodies are never promoted in this path. The count is always 0, and the
            // report prints it for completeness.
            bResult.PromotedInternalLoopCount = 0;

            // Component ids are one-based and follow the sorted body order. A body that yields no
            // facades leaves a gap in the numbering.
            for (int i = 0; i < bodyGroups.Count; i++)
            {
                ExteriorComponent topology = BuildTopologyForClosedBody(
                    f,
                    bodyGroups[i],
                    i + 1);
                if (topology != null && topology.FacadeGroups.Count > 0)
                {
                    bResult.Components.Add(topology);
                }
            }

            if (bResult.Components.Count == 0)
            {
                bResult.FailureReason = "NoExteriorComponents";
            }
            return bResult;
        }

        /// <summary>
        /// This copies a facade into a dimensioning scope. Stations are converted back from
        /// millimetres to feet, so 3048 mm becomes 10.0. The id lists are copied element by
        /// element, so later edits to the scope do not touch the facade lists.
        /// </summary>
        public static FacadeDimeScope ResolveScope(FacadeGroup f, FacadeDimeRuntimeContext.WallReferenceMode g)
        {
            FacadeDimeScope facadeDimeScope = new FacadeDimeScope();
            facadeDimeScope.ComponentId = f.ComponentId;
            facadeDimeScope.FacadeGroupId = f.FacadeGroupId;
            facadeDimeScope.Orientation = f.Orientation ?? "";
            facadeDimeScope.StationAxis = f.StationAxis;
            facadeDimeScope.OutwardDirection = f.OutwardDirection;
            // Stations are stored in millimetres on the facade but the scope works in feet, so
            // divide by 304.8 mm per foot.
            facadeDimeScope.FacadeStartStation = f.StartStationMm / 304.8;
            facadeDimeScope.FacadeEndStation = f.EndStationMm / 304.8;
            facadeDimeScope.ExteriorPlacementAnchor = f.PlacementAnchor;
            facadeDimeScope.WallReferenceMode = g;
            facadeDimeScope.StartCornerWallId = f.StartCornerWallId;
            facadeDimeScope.EndCornerWallId = f.EndCornerWallId;
            facadeDimeScope.MaximumRecessDepthMm = f.MaximumRecessDepthMm;
            facadeDimeScope.DeepSplitTriggered = f.DeepSplitTriggered;
            for (int i = 0; i < f.AllowedExteriorWallIds.Count; i++)
            {
                facadeDimeScope.AllowedExteriorWallIds.Add(f.AllowedExteriorWallIds[i]);
            }
            for (int j = 0; j < f.AllowedOpeningHostWallIds.Count; j++)
            {
                facadeDimeScope.AllowedOpeningHostWallIds.Add(f.AllowedOpeningHostWallIds[j]);
            }
            for (int k = 0; k < f.ParallelWallIds.Count; k++)
            {
                facadeDimeScope.ParallelExteriorWallIds.Add(f.ParallelWallIds[k]);
            }
            for (int l = 0; l < f.ReturnConnectorIds.Count; l++)
            {
                facadeDimeScope.ReturnConnectorIds.Add(f.ReturnConnectorIds[l]);
            }
            for (int m = 0; m < f.RejectedInteriorContinuationIds.Count; m++)
            {
                facadeDimeScope.RejectedInteriorContinuationIds.Add(f.RejectedInteriorContinuationIds[m]);
            }
            return facadeDimeScope;
        }

        /// <summary>
        /// This returns null when no wall has a usable straight centreline, or when fewer than
        /// three candidates survive for a perimeter. Callers skip null bodies.
        /// </summary>
        private static ExteriorComponent BuildTopologyForClosedBody(Document f, List<Wall> g, int h)
        {
            ExteriorComponent co = new ExteriorComponent();
            co.ComponentId = h;
            co.Walls = g.ToList<Wall>();
            ExteriorComponent co2 = co;
            if (!TryGroupBox(g, out co2.MinX, out co2.MaxX, out co2.MinY, out co2.MaxY))
            {
                return null;
            }
            // The box centre is the reference for choosing each wall's outward side. This only
            // holds for bodies that are roughly convex around their box centre.
            XYZ xyz = new XYZ((co2.MinX + co2.MaxX) * 0.5, (co2.MinY + co2.MaxY) * 0.5, 0.0);
            List<WallCandidate> list;
            List<long> list2;
            bool flag;
            if (!TryBuildOrderedPerimeter(g, xyz, out list, out list2, out flag))
            {
                return null;
            }

            co2.PerimeterClosed = flag;
            co2.RejectedBranchIds = ((list2 != null) ? list2 : new List<long>());
            for (int i = 0; i < list.Count; i++)
            {
                co2.PerimeterWallIds.Add(list[i].WallId);
            }
            // The walk may pass a wall twice, so ids are de-duplicated and then sorted so the
            // report lists are stable.
            co2.PerimeterWallIds = co2.PerimeterWallIds.Distinct<long>().ToList<long>();
            co2.PerimeterWallIds.Sort();

            List<FacadeGroup> list3 = BuildFacadeGroupsFromPerimeter(f, co2, list);
            co2.FacadeGroups = list3;
            return co2;
        }

        private static List<FacadeGroup> BuildFacadeGroupsFromPerimeter(Document f, ExteriorComponent g, List<WallCandidate> h)
        {
            List<FacadeGroup> list = new List<FacadeGroup>();
            if (h == null || h.Count == 0)
            {
                return list;
            }
            List<List<WallCandidate>> list2 = new List<List<WallCandidate>>();
            List<WallCandidate> list3 = new List<WallCandidate> { h[0] };
            for (int i = 1; i < h.Count; i++)
            {
                WallCandidate cm = h[i - 1];
                WallCandidate cm2 = h[i];
                // Consecutive perimeter walls that are nearly perpendicular end a run. Shallower
                // bends stay in the same run.
                if (Math.Abs(cm.Direction.DotProduct(cm2.Direction)) <= CornerDotThreshold)
                {
                    if (list3.Count > 0)
                    {
                        list2.Add(list3);
                    }
                    list3 = new List<WallCandidate> { cm2 };
                }
                else
                {
                    list3.Add(cm2);
                }
            }
            if (list3.Count > 0)
            {
                list2.Add(list3);
            }
            // On a closed loop the walk usually starts mid-side, so the last and first runs belong
            // to one side. They are joined when the walls either side of the seam are parallel. An
            // open perimeter keeps them apart because its ends do not meet.
            if (list2.Count >= 2 && g.PerimeterClosed)
            {
                WallCandidate cm3 = h[h.Count - 1];
                WallCandidate cm4 = h[0];
                if (Math.Abs(cm3.Direction.DotProduct(cm4.Direction)) > ParallelDotThreshold)
                {
                    List<WallCandidate> list4 = new List<WallCandidate>();
                    list4.AddRange(list2[list2.Count - 1]);
                    list4.AddRange(list2[0]);
                    list2[0] = list4;
                    list2.RemoveAt(list2.Count - 1);
                }
            }
            List<List<WallCandidate>> list5 = MergeAdjacentFacadeGroupsWithSameOrientation(list2);
            int num = 0;
            for (int j = 0; j < list5.Count; j++)
            {
                FacadeGroup cn = BuildFacadeGroup(f, g, list5[j], ++num);
                if (cn != null)
                {
                    list.Add(cn);
                }
            }
            return list;
        }

        /// <summary>
        /// This greedily merges runs that share a compass label, point within 11.5 degrees outward,
        /// and lie within 15 m of each other in depth. The reference direction and depth come from
        /// the seed run only and are not recomputed as runs are added. Merging repeats until
        /// nothing joins, so order in the input decides which seed absorbs a run.
        /// </summary>
        private static List<List<WallCandidate>> MergeAdjacentFacadeGroupsWithSameOrientation(List<List<WallCandidate>> f)
        {
            List<List<WallCandidate>> list = new List<List<WallCandidate>>();
            if (f == null || f.Count == 0)
            {
                return list;
            }
            bool[] array = new bool[f.Count];
            for (int i = 0; i < f.Count; i++)
            {
                if (!array[i] && f[i] != null && f[i].Count != 0)
                {
                    List<WallCandidate> list2 = f[i].ToList<WallCandidate>();
                    array[i] = true;
                    string text = DetermineDominantOrientation(list2);
                    XYZ xyz = ComputeOutwardDirectionForGroup(list2);
                    double num = ComputeMaxAlongDot(list2);
                    bool flag = true;
                    while (flag)
                    {
                        flag = false;
                        for (int j = 0; j < f.Count; j++)
                        {
                            if (!array[j] && f[j] != null && f[j].Count != 0)
                            {
                                string text2 = DetermineDominantOrientation(f[j]);
                                if (string.Equals(text, text2, StringComparison.OrdinalIgnoreCase))
                                {
                                    XYZ xyz2 = ComputeOutwardDirectionForGroup(f[j]);
                                    // A merge needs an outward dot of at least 0.98 and a depth
                                    // gap of at most MaximumFacadeDepthGap. For example, two north
                                    // runs at depths 100 ft and 140 ft merge, but runs at 100 ft
                                    // and 160 ft stay apart.
                                    if (!(xyz.DotProduct(xyz2) < ParallelDotThreshold) && !(Math.Abs(ComputeMaxAlongDot(f[j]) - num) > MaximumFacadeDepthGap))
                                    {
                                        list2.AddRange(f[j]);
                                        array[j] = true;
                                        flag = true;
                                    }
                                }
                            }
                        }
                    }
                    list.Add(list2);
                }
            }
            return list;
        }

        /// <summary>
        /// This builds one facade. Walls parallel to the station axis are its face walls and the
        /// rest are returns. Returns are also added from any wall of the body that is
        /// perpendicular, lies within the face's station span, and touches a face wall. It returns
        /// null only when the group's outward direction has no length.
        /// </summary>
        private static FacadeGroup BuildFacadeGroup(Document f, ExteriorComponent g, List<WallCandidate> h, int i)
        {
            if (h == null || h.Count == 0)
            {
                return null;
            }
            string text = DetermineDominantOrientation(h);
            XYZ xyz = ComputeOutwardDirectionForGroup(h);
            if (xyz.GetLength() < 1e-9)
            {
                return null;
            }
            xyz = xyz.Normalize();
            // The station axis is the outward direction turned 90 degrees counter-clockwise, so
            // outward (0,1) gives axis (-1,0). Stations therefore increase leftward when facing
            // out.
            XYZ xyz2 = new XYZ(-xyz.Y, xyz.X, 0.0);
            if (xyz2.GetLength() < 1e-9)
            {
                xyz2 = XYZ.BasisX;
            }
            xyz2 = xyz2.Normalize();
            List<WallCandidate> list = new List<WallCandidate>();
            List<WallCandidate> list2 = new List<WallCandidate>();
            for (int j = 0; j < h.Count; j++)
            {
                WallCandidate cm = h[j];
                if (Math.Abs(cm.Direction.DotProduct(xyz2)) >= ParallelDotThreshold)
                {
                    list.Add(cm);
                }
                else
                {
                    list2.Add(cm);
                }
            }
            // If no wall runs along the axis, which can happen for a group merged from mixed runs,
            // every wall is treated as a face wall and there are no returns.
            if (list.Count == 0)
            {
                for (int k = 0; k < h.Count; k++)
                {
                    list.Add(h[k]);
                }
                list2.Clear();
            }
            double num = double.MaxValue;
            double num2 = double.MinValue;
            double num3 = double.MinValue;
            double num4 = double.MaxValue;
            for (int l = 0; l < list.Count; l++)
            {
                // The station span comes from face wall endpoints only. Depth is measured from
                // face wall midpoints along the outward direction. For midpoints at depths 98.4 ft
                // and 49.2 ft, the recess is 49.2 × 304.8 ≈ 15000 mm, which is not above the
                // threshold, so the split is not triggered.
                XYZ xyz3 = (list[l].Start + list[l].End) * 0.5;
                double num5 = list[l].Start.DotProduct(xyz2);
                double num6 = list[l].End.DotProduct(xyz2);
                num = Math.Min(num, Math.Min(num5, num6));
                num2 = Math.Max(num2, Math.Max(num5, num6));
                double num7 = xyz3.DotProduct(xyz);
                num3 = Math.Max(num3, num7);
                num4 = Math.Min(num4, num7);
            }
            double num8 = (num3 - num4) * 304.8;
            bool flag = num8 > 15000.0;
            FacadeGroup cn = new FacadeGroup
            {
                ComponentId = g.ComponentId,
                FacadeGroupId = i,
                Orientation = text,
                StationAxis = xyz2,
                OutwardDirection = xyz,
                StartStationMm = num * 304.8,
                EndStationMm = num2 * 304.8,
                PlacementAnchor = num3,
                MaximumRecessDepthMm = Math.Max(0.0, num8),
                DeepSplitTriggered = flag,
                RejectedInteriorContinuationIds = g.RejectedBranchIds.ToList<long>()
            };
            FacadeGroup cn2 = cn;
            for (int m = 0; m < list.Count; m++)
            {
                cn2.ParallelWalls.Add(list[m].Wall);
                cn2.ParallelWallIds.Add(list[m].WallId);
                cn2.AllowedExteriorWallIds.Add(list[m].WallId);
                cn2.AllowedOpeningHostWallIds.Add(list[m].WallId);
            }
            if (list2.Count > 0)
            {
                for (int n = 0; n < list2.Count; n++)
                {
                    cn2.ReturnWalls.Add(list2[n].Wall);
                    cn2.ReturnConnectorIds.Add(list2[n].WallId);
                    cn2.AllowedExteriorWallIds.Add(list2[n].WallId);
                }
            }
            for (int num9 = 0; num9 < g.Walls.Count; num9++)
            {
                Wall wall = g.Walls[num9];
                long value = GalroLiaElementIdCompat.GetValue(wall.Id);
                Line line;
                // The extra-return scan covers all walls of the body, not just this run. A wall
                // only qualifies when it is nearly perpendicular to the face, its midpoint station
                // lies within the face span widened by 75 mm at each end, and it touches a face
                // wall.
                if (!cn2.AllowedExteriorWallIds.Contains(value) && TryGetWallCenterlineLine(wall, out line))
                {
                    XYZ xyz4 = line.Direction.Normalize();
                    if (!(Math.Abs(xyz4.DotProduct(xyz)) < ParallelDotThreshold))
                    {
                        double num5 = ((line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5).DotProduct(xyz2);
                        if (!(num5 < num - 0.24606299212598423) && !(num5 > num2 + 0.24606299212598423))
                        {
                            bool flag2 = false;
                            for (int q = 0; q < cn2.ParallelWalls.Count; q++)
                            {
                                if (WallsTouchOrConnect(wall, cn2.ParallelWalls[q]))
                                {
                                    flag2 = true;
                                    break;
                                }
                            }
                            if (flag2)
                            {
                                cn2.ReturnWalls.Add(wall);
                                cn2.ReturnConnectorIds.Add(value);
                                cn2.AllowedExteriorWallIds.Add(value);
                            }
                        }
                    }
                }
            }
            cn2.ParallelWallIds = cn2.ParallelWallIds.Distinct<long>().ToList<long>();
            cn2.ReturnConnectorIds = cn2.ReturnConnectorIds.Distinct<long>().ToList<long>();
            cn2.AllowedExteriorWallIds = cn2.AllowedExteriorWallIds.Distinct<long>().ToList<long>();
            cn2.AllowedOpeningHostWallIds = cn2.AllowedOpeningHostWallIds.Distinct<long>().ToList<long>();
            cn2.ParallelWallIds.Sort();
            cn2.ReturnConnectorIds.Sort();
            cn2.AllowedExteriorWallIds.Sort();
            // Corner ids default to the first and last face walls in run order. They are then
            // overridden by the lowest and highest return ids, because the return list is sorted
            // by id, not by position. A single return replaces only the start corner.
            if (cn2.ParallelWalls.Count > 0)
            {
                cn2.StartCornerWallId = GalroLiaElementIdCompat.GetValue(cn2.ParallelWalls[0].Id);
                cn2.EndCornerWallId = GalroLiaElementIdCompat.GetValue(cn2.ParallelWalls[cn2.ParallelWalls.Count - 1].Id);
            }
            if (cn2.ReturnConnectorIds.Count >= 1)
            {
                cn2.StartCornerWallId = cn2.ReturnConnectorIds[0];
            }
            if (cn2.ReturnConnectorIds.Count >= 2)
            {
                cn2.EndCornerWallId = cn2.ReturnConnectorIds[cn2.ReturnConnectorIds.Count - 1];
            }
            return cn2;
        }

        /// <summary>
        /// This walks the body counter-clockwise from a fixed start wall, at each end picking the
        /// best touching unvisited wall. h receives the ordered walk, i the ids of branches not
        /// taken, and j whether the walk came back to the start. It returns false when fewer than
        /// three walls were walked.
        /// </summary>
        private static bool TryBuildOrderedPerimeter(List<Wall> f, XYZ g, out List<WallCandidate> h, out List<long> i, out bool j)
        {
            h = new List<WallCandidate>();
            i = new List<long>();
            j = false;
            List<WallCandidate> list = new List<WallCandidate>();
            for (int k = 0; k < f.Count; k++)
            {
                WallCandidate cm;
                if (TryMakeWallCandidate(f[k], g, out cm))
                {
                    list.Add(cm);
                }
            }
            if (list.Count < 3)
            {
                return false;
            }
            // The walk starts from the wall whose lower end has the smallest Y, with ties broken
            // by smallest X. This gives the same start for the same plan on every run.
            WallCandidate cm2 = (from x in list
                        orderby Math.Min(x.Start.Y, x.End.Y), Math.Min(x.Start.X, x.End.X)
                        select x).First<WallCandidate>();
            XYZ xyz = cm2.Direction;
            // Flip the start wall so its outward normal lies on the right of its direction. For
            // the lowest wall with outward (0,-1) and direction (1,0), the cross product is 1·(-1)
            // - 0·0 = -1, so it is kept and the walk runs east, which is counter-clockwise round
            // the body.
            if (xyz.X * cm2.Outward.Y - xyz.Y * cm2.Outward.X > 0.0)
            {
                XYZ bzj = cm2.Start;
                cm2.Start = cm2.End;
                cm2.End = bzj;
                cm2.Direction = (cm2.End - cm2.Start).Normalize();
            }
            HashSet<long> hashSet = new HashSet<long>();
            WallCandidate cm3 = cm2;
            XYZ xyz2 = cm2.End;
            h.Add(CloneCandidate(cm3));
            hashSet.Add(cm3.WallId);
            // This caps the walk at three steps per candidate so a tangle of branches cannot loop
            // forever. If the cap is reached without returning to the start, the perimeter is
            // reported as open and is not an error.
            int num = list.Count * 3;
            while (num-- > 0)
            {
                List<WallCandidate> list2 = new List<WallCandidate>();
                for (int k = 0; k < list.Count; k++)
                {
                    WallCandidate cm4 = list[k];
                    // The start wall is allowed back in even though it is visited. This is the
                    // only way the walk can detect that it has closed the loop on the start wall
                    // itself.
                    if ((!hashSet.Contains(cm4.WallId) || cm4.WallId == cm2.WallId) && (DistanceXY(xyz2, cm4.Start) <= 0.24606299212598423 || DistanceXY(xyz2, cm4.End) <= 0.24606299212598423))
                    {
                        WallCandidate cm5 = CloneCandidate(cm4);
                        // Orient each touching candidate so its Start is the point joined to the
                        // current end. Only a wall that meets at its End and not at its Start is
                        // swapped.
                        if (DistanceXY(xyz2, cm4.End) <= 0.24606299212598423 && DistanceXY(xyz2, cm4.Start) > 0.24606299212598423)
                        {
                            XYZ bzj2 = cm5.Start;
                            cm5.Start = cm5.End;
                            cm5.End = bzj2;
                            cm5.Direction = (cm5.End - cm5.Start).Normalize();
                        }
                        else if (DistanceXY(xyz2, cm5.Start) <= 0.24606299212598423)
                        {
                            cm5.Direction = (cm5.End - cm5.Start).Normalize();
                        }
                        // A loop only counts as closed after at least three walls. This stops a
                        // two-wall back-and-forth from being taken as a perimeter.
                        if (hashSet.Contains(cm4.WallId) && cm4.WallId == cm2.WallId)
                        {
                            if (h.Count >= 3)
                            {
                                j = true;
                                return h.Count >= 3;
                            }
                        }
                        else if (!hashSet.Contains(cm4.WallId))
                        {
                            list2.Add(cm5);
                        }
                    }
                }
                if (list2.Count == 0)
                {
                    break;
                }
                WallCandidate cm6 = null;
                double num2 = double.MaxValue;
                for (int k = 0; k < list2.Count; k++)
                {
                    WallCandidate cm7 = list2[k];
                    // Score each candidate and keep the lowest. A left turn or straight step
                    // (cross product at or above -0.01) costs 0 and a right turn costs 2, which
                    // matches the counter-clockwise walk set up at the start. A candidate whose
                    // midpoint lies in the direction of its own outward normal, seen from the body
                    // centre, gets up to 1 taken off. A near U-turn adds 10, so reversing onto a
                    // parallel wall only wins when nothing else touches.
                    double num3 = ((cm3.Direction.X * cm7.Direction.Y - cm3.Direction.Y * cm7.Direction.X >= -0.01) ? 0.0 : 2.0);
                    XYZ xyz3 = (cm7.Start + cm7.End) * 0.5 - g;
                    if (xyz3.GetLength() > 1e-9)
                    {
                        xyz3 = xyz3.Normalize();
                    }
                    double num4 = cm7.Outward.DotProduct(xyz3);
                    double num5 = num3 - num4;
                    if (cm7.Direction.DotProduct(cm3.Direction) < -ParallelDotThreshold)
                    {
                        num5 += 10.0;
                    }
                    if (num5 < num2)
                    {
                        num2 = num5;
                        cm6 = cm7;
                    }
                }
                // Every touching candidate that was not chosen is recorded once as a rejected
                // branch. These ids are later copied into each facade as rejected interior
                // continuations.
                for (int k = 0; k < list2.Count; k++)
                {
                    if (cm6 == null || list2[k].WallId != cm6.WallId)
                    {
                        if (!i.Contains(list2[k].WallId))
                        {
                            i.Add(list2[k].WallId);
                        }
                    }
                }
                if (cm6 == null)
                {
                    break;
                }
                h.Add(cm6);
                hashSet.Add(cm6.WallId);
                cm3 = cm6;
                xyz2 = cm6.End;
                // Closing is also detected by position: the new end has come within 75 mm (0.246
                // ft × 304.8) of the start wall's start point.
                if (DistanceXY(xyz2, cm2.Start) <= 0.24606299212598423 && h.Count >= 3)
                {
                    j = true;
                    break;
                }
            }
            return h.Count >= 3;
        }

        /// <summary>
        /// This builds a flattened candidate for one wall, rejecting non-line and short walls.
        /// Outward is whichever normal points away from the reference point g. If the midpoint sits
        /// exactly on g, the left normal is used.
        /// </summary>
        private static bool TryMakeWallCandidate(Wall f, XYZ g, out WallCandidate h)
        {
            h = null;
            Line line;
            if (!TryGetWallCenterlineLine(f, out line))
            {
                return false;
            }
            if (line.Length < MinimumWallLength)
            {
                return false;
            }
            XYZ endPoint = line.GetEndPoint(0);
            XYZ endPoint2 = line.GetEndPoint(1);
            XYZ xyz = endPoint2 - endPoint;
            xyz = new XYZ(xyz.X, xyz.Y, 0.0);
            if (xyz.GetLength() < 1e-9)
            {
                return false;
            }
            xyz = xyz.Normalize();
            XYZ xyz2 = (endPoint + endPoint2) * 0.5;
            XYZ xyz3 = new XYZ(-xyz.Y, xyz.X, 0.0);
            XYZ xyz4 = new XYZ(xyz.Y, -xyz.X, 0.0);
            XYZ xyz5 = xyz2 - g;
            if (xyz5.GetLength() < 1e-9)
            {
                xyz5 = xyz3;
            }
            else
            {
                xyz5 = xyz5.Normalize();
            }
            // Whichever normal has the larger dot with the centre-to-midpoint vector is outward.
            // On a tie the left normal wins.
            XYZ xyz6 = ((xyz3.DotProduct(xyz5) >= xyz4.DotProduct(xyz5)) ? xyz3 : xyz4);
            xyz6 = xyz6.Normalize();
            string text = DetermineOrientationCategory(xyz6);
            WallCandidate obj = new WallCandidate();
            obj.Wall = f;
            obj.WallId = GalroLiaElementIdCompat.GetValue(f.Id);
            obj.Start = new XYZ(endPoint.X, endPoint.Y, 0.0);
            obj.End = new XYZ(endPoint2.X, endPoint2.Y, 0.0);
            obj.Direction = xyz;
            obj.Outward = xyz6;
            obj.Orientation = text;
            obj.OutwardOffset = xyz2.DotProduct(xyz6);
            h = obj;
            return true;
        }

        /// <summary>
        /// This is a shallow copy. Wall and the XYZ values are shared, but reassigning Start, End
        /// or Direction on the copy leaves the list entry unchanged, which the perimeter walk
        /// relies on when flipping.
        /// </summary>
        private static WallCandidate CloneCandidate(WallCandidate f)
        {
            WallCandidate obj = new WallCandidate();
            obj.Wall = f.Wall;
            obj.WallId = f.WallId;
            obj.Start = f.Start;
            obj.End = f.End;
            obj.Direction = f.Direction;
            obj.Outward = f.Outward;
            obj.Orientation = f.Orientation;
            obj.OutwardOffset = f.OutwardOffset;
            obj.Marked = f.Marked;
            return obj;
        }

        /// <summary>
        /// The label is decided by the larger component, and on a diagonal tie Y wins. So (0.7071,
        /// 0.7071) is North and (-0.7071, -0.7071) is South.
        /// </summary>
        private static string DetermineOrientationCategory(XYZ f)
        {
            if (f == null)
            {
                return "Unknown";
            }
            if (Math.Abs(f.Y) >= Math.Abs(f.X))
            {
                if (!(f.Y >= 0.0))
                {
                    return "South";
                }
                return "North";
            }
            else
            {
                if (!(f.X >= 0.0))
                {
                    return "West";
                }
                return "East";
            }
        }

        /// <summary>
        /// The label with the greatest total wall length wins. On equal totals the first label
        /// reached is kept, because the ordering sort is stable.
        /// </summary>
        private static string DetermineDominantOrientation(List<WallCandidate> f)
        {
            if (f == null || f.Count == 0)
            {
                return "Unknown";
            }
            Dictionary<string, double> dictionary = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < f.Count; i++)
            {
                string text = f[i].Orientation ?? "Unknown";
                double num = DistanceXY(f[i].Start, f[i].End);
                if (!dictionary.ContainsKey(text))
                {
                    dictionary[text] = 0.0;
                }
                Dictionary<string, double> dictionary2 = dictionary;
                string text2 = text;
                dictionary2[text2] += num;
            }
            return (from x in dictionary
                    orderby x.Value descending
                    select x).First<KeyValuePair<string, double>>().Key;
        }

        /// <summary>
        /// This is the length-weighted mean of the outward normals. It falls back to +Y for
        /// zero-length groups and to the first wall's normal when opposite normals cancel out.
        /// </summary>
        private static XYZ ComputeOutwardDirectionForGroup(List<WallCandidate> f)
        {
            XYZ sum = XYZ.Zero;
            double totalLength = 0.0;
            for (int i = 0; i < f.Count; i++)
            {
                double length = DistanceXY(f[i].Start, f[i].End);
                sum += f[i].Outward * length;
                totalLength += length;
            }
            if (totalLength < 1e-9)
            {
                return XYZ.BasisY;
            }
            XYZ average = sum / totalLength;
            if (average.GetLength() < 1e-9)
            {
                return f[0].Outward;
            }
            return average.Normalize();
        }

        /// <summary>
        /// This gives the farthest-out midpoint depth along the group's own outward direction. It
        /// is used to tell a front run from a deeply set-back run on the same side.
        /// </summary>
        private static double ComputeMaxAlongDot(List<WallCandidate> f)
        {
            XYZ xyz = ComputeOutwardDirectionForGroup(f);
            double num = double.MinValue;
            for (int i = 0; i < f.Count; i++)
            {
                double num2 = ((f[i].Start + f[i].End) * 0.5).DotProduct(xyz);
                if (num2 > num)
                {
                    num = num2;
                }
            }
            return num;
        }

        /// <summary>
        /// This only accepts walls visible in the plan view whose type function is Exterior, whose
        /// location is a straight line of at least 150 mm, and whose plan direction is within about
        /// 11.5 degrees of the X or Y axis.
        /// </summary>
        private static List<Wall> GetShellWallsForExportView(Document f, ViewPlan g, ElementId h)
        {
            List<Wall> list = new List<Wall>();
            if (h == null)
            {
                return list;
            }
            foreach (Wall wall in new FilteredElementCollector(f, g.Id).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().OfType<Wall>())
            {
                if (wall != null)
                {
                    WallType wallType = f.GetElement(wall.GetTypeId()) as WallType;
                    if ((wallType != null) && (wallType.Function == WallFunction.Exterior))
                    {
                        LocationCurve locationCurve = wall.Location as LocationCurve;
                        if (locationCurve != null && locationCurve.Curve is Line)
                        {
                            Line line = locationCurve.Curve as Line;
                            if (line != null && line.Length >= MinimumWallLength)
                            {
                                XYZ xyz = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
                                if (!(xyz.GetLength() < 1e-09))
                                {
                                    xyz = xyz.Normalize();
                                    if (!(Math.Abs(xyz.X) < ParallelDotThreshold) || !(Math.Abs(xyz.Y) < ParallelDotThreshold))
                                    {
                                        list.Add(wall);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// This unions bodies whose walls touch, or whose ends come within 600 mm (1.9685 ft ×
        /// 304.8) of each other or of the other's line. A pair is never merged when either box
        /// holds the other, so an inner body stays separate for the interior rejection step.
        /// </summary>
        private static List<List<Wall>> MergeCollinearTouchingGroups(List<List<Wall>> f)
        {
            if (f == null || f.Count <= 1)
            {
                return f ?? new List<List<Wall>>();
            }
            double tolerance = 1.9685039370078738;
            int count = f.Count;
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
                if (!TryGroupBox(f[i], out minX[i], out maxX[i], out minY[i], out maxY[i]))
                {
                    // A body with no usable centreline gets a zero box at the origin. It can then
                    // sit inside another box and be skipped for merging.
                    minX[i] = maxX[i] = minY[i] = maxY[i] = 0.0;
                }
            }
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    if (!BoxesContain(minX[i], maxX[i], minY[i], maxY[i], minX[j], maxX[j], minY[j], maxY[j], 0.9842519685039369)
                        && !BoxesContain(minX[j], maxX[j], minY[j], maxY[j], minX[i], maxX[i], minY[i], maxY[i], 0.9842519685039369)
                        && ShouldMergeGroupWithReference(f[i], f[j], tolerance))
                    {
                        Union(i, j);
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
                dictionary[root].AddRange(f[i]);
            }
            // Sorting by the lowest wall centre X, then Y, keeps body order and component ids
            // stable across runs.
            return dictionary.Values
                .OrderBy(x => x.Min(w => CenterX(w)))
                .ThenBy(x => x.Min(w => CenterY(w)))
                .ToList();
        }

        /// <summary>
        /// This drops a body when its box lies inside another body's box with 150 mm slack and its
        /// area is under half of that box. The output count g says how many were dropped.
        /// </summary>
        private static List<List<Wall>> RejectClearlyInteriorClosedBodies(List<List<Wall>> f, out int g)
        {
            g = 0;
            if (f == null || f.Count <= 1)
            {
                return f ?? new List<List<Wall>>();
            }
            int count = f.Count;
            double[] array = new double[count];
            double[] array2 = new double[count];
            double[] array3 = new double[count];
            double[] array4 = new double[count];
            double[] array5 = new double[count];
            bool[] array6 = new bool[count];
            for (int i = 0; i < count; i++)
            {
                array6[i] = TryGroupBox(f[i], out array[i], out array2[i], out array3[i], out array4[i]);
                if (array6[i])
                {
                    array5[i] = Math.Max(0.0, (array2[i] - array[i]) * (array4[i] - array3[i]));
                }
            }
            double maxArea = 0.0;
            for (int i = 0; i < count; i++)
            {
                if (array6[i] && array5[i] > maxArea)
                {
                    maxArea = array5[i];
                }
            }
            bool[] array7 = new bool[count];
            for (int i = 0; i < count; i++)
            {
                if (array6[i])
                {
                    for (int j = 0; j < count; j++)
                    {
                        if (i != j && array6[j])
                        {
                            bool flag = BoxesContain(array[j], array2[j], array3[j], array4[j], array[i], array2[i], array3[i], array4[i], 0.49212598425196846);
                            // flag2 can only be true when flag is false, so it never blocks a
                            // rejection. The 85% largest-area rule does not protect a contained
                            // body here.
                            bool flag2 = !flag && array5[i] >= maxArea * 0.85;
                            if (flag && !flag2 && array5[i] < array5[j] * 0.5)
                            {
                                array7[i] = true;
                                break;
                            }
                        }
                    }
                }
            }
            List<List<Wall>> list = new List<List<Wall>>();
            for (int i = 0; i < count; i++)
            {
                if (array7[i])
                {
                    g++;
                }
                else
                {
                    list.Add(f[i]);
                }
            }
            return list;
        }

        /// <summary>
        /// This is true when box (j..k, l..m) fits inside box (f..g, h..i) widened by n on every
        /// side and its area is under 98% of the outer box. The area rule stops two near-identical
        /// boxes from each counting as containing the other.
        /// </summary>
        private static bool BoxesContain(double f, double g, double h, double i, double j, double k, double l, double m, double n)
        {
            return j >= f - n && k <= g + n && l >= h - n && m <= i + n
                && (k - j) * (m - l) < (g - f) * (i - h) * 0.98;
        }

        /// <summary>
        /// This uses the same tests as WallsTouchOrConnect with the wider tolerance h. The direct
        /// touch call at 75 mm comes first and then the same pairs are checked again at h.
        /// </summary>
        private static bool ShouldMergeGroupWithReference(List<Wall> f, List<Wall> g, double h)
        {
            if (f == null || g == null)
            {
                return false;
            }
            for (int i = 0; i < f.Count; i++)
            {
                for (int j = 0; j < g.Count; j++)
                {
                    if (WallsTouchOrConnect(f[i], g[j]))
                    {
                        return true;
                    }
                    Line line;
                    Line line2;
                    if (TryGetWallCenterlineLine(f[i], out line) && TryGetWallCenterlineLine(g[j], out line2))
                    {
                        XYZ[] array = new XYZ[] { line.GetEndPoint(0), line.GetEndPoint(1) };
                        XYZ[] array2 = new XYZ[] { line2.GetEndPoint(0), line2.GetEndPoint(1) };
                        for (int k = 0; k < 2; k++)
                        {
                            for (int l = 0; l < 2; l++)
                            {
                                if (DistanceXY(array[k], array2[l]) <= h)
                                {
                                    return true;
                                }
                            }
                            // Each endpoint of one wall is checked against the whole segment of
                            // the other, so T-junctions count as connected, not only end-to-end
                            // joins.
                            if (DistanceXY(array[k], line2) <= h)
                            {
                                return true;
                            }
                            if (DistanceXY(array2[k], line) <= h)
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
        /// This groups walls into bodies by transitive touch through union-find with path
        /// compression. It is O(n²) in wall count.
        /// </summary>
        private static List<List<Wall>> GroupWallsByCenterline(List<Wall> f)
        {
            List<List<Wall>> list = new List<List<Wall>>();
            if (f == null || f.Count == 0)
            {
                return list;
            }
            int count = f.Count;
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
                    if (WallsTouchOrConnect(f[k], f[l]))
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
                dictionary[root].Add(f[i]);
            }
            return dictionary.Values
                .OrderBy(x => x.Min(w => CenterX(w)))
                .ThenBy(x => x.Min(w => CenterY(w)))
                .ToList();
        }

        /// <summary>
        /// Two walls connect when any pair of ends is within 75 mm, or when any end lies within 75
        /// mm of the other segment. Walls without a straight centreline never connect.
        /// </summary>
        private static bool WallsTouchOrConnect(Wall f, Wall g)
        {
            Line line;
            Line line2;
            if (!TryGetWallCenterlineLine(f, out line) || !TryGetWallCenterlineLine(g, out line2))
            {
                return false;
            }
            XYZ[] array = { line.GetEndPoint(0), line.GetEndPoint(1) };
            XYZ[] array2 = { line2.GetEndPoint(0), line2.GetEndPoint(1) };
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    if (DistanceXY(array[i], array2[j]) <= EndpointTolerance)
                    {
                        return true;
                    }
                }
            }
            for (int k = 0; k < 2; k++)
            {
                if (DistanceXY(array[k], line2) <= EndpointTolerance)
                {
                    return true;
                }
                if (DistanceXY(array2[k], line) <= EndpointTolerance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Centrelines are flattened to Z = 0, so walls at different base heights still meet in
        /// plan. Line.CreateBound throws for ends that coincide after flattening. The callers' 150
        /// mm length filters keep most such walls out, but not vertical ones reached through the
        /// body wall list.
        /// </summary>
        private static bool TryGetWallCenterlineLine(Wall f, out Line g)
        {
            g = null;
            LocationCurve locationCurve = f != null ? f.Location as LocationCurve : null;
            if (locationCurve == null || locationCurve.Curve == null)
            {
                return false;
            }
            Line line = locationCurve.Curve as Line;
            if (line == null)
            {
                return false;
            }
            XYZ endPoint = line.GetEndPoint(0);
            XYZ endPoint2 = line.GetEndPoint(1);
            g = Line.CreateBound(new XYZ(endPoint.X, endPoint.Y, 0.0), new XYZ(endPoint2.X, endPoint2.Y, 0.0));
            return g != null;
        }

        private static double DistanceXY(XYZ f, XYZ g)
        {
            double dx = f.X - g.X;
            double dy = f.Y - g.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// This gives the distance from a point to the closest point on a segment in plan. The
        /// projection is clamped to the ends, and a degenerate segment falls back to point
        /// distance.
        /// </summary>
        private static double DistanceXY(XYZ f, Line g)
        {
            XYZ start = g.GetEndPoint(0);
            XYZ end = g.GetEndPoint(1);
            XYZ segment = new XYZ(end.X - start.X, end.Y - start.Y, 0.0);
            double lengthSquared = segment.X * segment.X + segment.Y * segment.Y;
            if (lengthSquared < 1e-18)
            {
                return DistanceXY(f, start);
            }
            double t = ((f.X - start.X) * segment.X + (f.Y - start.Y) * segment.Y) / lengthSquared;
            if (t < 0.0)
            {
                t = 0.0;
            }
            if (t > 1.0)
            {
                t = 1.0;
            }
            XYZ closest = new XYZ(start.X + t * segment.X, start.Y + t * segment.Y, 0.0);
            return DistanceXY(f, closest);
        }

        /// <summary>
        /// A wall without a straight centreline sorts as if its centre were at 0.
        /// </summary>
        private static double CenterX(Wall f)
        {
            Line line;
            if (!TryGetWallCenterlineLine(f, out line))
            {
                return 0.0;
            }
            return (line.GetEndPoint(0).X + line.GetEndPoint(1).X) * 0.5;
        }

        private static double CenterY(Wall f)
        {
            Line line;
            if (!TryGetWallCenterlineLine(f, out line))
            {
                return 0.0;
            }
            return (line.GetEndPoint(0).Y + line.GetEndPoint(1).Y) * 0.5;
        }

        /// <summary>
        /// This is the plan bounding box of the centrelines in a group. It returns false with all
        /// zeros when no wall has a straight centreline.
        /// </summary>
        private static bool TryGroupBox(List<Wall> f, out double g, out double h, out double i, out double j)
        {
            g = (h = (i = (j = 0.0)));
            bool flag = false;
            for (int k = 0; k < f.Count; k++)
            {
                Line line;
                if (TryGetWallCenterlineLine(f[k], out line))
                {
                    XYZ endPoint = line.GetEndPoint(0);
                    XYZ endPoint2 = line.GetEndPoint(1);
                    double num2 = Math.Min(endPoint.X, endPoint2.X);
                    double num3 = Math.Max(endPoint.X, endPoint2.X);
                    double num4 = Math.Min(endPoint.Y, endPoint2.Y);
                    double num5 = Math.Max(endPoint.Y, endPoint2.Y);
                    if (!flag)
                    {
                        g = num2;
                        h = num3;
                        i = num4;
                        j = num5;
                        flag = true;
                    }
                    else
                    {
                        if (num2 < g)
                        {
                            g = num2;
                        }
                        if (num3 > h)
                        {
                            h = num3;
                        }
                        if (num4 < i)
                        {
                            i = num4;
                        }
                        if (num5 > j)
                        {
                            j = num5;
                        }
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// This appends a plain key=value report of the topology. Coordinates are in feet and
        /// stations and depths are in millimetres. Nothing is written when either argument is null.
        /// </summary>
        public static void AppendTopologyAudit(StringBuilder f, TopologyResult g)
        {
            if (f == null || g == null)
            {
                return;
            }
            f.AppendLine();
            f.AppendLine("FACADE DIME TOPOLOGY");
            f.AppendLine("--------------------");
            f.AppendLine("ExteriorComponentCount=" + g.Components.Count.ToString());
            f.AppendLine("ExteriorShellWallCount=" + g.ShellWallCount.ToString());
            f.AppendLine("ClosedInternalLoopsRejected=" + g.RejectedInternalLoopCount.ToString());
            f.AppendLine("ClosedInternalLoopsPromotedToExterior=" + g.PromotedInternalLoopCount.ToString());
            f.AppendLine("GlobalV2SideDiscoveryUsed=no");
            // This prints the literal 15000, not DeepSplitThresholdMm, so the report only matches
            // the constant while both hold the same value.
            f.AppendLine("DeepFacadeSplitThresholdMm=" + 15000.0.ToString("0.###"));
            for (int i = 0; i < g.Components.Count; i++)
            {
                ExteriorComponent co = g.Components[i];
                f.AppendLine();
                f.AppendLine("ComponentId=" + co.ComponentId.ToString());
                f.AppendLine("BoundingEnvelope=" + co.MinX.ToString("0.###") + "," + co.MinY.ToString("0.###") + " -> " + co.MaxX.ToString("0.###") + "," + co.MaxY.ToString("0.###"));
                f.AppendLine("ExteriorWallIds=" + string.Join(",", (from x in co.Walls
                                                                     where x != null
                                                                     select GalroLiaElementIdCompat.GetValue(x.Id).ToString()).ToArray<string>()));
                f.AppendLine("ExteriorPerimeterWallIds=" + string.Join(",", (from x in co.PerimeterWallIds
                                                                              select x.ToString()).ToArray<string>()));
                f.AppendLine("InteriorBranchesRejected=" + string.Join(",", (from x in co.RejectedBranchIds
                                                                              select x.ToString()).ToArray<string>()));
                f.AppendLine("PerimeterClosed=" + (co.PerimeterClosed ? "yes" : "no"));
                f.AppendLine("FacadeGroupCount=" + co.FacadeGroups.Count.ToString());
                for (int j = 0; j < co.FacadeGroups.Count; j++)
                {
                    FacadeGroup cn = co.FacadeGroups[j];
                    f.AppendLine();
                    f.AppendLine("FacadeGroupId=" + cn.FacadeGroupId.ToString());
                    f.AppendLine("Orientation=" + cn.Orientation);
                    f.AppendLine("OutwardDirection=" + ((cn.OutwardDirection != null) ? (cn.OutwardDirection.X.ToString("F3") + "," + cn.OutwardDirection.Y.ToString("F3")) : ""));
                    f.AppendLine("AllowedExteriorWallIds=" + string.Join(",", (from x in cn.AllowedExteriorWallIds
                                                                                select x.ToString()).ToArray<string>()));
                    f.AppendLine("AllowedOpeningHostWallIds=" + string.Join(",", (from x in cn.AllowedOpeningHostWallIds
                                                                                   select x.ToString()).ToArray<string>()));
                    f.AppendLine("ParallelExteriorWallIds=" + string.Join(",", (from x in cn.ParallelWallIds
                                                                                 select x.ToString()).ToArray<string>()));
                    f.AppendLine("ReturnConnectorIds=" + string.Join(",", (from x in cn.ReturnConnectorIds
                                                                            select x.ToString()).ToArray<string>()));
                    f.AppendLine("RejectedInteriorContinuationIds=" + string.Join(",", (from x in cn.RejectedInteriorContinuationIds
                                                                                         select x.ToString()).ToArray<string>()));
                    f.AppendLine("StartCornerWallId=" + cn.StartCornerWallId.ToString());
                    f.AppendLine("EndCornerWallId=" + cn.EndCornerWallId.ToString());
                    f.AppendLine("StartStationMm=" + cn.StartStationMm.ToString("0.###"));
                    f.AppendLine("EndStationMm=" + cn.EndStationMm.ToString("0.###"));
                    f.AppendLine("MaximumRecessDepthMm=" + cn.MaximumRecessDepthMm.ToString("0.###"));
                    f.AppendLine("DeepSplitTriggered=" + (cn.DeepSplitTriggered ? "yes" : "no"));
                }
            }
        }

        /// <summary>
        /// This is a plan-flattened wall used by the perimeter walk. Start and End may be swapped
        /// during the walk. Outward is a unit normal facing away from the body centre, and
        /// OutwardOffset is the midpoint depth along it in feet.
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
        /// This is one facade of a body. Stations and depth are in millimetres and PlacementAnchor
        /// is in feet. Id lists are de-duplicated. AllowedOpeningHostWallIds holds face walls only,
        /// while AllowedExteriorWallIds also holds returns.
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
        /// This is one building body. The box comes from wall centrelines in feet, and
        /// PerimeterWallIds is sorted and de-duplicated.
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

        /// <summary>
        /// An empty FailureReason means at least one component was built.
        /// </summary>
        public sealed class TopologyResult
        {
            public int ShellWallCount;

            public int RejectedInternalLoopCount;

            public int PromotedInternalLoopCount;

            public List<ExteriorComponent> Components = new List<ExteriorComponent>();

            public string FailureReason = "";
        }
    }
}
