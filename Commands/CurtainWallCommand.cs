/*
 * Groups every curtain wall in the model by rounded size, wall type name, grid line counts and
 * panel count, then gives each group a code such as CW1 and writes it to each wall's Comments
 * parameter. Inside one transaction it then rebuilds a wall schedule filtered on those codes,
 * creates a section view for each group that has a straight representative wall, hides the section
 * markers this adds to documented plans, and places or reuses one text label per curtain wall on
 * each eligible plan. Labels are tied to their wall through a marker string in the label's own
 * comment, so reruns update labels instead of duplicating them. Counters from each step are
 * gathered into a report shown when the command finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction for this command, so Execute must
    /// start and commit its own before changing the model.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CurtainWallCommand : IExternalCommand
    {
        /// <summary>
        /// Prefix written into each plan label's comment; it is followed by "|WALL:" and the wall's
        /// integer id so the label can be found again on a later run.
        /// </summary>
        private const string AiCwPlanLabelComment = "GALROLIA_CW_PLAN_LABEL_V1";
        /// <summary>
        /// Older prefix that is still accepted when reading label comments, so labels stamped with
        /// it are reused instead of duplicated; new labels are never stamped with it.
        /// </summary>
        private const string AiCwPlanLabelCommentLegacy = "AI_CW_PLAN_LABEL_V1";
        /// <summary>
        /// Name of the text note type used for plan labels; lookup is case-insensitive, and the
        /// type is created from the default text type when absent.
        /// </summary>
        private const string CdCurtainWallTagTypeName = "CD Curtain Wall Tag 2.5mm";
        /// <summary>
        /// Text size in feet, the unit Revit stores internally: 2.5 / 304.8 = 0.0082020997…, which
        /// matches the 2.5 mm in the type name.
        /// </summary>
        private const double CdCurtainWallTagSizeFeet = 0.008202099737532808;

        /// <summary>
        /// Returns Succeeded when no curtain walls exist or all steps finish; any exception is
        /// caught below, reported, and returns Failed with the message filled in.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = RevitCommandUtils.GetUidoc(commandData).Document;
            View originalView = doc.ActiveView;
            ElementId originalViewId = originalView != null ? originalView.Id : ElementId.InvalidElementId;
            View originalActiveView = originalView;
            // Computed before any views are created so the later fallback to the starting view
            // reflects the view the user ran the command from.
            bool wasSupportedPlan = AnnotationPlacementUtils.IsSupportedPlanView(originalView);

            try
            {
                // Document-wide collector, not limited to a view, so walls absent from every plan
                // still receive a code and appear in the schedule.
                List<Wall> curtainWalls = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .Where(w => IsCurtainWall(w))
                    .ToList();

                if (curtainWalls.Count == 0)
                {
                    GalroLiaUi.ShowInfo("GALROLIA", "No curtain walls found in this project.");
                    return Result.Succeeded;
                }

                // Keyed by the composite string built below; walls whose keys are equal share one
                // group, one code and one representative section.
                Dictionary<string, TypeGroup> typeGroups = new Dictionary<string, TypeGroup>();

                foreach (Wall wall in curtainWalls)
                {
                    CurtainMetrics metrics = GetCurtainWallMetrics(wall);
                    // Walls without a bounding box or location curve yield no metrics and are left
                    // out of grouping, coding and the schedule.
                    if (metrics == null) continue;

                    string type = wall.WallType != null ? wall.WallType.Name : "Curtain Wall";
                    // Example: a wall 3000 mm long and 2700 mm high of type "CW Type A" with 4 V
                    // lines, 2 U lines and 15 panels gives "3000 x 2700 | CW Type A | V:4 | H:2 |
                    // P:15". The second pass rebuilds this exact string to find the wall's group,
                    // so both places must change together.
                    string normalizedKey = $"{metrics.WidthMm} x {metrics.HeightMm} | {type} | V:{metrics.VerticalDivisions} | H:{metrics.HorizontalDivisions} | P:{metrics.PanelCount}";

                    if (!typeGroups.ContainsKey(normalizedKey))
                    {
                        // The first wall seen for a key becomes the representative; Code stays
                        // empty until codes are numbered after grouping.
                        typeGroups[normalizedKey] = new TypeGroup
                        {
                            WidthMm = metrics.WidthMm,
                            HeightMm = metrics.HeightMm,
                            Count = 0,
                            Code = "",
                            TypeName = type,
                            VerticalDivisions = metrics.VerticalDivisions,
                            HorizontalDivisions = metrics.HorizontalDivisions,
                            PanelCount = metrics.PanelCount,
                            RepresentativeWallId = wall.Id,
                            IsStraight = IsStraightCurtainWall(wall)
                        };
                    }

                    typeGroups[normalizedKey].Count++;

                    // A group keeps its first wall as representative unless that wall is curved
                    // and a later one is straight, because only straight representatives can get a
                    // section view below.
                    if (!typeGroups[normalizedKey].IsStraight && IsStraightCurtainWall(wall))
                    {
                        typeGroups[normalizedKey].RepresentativeWallId = wall.Id;
                        typeGroups[normalizedKey].IsStraight = true;
                    }
                }

                int created = 0;
                int sectionsCreated = 0;
                string pluginStats = "";
                AnnotationPlacementStats stats = new AnnotationPlacementStats();

                // Every model change below shares this transaction; if anything throws before
                // Commit, disposing the transaction rolls all of it back, including deletions of
                // older outputs.
                using (var t = new Transaction(doc, "GALROLIA Curtain Wall"))
                {
                    t.Start();

                    List<ViewPlan> eligiblePlans = GalroLiaReferenceMarkerVisibility.GetEligibleDocumentedPlans(doc);
                    // Falls back to the starting view only when no documented plans qualify, so
                    // the marker snapshot still covers at least that plan.
                    if (eligiblePlans.Count == 0 && originalView is ViewPlan)
                        eligiblePlans.Add((ViewPlan)originalView);

                    // Must be taken before any section is created: viewers present now count as
                    // existing and are never hidden by the cleanup that follows section creation.
                    Dictionary<int, HashSet<ElementId>> viewersBeforeSnapshot = SnapshotViewersByPlan(doc, eligiblePlans);

                    StringBuilder scheduleLines = new StringBuilder();
                    int counter = 1;
                    // Codes follow the sorted order, not the order walls were collected. Example:
                    // groups 1200 x 2400 and 3000 x 2700 become CW1 and CW2 whatever their model
                    // order, because width is compared first.
                    foreach (KeyValuePair<string, TypeGroup> item in typeGroups.OrderBy(kvp => kvp.Value.WidthMm).ThenBy(kvp => kvp.Value.HeightMm).ThenBy(kvp => kvp.Value.TypeName).ThenBy(kvp => kvp.Value.VerticalDivisions).ThenBy(kvp => kvp.Value.HorizontalDivisions).ThenBy(kvp => kvp.Value.PanelCount))
                    {
                        item.Value.Code = "CW" + counter;
                        counter++;
                    }

                    // Binding the shared panel count parameter is tried once; if it fails, panel
                    // counts are skipped for every wall but codes are still written.
                    bool panelCountParamBound =
                        GalroLiaCurtainWallPanelCountParameter.TryEnsureBound(doc, out string panelParamError);

                    foreach (Wall wall in curtainWalls)
                    {
                        // Second pass over the same walls: metrics and key are recomputed rather
                        // than cached, and a wall whose key matches no group is skipped.
                        CurtainMetrics metrics = GetCurtainWallMetrics(wall);
                        if (metrics == null) continue;

                        string type = wall.WallType != null ? wall.WallType.Name : "Curtain Wall";
                        string normalizedKey = $"{metrics.WidthMm} x {metrics.HeightMm} | {type} | V:{metrics.VerticalDivisions} | H:{metrics.HorizontalDivisions} | P:{metrics.PanelCount}";

                        if (typeGroups.ContainsKey(normalizedKey))
                        {
                            TypeGroup group = typeGroups[normalizedKey];
                            // The code goes into the instance Comments parameter; the schedule
                            // filter and the plan labels later read it back from there.
                            Parameter mark = wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                            if (mark != null && !mark.IsReadOnly)
                            {
                                mark.Set(group.Code);
                            }
                            if (panelCountParamBound)
                            {
                                GalroLiaCurtainWallPanelCountParameter.TrySetPanelCount(wall, group.PanelCount);
                            }
                        }
                    }

                    // Earlier outputs from this command, including older names, are deleted first
                    // so the schedule name set below is free and reruns leave one set of views.
                    DeleteViewScheduleByName(doc, "GALROLIA Curtain Wall Schedule");
                    DeleteViewScheduleByName(doc, "AI Curtain Wall Schedule");
                    DeleteViewsByPrefix(doc, "AI CW Legend - ");
                    DeleteViewsByPrefix(doc, "CD CW - ");
                    DeleteViewsByPrefix(doc, "CW Legend - ");

                    // A schedule of the Walls category; the Contains "CW" filter added below
                    // narrows it to walls carrying a code.
                    ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Walls));
                    schedule.Name = "GALROLIA Curtain Wall Schedule";

                    ScheduleDefinition definition = schedule.Definition;

                    SchedulableField commentsField = null;
                    SchedulableField typeField = null;
                    SchedulableField lengthField = null;
                    SchedulableField heightField = null;
                    SchedulableField countField = null;
                    SchedulableField panelCountSchedulableField = null;

                    // Fields are matched by their displayed names; any field not found is simply
                    // left out of the schedule, and every later step for that field checks for
                    // null.
                    foreach (SchedulableField sf in definition.GetSchedulableFields())
                    {
                        string name = sf.GetName(doc);
                        if (name == "Comments") commentsField = sf;
                        if (name == "Type") typeField = sf;
                        if (name == "Length") lengthField = sf;
                        if (name == "Unconnected Height") heightField = sf;
                        if (name == "Count") countField = sf;
                        // Only this field is compared case-insensitively; it is the shared
                        // parameter bound above.
                        if (string.Equals(name, "CD Panel Count", StringComparison.OrdinalIgnoreCase))
                        {
                            panelCountSchedulableField = sf;
                        }
                    }

                    ScheduleField fComments = null;
                    ScheduleField fType = null;
                    ScheduleField fLength = null;
                    ScheduleField fHeight = null;
                    ScheduleField fCount = null;
                    ScheduleField fPanelCount = null;

                    if (commentsField != null) fComments = definition.AddField(commentsField);
                    if (typeField != null) fType = definition.AddField(typeField);
                    if (lengthField != null) fLength = definition.AddField(lengthField);
                    if (heightField != null) fHeight = definition.AddField(heightField);
                    if (countField != null) fCount = definition.AddField(countField);
                    if (panelCountSchedulableField != null) fPanelCount = definition.AddField(panelCountSchedulableField);

                    if (fComments != null) fComments.ColumnHeading = "CW Code";
                    if (fType != null) fType.ColumnHeading = "Type";
                    if (fLength != null) fLength.ColumnHeading = "Width";
                    if (fHeight != null) fHeight.ColumnHeading = "Height";
                    if (fCount != null) fCount.ColumnHeading = "Qty";
                    if (fPanelCount != null) fPanelCount.ColumnHeading = "Panels";

                    if (fComments != null)
                    {
                        // Keeps rows whose Comments contain "CW", so walls never given a code drop
                        // out of the schedule.
                        ScheduleFilter filter = new ScheduleFilter(fComments.FieldId, ScheduleFilterType.Contains, "CW");
                        definition.AddFilter(filter);
                    }

                    // Sorting by code, then length, then height, with itemizing turned off, merges
                    // walls with equal values into one row, so each code gives one row with its
                    // quantity in the Count column.
                    if (fComments != null) definition.AddSortGroupField(new ScheduleSortGroupField(fComments.FieldId));
                    if (fLength != null) definition.AddSortGroupField(new ScheduleSortGroupField(fLength.FieldId));
                    if (fHeight != null) definition.AddSortGroupField(new ScheduleSortGroupField(fHeight.FieldId));

                    definition.IsItemized = false;

                    // Takes the first section view family type found; with none, the throw below
                    // aborts and rolls back the whole transaction.
                    ViewFamilyType sectionVFT = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>()
                        .FirstOrDefault(v => v.ViewFamily == ViewFamily.Section);

                    if (sectionVFT == null)
                        throw new Exception("No section view type found.");

                    List<ViewSection> curtainWallSectionViews = new List<ViewSection>();

                    // Same ordering as the numbering loop, so sections are created in CW1, CW2…
                    // order.
                    foreach (KeyValuePair<string, TypeGroup> item in typeGroups.OrderBy(kvp => kvp.Value.WidthMm).ThenBy(kvp => kvp.Value.HeightMm).ThenBy(kvp => kvp.Value.TypeName).ThenBy(kvp => kvp.Value.VerticalDivisions).ThenBy(kvp => kvp.Value.HorizontalDivisions).ThenBy(kvp => kvp.Value.PanelCount))
                    {
                        TypeGroup group = item.Value;
                        // Groups whose representative is curved get no section; IsStraight is true
                        // only when the location curve is a Line.
                        if (!group.IsStraight) continue;

                        Wall wall = doc.GetElement(group.RepresentativeWallId) as Wall;
                        if (wall == null) continue;

                        LocationCurve lc = wall.Location as LocationCurve;
                        if (lc == null || lc.Curve == null) continue;

                        Line wallLine = lc.Curve as Line;
                        if (wallLine == null) continue;

                        XYZ p0 = wallLine.GetEndPoint(0);
                        XYZ p1 = wallLine.GetEndPoint(1);
                        // Builds a right-handed frame: right = wallDir × Z points horizontally
                        // across the wall, then viewDir = Z × right recovers the along-wall
                        // direction at right angles to Z. Example: a wall from (0,0) to (10,0)
                        // gives wallDir (1,0,0), right (0,-1,0) and viewDir (1,0,0).
                        XYZ wallDir = (p1 - p0).Normalize();
                        XYZ up = XYZ.BasisZ;
                        XYZ viewDir = wallDir;
                        XYZ right = viewDir.CrossProduct(up).Normalize();
                        viewDir = up.CrossProduct(right).Normalize();

                        XYZ wallMid = (p0 + p1) * 0.5;
                        BoundingBoxXYZ bb = wall.get_BoundingBox(null);
                        if (bb == null) continue;

                        double wallLength = wallLine.Length;
                        // Height comes from the bounding box, not a wall parameter, so it matches
                        // the height used for grouping.
                        double wallHeight = bb.Max.Z - bb.Min.Z;
                        double wallBottom = bb.Min.Z;
                        double wallTop = bb.Max.Z;

                        double blackBand = 0.1;
                        double legendBand = 0.3;
                        // In section-box coordinates Z runs along right, the axis across the wall,
                        // so these two values set how far the view reaches in front of and behind
                        // the cut plane, not vertical extents.
                        double sectionUp = legendBand;
                        double sectionDown = blackBand;
                        // Crop half-widths are half the wall's length and height plus 0.15 ft
                        // each. Example: a 10 ft long, 9 ft high wall gives ±5.15 ft across and
                        // ±4.65 ft up and down.
                        double cropPadH = (wallLength / 2.0) + 0.15;
                        double cropPadV = (wallHeight / 2.0) + 0.15;

                        // In feet, this is 100 / 304.8 with a negative sign; multiplying by right
                        // moves the cut plane opposite to right. In the 10 ft example the origin
                        // moves from y = 0 to y ≈ +0.33.
                        double shiftRightFeet = -0.32808398950131235;

                        XYZ targetPoint = new XYZ(wallMid.X, wallMid.Y, (wallTop + wallBottom) / 2.0);
                        XYZ shiftedTarget = targetPoint + right * shiftRightFeet;

                        Transform sectionTransform = Transform.Identity;
                        sectionTransform.Origin = shiftedTarget;
                        // BasisX × BasisY equals BasisZ here (viewDir × up = right), which a
                        // section box transform must satisfy.
                        sectionTransform.BasisX = viewDir;
                        sectionTransform.BasisY = up;
                        sectionTransform.BasisZ = right;

                        BoundingBoxXYZ sectionBox = new BoundingBoxXYZ();
                        sectionBox.Transform = sectionTransform;
                        // Min and Max are in the transform's local frame: X spans the wall's
                        // length, Y its height, and Z the depth between sectionDown behind and
                        // sectionUp in front of the cut plane.
                        sectionBox.Min = new XYZ(-cropPadH, -cropPadV, -sectionDown);
                        sectionBox.Max = new XYZ(cropPadH, cropPadV, sectionUp);

                        ViewSection section = ViewSection.CreateSection(doc, sectionVFT.Id, sectionBox);
                        if (section == null) continue;

                        // The base name comes from the group code. If it is taken, " 1", " 2"… are
                        // appended until no view in the document has that name; for example, with
                        // "X" and "X 1" already present the section becomes "X 2".
                        string legendViewName = GalroLiaLegendViewNames.BuildCurtainWallLegendViewName(group.Code);
                        string viewName = legendViewName;
                        int suffix = 1;
                        while (new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Any(v => v.Name == viewName))
                        {
                            viewName = legendViewName + " " + suffix;
                            suffix++;
                        }

                        section.Name = viewName;

                        // Crop and detail settings are best-effort; a failure leaves the section
                        // at its defaults but does not abort the command.
                        try
                        {
                            section.CropBoxActive = true;
                            section.CropBoxVisible = false;
                        }
                        catch
                        {
                        }

                        try
                        {
                            section.DetailLevel = ViewDetailLevel.Fine;
                        }
                        catch
                        {
                        }

                        // Each category is hidden independently and failures are swallowed, so a
                        // missing or unhideable category does not stop the rest.
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_Grids);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_Levels);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_Sections);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_Furniture);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_FurnitureSystems);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_Casework);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_GenericModel);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_PlumbingFixtures);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_Stairs);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_StairsRailing);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_TextNotes);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_RoomTags);
                        HideCategoryIfPossible(doc, section, BuiltInCategory.OST_AreaTags);
                        // Run after the category hiding so dimensions end up visible in the
                        // section.
                        GalroLiaPresentationViewCategories.EnsureDimensionsVisible(doc, section);
                        // Collected so the sections can be registered and their markers cleaned up
                        // after the transaction's other steps.
                        curtainWallSectionViews.Add(section);
                        sectionsCreated++;
                    }

                    // Runs after every section exists so each new marker appears in the
                    // after-snapshot; with no sections created, nothing new is found and nothing
                    // is hidden.
                    HideNewPluginViewersOnPlans(doc, eligiblePlans, viewersBeforeSnapshot, sectionsCreated, scheduleLines);

                    TextNoteType cdCwTextType = GetOrCreateCdCurtainWallTagType(doc);
                    // Falls back to the document's default text type when the dedicated type
                    // cannot be found or made.
                    ElementId tagTextTypeId = cdCwTextType != null
                        ? cdCwTextType.Id
                        : doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);

                    // Queried again rather than reusing eligiblePlans; here the fallback to the
                    // starting view also requires that view to have been a supported plan.
                    List<ViewPlan> plans = GalroLiaReferenceMarkerVisibility.GetEligibleDocumentedPlans(doc);
                    if (plans.Count == 0 && wasSupportedPlan && originalView is ViewPlan)
                        plans.Add((ViewPlan)originalView);

                    StringBuilder tagDebug = new StringBuilder();
                    tagDebug.AppendLine();
                    tagDebug.AppendLine("CURTAIN WALL PLAN TAGGING");
                    tagDebug.AppendLine("------------------------");
                    tagDebug.AppendLine($"eligiblePlans={plans.Count}");

                    int labelsCreated = 0;
                    int labelsReusedTotal = 0;
                    int labelsUpdatedTotal = 0;
                    int duplicatesTotal = 0;
                    int failedLabels = 0;

                    // Labels are placed plan by plan; each plan's counts are added to the totals
                    // and written to the debug text.
                    for (int i = 0; i < plans.Count; i++)
                    {
                        ViewPlan plan = plans[i];
                        if (plan == null || plan.IsTemplate) continue;

                        TagCurtainWallsOnPlan(
                            doc,
                            plan,
                            tagTextTypeId,
                            stats,
                            out int labelsOnPlan,
                            out int labelsReusedOnPlan,
                            out int labelsUpdatedOnPlan,
                            out int duplicatesOnPlan,
                            out int failedOnPlan,
                            out int visibleCurtainWallsOnPlan);

                        labelsCreated += labelsOnPlan;
                        labelsReusedTotal += labelsReusedOnPlan;
                        labelsUpdatedTotal += labelsUpdatedOnPlan;
                        duplicatesTotal += duplicatesOnPlan;
                        failedLabels += failedOnPlan;
                        // created tracks only new labels; reused labels are counted separately and
                        // are not part of TagsCreated.
                        created += labelsOnPlan;

                        tagDebug.AppendLine($"Plan={plan.Name}");
                        tagDebug.AppendLine($"visibleCurtainWalls={visibleCurtainWallsOnPlan}");
                        tagDebug.AppendLine($"labelsCreated={labelsOnPlan}");
                        tagDebug.AppendLine($"labelsReused={labelsReusedOnPlan}");
                        tagDebug.AppendLine($"labelsUpdatedToCdTextType={labelsUpdatedOnPlan}");
                        tagDebug.AppendLine($"duplicatesPrevented={duplicatesOnPlan}");
                        tagDebug.AppendLine($"failedLabels={failedOnPlan}");
                    }

                    stats.TagsCreated = created;
                    pluginStats = "\n" + stats.FormatCurtainWallLabelReport() + tagDebug.ToString();

                    if (scheduleLines != null && scheduleLines.Length > 0)
                    {
                        pluginStats += "\n" + scheduleLines.ToString();
                    }

                    if (plans.Count == 0)
                    {
                        // When no plans qualify, this replaces the whole report built above with a
                        // short notice plus the schedule log.
                        pluginStats = "\nNo eligible documented floor plans for CW tagging." + (scheduleLines != null ? "\n" + scheduleLines.ToString() : "");
                    }

                    string registryScheduleId;
                    // The schedule and each section are registered under fixed kind names; the
                    // returned registry ids are not used here.
                    GalroLiaOutputRegistry.TryRegister(
                        doc,
                        schedule,
                        "CurtainWallSchedule",
                        "CurtainWallCommand",
                        out registryScheduleId);

                    if (curtainWallSectionViews != null)
                    {
                        for (int vi = 0; vi < curtainWallSectionViews.Count; vi++)
                        {
                            ViewSection cwSection = curtainWallSectionViews[vi];
                            if (cwSection == null) continue;
                            string registryLegendId;
                            GalroLiaOutputRegistry.TryRegister(
                                doc,
                                cwSection,
                                "CurtainWallLegend",
                                "CurtainWallCommand",
                                out registryLegendId);
                        }
                    }

                    // In silent one-click runs, marker hiding is left to a later combined pass and
                    // only the deferral is logged.
                    if (!GalroLiaOneClickContext.SilentExecution)
                    {
                        List<ElementId> curtainSourceMarkerIds = new List<ElementId>();
                        if (curtainWallSectionViews != null)
                        {
                            for (int ci = 0; ci < curtainWallSectionViews.Count; ci++)
                            {
                                ViewSection cwSection = curtainWallSectionViews[ci];
                                if (cwSection != null)
                                {
                                    curtainSourceMarkerIds.Add(cwSection.Id);
                                }
                            }
                        }

                        // Null when the active view is not a plan; the value is passed through as
                        // is.
                        ViewPlan activePlanAfterSections = doc.ActiveView as ViewPlan;
                        Stopwatch sw = Stopwatch.StartNew();
                        int hiddenCw = GalroLiaReferenceMarkerVisibility.HideInternalPresentationMarkersOnDocumentationViews(
                            doc, curtainSourceMarkerIds, activePlanAfterSections, scheduleLines);
                        sw.Stop();
                        if (scheduleLines != null)
                        {
                            scheduleLines.AppendLine("CurtainWallSourceMarkerCount=" + curtainSourceMarkerIds.Count.ToString());
                            scheduleLines.AppendLine("CurtainWallMarkerCleanupMs=" + sw.ElapsedMilliseconds.ToString());
                            scheduleLines.AppendLine("CurtainWallMarkersHidden=" + hiddenCw.ToString());
                        }
                    }
                    else if (scheduleLines != null)
                    {
                        scheduleLines.AppendLine("CurtainWallMarkerCleanupDeferred=OneClickCombinedPass");
                    }

                    // Commit comes after every output is created and registered, so a throw
                    // anywhere above discards the partial run.
                    t.Commit();

                    GalroLiaUi.ShowInfo("Success",
                        $"GALROLIA Curtain Wall Schedule created, {sectionsCreated} representative elevation views created." + pluginStats);
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Failures from any step, including the missing section type, end here; the
                // message is both returned to Revit and shown to the user.
                message = ex.Message;
                GalroLiaUi.ShowFailure("Error", ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Maps each plan's integer id to the ids of the viewer elements, such as section markers,
        /// visible in it. A plan whose query throws gets an empty set, so every viewer seen on it
        /// later counts as new.
        /// </summary>
        private static Dictionary<int, HashSet<ElementId>> SnapshotViewersByPlan(Document doc, List<ViewPlan> plans)
        {
            Dictionary<int, HashSet<ElementId>> result = new Dictionary<int, HashSet<ElementId>>();
            if (doc == null || plans == null)
                return result;

            for (int p = 0; p < plans.Count; p++)
            {
                ViewPlan plan = plans[p];
                if (plan == null)
                    continue;

                HashSet<ElementId> ids = new HashSet<ElementId>();
                try
                {
                    IList<Element> viewers = new FilteredElementCollector(doc, plan.Id)
                        .OfCategory(BuiltInCategory.OST_Viewers)
                        .WhereElementIsNotElementType()
                        .ToElements();
                    for (int i = 0; i < viewers.Count; i++)
                    {
                        if (viewers[i] != null)
                            ids.Add(viewers[i].Id);
                    }
                }
                catch
                {
                }

                // Keyed by IntegerValue so the cleanup step can look plans up without holding on
                // to ElementId instances.
                result[plan.Id.IntegerValue] = ids;
            }

            return result;
        }

        /// <summary>
        /// Compares each plan's current viewers with its earlier snapshot and hides only the ones
        /// that appeared since, leaving viewers placed by users visible. Each plan's before/after
        /// ids and result are appended to the log.
        /// </summary>
        private static void HideNewPluginViewersOnPlans(
            Document doc,
            List<ViewPlan> plans,
            Dictionary<int, HashSet<ElementId>> viewersBeforeByPlan,
            int legendSectionsCreated,
            StringBuilder log)
        {
            if (doc == null || plans == null)
                return;

            for (int p = 0; p < plans.Count; p++)
            {
                ViewPlan plan = plans[p];
                if (plan == null)
                    continue;

                // A plan missing from the snapshot is compared against an empty set, which treats
                // all of its current viewers as new and hides them.
                if (viewersBeforeByPlan == null ||
                    !viewersBeforeByPlan.TryGetValue(plan.Id.IntegerValue, out HashSet<ElementId> before) ||
                    before == null)
                {
                    before = new HashSet<ElementId>();
                }

                List<ElementId> after = new List<ElementId>();
                try
                {
                    // If this query throws, after stays empty, so nothing is hidden and the plan
                    // is logged with no new viewers.
                    after = new FilteredElementCollector(doc, plan.Id)
                        .OfCategory(BuiltInCategory.OST_Viewers)
                        .WhereElementIsNotElementType()
                        .Select(e => e.Id)
                        .ToList();
                }
                catch
                {
                }

                List<ElementId> newPluginViewers = after.Where(id => id != null && !before.Contains(id)).ToList();
                int hiddenCount = 0;
                if (newPluginViewers.Count > 0)
                {
                    try
                    {
                        // All new viewers are hidden in one call; if it throws, none are counted
                        // as hidden and cleanupPassed is logged as "no".
                        plan.HideElements(newPluginViewers);
                        hiddenCount = newPluginViewers.Count;
                    }
                    catch
                    {
                        hiddenCount = 0;
                    }
                }

                if (log != null)
                {
                    log.AppendLine();
                    log.AppendLine("CURTAIN WALL SECTION MARKER CLEANUP");
                    log.AppendLine("-----------------------------------");
                    log.AppendLine($"Plan={plan.Name}");
                    log.AppendLine($"legendSectionsCreated={legendSectionsCreated}");
                    log.AppendLine("viewerIdsBefore=" + string.Join(",", before.Select(id => id.IntegerValue)));
                    log.AppendLine("viewerIdsAfter=" + string.Join(",", after.Select(id => id.IntegerValue)));
                    log.AppendLine("newPluginViewerIds=" + string.Join(",", newPluginViewers.Select(id => id.IntegerValue)));
                    log.AppendLine($"pluginViewerIdsHidden={hiddenCount}");
                    // Counts viewers that were already present before; clamped at zero.
                    log.AppendLine($"userViewerIdsUntouched={Math.Max(0, after.Count - newPluginViewers.Count)}");
                    // "yes" also when there were no new viewers, since zero hidden equals zero
                    // new.
                    log.AppendLine($"cleanupPassed={(hiddenCount == newPluginViewers.Count ? "yes" : "no")}");
                }
            }
        }

        /// <summary>
        /// Returns the label text type with its size set to 2.5 mm, or null when neither an
        /// existing type nor the default type is available. An existing type has its size reset on
        /// every run, so manual size edits to it do not last.
        /// </summary>
        private static TextNoteType GetOrCreateCdCurtainWallTagType(Document doc)
        {
            if (doc == null) return null;

            TextNoteType cd = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .FirstOrDefault(t =>
                    t != null &&
                    string.Equals(
                        t.Name,
                        CdCurtainWallTagTypeName,
                        StringComparison.OrdinalIgnoreCase));

            if (cd != null)
            {
                TrySetTextSize(cd, CdCurtainWallTagSizeFeet);
                return cd;
            }

            ElementId defaultTextTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            TextNoteType baseType = doc.GetElement(defaultTextTypeId) as TextNoteType;
            if (baseType == null) return null;

            // The new type copies the default text type's settings, then only the size is changed.
            TextNoteType duplicated = baseType.Duplicate(CdCurtainWallTagTypeName) as TextNoteType;
            if (duplicated == null) return null;

            TrySetTextSize(duplicated, CdCurtainWallTagSizeFeet);
            return duplicated;
        }

        /// <summary>
        /// Sets the type's text size when the parameter is writable; errors are ignored and the
        /// type keeps its current size.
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
        /// Places one code label per curtain wall visible in the plan, reusing a label already
        /// linked to the wall by its comment marker. All out counters start at zero, so an early
        /// return reports nothing done.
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

            // Collected within the plan, so only walls shown in this view are labelled;
            // visibleCurtainWalls reports this count even when some walls are skipped later.
            List<Wall> wallsVisibleInPlan = new FilteredElementCollector(doc, plan.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(w => IsCurtainWall(w))
                .ToList();
            visibleCurtainWalls = wallsVisibleInPlan.Count;

            // A stable sort gives the same placement order on every run, which keeps reruns
            // putting labels in the same spots.
            List<Element> walls = AnnotationPlacementUtils.SortElementsStable(
                plan,
                wallsVisibleInPlan.Cast<Element>());
            // Obstacles are collected once per plan and extended after each label, so later labels
            // avoid earlier ones.
            List<AnnotationObstacle> obstacles = AnnotationPlacementUtils.CollectObstacles(doc, plan, null);
            // Both distances are given in paper millimetres and converted to model feet through
            // the plan, so they scale with the view; reuseTolerance is the distance a reused label
            // may move and still count as kept in place.
            double tagApproachFt = AnnotationPlacementUtils.PaperMmToModelFeet(plan, 1.5);
            double reuseTolerance = AnnotationPlacementUtils.PaperMmToModelFeet(plan, 0.5);

            for (int i = 0; i < walls.Count; i++)
            {
                Wall wall = walls[i] as Wall;
                if (wall == null) continue;

                LocationCurve lc = wall.Location as LocationCurve;
                if (lc == null || lc.Curve == null) continue;

                string code = CurtainWallCodeResolver.GetCode(wall);
                // The code is read back from the wall rather than taken from the grouping, and
                // walls without one get no label.
                if (string.IsNullOrEmpty(code)) continue;

                XYZ p0 = lc.Curve.GetEndPoint(0);
                XYZ p1 = lc.Curve.GetEndPoint(1);
                // Midpoint of the two endpoints; for an arc this is the chord midpoint, used only
                // when no candidate points are produced.
                XYZ mid = (p0 + p1) * 0.5;

                List<AnnotationCandidate> candidates = AnnotationPlacementUtils.BuildCurtainWallCandidates(plan, wall);
                XYZ noteOrigin = candidates.Count > 0 ? candidates[0].Point : mid;

                // Looks up a label linked to this wall in this plan; finding one counts as both a
                // reuse and a prevented duplicate.
                TextNote note = FindPlanCwLabelForWall(doc, plan, wall.Id);
                bool reusedNote = note != null;
                XYZ previousCoord = null;
                if (reusedNote)
                {
                    duplicatesPrevented++;
                    labelsReused++;
                    previousCoord = note.Coord;
                    try
                    {
                        // Text and type are brought up to date separately, each in its own try, so
                        // one failing does not stop the other.
                        if (note.Text != code)
                            note.Text = code;
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (note.GetTypeId() != textTypeId)
                        {
                            note.ChangeTypeId(textTypeId);
                            labelsUpdatedToCdTextType++;
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // A new note starts at the first candidate point; PlaceTextNoteAtBestCandidate
                    // below may move it.
                    note = TextNote.Create(doc, plan.Id, noteOrigin, code, textTypeId);
                    if (note != null)
                        labelsCreated++;
                }

                // A label that could neither be found nor created counts as failed in both the
                // local counter and the shared stats.
                if (note == null)
                {
                    failedLabels++;
                    if (tagStats != null) tagStats.FailedPlacements++;
                    continue;
                }

                // Stamped on new and reused labels alike, so labels with the legacy prefix are
                // rewritten with the current one.
                SiteGroundHelper.TrySetElementComment(note, BuildPlanCwLabelComment(wall.Id));

                AnnotationPlacementResult r = AnnotationPlacementUtils.PlaceTextNoteAtBestCandidate(
                    doc,
                    plan,
                    note,
                    wall.Id,
                    candidates,
                    obstacles);

                // Placement outcome goes into the shared stats: a failure counts as failed; a
                // fallback counts as least-overlap and, for reused labels, as repositioned; a
                // clean placement of a reused label counts as repositioned or retained by
                // comparing its old and new positions against reuseTolerance.
                if (tagStats != null)
                {
                    if (!r.Success)
                        tagStats.FailedPlacements++;
                    else if (r.UsedFallback)
                    {
                        tagStats.LeastOverlapFallbacks++;
                        if (reusedNote)
                            tagStats.ExistingRepositioned++;
                    }
                    else
                    {
                        if (reusedNote)
                        {
                            if (previousCoord == null ||
                                r.FinalPoint == null ||
                                previousCoord.DistanceTo(r.FinalPoint) > reuseTolerance)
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
                }

                // failedLabels counts missing notes and failed placements, so one wall adds at
                // most one.
                if (!r.Success) failedLabels++;
                // Added even when placement failed, so later labels also keep clear of this one.
                AnnotationPlacementUtils.AddDynamicObstacle(obstacles, plan, note, tagApproachFt);
            }
        }

        /// <summary>
        /// Builds the marker linking a label to its wall, for example
        /// "GALROLIA_CW_PLAN_LABEL_V1|WALL:12345"; a null id is written as -1.
        /// </summary>
        private static string BuildPlanCwLabelComment(ElementId wallId)
        {
            int wId = wallId != null ? wallId.IntegerValue : -1;
            return AiCwPlanLabelComment + "|WALL:" + wId.ToString();
        }

        /// <summary>
        /// Reads the wall id back out of a label comment. Either prefix is accepted, ignoring case,
        /// and the text after the first "|WALL:" must be a whole integer. Example:
        /// "AI_CW_PLAN_LABEL_V1|WALL:987" gives 987, while "…|WALL:987x" fails.
        /// </summary>
        private static bool TryParsePlanCwLabelWallId(string comment, out int wallId)
        {
            wallId = -1;
            if (string.IsNullOrEmpty(comment)) return false;

            if (!comment.StartsWith(AiCwPlanLabelComment, StringComparison.OrdinalIgnoreCase) &&
                !comment.StartsWith(AiCwPlanLabelCommentLegacy, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int marker = comment.IndexOf("|WALL:", StringComparison.OrdinalIgnoreCase);
            if (marker < 0) return false;

            // Adding 6 skips the six characters of "|WALL:".
            return int.TryParse(comment.Substring(marker + 6), out wallId);
        }

        /// <summary>
        /// Returns the first text note in the view whose comment marker names this wall, or null.
        /// Any exception also gives null, and the caller then creates a new label.
        /// </summary>
        private static TextNote FindPlanCwLabelForWall(Document doc, View view, ElementId wallId)
        {
            if (doc == null || view == null || wallId == null)
                return null;

            try
            {
                IList<Element> notes = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(TextNote))
                    .WhereElementIsNotElementType()
                    .ToElements();

                for (int i = 0; i < notes.Count; i++)
                {
                    TextNote candidate = notes[i] as TextNote;
                    if (candidate == null)
                        continue;

                    string comment = SiteGroundHelper.GetElementComment(candidate);
                    if (string.IsNullOrEmpty(comment))
                        continue;

                    if (!TryParsePlanCwLabelWallId(comment, out int taggedWallId))
                        continue;

                    if (taggedWallId == wallId.IntegerValue)
                        return candidate;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Measures a wall for grouping. Returns null when the bounding box or location curve is
        /// missing, which removes the wall from grouping and coding.
        /// </summary>
        private static CurtainMetrics GetCurtainWallMetrics(Wall wall)
        {
            if (wall == null) return null;

            BoundingBoxXYZ bb = wall.get_BoundingBox(null);
            if (bb == null) return null;

            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null || lc.Curve == null) return null;

            // Width is the location curve length, so a curved wall uses its arc length; height is
            // the bounding box's vertical extent.
            double lengthFeet = lc.Curve.Length;
            double heightFeet = bb.Max.Z - bb.Min.Z;

            // Feet to millimetres at 304.8 mm per foot, rounded to whole millimetres. Example:
            // 9.8425 ft gives 3000 mm, so walls that differ by less than half a millimetre share a
            // group.
            int widthMm = (int)Math.Round(lengthFeet * 304.8);
            int heightMm = (int)Math.Round(heightFeet * 304.8);

            int verticalDivisions = 0;
            int horizontalDivisions = 0;
            int panelCount = 0;

            // Walls without a curtain grid keep zero for all three counts and group only by size
            // and type.
            CurtainGrid grid = wall.CurtainGrid;
            if (grid != null)
            {
                // Vertical divisions come from V grid lines and horizontal divisions from U grid
                // lines.
                verticalDivisions = grid.GetVGridLineIds().Count;
                horizontalDivisions = grid.GetUGridLineIds().Count;
                panelCount = grid.GetPanelIds().Count;
            }

            return new CurtainMetrics
            {
                WidthMm = widthMm,
                HeightMm = heightMm,
                VerticalDivisions = verticalDivisions,
                HorizontalDivisions = horizontalDivisions,
                PanelCount = panelCount
            };
        }

        /// <summary>
        /// True only when the location curve is a Line; this decides whether a group can get a
        /// section view.
        /// </summary>
        private static bool IsStraightCurtainWall(Wall wall)
        {
            if (wall == null) return false;

            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null || lc.Curve == null) return false;

            return lc.Curve is Line;
        }

        /// <summary>
        /// Hides a category in the view only if Revit allows it there; any exception is swallowed
        /// so section setup continues.
        /// </summary>
        private void HideCategoryIfPossible(Document doc, View view, BuiltInCategory bic)
        {
            try
            {
                Category cat = Category.GetCategory(doc, bic);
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
        /// Deletes only the first schedule with this exact name; any further schedules with the
        /// same name stay.
        /// </summary>
        private void DeleteViewScheduleByName(Document doc, string name)
        {
            ViewSchedule found = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .FirstOrDefault(v => v.Name == name);

            if (found != null)
            {
                doc.Delete(found.Id);
            }
        }

        /// <summary>
        /// Deletes every non-template view whose name starts with the prefix, in a single Delete
        /// call.
        /// </summary>
        private void DeleteViewsByPrefix(Document doc, string prefix)
        {
            List<ElementId> ids = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(prefix))
                .Select(v => v.Id)
                .ToList();

            if (ids.Count > 0)
            {
                doc.Delete(ids);
            }
        }

        /// <summary>
        /// A wall counts as a curtain wall when its type's kind is Curtain; walls with no type are
        /// excluded.
        /// </summary>
        private static bool IsCurtainWall(Wall wall)
        {
            if (wall == null) return false;
            if (wall.WallType == null) return false;
            return wall.WallType.Kind == WallKind.Curtain;
        }

        /// <summary>
        /// One group of walls sharing a grouping key; it holds the key's values, the number of
        /// walls, the assigned code and the wall used for the section view.
        /// </summary>
        private class TypeGroup
        {
            public int WidthMm;
            public int HeightMm;
            /// <summary>
            /// Counted during grouping; the schedule works out its own quantities rather than
            /// reading this.
            /// </summary>
            public int Count;
            /// <summary>
            /// Empty until the numbering loop fills it with CW1, CW2… in sorted order.
            /// </summary>
            public string Code;
            public string TypeName;
            public int VerticalDivisions;
            public int HorizontalDivisions;
            public int PanelCount;
            /// <summary>
            /// First wall of the group, replaced by the first straight member if the first was
            /// curved.
            /// </summary>
            public ElementId RepresentativeWallId;
            /// <summary>
            /// True when the representative's location curve is a Line; false skips the section for
            /// this group.
            /// </summary>
            public bool IsStraight;
        }

        /// <summary>
        /// Rounded size and grid counts of one wall, used both to build the grouping key and to
        /// fill a new group.
        /// </summary>
        private class CurtainMetrics
        {
            public int WidthMm;
            public int HeightMm;
            public int VerticalDivisions;
            public int HorizontalDivisions;
            public int PanelCount;
        }
    }
}
