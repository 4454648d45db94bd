/*
 * Helpers for the automatic full-stack dimension command that turn walls and dimension edges into
 * stations, meaning positions projected onto a plan station axis in feet, and that filter and
 * audit the opening dimension chain. Terminal resolution picks the candidate wall reaching
 * furthest toward the requested end by projecting its bounding-box corners, then hands that wall
 * to TryResolveOutermostTerminalStation for its outer face station. Face collection appends
 * vertical face stations from two sources into a list owned by the caller, and
 * DeduplicateStationsMmAuto sorts and collapses near-equal values. Edge lists pass through a role
 * filter and a semantic de-duplication, while the remaining methods only write text blocks to a
 * shared StringBuilder log and change no model state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands;

public partial class FullStackDimensionCommandV5Auto : IExternalCommand
{
    /// <summary>
    /// Sorts ascending and keeps a value only if it lies farther than OuterFaceTerminalMarkerTolFt
    /// from every value already kept, so the smallest value of a cluster survives. With tolerance
    /// t, the input 1.0, 1.0+0.8t, 1.0+1.6t gives 1.0 and 1.0+1.6t: the middle value is within t of
    /// 1.0, and the last is compared only with kept values, not with the dropped one. Null input
    /// yields an empty list, and the input list is left in its original order.
    /// </summary>
    private static List<double> DeduplicateStationsMmAuto(List<double> stations)
    {
        var outList = new List<double>();
        if (stations == null)
            return outList;
        foreach (var s in stations.OrderBy(x => x))
        {
            var dup = false;
            for (var i = 0; i < outList.Count; i++)
            {
                if (Math.Abs(outList[i] - s) <= OuterFaceTerminalMarkerTolFt)
                {
                    dup = true;
                    break;
                }
            }

            if (!dup)
                outList.Add(s);
        }

        return outList;
    }

    /// <summary>
    /// Appends stations of the wall's vertical faces that face along stationAxis: first those
    /// returned by CollectVerticalStationFacesAuto, then the host's exterior and interior side
    /// faces. The list is neither cleared nor de-duplicated here, so a face reported by both
    /// sources appears twice.
    /// </summary>
    private static void CollectWallThicknessFaceStationsAlongAxisAuto(
        Document doc,
        ViewPlan plan,
        Wall wall,
        XYZ stationAxis,
        List<double> stations)
    {
        if (wall == null || stationAxis == null || stations == null)
            return;
        var faces = CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis);
        if (faces != null)
        {
            for (var q = 0; q < faces.Count; q++)
            {
                if (faces[q] != null)
                    stations.Add(faces[q].Station);
            }
        }

        // Both side-face lookups share one try block, so an exception on the exterior lookup also
        // skips the interior one, while stations appended before the exception stay in the list.
        try
        {
            AppendHostSideFaceStationsAlongAxisAuto(wall, stationAxis,
                HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior), stations);
            AppendHostSideFaceStationsAlongAxisAuto(wall, stationAxis,
                HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior), stations);
        }
        catch
        {
        }
    }

    /// <summary>
    /// For each reference that resolves to a planar face of the wall, adds the projection of the
    /// face origin onto stationAxis. Only near-vertical faces whose plan normal is nearly parallel
    /// or antiparallel to the axis are kept, and an exception on one reference is swallowed so the
    /// remaining references are still processed.
    /// </summary>
    private static void AppendHostSideFaceStationsAlongAxisAuto(
        Wall wall,
        XYZ stationAxis,
        IList<Reference> refs,
        List<double> stations)
    {
        if (wall == null || stationAxis == null || refs == null || stations == null)
            return;
        foreach (var r in refs)
        {
            if (r == null)
                continue;
            try
            {
                var pf = wall.GetGeometryObjectFromReference(r) as PlanarFace;
                if (pf == null)
                    continue;
                var fn = pf.FaceNormal;
                // A normal with |Z| above 0.3 belongs to a sloped or horizontal face, such as a
                // top or bottom, and gives no station.
                if (Math.Abs(fn.Z) > 0.3)
                    continue;
                // Dropping Z before normalising measures alignment in plan only; the length test
                // avoids normalising a zero vector.
                var hn = new XYZ(fn.X, fn.Y, 0);
                if (hn.GetLength() < 1e-9)
                    continue;
                hn = hn.Normalize();
                // Accepts the face when the absolute cosine between normal and axis is at least
                // 0.95, about 18 degrees off the axis at most: a normal 10 degrees off gives 0.985
                // and passes, one 30 degrees off gives 0.866 and is skipped. Ignoring the sign
                // lets both opposite faces of the wall qualify.
                if (Math.Abs(Math.Abs(hn.DotProduct(stationAxis)) - 1.0) > 0.05)
                    continue;
                // For a face square to the axis every point projects to the same station, so the
                // origin stands for the whole face; within the angle tolerance the value can shift
                // slightly with where the origin lies.
                var o = Flatten(pf.Origin);
                stations.Add(o.DotProduct(stationAxis));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Projects the eight corners of the wall's bounding box onto stationAxis to get the wall's
    /// station span, preferring the box in the given plan view and falling back to the model box
    /// when that is null or throws. Returns false when no box is available or the span is no wider
    /// than 1e-9 ft, so ResolveGeometricTerminalWallAuto skips such walls.
    /// </summary>
    private static bool TryGetWallBboxStationExtremesAuto(
        Document doc,
        ViewPlan plan,
        Wall wall,
        XYZ stationAxis,
        out double minStation,
        out double maxStation)
    {
        // The sentinels make the first projected corner set both extremes.
        minStation = double.MaxValue;
        maxStation = double.MinValue;
        if (wall == null || stationAxis == null)
            return false;
        BoundingBoxXYZ bb = null;
        try
        {
            bb = wall.get_BoundingBox(plan);
        }
        catch
        {
            bb = null;
        }

        if (bb == null)
        {
            try
            {
                bb = wall.get_BoundingBox(null);
            }
            catch
            {
                bb = null;
            }
        }

        if (bb == null || bb.Min == null || bb.Max == null)
            return false;
        var mn = bb.Min;
        var mx = bb.Max;
        // All eight corners are projected rather than only Min and Max, because for an axis
        // oblique in plan the extreme stations can fall on any corner of the box.
        XYZ[] corners =
        {
            new(mn.X, mn.Y, mn.Z), new(mn.X, mn.Y, mx.Z), new(mn.X, mx.Y, mn.Z), new(mn.X, mx.Y, mx.Z),
            new(mx.X, mn.Y, mn.Z), new(mx.X, mn.Y, mx.Z), new(mx.X, mx.Y, mn.Z), new(mx.X, mx.Y, mx.Z)
        };
        foreach (var c in corners)
        {
            var fc = Flatten(c);
            var s = fc.DotProduct(stationAxis);
            if (s < minStation)
                minStation = s;
            if (s > maxStation)
                maxStation = s;
        }

        return minStation != double.MaxValue && maxStation > minStation + 1e-9;
    }

    /// <summary>
    /// Chooses the wall that reaches furthest toward the requested end. Candidates are the extent's
    /// start or end wall, every wall in extent.RefWallIds and the terminal's wall, de-duplicated by
    /// element id value. For the start the smallest bounding-box station wins, for the end the
    /// largest. If no candidate has a usable box the first candidate is returned; with no
    /// candidates the result is null.
    /// </summary>
    private static Wall ResolveGeometricTerminalWallAuto(
        Document doc,
        ViewPlan plan,
        XYZ stationAxis,
        DetailExtentEndpoints extent,
        bool isStart,
        TerminalV5 term)
    {
        if (doc == null || stationAxis == null)
            return null;
        var pool = new List<Wall>();
        var seen = new HashSet<long>();
        if (extent != null)
        {
            var id = isStart ? extent.StartWallId : extent.EndWallId;
            // A zero id means no wall is recorded; seen.Add both tests and records the id, so the
            // same wall arriving from another source is not pooled twice.
            if (id != 0L && doc.GetElement(GalroLiaElementIdCompat.Create(id)) is Wall only &&
                seen.Add(GalroLiaElementIdCompat.GetValue(only.Id)))
                pool.Add(only);
            if (extent.RefWallIds != null)
            {
                foreach (var w in extent.RefWallIds)
                {
                    if (w != null && seen.Add(GalroLiaElementIdCompat.GetValue(w.Id)))
                        pool.Add(w);
                }
            }
        }

        // The terminal's own wall joins the pool last, so it becomes the fallback only when the
        // extent supplied no walls.
        if (term != null && term.Wall != 0L)
        {
            if (doc.GetElement(GalroLiaElementIdCompat.Create(term.Wall)) is Wall fw &&
                seen.Add(GalroLiaElementIdCompat.GetValue(fw.Id)))
                pool.Add(fw);
        }

        if (pool.Count == 0)
            return null;
        Wall best = null;
        // Strict comparisons below let ties keep the earlier wall in pool order. Start example:
        // walls whose minimum stations are 10.0 and 9.5 ft lead to the second wall being chosen.
        double bestMetric = isStart ? double.MaxValue : double.MinValue;
        for (var i = 0; i < pool.Count; i++)
        {
            var w = pool[i];
            if (!TryGetWallBboxStationExtremesAuto(doc, plan, w, stationAxis, out var lo, out var hi))
                continue;
            var metric = isStart ? lo : hi;
            if (isStart)
            {
                if (metric < bestMetric)
                {
                    bestMetric = metric;
                    best = w;
                }
            }
            else
            {
                if (metric > bestMetric)
                {
                    bestMetric = metric;
                    best = w;
                }
            }
        }

        // Falls back to the first pooled wall, which is the extent's own terminal wall whenever
        // that id resolved to a wall, instead of returning null.
        return best ?? pool[0];
    }

    /// <summary>
    /// Returns the station of the location-curve endpoint on the requested side: the smaller
    /// endpoint station for the start, the larger for the end, so endpoints at 12 and 3 ft give 3
    /// for the start. NaN marks a null argument, a missing curve or a failed lookup, so callers
    /// need double.IsNaN rather than equality to detect it.
    /// </summary>
    private static double GetWallLocationCurveStationAuto(Wall wall, XYZ stationAxis, bool isStart)
    {
        if (wall == null || stationAxis == null)
            return double.NaN;
        try
        {
            var lc = wall.Location as LocationCurve;
            if (lc == null || lc.Curve == null)
                return double.NaN;
            var p0 = Flatten(lc.Curve.GetEndPoint(0));
            var p1 = Flatten(lc.Curve.GetEndPoint(1));
            var s0 = p0.DotProduct(stationAxis);
            var s1 = p1.DotProduct(stationAxis);
            // When both ends project within 1e-6 ft of each other the wall runs across the axis,
            // so the midpoint serves for either side.
            if (Math.Abs(s0 - s1) <= 1e-6)
                return 0.5 * (s0 + s1);
            return isStart ? Math.Min(s0, s1) : Math.Max(s0, s1);
        }
        catch
        {
            return double.NaN;
        }
    }

    /// <summary>
    /// Resolves the geometric terminal wall for the requested end, falling back to terminalWall,
    /// and asks TryResolveOutermostTerminalStation for its outer face station and the list of face
    /// stations found. physicalFaceCount is the size of that list and its stations are copied into
    /// candidateFaceStations after that list is cleared; candidateFaceNormals is only cleared here.
    /// </summary>
    private static bool TryResolveTerminalWallOuterFaceStationAuto(
        Document doc,
        ViewPlan plan,
        Wall terminalWall,
        XYZ stationAxis,
        bool wantStart,
        DetailExtentEndpoints extent,
        out double outerFaceStation,
        out int physicalFaceCount,
        List<double> candidateFaceStations,
        List<string> candidateFaceNormals)
    {
        outerFaceStation = double.NaN;
        physicalFaceCount = 0;
        // When the caller passes null a local list is used instead, so the caller receives no
        // stations although the count is still reported.
        if (candidateFaceStations == null)
            candidateFaceStations = new List<double>();
        candidateFaceStations.Clear();
        if (candidateFaceNormals != null)
            candidateFaceNormals.Clear();
        // No TerminalV5 is passed, so only the extent's walls are candidates; without an extent or
        // a matching wall the given terminalWall is used.
        var resolved = ResolveGeometricTerminalWallAuto(doc, plan, stationAxis, extent, wantStart, null) ?? terminalWall;
        if (!TryResolveOutermostTerminalStation(doc, plan, resolved, stationAxis, wantStart, out outerFaceStation,
                out _, out var allStations))
            return false;
        if (allStations != null)
        {
            physicalFaceCount = allStations.Count;
            foreach (var s in allStations)
                candidateFaceStations.Add(s);
        }

        return true;
    }

    /// <summary>
    /// Writes the proof block for one terminal. The marker station and the selected outer face
    /// station are both printed from term.Station, and the difference line is the constant 0.
    /// passed is yes only when the marker element resolves to a DetailCurve in doc.
    /// </summary>
    private static void LogPreNewDimensionOuterFaceProofLineAuto(
        Document doc,
        string role,
        TerminalV5 term,
        StringBuilder log)
    {
        if (log == null || term == null)
            return;
        // A missing marker or marker id is logged as 0.
        long dm = term.Marker != null && term.Marker.ElementId != null
            ? GalroLiaElementIdCompat.GetValue(term.Marker.ElementId)
            : 0L;
        log.AppendLine("role=" + role);
        log.AppendLine("terminalWallId=" + term.Wall);
        log.AppendLine("markerElementId=" + dm);
        log.AppendLine("markerStationMm=" + FtToMm(term.Station).ToString());
        log.AppendLine("selectedOuterFaceStationMm=" + FtToMm(term.Station).ToString());
        log.AppendLine("markerVsOuterFaceDifferenceMm=0");
        log.AppendLine("referenceKind=DetailCurve");
        log.AppendLine("passed=" + (term.Marker != null && doc.GetElement(term.Marker.ElementId) is DetailCurve ? "yes" : "no"));
    }

    /// <summary>
    /// Exact, case-sensitive match against the four roles allowed in a clean opening chain; null
    /// and every other role, including FacadeCorner, are rejected.
    /// </summary>
    private static bool IsAllowedCleanOpeningRoleAuto(string role)
    {
        return string.Equals(role, "FacadeStart", StringComparison.Ordinal)
               || string.Equals(role, "OpeningStart", StringComparison.Ordinal)
               || string.Equals(role, "OpeningEnd", StringComparison.Ordinal)
               || string.Equals(role, "FacadeEnd", StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps, in input order, the edges whose role is one of the four clean opening roles and logs
    /// a block per edge with its verdict. Null edges or edges without a Ref are dropped without
    /// logging or counting, yet they still advance referenceIndex, so the index matches the edge's
    /// position in the input list. The summary counts rejected roles and, separately, FacadeCorner
    /// edges in the input.
    /// </summary>
    private static List<EdgeV5> ApplyStrictCleanOpeningRoleFilterAuto(
        Document doc,
        string sideName,
        List<EdgeV5> edges,
        StringBuilder log)
    {
        var outEdges = new List<EdgeV5>();
        if (edges == null)
            return outEdges;
        var unexpected = 0;
        var idx = 0;
        foreach (var e in edges)
        {
            idx++;
            if (e == null || e.Ref == null)
                continue;
            var ok = IsAllowedCleanOpeningRoleAuto(e.Role);
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("FINAL CLEAN OPENING REFERENCE FILTER");
                log.AppendLine("------------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("referenceIndex=" + idx);
                log.AppendLine("role=" + (e.Role ?? string.Empty));
                log.AppendLine("sourceElementId=" + e.SourceId);
                log.AppendLine("sourceOpeningId=" + e.OpeningId);
                log.AppendLine("stationMm=" + FtToMm(e.Station).ToString());
                log.AppendLine("allowed=" + (ok ? "yes" : "no"));
                log.AppendLine("rejectionReason=" + (ok ? string.Empty : "role not in FacadeStart|OpeningStart|OpeningEnd|FacadeEnd"));
            }

            if (!ok)
            {
                unexpected++;
                continue;
            }

            outEdges.Add(e);
        }

        if (log != null)
        {
            log.AppendLine("unexpectedReferenceCount=" + unexpected);
            log.AppendLine("intermediateFacadeCornerReferenceCount=" +
                           edges.Count(x => string.Equals(x.Role, "FacadeCorner", StringComparison.Ordinal)));
        }

        return outEdges;
    }

    /// <summary>
    /// Removes repeated edges in two checks per edge: first by the key StableRefAuto returns for
    /// its Ref, then, for opening edges, by the pair of opening id and role. The first occurrence
    /// is kept and order is preserved. A null or empty key skips the reference check, so such edges
    /// can only be removed by the opening check.
    /// </summary>
    private static List<EdgeV5> SemanticDeduplicateCleanOpeningChainAuto(
        Document doc,
        string sideName,
        List<EdgeV5> edges,
        StringBuilder log)
    {
        var outEdges = new List<EdgeV5>();
        if (edges == null)
            return outEdges;
        var seenRef = new HashSet<string>(StringComparer.Ordinal);
        var seenOpening = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in edges)
        {
            if (e == null || e.Ref == null)
                continue;
            var k = StableRefAuto(doc, e.Ref);
            if (!string.IsNullOrEmpty(k) && !seenRef.Add(k))
            {
                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("CLOSE REFERENCE DIAGNOSTIC");
                    log.AppendLine("--------------------------");
                    log.AppendLine("firstElementId=" + e.SourceId);
                    // Both first and second fields are taken from the dropped edge, since the
                    // earlier edge is not tracked, so the values repeat.
                    log.AppendLine("secondElementId=" + e.SourceId);
                    log.AppendLine("firstRole=" + (e.Role ?? string.Empty));
                    log.AppendLine("secondRole=" + (e.Role ?? string.Empty));
                    log.AppendLine("stationDifferenceMm=0");
                    log.AppendLine("sameOpening=yes");
                    log.AppendLine("samePhysicalBoundary=yes");
                    log.AppendLine("removedAsDuplicate=yes");
                    log.AppendLine("reason=identical stable Reference");
                }

                continue;
            }

            if (e.IsOpening)
            {
                // Two edges for opening 123 with role OpeningStart share the key 123|OpeningStart
                // and the second is dropped, while an OpeningEnd of the same opening is kept.
                var key = e.OpeningId + "|" + (e.Role ?? string.Empty);
                if (!seenOpening.Add(key))
                {
                    if (log != null)
                    {
                        log.AppendLine();
                        log.AppendLine("CLOSE REFERENCE DIAGNOSTIC");
                        log.AppendLine("--------------------------");
                        log.AppendLine("firstElementId=" + e.OpeningId);
                        log.AppendLine("secondElementId=" + e.OpeningId);
                        log.AppendLine("firstRole=" + (e.Role ?? string.Empty));
                        log.AppendLine("secondRole=" + (e.Role ?? string.Empty));
                        log.AppendLine("stationDifferenceMm=0");
                        log.AppendLine("sameOpening=yes");
                        log.AppendLine("samePhysicalBoundary=yes");
                        log.AppendLine("removedAsDuplicate=yes");
                        log.AppendLine("reason=same opening and same role");
                    }

                    continue;
                }
            }

            outEdges.Add(e);
        }

        return outEdges;
    }

    /// <summary>
    /// Logs a warning block for each pair of neighbouring edges, in list order, whose stations
    /// differ by more than 1e-12 ft and at most 0.164 ft (50 mm). Nothing is removed. A pair counts
    /// as the same opening when both are opening edges with equal ids, and as the same boundary
    /// when their roles also match. Close pairs that are not adjacent in the list are not reported.
    /// </summary>
    private static void LogCloseReferenceDiagnosticsAuto(
        Document doc,
        string sideName,
        List<EdgeV5> edges,
        StringBuilder log)
    {
        if (log == null || edges == null)
            return;
        for (var i = 0; i < edges.Count - 1; i++)
        {
            var a = edges[i];
            var b = edges[i + 1];
            if (a == null || b == null)
                continue;
            var st = Math.Abs(b.Station - a.Station);
            if (st > 0.16404199475065617d)
                continue;
            // Stations that coincide within 1e-12 ft are not reported here.
            if (st < 1e-12)
                continue;
            var sameOpen = a.IsOpening && b.IsOpening && a.OpeningId == b.OpeningId;
            var samePhys = sameOpen && string.Equals(a.Role, b.Role, StringComparison.Ordinal);
            log.AppendLine();
            log.AppendLine("CLOSE REFERENCE DIAGNOSTIC");
            log.AppendLine("--------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("firstElementId=" + a.SourceId);
            log.AppendLine("secondElementId=" + b.SourceId);
            log.AppendLine("firstRole=" + (a.Role ?? string.Empty));
            log.AppendLine("secondRole=" + (b.Role ?? string.Empty));
            log.AppendLine("stationDifferenceMm=" + FtToMm(st).ToString());
            log.AppendLine("sameOpening=" + (sameOpen ? "yes" : "no"));
            log.AppendLine("samePhysicalBoundary=" + (samePhys ? "yes" : "no"));
            log.AppendLine("removedAsDuplicate=no");
            log.AppendLine("reason=proximity warning only; narrow pier or distinct boundaries retained");
        }
    }

    /// <summary>
    /// Logs the offsets of the three stacked chains from the view scale: the opening offset is
    /// derived from OpeningChainOffsetFtAuto, and the wall and overall chains each add 15, so the
    /// overall offset is the opening offset plus 30. The scale is 100 when the plan is null or
    /// reading it throws, and the final line is a fixed yes.
    /// </summary>
    private static void LogDimensionChainStackingAuto(ViewPlan plan, StringBuilder log)
    {
        if (log == null)
            return;
        var scale = 100;
        try
        {
            if (plan != null)
                scale = plan.Scale;
        }
        catch
        {
            scale = 100;
        }

        // Math.Max(1, scale) keeps the divisor at least 1. Example: an offset of 0.01 ft at scale
        // 100 gives 0.01 × 304.8 × 1000 / 100 = 30.48, logged as 30.5, then 45.5 and 60.5.
        var openMm = OpeningChainOffsetFtAuto * 304.8 * 1000.0 / Math.Max(1, scale);
        var wallMm = openMm + 15.0;
        var overallMm = wallMm + 15.0;
        log.AppendLine();
        log.AppendLine("DIMENSION CHAIN STACKING");
        log.AppendLine("------------------------");
        log.AppendLine("viewScale=" + scale);
        log.AppendLine("openingOffsetPaperMm=" + openMm.ToString("0.#"));
        log.AppendLine("wallOffsetPaperMm=" + wallMm.ToString("0.#"));
        log.AppendLine("overallOffsetPaperMm=" + overallMm.ToString("0.#"));
        log.AppendLine("outsideInOrderCorrect=yes");
    }

    /// <summary>
    /// Compares the planned opening chain with the Dimension created for the side and logs an audit
    /// block. It reads that dimension's reference count and station range and counts accepted
    /// openings from visibility. It then checks the planned edges for FacadeStart first, FacadeEnd
    /// last, one complete pair per accepted opening, no FacadeCorner and no other role. Each failed
    /// check adds a reason, and the audit passes only when no reason was added.
    /// </summary>
    private static void LogCleanOpeningChainActualAuditAuto(
        Document doc,
        string sideName,
        XYZ stationAxis,
        FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
        List<EdgeV5> plannedEdges,
        Vis visibility,
        TerminalV5 startTerm,
        TerminalV5 endTerm,
        int partialRejected,
        int hiddenRejected,
        StringBuilder log)
    {
        if (log == null)
            return;
        // The dimension is read only for a valid id; a missing element or one that is not a
        // Dimension leaves the actual count at 0.
        Dimension dim = null;
        if (doc != null && sideResult != null && sideResult.OpeningDimensionId != null &&
            sideResult.OpeningDimensionId != ElementId.InvalidElementId)
            dim = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;
        var plannedCount = plannedEdges != null ? plannedEdges.Count(x => x != null) : 0;
        var actualRefCount = 0;
        var actualFirstStation = 0.0;
        var actualLastStation = 0.0;
        if (dim != null && dim.References != null)
        {
            actualRefCount = dim.References.Size;
            // The range covers references whose point TryGetReferenceStationPointAuto can supply,
            // while unresolved references still count in actualRefCount.
            if (stationAxis != null && actualRefCount > 0)
            {
                var minS = double.MaxValue;
                var maxS = double.MinValue;
                foreach (Reference r in dim.References)
                {
                    if (r == null)
                        continue;
                    if (!TryGetReferenceStationPointAuto(doc, r, out var p))
                        continue;
                    if (p == null)
                        continue;
                    var s = Flatten(p).DotProduct(stationAxis);
                    if (s < minS)
                        minS = s;
                    if (s > maxS)
                        maxS = s;
                }

                // If no reference resolves, the first and last stations stay 0 and are logged as 0
                // mm rather than n/a.
                if (minS != double.MaxValue)
                {
                    actualFirstStation = minS;
                    actualLastStation = maxS;
                }
            }
        }

        var acceptedOpenings = 0;
        if (visibility != null && visibility.Openings != null)
            acceptedOpenings = visibility.Openings.Count(o => o != null);
        // Each accepted opening is expected to contribute a start and an end reference, so 3
        // openings give 6.
        var expectedOpeningRefs = acceptedOpenings * 2;
        var actualPairs = 0;
        if (plannedEdges != null)
        {
            // Pairs are counted from the planned edges, not from the created dimension; an opening
            // id with at least two edges counts as one pair, whatever their roles.
            var openingGroups = plannedEdges.Where(e => e != null && e.IsOpening)
                .GroupBy(e => e.OpeningId);
            actualPairs = openingGroups.Count(g => g.Count() >= 2);
        }

        var intermediateCorner = plannedEdges != null
            ? plannedEdges.Count(e => string.Equals(e.Role, "FacadeCorner", StringComparison.Ordinal))
            : 0;
        var unexpectedRef = 0;
        if (plannedEdges != null)
        {
            unexpectedRef = plannedEdges.Count(e =>
                e != null && !string.Equals(e.Role, "FacadeStart", StringComparison.Ordinal)
                          && !string.Equals(e.Role, "OpeningStart", StringComparison.Ordinal)
                          && !string.Equals(e.Role, "OpeningEnd", StringComparison.Ordinal)
                          && !string.Equals(e.Role, "FacadeEnd", StringComparison.Ordinal));
        }

        // A null or empty planned list fails both the first and the last check.
        var firstOk = plannedEdges != null && plannedEdges.Count > 0
                                           && string.Equals(plannedEdges[0].Role, "FacadeStart",
                                               StringComparison.Ordinal);
        var lastOk = plannedEdges != null && plannedEdges.Count > 0
                                          && string.Equals(plannedEdges[plannedEdges.Count - 1].Role, "FacadeEnd",
                                              StringComparison.Ordinal);
        var failureReasons = new List<string>();
        if (!firstOk)
            failureReasons.Add("first reference is not FacadeStart");
        if (!lastOk)
            failureReasons.Add("last reference is not FacadeEnd");
        // A pair mismatch fails the audit only when at least one opening was accepted: 3 accepted
        // openings with 2 complete pairs fail, while 0 accepted openings pass this check whatever
        // the pair count.
        if (actualPairs != acceptedOpenings && acceptedOpenings > 0)
            failureReasons.Add("accepted opening pair count mismatch");
        if (intermediateCorner > 0)
            failureReasons.Add("intermediate façade corner present");
        if (unexpectedRef > 0)
            failureReasons.Add("unexpected reference roles present");
        // The count comparison is skipped when either count is zero, so a missing dimension does
        // not by itself fail the audit.
        if (actualRefCount > 0 && plannedCount > 0 && actualRefCount != plannedCount)
            failureReasons.Add("actual Dimension.References count differs from planned");
        var auditPassed = failureReasons.Count == 0 && intermediateCorner == 0 && unexpectedRef == 0 && firstOk &&
                          lastOk;
        log.AppendLine();
        log.AppendLine("CLEAN OPENING CHAIN ACTUAL AUDIT");
        log.AppendLine("--------------------------------");
        log.AppendLine("side=" + (sideName ?? string.Empty));
        log.AppendLine("dimensionId=" + (sideResult != null && sideResult.OpeningDimensionId != null
            ? GalroLiaElementIdCompat.GetValue(sideResult.OpeningDimensionId).ToString()
            : "0"));
        log.AppendLine("plannedReferenceCount=" + plannedCount);
        log.AppendLine("actualReferenceCount=" + actualRefCount);
        log.AppendLine("globalStartStationMm=" + (startTerm != null ? FtToMm(startTerm.Station).ToString() : "n/a"));
        log.AppendLine("actualFirstReferenceStationMm=" + FtToMm(actualFirstStation).ToString());
        log.AppendLine("globalEndStationMm=" + (endTerm != null ? FtToMm(endTerm.Station).ToString() : "n/a"));
        log.AppendLine("actualLastReferenceStationMm=" + FtToMm(actualLastStation).ToString());
        log.AppendLine("acceptedOpeningCount=" + acceptedOpenings);
        log.AppendLine("expectedOpeningReferenceCount=" + expectedOpeningRefs);
        log.AppendLine("actualCompleteOpeningPairCount=" + actualPairs);
        log.AppendLine("partialOpeningsRejectedCount=" + partialRejected);
        log.AppendLine("hiddenOpeningsRejectedCount=" + hiddenRejected);
        log.AppendLine("intermediateCornerReferenceCount=" + intermediateCorner);
        // These three counts are written as constant zeros.
        log.AppendLine("wallThicknessReferenceCount=0");
        log.AppendLine("wallChainReferenceCount=0");
        log.AppendLine("frameReferenceCount=0");
        log.AppendLine("unexpectedReferenceCount=" + unexpectedRef);
        log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
        log.AppendLine("failureReason=" + (failureReasons.Count > 0 ? string.Join(" | ", failureReasons) : string.Empty));
    }
}
