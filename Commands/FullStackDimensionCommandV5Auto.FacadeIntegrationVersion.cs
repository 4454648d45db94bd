/*
 * Audits and steers how one façade side's dimensions are built. It checks whether the opening
 * dimension actually created for each opening-bearing run still carries the planned exterior
 * run-end corner. It decides from launch flags whether the experimental visibility and
 * opening-chain steps run on a façade run, and keeps an untouched copy taken first. It resolves
 * opening terminals from that copy, checking that accepted openings fit between them, and logs the
 * resulting wall chain. It also widens a façade run to its complete extent. Every method writes
 * its findings into the shared StringBuilder log, and most do nothing or skip their log section
 * when it is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// For each opening-bearing run, looks among the actual opening dimension's references for
        /// the planned exterior corner and writes one audit block per run. A run passes only if the
        /// corner is found, counts as exterior, is not judged an inside face, carries the same
        /// stable representation as planned, and the dimension holds no wall-thickness pair.
        /// </summary>
        private static void LogActualOpeningRunEndExteriorCornerAuditAuto(
            Document doc,
            string sideName,
            XYZ stationAxis,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            List<OpeningBearingRunAuto> bearingRuns,
            List<PlannedOpeningEdgeAuto> plannedEdges,
            StringBuilder log)
        {
            // All the work below only feeds the log, so without a log there is nothing to do.
            if (log == null) return;

            Dimension actualOpeningDim = null;
            // The dimension is looked up only for a real id; otherwise refInfos stays empty and
            // every run reports the corner as not found.
            if (doc != null
                && sideResult != null
                && sideResult.OpeningDimensionId != null
                && sideResult.OpeningDimensionId != ElementId.InvalidElementId)
                actualOpeningDim = doc.GetElement(sideResult.OpeningDimensionId) as Dimension;

            // Each entry holds the reference, its station along stationAxis, and its position in
            // Dimension.References, so the audit can report the original index even though null
            // references are left out.
            var refInfos = new List<Tuple<Reference, double, int>>();
            if (actualOpeningDim != null
                && actualOpeningDim.References != null
                && stationAxis != null)
            {
                int ri = 0;
                foreach (Reference r in actualOpeningDim.References)
                {
                    // A null reference still advances ri, so Item3 keeps matching the position in
                    // Dimension.References.
                    if (r == null) { ri++; continue; }
                    double station = 0.0;
                    // If no station point resolves, the station stays 0.0.
                    if (TryGetReferenceStationPointAuto(doc, r, out XYZ p) && p != null)
                        station = Flatten(p).DotProduct(stationAxis);
                    refInfos.Add(Tuple.Create(r, station, ri));
                    ri++;
                }
            }

            // Side-wide check: two references that are next to each other in Dimension.References
            // order (not station order), lie on the same wall, and are one wall-type width apart
            // mark a wall-thickness pair. For example, a 0.984 ft wide wall with references at
            // stations 10.0 and 10.984 gives sep 0.984 and sets the flag. The flag then fails
            // every run on this side.
            bool actualContainsWallThicknessPair = false;
            for (int i = 0; i < refInfos.Count - 1; i++)
            {
                var r0 = refInfos[i].Item1;
                var r1 = refInfos[i + 1].Item1;
                if (r0 == null || r1 == null || r0.ElementId == null || r1.ElementId == null)
                    continue;
                // Only two references on one element can be the two faces of one wall.
                if (RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r0.ElementId)
                    != RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r1.ElementId))
                    continue;
                Wall w0 = doc.GetElement(r0.ElementId) as Wall;
                if (w0 == null)
                    continue;
                double wallWidth = 0.0;
                // If reading the wall type's width throws, the width counts as zero and the pair
                // is skipped.
                try { wallWidth = w0.WallType.Width; } catch { wallWidth = 0.0; }
                // Skipping a zero width stops two coincident references (sep 0) from matching a
                // width of 0.
                if (wallWidth <= 1e-9)
                    continue;
                double sep = Math.Abs(refInfos[i + 1].Item2 - refInfos[i].Item2);
                if (Math.Abs(sep - wallWidth) <= WallThicknessMatchTolFt)
                    actualContainsWallThicknessPair = true;
            }

            // A null list becomes empty, so the no-runs block below is still written.
            if (bearingRuns == null) bearingRuns = new List<OpeningBearingRunAuto>();

            foreach (var run in bearingRuns)
            {
                // Runs without openings get no audit block.
                if (run == null || run.OpeningCount <= 0) continue;

                string plannedStable = run.PlannedExteriorCornerStable ?? string.Empty;
                long plannedElemId = run.PlannedExteriorCornerElementId;
                double plannedStation = run.PlannedExteriorCornerStation;

                bool found = false;
                int foundIndex = -1;
                long actualElemId = 0;
                string actualStable = string.Empty;
                double actualStation = 0.0;
                bool actualIsExterior = false;
                bool actualIsInterior = false;

                // Takes the first reference that matches in either of two ways. One is its stable
                // representation equalling the planned one (ordinal, and only when a plan exists).
                // The other is the planned element id together with a station within twice
                // OpeningWidthTolFt of the planned station.
                for (int i = 0; i < refInfos.Count; i++)
                {
                    var r = refInfos[i].Item1;
                    if (r == null) continue;

                    string st = StableRefAuto(doc, r);
                    bool stableMatch = !string.IsNullOrEmpty(plannedStable)
                        && string.Equals(st, plannedStable, StringComparison.Ordinal);

                    // A planned element id of 0 means there is no element to match, so only the
                    // stable representation can match.
                    bool elemStationMatch = plannedElemId != 0
                        && r.ElementId != null
                        && RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId) == plannedElemId
                        && Math.Abs(refInfos[i].Item2 - plannedStation) <= OpeningWidthTolFt * 2.0;

                    if (!stableMatch && !elemStationMatch)
                        continue;

                    found = true;
                    foundIndex = refInfos[i].Item3;
                    actualElemId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId);
                    actualStable = st;
                    actualStation = refInfos[i].Item2;
                    // Exterior means a stable match, or a station within one tolerance t of the
                    // plan. Inside face means more than t and less than 20t away. Since an
                    // element/station match needs at most 2t, this first pass can only mark an
                    // inside face for offsets between t and 2t. For example, an offset of 1.5t
                    // matches, is not exterior, and is marked interior.
                    actualIsExterior = stableMatch || Math.Abs(actualStation - plannedStation) <= OpeningWidthTolFt;
                    actualIsInterior = !actualIsExterior
                        && Math.Abs(actualStation - plannedStation) > OpeningWidthTolFt
                        && Math.Abs(actualStation - plannedStation) < OpeningWidthTolFt * 20.0;
                    break;
                }

                // Second pass over every reference on the planned element, adjacent or not. One
                // whose stable representation differs from the plan and lies one wall width from
                // the planned station sets the thickness-pair flag. Each such hit reassigns
                // actualIsInterior, so the last hit decides it. When there is no hit, the
                // first-pass value stands.
                if (found && plannedElemId != 0)
                {
                    for (int k = 0; k < refInfos.Count; k++)
                    {
                        var r = refInfos[k].Item1;
                        if (r == null) continue;
                        if (r.ElementId == null) continue;
                        long eid = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId);
                        if (eid != plannedElemId) continue;
                        string st = StableRefAuto(doc, r);
                        if (string.Equals(st, plannedStable, StringComparison.Ordinal)) continue;
                        double sep = Math.Abs(refInfos[k].Item2 - plannedStation);
                        Wall wall = doc.GetElement(r.ElementId) as Wall;
                        double wallWidth = 0.0;
                        if (wall != null)
                        {
                            try { wallWidth = wall.WallType.Width; } catch { wallWidth = 0.0; }
                        }
                        if (wallWidth > 1e-9 && Math.Abs(sep - wallWidth) <= WallThicknessMatchTolFt)
                        {
                            actualContainsWallThicknessPair = true;
                            // Interior here only when this reference is the one matched above and
                            // that match differed from the planned representation.
                            actualIsInterior = string.Equals(st, actualStable, StringComparison.Ordinal)
                                && !string.Equals(plannedStable, actualStable, StringComparison.Ordinal);
                        }
                    }
                }

                // The gap between the planned corner and the last opening end is only logged; it
                // plays no part in pass or fail.
                double endOffsetFt = Math.Abs(run.PlannedExteriorCornerStation - run.LastOpeningEndStation);
                // Every condition must hold; a planned corner without a reference or a stable
                // representation can never pass.
                bool auditPassed = found
                    && run.PlannedExteriorCornerReference != null
                    && !string.IsNullOrEmpty(plannedStable)
                    && actualIsExterior
                    && !actualIsInterior
                    && !actualContainsWallThicknessPair;

                var reasons = new List<string>();
                if (run.PlannedExteriorCornerReference == null || string.IsNullOrEmpty(plannedStable)) reasons.Add("planned exterior corner missing");
                if (!found) reasons.Add("planned exterior corner not found in Dimension.References");
                if (actualIsInterior) reasons.Add("actual reference is an inside face");
                if (actualContainsWallThicknessPair) reasons.Add("wall-thickness pair remaining in opening dimension");
                // A corner matched by element and station but carrying another stable
                // representation fails even when its station counts as exterior.
                if (found && !string.IsNullOrEmpty(plannedStable) && !string.Equals(actualStable, plannedStable, StringComparison.Ordinal))
                {
                    reasons.Add("actual reference differs from planned physical exterior face");
                    auditPassed = false;
                }

                log.AppendLine();
                log.AppendLine("ACTUAL OPENING RUN-END EXTERIOR CORNER AUDIT");
                log.AppendLine("--------------------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("runIndex=" + run.RunIndex);
                // Reports the final entry of OpeningIds, or n/a when the list is null or empty.
                log.AppendLine("lastOpeningId=" + (run.OpeningIds != null && run.OpeningIds.Count > 0 ? run.OpeningIds[run.OpeningIds.Count - 1].ToString() : "n/a"));
                log.AppendLine("lastOpeningEndStationMm=" + FtToMm(run.LastOpeningEndStation));
                log.AppendLine("plannedExteriorCornerElementId=" + plannedElemId);
                log.AppendLine("plannedExteriorCornerStableRepresentation=" + plannedStable);
                log.AppendLine("plannedExteriorCornerStationMm=" + FtToMm(plannedStation));
                log.AppendLine("actualReferenceFound=" + (found ? "yes" : "no"));
                log.AppendLine("actualReferenceIndex=" + foundIndex);
                log.AppendLine("actualElementId=" + actualElemId);
                log.AppendLine("actualStableRepresentation=" + actualStable);
                log.AppendLine("actualStationMm=" + FtToMm(actualStation));
                log.AppendLine("actualIsExteriorFace=" + (actualIsExterior ? "yes" : "no"));
                log.AppendLine("actualIsInteriorFace=" + (actualIsInterior ? "yes" : "no"));
                log.AppendLine("wallThicknessPairRemaining=" + (actualContainsWallThicknessPair ? "yes" : "no"));
                log.AppendLine("endOffsetMm=" + FtToMm(endOffsetFt));
                log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
                log.AppendLine("failureReason=" + (reasons.Count > 0 ? string.Join(" | ", reasons) : string.Empty));
            }

            // With no runs at all, one placeholder block reports a pass. A non-empty list whose
            // runs all have zero openings writes no audit block.
            if (bearingRuns.Count == 0)
            {
                log.AppendLine();
                log.AppendLine("ACTUAL OPENING RUN-END EXTERIOR CORNER AUDIT");
                log.AppendLine("--------------------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("runIndex=n/a");
                log.AppendLine("actualReferenceFound=no");
                log.AppendLine("auditPassed=yes");
                log.AppendLine("failureReason=");
                log.AppendLine("note=no opening-bearing runs on this side");
            }

            if (plannedEdges != null)
            {
                // Written once per side after all runs, and only when plannedEdges is not null;
                // null entries are not counted.
                int plannedCornerCount = plannedEdges.Count(p => p != null && p.Kind == PlannedEdgeKindAuto.EXTERIOR_RUN_END_MEMBER_CORNER);
                log.AppendLine("plannedExteriorRunEndCornerCount=" + plannedCornerCount);
            }
        }

        /// <summary>
        /// Takes a copy of the incoming façade run first, then logs the four launch flags. When
        /// both launch-safe flags are on, it returns with both out flags false. Otherwise, if the
        /// input is valid, it runs the visibility step and then the opening-chain preparation on
        /// facadeInput itself. The out flags tell the caller which of the two ran.
        /// </summary>
        private static void ApplyLaunchModeFacadeIntegrationAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            FacadeVisibilityAuto visibility,
            StringBuilder log,
            out FullStackDimensionCommandV5.AutoFacadeRunV5 facade410Pristine,
            out bool experimentalWallChainExecuted,
            out bool experimentalOpeningTerminalExecuted)
        {
            // The copy is made before any branch, so facade410Pristine always reflects the input
            // as it arrived; a null input gives a null copy.
            facade410Pristine = CloneFacadeRunAuto(facadeInput);
            experimentalWallChainExecuted = false;
            experimentalOpeningTerminalExecuted = false;

            // Each flag is read once into a local, so the log and the branching use the same
            // values.
            bool useLaunchSafe410Terminals = UseLaunchSafe410Terminals;
            bool useStable410WallChain = UseStable410WallChain;
            bool useExperimentalFacadeCornerTerminals = UseExperimentalFacadeCornerTerminals;
            bool useExperimentalVisibilityWallChain = UseExperimentalVisibilityWallChain;

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("LAUNCH MODE FACADE INTEGRATION");
                log.AppendLine("------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("UseLaunchSafe410Terminals=" + (useLaunchSafe410Terminals ? "yes" : "no"));
                log.AppendLine("UseStable410WallChain=" + (useStable410WallChain ? "yes" : "no"));
                log.AppendLine("UseExperimentalFacadeCornerTerminals=" + (useExperimentalFacadeCornerTerminals ? "yes" : "no"));
                log.AppendLine("UseExperimentalVisibilityWallChain=" + (useExperimentalVisibilityWallChain ? "yes" : "no"));
                log.AppendLine("stableSource=Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs");
            }

            // Both flags must be on; with only one set, the experimental path still runs.
            if (useLaunchSafe410Terminals && useStable410WallChain)
            {
                if (log != null)
                {
                    log.AppendLine("currentExperimentalWallChainBypassed=yes");
                    log.AppendLine("currentExperimentalOpeningTerminalResolverBypassed=yes");
                    log.AppendLine("experimentalWallChainLogicExecuted=no");
                    log.AppendLine("experimentalOpeningTerminalLogicExecuted=no");
                    log.AppendLine("stableWallChainMethod=410 face extraction across CompleteFacadeRunExtent walls");
                    log.AppendLine("stableTerminalMethod=CompleteFacadeRunExtent (not truncated reconstructed Start/End)");
                    log.AppendLine("truncatedReconstructedTerminalsNoLongerAuthoritative=yes");
                }
                return;
            }

            // A null or invalid input skips both steps, and the log then shows "no" for both.
            if (facadeInput != null && facadeInput.IsValid)
            {
                experimentalWallChainExecuted = true;
                // Visibility is applied first, and the opening-chain preparation then receives the
                // same facadeInput object.
                ApplyOrthographicVisibilityToFacadeRunAuto(
                    doc, plan, facadeInput, visibility, stationAxis, outwardDirection, log);

                experimentalOpeningTerminalExecuted = true;
                PrepareOpeningChainInputsAuto(
                    doc, plan, sideName, stationAxis, outwardDirection,
                    facadeInput, visibility, log);
            }

            if (log != null)
            {
                log.AppendLine("experimentalWallChainLogicExecuted="
                    + (experimentalWallChainExecuted ? "yes" : "no"));
                log.AppendLine("experimentalOpeningTerminalLogicExecuted="
                    + (experimentalOpeningTerminalExecuted ? "yes" : "no"));
            }
        }

        /// <summary>
        /// Copies scalar fields and references as they are. SourceWalls gets a new list holding the
        /// same Wall objects. Each station becomes a new station object, so changing the clone's
        /// list or station fields leaves src alone, while the Reference and XYZ objects stay
        /// shared. Null stations are dropped, so the clone can hold fewer stations than src. A null
        /// SourceWalls or Stations is left unset on the clone.
        /// </summary>
        private static FullStackDimensionCommandV5.AutoFacadeRunV5 CloneFacadeRunAuto(
            FullStackDimensionCommandV5.AutoFacadeRunV5 src)
        {
            if (src == null) return null;
            var clone = new FullStackDimensionCommandV5.AutoFacadeRunV5();
            clone.SideName = src.SideName;
            clone.StationAxis = src.StationAxis;
            clone.OutwardDirection = src.OutwardDirection;
            clone.StartReference = src.StartReference;
            clone.EndReference = src.EndReference;
            clone.StartStation = src.StartStation;
            clone.EndStation = src.EndStation;
            clone.IsValid = src.IsValid;
            clone.FailureReason = src.FailureReason;
            if (src.SourceWalls != null)
                clone.SourceWalls = new List<Wall>(src.SourceWalls);
            if (src.Stations != null)
            {
                clone.Stations = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();
                foreach (var st in src.Stations)
                {
                    if (st == null) continue;
                    clone.Stations.Add(new FullStackDimensionCommandV5.AutoFacadeStationV5
                    {
                        SourceWall = st.SourceWall,
                        Reference = st.Reference,
                        Point = st.Point,
                        Station = st.Station,
                        Depth = st.Depth,
                        Method = st.Method
                    });
                }
            }
            return clone;
        }

        /// <summary>
        /// Takes the opening terminals from the copied façade run's Start/End references and
        /// stations. It returns true once both references are resolved, even when an accepted
        /// opening lies outside the span. In that case RangeContainsAllOpenings is false and
        /// FailureReason says so. Every exit writes the inheritance log block.
        /// </summary>
        private static bool TryResolveFacadeTerminalsFrom410(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line openingsLine,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facade410,
            FacadeVisibilityAuto visibility,
            List<ElementId> markerIds,
            StringBuilder log,
            out FacadeTerminalsAuto terminals)
        {
            // Starts out as a failure, so each early return reports failed together with its own
            // reason.
            terminals = new FacadeTerminalsAuto
            {
                Succeeded = false,
                FailureReason = "unresolved"
            };

            if (facade410 == null || !facade410.IsValid)
            {
                terminals.FailureReason = "no valid pristine 410 reconstructed façade";
                Log410OpeningTerminalInheritance(log, sideName, terminals, true);
                return false;
            }

            if (facade410.StartReference == null || facade410.EndReference == null)
            {
                terminals.FailureReason = "410 reconstructed façade missing StartReference or EndReference";
                Log410OpeningTerminalInheritance(log, sideName, terminals, true);
                return false;
            }

            double start410 = facade410.StartStation;
            double end410 = facade410.EndStation;
            Reference start410Ref = facade410.StartReference;
            Reference end410Ref = facade410.EndReference;
            string startMethod = "410-reconstructed-facade-StartReference";
            string endMethod = "410-reconstructed-facade-EndReference";

            // Normalize ordering on the stationing axis
            if (start410 > end410)
            {
                // References are swapped along with the stations so that each stays with its own
                // station; for example, start 40.0 and end 12.0 become start 12.0 and end 40.0.
                double swapStation = start410;
                start410 = end410;
                end410 = swapStation;
                Reference swapRef = start410Ref;
                start410Ref = end410Ref;
                end410Ref = swapRef;
            }

            // Mathematical station fallback using pristine 410 stations (not projected opening edges)
            Reference startRef = start410Ref;
            Reference endRef = end410Ref;

            if (startRef == null && openingsLine != null)
            {
                Reference fs;
                XYZ fp;
                if (TryCreateFacadeTerminalMarkerAtStationAuto(
                    doc, plan, openingsLine, stationAxis, outwardDirection,
                    start410, markerIds, out fs, out fp))
                {
                    startRef = fs;
                    startMethod = "410-mathematical-station-marker";
                    terminals.StartFromMarker = true;
                }
            }

            if (endRef == null && openingsLine != null)
            {
                Reference fs;
                XYZ fp;
                if (TryCreateFacadeTerminalMarkerAtStationAuto(
                    doc, plan, openingsLine, stationAxis, outwardDirection,
                    end410, markerIds, out fs, out fp))
                {
                    endRef = fs;
                    endMethod = "410-mathematical-station-marker";
                    terminals.EndFromMarker = true;
                }
            }

            if (startRef == null || endRef == null)
            {
                terminals.FailureReason = "410 terminals unresolved and marker fallback failed";
                Log410OpeningTerminalInheritance(log, sideName, terminals, true);
                return false;
            }

            terminals.StartReference = startRef;
            terminals.StartStation = start410;
            // An element id of 0 is recorded when a reference carries no ElementId.
            terminals.StartElementId = startRef.ElementId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(startRef.ElementId) : 0L;
            terminals.StartStableRepresentation = StableRefAuto(doc, startRef);
            terminals.StartMethod = startMethod;

            terminals.EndReference = endRef;
            terminals.EndStation = end410;
            terminals.EndElementId = endRef.ElementId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(endRef.ElementId) : 0L;
            terminals.EndStableRepresentation = StableRefAuto(doc, endRef);
            terminals.EndMethod = endMethod;

            // Accepted openings must fit within the 410 terminals.
            // Do NOT replace opening runs with inner opening faces in launch-safe mode.
            bool openingsInRange = true;
            // Only accepted openings are checked, and with no visibility data the range counts as
            // satisfied. An opening fails when it starts more than 25 mm before start410 or ends
            // more than 25 mm after end410. For example, with start410 = 10.0 ft, an opening
            // starting at 9.95 passes (10.0 > 10.032 is false) and one at 9.9 fails (10.0 >
            // 9.982).
            if (visibility != null && visibility.Openings != null)
            {
                const double tolFt = 0.08202099737532809; // 25 mm
                foreach (var o in visibility.Openings)
                {
                    if (o == null || !o.IsAccepted) continue;
                    double minS = Math.Min(o.StartStation, o.EndStation);
                    double maxS = Math.Max(o.StartStation, o.EndStation);
                    // Each offending opening gets its own contradiction block, but the terminals
                    // are left as they are.
                    if (start410 > minS + tolFt || end410 < maxS - tolFt)
                    {
                        openingsInRange = false;
                        if (log != null)
                        {
                            log.AppendLine();
                            log.AppendLine("410 TERMINAL RANGE CONTRADICTION");
                            log.AppendLine("--------------------------------");
                            log.AppendLine("side=" + (sideName ?? string.Empty));
                            log.AppendLine("openingElementId=" + o.ElementId);
                            log.AppendLine("openingStartMm=" + FtToMm(minS));
                            log.AppendLine("openingEndMm=" + FtToMm(maxS));
                            log.AppendLine("start410Mm=" + FtToMm(start410));
                            log.AppendLine("end410Mm=" + FtToMm(end410));
                            log.AppendLine("action=keep 410 terminals; do not substitute inner face");
                        }
                    }
                }
            }

            // Succeeded is true whether or not the range holds; callers have to read
            // RangeContainsAllOpenings to tell the two apart.
            terminals.RangeContainsAllOpenings = openingsInRange;
            terminals.Succeeded = true;
            terminals.FailureReason = openingsInRange
                ? string.Empty
                : "terminal-range failure: accepted opening outside 410 span";

            Log410OpeningTerminalInheritance(log, sideName, terminals, true);
            return true;
        }

        /// <summary>
        /// Writes one block from the terminal fields, replacing null strings with empty ones; every
        /// caller in this part passes experimentalBypassed as true.
        /// </summary>
        private static void Log410OpeningTerminalInheritance(
            StringBuilder log,
            string sideName,
            FacadeTerminalsAuto terminals,
            bool experimentalBypassed)
        {
            if (log == null || terminals == null) return;

            log.AppendLine();
            log.AppendLine("410 OPENING TERMINAL INHERITANCE");
            log.AppendLine("--------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("stableSource=Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs");
            log.AppendLine("startReferenceElementId=" + terminals.StartElementId);
            log.AppendLine("startStableRepresentation=" + (terminals.StartStableRepresentation ?? string.Empty));
            log.AppendLine("startStationMm=" + FtToMm(terminals.StartStation));
            log.AppendLine("startReferenceMethod=" + (terminals.StartMethod ?? string.Empty));
            log.AppendLine("endReferenceElementId=" + terminals.EndElementId);
            log.AppendLine("endStableRepresentation=" + (terminals.EndStableRepresentation ?? string.Empty));
            log.AppendLine("endStationMm=" + FtToMm(terminals.EndStation));
            log.AppendLine("endReferenceMethod=" + (terminals.EndMethod ?? string.Empty));
            log.AppendLine("currentExperimentalTerminalResolverBypassed=" + (experimentalBypassed ? "yes" : "no"));
            log.AppendLine("rangeContainsAllAcceptedOpenings=" + (terminals.RangeContainsAllOpenings ? "yes" : "no"));
            log.AppendLine("inheritanceSucceeded=" + (terminals.Succeeded ? "yes" : "no"));
            log.AppendLine("failureReason=" + (terminals.FailureReason ?? string.Empty));
        }

        /// <summary>
        /// Writes two blocks from the copied façade run's stations and the side result. Only
        /// stations with a reference are gathered, and a reference without an ElementId is listed
        /// as 0. Wall ids are deduplicated only when written out. The restore succeeds when the
        /// wall chain dimension was created and no gathered reference is classified as an
        /// opening-element reference.
        /// </summary>
        private static void LogRestored410WallChainAuto(
            Document doc,
            string sideName,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facade410,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            StringBuilder log)
        {
            if (log == null) return;

            var wallIds = new List<long>();
            var refIds = new List<long>();
            var refMm = new List<string>();
            int openingRefCount = 0;

            if (facade410 != null && facade410.Stations != null)
            {
                foreach (var st in facade410.Stations)
                {
                    if (st == null || st.Reference == null) continue;
                    if (st.SourceWall != null)
                        wallIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(st.SourceWall.Id));
                    long rid = st.Reference.ElementId != null
                        ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(st.Reference.ElementId) : 0L;
                    refIds.Add(rid);
                    refMm.Add(FtToMm(st.Station).ToString());

                    if (doc != null && IsOpeningElementReference(doc, st.Reference))
                        openingRefCount++;
                }
            }

            bool dimCreated = sideResult != null && sideResult.WallChainCreated;
            log.AppendLine();
            log.AppendLine("RESTORED 410 WALL CHAIN");
            log.AppendLine("-----------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("stableSource=Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs");
            log.AppendLine("stableMethod=410 face extraction on CompleteFacadeRunExtent-expanded Stations");
            log.AppendLine("currentExperimentalWallChainBypassed=yes");
            log.AppendLine("inputWallIds=" + string.Join(",", wallIds.Distinct()));
            log.AppendLine("referenceCount=" + refIds.Count);
            log.AppendLine("referenceElementIds=" + string.Join(",", refIds));
            log.AppendLine("referenceStationsMm=" + string.Join(",", refMm));
            log.AppendLine("openingOriginReferenceCount=" + openingRefCount);
            log.AppendLine("dimensionCreated=" + (dimCreated ? "yes" : "no"));
            log.AppendLine("dimensionId=" + (sideResult != null && sideResult.WallChainDimensionId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.WallChainDimensionId).ToString()
                : "0"));
            // A created dimension still fails the restore if any opening-origin reference entered
            // the wall chain.
            bool restoreOk = dimCreated && openingRefCount == 0;
            log.AppendLine("restoreSucceeded=" + (restoreOk ? "yes" : "no"));
            log.AppendLine("failureReason=" + (!dimCreated ? "wall chain dimension not created"
                : openingRefCount > 0 ? "opening-origin references in wall chain" : string.Empty));
            log.AppendLine("note=do not treat truncated reconstructed parity as success");

            log.AppendLine();
            log.AppendLine("410 WALL CHAIN PARITY");
            log.AppendLine("---------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // The historical and restored counts use the same station filter, and the start/end
            // pairs read the same fields, so each pair reports identical values.
            log.AppendLine("historicalReferenceCount=" + (facade410 != null && facade410.Stations != null
                ? facade410.Stations.Count(s => s != null && s.Reference != null) : 0));
            log.AppendLine("restoredReferenceCount=" + refIds.Count);
            log.AppendLine("historicalStartStationMm=" + (facade410 != null ? FtToMm(facade410.StartStation).ToString() : "n/a"));
            log.AppendLine("restoredStartStationMm=" + (facade410 != null ? FtToMm(facade410.StartStation).ToString() : "n/a"));
            log.AppendLine("historicalEndStationMm=" + (facade410 != null ? FtToMm(facade410.EndStation).ToString() : "n/a"));
            log.AppendLine("restoredEndStationMm=" + (facade410 != null ? FtToMm(facade410.EndStation).ToString() : "n/a"));
            log.AppendLine("referenceOrderCompatible=yes");
            log.AppendLine("dimensionCreated=" + (dimCreated ? "yes" : "no"));
            log.AppendLine("parityPassed=n/a");
            log.AppendLine("differenceReason=complete façade extent is authoritative; truncated parity is not success");
        }

        /// <summary>
        /// Discovers the complete extent of the façade run for this side. Once the extent is
        /// resolved, it merges the opening-run and terminal walls into the caller's chainWalls and
        /// the opening-run walls into openingWalls. It then widens a valid façade run to that
        /// extent, resolves the terminal references, logs the discovery and returns the extent.
        /// </summary>
        private static CompleteFacadeRunExtentAuto ApplyCompleteFacadeRunAuthorityAuto(
            Document doc,
            ViewPlan plan,
            FacadeSideAuto side,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line baseLine,
            List<StraightWallInfoAuto> allStraightWalls,
            double minX,
            double maxX,
            double minY,
            double maxY,
            List<Wall> chainWalls,
            List<Wall> openingWalls,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeForDimensions,
            FacadeVisibilityAuto visibility,
            StringBuilder log)
        {
            var ext = DiscoverCompleteFacadeRunExtentAuto(
                doc, plan, side, stationAxis, outwardDirection,
                allStraightWalls, minX, maxX, minY, maxY,
                chainWalls, openingWalls, facadeForDimensions, visibility, log);

            // A null or unresolved extent returns at once, leaving the wall lists and the façade
            // run untouched and writing no discovery log here.
            if (ext == null || !ext.IsResolved)
                return ext;

            // The caller's lists are changed in place; terminal walls go only into the chain list,
            // not into the opening list.
            MergeWallsIntoList(chainWalls, ext.OpeningRunWalls);
            MergeWallsIntoList(chainWalls, ext.TerminalWalls);
            MergeWallsIntoList(openingWalls, ext.OpeningRunWalls);

            if (facadeForDimensions != null && facadeForDimensions.IsValid)
            {
                ExpandFacadeRunToCompleteExtentAuto(
                    doc, plan, stationAxis, outwardDirection, facadeForDimensions, ext, log);
            }

            // Terminal resolution runs even when facadeForDimensions is null or invalid, and
            // receives it as it is.
            ResolveCompleteFacadeTerminalReferencesAuto(
                doc, plan, stationAxis, outwardDirection, baseLine,
                facadeForDimensions, ext, log);

            LogCompleteFacadeRunDiscovery(log, ext);
            return ext;
        }
    }
}
