/*
 * Finds the door, window and curtain-wall openings along a dimension station line in a plan view,
 * decides which can be seen, and gives each visible one a pair of references to dimension to.
 * CollectAllOpeningCandidatesV5 builds the candidate list, and ApplyVisibilityV5 then sets
 * IsVisible. ResolveReferencesForVisibleCandidatesV5 acts only on visible candidates and tries
 * exact geometry references first, falling back to temporary markers.
 * EnsureMarkerReferencesInTransactionV5 then draws detail-line markers for the fallback candidates
 * and appends their ids to the caller's markerIds list. That order matters: each step reads flags
 * set by the one before, and marker creation edits the document, so it needs an open Revit
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        /// <summary>
        /// Each wall in the plan view is kept only if its plan direction is close to parallel with
        /// stationAxis (|dot| at least ParallelDotMin), its station span overlaps [collectStart,
        /// collectEnd] and WallOverlapsPlanLevelV5 accepts it. A curtain-kind wall becomes one
        /// candidate covering its whole location line. Any other kept wall adds its hosted doors
        /// and windows. The result is unordered and follows the collector's order.
        /// </summary>
        private static List<OpeningCandidateV5> CollectAllOpeningCandidatesV5(Document doc, ViewPlan plan, XYZ stationAxis, XYZ outwardDirection, double collectStart, double collectEnd)
        {
            var list = new List<OpeningCandidateV5>();
            // Keyed by the long value of the insert's id, so an insert listed by several walls
            // yields one candidate.
            var seenHostFindInsertsIds = new HashSet<long>();
            // Keyed by the long value of the wall id, so a curtain wall is added at most once.
            var seenCurtainWallIds = new HashSet<long>();

            // The collector is scoped to the view, so it returns every wall visible in the plan,
            // basic and curtain alike.
            var curtainWalls = new FilteredElementCollector(doc, plan.Id).OfClass(typeof(Wall)).Cast<Wall>();
            foreach (Wall cw in curtainWalls)
            {
                if (cw == null)
                {
                    continue;
                }

                Line l;
                XYZ dirC;
                // Walls with no straight location line or no plan direction cannot be given a
                // station span, so they are skipped.
                if (!TryGetWallLocationLineV5(cw, out l) || !TryGetWallPlanDirectionV5(cw, out dirC)) continue;
                // The absolute value lets a wall drawn in reverse (dot near -1) count as parallel,
                // just like one drawn forward.
                if (Math.Abs(dirC.DotProduct(stationAxis)) < ParallelDotMin) continue;

                // A station is the dot product of a point with stationAxis; the endpoints may come
                // in either order, so min and max are taken below.
                double cs = FlattenV5(l.GetEndPoint(0)).DotProduct(stationAxis);
                double ce = FlattenV5(l.GetEndPoint(1)).DotProduct(stationAxis);
                double curtainStart = Math.Min(cs, ce);
                double curtainEnd = Math.Max(cs, ce);
                // The tolerance passed is 0.0, so the wall's span must overlap the collect range
                // itself, with no margin added.
                if (!IntervalsOverlapV5(curtainStart, curtainEnd, collectStart, collectEnd, 0.0)) continue;
                if (!WallOverlapsPlanLevelV5(cw, plan)) continue;
                bool isSimpleCurtainWall = false;
                try
                {
                    // If reading the wall type throws, the wall is treated as non-curtain and goes
                    // on to the insert search instead.
                    isSimpleCurtainWall = cw.WallType != null && cw.WallType.Kind == WallKind.Curtain;
                }
                catch
                {
                    isSimpleCurtainWall = false;
                }
                if (isSimpleCurtainWall)
                {
                    // HashSet.Add returns false for an id already seen, so a repeat adds nothing
                    // but still reaches the continue below.
                    if (seenCurtainWallIds.Add(GalroLiaElementIdCompat.GetValue(cw.Id)))
                    {
                        // A curtain wall is measured as a whole along its location line.
                        XYZ curtainStartPt = FlattenV5(l.GetEndPoint(0));
                        XYZ curtainEndPt = FlattenV5(l.GetEndPoint(1));
                        // The endpoints are reordered so StartPoint holds the lower station and
                        // matches StartStation. For example, endpoints at stations 12 and 3 give
                        // StartPoint at 3 and EndPoint at 12.
                        if (curtainStartPt.DotProduct(stationAxis) > curtainEndPt.DotProduct(stationAxis))
                        {
                            XYZ swap = curtainStartPt;
                            curtainStartPt = curtainEndPt;
                            curtainEndPt = swap;
                        }

                        // The Curtain* fields copy the primary span so later steps can restore it
                        // after reference resolution changes StartStation, EndStation and the
                        // points.
                        list.Add(new OpeningCandidateV5
                        {
                            OpeningId = cw.Id,
                            HostWallId = cw.Id,
                            CategoryName = "CurtainWall",
                            StartStation = curtainStart,
                            EndStation = curtainEnd,
                            StartPoint = curtainStartPt,
                            EndPoint = curtainEndPt,
                            CurtainStartStation = curtainStart,
                            CurtainEndStation = curtainEnd,
                            CurtainStartPoint = curtainStartPt,
                            CurtainEndPoint = curtainEndPt,
                            HasCurtainStations = true,
                            DiscoverySource = "curtain-wall-location-curve"
                        });
                    }
                    // Curtain-kind walls are never searched for inserts.
                    continue;
                }

                IList<ElementId> inserts = null;
                try
                {
                    // The arguments ask for rectangular openings, shadows, embedded walls and
                    // shared embedded inserts. Anything that is not a FamilyInstance is dropped
                    // just below.
                    inserts = cw.FindInserts(true, true, true, true);
                }
                catch
                {
                    // A wall whose insert search throws adds no candidates.
                    inserts = null;
                }

                if (inserts == null)
                {
                    continue;
                }

                foreach (ElementId id in inserts)
                {
                    if (id == null)
                    {
                        continue;
                    }

                    FamilyInstance fi = doc.GetElement(id) as FamilyInstance;
                    if (fi == null)
                    {
                        continue;
                    }

                    // Only inserts actually hosted by this wall are taken, each once, however many
                    // walls list it.
                    if (fi.Host == null || fi.Host.Id != cw.Id ||
                        !seenHostFindInsertsIds.Add(GalroLiaElementIdCompat.GetValue(id)))
                    {
                        continue;
                    }

                    Category cat = fi.Category;
                    if (cat == null)
                    {
                        continue;
                    }

                    string type = null;
                    long catId = GalroLiaElementIdCompat.GetValue(cat.Id);
                    // The category id is compared by its long value against the built-in enum, so
                    // only doors and windows go on; every other hosted family is skipped.
                    if (catId == (long)BuiltInCategory.OST_Doors)
                    {
                        type = "Door";
                    }
                    else if (catId == (long)BuiltInCategory.OST_Windows)
                    {
                        type = "Window";
                    }
                    else
                    {
                        continue;
                    }

                    XYZ fiCenter;
                    double fiWidth;
                    // The insert is skipped when no center point or usable width can be found for
                    // it.
                    if (!TryGetInsertApproximateGeometryV5(doc, plan, fi, cw, stationAxis, out fiCenter, out fiWidth)) continue;
                    // The width must be strictly greater than MinOpeningWidthFt; a width exactly
                    // at the limit is rejected.
                    if (fiWidth <= MinOpeningWidthFt)
                    {
                        continue;
                    }

                    // The opening is modelled as its center plus or minus half the width along
                    // stationAxis. With a unit axis, a center at station 20 and a width of 3 give
                    // 18.5 to 21.5.
                    XYZ halfAlong = stationAxis * (fiWidth * 0.5);
                    XYZ pA = fiCenter - halfAlong;
                    XYZ pB = fiCenter + halfAlong;
                    double sA = pA.DotProduct(stationAxis);
                    double sB = pB.DotProduct(stationAxis);
                    // Min and max keep start below end whatever the direction of stationAxis.
                    double candidateStart = Math.Min(sA, sB);
                    double candidateEnd = Math.Max(sA, sB);
                    // Only openings whose own span overlaps the collect range are kept, even when
                    // their host wall overlaps it.
                    if (!IntervalsOverlapV5(candidateStart, candidateEnd, collectStart, collectEnd, 0.0)) continue;

                    list.Add(new OpeningCandidateV5
                    {
                        OpeningId = fi.Id,
                        HostWallId = cw.Id,
                        CategoryName = type,
                        StartStation = candidateStart,
                        EndStation = candidateEnd,
                        StartPoint = candidateStart == sA ? pA : pB,
                        EndPoint = candidateStart == sA ? pB : pA,
                        DiscoverySource = "host-wall-find-inserts"
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// The center comes from the LocationPoint when there is one. Otherwise it is the middle of
        /// the view bounding box, or of the model bounding box if the view has none. The width
        /// comes from GetFamilyWidthV5, falling back to the view bounding box's extent along
        /// stationAxis. Returns true only with a center and a width above MinOpeningWidthFt.
        /// </summary>
        private static bool TryGetInsertApproximateGeometryV5(Document doc, ViewPlan plan, FamilyInstance fi, Wall host, XYZ stationAxis, out XYZ center, out double width)
        {
            center = null;
            width = 0.0;

            LocationPoint lp = fi.Location as LocationPoint;
            if (lp != null && lp.Point != null)
            {
                center = FlattenV5(lp.Point);
            }
            else
            {
                BoundingBoxXYZ box = null;
                try
                {
                    // This is the bounding box as seen in the plan view; if it is missing or
                    // throws, the model-wide box from a null view is tried next.
                    box = fi.get_BoundingBox(plan);
                }
                catch
                {
                    box = null;
                }

                if (box == null || box.Min == null || box.Max == null)
                {
                    try
                    {
                        box = fi.get_BoundingBox((View)null);
                    }
                    catch
                    {
                        box = null;
                    }
                }

                if (box == null || box.Min == null || box.Max == null)
                {
                    return false;
                }

                // The midpoint of the box diagonal is taken, then passed through FlattenV5.
                center = FlattenV5((box.Min + box.Max) * 0.5);
            }

            // The family width is preferred; the plan bounding box extent along the station axis is the fallback.
            width = GetFamilyWidthV5(fi);
            // Only a width at or below the minimum triggers the fallback, and the fallback uses
            // the plan view's box alone, never the model box.
            if (width <= MinOpeningWidthFt)
            {
                BoundingBoxXYZ box = null;
                try
                {
                    box = fi.get_BoundingBox(plan);
                }
                catch
                {
                    box = null;
                }

                if (box != null && box.Min != null && box.Max != null)
                {
                    // Both box corners are projected onto stationAxis; for example, stations 10.2
                    // and 13.4 give a width of 3.2.
                    double aA = FlattenV5(box.Min).DotProduct(stationAxis);
                    double aB = FlattenV5(box.Max).DotProduct(stationAxis);
                    double aMin = Math.Min(aA, aB);
                    double aMax = Math.Max(aA, aB);
                    width = aMax - aMin;
                }
            }

            // If the fallback found no box, width can still be at or below the minimum here, and
            // the method returns false.
            return center != null && width > MinOpeningWidthFt;
        }

        /// <summary>
        /// The first positive value wins, in this order: the instance's door width, window width
        /// and a parameter named "Width", then the same three on the family type. Returns 0 when
        /// none is positive or there is no type. For example, a window whose only positive width is
        /// a type WINDOW_WIDTH of 4.0 returns 4.0. Values are in Revit internal units (feet).
        /// </summary>
        private static double GetFamilyWidthV5(FamilyInstance fi)
        {
            if (fi == null)
            {
                return 0.0;
            }

            double value = ReadWidthParameterV5(fi.get_Parameter(BuiltInParameter.DOOR_WIDTH));
            if (value > 0.0)
            {
                return value;
            }

            value = ReadWidthParameterV5(fi.get_Parameter(BuiltInParameter.WINDOW_WIDTH));
            if (value > 0.0)
            {
                return value;
            }

            value = ReadWidthParameterV5(fi.LookupParameter("Width"));
            if (value > 0.0)
            {
                return value;
            }

            FamilySymbol type = fi.Symbol;
            if (type == null)
            {
                return 0.0;
            }

            value = ReadWidthParameterV5(type.get_Parameter(BuiltInParameter.DOOR_WIDTH));
            if (value > 0.0)
            {
                return value;
            }

            value = ReadWidthParameterV5(type.get_Parameter(BuiltInParameter.WINDOW_WIDTH));
            if (value > 0.0)
            {
                return value;
            }

            value = ReadWidthParameterV5(type.LookupParameter("Width"));
            return value;
        }

        /// <summary>
        /// A null parameter, non-double storage, a non-positive value or an exception all give 0,
        /// and callers read 0 as "no width found".
        /// </summary>
        private static double ReadWidthParameterV5(Parameter p)
        {
            if (p == null || p.StorageType != StorageType.Double)
            {
                return 0.0;
            }

            try
            {
                double value = p.AsDouble();
                return value > 0.0 ? value : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Each candidate's span is sampled at five fractions, and each sample is tested with
        /// IsSampleBlockedV5. The candidate is visible only if no sample is blocked. The clear and
        /// blocked counts and a reason text are stored on the candidate for diagnostics.
        /// </summary>
        private static void ApplyVisibilityV5(Document doc, ViewPlan plan, List<OpeningCandidateV5> candidates, XYZ stationAxis, XYZ outwardDirection)
        {
            // The list of walls in the view is built once and reused for every sample of every
            // candidate.
            List<Wall> allWalls = new FilteredElementCollector(doc, plan.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(w => w != null)
                .ToList();
            // The samples stay inside the span, and the exact ends at 0 and 1 are never tested. A
            // span of 18.5 to 21.5 is sampled at 18.8, 19.4, 20.0, 20.6 and 21.2.
            double[] sampleFractions = new double[] { 0.10, 0.30, 0.50, 0.70, 0.90 };

            foreach (OpeningCandidateV5 candidate in candidates)
            {
                if (candidate == null)
                {
                    continue;
                }

                Wall host = doc.GetElement(candidate.HostWallId) as Wall;
                // hostDepth is the host midline's position along outwardDirection; it stays 0.0
                // when the host is missing or has no location line.
                double hostDepth = 0.0;
                if (host != null)
                {
                    Line hl;
                    if (TryGetWallLocationLineV5(host, out hl)) hostDepth = FlattenV5((hl.GetEndPoint(0) + hl.GetEndPoint(1)) * 0.5).DotProduct(outwardDirection);
                }
                int clearSamples = 0;
                int blockedSamples = 0;
                for (int s = 0; s < sampleFractions.Length; s++)
                {
                    double r = sampleFractions[s];
                    double sampleStation = candidate.StartStation + r * (candidate.EndStation - candidate.StartStation);
                    // The sample point is moved from the flattened StartPoint along stationAxis.
                    // With a unit axis its station equals sampleStation.
                    XYZ samplePt = FlattenV5(candidate.StartPoint) + stationAxis * (sampleStation - candidate.StartStation);
                    if (IsSampleBlockedV5(doc, allWalls, candidate, host, samplePt, sampleStation, hostDepth, stationAxis, outwardDirection))
                    {
                        blockedSamples++;
                    }
                    else
                    {
                        clearSamples++;
                    }
                }
                candidate.ClearSampleCount = clearSamples;
                candidate.BlockedSampleCount = blockedSamples;
                // With five samples and none blocked, all five are clear; the three branches cover
                // all clear, all blocked and a mix.
                if (blockedSamples == 0 && clearSamples > 0)
                {
                    candidate.IsVisible = true;
                    // A reason text is written even for visible candidates, so each candidate
                    // carries a readable result.
                    candidate.RejectionReason = "FullyVisible (" + clearSamples.ToString() + "/" + sampleFractions.Length.ToString() + " samples clear)";
                }
                else if (clearSamples == 0)
                {
                    candidate.IsVisible = false;
                    candidate.RejectionReason = "FullyHidden (" + blockedSamples.ToString() + "/" + sampleFractions.Length.ToString() + " samples blocked)";
                }
                else
                {
                    // If any sample is blocked, the opening is not measured.
                    candidate.IsVisible = false;
                    // For example, 3 clear and 2 blocked ends up here.
                    candidate.RejectionReason = "PartiallyOccluded (" + clearSamples.ToString() + " clear / " + blockedSamples.ToString() + " blocked); rejected by 410-partial-opening-occlusion-rule";
                }
            }
        }

        /// <summary>
        /// Returns true at the first wall that meets all of these: it is neither the host nor the
        /// curtain candidate itself, it is parallel to stationAxis, its station span covers
        /// sampleStation, and its midline lies further along outwardDirection than the host by more
        /// than both 0.0001 and SameDepthTolFt. Returns false when no wall qualifies.
        /// </summary>
        private static bool IsSampleBlockedV5(Document doc, List<Wall> allWalls, OpeningCandidateV5 candidate, Wall host, XYZ samplePt, double sampleStation, double hostDepth, XYZ stationAxis, XYZ outwardDirection)
        {
            foreach (Wall w in allWalls)
            {
                if (w == null)
                {
                    continue;
                }

                // The host is skipped, since it lies at hostDepth and is not counted as blocking
                // its own opening.
                if (host != null && w.Id == host.Id)
                {
                    continue;
                }

                // For a curtain candidate the opening id is the wall itself, so the wall is
                // excluded here as well.
                if (candidate.CategoryName == "CurtainWall" && w.Id == candidate.OpeningId)
                {
                    continue;
                }

                Line l;
                XYZ dir;
                if (!TryGetWallLocationLineV5(w, out l) || !TryGetWallPlanDirectionV5(w, out dir)) continue;
                // Walls crossing the station line are never counted as blocking, only parallel
                // ones.
                if (Math.Abs(dir.DotProduct(stationAxis)) < ParallelDotMin) continue;

                double ws = FlattenV5(l.GetEndPoint(0)).DotProduct(stationAxis);
                double ee = FlattenV5(l.GetEndPoint(1)).DotProduct(stationAxis);
                double minS = Math.Min(ws, ee);
                double maxS = Math.Max(ws, ee);

                // The span check includes its ends, with a tolerance of 1e-6 ft.
                if (sampleStation < minS - 1e-6 || sampleStation > maxS + 1e-6)
                {
                    continue;
                }

                double otherDepth = FlattenV5((l.GetEndPoint(0) + l.GetEndPoint(1)) * 0.5).DotProduct(outwardDirection);
                // Walls at or behind the host's depth, or within SameDepthTolFt of it, are
                // ignored. For example, a host at depth 5.0 is blocked by a wall at 8.0 whenever
                // SameDepthTolFt is under 3.0.
                if (otherDepth <= hostDepth + 0.0001 || Math.Abs(otherDepth - hostDepth) <= SameDepthTolFt)
                {
                    continue;
                }

                XYZ foot = FlattenV5(l.GetEndPoint(0)) + stationAxis * (sampleStation - FlattenV5(l.GetEndPoint(0)).DotProduct(stationAxis));
                XYZ tangent = new XYZ(-stationAxis.Y, stationAxis.X, 0.0);
                double lateral = Math.Abs((samplePt - foot).DotProduct(tangent));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only visible candidates are resolved. Curtain walls try their own end faces, then
        /// boundary mullions, and otherwise fall back to location-curve markers with a log entry.
        /// Doors and windows try the host wall's cut jamb faces, then family references, and
        /// otherwise fall back to temporary markers. The &amp;&amp; short-circuit means each later
        /// attempt runs only if the earlier one returned false.
        /// </summary>
        private static void ResolveReferencesForVisibleCandidatesV5(Document doc, ViewPlan plan, List<OpeningCandidateV5> candidates, XYZ stationAxis, XYZ outwardDirection, List<ElementId> markerIds)
        {
            foreach (OpeningCandidateV5 candidate in candidates)
            {
                if (candidate == null || !candidate.IsVisible)
                {
                    continue;
                }

                if (candidate.CategoryName == "CurtainWall")
                {
                    // The curtain stations are secured before any attempt, so the fallback below
                    // can rely on them.
                    EnsureCurtainAuthoritativeStationsV5(candidate);
                    DiagnoseCurtainAdjacentBasicWallFacesV5(doc, plan, candidate, stationAxis, outwardDirection);

                    if (!TryResolveCurtainOwnEndFacesV5(doc, plan, candidate, stationAxis)
                        && !TryResolveCurtainBoundaryMullionsV5(doc, plan, candidate, stationAxis))
                    {
                        PrepareCurtainLocationCurveMarkerFallbackV5(candidate);
                        LogCurtainReferenceAttemptV5(candidate);
                    }
                    continue;
                }

                Wall host = doc.GetElement(candidate.HostWallId) as Wall;
                FamilyInstance fi = doc.GetElement(candidate.OpeningId) as FamilyInstance;

                if (host == null || fi == null)
                {
                    // A candidate without its host or family instance gets no fallback; it keeps
                    // this reason and is not marked resolved.
                    candidate.FailureReason = "missing host or family instance";
                    continue;
                }

                if (!TryResolveHostWallCutJambFacesV5(doc, plan, candidate, fi, host, stationAxis)
                    && !TryResolveFamilyReferencesV5(doc, candidate, fi, stationAxis))
                {
                    PrepareMarkerFallbackV5(candidate, "temporary-marker-fallback");
                }
            }
        }

        /// <summary>
        /// The candidate is marked resolved and set to use markers at its current StartPoint and
        /// EndPoint. No references are made here; EnsureMarkerReferencesInTransactionV5 creates
        /// them later. IsSupportMarker is true only for the three method strings listed, compared
        /// by ordinal match.
        /// </summary>
        private static void PrepareMarkerFallbackV5(OpeningCandidateV5 c, string method)
        {
            c.UsedMarkerFallback = true;
            c.IsSupportMarker = string.Equals(method, "curtain-wall-location-curve-marker-fallback", StringComparison.Ordinal)
                || string.Equals(method, "curtain-wall-marker-fallback", StringComparison.Ordinal)
                || string.Equals(method, "temporary-marker-fallback", StringComparison.Ordinal);
            c.MarkerStartPoint = c.StartPoint;
            c.MarkerEndPoint = c.EndPoint;
            c.StartStation = c.StartStation;
            c.EndStation = c.EndStation;
            c.StartPoint = c.StartPoint;
            c.EndPoint = c.EndPoint;
            c.ReferenceMethod = method;
            c.ReferenceMethod = method;
            c.FailureReason = null;
            c.IsResolved = true;
            c.ResolutionWarning = null;
        }

        /// <summary>
        /// The candidate's stations and points are reset to the curtain location-curve span and its
        /// references cleared, so the marker step will create new ones. The constraint stations are
        /// set to the same span.
        /// </summary>
        private static void PrepareCurtainLocationCurveMarkerFallbackV5(OpeningCandidateV5 c)
        {
            // The marker coordinates come from the location-curve endpoints.
            EnsureCurtainAuthoritativeStationsV5(c);

            c.UsedMarkerFallback = true;
            c.IsSupportMarker = true;
            c.MarkerStartPoint = c.CurtainStartPoint;
            c.MarkerEndPoint = c.CurtainEndPoint;
            c.StartStation = c.CurtainStartStation;
            c.EndStation = c.CurtainEndStation;
            c.StartPoint = c.CurtainStartPoint;
            c.EndPoint = c.CurtainEndPoint;
            c.StartStation = c.CurtainStartStation;
            c.EndStation = c.CurtainEndStation;
            c.StartPoint = c.CurtainStartPoint;
            c.EndPoint = c.CurtainEndPoint;
            // With null references and HasReferences false, the skip check in
            // EnsureMarkerReferencesInTransactionV5 does not pass, so markers are created for this
            // candidate.
            c.StartReference = null;
            c.EndReference = null;
            c.HasReferences = false;
            c.ReferenceMethod = "curtain-wall-location-curve-marker-fallback";
            c.ReferenceMethod = "curtain-wall-location-curve-marker-fallback";
            c.IsResolved = true;
            c.ResolutionWarning = null;
            c.FailureReason = null;
            c.ConstraintStartStation = c.CurtainStartStation;
            c.ConstraintEndStation = c.CurtainEndStation;
            c.HasConstraintStations = true;
        }

        /// <summary>
        /// Each visible marker-fallback candidate without both references gets a pair of
        /// detail-curve markers. Their references are stored on the candidate, and their ids are
        /// appended to markerIds for the caller. This calls NewDetailCurve, so it must run inside
        /// an open transaction.
        /// </summary>
        private static void EnsureMarkerReferencesInTransactionV5(Document doc, ViewPlan plan, List<OpeningCandidateV5> candidates, XYZ stationAxis, XYZ outwardDirection, List<ElementId> markerIds)
        {
            foreach (OpeningCandidateV5 candidate in candidates)
            {
                if (candidate == null || !candidate.IsVisible || !candidate.UsedMarkerFallback)
                {
                    continue;
                }

                // A candidate that already holds both references is skipped, so calling this again
                // does not add duplicate markers.
                if (candidate.HasReferences && candidate.StartReference != null && candidate.EndReference != null)
                {
                    continue;
                }

                // Markers run perpendicular to the station axis.
                XYZ markerPerp = null;
                if (stationAxis != null)
                {
                    // stationAxis is rotated 90 degrees in plan, so an axis of (1,0,0) gives
                    // (0,1,0). A zero-length or null axis falls back to outwardDirection.
                    markerPerp = new XYZ(-stationAxis.Y, stationAxis.X, 0.0);
                    if (markerPerp.GetLength() > 1e-9)
                    {
                        markerPerp = markerPerp.Normalize();
                    }
                    else
                    {
                        markerPerp = null;
                    }
                }
                if (markerPerp == null)
                {
                    markerPerp = outwardDirection;
                }
                Reference startRef = null;
                Reference endRef = null;
                ElementId startId;
                ElementId endId;
                if (!TryCreateMarkerPairV5(doc, plan, candidate.MarkerStartPoint, candidate.MarkerEndPoint, markerPerp, out startRef, out endRef, out startId, out endId))
                {
                    // When creation fails, the candidate keeps UsedMarkerFallback and IsResolved
                    // but has no references, and the reason records why.
                    candidate.HasReferences = false;
                    candidate.FailureReason = "temporary marker creation failed";
                    continue;
                }

                candidate.StartReference = startRef;
                candidate.EndReference = endRef;
                // Curtain candidates are snapped back to the location-curve span so the dimension
                // matches the markers drawn at that span.
                if (candidate.CategoryName == "CurtainWall" && candidate.HasCurtainStations)
                {
                    candidate.StartStation = candidate.CurtainStartStation;
                    candidate.EndStation = candidate.CurtainEndStation;
                    candidate.StartPoint = candidate.CurtainStartPoint;
                    candidate.EndPoint = candidate.CurtainEndPoint;
                }
                else
                {
                    candidate.StartStation = candidate.StartStation;
                    candidate.EndStation = candidate.EndStation;
                    candidate.StartPoint = candidate.StartPoint;
                    candidate.EndPoint = candidate.EndPoint;
                }
                candidate.HasReferences = true;
                // Only valid ids are recorded in markerIds.
                if (startId != null && startId != ElementId.InvalidElementId)
                {
                    markerIds.Add(startId);
                }
                if (endId != null && endId != ElementId.InvalidElementId)
                {
                    markerIds.Add(endId);
                }
            }
        }

        /// <summary>
        /// The direction parameter receives the marker direction chosen by the caller. Both markers
        /// must exist and expose a geometry curve reference, or the method returns false with
        /// invalid ids and null references.
        /// </summary>
        private static bool TryCreateMarkerPairV5(Document doc, ViewPlan plan, XYZ startPt, XYZ endPt, XYZ outwardDirection, out Reference startRef, out Reference endRef, out ElementId startId, out ElementId endId)
        {
            startRef = null;
            endRef = null;
            startId = ElementId.InvalidElementId;
            endId = ElementId.InvalidElementId;

            if (startPt == null || endPt == null || outwardDirection == null)
            {
                return false;
            }

            DetailCurve markerStart = CreateMarkerCurveV5(doc, plan, startPt, outwardDirection);
            DetailCurve markerEnd = CreateMarkerCurveV5(doc, plan, endPt, outwardDirection);
            if (markerStart == null || markerEnd == null
                || markerStart.GeometryCurve == null || markerEnd.GeometryCurve == null
                || markerStart.GeometryCurve.Reference == null
                || markerEnd.GeometryCurve.Reference == null)
            {
                return false;
            }

            startRef = markerStart.GeometryCurve.Reference;
            endRef = markerEnd.GeometryCurve.Reference;
            startId = markerStart.Id;
            endId = markerEnd.Id;
            return true;
        }

        /// <summary>
        /// A detail line of length 2 * MarkerHalfLengthFt is drawn in the plan, centred on the
        /// flattened point and running along the given direction. Then an invisible line style is
        /// tried on it. An exception during creation returns null.
        /// </summary>
        private static DetailCurve CreateMarkerCurveV5(Document doc, ViewPlan plan, XYZ at, XYZ outwardDirection)
        {
            XYZ mid = FlattenV5(at);
            XYZ p1 = mid + outwardDirection * MarkerHalfLengthFt;
            XYZ p2 = mid - outwardDirection * MarkerHalfLengthFt;
            Line markerLine = Line.CreateBound(p1, p2);
            try
            {
                DetailCurve detailCurve = doc.Create.NewDetailCurve(plan, markerLine) as DetailCurve;
                if (detailCurve != null)
                {
                    FullStackHelperMarkerGraphics.TryApplyInvisibleLineStyle(doc, detailCurve);
                }
                return detailCurve;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks for planar faces of the host wall's solids that face along the station line, lie
        /// near the candidate's start or end, and overlap the opening's height. It then picks the
        /// closest face cluster at each end, measures each face's vertical boundary edge station,
        /// and checks the pair with ValidateDoorWindowPairV5. On success the references are stored
        /// as an exact pair.
        /// </summary>
        private static bool TryResolveHostWallCutJambFacesV5(Document doc, ViewPlan plan, OpeningCandidateV5 candidate, FamilyInstance fi, Wall host, XYZ stationAxis)
        {
            XYZ inHostDir;
            if (!TryGetWallPlanDirectionV5(host, out inHostDir))
            {
                return false;
            }

            if (inHostDir.DotProduct(stationAxis) < 0.0)
            {
                inHostDir = -inHostDir;
            }

            double hostStartS;
            double hostEndS;
            Line hostL;
            // The host's station span is used below to reject the wall's own end faces, which also
            // face along the station line.
            if (TryGetWallLocationLineV5(host, out hostL))
            {
                double h1 = FlattenV5(hostL.GetEndPoint(0)).DotProduct(stationAxis);
                double h2 = FlattenV5(hostL.GetEndPoint(1)).DotProduct(stationAxis);
                hostStartS = Math.Min(h1, h2);
                hostEndS = Math.Max(h1, h2);
            }
            else
            {
                hostStartS = candidate.StartStation;
                hostEndS = candidate.EndStation;
            }

            double openingZMin;
            double openingZMax;
            // The opening's vertical range is later compared with each face's height, so faces
            // above or below the opening are dropped.
            GetElementZRangeV5(fi, plan, out openingZMin, out openingZMax);

            Options options = CreateReferenceGeometryOptions();
            GeometryElement geom = null;
            try
            {
                geom = host.get_Geometry(options);
            }
            catch
            {
                geom = null;
            }

            if (geom == null)
            {
                return false;
            }

            List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
            // Solids are gathered with their accumulated transforms; the set of longs is passed to
            // the recursion.
            CollectSolidsRecursiveV5(geom, Transform.Identity, solids, new HashSet<long>());

            XYZ crossTangent = null;

            try
            {
                // The host orientation, flattened to plan, is used to reject faces that point
                // across the wall, such as its two main sides.
                XYZ ho = host.Orientation;
                XYZ houtg = new XYZ(ho.X, ho.Y, 0.0);
                if (houtg.GetLength() > 1e-9)
                {
                    crossTangent = houtg.Normalize();
                }
                else
                {
                    crossTangent = null;
                }
            }
            catch
            {
                crossTangent = null;
            }

            double stepS = candidate.StartStation;
            double stepE = candidate.EndStation;
            var jambFaces = new List<FaceCandidateV5>();
            for (int si = 0; si < solids.Count; si++)
            {
                Solid solid = solids[si].Item1;
                // A missing transform is treated as identity.
                Transform t = (solids[si].Item2 != null) ? solids[si].Item2 : Transform.Identity;
                if (solid.Faces == null)
                {
                    continue;
                }

                foreach (object faceObj in solid.Faces)
                {
                    PlanarFace pf = faceObj as PlanarFace;
                    if (pf == null)
                    {
                        continue;
                    }

                    Reference faceRef = null;
                    try
                    {
                        faceRef = pf.Reference;
                    }
                    catch
                    {
                        faceRef = null;
                    }

                    if (faceRef == null)
                    {
                        continue;
                    }

                    XYZ faceNorm = pf.FaceNormal;
                    try
                    {
                        // If the transform fails, the untransformed normal is used.
                        faceNorm = t.OfVector(faceNorm);
                    }
                    catch
                    {
                    }

                    // Faces whose normal has a Z part above 0.30 are treated as tops, bottoms or
                    // slopes and skipped.
                    if (Math.Abs(faceNorm.Z) > 0.30)
                    {
                        continue;
                    }

                    XYZ faceOutg = new XYZ(faceNorm.X, faceNorm.Y, 0.0);
                    if (faceOutg.GetLength() < 1e-9)
                    {
                        continue;
                    }

                    faceOutg = faceOutg.Normalize();

                    // Jamb faces have their normal along the station line.
                    if (Math.Abs(faceOutg.DotProduct(stationAxis)) < WallEndFaceNormalDotMin)
                    {
                        continue;
                    }

                    // Faces facing along the wall orientation are not jambs.
                    if (crossTangent != null && Math.Abs(faceOutg.DotProduct(crossTangent)) > WallEndFaceNormalDotMin)
                    {
                        continue;
                    }

                    double faceS;
                    XYZ faceAnchor;
                    double lateralOffset;
                    // The face station comes from the vertical boundary edge nearest the
                    // candidate's middle station. If no such edge is found, the station of the
                    // face origin is used instead.
                    if (!TryGetVerticalBoundaryEdgeStationV5(pf, t, stationAxis, 0.5 * (candidate.StartStation + candidate.EndStation), out faceS, out faceAnchor, out lateralOffset))
                    {
                        XYZ cenFallback = pf.Origin;
                        try
                        {
                            cenFallback = t.OfPoint(cenFallback);
                        }
                        catch
                        {
                        }

                        faceS = FlattenV5(cenFallback).DotProduct(stationAxis);
                    }
                    // Wall end faces are not jambs.
                    if (Math.Abs(faceS - hostStartS) <= JambSearchTolFt || Math.Abs(faceS - hostEndS) <= JambSearchTolFt)
                    {
                        continue;
                    }

                    // Only faces near one of the candidate's ends are kept.
                    if (Math.Abs(faceS - stepS) > JambSearchTolFt && Math.Abs(faceS - stepE) > JambSearchTolFt)
                    {
                        continue;
                    }

                    double zLow;
                    double zHigh;
                    double faceArea;
                    // Gives the face's height range and area after applying the transform.
                    GetPlanarFaceZRangeAndAreaV5(pf, t, out zLow, out zHigh, out faceArea);

                    // Faces are kept down to a 0.1 ft gap. For example, a face from 7.5 to 10
                    // against an opening from 0 to 7.4 has an overlap of about -0.1 and is kept.
                    double overlap = Math.Min(zHigh, openingZMax) - Math.Max(zLow, openingZMin);
                    if (overlap < -0.1)
                    {
                        continue;
                    }

                    // The area is in square feet; tiny sliver faces under 0.05 are dropped.
                    if (faceArea < 0.05) { continue; }

                    jambFaces.Add(new FaceCandidateV5
                    {
                        Face = pf,
                        Transform = t,
                        Reference = faceRef,
                        Station = faceS,
                        Area = faceArea,
                        VerticalOverlap = Math.Max(0.0, overlap)
                    });
                }
            }

            // A start face and an end face are both needed, so fewer than two faces fails at once.
            if (jambFaces.Count < 2)
            {
                return false;
            }

            // Each end takes the closest cluster of jamb faces to its own expected station.
            FaceCandidateV5 startFace = SelectNearestJambClusterV5(jambFaces, stepS);
            FaceCandidateV5 endFace = SelectNearestJambClusterV5(jambFaces, stepE);
            if (startFace == null || endFace == null)
            {
                return false;
            }

            double startS;
            XYZ startAnchor;
            double startLateral;
            // The edge station is measured again for the chosen face, this time nearest that end's
            // expected station, and its anchor point is kept.
            if (!TryGetVerticalBoundaryEdgeStationV5(startFace.Face, startFace.Transform, stationAxis, stepS, out startS, out startAnchor, out startLateral))
            {
                return false;
            }

            double endS;
            XYZ endAnchor;
            double endLateral;
            if (!TryGetVerticalBoundaryEdgeStationV5(endFace.Face, endFace.Transform, stationAxis, stepE, out endS, out endAnchor, out endLateral))
            {
                return false;
            }

            // The expected width passed is the candidate's own span, stepE - stepS.
            if (!ValidateDoorWindowPairV5(doc, startFace.Reference, endFace.Reference, startS, endS, stepS, stepE, stepE - stepS))
            {
                return false;
            }

            // The anchors are flattened before storing, and the method string records which path
            // resolved the candidate.
            AssignExactPairV5(candidate, startFace.Reference, endFace.Reference, startS, endS, FlattenV5(startAnchor), FlattenV5(endAnchor), "host-wall-cut-jamb-faces");
            return true;
        }
    }
}
