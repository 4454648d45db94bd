using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// The ground slab compaction steps PlaceNativeSlabCompaction and its wall filter call: the slab's
    /// physical intervals along the cut, the wall classification and the boundary stations between
    /// which the bays run, and their audit lines.
    /// </summary>
    public partial class SectionEnhancementCommand : IExternalCommand
    {
        private static void AppendSectionFrameDiagnostics(StringBuilder audit, View view, ViewAxes axes)
        {
            if (audit == null || view == null || axes == null)
                return;
            audit.AppendLine("SectionFrameOriginMm=" + FormatXyzMm(axes.Origin));
            audit.AppendLine("SectionFrameRight=" + FormatXyzUnit(axes.Right));
            audit.AppendLine("SectionFrameUp=" + FormatXyzUnit(axes.Up));
            audit.AppendLine("SectionFrameViewDirection=" + FormatXyzUnit(view.ViewDirection));
        }

        /// <summary>
        /// The spans along U where the slab's solids are cut by the section: each solid near the
        /// plane is probed along the cut at the middle of its lowest layer (one layer thickness up
        /// from the underside), and the pieces at least minSeg long are merged.
        /// </summary>
        private bool TryGetFloorPhysicalIntervalsForCompaction(Document doc, View view, ViewAxes axes, Floor floor,
            double undersideZ, double thickness, double minSeg, StringBuilder audit, out List<StationInterval> intervals,
            out int solidCount, out int qualifyingSolidCount, out int rawCount, out string method)
        {
            intervals = new List<StationInterval>();
            solidCount = 0;
            qualifyingSolidCount = 0;
            rawCount = 0;
            method = "BoundedIntersectWithCurve";
            if (doc == null || view == null || axes == null || floor == null)
                return false;

            GeometryElement geom = null;
            try { geom = floor.get_Geometry(new Options { ComputeReferences = false, IncludeNonVisibleObjects = false }); } catch { }
            if (geom == null)
                return false;

            XYZ viewDir = view.ViewDirection.Normalize();
            double planeTol = MmToFeet(SlabCompactionPlaneTolMm);
            List<StationInterval> raw = new List<StationInterval>();
            foreach (GeometryObject go in geom)
            {
                Solid solid = go as Solid;
                if (solid == null || solid.Faces == null || solid.Faces.Size < 1 || solid.Volume <= 1e-9)
                    continue;
                solidCount++;
                double minZ, maxZ;
                if (!SolidCornersNearSection(solid, view.Origin, viewDir, planeTol, out minZ, out maxZ))
                    continue;
                qualifyingSolidCount++;

                double bottom = Math.Max(minZ, undersideZ);
                double probeZ = 0.5 * (bottom + Math.Min(maxZ, bottom + thickness));
                BoundingBoxXYZ bb = solid.GetBoundingBox();
                Transform t = bb.Transform ?? Transform.Identity;
                List<StationInterval> segs;
                int unbound, bounded;
                AppendAndTryFloorProbe(solid, axes.Origin, axes.Right, axes.Up, viewDir, t.OfPoint(bb.Min), t.OfPoint(bb.Max),
                    probeZ, minSeg, qualifyingSolidCount - 1, audit, out segs, out unbound, out bounded);
                raw.AddRange(segs);
            }

            rawCount = raw.Count;
            if (qualifyingSolidCount == 0)
                method = "NoSolidNearSection";
            intervals = MergeSupportIntervals(raw.OrderBy(x => x.Start).ToList(), MmToFeet(SlabCompactionSolidMergeMm));
            return intervals.Count > 0;
        }

        /// <summary>
        /// The stations bays run between: the ground foundation walls in U order, walls whose
        /// extents overlap (or come within the merge tolerance) standing as one station.
        /// </summary>
        private List<FoundationWallStation> BuildProductionBoundaryStations(List<WallCandidate> walls, StringBuilder audit)
        {
            List<FoundationWallStation> stations = new List<FoundationWallStation>();
            List<string> members = new List<string>();
            if (walls == null)
                return stations;
            double mergeTol = MmToFeet(SlabCompactionSolidMergeMm);
            foreach (WallCandidate w in walls.Where(x => x != null && x.IsGroundFoundation).OrderBy(x => x.MinU))
            {
                FoundationWallStation last = stations.Count > 0 ? stations[stations.Count - 1] : null;
                if (last != null && w.MinU <= last.MaxU + mergeTol)
                {
                    last.MaxU = Math.Max(last.MaxU, w.MaxU);
                    members[members.Count - 1] += "," + w.Id;
                }
                else
                {
                    stations.Add(new FoundationWallStation { Id = w.Id, MinU = w.MinU, MaxU = w.MaxU });
                    members.Add(w.Id.ToString());
                }
            }

            for (int i = 0; i < stations.Count; i++)
            {
                FoundationWallStation s = stations[i];
                s.CenterU = 0.5 * (s.MinU + s.MaxU);
                s.Station = s.CenterU;
                s.Width = s.MaxU - s.MinU;
                if (audit != null)
                {
                    audit.AppendLine("BoundaryStation[" + i + "]");
                    audit.AppendLine("  MemberIds=" + members[i]);
                    audit.AppendLine("  MinUMm=" + FeetToMm(s.MinU).ToString("0.###"));
                    audit.AppendLine("  MaxUMm=" + FeetToMm(s.MaxU).ToString("0.###"));
                }
            }

            return stations;
        }

        private static void AppendWallRejectCounters(StringBuilder audit, int scanned, int notCut, int outsideZone,
            int noThickness, int outsideSlab, int accepted)
        {
            if (audit == null)
                return;
            audit.AppendLine("WallsScanned=" + scanned);
            audit.AppendLine("WallsRejectedNotCut=" + notCut);
            audit.AppendLine("WallsRejectedOutsideVerticalZone=" + outsideZone);
            audit.AppendLine("WallsRejectedNoThickness=" + noThickness);
            audit.AppendLine("WallsRejectedOutsideSlab=" + outsideSlab);
            audit.AppendLine("WallsAccepted=" + accepted);
        }

        /// <summary>
        /// True when one of the wall's solids near the plane is crossed by the cut along the
        /// section's right axis, probed at the slab underside or, where the solid does not reach
        /// it, at the solid's nearest height.
        /// </summary>
        private static bool WallSolidIntersectsSectionPlane(Wall wall, View view, ViewAxes axes, double undersideZ, double planeTol)
        {
            if (wall == null || view == null || axes == null)
                return false;
            try
            {
                GeometryElement geom = wall.get_Geometry(new Options { ComputeReferences = false, IncludeNonVisibleObjects = false });
                if (geom == null)
                    return false;
                XYZ viewDir = view.ViewDirection.Normalize();
                double inset = MmToFeetStatic(1.0);
                foreach (GeometryObject go in geom)
                {
                    Solid solid = go as Solid;
                    double minZ, maxZ;
                    if (solid == null || !SolidCornersNearSection(solid, view.Origin, viewDir, planeTol, out minZ, out maxZ))
                        continue;
                    double z = undersideZ;
                    if (maxZ - minZ > 2 * inset)
                        z = Math.Max(minZ + inset, Math.Min(maxZ - inset, z));
                    if (TryIntersectSolidAlongSectionRight(solid, axes.Origin, axes.Right, axes.Up, z))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// A qualifying wall is a ground foundation wall when the cut crosses its solid and its
        /// bottom lies at least the minimum foundation depth below the ground datum; the others
        /// (walls standing on the slab, shallow walls) bound no bay.
        /// </summary>
        private void ClassifyQualifyingCompactionWalls(List<WallCandidate> walls, double undersideZ, Floor slab,
            double groundDatumZ, StringBuilder audit)
        {
            if (walls == null)
                return;
            double minDepth = MmToFeet(SlabCompactionMinFoundationDepthMm);
            for (int i = 0; i < walls.Count; i++)
            {
                WallCandidate w = walls[i];
                if (!w.IsCutBySectionSolid)
                    w.Kind = "NotCutBySectionSolid";
                else if (double.IsNaN(w.MinZ) || w.MinZ > groundDatumZ - minDepth)
                    w.Kind = "AboveFoundationDepth";
                else
                    w.Kind = "GroundFoundation";
                if (audit != null)
                {
                    audit.AppendLine("QualifyingWall[" + i + "] Id=" + w.Id +
                        " Kind=" + w.Kind +
                        " BottomZMm=" + (double.IsNaN(w.MinZ) ? "" : FeetToMm(w.MinZ).ToString("0.###")) +
                        " MinUMm=" + FeetToMm(w.MinU).ToString("0.###") +
                        " MaxUMm=" + FeetToMm(w.MaxU).ToString("0.###"));
                }
            }

            AppendProposedStationDiagnostics(audit, walls);
        }
    }
}
