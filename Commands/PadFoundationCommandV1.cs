/*
 * Draws 2D pad-foundation details under structural columns picked in a section or elevation view;
 * no 3D elements are created. Execute checks the view, collects the picked columns and, inside one
 * transaction, resolves one solid filled-region type for the pad and one patterned type per column
 * material, caching the patterned type ids by material. For each column the bounding box is
 * projected onto the view's right and up axes, and two rectangles (pedestal, then pad) are placed
 * below its lowest point as filled regions, each traced again with detail lines, with a text label
 * under the pad. Filled-region types are found by fixed names or duplicated from an existing type,
 * and their foreground pattern comes from the column material's patterns, a concrete or masonry
 * drafting pattern, or a solid fill.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Manual transaction mode lets Execute open and commit its own single transaction, so all
    /// regions, lines and types from one run are committed together or not at all.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PadFoundationCommandV1 : IExternalCommand
    {
        /// <summary>
        /// Name of the solid filled-region type used for the pad; the lookup also accepts the name
        /// below, and a match is case-insensitive.
        /// </summary>
        private const string FilledTypeName = "GALROLIA_PAD_FND_V1_PAD";
        private const string FilledTypeNameLegacy = "AI_PAD_FND_V1_PAD";
        /// <summary>
        /// Prefix for patterned pedestal types; the column material's integer id is appended, so
        /// material 12345 gives "GALROLIA_PAD_FND_V1_PED_m12345", one type per material.
        /// </summary>
        private const string PatternedTypePrefix = "GALROLIA_PAD_FND_V1_PED_m";
        private const string PatternedTypePrefixLegacy = "AI_PAD_FND_V1_PED_m";
        /// <summary>
        /// Used instead of a prefixed name when the column has no resolvable material, so all such
        /// columns share one pedestal type.
        /// </summary>
        private const string PatternedTypeDefaultName = "GALROLIA_PAD_FND_V1_PED_DEFAULT";
        private const string PatternedTypeDefaultNameLegacy = "AI_PAD_FND_V1_PED_DEFAULT";
        /// <summary>
        /// Written to each filled region's Comments parameter and used as the text of the label
        /// under every pad.
        /// </summary>
        private const string MarkValue = "GALROLIA_PAD_FOUNDATION_V1";
        private const string MarkValueLegacy = "AI_PAD_FOUNDATION_V1";

        // Base foundation: 1200mm wide x 300mm deep
        private const double PadSizeMm = 1200.0;
        private const double PadDepthMm = 300.0;
        // Pedestal: column section x 800mm depth
        private const double PedestalDepthMm = 800.0;
        /// <summary>
        /// Minimum pedestal width: a column narrower than this in the view still gets a pedestal
        /// 230 mm wide (about 0.7546 ft).
        /// </summary>
        private const double ColumnSectionFallbackMm = 230.0;

        /// <summary>
        /// Entry point; returns Cancelled when the pick is aborted, Failed for a wrong view, no
        /// valid columns, no filled-region type or any other exception, and Succeeded otherwise,
        /// even when every column was skipped.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData);
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            // Checked before picking, because all geometry is built in the active view's right/up
            // plane.
            if (!IsSectionOrElevationView(view))
            {
                TaskDialog.Show("Pad Foundation", "Open a section or elevation view and run this command again.");
                return Result.Failed;
            }

            try
            {
                // PickObjects throws OperationCanceledException when the user escapes, which the
                // catch below turns into Result.Cancelled.
                IList<Reference> refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new StructuralColumnSelectionFilter(),
                    "Select structural columns for pad foundation (section / elevation)");

                if (refs == null || refs.Count == 0)
                    return Result.Cancelled;

                // The selection filter already restricts picks, but the category is checked again
                // here on the resolved elements.
                List<FamilyInstance> columns = refs
                    .Select(r => doc.GetElement(r.ElementId))
                    .OfType<FamilyInstance>()
                    .Where(IsStructuralColumn)
                    .ToList();

                if (columns.Count == 0)
                {
                    TaskDialog.Show("Pad Foundation", "No valid structural columns selected.");
                    return Result.Failed;
                }

                // Default text note type for the label; if it is invalid the label step in
                // CreatePadAndPedestalAtColumn is skipped.
                ElementId dimTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);

                int created = 0;
                int skipped = 0;

                // If any exception escapes inside this block, the transaction is disposed without
                // Commit, which rolls back everything created in this run.
                using (Transaction t = new Transaction(doc, "GALROLIA Pad Foundation V1"))
                {
                    t.Start();
                    // Resolved once per run; failing to find any filled-region type at all aborts
                    // the whole command.
                    FilledRegionType baseFilledType = GetOrCreateSolidFilledRegionType(doc);
                    if (baseFilledType == null)
                    {
                        t.RollBack();
                        TaskDialog.Show("Pad Foundation", "No FilledRegionType available in this project.");
                        return Result.Failed;
                    }

                    // Maps a material id to the id of its patterned filled-region type, so the
                    // type lookup and pattern reapplication run once per distinct material;
                    // InvalidElementId is a valid key shared by all columns without material.
                    Dictionary<ElementId, ElementId> materialLineStyleCache = new Dictionary<ElementId, ElementId>();
                    foreach (FamilyInstance col in columns)
                    {
                        ElementId pedestalMaterialId = GetColumnMaterialId(col);
                        if (!materialLineStyleCache.TryGetValue(pedestalMaterialId, out ElementId pedestalLineStyleId))
                        {
                            // A null result is not cached, so the next column with the same
                            // material tries again.
                            FilledRegionType patternedType = GetOrCreatePatternedType(doc, pedestalMaterialId);
                            if (patternedType == null)
                            {
                                skipped++;
                                continue;
                            }

                            pedestalLineStyleId = patternedType.Id;
                            materialLineStyleCache[pedestalMaterialId] = pedestalLineStyleId;
                        }

                        // The patterned type id is passed as the pedestal's fill and the solid
                        // type id as the pad's; a false return counts the column as skipped.
                        bool ok = CreatePadAndPedestalAtColumn(
                            doc,
                            view,
                            col,
                            baseFilledType.Id,
                            pedestalLineStyleId,
                            dimTypeId);

                        if (ok) created++;
                        else skipped++;
                    }

                    t.Commit();
                }

                // The counts add up to the number of valid columns; a skipped column may still
                // have left a pedestal region if only the pad step failed.
                TaskDialog.Show("Pad Foundation",
                    "Done.\n" +
                    "- Columns detailed: " + created + "\n" +
                    "- Skipped: " + skipped + "\n\n" +
                    "Pad: " + PadSizeMm + " x " + PadDepthMm + " mm, pedestal depth: " + PedestalDepthMm + " mm (2D regions only).");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show("Pad Foundation", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Any ViewSection counts, as does a view whose ViewType is Elevation; plans and 3D views
        /// return false.
        /// </summary>
        private static bool IsSectionOrElevationView(View view)
        {
            if (view == null) return false;
            if (view is ViewSection) return true;
            return view.ViewType == ViewType.Elevation;
        }

        /// <summary>
        /// Compares the category's integer id with the built-in Structural Columns category; a null
        /// category returns false.
        /// </summary>
        private static bool IsStructuralColumn(FamilyInstance fi)
        {
            if (fi == null || fi.Category == null) return false;
            // Structural Columns category
            return fi.Category.Id.IntegerValue == (int)BuiltInCategory.OST_StructuralColumns;
        }

        /// <summary>
        /// Returns the first Material found, checking the instance parameter and then the type's; a
        /// parameter that is missing, not ElementId-typed, invalid, or pointing to a non-Material
        /// element falls through, and the result is InvalidElementId when neither yields a
        /// Material.
        /// </summary>
        private static ElementId GetColumnMaterialId(FamilyInstance columnInstance)
        {
            if (columnInstance == null) return ElementId.InvalidElementId;

            Document doc = columnInstance.Document;

            // Instance material first (STRUCTURAL_MATERIAL_PARAM). Some columns route material via symbol parameter.
            Parameter instanceMatP = columnInstance.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            if (instanceMatP != null && instanceMatP.StorageType == StorageType.ElementId)
            {
                ElementId matId = instanceMatP.AsElementId();
                if (matId != null && matId != ElementId.InvalidElementId)
                {
                    if (doc.GetElement(matId) is Material) return matId;
                }
            }

            if (columnInstance.Symbol != null)
            {
                Parameter symMatP = columnInstance.Symbol.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                if (symMatP != null && symMatP.StorageType == StorageType.ElementId)
                {
                    ElementId matId = symMatP.AsElementId();
                    if (matId != null && matId != ElementId.InvalidElementId)
                    {
                        if (doc.GetElement(matId) is Material) return matId;
                    }
                }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Builds pedestal and pad in view-plane coordinates (R along the view's right, U along its
        /// up), then converts back to model points with PointFromRU. Returns false if the column
        /// cannot be located or either filled region fails; outlines and label are best-effort and
        /// never affect the result.
        /// </summary>
        private static bool CreatePadAndPedestalAtColumn(
            Document doc,
            View view,
            FamilyInstance column,
            ElementId baseFilledTypeId,
            ElementId patternedFilledTypeId,
            ElementId dimTypeId)
        {
            if (!TryGetColumnBBoxInView(view, column, out double minR, out double maxR, out double minU, out double maxU))
                return false;

            // Horizontally both rectangles are centred on the column's centre in the view.
            double cxR = 0.5 * (minR + maxR);
            // Column width is taken from the projected box but never below the fallback; a 0.5 ft
            // wide column gives Max(0.5, 0.7546) * 0.5 = 0.3773 ft.
            double halfColumnWR = Math.Max(maxR - minR, MMToFeet(ColumnSectionFallbackMm)) * 0.5;
            // 1200 mm is 3.937 ft, so the pad spans 1.9685 ft each side of the centre.
            double halfPadWR = MMToFeet(PadSizeMm) * 0.5;

            // Pedestal hangs below the column bottom; the pad sits directly below the pedestal.
            double pedestalTopU = minU;
            // Worked example: with minU = 10.0 ft the pedestal runs from 10.0 down to 10.0 -
            // 2.6247 = 7.3753 ft, and the pad from 7.3753 down to 7.3753 - 0.9843 = 6.3910 ft.
            double pedestalBottomU = pedestalTopU - MMToFeet(PedestalDepthMm);
            double padTopU = pedestalBottomU;
            double padBottomU = padTopU - MMToFeet(PadDepthMm);

            // Normalised here so that R and U values are distances in feet along the axes,
            // matching VDotRight and VDotUp.
            XYZ viewRightUnit = view.RightDirection.Normalize();
            XYZ viewUpUnit = view.UpDirection.Normalize();
            XYZ viewOrigin = view.Origin;

            // The pedestal is drawn first; if it fails, the pad is not attempted.
            if (!CreateFilledRect(doc, view, patternedFilledTypeId, viewOrigin, viewRightUnit, viewUpUnit,
                cxR - halfColumnWR, cxR + halfColumnWR, pedestalBottomU, pedestalTopU))
                return false;

            if (!CreateFilledRect(doc, view, baseFilledTypeId, viewOrigin, viewRightUnit, viewUpUnit,
                cxR - halfPadWR, cxR + halfPadWR, padBottomU, padTopU))
                return false;

            // Outline results are not checked: CreateRectDetailOutline swallows its own failures.
            CreateRectDetailOutline(doc, view, viewOrigin, viewRightUnit, viewUpUnit,
                cxR - halfColumnWR, cxR + halfColumnWR, pedestalBottomU, pedestalTopU);

            CreateRectDetailOutline(doc, view, viewOrigin, viewRightUnit, viewUpUnit,
                cxR - halfPadWR, cxR + halfPadWR, padBottomU, padTopU);

            // Optional label below the pad
            if (dimTypeId != null && dimTypeId != ElementId.InvalidElementId)
            {
                try
                {
                    // Placed 40 mm (about 0.1312 ft) below the pad bottom, at the column centre.
                    XYZ labelPt = PointFromRU(viewOrigin, viewRightUnit, viewUpUnit, cxR, (padBottomU - MMToFeet(40.0)));
                    TextNote.Create(doc, view.Id, labelPt, MarkValue, dimTypeId);
                }
                catch { /* ignore label errors */ }
            }

            return true;
        }

        /// <summary>
        /// Outputs the extent of the column in view-plane coordinates; all outputs are zero
        /// whenever it returns false.
        /// </summary>
        private static bool TryGetColumnBBoxInView(
            View view,
            Element column,
            out double minR,
            out double maxR,
            out double minU,
            out double maxU)
        {
            minR = minU = maxR = maxU = 0.0;

            // Prefer view-cropped bbox when available, fallback to model bbox
            BoundingBoxXYZ bb = column.get_BoundingBox(view) ?? column.get_BoundingBox(null);
            // Both calls can return null; with no box the column is skipped.
            if (bb == null) return false;

            // Project corners into view-plane coordinates (R = right, U = up) using the view origin.
            // Do NOT assume bb.Min.Z is the column bottom (families / offsets may differ).
            double minRr = double.MaxValue, maxRr = double.MinValue;
            double minUu = double.MaxValue, maxUu = double.MinValue;

            foreach (var pt in EnumerateBBoxCorners(bb))
            {
                double rr = VDotRight(view, pt);
                double uu = VDotUp(view, pt);
                if (rr < minRr) minRr = rr;
                if (rr > maxRr) maxRr = rr;
                if (uu < minUu) minUu = uu;
                if (uu > maxUu) maxUu = uu;
            }

            // Rejects a box whose projection has no extent in either direction, such as a column
            // seen exactly edge-on.
            if (minRr >= maxRr || minUu >= maxUu) return false;

            minR = minRr; maxR = maxRr;
            minU = minUu; maxU = maxUu;
            return true;
        }

        /// <summary>
        /// Lazily yields all 8 corners of the box from its Min and Max, so the projection covers
        /// every orientation of the view.
        /// </summary>
        private static IEnumerable<XYZ> EnumerateBBoxCorners(BoundingBoxXYZ bb)
        {
            XYZ a = bb.Min;
            XYZ b = bb.Max;
            // 8 corners (even if Z is constant, harmless)
            yield return new XYZ(a.X, a.Y, a.Z);
            yield return new XYZ(b.X, a.Y, a.Z);
            yield return new XYZ(a.X, b.Y, a.Z);
            yield return new XYZ(b.X, b.Y, a.Z);
            yield return new XYZ(a.X, a.Y, b.Z);
            yield return new XYZ(b.X, a.Y, b.Z);
            yield return new XYZ(a.X, b.Y, b.Z);
            yield return new XYZ(b.X, b.Y, b.Z);
        }

        /// <summary>
        /// Signed distance of pt from the view origin along the unit right direction; VDotUp does
        /// the same along up. Together they are the inverse of PointFromRU for points on the view
        /// plane.
        /// </summary>
        private static double VDotRight(View view, XYZ pt)
        {
            return (pt - view.Origin).DotProduct(view.RightDirection.Normalize());
        }

        private static double VDotUp(View view, XYZ pt)
        {
            return (pt - view.Origin).DotProduct(view.UpDirection.Normalize());
        }

        /// <summary>
        /// The result always lies in the plane through the view origin spanned by right and up,
        /// whatever depth the column had, which keeps the created regions and lines in the view
        /// plane.
        /// </summary>
        private static XYZ PointFromRU(XYZ viewOrigin, XYZ viewRightUnit, XYZ viewUpUnit, double r, double u)
        {
            return viewOrigin + viewRightUnit * r + viewUpUnit * u;
        }

        /// <summary>
        /// Creates one rectangular filled region from R range r0..r1 and U range u0..u1 and stamps
        /// it; returns false on a null region or any exception from creation.
        /// </summary>
        private static bool CreateFilledRect(
            Document doc,
            View view,
            ElementId filledTypeId,
            XYZ viewOrigin,
            XYZ viewRightUnit,
            XYZ viewUpUnit,
            double r0,
            double r1,
            double u0,
            double u1)
        {
            XYZ p00 = PointFromRU(viewOrigin, viewRightUnit, viewUpUnit, r0, u0);
            XYZ p10 = PointFromRU(viewOrigin, viewRightUnit, viewUpUnit, r1, u0);
            XYZ p11 = PointFromRU(viewOrigin, viewRightUnit, viewUpUnit, r1, u1);
            XYZ p01 = PointFromRU(viewOrigin, viewRightUnit, viewUpUnit, r0, u1);

            // The four edges run p00, p10, p11, p01 and back to p00, so the loop is closed and
            // continuous as a filled-region boundary needs.
            CurveLoop loop = new CurveLoop();
            loop.Append(Autodesk.Revit.DB.Line.CreateBound(p00, p10));
            loop.Append(Autodesk.Revit.DB.Line.CreateBound(p10, p11));
            loop.Append(Autodesk.Revit.DB.Line.CreateBound(p11, p01));
            loop.Append(Autodesk.Revit.DB.Line.CreateBound(p01, p00));

            List<CurveLoop> loops = new List<CurveLoop> { loop };

            try
            {
                FilledRegion region = FilledRegion.Create(doc, filledTypeId, view.Id, loops);
                if (region == null) return false;

                // Annotation authoring: keep these stamped.
                SetMarkValue(region, MarkValue);

                // Use a medium line style for the region boundary where supported.
                ElementId mediumStyleId = GetMediumLineStyleId(doc);
                // The style is applied only when the document accepts it for filled-region
                // boundaries; a failure here leaves the region with its default boundary and still
                // returns true.
                if (mediumStyleId != null && mediumStyleId != ElementId.InvalidElementId && FilledRegion.IsValidLineStyleIdForFilledRegion(doc, mediumStyleId))
                {
                    try { region.SetLineStyleId(mediumStyleId); } catch { /* optional */ }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Draws the same rectangle as four detail lines in the view and tries to give them the
        /// medium style; any exception is swallowed, so the outline may be partial or missing.
        /// </summary>
        private static void CreateRectDetailOutline(
            Document doc,
            View view,
            XYZ viewOrigin,
            XYZ viewRightUnit,
            XYZ viewUpUnit,
            double r0,
            double r1,
            double u0,
            double u1)
        {
            XYZ p00 = PointFromRU(viewOrigin, viewRightUnit, viewUpUnit, r0, u0);
            XYZ p10 = PointFromRU(viewOrigin, viewRightUnit, viewUpUnit, r1, u0);
            XYZ p11 = PointFromRU(viewOrigin, viewRightUnit, viewUpUnit, r1, u1);
            XYZ p01 = PointFromRU(viewOrigin, viewRightUnit, viewUpUnit, r0, u1);

            try
            {
                DetailCurve dc1 = doc.Create.NewDetailCurve(view, Autodesk.Revit.DB.Line.CreateBound(p00, p10));
                DetailCurve dc2 = doc.Create.NewDetailCurve(view, Autodesk.Revit.DB.Line.CreateBound(p10, p11));
                DetailCurve dc3 = doc.Create.NewDetailCurve(view, Autodesk.Revit.DB.Line.CreateBound(p11, p01));
                DetailCurve dc4 = doc.Create.NewDetailCurve(view, Autodesk.Revit.DB.Line.CreateBound(p01, p00));

                ElementId mediumStyleId = GetMediumLineStyleId(doc);
                // The id comes from the filled-region line style search and is used only if it
                // resolves to a GraphicsStyle.
                GraphicsStyle style = (mediumStyleId != null && mediumStyleId != ElementId.InvalidElementId) ? doc.GetElement(mediumStyleId) as GraphicsStyle : null;
                if (style != null)
                {
                    foreach (DetailCurve dc in new[] { dc1, dc2, dc3, dc4 })
                    {
                        if (dc != null)
                        {
                            try { dc.LineStyle = style; }
                            catch { /* optional */ }
                        }
                    }
                }
            }
            catch { /* optional: main foundation is FilledRegion */ }
        }

        /// <summary>
        /// Search order: a valid filled-region line style named exactly "Medium Lines", then the
        /// first whose name contains "Medium", then the first valid id at all; only when the
        /// document reports no valid ids does it fall back to GetFirstLineStyleId. Runs again on
        /// every call, with no caching.
        /// </summary>
        private static ElementId GetMediumLineStyleId(Document doc)
        {
            // Prefer "Medium" line weight; fall back to any valid line style for filled regions.
            ICollection<ElementId> validIds = FilledRegion.GetValidLineStyleIdsForFilledRegion(doc);
            if (validIds != null && validIds.Count > 0)
            {
                ElementId fallback = ElementId.InvalidElementId;
                foreach (ElementId id in validIds)
                {
                    if (id == null || id == ElementId.InvalidElementId) continue;
                    GraphicsStyle gs = doc.GetElement(id) as GraphicsStyle;
                    if (gs == null) continue;
                    string name = gs.Name ?? string.Empty;
                    if (string.Equals(name, "Medium Lines", StringComparison.OrdinalIgnoreCase))
                        return id;
                    if (fallback == ElementId.InvalidElementId &&
                        name.IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0)
                        fallback = id;
                }
                if (fallback != ElementId.InvalidElementId) return fallback;
                foreach (ElementId id in validIds)
                {
                    if (id != null && id != ElementId.InvalidElementId) return id;
                }
            }
            return GetFirstLineStyleId(doc);
        }

        /// <summary>
        /// Scans every GraphicsStyle whose category name contains "Line", returning an exact
        /// "Medium Lines" match, else a name containing "Medium", else the first one, else
        /// InvalidElementId.
        /// </summary>
        private static ElementId GetFirstLineStyleId(Document doc)
        {
            List<GraphicsStyle> allStyles = new FilteredElementCollector(doc)
                .OfClass(typeof(GraphicsStyle))
                .Cast<GraphicsStyle>()
                .Where(x => (x.Category?.Name ?? string.Empty).IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            foreach (GraphicsStyle gs in allStyles)
            {
                if (string.Equals(gs.Name ?? string.Empty, "Medium Lines", StringComparison.OrdinalIgnoreCase))
                    return gs.Id;
            }

            foreach (GraphicsStyle gs in allStyles)
            {
                if ((gs.Name ?? string.Empty).IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0)
                    return gs.Id;
            }

            GraphicsStyle first = allStyles.FirstOrDefault();
            return first == null ? ElementId.InvalidElementId : first.Id;
        }

        /// <summary>
        /// Pick any filled region type the document supports for duplication.
        /// </summary>
        private static FilledRegionType PickAnyFilledRegionType(Document doc)
        {
            var types = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .ToList();

            // Prefers a type whose name contains none of the listed prefixes, so duplicates are
            // made from a type not stamped by these commands; if all types match, the first type
            // is returned anyway, and null only when the document has none.
            return types.FirstOrDefault(x =>
                       {
                           string nm = x.Name ?? string.Empty;
                           return nm.IndexOf("GALROLIA_PAD_FND_V1_", StringComparison.OrdinalIgnoreCase) < 0 &&
                                  nm.IndexOf("AI_PAD_FND_V1_", StringComparison.OrdinalIgnoreCase) < 0 &&
                                  nm.IndexOf("AI_STRIP_FND_V2_", StringComparison.OrdinalIgnoreCase) < 0 &&
                                  nm.IndexOf("AI_STRIP_FOUNDATION", StringComparison.OrdinalIgnoreCase) < 0;
                       })
                ?? types.FirstOrDefault();
        }

        /// <summary>
        /// Returns the existing pad type by either accepted name, or duplicates a source type under
        /// the primary name; the fill pattern is reapplied on every run either way.
        /// </summary>
        private static FilledRegionType GetOrCreateSolidFilledRegionType(Document doc)
        {
            var collector = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .ToList();

            // Name comparison ignores case, so a type differing only in letter case is reused
            // instead of duplicated.
            var existing = collector.FirstOrDefault(x =>
                (x.Name != null &&
                 (string.Equals(x.Name, FilledTypeName, StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(x.Name, FilledTypeNameLegacy, StringComparison.OrdinalIgnoreCase))));
            if (existing != null)
            {
                EnsureCleanSolidFill(doc, existing);
                return existing;
            }

            FilledRegionType src = PickAnyFilledRegionType(doc);
            if (src == null) return null;

            // Duplicate is attempted only after the name lookup failed, so the new name is not
            // already taken by a filled-region type.
            var dup = src.Duplicate(FilledTypeName) as FilledRegionType;
            if (dup == null)
            {
                // Duplicate failure: reuse source with a solid fill.
                EnsureCleanSolidFill(doc, src);
                // In this branch the source type itself has its foreground pattern overwritten and
                // is used for the pad.
                return src;
            }

            EnsureCleanSolidFill(doc, dup);
            return dup;
        }

        /// <summary>
        /// Same find-or-duplicate flow as the solid type, but keyed per material, with the pattern
        /// taken from the material each time.
        /// </summary>
        private static FilledRegionType GetOrCreatePatternedType(Document doc, ElementId materialId)
        {
            // The two names are built the same way, so a type under either naming is found.
            string keyName = materialId == null || materialId == ElementId.InvalidElementId
                ? PatternedTypeDefaultName
                : PatternedTypePrefix + materialId.IntegerValue.ToString();
            string legacyKeyName = materialId == null || materialId == ElementId.InvalidElementId
                ? PatternedTypeDefaultNameLegacy
                : PatternedTypePrefixLegacy + materialId.IntegerValue.ToString();

            var collector = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .ToList();

            foreach (FilledRegionType existing in collector)
            {
                if (existing.Name != null &&
                    (string.Equals(existing.Name, keyName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(existing.Name, legacyKeyName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Apply material pattern every time to keep this type in sync.
                    ApplyMaterialColorPatternToFilledType(doc, existing, materialId);
                    return existing;
                }
            }

            FilledRegionType src = PickAnyFilledRegionType(doc);
            if (src == null) return null;

            var created = src.Duplicate(keyName) as FilledRegionType;
            if (created == null)
            {
                // Duplicate failure — apply pattern onto source instead.
                ApplyMaterialColorPatternToFilledType(doc, src, materialId);
                return src;
            }

            ApplyMaterialColorPatternToFilledType(doc, created, materialId);
            return created;
        }

        /// <summary>
        /// Sets the type's foreground pattern from the material's first usable drafting pattern;
        /// without material or usable pattern, or when assignment throws, EnsureCleanSolidFill is
        /// used instead.
        /// </summary>
        private static void ApplyMaterialColorPatternToFilledType(Document doc, FilledRegionType type, ElementId materialId)
        {
            if (type == null) return;

            ElementId solidPatternId = ElementId.InvalidElementId;

            if (materialId != null && materialId != ElementId.InvalidElementId)
            {
                Material mat = doc.GetElement(materialId) as Material;
                solidPatternId = GetMaterialSolidFillPatternId(doc, mat);
            }

            if (solidPatternId == ElementId.InvalidElementId)
            {
                EnsureCleanSolidFill(doc, type);
            }
            else
            {
                try { type.ForegroundPatternId = solidPatternId; }
                catch { EnsureCleanSolidFill(doc, type); }
            }

            // Guard: make sure a foreground pattern is set.
            try
            {
                // Last step: a type left with no foreground pattern gets the first solid fill
                // found, drafting-target preferred; errors are ignored.
                if (type.ForegroundPatternId == ElementId.InvalidElementId)
                {
                    ElementId fallback = GetFirstSolidFillPatternId(doc);
                    if (fallback != ElementId.InvalidElementId)
                        type.ForegroundPatternId = fallback;
                }
            }
            catch { /* optional */ }
        }

        /// <summary>
        /// Tries cut foreground, then cut background, then surface foreground; each must be a
        /// drafting-target pattern, otherwise InvalidElementId.
        /// </summary>
        private static ElementId GetMaterialSolidFillPatternId(Document doc, Material mat)
        {
            if (mat == null) return ElementId.InvalidElementId;

            // Cut pattern is the best semantic match for a 2D cut/profile region.
            ElementId id = FromFillPatternId(doc, mat.CutForegroundPatternId);
            if (id != ElementId.InvalidElementId) return id;

            id = FromFillPatternId(doc, mat.CutBackgroundPatternId);
            if (id != ElementId.InvalidElementId) return id;

            id = FromFillPatternId(doc, mat.SurfaceForegroundPatternId);
            return id;
        }

        /// <summary>
        /// Returns the id only when it names a FillPatternElement whose pattern target is Drafting;
        /// invalid ids, other element kinds, model-target patterns and read errors give
        /// InvalidElementId.
        /// </summary>
        private static ElementId FromFillPatternId(Document doc, ElementId patternId)
        {
            if (patternId == null || patternId == ElementId.InvalidElementId) return ElementId.InvalidElementId;
            FillPatternElement fpe = doc.GetElement(patternId) as FillPatternElement;
            if (fpe == null) return ElementId.InvalidElementId;
            try
            {
                FillPattern fp = fpe.GetFillPattern();
                if (fp.Target != FillPatternTarget.Drafting) return ElementId.InvalidElementId;
                return fpe.Id;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// Two passes over all fill patterns: first a solid fill with Drafting target, then any
        /// solid fill; patterns that throw on read are skipped.
        /// </summary>
        private static ElementId GetFirstSolidFillPatternId(Document doc)
        {
            var patterns = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .ToList();

            foreach (FillPatternElement fpe in patterns)
            {
                try
                {
                    FillPattern fp = fpe.GetFillPattern();
                    if (fp.Target == FillPatternTarget.Drafting && fp.IsSolidFill)
                        return fpe.Id;
                }
                catch { /* ignore */ }
            }

            foreach (FillPatternElement fpe in patterns)
            {
                try
                {
                    FillPattern fp = fpe.GetFillPattern();
                    if (fp.IsSolidFill) return fpe.Id;
                }
                catch { /* ignore */ }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Returns true when the pattern's target is Drafting; a null element or a read failure
        /// gives false.
        /// </summary>
        private static bool IsDraftingSolidFill(FillPatternElement patternElement)
        {
            if (patternElement == null) return false;

            try
            {
                FillPattern pattern = patternElement.GetFillPattern();
                return pattern.Target == FillPatternTarget.Drafting;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Name matching is a case-insensitive substring test, so any drafting pattern containing
        /// "Conc" or "Masonry" qualifies.
        /// </summary>
        private static bool IsConcreteOrMasonryDraftingPattern(FillPatternElement patternElement)
        {
            if (!IsDraftingSolidFill(patternElement)) return false;

            string name = patternElement.Name ?? string.Empty;
            return name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Conc", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("AR-CONC", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Masonry", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Picks the first concrete or masonry drafting pattern in collector order; once one is
        /// found the method returns after the assignment attempt, even if that attempt threw. Only
        /// when none exists does it use the first solid fill.
        /// </summary>
        private static void EnsureCleanSolidFill(Document doc, FilledRegionType type)
        {
            if (type == null) return;

            FillPatternElement patternElement = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(IsConcreteOrMasonryDraftingPattern);

            if (patternElement != null)
            {
                try
                {
                    type.ForegroundPatternId = patternElement.Id;
                }
                catch { /* ignore */ }
                return;
            }

            // Fallback: first solid fill pattern, drafting preferred
            ElementId fallbackId = GetFirstSolidFillPatternId(doc);
            if (fallbackId != null && fallbackId != ElementId.InvalidElementId)
            {
                try
                {
                    type.ForegroundPatternId = fallbackId;
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Writes the value to the instance Comments parameter when present and writable; a
        /// read-only or missing parameter, or any exception, leaves the element unchanged.
        /// </summary>
        private static void SetMarkValue(Element element, string value)
        {
            if (element == null) return;
            try
            {
                Parameter p = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p != null && !p.IsReadOnly) p.Set(value);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Revit's internal length unit is the foot (304.8 mm), so 800 mm becomes 800 / 304.8 =
        /// 2.6247 ft.
        /// </summary>
        private static double MMToFeet(double mm) => mm / 304.8;

        /// <summary>
        /// Limits interactive picking to structural column family instances; AllowReference accepts
        /// every reference, so only the element test filters.
        /// </summary>
        private class StructuralColumnSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                FamilyInstance fi = elem as FamilyInstance;
                return fi != null && IsStructuralColumn(fi);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return true;
            }
        }
    }
}
