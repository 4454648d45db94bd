/*
 * Builds one Revit linear dimension that chains a facade's two terminal references with the start
 * and end edges of the openings between them, and writes a plain-text trace of each step into a
 * shared StringBuilder report. CreateOpeningChainDimension calls TryBuildOpeningChain, which
 * checks the terminals, keeps opening edges whose stations fall inside the terminal range, and
 * passes the entries to NormalizeOpeningChain to be sorted, deduplicated and given back their
 * facade terminals. The resulting chain is logged and then handed to NewDimension as a
 * ReferenceArray. Most logging methods return early when the report is null. The rest of the file
 * holds geometry and wall helpers (solids, vertical extents, wall direction, level test, dimension
 * line placement) and a trace of a single curtain opening.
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
    public partial class FullStackDimensionCommandV5 : IExternalCommand
    {
        /// <summary>
        /// Appends the overall start and end terminals to the report as element id, station passed
        /// through FeetToMm, and stable representation. A null reference prints an empty id, and an
        /// empty representation where none can be obtained.
        /// </summary>
        private static void LogOverallTerminalReferences(
            Document doc,
            StringBuilder report,
            Reference startReference,
            double startStation,
            Reference endReference,
            double endStation)
        {
            // With no report there is nothing to write, so the method does nothing.
            if (report == null) return;

            report.AppendLine();
            report.AppendLine("OVERALL TERMINAL REFERENCES");
            report.AppendLine("---------------------------");
            // Only the id is guarded here; a null reference still reaches StableRepresentation,
            // which returns null for it and so prints empty.
            report.AppendLine("overallStartReferenceElementId=" + (startReference != null ? GalroLiaElementIdCompat.GetValue(startReference.ElementId).ToString() : ""));
            report.AppendLine("overallStartStationMm=" + FeetToMm(startStation).ToString());
            report.AppendLine("overallStartStableRepresentation=" + (StableRepresentation(doc, startReference) ?? string.Empty));
            report.AppendLine("overallEndReferenceElementId=" + (endReference != null ? GalroLiaElementIdCompat.GetValue(endReference.ElementId).ToString() : ""));
            report.AppendLine("overallEndStationMm=" + FeetToMm(endStation).ToString());
            report.AppendLine("overallEndStableRepresentation=" + (StableRepresentation(doc, endReference) ?? string.Empty));
        }

        /// <summary>
        /// Returns the number of dimensions created, which is 1 on success and 0 on any failure.
        /// The out flags let the caller tell apart a chain that could not be built, a NewDimension
        /// call that returned null or an invalid object, and one that threw.
        /// </summary>
        private static int CreateOpeningChainDimension(
            Document doc,
            ViewPlan view,
            Line dimensionLine,
            List<OpeningCandidate> openings,
            Reference overallStartReference,
            Reference overallEndReference,
            double overallStartStation,
            double overallEndStation,
            XYZ overallStartPoint,
            XYZ overallEndPoint,
            StringBuilder report,
            out ElementId dimensionId,
            out string? failureReason,
            out bool newDimensionAttempted,
            out bool invalidDimensionReturned,
            out string? exceptionMessage)
        {
            // Every out value is reset first, so an early return never leaves a flag or id from an
            // earlier call.
            failureReason = null;
            dimensionId = ElementId.InvalidElementId;
            newDimensionAttempted = false;
            invalidDimensionReturned = false;
            exceptionMessage = null;

            List<ChainReference> chain;
            // When the chain cannot be built, failureReason comes from TryBuildOpeningChain and
            // newDimensionAttempted stays false.
            if (!TryBuildOpeningChain(doc, openings, overallStartReference, overallEndReference,
                    overallStartStation, overallEndStation, overallStartPoint, overallEndPoint,
                    report, out chain, out failureReason))
                return 0;

            // The chain and its coverage are logged before the count check, so a chain that is too
            // short still appears in the report.
            LogOpeningChain(doc, chain, report);
            LogOpeningChainCoverage(doc, chain, openings, report);

            // A Revit linear dimension needs at least two references, so a shorter chain is
            // rejected without calling the API.
            if (chain.Count < 2)
            {
                failureReason = "Architectural opening chain has fewer than two references.";
                return 0;
            }

            // The ReferenceArray takes the chain's order, which is ascending station after
            // normalization, so adjacent references become adjacent dimension segments.
            var references = new ReferenceArray();
            foreach (var entry in chain)
                references.Append(entry.Reference);

            // Set before the try so it stays true even when NewDimension throws.
            newDimensionAttempted = true;
            try
            {
                Dimension dimension = doc.Create.NewDimension(view, dimensionLine, references);
                if (dimension == null)
                {
                    invalidDimensionReturned = true;
                    failureReason = "NewDimension returned null for opening chain ReferenceArray.";
                    return 0;
                }

                // A returned object can still be unusable, so the id and IsValidObject are checked
                // before the id is handed back.
                if (dimension.Id == null || dimension.Id == ElementId.InvalidElementId || !dimension.IsValidObject)
                {
                    invalidDimensionReturned = true;
                    failureReason = "NewDimension returned an invalid Dimension object (opening chain).";
                    return 0;
                }

                dimensionId = dimension.Id;
                return 1;
            }
            catch (Exception ex)
            {
                // The raw message is kept on its own and also folded into failureReason, which
                // gives callers a short reason and the exception text separately.
                exceptionMessage = ex.Message;
                failureReason = "Opening chain ReferenceArray rejected by Revit: " + ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Assembles the unnormalized list of facade terminals and in-range opening edges,
        /// normalizes it, and confirms the result still starts and ends on the expected terminals.
        /// On false, chain is empty and failureReason is set.
        /// </summary>
        private static bool TryBuildOpeningChain(
            Document doc,
            List<OpeningCandidate> openings,
            Reference overallStartReference,
            Reference overallEndReference,
            double overallStartStation,
            double overallEndStation,
            XYZ overallStartPoint,
            XYZ overallEndPoint,
            StringBuilder report,
            out List<ChainReference> chain,
            out string? failureReason)
        {
            chain = new List<ChainReference>();
            failureReason = null;

            // Both terminals are required; every later step dereferences them.
            if (overallStartReference == null || overallEndReference == null)
            {
                failureReason = "Overall terminal references unavailable.";
                return false;
            }

            // The opening terminals are taken straight from the overall terminals. The match check
            // below therefore fails only when a stable representation cannot be obtained and comes
            // back empty.
            Reference openingStartReference = overallStartReference;
            Reference openingEndReference = overallEndReference;
            double openingStartStation = overallStartStation;
            double openingEndStation = overallEndStation;
            XYZ openingStartPoint = overallStartPoint;
            XYZ openingEndPoint = overallEndPoint;

            string overallStartRepresentation = StableRepresentation(doc, overallStartReference) ?? string.Empty;
            string overallEndRepresentation = StableRepresentation(doc, overallEndReference) ?? string.Empty;
            string openingStartRepresentation = StableRepresentation(doc, openingStartReference) ?? string.Empty;
            string openingEndRepresentation = StableRepresentation(doc, openingEndReference) ?? string.Empty;

            // An empty representation never counts as a match, even when both sides are empty,
            // because two empty strings cannot show that two references are the same.
            bool startMatches = string.Equals(openingStartRepresentation, overallStartRepresentation, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(openingStartRepresentation);
            bool endMatches = string.Equals(openingEndRepresentation, overallEndRepresentation, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(openingEndRepresentation);

            // The station differences logged here are 0 while the opening terminals are copies of
            // the overall ones.
            if (report != null)
            {
                report.AppendLine();
                report.AppendLine("OPENING TERMINAL REFERENCES");
                report.AppendLine("---------------------------");
                report.AppendLine("openingStartReferenceElementId=" + GalroLiaElementIdCompat.GetValue(openingStartReference.ElementId).ToString());
                report.AppendLine("openingStartStationMm=" + FeetToMm(openingStartStation).ToString());
                report.AppendLine("openingStartStableRepresentation=" + openingStartRepresentation);
                report.AppendLine("openingEndReferenceElementId=" + GalroLiaElementIdCompat.GetValue(openingEndReference.ElementId).ToString());
                report.AppendLine("openingEndStationMm=" + FeetToMm(openingEndStation).ToString());
                report.AppendLine("openingEndStableRepresentation=" + openingEndRepresentation);
                report.AppendLine("startReferenceMatchesOverall=" + (startMatches ? "yes" : "no"));
                report.AppendLine("endReferenceMatchesOverall=" + (endMatches ? "yes" : "no"));
                report.AppendLine("startStationDifferenceMm=" + FeetToMm(Math.Abs(openingStartStation - overallStartStation)).ToString());
                report.AppendLine("endStationDifferenceMm=" + FeetToMm(Math.Abs(openingEndStation - overallEndStation)).ToString());
            }

            // A terminal without a representation would defeat the representation checks after
            // normalization, so the chain is abandoned here instead.
            if (!startMatches || !endMatches)
            {
                failureReason = "Opening terminal reference does not match overall terminal reference";
                if (report != null)
                    report.AppendLine(failureReason);
                return false;
            }

            // The range is ordered, so openings are tested the same way whichever terminal has the
            // smaller station.
            double rangeMin = Math.Min(overallStartStation, overallEndStation);
            double rangeMax = Math.Max(overallStartStation, overallEndStation);
            // The same EdgeDedupTolFt that merges close edges also widens the accepted range at
            // both ends.
            double tolerance = EdgeDedupTolFt;

            double firstStation, lastStation;
            Reference firstReference, lastReference;
            XYZ firstPoint, lastPoint;
            // The chain is always built from low station to high. When the overall start has the
            // larger station the terminals are swapped, so FacadeStart always carries the smaller
            // station.
            if (overallStartStation <= overallEndStation)
            {
                firstStation = openingStartStation;
                lastStation = openingEndStation;
                firstReference = openingStartReference;
                lastReference = openingEndReference;
                firstPoint = openingStartPoint;
                lastPoint = openingEndPoint;
            }
            else
            {
                firstStation = openingEndStation;
                lastStation = openingStartStation;
                firstReference = openingEndReference;
                lastReference = openingStartReference;
                firstPoint = openingEndPoint;
                lastPoint = openingStartPoint;
            }

            // The FacadeStart entry goes first, then each accepted opening's two edges, then
            // FacadeEnd. Order here is only provisional, since normalization sorts by station.
            var entries = new List<ChainReference>();
            entries.Add(new ChainReference
            {
                Reference = firstReference,
                Station = firstStation,
                Point = firstPoint,
                SourceElementId = firstReference.ElementId,
                OpeningType = "Facade",
                Role = "FacadeStart",
                IsStartSide = true,
                IsFallback = false,
                IsFacadeTerminal = true,
                IsOpeningEdge = false
            });

            // A null openings list gives a chain of just the two facade terminals.
            if (openings != null)
            {
                foreach (var opening in openings)
                {
                    // An opening needs both edge references and must be flagged eligible with
                    // usable references; otherwise it is skipped without any report line.
                    if (opening == null || !opening.IsEligible || !opening.HasUsableReferences
                        || opening.StartReference == null || opening.EndReference == null)
                        continue;

                    // Each edge is tested on its own. With terminals at 0 and 30 ft, an opening at
                    // 10 to 14 passes, while one whose end lies past 30 plus tolerance is logged
                    // as rejected.
                    bool startInRange = opening.StartStation >= rangeMin - tolerance && opening.StartStation <= rangeMax + tolerance;
                    bool endInRange = opening.EndStation >= rangeMin - tolerance && opening.EndStation <= rangeMax + tolerance;

                    if (!startInRange && report != null)
                        report.AppendLine("RejectedOpeningEdgeOutsideOverallRange=sourceElementId=" + GalroLiaElementIdCompat.GetValue(opening.SourceElementId).ToString() + " role=OpeningStart stationMm=" + FeetToMm(opening.StartStation).ToString());
                    if (!endInRange && report != null)
                        report.AppendLine("RejectedOpeningEdgeOutsideOverallRange=sourceElementId=" + GalroLiaElementIdCompat.GetValue(opening.SourceElementId).ToString() + " role=OpeningEnd stationMm=" + FeetToMm(opening.EndStation).ToString());

                    // Openings are kept whole: if either edge is outside the range, neither edge
                    // enters the chain, so the chain never holds a lone start or end.
                    if (!startInRange || !endInRange)
                        continue;

                    // Both edges of an opening share one fallback flag, set if the opening used
                    // either kind of fallback.
                    bool fallback = opening.UsesFallbackReference || opening.UsesMarkerFallback;
                    entries.Add(new ChainReference
                    {
                        Reference = opening.StartReference,
                        Station = opening.StartStation,
                        Point = opening.StartPoint,
                        SourceElementId = opening.SourceElementId,
                        OpeningType = opening.OpeningType,
                        Role = "OpeningStart",
                        IsStartSide = true,
                        IsFallback = fallback,
                        IsFacadeTerminal = false,
                        IsOpeningEdge = true
                    });
                    entries.Add(new ChainReference
                    {
                        Reference = opening.EndReference,
                        Station = opening.EndStation,
                        Point = opening.EndPoint,
                        SourceElementId = opening.SourceElementId,
                        OpeningType = opening.OpeningType,
                        Role = "OpeningEnd",
                        IsStartSide = false,
                        IsFallback = fallback,
                        IsFacadeTerminal = false,
                        IsOpeningEdge = true
                    });
                }
            }

            // FacadeEnd carries the larger terminal station after the swap above.
            entries.Add(new ChainReference
            {
                Reference = lastReference,
                Station = lastStation,
                Point = lastPoint,
                SourceElementId = lastReference.ElementId,
                OpeningType = "Facade",
                Role = "FacadeEnd",
                IsStartSide = false,
                IsFallback = false,
                IsFacadeTerminal = true,
                IsOpeningEdge = false
            });

            // Normalization can drop entries, so the count is checked again.
            chain = NormalizeOpeningChain(doc, entries);
            if (chain.Count < 2)
            {
                failureReason = "Architectural opening chain has fewer than two references.";
                return false;
            }

            // An opening edge up to the tolerance outside the range can sort before FacadeStart or
            // after FacadeEnd. For example, an edge at minus half the tolerance sorts ahead of a
            // FacadeStart at 0, so this check then fails.
            string chainFirstRepresentation = StableRepresentation(doc, chain[0].Reference) ?? string.Empty;
            string chainLastRepresentation = StableRepresentation(doc, chain[chain.Count - 1].Reference) ?? string.Empty;
            string expectedFirstRepresentation = StableRepresentation(doc, firstReference) ?? string.Empty;
            string expectedLastRepresentation = StableRepresentation(doc, lastReference) ?? string.Empty;

            if (!string.Equals(chainFirstRepresentation, expectedFirstRepresentation, StringComparison.Ordinal)
                || !string.Equals(chainLastRepresentation, expectedLastRepresentation, StringComparison.Ordinal))
            {
                failureReason = "Opening terminal reference does not match overall terminal reference";
                if (report != null)
                    report.AppendLine(failureReason);
                // The chain is cleared so a caller that ignores the false result cannot dimension
                // a chain with the wrong terminals.
                chain = new List<ChainReference>();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sorts the entries by station, breaking ties by RoleOrder, then drops repeated references
        /// and close entries that are neither terminals nor opening edges. Finally it puts back any
        /// facade terminal lost along the way and sorts again.
        /// </summary>
        private static List<ChainReference> NormalizeOpeningChain(Document doc, List<ChainReference> entries)
        {
            // Entries with no reference are dropped first, so they never reach the dimension or
            // the terminal restore.
            List<ChainReference> ordered = entries
                .Where(e => e != null && e.Reference != null)
                .OrderBy(e => e.Station)
                .ThenBy(e => RoleOrder(e.Role))
                .ToList();

            var result = new List<ChainReference>();
            // Tracks stable representations already kept. The first entry in sorted order wins, so
            // the lower station, or the earlier role at the same station, keeps a shared
            // reference.
            var seenRepresentations = new HashSet<string>();

            foreach (var entry in ordered)
            {
                string? representation = StableRepresentation(doc, entry.Reference);
                // An entry whose representation cannot be obtained is never treated as a duplicate
                // by representation; only the station test below can drop it.
                if (!string.IsNullOrEmpty(representation) && !seenRepresentations.Add(representation))
                    continue;

                // Finds the first entry already kept whose station lies within EdgeDedupTolFt of
                // this one.
                ChainReference? nearby = null;
                for (int i = 0; i < result.Count; i++)
                {
                    if (Math.Abs(result[i].Station - entry.Station) <= EdgeDedupTolFt)
                    {
                        nearby = result[i];
                        break;
                    }
                }

                // With nothing within tolerance, the entry is kept whatever its role.
                if (nearby == null)
                {
                    result.Add(entry);
                    continue;
                }

                string? nearbyRepresentation = StableRepresentation(doc, nearby.Reference);
                bool sameReference = !string.IsNullOrEmpty(representation)
                    && string.Equals(representation, nearbyRepresentation, StringComparison.Ordinal);
                // Two close entries both stay when their references differ and either one is a
                // facade terminal or an opening edge. So two edges 1 mm apart both stay, and the
                // dimension shows a tiny segment between them. A close entry with neither flag is
                // dropped.
                if (!sameReference && (entry.IsFacadeTerminal || entry.IsOpeningEdge || nearby.IsFacadeTerminal || nearby.IsOpeningEdge))
                    result.Add(entry);
            }

            // If a facade terminal was skipped because an earlier entry shared its reference, it
            // is added back here, and that reference then appears twice in the chain.
            EnsureFacadeTerminal(doc, ordered, result, true);
            EnsureFacadeTerminal(doc, ordered, result, false);

            // Sorted again because the restored terminals were added at the end of the list.
            return result
                .OrderBy(e => e.Station)
                .ThenBy(e => RoleOrder(e.Role))
                .ToList();
        }

        /// <summary>
        /// Gives the tie order for entries at equal stations: FacadeStart, OpeningStart,
        /// OpeningEnd, FacadeEnd, then any other role. For two openings meeting at 12 ft, the
        /// second one's start sorts before the first one's end.
        /// </summary>
        private static int RoleOrder(string role)
        {
            if (string.Equals(role, "FacadeStart", StringComparison.Ordinal)) return 0;
            if (string.Equals(role, "OpeningStart", StringComparison.Ordinal)) return 1;
            if (string.Equals(role, "OpeningEnd", StringComparison.Ordinal)) return 2;
            if (string.Equals(role, "FacadeEnd", StringComparison.Ordinal)) return 3;
            return 4;
        }

        /// <summary>
        /// Adds the first source entry with the FacadeStart or FacadeEnd role to result, but only
        /// when result has no entry with that role. It does nothing if the source has none either.
        /// </summary>
        private static void EnsureFacadeTerminal(Document doc, List<ChainReference> source, List<ChainReference> result, bool start)
        {
            string role = start ? "FacadeStart" : "FacadeEnd";
            if (result.Any(e => e != null && string.Equals(e.Role, role, StringComparison.Ordinal)))
                return;

            // The source is the filtered, sorted list, so the terminal added always has a non-null
            // reference.
            ChainReference? terminal = source.FirstOrDefault(e => e != null && string.Equals(e.Role, role, StringComparison.Ordinal));
            if (terminal == null)
                return;

            result.Add(terminal);
        }

        /// <summary>
        /// Writes the final chain to the report, one block per entry, followed by one block per
        /// segment between neighbouring entries. Null entries print empty fields rather than
        /// throwing.
        /// </summary>
        private static void LogOpeningChain(Document doc, List<ChainReference> chain, StringBuilder report)
        {
            if (report == null) return;

            report.AppendLine();
            report.AppendLine("FINAL ARCHITECTURAL OPENING CHAIN");
            report.AppendLine("---------------------------------");
            // The count prints 0 for a null chain, and the method stops there without any entry or
            // segment blocks.
            report.AppendLine("referenceCount=" + (chain == null ? 0 : chain.Count).ToString());
            if (chain == null) return;

            for (int i = 0; i < chain.Count; i++)
            {
                ChainReference entry = chain[i];
                report.AppendLine("index=" + i.ToString());
                report.AppendLine("role=" + (entry == null ? "" : entry.Role ?? string.Empty));
                report.AppendLine("stationMm=" + (entry != null ? FeetToMm(entry.Station).ToString() : ""));
                report.AppendLine("sourceElementId=" + (entry != null && entry.SourceElementId != null ? GalroLiaElementIdCompat.GetValue(entry.SourceElementId).ToString() : ""));
                report.AppendLine("openingType=" + (entry == null ? "" : entry.OpeningType ?? string.Empty));

                // The id defaults to 0 and the representation to empty when the entry, its
                // reference or the document is missing, or when reading the id throws.
                long referenceElementId = 0L;
                string representation = string.Empty;
                if (entry != null && entry.Reference != null && doc != null)
                {
                    try
                    {
                        referenceElementId = GalroLiaElementIdCompat.GetValue(entry.Reference.ElementId);
                    }
                    catch
                    {
                        referenceElementId = 0L;
                    }
                    representation = StableRepresentation(doc, entry.Reference) ?? string.Empty;
                }
                report.AppendLine("referenceElementId=" + referenceElementId.ToString());
                report.AppendLine("stableRepresentation=" + representation);
            }

            report.AppendLine();
            report.AppendLine("OPENING CHAIN SEGMENTS");
            report.AppendLine("----------------------");
            // There is one segment fewer than there are entries, so a chain of n references logs
            // n-1 segments.
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                ChainReference segmentStart = chain[i];
                ChainReference segmentEnd = chain[i + 1];
                // The length is the station difference of neighbours. It is not negative for a
                // normalized chain, and is 0 when either neighbour is null.
                double length = segmentEnd != null && segmentStart != null ? segmentEnd.Station - segmentStart.Station : 0d;

                report.AppendLine("segmentIndex=" + i.ToString());
                report.AppendLine("startRole=" + (segmentStart == null ? "" : segmentStart.Role ?? string.Empty));
                report.AppendLine("endRole=" + (segmentEnd == null ? "" : segmentEnd.Role ?? string.Empty));
                report.AppendLine("startStationMm=" + (segmentStart != null ? FeetToMm(segmentStart.Station).ToString() : ""));
                report.AppendLine("endStationMm=" + (segmentEnd != null ? FeetToMm(segmentEnd.Station).ToString() : ""));
                report.AppendLine("lengthMm=" + FeetToMm(length).ToString());
            }
        }

        /// <summary>
        /// Wrapper that writes the same report blocks as LogOpeningChain.
        /// </summary>
        private static void WriteOpeningChainReport(Document doc, List<ChainReference> chain, StringBuilder report)
        {
            LogOpeningChain(doc, chain, report);
        }

        /// <summary>
        /// Wrapper that gives the same result as NormalizeOpeningChain.
        /// </summary>
        private static List<ChainReference> BuildOrderedOpeningChain(Document doc, List<ChainReference> entries)
        {
            return NormalizeOpeningChain(doc, entries);
        }

        private static void ProcessViewElements(Document doc, ViewPlan view, List<ElementId> elementIds)
        {
        }

        /// <summary>
        /// Walks a geometry tree depth first and adds each solid that has faces and positive
        /// volume, paired with the transform that maps it to model space. Geometry instances are
        /// descended with their transforms composed.
        /// </summary>
        private static void CollectSolids(
            GeometryElement geometry,
            Transform transform,
            List<Tuple<Solid, Transform>> solids,
            HashSet<long> seen)
        {
            if (geometry == null || solids == null) return;
            // A null transform is treated as identity so top-level solids pair with a usable
            // transform.
            if (transform == null) transform = Transform.Identity;
            // A null seen set is replaced by a new one that is passed down the recursion, so dedup
            // still holds for this whole walk.
            if (seen == null) seen = new HashSet<long>();

            foreach (GeometryObject geometryObject in geometry)
            {
                var solid = geometryObject as Solid;
                if (solid != null)
                {
                    try
                    {
                        // Solids whose faces or volume cannot be read, or that are empty or have
                        // volume at most 1e-09, are skipped.
                        if (solid.Faces == null || solid.Faces.Size == 0)
                            continue;
                        if (solid.Volume <= 1e-09)
                            continue;
                    }
                    catch
                    {
                        continue;
                    }

                    // Dedup uses the solid's hash code, so one solid reached twice in the walk is
                    // added only once, with the transform of its first path.
                    int hash = solid.GetHashCode();
                    if (seen.Add(hash))
                        solids.Add(Tuple.Create(solid, transform));
                    continue;
                }

                var instance = geometryObject as GeometryInstance;
                if (instance == null) continue;

                GeometryElement? instanceGeometry = null;
                try
                {
                    // Symbol geometry is in the family's own coordinates, which is why the
                    // instance transform is composed below before recursing.
                    instanceGeometry = instance.GetSymbolGeometry();
                }
                catch
                {
                    instanceGeometry = null;
                }
                if (instanceGeometry == null) continue;

                Transform nested = transform;
                try
                {
                    // The parent transform is applied after the instance transform, so a nested
                    // point maps through the instance first and then the parent.
                    if (instance.Transform != null)
                        nested = transform.Multiply(instance.Transform);
                }
                catch
                {
                    nested = transform;
                }
                // The same seen set is shared across levels, so dedup spans the whole tree.
                CollectSolids(instanceGeometry, nested, solids, seen);
            }
        }

        /// <summary>
        /// Returns the face area and the lowest and highest Z of its edge curves after the
        /// transform. The extent uses only each curve's two end points, and all outputs stay 0 when
        /// nothing can be read.
        /// </summary>
        private static void GetFaceVerticalExtent(PlanarFace face, Transform transform, out double minZ, out double maxZ, out double area)
        {
            minZ = 0d;
            maxZ = 0d;
            area = 0d;
            try
            {
                area = face.Area;
            }
            catch
            {
                area = 0d;
            }

            // The first point sets both bounds, so the result does not lean toward the 0 start
            // values.
            bool hasPoint = false;
            IList<CurveLoop>? loops = null;
            try
            {
                loops = face.GetEdgesAsCurveLoops();
            }
            catch
            {
                loops = null;
            }
            // With no edge loops, minZ and maxZ stay 0 while area may still hold a value.
            if (loops == null) return;

            // A null transform means the face is already in model coordinates.
            Transform effective = transform ?? Transform.Identity;
            foreach (CurveLoop loop in loops)
            {
                if (loop == null) continue;
                foreach (Curve curve in loop)
                {
                    try
                    {
                        // A curve whose end points or transform fail is skipped, so the extent
                        // covers only the curves that could be read.
                        XYZ p0 = effective.OfPoint(curve.GetEndPoint(0));
                        XYZ p1 = effective.OfPoint(curve.GetEndPoint(1));
                        if (!hasPoint)
                        {
                            minZ = Math.Min(p0.Z, p1.Z);
                            maxZ = Math.Max(p0.Z, p1.Z);
                            hasPoint = true;
                        }
                        else
                        {
                            minZ = Math.Min(minZ, Math.Min(p0.Z, p1.Z));
                            maxZ = Math.Max(maxZ, Math.Max(p0.Z, p1.Z));
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Gives the element's Z range from its bounding box, trying the view's box first and then
        /// the model box.
        /// </summary>
        private static void GetElementVerticalExtent(Element element, ViewPlan view, out double minZ, out double maxZ)
        {
            minZ = 0d;
            // When neither box is available the default range of 0 to 10 is returned unchanged.
            maxZ = 10d;
            BoundingBoxXYZ? box = null;
            try
            {
                box = element.get_BoundingBox(view);
            }
            catch
            {
                box = null;
            }
            if (box == null)
            {
                try
                {
                    box = element.get_BoundingBox(null);
                }
                catch
                {
                    box = null;
                }
            }
            // Min and max are ordered again so a box with swapped corners still gives minZ at most
            // maxZ.
            if (box != null && box.Min != null && box.Max != null)
            {
                minZ = Math.Min(box.Min.Z, box.Max.Z);
                maxZ = Math.Max(box.Min.Z, box.Max.Z);
            }
        }

        /// <summary>
        /// Succeeds only for walls located by a straight line; arc walls and walls without a
        /// location curve return false with line null.
        /// </summary>
        private static bool TryGetWallLine(Wall wall, out Line? line)
        {
            line = null;
            if (wall == null) return false;
            var locationCurve = wall.Location as LocationCurve;
            if (locationCurve == null) return false;
            line = locationCurve.Curve as Line;
            return line != null;
        }

        /// <summary>
        /// Gives the wall's plan direction as a unit vector from its location start to its end.
        /// </summary>
        private static bool TryGetWallDirection(Wall wall, out XYZ? direction)
        {
            direction = null;
            Line? line;
            if (!TryGetWallLine(wall, out line) || line == null)
                return false;

            XYZ vector = line.GetEndPoint(1) - line.GetEndPoint(0);
            // Z is dropped so a sloped location line still gives a horizontal direction.
            vector = new XYZ(vector.X, vector.Y, 0d);
            // A line with no plan length, vertical or degenerate, has no direction and fails.
            if (vector.GetLength() < 1e-09)
                return false;

            direction = vector.Normalize();
            return true;
        }

        /// <summary>
        /// Returns true when the wall's bounding box comes within 2 ft of the view level's
        /// elevation.
        /// </summary>
        private static bool IsWallOnViewLevel(Wall wall, ViewPlan view)
        {
            // Every case that cannot be judged returns true: a missing wall, view, level or box,
            // or an exception. So a wall is kept unless it is shown to be off the level.
            if (wall == null || view == null) return true;
            try
            {
                Level level = view.GenLevel;
                if (level == null) return true;

                double elevation = level.Elevation;
                BoundingBoxXYZ box = wall.get_BoundingBox(view) ?? wall.get_BoundingBox(null);
                if (box == null || box.Min == null || box.Max == null)
                    return true;

                // Example: level at 10 ft. A wall spanning 11 to 20 passes, while one spanning
                // 12.5 to 20 fails because its bottom is above 12.
                return box.Min.Z <= elevation + 2d && box.Max.Z >= elevation - 2d;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Endpoints may be given in either order. Tolerance widens the test on both sides, so
        /// ranges that touch or miss by less than the tolerance still count as overlapping.
        /// </summary>
        private static bool RangesOverlap(double a0, double a1, double b0, double b1, double tolerance)
        {
            double aMin = Math.Min(a0, a1);
            double aMax = Math.Max(a0, a1);
            double bMin = Math.Min(b0, b1);
            double bMax = Math.Max(b0, b1);
            // Example: 0 to 5 against 6 to 8 with tolerance 1 gives 5 >= 5 and 0 <= 9, so the
            // ranges overlap.
            return aMax >= bMin - tolerance && aMin <= bMax + tolerance;
        }

        /// <summary>
        /// Projects the point onto Z = 0; null stays null.
        /// </summary>
        private static XYZ? Flatten(XYZ point)
        {
            if (point == null) return null;
            return new XYZ(point.X, point.Y, 0d);
        }

        /// <summary>
        /// Returns the reference's stable string, or null for a null document, a null reference or
        /// a conversion that throws. The callers in this file turn null into an empty string.
        /// </summary>
        private static string? StableRepresentation(Document doc, Reference reference)
        {
            if (doc == null || reference == null) return null;
            try
            {
                return reference.ConvertToStableRepresentation(doc);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Places a plan line parallel to the direction, spanning the stations of the first and
        /// last points as given, shifted along the normal by the offset. The list must not be
        /// empty.
        /// </summary>
        private static Line CreateDimensionLine(List<StationPoint> points, XYZ direction, XYZ normal, double offset)
        {
            double startStation = points[0].Station;
            double endStation = points[points.Count - 1].Station;
            // Only the first point fixes the line's position across the direction; the stations
            // fix its position along it.
            XYZ origin = Flatten(points[0].Point)!;
            // Removing the origin's component along the direction leaves its perpendicular part.
            // Stations are then measured from the world origin along the direction, which must be
            // a unit vector for this to hold.
            XYZ baseline = origin - direction * origin.DotProduct(direction);
            // Example: direction (1,0,0), first point (3,5), stations 2 and 8, normal (0,1,0),
            // offset 1 gives baseline (0,5,0) and a line from (2,6,0) to (8,6,0).
            XYZ start = baseline + direction * startStation + normal * offset;
            XYZ end = baseline + direction * endStation + normal * offset;
            // When both stations are equal the line is stretched by 1 along the direction, because
            // Line.CreateBound rejects a line that is too short.
            if ((end - start).GetLength() < 1e-06)
                end = start + direction * 1d;
            return Line.CreateBound(start, end);
        }

        /// <summary>
        /// Moves both end points by the same vector, so the length and orientation stay as they
        /// were.
        /// </summary>
        private static Line OffsetLine(Line line, XYZ direction, double distance)
        {
            XYZ shift = direction * distance;
            return Line.CreateBound(line.GetEndPoint(0) + shift, line.GetEndPoint(1) + shift);
        }

        /// <summary>
        /// Writes a trace of one curtain opening: approximate and resolved extents, reference
        /// attempts and method, terminal references, distance of the references from the location
        /// endpoints, adjacent wall ids, and scope.
        /// </summary>
        private static void LogCurtainReferenceOwnership(Document doc, List<OpeningCandidate> openings, string scope, StringBuilder report)
        {
            // Reports only the opening whose source element id equals TraceElementIdB. Any
            // other set of openings writes nothing.
            if (doc == null || openings == null || report == null) return;

            // The first match wins, so repeated openings with the same source id report only once.
            OpeningCandidate? curtain = null;
            foreach (var opening in openings)
            {
                if (opening != null && opening.SourceElementId != null
                    && GalroLiaElementIdCompat.GetValue(opening.SourceElementId) == TraceElementIdB)
                {
                    curtain = opening;
                    break;
                }
            }
            if (curtain == null) return;

            report.AppendLine();
            report.AppendLine("=== GW05 CURTAIN REFERENCE OWNERSHIP ===");
            report.AppendLine("CurtainWallId=" + GalroLiaElementIdCompat.GetValue(curtain.SourceElementId).ToString());
            report.AppendLine("ApproximateStartMm=" + FeetToMm(curtain.ApproximateStart).ToString());
            report.AppendLine("ApproximateEndMm=" + FeetToMm(curtain.ApproximateEnd).ToString());
            report.AppendLine("ApproximateWidthMm=" + FeetToMm(curtain.ApproximateEnd - curtain.ApproximateStart).ToString());

            // This call changes the opening, setting its authoritative extents, so the approximate
            // values logged above are those from before resolution.
            ResolveAuthoritativeExtents(curtain);
            report.AppendLine("AuthoritativeStartMm=" + FeetToMm(curtain.AuthoritativeStart).ToString());
            report.AppendLine("AuthoritativeEndMm=" + FeetToMm(curtain.AuthoritativeEnd).ToString());
            report.AppendLine("AuthoritativeWidthMm=" + FeetToMm(curtain.AuthoritativeEnd - curtain.AuthoritativeStart).ToString());

            if (!string.IsNullOrEmpty(curtain.ReferenceAttemptLog))
            {
                report.AppendLine("CURTAIN_REFERENCE_ATTEMPTS");
                report.Append(curtain.ReferenceAttemptLog);
            }

            // Both lines print the same value.
            report.AppendLine("FinalReferenceMethod=" + (curtain.ReferenceMethod ?? string.Empty));
            report.AppendLine("ReferenceMethod=" + (curtain.ReferenceMethod ?? string.Empty));
            report.AppendLine("HasUsableReferences=" + (curtain.HasUsableReferences ? "yes" : "no"));
            report.AppendLine("UsesMarkerFallback=" + (curtain.UsesMarkerFallback ? "yes" : "no"));
            // Final width is printed only for an opening with usable references, where the edge
            // stations are taken to be set.
            if (curtain.HasUsableReferences)
                report.AppendLine("FinalWidthMm=" + FeetToMm(curtain.EndStation - curtain.StartStation).ToString());

            LogCurtainTerminalReference(doc, report, "Start", curtain.StartReference, curtain.StartPoint, curtain.SourceElementId);
            LogCurtainTerminalReference(doc, report, "End", curtain.EndReference, curtain.EndPoint, curtain.SourceElementId);

            XYZ locationStart, locationEnd;
            // The location endpoints are fetched once and used for both distance lines.
            GetLocationEndpoints(doc, curtain.SourceElementId, out locationStart, out locationEnd);
            report.AppendLine("StartReferenceDistanceFromLocationEndpointMm=" + DistanceFromNearestEndpointMm(curtain.StartPoint, locationStart, locationEnd));
            report.AppendLine("EndReferenceDistanceFromLocationEndpointMm=" + DistanceFromNearestEndpointMm(curtain.EndPoint, locationStart, locationEnd));
            // Adjacent wall ids of 0 or less count as none.
            report.AppendLine("AdjacentBasicWallIdForStartReference=" + (curtain.AdjacentStartWallId > 0L ? curtain.AdjacentStartWallId.ToString() : "none"));
            report.AppendLine("AdjacentBasicWallIdForEndReference=" + (curtain.AdjacentEndWallId > 0L ? curtain.AdjacentEndWallId.ToString() : "none"));
            if (curtain.AdjacentStartWallId > 0L || curtain.AdjacentEndWallId > 0L)
                report.AppendLine("AdjacentBasicWallIdsSelectedByTryResolveCurtainAdjacent=" + curtain.AdjacentStartWallId.ToString() + "," + curtain.AdjacentEndWallId.ToString());
            else
                report.AppendLine("AdjacentBasicWallIdsSelectedByTryResolveCurtainAdjacent=none");

            // The scope block is always the last section of this trace.
            LogCurtainScope(scope, report);
        }
    }
}
