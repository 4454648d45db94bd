/*
 * Isolates one window family instance in a section view by hiding background categories and every
 * other hideable element, then reads the view again to check what is still visible. IsolateWindow
 * first builds a keep set of the window and its nested sub-components through
 * CollectWindowKeepIds. It exempts those elements' categories from HideBackgroundCategories, hides
 * the rest with one HideElements call and fills in the result through VerifyIsolation. Because it
 * changes view visibility, IsolateWindow has to run inside an open Revit transaction.
 * AppendIsolationLog writes a filled WindowIsolationResult as key=value lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Commands;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin
{
    internal static class WindowPresentationIsolationService
    {
        /// <summary>
        /// Returns false only for null inputs or when HideElements throws; in every other case it
        /// returns true even if isolation did not pass, so callers must read result.IsolationPassed
        /// and result.FailureReason. A result object is assigned on every path, including early
        /// exits.
        /// </summary>
        public static bool IsolateWindow(Document doc, ViewSection view, FamilyInstance window, out WindowIsolationResult result)
        {
            result = new WindowIsolationResult();
            if (doc == null || view == null || window == null)
            {
                result.FailureReason = "NullInputs";
                result.IsolationPassed = false;
                return false;
            }

            result.SourceViewId = view.Id;
            result.SourceViewName = view.Name ?? string.Empty;
            result.RepresentativeWindowId = window.Id;
            // Host is null, or not a Wall, for a window that is not wall-hosted; HostWallId then
            // stays InvalidElementId, and VerifyIsolation treats the host wall as hidden.
            Wall wall = window.Host as Wall;
            if (wall != null)
            {
                result.HostWallId = wall.Id;
            }

            HashSet<ElementId> windowKeepSet = new HashSet<ElementId>();
            CollectWindowKeepIds(window, windowKeepSet);
            result.WindowKeepIdCount = windowKeepSet.Count;
            // Integer strings of the keep ids are stored for AppendIsolationLog; their order
            // follows HashSet enumeration, which is not guaranteed.
            foreach (ElementId windowKeepId in windowKeepSet)
            {
                result.WindowKeepIds.Add(windowKeepId.IntegerValue.ToString());
            }

            // Categories of kept elements are exempt from category hiding; for example, a nested
            // component in the Generic Models category keeps that whole category visible, so its
            // other elements have to be hidden one by one below.
            HashSet<ElementId> windowKeepCategoryIds = new HashSet<ElementId>();
            foreach (ElementId keepId in windowKeepSet)
            {
                // An element with no category adds no exemption; a category shared by several kept
                // elements enters the set once but the logged list once per element.
                Element keepElement = doc.GetElement(keepId);
                if (keepElement != null && keepElement.Category != null)
                {
                    windowKeepCategoryIds.Add(keepElement.Category.Id);
                    result.WindowKeepCategoryIds.Add(keepElement.Category.Id.IntegerValue.ToString());
                }
            }

            // Snapshot taken before any hiding, so VisibleElementCountBefore and the element pass
            // below both see the view's original contents, even though categories are hidden in
            // between.
            List<Element> allViewElements = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToList();
            result.VisibleElementCountBefore = allViewElements.Count;

            result.CategoryHiddenCount = HideBackgroundCategories(doc, view, windowKeepCategoryIds);
            // Called after category hiding and before element hiding; dimensions are also skipped
            // in the element pass below.
            GalroLiaPresentationViewCategories.EnsureDimensionsVisible(doc, view);

            List<ElementId> hideList = new List<ElementId>();
            foreach (Element element in allViewElements)
            {
                // Skips kept elements, the view's own element and dimensions; everything else is
                // hidden individually, even when its category was already hidden above.
                if (element == null || windowKeepSet.Contains(element.Id) || element.Id == view.Id || element is Dimension)
                {
                    continue;
                }

                // A throwing CanBeHidden is treated the same as false, so one problematic element
                // does not stop the pass.
                try
                {
                    if (!element.CanBeHidden(view))
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                hideList.Add(element.Id);
            }

            // With nothing to hide, HideElements is not called and ElementHiddenCount stays 0.
            if (hideList.Count > 0)
            {
                try
                {
                    // One batched call: if it throws, nothing is counted, and the method returns
                    // false with the exception message in FailureReason.
                    view.HideElements(hideList);
                    result.ElementHiddenCount = hideList.Count;
                }
                catch (Exception ex)
                {
                    result.FailureReason = "HideElementsFailed:" + ex.Message;
                    result.IsolationPassed = false;
                    return false;
                }
            }

            // VerifyIsolation overwrites the visibility fields and counters, so it must run after
            // HideElements to measure the hidden state.
            VerifyIsolation(doc, view, windowKeepSet, window, wall, result);

            // Passes only when the window is visible, the host wall is hidden and no wall, floor,
            // door or non-kept window elements remain; leftovers in other categories are counted
            // in VisibleNonWindowElementCountAfter but do not fail the check.
            result.IsolationPassed = result.RepresentativeWindowVisible
                                && result.HostWallHidden
                                && result.WallElementsRemaining == 0
                                && result.FloorElementsRemaining == 0
                                && result.DoorElementsRemaining == 0
                                && result.OtherWindowElementsRemaining == 0;
            // A FailureReason set earlier is not overwritten.
            if (!result.IsolationPassed && string.IsNullOrEmpty(result.FailureReason))
            {
                result.FailureReason = "ResidualVisibleBackgroundElements";
            }

            return true;
        }

        /// <summary>
        /// Writes one key=value line per field under a fixed header and ends with a blank line;
        /// booleans print as yes or no, null strings as empty, and unset ids as the integer value
        /// of InvalidElementId. Does nothing if either argument is null.
        /// </summary>
        public static void AppendIsolationLog(StringBuilder log, WindowIsolationResult result)
        {
            if (log == null || result == null)
            {
                return;
            }

            log.AppendLine("WINDOW VIEW ISOLATION");
            log.AppendLine("---------------------");
            log.AppendLine("sourceViewId=" + result.SourceViewId.IntegerValue.ToString());
            log.AppendLine("sourceViewName=" + (result.SourceViewName ?? string.Empty));
            log.AppendLine("windowCode=" + (result.WindowCode ?? string.Empty));
            log.AppendLine("representativeWindowId=" + result.RepresentativeWindowId.IntegerValue.ToString());
            log.AppendLine("hostWallId=" + result.HostWallId.IntegerValue.ToString());
            log.AppendLine("windowKeepIdCount=" + result.WindowKeepIdCount.ToString());
            log.AppendLine("windowKeepIds=" + string.Join(",", result.WindowKeepIds.ToArray()));
            log.AppendLine("windowKeepCategoryIds=" + string.Join(",", result.WindowKeepCategoryIds.ToArray()));
            log.AppendLine("visibleElementCountBefore=" + result.VisibleElementCountBefore.ToString());
            log.AppendLine("categoryHiddenCount=" + result.CategoryHiddenCount.ToString());
            log.AppendLine("elementHiddenCount=" + result.ElementHiddenCount.ToString());
            log.AppendLine("visibleNonWindowElementCountAfter=" + result.VisibleNonWindowElementCountAfter.ToString());
            log.AppendLine("representativeWindowVisible=" + (result.RepresentativeWindowVisible ? "yes" : "no"));
            log.AppendLine("hostWallHidden=" + (result.HostWallHidden ? "yes" : "no"));
            log.AppendLine("floorElementsRemaining=" + result.FloorElementsRemaining.ToString());
            log.AppendLine("wallElementsRemaining=" + result.WallElementsRemaining.ToString());
            log.AppendLine("doorElementsRemaining=" + result.DoorElementsRemaining.ToString());
            log.AppendLine("otherWindowElementsRemaining=" + result.OtherWindowElementsRemaining.ToString());
            log.AppendLine("isolationPassed=" + (result.IsolationPassed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (result.FailureReason ?? string.Empty));
            log.AppendLine();
        }

        /// <summary>
        /// Depth-first walk over nested family instances: HashSet.Add returning false stops
        /// recursion on an id already seen, so each instance is expanded once. If
        /// GetSubComponentIds throws, only the instance itself is kept; sub-component ids that are
        /// not family instances are added without further descent.
        /// </summary>
        private static void CollectWindowKeepIds(FamilyInstance instance, HashSet<ElementId> keepIds)
        {
            if (instance == null || keepIds == null)
            {
                return;
            }

            if (!keepIds.Add(instance.Id))
            {
                return;
            }

            ICollection<ElementId> subIds = null;
            try
            {
                subIds = instance.GetSubComponentIds();
            }
            catch
            {
                return;
            }

            if (subIds == null)
            {
                return;
            }

            Document doc = instance.Document;
            foreach (ElementId subId in subIds)
            {
                if (subId == null || subId == ElementId.InvalidElementId)
                {
                    continue;
                }

                FamilyInstance subInst = doc.GetElement(subId) as FamilyInstance;
                if (subInst != null)
                {
                    CollectWindowKeepIds(subInst, keepIds);
                }
                else
                {
                    keepIds.Add(subId);
                }
            }
        }

        private static int HideBackgroundCategories(Document doc, View view, HashSet<ElementId> keepCategoryIds)
        {
            // Fixed list of background categories, two of them given as raw integer casts instead
            // of named members. Windows are not in the list, so other windows can only be hidden
            // element by element.
            BuiltInCategory[] categories = new BuiltInCategory[]
            {
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_Roofs,
                BuiltInCategory.OST_Ceilings,
                BuiltInCategory.OST_Doors,
                BuiltInCategory.OST_Furniture,
                BuiltInCategory.OST_FurnitureSystems,
                BuiltInCategory.OST_Casework,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_ElectricalEquipment,
                BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_LightingFixtures,
                BuiltInCategory.OST_SpecialityEquipment,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_Stairs,
                (BuiltInCategory)(-2000175),
                BuiltInCategory.OST_Grids,
                BuiltInCategory.OST_Levels,
                BuiltInCategory.OST_Sections,
                BuiltInCategory.OST_ElevationMarks,
                (BuiltInCategory)(-2000278),
                BuiltInCategory.OST_TextNotes,
                BuiltInCategory.OST_RoomTags,
                BuiltInCategory.OST_AreaTags,
                BuiltInCategory.OST_GenericModel,
                BuiltInCategory.OST_Planting,
                BuiltInCategory.OST_Parking,
                BuiltInCategory.OST_Site,
                BuiltInCategory.OST_Topography
            };

            int categoryHiddenCount = 0;
            foreach (BuiltInCategory bic in categories)
            {
                // Each category is tried on its own and any exception is swallowed, so a category
                // missing from the document or rejected by the view is simply skipped; the count
                // includes only categories actually set hidden.
                try
                {
                    Category category = Category.GetCategory(doc, bic);
                    if (category == null)
                    {
                        continue;
                    }

                    if (keepCategoryIds != null && keepCategoryIds.Contains(category.Id))
                    {
                        continue;
                    }

                    if (!view.CanCategoryBeHidden(category.Id))
                    {
                        continue;
                    }

                    view.SetCategoryHidden(category.Id, true);
                    categoryHiddenCount++;
                }
                catch
                {
                }
            }

            return categoryHiddenCount;
        }

        /// <summary>
        /// Resets every field it reports before counting, so the result reflects only this check.
        /// </summary>
        private static void VerifyIsolation(
            Document doc,
            ViewSection view,
            HashSet<ElementId> keepIds,
            FamilyInstance window,
            Wall hostWall,
            WindowIsolationResult result)
        {
            result.RepresentativeWindowVisible = false;
            result.HostWallHidden = true;
            result.FloorElementsRemaining = 0;
            result.WallElementsRemaining = 0;
            result.DoorElementsRemaining = 0;
            result.OtherWindowElementsRemaining = 0;
            result.VisibleNonWindowElementCountAfter = 0;

            // Collected after hiding, using the same view-scoped collector as the earlier
            // snapshot.
            FilteredElementCollector remaining = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType();
            foreach (Element el in remaining.ToList())
            {
                if (el == null)
                {
                    continue;
                }

                // Kept elements never count as remaining background; the representative window is
                // marked visible only when its own id turns up.
                if (keepIds.Contains(el.Id))
                {
                    if (el.Id == window.Id)
                    {
                        result.RepresentativeWindowVisible = true;
                    }

                    continue;
                }

                result.VisibleNonWindowElementCountAfter++;
                Category cat = el.Category;
                if (cat == null)
                {
                    continue;
                }

                // The category id is cast straight to BuiltInCategory; an id that matches none of
                // the four cases falls to default and is still counted in
                // VisibleNonWindowElementCountAfter.
                BuiltInCategory catBic = (BuiltInCategory)cat.Id.IntegerValue;
                switch (catBic)
                {
                    case BuiltInCategory.OST_Floors:
                        result.FloorElementsRemaining++;
                        break;
                    case BuiltInCategory.OST_Walls:
                        result.WallElementsRemaining++;
                        break;
                    case BuiltInCategory.OST_Windows:
                        result.OtherWindowElementsRemaining++;
                        break;
                    case BuiltInCategory.OST_Doors:
                        result.DoorElementsRemaining++;
                        break;
                    default:
                        break;
                }
            }

            // If IsHidden throws, the host wall counts as hidden only when no wall elements were
            // found remaining.
            if (hostWall != null)
            {
                try
                {
                    result.HostWallHidden = hostWall.IsHidden(view);
                }
                catch
                {
                    result.HostWallHidden = result.WallElementsRemaining == 0;
                }
            }
            else
            {
                result.HostWallHidden = true;
            }

            // Second check for when the window did not appear in the collector. If IsHidden
            // throws, the fallback looks in the keep set, which always holds the window's id
            // because CollectWindowKeepIds adds it first, so that fallback yields true.
            if (!result.RepresentativeWindowVisible)
            {
                try
                {
                    result.RepresentativeWindowVisible = !window.IsHidden(view);
                }
                catch
                {
                    result.RepresentativeWindowVisible = keepIds.Contains(window.Id);
                }
            }
        }
    }
}
