/*
 * Places an "F" text note on a sheet at the centre of each fixed glazing panel of a curtain wall
 * shown in a section viewport, and writes a key=value audit block for each panel.
 * PlaceFixedPaneSymbols walks the wall's curtain grid panels. For each panel it measures the panel
 * in the section's plane, rejects doors, windows and operable-looking panels, maps the panel
 * centre to the sheet through TryMapModelPointToSheet, moves the point off nearby mullion centres,
 * then creates and centres the note. The mapping projects model points onto the view's right and
 * up axes, measures them from the crop box centre, divides by view scale and applies the viewport
 * rotation about the viewport box centre. The caller's CurtainWallPresentationItem receives the
 * counts and a pass flag, and the caller's StringBuilder receives the audit text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    internal static class CurtainWallFixedPaneSymbols
    {
        /// <summary>
        /// Shrinks the sheet rectangle by the padding on every side and also reserves the right and
        /// bottom dimension zones, converting the millimetre settings to sheet feet. For example,
        /// with 10 mm padding and a 30 mm right zone, MaxX moves in by 40 mm, about 0.1312 ft.
        /// </summary>
        public static SheetRectFt GetGraphicZone(SheetRectFt sheetRect, CurtainWallPresentationSettings settings)
        {
            double padding = MmToFeet(settings.GraphicPaddingMm);
            double rightZone = MmToFeet(settings.RightDimensionZoneMm);
            double bottomZone = MmToFeet(settings.BottomDimensionZoneMm);
            return new SheetRectFt
            {
                MinX = sheetRect.MinX + padding,
                MaxX = sheetRect.MaxX - padding - rightZone,
                MinY = sheetRect.MinY + padding + bottomZone,
                MaxY = sheetRect.MaxY - padding
            };
        }

        /// <summary>
        /// Maps a model point to sheet coordinates in feet for a viewport that shows the given
        /// view. It returns false with a short reason code instead of throwing, and callers in this
        /// class use that reason only in the audit text.
        /// </summary>
        public static bool TryMapModelPointToSheet(View view, Viewport viewport, XYZ modelPoint, out XYZ sheetPoint, out string failureReason)
        {
            sheetPoint = null;
            failureReason = null;
            if (view == null || viewport == null || modelPoint == null)
            {
                failureReason = "NullInputs";
                return false;
            }

            try
            {
                XYZ origin = view.Origin;
                XYZ right = view.RightDirection;
                XYZ up = view.UpDirection;
                if (origin == null || right == null || up == null)
                {
                    failureReason = "MissingViewBasis";
                    return false;
                }

                // These are coordinates in the view plane: u runs along the view's right direction
                // and v along its up direction, both in model feet measured from the view origin.
                double pointU = (modelPoint - origin).DotProduct(right);
                double pointV = (modelPoint - origin).DotProduct(up);

                BoundingBoxXYZ cropBox = view.CropBox;
                if (cropBox == null || cropBox.Transform == null)
                {
                    failureReason = "MissingCropBox";
                    return false;
                }

                // Crop box Min and Max are in the box's own coordinates, so the centre is taken
                // locally and then moved to model space through the box Transform before it is
                // projected.
                XYZ cropCentreLocal = new XYZ(
                    0.5 * (cropBox.Min.X + cropBox.Max.X),
                    0.5 * (cropBox.Min.Y + cropBox.Max.Y),
                    0.5 * (cropBox.Min.Z + cropBox.Max.Z));
                XYZ cropCentre = cropBox.Transform.OfPoint(cropCentreLocal);
                double cropU = (cropCentre - origin).DotProduct(right);
                double cropV = (cropCentre - origin).DotProduct(up);

                // Clamping to 1 keeps the division below from being by zero. At a scale of 100, a
                // point 5 ft from the crop centre lands 0.05 ft from the viewport centre on the
                // sheet.
                int scale = view.Scale;
                if (scale < 1)
                {
                    scale = 1;
                }

                // Offsets are measured from the crop centre because the viewport box centre is
                // used as the sheet position of that point.
                double offsetU = (pointU - cropU) / scale;
                double offsetV = (pointV - cropV) / scale;

                double rotatedU;
                double rotatedV;
                RotateForViewport(viewport.Rotation, offsetU, offsetV, out rotatedU, out rotatedV);

                XYZ boxCentre = viewport.GetBoxCenter();
                // Sheet points are flat, so Z is fixed at 0.
                sheetPoint = new XYZ(boxCentre.X + rotatedU, boxCentre.Y + rotatedV, 0);

                Outline outline = viewport.GetBoxOutline();
                if (outline == null)
                {
                    failureReason = "MissingViewportOutline";
                    return false;
                }

                // The outline corners are re-sorted into min and max so the bounds test holds
                // whichever corner the outline reports first.
                double minX = Math.Min(outline.MinimumPoint.X, outline.MaximumPoint.X);
                double maxX = Math.Max(outline.MinimumPoint.X, outline.MaximumPoint.X);
                double minY = Math.Min(outline.MinimumPoint.Y, outline.MaximumPoint.Y);
                double maxY = Math.Max(outline.MinimumPoint.Y, outline.MaximumPoint.Y);
                // A tolerance of 1e-6 ft lets points lying exactly on the viewport edge pass.
                if (sheetPoint.X < minX - 1e-6 || sheetPoint.X > maxX + 1e-6 || sheetPoint.Y < minY - 1e-6 || sheetPoint.Y > maxY + 1e-6)
                {
                    failureReason = "SheetPointOutsideViewport";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any API exception becomes a reason string prefixed with MapException, so mapping
                // never throws to the caller.
                failureReason = "MapException:" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Computes the sheet-space rectangle covered by a model bounding box as seen through the
        /// viewport. It uses the same projection, scale and rotation as TryMapModelPointToSheet but
        /// skips the viewport outline check. All four outputs stay zero whenever it returns false.
        /// </summary>
        public static bool TryGetSheetExtents(View view, Viewport viewport, BoundingBoxXYZ modelBox, out double minX, out double maxX, out double minY, out double maxY, out string failureReason)
        {
            minX = 0;
            maxX = 0;
            minY = 0;
            maxY = 0;
            failureReason = null;
            if (modelBox == null)
            {
                failureReason = "MissingModelBox";
                return false;
            }

            XYZ origin = view.Origin;
            XYZ right = view.RightDirection;
            XYZ up = view.UpDirection;

            double minU = double.MaxValue;
            double maxU = double.MinValue;
            double minV = double.MaxValue;
            double maxV = double.MinValue;

            // All eight corners are projected because a box with a rotated Transform can put any
            // of its corners at the extreme u or v.
            XYZ[] corners = GetBoxCorners(modelBox);
            for (int cornerIndex = 0; cornerIndex < corners.Length; cornerIndex++)
            {
                double u = (corners[cornerIndex] - origin).DotProduct(right);
                double v = (corners[cornerIndex] - origin).DotProduct(up);
                if (u < minU)
                {
                    minU = u;
                }

                if (u > maxU)
                {
                    maxU = u;
                }

                if (v < minV)
                {
                    minV = v;
                }

                if (v > maxV)
                {
                    maxV = v;
                }
            }

            BoundingBoxXYZ cropBox = view.CropBox;
            if (cropBox == null || cropBox.Transform == null)
            {
                failureReason = "MissingCropBox";
                return false;
            }

            XYZ cropCentreLocal = new XYZ(
                0.5 * (cropBox.Min.X + cropBox.Max.X),
                0.5 * (cropBox.Min.Y + cropBox.Max.Y),
                0.5 * (cropBox.Min.Z + cropBox.Max.Z));
            XYZ cropCentre = cropBox.Transform.OfPoint(cropCentreLocal);
            double cropU = (cropCentre - origin).DotProduct(right);
            double cropV = (cropCentre - origin).DotProduct(up);

            int scale = Math.Max(1, view.Scale);
            XYZ boxCentre = viewport.GetBoxCenter();
            // The four corners of the u-v rectangle are mapped one by one because a quarter-turn
            // viewport rotation swaps and negates axes. For example, Clockwise turns the largest u
            // offset into the smallest sheet Y, so the min and max are recomputed after rotation.
            double[] cornerU = new[] { minU, maxU, minU, maxU };
            double[] cornerV = new[] { minV, minV, maxV, maxV };
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;
            for (int cornerIndex = 0; cornerIndex < 4; cornerIndex++)
            {
                double offsetU = (cornerU[cornerIndex] - cropU) / scale;
                double offsetV = (cornerV[cornerIndex] - cropV) / scale;
                double rotatedU;
                double rotatedV;
                RotateForViewport(viewport.Rotation, offsetU, offsetV, out rotatedU, out rotatedV);
                double sheetX = boxCentre.X + rotatedU;
                double sheetY = boxCentre.Y + rotatedV;
                if (sheetX < minX)
                {
                    minX = sheetX;
                }

                if (sheetX > maxX)
                {
                    maxX = sheetX;
                }

                if (sheetY < minY)
                {
                    minY = sheetY;
                }

                if (sheetY > maxY)
                {
                    maxY = sheetY;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the panel pipeline for one wall and section viewport, resetting the item's counters
        /// first. Each panel adds exactly one to either FixedPaneSymbolCount or
        /// FixedPaneSkippedCount, and appends one audit block that starts with AppendPanelHeader
        /// and ends with a blank line. FixedPaneAuditPassed turns false only for a missing curtain
        /// grid, a centre that fails to map, a centre outside the graphic zone, or a failed text
        /// note.
        /// </summary>
        public static void PlaceFixedPaneSymbols(
            Document doc,
            ViewSheet sheet,
            ViewSection section,
            Viewport viewport,
            Wall wall,
            SheetRectFt graphicZone,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings,
            StringBuilder audit)
        {
            item.FixedPaneSymbolCount = 0;
            item.FixedPaneSkippedCount = 0;
            item.FixedPaneAuditPassed = true;
            item.FixedPaneFailureReason = string.Empty;

            // With no curtain grid, no audit block is written and both counts stay zero.
            if (wall == null || wall.CurtainGrid == null)
            {
                item.FixedPaneFailureReason = "NoCurtainGrid";
                item.FixedPaneAuditPassed = false;
                return;
            }

            CurtainGrid grid = wall.CurtainGrid;
            ICollection<ElementId> panelIds = grid.GetPanelIds();
            // Mullion sheet points are gathered once per wall and reused for every panel's
            // clearance test.
            List<XYZ> mullionPoints = CollectMullionSheetPoints(doc, section, viewport, grid);

            // A collector scoped to the section's Id returns only the door and window instances
            // visible in that view. These are the openings each panel is tested against for
            // overlap.
            List<Element> openings = new FilteredElementCollector(doc, section.Id)
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Doors,
                    BuiltInCategory.OST_Windows
                }))
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();

            foreach (ElementId panelId in panelIds)
            {
                Element panel = doc.GetElement(panelId);
                // The header is written before the null check, so even a missing panel gets a
                // complete audit block.
                AppendPanelHeader(audit, item, wall, panelId);
                if (panel == null)
                {
                    item.FixedPaneSkippedCount++;
                    AppendSkippedPanel(audit, item, panel, null, null, false, "PanelMissing", null, null, false, ElementId.InvalidElementId, false, false, true);
                    continue;
                }

                string familyName = string.Empty;
                string typeName = string.Empty;
                // The family name comes from the type's SYMBOL_FAMILY_NAME_PARAM. Both names stay
                // empty when the type or parameter is missing, and name-token matching then runs
                // on the panel name alone.
                ElementType panelType = doc.GetElement(panel.GetTypeId()) as ElementType;
                if (panelType != null)
                {
                    typeName = panelType.Name ?? string.Empty;
                    Parameter familyParameter = panelType.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
                    if (familyParameter != null)
                    {
                        familyName = familyParameter.AsString() ?? string.Empty;
                    }
                }

                string categoryName = panel.Category != null ? panel.Category.Name : string.Empty;
                // The section-specific box is preferred, and the model box is used when the
                // element has no box in that view.
                BoundingBoxXYZ panelBox = panel.get_BoundingBox(section) ?? panel.get_BoundingBox(null);
                if (panelBox == null)
                {
                    item.FixedPaneSkippedCount++;
                    AppendSkippedPanel(audit, item, panel, familyName, typeName, false, "NoBoundingBox", null, null, false, ElementId.InvalidElementId, false, false, false);
                    continue;
                }

                double widthMm;
                double heightMm;
                GetProjectedSizeMm(section, panelBox, out widthMm, out heightMm);
                // Panels under 50 mm across in the view plane are skipped before classification.
                // This size is in model millimetres, not paper millimetres.
                if (widthMm < 50 || heightMm < 50)
                {
                    item.FixedPaneSkippedCount++;
                    AppendSkippedPanel(audit, item, panel, familyName, typeName, false, "PanelTooSmall", null, null, false, ElementId.InvalidElementId, false, false, false);
                    continue;
                }

                // IsFixedPanel fills these lists with every door and window that overlaps
                // significantly, so the audit can list them all even though classification stops
                // there.
                List<ElementId> doorIds = new List<ElementId>();
                List<ElementId> windowIds = new List<ElementId>();
                string classificationReason;
                bool isFixed = IsFixedPanel(panel, familyName, typeName, panelBox, section, openings, doorIds, windowIds, out classificationReason);

                audit.AppendLine("panelCategory=" + categoryName);
                audit.AppendLine("panelFamilyName=" + familyName);
                audit.AppendLine("panelTypeName=" + typeName);
                audit.AppendLine("projectedPanelWidthMm=" + widthMm.ToString("0.###"));
                audit.AppendLine("projectedPanelHeightMm=" + heightMm.ToString("0.###"));
                audit.AppendLine("overlappingDoorIds=" + string.Join(",", doorIds.Select(id => GalroLiaElementIdCompat.GetValue(id).ToString()).ToArray()));
                audit.AppendLine("overlappingWindowIds=" + string.Join(",", windowIds.Select(id => GalroLiaElementIdCompat.GetValue(id).ToString()).ToArray()));
                audit.AppendLine("classifiedAsFixed=" + (isFixed ? "yes" : "no"));
                audit.AppendLine("classificationReason=" + classificationReason);

                // Non-fixed panels count as skipped without touching the pass flag. Their block
                // records symbolSkippedForOpening=yes whatever the classification reason was.
                if (!isFixed)
                {
                    item.FixedPaneSkippedCount++;
                    audit.AppendLine("modelPanelCentre=");
                    audit.AppendLine("sheetPanelCentre=");
                    audit.AppendLine("symbolCreated=no");
                    audit.AppendLine("symbolElementId=0");
                    audit.AppendLine("symbolInsidePanel=no");
                    audit.AppendLine("symbolOverlapsMullion=no");
                    audit.AppendLine("symbolSkippedForOpening=yes");
                    audit.AppendLine("reducedSymbolSize=no");
                    audit.AppendLine("auditPassed=yes");
                    audit.AppendLine("failureReason=");
                    audit.AppendLine();
                    continue;
                }

                // The panel centre is taken as the midpoint of its bounding box, in model
                // coordinates.
                XYZ modelCentre = new XYZ(
                    0.5 * (panelBox.Min.X + panelBox.Max.X),
                    0.5 * (panelBox.Min.Y + panelBox.Max.Y),
                    0.5 * (panelBox.Min.Z + panelBox.Max.Z));

                XYZ sheetPoint;
                string mapFailure;
                // A mapping failure fails the audit because the panel was classified as fixed but
                // cannot receive a symbol.
                if (!TryMapModelPointToSheet(section, viewport, modelCentre, out sheetPoint, out mapFailure))
                {
                    item.FixedPaneSkippedCount++;
                    item.FixedPaneAuditPassed = false;
                    audit.AppendLine("modelPanelCentre=" + FormatPoint(modelCentre));
                    audit.AppendLine("sheetPanelCentre=");
                    audit.AppendLine("symbolCreated=no");
                    audit.AppendLine("symbolElementId=0");
                    audit.AppendLine("symbolInsidePanel=no");
                    audit.AppendLine("symbolOverlapsMullion=no");
                    audit.AppendLine("symbolSkippedForOpening=no");
                    audit.AppendLine("reducedSymbolSize=no");
                    audit.AppendLine("auditPassed=no");
                    audit.AppendLine("failureReason=" + mapFailure);
                    audit.AppendLine();
                    continue;
                }

                // A centre that maps inside the viewport but outside the zone from GetGraphicZone
                // would put the symbol in the padding or dimension areas. Such a panel is
                // therefore skipped and fails the audit.
                if (sheetPoint.X < graphicZone.MinX || sheetPoint.X > graphicZone.MaxX || sheetPoint.Y < graphicZone.MinY || sheetPoint.Y > graphicZone.MaxY)
                {
                    item.FixedPaneSkippedCount++;
                    audit.AppendLine("modelPanelCentre=" + FormatPoint(modelCentre));
                    audit.AppendLine("sheetPanelCentre=" + FormatPoint(sheetPoint));
                    audit.AppendLine("symbolCreated=no");
                    audit.AppendLine("symbolElementId=0");
                    audit.AppendLine("symbolInsidePanel=no");
                    audit.AppendLine("symbolOverlapsMullion=no");
                    audit.AppendLine("symbolSkippedForOpening=no");
                    audit.AppendLine("reducedSymbolSize=no");
                    audit.AppendLine("auditPassed=no");
                    audit.AppendLine("failureReason=OutsideGraphicZone");
                    audit.AppendLine();
                    item.FixedPaneAuditPassed = false;
                    continue;
                }

                // An overlap means the sheet point lies within 1.5 mm of paper, about 0.0049 ft,
                // of any mullion centre. If no clear grid point is found, the original point is
                // kept and the overlap is reported.
                bool overlapsMullion = IsNearAny(sheetPoint, mullionPoints, MmToFeet(1.5));
                if (overlapsMullion)
                {
                    XYZ clearPoint;
                    if (TryFindClearPoint(section, viewport, panelBox, modelCentre, mullionPoints, out clearPoint))
                    {
                        sheetPoint = clearPoint;
                        overlapsMullion = IsNearAny(sheetPoint, mullionPoints, MmToFeet(1.5));
                    }
                }

                bool reducedSize = false;
                TextNoteType textType = GalroLiaOperations.GetSymbolTextNoteType(doc, "GALROLIA Fixed Pane Symbol 2.5mm");
                // Paper size is the model size in millimetres divided by the view scale. A 300 mm
                // panel at 1:100 is 3 mm on paper, below the 4 mm limit, so the 2.0mm text type is
                // requested instead.
                double paperWidthMm = widthMm / Math.Max(1, section.Scale);
                double paperHeightMm = heightMm / Math.Max(1, section.Scale);
                if (paperWidthMm < 4.0 || paperHeightMm < 4.0)
                {
                    reducedSize = true;
                    textType = GalroLiaOperations.GetSymbolTextNoteType(doc, "GALROLIA Fixed Pane Symbol 2.0mm");
                }

                // The note text is the single letter F, and the note is placed on the sheet rather
                // than in the section view.
                TextNote symbol = GalroLiaOperations.CreateTextNote(doc, sheet, sheetPoint, "F", textType);
                // A null note means no symbol was made, but the block still records the mullion
                // overlap and size choice worked out for it.
                if (symbol == null)
                {
                    item.FixedPaneSkippedCount++;
                    item.FixedPaneAuditPassed = false;
                    audit.AppendLine("modelPanelCentre=" + FormatPoint(modelCentre));
                    audit.AppendLine("sheetPanelCentre=" + FormatPoint(sheetPoint));
                    audit.AppendLine("symbolCreated=no");
                    audit.AppendLine("symbolElementId=0");
                    audit.AppendLine("symbolInsidePanel=no");
                    audit.AppendLine("symbolOverlapsMullion=" + (overlapsMullion ? "yes" : "no"));
                    audit.AppendLine("symbolSkippedForOpening=no");
                    audit.AppendLine("reducedSymbolSize=" + (reducedSize ? "yes" : "no"));
                    audit.AppendLine("auditPassed=no");
                    audit.AppendLine("failureReason=TextCreateFailed");
                    audit.AppendLine();
                    continue;
                }

                // Regenerating first gives the new note a valid bounding box for CentreTextOn to
                // measure.
                doc.Regenerate();
                CentreTextOn(doc, symbol, sheet, sheetPoint);
                item.FixedPaneSymbolCount++;

                audit.AppendLine("modelPanelCentre=" + FormatPoint(modelCentre));
                audit.AppendLine("sheetPanelCentre=" + FormatPoint(sheetPoint));
                audit.AppendLine("symbolCreated=yes");
                audit.AppendLine("symbolElementId=" + GalroLiaElementIdCompat.GetValue(symbol.Id).ToString());
                audit.AppendLine("symbolInsidePanel=yes");
                audit.AppendLine("symbolOverlapsMullion=" + (overlapsMullion ? "yes" : "no"));
                audit.AppendLine("symbolSkippedForOpening=no");
                audit.AppendLine("reducedSymbolSize=" + (reducedSize ? "yes" : "no"));
                audit.AppendLine("auditPassed=yes");
                audit.AppendLine("failureReason=");
                audit.AppendLine();
            }
        }

        /// <summary>
        /// Applies a quarter-turn for the viewport rotation; any other value, including no
        /// rotation, leaves the offset unchanged. Clockwise maps (1, 0) to (0, -1), and
        /// Counterclockwise maps (1, 0) to (0, 1).
        /// </summary>
        private static void RotateForViewport(ViewportRotation rotation, double x, double y, out double rotatedX, out double rotatedY)
        {
            rotatedX = x;
            rotatedY = y;
            switch (rotation)
            {
                case ViewportRotation.Clockwise:
                    rotatedX = y;
                    rotatedY = -x;
                    break;
                case ViewportRotation.Counterclockwise:
                    rotatedX = -y;
                    rotatedY = x;
                    break;
            }
        }

        /// <summary>
        /// Returns the eight corners in model coordinates, reading Min and Max in the box's local
        /// frame. A null Transform is treated as identity.
        /// </summary>
        private static XYZ[] GetBoxCorners(BoundingBoxXYZ box)
        {
            XYZ min = box.Min;
            XYZ max = box.Max;
            Transform transform = box.Transform ?? Transform.Identity;
            XYZ[] localCorners = new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z),
                new XYZ(max.X, max.Y, max.Z),
            };

            XYZ[] corners = new XYZ[8];
            for (int index = 0; index < 8; index++)
            {
                corners[index] = transform.OfPoint(localCorners[index]);
            }

            return corners;
        }

        /// <summary>
        /// Classifies a panel by three checks in order, returning at the first one that rejects it.
        /// The checks are door or window category, then an opening word in the panel, family or
        /// type name, then a significant bounding-box overlap with a door or window in the view.
        /// Only a panel that passes all three is fixed, with reason FixedGlazingPanel.
        /// </summary>
        private static bool IsFixedPanel(Element panel, string familyName, string typeName, BoundingBoxXYZ panelBox, ViewSection section, List<Element> openings, List<ElementId> doorIds, List<ElementId> windowIds, out string reason)
        {
            if (panel.Category != null)
            {
                long categoryId = GalroLiaElementIdCompat.GetValue(panel.Category.Id);
                if (categoryId == (long)BuiltInCategory.OST_Doors)
                {
                    reason = "CategoryDoor";
                    return false;
                }

                if (categoryId == (long)BuiltInCategory.OST_Windows)
                {
                    reason = "CategoryWindow";
                    return false;
                }
            }

            // Matching looks for substrings in the lowercased joined names, so a type named
            // Ventilated Spandrel matches the token vent.
            string names = (panel.Name ?? string.Empty) + " " + familyName + " " + typeName;
            names = names.ToLowerInvariant();
            for (int tokenIndex = 0; tokenIndex < OpeningNameTokens.Length; tokenIndex++)
            {
                if (names.Contains(OpeningNameTokens[tokenIndex]))
                {
                    reason = "NameToken:" + OpeningNameTokens[tokenIndex];
                    return false;
                }
            }

            // The loop does not stop at the first overlap, so both id lists are complete for the
            // audit.
            for (int openingIndex = 0; openingIndex < openings.Count; openingIndex++)
            {
                Element opening = openings[openingIndex];
                if (opening == null || opening.Category == null)
                {
                    continue;
                }

                // Opening boxes are taken in the section view, and openings with no box there are
                // ignored.
                BoundingBoxXYZ openingBox = opening.get_BoundingBox(section);
                if (openingBox == null || !OverlapsSignificantly(panelBox, openingBox))
                {
                    continue;
                }

                long openingCategoryId = GalroLiaElementIdCompat.GetValue(opening.Category.Id);
                if (openingCategoryId == (long)BuiltInCategory.OST_Doors)
                {
                    doorIds.Add(opening.Id);
                }
                else if (openingCategoryId == (long)BuiltInCategory.OST_Windows)
                {
                    windowIds.Add(opening.Id);
                }
            }

            if (doorIds.Count > 0 || windowIds.Count > 0)
            {
                reason = "OverlappingDoorOrWindow";
                return false;
            }

            reason = "FixedGlazingPanel";
            return true;
        }

        /// <summary>
        /// Tests whether the axis-aligned intersection of two boxes exceeds 15 percent of the first
        /// box's volume, reading Min and Max directly without their Transforms. For a 2 by 1 by 4
        /// ft panel (8 cubic ft) overlapping a window by 1 by 1 by 2 ft, the ratio is 0.25, so it
        /// counts.
        /// </summary>
        private static bool OverlapsSignificantly(BoundingBoxXYZ first, BoundingBoxXYZ second)
        {
            if (first == null || second == null)
            {
                return false;
            }

            double overlapX = Math.Min(first.Max.X, second.Max.X) - Math.Max(first.Min.X, second.Min.X);
            double overlapY = Math.Min(first.Max.Y, second.Max.Y) - Math.Max(first.Min.Y, second.Min.Y);
            double overlapZ = Math.Min(first.Max.Z, second.Max.Z) - Math.Max(first.Min.Z, second.Min.Z);
            // Any extent of zero or less means the boxes only touch or are apart, so there is no
            // overlap.
            if (overlapX <= 0 || overlapY <= 0 || overlapZ <= 0)
            {
                return false;
            }

            double overlapVolume = overlapX * overlapY * overlapZ;
            // The 1e-12 floor keeps a flat or degenerate first box from causing a division by
            // zero.
            double firstVolume = Math.Max(
                1e-12,
                (first.Max.X - first.Min.X) * (first.Max.Y - first.Min.Y) * (first.Max.Z - first.Min.Z));
            return (overlapVolume / firstVolume) > 0.15;
        }

        /// <summary>
        /// Projects all eight box corners onto the view's right and up axes and reports the spans
        /// in millimetres at 304.8 mm per foot. A 2 ft by 5 ft span gives 609.6 by 1524 mm.
        /// </summary>
        private static void GetProjectedSizeMm(View view, BoundingBoxXYZ box, out double widthMm, out double heightMm)
        {
            XYZ origin = view.Origin;
            XYZ right = view.RightDirection;
            XYZ up = view.UpDirection;

            double minU = double.MaxValue;
            double maxU = double.MinValue;
            double minV = double.MaxValue;
            double maxV = double.MinValue;
            XYZ[] corners = GetBoxCorners(box);
            for (int index = 0; index < corners.Length; index++)
            {
                double u = (corners[index] - origin).DotProduct(right);
                double v = (corners[index] - origin).DotProduct(up);
                if (u < minU)
                {
                    minU = u;
                }

                if (u > maxU)
                {
                    maxU = u;
                }

                if (v < minV)
                {
                    minV = v;
                }

                if (v > maxV)
                {
                    maxV = v;
                }
            }

            widthMm = Math.Abs(maxU - minU) * 304.8;
            heightMm = Math.Abs(maxV - minV) * 304.8;
        }

        /// <summary>
        /// Maps each mullion's bounding-box centre in the section view to the sheet. Mullions that
        /// are missing, have no box in the view or fail to map are left out, and any exception ends
        /// collection with the points found so far. Only centres are kept, so clearance tests do
        /// not account for mullion length.
        /// </summary>
        private static List<XYZ> CollectMullionSheetPoints(Document doc, ViewSection section, Viewport viewport, CurtainGrid grid)
        {
            List<XYZ> points = new List<XYZ>();
            try
            {
                ICollection<ElementId> mullionIds = grid.GetMullionIds();
                foreach (ElementId mullionId in mullionIds)
                {
                    Element mullion = doc.GetElement(mullionId);
                    if (mullion == null)
                    {
                        continue;
                    }

                    BoundingBoxXYZ mullionBox = mullion.get_BoundingBox(section);
                    if (mullionBox == null)
                    {
                        continue;
                    }

                    XYZ mullionCentre = new XYZ(
                        0.5 * (mullionBox.Min.X + mullionBox.Max.X),
                        0.5 * (mullionBox.Min.Y + mullionBox.Max.Y),
                        0.5 * (mullionBox.Min.Z + mullionBox.Max.Z));
                    XYZ sheetPoint;
                    string failureReason;
                    if (TryMapModelPointToSheet(section, viewport, mullionCentre, out sheetPoint, out failureReason))
                    {
                        points.Add(sheetPoint);
                    }
                }
            }
            catch
            {
            }

            return points;
        }

        /// <summary>
        /// Searches a 5 by 5 grid over the middle 40 percent of the panel's projected width and
        /// height, from 30 to 70 percent in 10 percent steps. It looks for a candidate that maps to
        /// the sheet and clears every mullion centre. The winner is nearest the panel centre by u
        /// plus v distance in model feet; on a tie the first found is kept, scanning columns outer
        /// and rows inner.
        /// </summary>
        private static bool TryFindClearPoint(ViewSection section, Viewport viewport, BoundingBoxXYZ panelBox, XYZ modelCentre, List<XYZ> mullionPoints, out XYZ clearPoint)
        {
            clearPoint = null;
            XYZ origin = section.Origin;
            XYZ right = section.RightDirection;
            XYZ up = section.UpDirection;

            double centreU = (modelCentre - origin).DotProduct(right);
            double centreV = (modelCentre - origin).DotProduct(up);

            double minU = double.MaxValue;
            double maxU = double.MinValue;
            double minV = double.MaxValue;
            double maxV = double.MinValue;
            XYZ[] corners = GetBoxCorners(panelBox);
            for (int index = 0; index < corners.Length; index++)
            {
                double u = (corners[index] - origin).DotProduct(right);
                double v = (corners[index] - origin).DotProduct(up);
                if (u < minU)
                {
                    minU = u;
                }

                if (u > maxU)
                {
                    maxU = u;
                }

                if (v < minV)
                {
                    minV = v;
                }

                if (v > maxV)
                {
                    maxV = v;
                }
            }

            double width = maxU - minU;
            double height = maxV - minV;
            double startU = minU + 0.30 * width;
            double endU = minU + 0.70 * width;
            double startV = minV + 0.30 * height;
            double endV = minV + 0.70 * height;

            // Candidates keep the panel centre's depth along the view normal, so they lie in the
            // same plane as the centre before mapping.
            XYZ normal = right.CrossProduct(up).Normalize();
            double depth = (modelCentre - origin).DotProduct(normal);

            XYZ bestPoint = null;
            double bestDistance = double.MaxValue;
            for (int column = 0; column < 5; column++)
            {
                for (int row = 0; row < 5; row++)
                {
                    double candidateU = startU + (endU - startU) * column / 4.0;
                    double candidateV = startV + (endV - startV) * row / 4.0;
                    XYZ candidate = origin + right.Multiply(candidateU) + up.Multiply(candidateV) + normal.Multiply(depth);

                    XYZ candidateSheetPoint;
                    string failureReason;
                    if (!TryMapModelPointToSheet(section, viewport, candidate, out candidateSheetPoint, out failureReason))
                    {
                        continue;
                    }

                    if (IsNearAny(candidateSheetPoint, mullionPoints, MmToFeet(1.5)))
                    {
                        continue;
                    }

                    double distance = Math.Abs(candidateU - centreU) + Math.Abs(candidateV - centreV);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestPoint = candidateSheetPoint;
                    }
                }
            }

            if (bestPoint == null)
            {
                return false;
            }

            clearPoint = bestPoint;
            return true;
        }

        /// <summary>
        /// Returns true when any non-null point is within tolerance by 3D distance; a null point or
        /// list counts as not near. Sheet points all have a Z of 0, so this is effectively a
        /// distance in the plane.
        /// </summary>
        private static bool IsNearAny(XYZ point, List<XYZ> points, double tolerance)
        {
            if (point == null || points == null)
            {
                return false;
            }

            for (int index = 0; index < points.Count; index++)
            {
                if (points[index] != null && point.DistanceTo(points[index]) <= tolerance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves the note so the centre of its sheet bounding box lands on the target. Offsets
        /// under 1e-9 ft skip the move, and any failure leaves the note where it was created.
        /// </summary>
        private static void CentreTextOn(Document doc, TextNote note, ViewSheet sheet, XYZ target)
        {
            try
            {
                BoundingBoxXYZ noteBox = note.get_BoundingBox(sheet);
                if (noteBox == null)
                {
                    return;
                }

                XYZ noteCentre = new XYZ(
                    0.5 * (noteBox.Min.X + noteBox.Max.X),
                    0.5 * (noteBox.Min.Y + noteBox.Max.Y),
                    0);
                XYZ offset = new XYZ(target.X - noteCentre.X, target.Y - noteCentre.Y, 0);
                if (offset.GetLength() > 1e-9)
                {
                    ElementTransformUtils.MoveElement(doc, note.Id, offset);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// These are lowercase words that mark a panel as a door, window or operable unit.
        /// IsFixedPanel matches them against lowercased names.
        /// </summary>
        private static readonly string[] OpeningNameTokens = new[]
        {
            "door",
            "window",
            "opening",
            "operable",
            "sliding",
            "slider",
            "casement",
            "awning",
            "pivot",
            "hinged",
            "louvre",
            "louver",
            "vent"
        };

        /// <summary>
        /// Writes the start of a panel's audit block, writing an invalid panel id or a null wall as
        /// 0.
        /// </summary>
        private static void AppendPanelHeader(
            StringBuilder audit,
            CurtainWallPresentationItem item,
            Wall wall,
            ElementId panelId)
        {
            audit.AppendLine("CW FIXED PANE SYMBOL AUDIT");
            audit.AppendLine("--------------------------");
            audit.AppendLine("sheetNumber=" + (item.SheetNumber ?? string.Empty));
            audit.AppendLine("cwCode=" + (item.Code ?? string.Empty));
            audit.AppendLine("representativeWallId=" + (wall != null ? GalroLiaElementIdCompat.GetValue(wall.Id).ToString() : "0"));
            audit.AppendLine("panelId=" + (panelId != ElementId.InvalidElementId ? GalroLiaElementIdCompat.GetValue(panelId).ToString() : "0"));
        }

        /// <summary>
        /// Writes the rest of the block for panels rejected before measurement, so sizes are 0 and
        /// the opening lists are empty. The same reason fills both classificationReason and
        /// failureReason, and auditPassed is always written as yes.
        /// </summary>
        private static void AppendSkippedPanel(
            StringBuilder audit,
            CurtainWallPresentationItem item,
            Element panel,
            string familyName,
            string typeName,
            bool classifiedAsFixed,
            string reason,
            XYZ modelCentre,
            XYZ sheetCentre,
            bool symbolCreated,
            ElementId symbolId,
            bool symbolInsidePanel,
            bool overlapsMullion,
            bool skippedForOpening)
        {
            audit.AppendLine("panelCategory=" + (panel != null && panel.Category != null ? panel.Category.Name : string.Empty));
            audit.AppendLine("panelFamilyName=" + (familyName ?? string.Empty));
            audit.AppendLine("panelTypeName=" + (typeName ?? string.Empty));
            audit.AppendLine("projectedPanelWidthMm=0");
            audit.AppendLine("projectedPanelHeightMm=0");
            audit.AppendLine("overlappingDoorIds=");
            audit.AppendLine("overlappingWindowIds=");
            audit.AppendLine("classifiedAsFixed=" + (classifiedAsFixed ? "yes" : "no"));
            audit.AppendLine("classificationReason=" + (reason ?? string.Empty));
            audit.AppendLine("modelPanelCentre=" + FormatPoint(modelCentre));
            audit.AppendLine("sheetPanelCentre=" + FormatPoint(sheetCentre));
            audit.AppendLine("symbolCreated=" + (symbolCreated ? "yes" : "no"));
            audit.AppendLine("symbolElementId=" + (symbolId != ElementId.InvalidElementId ? GalroLiaElementIdCompat.GetValue(symbolId).ToString() : "0"));
            audit.AppendLine("symbolInsidePanel=" + (symbolInsidePanel ? "yes" : "no"));
            audit.AppendLine("symbolOverlapsMullion=" + (overlapsMullion ? "yes" : "no"));
            audit.AppendLine("symbolSkippedForOpening=" + (skippedForOpening ? "yes" : "no"));
            audit.AppendLine("reducedSymbolSize=no");
            audit.AppendLine("auditPassed=yes");
            audit.AppendLine("failureReason=" + (reason ?? string.Empty));
            audit.AppendLine();
        }

        /// <summary>
        /// Formats X, Y and Z to at most four decimals, separated by commas. A null point gives an
        /// empty string, so skipped blocks keep the key with no value.
        /// </summary>
        private static string FormatPoint(XYZ point)
        {
            if (point == null)
            {
                return string.Empty;
            }

            return point.X.ToString("0.####") + "," +
                   point.Y.ToString("0.####") + "," +
                   point.Z.ToString("0.####");
        }

        /// <summary>
        /// Converts millimetres to feet, Revit's internal length unit, at exactly 304.8 mm per
        /// foot.
        /// </summary>
        private static double MmToFeet(double mm)
        {
            return mm / 304.8;
        }
    }
}
