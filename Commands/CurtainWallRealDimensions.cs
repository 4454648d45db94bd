/*
 * Adds real overall width and height dimensions to curtain wall legend section views, and cleans
 * up what earlier runs left there. CreateRealDimensions runs the steps in this order: it deletes
 * marker detail lines, makes the Dimensions category visible, finds or duplicates the dimension
 * type and picks one representative curtain wall. It then builds each dimension from a pair of
 * references that must agree with an expected millimetre value, expands the crop box and steps
 * through scales until the viewport fits its sheet cell. The per-wall item and the run-wide result
 * objects share counters and flags set here. A StringBuilder collects key=value audit blocks.
 * Calls that create, delete or change elements must run inside an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// All members are static and the class holds no fields beyond constants, so every call works
    /// only on the document, view, item, result and log passed to it.
    /// </summary>
    internal static class CurtainWallRealDimensions
    {
        /// <summary>
        /// Revit stores lengths in decimal feet, so each millimetre setting is divided by 304.8 and
        /// each measured foot value is multiplied by it. For example, 2.5 mm of text is 2.5 / 304.8
        /// ≈ 0.0082 ft, and a 10 ft span reports as 3048 mm.
        /// </summary>
        private const double MillimetresPerFoot = 304.8;
        /// <summary>
        /// One millimetre expressed in feet (≈0.00328 ft). SelectOuterPair uses it to treat
        /// candidates within 1 mm of the extreme station as lying at the same edge.
        /// </summary>
        private const double StationToleranceFeet = 1.0 / MillimetresPerFoot;
        /// <summary>
        /// Dimension types carrying either this name or the next one are treated as this code's
        /// overall type, both when reusing a type and when finding dimensions to delete or enclose
        /// in the crop. A newly duplicated type always gets this first name.
        /// </summary>
        private const string OverallDimensionTypeName = "GALROLIA CW Overall Dimension 2.5mm";
        private const string LegacyOverallDimensionTypeName = "AI CW Overall Dimension 2.5mm";
        /// <summary>
        /// Detail lines whose line style has either this name or the next one count as marker
        /// curves and are deleted by the cleanup routines. A new line subcategory is always created
        /// under this first name.
        /// </summary>
        private const string MarkerLineStyleName = "GALROLIA CW Dimension Reference";
        private const string LegacyMarkerLineStyleName = "AI CW Dimension Reference";

        /// <summary>
        /// Looks for a linear dimension type with either overall name, first through the shared
        /// lookup and then by scanning every DimensionType. If neither finds one, it duplicates the
        /// document's default linear type, or else the first linear type found, and sets the copy's
        /// text size to 2.5 mm. It returns null only when the document has no linear dimension type
        /// at all. It returns the undecorated source type if Duplicate does not yield a
        /// DimensionType.
        /// </summary>
        public static DimensionType GetOrCreateOverallDimensionType(Document doc)
        {
            // The shared lookup's answer is accepted only when its style is Linear. A same-named
            // type of another style falls through to the full scan below rather than being used
            // for a straight dimension.
            DimensionType existing = GalroLiaNamedIdentities.FindTypeByNames<DimensionType>(doc, new[] { OverallDimensionTypeName, LegacyOverallDimensionTypeName });
            if (existing != null && existing.StyleType == DimensionStyleType.Linear)
            {
                return existing;
            }

            // The second pass tests name and linear style together. It can still find a linear
            // type when the first lookup returned a non-linear type of the same name, or returned
            // nothing.
            existing = new FilteredElementCollector(doc)
                .OfClass(typeof(DimensionType))
                .Cast<DimensionType>()
                .FirstOrDefault(type => type != null
                    && GalroLiaNamedIdentities.NameEqualsAny(type.Name, new[] { OverallDimensionTypeName, LegacyOverallDimensionTypeName })
                    && type.StyleType == DimensionStyleType.Linear);
            if (existing != null)
            {
                return existing;
            }

            // The duplicate is based on the document default so it inherits the project's usual
            // arrows, units and line settings. The first-found linear type is the fallback when no
            // default is set.
            DimensionType source = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType;
            if (source == null)
            {
                source = new FilteredElementCollector(doc)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .FirstOrDefault(type => type != null && type.StyleType == DimensionStyleType.Linear);
            }

            if (source == null)
            {
                return null;
            }

            // The copy takes the first overall name, so later calls find it through the name
            // search and reuse it instead of duplicating again.
            DimensionType duplicate = source.Duplicate(OverallDimensionTypeName) as DimensionType;
            if (duplicate == null)
            {
                return source;
            }

            // TEXT_SIZE is a model length in feet, so 2.5 mm becomes ≈0.0082 ft. A read-only
            // parameter or an exception leaves the inherited size in place, and the duplicate is
            // still returned.
            try
            {
                Parameter textSize = duplicate.get_Parameter(BuiltInParameter.TEXT_SIZE);
                if (textSize != null && !textSize.IsReadOnly)
                {
                    textSize.Set(2.5 / MillimetresPerFoot);
                }
            }
            catch
            {
            }

            return duplicate;
        }

        /// <summary>
        /// Deletes every dimension that sits in a view whose name passes the curtain wall legend
        /// test and whose type has either overall name. Matches are gathered first and removed with
        /// one Delete call, and the method returns how many there were. When nothing matches,
        /// Delete is not called and 0 is returned.
        /// </summary>
        public static int DeleteLegendOverallDimensions(Document doc)
        {
            List<ElementId> toDelete = new List<ElementId>();
            foreach (Dimension dimension in new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                // Dimensions with no owner view cannot belong to a legend view, so they are passed
                // over before the name test.
                if (dimension == null || dimension.View == null)
                {
                    continue;
                }

                View owner = dimension.View;
                if (owner.Name == null || !GalroLiaLegendViewNames.IsCurtainWallLegendViewName(owner.Name))
                {
                    continue;
                }

                // The type is resolved from the document by id. A type id that does not resolve to
                // a DimensionType leaves the dimension in place.
                DimensionType type = doc.GetElement(dimension.GetTypeId()) as DimensionType;
                if (type != null && GalroLiaNamedIdentities.NameEqualsAny(type.Name, new[] { OverallDimensionTypeName, LegacyOverallDimensionTypeName }))
                {
                    toDelete.Add(dimension.Id);
                }
            }

            if (toDelete.Count == 0)
            {
                return 0;
            }

            doc.Delete(toDelete);
            return toDelete.Count;
        }

        /// <summary>
        /// Walks every non-template ViewSection whose name passes the legend test and sums the
        /// marker curves deleted in each. Per-view failures are caught and logged inside
        /// CleanupAiMarkersInView, which then returns 0. This outer catch covers failures while
        /// collecting the views, and the method returns whatever count had built up before the
        /// exception.
        /// </summary>
        public static int CleanupAiMarkersInLegendViews(Document doc, StringBuilder log)
        {
            int deleted = 0;
            try
            {
                // The list is materialised with ToList before any deletion, so removing elements
                // inside the loop cannot disturb the collector being iterated.
                List<ViewSection> views = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSection))
                    .Cast<ViewSection>()
                    .Where(view => view != null && !view.IsTemplate && view.Name != null && GalroLiaLegendViewNames.IsCurtainWallLegendViewName(view.Name))
                    .ToList();
                foreach (ViewSection view in views)
                {
                    deleted += CleanupAiMarkersInView(doc, view, log);
                }
            }
            catch (Exception ex)
            {
                // The fallback block repeats the key layout of the per-view audit, with zero
                // counts and empty ids. A reader scanning for "CW AI MARKER CLEANUP AUDIT" finds
                // the same fields, with failureReason naming the document-wide exception.
                if (log != null)
                {
                    log.AppendLine("CW AI MARKER CLEANUP AUDIT");
                    log.AppendLine("--------------------------");
                    log.AppendLine("sourceViewId=0");
                    log.AppendLine("sourceViewName=");
                    log.AppendLine("collectorClass=CurveElement");
                    log.AppendLine("curveElementCount=0");
                    log.AppendLine("detailCurveCount=0");
                    log.AppendLine("aiMarkerCount=0");
                    log.AppendLine("aiMarkerElementIds=");
                    log.AppendLine("nonAiDetailCurveCount=0");
                    log.AppendLine("deletedAiMarkerCount=0");
                    log.AppendLine("invalidCollectorTypeUsed=no");
                    log.AppendLine("cleanupSucceeded=no");
                    log.AppendLine("failureReason=DocumentWideCleanupException:" + ex.GetType().Name + ":" + ex.Message);
                    log.AppendLine();
                }
            }

            return deleted;
        }

        /// <summary>
        /// Counts legend section views for which EnsureDimensionsVisible returns true. A false
        /// result or an exception is logged for that view, and the loop moves on, so one failing
        /// view does not stop the others. A null document returns 0 at once. A null log suppresses
        /// all output.
        /// </summary>
        public static int RestoreDimensionCategoryInLegendViews(Document doc, StringBuilder log)
        {
            int restored = 0;
            if (doc == null)
            {
                return 0;
            }

            List<ViewSection> views = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSection))
                .Cast<ViewSection>()
                .Where(view => view != null && !view.IsTemplate && view.Name != null && GalroLiaLegendViewNames.IsCurtainWallLegendViewName(view.Name))
                .ToList();
            foreach (ViewSection view in views)
            {
                try
                {
                    // A false result is logged only as EnsureDimensionsVisibleFailed. The helper
                    // gives no further detail about why it failed.
                    if (GalroLiaPresentationViewCategories.EnsureDimensionsVisible(doc, view))
                    {
                        restored++;
                    }
                    else if (log != null)
                    {
                        log.AppendLine("CW DIMENSION CATEGORY RESTORE");
                        log.AppendLine("-----------------------------");
                        log.AppendLine("sourceViewId=" + GalroLiaElementIdCompat.GetValue(view.Id).ToString());
                        log.AppendLine("sourceViewName=" + (view.Name ?? string.Empty));
                        log.AppendLine("failureReason=EnsureDimensionsVisibleFailed");
                        log.AppendLine();
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.AppendLine("CW DIMENSION CATEGORY RESTORE");
                        log.AppendLine("-----------------------------");
                        log.AppendLine("sourceViewId=" + (view != null ? GalroLiaElementIdCompat.GetValue(view.Id).ToString() : "0"));
                        log.AppendLine("sourceViewName=" + (view == null ? string.Empty : view.Name ?? string.Empty));
                        log.AppendLine("failureReason=" + ex.GetType().Name + ":" + ex.Message);
                        log.AppendLine();
                    }
                }
            }

            return restored;
        }

        /// <summary>
        /// Returns true only for a DetailCurve whose LineStyle is a GraphicsStyle named with either
        /// marker name. Any exception while reading the style returns false, so in doubt a curve is
        /// kept rather than deleted.
        /// </summary>
        private static bool IsAiMarkerCurve(CurveElement curve)
        {
            if (curve == null)
            {
                return false;
            }

            // The view-scoped CurveElement collector can also return model curves, which never
            // count as markers here.
            if (!(curve is DetailCurve))
            {
                return false;
            }

            try
            {
                GraphicsStyle style = curve.LineStyle as GraphicsStyle;
                if (style == null || string.IsNullOrEmpty(style.Name))
                {
                    return false;
                }

                return GalroLiaNamedIdentities.NameEqualsAny(style.Name, new[] { MarkerLineStyleName, LegacyMarkerLineStyleName });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects the CurveElements returned by a view-scoped collector and separates detail
        /// curves from other curves. It deletes the detail curves that carry a marker style, all in
        /// one Delete call, and returns how many were removed. An audit block with all counts and
        /// the deleted ids is always appended when log is non-null, whether the run succeeded, the
        /// view was null or an exception occurred.
        /// </summary>
        private static int CleanupAiMarkersInView(Document doc, ViewSection view, StringBuilder log)
        {
            int deletedCount = 0;
            int curveElementCount = 0;
            int detailCurveCount = 0;
            int aiMarkerCount = 0;
            int nonAiDetailCurveCount = 0;
            List<string> markerIds = new List<string>();
            bool succeeded = true;
            string failureReason = string.Empty;
            try
            {
                if (view == null)
                {
                    succeeded = false;
                    failureReason = "NullSourceView";
                }
                else
                {
                    // WhereElementIsNotElementType keeps the collector to placed curve instances,
                    // so the cast to CurveElement only sees elements drawn in or visible to this
                    // view.
                    List<CurveElement> curves = new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(CurveElement))
                        .WhereElementIsNotElementType()
                        .Cast<CurveElement>()
                        .ToList();
                    curveElementCount = curves.Count;
                    List<ElementId> toDelete = new List<ElementId>();
                    foreach (CurveElement curve in curves)
                    {
                        DetailCurve detailCurve = curve as DetailCurve;
                        if (detailCurve == null)
                        {
                            // Non-detail curves are counted in curveElementCount but in neither
                            // the detail nor the non-marker counts.
                            continue;
                        }

                        detailCurveCount++;
                        if (IsAiMarkerCurve(curve))
                        {
                            aiMarkerCount++;
                            toDelete.Add(detailCurve.Id);
                            markerIds.Add(GalroLiaElementIdCompat.GetValue(detailCurve.Id).ToString());
                        }
                        else
                        {
                            nonAiDetailCurveCount++;
                        }
                    }

                    // Delete is called only when at least one marker matched, so a view with no
                    // markers makes no change to the document.
                    if (toDelete.Count > 0)
                    {
                        doc.Delete(toDelete);
                        deletedCount = toDelete.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception, the counts reached so far stay in the audit but deletedCount
                // is set to 0. The returned count therefore never includes a partial or failed
                // deletion.
                succeeded = false;
                failureReason = ex.GetType().Name + ":" + ex.Message;
                deletedCount = 0;
            }

            if (log != null)
            {
                log.AppendLine("CW AI MARKER CLEANUP AUDIT");
                log.AppendLine("--------------------------");
                log.AppendLine("sourceViewId=" + (view != null ? GalroLiaElementIdCompat.GetValue(view.Id).ToString() : "0"));
                log.AppendLine("sourceViewName=" + (view == null ? string.Empty : view.Name ?? string.Empty));
                log.AppendLine("collectorClass=CurveElement");
                log.AppendLine("curveElementCount=" + curveElementCount.ToString());
                log.AppendLine("detailCurveCount=" + detailCurveCount.ToString());
                log.AppendLine("aiMarkerCount=" + aiMarkerCount.ToString());
                log.AppendLine("aiMarkerElementIds=" + string.Join(",", markerIds.ToArray()));
                log.AppendLine("nonAiDetailCurveCount=" + nonAiDetailCurveCount.ToString());
                log.AppendLine("deletedAiMarkerCount=" + deletedCount.ToString());
                log.AppendLine("invalidCollectorTypeUsed=no");
                log.AppendLine("cleanupSucceeded=" + (succeeded ? "yes" : "no"));
                log.AppendLine("failureReason=" + failureReason);
                log.AppendLine();
            }

            return deletedCount;
        }

        /// <summary>
        /// Main entry for one curtain wall item. It resets the item's dimension fields and removes
        /// old markers, then unhides Dimensions, resolves the type and wall, and tries width then
        /// height. It regenerates, expands the crop, fits the viewport and writes the visibility
        /// audit. On every path each role is counted exactly once, as created or skipped, in both
        /// the item and the run result. The early exits add 2 skipped and bump both skipped
        /// counters.
        /// </summary>
        public static void CreateRealDimensions(
            Document doc,
            ViewSheet sheet,
            ViewSection view,
            Viewport viewport,
            SheetRectFt cell,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings,
            CurtainWallPresentationRunResult result,
            StringBuilder log)
        {
            // Resetting first means an item reused across runs never reports a dimension or id
            // from an earlier call.
            item.WidthDimensionCreated = false;
            item.HeightDimensionCreated = false;
            item.DimensionAuditPassed = false;
            item.DimensionFailureReason = string.Empty;
            item.RealDimensionsCreated = 0;
            item.RealDimensionsSkipped = 0;
            item.AiWidthDimensionId = ElementId.InvalidElementId;
            item.AiHeightDimensionId = ElementId.InvalidElementId;
            item.WidthReferenceAuthority = string.Empty;
            // With no view or viewport nothing can be measured or placed, so both roles are
            // skipped before any document change. No audit is written for this case.
            if (view == null || viewport == null)
            {
                item.RealDimensionsSkipped = 2;
                result.RealDimensionsSkipped += 2;
                result.OverallWidthSkippedCount++;
                result.OverallHeightSkippedCount++;
                item.DimensionFailureReason = "MissingSourceOrViewport";
                return;
            }

            // Markers from an earlier call carry the marker line style and are removed here,
            // before any new marker can be drawn by the width ladder. The returned count is not
            // used because the method writes its own audit block.
            CleanupAiMarkersInView(doc, view, log);
            bool hiddenBefore;
            bool unhideAttempted;
            bool unhideSucceeded;
            EnsureDimensionsCategoryVisible(doc, view, log, item, out hiddenBefore, out unhideAttempted, out unhideSucceeded);
            item.DimensionsUnhideSucceeded = unhideSucceeded;
            // A view that was already visible counts as unhidden. A view is listed as still hidden
            // only if an unhide was attempted and failed. Views where no attempt was possible,
            // such as a missing category or a category that cannot be hidden, appear in neither
            // tally.
            if (unhideSucceeded)
            {
                result.DimensionsCategoryUnhiddenViewCount++;
            }
            else if (unhideAttempted)
            {
                result.DimensionsCategoryStillHiddenViewIds.Add(GalroLiaElementIdCompat.GetValue(view.Id).ToString());
            }

            // Regenerating after the visibility change means the bounding boxes and view-specific
            // geometry read below come from a regenerated document.
            doc.Regenerate();
            DimensionType dimensionType = GetOrCreateOverallDimensionType(doc);
            // A null type means the document has no linear dimension type to use or copy, so both
            // roles are skipped before a wall is even looked for.
            if (dimensionType == null)
            {
                item.RealDimensionsSkipped = 2;
                result.RealDimensionsSkipped += 2;
                result.OverallWidthSkippedCount++;
                result.OverallHeightSkippedCount++;
                item.DimensionFailureReason = "MissingDimensionType";
                return;
            }

            Wall wall = FindRepresentativeWall(doc, view, item);
            // Unlike the earlier exits, this one writes creation-failure blocks for both roles and
            // a visibility audit, so the view still shows up in the log.
            if (wall == null)
            {
                item.RealDimensionsSkipped = 2;
                result.RealDimensionsSkipped += 2;
                result.OverallWidthSkippedCount++;
                result.OverallHeightSkippedCount++;
                item.DimensionFailureReason = "NoRepresentativeWall";
                AppendCreationFailure(log, item, view, "OverallWidth", "NoRepresentativeWall");
                AppendCreationFailure(log, item, view, "OverallHeight", "NoRepresentativeWall");
                AppendVisibilityAudit(log, item, view, viewport, hiddenBefore, unhideAttempted, unhideSucceeded);
                return;
            }

            // Storing the wall id lets a later call fall back to this wall when the view-scoped
            // collector finds no curtain walls.
            item.RepresentativeWallId = wall.Id;
            // Height is attempted even when width fails; each role builds its own references and
            // reports its own failure.
            bool widthCreated = CreateOverallWidth(doc, view, wall, item, settings, dimensionType, result, log);
            bool heightCreated = CreateOverallHeight(doc, view, wall, item, settings, dimensionType, result, log);
            if (widthCreated)
            {
                item.WidthDimensionCreated = true;
                item.RealDimensionsCreated++;
                result.RealDimensionsCreated++;
                result.OverallWidthCreatedCount++;
                // A dimension counts as visible only when the category ended up unhidden in this
                // view. AppendSummary compares these visible counts against the created counts.
                if (unhideSucceeded)
                {
                    result.VisibleWidthDimensionCount++;
                }
            }
            else
            {
                item.RealDimensionsSkipped++;
                result.RealDimensionsSkipped++;
                result.OverallWidthSkippedCount++;
            }

            if (heightCreated)
            {
                item.HeightDimensionCreated = true;
                item.RealDimensionsCreated++;
                result.RealDimensionsCreated++;
                result.OverallHeightCreatedCount++;
                if (unhideSucceeded)
                {
                    result.VisibleHeightDimensionCount++;
                }
            }
            else
            {
                item.RealDimensionsSkipped++;
                result.RealDimensionsSkipped++;
                result.OverallHeightSkippedCount++;
            }

            // The new dimensions need a regeneration before their view bounding boxes can be read
            // by ExpandCropForDimensions.
            doc.Regenerate();
            // The crop is enlarged before fitting because a larger crop makes the viewport larger
            // on the sheet, which can change which scale fits the cell.
            ExpandCropForDimensions(doc, view, settings, log, item);
            FitViewportToCell(doc, view, viewport, cell, item, settings);
            AppendVisibilityAudit(log, item, view, viewport, hiddenBefore, unhideAttempted, unhideSucceeded);
            // The item passes only when both roles were created. Width and height failures log
            // their reasons but do not set DimensionFailureReason, so a generic reason is filled
            // in when none was set.
            item.DimensionAuditPassed = item.WidthDimensionCreated && item.HeightDimensionCreated;
            if (!item.DimensionAuditPassed && string.IsNullOrEmpty(item.DimensionFailureReason))
            {
                item.DimensionFailureReason = "OneOrBothRealDimensionsSkipped";
            }
        }

        /// <summary>
        /// Writes the run totals and passes when the visible counts match the created counts,
        /// meaning every created dimension sits in a view where Dimensions ended up visible. For
        /// example, 3 widths created with 2 visible gives "no", and a run that created nothing and
        /// counted nothing visible gives "yes". Both log and result must be non-null.
        /// </summary>
        public static void AppendSummary(StringBuilder log, CurtainWallPresentationRunResult result)
        {
            log.AppendLine("CW REAL DIMENSION SUMMARY");
            log.AppendLine("-------------------------");
            log.AppendLine("sourceViewCount=" + result.SourceViewCount.ToString());
            log.AppendLine("dimensionsCategoryUnhiddenViewCount=" + result.DimensionsCategoryUnhiddenViewCount.ToString());
            log.AppendLine("dimensionsCategoryStillHiddenViewIds=" + string.Join(",", result.DimensionsCategoryStillHiddenViewIds.ToArray()));
            log.AppendLine("overallWidthCreatedCount=" + result.OverallWidthCreatedCount.ToString());
            log.AppendLine("overallWidthLocationEndpointCount=" + result.OverallWidthLocationEndpointCount.ToString());
            log.AppendLine("overallWidthBoundaryGridCount=" + result.OverallWidthBoundaryGridCount.ToString());
            log.AppendLine("overallWidthMullionFaceCount=" + result.OverallWidthMullionFaceCount.ToString());
            log.AppendLine("overallWidthPanelFaceCount=" + result.OverallWidthPanelFaceCount.ToString());
            log.AppendLine("overallWidthEndpointMarkerCount=" + result.OverallWidthEndpointMarkerCount.ToString());
            log.AppendLine("overallWidthSkippedCount=" + result.OverallWidthSkippedCount.ToString());
            log.AppendLine("overallHeightCreatedCount=" + result.OverallHeightCreatedCount.ToString());
            log.AppendLine("overallHeightSkippedCount=" + result.OverallHeightSkippedCount.ToString());
            log.AppendLine("visibleWidthDimensionCount=" + result.VisibleWidthDimensionCount.ToString());
            log.AppendLine("visibleHeightDimensionCount=" + result.VisibleHeightDimensionCount.ToString());
            bool passed = result.VisibleWidthDimensionCount == result.OverallWidthCreatedCount
                && result.VisibleHeightDimensionCount == result.OverallHeightCreatedCount;
            log.AppendLine("summaryPassed=" + (passed ? "yes" : "no"));
            log.AppendLine();
        }

        /// <summary>
        /// Reports, through three flags, whether Dimensions was hidden, whether an unhide was tried
        /// and whether the category ended up visible. It also sets
        /// item.DimensionsCategoryHiddenAfter from the view's actual state whenever that could be
        /// read. The log is written to without a null check here, so callers pass a non-null
        /// builder.
        /// </summary>
        private static void EnsureDimensionsCategoryVisible(
            Document doc,
            ViewSection view,
            StringBuilder log,
            CurtainWallPresentationItem item,
            out bool hiddenBefore,
            out bool unhideAttempted,
            out bool unhideSucceeded)
        {
            hiddenBefore = false;
            unhideAttempted = false;
            unhideSucceeded = false;
            // The hidden-after flag starts true, so every early return that cannot confirm
            // visibility leaves the item marked as hidden.
            item.DimensionsCategoryHiddenAfter = true;
            // When the category is absent nothing can be toggled, so all three flags stay false
            // and only a one-line note is logged.
            Category dimensions = Category.GetCategory(doc, BuiltInCategory.OST_Dimensions);
            if (dimensions == null)
            {
                log.AppendLine("dimensionsCategoryMissing=yes cwCode=" + (item.Code ?? string.Empty));
                return;
            }

            try
            {
                hiddenBefore = view.GetCategoryHidden(dimensions.Id);
            }
            catch
            {
                // If the hidden state cannot be read, the category is treated as hidden, so the
                // code goes on to try an unhide rather than assume it is visible.
                hiddenBefore = true;
            }

            if (!hiddenBefore)
            {
                // An already-visible category counts as success with no change to the view, and
                // unhideAttempted stays false.
                unhideSucceeded = true;
                item.DimensionsCategoryHiddenAfter = false;
                return;
            }

            // When the view reports the category cannot be toggled, the method returns without an
            // attempt. The log line records the view and template ids so the controlling setting
            // can be traced.
            if (!view.CanCategoryBeHidden(dimensions.Id))
            {
                log.AppendLine("dimensionsCannotBeUnhidden templateMayControl=yes viewId=" + GalroLiaElementIdCompat.GetValue(view.Id).ToString()
                    + " templateId=" + (view.ViewTemplateId != null ? GalroLiaElementIdCompat.GetValue(view.ViewTemplateId).ToString() : "0"));
                return;
            }

            unhideAttempted = true;
            try
            {
                view.SetCategoryHidden(dimensions.Id, false);
                // Visibility is read back after the setter instead of being assumed, so success
                // reflects the state the view actually reports.
                item.DimensionsCategoryHiddenAfter = view.GetCategoryHidden(dimensions.Id);
                unhideSucceeded = !item.DimensionsCategoryHiddenAfter;
            }
            catch (Exception ex)
            {
                log.AppendLine("dimensionsUnhideException=" + ex.Message + " viewId=" + GalroLiaElementIdCompat.GetValue(view.Id).ToString()
                    + " templateId=" + (view.ViewTemplateId != null ? GalroLiaElementIdCompat.GetValue(view.ViewTemplateId).ToString() : "0"));
                unhideSucceeded = false;
                // After a failed set, the actual state is read back once more; if that read also
                // throws, the category is recorded as hidden.
                try
                {
                    item.DimensionsCategoryHiddenAfter = view.GetCategoryHidden(dimensions.Id);
                }
                catch
                {
                    item.DimensionsCategoryHiddenAfter = true;
                }
            }
        }

        /// <summary>
        /// Writes one audit block comparing visibility before and after the unhide step with what
        /// was created. When either dimension exists, the view passes only if the category is now
        /// visible and the unhide step succeeded. With nothing created, it passes just when the
        /// category is visible. For example, width created and the category visible after a
        /// successful unhide gives "yes"; nothing created and the category still hidden gives "no"
        /// with DimensionsStillHidden.
        /// </summary>
        private static void AppendVisibilityAudit(
            StringBuilder log,
            CurtainWallPresentationItem item,
            ViewSection view,
            Viewport viewport,
            bool hiddenBefore,
            bool unhideAttempted,
            bool unhideSucceeded)
        {
            Category dimensions = Category.GetCategory(view.Document, BuiltInCategory.OST_Dimensions);
            log.AppendLine("CW REAL DIMENSION VISIBILITY AUDIT");
            log.AppendLine("----------------------------------");
            log.AppendLine("sourceViewId=" + GalroLiaElementIdCompat.GetValue(view.Id).ToString());
            log.AppendLine("sourceViewName=" + (view.Name ?? string.Empty));
            log.AppendLine("viewTemplateId=" + (view.ViewTemplateId != null ? GalroLiaElementIdCompat.GetValue(view.ViewTemplateId).ToString() : "0"));
            log.AppendLine("dimensionsCategoryId=" + (dimensions != null ? GalroLiaElementIdCompat.GetValue(dimensions.Id).ToString() : "0"));
            log.AppendLine("dimensionsCategoryHiddenBefore=" + (hiddenBefore ? "yes" : "no"));
            log.AppendLine("unhideAttempted=" + (unhideAttempted ? "yes" : "no"));
            log.AppendLine("unhideSucceeded=" + (unhideSucceeded ? "yes" : "no"));
            log.AppendLine("dimensionsCategoryHiddenAfter=" + (item.DimensionsCategoryHiddenAfter ? "yes" : "no"));
            // An id left at InvalidElementId by the reset is still non-null, so it is printed
            // through the compatibility helper rather than as the literal "0".
            log.AppendLine("aiWidthDimensionId=" + (item.AiWidthDimensionId != null ? GalroLiaElementIdCompat.GetValue(item.AiWidthDimensionId).ToString() : "0"));
            log.AppendLine("aiHeightDimensionId=" + (item.AiHeightDimensionId != null ? GalroLiaElementIdCompat.GetValue(item.AiHeightDimensionId).ToString() : "0"));
            log.AppendLine("aiWidthDimensionVisibleExpected=" + (item.WidthDimensionCreated && unhideSucceeded ? "yes" : "no"));
            log.AppendLine("aiHeightDimensionVisibleExpected=" + (item.HeightDimensionCreated && unhideSucceeded ? "yes" : "no"));
            log.AppendLine("viewportId=" + (viewport != null ? GalroLiaElementIdCompat.GetValue(viewport.Id).ToString() : "0"));
            // Sheet placement is judged only from the item's SheetId, not by asking the viewport
            // which sheet owns it.
            log.AppendLine("viewportOnPresentationSheet=" + (item.SheetId != null && item.SheetId != ElementId.InvalidElementId ? "yes" : "no"));
            bool passed = !item.DimensionsCategoryHiddenAfter
                && ((item.WidthDimensionCreated && unhideSucceeded)
                    || (item.HeightDimensionCreated && unhideSucceeded)
                    || (!item.WidthDimensionCreated && !item.HeightDimensionCreated));
            if (item.WidthDimensionCreated || item.HeightDimensionCreated)
            {
                passed = !item.DimensionsCategoryHiddenAfter && unhideSucceeded;
            }

            log.AppendLine("visibilityAuditPassed=" + (passed ? "yes" : "no"));
            // A failure while the category is still hidden reads DimensionsStillHidden. A failure
            // where the category is visible but the unhide step did not succeed reads
            // VisibilityIncomplete.
            log.AppendLine("failureReason=" + (passed ? string.Empty : item.DimensionsCategoryHiddenAfter ? "DimensionsStillHidden" : "VisibilityIncomplete"));
            log.AppendLine();
        }

        /// <summary>
        /// Tries five reference sources in a fixed order and stops at the first whose pair both
        /// passes its own checks and produces a dimension. The order is location line endpoints,
        /// boundary V grid lines, outermost mullion faces, outermost panel faces, then two drawn
        /// marker lines. A success bumps that source's counter in the run result, stores the
        /// authority tag and dimension id on the item, and logs a reference audit. If all five
        /// fail, a reference audit and a creation failure are written with the last step's reason.
        /// </summary>
        private static bool CreateOverallWidth(
            Document doc,
            ViewSection view,
            Wall wall,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings,
            DimensionType dimensionType,
            CurtainWallPresentationRunResult result,
            StringBuilder log)
        {
            // The expected width is the wall's location line length rounded to whole millimetres,
            // for example 12.5 ft → 3810 mm. It is written back to item.WidthMm, so it replaces
            // any earlier value whenever a location curve exists.
            double expectedMm = GetWallLengthMm(wall, item);
            item.WidthMm = expectedMm;
            ReferencePair pair = null;
            string reason = string.Empty;
            string failure = string.Empty;

            // This first source is not compared with expectedMm. Its own check demands that the
            // projected span equal the true line length, which is the same quantity before
            // rounding.
            if (TryLocationCurveEndpoints(doc, view, wall, settings, out pair, out reason))
            {
                Dimension dimension;
                if (TryCreateDimension(doc, view, wall, item, settings, dimensionType, true, pair, expectedMm, log, out dimension))
                {
                    result.OverallWidthLocationEndpointCount++;
                    item.WidthReferenceAuthority = pair.Authority;
                    item.AiWidthDimensionId = dimension.Id;
                    AppendReferenceAudit(log, item, view, wall, "OverallWidth", expectedMm, pair, string.Empty);
                    return true;
                }

                failure = "LocationCurveEndpointsCreateFailed";
            }
            else
            {
                failure = reason;
            }

            // The grid, mullion, panel and marker steps check their span against expectedMm, so a
            // wall whose length is known but whose location line could not be used can still get a
            // checked dimension.
            if (TryBoundaryGrids(doc, view, wall, settings, expectedMm, out pair, out reason))
            {
                Dimension dimension;
                if (TryCreateDimension(doc, view, wall, item, settings, dimensionType, true, pair, expectedMm, log, out dimension))
                {
                    result.OverallWidthBoundaryGridCount++;
                    item.WidthReferenceAuthority = pair.Authority;
                    item.AiWidthDimensionId = dimension.Id;
                    AppendReferenceAudit(log, item, view, wall, "OverallWidth", expectedMm, pair, string.Empty);
                    return true;
                }

                failure = "BoundaryGridCreateFailed";
            }
            else if (string.IsNullOrEmpty(failure))
            {
                failure = reason;
            }

            // Mullion and panel faces are checked with the looser DimensionMeasurementToleranceMm.
            // Face positions can sit slightly off the wall ends, unlike grid lines and markers,
            // which use the strict width tolerance.
            if (TryOuterMullionFaces(doc, view, wall, settings, expectedMm, out pair, out reason))
            {
                Dimension dimension;
                if (TryCreateDimension(doc, view, wall, item, settings, dimensionType, true, pair, expectedMm, log, out dimension))
                {
                    result.OverallWidthMullionFaceCount++;
                    item.WidthReferenceAuthority = pair.Authority;
                    item.AiWidthDimensionId = dimension.Id;
                    AppendReferenceAudit(log, item, view, wall, "OverallWidth", expectedMm, pair, string.Empty);
                    return true;
                }

                failure = "OuterMullionCreateFailed";
            }
            else if (string.IsNullOrEmpty(failure) || failure.StartsWith("Location") || failure.StartsWith("NoBoundary") || failure.StartsWith("Boundary"))
            {
                failure = reason;
            }

            if (TryPanelOuterFaces(doc, view, wall, settings, expectedMm, out pair, out reason))
            {
                Dimension dimension;
                if (TryCreateDimension(doc, view, wall, item, settings, dimensionType, true, pair, expectedMm, log, out dimension))
                {
                    result.OverallWidthPanelFaceCount++;
                    item.WidthReferenceAuthority = pair.Authority;
                    item.AiWidthDimensionId = dimension.Id;
                    AppendReferenceAudit(log, item, view, wall, "OverallWidth", expectedMm, pair, string.Empty);
                    return true;
                }

                failure = "PanelOuterCreateFailed";
            }
            else
            {
                failure = reason;
            }

            // Marker lines drawn here carry the marker line style, which is what
            // CleanupAiMarkersInView looks for at the start of the next call for this view.
            if (TryEndpointMarkers(doc, view, wall, settings, expectedMm, out pair, out reason))
            {
                Dimension dimension;
                if (TryCreateDimension(doc, view, wall, item, settings, dimensionType, true, pair, expectedMm, log, out dimension))
                {
                    result.OverallWidthEndpointMarkerCount++;
                    item.WidthReferenceAuthority = pair.Authority;
                    item.AiWidthDimensionId = dimension.Id;
                    AppendReferenceAudit(log, item, view, wall, "OverallWidth", expectedMm, pair, string.Empty);
                    return true;
                }

                // The endpoint-marker step always sets the failure text, so when the whole ladder
                // fails the logged reason is the one from this last attempt.
                failure = "EndpointMarkerCreateFailed";
            }
            else
            {
                failure = reason;
            }

            AppendReferenceAudit(log, item, view, wall, "OverallWidth", expectedMm, null, failure);
            AppendCreationFailure(log, item, view, "OverallWidth", failure);
            return false;
        }

        /// <summary>
        /// Builds the height dimension from physical faces whose normals point along the view's up
        /// direction. These come from the wall, panels, mullions and both sets of grid lines. The
        /// outermost pair by station is selected and its span is compared with item.HeightMm. An
        /// unfiltered audit is written first, then a second audit showing the chosen pair and
        /// whether the value passed.
        /// </summary>
        private static bool CreateOverallHeight(
            Document doc,
            ViewSection view,
            Wall wall,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings,
            DimensionType dimensionType,
            CurtainWallPresentationRunResult result,
            StringBuilder log)
        {
            double expectedMm = item.HeightMm;
            // Passing false selects faces aligned with UpDirection and measures stations along it,
            // so a station here is a height above the view origin rather than a horizontal
            // position.
            List<ReferenceCandidate> candidates = CollectWallCandidates(doc, view, wall, false);
            AppendCandidateAudit(log, item, view, wall, "OverallHeight", expectedMm, candidates, null, null, false, string.Empty);
            // At least two faces are needed to form a span. With one candidate, SelectOuterPair
            // would return the same face for both ends and measure 0.
            if (candidates.Count < 2)
            {
                AppendCreationFailure(log, item, view, "OverallHeight", "InsufficientCandidates:" + candidates.Count.ToString());
                return false;
            }

            ReferenceCandidate start;
            ReferenceCandidate end;
            SelectOuterPair(candidates, out start, out end);
            // For example, outer faces at stations 0 ft and 9.8425 ft give 9.8425 × 304.8 = 3000
            // mm. With an expected value of 3000 and a 2 mm tolerance, the check passes.
            double measuredMm = Math.Abs(end.Station - start.Station) * MillimetresPerFoot;
            double difference = Math.Abs(measuredMm - expectedMm);
            // A non-positive expected height means no reference value is known, so any measured
            // span is accepted. The extra 1e-06 keeps a difference exactly at the tolerance from
            // failing through floating-point noise.
            bool withinTolerance = expectedMm <= 0d || difference <= settings.DimensionMeasurementToleranceMm + 1e-06;
            AppendCandidateAudit(log, item, view, wall, "OverallHeight", expectedMm, candidates, start, end, withinTolerance, withinTolerance ? string.Empty : "MeasurementToleranceExceeded");
            if (!withinTolerance)
            {
                AppendCreationFailure(log, item, view, "OverallHeight", "MeasurementToleranceExceeded:" + difference.ToString("0.###"));
                return false;
            }

            // Stations are stored in millimetres because TryCreateDimension reads StartStationMm
            // and EndStationMm to set where the dimension line starts and ends.
            ReferencePair pair = new ReferencePair
            {
                Start = start.Reference,
                End = end.Reference,
                MeasuredMm = measuredMm,
                Authority = "PhysicalHeightFaces",
                StartElementId = start.ElementId,
                EndElementId = end.ElementId,
                StartStableRepresentation = start.StableRepresentation,
                EndStableRepresentation = end.StableRepresentation,
                StartStationMm = start.Station * MillimetresPerFoot,
                EndStationMm = end.Station * MillimetresPerFoot
            };
            Dimension dimension;
            // TryCreateDimension writes its own creation audit on failure, so no further log entry
            // is added here.
            if (!TryCreateDimension(doc, view, wall, item, settings, dimensionType, false, pair, expectedMm, log, out dimension))
            {
                return false;
            }

            item.AiHeightDimensionId = dimension.Id;
            return true;
        }

        /// <summary>
        /// Returns the location curve length rounded to the nearest millimetre. Math.Round uses
        /// round-half-to-even by default, so 3810.5 becomes 3810. Without a location curve, the
        /// item's stored WidthMm is returned unchanged.
        /// </summary>
        private static double GetWallLengthMm(Wall wall, CurtainWallPresentationItem item)
        {
            LocationCurve location = wall.Location as LocationCurve;
            if (location != null && location.Curve != null)
            {
                return Math.Round(location.Curve.Length * MillimetresPerFoot);
            }

            return item.WidthMm;
        }

        /// <summary>
        /// Uses the two endpoint references of the wall's straight location line as the width
        /// references. Both endpoints must give references with non-empty stable representations.
        /// Each endpoint is projected onto the view's RightDirection from the view origin, and the
        /// projected span must equal the true line length within StrictWidthToleranceMm. In
        /// practice this means the wall must run parallel to the section plane.
        /// </summary>
        private static bool TryLocationCurveEndpoints(
            Document doc,
            ViewSection view,
            Wall wall,
            CurtainWallPresentationSettings settings,
            out ReferencePair pair,
            out string failure)
        {
            pair = null;
            failure = string.Empty;
            LocationCurve location = wall.Location as LocationCurve;
            if (location == null || location.Curve == null)
            {
                failure = "NoLocationCurve";
                return false;
            }

            // Arcs and other curved location lines are refused because their projected span is not
            // their length, and endpoint references on them are not tried.
            Line line = location.Curve as Line;
            if (line == null)
            {
                failure = "LocationCurveNotLine";
                return false;
            }

            Reference startReference = null;
            Reference endReference = null;
            try
            {
                startReference = line.GetEndPointReference(0);
                endReference = line.GetEndPointReference(1);
            }
            catch
            {
                failure = "GetEndPointReferenceFailed";
                return false;
            }

            if (startReference == null || endReference == null)
            {
                failure = "NullEndpointReferences";
                return false;
            }

            string startStable = string.Empty;
            string endStable = string.Empty;
            try
            {
                // Both stable representations must be available because they are the identifiers
                // recorded in the pair and in the reference audit.
                startStable = startReference.ConvertToStableRepresentation(doc);
                endStable = endReference.ConvertToStableRepresentation(doc);
            }
            catch
            {
                failure = "StableRepresentationFailed";
                return false;
            }

            if (string.IsNullOrEmpty(startStable) || string.IsNullOrEmpty(endStable))
            {
                failure = "EmptyStableRepresentation";
                return false;
            }

            XYZ origin = view.Origin;
            XYZ right = view.RightDirection;
            // A station is the signed distance along the view's right direction from the view
            // origin; it measures horizontal position as seen in the section.
            double startStation = (line.GetEndPoint(0) - origin).DotProduct(right);
            double endStation = (line.GetEndPoint(1) - origin).DotProduct(right);
            double projectedMm = Math.Abs(endStation - startStation) * MillimetresPerFoot;
            double lengthMm = line.Length * MillimetresPerFoot;
            // For example, a 10 ft (3048 mm) wall turned 5° from the right direction projects to
            // 3048 × cos 5° ≈ 3036.4 mm. The 11.6 mm difference fails a 1 mm strict tolerance.
            if (Math.Abs(projectedMm - lengthMm) > settings.StrictWidthToleranceMm + 1e-06)
            {
                failure = "EndpointProjectionMismatch:" + Math.Abs(projectedMm - lengthMm).ToString("0.###");
                return false;
            }

            pair = new ReferencePair
            {
                Start = startReference,
                End = endReference,
                MeasuredMm = projectedMm,
                Authority = "LocationCurveEndpoints",
                StartElementId = wall.Id,
                EndElementId = wall.Id,
                StartStableRepresentation = startStable,
                EndStableRepresentation = endStable,
                StartStationMm = startStation * MillimetresPerFoot,
                EndStationMm = endStation * MillimetresPerFoot
            };
            return true;
        }

        /// <summary>
        /// Finds references on vertical (V) curtain grid lines that sit at the wall's two ends. It
        /// first takes planar faces of each grid line element whose normal lies along
        /// RightDirection, then the grid line's own full curve. A reference is kept only when its
        /// station is within StrictWidthToleranceMm of an end station. The resulting span must also
        /// match expectedMm within that same strict tolerance.
        /// </summary>
        private static bool TryBoundaryGrids(
            Document doc,
            ViewSection view,
            Wall wall,
            CurtainWallPresentationSettings settings,
            double expectedMm,
            out ReferencePair pair,
            out string failure)
        {
            pair = null;
            failure = string.Empty;
            CurtainGrid grid = wall.CurtainGrid;
            if (grid == null)
            {
                failure = "NoCurtainGrid";
                return false;
            }

            LocationCurve location = wall.Location as LocationCurve;
            if (location == null || location.Curve == null)
            {
                failure = "NoLocationCurveForGrid";
                return false;
            }

            XYZ origin = view.Origin;
            XYZ right = view.RightDirection;
            double minStation = (location.Curve.GetEndPoint(0) - origin).DotProduct(right);
            double maxStation = (location.Curve.GetEndPoint(1) - origin).DotProduct(right);
            // Sorting the two end stations means start is always the left-most end in the view,
            // whichever way the wall was drawn.
            if (minStation > maxStation)
            {
                double swap = minStation;
                minStation = maxStation;
                maxStation = swap;
            }

            double toleranceFeet = settings.StrictWidthToleranceMm / MillimetresPerFoot;
            Options options = CreateGeometryOptions(view);
            ReferenceCandidate start = null;
            ReferenceCandidate end = null;
            double measuredMm;
            foreach (ElementId gridLineId in grid.GetVGridLineIds())
            {
                Element gridElement = doc.GetElement(gridLineId);
                if (gridElement == null)
                {
                    continue;
                }

                List<ReferenceCandidate> faces = new List<ReferenceCandidate>();
                // Each grid line gets a fresh seen set, so duplicate references are only
                // suppressed within one line's own geometry.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                CollectFaceCandidates(doc, view, gridElement, options, true, "CurtainGrid", 4, faces, seen);
                foreach (ReferenceCandidate face in faces)
                {
                    if (Math.Abs(face.Station - minStation) <= toleranceFeet)
                    {
                        // Using >= means a later face of equal priority replaces an earlier one;
                        // all faces here share priority 4, so the last matching face wins.
                        if (start == null || face.Priority >= start.Priority)
                        {
                            start = face;
                        }
                    }

                    if (Math.Abs(face.Station - maxStation) <= toleranceFeet)
                    {
                        if (end == null || face.Priority >= end.Priority)
                        {
                            end = face;
                        }
                    }
                }

                // Grid line elements that are not CurtainGridLine still contribute their faces
                // above; only the curve step below is skipped for them.
                CurtainGridLine gridLine = gridElement as CurtainGridLine;
                if (gridLine == null)
                {
                    continue;
                }

                try
                {
                    Curve fullCurve = gridLine.FullCurve;
                    if (fullCurve != null)
                    {
                        // The curve is evaluated at its normalised midpoint. For a vertical grid
                        // line, the midpoint's horizontal station equals the station of the whole
                        // line.
                        double station = (fullCurve.Evaluate(0.5, true) - origin).DotProduct(right);
                        Reference curveReference = fullCurve.Reference;
                        if (curveReference == null)
                        {
                            // Inside the loop this continue moves on to the next grid line,
                            // leaving any face candidates already chosen for this one in place.
                            continue;
                        }

                        string stable = string.Empty;
                        try
                        {
                            stable = curveReference.ConvertToStableRepresentation(doc);
                        }
                        catch
                        {
                        }

                        ReferenceCandidate candidate = new ReferenceCandidate
                        {
                            Reference = curveReference,
                            ElementId = gridElement.Id,
                            Kind = "CurtainGrid",
                            Station = station,
                            Priority = 4,
                            StableRepresentation = stable
                        };
                        // A matching curve reference replaces whatever start or end was held
                        // without a priority comparison. A grid line's curve therefore overrides
                        // face candidates found before it in the loop.
                        if (Math.Abs(station - minStation) <= toleranceFeet)
                        {
                            start = candidate;
                        }

                        if (Math.Abs(station - maxStation) <= toleranceFeet)
                        {
                            end = candidate;
                        }
                    }
                }
                catch
                {
                }
            }

            // Both ends need a grid reference. A wall whose outermost V grid lines lie away from
            // its ends, or that has no V lines at its ends, fails here.
            if (start == null || end == null)
            {
                failure = "NoBoundaryGridReferences";
                return false;
            }

            measuredMm = Math.Abs(end.Station - start.Station) * MillimetresPerFoot;
            // The span is checked against expectedMm with the strict tolerance. For example, ends
            // at 0 and 12.5 ft measure 3810 mm and pass against an expected 3810.
            if (Math.Abs(measuredMm - expectedMm) > settings.StrictWidthToleranceMm + 1e-06)
            {
                failure = "BoundaryGridSpanMismatch:" + Math.Abs(measuredMm - expectedMm).ToString("0.###");
                return false;
            }

            pair = new ReferencePair
            {
                Start = start.Reference,
                End = end.Reference,
                MeasuredMm = measuredMm,
                Authority = "BoundaryCurtainGrid",
                StartElementId = start.ElementId,
                EndElementId = end.ElementId,
                StartStableRepresentation = start.StableRepresentation,
                EndStableRepresentation = end.StableRepresentation,
                StartStationMm = start.Station * MillimetresPerFoot,
                EndStationMm = end.Station * MillimetresPerFoot
            };
            return true;
        }

        /// <summary>
        /// Collects planar faces of every mullion on the wall's curtain grid whose normal lies
        /// along RightDirection, using one shared seen set so a face reached twice is listed once.
        /// It then picks the left-most and right-most faces with SelectOuterPair. The span between
        /// them must match expectedMm within DimensionMeasurementToleranceMm.
        /// </summary>
        private static bool TryOuterMullionFaces(
            Document doc,
            ViewSection view,
            Wall wall,
            CurtainWallPresentationSettings settings,
            double expectedMm,
            out ReferencePair pair,
            out string failure)
        {
            pair = null;
            failure = string.Empty;
            CurtainGrid grid = wall.CurtainGrid;
            if (grid == null)
            {
                failure = "NoCurtainGridForMullions";
                return false;
            }

            Options options = CreateGeometryOptions(view);
            List<ReferenceCandidate> candidates = new List<ReferenceCandidate>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            ReferenceCandidate start;
            ReferenceCandidate end;
            double measuredMm;
            foreach (ElementId mullionId in grid.GetMullionIds())
            {
                Element mullion = doc.GetElement(mullionId);
                if (mullion != null)
                {
                    CollectFaceCandidates(doc, view, mullion, options, true, "Mullion", 3, candidates, seen);
                }
            }

            // Two faces are the minimum for a span; a wall with no mullions, or with mullions
            // whose faces do not face along the view, fails here.
            if (candidates.Count < 2)
            {
                failure = "InsufficientMullionFaces";
                return false;
            }

            SelectOuterPair(candidates, out start, out end);
            measuredMm = Math.Abs(end.Station - start.Station) * MillimetresPerFoot;
            // For example, outer mullion faces at 0 and 12.497 ft measure ≈3809.1 mm. Against an
            // expected 3810, that passes a 2 mm tolerance and fails a 0.5 mm one.
            if (Math.Abs(measuredMm - expectedMm) > settings.DimensionMeasurementToleranceMm + 1e-06)
            {
                failure = "OuterMullionSpanMismatch:" + Math.Abs(measuredMm - expectedMm).ToString("0.###");
                return false;
            }

            pair = new ReferencePair
            {
                Start = start.Reference,
                End = end.Reference,
                MeasuredMm = measuredMm,
                Authority = "OuterBoundaryMullionFaces",
                StartElementId = start.ElementId,
                EndElementId = end.ElementId,
                StartStableRepresentation = start.StableRepresentation,
                EndStableRepresentation = end.StableRepresentation,
                StartStationMm = start.Station * MillimetresPerFoot,
                EndStationMm = end.Station * MillimetresPerFoot
            };
            return true;
        }

        /// <summary>
        /// Works like the mullion step but uses curtain panel faces, with priority 2. The outer
        /// faces of the end panels give the span, which is checked against expectedMm within
        /// DimensionMeasurementToleranceMm.
        /// </summary>
        private static bool TryPanelOuterFaces(
            Document doc,
            ViewSection view,
            Wall wall,
            CurtainWallPresentationSettings settings,
            double expectedMm,
            out ReferencePair pair,
            out string failure)
        {
            pair = null;
            failure = string.Empty;
            CurtainGrid grid = wall.CurtainGrid;
            if (grid == null)
            {
                failure = "NoCurtainGridForPanels";
                return false;
            }

            Options options = CreateGeometryOptions(view);
            List<ReferenceCandidate> candidates = new List<ReferenceCandidate>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            ReferenceCandidate start;
            ReferenceCandidate end;
            double measuredMm;
            foreach (ElementId panelId in grid.GetPanelIds())
            {
                Element panel = doc.GetElement(panelId);
                if (panel != null)
                {
                    CollectFaceCandidates(doc, view, panel, options, true, "Panel", 2, candidates, seen);
                }
            }

            // Panels with no planar faces facing along the view contribute nothing; fewer than two
            // such faces ends this step.
            if (candidates.Count < 2)
            {
                failure = "InsufficientPanelFaces";
                return false;
            }

            SelectOuterPair(candidates, out start, out end);
            measuredMm = Math.Abs(end.Station - start.Station) * MillimetresPerFoot;
            if (Math.Abs(measuredMm - expectedMm) > settings.DimensionMeasurementToleranceMm + 1e-06)
            {
                failure = "PanelOuterSpanMismatch:" + Math.Abs(measuredMm - expectedMm).ToString("0.###");
                return false;
            }

            pair = new ReferencePair
            {
                Start = start.Reference,
                End = end.Reference,
                MeasuredMm = measuredMm,
                Authority = "CurtainPanelOuterFaces",
                StartElementId = start.ElementId,
                EndElementId = end.ElementId,
                StartStableRepresentation = start.StableRepresentation,
                EndStableRepresentation = end.StableRepresentation,
                StartStationMm = start.Station * MillimetresPerFoot,
                EndStationMm = end.Station * MillimetresPerFoot
            };
            return true;
        }

        /// <summary>
        /// Draws two short detail lines parallel to the view's up direction, one at each wall end,
        /// and dimensions between their geometry references. The wall end points are moved into the
        /// plane through the wall's bounding-box centre depth. Each line is
        /// EndpointMarkerPaperLengthMm long on paper. The horizontal span between them must match
        /// expectedMm within StrictWidthToleranceMm.
        /// </summary>
        private static bool TryEndpointMarkers(
            Document doc,
            ViewSection view,
            Wall wall,
            CurtainWallPresentationSettings settings,
            double expectedMm,
            out ReferencePair pair,
            out string failure)
        {
            pair = null;
            failure = string.Empty;
            LocationCurve location = wall.Location as LocationCurve;
            if (location == null || location.Curve == null)
            {
                failure = "NoLocationCurveForMarkers";
                return false;
            }

            // The marker subcategory is found or created before anything is drawn, so a document
            // where it cannot be created fails without adding detail lines.
            Category markerStyle = GetOrCreateMarkerSubcategory(doc);
            if (markerStyle == null)
            {
                failure = "MarkerLineStyleMissing";
                return false;
            }

            XYZ origin = view.Origin;
            XYZ right = view.RightDirection;
            XYZ up = view.UpDirection;
            XYZ wallStart = location.Curve.GetEndPoint(0);
            XYZ wallEnd = location.Curve.GetEndPoint(1);
            // Scale is clamped to at least 1 so the paper-to-model conversion cannot collapse to
            // zero length.
            int scale = Math.Max(1, view.Scale);
            // Half the paper length in model feet: for example, 6 mm at 1:50 gives 0.5 × 6 × 50 /
            // 304.8 ≈ 0.492 ft, so each marker is about 0.98 ft long in the model.
            double halfLength = 0.5 * settings.EndpointMarkerPaperLengthMm * scale / MillimetresPerFoot;
            // The view normal is built from right × up, so it is perpendicular to the section
            // plane whatever the view's stored direction.
            XYZ viewNormal = right.CrossProduct(up).Normalize();
            double depth = (GetBoundingBoxCentre(wall, view) - origin).DotProduct(viewNormal);
            XYZ startPoint = ProjectToViewPlane(wallStart, origin, right, up, viewNormal, depth);
            XYZ endPoint = ProjectToViewPlane(wallEnd, origin, right, up, viewNormal, depth);
            DetailCurve startMarker = CreateMarker(doc, view, startPoint, up, halfLength, markerStyle);
            DetailCurve endMarker = CreateMarker(doc, view, endPoint, up, halfLength, markerStyle);
            if (startMarker == null || endMarker == null)
            {
                failure = "MarkerCreateFailed";
                return false;
            }

            // Regenerating lets the two new detail curves expose geometry curves whose references
            // NewDimension can use.
            doc.Regenerate();
            Reference startReference = null;
            Reference endReference = null;
            try
            {
                startReference = startMarker.GeometryCurve != null ? startMarker.GeometryCurve.Reference : null;
                endReference = endMarker.GeometryCurve != null ? endMarker.GeometryCurve.Reference : null;
            }
            catch
            {
            }

            if (startReference == null || endReference == null)
            {
                failure = "MarkerReferencesNull";
                return false;
            }

            // The stations come from the projected points, so a wall set at an angle to the view
            // gives a span shorter than its length and fails the check below.
            double startStation = (startPoint - origin).DotProduct(right);
            double endStation = (endPoint - origin).DotProduct(right);
            double measuredMm = Math.Abs(endStation - startStation) * MillimetresPerFoot;
            if (Math.Abs(measuredMm - expectedMm) > settings.StrictWidthToleranceMm + 1e-06)
            {
                failure = "MarkerSpanMismatch:" + Math.Abs(measuredMm - expectedMm).ToString("0.###");
                return false;
            }

            pair = new ReferencePair
            {
                Start = startReference,
                End = endReference,
                MeasuredMm = measuredMm,
                Authority = "AIEndpointMarkers",
                StartElementId = startMarker.Id,
                EndElementId = endMarker.Id,
                StartStableRepresentation = ToStableRepresentation(doc, startReference),
                EndStableRepresentation = ToStableRepresentation(doc, endReference),
                StartStationMm = startStation * MillimetresPerFoot,
                EndStationMm = endStation * MillimetresPerFoot
            };
            return true;
        }

        /// <summary>
        /// Keeps the point's coordinates along right and up relative to the origin and replaces its
        /// offset along the normal with depth. For example, a point 3 ft across and 2 ft up becomes
        /// origin + 3·right + 2·up + depth·normal. The result is only exact when right, up and
        /// normal are mutually perpendicular unit vectors.
        /// </summary>
        private static XYZ ProjectToViewPlane(XYZ point, XYZ origin, XYZ right, XYZ up, XYZ normal, double depth)
        {
            double across = (point - origin).DotProduct(right);
            double height = (point - origin).DotProduct(up);
            return origin + right.Multiply(across) + up.Multiply(height) + normal.Multiply(depth);
        }

        /// <summary>
        /// Draws a detail line of length 2 × halfLength centred on centre along direction, then
        /// gives it the subcategory's projection line style. A style that cannot be applied leaves
        /// the line with its default style, and IsAiMarkerCurve will not then recognise it. Any
        /// failure while creating the line returns null.
        /// </summary>
        private static DetailCurve CreateMarker(Document doc, ViewSection view, XYZ centre, XYZ direction, double halfLength, Category markerStyle)
        {
            try
            {
                XYZ start = centre - direction.Multiply(halfLength);
                XYZ end = centre + direction.Multiply(halfLength);
                DetailCurve marker = doc.Create.NewDetailCurve(view, Line.CreateBound(start, end));
                if (marker != null && markerStyle != null)
                {
                    try
                    {
                        GraphicsStyle style = markerStyle.GetGraphicsStyle(GraphicsStyleType.Projection);
                        if (style != null)
                        {
                            marker.LineStyle = style;
                        }
                    }
                    catch
                    {
                    }
                }

                return marker;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the Lines subcategory named with either marker name, creating one under the
        /// first name if none exists. A missing Lines category, or a failure to create the
        /// subcategory, returns null.
        /// </summary>
        private static Category GetOrCreateMarkerSubcategory(Document doc)
        {
            Category lines = Category.GetCategory(doc, BuiltInCategory.OST_Lines);
            if (lines == null)
            {
                return null;
            }

            foreach (Category subcategory in lines.SubCategories)
            {
                if (subcategory != null && GalroLiaNamedIdentities.NameEqualsAny(subcategory.Name, new[] { MarkerLineStyleName, LegacyMarkerLineStyleName }))
                {
                    return subcategory;
                }
            }

            try
            {
                return doc.Settings.Categories.NewSubcategory(lines, MarkerLineStyleName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Places a dimension between the pair's two references. Its line runs below the wall for
        /// width or to the right of it for height, offset by the configured paper millimetres times
        /// the view scale. It extends 1 paper mm past each reference station. Both line endpoints
        /// are moved to the depth of the wall's bounding-box centre before NewDimension is called.
        /// A creation audit is written on every outcome except a degenerate line, which gets a
        /// creation-failure block.
        /// </summary>
        private static bool TryCreateDimension(
            Document doc,
            ViewSection view,
            Wall wall,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings,
            DimensionType dimensionType,
            bool isWidth,
            ReferencePair pair,
            double expectedMm,
            StringBuilder log,
            out Dimension dimension)
        {
            dimension = null;
            string role = isWidth ? "OverallWidth" : "OverallHeight";
            XYZ right = view.RightDirection;
            XYZ up = view.UpDirection;
            XYZ origin = view.Origin;
            int scale = Math.Max(1, view.Scale);
            // For example, a 7 mm paper offset at 1:100 is 7 × 100 / 304.8 ≈ 2.297 ft in the
            // model.
            double offset = (isWidth ? settings.WidthDimensionOffsetPaperMm : settings.HeightDimensionOffsetPaperMm) * scale / MillimetresPerFoot;
            // The extents start at opposite extremes so the first corner sets all four. Without
            // bounds they stay at these values and the line position depends on them alone.
            double minAcross = double.MaxValue;
            double maxAcross = double.MinValue;
            double minUp = double.MaxValue;
            double maxUp = double.MinValue;
            // The view-specific bounding box is preferred; the model bounding box is used when the
            // view gives none.
            BoundingBoxXYZ bounds = wall.get_BoundingBox(view) ?? wall.get_BoundingBox(null);
            XYZ viewNormal;
            double depth;
            Line dimensionLine;
            ReferenceArray references;
            if (bounds != null)
            {
                // The eight box corners are projected onto the view's right and up axes to find
                // how far the wall reaches on screen. These extents place the dimension line clear
                // of the wall.
                foreach (XYZ corner in GetTransformedCorners(bounds))
                {
                    double across = (corner - origin).DotProduct(right);
                    double height = (corner - origin).DotProduct(up);
                    if (across < minAcross)
                    {
                        minAcross = across;
                    }

                    if (across > maxAcross)
                    {
                        maxAcross = across;
                    }

                    if (height < minUp)
                    {
                        minUp = height;
                    }

                    if (height > maxUp)
                    {
                        maxUp = height;
                    }
                }
            }

            viewNormal = right.CrossProduct(up).Normalize();
            depth = (GetBoundingBoxCentre(wall, view) - origin).DotProduct(viewNormal);
            if (isWidth)
            {
                // The width line runs horizontally at the wall's lowest projected point minus the
                // offset, so it sits below the wall in the view.
                double lineHeight = minUp - offset;
                // Stations come back from millimetres to feet, and 1 paper mm is added at each
                // end. For example, at 1:50 that is 0.164 ft, so references at 0 and 12.5 ft give
                // a line from −0.164 to 12.664 ft.
                double lineStart = Math.Min(pair.StartStationMm, pair.EndStationMm) / MillimetresPerFoot - PaperMmToModelFeet(1d, scale);
                double lineEnd = Math.Max(pair.StartStationMm, pair.EndStationMm) / MillimetresPerFoot + PaperMmToModelFeet(1d, scale);
                // When both stations are exactly zero but a span was measured, the stations carry
                // no position. The line then spans the wall's projected horizontal extent instead.
                if (pair.StartStationMm == 0d && pair.EndStationMm == 0d && pair.MeasuredMm > 0d)
                {
                    lineStart = minAcross - PaperMmToModelFeet(1d, scale);
                    lineEnd = maxAcross + PaperMmToModelFeet(1d, scale);
                }

                XYZ startPoint = origin + right.Multiply(lineStart) + up.Multiply(lineHeight);
                XYZ endPoint = origin + right.Multiply(lineEnd) + up.Multiply(lineHeight);
                // The line was built from origin, right and up only, so its depth along the normal
                // is zero. This shift moves it onto the plane at the wall centre's depth.
                startPoint += viewNormal.Multiply(depth - (startPoint - origin).DotProduct(viewNormal));
                endPoint += viewNormal.Multiply(depth - (endPoint - origin).DotProduct(viewNormal));
                // A zero-length line cannot be passed to Line.CreateBound, so coincident endpoints
                // are reported as DegenerateDimensionLine before that call.
                if (startPoint.DistanceTo(endPoint) < 1e-06)
                {
                    AppendCreationFailure(log, item, view, role, "DegenerateDimensionLine");
                    return false;
                }

                dimensionLine = Line.CreateBound(startPoint, endPoint);
            }
            else
            {
                // The height line runs vertically at the wall's right-most projected point plus
                // the offset. Its ends come from the pair's stations, which for height are
                // measured along the up direction.
                double lineAcross = maxAcross + offset;
                double lineStart = Math.Min(pair.StartStationMm, pair.EndStationMm) / MillimetresPerFoot - PaperMmToModelFeet(1d, scale);
                double lineEnd = Math.Max(pair.StartStationMm, pair.EndStationMm) / MillimetresPerFoot + PaperMmToModelFeet(1d, scale);
                XYZ startPoint = origin + right.Multiply(lineAcross) + up.Multiply(lineStart);
                XYZ endPoint = origin + right.Multiply(lineAcross) + up.Multiply(lineEnd);
                startPoint += viewNormal.Multiply(depth - (startPoint - origin).DotProduct(viewNormal));
                endPoint += viewNormal.Multiply(depth - (endPoint - origin).DotProduct(viewNormal));
                if (startPoint.DistanceTo(endPoint) < 1e-06)
                {
                    AppendCreationFailure(log, item, view, role, "DegenerateDimensionLine");
                    return false;
                }

                dimensionLine = Line.CreateBound(startPoint, endPoint);
            }

            references = new ReferenceArray();
            references.Append(pair.Start);
            references.Append(pair.End);
            try
            {
                // Any exception from NewDimension, for example references that cannot be
                // dimensioned in this view, is logged with its message and the method returns
                // false.
                dimension = doc.Create.NewDimension(view, dimensionLine, references, dimensionType);
            }
            catch (Exception ex)
            {
                AppendCreationAudit(log, item, view, role, dimensionType, dimensionLine, null, expectedMm, pair.MeasuredMm, false, false, string.Empty, false, "NewDimensionException:" + ex.Message);
                return false;
            }

            // A null or already invalid dimension is treated as a failure, so callers never record
            // an id that does not point at a live element.
            if (dimension == null || !dimension.IsValidObject)
            {
                AppendCreationAudit(log, item, view, role, dimensionType, dimensionLine, null, expectedMm, pair.MeasuredMm, false, false, string.Empty, false, "NewDimensionReturnedNull");
                return false;
            }

            // Regenerating after creation means the new dimension's bounding box and value are
            // current when ExpandCropForDimensions reads them.
            doc.Regenerate();
            // The audit records the pair's measured value rather than reading a value back from
            // the dimension element.
            AppendCreationAudit(log, item, view, role, dimensionType, dimensionLine, dimension, expectedMm, pair.MeasuredMm, false, false, string.Empty, true, string.Empty);
            return true;
        }

        /// <summary>
        /// Picks one curtain wall from those a view-scoped collector returns. With none found, it
        /// falls back to the item's stored wall id. Walls whose Comments parameter equals the item
        /// code, ignoring case, are preferred. A single candidate wins outright. Otherwise the
        /// score is projected bounding-box area in square feet minus 0.01 × distance in feet from
        /// the crop centre. For example, 120 sq ft at 20 ft scores 119.8 and beats 100 sq ft at 0
        /// ft.
        /// </summary>
        private static Wall FindRepresentativeWall(Document doc, ViewSection view, CurtainWallPresentationItem item)
        {
            List<Wall> curtainWalls = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(wall => wall != null && wall.WallType != null && wall.WallType.Kind == WallKind.Curtain)
                .ToList();
            if (curtainWalls.Count == 0)
            {
                // The stored id is resolved with an as-cast, so an id that no longer points at a
                // wall returns null.
                if (item.RepresentativeWallId != null && item.RepresentativeWallId != ElementId.InvalidElementId)
                {
                    return doc.GetElement(item.RepresentativeWallId) as Wall;
                }

                return null;
            }

            string code = item.Code ?? string.Empty;
            List<Wall> matching = curtainWalls.Where(wall =>
            {
                Parameter comments = wall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                string value = comments == null ? string.Empty : comments.AsString() ?? string.Empty;
                return value.Equals(code, StringComparison.OrdinalIgnoreCase);
            }).ToList();
            // When no comment matches the code, every curtain wall found is scored, so an untagged
            // view still gets a wall.
            List<Wall> pool = matching.Count > 0 ? matching : curtainWalls;
            if (pool.Count == 1)
            {
                return pool[0];
            }

            XYZ cropCentre = GetCropCentre(view);
            Wall best = null;
            double bestScore = double.MinValue;
            foreach (Wall wall in pool)
            {
                BoundingBoxXYZ bounds = wall.get_BoundingBox(view) ?? wall.get_BoundingBox(null);
                if (bounds == null)
                {
                    // Walls without any bounding box cannot be scored and are skipped. If all are
                    // skipped, the first wall in the pool is returned.
                    continue;
                }

                XYZ centre = new XYZ(0.5 * (bounds.Min.X + bounds.Max.X), 0.5 * (bounds.Min.Y + bounds.Max.Y), 0.5 * (bounds.Min.Z + bounds.Max.Z));
                // Without a crop box the distance term is zero and the choice rests on projected
                // area alone.
                double distance = cropCentre != null ? centre.DistanceTo(cropCentre) : 0d;
                double score = GetProjectedArea(view, bounds) - distance * 0.01;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = wall;
                }
            }

            return best ?? pool[0];
        }

        /// <summary>
        /// ComputeReferences makes each geometry face carry a Reference that NewDimension can use.
        /// Setting View extracts geometry as it appears in that section. Non-visible objects are
        /// left out so hidden helper geometry does not become a candidate.
        /// </summary>
        private static Options CreateGeometryOptions(ViewSection view)
        {
            return new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                View = view
            };
        }

        /// <summary>
        /// Gathers height or width candidates from the wall itself (priority 1), its mullions (3),
        /// panels (2) and both U and V grid lines (4). One seen set is shared across all of them,
        /// so a face reached through two elements is listed once, under whichever element was
        /// visited first.
        /// </summary>
        private static List<ReferenceCandidate> CollectWallCandidates(Document doc, ViewSection view, Wall wall, bool isWidth)
        {
            List<ReferenceCandidate> candidates = new List<ReferenceCandidate>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            Options options = CreateGeometryOptions(view);
            // The wall's own faces go in first, so a face shared with a panel or mullion is
            // labelled "Wall" and gets the lowest priority.
            CollectFaceCandidates(doc, view, wall, options, isWidth, "Wall", 1, candidates, seen);
            CurtainGrid grid = wall.CurtainGrid;
            if (grid != null)
            {
                foreach (ElementId mullionId in grid.GetMullionIds())
                {
                    Element mullion = doc.GetElement(mullionId);
                    if (mullion != null)
                    {
                        CollectFaceCandidates(doc, view, mullion, options, isWidth, "Mullion", 3, candidates, seen);
                    }
                }

                foreach (ElementId panelId in grid.GetPanelIds())
                {
                    Element panel = doc.GetElement(panelId);
                    if (panel != null)
                    {
                        CollectFaceCandidates(doc, view, panel, options, isWidth, "Panel", 2, candidates, seen);
                    }
                }

                foreach (ElementId gridLineId in grid.GetUGridLineIds())
                {
                    Element gridLine = doc.GetElement(gridLineId);
                    if (gridLine != null)
                    {
                        CollectFaceCandidates(doc, view, gridLine, options, isWidth, "CurtainGrid", 4, candidates, seen);
                    }
                }

                foreach (ElementId gridLineId in grid.GetVGridLineIds())
                {
                    Element gridLine = doc.GetElement(gridLineId);
                    if (gridLine != null)
                    {
                        CollectFaceCandidates(doc, view, gridLine, options, isWidth, "CurtainGrid", 4, candidates, seen);
                    }
                }
            }

            return candidates;
        }

        /// <summary>
        /// Reads the element's geometry with the given options and passes each top-level object to
        /// the recursive walker. An element with no geometry adds nothing.
        /// </summary>
        private static void CollectFaceCandidates(
            Document doc,
            ViewSection view,
            Element element,
            Options options,
            bool isWidth,
            string kind,
            int priority,
            List<ReferenceCandidate> candidates,
            HashSet<string> seen)
        {
            GeometryElement geometry = element.get_Geometry(options);
            if (geometry == null)
            {
                return;
            }

            XYZ right = view.RightDirection;
            XYZ up = view.UpDirection;
            XYZ origin = view.Origin;
            foreach (GeometryObject geometryObject in geometry)
            {
                CollectFaceCandidatesFromGeometry(doc, view, element, geometryObject, right, up, origin, isWidth, kind, priority, candidates, seen);
            }
        }

        /// <summary>
        /// Adds planar faces whose normal lies within about 32° of the measuring axis. That axis is
        /// right for width and up for height, and the 0.85 cosine cut-off is arccos 0.85 ≈ 31.8°.
        /// Each face's station is its origin projected onto that axis. Family instance geometry is
        /// walked recursively through GetInstanceGeometry, which returns it in model coordinates.
        /// Curves, meshes and curved faces are ignored.
        /// </summary>
        private static void CollectFaceCandidatesFromGeometry(
            Document doc,
            ViewSection view,
            Element element,
            GeometryObject geometryObject,
            XYZ right,
            XYZ up,
            XYZ origin,
            bool isWidth,
            string kind,
            int priority,
            List<ReferenceCandidate> candidates,
            HashSet<string> seen)
        {
            Solid solid = geometryObject as Solid;
            GeometryInstance instance;
            if (solid != null && solid.Faces != null)
            {
                foreach (Face face in solid.Faces)
                {
                    PlanarFace planar = face as PlanarFace;
                    if (planar == null || planar.Reference == null)
                    {
                        continue;
                    }

                    XYZ normal = planar.FaceNormal;
                    if (normal == null)
                    {
                        continue;
                    }

                    normal = normal.Normalize();
                    // The absolute value keeps both opposing faces of a part, for example a
                    // mullion's left and right sides. A normal of (0.9, 0.436, 0) against right
                    // (1, 0, 0) gives 0.9 and is kept; a normal at 45° gives 0.707 and is skipped.
                    if (Math.Abs(normal.DotProduct(isWidth ? right : up)) < 0.85)
                    {
                        continue;
                    }

                    XYZ faceOrigin = planar.Origin;
                    // For a face perpendicular to the axis, any point on it projects to the same
                    // station, so the face origin stands for the whole face.
                    double station = isWidth ? (faceOrigin - origin).DotProduct(right) : (faceOrigin - origin).DotProduct(up);
                    string stable = ToStableRepresentation(doc, planar.Reference);
                    // A face with no stable representation cannot be deduplicated and is always
                    // added. Otherwise seen.Add admits each representation once.
                    if (string.IsNullOrEmpty(stable) || seen.Add(stable))
                    {
                        candidates.Add(new ReferenceCandidate
                        {
                            Reference = planar.Reference,
                            ElementId = element.Id,
                            Kind = kind,
                            Station = station,
                            Origin = faceOrigin,
                            Normal = normal,
                            Priority = priority,
                            StableRepresentation = stable
                        });
                    }
                }

                // Once a solid has been handled the method returns, so the instance branch below
                // only runs for objects that are not solids.
                return;
            }

            instance = geometryObject as GeometryInstance;
            if (instance != null)
            {
                GeometryElement instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry == null)
                {
                    return;
                }

                foreach (GeometryObject child in instanceGeometry)
                {
                    CollectFaceCandidatesFromGeometry(doc, view, element, child, right, up, origin, isWidth, kind, priority, candidates, seen);
                }
            }
        }

        /// <summary>
        /// Sorts candidates by station, then by priority descending, and takes the minimum and
        /// maximum stations. At each extreme it picks the highest-priority candidate within 1 mm.
        /// For example, a grid line at 0 ft with priority 4 and a mullion face 0.6 mm away with
        /// priority 3 yields the grid line. The list must not be empty; one candidate makes start
        /// and end the same.
        /// </summary>
        private static void SelectOuterPair(List<ReferenceCandidate> candidates, out ReferenceCandidate start, out ReferenceCandidate end)
        {
            List<ReferenceCandidate> ordered = candidates
                .OrderBy(candidate => candidate.Station)
                .ThenByDescending(candidate => candidate.Priority)
                .ToList();
            double minStation = ordered[0].Station;
            double maxStation = ordered[ordered.Count - 1].Station;
            // OrderByDescending is a stable sort, so among equal priorities the candidate with the
            // lower station stays first at either end.
            start = ordered
                .Where(candidate => Math.Abs(candidate.Station - minStation) <= StationToleranceFeet)
                .OrderByDescending(candidate => candidate.Priority)
                .First();
            end = ordered
                .Where(candidate => Math.Abs(candidate.Station - maxStation) <= StationToleranceFeet)
                .OrderByDescending(candidate => candidate.Priority)
                .First();
        }

        /// <summary>
        /// Enlarges an active crop box so that every dimension in the view with an overall type
        /// name lies inside it, plus a clearance. The clearance is CropClearancePaperMm times the
        /// view scale. Only the bottom and right edges move, matching where width and height lines
        /// are placed. Dimensions from earlier calls that use the same type are included. The log
        /// must be non-null when an expansion is written.
        /// </summary>
        private static void ExpandCropForDimensions(
            Document doc,
            ViewSection view,
            CurtainWallPresentationSettings settings,
            StringBuilder log,
            CurtainWallPresentationItem item)
        {
            if (view == null || !view.CropBoxActive)
            {
                return;
            }

            BoundingBoxXYZ crop = view.CropBox;
            if (crop == null || crop.Transform == null)
            {
                return;
            }

            Transform cropTransform = crop.Transform;
            // Dimension corners are brought into the crop box's own coordinates through the
            // inverse transform, so Min and Max can be compared directly.
            Transform inverse = cropTransform.Inverse;
            XYZ min = crop.Min;
            XYZ max = crop.Max;
            bool expanded = false;
            string direction = string.Empty;
            // For example, 5 mm of paper clearance at 1:50 is 5 × 50 / 304.8 ≈ 0.82 ft.
            double clearance = settings.CropClearancePaperMm * Math.Max(1, view.Scale) / MillimetresPerFoot;
            BoundingBoxXYZ newCrop;
            foreach (Dimension dimension in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                DimensionType type = doc.GetElement(dimension.GetTypeId()) as DimensionType;
                if (type == null || !GalroLiaNamedIdentities.NameEqualsAny(type.Name, new[] { OverallDimensionTypeName, LegacyOverallDimensionTypeName }))
                {
                    continue;
                }

                BoundingBoxXYZ bounds = dimension.get_BoundingBox(view);
                if (bounds == null)
                {
                    continue;
                }

                foreach (XYZ corner in GetCorners(bounds))
                {
                    XYZ local = inverse.OfPoint(corner);
                    // A corner below the crop bottom moves the bottom to that corner minus the
                    // clearance. For example, a corner at local Y −12.0 with the bottom at −11.5
                    // gives a new bottom of −12.82 with 0.82 ft clearance. The 1e-09 slack ignores
                    // rounding noise.
                    if (local.Y < min.Y - 1e-09)
                    {
                        min = new XYZ(min.X, local.Y - clearance, min.Z);
                        expanded = true;
                        if (!direction.Contains("down"))
                        {
                            direction += "down;";
                        }
                    }

                    // A corner past the right edge moves it outward by the same rule. Top and left
                    // edges are never changed.
                    if (local.X > max.X + 1e-09)
                    {
                        max = new XYZ(local.X + clearance, max.Y, max.Z);
                        expanded = true;
                        if (!direction.Contains("right"))
                        {
                            direction += "right;";
                        }
                    }
                }
            }

            if (!expanded)
            {
                return;
            }

            // The new box keeps the original transform and far-clip Z range; only its X and Y
            // limits change. It is assigned as a whole so the view takes the new extents in one
            // step.
            newCrop = new BoundingBoxXYZ();
            newCrop.Transform = cropTransform;
            newCrop.Min = new XYZ(min.X, min.Y, crop.Min.Z);
            newCrop.Max = new XYZ(max.X, max.Y, crop.Max.Z);
            view.CropBox = newCrop;
            log.AppendLine("cropExpansionApplied=yes direction=" + direction + " cwCode=" + (item.Code ?? string.Empty));
        }

        /// <summary>
        /// Chooses a scale at which the viewport fits the usable zone GetGraphicZone returns for
        /// the cell. Candidate scales are the allowed scales no smaller than the current one, in
        /// the order settings lists them and without repeats. If none qualifies, every allowed
        /// scale is tried. For each scale the view is rescaled, the viewport centred and its
        /// outline measured. The first fit within ViewportFitToleranceMm is kept. If none fits, the
        /// last scale tried stays applied.
        /// </summary>
        private static void FitViewportToCell(
            Document doc,
            ViewSection view,
            Viewport viewport,
            SheetRectFt cell,
            CurtainWallPresentationItem item,
            CurtainWallPresentationSettings settings)
        {
            SheetRectFt usable = CurtainWallFixedPaneSymbols.GetGraphicZone(cell, settings);
            double usableWidthMm = usable.Width * MillimetresPerFoot;
            double usableHeightMm = usable.Height * MillimetresPerFoot;
            double tolerance = settings.ViewportFitToleranceMm;
            List<int> scales = new List<int>();
            // The item's chosen scale takes precedence over the view's, so a scale picked earlier
            // in the run is not undercut by one smaller than it.
            int currentScale = item.SelectedScale > 0 ? item.SelectedScale : view.Scale;
            foreach (int scale in settings.AllowedScales)
            {
                if (scale >= currentScale && !scales.Contains(scale))
                {
                    scales.Add(scale);
                }
            }

            // Falling back to the full list keeps the loop from doing nothing when the current
            // scale exceeds every allowed value.
            if (scales.Count == 0)
            {
                scales.AddRange(settings.AllowedScales);
            }

            foreach (int scale in scales)
            {
                if (view.Scale != scale)
                {
                    view.Scale = scale;
                    item.ScaleChanged = true;
                }

                item.SelectedScale = scale;
                // The view is regenerated after the scale change and again after centring, so
                // GetBoxOutline reports the viewport's size at the new scale and position.
                doc.Regenerate();
                viewport.SetBoxCenter(usable.Centre);
                doc.Regenerate();
                Outline outline = viewport.GetBoxOutline();
                // Sheet coordinates are in feet, so the outline spans are converted to paper
                // millimetres. For example, a 0.6 ft wide outline is ≈182.9 mm and fails a 180 mm
                // zone unless the tolerance is at least 2.9 mm.
                double widthMm = Math.Abs(outline.MaximumPoint.X - outline.MinimumPoint.X) * MillimetresPerFoot;
                double heightMm = Math.Abs(outline.MaximumPoint.Y - outline.MinimumPoint.Y) * MillimetresPerFoot;
                item.ViewportActualWidthMm = widthMm;
                item.ViewportActualHeightMm = heightMm;
                if (widthMm <= usableWidthMm + tolerance + 1e-06 && heightMm <= usableHeightMm + tolerance + 1e-06)
                {
                    item.ViewportFitsCell = true;
                    item.ViewportCentred = true;
                    return;
                }
            }

            item.ViewportFitsCell = false;
        }

        /// <summary>
        /// Writes one reference-audit block for a height attempt: the candidate ids, kinds and
        /// stations in millimetres, then either the chosen pair with its measured value and the
        /// kinds it uses, or empty selection fields. The block ends with the pass flag and failure
        /// reason passed in. CreateOverallHeight calls it twice, before selection with nulls and
        /// after selection with the result.
        /// </summary>
        private static void AppendCandidateAudit(
            StringBuilder log,
            CurtainWallPresentationItem item,
            ViewSection view,
            Wall wall,
            string role,
            double expectedMm,
            List<ReferenceCandidate> candidates,
            ReferenceCandidate start,
            ReferenceCandidate end,
            bool passed,
            string failure)
        {
            log.AppendLine("CW REAL DIMENSION REFERENCE AUDIT");
            log.AppendLine("---------------------------------");
            log.AppendLine("sourceViewId=" + GalroLiaElementIdCompat.GetValue(view.Id).ToString());
            log.AppendLine("sourceViewName=" + (view.Name ?? string.Empty));
            log.AppendLine("cwCode=" + (item.Code ?? string.Empty));
            log.AppendLine("representativeWallId=" + GalroLiaElementIdCompat.GetValue(wall.Id).ToString());
            log.AppendLine("dimensionRole=" + role);
            // The expected value is rounded to whole millimetres for display only; comparisons
            // elsewhere use the unrounded value.
            log.AppendLine("expectedValueMm=" + ((int)Math.Round(expectedMm)).ToString());
            log.AppendLine("candidateReferenceCount=" + candidates.Count.ToString());
            log.AppendLine("candidateElementIds=" + string.Join(",", candidates.Select(candidate => GalroLiaElementIdCompat.GetValue(candidate.ElementId).ToString()).ToArray()));
            log.AppendLine("candidateReferenceTypes=" + string.Join(",", candidates.Select(candidate => candidate.Kind).ToArray()));
            log.AppendLine("candidateProjectedStationsMm=" + string.Join(",", candidates.Select(candidate => (candidate.Station * MillimetresPerFoot).ToString("0.###")).ToArray()));
            if (start != null && end != null)
            {
                double measuredMm = Math.Abs(end.Station - start.Station) * MillimetresPerFoot;
                log.AppendLine("selectedStartElementId=" + GalroLiaElementIdCompat.GetValue(start.ElementId).ToString());
                log.AppendLine("selectedStartStableRepresentation=" + (start.StableRepresentation ?? string.Empty));
                log.AppendLine("selectedStartStationMm=" + (start.Station * MillimetresPerFoot).ToString("0.###"));
                log.AppendLine("selectedEndElementId=" + GalroLiaElementIdCompat.GetValue(end.ElementId).ToString());
                log.AppendLine("selectedEndStableRepresentation=" + (end.StableRepresentation ?? string.Empty));
                log.AppendLine("selectedEndStationMm=" + (end.Station * MillimetresPerFoot).ToString("0.###"));
                log.AppendLine("selectedMeasuredValueMm=" + measuredMm.ToString("0.###"));
                log.AppendLine("measurementDifferenceMm=" + Math.Abs(measuredMm - expectedMm).ToString("0.###"));
                // Kind strings are compared exactly, so these flags match the labels passed to
                // CollectFaceCandidates: "CurtainGrid", "Mullion", "Panel" and "Wall".
                log.AppendLine("usesCurtainGridReference=" + (start.Kind == "CurtainGrid" || end.Kind == "CurtainGrid" ? "yes" : "no"));
                log.AppendLine("usesBoundaryMullionReference=" + (start.Kind == "Mullion" || end.Kind == "Mullion" ? "yes" : "no"));
                log.AppendLine("usesCurtainPanelBoundaryReference=" + (start.Kind == "Panel" || end.Kind == "Panel" ? "yes" : "no"));
                log.AppendLine("usesCurtainWallPhysicalReference=" + (start.Kind == "Wall" || end.Kind == "Wall" ? "yes" : "no"));
                log.AppendLine("referenceArrayCount=2");
            }
            else
            {
                log.AppendLine("selectedStartElementId=0");
                log.AppendLine("selectedStartStableRepresentation=");
                log.AppendLine("selectedStartStationMm=");
                log.AppendLine("selectedEndElementId=0");
                log.AppendLine("selectedEndStableRepresentation=");
                log.AppendLine("selectedEndStationMm=");
                log.AppendLine("selectedMeasuredValueMm=");
                log.AppendLine("measurementDifferenceMm=");
                log.AppendLine("usesCurtainGridReference=no");
                log.AppendLine("usesBoundaryMullionReference=no");
                log.AppendLine("usesCurtainPanelBoundaryReference=no");
                log.AppendLine("usesCurtainWallPhysicalReference=no");
                log.AppendLine("referenceArrayCount=0");
            }

            log.AppendLine("referenceValidationPassed=" + (passed ? "yes" : "no"));
            log.AppendLine("failureReason=" + (failure ?? string.Empty));
            log.AppendLine();
        }

        /// <summary>
        /// Writes a reference-audit block for the width ladder. Because only the chosen pair is
        /// known, not the candidates behind it, the candidate count is reported as 2 on success and
        /// 0 on failure. A non-null pair always reports validation passed.
        /// </summary>
        private static void AppendReferenceAudit(
            StringBuilder log,
            CurtainWallPresentationItem item,
            ViewSection view,
            Wall wall,
            string role,
            double expectedMm,
            ReferencePair pair,
            string failure)
        {
            log.AppendLine("CW REAL DIMENSION REFERENCE AUDIT");
            log.AppendLine("---------------------------------");
            log.AppendLine("sourceViewId=" + GalroLiaElementIdCompat.GetValue(view.Id).ToString());
            log.AppendLine("sourceViewName=" + (view.Name ?? string.Empty));
            log.AppendLine("cwCode=" + (item.Code ?? string.Empty));
            log.AppendLine("representativeWallId=" + GalroLiaElementIdCompat.GetValue(wall.Id).ToString());
            log.AppendLine("dimensionRole=" + role);
            log.AppendLine("expectedValueMm=" + ((int)Math.Round(expectedMm)).ToString());
            log.AppendLine("widthReferenceAuthority=" + (pair != null ? pair.Authority : string.Empty));
            if (pair != null)
            {
                log.AppendLine("candidateReferenceCount=2");
                log.AppendLine("selectedStartElementId=" + GalroLiaElementIdCompat.GetValue(pair.StartElementId).ToString());
                log.AppendLine("selectedStartStableRepresentation=" + pair.StartStableRepresentation);
                log.AppendLine("selectedStartStationMm=" + pair.StartStationMm.ToString("0.###"));
                log.AppendLine("selectedEndElementId=" + GalroLiaElementIdCompat.GetValue(pair.EndElementId).ToString());
                log.AppendLine("selectedEndStableRepresentation=" + pair.EndStableRepresentation);
                log.AppendLine("selectedEndStationMm=" + pair.EndStationMm.ToString("0.###"));
                log.AppendLine("selectedMeasuredValueMm=" + pair.MeasuredMm.ToString("0.###"));
                log.AppendLine("measurementDifferenceMm=" + Math.Abs(pair.MeasuredMm - expectedMm).ToString("0.###"));
                log.AppendLine("referenceArrayCount=2");
                log.AppendLine("referenceValidationPassed=yes");
                log.AppendLine("failureReason=");
            }
            else
            {
                log.AppendLine("candidateReferenceCount=0");
                log.AppendLine("referenceArrayCount=0");
                log.AppendLine("referenceValidationPassed=no");
                log.AppendLine("failureReason=" + (failure ?? string.Empty));
            }

            log.AppendLine();
        }

        /// <summary>
        /// Writes a creation-audit block with the same keys as AppendCreationAudit for a role that
        /// failed before any dimension line existed. Line, value and id fields are left empty or
        /// zero, and auditPassed is always no.
        /// </summary>
        private static void AppendCreationFailure(StringBuilder log, CurtainWallPresentationItem item, ViewSection view, string role, string failure)
        {
            log.AppendLine("CW REAL DIMENSION CREATION AUDIT");
            log.AppendLine("--------------------------------");
            log.AppendLine("sourceViewId=" + (view != null ? GalroLiaElementIdCompat.GetValue(view.Id).ToString() : "0"));
            log.AppendLine("cwCode=" + (item.Code ?? string.Empty));
            log.AppendLine("dimensionRole=" + role);
            log.AppendLine("dimensionTypeName=" + OverallDimensionTypeName);
            log.AppendLine("dimensionLineIsBound=no");
            log.AppendLine("dimensionLineStart=");
            log.AppendLine("dimensionLineEnd=");
            log.AppendLine("dimensionOffsetPaperMm=7");
            log.AppendLine("dimensionElementId=0");
            log.AppendLine("dimensionCreated=no");
            log.AppendLine("owningViewId=" + (view != null ? GalroLiaElementIdCompat.GetValue(view.Id).ToString() : "0"));
            log.AppendLine("actualReferenceCount=0");
            log.AppendLine("actualMeasuredValueMm=");
            log.AppendLine("expectedValueMm=");
            log.AppendLine("valueDifferenceMm=");
            log.AppendLine("cropExpansionRequired=no");
            log.AppendLine("cropExpansionDirection=");
            // This reads the item's current fit flag, which during dimension creation still holds
            // the value left by any earlier fitting of this item.
            log.AppendLine("viewportStillFitsCell=" + (item.ViewportFitsCell ? "yes" : "no"));
            log.AppendLine("auditPassed=no");
            log.AppendLine("failureReason=" + (failure ?? string.Empty));
            log.AppendLine();
        }

        /// <summary>
        /// Writes a creation-audit block for one dimension attempt. It records the line endpoints
        /// in model feet, the created id, and the expected and measured values with their
        /// difference. The crop fields are written as passed in, and every call in this class
        /// passes false, false and an empty direction because crop expansion runs later.
        /// </summary>
        private static void AppendCreationAudit(
            StringBuilder log,
            CurtainWallPresentationItem item,
            ViewSection view,
            string role,
            DimensionType dimensionType,
            Line dimensionLine,
            Dimension dimension,
            double expectedMm,
            double measuredMm,
            bool cropExpansionRequired,
            bool cropExpanded,
            string cropExpansionDirection,
            bool created,
            string failure)
        {
            log.AppendLine("CW REAL DIMENSION CREATION AUDIT");
            log.AppendLine("--------------------------------");
            log.AppendLine("sourceViewId=" + (view != null ? GalroLiaElementIdCompat.GetValue(view.Id).ToString() : "0"));
            log.AppendLine("cwCode=" + (item.Code ?? string.Empty));
            log.AppendLine("dimensionRole=" + role);
            log.AppendLine("dimensionTypeName=" + (dimensionType != null ? dimensionType.Name : OverallDimensionTypeName));
            log.AppendLine("dimensionLineIsBound=yes");
            if (dimensionLine != null)
            {
                log.AppendLine("dimensionLineStart=" + FormatPoint(dimensionLine.GetEndPoint(0)));
                log.AppendLine("dimensionLineEnd=" + FormatPoint(dimensionLine.GetEndPoint(1)));
            }
            else
            {
                log.AppendLine("dimensionLineStart=");
                log.AppendLine("dimensionLineEnd=");
            }

            log.AppendLine("dimensionOffsetPaperMm=7");
            log.AppendLine("dimensionElementId=" + (dimension != null ? GalroLiaElementIdCompat.GetValue(dimension.Id).ToString() : "0"));
            log.AppendLine("dimensionCreated=" + (created ? "yes" : "no"));
            log.AppendLine("owningViewId=" + (view != null ? GalroLiaElementIdCompat.GetValue(view.Id).ToString() : "0"));
            log.AppendLine("actualReferenceCount=" + (created ? "2" : "0"));
            log.AppendLine("actualMeasuredValueMm=" + measuredMm.ToString("0.###"));
            log.AppendLine("expectedValueMm=" + expectedMm.ToString("0.###"));
            log.AppendLine("valueDifferenceMm=" + Math.Abs(measuredMm - expectedMm).ToString("0.###"));
            log.AppendLine("cropExpansionRequired=" + (cropExpansionRequired ? "yes" : "no"));
            log.AppendLine("cropExpansionDirection=" + (cropExpansionDirection ?? string.Empty));
            log.AppendLine("viewportStillFitsCell=" + (item.ViewportFitsCell ? "yes" : "no"));
            log.AppendLine("auditPassed=" + (created ? "yes" : "no"));
            log.AppendLine("failureReason=" + (failure ?? string.Empty));
            log.AppendLine();
        }

        /// <summary>
        /// Returns the crop box centre in model coordinates: the midpoint of Min and Max in the
        /// box's local frame, mapped through its transform. It returns null without a crop box or
        /// transform, and FindRepresentativeWall then scores by area alone.
        /// </summary>
        private static XYZ GetCropCentre(ViewSection view)
        {
            BoundingBoxXYZ crop = view.CropBox;
            if (crop == null || crop.Transform == null)
            {
                return null;
            }

            XYZ localCentre = new XYZ(0.5 * (crop.Min.X + crop.Max.X), 0.5 * (crop.Min.Y + crop.Max.Y), 0.5 * (crop.Min.Z + crop.Max.Z));
            return crop.Transform.OfPoint(localCentre);
        }

        /// <summary>
        /// Returns the area in square feet of the rectangle covering the box's eight corners once
        /// projected onto the view's right and up axes. For example, a box spanning 10 ft across
        /// and 12 ft up gives 120. Math.Max keeps the result at zero or above.
        /// </summary>
        private static double GetProjectedArea(ViewSection view, BoundingBoxXYZ bounds)
        {
            XYZ origin = view.Origin;
            XYZ right = view.RightDirection;
            XYZ up = view.UpDirection;
            double minAcross = double.MaxValue;
            double maxAcross = double.MinValue;
            double minUp = double.MaxValue;
            double maxUp = double.MinValue;
            foreach (XYZ corner in GetTransformedCorners(bounds))
            {
                double across = (corner - origin).DotProduct(right);
                double height = (corner - origin).DotProduct(up);
                if (across < minAcross)
                {
                    minAcross = across;
                }

                if (across > maxAcross)
                {
                    maxAcross = across;
                }

                if (height < minUp)
                {
                    minUp = height;
                }

                if (height > maxUp)
                {
                    maxUp = height;
                }
            }

            return Math.Max(0d, maxAcross - minAcross) * Math.Max(0d, maxUp - minUp);
        }

        /// <summary>
        /// Returns the centre of the element's view bounding box, or of its model box when the view
        /// gives none. Without either it returns the model origin, so depth calculations then
        /// measure to the origin's position along the view normal.
        /// </summary>
        private static XYZ GetBoundingBoxCentre(Element element, View view)
        {
            BoundingBoxXYZ bounds = element.get_BoundingBox(view) ?? element.get_BoundingBox(null);
            if (bounds == null)
            {
                return XYZ.Zero;
            }

            return new XYZ(0.5 * (bounds.Min.X + bounds.Max.X), 0.5 * (bounds.Min.Y + bounds.Max.Y), 0.5 * (bounds.Min.Z + bounds.Max.Z));
        }

        /// <summary>
        /// Returns the box's eight corners mapped through its transform into model coordinates. A
        /// null transform is treated as identity.
        /// </summary>
        private static XYZ[] GetTransformedCorners(BoundingBoxXYZ bounds)
        {
            XYZ min = bounds.Min;
            XYZ max = bounds.Max;
            Transform transform = bounds.Transform ?? Transform.Identity;
            XYZ[] corners =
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
            XYZ[] transformed = new XYZ[8];
            for (int index = 0; index < 8; index++)
            {
                transformed[index] = transform.OfPoint(corners[index]);
            }

            return transformed;
        }

        /// <summary>
        /// Returns the eight corners exactly as stored in Min and Max, without applying the box
        /// transform. ExpandCropForDimensions uses it for dimension bounding boxes.
        /// </summary>
        private static XYZ[] GetCorners(BoundingBoxXYZ bounds)
        {
            XYZ min = bounds.Min;
            XYZ max = bounds.Max;
            return new[]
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
        }

        /// <summary>
        /// Converts a paper length to a model length at the given scale: paper mm × scale / 304.8.
        /// For example, 1 mm at 1:100 is ≈0.328 ft.
        /// </summary>
        private static double PaperMmToModelFeet(double paperMm, int scale)
        {
            return paperMm * scale / MillimetresPerFoot;
        }

        /// <summary>
        /// Returns an empty string when the reference cannot be converted. Callers treat empty as
        /// "cannot deduplicate" in CollectFaceCandidatesFromGeometry, and the empty value is logged
        /// as it is.
        /// </summary>
        private static string ToStableRepresentation(Document doc, Reference reference)
        {
            try
            {
                return reference.ConvertToStableRepresentation(doc);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Formats a point as comma-separated X, Y and Z in model feet with up to four decimals,
        /// using the current culture's number format. A null point gives an empty string.
        /// </summary>
        private static string FormatPoint(XYZ point)
        {
            if (point == null)
            {
                return string.Empty;
            }

            return point.X.ToString("0.####") + "," + point.Y.ToString("0.####") + "," + point.Z.ToString("0.####");
        }

        /// <summary>
        /// One reference that could end a dimension, with where it sits along the measuring axis
        /// and how strongly it is preferred.
        /// </summary>
        private class ReferenceCandidate
        {
            public Reference Reference;
            /// <summary>
            /// The source label, one of "Wall", "Panel", "Mullion" or "CurtainGrid", used in the
            /// audit flags.
            /// </summary>
            public string Kind;
            /// <summary>
            /// Signed distance in feet from the view origin along the measuring axis: right for
            /// width, up for height.
            /// </summary>
            public double Station;
            public XYZ Origin;
            public XYZ Normal;
            /// <summary>
            /// Tie-breaker at an extreme station, where higher wins: wall 1, panel 2, mullion 3,
            /// grid 4.
            /// </summary>
            public int Priority;
            /// <summary>
            /// The reference's stable representation, used as the deduplication key and as the
            /// identifier written to the audit.
            /// </summary>
            public string StableRepresentation;
            public ElementId ElementId = ElementId.InvalidElementId;
        }

        /// <summary>
        /// The two references handed to NewDimension, together with the data needed to place the
        /// line and audit it. Authority names the source that produced the pair.
        /// </summary>
        private class ReferencePair
        {
            public Reference Start;
            public Reference End;
            public double MeasuredMm;
            public string Authority;
            /// <summary>
            /// Unlike ReferenceCandidate.Station, these stations are in millimetres.
            /// TryCreateDimension divides them by 304.8 to set where the dimension line begins and
            /// ends.
            /// </summary>
            public double StartStationMm;
            public double EndStationMm;
            /// <summary>
            /// Both ids start as InvalidElementId, so a pair built without ids still prints through
            /// the id helper rather than failing on null.
            /// </summary>
            public ElementId StartElementId = ElementId.InvalidElementId;
            public ElementId EndElementId = ElementId.InvalidElementId;
            public string StartStableRepresentation = string.Empty;
            public string EndStableRepresentation = string.Empty;
        }
    }
}
