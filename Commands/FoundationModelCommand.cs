/*
 * Builds strip foundations under the straight, non-curtain walls whose base constraint is the
 * lowest eligible architectural plan level. Walls thicker than the 115 mm threshold plus 1 mm
 * tolerance each get a foundation wall of the same type and plan line, and a footing hosted on
 * that foundation wall. The foundation wall is hosted on a site/NGL level when one can be found by
 * name, or else on that architectural level, and runs from a chosen depth below the host level up
 * to the source wall's base. Created walls and footings carry marker text in their Comments
 * parameter, so later runs can find them on the same plan line and then reuse, correct, or delete
 * them. All edits happen in one transaction with a sub-transaction per wall. The command then
 * joins each source and foundation wall pair and builds key=value diagnostics, and the footing
 * type and depth are kept in static fields as defaults for the next dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Shared.Licensing;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Manual transaction mode is required because ExecuteOneClickStrip opens its own Transaction
    /// and per-wall SubTransactions, which the platform only allows when the command does not run
    /// inside an automatic transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FoundationModelCommand : IExternalCommand
    {
        /// <summary>
        /// Used when the session depth or a requested depth is below 50 mm. It is the dialog's
        /// fallback default and the replacement value in ExecuteOneClickStrip.
        /// </summary>
        private const double DefaultFoundationDepthMm = 800.0;
        /// <summary>
        /// A foundation wall shorter than this is not created, and the source wall is counted as
        /// failed. The same 100 mm value is also used as the bounding-box touch tolerance when
        /// joining walls.
        /// </summary>
        private const double MinFoundationWallHeightMm = 100.0;
        /// <summary>
        /// Allowed difference in both base and top elevation before an existing foundation wall
        /// counts as already correctly placed. It is converted to feet before comparing.
        /// </summary>
        private const double ElevationMatchTolMm = 10.0;
        /// <summary>
        /// Together with WallWidthToleranceMm this sets the qualification cutoff. A wall must be
        /// strictly wider than 116 mm, so 115 mm and 116 mm walls are excluded and 120 mm walls
        /// qualify.
        /// </summary>
        private const double FoundationWallThresholdMm = 115.0;
        private const double WallWidthToleranceMm = 1.0;
        /// <summary>
        /// Marker text written into the Comments parameter of created foundation walls and
        /// footings. The legacy values are still recognised when searching, but only the current
        /// values are ever written.
        /// </summary>
        private const string FoundationWallComment = "GALROLIA_FOUNDATION_WALL";
        private const string FoundationWallCommentLegacy = "AI_FOUNDATION_WALL";
        private const string FootingComment = "GALROLIA_FOOTING";
        private const string FootingCommentLegacy = "AI_FOOTING";

        /// <summary>Remembers footing type and depth for the remainder of the Revit process.</summary>
        private static ElementId s_sessionFootingTypeId = ElementId.InvalidElementId;
        /// <summary>
        /// Session defaults survive between command runs until the process exits. They are
        /// overwritten only after a run reaches the point where at least one wall qualifies, so
        /// cancelled or early-failing runs leave the previous defaults in place.
        /// </summary>
        private static double s_sessionDepthBelowSiteMm = DefaultFoundationDepthMm;

        /// <summary>
        /// Entry point called by the platform. The license check comes first, and an unlicensed
        /// document returns Cancelled with a message without touching the model.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!GalroLiaLicenseGate.EnsureLicensed(commandData))
            {
                message = "GalroLia is not licensed.";
                return Result.Cancelled;
            }

            return ExecuteLicensed(commandData, ref message, elements);
        }

        /// <summary>
        /// Manual dialog path. It resolves the architectural base level and the host level, then
        /// checks that footing types and qualifying walls exist. Only then does it show the
        /// settings dialog and hand off to ExecuteOneClickStrip, which repeats the level and wall
        /// work inside its own transaction.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData);
            Document doc = uidoc.Document;

            try
            {
                // Picks the lowest-elevation eligible, non-site floor plan level. If nothing
                // resolves, the command cancels before any dialog or model change, so walls are
                // never gathered from every base elevation in the document.
                if (!TryResolveManualFoundationTargetBaseLevel(
                        doc,
                        out Level architecturalBaseLevel,
                        out string manSel,
                        out string manErr)
                    || architecturalBaseLevel == null)
                {
                    TaskDialog.Show(
                        "GALROLIA — STRIP FOUNDATIONS",
                        "FoundationTargetBaseLevelResolved=no\n\nNo eligible architectural floor-plan level could be resolved.\nStrip foundations will not use document-wide wall base elevations.");
                    return Result.Cancelled;
                }

                // Resolved here only to show an early error and to pass into the dialog.
                // ExecuteOneClickStrip resolves the host level again from the document.
                if (!TryResolveFoundationHostLevel(
                        doc,
                        architecturalBaseLevel,
                        out Level siteLevel,
                        out string hostSourceMan,
                        out bool explicitSiteMan,
                        out string hostErrMan)
                    || siteLevel == null)
                {
                    TaskDialog.Show(
                        "GALROLIA — STRIP FOUNDATIONS",
                        string.IsNullOrEmpty(hostErrMan) ? "Foundation host Level could not be resolved." : hostErrMan);
                    return Result.Cancelled;
                }

                // Collects every wall foundation type, sorted by name so the dropdown order is
                // stable. A null Name sorts as an empty string and comes first.
                List<WallFoundationType> footingTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(WallFoundationType))
                    .Cast<WallFoundationType>()
                    .Where(d => d != null)
                    .OrderBy(d => d.Name ?? string.Empty)
                    .ToList();

                // With no wall foundation type, a footing can never be created, so this returns
                // Failed rather than Cancelled.
                if (footingTypes.Count == 0)
                {
                    TaskDialog.Show("GALROLIA — STRIP FOUNDATIONS", "No wall foundation type found in this project.");
                    return Result.Failed;
                }

                // This pre-check keeps the user from being asked for settings when nothing
                // qualifies. The counts it reports here appear only in this early message.
                List<Wall> allAutoWalls = CollectAutomaticBaseWalls(
                    doc,
                    architecturalBaseLevel.Id,
                    out int wallsWithMatchingBaseConstraint,
                    out int otherBaseConstraintWallsIgnored);
                WallClassificationResult classification = ClassifySelectedWalls(allAutoWalls);
                if (classification.Qualified.Count == 0)
                {
                    TaskDialog.Show(
                        "GALROLIA — STRIP FOUNDATIONS",
                        "No automatic base walls thicker than 115 mm qualify for strip foundations.\n\n" +
                        "FoundationTargetBaseLevel=" + architecturalBaseLevel.Name + "\n" +
                        "CandidateBaseWalls=" + allAutoWalls.Count +
                        "\nWallsWithMatchingBaseConstraint=" + wallsWithMatchingBaseConstraint);
                    return Result.Cancelled;
                }

                // Cancel, a closed dialog, or a non-type selection all end the command as
                // Cancelled without changes.
                if (!TryShowFoundationSettingsDialog(footingTypes, classification, siteLevel, out var settings)
                    || settings == null
                    || settings.FootingType == null)
                {
                    return Result.Cancelled;
                }

                OneClickStripResult oneClickStrip;
                // oneClickMode is false and the resolution label is fixed. Both values, and the
                // plan summary, only feed the diagnostic text stored on the result.
                Result stripRun = ExecuteOneClickStrip(
                    doc,
                    settings.FootingType.Id,
                    settings.DepthBelowSiteMm,
                    architecturalBaseLevel.Id,
                    false,
                    manSel,
                    "ManualLowestEligibleArchitecturalLevel",
                    out oneClickStrip);

                if (stripRun == Result.Succeeded)
                {
                    // The visibility update and the completion toast run only for interactive use.
                    // In silent runs ExecuteOneClickStrip shows its own summary instead.
                    if (!GalroLiaOneClickContext.SilentExecution)
                    {
                        // Section visibility is best-effort. Any exception is swallowed, so a
                        // visibility problem never turns a successful foundation run into a
                        // failure.
                        try
                        {
                            List<ViewSection> vis = new List<ViewSection>();
                            List<GalroLiaOneClickPreflight.SectionCandidate> secs =
                                GalroLiaOneClickPreflight.DiscoverArchitecturalSections(doc);
                            for (int i = 0; i < secs.Count; i++)
                            {
                                // Only candidates flagged as architectural that carry an actual
                                // section view are passed on. Null entries and non-architectural
                                // sections are dropped.
                                if (secs[i] != null && secs[i].IsArchitectural && secs[i].Section != null)
                                    vis.Add(secs[i].Section);
                            }

                            GalroLiaFoundationSectionVisibility.ApplyToSelectedSections(doc, vis);
                        }
                        catch
                        {
                            /* best-effort */
                        }

                        GalroLiaUi.ShowTransient("Strip foundations complete");
                    }
                }
                else if (!GalroLiaOneClickContext.SilentExecution)
                {
                    // The result's FailureReason is preferred. When it is empty, the text falls
                    // back to the incoming message, which may itself be empty.
                    GalroLiaUi.ShowFailure(
                        "GALROLIA — STRIP FOUNDATIONS",
                        "Could not create strip foundations.\n" +
                        (oneClickStrip != null && !string.IsNullOrEmpty(oneClickStrip.FailureReason)
                            ? oneClickStrip.FailureReason
                            : message ?? ""));
                }

                return stripRun;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // The short message goes back to the platform, while the full exception text,
                // including the stack, is shown to the user.
                message = ex.Message;
                TaskDialog.Show("GALROLIA — STRIP FOUNDATIONS", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Strict comparison against 116 mm. A 116.0 mm wall fails and a 116.5 mm wall passes.
        /// </summary>
        private static bool WallQualifiesForFoundation(double wallWidthMm)
        {
            return wallWidthMm > FoundationWallThresholdMm + WallWidthToleranceMm;
        }

        /// <summary>
        /// Uses the type's Width in internal feet converted to millimetres, for example 0.5 ft
        /// gives 152.4 mm. Without a wall or type the width is 0, which never qualifies.
        /// </summary>
        private static double GetWallWidthMm(Wall wall)
        {
            if (wall == null || wall.WallType == null)
                return 0;
            return wall.WallType.Width * 304.8;
        }

        /// <summary>
        /// Sorts walls into three lists. Qualified walls are straight and wider than the threshold;
        /// NonQualifying walls are straight but too thin, and their earlier foundations may be
        /// removed; Skipped walls are null, have no type, or are not straight lines. Order within
        /// each list follows the input order.
        /// </summary>
        private WallClassificationResult ClassifySelectedWalls(List<Wall> selectedWalls)
        {
            WallClassificationResult result = new WallClassificationResult();
            if (selectedWalls == null)
                return result;

            for (int i = 0; i < selectedWalls.Count; i++)
            {
                Wall? wall = selectedWalls[i];
                if (wall == null || wall.WallType == null)
                {
                    // Null entries are added to Skipped as-is, so Skipped can contain null
                    // references.
                    result.Skipped.Add(wall!);
                    continue;
                }

                LocationCurve? locationCurve = wall.Location as LocationCurve;
                // Only straight walls are accepted, because the plan-line matching for existing
                // foundation walls compares Line endpoints.
                if (locationCurve == null || !(locationCurve.Curve is Line))
                {
                    result.Skipped.Add(wall);
                    continue;
                }

                if (!WallQualifiesForFoundation(GetWallWidthMm(wall)))
                {
                    result.NonQualifying.Add(wall);
                    continue;
                }

                result.Qualified.Add(wall);
            }

            // Width summaries are stored on the result for both qualifying and non-qualifying
            // walls. Skipped walls are not summarised.
            result.QualifyingWidthSummary = BuildWallWidthSummary(result.Qualified);
            result.NonQualifyingWidthSummary = BuildWallWidthSummary(result.NonQualifying);
            return result;
        }

        /// <summary>
        /// Groups walls by width rounded to whole millimetres and prints one line per width in
        /// ascending order. For example, widths 230, 230 and 150 give "150 mm walls: 1" then "230
        /// mm walls: 2". Null input gives an empty string.
        /// </summary>
        private static string BuildWallWidthSummary(IEnumerable<Wall> walls)
        {
            if (walls == null)
                return string.Empty;

            var counts = new Dictionary<int, int>();
            foreach (Wall? wall in walls)
            {
                if (wall == null || wall.WallType == null)
                    continue;
                // Rounds half away from zero, so 229.5 mm becomes 230 mm and walls that differ by
                // a fraction fall into the same group.
                int widthMm = (int)System.Math.Round(GetWallWidthMm(wall), MidpointRounding.AwayFromZero);
                if (!counts.ContainsKey(widthMm))
                    counts[widthMm] = 0;
                counts[widthMm]++;
            }

            var widths = counts.Keys.ToList();
            widths.Sort();
            var sb = new StringBuilder();
            for (int i = 0; i < widths.Count; i++)
            {
                int width = widths[i];
                sb.AppendLine(width + " mm walls: " + counts[width]);
            }

            // TrimEnd drops the newline after the last entry. An empty set of walls produces an
            // empty string.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Builds and shows a modal WinForms dialog with a footing type dropdown and a depth
        /// spinner. It returns true only when OK was pressed and a WallFoundationType is selected,
        /// and settings holds the chosen type and depth.
        /// </summary>
        private bool TryShowFoundationSettingsDialog(
            List<WallFoundationType> footingTypes,
            WallClassificationResult classification,
            Level siteLevel,
            out ManualSettings? settings)
        {
            // settings is cleared first, so every early return leaves it null.
            settings = null;
            if (footingTypes == null || footingTypes.Count == 0 || classification == null)
                return false;

            // The using block disposes the form and the controls it owns once the dialog closes,
            // after the selected values have been read.
            using (System.Windows.Forms.Form form = new System.Windows.Forms.Form())
            {
                form.Text = "GALROLIA — STRIP FOUNDATIONS";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.ClientSize = new System.Drawing.Size(460, 220);
                form.Font = new System.Drawing.Font("Segoe UI", 9.0f);

                // y is a running vertical cursor. Each control is placed at the current y, which
                // then advances by a fixed step, so reordering controls means moving their y
                // increments with them.
                int y = 16;

                Label l1 = new Label();
                l1.Text = "Strip Footing Size / Type:";
                l1.Location = new System.Drawing.Point(12, y);
                l1.AutoSize = true;
                y += 22;

                System.Windows.Forms.ComboBox cmb = new System.Windows.Forms.ComboBox();
                cmb.DropDownStyle = ComboBoxStyle.DropDownList;
                cmb.Location = new System.Drawing.Point(12, y);
                cmb.Width = 420;
                // Defaults to the first (alphabetical) type. The last session type is preselected
                // only if it is still present in the list, so a deleted type quietly falls back to
                // index 0.
                int selectedIndex = 0;
                for (int i = 0; i < footingTypes.Count; i++)
                {
                    cmb.Items.Add(footingTypes[i]);
                    if (s_sessionFootingTypeId != null && s_sessionFootingTypeId != ElementId.InvalidElementId &&
                        footingTypes[i].Id == s_sessionFootingTypeId)
                        selectedIndex = i;
                }
                // The items hold the WallFoundationType objects themselves, and DisplayMember
                // makes the list show their Name, which is why SelectedItem can be cast back to
                // the type later.
                cmb.DisplayMember = "Name";
                cmb.SelectedIndex = selectedIndex;
                y += 36;

                Label l2 = new Label();
                l2.Text = "Depth to underside below Site Level (mm):";
                l2.Location = new System.Drawing.Point(12, y);
                l2.AutoSize = true;
                y += 22;

                NumericUpDown nud = new NumericUpDown();
                nud.Location = new System.Drawing.Point(12, y);
                nud.Width = 120;
                // The spinner accepts 50 to 5000 mm in steps of 50, with no decimals.
                nud.Minimum = 50;
                nud.Maximum = 5000;
                nud.Increment = 50;
                nud.DecimalPlaces = 0;
                // The session depth is clamped into the spinner range before Value is assigned,
                // because NumericUpDown rejects values outside Minimum and Maximum. For example,
                // 30 mm is replaced with 800 mm and 6000 mm with 5000 mm.
                double depthDefault = s_sessionDepthBelowSiteMm;
                if (depthDefault < 50.0)
                    depthDefault = DefaultFoundationDepthMm;
                if (depthDefault > 5000.0)
                    depthDefault = 5000.0;
                nud.Value = (decimal)depthDefault;
                y += 40;

                Button btnOk = new Button();
                btnOk.Text = "CREATE FOUNDATIONS";
                btnOk.DialogResult = DialogResult.OK;
                btnOk.Location = new System.Drawing.Point(180, y);
                btnOk.Width = 150;

                Button btnCancel = new Button();
                btnCancel.Text = "CANCEL";
                btnCancel.DialogResult = DialogResult.Cancel;
                btnCancel.Location = new System.Drawing.Point(340, y);
                btnCancel.Width = 90;

                // The client height is recomputed from the final cursor, so the buttons sit 50
                // pixels above the bottom edge whatever the number of rows.
                form.ClientSize = new System.Drawing.Size(460, y + 50);
                form.Controls.Add(l1);
                form.Controls.Add(cmb);
                form.Controls.Add(l2);
                form.Controls.Add(nud);
                form.Controls.Add(btnOk);
                form.Controls.Add(btnCancel);
                // Enter triggers the create button and Escape triggers cancel.
                form.AcceptButton = btnOk;
                form.CancelButton = btnCancel;

                if (form.ShowDialog() != DialogResult.OK)
                    return false;

                settings = new ManualSettings();
                // The depth is taken as typed. The 50 mm minimum rule is applied again in
                // ExecuteOneClickStrip.
                settings.FootingType = cmb.SelectedItem as WallFoundationType;
                settings.DepthBelowSiteMm = (double)nud.Value;
                return settings.FootingType != null;
            }
        }

        /// <summary>
        /// When a wall no longer qualifies, removes the marked foundation wall on its plan line
        /// together with its marked footings. Both counters end as 0 or 1: removed is 1 after a
        /// successful delete, and unmarkedPreserved is 1 when deletion was skipped because an
        /// unmarked footing hosts that wall.
        /// </summary>
        private void TryRemoveAiFoundationForExcludedWall(
            Document doc,
            Wall sourceWall,
            out int removed,
            out int unmarkedPreserved)
        {
            removed = 0;
            unmarkedPreserved = 0;
            if (doc == null || sourceWall == null)
                return;

            // Only a wall carrying a foundation-wall marker on the same plan line is considered,
            // so foundation walls that were not created by this code are never touched.
            Wall? aiWall = FindExistingAiFoundationWallOnPlanLine(doc, sourceWall);
            if (aiWall == null)
                return;

            bool hasUnmarkedFootings = false;
            var markedFootings = new List<WallFoundation>();
            List<WallFoundation> allFootings = new FilteredElementCollector(doc)
                .OfClass(typeof(WallFoundation))
                .Cast<WallFoundation>()
                .ToList();
            // Scans every footing in the document and keeps those hosted by the found foundation
            // wall. Footings whose host check throws are ignored.
            for (int i = 0; i < allFootings.Count; i++)
            {
                WallFoundation footing = allFootings[i];
                try
                {
                    if (footing.WallId != aiWall.Id)
                        continue;

                    if (HasFootingMarker(footing))
                        markedFootings.Add(footing);
                    else
                        hasUnmarkedFootings = true;
                }
                catch
                {
                }
            }

            // Any unmarked footing on the wall blocks the whole removal, so a footing not created
            // by this code is never deleted and never left without a host.
            if (hasUnmarkedFootings)
            {
                unmarkedPreserved++;
                return;
            }

            // Marked footings and the foundation wall go into one Delete call. If it throws,
            // nothing is counted as removed and the walls stay as they were.
            var deleteIds = new List<ElementId>();
            for (int i = 0; i < markedFootings.Count; i++)
                deleteIds.Add(markedFootings[i].Id);
            deleteIds.Add(aiWall.Id);

            try
            {
                doc.Delete(deleteIds);
                removed++;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds a single site or ground datum level by name. It returns true with a level when
        /// exactly one match exists in the highest-priority non-empty group, false with an error
        /// when that group holds several levels, and false with a null error when no name matches.
        /// </summary>
        private bool TryResolveExplicitSiteGroundLevel(Document doc, out Level? siteLevel, out string? errorMessage)
        {
            siteLevel = null;
            errorMessage = null;

            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .Where(l => l != null)
                .ToList();
            if (levels.Count == 0)
            {
                errorMessage = "No Level elements were found.";
                return false;
            }

            var siteCandidates = new List<Level>();
            var siteLevelCandidates = new List<Level>();
            var siteGenericCandidates = new List<Level>();
            var nglCandidates = new List<Level>();
            var naturalGroundCandidates = new List<Level>();
            var externalGroundCandidates = new List<Level>();

            foreach (Level level in levels)
            {
                // Names are upper-cased with the invariant culture and then matched ordinally,
                // which makes every phrase test case-insensitive.
                string name = (level.Name ?? string.Empty).ToUpperInvariant();
                // Levels that read as a ground floor are excluded. "Ground Floor Site" is excluded
                // because it contains "GROUND FLOOR", while "Ground Site Floor" is kept because
                // SITE blocks the second test.
                bool isGroundFloor =
                    name.IndexOf("GROUND FLOOR", StringComparison.Ordinal) >= 0 ||
                    (name.IndexOf("GROUND", StringComparison.Ordinal) >= 0 &&
                     name.IndexOf("FLOOR", StringComparison.Ordinal) >= 0 &&
                     name.IndexOf("SITE", StringComparison.Ordinal) < 0 &&
                     name.IndexOf("NGL", StringComparison.Ordinal) < 0);
                if (isGroundFloor)
                    continue;

                // The else-if chain puts each level into at most one group, chosen by the first
                // phrase it contains. "Site Level NGL" lands in the SITE LEVEL group, not the NGL
                // group.
                if (name.IndexOf("SITE PLAN", StringComparison.Ordinal) >= 0) siteCandidates.Add(level);
                else if (name.IndexOf("SITE LEVEL", StringComparison.Ordinal) >= 0) siteLevelCandidates.Add(level);
                else if (name.IndexOf("SITE", StringComparison.Ordinal) >= 0) siteGenericCandidates.Add(level);
                else if (name.IndexOf("NGL", StringComparison.Ordinal) >= 0) nglCandidates.Add(level);
                else if (name.IndexOf("NATURAL GROUND", StringComparison.Ordinal) >= 0) naturalGroundCandidates.Add(level);
                else if (name.IndexOf("EXTERNAL GROUND", StringComparison.Ordinal) >= 0) externalGroundCandidates.Add(level);
            }

            // The array order is the priority order: SITE PLAN, SITE LEVEL, any SITE, NGL, NATURAL
            // GROUND, EXTERNAL GROUND.
            var buckets = new[]
            {
                siteCandidates,
                siteLevelCandidates,
                siteGenericCandidates,
                nglCandidates,
                naturalGroundCandidates,
                externalGroundCandidates
            };

            // Empty groups are passed over. The first non-empty group decides, so two SITE PLAN
            // levels produce an ambiguity error even if a single NGL level exists.
            foreach (var bucket in buckets)
            {
                if (bucket.Count == 1)
                {
                    siteLevel = bucket[0];
                    return true;
                }
                if (bucket.Count > 1)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine("Multiple Site Level candidates were found. Foundations were not created.");
                    sb.AppendLine("Please keep only one Site Level (or rename unambiguously) and run again.");
                    sb.AppendLine();
                    foreach (Level level in bucket)
                    {
                        // Each ambiguous candidate is listed with its elevation converted from
                        // feet to millimetres and rounded to a whole number.
                        sb.AppendLine("- " + (level.Name ?? "(unnamed)") + " @ " + Math.Round(ToMm(level.Elevation), 0) + " mm");
                    }
                    errorMessage = sb.ToString();
                    return false;
                }
            }

            // A null error with false means nothing matched, which callers treat differently from
            // an ambiguity error.
            errorMessage = null;
            return false;
        }

        /// <summary>Foundation/footing host Level: explicit SITE/NGL/Ground when present; otherwise the architectural base Level (never World Zero for fallback ground).</summary>
        private bool TryResolveFoundationHostLevel(
            Document doc,
            Level architecturalBaseLevel,
            out Level? hostLevel,
            out string? hostSource,
            out bool explicitSiteFound,
            out string? errorMessage)
        {
            hostLevel = null;
            hostSource = "";
            explicitSiteFound = false;
            errorMessage = null;

            if (TryResolveExplicitSiteGroundLevel(doc, out Level? explicitSite, out string? explicitErr))
            {
                if (explicitSite != null)
                {
                    hostLevel = explicitSite;
                    hostSource = "ExplicitSiteGroundLevel";
                    explicitSiteFound = true;
                    return true;
                }
            }
            else if (!string.IsNullOrEmpty(explicitErr) &&
                     explicitErr.IndexOf("Multiple Site Level", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                errorMessage = explicitErr;
                return false;
            }

            if (SiteGroundHelper.TryFindPreferredSiteDatumLevel(
                    doc,
                    out Level? helperSite,
                    out SiteGroundHelper.GroundElevationSource helperSource) && helperSite != null)
            {
                // A level found by the helper is used only when its source is Site or Ngl. Any
                // other source is ignored, and the architectural base level is used instead.
                if (helperSource == SiteGroundHelper.GroundElevationSource.Site ||
                    helperSource == SiteGroundHelper.GroundElevationSource.Ngl)
                {
                    hostLevel = helperSite;
                    hostSource = "ExplicitSiteGroundLevel";
                    explicitSiteFound = true;
                    return true;
                }
            }

            if (architecturalBaseLevel != null)
            {
                hostLevel = architecturalBaseLevel;
                hostSource = "ArchitecturalBaseLevelFallback";
                explicitSiteFound = false;
                return true;
            }

            errorMessage =
                "No foundation host Level could be resolved.\nNo explicit SITE/NGL level and no architectural base level.";
            return false;
        }

        /// <summary>
        /// Wraps the name-based search and adds guidance text when nothing matched, while an
        /// ambiguity or no-levels message from the search is kept unchanged. The out level is
        /// forced to null on failure.
        /// </summary>
        private bool TryResolveSiteLevel(Document doc, out Level? siteLevel, out string? errorMessage)
        {
            if (TryResolveExplicitSiteGroundLevel(doc, out siteLevel, out errorMessage))
                return true;
            if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage =
                    "No reliable Site Level was found.\n\n" +
                    "Create or rename a level whose name contains one of:\n" +
                    "SITE PLAN, SITE LEVEL, SITE, NGL, NATURAL GROUND, or EXTERNAL GROUND.\n\n" +
                    "GROUND FLOOR levels are not accepted as Site Level.";
            }
            siteLevel = null;
            return false;
        }

        /// <summary>
        /// The absolute base in internal feet is the base-constraint level elevation plus the base
        /// offset. A missing level counts as elevation 0 and a missing offset as 0, so a wall with
        /// neither reads as 0.
        /// </summary>
        private double GetWallAbsoluteBaseElevation(Document doc, Wall wall)
        {
            Level baseLevel = GetWallBaseLevel(doc, wall);
            double baseLevelElev = (baseLevel != null) ? baseLevel.Elevation : 0.0;
            double baseOffset = GetDoubleParam(wall, BuiltInParameter.WALL_BASE_OFFSET);
            return baseLevelElev + baseOffset;
        }

        /// <summary>
        /// The top is the absolute base plus the unconnected height parameter. It is used only to
        /// check whether an existing foundation wall's extent matches what is expected.
        /// </summary>
        private double GetWallAbsoluteTopOfUnconnected(Document doc, Wall wall)
        {
            double baseAbs = GetWallAbsoluteBaseElevation(doc, wall);
            double unconnectedHeight = GetDoubleParam(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            return baseAbs + unconnectedHeight;
        }

        /// <summary>
        /// Reconciles the foundation wall for one source wall. A matching wall at the right place
        /// and on the right host level is reused, or marked corrected if only its type was changed.
        /// Otherwise its host level, offset and height are rewritten. When type change or update
        /// fails, its owned footings and the wall are deleted and a new wall is created. False
        /// means no usable foundation wall exists.
        /// </summary>
        private bool TryGetOrCorrectFoundationWall(
            Document doc,
            Wall sourceWall,
            Level siteLevel,
            double newBaseOffset,
            double newHeight,
            double expectedTopAbsolute,
            double expectedBottomAbsolute,
            out Wall? foundationWall,
            out bool corrected,
            out bool reused)
        {
            foundationWall = null;
            corrected = false;
            reused = false;

            Wall? existing = FindExistingAiFoundationWallOnPlanLine(doc, sourceWall);
            if (existing != null)
            {
                // If the type cannot be made to match the source wall, the existing wall is
                // discarded and control falls through to creating a fresh wall below.
                if (!EnsureFoundationWallTypeMatchesSource(
                        doc,
                        existing,
                        sourceWall,
                        siteLevel,
                        newBaseOffset,
                        newHeight,
                        out bool typeChanged))
                {
                    DeleteAiFootingsForWall(doc, existing);
                    try
                    {
                        doc.Delete(existing.Id);
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    // Both ends must be within 10 mm. For an expected bottom of -800 mm and a top
                    // of 0 mm, a wall from -805 to 3 mm matches, while one from -820 mm does not.
                    double currentBase = GetWallAbsoluteBaseElevation(doc, existing);
                    double currentTop = GetWallAbsoluteTopOfUnconnected(doc, existing);
                    double tolFt = MmToFeet(ElevationMatchTolMm);
                    bool elevationMatches =
                        Math.Abs(currentBase - expectedBottomAbsolute) <= tolFt &&
                        Math.Abs(currentTop - expectedTopAbsolute) <= tolFt;
                    Level? currentBaseLevel = GetWallBaseLevel(doc, existing);
                    // A wall at the right elevations but hosted on a different level is still
                    // updated, so that later changes to the host level carry the wall with it.
                    bool hostMatches = currentBaseLevel != null && currentBaseLevel.Id == siteLevel.Id;
                    if (elevationMatches && hostMatches)
                    {
                        foundationWall = existing;
                        // A wall whose type was just changed is counted as corrected, not reused,
                        // even when its elevations already matched.
                        if (typeChanged)
                            corrected = true;
                        else
                            reused = true;
                        return true;
                    }

                    // Regenerate is needed so the updated parameters are reflected in the model
                    // before the footing check and the join step read the wall.
                    if (TryUpdateFoundationWallGeometry(existing, siteLevel, newBaseOffset, newHeight))
                    {
                        doc.Regenerate();
                        foundationWall = existing;
                        corrected = true;
                        return true;
                    }

                    DeleteAiFootingsForWall(doc, existing);
                    try
                    {
                        doc.Delete(existing.Id);
                    }
                    catch
                    {
                        return false;
                    }
                }
            }

            // A new wall is marked straight away, so that later runs and the join step recognise
            // it as owned by this code.
            foundationWall = CreateFoundationWall(doc, sourceWall, siteLevel, newBaseOffset, newHeight);
            if (foundationWall == null)
                return false;
            TrySetComments(foundationWall, FoundationWallComment);

            // The new wall is created with the source type, so this check normally returns true at
            // once. It fails only when the source has no type.
            if (!EnsureFoundationWallTypeMatchesSource(
                    doc,
                    foundationWall,
                    sourceWall,
                    siteLevel,
                    newBaseOffset,
                    newHeight,
                    out bool normalizedOnCreate))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Makes the foundation wall use the source wall's type. It returns true if the type
        /// already matches, or if the change succeeded and the type now matches. typeChanged
        /// reports whether ChangeTypeId ran successfully. Any exception gives false.
        /// </summary>
        private bool EnsureFoundationWallTypeMatchesSource(
            Document doc,
            Wall foundationWall,
            Wall sourceWall,
            Level siteLevel,
            double preserveBaseOffset,
            double preserveHeight,
            out bool typeChanged)
        {
            typeChanged = false;
            if (doc == null || foundationWall == null || sourceWall == null)
                return false;
            if (sourceWall.WallType == null)
                return false;

            ElementId sourceTypeId = sourceWall.WallType.Id;
            if (foundationWall.WallType != null && foundationWall.WallType.Id == sourceTypeId)
                return true;

            try
            {
                double restoreBaseOffset = preserveBaseOffset;
                double restoreUnconnectedHeight = preserveHeight;

                // The current base offset and unconnected height are read before the type change
                // and written back afterwards. The passed-in values are used only when a parameter
                // is missing or not numeric.
                Parameter? currentBaseParam = foundationWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                if (currentBaseParam != null && currentBaseParam.StorageType == StorageType.Double)
                    restoreBaseOffset = currentBaseParam.AsDouble();

                Parameter? currentHeightParam = foundationWall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                if (currentHeightParam != null && currentHeightParam.StorageType == StorageType.Double)
                    restoreUnconnectedHeight = currentHeightParam.AsDouble();

                // A null or invalid returned id is treated as a failed change and leaves
                // typeChanged false.
                ElementId updatedTypeId = foundationWall.ChangeTypeId(sourceTypeId);
                if (updatedTypeId == null || updatedTypeId == ElementId.InvalidElementId)
                    return false;
                typeChanged = true;

                // Host level, offset and height are reapplied without checking the outcome.
                // Success is judged only by the type id read back after regeneration.
                TryUpdateFoundationWallGeometry(foundationWall, siteLevel, restoreBaseOffset, restoreUnconnectedHeight);
                doc.Regenerate();

                return foundationWall.WallType != null && foundationWall.WallType.Id == sourceTypeId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Switches every owned footing on the foundation wall to the chosen footing type and
        /// counts how many changes succeeded, then regenerates. A footing counts as owned if it
        /// carries a footing marker or its host wall carries a foundation-wall marker.
        /// </summary>
        private void EnsureAiFootingTypeAndRealign(Document doc, Wall foundationWall, WallFoundationType footingType, out int typesChanged)
        {
            typesChanged = 0;
            if (doc == null || foundationWall == null || footingType == null)
                return;

            List<WallFoundation> footings = new FilteredElementCollector(doc)
                .OfClass(typeof(WallFoundation))
                .Cast<WallFoundation>()
                .ToList();
            for (int i = 0; i < footings.Count; i++)
            {
                WallFoundation footing = footings[i];
                try
                {
                    if (footing.WallId != foundationWall.Id)
                        continue;
                    // Unmarked footings are changed too when their host wall is marked, because
                    // the marked wall itself was created by this code.
                    if (!HasFootingMarker(footing) && !HasFoundationWallMarker(foundationWall))
                        continue;

                    if (footing.GetTypeId() != footingType.Id)
                    {
                        try
                        {
                            ElementId updated = footing.ChangeTypeId(footingType.Id);
                            if (updated != null && updated != ElementId.InvalidElementId)
                                typesChanged++;
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            // A regeneration failure is swallowed, so the caller still counts the footing as
            // reused.
            try
            {
                doc.Regenerate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the wall's base level, base offset and unconnected height. Read-only or missing
        /// parameters are skipped without error and the method still returns true, so false means
        /// only that a Set call threw.
        /// </summary>
        private bool TryUpdateFoundationWallGeometry(Wall? wall, Level siteLevel, double newBaseOffset, double newHeight)
        {
            if (wall == null || siteLevel == null)
                return false;
            try
            {
                // The host level is set before the offset because the offset is measured from the
                // base level. For example, -800 mm relative to the site level would mean a
                // different absolute base if it were set while the old level was still the base.
                Parameter? levelParam = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                if (levelParam != null && !levelParam.IsReadOnly)
                    levelParam.Set(siteLevel.Id);

                Parameter? offsetParam = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                if (offsetParam != null && !offsetParam.IsReadOnly)
                    offsetParam.Set(newBaseOffset);

                Parameter? heightParam = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                if (heightParam != null && !heightParam.IsReadOnly)
                    heightParam.Set(newHeight);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects the owned footings hosted by the wall and deletes them in one call. A footing
        /// is owned when it carries a footing marker or the host wall carries a foundation-wall
        /// marker. Delete failures are swallowed.
        /// </summary>
        private void DeleteAiFootingsForWall(Document doc, Wall? wall)
        {
            if (doc == null || wall == null) return;
            List<ElementId> ids = new List<ElementId>();

            List<WallFoundation> footings = new FilteredElementCollector(doc)
                .OfClass(typeof(WallFoundation))
                .Cast<WallFoundation>()
                .ToList();
            for (int i = 0; i < footings.Count; i++)
            {
                WallFoundation footing = footings[i];
                try
                {
                    if (footing.WallId != wall.Id)
                        continue;
                    if (!HasFootingMarker(footing) && !HasFoundationWallMarker(wall))
                        continue;
                    ids.Add(footing.Id);
                }
                catch { }
            }

            if (ids.Count > 0)
            {
                try { doc.Delete(ids); }
                catch { }
            }
        }

        /// <summary>
        /// Creates the foundation wall on the source wall's own location curve and with the source
        /// wall's type. This keeps it under the source wall in plan with the same thickness. Height
        /// and base offset are in internal feet relative to the host level.
        /// </summary>
        private Wall? CreateFoundationWall(
            Document doc,
            Wall? sourceWall,
            Level? siteLevel,
            double baseOffset,
            double height)
        {
            if (sourceWall == null || siteLevel == null)
                return null;

            LocationCurve? loc = sourceWall.Location as LocationCurve;
            if (loc == null)
                return null;

            Curve curve = loc.Curve;
            if ((GeometryObject)curve == null)
                return null;

            WallType sourceType = sourceWall.WallType;
            if (sourceType == null)
                return null;

            // The arguments are: curve, type, host level, unconnected height, base offset, no
            // flip, and not structural at creation. Structural significance is then set through
            // the parameter below.
            Wall newWall = Wall.Create(
                doc,
                curve,
                sourceType.Id,
                siteLevel.Id,
                height,
                baseOffset,
                false,
                false);

            if (newWall == null)
                return null;

            try
            {
                // Flags the wall as structurally significant. A read-only or missing parameter, or
                // an exception, leaves the wall as created.
                Parameter? structural = newWall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                if (structural != null && !structural.IsReadOnly)
                    structural.Set(1);
            }
            catch { }

            return newWall;
        }

        /// <summary>
        /// Returns the first marked wall, other than the source itself, whose straight location
        /// line matches the source line in plan within 20 mm, in either direction. Non-straight
        /// sources return null at once.
        /// </summary>
        private Wall? FindExistingAiFoundationWallOnPlanLine(Document doc, Wall sourceWall)
        {
            if (sourceWall == null)
                return null;

            LocationCurve? sourceLoc = sourceWall.Location as LocationCurve;
            if (sourceLoc == null || !(sourceLoc.Curve is Line))
                return null;

            Line? sourceLine = sourceLoc.Curve as Line;
            var walls = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(w => w != null && w.Id != sourceWall.Id)
                .ToList();
            // Walls are checked in collector order and the first match wins, so with duplicate
            // foundation walls on one line only one of them is found.
            for (int i = 0; i < walls.Count; i++)
            {
                Wall wall = walls[i];
                if (!HasFoundationWallMarker(wall))
                    continue;

                LocationCurve? loc = wall.Location as LocationCurve;
                if (loc == null || !(loc.Curve is Line))
                    continue;

                Line? line = loc.Curve as Line;
                if (AreLinesNearlySame(sourceLine, line))
                    return wall;
            }

            return null;
        }

        /// <summary>
        /// True when any footing in the document is hosted by the wall, whether marked or not. A
        /// null wall reports true, which makes the caller take the reuse branch instead of creating
        /// a footing.
        /// </summary>
        private bool HasExistingFoundation(Document doc, Wall wall)
        {
            if (wall == null)
                return true;

            List<WallFoundation> footings = new FilteredElementCollector(doc)
                .OfClass(typeof(WallFoundation))
                .Cast<WallFoundation>()
                .ToList();
            for (int i = 0; i < footings.Count; i++)
            {
                WallFoundation footing = footings[i];
                try
                {
                    if (footing.WallId == wall.Id)
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Compares only plan XY positions with a 20 mm tolerance, accepting matching endpoints in
        /// the same or reversed order. Ends (0,0)-(5,0) match (5.01,0)-(0,0.02) because each
        /// distance is under about 0.0656 ft, and Z differences are ignored entirely.
        /// </summary>
        private bool AreLinesNearlySame(Line a, Line b)
        {
            if ((GeometryObject)a == null || (GeometryObject)b == null)
                return false;

            XYZ a0 = Flatten(a.GetEndPoint(0));
            XYZ a1 = Flatten(a.GetEndPoint(1));
            XYZ b0 = Flatten(b.GetEndPoint(0));
            XYZ b1 = Flatten(b.GetEndPoint(1));

            double tol = MmToFeet(20.0);
            bool same = a0.DistanceTo(b0) < tol && a1.DistanceTo(b1) < tol;
            bool opposite = a0.DistanceTo(b1) < tol && a1.DistanceTo(b0) < tol;
            return same || opposite;
        }

        /// <summary>
        /// Drops Z so that walls on different levels, such as a source wall and its foundation
        /// wall, can be compared in plan.
        /// </summary>
        private XYZ Flatten(XYZ p)
        {
            return new XYZ(p.X, p.Y, 0);
        }

        /// <summary>
        /// Returns the Level referenced by the base constraint parameter, or null when the
        /// parameter is missing, not an element id, invalid, or not a Level.
        /// </summary>
        private Level GetWallBaseLevel(Document doc, Wall wall)
        {
            if (wall == null)
                return null;

            Parameter? bc = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
            if (bc == null || bc.StorageType != StorageType.ElementId)
                return null;

            ElementId lid = bc.AsElementId();
            if (lid == null || lid == ElementId.InvalidElementId)
                return null;

            return doc.GetElement(lid) as Level;
        }

        /// <summary>
        /// A missing element, missing parameter or non-numeric parameter all read as 0.0. Callers
        /// therefore treat an absent base offset or height as zero feet.
        /// </summary>
        private double GetDoubleParam(Element? e, BuiltInParameter bip)
        {
            if (e == null)
                return 0.0;
            Parameter? p = e.get_Parameter(bip);
            if (p == null || p.StorageType != StorageType.Double)
                return 0.0;
            return p.AsDouble();
        }

        /// <summary>
        /// Replaces the whole Comments value with the marker, overwriting any existing text. A
        /// read-only parameter or any exception leaves the element unmarked.
        /// </summary>
        private void TrySetComments(Element? e, string value)
        {
            if (e == null)
                return;
            try
            {
                Parameter? c = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (c != null && !c.IsReadOnly)
                    c.Set(value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches the marker as a case-insensitive substring, so a comment with extra text around
        /// the marker still counts.
        /// </summary>
        private bool HasComment(Element? e, string expected)
        {
            if (e == null)
                return false;
            try
            {
                Parameter? c = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (c != null && c.StorageType == StorageType.String)
                {
                    string s = c.AsString();
                    if (!string.IsNullOrEmpty(s) && s.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private bool HasFoundationWallMarker(Element? e)
        {
            // Both the current and the legacy foundation-wall markers are accepted.
            return HasComment(e, FoundationWallComment) || HasComment(e, FoundationWallCommentLegacy);
        }

        private bool HasFootingMarker(Element? e)
        {
            // Both the current and the legacy footing markers are accepted.
            return HasComment(e, FootingComment) || HasComment(e, FootingCommentLegacy);
        }

        /// <summary>One Click Model: lowest Level among selected eligible architectural floor plans (not Site Plan, not template).</summary>
        public static bool TryResolveOneClickFoundationTargetBaseLevel(
            Document doc,
            IList<ViewPlan>? selectedArchitecturalFloorPlans,
            out Level? targetLevel,
            out string selectedPlanSummary,
            out string? error)
        {
            targetLevel = null;
            selectedPlanSummary = "";
            error = null;
            if (doc == null)
            {
                error = "NoDocument";
                return false;
            }

            StringBuilder sb = new StringBuilder();
            Level? minLevel = null;
            if (selectedArchitecturalFloorPlans != null)
            {
                for (int i = 0; i < selectedArchitecturalFloorPlans.Count; i++)
                {
                    ViewPlan? vp = selectedArchitecturalFloorPlans[i];
                    if (vp == null || vp.IsTemplate)
                        continue;
                    if (GalroLiaOneClickPreflight.IsSitePlanView(vp))
                        continue;
                    Level gl = vp.GenLevel;
                    if (gl == null)
                        continue;
                    if (sb.Length > 0)
                        sb.Append(", ");
                    sb.Append(vp.Name ?? "");
                    sb.Append(" [");
                    sb.Append(gl.Name ?? "");
                    sb.Append("]");
                    // A plan replaces the current minimum only when its level is lower by more
                    // than 1e-9 ft. Among plans at equal elevation the first one in the list
                    // therefore stays the target.
                    if (minLevel == null || gl.Elevation < minLevel.Elevation - 1e-09)
                        minLevel = gl;
                }
            }

            selectedPlanSummary = sb.ToString();
            if (minLevel == null)
            {
                error = "FoundationTargetBaseLevelResolved=no";
                return false;
            }

            targetLevel = minLevel;
            return true;
        }

        /// <summary>Dialog path: lowest Level among eligible architectural plans (same rule as <see cref="GalroLiaOneClickPreflight.EvaluateFloorPlans"/>).</summary>
        public static bool TryResolveManualFoundationTargetBaseLevel(
            Document doc,
            out Level? targetLevel,
            out string selectedPlanSummary,
            out string? error)
        {
            targetLevel = null;
            selectedPlanSummary = "";
            error = null;
            if (doc == null)
            {
                error = "NoDocument";
                return false;
            }

            List<GalroLiaOneClickPreflight.FloorPlanEligibility> rows =
                GalroLiaOneClickPreflight.EvaluateFloorPlans(doc);
            StringBuilder sb = new StringBuilder();
            Level? minLevel = null;
            for (int i = 0; i < rows.Count; i++)
            {
                GalroLiaOneClickPreflight.FloorPlanEligibility row = rows[i];
                if (row == null || !row.Eligible || row.IsSitePlan)
                    continue;
                ViewPlan vp = row.Plan;
                if (vp == null || vp.IsTemplate)
                    continue;
                Level gl = vp.GenLevel;
                if (gl == null)
                    continue;
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(vp.Name ?? "");
                sb.Append(" [");
                sb.Append(gl.Name ?? "");
                sb.Append("]");
                if (minLevel == null || gl.Elevation < minLevel.Elevation - 1e-09)
                    minLevel = gl;
            }

            selectedPlanSummary = sb.ToString();
            if (minLevel == null)
            {
                error = "FoundationTargetBaseLevelResolved=no";
                return false;
            }

            targetLevel = minLevel;
            return true;
        }

        /// <summary>
        /// Shared worker for both paths. It validates the base level and footing type, resolves the
        /// host level, and collects and classifies walls. In one transaction it then removes
        /// foundations of walls that no longer qualify, creates or reconciles a foundation wall and
        /// footing for each qualifying wall, and joins the pairs. It returns Succeeded when at
        /// least one wall or footing was created, reused or corrected.
        /// </summary>
        public Result ExecuteOneClickStrip(
            Document doc,
            ElementId footingTypeId,
            double depthBelowSiteMm,
            ElementId targetBaseLevelId,
            bool oneClickMode,
            string selectedArchitecturalFloorPlans,
            string targetLevelResolutionMethod,
            out OneClickStripResult result)
        {
            result = new OneClickStripResult();
            result.OneClickMode = oneClickMode;
            result.SelectedArchitecturalFloorPlans = selectedArchitecturalFloorPlans ?? "";
            result.TargetLevelResolutionMethod = targetLevelResolutionMethod ?? "";

            if (doc == null)
            {
                result.Result = "Failed";
                result.FailureReason = "NoDocument";
                return Result.Failed;
            }

            // An invalid id or an element that is not a Level fails the run, and the diagnostics
            // are still filled so the caller can report them.
            Level? architecturalBaseLevel = null;
            if (targetBaseLevelId != null && targetBaseLevelId != ElementId.InvalidElementId)
                architecturalBaseLevel = doc.GetElement(targetBaseLevelId) as Level;
            if (architecturalBaseLevel == null)
            {
                result.Result = "Failed";
                result.FailureReason = "FoundationTargetBaseLevelResolved=no";
                result.BaseLevelDiagnostics = BuildBaseLevelDiagnostics(result);
                return Result.Failed;
            }

            result.FoundationTargetBaseLevel = architecturalBaseLevel.Name ?? "";
            result.FoundationTargetBaseLevelId = GalroLiaElementIdCompat.GetValue(architecturalBaseLevel.Id);
            // Level elevations are stored in internal feet, and multiplying by 304.8 gives
            // millimetres for the diagnostics.
            result.FoundationTargetBaseElevationMm = architecturalBaseLevel.Elevation * 304.8;

            WallFoundationType? footingType = doc.GetElement(footingTypeId) as WallFoundationType;
            if (footingType == null)
            {
                result.Result = "Failed";
                result.FailureReason = "InvalidWallFoundationType";
                result.BaseLevelDiagnostics = BuildBaseLevelDiagnostics(result);
                return Result.Failed;
            }

            result.FoundationTypeName = footingType.Name ?? "";
            // Requests below 50 mm, including zero or negative values, are replaced with 800 mm.
            if (depthBelowSiteMm < 50.0)
                depthBelowSiteMm = DefaultFoundationDepthMm;

            if (!TryResolveFoundationHostLevel(
                    doc,
                    architecturalBaseLevel,
                    out Level? siteLevel,
                    out string? hostSource,
                    out bool explicitSiteFound,
                    out string? hostErr)
                || siteLevel == null)
            {
                result.Result = "Failed";
                result.FailureReason = string.IsNullOrEmpty(hostErr)
                    ? "FoundationHostLevelUnresolved"
                    : hostErr;
                result.BaseLevelDiagnostics = BuildBaseLevelDiagnostics(result);
                return Result.Failed;
            }

            result.ExplicitSiteGroundLevelFound = explicitSiteFound;
            result.FoundationHostLevel = siteLevel.Name ?? "";
            result.FoundationHostLevelId = GalroLiaElementIdCompat.GetValue(siteLevel.Id);
            result.FoundationHostLevelElevationMm = siteLevel.Elevation * 304.8;
            result.FoundationHostLevelSource = hostSource ?? "";
            // This flag starts true and nothing in the shown flow changes it, so the diagnostics
            // always report it as yes.
            result.FoundationAbsolutePlacementPreserved = true;

            List<Wall> allAutoWalls = CollectAutomaticBaseWalls(
                doc,
                architecturalBaseLevel.Id,
                out int wallsWithMatchingBaseConstraint,
                out int otherBaseConstraintWallsIgnored);
            result.WallsWithMatchingBaseConstraint = wallsWithMatchingBaseConstraint;
            result.OtherBaseConstraintWallsIgnored = otherBaseConstraintWallsIgnored;
            result.CandidateBaseWalls = allAutoWalls.Count;

            // Only the Qualified and NonQualifying lists drive changes below. Skipped walls are
            // neither given foundations nor cleaned up.
            WallClassificationResult classification = ClassifySelectedWalls(allAutoWalls);
            result.QualifiedWalls = classification.Qualified.Count;

            if (classification.Qualified.Count == 0)
            {
                result.Result = "Failed";
                result.FailureReason =
                    "No automatic base walls thicker than 115 mm qualify for strip foundations.";
                result.BaseLevelDiagnostics = BuildBaseLevelDiagnostics(result);
                return Result.Failed;
            }

            // Defaults for the next dialog are stored here, after validation and before the
            // transaction. They persist even if every wall later fails.
            s_sessionFootingTypeId = footingType.Id;
            s_sessionDepthBelowSiteMm = depthBelowSiteMm;

            // Example: a depth of 800 mm is 2.625 ft. With the host level at 0 ft the foundation
            // bottom is at -2.625 ft, and with the host at -0.5 ft it is at -3.125 ft.
            double depthFt = MmToFeet(depthBelowSiteMm);
            double newFoundationBaseAbs = siteLevel.Elevation - depthFt;

            int created = 0;
            int corrected = 0;
            int reused = 0;
            int footingsCreated = 0;
            int footingsReused = 0;
            int typesNormalized = 0;
            int failed = 0;
            int aiRemoved = 0;
            int aiPreserved = 0;
            var joinSourceWallIds = new List<ElementId>();
            var joinFoundationWallIds = new List<ElementId>();

            // All changes share one outer transaction. Nothing reaches the document unless the
            // commit at the end runs, and an exception before it lets the using block discard
            // everything.
            using (Transaction t = new Transaction(doc, "Create Foundations v2"))
            {
                t.Start();
                // The shared failures preprocessor is attached before any change, so warnings
                // raised by the edits in this transaction go through it.
                GalroLiaFailuresPreprocessor.AttachTo(t);

                // Cleanup of walls that no longer qualify runs first and outside the per-wall
                // sub-transactions. A failed deletion there is swallowed and does not affect the
                // qualifying walls.
                for (int i = 0; i < classification.NonQualifying.Count; i++)
                {
                    Wall excludedWall = classification.NonQualifying[i];
                    TryRemoveAiFoundationForExcludedWall(doc, excludedWall, out int removed, out int preserved);
                    aiRemoved += removed;
                    aiPreserved += preserved;
                }

                foreach (Wall? sourceWall in classification.Qualified)
                {
                    // Each qualifying wall has its own sub-transaction. A failure rolls back only
                    // that wall's foundation wall and footing edits, while earlier walls stay
                    // committed inside the outer transaction.
                    using (SubTransaction st = new SubTransaction(doc))
                    {
                        st.Start();
                        try
                        {
                            if (sourceWall == null || sourceWall.WallType == null)
                            {
                                failed++;
                                st.RollBack();
                                continue;
                            }

                            LocationCurve? loc = sourceWall.Location as LocationCurve;
                            if (loc == null || !(loc.Curve is Line))
                            {
                                failed++;
                                st.RollBack();
                                continue;
                            }

                            double wallBaseAbsolute = GetWallAbsoluteBaseElevation(doc, sourceWall);

                            // The foundation wall spans from the foundation bottom up to the
                            // source wall's base. For a source base at 0 ft and a bottom at -2.625
                            // ft the height is 2.625 ft (800 mm); a source base at +1 ft gives
                            // 3.625 ft.
                            double newHeight = wallBaseAbsolute - newFoundationBaseAbs;

                            // A source wall whose base sits at most 100 mm above the foundation
                            // bottom is skipped. With an 800 mm depth this happens when the base
                            // is 700 mm or more below the host level.
                            if (newHeight < MmToFeet(MinFoundationWallHeightMm))
                            {
                                failed++;
                                st.RollBack();
                                continue;
                            }

                            // The offset is relative to the host level, so the bottom lands
                            // exactly at host elevation minus depth, while the height reaches the
                            // source wall's absolute base.
                            double newBaseOffset = -depthFt;
                            double expectedTop = wallBaseAbsolute;
                            double expectedBottom = newFoundationBaseAbs;

                            bool ok = TryGetOrCorrectFoundationWall(
                                doc,
                                sourceWall,
                                siteLevel,
                                newBaseOffset,
                                newHeight,
                                expectedTop,
                                expectedBottom,
                                out Wall? foundationWall,
                                out bool didCorrect,
                                out bool reusedExisting);

                            if (!ok)
                            {
                                failed++;
                                st.RollBack();
                                continue;
                            }
                            // Each wall is counted in exactly one of corrected, reused or created,
                            // in that priority.
                            if (didCorrect) corrected++;
                            else if (reusedExisting) reused++;
                            else created++;

                            if (foundationWall == null)
                            {
                                failed++;
                                st.RollBack();
                                continue;
                            }

                            // A wall with no footing gets a new marked footing of the chosen type.
                            // If it already has any footing, the owned footings are switched to
                            // the chosen type and counted as reused instead.
                            if (!HasExistingFoundation(doc, foundationWall))
                            {
                                WallFoundation? newFooting = WallFoundation.Create(doc, footingType.Id, foundationWall.Id);
                                if (newFooting != null)
                                {
                                    TrySetComments(newFooting, FootingComment);
                                    footingsCreated++;
                                }
                                else { failed++; st.RollBack(); continue; }
                            }
                            else
                            {
                                int typeChanged;
                                EnsureAiFootingTypeAndRealign(doc, foundationWall, footingType, out typeChanged);
                                typesNormalized += typeChanged;
                                footingsReused++;
                            }

                            // A pair is recorded only after every step for the wall succeeded, so
                            // the join step receives matching lists of equal length.
                            joinSourceWallIds.Add(sourceWall.Id);
                            joinFoundationWallIds.Add(foundationWall.Id);
                            st.Commit();
                        }
                        catch
                        {
                            // Rollback is itself guarded, so a failure to roll back does not
                            // escape the loop. The wall is counted as failed in either case.
                            try { st.RollBack(); } catch { }
                            failed++;
                        }
                    }
                }

                // Regenerate is needed so the bounding boxes read by the join step reflect the
                // walls created and changed above.
                doc.Regenerate();

                result.TargetedJoinDiagnostics = ApplyTargetedFoundationWallJoins(doc, joinSourceWallIds, joinFoundationWallIds);

                t.Commit();
            }

            // Created combines new footings and new walls, and Reused combines reused footings
            // with reused and corrected walls. Three brand-new walls with new footings give
            // Created=6 and Reused=0.
            result.Created = footingsCreated + created;
            result.Reused = footingsReused + reused + corrected;
            result.Failed = failed;
            // One created or reused item anywhere makes the run Succeeded, even if other walls
            // failed.
            result.Result = (footingsCreated + footingsReused + created + reused + corrected > 0) ? "Succeeded" : "Failed";
            if (result.Result == "Failed")
                result.FailureReason = "No foundations created or reused";

            result.BaseLevelDiagnostics = BuildBaseLevelDiagnostics(result);

            // In silent runs a summary with type, level and counts is shown here, because the
            // caller shows no completion message in that mode.
            if (GalroLiaOneClickContext.SilentExecution)
            {
                GalroLiaUi.ShowInfo(
                    "Foundation Model",
                    "One Click strip foundations.\n" +
                    "- Type: " + result.FoundationTypeName + "\n" +
                    "- Target base level: " + result.FoundationTargetBaseLevel + "\n" +
                    "- Qualified walls: " + result.QualifiedWalls + "\n" +
                    "- Footings created: " + footingsCreated + "\n" +
                    "- Footings reused: " + footingsReused + "\n" +
                    "- Failed/skipped: " + failed);
            }

            return result.Result == "Succeeded" ? Result.Succeeded : Result.Failed;
        }

        /// <summary>
        /// Formats the result as key=value lines under two headed blocks and appends the join
        /// report when one exists. The lines for the minimum wall elevation and for world zero as
        /// host always read "no".
        /// </summary>
        private static string BuildBaseLevelDiagnostics(OneClickStripResult result)
        {
            if (result == null)
                return "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("FOUNDATION BASE LEVEL");
            sb.AppendLine("---------------------");
            sb.AppendLine("OneClickMode=" + (result.OneClickMode ? "yes" : "no"));
            sb.AppendLine("SelectedArchitecturalFloorPlans=" + result.SelectedArchitecturalFloorPlans);
            sb.AppendLine("FoundationTargetBaseLevel=" + result.FoundationTargetBaseLevel);
            sb.AppendLine("FoundationTargetBaseLevelId=" + result.FoundationTargetBaseLevelId);
            sb.AppendLine("FoundationTargetBaseElevationMm=" + result.FoundationTargetBaseElevationMm.ToString("0.###"));
            sb.AppendLine("TargetLevelResolutionMethod=" + result.TargetLevelResolutionMethod);
            sb.AppendLine("GlobalMinimumWallElevationUsed=no");
            sb.AppendLine("WallsWithMatchingBaseConstraint=" + result.WallsWithMatchingBaseConstraint);
            sb.AppendLine("CandidateBaseWalls=" + result.CandidateBaseWalls);
            sb.AppendLine("QualifiedWalls=" + result.QualifiedWalls);
            sb.AppendLine("Created=" + result.Created);
            sb.AppendLine("Reused=" + result.Reused);
            sb.AppendLine("Failed=" + result.Failed);
            sb.AppendLine("OtherBaseConstraintWallsIgnored=" + result.OtherBaseConstraintWallsIgnored);
            sb.AppendLine();
            sb.AppendLine("FOUNDATION HOST LEVEL");
            sb.AppendLine("---------------------");
            sb.AppendLine("FoundationTargetBaseLevel=" + result.FoundationTargetBaseLevel);
            sb.AppendLine("FoundationTargetBaseElevationMm=" + result.FoundationTargetBaseElevationMm.ToString("0.###"));
            sb.AppendLine("ExplicitSiteGroundLevelFound=" + (result.ExplicitSiteGroundLevelFound ? "yes" : "no"));
            sb.AppendLine("FoundationHostLevel=" + result.FoundationHostLevel);
            sb.AppendLine("FoundationHostLevelId=" + result.FoundationHostLevelId);
            sb.AppendLine("FoundationHostLevelElevationMm=" + result.FoundationHostLevelElevationMm.ToString("0.###"));
            sb.AppendLine("FoundationHostLevelSource=" + result.FoundationHostLevelSource);
            sb.AppendLine("WorldZeroUsedAsHost=no");
            sb.AppendLine(
                "FoundationAbsolutePlacementPreserved=" +
                (result.FoundationAbsolutePlacementPreserved ? "yes" : "no"));
            if (!string.IsNullOrEmpty(result.TargetedJoinDiagnostics))
            {
                sb.AppendLine();
                sb.Append(result.TargetedJoinDiagnostics.TrimEnd());
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>Joins only mapped AI foundation walls (GalroLia-owned markers). Never joins arbitrary pairs.</summary>
        private string ApplyTargetedFoundationWallJoins(
            Document doc,
            List<ElementId> sourceWallIds,
            List<ElementId> foundationWallIds)
        {
            int mapped = 0;
            int alreadyJoined = 0;
            int rejectedNotTouching = 0;
            int joinAttempted = 0;
            int joinSucceeded = 0;
            int joinFailed = 0;
            var failures = new StringBuilder();

            // Missing or unequal-length lists produce a report with all counts at zero, without
            // attempting any join.
            if (doc == null || sourceWallIds == null || foundationWallIds == null ||
                sourceWallIds.Count != foundationWallIds.Count)
            {
                return BuildTargetedJoinDiagnostics(
                    mapped,
                    alreadyJoined,
                    rejectedNotTouching,
                    joinAttempted,
                    joinSucceeded,
                    joinFailed,
                    failures);
            }

            // The touch tolerance is 100 mm, the same value as the minimum foundation wall height,
            // converted to about 0.328 ft.
            double touchTolFt = MmToFeet(MinFoundationWallHeightMm);

            for (int i = 0; i < sourceWallIds.Count; i++)
            {
                ElementId sourceId = sourceWallIds[i];
                ElementId foundationId = foundationWallIds[i];
                mapped++;

                Wall? sourceWall = null;
                Wall? foundationWall = null;
                try
                {
                    sourceWall = doc.GetElement(sourceId) as Wall;
                    foundationWall = doc.GetElement(foundationId) as Wall;
                }
                catch
                {
                }

                if (sourceWall == null || foundationWall == null)
                {
                    joinFailed++;
                    AppendJoinFailure(failures, sourceId, foundationId, "ElementMissingOrNotWall");
                    continue;
                }

                // A pair whose foundation wall has lost its marker is recorded as a failure and
                // never joined.
                if (!HasFoundationWallMarker(foundationWall))
                {
                    joinFailed++;
                    AppendJoinFailure(failures, sourceId, foundationId, "FoundationWallNotGalroLiaOwned");
                    continue;
                }

                try
                {
                    // An exception from the joined check is ignored, and the pair continues to the
                    // geometry test.
                    if (JoinGeometryUtils.AreElementsJoined(doc, sourceWall, foundationWall))
                    {
                        alreadyJoined++;
                        continue;
                    }
                }
                catch
                {
                }

                BoundingBoxXYZ? sourceBox = null;
                BoundingBoxXYZ? fndBox = null;
                try
                {
                    sourceBox = sourceWall.get_BoundingBox(null);
                    fndBox = foundationWall.get_BoundingBox(null);
                }
                catch
                {
                }

                // A missing bounding box is counted as not touching rather than as a failure.
                if (sourceBox == null || fndBox == null)
                {
                    rejectedNotTouching++;
                    continue;
                }

                if (!BoxesTouch(sourceBox, fndBox, touchTolFt))
                {
                    rejectedNotTouching++;
                    continue;
                }

                joinAttempted++;
                try
                {
                    // Success is confirmed by querying the join afterwards. A call that returns
                    // without throwing but leaves the pair unjoined is recorded as a failure.
                    JoinGeometryUtils.JoinGeometry(doc, sourceWall, foundationWall);
                    bool joined = false;
                    try
                    {
                        joined = JoinGeometryUtils.AreElementsJoined(doc, sourceWall, foundationWall);
                    }
                    catch
                    {
                    }

                    if (joined)
                        joinSucceeded++;
                    else
                    {
                        joinFailed++;
                        AppendJoinFailure(failures, sourceId, foundationId, "JoinGeometryDidNotStick");
                    }
                }
                catch (Exception ex)
                {
                    joinFailed++;
                    AppendJoinFailure(
                        failures,
                        sourceId,
                        foundationId,
                        string.IsNullOrEmpty(ex.Message) ? "JoinException" : ex.Message);
                }
            }

            return BuildTargetedJoinDiagnostics(
                mapped,
                alreadyJoined,
                rejectedNotTouching,
                joinAttempted,
                joinSucceeded,
                joinFailed,
                failures);
        }

        /// <summary>
        /// Each failure adds three lines: source id, foundation id and reason. A null id is written
        /// as 0.
        /// </summary>
        private static void AppendJoinFailure(StringBuilder failures, ElementId sourceId, ElementId foundationId, string reason)
        {
            if (failures == null)
                return;
            failures.AppendLine("SourceWallId=" + (sourceId != null ? GalroLiaElementIdCompat.GetValue(sourceId).ToString() : "0"));
            failures.AppendLine("FoundationWallId=" + (foundationId != null ? GalroLiaElementIdCompat.GetValue(foundationId).ToString() : "0"));
            failures.AppendLine("FailureReason=" + reason);
        }

        /// <summary>
        /// The six counts are always written in a fixed order, and failure details follow only when
        /// there are any. The final trailing newline is trimmed.
        /// </summary>
        private static string BuildTargetedJoinDiagnostics(
            int mapped,
            int alreadyJoined,
            int rejectedNotTouching,
            int joinAttempted,
            int joinSucceeded,
            int joinFailed,
            StringBuilder failures)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("TARGETED FOUNDATION WALL JOIN");
            sb.AppendLine("------------------------------");
            sb.AppendLine("MappedPairs=" + mapped);
            sb.AppendLine("AlreadyJoined=" + alreadyJoined);
            sb.AppendLine("RejectedNotTouching=" + rejectedNotTouching);
            sb.AppendLine("JoinAttempted=" + joinAttempted);
            sb.AppendLine("JoinSucceeded=" + joinSucceeded);
            sb.AppendLine("JoinFailed=" + joinFailed);
            if (failures != null && failures.Length > 0)
            {
                sb.Append(failures.ToString());
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Axis-aligned overlap test with each box grown by tol on every axis. The boxes touch
        /// unless they are separated by more than tol on some axis. For example, a source box with
        /// min Z 0 and a foundation box with max Z 0 touch, while a 150 mm gap in X with a 100 mm
        /// tolerance does not.
        /// </summary>
        private static bool BoxesTouch(BoundingBoxXYZ a, BoundingBoxXYZ b, double tol)
        {
            if (a == null || b == null)
                return false;
            if (a.Max.X + tol < b.Min.X) return false;
            if (b.Max.X + tol < a.Min.X) return false;
            if (a.Max.Y + tol < b.Min.Y) return false;
            if (b.Max.Y + tol < a.Min.Y) return false;
            if (a.Max.Z + tol < b.Min.Z) return false;
            if (b.Max.Z + tol < a.Min.Z) return false;
            return true;
        }

        /// <summary>
        /// Returns the base constraint level id, or InvalidElementId when the wall is null, the
        /// parameter is missing or not an id, the id is invalid, or reading it throws.
        /// </summary>
        private static ElementId GetWallBaseConstraintId(Wall? wall)
        {
            if (wall == null)
                return ElementId.InvalidElementId;
            try
            {
                Parameter? bc = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                if (bc != null && bc.StorageType == StorageType.ElementId)
                {
                    ElementId lid = bc.AsElementId();
                    if (lid != null && lid != ElementId.InvalidElementId)
                        return lid;
                }
            }
            catch
            {
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Returns the straight, non-curtain walls whose base constraint is the target level,
        /// excluding any wall with a foundation-wall marker. Walls based on another level are
        /// counted as ignored, while curtain, marked and non-straight walls are counted in neither
        /// total.
        /// </summary>
        private List<Wall> CollectAutomaticBaseWalls(
            Document doc,
            ElementId targetBaseLevelId,
            out int wallsWithMatchingBaseConstraint,
            out int otherBaseConstraintWallsIgnored)
        {
            List<Wall> list = new List<Wall>();
            wallsWithMatchingBaseConstraint = 0;
            otherBaseConstraintWallsIgnored = 0;
            // An invalid target level returns an empty list with both counts at zero.
            if (doc == null || targetBaseLevelId == null || targetBaseLevelId == ElementId.InvalidElementId)
                return list;

            var walls = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(w => w != null && w.WallType != null && w.WallType.Kind != WallKind.Curtain)
                .ToList();
            for (int i = 0; i < walls.Count; i++)
            {
                Wall wall = walls[i];
                // Marked foundation walls are excluded so that they never become source walls for
                // further foundations.
                if (HasFoundationWallMarker(wall))
                    continue;

                LocationCurve? loc = wall.Location as LocationCurve;
                if (loc == null || !(loc.Curve is Line))
                    continue;

                ElementId baseId = GetWallBaseConstraintId(wall);
                if (baseId == targetBaseLevelId)
                {
                    wallsWithMatchingBaseConstraint++;
                    list.Add(wall);
                }
                else
                    otherBaseConstraintWallsIgnored++;
            }

            return list;
        }

        /// <summary>
        /// Internal lengths are in feet; 304.8 mm per foot converts in both directions.
        /// </summary>
        private double MmToFeet(double mm) => mm / 304.8;
        private double ToMm(double feet) => feet * 304.8;

        /// <summary>
        /// Holds the choices from the settings dialog: the footing type and the depth below the
        /// host level in millimetres.
        /// </summary>
        private sealed class ManualSettings
        {
            public WallFoundationType? FootingType;
            public double DepthBelowSiteMm;
        }

        /// <summary>
        /// Output of ClassifySelectedWalls. The three lists do not overlap, and the summaries
        /// describe only the Qualified and NonQualifying lists.
        /// </summary>
        private sealed class WallClassificationResult
        {
            public List<Wall> Qualified = new List<Wall>();
            public List<Wall> NonQualifying = new List<Wall>();
            public List<Wall> Skipped = new List<Wall>();
            public string QualifyingWidthSummary = string.Empty;
            public string NonQualifyingWidthSummary = string.Empty;
        }

        /// <summary>
        /// Result and diagnostics of one strip foundation run. Result is "Succeeded" or "Failed",
        /// the level ids are numeric element id values, and the elevations are in millimetres.
        /// </summary>
        public sealed class OneClickStripResult
        {
            public int CandidateBaseWalls;
            public int QualifiedWalls;
            public int Created;
            public int Reused;
            public int Failed;
            public bool OneClickMode;
            public long FoundationTargetBaseLevelId;
            public double FoundationTargetBaseElevationMm;
            public int WallsWithMatchingBaseConstraint;
            public int OtherBaseConstraintWallsIgnored;
            public bool ExplicitSiteGroundLevelFound;
            public long FoundationHostLevelId;
            public double FoundationHostLevelElevationMm;
            public string FoundationTypeName = "";
            public string Result = "";
            public string FailureReason = "";
            public string SelectedArchitecturalFloorPlans = "";
            public string FoundationTargetBaseLevel = "";
            public string TargetLevelResolutionMethod = "";
            public string BaseLevelDiagnostics = "";
            public string FoundationHostLevel = "";
            public string FoundationHostLevelSource = "";
            public bool FoundationAbsolutePlacementPreserved = true;
            public string TargetedJoinDiagnostics = "";
        }

        /// <summary>
        /// Selection filter that accepts any Wall element and allows every reference on it.
        /// </summary>
        private class WallSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Wall;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return true;
            }
        }
    }
}
