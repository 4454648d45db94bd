using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RevitAIPlugin.Commands
{
    public partial class SectionEnhancementCommand : IExternalCommand
    {
        /// <summary>
        /// Writes two audit lines to sb: a fixed gray RGB triple and the name of frt's foreground
        /// fill pattern. A null sb writes nothing.
        /// </summary>
        private static void AppendSlabCompactionVisualAudit(
            System.Text.StringBuilder sb,
            Document doc,
            FilledRegionType frt)
        {
            if (sb == null) return;

            const byte HatchGray = 150;
            // The color line always reads "SlabCompactionHatchColorRgb=150,150,150", because the
            // value comes from the local constant and not from frt.
            sb.AppendLine(
                "SlabCompactionHatchColorRgb=" +
                HatchGray.ToString() + "," +
                HatchGray.ToString() + "," +
                HatchGray.ToString());

            // The pattern name stays empty when frt or doc is null, when the foreground pattern id
            // does not resolve to a FillPatternElement, or when the lookup throws. The pattern
            // line is still written in each case, just with an empty value.
            string patName = "";
            try
            {
                if (frt != null && doc != null)
                {
                    ElementId fid = frt.ForegroundPatternId;
                    FillPatternElement pe = doc.GetElement(fid) as FillPatternElement;
                    if (pe != null) patName = pe.Name ?? "";
                }
            }
            catch { }
            sb.AppendLine("SlabCompactionFillPattern=" + patName);
        }
        /// <summary>
        /// Deletes every filled region in the view that carries SlabCompactionCommentMarker and
        /// returns how many deletions succeeded. Document.Delete needs an open transaction on doc,
        /// so this must run inside one.
        /// </summary>
        private int RemoveCurrentViewOwnedSlabCompactionRegions(Document doc, View view)
        {
            int removed = 0;
            if (doc == null || view == null)
                return 0;

            // Ids are gathered first and deleted only after the loop, so the collector is never
            // enumerated while the document is being changed.
            List<ElementId> toDelete = new List<ElementId>();
            try
            {
                var regions = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(FilledRegion))
                    .Cast<FilledRegion>();

                foreach (FilledRegion fr in regions)
                {
                    if (fr == null)
                        continue;

                    // This skips regions owned by a different view. A region whose owner id is
                    // invalid still goes on to the marker test.
                    if (fr.OwnerViewId != null &&
                        fr.OwnerViewId != ElementId.InvalidElementId &&
                        fr.OwnerViewId != view.Id)
                        continue;

                    bool mark = HasComment(fr, SlabCompactionCommentMarker);
                    if (!mark)
                        continue;

                    toDelete.Add(fr.Id);
                }
            }
            catch { }

            // Each delete has its own try, so one failure does not stop the rest. A failed delete
            // is not counted, so removed can be lower than toDelete.Count. If collection threw
            // partway, the ids found before the throw are still deleted here.
            for (int i = 0; i < toDelete.Count; i++)
            {
                try
                {
                    doc.Delete(toDelete[i]);
                    removed++;
                }
                catch { }
            }

            return removed;
        }
        /// <summary>
        /// Deletes family instances in the view that belong to a ground-slab build-up family by
        /// name, or that carry the current ground-slab marker, the legacy ground-slab marker or the
        /// slab-compaction marker. It returns the number of successful deletions and needs an open
        /// transaction.
        /// </summary>
        private int RemoveCurrentViewLegacySlabBuildUpFamilies(Document doc, View view)
        {
            int removed = 0;
            if (doc == null || view == null)
                return 0;

            List<ElementId> toDelete = new List<ElementId>();
            try
            {
                var fams = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(FamilyInstance))
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>();

                foreach (FamilyInstance fi in fams)
                {
                    if (fi == null)
                        continue;

                    // This uses the same ownership rule as the filled-region cleanup: instances
                    // owned by other views are skipped, and instances with an invalid owner id are
                    // kept.
                    if (fi.OwnerViewId != null &&
                        fi.OwnerViewId != ElementId.InvalidElementId &&
                        fi.OwnerViewId != view.Id)
                        continue;

                    bool isSlabBuildUpFamily = false;
                    // If reading Symbol or Family throws, the name test counts as false, and the
                    // instance can still qualify through its comment markers.
                    try
                    {
                        if (fi.Symbol != null && fi.Symbol.Family != null)
                            isSlabBuildUpFamily = PluginLibraryManager.IsGroundSlabBuildUpFamily(fi.Symbol.Family.Name);
                    }
                    catch { }

                    bool hasCurrentOrLegacyMarker =
                        HasComment(fi, GroundSlabCommentMarker) ||
                        HasComment(fi, GroundSlabCommentMarkerLegacy) ||
                        HasComment(fi, SlabCompactionCommentMarker);

                    // Either test is enough on its own. An unmarked instance of a build-up family
                    // is deleted, and so is an instance of any family whose comment holds
                    // GroundSlabCommentMarkerLegacy.
                    if (!isSlabBuildUpFamily && !hasCurrentOrLegacyMarker)
                        continue;

                    toDelete.Add(fi.Id);
                }
            }
            catch { }

            for (int i = 0; i < toDelete.Count; i++)
            {
                try
                {
                    doc.Delete(toDelete[i]);
                    removed++;
                }
                catch { }
            }

            return removed;
        }

        /// <summary>
        /// A wall counts as a foundation wall only through its comment markers, checked by
        /// HasComment. No geometry, type or level is examined.
        /// </summary>
        private bool IsFoundationWall(Wall w)
        {
            if (HasComment(w, "GALROLIA_FOUNDATION_WALL")) return true;
            if (HasComment(w, "AI_FOUNDATION_WALL")) return true;
            return false;
        }

        /// <summary>
        /// This checks the same two markers as IsFoundationWall, so both methods give the same
        /// answer for any wall.
        /// </summary>
        private bool IsManagedFoundationWall(Wall w)
        {
            return HasComment(w, "GALROLIA_FOUNDATION_WALL") ||
                   HasComment(w, "AI_FOUNDATION_WALL");
        }

        private class WallInfo
        {
            public long Id;
            public string Name;
            public double CenterX;
            public double CenterY;
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
            public bool IsRect;
            public string Comment;
            public string SectionLine;
        }

        private class PositionSpan
        {
            public double Position;
            public double Width;
        }

        private class LineDistance
        {
            public double MinDist;
            public double MaxDist;
            public string Desc;
        }

        /// <summary>
        /// Limits interactive picking to Floor elements. AllowReference accepts every reference, so
        /// the element test is the only restriction.
        /// </summary>
        internal class FloorSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Floor;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return true;
            }
        }

        private class FloorEdgeBox
        {
            public XYZ P0;
            public XYZ P1;
            public XYZ Normal;
        }

        private class RectElementInfo
        {
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
        }

        /// <summary>
        /// Holds one record per curve for external-wall arc regeneration. Radii, thickness, offset
        /// and length are stored in centimetres, as their names state.
        /// </summary>
        private sealed class ExternalWallArcRegenerationInfo
        {
            public long CurveId;
            public string HostWallName;
            public double OldRadiusCm;
            public double NewRadiusCm;
            public string CurveType;
            public bool IsArc;
            public bool IsExterior;
            public bool Regenerated;
            public double DesiredThicknessCm;
            public double OffsetCm;
            public double LengthCm;
            public string Result;
            public string Reason;
            public bool Success;
        }

        private sealed class FloorEdgeHit
        {
            public long Id;
            public double LengthAlongEdge;
            public double EdgeStart;
            public double EdgeDepthFromReferenceBoard;
            public double EdgeEnd;
            public double DistanceToCutZoneCenter;
        }

        /// <summary>
        /// TypeName starts as an empty string, so code reading it never meets null.
        /// </summary>
        internal sealed class FloorCandidate
        {
            public Floor Floor;
            public long FloorId;
            public string TypeName = "";
            public double MinU;
            public double MaxU;
            public bool IsPhysicalCut;
            public double TopZ;
            public double BottomZ;
            /// <summary>
            /// Distance and mismatch fields are in millimetres, while MinU, MaxU, TopZ and BottomZ
            /// carry no unit suffix.
            /// </summary>
            public double VerticalDistanceMm;
            public double LeftMismatchMm;
            public double RightMismatchMm;
            public double TotalMismatchMm;

        }

        private class WallSegment
        {
            public Wall Wall;
            public long Id;
            public double Start;
            public double End;
            public double Offset;
            public string Name;
            /// <summary>
            /// Comment, Side and Note start empty rather than null, so string operations on them
            /// need no null check.
            /// </summary>
            public string Comment = "";
            public XYZ P0;
            public XYZ P1;
            public double Thickness;
            /// <summary>
            /// NaN marks a join position that has not been set. It differs from every real
            /// coordinate, including 0, so test it with double.IsNaN and not with ==.
            /// </summary>
            public double JoinStart = double.NaN;
            public double JoinEnd = double.NaN;
            public double MinZ;
            public double MaxZ;
            public bool IsExterior;
            public bool IsManaged;
            public string Side = "";
            public string Note = "";
            public bool Processed;
            public long JoinedWallId;
        }

        private class WallGroup
        {
            /// <summary>
            /// Segments has no initializer and stays null until assigned, so callers must create
            /// the list before adding to it.
            /// </summary>
            public List<WallSegment> Segments;
            public WallSegment Primary;
            public double Start;
            public double End;
            public double Offset;
            public string Key = "";
            public string Side = "";
            public string Note = "";
        }
    }
}
