using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Hides the markers of GalroLia's internal views (door, window and curtain-wall presentation sections,
    /// GalroLia elevations) on the plans that go on sheets, so documentation plans show only the markers of
    /// the user's own views. Markers are hidden per view, never deleted.
    /// </summary>
    public static class GalroLiaReferenceMarkerVisibility
    {
        private static readonly string[] PresentationKinds =
        {
            GalroLiaOutputRegistry.OutputKind.DoorLegend,
            GalroLiaOutputRegistry.OutputKind.WindowLegend,
            GalroLiaOutputRegistry.OutputKind.CurtainWallLegend
        };

        /// <summary>
        /// The architectural floor plans the documentation covers: the plans chosen in a One Click setup, else
        /// every plan the preflight finds eligible; the given active plan counts too when it is a floor plan the
        /// preflight does not reject as a site, legend or helper-level view.
        /// </summary>
        public static List<ViewPlan> GetEligibleArchitecturalFloorPlans(Document doc, ViewPlan activePlan)
        {
            List<ViewPlan> plans = new List<ViewPlan>();
            if (doc == null)
                return plans;

            List<ElementId> chosen = SetupPlanIds();
            if (chosen.Count > 0)
            {
                AddPlans(doc, chosen, plans);
                return plans;
            }

            foreach (GalroLiaOneClickPreflight.FloorPlanEligibility e in GalroLiaOneClickPreflight.EvaluateFloorPlans(doc))
            {
                if (e.Eligible && e.Plan != null)
                    plans.Add(e.Plan);
            }

            if (activePlan != null && !activePlan.IsTemplate && activePlan.ViewType == ViewType.FloorPlan && !plans.Any(p => p.Id == activePlan.Id))
            {
                GalroLiaOneClickPreflight.FloorPlanEligibility own = GalroLiaOneClickPreflight.EvaluateOnePlan(doc, activePlan);
                if (!own.IsSitePlan && own.Reason != "legendOrHelperView" && !own.Reason.StartsWith("helperLevelName:", StringComparison.Ordinal))
                    plans.Add(activePlan);
            }

            return plans;
        }

        /// <summary>
        /// The plans already documented: floor plans registered as DocumentedFloorPlan outputs, and the plans
        /// chosen in a One Click setup, lowest level first.
        /// </summary>
        public static List<ViewPlan> GetEligibleDocumentedPlans(Document doc)
        {
            List<ViewPlan> plans = new List<ViewPlan>();
            if (doc == null)
                return plans;

            AddPlans(doc, GalroLiaOutputRegistry.DiscoverByKind(doc, GalroLiaOutputRegistry.OutputKind.DocumentedFloorPlan).Select(r => r.ElementId), plans);
            AddPlans(doc, SetupPlanIds(), plans);

            return plans
                .OrderBy(p => p.GenLevel == null ? double.MaxValue : p.GenLevel.Elevation)
                .ThenBy(p => p.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Hides the markers of the given source views on every documentation view: the eligible architectural
        /// and documented floor plans (the active plan included) and the registered elevations and enhanced
        /// sections. Needs an open transaction. Returns how many markers were hidden.
        /// </summary>
        public static int HideInternalPresentationMarkersOnDocumentationViews(Document doc, List<ElementId> sourceViewIds, ViewPlan activePlan, StringBuilder log)
        {
            if (doc == null || sourceViewIds == null || sourceViewIds.Count == 0)
                return 0;

            List<View> targets = new List<View>();
            foreach (ViewPlan p in GetEligibleArchitecturalFloorPlans(doc, activePlan).Concat(GetEligibleDocumentedPlans(doc)))
            {
                if (!targets.Any(t => t.Id == p.Id))
                    targets.Add(p);
            }
            foreach (string kind in new[] { GalroLiaOutputRegistry.OutputKind.Elevation, GalroLiaOutputRegistry.OutputKind.EnhancedSection })
            {
                foreach (GalroLiaOutputRegistry.OutputRecord r in GalroLiaOutputRegistry.DiscoverByKind(doc, kind))
                {
                    View v = r.Element as View;
                    if (v != null && !targets.Any(t => t.Id == v.Id))
                        targets.Add(v);
                }
            }

            return HideMarkers(doc, targets, sourceViewIds, log);
        }

        /// <summary>
        /// One pass for every GalroLia presentation view (door, window and curtain-wall legends) over the
        /// documentation views; used by One Click after all openings are documented.
        /// </summary>
        public static int HideGalroLiaPresentationMarkersOnEligibleFloorPlans(Document doc, ViewPlan activePlan, StringBuilder report)
        {
            List<ElementId> ids = InternalViewIds(doc, PresentationKinds);
            int hidden = HideInternalPresentationMarkersOnDocumentationViews(doc, ids, activePlan, report);
            if (report != null)
                report.AppendLine("PresentationSourceViews=" + ids.Count + " MarkersHidden=" + hidden);
            return hidden;
        }

        /// <summary>
        /// Hides the markers of every GalroLia internal view (presentation legends and elevations) on the
        /// documented plans. Needs an open transaction.
        /// </summary>
        public static int HideInternalReferenceMarkersOnDocumentedPlans(Document doc, StringBuilder log)
        {
            if (doc == null)
                return 0;
            List<ElementId> ids = InternalViewIds(doc, PresentationKinds.Concat(new[] { GalroLiaOutputRegistry.OutputKind.Elevation }).ToArray());
            int hidden = HideMarkers(doc, GetEligibleDocumentedPlans(doc).Cast<View>().ToList(), ids, log);
            if (log != null)
                log.AppendLine("InternalReferenceMarkersHidden=" + hidden);
            return hidden;
        }

        /// <summary>The floor plans chosen in an active One Click setup; none outside a run.</summary>
        private static List<ElementId> SetupPlanIds()
        {
            GalroLiaOneClickContext.SetupChoices setup = GalroLiaOneClickContext.IsActive ? GalroLiaOneClickContext.Setup : null;
            return setup != null && setup.SelectedFloorPlanIds != null ? setup.SelectedFloorPlanIds : new List<ElementId>();
        }

        /// <summary>Adds each id's non-template plan the list does not hold yet.</summary>
        private static void AddPlans(Document doc, IEnumerable<ElementId> ids, List<ViewPlan> plans)
        {
            foreach (ElementId id in ids)
            {
                ViewPlan p = doc.GetElement(id) as ViewPlan;
                if (p != null && !p.IsTemplate && !plans.Any(x => x.Id == p.Id))
                    plans.Add(p);
            }
        }

        private static List<ElementId> InternalViewIds(Document doc, string[] kinds)
        {
            List<ElementId> ids = new List<ElementId>();
            if (doc == null)
                return ids;
            foreach (GalroLiaOutputRegistry.OutputRecord r in GalroLiaOutputRegistry.DiscoverAll(doc))
            {
                if (kinds.Any(k => string.Equals(k, r.OutputKind, StringComparison.OrdinalIgnoreCase)))
                    ids.Add(r.ElementId);
            }
            return ids;
        }

        /// <summary>
        /// A section's marker is the viewer element named as its view; an elevation's marker is the elevation
        /// marker its view depends on. Markers already hidden are not counted again.
        /// </summary>
        private static int HideMarkers(Document doc, List<View> targets, List<ElementId> sourceViewIds, StringBuilder log)
        {
            HashSet<ElementId> sources = new HashSet<ElementId>(sourceViewIds.Where(id => id != null && id != ElementId.InvalidElementId));
            HashSet<string> sourceNames = new HashSet<string>(
                sources.Select(id => doc.GetElement(id) as View).Where(v => v != null).Select(v => v.Name ?? ""),
                StringComparer.Ordinal);
            int hidden = 0;
            foreach (View target in targets)
            {
                if (target == null || sources.Contains(target.Id))
                    continue;
                List<ElementId> toHide = new List<ElementId>();
                try
                {
                    foreach (Element e in new FilteredElementCollector(doc, target.Id).WhereElementIsNotElementType())
                    {
                        if (e.Category == null)
                            continue;
                        if (GalroLiaElementIdCompat.CategoryIdEquals(e.Category.Id, BuiltInCategory.OST_Viewers))
                        {
                            if (sourceNames.Contains(e.Name ?? ""))
                                toHide.Add(e.Id);
                        }
                        else if (GalroLiaElementIdCompat.CategoryIdEquals(e.Category.Id, BuiltInCategory.OST_Elev))
                        {
                            if (e.GetDependentElements(null).Any(sources.Contains))
                                toHide.Add(e.Id);
                        }
                    }
                    if (toHide.Count > 0)
                    {
                        target.HideElements(toHide);
                        hidden += toHide.Count;
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                        log.AppendLine("MarkerHideFailed view=" + (target.Name ?? "") + " " + ex.Message);
                }
            }
            return hidden;
        }
    }
}
