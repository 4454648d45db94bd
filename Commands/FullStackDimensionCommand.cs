/*
 * Places three stacked dimension strings in a Revit plan view along one side of a building. The
 * first is a chain through the side faces of several parallel straight walls. The second is an
 * overall dimension between the outermost of those faces. The third is a chain through short
 * detail lines drawn at door and window edges on one chosen wall. Execute checks the view, gathers
 * the walls and two picked points, and derives a dimension direction perpendicular to the walls
 * and an offset sign; it then collects face references through GetWallSideFaces and
 * DeduplicateFaces, and opening edge points through GetFamilyInstanceWidth and
 * DeduplicateOpenings. All model changes happen in one transaction that starts after the last
 * pick, so a cancelled or failed pick leaves the document untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RevitAIPlugin.Commands
{
    /// <summary>
    /// Manual mode is needed because Execute opens its own Transaction before it creates the
    /// dimensions and detail curves.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FullStackDimensionCommand : IExternalCommand
    {
        /// <summary>
        /// One vertical planar wall face: the reference that NewDimension measures to, the face
        /// origin used to sort faces along dimDir, and the normal flattened to the plan.
        /// </summary>
        private class PickedSideFace
        {
            public Reference Reference { get; set; }
            public XYZ PointOnFace { get; set; }
            public XYZ OutwardNormal { get; set; }
        }

        /// <summary>
        /// A plan point that gets a short detail line, whose reference then becomes one witness of
        /// the openings dimension.
        /// </summary>
        private class OpeningMarker
        {
            public XYZ OpeningPoint { get; set; }
        }

        /// <summary>
        /// Every early return comes before the transaction, so Failed and Cancelled results never
        /// leave partial geometry behind.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = RevitAIPlugin.Shared.RevitCommandUtils.GetUidoc(commandData);
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            try
            {
                // Only ViewPlan is accepted because every point below is flattened to Z=0 and the
                // dimensions and detail curves are created in this view.
                if (!(view is ViewPlan))
                {
                    TaskDialog.Show("Full Stack Dimensions", "Run this command in a floor plan view.");
                    return Result.Failed;
                }

                // 1) Pick walls for one exterior side
                var wallRefs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new WallSelectionFilter(),
                    "Select 2 or more straight parallel walls for one exterior side");

                // Fewer than two picked references is treated as a cancel, not an error.
                if (wallRefs == null || wallRefs.Count < 2)
                    return Result.Cancelled;

                // Picks that do not resolve to a Wall are dropped, so the count is checked again
                // after the filter.
                var walls = wallRefs
                    .Select(r => doc.GetElement(r.ElementId) as Wall)
                    .Where(w => w != null)
                    .ToList();

                if (walls.Count < 2)
                {
                    TaskDialog.Show("Full Stack Dimensions", "Select at least 2 valid walls.");
                    return Result.Failed;
                }

                // 2) All walls must be straight and parallel
                var lines = new List<Line>();
                foreach (var w in walls)
                {
                    var lc = w.Location as LocationCurve;
                    // A wall that has no LocationCurve, or whose curve is an arc, stops the
                    // command.
                    if (lc == null || !(lc.Curve is Line))
                    {
                        TaskDialog.Show("Full Stack Dimensions", "This version works on straight walls only.");
                        return Result.Failed;
                    }
                    lines.Add(lc.Curve as Line);
                }

                // The first wall sets the reference direction, flattened to XY and renormalized so
                // that only its plan angle counts.
                XYZ wallDir = (lines[0].GetEndPoint(1) - lines[0].GetEndPoint(0)).Normalize();
                wallDir = new XYZ(wallDir.X, wallDir.Y, 0).Normalize();

                foreach (var ln in lines)
                {
                    XYZ d = (ln.GetEndPoint(1) - ln.GetEndPoint(0)).Normalize();
                    d = new XYZ(d.X, d.Y, 0).Normalize();

                    // The absolute value accepts walls drawn in either direction; 0.999 lets a
                    // wall deviate by about 2.6 degrees from the first.
                    if (Math.Abs(d.DotProduct(wallDir)) < 0.999)
                    {
                        TaskDialog.Show("Full Stack Dimensions", "All selected walls must be parallel.");
                        return Result.Failed;
                    }
                }

                // dimension direction is perpendicular to walls
                XYZ dimDir = new XYZ(-wallDir.Y, wallDir.X, 0);
                // dimDir is wallDir rotated 90 degrees in plan; this check only guards against a
                // zero-length wallDir.
                if (dimDir.GetLength() < 0.0001)
                {
                    TaskDialog.Show("Full Stack Dimensions", "Could not determine side direction.");
                    return Result.Failed;
                }
                dimDir = dimDir.Normalize();

                // 3) Pick two points to define side and dimension polyline
                XYZ ptStart = uidoc.Selection.PickPoint("Pick first point near the outside of this side");
                XYZ ptEnd = uidoc.Selection.PickPoint("Pick second point roughly across the same side");

                // Both picked points are flattened to Z=0, to match the flattened wall geometry.
                XYZ p1 = new XYZ(ptStart.X, ptStart.Y, 0);
                XYZ p2Raw = new XYZ(ptEnd.X, ptEnd.Y, 0);
                XYZ rawSpan = p2Raw - p1;

                // offset is the signed distance from the first point to the second, measured along
                // dimDir, so any travel along the walls is ignored. For example, with
                // dimDir=(0,1,0), p1=(0,0) and p2Raw=(3,10), offset is 10; anything under 0.1 ft
                // is rejected.
                double offset = rawSpan.DotProduct(dimDir);
                if (Math.Abs(offset) < 0.1)
                {
                    TaskDialog.Show("Full Stack Dimensions", "Second point is too close to the first in the dimension direction.");
                    return Result.Failed;
                }

                // p2 is the second point projected onto the line through p1 in direction dimDir.
                XYZ p2 = p1 + dimDir * offset;
                Line dimPolyline = Line.CreateBound(p1, p2);

                // 4) Determine outward direction from all selected walls
                XYZ sumCenters = XYZ.Zero;
                foreach (var ln in lines)
                {
                    // The mean of the wall midpoints acts as a reference centre for the group of
                    // walls.
                    sumCenters += (ln.GetEndPoint(0) + ln.GetEndPoint(1)) * 0.5;
                }
                XYZ avgCenter = sumCenters / lines.Count;

                // The sign tells which end of the walls, along their length, the first point lies
                // beyond; every string is shifted toward that end. For example, with
                // avgCenter=(0,0), wallDir=(1,0) and p1=(-20,5), the dot product is -20, so the
                // sign is -1. Math.Sign gives 0 only for an exact tie, which then defaults to +1.
                double outwardSign = Math.Sign((p1 - avgCenter).DotProduct(wallDir));
                if (Math.Abs(outwardSign) < 0.001)
                    outwardSign = 1.0;

                // 5) Pick side faces for overall dimension
                var sideFaces = new List<PickedSideFace>();

                foreach (var w in walls)
                {
                    var faces = GetWallSideFaces(w);

                    // Keeping normals within about 18 degrees of ±dimDir keeps the long side faces
                    // and drops the end faces and jamb faces. After sorting by position along
                    // dimDir, the first and last entries are the wall's two outermost faces.
                    var ordered = faces
                        .Where(f => Math.Abs(f.OutwardNormal.DotProduct(dimDir)) > 0.95)
                        .OrderBy(f => f.PointOnFace.DotProduct(dimDir))
                        .ToList();

                    // A wall that yields fewer than two such faces stops the command, for example
                    // when its geometry has no referenceable planar faces.
                    if (ordered.Count < 2)
                    {
                        TaskDialog.Show("Full Stack Dimensions", "Could not find two valid side faces for one of the selected walls.");
                        return Result.Failed;
                    }

                    sideFaces.Add(ordered.First());
                    sideFaces.Add(ordered.Last());
                }

                // Walls that share a face, or the same wall picked twice, would add one reference
                // twice. The result is sorted again because DeduplicateFaces returns dictionary
                // values, whose order is not guaranteed.
                sideFaces = DeduplicateFaces(doc, sideFaces)
                    .OrderBy(f => f.PointOnFace.DotProduct(dimDir))
                    .ToList();

                if (sideFaces.Count < 2)
                {
                    TaskDialog.Show("Full Stack Dimensions", "Need at least 2 distinct wall faces.");
                    return Result.Failed;
                }

                // The wall-to-wall chain uses every distinct face in order; the overall dimension
                // uses only the first and last.
                ReferenceArray wallToWallRefs = new ReferenceArray();
                foreach (var face in sideFaces)
                {
                    wallToWallRefs.Append(face.Reference);
                }

                ReferenceArray overallRefs = new ReferenceArray();
                overallRefs.Append(sideFaces.First().Reference);
                overallRefs.Append(sideFaces.Last().Reference);

                var firstFace = sideFaces.First();
                var lastFace = sideFaces.Last();

                // These are the distances from p1 along dimDir to the outermost faces, so
                // overallDimLine spans exactly between them on the line through p1. For example,
                // with p1=(0,0), dimDir=(0,1) and faces at y=2 and y=30, d1=(0,2) and d2=(0,30).
                double plineStart = (firstFace.PointOnFace - p1).DotProduct(dimDir);
                double plineEnd = (lastFace.PointOnFace - p1).DotProduct(dimDir);

                XYZ d1 = p1 + dimDir * plineStart;
                XYZ d2 = p1 + dimDir * plineEnd;
                Line overallDimLine = Line.CreateBound(d1, d2);

                // The offsets, in feet along wallDir, stack the strings as follows: the openings
                // string at 0.1, the wall-to-wall string at 0.75 and the overall string at 2.0, so
                // the overall string is outermost.
                double wallToWallOffset = 0.75;
                double overallOffset = 2.0;

                var wallToWallLine = OffsetLine(overallDimLine, wallDir * outwardSign * wallToWallOffset);
                var overallLine = OffsetLine(overallDimLine, wallDir * outwardSign * overallOffset);

                // 6) Pick one wall and collect opening markers as lightweight points
                var openingWallRef = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new WallSelectionFilter(),
                    "Pick the wall containing openings for this side");

                if (openingWallRef == null)
                    return Result.Cancelled;

                Wall openingHostWall = doc.GetElement(openingWallRef.ElementId) as Wall;
                if (openingHostWall == null)
                {
                    TaskDialog.Show("Full Stack Dimensions", "Selected element is not a wall.");
                    return Result.Failed;
                }

                LocationCurve openingWallLc = openingHostWall.Location as LocationCurve;
                if (openingWallLc == null || !(openingWallLc.Curve is Line))
                {
                    TaskDialog.Show("Full Stack Dimensions", "Openings wall must be straight.");
                    return Result.Failed;
                }

                Line openingWallLine = openingWallLc.Curve as Line;
                XYZ openingWallDir = (openingWallLine.GetEndPoint(1) - openingWallLine.GetEndPoint(0)).Normalize();
                openingWallDir = new XYZ(openingWallDir.X, openingWallDir.Y, 0).Normalize();

                // The opening wall's direction is flipped if needed to point the same way as
                // wallDir, so projections along it order points consistently with the first walls.
                if (openingWallDir.DotProduct(wallDir) < 0)
                    openingWallDir = -openingWallDir;

                // openingDimDir is perpendicular to the opening wall and then turned toward
                // Wall.Orientation, the side Revit reports as the wall's exterior.
                XYZ openingDimDir = new XYZ(-openingWallDir.Y, openingWallDir.X, 0).Normalize();

                XYZ openingWallOrientation = openingHostWall.Orientation;
                XYZ openingOrientationPlanar = new XYZ(
                    openingWallOrientation.X,
                    openingWallOrientation.Y,
                    0);

                // A purely vertical Orientation would give a zero plan vector, which cannot be
                // normalized.
                if (openingOrientationPlanar.GetLength() < 0.0001)
                {
                    TaskDialog.Show("Full Stack Dimensions", "Could not determine wall exterior side.");
                    return Result.Failed;
                }

                openingOrientationPlanar = openingOrientationPlanar.Normalize();

                if (openingDimDir.DotProduct(openingOrientationPlanar) < 0)
                    openingDimDir = -openingDimDir;

                XYZ openingWallStart = new XYZ(
                    openingWallLine.GetEndPoint(0).X,
                    openingWallLine.GetEndPoint(0).Y,
                    0);

                XYZ openingWallEnd = new XYZ(
                    openingWallLine.GetEndPoint(1).X,
                    openingWallLine.GetEndPoint(1).Y,
                    0);

                // The location line is shifted by half the wall width toward Orientation. This
                // lands on the exterior face only when the location line runs along the wall's
                // centre.
                double exteriorFaceHalf = openingHostWall.Width / 2.0;

                XYZ lineStart = openingWallStart + openingDimDir * exteriorFaceHalf;
                XYZ lineEnd = openingWallEnd + openingDimDir * exteriorFaceHalf;

                var openingMarkers = new List<OpeningMarker>();

                // endpoint context markers
                openingMarkers.Add(new OpeningMarker
                {
                    OpeningPoint = d1
                });

                openingMarkers.Add(new OpeningMarker
                {
                    OpeningPoint = d2
                });

                // The flags include every kind of insert, but the loop below keeps only doors and
                // windows.
                ICollection<ElementId> insertIds = openingHostWall.FindInserts(
                    true,   // doors
                    true,   // windows
                    true,   // curtain walls
                    true);  // curtain mullions/panels

                if (insertIds != null)
                {
                    foreach (ElementId insertId in insertIds)
                    {
                        FamilyInstance fi = doc.GetElement(insertId) as FamilyInstance;
                        if (fi == null)
                            continue;

                        Category cat = fi.Category;
                        if (cat == null)
                            continue;

                        // Category ids are compared as integers against the built-in door and
                        // window categories.
                        bool isDoor = cat.Id.IntegerValue == (int)BuiltInCategory.OST_Doors;
                        bool isWindow = cat.Id.IntegerValue == (int)BuiltInCategory.OST_Windows;
                        if (!isDoor && !isWindow)
                            continue;

                        LocationPoint lp = fi.Location as LocationPoint;
                        if (lp == null)
                            continue;

                        XYZ p = new XYZ(lp.Point.X, lp.Point.Y, 0);
                        // A zero width means no usable width parameter was found, and the opening
                        // is skipped.
                        double width = GetFamilyInstanceWidth(fi);
                        if (width <= 0)
                            continue;

                        // The opening edges are the insert point plus or minus half the type width
                        // along the wall. For example, a point at x=10 with width 3 ft gives edges
                        // at 8.5 and 11.5.
                        XYZ t1 = p - openingWallDir * (width / 2.0);
                        XYZ t2 = p + openingWallDir * (width / 2.0);

                        openingMarkers.Add(new OpeningMarker
                        {
                            OpeningPoint = t1
                        });

                        openingMarkers.Add(new OpeningMarker
                        {
                            OpeningPoint = t2
                        });
                    }
                }

                // The markers are deduplicated and sorted by their position along the opening
                // wall, measured from lineStart.
                openingMarkers = DeduplicateOpenings(openingMarkers, openingWallDir, lineStart);

                // If an exception is thrown before Commit, disposing the uncommitted transaction
                // rolls back everything created in it.
                using (Transaction tx = new Transaction(doc, "Full Stack Dimensions"))
                {
                    tx.Start();

                    Dimension wtw = doc.Create.NewDimension(view, wallToWallLine, wallToWallRefs);
                    if (wtw == null)
                        throw new Exception("Failed to create wall-to-wall dimension.");

                    Dimension overallDim = doc.Create.NewDimension(view, overallLine, overallRefs);
                    if (overallDim == null)
                        throw new Exception("Failed to create overall dimension.");

                    bool openingsCreated = false;

                    // detail markers for openings + opening dimension
                    if (openingMarkers.Count >= 2)
                    {
                        List<Reference> openingReferences = new List<Reference>();

                        foreach (var marker in openingMarkers)
                        {
                            // Plan-view markers so dimension references are valid
                            XYZ openingBase = new XYZ(
                                marker.OpeningPoint.X,
                                marker.OpeningPoint.Y,
                                0);

                            // Build a tiny line perpendicular to the opening wall direction
                            XYZ pA = openingBase + openingDimDir * 0.2;
                            XYZ pB = openingBase - openingDimDir * 0.2;

                            Line markerLine = Line.CreateBound(pA, pB);

                            DetailCurve detailCurve = doc.Create.NewDetailCurve(view, markerLine);
                            // Markers whose curve or reference is missing are skipped, which can
                            // leave too few references for a dimension.
                            if (detailCurve != null &&
                                detailCurve.GeometryCurve != null &&
                                detailCurve.GeometryCurve.Reference != null)
                            {
                                openingReferences.Add(detailCurve.GeometryCurve.Reference);
                            }
                        }

                        if (openingReferences.Count >= 2)
                        {
                            ReferenceArray refArr = new ReferenceArray();
                            foreach (var r in openingReferences)
                                refArr.Append(r);

                            // The openings string lies 0.1 ft off the d1 to d2 line, the innermost
                            // of the three strings.
                            double openingDimOffset = 0.1;
                            XYZ openingDimStart = d1 + wallDir * outwardSign * openingDimOffset;
                            XYZ openingDimEnd = d2 + wallDir * outwardSign * openingDimOffset;

                            Line openingDimLine = Line.CreateBound(openingDimStart, openingDimEnd);

                            // If this dimension cannot be created, only the status line changes;
                            // the other two dimensions still commit.
                            if (doc.Create.NewDimension(view, openingDimLine, refArr) != null)
                                openingsCreated = true;
                        }
                    }

                    tx.Commit();

                    string openingStatus = openingsCreated
                        ? "\n- Openings created"
                        : "\n- Openings not created";

                    TaskDialog.Show("Success",
                        "Full Stack created:\n" +
                        "- Openings\n" +
                        "- Wall to wall\n" +
                        "- Overall" +
                        openingStatus);
                }

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show("Exact Error", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Moves both endpoints by the same vector v, so the copy keeps the length and direction of
        /// the original line.
        /// </summary>
        private static Line OffsetLine(Line ln, XYZ v)
        {
            XYZ p0 = ln.GetEndPoint(0) + v;
            XYZ p1 = ln.GetEndPoint(1) + v;
            return Line.CreateBound(p0, p1);
        }

        /// <summary>
        /// The first face seen for each key is kept and later duplicates are dropped; entries with
        /// null references are discarded.
        /// </summary>
        private static List<PickedSideFace> DeduplicateFaces(Document doc, List<PickedSideFace> faces)
        {
            Dictionary<string, PickedSideFace> dict = new Dictionary<string, PickedSideFace>();

            foreach (var f in faces)
            {
                if (f == null || f.Reference == null)
                    continue;

                string key;
                try
                {
                    // Equal stable representations mean the same face on the same element, which
                    // makes them a precise identity key.
                    key = f.Reference.ConvertToStableRepresentation(doc);
                }
                catch
                {
                    // If conversion throws, the key falls back to the element id plus the face
                    // origin rounded to six decimals.
                    key = f.Reference.ElementId.IntegerValue.ToString() + "|" +
                          f.PointOnFace.X.ToString("F6") + "|" +
                          f.PointOnFace.Y.ToString("F6") + "|" +
                          f.PointOnFace.Z.ToString("F6");
                }

                if (!dict.ContainsKey(key))
                    dict[key] = f;
            }

            return dict.Values.ToList();
        }

        /// <summary>
        /// Markers are sorted by signed distance from p1 along openingWallDir, then grouped by that
        /// distance formatted to four decimals; only the first marker in each group survives. For
        /// example, distances 5.00001 and 5.00004 both format to "5.0000" and collapse into one.
        /// Points at the same distance along the wall but offset sideways also collapse.
        /// </summary>
        private static List<OpeningMarker> DeduplicateOpenings(
            List<OpeningMarker> openingMarkers,
            XYZ openingWallDir,
            XYZ p1)
        {
            return openingMarkers
                .OrderBy(o => (o.OpeningPoint - p1).DotProduct(openingWallDir))
                .GroupBy(o => (o.OpeningPoint - p1).DotProduct(openingWallDir).ToString("F4"))
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Collects every vertical planar face of the wall's solids, with references usable for
        /// dimensioning.
        /// </summary>
        private static List<PickedSideFace> GetWallSideFaces(Wall w)
        {
            List<PickedSideFace> result = new List<PickedSideFace>();

            Options opt = new Options();
            // ComputeReferences must be true, or the faces have no References and NewDimension
            // cannot measure to them.
            opt.ComputeReferences = true;
            opt.DetailLevel = ViewDetailLevel.Fine;
            opt.IncludeNonVisibleObjects = false;

            GeometryElement gem = w.get_Geometry(opt);
            if (gem == null)
                return result;

            // Only solids at the top level of the geometry are read; GeometryInstance entries are
            // skipped.
            foreach (GeometryObject go in gem)
            {
                Solid solid = go as Solid;
                if (solid == null || solid.Faces.IsEmpty)
                    continue;

                foreach (Face f in solid.Faces)
                {
                    PlanarFace pf = f as PlanarFace;
                    if (pf == null || pf.Reference == null)
                        continue;

                    // only walls' full side faces
                    XYZ normal = pf.FaceNormal.Normalize();
                    // Faces whose normal has a Z component above 0.01 are tops, bottoms or sloped
                    // faces, and are skipped.
                    if (Math.Abs(normal.Z) > 0.01)
                        continue;

                    result.Add(new PickedSideFace
                    {
                        Reference = pf.Reference,
                        PointOnFace = pf.Origin,
                        OutwardNormal = new XYZ(normal.X, normal.Y, 0).Normalize()
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the width from the instance's type: first the built-in family width parameter,
        /// then a parameter named "Width". Any parameter that is missing or not stored as a double
        /// counts as 0.
        /// </summary>
        private static double GetFamilyInstanceWidth(FamilyInstance fi)
        {
            FamilySymbol sym = fi.Symbol;
            if (sym == null)
                return 0;

            Parameter p = sym.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM);
            if (p != null && p.StorageType == StorageType.Double)
                return p.AsDouble();

            p = sym.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM);
            if (p != null && p.StorageType == StorageType.Double)
                return p.AsDouble();

            p = sym.LookupParameter("Width");
            if (p != null && p.StorageType == StorageType.Double)
                return p.AsDouble();

            return 0;
        }

        /// <summary>
        /// Limits picking to Wall elements; AllowReference accepts every reference.
        /// </summary>
        private class WallSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Wall;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return true;
            }
        }
    }
}
