/*
 * Reads and adjusts datum and annotation graphics in an elevation or section view, and builds an
 * earth-patterned ground region in it. Category bounding-box corners near the house footprint are
 * collected for extents. Levels are either hidden or given a view-specific line stretched to the
 * crop's horizontal edges, then measured and retried once. Grids whose midpoint falls outside the
 * crop are hidden; the rest are trimmed between ground and roof heights. Outcomes are written to
 * the shared result and report objects as counters, flags and summary lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using ElevationCleanupItem = RevitAIPlugin.Commands.ElevationAICommand.ElevationItem;
using ElevationCleanupReport = RevitAIPlugin.Commands.ElevationAICommand.ElevationReport;
using HouseElevationPlanPhysicalBox = RevitAIPlugin.Commands.ElevationAICommand.BuildingPhysics;
using PlanCropHelper = RevitAIPlugin.Shared.SiteGroundHelper;
using ElevationCreationResult = RevitAIPlugin.Commands.ElevationAICommand.CleanupDiagnostics;

namespace RevitAIPlugin.Commands
{
    public partial class ElevationAICommand : IExternalCommand
    {
        /// <summary>
        /// Bounding-box corners of elements of a category overlapping the oriented plan crop.
        /// </summary>
        private static List<XYZ> CollectHouseCategoryWorldCorners(Document doc, HouseElevationPlanPhysicalBox phys, BuiltInCategory bic)
        {
            // Returns a fresh list with this category's corners only. It stays empty when nothing
            // overlaps, the document is null or collection fails.
            List<XYZ> corners = new List<XYZ>();
            AppendCategoryCornersNearHouse(doc, phys, bic, corners);
            return corners;
        }

        /// <summary>Appends BB corners for elements of a category overlapping plan crop (or all when phys null).</summary>
        private static void AppendCategoryCornersNearHouse(Document doc, HouseElevationPlanPhysicalBox phys, BuiltInCategory bic, List<XYZ> corners)
        {
            // A null document or list returns without touching the caller's list.
            if (doc == null || corners == null) return;

            // The 12 mm margin widens the crop footprint, so elements that just touch its edge
            // still count.
            double xyMarginFt = PlanCropHelper.MmToFeet(12.0);
            IList<Element> all;
            try
            {
                all = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().ToElements();
            }
            catch
            {
                // If collection fails, the list is left exactly as it was passed in.
                return;
            }

            for (int i = 0; i < all.Count; i++)
            {
                Element e = all[i];
                if (e == null) continue;
                BoundingBoxXYZ bb = null;
                // A null view asks for the element's model extents; an exception here is treated
                // the same as having no box.
                try { bb = e.get_BoundingBox(null); } catch { }
                if (bb == null || !IsUsableBoundingBox(bb)) continue;
                // When phys is null there is no spatial filter, and every element with a usable
                // box adds its corners.
                if (phys == null || PlanBoundingBoxOverlapsOriented(bb, phys, xyMarginFt))
                    AddBoundingBoxWorldCorners(bb, corners);
            }
        }

        /// <summary>
        /// The parameter switch and the crop offsets sit in separate try blocks, so a failure in
        /// the first still lets the 50 mm offsets be applied; each failure adds one to
        /// report.ExceptionCount when a report is given.
        /// </summary>
        private static void ApplyCleanupAnnotationCrop(View view, ElevationCleanupItem item, ElevationCreationResult result, ElevationCleanupReport report)
        {
            if (view == null) return;
            try
            {
                Parameter ann = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                if (ann != null)
                {
                    // A read-only switch is recorded in result and item rather than forced, and
                    // the item is marked as not having an active annotation crop.
                    if (ann.IsReadOnly)
                    {
                        result.AnnotationCropControlReadOnly = true;
                        if (item != null) item.IsAnnotationCropActive = false;
                    }
                    else
                    {
                        // The switch is an integer yes/no parameter, so 1 turns it on.
                        ann.Set(1);
                        result.AnnotationCropActivated = true;
                        if (item != null) item.IsAnnotationCropActive = true;
                    }
                }
            }
            catch
            {
                if (report != null) report.ExceptionCount++;
            }

            try
            {
                ViewCropRegionShapeManager mgr = view.GetCropRegionShapeManager();
                // Offsets are only written when the view supports an annotation crop.
                // AnnotationCropActivated is also set here, even if the parameter above was
                // read-only.
                if (mgr != null && mgr.CanHaveAnnotationCrop)
                {
                    double offFt = PlanCropHelper.MmToFeet(50.0);
                    mgr.LeftAnnotationCropOffset = offFt;
                    mgr.RightAnnotationCropOffset = offFt;
                    mgr.TopAnnotationCropOffset = offFt;
                    mgr.BottomAnnotationCropOffset = offFt;
                    result.AnnotationCropActivated = true;
                }
            }
            catch
            {
                if (report != null) report.ExceptionCount++;
            }
        }

        /// <summary>
        /// Returns how many categories HideCategoryIfPossible reported as hidden; categories it
        /// declines are simply not counted.
        /// </summary>
        private static int HideElevationClutterCategories(Document doc, View view, ElevationCleanupReport report, bool sectionLike)
        {
            int n = 0;
            BuiltInCategory[] elevOrSectionBics = new[]
            {
                (BuiltInCategory)(-2000200),
                (BuiltInCategory)(-2000535),
                (BuiltInCategory)(-2000537),
                (BuiltInCategory)(-2000198),
                (BuiltInCategory)(-2000197)
            };
            BuiltInCategory[] gridLevelLike = new[]
            {
                (BuiltInCategory)(-2000530),
                (BuiltInCategory)(-2000278),
                (BuiltInCategory)(-2000500),
                (BuiltInCategory)(-2006000)
            };
            // sectionLike selects the first list; otherwise the second list is used and one extra
            // category is also tried below.
            BuiltInCategory[] bics = sectionLike ? elevOrSectionBics : gridLevelLike;
            for (int i = 0; i < bics.Length; i++)
            {
                if (HideCategoryIfPossible(doc, view, bics[i], report))
                    n++;
            }

            if (!sectionLike)
            {
                // The extra category has its own try, so an exception there keeps the count
                // already gathered.
                try
                {
                    if (HideCategoryIfPossible(doc, view, (BuiltInCategory)(-2000045), report))
                        n++;
                }
                catch
                {
                }
            }

            return n;
        }

        private static void CleanupLevelsInElevation(Document doc, View view, double cropMinLocalX, double cropMaxLocalX, ElevationCreationResult result)
        {
            if (doc == null || view == null) return;

            IList<Element> levels;
            try
            {
                // Scoping the collector to view.Id limits the work to levels the view can show.
                levels = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(Level))
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            catch
            {
                return;
            }

            double targetLeft = cropMinLocalX;
            double targetRight = cropMaxLocalX;

            for (int i = 0; i < levels.Count; i++)
            {
                Level level = levels[i] as Level;
                if (level == null) continue;
                // LevelsCleaned counts every level examined, including ones later hidden or
                // failing to stretch.
                result.LevelsCleaned++;

                // Helper levels are hidden instead of stretched. The loop only skips ahead after a
                // successful hide; if hiding throws, the level falls through to stretching.
                if (IsHelperDocumentationLevel(level))
                {
                    try
                    {
                        view.HideElements(new List<ElementId> { level.Id });
                        result.HelperLevelsHidden++;
                        continue;
                    }
                    catch
                    {
                        // last-resort fallback to extent stretching below
                    }
                }

                double leftDiffMm;
                double rightDiffMm;
                bool convertedViewSpecific;
                bool secondAttempt;
                string status;
                bool ok = TryStretchLevelToCropEdges(doc, level, view, targetLeft, targetRight, out leftDiffMm, out rightDiffMm, out convertedViewSpecific, out secondAttempt, out status);
                // When no measurement was made, the errors stay at the 9999 sentinel, so such rows
                // show 9999.0.
                string rowSummary = (level.Name ?? "?") + ": " + status +
                                    " leftErrMm=" + leftDiffMm.ToString("0.0") +
                                    " rightErrMm=" + rightDiffMm.ToString("0.0") +
                                    " secondAttempt=" + (secondAttempt ? "Yes" : "No");
                if (ok)
                {
                    // Only levels within tolerance count as stretched. A view-specific conversion
                    // is tallied only for these successful levels.
                    result.LevelsStretchToCrop++;
                    if (convertedViewSpecific) result.LevelsViewSpecificConversions++;
                }
                result.LevelStretchSummaryLines.Add(rowSummary);
            }
        }

        /// <summary>
        /// Matching is case-insensitive on the name. "U/S of Lintel" gives true; "Lintel 2" gives
        /// true; "Ground Floor Lintel" gives false because it contains GROUND; "First Floor" gives
        /// false because it has no LINTEL.
        /// </summary>
        private static bool IsHelperDocumentationLevel(Level level)
        {
            if (level == null) return false;
            string name = level.Name ?? string.Empty;
            if (name.IndexOf("U/S OF LINTEL", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("UNDERSIDE OF LINTEL", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("LINTEL", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (name.IndexOf("GROUND", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("FLOOR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("ROOF", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("SITE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("NGL", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prefer DatumPlane model support stretch in view; fall back to view-specific curve only when no model support exists.
        /// </summary>
        private static bool TryStretchLevelToCropEdges(
            Document doc,
            Level level,
            View view,
            double cropLeftLocalX,
            double cropRightLocalX,
            out double leftDiffMm,
            out double rightDiffMm,
            out bool convertedViewSpecific,
            out bool secondAttempt,
            out string status)
        {
            // 9999 marks "not measured", so an early exit never looks like a small error.
            leftDiffMm = 9999;
            rightDiffMm = 9999;
            convertedViewSpecific = false;
            secondAttempt = false;
            status = "LevelExtentFailed";
            if (level == null || view == null)
                return false;

            try
            {
                if (!level.CanBeVisibleInView(view))
                {
                    status = "NotVisibleInView";
                    return false;
                }

                // A view without a crop box or crop transform cannot give target edges, so nothing
                // is changed.
                BoundingBoxXYZ crop = view.CropBox;
                if (crop == null || crop.Transform == null)
                {
                    status = "NoCrop";
                    return false;
                }

                XYZ origin = view.Origin;
                XYZ right = view.RightDirection.Normalize();
                double expLeftU;
                double expRightU;
                // Target edges are read from the view's own crop box as distances along its right
                // direction, with left no greater than right.
                GetCropHorizontalU(view, crop, out expLeftU, out expRightU);

                // Always ensure view-specific extents are enabled so 2D fallback is available.
                level.SetDatumExtentType(DatumEnds.End0, view, DatumExtentType.ViewSpecific);
                // Both ends are switched to view-specific before any curve is read or set.
                // convertedViewSpecific is true from here on, even if a later step fails.
                level.SetDatumExtentType(DatumEnds.End1, view, DatumExtentType.ViewSpecific);
                convertedViewSpecific = true;

                // Regenerating lets the curve queries below see the new extent type.
                try { if (doc != null) doc.Regenerate(); } catch { }

                IList<Curve> modelCurves = null;
                try { modelCurves = level.GetCurvesInView(DatumExtentType.Model, view); } catch { modelCurves = null; }
                Curve supportCurve = modelCurves != null && modelCurves.Count > 0 ? modelCurves[0] : null;
                // A bound model curve is preferred as the reference line; whether one existed
                // decides the Ok status text.
                bool hadModelSupport = supportCurve != null && supportCurve.IsBound;
                if (!hadModelSupport)
                {
                    IList<Curve> viewSpecific = null;
                    try { viewSpecific = level.GetCurvesInView(DatumExtentType.ViewSpecific, view); } catch { }
                    supportCurve = viewSpecific != null && viewSpecific.Count > 0 ? viewSpecific[0] : null;
                }

                // Without any bound reference curve there is nothing to position the new line
                // against.
                if (supportCurve == null || !supportCurve.IsBound)
                {
                    status = "LevelExtentFailed:NoSupportCurve";
                    return false;
                }

                // Exceptions thrown inside, such as a degenerate or invalid line, reach the outer
                // catch and become the status message.
                ApplyLevelCropLine(level, view, supportCurve, origin, right, expLeftU, expRightU);

                try { if (doc != null) doc.Regenerate(); } catch { }

                double gotLeftU;
                double gotRightU;
                MeasureLevelViewU(level, view, origin, right, out gotLeftU, out gotRightU);
                // The gap between measured and target positions in feet is converted to
                // millimetres for each end independently.
                leftDiffMm = Math.Abs(gotLeftU - expLeftU) * MmPerFoot;
                rightDiffMm = Math.Abs(gotRightU - expRightU) * MmPerFoot;

                // With a 5 mm tolerance, a left end measured at -10.020 ft against a target of
                // -10.000 ft is about 6 mm off, so the retry runs.
                double tolMm = 5.0;
                if (leftDiffMm > tolMm || rightDiffMm > tolMm)
                {
                    // There is only one retry. It re-reads the model curve after the regeneration
                    // and reuses the first reference curve if none is returned.
                    secondAttempt = true;
                    IList<Curve> retryModel = null;
                    try { retryModel = level.GetCurvesInView(DatumExtentType.Model, view); } catch { }
                    Curve retrySupport = retryModel != null && retryModel.Count > 0 ? retryModel[0] : supportCurve;
                    ApplyLevelCropLine(level, view, retrySupport, origin, right, expLeftU, expRightU);
                    try { if (doc != null) doc.Regenerate(); } catch { }
                    MeasureLevelViewU(level, view, origin, right, out gotLeftU, out gotRightU);
                    leftDiffMm = Math.Abs(gotLeftU - expLeftU) * MmPerFoot;
                    rightDiffMm = Math.Abs(gotRightU - expRightU) * MmPerFoot;
                }

                // Readability: show the level bubble at one end only.
                try
                {
                    // The bubble ends are chosen from the measured positions along the right
                    // direction.
                    bool leftIsMin = gotLeftU <= gotRightU;
                    if (leftIsMin)
                    {
                        level.HideBubbleInView(DatumEnds.End0, view);
                        level.ShowBubbleInView(DatumEnds.End1, view);
                    }
                    else
                    {
                        level.HideBubbleInView(DatumEnds.End1, view);
                        level.ShowBubbleInView(DatumEnds.End0, view);
                    }
                }
                catch { }

                // Success needs both ends within tolerance after the last attempt.
                if (leftDiffMm <= tolMm && rightDiffMm <= tolMm)
                {
                    status = hadModelSupport ? "Ok(ModelSupport)" : "Ok(ViewSpecificFallback)";
                    return true;
                }

                // The failure status records target and final positions to three decimals, for
                // diagnosis in the summary lines.
                status = "LevelExtentFailed cropU=[" + expLeftU.ToString("0.000") + "," + expRightU.ToString("0.000") + "] finalU=[" + gotLeftU.ToString("0.000") + "," + gotRightU.ToString("0.000") + "] modelCurve=" + (hadModelSupport ? "Yes" : "No");
                return false;
            }
            catch (Exception ex)
            {
                status = "LevelExtentFailed:" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Takes the crop's min-X and max-X edges at its mid height and depth, moves them to world
        /// space and measures them along RightDirection from the view origin. For example, edges
        /// -10 and 20 with an identity transform and right (-1,0,0) give 10 and -20, which the swap
        /// turns into -20 and 10.
        /// </summary>
        private static void GetCropHorizontalU(View view, BoundingBoxXYZ crop, out double cropLeftU, out double cropRightU)
        {
            XYZ origin = view.Origin;
            XYZ right = view.RightDirection.Normalize();
            double midLocalY = (crop.Min.Y + crop.Max.Y) * 0.5;
            double midLocalZ = (crop.Min.Z + crop.Max.Z) * 0.5;
            XYZ leftWorld = crop.Transform.OfPoint(new XYZ(crop.Min.X, midLocalY, midLocalZ));
            XYZ rightWorld = crop.Transform.OfPoint(new XYZ(crop.Max.X, midLocalY, midLocalZ));
            cropLeftU = (leftWorld - origin).DotProduct(right);
            cropRightU = (rightWorld - origin).DotProduct(right);
            // The swap keeps cropLeftU no greater than cropRightU, whichever way the view faces.
            if (cropRightU < cropLeftU)
            {
                double tmp = cropLeftU;
                cropLeftU = cropRightU;
                cropRightU = tmp;
            }
        }

        /// <summary>
        /// Builds a line through the reference curve's start point, slid along the view's right
        /// direction to each crop edge, so the level keeps its height and depth. An invalid result
        /// throws rather than leaving a partial change.
        /// </summary>
        private static void ApplyLevelCropLine(Level level, View view, Curve supportCurve, XYZ origin, XYZ right, double cropLeftU, double cropRightU)
        {
            XYZ supportStart = supportCurve.GetEndPoint(0);
            double supportStartU = (supportStart - origin).DotProduct(right);
            // Example: a reference start at U = 3 and a crop left of -10 moves the start by -13
            // along right.
            XYZ desiredStart = supportStart + right * (cropLeftU - supportStartU);
            XYZ desiredEnd = supportStart + right * (cropRightU - supportStartU);
            // Coincident ends (within 1e-6 ft) cannot form a bound line.
            if (desiredStart.DistanceTo(desiredEnd) < 1e-6)
                throw new Exception("Degenerate level crop line");

            Line replacement = Line.CreateBound(desiredStart, desiredEnd);
            // If the view rejects the line, both ends are projected onto the reference curve's own
            // direction, which removes any drift off the datum. The projection is not clamped to
            // the reference's length.
            if (!level.IsCurveValidInView(DatumExtentType.ViewSpecific, view, replacement))
            {
                XYZ o = supportCurve.GetEndPoint(0);
                XYZ d = supportCurve.GetEndPoint(1) - o;
                double dd = d.DotProduct(d);
                if (dd > 1e-12)
                {
                    double u0 = (desiredStart - o).DotProduct(d) / dd;
                    double u1 = (desiredEnd - o).DotProduct(d) / dd;
                    desiredStart = o + d * u0;
                    desiredEnd = o + d * u1;
                    replacement = Line.CreateBound(desiredStart, desiredEnd);
                }
                // The projected line gets one more validity check; a second rejection throws.
                if (!level.IsCurveValidInView(DatumExtentType.ViewSpecific, view, replacement))
                    throw new Exception("Replacement curve not valid in view");
            }

            level.SetCurveInView(DatumExtentType.ViewSpecific, view, replacement);
        }

        /// <summary>
        /// Reads only the first view-specific curve and returns its end positions along right,
        /// ordered so that leftU is at most rightU.
        /// </summary>
        private static void MeasureLevelViewU(Level level, View view, XYZ origin, XYZ right, out double leftU, out double rightU)
        {
            leftU = 0;
            rightU = 0;
            IList<Curve> curves = level.GetCurvesInView(DatumExtentType.ViewSpecific, view);
            // With no curve, both values stay 0, so the caller's error becomes the target's own
            // distance from the origin.
            if (curves == null || curves.Count == 0 || curves[0] == null)
                return;

            XYZ p0 = curves[0].GetEndPoint(0);
            XYZ p1 = curves[0].GetEndPoint(1);
            double u0 = (p0 - origin).DotProduct(right);
            double u1 = (p1 - origin).DotProduct(right);
            leftU = Math.Min(u0, u1);
            rightU = Math.Max(u0, u1);
        }

        private static void CleanupGridsInElevation(Document doc, View view, Transform cropTransform, double cropMinX, double cropMaxX, double cropMinY, double cropMaxY, double groundLocalY, double highestRoofLocalY, ElevationCreationResult result)
        {
            if (doc == null || view == null || cropTransform == null) return;

            IList<Element> grids;
            try
            {
                grids = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(Grid))
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            catch
            {
                return;
            }

            // Hiding uses a side tolerance in crop-local X. Trimming uses a band from below ground
            // up to above the highest roof, in crop-local Y.
            double outsideTol = PlanCropHelper.MmToFeet(CleanupSideMarginMm);
            double gridBottom = groundLocalY - PlanCropHelper.MmToFeet(CleanupGridBottomExtraMm);
            double gridTop = highestRoofLocalY + PlanCropHelper.MmToFeet(CleanupGridTopExtraMm);

            for (int i = 0; i < grids.Count; i++)
            {
                Grid grid = grids[i] as Grid;
                if (grid == null) continue;
                // GridsCleaned counts every grid examined, whether hidden, trimmed or left alone.
                result.GridsCleaned++;

                // Grids outside the crop are hidden. If hiding throws, the grid is trimmed
                // instead.
                if (IsGridOutsideHouseCrop(grid, view, cropTransform, cropMinX, cropMaxX, outsideTol))
                {
                    try
                    {
                        view.HideElements(new List<ElementId> { grid.Id });
                        result.GridsHidden++;
                        continue;
                    }
                    catch
                    {
                        // fall back to shortening below
                    }
                }

                if (TryShortenGridInView(grid, view, cropTransform, gridBottom, gridTop))
                    result.GridsShortenedToHouse++;
            }
        }

        /// <summary>
        /// Returns false on any failure or when there is no curve, so an uncertain grid is kept and
        /// trimmed rather than hidden.
        /// </summary>
        private static bool IsGridOutsideHouseCrop(Grid grid, View view, Transform cropTransform, double cropMinX, double cropMaxX, double outsideTol)
        {
            try
            {
                // The view-specific curve is preferred, with the model curve as fallback.
                IList<Curve> curves = grid.GetCurvesInView(DatumExtentType.ViewSpecific, view);
                if (curves == null || curves.Count == 0)
                    curves = grid.GetCurvesInView(DatumExtentType.Model, view);
                if (curves == null || curves.Count == 0) return false;

                Curve c = curves[0];
                // Only the midpoint is tested, so a grid crossing the crop edge with its midpoint
                // inside is kept.
                XYZ world = (c.GetEndPoint(0) + c.GetEndPoint(1)) * 0.5;
                XYZ local = cropTransform.Inverse.OfPoint(world);
                return local.X < (cropMinX - outsideTol) || local.X > (cropMaxX + outsideTol);
            }
            catch
            {
                return false;
            }
        }

        private static bool TryShortenGridInView(Grid grid, View view, Transform cropTransform, double bottomLocalY, double topLocalY)
        {
            if (grid == null || view == null || cropTransform == null) return false;

            try
            {
                if (!grid.CanBeVisibleInView(view)) return false;

                // Ends must be view-specific before SetCurveInView can change this view's extent.
                grid.SetDatumExtentType(DatumEnds.End0, view, DatumExtentType.ViewSpecific);
                grid.SetDatumExtentType(DatumEnds.End1, view, DatumExtentType.ViewSpecific);

                IList<Curve> curves = grid.GetCurvesInView(DatumExtentType.ViewSpecific, view);
                if (curves == null || curves.Count == 0)
                    curves = grid.GetCurvesInView(DatumExtentType.Model, view);
                if (curves == null || curves.Count == 0) return false;

                Curve c = curves[0];
                if (c == null || !c.IsBound) return false;

                // The grid's crop-local X and depth are kept; only its vertical span is replaced
                // with the ground-to-roof band.
                XYZ mid = (c.GetEndPoint(0) + c.GetEndPoint(1)) * 0.5;
                XYZ local = cropTransform.Inverse.OfPoint(mid);
                double extLocalX = local.X;
                XYZ bottomWorld = cropTransform.OfPoint(new XYZ(extLocalX, bottomLocalY, local.Z));
                XYZ topWorld = cropTransform.OfPoint(new XYZ(extLocalX, topLocalY, local.Z));

                // Band ends are projected onto the grid's line, so the new segment stays on the
                // datum even if the grid is not exactly vertical in the crop.
                XYZ p0 = ProjectPointOntoCurveLine(c, bottomWorld);
                XYZ p1 = ProjectPointOntoCurveLine(c, topWorld);
                if (p0 == null || p1 == null || p0.DistanceTo(p1) < 1e-6) return false;

                Line replacement = Line.CreateBound(p0, p1);
                // A line the view rejects leaves the grid unchanged and reports failure.
                if (!grid.IsCurveValidInView(DatumExtentType.ViewSpecific, view, replacement)) return false;
                grid.SetCurveInView(DatumExtentType.ViewSpecific, view, replacement);

                // Keep bubble visible only at the top, based on local Y.
                XYZ p0Local = cropTransform.Inverse.OfPoint(p0);
                XYZ p1Local = cropTransform.Inverse.OfPoint(p1);
                DatumEnds topEnd;
                DatumEnds bottomEnd;
                // The end with the smaller crop-local Y is treated as the bottom, whatever its
                // index on the curve.
                if (p0Local.Y <= p1Local.Y)
                {
                    bottomEnd = DatumEnds.End0;
                    topEnd = DatumEnds.End1;
                }
                else
                {
                    bottomEnd = DatumEnds.End1;
                    topEnd = DatumEnds.End0;
                }

                try { grid.HideBubbleInView(bottomEnd, view); } catch { }
                try { grid.ShowBubbleInView(topEnd, view); } catch { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries Curve.Project first. If that throws or gives nothing, it projects onto the
        /// infinite line through the curve's ends, which can land beyond them. A zero-length curve
        /// returns its start point.
        /// </summary>
        private static XYZ ProjectPointOntoCurveLine(Curve curve, XYZ world)
        {
            if (curve == null || world == null) return null;
            try
            {
                IntersectionResult ir = curve.Project(world);
                if (ir != null && ir.XYZPoint != null) return ir.XYZPoint;
            }
            catch { }
            try
            {
                XYZ p0 = curve.GetEndPoint(0);
                XYZ d = (curve.GetEndPoint(1) - p0);
                double den = d.DotProduct(d);
                if (den < 1e-12) return p0;
                double u = (world - p0).DotProduct(d) / den;
                return p0 + d * u;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds one earth-patterned region from the crop bottom up to the site ground height,
        /// across the full crop width, after removing earlier ground graphics in the view.
        /// </summary>
        private static void EnsureElevationGroundGraphic(
            Document doc,
            ViewSection view,
            double siteGroundZ,
            BoundingBoxXYZ crop,
            ElevationCreationResult result)
        {
            if (doc == null || view == null || result == null) return;
            // A ground line already recorded on this result stops the method before anything is
            // deleted or created.
            if (result.GroundLineCreated) return;
            if (!SiteGroundHelper.SupportsDetailFilledRegion(view)) return;
            if (crop == null || crop.Transform == null || crop.Min == null || crop.Max == null)
                return;

            // Crop-box min and max X are already in crop-local coordinates, so they serve directly
            // as the left and right edges.
            double cropLeftU = crop.Min.X;
            double cropRightU = crop.Max.X;
            Transform invCrop = crop.Transform.Inverse;
            // This is the crop centre in world coordinates; its X and Y are paired with the site
            // ground Z below.
            XYZ midLocal = crop.Transform.OfPoint(new XYZ(
                (crop.Min.X + crop.Max.X) * 0.5,
                (crop.Min.Y + crop.Max.Y) * 0.5,
                (crop.Min.Z + crop.Max.Z) * 0.5));
            XYZ gGround = new XYZ(midLocal.X, midLocal.Y, siteGroundZ);
            // The world ground point is taken back into crop space, and its local Y is the ground
            // line height in the view.
            double localGroundVertical = invCrop.OfPoint(gGround).Y;
            double minVerticalFt = crop.Min.Y;
            // Ground at or below the crop bottom would give a zero-height region, so it is placed
            // 1000 mm above the bottom instead.
            if (localGroundVertical <= minVerticalFt + 1e-6)
                localGroundVertical = minVerticalFt + PlanCropHelper.MmToFeet(1000);

            result.CalculatedSiteGroundLevelMm = siteGroundZ * MmPerFoot;
            result.FinalGroundLineVerticalMm = localGroundVertical * MmPerFoot;

            // A previous region and any top lines are removed before the new one is made, so
            // reruns do not stack copies.
            FilledRegion old = FindAiElevationGroundRegion(doc, view);
            if (old != null)
            {
                try { doc.Delete(old.Id); } catch { }
                result.ExistingGroundLineDeleted = true;
            }

            if (DeleteAllAiElevationGroundTopLines(doc, view) > 0)
                result.ExistingGroundLineDeleted = true;

            Transform cropTransform = crop.Transform;
            double midDepthLocal = (crop.Min.Z + crop.Max.Z) * 0.5;
            // Corners run bottom-left, bottom-right, top-right, top-left at mid depth, closing a
            // rectangular loop.
            XYZ p0 = cropTransform.OfPoint(new XYZ(cropLeftU, minVerticalFt, midDepthLocal));
            XYZ p1 = cropTransform.OfPoint(new XYZ(cropRightU, minVerticalFt, midDepthLocal));
            XYZ p2 = cropTransform.OfPoint(new XYZ(cropRightU, localGroundVertical, midDepthLocal));
            XYZ p3 = cropTransform.OfPoint(new XYZ(cropLeftU, localGroundVertical, midDepthLocal));
            CurveLoop loop = new CurveLoop();
            loop.Append(Line.CreateBound(p0, p1));
            loop.Append(Line.CreateBound(p1, p2));
            loop.Append(Line.CreateBound(p2, p3));
            loop.Append(Line.CreateBound(p3, p0));

            SiteGroundHelper.EarthPatternInfo earthInfo = new SiteGroundHelper.EarthPatternInfo();
            FilledRegionType frt = SiteGroundHelper.GetOrCreateSiteGroundFilledRegionType(doc, earthInfo);
            // Without a region type the method stops here; earlier deletions have already taken
            // effect.
            if (frt == null) return;

            result.EarthPatternName = earthInfo.Name ?? "";
            // An id of -1 records that the pattern had no element id.
            result.EarthPatternElementId = earthInfo.Id != null
                ? GalroLiaElementIdCompat.GetValue(earthInfo.Id)
                : -1L;
            result.EarthPatternUsedDrafting = earthInfo.IsDrafting;

            try
            {
                FilledRegion region = FilledRegion.Create(
                    doc, frt.Id, view.Id, new List<CurveLoop> { loop });
                if (region == null) return;

                // The comment tag lets later runs find this region again for replacement.
                SiteGroundHelper.TrySetElementComment(region, "GALROLIA_SITE_GROUND_V1");

                // An invisible line style hides the region's outline where one exists; the pseudo
                // top-line flag records whether it was applied.
                ElementId lineStyleId = FindInvisibleLineStyleIdForFilledRegion(doc);
                if (lineStyleId != ElementId.InvalidElementId)
                {
                    try
                    {
                        region.SetLineStyleId(lineStyleId);
                        result.GroundPseudoTopLineCreated = true;
                    }
                    catch
                    {
                        result.GroundPseudoTopLineCreated = false;
                    }
                }
                else
                {
                    result.GroundPseudoTopLineCreated = false;
                }

                SiteGroundHelper.ApplyGroundGraphicsToElement(view, region.Id, false);

                // GroundRegionCreated is only set when no earlier ground graphic was deleted in
                // this call.
                if (!result.ExistingGroundLineDeleted)
                    result.GroundRegionCreated = true;
            }
            catch
            {
                return;
            }

            // Regeneration comes before the top line is added, so the new region's extents are
            // current.
            try { doc.Regenerate(); } catch { }
            result.GroundRegionExtentRegenerated = true;

            EnsureWideSiteTopLine(doc, view, crop, cropLeftU, cropRightU, localGroundVertical, result);

            // Whether a top line exists is checked after EnsureWideSiteTopLine, and its id is
            // recorded if present.
            DetailCurve topLine = FindAiElevationGroundTopLine(doc, view);
            result.GroundTopLineCreatedInView = topLine != null;
            if (topLine != null)
                result.GroundTopLineElementId = GalroLiaElementIdCompat.GetValue(topLine.Id);
        }
    }
}
