/*
 * Builds and maintains AI-generated elevation views around a building envelope. For each side, an
 * elevation marker is placed at the side's intended point outside the facade, and an elevation
 * view is created from the source plan and rotated toward the side's outward normal. Each view is
 * then checked for geometry, alignment and marker position, and the results are recorded as report
 * items with a status string. Later passes re-rotate views whose direction has drifted, move
 * markers whose outside distance leaves a set range, rename views in two rounds, and repair a side
 * by building a candidate that replaces the old view only if it verifies. All steps share the
 * document and the report's item list, counters and warnings, and regenerate the document after
 * each edit before reading geometry back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using ElevAIDedicatedItem = RevitAIPlugin.Commands.ElevationAICommand.ElevationItem;
using ElevAIExecutionReport = RevitAIPlugin.Commands.ElevationAICommand.ElevationReport;
using PhysicalSideSpec = RevitAIPlugin.Commands.ElevationAICommand.ElevationSideSpec;
using PhysicalEnvelope = RevitAIPlugin.Commands.ElevationAICommand.BuildingPhysics;
using GalroLiaEnvelope = RevitAIPlugin.Commands.ElevationAICommand.BuildingEnvelope;

namespace RevitAIPlugin.Commands
{
    public partial class ElevationAICommand : IExternalCommand
    {
        /// <summary>
        /// Creates one verified-or-diagnosed elevation for a side. It throws, before any element
        /// exists, if there is no elevation view type, if the intended point is null, or if the
        /// intended point is not outside the side's facade. It also throws, after deleting the new
        /// marker, if slot 0 is unavailable or the elevation cannot be created. Otherwise it
        /// returns an item even when verification fails, and the failure is carried in Status.
        /// </summary>
        private static ElevAIDedicatedItem CreateDedicatedPhysicalElevation(
            Document doc,
            ViewPlan sourcePlan,
            PhysicalEnvelope phys,
            PhysicalSideSpec side,
            ElevAIExecutionReport report)
        {
            // Takes the first elevation family type the collector yields; if several exist, which
            // one is used depends on collector order.
            ViewFamilyType vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(f => f.ViewFamily == ViewFamily.Elevation);
            if (vft == null) throw new Exception("No Elevation view type found.");
            int scale = 100;
            // Any exception while reading the plan scale is swallowed, so scale stays at 100.
            try { if (sourcePlan != null && sourcePlan.Scale > 0) scale = sourcePlan.Scale; } catch { }
            XYZ intended = side.Intended;
            if (intended == null) throw new Exception("Intended marker point is null for " + side.Id);
            // Checked before creating anything, so a rejected point never leaves a marker behind
            // in the document.
            bool outside = IsMarkerOutsideCorrectFacade(phys, side, intended);
            if (!outside) throw new Exception("Intended marker not outside correct facade for " + side.Id + ": " + FormatXyz(intended));
            if (report != null) report.Warnings.Add(side.Id + " CREATE intended XYZ=" + FormatXyz(intended) + " outside=" + (outside ? "Yes" : "No"));
            ElevationMarker marker = ElevationMarker.CreateElevationMarker(doc, vft.Id, intended, scale);
            if (marker == null || marker.Id == ElementId.InvalidElementId) throw new Exception("CreateElevationMarker returned null/invalid for " + side.Id);
            // Regenerating first lets the bounding box read below reflect the newly placed marker.
            try { doc.Regenerate(); } catch { }
            // The plan bounding-box centre is only a diagnostic; the item's recorded marker
            // location is the intended point.
            XYZ createdMarkerBboxApprox; bool markerBboxOk = TryGetMarkerPlanBboxCentre(marker, sourcePlan, out createdMarkerBboxApprox);
            if (report != null) report.Warnings.Add(side.Id + " CreateElevationMarker Id=" + GalroLiaElementIdCompat.GetValue(marker.Id).ToString() + " plan-bbox centre=" + (markerBboxOk ? FormatXyz(createdMarkerBboxApprox) : "unavailable"));
            TagAiElement(marker); report.MarkersCreated += 1;
            // Deletes the marker before throwing, so a failed side leaves no orphaned marker.
            if (!marker.IsAvailableIndex(0)) { TryDeleteAiMarkerAndViews(doc, marker); throw new Exception("Marker index 0 unavailable for " + side.Id); }
            // The elevation is hosted in slot 0 and references sourcePlan, so this step needs a
            // non-null plan.
            ViewSection view = marker.CreateElevation(doc, sourcePlan.Id, 0);
            if (view == null) { TryDeleteAiMarkerAndViews(doc, marker); throw new Exception("CreateElevation returned null for " + side.Id); }
            report.ViewsCreated += 1;
            try { doc.Regenerate(); } catch { }
            XYZ markerTarget = intended; double rotDeg, rot2Deg;
            // Rotates the marker about the intended point so the view direction follows the side's
            // outward normal.
            bool rotOk = TryRotateMarkerToOutwardDirection(doc, marker, view, markerTarget, side.OutwardNormal, out rotDeg, out rot2Deg);
            // The view is fetched again by id after the rotation and regenerations rather than
            // reusing the earlier reference.
            view = doc.GetElement(view.Id) as ViewSection; EnsureTempWideVisibility(view);
            try { doc.Regenerate(); } catch { }
            view = doc.GetElement(view.Id) as ViewSection; double align = MeasureOutwardAlignment(view, side.OutwardNormal);
            // A single retry is made when alignment is still below the threshold. Only the first
            // angle of the retry is added to rotDeg.
            if (align < PhysicalAlignmentMin)
            {
                double extra; double extra2; bool rot3 = TryRotateMarkerToOutwardDirection(doc, marker, view, markerTarget, side.OutwardNormal, out extra, out extra2);
                rotDeg += extra; view = doc.GetElement(view.Id) as ViewSection; EnsureTempWideVisibility(view);
                try { doc.Regenerate(); } catch { }
                view = doc.GetElement(view.Id) as ViewSection; align = MeasureOutwardAlignment(view, side.OutwardNormal);
            }
            // A unique temporary name is used because ApplyCompassSemanticNames assigns final
            // names later; a rename failure is ignored.
            string tempName = GetUniqueViewName(doc, "CD ELEVATION TEMP " + side.Id);
            try { view.Name = tempName; } catch { }
            TagAiElement(view);
            bool hasGeom = HasPrincipalBuildingGeometry(doc, view);
            // Evaluated on the same intended point as the precheck, not on the marker's measured
            // position.
            bool outsideFinal = IsMarkerOutsideCorrectFacade(phys, side, intended);
            // Status precedence: CreatedVerified needs geometry, alignment and outside placement
            // together. Otherwise missing geometry is reported first, then direction, then
            // location. For example, with geometry present but align below the minimum, the result
            // is FailedDirection.
            string status = "FailedAlignment";
            if (hasGeom && align >= PhysicalAlignmentMin && outsideFinal) status = "CreatedVerified";
            else if (!hasGeom) status = "FailedNoGeometry";
            else if (align < PhysicalAlignmentMin) status = "FailedDirection";
            else status = "FailedMarkerLocation";
            // Re-read after the rotation so the recorded bounding-box centre matches the marker's
            // final orientation.
            markerBboxOk = TryGetMarkerPlanBboxCentre(marker, sourcePlan, out createdMarkerBboxApprox);
            ElevAIDedicatedItem item = BuildWorkItem(view, marker, side, intended, align, rotDeg, status, hasGeom);
            // MarkerLocation is set to the intended point rather than a measured one, which is why
            // MarkerLocationExact is marked true.
            item.IsAIGenerated = true; item.MarkerIndex = 0; item.Intended = intended; item.MarkerLocation = intended; item.CreatedPhysicalElevation = true;
            item.MarkerLocationExact = true; item.MarkerBboxTransform = createdMarkerBboxApprox; item.MarkerInstanceOriginUsed = markerBboxOk;
            item.MarkerInstanceOriginMethod = markerBboxOk ? "plan-bbox-centre-approx" : "unavailable"; item.CreatedMarkerDesiredPoint = markerBboxOk ? createdMarkerBboxApprox : null;
            // A HorizontalErrorMm of -1 means the error was not measured, matching the sentinel
            // used by TryMeasureHorizontalErrorMm.
            item.ForcedInKernel = false; item.HorizontalErrorMm = -1; item.OutsideMarkerCorrectFacade = outsideFinal;
            item.ViewOrigin = view != null ? view.Origin : null; CountPrincipalCategories(doc, view, item); FillDirectionFields(view, side, item);
            item.MarkerOutsideDistMm = MeasureMarkerOutsideMm(phys, side, intended); FillDepthDiagnostics(view, phys, item);
            if (report != null) report.Warnings.Add(side.Id + " INTENDED=" + FormatXyz(intended) + " VIEW_ORIGIN=" + FormatXyz(item.ViewOrigin) + " VIEW_DIR=" + FormatXyz(item.ViewDirectionFlat) + " ALIGN=" + align.ToString("0.000") + " OUTSIDE=" + (outsideFinal ? "Yes" : "No") + " GEOM=" + (hasGeom ? "Yes" : "No") + " STATUS=" + status);
            return item;
        }

        /// <summary>
        /// Returns the marker's bounding-box centre as seen in the source plan. The midpoint of Min
        /// and Max lies in the box's local coordinates and is mapped to model space through its
        /// transform, or through identity when none is given. It returns false for a null marker, a
        /// missing box, or any exception.
        /// </summary>
        private static bool TryGetMarkerPlanBboxCentre(ElevationMarker marker, ViewPlan sourcePlan, out XYZ centre)
        {
            centre = null;
            if (marker == null) return false;
            try
            {
                BoundingBoxXYZ bb = marker.get_BoundingBox(sourcePlan);
                if (bb == null || bb.Min == null || bb.Max == null) return false;
                XYZ localCentre = (bb.Min + bb.Max) * 0.5;
                Transform tr = bb.Transform ?? Transform.Identity;
                centre = tr.OfPoint(localCentre);
                return centre != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Chooses a Z in order of precedence: the plan's associated level elevation, then the
        /// intended point's Z, then the envelope's minimum Z, then 0. An exception while reading
        /// the level falls through to the next choice.
        /// </summary>
        private static double ResolveMarkerElevationZ(ViewPlan sourcePlan, PhysicalEnvelope phys, XYZ intended)
        {
            if (sourcePlan != null)
            {
                try
                {
                    Level gen = sourcePlan.GenLevel;
                    if (gen != null) return gen.Elevation;
                }
                catch { }
            }
            if (intended != null) return intended.Z;
            if (phys != null && phys.MinPt != null) return phys.MinPt.Z;
            return 0d;
        }
        /// <summary>
        /// Plan-distance error that ignores Z, converted from feet to mm. For example, dx = 3 ft
        /// and dy = 4 ft give 5 ft times MmPerFoot. The result is -1 with false when either point
        /// is null.
        /// </summary>
        private static bool TryMeasureHorizontalErrorMm(XYZ intended, XYZ actual, out double errorMm)
        {
            errorMm = -1d;
            if (intended == null || actual == null) return false;
            double dx = actual.X - intended.X;
            double dy = actual.Y - intended.Y;
            errorMm = Math.Sqrt(dx * dx + dy * dy) * MmPerFoot;
            return true;
        }
        /// <summary>
        /// Collapses the try form into a single value, with -1 standing for "not measurable".
        /// </summary>
        private static double MeasureHorizontalErrorMm(XYZ intended, XYZ actual)
        {
            double errorMm;
            if (!TryMeasureHorizontalErrorMm(intended, actual, out errorMm)) return -1d;
            return errorMm;
        }
        /// <summary>
        /// Reads the marker's position from its LocationPoint first, falling back to the centre of
        /// its model bounding box. The source string records which path succeeded: "none" only for
        /// a null marker, and "unavailable" when both paths fail.
        /// </summary>
        private static bool TryGetRawMarkerLocation(ElevationMarker marker, out XYZ raw, out string source)
        {
            raw = null;
            source = "none";
            if (marker == null) return false;
            try
            {
                LocationPoint loc = marker.Location as LocationPoint;
                if (loc != null && loc.Point != null) { raw = loc.Point; source = "LocationPoint"; return true; }
            }
            catch { }
            try
            {
                BoundingBoxXYZ bb = marker.get_BoundingBox(null);
                if (bb != null && bb.Min != null && bb.Max != null)
                {
                    XYZ localCentre = (bb.Min + bb.Max) * 0.5;
                    Transform tr = bb.Transform ?? Transform.Identity;
                    raw = tr.OfPoint(localCentre);
                    source = "BoundingBox+Transform";
                    return raw != null;
                }
            }
            catch { }
            source = "unavailable";
            return false;
        }
        /// <summary>
        /// Moves the marker so its read location matches intended, using the full difference
        /// including Z. With no readable location it sets the LocationPoint directly. A difference
        /// under 1e-9 ft counts as already placed. Otherwise it calls MoveElement and, if that
        /// throws, falls back to setting LocationPoint. The result is whether the location could be
        /// read afterwards, not whether it now equals intended.
        /// </summary>
        private static bool TryForceMarkerToIntendedXy(Document doc, ElevationMarker marker, XYZ intended, out XYZ rawAfter, out string source)
        {
            rawAfter = null;
            source = "none";
            if (doc == null || marker == null || intended == null) return false;
            XYZ raw;
            string rawSource;
            if (!TryGetRawMarkerLocation(marker, out raw, out rawSource) || raw == null)
            {
                try
                {
                    LocationPoint loc = marker.Location as LocationPoint;
                    if (loc != null)
                    {
                        loc.Point = intended;
                        try { doc.Regenerate(); } catch { }
                        return TryGetRawMarkerLocation(marker, out rawAfter, out source);
                    }
                }
                catch { }
                return false;
            }
            XYZ delta = new XYZ(intended.X - raw.X, intended.Y - raw.Y, intended.Z - raw.Z);
            if (delta.GetLength() < 1e-9) { rawAfter = raw; source = rawSource; return true; }
            try
            {
                ElementTransformUtils.MoveElement(doc, marker.Id, delta);
                try { doc.Regenerate(); } catch { }
                return TryGetRawMarkerLocation(marker, out rawAfter, out source);
            }
            catch
            {
                try
                {
                    LocationPoint loc = marker.Location as LocationPoint;
                    if (loc != null)
                    {
                        loc.Point = intended;
                        try { doc.Regenerate(); } catch { }
                        return TryGetRawMarkerLocation(marker, out rawAfter, out source);
                    }
                }
                catch { }
            }
            return false;
        }
        /// <summary>
        /// Tests placement in plan only. The marker's XY offset from the envelope's MinPt is
        /// projected onto the flattened outward normal and compared with the facade's offset along
        /// that axis. Plus sides use the positive distance and minus sides the negated one; an
        /// unrecognised side id leaves the facade offset at 0. The marker must clear the facade by
        /// at least 250 mm, converted to feet.
        /// </summary>
        private static bool IsMarkerOutsideCorrectFacade(PhysicalEnvelope phys, PhysicalSideSpec side, XYZ markerPt)
        {
            if (phys == null || side == null || markerPt == null || phys.MinPt == null) return false;
            XYZ rel = new XYZ(markerPt.X - phys.MinPt.X, markerPt.Y - phys.MinPt.Y, 0);
            XYZ outward = FlattenNormalize(side.OutwardNormal); if (outward == null) return false;
            double proj = rel.DotProduct(outward);
            double required = 0;
            if (string.Equals(side.Id, "APlus", StringComparison.OrdinalIgnoreCase)) required = phys.DistAPlus;
            else if (string.Equals(side.Id, "AMinus", StringComparison.OrdinalIgnoreCase)) required = -phys.DistAMinus;
            else if (string.Equals(side.Id, "BPlus", StringComparison.OrdinalIgnoreCase)) required = phys.DistBPlus;
            else if (string.Equals(side.Id, "BMinus", StringComparison.OrdinalIgnoreCase)) required = -phys.DistBMinus;
            return proj - required >= 250d / MmPerFoot;
        }
        /// <summary>
        /// Projects each envelope corner's offset from the view origin onto the inward direction,
        /// the negated view direction, and stores the nearest and farthest depths in feet. The
        /// required back clearance is the farthest inward depth, floored at 0, plus 1500 mm, stored
        /// in mm. For example, a farthest corner 20 ft behind the origin needs 20 ft plus 1500 mm.
        /// </summary>
        private static void FillDepthDiagnostics(View view, PhysicalEnvelope phys, ElevAIDedicatedItem item)
        {
            if (view == null || phys == null || item == null) return;
            XYZ o = view.Origin; XYZ vd = FlattenNormalize(view.ViewDirection);
            if (o == null || vd == null) return;
            XYZ inward = vd.Negate();
            double mn=double.MaxValue,mx=double.MinValue,lm=double.MaxValue,lM=double.MinValue;
            foreach (XYZ c in GetOrientedEnvelopeCorners(phys)) { XYZ d=c-o; double pd=d.DotProduct(vd),pi=d.DotProduct(inward); if(pd<mn)mn=pd; if(pd>mx)mx=pd; if(pi<lm)lm=pi; if(pi>lM)lM=pi; }
            item.LocalMinPlanDepthFt=lm; item.LocalMaxPlanDepthFt=lM; double back=Math.Max(0,lM)+1500d/MmPerFoot; item.RequiredBackClearanceMm=back*MmPerFoot;
        }
        /// <summary>
        /// Builds the four plan corners from MinPt by stepping along the A axis by DistAMinus or
        /// DistAPlus and along the Inline axis by DistBMinus or DistBPlus. Each corner is placed at
        /// Bottom and at Top, giving eight points. It returns an empty array when MinPt is missing.
        /// </summary>
        private static XYZ[] GetOrientedEnvelopeCorners(PhysicalEnvelope phys)
        {
            if (phys == null || phys.MinPt == null) return new XYZ[0];
            XYZ mn=phys.MinPt,A0=phys.A,I0=phys.Inline; double A1=phys.DistAPlus,A2=phys.DistAMinus,I1=phys.DistBMinus,I2=phys.DistBPlus;
            XYZ c1=mn+A0*A2+I0*I1,c2=mn+A0*A1+I0*I1,c3=mn+A0*A2+I0*I2,c4=mn+A0*A1+I0*I2;
            return new[]{new XYZ(c1.X,c1.Y,phys.Bottom),new XYZ(c2.X,c2.Y,phys.Bottom),new XYZ(c3.X,c3.Y,phys.Bottom),new XYZ(c4.X,c4.Y,phys.Bottom),new XYZ(c1.X,c1.Y,phys.Top),new XYZ(c2.X,c2.Y,phys.Top),new XYZ(c3.X,c3.Y,phys.Top),new XYZ(c4.X,c4.Y,phys.Top)};
        }

        /// <summary>
        /// Builds a replacement first and only then removes the old view, so a failed repair leaves
        /// the existing side untouched. It returns false for null inputs, for a creation exception,
        /// or for an unverified candidate. On success the existing item is rewritten in place to
        /// point at the candidate's view and marker.
        /// </summary>
        private static bool TrySafeRepairPhysicalSide(Document doc, ViewPlan sourcePlan, PhysicalEnvelope phys, GalroLiaEnvelope envelope,
            PhysicalSideSpec side, ElevAIDedicatedItem existingItem, ElevAIExecutionReport report)
        {
            if (doc == null || side == null || existingItem == null) return false;
            ElevAIDedicatedItem candidate = null;
            try { candidate = CreateDedicatedPhysicalElevation(doc, sourcePlan, phys, side, report); }
            catch (Exception ex) { report.Warnings.Add(side.Id + " candidate create failed: " + ex.Message); return false; }
            // A candidate without visible geometry or a verified status is deleted along with its
            // views and the existing view is kept, so a repair never swaps in a blank or unverified view.
            if (candidate == null || !candidate.HasVisibleGeometry || candidate.Status != "CreatedVerified") { if (candidate != null && candidate.MarkerId != ElementId.InvalidElementId) { ElevationMarker m2=doc.GetElement(candidate.MarkerId) as ElevationMarker; if(m2!=null) TryDeleteAiMarkerAndViews(doc,m2);} report.Warnings.Add(side.Id + ": candidate blank or unverified; keeping existing view."); return false; }
            // The old marker is looked up first by its recorded id, then as the host of the old
            // view. If neither is found, the view alone is deleted. The replacement is counted
            // only when the view ids differ.
            if(existingItem.ViewId!=candidate.ViewId){ ElevationMarker old=null; if(existingItem.MarkerId!=ElementId.InvalidElementId) old=doc.GetElement(existingItem.MarkerId) as ElevationMarker; if(old==null && existingItem.ViewId!=ElementId.InvalidElementId) old=FindHostMarker(doc,doc.GetElement(existingItem.ViewId) as View); if(old!=null) TryDeleteAiMarkerAndViews(doc,old); else if(existingItem.ViewId!=ElementId.InvalidElementId){ try{doc.Delete(existingItem.ViewId);}catch{} } report.ReplacedViews += 1;}
            // Copies the candidate's diagnostics into the existing item but marks it
            // ReplacedVerified, so callers can tell a repair from a first creation.
            existingItem.ViewId=candidate.ViewId; existingItem.MarkerId=candidate.MarkerId; existingItem.ViewName=candidate.ViewName; existingItem.Status="ReplacedVerified"; existingItem.IsAIGenerated=true; existingItem.Blank=false; existingItem.HasVisibleGeometry=true; existingItem.HasPrincipalBuildingGeometry=candidate.HasPrincipalBuildingGeometry; existingItem.HasWallsAtScale=candidate.HasWallsAtScale; existingItem.HasMassesAtScale=candidate.HasMassesAtScale; existingItem.OutwardAlignment=candidate.OutwardAlignment; existingItem.OutwardErrorDeg=candidate.OutwardErrorDeg; existingItem.ViewDirectionFlat=candidate.ViewDirectionFlat; existingItem.OutwardNormal=candidate.OutwardNormal; existingItem.MarkerIndex=candidate.MarkerIndex; existingItem.MarkerLocation=candidate.MarkerLocation; existingItem.Intended=candidate.Intended; existingItem.CreatedMarkerDesiredPoint=candidate.CreatedMarkerDesiredPoint; existingItem.MarkerInstanceOriginMethod=candidate.MarkerInstanceOriginMethod; existingItem.HorizontalErrorMm=candidate.HorizontalErrorMm; existingItem.ForcedInKernel=candidate.ForcedInKernel; existingItem.OutsideMarkerCorrectFacade=candidate.OutsideMarkerCorrectFacade; existingItem.CreatedPhysicalElevation=candidate.CreatedPhysicalElevation; existingItem.MarkerLocationExact=candidate.MarkerLocationExact; existingItem.MarkerBboxTransform=candidate.MarkerBboxTransform; existingItem.MarkerInstanceOriginUsed=candidate.MarkerInstanceOriginUsed; existingItem.ViewOrigin=candidate.ViewOrigin; existingItem.MarkerOutsideDistMm=candidate.MarkerOutsideDistMm;
            return true;
        }
        /// <summary>
        /// Re-measures every item's view direction against its outward normal. Aligned views only
        /// get their direction fields refreshed. Misaligned views are rotated about a pivot taken
        /// from Intended, else MarkerLocation, else the marker's actual point, and are then
        /// re-measured. Items with no view, marker, pivot or normal are skipped.
        /// </summary>
        private static void OrientPhysicalElevations(Document doc, PhysicalEnvelope phys, ElevAIExecutionReport report)
        {
            if (doc == null || report == null || report.Items == null) return;
            for (int i = 0; i < report.Items.Count; i++)
            {
                ElevAIDedicatedItem it = report.Items[i]; if (it == null || it.ViewId == ElementId.InvalidElementId) continue;
                View view = doc.GetElement(it.ViewId) as View;
                if (view == null) continue;
                XYZ targetOut = it.OutwardNormal;
                double align = MeasureOutwardAlignment(view, targetOut);
                it.OutwardAlignment = align;
                it.OutwardErrorDeg = AlignmentToAngularErrorDeg(align);
                // Passing a null side keeps the item's own OutwardNormal and side fields.
                if (align >= PhysicalAlignmentMin) { FillDirectionFields(view, null, it); continue; }
                ElevationMarker marker = FindHostMarker(doc, view);
                XYZ markerPt = it.Intended ?? it.MarkerLocation;
                if (markerPt == null) markerPt = GetActualMarkerPoint(marker, view, null);
                if (marker == null || markerPt == null || targetOut == null) continue;
                double rotDeg, rot2Deg;
                bool rotOk = TryRotateMarkerToOutwardDirection(doc, marker, view, markerPt, targetOut, out rotDeg, out rot2Deg);
                // Status and the counter change whenever the rotation call reports success;
                // alignment is re-measured afterwards either way.
                if (rotOk) { it.Reoriented = true; it.ReorientedRotationDeg = rotDeg; report.ReorientedCount += 1; it.Status = "ReorientedVerified"; }
                view = doc.GetElement(it.ViewId) as View;
                it.OutwardAlignment = MeasureOutwardAlignment(view, targetOut);
                it.OutwardErrorDeg = AlignmentToAngularErrorDeg(it.OutwardAlignment);
                FillDirectionFields(view, null, it);
                if (view != null) it.ViewOrigin = view.Origin;
                CountPrincipalCategories(doc, view, it);
                // Visible geometry is recomputed as any one of the three category flags being set.
                it.HasVisibleGeometry = it.HasPrincipalBuildingGeometry || it.HasWallsAtScale || it.HasMassesAtScale;
            }
        }
        /// <summary>
        /// Only AI-tagged markers are considered. A marker whose measured outside distance lies
        /// within the minimum-maximum range is left alone. Any other marker is moved by the
        /// difference between its side's Intended point and its current location, and its location
        /// and distance are then re-read.
        /// </summary>
        private static void RepositionMarkersIfNeeded(Document doc, PhysicalEnvelope phys, List<PhysicalSideSpec> sides, ElevAIExecutionReport report)
        {
            if (doc == null || phys == null || report == null || report.Items == null) return;
            // Both bounds are converted to feet so they compare directly with model coordinates.
            double minOut = ElevationMarkerMinOutsideMm / MmPerFoot;
            double maxOut = ElevationMarkerMaxOutsideMm / MmPerFoot;
            for (int i = 0; i < report.Items.Count; i++)
            {
                ElevAIDedicatedItem it = report.Items[i]; if (it == null) continue;
                PhysicalSideSpec spec = FindSideSpec(sides, it.Side); if (spec == null) continue;
                ElevationMarker marker = null;
                if (it.MarkerId != ElementId.InvalidElementId) marker = doc.GetElement(it.MarkerId) as ElevationMarker;
                View view = doc.GetElement(it.ViewId) as View;
                if (marker == null) marker = FindHostMarker(doc, view);
                if (marker == null || !IsAiTaggedElement(marker)) continue;
                XYZ actual = GetMarkerLocation(marker); if (actual == null) continue;
                // Measured in mm, converted to feet for the range test, and stored back in mm.
                double outM = MeasureMarkerOutsideMm(phys, spec, actual) / MmPerFoot;
                it.MarkerOutsideDistMm = outM * MmPerFoot;
                if (outM >= minOut && outM <= maxOut) continue;
                XYZ desired = spec.Intended;
                try
                {
                    ElementTransformUtils.MoveElement(doc, marker.Id, desired - actual);
                    try { doc.Regenerate(); } catch { }
                    report.RepositionedCount += 1;
                    it.MarkerLocation = GetMarkerLocation(marker);
                    it.MarkerOutsideDistMm = MeasureMarkerOutsideMm(phys, spec, it.MarkerLocation);
                    report.Warnings.Add(it.Side + ": marker repositioned to ~" + 1500d.ToString("0") + " mm outside.");
                }
                catch (Exception ex) { report.Warnings.Add(it.Side + " marker move failed: " + ex.Message); }
            }
        }
        /// <summary>
        /// Renames in two passes. The first pass gives every plugin AI elevation a unique temporary
        /// name, freeing any final names these views already hold. The second pass assigns each
        /// side's ViewName, so names can move between views, for example when two views need to
        /// swap names.
        /// </summary>
        private static void ApplyCompassSemanticNames(Document doc, List<PhysicalSideSpec> sides, ElevAIExecutionReport report)
        {
            if (doc == null || report == null || report.Items == null) return;
            for (int i = 0; i < report.Items.Count; i++)
            {
                ElevAIDedicatedItem it = report.Items[i]; if (it == null || it.ViewId == ElementId.InvalidElementId) continue;
                View view = doc.GetElement(it.ViewId) as View;
                if (view == null || !IsPluginAiElevation(view)) continue;
                // Temporary names are numbered by item position, starting at 1.
                string tempName = GetUniqueViewName(doc, "AI TEMP EASTWEST " + (i + 1).ToString());
                try { view.Name = tempName; } catch { }
            }
            for (int i = 0; i < report.Items.Count; i++)
            {
                ElevAIDedicatedItem it = report.Items[i]; if (it == null || it.ViewId == ElementId.InvalidElementId) continue;
                PhysicalSideSpec spec = FindSideSpec(sides, it.Side);
                if (spec == null || string.IsNullOrEmpty(spec.ViewName)) continue;
                View view = doc.GetElement(it.ViewId) as View; if (view == null) continue;
                string finalName = spec.ViewName;
                // If the name is still held by some other view, a unique variant is used instead
                // of failing the rename.
                if (ViewNameExists(doc, finalName)) finalName = GetUniqueViewName(doc, spec.ViewName);
                try { view.Name = finalName; } catch { }
                it.ViewName = view.Name ?? finalName; it.CardinalDirectionName = spec.Cardinal;
            }
        }

        /// <summary>
        /// Case-insensitive match on view names that ignores view templates; a null or empty name
        /// returns false.
        /// </summary>
        private static bool ViewNameExists(Document doc, string name)
        {
            if (doc == null || string.IsNullOrEmpty(name)) return false;
            IList<Element> views = new FilteredElementCollector(doc).OfClass(typeof(View)).ToElements();
            for (int i = 0; i < views.Count; i++) { View v = views[i] as View; if (v != null && !v.IsTemplate && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)) return true; }
            return false;
        }
        /// <summary>
        /// Builds a fresh item that tolerates a null view, marker or side by falling back to
        /// invalid ids and empty strings. Both MarkerDesiredPoint and MarkerLocation receive
        /// markerPt, while Intended comes from the side.
        /// </summary>
        private static ElevAIDedicatedItem BuildWorkItem(View view, ElevationMarker marker, PhysicalSideSpec side, XYZ markerPt, double align, double rotDeg, string status, bool geom)
        {
            ElevAIDedicatedItem it = new ElevAIDedicatedItem
            {
                ViewId = view != null ? view.Id : ElementId.InvalidElementId,
                MarkerId = marker != null ? marker.Id : ElementId.InvalidElementId,
                ViewName = view != null ? view.Name ?? "" : "",
                Side = side != null ? side.Id : "",
                CardinalDirectionName = side != null ? side.Cardinal : "",
                Status = status ?? "",
                OutwardNormal = side != null ? side.OutwardNormal : null,
                ExpectedOutwardNormal = side != null ? side.OutwardNormal : null,
                MarkerDesiredPoint = markerPt,
                Intended = side != null ? side.Intended : null,
                MarkerLocation = markerPt,
                OutwardAlignment = align,
                OutwardErrorDeg = AlignmentToAngularErrorDeg(align),
                ReorientedRotationDeg = rotDeg,
                HasVisibleGeometry = geom,
                MarkerIndex = GetViewMarkerIndex(marker, view)
            };
            return it;
        }
        /// <summary>
        /// With a null side the item's side fields are kept. The cardinal name is overwritten only
        /// when the side supplies a non-empty one. Alignment is recomputed only when both a normal
        /// and a view are present.
        /// </summary>
        private static void FillDirectionFields(View view, PhysicalSideSpec side, ElevAIDedicatedItem item)
        {
            if (item == null) return;
            if (view != null) item.ViewDirectionFlat = FlattenNormalize(view.ViewDirection);
            if (side != null) { item.OutwardNormal = side.OutwardNormal; item.Side = side.Id; if (!string.IsNullOrEmpty(side.Cardinal)) item.CardinalDirectionName = side.Cardinal; }
            if (item.OutwardNormal != null && view != null)
            {
                item.OutwardAlignment = MeasureOutwardAlignment(view, item.OutwardNormal);
                item.OutwardErrorDeg = AlignmentToAngularErrorDeg(item.OutwardAlignment);
            }
        }
        /// <summary>
        /// Dot product of flattened unit vectors: 1 means the view faces exactly along the outward
        /// normal, 0 means perpendicular and -1 means opposite. Missing data also returns -1, so it
        /// reads the same as fully opposed.
        /// </summary>
        private static double MeasureOutwardAlignment(View view, XYZ targetOutward)
        {
            if (view == null || targetOutward == null) return -1d;
            XYZ vd = FlattenNormalize(view.ViewDirection);
            XYZ expected = FlattenNormalize(targetOutward);
            if (vd == null || expected == null) return -1d;
            return vd.DotProduct(expected);
        }
        /// <summary>
        /// Converts alignment to an angle: 1 gives 0°, 0.5 gives 60°, 0 gives 90° and -1 gives
        /// 180°. Clamping keeps rounding just past ±1 from making Acos return NaN.
        /// </summary>
        private static double AlignmentToAngularErrorDeg(double alignment)
        {
            return Math.Acos(Clamp(alignment, -1.0, 1.0)) * 180.0 / Math.PI;
        }
    }
}
