/*
 * Builds plain-text key=value diagnostic reports for the start and end terminals of one side's V2
 * wall/overall dimension chain, and provides 2D segment-distance helpers.
 * BuildV2TerminalResolutionDiagnostics passes a single StringBuilder through the Append* helpers
 * in a fixed order: face resolution, direct reference, range filter, wall thickness, final
 * reference array, then a wall/overall parity block. Each terminal's result object supplies face
 * stations and correction flags, and the chain's faces are checked against them. A station is a
 * face origin projected onto perpDir with a dot product, and each station goes through FtToMmRound
 * before output. BuildV2OverallPhysicalTerminalAudit separately checks that a placed overall
 * Dimension holds the start and end face references, matching them by stable reference string.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Writes sections in a fixed order: face resolution for start then end, direct reference
        /// for start then end, the range-filter block, both thickness audits, the final array
        /// audit, and the parity block. It only reports the counts and flags the caller computed
        /// and does not filter anything itself. A null v5Terminals gives an empty side name rather
        /// than failing.
        /// </summary>
        private static string BuildV2TerminalResolutionDiagnostics(
            Document doc,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 v5Terminals,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult startTerm,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult endTerm,
            double v5RangeStart,
            double v5RangeEnd,
            double correctedRangeStart,
            double correctedRangeEnd,
            int internalBefore,
            int internalAfter,
            int removedOutside,
            bool dupStartRemoved,
            bool dupEndRemoved,
            bool oppositeStartRetained,
            bool oppositeEndRetained,
            List<FaceRefInfo> finalChainFaces,
            XYZ perpDir,
            bool rangeFilterPassed)
        {
            string sideName = v5Terminals != null ? v5Terminals.SideName : string.Empty;
            var sb = new System.Text.StringBuilder();
            // Both resolution blocks go before both direct-reference blocks, so the report is
            // grouped by section rather than by terminal. A null terminal makes its helper return
            // without writing anything.
            AppendV2PhysicalTerminalFaceResolution(sb, startTerm);
            AppendV2PhysicalTerminalFaceResolution(sb, endTerm);
            AppendV2DirectPhysicalTerminalReference(sb, startTerm);
            AppendV2DirectPhysicalTerminalReference(sb, endTerm);

            sb.AppendLine("V2 TERMINAL RANGE FILTER AUDIT");
            sb.AppendLine("------------------------------");
            sb.AppendLine("side=" + (sideName ?? string.Empty));
            // The four range values are caller-supplied stations, printed raw and not checked
            // against each other here.
            sb.AppendLine("v5RangeStartMm=" + FtToMmRound(v5RangeStart).ToString());
            sb.AppendLine("v5RangeEndMm=" + FtToMmRound(v5RangeEnd).ToString());
            sb.AppendLine("correctedV2RangeStartMm=" + FtToMmRound(correctedRangeStart).ToString());
            sb.AppendLine("correctedV2RangeEndMm=" + FtToMmRound(correctedRangeEnd).ToString());
            sb.AppendLine("internalReferenceCountBefore=" + internalBefore.ToString());
            sb.AppendLine("internalReferenceCountAfter=" + internalAfter.ToString());
            sb.AppendLine("referencesRemovedOutsideCorrectedRange=" + removedOutside.ToString());
            sb.AppendLine("duplicateReferenceAtStartMarkerRemoved=" + (dupStartRemoved ? "yes" : "no"));
            sb.AppendLine("duplicateReferenceAtEndMarkerRemoved=" + (dupEndRemoved ? "yes" : "no"));
            sb.AppendLine("oppositeTerminalWallFaceRetainedAtStart=" + (oppositeStartRetained ? "yes" : "no"));
            sb.AppendLine("oppositeTerminalWallFaceRetainedAtEnd=" + (oppositeEndRetained ? "yes" : "no"));
            sb.AppendLine("rangeFilterPassed=" + (rangeFilterPassed ? "yes" : "no"));
            // The reason is empty on pass and this one fixed code on any failure, because only the
            // caller's boolean is known here.
            sb.AppendLine("failureReason=" + (rangeFilterPassed ? string.Empty : "StationBasisMismatchOrEmptyInternals"));
            // The opposite-face-retained flag from the range filter becomes the thickness audit's
            // insideFaceRetained argument, which drives its inside-face check.
            AppendV2TerminalWallThicknessAudit(sb, startTerm, oppositeStartRetained);
            AppendV2TerminalWallThicknessAudit(sb, endTerm, oppositeEndRetained);
            AppendV2FinalTerminalReferenceArrayAudit(
                doc,
                sb,
                sideName,
                finalChainFaces,
                startTerm,
                endTerm,
                v5Terminals,
                perpDir);

            // These defaults apply when the final chain is empty or a face lacks a reference or
            // origin: ids stay invalid and stations fall back to the corrected range ends.
            ElementId wallStartId = ElementId.InvalidElementId;
            ElementId wallEndId = ElementId.InvalidElementId;
            double wallStartSt = correctedRangeStart;
            double wallEndSt = correctedRangeEnd;
            if (finalChainFaces != null && finalChainFaces.Count > 0)
            {
                if (finalChainFaces[0].Reference != null)
                {
                    wallStartId = finalChainFaces[0].Reference.ElementId;
                }

                if (finalChainFaces[finalChainFaces.Count - 1].Reference != null)
                {
                    wallEndId = finalChainFaces[finalChainFaces.Count - 1].Reference.ElementId;
                }

                if (finalChainFaces[0].Origin != null && perpDir != null)
                {
                    // Station is the origin's projection on perpDir; for example, origin (3,4,0)
                    // with perpDir (0,1,0) gives 4 ft.
                    wallStartSt = finalChainFaces[0].Origin.DotProduct(perpDir);
                }

                if (finalChainFaces[finalChainFaces.Count - 1].Origin != null && perpDir != null)
                {
                    wallEndSt = finalChainFaces[finalChainFaces.Count - 1].Origin.DotProduct(perpDir);
                }
            }

            // Parity here means only that a valid element id was found at that end of the chain; a
            // null or invalid id counts as no parity.
            bool startParity = wallStartId != null && wallStartId != ElementId.InvalidElementId;
            bool endParity = wallEndId != null && wallEndId != ElementId.InvalidElementId;
            sb.AppendLine("V2 WALL/OVERALL TERMINAL PARITY");
            sb.AppendLine("-------------------------------");
            sb.AppendLine("side=" + (sideName ?? string.Empty));
            sb.AppendLine("wallStartMarkerId=" + GalroLiaElementIdCompat.GetValue(wallStartId));
            sb.AppendLine("wallStartStationMm=" + FtToMmRound(wallStartSt));
            // The overall lines reuse the same wall id and station variables, so they always print
            // the same values as the wall lines.
            sb.AppendLine("overallStartMarkerId=" + GalroLiaElementIdCompat.GetValue(wallStartId));
            sb.AppendLine("overallStartStationMm=" + FtToMmRound(wallStartSt));
            sb.AppendLine("wallEndMarkerId=" + GalroLiaElementIdCompat.GetValue(wallEndId));
            sb.AppendLine("wallEndStationMm=" + FtToMmRound(wallEndSt));
            sb.AppendLine("overallEndMarkerId=" + GalroLiaElementIdCompat.GetValue(wallEndId));
            sb.AppendLine("overallEndStationMm=" + FtToMmRound(wallEndSt));
            sb.AppendLine("startParity=" + (startParity ? "yes" : "no"));
            sb.AppendLine("endParity=" + (endParity ? "yes" : "no"));
            // Passes only when both ends have a valid id.
            sb.AppendLine("auditPassed=" + ((startParity && endParity) ? "yes" : "no"));

            // TrimEnd drops the newline left by the last AppendLine so callers can join sections
            // without blank lines.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Writes one terminal's chosen outside and inside faces and the reference actually used,
        /// each with element id, stable string and station. Null ids print as 0 and null strings as
        /// empty, so the keys are the same for every terminal.
        /// </summary>
        private static void AppendV2DirectPhysicalTerminalReference(
            System.Text.StringBuilder sb,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult term)
        {
            if (sb == null || term == null)
            {
                return;
            }

            sb.AppendLine("V2 DIRECT PHYSICAL TERMINAL REFERENCE");
            sb.AppendLine("-------------------------------------");
            sb.AppendLine("side=" + (term.SideName ?? string.Empty));
            sb.AppendLine("terminalRole=" + (term.TerminalRole ?? string.Empty));
            sb.AppendLine("v5MarkerElementId=" + (term.V5MarkerElementId != null
                ? GalroLiaElementIdCompat.GetValue(term.V5MarkerElementId)
                : 0));
            sb.AppendLine("v5MarkerStationMm=" + FtToMmRound(term.V5MarkerStation));
            sb.AppendLine("controllingWallId=" + term.ControllingWallId);
            sb.AppendLine("outsideFaceReferenceElementId=" + (term.SelectedOutsideFaceElementId != null
                ? GalroLiaElementIdCompat.GetValue(term.SelectedOutsideFaceElementId)
                : 0));
            sb.AppendLine("outsideFaceStableRepresentation=" + (term.SelectedOutsideFaceStableRepresentation ?? string.Empty));
            sb.AppendLine("outsideFaceStationMm=" + FtToMmRound(term.SelectedOutsideFaceStation));
            sb.AppendLine("insideFaceReferenceElementId=" + (term.SelectedInsideFaceElementId != null
                ? GalroLiaElementIdCompat.GetValue(term.SelectedInsideFaceElementId)
                : 0));
            sb.AppendLine("insideFaceStableRepresentation=" + (term.SelectedInsideFaceStableRepresentation ?? string.Empty));
            sb.AppendLine("insideFaceStationMm=" + FtToMmRound(term.SelectedInsideFaceStation));
            sb.AppendLine("physicalReferenceValid=" + (term.PhysicalReferenceValid ? "yes" : "no"));
            sb.AppendLine("correctionRequired=" + (term.CorrectionRequired ? "yes" : "no"));
            // Written as a constant, because no corrected marker element is created on this path.
            sb.AppendLine("correctedV2MarkerCreationAttempted=no");
            // When the terminal leaves its authority unset, the report shows the V5 marker as the
            // authority.
            sb.AppendLine("terminalReferenceAuthority=" + (term.TerminalReferenceAuthority ?? "V5Marker"));
            sb.AppendLine("terminalReferenceUsedElementId=" + (term.TerminalReferenceUsedElementId != null
                ? GalroLiaElementIdCompat.GetValue(term.TerminalReferenceUsedElementId)
                : 0));
            sb.AppendLine("terminalReferenceUsedStableRepresentation=" + (term.TerminalReferenceUsedStableRepresentation ?? string.Empty));
            sb.AppendLine("terminalReferenceUsedStationMm=" + FtToMmRound(term.TerminalReferenceUsedStation));
            sb.AppendLine("correctionApplied=" + (term.CorrectionApplied ? "yes" : "no"));
            sb.AppendLine("failureReason=" + (term.FailureReason ?? string.Empty));
        }

        /// <summary>
        /// Inspects the two faces at each end of the final chain and checks that a corrected
        /// terminal uses its outside face, keeps its inside face, no longer contains the V5 marker,
        /// and has no extra copies of an outside face. Writes a pass flag with one failure code.
        /// </summary>
        private static void AppendV2FinalTerminalReferenceArrayAudit(
            Document doc,
            System.Text.StringBuilder sb,
            string sideName,
            List<FaceRefInfo> finalChainFaces,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult startTerm,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult endTerm,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 v5Terminals,
            XYZ perpDir)
        {
            if (sb == null)
            {
                return;
            }

            sb.AppendLine("V2 FINAL TERMINAL REFERENCE ARRAY AUDIT");
            sb.AppendLine("---------------------------------------");
            sb.AppendLine("side=" + (sideName ?? string.Empty));
            var wallReferenceCount = finalChainFaces != null ? finalChainFaces.Count : 0;
            sb.AppendLine("finalWallReferenceCount=" + wallReferenceCount);

            // Ends are picked by index with count guards: with one face, first and last are the
            // same face and second and penultimate are null; with two faces, second is the last
            // face and penultimate is the first.
            var firstRef = wallReferenceCount > 0 ? finalChainFaces[0] : null;
            var secondRef = wallReferenceCount > 1 ? finalChainFaces[1] : null;
            var penultRef = wallReferenceCount > 1 ? finalChainFaces[wallReferenceCount - 2] : null;
            var lastRef = wallReferenceCount > 0 ? finalChainFaces[wallReferenceCount - 1] : null;

            AppendFaceAuditFields(doc, sb, "firstReference", firstRef, perpDir);
            AppendFaceAuditFields(doc, sb, "secondReference", secondRef, perpDir);
            AppendFaceAuditFields(doc, sb, "penultimateReference", penultRef, perpDir);
            AppendFaceAuditFields(doc, sb, "lastReference", lastRef, perpDir);

            double firstStation = GetFaceStation(firstRef, perpDir);
            double secondStation = GetFaceStation(secondRef, perpDir);
            double penultStation = GetFaceStation(penultRef, perpDir);
            double lastStation = GetFaceStation(lastRef, perpDir);
            // Segments are absolute station differences; for example, stations 10.0 and 10.5 ft
            // give 0.5 ft. A null neighbour has station 0.0, so with a single face the start
            // segment equals the first station's magnitude.
            sb.AppendLine("startTerminalSegmentMm=" + FtToMmRound(Math.Abs(secondStation - firstStation)));
            sb.AppendLine("endTerminalSegmentMm=" + FtToMmRound(Math.Abs(lastStation - penultStation)));

            // Only a terminal with a correction applied can report its outside face as used, and
            // that face must be the chain's first face as judged by FacesMatchTerminal within
            // V2TerminalOneMmFt.
            bool outsideStartUsed = startTerm != null && startTerm.CorrectionApplied
                && FacesMatchTerminal(doc, firstRef, startTerm.SelectedOutsideFaceReference, startTerm.SelectedOutsideFaceStableRepresentation, startTerm.SelectedOutsideFaceElementId, startTerm.SelectedOutsideFaceStation, perpDir, V2TerminalOneMmFt);
            // Inside-face presence is computed even without a correction, but it affects the
            // verdict only when CorrectionApplied is true.
            bool insideStartRetained = IsInsideFacePresent(doc, finalChainFaces, startTerm, perpDir, V2TerminalOneMmFt);
            bool insideEndRetained = IsInsideFacePresent(doc, finalChainFaces, endTerm, perpDir, V2TerminalOneMmFt);
            bool outsideEndUsed = endTerm != null && endTerm.CorrectionApplied
                && FacesMatchTerminal(doc, lastRef, endTerm.SelectedOutsideFaceReference, endTerm.SelectedOutsideFaceStableRepresentation, endTerm.SelectedOutsideFaceElementId, endTerm.SelectedOutsideFaceStation, perpDir, V2TerminalOneMmFt);

            bool v5StartMarkerInArray = false;
            bool v5EndMarkerInArray = false;
            // V5 markers are found by ordinal equality of stable reference strings; a null or
            // empty marker string never matches, and faces without a reference are skipped.
            if (finalChainFaces != null && v5Terminals != null)
            {
                string v5StartStable = TryGetStableReferenceStringV4(doc, v5Terminals.StartMarkerReference);
                string v5EndStable = TryGetStableReferenceStringV4(doc, v5Terminals.EndMarkerReference);
                foreach (var f in finalChainFaces)
                {
                    if (f == null || f.Reference == null)
                    {
                        continue;
                    }

                    string fs = TryGetStableReferenceStringV4(doc, f.Reference);
                    if (!string.IsNullOrEmpty(v5StartStable)
                        && string.Equals(fs, v5StartStable, StringComparison.Ordinal))
                    {
                        v5StartMarkerInArray = true;
                    }

                    if (!string.IsNullOrEmpty(v5EndStable)
                        && string.Equals(fs, v5EndStable, StringComparison.Ordinal))
                    {
                        v5EndMarkerInArray = true;
                    }
                }
            }

            // Counts every chain face matching the start outside face, then every face matching
            // the end outside face; a face matching both terminals is counted twice.
            int outsideCount = 0;
            if (finalChainFaces != null && startTerm != null && startTerm.CorrectionApplied)
            {
                foreach (var f in finalChainFaces)
                {
                    if (FacesMatchTerminal(doc, f, startTerm.SelectedOutsideFaceReference, startTerm.SelectedOutsideFaceStableRepresentation, startTerm.SelectedOutsideFaceElementId, startTerm.SelectedOutsideFaceStation, perpDir, V2TerminalOneMmFt))
                    {
                        outsideCount++;
                    }
                }
            }

            if (finalChainFaces != null && endTerm != null && endTerm.CorrectionApplied)
            {
                foreach (var f in finalChainFaces)
                {
                    if (FacesMatchTerminal(doc, f, endTerm.SelectedOutsideFaceReference, endTerm.SelectedOutsideFaceStableRepresentation, endTerm.SelectedOutsideFaceElementId, endTerm.SelectedOutsideFaceStation, perpDir, V2TerminalOneMmFt))
                    {
                        outsideCount++;
                    }
                }
            }

            // One occurrence is expected for each corrected terminal, and any match beyond that is
            // a duplicate. For example, both ends corrected with 3 matches gives 3 - 2 = 1
            // duplicate; the result is clamped at zero.
            int expectedTerminalOutsideOccurrences = 0;
            if (startTerm != null && startTerm.CorrectionApplied)
            {
                expectedTerminalOutsideOccurrences++;
            }

            if (endTerm != null && endTerm.CorrectionApplied)
            {
                expectedTerminalOutsideOccurrences++;
            }

            int outsideDuplicateCount = Math.Max(0, outsideCount - expectedTerminalOutsideOccurrences);
            sb.AppendLine("outsideFaceDuplicateCountAfterAssembly=" + outsideDuplicateCount);
            sb.AppendLine("outsideStartPhysicalFaceUsed=" + (outsideStartUsed ? "yes" : "no"));
            sb.AppendLine("insideStartPhysicalFaceRetained=" + (insideStartRetained ? "yes" : "no"));
            sb.AppendLine("insideEndPhysicalFaceRetained=" + (insideEndRetained ? "yes" : "no"));
            sb.AppendLine("outsideEndPhysicalFaceUsed=" + (outsideEndUsed ? "yes" : "no"));
            sb.AppendLine("v5StartMarkerPresentInV2Array=" + (v5StartMarkerInArray ? "yes" : "no"));
            sb.AppendLine("v5EndMarkerPresentInV2Array=" + (v5EndMarkerInArray ? "yes" : "no"));

            // Checks run in sequence, and each failure overwrites auditFail, so the reported
            // reason is the last failing check while auditPassed stays false once any check fails.
            bool auditPassed = true;
            string auditFail = string.Empty;
            if (startTerm != null && startTerm.CorrectionRequired && !startTerm.CorrectionApplied)
            {
                auditPassed = false;
                auditFail = "StartCorrectionRequiredButNotApplied";
            }

            if (endTerm != null && endTerm.CorrectionRequired && !endTerm.CorrectionApplied)
            {
                auditPassed = false;
                auditFail = "EndCorrectionRequiredButNotApplied";
            }

            if (startTerm != null && startTerm.CorrectionApplied)
            {
                if (!outsideStartUsed || !insideStartRetained)
                {
                    auditPassed = false;
                    auditFail = "StartPhysicalTerminalFacesNotInFinalArray";
                }
            }

            if (endTerm != null && endTerm.CorrectionApplied)
            {
                if (!outsideEndUsed || !insideEndRetained)
                {
                    auditPassed = false;
                    auditFail = "EndPhysicalTerminalFacesNotInFinalArray";
                }
            }

            if (startTerm != null && startTerm.CorrectionApplied && v5StartMarkerInArray)
            {
                auditPassed = false;
                auditFail = "V5StartMarkerStillInV2Array";
            }

            if (endTerm != null && endTerm.CorrectionApplied && v5EndMarkerInArray)
            {
                auditPassed = false;
                auditFail = "V5EndMarkerStillInV2Array";
            }

            if (outsideDuplicateCount != 0)
            {
                auditPassed = false;
                auditFail = "OutsideFaceDuplicateRemaining";
            }

            sb.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
            sb.AppendLine("failureReason=" + auditFail);
        }

        /// <summary>
        /// Writes the ElementId, StableRepresentation and StationMm lines under the given prefix. A
        /// missing face or reference still writes all three keys with 0 and empty values, so every
        /// report has the same set of lines.
        /// </summary>
        private static void AppendFaceAuditFields(
            Document doc,
            System.Text.StringBuilder sb,
            string prefix,
            FaceRefInfo face,
            XYZ perpDir)
        {
            if (face == null || face.Reference == null)
            {
                sb.AppendLine(prefix + "ElementId=0");
                sb.AppendLine(prefix + "StableRepresentation=");
                sb.AppendLine(prefix + "StationMm=0");
                return;
            }

            sb.AppendLine(prefix + "ElementId=" + GalroLiaElementIdCompat.GetValue(face.Reference.ElementId));
            sb.AppendLine(prefix + "StableRepresentation=" + (TryGetStableReferenceStringV4(doc, face.Reference) ?? string.Empty));
            sb.AppendLine(prefix + "StationMm=" + FtToMmRound(GetFaceStation(face, perpDir)));
        }

        /// <summary>
        /// Returns 0.0 instead of throwing when the face, its origin or the direction is missing;
        /// otherwise returns the origin's dot product with perpDir.
        /// </summary>
        private static double GetFaceStation(FaceRefInfo face, XYZ perpDir)
        {
            if (face == null || face.Origin == null || perpDir == null)
            {
                return 0.0;
            }

            return face.Origin.DotProduct(perpDir);
        }

        /// <summary>
        /// Reports how a terminal's controlling wall and its outside and inside faces were chosen.
        /// It also checks whether the correction distance equals half the wall width.
        /// </summary>
        private static void AppendV2PhysicalTerminalFaceResolution(
            System.Text.StringBuilder sb,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult term)
        {
            if (sb == null || term == null)
            {
                return;
            }

            // The half-width match counts only when a correction was applied; for example, width
            // 0.6 ft gives half 0.3 ft, and a correction of 0.3 ft matches if the difference is
            // within V2TerminalOneMmFt.
            double halfW = term.WallWidth * 0.5;
            bool halfMatch = term.CorrectionApplied
                && Math.Abs(term.CorrectionDistance - halfW) <= V2TerminalOneMmFt;

            sb.AppendLine("V2 PHYSICAL TERMINAL FACE RESOLUTION");
            sb.AppendLine("------------------------------------");
            sb.AppendLine("side=" + (term.SideName ?? string.Empty));
            sb.AppendLine("terminalRole=" + (term.TerminalRole ?? string.Empty));
            sb.AppendLine("v5MarkerElementId=" + (term.V5MarkerElementId != null
                ? GalroLiaElementIdCompat.GetValue(term.V5MarkerElementId)
                : 0));
            sb.AppendLine("v5MarkerStationMm=" + FtToMmRound(term.V5MarkerStation));
            // A null candidate list prints as an empty value rather than failing the join.
            sb.AppendLine("candidateTerminalWallIds=" + string.Join(",", term.CandidateTerminalWallIds ?? new List<long>()));
            sb.AppendLine("selectedControllingWallId=" + term.ControllingWallId);
            sb.AppendLine("selectedWallWidthMm=" + FtToMmRound(term.WallWidth));
            sb.AppendLine("selectedWallFaceStationsMm=" + FtToMmRound(term.MinimumPhysicalFaceStation)
                + "," + FtToMmRound(term.MaximumPhysicalFaceStation));
            sb.AppendLine("markerInsideTerminalWallThickness=" + (term.MarkerInsideTerminalWallThickness ? "yes" : "no"));
            sb.AppendLine("selectedOutsideFaceStationMm=" + FtToMmRound(term.SelectedOutsideFaceStation));
            sb.AppendLine("selectedInsideFaceStationMm=" + FtToMmRound(term.SelectedInsideFaceStation));
            sb.AppendLine("correctionDistanceMm=" + FtToMmRound(term.CorrectionDistance));
            sb.AppendLine("expectedHalfWidthMm=" + FtToMmRound(halfW));
            sb.AppendLine("correctionMatchesHalfWidth=" + (halfMatch ? "yes" : "no"));
            sb.AppendLine("correctedV2MarkerElementId=n/a");
            // The corrected station reports the selected outside face station when a correction
            // was applied, and 0 otherwise.
            sb.AppendLine("correctedV2MarkerStationMm=" + (term.CorrectionApplied
                ? FtToMmRound(term.SelectedOutsideFaceStation)
                : 0));
            sb.AppendLine("correctionApplied=" + (term.CorrectionApplied ? "yes" : "no"));
            sb.AppendLine("resolutionPassed=" + (term.ResolutionSucceeded ? "yes" : "no"));
            sb.AppendLine("failureReason=" + (term.FailureReason ?? string.Empty));
        }

        /// <summary>
        /// Measures the terminal segment as the distance between the outside and inside face
        /// stations and compares it with the wall width. It reports whether the full thickness is
        /// kept and gives a single failure code.
        /// </summary>
        private static void AppendV2TerminalWallThicknessAudit(
            System.Text.StringBuilder sb,
            FullStackDimensionV2WallOverallEngine.V2PhysicalTerminalResult term,
            bool insideFaceRetained)
        {
            if (sb == null || term == null)
            {
                return;
            }

            // For example, outside 10.0 ft, inside 10.6 ft and width 0.6 ft give actual 0.6, diff
            // 0, so the thickness counts as full.
            double actual = Math.Abs(term.SelectedOutsideFaceStation - term.SelectedInsideFaceStation);
            double expected = term.WallWidth;
            double diff = Math.Abs(actual - expected);
            // The actual > tolerance term rejects a zero-length segment even if the wall width is
            // also near zero.
            bool fullThickness = term.MarkerInsideTerminalWallThickness
                && actual > V2TerminalOneMmFt
                && diff <= V2TerminalOneMmFt;
            // Preservation also requires the inside face to be kept when a correction was applied,
            // and the correction to have been applied when one was required.
            bool preserved = fullThickness
                && (!term.CorrectionApplied || insideFaceRetained)
                && (!term.CorrectionRequired || term.CorrectionApplied);

            bool auditPassed = true;
            string fail = string.Empty;
            // This else-if chain reports only the first failing condition. A terminal that needed
            // no correction passes even when fullThickness is false.
            if (term.CorrectionRequired && !term.CorrectionApplied)
            {
                auditPassed = false;
                fail = "CorrectionRequiredButNotApplied";
            }
            else if (term.CorrectionApplied && !insideFaceRetained)
            {
                auditPassed = false;
                fail = "InsideTerminalFaceNotRetained";
            }
            else if (term.CorrectionApplied && !fullThickness)
            {
                auditPassed = false;
                fail = "TerminalSegmentNotFullWallThickness";
            }

            sb.AppendLine("V2 TERMINAL WALL THICKNESS AUDIT");
            sb.AppendLine("--------------------------------");
            sb.AppendLine("side=" + (term.SideName ?? string.Empty));
            sb.AppendLine("terminalRole=" + (term.TerminalRole ?? string.Empty));
            sb.AppendLine("controllingWallId=" + term.ControllingWallId);
            sb.AppendLine("wallTypeWidthMm=" + FtToMmRound(term.WallWidth));
            sb.AppendLine("outsideTerminalStationMm=" + FtToMmRound(term.SelectedOutsideFaceStation));
            sb.AppendLine("insidePhysicalFaceStationMm=" + FtToMmRound(term.SelectedInsideFaceStation));
            sb.AppendLine("actualTerminalSegmentMm=" + FtToMmRound(actual));
            sb.AppendLine("expectedTerminalSegmentMm=" + FtToMmRound(expected));
            sb.AppendLine("terminalSegmentDifferenceMm=" + FtToMmRound(diff));
            sb.AppendLine("fullWallThicknessPreserved=" + (preserved ? "yes" : "no"));
            sb.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
            sb.AppendLine("failureReason=" + fail);
        }

        /// <summary>
        /// Rebuilds the overall dimension's terminal audit from the placed element. An end's
        /// authority is PhysicalOutsideFace when its reference element is a Wall, and V5Marker
        /// otherwise. Presence is then checked by matching stable strings against the dimension's
        /// own references.
        /// </summary>
        private static string BuildV2OverallPhysicalTerminalAudit(
            Document doc,
            string sideName,
            ElementId overallDimensionId,
            FaceRefInfo startFace,
            FaceRefInfo endFace,
            XYZ perpDir)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("V2 OVERALL PHYSICAL TERMINAL AUDIT");
            sb.AppendLine("----------------------------------");
            sb.AppendLine("side=" + (sideName ?? string.Empty));
            sb.AppendLine("overallDimensionId=" + (overallDimensionId != null
                ? GalroLiaElementIdCompat.GetValue(overallDimensionId)
                : 0));

            string startAuth = "V5Marker";
            string endAuth = "V5Marker";
            if (startFace != null && startFace.Reference != null && doc != null)
            {
                if (doc.GetElement(startFace.Reference.ElementId) is Wall)
                {
                    startAuth = "PhysicalOutsideFace";
                }
            }

            if (endFace != null && endFace.Reference != null && doc != null)
            {
                if (doc.GetElement(endFace.Reference.ElementId) is Wall)
                {
                    endAuth = "PhysicalOutsideFace";
                }
            }

            sb.AppendLine("startReferenceAuthority=" + startAuth);
            sb.AppendLine("startReferenceElementId=" + (startFace != null && startFace.Reference != null
                ? GalroLiaElementIdCompat.GetValue(startFace.Reference.ElementId)
                : 0));
            sb.AppendLine("startStableRepresentation=" + (startFace != null
                ? TryGetStableReferenceStringV4(doc, startFace.Reference) ?? string.Empty
                : string.Empty));
            sb.AppendLine("startStationMm=" + FtToMmRound(GetFaceStation(startFace, perpDir)));
            sb.AppendLine("endReferenceAuthority=" + endAuth);
            sb.AppendLine("endReferenceElementId=" + (endFace != null && endFace.Reference != null
                ? GalroLiaElementIdCompat.GetValue(endFace.Reference.ElementId)
                : 0));
            sb.AppendLine("endStableRepresentation=" + (endFace != null
                ? TryGetStableReferenceStringV4(doc, endFace.Reference) ?? string.Empty
                : string.Empty));
            sb.AppendLine("endStationMm=" + FtToMmRound(GetFaceStation(endFace, perpDir)));

            bool startInDim = false;
            bool endInDim = false;
            // With a null or invalid dimension id, or an element that is not a Dimension, both
            // flags stay false and the audit fails.
            if (doc != null && overallDimensionId != null && overallDimensionId != ElementId.InvalidElementId)
            {
                var dim = doc.GetElement(overallDimensionId) as Dimension;
                if (dim != null && dim.References != null)
                {
                    string startStable = startFace != null ? TryGetStableReferenceStringV4(doc, startFace.Reference) : null;
                    string endStable = endFace != null ? TryGetStableReferenceStringV4(doc, endFace.Reference) : null;
                    foreach (Reference r in dim.References)
                    {
                        if (r == null)
                        {
                            continue;
                        }

                        // Each dimension reference is matched by ordinal stable-string equality;
                        // an empty face string never counts as found.
                        string rs = TryGetStableReferenceStringV4(doc, r);
                        if (!string.IsNullOrEmpty(startStable)
                            && string.Equals(rs, startStable, StringComparison.Ordinal))
                        {
                            startInDim = true;
                        }

                        if (!string.IsNullOrEmpty(endStable)
                            && string.Equals(rs, endStable, StringComparison.Ordinal))
                        {
                            endInDim = true;
                        }
                    }
                }
            }

            sb.AppendLine("physicalStartReferenceFoundInActualDimension=" + (startInDim ? "yes" : "no"));
            sb.AppendLine("physicalEndReferenceFoundInActualDimension=" + (endInDim ? "yes" : "no"));
            // Passes only when both faces and their references exist and both were found in the
            // dimension.
            bool auditPassed = startFace != null && endFace != null
                && startFace.Reference != null && endFace.Reference != null
                && startInDim && endInDim;
            sb.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
            sb.AppendLine("failureReason=" + (auditPassed
                ? string.Empty
                : "OverallTerminalReferencesNotFoundInDimension"));
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Treats the segments as touching when their distance, from DistanceBetweenPlanSegments,
        /// is at or below tol.
        /// </summary>
        private static bool SegmentsIntersectOrTouchPlan(XYZ a0, XYZ a1, XYZ b0, XYZ b1, double tol)
        {
            if (DistanceBetweenPlanSegments(a0, a1, b0, b1) <= tol)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A strict crossing returns 0. Otherwise the minimum of the four endpoint-to-segment
        /// distances is used, because the closest pair of non-crossing segments always includes an
        /// endpoint. Collinear overlaps also reach 0 through this path.
        /// </summary>
        private static double DistanceBetweenPlanSegments(XYZ a0, XYZ a1, XYZ b0, XYZ b1)
        {
            if (PlanSegmentsIntersect(a0, a1, b0, b1))
            {
                return 0.0;
            }

            double d1 = DistancePointToSegment(a0, b0, b1);
            double d2 = DistancePointToSegment(a1, b0, b1);
            double d3 = DistancePointToSegment(b0, a0, a1);
            double d4 = DistancePointToSegment(b1, a0, a1);
            return Math.Min(Math.Min(d1, d2), Math.Min(d3, d4));
        }

        private static bool PlanSegmentsIntersect(XYZ a0, XYZ a1, XYZ b0, XYZ b1)
        {
            // True only for proper crossings: a zero orientation product, as with an endpoint
            // lying on the other segment, fails the strict < 0 test, and the distance path handles
            // that case.
            return SegmentsOrient(a0, a1, b0, b1) && SegmentsOrient(b0, b1, a0, a1);
        }

        private static bool SegmentsOrient(XYZ p1, XYZ q1, XYZ p2, XYZ q2)
        {
            // A negative product means the two points lie on opposite sides of the other line. For
            // example, p1 (0,0), q1 (2,0), p2 (1,-1), q2 (1,1) gives d1 = -2 and d2 = 2, product
            // -4.
            double d1 = Cross2D(q1 - p1, p2 - p1);
            double d2 = Cross2D(q1 - p1, q2 - p1);
            double d3 = Cross2D(q2 - p2, p1 - p2);
            double d4 = Cross2D(q2 - p2, q1 - p2);
            return (d1 * d2 < 0.0) && (d3 * d4 < 0.0);
        }

        /// <summary>
        /// Z component of the cross product of the XY parts; Z is ignored, so the sign gives the
        /// side in plan.
        /// </summary>
        private static double Cross2D(XYZ u, XYZ v)
        {
            return u.X * v.Y - u.Y * v.X;
        }

        /// <summary>
        /// Projects p onto segment ab using X and Y only and clamps t to [0,1]; the returned
        /// DistanceTo is the full 3D distance, so any Z difference adds to the result.
        /// </summary>
        private static double DistancePointToSegment(XYZ p, XYZ a, XYZ b)
        {
            var v = b - a;
            double len2 = v.X * v.X + v.Y * v.Y;
            // A segment shorter than about 1e-6 ft is treated as the single point a, which avoids
            // dividing by a near-zero length.
            if (len2 < 1e-12)
            {
                return p.DistanceTo(a);
            }

            // For example, a (0,0), b (4,0), p (5,3): t = 5·4/16 = 1.25, clamped to 1, so the
            // projection is (4,0) and the distance is √10 ≈ 3.16.
            double t = ((p.X - a.X) * v.X + (p.Y - a.Y) * v.Y) / len2;
            if (t < 0.0)
            {
                t = 0.0;
            }

            if (t > 1.0)
            {
                t = 1.0;
            }

            var proj = a + v * t;
            return p.DistanceTo(proj);
        }

        /// <summary>
        /// Returns half the wall width, but never less than half of ExposureForegroundTolFt. If
        /// reading Width throws, for example on a null wall, it returns the whole
        /// ExposureForegroundTolFt instead.
        /// </summary>
        private static double GetWallHalfWidth(Wall w)
        {
            try
            {
                return Math.Max(w.Width * 0.5, ExposureForegroundTolFt * 0.5);
            }
            catch
            {
                return ExposureForegroundTolFt;
            }
        }
    }
}
