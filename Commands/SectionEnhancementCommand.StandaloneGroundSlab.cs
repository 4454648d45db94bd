/*
 * Finds the floor cut by a section view near the ground datum and draws compaction fill beneath it
 * as filled regions. The static entry point creates a command instance and runs the core flow. The
 * core resolves one floor, either automatically or by a user pick, then runs the shared
 * ground-slab engine inside a single transaction and stores the outcome in the LastGroundSlab*
 * members. PlaceNativeSlabCompaction finds the slab underside and its physical intervals along the
 * section's U axis. It collects cut walls near the slab as boundary stations and fills each bay
 * between neighbouring stations, clipped to slab coverage, with a pair of layers. Each stage
 * appends key=value lines to a StringBuilder audit, and most failures return early with a
 * FailureReason line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    public partial class SectionEnhancementCommand : IExternalCommand
    {
        /// <summary>
        /// Returns false only when the floor has no bounding box. Otherwise it returns true, and
        /// IsPhysicalCut tells callers whether the floor counts. The U extent comes first from the
        /// floor's solid interval along the section, accepted when it is at least minSeg long.
        /// Failing that, the bounding box is projected onto the view axes and used only if the
        /// projection is at least minSeg long and AnalyzeFloorSegment reports a floor segment. For
        /// example, with minSeg at 300 mm (about 0.984 ft), a solid interval from 2.0 to 4.5 ft is
        /// used directly.
        /// </summary>
        private bool TryBuildFloorCand(Document doc, View view, ViewAxes axes, Floor floor, double planeTol, double minSeg, out FloorCandidate candidate)
        {
            // The out parameter is filled before any early return, so Floor and FloorId are set
            // even when the method returns false.
            candidate = new FloorCandidate();
            candidate.Floor = floor;
            candidate.FloorId = GalroLiaElementIdCompat.GetValue(floor.Id);
            // A failure reading the type name is swallowed and TypeName keeps its default.
            try
            {
                if (floor.FloorType != null)
                {
                    candidate.TypeName = floor.FloorType.Name ?? "";
                }
            }
            catch
            {
            }

            BoundingBoxXYZ box = null;
            // get_BoundingBox(null) asks for the model-space box rather than a view-specific one;
            // an exception leaves box null and the floor is rejected.
            try
            {
                box = floor.get_BoundingBox(null);
            }
            catch
            {
            }

            if (box == null)
            {
                return false;
            }

            // The Z range is recorded on every true path; the ground-band filter in
            // ResolveStandaloneGroundSlabFloor relies on it even for floors whose U extent is
            // never set.
            candidate.BottomZ = box.Min.Z;
            candidate.TopZ = box.Max.Z;
            StationInterval interval;
            if (TryGetFloorSolidIntervalAlongSection(doc, view, axes, floor, planeTol, out interval) && interval != null && interval.End - interval.Start >= minSeg)
            {
                candidate.MinU = interval.Start;
                candidate.MaxU = interval.End;
                candidate.IsPhysicalCut = true;
                return true;
            }

            ProjectedBox projected = GetProjectedBox(box, axes);
            // A projection shorter than minSeg still returns true, but IsPhysicalCut is false, so
            // callers skip the floor.
            if (projected.MaxU - projected.MinU < minSeg)
            {
                candidate.IsPhysicalCut = false;
                return true;
            }

            // When this rejects the floor, MinU and MaxU stay unset, so a candidate with
            // IsPhysicalCut false carries no usable U extent.
            if (!AnalyzeFloorSegment(doc, view, axes, floor, planeTol).IsFloorSegment)
            {
                candidate.IsPhysicalCut = false;
                return true;
            }

            candidate.MinU = projected.MinU;
            candidate.MaxU = projected.MaxU;
            candidate.IsPhysicalCut = true;
            return true;
        }

        /// <summary>Standalone ground slab only; does not use foundation adjacency.</summary>
        public static string ExecuteStandaloneGroundSlab(UIDocument uidoc, ViewSection view)
        {
            // A fresh instance is created per call, and the core writes its results into the
            // LastGroundSlab* members.
            SectionEnhancementCommand command = new SectionEnhancementCommand();
            return command.ExecuteStandaloneGroundSlabCore(uidoc, view);
        }

        /// <summary>
        /// Implementation helper for the standalone ground slab flow only. It runs the shared
        /// ground-slab engine, which places the compaction through PlaceNativeSlabCompaction.
        /// </summary>
        private string ExecuteStandaloneGroundSlabCore(UIDocument uidoc, ViewSection view)
        {
            StringBuilder audit = new StringBuilder();
            audit.AppendLine("STANDALONE GROUND SLAB");
            audit.AppendLine("----------------------");
            // The result members are reset first so that an early return does not leave a previous
            // run's counts or success flag in place.
            LastGroundSlabGraphicsCreated = 0;
            LastGroundSlabEngineOk = false;

            // A null UIDocument is tolerated here and reported as NoDocumentOrView instead of
            // throwing.
            Document doc = uidoc != null ? uidoc.Document : null;
            if (doc == null || view == null)
            {
                audit.AppendLine("FailureReason=NoDocumentOrView");
                LastGroundSlabAudit = audit.ToString();
                return audit.ToString().TrimEnd();
            }

            // These fixed lines record the configuration of this flow in the audit and do not
            // change behaviour.
            audit.AppendLine("Section=" + view.Name);
            audit.AppendLine("FoundationPrerequisite=no");
            audit.AppendLine("SharedEngineMethod=RunGroundSlabFromSelectedFloor->PlaceNativeSlabCompaction");
            audit.AppendLine("SelectedFloorOnly=yes");
            audit.AppendLine("UseSolidSegmentIntervals=yes");
            audit.AppendLine("UseAllSectionWallsForCutouts=no");
            audit.AppendLine("ConstrainExteriorToSelectedFloor=yes");

            string floorSelectionAudit;
            string floorSelectionSource;
            // Floor resolution may prompt the user. Its own audit block is appended whether or not
            // a floor was found.
            Floor groundFloor = ResolveStandaloneGroundSlabFloor(uidoc, doc, view, out floorSelectionAudit, out floorSelectionSource);
            if (!string.IsNullOrEmpty(floorSelectionAudit))
                audit.AppendLine(floorSelectionAudit.TrimEnd());
            audit.AppendLine("SelectionSource=" + floorSelectionSource);
            // The audit is published before the transaction, so a caller can see the selection
            // outcome even if a later step throws.
            LastGroundSlabAudit = audit.ToString().TrimEnd();

            if (groundFloor == null)
            {
                audit.AppendLine("SharedEngineInvoked=no");
                audit.AppendLine("GraphicsCreated=0");
                // A generic reason is added only when the selection audit lacks one. For example,
                // after a cancelled pick the audit already holds
                // FailureReason=UserCancelledFloorSelection, so no second reason is written.
                if (floorSelectionAudit == null || floorSelectionAudit.IndexOf("FailureReason=", StringComparison.Ordinal) < 0)
                    audit.AppendLine("FailureReason=CouldNotResolveGroundSlab");
                LastGroundSlabAudit = audit.ToString().TrimEnd();
                return audit.ToString().TrimEnd();
            }

            ViewAxes axes = GetViewAxes(view);
            int result = 0;
            int skipped = 0;
            string engineReport;
            string coverageReport;
            string failureReason;
            // One transaction wraps every model change made by the engine. It is committed whether
            // the engine reports success or not, and only an exception rolls it back.
            using (Transaction tx = new Transaction(doc, "GalroLia Ground Slab"))
            {
                tx.Start();
                try
                {
                    // result and skipped start at zero and are accumulated by reference inside the
                    // engine. The trailing booleans are positional flags of
                    // RunGroundSlabFromSelectedFloor.
                    bool ok = RunGroundSlabFromSelectedFloor(doc, view, axes, groundFloor,
                        "Standalone", floorSelectionSource ?? "",
                        ref result, ref skipped, out engineReport, out coverageReport, out failureReason,
                        true, true, false, true);
                    tx.Commit();

                    // The coverage report is written first. The engine report is added only when
                    // it does not already contain the coverage text, so the same block is not
                    // logged twice.
                    if (!string.IsNullOrEmpty(coverageReport))
                        audit.AppendLine(coverageReport.TrimEnd());
                    if (!string.IsNullOrEmpty(engineReport))
                    {
                        if (string.IsNullOrEmpty(coverageReport) || engineReport.IndexOf(coverageReport, StringComparison.Ordinal) < 0)
                            audit.AppendLine(engineReport.TrimEnd());
                    }
                    audit.AppendLine("SharedEngineInvoked=yes");
                    audit.AppendLine("GraphicsCreated=" + result.ToString());
                    // The reason is left empty on success so the line is always present with a
                    // consistent key.
                    audit.AppendLine("FailureReason=" + (ok ? "" : (failureReason ?? "")));

                    LastGroundSlabGraphicsCreated = result;
                    // Success needs both the engine's ok flag and at least one created graphic. An
                    // engine that returns true but draws nothing counts as failed.
                    LastGroundSlabEngineOk = ok && result > 0;
                    LastGroundSlabAudit = audit.ToString().TrimEnd();
                }
                catch (Exception ex)
                {
                    // Rollback errors are swallowed so the audit is still recorded with the
                    // original exception message.
                    try { tx.RollBack(); } catch { }
                    audit.AppendLine("SharedEngineInvoked=yes");
                    audit.AppendLine("GraphicsCreated=0");
                    audit.AppendLine("FailureReason=TransactionFailed:" + ex.Message);
                    LastGroundSlabGraphicsCreated = 0;
                    LastGroundSlabEngineOk = false;
                    LastGroundSlabAudit = audit.ToString().TrimEnd();
                }
            }

            return audit.ToString().TrimEnd();
        }

        /// <summary>
        /// Standalone ground slab floor resolution. No foundation prerequisite. Gathers
        /// physically cut Floors in the current section view near the ground datum, then
        /// either chooses the unique candidate automatically or prompts the user to pick
        /// one when there are multiple.
        /// </summary>
        private Floor ResolveStandaloneGroundSlabFloor(
            UIDocument uidoc, Document doc, ViewSection view,
            out string audit, out string selectionSource)
        {
            // Both out parameters are assigned on every return path; selectionSource stays empty
            // unless a floor is chosen.
            selectionSource = "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("STANDALONE GROUND SLAB FLOOR SELECTION");
            sb.AppendLine("--------------------------------------");
            sb.AppendLine("Section=" + (view != null ? (view.Name ?? "") : ""));
            sb.AppendLine("FoundationBoundsRequired=no");

            if (doc == null || view == null)
            {
                sb.AppendLine("FailureReason=NoDocumentOrView");
                sb.AppendLine("SelectedGroundSlabId=");
                audit = sb.ToString();
                return null;
            }

            SiteGroundHelper.GroundElevationSource gSrc;
            // The ground elevation is taken at the view origin in feet and multiplied by 304.8 to
            // log it in millimetres.
            double groundZ = SiteGroundHelper.GetGroundElevationFeet(doc, view.Origin, out gSrc);
            sb.AppendLine("GroundDatumZMm=" + (groundZ * 304.8).ToString("0.###"));
            sb.AppendLine("GroundDatumSource=" + gSrc.ToString());

            ViewAxes axes = GetViewAxes(view);
            // All thresholds are converted from millimetres to feet. minSeg is 300 mm, so a floor
            // needs roughly 0.984 ft of U extent to count as cut.
            double planeTol = MmToFeet(SlabCompactionPlaneTolMm);
            double minSeg = MmToFeet(300.0);
            double groundBand = MmToFeet(GroundCandidateVerticalBandMm);

            // ---- Gather physically cut Floors overlapping the current view ----
            List<FloorCandidate> physical = new List<FloorCandidate>();
            // Every floor instance in the document is scanned, not only those visible in the view;
            // the section-cut test happens inside TryBuildFloorCand.
            FilteredElementCollector col = new FilteredElementCollector(doc)
                .OfClass(typeof(Floor))
                .WhereElementIsNotElementType();
            foreach (Element elem in col.Cast<Element>())
            {
                Floor floor = elem as Floor;
                if (floor == null)
                    continue;
                FloorCandidate cand;
                // Floors with no bounding box are skipped here. Floors that built but are not
                // physically cut are skipped next, through IsPhysicalCut.
                if (!TryBuildFloorCand(doc, view, axes, floor, planeTol, minSeg, out cand))
                    continue;
                if (!cand.IsPhysicalCut)
                    continue;
                physical.Add(cand);
            }

            // ---- Keep candidates whose Z band overlaps the ground plane ----
            List<FloorCandidate> candidates = new List<FloorCandidate>();
            for (int i = 0; i < physical.Count; i++)
            {
                FloorCandidate c = physical[i];
                // This keeps a floor whose Z range (BottomZ to TopZ) overlaps the band groundZ ±
                // groundBand. For example, with groundZ 0 and a 500 mm band, a floor from -300 to
                // -50 mm is kept and one from 900 to 1100 mm is not.
                if (c.BottomZ <= groundZ + groundBand && c.TopZ >= groundZ - groundBand)
                {
                    if (c.BottomZ > groundZ + groundBand)
                        continue;
                    candidates.Add(c);
                }
            }

            // Fallback: if the ground band filtered everything out, fall back to the lowest
            // physical cut floor so a single, plausible result still proceeds.
            if (candidates.Count == 0 && physical.Count > 0)
            {
                // The fallback picks the floor with the lowest BottomZ. On a tie, the first one
                // collected wins. Exactly one floor is added, so this path never leads to a
                // prompt.
                FloorCandidate lowest = physical[0];
                for (int i = 1; i < physical.Count; i++)
                    if (physical[i].BottomZ < lowest.BottomZ)
                        lowest = physical[i];
                candidates.Add(lowest);
                sb.AppendLine("CandidateFallback=LowestPhysicalCutFloor");
            }

            // The counts are logged after the fallback, so the candidate count reads 1 whenever
            // the lowest-floor fallback ran.
            sb.AppendLine("PhysicalCutFloorCount=" + physical.Count.ToString());
            sb.AppendLine("GroundFloorCandidateCount=" + candidates.Count.ToString());

            // This is reached only when no floor at all was physically cut, because the fallback
            // adds one whenever physical is non-empty.
            if (candidates.Count == 0)
            {
                sb.AppendLine("FailureReason=NoGroundFloorCandidates");
                sb.AppendLine("SelectedGroundSlabId=");
                audit = sb.ToString();
                return null;
            }

            // Each candidate's U extent is logged in millimetres, so a user facing the prompt can
            // match floors to the audit afterwards.
            for (int i = 0; i < candidates.Count; i++)
            {
                FloorCandidate c = candidates[i];
                sb.AppendLine("Candidate:");
                sb.AppendLine("FloorId=" + c.FloorId.ToString());
                sb.AppendLine("FloorType=" + (c.TypeName ?? ""));
                sb.AppendLine("FloorMinUMm=" + (c.MinU * 304.8).ToString("0.###"));
                sb.AppendLine("FloorMaxUMm=" + (c.MaxU * 304.8).ToString("0.###"));
            }

            // ---- Selection: auto-pick a single credible candidate, else prompt the user ----
            FloorCandidate chosen = null;
            // With exactly one candidate, no prompt is shown, including when that candidate came
            // from the fallback.
            if (candidates.Count == 1)
            {
                chosen = candidates[0];
                selectionSource = "AutomaticSingleCandidate";
                sb.AppendLine("SelectionReason=SingleCredibleGroundFloorCandidate");
            }
            else
            {
                // Choosing among several candidates needs the UI for a pick. Without a UIDocument,
                // the flow fails instead of guessing.
                if (uidoc == null)
                {
                    sb.AppendLine("FailureReason=AmbiguousGroundFloorCandidates_NoUiDocument");
                    sb.AppendLine("SelectedGroundSlabId=");
                    audit = sb.ToString();
                    return null;
                }
                try
                {
                    PickedFloorMatch pick = new PickedFloorMatch();
                    // The pick is restricted by FloorSelectionFilter. Pressing Escape raises
                    // OperationCanceledException, which the catch below turns into a cancellation
                    // reason.
                    Reference r = uidoc.Selection.PickObject(ObjectType.Element, new FloorSelectionFilter(),
                        "Select the ground slab Floor for this section.");
                    if (r == null)
                    {
                        sb.AppendLine("FailureReason=UserCancelledFloorSelection");
                        sb.AppendLine("SelectedGroundSlabId=");
                        audit = sb.ToString();
                        return null;
                    }
                    // The picked reference is resolved to an element before matching it against
                    // the candidates.
                    pick.Picked = doc.GetElement(r);

                    // pick.Matches decides which candidate corresponds to the picked element. The
                    // first match in candidate order wins.
                    chosen = candidates.FirstOrDefault(pick.Matches);
                    if (chosen == null && pick.Picked is Floor)
                    {
                        // Picked Floor is physically cut but ranked outside the ground cluster.
                        FloorCandidate fallback;
                        // The picked floor is rebuilt from scratch and accepted if it is
                        // physically cut, even though the ground band excluded it. This lets the
                        // user override the band.
                        if (TryBuildFloorCand(doc, view, axes, pick.Picked as Floor, planeTol, minSeg, out fallback)
                            && fallback.IsPhysicalCut)
                        {
                            chosen = fallback;
                            sb.AppendLine("PickedFloorOutsideCandidateCluster=yes");
                        }
                    }

                    // A pick that is not a floor, or a floor that is not physically cut, ends the
                    // flow here.
                    if (chosen == null || chosen.Floor == null)
                    {
                        sb.AppendLine("FailureReason=PickedElementNotCredibleGroundFloor");
                        sb.AppendLine("SelectedGroundSlabId=");
                        audit = sb.ToString();
                        return null;
                    }

                    selectionSource = "UserPickedMultipleCandidates";
                    sb.AppendLine("SelectionReason=UserPickedAmongMultipleCandidates");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    sb.AppendLine("FailureReason=UserCancelledFloorSelection");
                    sb.AppendLine("SelectedGroundSlabId=");
                    audit = sb.ToString();
                    return null;
                }
            }

            // Only a successfully chosen floor reaches this call, which receives the view id,
            // floor id, bottom Z and type name.
            OneClickGround.CacheResult(GalroLiaElementIdCompat.GetValue(view.Id), chosen.FloorId, chosen.BottomZ,
                chosen.TypeName ?? "");

            sb.AppendLine("SelectedGroundSlabId=" + chosen.FloorId.ToString());
            sb.AppendLine("SelectedGroundSlabType=" + (chosen.TypeName ?? ""));
            // This constant line separates resolution through this flow from other selection paths
            // in the audit.
            sb.AppendLine("ManualClickEquivalent=no");
            audit = sb.ToString();
            return chosen.Floor;
        }

        /// <summary>
        /// Native compaction fill under a selected ground slab: filled-region bays between
        /// qualifying wall stations in the current section, clipped to the slab's physical
        /// intervals and drawn as two 150 mm layers (300 mm total) below the slab underside.
        /// </summary>
        private int PlaceNativeSlabCompaction(Document doc, View view, ViewAxes axes, Floor selectedGroundSlab,
            ref int placed, ref int skipped, out string coverageReport, out string failureReason)
        {
            // Returns the number of filled regions created in this call. placed and skipped are
            // running totals owned by the caller and only increased here. Every return path
            // assigns coverageReport, so the caller always receives an audit.
            StringBuilder audit = new StringBuilder();
            coverageReport = string.Empty;
            failureReason = "";
            int created = 0;

            audit.AppendLine("NATIVE SLAB COMPACTION");
            audit.AppendLine("----------------------");
            audit.AppendLine("HorizontalAuthority=Walls");
            audit.AppendLine("VerticalAuthority=FloorUnderside");
            audit.AppendLine("CoverageAuthority=FloorSolidIntervals");
            audit.AppendLine("Graphics=FilledRegion");
            // These depth lines are fixed text; the layer geometry uses SlabCompactionLayerMm
            // below.
            audit.AppendLine("LayerDepthMm=" + 150.0.ToString("0"));
            audit.AppendLine("TotalDepthMm=" + 300.0.ToString("0"));

            // Missing inputs fail closed before anything in the model is touched.
            if (doc == null || view == null || axes == null || selectedGroundSlab == null)
            {
                failureReason = "MissingInputs";
                AppendCompactionFailClosedAudit(audit, failureReason, 0);
                coverageReport = audit.ToString().TrimEnd();
                return 0;
            }

            audit.AppendLine("Section=" + view.Name);
            audit.AppendLine("SelectedGroundSlabId=" + GalroLiaElementIdCompat.GetValue(selectedGroundSlab.Id).ToString());
            try
            {
                if (selectedGroundSlab.FloorType != null)
                    audit.AppendLine("SelectedGroundSlabType=" + selectedGroundSlab.FloorType.Name);
            }
            catch { }

            // The view's support for detail filled regions is checked before any geometry work,
            // because every graphic here is a filled region.
            if (!SiteGroundHelper.SupportsDetailFilledRegion(view))
            {
                failureReason = "ViewDoesNotSupportFilledRegion";
                AppendCompactionFailClosedAudit(audit, failureReason, 0);
                coverageReport = audit.ToString().TrimEnd();
                return 0;
            }

            double undersideZ;
            string undersideSource;
            // The underside elevation is the vertical reference for the wall zone, the interval
            // probe and the layers drawn below it.
            if (!TryGetFloorUndersideElevation(doc, view, axes, selectedGroundSlab, out undersideZ, out undersideSource))
            {
                failureReason = "CouldNotResolveSlabUnderside";
                audit.AppendLine("SlabUndersideSource=");
                audit.AppendLine("SlabUndersideZMm=");
                AppendCompactionFailClosedAudit(audit, failureReason, 0);
                coverageReport = audit.ToString().TrimEnd();
                return 0;
            }

            audit.AppendLine("SlabUndersideSource=" + undersideSource);
            audit.AppendLine("SlabUndersideZMm=" + FeetToMm(undersideZ).ToString("0.###"));

            // ---- Ground datum absolute project Z: site plane -> below-ground filter ----
            SiteGroundHelper.GroundElevationSource gSrc;
            // The ground datum is not used for bay geometry; it only feeds the wall classification
            // that decides which walls count as ground foundation walls.
            double groundDatumZ = SiteGroundHelper.GetGroundElevationFeet(doc, view.Origin, out gSrc);
            audit.AppendLine("GroundDatumZMm=" + FeetToMm(groundDatumZ).ToString("0.###"));
            audit.AppendLine("GroundDatumSource=" + gSrc.ToString());
            audit.AppendLine("MinFoundationDepthMm=" + SlabCompactionMinFoundationDepthMm.ToString("0"));
            audit.AppendLine("BelowGroundFilterApplied=yes");
            audit.AppendLine("StationGroupingApplied=yes");
            audit.AppendLine("PhysicalCoverageProbe=BoundedIntersectWithCurve");
            AppendSectionFrameDiagnostics(audit, view, axes);

            // thickness is one layer's depth in feet; minBay is the smallest bay or covered
            // segment kept.
            double thickness = MmToFeet(SlabCompactionLayerMm);
            double minBay = MmToFeet(SlabCompactionMinBayMm);
            int intervalSolidCount;
            int intervalQualifyingSolidCount;
            int intervalRawLooseCount;
            string intervalMethod;
            List<StationInterval> slabSolids;
            // The method's result is ignored. A null interval list is replaced with an empty one
            // so the loops below still run, and the wall collector then falls back to the slab's
            // bounding box.
            TryGetFloorPhysicalIntervalsForCompaction(doc, view, axes, selectedGroundSlab, undersideZ,
                thickness, minBay, audit, out slabSolids, out intervalSolidCount,
                out intervalQualifyingSolidCount, out intervalRawLooseCount, out intervalMethod);
            if (slabSolids == null)
                slabSolids = new List<StationInterval>();
            audit.AppendLine("FloorSolidCount=" + intervalSolidCount.ToString());
            audit.AppendLine("FloorSolidsAcceptedNearSection=" + intervalQualifyingSolidCount.ToString());
            audit.AppendLine("RawPhysicalIntervalCount=" + intervalRawLooseCount.ToString());
            audit.AppendLine("MergedPhysicalIntervalCount=" + slabSolids.Count.ToString());
            audit.AppendLine("PhysicalSlabIntervalCount=" + slabSolids.Count.ToString());
            audit.AppendLine("PhysicalSlabIntervalMethod=" + intervalMethod);
            audit.AppendLine("PhysicalSlabIntervalsMm=" + FormatIntervalsMm(slabSolids));
            // Each merged interval is logged with its start, end and length in millimetres.
            for (int s = 0; s < slabSolids.Count; s++)
            {
                double len = slabSolids[s].End - slabSolids[s].Start;
                audit.AppendLine("PhysicalSlabInterval[" + s.ToString() + "] MinUMm=" +
                    FeetToMm(slabSolids[s].Start).ToString("0.###") +
                    " MaxUMm=" + FeetToMm(slabSolids[s].End).ToString("0.###") +
                    " LengthMm=" + FeetToMm(len).ToString("0.###") +
                    " source/method=" + intervalMethod);
            }

            // The walls come back sorted by centre U and already classified against the ground
            // datum.
            List<WallCandidate> qualifying = CollectQualifyingCompactionWalls(
                doc, view, axes, selectedGroundSlab, undersideZ, groundDatumZ, slabSolids, audit);

            // The wall counts are taken before stations are built, and the station count is logged
            // separately because stations come from BuildProductionBoundaryStations rather than
            // one per wall.
            int rawWallCount = qualifying.Count;
            int groundWallCount = 0;
            for (int qi = 0; qi < qualifying.Count; qi++)
            {
                if (qualifying[qi].IsGroundFoundation)
                    groundWallCount++;
            }
            List<FoundationWallStation> stations = BuildProductionBoundaryStations(qualifying, audit);
            audit.AppendLine("RawQualifyingWallCount=" + rawWallCount.ToString());
            audit.AppendLine("FinalGroundFoundationWallCount=" + groundWallCount.ToString());
            audit.AppendLine("ProposedGroundFoundationWallCount=" + groundWallCount.ToString());
            audit.AppendLine("FinalBoundaryWallCount=" + stations.Count.ToString());
            audit.AppendLine("FinalBoundaryStationCount=" + stations.Count.ToString());
            audit.AppendLine("QualifyingWallCount=" + rawWallCount.ToString());

            // A bay needs a station on each side, so fewer than two stations means no bay can
            // exist.
            if (stations.Count < 2)
            {
                failureReason = "FewerThanTwoGroundFoundationStations";
                AppendBayDiagnostics(audit, 0, 0, 0, 0, 0);
                AppendCompactionFailClosedAudit(audit, failureReason, 0);
                coverageReport = audit.ToString().TrimEnd();
                return 0;
            }

            int candidateBays = 0;
            int baysTooNarrow = 0;
            int baysNoSlab = 0;
            List<StationInterval> coveredBaySegments = new List<StationInterval>();

            // Bays run between neighbouring stations and span from the left station's MaxU to the
            // right station's MinU. For example, left MaxU 10.2 ft and right MinU 20.0 ft give a raw
            // bay of 9.8 ft.
            for (int b = 0; b + 1 < stations.Count; b++)
            {
                candidateBays++;
                FoundationWallStation left = stations[b];
                FoundationWallStation right = stations[b + 1];
                double rawUMin = left.MaxU;
                double rawUMax = right.MinU;

                audit.AppendLine("Bay[" + b.ToString() + "]");
                audit.AppendLine("  RawMinUMm=" + FeetToMm(rawUMin).ToString("0.###"));
                audit.AppendLine("  RawMaxUMm=" + FeetToMm(rawUMax).ToString("0.###"));

                // A bay must be wider than minBay. A bay exactly minBay wide, or one where
                // neighbouring stations overlap so that rawUMax is below rawUMin, is skipped as
                // too narrow.
                if (rawUMax <= rawUMin + minBay)
                {
                    baysTooNarrow++;
                    skipped++;
                    audit.AppendLine("  CoveredMinUMm=");
                    audit.AppendLine("  CoveredMaxUMm=");
                    audit.AppendLine("  SkipReason=TooNarrow");
                    continue;
                }

                // The bay is clipped to the slab's physical intervals. A slab with a gap inside
                // the bay gives two or more covered segments, each drawn separately.
                List<StationInterval> covered = IntersectBayWithPhysicalSlab(rawUMin, rawUMax, slabSolids, minBay);
                if (covered.Count < 1)
                {
                    baysNoSlab++;
                    skipped++;
                    audit.AppendLine("  CoveredMinUMm=");
                    audit.AppendLine("  CoveredMaxUMm=");
                    audit.AppendLine("  SkipReason=NoPhysicalSlabCoverage");
                    continue;
                }

                for (int ci = 0; ci < covered.Count; ci++)
                {
                    coveredBaySegments.Add(covered[ci]);
                    audit.AppendLine("  CoveredMinUMm=" + FeetToMm(covered[ci].Start).ToString("0.###"));
                    audit.AppendLine("  CoveredMaxUMm=" + FeetToMm(covered[ci].End).ToString("0.###"));
                }
            }

            audit.AppendLine("CandidateBayCount=" + candidateBays.ToString());
            audit.AppendLine("BaysRejectedTooNarrow=" + baysTooNarrow.ToString());
            audit.AppendLine("BaysRejectedNoPhysicalSlab=" + baysNoSlab.ToString());
            audit.AppendLine("ValidCoveredIntervalCount=" + coveredBaySegments.Count.ToString());

            // If no bay survived, the method returns before any cleanup, so existing compaction
            // graphics in the view remain.
            if (coveredBaySegments.Count < 1)
            {
                failureReason = "NoValidCoveredBays";
                audit.AppendLine("FilledRegionCreationFailures=0");
                AppendCompactionFailClosedAudit(audit, failureReason, 0);
                coverageReport = audit.ToString().TrimEnd();
                return 0;
            }

            // The region type is resolved before any removal, so a missing type also leaves
            // previous graphics untouched.
            FilledRegionType regionType = GetOrCreateSlabCompactionFilledRegionType(doc);
            if (regionType == null)
            {
                failureReason = "FilledRegionTypeUnavailable";
                audit.AppendLine("FilledRegionCreationFailures=0");
                AppendCompactionFailClosedAudit(audit, failureReason, 0);
                coverageReport = audit.ToString().TrimEnd();
                return 0;
            }

            audit.AppendLine("FilledRegionType=" + regionType.Name);
            AppendSlabCompactionVisualAudit(audit, doc, regionType);
            audit.AppendLine("CleanupDeferredUntilValidReplacement=yes");
            // Cleanup of earlier compaction regions and build-up families owned by this view
            // happens only after valid replacement segments and a region type exist. A failed run
            // therefore never empties the view.
            int ownedRemoved = RemoveCurrentViewOwnedSlabCompactionRegions(doc, view);
            int familyRemoved = RemoveCurrentViewOwnedSlabBuildUps(doc, view);
            int legacyFamilyRemoved = RemoveCurrentViewLegacySlabBuildUpFamilies(doc, view);
            audit.AppendLine("OwnedCompactionRegionsRemoved=" + ownedRemoved.ToString());
            audit.AppendLine("LegacyFamilyInstancesRemoved=" + (familyRemoved + legacyFamilyRemoved).ToString());

            int drawnBays = 0;
            int regionFailures = 0;
            for (int si = 0; si < coveredBaySegments.Count; si++)
            {
                StationInterval seg = coveredBaySegments[si];
                // Each covered segment needs both layers. Only a return of exactly 2 counts as
                // drawn, and any other result counts the whole segment as one failure and one
                // skip.
                int n = TryCreateCompactionLayerPair(doc, view, axes, regionType, seg.Start, seg.End, undersideZ);
                if (n == 2)
                {
                    created += n;
                    placed = placed + n;
                    drawnBays++;
                }
                else
                {
                    regionFailures++;
                    skipped = skipped + 1;
                }
            }

            audit.AppendLine("FilledRegionCreationFailures=" + regionFailures.ToString());
            audit.AppendLine("DrawnBayCount=" + drawnBays.ToString());
            // Skipped bays combine the narrow, uncovered and failed-creation counts. A bay split
            // into several segments can contribute more than one failure.
            audit.AppendLine("SkippedBayCount=" + (baysTooNarrow + baysNoSlab + regionFailures).ToString());
            audit.AppendLine("GraphicsCreated=" + created.ToString());
            // If every segment failed to draw, a reason is still supplied so the audit never
            // reports zero graphics with an empty reason.
            if (created < 1 && string.IsNullOrEmpty(failureReason))
                failureReason = "NoValidCoveredBays";
            audit.AppendLine("FailureReason=" + failureReason);
            audit.AppendLine("SharedEngineInvoked=yes");
            audit.AppendLine("SharedEngineMethod=PlaceNativeSlabCompaction");

            coverageReport = audit.ToString().TrimEnd();
            return created;
        }

        /// <summary>
        /// Writes the bay counters in the same key order as the main loop. A null builder is
        /// ignored.
        /// </summary>
        private static void AppendBayDiagnostics(StringBuilder sb,
            int candidateBayCount, int baysTooNarrow, int baysNoSlab,
            int createFailures, int validCovered)
        {
            if (sb == null)
                return;
            sb.AppendLine("CandidateBayCount=" + candidateBayCount.ToString());
            sb.AppendLine("BaysRejectedTooNarrow=" + baysTooNarrow.ToString());
            sb.AppendLine("BaysRejectedNoPhysicalSlab=" + baysNoSlab.ToString());
            sb.AppendLine("FilledRegionCreationFailures=" + createFailures.ToString());
            sb.AppendLine("ValidCoveredIntervalCount=" + validCovered.ToString());
        }

        /// <summary>
        /// Used on the early-exit paths. It records zero removals because those paths return before
        /// the cleanup step.
        /// </summary>
        private static void AppendCompactionFailClosedAudit(StringBuilder sb, string failureReason, int created)
        {
            if (sb == null)
                return;
            sb.AppendLine("CleanupDeferredUntilValidReplacement=yes");
            sb.AppendLine("OwnedCompactionRegionsRemoved=0");
            sb.AppendLine("LegacyFamilyInstancesRemoved=0");
            sb.AppendLine("GraphicsCreated=" + created.ToString());
            sb.AppendLine("FailureReason=" + failureReason);
            sb.AppendLine("SharedEngineInvoked=yes");
            sb.AppendLine("SharedEngineMethod=PlaceNativeSlabCompaction");
        }

        /// <summary>
        /// Qualifying walls: cut by the section plane, reaching the zone around the slab
        /// underside, with a thickness interval along the section near the selected slab's
        /// U extent. The result is sorted along U and classified against the ground datum.
        /// </summary>
        private List<WallCandidate> CollectQualifyingCompactionWalls(Document doc, View view, ViewAxes axes, Floor slab, double undersideZ,
            double groundDatumZ, List<StationInterval> slabSolids, StringBuilder audit)
        {
            // Each rejected wall increments exactly one counter, in the order not cut, outside
            // zone, no thickness, outside slab. The counters plus the accepted count add up to the
            // scanned total.
            List<WallCandidate> walls = new List<WallCandidate>();
            int scanned = 0;
            int notCut = 0;
            int outsideZone = 0;
            int noThickness = 0;
            int outsideSlab = 0;
            // Invalid inputs return an empty list but still log the zeroed counters.
            if (doc == null || view == null || axes == null || slab == null)
            {
                AppendWallRejectCounters(audit, scanned, notCut, outsideZone, noThickness, outsideSlab, 0);
                return walls;
            }

            double planeTol = MmToFeet(SlabCompactionPlaneTolMm);
            double proximity = MmToFeet(SlabCompactionProximityMm);
            // The vertical zone runs from 350 mm below to 400 mm above the underside. With the
            // underside at 0, a wall must reach somewhere between -350 and +400 mm.
            double zoneMinZ = undersideZ - MmToFeet(350.0);
            double zoneMaxZ = undersideZ + MmToFeet(400.0);
            double slabMinU = double.NaN;
            double slabMaxU = double.NaN;
            // The slab U extent is the union span of the physical intervals, from the lowest Start to
            // the highest End, gaps included.
            if (slabSolids != null && slabSolids.Count > 0)
            {
                slabMinU = slabSolids[0].Start;
                slabMaxU = slabSolids[0].End;
                for (int i = 1; i < slabSolids.Count; i++)
                {
                    if (slabSolids[i].Start < slabMinU)
                    {
                        slabMinU = slabSolids[i].Start;
                    }

                    if (slabSolids[i].End > slabMaxU)
                    {
                        slabMaxU = slabSolids[i].End;
                    }
                }
            }
            else
            {
                // This fallback is used when no physical intervals exist. If the projected box is
                // empty, the slab extents stay NaN and the proximity filter below is switched off.
                BoundingBoxXYZ slabBox = null;
                try
                {
                    slabBox = slab.get_BoundingBox(null);
                }
                catch
                {
                }

                ProjectedBox projected = GetProjectedBox(slabBox, axes);
                if (projected.MaxU > projected.MinU)
                {
                    slabMinU = projected.MinU;
                    slabMaxU = projected.MaxU;
                }
            }

            XYZ origin = view.Origin;
            XYZ viewDir = view.ViewDirection.Normalize();
            // Every wall instance in the document is scanned, and each check can reject it.
            foreach (Wall wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)).WhereElementIsNotElementType()
                         .OfType<Wall>())
            {
                if (wall == null)
                {
                    continue;
                }

                scanned++;
                double cutFirst;
                double cutSecond;
                // The two signed distances returned by the plane test are kept on the candidate;
                // the remaining outputs are discarded.
                if (!TryWallIntersectsCurrentSectionPlane(wall, origin, viewDir, planeTol, out cutFirst, out cutSecond,
                            out double _, out string _, out string _))
                {
                    notCut++;
                    continue;
                }

                if (!WallIntersectsBuildUpVerticalZone(wall, zoneMinZ, zoneMaxZ, planeTol))
                {
                    outsideZone++;
                    continue;
                }

                double minU;
                double maxU;
                string thicknessSource;
                if (!TryGetWallThicknessIntervalAlongSection(wall, view, axes, null, out minU, out maxU, out thicknessSource))
                {
                    noThickness++;
                    continue;
                }

                // A thickness interval of 1E-09 ft or less is treated as missing.
                if (maxU <= minU + 1E-09)
                {
                    noThickness++;
                    continue;
                }

                double centerU = 0.5 * (minU + maxU);
                // A wall is rejected only if it lies wholly beyond proximity past either slab end.
                // For example, with slab U 10 to 30 ft and proximity 1 ft, a wall spanning 8.5 to
                // 9.2 ft is kept and one spanning 7.0 to 8.8 ft is rejected.
                if (!double.IsNaN(slabMinU) && !double.IsNaN(slabMaxU) && (maxU < slabMinU - proximity || minU > slabMaxU + proximity))
                {
                    outsideSlab++;
                    continue;
                }

                WallCandidate cand = new WallCandidate
                {
                    Wall = wall,
                    Id = GalroLiaElementIdCompat.GetValue(wall.Id),
                    MinU = minU,
                    MaxU = maxU,
                    CentreU = centerU,
                    ThicknessSource = thicknessSource ?? "",
                    MinSignedDistance = cutFirst,
                    MaxSignedDistance = cutSecond
                };
                // Width, type name, endpoints and Z range are optional details. A failure reading
                // any of them is swallowed and the wall is still kept.
                try
                {
                    cand.Width = wall.Width;
                }
                catch
                {
                }

                try
                {
                    if (wall.WallType != null)
                    {
                        cand.WallTypeName = wall.WallType.Name ?? "";
                    }
                }
                catch
                {
                }

                try
                {
                    // Endpoints are read only from a bound location curve; other walls leave
                    // StartPoint and EndPoint unset.
                    if (wall.Location is LocationCurve && ((LocationCurve) wall.Location).Curve != null &&
                        ((LocationCurve) wall.Location).Curve.IsBound)
                    {
                        cand.StartPoint = ((LocationCurve) wall.Location).Curve.GetEndPoint(0);
                        cand.EndPoint = ((LocationCurve) wall.Location).Curve.GetEndPoint(1);
                    }
                }
                catch
                {
                }

                try
                {
                    BoundingBoxXYZ boundingBox = wall.get_BoundingBox(null);
                    if (boundingBox != null)
                    {
                        cand.MinZ = boundingBox.Min.Z;
                        cand.MaxZ = boundingBox.Max.Z;
                    }
                    else
                    {
                        // NaN marks an unknown Z range instead of a misleading zero.
                        cand.MinZ = double.NaN;
                        cand.MaxZ = double.NaN;
                    }
                }
                catch
                {
                    cand.MinZ = double.NaN;
                    cand.MaxZ = double.NaN;
                }

                // This checks the wall's solid against the section plane at the underside
                // elevation, separately from the earlier location-based cut test.
                cand.IsCutBySectionSolid = WallSolidIntersectsSectionPlane(wall, view, axes, undersideZ, planeTol);
                walls.Add(cand);
            }

            // Sorting by centre U, with the id as tie-breaker, gives a stable left-to-right order,
            // so the same model always yields the same stations and bays.
            walls.Sort(delegate(WallCandidate p, WallCandidate q)
            {
                int u = p.CentreU.CompareTo(q.CentreU);
                if (u != 0)
                    return u;
                return p.Id.CompareTo(q.Id);
            });
            // Classification runs after sorting and sets IsGroundFoundation, which the caller
            // counts.
            ClassifyQualifyingCompactionWalls(walls, undersideZ, slab, groundDatumZ, audit);
            AppendWallRejectCounters(audit, scanned, notCut, outsideZone, noThickness, outsideSlab, walls.Count);
            return walls;
        }
    }
}
