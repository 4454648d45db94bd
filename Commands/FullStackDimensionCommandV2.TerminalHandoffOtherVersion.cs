/*
 * Reconciles a list of projected dimension references with a start/end terminal handoff, then
 * trims, reorders and audits that list in place. V3_ApplyV5TerminalHandoff drives the flow: it
 * decides whether the list's stations must be mirrored to match the handoff range, asks
 * V3_ResolveTerminalFaces once per end for the physical wall faces, filters by the resulting
 * range, strips references that duplicate a terminal, and brackets the rest with one ordering
 * reference per end. The matching helpers compare references by stable representation or by
 * element id plus station, and the builder methods return key=value audit text. The handoff
 * receives both resolved terminals, and the caller's list is cleared and refilled, so results
 * reach the caller through that list and the out parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using Reference = Autodesk.Revit.DB.Reference;
using Wall = Autodesk.Revit.DB.Wall;

namespace RevitAIPlugin.Commands;

public partial class FullStackDimensionCommandV2 : IExternalCommand
{
    /// <summary>
    /// Rewrites internalRefs so it covers only the handoff's terminal range and begins and ends
    /// with the chosen terminal references. The out values report counts, whether filtering passed,
    /// and two audit texts. Stations are measured as dot products with yDir throughout, and yDir is
    /// also what the helpers receive as their direction argument. When mirroring, the reference
    /// objects are changed in place, so the caller's items change even before the list itself is
    /// rewritten.
    /// </summary>
    private static void V3_ApplyV5TerminalHandoff(
        Document doc,
        View view,
        List<ProjectedReference> internalRefs,
        XYZ yDir,
        XYZ xDir,
        List<Wall> sourceWalls,
        FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 handoff,
        out int removedCount,
        out bool rangeFilterPassed,
        out int beforeCount,
        out int afterCount,
        out bool stationBasisMismatch,
        out string stationAuditText,
        out string physicalAuditText)
    {
        // Every out value is set first, so the early return on invalid input still leaves a
        // defined result: nothing removed, filter not passed, no audit text.
        removedCount = 0;
        rangeFilterPassed = false;
        beforeCount = 0;
        afterCount = 0;
        stationBasisMismatch = false;
        stationAuditText = null;
        physicalAuditText = null;

        // With missing input the list is left untouched, and a handoff is applied only when its
        // IsValid is true.
        if (internalRefs == null || yDir == null || handoff == null || !handoff.IsValid)
            return;

        // Ordering the two handoff stations lets later comparisons work whether the handoff runs
        // low-to-high or high-to-low.
        double start = Math.Min(handoff.StartStation, handoff.EndStation);
        double end = Math.Max(handoff.StartStation, handoff.EndStation);

        double rangeToleranceMm = FaceStationDedupTolFt;
        double terminalToleranceMm = arx;

        // Null entries are dropped here, so beforeCount counts only non-null references.
        var overlapping = internalRefs.Where(r => r != null).ToList();
        beforeCount = overlapping.Count;

        // The station basis check compares the list's minimum and maximum stations with the
        // handoff range, once as measured and once with every sign flipped. The negated minimum is
        // minus the measured maximum, and the reverse. Example: list stations -5000..-100 against
        // a handoff of 100..5000 give an identity error of 5100 + 5100 = 10200 and a negated error
        // of 0, so the list is mirrored.
        var overlappingStations = overlapping.Select(r => r.Point.DotProduct(yDir)).ToList();
        double overlappingMinIdentity = 0;
        double overlappingMaxIdentity = 0;
        double overlappingMinNegated = 0;
        double overlappingMaxNegated = 0;
        // On an empty list all four extremes stay 0, so both errors equal |start| + |end|.
        if (overlappingStations.Count > 0)
        {
            overlappingMinIdentity = overlappingStations.Min();
            overlappingMaxIdentity = overlappingStations.Max();
            overlappingMinNegated = overlappingStations.Min(s => -s);
            overlappingMaxNegated = overlappingStations.Select(s => -s).Max();
        }

        double identityOverlapError = Math.Abs(overlappingMinIdentity - start) + Math.Abs(overlappingMaxIdentity - end);
        double negatedOverlapError = Math.Abs(overlappingMinNegated - start) + Math.Abs(overlappingMaxNegated - end);
        // The 1e-09 margin means a tie, including the empty-list case, keeps the identity
        // transform.
        bool negate = negatedOverlapError + 1e-09 < identityOverlapError;
        string selectedTransform = negate ? "Negated" : "Identity";

        if (negate)
        {
            // Each point is reflected across the plane through the origin normal to yDir. p -
            // 2(p·yDir)yDir has station -(p·yDir) when yDir is unit length, and Z is then
            // flattened to 0. Because the objects are shared with the caller's list, this changes
            // the caller's references.
            foreach (ProjectedReference r in overlapping)
            {
                XYZ p = r.Point;
                double dot = p.DotProduct(yDir);
                XYZ q = p - yDir * (2 * dot);
                r.Point = new XYZ(q.X, q.Y, 0);
            }
        }

        // Only references on these walls can serve as terminal faces. The ids are compared as long
        // values via GalroLiaElementIdCompat.
        var filtered = new HashSet<long>();
        // A null sourceWalls leaves the set empty, which makes V3_ResolveTerminalFaces return
        // MissingInputs for both ends.
        if (sourceWalls != null)
        {
            foreach (Wall w in sourceWalls)
            {
                if (w != null)
                    filtered.Add(GalroLiaElementIdCompat.GetValue(w.Id));
            }
        }

        // Both ends are resolved against the same, possibly mirrored, list before any range
        // filtering, so terminal walls can be found even when their faces lie outside the handoff
        // range.
        FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult startTerminal = V3_ResolveTerminalFaces(
            doc, handoff.SideName, "Start", handoff.StartMarkerReference, handoff.StartMarkerId, handoff.StartStation,
            overlapping, yDir, filtered);
        FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult endTerminal = V3_ResolveTerminalFaces(
            doc, handoff.SideName, "End", handoff.EndMarkerReference, handoff.EndMarkerId, handoff.EndStation,
            overlapping, yDir, filtered);
        // The resolved terminals are stored on the handoff so the caller can read them after this
        // method returns.
        handoff.ResolvedStartPhysicalTerminal = startTerminal;
        handoff.ResolvedEndPhysicalTerminal = endTerminal;

        // When a terminal was corrected, its range end moves to its wall's outer face; otherwise
        // the handoff station stands. Example: with the start marker at 1000, an outer face at 900
        // and correction applied, rangeStart becomes 900.
        double rangeStart = startTerminal.CorrectionApplied ? startTerminal.SelectedOutsideFaceStation : handoff.StartStation;
        double rangeEnd = endTerminal.CorrectionApplied ? endTerminal.SelectedOutsideFaceStation : handoff.EndStation;
        double minimumStation = Math.Min(rangeStart, rangeEnd);
        double maximumStation = Math.Max(rangeStart, rangeEnd);

        // References more than rangeToleranceMm outside the corrected range are dropped and
        // counted in removedCount; the bounds themselves are inclusive.
        var trimmed = new List<ProjectedReference>();
        foreach (ProjectedReference r in overlapping)
        {
            double st = r.Point.DotProduct(yDir);
            if (st < minimumStation - rangeToleranceMm || st > maximumStation + rangeToleranceMm)
            {
                removedCount++;
                continue;
            }
            trimmed.Add(r);
        }

        // References matching either terminal are removed because an ordering reference for each
        // end is added back later. A reference that matches both ends is counted as a start match
        // only.
        bool removedStartMatch = false;
        bool removedEndMatch = false;
        var deduped = new List<ProjectedReference>();
        foreach (ProjectedReference r in trimmed)
        {
            bool startTerminalMatch = V3_IsSelectedTerminalReference(doc, r, startTerminal, rangeStart, yDir, terminalToleranceMm);
            bool endTerminalMatch = V3_IsSelectedTerminalReference(doc, r, endTerminal, rangeEnd, yDir, terminalToleranceMm);
            if (startTerminalMatch) removedStartMatch = true;
            else if (endTerminalMatch) removedEndMatch = true;
            else deduped.Add(r);
        }
        trimmed = deduped;

        // These first checks feed only the failure audit; the success path recomputes them on the
        // final list.
        bool oppositeRetainedForStart = V3_ContainsWallOppositeTerminalReference(doc, trimmed, startTerminal, yDir, terminalToleranceMm);
        bool oppositeRetainedForEnd = V3_ContainsWallOppositeTerminalReference(doc, trimmed, endTerminal, yDir, terminalToleranceMm);

        // afterCount is taken before the two terminal ordering references are added, so it counts
        // only retained internal references.
        afterCount = trimmed.Count;
        var audit = new StringBuilder();
        audit.AppendLine("V2 TO V5 STATION BASIS RESOLUTION");
        audit.AppendLine("---------------------------------");
        audit.AppendLine("side=" + (handoff.SideName ?? string.Empty));
        audit.AppendLine("rawV2StationMinMm=" + FormatNumericProperty(overlappingMinIdentity));
        audit.AppendLine("rawV2StationMaxMm=" + FormatNumericProperty(overlappingMaxIdentity));
        audit.AppendLine("negatedV2StationMinMm=" + FormatNumericProperty(overlappingMinNegated));
        audit.AppendLine("negatedV2StationMaxMm=" + FormatNumericProperty(overlappingMaxNegated));
        audit.AppendLine("V5TerminalMinMm=" + FormatNumericProperty(start));
        audit.AppendLine("V5TerminalMaxMm=" + FormatNumericProperty(end));
        audit.AppendLine("identityRangeErrorMm=" + FormatNumericProperty(identityOverlapError));
        audit.AppendLine("negatedRangeErrorMm=" + FormatNumericProperty(negatedOverlapError));
        audit.AppendLine("selectedTransform=" + selectedTransform);
        audit.AppendLine("internalReferenceCountBefore=" + beforeCount);
        audit.AppendLine("internalReferenceCountAfter=" + afterCount);
        audit.AppendLine("referencesRemovedOutsideRange=" + removedCount);
        // Resolution reads "no" only when at least two references came in and none survived the
        // range and terminal filters; a single or empty input always reads "yes".
        audit.AppendLine("stationBasisResolved=" + (beforeCount == 0 || afterCount > 0 || beforeCount < 2 ? "yes" : "no"));
        // On a mismatch the caller's list is emptied, rangeFilterPassed stays false, and the
        // physical audit is built with no final references, so its parity block reports no
        // markers.
        if (beforeCount >= 2 && afterCount == 0)
        {
            stationBasisMismatch = true;
            rangeFilterPassed = false;
            audit.AppendLine("failureReason=StationBasisMismatch");
            stationAuditText = audit.ToString().TrimEnd();
            physicalAuditText = V3_BuildAuditText(
                doc,
                handoff,
                startTerminal,
                endTerminal,
                start,
                end,
                rangeStart,
                rangeEnd,
                beforeCount,
                afterCount,
                removedCount,
                removedStartMatch,
                removedEndMatch,
                oppositeRetainedForStart,
                oppositeRetainedForEnd,
                null,
                yDir,
                false);
            internalRefs.Clear();
            return;
        }
        // The empty failureReason line is still written so the station audit has the same keys on
        // success.
        audit.AppendLine("failureReason=");
        stationAuditText = audit.ToString().TrimEnd();

        // Each end gets an ordering reference positioned at its range station, so the list is
        // bracketed by the terminals even when the matching faces were removed above.
        ProjectedReference selectedStartRef = V3_CreateTerminalOrderingReference(startTerminal, handoff.StartMarkerReference, rangeStart, yDir, trimmed);
        ProjectedReference selectedEndRef = V3_CreateTerminalOrderingReference(endTerminal, handoff.EndMarkerReference, rangeEnd, yDir, trimmed);
        // OrderBy is stable, so at equal stations the start reference inserted at the front sorts
        // first and the end reference appended last sorts last.
        trimmed.Insert(0, selectedStartRef);
        trimmed.Add(selectedEndRef);
        trimmed = trimmed.OrderBy(r => r.Point.DotProduct(yDir)).ToList();

        // These calls only move existing terminal-face references to the ends
        // of the ordered list; they never create new references.
        V3_EnsureTerminalReferenceAtEnd(doc, trimmed, startTerminal, true, yDir, terminalToleranceMm);
        V3_EnsureTerminalReferenceAtEnd(doc, trimmed, endTerminal, false, yDir, terminalToleranceMm);

        // The caller's list is replaced only here, after every filtering step has succeeded.
        internalRefs.Clear();
        internalRefs.AddRange(trimmed);
        rangeFilterPassed = true;
        // The opposite-face flags are re-evaluated on the final list, which now includes the
        // terminal ordering references.
        oppositeRetainedForStart = V3_ContainsWallOppositeTerminalReference(doc, internalRefs, startTerminal, yDir, terminalToleranceMm);
        oppositeRetainedForEnd = V3_ContainsWallOppositeTerminalReference(doc, internalRefs, endTerminal, yDir, terminalToleranceMm);
        physicalAuditText = V3_BuildAuditText(
            doc,
            handoff,
            startTerminal,
            endTerminal,
            start,
            end,
            rangeStart,
            rangeEnd,
            beforeCount,
            afterCount,
            removedCount,
            removedStartMatch,
            removedEndMatch,
            oppositeRetainedForStart,
            oppositeRetainedForEnd,
            internalRefs,
            yDir,
            true);
    }

    /// <summary>
    /// Returns true when reference is the given face. It first tries an exact ordinal match of
    /// stable representations. Failing that, it accepts the same element id with a station within
    /// toleranceMm of station. A null input, or an empty representation on either side, skips the
    /// first test.
    /// </summary>
    private static bool V3_IsTerminalReference(Document doc, ProjectedReference reference, Reference faceReference, string stableRepresentation, ElementId elementId, double station, XYZ xDir, double toleranceMm)
    {
        if (reference == null || reference.Reference == null || faceReference == null)
            return false;
        string actual = V3_SafeStableRepresentation(doc, reference.Reference);
        if (!string.IsNullOrEmpty(stableRepresentation) && !string.IsNullOrEmpty(actual) && string.Equals(actual, stableRepresentation, StringComparison.Ordinal))
            return true;
        // The id fallback needs a valid elementId and a point. It matches any reference of that
        // element lying at the station, not one particular face.
        if (elementId != null && elementId != ElementId.InvalidElementId && GalroLiaElementIdCompat.GetValue(reference.Reference.ElementId) == GalroLiaElementIdCompat.GetValue(elementId) && reference.Point != null && Math.Abs(reference.Point.DotProduct(xDir) - station) <= toleranceMm)
            return true;
        return false;
    }

    /// <summary>
    /// Decides whether reference is the terminal this end uses. A corrected terminal is matched by
    /// its outer face's identity and station. Otherwise any reference whose station lies within
    /// toleranceMm of v5Station matches, whatever element it belongs to.
    /// </summary>
    private static bool V3_IsSelectedTerminalReference(Document doc, ProjectedReference reference, FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult terminal, double v5Station, XYZ xDir, double toleranceMm)
    {
        if (reference == null || reference.Reference == null || reference.Point == null)
            return false;
        if (terminal != null && terminal.CorrectionApplied && terminal.SelectedOutsideFaceReference != null)
            return V3_IsTerminalReference(doc, reference, terminal.SelectedOutsideFaceReference, terminal.SelectedOutsideFaceStableRepresentation, terminal.SelectedOutsideFaceElementId, terminal.SelectedOutsideFaceStation, xDir, toleranceMm);
        return Math.Abs(reference.Point.DotProduct(xDir) - v5Station) <= toleranceMm;
    }

    /// <summary>
    /// Reports whether refs still holds the terminal wall's inner face, the one opposite the face
    /// chosen as terminal. For a corrected terminal the inner face's identity is used. For an
    /// uncorrected terminal whose marker lies inside a wall's thickness, a reference at the marker
    /// station counts instead; otherwise the answer is false.
    /// </summary>
    private static bool V3_ContainsWallOppositeTerminalReference(Document doc, List<ProjectedReference> refs, FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult terminal, XYZ xDir, double toleranceMm)
    {
        if (refs == null || terminal == null)
            return false;
        if (terminal.CorrectionApplied && terminal.SelectedInsideFaceReference != null)
            return refs.Any(r => V3_IsTerminalReference(doc, r, terminal.SelectedInsideFaceReference, terminal.SelectedInsideFaceStableRepresentation, terminal.SelectedInsideFaceElementId, terminal.SelectedInsideFaceStation, xDir, toleranceMm));
        if (!terminal.MarkerInsideTerminalWallThickness)
            return false;
        return refs.Any(r => V3_IsSelectedTerminalReference(doc, r, terminal, terminal.V5MarkerStation, xDir, toleranceMm));
    }

    /// <summary>
    /// Moves the first reference matching a corrected terminal's outer face to the front (start) or
    /// back (end) of refs. An uncorrected terminal, a missing match, or a match already in place
    /// leaves the list unchanged.
    /// </summary>
    private static void V3_EnsureTerminalReferenceAtEnd(Document doc, List<ProjectedReference> refs, FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult terminal, bool start, XYZ xDir, double toleranceMm)
    {
        if (refs == null || terminal == null || !terminal.CorrectionApplied || terminal.SelectedOutsideFaceReference == null)
            return;
        // Only the first match is moved; any later duplicate stays where the sort put it.
        int index = -1;
        for (int i = 0; i < refs.Count; i++)
        {
            if (V3_IsTerminalReference(doc, refs[i], terminal.SelectedOutsideFaceReference, terminal.SelectedOutsideFaceStableRepresentation, terminal.SelectedOutsideFaceElementId, terminal.SelectedOutsideFaceStation, xDir, toleranceMm))
            {
                index = i;
                break;
            }
        }
        if (index < 0)
            return;
        if (start)
        {
            if (index == 0)
                return;
            ProjectedReference r = refs[index];
            refs.RemoveAt(index);
            refs.Insert(0, r);
        }
        else
        {
            if (index == refs.Count - 1)
                return;
            ProjectedReference r = refs[index];
            refs.RemoveAt(index);
            refs.Add(r);
        }
    }

    /// <summary>
    /// Builds the reference that marks one end of the ordered list. The point keeps the first
    /// existing point's component perpendicular to xDir and replaces its component along xDir with
    /// the station, so it lines up with the other references. Example: anchor (3, 5, 2), xDir (0,
    /// 1, 0) and station 10 give (3, 10, 2), flattened to (3, 10, 0).
    /// </summary>
    private static ProjectedReference V3_CreateTerminalOrderingReference(FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult terminal, Reference fallback, double station, XYZ xDir, List<ProjectedReference> existing)
    {
        // With an empty list or a null first point the anchor is the origin, so the point lies on
        // the line through the origin along xDir.
        XYZ anchor = existing != null && existing.Count > 0 && existing[0].Point != null ? existing[0].Point : XYZ.Zero;
        XYZ rebuilt = anchor - xDir * anchor.DotProduct(xDir) + xDir * station;
        rebuilt = new XYZ(rebuilt.X, rebuilt.Y, 0);
        // A corrected terminal uses its outer-face reference and station; otherwise the fallback
        // marker reference is placed at the given station.
        if (terminal != null && terminal.CorrectionApplied && terminal.SelectedOutsideFaceReference != null)
        {
            XYZ correctedPoint = anchor - xDir * anchor.DotProduct(xDir) + xDir * terminal.SelectedOutsideFaceStation;
            correctedPoint = new XYZ(correctedPoint.X, correctedPoint.Y, 0);
            var correctedRef = new ProjectedReference();
            correctedRef.Reference = terminal.SelectedOutsideFaceReference;
            correctedRef.Point = correctedPoint;
            return correctedRef;
        }
        var fallbackRef = new ProjectedReference();
        fallbackRef.Reference = fallback;
        fallbackRef.Point = rebuilt;
        return fallbackRef;
    }

    /// <summary>
    /// Finds the wall whose two faces bracket a terminal marker and decides whether the terminal
    /// should move to that wall's outer face. References are grouped by element id, keeping only
    /// ids in filteredOrderedWallIds. Each group is a candidate wall whose lowest and highest
    /// stations are its faces. The result starts as a failure with the marker as authority and is
    /// upgraded only if a candidate passes.
    /// </summary>
    private static FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult V3_ResolveTerminalFaces(
        Document doc,
        string sideName,
        string terminalRole,
        Reference v5MarkerReference,
        ElementId v5MarkerElementId,
        double v5MarkerStation,
        List<ProjectedReference> internalRefs,
        XYZ xDir,
        HashSet<long> filteredOrderedWallIds)
    {
        var result = new FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult
        {
            SideName = sideName ?? string.Empty,
            TerminalRole = terminalRole ?? string.Empty,
            V5MarkerReference = v5MarkerReference,
            V5MarkerElementId = v5MarkerElementId ?? ElementId.InvalidElementId,
            V5MarkerStation = v5MarkerStation,
            ResolutionSucceeded = false,
            CorrectionApplied = false,
            CorrectionRequired = false,
            CorrectedV2MarkerCreationAttempted = false,
            PhysicalReferenceValid = false,
            TerminalReferenceAuthority = "V5Marker",
            FailureReason = "NoValidTerminalWallFacePair"
        };
        result.TerminalReferenceUsed = v5MarkerReference;
        result.TerminalReferenceUsedElementId = v5MarkerElementId ?? ElementId.InvalidElementId;
        result.TerminalReferenceUsedStableRepresentation = V3_SafeStableRepresentation(doc, v5MarkerReference) ?? string.Empty;
        result.TerminalReferenceUsedStation = v5MarkerStation;

        // An empty wall-id set counts as missing input, so no wall can serve as a terminal.
        if (doc == null || internalRefs == null || xDir == null || filteredOrderedWallIds == null || filteredOrderedWallIds.Count == 0)
        {
            result.FailureReason = "MissingInputs";
            return result;
        }

        double toleranceMm = arx;
        // Any role other than "Start", compared case-insensitively, is treated as an end.
        bool isStart = string.Equals(terminalRole, "Start", StringComparison.OrdinalIgnoreCase);
        var byWallId = new Dictionary<long, List<ProjectedReference>>();
        foreach (ProjectedReference reference in internalRefs)
        {
            if (reference == null || reference.Reference == null || reference.Point == null)
                continue;
            long wallId = GalroLiaElementIdCompat.GetValue(reference.Reference.ElementId);
            if (!filteredOrderedWallIds.Contains(wallId))
                continue;
            if (!byWallId.TryGetValue(wallId, out var list))
            {
                list = new List<ProjectedReference>();
                byWallId[wallId] = list;
            }
            list.Add(reference);
        }

        long controllingWallId = 0;
        double bestMinimum = 0;
        double bestMaximum = 0;
        double bestThickness = 0;
        ProjectedReference bestOutsideReference = null;
        ProjectedReference bestInsideReference = null;
        bool foundCandidate = false;

        // A wall qualifies only under these conditions: it has at least two references, it
        // resolves to a non-curtain Wall, and its Width is at least the tolerance. Its face extent
        // must also be at least the tolerance and within ary of that Width. Finally, the marker
        // must lie inside the extent widened by the tolerance on each side.
        foreach (var kvp in byWallId)
        {
            if (kvp.Value == null || kvp.Value.Count < 2)
                continue;
            Wall wall = doc.GetElement(GalroLiaElementIdCompat.Create(kvp.Key)) as Wall;
            if (wall == null)
                continue;

            // Curtain walls and walls narrower than the terminal tolerance are
            // not valid terminal faces.
            if (wall.WallType != null && wall.WallType.Kind == WallKind.Curtain)
                continue;
            double projectedWallWidthMm = wall.Width;
            if (projectedWallWidthMm < toleranceMm)
                continue;

            var wallRefs = kvp.Value;
            ProjectedReference minRef = wallRefs.OrderBy(r => r.Point.DotProduct(xDir)).First();
            ProjectedReference maxRef = wallRefs.OrderByDescending(r => r.Point.DotProduct(xDir)).First();
            double minStation = minRef.Point.DotProduct(xDir);
            double maxStation = maxRef.Point.DotProduct(xDir);
            double thickness = maxStation - minStation;
            if (thickness < toleranceMm)
                continue;
            if (v5MarkerStation < minStation - toleranceMm ||
                v5MarkerStation > maxStation + toleranceMm)
                continue;
            // Keep the candidate only when its projected face extent matches
            // the wall's own thickness.
            if (Math.Abs(thickness - projectedWallWidthMm) > ary)
                continue;

            // Every qualifying wall is recorded as a candidate, even when it does not replace the
            // current choice.
            result.CandidateTerminalWallIds.Add(kvp.Key);
            // For the start, the chosen wall is the one with the lowest minimum station; for the
            // end, the one with the highest maximum. The tiny margin means a tie keeps the first
            // wall seen in dictionary order.
            bool replaces = false;
            if (!foundCandidate)
                replaces = true;
            else if (isStart)
                replaces = minStation < bestMinimum - 0.000000000001;
            else
                replaces = maxStation > bestMaximum + 0.000000000001;
            if (!replaces)
                continue;

            foundCandidate = true;
            controllingWallId = kvp.Key;
            bestMinimum = minStation;
            bestMaximum = maxStation;
            bestThickness = projectedWallWidthMm;
            // The outer face is the minimum station for the start and the maximum for the end; the
            // other face becomes the inner one.
            bestOutsideReference = isStart ? minRef : maxRef;
            bestInsideReference = isStart ? maxRef : minRef;
        }

        // This failure reason covers both an empty grouping and a set of walls that were all
        // rejected.
        if (!foundCandidate || bestOutsideReference == null || bestInsideReference == null)
        {
            result.FailureReason = "MarkerNotInsideAcceptedTerminalWallThickness";
            return result;
        }

        result.ControllingWallId = controllingWallId;
        result.WallWidth = bestThickness;
        result.MinimumPhysicalFaceStation = bestMinimum;
        result.MaximumPhysicalFaceStation = bestMaximum;
        result.MarkerInsideTerminalWallThickness = true;
        result.SelectedOutsideFaceReference = bestOutsideReference.Reference;
        result.SelectedOutsideFaceStation = bestOutsideReference.Point.DotProduct(xDir);
        result.SelectedOutsideFaceElementId = bestOutsideReference.Reference.ElementId;
        result.SelectedOutsideFaceStableRepresentation = V3_SafeStableRepresentation(doc, bestOutsideReference.Reference) ?? string.Empty;
        result.SelectedInsideFaceReference = bestInsideReference.Reference;
        result.SelectedInsideFaceStation = bestInsideReference.Point.DotProduct(xDir);
        result.SelectedInsideFaceElementId = bestInsideReference.Reference.ElementId;
        result.SelectedInsideFaceStableRepresentation = V3_SafeStableRepresentation(doc, bestInsideReference.Reference) ?? string.Empty;
        // A physical face counts as valid only with a non-empty stable representation, since later
        // matching relies on it.
        result.PhysicalReferenceValid = result.SelectedOutsideFaceReference != null && !string.IsNullOrEmpty(result.SelectedOutsideFaceStableRepresentation);
        // Correction is needed only when the outer face lies more than the tolerance from the
        // marker. Example: a marker at 1000 and an outer face at 900 give a distance of 100, and
        // correction is required if 100 exceeds arx.
        result.CorrectionDistance = Math.Abs(result.SelectedOutsideFaceStation - v5MarkerStation);
        result.CorrectionRequired = result.CorrectionDistance > toleranceMm;
        result.CorrectedV2MarkerCreationAttempted = false;

        // A marker within tolerance of the outer face stays the authority, but the face data
        // remains filled in for the opposite-face check and the audit.
        if (!result.CorrectionRequired)
        {
            result.ResolutionSucceeded = true;
            result.CorrectionApplied = false;
            result.TerminalReferenceAuthority = "V5Marker";
            result.FailureReason = string.Empty;
            return result;
        }
        // Correction is needed but the outer face cannot be matched by representation, so the
        // result fails and the marker stays the terminal reference.
        if (!result.PhysicalReferenceValid)
        {
            result.ResolutionSucceeded = false;
            result.CorrectionApplied = false;
            result.FailureReason = "PhysicalOutsideFaceReferenceInvalid";
            return result;
        }

        // Correction switches every "used" field to the outer face. No corrected marker element is
        // created, so those fields are cleared.
        result.CorrectionApplied = true;
        result.ResolutionSucceeded = true;
        result.TerminalReferenceAuthority = "PhysicalOutsideFace";
        result.TerminalReferenceUsed = result.SelectedOutsideFaceReference;
        result.TerminalReferenceUsedElementId = result.SelectedOutsideFaceElementId;
        result.TerminalReferenceUsedStableRepresentation = result.SelectedOutsideFaceStableRepresentation;
        result.TerminalReferenceUsedStation = result.SelectedOutsideFaceStation;
        result.CorrectedV2MarkerReference = null;
        result.CorrectedV2MarkerElementId = ElementId.InvalidElementId;
        result.FailureReason = string.Empty;
        return result;
    }

    /// <summary>
    /// Assembles the physical audit from several blocks. Each end gets an ordering block and a
    /// terminal block, followed by the range-filter summary and the opposite-face and duplicate
    /// blocks. It ends with a parity block taken from the first and last entries of finalRefs.
    /// </summary>
    private static string V3_BuildAuditText(
        Document doc,
        FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 handoff,
        FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult startTerminal,
        FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult endTerminal,
        double v5Start,
        double v5End,
        double correctedStart,
        double correctedEnd,
        int beforeCount,
        int afterCount,
        int removedCount,
        bool removedStartMatch,
        bool removedEndMatch,
        bool oppositeRetainedForStart,
        bool oppositeRetainedForEnd,
        List<ProjectedReference> finalRefs,
        XYZ xDir,
        bool rangeFilterPassed)
    {
        string side = handoff != null ? handoff.SideName : string.Empty;
        var sb = new StringBuilder();
        V3_AppendProjectedOrderingAudit(sb, startTerminal);
        V3_AppendProjectedOrderingAudit(sb, endTerminal);
        V3_AppendTerminalAudit(sb, startTerminal);
        V3_AppendTerminalAudit(sb, endTerminal);
        sb.AppendLine("V2 TERMINAL RANGE FILTER AUDIT");
        sb.AppendLine("------------------------------");
        sb.AppendLine("side=" + (side ?? string.Empty));
        sb.AppendLine("v5RangeStartMm=" + FormatNumericProperty(v5Start));
        sb.AppendLine("v5RangeEndMm=" + FormatNumericProperty(v5End));
        sb.AppendLine("correctedV2RangeStartMm=" + FormatNumericProperty(correctedStart));
        sb.AppendLine("correctedV2RangeEndMm=" + FormatNumericProperty(correctedEnd));
        sb.AppendLine("internalReferenceCountBefore=" + beforeCount);
        sb.AppendLine("internalReferenceCountAfter=" + afterCount);
        sb.AppendLine("referencesRemovedOutsideCorrectedRange=" + removedCount);
        sb.AppendLine("duplicateReferenceAtStartMarkerRemoved=" + (removedStartMatch ? "yes" : "no"));
        sb.AppendLine("duplicateReferenceAtEndMarkerRemoved=" + (removedEndMatch ? "yes" : "no"));
        sb.AppendLine("oppositeTerminalWallFaceRetainedAtStart=" + (oppositeRetainedForStart ? "yes" : "no"));
        sb.AppendLine("oppositeTerminalWallFaceRetainedAtEnd=" + (oppositeRetainedForEnd ? "yes" : "no"));
        sb.AppendLine("rangeFilterPassed=" + (rangeFilterPassed ? "yes" : "no"));
        sb.AppendLine("failureReason=" + (rangeFilterPassed ? string.Empty : "StationBasisMismatchOrEmptyInternals"));
        V3_AppendRetainedOppositeTerminalWallFaceAudit(sb, startTerminal, oppositeRetainedForStart);
        V3_AppendRetainedOppositeTerminalWallFaceAudit(sb, endTerminal, oppositeRetainedForEnd);
        V3_AppendProjectedDuplicateTerminalAudit(doc, sb, side, finalRefs, startTerminal, endTerminal, handoff, xDir);
        // With no final references the ids stay invalid and the stations fall back to the
        // corrected range, so both parity flags read "no".
        ElementId actualStartId = ElementId.InvalidElementId;
        ElementId actualEndId = ElementId.InvalidElementId;
        double actualStartStation = correctedStart;
        double actualEndStation = correctedEnd;
        if (finalRefs != null && finalRefs.Count > 0)
        {
            if (finalRefs[0].Reference != null)
                actualStartId = finalRefs[0].Reference.ElementId;
            if (finalRefs[finalRefs.Count - 1].Reference != null)
                actualEndId = finalRefs[finalRefs.Count - 1].Reference.ElementId;
            if (finalRefs[0].Point != null && xDir != null)
                actualStartStation = finalRefs[0].Point.DotProduct(xDir);
            if (finalRefs[finalRefs.Count - 1].Point != null && xDir != null)
                actualEndStation = finalRefs[finalRefs.Count - 1].Point.DotProduct(xDir);
        }
        // Parity only checks that each end reference carries a valid element id; it does not
        // compare those ids with the terminals.
        bool startParity = actualStartId != null && actualStartId != ElementId.InvalidElementId;
        bool endParity = actualEndId != null && actualEndId != ElementId.InvalidElementId;

        // The wall and overall lines repeat the same id and station, both taken from the ends of
        // the final list.
        sb.AppendLine("V2 WALL/OVERALL TERMINAL PARITY");
        sb.AppendLine("-------------------------------");
        sb.AppendLine("side=" + (side ?? string.Empty));
        sb.AppendLine("wallStartMarkerId=" + GalroLiaElementIdCompat.GetValue(actualStartId).ToString());
        sb.AppendLine("wallStartStationMm=" + FormatNumericProperty(actualStartStation));
        sb.AppendLine("overallStartMarkerId=" + GalroLiaElementIdCompat.GetValue(actualStartId).ToString());
        sb.AppendLine("overallStartStationMm=" + FormatNumericProperty(actualStartStation));
        sb.AppendLine("wallEndMarkerId=" + GalroLiaElementIdCompat.GetValue(actualEndId).ToString());
        sb.AppendLine("wallEndStationMm=" + FormatNumericProperty(actualEndStation));
        sb.AppendLine("overallEndMarkerId=" + GalroLiaElementIdCompat.GetValue(actualEndId).ToString());
        sb.AppendLine("overallEndStationMm=" + FormatNumericProperty(actualEndStation));
        sb.AppendLine("startParity=" + (startParity ? "yes" : "no"));
        sb.AppendLine("endParity=" + (endParity ? "yes" : "no"));
        sb.AppendLine("auditPassed=" + (startParity && endParity ? "yes" : "no"));
        return sb.ToString().TrimEnd();
    }


    /// <summary>
    /// Writes one terminal's resolution as key=value lines, printing null ids as 0 and a null
    /// authority as V5Marker. A null builder or terminal writes nothing.
    /// </summary>
    private static void V3_AppendTerminalAudit(StringBuilder sb, FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult terminal)
    {
        if (sb == null || terminal == null)
            return;
        sb.AppendLine("V2 DIRECT PHYSICAL TERMINAL REFERENCE");
        sb.AppendLine("-------------------------------------");
        sb.AppendLine("side=" + (terminal.SideName ?? string.Empty));
        sb.AppendLine("terminalRole=" + (terminal.TerminalRole ?? string.Empty));
        sb.AppendLine("v5MarkerElementId=" + (terminal.V5MarkerElementId != null ? GalroLiaElementIdCompat.GetValue(terminal.V5MarkerElementId).ToString() : "0"));
        sb.AppendLine("v5MarkerStationMm=" + FormatNumericProperty(terminal.V5MarkerStation));
        sb.AppendLine("controllingWallId=" + terminal.ControllingWallId.ToString());
        sb.AppendLine("outsideFaceReferenceElementId=" + (terminal.SelectedOutsideFaceElementId != null ? GalroLiaElementIdCompat.GetValue(terminal.SelectedOutsideFaceElementId).ToString() : "0"));
        sb.AppendLine("outsideFaceStableRepresentation=" + (terminal.SelectedOutsideFaceStableRepresentation ?? string.Empty));
        sb.AppendLine("outsideFaceStationMm=" + FormatNumericProperty(terminal.SelectedOutsideFaceStation));
        sb.AppendLine("insideFaceReferenceElementId=" + (terminal.SelectedInsideFaceElementId != null ? GalroLiaElementIdCompat.GetValue(terminal.SelectedInsideFaceElementId).ToString() : "0"));
        sb.AppendLine("insideFaceStableRepresentation=" + (terminal.SelectedInsideFaceStableRepresentation ?? string.Empty));
        sb.AppendLine("insideFaceStationMm=" + FormatNumericProperty(terminal.SelectedInsideFaceStation));
        sb.AppendLine("physicalReferenceValid=" + (terminal.PhysicalReferenceValid ? "yes" : "no"));
        sb.AppendLine("correctionRequired=" + (terminal.CorrectionRequired ? "yes" : "no"));
        // Written as a fixed "no", matching the resolver, which always leaves
        // CorrectedV2MarkerCreationAttempted false.
        sb.AppendLine("correctedV2MarkerCreationAttempted=no");
        sb.AppendLine("terminalReferenceAuthority=" + (terminal.TerminalReferenceAuthority ?? "V5Marker"));
        sb.AppendLine("terminalReferenceUsedElementId=" + (terminal.TerminalReferenceUsedElementId != null ? GalroLiaElementIdCompat.GetValue(terminal.TerminalReferenceUsedElementId).ToString() : "0"));
        sb.AppendLine("terminalReferenceUsedStableRepresentation=" + (terminal.TerminalReferenceUsedStableRepresentation ?? string.Empty));
        sb.AppendLine("terminalReferenceUsedStationMm=" + FormatNumericProperty(terminal.TerminalReferenceUsedStation));
        sb.AppendLine("correctionApplied=" + (terminal.CorrectionApplied ? "yes" : "no"));
        sb.AppendLine("failureReason=" + (terminal.FailureReason ?? string.Empty));
    }
}
