/*
 * Decides where foundation walls cut through a section's slab build-up, and gathers related
 * section geometry. Walls are tested in turn against the section plane, against a world-Z band and
 * against slab stations along the section's right axis. The plane test uses signed distances of
 * the wall's location curve, widened by half the wall thickness seen along the plane normal. Walls
 * that pass become clipped station intervals, and every candidate leaves an audit record plus an
 * optional text log. Floor solids are cut by a line along the right axis to get slab intervals,
 * and section-crossing walls across the document become stations bounded by those intervals.
 * Helpers also delete this view's tagged build-up detail instances and count build-up instances
 * and owned section views elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;
using SectionAxes = RevitAIPlugin.Commands.SectionEnhancementCommand.ViewAxes;
using FoundationStation = RevitAIPlugin.Commands.SectionEnhancementCommand.FoundationWallStation;
using ProjectionRange = RevitAIPlugin.Commands.SectionEnhancementCommand.ProjectedBox;

namespace RevitAIPlugin.Commands
{
    public partial class SectionEnhancementCommand : IExternalCommand
    {
        /// <summary>
        /// Reports whether any final segment shares more than twice tol of length with any cutout
        /// interval, stopping at the first such pair. Example: segment [0, 10] and cutout [9.5, 12]
        /// with tol 0.1 overlap by 0.5, which exceeds 0.2, so the result is true. A cutout of [9.9,
        /// 12] overlaps by only 0.1 and is ignored. Null lists give false.
        /// </summary>
        private static bool FinalSegmentsCrossAnyCutout(List<StationInterval> finalSegments,
            List<StationInterval> intervals, double tol)
        {
            if (finalSegments == null || intervals == null)
            {
                return false;
            }

            for (int i = 0; i < finalSegments.Count; i++)
            {
                for (int k = 0; k < intervals.Count; k++)
                {
                    // Overlap length is the smaller end minus the larger start; it is zero or
                    // negative for disjoint intervals, so one comparison covers both cases.
                    double a0 = Math.Max(finalSegments[i].Start, intervals[k].Start);
                    double a1 = Math.Min(finalSegments[i].End, intervals[k].End);
                    if (a1 - a0 <= tol * 2.0)
                    {
                        continue;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each candidate must pass three checks in this order: crossing the section plane,
        /// reaching the build-up Z band, and overlapping a master slab interval or the left/right
        /// bounds. Its interval is then clipped to the bounds and kept only if wider than cutTol.
        /// audits must be non-null because every candidate appends one record; planeAudit may be
        /// null to skip the text log. NaN bounds mean that side is unbounded.
        /// </summary>
        private List<StationInterval> CollectFoundationWallCutoutIntervals(
            Document doc,
            View view,
            SectionAxes axes,
            List<FoundationStation> foundations,
            List<StationInterval> masterIntervals,
            double leftBound,
            double rightBound,
            double buildUpBottomZ,
            double buildUpTopZ,
            double cutTol,
            List<WallStationAudit> audits,
            StringBuilder planeAudit)
        {
            // Intervals come out in foundation order and are neither merged nor sorted here, so
            // adjacent walls can yield overlapping entries.
            List<StationInterval> raw = new List<StationInterval>();
            if (doc == null || axes == null || foundations == null)
            {
                return raw;
            }

            // Without a view, the plane falls back to the axes origin with world Y as its normal,
            // so the plane test still runs when only axes are given.
            XYZ sectionOrigin = view != null ? view.Origin : axes.Origin;
            XYZ sectionNormal = view != null ? view.ViewDirection.Normalize() : XYZ.BasisY;
            XYZ sectionRight = axes.Right;
            // A 3 mm tolerance shared by the plane test and the Z-band test.
            double planeTol = MmToFeet(3.0);
            int totalCandidates = foundations.Count;
            int passedPlane = 0;
            int rejectedPlane = 0;
            int passedZone = 0;

            if (planeAudit != null)
            {
                planeAudit.AppendLine("SECTION PLANE WALL FILTER AUDIT");
                planeAudit.AppendLine("-------------------------------");
                planeAudit.AppendLine("ViewId=" + (view != null ? GalroLiaElementIdCompat.GetValue(view.Id).ToString() : "0"));
                planeAudit.AppendLine("ViewName=" + (view != null ? view.Name ?? "" : ""));
                planeAudit.AppendLine("SectionOrigin=" + FormatXyzMm(sectionOrigin));
                planeAudit.AppendLine("SectionNormal=" + FormatXyzUnit(sectionNormal));
                planeAudit.AppendLine("SectionRight=" + FormatXyzUnit(sectionRight));
            }

            for (int i = 0; i < foundations.Count; i++)
            {
                FoundationStation fs = foundations[i];
                // A missing or non-wall element leaves wall null; the plane test then reports
                // NoWall and the zone test returns false, but an audit record is still written.
                Wall wall = doc.GetElement(GalroLiaElementIdCompat.Create(fs.WallElementId)) as Wall;
                string wallTypeName = "";
                // The type name only feeds the audit, so any failure just leaves it empty.
                try
                {
                    if (wall != null && wall.WallType != null)
                    {
                        wallTypeName = wall.WallType.Name ?? "";
                    }
                }
                catch
                {
                    // ignore
                }

                double minSigned = 0.0;
                double maxSigned = 0.0;
                double halfThick = 0.0;
                string locCurveType = "Unknown";
                string planeReject = "";
                // Runs for every candidate, even ones that fail later checks, so the audit always
                // carries distances and projected thickness.
                bool intersectsPlane = TryWallIntersectsCurrentSectionPlane(
                    wall,
                    sectionOrigin,
                    sectionNormal,
                    planeTol,
                    out minSigned,
                    out maxSigned,
                    out halfThick,
                    out locCurveType,
                    out planeReject);
                if (intersectsPlane)
                {
                    passedPlane++;
                }
                else
                {
                    rejectedPlane++;
                }

                // Computed regardless of the plane result so the audit shows both flags
                // independently.
                bool intersectsZone = WallIntersectsBuildUpVerticalZone(wall, buildUpBottomZ, buildUpTopZ, planeTol);
                if (intersectsZone)
                {
                    passedZone++;
                }

                double intervalMinU;
                double intervalMaxU;
                string intervalSource;
                // When neither geometry nor location yields an interval, the station's own
                // MinU/MaxU are used and labelled WidthFallback.
                if (!TryGetWallThicknessIntervalAlongSection(
                        wall,
                        view,
                        axes,
                        fs,
                        out intervalMinU,
                        out intervalMaxU,
                        out intervalSource))
                {
                    intervalMinU = fs.MinU;
                    intervalMaxU = fs.MaxU;
                    intervalSource = "WidthFallback";
                }

                // Guarantees min <= max so the overlap and clip steps below can rely on ordered
                // ends.
                if (intervalMaxU < intervalMinU)
                {
                    double swap = intervalMinU;
                    intervalMinU = intervalMaxU;
                    intervalMaxU = swap;
                }

                bool intervalsOverlap = false;
                // One master interval overlapping by more than cutTol is enough; the loop stops at
                // the first match.
                if (masterIntervals != null)
                {
                    for (int mi = 0; mi < masterIntervals.Count; mi++)
                    {
                        if (IntervalsOverlap(
                                intervalMinU,
                                intervalMaxU,
                                masterIntervals[mi].Start,
                                masterIntervals[mi].End,
                                cutTol))
                        {
                            intervalsOverlap = true;
                            break;
                        }
                    }
                }

                // The left/right bounds act as a second chance, used only when no master interval
                // matched and both bounds are set.
                if (!intervalsOverlap && !double.IsNaN(leftBound) && !double.IsNaN(rightBound))
                {
                    intervalsOverlap = IntervalsOverlap(
                        intervalMinU,
                        intervalMaxU,
                        leftBound,
                        rightBound,
                        cutTol);
                }

                bool usedCutout = false;
                string reject = "";
                // Reasons are checked in priority order, so a wall failing several checks reports
                // only the first: plane, then zone, then station overlap, then thinness after
                // clipping.
                if (!intersectsPlane)
                {
                    reject = string.IsNullOrEmpty(planeReject) ? "OffSectionPlane" : planeReject;
                }
                else if (!intersectsZone)
                {
                    reject = "MissesBuildUpVerticalZone";
                }
                else if (!intervalsOverlap)
                {
                    reject = "StationOutsideMasterSlabInterval";
                }
                else
                {
                    // Example: bounds [5.0, 20.0], interval [4.9, 5.6] and cutTol 0.01 clip to
                    // [5.0, 5.6]. Its width of 0.6 exceeds cutTol, so the interval is kept.
                    double a = intervalMinU;
                    double b = intervalMaxU;
                    if (!double.IsNaN(leftBound))
                    {
                        a = Math.Max(a, leftBound);
                    }

                    if (!double.IsNaN(rightBound))
                    {
                        b = Math.Min(b, rightBound);
                    }

                    if (b - a <= cutTol)
                    {
                        reject = "CutoutTooThinAfterClip";
                    }
                    else
                    {
                        raw.Add(new StationInterval { Start = a, End = b });
                        usedCutout = true;
                        reject = "";
                    }
                }

                // One audit per candidate, written whether used or rejected; used cutouts carry an
                // empty reject reason.
                WallStationAudit audit = new WallStationAudit();
                audit.WallElementId = fs.WallElementId;
                audit.WallTypeName = wallTypeName;
                audit.IntervalMinU = intervalMinU;
                audit.IntervalMaxU = intervalMaxU;
                audit.IntervalSource = intervalSource;
                audit.IntersectsBuildUpVerticalZone = intersectsZone;
                audit.IntersectsSectionPlaneStrict = intersectsPlane;
                audit.OverlapsMasterSlabInterval = intervalsOverlap;
                audit.MinSignedDistanceFt = minSigned;
                audit.MaxSignedDistanceFt = maxSigned;
                audit.HalfProjectedThicknessFt = halfThick;
                audit.LocationCurveType = locCurveType;
                audit.RejectReason = reject;
                audit.UsedAsCutout = usedCutout;
                audits.Add(audit);

                if (planeAudit != null)
                {
                    planeAudit.AppendLine("WallId=" + audit.WallElementId);
                    planeAudit.AppendLine("WallType=" + audit.WallTypeName);
                    planeAudit.AppendLine("LocationCurveType=" + audit.LocationCurveType);
                    planeAudit.AppendLine("MinSignedDistanceMm=" + FeetToMm(audit.MinSignedDistanceFt).ToString("0.###"));
                    planeAudit.AppendLine("MaxSignedDistanceMm=" + FeetToMm(audit.MaxSignedDistanceFt).ToString("0.###"));
                    planeAudit.AppendLine("HalfProjectedThicknessMm=" + FeetToMm(audit.HalfProjectedThicknessFt).ToString("0.###"));
                    planeAudit.AppendLine("IntersectsSectionPlane=" + (audit.IntersectsSectionPlaneStrict ? "yes" : "no"));
                    planeAudit.AppendLine("IntersectsBuildUpVerticalZone=" + (audit.IntersectsBuildUpVerticalZone ? "yes" : "no"));
                    // The logged station is the midpoint of the thickness interval, not the
                    // foundation's stored centreline.
                    planeAudit.AppendLine("ProjectedStationMm=" + FeetToMm(0.5 * (audit.IntervalMinU + audit.IntervalMaxU)).ToString("0.###"));
                    planeAudit.AppendLine("UsedAsBuildUpCutout=" + (audit.UsedAsCutout ? "yes" : "no"));
                    planeAudit.AppendLine("RejectReason=" + audit.RejectReason);
                }
            }

            // Rejected plus passed plane counts always sum to the candidate total; the zone count
            // also includes walls that failed the plane test.
            if (planeAudit != null)
            {
                planeAudit.AppendLine("CandidateWallsBeforePlaneFilter=" + totalCandidates);
                planeAudit.AppendLine("WallsIntersectingSectionPlane=" + passedPlane);
                planeAudit.AppendLine("WallsRejectedOffSectionPlane=" + rejectedPlane);
                planeAudit.AppendLine("WallsIntersectingBuildUpZone=" + passedZone);
                planeAudit.AppendLine("FinalWallCutouts=" + FormatIntervalsMm(raw));
            }

            return raw;
        }

        /// <summary>
        /// Converts feet to millimetres (304.8 mm per foot) with one decimal for the log; null
        /// prints n/a.
        /// </summary>
        private static string FormatXyzMm(XYZ p)
        {
            if (p == null)
            {
                return "n/a";
            }

            return "(" + (p.X * 304.8).ToString("0.#") + "," + (p.Y * 304.8).ToString("0.#") + "," + (p.Z * 304.8).ToString("0.#") + ")";
        }

        /// <summary>
        /// Direction vectors are printed unscaled with four decimals.
        /// </summary>
        private static string FormatXyzUnit(XYZ p)
        {
            if (p == null)
            {
                return "n/a";
            }

            return "(" + p.X.ToString("0.####") + "," + p.Y.ToString("0.####") + "," + p.Z.ToString("0.####") + ")";
        }

        /// <summary>Wall location curve vs the current section plane (strict orthographic).</summary>
        private static bool TryWallIntersectsCurrentSectionPlane(
            Wall wall,
            XYZ sectionOrigin,
            XYZ sectionNormal,
            double planeTol,
            out double minSigned,
            out double maxSigned,
            out double halfProjectedThickness,
            out string locationCurveType,
            out string rejectReason)
        {
            // Outputs default to a NoWall rejection so every early return leaves a reason. The
            // wall passes if its location-curve points lie on both sides of the plane, or if
            // either extreme is within planeTol. Otherwise it passes if the nearest side's
            // distance is within half its projected thickness plus planeTol.
            minSigned = 0.0;
            maxSigned = 0.0;
            halfProjectedThickness = 0.0;
            locationCurveType = "None";
            rejectReason = "NoWall";
            if (wall == null || sectionOrigin == null || sectionNormal == null)
            {
                return false;
            }

            // A failed width or orientation read leaves zero width or a null normal; zero width
            // only removes the thickness allowance.
            double wallWidth = 0.0;
            try
            {
                wallWidth = wall.Width;
            }
            catch
            {
                // ignore
            }

            XYZ wallNormal = null;
            try
            {
                wallNormal = wall.Orientation;
            }
            catch
            {
                // ignore
            }

            // Half thickness is scaled by how squarely the wall's orientation faces the section
            // normal. A wall parallel to the plane gets its full half width, while one running
            // straight through it gets almost none. Example: width 0.6 ft gives 0.3 ft at |dot| 1
            // and 0.15 ft at |dot| 0.5.
            if (wallNormal != null && wallNormal.GetLength() > 1e-9)
            {
                halfProjectedThickness = wallWidth * 0.5 * Math.Abs(wallNormal.Normalize().DotProduct(sectionNormal));
            }
            else
            {
                halfProjectedThickness = wallWidth * 0.5;
            }

            LocationCurve loc = wall.Location as LocationCurve;
            if (loc == null || loc.Curve == null)
            {
                rejectReason = "NoLocationCurve";
                return false;
            }

            Curve lc = loc.Curve;
            locationCurveType = lc.GetType().Name;
            // Endpoints are enough for a straight line because signed distance is linear along it;
            // unbound curves add no endpoints here.
            List<XYZ> pts = new List<XYZ>();
            try
            {
                if (lc.IsBound)
                {
                    pts.Add(lc.GetEndPoint(0));
                    pts.Add(lc.GetEndPoint(1));
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                // A curved wall can bulge toward or away from the plane between its ends, so
                // tessellated points replace the endpoints whenever tessellation returns any.
                if (!(lc is Line))
                {
                    var tess = lc.Tessellate();
                    if (tess != null && tess.Count > 0)
                    {
                        pts.Clear();
                        for (int ti = 0; ti < tess.Count; ti++)
                        {
                            pts.Add(tess[ti]);
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            // Fewer than two points means the curve was neither bounded nor tessellated.
            if (pts.Count < 2)
            {
                rejectReason = "InsufficientCurvePoints";
                return false;
            }

            minSigned = double.MaxValue;
            maxSigned = double.MinValue;
            for (int pi = 0; pi < pts.Count; pi++)
            {
                double ds = (pts[pi] - sectionOrigin).DotProduct(sectionNormal);
                if (ds < minSigned)
                {
                    minSigned = ds;
                }

                if (ds > maxSigned)
                {
                    maxSigned = ds;
                }
            }

            // The product is negative when the extremes lie on opposite sides of the plane.
            // Comparing it with planeTol squared also admits two tiny same-side extremes. Example:
            // extremes -2.0 and 3.0 give -6.0, a pass.
            if ((minSigned * maxSigned) <= planeTol * planeTol ||
                Math.Abs(minSigned) <= planeTol ||
                Math.Abs(maxSigned) <= planeTol)
            {
                rejectReason = "";
                return true;
            }

            double bestAbs = Math.Min(Math.Abs(minSigned), Math.Abs(maxSigned));
            // For a curve wholly on one side, the nearest point is minSigned on the positive side
            // or |maxSigned| on the negative side.
            if (minSigned > 0.0 && maxSigned > 0.0)
            {
                bestAbs = minSigned;
            }
            else if (minSigned < 0.0 && maxSigned < 0.0)
            {
                bestAbs = Math.Abs(maxSigned);
            }

            if (bestAbs <= halfProjectedThickness + planeTol)
            {
                rejectReason = "";
                return true;
            }

            rejectReason = "OffSectionPlane";
            return false;
        }

        /// <summary>
        /// World-Z band overlap against the slab build-up vertical zone (broad but bounded).
        /// </summary>
        private static bool WallIntersectsBuildUpVerticalZone(
            Wall wall,
            double buildUpBottomZ,
            double buildUpTopZ,
            double elevTol)
        {
            if (wall == null)
            {
                return false;
            }

            try
            {
                // Uses the model bounding box with no view, so the full wall height is compared;
                // any exception counts as no overlap.
                BoundingBoxXYZ bb = wall.get_BoundingBox(null);
                if (bb == null)
                {
                    return false;
                }

                // Example: a wall spanning Z -3.0 to 0.5 ft overlaps a band from -0.5 to -0.2 ft,
                // since -3.0 <= -0.2 + tol and 0.5 >= -0.5 - tol.
                return bb.Min.Z <= buildUpTopZ + elevTol && bb.Max.Z >= buildUpBottomZ - elevTol;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Slab build-up vs one wall (world Z band).</summary>
        private static bool WallCrossesBuildUpElevation(Wall wall, double slabElevZ, double elevTol)
        {
            // Builds a band of ±elevTol around one elevation, which the shared test widens again
            // by elevTol, so the reach is twice elevTol each way.
            return WallIntersectsBuildUpVerticalZone(wall, slabElevZ - elevTol, slabElevZ + elevTol, elevTol);
        }

        private static bool TryGetWallThicknessIntervalAlongSection(
            Wall wall,
            View view,
            SectionAxes axes,
            FoundationStation fallback,
            out double minU,
            out double maxU,
            out string source)
        {
            // Tries three sources in order: planar wall faces facing along the right axis, then
            // the location-curve midpoint ± half width, then the station's MinU/MaxU. When a
            // station is given, the outs hold its range even on an early false return.
            minU = 0.0;
            maxU = 0.0;
            source = "WidthFallback";

            if (wall == null || axes == null)
            {
                if (fallback != null)
                {
                    minU = fallback.MinU;
                    maxU = fallback.MaxU;
                }

                return false;
            }

            XYZ uDir = axes.Right;
            XYZ anchor = axes.Origin;
            try
            {
                // With a view set, geometry is taken in that view's context rather than as the
                // bare model.
                Options opt = new Options();
                opt.ComputeReferences = false;
                opt.IncludeNonVisibleObjects = false;
                if (view != null)
                {
                    opt.View = view;
                }

                GeometryElement geomElem = wall.get_Geometry(opt);
                if (geomElem != null)
                {
                    List<double> faceU = new List<double>();
                    foreach (GeometryObject gobj in geomElem)
                    {
                        Solid solid = gobj as Solid;
                        if (solid == null || solid.Faces == null)
                        {
                            continue;
                        }

                        foreach (object faceObj in solid.Faces)
                        {
                            PlanarFace planar = faceObj as PlanarFace;
                            if (planar == null)
                            {
                                continue;
                            }

                            XYZ n = planar.FaceNormal;
                            // Keeps only faces whose normal lies close to the right axis (|dot| at
                            // least 0.85). Each face origin projected on that axis gives a face
                            // station.
                            if (n == null || Math.Abs(n.DotProduct(uDir)) < 0.85)
                            {
                                continue;
                            }

                            double u = (planar.Origin - anchor).DotProduct(uDir);
                            faceU.Add(u);
                        }
                    }

                    // At least two faces are needed for a thickness. Example: width 0.66 ft with
                    // faces at u = 10.0 and 10.66 gives a span of 0.66. That is under 2.5 × 0.66
                    // and over 5 mm, so [10.0, 10.66] is returned as PlanarFaces.
                    if (faceU.Count >= 2)
                    {
                        faceU.Sort();
                        minU = faceU[0];
                        maxU = faceU[faceU.Count - 1];
                        double span = maxU - minU;
                        double wTypical = wall.Width > 1e-9 ? wall.Width : 0.0;
                        // A span beyond 2.5 wall widths, or of 5 mm or less, is not accepted.
                        // Control then falls through to the next source, which overwrites
                        // minU/maxU when it succeeds.
                        if (wTypical > 1e-9 && span > wTypical * 2.5)
                        {
                            // Plan projection edges: fall through to width fallback.
                        }
                        else if (span > 5.0 / 304.8)
                        {
                            source = "PlanarFaces";
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                LocationCurve loc = wall.Location as LocationCurve;
                // The centre is the location curve's normalized midpoint projected on the right
                // axis. The interval extends a full half width each side, with no adjustment for
                // the wall's angle to the section.
                double halfTh = wall.Width * 0.5;
                if (loc != null && loc.Curve != null && halfTh > 1e-9)
                {
                    XYZ midPt = loc.Curve.Evaluate(0.5, true);
                    double centerU = (midPt - anchor).DotProduct(uDir);
                    minU = centerU - halfTh;
                    maxU = centerU + halfTh;
                    source = "WidthFallback";
                    return true;
                }
            }
            catch
            {
                // ignore
            }

            // This last fallback succeeds only if the station range has positive width.
            if (fallback != null)
            {
                minU = fallback.MinU;
                maxU = fallback.MaxU;
                source = "WidthFallback";
                return minU < maxU;
            }

            return false;
        }

        /// <summary>
        /// Strict overlap with a margin: each interval must reach more than tol past the other's
        /// start, so touching or barely overlapping intervals do not count. Example: [0, 1] and
        /// [0.95, 2] with tol 0.1 give 1 &gt; 1.05, which is false.
        /// </summary>
        private static bool IntervalsOverlap(double a0, double a1, double b0, double b1, double tol)
        {
            return (a1 > b0 + tol) && (b1 > a0 + tol);
        }

        /// <summary>
        /// Targets detail instances in this view that match the build-up family and carry either
        /// the current or the legacy comment marker. Instances owned by another view are skipped,
        /// while those without an owner view are still deleted. doc.Delete needs an open
        /// transaction in the caller; each failed delete is skipped, and only successes are
        /// counted.
        /// </summary>
        private int RemoveCurrentViewOwnedSlabBuildUps(Document doc, View view)
        {
            int deleted = 0;
            if (doc == null || view == null)
            {
                return 0;
            }

            // Ids are gathered first and deleted afterwards, so the instance list is not altered
            // while it is being read.
            List<ElementId> toDelete = new List<ElementId>();
            List<FamilyInstance> instances = CollectDetailInstancesInView(doc, view);
            for (int i = 0; i < instances.Count; i++)
            {
                FamilyInstance fi = instances[i];
                if (!IsMatchingDetailFamily(fi, GroundSlabFamilyName))
                {
                    continue;
                }

                if (!HasComment(fi, GroundSlabCommentMarker) && !HasComment(fi, GroundSlabCommentMarkerLegacy))
                {
                    continue;
                }

                if (fi.OwnerViewId != null && fi.OwnerViewId != ElementId.InvalidElementId && fi.OwnerViewId != view.Id)
                {
                    continue;
                }

                toDelete.Add(fi.Id);
            }

            for (int j = 0; j < toDelete.Count; j++)
            {
                try
                {
                    doc.Delete(toDelete[j]);
                    deleted++;
                }
                catch
                {
                    // ignore
                }
            }

            return deleted;
        }

        /// <summary>
        /// Counts build-up family instances anywhere in the document that are owned by a view other
        /// than current; instances with no owner view are not counted. An exception ends the scan
        /// and returns the count reached so far.
        /// </summary>
        private static int CountForeignSectionAiDetailInstances(Document doc, View current)
        {
            if (doc == null || current == null)
            {
                return 0;
            }

            int n = 0;
            try
            {
                List<FamilyInstance> instances = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .ToList();
                for (int i = 0; i < instances.Count; i++)
                {
                    FamilyInstance fi = instances[i];
                    if (fi == null || fi.Symbol == null || fi.Symbol.Family == null)
                    {
                        continue;
                    }

                    if (!PluginLibraryManager.IsGroundSlabBuildUpFamily(fi.Symbol.Family.Name))
                    {
                        continue;
                    }

                    if (fi.OwnerViewId == null || fi.OwnerViewId == ElementId.InvalidElementId)
                    {
                        continue;
                    }

                    if (fi.OwnerViewId == current.Id)
                    {
                        continue;
                    }

                    n++;
                }
            }
            catch
            {
                // ignore
            }

            return n;
        }

        /// <summary>
        /// Counts section views other than excludeViewId that the output registry marks as owned;
        /// other view types are ignored. Errors return the count reached so far.
        /// </summary>
        private static int CountEnhancedSectionsExcluding(Document doc, ElementId excludeViewId)
        {
            int n = 0;
            try
            {
                List<View> views = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .ToList();
                for (int i = 0; i < views.Count; i++)
                {
                    View v = views[i];
                    if (v == null || v.Id == excludeViewId)
                    {
                        continue;
                    }

                    if (v.ViewType != ViewType.Section)
                    {
                        continue;
                    }

                    if (!GalroLiaOutputRegistry.IsGalroLiaOwned(v))
                    {
                        continue;
                    }

                    n++;
                }
            }
            catch
            {
                // ignore
            }

            return n;
        }

        /// <summary>
        /// Finds the intervals along the section's horizontal axis where the floor's solids cross the section plane.
        /// </summary>
        private bool TryGetFloorSolidIntervalsAlongSection(
            Document doc,
            View view,
            SectionAxes axes,
            Floor floor,
            double planeTol,
            double minSeg,
            out List<StationInterval> intervals)
        {
            // Each floor solid is culled by its bounding box against the view plane, then cut by a
            // line along the right axis at the box's mid-height; inside segments become intervals.
            // Returns true only if some interval of at least minSeg was found, and false on any
            // exception.
            intervals = new List<StationInterval>();
            if (floor == null || axes == null || view == null)
            {
                return false;
            }

            try
            {
                Options opt = new Options();
                opt.ComputeReferences = false;
                opt.IncludeNonVisibleObjects = false;
                GeometryElement geomElem = floor.get_Geometry(opt);
                if (geomElem == null)
                {
                    return false;
                }

                XYZ anchor = axes.Origin;
                XYZ uAxis = axes.Right;
                XYZ horiz = axes.Up;
                XYZ viewNormal = view.ViewDirection.Normalize();

                foreach (GeometryObject gobj in geomElem)
                {
                    Solid solid = gobj as Solid;
                    if (solid == null || solid.Faces == null || solid.Faces.Size < 1 || solid.Volume <= 1e-9)
                    {
                        continue;
                    }

                    BoundingBoxXYZ bb = solid.GetBoundingBox();
                    if (bb == null)
                    {
                        continue;
                    }

                    // Corners must be mapped through the box transform into model coordinates
                    // before they are measured against the view plane.
                    Transform bbt = bb.Transform ?? Transform.Identity;
                    XYZ[] corners = new[]
                    {
                                                bbt.OfPoint(bb.Min),
                                                bbt.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z)),
                                                bbt.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z)),
                                                bbt.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z)),
                                                bbt.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z)),
                                                bbt.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z)),
                                                bbt.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z)),
                                                bbt.OfPoint(bb.Max)
                    };

                    double minVN = double.MaxValue;
                    double maxVN = double.MinValue;
                    for (int ci = 0; ci < corners.Length; ci++)
                    {
                        double vn = (corners[ci] - view.Origin).DotProduct(viewNormal);
                        if (vn < minVN)
                        {
                            minVN = vn;
                        }

                        if (vn > maxVN)
                        {
                            maxVN = vn;
                        }
                    }

                    // Skips solids whose box lies entirely in front of or behind the view plane by
                    // more than planeTol.
                    if (minVN > planeTol || maxVN < -planeTol)
                    {
                        continue;
                    }

                    // Places the line halfway between the box's min and max corners measured along
                    // axes.Up. Example: projections -0.5 and 0.0 put it at -0.25, mid-thickness of
                    // the slab when Up is vertical. The unbound line passes through axes.Origin
                    // shifted by that amount and runs parallel to the right axis.
                    double zervS = 0.5 * ((corners[0] - anchor).DotProduct(horiz) + (corners[7] - anchor).DotProduct(horiz));
                    Line zerLine = Line.CreateUnbound(anchor + horiz * zervS, uAxis);
                    SolidCurveIntersectionOptions sco = new SolidCurveIntersectionOptions();
                    // CurveSegmentsInside returns one segment per stretch of the line inside the
                    // solid, so a floor with a gap along the section yields two intervals.
                    sco.ResultType = SolidCurveIntersectionMode.CurveSegmentsInside;
                    SolidCurveIntersection sci = solid.IntersectWithCurve(zerLine, sco);
                    if (sci == null || sci.SegmentCount < 1)
                    {
                        continue;
                    }

                    for (int si = 0; si < sci.SegmentCount; si++)
                    {
                        Curve seg = sci.GetCurveSegment(si);
                        if (seg == null)
                        {
                            continue;
                        }

                        XYZ p0 = seg.GetEndPoint(0);
                        XYZ p1 = seg.GetEndPoint(1);
                        double us0 = (p0 - anchor).DotProduct(uAxis);
                        double us1 = (p1 - anchor).DotProduct(uAxis);
                        double a = Math.Min(us0, us1);
                        double b = Math.Max(us0, us1);
                        // Segments shorter than minSeg are dropped as slivers.
                        if (b - a < minSeg)
                        {
                            continue;
                        }

                        intervals.Add(new StationInterval { Start = a, End = b });
                    }
                }

                return intervals.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Collects all wall-derived stations that intersect the section band.</summary>
        private List<FoundationStation> CollectAllSectionCrossingWallStations(
            Document doc,
            View view,
            SectionAxes axes,
            List<StationInterval> masterIntervals,
            double planeTol)
        {
            // Every wall in the document is tested against the current section plane; those that
            // pass become stations built from their model bounding box projected onto the axes.
            List<FoundationStation> results = new List<FoundationStation>();
            if (doc == null || view == null || axes == null)
            {
                return results;
            }

            // Overall extent of all master intervals. With no intervals, ubLo stays above ubHi and
            // the station filter below is skipped.
            double ubLo = double.MaxValue;
            double ubHi = double.MinValue;
            if (masterIntervals != null)
            {
                for (int bi = 0; bi < masterIntervals.Count; bi++)
                {
                    if (masterIntervals[bi].Start < ubLo)
                    {
                        ubLo = masterIntervals[bi].Start;
                    }

                    if (masterIntervals[bi].End > ubHi)
                    {
                        ubHi = masterIntervals[bi].End;
                    }
                }
            }

            XYZ sectionOrigin = view.Origin;
            XYZ sectionNormal = view.ViewDirection.Normalize();
            FilteredElementCollector wallCol = new FilteredElementCollector(doc).OfClass(typeof(Wall));
            foreach (Wall wall in wallCol.Cast<Wall>())
            {
                if (wall == null)
                {
                    continue;
                }

                double minS;
                double maxS;
                double halfProj;
                string locType;
                string rej;
                if (!TryWallIntersectsCurrentSectionPlane(wall, sectionOrigin, sectionNormal, planeTol, out minS, out maxS, out halfProj, out locType, out rej))
                {
                    continue;
                }

                BoundingBoxXYZ bb = null;
                try
                {
                    bb = wall.get_BoundingBox(null);
                }
                catch
                {
                    continue;
                }

                if (bb == null)
                {
                    continue;
                }

                ProjectionRange pr = GetProjectedBox(bb, axes);
                // Drops walls lying beyond the master extent by more than the foundation-depth
                // margin, so walls just past the slab edge still count. Example: with extent [2,
                // 10] and a 0.5 ft margin, a wall at [10.3, 10.9] is kept and one at [10.6, 11.2]
                // is dropped.
                if (ubHi > ubLo)
                {
                    if (pr.MaxU < ubLo - MmToFeet(SlabCompactionMinFoundationDepthMm))
                    {
                        continue;
                    }

                    if (pr.MinU > ubHi + MmToFeet(SlabCompactionMinFoundationDepthMm))
                    {
                        continue;
                    }
                }

                // Centreline and anchor both use the midpoint of the projected box, while
                // MinU/MaxU keep the box's full projected range.
                double station = 0.5 * (pr.MinU + pr.MaxU);
                results.Add(new FoundationStation
                {
                    WallElementId = GalroLiaElementIdCompat.GetValue(wall.Id),
                    MinU = pr.MinU,
                    MaxU = pr.MaxU,
                    CenterlineU = station,
                    AnchorU = station,
                    ProjectedHalfHeight = wall.Width
                });
            }

            return results;
        }
    }
}
