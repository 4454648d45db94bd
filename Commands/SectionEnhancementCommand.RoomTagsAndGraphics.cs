/*
 * Places or reuses room tags in a section view and writes a plain-text key=value report for each
 * room. It also provides helpers for section graphics, for finding detail components and for
 * view-plane geometry. PlaceSectionRoomTags collects every room and keeps those that
 * RoomIntersectsSectionCut accepts. For each kept room it gets a point from
 * DeriveRoomTagPlacement, then either moves a tag found by FindExistingRoomTag or creates a new
 * one using the type chosen by ResolvePreferredRoomTagTypeId. The other methods set view-wide
 * category overrides, delete lintel detail instances marked by comment, detect slab build-ups near
 * a point and gather foundation walls by comment marker. Geometry is expressed as (u, v)
 * coordinates along the view's right and up directions, measured from the view origin, in feet
 * (304.8 mm per foot). Creating tags, setting overrides and deleting elements change the document,
 * so callers must already have a transaction open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using RevitAIPlugin.Shared;
using Autodesk.Revit.DB.Architecture;

using Autodesk.Revit.UI;
using Box2 = RevitAIPlugin.Commands.SectionEnhancementCommand.ProjectedBox;

namespace RevitAIPlugin.Commands
{
    public partial class SectionEnhancementCommand : IExternalCommand
    {
        /// <summary>
        /// Writes one block of lines per room, always in the same key order, followed by a summary
        /// line, and assigns report on every path. If the room collector throws, the report ends
        /// early with failed=yes and the exception message, and no rooms are processed.
        /// </summary>
        private void PlaceSectionRoomTags(
            Document doc,
            View view,
            ViewAxes axes,
            out string report)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SECTION ROOM TAGGING");
            sb.AppendLine("--------------------");
            sb.AppendLine("view=" + (view == null ? "" : view.Name ?? ""));

            int candidateRooms = 0;
            int tagsIntersectingCut = 0;
            // 50 mm is about 0.164 ft. It lets a room whose box stops just short of the cut plane
            // still count as cut.
            double tolTouch = MmToFeet(50.0);
            List<Room> rooms = new List<Room>();
            try
            {
                rooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .OfType<Room>()
                    .Where(r => r != null)
                    .ToList();
            }
            catch (Exception ex)
            {
                sb.AppendLine("failed=yes");
                sb.AppendLine("failureReason=roomCollect:" + ex.Message);
                report = sb.ToString().TrimEnd();
                return;
            }

            // Counts every room in the document, not only the rooms that reach the section.
            candidateRooms = rooms.Count;
            sb.AppendLine("candidateRooms=" + candidateRooms);

            // Resolved once before the loop, so every tag created in this run gets the same
            // preferred type.
            ElementId preferredTypeId = ResolvePreferredRoomTagTypeId(doc);
            foreach (Room room in rooms)
            {
                string roomName = "";
                string roomNumber = "";
                // The name and number reads are guarded separately, so a failure on one leaves
                // that field empty and the room is still reported.
                try
                {
                    Parameter p = room.get_Parameter(BuiltInParameter.ROOM_NAME);
                    roomName = p == null ? "" : (p.AsString() ?? "");
                }
                catch
                {
                }
                try
                {
                    roomNumber = room.Number ?? "";
                }
                catch
                {
                }

                bool intersects = RoomIntersectsSectionCut(room, view, tolTouch);
                sb.AppendLine("roomId=" + RevitAIPlugin.Shared.GalroLiaElementIdCompat.GetValue(room.Id));
                sb.AppendLine("roomName=" + roomName);
                sb.AppendLine("roomNumber=" + roomNumber);
                sb.AppendLine("intersectionPassed=" + (intersects ? "yes" : "no"));

                // Rooms that miss the cut still emit the full key set with blank values, so every
                // room block has the same shape for whatever parses the report.
                if (!intersects)
                {
                    sb.AppendLine("existingTagFound=no");
                    sb.AppendLine("tagCreated=no");
                    sb.AppendLine("tagReused=no");
                    sb.AppendLine("tagType=");
                    sb.AppendLine("tagPointU=");
                    sb.AppendLine("tagPointV=");
                    sb.AppendLine("failed=no");
                    continue;
                }

                // Counts rooms that pass the cut test, whether their tag is then reused, created
                // or fails to be created.
                tagsIntersectingCut++;
                XYZ point;
                double u;
                double v;
                // If axes is null, point comes back null and u, v stay 0. The head-position
                // updates below are then skipped.
                DeriveRoomTagPlacement(room, view, axes, out point, out u, out v);
                // Reusing a tag already in this view avoids stacking duplicate tags when the
                // command runs again on the same section.
                RoomTag existing = FindExistingRoomTag(doc, view, room.Id);
                if (existing != null)
                {
                    try
                    {
                        if (point != null)
                        {
                            // Only the head position of the existing tag is changed. Its type and
                            // leader setting are left as they were.
                            existing.TagHeadPosition = point;
                        }
                    }
                    catch
                    {
                    }
                    sb.AppendLine("existingTagFound=yes");
                    sb.AppendLine("tagCreated=no");
                    sb.AppendLine("tagReused=yes");
                    sb.AppendLine("tagType=" + (existing.RoomTagType != null ? existing.RoomTagType.Name : ""));
                    // Coordinates are reported in millimetres with up to three decimals. For
                    // example, u = 3.28084 ft is reported as 1000.
                    sb.AppendLine("tagPointU=" + FeetToMm(u).ToString("0.###"));
                    sb.AppendLine("tagPointV=" + FeetToMm(v).ToString("0.###"));
                    sb.AppendLine("failed=no");
                    continue;
                }

                bool created = false;
                string createdTypeName = string.Empty;
                string createFailure = "";
                try
                {
                    // A LinkElementId built from the room's own id refers to a room in this
                    // document rather than in a linked model.
                    LinkElementId link = new LinkElementId(room.Id);
                    UV tagUv = new UV(u, v);
                    RoomTag tag = doc.Create.NewRoomTag(link, tagUv, view.Id);
                    if (tag != null)
                    {
                        created = true;
                        try
                        {
                            if (point != null)
                            {
                                // The tag is first placed at UV(u, v) in the view, then its head
                                // is set to the 3D point on the view plane derived from the same u
                                // and v.
                                tag.TagHeadPosition = point;
                            }
                        }
                        catch
                        {
                        }
                        // The preferred type is applied after creation. If it cannot be found or
                        // assigned, the type the tag was created with stays, and the next check
                        // reports that type's name.
                        if (preferredTypeId != null && preferredTypeId != ElementId.InvalidElementId)
                        {
                            try
                            {
                                RoomTagType rtType = doc.GetElement(preferredTypeId) as RoomTagType;
                                if (rtType != null)
                                {
                                    tag.RoomTagType = rtType;
                                    createdTypeName = rtType.Name ?? "";
                                }
                            }
                            catch
                            {
                            }
                        }
                        if (string.IsNullOrEmpty(createdTypeName) && tag.RoomTagType != null)
                        {
                            createdTypeName = tag.RoomTagType.Name ?? "";
                        }

                        // Name-only room tag: no leader.
                        try
                        {
                            tag.HasLeader = false;
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        createFailure = "NewRoomTag returned null";
                    }
                }
                catch (Exception ex2)
                {
                    // The failure reason records the exception type name and message, separated by
                    // a colon.
                    createFailure = ex2.GetType().Name + ":" + ex2.Message;
                }
                sb.AppendLine("existingTagFound=no");
                sb.AppendLine("tagCreated=" + (created ? "yes" : "no"));
                sb.AppendLine("tagReused=no");
                sb.AppendLine("tagType=" + createdTypeName);
                sb.AppendLine("tagPointU=" + FeetToMm(u).ToString("0.###"));
                sb.AppendLine("tagPointV=" + FeetToMm(v).ToString("0.###"));
                // A tag counts as created even if setting its head position, type or leader failed
                // silently inside the inner try blocks.
                sb.AppendLine("failed=" + (created ? "no" : "yes"));
                if (!created)
                {
                    sb.AppendLine("failureReason=" + createFailure);
                }
            }

            // Summary count of rooms that passed the cut test. TrimEnd removes the final newline
            // from the report.
            sb.AppendLine("roomsIntersectingSectionCut=" + tagsIntersectingCut);
            report = sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Projects the eight corners of the room's model bounding box onto the view direction,
        /// right and up axes, all measured from the view origin. The room passes when its range
        /// along the view direction reaches the plane through the origin within tol. When the crop
        /// box is active, its right and up ranges must also overlap the crop extents widened by
        /// tol. Example with tol 0.164 ft: a depth range of -2..3 straddles the plane and passes,
        /// bmin = 0.1 passes, and bmin = 0.5 fails.
        /// </summary>
        private static bool RoomIntersectsSectionCut(Room room, View view, double tol)
        {
            if (room == null || view == null)
            {
                return false;
            }
            BoundingBoxXYZ bb = null;
            try
            {
                bb = room.get_BoundingBox(null);
            }
            catch
            {
            }
            // A room whose bounding box cannot be read is treated as not cut.
            if (bb == null)
            {
                return false;
            }

            XYZ origin = view.Origin;
            XYZ r = view.ViewDirection.Normalize();
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();

            // Seeding minima with MaxValue and maxima with MinValue makes the first corner set
            // both ends of each range.
            double bmin = double.MaxValue;
            double bmax = double.MinValue;
            double rmin = double.MaxValue;
            double rmax = double.MinValue;
            double vmin = double.MaxValue;
            double vmax = double.MinValue;

            // All eight corners are needed because the view axes need not line up with the model
            // axes. Projecting only Min and Max would under-report the extents of a box seen at an
            // angle.
            XYZ[] corners = new XYZ[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
            };
            foreach (XYZ c in corners)
            {
                XYZ d = c - origin;
                double dr = d.DotProduct(r);
                double ur = d.DotProduct(right);
                double vu = d.DotProduct(up);
                if (dr < bmin) bmin = dr;
                if (dr > bmax) bmax = dr;
                if (ur < rmin) rmin = ur;
                if (ur > rmax) rmax = ur;
                if (vu < vmin) vmin = vu;
                if (vu > vmax) vmax = vu;
            }

            // The room's depth range must include zero within tol. Ranges lying wholly in front of
            // or wholly behind the cut plane are rejected.
            if (bmin > tol || bmax < -tol)
            {
                return false;
            }

            // An exception in the crop check leaves the room passing. The crop test can only
            // reject a room, never accept one.
            try
            {
                if (view.CropBoxActive && view.CropBox != null)
                {
                    BoundingBoxXYZ cb = view.CropBox;
                    Transform ct = cb.Transform ?? Transform.Identity;
                    // The Min and Max values are ordered here so reversed crop corners still give
                    // a valid range. The crop box X and Y bounds are compared directly with the
                    // projected right and up ranges.
                    double cMinX = Math.Min(cb.Min.X, cb.Max.X);
                    double cMaxX = Math.Max(cb.Min.X, cb.Max.X);
                    double cMinY = Math.Min(cb.Min.Y, cb.Max.Y);
                    double cMaxY = Math.Max(cb.Min.Y, cb.Max.Y);
                    if (rmax < cMinX - tol || rmin > cMaxX + tol)
                    {
                        return false;
                    }
                    if (vmin > cMaxY + tol || vmax < cMinY - tol)
                    {
                        return false;
                    }
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Picks a model point inside the room at 45% of its height above its base, horizontally at
        /// the room's location. It then projects that point onto the view's right and up axes and
        /// rebuilds it on the plane through the view origin. Example: base z0 = 10 ft and height 8
        /// ft give elevZ = 10 + 3.6 = 13.6 ft.
        /// </summary>
        private static void DeriveRoomTagPlacement(
            Room room,
            View view,
            ViewAxes axes,
            out XYZ placementPoint,
            out double tagU,
            out double tagV)
        {
            // Default outputs, kept when any input is null: no point, and u = v = 0.
            placementPoint = null;
            tagU = 0.0;
            tagV = 0.0;
            if (room == null || view == null || axes == null)
            {
                return;
            }

            double z0 = 0.0;
            // 2400 mm is about 7.874 ft. It is the fallback height when nothing better is found.
            double height = MmToFeetStatic(2400.0);

            try
            {
                Level level = null;
                Document docLocal = room.Document;
                if (docLocal != null)
                {
                    // The base height starts at the level elevation, then the base offset is
                    // added.
                    level = docLocal.GetElement(room.LevelId) as Level;
                }
                if (level != null)
                {
                    z0 = level.Elevation;
                }
                Parameter baseOffset = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET);
                if (baseOffset != null && baseOffset.StorageType == StorageType.Double)
                {
                    z0 = z0 + baseOffset.AsDouble();
                }
                Parameter limitOffset = room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET);
                Parameter limitLevel = room.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL);

                // A positive upper offset is taken as the height. Zero or near-zero values keep
                // the 2400 mm default.
                if (limitOffset != null && limitOffset.StorageType == StorageType.Double)
                {
                    double h = limitOffset.AsDouble();
                    if (h > 1e-6)
                    {
                        height = h;
                    }
                }
                BoundingBoxXYZ bb = null;
                try
                {
                    bb = room.get_BoundingBox(null);
                }
                catch
                {
                }
                // When the bounding box is taller than 600 mm (about 1.969 ft), its bottom and
                // height replace the values taken from the parameters.
                if (bb != null)
                {
                    double dz = bb.Max.Z - bb.Min.Z;
                    if (dz > MmToFeetStatic(600.0))
                    {
                        z0 = bb.Min.Z;
                        height = dz;
                    }
                }
            }
            catch
            {
            }
            // Any height under 600 mm resets to 2400 mm. For example, an upper offset of 0.5 ft
            // (152 mm) becomes 7.874 ft.
            if (height < MmToFeetStatic(600.0))
            {
                height = MmToFeetStatic(2400.0);
            }

            double elevZ = z0 + (0.45 * height);

            double x = 0.0;
            double y = 0.0;
            try
            {
                // X and Y come from the room's location point, falling back to the centre of its
                // bounding box. If both are unavailable they stay at 0, 0.
                LocationPoint lp = room.Location as LocationPoint;
                if (lp != null && lp.Point != null)
                {
                    x = lp.Point.X;
                    y = lp.Point.Y;
                }
                else
                {
                    BoundingBoxXYZ bb2 = room.get_BoundingBox(null);
                    if (bb2 != null)
                    {
                        x = 0.5 * (bb2.Min.X + bb2.Max.X);
                        y = 0.5 * (bb2.Min.Y + bb2.Max.Y);
                    }
                }
            }
            catch
            {
            }

            XYZ tagModel = new XYZ(x, y, elevZ);
            XYZ origin = view.Origin;
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            // The component along the view direction is dropped. Example: origin (0,0,0), right
            // (1,0,0), up (0,0,1) and tagModel (5,7,3.6) give u = 5, v = 3.6 and placementPoint
            // (5,0,3.6).
            XYZ d = tagModel - origin;
            tagU = d.DotProduct(right);
            tagV = d.DotProduct(up);
            placementPoint = origin + (right * tagU) + (up * tagV);
        }

        /// <summary>
        /// The same conversion as MmToFeet, usable from the static methods in this file.
        /// </summary>
        private static double MmToFeetStatic(double mm)
        {
            return mm / 304.8;
        }

        /// <summary>
        /// Returns the first room tag in the view's collector whose room has the given id. Returns
        /// null when none matches or the collector throws. A tag whose room cannot be read is
        /// skipped.
        /// </summary>
        private static RoomTag FindExistingRoomTag(Document doc, View view, ElementId roomId)
        {
            try
            {
                IList<Element> tags = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_RoomTags)
                    .WhereElementIsNotElementType()
                    .ToElements();
                for (int i = 0; i < tags.Count; i++)
                {
                    RoomTag rt = tags[i] as RoomTag;
                    if (rt == null)
                    {
                        continue;
                    }
                    try
                    {
                        if (rt.Room != null && rt.Room.Id == roomId)
                        {
                            return rt;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Chooses the first room tag type whose name contains "Name", ignoring case. Failing that,
        /// it takes the first type in collector order. It returns InvalidElementId when there are
        /// no types or the lookup throws.
        /// </summary>
        private static ElementId ResolvePreferredRoomTagTypeId(Document doc)
        {
            try
            {
                List<RoomTagType> rts = new FilteredElementCollector(doc)
                    .OfClass(typeof(RoomTagType))
                    .Cast<RoomTagType>()
                    .ToList();
                for (int i = 0; i < rts.Count; i++)
                {
                    string nm = rts[i].Name ?? "";
                    if (nm.IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return rts[i].Id;
                    }
                }
                if (rts.Count > 0)
                {
                    return rts[0].Id;
                }
            }
            catch
            {
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Ids are gathered first and deleted afterwards, so nothing is deleted while the instance
        /// list is being walked. Each delete is guarded on its own, and the return value counts
        /// only the deletes that succeeded.
        /// </summary>
        private int RemoveLegacyAiLintelDetails(Document doc, View view)
        {
            int removed = 0;
            List<FamilyInstance> list = CollectDetailInstancesInView(doc, view);
            List<ElementId> toDelete = new List<ElementId>();

            for (int i = 0; i < list.Count; i++)
            {
                FamilyInstance fi = list[i];
                if (fi == null)
                    continue;

                if (!IsMatchingDetailFamily(fi, LintelBeamFamilyName))
                    continue;

                // Instances carrying either the current or the legacy marker in their comments are
                // removed.
                if (HasComment(fi, LintelCommentMarker) || HasComment(fi, LintelCommentMarkerLegacy))
                {
                    toDelete.Add(fi.Id);
                }
            }

            for (int i = 0; i < toDelete.Count; i++)
            {
                try
                {
                    doc.Delete(toDelete[i]);
                    removed++;
                }
                catch
                {
                }
            }
            return removed;
        }

        /// <summary>
        /// Walls are collected from the whole document by comment marker. Each one is then measured
        /// by its bounding box in this view, and walls without such a box are skipped.
        /// </summary>
        private List<Box2> GetFoundationWallBoxes(Document doc, View view, ViewAxes axes, Box2 slabUv)
        {
            List<Box2> result = new List<Box2>();
            List<Wall> walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(w => 
                HasComment(w, "GALROLIA_FOUNDATION_WALL") || 
                HasComment(w, "AI_FOUNDATION_WALL")
            ).ToList();
            
            foreach (Wall wall in walls)
            {
                BoundingBoxXYZ bb = wall.get_BoundingBox(view);
                if (bb == null)
                    continue;
                    
                Box2 wb = GetProjectedBox(bb, axes);
                // Check if intersects slab horizontal bounds and bottom is at or below slab bottom (within 300 mm)
                bool intersectsHorz = (wb.U1 > slabUv.U0) && (wb.U0 < slabUv.U1);
                // 300 mm is about 0.984 ft. Example: slab V0 = -1.0 and wall V0 = -0.2 gives -0.2
                // <= -0.016, so the wall is kept.
                bool bottomNearOrBelowSlab = wb.V0 <= slabUv.V0 + MmToFeet(300);
                
                if (intersectsHorz && bottomNearOrBelowSlab)
                {
                    result.Add(wb);
                }
            }

            return result;
        }

        /// <summary>
        /// Each setting is guarded on its own so that one failure does not stop the rest. The crop
        /// box is turned on but its outline is hidden.
        /// </summary>
        private void ApplySafeGraphics(Document doc, View view)
        {
            try
            {
                view.DetailLevel = ViewDetailLevel.Fine;
            }
            catch
            {
            }

            try
            {
                view.DisplayStyle = DisplayStyle.HLR;
            }
            catch
            {
            }

            try
            {
                view.CropBoxActive = true;
                view.CropBoxVisible = false;
            }
            catch
            {
            }

            // Grids are set to halftone and levels to non-halftone, both with projection weight 1.
            // Furniture and windows are set to halftone and keep their existing line weight. The
            // categories given as raw numbers go through the same helper, which does nothing if
            // the lookup yields null or throws.
            ApplyCategoryGraphics(doc, view, BuiltInCategory.OST_Grids, true, 1);
            ApplyCategoryGraphics(doc, view, (BuiltInCategory)(-2006040), false, 1);
            ApplyCategoryGraphics(doc, view, BuiltInCategory.OST_Levels, false, 1);
            ApplyCategoryGraphics(doc, view, (BuiltInCategory)(-2006020), false, 1);
            ApplyCategoryGraphics(doc, view, BuiltInCategory.OST_Furniture, true, null);
            ApplyCategoryGraphics(doc, view, BuiltInCategory.OST_Windows, true, null);

            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_Cameras);
            HideCategoryIfPossible(doc, view, BuiltInCategory.OST_VolumeOfInterest);

            try
            {
                HideCategoryIfPossible(doc, view, (BuiltInCategory)(-2000066));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts from the view's current overrides for the category, so settings not touched here
        /// are kept. The weight is clamped to 1..16, so 0 becomes 1 and 20 becomes 16. A null
        /// weight leaves the projection weight unchanged.
        /// </summary>
        private void ApplyCategoryGraphics(Document doc, View view, BuiltInCategory category, bool halftone, int? projectionLineWeight)
        {
            try
            {
                Category cat = Category.GetCategory(doc, category);
                if (cat == null)
                    return;

                OverrideGraphicSettings og = view.GetCategoryOverrides(cat.Id);
                if (og == null)
                    og = new OverrideGraphicSettings();

                og.SetHalftone(halftone);
                if (projectionLineWeight.HasValue)
                {
                    int w = projectionLineWeight.Value;
                    if (w < 1) w = 1;
                    if (w > 16) w = 16;
                    og.SetProjectionLineWeight(w);
                }

                view.SetCategoryOverrides(cat.Id, og);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks CanCategoryBeHidden first, and any exception is swallowed, so categories that
        /// cannot be hidden are left as they are.
        /// </summary>
        private void HideCategoryIfPossible(Document doc, View view, BuiltInCategory bic)
        {
            try
            {
                Category cat = Category.GetCategory(doc, bic);
                if (cat != null && view.CanCategoryBeHidden(cat.Id))
                {
                    view.SetCategoryHidden(cat.Id, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true as soon as any ground-slab build-up detail instance in the view lies within
        /// DuplicateToleranceMm of the intended point. The distance is measured from the instance's
        /// location point or its bounding-box centre.
        /// </summary>
        private bool HasExistingSlabBuildUp(Document doc, View view, FamilySymbol symbol, XYZ intendedPoint, double intendedWidthFeet)
        {
            double tol = MmToFeet(DuplicateToleranceMm);
            List<FamilyInstance> list = CollectDetailInstancesInView(doc, view);

            for (int i = 0; i < list.Count; i++)
            {
                FamilyInstance fi = list[i];
                if (!IsMatchingDetailFamily(fi, GroundSlabFamilyName))
                    continue;

                XYZ p = GetFamilyInstanceLocationPoint(fi);
                bool nearPoint = (p != null) && ArePointsWithinTolerance(p, intendedPoint, tol);
                if (!nearPoint)
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps view-level family instances whose symbol has a family and whose category is Detail
        /// Components or missing. An instance that throws during this test is left out.
        /// </summary>
        private List<FamilyInstance> CollectDetailInstancesInView(Document doc, View view)
        {
            return new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Where(fi =>
                {
                    try
                    {
                        return fi.Symbol != null
                            && fi.Symbol.Family != null
                            && (fi.Symbol.Category == null || fi.Symbol.Category.BuiltInCategory == BuiltInCategory.OST_DetailComponents);
                    }
                    catch
                    {
                        return false;
                    }
                })
                .ToList();
        }

        /// <summary>
        /// If the library manager recognises the requested name as a ground-slab build-up family,
        /// any family it recognises matches, so the names need not be equal. Otherwise family names
        /// must match exactly, ignoring case.
        /// </summary>
        private bool IsMatchingDetailFamily(FamilyInstance fi, string familyName)
        {
            if (fi == null || fi.Symbol == null || fi.Symbol.Family == null)
                return false;

            string fname = fi.Symbol.Family.Name;
            if (string.IsNullOrEmpty(fname))
                return false;

            if (RevitAIPlugin.Shared.PluginLibraryManager.IsGroundSlabBuildUpFamily(familyName))
                return RevitAIPlugin.Shared.PluginLibraryManager.IsGroundSlabBuildUpFamily(fname);

            return fname.Equals(familyName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces the whole Comments value. Returns false for a null or empty comment, and for a
        /// missing, read-only or non-string parameter, or an exception.
        /// </summary>
        private bool TrySetInstanceComment(FamilyInstance fi, string comment)
        {
            if (fi == null || string.IsNullOrEmpty(comment))
                return false;

            try
            {
                Parameter p = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                    return false;

                p.Set(comment);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Instances without a location point, such as those placed by a curve, fall back to the
        /// centre of their bounding box. Returns null when neither is available.
        /// </summary>
        private XYZ GetFamilyInstanceLocationPoint(FamilyInstance fi)
        {
            if (fi == null)
                return null;

            LocationPoint lp = fi.Location as LocationPoint;
            if (lp != null)
                return lp.Point;

            try
            {
                BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                if (bb != null)
                    return (bb.Min + bb.Max) * 0.5;
            }
            catch
            {
            }

            return null;
        }

        private bool ArePointsWithinTolerance(XYZ a, XYZ b, double tolFeet)
        {
            if (a == null || b == null)
                return false;

            // The distance is in feet and the boundary is inclusive. A null point never matches.
            return a.DistanceTo(b) <= tolFeet;
        }

        /// <summary>
        /// Looks up the parameter by the name "Width". Returns false when it is missing, not a
        /// length-like double, has no value, or throws.
        /// </summary>
        private bool AreWidthsWithinTolerance(FamilyInstance fi, double intendedWidthFeet, double tolFeet)
        {
            try
            {
                Parameter p = fi.LookupParameter("Width");
                if (p == null || p.StorageType != StorageType.Double || !p.HasValue)
                    return false;

                double val = p.AsDouble();
                return Math.Abs(val - intendedWidthFeet) <= tolFeet;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same name lookup. The width is in feet, and the method returns false when the
        /// parameter is absent, read-only, non-double, or Set throws.
        /// </summary>
        private bool SetWidthParameter(FamilyInstance fi, double widthFeet)
        {
            Parameter p = fi.LookupParameter("Width");
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
            {
                try
                {
                    p.Set(widthFeet);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// The match is case-insensitive containment, so extra text around the marker still
        /// matches. An empty Comments value, a missing parameter or an exception gives false.
        /// </summary>
        private bool HasComment(Element e, string expected)
        {
            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p != null && p.StorageType == StorageType.String)
                {
                    string val = p.AsString();
                    return !string.IsNullOrEmpty(val) && val.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
            }
            return false;
        }

        #region Geometry Helpers

        /// <summary>
        /// The axes are normalized so the dot products in the projections give distances in feet.
        /// </summary>
        private ViewAxes GetViewAxes(View view)
        {
            ViewAxes axes = new ViewAxes();
            axes.Origin = view.Origin;
            axes.Right = view.RightDirection.Normalize();
            axes.Up = view.UpDirection.Normalize();
            return axes;
        }

        /// <summary>
        /// A null box returns an inverted range (U0 = MaxValue, U1 = MinValue), which fails the
        /// strict overlap comparisons used by callers.
        /// </summary>
        private Box2 GetProjectedBox(BoundingBoxXYZ bb, ViewAxes axes)
        {
            Box2 box = new Box2();
            box.U0 = double.MaxValue;
            box.U1 = double.MinValue;
            box.V0 = double.MaxValue;
            box.V1 = double.MinValue;

            if (bb == null)
                return box;

            List<XYZ> corners = new List<XYZ>();
            corners.Add(new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z));
            corners.Add(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z));
            corners.Add(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z));
            corners.Add(new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z));
            corners.Add(new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z));
            corners.Add(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z));
            corners.Add(new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z));
            corners.Add(new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z));

            foreach (XYZ p in corners)
            {
                // Only the right and up components are kept, so the result is the element's extent
                // as seen in the view plane, with depth ignored.
                double u = (p - axes.Origin).DotProduct(axes.Right);
                double v = (p - axes.Origin).DotProduct(axes.Up);

                if (u < box.U0) box.U0 = u;
                if (u > box.U1) box.U1 = u;
                if (v < box.V0) box.V0 = v;
                if (v > box.V1) box.V1 = v;
            }

            return box;
        }

        /// <summary>
        /// Rebuilds a model point on the view plane from (u, v). This reverses the projection only
        /// for points lying in that plane.
        /// </summary>
        private XYZ ToModelPoint(ViewAxes axes, double u, double v)
        {
            return axes.Origin + (axes.Right * u) + (axes.Up * v);
        }

        /// <summary>
        /// There are 304.8 mm in a foot, so 300 mm is about 0.984 ft.
        /// </summary>
        private double MmToFeet(double mm)
        {
            return mm / 304.8;
        }

        #endregion
    }
}
