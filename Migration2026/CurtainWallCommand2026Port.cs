/*
 * Groups every curtain wall in the model into sized types, writes a CW code onto each wall, and
 * builds a wall schedule, one section per straight type and code labels on floor plans, all inside
 * one transaction. Execute collects the walls, derives a key per wall from GetCurtainWallMetrics
 * and the wall type name, and numbers the sorted keys CW1, CW2 and so on. Later steps depend on
 * those codes: the schedule filters on them, the sections are named after them and the plan labels
 * show them. Reference viewers that appear on plans after the sections are created are found by
 * diffing against a snapshot taken before, and are hidden. Plan labels are matched to their wall
 * through a marker written into the label's comment, so a rerun updates labels instead of
 * duplicating them.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Migration2026.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace RevitAIPlugin.Migration2026
{
    /// <summary>
    /// Manual transaction mode means Execute must open and commit its own Transaction before any
    /// model change, which it does around every write below.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CurtainWallCommand2026Port : IExternalCommand
    {
        /// <summary>
        /// Prefix written into a plan label's comment and followed by "|WALL:" and the wall id, so
        /// FindPlanCwLabelForWall can later find the label that belongs to a given wall.
        /// </summary>
        private const string AiCwPlanLabelComment = "GALROLIA_CW_PLAN_LABEL_V1";
        /// <summary>
        /// Second prefix that TryParsePlanCwLabelWallId also accepts when recognising plan labels;
        /// new comments are only ever written with the first prefix.
        /// </summary>
        private const string AiCwPlanLabelCommentLegacy = "AI_CW_PLAN_LABEL_V1";
        /// <summary>
        /// Name of the text note type used for plan labels; it is looked up case-insensitively and
        /// created by duplicating the default text type if absent.
        /// </summary>
        private const string CdCurtainWallTagTypeName = "CD Curtain Wall Tag 2.5mm";
        /// <summary>
        /// Text size in feet, Revit's internal length unit: 2.5 / 304.8 = 0.0082020997…, i.e. 2.5
        /// mm.
        /// </summary>
        private const double CdCurtainWallTagSizeFeet = 0.008202099737532808;

        /// <summary>
        /// Returns Succeeded when there are no curtain walls or when the transaction commits. Any
        /// exception goes to the catch, which reports the message and returns Failed. Because the
        /// transaction is then disposed without Commit, Revit rolls back every change made in this
        /// run.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = RevitCommandUtils.GetUidoc(commandData).Document;
            View view = doc.ActiveView;
            ElementId viewId = view?.Id ?? ElementId.InvalidElementId;
            View activePlan = view;

            // Only affects the fallback for the tagging plan list further down; the marker
            // snapshot list adds the active plan without this check.
            bool canTagPlan = AnnotationPlacementUtils.IsSupportedPlanView(view);

            try
            {
                // Collects curtain walls from the whole project, not only the active view, so
                // codes are consistent across all plans.
                var walls = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .Where(w => IsCurtainWall(w))
                    .ToList();

                // Exits before any transaction is started, so nothing in the model is touched.
                if (walls.Count == 0)
                {
                    GalroLiaUi.ShowInfo("GALROLIA", "No curtain walls found in this project.");
                    return Result.Succeeded;
                }

                // Keyed by the text built below, so two walls share a code only if their rounded
                // width and height in mm, type name, grid line counts and panel count all match.
                var uniqueCurtainWallTypes = new Dictionary<string, CurtainWallInfo>();
                foreach (var wall in walls)
                {
                    var metrics = GetCurtainWallMetrics(wall);
                    if (metrics == null) continue;

                    var wallType = wall.WallType != null ? wall.WallType.Name : "Curtain Wall";
                    // Example key: "3000 x 2700 | Storefront | V:4 | H:2 | P:15". The same string
                    // is rebuilt in the second loop and must stay identical, or walls will not
                    // find their group and get no code.
                    var dimKey = $"{metrics.Width} x {metrics.Height} | {wallType} | V:{metrics.VerticalLines} | H:{metrics.HorizontalLines} | P:{metrics.Panels}";
                    
                    // The first wall seen for a key becomes its representative; Count starts at 0
                    // and is incremented just below for this and every later wall.
                    if (!uniqueCurtainWallTypes.ContainsKey(dimKey))
                    {
                        uniqueCurtainWallTypes[dimKey] = new CurtainWallInfo
                        {
                            WidthMm = metrics.Width,
                            HeightMm = metrics.Height,
                            Count = 0,
                            Code = "",
                            Type = wallType,
                            VerticalLines = metrics.VerticalLines,
                            HorizontalLines = metrics.HorizontalLines,
                            Panels = metrics.Panels,
                            RepresentativeWallId = wall.Id,
                            IsElevationCapable = IsStraightCurtainWall(wall)
                        };
                    }
                    uniqueCurtainWallTypes[dimKey].Count++;
                    // A group whose first wall is curved can only get a section if a straight
                    // member exists, so the first straight wall found replaces the representative.
                    if (!uniqueCurtainWallTypes[dimKey].IsElevationCapable && IsStraightCurtainWall(wall))
                    {
                        uniqueCurtainWallTypes[dimKey].RepresentativeWallId = wall.Id;
                        uniqueCurtainWallTypes[dimKey].IsElevationCapable = true;
                    }
                }

                int i = 0;
                int totalLabelsTagged = 0;
                int legendSectionsCreated = 0;
                string curtainTagReport = "";
                // Shared by every call to TagCurtainWallsOnPlan and accumulates placement outcomes
                // across all plans for the final report.
                AnnotationPlacementStats tagStats = new AnnotationPlacementStats();

                // Every model change from here to Commit happens in this one transaction,
                // including the type duplication and view deletions.
                using (var t = new Transaction(doc, "GALROLIA Curtain Wall"))
                {
                    t.Start();

                    // Viewer snapshots are taken on these plans before any section exists, so
                    // HideNewPluginViewersOnPlans can tell the viewers created by this run from
                    // those already present.
                    var curtainTagPlans = GalroLiaReferenceMarkerVisibility.GetEligibleDocumentedPlans(doc);
                    if (curtainTagPlans.Count == 0 && activePlan is ViewPlan)
                    {
                        curtainTagPlans.Add((ViewPlan)activePlan);
                    }
                    // Maps each plan's id value to the reference viewer ids it shows right now.
                    Dictionary<long, HashSet<ElementId>> viewersBefore = SnapshotViewersByPlan(doc, curtainTagPlans);
                    var markerLog = new StringBuilder();

                    // Codes follow this sort, so numbering is by width first. Example: groups
                    // 1200×2700 and 2400×2100 become CW1 and CW2 respectively. Each rerun
                    // renumbers from the current model, so codes can shift when walls change.
                    foreach (var kvp in uniqueCurtainWallTypes.OrderBy(x => x.Value.WidthMm).ThenBy(x => x.Value.HeightMm).ThenBy(x => x.Value.Type).ThenBy(x => x.Value.VerticalLines).ThenBy(x => x.Value.HorizontalLines).ThenBy(x => x.Value.Panels))
                    {
                        kvp.Value.Code = "CW" + (i + 1);
                        i++;
                    }

                    // The panel count is written only if the shared parameter could be bound; the
                    // error text is not used further here.
                    bool hasPanelCountParam = GalroLiaCurtainWallPanelCountParameter.TryEnsureBound(doc, out string panelCountParamError);
                    foreach (var wall in walls)
                    {
                        var metrics = GetCurtainWallMetrics(wall);
                        if (metrics == null) continue;

                        var wallType = wall.WallType != null ? wall.WallType.Name : "Curtain Wall";
                        var dimKey = $"{metrics.Width} x {metrics.Height} | {wallType} | V:{metrics.VerticalLines} | H:{metrics.HorizontalLines} | P:{metrics.Panels}";
                        
                        // Walls whose metrics were null were never grouped and are skipped again
                        // here, so they keep their old comments.
                        if (uniqueCurtainWallTypes.ContainsKey(dimKey))
                        {
                            var info = uniqueCurtainWallTypes[dimKey];
                            Parameter comments = wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                            if (comments != null && !comments.IsReadOnly)
                            {
                                // The code goes into the wall's Comments parameter, which the
                                // schedule below reads as its "CW Code" column and filters on.
                                comments.Set(info.Code);
                            }
                            if (hasPanelCountParam)
                            {
                                GalroLiaCurtainWallPanelCountParameter.TrySetPanelCount(wall, info.Panels);
                            }
                        }
                    }

                    // Output from earlier runs is removed by exact schedule name and by view-name
                    // prefix before new views with the same names are created.
                    DeleteViewScheduleByName(doc, "GALROLIA Curtain Wall Schedule");
                    DeleteViewScheduleByName(doc, "AI Curtain Wall Schedule");
                    DeleteViewsByPrefix(doc, "AI CW Legend - ");
                    DeleteViewsByPrefix(doc, "CD CW - ");
                    DeleteViewsByPrefix(doc, "CW Legend - ");

                    // Schedules the Walls category; curtain walls are isolated below only by the
                    // filter on the code column.
                    var schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Walls));
                    schedule.Name = "GALROLIA Curtain Wall Schedule";
                    var def = schedule.Definition;

                    SchedulableField commentsField = null;
                    SchedulableField typeField = null;
                    SchedulableField lengthField = null;
                    SchedulableField heightField = null;
                    SchedulableField countField = null;
                    SchedulableField panelCountField = null;
                    // Fields are matched by their displayed names. A name that doesn't match
                    // leaves its field null, and every later step for that column is skipped.
                    foreach (var field in def.GetSchedulableFields())
                    {
                        string name = field.GetName(doc);
                        if (name == "Comments") commentsField = field;
                        else if (name == "Type") typeField = field;
                        else if (name == "Length") lengthField = field;
                        else if (name == "Unconnected Height") heightField = field;
                        else if (name == "Count") countField = field;
                        else if (string.Equals(name, "CD Panel Count", StringComparison.OrdinalIgnoreCase)) panelCountField = field;
                    }

                    ScheduleField codeScheduleField = null;
                    ScheduleField typeScheduleField = null;
                    ScheduleField lengthScheduleField = null;
                    ScheduleField heightScheduleField = null;
                    ScheduleField countScheduleField = null;
                    ScheduleField panelScheduleField = null;

                    // Fields are added in this order, which fixes the column order of the
                    // schedule.
                    if (commentsField != null) codeScheduleField = def.AddField(commentsField);
                    if (typeField != null) typeScheduleField = def.AddField(typeField);
                    if (lengthField != null) lengthScheduleField = def.AddField(lengthField);
                    if (heightField != null) heightScheduleField = def.AddField(heightField);
                    if (countField != null) countScheduleField = def.AddField(countField);
                    if (panelCountField != null) panelScheduleField = def.AddField(panelCountField);

                    if (codeScheduleField != null) codeScheduleField.ColumnHeading = "CW Code";
                    if (typeScheduleField != null) typeScheduleField.ColumnHeading = "Type";
                    if (lengthScheduleField != null) lengthScheduleField.ColumnHeading = "Width";
                    if (heightScheduleField != null) heightScheduleField.ColumnHeading = "Height";
                    if (countScheduleField != null) countScheduleField.ColumnHeading = "Qty";
                    if (panelScheduleField != null) panelScheduleField.ColumnHeading = "Panels";

                    // Only rows whose Comments contain "CW" remain, i.e. the walls coded above;
                    // other walls with such text in Comments would also pass.
                    if (codeScheduleField != null)
                    {
                        var codeFilter = new ScheduleFilter(codeScheduleField.FieldId, ScheduleFilterType.Contains, "CW");
                        def.AddFilter(codeFilter);
                    }

                    // Grouping by code, then width, then height.
                    if (codeScheduleField != null) def.AddSortGroupField(new ScheduleSortGroupField(codeScheduleField.FieldId));
                    if (lengthScheduleField != null) def.AddSortGroupField(new ScheduleSortGroupField(lengthScheduleField.FieldId));
                    if (heightScheduleField != null) def.AddSortGroupField(new ScheduleSortGroupField(heightScheduleField.FieldId));
                    // With itemizing off, walls that share the grouped values collapse into one
                    // row, and the Count column gives how many walls each row stands for.
                    def.IsItemized = false;

                    // The first section view family type found is used. If none exists, the
                    // exception rolls back the whole run through the outer catch.
                    var sectionType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(vft => vft.ViewFamily == ViewFamily.Section);
                    if (sectionType == null) throw new Exception("No section view type found.");

                    var cwLegendSections = new List<ViewSection>();

                    // Same sort as the code numbering, so sections are created in CW1, CW2… order.
                    foreach (var kvp in uniqueCurtainWallTypes.OrderBy(x => x.Value.WidthMm).ThenBy(x => x.Value.HeightMm).ThenBy(x => x.Value.Type).ThenBy(x => x.Value.VerticalLines).ThenBy(x => x.Value.HorizontalLines).ThenBy(x => x.Value.Panels))
                    {
                        var info = kvp.Value;
                        // Groups with no straight representative, or whose representative is
                        // missing, not located by a curve, not a Line or without a bounding box,
                        // get no section.
                        if (!info.IsElevationCapable) continue;
                        var wall = doc.GetElement(info.RepresentativeWallId) as Wall;
                        if (wall == null) continue;

                        LocationCurve lc = wall.Location as LocationCurve;
                        if (lc == null || lc.Curve == null) continue;

                        Line line = lc.Curve as Line;
                        if (line == null) continue;

                        XYZ p1 = line.GetEndPoint(0);
                        XYZ p2 = line.GetEndPoint(1);

                        // Builds an orthonormal frame from the wall line. Example: a wall along +X
                        // gives lineDir (1,0,0), viewDir = (1,0,0)×(0,0,1) = (0,−1,0), and
                        // viewRight recomputed as (0,0,1)×(0,−1,0) = (1,0,0).
                        XYZ lineDir = (p2 - p1).Normalize();
                        XYZ viewUp = XYZ.BasisZ;
                        XYZ viewRight = lineDir;
                        // Recomputing viewRight from viewUp and viewDir makes the three axes
                        // mutually perpendicular before they become the section transform.
                        XYZ viewDir = viewRight.CrossProduct(viewUp).Normalize();
                        viewRight = viewUp.CrossProduct(viewDir).Normalize();

                        XYZ center = (p1 + p2) * 0.5;
                        var bb = wall.get_BoundingBox(null);
                        if (bb == null) continue;

                        double wallLength = line.Length;
                        double wallHeight = bb.Max.Z - bb.Min.Z;
                        double wallCenterZ = (bb.Max.Z + bb.Min.Z) / 2.0;

                        // 100 mm expressed in feet and negated; the section origin is shifted 100
                        // mm against viewDir from the wall centre.
                        double offset = -1.0 * (100.0 / 304.8);
                        double farClip = 0.1;
                        double nearClip = 0.3;

                        // Half extents in feet with 0.15 ft extra margin on each side. Example: a
                        // 6 ft long, 10 ft high wall gives width 3.15 and height 5.15.
                        double width = wallLength / 2.0 + 0.15;
                        double height = wallHeight / 2.0 + 0.15;

                        // Centred on the wall line in plan and on the bounding-box mid-height
                        // vertically.
                        XYZ sectionOrigin = new XYZ(center.X, center.Y, wallCenterZ) + (viewDir * offset);

                        Transform t_section = Transform.Identity;
                        t_section.Origin = sectionOrigin;
                        t_section.BasisX = viewRight;
                        t_section.BasisY = viewUp;
                        t_section.BasisZ = viewDir;

                        BoundingBoxXYZ sectionBox = new BoundingBoxXYZ();
                        sectionBox.Transform = t_section;
                        // The box spans −0.1 to +0.3 ft along viewDir around the shifted origin,
                        // which sets the section's clip depth.
                        sectionBox.Min = new XYZ(-width, -height, -farClip);
                        sectionBox.Max = new XYZ(width, height, nearClip);

                        // CreateSection also places a section marker on plans; those markers are
                        // the reference viewers hidden later by HideNewPluginViewersOnPlans.
                        ViewSection sectionView = ViewSection.CreateSection(doc, sectionType.Id, sectionBox);
                        if (sectionView != null)
                        {
                            string desiredLegendViewName = GalroLiaLegendViewNames.BuildCurtainWallLegendViewName(info.Code);
                            string legendViewName = desiredLegendViewName;
                            int nameIndex = 1;
                            // Appends " 1", then " 2", and so on to the desired name until no view
                            // has it. Example: if "X" and "X 1" exist, the view becomes "X 2".
                            while (new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Any(v => v.Name == legendViewName))
                            {
                                legendViewName = desiredLegendViewName + " " + nameIndex;
                                nameIndex++;
                            }
                            sectionView.Name = legendViewName;
                            try
                            {
                                sectionView.CropBoxActive = true;
                                sectionView.CropBoxVisible = false;
                            }
                            catch { }
                            // Crop and detail settings are attempted independently; a failure in
                            // one leaves the view with its default for that setting and does not
                            // stop the loop.
                            try { sectionView.DetailLevel = ViewDetailLevel.Fine; } catch { }

                            // Each category is hidden only if it exists and the view allows hiding
                            // it; failures are swallowed by HideCategoryIfPossible.
                            HideCategoryIfPossible(doc, sectionView, BuiltInCategory.OST_Grids);
                            HideCategoryIfPossible(doc, sectionView, BuiltInCategory.OST_Levels);
                            HideCategoryIfPossible(doc, sectionView, BuiltInCategory.OST_Sections);
                            HideCategoryIfPossible(doc, sectionView, BuiltInCategory.OST_Furniture);
                            HideCategoryIfPossible(doc, sectionView, BuiltInCategory.OST_FurnitureSystems);
                            HideCategoryIfPossible(doc, sectionView, BuiltInCategory.OST_Casework);
                            HideCategoryIfPossible(doc, sectionView, BuiltInCategory.OST_GenericModel);
                            HideCategoryIfPossible(doc, sectionView, BuiltInCategory.OST_PlumbingFixtures);
                            HideCategoryIfPossible(doc, sectionView, BuiltInCategory.OST_Stairs);
                            // Two entries are given by raw numeric category value and go through
                            // the same guarded path as the named ones.
                            HideCategoryIfPossible(doc, sectionView, (BuiltInCategory)(-2000175));
                            HideCategoryIfPossible(doc, sectionView, BuiltInCategory.OST_TextNotes);
                            HideCategoryIfPossible(doc, sectionView, BuiltInCategory.OST_RoomTags);
                            HideCategoryIfPossible(doc, sectionView, (BuiltInCategory)(-2005020));

                            GalroLiaPresentationViewCategories.EnsureDimensionsVisible(doc, sectionView);

                            cwLegendSections.Add(sectionView);
                            legendSectionsCreated++;
                        }
                    }

                    // Must run after every section is created so the after-collection includes all
                    // markers this loop added.
                    HideNewPluginViewersOnPlans(doc, curtainTagPlans, viewersBefore, legendSectionsCreated, markerLog);

                    // Runs inside the transaction because it may duplicate a type; if it returns
                    // null, labels use the document's default text note type.
                    var cdCurtainWallTagType = GetOrCreateCdCurtainWallTagType(doc);
                    var textTypeIdForTagging = cdCurtainWallTagType != null
                        ? cdCurtainWallTagType.Id
                        : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);

                    // Recomputed rather than reusing curtainTagPlans; the active-plan fallback
                    // here also requires canTagPlan.
                    var eligiblePlans = GalroLiaReferenceMarkerVisibility.GetEligibleDocumentedPlans(doc);
                    if (eligiblePlans.Count == 0 && canTagPlan && activePlan is ViewPlan)
                    {
                        eligiblePlans.Add((ViewPlan)activePlan);
                    }

                    var tagLog = new StringBuilder();
                    tagLog.AppendLine();
                    tagLog.AppendLine("CURTAIN WALL PLAN TAGGING");
                    tagLog.AppendLine("------------------------");
                    tagLog.AppendLine("eligiblePlans=" + eligiblePlans.Count);
                    int totalLabelsCreated = 0;
                    int totalLabelsReused = 0;
                    int totalLabelsUpdatedToCd = 0;
                    int totalPlanDupesPrevented = 0;
                    int totalFailedLabels = 0;
                    // Null entries and view templates are skipped; every other plan is tagged and
                    // logs its own counts.
                    for (int planIdx = 0; planIdx < eligiblePlans.Count; planIdx++)
                    {
                        ViewPlan planView = eligiblePlans[planIdx];
                        if (planView == null || planView.IsTemplate)
                        {
                            continue;
                        }

                        TagCurtainWallsOnPlan(
                            doc,
                            planView,
                            textTypeIdForTagging,
                            tagStats,
                            out int labelsCreated,
                            out int labelsReused,
                            out int labelsUpdatedToCdTextType,
                            out int duplicatesPrevented,
                            out int failedLabels,
                            out int visibleCurtainWalls);

                        totalLabelsCreated += labelsCreated;
                        totalLabelsReused += labelsReused;
                        totalLabelsUpdatedToCd += labelsUpdatedToCdTextType;
                        totalPlanDupesPrevented += duplicatesPrevented;
                        totalFailedLabels += failedLabels;
                        // Only newly created labels count toward TagsCreated; reused labels are
                        // reported separately.
                        totalLabelsTagged += labelsCreated;

                        tagLog.AppendLine("Plan=" + planView.Name);
                        tagLog.AppendLine("visibleCurtainWalls=" + visibleCurtainWalls);
                        tagLog.AppendLine("labelsCreated=" + labelsCreated);
                        tagLog.AppendLine("labelsReused=" + labelsReused);
                        tagLog.AppendLine("labelsUpdatedToCdTextType=" + labelsUpdatedToCdTextType);
                        tagLog.AppendLine("duplicatesPrevented=" + duplicatesPrevented);
                        tagLog.AppendLine("failedLabels=" + failedLabels);
                    }

                    tagStats.TagsCreated = totalLabelsTagged;
                    // The report is built here, so marker-log lines appended later during marker
                    // cleanup are not part of the message shown.
                    curtainTagReport = "\n" + tagStats.FormatCurtainWallLabelReport()
                        + tagLog.ToString();
                    if (markerLog != null && markerLog.Length > 0)
                    {
                        curtainTagReport += "\n" + markerLog.ToString();
                    }
                    // With no eligible plans, the tagging summary is replaced by this notice plus
                    // the marker log.
                    if (eligiblePlans.Count == 0)
                    {
                        curtainTagReport = "\nNo eligible documented floor plans for CW tagging."
                            + (markerLog != null ? "\n" + markerLog.ToString() : "");
                    }

                    // Registration results are discarded; a failed registration does not stop the
                    // run.
                    GalroLiaOutputRegistry.TryRegister(
                        doc,
                        schedule,
                        "CurtainWallSchedule",
                        "CurtainWallCommand",
                        out _);
                    if (cwLegendSections != null)
                    {
                        for (int si = 0; si < cwLegendSections.Count; si++)
                        {
                            ViewSection sec = cwLegendSections[si];
                            if (sec == null)
                            {
                                continue;
                            }

                            GalroLiaOutputRegistry.TryRegister(
                                doc,
                                sec,
                                "CurtainWallLegend",
                                "CurtainWallCommand",
                                out _);
                        }
                    }

                    // In silent one-click execution, hiding markers on documentation views is
                    // skipped and only a log line records that.
                    if (!RevitAIPlugin.Shared.GalroLiaOneClickContext.SilentExecution)
                    {
                        var cwSourceMarkerCandidates = new List<ElementId>();
                        if (cwLegendSections != null)
                        {
                            for (int ci = 0; ci < cwLegendSections.Count; ci++)
                            {
                                ViewSection sec = cwLegendSections[ci];
                                if (sec != null)
                                {
                                    cwSourceMarkerCandidates.Add(sec.Id);
                                }
                            }
                        }

                        var activePlanForCw = doc.ActiveView as ViewPlan;
                        var markerCleanupWatch = Stopwatch.StartNew();
                        // Passes the ids of the sections created this run as the marker sources to
                        // act on, along with the active plan and the shared log.
                        int hiddenLegendMarkers = GalroLiaReferenceMarkerVisibility.HideInternalPresentationMarkersOnDocumentationViews(
                            doc,
                            cwSourceMarkerCandidates,
                            activePlanForCw,
                            markerLog);
                        markerCleanupWatch.Stop();
                        if (markerLog != null)
                        {
                            markerLog.AppendLine("CurtainWallSourceMarkerCount=" + cwSourceMarkerCandidates.Count);
                            markerLog.AppendLine("CurtainWallMarkerCleanupMs=" + markerCleanupWatch.ElapsedMilliseconds);
                            markerLog.AppendLine("CurtainWallMarkersHidden=" + hiddenLegendMarkers);
                        }
                    }
                    else if (markerLog != null)
                    {
                        markerLog.AppendLine("CurtainWallMarkerCleanupDeferred=OneClickCombinedPass");
                    }

                    // Commit makes all steps permanent together; the success dialog is shown only
                    // after it.
                    t.Commit();
                    GalroLiaUi.ShowInfo("Success", "GALROLIA Curtain Wall Schedule created, " + legendSectionsCreated + " representative elevation views created." + curtainTagReport);
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The message is handed back to Revit through the ref parameter as well as shown
                // to the user.
                message = ex.Message;
                GalroLiaUi.ShowFailure("Error", ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns an entry for every non-null plan. If collecting a plan's viewers throws, that
        /// plan still gets an entry, with an empty set.
        /// </summary>
        private static Dictionary<long, HashSet<ElementId>> SnapshotViewersByPlan(Document doc, List<ViewPlan> plans)
        {
            var map = new Dictionary<long, HashSet<ElementId>>();
            if (doc == null || plans == null)
            {
                return map;
            }

            for (int i = 0; i < plans.Count; i++)
            {
                ViewPlan plan = plans[i];
                if (plan == null)
                {
                    continue;
                }

                var ids = new HashSet<ElementId>();
                try
                {
                    IList<Element> viewers = new FilteredElementCollector(doc, plan.Id)
                        .OfCategory(BuiltInCategory.OST_ReferenceViewer)
                        .WhereElementIsNotElementType()
                        .ToElements();
                    for (int v = 0; v < viewers.Count; v++)
                    {
                        if (viewers[v] != null)
                        {
                            ids.Add(viewers[v].Id);
                        }
                    }
                }
                catch
                {
                }

                // Keyed by the id's long value so lookups in HideNewPluginViewersOnPlans do not
                // depend on ElementId instances.
                map[plan.Id.Value] = ids;
            }

            return map;
        }

        /// <summary>
        /// For each plan, hides the reference viewers present now that were absent from the earlier
        /// snapshot, and writes a log block per plan whenever a log is given.
        /// </summary>
        private static void HideNewPluginViewersOnPlans(
            Document doc,
            List<ViewPlan> plans,
            Dictionary<long, HashSet<ElementId>> viewersBeforeByPlan,
            int legendSectionsCreated,
            StringBuilder log)
        {
            if (doc == null || plans == null)
            {
                return;
            }

            for (int i = 0; i < plans.Count; i++)
            {
                ViewPlan plan = plans[i];
                if (plan == null)
                {
                    continue;
                }

                // A plan without a snapshot is treated as having had no viewers before, so every
                // viewer found on it counts as new.
                if (viewersBeforeByPlan == null || !viewersBeforeByPlan.TryGetValue(plan.Id.Value, out var before) || before == null)
                {
                    before = new HashSet<ElementId>();
                }

                var after = new List<ElementId>();
                try
                {
                    after = new FilteredElementCollector(doc, plan.Id)
                        .OfCategory(BuiltInCategory.OST_ReferenceViewer)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Select(e => e.Id)
                        .ToList();
                }
                catch
                {
                }

                // Example: before {10,11}, after {10,11,42,43} gives new ids {42,43}; only those
                // are hidden, and 10 and 11 are left as they are.
                var pluginViewerIds = after.Where(id => id != null && !before.Contains(id)).ToList();
                int hidden = 0;
                if (pluginViewerIds.Count > 0)
                {
                    try
                    {
                        plan.HideElements(pluginViewerIds);
                        hidden = pluginViewerIds.Count;
                    }
                    catch
                    {
                        hidden = 0;
                    }
                }

                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("CURTAIN WALL SECTION MARKER CLEANUP");
                    log.AppendLine("-----------------------------------");
                    log.AppendLine("Plan=" + plan.Name);
                    log.AppendLine("legendSectionsCreated=" + legendSectionsCreated);
                    log.AppendLine("viewerIdsBefore=" + string.Join(",", before.Select(x => x.Value)));
                    log.AppendLine("viewerIdsAfter=" + string.Join(",", after.Select(x => x.Value)));
                    log.AppendLine("newPluginViewerIds=" + string.Join(",", pluginViewerIds.Select(x => x.Value)));
                    log.AppendLine("pluginViewerIdsHidden=" + hidden);
                    // Viewers already present before the run: after count minus new count, floored
                    // at 0.
                    log.AppendLine("userViewerIdsUntouched=" + Math.Max(0, after.Count - pluginViewerIds.Count));
                    // Also "yes" when there was nothing new to hide (0 == 0); it is "no" only when
                    // HideElements threw.
                    log.AppendLine("cleanupPassed=" + (hidden == pluginViewerIds.Count ? "yes" : "no"));
                }
            }
        }

        /// <summary>
        /// Returns the existing or newly duplicated label type with its size set to 2.5 mm, or null
        /// when the document is null or the default text type is missing or cannot be duplicated.
        /// </summary>
        private static TextNoteType GetOrCreateCdCurtainWallTagType(Document doc)
        {
            if (doc == null) return null;

            var existing = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .FirstOrDefault(x => x != null && string.Equals(x.Name, CdCurtainWallTagTypeName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                TrySetTextSize(existing, CdCurtainWallTagSizeFeet);
                return existing;
            }

            // The new type is copied from the document's default text note type, so it inherits
            // that type's settings other than size.
            ElementId defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            var sourceType = doc.GetElement(defaultId) as TextNoteType;
            if (sourceType == null) return null;

            var duplicated = sourceType.Duplicate(CdCurtainWallTagTypeName) as TextNoteType;
            if (duplicated == null) return null;

            TrySetTextSize(duplicated, CdCurtainWallTagSizeFeet);
            return duplicated;
        }

        /// <summary>
        /// Silently leaves the type unchanged when the size parameter is missing, read-only or
        /// rejects the value.
        /// </summary>
        private static void TrySetTextSize(TextNoteType type, double sizeFeet)
        {
            if (type == null) return;
            try
            {
                Parameter p = type.get_Parameter(BuiltInParameter.TEXT_SIZE);
                if (p != null && !p.IsReadOnly)
                {
                    p.Set(sizeFeet);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates or updates one code label per curtain wall visible in the plan. It returns
        /// per-plan counts through the out parameters and adds placement outcomes to tagStats. All
        /// outs are zero if an input is null or the type id is invalid.
        /// </summary>
        private static void TagCurtainWallsOnPlan(
            Document doc,
            ViewPlan plan,
            ElementId textTypeId,
            AnnotationPlacementStats tagStats,
            out int labelsCreated,
            out int labelsReused,
            out int labelsUpdatedToCdTextType,
            out int duplicatesPrevented,
            out int failedLabels,
            out int visibleCurtainWalls)
        {
            labelsCreated = 0;
            labelsReused = 0;
            labelsUpdatedToCdTextType = 0;
            duplicatesPrevented = 0;
            failedLabels = 0;
            visibleCurtainWalls = 0;

            if (doc == null || plan == null || textTypeId == null || textTypeId == ElementId.InvalidElementId)
                return;

            // Collected within the plan view, so only walls visible in that plan get labels there.
            var walls = new FilteredElementCollector(doc, plan.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(w => IsCurtainWall(w))
                .ToList();
            visibleCurtainWalls = walls.Count;

            // Walls are visited in a stable sorted order, and each placed label joins the obstacle
            // list, so later labels avoid earlier ones.
            var ordered = AnnotationPlacementUtils.SortElementsStable(plan, walls.Cast<Element>());
            var obstacles = AnnotationPlacementUtils.CollectObstacles(doc, plan, null);
            // Both distances are given in paper millimetres and converted to model feet for this
            // plan: a 1.5 mm reserve around each placed label and a 0.5 mm tolerance for "did not
            // move".
            double annotationReserveFeet = AnnotationPlacementUtils.PaperMmToModelFeet(plan, 1.5);
            double relocationToleranceFeet = AnnotationPlacementUtils.PaperMmToModelFeet(plan, 0.5);

            for (int i = 0; i < ordered.Count; i++)
            {
                Wall wall = ordered[i] as Wall;
                if (wall == null)
                {
                    continue;
                }

                LocationCurve lc = wall.Location as LocationCurve;
                if (lc == null || lc.Curve == null)
                {
                    continue;
                }

                Autodesk.Revit.DB.XYZ p1 = lc.Curve.GetEndPoint(0);
                Autodesk.Revit.DB.XYZ p2 = lc.Curve.GetEndPoint(1);
                Autodesk.Revit.DB.XYZ mid = (p1 + p2) * 0.5;

                // Walls with no resolvable code get no label and are not counted as failures.
                string code = RevitAIPlugin.Migration2026.Shared.CurtainWallCodeResolver.GetCode(wall);
                if (string.IsNullOrEmpty(code))
                {
                    continue;
                }

                var candidates = AnnotationPlacementUtils.BuildCurtainWallCandidates(plan, wall);
                // Used only as the initial insertion point for a new label; the final position
                // comes from PlaceTextNoteAtBestCandidate.
                Autodesk.Revit.DB.XYZ fallbackCenter = candidates.Count > 0 ? candidates[0].Point : mid;

                // An existing label is found by the wall id stored in its comment, not by position
                // or text.
                TextNote existing = FindPlanCwLabelForWall(doc, plan, wall.Id);
                bool isUpdate = existing != null;
                Autodesk.Revit.DB.XYZ previousPoint = null;
                // A reused label counts both as reused and as a prevented duplicate. Its old
                // position is kept for the moved check, and text and type are corrected when they
                // differ.
                if (isUpdate)
                {
                    duplicatesPrevented++;
                    labelsReused++;
                    previousPoint = existing.Coord;
                    try
                    {
                        if (existing.Text != code)
                        {
                            existing.Text = code;
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (existing.GetTypeId() != textTypeId)
                        {
                            existing.ChangeTypeId(textTypeId);
                            labelsUpdatedToCdTextType++;
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // New labels use the CD text type id passed in, so they need no type update.
                    existing = TextNote.Create(doc, plan.Id, fallbackCenter, code, textTypeId);
                    if (existing != null)
                    {
                        labelsCreated++;
                    }
                }

                // Reached only when creation returned null; the failure is counted in both the
                // per-plan count and tagStats.
                if (existing == null)
                {
                    failedLabels++;
                    if (tagStats != null)
                    {
                        tagStats.FailedPlacements++;
                    }
                    continue;
                }

                // Rewrites the comment marker on every run, so created and reused labels can both
                // be found on the next run.
                SiteGroundHelper.TrySetElementComment(
                    existing,
                    BuildPlanCwLabelComment(wall.Id));

                // Chooses among the wall's candidate points while avoiding the current obstacles,
                // and reports success, fallback use and the final point.
                AnnotationPlacementResult placementResult = AnnotationPlacementUtils.PlaceTextNoteAtBestCandidate(
                    doc,
                    plan,
                    existing,
                    wall.Id,
                    candidates,
                    obstacles);

                // Each label lands in exactly one outcome: failed, least-overlap fallback, or
                // clean. Clean updates are further split into repositioned or retained.
                if (tagStats != null)
                {
                    if (!placementResult.Success)
                    {
                        tagStats.FailedPlacements++;
                    }
                    else if (placementResult.UsedFallback)
                    {
                        tagStats.LeastOverlapFallbacks++;
                        if (isUpdate)
                        {
                            tagStats.ExistingRepositioned++;
                        }
                    }
                    else if (isUpdate)
                    {
                        // Counts as moved when either point is unknown or the shift exceeds the
                        // 0.5 mm tolerance.
                        bool moved = previousPoint == null
                            || placementResult.FinalPoint == null
                            || previousPoint.DistanceTo(placementResult.FinalPoint) > relocationToleranceFeet;
                        if (moved)
                        {
                            tagStats.ExistingRepositioned++;
                        }
                        else
                        {
                            tagStats.ExistingCleanRetained++;
                        }
                        tagStats.CleanPlacements++;
                    }
                    else
                    {
                        tagStats.CleanPlacements++;
                    }
                }

                // Placement failure adds to failedLabels even though the label exists and stays in
                // the view.
                if (!placementResult.Success)
                {
                    failedLabels++;
                }

                // Called for every label that exists, including failed placements, together with
                // the 1.5 mm reserve, so following walls see it as occupied space.
                AnnotationPlacementUtils.AddDynamicObstacle(
                    obstacles,
                    plan,
                    existing,
                    annotationReserveFeet);
            }
        }

        /// <summary>
        /// Example: wall id 123456 gives the first prefix followed by "|WALL:123456"; a null id is
        /// written as −1.
        /// </summary>
        private static string BuildPlanCwLabelComment(ElementId wallId)
        {
            long idLong = wallId != null ? wallId.Value : -1;
            return AiCwPlanLabelComment + "|WALL:" + idLong;
        }

        /// <summary>
        /// Accepts either prefix case-insensitively and returns false for empty input, a missing
        /// "|WALL:" part or a non-numeric id.
        /// </summary>
        private static bool TryParsePlanCwLabelWallId(string comment, out int wallId)
        {
            wallId = -1;
            if (string.IsNullOrEmpty(comment))
            {
                return false;
            }

            if (!comment.StartsWith(AiCwPlanLabelComment, StringComparison.OrdinalIgnoreCase)
                && !comment.StartsWith(AiCwPlanLabelCommentLegacy, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int pos = comment.IndexOf("|WALL:", StringComparison.OrdinalIgnoreCase);
            if (pos < 0)
            {
                return false;
            }

            // Skips the 6 characters of "|WALL:" and parses everything after it as the id.
            string value = comment.Substring(pos + 6);
            return int.TryParse(value, out wallId);
        }

        /// <summary>
        /// Returns the first text note in the view whose comment marker names this wall, or null;
        /// errors while scanning are swallowed and also give null.
        /// </summary>
        private static TextNote FindPlanCwLabelForWall(Document doc, View view, ElementId wallId)
        {
            if (doc == null || view == null || wallId == null)
            {
                return null;
            }

            try
            {
                IList<Element> existing = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(TextNote))
                    .WhereElementIsNotElementType()
                    .ToElements();
                for (int i = 0; i < existing.Count; i++)
                {
                    TextNote note = existing[i] as TextNote;
                    if (note == null)
                    {
                        continue;
                    }

                    string comment = SiteGroundHelper.GetElementComment(note);
                    if (string.IsNullOrEmpty(comment) || !TryParsePlanCwLabelWallId(comment, out int parsedWallId))
                    {
                        continue;
                    }

                    // A note whose comment has a valid marker for another wall is passed over, so
                    // each wall only reclaims its own label.
                    if (parsedWallId == wallId.Value)
                    {
                        return note;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns null for a null wall, a missing bounding box or a wall not located by a curve;
        /// such walls are left out of grouping and coding.
        /// </summary>
        private static CurtainWallMetrics GetCurtainWallMetrics(Wall wall)
        {
            if (wall == null) return null;
            var bb = wall.get_BoundingBox(null);
            if (bb == null) return null;
            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null || lc.Curve == null) return null;
            
            double wallLength = lc.Curve.Length;
            double wallHeight = bb.Max.Z - bb.Min.Z;
            // Feet are converted to whole millimetres with 304.8 mm per foot, so small length
            // differences merge. Example: 9.8425 ft × 304.8 = 2999.99 rounds to 3000.
            int wMm = (int)Math.Round(wallLength * 304.8);
            int hMm = (int)Math.Round(wallHeight * 304.8);

            int vLines = 0;
            int hLines = 0;
            int panels = 0;

            var cg = wall.CurtainGrid;
            if (cg != null)
            {
                // V grid lines are reported as vertical lines and U grid lines as horizontal. A
                // wall without a curtain grid has zero for all three counts.
                vLines = cg.GetVGridLineIds().Count;
                hLines = cg.GetUGridLineIds().Count;
                panels = cg.GetPanelIds().Count;
            }

            return new CurtainWallMetrics
            {
                Width = wMm,
                Height = hMm,
                VerticalLines = vLines,
                HorizontalLines = hLines,
                Panels = panels
            };
        }

        /// <summary>
        /// True only for walls located by a straight Line; arcs and other curves return false and
        /// get no section.
        /// </summary>
        private static bool IsStraightCurtainWall(Wall wall)
        {
            if (wall == null) return false;
            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null || lc.Curve == null) return false;
            return lc.Curve is Line;
        }

        /// <summary>
        /// Any error, including a null view, is swallowed, so a category that can't be hidden stays
        /// visible without stopping the run.
        /// </summary>
        private static void HideCategoryIfPossible(Document doc, View view, BuiltInCategory bic)
        {
            try
            {
                Category cat = Autodesk.Revit.DB.Category.GetCategory(doc, bic);
                if (cat != null && view.CanCategoryBeHidden(cat.Id))
                {
                    view.SetCategoryHidden(cat.Id, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes only the first schedule whose name matches exactly.
        /// </summary>
        private void DeleteViewScheduleByName(Document doc, string name)
        {
            var existing = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .FirstOrDefault(x => x.Name == name);

            if (existing != null)
            {
                doc.Delete(existing.Id);
            }
        }

        /// <summary>
        /// Matches by case-sensitive prefix and skips view templates; all matches are deleted in
        /// one call.
        /// </summary>
        private void DeleteViewsByPrefix(Document doc, string prefix)
        {
            var viewsToDelete = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(prefix))
                .Select(v => v.Id)
                .ToList();

            if (viewsToDelete.Count > 0)
            {
                doc.Delete(viewsToDelete);
            }
        }

        /// <summary>
        /// One entry per group key. Count is the number of walls in the group, Code is filled after
        /// sorting, and RepresentativeWallId names the wall a section is cut through.
        /// </summary>
        private class CurtainWallInfo
        {
            public int WidthMm { get; set; }
            public int HeightMm { get; set; }
            public int Count { get; set; }
            public string Code { get; set; }
            public string Type { get; set; }
            public int VerticalLines { get; set; }
            public int HorizontalLines { get; set; }
            public int Panels { get; set; }
            public ElementId RepresentativeWallId { get; set; }
            public bool IsElevationCapable { get; set; }
        }

        /// <summary>
        /// Width and Height are in whole millimetres, as rounded by GetCurtainWallMetrics.
        /// </summary>
        private class CurtainWallMetrics
        {
            public int Width { get; set; }
            public int Height { get; set; }
            public int VerticalLines { get; set; }
            public int HorizontalLines { get; set; }
            public int Panels { get; set; }
        }

        /// <summary>
        /// Walls with no wall type are treated as not curtain walls.
        /// </summary>
        private static bool IsCurtainWall(Wall wall)
        {
            if (wall == null)
                return false;
            if (wall.WallType == null)
                return false;
            return wall.WallType.Kind == WallKind.Curtain;
        }
    }
}
