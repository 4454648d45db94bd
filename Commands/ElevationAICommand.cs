/*
 * Builds exterior elevation views for the building's physical sides, starting from an active floor
 * or engineering plan. Execute checks the license, then ExecuteLicensed derives a building
 * envelope and two plan axes from model geometry and builds side specs mapped onto compass
 * directions. Inside one transaction group it cleans up earlier plugin elevations, reuses or
 * creates a view per side, repairs weak results, orients markers, regenerates, crops, styles,
 * renames to N/S/E/W, runs a presentation cleanup and hides the generated markers on the source
 * plan. Output registration and plan-wide marker hiding follow in separate transactions. One
 * ElevationReport carries counts, per-side work items and notes through every stage, then feeds
 * the diagnostics log and the closing message.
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
using RevitAIPlugin.Shared;
using ElevationWorkItem = RevitAIPlugin.Commands.ElevationAICommand.ElevationItem;
using BuildingPhysicalAxes = RevitAIPlugin.Commands.ElevationAICommand.BuildingPhysics;
using DocumentBuildingEnvelope = RevitAIPlugin.Commands.ElevationAICommand.BuildingEnvelope;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// GALROLIA Elevations: run from a floor plan. Resolves one elevation per physical building side,
    /// orients, crops and styles the views, names them N/S/E/W and hides the generated markers on the source plan.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class ElevationAICommand : IExternalCommand
    {
        /// <summary>
        /// Revit stores lengths in feet, so the millimetre constants below are divided by this
        /// factor before use; for example 1500 mm / 304.8 ≈ 4.92 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;
        private const double ElevationMarkerOffsetMm = 1500.0;
        private const double ElevationMarkerMinOutsideMm = 500.0;
        private const double ElevationMarkerMaxOutsideMm = 5000.0;
        private const double ElevationHorizontalMarginMm = 750.0;
        private const double ElevationRoofTopMarginMm = 600.0;
        private const double ElevationBottomMarginMm = 300.0;
        private const double ElevationRoofTopMarginFallbackMm = 1000.0;
        private const double FarClipSafetyMm = 1500.0;
        private const double MinWallLengthForOrientationMm = 1500.0;
        private const double OrthogonalDotTol = 0.001;
        /// <summary>
        /// Minimum outward-alignment score for a reused view to count as verified in
        /// ResolvePhysicalSideElevation. FindBestExistingPhysicalElevation picks candidates with a
        /// looser 0.95, so a view scoring 0.97 is picked but still marked FailedDirection and
        /// queued for repair.
        /// </summary>
        private const double PhysicalAlignmentMin = 0.999;
        private const double MinProjectedWidthMm = 1000.0;
        private const string AiExteriorElevationTag = "AI_EXTERIOR_ELEVATION";
        private const double CleanupSideMarginMm = 2000.0;
        private const double CleanupTopMarginMm = 2000.0;
        private const double CleanupBottomBelowGroundMm = 1000.0;
        private const double CleanupFoundationExtraMm = 300.0;
        private const double CleanupAnnotationAllowanceMm = 600.0;
        private const double CleanupLevelLeftExtraMm = 500.0;
        private const double CleanupLevelRightExtraMm = 1000.0;
        private const double CleanupGridBottomExtraMm = 500.0;
        private const double CleanupGridTopExtraMm = 1000.0;
        private const string AiElevationOpeningTagComment = "GALROLIA_ELEVATION_OPENING_TAG_V1";
        private const string AiElevationOpeningTagCommentLegacy = "AI_ELEVATION_OPENING_TAG_V1";
        private const string AiElevationCwLabelComment = "GALROLIA_ELEVATION_CW_LABEL_V1";
        private const string AiElevationCwLabelCommentLegacy = "AI_ELEVATION_CW_LABEL_V1";
        private const string AiCwTagTextTypeName = "GALROLIA_CW_TAG_TYPEMARK";
        private const string AiCwTagTextTypeNameLegacy = "AI_CW_TAG_TYPEMARK";
        private const double OpeningTagOffsetMm = 350.0;
        private const double OpeningTagStaggerMm = 250.0;
        private const double FacadeParallelDotMin = 0.9;
        private const double OcclusionToleranceMm = 200.0;
        private const double CwLabelMullionOffsetMaxMm = 300.0;
        private const double AiTagLabelSizeMm = 1.8;
        private const double AiTagSaneSizeMinMm = 1.0;
        private const double AiTagSaneSizeMaxMm = 5.0;
        private const double CwOcclusionVerticalOverlapMinMm = 25.0;
        private const double CwOcclusionHorizontalOverlapMinMm = 100.0;
        private const double CwOcclusionHorizontalOverlapMinPct = 10.0;
        private const double CwSightEpsilonFt = 0.05;
        private const int CwVisibleFacadeMinClearSamples = 2;

        /// <summary>
        /// Entry point called by Revit. It returns Cancelled with a message when the license gate
        /// refuses, and otherwise hands off to ExecuteLicensed with the same arguments.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!RevitAIPlugin.Shared.Licensing.GalroLiaLicenseGate.EnsureLicensed(commandData))
            {
                message = "GalroLia is not licensed.";
                return Result.Cancelled;
            }
            return ExecuteLicensed(commandData, ref message, elements);
        }

        /// <summary>
        /// Runs the whole elevation pipeline with no license check. Each stage after resolution has
        /// its own transaction, and most of them only add a note on failure, so one failing stage
        /// does not stop the others.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData);
            Document doc = uidoc.Document;
            // The cast yields null for any non-plan view, and IsSupportedSourcePlan then narrows
            // the check to floor and engineering plans.
            var activePlan = doc.ActiveView as ViewPlan;
            if (activePlan == null || !IsSupportedSourcePlan(activePlan))
            {
                GalroLiaUi.ShowFailure("GALROLIA Elevations",
                    "GALROLIA Elevations must be run from a Floor Plan (or Engineering Plan).\nSections, elevations, sheets, schedules, legends and 3D views are not supported.");
                return Result.Cancelled;
            }

            // The report is created before the try block so the outer catch can still write the
            // diagnostics log with whatever was collected.
            var report = new ElevationReport
            {
                SourcePlanName = activePlan.Name ?? "(unnamed)"
            };
            InitElevationDiagnosticsLog(report);

            try
            {
                // Both the out value and the return value are checked, so a true result that still
                // leaves the envelope null also fails the command.
                if (!TryBuildDocumentBuildingEnvelope(doc, out DocumentBuildingEnvelope envelope) || envelope == null)
                {
                    GalroLiaUi.ShowFailure("GALROLIA Elevations",
                        "Could not determine a reliable building envelope from model geometry.");
                    return Result.Failed;
                }

                // The axes define the physical sides. Without them no side specs can be built, so
                // the command stops here.
                if (!TryBuildPhysicalBuildingAxes(doc, activePlan, envelope, out BuildingPhysicalAxes axes) || axes == null)
                {
                    GalroLiaUi.ShowFailure("GALROLIA Elevations",
                        "Could not establish orthogonal building axes for elevations.");
                    return Result.Failed;
                }

                // The return value is ignored. When no compass is found, the report falls back to
                // project axes, with +Y as north and +X as east.
                TryGetCompassAxes(doc, out CompassAxes compass);
                report.CompassSource = compass?.Source ?? "ProjectNorthFallback";
                report.SurveyConvention = compass?.SurveyConventionLabel ?? "";
                report.CompassLocalAngleDegrees = compass?.LocalAngleDeg ?? 0.0;
                report.CompassSurveyAngleDegrees = compass?.SurveyAngleDeg ?? 0.0;
                report.CompassNorth = FormatXyz(compass?.North ?? XYZ.BasisY);
                report.CompassEast = FormatXyz(compass?.East ?? XYZ.BasisX);
                report.CompassSouth = FormatXyz(compass?.South ?? XYZ.BasisY.Negate());
                report.CompassWest = FormatXyz(compass?.West ?? XYZ.BasisX.Negate());
                report.CompassStale = compass != null && compass.Stale;

                FillPhysicalAxisReport(report, axes, envelope);

                // Side specs come only from the physical axes. MapPhysicalSidesToCompass then
                // attaches compass meaning to them, and ApplyCompassSemanticNames later uses that
                // meaning for view names.
                List<ElevationSideSpec> sideSpecs = BuildFourPhysicalSideSpecs(axes);
                MapPhysicalSidesToCompass(sideSpecs, compass, report);

                // The group lets the stages below run as separate transactions and be merged into
                // one undo step by Assimilate at the end.
                using (var tg = new TransactionGroup(doc, "GALROLIA Elevations"))
                {
                    tg.Start();

                    using (var tx = new Transaction(doc, "Resolve Physical Elevations"))
                    {
                        tx.Start();

                        try
                        {
                            // Cleanup runs inside the resolve transaction before any side is
                            // resolved, so views it touches are in their new state before reuse
                            // candidates are searched.
                            CleanupCentralAiElevations(doc, axes, report);

                            // Holds the id values of views already claimed by a side. This stops
                            // FindBestExistingPhysicalElevation from handing the same existing
                            // view to two sides.
                            var usedViewIds = new HashSet<long>();
                            for (int si = 0; si < sideSpecs.Count; si++)
                            {
                                ElevationSideSpec side = sideSpecs[si];

                                // Each side gets its own subtransaction. A failure rolls back only
                                // that side's changes, adds one to the failure count and is noted
                                // under its physical key.
                                using (var stx = new SubTransaction(doc))
                                {
                                    stx.Start();
                                    try
                                    {
                                        ElevationWorkItem item = ResolvePhysicalSideElevation(doc, activePlan, axes, envelope, side, usedViewIds, report);
                                        // A null item adds nothing to the report. An item with an
                                        // invalid view id is still reported but does not reserve a
                                        // view.
                                        if (item != null)
                                        {
                                            report.ElevationWorkItems.Add(item);
                                            if (item.ViewId != ElementId.InvalidElementId)
                                                usedViewIds.Add(GalroLiaElementIdCompat.GetValue(item.ViewId));
                                        }
                                        stx.Commit();
                                    }
                                    catch (Exception ex)
                                    {
                                        stx.RollBack();
                                        report.Failed++;
                                        report.Notes.Add(side.PhysicalKey + ": " + ex.Message);
                                    }
                                }
                            }

                            // Second pass over the collected items. It retries sides whose view
                            // lacks principal geometry, whose marker is not outside the correct
                            // facade, or whose status names a geometry or direction failure.
                            for (int wi = 0; wi < report.ElevationWorkItems.Count; wi++)
                            {
                                ElevationWorkItem repairItem = report.ElevationWorkItems[wi];
                                if (repairItem == null)
                                    continue;
                                bool needsRepair = !repairItem.PrincipalGeometryPresent
                                    || !repairItem.MarkerOutsideCorrectFacade
                                    || string.Equals(repairItem.Status, "FailedNoGeometry", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(repairItem.Status, "FailedDirection", StringComparison.OrdinalIgnoreCase);
                                if (!needsRepair)
                                    continue;
                                // Repair needs the original side spec. An item whose physical key
                                // matches no spec is left as it is.
                                ElevationSideSpec repairSide = FindSideSpec(sideSpecs, repairItem.PhysicalKey);
                                if (repairSide == null)
                                    continue;
                                using (var stx = new SubTransaction(doc))
                                {
                                    stx.Start();
                                    try
                                    {
                                        // A repair that returns false is rolled back, so a
                                        // half-done attempt never replaces the existing item's
                                        // state.
                                        if (TrySafeRepairPhysicalSide(doc, activePlan, axes, envelope, repairSide, repairItem, report))
                                            stx.Commit();
                                        else
                                            stx.RollBack();
                                    }
                                    catch (Exception ex)
                                    {
                                        stx.RollBack();
                                        report.Notes.Add("Repair " + repairSide.PhysicalKey + ": " + ex.Message);
                                    }
                                }
                            }

                            tx.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Any failure in resolution rolls back this transaction and is
                            // rethrown with context. The group is then never assimilated, and the
                            // outer catch reports the failure.
                            tx.RollBack();
                            throw new Exception("Resolve physical elevations failed: " + ex.Message, ex);
                        }
                    }

                    using (var tx = new Transaction(doc, "Orient Physical Elevations"))
                    {
                        tx.Start();
                        try
                        {
                            // Orientation runs before marker repositioning, and both share one
                            // transaction. A failure in either undoes both and is only noted.
                            OrientPhysicalElevations(doc, axes, report);
                            RepositionMarkersIfNeeded(doc, axes, sideSpecs, report);
                            tx.Commit();
                        }
                        catch (Exception ex)
                        {
                            tx.RollBack();
                            report.Notes.Add("Orient: " + ex.Message);
                        }
                    }

                    using (var tx = new Transaction(doc, "Regenerate Elevations"))
                    {
                        tx.Start();
                        // Regeneration is attempted so the view and host queries below see updated
                        // geometry. Its errors are swallowed and the empty transaction still
                        // commits.
                        try { doc.Regenerate(); } catch { }
                        tx.Commit();
                    }

                    // Re-verify actual view/host coverage after orientation and regeneration.
                    RefreshPrincipalGeometryFlags(doc, report);

                    // Roof data is gathered once for all views. Its point and element counts go
                    // into the report before any crop uses them.
                    var roofs = CollectBuildingRoofs(doc, axes, envelope);
                    report.CropRoofPointsUsed = roofs.roofPoints;
                    report.CropRoofElementsUsed = roofs.usedRoofs;
                    report.CropRoofSignalCount = roofs.roofSignalCount;

                    // Model corners and envelope corners are combined into one point set that each
                    // crop is fitted against.
                    var modelCorners = CollectBuildingModelWorldCorners(doc, axes, envelope);
                    if (envelope.Corners != null)
                    {
                        for (int i = 0; i < envelope.Corners.Count; i++)
                            modelCorners.Add(envelope.Corners[i]);
                    }

                    using (var tx = new Transaction(doc, "Crop Physical Elevations"))
                    {
                        tx.Start();
                        for (int i = 0; i < report.ElevationWorkItems.Count; i++)
                        {
                            ElevationWorkItem item = report.ElevationWorkItems[i];
                            // Views without walls, roofs or floors are left uncropped, as are
                            // items without a view and template views.
                            if (item == null || item.ViewId == ElementId.InvalidElementId || !item.PrincipalGeometryPresent)
                                continue;
                            var view = doc.GetElement(item.ViewId) as View;
                            if (view == null || view.IsTemplate)
                                continue;
                            using (var stx = new SubTransaction(doc))
                            {
                                stx.Start();
                                try
                                {
                                    // Crop and far-clip updates are counted separately. Both share
                                    // one subtransaction, so an exception in either undoes the
                                    // crop as well.
                                    if (TryUpdateElevationCrop(doc, view, axes, roofs, modelCorners, item, report))
                                        report.CropsUpdated++;
                                    if (TryUpdateFarClip(doc, view, axes, envelope, item, report))
                                        report.FarClipsAligned++;
                                    stx.Commit();
                                }
                                catch (Exception ex)
                                {
                                    stx.RollBack();
                                    report.Notes.Add((item.PhysicalKey ?? "?") + " crop: " + ex.Message);
                                }
                            }
                        }
                        tx.Commit();
                    }

                    using (var tx = new Transaction(doc, "Elevation Graphics"))
                    {
                        tx.Start();
                        for (int i = 0; i < report.ElevationWorkItems.Count; i++)
                        {
                            ElevationWorkItem item = report.ElevationWorkItems[i];
                            // Graphics are applied only to views still flagged as having principal
                            // geometry after the refresh above.
                            if (item == null || !item.PrincipalGeometryPresent)
                                continue;
                            var view = doc.GetElement(item.ViewId) as View;
                            if (view == null)
                                continue;
                            using (var stx = new SubTransaction(doc))
                            {
                                stx.Start();
                                try
                                {
                                    ApplyElevationGraphics(doc, view, item, report);
                                    // Runs after ApplyElevationGraphics in the same
                                    // subtransaction, so category visibility set there can be
                                    // overridden here for roof-related categories.
                                    EnsureRoofRelatedCategoriesVisible(doc, view, report);
                                    stx.Commit();
                                }
                                catch (Exception ex)
                                {
                                    stx.RollBack();
                                    report.Notes.Add((item.PhysicalKey ?? "?") + " graphics: " + ex.Message);
                                }
                            }
                        }

                        tx.Commit();
                    }

                    using (var tx = new Transaction(doc, "Name Elevations N/S/E/W"))
                    {
                        tx.Start();
                        try
                        {
                            // Naming runs after graphics and cropping. A failure keeps whatever
                            // names the views already had and is only noted.
                            ApplyCompassSemanticNames(doc, sideSpecs, report);
                            tx.Commit();
                        }
                        catch (Exception ex)
                        {
                            tx.RollBack();
                            report.Notes.Add("Compass naming: " + ex.Message);
                        }
                    }

                    using (var tx = new Transaction(doc, "Elevation Presentation Cleanup"))
                    {
                        tx.Start();
                        try
                        {
                            // Presentation cleanup has its own transaction, so its failure does
                            // not undo crops, graphics or names.
                            RunElevationCleanupPass(doc, axes, envelope, report);
                            tx.Commit();
                        }
                        catch (Exception ex)
                        {
                            tx.RollBack();
                            report.Notes.Add("Cleanup: " + ex.Message);
                        }
                    }

                    using (var tx = new Transaction(doc, "Hide GALROLIA Elevation Markers"))
                    {
                        tx.Start();
                        try
                        {
                            // Hides the plugin-created markers only on the plan the command was
                            // run from. Counts of considered, hidden and failed markers go into
                            // the report.
                            HideAiElevationMarkersFromSourcePlan(doc, activePlan, report);
                            tx.Commit();
                        }
                        catch (Exception ex)
                        {
                            tx.RollBack();
                            report.Notes.Add("Plan marker hide: " + ex.Message);
                        }
                    }

                    // Merges every committed transaction in the group into a single undo entry.
                    tg.Assimilate();
                }

                // Registration runs outside the group as its own undoable step, after the
                // elevation work is already committed.
                using (var tx = new Transaction(doc, "GalroLia — Register Elevation Outputs"))
                {
                    tx.Start();
                    try
                    {
                        // Migration runs before registration. Each line of its ownership log is
                        // copied into the report notes.
                        GalroLiaOutputRegistry.MigrateLegacyElevations(doc, out _, out var ownershipLog);
                        if (report != null && ownershipLog != null)
                        {
                            for (int li = 0; li < ownershipLog.Count; li++)
                                report.Notes.Add("Ownership: " + ownershipLog[li]);
                        }
                        if (report != null && report.ElevationWorkItems != null)
                        {
                            for (int wi = 0; wi < report.ElevationWorkItems.Count; wi++)
                            {
                                ElevationWorkItem wIt = report.ElevationWorkItems[wi];
                                if (wIt == null || wIt.ViewId == null || wIt.ViewId == ElementId.InvalidElementId) continue;
                                // Each view the report still holds is registered, whether or not
                                // it passed verification. Items with a null or invalid view id are
                                // skipped.
                                GalroLiaOutputRegistry.TryRegister(doc, wIt.ViewId, "Elevation", "ElevationAI",
                                    out _);
                            }
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        tx.RollBack();
                        report?.Notes.Add("Ownership stamp: " + ex.Message);
                    }
                }

                using (var tx = new Transaction(doc, "GalroLia — Hide Elevation Markers On Plans"))
                {
                    tx.Start();
                    try
                    {
                        // This call covers plans across the whole document, beyond the single
                        // source plan handled inside the group.
                        GalroLiaReferenceMarkerVisibility.HideInternalReferenceMarkersOnDocumentedPlans(doc, (StringBuilder)null);
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The status is checked before rolling back, so a transaction that already
                        // ended is not rolled back again.
                        if (tx.GetStatus() == TransactionStatus.Started)
                            tx.RollBack();
                        report?.Notes.Add("Marker cleanup: " + ex.Message);
                    }
                }

                // The summary must run after all transactions so view names and verification
                // counts reflect the final model state.
                SummarizeReport(doc, report);
                WriteElevationDiagnosticsLog(report);
                GalroLiaUi.ShowInfo("GALROLIA Elevations", BuildReportBody(report));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Reached when envelope or axis setup throws, or when resolution fails and
                // rethrows. The diagnostics log write is best-effort, so a logging error cannot
                // hide the original message.
                message = ex.Message;
                try { WriteElevationDiagnosticsLog(report); } catch { }
                GalroLiaUi.ShowFailure("GALROLIA Elevations", "GALROLIA Elevations failed.\n" + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Accepts floor and engineering plans by view type. Any other plan is accepted only when
        /// its view family type is a floor or structural plan, and a failed type lookup counts as
        /// unsupported.
        /// </summary>
        private static bool IsSupportedSourcePlan(ViewPlan plan)
        {
            if (plan == null || plan.IsTemplate)
                return false;

            ViewType vt = plan.ViewType;
            if (vt == ViewType.FloorPlan || vt == ViewType.EngineeringPlan)
                return true;

            try
            {
                var fam = plan.Document.GetElement(plan.GetTypeId()) as ViewFamilyType;
                if (fam != null && (fam.ViewFamily == ViewFamily.FloorPlan || fam.ViewFamily == ViewFamily.StructuralPlan))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Case-insensitive lookup of a side spec by physical key. It returns the first match, or
        /// null for a null list, an empty key or no match.
        /// </summary>
        private static ElevationSideSpec FindSideSpec(List<ElevationSideSpec> sides, string key)
        {
            if (sides == null || string.IsNullOrEmpty(key))
                return null;

            for (int i = 0; i < sides.Count; i++)
            {
                if (string.Equals(sides[i].PhysicalKey, key, StringComparison.OrdinalIgnoreCase))
                    return sides[i];
            }
            return null;
        }

        /// <summary>
        /// Copies axis directions, extents and centre into the report as text and numbers. The axis
        /// dot product is stored so the report shows how close to orthogonal the two axes are.
        /// </summary>
        private static void FillPhysicalAxisReport(ElevationReport report, BuildingPhysicalAxes phys, DocumentBuildingEnvelope envelope)
        {
            if (report == null || phys == null)
                return;

            report.AxisA = FormatXyz(phys.AxisA);
            report.AxisB = FormatXyz(phys.AxisB);
            report.AxisDot = phys.AxisA.DotProduct(phys.AxisB);
            report.AxisAMin = phys.MinA;
            report.AxisAMax = phys.MaxA;
            report.AxisBMin = phys.MinB;
            report.AxisBMax = phys.MaxB;
            report.BuildingCentre = FormatXyz(phys.Centre);
            report.AcceptedElements = envelope != null ? envelope.AcceptedElementCount : 0;
        }

        /// <summary>
        /// Recounts principal categories in each item's view after orientation and regeneration,
        /// and resets the present and missing totals first. Items with no view, or whose view no
        /// longer exists, fall into neither total.
        /// </summary>
        private static void RefreshPrincipalGeometryFlags(Document doc, ElevationReport report)
        {
            if (doc == null || report == null || report.ElevationWorkItems == null)
                return;

            report.PrincipalGeometryPresentCount = 0;
            report.PrincipalGeometryMissingCount = 0;
            for (int i = 0; i < report.ElevationWorkItems.Count; i++)
            {
                ElevationWorkItem item = report.ElevationWorkItems[i];
                if (item == null || item.ViewId == ElementId.InvalidElementId)
                    continue;
                var view = doc.GetElement(item.ViewId) as View;
                if (view == null)
                    continue;

                CountPrincipalCategories(doc, view, item);
                // A view counts as having principal geometry when any one of walls, roofs or
                // floors is present.
                item.PrincipalGeometryPresent = item.HasWalls || item.HasRoofs || item.HasFloors;
                if (item.PrincipalGeometryPresent)
                    report.PrincipalGeometryPresentCount++;
                else
                    report.PrincipalGeometryMissingCount++;
            }
        }

        /// <summary>
        /// Final tallies for the message. Verified geometry equals the refreshed present count,
        /// roof crops and compass roles are recounted from items, and each item takes its view's
        /// current name, so renames in later stages show up.
        /// </summary>
        private static void SummarizeReport(Document doc, ElevationReport report)
        {
            if (report == null)
                return;

            report.PrincipalGeometryVerified = report.PrincipalGeometryPresentCount;
            report.RoofCropsVerified = 0;
            report.CompassRolesAssigned = 0;
            if (report.ElevationWorkItems == null)
                return;

            for (int i = 0; i < report.ElevationWorkItems.Count; i++)
            {
                ElevationWorkItem item = report.ElevationWorkItems[i];
                if (item == null)
                    continue;
                if (item.CompleteRoofIncluded)
                    report.RoofCropsVerified++;
                if (!string.IsNullOrEmpty(item.CompassRole))
                    report.CompassRolesAssigned++;
                if (doc != null && item.ViewId != ElementId.InvalidElementId)
                {
                    var view = doc.GetElement(item.ViewId) as View;
                    if (view != null)
                        item.ViewName = view.Name ?? item.ViewName;
                }
            }
        }

        /// <summary>
        /// Builds the closing message text. The "/4" denominators are fixed text and do not depend
        /// on how many work items exist.
        /// </summary>
        private static string BuildReportBody(ElevationReport report)
        {
            var sb = new StringBuilder();
            sb.AppendLine("GALROLIA Elevations complete (N/S/E/W).");
            sb.AppendLine("Source plan: " + report.SourcePlanName);
            sb.AppendLine();
            sb.AppendLine("COMPASS");
            sb.AppendLine("- Source: " + report.CompassSource);
            sb.AppendLine("- ProjectLocation: " + report.SurveyConvention);
            sb.AppendLine("- Angle: " + report.CompassSurveyAngleDegrees.ToString("0.000") + " deg");
            sb.AppendLine("- North: " + report.CompassNorth);
            sb.AppendLine("- East: " + report.CompassEast);
            sb.AppendLine();
            sb.AppendLine("BUILDING AXES");
            sb.AppendLine("- axisA: " + report.AxisA);
            sb.AppendLine("- axisB: " + report.AxisB);
            sb.AppendLine("- axisA · axisB: " + report.AxisDot.ToString("0.000000"));
            sb.AppendLine("- Building centre: " + report.BuildingCentre);
            sb.AppendLine("- Accepted elements: " + report.AcceptedElements);
            sb.AppendLine("- Near-45° compass assignment: " + (report.Near45CompassAssignment ? "Yes" : "No"));
            sb.AppendLine();
            sb.AppendLine("SUMMARY");
            sb.AppendLine("- Existing physical views reused: " + report.ExistingViewsReused);
            sb.AppendLine("- New markers created: " + report.NewMarkersCreated);
            sb.AppendLine("- New elevation views created: " + report.NewViewsCreated);
            sb.AppendLine("- Markers rotated: " + report.MarkersRotated);
            sb.AppendLine("- Markers repositioned: " + report.MarkersRepositioned);
            sb.AppendLine("- Principal geometry verified: " + report.PrincipalGeometryVerified + "/4");
            sb.AppendLine("- Roof crops verified: " + report.RoofCropsVerified + "/4");
            sb.AppendLine("- Compass roles assigned: " + report.CompassRolesAssigned + "/4");
            sb.AppendLine("- Crops updated: " + report.CropsUpdated);
            sb.AppendLine("- Elevations cleaned: " + report.ElevationsCleaned + "/4");
            sb.AppendLine("- Elevation geometry modified: NO");
            sb.AppendLine("- Failed/skipped: " + report.Failed);
            sb.AppendLine("- Diagnostics: " + report.DiagnosticsPath);
            sb.AppendLine();
            sb.AppendLine("PLAN MARKER CLEANUP");
            sb.AppendLine("- Source plan: " + report.SourcePlanName);
            sb.AppendLine("- AI marker IDs considered: " + report.AiMarkerIdsConsidered);
            sb.AppendLine("- AI markers hidden: " + report.AiMarkersHidden);
            sb.AppendLine("- Existing/manual markers untouched: " + (report.ManualMarkersUntouched ? "Yes" : "No"));
            sb.AppendLine("- Failed to hide: " + report.AiMarkersFailedToHide);
            sb.AppendLine();

            // Compass roles are printed first, then physical keys. An item with role NORTH and key
            // APlus matches both at NORTH and at APlus, and the printed set stops the second copy.
            string[] order = { "NORTH", "SOUTH", "EAST", "WEST", "APlus", "AMinus", "BPlus", "BMinus" };
            var printed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int oi = 0; oi < order.Length; oi++)
            {
                for (int k = 0; k < report.ElevationWorkItems.Count; k++)
                {
                    ElevationWorkItem item = report.ElevationWorkItems[k];
                    if (item == null)
                        continue;
                    string role = !string.IsNullOrEmpty(item.CompassRole) ? item.CompassRole : item.PhysicalKey;
                    if (!string.Equals(role, order[oi], StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(item.PhysicalKey, order[oi], StringComparison.OrdinalIgnoreCase))
                        continue;
                    string idText = GalroLiaElementIdCompat.GetValue(item.ViewId).ToString();
                    // Items are de-duplicated by the text of their view id, so items sharing an id
                    // value are printed once, under the first matching order entry.
                    if (printed.Contains(idText))
                        continue;
                    printed.Add(idText);

                    sb.AppendLine((item.CompassRole ?? item.PhysicalKey ?? "?") + ":");
                    sb.AppendLine("- Physical: " + item.PhysicalKey);
                    sb.AppendLine("- ElementId: " + idText);
                    sb.AppendLine("- Name: " + item.ViewName);
                    sb.AppendLine("- Target outward: " + FormatXyz(item.TargetOutward));
                    sb.AppendLine("- Actual ViewDirection: " + FormatXyz(item.ActualViewDirection));
                    sb.AppendLine("- Alignment: " + item.Alignment.ToString("0.000"));
                    sb.AppendLine("- Angular error: " + item.AngularErrorDeg.ToString("0.000") + " deg");
                    sb.AppendLine("- Marker index: " + item.MarkerIndex);
                    sb.AppendLine("- Marker distance outside: " + item.MarkerOutsideMm.ToString("0.0") + " mm");
                    sb.AppendLine("- Walls/Roofs/Floors: " + (item.HasWalls ? "Y" : "N") + "/" + (item.HasRoofs ? "Y" : "N") + "/" + (item.HasFloors ? "Y" : "N"));
                    sb.AppendLine("- Complete roof included: " + (item.CompleteRoofIncluded ? "Yes" : "No"));
                    sb.AppendLine("- Status: " + item.Status);
                    sb.AppendLine();
                }
            }

            if (report.Notes != null && report.Notes.Count > 0)
            {
                sb.AppendLine("NOTES");
                // At most 40 notes are listed, which keeps the dialog bounded when many stages add
                // notes.
                for (int i = 0; i < report.Notes.Count && i < 40; i++)
                    sb.AppendLine("- " + report.Notes[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats each coordinate with three decimals and returns "(n/a)" for null, so report
        /// fields never throw on a missing vector.
        /// </summary>
        private static string FormatXyz(XYZ p)
        {
            if (p == null)
                return "(n/a)";
            return p.X.ToString("0.000") + ", " + p.Y.ToString("0.000") + ", " + p.Z.ToString("0.000");
        }

        /// <summary>
        /// Clamp(7000, 500, 5000) returns 5000 and Clamp(200, 500, 5000) returns 500. The min test
        /// runs first, so if min exceeds max, a low value returns min.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// Projects a vector onto the plan by dropping Z, then normalizes it; for example (3, 4, 5)
        /// becomes (0.6, 0.8, 0). A null input, or a near-vertical one whose flat length is under
        /// 1e-9, returns null.
        /// </summary>
        private static XYZ FlattenNormalize(XYZ v)
        {
            if (v == null)
                return null;
            var flat = new XYZ(v.X, v.Y, 0.0);
            if (flat.GetLength() < 1e-9)
                return null;
            return flat.Normalize();
        }

        /// <summary>
        /// Reuses the best-aligned unclaimed plugin elevation for this side, or creates a dedicated
        /// one when none qualifies. A reused view is checked for alignment, geometry and marker
        /// position, and a weak one is still returned so the repair pass can act on it.
        /// </summary>
        private static ElevationWorkItem ResolvePhysicalSideElevation(Document doc, ViewPlan sourcePlan, BuildingPhysicalAxes phys, DocumentBuildingEnvelope envelope, ElevationSideSpec side, HashSet<long> usedViewIds, ElevationReport report)
        {
            if (doc == null || side == null || phys == null)
                return null;

            View existing = FindBestExistingPhysicalElevation(doc, side.TargetOutward, usedViewIds);
            if (existing == null)
                return CreateDedicatedPhysicalElevation(doc, sourcePlan, phys, side, report);

            ElevationMarker hostMarker = FindHostMarker(doc, existing);
            // The marker position checked is the side spec's target point rather than the host
            // marker's actual location, so this judges where a marker should sit.
            XYZ markerPoint = side.MarkerPoint;
            bool outside = IsMarkerOutsideCorrectFacade(phys, side, markerPoint);
            double alignment = MeasureOutwardAlignment(existing, side.TargetOutward);
            CountPrincipalCategories(doc, existing, null);
            bool hasGeometry = HasPrincipalBuildingGeometry(doc, existing);
            // All three checks must pass. For example, alignment 0.9995 with geometry present but
            // the marker point inside the facade fails verification.
            bool verified = alignment >= PhysicalAlignmentMin && hasGeometry && outside;

            // Status precedence is missing geometry first, then marker location, then direction. A
            // view failing all three is reported only as FailedNoGeometry.
            string status;
            if (verified)
            {
                report.ExistingViewsReused++;
                status = "ReusedVerified";
            }
            else if (!hasGeometry)
                status = "FailedNoGeometry";
            else if (!outside)
                status = "FailedMarkerLocation";
            else
                status = "FailedDirection";

            ElevationWorkItem item = BuildWorkItem(existing, hostMarker, side, markerPoint, alignment, 0.0, status, hasGeometry);
            item.ReusedExisting = true;
            item.MarkerTargetPoint = markerPoint;
            item.MarkerPoint = markerPoint;
            item.MarkerOutsideCorrectFacade = outside;
            item.MarkerRepositioned = false;
            // -1 marks that no repositioning distance has been measured for this reused item.
            item.MarkerRepositionDistanceMm = -1.0;
            CountPrincipalCategories(doc, existing, item);
            FillDirectionFields(existing, side, item);
            item.ViewOrigin = existing.Origin;
            item.MarkerOutsideMm = MeasureMarkerOutsideMm(phys, side, markerPoint);

            // Depth diagnostics are filled only for verified views. Weak views return without
            // them.
            if (verified)
            {
                FillDepthDiagnostics(existing, phys, item);
                return item;
            }

            // The note records the three check results that made the view weak. The returned
            // item's flags and status are what the repair loop in ExecuteLicensed reads.
            report.Notes.Add(side.PhysicalKey + ": existing AI view weak (align=" + alignment.ToString("0.000")
                + ", geom=" + hasGeometry.ToString() + ", outside=" + (outside ? "Yes" : "No") + "); will attempt safe repair.");
            return item;
        }

        /// <summary>
        /// Scans every view for non-template elevation sections recognised as plugin elevations and
        /// not yet claimed. It keeps the one whose outward alignment with the flattened target is
        /// highest, and returns it only when that score reaches 0.95.
        /// </summary>
        private static View FindBestExistingPhysicalElevation(Document doc, XYZ targetOutward, HashSet<long> usedViewIds)
        {
            if (doc == null || targetOutward == null)
                return null;

            // Flattening makes the target a unit plan vector. A vertical or null target leaves
            // nothing to compare, so no view is chosen.
            XYZ target = FlattenNormalize(targetOutward);
            if (target == null)
                return null;

            View best = null;
            // Starts below any score a candidate can reach, so the first qualifying view always
            // becomes the initial best.
            double bestAlignment = -2.0;
            IList<Element> views = new FilteredElementCollector(doc).OfClass(typeof(View)).ToElements();
            for (int i = 0; i < views.Count; i++)
            {
                var view = views[i] as View;
                if (view == null || view.IsTemplate || view.ViewType != ViewType.Elevation || !(view is ViewSection) || !IsPluginAiElevation(view))
                    continue;
                if (usedViewIds != null && usedViewIds.Contains(GalroLiaElementIdCompat.GetValue(view.Id)))
                    continue;

                double alignment = MeasureOutwardAlignment(view, target);
                if (alignment > bestAlignment)
                {
                    bestAlignment = alignment;
                    best = view;
                }
            }

            if (best != null && bestAlignment >= 0.95)
                return best;
            return null;
        }

        /// <summary>
        /// A view counts as a plugin elevation when it carries the plugin tag, or when its
        /// upper-cased name starts with one of the listed prefixes. Case is therefore ignored, and
        /// a user view named with one of these prefixes is also matched.
        /// </summary>
        private static bool IsPluginAiElevation(View v)
        {
            if (v == null)
                return false;
            if (IsAiTaggedElement(v))
                return true;

            string name = (v.Name ?? "").ToUpperInvariant();
            return name.StartsWith("CD NORTH ELEVATION")
                || name.StartsWith("CD SOUTH ELEVATION")
                || name.StartsWith("CD EAST ELEVATION")
                || name.StartsWith("CD WEST ELEVATION")
                || name.StartsWith("CD FRONT ELEVATION")
                || name.StartsWith("CD REAR ELEVATION")
                || name.StartsWith("CD LEFT ELEVATION")
                || name.StartsWith("CD RIGHT ELEVATION")
                || name.StartsWith("CD ELEVATION TEMP")
                || name.StartsWith("AI NORTH ELEVATION")
                || name.StartsWith("AI SOUTH ELEVATION")
                || name.StartsWith("AI EAST ELEVATION")
                || name.StartsWith("AI WEST ELEVATION")
                || name.StartsWith("AI FRONT ELEVATION")
                || name.StartsWith("AI REAR ELEVATION")
                || name.StartsWith("AI LEFT ELEVATION")
                || name.StartsWith("AI RIGHT ELEVATION")
                || name.StartsWith("AI ELEVATION TEMP");
        }
    }
}
