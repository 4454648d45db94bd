/*
 * Places plan-view annotations (tags and text notes) so they avoid overlapping other drawn
 * content. Everything is measured in a 2D frame on the view plane, with U along the view's right
 * direction and V along its up direction. CollectObstacles turns tags, notes, dimensions, grids,
 * levels, walls and columns into padded rectangles in that frame. Candidate points are generated
 * per host kind: doors, windows and curtain walls. Each placement method then moves the annotation
 * to every candidate in turn, regenerates the document, projects its box and scores the overlap,
 * keeping the lowest-scoring spot. Door tags are also confined to a local region around the
 * opening, and the placement methods edit the document, so they need an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    public static class AnnotationPlacementUtils
    {
        #region Clearance constants (paper mm)

        /// <summary>
        /// Clearances are in millimetres on the printed sheet. PaperMmToModelFeet converts them to
        /// model feet at the view's scale before they pad obstacle boxes, so the same clearance is
        /// larger in model units at coarser scales.
        /// </summary>
        public const double TagToTagClearanceMm          = 1.5;
        public const double TagToDimensionClearanceMm    = 2.0;
        public const double TagToWallClearanceMm         = 1.0;
        public const double CropEdgeClearanceMm          = 3.0;

        #endregion

        #region View-plane helpers

        /// <summary>
        /// CollectObstacles returns an empty list for any view rejected here, so callers working in
        /// sections, elevations or 3D views get no obstacles at all.
        /// </summary>
        public static bool IsSupportedPlanView(View view)
        {
            if (view == null) return false;
            if (!(view is ViewPlan)) return false;
            var vt = view.ViewType;
            return vt == ViewType.FloorPlan ||
                   vt == ViewType.CeilingPlan ||
                   vt == ViewType.EngineeringPlan;
        }

        /// <summary>
        /// The point is first flattened onto the view plane, then its offset from the view origin
        /// is dotted with the unit right direction. Null inputs return 0, which cannot be told
        /// apart from a point on the origin's U line.
        /// </summary>
        public static double GetViewU(View view, XYZ point)
        {
            if (view == null || point == null) return 0.0;
            XYZ rel = ProjectPointToViewPlane(view, point) - view.Origin;
            // Normalising keeps the dot product a true distance in feet even if the stored
            // direction is not unit length.
            XYZ right = view.RightDirection.Normalize();
            return rel.DotProduct(right);
        }

        /// <summary>
        /// Counterpart of GetViewU along the up direction; together they give the 2D frame used by
        /// every box, region and score in this class.
        /// </summary>
        public static double GetViewV(View view, XYZ point)
        {
            if (view == null || point == null) return 0.0;
            XYZ rel = ProjectPointToViewPlane(view, point) - view.Origin;
            XYZ up = view.UpDirection.Normalize();
            return rel.DotProduct(up);
        }

        /// <summary>
        /// Inverse of GetViewU/GetViewV: origin + u·right + v·up. Because right and up are
        /// perpendicular unit vectors, projecting the result gives back the same u and v. Depth
        /// along the view direction is lost, so the result always lies in the plane through the
        /// view origin.
        /// </summary>
        public static XYZ PointFromViewUv(View view, double u, double v)
        {
            if (view == null) return XYZ.Zero;
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();
            return view.Origin + right * u + up * v;
        }

        /// <summary>
        /// Removes the component of (point − origin) along the view direction. Example: with origin
        /// (0,0,0), view direction (0,0,1) and point (3,4,10), dist is 10 and the result is
        /// (3,4,0). A null view returns the point unchanged.
        /// </summary>
        public static XYZ ProjectPointToViewPlane(View view, XYZ point)
        {
            if (view == null || point == null) return point;
            XYZ vo = view.Origin;
            XYZ vd = view.ViewDirection.Normalize();
            double dist = (point - vo).DotProduct(vd);
            return point - vd * dist;
        }

        /// <summary>
        /// Paper millimetres times the scale gives model millimetres, divided by 304.8 mm per foot.
        /// At 1:100, 1.5 mm on paper becomes 150 mm, about 0.492 ft. When the view is null, its
        /// scale is not positive, or reading it throws, a scale of 100 is assumed.
        /// </summary>
        public static double PaperMmToModelFeet(View view, double paperMm)
        {
            double scale = 100.0;
            try { if (view != null && view.Scale > 0) scale = view.Scale; } catch { }
            double modelMm = paperMm * scale;
            return modelMm / 304.8;
        }

        /// <summary>
        /// All eight corners of the 3D box are projected and the extremes kept, so a box seen at an
        /// angle still yields an enclosing 2D rectangle.
        /// </summary>
        public static bool TryGetProjectedBox(
            View view, BoundingBoxXYZ bb,
            out double minU, out double maxU,
            out double minV, out double maxV)
        {
            minU = maxU = minV = maxV = 0.0;
            if (view == null || bb == null) return false;
            XYZ[] pts = new XYZ[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
            };
            // The extremes start inverted so the first corner sets all four values.
            minU = double.MaxValue; maxU = double.MinValue;
            minV = double.MaxValue; maxV = double.MinValue;
            for (int i = 0; i < pts.Length; i++)
            {
                double u = GetViewU(view, pts[i]);
                double v = GetViewV(view, pts[i]);
                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }
            // Returns false when the rectangle has zero width or height, for example an element
            // seen exactly edge-on. Every caller then skips that element or candidate.
            return maxU > minU && maxV > minV;
        }

        #endregion

        #region Obstacles

        /// <summary>
        /// Returns a new obstacle grown by expand on every side, with its id, kind and annotation
        /// flag copied. A negative expand shrinks it.
        /// </summary>
        public static AnnotationObstacle ExpandObstacle(AnnotationObstacle src, double expand)
        {
            if (src == null) return null;
            return new AnnotationObstacle
            {
                MinU = src.MinU - expand,
                MaxU = src.MaxU + expand,
                MinV = src.MinV - expand,
                MaxV = src.MaxV + expand,
                ElementId = src.ElementId,
                Kind = src.Kind,
                IsAnnotation = src.IsAnnotation
            };
        }

        /// <summary>
        /// The inequalities are strict, so rectangles that only touch along an edge do not count as
        /// overlapping.
        /// </summary>
        public static bool BoxesOverlap(
            double aMinU, double aMaxU, double aMinV, double aMaxV,
            double bMinU, double bMaxU, double bMinV, double bMaxV)
        {
            return aMinU < bMaxU && aMaxU > bMinU && aMinV < bMaxV && aMaxV > bMinV;
        }

        /// <summary>
        /// Intersection width times height, or 0 when either span is not positive. Example: a =
        /// [0,2]×[0,2] and b = [1,3]×[1,4] give du = 1, dv = 1 and an area of 1.
        /// </summary>
        public static double OverlapArea(
            double aMinU, double aMaxU, double aMinV, double aMaxV,
            double bMinU, double bMaxU, double bMinV, double bMaxV)
        {
            double du = Math.Min(aMaxU, bMaxU) - Math.Max(aMinU, bMinU);
            double dv = Math.Min(aMaxV, bMaxV) - Math.Max(aMinV, bMinV);
            if (du <= 0 || dv <= 0) return 0.0;
            return du * dv;
        }

        /// <summary>
        /// Gathers padded rectangles for everything in the view that a new annotation should keep
        /// clear of. Annotation categories are padded by the tag-to-tag clearance, dimensions by
        /// the dimension clearance, and walls and columns by the wall clearance. Ids in ignoreIds
        /// are left out. Each category is queried separately and a failure in one is swallowed, so
        /// the list may be partial.
        /// </summary>
        public static List<AnnotationObstacle> CollectObstacles(
            Document doc, View view,
            ICollection<ElementId> ignoreIds)
        {
            var list = new List<AnnotationObstacle>();
            if (doc == null || view == null) return list;
            if (!IsSupportedPlanView(view)) return list;

            // Copies the ids into a HashSet for constant-time lookup per element, dropping null
            // and invalid ids.
            var ignore = new HashSet<ElementId>();
            if (ignoreIds != null)
                foreach (var id in ignoreIds)
                    if (id != null && id != ElementId.InvalidElementId) ignore.Add(id);

            double tag2tagExpand = PaperMmToModelFeet(view, TagToTagClearanceMm);
            double dimExpand = PaperMmToModelFeet(view, TagToDimensionClearanceMm);
            double wallExpand = PaperMmToModelFeet(view, TagToWallClearanceMm);

            // The Kind strings set here are matched literally by ScoreOverlap and
            // ScoreOverlapDoorLocal, so renaming one changes how its overlaps are weighted.
            AddObCat(doc, view, BuiltInCategory.OST_DoorTags, "doorTag", true, tag2tagExpand, ignore, list);
            AddObCat(doc, view, BuiltInCategory.OST_WindowTags, "windowTag", true, tag2tagExpand, ignore, list);
            AddObCat(doc, view, BuiltInCategory.OST_RoomTags, "roomTag", true, tag2tagExpand, ignore, list);
            AddObCat(doc, view, BuiltInCategory.OST_AreaTags, "areaTag", true, tag2tagExpand, ignore, list);
            AddObCat(doc, view, BuiltInCategory.OST_MultiCategoryTags, "multiTag", true, tag2tagExpand, ignore, list);
            AddObCat(doc, view, BuiltInCategory.OST_TextNotes, "textNote", true, tag2tagExpand, ignore, list);
            // Dimensions are collected by class rather than category, through AddObType.
            AddObType(doc, view, typeof(Dimension), "dimension", true, dimExpand, ignore, list);
            AddObCat(doc, view, BuiltInCategory.OST_Grids, "grid", true, tag2tagExpand, ignore, list);
            AddObCat(doc, view, BuiltInCategory.OST_Levels, "level", true, tag2tagExpand, ignore, list);

            // Model elements get IsAnnotation = false. The scorers tell obstacles apart only by
            // Kind and id.
            AddObCat(doc, view, BuiltInCategory.OST_Walls, "wall", false, wallExpand, ignore, list);
            AddObCat(doc, view, BuiltInCategory.OST_Columns, "column", false, wallExpand, ignore, list);
            AddObCat(doc, view, BuiltInCategory.OST_StructuralColumns, "structColumn", false, wallExpand, ignore, list);

            return list;
        }

        /// <summary>
        /// Collects non-type elements of one category that are visible in the view. Any API
        /// exception abandons only this category.
        /// </summary>
        private static void AddObCat(
            Document doc, View view, BuiltInCategory cat, string kind,
            bool isAnnotation, double expand,
            HashSet<ElementId> ignore, List<AnnotationObstacle> target)
        {
            try
            {
                // Scoping the collector to view.Id limits it to elements visible in this view.
                IList<Element> ee = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(cat).WhereElementIsNotElementType().ToElements();
                for (int i = 0; i < ee.Count; i++)
                    AddObElement(view, ee[i], kind, isAnnotation, expand, ignore, target);
            }
            catch { }
        }

        /// <summary>
        /// Same as AddObCat but filters by runtime class instead of category.
        /// </summary>
        private static void AddObType(
            Document doc, View view, Type type, string kind,
            bool isAnnotation, double expand,
            HashSet<ElementId> ignore, List<AnnotationObstacle> target)
        {
            try
            {
                IList<Element> ee = new FilteredElementCollector(doc, view.Id)
                    .OfClass(type).WhereElementIsNotElementType().ToElements();
                for (int i = 0; i < ee.Count; i++)
                    AddObElement(view, ee[i], kind, isAnnotation, expand, ignore, target);
            }
            catch { }
        }

        /// <summary>
        /// Skips null, ignored, box-less and edge-on elements, then appends the projected rectangle
        /// padded by expand.
        /// </summary>
        private static void AddObElement(
            View view, Element e, string kind, bool isAnnotation, double expand,
            HashSet<ElementId> ignore, List<AnnotationObstacle> target)
        {
            if (e == null) return;
            if (e.Id == null) return;
            if (ignore != null && ignore.Contains(e.Id)) return;

            BoundingBoxXYZ bb = null;
            // get_BoundingBox(view) gives the extent as drawn in this view. An exception is
            // treated as having no box.
            try { bb = e.get_BoundingBox(view); } catch { }
            if (bb == null) return;
            double minU, maxU, minV, maxV;
            if (!TryGetProjectedBox(view, bb, out minU, out maxU, out minV, out maxV)) return;

            var ob = new AnnotationObstacle
            {
                MinU = minU - expand,
                MaxU = maxU + expand,
                MinV = minV - expand,
                MaxV = maxV + expand,
                ElementId = e.Id,
                Kind = kind,
                IsAnnotation = isAnnotation
            };
            target.Add(ob);
        }

        /// <summary>
        /// Appends the box of an annotation just placed, so that scoring of later placements
        /// against the same list counts it. It gets Kind "placedTag", which ScoreOverlapDoorLocal
        /// weights ×3.
        /// </summary>
        public static void AddDynamicObstacle(
            List<AnnotationObstacle> obstacles,
            View view,
            Element annotation,
            double expandFeet)
        {
            if (obstacles == null || view == null || annotation == null) return;
            BoundingBoxXYZ bb = null;
            try { bb = annotation.get_BoundingBox(view); } catch { }
            if (bb == null) return;
            double minU, maxU, minV, maxV;
            if (!TryGetProjectedBox(view, bb, out minU, out maxU, out minV, out maxV)) return;

            var ob = new AnnotationObstacle
            {
                MinU = minU - expandFeet,
                MaxU = maxU + expandFeet,
                MinV = minV - expandFeet,
                MaxV = maxV + expandFeet,
                ElementId = annotation.Id,
                Kind = "placedTag",
                IsAnnotation = true
            };
            obstacles.Add(ob);
        }

        #endregion

        #region Crop-region awareness

        /// <summary>
        /// Gives the crop box in view UV. Returns false when cropping is off, the box is null or
        /// edge-on, or any call throws.
        /// </summary>
        public static bool TryGetCropUv(
            View view, out double minU, out double maxU, out double minV, out double maxV)
        {
            minU = maxU = minV = maxV = 0.0;
            if (view == null) return false;
            try
            {
                if (!view.CropBoxActive) return false;
                BoundingBoxXYZ cb = view.CropBox;
                if (cb == null) return false;
                return TryGetProjectedBox(view, cb, out minU, out maxU, out minV, out maxV);
            }
            catch { return false; }
        }

        /// <summary>
        /// With no usable crop, every box counts as inside. Otherwise each side must sit at least
        /// cropClearance inside the crop edge: with crop U in [0,10] and a clearance of 0.5, a box
        /// with minU = 0.3 fails.
        /// </summary>
        public static bool IsBoxInsideCrop(
            View view, double minU, double maxU, double minV, double maxV,
            double cropClearance)
        {
            double cMinU, cMaxU, cMinV, cMaxV;
            if (!TryGetCropUv(view, out cMinU, out cMaxU, out cMinV, out cMaxV)) return true;
            return minU >= cMinU + cropClearance &&
                   maxU <= cMaxU - cropClearance &&
                   minV >= cMinV + cropClearance &&
                   maxV <= cMaxV - cropClearance;
        }

        #endregion

        #region Candidate scoring

        /// <summary>
        /// Sums the overlap areas in square feet between a candidate box and every obstacle; zero
        /// means a clean spot. The annotation itself and its host are skipped. The host's wall is
        /// either skipped or, when forbidHostWall is set, counted at five times its overlap. A box
        /// that is not inside the crop by 3 mm of paper adds a flat penalty equal to a 10 mm paper
        /// square.
        /// </summary>
        public static double ScoreOverlap(
            View view,
            double minU, double maxU, double minV, double maxV,
            List<AnnotationObstacle> obstacles,
            ElementId hostId,
            ElementId hostWallId,
            ElementId selfId,
            bool forbidHostWall)
        {
            // A null obstacle list still returns 0 here, without the crop check below.
            if (obstacles == null) return 0.0;
            double total = 0.0;
            for (int i = 0; i < obstacles.Count; i++)
            {
                var ob = obstacles[i];
                if (ob == null) continue;
                if (selfId != null && ob.ElementId == selfId) continue;
                if (hostId != null && ob.ElementId == hostId) continue;

                // An obstacle is treated as the host wall only when its id matches and it was
                // collected with Kind "wall".
                bool isHostWall = hostWallId != null &&
                                  ob.ElementId == hostWallId &&
                                  (ob.Kind == "wall" ||
                                   string.Equals(ob.Kind, "wall", StringComparison.OrdinalIgnoreCase));

                // Example: a 0.2 sq ft overlap with the host wall adds 1.0 to the total.
                if (forbidHostWall && isHostWall)
                {
                    double a = OverlapArea(minU, maxU, minV, maxV,
                                           ob.MinU, ob.MaxU, ob.MinV, ob.MaxV);
                    total += a * 5.0;
                    continue;
                }

                // When the host wall is allowed, every obstacle with that id is ignored, whatever
                // its Kind.
                if (hostWallId != null && ob.ElementId == hostWallId && !forbidHostWall)
                {
                    continue;
                }

                double area = OverlapArea(minU, maxU, minV, maxV,
                                          ob.MinU, ob.MaxU, ob.MinV, ob.MaxV);
                if (area <= 0) continue;
                total += area;
            }

            // The penalty is the same however far the box sticks out. At 1:100, 10 mm of paper is
            // 3.281 ft, so the penalty is about 10.76 sq ft and outweighs most single overlaps.
            if (!IsBoxInsideCrop(view, minU, maxU, minV, maxV, PaperMmToModelFeet(view, CropEdgeClearanceMm)))
            {
                total += PaperMmToModelFeet(view, 10.0) * PaperMmToModelFeet(view, 10.0);
            }

            return total;
        }

        #endregion

        #region Element collection helpers

        /// <summary>
        /// Returns a new list in on-screen reading order: top to bottom (descending V), then left
        /// to right (ascending U), then by id value. Processing therefore does not depend on
        /// collector order. Null elements are dropped before sorting.
        /// </summary>
        public static List<Element> SortElementsStable(View view, IEnumerable<Element> elements)
        {
            var list = elements == null
                ? new List<Element>()
                : elements.Where(c => c != null).ToList();
            list.Sort(delegate(Element a, Element b)
            {
                XYZ pa = a != null ? GetElementPoint(a) : XYZ.Zero;
                XYZ pb = b != null ? GetElementPoint(b) : XYZ.Zero;

                double va = GetViewV(view, pa);
                double vb = GetViewV(view, pb);
                // higher on screen has higher V
                int cmp = vb.CompareTo(va);
                if (cmp != 0) return cmp;

                double ua = GetViewU(view, pa);
                double ub = GetViewU(view, pb);
                cmp = ua.CompareTo(ub);
                if (cmp != 0) return cmp;

                // Final tie-breaker for elements whose representative points coincide: the values
                // returned by GalroLiaElementIdCompat.GetValue for the two ids.
                return GalroLiaElementIdCompat.GetValue(a.Id)
                    .CompareTo(GalroLiaElementIdCompat.GetValue(b.Id));
            });
            return list;
        }

        /// <summary>
        /// Representative point, tried in order: the location point, the midpoint of the location
        /// curve's endpoints (the chord midpoint, which for an arc lies off the arc), the centre of
        /// the model bounding box, then the origin.
        /// </summary>
        private static XYZ GetElementPoint(Element e)
        {
            if (e == null) return XYZ.Zero;
            LocationPoint lp = e.Location as LocationPoint;
            if (lp != null && lp.Point != null) return lp.Point;

            LocationCurve lc = e.Location as LocationCurve;
            if (lc != null && lc.Curve != null)
            {
                XYZ a = lc.Curve.GetEndPoint(0);
                XYZ b = lc.Curve.GetEndPoint(1);
                return (a + b) * 0.5;
            }

            // Passing null asks for the model-space box rather than a view-specific one.
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            if (bb != null)
                return (bb.Min + bb.Max) * 0.5;

            return XYZ.Zero;
        }

        public static ElementId GetTaggedLocalElementId(IndependentTag tag)
        {
            return GalroLiaIndependentTagCompat.GetTaggedLocalElementId(tag);
        }

        /// <summary>
        /// Maps each tagged element id to one tag of the given category in the view. When several
        /// tags reference the same element, the first one the collector returns is kept. Tags whose
        /// local host cannot be resolved are skipped, and an exception returns whatever was mapped
        /// so far.
        /// </summary>
        public static Dictionary<ElementId, IndependentTag> MapTagsByHost(
            Document doc, View view, BuiltInCategory tagCategory)
        {
            var result = new Dictionary<ElementId, IndependentTag>();
            if (doc == null || view == null) return result;
            try
            {
                IList<Element> tags = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(tagCategory)
                    .WhereElementIsNotElementType()
                    .ToElements();
                for (int i = 0; i < tags.Count; i++)
                {
                    IndependentTag t = tags[i] as IndependentTag;
                    if (t == null) continue;
                    // Tags whose referenced element cannot be resolved locally give null or an
                    // invalid id here and are skipped.
                    var host = GetTaggedLocalElementId(t);
                    if (host == null || host == ElementId.InvalidElementId) continue;
                    if (!result.ContainsKey(host))
                        result[host] = t;
                }
            }
            catch { }
            return result;
        }

        #endregion

        #region Door swing tag placement

        /// <summary>
        /// Classifies by keywords in the lowercased family and type names, tested in priority
        /// order: garage-style, sliding, folding, then double. A width of at least 1200 mm also
        /// gives DoubleHinged. SingleHinged is returned only when no keyword matches, the width is
        /// positive and under 1200 mm, and both facing and hand have a plan component; anything
        /// else is Uncertain. Example: "Bifold Double" is Bifold because folding is tested before
        /// double, and a plain 900 mm door is SingleHinged.
        /// </summary>
        public static DoorTagPlacementMode ClassifyDoorTagPlacementMode(FamilyInstance door)
        {
            if (door == null) return DoorTagPlacementMode.Uncertain;

            FamilySymbol sym = door.Symbol;
            string famName = "";
            string typeName = "";
            int widthMm = 0;
            if (sym != null)
            {
                famName = sym.Family != null ? sym.Family.Name : "";
                typeName = sym.Name ?? "";
                Parameter wp = sym.get_Parameter(BuiltInParameter.DOOR_WIDTH);
                if (wp != null)
                {
                    // The width parameter is stored in feet; multiplying by 304.8 gives
                    // millimetres, rounded to the nearest whole millimetre.
                    double feet = wp.AsDouble();
                    widthMm = (int)Math.Round(feet * 304.8);
                }
            }

            // Joining the names with a space lets a keyword appear in either the family or the
            // type name.
            string name = (famName + " " + typeName).ToLowerInvariant();

            if (name.Contains("garage") || name.Contains("roller") ||
                name.Contains("overhead") || name.Contains("shutter") ||
                name.Contains("sectional"))
                return DoorTagPlacementMode.Garage;

            if (name.Contains("sliding") || name.Contains("slide") ||
                name.Contains("slider") || name.Contains("pocket"))
                return DoorTagPlacementMode.Sliding;

            if (name.Contains("folding") || name.Contains("bifold") ||
                name.Contains("bi-fold") || name.Contains("accordion") ||
                name.Contains("stacker") || name.Contains("stacking"))
                return DoorTagPlacementMode.Bifold;

            if (name.Contains("double") || name.Contains("dbl") ||
                name.Contains("2 leaf") || name.Contains("2leaf") ||
                name.Contains("two leaf") || name.Contains("two-leaf") ||
                widthMm >= 1200)
                return DoorTagPlacementMode.DoubleHinged;

            XYZ facing = NormalizePlanDirection(door.FacingOrientation);
            XYZ hand = NormalizePlanDirection(door.HandOrientation);
            // A missing width reads as 0 and makes the door Uncertain.
            if (facing == null || hand == null || widthMm <= 0 || widthMm >= 1200)
                return DoorTagPlacementMode.Uncertain;
            return DoorTagPlacementMode.SingleHinged;
        }

        /// <summary>
        /// True for every mode except SingleHinged, including Uncertain.
        /// </summary>
        public static bool IsUnusualDoorForSwingTag(FamilyInstance door)
        {
            return ClassifyDoorTagPlacementMode(door) != DoorTagPlacementMode.SingleHinged;
        }

        /// <summary>
        /// Drops Z and normalises. Returns null for zero or purely vertical vectors, which callers
        /// treat as having no usable orientation.
        /// </summary>
        private static XYZ NormalizePlanDirection(XYZ v)
        {
            if (v == null || v.IsZeroLength()) return null;
            var z0 = new XYZ(v.X, v.Y, 0.0);
            if (z0.IsZeroLength()) return null;
            return z0.Normalize();
        }

        /// <summary>
        /// Width in feet read from the door's type, or 0 when the parameter is missing or not
        /// positive. Callers then substitute 20 mm of paper.
        /// </summary>
        public static double GetDoorWidthFeet(FamilyInstance door)
        {
            if (door == null || door.Symbol == null) return 0.0;
            Parameter wp = door.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH);
            if (wp == null) return 0.0;
            double w = wp.AsDouble();
            return w > 0.0 ? w : 0.0;
        }

        /// <summary>
        /// The opening centre is the insertion point projected onto the view plane. Without a
        /// location point it falls back to the centre of the view box, then the model box, and
        /// finally the origin.
        /// </summary>
        public static XYZ GetDoorOpeningCentre(View view, FamilyInstance door)
        {
            if (door == null) return XYZ.Zero;
            LocationPoint lp = door.Location as LocationPoint;
            if (lp != null && lp.Point != null)
            {
                XYZ p = lp.Point;
                if (view != null)
                    return ProjectPointToViewPlane(view, p);
                return new XYZ(p.X, p.Y, p.Z);
            }
            BoundingBoxXYZ bb = null;
            try { bb = door.get_BoundingBox(view); } catch { }
            if (bb == null)
            {
                try { bb = door.get_BoundingBox(null); } catch { }
            }
            if (bb != null)
            {
                XYZ mid = (bb.Min + bb.Max) * 0.5;
                if (view != null)
                    return ProjectPointToViewPlane(view, mid);
                return mid;
            }
            return XYZ.Zero;
        }

        /// <summary>
        /// Estimates a point inside a single-leaf swing. The hinge is taken as centre − hand·w/2,
        /// and the point lies from the hinge along the bisector of hand and facing, at 0.42 w (at
        /// least 3 mm of paper). Example: w = 3 ft, hand (1,0), facing (0,1) and centre at the
        /// origin give a hinge at (−1.5,0), a bisector of (0.707,0.707), r = 1.26, and a point at
        /// about (−0.61,0.89).
        /// </summary>
        public static bool TryGetSingleDoorSwingTagPoint(
            ViewPlan view,
            FamilyInstance door,
            out XYZ swingPoint,
            out string method)
        {
            swingPoint = null;
            method = "";
            if (view == null || door == null) return false;

            XYZ facing = NormalizePlanDirection(door.FacingOrientation);
            XYZ hand = NormalizePlanDirection(door.HandOrientation);
            if (facing == null || hand == null) return false;

            // A missing width is replaced by 20 mm of paper so the geometry below still has a
            // size.
            double w = GetDoorWidthFeet(door);
            if (w <= 1e-6) w = PaperMmToModelFeet(view, 20.0);

            XYZ centre = GetDoorOpeningCentre(view, door);
            XYZ hingePos = centre - hand * (w * 0.5);
            hingePos = ProjectPointToViewPlane(view, hingePos);

            // The sum is zero only when hand and facing point in opposite directions; facing is
            // then used alone.
            XYZ mid = hand + facing;
            if (mid.IsZeroLength()) mid = facing;
            else mid = mid.Normalize();

            double r = w * 0.42;
            double minR = PaperMmToModelFeet(view, 3.0);
            if (r < minR) r = minR;
            swingPoint = hingePos + mid * r;
            swingPoint = ProjectPointToViewPlane(view, swingPoint);
            method = "swing-centre-bisector";
            return true;
        }

        /// <summary>
        /// Models the swing as a sector centred on the hinge, running from the hand direction to
        /// the facing direction, with radius 1.05 w plus tolerance. The tag's projected box is
        /// sampled at its four corners and its centre, and the tag counts as inside when at least
        /// three of the five samples fall in the sector. Without a view box, only the tag's
        /// location point is tested. A zero width returns false.
        /// </summary>
        public static bool IsTagInsideDoorSwingZone(
            ViewPlan view,
            FamilyInstance door,
            IndependentTag tag,
            double toleranceFeet)
        {
            if (view == null || door == null || tag == null) return false;
            XYZ facing = NormalizePlanDirection(door.FacingOrientation);
            XYZ hand = NormalizePlanDirection(door.HandOrientation);
            if (facing == null || hand == null) return false;

            double w = GetDoorWidthFeet(door);
            if (w <= 1e-6) return false;

            XYZ centre = GetDoorOpeningCentre(view, door);
            XYZ hinge = ProjectPointToViewPlane(view, centre - hand * (w * 0.5));
            double maxR = w * 1.05 + Math.Max(0.0, toleranceFeet);

            BoundingBoxXYZ tb = null;
            try { tb = tag.get_BoundingBox(view); } catch { }
            if (tb == null)
            {
                LocationPoint lp = tag.Location as LocationPoint;
                if (lp == null || lp.Point == null) return false;
                return TestPointInDoorSector(
                    view, hinge, hand, facing, maxR, lp.Point, toleranceFeet);
            }
            double minU, maxU, minV, maxV;
            if (!TryGetProjectedBox(view, tb, out minU, out maxU, out minV, out maxV))
                return false;
            XYZ[] samples = new XYZ[]
            {
                PointFromViewUv(view, minU, minV),
                PointFromViewUv(view, maxU, minV),
                PointFromViewUv(view, minU, maxV),
                PointFromViewUv(view, maxU, maxV),
                PointFromViewUv(view, (minU + maxU) * 0.5, (minV + maxV) * 0.5)
            };
            int inside = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                if (TestPointInDoorSector(view, hinge, hand, facing, maxR, samples[i], toleranceFeet))
                    inside++;
            }
            // Three of five means a tag mostly inside the sector qualifies even if one or two
            // corners stick out.
            return inside >= 3;
        }

        /// <summary>
        /// Point-in-sector test in plan. The sign of hand × facing gives the sector's turning
        /// direction, and a point is inside when its direction lies between hand and facing, with
        /// 1e-6 slack. Example: hand (1,0), facing (0,1), so cross = 1. Direction (0.7,0.7) gives
        /// 0.7 and 0.7 and is inside; direction (−1,0) gives crossOpen = −1 and is outside.
        /// </summary>
        private static bool TestPointInDoorSector(
            View view,
            XYZ hinge,
            XYZ hand,
            XYZ facing,
            double maxR,
            XYZ point,
            double toleranceFeet)
        {
            if (view == null || hinge == null || point == null || hand == null || facing == null)
                return false;
            // Z is zeroed so the radius and angle are measured purely in plan.
            XYZ p = ProjectPointToViewPlane(view, point) - hinge;
            p = new XYZ(p.X, p.Y, 0.0);
            double r = p.GetLength();
            if (r > maxR + Math.Abs(toleranceFeet)) return false;
            // A point on the hinge has no direction; it is counted as inside.
            if (r < 1e-9) return true;

            XYZ pn = p.Normalize();
            double cross = hand.X * facing.Y - hand.Y * facing.X;
            double crossToP = hand.X * pn.Y - hand.Y * pn.X;
            double crossOpen = pn.X * facing.Y - pn.Y * facing.X;

            if (cross >= 0)
                return crossToP >= -1e-6 && crossOpen >= -1e-6;
            return crossToP <= 1e-6 && crossOpen <= 1e-6;
        }

        /// <summary>
        /// Radius limit around the opening: 0.65 w for hinged modes and 0.6 w otherwise, never
        /// below 4 mm of paper. Example: a 3 ft hinged door at 1:100 gives max(1.95, 1.312) = 1.95
        /// ft.
        /// </summary>
        public static double GetDoorTagMaxRadiusFeet(
            View view, FamilyInstance door, DoorTagPlacementMode mode)
        {
            double w = GetDoorWidthFeet(door);
            if (mode == DoorTagPlacementMode.SingleHinged ||
                mode == DoorTagPlacementMode.DoubleHinged)
                return Math.Max(w * 0.65, PaperMmToModelFeet(view, 4.0));
            return Math.Max(w * 0.6, PaperMmToModelFeet(view, 4.0));
        }

        /// <summary>
        /// Builds the rectangle and radius limit that door tag candidates must stay within. With a
        /// usable view box for the door, the region is that box padded by the clearance, and the
        /// preferred point lies 75% of the way from the opening centre to the box centre. Otherwise
        /// the rectangle encloses the opening centre and a point 0.4 w out along facing, padded by
        /// max(0.55 w, 4 mm of paper). Once view and door are non-null it always succeeds.
        /// </summary>
        public static bool TryBuildDoorLocalPlacementRegion(
            ViewPlan view,
            FamilyInstance door,
            out DoorLocalPlacementRegion region)
        {
            region = null;
            if (view == null || door == null) return false;

            DoorTagPlacementMode mode = ClassifyDoorTagPlacementMode(door);
            XYZ opening = GetDoorOpeningCentre(view, door);

            BoundingBoxXYZ doorBb = null;
            try { doorBb = door.get_BoundingBox(view); } catch { }
            double dMinU = 0, dMaxU = 0, dMinV = 0, dMaxV = 0;
            bool haveDoorBox = doorBb != null &&
                TryGetProjectedBox(view, doorBb, out dMinU, out dMaxU, out dMinV, out dMaxV);

            // Sliding, folding, garage and uncertain doors get 2 mm more paper clearance (3.5 mm
            // in total), which widens their region.
            double clearanceMm = TagToTagClearanceMm;
            if (mode == DoorTagPlacementMode.Sliding ||
                mode == DoorTagPlacementMode.Bifold ||
                mode == DoorTagPlacementMode.Garage ||
                mode == DoorTagPlacementMode.Uncertain)
            {
                clearanceMm = TagToTagClearanceMm + 2.0;
            }

            double expandFeet = PaperMmToModelFeet(view, clearanceMm);
            double maxRadiusFeet = GetDoorTagMaxRadiusFeet(view, door, mode);

            region = new DoorLocalPlacementRegion();
            region.OpeningCentre = opening;
            region.MaximumDistance = maxRadiusFeet;

            // BasisY stands in when the door's facing has no plan component.
            XYZ facing = NormalizePlanDirection(door.FacingOrientation) ?? XYZ.BasisY;
            double doorWFeet = GetDoorWidthFeet(door);
            if (doorWFeet <= 1e-6) doorWFeet = PaperMmToModelFeet(view, 20.0);

            if (haveDoorBox)
            {
                region.MinU = dMinU - expandFeet;
                region.MaxU = dMaxU + expandFeet;
                region.MinV = dMinV - expandFeet;
                region.MaxV = dMaxV + expandFeet;
                region.SwingGeometryDetected = true;
                region.VisibleGraphicCentre = PointFromViewUv(view, (dMinU + dMaxU) * 0.5, (dMinV + dMaxV) * 0.5);
                // Example: an opening centre at (0,0) and a box centre at (2,0) give a preferred
                // point of (1.5,0) before clamping.
                region.PreferredPoint = opening + (region.VisibleGraphicCentre - opening) * 0.75;
                region.PreferredPoint = ProjectPointToViewPlane(view, region.PreferredPoint);
                region.PreferredPoint = ClampPointToRegion(view, region, region.PreferredPoint);
                region.Method = "view-bbox-swing";
            }
            else
            {
                // The pad makes the fallback rectangle reach at least about half a door width
                // beyond both anchor points.
                double pad = Math.Max(doorWFeet * 0.55, PaperMmToModelFeet(view, 4.0));
                XYZ swingDir = opening + facing * (doorWFeet * 0.4);
                double u1 = GetViewU(view, swingDir);
                double v1 = GetViewV(view, swingDir);
                double u0 = GetViewU(view, opening);
                double v0 = GetViewV(view, opening);
                region.MinU = Math.Min(u0, u1) - pad;
                region.MaxU = Math.Max(u0, u1) + pad;
                region.MinV = Math.Min(v0, v1) - pad;
                region.MaxV = Math.Max(v0, v1) + pad;
                region.SwingGeometryDetected = false;
                region.VisibleGraphicCentre = swingDir;
                region.PreferredPoint = opening + facing * (doorWFeet * 0.35);
                region.PreferredPoint = ClampPointToRegion(view, region, region.PreferredPoint);
                region.Method = "orientation-fallback";
            }

            // A preferred point beyond the radius limit is pulled back to 85% of that limit along
            // the same direction, then clamped into the rectangle again. Example: a limit of 1.95
            // ft and a point 3 ft away leave it 1.6575 ft from the opening.
            if (region.PreferredPoint.DistanceTo(opening) > maxRadiusFeet)
            {
                XYZ d = region.PreferredPoint - opening;
                if (!d.IsZeroLength())
                    region.PreferredPoint = opening + d.Normalize() * (maxRadiusFeet * 0.85);
                region.PreferredPoint = ClampPointToRegion(view, region, region.PreferredPoint);
            }

            return true;
        }

        /// <summary>
        /// Projects the point onto the view plane, clamps U and V independently into the region's
        /// rectangle and rebuilds the point. Only the rectangle is enforced; the distance limit is
        /// not.
        /// </summary>
        public static XYZ ClampPointToRegion(View view, DoorLocalPlacementRegion region, XYZ point)
        {
            if (view == null || region == null || point == null) return point;
            XYZ p = ProjectPointToViewPlane(view, point);
            double u = GetViewU(view, p);
            double v = GetViewV(view, p);
            if (u < region.MinU) u = region.MinU;
            if (u > region.MaxU) u = region.MaxU;
            if (v < region.MinV) v = region.MinV;
            if (v > region.MaxV) v = region.MaxV;
            return PointFromViewUv(view, u, v);
        }

        /// <summary>
        /// Both conditions must hold: within MaximumDistance of the opening centre, and within the
        /// rectangle. Each is enlarged by |toleranceFeet|.
        /// </summary>
        public static bool IsPointInsideDoorLocalRegion(
            View view, DoorLocalPlacementRegion region, XYZ point, double toleranceFeet)
        {
            if (view == null || region == null || point == null) return false;
            XYZ p = ProjectPointToViewPlane(view, point);
            // Both points lie on the view plane, so this is a distance within the plane.
            if (p.DistanceTo(region.OpeningCentre) > region.MaximumDistance + Math.Abs(toleranceFeet))
                return false;
            double u = GetViewU(view, p);
            double v = GetViewV(view, p);
            double tol = Math.Abs(toleranceFeet);
            return u >= region.MinU - tol && u <= region.MaxU + tol &&
                   v >= region.MinV - tol && v <= region.MaxV + tol;
        }

        /// <summary>
        /// The whole projected tag box must fit in the tolerant rectangle, and its centre must be
        /// within the radius. Without a view box, only the tag's location point is tested.
        /// </summary>
        public static bool IsTagBoundingBoxInsideDoorLocalRegion(
            View view, DoorLocalPlacementRegion region, IndependentTag tag, double toleranceFeet)
        {
            if (view == null || region == null || tag == null) return false;
            BoundingBoxXYZ bb = null;
            try { bb = tag.get_BoundingBox(view); } catch { }
            if (bb == null)
            {
                LocationPoint lp = tag.Location as LocationPoint;
                return lp != null && IsPointInsideDoorLocalRegion(view, region, lp.Point, toleranceFeet);
            }
            double minU, maxU, minV, maxV;
            if (!TryGetProjectedBox(view, bb, out minU, out maxU, out minV, out maxV))
                return false;
            double tol = Math.Abs(toleranceFeet);
            if (minU < region.MinU - tol || maxU > region.MaxU + tol ||
                minV < region.MinV - tol || maxV > region.MaxV + tol)
                return false;
            XYZ centre = PointFromViewUv(view, (minU + maxU) * 0.5, (minV + maxV) * 0.5);
            return centre.DistanceTo(region.OpeningCentre) <= region.MaximumDistance + tol;
        }

        /// <summary>
        /// Generates ordered candidates and filters them to the region. Hinged doors try the
        /// preferred point, the visible centre, and points nudged toward the opening, hinge, leaf
        /// and either side. Other doors cluster round the opening centre, offset by min(0.18 w, 4
        /// mm of paper). A candidate outside the region is counted in remoteRejected and clamped,
        /// and is kept only if the clamped point passes with 0.5 mm of tolerance. If none survive,
        /// the clamped preferred point is returned alone, so the list is never empty.
        /// </summary>
        public static List<AnnotationCandidate> BuildDoorCandidatesInLocalRegion(
            ViewPlan view,
            FamilyInstance door,
            DoorLocalPlacementRegion region,
            DoorTagPlacementMode mode,
            out int remoteRejected)
        {
            remoteRejected = 0;
            var list = new List<AnnotationCandidate>();
            if (view == null || door == null || region == null) return list;

            XYZ openingC = region.OpeningCentre;
            XYZ preferred = region.PreferredPoint;
            // Without a visible centre, the preferred point is simply tried twice.
            XYZ visibleC = region.VisibleGraphicCentre ?? preferred;

            XYZ facing = NormalizePlanDirection(door.FacingOrientation) ?? XYZ.BasisY;
            XYZ hand = NormalizePlanDirection(door.HandOrientation) ?? XYZ.BasisX;
            double w = GetDoorWidthFeet(door);
            if (w <= 1e-6) w = PaperMmToModelFeet(view, 20.0);

            int order = 0;
            var cands = new List<XYZ>();
            var labels = new List<string>();

            if (mode == DoorTagPlacementMode.SingleHinged ||
                mode == DoorTagPlacementMode.DoubleHinged)
            {
                cands.Add(preferred);
                labels.Add("preferred-swing");
                cands.Add(visibleC);
                labels.Add("visible-graphic-centre");
                cands.Add(openingC + (preferred - openingC) * 0.5);
                labels.Add("mid-opening-preferred");
                XYZ hingePos = openingC - hand * (w * 0.5);
                // A quarter of the way from the preferred point toward the hinge. The next
                // candidate moves 20% toward the opposite jamb.
                cands.Add(preferred + (hingePos - preferred) * 0.25);
                labels.Add("toward-hinge-local");
                XYZ sideward = openingC + hand * (w * 0.5);
                cands.Add(preferred + (sideward - preferred) * 0.2);
                labels.Add("toward-leaf-local");
                // These side offsets are capped by fractions of MaximumDistance so they stay
                // within the radius. Example: w = 3 ft and a limit of 1.95 ft give a room-side
                // offset of min(0.6, 0.78) = 0.6 ft.
                cands.Add(openingC + facing * Math.Min(w * 0.2, region.MaximumDistance * 0.4));
                labels.Add("local-room-side");
                cands.Add(openingC - facing * Math.Min(w * 0.15, region.MaximumDistance * 0.3));
                labels.Add("local-opposite-side");
            }
            else
            {
                double smallOff = Math.Min(w * 0.18, PaperMmToModelFeet(view, 4.0));
                cands.Add(openingC + facing * smallOff);
                labels.Add("opening-interior");
                cands.Add(openingC);
                labels.Add("opening-centre");
                cands.Add(preferred);
                labels.Add("preferred-local");
                cands.Add(openingC - facing * smallOff);
                labels.Add("opening-exterior");
                cands.Add(openingC + hand * (smallOff * 0.4) + facing * smallOff);
                labels.Add("opening-stagger-a");
                cands.Add(openingC - hand * (smallOff * 0.4) + facing * smallOff);
                labels.Add("opening-stagger-b");
            }

            XYZ[] remoteFar = new XYZ[]
            {
                openingC + facing * (region.MaximumDistance * 3.0),
                openingC - facing * (region.MaximumDistance * 3.0),
                openingC + XYZ.BasisY * (region.MaximumDistance * 4.0),
                openingC - XYZ.BasisY * (region.MaximumDistance * 4.0),
                openingC + facing * (region.MaximumDistance * 8.0)
            };
            remoteRejected = remoteFar.Length;

            for (int i = 0; i < cands.Count; i++)
            {
                XYZ p = ProjectPointToViewPlane(view, cands[i]);
                // Clamping fixes only the rectangle, so a clamped point can still lie beyond
                // MaximumDistance; it then fails the second test and is dropped.
                if (!IsPointInsideDoorLocalRegion(view, region, p, 0.0))
                {
                    remoteRejected++;
                    p = ClampPointToRegion(view, region, p);
                    if (!IsPointInsideDoorLocalRegion(view, region, p, PaperMmToModelFeet(view, 0.5)))
                        continue;
                }
                // PreferenceOrder increases only for kept points, so the kept orders run 0, 1, 2,
                // … with no gaps.
                list.Add(new AnnotationCandidate
                {
                    Point = p,
                    Method = labels[i],
                    PreferenceOrder = order++
                });
            }

            if (list.Count == 0)
            {
                XYZ fallback = ClampPointToRegion(view, region, preferred);
                list.Add(new AnnotationCandidate
                {
                    Point = fallback,
                    Method = "forced-clamped-preferred",
                    PreferenceOrder = 0
                });
            }
            return list;
        }

        /// <summary>
        /// Uses the local-region generator for plan views. For other views, or when no region can
        /// be built, the only candidate is the given swing point, or none when it is null.
        /// </summary>
        public static List<AnnotationCandidate> BuildDoorCandidates(
            View view, FamilyInstance door, XYZ preferredSwingPoint)
        {
            ViewPlan vp = view as ViewPlan;
            DoorLocalPlacementRegion region;
            if (vp != null && TryBuildDoorLocalPlacementRegion(vp, door, out region))
            {
                DoorTagPlacementMode mode = ClassifyDoorTagPlacementMode(door);
                int rejected = 0;
                return BuildDoorCandidatesInLocalRegion(vp, door, region, mode, out rejected);
            }
            var fallback = new List<AnnotationCandidate>();
            if (preferredSwingPoint != null)
                fallback.Add(new AnnotationCandidate
                {
                    Point = preferredSwingPoint,
                    Method = "swing-centre",
                    PreferenceOrder = 0
                });
            return fallback;
        }

        /// <summary>
        /// Like BuildDoorCandidates but with a mode chosen by the caller, so a door can receive
        /// another mode's candidate pattern. Returns an empty list when the region cannot be built.
        /// </summary>
        public static List<AnnotationCandidate> BuildDoorCandidatesForMode(
            ViewPlan view, FamilyInstance door, DoorTagPlacementMode mode)
        {
            DoorLocalPlacementRegion region;
            if (!TryBuildDoorLocalPlacementRegion(view, door, out region))
                return new List<AnnotationCandidate>();
            int rejected = 0;
            return BuildDoorCandidatesInLocalRegion(view, door, region, mode, out rejected);
        }

        /// <summary>
        /// Accepts the tag's current position when its point and whole box lie in the region with 1
        /// mm of paper tolerance, and its weighted overlap is at most a 0.75 mm paper square (about
        /// 0.0605 sq ft at 1:100). If the view box is missing or edge-on, the region checks alone
        /// decide.
        /// </summary>
        public static bool IsExistingDoorTagPlacementAcceptable(
            Document doc,
            ViewPlan view,
            FamilyInstance door,
            IndependentTag tag,
            List<AnnotationObstacle> obstacles,
            DoorLocalPlacementRegion region)
        {
            if (doc == null || view == null || door == null || tag == null || region == null)
                return false;
            LocationPoint lp = tag.Location as LocationPoint;
            if (lp == null || lp.Point == null) return false;

            double clearanceFeet = PaperMmToModelFeet(view, 1.0);
            if (!IsPointInsideDoorLocalRegion(view, region, lp.Point, clearanceFeet))
                return false;
            if (!IsTagBoundingBoxInsideDoorLocalRegion(view, region, tag, clearanceFeet))
                return false;

            BoundingBoxXYZ bb = null;
            try { bb = tag.get_BoundingBox(view); } catch { }
            if (bb == null) return true;
            double minU, maxU, minV, maxV;
            if (!TryGetProjectedBox(view, bb, out minU, out maxU, out minV, out maxV))
                return true;
            // The door's host is passed as the host wall, so overlap with it is weighted ×4. The
            // door's own id is passed as the host and its obstacle, if any, is skipped.
            var hostId = door.Host != null ? door.Host.Id : ElementId.InvalidElementId;
            double score = ScoreOverlapDoorLocal(
                view, minU, maxU, minV, maxV,
                obstacles, door.Id, hostId, tag.Id);
            double target = PaperMmToModelFeet(view, 0.75) * PaperMmToModelFeet(view, 0.75);
            return score <= target;
        }

        /// <summary>
        /// Weighted overlap for door tags: the host wall ×4; dimensions, room, door and window
        /// tags, text notes and placed tags ×3; everything else ×1. Unlike ScoreOverlap, there is
        /// no crop penalty and the host wall is never skipped. Example: 0.1 sq ft over a dimension
        /// plus 0.05 over a column gives 0.35.
        /// </summary>
        public static double ScoreOverlapDoorLocal(
            View view,
            double minU, double maxU, double minV, double maxV,
            List<AnnotationObstacle> obstacles,
            ElementId hostId,
            ElementId hostWallId,
            ElementId selfId)
        {
            if (obstacles == null) return 0.0;
            double total = 0.0;
            for (int i = 0; i < obstacles.Count; i++)
            {
                var ob = obstacles[i];
                if (ob == null) continue;
                if (selfId != null && ob.ElementId == selfId) continue;
                if (hostId != null && ob.ElementId == hostId) continue;

                bool isHostWall = hostWallId != null &&
                                  ob.ElementId == hostWallId &&
                                  ob.Kind == "wall";
                double a = OverlapArea(minU, maxU, minV, maxV,
                                       ob.MinU, ob.MaxU, ob.MinV, ob.MaxV);
                if (a <= 0) continue;
                if (isHostWall) total += a * 4.0;
                else if (ob.Kind == "dimension" || ob.Kind == "roomTag" ||
                         ob.Kind == "textNote" || ob.Kind == "doorTag" ||
                         ob.Kind == "windowTag" || ob.Kind == "placedTag")
                    total += a * 3.0;
                else total += a;
            }
            return total;
        }

        /// <summary>
        /// Places a door tag inside its door's local region. If the current position is acceptable,
        /// the tag is left where it is. Otherwise each candidate is tried by moving the tag,
        /// regenerating and scoring it with composite = distance to the preferred point + 25 ×
        /// weighted overlap + 0.01 × order. The tag ends at a clean candidate, else the best
        /// overlapping one, else the clamped preferred point, and is clamped again if its box still
        /// sticks out. Success is true whenever a region could be built.
        /// </summary>
        public static AnnotationPlacementResult PlaceDoorTagAtBestCandidate(
            Document doc,
            ViewPlan view,
            IndependentTag tag,
            FamilyInstance door,
            List<AnnotationObstacle> obstacles)
        {
            var res = new AnnotationPlacementResult();
            res.Success = false;
            if (doc == null || view == null || tag == null || door == null) return res;

            DoorTagPlacementMode mode = ClassifyDoorTagPlacementMode(door);
            res.DoorPlacementMode = mode.ToString();

            DoorLocalPlacementRegion region;
            if (!TryBuildDoorLocalPlacementRegion(view, door, out region))
            {
                res.PlacementMethod = "no-local-region";
                return res;
            }

            res.UsedVisibleSwingGeometry = region.SwingGeometryDetected;
            res.UsedOrientationFallback = !region.SwingGeometryDetected;

            int remoteRejected;
            var candidates = BuildDoorCandidatesInLocalRegion(
                view, door, region, mode, out remoteRejected);
            res.RemoteCandidatesRejected = remoteRejected;

            if (IsExistingDoorTagPlacementAcceptable(
                    doc, view, door, tag, obstacles, region))
            {
                LocationPoint lpExisting = tag.Location as LocationPoint;
                res.Success = true;
                res.FinalPoint = lpExisting != null ? lpExisting.Point : region.PreferredPoint;
                res.CandidatesTested = 0;
                res.FinalOverlapArea = 0.0;
                res.UsedFallback = false;
                res.PlacementMethod = "retained-clean-local";
                res.RetainedWithoutMove = true;
                res.InsidePreferredZone = true;
                res.OutsideLocalRegionAfterPlacement = false;
                res.DistanceFromOpeningFeet = res.FinalPoint.DistanceTo(region.OpeningCentre);
                return res;
            }

            XYZ tagHostPoint = null;
            LocationPoint lpHostTag = tag.Location as LocationPoint;
            if (lpHostTag != null) tagHostPoint = lpHostTag.Point;
            // The candidate list always has at least one entry here, because the generator adds a
            // forced point when nothing else survives.
            if (tagHostPoint == null) tagHostPoint = candidates[0].Point;

            var hostId = door.Host != null ? door.Host.Id : ElementId.InvalidElementId;
            double localClearance = PaperMmToModelFeet(view, 1.0);

            AnnotationCandidate chosen = null;
            AnnotationCandidate fallback = null;
            double best = double.MaxValue;
            double bestFallback = double.MaxValue;
            int tested = 0;

            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c == null || c.Point == null) continue;

                if (!IsPointInsideDoorLocalRegion(view, region, c.Point, 0.0))
                {
                    res.RemoteCandidatesRejected++;
                    continue;
                }
                tested++;

                // The move is taken from the tag's current location, so each candidate's move
                // starts from wherever the previous one left the tag. tagHostPoint is used only
                // when the tag has no location point.
                if (!MoveIndependentTagTo(doc, tag.Id, c.Point, tagHostPoint))
                    continue;
                // Regeneration is needed for get_BoundingBox to reflect the move.
                try { doc.Regenerate(); } catch { }

                if (!IsTagBoundingBoxInsideDoorLocalRegion(view, region, tag, localClearance))
                {
                    res.RemoteCandidatesRejected++;
                    continue;
                }

                BoundingBoxXYZ bb = null;
                try { bb = tag.get_BoundingBox(view); } catch { }
                double minU, maxU, minV, maxV;
                if (bb == null || !TryGetProjectedBox(view, bb, out minU, out maxU, out minV, out maxV))
                    continue;

                double score = ScoreOverlapDoorLocal(
                    view, minU, maxU, minV, maxV,
                    obstacles, door.Id, hostId, tag.Id);

                double distPenalty = c.Point.DistanceTo(region.PreferredPoint);
                // Example: a distance of 0.5 ft, a score of 0.02 and order 3 give 0.5 + 0.5 + 0.03
                // = 1.03.
                double composite = distPenalty + score * 25.0 + c.PreferenceOrder * 0.01;

                // A clean candidate with PreferenceOrder 0 or 1 is taken at once and ends the
                // search. Later clean candidates are taken only if their composite is lower than
                // the best clean one so far, and the loop goes on.
                if (score <= 1e-12)
                {
                    if (composite < best) { best = composite; chosen = c; }
                    if (c.PreferenceOrder > 1) continue;
                    chosen = c;
                    break;
                }
                if (composite < bestFallback)
                {
                    bestFallback = composite;
                    fallback = c;
                }
            }

            // Any clean candidate beats every overlapping one, whatever their composites.
            AnnotationCandidate finalCand = chosen ?? fallback;
            if (finalCand == null)
            {
                XYZ clamped = ClampPointToRegion(view, region, region.PreferredPoint);
                MoveIndependentTagTo(doc, tag.Id, clamped, tagHostPoint);
                try { doc.Regenerate(); } catch { }
                finalCand = new AnnotationCandidate
                {
                    Point = clamped,
                    Method = "forced-local-preferred",
                    PreferenceOrder = 99
                };
            }
            else
            {
                MoveIndependentTagTo(doc, tag.Id, finalCand.Point, tagHostPoint);
                try { doc.Regenerate(); } catch { }
            }

            // This final check uses the tag's regenerated box, so text that sticks out after the
            // chosen move is pulled back and the method label gets "|clamped".
            if (!IsTagBoundingBoxInsideDoorLocalRegion(view, region, tag, localClearance))
            {
                XYZ clamped = ClampPointToRegion(view, region, finalCand.Point);
                MoveIndependentTagTo(doc, tag.Id, clamped, finalCand.Point);
                try { doc.Regenerate(); } catch { }
                finalCand.Point = clamped;
                finalCand.Method = finalCand.Method + "|clamped";
            }

            res.Success = true;
            res.FinalPoint = finalCand.Point;
            res.CandidatesTested = tested;
            res.FinalOverlapArea = chosen != null ? 0.0 : bestFallback;
            res.UsedFallback = chosen == null;
            res.PlacementMethod = finalCand.Method;
            res.DistanceFromOpeningFeet = finalCand.Point.DistanceTo(region.OpeningCentre);
            // The point is tested with 1 mm of tolerance, then the tag's whole box is tested
            // separately.
            res.InsidePreferredZone = IsPointInsideDoorLocalRegion(view, region, finalCand.Point, localClearance);
            res.OutsideLocalRegionAfterPlacement =
                !IsTagBoundingBoxInsideDoorLocalRegion(view, region, tag, localClearance);
            return res;
        }

        /// <summary>
        /// Six candidates around the window's representative point: 5 mm of paper to either side
        /// along facing, 8 mm above and below along project Y rather than the view's up direction,
        /// and two diagonals shifted 8 mm along hand. Missing orientations default to the project
        /// axes.
        /// </summary>
        public static List<AnnotationCandidate> BuildWindowCandidates(View view, FamilyInstance window)
        {
            var list = new List<AnnotationCandidate>();
            if (view == null || window == null) return list;

            XYZ c = GetElementPoint(window);
            XYZ facing = window.FacingOrientation;
            XYZ hand = window.HandOrientation;
            if (facing == null || facing.IsZeroLength()) facing = XYZ.BasisY;
            else facing = facing.Normalize();
            if (hand == null || hand.IsZeroLength()) hand = XYZ.BasisX;
            else hand = hand.Normalize();

            double offsetFeet = PaperMmToModelFeet(view, 5.0);
            double aboveFeet = PaperMmToModelFeet(view, 8.0);

            int order = 0;
            list.Add(new AnnotationCandidate { Point = c + facing * offsetFeet, Method = "preferred-side", PreferenceOrder = order++ });
            list.Add(new AnnotationCandidate { Point = c - facing * offsetFeet, Method = "opposite-side", PreferenceOrder = order++ });
            list.Add(new AnnotationCandidate { Point = c + XYZ.BasisY * aboveFeet, Method = "above", PreferenceOrder = order++ });
            list.Add(new AnnotationCandidate { Point = c - XYZ.BasisY * aboveFeet, Method = "below", PreferenceOrder = order++ });
            list.Add(new AnnotationCandidate { Point = c + facing * offsetFeet + hand * aboveFeet, Method = "left-diagonal", PreferenceOrder = order++ });
            list.Add(new AnnotationCandidate { Point = c + facing * offsetFeet - hand * aboveFeet, Method = "right-diagonal", PreferenceOrder = order++ });
            return list;
        }

        /// <summary>
        /// Candidates around the midpoint of the curtain wall's location-curve chord. The
        /// perpendicular is the wall axis turned 90° counter-clockwise in plan, the offset is 8 mm
        /// of paper, and the shifts along the wall are 25% of the curve length. Example: a wall
        /// from (0,0) to (10,0) has axis (1,0), perpendicular (0,1), and toward-end1 at (7.5,
        /// offset).
        /// </summary>
        public static List<AnnotationCandidate> BuildCurtainWallCandidates(View view, Wall wall)
        {
            var list = new List<AnnotationCandidate>();
            if (view == null || wall == null) return list;

            LocationCurve lc = wall.Location as LocationCurve;
            if (lc == null || lc.Curve == null) return list;

            XYZ a = lc.Curve.GetEndPoint(0);
            XYZ b = lc.Curve.GetEndPoint(1);
            XYZ mid = (a + b) * 0.5;
            XYZ axis = b - a;
            if (axis.IsZeroLength()) return list;
            axis = axis.Normalize();
            XYZ perp = new XYZ(-axis.Y, axis.X, 0.0);
            // A vertical location curve has no plan perpendicular, so BasisX stands in.
            if (perp.IsZeroLength()) perp = XYZ.BasisX; else perp = perp.Normalize();

            double offsetFeet = PaperMmToModelFeet(view, 8.0);
            double alongFeet = lc.Curve.Length * 0.25;

            int order = 0;
            list.Add(new AnnotationCandidate { Point = mid + perp * offsetFeet, Method = "clear-side-centre", PreferenceOrder = order++ });
            list.Add(new AnnotationCandidate { Point = mid - perp * offsetFeet, Method = "opposite-side-centre", PreferenceOrder = order++ });
            list.Add(new AnnotationCandidate { Point = mid + axis * alongFeet + perp * offsetFeet, Method = "toward-end1", PreferenceOrder = order++ });
            list.Add(new AnnotationCandidate { Point = mid - axis * alongFeet + perp * offsetFeet, Method = "toward-end2", PreferenceOrder = order++ });
            list.Add(new AnnotationCandidate { Point = mid + XYZ.BasisY * offsetFeet, Method = "above", PreferenceOrder = order++ });
            list.Add(new AnnotationCandidate { Point = mid - XYZ.BasisY * offsetFeet, Method = "below", PreferenceOrder = order++ });
            return list;
        }

        #endregion

        #region Independent tag placement

        /// <summary>
        /// Tries the candidates in order. For each one the tag is moved, the document regenerated,
        /// and the tag's box scored with ScoreOverlap. The first zero-score candidate wins at once;
        /// otherwise the lowest score wins. If no candidate could be measured, the tag is moved
        /// back to its starting point and the result reports failure.
        /// </summary>
        public static AnnotationPlacementResult PlaceIndependentTagAtBestCandidate(
            Document doc,
            View view,
            IndependentTag tag,
            ElementId hostId,
            List<AnnotationCandidate> candidates,
            List<AnnotationObstacle> obstacles,
            bool forbidHostWall)
        {
            var result = new AnnotationPlacementResult();
            result.Success = false;
            if (doc == null || view == null || tag == null ||
                candidates == null || candidates.Count == 0)
                return result;

            XYZ tagHostPoint = null;
            try
            {
                LocationPoint lp = tag.Location as LocationPoint;
                if (lp != null) tagHostPoint = lp.Point;
            }
            catch { }
            if (tagHostPoint == null) tagHostPoint = candidates[0].Point;

            // When the host is a hosted family instance, such as a door or window in a wall, its
            // host's id becomes the wall that ScoreOverlap skips or penalises.
            ElementId hostWallId = ElementId.InvalidElementId;
            try
            {
                FamilyInstance fi = doc.GetElement(hostId) as FamilyInstance;
                if (fi != null && fi.Host != null)
                    hostWallId = fi.Host.Id;
            }
            catch { }

            AnnotationCandidate best = null;
            double bestScore = double.MaxValue;
            bool found = false;
            int tested = 0;

            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c == null || c.Point == null) continue;
                tested++;
                if (!MoveIndependentTagTo(doc, tag.Id, c.Point, tagHostPoint)) continue;
                try { doc.Regenerate(); } catch { }

                BoundingBoxXYZ bb = null;
                try { bb = tag.get_BoundingBox(view); } catch { }
                double minU, maxU, minV, maxV;
                if (bb == null || !TryGetProjectedBox(view, bb, out minU, out maxU, out minV, out maxV))
                    continue;

                double score = ScoreOverlap(view, minU, maxU, minV, maxV, obstacles,
                                            hostId, hostWallId, tag.Id, forbidHostWall);
                if (score <= 1e-12)
                {
                    best = c; bestScore = 0.0; found = true;
                    break;
                }
                if (score < bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }

            if (best == null)
            {
                // Returns the tag to where it started before the loop, since the loop may have
                // left it at the last candidate.
                MoveIndependentTagTo(doc, tag.Id, tagHostPoint, tagHostPoint);
                try { doc.Regenerate(); } catch { }
                result.Success = false;
                result.CandidatesTested = tested;
                result.PlacementMethod = "failed";
                return result;
            }

            MoveIndependentTagTo(doc, tag.Id, best.Point, tagHostPoint);
            try { doc.Regenerate(); } catch { }

            result.Success = true;
            result.FinalPoint = best.Point;
            result.CandidatesTested = tested;
            result.FinalOverlapArea = bestScore;
            // UsedFallback marks a placement that still overlaps something. FinalOverlapArea then
            // holds its score.
            result.UsedFallback = !found;
            result.PlacementMethod = best.Method;
            return result;
        }

        /// <summary>
        /// Same search as for tags, but the note is moved by assigning Coord directly. The host is
        /// passed as both host and host wall; since ScoreOverlap skips host-id obstacles before its
        /// wall check, obstacles with that id are simply ignored.
        /// </summary>
        public static AnnotationPlacementResult PlaceTextNoteAtBestCandidate(
            Document doc,
            View view,
            TextNote note,
            ElementId hostId,
            List<AnnotationCandidate> candidates,
            List<AnnotationObstacle> obstacles)
        {
            var result = new AnnotationPlacementResult();
            result.Success = false;
            if (doc == null || view == null || note == null ||
                candidates == null || candidates.Count == 0)
                return result;

            // The starting coordinate is kept so the note can be put back if no candidate can be
            // measured.
            XYZ originalCoord = note.Coord;
            if (originalCoord == null) originalCoord = candidates[0].Point;

            AnnotationCandidate best = null;
            double bestScore = double.MaxValue;
            bool found = false;
            int tested = 0;

            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c == null || c.Point == null) continue;
                tested++;
                try
                {
                    // A candidate whose Coord assignment or regeneration throws still counts as
                    // tested but is skipped.
                    note.Coord = c.Point;
                    doc.Regenerate();
                }
                catch { continue; }

                BoundingBoxXYZ bb = null;
                try { bb = note.get_BoundingBox(view); } catch { }
                double minU, maxU, minV, maxV;
                if (bb == null || !TryGetProjectedBox(view, bb, out minU, out maxU, out minV, out maxV))
                    continue;

                double score = ScoreOverlap(view, minU, maxU, minV, maxV, obstacles,
                                            hostId, hostId, note.Id, true);
                if (score <= 1e-12)
                {
                    best = c; bestScore = 0; found = true;
                    break;
                }
                if (score < bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }

            if (best == null)
            {
                try
                {
                    note.Coord = originalCoord;
                    doc.Regenerate();
                }
                catch { }
                result.CandidatesTested = tested;
                result.PlacementMethod = "failed";
                return result;
            }

            try
            {
                note.Coord = best.Point;
                doc.Regenerate();
            }
            catch { }

            result.Success = true;
            result.FinalPoint = best.Point;
            result.CandidatesTested = tested;
            result.FinalOverlapArea = bestScore;
            result.UsedFallback = !found;
            result.PlacementMethod = best.Method;
            return result;
        }

        /// <summary>
        /// Moves by the difference between the target and the element's current location point.
        /// currentReferencePoint is used only when the element has none. Returns true without
        /// moving when the offset is under 1e-9 ft, and false on missing inputs or any exception.
        /// </summary>
        private static bool MoveIndependentTagTo(
            Document doc,
            ElementId tagId,
            XYZ targetPoint,
            XYZ currentReferencePoint)
        {
            if (doc == null || tagId == null || targetPoint == null) return false;
            try
            {
                Element e = doc.GetElement(tagId);
                if (e == null) return false;
                XYZ refPt = currentReferencePoint;
                LocationPoint lp = e.Location as LocationPoint;
                if (lp != null && lp.Point != null) refPt = lp.Point;
                if (refPt == null) return false;
                XYZ delta = targetPoint - refPt;
                if (delta.GetLength() < 1e-9) return true;
                ElementTransformUtils.MoveElement(doc, tagId, delta);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the text note in the view whose trimmed text matches case-insensitively and
        /// whose Coord is nearest nearPoint, within maxDistFeet inclusive, measured in 3D. Returns
        /// null when nothing qualifies or the collection throws.
        /// </summary>
        public static TextNote FindNearbyTextNote(
            Document doc,
            View view,
            string text,
            XYZ nearPoint,
            double maxDistFeet)
        {
            if (doc == null || view == null || string.IsNullOrEmpty(text) || nearPoint == null)
                return null;
            TextNote best = null;
            double bestDist = double.MaxValue;
            try
            {
                IList<Element> es = new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_TextNotes)
                    .WhereElementIsNotElementType()
                    .ToElements();
                for (int i = 0; i < es.Count; i++)
                {
                    TextNote tn = es[i] as TextNote;
                    if (tn == null) continue;
                    string t = tn.Text;
                    if (string.IsNullOrEmpty(t)) continue;
                    if (!string.Equals(t.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    XYZ c = tn.Coord;
                    if (c == null) continue;
                    double d = c.DistanceTo(nearPoint);
                    if (d > maxDistFeet) continue;
                    if (d < bestDist) { bestDist = d; best = tn; }
                }
            }
            catch { }
            return best;
        }

        #endregion
    }
}
