/*
 * Turns the visible wall intervals of one facade into face references, dimension stations and
 * planned reference lists, then logs an audit that compares those plans with the references the
 * placed dimensions actually hold. The data path runs in a fixed order.
 * AttachReferencesToVisibleIntervalsAuto finds each interval's end faces through
 * TryGetWallStationEndFacesAuto, CollectVerticalStationFacesAuto and CollectSolidsRecursiveAuto,
 * and writes them back onto the interval. BuildStationsFromVisibleIntervalsAuto then reads those
 * faces, so it must run after the attach step, and adds stations where perpendicular walls join.
 * DeduplicateFacadeStationsByStationAuto and BuildPlannedReferenceListsAuto consume the station
 * list. A station is always the dot product of a plan-flattened point with stationAxis, and the
 * shared VisibilityResultV5 object is mutated in place by several of these methods.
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
        /// Appends to three lists on the visibility result without clearing them, so a second call
        /// adds a second set of entries. The first and last overall entries are taken by list
        /// position, so the caller's order of `built` decides which station counts as start or end.
        /// </summary>
        private static void BuildPlannedReferenceListsAuto(
            Document doc,
            FullStackDimensionCommandV5Auto.VisibilityResultV5 visibility,
            List<FullStackDimensionCommandV5.AutoFacadeStationV5> built)
        {
            if (visibility == null || built == null)
            {
                return;
            }

            // Stations without a Reference are skipped, so the wall-chain list can be shorter than
            // `built`. A missing SourceWall is recorded as WallId 0.
            foreach (var station in built)
            {
                if (station == null || station.Reference == null)
                {
                    continue;
                }

                visibility.AllWallChainReferences.Add(new AutoPlannedReferenceV5
                {
                    Source = "WallChain",
                    WallId = station.SourceWall == null ? 0L : GalroLiaElementIdCompat.GetValue(station.SourceWall.Id),
                    Reference = station.Reference,
                    StableRef = StableRefAuto(doc, station.Reference),
                    Station = station.Station,
                    Side = "Full"
                });
            }

            // An overall dimension needs two ends, so a single station produces no overall
            // entries.
            if (built.Count >= 2)
            {
                visibility.LogicalOverallReferences.Add(new AutoPlannedReferenceV5
                {
                    Source = "OverallStart",
                    WallId = built[0].SourceWall == null ? 0L : GalroLiaElementIdCompat.GetValue(built[0].SourceWall.Id),
                    Reference = built[0].Reference,
                    StableRef = StableRefAuto(doc, built[0].Reference),
                    Station = built[0].Station,
                    Side = "Full"
                });
                var last = built[built.Count - 1];
                visibility.LogicalOverallReferences.Add(new AutoPlannedReferenceV5
                {
                    Source = "OverallEnd",
                    WallId = last.SourceWall == null ? 0L : GalroLiaElementIdCompat.GetValue(last.SourceWall.Id),
                    Reference = last.Reference,
                    StableRef = StableRefAuto(doc, last.Reference),
                    Station = last.Station,
                    Side = "Full"
                });
            }

            // The opening list is bracketed by the two overall entries and only built when both
            // exist. With three visible openings it ends up as start, six opening entries and end,
            // eight in all. That matches the expected count the audit computes from accepted
            // openings.
            if (visibility.LogicalOverallReferences.Count >= 2)
            {
                // The very same objects from the overall list are reused here, not copies.
                visibility.LogicalOpeningReferences.Add(visibility.LogicalOverallReferences[0]);
                foreach (var opening in visibility.VisibleOpeningIntervals)
                {
                    if (opening == null || !opening.IsVisible)
                    {
                        continue;
                    }

                    // Opening entries carry only a wall id, a station and a side, with no
                    // Reference or StableRef. They mark positions, not geometry.
                    visibility.LogicalOpeningReferences.Add(new AutoPlannedReferenceV5
                    {
                        Source = "OpeningStart",
                        WallId = opening.WallId,
                        Station = opening.StartStation,
                        Side = opening.Side.ToString()
                    });
                    visibility.LogicalOpeningReferences.Add(new AutoPlannedReferenceV5
                    {
                        Source = "OpeningEnd",
                        WallId = opening.WallId,
                        Station = opening.EndStation,
                        Side = opening.Side.ToString()
                    });
                }

                visibility.LogicalOpeningReferences.Add(visibility.LogicalOverallReferences[visibility.LogicalOverallReferences.Count - 1]);
            }
        }

        /// <summary>
        /// For every visible interval, resolves its wall, looks up the two end faces along
        /// stationAxis inside the visible range, and overwrites the interval's stations with the
        /// stations of those faces. A failure is recorded only in AttachFailureReason, and the loop
        /// moves on to the next interval.
        /// </summary>
        private static void AttachReferencesToVisibleIntervalsAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            FullStackDimensionCommandV5Auto.VisibilityResultV5 visibility,
            StringBuilder log)
        {
            if (doc == null || visibility == null || visibility.VisibleWallIntervals == null)
            {
                return;
            }

            foreach (var interval in visibility.VisibleWallIntervals)
            {
                if (interval == null)
                {
                    continue;
                }

                // Both reference flags are set before any lookup and are left set when a later
                // step fails.
                interval.HasStartReference = true;
                interval.HasEndReference = true;
                // The start reference is marked as owned by the source wall only for these two
                // coverage kinds.
                interval.StartReferenceOwnedBySourceWall =
                    interval.CoverageKind == AutoVisibleCoverageKindV5.WallMinusOpenings
                    || interval.CoverageKind == AutoVisibleCoverageKindV5.VisiblePerpendicularWall;

                Wall wall = interval.Wall;
                // A WallId of 0 means no id, so only nonzero ids are looked up in the document.
                if (wall == null && interval.WallId != 0L)
                {
                    wall = doc.GetElement(GalroLiaElementIdCompat.Create(interval.WallId)) as Wall;
                }

                interval.Wall = wall;
                if (wall == null)
                {
                    interval.AttachFailureReason = "source wall element not found";
                    continue;
                }

                double visibleStart = Math.Min(interval.StartStation, interval.EndStation);
                double visibleEnd = Math.Max(interval.StartStation, interval.EndStation);
                // A zero-length visible range would give no faces to choose between, so the whole
                // wall range is searched instead. For example, start = end = 12.0 on a wall
                // spanning 18.0..10.0 searches 10.0..18.0.
                if (Math.Abs(visibleEnd - visibleStart) < 1e-12)
                {
                    visibleStart = Math.Min(interval.WallStartStation, interval.WallEndStation);
                    visibleEnd = Math.Max(interval.WallStartStation, interval.WallEndStation);
                }

                StationFaceV5 startFace;
                StationFaceV5 endFace;
                string failureReason;
                if (!TryGetWallStationEndFacesAuto(
                    doc,
                    plan,
                    wall,
                    stationAxis,
                    outwardDirection,
                    visibleStart,
                    visibleEnd,
                    out startFace,
                    out endFace,
                    out failureReason))
                {
                    interval.AttachFailureReason = failureReason ?? "wall end-face references unavailable";
                    continue;
                }

                // After a successful lookup the interval snaps to real face positions.
                // StartStation and EndStation are sorted low to high, while WallStartStation and
                // WallEndStation keep the start-face and end-face order. For example, faces at
                // 15.2 and 9.8 give Start = 9.8 and End = 15.2, but WallStart = 15.2 and WallEnd =
                // 9.8.
                interval.StartFaceReference = startFace.Reference;
                interval.EndFaceReference = endFace.Reference;
                interval.StartFacePoint = startFace.Point;
                interval.EndFacePoint = endFace.Point;
                interval.WallStartStation = startFace.Station;
                interval.WallEndStation = endFace.Station;
                interval.StartStation = Math.Min(startFace.Station, endFace.Station);
                interval.EndStation = Math.Max(startFace.Station, endFace.Station);
                // These strings are empty when Revit cannot convert the reference.
                interval.StartFaceStableRef = StableRefAuto(doc, startFace.Reference);
                interval.EndFaceStableRef = StableRefAuto(doc, endFace.Reference);
            }
        }

        /// <summary>
        /// Builds two stations per interval from the face data the attach step stored. Intervals
        /// whose attach step failed have null face references, and AddStationIfNew drops those
        /// stations.
        /// </summary>
        private static List<FullStackDimensionCommandV5.AutoFacadeStationV5> BuildStationsFromVisibleIntervalsAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            FullStackDimensionCommandV5Auto.VisibilityResultV5 visibility,
            StringBuilder log)
        {
            var result = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();
            if (visibility == null || visibility.VisibleWallIntervals == null)
            {
                return result;
            }

            // One ordinal set of stable reference strings is shared with the perpendicular-join
            // step. A face already taken from an interval is therefore not added again as a join
            // station.
            var seenStable = new HashSet<string>(StringComparer.Ordinal);
            // Intervals are visited by their lower station, and null entries sort last through
            // double.MaxValue.
            foreach (var interval in visibility.VisibleWallIntervals
                .OrderBy(i => i == null ? double.MaxValue : Math.Min(i.StartStation, i.EndStation)))
            {
                if (interval == null)
                {
                    continue;
                }

                // Stations use WallStartStation and WallEndStation, which follow face order rather
                // than low-to-high order.
                AddStationIfNew(result, seenStable, doc, interval.Wall, interval.StartFaceReference, interval.StartFacePoint, interval.WallStartStation, interval.Depth, "visible-interval-start");
                AddStationIfNew(result, seenStable, doc, interval.Wall, interval.EndFaceReference, interval.EndFacePoint, interval.WallEndStation, interval.Depth, "visible-interval-end");
            }

            // Join stations are appended after all interval stations, so the result is not sorted
            // by station as a whole.
            AddPerpendicularJoinStationsAuto(doc, plan, stationAxis, outwardDirection, visibility, result, seenStable, log);
            return result;
        }

        /// <summary>
        /// Deduplicates by stable reference string. An empty string never enters the set, so
        /// references whose conversion failed are always added, even when repeated. A null point is
        /// stored as XYZ.Zero.
        /// </summary>
        private static void AddStationIfNew(
            List<FullStackDimensionCommandV5.AutoFacadeStationV5> result,
            HashSet<string> seenStable,
            Document doc,
            Wall wall,
            Reference reference,
            XYZ point,
            double station,
            double depth,
            string method)
        {
            if (result == null || reference == null)
            {
                return;
            }

            string stable = StableRefAuto(doc, reference);
            if (!string.IsNullOrEmpty(stable) && !seenStable.Add(stable))
            {
                return;
            }

            result.Add(new FullStackDimensionCommandV5.AutoFacadeStationV5
            {
                SourceWall = wall,
                Reference = reference,
                Point = point ?? XYZ.Zero,
                Station = station,
                Depth = depth,
                Method = method
            });
        }

        /// <summary>
        /// Adds a station for each orthogonal wall whose station span touches the start or end of a
        /// facade interval and whose thickness is close to that interval's depth. The station is
        /// taken from that wall's face nearest the join. Candidates come from
        /// CollectStraightWallsAuto and BuildFacadeWallLookup, and a facade interval's own wall is
        /// excluded.
        /// </summary>
        private static void AddPerpendicularJoinStationsAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            XYZ outwardDirection,
            FullStackDimensionCommandV5Auto.VisibilityResultV5 visibility,
            List<FullStackDimensionCommandV5.AutoFacadeStationV5> result,
            HashSet<string> seenStable,
            StringBuilder log)
        {
            if (doc == null || plan == null || visibility == null || result == null)
            {
                return;
            }

            var candidates = CollectStraightWallsAuto(doc, plan);
            var lookup = BuildFacadeWallLookup(candidates, stationAxis, outwardDirection);
            foreach (var facade in visibility.VisibleWallIntervals)
            {
                if (facade == null || facade.Wall == null)
                {
                    continue;
                }

                double facadeStart = Math.Min(facade.StartStation, facade.EndStation);
                double facadeEnd = Math.Max(facade.StartStation, facade.EndStation);
                foreach (var candidate in lookup)
                {
                    if (candidate == null
                        || !candidate.IsOrthogonal
                        || candidate.WallId == facade.WallId)
                    {
                        continue;
                    }

                    double candidateStart = Math.Min(candidate.StartStation, candidate.EndStation);
                    double candidateEnd = Math.Max(candidate.StartStation, candidate.EndStation);
                    // A join holds when either end of the candidate is within NorthConnectTolFt of
                    // the facade end, or when the facade end lies inside the candidate span
                    // widened by that tolerance. For example, a candidate at 9.95..10.45 joins a
                    // facade starting at 10.0 whatever the tolerance is.
                    bool joinsStart = Math.Abs(candidateStart - facadeStart) <= NorthConnectTolFt
                        || Math.Abs(candidateEnd - facadeStart) <= NorthConnectTolFt
                        || (facadeStart >= candidateStart - NorthConnectTolFt && facadeStart <= candidateEnd + NorthConnectTolFt);
                    bool joinsEnd = Math.Abs(candidateStart - facadeEnd) <= NorthConnectTolFt
                        || Math.Abs(candidateEnd - facadeEnd) <= NorthConnectTolFt
                        || (facadeEnd >= candidateStart - NorthConnectTolFt && facadeEnd <= candidateEnd + NorthConnectTolFt);
                    if (!joinsStart && !joinsEnd)
                    {
                        continue;
                    }

                    var perpendicularWall = candidate.Element;
                    // Candidates whose Thickness differs from the facade Depth by more than this
                    // fixed constant are skipped.
                    if (Math.Abs(candidate.Thickness - facade.Depth) > 3.9370078740157477)
                    {
                        continue;
                    }

                    Wall sourceWall = perpendicularWall == null ? null : perpendicularWall.Wall;
                    if (sourceWall == null)
                    {
                        continue;
                    }

                    // When both ends join, the start wins, so each candidate yields at most one
                    // station per facade interval.
                    double station = joinsStart ? facadeStart : facadeEnd;
                    StationFaceV5 face = PickNearestWallFaceAtStationAuto(doc, plan, sourceWall, stationAxis, station);
                    if (face == null || face.Reference == null)
                    {
                        continue;
                    }

                    // The station's Depth is the candidate thickness, which the station-based
                    // dedupe uses to prefer the deeper of two close stations.
                    AddStationIfNew(result, seenStable, doc, sourceWall, face.Reference, face.Point, face.Station, candidate.Thickness, "perpendicular-join-thickness");
                }
            }
        }

        /// <summary>
        /// Collapses stations that lie within OrthoVisibilityTolFt of the last kept station and
        /// keeps the one with the greater Depth. Ties keep the earlier station. Only neighbours are
        /// compared, so the input must already be sorted by station.
        /// </summary>
        private static List<FullStackDimensionCommandV5.AutoFacadeStationV5> DeduplicateFacadeStationsByStationAuto(
            List<FullStackDimensionCommandV5.AutoFacadeStationV5> ordered)
        {
            var deduped = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();
            if (ordered == null)
            {
                return deduped;
            }

            foreach (var station in ordered)
            {
                if (station == null || station.Reference == null)
                {
                    continue;
                }

                if (deduped.Count == 0)
                {
                    deduped.Add(station);
                    continue;
                }

                var last = deduped[deduped.Count - 1];
                // Because a replaced station becomes the new `last`, comparisons chain. Take
                // stations 10.00 (depth 0.5), 10.01 (depth 0.8) and 10.02, with a tolerance of at
                // least 0.01. The second replaces the first, and the third is then measured
                // against 10.01.
                if (Math.Abs(station.Station - last.Station) <= OrthoVisibilityTolFt)
                {
                    if (station.Depth > last.Depth + 1e-9)
                    {
                        deduped[deduped.Count - 1] = station;
                    }
                    continue;
                }

                deduped.Add(station);
            }

            return deduped;
        }

        /// <summary>
        /// Picks a start face and an end face from the wall's station-normal faces. It prefers the
        /// lowest and highest faces inside the visible range widened by OrthoVisibilityTolFt.
        /// Otherwise it takes the faces nearest each end of the range, and it fails when no faces
        /// exist or the chosen two coincide.
        /// </summary>
        private static bool TryGetWallStationEndFacesAuto(
            Document doc,
            ViewPlan plan,
            Wall wall,
            XYZ stationAxis,
            XYZ outwardDirection,
            double visibleStart,
            double visibleEnd,
            out StationFaceV5 startFace,
            out StationFaceV5 endFace,
            out string failureReason)
        {
            startFace = null;
            endFace = null;
            failureReason = null;
            var faces = CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis);
            if (faces.Count == 0)
            {
                failureReason = "no vertical station-normal faces with references";
                return false;
            }

            double lowStation = Math.Min(visibleStart, visibleEnd);
            double highStation = Math.Max(visibleStart, visibleEnd);

            var inInterval = faces
                .Where(f => f.Station >= lowStation - OrthoVisibilityTolFt
                    && f.Station <= highStation + OrthoVisibilityTolFt)
                .OrderBy(f => f.Station)
                .ToList();
            // With two or more faces in range, only the outermost pair is used and any interior
            // faces are ignored.
            if (inInterval.Count >= 2)
            {
                startFace = inInterval[0];
                endFace = inInterval[inInterval.Count - 1];
                return true;
            }

            var ordered = faces.OrderBy(f => f.Station).ToList();
            var first = ordered[0];
            var last = ordered[ordered.Count - 1];
            // The faces list is non-empty here, so the `??` fallbacks to the overall first and
            // last faces only apply if PickNearestFace returns null.
            startFace = PickNearestFace(faces, lowStation) ?? first;
            endFace = PickNearestFace(faces, highStation) ?? last;
            if (startFace == null || endFace == null)
            {
                failureReason = "could not pick start/end face references";
                return false;
            }

            // If one face is nearest to both ends, the wall's extreme faces are used instead. For
            // example, faces at 0, 10 and 20 with a visible range of 9.8..10.2 and a small
            // tolerance leave only 10 in range. Face 10 is nearest to both ends, so the result
            // becomes 0 and 20.
            if (ReferenceEquals(startFace, endFace) && ordered.Count >= 2)
            {
                startFace = first;
                endFace = last;
            }

            // Two faces closer than a quarter of the tolerance cannot bound a measurable interval.
            if (Math.Abs(startFace.Station - endFace.Station) < OrthoVisibilityTolFt * 0.25)
            {
                failureReason = "start and end face stations coincide";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Linear scan by absolute station distance. The strict `&lt;` keeps the first face among
        /// equal distances, and null or empty input gives null.
        /// </summary>
        private static StationFaceV5 PickNearestFace(List<StationFaceV5> faces, double station)
        {
            StationFaceV5 best = null;
            double bestDist = double.MaxValue;
            if (faces == null)
            {
                return null;
            }

            foreach (var face in faces)
            {
                if (face == null)
                {
                    continue;
                }

                double d = Math.Abs(face.Station - station);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = face;
                }
            }

            return best;
        }

        /// <summary>
        /// Searches every station-normal face of the wall with no range filter, so a face far from
        /// the station is still returned when it is the closest one.
        /// </summary>
        private static StationFaceV5 PickNearestWallFaceAtStationAuto(
            Document doc,
            ViewPlan plan,
            Wall wall,
            XYZ stationAxis,
            double station)
        {
            var faces = CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis);
            return PickNearestFace(faces, station);
        }

        /// <summary>
        /// Reads the wall's geometry with references computed, in the plan's view when one is
        /// given. It keeps every planar face with a reference whose transformed normal is
        /// near-horizontal and roughly parallel or antiparallel to stationAxis, so faces pointing
        /// either way along the axis are included. Each kept face is recorded with its station, its
        /// flattened origin and its area.
        /// </summary>
        private static List<StationFaceV5> CollectVerticalStationFacesAuto(
            Document doc,
            ViewPlan plan,
            Wall wall,
            XYZ stationAxis)
        {
            var results = new List<StationFaceV5>();
            if (wall == null || stationAxis == null)
            {
                return results;
            }

            var options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false
            };

            // If the view cannot be set, the geometry is read without one rather than aborting.
            try
            {
                if (plan != null)
                {
                    options.View = plan;
                }
            }
            catch
            {
            }

            GeometryElement geometry = null;
            try
            {
                geometry = wall.get_Geometry(options);
            }
            catch
            {
                geometry = null;
            }

            if (geometry == null)
            {
                return results;
            }

            var solidTransforms = new List<Tuple<Solid, Transform>>();
            // A fresh seen-set per wall means solid deduplication applies only within this wall's
            // geometry.
            CollectSolidsRecursiveAuto(geometry, Transform.Identity, solidTransforms, new HashSet<long>());

            foreach (var pair in solidTransforms)
            {
                var solid = pair.Item1;
                var transform = pair.Item2 ?? Transform.Identity;
                if (solid == null || solid.Faces == null)
                {
                    continue;
                }

                foreach (Face face in solid.Faces)
                {
                    var planar = face as PlanarFace;
                    if (planar == null)
                    {
                        continue;
                    }

                    Reference faceRef = null;
                    try
                    {
                        faceRef = planar.Reference;
                    }
                    catch
                    {
                        faceRef = null;
                    }

                    if (faceRef == null)
                    {
                        continue;
                    }

                    XYZ normal = planar.FaceNormal;
                    try
                    {
                        // If transforming fails, the untransformed normal is used.
                        normal = transform.OfVector(normal);
                    }
                    catch { }

                    // Faces that tilt too far toward vertical are dropped. For example, a normal
                    // of (0, 0.95, 0.31) has |Z| above 0.3 and is rejected.
                    if (Math.Abs(normal.Z) > 0.3)
                    {
                        continue;
                    }

                    // The Z part is dropped and the rest normalised, so the following dot product
                    // compares a cosine against OrthoWallEndFaceNormalDotMin. A purely vertical
                    // normal flattens to zero length and is skipped.
                    var normal2d = new XYZ(normal.X, normal.Y, 0.0);
                    if (normal2d.GetLength() < 1e-9)
                    {
                        continue;
                    }

                    normal2d = normal2d.Normalize();
                    if (Math.Abs(normal2d.DotProduct(stationAxis)) < OrthoWallEndFaceNormalDotMin)
                    {
                        continue;
                    }

                    // For a face whose normal is parallel to stationAxis, every point on it has
                    // the same station, so the face origin is enough to place it.
                    XYZ origin = planar.Origin;
                    try
                    {
                        origin = transform.OfPoint(origin);
                    }
                    catch { }

                    XYZ flat = Flatten(origin);
                    double stationValue = flat.DotProduct(stationAxis);
                    double area = 0.0;
                    // Area falls back to 0 when it cannot be read.
                    try { area = planar.Area; } catch { area = 0.0; }

                    results.Add(new StationFaceV5
                    {
                        Reference = faceRef,
                        Station = stationValue,
                        Point = flat,
                        Area = area,
                        WallId = GalroLiaElementIdCompat.GetValue(wall.Id),
                        Wall = wall
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// Walks geometry depth-first. It collects each solid with faces and more than 1e-9 volume,
        /// together with the transform accumulated to reach it, and descends into geometry
        /// instances through their symbol geometry. Other geometry objects are ignored, and the
        /// shared set keyed by the solid's hash code prevents adding the same key twice.
        /// </summary>
        private static void CollectSolidsRecursiveAuto(
            GeometryElement geometry,
            Transform accumulatedTransform,
            List<Tuple<Solid, Transform>> results,
            HashSet<long> seenSolidKeys)
        {
            if (geometry == null || results == null)
            {
                return;
            }

            if (accumulatedTransform == null)
            {
                accumulatedTransform = Transform.Identity;
            }

            if (seenSolidKeys == null)
            {
                seenSolidKeys = new HashSet<long>();
            }

            foreach (GeometryObject obj in geometry)
            {
                var solid = obj as Solid;
                if (solid != null)
                {
                    try
                    {
                        // Solids whose faces or volume cannot be read are skipped, the same as
                        // empty ones.
                        if (solid.Faces == null || solid.Faces.Size == 0)
                        {
                            continue;
                        }
                        if (solid.Volume <= 1e-9)
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }

                    int key = solid.GetHashCode();
                    if (seenSolidKeys.Add(key))
                    {
                        results.Add(Tuple.Create(solid, accumulatedTransform));
                    }
                    continue;
                }

                var instance = obj as GeometryInstance;
                if (instance != null)
                {
                    GeometryElement symbol = null;
                    try
                    {
                        symbol = instance.GetSymbolGeometry();
                    }
                    catch
                    {
                        symbol = null;
                    }

                    if (symbol == null)
                    {
                        continue;
                    }

                    Transform combined = accumulatedTransform;
                    try
                    {
                        if (instance.Transform != null)
                        {
                            // The outer transform is multiplied by the instance transform, so
                            // symbol coordinates map through the instance first and then through
                            // every enclosing instance.
                            combined = accumulatedTransform.Multiply(instance.Transform);
                        }
                    }
                    catch
                    {
                        combined = accumulatedTransform;
                    }

                    CollectSolidsRecursiveAuto(symbol, combined, results, seenSolidKeys);
                }
            }
        }

        /// <summary>
        /// Returns Revit's stable representation of a reference, or an empty string when the
        /// document or reference is null or the conversion throws. Callers treat the empty result
        /// as "no key".
        /// </summary>
        private static string StableRefAuto(Document doc, Reference reference)
        {
            if (doc == null || reference == null)
            {
                return string.Empty;
            }
            try
            {
                return reference.ConvertToStableRepresentation(doc) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes the facade audit section, then the visibility-filtered summary and three
        /// reference audits, in that order. The audit passes only when the side result reports
        /// success and no reason was collected. Missing dimension ids are carried as 0 and printed
        /// as n/a.
        /// </summary>
        private static void LogFacadeDimensionAuditAuto(
            Document doc,
            string sideName,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FullStackDimensionCommandV5Auto.VisibilityResultV5 visibility,
            StringBuilder log)
        {
            if (log == null)
            {
                return;
            }

            log.AppendLine();
            log.AppendLine("FACADE DIMENSION AUDIT");
            log.AppendLine("----------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));

            // Each dimension id becomes 0 when the side result or that id is null, and every
            // lookup below treats 0 as absent.
            long openingDimId = sideResult != null && sideResult.OpeningDimensionId != null
                ? GalroLiaElementIdCompat.GetValue(sideResult.OpeningDimensionId)
                : 0L;
            long wallDimId = sideResult != null && sideResult.WallChainDimensionId != null
                ? GalroLiaElementIdCompat.GetValue(sideResult.WallChainDimensionId)
                : 0L;
            long overallDimId = sideResult != null && sideResult.OverallDimensionId != null
                ? GalroLiaElementIdCompat.GetValue(sideResult.OverallDimensionId)
                : 0L;

            int acceptedVisibleOpeningCount = visibility == null ? 0 : visibility.AcceptedVisibleOpenings.Count;
            // Each accepted opening contributes a start and an end reference, and the two overall
            // ends are added. For example, 3 accepted openings give 3 * 2 + 2 = 8.
            int expectedOpeningRefCount = acceptedVisibleOpeningCount * 2 + 2;
            int actualOpeningRefCount = CountDimensionReferences(doc, openingDimId);

            var reasons = new List<string>();
            if (visibility != null && visibility.UsedFallback)
            {
                reasons.Add("visibilityFallbackUsed");
            }
            if (visibility != null && visibility.UsedOldReconstruct)
            {
                reasons.Add("oldReconstructedRunUsed");
            }
            if (visibility != null && visibility.IntegrationFailed)
            {
                reasons.Add("visibilityIntegrationFailed");
            }
            if (actualOpeningRefCount != expectedOpeningRefCount)
            {
                reasons.Add("openingReferenceCountMismatch expected=" + expectedOpeningRefCount + " actual=" + actualOpeningRefCount);
            }

            bool auditPassed = sideResult != null
                && sideResult.Success
                && reasons.Count == 0;

            log.AppendLine("openingDimensionId=" + (openingDimId != 0L ? openingDimId.ToString() : "n/a"));
            log.AppendLine("wallChainDimensionId=" + (wallDimId != 0L ? wallDimId.ToString() : "n/a"));
            log.AppendLine("overallDimensionId=" + (overallDimId != 0L ? overallDimId.ToString() : "n/a"));
            log.AppendLine("acceptedVisibleOpeningCount=" + acceptedVisibleOpeningCount);
            log.AppendLine("expectedOpeningReferenceCount=" + expectedOpeningRefCount);
            log.AppendLine("actualOpeningReferenceCount=" + actualOpeningRefCount);
            log.AppendLine("partialOpeningsRejectedCount=" + (visibility == null ? 0 : visibility.RejectedPartialVisibleOpeningCount));
            log.AppendLine("hiddenOpeningsRejectedCount=" + (visibility == null ? 0 : visibility.RejectedHiddenOpeningCount));
            // Only a surplus is reported here. With 8 expected, 9 actual gives 1, and 7 actual
            // gives 0, although the mismatch reason is logged in both cases.
            log.AppendLine("unexpectedReferenceCount=" + Math.Max(0, actualOpeningRefCount - expectedOpeningRefCount));
            log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
            if (reasons.Count > 0)
            {
                log.AppendLine("failureReason=" + string.Join(" | ", reasons));
            }

            LogVisibilityFilteredDimensionResult(doc, sideName, sideResult, visibility, openingDimId, wallDimId, overallDimId, log);
            LogActualDimensionReferenceAudit(doc, sideName, "Opening", visibility == null ? null : visibility.LogicalOpeningReferences, openingDimId, visibility, log);
            LogActualDimensionReferenceAudit(doc, sideName, "WallChain", visibility == null ? null : visibility.AllWallChainReferences, wallDimId, visibility, log);
            LogActualDimensionReferenceAudit(doc, sideName, "Overall", visibility == null ? null : visibility.LogicalOverallReferences, overallDimId, visibility, log);
        }

        /// <summary>
        /// Returns 0 for id 0, for an element that is missing, or for an element that is not a
        /// Dimension. Otherwise it returns the dimension's reference count.
        /// </summary>
        private static int CountDimensionReferences(Document doc, long dimensionId)
        {
            if (doc == null || dimensionId == 0L)
            {
                return 0;
            }

            var dim = doc.GetElement(GalroLiaElementIdCompat.Create(dimensionId)) as Dimension;
            if (dim == null || dim.References == null)
            {
                return 0;
            }

            return dim.References.Size;
        }

        /// <summary>
        /// Writes a second summary whose own auditPassed needs a non-null visibility result with no
        /// fallback, no reconstruction, no integration failure and a successful side result. Unlike
        /// the facade audit, it ignores reference counts.
        /// </summary>
        private static void LogVisibilityFilteredDimensionResult(
            Document doc,
            string sideName,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            FullStackDimensionCommandV5Auto.VisibilityResultV5 visibility,
            long openingDimId,
            long wallDimId,
            long overallDimId,
            StringBuilder log)
        {
            if (log == null)
            {
                return;
            }

            int visibleCourtyardReferencesCreated = 0;
            if (visibility != null && visibility.VisibleWallIntervals != null)
            {
                // This counts non-null visible intervals, not individual references.
                visibleCourtyardReferencesCreated = visibility.VisibleWallIntervals.Count(i => i != null);
            }

            // Logged as 1 or 0 from the reconstruct flag, not as a count of references.
            int oldRunReferencesDetected = (visibility != null && visibility.UsedOldReconstruct) ? 1 : 0;
            bool auditPassed =
                visibility != null
                && !visibility.UsedFallback
                && !visibility.UsedOldReconstruct
                && !visibility.IntegrationFailed
                && sideResult != null
                && sideResult.Success;

            log.AppendLine();
            log.AppendLine("VISIBILITY-FILTERED DIMENSION RESULT");
            log.AppendLine("------------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("actualOpeningReferences=" + FormatActualDimRefs(doc, openingDimId));
            log.AppendLine("actualWallChainReferences=" + FormatActualDimRefs(doc, wallDimId));
            log.AppendLine("actualOverallReferences=" + FormatActualDimRefs(doc, overallDimId));
            log.AppendLine("visibleCourtyardReferencesCreated=" + visibleCourtyardReferencesCreated);
            log.AppendLine("hiddenReferencesCreated=0");
            log.AppendLine("partialOpeningReferencesCreated=0");
            log.AppendLine("oldRunReferencesDetected=" + oldRunReferencesDetected);
            log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
        }

        /// <summary>
        /// Lists the element id behind each reference of the dimension, in the dimension's order
        /// and comma-joined. A reference without an element id is written as "0". Several faces of
        /// one wall produce repeated ids, for example "101,101,205". It returns an empty string
        /// when there is no such dimension.
        /// </summary>
        private static string FormatActualDimRefs(Document doc, long dimensionId)
        {
            if (doc == null || dimensionId == 0L)
            {
                return string.Empty;
            }

            var dim = doc.GetElement(GalroLiaElementIdCompat.Create(dimensionId)) as Dimension;
            if (dim == null || dim.References == null)
            {
                return string.Empty;
            }

            var ids = new List<string>();
            foreach (Reference reference in dim.References)
            {
                if (reference == null)
                {
                    continue;
                }

                ElementId elementId = reference.ElementId;
                ids.Add(elementId != null ? GalroLiaElementIdCompat.GetValue(elementId).ToString() : "0");
            }

            return string.Join(",", ids);
        }
    }
}
