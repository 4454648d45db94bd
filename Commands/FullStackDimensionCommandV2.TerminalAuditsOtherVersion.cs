/*
 * Builds plain-text audit sections for the wall dimension command and also supplies plan geometry
 * helpers that group facade walls into runs. The audit methods write key=value lines into a
 * StringBuilder. They read terminal reference entries and physical terminal results, measure each
 * reference as a station along a direction vector through GetReferenceStation, and match
 * references by their stable representation strings. Each audit section closes with a pass flag
 * and a failure reason. For facades, BuildOpeningFacadeWallRuns hands aligned walls to
 * GroupCoherentFacadeRuns. That method joins walls whose line coordinates agree and which
 * WallsAreAdjacent accepts, then orders the runs by facade line and by where each run starts along
 * its axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        // ========================= V2 FINAL TERMINAL REFERENCE ARRAY AUDIT =======================

        private static void AppendFinalTerminalReferenceArrayAudit(
            Document doc,
            StringBuilder sb,
            string side,
            List<TerminalReferenceEntry> references,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult startResult,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult endResult,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 handoff,
            XYZ direction)
        {
            // A null builder leaves nothing to write to, so the whole section is skipped; a null
            // or empty reference list is still reported, with a count of zero.
            if (sb == null)
                return;

            sb.AppendLine("V2 FINAL TERMINAL REFERENCE ARRAY AUDIT");
            sb.AppendLine("---------------------------------------");
            sb.AppendLine("side=" + (side ?? string.Empty));
            int count = references != null ? references.Count : 0;
            sb.AppendLine("finalWallReferenceCount=" + count.ToString());

            // With one reference, first and last are the same entry and second and penultimate are
            // null; with two, second is the last entry and penultimate is the first. Null picks
            // are reported with id 0 and station 0.
            TerminalReferenceEntry first = count > 0 ? references[0] : null;
            TerminalReferenceEntry second = count > 1 ? references[1] : null;
            TerminalReferenceEntry penultimate = count > 1 ? references[count - 2] : null;
            TerminalReferenceEntry last = count > 0 ? references[count - 1] : null;

            AppendReferenceAudit(doc, sb, "firstReference", first, direction);
            AppendReferenceAudit(doc, sb, "secondReference", second, direction);
            AppendReferenceAudit(doc, sb, "penultimateReference", penultimate, direction);
            AppendReferenceAudit(doc, sb, "lastReference", last, direction);

            // A missing entry gives station 0.0, so a segment measured against a missing neighbour
            // equals the other entry's absolute station rather than a real gap.
            double firstStation = GetReferenceStation(first, direction);
            double secondStation = GetReferenceStation(second, direction);
            double penultimateStation = GetReferenceStation(penultimate, direction);
            double lastStation = GetReferenceStation(last, direction);

            // Segments are absolute differences, so the array's order along direction does not
            // change their sign; stations 10.0 and 10.656 give a start segment of 0.656 before
            // RoundMm.
            sb.AppendLine("startTerminalSegmentMm=" + RoundMm(Math.Abs(secondStation - firstStation)).ToString());
            sb.AppendLine("endTerminalSegmentMm=" + RoundMm(Math.Abs(lastStation - penultimateStation)).ToString());

            // The outside start face counts as used only when a correction was applied and that
            // face is the very first array entry; a matching face elsewhere in the array does not
            // set this flag.
            bool outsideStartUsed = startResult != null && startResult.CorrectionApplied &&
                ReferenceMatchesPhysicalFace(doc, first, startResult.SelectedOutsideFaceReference,
                    startResult.SelectedOutsideFaceStableRepresentation, startResult.SelectedOutsideFaceElementId,
                    startResult.SelectedOutsideFaceStation, direction, arx);
            // Inside faces are checked through InsideFaceRetained with each side's result, and a
            // null result is passed through as it stands.
            bool insideStartRetained = InsideFaceRetained(doc, references, startResult, direction, arx);
            bool insideEndRetained = InsideFaceRetained(doc, references, endResult, direction, arx);
            bool outsideEndUsed = endResult != null && endResult.CorrectionApplied &&
                ReferenceMatchesPhysicalFace(doc, last, endResult.SelectedOutsideFaceReference,
                    endResult.SelectedOutsideFaceStableRepresentation, endResult.SelectedOutsideFaceElementId,
                    endResult.SelectedOutsideFaceStation, direction, arx);

            bool startMarkerPresent = false;
            bool endMarkerPresent = false;
            // Marker detection needs both the array and the V5 handoff; without either, both flags
            // stay false and cannot trigger the marker failures below.
            if (references != null && handoff != null)
            {
                string startMarker = GetStableRepresentation(doc, handoff.StartMarkerReference);
                string endMarker = GetStableRepresentation(doc, handoff.EndMarkerReference);
                foreach (TerminalReferenceEntry entry in references)
                {
                    if (entry == null || entry.GetReference() == null)
                        continue;

                    string representation = GetStableRepresentation(doc, entry.GetReference());
                    // A null or empty marker representation never matches, so a marker without a
                    // stable representation is reported as absent.
                    if (!string.IsNullOrEmpty(startMarker) && string.Equals(representation, startMarker, StringComparison.Ordinal))
                        startMarkerPresent = true;
                    if (!string.IsNullOrEmpty(endMarker) && string.Equals(representation, endMarker, StringComparison.Ordinal))
                        endMarkerPresent = true;
                }
            }

            // Every array entry is tested against each applied outside face, so one entry that
            // matches both the start and the end face is counted twice.
            int outsideFaceMatches = 0;
            if (references != null && startResult != null && startResult.CorrectionApplied)
            {
                foreach (TerminalReferenceEntry entry in references)
                {
                    if (ReferenceMatchesPhysicalFace(doc, entry, startResult.SelectedOutsideFaceReference,
                            startResult.SelectedOutsideFaceStableRepresentation, startResult.SelectedOutsideFaceElementId,
                            startResult.SelectedOutsideFaceStation, direction, arx))
                        outsideFaceMatches++;
                }
            }
            if (references != null && endResult != null && endResult.CorrectionApplied)
            {
                foreach (TerminalReferenceEntry entry in references)
                {
                    if (ReferenceMatchesPhysicalFace(doc, entry, endResult.SelectedOutsideFaceReference,
                            endResult.SelectedOutsideFaceStableRepresentation, endResult.SelectedOutsideFaceElementId,
                            endResult.SelectedOutsideFaceStation, direction, arx))
                        outsideFaceMatches++;
                }
            }

            // Each applied correction should contribute exactly one matching entry. Example: with
            // both corrections applied, 2 are expected, and 3 matches give a duplicate count of 1;
            // fewer matches than expected clamp to 0 at Math.Max rather than going negative.
            int expectedOutsideFaces = 0;
            if (startResult != null && startResult.CorrectionApplied)
                expectedOutsideFaces++;
            if (endResult != null && endResult.CorrectionApplied)
                expectedOutsideFaces++;

            int duplicateCount = Math.Max(0, outsideFaceMatches - expectedOutsideFaces);

            sb.AppendLine("outsideFaceDuplicateCountAfterAssembly=" + duplicateCount.ToString());
            sb.AppendLine("outsideStartPhysicalFaceUsed=" + (outsideStartUsed ? "yes" : "no"));
            sb.AppendLine("insideStartPhysicalFaceRetained=" + (insideStartRetained ? "yes" : "no"));
            sb.AppendLine("insideEndPhysicalFaceRetained=" + (insideEndRetained ? "yes" : "no"));
            sb.AppendLine("outsideEndPhysicalFaceUsed=" + (outsideEndUsed ? "yes" : "no"));
            sb.AppendLine("v5StartMarkerPresentInV2Array=" + (startMarkerPresent ? "yes" : "no"));
            sb.AppendLine("v5EndMarkerPresentInV2Array=" + (endMarkerPresent ? "yes" : "no"));

            // Checks run in a fixed order and each failure overwrites failureReason, so the
            // reported reason is the last failing check; a remaining duplicate outside face
            // overrides every earlier reason.
            bool passed = true;
            string failureReason = string.Empty;
            if (startResult != null && startResult.CorrectionRequired && !startResult.CorrectionApplied)
            {
                passed = false;
                failureReason = "StartCorrectionRequiredButNotApplied";
            }
            if (endResult != null && endResult.CorrectionRequired && !endResult.CorrectionApplied)
            {
                passed = false;
                failureReason = "EndCorrectionRequiredButNotApplied";
            }
            if (startResult != null && startResult.CorrectionApplied && (!outsideStartUsed || !insideStartRetained))
            {
                passed = false;
                failureReason = "StartPhysicalTerminalFacesNotInFinalArray";
            }
            if (endResult != null && endResult.CorrectionApplied && (!outsideEndUsed || !insideEndRetained))
            {
                passed = false;
                failureReason = "EndPhysicalTerminalFacesNotInFinalArray";
            }
            // A leftover V5 marker fails the audit only on a side whose correction was applied; on
            // a side without an applied correction, its presence is reported but does not fail.
            if (startResult != null && startResult.CorrectionApplied && startMarkerPresent)
            {
                passed = false;
                failureReason = "V5StartMarkerStillInV2Array";
            }
            if (endResult != null && endResult.CorrectionApplied && endMarkerPresent)
            {
                passed = false;
                failureReason = "V5EndMarkerStillInV2Array";
            }
            if (duplicateCount != 0)
            {
                passed = false;
                failureReason = "OutsideFaceDuplicateRemaining";
            }

            sb.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            sb.AppendLine("failureReason=" + failureReason);
        }

        /// <summary>
        /// Writes three label-prefixed lines for one entry. A null entry or reference still writes
        /// all three keys, with id 0, an empty representation and station 0, so every audit block
        /// carries the same keys.
        /// </summary>
        private static void AppendReferenceAudit(Document doc, StringBuilder sb, string label, TerminalReferenceEntry entry, XYZ direction)
        {
            if (entry == null || entry.GetReference() == null)
            {
                sb.AppendLine(label + "ElementId=0");
                sb.AppendLine(label + "StableRepresentation=");
                sb.AppendLine(label + "StationMm=0");
                return;
            }

            // GalroLiaElementIdCompat.GetValue turns the id into a number; the facade code below
            // stores the same value in a HashSet of long.
            sb.AppendLine(label + "ElementId=" + GalroLiaElementIdCompat.GetValue(entry.GetReference().ElementId).ToString());
            sb.AppendLine(label + "StableRepresentation=" + (GetStableRepresentation(doc, entry.GetReference()) ?? string.Empty));
            sb.AppendLine(label + "StationMm=" + RoundMm(GetReferenceStation(entry, direction)).ToString());
        }

        /// <summary>
        /// The station is the dot product of the entry origin with the direction, which is the
        /// signed distance along it when direction is a unit vector. Example: origin (3, 4, 0) on
        /// direction (1, 0, 0) gives 3. Any missing input gives 0.0.
        /// </summary>
        private static double GetReferenceStation(TerminalReferenceEntry entry, XYZ direction)
        {
            if (entry == null || entry.GetOrigin() == null || direction == null)
                return 0.0;

            return entry.GetOrigin().DotProduct(direction);
        }

        // ========================= V6 REPORTING =========================

        private static void AppendPhysicalTerminalResolution(StringBuilder sb, FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult result)
        {
            if (sb == null || result == null)
                return;

            // A correction is judged against half the wall width, within the arx tolerance.
            // Example: a WallWidth of 0.6 gives an expected 0.3, so a CorrectionDistance of 0.3
            // reports yes; an unapplied correction always reports no.
            double expectedHalfWidth = result.WallWidth * 0.5;
            bool correctionMatchesHalfWidth = result.CorrectionApplied &&
                Math.Abs(result.CorrectionDistance - expectedHalfWidth) <= arx;

            sb.AppendLine("V2 PHYSICAL TERMINAL FACE RESOLUTION");
            sb.AppendLine("------------------------------------");
            sb.AppendLine("side=" + (result.SideName ?? string.Empty));
            sb.AppendLine("terminalRole=" + (result.TerminalRole ?? string.Empty));
            sb.AppendLine("v5MarkerElementId=" + (result.V5MarkerElementId != null ? GalroLiaElementIdCompat.GetValue(result.V5MarkerElementId).ToString() : "0"));
            sb.AppendLine("v5MarkerStationMm=" + RoundMm(result.V5MarkerStation).ToString());
            // A null candidate list prints as an empty value instead of failing the join.
            sb.AppendLine("candidateTerminalWallIds=" + string.Join(",", result.CandidateTerminalWallIds ?? new List<long>()));
            sb.AppendLine("selectedControllingWallId=" + result.ControllingWallId.ToString());
            sb.AppendLine("selectedWallWidthMm=" + RoundMm(result.WallWidth).ToString());
            sb.AppendLine("selectedWallFaceStationsMm=" + RoundMm(result.MinimumPhysicalFaceStation).ToString() + "," + RoundMm(result.MaximumPhysicalFaceStation).ToString());
            sb.AppendLine("markerInsideTerminalWallThickness=" + (result.MarkerInsideTerminalWallThickness ? "yes" : "no"));
            sb.AppendLine("selectedOutsideFaceStationMm=" + RoundMm(result.SelectedOutsideFaceStation).ToString());
            sb.AppendLine("selectedInsideFaceStationMm=" + RoundMm(result.SelectedInsideFaceStation).ToString());
            sb.AppendLine("correctionDistanceMm=" + RoundMm(result.CorrectionDistance).ToString());
            sb.AppendLine("expectedHalfWidthMm=" + RoundMm(expectedHalfWidth).ToString());
            sb.AppendLine("correctionMatchesHalfWidth=" + (correctionMatchesHalfWidth ? "yes" : "no"));
            sb.AppendLine("correctedV2MarkerElementId=n/a");
            // The corrected station is the selected outside face station when a correction was
            // applied, and 0 otherwise.
            sb.AppendLine("correctedV2MarkerStationMm=" + (result.CorrectionApplied ? RoundMm(result.SelectedOutsideFaceStation).ToString() : "0"));
            sb.AppendLine("correctionApplied=" + (result.CorrectionApplied ? "yes" : "no"));
            sb.AppendLine("resolutionPassed=" + (result.ResolutionSucceeded ? "yes" : "no"));
            sb.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
        }

        private static void AppendTerminalWallThicknessAudit(StringBuilder sb, FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult result, bool insideFaceRetained)
        {
            if (sb == null || result == null)
                return;

            // The terminal segment runs from the selected outside face to the selected inside face
            // and should equal the full wall width. Example: outside 10.0, inside 10.656 and width
            // 0.656 give a difference of 0.
            double actualSegment = Math.Abs(result.SelectedOutsideFaceStation - result.SelectedInsideFaceStation);
            double expectedSegment = result.WallWidth;
            double difference = Math.Abs(actualSegment - expectedSegment);
            // fullThickness also requires the marker to lie inside the wall thickness and the
            // segment to be longer than arx, so a zero-length segment never passes, even when the
            // width is near zero.
            bool fullThickness = result.MarkerInsideTerminalWallThickness && actualSegment > arx && difference <= arx;
            // thicknessPreserved further requires that an applied correction kept its inside face
            // and that a required correction was applied.
            bool thicknessPreserved = fullThickness &&
                (!result.CorrectionApplied || insideFaceRetained) &&
                (!result.CorrectionRequired || result.CorrectionApplied);

            // Unlike the array audit, these checks are exclusive and the first failure wins. When
            // no correction was required or applied, the audit passes even if
            // fullWallThicknessPreserved reports no.
            bool passed = true;
            string failureReason = string.Empty;
            if (result.CorrectionRequired && !result.CorrectionApplied)
            {
                passed = false;
                failureReason = "CorrectionRequiredButNotApplied";
            }
            else if (result.CorrectionApplied && !insideFaceRetained)
            {
                passed = false;
                failureReason = "InsideTerminalFaceNotRetained";
            }
            else if (result.CorrectionApplied && !fullThickness)
            {
                passed = false;
                failureReason = "TerminalSegmentNotFullWallThickness";
            }

            sb.AppendLine("V2 TERMINAL WALL THICKNESS AUDIT");
            sb.AppendLine("--------------------------------");
            sb.AppendLine("side=" + (result.SideName ?? string.Empty));
            sb.AppendLine("terminalRole=" + (result.TerminalRole ?? string.Empty));
            sb.AppendLine("controllingWallId=" + result.ControllingWallId.ToString());
            sb.AppendLine("wallTypeWidthMm=" + RoundMm(result.WallWidth).ToString());
            sb.AppendLine("outsideTerminalStationMm=" + RoundMm(result.SelectedOutsideFaceStation).ToString());
            sb.AppendLine("insidePhysicalFaceStationMm=" + RoundMm(result.SelectedInsideFaceStation).ToString());
            sb.AppendLine("actualTerminalSegmentMm=" + RoundMm(actualSegment).ToString());
            sb.AppendLine("expectedTerminalSegmentMm=" + RoundMm(expectedSegment).ToString());
            sb.AppendLine("terminalSegmentDifferenceMm=" + RoundMm(difference).ToString());
            sb.AppendLine("fullWallThicknessPreserved=" + (thicknessPreserved ? "yes" : "no"));
            sb.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            sb.AppendLine("failureReason=" + failureReason);
        }

        /// <summary>
        /// Returns its own text block instead of appending to a caller's builder, with the trailing
        /// newline trimmed.
        /// </summary>
        private static string BuildOverallPhysicalTerminalAudit(
            Document doc,
            string side,
            ElementId overallDimensionId,
            TerminalReferenceEntry startEntry,
            TerminalReferenceEntry endEntry,
            XYZ direction)
        {
            var sb = new StringBuilder();
            sb.AppendLine("V2 OVERALL PHYSICAL TERMINAL AUDIT");
            sb.AppendLine("----------------------------------");
            sb.AppendLine("side=" + (side ?? string.Empty));
            sb.AppendLine("overallDimensionId=" + (overallDimensionId != null ? GalroLiaElementIdCompat.GetValue(overallDimensionId).ToString() : "0"));

            // Authority defaults to V5Marker and switches to PhysicalOutsideFace only when the
            // entry's element resolves to a Wall; a null document or an unresolved element keeps
            // the default.
            string startAuthority = "V5Marker";
            string endAuthority = "V5Marker";
            if (startEntry != null && startEntry.GetReference() != null)
            {
                Element startElement = doc != null ? doc.GetElement(startEntry.GetReference().ElementId) : null;
                if (startElement is Wall)
                    startAuthority = "PhysicalOutsideFace";
            }
            if (endEntry != null && endEntry.GetReference() != null)
            {
                Element endElement = doc != null ? doc.GetElement(endEntry.GetReference().ElementId) : null;
                if (endElement is Wall)
                    endAuthority = "PhysicalOutsideFace";
            }

            sb.AppendLine("startReferenceAuthority=" + startAuthority);
            sb.AppendLine("startReferenceElementId=" + (startEntry != null && startEntry.GetReference() != null ? GalroLiaElementIdCompat.GetValue(startEntry.GetReference().ElementId).ToString() : "0"));
            sb.AppendLine("startStableRepresentation=" + (startEntry == null ? string.Empty : GetStableRepresentation(doc, startEntry.GetReference()) ?? string.Empty));
            sb.AppendLine("startStationMm=" + RoundMm(GetReferenceStation(startEntry, direction)).ToString());
            sb.AppendLine("endReferenceAuthority=" + endAuthority);
            sb.AppendLine("endReferenceElementId=" + (endEntry != null && endEntry.GetReference() != null ? GalroLiaElementIdCompat.GetValue(endEntry.GetReference().ElementId).ToString() : "0"));
            sb.AppendLine("endStableRepresentation=" + (endEntry == null ? string.Empty : GetStableRepresentation(doc, endEntry.GetReference()) ?? string.Empty));
            sb.AppendLine("endStationMm=" + RoundMm(GetReferenceStation(endEntry, direction)).ToString());

            bool startFound = false;
            bool endFound = false;
            // The dimension is searched only when the id is set and valid and the element is a
            // Dimension; otherwise both found flags stay false and the audit fails.
            if (doc != null && overallDimensionId != null && overallDimensionId != ElementId.InvalidElementId)
            {
                Dimension dimension = doc.GetElement(overallDimensionId) as Dimension;
                if (dimension != null && dimension.References != null)
                {
                    string startRepresentation = startEntry != null ? GetStableRepresentation(doc, startEntry.GetReference()) : null;
                    string endRepresentation = endEntry != null ? GetStableRepresentation(doc, endEntry.GetReference()) : null;
                    // Matching is an ordinal comparison of stable representations, so the actual
                    // dimension must hold the same reference strings, not merely references to the
                    // same elements.
                    foreach (Reference reference in dimension.References)
                    {
                        if (reference == null)
                            continue;

                        string representation = GetStableRepresentation(doc, reference);
                        if (!string.IsNullOrEmpty(startRepresentation) && string.Equals(representation, startRepresentation, StringComparison.Ordinal))
                            startFound = true;
                        if (!string.IsNullOrEmpty(endRepresentation) && string.Equals(representation, endRepresentation, StringComparison.Ordinal))
                            endFound = true;
                    }
                }
            }

            sb.AppendLine("physicalStartReferenceFoundInActualDimension=" + (startFound ? "yes" : "no"));
            sb.AppendLine("physicalEndReferenceFoundInActualDimension=" + (endFound ? "yes" : "no"));
            // Passing needs both entries, both references and both matches; any shortfall reports
            // the same single failure reason.
            bool passed = startEntry != null && endEntry != null &&
                startEntry.GetReference() != null && endEntry.GetReference() != null &&
                startFound && endFound;
            sb.AppendLine("auditPassed=" + (passed ? "yes" : "no"));
            sb.AppendLine("failureReason=" + (passed ? string.Empty : "OverallTerminalReferencesNotFoundInDimension"));
            return sb.ToString().TrimEnd();
        }

        // ================================ HELPERS ====================================

        private static bool SegmentsWithinDistance(XYZ a1, XYZ a2, XYZ b1, XYZ b2, double tolerance)
        {
            return SegmentDistance(a1, a2, b1, b2) <= tolerance;
        }

        /// <summary>
        /// When the two segments cross in plan, the distance is 0. Otherwise the shortest gap
        /// between two non-crossing segments lies at one of the four endpoints, so the minimum of
        /// the four endpoint-to-segment distances is the result.
        /// </summary>
        private static double SegmentDistance(XYZ a1, XYZ a2, XYZ b1, XYZ b2)
        {
            if (SegmentsIntersect(a1, a2, b1, b2))
                return 0.0;

            return Math.Min(
                Math.Min(PointToSegmentDistance(a1, b1, b2), PointToSegmentDistance(a2, b1, b2)),
                Math.Min(PointToSegmentDistance(b1, a1, a2), PointToSegmentDistance(b2, a1, a2)));
        }

        private static bool SegmentsIntersect(XYZ a1, XYZ a2, XYZ b1, XYZ b2)
        {
            return SegmentsStraddle(a1, a2, b1, b2) && SegmentsStraddle(b1, b2, a1, a2);
        }

        /// <summary>
        /// Uses the signs of 2D cross products: each segment's endpoints must lie strictly on
        /// opposite sides of the other's line. Because the test is strictly below 0.0, touching or
        /// collinear segments do not count as crossing here; SegmentDistance then measures them
        /// through the endpoint checks.
        /// </summary>
        private static bool SegmentsStraddle(XYZ a1, XYZ a2, XYZ b1, XYZ b2)
        {
            double crossB1 = Cross2D(a2 - a1, b1 - a1);
            double crossB2 = Cross2D(a2 - a1, b2 - a1);
            double crossA1 = Cross2D(b2 - b1, a1 - b1);
            double crossA2 = Cross2D(b2 - b1, a2 - b1);
            return crossB1 * crossB2 < 0.0 && crossA1 * crossA2 < 0.0;
        }

        /// <summary>
        /// Z component of the cross product, ignoring the inputs' Z coordinates. Example: (1, 0)
        /// and (0, 1) give 1, which is positive for a counter-clockwise turn.
        /// </summary>
        private static double Cross2D(XYZ first, XYZ second)
        {
            return first.X * second.Y - first.Y * second.X;
        }

        /// <summary>
        /// Projects the point onto the segment in XY and clamps the parameter t to 0..1, so points
        /// beyond an end are measured to that end. Example: segment (0,0)-(10,0) and point (12,3)
        /// give t = 1.2, clamped to 1, closest point (10,0) and distance about 3.6.
        /// </summary>
        private static double PointToSegmentDistance(XYZ point, XYZ segmentStart, XYZ segmentEnd)
        {
            XYZ segment = segmentEnd - segmentStart;
            double lengthSquared = segment.X * segment.X + segment.Y * segment.Y;
            // A segment whose squared plan length is below 1e-12 is treated as a point, which
            // avoids dividing by nearly zero.
            if (lengthSquared < 1e-12)
                return point.DistanceTo(segmentStart);

            double t = ((point.X - segmentStart.X) * segment.X + (point.Y - segmentStart.Y) * segment.Y) / lengthSquared;
            if (t < 0.0)
                t = 0.0;
            if (t > 1.0)
                t = 1.0;

            // DistanceTo is a full 3D distance, so a Z difference between the point and the
            // closest point adds to the result even though the projection ignored Z.
            XYZ closest = segmentStart + segment * t;
            return point.DistanceTo(closest);
        }

        private static double GetWallHalfWidth(Wall wall)
        {
            try
            {
                // The half width never goes below ExposureForegroundTolFt * 0.5. If reading Width
                // throws, ExposureForegroundTolFt is returned instead.
                return Math.Max(wall.Width * 0.5, ExposureForegroundTolFt * 0.5);
            }
            catch
            {
                return ExposureForegroundTolFt;
            }
        }

        // ========================= OPENING FACADE WALL RUNS =======================

        private static List<Wall> BuildOpeningFacadeWallRuns(
            List<Wall> visibleWalls,
            List<Wall> allWalls,
            int direction,
            double boundsMin,
            double boundsMax,
            double facadeLine,
            double lineTolerance,
            double overlapTolerance,
            out int runCount,
            out int wallCount,
            out string report)
        {
            // Collects facade walls, groups them into runs and returns the walls flattened in run
            // order, with runCount, wallCount and a text report as out values.
            runCount = 0;
            wallCount = 0;
            var log = new StringBuilder();
            var facadeWalls = new List<Wall>();
            // Ids already taken; the set is shared by both passes so each wall is added once.
            var seenIds = new HashSet<long>();

            if (visibleWalls != null)
            {
                foreach (Wall wall in visibleWalls)
                {
                    // Visible walls must align with the direction. seenIds.Add is evaluated before
                    // the alignment test, so a misaligned wall's id is still recorded.
                    if (wall != null && seenIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id)) && IsWallAlignedWithDirection(wall, direction))
                        facadeWalls.Add(wall);
                }
            }

            // The fallback search over all walls runs only when no visible wall qualified; its
            // results are not filtered for alignment here, but GroupCoherentFacadeRuns drops
            // misaligned walls.
            if (facadeWalls.Count == 0 && allWalls != null)
            {
                foreach (Wall wall in FindFallbackOpeningFacadeWalls(allWalls, direction, boundsMin, boundsMax, facadeLine, lineTolerance, overlapTolerance))
                {
                    if (wall != null && seenIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id)))
                        facadeWalls.Add(wall);
                }
            }

            List<FacadeWallRun> runs = GroupCoherentFacadeRuns(facadeWalls, direction);
            runCount = runs.Count;
            // This count is taken before grouping; wallCount below can be smaller when grouping
            // drops misaligned fallback walls.
            log.AppendLine("  visibleOpeningFacadeWalls=" + facadeWalls.Count.ToString() + ", coherentFacadeRuns=" + runs.Count.ToString());

            var orderedWalls = new List<Wall>();
            for (int runIndex = 0; runIndex < runs.Count; runIndex++)
            {
                FacadeWallRun run = runs[runIndex];
                run.SetIndex(runIndex);
                foreach (Wall wall in run.GetWalls())
                    orderedWalls.Add(wall);

                // Coordinates are in feet and are logged as whole millimetres by multiplying by
                // 304.8.
                log.AppendLine("  run[" + runIndex.ToString() + "] facadeLineMm=" + Math.Round(run.GetFacadeLine() * 304.8, 0).ToString() +
                    ", wallIds=[" + string.Join(",", run.GetWalls().Select(wall => GalroLiaElementIdCompat.GetValue(wall.Id))) +
                    "], wallCount=" + run.GetWalls().Count.ToString());

                foreach (Wall wall in run.GetWalls())
                {
                    log.AppendLine("    wall id=" + GalroLiaElementIdCompat.GetValue(wall.Id).ToString() +
                        ", lineCoordMm=" + Math.Round(GetWallLineCoordinate(wall, direction) * 304.8, 0).ToString());
                }
            }

            wallCount = orderedWalls.Count;
            report = log.ToString().TrimEnd();
            return orderedWalls;
        }

        private static List<FacadeWallRun> GroupCoherentFacadeRuns(List<Wall> walls, int direction)
        {
            var runs = new List<FacadeWallRun>();
            if (walls == null || walls.Count == 0)
                return runs;

            // Null and misaligned walls are dropped, and duplicate ids collapse to their first
            // occurrence, so each index below stands for one wall.
            List<Wall> distinctWalls = walls
                .Where(wall => wall != null && IsWallAlignedWithDirection(wall, direction))
                .GroupBy(wall => GalroLiaElementIdCompat.GetValue(wall.Id))
                .Select(group => group.First())
                .ToList();
            if (distinctWalls.Count == 0)
                return runs;

            int count = distinctWalls.Count;
            // Union-find over wall indices, where each wall starts as its own root.
            int[] parent = Enumerable.Range(0, count).ToArray();

            // Path halving: each step points a node at its grandparent, which shortens later
            // searches.
            int Find(int index)
            {
                while (parent[index] != index)
                {
                    parent[index] = parent[parent[index]];
                    index = parent[index];
                }
                return index;
            }

            // The second root is attached under the first; which root survives changes only the
            // dictionary keys below, not the groups themselves.
            void Union(int first, int second)
            {
                int firstRoot = Find(first);
                int secondRoot = Find(second);
                if (firstRoot != secondRoot)
                    parent[secondRoot] = firstRoot;
            }

            // Every pair is compared and unions chain, so walls A and C end up in one run through
            // B even when A and C are not adjacent to each other.
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    double lineI = GetWallLineCoordinate(distinctWalls[i], direction);
                    double lineJ = GetWallLineCoordinate(distinctWalls[j], direction);
                    // A pair joins when their line coordinates differ by at most ata and the walls
                    // are adjacent. Because the test is written as !(x > ata), a NaN difference
                    // also passes.
                    if (!(Math.Abs(lineI - lineJ) > ata) && WallsAreAdjacent(distinctWalls[i], distinctWalls[j], direction))
                        Union(i, j);
                }
            }

            // Keys are root indices, so each group is one connected set of walls.
            var groups = new Dictionary<long, List<Wall>>();
            for (int i = 0; i < count; i++)
            {
                int root = Find(i);
                if (!groups.ContainsKey(root))
                    groups[root] = new List<Wall>();
                groups[root].Add(distinctWalls[i]);
            }

            foreach (List<Wall> group in groups.Values)
            {
                List<Wall> sortedWalls = SortWallsAlongRun(group, direction);
                // A run's facade line is the mean of its walls' line coordinates; walls at 10.0
                // and 10.1 give 10.05.
                double line = sortedWalls.Average(wall => GetWallLineCoordinate(wall, direction));
                var run = new FacadeWallRun();
                run.SetFacadeLine(line);
                run.SetWalls(sortedWalls);
                runs.Add(run);
            }

            // Run order depends on direction: 0 and 3 sort facade lines ascending, while 2 and any
            // other value sort them descending. Ties break on the run's lowest X for 0 and 2, and
            // on its lowest Y otherwise.
            if (direction == 0)
                runs = runs.OrderBy(run => run.GetFacadeLine()).ThenBy(run => RunAlongStart(run, true)).ToList();
            else if (direction == 2)
                runs = runs.OrderByDescending(run => run.GetFacadeLine()).ThenBy(run => RunAlongStart(run, true)).ToList();
            else if (direction == 3)
                runs = runs.OrderBy(run => run.GetFacadeLine()).ThenBy(run => RunAlongStart(run, false)).ToList();
            else
                runs = runs.OrderByDescending(run => run.GetFacadeLine()).ThenBy(run => RunAlongStart(run, false)).ToList();

            // Indexes are set after sorting so that each one matches the run's list position.
            for (int i = 0; i < runs.Count; i++)
                runs[i].SetIndex(i);

            return runs;
        }

        /// <summary>
        /// Smallest X or Y among the endpoints of the run's walls, used to break ties between runs
        /// that share a facade line.
        /// </summary>
        private static double RunAlongStart(FacadeWallRun run, bool alongX)
        {
            // A run whose wall endpoints all fail to resolve keeps double.MaxValue and sorts after
            // its tied neighbours.
            double minimum = double.MaxValue;
            foreach (Wall wall in run.GetWalls())
            {
                XYZ start, end;
                if (TryGetWallEndpoints(wall, out start, out end))
                    minimum = Math.Min(minimum, alongX ? Math.Min(start.X, end.X) : Math.Min(start.Y, end.Y));
            }
            return minimum;
        }

        /// <summary>
        /// Two walls are adjacent when their extents along the run axis overlap or leave a gap
        /// within the tolerance; after that, the plan distance between their location segments is
        /// compared with the same tolerance.
        /// </summary>
        private static bool WallsAreAdjacent(Wall first, Wall second, int direction)
        {
            if (first == null || second == null)
                return false;

            XYZ firstStart, firstEnd;
            if (!TryGetWallEndpoints(first, out firstStart, out firstEnd))
                return false;

            XYZ secondStart, secondEnd;
            if (!TryGetWallEndpoints(second, out secondStart, out secondEnd))
                return false;

            // Ends may be separated by up to both half widths plus FacadeConnectTolFt and still
            // join. For example, two 200 mm walls allow a gap of FacadeConnectTolFt + 100 + 100 mm.
            double tolerance = FacadeConnectTolFt + GetWallHalfWidth(first) + GetWallHalfWidth(second);

            // Directions 0 and 2 measure along X, and all others along Y. Overlapping ranges leave
            // the gap at 0.0. Example: X ranges 0..10 and 10.5..20 give a gap of 0.5.
            if (direction == 0 || direction == 2)
            {
                double firstMin = Math.Min(firstStart.X, firstEnd.X);
                double firstMax = Math.Max(firstStart.X, firstEnd.X);
                double secondMin = Math.Min(secondStart.X, secondEnd.X);
                double secondMax = Math.Max(secondStart.X, secondEnd.X);
                double gap = 0.0;
                if (firstMax < secondMin)
                    gap = secondMin - firstMax;
                else if (secondMax < firstMin)
                    gap = firstMin - secondMax;
                if (gap <= tolerance)
                    return true;
            }
            else
            {
                double firstMin = Math.Min(firstStart.Y, firstEnd.Y);
                double firstMax = Math.Max(firstStart.Y, firstEnd.Y);
                double secondMin = Math.Min(secondStart.Y, secondEnd.Y);
                double secondMax = Math.Max(secondStart.Y, secondEnd.Y);
                double gap = 0.0;
                if (firstMax < secondMin)
                    gap = secondMin - firstMax;
                else if (secondMax < firstMin)
                    gap = firstMin - secondMax;
                if (gap <= tolerance)
                    return true;
            }

            return SegmentDistance(firstStart, firstEnd, secondStart, secondEnd) <= tolerance;
        }
    }
}
