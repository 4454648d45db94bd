/*
 * Sizes and orients elevation views around a building. It derives a plan frame (A along the
 * dominant wall direction, B perpendicular to it) and a centred origin from envelope points,
 * builds four facade specs offset outside that frame, and labels them North/South/East/West from
 * the project's true-north angle. Model and roof bounding-box corners that overlap the oriented
 * footprint are gathered in world space, then projected into each view's crop-box local frame to
 * set crop width, bottom and top with margins, with one retry using a fallback top margin if the
 * roof top ends up outside. The axes from TryBuildPhysicalBuildingAxes are needed before corner
 * collection, side building or cropping, since all three read its origin, unit axes and facade
 * extents; results and counters go into the shared run report and per-view records.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElevationViewRecord = RevitAIPlugin.Commands.ElevationAICommand.ElevationItem;
using RunReport = RevitAIPlugin.Commands.ElevationAICommand.ElevationReport;
using PhysicalSideSpec = RevitAIPlugin.Commands.ElevationAICommand.ElevationSideSpec;
using PhysicalBuildingAxes = RevitAIPlugin.Commands.ElevationAICommand.BuildingPhysics;
using EnvelopeStats = RevitAIPlugin.Commands.ElevationAICommand.BuildingEnvelope;

namespace RevitAIPlugin.Commands
{
    public partial class ElevationAICommand : IExternalCommand
    {
        /// <summary>
        /// Main building roof solids within the oriented plan envelope — used for
        /// elevation crop height coverage.
        /// </summary>
        private static BuildingRoofCatalog CollectBuildingRoofs(
            Document doc,
            PhysicalBuildingAxes phys,
            EnvelopeStats envelope)
        {
            // The catalog is returned even on early exits, so callers always get a non-null
            // object. Its counters show how many roofs were seen, dropped for an unusable box,
            // dropped as outside the footprint, or kept.
            BuildingRoofCatalog g = new BuildingRoofCatalog();
            if (doc == null || phys == null) return g;

            // Overlap tolerance of 1 mm, expressed in feet, the unit the model coordinates use.
            double tolFt = 1.0 / MmPerFoot;
            IList<Element> roofElems;
            // A failing collector ends the scan with an empty catalog rather than throwing into
            // the crop step.
            try
            {
                roofElems = new FilteredElementCollector(doc)
                    .OfClass(typeof(RoofBase))
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            catch { return g; }

            for (int i = 0; i < roofElems.Count; i++)
            {
                RoofBase rb = roofElems[i] as RoofBase;
                if (rb == null) continue;
                g.rawCandidates++;

                BoundingBoxXYZ bb = null;
                try { bb = rb.get_BoundingBox(null); } catch { }
                // get_BoundingBox(null) asks for the model-space box rather than one tied to a
                // view; a throw is treated like a missing box and counted under rejectedBbox.
                if (bb == null || !IsUsableBoundingBox(bb)) { g.rejectedBbox++; continue; }

                // Only the plan footprint is tested, in the rotated A/B frame, so a roof is kept
                // at any height as long as its box reaches the facade rectangle.
                if (!PlanBoundingBoxOverlapsOriented(bb, phys, tolFt))
                { g.rejectedOutside++; continue; }
                g.rooves.Add(rb);
                g.plausible++;
                AddBoundingBoxWorldCorners(bb, g.cornersWorld);
            }

            // When no roof qualified, the envelope corners stand in so the crop step still has a
            // height reference; in that case rooves stays empty while cornersWorld is filled.
            if (g.cornersWorld.Count == 0 && envelope != null && envelope.corners != null)
            {
                for (int i = 0; i < envelope.corners.Count; i++)
                    g.cornersWorld.Add(envelope.corners[i]);
            }

            return g;
        }

        private static List<XYZ> CollectBuildingModelWorldCorners(
            Document doc,
            PhysicalBuildingAxes phys,
            EnvelopeStats envelope)
        {
            // Envelope points go in first, even when doc or phys is null, so the result always
            // includes at least the envelope points.
            List<XYZ> g = new List<XYZ>();
            if (envelope != null && envelope.allWorldPoints != null)
            {
                for (int i = 0; i < envelope.allWorldPoints.Count; i++)
                    g.Add(envelope.allWorldPoints[i]);
            }
            if (doc == null || phys == null) return g;

            // Each listed category adds bounding-box corners. Roofs may also appear in the roof
            // catalog, but repeats only feed min/max extents, so they do not change the result.
            BuiltInCategory[] cats = new BuiltInCategory[]
            {
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_Roofs,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_Stairs
            };
            double tolFt = 1.0 / MmPerFoot;
            for (int c = 0; c < cats.Length; c++)
            {
                IList<Element> elems;
                // A category whose collector throws is skipped and the remaining categories are
                // still scanned.
                try
                {
                    elems = new FilteredElementCollector(doc)
                        .OfCategory(cats[c])
                        .WhereElementIsNotElementType()
                        .ToElements();
                }
                catch { continue; }
                for (int i = 0; i < elems.Count; i++)
                {
                    Element el = elems[i];
                    if (el == null) continue;
                    BoundingBoxXYZ bb = null;
                    try { bb = el.get_BoundingBox(null); } catch { }
                    if (bb == null || !IsUsableBoundingBox(bb)) continue;
                    // Same 1 mm footprint test as for roofs, so both corner sets describe the same
                    // building.
                    if (!PlanBoundingBoxOverlapsOriented(bb, phys, tolFt)) continue;
                    AddBoundingBoxWorldCorners(bb, g);
                }
            }
            return g;
        }

        private static bool PlanBoundingBoxOverlapsOriented(
            BoundingBoxXYZ bb,
            PhysicalBuildingAxes phys,
            double tolFt)
        {
            // Projects the eight box corners into the A/B frame relative to phys.origin, then runs
            // a separating-interval test against the facade extents widened by tolFt. For example,
            // with facadeAMax = 20, a box whose projected X runs 25..30 fails the minX check,
            // while one running 19..30 overlaps and passes.
            if (bb == null || phys == null) return false;
            List<XYZ> pts = new List<XYZ>();
            AddBoundingBoxWorldCorners(bb, pts);
            if (pts.Count == 0) return false;

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            // Z is dropped from the offset so the test is purely in plan; a null origin falls back
            // to the world origin.
            XYZ origin = phys.origin ?? XYZ.Zero;
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ rel = new XYZ(pts[i].X - origin.X, pts[i].Y - origin.Y, 0d);
                double x = rel.DotProduct(phys.aHat);
                double y = rel.DotProduct(phys.bHat);
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            if (maxX < phys.facadeAMin - tolFt) return false;
            if (minX > phys.facadeAMax + tolFt) return false;
            if (maxY < phys.facadeBMin - tolFt) return false;
            if (minY > phys.facadeBMax + tolFt) return false;
            return true;
        }

        private static bool TryProjectLocalExtents(
            Transform inverseCrop,
            IList<XYZ> worldCorners,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY)
        {
            // Extents start inverted so the first valid point sets all four; they stay at these
            // sentinels when nothing is projected.
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;
            if (inverseCrop == null || worldCorners == null || worldCorners.Count == 0) return false;

            bool any = false;
            for (int i = 0; i < worldCorners.Count; i++)
            {
                if (worldCorners[i] == null) continue;
                // The inverse crop transform maps world points into crop-box local space, where X
                // runs across the view and Y up it, the same space CropBox.Min/Max use.
                XYZ loc = inverseCrop.OfPoint(worldCorners[i]);
                if (loc.X < minX) minX = loc.X;
                if (loc.X > maxX) maxX = loc.X;
                if (loc.Y < minY) minY = loc.Y;
                if (loc.Y > maxY) maxY = loc.Y;
                any = true;
            }
            // Null entries are skipped; the result is false when the list was empty or held only
            // nulls.
            return any && minX <= maxX && minY <= maxY;
        }

        private static bool CropContainsRoofTop(
            BoundingBoxXYZ crop,
            double highestRoofLocalY,
            double requiredMarginMm)
        {
            // Compares in crop-local feet: the mm margin is converted and added to the roof top,
            // and a 1e-6 slack absorbs rounding after the box is regenerated.
            if (crop == null || crop.Max == null) return false;
            double needY = highestRoofLocalY + (requiredMarginMm / MmPerFoot);
            return crop.Max.Y + 1e-6d >= needY;
        }

        private static bool TryUpdateElevationCrop(
            Document doc,
            View view,
            PhysicalBuildingAxes phys,
            BuildingRoofCatalog roofs,
            List<XYZ> buildingModelCorners,
            ElevationViewRecord item,
            RunReport report)
        {
            // Works entirely in the current crop's local frame. Building and roof corners are
            // projected through its inverse transform and merged into one horizontal span and one
            // vertical range. These are padded and written back, then the regenerated box is
            // re-read to confirm the roof top lies inside.
            if (view == null || phys == null) return false;

            BoundingBoxXYZ crop = null;
            try { crop = view.CropBox; } catch { }
            if (crop == null || crop.Transform == null) return false;

            Transform inv = crop.Transform.Inverse;
            List<XYZ> bldPts = buildingModelCorners ?? new List<XYZ>();
            List<XYZ> roofPts = roofs != null && roofs.cornersWorld != null
                ? roofs.cornersWorld
                : new List<XYZ>();

            double lxMin, lxMax, lyMin, lyMax;
            // Either set may be empty; each flag says whether its extents are real or still
            // sentinel values.
            bool hasBld = TryProjectLocalExtents(inv, bldPts, out lxMin, out lxMax, out lyMin, out lyMax);

            double roofMinX = 0, roofMaxX = 0, roofMinY = 0, roofMaxY = 0;
            bool hasRoof = TryProjectLocalExtents(inv, roofPts, out roofMinX, out roofMaxX, out roofMinY, out roofMaxY);

            if (!hasBld && !hasRoof) return false;

            // The span starts from the building extents when present and widens to include the
            // roof extents; e.g. building X -20..30 with roof X -22..28 gives -22..30.
            double xMin0 = hasBld ? lxMin : roofMinX;
            double xMax0 = hasBld ? lxMax : roofMaxX;
            if (hasRoof)
            {
                if (roofMinX < xMin0) xMin0 = roofMinX;
                if (roofMaxX > xMax0) xMax0 = roofMaxX;
            }

            // NegativeInfinity lets Math.Max pick whichever source exists; the check above
            // guarantees at least one does.
            double highestRoofLocalY = hasRoof ? roofMaxY : double.NegativeInfinity;
            double highestBldLocalY = hasBld ? lyMax : double.NegativeInfinity;
            double highestLocalY = Math.Max(highestRoofLocalY, highestBldLocalY);

            double bottomLocal = hasBld ? lyMin : roofMinY;
            if (hasRoof && roofMinY < bottomLocal) bottomLocal = roofMinY;

            double topBufferMm = ElevationRoofTopMarginMm;
            // The bottom follows the lowest building or roof point minus the bottom margin; the
            // top follows the highest point plus the top margin.
            double cropMinY = bottomLocal - (ElevationBottomMarginMm / MmPerFoot);
            double cropMaxY = highestLocalY + (topBufferMm / MmPerFoot);
            // 375 mm is doubled, so each side gains 750 mm beyond the merged span.
            double xPad = 375d / MmPerFoot;
            double cropMinX = xMin0 - (2d * xPad);
            double cropMaxX = xMax0 + (2d * xPad);

            if (item != null)
            {
                // The unpadded width in mm and the planned top are recorded before any write, so
                // these values stay filled even if the assignment fails; without roof points the
                // roof height is stored as 0.
                item.localRoofHighestY = hasRoof ? highestRoofLocalY : 0d;
                item.localCropTopFt = cropMaxY;
                item.topBufferMm = topBufferMm;
                item.localCropWidthMm = (xMax0 - xMin0) * MmPerFoot;
            }

            if (!AssignCropXy(view, crop, cropMinX, cropMaxX, cropMinY, cropMaxY, report))
                return false;

            // Regeneration makes the view report the crop box Revit actually kept, which may
            // differ from what was assigned; a failing regenerate is ignored.
            try { doc.Regenerate(); } catch { }

            BoundingBoxXYZ updated = null;
            try { updated = view.CropBox; } catch { }

            // With no roof points there is nothing to check, so containment defaults to true.
            bool containsRoof = true;
            if (hasRoof)
            {
                // Zero margin here: only the bare roof top must fit, even though the crop was
                // planned with the top margin added.
                containsRoof = CropContainsRoofTop(updated, highestRoofLocalY, 0d);
                if (!containsRoof)
                {
                    // Retries with the fallback margin, building on the re-read box when there is
                    // one so its transform and Z range carry over. The retry is counted only when
                    // the second assignment succeeds.
                    topBufferMm = ElevationRoofTopMarginFallbackMm;
                    cropMaxY = highestLocalY + (topBufferMm / MmPerFoot);
                    if (AssignCropXy(view, updated ?? crop,
                        cropMinX, cropMaxX, cropMinY, cropMaxY, report))
                    {
                        try { doc.Regenerate(); } catch { }
                        try { updated = view.CropBox; } catch { }
                        containsRoof = CropContainsRoofTop(updated, highestRoofLocalY, 0d);
                        report.retargetedAttempt++;
                        if (item != null)
                        {
                            item.localCropTopFt = cropMaxY;
                            item.topBufferMm = topBufferMm;
                            item.usedRetarget = true;
                        }
                    }
                }
            }

            // A view counts as updated once the first assignment succeeded, even if the roof top
            // still lies outside; that case is tallied separately in roofClippedAfterCrop.
            if (item != null) item.roofTopInsideCrop = !hasRoof || containsRoof;
            report.updated++;
            if (hasRoof && !containsRoof)
            {
                report.roofClippedAfterCrop++;
                if (item != null) item.roofTopInsideCrop = false;
            }
            return true;
        }

        private static bool AssignCropXy(
            View view,
            BoundingBoxXYZ existingCrop,
            double minX,
            double maxX,
            double minY,
            double maxY,
            RunReport report)
        {
            // Builds a fresh box that reuses the old transform and Z depth, so only the in-view
            // X/Y rectangle changes.
            if (view == null || existingCrop == null || existingCrop.Transform == null) return false;
            BoundingBoxXYZ next = new BoundingBoxXYZ();
            next.Transform = existingCrop.Transform;
            next.Min = new XYZ(minX, minY, existingCrop.Min.Z);
            next.Max = new XYZ(maxX, maxY, existingCrop.Max.Z);
            try
            {
                // The crop must be active for CropBox to clip, and its boundary line is hidden. A
                // failure here is counted but does not stop the box from being set.
                view.CropBoxActive = true;
                view.CropBoxVisible = false;
            }
            catch { if (report != null) report.cropActivationNonFatal++; }

            // Only a throw from setting CropBox makes this return false, and that throw is counted
            // in the same counter.
            try { view.CropBox = next; return true; }
            catch { if (report != null) report.cropActivationNonFatal++; return false; }
        }

        /// <summary>
        /// Camera looks along ViewDirection; far clip extends along (origin - ViewDirection).
        /// Far clip covers the full rotated envelope including all modeled extremes.
        /// </summary>
        private static bool TryUpdateFarClip(
            Document doc,
            View view,
            PhysicalBuildingAxes phys,
            EnvelopeStats envelope,
            ElevationViewRecord item,
            RunReport report)
        {
            // The flattened, negated view direction points away from the viewer into the model.
            // Each envelope point's distance along it from the view origin is measured and the
            // largest is kept.
            if (view == null || phys == null) return false;

            XYZ vd = FlattenNormalize(view.ViewDirection);
            if (vd != null) vd = vd.Negate();
            if (vd == null) return false;

            // A null view origin falls back to the building origin.
            XYZ viewOrigin = view.Origin ?? phys.origin;
            // Starting at 0 means points with a negative distance never pull the depth below the
            // added margin.
            double maxAlong = 0d;
            System.Collections.Generic.IList<XYZ> worldPts = envelope != null ? envelope.allWorldPoints : null;
            if (worldPts != null)
            {
                for (int i = 0; i < worldPts.Count; i++)
                {
                    if (worldPts[i] == null) continue; // null guard
                    double along = (worldPts[i] - viewOrigin).DotProduct(vd);
                    if (along > maxAlong) maxAlong = along;
                }
            }

            // Depth is the farthest point plus 1500 mm, raised to any positive requested depth;
            // e.g. a farthest point at 40 ft with no request gives 40 ft plus 1500 mm. A result
            // under 10 mm is replaced by 30 ft.
            double farFt = maxAlong + (1500d / MmPerFoot);
            if (item != null && item.requestedFarClipMm > 0d)
                farFt = Math.Max(farFt, item.requestedFarClipMm / MmPerFoot);
            if (farFt < (10d / MmPerFoot)) farFt = 30d;

            try
            {
                // Offset and activation are set only when the offset parameter exists and is
                // writable; otherwise false is returned without touching the view.
                Parameter attachFarParam = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                if (attachFarParam != null && !attachFarParam.IsReadOnly)
                {
                    Parameter activeParam = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR);
                    if (activeParam != null && !activeParam.IsReadOnly)
                        activeParam.Set(1);

                    attachFarParam.Set(farFt);
                    if (item != null)
                    {
                        item.farClipFtApplied = farFt;
                        // When no depth was requested, the applied depth is written back as the
                        // requested one, in mm.
                        if (item.requestedFarClipMm <= 0d)
                            item.requestedFarClipMm = farFt * MmPerFoot;
                    }
                    return true;
                }
            }
            catch { if (report != null) report.cropActivationNonFatal++; }
            return false;
        }

        private static bool TryGetCompassAxes(Document doc, out CompassAxes compass)
        {
            // The fallback frame is filled before any lookup, so the out value is usable on every
            // false return: north is +Y, and east is north × Z, which is +X.
            compass = new CompassAxes();
            compass.source = "ProjectNorthFallback";
            compass.northDir = XYZ.BasisY;
            compass.eastDir = FlattenNormalize(compass.northDir.CrossProduct(XYZ.BasisZ))
                                ?? XYZ.BasisX;
            compass.southDir = compass.northDir.Negate();
            compass.westDir = compass.eastDir.Negate();
            compass.locationName = "(fallback)";
            compass.trueNorthRad = 0d;
            compass.trueNorthDeg = 0d;
            compass.handednessValid = ValidateCompassHandedness(compass);
            // Returns false on any failure, but fields set before the failure remain; e.g.
            // locationName can hold the real name while the directions stay at the fallback.
            if (doc == null) return false;

            try
            {
                ProjectLocation loc = doc.ActiveProjectLocation;
                if (loc == null) return false;
                compass.locationName = loc.Name ?? "(unnamed)";

                // The position at the internal origin supplies the angle between project north and
                // true north, in radians.
                ProjectPosition pos = loc.GetProjectPosition(XYZ.Zero);
                if (pos == null) return false;
                double angle = pos.Angle;
                compass.trueNorthRad = angle;
                compass.trueNorthDeg = angle * 180d / Math.PI;

                // Rotating +Y about Z by that angle gives true north in model coordinates; east is
                // again north × Z, keeping the same handedness as the fallback.
                Transform rot = Transform.CreateRotation(XYZ.BasisZ, angle);
                XYZ n = FlattenNormalize(rot.OfVector(XYZ.BasisY));
                if (n == null) return false;
                XYZ e = FlattenNormalize(n.CrossProduct(XYZ.BasisZ));
                if (e == null) return false;

                compass.northDir = n;
                compass.eastDir = e;
                compass.southDir = n.Negate();
                compass.westDir = e.Negate();
                compass.source = "TrueNorthFromActiveProjectLocation";
                compass.handednessValid = ValidateCompassHandedness(compass);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Validates the compass basis is a proper orthonormal right-handed frame:
        /// orthogonal N/E, S=-N, W=-E, E = N×Z.
        /// </summary>
        private static bool ValidateCompassHandedness(CompassAxes compass)
        {
            // Every vector is flattened and normalized first, so only plan direction matters; any
            // null or zero-length vector fails the check.
            if (compass == null || compass.northDir == null || compass.eastDir == null
                || compass.southDir == null || compass.westDir == null)
            {
                return false;
            }
            XYZ n = FlattenNormalize(compass.northDir);
            XYZ e = FlattenNormalize(compass.eastDir);
            XYZ s = FlattenNormalize(compass.southDir);
            XYZ w = FlattenNormalize(compass.westDir);
            if (n == null || e == null || s == null || w == null) return false;
            // North and east must be near perpendicular, and south and west near opposite their
            // pairs. East must also match north × Z, which rules out a mirrored frame.
            if (Math.Abs(n.DotProduct(e)) >= OrthogonalDotTol) return false;
            if (n.DotProduct(s) > -PhysicalAlignmentMin) return false;
            if (e.DotProduct(w) > -PhysicalAlignmentMin) return false;
            XYZ eExpected = FlattenNormalize(n.CrossProduct(XYZ.BasisZ));
            if (eExpected == null) return false;
            if (eExpected.DotProduct(e) < PhysicalAlignmentMin) return false;
            return true;
        }

        private static bool TryBuildPhysicalBuildingAxes(
            Document doc,
            ViewPlan sourcePlan,
            EnvelopeStats envelope,
            out PhysicalBuildingAxes phys)
        {
            phys = null;
            // Without envelope points there is nothing to measure extents from, so no axes are
            // built.
            if (envelope == null || envelope.allWorldPoints == null || envelope.allWorldPoints.Count == 0)
                return false;

            XYZ aHat;
            // Axis choice falls back in order: dominant wall direction, then the plan's right
            // direction, then world X.
            if (!TryDetectPrimaryBuildingAxis(doc, sourcePlan, out aHat) || aHat == null)
            {
                if (sourcePlan != null)
                    aHat = FlattenNormalize(sourcePlan.RightDirection);
                if (aHat == null) aHat = XYZ.BasisX;
            }

            aHat = FlattenNormalize(aHat);
            if (aHat == null) return false;

            // B is Z × A, which is A turned 90° counterclockwise in plan; for A = +X this gives
            // +Y.
            XYZ bHat = FlattenNormalize(XYZ.BasisZ.CrossProduct(aHat));
            if (bHat == null) return false;
            if (Math.Abs(aHat.DotProduct(bHat)) >= OrthogonalDotTol) return false;

            double aMin = double.MaxValue, aMax = double.MinValue;
            double bMin = double.MaxValue, bMax = double.MinValue;
            double zMin = double.MaxValue, zMax = double.MinValue;

            // The first pass projects absolute world positions onto A and B to find the footprint
            // centre, and records the full Z range.
            for (int i = 0; i < envelope.allWorldPoints.Count; i++)
            {
                XYZ w = envelope.allWorldPoints[i];
                if (w == null) continue;
                double x = w.DotProduct(aHat);
                double y = w.DotProduct(bHat);
                if (x < aMin) aMin = x;
                if (x > aMax) aMax = x;
                if (y < bMin) bMin = y;
                if (y > bMax) bMax = y;
                if (w.Z < zMin) zMin = w.Z;
                if (w.Z > zMax) zMax = w.Z;
            }

            // A footprint with no width along A or B is rejected.
            if (aMax <= aMin || bMax <= bMin) return false;

            // Since A and B are orthonormal in plan, aHat·ca + bHat·cb is the world XY point at
            // the centre; e.g. A extents 10..50 give ca = 30. Z is set to the middle of the height
            // range.
            double ca = (aMin + aMax) * 0.5d;
            double cb = (bMin + bMax) * 0.5d;
            XYZ origin = aHat * ca + bHat * cb;
            double zMid = (zMin + zMax) * 0.5d;
            origin = new XYZ(origin.X, origin.Y, zMid);

            // Finalize relative extents around the recentred origin.
            aMin = double.MaxValue; aMax = double.MinValue;
            bMin = double.MaxValue; bMax = double.MinValue;
            // The second pass re-measures relative to the new origin, so the facade extents come
            // out about symmetric; A extents 10..50 become -20..20.
            for (int i = 0; i < envelope.allWorldPoints.Count; i++)
            {
                XYZ w = envelope.allWorldPoints[i];
                if (w == null) continue;
                XYZ rel = new XYZ(w.X - origin.X, w.Y - origin.Y, 0d);
                double x = rel.DotProduct(aHat);
                double y = rel.DotProduct(bHat);
                if (x < aMin) aMin = x;
                if (x > aMax) aMax = x;
                if (y < bMin) bMin = y;
                if (y > bMax) bMax = y;
            }

            // zMin and zMax come from the first pass. The facade fields hold origin-relative
            // coordinates, which both the overlap test and the side builder expect.
            phys = new PhysicalBuildingAxes
            {
                aHat = aHat,
                bHat = bHat,
                origin = origin,
                facadeAMin = aMin,
                facadeAMax = aMax,
                facadeBMin = bMin,
                facadeBMax = bMax,
                zMin = zMin,
                zMax = zMax
            };
            return true;
        }

        private static bool TryDetectPrimaryBuildingAxis(
            Document doc,
            ViewPlan sourcePlan,
            out XYZ primaryAxis)
        {
            // Scores wall directions by total length. Each straight wall in the plan, or in the
            // whole model when no plan is given, of at least 1500 mm adds its length to a 5°
            // direction bin; the bin with the most length gives the axis.
            primaryAxis = null;
            if (doc == null) return false;

            const double minLenFt = 1500d / MmPerFoot;
            const double dirBucket = 5d * Math.PI / 180d;

            Dictionary<int, double> bucketScore = new Dictionary<int, double>();
            Dictionary<int, XYZ> bucketDir = new Dictionary<int, XYZ>();

            IList<Element> walls;
            try
            {
                // Collecting by view limits the walls to those visible in the source plan.
                FilteredElementCollector wc = (sourcePlan != null)
                    ? new FilteredElementCollector(doc, sourcePlan.Id)
                    : new FilteredElementCollector(doc);
                walls = wc.OfCategory(BuiltInCategory.OST_Walls)
                          .WhereElementIsNotElementType()
                          .ToElements();
            }
            catch { return false; }

            for (int i = 0; i < walls.Count; i++)
            {
                Wall wall = walls[i] as Wall;
                if (wall == null) continue;
                LocationCurve lc = wall.Location as LocationCurve;
                if (lc == null || lc.Curve == null) continue;
                // Only straight walls count; arcs and other curves are skipped.
                if (!(lc.Curve is Line line)) continue;

                XYZ d = FlattenNormalize(line.Direction);
                if (d == null) continue;
                // Canonical direction: +X, or tie-break toward +Y when dx≈0.
                if (d.X < -1e-9d || (Math.Abs(d.X) < 1e-9d && d.Y < 0d))
                    d = d.Negate();

                double lenFt = line.Length;
                if (lenFt < minLenFt) continue;

                // The flip above gives non-negative X, so opposite wall directions share a bin.
                // Atan2 then lies in (-90°, 90°], and adding π to negatives maps it into [0°,
                // 180°). For example (0.7, -0.7) gives -45°, which becomes 135° and lands in bin
                // 27.
                double ang = Math.Atan2(d.Y, d.X);
                if (ang < 0d) ang += Math.PI;
                int bin = (int)Math.Round(ang / dirBucket);
                // The first wall to land in a bin sets that bin's stored direction; later walls
                // only add length.
                if (!bucketScore.ContainsKey(bin))
                {
                    bucketScore[bin] = 0d;
                    bucketDir[bin] = d;
                }
                bucketScore[bin] += lenFt;
            }

            int bestBin = -1;
            double bestScore = -1d;
            // A bin replaces the leader only with strictly more length, so equal totals keep the
            // one met first.
            foreach (KeyValuePair<int, double> kv in bucketScore)
            {
                if (kv.Value > bestScore) { bestScore = kv.Value; bestBin = kv.Key; }
            }
            if (bestBin < 0 || !bucketDir.ContainsKey(bestBin)) return false;
            primaryAxis = FlattenNormalize(bucketDir[bestBin]);
            return primaryAxis != null;
        }

        /// <summary>
        /// Builds four physical facade elevations in the A/B frame (outward normals on A/B).
        /// Markers sit outside each facade at the envelope's mid height.
        /// </summary>
        private static List<PhysicalSideSpec> BuildFourPhysicalSideSpecs(PhysicalBuildingAxes phys)
        {
            // Each facade gets an outward normal along ±A or ±B and a marker placed 1500 mm beyond
            // that facade's extent from the origin; facadeCoord keeps the signed extent.
            List<PhysicalSideSpec> sides = new List<PhysicalSideSpec>();
            if (phys == null) return sides;

            const double facadeOffsetFt = 1500d / MmPerFoot;
            // Reaches are clamped at 0 so no marker lands on the inner side of the origin; e.g.
            // facadeAMax = 20 puts the A+ marker 20 ft plus 1500 mm along +A.
            double aPlusReach = Math.Max(0d, phys.facadeAMax);
            double aMinusReach = Math.Max(0d, -phys.facadeAMin);
            double bPlusReach = Math.Max(0d, phys.facadeBMax);
            double bMinusReach = Math.Max(0d, -phys.facadeBMin);

            PhysicalSideSpec plus = MakeSide("APlus", phys.aHat,
                phys.origin + phys.aHat * (aPlusReach + facadeOffsetFt), phys.facadeAMax);
            PhysicalSideSpec minus = MakeSide("AMinus", phys.aHat.Negate(),
                phys.origin + phys.aHat.Negate() * (aMinusReach + facadeOffsetFt), phys.facadeAMin);
            PhysicalSideSpec bPlus = MakeSide("BPlus", phys.bHat,
                phys.origin + phys.bHat * (bPlusReach + facadeOffsetFt), phys.facadeBMax);
            PhysicalSideSpec bMinus = MakeSide("BMinus", phys.bHat.Negate(),
                phys.origin + phys.bHat.Negate() * (bMinusReach + facadeOffsetFt), phys.facadeBMin);

            // Order is APlus, AMinus, BPlus, BMinus; the compass mapping finds sides by key, not
            // by position.
            sides.Add(plus);
            sides.Add(minus);
            sides.Add(bPlus);
            sides.Add(bMinus);
            for (int i = 0; i < sides.Count; i++)
            {
                PhysicalSideSpec s = sides[i];
                // Marker height is set to origin.Z, the middle of the envelope's Z range.
                s.marker = new XYZ(s.marker.X, s.marker.Y, phys.origin.Z);
                s.outward = FlattenNormalize(s.outward);
            }
            return sides;
        }

        private static PhysicalSideSpec MakeSide(
            string key,
            XYZ outward,
            XYZ marker,
            double facadeCoord)
        {
            // Compass fields are left empty here for MapPhysicalSidesToCompass to fill.
            PhysicalSideSpec s = new PhysicalSideSpec();
            s.key = key;
            s.outward = outward;
            s.marker = marker;
            s.facadeCoord = facadeCoord;
            return s;
        }

        /// <summary>
        /// Labels A± with whichever compass pair (N/S or E/W) its outward normal aligns with best,
        /// then labels B± with the orthogonal pair.
        /// </summary>
        private static void MapPhysicalSidesToCompass(
            List<PhysicalSideSpec> sides,
            CompassAxes compass,
            RunReport report)
        {
            // Needs all four keyed sides; otherwise nothing is labelled and the report is left
            // unchanged.
            if (sides == null || sides.Count < 4) return;

            XYZ northAxis = compass != null ? compass.northDir : XYZ.BasisY;
            XYZ eastAxis = compass != null ? compass.eastDir : XYZ.BasisX;
            northAxis = FlattenNormalize(northAxis) ?? XYZ.BasisY;
            eastAxis = FlattenNormalize(eastAxis) ?? XYZ.BasisX;

            PhysicalSideSpec plus = FindSideSpec(sides, "APlus");
            PhysicalSideSpec minus = FindSideSpec(sides, "AMinus");
            PhysicalSideSpec bPlus = FindSideSpec(sides, "BPlus");
            PhysicalSideSpec bMinus = FindSideSpec(sides, "BMinus");
            if (plus == null || minus == null || bPlus == null || bMinus == null) return;

            // Scores are absolute cosines of A+ against north and east. The larger decides whether
            // A takes N/S or E/W, with ties going to N/S.
            double sNorth = Math.Abs(plus.outward.DotProduct(northAxis));
            double sEast = Math.Abs(plus.outward.DotProduct(eastAxis));
            // The report flag is set when the two scores differ by under 0.08, which happens when
            // A sits near 45° to the compass, e.g. 0.71 against 0.70.
            bool trueOrthogonal = Math.Abs(sNorth - sEast) < 0.08d;
            if (report != null) report.trueNorthRotationCheck = trueOrthogonal;

            if (sNorth >= sEast)
            {
                // A axis aligns with project North/South.
                if (plus.outward.DotProduct(northAxis) >= 0d)
                {
                    AssignCompass(plus, "NORTH", northAxis);
                    AssignCompass(minus, "SOUTH", northAxis.Negate());
                }
                else
                {
                    AssignCompass(plus, "SOUTH", northAxis.Negate());
                    AssignCompass(minus, "NORTH", northAxis);
                }
                // Within each pair, the sign of the dot product picks which side faces the
                // positive compass direction; B is tested against the other compass axis.
                if (bPlus.outward.DotProduct(eastAxis) >= 0d)
                {
                    AssignCompass(bPlus, "EAST", eastAxis);
                    AssignCompass(bMinus, "WEST", eastAxis.Negate());
                }
                else
                {
                    AssignCompass(bPlus, "WEST", eastAxis.Negate());
                    AssignCompass(bMinus, "EAST", eastAxis);
                }
            }
            else
            {
                // A axis aligns with project East/West.
                if (plus.outward.DotProduct(eastAxis) >= 0d)
                {
                    AssignCompass(plus, "EAST", eastAxis);
                    AssignCompass(minus, "WEST", eastAxis.Negate());
                }
                else
                {
                    AssignCompass(plus, "WEST", eastAxis.Negate());
                    AssignCompass(minus, "EAST", eastAxis);
                }
                if (bPlus.outward.DotProduct(northAxis) >= 0d)
                {
                    AssignCompass(bPlus, "NORTH", northAxis);
                    AssignCompass(bMinus, "SOUTH", northAxis.Negate());
                }
                else
                {
                    AssignCompass(bPlus, "SOUTH", northAxis.Negate());
                    AssignCompass(bMinus, "NORTH", northAxis);
                }
            }

            // Stores the chosen label for each physical side.
            if (report != null)
            {
                report.aPlusDirection = plus.compassRole;
                report.aMinusDirection = minus.compassRole;
                report.bPlusDirection = bPlus.compassRole;
                report.bMinusDirection = bMinus.compassRole;
            }
        }

        private static void AssignCompass(PhysicalSideSpec side, string role, XYZ compassDir)
        {
            // compassRole also drives the view name, e.g. NORTH gives "CD NORTH ELEVATION".
            if (side == null) return;
            side.compassRole = role;
            side.viewName = "CD " + role + " ELEVATION";
            XYZ c = FlattenNormalize(compassDir);
            XYZ o = FlattenNormalize(side.outward);
            // Cosine between the side's normal and its compass direction; it is near 1 when
            // aligned and 0 when either vector is unusable.
            side.outwardDotCompass = (c != null && o != null) ? o.DotProduct(c) : 0d;
        }

        private static void InitElevationDiagnosticsLog(RunReport report)
        {
            // Overwrites a fixed-name log in the temp folder with a header line and a local
            // timestamp, so each run starts a fresh file.
            try
            {
                string path = Path.Combine(
                    Path.GetTempPath(), "RevitAI_ElevationDiagnostics.log");
                File.WriteAllText(
                    path,
                    "RevitAI Elevation Diagnostics — run started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + Environment.NewLine);
                // The path is stored only when the write succeeded; any file error is swallowed
                // and leaves the path unset.
                if (report != null) report.elevationDiagnosticsLogPath = path;
            }
            catch { }
        }
    }
}
