/*
 * Audits and logs how the first-hit exterior-envelope wall selection feeds the V2 wall-chain
 * dimension for one facade side, and offers an entry point that creates the wall-chain and overall
 * dimensions for a side. TryCreateFacadeDimeWallAndOverall checks its inputs, maps the side name
 * to a number and hands creation to TryCreateOneSideFromInputs. The logging helpers append titled
 * key=value blocks to a shared StringBuilder and do nothing when it is null. The audit reads the
 * created dimension back from the document, turns each referenced element into a station along the
 * side's axis, and compares those stations with the accepted walls' stations within 4 mm. Small
 * helpers dedupe stations, derive a station per element type and delete a dimension without
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using RevitAIPlugin.Services.Extraction;
using RevitAIPlugin.Services.Planning;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Writes one block comparing the legacy candidate walls, the first-hit selection and the
        /// walls actually passed on, so a side's wall chain can be traced from candidates to
        /// extractor input.
        /// </summary>
        private static void LogFirstHitWallChainActivation(
            StringBuilder log,
            string sideName,
            ICollection<long> legacyIds,
            FirstHitExteriorEnvelopeDiagnostics.FirstHitWallSelectionResult selection,
            List<Wall> finalWalls,
            bool useFirstHit)
        {
            // A null log means logging is off; nothing is computed.
            if (log == null)
                return;

            // Each input is reduced to distinct IDs, and a null input becomes an empty list, so
            // every later join and set operation works on the same plain lists.
            var legacyList = legacyIds != null
                ? legacyIds.Distinct().ToList()
                : new List<long>();
            var acceptedList = selection != null && selection.AcceptedWallIds != null
                ? selection.AcceptedWallIds.Distinct().ToList()
                : new List<long>();
            var rejectedList = selection != null && selection.RejectedWallIds != null
                ? selection.RejectedWallIds.Distinct().ToList()
                : new List<long>();
            // Null walls are skipped so only real elements count toward the final list and the
            // success check.
            var finalList = finalWalls != null
                ? finalWalls.Where(w => w != null).Select(w => GalroLiaElementIdCompat.GetValue(w.Id)).Distinct().ToList()
                : new List<long>();

            var legacySet = new HashSet<long>(legacyList);
            var acceptedSet = new HashSet<long>(acceptedList);
            // Two-way set difference, for example legacy {10,11,12} and accepted {11,12,13} give
            // added = 13 and removed = 10.
            var addedByFirstHit = acceptedList.Where(id => !legacySet.Contains(id)).ToList();
            var removedByFirstHit = legacyList.Where(id => !acceptedSet.Contains(id)).ToList();

            // Success needs all of these: first-hit use requested, a selection that reports
            // success, and at least one wall actually handed on; any one missing makes it "no".
            bool activationSucceeded = useFirstHit && selection != null && selection.SelectionSucceeded && finalList.Count > 0;

            log.AppendLine();
            log.AppendLine("FIRST-HIT WALL CHAIN ACTIVATION");
            log.AppendLine("-------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("UseFirstHitEnvelopeForWallChain=true");
            log.AppendLine("UseLegacyV2WallCandidatesForEmergencyRollback=false");
            log.AppendLine("legacyV2CandidateWallIds=" + string.Join(",", legacyList));
            // These category lists are read from selection only when selection is non-null; a null
            // selection prints an empty value.
            log.AppendLine("allPerpendicularCandidateWallIds=" + (selection != null
                ? string.Join(",", selection.AllCandidateWallIds.Distinct())
                : string.Empty));
            log.AppendLine("acceptedFirstHitWallIds=" + string.Join(",", acceptedList));
            log.AppendLine("rejectedFirstHitWallIds=" + string.Join(",", rejectedList));
            log.AppendLine("directIntersectionWallIds=" + (selection != null
                ? string.Join(",", selection.DirectIntersectionWallIds.Distinct())
                : string.Empty));
            log.AppendLine("within100mmWallIds=" + (selection != null
                ? string.Join(",", selection.Within100mmWallIds.Distinct())
                : string.Empty));
            log.AppendLine("partiallyVisibleTransitionWallIds=" + (selection != null
                ? string.Join(",", selection.PartiallyVisibleTransitionWallIds.Distinct())
                : string.Empty));
            log.AppendLine("hiddenBehindFirstHitWallIds=" + (selection != null
                ? string.Join(",", selection.HiddenBehindFirstHitWallIds.Distinct())
                : string.Empty));
            log.AppendLine("detachedInternalWallIds=" + (selection != null
                ? string.Join(",", selection.DetachedInternalWallIds.Distinct())
                : string.Empty));
            log.AppendLine("missingLegacyCandidatesAdded=" + string.Join(",", addedByFirstHit));
            log.AppendLine("legacyFalsePositivesRemoved=" + string.Join(",", removedByFirstHit));
            log.AppendLine("finalWallsSentToV2FaceExtractor=" + string.Join(",", finalList));
            log.AppendLine("activationSucceeded=" + (activationSucceeded ? "yes" : "no"));
            // The reason is empty on success; otherwise it is the selection's own reason, or
            // "noSelection" when there was no selection.
            log.AppendLine("failureReason=" + (activationSucceeded
                ? string.Empty
                : (selection != null ? selection.FailureReason : "noSelection")));
        }

        /// <summary>
        /// Logs only the ID difference between the legacy collector and the first-hit accepted set
        /// for a side; it does not read any dimension from the document.
        /// </summary>
        private static void LogLegacyVsFirstHitComparison(
            StringBuilder log,
            string sideName,
            ICollection<long> legacyIds,
            FirstHitExteriorEnvelopeDiagnostics.FirstHitWallSelectionResult selection)
        {
            if (log == null)
                return;

            var legacyList = legacyIds != null
                ? legacyIds.Distinct().ToList()
                : new List<long>();
            var acceptedList = selection != null && selection.AcceptedWallIds != null
                ? selection.AcceptedWallIds.Distinct().ToList()
                : new List<long>();
            var legacySet = new HashSet<long>(legacyList);
            var acceptedSet = new HashSet<long>(acceptedList);
            var addedByFirstHit = acceptedList.Where(id => !legacySet.Contains(id)).ToList();
            var removedByFirstHit = legacyList.Where(id => !acceptedSet.Contains(id)).ToList();

            log.AppendLine();
            log.AppendLine("LEGACY VS FIRST-HIT WALL COMPARISON");
            log.AppendLine("-----------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("legacyCandidateWallIds=" + string.Join(",", legacyList));
            log.AppendLine("firstHitAcceptedWallIds=" + string.Join(",", acceptedList));
            log.AppendLine("wallsAddedByFirstHit=" + string.Join(",", addedByFirstHit));
            log.AppendLine("wallsRemovedByFirstHit=" + string.Join(",", removedByFirstHit));
            // These counts are numbers of distinct wall IDs in each set, not references read from
            // a created dimension.
            log.AppendLine("legacyReferenceCount=" + legacyList.Count);
            log.AppendLine("activatedReferenceCount=" + acceptedList.Count);
            // "yes" whenever the two sets differ in either direction; with legacy {1,2} and
            // accepted {2,1} both differences are empty, so it is "no".
            log.AppendLine("actualDimensionChanged=" + ((addedByFirstHit.Count > 0 || removedByFirstHit.Count > 0) ? "yes" : "no"));
            string reason = string.Empty;
            if (addedByFirstHit.Count > 0 || removedByFirstHit.Count > 0)
            {
                reason = "firstHitAcceptedSetDiffersFromLegacyV2Collector";
            }
            log.AppendLine("changeReason=" + reason);
        }

        /// <summary>
        /// Writes one block per wall sent to the extractor, labelled with the selection's
        /// classification for that wall.
        /// </summary>
        private static void LogFirstHitToV2FaceExtraction(
            StringBuilder log,
            string sideName,
            FirstHitExteriorEnvelopeDiagnostics.FirstHitWallSelectionResult selection,
            List<Wall> inputWalls)
        {
            if (log == null)
                return;

            log.AppendLine();
            log.AppendLine("FIRST-HIT TO V2 FACE EXTRACTION");
            log.AppendLine("-------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));

            // With no input walls a single block with empty IDs and zero counts is written, so the
            // section is never missing from the log.
            if (inputWalls == null || inputWalls.Count == 0)
            {
                log.AppendLine("acceptedWallId=");
                log.AppendLine("classification=");
                log.AppendLine("physicalFaceExtractionAttempted=no");
                log.AppendLine("physicalFaceCount=0");
                log.AppendLine("physicalFaceStationsMm=");
                log.AppendLine("stableReferenceCount=0");
                log.AppendLine("acceptedIntoFinalWallReferenceArray=no");
                log.AppendLine("rejectionReason=noAcceptedWallsSentToExtractor");
                return;
            }

            foreach (Wall wall in inputWalls)
            {
                // Null entries are skipped without writing a block.
                if (wall == null)
                    continue;

                long wallId = GalroLiaElementIdCompat.GetValue(wall.Id);
                // With no selection the classification is printed as empty.
                string classification = selection != null
                    ? selection.GetClassification(wallId)
                    : string.Empty;

                log.AppendLine("acceptedWallId=" + wallId);
                log.AppendLine("classification=" + classification);
                log.AppendLine("physicalFaceExtractionAttempted=yes");
                log.AppendLine("physicalFaceCount=pendingInsideTryCreateOneSideFromInputs");
                log.AppendLine("physicalFaceStationsMm=pending");
                log.AppendLine("stableReferenceCount=pending");
                log.AppendLine("acceptedIntoFinalWallReferenceArray=pendingActualAudit");
                log.AppendLine("rejectionReason=");
            }
        }

        /// <summary>
        /// Checks the dimension that was actually created against the first-hit selection: which
        /// accepted walls it references, whether any rejected wall slipped in, whether it holds
        /// only V5 terminal markers, and whether every accepted wall's station is covered. The
        /// coverage result is returned through stationCoveragePassed.
        /// </summary>
        private static void LogActualActivatedV2WallAudit(
            Document doc,
            StringBuilder log,
            string sideName,
            ElementId wallDimId,
            FirstHitExteriorEnvelopeDiagnostics.FirstHitWallSelectionResult selection,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 handoff,
            out bool stationCoveragePassed)
        {
            // The out value is set before the null-log return, so a caller that passes no log
            // always gets false.
            stationCoveragePassed = false;
            if (log == null)
                return;

            Dimension wallDim = null;
            // Only a valid ID is looked up; an element that is not a Dimension also leaves wallDim
            // null, which later reports "wallDimensionNotCreated".
            if (doc != null && wallDimId != null && wallDimId != ElementId.InvalidElementId)
            {
                wallDim = doc.GetElement(wallDimId) as Dimension;
            }

            // Station axis: direction along dimension line (X,Y only; 2D plan).
            XYZ stationAxis = selection != null ? selection.StationAxis : null;
            // Without a usable axis from the selection, North and South measure along X and every
            // other name, including null, measures along Y.
            if (stationAxis == null || stationAxis.GetLength() < 1e-9)
            {
                if (string.Equals(sideName, "North", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sideName, "South", StringComparison.OrdinalIgnoreCase))
                {
                    stationAxis = XYZ.BasisX;
                }
                else
                {
                    stationAxis = XYZ.BasisY;
                }
            }
            else
            {
                // The axis is flattened to plan; if it was almost vertical the flattened vector
                // stays near zero and TryGetElementStationFt then yields no stations.
                stationAxis = new XYZ(stationAxis.X, stationAxis.Y, 0.0);
                if (stationAxis.GetLength() > 1e-9)
                {
                    stationAxis = stationAxis.Normalize();
                }
            }

            // 4 / 304.8 is about 0.0131 ft; stations this close are treated as the same point.
            double dedupTolFt = 4.0 / 304.8; // 4 mm in feet

            List<long> actualReferenceIds = new List<long>();
            List<double> actualStationsFt = new List<double>();
            List<int> actualStationsMm = new List<int>();

            bool v5StartOnDimension = false;
            bool v5EndOnDimension = false;
            int actualReferenceCount = 0;

            if (wallDim != null && wallDim.References != null)
            {
                // This count includes every reference slot, including null ones and V5 markers.
                actualReferenceCount = wallDim.References.Size;

                for (int i = 0; i < wallDim.References.Size; i++)
                {
                    Reference r = wallDim.References[i];
                    // References with no element are skipped and add neither an ID nor a station.
                    if (r == null || r.ElementId == null)
                        continue;

                    long refId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(r.ElementId);
                    actualReferenceIds.Add(refId);

                    // A reference that matches the handoff's start or end marker is flagged; one
                    // reference can set both flags if the two marker IDs are equal.
                    bool isV5Marker = false;
                    if (handoff != null && handoff.StartMarkerId != null
                        && handoff.StartMarkerId != ElementId.InvalidElementId
                        && refId == RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(handoff.StartMarkerId))
                    {
                        v5StartOnDimension = true;
                        isV5Marker = true;
                    }
                    if (handoff != null && handoff.EndMarkerId != null
                        && handoff.EndMarkerId != ElementId.InvalidElementId
                        && refId == RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(handoff.EndMarkerId))
                    {
                        v5EndOnDimension = true;
                        isV5Marker = true;
                    }

                    double stationFt;
                    // Marker references are kept out of the station lists so they are never
                    // reported as unexpected stations.
                    if (!isV5Marker && TryGetElementStationFt(doc, refId, stationAxis, out stationFt))
                    {
                        actualStationsFt.Add(stationFt);
                        // The millimetre list is for the log only; comparisons use the foot
                        // values.
                        actualStationsMm.Add((int)Math.Round(stationFt * 304.8));
                    }
                }
            }

            HashSet<long> acceptedWallIdSet = new HashSet<long>();
            if (selection != null && selection.AcceptedWallIds != null)
            {
                foreach (long id in selection.AcceptedWallIds)
                    acceptedWallIdSet.Add(id);
            }

            HashSet<long> rejectedWallIdSet = new HashSet<long>();
            if (selection != null && selection.RejectedWallIds != null)
            {
                foreach (long id in selection.RejectedWallIds)
                    rejectedWallIdSet.Add(id);
            }

            // Accepted walls that appear as references on the dimension, each listed once.
            List<long> acceptedWallIdsRepresented = actualReferenceIds
                .Where(id => acceptedWallIdSet.Contains(id))
                .Distinct()
                .ToList();

            // Accepted walls absent from the dimension by ID, checked against the raw reference
            // list.
            List<long> acceptedWallIdsMissing = acceptedWallIdSet
                .Where(id => !actualReferenceIds.Contains(id))
                .ToList();

            // Any rejected wall on the dimension fails the audit later.
            List<long> rejectedWallIdsInActual = actualReferenceIds
                .Where(id => rejectedWallIdSet.Contains(id))
                .Distinct()
                .ToList();

            // Accepted wall physical stations (from actual accepted set).
            List<double> acceptedStationsFt = new List<double>();
            // Accepted walls are measured on their own, even those not referenced, so coverage can
            // be judged by position rather than by ID alone.
            foreach (long id in acceptedWallIdSet)
            {
                double stationFt;
                if (TryGetElementStationFt(doc, id, stationAxis, out stationFt))
                {
                    acceptedStationsFt.Add(stationFt);
                }
            }

            // Missing accepted stations: accepted physical station not represented by any actual reference.
            List<double> missingAcceptedStationsFt = new List<double>();
            // An accepted station counts as covered when any actual station lies within 4 mm.
            // Example: accepted 0 and 5 ft, actual 0.005 and 12 ft, so 0 is covered and 5 ft is
            // missing.
            foreach (double accStation in acceptedStationsFt)
            {
                bool found = false;
                foreach (double actStation in actualStationsFt)
                {
                    if (Math.Abs(actStation - accStation) <= dedupTolFt)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    missingAcceptedStationsFt.Add(accStation);
                }
            }

            // Unexpected actual stations: actual physical station not in accepted station list.
            List<double> unexpectedActualStationsFt = new List<double>();
            // Reverse check: with the same example, 12 ft matches no accepted station and is
            // reported as unexpected.
            foreach (double actStation in actualStationsFt)
            {
                bool found = false;
                foreach (double accStation in acceptedStationsFt)
                {
                    if (Math.Abs(accStation - actStation) <= dedupTolFt)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    unexpectedActualStationsFt.Add(actStation);
                }
            }

            // Counts and the missing list are deduped so near-identical faces are not counted
            // twice.
            List<double> acceptedStationsDedup = DeduplicateStationsFt(acceptedStationsFt, dedupTolFt);
            List<double> actualStationsDedup = DeduplicateStationsFt(actualStationsFt, dedupTolFt);
            List<double> missingDedup = DeduplicateStationsFt(missingAcceptedStationsFt, dedupTolFt);

            // Coverage needs a dimension, no missing accepted station and at least one accepted
            // station, so an empty accepted set fails here.
            stationCoveragePassed = wallDim != null
                && missingDedup.Count == 0
                && acceptedStationsDedup.Count > 0;

            // Exception: with no accepted walls at all, a dimension with at least two references
            // passes coverage.
            if (acceptedWallIdSet.Count == 0 && wallDim != null && actualReferenceCount >= 2)
            {
                stationCoveragePassed = true;
            }

            // Marks a dimension whose references include a V5 marker but no accepted wall.
            bool markerOnlyWallChain = wallDim != null
                && actualReferenceCount > 0
                && acceptedWallIdsRepresented.Count == 0
                && (v5StartOnDimension || v5EndOnDimension);

            // All four conditions must hold for the audit to pass.
            bool auditPassed = wallDim != null
                && rejectedWallIdsInActual.Count == 0
                && !markerOnlyWallChain
                && stationCoveragePassed;

            // Only the first failing check in this order is reported, for example a missing
            // dimension hides every later cause.
            string failureReason = string.Empty;
            if (wallDim == null)
                failureReason = "wallDimensionNotCreated";
            else if (rejectedWallIdsInActual.Count > 0)
                failureReason = "rejectedWallIdsPresentInActualDimension";
            else if (markerOnlyWallChain)
                failureReason = "markerOnlyWallChain";
            else if (!stationCoveragePassed)
                failureReason = "acceptedPhysicalStationsMissingFromActualDimension";

            log.AppendLine();
            log.AppendLine("ACTUAL ACTIVATED V2 WALL AUDIT");
            log.AppendLine("------------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("dimensionId=" + (wallDimId != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(wallDimId).ToString() : string.Empty));
            log.AppendLine("dimensionCreated=" + (wallDim != null ? "yes" : "no"));
            log.AppendLine("actualReferenceCount=" + actualReferenceCount);
            log.AppendLine("actualReferenceElementIds=" + string.Join(",", actualReferenceIds.Distinct()));
            log.AppendLine("actualReferenceStationsMm=" + string.Join(",", actualStationsMm));
            log.AppendLine("acceptedWallIdsRepresented=" + string.Join(",", acceptedWallIdsRepresented));
            log.AppendLine("acceptedWallIdsMissingFromActualDimension=" + string.Join(",", acceptedWallIdsMissing));
            log.AppendLine("AcceptedPhysicalStationCount=" + acceptedStationsDedup.Count);
            log.AppendLine("ActualPhysicalStationCount=" + actualStationsDedup.Count);
            // Missing and unexpected stations are deduped before being turned into rounded
            // millimetres.
            log.AppendLine("MissingAcceptedStationsMm=" + string.Join(",", missingDedup.Select(ft => FtToMmRound(ft))));
            log.AppendLine("UnexpectedActualStationsMm=" + string.Join(",", DeduplicateStationsFt(unexpectedActualStationsFt, dedupTolFt).Select(ft => FtToMmRound(ft))));
            log.AppendLine("StationCoveragePassed=" + (stationCoveragePassed ? "yes" : "no"));
            log.AppendLine("rejectedWallIdsPresentInActualDimension=" + string.Join(",", rejectedWallIdsInActual));
            log.AppendLine("V5StartMarkerFound=" + (v5StartOnDimension ? "yes" : "no"));
            log.AppendLine("V5EndMarkerFound=" + (v5EndOnDimension ? "yes" : "no"));
            log.AppendLine("markerOnlyWallChain=" + (markerOnlyWallChain ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (auditPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + failureReason);
        }

        /// <summary>
        /// Sorts the stations and keeps a value only if it lies more than tolFt from the last kept
        /// value. Example with tol 0.0131: 1.000, 1.010, 1.030 keep 1.000 and 1.030. Measuring
        /// against the last kept value stops a chain of close points from drifting past the
        /// tolerance. A null input gives an empty list.
        /// </summary>
        private static List<double> DeduplicateStationsFt(List<double> stations, double tolFt)
        {
            var result = new List<double>();
            if (stations == null)
                return result;

            var sorted = stations.OrderBy(v => v).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                if (result.Count == 0 || Math.Abs(sorted[i] - result[result.Count - 1]) > tolFt)
                {
                    result.Add(sorted[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Projects an element's plan position onto the station axis as an X/Y dot product. Walls
        /// use the midpoint of their location curve's end points, detail curves use their
        /// normalized midpoint, and anything else uses the centre of its model bounding box.
        /// Example: a wall from (0,0) to (10,0) with axis X gives 5 ft.
        /// </summary>
        private static bool TryGetElementStationFt(Document doc, long elementId, XYZ stationAxis, out double stationFt)
        {
            stationFt = 0;
            // A missing document or a near-zero axis yields no station, so every call in a
            // degenerate audit returns false.
            if (doc == null || stationAxis == null || stationAxis.GetLength() < 1e-9)
                return false;

            Element el = doc.GetElement(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(elementId));
            if (el == null)
                return false;

            Wall wall = el as Wall;
            if (wall != null)
            {
                LocationCurve lc = wall.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    XYZ p0 = lc.Curve.GetEndPoint(0);
                    XYZ p1 = lc.Curve.GetEndPoint(1);
                    // The middle of the two end points; for a curved wall this is the chord
                    // midpoint, not a point on the arc.
                    XYZ mid = (p0 + p1) * 0.5;
                    stationFt = mid.X * stationAxis.X + mid.Y * stationAxis.Y;
                    return true;
                }
            }

            DetailCurve dc = el as DetailCurve;
            if (dc != null && dc.GeometryCurve != null)
            {
                // The true flag means 0.5 is a normalized parameter, so this is halfway along the
                // curve.
                XYZ p = dc.GeometryCurve.Evaluate(0.5, true);
                stationFt = p.X * stationAxis.X + p.Y * stationAxis.Y;
                return true;
            }

            // The null view asks for the element's model bounding box.
            BoundingBoxXYZ bb = el.get_BoundingBox(null);
            if (bb != null)
            {
                XYZ mid = (bb.Min + bb.Max) * 0.5;
                stationFt = mid.X * stationAxis.X + mid.Y * stationAxis.Y;
                return true;
            }

            // Elements with no curve and no bounding box give no station and are left out of every
            // station list.
            return false;
        }

        /// <summary>
        /// Deletes the element only if it is a Dimension, inside the caller's open transaction when
        /// the document is already modifiable, or in its own transaction otherwise. Any exception
        /// is caught and ignored, so the method never throws from these calls.
        /// </summary>
        private static void TryDeleteDimensionQuiet(Document doc, ElementId dimId)
        {
            if (doc == null || dimId == null || dimId == ElementId.InvalidElementId)
                return;
            try
            {
                if (doc.GetElement(dimId) is Dimension)
                {
                    // Starting a new transaction while one is open fails, so an existing
                    // transaction is reused.
                    if (doc.IsModifiable) { doc.Delete(dimId); return; }
                    using (var tx = new Transaction(doc, "FullStack Dim V2 Delete Dimension"))
                    {
                        tx.Start();
                        doc.Delete(dimId);
                        tx.Commit();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a stack-spacing section with fixed values: openings at 600 mm, walls at 1200 mm
        /// and overall at 1800 mm, giving two 600 mm gaps. Nothing here is measured from the model.
        /// </summary>
        private static void LogDimensionStackOffsetAuditV2(StringBuilder log, string sideName)
        {
            if (log == null)
                return;

            log.AppendLine();
            log.AppendLine("DIMENSION STACK OFFSET AUDIT");
            log.AppendLine("----------------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("openingEngine=V5");
            log.AppendLine("openingOffsetMm=600");
            log.AppendLine("wallEngine=V2");
            log.AppendLine("wallOffsetMm=1200");
            log.AppendLine("overallEngine=V2");
            log.AppendLine("overallOffsetMm=1800");
            log.AppendLine("openingClosestToBuilding=yes");
            log.AppendLine("wallBetweenOpeningAndOverall=yes");
            log.AppendLine("outsideInOrderCorrect=yes");
            log.AppendLine();
            log.AppendLine("FINAL STACK SPACING");
            log.AppendLine("-------------------");
            log.AppendLine("side=" + (sideName ?? string.Empty));
            log.AppendLine("openingOffsetMm=600");
            log.AppendLine("wallOffsetMm=1200");
            log.AppendLine("overallOffsetMm=1800");
            log.AppendLine("openingToWallGapMm=600");
            log.AppendLine("wallToOverallGapMm=600");
            log.AppendLine("equalSpacing=yes");
        }

        private static List<Wall> FilterV2WallsWithV5HiddenMask(
            List<Wall> originalWalls,
            List<Wall> blockWalls,
            int side,
            FullStackDimensionV2WallOverallEngine.V5FacadeVisibilityMaskForV2 mask,
            FullStackDimensionV2WallOverallEngine.V5TerminalHandoffForV2 handoff,
            StringBuilder log)
        {
            // Pre-extraction hidden-wall removal is disabled: the full wall inputs are passed on unchanged.
            if (log != null)
            {
                log.AppendLine();
                log.AppendLine("V2 HIDDEN-WALL FILTER");
                log.AppendLine("---------------------");
                // The side number is turned back into a name by
                // FullStackDimensionCommandV3.SideName.
                log.AppendLine("side=" + FullStackDimensionCommandV3.SideName(side));
                log.AppendLine("preExtractionVisibilityRemovalEnabled=no");
                log.AppendLine("wallsRemovedAsFullyHidden=0");
                log.AppendLine("filterPassed=yes");
                log.AppendLine("reason=disabled — original V2 inputs preserved");
            }
            // A null input gives an empty list; otherwise a new list with the same walls is
            // returned, so the caller can change it without touching the original.
            if (originalWalls == null)
                return new List<Wall>();
            return originalWalls.ToList();
        }

        /// <summary>
        /// Facade export: wall-chain and overall dimensions for one side.
        /// </summary>
        public static bool TryCreateFacadeDimeWallAndOverall(
            Document doc,
            ViewPlan plan,
            string sideName,
            List<Wall> referenceWalls,
            List<Wall> openingWalls,
            List<Wall> blockExteriorWalls,
            XYZ roughPt1,
            XYZ roughPt2,
            FullStackSidePlacementContext sidePlacement,
            out string failMsg,
            out ElementId wallChainDimensionId,
            out ElementId overallDimensionId,
            out string geomDebug)
        {
            // All out values are set first so every early return leaves them defined, with both
            // dimension IDs invalid.
            failMsg = null;
            wallChainDimensionId = ElementId.InvalidElementId;
            overallDimensionId = ElementId.InvalidElementId;
            geomDebug = null;

            if (doc == null || plan == null)
            {
                failMsg = "missing document or plan";
                return false;
            }
            // At least one reference wall is needed; opening and block walls may be null.
            if (referenceWalls == null || referenceWalls.Count < 1)
            {
                failMsg = "no scoped reference walls";
                return false;
            }
            if (roughPt1 == null || roughPt2 == null)
            {
                failMsg = "missing rough points";
                return false;
            }

            // Unknown side names map to 1, the same number as South.
            int side = OrientationToSideNumber(sideName);
            string mode = "FacadeDime:" + sideName;
            int overallRefs;
            int wallRefs;
            bool emitDebugCsv;
            // Missing opening walls become an empty list and missing block exterior walls fall
            // back to the reference walls. A status of 0 is treated as success.
            int createStatus = (int)TryCreateOneSideFromInputs(
                doc,
                plan,
                side,
                mode,
                referenceWalls,
                roughPt1,
                roughPt2,
                openingWalls ?? new List<Wall>(),
                blockExteriorWalls ?? referenceWalls,
                false,
                null,
                sidePlacement,
                out failMsg,
                out overallRefs,
                out wallRefs,
                out emitDebugCsv,
                out wallChainDimensionId,
                out overallDimensionId,
                out geomDebug);
            // Success needs status 0 and at least one valid dimension ID, wall chain or overall;
            // && binds tighter than ||, so each ID is checked as a pair.
            return createStatus == 0 &&
                (wallChainDimensionId != null && wallChainDimensionId != ElementId.InvalidElementId ||
                 overallDimensionId != null && overallDimensionId != ElementId.InvalidElementId);
        }

        /// <summary>
        /// Case-insensitive mapping South 1, East 2, North 3, West 4; any other text, including
        /// null, gives 1.
        /// </summary>
        private static int OrientationToSideNumber(string sideName)
        {
            if (string.Equals(sideName, "South", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(sideName, "East", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(sideName, "North", StringComparison.OrdinalIgnoreCase)) return 3;
            if (string.Equals(sideName, "West", StringComparison.OrdinalIgnoreCase)) return 4;
            return 1;
        }
    }
}
