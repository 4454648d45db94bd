/*
 * Places and configures annotations in an elevation or section view: a site-ground top detail
 * line, window tags and door tags. The top line is a detail line drawn across the crop region at a
 * given local height. It gets a comment marker so later runs can find or delete it, and it gets
 * the Wide Lines style or a heavy-weight override. Window tagging collects the view's windows and
 * keeps only those that overlap the crop, sit in walls parallel to the view and are not hidden
 * behind a nearer wall. It then reuses, replaces or creates one tag per window and nudges each new
 * label away from labels already placed. Door tagging is handed off entirely to a shared helper,
 * whose counts are copied into the same result object that every step here writes its diagnostics
 * to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElevationResult = RevitAIPlugin.Commands.ElevationAICommand.CleanupDiagnostics;

namespace RevitAIPlugin.Commands
{
    public partial class ElevationAICommand : IExternalCommand
    {
        /// <summary>
        /// Draws one detail line across the crop at crop-local height topLocalY, from leftLocalX to
        /// rightLocalX, and records its id, extent and style in result. The line is styled with
        /// Wide Lines where possible and brought to the front of the view's detail elements. Any
        /// exception during creation marks the result as not created and puts "(create failed)" in
        /// both style fields.
        /// </summary>
        private static void EnsureWideSiteTopLine(Document doc, View view, BoundingBoxXYZ crop, double leftLocalX, double rightLocalX, double topLocalY, ElevationResult result)
        {
            if (doc == null || view == null || crop == null || crop.Transform == null)
            {
                return;
            }

            try
            {
                XYZ origin = view.Origin;
                XYZ right = view.RightDirection.Normalize();
                XYZ up = view.UpDirection.Normalize();
                // Uses the crop's mid depth so the local point falls between the near and far clip
                // planes before the crop transform maps it to model space.
                double localZ = (crop.Min.Z + crop.Max.Z) * 0.5;
                XYZ p0 = crop.Transform.OfPoint(new XYZ(leftLocalX, topLocalY, localZ));
                XYZ p1 = crop.Transform.OfPoint(new XYZ(rightLocalX, topLocalY, localZ));
                // Projects each end point onto the view plane through view.Origin by keeping only
                // its right and up components. This drops any offset along the view direction, so
                // the detail curve lies in the view's sketch plane.
                XYZ c0 = origin + right * ((p0 - origin).DotProduct(right)) + up * ((p0 - origin).DotProduct(up));
                XYZ c1 = origin + right * ((p1 - origin).DotProduct(right)) + up * ((p1 - origin).DotProduct(up));
                // When the left and right bounds map to the same point, no line is created,
                // because a zero-length Line cannot be built.
                if (c0.DistanceTo(c1) < 1e-6)
                {
                    return;
                }

                DetailCurve line = doc.Create.NewDetailCurve(view, Line.CreateBound(c0, c1));
                if (line == null)
                {
                    return;
                }

                // The comment marker is how FindAiElevationGroundTopLine and
                // DeleteAllAiElevationGroundTopLines recognise this line on later runs.
                RevitAIPlugin.Shared.SiteGroundHelper.TrySetElementComment(line, "GALROLIA_SITE_GROUND_TOP_V1");
                string lineStyleResolved;
                bool usedLinesSubcategory = TryAssignWideLinesStyle(doc, line, out lineStyleResolved);
                result.detailLineStyleUsed = lineStyleResolved;
                result.debugResolvedLineStyle = lineStyleResolved;
                // If the Wide Lines subcategory was not applied, or the applied style name lacks
                // "Wide", a per-view override is used instead: projection weight 5 in black.
                // Failure of the override is ignored, and the line keeps whatever style it got.
                if (!usedLinesSubcategory || lineStyleResolved.IndexOf("Wide", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    try
                    {
                        OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                        ogs.SetProjectionLineWeight(5);
                        ogs.SetProjectionLineColor(new Color(0, 0, 0));
                        view.SetElementOverrides(line.Id, ogs);
                        result.detailLineStyleUsed = lineStyleResolved + " + Wide weight override";
                        result.debugResolvedLineStyle = result.detailLineStyleUsed;
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // Bringing the line to the front keeps it drawn above other detail elements,
                    // such as a filled ground region, in the same view. Failure is ignored.
                    DetailElementOrderUtils.BringToFront(doc, view, line.Id);
                }
                catch
                {
                }

                result.siteGroundTopLineCreated = true;
                result.groundTopLineId = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(line.Id);
                result.groundTopLineLocalY = topLocalY;
                // Measures both ends along the view's right direction from the origin. Min and Max
                // then give left and right regardless of which end the transform put first.
                double dotL = (c0 - origin).DotProduct(right);
                double dotR = (c1 - origin).DotProduct(right);
                result.groundTopLineLeftRightLine = Math.Min(dotL, dotR);
                result.groundTopLineRightRightLine = Math.Max(dotL, dotR);
                // Maps the crop's own X bounds at the same height into the same right-direction
                // coordinate, so the drawn line can be compared with the full crop width.
                XYZ cCrop0 = crop.Transform.OfPoint(new XYZ(crop.Min.X, topLocalY, localZ));
                XYZ cCrop1 = crop.Transform.OfPoint(new XYZ(crop.Max.X, topLocalY, localZ));
                double cropLeft = (cCrop0 - origin).DotProduct(right);
                double cropRight = (cCrop1 - origin).DotProduct(right);
                double minL = Math.Min(dotL, dotR);
                double maxL = Math.Max(dotL, dotR);
                double minC = Math.Min(cropLeft, cropRight);
                double maxC = Math.Max(cropLeft, cropRight);
                // The line counts as matching the crop when each end differs from the crop edge by
                // at most 5.0 after scaling by MmPerFoot. For example, a left-end gap of 0.01 ft
                // scales to about 3.05 if MmPerFoot is 304.8, which passes.
                result.groundTopLineMatchesExpectedCrop =
                    Math.Abs(minL - minC) * MmPerFoot <= 5.0 &&
                    Math.Abs(maxL - maxC) * MmPerFoot <= 5.0;
            }
            catch
            {
                result.siteGroundTopLineCreated = false;
                result.detailLineStyleUsed = "(create failed)";
                result.debugResolvedLineStyle = "(create failed)";
            }
        }

        /// <summary>Elevation / section site-ground detail line: Revit <c>Lines</c> category subcategory <c>Wide Lines</c>.</summary>
        private static bool TryAssignWideLinesStyle(Document doc, DetailCurve dc, out string styleResolved)
        {
            // Sets styleResolved first so every return path leaves it defined.
            styleResolved = "(none)";
            if (doc == null || dc == null)
            {
                return false;
            }

            // Looks for a Lines subcategory named "Wide Lines", then "Wide Line", before falling
            // back to the wider search in TryAssignDetailCurveLineStyle.
            GraphicsStyle subStyle = FindLinesSubcategoryStyle(doc, "Wide Lines", "Wide Line");
            if (subStyle != null)
            {
                try
                {
                    CurveElement ce = dc as CurveElement;
                    if (ce != null)
                    {
                        ce.LineStyle = subStyle;
                        // Reads the style back after assigning it and reports the name actually
                        // applied, falling back to the requested name. Success requires the
                        // resolved name to contain "Wide".
                        GraphicsStyle gs = ce.LineStyle as GraphicsStyle;
                        styleResolved = gs != null && gs.Name != null ? gs.Name : (subStyle.Name ?? "Wide Lines");
                        if (styleResolved.IndexOf("Wide", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }

            string fallbackResolved;
            // The fallback searches every projection GraphicsStyle, not only Lines subcategories.
            // It still returns false when the style it applied has no "Wide" in its name.
            if (TryAssignDetailCurveLineStyle(doc, dc, out fallbackResolved, "Wide Lines", "Wide Line"))
            {
                styleResolved = fallbackResolved;
                return styleResolved.IndexOf("Wide", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // fallbackResolved is always assigned by the out call, so the "(none)" fallback
            // applies only if the callee left it null.
            styleResolved = fallbackResolved ?? "(none)";
            return false;
        }

        /// <summary>Direct subcategory graphics style on Lines.</summary>
        private static GraphicsStyle FindLinesSubcategoryStyle(Document doc, params string[] preferredNames)
        {
            // Returns the first projection style of a Lines subcategory matching the names, in the
            // order they are given; it returns null when nothing matches or anything throws.
            if (doc == null || preferredNames == null)
            {
                return null;
            }

            try
            {
                Category linesCat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                if (linesCat == null || linesCat.SubCategories == null)
                {
                    return null;
                }

                // First pass: exact, case-insensitive name match, trying each preferred name in
                // turn. With "Wide Lines", "Wide Line", a subcategory named "wide lines" wins
                // before any partial match is tried.
                for (int i = 0; i < preferredNames.Length; i++)
                {
                    string pref = preferredNames[i];
                    if (string.IsNullOrWhiteSpace(pref))
                    {
                        continue;
                    }

                    foreach (Category sc in linesCat.SubCategories)
                    {
                        if (sc == null || sc.Name == null)
                        {
                            continue;
                        }

                        if (!string.Equals(sc.Name, pref, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        GraphicsStyle gs = sc.GetGraphicsStyle(GraphicsStyleType.Projection);
                        if (gs != null)
                        {
                            return gs;
                        }
                    }
                }

                // Second pass: substring match, skipping names containing "Invisible" or "Medium".
                // For example, "Wide Line" would match "Wide Lines" here, while a "Medium Wide
                // Line" subcategory is skipped.
                for (int i = 0; i < preferredNames.Length; i++)
                {
                    string pref = preferredNames[i];
                    if (string.IsNullOrWhiteSpace(pref))
                    {
                        continue;
                    }

                    foreach (Category sc in linesCat.SubCategories)
                    {
                        if (sc == null || sc.Name == null)
                        {
                            continue;
                        }

                        if (sc.Name.IndexOf(pref, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        if (sc.Name.IndexOf("Invisible", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }

                        if (sc.Name.IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }

                        GraphicsStyle gs = sc.GetGraphicsStyle(GraphicsStyleType.Projection);
                        if (gs != null)
                        {
                            return gs;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Assigns the best style found by ResolveProjectionLineStyle to the curve and reports the
        /// applied name. It returns false when no style is found, the assignment throws ("(assign
        /// failed)"), or the applied style is an invisible one.
        /// </summary>
        private static bool TryAssignDetailCurveLineStyle(Document doc, DetailCurve dc, out string styleResolved, params string[] preferredNames)
        {
            styleResolved = "(none)";
            if (doc == null || dc == null || preferredNames == null || preferredNames.Length == 0)
            {
                return false;
            }

            GraphicsStyle gs = ResolveProjectionLineStyle(doc, preferredNames);
            if (gs == null)
            {
                return false;
            }

            try
            {
                CurveElement ce = dc as CurveElement;
                if (ce == null)
                {
                    return false;
                }

                ce.LineStyle = gs;
                GraphicsStyle applied = ce.LineStyle as GraphicsStyle;
                styleResolved = applied != null && applied.Name != null ? applied.Name : (gs.Name ?? preferredNames[0]);
                // An invisible style would hide the curve, so that result is treated as a failure
                // even though the assignment succeeded.
                if (styleResolved.IndexOf("Invisible", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                styleResolved = "(assign failed)";
                return false;
            }
        }

        /// <summary>
        /// Resolves a projection GraphicsStyle by name in three stages, each trying the names in
        /// their given order. The stages are: exact match among all projection styles in the
        /// document, substring match excluding "Invisible", and then Lines subcategories by exact
        /// or substring match excluding "Invisible". It returns null if no stage finds one.
        /// </summary>
        private static GraphicsStyle ResolveProjectionLineStyle(Document doc, params string[] preferredNames)
        {
            if (doc == null || preferredNames == null)
            {
                return null;
            }

            List<GraphicsStyle> styles = new List<GraphicsStyle>();
            try
            {
                // If collecting styles throws, the list stays empty, and only the subcategory
                // stage can still find a style.
                styles = new FilteredElementCollector(doc)
                    .OfClass(typeof(GraphicsStyle))
                    .Cast<GraphicsStyle>()
                    .Where(gs => gs != null && gs.GraphicsStyleCategory != null && gs.GraphicsStyleType == GraphicsStyleType.Projection)
                    .ToList();
            }
            catch
            {
            }

            // Stage one returns the first collected style whose name equals a preferred name,
            // ignoring case.
            for (int i = 0; i < preferredNames.Length; i++)
            {
                string wanted = preferredNames[i];
                if (string.IsNullOrWhiteSpace(wanted))
                {
                    continue;
                }

                for (int j = 0; j < styles.Count; j++)
                {
                    if (string.Equals(styles[j].Name, wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        return styles[j];
                    }
                }
            }

            // Stage two accepts a partial name, so "Wide Line" can match "Wide Lines" or similar
            // custom names, but never one containing "Invisible".
            for (int i = 0; i < preferredNames.Length; i++)
            {
                string wanted = preferredNames[i];
                if (string.IsNullOrWhiteSpace(wanted))
                {
                    continue;
                }

                for (int j = 0; j < styles.Count; j++)
                {
                    string n = styles[j].Name;
                    if (n.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0 &&
                        n.IndexOf("Invisible", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return styles[j];
                    }
                }
            }

            try
            {
                Category linesCat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                if (linesCat != null && linesCat.SubCategories != null)
                {
                    // Stage three reads styles straight from the Lines category's subcategories,
                    // for cases where the collector stages found nothing.
                    for (int p = 0; p < preferredNames.Length; p++)
                    {
                        string wanted = preferredNames[p];
                        foreach (Category sc in linesCat.SubCategories)
                        {
                            if (sc == null || sc.Name == null)
                            {
                                continue;
                            }

                            if (string.Equals(sc.Name, wanted, StringComparison.OrdinalIgnoreCase) ||
                                sc.Name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                if (sc.Name.IndexOf("Invisible", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    continue;
                                }

                                GraphicsStyle gs = sc.GetGraphicsStyle(GraphicsStyleType.Projection);
                                if (gs != null)
                                {
                                    return gs;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Finds a line style id usable as a filled region boundary whose name marks it as
        /// invisible, or InvalidElementId when the document offers none.
        /// </summary>
        private static ElementId FindInvisibleLineStyleIdForFilledRegion(Document doc)
        {
            if (doc == null)
            {
                return ElementId.InvalidElementId;
            }

            ICollection<ElementId> valid = null;
            try
            {
                // Only ids Revit reports as valid for filled regions are considered, so the
                // returned id can be used for a region's boundary lines.
                valid = FilledRegion.GetValidLineStyleIdsForFilledRegion(doc);
            }
            catch
            {
            }

            if (valid == null || valid.Count == 0)
            {
                return ElementId.InvalidElementId;
            }

            string[] namesExact =
            {
                "<Invisible lines>", "Invisible lines", "Invisible Lines", "<Invisible Lines>"
            };

            // Checks each valid style in collector order: first against the exact names, then for
            // any name containing "invisible". The first style passing either test is returned.
            foreach (ElementId lid in valid)
            {
                if (lid == null || lid == ElementId.InvalidElementId)
                {
                    continue;
                }

                GraphicsStyle gs = doc.GetElement(lid) as GraphicsStyle;
                if (gs == null || gs.Name == null)
                {
                    continue;
                }

                for (int i = 0; i < namesExact.Length; i++)
                {
                    if (string.Equals(gs.Name, namesExact[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return lid;
                    }
                }

                if (gs.Name.IndexOf("invisible", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return lid;
                }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Deletes every detail curve owned by this view whose comment marks it as a site-ground
        /// top line, and returns how many deletions succeeded.
        /// </summary>
        private static int DeleteAllAiElevationGroundTopLines(Document doc, View view)
        {
            int deleted = 0;
            if (doc == null || view == null)
            {
                return 0;
            }

            try
            {
                List<ElementId> toDel = new List<ElementId>();
                // A collector scoped to a view can also return model curves visible in it; the
                // OwnerViewId check below keeps only curves drawn in this view.
                IList<Element> allCurve = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(CurveElement))
                    .WhereElementIsNotElementType()
                    .ToElements();
                for (int i = 0; i < allCurve.Count; i++)
                {
                    DetailCurve dc = allCurve[i] as DetailCurve;
                    if (dc == null)
                    {
                        continue;
                    }

                    if (dc.OwnerViewId != view.Id)
                    {
                        continue;
                    }

                    string c = RevitAIPlugin.Shared.SiteGroundHelper.GetElementComment(dc);
                    if (RevitAIPlugin.Shared.SiteGroundHelper.IsTopLineCommentValue(c))
                    {
                        toDel.Add(dc.Id);
                    }
                }

                // Ids are gathered first and deleted afterwards, one at a time. A failed delete is
                // skipped and not counted, and the remaining ids are still tried.
                for (int i = 0; i < toDel.Count; i++)
                {
                    try
                    {
                        doc.Delete(toDel[i]);
                        deleted++;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return deleted;
        }

        /// <summary>
        /// Returns the first filled region owned by this view whose comment marks it as the ground
        /// region, or null. If several carry the marker, collector order decides which one is
        /// returned.
        /// </summary>
        private static FilledRegion FindAiElevationGroundRegion(Document doc, View view)
        {
            if (doc == null || view == null)
            {
                return null;
            }

            try
            {
                IList<Element> all = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(FilledRegion))
                    .WhereElementIsNotElementType()
                    .ToElements();
                for (int i = 0; i < all.Count; i++)
                {
                    FilledRegion fr = all[i] as FilledRegion;
                    if (fr == null)
                    {
                        continue;
                    }

                    if (fr.OwnerViewId != view.Id)
                    {
                        continue;
                    }

                    string c = RevitAIPlugin.Shared.SiteGroundHelper.GetElementComment(fr);
                    if (RevitAIPlugin.Shared.SiteGroundHelper.IsInstanceCommentValue(c))
                    {
                        return fr;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the first site-ground top line owned by this view, using the same comment test
        /// as the delete routine, or null if none is found or the search throws.
        /// </summary>
        private static DetailCurve FindAiElevationGroundTopLine(Document doc, View view)
        {
            if (doc == null || view == null)
            {
                return null;
            }

            try
            {
                IList<Element> all = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(CurveElement))
                    .WhereElementIsNotElementType()
                    .ToElements();
                for (int i = 0; i < all.Count; i++)
                {
                    DetailCurve dc = all[i] as DetailCurve;
                    if (dc == null)
                    {
                        continue;
                    }

                    if (dc.OwnerViewId != view.Id)
                    {
                        continue;
                    }

                    string c = RevitAIPlugin.Shared.SiteGroundHelper.GetElementComment(dc);
                    if (RevitAIPlugin.Shared.SiteGroundHelper.IsTopLineCommentValue(c))
                    {
                        return dc;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Tags windows only; doors go through ApplyElevationDoorTagging. It resolves the window
        /// tag type, possibly loading it from the plugin library, and records the type used or a
        /// warning. It then runs TagExteriorOpenings with a fresh list of placed points and the
        /// view's existing opening tags.
        /// </summary>
        private static void TagOpeningsInElevation(Document doc, View view, BoundingBoxXYZ crop, ElevationResult result)
        {
            if (doc == null || view == null || result == null)
            {
                return;
            }

            result.elevationOpeningTagsTargeted = false;
            result.windowTaggingEnabled = true;

            string packLog;
            string fail;
            FamilySymbol windowTagType = RevitAIPlugin.Shared.PluginLibraryManager.ResolveOrLoadFamilySymbol(
                doc,
                "GalroLia_WindowTag_TypeMark",
                "Tags",
                "GalroLia_WindowTag_TypeMark.rfa",
                out packLog,
                out fail);
            if (windowTagType != null)
            {
                result.openingTagTypeUsed = "GalroLia_WindowTag_TypeMark / " + windowTagType.Name;
                try
                {
                    // An inactive FamilySymbol is activated before any tag is created from it; a
                    // failure to activate is ignored.
                    if (!windowTagType.IsActive)
                    {
                        windowTagType.Activate();
                    }
                }
                catch
                {
                }
            }
            else
            {
                // When the tag type cannot be resolved, the flag is cleared, a warning is added,
                // and no window tags are attempted.
                result.windowTaggingEnabled = false;
                result.warnings += "GalroLia_WindowTag_TypeMark unavailable; windows skipped. ";
            }

            List<XYZ> placedPoints = new List<XYZ>();
            // Maps each host element id value to its tag already in the view. This lets
            // TagExteriorOpenings reuse or replace tags instead of stacking duplicates.
            Dictionary<long, IndependentTag> existingByHost = CollectOpeningTagsByHost(doc, view);

            if (windowTagType != null)
            {
                TagExteriorOpenings(doc, view, crop, BuiltInCategory.OST_Windows, windowTagType, existingByHost, placedPoints, result, false);
            }
        }

        /// <summary>Elevation / section door marks, delegated to <c>GalroLiaElevationDoorTagging</c>.</summary>
        private static void ApplyElevationDoorTagging(Document doc, View view, ElevationResult result)
        {
            // Runs the shared door-tagging routine on this view and copies its counts into result.
            // Any exception becomes a "DoorTaggingFailed" warning instead of stopping the command.
            if (doc == null || view == null || result == null)
            {
                return;
            }

            try
            {
                RevitAIPlugin.Shared.GalroLiaElevationDoorTagging.ViewResult r =
                    RevitAIPlugin.Shared.GalroLiaElevationDoorTagging.TagDoorsInElevation(doc, view, null);

                result.accessibleDoorsCollected = r.DoorsCollected;
                result.accessibleDoorsEligible = r.DoorsEligible;
                result.elevationDoorRejectWrongOrientationCount = r.DoorsRejectedWrongOrientation;
                result.elevationDoorRejectOccludedCount = r.DoorsRejectedOccludedByCloserWall;
                result.elevationDoorRejectNoHostCount = r.DoorsRejectedUnsupportedHost;
                result.elevationDoorTagsCreatedCount = r.TagsCreated;
                // Reused tags are added to the shared reuse counter rather than assigned, so
                // window reuses counted earlier are kept. The other door counters are overwritten.
                result.openingTagTagReusedCount += r.TagsReused;

                result.accessibleDoorTagsBlocked = 0;
                // An empty DoorTagFamilyUsed means the door tag type was unavailable, which is
                // reported as a warning.
                if (!string.IsNullOrEmpty(r.DoorTagFamilyUsed))
                {
                    result.doorTagFamilyUsed = r.DoorTagFamilyUsed;
                }
                else
                {
                    result.windowTaggingEnabled = false;
                    result.warnings += "GalroLia_DoorTag_TypeMark unavailable; doors skipped. ";
                }

                // Appends a one-line summary with timing and counts to the warnings text.
                result.warnings += "DoorTaggingMs=" + r.DoorTaggingMs + ";Eligible=" +
                    r.DoorsEligible + ";Occluded=" + r.DoorsRejectedOccludedByCloserWall +
                    ";UnsupportedHost=" + r.DoorsRejectedUnsupportedHost +
                    ";Created=" + r.TagsCreated + ";Reused=" + r.TagsReused + ". ";
            }
            catch (Exception ex)
            {
                result.warnings += "DoorTaggingFailed:" + ex.Message + ". ";
            }
        }

        /// <summary>
        /// Tags each eligible opening of openingCat in the view, where eligible means inside the
        /// crop, hosted in a facade-parallel wall, not occluded, and having a type mark. A matching
        /// existing tag is kept, an older plugin tag is replaced, and any other tag is left alone.
        /// New labels are placed above the opening head and stepped away from points in
        /// placedPoints, which is shared with the caller and grows as tags are created.
        /// </summary>
        private static void TagExteriorOpenings(
            Document doc,
            View view,
            BoundingBoxXYZ crop,
            BuiltInCategory openingCat,
            FamilySymbol exactAiTagType,
            Dictionary<long, IndependentTag> existingByHost,
            List<XYZ> placedPoints,
            ElevationResult result,
            bool isDoor)
        {
            IList<Element> openings;
            try
            {
                // If the collector throws, the method returns before touching any counters.
                openings = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(openingCat)
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            catch
            {
                return;
            }

            if (isDoor)
            {
                result.accessibleDoorsCollected = openings.Count;
            }
            else
            {
                result.windowsCollected = openings.Count;
            }

            // Client rule: only tag openings whose host wall is (nearly) parallel to the
            // elevation's horizontal direction AND which physically lie within the elevation's
            // crop region.
            List<Wall> facadeWalls = CollectFacadeFacingWalls(doc, view);
            double windowLabelUp = 1.1482939632545932; // 350 mm in feet
            double tagMinSep = 0.8202099737532809; // 250 mm in feet
            XYZ up = view.UpDirection.Normalize();
            XYZ right = view.RightDirection.Normalize();

            // Openings that are not FamilyInstances are skipped without being counted as rejected.
            for (int i = 0; i < openings.Count; i++)
            {
                FamilyInstance fi = openings[i] as FamilyInstance;
                if (fi == null)
                {
                    continue;
                }

                string reject;
                // Each rejected opening increments exactly one reject counter, chosen from the
                // reason string.
                if (!IsExteriorFacadeOpening(view, crop, fi, facadeWalls, out reject))
                {
                    IncrementOpeningReject(result, isDoor, reject);
                    continue;
                }

                if (isDoor)
                {
                    result.accessibleDoorsEligible++;
                }
                else
                {
                    result.windowsTaggable++;
                }

                string tm = GetTypeMark(fi);
                // An opening with a blank type mark counts as taggable but also as blocked, and no
                // tag is created.
                if (string.IsNullOrWhiteSpace(tm))
                {
                    if (isDoor)
                    {
                        result.accessibleDoorTagsBlocked++;
                    }
                    else
                    {
                        result.windowTagsBlocked++;
                    }

                    continue;
                }

                long hostKey = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(fi.Id);
                IndependentTag existing;
                if (existingByHost.TryGetValue(hostKey, out existing) && existing != null)
                {
                    // A tag of the exact expected type already on this host is kept as is and
                    // counted as reused.
                    if (IsExactAiOpeningTag(existing, exactAiTagType))
                    {
                        result.openingTagTagReusedCount++;
                        continue;
                    }

                    // A plugin-owned tag of another type is deleted and removed from the map, and
                    // a new tag is created below. If the delete throws, creation still goes ahead.
                    if (IsPluginOwnedOpeningTag(existing))
                    {
                        try
                        {
                            doc.Delete(existing.Id);
                        }
                        catch
                        {
                        }

                        if (isDoor)
                        {
                            result.doorTagDuplicateReplacedCount++;
                        }
                        else
                        {
                            result.windowTagDuplicateReplacedCount++;
                        }
                        existingByHost.Remove(hostKey);
                    }
                    else
                    {
                        // Foreign (Revit-native / user) tag on the host: leave it alone and
                        // do NOT stack a plugin tag on top.
                        result.openingTagTagReusedCount++;
                        continue;
                    }
                }

                // With no seed point the opening is skipped silently; no counter is incremented.
                XYZ seed = GetOpeningTagSeedPoint(view, fi);
                if (seed == null)
                {
                    continue;
                }

                // Clearance ladder: place the label just above the opening head, then nudge
                // up or sideways until it clears the tags already placed in this view.
                XYZ topCentre = GetOpeningTopCentre(view, fi) ?? seed;
                // Starts the label windowLabelUp above the opening's top centre, or above the seed
                // when no top centre is found, and clamps it near the crop.
                XYZ placement = topCentre + up * windowLabelUp;
                placement = ClampPointNearCrop(view, crop, placement);

                int nudgeAttempts = 0;
                // Up to 8 nudges while the point is too close to a placed label; the distance
                // threshold is tagMinSep scaled by FacadeParallelDotMin. Even attempts move up by
                // tagMinSep. Odd attempts alternate right (attempts 1 and 5) and left (3 and 7).
                // After attempts 0 to 3 the label is 500 mm higher with no net sideways move.
                while (IsTooCloseToExisting(placement, placedPoints, tagMinSep * FacadeParallelDotMin) && nudgeAttempts < 8)
                {
                    if ((nudgeAttempts % 2) == 0)
                    {
                        placement += up * tagMinSep;
                    }
                    else
                    {
                        double sign = (nudgeAttempts % 4) < 2 ? 1.0 : -1.0;
                        placement += right * (tagMinSep * sign);
                    }
                    placement = ClampPointNearCrop(view, crop, placement);
                    nudgeAttempts++;
                }
                // One clearance counter is added per opening that needed any nudge, however many
                // steps it took.
                if (nudgeAttempts > 0)
                {
                    result.openingTagClearanceNudgesApplied++;
                }

                try
                {
                    IndependentTag createdTag = IndependentTag.Create(
                        doc,
                        exactAiTagType.Id,
                        view.Id,
                        new Reference(fi),
                        false,
                        TagOrientation.Horizontal,
                        placement);
                    // The new tag is marked with the opening-tag comment, registered in
                    // existingByHost for its host, and its point is added to placedPoints so later
                    // labels keep clear of it.
                    if (createdTag != null)
                    {
                        RevitAIPlugin.Shared.SiteGroundHelper.TrySetElementComment(createdTag, AiElevationOpeningTagComment);
                        existingByHost[RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(fi.Id)] = createdTag;
                        placedPoints.Add(placement);
                        if (isDoor)
                        {
                            result.elevationDoorTagsCreatedCount++;
                        }
                        else
                        {
                            // Windows count into openingTagTaggedCount, while doors count into
                            // elevationDoorTagsCreatedCount.
                            result.openingTagTaggedCount++;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Maps a reject reason from IsExteriorFacadeOpening to the matching door or window
        /// counter. Any other string, including the empty one set on success, changes nothing.
        /// </summary>
        private static void IncrementOpeningReject(ElevationResult result, bool isDoor, string reject)
        {
            if (result == null || reject == null)
            {
                return;
            }

            if (reject == "RejectedWrongOrientation")
            {
                if (isDoor) { result.elevationDoorRejectWrongOrientationCount++; }
                else { result.windowRejectWrongOrientationCount++; }
                return;
            }

            if (reject == "RejectedOccludedInterior")
            {
                if (isDoor) { result.elevationDoorRejectOccludedCount++; }
                else { result.windowRejectOccludedCount++; }
                return;
            }

            if (reject == "RejectedOutsideCrop")
            {
                if (isDoor) { result.elevationDoorRejectOutsideCropCount++; }
                else { result.windowRejectOutsideCropCount++; }
                return;
            }

            if (reject == "RejectedNoHost")
            {
                if (isDoor) { result.elevationDoorRejectNoHostCount++; }
                else { result.windowRejectNoHostCount++; }
            }
        }

        /// <summary>Client elevation rule: only exterior openings parallel to the camera-facing direction.</summary>
        internal static bool IsExteriorFacadeOpening(View view, BoundingBoxXYZ crop, FamilyInstance fi, List<Wall> facadeWalls, out string reject)
        {
            // The checks run in a fixed order and the first failure sets reject: missing input or
            // host, no bounding box or outside the crop, a host direction not parallel to the
            // view, and occlusion by a nearer facade wall.
            reject = "";
            if (view == null || fi == null)
            {
                reject = "RejectedNoHost";
                return false;
            }

            BoundingBoxXYZ bb = null;
            try
            {
                bb = fi.get_BoundingBox(view);
            }
            catch
            {
            }

            // An opening with no bounding box in this view is treated as outside the crop.
            if (bb == null || bb.Min == null || bb.Max == null)
            {
                reject = "RejectedOutsideCrop";
                return false;
            }

            // A null crop skips the crop test, so only orientation and occlusion then decide.
            if (crop != null && !BoundingBoxOverlapsCrop(view, crop, bb))
            {
                reject = "RejectedOutsideCrop";
                return false;
            }

            // Only wall-hosted openings qualify; any other host type, or no host, is rejected as
            // RejectedNoHost.
            Wall host = fi.Host as Wall;
            if (host == null)
            {
                reject = "RejectedNoHost";
                return false;
            }

            XYZ wallDir = GetWallHorizontalDirection(host);
            if (wallDir == null)
            {
                reject = "RejectedNoHost";
                return false;
            }

            XYZ rightDir = view.RightDirection.Normalize();
            // The absolute value accepts walls drawn in either direction. The wall direction and
            // the right direction are both unit vectors, so the dot product is the cosine of the
            // angle between them; a wall at 90 degrees to the view gives 0 and is rejected.
            if (Math.Abs(wallDir.DotProduct(rightDir)) < FacadeParallelDotMin)
            {
                reject = "RejectedWrongOrientation";
                return false;
            }

            // Reject interior/occluded: another wall closer to the camera along view direction.
            if (IsOccludedByNearerFacadeWall(view, fi, host, bb, facadeWalls))
            {
                reject = "RejectedOccludedInterior";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tests overlap in the crop's local X and Y only, ignoring depth. The box corners listed
        /// below are mapped into crop-local space and their X/Y extent is compared with crop Min
        /// and Max.
        /// </summary>
        private static bool BoundingBoxOverlapsCrop(View view, BoundingBoxXYZ crop, BoundingBoxXYZ bb)
        {
            if (crop == null || crop.Transform == null || bb == null)
            {
                return false;
            }

            Transform inv = crop.Transform.Inverse;
            // A bounding box without a transform is taken as already being in model coordinates.
            Transform bbT = bb.Transform ?? Transform.Identity;
            XYZ[] corners = new XYZ[]
            {
                bbT.OfPoint(bb.Min),
                bbT.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z)),
                bbT.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z)),
                bbT.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z)),
                bbT.OfPoint(bb.Max)
            };

            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            for (int i = 0; i < corners.Length; i++)
            {
                XYZ p = inv.OfPoint(corners[i]);
                if (p.X < minX) { minX = p.X; }
                if (p.X > maxX) { maxX = p.X; }
                if (p.Y < minY) { minY = p.Y; }
                if (p.Y > maxY) { maxY = p.Y; }
            }

            // The strict comparisons count touching as overlap: with crop X from -10 to 10 and a
            // box X from 10 to 12, maxX 12 is not below -10 and minX 10 is not above 10, so the
            // box passes.
            if (maxX < crop.Min.X || minX > crop.Max.X)
            {
                return false;
            }

            if (maxY < crop.Min.Y || minY > crop.Max.Y)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the unit plan direction from the wall curve's start to its end point with Z
        /// dropped, or null if the wall has no location curve or the ends coincide in plan.
        /// </summary>
        private static XYZ GetWallHorizontalDirection(Wall wall)
        {
            LocationCurve locationCurve = wall != null ? wall.Location as LocationCurve : null;
            if (locationCurve == null || locationCurve.Curve == null)
            {
                return null;
            }

            // For an arc wall this is the chord direction between its ends, not the tangent at any
            // opening.
            XYZ dir = locationCurve.Curve.GetEndPoint(1) - locationCurve.Curve.GetEndPoint(0);
            dir = new XYZ(dir.X, dir.Y, 0.0);
            if (dir.GetLength() < 1e-9)
            {
                return null;
            }

            return dir.Normalize();
        }
    }
}
