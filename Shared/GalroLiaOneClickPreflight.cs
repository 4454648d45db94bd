/*
 * Decides which floor plan and section views of a Revit document are worth turning into sheets, by
 * reading the model and counting elements without changing it. EvaluateFloorPlans gathers
 * non-template floor plans, passes each to EvaluateOnePlan, and sorts the verdicts by level
 * elevation and then by name. EvaluateOnePlan first diverts site plans and legend or helper views
 * by their names. It then counts walls, doors, windows, rooms and floors on the plan's level
 * through the private counting helpers, and turns those counts into an eligibility flag, a default
 * selection and a reason code. DiscoverSitePlans and DiscoverArchitecturalSections list site plans
 * and candidate sections separately, and the section pass also consults the GalroLia output
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Pure eligibility helpers for GalroLia One Click. These functions do not
    /// mutate the Revit model; they only inspect content to decide whether a
    /// view is worth documenting.
    /// </summary>
    public static class GalroLiaOneClickPreflight
    {
        /// <summary>
        /// Inspect every plan view in the document and decide whether it contains
        /// enough real geometry/elements to justify generating a sheet for it.
        /// </summary>
        public static List<FloorPlanEligibility> EvaluateFloorPlans(Document doc)
        {
            // A null document yields an empty list, never null.
            var results = new List<FloorPlanEligibility>();
            if (doc == null)
                return results;

            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>();
            foreach (ViewPlan plan in views)
            {
                // View templates are skipped, and so is every plan type other than FloorPlan, so
                // ceiling, area and engineering plans never reach EvaluateOnePlan here.
                if (plan == null || plan.IsTemplate)
                    continue;
                if (plan.ViewType != ViewType.FloorPlan)
                    continue;

                FloorPlanEligibility item = EvaluateOnePlan(doc, plan);
                results.Add(item);
            }

            // Plans without a generating level get double.MaxValue and sort after every levelled
            // plan. Equal elevations fall back to a case-insensitive name order, so "Level 1" and
            // "level 1" compare equal.
            return results
                .OrderBy(x => x.Plan == null || x.Plan.GenLevel == null
                    ? double.MaxValue
                    : x.Plan.GenLevel.Elevation)
                .ThenBy(x => x.ViewName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds one verdict in four stages: a null check, the site-plan branch, the legend-name
        /// branch, and then content counting with a final level-name override. Every path sets
        /// Reason, and Eligible can only become true in the counting stage. Null names become empty
        /// strings so the later ToUpperInvariant calls have a value to work on.
        /// </summary>
        public static FloorPlanEligibility EvaluateOnePlan(Document doc, ViewPlan plan)
        {
            FloorPlanEligibility item = new FloorPlanEligibility
            {
                Plan = plan,
                ViewName = plan == null ? "" : plan.Name ?? "",
                LevelName = plan == null || plan.GenLevel == null ? "" : plan.GenLevel.Name ?? ""
            };

            // A null plan gets reason "nullPlan" and all counts stay zero.
            if (plan == null)
            {
                item.Eligible = false;
                item.Reason = "nullPlan";
                return item;
            }

            // Site plans are counted but never selected by default; the designer
            // picks them explicitly. Legend / ground-detail plan views remain
            // excluded here.
            string viewNameUpperEarly = (item.ViewName ?? "").ToUpperInvariant();
            // Both checks test the view name. A match returns early with counts filled in for
            // display but with Eligible and DefaultSelected false, so a site plan is listed but
            // never chosen automatically.
            bool sitePlanCandidate = IsSitePlanName(item.ViewName) || IsSitePlanView(plan);
            if (sitePlanCandidate)
            {
                // With no generating level the id is InvalidElementId, which every counter treats
                // as a match for any level, so the counts then cover the whole document.
                ElementId siteLvl = plan.GenLevel != null ? plan.GenLevel.Id : ElementId.InvalidElementId;
                item.BasicWalls = CountWallsOnLevel(doc, siteLvl, false);
                item.CurtainWalls = CountWallsOnLevel(doc, siteLvl, true);
                item.Doors = CountByBic(doc, BuiltInCategory.OST_Doors, siteLvl);
                item.Windows = CountByBic(doc, BuiltInCategory.OST_Windows, siteLvl);
                item.Rooms = CountRoomsOnLevel(doc, siteLvl);
                item.Floors = CountFloorsOnLevel(doc, siteLvl);
                item.IsSitePlan = true;
                item.Eligible = false;
                item.DefaultSelected = false;
                item.Reason = "sitePlanIsUserSelectedPlotOnly";
                return item;
            }

            // Filter out obvious internal / detail legend views by naming. These
            // views exist only to hold schedule links, accessory tables, and
            // pattern references and should never become standalone sheets.
            if (viewNameUpperEarly.StartsWith("AI_DOOR_LEGEND")
                || viewNameUpperEarly.StartsWith("AI_WINDOW_LEGEND")
                || viewNameUpperEarly.StartsWith("AI CW")
                || viewNameUpperEarly.Contains("AI CW LEGEND")
                || viewNameUpperEarly.StartsWith("CW LEGEND")
                || viewNameUpperEarly.StartsWith("CD DOOR")
                || viewNameUpperEarly.StartsWith("CD WINDOW")
                || viewNameUpperEarly.StartsWith("CD CW"))
            {
                // The legend tests compare prefixes of the upper-cased name, so "ai_door_legend 1"
                // matches. These views return before any counting, so all their counts stay zero.
                item.Eligible = false;
                item.Reason = "legendOrHelperView";
                item.DefaultSelected = false;
                return item;
            }
            // As in the site branch, a plan without a level counts elements across all levels.
            ElementId lvl = plan.GenLevel != null ? plan.GenLevel.Id : ElementId.InvalidElementId;
            item.BasicWalls = CountWallsOnLevel(doc, lvl, false);
            item.CurtainWalls = CountWallsOnLevel(doc, lvl, true);
            item.Doors = CountByBic(doc, BuiltInCategory.OST_Doors, lvl);
            item.Windows = CountByBic(doc, BuiltInCategory.OST_Windows, lvl);
            item.Rooms = CountRoomsOnLevel(doc, lvl);
            item.Floors = CountFloorsOnLevel(doc, lvl);

            // The wall gate needs at least three basic walls or any curtain wall. The content gate
            // needs any door, window, room with area, or floor.
            bool basicWallsOk = item.BasicWalls >= 3 || item.CurtainWalls >= 1;
            bool anyContent =
                item.Doors > 0
                || item.Windows > 0
                || item.Rooms > 0
                || item.Floors > 0;

            // For example, 4 basic walls and 1 window give "architecturalContent", and 0 basic
            // walls with 1 curtain wall and 2 rooms also qualify.
            if (basicWallsOk && anyContent)
            {
                item.Eligible = true;
                item.Reason = "architecturalContent";
                item.DefaultSelected = true;
            }
            else if (basicWallsOk && item.BasicWalls >= 8)
            {
                // Strong wall-only coverage without explicit rooms/doors/floors
                // still represents a real floor plan (e.g. exterior-only massing).
                item.Eligible = true;
                // This branch is reached only when no door, window, room or floor was counted: 8
                // basic walls alone qualify, but 7 do not.
                item.Reason = "substantialWallFootprint";
                item.DefaultSelected = true;
            }
            else
            {
                // For example, 5 basic walls with nothing else end here, and so do 2 basic walls
                // with 10 doors.
                item.Eligible = false;
                item.Reason = "noDocumentableBuildingGeometry";
                item.DefaultSelected = false;
            }

            // The level-name check runs after the verdict and overrides it, keeping the earlier
            // reason as a suffix: a level named "Site 2" with walls and doors yields
            // "helperLevelName:architecturalContent". APEX and BEAM match anywhere in the name,
            // while NGL and SITE must be the whole name or be followed by a space, so "SITEWORK"
            // passes.
            string levelNameUpper = item.LevelName.ToUpperInvariant();
            if (levelNameUpper.Contains("APEX")
                || levelNameUpper.Contains("BEAM")
                || levelNameUpper == "NGL"
                || levelNameUpper.StartsWith("NGL ")
                || levelNameUpper == "SITE"
                || levelNameUpper.StartsWith("SITE "))
            {
                item.Eligible = false;
                item.DefaultSelected = false;
                item.Reason = "helperLevelName:" + item.Reason;
            }

            return item;
        }

        /// <summary>
        /// Discover candidate site-plan / property-line plan views.
        /// </summary>
        public static List<ViewPlan> DiscoverSitePlans(Document doc)
        {
            // Unlike EvaluateFloorPlans, this pass also accepts EngineeringPlan views, and it
            // relies only on the name test. The result is ordered case-insensitively by name.
            var results = new List<ViewPlan>();
            if (doc == null)
                return results;

            foreach (ViewPlan plan in new FilteredElementCollector(doc)
                         .OfClass(typeof(ViewPlan))
                         .Cast<ViewPlan>())
            {
                if (plan == null || plan.IsTemplate)
                    continue;
                if (plan.ViewType != ViewType.FloorPlan && plan.ViewType != ViewType.EngineeringPlan)
                    continue;
                if (!IsSitePlanView(plan))
                    continue;
                results.Add(plan);
            }

            return results
                .OrderBy(p => p.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static bool IsSitePlanView(View plan)
        {
            if (plan == null)
                return false;
            return IsSitePlanName(plan.Name);
        }

        /// <summary>
        /// The name is trimmed and upper-cased before testing. "Site Plan", "Proposed Siteplan",
        /// "Site" and "Site 2" return true, while "Site Plan Legend", "Site Ground Detail" and
        /// "Siteworks" return false. Null or whitespace returns false.
        /// </summary>
        public static bool IsSitePlanName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            string upper = name.Trim().ToUpperInvariant();
            if (upper.Contains("SITE PLAN") || upper.Contains("SITEPLAN"))
            {
                if (upper.Contains("LEGEND") || upper.Contains("GROUND DETAIL"))
                    return false;
                return true;
            }

            if (upper == "SITE")
                return true;
            if (upper.StartsWith("SITE ") && !upper.Contains("LEGEND") && !upper.Contains("GROUND DETAIL"))
                return true;

            return false;
        }

        /// <summary>
        /// Discover candidate architectural section views (not plan views) that
        /// should become presentation sheets. Sections that the GalroLia
        /// registry marks as legend or schedule outputs are rejected, as are
        /// sections whose names follow GalroLia legend patterns
        /// (`AI CW Legend`, `AI_Door_*`, etc.).
        /// </summary>
        public static List<SectionCandidate> DiscoverArchitecturalSections(Document doc)
        {
            // Every Section-type view ends up in the result, including rejected ones, which are
            // flagged with IsArchitectural false and a RejectReason, so callers must filter on
            // IsArchitectural.
            var results = new List<SectionCandidate>();
            if (doc == null)
                return results;

            var sections = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSection))
                .Cast<ViewSection>();

            foreach (ViewSection section in sections)
            {
                if (section == null || section.IsTemplate)
                    continue;
                // Other ViewSection types, such as detail or elevation views, are skipped before
                // any candidate is made.
                if (section.ViewType != ViewType.Section)
                    continue;

                SectionCandidate item = new SectionCandidate
                {
                    Section = section,
                    Name = section.Name ?? ""
                };

                string outputKind;
                string sourceCommand;
                // TryRead reports whether the section carries a registry entry. OutputKind is
                // stored even for sections that pass. Only the six legend and schedule kinds below
                // reject a section; other registered kinds fall through to the name test.
                bool isOurOutput = GalroLiaOutputRegistry.TryRead(
                    section,
                    out outputKind,
                    out sourceCommand);
                item.OutputKind = outputKind ?? "";

                if (isOurOutput)
                {
                    if (string.Equals(outputKind, "DoorLegend", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(outputKind, "WindowLegend", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(outputKind, "CurtainWallLegend", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(outputKind, "DoorSchedule", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(outputKind, "WindowSchedule", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(outputKind, "CurtainWallSchedule", StringComparison.OrdinalIgnoreCase))
                    {
                        item.IsArchitectural = false;
                        item.RejectReason = "presentationSourceOutputKind=" + outputKind;
                        results.Add(item);
                        continue;
                    }
                }

                string upper = item.Name.ToUpperInvariant();
                // Name tests run on the upper-cased name. "_LEGEND" anywhere rejects, so
                // "Level_Legend A" is dropped, and the "AI_DOOR" and "AI_WINDOW" prefixes also
                // cover names not ending in LEGEND, such as "AI_Door_Tags".
                if (upper.StartsWith("AI CW LEGEND")
                    || upper.StartsWith("CW LEGEND")
                    || upper.StartsWith("AI_DOOR_LEGEND")
                    || upper.StartsWith("AI_WINDOW_LEGEND")
                    || upper.Contains("_LEGEND")
                    || upper.StartsWith("AI_DOOR")
                    || upper.StartsWith("AI_WINDOW")
                    || upper.StartsWith("CD DOOR")
                    || upper.StartsWith("CD WINDOW")
                    || upper.StartsWith("CD CW"))
                {
                    item.IsArchitectural = false;
                    item.RejectReason = "legendNamePattern";
                    results.Add(item);
                    continue;
                }

                // The section has passed both the registry test and the name test, so RejectReason
                // is reset to empty.
                item.IsArchitectural = true;
                item.RejectReason = "";
                results.Add(item);
            }

            return results
                .OrderBy(x => x.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// With curtainOnly true only curtain-kind walls count, and with false only other walls
        /// count, so the two totals never overlap. Walls without a type are skipped. A wall matches
        /// by its LevelId or by its base-constraint parameter. Any exception ends the loop and
        /// returns the count reached so far.
        /// </summary>
        private static int CountWallsOnLevel(Document doc, ElementId levelId, bool curtainOnly)
        {
            int n = 0;
            try
            {
                var walls = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>();
                foreach (Wall w in walls)
                {
                    if (w == null || w.WallType == null)
                        continue;
                    bool isCurtain = w.WallType.Kind == WallKind.Curtain;
                    if (curtainOnly && !isCurtain)
                        continue;
                    if (!curtainOnly && isCurtain)
                        continue;

                    // Accept walls on the specific level OR whose "base level" param matches.
                    if (levelId == ElementId.InvalidElementId
                        || w.LevelId == levelId
                        || WallBaseLevelMatches(w, levelId))
                    {
                        n++;
                    }
                }
            }
            catch
            {
            }
            return n;
        }

        /// <summary>
        /// Reads the base-constraint parameter as an element id. A missing parameter or a read
        /// failure returns false.
        /// </summary>
        private static bool WallBaseLevelMatches(Wall w, ElementId levelId)
        {
            try
            {
                Parameter p = w.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                if (p != null && p.AsElementId() == levelId)
                    return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Only instances are counted, because element types are excluded, and the level is
        /// compared on FamilyInstance.LevelId. An exception, including one from the cast, returns
        /// the count reached so far.
        /// </summary>
        private static int CountByBic(Document doc, BuiltInCategory cat, ElementId levelId)
        {
            int n = 0;
            try
            {
                var items = new FilteredElementCollector(doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>();
                foreach (FamilyInstance fi in items)
                {
                    if (fi == null)
                        continue;
                    if (levelId == ElementId.InvalidElementId || fi.LevelId == levelId)
                    {
                        n++;
                    }
                }
            }
            catch
            {
            }
            return n;
        }

        private static int CountRoomsOnLevel(Document doc, ElementId levelId)
        {
            int n = 0;
            try
            {
                var rooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.Architecture.Room>();
                foreach (Autodesk.Revit.DB.Architecture.Room r in rooms)
                {
                    if (r == null)
                        continue;
                    // Rooms whose area is at or below 1e-6 are not counted, so rooms without
                    // measurable area cannot make a plan eligible.
                    if (r.Area <= 1e-6)
                        continue;
                    if (levelId == ElementId.InvalidElementId || r.LevelId == levelId)
                    {
                        n++;
                    }
                }
            }
            catch
            {
            }
            return n;
        }

        private static int CountFloorsOnLevel(Document doc, ElementId levelId)
        {
            int n = 0;
            try
            {
                var floors = new FilteredElementCollector(doc)
                    .OfClass(typeof(Floor))
                    .Cast<Floor>();
                foreach (Floor fl in floors)
                {
                    if (fl == null)
                        continue;
                    // Floors match on LevelId alone, with no second parameter check as walls have.
                    if (levelId == ElementId.InvalidElementId || fl.LevelId == levelId)
                    {
                        n++;
                    }
                }
            }
            catch
            {
            }
            return n;
        }

        /// <summary>
        /// The per-plan verdict built by EvaluateOnePlan. The counts stay zero for null plans and
        /// legend views. Reason holds one of the codes set above, possibly prefixed with
        /// "helperLevelName:".
        /// </summary>
        public sealed class FloorPlanEligibility
        {
            public Autodesk.Revit.DB.ViewPlan Plan;
            public string ViewName = "";
            public string LevelName = "";
            public int BasicWalls;
            public int Doors;
            public int Windows;
            public int Rooms;
            public int Floors;
            public int CurtainWalls;
            public bool Eligible;
            public bool DefaultSelected;
            public bool IsSitePlan;
            public string Reason = "";
        }

        /// <summary>
        /// One section candidate from DiscoverArchitecturalSections. RejectReason is empty exactly
        /// when IsArchitectural is true.
        /// </summary>
        public sealed class SectionCandidate
        {
            public Autodesk.Revit.DB.ViewSection Section;
            public string Name = "";
            public bool IsArchitectural;
            public string RejectReason = "";
            /// <summary>OutputKind read from the GalroLia registry on this section, or empty.</summary>
            public string OutputKind = "";
        }
    }
}
