/*
 * Runs the section-detail command in an active section view, after a license check. One
 * transaction applies view graphics, hides section and elevation markers, joins visible walls to
 * nearby walls, floors, framing and generic models, clears older lintel details and places room
 * tags. Outside silent one-click runs, a ground-slab step follows, and its text logs are searched
 * for failure markers to decide whether to report the slab as deferred. A second transaction
 * registers the view as an enhanced-section output. The static LastGroundSlab* properties carry
 * audit text between calls, and the helpers below test floors against the cut plane and build
 * support intervals and gaps along the view's horizontal axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using SupportInterval = RevitAIPlugin.Commands.SectionEnhancementCommand.StationInterval;
using GapBuild = RevitAIPlugin.Commands.SectionEnhancementCommand.StationInterval;

namespace RevitAIPlugin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class SectionEnhancementCommand : IExternalCommand
    {
        private const string GroundSlabFamilyName      = "GalroLia_GroundSlabBuildUpDetail";
        private const string GroundSlabFamilyFileName  = "GalroLia_GroundSlabBuildUpDetail.rfa";
        private const string LintelBeamFamilyName      = "AI_LintelBeamDetail";

        private const string GroundSlabCommentMarker       = "GALROLIA_SECTION_SLAB_BUILDUP";
        private const string GroundSlabCommentMarkerLegacy = "AI_SECTION_SLAB_BUILDUP";
        private const string LintelCommentMarker           = "GALROLIA_SECTION_LINTEL";
        private const string LintelCommentMarkerLegacy     = "AI_SECTION_LINTEL";

        private const double DuplicateToleranceMm = 20.0;

        /// <summary>
        /// These are static, so they keep their values across command instances. ExecuteLicensed
        /// resets the audit text at the start and reads it back after the ground-slab step.
        /// </summary>
        public static string LastGroundSlabAudit { get; private set; }
        public static int LastGroundSlabGraphicsCreated { get; private set; }
        public static bool LastGroundSlabEngineOk { get; private set; }

        /// <summary>
        /// The license gate runs before any document work. Without a license the command returns
        /// Cancelled rather than Failed, so no Revit error dialog is raised.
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
        /// Internal entry that skips the license gate. It assumes the caller has already checked
        /// licensing.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = RevitAIPlugin.Shared.RevitCommandUtils.GetUidoc(commandData);
            var doc   = uiDoc.Document;
            var view  = doc.ActiveView;
            // Cleared on every run so audit text from an earlier run is not merged into this run's
            // slab log or scanned by the failure detector.
            LastGroundSlabAudit = "";
            try
            {
                // The ViewSection class also covers elevations and detail views, so the ViewType
                // check narrows the command to true section views.
                if (!(view is ViewSection) || view.ViewType != ViewType.Section)
                {
                    GalroLiaUi.ShowFailure("Section Detail", "Open a section view first.");
                    return Result.Failed;
                }

                var sec = view as ViewSection;
                // In silent one-click mode the ground slab is not run here; the block at the end
                // of this transaction writes a deferred audit instead.
                bool silentPreview = GalroLiaOneClickContext.SilentExecution;
                int joined = 0, skipped = 0;
                string hiddenSectionSymbols = "";
                string slabLog = "";
                bool deferredGroundSlabForOneClick = false;

                // All geometry edits share one transaction. An exception skips Commit, and
                // disposing a started, uncommitted transaction rolls the edits back.
                using (var txGeom = new Transaction(doc, "GALROLIA Sections - Slab and Geometry"))
                {
                    txGeom.Start();
                    // Attached after Start so warnings raised by the edits below go through the
                    // shared preprocessor.
                    RevitAIPlugin.Shared.GalroLiaFailuresPreprocessor.AttachTo(txGeom);

                    ApplySafeGraphics(doc, view);
                    HideSectionSymbolsInsideEnhancedSection(doc, view, out hiddenSectionSymbols);

                    // The joined and skipped counters are passed by reference and are only
                    // incremented; they start at zero here.
                    JoinVisibleGeometry(doc, view, ref joined, ref skipped);
                    RemoveLegacyAiLintelDetails(doc, view);

                    var axes = GetViewAxes(view);

                    // In silent mode this text becomes LastGroundSlabAudit. The block after the
                    // transaction is skipped, so this is the audit a one-click caller sees.
                    if (silentPreview)
                    {
                        slabLog = "GroundSlabDeferred=AfterFoundationVisibility\nSharedEngineInvoked=no\nGraphicsCreated=0\nFailureReason=DeferredUntilAfterFoundationVisibility";
                        LastGroundSlabAudit =
                            "ONE CLICK GROUND SLAB\n" +
                            "--------------------\n" +
                            "Section=" + view.Name + "\n" +
                            "Deferred=AfterFoundationVisibility\n" +
                            "SharedEngineInvoked=no\n" +
                            "GraphicsCreated=0\n" +
                            "FailureReason=DeferredUntilAfterFoundationVisibility\n";
                    }

                    string roomTagLog;
                    PlaceSectionRoomTags(doc, view, axes, out roomTagLog);

                    txGeom.Commit();
                }

                // The ground-slab step runs only after txGeom has committed. It therefore sees the
                // joined geometry and runs outside any transaction opened here.
                if (!silentPreview)
                {
                    if (sec != null)
                    {
                        string oneClickSlabLog = ExecuteOneClickGroundSlabAfterFoundations(doc, sec);
                        slabLog = oneClickSlabLog ?? "";
                        // The static audit is merged into the log only when it is not already
                        // contained in it. For example, log "X" and audit "A" become "A", a blank
                        // line, then "X".
                        if (!string.IsNullOrEmpty(LastGroundSlabAudit))
                        {
                            if (string.IsNullOrEmpty(slabLog))
                                slabLog = LastGroundSlabAudit;
                            else if (slabLog.IndexOf(LastGroundSlabAudit, StringComparison.Ordinal) < 0)
                                slabLog = LastGroundSlabAudit + "\n\n" + slabLog;
                        }
                        // A null result from the ground-slab step concatenates as an empty string,
                        // so the detector text is never null.
                        string detectorText = oneClickSlabLog + "\n" + LastGroundSlabAudit;
                        // Each of the four foundation-failure markers is matched
                        // case-insensitively anywhere in the combined text.
                        bool foundationFailed =
                            detectorText.IndexOf("NoExteriorBounds", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            detectorText.IndexOf("exterior foundation bounds unresolved", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            detectorText.IndexOf("CouldNotResolveGroundSlab", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (detectorText.IndexOf("NoGroundFloorCandidates", StringComparison.OrdinalIgnoreCase) >= 0);
                        // The slab is reported as deferred only when a failure marker is present
                        // and no positive count is seen. For example, "GraphicsCreated=3" with
                        // "NoExteriorBounds" is not deferred, while "GraphicsCreated=0" with the
                        // same marker is. Because the texts are concatenated, a
                        // "GraphicsCreated=0" in either part counts as no graphics created.
                        if (!(detectorText.IndexOf("GraphicsCreated=", StringComparison.Ordinal) >= 0 &&
                              detectorText.IndexOf("GraphicsCreated=0", StringComparison.Ordinal) < 0) &&
                            foundationFailed)
                        {
                            deferredGroundSlabForOneClick = true;
                        }

                        // Reads the run of digits after the first "GraphicsCreated=" key. TryParse
                        // yields 0 when no digits follow, and any exception is swallowed.
                        try
                        {
                            int gi = detectorText.IndexOf("GraphicsCreated=", StringComparison.OrdinalIgnoreCase);
                            if (gi >= 0)
                            {
                                int gs = gi + "GraphicsCreated=".Length;
                                int ge = gs;
                                while (ge < detectorText.Length && char.IsDigit(detectorText[ge])) ge++;
                                int parsedGraphics;
                                int.TryParse(detectorText.Substring(gs, ge - gs), out parsedGraphics);
                            }
                        }
                        catch { }
                    }
                }

                // Registration uses its own transaction. A failure rolls back only the
                // registration and leaves the committed geometry and slab work in place.
                using (var t = new Transaction(doc, "GalroLia — Register Enhanced Section"))
                {
                    t.Start();
                    try
                    {
                        string regErr;
                        GalroLiaOutputRegistry.TryRegister(
                            doc,
                            view,
                            "EnhancedSection",
                            "SectionAI",
                            out regErr);
                        t.Commit();
                    }
                    catch
                    {
                        t.RollBack();
                    }
                }

                // The deferred message is shown only when the detector above found a foundation
                // failure with no graphics created.
                if (deferredGroundSlabForOneClick)
                    GalroLiaUi.ShowTransient("Section cleaned. Ground-slab deferred — run Strip Foundations first.");
                else
                    GalroLiaUi.ShowTransient("Section detail complete");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Revit raises this when the user cancels an interactive operation. It maps to
                // Cancelled, so no error is shown.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // The short message goes back to Revit, and the full exception text, including the
                // stack trace, is shown in the failure dialog.
                message = ex.Message;
                GalroLiaUi.ShowFailure("Exact Error", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Millimetre tolerances and sizes for the slab compaction build-up. The 300 mm total
        /// equals two 150 mm layers.
        /// </summary>
        private const double SlabExteriorClipTolMm = 2.0;
        private const double SlabFloorMergeTolMm   = 25.0;
        private const double SlabMinSegmentMm      = 300.0;
        private const double SlabMinFinalSegmentMm = 50.0;
        private const double SlabWallCutoutTolMm   = 2.0;
        private const double GroundCandidateVerticalBandMm = 1000.0;
        private const string SlabCompactionRegionTypeName = "GALROLIA_SLAB_COMPACTION_V1";
        private const string SlabCompactionCommentMarker  = "GALROLIA_SLAB_COMPACTION_V1";
        private const double SlabCompactionLayerMm = 150.0;
        private const double SlabCompactionTotalMm = 300.0;
        private const double SlabCompactionMinBayMm = 50.0;
        private const double SlabCompactionMinCoverageMm = 50.0;
        private const double SlabCompactionProximityMm = 750.0;
        private const double SlabCompactionPlaneTolMm = 150.0;
        private const double SlabCompactionSolidMergeMm = 25.0;
        private const double SlabCompactionMinFoundationDepthMm = 500.0;
        private const byte SlabCompactionHatchGreyRgb = 150;

        /// <summary>
        /// Shared ground-slab entry. It writes an audit header, calls PlaceNativeSlabCompaction,
        /// and measures the graphics it created by the growth in slabPlaced. The four trailing
        /// flags are only written to the audit; none of them is passed to
        /// PlaceNativeSlabCompaction.
        /// </summary>
        private bool RunGroundSlabFromSelectedFloor(
            Document doc, View view, ViewAxes axes, Floor selectedGroundSlab, string mode, string selectionSource,
            ref int slabPlaced, ref int slabSkipped, out string coverageReport, out string sharedEngineAudit, out string failureReason,
            bool constrainExteriorToSelectedFloor = false, bool useSolidSegmentIntervals = false, bool useAllSectionWallsForCutouts = false, bool selectedFloorOnly = false)
        {
            coverageReport = "";
            sharedEngineAudit = "";
            failureReason = "";

            var audit = new System.Text.StringBuilder();
            audit.AppendLine("GROUND SLAB SHARED ENGINE AUDIT");
            audit.AppendLine("-------------------------------");
            audit.AppendLine("Section=" + (view == null ? "" : view.Name));
            audit.AppendLine("Mode=" + mode);
            // "0" stands for a missing floor so the audit line always has a value.
            audit.AppendLine("SelectedGroundSlabId=" + (selectedGroundSlab != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(selectedGroundSlab.Id).ToString() : "0"));
            string slabTypeName = "";
            // Any exception while reading the type name leaves it empty instead of stopping the
            // audit.
            try { if (selectedGroundSlab != null && selectedGroundSlab.FloorType != null) slabTypeName = selectedGroundSlab.FloorType.Name ?? ""; } catch { }
            audit.AppendLine("SelectedGroundSlabType=" + slabTypeName);
            audit.AppendLine("SelectionSource=" + selectionSource);
            audit.AppendLine("SharedEngineMethod=RunGroundSlabFromSelectedFloor->PlaceNativeSlabCompaction");
            audit.AppendLine("SharedEngineInvoked=yes");
            audit.AppendLine("FamilyResolutionMethod=none");
            audit.AppendLine("StretchableFamilyUsed=no");
            audit.AppendLine("LegacyFlagsIgnored=constrainExterior=" + (constrainExteriorToSelectedFloor ? "yes" : "no") +
                             ";solidIntervals=" + (useSolidSegmentIntervals ? "yes" : "no") +
                             ";allWallCutouts=" + (useAllSectionWallsForCutouts ? "yes" : "no") +
                             ";selectedFloorOnly=" + (selectedFloorOnly ? "yes" : "no"));

            // With missing inputs, both out strings carry the same audit text, and the method
            // returns false without placing anything.
            if (doc == null || view == null || axes == null || selectedGroundSlab == null)
            {
                failureReason = "MissingInputs";
                audit.AppendLine("GraphicsCreated=0");
                audit.AppendLine("CreatedElementIds=");
                audit.AppendLine("FailureReason=" + failureReason);
                sharedEngineAudit = audit.ToString().TrimEnd();
                coverageReport = sharedEngineAudit;
                return false;
            }

            int before = slabPlaced;
            PlaceNativeSlabCompaction(doc, view, axes, selectedGroundSlab, ref slabPlaced, ref slabSkipped, out coverageReport, out failureReason);
            // Counts are relative to the caller's running total. For example, slabPlaced going
            // from 2 to 5 records GraphicsCreated=3.
            int delta = slabPlaced - before;
            audit.AppendLine("GraphicsCreated=" + delta);
            audit.AppendLine("CreatedElementIds=");
            audit.AppendLine("FailureReason=" + failureReason);
            audit.AppendLine("SharedManualGroundSlabEngineUsed=yes");

            // The coverage report is appended to the audit unless it already contains the audit
            // text, so it is not repeated.
            if (!string.IsNullOrEmpty(coverageReport) && coverageReport.IndexOf(audit.ToString(), StringComparison.Ordinal) < 0)
                sharedEngineAudit = audit.ToString().TrimEnd() + "\n" + coverageReport.TrimEnd();
            else
                sharedEngineAudit = audit.ToString().TrimEnd();

            // Success needs both an empty failure reason and at least one new graphic. A run that
            // reports no failure but places nothing still returns false.
            return string.IsNullOrEmpty(failureReason) && delta > 0;
        }

        /// <summary>
        /// A family symbol must be active before Revit can place instances of it. Regenerating
        /// right after activation makes the symbol usable within the same transaction.
        /// </summary>
        private void Activate(Document doc, FamilySymbol symbol)
        {
            if (symbol != null && !symbol.IsActive)
            {
                symbol.Activate();
                doc.Regenerate();
            }
        }
        /// <summary>
        /// Pairs every wall visible in the view with every visible wall, floor, structural framing
        /// or generic model element. Wall-to-wall pairs are visited in both orders; the second
        /// visit is skipped because AreElementsJoined already reports the pair.
        /// </summary>
        private void JoinVisibleGeometry(Document doc, View view, ref int joined, ref int skipped)
        {
            var walls = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .ToList();

            // Category ids are compared by value against ids built from the four built-in
            // categories.
            var others = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .Where(e =>
                    e != null &&
                    e.Category != null &&
                    (e.Category.Id == new ElementId(BuiltInCategory.OST_Walls) ||
                     e.Category.Id == new ElementId(BuiltInCategory.OST_Floors) ||
                     e.Category.Id == new ElementId(BuiltInCategory.OST_StructuralFraming) ||
                     e.Category.Id == new ElementId(BuiltInCategory.OST_GenericModel)))
                .ToList();

            foreach (var wall in walls)
            {
                foreach (var other in others)
                {
                    if (other == null) { skipped++; continue; }
                    // A wall paired with itself is counted as skipped, not joined.
                    if (other.Id == wall.Id) { skipped++; continue; }
                    TryJoin(doc, wall, other, ref joined, ref skipped);
                }
            }
        }

        /// <summary>
        /// Joins two elements only when their model bounding boxes come within 100 mm of each other
        /// and they are not already joined. Any exception from the join, such as elements that
        /// cannot be joined, is counted as skipped.
        /// </summary>
        private void TryJoin(Document doc, Element a, Element b, ref int joined, ref int skipped)
        {
            try
            {
                var ba = a.get_BoundingBox(null);
                var bb = b.get_BoundingBox(null);
                if (ba == null || bb == null) { skipped++; return; }
                // Model-space boxes (null view) are used so the proximity test does not depend on
                // the view's crop.
                if (!BoxesTouch(ba, bb, MmToFeet(100.0))) { skipped++; return; }
                if (JoinGeometryUtils.AreElementsJoined(doc, a, b)) { skipped++; return; }
                JoinGeometryUtils.JoinGeometry(doc, a, b);
                joined++;
            }
            catch
            {
                skipped++;
            }
        }

        /// <summary>
        /// Axis-aligned overlap test with each box grown by tol on every axis. For example, with
        /// a.Max.X = 10 and b.Min.X = 10.2, a tol of 0.3 still counts as touching, but a tol of 0.1
        /// does not.
        /// </summary>
        private bool BoxesTouch(BoundingBoxXYZ a, BoundingBoxXYZ b, double tol)
        {
            if (a.Max.X + tol < b.Min.X) return false;
            if (b.Max.X + tol < a.Min.X) return false;
            if (a.Max.Y + tol < b.Min.Y) return false;
            if (b.Max.Y + tol < a.Min.Y) return false;
            if (a.Max.Z + tol < b.Min.Z) return false;
            if (b.Max.Z + tol < a.Min.Z) return false;
            return true;
        }

        /// <summary>
        /// Returns the centre of the floor's model bounding box, or null when the floor or its box
        /// is missing or reading it throws.
        /// </summary>
        private static XYZ GetFloorCentreWorld(Floor floor)
        {
            if (floor == null) return null;
            try
            {
                BoundingBoxXYZ bb = floor.get_BoundingBox(null);
                if (bb == null) return null;
                return (bb.Min + bb.Max) * 0.5;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a probe for one floor. It records level data and the bounding-box heights, clips
        /// the floor's span along the view's horizontal axis to the crop box, and marks the floor
        /// as crossing the cut when its depth range meets the section plane or the crop depth.
        /// Failure is empty only when the floor crosses.
        /// </summary>
        private SlabSegmentProbe AnalyzeFloorSegment(
            Document doc,
            View view,
            ViewAxes axes,
            Floor floor,
            double planeTol)
        {
            var p = new SlabSegmentProbe
            {
                FloorId    = floor != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(floor.Id) : 0L,
                LevelName  = "",
                LevelElevationFt = 0.0,
                BBoxMinZ   = 0.0,
                BBoxMaxZ   = 0.0,
                BBoxMidZ   = 0.0,
                ProjectedMin = 0.0,
                ProjectedMax = 0.0,
                PlaneCrossed = false,
                Failure    = "uninitialized"
            };

            if (floor == null || view == null || axes == null)
            {
                p.Failure = "missingInputs";
                return p;
            }

            try
            {
                var lvl = doc.GetElement(floor.LevelId) as Level;
                if (lvl != null)
                {
                    p.LevelName = lvl.Name ?? "";
                    p.LevelElevationFt = lvl.Elevation;
                }
            }
            catch { }

            BoundingBoxXYZ bb = null;
            // The view-specific box is tried first, with the model box as a fallback. Without
            // either box no distances can be measured.
            try { bb = floor.get_BoundingBox(view); } catch { }
            if (bb == null)
            {
                try { bb = floor.get_BoundingBox(null); } catch { }
            }
            if (bb == null)
            {
                p.Failure = "noBoundingBox";
                return p;
            }

            p.BBoxMinZ = bb.Min.Z;
            p.BBoxMaxZ = bb.Max.Z;
            p.BBoxMidZ = 0.5 * (bb.Min.Z + bb.Max.Z);

            XYZ viewOrigin = view.Origin;
            XYZ dir = view.ViewDirection.Normalize();

            // Start values are chosen so the first corner always sets both the minimum and the
            // maximum.
            double minPlaneDist = double.MaxValue;
            double maxPlaneDist = double.MinValue;

            var corners = new[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
            };

            for (int i = 0; i < corners.Length; ++i)
            {
                // Signed distance of each corner from the view origin along the view direction.
                // Zero lies on the cut plane.
                double pd = (corners[i] - viewOrigin).DotProduct(dir);
                if (pd < minPlaneDist) minPlaneDist = pd;
                if (pd > maxPlaneDist) maxPlaneDist = pd;
            }

            var proj = GetProjectedBox(bb, axes);
            p.ProjectedMin = proj.MinU;
            p.ProjectedMax = proj.MaxU;

            // These start unbounded, so when there is no active crop box the projected interval is
            // not clipped and the near-crop test is skipped.
            double cmin = double.MinValue;
            double cmax = double.MaxValue;
            double cminPar = double.MinValue;
            double cmaxPar = double.MaxValue;
            bool hasCrop = false;
            try
            {
                if (view.CropBoxActive && view.CropBox != null)
                {
                    hasCrop = true;
                    // Crop box corners are stored in the crop box's own coordinates. They are
                    // transformed to world space before being measured along the axes.
                    Transform t = view.CropBox.Transform;
                    var cb = view.CropBox;
                    var ccorners = new[]
                    {
                        t.OfPoint(new XYZ(cb.Min.X, cb.Min.Y, cb.Min.Z)),
                        t.OfPoint(new XYZ(cb.Min.X, cb.Min.Y, cb.Max.Z)),
                        t.OfPoint(new XYZ(cb.Min.X, cb.Max.Y, cb.Min.Z)),
                        t.OfPoint(new XYZ(cb.Min.X, cb.Max.Y, cb.Max.Z)),
                        t.OfPoint(new XYZ(cb.Max.X, cb.Min.Y, cb.Min.Z)),
                        t.OfPoint(new XYZ(cb.Max.X, cb.Min.Y, cb.Max.Z)),
                        t.OfPoint(new XYZ(cb.Max.X, cb.Max.Y, cb.Min.Z)),
                        t.OfPoint(new XYZ(cb.Max.X, cb.Max.Y, cb.Max.Z))
                    };
                    cmin = double.MaxValue; cmax = double.MinValue;
                    cminPar = double.MaxValue; cmaxPar = double.MinValue;
                    for (int i = 0; i < ccorners.Length; ++i)
                    {
                        // u is the position along axes.Right measured from axes.Origin, the same
                        // frame used for the floor's projected interval.
                        double u = (ccorners[i] - axes.Origin).DotProduct(axes.Right);
                        double planeDist = (ccorners[i] - viewOrigin).DotProduct(dir);
                        if (u < cmin) cmin = u;
                        if (u > cmax) cmax = u;
                        if (planeDist < cminPar) cminPar = planeDist;
                        if (planeDist > cmaxPar) cmaxPar = planeDist;
                    }
                    // Intersection of the floor's span with the crop's span. For example, a floor
                    // at 2..12 ft in a crop of 0..8 ft becomes 2..8 ft.
                    p.ProjectedMin = Math.Max(p.ProjectedMin, cmin);
                    p.ProjectedMax = Math.Min(p.ProjectedMax, cmax);
                }
            }
            catch { }

            // An empty or inverted interval means no part of the floor is horizontally visible, so
            // the plane tests are not run.
            if (p.ProjectedMax <= p.ProjectedMin + 1e-9)
            {
                p.Failure = "noVisibleHorizontalInterval";
                return p;
            }

            // Passes when the corners straddle the cut plane, widened by planeTol. For example,
            // corner distances from -0.5 to 0.3 pass with any tolerance of zero or more.
            bool midlinePasses   = (minPlaneDist <= planeTol) && (maxPlaneDist >= -planeTol);
            bool nearCropPasses  = false;
            if (hasCrop)
            {
                // Passes when the floor's depth range overlaps the crop's depth range widened by
                // planeTol on both sides.
                nearCropPasses = (maxPlaneDist >= cminPar - planeTol) && (minPlaneDist <= cmaxPar + planeTol);
            }

            if (midlinePasses || nearCropPasses)
            {
                p.PlaneCrossed = true;
                p.Failure = "";
            }
            else
            {
                p.PlaneCrossed = false;
                p.Failure = "outsideSectionCutDepth";
            }

            return p;
        }

        /// <summary>
        /// Merges intervals that overlap or lie within mergeTol of each other. It expects raw to be
        /// sorted by MinU, because each item is compared only with the interval being built. For
        /// example, [0,1], [1.05,2], [3,4] with a tolerance of 0.1 give [0,2] and [3,4]. New
        /// interval objects are created, so the items in raw are not changed.
        /// </summary>
        private static List<SupportInterval> MergeSupportIntervals(List<SupportInterval> raw, double mergeTol)
        {
            var merged = new List<SupportInterval>();
            if (raw == null || raw.Count == 0) return merged;
            var first = new SupportInterval { MinU = raw[0].MinU, MaxU = raw[0].MaxU };
            var current = first;
            for (int i = 1; i < raw.Count; ++i)
            {
                var next = raw[i];
                if (next.MinU <= current.MaxU + mergeTol)
                {
                    if (next.MaxU > current.MaxU) current.MaxU = next.MaxU;
                }
                else
                {
                    merged.Add(current);
                    current = new SupportInterval { MinU = next.MinU, MaxU = next.MaxU };
                }
            }
            merged.Add(current);
            return merged;
        }

        /// <summary>
        /// Returns the parts of the slab span not covered by merged supports, each tagged with
        /// where it lies. Supports that extend past the slab ends are not clipped. For example, a
        /// slab 0..10 with supports [2,4] and [6,10] gives [0,2] edgeLeft and [4,6]
        /// betweenSupports, with no right gap.
        /// </summary>
        private static List<GapBuild> BuildComplementGaps(double slabMinU, double slabMaxU, List<SupportInterval> merged)
        {
            var gaps = new List<GapBuild>();
            // With no supports, the whole slab span becomes one gap, tagged edgeLeft.
            if (merged == null || merged.Count == 0)
            {
                gaps.Add(new GapBuild { MinU = slabMinU, MaxU = slabMaxU, Reason = "edgeLeft" });
                return gaps;
            }

            // The 1e-12 margin keeps rounding noise from creating zero-width edge gaps.
            if (merged[0].MinU > slabMinU + 1e-12)
            {
                gaps.Add(new GapBuild { MinU = slabMinU, MaxU = merged[0].MinU, Reason = "edgeLeft" });
            }

            for (int i = 0; i < merged.Count - 1; ++i)
            {
                gaps.Add(new GapBuild { MinU = merged[i].MaxU, MaxU = merged[i + 1].MinU, Reason = "betweenSupports" });
            }

            var last = merged[merged.Count - 1];
            if (last.MaxU < slabMaxU - 1e-12)
            {
                gaps.Add(new GapBuild { MinU = last.MaxU, MaxU = slabMaxU, Reason = "edgeRight" });
            }

            return gaps;
        }

        /// <summary>
        /// Formats intervals in millimetres with at most one decimal, for example
        /// "[0..609.6],[914.4..1219.2]". An empty or null list prints "(none)".
        /// </summary>
        private static string FormatIntervalsMm(List<SupportInterval> intervals)
        {
            if (intervals == null || intervals.Count == 0) return "(none)";
            var parts = new List<string>();
            for (int i = 0; i < intervals.Count; ++i)
                parts.Add("[" + FeetToMmStatic(intervals[i].MinU).ToString("0.#") + ".." +
                          FeetToMmStatic(intervals[i].MaxU).ToString("0.#") + "]");
            return string.Join(",", parts);
        }

        /// <summary>
        /// Exact conversion: one foot is 304.8 mm.
        /// </summary>
        private static double FeetToMmStatic(double ft) { return ft * 304.8; }
        private double FeetToMm(double ft) { return ft * 304.8; }

        /// <summary>
        /// Hides section / elevation viewer markers shown in the enhanced section view.
        /// Hiding is per-view. Safe to call multiple times.
        /// </summary>
        private static void HideSectionSymbolsInsideEnhancedSection(Document doc, View view, out string report)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("SECTION SYMBOL CLEANUP");
            sb.AppendLine("----------------------");
            sb.AppendLine("view=" + (view == null ? "" : view.Name));

            BuiltInCategory[] symbolCats = new BuiltInCategory[]
            {
                BuiltInCategory.OST_Sections,
                BuiltInCategory.OST_Elev,
                BuiltInCategory.OST_ReferenceViewer,
                BuiltInCategory.OST_ReferenceViewerSymbol,
                BuiltInCategory.OST_ElevationMarks,
                BuiltInCategory.OST_Viewers
            };

            // The id set removes duplicates across categories, since the same marker can be
            // returned by more than one category filter.
            var toHide = new List<ElementId>();
            var idsSeen = new List<string>();
            var unique = new HashSet<long>();
            int skipped = 0;
            string failureReason = string.Empty;
            for (int i = 0; i < symbolCats.Length; i++)
            {
                try
                {
                    // Each category has its own try, so a collector failure for one category is
                    // recorded and the remaining categories are still scanned.
                    IList<Element> candidates = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(symbolCats[i])
                        .WhereElementIsNotElementType()
                        .ToElements();
                    for (int j = 0; j < candidates.Count; j++)
                    {
                        Element e = candidates[j];
                        if (e == null) continue;
                        if (!IsSafeSectionOrElevationMarker(e))
                        {
                            skipped++;
                            continue;
                        }
                        long key = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(e.Id);
                        if (!unique.Add(key)) continue;
                        toHide.Add(e.Id);
                        idsSeen.Add(key.ToString() + ":" + e.GetType().Name + ":" + (e.Category != null ? e.Category.Name : ""));
                    }
                }
                catch (Exception ex)
                {
                    if (!string.IsNullOrEmpty(failureReason)) failureReason += ";";
                    failureReason += symbolCats[i].ToString() + ":" + ex.GetType().Name;
                }
            }

            int hidden = 0;
            if (toHide.Count > 0)
            {
                // Each candidate is re-fetched and checked with CanBeHidden before the single
                // HideElements call, so elements that cannot be hidden in this view are counted as
                // skipped.
                try
                {
                    var safeHide = new List<ElementId>();
                    for (int i = 0; i < toHide.Count; i++)
                    {
                        Element e = doc.GetElement(toHide[i]);
                        if (e == null || !e.CanBeHidden(view))
                        {
                            skipped++;
                            continue;
                        }
                        safeHide.Add(toHide[i]);
                    }
                    if (safeHide.Count > 0)
                    {
                        view.HideElements(safeHide);
                        hidden = safeHide.Count;
                    }
                }
                catch (Exception ex)
                {
                    // A HideElements failure replaces any earlier per-category failure text
                    // instead of being appended to it.
                    failureReason = "HideElements:" + ex.GetType().Name + ":" + ex.Message;
                }
            }

            sb.AppendLine("candidateCount=" + toHide.Count);
            sb.AppendLine("hiddenCount=" + hidden);
            sb.AppendLine("skippedCount=" + skipped);
            sb.AppendLine("candidateIds=" + (idsSeen.Count == 0 ? "(none)" : string.Join(";", idsSeen)));
            sb.AppendLine("failureReason=" + failureReason);
            report = sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns true only for elements in the six viewer and marker categories that the cleanup
        /// collects. The listed model, annotation and datum categories, and every other category,
        /// return false.
        /// </summary>
        private static bool IsSafeSectionOrElevationMarker(Element e)
        {
            if (e == null || e.Category == null) return false;
            long cat = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(e.Category.Id);
            if (cat == (long)BuiltInCategory.OST_Levels ||
                cat == (long)BuiltInCategory.OST_Matchline ||
                cat == (long)BuiltInCategory.OST_Grids ||
                cat == (long)BuiltInCategory.OST_PlanRegion ||
                cat == (long)BuiltInCategory.OST_Rooms ||
                cat == (long)BuiltInCategory.OST_RoomTags ||
                cat == (long)BuiltInCategory.OST_TextNotes ||
                cat == (long)BuiltInCategory.OST_Dimensions ||
                cat == (long)BuiltInCategory.OST_DetailComponents ||
                cat == (long)BuiltInCategory.OST_GenericAnnotation ||
                cat == (long)BuiltInCategory.OST_Walls ||
                cat == (long)BuiltInCategory.OST_Floors ||
                cat == (long)BuiltInCategory.OST_Roofs)
            {
                return false;
            }
            if (cat == (long)BuiltInCategory.OST_Sections ||
                cat == (long)BuiltInCategory.OST_Elev ||
                cat == (long)BuiltInCategory.OST_ReferenceViewer ||
                cat == (long)BuiltInCategory.OST_ReferenceViewerSymbol ||
                cat == (long)BuiltInCategory.OST_ElevationMarks ||
                cat == (long)BuiltInCategory.OST_Viewers)
                return true;
            return false;
        }

        /// <summary>True if this element is one of Revit's section /
        /// elevation viewer markers.</summary>
        private static bool IsSectionOrReferenceViewerAnnotation(Element e)
        {
            return IsSafeSectionOrElevationMarker(e);
        }
    }
}
