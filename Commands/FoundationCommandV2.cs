/*
 * Draws a 2D strip-foundation detail under walls picked in an open section view, using filled
 * regions, detail lines and a text label. Execute checks the view, takes the picked walls, and
 * makes every change in one transaction. It resolves one footing region type for the whole run and
 * one soil region type per load-bearing material, caching the latter by material id. For each
 * wall, TryBuildStripFoundationForWall projects the wall's bounding box into the view's (u, v)
 * plane coordinates. It then lays out a soil rectangle and a footing rectangle below the wall and
 * maps them back to world points on the view plane. The fill-pattern and line-style helpers choose
 * drafting patterns and line styles by name and by what each material reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// One-off strip foundation under selected walls: <b>800 mm deep</b> soil poché + <b>200×600 mm</b> footing.
    /// Use a <b>section view</b> so depth reads in model space. 2D-only: filled regions + detail lines.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FoundationCommandV2 : IExternalCommand
    {
        /// <summary>
        /// Region type names are matched case-insensitively on lookup, and either of each name pair
        /// is reused. New types are only ever created under the first name of a pair.
        /// </summary>
        private const string FootingRegionTypeName = "GALROLIA_STRIP_FND_V2_FOOTING";
        private const string FootingRegionTypeNameLegacy = "AI_STRIP_FND_V2_FOOTING";
        private const string WallRegionTypePrefix = "GALROLIA_STRIP_FND_V2_W_m";
        private const string WallRegionTypePrefixLegacy = "AI_STRIP_FND_V2_W_m";
        private const string WallRegionTypeDefaultName = "GALROLIA_STRIP_FND_V2_W_DEFAULT";
        private const string WallRegionTypeDefaultNameLegacy = "AI_STRIP_FND_V2_W_DEFAULT";
        /// <summary>
        /// Written to the Comments parameter of each filled region, and also used as the text of
        /// the label placed under each footing.
        /// </summary>
        private const string InstanceComment = "GALROLIA_STRIP_FOUNDATION_V2";
        private const string InstanceCommentLegacy = "AI_STRIP_FOUNDATION_V2";
        /// <summary>
        /// Millimetre dimensions, converted to feet with MmToFeet before use: 800 mm is about 2.625
        /// ft, 600 mm about 1.969 ft and 200 mm about 0.656 ft.
        /// </summary>
        private const double FoundationDepthMm = 800.0;
        private const double FootingWidthMm = 600.0;
        private const double FootingThicknessMm = 200.0;

        /// <summary>
        /// Returns Succeeded even when every wall was skipped. The counts in the final dialog are
        /// the only sign of partial work.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData);
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            // Only section views are accepted, because the soil depth is drawn downward along the
            // view's up direction. A plan or 3D view would place that depth in the wrong plane.
            if (!(view is ViewSection))
            {
                TaskDialog.Show("Foundation V2", "Open a section view and run this command again.");
                return Result.Failed;
            }

            try
            {
                // The filter allows only Wall elements. Pressing Esc makes PickObjects throw
                // OperationCanceledException, which the catch below turns into Cancelled.
                var refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new WallSelectionFilter(),
                    "Select visible/cut walls for strip foundation (section view)");
                if (refs == null || refs.Count == 0)
                    return Result.Cancelled;

                // Picked references are mapped back to Wall elements, and any that no longer
                // resolve to a wall are dropped.
                var walls = refs.Select(r => doc.GetElement(r.ElementId) as Wall)
                    .Where(w => w != null)
                    .ToList();
                if (walls.Count == 0)
                {
                    TaskDialog.Show("Foundation V2", "No valid walls selected.");
                    return Result.Failed;
                }

                // The default text note type may be invalid in some projects. In that case the
                // per-wall label step is skipped rather than failing.
                ElementId textTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                int wallsDone = 0;
                int skipped = 0;

                // Leaving this using block through an exception without Commit discards every
                // region created so far for all walls.
                using (Transaction t = new Transaction(doc, "GALROLIA Strip Foundation V2"))
                {
                    t.Start();
                    // Resolved once, before the loop, so all walls share the same footing type. If
                    // it returns null, nothing has been drawn yet, so rolling back loses no work.
                    FilledRegionType footingType = GetOrCreateFootingFilledRegionType(doc);
                    if (footingType == null)
                    {
                        t.RollBack();
                        TaskDialog.Show("Foundation V2", "No FilledRegionType available in this project.");
                        return Result.Failed;
                    }

                    // Maps a load-bearing material id to its soil region type id. Walls with no
                    // resolvable material all share the InvalidElementId key and therefore the
                    // default-named type.
                    Dictionary<ElementId, ElementId> wallTypeCache = new Dictionary<ElementId, ElementId>();
                    foreach (Wall wall in walls)
                    {
                        ElementId matKey = GetLoadBearingMaterialId(wall);
                        if (!wallTypeCache.TryGetValue(matKey, out ElementId wallRegionSoilTypeId))
                        {
                            // A null result is not cached, so a later wall with the same material
                            // tries to create the type again. Each such wall counts as skipped.
                            FilledRegionType soilType = GetOrCreateFoundationWallFilledRegionTypeForMaterial(doc, matKey);
                            if (soilType == null)
                            {
                                skipped++;
                                continue;
                            }

                            wallRegionSoilTypeId = soilType.Id;
                            wallTypeCache[matKey] = wallRegionSoilTypeId;
                        }

                        // A false result means either the wall had no usable bounding box in this
                        // view or a filled region could not be created.
                        if (!TryBuildStripFoundationForWall(
                            doc,
                            view as ViewSection,
                            wall,
                            wallRegionSoilTypeId,
                            footingType.Id,
                            textTypeId))
                        {
                            skipped++;
                            continue;
                        }

                        wallsDone++;
                    }

                    t.Commit();
                }

                TaskDialog.Show(
                    "Foundation V2",
                    "Done.\n" +
                    $"- Walls detailed: {wallsDone}\n" +
                    $"- Skipped: {skipped}\n\n" +
                    $"Depth: {FoundationDepthMm} mm, footing: {FootingWidthMm} x {FootingThicknessMm} mm (2D regions only).");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // The exception text goes both into the command's message and into a dialog, and
                // the whole transaction is discarded.
                message = ex.Message;
                TaskDialog.Show("Foundation V2", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds one wall's detail, where u runs along the view's right direction and v along its
        /// up direction, both in feet from the view origin. It returns false only when the extents
        /// or either filled region fail; outlines and the label are best effort.
        /// </summary>
        private static bool TryBuildStripFoundationForWall(
            Document doc,
            ViewSection view,
            Wall wall,
            ElementId foundationWallRegionTypeId,
            ElementId footingRegionTypeId,
            ElementId textTypeId)
        {
            if (!TryGetWallUvExtentsInView(view, wall, out double uLeft, out double uRight, out double vWallBottom))
                return false;

            // The soil strip is at least as wide as the wall type's width. A bounding box narrower
            // than the wall in this view is widened around its centre.
            double wallU = GetWallWidthFeet(wall);
            // Worked example: a box spanning u = 2.0 to 2.5 (0.5 ft) for a 0.656 ft wide wall
            // gives chordU 0.656. The strip then runs from about 1.922 to 2.578 around the centre
            // 2.25.
            double chordU = Math.Max(uRight - uLeft, wallU);
            double uCenter = (uLeft + uRight) * 0.5;
            double uPouchLeft = uCenter - chordU * 0.5;
            double uPouchRight = uCenter + chordU * 0.5;

            // The soil region hangs from the wall's lowest projected point, and its nominal bottom
            // is 800 mm (about 2.625 ft) lower.
            double vPouchTop = vWallBottom;
            double vPouchBottom = vPouchTop - MmToFeet(FoundationDepthMm);
            // May raise the bottom to the chosen level. The footing is then stacked under
            // whichever bottom results, so it moves up with it.
            TryAdjustFoundationBottomToSite(doc, view, ref vPouchBottom, vPouchTop);

            double vFootingTop = vPouchBottom;
            double vFootingBottom = vFootingTop - MmToFeet(FootingThicknessMm);
            // The footing is centred on the wall's u centre and is 600 mm wide whatever the wall
            // width. Its half width is about 0.984 ft, so for centre 2.25 it spans about 1.266 to
            // 3.234.
            double halfOut = MmToFeet(FootingWidthMm) * 0.5;
            double uFootLeft = uCenter - halfOut;
            double uFootRight = uCenter + halfOut;

            // Normalizing keeps u and v in feet, so UvToWorld gives the inverse of ProjectWorldToU
            // and ProjectWorldToV. The resulting points lie in the plane through the view origin.
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            XYZ origin = view.Origin;

            // The soil region is created first. If it fails, no footing, outlines or label are
            // drawn for this wall.
            if (!TryCreateFilledRect(doc, view, foundationWallRegionTypeId, origin, right, up,
                    uPouchLeft, uPouchRight, vPouchBottom, vPouchTop))
                return false;

            if (!TryCreateFilledRect(doc, view, footingRegionTypeId, origin, right, up,
                    uFootLeft, uFootRight, vFootingBottom, vFootingTop))
                return false;

            // The detail-line outlines trace the same rectangles drawn in the chosen line style.
            // Errors inside them never cancel the wall.
            OutlineDetailRect(doc, view, origin, right, up, uPouchLeft, uPouchRight, vPouchBottom, vPouchTop);
            OutlineDetailRect(doc, view, origin, right, up, uFootLeft, uFootRight, vFootingBottom, vFootingTop);

            if (textTypeId != null && textTypeId != ElementId.InvalidElementId)
            {
                try
                {
                    // The label is placed 40 mm (about 0.131 ft) below the footing bottom at the
                    // wall's u centre. Any exception from TextNote.Create is swallowed.
                    XYZ center = UvToWorld(origin, right, up, uCenter, vFootingBottom - MmToFeet(40.0));
                    TextNote.Create(doc, view.Id, center, InstanceComment, textTypeId);
                }
                catch
                {
                    /* optional label */
                }
            }

            return true;
        }

        /// <summary>
        /// Uses a site / ground / existing <see cref="Level"/> (else the lowest level) when its elevation falls inside the pouch&#39;s vertical range
        /// so the bottom of the soil matches logical grade.
        /// </summary>
        private static void TryAdjustFoundationBottomToSite(Document doc, View view, ref double vBottom, double vTop)
        {
            // The level's elevation comes back already converted to a v coordinate in this view.
            double? siteWorldElev = TryGetSiteLevelV(doc, view);
            if (!siteWorldElev.HasValue)
                return;

            double vSite = siteWorldElev.Value;
            // Only a level strictly inside the soil range moves the bottom up. For example, with
            // vTop = -1.0, vBottom = -3.625 and a level at v = -2.0, the soil depth shrinks to 1
            // ft. A level at -5.0, or exactly at either edge, changes nothing.
            if (vSite > vBottom && vSite < vTop)
                vBottom = vSite;
        }

        /// <summary>
        /// Takes the first level, in collector order, whose name contains "site", "ground" or
        /// "existing" in any case. Otherwise it takes the lowest level by elevation, and returns
        /// null only when the project has no levels.
        /// </summary>
        private static double? TryGetSiteLevelV(Document doc, View view)
        {
            Level lvl = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .FirstOrDefault(l =>
                {
                    string n = l.Name ?? string.Empty;
                    return n.IndexOf("site", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("existing", StringComparison.OrdinalIgnoreCase) >= 0;
                });

            if (lvl == null)
            {
                lvl = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .FirstOrDefault();
            }

            if (lvl == null)
                return null;

            // Uses the view origin's X and Y with the level's Z, so only the level's height is
            // projected onto the view's up axis. Where the wall sits in plan has no effect.
            XYZ basePt = new XYZ(view.Origin.X, view.Origin.Y, lvl.Elevation);
            return ProjectWorldToV(view, basePt);
        }

        /// <summary>
        /// Projects all eight box corners onto the view's axes and keeps the extremes. It fails
        /// when the box is missing or has zero extent along either axis.
        /// </summary>
        private static bool TryGetWallUvExtentsInView(View view, Wall wall, out double uMin, out double uMax, out double vMin)
        {
            uMin = uMax = vMin = 0;
            // The view-specific box is tried first, then the model box. This lets a wall with no
            // box in this view still be measured.
            BoundingBoxXYZ bb = wall.get_BoundingBox(view) ?? wall.get_BoundingBox(null);
            if (bb == null)
                return false;

            // Maximum v is tracked only for the degenerate-size check below. Callers receive just
            // the u range and the lowest v.
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            foreach (XYZ p in EnumerateBoxCorners(bb))
            {
                double pu = ProjectWorldToU(view, p);
                double pv = ProjectWorldToV(view, p);
                if (pu < minU) minU = pu;
                if (pu > maxU) maxU = pu;
                if (pv < minV) minV = pv;
                if (pv > maxV) maxV = pv;
            }

            if (minU >= maxU || minV >= maxV)
                return false;

            uMin = minU;
            uMax = maxU;
            vMin = minV;
            return true;
        }

        private static IEnumerable<XYZ> EnumerateBoxCorners(BoundingBoxXYZ bb)
        {
            // Corners are built from Min and Max alone, covering every combination of the two X, Y
            // and Z values.
            XYZ minP = bb.Min;
            XYZ maxP = bb.Max;
            yield return new XYZ(minP.X, minP.Y, minP.Z);
            yield return new XYZ(maxP.X, minP.Y, minP.Z);
            yield return new XYZ(minP.X, maxP.Y, minP.Z);
            yield return new XYZ(maxP.X, maxP.Y, minP.Z);
            yield return new XYZ(minP.X, minP.Y, maxP.Z);
            yield return new XYZ(maxP.X, minP.Y, maxP.Z);
            yield return new XYZ(minP.X, maxP.Y, maxP.Z);
            yield return new XYZ(maxP.X, maxP.Y, maxP.Z);
        }

        private static double ProjectWorldToU(View view, XYZ p)
        {
            // Signed distance in feet along the view's right direction from the view origin.
            // Points left of the origin give negative values.
            return (p - view.Origin).DotProduct(view.RightDirection.Normalize());
        }

        private static double ProjectWorldToV(View view, XYZ p)
        {
            return (p - view.Origin).DotProduct(view.UpDirection.Normalize());
        }

        private static XYZ UvToWorld(XYZ origin, XYZ right, XYZ up, double u, double v)
        {
            return origin + right * u + up * v;
        }

        /// <summary>
        /// Returns the wall thickness in feet. It tries the wall type width, then the wall's width
        /// parameter, and uses the 200 mm footing thickness (about 0.656 ft) when neither is
        /// positive.
        /// </summary>
        private static double GetWallWidthFeet(Wall wall)
        {
            if (wall == null)
                return MmToFeet(FootingThicknessMm);
            WallType wt = wall.WallType;
            if (wt != null && wt.Width > 0)
                return wt.Width;
            Parameter wp = wall.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM);
            if (wp != null && wp.StorageType == StorageType.Double && wp.AsDouble() > 0)
                return wp.AsDouble();
            return MmToFeet(FootingThicknessMm);
        }

        /// <summary>
        /// Builds one closed four-sided loop and creates a filled region of the given type from it.
        /// It returns false if any curve or the region cannot be created, for instance when a side
        /// is too short for Line.CreateBound.
        /// </summary>
        private static bool TryCreateFilledRect(
            Document doc,
            View view,
            ElementId filledRegionTypeId,
            XYZ origin,
            XYZ right,
            XYZ up,
            double u0,
            double u1,
            double v0,
            double v1)
        {
            // Corners go p00, p10, p11, p01, so consecutive lines share endpoints and the last
            // line closes the loop back at p00.
            XYZ p00 = UvToWorld(origin, right, up, u0, v0);
            XYZ p10 = UvToWorld(origin, right, up, u1, v0);
            XYZ p11 = UvToWorld(origin, right, up, u1, v1);
            XYZ p01 = UvToWorld(origin, right, up, u0, v1);

            CurveLoop loop = new CurveLoop();
            loop.Append(Line.CreateBound(p00, p10));
            loop.Append(Line.CreateBound(p10, p11));
            loop.Append(Line.CreateBound(p11, p01));
            loop.Append(Line.CreateBound(p01, p00));
            List<CurveLoop> loops = new List<CurveLoop> { loop };

            try
            {
                FilledRegion fr = FilledRegion.Create(doc, filledRegionTypeId, view.Id, loops);
                if (fr == null)
                    return false;
                // Only the filled regions are tagged with the comment. Detail lines and labels are
                // left untagged.
                TrySetComments(fr, InstanceComment);
                // The line style is resolved again for every rectangle. It is applied only when
                // FilledRegion reports the id as valid, and a refusal leaves the type's own
                // boundary style.
                ElementId mediumLinesStyleId = ResolveMediumLineStyleIdForFilledRegion(doc);
                if (mediumLinesStyleId != null && mediumLinesStyleId != ElementId.InvalidElementId
                    && FilledRegion.IsValidLineStyleIdForFilledRegion(doc, mediumLinesStyleId))
                {
                    try
                    {
                        fr.SetLineStyleId(mediumLinesStyleId);
                    }
                    catch
                    {
                        /* Revit/project may still reject this id for some region types */
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Draws the four edges of the same rectangle as separate detail curves in the view, then
        /// tries to give them the medium style. Any exception ends the outline quietly, so some
        /// edges may already exist.
        /// </summary>
        private static void OutlineDetailRect(
            Document doc,
            View view,
            XYZ origin,
            XYZ right,
            XYZ up,
            double u0,
            double u1,
            double v0,
            double v1)
        {
            XYZ p00 = UvToWorld(origin, right, up, u0, v0);
            XYZ p10 = UvToWorld(origin, right, up, u1, v0);
            XYZ p11 = UvToWorld(origin, right, up, u1, v1);
            XYZ p01 = UvToWorld(origin, right, up, u0, v1);

            try
            {
                DetailCurve a = doc.Create.NewDetailCurve(view, Line.CreateBound(p00, p10));
                DetailCurve b = doc.Create.NewDetailCurve(view, Line.CreateBound(p10, p11));
                DetailCurve c = doc.Create.NewDetailCurve(view, Line.CreateBound(p11, p01));
                DetailCurve d = doc.Create.NewDetailCurve(view, Line.CreateBound(p01, p00));

                // Reuses the filled-region line style choice so outlines match region edges. The
                // id is applied only if it resolves to a GraphicsStyle element.
                ElementId mediumStyleId = ResolveMediumLineStyleIdForFilledRegion(doc);
                GraphicsStyle medium = (mediumStyleId != null && mediumStyleId != ElementId.InvalidElementId)
                    ? doc.GetElement(mediumStyleId) as GraphicsStyle
                    : null;
                if (medium != null)
                {
                    foreach (DetailCurve dc in new[] { a, b, c, d })
                    {
                        if (dc == null)
                            continue;
                        try
                        {
                            dc.LineStyle = medium;
                        }
                        catch
                        {
                            /* keep default line style if API rejects */
                        }
                    }
                }
            }
            catch
            {
                /* 2D detail lines are optional; the filled rect is already in place */
            }
        }

        /// <summary>
        /// Picks a line style valid for filled regions: prefer "Medium Lines" by name, else any style containing "Medium",
        /// else the first valid one; falls back to line graphics styles when none is reported.
        /// </summary>
        private static ElementId ResolveMediumLineStyleIdForFilledRegion(Document doc)
        {
            // With valid ids, the order is "Medium Lines", then the first id whose style name
            // contains "Medium", then the first non-invalid id. Ids that are not GraphicsStyle
            // elements are skipped by the name checks but can still be returned by the last loop.
            var valid = FilledRegion.GetValidLineStyleIdsForFilledRegion(doc);
            if (valid != null && valid.Count > 0)
            {
                ElementId containingMedium = ElementId.InvalidElementId;
                foreach (ElementId id in valid)
                {
                    if (id == null || id == ElementId.InvalidElementId)
                        continue;
                    if (!(doc.GetElement(id) is GraphicsStyle gs))
                        continue;
                    string name = gs.Name ?? string.Empty;
                    if (string.Equals(name, "Medium Lines", StringComparison.OrdinalIgnoreCase))
                        return id;
                    if (containingMedium == ElementId.InvalidElementId
                        && name.IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0)
                        containingMedium = id;
                }

                if (containingMedium != ElementId.InvalidElementId)
                    return containingMedium;

                foreach (ElementId id in valid)
                {
                    if (id != null && id != ElementId.InvalidElementId)
                        return id;
                }
            }

            // Reached only when no valid id list, or an empty one, is reported.
            return GetMediumLineStyleIdFallbackFromGraphicsStyles(doc);
        }

        private static ElementId GetMediumLineStyleIdFallbackFromGraphicsStyles(Document doc)
        {
            // Candidates are graphics styles whose category name contains "Line", searched by
            // exact name, then by partial name. The first candidate is used otherwise, and
            // InvalidElementId is returned if there are none.
            var styles = new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>()
                .Where(gs => gs != null && gs.Category != null
                             && (gs.Category.Name ?? string.Empty).IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            foreach (GraphicsStyle gs in styles)
            {
                if (string.Equals(gs.Name ?? string.Empty, "Medium Lines", StringComparison.OrdinalIgnoreCase))
                    return gs.Id;
            }

            foreach (GraphicsStyle gs in styles)
            {
                if ((gs.Name ?? string.Empty).IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0)
                    return gs.Id;
            }

            GraphicsStyle first = styles.FirstOrDefault();
            return first != null ? first.Id : ElementId.InvalidElementId;
        }

        /// <summary>
        /// Chooses the material key for the soil region type in this order: the wall's structural
        /// material parameter, then the compound structure's structural layer, then the first
        /// Structure-function layer, then the first layer. Only the parameter result is checked to
        /// be a Material element.
        /// </summary>
        private static ElementId GetLoadBearingMaterialId(Wall wall)
        {
            if (wall == null)
                return ElementId.InvalidElementId;

            Document doc = wall.Document;
            Parameter structPm = wall.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            if (structPm != null && structPm.StorageType == StorageType.ElementId)
            {
                ElementId matId = structPm.AsElementId();
                if (matId != null && matId != ElementId.InvalidElementId && doc.GetElement(matId) is Material)
                    return matId;
            }

            WallType wt = wall.WallType;
            if (wt == null)
                return ElementId.InvalidElementId;

            try
            {
                CompoundStructure cs = wt.GetCompoundStructure();
                if (cs != null && cs.LayerCount > 0)
                {
                    var layers = cs.GetLayers();
                    // A negative structural index means no layer is marked structural. The range
                    // check also covers an index beyond the layer list.
                    int si = cs.StructuralMaterialIndex;
                    if (si >= 0 && si < layers.Count)
                    {
                        ElementId lm = layers[si].MaterialId;
                        if (lm != null && lm != ElementId.InvalidElementId)
                            return lm;
                    }

                    foreach (var layer in layers)
                    {
                        if (layer.Function == MaterialFunctionAssignment.Structure
                            && layer.MaterialId != null && layer.MaterialId != ElementId.InvalidElementId)
                            return layer.MaterialId;
                    }

                    // The last resort is the first layer, which LayerCount > 0 guarantees exists.
                    // A missing material there still ends in InvalidElementId.
                    ElementId f = layers[0].MaterialId;
                    if (f != null && f != ElementId.InvalidElementId)
                        return f;
                }
            }
            catch
            {
                /* compound not present */
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>Prefer Cut foreground, then Cut background / surface foreground — must be a <b>drafting</b> fill.</summary>
        private static ElementId TryGetDraftingFillPatternIdFromMaterialCut(Document doc, Material mat)
        {
            if (mat == null)
                return ElementId.InvalidElementId;

            // Each candidate pattern must exist as a FillPatternElement with a drafting target.
            // Model patterns are passed over even when the material assigns them.
            ElementId id = TryGetValidDraftingFillPatternElementId(doc, mat.CutForegroundPatternId);
            if (id != ElementId.InvalidElementId)
                return id;
            id = TryGetValidDraftingFillPatternElementId(doc, mat.CutBackgroundPatternId);
            if (id != ElementId.InvalidElementId)
                return id;
            id = TryGetValidDraftingFillPatternElementId(doc, mat.SurfaceForegroundPatternId);
            return id;
        }

        private static ElementId TryGetValidDraftingFillPatternElementId(Document doc, ElementId patternElementId)
        {
            if (patternElementId == null || patternElementId == ElementId.InvalidElementId)
                return ElementId.InvalidElementId;
            if (!(doc.GetElement(patternElementId) is FillPatternElement fpe))
                return ElementId.InvalidElementId;
            try
            {
                // Reading the pattern can throw for some elements, so failures count as invalid
                // rather than stopping the run.
                if (fpe.GetFillPattern().Target != FillPatternTarget.Drafting)
                    return ElementId.InvalidElementId;
                return fpe.Id;
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>Solid poché pattern: a drafting solid fill first, else any solid fill.</summary>
        private static ElementId GetSolidDraftingPocheFillPatternElementId(Document doc)
        {
            // Two passes over every fill pattern: the first accepts only solid drafting fills, and
            // the second any solid fill. Patterns that throw when read are skipped in both.
            foreach (FillPatternElement e in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
            {
                try
                {
                    FillPattern fp = e.GetFillPattern();
                    if (fp.Target == FillPatternTarget.Drafting && fp.IsSolidFill)
                        return e.Id;
                }
                catch
                {
                    /* skip */
                }
            }

            foreach (FillPatternElement e in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
            {
                try
                {
                    if (e.GetFillPattern().IsSolidFill)
                        return e.Id;
                }
                catch
                {
                    /* skip */
                }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Excludes region types whose names carry this command's own prefixes. New types are
        /// therefore duplicated from a project type rather than from one already restyled here.
        /// </summary>
        private static bool IsReusableFilledRegionSeed(FilledRegionType t)
        {
            string n = t.Name ?? string.Empty;
            return n.IndexOf("GALROLIA_STRIP_FND_V2_", StringComparison.OrdinalIgnoreCase) < 0
                && n.IndexOf("AI_STRIP_FND_V2_", StringComparison.OrdinalIgnoreCase) < 0
                && n.IndexOf("AI_STRIP_FOUNDATION", StringComparison.OrdinalIgnoreCase) < 0
                && n.IndexOf("GALROLIA_STRIP_FOUNDATION", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static FilledRegionType GetSeedFilledRegionType(Document doc)
        {
            // If every region type carries those prefixes, the first one of any name is used as
            // the seed.
            return new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>()
                       .FirstOrDefault(IsReusableFilledRegionSeed)
                   ?? new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault();
        }

        /// <summary>
        /// Looks up the footing type by name first and reapplies the concrete pattern to it on
        /// every run. Only when none exists does it duplicate a seed under the first footing name.
        /// </summary>
        private static FilledRegionType GetOrCreateFootingFilledRegionType(Document doc)
        {
            foreach (FilledRegionType existing in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>())
            {
                if (existing.Name != null
                    && (string.Equals(existing.Name, FootingRegionTypeName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(existing.Name, FootingRegionTypeNameLegacy, StringComparison.OrdinalIgnoreCase)))
                {
                    TryAssignConcreteFillPattern(doc, existing);
                    return existing;
                }
            }

            FilledRegionType seed = GetSeedFilledRegionType(doc);
            if (seed == null)
                return null;

            FilledRegionType type = seed.Duplicate(FootingRegionTypeName) as FilledRegionType;
            // If Duplicate yields no FilledRegionType, the seed itself is restyled and returned.
            // Its pattern then changes for every region already using it.
            if (type == null)
            {
                TryAssignConcreteFillPattern(doc, seed);
                return seed;
            }

            TryAssignConcreteFillPattern(doc, type);
            return type;
        }

        /// <summary>Unique region type per wall <b>material</b> so the poché follows the assigned material&#39;s cut pattern.</summary>
        private static FilledRegionType GetOrCreateFoundationWallFilledRegionTypeForMaterial(Document doc, ElementId materialId)
        {
            // The name is built from the material id digits, e.g. material id 123456 gives
            // WallRegionTypePrefix followed by 123456. No material gives the default name.
            string name = materialId == null || materialId == ElementId.InvalidElementId
                ? WallRegionTypeDefaultName
                : WallRegionTypePrefix + materialId.IntegerValue.ToString();
            string legacyName = materialId == null || materialId == ElementId.InvalidElementId
                ? WallRegionTypeDefaultNameLegacy
                : WallRegionTypePrefixLegacy + materialId.IntegerValue.ToString();

            foreach (FilledRegionType existing in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>())
            {
                if (existing.Name != null
                    && (string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(existing.Name, legacyName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Existing types are re-patterned from the material each time, so a changed
                    // material cut pattern is picked up on the next run.
                    TryApplyFoundationWallFillFromMaterial(doc, existing, materialId);
                    return existing;
                }
            }

            FilledRegionType seed = GetSeedFilledRegionType(doc);
            if (seed == null)
                return null;

            FilledRegionType type = seed.Duplicate(name) as FilledRegionType;
            if (type == null)
            {
                TryApplyFoundationWallFillFromMaterial(doc, seed, materialId);
                return seed;
            }

            TryApplyFoundationWallFillFromMaterial(doc, type, materialId);
            return type;
        }

        private static void TryApplyFoundationWallFillFromMaterial(
            Document doc,
            FilledRegionType t,
            ElementId materialId)
        {
            if (t == null)
                return;

            // Material cut patterns come first and the solid drafting poché comes second. If both
            // are missing, the type keeps the pattern copied from its seed.
            ElementId drafting = ElementId.InvalidElementId;
            if (materialId != null && materialId != ElementId.InvalidElementId
                && doc.GetElement(materialId) is Material mat)
            {
                drafting = TryGetDraftingFillPatternIdFromMaterialCut(doc, mat);
            }

            if (drafting == ElementId.InvalidElementId)
            {
                drafting = GetSolidDraftingPocheFillPatternElementId(doc);
            }

            if (drafting != null && drafting != ElementId.InvalidElementId)
            {
                try
                {
                    t.ForegroundPatternId = drafting;
                }
                catch
                {
                    /* Revit will keep the duplicated default if rejected */
                }
            }
        }

        private static bool IsDraftingFillPatternElement(FillPatternElement e)
        {
            if (e == null)
                return false;
            try
            {
                return e.GetFillPattern().Target == FillPatternTarget.Drafting;
            }
            catch
            {
                return false;
            }
        }

        private static void TryAssignConcreteFillPattern(Document doc, FilledRegionType t)
        {
            if (t == null)
                return;

            // Takes the first drafting pattern whose name contains any of the listed fragments.
            // Because "Conc" is among them, any name containing "Concrete" or "AR-CONC" is matched
            // by "Conc" anyway.
            FillPatternElement concrete = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(e => IsDraftingFillPatternElement(e)
                    && ((e.Name ?? string.Empty).IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0
                        || (e.Name ?? string.Empty).IndexOf("Conc", StringComparison.OrdinalIgnoreCase) >= 0
                        || (e.Name ?? string.Empty).IndexOf("AR-CONC", StringComparison.OrdinalIgnoreCase) >= 0
                        || (e.Name ?? string.Empty).IndexOf("Masonry", StringComparison.OrdinalIgnoreCase) >= 0));

            if (concrete != null)
            {
                try
                {
                    t.ForegroundPatternId = concrete.Id;
                }
                catch
                {
                }
            }
            else
            {
                // With no matching named pattern, a solid drafting fill is used. A rejected
                // assignment leaves the type's current pattern.
                ElementId drafting = GetSolidDraftingPocheFillPatternElementId(doc);
                if (drafting != null && drafting != ElementId.InvalidElementId)
                {
                    try
                    {
                        t.ForegroundPatternId = drafting;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Sets the instance Comments parameter when it exists and is writable. Otherwise, or on an
        /// exception, the element is left unchanged.
        /// </summary>
        private static void TrySetComments(Element e, string value)
        {
            if (e == null)
                return;
            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p != null && !p.IsReadOnly)
                    p.Set(value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Revit's internal lengths are in feet, and one foot is 304.8 mm, so 800 mm gives about
        /// 2.6247 ft.
        /// </summary>
        private static double MmToFeet(double mm) => mm / 304.8;

        /// <summary>
        /// Restricts picking to elements that are walls. Every reference on an allowed element is
        /// accepted.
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
