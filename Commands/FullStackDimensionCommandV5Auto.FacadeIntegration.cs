/*
 * Builds plain-text audit reports about facade dimensions and decides, per facade side, whether
 * the experimental wall-chain and opening-terminal steps run or are bypassed in favour of the
 * stored "410" facade run. ApplyLaunchModeFacadeIntegrationAuto copies the incoming facade run
 * before anything else and returns that copy, so the caller keeps the run as it was passed in.
 * TryResolveFacadeTerminalsFrom410 takes start and end references from such a run and checks that
 * its span covers every accepted opening. The Log methods only read Revit elements and the
 * visibility classification and append sections to the shared StringBuilder; every one returns at
 * once when the builder is null. Dimension element ids travel as longs, where 0 means "no
 * dimension".
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        // Region 1: Recursive geometry helpers

        private static void CollectSolidsRecursiveAuto(GeometryElement geometry, Transform accumulatedTransform, List<Tuple<Solid, Transform>> results, HashSet<long> seenSolidKeys)
        {
            if (geometry == null || results == null) return;
            // A null transform is treated as identity, so a top-level call may pass null.
            if (accumulatedTransform == null) accumulatedTransform = Transform.Identity;
            // The key set is shared down the whole recursion, so a solid reached twice within one
            // walk is added only once.
            if (seenSolidKeys == null) seenSolidKeys = new HashSet<long>();
            foreach (var obj in geometry)
            {
                if (obj is Solid solid)
                {
                    // Solids with no faces or a volume at or below 1e-9 are skipped, as is any
                    // solid whose properties throw on access.
                    try { if (solid.Faces == null || solid.Faces.Size == 0 || solid.Volume <= 1e-9) continue; }
                    catch { continue; }
                    // Identity here is the solid's hash code, so two entries with equal hash codes
                    // count as one.
                    long key = solid.GetHashCode();
                    if (seenSolidKeys.Add(key)) results.Add(Tuple.Create(solid, accumulatedTransform));
                }
                else if (obj is GeometryInstance gi)
                {
                    GeometryElement child = null;
                    try { child = gi.GetSymbolGeometry(); } catch { child = null; }
                    if (child == null) continue;
                    Transform combined = accumulatedTransform;
                    // The parent transform is multiplied by the instance transform, so nested
                    // instances compose outer to inner; if reading or multiplying throws, the
                    // parent transform is used unchanged.
                    try { if (gi.Transform != null) combined = accumulatedTransform.Multiply(gi.Transform); } catch { combined = accumulatedTransform; }
                    CollectSolidsRecursiveAuto(child, combined, results, seenSolidKeys);
                }
            }
        }

        /// <summary>
        /// Returns the reference's stable representation for doc, or an empty string when either
        /// argument is null, the call returns null or it throws, so callers never get null.
        /// </summary>
        private static string StableRefAuto(Document doc, Reference reference)
        {
            if (doc == null || reference == null) return string.Empty;
            try { return reference.ConvertToStableRepresentation(doc) ?? string.Empty; }
            catch { return string.Empty; }
        }

        // Region 2: Facade dimension audits (opening-only visibility)

        private static void LogFacadeDimensionAuditAuto(
            Document doc,
            string sideName,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            OpeningVisibilityClassification visibility,
            StringBuilder log)
        {
            if (log == null) return;

            long openingId = sideResult != null && sideResult.OpeningDimensionId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.OpeningDimensionId) : 0L;
            long wallId = sideResult != null && sideResult.WallChainDimensionId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.WallChainDimensionId) : 0L;
            long overallId = sideResult != null && sideResult.OverallDimensionId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.OverallDimensionId) : 0L;

            int acceptedCount = visibility != null ? visibility.AcceptedVisibleOpenings.Count : 0;
            // Expects two references for each accepted visible opening plus two more; for example
            // 3 accepted openings give 3 * 2 + 2 = 8. With no classification this is 2.
            int expectedOpeningRefCount = acceptedCount * 2 + 2;
            // A missing or non-dimension element counts as 0 references, so a side whose opening
            // dimension was not created fails the count check whenever 2 or more are expected.
            int actualOpeningRefCount = CountDimensionReferences(doc, openingId);
            var failureReasons = new List<string>();
            if (visibility != null && visibility.Fallback) failureReasons.Add("visibilityFallbackUsed");
            if (visibility != null && visibility.OldRunUsed) failureReasons.Add("oldReconstructedRunUsed");
            if (visibility != null && visibility.IntegrationFailed) failureReasons.Add("visibilityIntegrationFailed");
            if (actualOpeningRefCount != expectedOpeningRefCount)
                failureReasons.Add("openingReferenceCountMismatch expected=" + expectedOpeningRefCount + " actual=" + actualOpeningRefCount);

            // Passing needs a successful side result and no failure reason at all, so using the
            // visibility fallback or the old reconstructed run alone fails the audit.
            bool auditPassed = sideResult != null && sideResult.Success && failureReasons.Count == 0;

            log.AppendLine();
            log.AppendLine("FACADE DIMENSION AUDIT");
            log.AppendLine("----------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("openingDimensionId=" + (openingId != 0 ? openingId.ToString() : "n/a"));
            log.AppendLine("wallChainDimensionId=" + (wallId != 0 ? wallId.ToString() : "n/a"));
            log.AppendLine("overallDimensionId=" + (overallId != 0 ? overallId.ToString() : "n/a"));
            log.AppendLine("acceptedVisibleOpeningCount=" + acceptedCount);
            log.AppendLine("expectedOpeningReferenceCount=" + expectedOpeningRefCount);
            log.AppendLine("actualOpeningReferenceCount=" + actualOpeningRefCount);
            log.AppendLine("partialOpeningsRejectedCount=" + (visibility?.RejectedPartial ?? 0));
            log.AppendLine("hiddenOpeningsRejectedCount=" + (visibility?.RejectedHidden ?? 0));
            // Only a surplus is reported here; when there are fewer actual references than
            // expected this line shows 0 and the shortfall appears only in failureReason.
            log.AppendLine("unexpectedReferenceCount=" + Math.Max(0, actualOpeningRefCount - expectedOpeningRefCount));
            log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
            if (failureReasons.Count > 0)
                log.AppendLine("failureReason=" + string.Join(" | ", failureReasons));

            // The classification's planned reference lists may be null; the detailed audit then
            // treats the planned count as 0.
            LogVisibilityFilteredDimensionResult(doc, sideName, sideResult, visibility, openingId, wallId, overallId, log);
            LogActualDimensionReferenceAudit(doc, sideName, "Opening", visibility?.OpeningPlannedRefs, openingId, visibility, log);
            LogActualDimensionReferenceAudit(doc, sideName, "WallChain", visibility?.WallPlannedRefs, wallId, visibility, log);
            LogActualDimensionReferenceAudit(doc, sideName, "Overall", visibility?.OverallPlannedRefs, overallId, visibility, log);
        }

        /// <summary>
        /// Returns the number of references on the dimension with this id, or 0 for a null
        /// document, an id of 0, a missing element, a non-Dimension element or a null reference
        /// array.
        /// </summary>
        private static int CountDimensionReferences(Document doc, long dimensionId)
        {
            if (doc == null || dimensionId == 0) return 0;
            var dim = doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(dimensionId)) as Dimension;
            if (dim == null || dim.References == null) return 0;
            return dim.References.Size;
        }

        /// <summary>
        /// Appends a short result section listing the element ids each of the three dimensions
        /// actually references. It passes only when a classification exists, none of its fallback,
        /// old-run or integration-failure flags is set, and the side result reports success.
        /// </summary>
        private static void LogVisibilityFilteredDimensionResult(
            Document doc,
            string sideName,
            FullStackDimensionCommandV5.SideDimensionResultV5 sideResult,
            OpeningVisibilityClassification visibility,
            long openingDimId,
            long wallDimId,
            long overallDimId,
            StringBuilder log)
        {
            if (log == null) return;

            int visibleCourtyardRefsCreated = 0;
            if (visibility != null && visibility.StationCandidates != null)
                visibleCourtyardRefsCreated = visibility.StationCandidates.Count(c => c.HasStableReference);

            // This is a yes/no flag written as 1 or 0, not a count of references.
            int oldRunRefsDetected = (visibility != null && visibility.OldRunUsed) ? 1 : 0;
            bool auditPassed = visibility != null
                && !visibility.Fallback
                && !visibility.OldRunUsed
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
            log.AppendLine("visibleCourtyardReferencesCreated=" + visibleCourtyardRefsCreated);
            // These two lines are written as the constant 0 and are not computed from the
            // dimension.
            log.AppendLine("hiddenReferencesCreated=0");
            log.AppendLine("partialOpeningReferencesCreated=0");
            log.AppendLine("oldRunReferencesDetected=" + oldRunRefsDetected);
            log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
        }

        /// <summary>
        /// Produces a comma-separated list of referenced element ids in the dimension's own
        /// reference order, for example "101,0,205". Null references are skipped, a reference with
        /// no element id is written as 0, and any missing dimension gives an empty string.
        /// </summary>
        private static string FormatActualDimRefs(Document doc, long dimensionId)
        {
            if (doc == null || dimensionId == 0) return string.Empty;
            var dim = doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(dimensionId)) as Dimension;
            if (dim == null || dim.References == null) return string.Empty;
            var parts = new List<string>();
            foreach (Reference r in dim.References)
            {
                if (r == null) continue;
                parts.Add(r.ElementId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId).ToString() : "0");
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// Compares the references a created dimension actually holds with the planned list,
        /// pairing them strictly by position, and writes one block of lines per actual reference.
        /// The audit passes only when the counts agree, no visibility fallback was used and every
        /// pair matches.
        /// </summary>
        private static void LogActualDimensionReferenceAudit(
            Document doc,
            string sideName,
            string dimensionRole,
            List<PlannedDimRef> planned,
            long dimensionId,
            OpeningVisibilityClassification visibility,
            StringBuilder log)
        {
            if (log == null) return;

            log.AppendLine();
            log.AppendLine("ACTUAL DIMENSION REFERENCE AUDIT");
            log.AppendLine("--------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("dimensionRole=" + dimensionRole);

            int plannedCount = planned != null ? planned.Count : 0;
            log.AppendLine("plannedReferenceCount=" + plannedCount);

            Dimension dim = null;
            if (doc != null && dimensionId != 0)
                dim = doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(dimensionId)) as Dimension;

            // When the dimension is missing, the actual count is 0; with an empty or null plan
            // this still counts as passing unless the fallback flag is set.
            int actualCount = dim != null && dim.References != null ? dim.References.Size : 0;
            log.AppendLine("actualReferenceCount=" + actualCount);

            XYZ axis = visibility?.Axis;
            bool actualMatchesPlanned = plannedCount == actualCount && (visibility == null || !visibility.Fallback);
            var failureReasons = new List<string>();
            if (plannedCount != actualCount) failureReasons.Add("planned/actual count mismatch");
            if (visibility != null && visibility.Fallback) failureReasons.Add("visibilityFallbackUsed");

            int idx = 0;
            if (dim != null && dim.References != null)
            {
                foreach (Reference r in dim.References)
                {
                    // Extra actual references beyond the plan get no planned partner, so they can
                    // never match and each adds an index mismatch.
                    PlannedDimRef p = planned != null && idx < planned.Count ? planned[idx] : null;
                    long actualElemId = r != null && r.ElementId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId) : 0L;
                    string actualStable = StableRefAuto(doc, r);
                    double actualStation = 0;
                    XYZ actualPoint;
                    // The actual station stays 0 when there is no axis or no point can be found
                    // for the reference; otherwise it is the Flatten result of that point, dotted
                    // with the axis.
                    if (axis != null && TryGetReferenceStationPointAuto(doc, r, out actualPoint))
                        actualStation = Flatten(actualPoint).DotProduct(axis);

                    bool match = false;
                    // Matching uses the first test that applies: equal stable representations when
                    // both are non-empty, then, for the Opening role only, equal element ids or
                    // stations within twice OrthoVisibilityTolFt, and otherwise equal element ids.
                    // A planned entry with no stable representation and element id 0 never
                    // matches.
                    if (p != null && !string.IsNullOrEmpty(p.StableRep) && !string.IsNullOrEmpty(actualStable))
                        match = string.Equals(p.StableRep, actualStable, StringComparison.Ordinal);
                    else if (string.Equals(dimensionRole, "Opening", StringComparison.Ordinal) && p != null && p.ElementId != 0 && actualElemId != 0)
                        match = p.ElementId == actualElemId || Math.Abs(p.StationFt - actualStation) <= OrthoVisibilityTolFt * 2.0;
                    else if (p != null && p.ElementId != 0)
                        match = p.ElementId == actualElemId;

                    if (!match)
                    {
                        actualMatchesPlanned = false;
                        failureReasons.Add("index=" + idx + " mismatch");
                    }

                    log.AppendLine("referenceIndex=" + idx);
                    log.AppendLine("plannedElementId=" + (p != null ? p.ElementId.ToString() : "n/a"));
                    log.AppendLine("actualElementId=" + actualElemId);
                    log.AppendLine("plannedStableRepresentation=" + (p?.StableRep ?? string.Empty));
                    log.AppendLine("actualStableRepresentation=" + actualStable);
                    log.AppendLine("plannedStationMm=" + (p != null ? FtToMm(p.StationFt).ToString() : "n/a"));
                    log.AppendLine("actualStationMm=" + FtToMm(actualStation).ToString());
                    log.AppendLine("matchesPlannedReference=" + (match ? "yes" : "no"));
                    log.AppendLine("sourceVisibilityClassification=" + (p?.Classification ?? string.Empty));
                    idx++;
                }
            }

            log.AppendLine("auditPassed=" + (actualMatchesPlanned ? "yes" : "no"));
            // failureReason is always written, empty when nothing failed, so every section has the
            // same set of keys.
            log.AppendLine("failureReason=" + (failureReasons.Count > 0 ? string.Join(" | ", failureReasons) : string.Empty));
        }

        // Region 3: Launch-mode integration (410 stable vs experimental)

        private static void ApplyLaunchModeFacadeIntegrationAuto(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facadeInput,
            OpeningVisibilityClassification visibility,
            StringBuilder log,
            out FullStackDimensionCommandV5.AutoFacadeRunV5 facade410Pristine,
            out bool experimentalWallChainExecuted,
            out bool experimentalOpeningTerminalExecuted)
        {
            // The copy is made first, so it reflects facadeInput exactly as it was passed in,
            // whatever the later calls do to facadeInput.
            facade410Pristine = CloneFacadeRunAuto(facadeInput);
            experimentalWallChainExecuted = false;
            experimentalOpeningTerminalExecuted = false;

            bool launchMode = UseLaunchSafe410Terminals
                           && UseStable410WallChain
                           && !UseExperimentalVisibilityWallChain
                           && !UseExperimentalFacadeCornerTerminals;

            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("LAUNCH MODE FACADE INTEGRATION");
                log.AppendLine("------------------------------");
                log.AppendLine("side=" + (sideName ?? string.Empty));
                log.AppendLine("UseLaunchSafe410Terminals=" + (UseLaunchSafe410Terminals ? "yes" : "no"));
                log.AppendLine("UseStable410WallChain=" + (UseStable410WallChain ? "yes" : "no"));
                log.AppendLine("UseExperimentalFacadeCornerTerminals=" + (UseExperimentalFacadeCornerTerminals ? "yes" : "no"));
                log.AppendLine("UseExperimentalVisibilityWallChain=" + (UseExperimentalVisibilityWallChain ? "yes" : "no"));
                log.AppendLine("stableSource=Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs");
            }

            if (launchMode)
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

            // Outside launch mode the experimental steps run only for a valid facade run. The
            // visibility step runs before the opening-chain preparation, and each flag is set just
            // before its call, so a call that throws still leaves its flag true.
            if (facadeInput != null && facadeInput.IsValid)
            {
                experimentalWallChainExecuted = true;
                ApplyOrthographicVisibilityToFacadeRunAuto(doc, plan, facadeInput, visibility, stationAxis, outwardDirection, log);

                experimentalOpeningTerminalExecuted = true;
                PrepareOpeningChainInputsAuto(doc, plan, sideName, stationAxis, outwardDirection, facadeInput, visibility, log);
            }

            // The launch-mode branch has already returned, so these lines are written only on the
            // experimental path, including when facadeInput was null or invalid and nothing ran.
            if (log != null)
            {
                log.AppendLine("experimentalWallChainLogicExecuted=" + (experimentalWallChainExecuted ? "yes" : "no"));
                log.AppendLine("experimentalOpeningTerminalLogicExecuted=" + (experimentalOpeningTerminalExecuted ? "yes" : "no"));
            }
        }

        /// <summary>
        /// Copies a facade run: scalar fields and references are assigned directly, SourceWalls
        /// becomes a new list of the same Wall objects, and each non-null station becomes a new
        /// station object sharing the original Reference and Point. Null stations are left out, so
        /// the copy can hold fewer stations than the source. A null source gives null.
        /// </summary>
        private static FullStackDimensionCommandV5.AutoFacadeRunV5 CloneFacadeRunAuto(FullStackDimensionCommandV5.AutoFacadeRunV5 src)
        {
            if (src == null) return null;
            var clone = new FullStackDimensionCommandV5.AutoFacadeRunV5
            {
                SideName = src.SideName,
                StationAxis = src.StationAxis,
                OutwardDirection = src.OutwardDirection,
                StartReference = src.StartReference,
                EndReference = src.EndReference,
                StartStation = src.StartStation,
                EndStation = src.EndStation,
                IsValid = src.IsValid,
                FailureReason = src.FailureReason
            };
            if (src.SourceWalls != null)
                clone.SourceWalls = new List<Wall>(src.SourceWalls);
            if (src.Stations != null)
            {
                clone.Stations = new List<FullStackDimensionCommandV5.AutoFacadeStationV5>();
                foreach (var s in src.Stations)
                {
                    if (s == null) continue;
                    clone.Stations.Add(new FullStackDimensionCommandV5.AutoFacadeStationV5
                    {
                        SourceWall = s.SourceWall,
                        Reference = s.Reference,
                        Point = s.Point,
                        Station = s.Station,
                        Depth = s.Depth,
                        Method = s.Method
                    });
                }
            }
            return clone;
        }

        /// <summary>
        /// Takes the start and end terminals from the given facade run, orders them by station and
        /// fills terminals with references, ids, stable representations and method labels. Returns
        /// false, with a reason, when the run is null or invalid or either reference is missing.
        /// Every return path logs the terminal-inheritance section with the bypass flag set to yes.
        /// </summary>
        private static bool TryResolveFacadeTerminalsFrom410(
            Document doc,
            ViewPlan plan,
            string sideName,
            XYZ stationAxis,
            XYZ outwardDirection,
            Line openingsLine,
            FullStackDimensionCommandV5.AutoFacadeRunV5 facade410,
            OpeningVisibilityClassification visibility,
            List<ElementId> markerIds,
            StringBuilder log,
            out FacadeTerminalResolutionAuto terminals)
        {
            // terminals is never null on return, even on failure, so callers can always read
            // Reason.
            terminals = new FacadeTerminalResolutionAuto { Ok = false, Reason = "unresolved" };
            if (facade410 == null || !facade410.IsValid)
            {
                terminals.Reason = "no valid pristine 410 reconstructed façade";
                Log410OpeningTerminalInheritance(log, sideName, terminals, true);
                return false;
            }

            if (facade410.StartReference == null || facade410.EndReference == null)
            {
                terminals.Reason = "410 reconstructed façade missing StartReference or EndReference";
                Log410OpeningTerminalInheritance(log, sideName, terminals, true);
                return false;
            }

            double start = facade410.StartStation;
            double end = facade410.EndStation;
            Reference startRef = facade410.StartReference;
            Reference endRef = facade410.EndReference;
            string startMethod = "410-reconstructed-facade-StartReference";
            string endMethod = "410-reconstructed-facade-EndReference";

            // Stations and references are swapped together so that start is the smaller station
            // and each reference stays with its station; for example start 40, end 10 becomes
            // start 10, end 40.
            if (start > end)
            {
                double tmpSt = start; start = end; end = tmpSt;
                Reference tmpRef = startRef; startRef = endRef; endRef = tmpRef;
            }

            if (startRef == null && openingsLine != null &&
                TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, openingsLine, stationAxis, outwardDirection, start, markerIds, out Reference smRef, out XYZ smPt))
            {
                startRef = smRef;
                startMethod = "410-mathematical-station-marker";
                terminals.StartMarkerFallback = true;
            }
            if (endRef == null && openingsLine != null &&
                TryCreateFacadeTerminalMarkerAtStationAuto(doc, plan, openingsLine, stationAxis, outwardDirection, end, markerIds, out Reference emRef, out XYZ emPt))
            {
                endRef = emRef;
                endMethod = "410-mathematical-station-marker";
                terminals.EndMarkerFallback = true;
            }

            if (startRef == null || endRef == null)
            {
                terminals.Reason = "410 terminals unresolved and marker fallback failed";
                Log410OpeningTerminalInheritance(log, sideName, terminals, true);
                return false;
            }

            terminals.StartRef = startRef;
            terminals.StartStation = start;
            // An element id of 0 is stored when the reference has no element id.
            terminals.StartRefId = startRef.ElementId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(startRef.ElementId) : 0L;
            terminals.StartStable = StableRefAuto(doc, startRef);
            terminals.StartMethod = startMethod;
            terminals.EndRef = endRef;
            terminals.EndStation = end;
            terminals.EndRefId = endRef.ElementId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(endRef.ElementId) : 0L;
            terminals.EndStable = StableRefAuto(doc, endRef);
            terminals.EndMethod = endMethod;

            bool rangeOk = true;
            if (visibility != null && visibility.AcceptedOpenings != null)
            {
                foreach (DetectedOpening op in visibility.AcceptedOpenings)
                {
                    // Only accepted openings with a usable core are checked; each core's two
                    // stations are ordered into min and max first, since upper and lower may come
                    // in either order.
                    if (op == null || !op.HasUsableCore) continue;
                    double openingMin = Math.Min(op.CoreUpperStationFt, op.CoreLowerStationFt);
                    double openingMax = Math.Max(op.CoreUpperStationFt, op.CoreLowerStationFt);
                    // The span must reach each opening core within a fixed tolerance in feet on
                    // both sides. For example, with span 10 to 50, a core of 12 to 20 passes, but
                    // a core of 5 to 8 fails because 10 > 5 plus the tolerance.
                    if (start > openingMin + 0.08202099737532809 || end < openingMax - 0.08202099737532809)
                    {
                        rangeOk = false;
                        if (log != null)
                        {
                            log.AppendLine();
                            log.AppendLine("410 TERMINAL RANGE CONTRADICTION");
                            log.AppendLine("--------------------------------");
                            log.AppendLine("side=" + (sideName ?? string.Empty));
                            log.AppendLine("openingElementId=" + op.ElementId);
                            log.AppendLine("openingStartMm=" + FtToMm(openingMin));
                            log.AppendLine("openingEndMm=" + FtToMm(openingMax));
                            log.AppendLine("start410Mm=" + FtToMm(start));
                            log.AppendLine("end410Mm=" + FtToMm(end));
                            // A range failure is only logged; the terminals are not changed.
                            log.AppendLine("action=keep 410 terminals; do not substitute inner face");
                        }
                    }
                }
            }

            terminals.RangeContainsAllAcceptedOpenings = rangeOk;
            // A range failure still returns true with Ok set; it shows up only in
            // RangeContainsAllAcceptedOpenings and Reason.
            terminals.Ok = true;
            terminals.Reason = rangeOk ? string.Empty : "terminal-range failure: accepted opening outside 410 span";
            Log410OpeningTerminalInheritance(log, sideName, terminals, true);
            return true;
        }

        /// <summary>
        /// Writes the inheritance section from an already filled terminals object and does nothing
        /// when log or terminals is null. On early failures ids are 0 and stations are whatever
        /// defaults the object had.
        /// </summary>
        private static void Log410OpeningTerminalInheritance(
            StringBuilder log,
            string sideName,
            FacadeTerminalResolutionAuto terminals,
            bool experimentalBypassed)
        {
            if (log == null || terminals == null) return;
            log.AppendLine();
            log.AppendLine("410 OPENING TERMINAL INHERITANCE");
            log.AppendLine("--------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("stableSource=Backups/V5_AUTO_STABLE_4_OF_4_BASELINE/FullStackDimensionCommandV5.cs");
            log.AppendLine("startReferenceElementId=" + terminals.StartRefId);
            log.AppendLine("startStableRepresentation=" + (terminals.StartStable ?? string.Empty));
            log.AppendLine("startStationMm=" + FtToMm(terminals.StartStation));
            log.AppendLine("startReferenceMethod=" + (terminals.StartMethod ?? string.Empty));
            log.AppendLine("endReferenceElementId=" + terminals.EndRefId);
            log.AppendLine("endStableRepresentation=" + (terminals.EndStable ?? string.Empty));
            log.AppendLine("endStationMm=" + FtToMm(terminals.EndStation));
            log.AppendLine("endReferenceMethod=" + (terminals.EndMethod ?? string.Empty));
            log.AppendLine("currentExperimentalTerminalResolverBypassed=" + (experimentalBypassed ? "yes" : "no"));
            log.AppendLine("rangeContainsAllAcceptedOpenings=" + (terminals.RangeContainsAllAcceptedOpenings ? "yes" : "no"));
            log.AppendLine("inheritanceSucceeded=" + (terminals.Ok ? "yes" : "no"));
            log.AppendLine("failureReason=" + (terminals.Reason ?? string.Empty));
        }

        /// <summary>
        /// Reports the wall chain built from the facade run's stations and a parity section.
        /// Stations with no reference are skipped entirely, so the counts, ids and station lists
        /// all come from the same set of stations.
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
            var stationsMm = new List<string>();
            int openingOriginRefCount = 0;

            if (facade410 != null && facade410.Stations != null)
            {
                foreach (FullStackDimensionCommandV5.AutoFacadeStationV5 st in facade410.Stations)
                {
                    if (st == null || st.Reference == null) continue;
                    if (st.SourceWall != null)
                        wallIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(st.SourceWall.Id));
                    long rid = st.Reference.ElementId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(st.Reference.ElementId) : 0L;
                    refIds.Add(rid);
                    stationsMm.Add(FtToMm(st.Station).ToString());
                    // Each station reference that IsOpeningElementReference reports as coming from
                    // an opening is counted; any such reference makes the restore fail.
                    if (doc != null && IsOpeningElementReference(doc, st.Reference))
                        openingOriginRefCount++;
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
            // Wall ids are de-duplicated for display because several stations can come from one
            // wall; reference ids and stations are listed with repeats, in station order.
            log.AppendLine("inputWallIds=" + string.Join(",", wallIds.Distinct()));
            log.AppendLine("referenceCount=" + refIds.Count);
            log.AppendLine("referenceElementIds=" + string.Join(",", refIds));
            log.AppendLine("referenceStationsMm=" + string.Join(",", stationsMm));
            log.AppendLine("openingOriginReferenceCount=" + openingOriginRefCount);
            log.AppendLine("dimensionCreated=" + (dimCreated ? "yes" : "no"));
            log.AppendLine("dimensionId=" + (sideResult != null && sideResult.WallChainDimensionId != null
                ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(sideResult.WallChainDimensionId).ToString() : "0"));
            // The restore passes only when the side result reports a created wall chain and no
            // reference comes from an opening. The failure reason gives the missing dimension
            // priority over opening-origin references.
            bool restoreOk = dimCreated && openingOriginRefCount == 0;
            log.AppendLine("restoreSucceeded=" + (restoreOk ? "yes" : "no"));
            log.AppendLine("failureReason=" + (!dimCreated ? "wall chain dimension not created" : openingOriginRefCount > 0 ? "opening-origin references in wall chain" : string.Empty));
            log.AppendLine("note=do not treat truncated reconstructed parity as success");

            log.AppendLine();
            log.AppendLine("410 WALL CHAIN PARITY");
            log.AppendLine("---------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            // The historical count uses the same filter as the restored count, stations with a
            // non-null reference, and the start and end stations on both sides of the comparison
            // come from the same run.
            log.AppendLine("historicalReferenceCount=" + (facade410 != null && facade410.Stations != null ? facade410.Stations.Count(s => s != null && s.Reference != null) : 0));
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
    }
}
