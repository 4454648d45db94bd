/*
 * Scans the walls visible in a plan view to count doors, windows and curtain walls, and writes the
 * accepted opening and host IDs to an audit object. After dimensions are generated, the other
 * methods work per facade side: they gather helper detail-curve markers from each side's marker
 * list and from the detail curves its dimensions reference, then apply projection overrides to
 * them in one transaction. Two persist methods store chain records that tie a plan side to its
 * dimension and helper IDs. The full-stack one first deletes prior chains other than the elements
 * just produced; the facade one only saves. Side results are paired with the wall/overall engine's
 * sides by case-insensitive side name.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
        /// Fills the discovery fields of the audit from walls collected in the plan view's scope,
        /// so only walls present in that view are examined. Every audit field is assigned at the
        /// end, so an exception anywhere leaves the audit exactly as it was passed in.
        /// </summary>
        private static void PopulateOpeningDiscoveryAudit(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.ViewPlan plan,
            FullStackOneClickContextAudit audit)
        {
            if (doc == null || plan == null || audit == null)
                return;

            try
            {
                // These two lists stay index-aligned: entry k of the host list is the wall that
                // hosts entry k of the opening list.
                var acceptedOpeningIds = new List<long>();
                var acceptedOpeningHostIds = new List<long>();
                int discoveredDoors = 0;
                int discoveredWindows = 0;
                int discoveredCurtainWalls = 0;

                // Passing the view id limits the collector to elements in that view rather than
                // the whole document.
                var hostWalls = new Autodesk.Revit.DB.FilteredElementCollector(doc, plan.Id)
                    .OfClass(typeof(Autodesk.Revit.DB.Wall))
                    .Cast<Autodesk.Revit.DB.Wall>();

                foreach (var wall in hostWalls)
                {
                    if (wall == null)
                        continue;

                    bool isCurtainWall = false;
                    // A wall whose type cannot be read is treated as an ordinary wall and goes on
                    // to the insert search.
                    try { isCurtainWall = wall.WallType != null && wall.WallType.Kind == Autodesk.Revit.DB.WallKind.Curtain; } catch { isCurtainWall = false; }

                    // A curtain wall counts as its own opening, so its ID goes into both lists;
                    // curtain wall 500 adds 500 as the opening and 500 as the host.
                    if (isCurtainWall)
                    {
                        discoveredCurtainWalls++;
                        acceptedOpeningIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id));
                        acceptedOpeningHostIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id));
                        continue;
                    }

                    System.Collections.Generic.IList<Autodesk.Revit.DB.ElementId> embeddedInserts = null;
                    // The four flags request rectangular openings, shadows, embedded walls and
                    // shared embedded inserts. Only door and window family instances pass the
                    // filter below.
                    try { embeddedInserts = wall.FindInserts(true, true, true, true); } catch { embeddedInserts = null; }
                    // A failed insert search skips just this wall; the other walls are still
                    // scanned.
                    if (embeddedInserts == null)
                        continue;

                    for (int i = 0; i < embeddedInserts.Count; i++)
                    {
                        var fi = doc.GetElement(embeddedInserts[i]) as Autodesk.Revit.DB.FamilyInstance;
                        if (fi == null || fi.Category == null)
                            continue;

                        long categoryValue = GalroLiaElementIdCompat.GetValue(fi.Category.Id);
                        // Category IDs are compared as long values against the built-in door and
                        // window enum values. Inserts in any other category are neither counted
                        // nor recorded.
                        if (categoryValue == (long)Autodesk.Revit.DB.BuiltInCategory.OST_Doors)
                            discoveredDoors++;
                        else if (categoryValue == (long)Autodesk.Revit.DB.BuiltInCategory.OST_Windows)
                            discoveredWindows++;
                        else
                            continue;

                        acceptedOpeningIds.Add(GalroLiaElementIdCompat.GetValue(fi.Id));
                        acceptedOpeningHostIds.Add(GalroLiaElementIdCompat.GetValue(wall.Id));
                    }
                }

                audit.DiscoveredDoorCount = discoveredDoors;
                audit.DiscoveredWindowCount = discoveredWindows;
                audit.DiscoveredCurtainWallCount = discoveredCurtainWalls;
                // IDs are joined with commas and no spaces, for example "101,102,500"; an empty
                // list yields an empty string.
                audit.AcceptedOpeningIds = string.Join(",", acceptedOpeningIds);
                audit.AcceptedOpeningHostIds = string.Join(",", acceptedOpeningHostIds);
                // This discovery rejects nothing across levels, so the rejection count and ID list
                // are reset to zero and empty.
                audit.CrossLevelOpeningRejectedCount = 0;
                audit.CrossLevelOpeningRejectedIds = string.Empty;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies black projection overrides to each side's helper markers, all inside one
        /// transaction. If any side throws, the transaction is rolled back, so no side keeps its
        /// overrides. When nothing fails the log gets no summary here, because only the failure
        /// branch writes to it.
        /// </summary>
        private static void ApplyFullStackHelperMarkerWhiteOverridesFinalAuto(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.ViewPlan plan,
            IList<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            StringBuilder diagnosticLog)
        {
            if (doc == null || plan == null || results == null)
                return;

            using (Autodesk.Revit.DB.Transaction whiteOverrideTx = new Autodesk.Revit.DB.Transaction(doc, "Full Stack V5 Auto — Helper Marker Black Override"))
            {
                whiteOverrideTx.Start();
                try
                {
                    for (int i = 0; i < results.Count; i++)
                    {
                        var side = results[i];
                        // Sides without a name are skipped because the name is the only key used
                        // to find the matching wall/overall engine side.
                        if (side == null || string.IsNullOrEmpty(side.SideName))
                            continue;

                        FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side = null;
                        if (v2Run != null && v2Run.Sides != null)
                        {
                            // The first engine side whose name matches case-insensitively is used;
                            // "North" matches "north". With no match, v2Side stays null and the
                            // side's own dimension IDs are used.
                            v2Side = v2Run.Sides.FirstOrDefault(s => s != null && string.Equals(s.SideName, side.SideName, StringComparison.OrdinalIgnoreCase));
                        }

                        var helpers = CollectKnownFullStackHelperMarkerCandidatesAuto(doc, plan, side, v2Side);
                        FullStackHelperMarkerGraphics.ApplyBlackProjectionOverridesToKnownHelpers(doc, plan, side.SideName, helpers, diagnosticLog);
                    }

                    whiteOverrideTx.Commit();
                }
                catch (Exception ex)
                {
                    // The status check keeps rollback from running on a transaction that never
                    // started or is already closed.
                    if (whiteOverrideTx.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started)
                        whiteOverrideTx.RollBack();

                    if (diagnosticLog != null)
                    {
                        // The fixed zero counts record that a failed override pass made no
                        // geometry, deletion or dimension changes.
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
        /// Builds a de-duplicated list of helper elements for one side, each tagged with a purpose
        /// label. Explicit marker IDs are added first, then detail curves referenced by the
        /// opening, wall chain and overall dimensions. The first label an ID receives is kept,
        /// except that the facade start and end markers are always relabelled at the end.
        /// </summary>
        private static List<FullStackHelperMarkerGraphics.HelperMarkerCandidate> CollectKnownFullStackHelperMarkerCandidatesAuto(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.ViewPlan plan,
            FullStackDimensionCommandV5.SideDimensionResultV5 side,
            FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side)
        {
            List<FullStackHelperMarkerGraphics.HelperMarkerCandidate> result = new List<FullStackHelperMarkerGraphics.HelperMarkerCandidate>();
            if (doc == null || side == null)
                return result;

            HashSet<long> addedIds = new HashSet<long>();
            Dictionary<long, string> purposeById = new Dictionary<long, string>();

            // The lambda ignores null and invalid IDs and records a purpose only when the ID is
            // new. An ID that is both in MarkerIds and referenced by the wall chain keeps
            // "Opening".
            Action<ElementId, string> addId = (id, purpose) =>
            {
                if (id == null || id == ElementId.InvalidElementId)
                    return;

                long value = GalroLiaElementIdCompat.GetValue(id);
                if (!addedIds.Add(value))
                    return;

                purposeById[value] = purpose ?? "Helper";
            };

            if (side.MarkerIds != null)
            {
                for (int i = 0; i < side.MarkerIds.Count; i++)
                    addId(side.MarkerIds[i], "Opening");
            }

            addId(side.OpeningFacadeStartMarkerId, "OpeningStart");
            addId(side.OpeningFacadeEndMarkerId, "OpeningEnd");

            // The wall/overall engine's IDs replace the side's own only when they are valid. A
            // null or invalid engine ID leaves the side's value in place.
            ElementId wallChainId = side.WallChainDimensionId;
            ElementId overallId = side.OverallDimensionId;
            if (v2Side != null)
            {
                if (v2Side.WallChainDimensionId != null && v2Side.WallChainDimensionId != ElementId.InvalidElementId)
                    wallChainId = v2Side.WallChainDimensionId;
                if (v2Side.OverallDimensionId != null && v2Side.OverallDimensionId != ElementId.InvalidElementId)
                    overallId = v2Side.OverallDimensionId;
            }

            HashSet<long> openingRefs = new HashSet<long>();
            HashSet<long> wallRefs = new HashSet<long>();
            HashSet<long> overallRefs = new HashSet<long>();
            // Each dimension fills its own set, so the purpose labels below follow the order
            // opening, wall, overall. A curve referenced by both the wall chain and the overall
            // dimension stays "Wall".
            CollectPlanDetailCurveRefIdsFromDimensionAuto(doc, plan, side.OpeningDimensionId, openingRefs);
            CollectPlanDetailCurveRefIdsFromDimensionAuto(doc, plan, wallChainId, wallRefs);
            CollectPlanDetailCurveRefIdsFromDimensionAuto(doc, plan, overallId, overallRefs);
            foreach (long id in openingRefs) addId(GalroLiaElementIdCompat.Create(id), "Opening");
            foreach (long id in wallRefs) addId(GalroLiaElementIdCompat.Create(id), "Wall");
            foreach (long id in overallRefs) addId(GalroLiaElementIdCompat.Create(id), "Overall");

            // If the start marker also appears in MarkerIds it was first labelled "Opening". This
            // step forces it back to "OpeningStart", but only when it was actually added.
            if (side.OpeningFacadeStartMarkerId != null && side.OpeningFacadeStartMarkerId != ElementId.InvalidElementId && addedIds.Contains(GalroLiaElementIdCompat.GetValue(side.OpeningFacadeStartMarkerId)))
                purposeById[GalroLiaElementIdCompat.GetValue(side.OpeningFacadeStartMarkerId)] = "OpeningStart";

            if (side.OpeningFacadeEndMarkerId != null && side.OpeningFacadeEndMarkerId != ElementId.InvalidElementId && addedIds.Contains(GalroLiaElementIdCompat.GetValue(side.OpeningFacadeEndMarkerId)))
                purposeById[GalroLiaElementIdCompat.GetValue(side.OpeningFacadeEndMarkerId)] = "OpeningEnd";

            // The output order follows the hash set's enumeration. An empty or missing purpose
            // falls back to "Helper".
            foreach (long id in addedIds)
            {
                string purpose;
                if (!purposeById.TryGetValue(id, out purpose) || string.IsNullOrEmpty(purpose))
                    purpose = "Helper";
                result.Add(new FullStackHelperMarkerGraphics.HelperMarkerCandidate { ElementId = GalroLiaElementIdCompat.Create(id), Purpose = purpose });
            }

            return result;
        }

        /// <summary>
        /// Adds to the set the IDs of detail curves referenced by one dimension. A curve owned by a
        /// different view is skipped. When the plan is null or the curve's owner view is invalid,
        /// the curve is accepted without the view check.
        /// </summary>
        private static void CollectPlanDetailCurveRefIdsFromDimensionAuto(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.ViewPlan plan,
            ElementId dimensionId,
            HashSet<long> into)
        {
            if (doc == null || into == null || dimensionId == null || dimensionId == ElementId.InvalidElementId)
                return;

            Autodesk.Revit.DB.Dimension dim = doc.GetElement(dimensionId) as Autodesk.Revit.DB.Dimension;
            if (dim == null || dim.References == null)
                return;

            // An exception stops the scan, but IDs already added to the set are kept and the
            // caller carries on.
            try
            {
                foreach (Reference r in dim.References)
                {
                    if (r == null || r.ElementId == null)
                        continue;

                    Autodesk.Revit.DB.DetailCurve dc = doc.GetElement(r.ElementId) as Autodesk.Revit.DB.DetailCurve;
                    if (dc == null)
                        continue;

                    if (plan != null && dc.OwnerViewId != null && dc.OwnerViewId != ElementId.InvalidElementId)
                    {
                        if (dc.OwnerViewId != plan.Id)
                            continue;
                    }

                    into.Add(GalroLiaElementIdCompat.GetValue(r.ElementId));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes earlier chains recorded in the snapshot, apart from the elements this run
        /// produced, then saves one chain record per successful side and registers the plan as a
        /// documented output. Deletion, saving and registration share one transaction, so an
        /// exception undoes the deletions together with the saves.
        /// </summary>
        private static void PersistFullStackV5AutoFingerprints(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.ViewPlan plan,
            List<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            List<FullStackV5Preflight.ChainRecord> priorChainsSnapshot,
            StringBuilder diagnosticLog)
        {
            if (doc == null || plan == null || results == null)
                return;

            // Despite the name, the set also holds marker IDs. Anything in it is excluded from
            // deletion, so elements reused or re-created in this run survive even if they were
            // listed in the prior snapshot.
            HashSet<long> ownedDimIds = new HashSet<long>();
            for (int i = 0; i < results.Count; i++)
            {
                FullStackDimensionCommandV5.SideDimensionResultV5 r = results[i];
                if (r == null)
                    continue;
                AddValidId(ownedDimIds, r.OpeningDimensionId);
                AddValidId(ownedDimIds, r.WallChainDimensionId);
                AddValidId(ownedDimIds, r.OverallDimensionId);
                if (r.MarkerIds != null)
                {
                    for (int k = 0; k < r.MarkerIds.Count; k++)
                        AddValidId(ownedDimIds, r.MarkerIds[k]);
                }
            }
            if (v2Run != null && v2Run.Sides != null)
            {
                for (int i = 0; i < v2Run.Sides.Count; i++)
                {
                    var s = v2Run.Sides[i];
                    if (s == null)
                        continue;
                    AddValidId(ownedDimIds, s.WallChainDimensionId);
                    AddValidId(ownedDimIds, s.OverallDimensionId);
                }
            }

            using (Autodesk.Revit.DB.Transaction lifecycleTx = new Autodesk.Revit.DB.Transaction(doc, "FullStack V5 Auto — Lifecycle Fingerprint"))
            {
                lifecycleTx.Start();
                try
                {
                    // The count of deleted elements is written to the log only.
                    int postDeleted = FullStackV5Preflight.DeletePriorChainsExcluding(doc, priorChainsSnapshot, ownedDimIds, diagnosticLog);
                    if (diagnosticLog != null)
                        diagnosticLog.AppendLine("priorPluginOwnedChainElementsDeletedPostGeneration=" + postDeleted);

                for (int i = 0; i < results.Count; i++)
                {
                    var r = results[i];
                    // Only successful sides with a valid opening dimension get a record; a side
                    // with only wall or overall dimensions gets none here.
                    if (r == null || !r.Success || r.OpeningDimensionId == null || r.OpeningDimensionId == ElementId.InvalidElementId)
                        continue;

                    // "N" formats the GUID as 32 hex digits without hyphens. The opening list is
                    // read back from the opening dimension itself.
                    var rec = new FullStackV5Preflight.ChainRecord
                    {
                        ChainId = Guid.NewGuid().ToString("N"),
                        PlanViewId = GalroLiaElementIdCompat.GetValue(plan.Id),
                        PlanName = plan.Name ?? string.Empty,
                        SideName = r.SideName ?? string.Empty,
                        DocumentTitle = doc.Title ?? string.Empty,
                        Openings = FullStackV5Preflight.CollectOpeningsFromDimension(doc, r.OpeningDimensionId)
                    };

                    // The record holds the opening dimension plus the engine's wall chain and
                    // overall IDs. The side's own WallChainDimensionId and OverallDimensionId are
                    // not added here.
                    rec.DimensionIds.Add(GalroLiaElementIdCompat.GetValue(r.OpeningDimensionId));
                    FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side = null;
                    if (v2Run != null && v2Run.Sides != null)
                    {
                        v2Side = v2Run.Sides.FirstOrDefault(s => s != null && string.Equals(s.SideName, r.SideName, StringComparison.OrdinalIgnoreCase));
                    }
                    if (v2Side != null)
                    {
                        if (v2Side.WallChainDimensionId != null && v2Side.WallChainDimensionId != ElementId.InvalidElementId)
                            rec.DimensionIds.Add(GalroLiaElementIdCompat.GetValue(v2Side.WallChainDimensionId));
                        if (v2Side.OverallDimensionId != null && v2Side.OverallDimensionId != ElementId.InvalidElementId)
                            rec.DimensionIds.Add(GalroLiaElementIdCompat.GetValue(v2Side.OverallDimensionId));
                    }

                    if (r.MarkerIds != null)
                    {
                        for (int m = 0; m < r.MarkerIds.Count; m++)
                        {
                            ElementId mid = r.MarkerIds[m];
                            if (mid == null || mid == ElementId.InvalidElementId)
                                continue;
                            // Only markers that still resolve to detail curves are stored as
                            // helpers; deleted or non-curve markers are dropped.
                            Autodesk.Revit.DB.DetailCurve dc = doc.GetElement(mid) as Autodesk.Revit.DB.DetailCurve;
                            if (dc != null)
                                rec.HelperIds.Add(GalroLiaElementIdCompat.GetValue(mid));
                        }
                    }

                    // Distinct removes repeats, for example when the engine's wall chain and
                    // overall IDs are the same element.
                    rec.HelperIds = rec.HelperIds.Distinct().ToList();
                    rec.DimensionIds = rec.DimensionIds.Distinct().ToList();

                    FullStackV5Preflight.SaveChain(doc, rec);
                    string fingerSummary = FullStackV5Preflight.BuildSafetyLog(rec, FullStackV5Preflight.ChainStatus.Current);
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine();
                        diagnosticLog.AppendLine(fingerSummary);
                    }
                }

                string draftRegistrationError;
                // The registration outcome is read only from the error string. A null or empty
                // error logs "yes", anything else logs "no" plus the message, and the transaction
                // still commits.
                GalroLiaOutputRegistry.TryRegister(doc, plan, "DocumentedFloorPlan", "FullStackV5Auto", out draftRegistrationError);
                if (diagnosticLog != null)
                {
                    diagnosticLog.AppendLine("galroLiaDocumentedFloorPlanRegistered=" + (string.IsNullOrEmpty(draftRegistrationError) ? "yes" : "no"));
                    if (!string.IsNullOrEmpty(draftRegistrationError))
                        diagnosticLog.AppendLine("galroLiaOwnershipFail=" + draftRegistrationError);
                }

                lifecycleTx.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back here also undoes the prior-chain deletions made earlier in this
                    // transaction.
                    lifecycleTx.RollBack();
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("FULLSTACK SAFETY");
                        diagnosticLog.AppendLine("Fingerprint stored: No");
                        diagnosticLog.AppendLine("Safety state: save-failed");
                        diagnosticLog.AppendLine("error=" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Saves one ownership record per successful side to the facade store inside its own
        /// transaction. Unlike the full-stack persist, it deletes nothing; the snapshot is only
        /// counted in the log.
        /// </summary>
        private static void PersistFacadeDimeFingerprints(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.ViewPlan plan,
            List<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            List<FacadeDimePreflight.ChainRecord> priorFacadeDimeChainsSnapshot,
            StringBuilder diagnosticLog)
        {
            if (doc == null || plan == null || results == null)
                return;

            using (Autodesk.Revit.DB.Transaction sideFpTx = new Autodesk.Revit.DB.Transaction(doc, "GALROLIA Facade Dime — Store Ownership"))
            {
                sideFpTx.Start();
                try
                {
                    for (int i = 0; i < results.Count; i++)
                    {
                        var r = results[i];
                        if (r == null || !r.Success)
                            continue;

                        // A side without an opening dimension still gets a record, as long as it
                        // has engine dimensions or markers.
                        bool hasOwned = (r.OpeningDimensionId != null && r.OpeningDimensionId != ElementId.InvalidElementId);

                        var rec = new FacadeDimePreflight.ChainRecord
                        {
                            ChainId = Guid.NewGuid().ToString("N"),
                            PlanViewId = GalroLiaElementIdCompat.GetValue(plan.Id),
                            PlanName = plan.Name ?? string.Empty,
                            SideName = r.SideName ?? string.Empty,
                            GroupLabel = FacadeDimeRuntimeContext.GroupLabel ?? string.Empty,
                            DocumentTitle = doc.Title ?? string.Empty
                        };

                        if (hasOwned)
                        {
                            rec.DimensionIds.Add(GalroLiaElementIdCompat.GetValue(r.OpeningDimensionId));
                            rec.Openings = FullStackV5Preflight.CollectOpeningsFromDimension(doc, r.OpeningDimensionId);
                        }

                        FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult v2Side = null;
                        if (v2Run != null && v2Run.Sides != null)
                        {
                            v2Side = v2Run.Sides.FirstOrDefault(s => s != null && string.Equals(s.SideName, r.SideName, StringComparison.OrdinalIgnoreCase));
                        }
                        if (v2Side != null)
                        {
                            if (v2Side.WallChainDimensionId != null && v2Side.WallChainDimensionId != ElementId.InvalidElementId)
                                rec.DimensionIds.Add(GalroLiaElementIdCompat.GetValue(v2Side.WallChainDimensionId));
                            if (v2Side.OverallDimensionId != null && v2Side.OverallDimensionId != ElementId.InvalidElementId)
                                rec.DimensionIds.Add(GalroLiaElementIdCompat.GetValue(v2Side.OverallDimensionId));
                        }

                        if (r.MarkerIds != null)
                        {
                            for (int m = 0; m < r.MarkerIds.Count; m++)
                            {
                                ElementId mid = r.MarkerIds[m];
                                // Markers are stored without checking their element type, unlike
                                // the full-stack record, which keeps only detail curves.
                                if (mid != null && mid != ElementId.InvalidElementId)
                                    rec.HelperIds.Add(GalroLiaElementIdCompat.GetValue(mid));
                            }
                        }

                        // A record with neither dimensions nor helpers is discarded instead of
                        // being saved empty.
                        if (rec.DimensionIds.Count > 0 || rec.HelperIds.Count > 0)
                        {
                            FacadeDimePreflight.SaveChain(doc, rec);
                        }
                    }

                    sideFpTx.Commit();
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("FacadeDimeOwnershipStored=yes");
                        diagnosticLog.AppendLine("FacadeDimePriorCleanupDeferredToCommand=yes");
                        diagnosticLog.AppendLine("priorFacadeDimeChainsSnapshotCount=" + (priorFacadeDimeChainsSnapshot != null ? priorFacadeDimeChainsSnapshot.Count : 0));
                    }
                }
                catch (Exception ex)
                {
                    // The rollback is wrapped so that a second failure cannot escape the catch.
                    // The log then gets only the first error message.
                    try { sideFpTx.RollBack(); } catch { }
                    if (diagnosticLog != null)
                    {
                        diagnosticLog.AppendLine("FacadeDimeOwnershipFail=" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Summarises a run for the facade group. The chain-created flags are true if any one side
        /// created that chain. Created IDs cover both sides' dimensions and markers and the
        /// engine's wall chain and overall dimensions, each ID listed once. Wall and opening ID
        /// strings come from the shared context audit.
        /// </summary>
        private static FacadeDimeGroupResult BuildFacadeDimeGroupResult(
            List<FullStackDimensionCommandV5.SideDimensionResultV5> results,
            FullStackDimensionV2WallOverallEngine.V2WallOverallRunResult v2Run,
            bool success,
            string failureReason)
        {
            FacadeDimeGroupResult r = new FacadeDimeGroupResult { Success = success, FailureReason = failureReason ?? string.Empty };
            List<long> ow = new List<long>();
            List<long> cw = new List<long>();
            List<long> ro = new List<long>();

            if (results != null)
            {
                for (int i = 0; i < results.Count; i++)
                {
                    FullStackDimensionCommandV5.SideDimensionResultV5 sr = results[i];
                    if (sr == null)
                        continue;
                    if (sr.OpeningDimensionCreated)
                        r.OpeningChainCreated = true;
                    // The list overload of AddValidId skips repeats, so an ID reported both by a
                    // side and by the engine appears once.
                    AddValidId(r.CreatedDimensionIds, sr.OpeningDimensionId);
                    AddValidId(r.CreatedDimensionIds, sr.WallChainDimensionId);
                    AddValidId(r.CreatedDimensionIds, sr.OverallDimensionId);
                    if (sr.MarkerIds != null)
                    {
                        for (int m = 0; m < sr.MarkerIds.Count; m++)
                            AddValidId(r.CreatedDimensionIds, sr.MarkerIds[m]);
                    }
                }
            }

            if (v2Run != null && v2Run.Sides != null)
            {
                for (int i = 0; i < v2Run.Sides.Count; i++)
                {
                    FullStackDimensionV2WallOverallEngine.V2SideWallOverallResult vs = v2Run.Sides[i];
                    if (vs == null)
                        continue;
                    if (vs.WallChainCreated)
                        r.WallChainCreated = true;
                    if (vs.OverallCreated)
                        r.OverallChainCreated = true;
                    AddValidId(r.CreatedDimensionIds, vs.WallChainDimensionId);
                    AddValidId(r.CreatedDimensionIds, vs.OverallDimensionId);
                }
            }

            if (LastContextAudit != null)
            {
                // The joins below overwrite these three assignments. The audit strings return only
                // as fallbacks when a join comes out empty.
                r.OpeningWallIds = LastContextAudit.AcceptedOpeningHostIds ?? string.Empty;
                r.CurtainWallIds = string.Empty;
                r.RecessedOpeningIds = LastContextAudit.AcceptedOpeningIds ?? string.Empty;
            }

            r.OpeningWallIds = string.Join(",", ow.Select(x => x.ToString()).ToArray());
            // An empty join becomes "", which triggers the fallback to the audit's host IDs when
            // an audit exists. With no audit, the value stays empty.
            if (string.IsNullOrEmpty(r.OpeningWallIds) && LastContextAudit != null)
                r.OpeningWallIds = LastContextAudit.AcceptedOpeningHostIds ?? string.Empty;
            // No fallback follows this join, so the curtain wall string is whatever the cw list
            // joins to.
            r.CurtainWallIds = string.Join(",", cw.Select(x => x.ToString()).ToArray());
            r.RecessedOpeningIds = string.Join(",", ro.Select(x => x.ToString()).ToArray());
            if (string.IsNullOrEmpty(r.RecessedOpeningIds) && LastContextAudit != null)
                r.RecessedOpeningIds = LastContextAudit.AcceptedOpeningIds ?? string.Empty;
            return r;
        }

        /// <summary>
        /// Adds the long value of a valid ID to a set. Null sets and null or invalid IDs are
        /// ignored.
        /// </summary>
        private static void AddValidId(HashSet<long> set, ElementId id)
        {
            if (set == null || id == null || id == ElementId.InvalidElementId)
                return;
            set.Add(GalroLiaElementIdCompat.GetValue(id));
        }

        /// <summary>
        /// List version: it keeps insertion order and adds an ID only if it is not already present.
        /// This is a linear scan, so the cost grows with the list's length.
        /// </summary>
        private static void AddValidId(List<long> list, ElementId id)
        {
            if (list == null || id == null || id == ElementId.InvalidElementId)
                return;
            long value = GalroLiaElementIdCompat.GetValue(id);
            if (!list.Contains(value))
                list.Add(value);
        }
    }
}
