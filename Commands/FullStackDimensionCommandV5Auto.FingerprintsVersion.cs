/*
 * Records which doors, windows and curtain walls a plan view contains, and what a full-stack
 * dimensioning run created on that plan. It also recolours that run's helper markers and stores
 * ownership records so later runs can find and replace earlier output. The discovery audit
 * supplies the accepted opening and host id strings that the group result later reads back through
 * LastContextAudit. Each side result is joined to its V2 wall/overall result by case-insensitive
 * side name, and the V2 dimension ids win when valid. Every document write runs in its own
 * transaction, and failures are written to the diagnostic log rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace RevitAIPlugin.Commands
{
    public partial class FullStackDimensionCommandV5Auto : IExternalCommand
    {
        /// <summary>
        /// Scans the walls in the plan view and fills the audit with door, window and curtain-wall
        /// counts plus two comma-separated id lists. The audit's cross-level fields are reset.
        /// </summary>
        private static void PopulateOpeningDiscoveryAudit(Document doc, ViewPlan plan, FullStackOneClickContextAudit audit)
        {
            // A missing document, view or audit leaves the audit untouched.
            if (doc == null || plan == null || audit == null)
            {
                return;
            }

            try
            {
                // acceptedIds and hostIds grow in step, so index i of one pairs with index i of
                // the other. For example, door 901 in wall 300 gives "901" and "300" at the same
                // position.
                var acceptedIds = new System.Collections.Generic.List<long>();
                var hostIds = new System.Collections.Generic.List<long>();
                int doors = 0, windows = 0, curtains = 0;

                // Passing the view id limits the collector to walls visible in this plan, not
                // every wall in the model.
                foreach (Wall hostWall in new FilteredElementCollector(doc, plan.Id)
                             .OfClass(typeof(Wall)))
                {
                    if (hostWall == null)
                    {
                        continue;
                    }

                    bool hostIsCurtain = false;
                    // Any failure reading the wall type is treated as an ordinary wall, so one bad
                    // wall cannot end the scan.
                    try
                    {
                        hostIsCurtain = hostWall.WallType != null
                            && hostWall.WallType.Kind == WallKind.Curtain;
                    }
                    catch
                    {
                        hostIsCurtain = false;
                    }

                    // A curtain wall counts as one opening and is its own host, so its id goes
                    // into both lists, e.g. wall 412 adds "412" to each. Its inserts are not
                    // examined.
                    if (hostIsCurtain)
                    {
                        curtains++;
                        acceptedIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(hostWall.Id));
                        hostIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(hostWall.Id));
                        continue;
                    }

                    IList<ElementId> inserts = null;
                    try
                    {
                        // The four flags ask Revit for rectangular openings, shadows, embedded
                        // walls and shared embedded inserts. Only door and window family instances
                        // survive the filters below.
                        inserts = hostWall.FindInserts(true, true, true, true);
                    }
                    catch
                    {
                        inserts = null;
                    }
                    // A wall whose inserts cannot be read is skipped, and none of its openings are
                    // counted.
                    if (inserts == null)
                    {
                        continue;
                    }

                    for (int insertIndex = 0; insertIndex < inserts.Count; insertIndex++)
                    {
                        // The cast drops inserts that are not family instances, such as
                        // rectangular openings and embedded walls.
                        FamilyInstance finst = doc.GetElement(inserts[insertIndex]) as FamilyInstance;
                        if (finst == null || finst.Category == null)
                        {
                            continue;
                        }
                        // The category id is compared as a long against the built-in category
                        // values, which avoids comparing ElementId objects.
                        long catId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(finst.Category.Id);
                        if (catId == (long)BuiltInCategory.OST_Doors)
                        {
                            doors++;
                        }
                        else if (catId == (long)BuiltInCategory.OST_Windows)
                        {
                            windows++;
                        }
                        else
                        {
                            // Inserts of any other category are neither counted nor listed.
                            continue;
                        }

                        acceptedIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(finst.Id));
                        hostIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(hostWall.Id));
                    }
                }

                // The audit fields are written only after the whole scan, so an exception part-way
                // through leaves the earlier values in place.
                audit.DiscoveredDoorCount = doors;
                audit.DiscoveredWindowCount = windows;
                audit.DiscoveredCurtainWallCount = curtains;
                audit.AcceptedOpeningIds = string.Join(",", acceptedIds);
                audit.AcceptedOpeningHostIds = string.Join(",", hostIds);
                // This pass never rejects openings by level, so the rejection count and id list
                // are always reset to zero and empty.
                audit.CrossLevelOpeningRejectedCount = 0;
                audit.CrossLevelOpeningRejectedIds = "";
            }
            catch
            {
            }
        }

        /// <summary>
        /// For each named side, gathers the side's helper markers and the detail curves its
        /// dimensions reference, then passes them to the shared helper-marker graphics routine in
        /// one transaction.
        /// </summary>
        private static void ApplyFullStackHelperMarkerWhiteOverridesFinalAuto(
            Document doc,
            ViewPlan plan,
            IList<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            StringBuilder diagnosticLog)
        {
            // Nothing is done without a document, a view and a result list, and no transaction is
            // opened.
            if (doc == null || plan == null || results == null)
            {
                return;
            }

            // All sides share one transaction, so an exception on any side rolls back the graphics
            // changes for every side.
            using (Transaction transaction = new Transaction(
                doc,
                "Full Stack V5 Auto — Helper Marker Black Override"))
            {
                transaction.Start();
                try
                {
                    for (int sideIndex = 0; sideIndex < results.Count; sideIndex++)
                    {
                        FullStackDimensionCommandV5.SideDimensionResultV5 side = results[sideIndex];
                        // Sides without a name are skipped, because the V2 lookup and the graphics
                        // call both depend on the side name.
                        if (side == null || string.IsNullOrEmpty(side.SideName))
                        {
                            continue;
                        }

                        FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side = null;
                        if (v2Run != null && v2Run.Sides != null)
                        {
                            // The match is case-insensitive and takes the first hit, so "north"
                            // pairs with a V2 side named "North". When no V2 side matches, v2Side
                            // stays null and the side's own dimension ids are used.
                            v2Side = v2Run.Sides.FirstOrDefault((item) => item != null &&
                                item.SideName != null &&
                                item.SideName.Equals(side.SideName, StringComparison.OrdinalIgnoreCase));
                        }

                        // Candidate collection only reads the document, so the transaction holds
                        // only the changes made by the graphics call.
                        var helpers = CollectKnownFullStackHelperMarkerCandidatesAuto(doc, plan, side, v2Side);
                        RevitAIPlugin.Shared.FullStackHelperMarkerGraphics.ApplyBlackProjectionOverridesToKnownHelpers(
                            doc,
                            plan,
                            side.SideName,
                            helpers,
                            diagnosticLog);
                    }

                    // The commit is reached only when every side was processed without an
                    // exception.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Status is checked first so a rollback is not attempted on a transaction that
                    // is no longer started.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }
                    // The failure block states zero geometry, helper and dimension changes,
                    // because the rollback removed anything made before the exception.
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine();
                        diagnosticLog.AppendLine("HELPER MARKER GRAPHICS");
                        diagnosticLog.AppendLine("----------------------");
                        diagnosticLog.AppendLine("failure=black-override-transaction-failed");
                        diagnosticLog.AppendLine("message=" + (ex != null ? ex.Message : string.Empty));
                        diagnosticLog.AppendLine("geometry modifications=0");
                        diagnosticLog.AppendLine("helper deletions=0");
                        diagnosticLog.AppendLine("dimension modifications=0");
                    }
                }
            }
        }

        /// <summary>
        /// Builds the helper list for one side: explicit marker ids, the start and end facade
        /// markers, and detail curves that the opening, wall-chain and overall dimensions
        /// reference. Each id appears once and is tagged with a purpose.
        /// </summary>
        private static List<RevitAIPlugin.Shared.FullStackHelperMarkerGraphics.HelperMarkerCandidate> CollectKnownFullStackHelperMarkerCandidatesAuto(
            Document doc,
            ViewPlan plan,
            FullStackDimensionCommandV5.SideDimensionResultV5 side,
            FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side)
        {
            List<RevitAIPlugin.Shared.FullStackHelperMarkerGraphics.HelperMarkerCandidate> helpers =
                new List<RevitAIPlugin.Shared.FullStackHelperMarkerGraphics.HelperMarkerCandidate>();

            // A missing document or side gives an empty list, not null, so callers can iterate the
            // result directly.
            if (doc == null || side == null)
            {
                return helpers;
            }

            // known removes duplicate ids, and purposeByElementId keeps the last purpose written
            // for each id, so the order of the addHelper calls below decides the tag.
            var known = new HashSet<long>();
            var purposeByElementId = new Dictionary<long, string>();
            Action<ElementId, string> addHelper = delegate(ElementId id, string purpose)
            {
                // Null and invalid ids are ignored, so unset marker fields can be passed in
                // freely.
                if (id == null || id == ElementId.InvalidElementId)
                {
                    return;
                }

                long value = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(id);
                known.Add(value);
                // An empty purpose falls back to "Opening".
                purposeByElementId[value] = string.IsNullOrEmpty(purpose) ? "Opening" : purpose;
            };

            // Every explicit marker starts tagged as "Opening".
            if (side.MarkerIds != null)
            {
                for (int markerIndex = 0; markerIndex < side.MarkerIds.Count; markerIndex++)
                {
                    addHelper(side.MarkerIds[markerIndex], "Opening");
                }
            }
            // The start and end markers are added here even when they are absent from MarkerIds.
            addHelper(side.OpeningFacadeStartMarkerId, "OpeningStart");
            addHelper(side.OpeningFacadeEndMarkerId, "OpeningEnd");

            // The V2 engine's wall-chain and overall dimensions replace the side's own ids only
            // when the V2 id is valid.
            ElementId wallChainDimensionId = side.WallChainDimensionId;
            ElementId overallDimensionId = side.OverallDimensionId;
            if (v2Side != null)
            {
                if (v2Side.WallChainDimensionId != null &&
                    v2Side.WallChainDimensionId != ElementId.InvalidElementId)
                {
                    wallChainDimensionId = v2Side.WallChainDimensionId;
                }
                if (v2Side.OverallDimensionId != null &&
                    v2Side.OverallDimensionId != ElementId.InvalidElementId)
                {
                    overallDimensionId = v2Side.OverallDimensionId;
                }
            }

            // Separate sets keep the opening, wall and overall references apart, so each group can
            // be tagged after collection.
            var openingRefs = new HashSet<long>();
            var wallRefs = new HashSet<long>();
            var overallRefs = new HashSet<long>();

            // Only detail curves that belong to this plan are collected, and a missing or
            // non-dimension id adds nothing.
            CollectPlanDetailCurveRefIdsFromDimensionAuto(doc, plan, side.OpeningDimensionId, openingRefs);
            CollectPlanDetailCurveRefIdsFromDimensionAuto(doc, plan, wallChainDimensionId, wallRefs);
            CollectPlanDetailCurveRefIdsFromDimensionAuto(doc, plan, overallDimensionId, overallRefs);

            // The groups are tagged in the order opening, wall, overall. A curve referenced by
            // both the wall and overall dimensions ends up tagged "Overall".
            foreach (long id in openingRefs)
            {
                addHelper(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(id), "Opening");
            }
            foreach (long id in wallRefs)
            {
                addHelper(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(id), "Wall");
            }
            foreach (long id in overallRefs)
            {
                addHelper(RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(id), "Overall");
            }

            // The start and end markers get their tags back after the reference passes. For
            // example, marker 500 tagged "OpeningStart", then found among the wall refs and
            // retagged "Wall", returns to "OpeningStart" here.
            if (side.OpeningFacadeStartMarkerId != null &&
                side.OpeningFacadeStartMarkerId != ElementId.InvalidElementId &&
                known.Contains(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(side.OpeningFacadeStartMarkerId)))
            {
                purposeByElementId[RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(side.OpeningFacadeStartMarkerId)] = "OpeningStart";
            }
            if (side.OpeningFacadeEndMarkerId != null &&
                side.OpeningFacadeEndMarkerId != ElementId.InvalidElementId &&
                known.Contains(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(side.OpeningFacadeEndMarkerId)))
            {
                purposeByElementId[RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(side.OpeningFacadeEndMarkerId)] = "OpeningEnd";
            }

            // The output order follows HashSet enumeration, not insertion, so callers should not
            // rely on the list order.
            foreach (long rawId in known)
            {
                string purpose;
                // "Helper" covers an id that has no recorded purpose.
                if (!purposeByElementId.TryGetValue(rawId, out purpose) || string.IsNullOrEmpty(purpose))
                {
                    purpose = "Helper";
                }
                helpers.Add(new RevitAIPlugin.Shared.FullStackHelperMarkerGraphics.HelperMarkerCandidate
                {
                    ElementId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.Create(rawId),
                    Purpose = purpose
                });
            }

            return helpers;
        }

        /// <summary>
        /// Adds to into the id of every detail curve that the given dimension references, keeping
        /// only curves owned by the plan view.
        /// </summary>
        private static void CollectPlanDetailCurveRefIdsFromDimensionAuto(
            Document doc,
            ViewPlan plan,
            ElementId dimensionId,
            HashSet<long> into)
        {
            // Invalid input adds nothing and leaves into unchanged.
            if (doc == null || into == null || dimensionId == null || dimensionId == ElementId.InvalidElementId)
            {
                return;
            }

            // An id that is not a dimension, or one with no references, adds nothing.
            Dimension dim = doc.GetElement(dimensionId) as Dimension;
            if (dim == null || dim.References == null)
            {
                return;
            }

            // An exception while walking the references stops the walk, but ids already added stay
            // in into.
            try
            {
                foreach (Reference reference in dim.References)
                {
                    if (reference == null || reference.ElementId == null)
                    {
                        continue;
                    }
                    // References to walls, grids and other model elements are skipped, since only
                    // detail curves count as helpers.
                    DetailCurve dc = doc.GetElement(reference.ElementId) as DetailCurve;
                    if (dc == null)
                    {
                        continue;
                    }
                    // A curve owned by another view is skipped. A curve with no valid owner view,
                    // or any curve when plan is null, is kept.
                    if (plan != null &&
                        dc.OwnerViewId != null &&
                        dc.OwnerViewId != ElementId.InvalidElementId &&
                        dc.OwnerViewId != plan.Id)
                    {
                        continue;
                    }
                    // The id is stored as a long, so HashSet<long> drops repeats across
                    // references.
                    into.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(reference.ElementId));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// After generation, deletes the plugin's earlier chains from the snapshot while sparing
        /// anything this run created. It then saves one ownership record per successful side and
        /// registers the plan as a documented floor plan, all in one transaction.
        /// </summary>
        private static void PersistFullStackV5AutoFingerprints(
            Document doc,
            ViewPlan plan,
            List<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            List<RevitAIPlugin.Shared.FullStackV5Preflight.ChainRecord> priorChainsSnapshot,
            StringBuilder diagnosticLog)
        {
            // Without a document, a view and results, nothing is deleted or saved.
            if (doc == null || plan == null || results == null)
            {
                return;
            }

            // Collect every ElementId created by this run (dimension + helper IDs).
            HashSet<long> runOwnedIds = new HashSet<long>();
            // The side's own dimension ids and the V2 ids are both added to the exclusion set, so
            // neither version of a dimension made by this run can be deleted as prior output.
            for (int i = 0; i < results.Count; i++)
            {
                FullStackDimensionCommandV5.SideDimensionResultV5 side = results[i];
                if (side == null)
                {
                    continue;
                }
                AddValidId(runOwnedIds, side.OpeningDimensionId);
                AddValidId(runOwnedIds, side.WallChainDimensionId);
                AddValidId(runOwnedIds, side.OverallDimensionId);
                if (side.MarkerIds != null)
                {
                    for (int m = 0; m < side.MarkerIds.Count; m++)
                    {
                        AddValidId(runOwnedIds, side.MarkerIds[m]);
                    }
                }
            }
            // V2 sides are read by index, independently of the side list, so V2 dimensions without
            // a matching side are still protected.
            if (v2Run != null && v2Run.Sides != null)
            {
                for (int i = 0; i < v2Run.Sides.Count; i++)
                {
                    FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side = v2Run.Sides[i];
                    if (v2Side == null)
                    {
                        continue;
                    }
                    AddValidId(runOwnedIds, v2Side.WallChainDimensionId);
                    AddValidId(runOwnedIds, v2Side.OverallDimensionId);
                }
            }

            // Deletion, record saving and registration share one transaction, so they are
            // committed or rolled back together.
            using (Transaction transaction = new Transaction(doc, "FullStack V5 Auto — Lifecycle Fingerprint"))
            {
                transaction.Start();
                try
                {
                    // Delete prior plugin-owned chains, excluding elements created by this run.
                    int priorDeletedAfterGen = RevitAIPlugin.Shared.FullStackV5Preflight.DeletePriorChainsExcluding(
                        doc, priorChainsSnapshot, runOwnedIds, diagnosticLog);
                    // The count returned by the deletion is logged before any new record is
                    // written.
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine(
                            "priorPluginOwnedChainElementsDeletedPostGeneration=" +
                            priorDeletedAfterGen.ToString());
                    }

                    // Store new FullStackV5Auto ownership fingerprints for this run.
                    for (int i = 0; i < results.Count; i++)
                    {
                        FullStackDimensionCommandV5.SideDimensionResultV5 side = results[i];
                        // Only successful sides are recorded, so a failed side leaves no record
                        // behind.
                        if (side == null || !side.Success)
                        {
                            continue;
                        }
                        if (side.OpeningDimensionId == null ||
                            side.OpeningDimensionId == ElementId.InvalidElementId)
                        {
                            continue;
                        }

                        // Each record gets a fresh 32-character hex GUID, so every run writes new
                        // chain ids rather than updating older ones.
                        RevitAIPlugin.Shared.FullStackV5Preflight.ChainRecord record =
                            new RevitAIPlugin.Shared.FullStackV5Preflight.ChainRecord
                            {
                                ChainId = Guid.NewGuid().ToString("N"),
                                PlanViewId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(plan.Id),
                                PlanName = plan.Name ?? "",
                                SideName = side.SideName ?? "",
                                DocumentTitle = doc.Title ?? "",
                                Openings = RevitAIPlugin.Shared.FullStackV5Preflight.
                                    CollectOpeningsFromDimension(doc, side.OpeningDimensionId)
                            };

                        // Opening dimension ID.
                        record.DimensionIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(
                            side.OpeningDimensionId));

                        // V2 wall/overall dimension IDs (if present).
                        FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side =
                            null;
                        // The V2 match works as in the marker pass: case-insensitive name, first
                        // hit, null when absent.
                        if (v2Run != null && v2Run.Sides != null)
                        {
                            v2Side = v2Run.Sides.FirstOrDefault(
                                (item) => item != null &&
                                item.SideName != null &&
                                item.SideName.Equals(side.SideName, StringComparison.OrdinalIgnoreCase));
                        }
                        // Only V2 wall and overall ids are recorded here. The side's own
                        // wall-chain and overall ids are not added to the record.
                        if (v2Side != null)
                        {
                            if (v2Side.WallChainDimensionId != null &&
                                v2Side.WallChainDimensionId != ElementId.InvalidElementId)
                            {
                                record.DimensionIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(
                                    v2Side.WallChainDimensionId));
                            }
                            if (v2Side.OverallDimensionId != null &&
                                v2Side.OverallDimensionId != ElementId.InvalidElementId)
                            {
                                record.DimensionIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(
                                    v2Side.OverallDimensionId));
                            }
                        }

                        // Helper/marker IDs (DetailCurves owned by this run).
                        if (side.MarkerIds != null)
                        {
                            for (int m = 0; m < side.MarkerIds.Count; m++)
                            {
                                ElementId markerId = side.MarkerIds[m];
                                if (markerId == null ||
                                    markerId == ElementId.InvalidElementId)
                                {
                                    continue;
                                }
                                // Markers are recorded as helpers only when they are still detail
                                // curves in the document, so deleted or other-type ids are left
                                // out.
                                if (doc.GetElement(markerId) is DetailCurve)
                                {
                                    record.HelperIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(
                                        markerId));
                                }
                            }
                        }
                        // Duplicates are removed before saving, e.g. DimensionIds [700, 701, 701]
                        // becomes [700, 701] when the wall-chain and overall ids match.
                        record.HelperIds = record.HelperIds.Distinct().ToList();
                        record.DimensionIds = record.DimensionIds.Distinct().ToList();

                        // One chain is saved for each side that passes the filters.
                        RevitAIPlugin.Shared.FullStackV5Preflight.SaveChain(doc, record);

                        // The safety summary marks the record as Current and is logged after the
                        // saved chain.
                        string safetyLog = RevitAIPlugin.Shared.FullStackV5Preflight.BuildSafetyLog(
                            record,
                            RevitAIPlugin.Shared.FullStackV5Preflight.ChainStatus.Current);
                        if (diagnosticLog != null)
                        {
                            diagnosticLog.AppendLine();
                            diagnosticLog.AppendLine(safetyLog);
                        }
                    }

                    // Registration reports failure through the out string, and an empty string
                    // means success. A failure is logged but does not roll back the transaction.
                    string galroLiaRegisterFail;
                    RevitAIPlugin.Shared.GalroLiaOutputRegistry.TryRegister(
                        doc,
                        plan,
                        "DocumentedFloorPlan",
                        "FullStackV5Auto",
                        out galroLiaRegisterFail);
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine(
                            "galroLiaDocumentedFloorPlanRegistered=" +
                            (string.IsNullOrEmpty(galroLiaRegisterFail) ? "yes" : "no"));
                        if (!string.IsNullOrEmpty(galroLiaRegisterFail))
                        {
                            diagnosticLog.AppendLine("galroLiaOwnershipFail=" + galroLiaRegisterFail);
                        }
                    }

                    // The commit makes the prior-chain deletions and the new records permanent
                    // together.
                    transaction.Commit();
                }
                catch (Exception exception)
                {
                    // Rolling back also restores the prior chains deleted above, so a failed save
                    // leaves the earlier output in place.
                    transaction.RollBack();
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("FULLSTACK SAFETY");
                        diagnosticLog.AppendLine("Fingerprint stored: No");
                        diagnosticLog.AppendLine("Safety state: save-failed");
                        diagnosticLog.AppendLine("error=" + exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Saves one facade ownership record per successful side, tagged with the runtime group
        /// label. Unlike the full-stack variant, it deletes nothing and only reports the size of
        /// the prior snapshot.
        /// </summary>
        private static void PersistFacadeDimeFingerprints(
            Document doc,
            ViewPlan plan,
            List<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            List<RevitAIPlugin.Shared.FacadeDimePreflight.ChainRecord> priorFacadeDimeChainsSnapshot,
            StringBuilder diagnosticLog)
        {
            // Invalid input returns before any transaction opens.
            if (doc == null || plan == null || results == null)
            {
                return;
            }

            // All records are saved in one transaction, so an exception discards every record from
            // this call.
            using (Transaction transaction = new Transaction(doc, "GALROLIA Facade Dime — Store Ownership"))
            {
                transaction.Start();
                try
                {
                    for (int i = 0; i < results.Count; i++)
                    {
                        FullStackDimensionCommandV5.SideDimensionResultV5 side = results[i];
                        // Failed sides get no record, while successful sides continue even without
                        // an opening dimension.
                        if (side == null || !side.Success)
                        {
                            continue;
                        }

                        RevitAIPlugin.Shared.FacadeDimePreflight.ChainRecord record =
                            new RevitAIPlugin.Shared.FacadeDimePreflight.ChainRecord
                            {
                                ChainId = Guid.NewGuid().ToString("N"),
                                PlanViewId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(plan.Id),
                                PlanName = plan.Name ?? "",
                                SideName = side.SideName ?? "",
                                GroupLabel = RevitAIPlugin.Shared.FacadeDimeRuntimeContext.GroupLabel ?? "",
                                DocumentTitle = doc.Title ?? ""
                            };

                        // Openings are collected only when the opening dimension id is valid.
                        // Otherwise the record keeps its default opening list.
                        if (side.OpeningDimensionId != null &&
                            side.OpeningDimensionId != ElementId.InvalidElementId)
                        {
                            record.DimensionIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(
                                side.OpeningDimensionId));

                            record.Openings = RevitAIPlugin.Shared.FullStackV5Preflight.
                                CollectOpeningsFromDimension(doc, side.OpeningDimensionId);
                        }

                        // The same case-insensitive, first-hit V2 side lookup is used.
                        FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side = null;
                        if (v2Run != null && v2Run.Sides != null)
                        {
                            v2Side = v2Run.Sides.FirstOrDefault(
                                (item) => item != null &&
                                    item.SideName != null &&
                                    item.SideName.Equals(side.SideName, StringComparison.OrdinalIgnoreCase));
                        }

                        if (v2Side != null)
                        {
                            if (v2Side.WallChainDimensionId != null &&
                                v2Side.WallChainDimensionId != ElementId.InvalidElementId)
                            {
                                record.DimensionIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(
                                    v2Side.WallChainDimensionId));
                            }
                            if (v2Side.OverallDimensionId != null &&
                                v2Side.OverallDimensionId != ElementId.InvalidElementId)
                            {
                                record.DimensionIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(
                                    v2Side.OverallDimensionId));
                            }
                        }

                        // Marker ids are recorded without checking their element type, unlike the
                        // full-stack record, which keeps only detail curves.
                        if (side.MarkerIds != null)
                        {
                            for (int m = 0; m < side.MarkerIds.Count; m++)
                            {
                                ElementId markerId = side.MarkerIds[m];
                                if (markerId == null ||
                                    markerId == ElementId.InvalidElementId)
                                {
                                    continue;
                                }
                                record.HelperIds.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(
                                    markerId));
                            }
                        }

                        // A record with neither dimensions nor helpers is not saved.
                        if (record.DimensionIds.Count == 0 && record.HelperIds.Count == 0)
                        {
                            continue;
                        }

                        RevitAIPlugin.Shared.FacadeDimePreflight.SaveChain(doc, record);
                    }

                    // The log lines are written only after a successful commit.
                    transaction.Commit();
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine(
                            "FacadeDimeOwnershipStored=yes");
                        // The prior snapshot is counted here and not deleted, and a null snapshot
                        // is reported as 0.
                        diagnosticLog.AppendLine(
                            "FacadeDimePriorCleanupDeferredToCommand=yes");
                        diagnosticLog.AppendLine(
                            "priorFacadeDimeChainsSnapshotCount=" + (priorFacadeDimeChainsSnapshot != null ? priorFacadeDimeChainsSnapshot.Count : 0).ToString());
                    }
                }
                catch (Exception exception)
                {
                    // The rollback is wrapped so an exception from the rollback itself cannot hide
                    // the original error.
                    try { transaction.RollBack(); } catch { }
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("FacadeDimeOwnershipFail=" + exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Combines the side and V2 results into one group result: flags for which chains were
        /// created, every created dimension and marker id, and opening id strings drawn from the
        /// last context audit.
        /// </summary>
        private static FacadeDimeGroupResult BuildFacadeDimeGroupResult(
            List<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            bool success,
            string failureReason)
        {
            // A null failure reason becomes an empty string.
            FacadeDimeGroupResult grp = new FacadeDimeGroupResult
            {
                Success = success,
                FailureReason = failureReason ?? ""
            };

            // These local lists feed the comma-joined strings assigned below.
            List<long> openingWallIds = new List<long>();
            List<long> curtainWallIds = new List<long>();
            List<long> recessedOpeningIds = new List<long>();

            if (results != null)
            {
                for (int i = 0; i < results.Count; i++)
                {
                    FullStackDimensionCommandV5.SideDimensionResultV5 side = results[i];
                    if (side == null)
                    {
                        continue;
                    }
                    // A single side that created an opening dimension is enough to set the group
                    // flag.
                    if (side.OpeningDimensionCreated)
                    {
                        grp.OpeningChainCreated = true;
                    }
                    // CreatedDimensionIds holds dimension and marker ids together. The list
                    // overload removes repeats, so an id shared by a side and its V2 result is
                    // listed once.
                    AddValidId(grp.CreatedDimensionIds, side.OpeningDimensionId);
                    AddValidId(grp.CreatedDimensionIds, side.WallChainDimensionId);
                    AddValidId(grp.CreatedDimensionIds, side.OverallDimensionId);
                    if (side.MarkerIds != null)
                    {
                        for (int m = 0; m < side.MarkerIds.Count; m++)
                        {
                            AddValidId(grp.CreatedDimensionIds, side.MarkerIds[m]);
                        }
                    }
                }
            }

            if (v2Run != null && v2Run.Sides != null)
            {
                for (int i = 0; i < v2Run.Sides.Count; i++)
                {
                    FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side = v2Run.Sides[i];
                    if (v2Side == null)
                    {
                        continue;
                    }
                    // The wall and overall flags are set when any V2 side created that chain.
                    if (v2Side.WallChainCreated)
                    {
                        grp.WallChainCreated = true;
                    }
                    if (v2Side.OverallCreated)
                    {
                        grp.OverallChainCreated = true;
                    }
                    AddValidId(grp.CreatedDimensionIds, v2Side.WallChainDimensionId);
                    AddValidId(grp.CreatedDimensionIds, v2Side.OverallDimensionId);
                }
            }

            // LastContextAudit is read from shared static state. Its host ids and accepted opening
            // ids become the opening-wall and recessed-opening strings.
            if (LastContextAudit != null)
            {
                grp.OpeningWallIds = LastContextAudit.AcceptedOpeningHostIds ?? "";
                grp.CurtainWallIds = "";
                grp.RecessedOpeningIds = LastContextAudit.AcceptedOpeningIds ?? "";
            }

            // string.Join over an empty list gives "". That replaces the audit value, and the
            // check below then restores the audit's host ids.
            grp.OpeningWallIds = string.Join(",",
                openingWallIds.Select(id => id.ToString()).ToArray());
            if (string.IsNullOrEmpty(grp.OpeningWallIds) &&
                LastContextAudit != null)
            {
                grp.OpeningWallIds = LastContextAudit.AcceptedOpeningHostIds ?? "";
            }

            // CurtainWallIds is taken only from the local list and has no audit fallback.
            grp.CurtainWallIds = string.Join(",",
                curtainWallIds.Select(id => id.ToString()).ToArray());

            // The recessed-opening string uses the same pattern: the joined local list first, then
            // the audit's accepted opening ids when that join is empty.
            grp.RecessedOpeningIds = string.Join(",",
                recessedOpeningIds.Select(id => id.ToString()).ToArray());
            if (string.IsNullOrEmpty(grp.RecessedOpeningIds) &&
                LastContextAudit != null)
            {
                grp.RecessedOpeningIds = LastContextAudit.AcceptedOpeningIds ?? "";
            }

            return grp;
        }

        /// <summary>
        /// Adds the id's long value to the set, ignoring a null set, a null id and the invalid id.
        /// </summary>
        private static void AddValidId(HashSet<long> set, ElementId id)
        {
            if (set == null || id == null || id == ElementId.InvalidElementId)
            {
                return;
            }
            set.Add(RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(id));
        }

        /// <summary>
        /// List version of the same filter. It removes repeats with a linear Contains and keeps the
        /// order in which ids were first seen.
        /// </summary>
        private static void AddValidId(List<long> list, ElementId id)
        {
            if (list == null || id == null || id == ElementId.InvalidElementId)
            {
                return;
            }
            long val = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(id);
            if (!list.Contains(val))
            {
                list.Add(val);
            }
        }
    }
}
