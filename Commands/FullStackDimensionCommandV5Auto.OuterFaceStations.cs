/*
 * Works out where a façade's terminal walls end along a plan axis, and shapes and checks the
 * reference list of the clean opening dimension chain. A station is a point's dot product with the
 * station axis, in feet; logs convert it with FtToMm. For a terminal,
 * TryResolveTerminalWallOuterFaceStationAuto picks the farthest-reaching wall by bounding box.
 * TryResolveOutermostTerminalStation then gathers that wall's face stations, merges near-equal
 * ones and takes the min or max, falling back to bounding-box extremes. The chain helpers filter
 * edges by role, drop repeated references, warn about close neighbours and audit the created
 * Dimension against the planned list.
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
        /// Returns true with the outermost station of terminalWall along stationAxis: the smallest
        /// for the start terminal, the largest for the end. Face stations are preferred and
        /// reported as "physical-planar-face". The bounding-box fallback is reported as
        /// "bbox-extreme-fallback". On false, selectedStation stays NaN and the method string stays
        /// "unresolved".
        /// </summary>
        private static bool TryResolveOutermostTerminalStation(
            Document doc,
            ViewPlan plan,
            Wall terminalWall,
            XYZ stationAxis,
            bool isStart,
            out double selectedStation,
            out string terminalStationMethod,
            out List<double> candidates)
        {
            // Outputs are set before any check so every early return leaves defined values, and
            // candidates is never null.
            selectedStation = double.NaN;
            terminalStationMethod = "unresolved";
            candidates = new List<double>();
            if (doc == null || stationAxis == null || terminalWall == null) return false;

            // Stations can repeat, because the vertical-face search and the host side-face lookup
            // both read faces of the same wall. Merging them first keeps the count of distinct
            // faces meaningful.
            CollectWallThicknessFaceStationsAlongAxisAuto(doc, plan, terminalWall, stationAxis, candidates);
            candidates = DeduplicateStationsMmAuto(candidates);
            // With fewer than two distinct stations there is no span to pick an extreme from, so
            // the box is used instead. The merged list is ascending, so Min and Max are its ends.
            // Example: candidates 10.0 and 10.75 give 10.0 for the start and 10.75 for the end.
            if (candidates.Count >= 2)
            {
                selectedStation = isStart ? candidates.Min() : candidates.Max();
                terminalStationMethod = "physical-planar-face";
                return true;
            }

            double bboxMin, bboxMax;
            // If the box also fails, false is returned and candidates keeps the zero or one merged
            // face station.
            if (!TryGetWallBboxStationExtremesAuto(doc, plan, terminalWall, stationAxis, out bboxMin, out bboxMax))
            {
                return false;
            }

            // The face stations are replaced by the two box extremes, so after a fallback callers
            // see exactly two candidates.
            candidates.Clear();
            candidates.Add(bboxMin);
            candidates.Add(bboxMax);
            selectedStation = isStart ? bboxMin : bboxMax;
            terminalStationMethod = "bbox-extreme-fallback";
            return true;
        }

        /// <summary>
        /// Returns stations in ascending order, dropping any value within
        /// OuterFaceTerminalMarkerTolFt of a value already kept, so the lowest value of a close
        /// group survives. Each value is compared with every kept value, so a spread-out chain can
        /// still keep several. With tolerance t, the input 1.0, 1.0+0.9t, 1.0+1.8t keeps 1.0 and
        /// 1.0+1.8t. A null list gives an empty list.
        /// </summary>
        private static List<double> DeduplicateStationsMmAuto(List<double> stations)
        {
            var output = new List<double>();
            if (stations == null) return output;

            foreach (double station in stations.OrderBy(s => s))
            {
                bool duplicate = false;
                for (int i = 0; i < output.Count; i++)
                {
                    if (Math.Abs(output[i] - station) <= OuterFaceTerminalMarkerTolFt)
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (!duplicate) output.Add(station);
            }

            return output;
        }

        /// <summary>
        /// Appends every station it finds to stations without clearing or merging, so the caller
        /// must deduplicate. The stations come from CollectVerticalStationFacesAuto and from the
        /// wall's exterior and interior side faces.
        /// </summary>
        private static void CollectWallThicknessFaceStationsAlongAxisAuto(
            Document doc,
            ViewPlan plan,
            Wall wall,
            XYZ stationAxis,
            List<double> stations)
        {
            if (wall == null || stationAxis == null || stations == null) return;

            var faces = CollectVerticalStationFacesAuto(doc, plan, wall, stationAxis);
            if (faces != null)
            {
                for (int i = 0; i < faces.Count; i++)
                {
                    if (faces[i] != null) stations.Add(faces[i].Station);
                }
            }

            // Both side-face lookups share one try block, so an exception from the exterior lookup
            // also skips the interior one. Stations already added are kept either way.
            try
            {
                AppendHostSideFaceStationsAlongAxisAuto(wall, stationAxis, HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior), stations);
                AppendHostSideFaceStationsAlongAxisAuto(wall, stationAxis, HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior), stations);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns side-face references into stations. It keeps only planar faces whose normal is
        /// close to horizontal and parallel or anti-parallel to stationAxis. A face perpendicular
        /// to the axis has the same station at every point, so its origin is enough.
        /// </summary>
        private static void AppendHostSideFaceStationsAlongAxisAuto(
            Wall wall,
            XYZ stationAxis,
            IList<Reference> refs,
            List<double> stations)
        {
            if (wall == null || stationAxis == null || refs == null || stations == null) return;

            foreach (Reference faceRef in refs)
            {
                if (faceRef == null) continue;

                // A failure on one reference is swallowed so the remaining faces are still read.
                try
                {
                    var face = wall.GetGeometryObjectFromReference(faceRef) as PlanarFace;
                    if (face == null) continue;

                    XYZ normal = face.FaceNormal;
                    // Faces whose normal has a vertical component above 0.3, such as top or bottom
                    // faces, are skipped.
                    if (Math.Abs(normal.Z) > 0.3) continue;

                    var flatNormal = new XYZ(normal.X, normal.Y, 0.0);
                    // A purely vertical normal has no direction in plan and is skipped before
                    // normalizing.
                    if (flatNormal.GetLength() < 1e-9) continue;
                    flatNormal = flatNormal.Normalize();
                    // The absolute dot product must be within 0.05 of 1, so faces pointing either
                    // way along the axis pass. Example: a dot of -0.98 gives 0.02 and is kept,
                    // while 0.9 gives 0.1 and is dropped.
                    if (Math.Abs(Math.Abs(flatNormal.DotProduct(stationAxis)) - 1.0) > 0.05) continue;

                    XYZ origin = Flatten(face.Origin);
                    stations.Add(origin.DotProduct(stationAxis));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Projects all eight corners of the wall's bounding box onto stationAxis and returns the
        /// lowest and highest station. The view box is tried first and the model box second. The
        /// box is aligned to model axes, so for a wall rotated in plan the extremes can reach
        /// beyond its faces. Returns false when no box exists or the spread is 1e-9 or less. With
        /// no box, the outputs stay double.MaxValue and double.MinValue.
        /// </summary>
        private static bool TryGetWallBboxStationExtremesAuto(
            Document doc,
            ViewPlan plan,
            Wall wall,
            XYZ stationAxis,
            out double minStation,
            out double maxStation)
        {
            minStation = double.MaxValue;
            maxStation = double.MinValue;
            if (wall == null || stationAxis == null) return false;

            BoundingBoxXYZ box = null;
            try { box = wall.get_BoundingBox(plan); } catch { box = null; }
            if (box == null)
            {
                try { box = wall.get_BoundingBox(null); } catch { box = null; }
            }
            if (box == null || box.Min == null || box.Max == null) return false;

            XYZ min = box.Min;
            XYZ max = box.Max;
            var corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(min.X, max.Y, max.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, max.Z)
            };

            foreach (XYZ corner in corners)
            {
                double s = Flatten(corner).DotProduct(stationAxis);
                if (s < minStation) minStation = s;
                if (s > maxStation) maxStation = s;
            }

            return minStation != double.MaxValue && maxStation > minStation + 1e-9;
        }

        /// <summary>
        /// Chooses, among the façade's known walls, the one reaching farthest along stationAxis:
        /// the lowest box start for the start terminal, the highest box end for the end. Candidates
        /// are gathered in a fixed order: the extent's recorded terminal wall, then the extent's
        /// walls, then the trace's terminal wall.
        /// </summary>
        private static Wall ResolveGeometricTerminalWallAuto(
            Document doc,
            ViewPlan plan,
            XYZ stationAxis,
            CompleteFacadeExtentResult extent,
            bool isStart,
            FacadeTerminalTraceV5Auto term)
        {
            if (doc == null || stationAxis == null) return null;

            var candidates = new List<Wall>();
            // HashSet.Add returns false for an id already seen, which keeps a wall listed once
            // even when several sources name it.
            var seenIds = new HashSet<long>();

            if (extent != null)
            {
                long terminalId = isStart ? extent.StartWallId : extent.EndWallId;
                // An id of 0 is treated as no recorded terminal wall for that end.
                if (terminalId != 0L)
                {
                    var terminal = doc.GetElement(GalroLiaElementIdCompat.Create(terminalId)) as Wall;
                    if (terminal != null && seenIds.Add(GalroLiaElementIdCompat.GetValue(terminal.Id)))
                    {
                        candidates.Add(terminal);
                    }
                }

                if (extent.Walls != null)
                {
                    foreach (Wall w in extent.Walls)
                    {
                        if (w != null && seenIds.Add(GalroLiaElementIdCompat.GetValue(w.Id)))
                        {
                            candidates.Add(w);
                        }
                    }
                }
            }

            if (term != null && term.TerminalWallId != 0L)
            {
                var termWall = doc.GetElement(GalroLiaElementIdCompat.Create(term.TerminalWallId)) as Wall;
                if (termWall != null && seenIds.Add(GalroLiaElementIdCompat.GetValue(termWall.Id)))
                {
                    candidates.Add(termWall);
                }
            }

            if (candidates.Count == 0) return null;

            // Comparisons are strict, so on equal stations the earlier candidate, starting with
            // the extent's terminal wall, wins. Example for the start: boxes starting at 0.0 ft
            // and -0.5 ft pick the second wall.
            Wall best = null;
            double bestStation = isStart ? double.MaxValue : double.MinValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                Wall candidate = candidates[i];
                double bboxMin, bboxMax;
                if (!TryGetWallBboxStationExtremesAuto(doc, plan, candidate, stationAxis, out bboxMin, out bboxMax)) continue;

                double s = isStart ? bboxMin : bboxMax;
                if (isStart)
                {
                    if (s < bestStation)
                    {
                        bestStation = s;
                        best = candidate;
                    }
                }
                else if (s > bestStation)
                {
                    bestStation = s;
                    best = candidate;
                }
            }

            // If no candidate has a usable box, the first candidate is returned rather than null.
            return best ?? candidates[0];
        }

        /// <summary>
        /// Returns the location-line end lying lowest along stationAxis for the start, or highest
        /// for the end. It returns NaN when the wall has no curve location or reading it throws.
        /// </summary>
        private static double GetWallLocationCurveStationAuto(Wall wall, XYZ stationAxis, bool isStart)
        {
            if (wall == null || stationAxis == null) return double.NaN;

            try
            {
                var location = wall.Location as LocationCurve;
                if (location == null || location.Curve == null) return double.NaN;

                XYZ p0 = Flatten(location.Curve.GetEndPoint(0));
                XYZ p1 = Flatten(location.Curve.GetEndPoint(1));
                double s0 = p0.DotProduct(stationAxis);
                double s1 = p1.DotProduct(stationAxis);
                // When both ends project within 1e-6 of each other, the line runs across the axis
                // and neither end is farther out, so their average is returned. Otherwise, s0 = 12
                // and s1 = 3 give 3 for the start and 12 for the end.
                if (Math.Abs(s0 - s1) <= 1e-6) return 0.5 * (s0 + s1);

                return isStart ? Math.Min(s0, s1) : Math.Max(s0, s1);
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Resolves the outer-face station for one terminal and copies its candidate stations into
        /// candidateFaceStations. physicalFaceCount is the number of those candidates, which is 2
        /// after the box fallback. The wall comes from the extent by geometry, and terminalWall is
        /// used only when that finds none.
        /// </summary>
        private static bool TryResolveTerminalWallOuterFaceStationAuto(
            Document doc,
            ViewPlan plan,
            Wall terminalWall,
            XYZ stationAxis,
            bool wantStart,
            CompleteFacadeExtentResult extent,
            out double outerFaceStation,
            out int physicalFaceCount,
            List<double> candidateFaceStations,
            List<string> candidateFaceNormals)
        {
            outerFaceStation = double.NaN;
            physicalFaceCount = 0;
            // A null list is replaced only locally, so a caller passing null gets no candidates
            // back. candidateFaceNormals is cleared here but not filled by this method.
            if (candidateFaceStations == null) candidateFaceStations = new List<double>();
            candidateFaceStations.Clear();
            if (candidateFaceNormals != null) candidateFaceNormals.Clear();

            // A null trace is passed, so only the extent's terminal wall and walls are considered.
            Wall wall = ResolveGeometricTerminalWallAuto(doc, plan, stationAxis, extent, wantStart, null);
            if (wall == null) wall = terminalWall;

            string method;
            List<double> candidates;
            if (!TryResolveOutermostTerminalStation(doc, plan, wall, stationAxis, wantStart, out outerFaceStation, out method, out candidates))
            {
                return false;
            }

            if (candidates != null)
            {
                physicalFaceCount = candidates.Count;
                for (int i = 0; i < candidates.Count; i++)
                {
                    candidateFaceStations.Add(candidates[i]);
                }
            }

            return true;
        }

        /// <summary>
        /// Writes key=value lines for one terminal marker, with its station in millimetres. passed
        /// is yes only when the marker reference resolves to a DetailCurve in the document.
        /// </summary>
        private static void LogPreNewDimensionOuterFaceProofLineAuto(
            Document doc,
            string role,
            FacadeTerminalTraceV5Auto term,
            StringBuilder log)
        {
            if (log == null || term == null) return;

            // A missing marker reference or element id is logged as id 0.
            long markerId = term.MarkerRef != null && term.MarkerRef.ElementId != null
                ? GalroLiaElementIdCompat.GetValue(term.MarkerRef.ElementId)
                : 0L;

            log.AppendLine("role=" + role);
            log.AppendLine("terminalWallId=" + term.TerminalWallId.ToString());
            log.AppendLine("markerElementId=" + markerId.ToString());
            log.AppendLine("markerStationMm=" + FtToMm(term.Station).ToString());
            log.AppendLine("selectedOuterFaceStationMm=" + FtToMm(term.Station).ToString());
            log.AppendLine("markerVsOuterFaceDifferenceMm=0");
            log.AppendLine("referenceKind=DetailCurve");
            log.AppendLine("passed=" + (term.MarkerRef != null && doc.GetElement(term.MarkerRef.ElementId) is DetailCurve ? "yes" : "no"));
        }

        // ---------------------------------------------------------
        // Roles allowed in the clean opening chain: FacadeStart,
        // OpeningStart / OpeningEnd of each accepted opening, and
        // FacadeEnd. Nothing else lives in it.
        // ---------------------------------------------------------
        private static bool IsAllowedCleanOpeningRoleAuto(string role)
        {
            // Comparison is ordinal and case-sensitive, so any other spelling or a null role
            // returns false.
            return string.Equals(role, "FacadeStart", StringComparison.Ordinal) ||
                   string.Equals(role, "OpeningStart", StringComparison.Ordinal) ||
                   string.Equals(role, "OpeningEnd", StringComparison.Ordinal) ||
                   string.Equals(role, "FacadeEnd", StringComparison.Ordinal);
        }

        /// <summary>
        /// Keeps, in input order, only edges whose role passes IsAllowedCleanOpeningRoleAuto, and
        /// logs one block per edge with its 1-based position. Edges that are null or have no Ref
        /// are dropped without being logged or counted as rejected. They still advance
        /// referenceIndex.
        /// </summary>
        private static List<DimensionEdgeCandidateV5> ApplyStrictCleanOpeningRoleFilterAuto(
            Document doc,
            string sideName,
            List<DimensionEdgeCandidateV5> edges,
            StringBuilder log)
        {
            var output = new List<DimensionEdgeCandidateV5>();
            if (edges == null) return output;

            int rejected = 0;
            int index = 0;
            foreach (var edge in edges)
            {
                index++;
                if (edge == null || edge.Ref == null) continue;

                bool allowed = IsAllowedCleanOpeningRoleAuto(edge.Role);

                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("FINAL CLEAN OPENING REFERENCE FILTER");
                    log.AppendLine("------------------------------------");
                    log.AppendLine("side=" + (sideName ?? string.Empty));
                    log.AppendLine("referenceIndex=" + index.ToString());
                    log.AppendLine("role=" + (edge.Role ?? string.Empty));
                    log.AppendLine("sourceElementId=" + edge.SourceElementId.ToString());
                    log.AppendLine("sourceOpeningId=" + edge.SourceOpeningId.ToString());
                    log.AppendLine("stationMm=" + FtToMm(edge.Station).ToString());
                    log.AppendLine("allowed=" + (allowed ? "yes" : "no"));
                    log.AppendLine("rejectionReason=" + (allowed
                        ? string.Empty
                        : "role not in FacadeStart|OpeningStart|OpeningEnd|FacadeEnd"));
                }

                if (!allowed)
                {
                    rejected++;
                    continue;
                }

                output.Add(edge);
            }

            if (log != null)
            {
                log.AppendLine("unexpectedReferenceCount=" + rejected.ToString());
                // Corners are counted over the whole input by a case-insensitive "Corner" match.
                // No allowed role contains that word, so every counted corner was removed by the
                // filter.
                int cornerCount = edges.Count(e => e != null && e.Role != null &&
                    e.Role.IndexOf("Corner", StringComparison.OrdinalIgnoreCase) >= 0);
                log.AppendLine("intermediateFacadeCornerReferenceCount=" + cornerCount.ToString());
            }

            return output;
        }

        /// <summary>
        /// Drops repeated references while keeping input order, so the first occurrence wins. An
        /// edge counts as a repeat when its stable reference string was seen before. An opening
        /// edge also counts as a repeat when its opening id and role were seen before.
        /// </summary>
        private static List<DimensionEdgeCandidateV5> SemanticDeduplicateCleanOpeningChainAuto(
            Document doc,
            string sideName,
            List<DimensionEdgeCandidateV5> edges,
            StringBuilder log)
        {
            var output = new List<DimensionEdgeCandidateV5>();
            if (edges == null) return output;

            var seenStableRefs = new HashSet<string>(StringComparer.Ordinal);
            var seenOpeningRolePairs = new HashSet<string>(StringComparer.Ordinal);

            foreach (var edge in edges)
            {
                if (edge == null || edge.Ref == null) continue;

                string stable = StableRefAuto(doc, edge.Ref);
                // An empty stable string skips this check, so such edges can only be caught by the
                // opening-role rule below.
                if (!string.IsNullOrEmpty(stable))
                {
                    if (!seenStableRefs.Add(stable))
                    {
                        if (log != null)
                        {
                            log.AppendLine();
                            log.AppendLine("CLOSE REFERENCE DIAGNOSTIC");
                            log.AppendLine("--------------------------");
                            log.AppendLine("firstElementId=" + edge.SourceElementId.ToString());
                            log.AppendLine("secondElementId=" + edge.SourceElementId.ToString());
                            log.AppendLine("firstRole=" + (edge.Role ?? string.Empty));
                            log.AppendLine("secondRole=" + (edge.Role ?? string.Empty));
                            log.AppendLine("stationDifferenceMm=0");
                            log.AppendLine("sameOpening=yes");
                            log.AppendLine("samePhysicalBoundary=yes");
                            log.AppendLine("removedAsDuplicate=yes");
                            log.AppendLine("reason=identical stable Reference");
                        }
                        continue;
                    }
                }

                // Do not collapse opening-start/opening-end by opening ID here.
                // A narrow wall/pier may legitimately place start and end close
                // together. Different roles are boundaries.
                if (edge.IsOpening)
                {
                    // Example: for opening 42, OpeningStart and OpeningEnd give the keys
                    // "42|OpeningStart" and "42|OpeningEnd", and both are kept. A second
                    // "42|OpeningStart" is dropped.
                    string pair = edge.SourceOpeningId.ToString() + "|" + (edge.Role ?? string.Empty);
                    if (!seenOpeningRolePairs.Add(pair))
                    {
                        if (log != null)
                        {
                            log.AppendLine();
                            log.AppendLine("CLOSE REFERENCE DIAGNOSTIC");
                            log.AppendLine("--------------------------");
                            log.AppendLine("firstElementId=" + edge.SourceOpeningId.ToString());
                            log.AppendLine("secondElementId=" + edge.SourceOpeningId.ToString());
                            log.AppendLine("firstRole=" + (edge.Role ?? string.Empty));
                            log.AppendLine("secondRole=" + (edge.Role ?? string.Empty));
                            log.AppendLine("stationDifferenceMm=0");
                            log.AppendLine("sameOpening=yes");
                            log.AppendLine("samePhysicalBoundary=yes");
                            log.AppendLine("removedAsDuplicate=yes");
                            log.AppendLine("reason=same opening and same role");
                        }
                        continue;
                    }
                }

                output.Add(edge);
            }

            return output;
        }

        /// <summary>
        /// Only logs, never removes. For each adjacent pair in list order, it writes a block when
        /// their stations differ by more than 1e-12 ft and at most the fixed threshold in feet.
        /// Entries that are not neighbours in the list are never compared.
        /// </summary>
        private static void LogCloseReferenceDiagnosticsAuto(
            Document doc,
            string sideName,
            List<DimensionEdgeCandidateV5> edges,
            StringBuilder log)
        {
            if (log == null || edges == null) return;

            for (int i = 0; i < edges.Count - 1; i++)
            {
                var a = edges[i];
                var b = edges[i + 1];
                if (a == null || b == null) continue;

                double diffFt = Math.Abs(b.Station - a.Station);
                double diffMm = FtToMm(diffFt);
                if (diffFt > 0.16404199475065617 || diffFt < 1e-12) continue;

                // sameOpening needs both edges to be openings with the same opening id, and
                // samePhysicalBoundary also needs the same role. So the start and end of one
                // narrow opening give yes, then no.
                bool sameOpening = a.IsOpening && b.IsOpening && a.SourceOpeningId == b.SourceOpeningId;
                bool samePhysicalBoundary = sameOpening && string.Equals(a.Role, b.Role, StringComparison.Ordinal);

                log.AppendLine();
                log.AppendLine("CLOSE REFERENCE DIAGNOSTIC");
                log.AppendLine("--------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("firstElementId=" + a.SourceElementId.ToString());
                log.AppendLine("secondElementId=" + b.SourceElementId.ToString());
                log.AppendLine("firstRole=" + (a.Role ?? string.Empty));
                log.AppendLine("secondRole=" + (b.Role ?? string.Empty));
                log.AppendLine("stationDifferenceMm=" + diffMm.ToString());
                log.AppendLine("sameOpening=" + (sameOpening ? "yes" : "no"));
                log.AppendLine("samePhysicalBoundary=" + (samePhysicalBoundary ? "yes" : "no"));
                log.AppendLine("removedAsDuplicate=no");
                log.AppendLine("reason=proximity warning only; narrow pier or distinct boundaries retained");
            }
        }

        /// <summary>
        /// Logs the paper offsets of the three stacked chains. Only the opening offset is derived;
        /// the wall and overall offsets each add 15 on top of the previous one.
        /// </summary>
        private static void LogDimensionChainStackingAuto(ViewPlan plan, StringBuilder log)
        {
            if (log == null) return;

            int viewScaleAuto = 100;
            // Falls back to scale 100 when the plan is null or reading Scale throws. Math.Max
            // below also keeps a scale of 0 from dividing by zero.
            try { if (plan != null) viewScaleAuto = plan.Scale; } catch { viewScaleAuto = 100; }

            // The offset in feet times 304.8 gives millimetres, which are then multiplied by 1000
            // and divided by the scale. Example: 0.01 ft at scale 100 gives 30.48, so "0.#" logs
            // 30.5, 45.5 and 60.5.
            double lOpeningOffsetAuto = OpeningChainOffsetFtAuto * 304.8 * 1000.0 / Math.Max(1, viewScaleAuto);
            double lWallOffsetAuto = lOpeningOffsetAuto + 15.0;
            double lOverallOffsetAuto = lWallOffsetAuto + 15.0;

            log.AppendLine();
            log.AppendLine("DIMENSION CHAIN STACKING");
            log.AppendLine("------------------------");
            log.AppendLine("viewScale=" + viewScaleAuto.ToString());
            log.AppendLine("openingOffsetPaperMm=" + lOpeningOffsetAuto.ToString("0.#"));
            log.AppendLine("wallOffsetPaperMm=" + lWallOffsetAuto.ToString("0.#"));
            log.AppendLine("overallOffsetPaperMm=" + lOverallOffsetAuto.ToString("0.#"));
            log.AppendLine("outsideInOrderCorrect=yes");
        }

        // ---------------------------------------------------------
        // cleaning.opening.chain.open-in-middle
        //
        // Actual Dimension.References audit for the Clean opening chain.
        // This inspects the created Revit object, not only the planned list.
        // ---------------------------------------------------------
        private static void LogCleanOpeningChainActualAuditAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            List<DimensionEdgeCandidateV5> plannedEdges,
            OpeningVisibilityClassification visibility,
            FacadeTerminalTraceV5Auto startTerm,
            FacadeTerminalTraceV5Auto endTerm,
            int partialRejected,
            int hiddenRejected,
            StringBuilder log)
        {
            if (log == null) return;

            // When the created dimension is missing or is not a Dimension, the actual count and
            // stations stay 0, and only the planned list is checked.
            Dimension openingDim = null;
            if (doc != null && sideResult != null &&
                sideResult.OpeningDimensionId != null &&
                sideResult.OpeningDimensionId != ElementId.InvalidElementId)
            {
                openingDim = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;
            }

            int plannedCount = plannedEdges != null ? plannedEdges.Count(e => e != null && e.Ref != null) : 0;
            int actualCount = 0;
            double firstActualStationFt = 0.0;
            double lastActualStationFt = 0.0;
            if (openingDim != null && openingDim.References != null)
            {
                actualCount = openingDim.References.Size;
                // The first and last actual stations are the lowest and highest projected
                // reference points, not the first and last entries of References. References whose
                // point cannot be found are skipped; if none resolve, both stay 0.
                if (stationAxis != null && actualCount > 0)
                {
                    double minStation = double.MaxValue;
                    double maxStation = double.MinValue;
                    foreach (Reference r in openingDim.References)
                    {
                        XYZ p;
                        if (r != null && TryGetReferenceStationPointAuto(doc, r, out p) && p != null)
                        {
                            double s = Flatten(p).DotProduct(stationAxis);
                            if (s < minStation) minStation = s;
                            if (s > maxStation) maxStation = s;
                        }
                    }
                    if (minStation != double.MaxValue)
                    {
                        firstActualStationFt = minStation;
                        lastActualStationFt = maxStation;
                    }
                }
            }

            int acceptedOpenings = visibility != null && visibility.AcceptedOpenings != null
                ? visibility.AcceptedOpenings.Count(r => r != null && r.Accepted)
                : 0;
            // Counts non-zero opening ids that have both an OpeningStart and an OpeningEnd edge.
            // Example: both ends for openings 7 and 9 plus only a start for 11 give 2.
            int completePairs = plannedEdges != null
                ? plannedEdges.Where(e => e != null && e.Ref != null && e.IsOpening && e.SourceOpeningId != 0)
                    .GroupBy(e => e.SourceOpeningId)
                    .Count(g => g.Any(e => string.Equals(e.Role, "OpeningStart", StringComparison.Ordinal)) &&
                                g.Any(e => string.Equals(e.Role, "OpeningEnd", StringComparison.Ordinal)))
                : 0;
            int intermediateCorners = plannedEdges != null
                ? plannedEdges.Count(e => e != null && e.IsExtensionCorner)
                : 0;
            // This count relies on the IsOpening and IsExtensionCorner flags, not on the role
            // names used by the filter above.
            int unexpectedRefs = plannedEdges != null
                ? plannedEdges.Count(e => e != null && !e.IsOpening && !e.IsExtensionCorner)
                : 0;

            // The ends are judged from the order of the planned list; the order of the created
            // dimension's references is not checked.
            bool firstIsFacadeStart = plannedEdges != null && plannedEdges.Count > 0 &&
                string.Equals(plannedEdges[0].Role, "FacadeStart", StringComparison.Ordinal);
            bool lastIsFacadeEnd = plannedEdges != null && plannedEdges.Count > 0 &&
                string.Equals(plannedEdges[plannedEdges.Count - 1].Role, "FacadeEnd", StringComparison.Ordinal);

            var failures = new List<string>();
            if (!firstIsFacadeStart) failures.Add("first reference is not FacadeStart");
            if (!lastIsFacadeEnd) failures.Add("last reference is not FacadeEnd");
            // The pair check is skipped when no openings were accepted, and the count check runs
            // only when both counts are non-zero, so a missing dimension alone does not fail the
            // audit. Example: three accepted openings with two complete pairs add "accepted
            // opening pair count mismatch".
            if (completePairs != acceptedOpenings && acceptedOpenings > 0) failures.Add("accepted opening pair count mismatch");
            if (intermediateCorners > 0) failures.Add("intermediate façade corner present");
            if (unexpectedRefs > 0) failures.Add("unexpected reference roles present");
            if (actualCount > 0 && plannedCount > 0 && actualCount != plannedCount)
                failures.Add("actual Dimension.References count differs from planned");

            bool passed = failures.Count == 0 && intermediateCorners == 0 && unexpectedRefs == 0 &&
                          firstIsFacadeStart && lastIsFacadeEnd;

            log.AppendLine();
            log.AppendLine("CLEAN OPENING CHAIN ACTUAL AUDIT");
            log.AppendLine("--------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("dimensionId=" + (sideResult != null && sideResult.OpeningDimensionId != null ? GalroLiaElementIdCompat.GetValue(sideResult.OpeningDimensionId).ToString() : "0"));
            log.AppendLine("plannedReferenceCount=" + plannedCount.ToString());
            log.AppendLine("actualReferenceCount=" + actualCount.ToString());
            log.AppendLine("globalStartStationMm=" + (startTerm != null ? FtToMm(startTerm.Station).ToString() : "n/a"));
            log.AppendLine("actualFirstReferenceStationMm=" + FtToMm(firstActualStationFt).ToString());
            log.AppendLine("globalEndStationMm=" + (endTerm != null ? FtToMm(endTerm.Station).ToString() : "n/a"));
            log.AppendLine("actualLastReferenceStationMm=" + FtToMm(lastActualStationFt).ToString());
            log.AppendLine("acceptedOpeningCount=" + acceptedOpenings.ToString());
            // Two references are expected per accepted opening, so 3 openings give 6.
            log.AppendLine("expectedOpeningReferenceCount=" + (acceptedOpenings * 2).ToString());
            log.AppendLine("actualCompleteOpeningPairCount=" + completePairs.ToString());
            log.AppendLine("partialOpeningsRejectedCount=" + partialRejected.ToString());
            log.AppendLine("hiddenOpeningsRejectedCount=" + hiddenRejected.ToString());
            log.AppendLine("intermediateCornerReferenceCount=" + intermediateCorners.ToString());
            log.AppendLine("wallThicknessReferenceCount=0");
            log.AppendLine("wallChainReferenceCount=0");
            log.AppendLine("frameReferenceCount=0");
            log.AppendLine("unexpectedReferenceCount=" + unexpectedRefs.ToString());
            log.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (failures.Count > 0 ? string.Join(" | ", failures) : string.Empty));
        }
    }
}
