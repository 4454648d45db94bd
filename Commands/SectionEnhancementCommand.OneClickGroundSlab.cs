/*
 * Finds which floor a section view cuts near the ground and where that floor runs along the
 * section, then drives ground slab placement for the one-click flow. Positions along the cut are
 * measured as U, the dot product with the view's right axis taken from the axes origin. The
 * ground-floor extent resolver ranks candidate floors by span width. The one-click resolver ranks
 * them by how closely their U ends match the inner faces of the outermost tagged foundation walls.
 * Static entry points create a fresh command instance to reach the instance helpers, and the
 * one-click executor runs its resolver before it opens a transaction for the shared slab engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using ShapeAxes = RevitAIPlugin.Commands.SectionEnhancementCommand.ViewAxes;
using SpanInterval = RevitAIPlugin.Commands.SectionEnhancementCommand.StationInterval;

namespace RevitAIPlugin.Commands
{
    public partial class SectionEnhancementCommand : IExternalCommand
    {
        /// <summary>
        /// Computes the U range that a floor's solids occupy along the section line, counting only
        /// solids whose bounding box reaches within planeTol of the cut plane. For each such solid,
        /// an unbound line along the view's right axis at the box's mid-height is intersected with
        /// the solid, and the segment ends are projected onto U. If the line misses, the projected
        /// box corners are used instead. Returns false when nothing qualifies, when the range is at
        /// most 1e-9 ft wide, or when any geometry call throws.
        /// </summary>
        private bool TryGetFloorSolidIntervalAlongSection(Document doc, View view, ShapeAxes axes, Floor floor, double planeTol, out SpanInterval interval)
        {
            // interval is set first so that every false return leaves it at 0..0.
            interval = new SpanInterval { Start = 0, End = 0 };
            if (floor == null || axes == null || view == null) return false;
            try
            {
                var geoOpt = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false };
                GeometryElement ge = floor.get_Geometry(geoOpt);
                if (ge == null) return false;
                XYZ W0 = axes.Origin;
                XYZ Urd = axes.Right;
                XYZ H = axes.Up;
                XYZ Vd = view.ViewDirection.Normalize();
                double Smin = double.MaxValue, Smax = double.MinValue;
                bool have = false;
                foreach (GeometryObject gobj in ge)
                {
                    Solid sld = gobj as Solid;
                    // Non-solid geometry objects and solids with no faces or a volume at or below
                    // 1e-9 cubic feet add nothing to the range.
                    if (sld == null || sld.Faces == null || sld.Faces.Size < 1 || sld.Volume <= 1e-9) continue;
                    BoundingBoxXYZ sbb = sld.GetBoundingBox();
                    if (sbb == null) continue;
                    // Bounding box coordinates are in the box's local frame, so all eight corners
                    // are mapped to model space through its transform, or through identity when
                    // none is set.
                    Transform itr = sbb.Transform ?? Transform.Identity;
                    XYZ[] wc = new[]
                    {
                        itr.OfPoint(sbb.Min), itr.OfPoint(new XYZ(sbb.Min.X, sbb.Min.Y, sbb.Max.Z)),
                        itr.OfPoint(new XYZ(sbb.Min.X, sbb.Max.Y, sbb.Min.Z)), itr.OfPoint(new XYZ(sbb.Min.X, sbb.Max.Y, sbb.Max.Z)),
                        itr.OfPoint(new XYZ(sbb.Max.X, sbb.Min.Y, sbb.Min.Z)), itr.OfPoint(new XYZ(sbb.Max.X, sbb.Min.Y, sbb.Max.Z)),
                        itr.OfPoint(new XYZ(sbb.Max.X, sbb.Max.Y, sbb.Min.Z)), itr.OfPoint(sbb.Max)
                    };
                    // wmn..wmx is the solid's depth range measured along the view direction from
                    // the plane through view.Origin.
                    double wmn = double.MaxValue, wmx = double.MinValue;
                    for (int wi = 0; wi < wc.Length; wi++)
                    {
                        double wv = (wc[wi] - view.Origin).DotProduct(Vd);
                        if (wv < wmn) wmn = wv;
                        if (wv > wmx) wmx = wv;
                    }
                    // The solid must straddle the cut plane within planeTol. With planeTol 0.01, a
                    // depth range of -0.5..0.3 is kept, while 0.2..0.8 lies wholly beyond the
                    // plane and is skipped.
                    if (wmn > planeTol || wmx < -planeTol) continue;

                    // wc[0] and wc[7] are the transformed min and max corners, so hMid places the
                    // probe line halfway up the box, measured along the view's up axis from the
                    // axes origin.
                    double hMid = 0.5 * ((wc[0] - W0).DotProduct(H) + (wc[7] - W0).DotProduct(H));
                    Line sectionLine = Line.CreateUnbound(W0 + H * hMid, Urd);
                    SolidCurveIntersectionOptions sopt = new SolidCurveIntersectionOptions
                    {
                        ResultType = SolidCurveIntersectionMode.CurveSegmentsInside
                    };
                    SolidCurveIntersection sint = sld.IntersectWithCurve(sectionLine, sopt);
                    // When the probe line has no inside segment, the solid's whole projected box
                    // width along U widens the range, which can be wider than the real cut.
                    if (sint == null || sint.SegmentCount < 1)
                    {
                        for (int wi = 0; wi < wc.Length; wi++)
                        {
                            double u = (wc[wi] - W0).DotProduct(Urd);
                            if (u < Smin) Smin = u;
                            if (u > Smax) Smax = u;
                            have = true;
                        }
                        continue;
                    }
                    // Each inside segment widens the running Smin..Smax. Several solids or
                    // segments therefore merge into one overall span, and any gaps between them
                    // are included.
                    for (int si = 0; si < sint.SegmentCount; si++)
                    {
                        Curve seg = sint.GetCurveSegment(si);
                        if (seg == null) continue;
                        XYZ p0 = seg.GetEndPoint(0), p1 = seg.GetEndPoint(1);
                        double e0 = (p0 - W0).DotProduct(Urd), e1 = (p1 - W0).DotProduct(Urd);
                        if (e0 < Smin) Smin = e0;
                        if (e1 < Smin) Smin = e1;
                        if (e0 > Smax) Smax = e0;
                        if (e1 > Smax) Smax = e1;
                        have = true;
                    }
                }
                // A zero-width or inverted span counts as failure, so true is never returned with
                // an empty interval.
                if (!have || Smax <= Smin + 1e-9) return false;
                interval.Start = Smin;
                interval.End = Smax;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds one station per wall whose comments carry either foundation-wall marker, taking U
        /// extents from the wall's projected bounding box. When slab intervals span a real extent,
        /// walls that lie more than the minimum foundation depth margin beyond it are dropped. The
        /// result is sorted by MinU. Station marks the face toward the interior: MaxU for the first
        /// wall, MinU for the last, and the centre for walls in between.
        /// </summary>
        private List<FoundationWallStation> CollectModelFoundationWallStations(
            Document doc,
            ShapeAxes axes,
            List<SpanInterval> slabIntervals,
            double planeTol)
        {
            var stations = new List<FoundationWallStation>();
            if (doc == null || axes == null) return stations;
            // The extremes start reversed, so an empty or null interval list leaves slabMax below
            // slabMin, and that turns off the extent filter below.
            double slabMin = double.MaxValue;
            double slabMax = double.MinValue;
            if (slabIntervals != null)
            {
                for (int i = 0; i < slabIntervals.Count; i++)
                {
                    if (slabIntervals[i].Start < slabMin) slabMin = slabIntervals[i].Start;
                    if (slabIntervals[i].End > slabMax) slabMax = slabIntervals[i].End;
                }
            }
            List<Wall> walls = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(w => HasComment(w, "GALROLIA_FOUNDATION_WALL") || HasComment(w, "AI_FOUNDATION_WALL"))
                .ToList();
            for (int wi = 0; wi < walls.Count; wi++)
            {
                Wall w = walls[wi];
                if (w == null) continue;
                BoundingBoxXYZ bb = null;
                // A wall whose bounding box cannot be read is skipped, and the remaining walls are
                // still collected.
                try { bb = w.get_BoundingBox(null); }
                catch { }
                if (bb == null) continue;
                ProjectedBox projected = GetProjectedBox(bb, axes);
                if (slabMax > slabMin)
                {
                    // Suppose the margin converts to 2 ft and the slab spans U 0..40. A wall whose
                    // MaxU is -3 is dropped, while one whose MaxU is -1.5 is kept. The same rule
                    // applies on the right side against slabMax.
                    if (projected.MaxU < slabMin - MmToFeet(SlabCompactionMinFoundationDepthMm)) continue;
                    if (projected.MinU > slabMax + MmToFeet(SlabCompactionMinFoundationDepthMm)) continue;
                }
                double centerU = 0.5 * (projected.MinU + projected.MaxU);
                // Station starts at the centre and is reassigned after sorting.
                stations.Add(new FoundationWallStation
                {
                    Id = RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(w.Id),
                    MinU = projected.MinU,
                    MaxU = projected.MaxU,
                    CenterU = centerU,
                    Station = centerU,
                    Width = w.Width
                });
            }
            if (stations.Count == 0) return stations;
            List<FoundationWallStation> ordered = stations.OrderBy(s => s.MinU).ToList();
            // Walls spanning U 0..1, 10..11 and 20..21 get stations 1, 10.5 and 20, which are the
            // inner faces of the two end walls. With a single wall, both assignments hit the same
            // entry, so its MinU wins.
            ordered[0].Station = ordered[0].MaxU;
            ordered[ordered.Count - 1].Station = ordered[ordered.Count - 1].MinU;
            for (int i = 1; i + 1 < ordered.Count; i++)
                ordered[i].Station = ordered[i].CenterU;
            return ordered;
        }

        /// <summary>Finalizer status only — graphics are owned by <see cref="RunGroundSlabFromSelectedFloor"/> in Section AI.</summary>
        public static string FinalizeGroundSlabBaysForOneClick(Document doc, ViewSection view)
        {
            // Returns fixed status text and makes no document changes. A null view gives an empty
            // section name and ViewId 0.
            var sb = new StringBuilder();
            sb.AppendLine("GROUND SLAB BAY FINALIZER");
            sb.AppendLine("-------------------------");
            sb.AppendLine("Section=" + (view != null ? view.Name ?? "" : ""));
            sb.AppendLine("ViewId=" + (view != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(view.Id).ToString() : "0"));
            sb.AppendLine("IndependentPlacementEngineDisabled=yes");
            sb.AppendLine("Authority=SharedManualEngine_RunGroundSlabFromSelectedFloor");
            sb.AppendLine("Note=Placement runs during Section AI via restored backup PlaceSlabBuildUpSpans");
            sb.AppendLine("GraphicsCreated=0");
            sb.AppendLine("passed=n/a");
            sb.AppendLine("FailureReason=IndependentFinalizerDisabled_UseSharedManualEngine");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Read-only resolver of the U extent of the near-ground floor cut by the section
        /// (largest physical cut span).
        /// </summary>
        public static bool TryResolveGroundFloorUIntervalForSection(Document doc, ViewSection view,
            out double uLo, out double uHi, out string audit)
        {
            uLo = 0;
            uHi = 0;
            audit = "";
            var a = new System.Text.StringBuilder();
            a.AppendLine("RAFT GROUND-FLOOR EXTENT RESOLVER");
            a.AppendLine("---------------------------------");
            if (doc == null || view == null)
            {
                a.AppendLine("FailureReason=NoDocumentOrView");
                audit = a.ToString();
                return false;
            }

            // The instance exists only to call GetViewAxes and TryBuildFloorCand; the method
            // itself is read-only.
            var inst = new SectionEnhancementCommand();
            var x = inst.GetViewAxes(view);
            Autodesk.Revit.DB.XYZ vo = view.Origin;
            RevitAIPlugin.Shared.SiteGroundHelper.GroundElevationSource gs;
            // The ground datum is sampled at the view origin, and gs records which source gave the
            // elevation for the audit.
            double zt = RevitAIPlugin.Shared.SiteGroundHelper.GetGroundElevationFeet(doc, vo, out gs);
            // The 150 mm and 300 mm thresholds go to the candidate builder, and the 300 mm value
            // is also the shortest span accepted at the end.
            double minT = MmToFeetStatic(150.0);
            double minU = MmToFeetStatic(300.0);
            double vBand = MmToFeetStatic(GroundCandidateVerticalBandMm);
            a.AppendLine("Section=" + view.Name);
            a.AppendLine("GroundDatumZMm=" + (zt * 304.8).ToString("0.###"));
            a.AppendLine("GroundDatumSource=" + gs.ToString());

            // A floor becomes a candidate only when TryBuildFloorCand accepts it and flags it as
            // physically cut by this section.
            var cand = new List<FloorCandidate>();
            foreach (Floor floor in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                         .OfClass(typeof(Autodesk.Revit.DB.Floor))
                         .WhereElementIsNotElementType()
                         .Cast<Autodesk.Revit.DB.Floor>())
            {
                if (floor == null) continue;
                FloorCandidate c;
                if (!inst.TryBuildFloorCand(doc, view, x, floor, minT, minU, out c)) continue;
                if (!c.IsPhysicalCut) continue;
                cand.Add(c);
            }
            var nearGround = new List<FloorCandidate>();
            for (int i = 0; i < cand.Count; i++)
            {
                FloorCandidate c = cand[i];
                // A floor counts as near ground when its bottom is no higher than datum plus band
                // and its top is no lower than datum minus band. In other words, its thickness
                // overlaps the band around the datum.
                if (c.BottomZ > zt + vBand) continue;
                if (c.TopZ < zt - vBand) continue;
                if (c.BottomZ > zt + vBand) continue;
                nearGround.Add(c);
            }
            // When no floor falls in the band, the cut floor with the lowest bottom is used, so
            // any physical cut produces a candidate.
            if (nearGround.Count == 0 && cand.Count > 0)
            {
                FloorCandidate fbC = cand[0];
                for (int i = 1; i < cand.Count; i++)
                    if (cand[i].BottomZ < fbC.BottomZ) fbC = cand[i];
                nearGround.Add(fbC);
                a.AppendLine("CandidateFallback=LowestPhysicalCutFloor");
            }

            a.AppendLine("PhysicalCutFloorCount=" + cand.Count);
            a.AppendLine("GroundFloorCandidateCount=" + nearGround.Count);
            if (nearGround.Count == 0)
            {
                a.AppendLine("FailureReason=NoGroundFloorCandidates");
                audit = a.ToString();
                return false;
            }

            // The widest span wins. Spans within 50 mm of each other count as equal, and then the
            // candidate whose mid-thickness is more than 1 mm closer to the datum wins. The loop
            // starts at index 0 so the initial pick gets its VerticalDistanceMm before any
            // comparison. For example, a 10,000 mm span at 200 mm and a 10,030 mm span at 40 mm
            // tie on width, so the second is picked.
            FloorCandidate pick = nearGround[0];
            for (int i = 0; i < nearGround.Count; i++)
            {
                FloorCandidate c = nearGround[i];
                c.VerticalDistanceMm = Math.Abs(0.5 * (c.BottomZ + c.TopZ) - zt) * 304.8;
                double spanC = c.MaxU - c.MinU;
                double spanP = pick.MaxU - pick.MinU;
                if (spanC > spanP + MmToFeetStatic(50.0))
                    pick = c;
                else if (Math.Abs(spanC - spanP) <= MmToFeetStatic(50.0) && c.VerticalDistanceMm < pick.VerticalDistanceMm - 1.0)
                    pick = c;
            }

            // Even the best candidate must span at least 300 mm along U.
            if (pick == null || pick.Floor == null || pick.MaxU - pick.MinU < minU)
            {
                a.AppendLine("FailureReason=GroundFloorIntervalUnresolved");
                audit = a.ToString();
                return false;
            }

            // Min and Max keep uLo at or below uHi even if a candidate's MinU exceeds its MaxU.
            uLo = Math.Min(pick.MinU, pick.MaxU);
            uHi = Math.Max(pick.MinU, pick.MaxU);
            a.AppendLine("GroundFloorResolved=yes");
            a.AppendLine("GroundFloorId=" + pick.FloorId);
            a.AppendLine("SelectionReason=LargestNearGroundPhysicalCutSpan");
            a.AppendLine("ResolvedMinU=" + uLo.ToString("0.####"));
            a.AppendLine("ResolvedMaxU=" + uHi.ToString("0.####"));
            a.AppendLine("ResolvedSpanMm=" + ((uHi - uLo) * 304.8).ToString("0.#"));
            a.AppendLine("FoundationBoundsRequired=no");
            a.AppendLine("passed=yes");
            audit = a.ToString();
            return true;
        }

        /// <summary>One Click profile: ground slab through the shared manual ground slab engine.</summary>
        public static string ExecuteOneClickGroundSlabAfterFoundations(Document doc, ViewSection view)
        {
            var inst = new SectionEnhancementCommand();
            return inst.ExecuteOneClickGroundSlabAfterFoundationsCore(doc, view);
        }

        /// <summary>
        /// Runs the read-only resolver, then passes the chosen floor to the shared ground slab
        /// engine inside its own transaction, in OneClick mode with automatic matching to the
        /// exterior foundation inner faces. The resolver audit goes into LastGroundSlabAudit before
        /// any model change and is extended with the engine results afterwards. The returned text
        /// joins the resolver audit, the engine audits and summary lines.
        /// </summary>
        private string ExecuteOneClickGroundSlabAfterFoundationsCore(Document doc, ViewSection view)
        {
            var audit = new StringBuilder();
            if (doc == null || view == null)
            {
                audit.AppendLine("FailureReason=NoDocumentOrView");
                return audit.ToString().TrimEnd();
            }

            string resolveAudit;
            Floor groundFloor = ResolveOneClickGroundSlabManualEquivalent(doc, view, out resolveAudit);
            if (!string.IsNullOrEmpty(resolveAudit))
                audit.AppendLine(resolveAudit.TrimEnd());
            LastGroundSlabAudit = resolveAudit ?? "";
            if (groundFloor == null)
            {
                audit.AppendLine("SharedEngineInvoked=no");
                audit.AppendLine("GraphicsCreated=0");
                // A generic failure reason is added only when the resolver audit does not already
                // name one.
                if (resolveAudit == null || resolveAudit.IndexOf("FailureReason=", StringComparison.Ordinal) < 0)
                    audit.AppendLine("FailureReason=CouldNotResolveGroundSlab");
                return audit.ToString().TrimEnd();
            }

            ShapeAxes axes = GetViewAxes(view);
            int createdCount = 0;
            int otherFloorsMergedCount = 0;
            string exteriorAudit;
            string slabBuildUpAudit;
            string slabFailure;
            using (var tx = new Transaction(doc, "GalroLia One Click Ground Slab"))
            {
                tx.Start();
                try
                {
                    bool ok = RunGroundSlabFromSelectedFloor(
                        doc, view, axes, groundFloor,
                        "OneClick",
                        "AutomaticBestMatchToExteriorFoundationInnerFaces",
                        ref createdCount,
                        ref otherFloorsMergedCount,
                        out exteriorAudit,
                        out slabBuildUpAudit,
                        out slabFailure,
                        true,
                        false,
                        false,
                        false);
                    // The transaction is committed whether or not the engine reports success, so
                    // whatever it created is kept. ok only changes the reported FailureReason.
                    tx.Commit();
                    if (!string.IsNullOrEmpty(slabBuildUpAudit))
                        audit.AppendLine(slabBuildUpAudit.TrimEnd());
                    if (!string.IsNullOrEmpty(exteriorAudit))
                    {
                        // The exterior audit is left out when it already contains the build-up
                        // audit text, so the same block is not written twice.
                        if (string.IsNullOrEmpty(slabBuildUpAudit) || exteriorAudit.IndexOf(slabBuildUpAudit, StringComparison.Ordinal) < 0)
                            audit.AppendLine(exteriorAudit.TrimEnd());
                    }
                    audit.AppendLine("SharedEngineInvoked=yes");
                    audit.AppendLine("GraphicsCreated=" + createdCount);
                    // An empty FailureReason marks success.
                    audit.AppendLine("FailureReason=" + (ok ? "" : (slabFailure ?? "")));
                    LastGroundSlabAudit = (LastGroundSlabAudit ?? "").TrimEnd()
                                          + "\nSharedManualGroundSlabEngineUsed=yes" +
                                          "\nGraphicsCreated=" + createdCount +
                                          "\nFailureReason=" + (ok ? "" : (slabFailure ?? ""))
                                          + "\n";
                    if (!string.IsNullOrEmpty(slabBuildUpAudit))
                        LastGroundSlabAudit = LastGroundSlabAudit.TrimEnd() + "\n" + slabBuildUpAudit + "\n";
                }
                catch (Exception ex)
                {
                    // Any exception rolls back every change from this run and is reported as
                    // TransactionFailed with zero graphics created.
                    try { tx.RollBack(); } catch { }
                    audit.AppendLine("SharedEngineInvoked=yes");
                    audit.AppendLine("GraphicsCreated=0");
                    audit.AppendLine("FailureReason=TransactionFailed:" + ex.Message);
                }
            }

            return audit.ToString().TrimEnd();
        }

        /// <summary>
        /// Read-only resolver for One Click Ground Slab: picks the near-ground floor whose extent best
        /// matches the inner faces of the exterior foundation walls.
        /// </summary>
        public static Floor ResolveOneClickGroundSlabManualEquivalent(Document doc, ViewSection view, out string audit)
        {
            var inst = new SectionEnhancementCommand();
            return inst.ResolveOneClickGroundSlabManualEquivalentCore(doc, view, out audit);
        }

        /// <summary>
        /// Collects physical-cut floors near the ground datum, takes left and right bounds from the
        /// outermost tagged foundation walls, and picks one floor. A lone candidate is taken as it
        /// is. Several candidates are ranked by total boundary mismatch, with vertical distance as
        /// the tie-break. Several candidates with no bounds are refused as ambiguous and recorded
        /// as skipped. The chosen floor is cached for the view and returned, and each failure
        /// returns null with a FailureReason in audit.
        /// </summary>
        private Floor ResolveOneClickGroundSlabManualEquivalentCore(Document doc, ViewSection view, out string audit)
        {
            { GalroLiaRunGuard.Begin((long)(view != null ? RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(view.Id) : 0L)); }
            var a = new System.Text.StringBuilder();
            a.AppendLine("ONE CLICK GROUND SLAB MANUAL-EQUIVALENCE AUDIT");
            a.AppendLine("-----------------------------------------------");
            a.AppendLine("Section=" + (view != null ? view.Name ?? "" : ""));
            if (doc == null || view == null)
            {
                a.AppendLine("FailureReason=NoDocumentOrView");
                a.AppendLine("SelectedGroundSlabId=");
                audit = a.ToString();
                return null;
            }

            RevitAIPlugin.Shared.SiteGroundHelper.GroundElevationSource gs;
            double zTargetP = RevitAIPlugin.Shared.SiteGroundHelper.GetGroundElevationFeet(doc, view.Origin, out gs);
            a.AppendLine("GroundDatumZMm=" + (zTargetP * 304.8).ToString("0.###"));
            a.AppendLine("GroundDatumSource=" + gs.ToString());
            a.AppendLine("GroundCandidateVerticalBandMm=" + GroundCandidateVerticalBandMm.ToString("0.#"));

            ShapeAxes axes = GetViewAxes(view);
            // These thresholds and the band match the extent resolver, so both methods build the
            // same candidate set for a view.
            double minT = MmToFeet(150.0);
            double minU = MmToFeet(300.0);
            double vBand = MmToFeet(GroundCandidateVerticalBandMm);

            var cand = new System.Collections.Generic.List<FloorCandidate>();
            foreach (Floor floor in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                         .OfClass(typeof(Autodesk.Revit.DB.Floor))
                         .WhereElementIsNotElementType()
                         .Cast<Autodesk.Revit.DB.Floor>())
            {
                if (floor == null) continue;
                FloorCandidate c;
                if (!TryBuildFloorCand(doc, view, axes, floor, minT, minU, out c)) continue;
                if (!c.IsPhysicalCut) continue;
                cand.Add(c);
            }

            var nearGround = new System.Collections.Generic.List<FloorCandidate>();
            for (int i = 0; i < cand.Count; i++)
            {
                FloorCandidate c = cand[i];
                if (c.BottomZ > zTargetP + vBand) continue;
                if (c.TopZ < zTargetP - vBand) continue;
                if (c.BottomZ > zTargetP + vBand) continue;
                nearGround.Add(c);
            }
            if (nearGround.Count == 0 && cand.Count > 0)
            {
                // Fall back to the lowest physical cut candidate.
                FloorCandidate fallback = cand[0];
                for (int i = 1; i < cand.Count; i++)
                    if (cand[i].BottomZ < fallback.BottomZ) fallback = cand[i];
                nearGround.Add(fallback);
                a.AppendLine("CandidateFallback=LowestPhysicalCutFloor");
            }
            a.AppendLine("CandidateCount=" + nearGround.Count);
            a.AppendLine("GroundFloorCandidateCount=" + nearGround.Count);

            // Boundary-match metric: read-only exterior foundation inner faces.
            double lb = double.NaN, rb = double.NaN;
            long lbId = 0L, rbId = 0L;
            // An empty span hint turns off the slab-extent filter, so every tagged foundation wall
            // in the model is considered. With fewer than two such walls, extOk is false.
            bool extOk = TryResolveExteriorFoundationInnerFacesReadOnly(doc, view, axes,
                new System.Collections.Generic.List<SpanInterval>(), minT, out lb, out rb, out lbId, out rbId);
            a.AppendLine("LeftExteriorFoundationWallId=" + lbId);
            a.AppendLine("RightExteriorFoundationWallId=" + rbId);
            a.AppendLine("LeftExteriorBoundaryStationMm=" + (extOk ? (lb * 304.8).ToString("0.###") : ""));
            a.AppendLine("RightExteriorBoundaryStationMm=" + (extOk ? (rb * 304.8).ToString("0.###") : ""));
            a.AppendLine("BoundaryFaces=" + (extOk ? "InnerFace/InnerFace" : "Unresolved"));

            long lowestBotId = 0L;
            double lowestBotZ = double.MaxValue;
            for (int i = 0; i < nearGround.Count; i++)
            {
                FloorCandidate c = nearGround[i];
                c.VerticalDistanceMm = Math.Abs(0.5 * (c.BottomZ + c.TopZ) - zTargetP) * 304.8;
                // The lowest-bottomed candidate is tracked only for the audit lines and does not
                // affect the choice.
                if (c.BottomZ < lowestBotZ)
                {
                    lowestBotZ = c.BottomZ;
                    lowestBotId = c.FloorId;
                }
                if (extOk)
                {
                    // Mismatch compares the floor's ends with the bounds. With lb 0 ft, rb 30 ft
                    // and a floor from 0.1 to 29.9 ft, each side is 30.48 mm and the total is
                    // 60.96 mm.
                    c.LeftMismatchMm = Math.Abs(c.MinU - lb) * 304.8;
                    c.RightMismatchMm = Math.Abs(c.MaxU - rb) * 304.8;
                    c.TotalMismatchMm = c.LeftMismatchMm + c.RightMismatchMm;
                }
                else
                {
                    c.LeftMismatchMm = double.NaN;
                    c.RightMismatchMm = double.NaN;
                    c.TotalMismatchMm = double.NaN;
                }
            }

            FloorCandidate chosen = null;
            string reason = "";
            // A single candidate is accepted even when no exterior bounds were found.
            if (nearGround.Count == 1)
            {
                chosen = nearGround[0];
                reason = "SingleGroundFloorCandidate";
            }
            else if (nearGround.Count > 1 && extOk)
            {
                // A candidate replaces the current choice only when its total mismatch is more
                // than 1 mm smaller. Within 1 mm, it replaces the choice only when its
                // mid-thickness is more than 1 mm nearer the datum. Any other tie keeps the
                // earlier candidate.
                chosen = nearGround[0];
                for (int i = 1; i < nearGround.Count; i++)
                {
                    FloorCandidate c = nearGround[i];
                    if (c.TotalMismatchMm < chosen.TotalMismatchMm - 1.0)
                        chosen = c;
                    else if (Math.Abs(c.TotalMismatchMm - chosen.TotalMismatchMm) <= 1.0 && c.VerticalDistanceMm < chosen.VerticalDistanceMm - 1.0)
                        chosen = c;
                }
                reason = "BestExteriorFoundationFootprintMatch";
            }
            else if (nearGround.Count > 1 && !extOk)
            {
                // With several candidates and no bounds there is no basis for choosing, so all
                // candidates are logged, the section is recorded as skipped, and null is returned.
                for (int i = 0; i < nearGround.Count; i++)
                    AppendOcGroundCandidateAudit(a, nearGround[i], false, "NoExteriorBounds");
                a.AppendLine("SelectedGroundSlabId=");
                a.AppendLine("SelectedGroundSlabType=");
                a.AppendLine("SelectionReason=");
                a.AppendLine("LowestBottomZCandidateId=" + lowestBotId);
                a.AppendLine("LowestBottomZCandidateRejected=yes");
                a.AppendLine("FailureReason=AmbiguousGroundFloorCandidates_NoExteriorBounds");
                RevitAIPlugin.Shared.GalroLiaOneClickContext.RecordSkipped("GroundSlab",
                    "Ambiguous ground-floor candidates on " + view.Name + " — exterior foundation bounds unresolved; skipped.");
                audit = a.ToString();
                return null;
            }
            else
            {
                // This branch is reached only when nearGround is empty, which because of the
                // fallback means no floor was a physical cut at all.
                a.AppendLine("FailureReason=NoGroundFloorCandidates");
                a.AppendLine("SelectedGroundSlabId=");
                audit = a.ToString();
                return null;
            }

            // Every candidate is written to the audit, and only the chosen one is marked as
            // selected.
            for (int i = 0; i < nearGround.Count; i++)
            {
                FloorCandidate c = nearGround[i];
                bool sel = chosen != null && c.FloorId == chosen.FloorId;
                AppendOcGroundCandidateAudit(a, c, sel, sel ? "" : "NotBestFootprintMatch");
            }

            if (chosen == null || chosen.Floor == null)
            {
                a.AppendLine("FailureReason=CouldNotResolveGroundSlab");
                a.AppendLine("SelectedGroundSlabId=");
                audit = a.ToString();
                return null;
            }

            // Records the chosen floor for this view in the per-section ground slab cache before the
            // audit is finished.
            OneClickGround.CacheResult(
                RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(view.Id), chosen.FloorId, chosen.BottomZ, chosen.TypeName ?? "");

            a.AppendLine("SelectedGroundSlabId=" + chosen.FloorId);
            a.AppendLine("SelectedGroundSlabType=" + chosen.TypeName);
            a.AppendLine("SelectionReason=" + reason);
            a.AppendLine("LowestBottomZCandidateId=" + lowestBotId);
            // Reports yes only when a lowest-bottomed floor exists and it is not the chosen one.
            a.AppendLine("LowestBottomZCandidateRejected=" + ((lowestBotId != 0L && lowestBotId != chosen.FloorId) ? "yes" : "no"));
            a.AppendLine("ManualClickEquivalent=yes");
            a.AppendLine("OtherFloorsMerged=0");
            audit = a.ToString();
            return chosen.Floor;
        }

        /// <summary>
        /// Writes one candidate block to the audit. NaN mismatches, which occur when exterior
        /// bounds were missing, print as empty values. An unselected candidate with no reason
        /// prints none.
        /// </summary>
        private static void AppendOcGroundCandidateAudit(System.Text.StringBuilder sb, FloorCandidate c, bool selected, string rejectReason)
        {
            if (sb == null || c == null) return;
            sb.AppendLine("Candidate:");
            sb.AppendLine("FloorId=" + c.FloorId);
            sb.AppendLine("FloorType=" + c.TypeName);
            sb.AppendLine("BottomZMm=" + (c.BottomZ * 304.8).ToString("0.###"));
            sb.AppendLine("TopZMm=" + (c.TopZ * 304.8).ToString("0.###"));
            sb.AppendLine("FloorMinUMm=" + (c.MinU * 304.8).ToString("0.###"));
            sb.AppendLine("FloorMaxUMm=" + (c.MaxU * 304.8).ToString("0.###"));
            sb.AppendLine("LeftMismatchMm=" + (double.IsNaN(c.LeftMismatchMm) ? "" : c.LeftMismatchMm.ToString("0.###")));
            sb.AppendLine("RightMismatchMm=" + (double.IsNaN(c.RightMismatchMm) ? "" : c.RightMismatchMm.ToString("0.###")));
            sb.AppendLine("TotalBoundaryMismatchMm=" + (double.IsNaN(c.TotalMismatchMm) ? "" : c.TotalMismatchMm.ToString("0.###")));
            sb.AppendLine("VerticalDistanceFromGroundMm=" + c.VerticalDistanceMm.ToString("0.###"));
            sb.AppendLine("Selected=" + (selected ? "yes" : "no"));
            sb.AppendLine("RejectReason=" + (selected ? "" : (string.IsNullOrEmpty(rejectReason) ? "none" : rejectReason)));
        }

        // Read-only: the outermost foundation wall stations give the left and right inner-face bounds.
        private bool TryResolveExteriorFoundationInnerFacesReadOnly(Document doc, View view,
            ShapeAxes axes, List<SpanInterval> spanHint, double planeTol,
            out double leftBound, out double rightBound, out long leftId, out long rightId)
        {
            leftBound = double.NaN;
            rightBound = double.NaN;
            leftId = 0L;
            rightId = 0L;
            if (doc == null || axes == null) return false;
            // The end walls' Station values are their inner faces, so after sorting by Station the
            // first and last entries give the interior bounds.
            List<FoundationWallStation> walls = CollectModelFoundationWallStations(doc, axes, spanHint, planeTol);
            List<FoundationWallStation> ordered = walls.OrderBy(w => w.Station).ToList();
            // With fewer than two walls, the bounds stay NaN and the ids stay 0.
            if (ordered.Count < 2) return false;
            FoundationWallStation left = ordered[0];
            FoundationWallStation right = ordered[ordered.Count - 1];
            leftBound = left.Station;
            rightBound = right.Station;
            leftId = left.Id;
            rightId = right.Id;
            // Keeps leftBound at or below rightBound, and the ids are swapped together with the
            // bounds so each id stays paired with its bound.
            if (leftBound > rightBound)
            {
                double swapB = leftBound; leftBound = rightBound; rightBound = swapB;
                long swapId = leftId; leftId = rightId; rightId = swapId;
            }
            return true;
        }
    }
}
