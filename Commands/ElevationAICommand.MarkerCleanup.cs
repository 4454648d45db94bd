/*
 * Maintains the elevation markers and views this command creates: it rotates a marker so its
 * hosted view faces a facade's outward normal, measures how far a marker sits beyond a side of the
 * oriented building envelope, deletes AI markers and views found inside that envelope, and hides
 * this run's AI markers in the source plan. An element counts as AI when its instance Comments
 * parameter holds AiExteriorElevationTag, or when a hosted view passes IsPluginAiElevation. Every
 * marker walk loops over slots 0 to MaximumViewCount, using 4 if that property throws, and skips a
 * slot whose GetViewId throws. Graphics helpers set view display, crop, parts and category
 * visibility, and a world-space corner cloud of the main building elements is collected. Methods
 * that rotate, delete, hide or set parameters modify the document and need an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using FacadeSide = RevitAIPlugin.Commands.ElevationAICommand.ElevationSideSpec;
using PhysicalEnvelope = RevitAIPlugin.Commands.ElevationAICommand.BuildingPhysics;
using ElevationRunReport = RevitAIPlugin.Commands.ElevationAICommand.ElevationReport;


namespace RevitAIPlugin.Commands
{
    public partial class ElevationAICommand : IExternalCommand
    {
        #region Marker outward alignment

        // -----------------------------------------------------------------
        // AI-view marker rotation correction
        // -----------------------------------------------------------------
        // Rotates the elevation marker around global Z so that the hosted
        // view's direction matches the facade's outward normal.
        private static bool TryRotateMarkerToOutwardDirection(
            Document doc,
            ElevationMarker marker,
            View view,
            XYZ markerPoint,
            XYZ targetOutward,
            out double rotationDegreesApplied,
            out double finalAlignment)
        {
            // The out values are set first so that every early return reports no rotation and an
            // alignment of -1, which no real measurement can go below.
            rotationDegreesApplied = 0.0;
            finalAlignment = -1.0;

            if (doc == null || marker == null || view == null || markerPoint == null || targetOutward == null)
            {
                return false;
            }

            XYZ targetFlat = FlattenNormalize(targetOutward);

            // Read the view back from the document rather than trusting the
            // instance that was passed in.
            View initialView = doc.GetElement(view.Id) as View;
            double initialAlignment = MeasureOutwardAlignment(initialView, targetFlat);
            // An already aligned view returns false even though no work is needed, so false on its
            // own does not mean failure; finalAlignment still carries the good value.
            if (initialAlignment >= PhysicalAlignmentMin)
            {
                finalAlignment = initialAlignment;
                return false;
            }

            // If the re-read fails, the passed instance's direction is used instead, and a null
            // from FlattenNormalize means there is no usable horizontal direction.
            XYZ currentViewDir = FlattenNormalize(initialView != null ? initialView.ViewDirection : view.ViewDirection);
            if (currentViewDir == null || targetFlat == null)
            {
                return false;
            }

            // Clamping keeps rounding error from pushing the dot product outside [-1, 1]. For
            // example, with the view facing (1,0,0) and a target of (0,1,0), dot is 0 and cross Z
            // is 1, so Atan2 gives +π/2, a 90° counter-clockwise turn about Z.
            double dotCurrentTarget = Clamp(currentViewDir.DotProduct(targetFlat), -1.0, 1.0);

            // Determine the signed angle that would rotate the current view
            // direction toward the target around global Z.
            double signedCross = currentViewDir.CrossProduct(targetFlat).Z;
            // Atan2 of the cross Z and the dot yields an angle in (-π, π]. A view facing exactly
            // away from the target gives cross 0 and dot -1, so the result is π.
            double desiredSignedAngle = Math.Atan2(signedCross, dotCurrentTarget);

            double bestAlignment = initialAlignment;
            double bestAngle = 0.0;

            // Try the desired signed angle and its opposite as candidates.
            double[] candidateAngles = new double[]
            {
                desiredSignedAngle,
                -desiredSignedAngle
            };

            // The axis is a vertical line through the marker point, so the rotation changes only
            // plan orientation and leaves the marker in place.
            Line axis = Line.CreateBound(markerPoint, markerPoint + XYZ.BasisZ);
            for (int ci = 0; ci < candidateAngles.Length; ci++)
            {
                double angle = candidateAngles[ci];
                // A near-zero angle means the directions already match to within rounding, so the
                // candidate is skipped and bestAngle stays 0.
                if (Math.Abs(angle) < 1e-6) continue;

                // SubTransaction needs a Transaction already started on doc by the caller; without
                // one, Start throws and the catch below drops the candidate.
                using (SubTransaction sub = new SubTransaction(doc))
                {
                    try
                    {
                        sub.Start();
                        ElementTransformUtils.RotateElement(doc, marker.Id, axis, angle);
                        // Regeneration is needed so that the re-read view reports the rotated
                        // ViewDirection. A failure here is ignored and the measurement below may
                        // then see the old direction.
                        try { doc.Regenerate(); } catch { }

                        View candidateView = doc.GetElement(view.Id) as View;
                        double candidateAlignment = MeasureOutwardAlignment(candidateView, targetFlat);
                        // Strictly greater, so a candidate that only ties the starting alignment
                        // is never applied.
                        if (candidateAlignment > bestAlignment)
                        {
                            bestAlignment = candidateAlignment;
                            bestAngle = angle;
                        }

                        // Always roll back the candidate exploration. The best
                        // rotation, if any, is reapplied in a committed
                        // transaction below to avoid leaving partial experiments.
                        sub.RollBack();
                    }
                    catch
                    {
                        try { sub.RollBack(); } catch { }
                    }
                }
            }

            // bestAngle is non-zero only when some candidate beat initialAlignment, so this branch
            // runs only when a real improvement was measured.
            if (Math.Abs(bestAngle) > 1e-6 && bestAlignment >= initialAlignment)
            {
                // Commit the best exact angle collected above.
                using (SubTransaction sub = new SubTransaction(doc))
                {
                    try
                    {
                        sub.Start();
                        ElementTransformUtils.RotateElement(doc, marker.Id, axis, bestAngle);
                        try { doc.Regenerate(); } catch { }
                        // Radians are converted to degrees for the report, so π/2 is recorded as
                        // 90.
                        rotationDegreesApplied = bestAngle * 180.0 / Math.PI;

                        View committedView = doc.GetElement(view.Id) as View;
                        finalAlignment = MeasureOutwardAlignment(committedView, targetFlat);
                        // The alignment is measured before Commit, and success still requires
                        // reaching PhysicalAlignmentMin, so a rotation that helps but falls short
                        // is kept while the method returns false.
                        sub.Commit();
                        return finalAlignment >= PhysicalAlignmentMin;
                    }
                    catch
                    {
                        try { sub.RollBack(); } catch { }
                        // Fall through to the final measurement below.
                    }
                }
            }

            // Nothing better found — view remains at Revit's exported direction.
            finalAlignment = MeasureOutwardAlignment(doc.GetElement(view.Id) as View, targetFlat);
            return finalAlignment >= PhysicalAlignmentMin;
        }

        #endregion

        // Distance in millimetres by which the marker lies outside the given
        // side of the oriented building envelope (negative when inside).
        private static double MeasureMarkerOutsideMm(PhysicalEnvelope phys, FacadeSide side, XYZ markerPt)
        {
            // Missing inputs give 0, which reads as lying exactly on the face.
            if (phys == null || side == null || markerPt == null || phys.Center == null)
            {
                return 0.0;
            }

            // Z is dropped so that only the plan distance from the envelope centre counts.
            XYZ offset = new XYZ(markerPt.X - phys.Center.X, markerPt.Y - phys.Center.Y, 0.0);
            XYZ outward = FlattenNormalize(side.OutwardNormal);
            if (outward == null)
            {
                return 0.0;
            }

            double projected = offset.DotProduct(outward);
            double faceOffset = 0.0;
            // The side key selects the face's distance from the centre along the outward normal.
            // MaxA and MaxB are used directly; MinA and MinB are negated, since those faces lie on
            // the negative side of their axis. An unknown key leaves 0, so the result becomes the
            // distance beyond the centre.
            if (string.Equals(side.SideKey, "APlus", StringComparison.OrdinalIgnoreCase))
            {
                faceOffset = phys.MaxA;
            }
            else if (string.Equals(side.SideKey, "AMinus", StringComparison.OrdinalIgnoreCase))
            {
                faceOffset = -phys.MinA;
            }
            else if (string.Equals(side.SideKey, "BPlus", StringComparison.OrdinalIgnoreCase))
            {
                faceOffset = phys.MaxB;
            }
            else if (string.Equals(side.SideKey, "BMinus", StringComparison.OrdinalIgnoreCase))
            {
                faceOffset = -phys.MinB;
            }

            // Envelope values are in Revit feet. For example, with projected 12 and MaxA 10 on
            // APlus, the result is 2 times MmPerFoot.
            return (projected - faceOffset) * MmPerFoot;
        }

        // Removes AI elevation markers (and their AI views) that sit inside
        // the oriented building envelope.
        private static void CleanupCentralAiElevations(Document doc, PhysicalEnvelope phys, ElevationRunReport report)
        {
            if (doc == null || phys == null)
            {
                return;
            }

            // The marker list is collected before any deletion, so deleting views and markers
            // inside the loop does not affect the iteration.
            List<ElevationMarker> markers = new FilteredElementCollector(doc)
                .OfClass(typeof(ElevationMarker))
                .Cast<ElevationMarker>()
                .Where(m => m != null)
                .ToList();

            for (int i = 0; i < markers.Count; ++i)
            {
                ElevationMarker marker = markers[i];
                // A marker qualifies if it carries the tag itself or every one of its hosted views
                // is a plugin AI elevation.
                if (!IsAiTaggedElement(marker) && !MarkerHostsOnlyAiNamedViews(doc, marker)) continue;

                XYZ location = GetMarkerLocation(marker);
                // Markers outside the envelope, or within its 50 mm tolerance band, are left
                // alone, as are markers with no readable location.
                if (location == null || IsPointOutsideOrientedEnvelope(location, phys)) continue;

                int maxViews = 4;
                try { maxViews = marker.MaximumViewCount; } catch { }

                List<ElementId> aiViewIds = new List<ElementId>();
                bool hostsOtherViews = false;
                for (int j = 0; j < maxViews; ++j)
                {
                    ElementId viewId = ElementId.InvalidElementId;
                    // A slot whose lookup throws is treated as empty rather than ending the scan
                    // of the marker.
                    try { viewId = marker.GetViewId(j); } catch { continue; }
                    if (viewId == null || viewId == ElementId.InvalidElementId) continue;

                    View v = doc.GetElement(viewId) as View;
                    // Template views are neither collected for deletion nor counted as other
                    // views, so they never keep the marker alive.
                    if (v == null || v.IsTemplate) continue;
                    if (IsPluginAiElevation(v) || IsAiTaggedElement(v))
                    {
                        aiViewIds.Add(viewId);
                    }
                    else
                    {
                        hostsOtherViews = true;
                    }
                }

                // A tagged marker that hosts no AI views is kept, even when it sits inside the
                // envelope.
                if (aiViewIds.Count == 0) continue;

                for (int k = 0; k < aiViewIds.Count; ++k)
                {
                    try
                    {
                        View v = doc.GetElement(aiViewIds[k]) as View;
                        if (v != null && report != null)
                        {
                            // The name is read before Delete because the element is gone
                            // afterwards. It is recorded even if the delete then throws.
                            report.DeletedViewNames.Add(v.Name ?? "");
                        }
                        doc.Delete(aiViewIds[k]);
                    }
                    catch { }
                }

                // The marker is deleted after its AI views, unless it still hosts other views. The
                // counter is incremented even if this delete threw.
                if (hostsOtherViews) continue;
                try { doc.Delete(marker.Id); } catch { }
                if (report != null)
                {
                    report.CentralMarkersRemoved++;
                }
            }
        }

        /// <summary>
        /// Tests the point in the envelope's own A/B frame in plan only, widening every face by 50
        /// mm, so a point on or just past a face still counts as inside.
        /// </summary>
        private static bool IsPointOutsideOrientedEnvelope(XYZ p, PhysicalEnvelope phys)
        {
            if (p == null || phys == null || phys.Center == null)
            {
                return false;
            }

            XYZ offset = new XYZ(p.X - phys.Center.X, p.Y - phys.Center.Y, 0.0);
            double alongA = offset.DotProduct(phys.AxisA);
            double alongB = offset.DotProduct(phys.AxisB);
            // 50 mm is divided by MmPerFoot to get feet, matching Revit's internal length unit.
            double tolerance = 50.0 / MmPerFoot; // 50 mm
            return alongA < phys.MinA - tolerance
                || alongA > phys.MaxA + tolerance
                || alongB < phys.MinB - tolerance
                || alongB > phys.MaxB + tolerance;
        }

        /// <summary>
        /// Unlike the cleanup scans, this check uses only IsPluginAiElevation and ignores the
        /// Comments tag. A marker with no hosted views returns false.
        /// </summary>
        private static bool MarkerHostsOnlyAiNamedViews(Document doc, ElevationMarker marker)
        {
            if (doc == null || marker == null)
            {
                return false;
            }

            int maxViews = 4;
            try { maxViews = marker.MaximumViewCount; } catch { }

            int hosted = 0;
            int pluginAiViews = 0;
            for (int i = 0; i < maxViews; ++i)
            {
                ElementId viewId = ElementId.InvalidElementId;
                try { viewId = marker.GetViewId(i); } catch { continue; }
                if (viewId == null || viewId == ElementId.InvalidElementId) continue;

                hosted++;
                View v = doc.GetElement(viewId) as View;
                // A view id that no longer resolves to a View counts as hosted but not AI, which
                // makes the result false.
                if (v != null && IsPluginAiElevation(v)) pluginAiViews++;
            }

            return hosted > 0 && pluginAiViews == hosted;
        }

        /// <summary>
        /// Deletes every hosted view that is AI by either test, then deletes the marker only if no
        /// non-AI view was found. Templates are not excluded here.
        /// </summary>
        private static void TryDeleteAiMarkerAndViews(Document doc, ElevationMarker marker)
        {
            if (doc == null || marker == null)
            {
                return;
            }

            int maxViews = 4;
            try { maxViews = marker.MaximumViewCount; } catch { }

            bool hostsOtherViews = false;
            for (int i = 0; i < maxViews; ++i)
            {
                ElementId viewId = ElementId.InvalidElementId;
                try { viewId = marker.GetViewId(i); } catch { continue; }
                if (viewId == null || viewId == ElementId.InvalidElementId) continue;
                // Hosted AI views are deleted, then the marker unless it still hosts other views;
                // each failure is swallowed individually.
                View v = doc.GetElement(viewId) as View;
                // A slot whose id does not resolve to a View falls through to Delete, because only
                // a resolved non-AI view is protected.
                if (v != null && !IsPluginAiElevation(v) && !IsAiTaggedElement(v)) { hostsOtherViews = true; continue; }
                try { doc.Delete(viewId); } catch { }
            }

            if (hostsOtherViews) return;
            try { doc.Delete(marker.Id); } catch { }
        }

        /// <summary>
        /// Scans every marker in the document slot by slot and returns the first one hosting the
        /// view, or null; the cost grows with the marker count.
        /// </summary>
        private static ElevationMarker FindHostMarker(Document doc, View view)
        {
            if (doc == null || view == null) return null;
            var markers = new FilteredElementCollector(doc)
                .OfClass(typeof(ElevationMarker))
                .ToElements();
            for (int i = 0; i < markers.Count; ++i)
            {
                ElevationMarker marker = markers[i] as ElevationMarker;
                if (marker == null) continue;

                int maxViews = 4;
                try { maxViews = marker.MaximumViewCount; } catch { }
                for (int j = 0; j < maxViews; ++j)
                {
                    ElementId viewId = ElementId.InvalidElementId;
                    try { viewId = marker.GetViewId(j); } catch { continue; }
                    // Empty slots return InvalidElementId, which never equals a real view's id, so
                    // they cannot match.
                    if (viewId == view.Id) return marker;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the 0-based slot holding the view on this marker, or -1 when the marker does not
        /// host it.
        /// </summary>
        private static int GetViewMarkerIndex(ElevationMarker marker, View view)
        {
            if (marker == null || view == null) return -1;
            int maxViews = 4;
            try { maxViews = marker.MaximumViewCount; } catch { }
            for (int i = 0; i < maxViews; ++i)
            {
                ElementId viewId = ElementId.InvalidElementId;
                try { viewId = marker.GetViewId(i); } catch { continue; }
                if (viewId == view.Id) return i;
            }
            return -1;
        }

        private static XYZ GetMarkerLocation(ElevationMarker marker)
        {
            XYZ location;
            string method;
            // The method string reported by TryGetRawMarkerLocation is discarded; only the point
            // or null is returned.
            if (TryGetRawMarkerLocation(marker, out location, out method))
            {
                return location;
            }
            return null;
        }

        /// <summary>
        /// Returns the marker's own location when readable, otherwise the caller-supplied fallback
        /// point.
        /// </summary>
        private static XYZ GetActualMarkerPoint(ElevationMarker marker, View view, XYZ fallback)
        {
            XYZ location = GetMarkerLocation(marker);
            if (location != null)
            {
                return location;
            }
            return fallback;
        }

        /// <summary>
        /// The suffix is always appended to the original base name and never stacked. If "North"
        /// and "North 1" exist, the result is "North 2". The loop has no upper bound.
        /// </summary>
        private static string GetUniqueViewName(Document doc, string baseName)
        {
            string name = baseName;
            int suffix = 1;
            while (ViewNameExists(doc, name))
            {
                name = baseName + " " + suffix.ToString();
                suffix++;
            }
            return name;
        }

        // Hides the AI elevation markers created for this run in the source plan.
        private static void HideAiElevationMarkersFromSourcePlan(Document doc, ViewPlan sourcePlan, ElevationRunReport report)
        {
            // A null report returns before anything is hidden, since all the hide counters live on
            // it.
            if (doc == null || sourcePlan == null || report == null)
            {
                return;
            }

            // Counters are reset, so they describe only this call and not earlier runs.
            report.SourcePlanMarkerCandidates = 0;
            report.SourcePlanMarkersHidden = 0;
            report.SourcePlanMarkerHideFailures = 0;
            report.SourcePlanMarkerHideAttempted = true;

            // One set of raw id values is shared by both passes, so a marker found both through
            // item.MarkerId and through FindHostMarker is counted and hidden only once.
            HashSet<long> seen = new HashSet<long>();
            List<ElementId> candidates = new List<ElementId>();

            if (report.Items != null)
            {
                for (int i = 0; i < report.Items.Count; ++i)
                {
                    ElevationItem item = report.Items[i];
                    if (item == null || item.MarkerId == null || item.MarkerId == ElementId.InvalidElementId) continue;
                    // The id value comes from GalroLiaElementIdCompat.GetValue, and Add returning
                    // false means this marker was already seen.
                    if (!seen.Add(GalroLiaElementIdCompat.GetValue(item.MarkerId))) continue;

                    ElevationMarker marker = doc.GetElement(item.MarkerId) as ElevationMarker;
                    if (marker == null || !marker.IsValidObject) continue;
                    if (IsAiTaggedElement(marker) || MarkerHostsOnlyAiNamedViews(doc, marker))
                    {
                        report.SourcePlanMarkerCandidates++;
                        candidates.Add(marker.Id);
                    }
                }
            }

            // The second pass catches markers whose id was not recorded on an item by finding the
            // marker that hosts the item's view.
            if (report.Items != null)
            {
                for (int i = 0; i < report.Items.Count; ++i)
                {
                    ElevationItem item = report.Items[i];
                    if (item == null || item.ViewId == null || item.ViewId == ElementId.InvalidElementId) continue;

                    View v = doc.GetElement(item.ViewId) as View;
                    if (v == null) continue;

                    ElevationMarker marker = FindHostMarker(doc, v);
                    if (marker == null || !marker.IsValidObject) continue;
                    if (!seen.Add(GalroLiaElementIdCompat.GetValue(marker.Id))) continue;
                    if (IsAiTaggedElement(marker) || MarkerHostsOnlyAiNamedViews(doc, marker))
                    {
                        report.SourcePlanMarkerCandidates++;
                        candidates.Add(marker.Id);
                    }
                }
            }

            // With no candidates, the plan is left untouched and SourcePlanMarkerHideAttempted
            // stays true with all counts at 0.
            if (candidates.Count == 0)
            {
                return;
            }

            List<ElementId> toHide = new List<ElementId>();
            for (int i = 0; i < candidates.Count; ++i)
            {
                Element e = doc.GetElement(candidates[i]);
                if (e == null || !e.IsValidObject)
                {
                    report.SourcePlanMarkerHideFailures++;
                    continue;
                }

                try
                {
                    // A marker the plan cannot hide is counted as a failure. One already hidden
                    // counts as hidden without being hidden again.
                    if (!e.CanBeHidden(sourcePlan))
                    {
                        report.SourcePlanMarkerHideFailures++;
                        continue;
                    }
                    if (e.IsHidden(sourcePlan))
                    {
                        report.SourcePlanMarkersHidden++;
                        continue;
                    }
                    toHide.Add(candidates[i]);
                }
                catch
                {
                    report.SourcePlanMarkerHideFailures++;
                }
            }

            if (toHide.Count == 0)
            {
                return;
            }

            try
            {
                // One batched call is tried first. If the whole batch throws, none of it is
                // counted and each id is retried separately, so one bad element cannot block the
                // rest.
                sourcePlan.HideElements(toHide);
                report.SourcePlanMarkersHidden += toHide.Count;
            }
            catch
            {
                // Fall back to hiding one at a time.
                for (int i = 0; i < toHide.Count; ++i)
                {
                    try
                    {
                        sourcePlan.HideElements(new List<ElementId> { toHide[i] });
                        report.SourcePlanMarkersHidden++;
                    }
                    catch
                    {
                        report.SourcePlanMarkerHideFailures++;
                    }
                }
            }
        }

        private static void TagAiElement(Element e)
        {
            if (e == null)
            {
                return;
            }

            try
            {
                // Writes the tag into the instance Comments parameter, replacing any text already
                // there. Missing, read-only or throwing parameters are skipped silently.
                Parameter comments = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comments != null && !comments.IsReadOnly)
                {
                    comments.Set(AiExteriorElevationTag);
                }
            }
            catch { }
        }

        private static bool IsAiTaggedElement(Element e)
        {
            if (e == null)
            {
                return false;
            }

            try
            {
                Parameter comments = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comments == null)
                {
                    return false;
                }
                // The whole comment must equal the tag, ignoring case, so a comment holding the
                // tag plus other text is not recognised.
                return string.Equals(comments.AsString(), AiExteriorElevationTag, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the view shows at least one wall, roof or floor instance. Collector failures
        /// count as zero, so errors read as no geometry.
        /// </summary>
        private static bool HasPrincipalBuildingGeometry(Document doc, View view)
        {
            if (doc == null || view == null)
            {
                return false;
            }

            return CountCategoryInView(doc, view, BuiltInCategory.OST_Walls) > 0
                || CountCategoryInView(doc, view, BuiltInCategory.OST_Roofs) > 0
                || CountCategoryInView(doc, view, BuiltInCategory.OST_Floors) > 0;
        }

        private static void CountPrincipalCategories(Document doc, View view, ElevationItem item)
        {
            if (doc == null || view == null)
            {
                return;
            }

            bool hasWalls = CountCategoryInView(doc, view, BuiltInCategory.OST_Walls) > 0;
            bool hasRoofs = CountCategoryInView(doc, view, BuiltInCategory.OST_Roofs) > 0;
            bool hasFloors = CountCategoryInView(doc, view, BuiltInCategory.OST_Floors) > 0;
            // The three counts run even when item is null. HasPrincipalGeometry is true if any of
            // the three categories is present.
            if (item != null)
            {
                item.HasWalls = hasWalls;
                item.HasRoofs = hasRoofs;
                item.HasFloors = hasFloors;
                item.HasPrincipalGeometry = hasWalls || hasRoofs || hasFloors;
            }
        }

        private static int CountCategoryInView(Document doc, View view, BuiltInCategory bic)
        {
            if (doc == null || view == null)
            {
                return 0;
            }

            try
            {
                // A collector built with a view id returns only elements visible in that view, so
                // hidden or cropped-out elements are not counted.
                return new FilteredElementCollector(doc, view.Id)
                    .OfCategory(bic)
                    .WhereElementIsNotElementType()
                    .ToElementIds()
                    .Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Widens what the view shows for a temporary look: cropping is switched off, parts are
        /// shown with originals, and the parameter with the raw numeric id is set to 0.
        /// </summary>
        private static void EnsureTempWideVisibility(View view)
        {
            if (view == null)
            {
                return;
            }

            try { view.CropBoxActive = false; } catch { }

            try
            {
                // Some views reject ShowPartsAndOriginal, so ShowOriginalOnly is tried next, and
                // any failure there is ignored.
                view.PartsVisibility = PartsVisibility.ShowPartsAndOriginal;
            }
            catch
            {
                try { view.PartsVisibility = PartsVisibility.ShowOriginalOnly; } catch { }
            }

            try
            {
                Parameter farClipping = view.get_Parameter((BuiltInParameter)(-1005123));
                if (farClipping != null && !farClipping.IsReadOnly)
                {
                    farClipping.Set(0);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets final presentation: hidden-line style, fine detail, an active but invisible crop
        /// box, the parameter with the raw numeric id set to 1, and parts shown with originals.
        /// Style and detail outcomes are counted on the report.
        /// </summary>
        private static void ApplyElevationGraphics(Document doc, View view, ElevationItem item, ElevationRunReport report)
        {
            if (view == null)
            {
                return;
            }

            try
            {
                view.DisplayStyle = DisplayStyle.HLR;
                if (report != null) report.DisplayStyleApplied++;
            }
            catch
            {
                if (report != null) report.GraphicsFailures++;
            }

            try
            {
                view.DetailLevel = ViewDetailLevel.Fine;
                if (report != null) report.DetailLevelApplied++;
            }
            catch
            {
                if (report != null) report.GraphicsFailures++;
            }

            try
            {
                // The crop box is switched back on, undoing EnsureTempWideVisibility, but its
                // frame is hidden so it does not draw on the elevation.
                view.CropBoxActive = true;
                view.CropBoxVisible = false;
            }
            catch { }

            try
            {
                Parameter farClipActive = view.get_Parameter((BuiltInParameter)(-1005094));
                // item.FarClipActive becomes true only when the set succeeds. A missing or
                // read-only parameter leaves the flag unchanged, and a throw sets it false.
                if (farClipActive != null && !farClipActive.IsReadOnly)
                {
                    farClipActive.Set(1);
                    if (item != null) item.FarClipActive = true;
                }
            }
            catch
            {
                if (item != null) item.FarClipActive = false;
            }

            try { view.PartsVisibility = PartsVisibility.ShowPartsAndOriginal; } catch { }

            // Rooms and room tags are hidden only in AI views, judged by the item flag or by
            // IsPluginAiElevation. CategoriesHidden adds 1 for each category actually hidden.
            if (item != null && (item.IsAiView || IsPluginAiElevation(view)))
            {
                int hidden = 0;
                hidden += HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Rooms, report) ? 1 : 0;
                hidden += HideCategoryIfPossible(doc, view, BuiltInCategory.OST_RoomTags, report) ? 1 : 0;
                if (hidden > 0 && report != null)
                {
                    report.CategoriesHidden += hidden;
                }
            }
        }

        /// <summary>
        /// Unhides a fixed list of categories, some given by raw numeric id, so that a view's own
        /// category settings do not hide them. Each failure adds to GraphicsFailures and the loop
        /// continues.
        /// </summary>
        private static void EnsureRoofRelatedCategoriesVisible(Document doc, View view, ElevationRunReport report)
        {
            if (doc == null || view == null)
            {
                return;
            }

            BuiltInCategory[] categories = new BuiltInCategory[]
            {
                BuiltInCategory.OST_Roofs,
                (BuiltInCategory)(-2001390),
                (BuiltInCategory)(-2001391),
                (BuiltInCategory)(-2001393),
                (BuiltInCategory)(-2000897),
                BuiltInCategory.OST_CurtainWallPanels,
                BuiltInCategory.OST_CurtainWallMullions,
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_Doors,
                BuiltInCategory.OST_Windows,
                BuiltInCategory.OST_Casework,
                BuiltInCategory.OST_GenericModel
            };

            for (int i = 0; i < categories.Length; ++i)
            {
                UnhideCategoryIfPossible(doc, view, categories[i], report);
            }
        }

        private static bool HideCategoryIfPossible(Document doc, View view, BuiltInCategory bic, ElevationRunReport report)
        {
            try
            {
                Category category = Category.GetCategory(doc, bic);
                // A category missing from the document, or one the view cannot hide, returns false
                // without counting a failure. Only exceptions count.
                if (category == null || !view.CanCategoryBeHidden(category.Id))
                {
                    return false;
                }
                view.SetCategoryHidden(category.Id, true);
                return true;
            }
            catch
            {
                if (report != null) report.GraphicsFailures++;
                return false;
            }
        }

        /// <summary>
        /// Returns true for an existing category whether or not it was hidden; false means the
        /// category is missing or a call threw.
        /// </summary>
        private static bool UnhideCategoryIfPossible(Document doc, View view, BuiltInCategory bic, ElevationRunReport report)
        {
            try
            {
                Category category = Category.GetCategory(doc, bic);
                if (category == null)
                {
                    return false;
                }
                if (view.GetCategoryHidden(category.Id))
                {
                    view.SetCategoryHidden(category.Id, false);
                }
                return true;
            }
            catch
            {
                if (report != null) report.GraphicsFailures++;
                return false;
            }
        }

        // Collects the world-space bounding-box corners of the main building
        // elements; roof corners are also kept separately.
        private static bool TryBuildDocumentBuildingEnvelope(Document doc, out BuildingEnvelope envelope)
        {
            // The envelope is created before the null check, so callers always get a non-null
            // object even on failure.
            envelope = new BuildingEnvelope();
            if (doc == null)
            {
                return false;
            }

            BuiltInCategory[] categories = new BuiltInCategory[]
            {
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_Roofs,
                BuiltInCategory.OST_CurtainWallPanels,
                BuiltInCategory.OST_CurtainWallMullions,
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_Columns
            };

            for (int c = 0; c < categories.Length; ++c)
            {
                IList<Element> elements;
                try
                {
                    elements = new FilteredElementCollector(doc)
                        .OfCategory(categories[c])
                        .WhereElementIsNotElementType()
                        .ToElements();
                }
                catch
                {
                    continue;
                }

                for (int i = 0; i < elements.Count; ++i)
                {
                    Element element = elements[i];
                    if (element == null) continue;

                    BoundingBoxXYZ bb = null;
                    // Passing null to get_BoundingBox asks for the model-space box, not one
                    // clipped to a view.
                    try { bb = element.get_BoundingBox(null); } catch { }
                    if (bb == null || !IsUsableBoundingBox(bb)) continue;

                    // Each element adds all eight of its box corners to Points, and the Z range is
                    // widened to cover them.
                    envelope.ElementCount++;
                    List<XYZ> corners = new List<XYZ>();
                    AddBoundingBoxWorldCorners(bb, corners);
                    for (int k = 0; k < corners.Count; ++k)
                    {
                        envelope.Points.Add(corners[k]);
                        if (corners[k].Z < envelope.MinZ) envelope.MinZ = corners[k].Z;
                        if (corners[k].Z > envelope.MaxZ) envelope.MaxZ = corners[k].Z;
                    }

                    // Elements from the roof category, and any RoofBase, also add their corners to
                    // RoofPoints.
                    if (categories[c] == BuiltInCategory.OST_Roofs || element is RoofBase)
                    {
                        for (int k = 0; k < corners.Count; ++k)
                        {
                            envelope.RoofPoints.Add(corners[k]);
                        }
                    }
                }
            }

            try
            {
                // A second pass by class adds every RoofBase again to Points and RoofPoints. Roofs
                // already found by category therefore appear twice, and this pass does not raise
                // ElementCount.
                IList<Element> roofs = new FilteredElementCollector(doc)
                    .OfClass(typeof(RoofBase))
                    .WhereElementIsNotElementType()
                    .ToElements();
                for (int i = 0; i < roofs.Count; ++i)
                {
                    RoofBase roof = roofs[i] as RoofBase;
                    if (roof == null) continue;

                    BoundingBoxXYZ bb = null;
                    try { bb = roof.get_BoundingBox(null); } catch { }
                    if (bb == null || !IsUsableBoundingBox(bb)) continue;

                    List<XYZ> corners = new List<XYZ>();
                    AddBoundingBoxWorldCorners(bb, corners);
                    for (int k = 0; k < corners.Count; ++k)
                    {
                        envelope.Points.Add(corners[k]);
                        envelope.RoofPoints.Add(corners[k]);
                        if (corners[k].Z < envelope.MinZ) envelope.MinZ = corners[k].Z;
                        if (corners[k].Z > envelope.MaxZ) envelope.MaxZ = corners[k].Z;
                    }
                }
            }
            catch { }

            // Success needs at least four points, a positive height range and at least one element
            // from the category pass. Any single element that passes already gives eight corners.
            return envelope.Points.Count >= 4 && envelope.MaxZ > envelope.MinZ && envelope.ElementCount > 0;
        }

        private static bool IsUsableBoundingBox(BoundingBoxXYZ bb)
        {
            if (bb == null || bb.Min == null || bb.Max == null)
            {
                return false;
            }

            XYZ size = bb.Max - bb.Min;
            // A box is usable if it has extent on any axis beyond 1e-6 feet, so a flat box with
            // zero height still passes.
            return size.X > 1e-6 || size.Y > 1e-6 || size.Z > 1e-6;
        }

        private static void AddBoundingBoxWorldCorners(BoundingBoxXYZ bb, List<XYZ> corners)
        {
            if (bb == null || corners == null || bb.Min == null || bb.Max == null)
            {
                return;
            }

            // Boxes may carry a local frame, so each corner is mapped through it to world space,
            // and a null Transform is treated as identity.
            Transform transform = bb.Transform ?? Transform.Identity;
            XYZ min = bb.Min;
            XYZ max = bb.Max;
            // Every combination of min and max on X, Y and Z is listed, giving the eight box
            // corners: the first four at min Z, the last four at max Z.
            XYZ[] localCorners = new XYZ[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z),
                new XYZ(max.X, max.Y, max.Z)
            };

            for (int i = 0; i < localCorners.Length; ++i)
            {
                corners.Add(transform.OfPoint(localCorners[i]));
            }
        }
    }
}
